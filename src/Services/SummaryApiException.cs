/*
 * Exception that carries only a message, passed to Exception.
 */
using System;

namespace ZenvoVo.UI.Services
{
    public class SummaryApiException : Exception
    {
        public SummaryApiException(string message) : base(message) { }
    }
}

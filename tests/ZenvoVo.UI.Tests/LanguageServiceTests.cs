using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;
using ZenvoVo.UI.Services;

namespace ZenvoVo.UI.Tests
{
    [Collection("Global")]
    public class LanguageServiceTests
    {
        [Fact]
        public void SwitchingLanguageChangesTextsAndRaisesEvent()
        {
            int raised = 0;
            Action handler = () => raised++;
            LanguageService.LanguageChanged += handler;
            try
            {
                LanguageService.SetLanguage("zh-CN");
                string chinese = LanguageService.GetString("Sum_ExportSuccess");
                LanguageService.SetLanguage("en-US");
                string english = LanguageService.GetString("Sum_ExportSuccess");

                Assert.Equal("en-US", LanguageService.CurrentLanguage);
                Assert.NotEqual(chinese, english);
                Assert.NotEqual("Sum_ExportSuccess", english);
                Assert.Equal(2, raised);
                Assert.Equal("No_Such_Key", LanguageService.GetString("No_Such_Key"));
            }
            finally
            {
                LanguageService.LanguageChanged -= handler;
                LanguageService.SetLanguage("zh-CN");
            }
        }
    }
}

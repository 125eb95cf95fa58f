/*
 * One conversation entry holding the original and translated text, who said it and whether it is
 * final; these four setters raise PropertyChanged on every write, even when the value is
 * unchanged.
 */
using System;

namespace ZenvoVo.UI.Models
{
    public class TranslationMessage : ModelBase
    {
        private string _originalText;
        public string OriginalText 
        { 
            get { return _originalText; }
            set { _originalText = value; OnPropertyChanged("OriginalText"); }
        }
        
        private string _translatedText;
        public string TranslatedText 
        { 
            get { return _translatedText; }
            set { _translatedText = value; OnPropertyChanged("TranslatedText"); }
        }
        
        private bool _isFromMe;
        public bool IsFromMe 
        { 
            get { return _isFromMe; }
            set { _isFromMe = value; OnPropertyChanged("IsFromMe"); }
        }

        /// <summary>
        /// Plain auto-property, like Timestamp, so bound views are not told when it changes.
        /// </summary>
        public bool IsManual { get; set; }

        private bool _isFinal;
        public bool IsFinal
        {
            get { return _isFinal; }
            set { _isFinal = value; OnPropertyChanged("IsFinal"); }
        }

        public DateTime Timestamp { get; set; }
    }
}

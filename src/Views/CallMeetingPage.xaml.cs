/*
 * Runs a live two-way speech translation page on top of a native audio engine reached through
 * P/Invoke. Settings are read into the controls while the _isLoadingSettings guard is up. Each
 * later user change saves them and calls SyncSettingsToNative, whose audio routing depends on
 * GlobalState.IsTranslating. ToggleTranslation_Click starts recording and the engine on a worker
 * thread, or stops both. OnTextReceivedFromNative moves native callbacks onto the dispatcher,
 * turns recognition text into chat bubbles, attaches each translation to its bubble and saves one
 * history record per session. An optional ExtensionWindow shows the same text.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using ZenvoVo.UI.Models;
using ZenvoVo.UI.Services;
using ZenvoVo.UI.ViewModels;

namespace ZenvoVo.UI.Views
{
    public partial class CallMeetingPage : UserControl
    {
        #region P/Invoke DllImports

        private const string DllName = "PocNative.dll";

        /// <summary>
        /// Returns whether the engine started. The page always passes mode 100, after the same
        /// value has been set with PocNative_SetCurrentMode.
        /// </summary>
        [DllImport("PocNative.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool StartAudioEngine(int mode);

        [DllImport("PocNative.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void StopAudioEngine();
        
        /// <summary>
        /// Takes a byte array rather than a string, so callers must append the NUL terminator to
        /// the UTF-8 text themselves, as SendMessage does.
        /// </summary>
        [DllImport("PocNative.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SendTextToTranslate(byte[] utf8TextBytes);
        
        /// <summary>
        /// Returns a pointer to an ANSI string that the page only reads and never frees. Zero means
        /// there is nothing to show.
        /// </summary>
        [DllImport("PocNative.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr PocNative_GetWatermarkInfo();
        
        /// <summary>
        /// Signature of the native text callback. Type 0 is my speech and 1 the opponent's speech,
        /// with isFinal marking the end of an utterance. Types 10 and 11 are the translations of
        /// those, and 20 is the translation of typed text.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void OnTextCallback(int type, bool isFinal, [MarshalAs(UnmanagedType.LPWStr)] string text);
        
        [DllImport("PocNative.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void RegisterTextCallback(OnTextCallback callback);
        
        [DllImport("PocNative.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void PocNative_SetLanguage([MarshalAs(UnmanagedType.LPStr)] string langFrom, [MarshalAs(UnmanagedType.LPStr)] string langTo);
        
        [DllImport("PocNative.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void PocNative_EnableTTS(bool enable);
        
        /// <summary>
        /// nDevType selects the voice being set: 0 for the microphone side and 1 for the speaker
        /// side, as SyncSettingsToNative uses it.
        /// </summary>
        [DllImport("PocNative.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void PocNative_SetTTSGender(string gender, int nDevType);
        
        [DllImport("PocNative.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void PocNative_SetTTSSpeed(float speed);
        
        /// <summary>
        /// Mode 2 is used for CallMeeting, 1 for MovieTranslation and 0 for any other page mode.
        /// </summary>
        [DllImport("PocNative.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool PocNative_StartRecord(string filePath, int mode);
        
        [DllImport("PocNative.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void PocNative_StopRecord();
        
        [DllImport("PocNative.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void PocNative_UpdateAudioRouting(bool listenOppOriginal, bool listenOppTranslated, bool outputMyOriginal, bool outputMyTranslated);
        
        /// <summary>
        /// Fills the caller's buffer with a UTF-8 JSON array of languages. LoadAvailableLanguages
        /// finds the end of the text at the first zero byte.
        /// </summary>
        [DllImport("PocNative.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void PocNative_GetAvailableLanguages(byte[] outBuffer, int maxLen);

        [DllImport("PocNative.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void PocNative_SetCurrentMode(int mode);
        
        /// <summary>
        /// A value of zero or less blocks starting a session in ToggleTranslation_Click.
        /// </summary>
        [DllImport("PocNative.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern long PocNative_GetTimeRest();

        #endregion

        /// <summary>
        /// Static so the delegate passed to native code stays referenced for the life of the
        /// process. If only native code held it, the garbage collector could collect it and later
        /// callbacks would call into freed memory.
        /// </summary>
        private static OnTextCallback _textCallbackInstance;

        /// <summary>
        /// The microphone-side bubble that is still receiving partial recognition text. It is null
        /// between utterances, so the next text starts a new bubble.
        /// </summary>
        private TranslationMessage _currentMicMessage;
        /// <summary>
        /// Same as _currentMicMessage, for the opponent (speaker) side.
        /// </summary>
        private TranslationMessage _currentSpkMessage;
        private ExtensionWindow _extensionWindow;
        /// <summary>
        /// The settings for _currentMode, shared by every handler. Each change is written back
        /// through SettingsService.SaveSettings.
        /// </summary>
        private VoiceSettings _currentSettings;
        private string _currentMode;
        /// <summary>
        /// While true, control events raised by code that fills the controls do not save settings
        /// or push them to native code.
        /// </summary>
        private bool _isLoadingSettings;
        /// <summary>
        /// Set when a session starts. It names both the WAV file and the history record.
        /// </summary>
        private string _currentSessionId;
        /// <summary>
        /// Created on the first completed translation of a session and cleared when a new session
        /// starts.
        /// </summary>
        private HistoryRecord _currentHistoryRecord;
        private System.Windows.Threading.DispatcherTimer _sessionTimer;
        private DateTime _sessionStartTime;
        /// <summary>
        /// True once the user has scrolled away from the bottom of the chat. New content then no
        /// longer pulls the view down.
        /// </summary>
        private bool _isUserScrolling;

        public ObservableCollection<LanguageModel> SupportedLanguages { get; set; }
        public ObservableCollection<TranslationMessage> Messages { get; set; }

        /// <summary>
        /// The mode string selects which saved settings are used, the history subfolder and the
        /// recording mode.
        /// </summary>
        public CallMeetingPage(string mode = "CallMeeting", string title = "通话翻译")
        {
            _currentMode = mode;
            InitializeComponent();
            
            SupportedLanguages = new ObservableCollection<LanguageModel>();
            Messages = new ObservableCollection<TranslationMessage>();
            
            // Set DataContext for localization bindings
            this.DataContext = this;
            
            // Settings must load before the language list, because LoadAvailableLanguages falls
            // back to the saved language codes when the combos have no selection yet.
            LoadSettings();
            LoadAvailableLanguages();
            
            _sessionTimer = new System.Windows.Threading.DispatcherTimer();
            _sessionTimer.Interval = TimeSpan.FromSeconds(1);
            _sessionTimer.Tick += (s, e) =>
            {
                // Shows the time since _sessionStartTime. For example, a session started 65
                // seconds ago shows 00:01:05.
                var diff = DateTime.Now - _sessionStartTime;
                SessionTimerText.Text = diff.ToString(@"hh\:mm\:ss");
            };

            // Stored in the static field before registration so the delegate cannot be collected
            // while native code holds it.
            _textCallbackInstance = OnTextReceivedFromNative;

            // A failure here is only traced, so the page still opens when the native library
            // cannot be loaded.
            try 
            {
                RegisterTextCallback(_textCallbackInstance);
                
                IntPtr infoPtr = PocNative_GetWatermarkInfo();
                if (infoPtr != IntPtr.Zero)
                {
                    SnTextBlock.Text = Marshal.PtrToStringAnsi(infoPtr);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"注册回调失败: {ex.Message}");
            }
        }

        public void LoadAvailableLanguages()
        {
            try
            {
                // Fixed 4096-byte buffer. The native side receives this length as its limit.
                byte[] buffer = new byte[4096]; 
                PocNative_GetAvailableLanguages(buffer, buffer.Length);
                
                // The text ends at the first zero byte. For example, 300 bytes of JSON followed by
                // a NUL gives len 300; with no NUL the whole buffer is decoded.
                int len = Array.IndexOf(buffer, (byte)0);
                if (len < 0) len = buffer.Length;
                string jsonStr = System.Text.Encoding.UTF8.GetString(buffer, 0, len).TrimEnd('\0');

                // The current selections are saved before the list is cleared, so they can be
                // restored if their codes are still offered.
                string currentMy = MyLanguageCombo?.SelectedValue as string;
                string currentOpp = OpponentLanguageCombo?.SelectedValue as string;

                // On first load the combos are empty, so the saved settings supply the codes.
                if (string.IsNullOrEmpty(currentMy) && _currentSettings != null) 
                    currentMy = _currentSettings.MyLanguage;
                if (string.IsNullOrEmpty(currentOpp) && _currentSettings != null) 
                    currentOpp = _currentSettings.OpponentLanguage;

                if (!string.IsNullOrEmpty(jsonStr))
                {
                    var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                    var languages = serializer.Deserialize<List<LanguageModel>>(jsonStr);
                    if (languages != null && languages.Count > 0)
                    {
                        SupportedLanguages.Clear();
                        foreach (var lang in languages)
                        {
                            // Hyphens are removed to build the resource key, so "zh-CN" looks up
                            // "Lang_zhCN". The native name is replaced only when the lookup
                            // returns something other than the key itself.
                            string key = "Lang_" + lang.Code.Replace("-", "");
                            string translated = LanguageService.GetString(key);
                            if (translated != key)
                            {
                                lang.Name = translated;
                            }
                            SupportedLanguages.Add(lang);
                        }
                    }
                }

                // If parsing gave nothing, or the buffer was empty, two built-in entries with
                // codes "cn" and "en" are used instead.
                if (SupportedLanguages.Count == 0)
                {
                    SupportedLanguages.Add(new LanguageModel { Code = "cn", Name = LanguageService.GetString("Lang_Chinese") });
                    SupportedLanguages.Add(new LanguageModel { Code = "en", Name = LanguageService.GetString("Lang_English") });
                }

                // Setting SelectedValue below raises selection events. The flag stops them from
                // saving a half-updated language pair.
                _isLoadingSettings = true;
                try
                {
                    if (MyLanguageCombo != null)
                    {
                        // Order of choice for my language: the previous code if still listed, then
                        // the first code starting with "zh" or "cn" (any case), then the first
                        // entry.
                        if (currentMy != null && SupportedLanguages.Any(l => l.Code == currentMy))
                        {
                            MyLanguageCombo.SelectedValue = currentMy;
                        }
                        else if (SupportedLanguages.Any(l => l.Code.ToLower().StartsWith("zh") || l.Code.ToLower().StartsWith("cn")))
                        {
                            MyLanguageCombo.SelectedValue = SupportedLanguages.First(l => l.Code.ToLower().StartsWith("zh") || l.Code.ToLower().StartsWith("cn")).Code;
                        }
                        else if (SupportedLanguages.Count > 0)
                        {
                            MyLanguageCombo.SelectedIndex = 0;
                        }
                    }

                    if (OpponentLanguageCombo != null)
                    {
                        // Order of choice for the opponent: the previous code, then the first code
                        // starting with "en", then the second entry, then the first entry when
                        // only one exists.
                        if (currentOpp != null && SupportedLanguages.Any(l => l.Code == currentOpp))
                        {
                            OpponentLanguageCombo.SelectedValue = currentOpp;
                        }
                        else if (SupportedLanguages.Any(l => l.Code.ToLower().StartsWith("en")))
                        {
                            OpponentLanguageCombo.SelectedValue = SupportedLanguages.First(l => l.Code.ToLower().StartsWith("en")).Code;
                        }
                        else if (SupportedLanguages.Count > 1)
                        {
                            OpponentLanguageCombo.SelectedIndex = 1;
                        }
                        else if (SupportedLanguages.Count > 0) 
                        {
                            OpponentLanguageCombo.SelectedIndex = 0;
                        }
                    }
                }
                finally
                {
                    _isLoadingSettings = false;
                }

                // Runs after the guard is cleared, so the final pair is saved once and sent to
                // native code.
                UpdateNativeLanguage();
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"加载语言列表失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Keeps the optional "my" voice item in step with GlobalState.IsKkgEnabled, then selects
        /// the item that matches currentGender.
        /// </summary>
        private void UpdateGenderComboKkg(System.Windows.Controls.ComboBox combo, string currentGender)
        {
            if (combo == null) return;
            
            // The "my" item is found by its Tag, so the check works whether or not it is already
            // present.
            var myItem = combo.Items.OfType<System.Windows.Controls.ComboBoxItem>().FirstOrDefault(i => i.Tag?.ToString() == "my");
            
            if (ZenvoVo.UI.Models.GlobalState.IsKkgEnabled)
            {
                if (myItem == null)
                {
                    myItem = new System.Windows.Controls.ComboBoxItem { 
                        Tag = "my", 
                        Content = Services.LanguageService.GetString("Call_MyVoice") ?? "我的声线" 
                    };
                    combo.Items.Add(myItem);
                }
            }
            else
            {
                if (myItem != null)
                {
                    combo.Items.Remove(myItem);
                    // With the item gone, a saved "my" choice falls back to Female.
                    if (currentGender == "my") currentGender = "Female";
                }
            }

            // Re-select
            int index = 0;
            // Female selects index 1 and "my" selects the last item, which is where the "my" item
            // is appended. Any other value selects index 0.
            if (currentGender == "Female") index = 1;
            else if (currentGender == "my") index = combo.Items.Count - 1;
            
            if (index >= 0 && index < combo.Items.Count)
                combo.SelectedIndex = index;
        }

        private void LoadSettings()
        {
            // Assigning the toggles and the slider below raises their change events. The guard
            // makes SettingChanged and SpeedSlider_ValueChanged return without saving.
            _isLoadingSettings = true;
            try
            {
                _currentSettings = SettingsService.GetSettings(_currentMode);
                
                ListenOpponentOriginalToggle.IsChecked = _currentSettings.ListenOpponentOriginal;
                ListenOpponentTranslatedToggle.IsChecked = _currentSettings.ListenOpponentTranslated;
                OutputMyOriginalToggle.IsChecked = _currentSettings.OutputMyOriginal;
                OutputMyTranslatedToggle.IsChecked = _currentSettings.OutputMyTranslated;
                
                UpdateGenderComboKkg(MicGenderCombo, _currentSettings.MicVoiceGender);
                // The speaker combo has no "my" item: Female selects index 1 and anything else
                // selects index 0.
                if (SpeakerGenderCombo != null) SpeakerGenderCombo.SelectedIndex = _currentSettings.SpeakerVoiceGender == "Female" ? 1 : 0;

                SpeedSlider.Value = _currentSettings.TranslationSpeed;
                SpeedValueText.Text = $"x{_currentSettings.TranslationSpeed:F1}";
                
                FloatingWindowToggle.IsChecked = _currentSettings.EnableFloatingWindow;

                // Pushed to native code even on first load, so the engine matches the stored
                // settings before any session starts.
                SyncSettingsToNative();
            }
            finally
            {
                _isLoadingSettings = false;
            }
        }

        private void SettingChanged(object sender, RoutedEventArgs e)
        {
            // Ignores events raised during InitializeComponent, before settings exist, and events
            // caused by LoadSettings.
            if (_currentSettings == null || _isLoadingSettings) return;

            // An indeterminate toggle falls back to a default: true for the two original-audio
            // toggles and the opponent's translated toggle, false for my translated output and the
            // floating window.
            _currentSettings.ListenOpponentOriginal = ListenOpponentOriginalToggle.IsChecked ?? true;
            _currentSettings.ListenOpponentTranslated = ListenOpponentTranslatedToggle.IsChecked ?? true;
            _currentSettings.OutputMyOriginal = OutputMyOriginalToggle.IsChecked ?? true;
            _currentSettings.OutputMyTranslated = OutputMyTranslatedToggle.IsChecked ?? false;
            
            _currentSettings.EnableFloatingWindow = FloatingWindowToggle.IsChecked ?? false;

            SettingsService.SaveSettings(_currentMode, _currentSettings);
            SyncSettingsToNative();
        }

        private void GenderChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_currentSettings == null || _isLoadingSettings) return;

            // The item's Tag holds the stored value ("Male", "Female" or "my"). A missing Tag
            // falls back to Male for the microphone side and Female for the speaker side.
            if (MicGenderCombo != null && MicGenderCombo.SelectedIndex >= 0)
            {
                var item = MicGenderCombo.SelectedItem as System.Windows.Controls.ComboBoxItem;
                if (item != null && item.Tag != null)
                {
                    _currentSettings.MicVoiceGender = item.Tag.ToString();
                }
                else
                {
                    _currentSettings.MicVoiceGender = "Male";
                }
            }

            if (SpeakerGenderCombo != null && SpeakerGenderCombo.SelectedIndex >= 0)
            {
                var item = SpeakerGenderCombo.SelectedItem as System.Windows.Controls.ComboBoxItem;
                if (item != null && item.Tag != null)
                {
                    _currentSettings.SpeakerVoiceGender = item.Tag.ToString();
                }
                else
                {
                    _currentSettings.SpeakerVoiceGender = "Female";
                }
            }

            SettingsService.SaveSettings(_currentMode, _currentSettings);
            SyncSettingsToNative();
        }

        private void SpeedSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // SpeedValueText is checked because the slider can raise this event while the page is
            // still being built.
            if (_currentSettings == null || _isLoadingSettings || SpeedValueText == null) return;
            _currentSettings.TranslationSpeed = e.NewValue;
            // F1 shows one decimal place, so 0.8 displays as x0.8.
            SpeedValueText.Text = $"x{e.NewValue:F1}";
            SettingsService.SaveSettings(_currentMode, _currentSettings);
            SyncSettingsToNative();
        }

        /// <summary>
        /// Sends voices, speed, TTS and audio routing to the engine. It is also called from worker
        /// threads in the start and restart paths, so it reads only _currentSettings and
        /// GlobalState and never touches controls.
        /// </summary>
        private void SyncSettingsToNative()
        {
            try
            {
                // Maps stored values to the lowercase names the engine takes: Female becomes
                // female, my stays my, and anything else becomes male. The speaker side has only
                // female and male.
                string micGender = _currentSettings.MicVoiceGender == "Female" ? "female" : (_currentSettings.MicVoiceGender == "my" ? "my" : "male");
                string spkGender = _currentSettings.SpeakerVoiceGender == "Female" ? "female" : "male";

                PocNative_SetTTSGender(micGender, 0);
                PocNative_SetTTSGender(spkGender, 1);
                PocNative_SetTTSSpeed((float)_currentSettings.TranslationSpeed);

                // With no session running, TTS is turned off and routing is reset so only original
                // audio passes in both directions, whatever the user chose.
                if (!GlobalState.IsTranslating)
                {
                    PocNative_EnableTTS(false);
                    PocNative_UpdateAudioRouting(true, false, true, false);
                    Trace.WriteLine("[WPF] 引擎未启动，强制重置音频路由为旁路模式。");
                }
                else
                {
                    // TTS is needed only when some translated audio is routed: the opponent's
                    // translation to me or my translation out.
                    bool tts = _currentSettings.ListenOpponentTranslated || _currentSettings.OutputMyTranslated;
                    PocNative_EnableTTS(tts);
                    PocNative_UpdateAudioRouting(_currentSettings.ListenOpponentOriginal, _currentSettings.ListenOpponentTranslated, _currentSettings.OutputMyOriginal, _currentSettings.OutputMyTranslated);
                    Trace.WriteLine($"[WPF] 同步配置到 Native: TTS={tts}, MicGender={micGender}, SpkGender={spkGender}, Speed={_currentSettings.TranslationSpeed}");
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"同步配置失败: {ex.Message}");
            }
        }

        private void SettingsBtn_Click(object sender, RoutedEventArgs e)
        {
            // Toggles the panel. UserControl_PreviewMouseLeftButtonDown also hides it on clicks
            // outside.
            SettingsPanel.Visibility = SettingsPanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        }

        public void UpdateWatermark()
        {
            try
            {
                IntPtr infoPtr = PocNative_GetWatermarkInfo();
                if (infoPtr != IntPtr.Zero)
                {
                    SnTextBlock.Text = Marshal.PtrToStringAnsi(infoPtr);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"获取水印失败: {ex.Message}");
            }
        }

        private void Language_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateNativeLanguage();
        }

        private void SwapLanguage_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// async void because it is called from event handlers. An exception inside the try is only
        /// traced.
        /// </summary>
        private async void UpdateNativeLanguage()
        {
            // Selection events can fire during InitializeComponent, before both combos exist.
            if (MyLanguageCombo == null || OpponentLanguageCombo == null) return;
            
            string langFrom = MyLanguageCombo.SelectedValue as string;
            string langTo = OpponentLanguageCombo.SelectedValue as string;

            if (!string.IsNullOrEmpty(langFrom) && !string.IsNullOrEmpty(langTo))
            {
                // While the guard is up the pair is still sent to native code, but it is not
                // saved.
                if (_currentSettings != null && !_isLoadingSettings)
                {
                    _currentSettings.MyLanguage = langFrom;
                    _currentSettings.OpponentLanguage = langTo;
                    SettingsService.SaveSettings(_currentMode, _currentSettings);
                }

                try
                {
                    System.Diagnostics.Trace.WriteLine($"[WPF] 设置语言: From={langFrom}, To={langTo}");
                    PocNative_SetLanguage(langFrom, langTo);

                    // A running engine is stopped and started again on a worker thread so the new
                    // pair takes effect, using the same mode-100 sequence as
                    // ToggleTranslation_Click.
                    if (GlobalState.IsTranslating)
                    {
                        await Task.Run(() => 
                        {
                            StopAudioEngine();
                            PocNative_SetCurrentMode(100); 
                            SyncSettingsToNative();
                            return StartAudioEngine(100);
                        });
                    }

                    UpdateWatermark();
                }
                catch (Exception ex)
                {
                    Trace.WriteLine($"设置语言失败: {ex.Message}");
                }
            }
        }
        private void ExtensionWindowBtn_Click(object sender, RoutedEventArgs e)
        {
            // IsLoaded is false once the window has closed, so a fresh window is created instead
            // of focusing a closed one. The Closed handler clears the field for the same reason.
            if (_extensionWindow == null || !_extensionWindow.IsLoaded)
            {
                _extensionWindow = new ExtensionWindow();
                _extensionWindow.Closed += (s, args) => _extensionWindow = null;
                _extensionWindow.Show();
            }
            else
            {
                _extensionWindow.Focus();
            }
        }

        private void ChatScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // A change in extent height means content was added or resized. The view then follows
            // the bottom unless the user has scrolled away.
            if (e.ExtentHeightChange != 0)
            {
                if (!_isUserScrolling)
                {
                    ChatScrollViewer.ScrollToBottom();
                }
            }
            else if (e.VerticalChange != 0)
            {
                // Scrolling by the user counts as back at the bottom when offset plus viewport is
                // within 1 pixel of the extent. For example, 500 + 300 against 800.4 differs by
                // 0.4, so auto-follow resumes.
                if (Math.Abs(ChatScrollViewer.VerticalOffset + ChatScrollViewer.ViewportHeight - ChatScrollViewer.ExtentHeight) < 1.0)
                {
                    _isUserScrolling = false;
                }
                else
                {
                    _isUserScrolling = true;
                }
            }
        }

        /// <summary>
        /// Called by native code, possibly off the UI thread. All work on Messages and controls is
        /// therefore queued on the application dispatcher.
        /// </summary>
        private void OnTextReceivedFromNative(int type, bool isFinal, string text)
        {
            if (string.IsNullOrEmpty(text)) text = "";
            
            Trace.WriteLine($"[Text Callback] Type: {type}, Final: {isFinal}, Text: {text}");

            System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                if (type == 0 || type == 1)
                {
                    // Type 0 is my microphone speech and type 1 the opponent's. In the extension
                    // window they map to speaker1 and speaker2 on the bottom line.
                    bool isMicOrigin = (type == 0);
                    
                    string speakerId = isMicOrigin ? "speaker1" : "speaker2";
                    if (_extensionWindow != null && _extensionWindow.IsLoaded)
                    {
                        _extensionWindow.UpdateBottomText(speakerId, text, isFinal);
                    }

                    // Partial results replace the text of the open bubble rather than adding new
                    // ones. A final result closes the bubble, and removes it if it ended up blank.
                    if (isMicOrigin)
                    {
                        if (_currentMicMessage == null)
                        {
                            // IsFinal stays false here even when the recognition is final. The
                            // bubble becomes final only when its translation arrives, which is how
                            // the translation branch below finds it.
                            _currentMicMessage = new TranslationMessage
                            {
                                IsFromMe = true,
                                OriginalText = text,
                                IsFinal = false,
                                Timestamp = DateTime.Now
                            };
                            Messages.Add(_currentMicMessage);
                        }
                        else
                        {
                            _currentMicMessage.OriginalText = text;
                        }

                        if (isFinal)
                        {
                            if (string.IsNullOrWhiteSpace(_currentMicMessage.OriginalText))
                            {
                                Messages.Remove(_currentMicMessage);
                            }
                            _currentMicMessage = null;
                        }
                    }
                    else
                    {
                        if (_currentSpkMessage == null)
                        {
                            _currentSpkMessage = new TranslationMessage
                            {
                                IsFromMe = false,
                                OriginalText = text,
                                IsFinal = false,
                                Timestamp = DateTime.Now
                            };
                            Messages.Add(_currentSpkMessage);
                        }
                        else
                        {
                            _currentSpkMessage.OriginalText = text;
                        }

                        if (isFinal)
                        {
                            if (string.IsNullOrWhiteSpace(_currentSpkMessage.OriginalText))
                            {
                                Messages.Remove(_currentSpkMessage);
                            }
                            _currentSpkMessage = null;
                        }
                    }
                }
                
                // Types 10 and 20 belong to my side and 11 to the opponent. Type 20 is the
                // translation of typed text, matched only against messages added by SendMessage
                // with IsManual set.
                if (type == 10 || type == 11 || type == 20)
                {
                    bool isManual = (type == 20);
                    bool isFromMe = (type == 10 || type == 20);
                    
                    string speakerId = isFromMe ? "speaker1" : "speaker2";
                    
                    // Picks the earliest unfinished message of the same side and kind.
                    // Translations are therefore assumed to arrive in the order the utterances
                    // were added. If none matches, the text is dropped.
                    var targetMsg = Messages.FirstOrDefault(m => m.IsFromMe == isFromMe && m.IsManual == isManual && !m.IsFinal);
                    if (targetMsg != null)
                    {
                        targetMsg.TranslatedText = text;
                        targetMsg.IsFinal = true;

                        // One record per session, built on the first translation. Its title is the
                        // first 20 characters of that text plus "..." when longer, so a
                        // 25-character text keeps 20.
                        if (_currentHistoryRecord == null)
                        {
                            _currentHistoryRecord = new HistoryRecord
                            {
                                Id = _currentSessionId,
                                Mode = _currentMode,
                                StartTime = DateTime.Now,
                                Title = text.Length > 20 ? text.Substring(0, 20) + "..." : text, 
                                SourceLanguage = MyLanguageCombo?.SelectedItem is LanguageModel my ? my.Code : LanguageService.GetString("Mode_Unknown"),
                                TargetLanguage = OpponentLanguageCombo?.SelectedItem is LanguageModel opp ? opp.Code : LanguageService.GetString("Mode_Unknown"),
                                AudioFilePath = Path.Combine(AppConfigService.GetHistoryPath(), _currentMode, $"{_currentSessionId}.wav"),
                                Messages = Messages 
                            };
                        }
                        // Saved again after every completed translation, so the stored record
                        // keeps up with the session.
                        HistoryService.SaveRecord(_currentHistoryRecord);

                        if (_extensionWindow != null && _extensionWindow.IsLoaded)
                        {
                            _extensionWindow.UpdateTopText(speakerId, text, true);
                        }
                    }
                }

                // Scrolls for both recognition and translation updates, unless the user has
                // scrolled away.
                if (!_isUserScrolling)
                {
                    ChatScrollViewer.ScrollToBottom();
                }
            });
        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            var window = Window.GetWindow(this);
            // Navigation goes through the hosting window's view model. If the window has a
            // different DataContext, nothing happens.
            if (window?.DataContext is MainWindowViewModel viewModel)
            {
                viewModel.NavigateCommand.Execute("Assistant");
            }
        }

        private void Send_Click(object sender, RoutedEventArgs e)
        {
            SendMessage();
        }

        private void InputBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Return)
            {
                SendMessage();
                // Marked handled so Return does not also reach the TextBox after the message is
                // sent.
                e.Handled = true;
            }
        }

        private void SendMessage()
        {
            // Typed text can only be translated by a running engine.
            if (!GlobalState.IsTranslating)
            {
                MessageBox.Show(LanguageService.GetString("Msg_StartEngineFirst"), LanguageService.GetString("Msg_OperationTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (!string.IsNullOrWhiteSpace(InputBox.Text))
            {
                string text = InputBox.Text;
                
                // Added as unfinished and manual, so the type 20 translation callback finds this
                // message and fills in TranslatedText.
                var msg = new TranslationMessage
                {
                    IsFromMe = true,
                    OriginalText = text,
                    IsFinal = false,
                    IsManual = true
                };
                Messages.Add(msg);

                try
                {
                    Trace.WriteLine($"发送到引擎: {text}");
                    // A NUL is appended because the native function takes a plain byte array and
                    // needs a terminated UTF-8 string.
                    SendTextToTranslate(System.Text.Encoding.UTF8.GetBytes(text + "\0"));
                }
                catch (Exception ex)
                {
                    Trace.WriteLine($"发送到引擎失败: {ex.Message}");
                }

                InputBox.Clear();
                // Sending clears the scrolled-away state so the new message is visible.
                _isUserScrolling = false;
                ChatScrollViewer.ScrollToBottom();
            }
        }

        public void ForceStop()
        {
            if (GlobalState.IsTranslating)
            {
                // Queued on the dispatcher so it can be called from any thread. The null sender
                // and arguments make ToggleTranslation_Click take the stop path.
                System.Windows.Application.Current.Dispatcher.InvokeAsync(() => 
                {
                    ToggleTranslation_Click(null, null);
                });
            }
        }

        /// <summary>
        /// Starts or stops a session depending on GlobalState.IsTranslating. Start checks run
        /// before any state changes, so an early return leaves everything as it was.
        /// </summary>
        private async void ToggleTranslation_Click(object sender, RoutedEventArgs e)
        {
            Button toggleBtn = sender as Button;
            bool newRunState = !GlobalState.IsTranslating;
            try
            {
                // ForceStop passes null for both arguments, which always means stop, even if the
                // flag changed in the meantime.
                if (sender == null && e == null) newRunState = false;

                if (newRunState)
                {
                    if (!GlobalState.IsAuthSuccess)
                    {
                        var alertWin = new AlertDialogWindow(LanguageService.GetString("Msg_ErrorTitle"), LanguageService.GetString("Msg_NoDevice"), LanguageService.GetString("Msg_Confirm") ?? "确认")
                        {
                            Owner = Window.GetWindow(this)
                        };
                        alertWin.ShowDialog();
                        return;
                    }

                    if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
                    {
                        MessageBox.Show(LanguageService.GetString("Msg_NetworkError"), LanguageService.GetString("Msg_ErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    // Remaining time from the engine; zero or less refuses to start.
                    if (PocNative_GetTimeRest() <= 0)
                    {
                        MessageBox.Show(LanguageService.GetString("Msg_TimeExhausted"), LanguageService.GetString("Msg_WarningTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    if (MyLanguageCombo != null && OpponentLanguageCombo != null)
                    {
                        string langFrom = MyLanguageCombo.SelectedValue as string;
                        string langTo = OpponentLanguageCombo.SelectedValue as string;
                        // Also true when both selections are null, which blocks the start as well.
                        if (langFrom == langTo)
                        {
                            MessageBox.Show(LanguageService.GetString("Msg_SameLanguage"), LanguageService.GetString("Msg_OperationTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }
                        if (!string.IsNullOrEmpty(langFrom) && !string.IsNullOrEmpty(langTo))
                        {
                            PocNative_SetLanguage(langFrom, langTo);
                        }
                    }
                }

                // Controls are locked during the transition. The finally block unlocks them or
                // keeps them locked, depending on the resulting state.
                if (toggleBtn != null) toggleBtn.IsEnabled = false;
                
                MyLanguageCombo.IsEnabled = false;
                OpponentLanguageCombo.IsEnabled = false;
                MicGenderCombo.IsEnabled = false;
                SpeakerGenderCombo.IsEnabled = false;

                if (newRunState)
                {
                    // Set before the engine starts because SyncSettingsToNative in the worker task
                    // reads this flag. Without it the engine would get bypass routing and TTS
                    // would stay off.
                    GlobalState.IsTranslating = true;
                    Messages.Clear();
                    _currentMicMessage = null;
                    _currentSpkMessage = null;
                    _currentHistoryRecord = null;
                    
                    _sessionStartTime = DateTime.Now;
                    SessionTimerText.Text = "00:00:00";
                    if (SessionDateText != null)
                    {
                        SessionDateText.Text = _sessionStartTime.ToString("yyyy-MM-dd HH:mm:ss");
                    }
                    _sessionTimer.Start();

                    // Formatted to the second. The same ID names the WAV file and, through
                    // _currentHistoryRecord, the history entry.
                    _currentSessionId = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                    string modeDir = Path.Combine(AppConfigService.GetHistoryPath(), _currentMode);
                    if (!Directory.Exists(modeDir)) Directory.CreateDirectory(modeDir);
                    string wavPath = Path.Combine(modeDir, $"{_currentSessionId}.wav");
                    
                    // Picks the recording mode from the page mode: CallMeeting is 2,
                    // MovieTranslation is 1 and anything else is 0.
                    int recordMode = _currentMode == "CallMeeting" ? 2 : (_currentMode == "MovieTranslation" ? 1 : 0);
                    ToggleBtnImage.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/Icons/translating_btn.png"));

                    // Native calls that may block run off the UI thread. Recording starts first,
                    // then the mode is set, settings are pushed and the engine starts.
                    bool engineOk = await Task.Run(() => {
                        PocNative_StartRecord(wavPath, recordMode);
                        PocNative_SetCurrentMode(100);
                        SyncSettingsToNative();
                        return StartAudioEngine(100);
                    });

                    // If the engine fails to start, the recording started above is stopped, the
                    // timer and icon are reset and the flag is cleared.
                    if (engineOk)
                    {
                        GlobalState.IsTranslating = true;
                        // Pushed again on the UI thread now that the engine is running.
                        SyncSettingsToNative();
                        UpdateWatermark();
                        Trace.WriteLine("[ZenvoVo] 引擎启动成功 (Async)");
                    }
                    else
                    {
                        // Stops the recording started in the same task as the failed engine start.
                        await Task.Run(() => PocNative_StopRecord());
                        _sessionTimer.Stop();
                        ToggleBtnImage.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/Icons/translate_btn.png"));
                        var alertWin = new AlertDialogWindow("提示", "驱动未加载，请重新拔插设备！", "确定")
                        {
                            Owner = Window.GetWindow(this)
                        };
                        alertWin.ShowDialog();
                        GlobalState.IsTranslating = false;
                    }
                }
                else
                {
                    // Stop order: icon and timer first, then recording, then the engine, then the
                    // flag is cleared. SyncSettingsToNative can then reset routing to bypass.
                    ToggleBtnImage.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/Icons/translate_btn.png"));
                    _sessionTimer.Stop();
                    
                    await Task.Run(() => {
                        PocNative_StopRecord();
                        StopAudioEngine();
                    });
                    
                    GlobalState.IsTranslating = false;
                    SyncSettingsToNative();
                    UpdateWatermark();
                    Trace.WriteLine("[ZenvoVo] 引擎已停止 (Async)");
                }
            }
            catch (Exception ex)
            {
                // A start that throws is undone like a start that fails, so nothing looks live.
                if (newRunState)
                {
                    _sessionTimer.Stop();
                    ToggleBtnImage.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/Icons/translate_btn.png"));
                    GlobalState.IsTranslating = false;
                }
                MessageBox.Show(string.Format(LanguageService.GetString("Msg_EngineFailed"), ex.Message), LanguageService.GetString("Msg_ErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                if (toggleBtn != null) toggleBtn.IsEnabled = true;
                
                // Language and voice combos stay locked while a session runs, and unlock when it
                // is stopped or failed to start.
                bool runState = GlobalState.IsTranslating;
                MyLanguageCombo.IsEnabled = !runState;
                OpponentLanguageCombo.IsEnabled = !runState;
                MicGenderCombo.IsEnabled = !runState;
                SpeakerGenderCombo.IsEnabled = !runState;
            }
        }

        /// <summary>
        /// Preview event, so it sees every left click in the page before child controls handle it.
        /// It closes the settings panel on clicks outside it.
        /// </summary>
        private void UserControl_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (SettingsPanel != null && SettingsPanel.Visibility == Visibility.Visible)
            {
                // Position relative to the panel. The click is inside when both coordinates fall
                // within 0 to the panel's actual size.
                var clickPoint = e.GetPosition(SettingsPanel);
                bool isClickInPanel = clickPoint.X >= 0 && clickPoint.X <= SettingsPanel.ActualWidth && 
                                      clickPoint.Y >= 0 && clickPoint.Y <= SettingsPanel.ActualHeight;
                
                bool isClickInSettingsBtn = false;
                if (SettingsBtn != null)
                {
                    var settingsBtnPoint = e.GetPosition(SettingsBtn);
                    isClickInSettingsBtn = settingsBtnPoint.X >= 0 && settingsBtnPoint.X <= SettingsBtn.ActualWidth &&
                                           settingsBtnPoint.Y >= 0 && settingsBtnPoint.Y <= SettingsBtn.ActualHeight;
                }

                // Clicks on SettingsBtn are excluded. Otherwise the panel would collapse here and
                // the button's own toggle would open it again.
                if (!isClickInPanel && !isClickInSettingsBtn)
                {
                    SettingsPanel.Visibility = Visibility.Collapsed;
                }
            }
        }
    }
}

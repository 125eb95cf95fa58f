/*
 * Runs a live two-way speech translation page on top of a native audio engine called through
 * P/Invoke. The constructor loads per-mode settings and the language list, pushes them to the
 * engine and registers a text callback. The toggle handler checks preconditions, then starts
 * recording and the engine off the UI thread, or stops them. Native text callbacks are posted to
 * the UI dispatcher, where recognition results become in-progress chat messages and translation
 * results fill the oldest matching unfinished message and save the session history.
 * GlobalState.IsTranslating is shared by all of these and decides the audio routing and whether
 * typed text may be sent; _isLoadingSettings stops change handlers from saving while code sets
 * controls.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.IO;
using ZenvoVo.UI.ViewModels;
using ZenvoVo.UI.Models;
using ZenvoVo.UI.Services;

namespace ZenvoVo.UI.Views
{
    public partial class LiveStreamPage : UserControl
    {
        // 导入 DLL
        private const string DllName = "PocNative.dll";

        // 静态持有当前委托实例，防止被任何环境下的 GC 回收导致回调断开
        private static OnTextCallback _textCallbackInstance;
        
        /// <summary>
        /// Its return value is the success flag that ToggleTranslation_Click uses to decide whether
        /// a start is kept or rolled back.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool StartAudioEngine(int mode);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void StopAudioEngine();
        /// <summary>
        /// 发送主动要翻译的文字
        /// </summary>
        /// <param name="utf8TextBytes"></param>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SendTextToTranslate(byte[] utf8TextBytes);
        /// <summary>
        /// Returns a pointer to an ANSI string that UpdateWatermark reads; IntPtr.Zero leaves the
        /// watermark text unchanged.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr PocNative_GetWatermarkInfo();
        // 注册文本回调
        // "OnTextCallback" 必须是 delegate
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void OnTextCallback(int type, bool isFinal, [MarshalAs(UnmanagedType.LPWStr)] string text);

        /// <summary>
        /// The registered delegate is OnTextReceivedFromNative, which touches no UI itself and
        /// posts all of its work to the dispatcher.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void RegisterTextCallback(OnTextCallback callback);

        // 设置语言
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void PocNative_SetLanguage([MarshalAs(UnmanagedType.LPStr)] string langFrom, [MarshalAs(UnmanagedType.LPStr)] string langTo);

        // 控制TTS开关
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void PocNative_EnableTTS(bool enable);

        // 动态设置声线
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void PocNative_SetTTSGender([MarshalAs(UnmanagedType.LPStr)] string gender, int nDevType);

        // 动态设置语速
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void PocNative_SetTTSSpeed(float speed);

        // 录音控制
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool PocNative_StartRecord([MarshalAs(UnmanagedType.LPStr)] string filePath, int mode);

        /// <summary>
        /// Paired with PocNative_StartRecord; both the stop path and the failed-start path call it
        /// on a worker thread.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void PocNative_StopRecord();

        // 动态更新音频路由
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void PocNative_UpdateAudioRouting(bool listenOppOriginal, bool listenOppTranslated, bool outputMyOriginal, bool outputMyTranslated);

        // 获取可用语言
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void PocNative_GetAvailableLanguages(byte[] outBuffer, int maxLen);
        
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int PocNative_ScanAndGetDevType();

        // 设置当前模式
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void PocNative_SetCurrentMode(int mode);

        /// <summary>
        /// A value of zero or less blocks a start in ToggleTranslation_Click.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern long PocNative_GetTimeRest();

        /// <summary>
        /// Holds the mic message still receiving partial recognition text; it is set on the first
        /// partial result and cleared when a final result arrives.
        /// </summary>
        private TranslationMessage? _currentMicMessage = null; // 第一路：自己 (Mic)
        /// <summary>
        /// Same role as the mic field, for the speaker channel; the two channels never share a
        /// message.
        /// </summary>
        private TranslationMessage? _currentSpkMessage = null; // 第二路：对方 (Speaker)

        /// <summary>
        /// Null when no extension window is open; the window's Closed handler resets it.
        /// </summary>
        private ExtensionWindow? _extensionWindow;

        // 语言列表
        public ObservableCollection<LanguageModel> SupportedLanguages { get; set; } = new ObservableCollection<LanguageModel>();
        /// <summary>
        /// This same collection object is assigned to HistoryRecord.Messages, so messages added
        /// later appear in the saved record.
        /// </summary>
        public ObservableCollection<TranslationMessage> Messages { get; set; } = new ObservableCollection<TranslationMessage>();

        /// <summary>
        /// Settings for _currentMode; handlers do nothing while it is null.
        /// </summary>
        private VoiceSettings? _currentSettings;
        /// <summary>
        /// Set while code fills controls so that their change handlers neither save settings nor
        /// resync them.
        /// </summary>
        private bool _isLoadingSettings = false;
        /// <summary>
        /// Key used both for SettingsService storage and as the history subfolder name.
        /// </summary>
        private string _currentMode = "LiveStream";
        /// <summary>
        /// Formatted as yyyyMMdd_HHmmss at each start, for example 20240102_030405; it is used as
        /// the history record Id and as the WAV file name.
        /// </summary>
        private string? _currentSessionId = null;
        /// <summary>
        /// Created lazily on the first translation that finds a matching message, and reset to null
        /// at each start so every session gets its own record.
        /// </summary>
        private HistoryRecord? _currentHistoryRecord = null;
        private System.Windows.Threading.DispatcherTimer? _sessionTimer;
        private DateTime _sessionStartTime;
        /// <summary>
        /// True once the user has scrolled away from the bottom; it turns off auto-follow until
        /// they scroll back.
        /// </summary>
        private bool _isUserScrolling = false;
        /// <summary>
        /// Re-entrancy guard for ToggleTranslation_Click, which awaits and can otherwise be entered
        /// twice.
        /// </summary>
        private bool _isProcessingToggle = false;

        /// <summary>
        /// The order matters here: controls must exist before settings and languages touch them,
        /// and the callback must be kept alive before it is registered.
        /// </summary>
        public LiveStreamPage()
        {
            // Must run first because LoadSettings and LoadAvailableLanguages write to named
            // controls.
            InitializeComponent();
            
            // 初始化集合
            SupportedLanguages = new ObservableCollection<LanguageModel>();
            // The collections are replaced before DataContext is set, so bindings resolve to these
            // instances and not to the initializer ones.
            Messages = new ObservableCollection<TranslationMessage>();
            
            // 设置 DataContext 
            this.DataContext = this; 
            
            // 加载配置并同步
            LoadSettings();

            // 加载可用语言
            LoadAvailableLanguages();

            // 初始化对话计时器
            _sessionTimer = new System.Windows.Threading.DispatcherTimer();
            // Ticks once per second while a session runs; ToggleTranslation_Click starts and stops
            // it.
            _sessionTimer.Interval = TimeSpan.FromSeconds(1);
            _sessionTimer.Tick += (s, e) =>
            {
                // Shows time elapsed since _sessionStartTime; for example 75 seconds displays as
                // 00:01:15.
                var elapsed = DateTime.Now - _sessionStartTime;
                SessionTimerText.Text = elapsed.ToString(@"hh\:mm\:ss");
            };
            
            // Every new page instance overwrites the static field and registers again, so the
            // callback always points at the most recently built page.
            _textCallbackInstance = OnTextReceivedFromNative; 
            // A missing library or entry point is caught here, so the page still loads, only
            // without callback or watermark.
            try
            {
                RegisterTextCallback(_textCallbackInstance);
                
                // 初始获取一次水印（如果默认语言就绪）
                UpdateWatermark();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine($"注册回调失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Fills SupportedLanguages from the native JSON list, re-selects the previous or saved
        /// languages, then pushes the pair to the engine.
        /// </summary>
        public void LoadAvailableLanguages()
        {
            try
            {
                // The native call writes a zero-terminated UTF-8 JSON string into this buffer; its
                // length is passed as maxLen.
                byte[] buffer = new byte[4096];
                PocNative_GetAvailableLanguages(buffer, buffer.Length);
                
                // 查找第一个 \0
                int len = Array.IndexOf(buffer, (byte)0);
                // With no zero byte, the whole 4096 bytes are decoded; otherwise decoding stops at
                // the first zero, for example at index 120 for a 120-byte string.
                if (len < 0) len = buffer.Length;
                
                string json = Encoding.UTF8.GetString(buffer, 0, len).TrimEnd('\0');
                
                // 获取当前设置的语言（如果有的话）
                string? currentMy = MyLanguageCombo?.SelectedValue as string;
                string? currentOpp = OpponentLanguageCombo?.SelectedValue as string;

                // 如果界面还没选中，尝试从配置里拿
                if (string.IsNullOrEmpty(currentMy) && _currentSettings != null) currentMy = _currentSettings.MyLanguage;
                if (string.IsNullOrEmpty(currentOpp) && _currentSettings != null) currentOpp = _currentSettings.OpponentLanguage;

                if (!string.IsNullOrEmpty(json))
                {
                    // Expects a JSON array of objects whose fields map onto LanguageModel, such as
                    // Code and Name.
                    var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                    var langs = serializer.Deserialize<List<LanguageModel>>(json);
                    
                    if (langs != null && langs.Count > 0)
                    {
                        // The list is cleared only after a non-empty parse, so an empty array
                        // keeps the existing entries; a parse exception skips everything up to the
                        // catch, including reselection.
                        SupportedLanguages.Clear();
                        foreach (var lang in langs)
                        {
                            // 语言翻译本地化：优先从多语言资源获取，如果没有则使用后端提供的 lang.Name
                            string resKey = "Lang_" + lang.Code.Replace("-", "");
                            // The key strips hyphens from the code, so "zh-CN" looks up
                            // "Lang_zhCN"; a result equal to the key is treated as "no resource"
                            // and the backend name is kept.
                            string localName = LanguageService.GetString(resKey);
                            if (localName != resKey) // 资源中存在对应节点
                            {
                                lang.Name = localName;
                            }
                            
                            SupportedLanguages.Add(lang);
                        }
                    }
                }
                
                // 如果后端没返回任何语言，使用默认值
                if (SupportedLanguages.Count == 0)
                {
                    // Fallback pair used when the backend returned nothing usable.
                    SupportedLanguages.Add(new LanguageModel { Code = "zh", Name = LanguageService.GetString("Lang_Chinese") });
                    SupportedLanguages.Add(new LanguageModel { Code = "en", Name = LanguageService.GetString("Lang_English") });
                        }

                // 设置默认/保存的选中项
                _isLoadingSettings = true;
                // Changing SelectedValue below raises Language_SelectionChanged. Because the flag
                // is set, those calls still reach PocNative_SetLanguage but do not save settings.
                try
                {
                    // 设置我的语言
                    if (MyLanguageCombo != null)
                    {                        
                        // A remembered code is reused only if it is still in the new list.
                        // Otherwise a code starting with zh or cn (case-insensitive) is preferred,
                        // then the first entry.
                        if (currentMy != null && SupportedLanguages.Any(l => l.Code == currentMy))
                        {
                            MyLanguageCombo.SelectedValue = currentMy;
                        }
                        else 
                        {
                            // 优先选中中文
                            if (SupportedLanguages.Any(l => l.Code.ToLower().StartsWith("zh") || l.Code.ToLower().StartsWith("cn")))
                                MyLanguageCombo.SelectedValue = SupportedLanguages.First(l => l.Code.ToLower().StartsWith("zh") || l.Code.ToLower().StartsWith("cn")).Code;
                            else if (SupportedLanguages.Count > 0)
                                MyLanguageCombo.SelectedIndex = 0;
                        }
                    }

                    // 设置对方语言
                    if (OpponentLanguageCombo != null)
                    {
                        // Opponent fallback order is a code starting with en, then the second
                        // entry, then the first. For example, a list [zh, ja] selects ja.
                        if (currentOpp != null && SupportedLanguages.Any(l => l.Code == currentOpp))
                        {
                            OpponentLanguageCombo.SelectedValue = currentOpp;
                        }
                        else 
                        {
                            // 尝试选中英文
                            if (SupportedLanguages.Any(l => l.Code.ToLower().StartsWith("en")))
                                OpponentLanguageCombo.SelectedValue = SupportedLanguages.First(l => l.Code.ToLower().StartsWith("en")).Code;
                            else if (SupportedLanguages.Count > 1)
                                OpponentLanguageCombo.SelectedIndex = 1;
                            else if (SupportedLanguages.Count > 0)
                                OpponentLanguageCombo.SelectedIndex = 0;
                        }
                    }
                }
                finally
                {
                    // Reset in finally so an exception during selection cannot leave the handlers
                    // permanently muted.
                    _isLoadingSettings = false;
                }

                // 强制触发一次语言设置
                UpdateNativeLanguage();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("加载语言列表失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Adds or removes the "my" voice item depending on GlobalState.IsKkgEnabled, then selects
        /// by gender: index 1 for "Female", the last item for "my", and index 0 for anything else.
        /// </summary>
        private void UpdateGenderComboKkg(ComboBox? combo, string currentGender)
        {
            if (combo == null) return;
            var item = combo.Items.OfType<ComboBoxItem>().FirstOrDefault(i => i.Tag?.ToString() == "my");
            if (GlobalState.IsKkgEnabled)
            {
                if (item == null)
                {
                    item = new ComboBoxItem { Tag = "my", Content = LanguageService.GetString("Call_MyVoice") ?? "我的声线" };
                    // Appending at the end is what lets "my" map to Count - 1 below.
                    combo.Items.Add(item); // 直接追加在最后
                }
            }
            else
            {
                if (item != null)
                {
                    combo.Items.Remove(item);
                    // Only the local value changes; the stored setting stays "my" until the user
                    // picks another item.
                    if (currentGender == "my") currentGender = "Female";
                }
            }
            
            int targetIndex = 0;
            if (currentGender == "Female") targetIndex = 1;
            else if (currentGender == "my") targetIndex = combo.Items.Count - 1;
            
            // Out-of-range targets leave the selection as it is; for example, "Female" on a combo
            // with a single item keeps the current index.
            if (targetIndex >= 0 && targetIndex < combo.Items.Count)
            {
                combo.SelectedIndex = targetIndex;
            }
        }

        /// <summary>
        /// Reads this mode's settings into the controls with change handlers muted, then pushes
        /// them to the engine once.
        /// </summary>
        private void LoadSettings()
        {
            _isLoadingSettings = true;
            try
            {
                // Assumed to return an object, since properties are read from it without a null
                // check.
                _currentSettings = SettingsService.GetSettings(_currentMode);
                
                // 更新 UI 展示
                OutputMyOriginalToggle.IsChecked = _currentSettings.OutputMyOriginal;
                OutputMyTranslatedToggle.IsChecked = _currentSettings.OutputMyTranslated;
                
                // Must run while _isLoadingSettings is true; otherwise the selection it sets would
                // fire GenderChanged and save.
                UpdateGenderComboKkg(MicGenderCombo, _currentSettings.MicVoiceGender);
                
                SpeedSlider.Value = _currentSettings.TranslationSpeed;
                // Shows one decimal place, for example a speed of 2 displays as x2.0.
                SpeedValueText.Text = string.Format("x{0:F1}", _currentSettings.TranslationSpeed);
                FloatingWindowToggle.IsChecked = _currentSettings.EnableFloatingWindow;
                
                // 同步到 Native 引擎
                SyncSettingsToNative();
            }
            finally
            {
                _isLoadingSettings = false;
            }
        }

        /// <summary>
        /// Shared handler for the output and floating-window toggles; an indeterminate state counts
        /// as original on, translated off and floating off.
        /// </summary>
        private void SettingChanged(object sender, RoutedEventArgs e)
        {
            if (_currentSettings == null || _isLoadingSettings) return;
            
            _currentSettings.OutputMyOriginal = OutputMyOriginalToggle.IsChecked ?? true;
            _currentSettings.OutputMyTranslated = OutputMyTranslatedToggle.IsChecked ?? false;
            _currentSettings.EnableFloatingWindow = FloatingWindowToggle.IsChecked ?? false;
            
            SettingsService.SaveSettings(_currentMode, _currentSettings);
            SyncSettingsToNative();
        }
        
        /// <summary>
        /// The selected item's Tag is stored as the gender ("Female", "my" or another tag), and an
        /// untagged item counts as "Male".
        /// </summary>
        private void GenderChanged(object sender, SelectionChangedEventArgs e)
        {
             if (_currentSettings == null || _isLoadingSettings) return;
             
             if (MicGenderCombo != null && MicGenderCombo.SelectedIndex >= 0)
             {
                 ComboBoxItem? item = MicGenderCombo.SelectedItem as ComboBoxItem;
                 if (item?.Tag != null) _currentSettings.MicVoiceGender = item.Tag.ToString()!;
                 else _currentSettings.MicVoiceGender = "Male";
             }
             
             SettingsService.SaveSettings(_currentMode, _currentSettings);
             SyncSettingsToNative();
        }

        private void SpeedSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
             // The null checks cover ValueChanged arriving before settings are loaded or before
             // the value text block exists.
             if (_currentSettings == null || _isLoadingSettings || SpeedValueText == null) return;
             
             _currentSettings.TranslationSpeed = e.NewValue;
             SpeedValueText.Text = string.Format("x{0:F1}", e.NewValue);
             
             SettingsService.SaveSettings(_currentMode, _currentSettings);
             SyncSettingsToNative();
        }

        /// <summary>
        /// Pushes voice, speed, TTS state and routing to the engine; the routing depends on whether
        /// a session is running, so it is called again after every start and stop.
        /// </summary>
        private void SyncSettingsToNative()
        {
            if (_currentSettings == null) return;

            try
            {
                // 同步 TTS 性别和语速
                PocNative_SetTTSGender(_currentSettings.MicVoiceGender == "Female" ? "female" : (_currentSettings.MicVoiceGender == "my" ? "my" : "male"), 0);
                PocNative_SetTTSSpeed((float)_currentSettings.TranslationSpeed);

                // 应用音频路由逻辑
                bool isRunning = GlobalState.IsTranslating;
                
                // While idle, TTS stays off and routing is fixed to original audio whatever the
                // toggles say.
                if (!isRunning)
                {
                    // 未开始翻译：关闭 TTS，只走原文
                    PocNative_EnableTTS(false);
                    PocNative_UpdateAudioRouting(true, false, true, false); // 扬声器出原文(1), 麦克风出原文(1)
                }
                else
                {
                    PocNative_EnableTTS(_currentSettings.OutputMyTranslated);
                    // While running, the opponent's original is always heard. The
                    // translated-output setting drives TTS, listening to the opponent's
                    // translation and output of my translation together. For example, original on
                    // and translated off gives (true, false, true, false), the same as idle.
                    PocNative_UpdateAudioRouting(true, _currentSettings.OutputMyTranslated, _currentSettings.OutputMyOriginal, _currentSettings.OutputMyTranslated);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine($"同步配置失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Shows or hides the panel; clicks outside it are handled in
        /// UserControl_PreviewMouseLeftButtonDown.
        /// </summary>
        private void SettingsBtn_Click(object sender, RoutedEventArgs e)
        {
            SettingsPanel.Visibility = SettingsPanel.Visibility == Visibility.Visible 
                ? Visibility.Collapsed 
                : Visibility.Visible;
        }
        

        
        /// <summary>
        /// Called from the constructor, after language changes and after every start or stop, so
        /// the text follows engine state.
        /// </summary>
        public void UpdateWatermark()
        {
            try
            {
                IntPtr ptr = PocNative_GetWatermarkInfo();
                if (ptr != IntPtr.Zero)
                {
                    // The string is read as ANSI, so the engine's text must be in the system code
                    // page to show correctly.
                    string info = Marshal.PtrToStringAnsi(ptr);
                    // 直接显示底层返回的完整字符串，不做任何处理截取
                    SnTextBlock.Text = info;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine($"获取水印失败: {ex.Message}");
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
        /// Needs both languages selected. It saves them unless settings are loading, always sends
        /// them to the engine, and during a session restarts the engine on a worker thread so the
        /// new pair takes effect.
        /// </summary>
        private async void UpdateNativeLanguage()
        {
            if (MyLanguageCombo == null || OpponentLanguageCombo == null) return;
            
            string? myLang = MyLanguageCombo.SelectedValue as string;
            string? oppLang = OpponentLanguageCombo.SelectedValue as string;
            
            if (!string.IsNullOrEmpty(myLang) && !string.IsNullOrEmpty(oppLang))
            {
                // 保存语言设置
                if (_currentSettings != null && !_isLoadingSettings)
                {
                    _currentSettings.MyLanguage = myLang;
                    _currentSettings.OpponentLanguage = oppLang;
                    SettingsService.SaveSettings(_currentMode, _currentSettings);
                }

                try
                {
                    PocNative_SetLanguage(myLang, oppLang);
                    // 设置语言后，
                    // 如果翻译也开启了，需要重新开此引擎，相当于重新初始化
                    // 然后重新设置语言、TTS、语速等，否则不生效
                    if (GlobalState.IsTranslating)
                    {
                        // Restart order mirrors a fresh start: stop, set mode, resync settings,
                        // then start with the same mode value.
                        await System.Threading.Tasks.Task.Run(() =>
                        {
                            StopAudioEngine();
                            PocNative_SetCurrentMode(103);
                            SyncSettingsToNative();
                            return StartAudioEngine(103);
                        });                       
                    }
                    UpdateWatermark();
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine($"设置语言失败: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Keeps at most one extension window: a closed one is recreated, and an open one is
        /// focused.
        /// </summary>
        private void ExtensionWindowBtn_Click(object sender, RoutedEventArgs e)
        {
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

        /// <summary>
        /// A change in extent height means content grew or shrank, and the view follows the bottom
        /// unless the user has scrolled away.
        /// </summary>
        private void ChatScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (e.ExtentHeightChange != 0)
            {
                // 内容增加，如果用户没主动滚动，则始终贴底
                if (!_isUserScrolling) ChatScrollViewer.ScrollToBottom();
            }
            else if (e.VerticalChange != 0)
            {
                // 用户主动滚动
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

        // 接收文本回调
        private void OnTextReceivedFromNative(int type, bool isFinal, string text)
        {
            // Treats null text as empty so later string operations and the whitespace check below
            // can run.
            if (string.IsNullOrEmpty(text)) text = "";
            
            // 仅保留必要的实时文本反馈调试
            System.Diagnostics.Trace.WriteLine($"[Text Callback] Type: {type}, Final: {isFinal}, Text: {text}");

            // All UI and collection work runs on the dispatcher because the call may come from an
            // engine thread; messages and history are only touched there.
            Application.Current.Dispatcher.InvokeAsync(() => 
            {
                // 全局实时识别分发 (Type 0: 我的原文, Type 1: 对方实时原文)
                // 包含Type2 就会重复收到
                if (type == 0 || type == 1)
                {
                    // Type 0 is the mic (me) and type 1 is the speaker (opponent); both feed the
                    // bottom line of the extension window.
                    bool isMic = (type == 0);
                    string speakerStr = isMic ? "speaker1" : "speaker2";
                    
                    // 分发给小字幕窗 (底部实时识别文字)
                    if (_extensionWindow != null && _extensionWindow.IsLoaded)
                        _extensionWindow.UpdateBottomText(speakerStr, text, isFinal);

                    // 如果是第一/第二路实时识别
                    if (isMic)
                    {
                        // Partial results replace the text of one message per channel instead of
                        // adding new ones, and a final result closes it.
                        if (_currentMicMessage == null)
                        {
                            _currentMicMessage = new TranslationMessage { IsFromMe = true, OriginalText = text, IsFinal = false, Timestamp = DateTime.Now };
                            Messages.Add(_currentMicMessage);
                        }
                        else _currentMicMessage.OriginalText = text;

                        // 识别结束 (IsFinal == true)，这一句结束，清除引用
                        if (isFinal)
                        {
                            // 移除空的
                            if (string.IsNullOrWhiteSpace(_currentMicMessage.OriginalText))
                                Messages.Remove(_currentMicMessage);
                            
                            // Clearing the reference makes the next partial result start a new
                            // message. The closed message keeps IsFinal false until its
                            // translation arrives.
                            _currentMicMessage = null; 
                        }
                    }
                    else // Speaker (对方)
                    {
                        if (_currentSpkMessage == null)
                        {
                            _currentSpkMessage = new TranslationMessage { IsFromMe = false, OriginalText = text, IsFinal = false, Timestamp = DateTime.Now };
                            Messages.Add(_currentSpkMessage);
                        }
                        else _currentSpkMessage.OriginalText = text;

                        if (isFinal)
                        {
                            // 移除空的
                            if (string.IsNullOrWhiteSpace(_currentSpkMessage.OriginalText))
                                Messages.Remove(_currentSpkMessage);
                            
                            // Same closing step as for the mic; a final result that is empty or
                            // whitespace removes the message entirely.
                            _currentSpkMessage = null; 
                        }
                    }
                }
                
                // 翻译结果处理
                // 包含手动翻译结果 & 主动翻译结果 Type 20
                if (type == 10 || type == 11 || type == 20)
                {
                    // Type 20 answers text sent by SendMessage and counts as coming from me, type
                    // 10 is my translation, and type 11 is the opponent's.
                    bool isManual = (type == 20);
                    bool isFromMe = (type == 10 || type == 20);
                    string speakerStr = isFromMe ? "speaker1" : "speaker2";

                    // 小字幕窗：分发最终翻译结果
                    if (_extensionWindow != null && _extensionWindow.IsLoaded)
                        _extensionWindow.UpdateTopText(speakerStr, text, isFinal);

                    // Attaches to the oldest message of the same side and kind that is not yet
                    // final. For example, two finished mic sentences waiting for translation
                    // receive type 10 results in order, first to first.
                    var msg = Messages.FirstOrDefault(m => m.IsFromMe == isFromMe && m.IsManual == isManual && !m.IsFinal);
                    if (msg != null)
                    {
                        msg.TranslatedText = text;
                        msg.IsFinal = true;

                        // 同步保存历史记录
                        if (_currentHistoryRecord == null)
                        {
                            // The record's Id and AudioFilePath reuse the session id and the same
                            // folder and name as the WAV path built at start. The title is cut to
                            // 20 characters plus "...", so a 25-character text keeps its first 20
                            // characters.
                            _currentHistoryRecord = new HistoryRecord
                            {
                                Id = _currentSessionId!,
                                Mode = _currentMode,
                                StartTime = DateTime.Now,
                                Title = text.Length > 20 ? text.Substring(0, 20) + "..." : text,
                                SourceLanguage = MyLanguageCombo.SelectedItem is LanguageModel ml ? ml.Code : LanguageService.GetString("Mode_Unknown"),
                                TargetLanguage = OpponentLanguageCombo.SelectedItem is LanguageModel ol ? ol.Code : LanguageService.GetString("Mode_Unknown"),
                                AudioFilePath = System.IO.Path.Combine(AppConfigService.GetHistoryPath(), _currentMode, $"{_currentSessionId}.wav"),
                                Messages = Messages // 此时 Messages 自动已填入了从 0 开始实时生成的对话记录
                            };
                        }
                        // Saved again after every matched translation, so the stored record grows
                        // with the conversation.
                        HistoryService.SaveRecord(_currentHistoryRecord);
                    }
                }
                
                // Runs for every callback, including ones that match no message.
                if (!_isUserScrolling) ChatScrollViewer.ScrollToBottom();
            });
        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            // 返回逻辑
            var mainWin = Window.GetWindow(this);
            // Navigation goes through the main window's view model; nothing happens if the
            // window's DataContext is of another type.
            if (mainWin?.DataContext is MainWindowViewModel vm)
            {
                vm.NavigateCommand.Execute("Assistant");
            }
        }

        private void Send_Click(object sender, RoutedEventArgs e) { SendMessage(); }
        private void InputBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Return sends the text and marks the key handled so the text box does not process it
            // further.
            if (e.Key == System.Windows.Input.Key.Return) { SendMessage(); e.Handled = true; }
        }

        /// <summary>
        /// Sending needs a running session. The message is added unfinished and marked manual so
        /// the later type 20 result can find it.
        /// </summary>
        private void SendMessage()
        {
            // 未开始翻译
            if (!GlobalState.IsTranslating)
            {
                MessageBox.Show(LanguageService.GetString("Msg_StartEngineFirst"), LanguageService.GetString("Msg_OperationTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            
            if (!string.IsNullOrWhiteSpace(InputBox.Text))
            {
                var text = InputBox.Text;
                var msg = new TranslationMessage { IsFromMe = true, OriginalText = text, IsFinal = false, IsManual = true };
                Messages.Add(msg);
                
                // 调用底层接口发送文本
                try
                {
                    // The native side receives a zero-terminated UTF-8 byte array; for example,
                    // "hi" becomes 3 bytes.
                    byte[] utf8Bytes = Encoding.UTF8.GetBytes(text + "\0");
                    SendTextToTranslate(utf8Bytes);
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine($"发送失败: {ex.Message}");
                }

                InputBox.Clear();
                // Sending resets manual scrolling so the user sees their own message.
                _isUserScrolling = false;
                ChatScrollViewer.ScrollToBottom();
            }
        }

        /// <summary>
        /// Requests a stop by posting the toggle with null arguments, which the toggle reads as a
        /// forced stop; if a toggle is already running, the re-entrancy guard makes this call
        /// return.
        /// </summary>
        public void ForceStop()
        {
            if (GlobalState.IsTranslating)
            {
                Application.Current.Dispatcher.InvokeAsync(() => 
                {
                    ToggleTranslation_Click(null, null);
                });
            }
        }

        /// <summary>
        /// Each click flips GlobalState.IsTranslating. A start passes several checks, starts
        /// recording and the engine on a worker thread, and rolls back if the engine returns false;
        /// a stop reverses this in the same order.
        /// </summary>
        private async void ToggleTranslation_Click(object sender, RoutedEventArgs e)
        {
            // Set before any await so that a second click during start or stop is ignored.
            if (_isProcessingToggle) return;
            _isProcessingToggle = true;

            var toggleBtn = sender as Button;
            // 这是一个状态切换：没开 -> 开；已开 -> 关
            bool targetState = !GlobalState.IsTranslating;
            try
            {
                // 当我们在后台调用清理逻辑时，假装目标是 false
                if (sender == null && e == null) targetState = false;
                
                // The checks run in order: authorization, network, remaining time, then distinct
                // languages. Each failure returns before any control is disabled, and finally
                // still runs.
                if (targetState)
                {
                    // 准备开启
                    // 开启前防呆检验
                    if (!GlobalState.IsAuthSuccess)
                    {
                        var win = new AlertDialogWindow(LanguageService.GetString("Msg_ErrorTitle"), LanguageService.GetString("Msg_NoDevice"), LanguageService.GetString("Msg_Confirm") ?? "确认") { Owner = Window.GetWindow(this) };
                        win.ShowDialog();
                        return;
                    }

                    if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
                    {
                        MessageBox.Show(LanguageService.GetString("Msg_NetworkError"), LanguageService.GetString("Msg_ErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    long t_rest = PocNative_GetTimeRest();
                    if (t_rest <= 0)
                    {
                        MessageBox.Show(LanguageService.GetString("Msg_TimeExhausted"), LanguageService.GetString("Msg_WarningTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    if (MyLanguageCombo != null && OpponentLanguageCombo != null)
                    {
                        var myLang = MyLanguageCombo.SelectedValue as string;
                        var oppLang = OpponentLanguageCombo.SelectedValue as string;
                        // Two empty selections count as equal here and are also rejected.
                        if (myLang == oppLang)
                        {
                            MessageBox.Show(LanguageService.GetString("Msg_SameLanguage"), LanguageService.GetString("Msg_OperationTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }
                        if (!string.IsNullOrEmpty(myLang) && !string.IsNullOrEmpty(oppLang))
                            PocNative_SetLanguage(myLang, oppLang);
                    }
                }
                
                // 为了防止连按，先禁用按钮
                if (toggleBtn != null) toggleBtn.IsEnabled = false;
                // Controls are disabled before any await so they cannot change while the engine is
                // switching.
                MyLanguageCombo.IsEnabled = false;
                OpponentLanguageCombo.IsEnabled = false;
                if (this.FindName("MicGenderCombo") is ComboBox micCombo) micCombo.IsEnabled = false;

                // IsTranslating is set before the engine starts, so the SyncSettingsToNative call
                // on the worker thread already applies running routing.
                if (targetState)
                {
                    // 清空历史对话，准备全新一轮
                    GlobalState.IsTranslating = true;
                    Messages.Clear();
                    _currentMicMessage = null;
                    _currentSpkMessage = null;
                    _currentHistoryRecord = null;
                    
                    // 启动计时器
                    _sessionStartTime = DateTime.Now;
                    SessionTimerText.Text = "00:00:00";
                    if (SessionDateText != null)
                        SessionDateText.Text = _sessionStartTime.ToString("yyyy-MM-dd HH:mm:ss");
                    // The timer starts before the engine does and is stopped again if the start
                    // fails.
                    _sessionTimer!.Start();
                    
                    // 设计自动命名 ID: yyyyMMdd_HHmmss
                    _currentSessionId = DateTime.Now.ToString("yyyyMMdd_HHmmss");

                    // 准备 WAV 路径
                    string folder = System.IO.Path.Combine(AppConfigService.GetHistoryPath(), _currentMode);
                    // Creates the per-mode history folder so the native recorder has an existing
                    // directory to write into.
                    if (!System.IO.Directory.Exists(folder)) System.IO.Directory.CreateDirectory(folder);
                    string wavPath = System.IO.Path.Combine(folder, $"{_currentSessionId}.wav");

                    // 先更新 UI 为开启
                    ToggleBtnImage.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/Icons/translating_btn.png"));

                    // 异步调用引擎，确保不阻塞 UI 线程
                    bool ok = await System.Threading.Tasks.Task.Run(() =>
                    {
                        // Recording starts before the engine, and the mode value must be set
                        // before StartAudioEngine uses the same value.
                        PocNative_StartRecord(wavPath, 0);
                        PocNative_SetCurrentMode(103);
                        SyncSettingsToNative();
                        return StartAudioEngine(103);
                    });

                    // On success, settings are synced again on the UI thread and the watermark is
                    // refreshed.
                    if (ok)
                    {
                        // 成功
                        GlobalState.IsTranslating = true;
                        SyncSettingsToNative();
                        UpdateWatermark();
                    }
                    else
                    {
                        // 失败，退回状态
                        await System.Threading.Tasks.Task.Run(() => PocNative_StopRecord());
                        // A false start undoes the visible state: recording stops, the timer
                        // stops, the idle icon returns and the flag is cleared.
                        _sessionTimer.Stop();
                        ToggleBtnImage.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/Icons/translate_btn.png"));
                        var win = new AlertDialogWindow("提示", "驱动未加载，请重新拔插设备！", "确定") { Owner = Window.GetWindow(this) };
                        win.ShowDialog();
                        GlobalState.IsTranslating = false;
                    }
                }
                else
                {
                    // 关闭
                    ToggleBtnImage.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/Icons/translate_btn.png"));
                    
                    // 停止计时器
                    _sessionTimer!.Stop();
                    
                    // 异步执行引擎停止逻辑
                    await System.Threading.Tasks.Task.Run(() =>
                    {
                        // Recording is stopped before the engine, the reverse of the start order.
                        PocNative_StopRecord();
                        StopAudioEngine();
                    });
                    
                    // The flag is cleared only after the engine has stopped, so the following sync
                    // applies the idle routing.
                    GlobalState.IsTranslating = false;
                    SyncSettingsToNative();
                    UpdateWatermark();
                }
            }
            catch (Exception ex)
            {
                // A start that throws is undone like a start that fails, so nothing looks live.
                if (targetState)
                {
                    _sessionTimer!.Stop();
                    ToggleBtnImage.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/Icons/translate_btn.png"));
                    GlobalState.IsTranslating = false;
                }
                // The resource string is used as a format with the exception message as {0}.
                MessageBox.Show(string.Format(LanguageService.GetString("Msg_EngineFailed"), ex.Message), LanguageService.GetString("Msg_ErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs on every exit path, including early returns from the start checks.
                if (toggleBtn != null) toggleBtn.IsEnabled = true;
                
                bool isTranslating = GlobalState.IsTranslating;
                // Language and voice controls stay locked for as long as a session is running.
                MyLanguageCombo.IsEnabled = !isTranslating;
                OpponentLanguageCombo.IsEnabled = !isTranslating;
                if (this.FindName("MicGenderCombo") is ComboBox micCombo) micCombo.IsEnabled = !isTranslating;
                
                // Cleared last so that a new toggle cannot begin before the controls are restored.
                _isProcessingToggle = false;
            }
        }

        /// <summary>
        /// Collapses the open settings panel on any left click outside it. Clicks on the settings
        /// button are excluded, because the preview runs before the button's click handler and
        /// would otherwise collapse the panel just before the click reopens it.
        /// </summary>
        private void UserControl_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (SettingsPanel != null && SettingsPanel.Visibility == Visibility.Visible)
            {
                var pos = e.GetPosition(SettingsPanel);
                // Hit testing is done by hand: the click position relative to the panel must fall
                // within 0 to ActualWidth and 0 to ActualHeight.
                bool isInsidePanel = pos.X >= 0 && pos.X <= SettingsPanel.ActualWidth && pos.Y >= 0 && pos.Y <= SettingsPanel.ActualHeight;
                
                bool isBtnClicked = false;
                if (SettingsBtn != null)
                {
                    var posBtn = e.GetPosition(SettingsBtn);
                    isBtnClicked = posBtn.X >= 0 && posBtn.X <= SettingsBtn.ActualWidth && posBtn.Y >= 0 && posBtn.Y <= SettingsBtn.ActualHeight;
                }
                
                if (!isInsidePanel && !isBtnClicked)
                {
                    SettingsPanel.Visibility = Visibility.Collapsed;
                }
            }
        }
    }
}

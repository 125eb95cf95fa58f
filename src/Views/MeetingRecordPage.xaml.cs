/*
 * Runs a meeting-recording page that drives a native audio engine through P/Invoke, shows its
 * recognized text as chat messages, saves them to history and animates a waveform. The constructor
 * loads per-mode settings and the language list, builds the timers and registers a native text
 * callback. ToggleTranslation_Click starts or stops recording and the engine on a background task,
 * and keeps GlobalState.IsTranslating in step with the outcome. Native text reaches the page on
 * another thread and is marshalled to the dispatcher, where it builds one message per utterance on
 * each channel. The waveform is simulated from how recently text arrived, not from audio levels.
 * _isLoadingSettings stops change handlers from saving while code itself sets the controls.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using ZenvoVo.UI.Models;
using ZenvoVo.UI.Services;
using Path = System.IO.Path;

namespace ZenvoVo.UI.Views
{
    public partial class MeetingRecordPage : UserControl
    {
        /// <summary>
        /// Every import below binds to this one native library, so all of them fail together if it
        /// cannot be loaded.
        /// </summary>
        private const string DllName = "PocNative.dll";

        /// <summary>
        /// The returned flag decides in ToggleTranslation_Click whether a start is kept or rolled
        /// back.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool StartAudioEngine(int mode);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void StopAudioEngine();

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr PocNative_GetWatermarkInfo();

        /// <summary>
        /// The native side calls this with StdCall and a wide-character string, which the
        /// marshaller turns into a .NET string for the call.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void OnTextCallback(int type, bool isFinal, [MarshalAs(UnmanagedType.LPWStr)] string text);

        /// <summary>
        /// Native code keeps the function pointer after this returns, so the delegate passed in
        /// must stay reachable; the page holds it in a static field.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void RegisterTextCallback(OnTextCallback callback);
        
        /// <summary>
        /// Both codes are marshalled as ANSI strings; this page always passes the same code as
        /// source and target.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void PocNative_SetLanguage([MarshalAs(UnmanagedType.LPStr)] string langFrom, [MarshalAs(UnmanagedType.LPStr)] string langTo);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void PocNative_EnableTTS(bool enable);
        
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool PocNative_StartRecord(string filePath, int mode);
        
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void PocNative_StopRecord();
        
        /// <summary>
        /// This page only ever passes the two original-audio flags from settings and false for both
        /// translated channels.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void PocNative_UpdateAudioRouting(bool listenOppOriginal, bool listenOppTranslated, bool outputMyOriginal, bool outputMyTranslated);

        /// <summary>
        /// The caller owns the buffer; LoadAvailableLanguages reads it as UTF-8 text up to the
        /// first zero byte and parses it as a JSON list.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void PocNative_GetAvailableLanguages(byte[] outBuffer, int maxLen);

        [DllImport(DllName, EntryPoint = "PocNative_ScanAndGetDevType", CallingConvention = CallingConvention.Cdecl)]
        public static extern int PocNative_ScanAndGetDevType();

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void PocNative_SetCurrentMode(int mode);

        /// <summary>
        /// A value of zero or less makes ToggleTranslation_Click refuse to start.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern long PocNative_GetTimeRest();

        /// <summary>
        /// Bound from XAML through DataContext = this; rebuilt in place by LoadAvailableLanguages
        /// so bindings keep the same instance.
        /// </summary>
        public ObservableCollection<LanguageModel> SupportedLanguages { get; set; }
        public ObservableCollection<TranslationMessage> Messages { get; set; }
        
        /// <summary>
        /// Static, so it is shared by all instances; building another page replaces it and
        /// re-registers the new delegate.
        /// </summary>
        private static OnTextCallback _textCallbackInstance;
        /// <summary>
        /// The message still being filled on the microphone channel (type 0); null between
        /// utterances and reset when a final result arrives.
        /// </summary>
        private TranslationMessage _currentMicMessage;
        /// <summary>
        /// Same as the microphone message but for the speaker channel (type 1).
        /// </summary>
        private TranslationMessage _currentSpkMessage;
        /// <summary>
        /// Settings for _currentMode; read by the callback and the waveform, which fall back to
        /// treating both original channels as on if this is null.
        /// </summary>
        private VoiceSettings _currentSettings;
        private string _currentMode;
        /// <summary>
        /// Set while code itself changes controls so SettingChanged and UpdateNativeLanguage do not
        /// write settings back.
        /// </summary>
        private bool _isLoadingSettings = false;

        /// <summary>
        /// Built from the start time to the second; names both the wav file and the history record,
        /// so two starts in the same second share both.
        /// </summary>
        private string _currentSessionId;
        /// <summary>
        /// Created lazily by the first saved utterance of a session and cleared when a new session
        /// starts.
        /// </summary>
        private HistoryRecord _currentHistoryRecord;
        private DispatcherTimer _sessionTimer;
        private DateTime _sessionStartTime;
        
        // 声波相关变量
        private DispatcherTimer _waveformTimer;
        /// <summary>
        /// Only used for the simulated waveform heights and noise.
        /// </summary>
        private Random _rnd = new Random();
        private double _barWidth = 4;
        private double _spacing = 2;
        /// <summary>
        /// Number of bars that fit the canvas width; set by RebuildWaveform.
        /// </summary>
        private int _barCount;
        private List<Rectangle> _waveBars = new List<Rectangle>();
        /// <summary>
        /// One height per bar in pixels; each tick shifts the values left and appends the newest at
        /// the end.
        /// </summary>
        private List<double> _volumeData = new List<double>();
        /// <summary>
        /// 2 pixels is the resting bar height used throughout the waveform code.
        /// </summary>
        private double _currentTargetVolume = 2;
        private double _currentSmoothVolume = 2;
        /// <summary>
        /// Time the last accepted text arrived; the waveform animates only within 800 ms of it.
        /// </summary>
        private DateTime _lastTextReceiveTime = DateTime.MinValue;

        /// <summary>
        /// True while the user has scrolled away from the bottom, which stops auto-scrolling until
        /// they return to it.
        /// </summary>
        private bool _isUserScrolling = false;
        /// <summary>
        /// Throttles auto-scroll for partial results to one per 300 ms.
        /// </summary>
        private DateTime _lastScrollTime = DateTime.MinValue;
        /// <summary>
        /// Guards against a second toggle while the first is still awaiting native calls.
        /// </summary>
        private bool _isProcessingToggle = false;

        public MeetingRecordPage(string mode = "MeetingRecord", string title = "")
        {
            _currentMode = mode;
            // LoadSettings below sets XAML toggles, so the mode must be stored and the component
            // initialized first.
            InitializeComponent();
            
            SupportedLanguages = new ObservableCollection<LanguageModel>();
            Messages = new ObservableCollection<TranslationMessage>();
            
            this.DataContext = this;
            
            LoadSettings();
            // Must follow LoadSettings because it falls back to _currentSettings.MyLanguage when
            // the combo has no selection.
            LoadAvailableLanguages();
            
            _sessionTimer = new DispatcherTimer();
            _sessionTimer.Interval = TimeSpan.FromSeconds(1);
            _sessionTimer.Tick += (s, e) =>
            {
                var elapsed = DateTime.Now - _sessionStartTime;
                // Shows time since _sessionStartTime, which ToggleTranslation_Click sets just
                // before starting this timer.
                SessionTimerText.Text = elapsed.ToString(@"hh\:mm\:ss");
            };

            _waveformTimer = new DispatcherTimer();
            // Ten ticks per second; each tick moves the waveform one bar to the left.
            _waveformTimer.Interval = TimeSpan.FromMilliseconds(100);
            _waveformTimer.Tick += WaveformTimer_Tick;

            // The field is assigned before registration so the delegate is rooted before native
            // code holds its pointer.
            _textCallbackInstance = OnTextReceivedFromNative;
            // A missing library or entry point is only logged here, so the page still builds
            // without the native side.
            try
            {
                RegisterTextCallback(_textCallbackInstance);
                var ptr = PocNative_GetWatermarkInfo();
                if (ptr != IntPtr.Zero)
                {
                    SnTextBlock.Text = Marshal.PtrToStringAnsi(ptr);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"注册回调失败: {ex.Message}");
            }
        }

        private void WaveformCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Zero-size layouts are ignored so no bars are built against an empty canvas.
            if (e.NewSize.Width > 0 && e.NewSize.Height > 0)
            {
                RebuildWaveform(e.NewSize.Width, e.NewSize.Height);
            }
        }

        /// <summary>
        /// Rebuilds every bar from scratch; e.g. width 300 gives 300 / (4 + 2) = 50 bars, and
        /// height 40 gives maxH 36.
        /// </summary>
        private void RebuildWaveform(double width, double height)
        {
            if (WaveformCanvas == null) return;
            WaveformCanvas.Children.Clear();
            _waveBars.Clear();
            _volumeData.Clear();

            // Truncates, so a partial slot at the right edge gets no bar.
            _barCount = (int)(width / (_barWidth + _spacing));

            // Leaves a 2-pixel margin top and bottom, matching the top offset of 2; the floor of 2
            // keeps the scale divisor positive.
            double maxH = height - 4;
            if (maxH < 2) maxH = 2;

            for (int i = 0; i < _barCount; i++)
            {
                // Each bar is drawn at full height and shrunk with ScaleY, so the animation only
                // changes the transform; a centred origin makes bars grow up and down from the
                // middle.
                var bar = new Rectangle
                {
                    Width = _barWidth,
                    Height = maxH,
                    Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1890FF")),
                    RadiusX = 2,
                    RadiusY = 2,
                    RenderTransformOrigin = new Point(0.5, 0.5),
                    RenderTransform = new ScaleTransform(1f, 2f / maxH)
                };

                Canvas.SetLeft(bar, i * (_barWidth + _spacing));
                Canvas.SetTop(bar, 2);

                WaveformCanvas.Children.Add(bar);
                _waveBars.Add(bar);
                _volumeData.Add(2);
            }
        }

        private void WaveformTimer_Tick(object sender, EventArgs e)
        {
            // Does nothing while stopped or before the canvas has been sized into bars.
            if (!GlobalState.IsTranslating || _waveBars == null || _waveBars.Count == 0) return;

            // Uses the canvas Height property, not ActualHeight as RebuildWaveform's size event
            // does.
            double maxH = WaveformCanvas.Height - 4;
            if (maxH < 2) maxH = 2;

            bool outputMyOriginal = _currentSettings != null ? _currentSettings.OutputMyOriginal : true;
            bool listenOpponentOriginal = _currentSettings != null ? _currentSettings.ListenOpponentOriginal : true;

            var sinceLastText = DateTime.Now - _lastTextReceiveTime;
            // Animates only if an original channel is enabled and text came in the last 800 ms;
            // otherwise the target drops to the resting 2.
            if ((outputMyOriginal || listenOpponentOriginal) && sinceLastText.TotalMilliseconds < 800)
            {
                // Random target between 30% and 100% of maxH; with maxH 36 that is Next(10, 36),
                // i.e. 10 to 35.
                _currentTargetVolume = _rnd.Next((int)(maxH * 0.3), (int)maxH);
            }
            else
            {
                _currentTargetVolume = 2;
            }

            // Moves 40% of the way to the target each tick; from 2 toward 30 it goes to 2 + 28 *
            // 0.4 = 13.2, then 20.32.
            _currentSmoothVolume += (_currentTargetVolume - _currentSmoothVolume) * 0.4;
            
            // Adds up to 2 pixels of jitter only while active; 2.1 separates any active target
            // from the resting value 2.
            double noise = _currentTargetVolume > 2.1 ? (_rnd.NextDouble() * 4 - 2) : 0;
            double finalHeight = _currentSmoothVolume + noise;
            
            if (finalHeight < 2) finalHeight = 2;
            if (finalHeight > maxH) finalHeight = maxH;

            // Shifts history left so the newest height appears at the right-hand bar.
            for (int i = 0; i < _barCount - 1; i++)
            {
                _volumeData[i] = _volumeData[i + 1];
            }
            _volumeData[_barCount - 1] = finalHeight;

            for (int i = 0; i < _barCount; i++)
            {
                double h = _volumeData[i];
                if (_waveBars[i].RenderTransform is ScaleTransform scaleTransform)
                {
                    // Height is turned back into a scale factor, e.g. 18 / 36 = 0.5.
                    scaleTransform.ScaleY = h / maxH;
                }
            }
        }

        public void LoadAvailableLanguages()
        {
            try
            {
                // Fixed 4096-byte buffer; the length is passed so native code knows the limit.
                byte[] buffer = new byte[4096];
                PocNative_GetAvailableLanguages(buffer, buffer.Length);

                // Text ends at the first zero byte; if there is none the whole buffer is decoded.
                int nullIndex = Array.IndexOf(buffer, (byte)0);
                if (nullIndex < 0) nullIndex = buffer.Length;
                string json = System.Text.Encoding.UTF8.GetString(buffer, 0, nullIndex).TrimEnd('\0');

                // Keeps the user's current pick across reloads, falling back to the saved setting
                // when the combo is empty.
                string currentMy = MyLanguageCombo?.SelectedValue as string;
                if (string.IsNullOrEmpty(currentMy) && _currentSettings != null)
                {
                    currentMy = _currentSettings.MyLanguage;
                }

                if (!string.IsNullOrEmpty(json))
                {
                    var serializer = new JavaScriptSerializer();
                    // A parse exception jumps straight to the catch, skipping the fallback list
                    // and preselection below.
                    var langs = serializer.Deserialize<List<LanguageModel>>(json);
                    if (langs != null && langs.Count > 0)
                    {
                        SupportedLanguages.Clear();
                        foreach (var l in langs)
                        {
                            // Localization key is "Lang_" plus the code without hyphens, e.g.
                            // "zh-CN" becomes "Lang_zhCN"; a result equal to the key counts as no
                            // translation and keeps the native name.
                            var langKey = "Lang_" + l.Code.Replace("-", "");
                            var langName = LanguageService.GetString(langKey);
                            if (langName != langKey)
                            {
                                l.Name = langName;
                            }
                            SupportedLanguages.Add(l);
                        }
                    }
                }

                // Reached with an empty list when the buffer was empty or the JSON held no
                // entries.
                if (SupportedLanguages.Count == 0)
                {
                    SupportedLanguages.Add(new LanguageModel { Code = "zh", Name = LanguageService.GetString("Lang_Chinese") });
                    SupportedLanguages.Add(new LanguageModel { Code = "en", Name = LanguageService.GetString("Lang_English") });
                }

                // 预设选择
                _isLoadingSettings = true;
                try
                {
                    if (MyLanguageCombo != null)
                    {
                        // Order of choice: the earlier selection if still listed, then the first
                        // code starting with "zh" or "cn" in any case, then the first entry.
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
                }
                finally
                {
                    _isLoadingSettings = false;
                }

                // 同步到底层引擎一次
                UpdateNativeLanguage();
            }
            catch (Exception ex)
            {
                Trace.WriteLine("加载语言列表失败: " + ex.Message);
            }
        }

        private void LoadSettings()
        {
            // Lets SettingChanged, if raised by the IsChecked assignments below, return without
            // saving.
            _isLoadingSettings = true;
            try
            {
                // The result is used without a null check here.
                _currentSettings = SettingsService.GetSettings(_currentMode);
                ListenOpponentOriginalToggle.IsChecked = _currentSettings.ListenOpponentOriginal;
                OutputMyOriginalToggle.IsChecked = _currentSettings.OutputMyOriginal;
                
                // Pushes the loaded routing to the engine once at construction.
                SyncSettingsToNative();
            }
            finally
            {
                _isLoadingSettings = false;
            }
        }

        private void SettingChanged(object sender, RoutedEventArgs e)
        {
            // Ignored until settings exist and while code is setting the toggles.
            if (_currentSettings == null || _isLoadingSettings) return;

            // An indeterminate toggle counts as on, matching the defaults used elsewhere.
            _currentSettings.ListenOpponentOriginal = ListenOpponentOriginalToggle.IsChecked ?? true;
            _currentSettings.OutputMyOriginal = (OutputMyOriginalToggle.IsChecked ?? true);
            
            // Saved before syncing, so the choice persists even if the native call fails.
            SettingsService.SaveSettings(_currentMode, _currentSettings);
            SyncSettingsToNative();
        }

        private void SyncSettingsToNative()
        {
            if (_currentSettings == null) return;
            try
            {
                // Speech output is always turned off for this page; only original-audio routing is
                // passed on.
                PocNative_EnableTTS(false);
                PocNative_UpdateAudioRouting(
                    _currentSettings.ListenOpponentOriginal,
                    false,
                    _currentSettings.OutputMyOriginal,
                    false
                );
                Trace.WriteLine($"[WPF] 会议记录路由同步: Spk={_currentSettings.ListenOpponentOriginal}, Mic={_currentSettings.OutputMyOriginal}");
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"同步配置失败: {ex.Message}");
            }
        }

        private void SettingsBtn_Click(object sender, RoutedEventArgs e)
        {
            // Toggles the panel; UserControl_PreviewMouseLeftButtonDown also closes it on clicks
            // elsewhere.
            SettingsPanel.Visibility = SettingsPanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        }

        public void UpdateWatermark()
        {
            try
            {
                var ptr = PocNative_GetWatermarkInfo();
                // A zero pointer leaves the previous watermark text; the string is read as ANSI.
                if (ptr != IntPtr.Zero)
                {
                    SnTextBlock.Text = Marshal.PtrToStringAnsi(ptr);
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

        /// <summary>
        /// async void, so exceptions from the awaited task are caught below rather than by the
        /// caller.
        /// </summary>
        private async void UpdateNativeLanguage()
        {
            if (MyLanguageCombo == null) return;
            var myLang = MyLanguageCombo.SelectedValue as string;

            if (!string.IsNullOrEmpty(myLang))
            {
                // 持久化当前语言
                if (_currentSettings != null && !_isLoadingSettings)
                {
                    _currentSettings.MyLanguage = myLang;
                    SettingsService.SaveSettings(_currentMode, _currentSettings);
                }

                try
                {
                    Trace.WriteLine($"[WPF] 设置会议记录语言: {myLang}");
                    PocNative_SetLanguage(myLang, myLang);

                    // While running, the engine is stopped and started again off the UI thread so
                    // the new language applies; routing is re-sent between mode and start, as in a
                    // normal start.
                    if (GlobalState.IsTranslating)
                    {
                        await Task.Run(() =>
                        {
                            StopAudioEngine();
                            PocNative_SetCurrentMode(111);
                            SyncSettingsToNative();
                            return StartAudioEngine(111);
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
            MessageBox.Show("会议记录模式暂不提供字幕悬浮窗。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void ChatScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Content grew, e.g. a new message: follow the bottom unless the user has scrolled
            // away.
            if (e.ExtentHeightChange != 0)
            {
                if (!_isUserScrolling)
                {
                    ChatScrollViewer.ScrollToBottom();
                }
            }
            else if (e.VerticalChange != 0)
            {
                // A user scroll ending within 1 pixel of the bottom turns following back on; e.g.
                // offset 400 + viewport 200 - extent 600 = 0.
                if (Math.Abs(ChatScrollViewer.VerticalOffset + ChatScrollViewer.ViewportHeight - ChatScrollViewer.ExtentHeight) < 1)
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
        /// Called on a native thread, so only logging happens here; all page state is touched
        /// inside the dispatcher call.
        /// </summary>
        private void OnTextReceivedFromNative(int type, bool isFinal, string text)
        {
            if (string.IsNullOrEmpty(text)) text = "";
            Trace.WriteLine($"[Text Callback] Type: {type}, Final: {isFinal}, Text: {text}");
            
            App.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                // 配置检测：如果未开启该通道的原文输出，则不显示也不保存历史记录
                if (type == 0 && _currentSettings != null && !_currentSettings.OutputMyOriginal) return;
                if (type == 1 && _currentSettings != null && !_currentSettings.ListenOpponentOriginal) return;

                // Other type values still refresh this time and the scroll, but add no message.
                _lastTextReceiveTime = DateTime.Now;

                if (type == 0 || type == 1)
                {
                    if (type == 0)
                    {
                        // The first partial result opens a message; later ones replace its text
                        // rather than append to it.
                        if (_currentMicMessage == null)
                        {
                            _currentMicMessage = new TranslationMessage { IsFromMe = true, OriginalText = text, IsFinal = false, Timestamp = DateTime.Now };
                            Messages.Add(_currentMicMessage);
                        }
                        else
                        {
                            _currentMicMessage.OriginalText = text;
                        }
                        // A final result closes the utterance: blank ones are removed and others
                        // saved, and the next text starts a new message.
                        if (isFinal)
                        {
                            // 只有当用户输入有实际内容（原文非空）时才保存历史和展示
                            if (string.IsNullOrWhiteSpace(_currentMicMessage.OriginalText))
                            {
                                Messages.Remove(_currentMicMessage);
                            }
                            else
                            {
                                SaveHistory(text);
                            }
                            _currentMicMessage = null;
                        }
                    }
                    else
                    {
                        if (_currentSpkMessage == null)
                        {
                            _currentSpkMessage = new TranslationMessage { IsFromMe = false, OriginalText = text, IsFinal = false, Timestamp = DateTime.Now };
                            Messages.Add(_currentSpkMessage);
                        }
                        else
                        {
                            _currentSpkMessage.OriginalText = text;
                        }
                        // Same handling as the microphone branch, for the speaker side.
                        if (isFinal)
                        {
                            if (string.IsNullOrWhiteSpace(_currentSpkMessage.OriginalText))
                            {
                                Messages.Remove(_currentSpkMessage);
                            }
                            else
                            {
                                SaveHistory(text);
                            }
                            _currentSpkMessage = null;
                        }
                    }
                }

                if (!_isUserScrolling)
                {
                    // Final results always scroll; partials scroll at most every 300 ms.
                    if (isFinal || (DateTime.Now - _lastScrollTime).TotalMilliseconds > 300)
                    {
                        ChatScrollViewer.ScrollToBottom();
                        _lastScrollTime = DateTime.Now;
                    }
                }
            }));
        }

        /// <summary>
        /// Called for each saved utterance; the record is built once per session and saved again
        /// each time with the same object.
        /// </summary>
        private void SaveHistory(string text)
        {
            if (_currentHistoryRecord == null)
            {
                _currentHistoryRecord = new HistoryRecord
                {
                    Id = _currentSessionId,
                    Mode = _currentMode,
                    StartTime = DateTime.Now,
                    Title = text.Length > 20 ? text.Substring(0, 20) + "..." : text,
                    SourceLanguage = MyLanguageCombo != null && MyLanguageCombo.SelectedItem != null ? ((LanguageModel)MyLanguageCombo.SelectedItem).Code : LanguageService.GetString("Mode_Unknown"),
                    TargetLanguage = MyLanguageCombo != null && MyLanguageCombo.SelectedItem != null ? ((LanguageModel)MyLanguageCombo.SelectedItem).Code : LanguageService.GetString("Mode_Unknown"),
                    AudioFilePath = Path.Combine(AppConfigService.GetHistoryPath(), _currentMode, $"{_currentSessionId}.wav"),
                    Messages = Messages
                };
            }
            
            HistoryService.SaveRecord(_currentHistoryRecord);
        }

        public void ForceStop()
        {
            // Does nothing when stopped; otherwise the toggle is queued on the dispatcher.
            if (GlobalState.IsTranslating)
            {
                Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // Null sender and args mark a forced stop, which ToggleTranslation_Click
                    // always treats as a stop.
                    ToggleTranslation_Click(null, null);
                });
            }
        }

        private async void ToggleTranslation_Click(object sender, RoutedEventArgs e)
        {
            // The flag covers every awaited step and is cleared only in finally.
            if (_isProcessingToggle) return;
            _isProcessingToggle = true;
            Button toggleBtn = sender as Button;
            bool willStart = !GlobalState.IsTranslating;
            try
            {
                // A forced stop from ForceStop can never start a session, even if the state has
                // just flipped.
                if (sender == null && e == null) willStart = false;
                if (willStart)
                {
                    // The three checks return before any control is disabled; finally still runs
                    // and re-enables them.
                    if (!GlobalState.IsAuthSuccess)
                    {
                        new AlertDialogWindow(LanguageService.GetString("Msg_ErrorTitle"), LanguageService.GetString("Msg_NoDevice"), LanguageService.GetString("Msg_Confirm") ?? "确认") { Owner = Window.GetWindow(this) }.ShowDialog();
                        return;
                    }
                    if (!NetworkInterface.GetIsNetworkAvailable())
                    {
                        MessageBox.Show(LanguageService.GetString("Msg_NetworkError"), LanguageService.GetString("Msg_ErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    if (PocNative_GetTimeRest() <= 0)
                    {
                        MessageBox.Show(LanguageService.GetString("Msg_TimeExhausted"), LanguageService.GetString("Msg_WarningTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    if (MyLanguageCombo != null)
                    {
                        var myLang = MyLanguageCombo.SelectedValue as string;
                        // Language is set again right before start in case the engine lost it.
                        if (!string.IsNullOrEmpty(myLang)) PocNative_SetLanguage(myLang, myLang);
                    }
                }

                if (toggleBtn != null)
                {
                    toggleBtn.IsEnabled = false;
                }
                // The combo stays disabled during the operation; finally enables it only if the
                // page ended up stopped.
                MyLanguageCombo.IsEnabled = false;

                if (willStart)
                {
                    // Set before the engine starts so the waveform timer and callbacks treat the
                    // session as live at once.
                    GlobalState.IsTranslating = true;
                    Messages.Clear();
                    _currentMicMessage = null;
                    _currentSpkMessage = null;
                    _currentHistoryRecord = null;
                    _sessionStartTime = DateTime.Now;
                    SessionTimerText.Text = "00:00:00";
                    if (SessionDateText != null) SessionDateText.Text = _sessionStartTime.ToString("yyyy-MM-dd HH:mm:ss");
                    _sessionTimer.Start();
                    _waveformTimer.Start();
                    
                    _currentSessionId = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                    string saveDir = Path.Combine(AppConfigService.GetHistoryPath(), _currentMode);
                    // Recording needs its per-mode folder to exist before the native side writes
                    // the file.
                    if (!Directory.Exists(saveDir)) Directory.CreateDirectory(saveDir);
                    string wavPath = Path.Combine(saveDir, $"{_currentSessionId}.wav");

                    ToggleBtnImage.Source = new BitmapImage(new Uri("pack://application:,,,/Assets/Icons/translating_btn.png"));

                    // Native calls run off the UI thread; recording is opened before the mode,
                    // routing and engine start.
                    bool success = await Task.Run(() => {
                        PocNative_StartRecord(wavPath, 2);
                        PocNative_SetCurrentMode(111);
                        SyncSettingsToNative();
                        return StartAudioEngine(111);
                    });

                    if (success)
                    {
                        GlobalState.IsTranslating = true;
                        SyncSettingsToNative();
                        UpdateWatermark();
                    }
                    else
                    {
                        // A failed start undoes everything: recording closed, timers stopped, icon
                        // restored and state cleared after the alert.
                        await Task.Run(() => PocNative_StopRecord());
                        _sessionTimer.Stop();
                        _waveformTimer.Stop();
                        ToggleBtnImage.Source = new BitmapImage(new Uri("pack://application:,,,/Assets/Icons/translate_btn.png"));
                        new AlertDialogWindow("提示", "驱动未加载，请重新拔插设备！", "确定") { Owner = Window.GetWindow(this) }.ShowDialog();
                        GlobalState.IsTranslating = false;
                    }
                }
                else
                {
                    // The UI is reset first so the page looks stopped while the native side shuts
                    // down.
                    ToggleBtnImage.Source = new BitmapImage(new Uri("pack://application:,,,/Assets/Icons/translate_btn.png"));
                    _sessionTimer.Stop();
                    _waveformTimer.Stop();
                    ResetWaveform();

                    // Recording is closed before the engine stops.
                    await Task.Run(() =>
                    {
                        PocNative_StopRecord();
                        StopAudioEngine();
                    });
                    
                    // Cleared only after native shutdown, so a new start cannot overlap a stop.
                    GlobalState.IsTranslating = false;
                    SyncSettingsToNative();
                    UpdateWatermark();
                }
            }
            catch (Exception ex)
            {
                // A start that throws is undone like a start that fails, so nothing looks live.
                if (willStart)
                {
                    _sessionTimer.Stop();
                    _waveformTimer.Stop();
                    ToggleBtnImage.Source = new BitmapImage(new Uri("pack://application:,,,/Assets/Icons/translate_btn.png"));
                    GlobalState.IsTranslating = false;
                }
                // The localized text is a format string whose placeholder receives the exception
                // message.
                MessageBox.Show(string.Format(LanguageService.GetString("Msg_EngineFailed"), ex.Message), LanguageService.GetString("Msg_ErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                if (toggleBtn != null)
                {
                    toggleBtn.IsEnabled = true;
                }
                // Reads the final state so a failed or undone start leaves the language combo
                // usable.
                bool isTranslating = GlobalState.IsTranslating;
                MyLanguageCombo.IsEnabled = !isTranslating;
                _isProcessingToggle = false;
            }
        }
        
        /// <summary>
        /// Returns every bar to the 2-pixel rest height at stop; _volumeData is left unchanged.
        /// </summary>
        private void ResetWaveform()
        {
            if (_waveBars != null)
            {
                double maxH = WaveformCanvas.Height - 4;
                if (maxH < 2) maxH = 2;
                foreach (Rectangle bar in _waveBars)
                {
                    if (bar.RenderTransform is ScaleTransform scaleTransform)
                    {
                        scaleTransform.ScaleY = 2 / maxH;
                    }
                }
            }
        }

        private void UserControl_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Preview handling sees the click before child controls handle it, so the panel closes
            // wherever the user clicks.
            if (SettingsPanel != null && SettingsPanel.Visibility == Visibility.Visible)
            {
                Point pointInPanel = e.GetPosition(SettingsPanel);
                // A point inside the panel falls within 0 to ActualWidth and 0 to ActualHeight
                // relative to it.
                bool isInsidePanel = (pointInPanel.X >= 0 && pointInPanel.X <= SettingsPanel.ActualWidth && 
                                      pointInPanel.Y >= 0 && pointInPanel.Y <= SettingsPanel.ActualHeight);
                
                // Clicks on the settings button are left to SettingsBtn_Click; closing here too
                // would let that click reopen the panel.
                bool isInsideBtn = false;
                if (SettingsBtn != null)
                {
                    Point pointInBtn = e.GetPosition(SettingsBtn);
                    isInsideBtn = (pointInBtn.X >= 0 && pointInBtn.X <= SettingsBtn.ActualWidth && 
                                   pointInBtn.Y >= 0 && pointInBtn.Y <= SettingsBtn.ActualHeight);
                }

                if (!isInsidePanel && !isInsideBtn)
                {
                    SettingsPanel.Visibility = Visibility.Collapsed;
                }
            }
        }
    }
}

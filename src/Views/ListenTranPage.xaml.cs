/*
 * Drives a listen-and-translate page. It starts and stops a native audio engine through P/Invoke,
 * takes recognized and translated text back through a registered callback, and shows that text as
 * a chat list, a live waveform and a session clock. Choices for languages, voice gender, speed and
 * hearing the translation are stored in SettingsService under the page's mode key.
 * SyncSettingsToNative pushes them to the engine after each change and around each start and stop.
 * ToggleTranslation_Click is the single start/stop path, and ForceStop reuses it.
 * GlobalState.IsTranslating is the shared flag that the timers, the settings sync and the control
 * locking all read.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ZenvoVo.UI.Models;
using ZenvoVo.UI.Services;
using System.Web.Script.Serialization;

namespace ZenvoVo.UI.Views
{
    public partial class ListenTranPage : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Every import below binds to this one native library with the Cdecl convention; most
        /// callers here wrap the calls in try/catch and only trace a failure.
        /// </summary>
        private const string DllName = "PocNative.dll";
/// <summary>
/// Key for this page's settings in SettingsService, the subfolder name for recordings under the
/// history path, and the Mode stored in each history record.
/// </summary>
private string _currentMode = "ListenTran";
        // 注入所有 P/Invoke
[DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
public static extern bool StartAudioEngine(int mode);

[DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
public static extern void StopAudioEngine();

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SendTextToTranslate(byte[] utf8TextBytes);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr PocNative_GetWatermarkInfo();
        /// <summary>
        /// Holds the delegate handed to RegisterTextCallback so it stays referenced while native
        /// code may call it; a delegate kept only in a local could be garbage-collected while the
        /// native side still holds its function pointer.
        /// </summary>
        private static OnTextCallback _textCallbackInstance;

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void RegisterTextCallback(OnTextCallback callback);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void PocNative_SetLanguage([MarshalAs(UnmanagedType.LPStr)] string langFrom, [MarshalAs(UnmanagedType.LPStr)] string langTo);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void PocNative_EnableTTS(bool enable);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void PocNative_SetTTSGender(string gender, int nDevType);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void PocNative_SetTTSSpeed(float speed);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool PocNative_StartRecord(string filePath, int mode);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void PocNative_StopRecord();

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void PocNative_UpdateAudioRouting(bool listenOppOriginal, bool listenOppTranslated, bool outputMyOriginal, bool outputMyTranslated);

        /// <summary>
        /// LoadAvailableLanguages passes a 4096-byte buffer and reads the result as UTF-8 JSON up
        /// to the first zero byte.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void PocNative_GetAvailableLanguages(byte[] outBuffer, int maxLen);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int PocNative_ScanAndGetDevType();
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void PocNative_SetCurrentMode(int mode);

        /// <summary>
        /// Checked before each start; a value of zero or less blocks starting with a time-exhausted
        /// warning.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern long PocNative_GetTimeRest();

        /// <summary>
        /// Bound through DataContext = this; LoadAvailableLanguages replaces its contents, and the
        /// language combos select entries by Code.
        /// </summary>
        public ObservableCollection<LanguageModel> SupportedLanguages { get; set; }
        /// <summary>
        /// Chat items shown by the page; cleared at each start and handed by reference to the
        /// history record, so later edits to items appear in later saves.
        /// </summary>
        public ObservableCollection<TranslationMessage> Messages { get; set; }

        /// <summary>
        /// Signature native code calls for each text event: type 0 carries the other side's
        /// recognized text and type 10 its translation, isFinal marks the end of a segment, and
        /// text is marshalled from a UTF-16 string.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void OnTextCallback(int type, bool isFinal, [MarshalAs(UnmanagedType.LPWStr)] string text);

        private TranslationMessage _currentMicMessage;
        /// <summary>
        /// Remote-speaker message being filled by type 0 callbacks; null between segments so the
        /// next recognized text opens a new message.
        /// </summary>
        private TranslationMessage _currentSpkMessage;
        /// <summary>
        /// At most one extension window exists at a time; its Closed handler resets this to null.
        /// </summary>
        private ExtensionWindow _extensionWindow;
        private VoiceSettings _currentSettings;

        // 会话历史记录
        private bool _isLoadingSettings = false;
        /// <summary>
        /// Set at each start in yyyyMMdd_HHmmss form; it names the .wav recording and becomes the
        /// history record Id, so two starts within the same second share a name.
        /// </summary>
        private string _currentSessionId;
        /// <summary>
        /// Created on the first translation of a session, saved again after each later one, and
        /// reset to null at start.
        /// </summary>
        private HistoryRecord _currentHistoryRecord;

        // 会话计时器
        private DispatcherTimer _sessionTimer;
        /// <summary>
        /// Start time for the clock tick; elapsed time is shown as hh:mm:ss, where hh is the hours
        /// component, so the display wraps after 24 hours.
        /// </summary>
        private DateTime _sessionStartTime;

        // 波形音量动画定时器与状态
        private DispatcherTimer _waveformTimer;
        /// <summary>
        /// One rectangle per bar in WaveformCanvas; _volumeData holds the same number of heights,
        /// index for index, and both lists are rebuilt together in RebuildWaveform.
        /// </summary>
        private List<System.Windows.Shapes.Rectangle> _waveBars = new List<System.Windows.Shapes.Rectangle>();
        private List<double> _volumeData = new List<double>();
        private System.Random _rnd = new System.Random();
        /// <summary>
        /// Bar width plus spacing gives a 6-pixel pitch, used both to place bars and to count how
        /// many fit.
        /// </summary>
        private double _barWidth = 4;
        private double _spacing = 2;
        /// <summary>
        /// Number of bars that fit the canvas width; the tick loop renders exactly this many.
        /// </summary>
        private int _barCount;

        // 音量驱动机制
        private double _currentTargetVolume = 2;
        /// <summary>
        /// Smoothed height that moves 40% of the way toward _currentTargetVolume each tick; both
        /// values start at the 2-pixel floor.
        /// </summary>
        private double _currentSmoothVolume = 2;
        /// <summary>
        /// Time of the last type 0 callback; MinValue keeps the waveform flat until any text
        /// arrives.
        /// </summary>
        private DateTime _lastTextReceiveTime = DateTime.MinValue;

        // 聊天区自动滚动控制
        private bool _isUserScrolling = false;

        /// <summary>
        /// Sets up bindings, restores stored settings, fills the language list, creates both timers
        /// (they start only with a session) and registers the native text callback.
        /// </summary>
        public ListenTranPage()
        {
            InitializeComponent();

            SupportedLanguages = new ObservableCollection<LanguageModel>();
            Messages = new ObservableCollection<TranslationMessage>();
            // Binding to the page itself exposes SupportedLanguages and Messages to the XAML.
            this.DataContext = this;

            // Settings load first so LoadAvailableLanguages can fall back to the stored language
            // codes while the combos have no selection yet.
            LoadSettings();
            LoadAvailableLanguages();

            // Ticks once a second while a session runs; started and stopped in
            // ToggleTranslation_Click.
            _sessionTimer = new DispatcherTimer();
            _sessionTimer.Interval = TimeSpan.FromSeconds(1);
            _sessionTimer.Tick += (s, e) =>
            {
                TimeSpan span = DateTime.Now - _sessionStartTime;
                SessionTimerText.Text = span.ToString(@"hh\:mm\:ss");
            };

            // 波形定时器：50ms 达到更流畅连贯的波动
            _waveformTimer = new DispatcherTimer();
            // At 20 ticks a second one new height enters at the right edge per tick, so a 50-bar
            // canvas shows the last 2.5 seconds.
            _waveformTimer.Interval = TimeSpan.FromMilliseconds(50);
            _waveformTimer.Tick += WaveformTimer_Tick;

            _textCallbackInstance = new OnTextCallback(OnTextReceivedFromNative);
            try
            {
                // Kept inside try so a failing native library leaves the page usable and only
                // traces the error; UpdateWatermark is skipped in that case as well.
                RegisterTextCallback(_textCallbackInstance);
                UpdateWatermark();
            }
            catch (Exception ex) { System.Diagnostics.Trace.WriteLine($"注册回调失败: {ex.Message}"); }
        }

        /// <summary>
        /// Rebuilds only for a non-zero size, because a zero width would produce no bars at all.
        /// </summary>
        private void WaveformCanvas_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            if (e.NewSize.Width > 0 && e.NewSize.Height > 0)
            {
                RebuildWaveform(e.NewSize.Width, e.NewSize.Height);
            }
        }

        /// <summary>
        /// Clears the canvas and both lists and recreates flat bars, so waveform history is dropped
        /// on every resize. Example: width 300 gives 300 / (4 + 2) = 50 bars at x = 0, 6, 12 ...
        /// 294, each 2 pixels tall and centred at (height - 2) / 2.
        /// </summary>
        private void RebuildWaveform(double width, double height)
        {
            if (WaveformCanvas == null) return;
            WaveformCanvas.Children.Clear();
            _waveBars.Clear();
            _volumeData.Clear();

            // 动态计算全画布能放下的柱子数量
            _barCount = (int)(width / (_barWidth + _spacing));

            for (int i = 0; i < _barCount; i++)
            {
                var rect = new System.Windows.Shapes.Rectangle
                {
                    Width = _barWidth,
                    Height = 2,
                    Fill = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#1890FF")),
                    RadiusX = 2,
                    RadiusY = 2
                };
                System.Windows.Controls.Canvas.SetLeft(rect, i * (_barWidth + _spacing));
                System.Windows.Controls.Canvas.SetTop(rect, (height - 2) / 2);
                WaveformCanvas.Children.Add(rect);
                _waveBars.Add(rect);
                // Each bar's starting entry is the 2-pixel floor, matching the rectangle's height.
                _volumeData.Add(2);
            }
        }

        /// <summary>
        /// Runs only while translating and once bars exist; each tick computes one new height and
        /// shifts the history left by one bar.
        /// </summary>
        private void WaveformTimer_Tick(object sender, EventArgs e)
        {
            if (!GlobalState.IsTranslating || _waveBars == null || _waveBars.Count == 0) return;

            // 可用垂直高度计算
            double availableHeight = WaveformCanvas.Height - 4;
            // Based on the canvas's Height property minus a 4-pixel margin and clamped to at least
            // 2, so the random range below always has a valid upper bound. Example: Height 40
            // gives 36.
            if (availableHeight < 2) availableHeight = 2;

            // 1. 驱动波峰的生成：如果 800ms 内没有在输出，底噪为 2
            TimeSpan diff = DateTime.Now - _lastTextReceiveTime;
            // Text within the last 800 ms counts as speech. Example: with availableHeight 36 the
            // target is a random integer from 10 (36 × 0.3 truncated) up to 35, because
            // Random.Next excludes its upper bound.
            if (diff.TotalMilliseconds < 800)
            {
                // 发声期间生成随机波峰
                _currentTargetVolume = _rnd.Next((int)(availableHeight * 0.3), (int)availableHeight);
            }
            else
            {
                // Silence pulls the target back to the flat floor.
                _currentTargetVolume = 2;
            }

            // 2. 平滑过渡（缓动滤波），使音量趋向目标值非常自然流畅
            _currentSmoothVolume += (_currentTargetVolume - _currentSmoothVolume) * 0.4;

            // 3. 叠加该数据之间的自然过渡控制抖动 ±2px
            double jitter = _currentTargetVolume > 2.1 ? (_rnd.NextDouble() * 4.0 - 2.0) : 0.0;
            // Jitter of up to ±2 pixels is added only while the target is above the floor, so
            // silent bars stay flat. Smoothing example: moving from 2 toward a target of 30, the
            // smooth value goes 2 → 13.2 → 19.92 over two ticks.
            double volume = _currentSmoothVolume + jitter;

            if (volume < 2) volume = 2;
            // Clamps to the same range as the target so jitter near the top cannot push a bar past
            // the canvas.
            if (volume > availableHeight) volume = availableHeight;

            // 队列平滑滚动左移
            _volumeData.RemoveAt(0);
            // Dropping the oldest value and appending the newest keeps the list length equal to
            // _barCount, so the rightmost bar always shows the latest value.
            _volumeData.Add(volume);

            // 渲染
            for (int i = 0; i < _barCount; i++)
            {
                double h = _volumeData[i];
                _waveBars[i].Height = h;
                // Recentres each bar so it grows up and down from the midline.
                System.Windows.Controls.Canvas.SetTop(_waveBars[i], (WaveformCanvas.Height - h) / 2);
            }
        }

        /// <summary>
        /// Asks the engine for its language list, localizes the names, falls back to Chinese and
        /// English when nothing usable is present, then restores or picks a selection for both
        /// combos. Any exception is caught and only traced.
        /// </summary>
        public void LoadAvailableLanguages()
        {
            try
            {
                byte[] buffer = new byte[4096];
                PocNative_GetAvailableLanguages(buffer, buffer.Length);
                // 遍历寻找第一个出现的 \0 作为字符串终结，直接按照 UTF8 解析，确保中文不乱码
                int nullIdx = System.Array.IndexOf<byte>(buffer, 0);
                // With no zero byte in the buffer, all 4096 bytes are decoded.
                if (nullIdx < 0) nullIdx = buffer.Length;
                string json = System.Text.Encoding.UTF8.GetString(buffer, 0, nullIdx).TrimEnd('\0');

                // 记录当前选中的语言（如果通过加载已有则优先，确保多国语言重载时选项不丢失）
                string currentMy = MyLanguageCombo?.SelectedValue as string;
                string currentOpp = OpponentLanguageCombo?.SelectedValue as string;

                // 如果 UI 尚未加载好（SelectedValue 为 null），则尝试从本地持久化配置读取缓存
                if (string.IsNullOrEmpty(currentMy) && _currentSettings != null)
                {
                    currentMy = _currentSettings.MyLanguage;
                }
                if (string.IsNullOrEmpty(currentOpp) && _currentSettings != null)
                {
                    currentOpp = _currentSettings.OpponentLanguage;
                }

                // An empty reply keeps the previous list; a parse error jumps to the catch below
                // and skips both the fallback and the selection step.
                if (!string.IsNullOrEmpty(json))
                {
                    JavaScriptSerializer serializer = new JavaScriptSerializer();
                    var list = serializer.Deserialize<List<LanguageModel>>(json);
                    // An empty array also keeps the current entries instead of clearing them.
                    if (list != null && list.Count > 0)
                    {
                        SupportedLanguages.Clear();
                        foreach (var lang in list)
                        {
                            // 匹配并融入多国语言字典，应对未知的动态加载语言
                            string key = "Lang_" + lang.Code.Replace("-", "");
                            // Example: code zh-CN gives the key Lang_zhCN. The lookup counts as
                            // found only when it returns something other than the key itself;
                            // otherwise the engine's own name is kept.
                            string translated = ZenvoVo.UI.Services.LanguageService.GetString(key);
                            if (translated != key) // 如果字典内存在这个语言的翻译
                            {
                                lang.Name = translated;
                            }
                            SupportedLanguages.Add(lang);
                        }
                    }
                }

                // Reached when no earlier list exists and the engine's reply was empty or an empty
                // array.
                if (SupportedLanguages.Count == 0)
                {
                    SupportedLanguages.Add(new LanguageModel { Code = "zh", Name = ZenvoVo.UI.Services.LanguageService.GetString("Lang_Chinese") });
                    SupportedLanguages.Add(new LanguageModel { Code = "en", Name = ZenvoVo.UI.Services.LanguageService.GetString("Lang_English") });
                }

                // Setting SelectedValue raises Language_SelectionChanged. The flag keeps
                // UpdateNativeLanguage from saving these restored values, although it still passes
                // them to the engine.
                _isLoadingSettings = true;
                try
                {
                    if (MyLanguageCombo != null)
                    {
                        // Priority for my side: the previous or stored code if it is still
                        // offered, else the first code starting with zh or cn (case-insensitive),
                        // else the first entry.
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
                        // Priority for the other side: the previous or stored code, else the first
                        // code starting with en, else the second entry, else the first. With a
                        // single language both sides end up equal, and a later start is refused.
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
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("加载语言列表失败: " + ex.Message);
            }
        }

        // ==========================================
        // 音色偏好配置 (Settings)
        // ==========================================

        /// <summary>
        /// 动态管理音色下拉框中的“我的声线”选项。
        /// 仅在 GlobalState.IsKkgEnabled 为真时显示该选项。
        /// </summary>
        private void UpdateGenderComboKkg(ComboBox combo, string currentGender)
        {
            if (combo == null) return;

            // 寻找当前是否存在声线选项
            var kkgItem = combo.Items.OfType<ComboBoxItem>().FirstOrDefault(i => i.Tag != null && i.Tag.ToString() == "my");

            // The my item is found by its Tag, added at the end when the feature is on and removed
            // when it is off, so repeated calls never add a second one.
            if (GlobalState.IsKkgEnabled)
            {
                if (kkgItem == null)
                {
                    kkgItem = new ComboBoxItem { Tag = "my", Content = ZenvoVo.UI.Services.LanguageService.GetString("Call_MyVoice") ?? "我的声线" };
                    combo.Items.Add(kkgItem);
                }
            }
            else
            {
                if (kkgItem != null)
                {
                    combo.Items.Remove(kkgItem);
                    // 如果当前正选中声线，则回退为女声
                    if (currentGender == "my") currentGender = "Female";
                }
            }

            // Maps Female to index 1, my to the last item, and any other value (null included) to
            // index 0. Example: with three items, my selects 2.
            int targetIndex = 0;
            if (currentGender == "Female") targetIndex = 1;
            else if (currentGender == "my") targetIndex = combo.Items.Count - 1;

            // Leaves the selection unchanged when the combo has fewer items than the computed
            // index.
            if (targetIndex >= 0 && targetIndex < combo.Items.Count)
            {
                combo.SelectedIndex = targetIndex;
            }
        }

        /// <summary>
        /// Reads this page's stored settings and sets the toggle, gender combos and speed slider
        /// while _isLoadingSettings is true, so their change handlers do not write back. It then
        /// pushes the values to the engine.
        /// </summary>
        private void LoadSettings()
        {
            _isLoadingSettings = true;
            try
            {
                _currentSettings = SettingsService.GetSettings(_currentMode);
                ListenOpponentTranslatedToggle.IsChecked = _currentSettings.ListenOpponentTranslated;

                UpdateGenderComboKkg(MicGenderCombo, _currentSettings.MicVoiceGender);
                if (SpkGenderCombo != null)
                    SpkGenderCombo.SelectedIndex = _currentSettings.SpeakerVoiceGender == "Female" ? 1 : 0; // Index 0: Male, Index 1: Female
                if (SpeedSlider != null) SpeedSlider.Value = _currentSettings.TranslationSpeed;
                if (SpeedValueText != null) SpeedValueText.Text = $"x{_currentSettings.TranslationSpeed:F1}";

                // 加载配置并下发 PocNative 引擎
                SyncSettingsToNative();
            }
            finally
            {
                _isLoadingSettings = false;
            }
        }

        /// <summary>
        /// Copies the listen-translated toggle, saves it and pushes it to the engine, where it
        /// takes effect at once if a session is running.
        /// </summary>
        private void SettingChanged(object sender, RoutedEventArgs e)
        {
            if (_currentSettings == null || _isLoadingSettings) return;

            _currentSettings.ListenOpponentTranslated = (ListenOpponentTranslatedToggle.IsChecked == true);

            SettingsService.SaveSettings(_currentMode, _currentSettings);
            SyncSettingsToNative();
        }

        private void SpeedSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Also ignores events that arrive before SpeedValueText exists.
            if (_currentSettings == null || _isLoadingSettings || SpeedValueText == null) return;

            // The slider value is stored unrounded and only the label is shown to one decimal,
            // e.g. 1.27 displays as x1.3.
            _currentSettings.TranslationSpeed = e.NewValue;
            SpeedValueText.Text = $"x{e.NewValue:F1}";

            SettingsService.SaveSettings(_currentMode, _currentSettings);
            SyncSettingsToNative();
        }

        /// <summary>
        /// Rereads both combos whichever one changed, taking each voice from the selected item's
        /// Tag. An item without a Tag falls back to Male on the mic side and Female on the speaker
        /// side.
        /// </summary>
        private void GenderChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_currentSettings == null || _isLoadingSettings) return;

            // 从动态选中的 Item 的 Tag 中获取正确声线，支持声线下拉框中的 "我的声线" (my)
            if (MicGenderCombo != null && MicGenderCombo.SelectedIndex >= 0)
            {
                var selectedItem = MicGenderCombo.SelectedItem as System.Windows.Controls.ComboBoxItem;
                if (selectedItem != null && selectedItem.Tag != null)
                {
                    _currentSettings.MicVoiceGender = selectedItem.Tag.ToString();
                }
                else
                {
                    _currentSettings.MicVoiceGender = "Male";
                }
            }
            if (SpkGenderCombo != null && SpkGenderCombo.SelectedIndex >= 0)
            {
                var selectedItem = SpkGenderCombo.SelectedItem as System.Windows.Controls.ComboBoxItem;
                if (selectedItem != null && selectedItem.Tag != null)
                {
                    _currentSettings.SpeakerVoiceGender = selectedItem.Tag.ToString();
                }
                else
                {
                    _currentSettings.SpeakerVoiceGender = "Female";
                }
            }

            SettingsService.SaveSettings(_currentMode, _currentSettings);
            SyncSettingsToNative();
        }

        /// <summary>
        /// Called on load, after every settings change, around engine start and stop, and from a
        /// worker thread during restarts. For that reason it reads only _currentSettings and
        /// GlobalState and touches no controls.
        /// </summary>
        private void SyncSettingsToNative()
        {
            if (_currentSettings == null) return;

            try
            {
                // MicVoiceGender Female sends female and my sends my; anything else sends male.
                // The speaker side has no my option, so only Female maps to female there.
                string micGender = _currentSettings.MicVoiceGender == "Female" ? "female" :
                                   (_currentSettings.MicVoiceGender == "my" ? "my" : "male");
                string spkGender = _currentSettings.SpeakerVoiceGender == "Female" ? "female" : "male";
                // Each device gets its own voice; the speed is shared.
                PocNative_SetTTSGender(micGender, 0); // 输入声设备 0
                PocNative_SetTTSGender(spkGender, 1); // 输出声设备 1
                PocNative_SetTTSSpeed((float)_currentSettings.TranslationSpeed);

                // 未在翻译时关闭 TTS 并恢复全部音频路由
                if (!GlobalState.IsTranslating)
                {
                    PocNative_EnableTTS(false);
                    PocNative_UpdateAudioRouting(true, true, true, true);
                }
                else
                {
                    // 如果正在翻译中，实时更新听对方译文的开关
                    PocNative_EnableTTS(_currentSettings.ListenOpponentTranslated);
                    // During a session only the other side's original and, if enabled, its
                    // translation are routed; both of my own outputs are off whatever the stored
                    // settings hold.
                    PocNative_UpdateAudioRouting(true, _currentSettings.ListenOpponentTranslated, false, false);
                }
            }
            catch (Exception ex) { System.Diagnostics.Trace.WriteLine($"同步配置失败: {ex.Message}"); }
        }

        /// <summary>
        /// Toggles the panel; left clicks elsewhere close it through
        /// UserControl_PreviewMouseLeftButtonDown.
        /// </summary>
        private void SettingsBtn_Click(object sender, RoutedEventArgs e)
        {
            SettingsPanel.Visibility = SettingsPanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        }

        // 获取水印
        public void UpdateWatermark()
        {
            try
            {
                // Reads an ANSI string from the pointer the engine returns; a null pointer leaves
                // the current text in place.
                IntPtr ptr = PocNative_GetWatermarkInfo();
                if (ptr != IntPtr.Zero)
                {
                    SnTextBlock.Text = Marshal.PtrToStringAnsi(ptr);
                }
            }
            catch (Exception ex) { System.Diagnostics.Trace.WriteLine($"获取水印失败: {ex.Message}"); }
        }

        // 语言及翻译时下行监听
        private void Language_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Raised by both combos, including when LoadAvailableLanguages sets them.
            UpdateNativeLanguage();
        }

        private void SwapLanguage_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Saves the pair unless settings are loading and sets it on the engine. If a session is
        /// running, it also restarts the engine on a worker thread so the UI is not blocked. Being
        /// async void, its caller does not wait for that restart.
        /// </summary>
        private async void UpdateNativeLanguage()
        {
            if (MyLanguageCombo == null || OpponentLanguageCombo == null) return;

            var myLang = MyLanguageCombo.SelectedValue as string;
            var oppLang = OpponentLanguageCombo.SelectedValue as string;

            // Nothing is saved or sent unless both sides have a selection.
            if (!string.IsNullOrEmpty(myLang) && !string.IsNullOrEmpty(oppLang))
            {
                if (_currentSettings != null && !_isLoadingSettings)
                {
                    _currentSettings.MyLanguage = myLang;
                    _currentSettings.OpponentLanguage = oppLang;
                    SettingsService.SaveSettings(_currentMode, _currentSettings);
                }

                try
                {
                    // Sends my language first; starting a session sends the pair the other way
                    // round.
                    PocNative_SetLanguage(myLang, oppLang);
                    if (GlobalState.IsTranslating)
                    {
                        await Task.Run(() =>
                        {
                            StopAudioEngine();
                            PocNative_SetCurrentMode(106);
                            SyncSettingsToNative();
                            // Stop, mode, settings sync and start run in this order on one worker
                            // thread, so the engine comes back with the new pair and the current
                            // voice settings.
                            return StartAudioEngine(106);
                        });
                    }
                    UpdateWatermark();
                }
                catch (Exception ex) { System.Diagnostics.Trace.WriteLine($"设置语言失败: {ex.Message}"); }
            }
        }

        private void ExtensionWindowBtn_Click(object sender, RoutedEventArgs e)
        {
            // A window that was created but is no longer loaded is replaced by a new one.
            if (_extensionWindow == null || !_extensionWindow.IsLoaded)
            {
                _extensionWindow = new ExtensionWindow();
                _extensionWindow.Closed += (s, args) => { _extensionWindow = null; };
                _extensionWindow.Show();
            }
            else
            {
                _extensionWindow.Focus();
            }
        }

        /// <summary>
        /// When content grows it jumps to the bottom, unless the user has scrolled up. When only
        /// the offset moves, the user counts as scrolled up unless the viewport's bottom is within
        /// 1 pixel of the content's end.
        /// </summary>
        private void ChatScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (e.ExtentHeightChange != 0)
            {
                if (!_isUserScrolling)
                {
                    ChatScrollViewer.ScrollToBottom();
                }
            }
            else if (e.VerticalChange != 0)
            {
                // Example: offset 400 plus viewport 300 against extent 700.5 differs by 0.5, so
                // auto-scroll resumes.
                if (Math.Abs((ChatScrollViewer.VerticalOffset + ChatScrollViewer.ViewportHeight) - ChatScrollViewer.ExtentHeight) < 1.0)
                {
                    _isUserScrolling = false;
                }
                else
                {
                    _isUserScrolling = true;
                }
            }
        }

        // 接收文本 (原生回调)
        private void OnTextReceivedFromNative(int type, bool isFinal, string text)
        {
            // Called on a native thread; a null text becomes an empty string before it is logged
            // and used.
            if (string.IsNullOrEmpty(text)) text = "";
            System.Diagnostics.Trace.WriteLine($"[Text Callback] Type: {type}, Final: {isFinal}, Text: {text}");

            // InvokeAsync queues the update on the UI thread without blocking the native caller,
            // and queued updates run there in arrival order.
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // Type 0 is the other side's recognized text, shown in the extension window's
                // bottom line and in the current remote message.
                if (type == 0)
                {
                    if (_extensionWindow != null && _extensionWindow.IsLoaded)
                    {
                        _extensionWindow.UpdateBottomText("speaker2", text, isFinal);
                    }

                    // 波形驱动器：每次收到识别文本时记录当前时刻
                    _lastTextReceiveTime = DateTime.Now;

                    // 更新原文
                    if (_currentSpkMessage == null)
                    {
                        // IsFinal stays false here even when the segment ends; only an arriving
                        // translation sets it, and that is how type 10 finds this message.
                        _currentSpkMessage = new TranslationMessage { IsFromMe = false, OriginalText = text, IsFinal = false, Timestamp = DateTime.Now };
                        Messages.Add(_currentSpkMessage);
                    }
                    else
                    {
                        // Each partial result replaces the previous text rather than appending to
                        // it.
                        _currentSpkMessage.OriginalText = text;
                    }

                    if (isFinal)
                    {
                        // A segment that ends empty or whitespace-only is dropped, so no blank
                        // bubble waits for a translation. Nulling the field makes the next text
                        // open a new message.
                        if (string.IsNullOrWhiteSpace(_currentSpkMessage.OriginalText))
                        {
                            Messages.Remove(_currentSpkMessage);
                        }
                        _currentSpkMessage = null;
                    }
                }
                else if (type == 10)
                {
                    if (_extensionWindow != null && _extensionWindow.IsLoaded)
                    {
                        _extensionWindow.UpdateTopText("speaker2", text, isFinal);
                    }

                    // Type 10 fills the earliest remote message still without a translation and
                    // marks it final, so translations pair with segments in order even when
                    // several are waiting.
                    var msg = Messages.FirstOrDefault(m => !m.IsFromMe && !m.IsFinal);
                    if (msg != null)
                    {
                        msg.TranslatedText = text;
                        msg.IsFinal = true;

                        // 将完成的翻译存储到历史记录 (支持时刻轴连贯更新)
                        if (_currentHistoryRecord == null)
                        {
                            // Built once per session from the first translated line. Title is its
                            // first 20 characters plus "..." when the line is longer; a
                            // 25-character line keeps 20. The language codes come from the combos'
                            // selected items.
                            _currentHistoryRecord = new HistoryRecord
                            {
                                Id = _currentSessionId,
                                Mode = _currentMode,
                                StartTime = DateTime.Now,
                                Title = text.Length > 20 ? text.Substring(0, 20) + "..." : text,
                                SourceLanguage = MyLanguageCombo != null && MyLanguageCombo.SelectedItem != null ? ((LanguageModel)MyLanguageCombo.SelectedItem).Code : ZenvoVo.UI.Services.LanguageService.GetString("Mode_Unknown"),
                                TargetLanguage = OpponentLanguageCombo != null && OpponentLanguageCombo.SelectedItem != null ? ((LanguageModel)OpponentLanguageCombo.SelectedItem).Code : ZenvoVo.UI.Services.LanguageService.GetString("Mode_Unknown"),
                                AudioFilePath = Path.Combine(ZenvoVo.UI.Services.AppConfigService.GetHistoryPath(), _currentMode, $"{_currentSessionId}.wav"),
                                Messages = Messages
                            };
                        }
                        // Saved after every translation; the record holds the Messages collection
                        // itself, so each save includes all messages so far.
                        HistoryService.SaveRecord(_currentHistoryRecord);
                    }
                }

                // Runs for every callback type and keeps the newest line visible unless the user
                // has scrolled up.
                if (!_isUserScrolling)
                {
                    ChatScrollViewer.ScrollToBottom();
                }
            });
        }

        /// <summary>
        /// Stops a running session by queuing the toggle handler with a null sender and args, which
        /// forces the stop path. If a toggle is already in progress, the queued call returns
        /// without doing anything.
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

        // 按钮霸王锁
        private bool _isProcessingToggle = false;

        private async void ToggleTranslation_Click(object sender, RoutedEventArgs e)
        {
            // Re-entrancy lock: the handler awaits native work, so a second click or a ForceStop
            // during that time returns at once; finally always clears it.
            if (_isProcessingToggle) return;
            _isProcessingToggle = true;
            var toggleBtn = sender as Button;
            bool isStarting = !GlobalState.IsTranslating;

            try
            {
                // A null sender and null args mark a ForceStop call, which only stops.
                if (sender == null && e == null)
                {
                    isStarting = false;
                }

                if (isStarting)
                {
                    // Each failed check returns before any control is disabled; finally still runs
                    // and re-enables controls from the unchanged IsTranslating.
                    if (!GlobalState.IsAuthSuccess)
                    {
                        AlertDialogWindow waitDialog = new AlertDialogWindow(ZenvoVo.UI.Services.LanguageService.GetString("Msg_ErrorTitle"), ZenvoVo.UI.Services.LanguageService.GetString("Msg_NoDevice"), ZenvoVo.UI.Services.LanguageService.GetString("Msg_Confirm") ?? "确认")
                        {
                            Owner = Window.GetWindow(this)
                        };
                        waitDialog.ShowDialog();
                        return;
                    }
                    if (!NetworkInterface.GetIsNetworkAvailable())
                    {
                        MessageBox.Show(ZenvoVo.UI.Services.LanguageService.GetString("Msg_NetworkError"), ZenvoVo.UI.Services.LanguageService.GetString("Msg_ErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    if (PocNative_GetTimeRest() <= 0)
                    {
                        MessageBox.Show(ZenvoVo.UI.Services.LanguageService.GetString("Msg_TimeExhausted"), ZenvoVo.UI.Services.LanguageService.GetString("Msg_WarningTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    // 语言调换（对方语言在前，我方语言在后）
                    if (MyLanguageCombo != null && OpponentLanguageCombo != null)
                    {
                        var myLang = MyLanguageCombo.SelectedValue as string;
                        var oppLang = OpponentLanguageCombo.SelectedValue as string;
                        // Two null selections also compare equal, so a start with no languages
                        // selected is refused here too.
                        if (myLang == oppLang)
                        {
                            MessageBox.Show(ZenvoVo.UI.Services.LanguageService.GetString("Msg_SameLanguage"), ZenvoVo.UI.Services.LanguageService.GetString("Msg_OperationTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }
                        if (!string.IsNullOrEmpty(myLang) && !string.IsNullOrEmpty(oppLang))
                        {
                            // Starting passes the other side's language first and mine second.
                            PocNative_SetLanguage(oppLang, myLang);
                        }
                    }
                }

                if (toggleBtn != null)
                {
                    toggleBtn.IsEnabled = false;
                }

                // Controls are locked before the native calls; finally unlocks them according to
                // the resulting IsTranslating.
                MyLanguageCombo.IsEnabled = false;
                OpponentLanguageCombo.IsEnabled = false;

                if (FindName("MicGenderCombo") is ComboBox micGenderCombo) micGenderCombo.IsEnabled = false;
                if (FindName("SpkGenderCombo") is ComboBox spkGenderCombo) spkGenderCombo.IsEnabled = false;

                if (isStarting)
                {
                    // Set before the engine starts so the waveform timer and the worker-thread
                    // SyncSettingsToNative already see a running session and apply session
                    // routing.
                    GlobalState.IsTranslating = true;
                    // A new session starts with no messages, no open segment and no history
                    // record.
                    Messages.Clear();
                    _currentSpkMessage = null;

                    // 初始化本次会话的历史记录信息
                    _currentHistoryRecord = null;

                    // 启动计时器归零
                    _sessionStartTime = DateTime.Now;
                    SessionTimerText.Text = "00:00:00";
                    if (SessionDateText != null)
                    {
                        SessionDateText.Text = _sessionStartTime.ToString("yyyy-MM-dd HH:mm:ss");
                    }
                    _sessionTimer.Start();
                    _waveformTimer.Start();

                    // 创建本次会话存储
                    _currentSessionId = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                    // The recording goes into a folder named after the mode under the history
                    // path, created on first use, with the session id as its file name.
                    string modeFolder = Path.Combine(ZenvoVo.UI.Services.AppConfigService.GetHistoryPath(), _currentMode);
                    if (!Directory.Exists(modeFolder))
                    {
                        Directory.CreateDirectory(modeFolder);
                    }
                    string wavPath = Path.Combine(modeFolder, $"{_currentSessionId}.wav");

                    ToggleBtnImage.Source = new BitmapImage(new Uri("pack://application:,,,/Assets/Icons/translating_btn.png"));

                    // Recording starts before the engine, all on a worker thread; only
                    // StartAudioEngine's result decides success.
                    if (await Task.Run(() =>
                    {
                        PocNative_StartRecord(wavPath, 0); // 专属听力翻译模式 = 0
                        PocNative_SetCurrentMode(106);
                        SyncSettingsToNative();
                        return StartAudioEngine(106);
                    }))
                    {
                        GlobalState.IsTranslating = true;
                        SyncSettingsToNative();
                        UpdateWatermark();
                    }
                    else
                    {
                        // On failure the recording is stopped, the timers halted and the idle icon
                        // restored before the dialog. IsTranslating is cleared last, so finally
                        // re-enables the controls.
                        await Task.Run(() => PocNative_StopRecord());
                        _sessionTimer.Stop();
                        _waveformTimer.Stop();
                        ToggleBtnImage.Source = new BitmapImage(new Uri("pack://application:,,,/Assets/Icons/translate_btn.png"));
                        AlertDialogWindow errorDialog = new AlertDialogWindow("提示", "驱动未加载，请重新拔插设备！", "确定")
                        {
                            Owner = Window.GetWindow(this)
                        };
                        errorDialog.ShowDialog();
                        GlobalState.IsTranslating = false;
                    }
                }
                else
                {
                    // Stop path: the UI is reset first and the bars flattened, then recording and
                    // engine stop off the UI thread. IsTranslating is cleared only afterwards, so
                    // SyncSettingsToNative then turns TTS off and reopens all routes.
                    ToggleBtnImage.Source = new BitmapImage(new Uri("pack://application:,,,/Assets/Icons/translate_btn.png"));
                    _sessionTimer.Stop();
                    _waveformTimer.Stop();
                    if (_waveBars != null)
                    {
                        foreach (var bar in _waveBars)
                        {
                            bar.Height = 2;
                        }
                    }
                    await Task.Run(() =>
                    {
                        PocNative_StopRecord();
                        StopAudioEngine();
                    });
                    GlobalState.IsTranslating = false;
                    SyncSettingsToNative();
                    UpdateWatermark();
                }
            }
            catch (Exception ex)
            {
                // A start that throws is undone like a start that fails, so nothing looks live.
                if (isStarting)
                {
                    _sessionTimer.Stop();
                    _waveformTimer.Stop();
                    ToggleBtnImage.Source = new BitmapImage(new Uri("pack://application:,,,/Assets/Icons/translate_btn.png"));
                    GlobalState.IsTranslating = false;
                }
                // Msg_EngineFailed is used as a format string with the exception message as its
                // argument.
                MessageBox.Show(string.Format(ZenvoVo.UI.Services.LanguageService.GetString("Msg_EngineFailed"), ex.Message), ZenvoVo.UI.Services.LanguageService.GetString("Msg_ErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                if (toggleBtn != null)
                {
                    toggleBtn.IsEnabled = true;
                }

                // Controls are unlocked only when no session is running, whichever path led here.
                bool isTranslating = GlobalState.IsTranslating;
                MyLanguageCombo.IsEnabled = !isTranslating;
                OpponentLanguageCombo.IsEnabled = !isTranslating;
                if (FindName("MicGenderCombo") is ComboBox micGenderCombo) micGenderCombo.IsEnabled = !isTranslating;
                if (FindName("SpkGenderCombo") is ComboBox spkGenderCombo) spkGenderCombo.IsEnabled = !isTranslating;

                _isProcessingToggle = false;
            }
        }

        /// <summary>
        /// Closes the settings panel on any left press outside both the panel and its button. The
        /// button is excluded because this preview handler runs before the button's Click, which
        /// would otherwise reopen the panel just closed.
        /// </summary>
        private void UserControl_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (SettingsPanel != null && SettingsPanel.Visibility == Visibility.Visible)
            {
                var mouse = e.GetPosition(SettingsPanel);
                // Bounds test in each element's own coordinates: the point is inside when 0 ≤ X ≤
                // ActualWidth and 0 ≤ Y ≤ ActualHeight.
                bool isInPanel = mouse.X >= 0 && mouse.X <= SettingsPanel.ActualWidth &&
                                 mouse.Y >= 0 && mouse.Y <= SettingsPanel.ActualHeight;

                bool isOnBtn = false;
                if (SettingsBtn != null)
                {
                    var mouseBtn = e.GetPosition(SettingsBtn);
                    isOnBtn = mouseBtn.X >= 0 && mouseBtn.X <= SettingsBtn.ActualWidth &&
                              mouseBtn.Y >= 0 && mouseBtn.Y <= SettingsBtn.ActualHeight;
                }

                if (!isInPanel && !isOnBtn)
                {
                    SettingsPanel.Visibility = Visibility.Collapsed;
                }
            }
        }
    }
}

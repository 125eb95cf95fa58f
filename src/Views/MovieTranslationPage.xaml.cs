/*
 * Drives a native speech-translation engine through P/Invoke and shows its output as a live chat
 * list with a scrolling waveform. Settings for the current mode come from SettingsService, fill
 * the controls, and go to native code through SyncSettingsToNative each time a toggle, combo or
 * slider changes. The _isLoadingSettings flag stops those change handlers from saving while the
 * code sets the controls itself. ToggleTranslation_Click starts or stops a session: it checks
 * auth, network, remaining time and languages, starts recording and the audio engine on a worker
 * thread, and runs a one-second clock and a 50 ms waveform timer. The native text callback hands
 * its work to the dispatcher, which builds or completes TranslationMessage items and saves a
 * HistoryRecord as translations arrive. GlobalState.IsTranslating is the shared flag that most
 * methods branch on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Net.NetworkInformation;
using System.Diagnostics;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Input;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using System.Media;
using ZenvoVo.UI.Models;
using ZenvoVo.UI.Services;

namespace ZenvoVo.UI.Views
{
    /// <summary>
    /// MovieTranslationPage - 影视同传页面
    /// </summary>
    public partial class MovieTranslationPage : UserControl
    {
        /// <summary>
        /// Every DllImport at the end of the class binds to this library name.
        /// </summary>
        private const string DllName = "PocNative.dll";

        /// <summary>
        /// Signature the native side calls for each text update: type says which stream the text
        /// belongs to, isFinal marks the last update for the current line, and text arrives as a
        /// UTF-16 string.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void OnTextCallback(int type, bool isFinal, [MarshalAs(UnmanagedType.LPWStr)] string text);

        /// <summary>
        /// Kept in a static field so the delegate handed to RegisterTextCallback stays reachable
        /// for the garbage collector while native code may still call it. Each new page instance
        /// replaces it with its own delegate.
        /// </summary>
        private static OnTextCallback _textCallbackInstance;

        // 当前同传模式
        private string _currentMode = "MovieTranslation";

        // 当前行消息缓存
        private TranslationMessage _currentSpkMessage = null;
        /// <summary>
        /// Created on demand by ExtensionWindowBtn_Click. Its Closed handler sets this back to
        /// null, so the next click opens a fresh window.
        /// </summary>
        private ExtensionWindow _extensionWindow = null;

        // 当前配置缓存
        private VoiceSettings _currentSettings = null;
        /// <summary>
        /// Raised while the code writes to controls itself, so change handlers skip saving and
        /// re-syncing. It is always cleared in a finally block, so an exception cannot leave the
        /// handlers switched off.
        /// </summary>
        private bool _isLoadingSettings = false;

        // 会话记录缓存
        private string _currentSessionId = null;
        /// <summary>
        /// Built on the first translated line of a session and saved again on each later one. A new
        /// session sets it back to null.
        /// </summary>
        private HistoryRecord _currentHistoryRecord = null;

        /// <summary>
        /// Ticks once per second and shows the time elapsed since _sessionStartTime as hh:mm:ss.
        /// </summary>
        private DispatcherTimer _sessionTimer;
        private DateTime _sessionStartTime;
        private Random _rnd = new Random();
        /// <summary>
        /// Advances the scrolling waveform every 50 ms. It is started and stopped together with the
        /// session timer.
        /// </summary>
        private DispatcherTimer _waveformTimer;
        /// <summary>
        /// Number of bars that fit the canvas width. RebuildWaveform recomputes it, and it always
        /// equals _waveBars.Count.
        /// </summary>
        private int _barCount;
        private double _barWidth = 4.0;
        private double _spacing = 2.0;
        /// <summary>
        /// _waveBars and _volumeData are parallel lists: index i holds a bar and its current height
        /// in pixels.
        /// </summary>
        private List<Rectangle> _waveBars = new List<Rectangle>();
        private List<double> _volumeData = new List<double>();

        /// <summary>
        /// Target and smoothed bar heights in pixels. A value of 2.0 is the resting height of a
        /// flat bar.
        /// </summary>
        private double _currentTargetVolume = 2.0;
        private double _currentSmoothVolume = 2.0;
        /// <summary>
        /// Refreshed by every type 1 text callback. The waveform only animates within 800 ms of
        /// this moment.
        /// </summary>
        private DateTime _lastTextReceiveTime = DateTime.Now;

        /// <summary>
        /// Becomes true once the user scrolls away from the bottom of the chat. While it is true,
        /// new text does not auto-scroll, until the user scrolls back to the bottom.
        /// </summary>
        private bool _isUserScrolling = false;
        /// <summary>
        /// Blocks re-entry into ToggleTranslation_Click while a start or stop is still awaiting its
        /// worker task.
        /// </summary>
        private bool _isProcessingToggle = false;

        /// <summary>
        /// Both collections are bound from XAML through the DataContext, which the constructor sets
        /// to this page.
        /// </summary>
        public ObservableCollection<LanguageModel> SupportedLanguages { get; set; }
        public ObservableCollection<TranslationMessage> Messages { get; set; }

        /// <summary>
        /// Settings are loaded before languages so the language fallback can read the saved
        /// language pair. Both timers are created here but not started. A failure to register the
        /// native callback is only traced, so the page still opens.
        /// </summary>
        public MovieTranslationPage()
        {
            InitializeComponent();

            SupportedLanguages = new ObservableCollection<LanguageModel>();
            Messages = new ObservableCollection<TranslationMessage>();
            this.DataContext = this;

            LoadSettings();
            LoadAvailableLanguages();

            _sessionTimer = new DispatcherTimer();
            _sessionTimer.Interval = TimeSpan.FromSeconds(1);
            // Elapsed time is measured from _sessionStartTime, which ToggleTranslation_Click sets
            // before starting the timer.
            _sessionTimer.Tick += (s, e) => {
                TimeSpan span = DateTime.Now - _sessionStartTime;
                SessionTimerText.Text = span.ToString(@"hh\:mm\:ss");
            };

            _waveformTimer = new DispatcherTimer();
            _waveformTimer.Interval = TimeSpan.FromMilliseconds(50);
            _waveformTimer.Tick += WaveformTimer_Tick;

            // Assigned to the static field before registration, so the delegate native code holds
            // is the one kept alive.
            _textCallbackInstance = new OnTextCallback(OnTextReceivedFromNative);
            try
            {
                RegisterTextCallback(_textCallbackInstance);
                UpdateWatermark();
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"注册回调失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Zero sizes are skipped, so a collapsed or not-yet-measured canvas never rebuilds with
        /// zero bars.
        /// </summary>
        private void WaveformCanvas_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            if (e.NewSize.Width > 0 && e.NewSize.Height > 0)
            {
                RebuildWaveform(e.NewSize.Width, e.NewSize.Height);
            }
        }

        /// <summary>
        /// Clears and recreates all bars along with their volume entries. Each bar is a full-height
        /// rounded rectangle shrunk by a ScaleTransform around its centre, so later ticks only
        /// change ScaleY and never re-lay out the canvas.
        /// </summary>
        private void RebuildWaveform(double width, double height)
        {
            if (WaveformCanvas == null) return;
            WaveformCanvas.Children.Clear();
            _waveBars.Clear();
            _volumeData.Clear();

            // Bars are 4 pixels wide with a 2-pixel gap. For example, a width of 300 gives 300 / 6
            // = 50 bars at left offsets 0, 6, 12 and so on.
            _barCount = (int)(width / (_barWidth + _spacing));
            // Leaves a 2-pixel margin at the top and bottom. The floor of 2 keeps the scale
            // divisor positive on very short canvases.
            double drawH = height - 4;
            if (drawH < 2) drawH = 2;

            for (int i = 0; i < _barCount; i++)
            {
                var bar = new Rectangle
                {
                    Width = _barWidth,
                    Height = drawH,
                    Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1890FF")),
                    RadiusX = 2,
                    RadiusY = 2,
                    RenderTransformOrigin = new System.Windows.Point(0.5, 0.5)
                };
                // Every bar starts at a visual height of 2 pixels. With drawH 36 the scale is 2 /
                // 36.
                bar.RenderTransform = new ScaleTransform(1, 2.0 / drawH);

                Canvas.SetLeft(bar, i * (_barWidth + _spacing));
                // The top offset of 2 matches the margin subtracted from the height above.
                Canvas.SetTop(bar, 2);
                WaveformCanvas.Children.Add(bar);

                _waveBars.Add(bar);
                // One resting height per bar, stored at the same index as the bar.
                _volumeData.Add(2.0);
            }
        }

        /// <summary>
        /// Shifts every stored height one slot to the left and appends the new height on the right,
        /// so the graph scrolls from right to left.
        /// </summary>
        private void WaveformTimer_Tick(object sender, EventArgs e)
        {
            if (!GlobalState.IsTranslating || _waveBars == null || _waveBars.Count == 0) return;
            // Uses the canvas Height property with the same 4-pixel margin and 2-pixel floor as
            // RebuildWaveform, so ScaleY stays relative to the bars' full height.
            double drawH = WaveformCanvas.Height - 4;
            if (drawH < 2) drawH = 2;

            // When no settings are loaded, the original-sound option counts as on.
            bool isListenOpp = _currentSettings != null ? _currentSettings.ListenOpponentOriginal : true;
            TimeSpan timeSinceLast = DateTime.Now - _lastTextReceiveTime;

            // Recent text means activity, so a random target between 30% and 100% of the height is
            // drawn. For example, with drawH 36 the call is Next(10, 36), which gives 10 to 35.
            if (isListenOpp && timeSinceLast.TotalMilliseconds < 800)
            {
                _currentTargetVolume = _rnd.Next((int)(drawH * 0.3), (int)(drawH));
            }
            else
            {
                _currentTargetVolume = 2.0;
            }

            // Each tick moves the smoothed value 40% of the way to the target. From 2 toward 30 it
            // goes to 13.2, then 19.92, and so on.
            _currentSmoothVolume += (_currentTargetVolume - _currentSmoothVolume) * 0.4;

            // Adds jitter of −2 to +2 pixels only while the target is above resting, so an idle
            // graph stays perfectly flat.
            double jitter = (_currentTargetVolume > 2.1) ? (_rnd.NextDouble() * 4 - 2) : 0;
            double barH = _currentSmoothVolume + jitter;
            // Clamped to the 2 to drawH range, so ScaleY stays between the resting value and 1.
            if (barH < 2) barH = 2;
            if (barH > drawH) barH = drawH;

            // The guard at the top needs at least one bar, so the index _barCount − 1 is always
            // valid here.
            for (int i = 0; i < _barCount - 1; i++)
            {
                _volumeData[i] = _volumeData[i + 1];
            }
            _volumeData[_barCount - 1] = barH;

            for (int i = 0; i < _barCount; i++)
            {
                double h = _volumeData[i];
                var scaleTransform = _waveBars[i].RenderTransform as ScaleTransform;
                if (scaleTransform != null)
                {
                    // Turns the pixel height back into a fraction of the bar's full rectangle
                    // height.
                    scaleTransform.ScaleY = h / drawH;
                }
            }
        }

        
        /// <summary>
        /// Fills SupportedLanguages from JSON supplied by native code, swaps names for localised
        /// strings where a resource exists, and falls back to two built-in entries. It then
        /// restores the combo selections and sends the final pair to native code. Any exception is
        /// traced and the method returns.
        /// </summary>
        public void LoadAvailableLanguages()
        {
            try
            {
                // Call native method (returns JSON, 4096 max length)
                byte[] buffer = new byte[4096];
                // Native code writes UTF-8 text into this fixed buffer, with the buffer length
                // passed as the limit.
                PocNative_GetAvailableLanguages(buffer, buffer.Length);
                
                // Find null terminator for string
                int len = Array.IndexOf(buffer, (byte)0);
                if (len < 0) len = buffer.Length;
                
                string nativeLangs = Encoding.UTF8.GetString(buffer, 0, len).TrimEnd('\0');
                
                // Current selections are captured before SupportedLanguages is cleared so they can
                // be restored afterwards. When the combos have no selection yet, the saved
                // settings supply the codes.
                string currentMy = MyLanguageCombo?.SelectedValue as string;
                string currentOpp = OpponentLanguageCombo?.SelectedValue as string;
                
                if (string.IsNullOrEmpty(currentMy) && _currentSettings != null) currentMy = _currentSettings.MyLanguage;
                if (string.IsNullOrEmpty(currentOpp) && _currentSettings != null) currentOpp = _currentSettings.OpponentLanguage;

                // Parse native JSON
                if (!string.IsNullOrEmpty(nativeLangs))
                {
                    var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                    var langs = serializer.Deserialize<List<LanguageModel>>(nativeLangs);
                    // A null or empty result leaves the existing entries untouched instead of
                    // clearing them.
                    if (langs != null && langs.Count > 0)
                    {
                        SupportedLanguages.Clear();
                        foreach(var l in langs) {
                            // The resource key is the code with hyphens removed, so "zh-CN" gives
                            // "Lang_zhCN". A result equal to the key counts as missing, and the
                            // native name is kept.
                            var key = "Lang_" + l.Code.Replace("-", "");
                            var translated = LanguageService.GetString(key);
                            if (translated != key) l.Name = translated;
                            SupportedLanguages.Add(l);
                        }
                    }
                }

                // The two built-in entries are used only when neither this call nor an earlier one
                // produced any language.
                if (SupportedLanguages.Count == 0)
                {
                    // Fallback if no native langs
                    SupportedLanguages.Add(new LanguageModel { Code = "zh", Name = LanguageService.GetString("Lang_Chinese") });
                    SupportedLanguages.Add(new LanguageModel { Code = "en", Name = LanguageService.GetString("Lang_English") });
                }


                // Selection changes made here still reach native code through
                // Language_SelectionChanged, but this flag stops them from writing settings.
                _isLoadingSettings = true;
                try
                {
                    if (MyLanguageCombo != null)
                    {
                        // Order of choice for my language: the previous or saved code if it is
                        // still offered, else the first code starting with "zh" or "cn"
                        // (case-insensitive), else the first entry.
                        if (currentMy != null && SupportedLanguages.Any(l => l.Code == currentMy)) MyLanguageCombo.SelectedValue = currentMy;
                        else if (SupportedLanguages.Any(l => l.Code.ToLower().StartsWith("zh") || l.Code.ToLower().StartsWith("cn"))) MyLanguageCombo.SelectedValue = SupportedLanguages.First(l => l.Code.ToLower().StartsWith("zh") || l.Code.ToLower().StartsWith("cn")).Code;
                        else if (SupportedLanguages.Count > 0) MyLanguageCombo.SelectedIndex = 0;
                    }

                    if (OpponentLanguageCombo != null)
                    {
                        // Order of choice for the opponent: the previous or saved code, else the
                        // first code starting with "en", else the second entry, else the first.
                        if (currentOpp != null && SupportedLanguages.Any(l => l.Code == currentOpp)) OpponentLanguageCombo.SelectedValue = currentOpp;
                        else if (SupportedLanguages.Any(l => l.Code.ToLower().StartsWith("en"))) OpponentLanguageCombo.SelectedValue = SupportedLanguages.First(l => l.Code.ToLower().StartsWith("en")).Code;
                        else if (SupportedLanguages.Count > 1) OpponentLanguageCombo.SelectedIndex = 1;
                        else if (SupportedLanguages.Count > 0) OpponentLanguageCombo.SelectedIndex = 0;
                    }
                }
                finally
                {
                    _isLoadingSettings = false;
                }

                // Called once more after the flag is cleared, so the final pair is both saved and
                // sent to native code.
                UpdateNativeLanguage();
            }
            catch (Exception ex)
            {
                Trace.WriteLine("加载语言列表失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Adds or removes the combo item tagged "my" depending on GlobalState.IsKkgEnabled, then
        /// selects by gender. "Female" selects index 1, "my" selects the last item, and any other
        /// value selects index 0. If the "my" item is removed while it was chosen, the selection
        /// falls back to Female.
        /// </summary>
        private void UpdateGenderComboKkg(ComboBox combo, string currentGender)
        {
            if (combo == null) return;
            var kkgItem = combo.Items.OfType<ComboBoxItem>().FirstOrDefault(i => i.Tag != null && i.Tag.ToString() == "my");
            if (GlobalState.IsKkgEnabled)
            {
                if (kkgItem == null)
                {
                    // The Chinese fallback label is used when GetString returns null.
                    kkgItem = new ComboBoxItem { Tag = "my", Content = LanguageService.GetString("Call_MyVoice") ?? "我的声线" };
                    combo.Items.Add(kkgItem);
                }
            }
            else
            {
                if (kkgItem != null)
                {
                    combo.Items.Remove(kkgItem);
                    if (currentGender == "my") currentGender = "Female";
                }
            }
            int selectIndex = 0;
            if (currentGender == "Female") selectIndex = 1;
            else if (currentGender == "my") selectIndex = combo.Items.Count - 1;
            // The bounds check stops index 1 from being set on a combo that holds only one item.
            if (selectIndex >= 0 && selectIndex < combo.Items.Count) combo.SelectedIndex = selectIndex;
        }

        /// <summary>
        /// Copies the stored settings for the current mode into the controls with the loading flag
        /// raised, so their change events do not save back, then pushes the values to native code.
        /// </summary>
        private void LoadSettings()
        {
            _isLoadingSettings = true;
            try
            {
                _currentSettings = SettingsService.GetSettings(_currentMode);
                ListenOpponentOriginalToggle.IsChecked = _currentSettings.ListenOpponentOriginal;
                ListenOpponentTranslatedToggle.IsChecked = _currentSettings.ListenOpponentTranslated;
                // A stored "Female" maps to index 1. Every other value maps to index 0.
                if (OpponentGenderCombo != null) OpponentGenderCombo.SelectedIndex = _currentSettings.SpeakerVoiceGender == "Female" ? 1 : 0;
                SpeedSlider.Value = _currentSettings.TranslationSpeed;
                SpeedValueText.Text = string.Format("x{0:F1}", _currentSettings.TranslationSpeed);
                FloatingWindowToggle.IsChecked = _currentSettings.EnableFloatingWindow;

                SyncSettingsToNative();
            }
            finally
            {
                _isLoadingSettings = false;
            }
        }

        /// <summary>
        /// Shared handler for the three toggles, which rereads all three on each change. An
        /// indeterminate (null) state counts as on for the two listen toggles and off for the
        /// floating window.
        /// </summary>
        private void SettingChanged(object sender, RoutedEventArgs e)
        {
            if (_currentSettings == null || _isLoadingSettings) return;
            _currentSettings.ListenOpponentOriginal = ListenOpponentOriginalToggle.IsChecked ?? true;
            _currentSettings.ListenOpponentTranslated = ListenOpponentTranslatedToggle.IsChecked ?? true;
            _currentSettings.EnableFloatingWindow = FloatingWindowToggle.IsChecked ?? false;
            SettingsService.SaveSettings(_currentMode, _currentSettings);
            SyncSettingsToNative();
        }

        /// <summary>
        /// The selected item's Tag becomes the stored gender, and an item without a tag stores
        /// "Female". The settings are saved and synced even when nothing is selected, with the
        /// gender left unchanged.
        /// </summary>
        private void GenderChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_currentSettings == null || _isLoadingSettings) return;
            if (OpponentGenderCombo != null && OpponentGenderCombo.SelectedIndex >= 0)
            {
                var selectedOppItem = OpponentGenderCombo.SelectedItem as ComboBoxItem;
                if (selectedOppItem != null && selectedOppItem.Tag != null)
                {
                    _currentSettings.SpeakerVoiceGender = selectedOppItem.Tag.ToString();
                }
                else
                {
                    _currentSettings.SpeakerVoiceGender = "Female"; // Fallback
                }
            }
            SettingsService.SaveSettings(_currentMode, _currentSettings);
            SyncSettingsToNative();
        }

        /// <summary>
        /// Returns early while the settings or the label are not yet available. A value of 1.5 is
        /// shown as "x1.5".
        /// </summary>
        private void SpeedSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_currentSettings == null || _isLoadingSettings || SpeedValueText == null) return;
            _currentSettings.TranslationSpeed = e.NewValue;
            SpeedValueText.Text = $"x{e.NewValue:F1}";
            SettingsService.SaveSettings(_currentMode, _currentSettings);
            SyncSettingsToNative();
        }

        /// <summary>
        /// Any click outside the open settings panel closes it. Clicks on SettingsBtn are excluded;
        /// otherwise this preview handler would collapse the panel and the button's Click would
        /// open it again. Each bounds test uses that element's own coordinates from GetPosition.
        /// </summary>
        private void UserControl_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (SettingsPanel != null && SettingsPanel.Visibility == Visibility.Visible)
            {
                var point = e.GetPosition(SettingsPanel);
                bool isInside = point.X >= 0 && point.X <= SettingsPanel.ActualWidth && point.Y >= 0 && point.Y <= SettingsPanel.ActualHeight;
                
                bool isOnSettingsBtn = false;
                if (SettingsBtn != null)
                {
                    var btnPoint = e.GetPosition(SettingsBtn);
                    isOnSettingsBtn = btnPoint.X >= 0 && btnPoint.X <= SettingsBtn.ActualWidth && btnPoint.Y >= 0 && btnPoint.Y <= SettingsBtn.ActualHeight;
                }

                if (!isInside && !isOnSettingsBtn)
                {
                    SettingsPanel.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Sends gender, speed, TTS and audio routing to native code. When idle, TTS is off and
        /// only the original sound is routed. While translating, routing follows both listen
        /// toggles, and the last two routing flags are always false. The method touches no
        /// controls, so the start paths can call it inside Task.Run.
        /// </summary>
        private void SyncSettingsToNative()
        {
            if (_currentSettings == null) return;
            try
            {
                // Any stored value other than "Female", including "my", is sent as "male".
                PocNative_SetTTSGender(_currentSettings.SpeakerVoiceGender == "Female" ? "female" : "male", 1);
                PocNative_SetTTSSpeed((float)_currentSettings.TranslationSpeed);
                if (!GlobalState.IsTranslating)
                {
                    PocNative_EnableTTS(false);
                    PocNative_UpdateAudioRouting(true, false, false, false);
                }
                else
                {
                    PocNative_EnableTTS(_currentSettings.ListenOpponentTranslated);
                    PocNative_UpdateAudioRouting(_currentSettings.ListenOpponentOriginal, _currentSettings.ListenOpponentTranslated, false, false);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"同步配置失败: {ex.Message}");
            }
        }

        private void SettingsBtn_Click(object sender, RoutedEventArgs e)
        {
            SettingsPanel.Visibility = SettingsPanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Reads a native ANSI string for the watermark. A zero pointer leaves the current text
        /// unchanged, and failures are only traced.
        /// </summary>
        public void UpdateWatermark()
        {
            try
            {
                IntPtr infoPtr = PocNative_GetWatermarkInfo();
                if (infoPtr != IntPtr.Zero) SnTextBlock.Text = Marshal.PtrToStringAnsi(infoPtr);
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
        /// async void so it can be called from event handlers. It does nothing until both combos
        /// hold a value. While a session runs, the engine is stopped, set to mode 104 and started
        /// again on a worker thread so the new pair takes effect.
        /// </summary>
        private async void UpdateNativeLanguage()
        {
            if (MyLanguageCombo == null || OpponentLanguageCombo == null) return;
            string from = MyLanguageCombo.SelectedValue as string;
            string to = OpponentLanguageCombo.SelectedValue as string;
            if (!string.IsNullOrEmpty(from) && !string.IsNullOrEmpty(to))
            {
                // Saving is skipped while the loading flag is raised, so restoring selections
                // never overwrites the stored pair.
                if (_currentSettings != null && !_isLoadingSettings)
                {
                    _currentSettings.MyLanguage = from;
                    _currentSettings.OpponentLanguage = to;
                    SettingsService.SaveSettings(_currentMode, _currentSettings);
                }
                try
                {
                    PocNative_SetLanguage(from, to);
                    if (GlobalState.IsTranslating)
                    {
                        await Task.Run(() =>
                        {
                            StopAudioEngine();
                            PocNative_SetCurrentMode(104);
                            SyncSettingsToNative();
                            return StartAudioEngine(104);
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

        /// <summary>
        /// Reuses the open window. IsLoaded being false covers a window that was created and has
        /// since closed.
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
        /// A change in extent height means the content grew or shrank, and the view follows it
        /// unless the user has scrolled away. A pure offset change is a scroll. Ending within 1
        /// pixel of the bottom turns auto-scroll back on, and any other position turns it off.
        /// </summary>
        private void ChatScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (e.ExtentHeightChange != 0)
            {
                // 内容物高度变化（流式长文本），滚动到底部
                if (!_isUserScrolling)
                {
                    ChatScrollViewer.ScrollToBottom();
                }
            }
            else if (e.VerticalChange != 0)
            {
                // 人工滚动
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
        /// Runs on the thread native code calls from. Only the trace runs there; everything else is
        /// queued to the dispatcher. Type 1 updates the open original-text line, creating it on the
        /// first text; a final update closes the line and drops it if blank. Type 11 puts the
        /// translation into the oldest unfinished message of mine, marks it final and saves the
        /// history.
        /// </summary>
        private void OnTextReceivedFromNative(int type, bool isFinal, string text)
        {
            // Null text becomes empty, so the trace and the string handling below never see null.
            if (string.IsNullOrEmpty(text)) text = "";
            System.Diagnostics.Trace.WriteLine($"[Text Callback] Type: {type}, Final: {isFinal}, Text: {text}");

            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                if (type == 1)
                {
                    if (_extensionWindow != null && _extensionWindow.IsLoaded) _extensionWindow.UpdateBottomText("speaker1", text, isFinal);
                    _lastTextReceiveTime = DateTime.Now;
                    if (_currentSpkMessage == null)
                    {
                        // Created with IsFinal false. A final type 1 update does not change that,
                        // so the message stays open until its type 11 translation arrives.
                        _currentSpkMessage = new TranslationMessage { IsFromMe = true, OriginalText = text, IsFinal = false, Timestamp = DateTime.Now };
                        Messages.Add(_currentSpkMessage);
                    }
                    else _currentSpkMessage.OriginalText = text;

                    if (isFinal)
                    {
                        if (string.IsNullOrWhiteSpace(_currentSpkMessage.OriginalText)) Messages.Remove(_currentSpkMessage);
                        _currentSpkMessage = null;
                    }
                }
                else if (type == 11)
                {
                    if (_extensionWindow != null && _extensionWindow.IsLoaded) _extensionWindow.UpdateTopText("speaker1", text, isFinal);
                    // Taking the oldest unfinished message pairs translations with originals in
                    // arrival order. A translation that finds no open message only reaches the
                    // extension window and is not stored.
                    var msg = Messages.FirstOrDefault(m => m.IsFromMe && !m.IsFinal);
                    if (msg != null)
                    {
                        msg.TranslatedText = text;
                        msg.IsFinal = true;

                        // The first translation of a session creates the record, titled with the
                        // first 20 characters of the text plus "..." when longer. For example, a
                        // 25-character text gives its first 20 characters followed by "...". The
                        // record is given the page's Messages collection and reuses
                        // _currentSessionId as its Id and wav file name.
                        if (_currentHistoryRecord == null)
                        {
                            _currentHistoryRecord = new HistoryRecord
                            {
                                Id = _currentSessionId,
                                Mode = _currentMode,
                                StartTime = DateTime.Now,
                                Title = text.Length > 20 ? text.Substring(0, 20) + "..." : text,
                                SourceLanguage = MyLanguageCombo != null && MyLanguageCombo.SelectedItem != null ? ((LanguageModel)MyLanguageCombo.SelectedItem).Code : LanguageService.GetString("Mode_Unknown"),
                                TargetLanguage = OpponentLanguageCombo != null && OpponentLanguageCombo.SelectedItem != null ? ((LanguageModel)OpponentLanguageCombo.SelectedItem).Code : LanguageService.GetString("Mode_Unknown"),
                                AudioFilePath = System.IO.Path.Combine(AppConfigService.GetHistoryPath(), _currentMode, $"{_currentSessionId}.wav"),
                                Messages = Messages
                            };
                        }
                        
                        // Saved after every translation, passing the same record each time.
                        HistoryService.SaveRecord(_currentHistoryRecord);
                    }
                }

                // Runs for every text type unless the user has scrolled away from the bottom.
                if (!_isUserScrolling)
                    ChatScrollViewer.ScrollToBottom();
            });
        }

        /// <summary>
        /// Queues a toggle with a null sender and null args, which ToggleTranslation_Click treats
        /// as a forced stop. Does nothing when no session is running.
        /// </summary>
        public void ForceStop()
        {
            if (GlobalState.IsTranslating)
            {
                Application.Current.Dispatcher.InvokeAsync(() => { ToggleTranslation_Click(null, null); });
            }
        }

        /// <summary>
        /// Starts or stops a session. Checks on the start path return early, and the finally block
        /// still re-enables the controls according to GlobalState.IsTranslating. Native start and
        /// stop calls run on worker threads, and UI state is set before and after each await.
        /// </summary>
        private async void ToggleTranslation_Click(object sender, RoutedEventArgs e)
        {
            // This return happens before the flag is set, so it never clears the flag held by the
            // call already running.
            if (_isProcessingToggle) return;
            _isProcessingToggle = true;

            Button toggleBtn = sender as Button;
            bool shouldStart = !GlobalState.IsTranslating;
            try
            {
                // If triggered internally (sender is null and e is null), force stop.
                if (sender == null && e == null)
                {
                    // An internal call is always a stop, whatever the current state.
                    shouldStart = false;
                }

                if (shouldStart)
                {
                    // Checks run in this order: auth, network, remaining time, then the language
                    // pair. The first one that fails shows a message and ends the start.
                    if (!GlobalState.IsAuthSuccess)
                    {
                        var alert = new AlertDialogWindow(LanguageService.GetString("Msg_ErrorTitle"), LanguageService.GetString("Msg_NoDevice"), LanguageService.GetString("Msg_Confirm") ?? "确认");
                        alert.Owner = Window.GetWindow(this);
                        alert.ShowDialog();
                        return;
                    }

                    if (!NetworkInterface.GetIsNetworkAvailable())
                    {
                        MessageBox.Show(LanguageService.GetString("Msg_NetworkError"), LanguageService.GetString("Msg_ErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    long timeRest = PocNative_GetTimeRest();
                    // Zero or negative remaining time blocks the start.
                    if (timeRest <= 0)
                    {
                        MessageBox.Show(LanguageService.GetString("Msg_TimeExhausted"), LanguageService.GetString("Msg_WarningTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    if (MyLanguageCombo != null && OpponentLanguageCombo != null)
                    {
                        string from = MyLanguageCombo.SelectedValue as string;
                        string to = OpponentLanguageCombo.SelectedValue as string;

                        // Equal codes are rejected, including the case where both are null.
                        if (from == to)
                        {
                            MessageBox.Show(LanguageService.GetString("Msg_SameLanguage"), LanguageService.GetString("Msg_OperationTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }

                        if (!string.IsNullOrEmpty(from) && !string.IsNullOrEmpty(to))
                        {
                            PocNative_SetLanguage(from, to);
                        }
                    }
                }

                // Language and gender controls stay disabled through the awaits below, so they
                // cannot change mid-transition.
                if (toggleBtn != null) toggleBtn.IsEnabled = false;
                MyLanguageCombo.IsEnabled = false;
                OpponentLanguageCombo.IsEnabled = false;
                
                // Looked up by name and skipped when not found.
                var micCombo = this.FindName("MicGenderCombo") as ComboBox;
                if (micCombo != null) micCombo.IsEnabled = false;

                var oppCombo = this.FindName("OpponentGenderCombo") as ComboBox;
                if (oppCombo != null) oppCombo.IsEnabled = false;

                if (shouldStart)
                {
                    // Set before the worker starts, so SyncSettingsToNative inside it applies the
                    // live routing rather than the idle one.
                    GlobalState.IsTranslating = true;
                    Messages.Clear();
                    _currentSpkMessage = null;
                    _currentHistoryRecord = null;

                    _sessionStartTime = DateTime.Now;
                    SessionTimerText.Text = "00:00:00";
                    if (SessionDateText != null)
                    {
                        SessionDateText.Text = _sessionStartTime.ToString("yyyy-MM-dd HH:mm:ss");
                    }
                    _sessionTimer.Start();
                    _waveformTimer.Start();

                    // The session id comes from the start time to the second. It names the wav
                    // file here and later serves as the history record Id.
                    _currentSessionId = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                    string modeDir = System.IO.Path.Combine(AppConfigService.GetHistoryPath(), _currentMode);
                    // Creates the per-mode history folder on first use.
                    if (!Directory.Exists(modeDir)) Directory.CreateDirectory(modeDir);
                    string wavPath = System.IO.Path.Combine(modeDir, $"{_currentSessionId}.wav");

                    // Change image to translating_btn.png
                    ToggleBtnImage.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/Icons/translating_btn.png"));

                    // Native start calls run off the UI thread: recording first, then the mode,
                    // the settings and the engine. StartAudioEngine's result decides success.
                    bool success = await Task.Run(() =>
                    {
                        PocNative_StartRecord(wavPath, 1);
                        PocNative_SetCurrentMode(104);
                        SyncSettingsToNative();
                        return StartAudioEngine(104);
                    });

                    if (success)
                    {
                        // Routing and watermark are refreshed again once the engine reports it is
                        // running.
                        GlobalState.IsTranslating = true;
                        SyncSettingsToNative();
                        UpdateWatermark();
                    }
                    else
                    {
                        // A failed start stops recording, both timers and the button image, shows
                        // the driver alert, and finally clears the flag so the controls unlock.
                        await Task.Run(() => PocNative_StopRecord());
                        _sessionTimer.Stop();
                        _waveformTimer.Stop();
                        // Revert image to translate_btn.png
                        ToggleBtnImage.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/Icons/translate_btn.png"));
                        var alert = new AlertDialogWindow("提示", "驱动未加载，请重新拔插设备！", "确定");
                        alert.Owner = Window.GetWindow(this);
                        alert.ShowDialog();
                        GlobalState.IsTranslating = false;
                    }
                }
                else
                {
                    // Revert image to translate_btn.png before await
                    ToggleBtnImage.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/Icons/translate_btn.png"));

                    // Timers stop and the bars flatten before the native stop, so the UI shows the
                    // stop at once.
                    _sessionTimer.Stop();
                    _waveformTimer.Stop();
                    ResetWaveform();

                    // Native stop runs on a worker thread. The flag is cleared only afterwards, so
                    // the following sync applies idle routing with TTS off.
                    await Task.Run(() => { PocNative_StopRecord(); StopAudioEngine(); });
                    GlobalState.IsTranslating = false;
                    SyncSettingsToNative();
                    UpdateWatermark();
                }
            }
            catch (Exception ex)
            {
                // A start that throws is undone like a start that fails, so nothing looks live.
                if (shouldStart)
                {
                    _sessionTimer.Stop();
                    _waveformTimer.Stop();
                    ToggleBtnImage.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/Icons/translate_btn.png"));
                    GlobalState.IsTranslating = false;
                }
                // Msg_EngineFailed is used as a format string, with the exception message as its
                // only argument.
                MessageBox.Show(string.Format(LanguageService.GetString("Msg_EngineFailed"), ex.Message), LanguageService.GetString("Msg_ErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Controls are unlocked according to the actual result: a failed or stopped
                // session leaves them editable, and a running one keeps them locked.
                if (toggleBtn != null) toggleBtn.IsEnabled = true;
                bool isTranslating = GlobalState.IsTranslating;
                MyLanguageCombo.IsEnabled = !isTranslating;
                OpponentLanguageCombo.IsEnabled = !isTranslating;
                
                var micCombo = this.FindName("MicGenderCombo") as ComboBox;
                if (micCombo != null) micCombo.IsEnabled = !isTranslating;
                
                var oppCombo = this.FindName("OpponentGenderCombo") as ComboBox;
                if (oppCombo != null) oppCombo.IsEnabled = !isTranslating;

                // Cleared last, once every UI update for this toggle is done.
                _isProcessingToggle = false;
            }
        }

        /// <summary>
        /// Returns every bar to the resting height of 2 pixels, using the same drawH rule as the
        /// tick handler.
        /// </summary>
        private void ResetWaveform()
        {
            if (_waveBars != null)
            {
                double drawH = WaveformCanvas.Height - 4;
                if (drawH < 2) drawH = 2;
                foreach (var bar in _waveBars)
                {
                    var scaleTransform = bar.RenderTransform as ScaleTransform;
                    if (scaleTransform != null)
                    {
                        scaleTransform.ScaleY = 2.0 / drawH;
                    }
                }
            }
        }

        /// <summary>
        /// Native entry points use the Cdecl convention. Managed bool returns use the default
        /// 4-byte Win32 BOOL marshalling.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool StartAudioEngine(int mode);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void StopAudioEngine();

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr PocNative_GetWatermarkInfo();

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void RegisterTextCallback(OnTextCallback callback);

        /// <summary>
        /// Both language codes are marshalled as ANSI strings.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void PocNative_SetLanguage([MarshalAs(UnmanagedType.LPStr)] string langFrom, [MarshalAs(UnmanagedType.LPStr)] string langTo);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void PocNative_EnableTTS(bool enable);

        /// <summary>
        /// Gender has no MarshalAs, so it uses the DllImport default character set.
        /// </summary>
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
        /// [Out] copies the bytes native code writes back into the managed buffer.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void PocNative_GetAvailableLanguages([Out] byte[] outBuffer, int maxLen);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int PocNative_ScanAndGetDevType();

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void PocNative_SetCurrentMode(int mode);

        /// <summary>
        /// Remaining time is read as a 64-bit value, and ToggleTranslation_Click treats zero or
        /// less as used up.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern long PocNative_GetTimeRest();
    }
}

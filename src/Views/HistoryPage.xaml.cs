/*
 * Lets the user browse saved history records for one mode at a time, read and edit one record's
 * transcript, play its audio, and delete, search or summarize records. Choosing a mode fills
 * HistoryList. Selecting a record loads it into _currentRecord and CurrentMessages and opens its
 * audio in the shared MediaPlayer, which a 200 ms timer and the slider keep in step. The editing,
 * sharing, playback and detailed-recognition handlers all act on _currentRecord. Detailed
 * recognition converts the audio to MP3 with ffmpeg, uploads it over HTTP, parses speaker lines
 * from the reply and caches them as JSON beside the record. Summary buttons appear only while a
 * device serial number can be read from the native library.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Web.Script.Serialization;
using ZenvoVo.UI.Models;
using ZenvoVo.UI.Services;
using ZenvoVo.UI.ViewModels;
using System.Text.RegularExpressions;
using Xceed.Words.NET;
using Xceed.Document.NET;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;

namespace ZenvoVo.UI.Views
{
    public partial class HistoryPage : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Swapped into PlayIcon to show the player state: the play icon while stopped or paused,
        /// the stop icon while playing.
        /// </summary>
        private const string PlayIconPath = "pack://application:,,,/Assets/Icons/play2.png";
        private const string StopIconPath = "pack://application:,,,/Assets/Icons/stop_record.png";
        /// <summary>
        /// Target of the multipart POST in UploadAndGetDetailedRecognitionAsync.
        /// </summary>
        private const string DetailedRecognitionUrl = "http://203.0.113.10/vcbridge/api/v1/uploadFile";

        /// <summary>
        /// Record shown in the detail area. It is set by LoadRecordDetails and cleared when that
        /// record is deleted. Title editing, message saving, playback, sharing and detailed
        /// recognition all do nothing useful while it is null.
        /// </summary>
        private HistoryRecord _currentRecord;
        /// <summary>
        /// True from DragStarted to DragCompleted. While it is set, Timer_Tick leaves the slider
        /// alone so it does not pull the thumb back, and ValueChanged previews the thumb's time
        /// instead.
        /// </summary>
        private bool _isDraggingSlider;
        /// <summary>
        /// Set by Play_Click when playback starts. Pause, MediaEnded and ResetPlayerUI clear it.
        /// </summary>
        private bool _isPlaying;
        /// <summary>
        /// Backing field for IsManagementMode. The select-all and per-row checkbox handlers ignore
        /// events while it is false.
        /// </summary>
        private bool _isManagementMode;
        /// <summary>
        /// Created on the first keystroke in SearchBox and reused after that.
        /// </summary>
        private DispatcherTimer _searchDebounceTimer;

        /// <summary>
        /// Key of the selected mode, such as "CallMeeting". It stays empty until LoadModes selects
        /// the first entry, and LoadRecordDetails passes it to HistoryService.
        /// </summary>
        private string _currentMode = "";
        /// <summary>
        /// One player for the whole page. Each record load opens its audio file into this same
        /// instance.
        /// </summary>
        private MediaPlayer _mediaPlayer = new MediaPlayer();
        /// <summary>
        /// Polls the player every 200 ms while playing, so the slider and time label follow the
        /// playback position.
        /// </summary>
        private DispatcherTimer _timer = new DispatcherTimer();

        /// <summary>
        /// Returns a pointer to an ANSI serial-number string, or zero. In this class it is read
        /// through IsDeviceActuallyConnected.
        /// </summary>
        [DllImport("PocNative.dll", EntryPoint = "PocNative_GetDeviceSN", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr PocNative_GetDeviceSN();

        /// <summary>
        /// Bound to HistoryListBox in the constructor. Search works through the default collection
        /// view of this collection, not by removing items.
        /// </summary>
        public ObservableCollection<HistoryRecord> HistoryList { get; set; }

        /// <summary>
        /// Messages of _currentRecord shown in ChatItemsControl. Message_LostFocus writes this
        /// collection back to the record and saves it.
        /// </summary>
        public ObservableCollection<TranslationMessage> CurrentMessages { get; set; }

        /// <summary>
        /// Stays null until the first LoadDetailedRecognitionData call. That call creates it and
        /// makes it the ItemsSource of DetailedItemsControl.
        /// </summary>
        public ObservableCollection<DetailedRecordItem> DetailedMessages { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the notification for bindings. In this class only IsManagementMode calls it.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The setter notifies on every assignment, even when the value is unchanged.
        /// ManageBtn_Click turns the mode on and FinishManageBtn_Click turns it off.
        /// </summary>
        public bool IsManagementMode
        {
            get { return _isManagementMode; }
            set
            {
                _isManagementMode = value;
                OnPropertyChanged("IsManagementMode");
            }
        }

        /// <summary>
        /// DataContext is set to the page so bindings reach its own properties. The collections
        /// must exist before LoadModes runs, because selecting the first mode immediately starts
        /// LoadHistoryList, which clears HistoryList.
        /// </summary>
        public HistoryPage()
        {
            InitializeComponent();
            DataContext = this;

            HistoryList = new ObservableCollection<HistoryRecord>();
            CurrentMessages = new ObservableCollection<TranslationMessage>();
            HistoryListBox.ItemsSource = HistoryList;
            ChatItemsControl.ItemsSource = CurrentMessages;

            _mediaPlayer.MediaOpened += MediaPlayer_MediaOpened;
            _mediaPlayer.MediaEnded += MediaPlayer_MediaEnded;
            _mediaPlayer.MediaFailed += MediaPlayer_MediaFailed;

            _timer.Interval = TimeSpan.FromMilliseconds(200);
            _timer.Tick += Timer_Tick;

            // Leaving the page stops the audio and the position timer.
            Unloaded += (s, e) => ResetPlayerUI();

            if (HistoryListBox != null)
            {
                // The preview event fires before the list box changes its selection. That way,
                // playback stops before another record's audio is opened, and it also stops when
                // the user clicks the item that is already selected.
                HistoryListBox.PreviewMouseLeftButtonDown += (s, e) =>
                {
                    if (_isPlaying)
                    {
                        ResetPlayerUI();
                    }
                };
            }

            // Kept last: selecting index 0 inside LoadModes fires ModeComboBox_SelectionChanged
            // and loads the first mode's list.
            LoadModes();
        }

        /// <summary>
        /// Starts management mode with nothing selected, select-all unchecked and delete disabled.
        /// </summary>
        private void ManageBtn_Click(object sender, RoutedEventArgs e)
        {
            IsManagementMode = true;
            foreach (var record in HistoryList)
            {
                record.IsSelected = false;
            }

            // FindName returns null when no element has that name, so each of these steps is
            // simply skipped in that case.
            if (FindName("SelectAllCheckBox") is CheckBox selectAll)
            {
                selectAll.IsChecked = false;
            }

            if (FindName("DeleteSelectedBtn") is Button deleteBtn)
            {
                deleteBtn.IsEnabled = false;
            }
        }

        /// <summary>
        /// Leaves management mode and clears every row's selection flag.
        /// </summary>
        private void FinishManageBtn_Click(object sender, RoutedEventArgs e)
        {
            IsManagementMode = false;
            foreach (var record in HistoryList)
            {
                record.IsSelected = false;
            }
        }

        /// <summary>
        /// UpdateDeleteButtonState detaches this handler and SelectAll_Unchecked while it syncs the
        /// checkbox. Without that, its own IsChecked assignment would reselect or clear every row.
        /// </summary>
        private void SelectAll_Checked(object sender, RoutedEventArgs e)
        {
            if (!IsManagementMode) return;

            foreach (var record in HistoryList)
            {
                record.IsSelected = true;
            }
            UpdateDeleteButtonState();
        }

        private void SelectAll_Unchecked(object sender, RoutedEventArgs e)
        {
            if (!IsManagementMode) return;

            foreach (var record in HistoryList)
            {
                record.IsSelected = false;
            }
            UpdateDeleteButtonState();
        }

        /// <summary>
        /// Handles a row checkbox. Checking a row also loads that record into the detail area;
        /// unchecking leaves the detail area as it is.
        /// </summary>
        private void Item_CheckedChanged(object sender, RoutedEventArgs e)
        {
            if (!IsManagementMode) return;

            UpdateDeleteButtonState();

            if (sender is CheckBox checkBox && checkBox.IsChecked == true)
            {
                if (checkBox.DataContext is HistoryRecord record)
                {
                    LoadRecordDetails(record.Id);
                }
            }
        }

        /// <summary>
        /// Counts the device as connected only when the native call returns a non-zero pointer to a
        /// non-empty string. Any exception from the call, such as the library failing to load, is
        /// logged and gives false.
        /// </summary>
        private bool IsDeviceActuallyConnected()
        {
            try
            {
                IntPtr snPtr = PocNative_GetDeviceSN();
                if (snPtr != IntPtr.Zero)
                {
                    return !string.IsNullOrEmpty(Marshal.PtrToStringAnsi(snPtr));
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("IsDeviceActuallyConnected check failed: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Recounts the selected rows and rebuilds the action bar from that count. With 3 selected,
        /// the delete button is enabled and shows His_DeleteSelected with 3 filled in. With more
        /// than one selected, either the merge button (device connected) or the connect prompt
        /// shares the row with delete, which takes one column. With one or none, both are hidden
        /// and delete spans two columns.
        /// </summary>
        private void UpdateDeleteButtonState()
        {
            if (HistoryList == null) return;

            int selectedCount = 0;
            foreach (var record in HistoryList)
            {
                if (record.IsSelected)
                {
                    selectedCount++;
                }
            }

            var deleteBtn = FindName("DeleteSelectedBtn") as Button;
            if (deleteBtn != null)
            {
                deleteBtn.IsEnabled = selectedCount > 0;
                deleteBtn.Content = selectedCount > 0
                    ? string.Format(LanguageService.GetString("His_DeleteSelected"), selectedCount)
                    : LanguageService.GetString("His_DeleteSelectedEmpty");
            }

            var mergeBtn = FindName("MergeSummaryBtn") as Button;
            var mergePrompt = FindName("MergeSummaryPromptText") as TextBlock;
            if (mergeBtn != null)
            {
                if (selectedCount > 1)
                {
                    if (IsDeviceActuallyConnected())
                    {
                        mergeBtn.Visibility = Visibility.Visible;
                        if (mergePrompt != null)
                        {
                            mergePrompt.Visibility = Visibility.Collapsed;
                        }
                        if (deleteBtn != null)
                        {
                            Grid.SetColumnSpan(deleteBtn, 1);
                        }
                    }
                    else
                    {
                        mergeBtn.Visibility = Visibility.Collapsed;
                        if (mergePrompt != null)
                        {
                            mergePrompt.Visibility = Visibility.Visible;
                        }
                        if (deleteBtn != null)
                        {
                            Grid.SetColumnSpan(deleteBtn, 1);
                        }
                    }
                }
                else
                {
                    mergeBtn.Visibility = Visibility.Collapsed;
                    if (mergePrompt != null)
                    {
                        mergePrompt.Visibility = Visibility.Collapsed;
                    }
                    if (deleteBtn != null)
                    {
                        Grid.SetColumnSpan(deleteBtn, 2);
                    }
                }
            }

            if (FindName("SelectAllCheckBox") is CheckBox selectAll)
            {
                selectAll.Checked -= SelectAll_Checked;
                selectAll.Unchecked -= SelectAll_Unchecked;
                // Select-all appears checked only when every row is selected and at least one row
                // exists, so an empty list leaves it unchecked.
                selectAll.IsChecked = selectedCount == HistoryList.Count && selectedCount > 0;
                selectAll.Checked += SelectAll_Checked;
                selectAll.Unchecked += SelectAll_Unchecked;
            }
        }

        /// <summary>
        /// Selected rows are copied to a separate list first, because removing items from
        /// HistoryList while enumerating it would throw.
        /// </summary>
        private void DeleteSelectedBtn_Click(object sender, RoutedEventArgs e)
        {
            var toDelete = new List<HistoryRecord>();
            foreach (var record in HistoryList)
            {
                if (record.IsSelected)
                {
                    toDelete.Add(record);
                }
            }

            if (toDelete.Count == 0) return;

            // The localized text may contain a doubled backslash followed by n, or the XML newline
            // entity. Both become real line breaks before the count is inserted as {0}.
            string message = string.Format(
                LanguageService.GetString("His_ConfirmDelete").Replace("\\\\n", "\n").Replace("&#x0a;", "\n"),
                toDelete.Count);
            var dialog = new ConfirmDialogWindow(LanguageService.GetString("His_DeleteConfirmTitle"), message)
            {
                Owner = Window.GetWindow(this)
            };

            if (dialog.ShowDialog() == true)
            {
                // Each record leaves the visible list and is deleted from storage under its own
                // mode and id.
                foreach (var record in toDelete)
                {
                    HistoryList.Remove(record);
                    HistoryService.DeleteRecord(record.Mode, record.Id);
                }

                // If the record on display was deleted, the detail area is emptied and hidden,
                // playback is reset and the list selection is cleared.
                if (_currentRecord != null && toDelete.Any(item => item.Id == _currentRecord.Id))
                {
                    _currentRecord = null;
                    if (DetailTitleText != null)
                    {
                        DetailTitleText.Text = LanguageService.GetString("His_RecordDetail");
                    }
                    if (TimeCurrentText != null)
                    {
                        TimeCurrentText.Text = "00:00";
                    }
                    if (TimeTotalText != null)
                    {
                        TimeTotalText.Text = "00:00";
                    }
                    CurrentMessages.Clear();
                    DetailedMessages?.Clear();
                    ResetPlayerUI();
                    if (HistoryListBox != null)
                    {
                        HistoryListBox.SelectedItem = null;
                    }
                    if (DetailArea != null)
                    {
                        DetailArea.Visibility = Visibility.Hidden;
                    }
                }

                // If select-all was checked, unchecking it raises SelectAll_Unchecked, which
                // clears any remaining selections while management mode is on. The recount that
                // follows then rebuilds the buttons.
                if (FindName("SelectAllCheckBox") is CheckBox selectAll)
                {
                    selectAll.IsChecked = false;
                }
                UpdateDeleteButtonState();
            }
        }

        /// <summary>
        /// Assigns the displayed collection, which holds the message objects being edited, to the
        /// record and saves the whole record. A failed save is only logged.
        /// </summary>
        private void Message_LostFocus(object sender, RoutedEventArgs e)
        {
            if (_currentRecord == null) return;

            try
            {
                _currentRecord.Messages = CurrentMessages;
                HistoryService.SaveRecord(_currentRecord);
                Trace.WriteLine("[History] Message edited and saved to disk.");
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[History] Failed to save edited message: " + ex.Message);
            }
        }

        /// <summary>
        /// Duration is known only after the media opens. The slider maximum becomes the length in
        /// seconds, so slider value and position use the same unit. For example, a 95.5 s file
        /// gives a maximum of 95.5.
        /// </summary>
        private void MediaPlayer_MediaOpened(object sender, EventArgs e)
        {
            if (_mediaPlayer.NaturalDuration.HasTimeSpan)
            {
                AudioSlider.Maximum = _mediaPlayer.NaturalDuration.TimeSpan.TotalSeconds;
                AudioSlider.IsEnabled = true;
                UpdateTimeText();
            }
        }

        /// <summary>
        /// Stop rewinds the player, so the slider, label and icon return to the start state while
        /// the media stays available to play again.
        /// </summary>
        private void MediaPlayer_MediaEnded(object sender, EventArgs e)
        {
            _mediaPlayer.Stop();
            _timer.Stop();
            AudioSlider.Value = 0;
            _isPlaying = false;
            PlayIcon.Source = new BitmapImage(new Uri(PlayIconPath));
            UpdateTimeText();
        }

        /// <summary>
        /// Reports the player's error message, then returns the controls to the stopped state.
        /// </summary>
        private void MediaPlayer_MediaFailed(object sender, ExceptionEventArgs e)
        {
            MessageBox.Show(
                string.Format(LanguageService.GetString("His_PlayFailed"), e.ErrorException.Message),
                LanguageService.GetString("Msg_ErrorTitle"),
                MessageBoxButton.OK, MessageBoxImage.Error);
            ResetPlayerUI();
        }

        /// <summary>
        /// Copies the player position into the slider and label, unless the user is holding the
        /// thumb.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            if (!_isDraggingSlider)
            {
                AudioSlider.Value = _mediaPlayer.Position.TotalSeconds;
                UpdateTimeText();
            }
        }

        /// <summary>
        /// A position argument overrides the player position; the slider drag uses it to show the
        /// thumb's time. Hours are added to both labels once the total length is an hour or more,
        /// so both labels keep the same format.
        /// </summary>
        private void UpdateTimeText(TimeSpan? position = null)
        {
            bool showHours = _mediaPlayer.NaturalDuration.HasTimeSpan && _mediaPlayer.NaturalDuration.TimeSpan.TotalHours >= 1;
            string current = FormatTimeSpan(position ?? _mediaPlayer.Position, showHours);
            string total = _mediaPlayer.NaturalDuration.HasTimeSpan
                ? FormatTimeSpan(_mediaPlayer.NaturalDuration.TimeSpan, showHours)
                : "00:00";

            if (TimeCurrentText != null)
            {
                TimeCurrentText.Text = current;
            }
            if (TimeTotalText != null)
            {
                TimeTotalText.Text = total;
            }
        }

        /// <summary>
        /// With hours, 3725 s gives "01:02:05". Without hours only the Minutes component is shown,
        /// which wraps at 60. UpdateTimeText switches hours on whenever the total reaches an hour,
        /// so positions within the file never need that wrap.
        /// </summary>
        private string FormatTimeSpan(TimeSpan ts, bool showHours)
        {
            if (showHours)
            {
                return string.Format("{0:00}:{1:00}:{2:00}", (int)ts.TotalHours, ts.Minutes, ts.Seconds);
            }
            return string.Format("{0:00}:{1:00}", ts.Minutes, ts.Seconds);
        }

        /// <summary>
        /// Stops the timer and player and returns every control to the idle state. The slider stays
        /// disabled until the next MediaOpened.
        /// </summary>
        private void ResetPlayerUI()
        {
            _timer.Stop();
            _mediaPlayer.Stop();
            AudioSlider.Value = 0;
            AudioSlider.IsEnabled = false;
            _isPlaying = false;
            if (PlayIcon != null)
            {
                PlayIcon.Source = new BitmapImage(new Uri(PlayIconPath));
            }
            if (TimeCurrentText != null)
            {
                TimeCurrentText.Text = "00:00";
            }
            if (TimeTotalText != null)
            {
                TimeTotalText.Text = "00:00";
            }
        }

        /// <summary>
        /// Keys are the mode names passed to HistoryService, and values are the localized labels.
        /// ModeComboBox_SelectionChanged only acts when SelectedValue comes through as a string
        /// key.
        /// </summary>
        private void LoadModes()
        {
            var modes = new Dictionary<string, string>
            {
                { "CallMeeting", LanguageService.GetString("Nav_CallMeeting") },
                { "MeetingRecord", LanguageService.GetString("Nav_MeetingRecord") },
                { "LiveStream", LanguageService.GetString("Nav_LiveStream") },
                { "MovieTranslation", LanguageService.GetString("Nav_MovieTranslation") },
                { "ListenTran", LanguageService.GetString("Nav_ListenTran") }
            };

            ModeComboBox.ItemsSource = modes;
            if (ModeComboBox.Items.Count > 0)
            {
                // This assignment raises SelectionChanged, which loads the list for the first
                // mode.
                ModeComboBox.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Remembers the chosen mode and reloads the list for it. A non-string selection is
        /// ignored.
        /// </summary>
        private void ModeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ModeComboBox.SelectedValue is string mode)
            {
                _currentMode = mode;
                LoadHistoryList(_currentMode);
            }
        }

        /// <summary>
        /// Fills the list right away, with each record's search text set to its title and time, so
        /// those can be searched at once. The detail area is hidden and the search box cleared. A
        /// background pass then fetches each record's full content and appends it to the search
        /// text.
        /// </summary>
        private async void LoadHistoryList(string mode)
        {
            HistoryList.Clear();
            var records = await HistoryService.GetHistoryListAsync(mode);
            foreach (var record in records)
            {
                record.SearchContent = record.Title + "\n" + record.FormattedTime;
                HistoryList.Add(record);
            }

            DetailArea.Visibility = Visibility.Hidden;
            if (SearchBox != null)
            {
                SearchBox.Text = "";
            }

            // The full-content pass only writes SearchContent. The list picks up the new text
            // through the filter refresh dispatched below.
            Task.Run(async () =>
            {
                foreach (var record in records)
                {
                    string content = await HistoryService.GetSearchContentAsync(mode, record.Id);
                    record.SearchContent = record.Title + "\n" + record.FormattedTime + "\n" + content;
                }

                // The refresh goes back through the dispatcher and runs only when a filter is
                // active. With an empty search box, every record shows anyway.
                Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    var view = CollectionViewSource.GetDefaultView(HistoryList);
                    if (view != null && !string.IsNullOrEmpty(SearchBox.Text))
                    {
                        view.Refresh();
                    }
                });
            });
        }

        /// <summary>
        /// Each keystroke restarts a 300 ms timer, so typing "abc" quickly runs the filter once,
        /// 300 ms after the last key. The clear button and placeholder switch with whether the box
        /// is empty.
        /// </summary>
        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                ClearSearchBtn.Visibility = string.IsNullOrEmpty(textBox.Text) ? Visibility.Collapsed : Visibility.Visible;
                SearchPlaceholder.Visibility = string.IsNullOrEmpty(textBox.Text) ? Visibility.Visible : Visibility.Collapsed;

                if (_searchDebounceTimer == null)
                {
                    _searchDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
                    _searchDebounceTimer.Tick += SearchDebounceTimer_Tick;
                }
                _searchDebounceTimer.Stop();
                _searchDebounceTimer.Start();
            }
        }

        /// <summary>
        /// The timer stops itself, so it fires once per pause in typing. The filter keeps the
        /// trimmed text: empty text shows every record, otherwise a record stays visible when its
        /// SearchContent contains the text, ignoring case.
        /// </summary>
        private void SearchDebounceTimer_Tick(object sender, EventArgs e)
        {
            _searchDebounceTimer?.Stop();

            string searchText = SearchBox.Text.Trim();
            ICollectionView view = CollectionViewSource.GetDefaultView(HistoryListBox.ItemsSource);
            if (view != null)
            {
                view.Filter = item =>
                {
                    var record = item as HistoryRecord;
                    if (record == null) return false;
                    if (string.IsNullOrEmpty(searchText)) return true;
                    return (record.SearchContent ?? "").IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0;
                };
                view.Refresh();
            }
        }

        /// <summary>
        /// Clearing the text raises TextChanged, which schedules a filter pass with empty text and
        /// so shows every record.
        /// </summary>
        private void ClearSearchBtn_Click(object sender, RoutedEventArgs e)
        {
            SearchBox.Text = "";
        }

        /// <summary>
        /// A null selection, as after a deletion, loads nothing.
        /// </summary>
        private void HistoryListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (HistoryListBox.SelectedItem is HistoryRecord record)
            {
                LoadRecordDetails(record.Id);
            }
        }

        /// <summary>
        /// Stops the old audio and switches back to the chat view before the load. On success it
        /// sets _currentRecord, the title, the messages and the summary controls, then opens the
        /// audio. When nothing is returned, a warning is shown and the detail area is hidden.
        /// </summary>
        private async Task LoadRecordDetails(string recordId)
        {
            ResetPlayerUI();
            if (ChatScrollViewer != null)
            {
                ChatScrollViewer.Visibility = Visibility.Visible;
            }
            if (DetailedRecognitionViewer != null)
            {
                DetailedRecognitionViewer.Visibility = Visibility.Collapsed;
            }

            var record = await HistoryService.LoadRecordDetailsAsync(_currentMode, recordId);
            if (record != null)
            {
                _currentRecord = record;
                DetailTitleText.Text = record.Title;
                DetailTitleText.Visibility = Visibility.Visible;
                DetailTitleEdit.Visibility = Visibility.Collapsed;
                EditTitleBtn.Visibility = Visibility.Visible;

                CurrentMessages.Clear();
                foreach (var message in record.Messages)
                {
                    CurrentMessages.Add(message);
                }
                DetailArea.Visibility = Visibility.Visible;

                if (AisummaryBtn != null)
                {
                    // The single-record summary button is shown only while a device serial can be
                    // read; otherwise the device prompt is shown in its place.
                    bool connected = IsDeviceActuallyConnected();
                    AisummaryBtn.Visibility = connected ? Visibility.Visible : Visibility.Collapsed;
                    if (FindName("DevicePromptText") is TextBlock devicePrompt)
                    {
                        devicePrompt.Visibility = connected ? Visibility.Collapsed : Visibility.Visible;
                    }
                }

                // Opening is asynchronous: the slider is enabled later by MediaOpened, or
                // MediaFailed reports the error. A missing file leaves the player without new
                // media.
                if (!string.IsNullOrEmpty(record.AudioFilePath) && File.Exists(record.AudioFilePath))
                {
                    try
                    {
                        _mediaPlayer.Open(new Uri(record.AudioFilePath));
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine(string.Format("无法打开音频文件: {0}", ex.Message));
                    }
                }
            }
            else
            {
                MessageBox.Show(
                    LanguageService.GetString("His_LoadFailed"),
                    LanguageService.GetString("Msg_OperationTitle"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                DetailArea.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Swaps the title text for an edit box holding the current title, focused and fully
        /// selected.
        /// </summary>
        private void EditTitle_Click(object sender, RoutedEventArgs e)
        {
            if (_currentRecord == null) return;

            DetailTitleText.Visibility = Visibility.Collapsed;
            EditTitleBtn.Visibility = Visibility.Collapsed;
            DetailTitleEdit.Visibility = Visibility.Visible;
            DetailTitleEdit.Text = _currentRecord.Title;
            DetailTitleEdit.Focus();
            DetailTitleEdit.SelectAll();
        }

        private void TitleEdit_LostFocus(object sender, RoutedEventArgs e)
        {
            SaveTitle();
        }

        /// <summary>
        /// Return saves the title. Escape hides the box without touching the record.
        /// </summary>
        private void TitleEdit_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                SaveTitle();
                return;
            }
            if (e.Key == Key.Escape)
            {
                DetailTitleEdit.Visibility = Visibility.Collapsed;
                DetailTitleText.Visibility = Visibility.Visible;
                EditTitleBtn.Visibility = Visibility.Visible;
            }
        }

        private void SaveTitle()
        {
            // The visibility check stops a second save. Return or Escape has already hidden the
            // box when LostFocus fires, so an Escape edit is discarded rather than saved on focus
            // loss.
            if (_currentRecord == null || DetailTitleEdit.Visibility != Visibility.Visible) return;

            // Only a non-empty, changed, trimmed title is stored; for example "  Weekly  " becomes
            // "Weekly". Blank or unchanged input just closes the editor.
            string newTitle = DetailTitleEdit.Text.Trim();
            if (!string.IsNullOrEmpty(newTitle) && newTitle != _currentRecord.Title)
            {
                string oldTitle = _currentRecord.Title;
                _currentRecord.Title = newTitle;
                ActionLogger.Log("Rename", "History", string.Format("ID: {0}, Old: {1}, New: {2}", _currentRecord.Id, oldTitle, newTitle));
                HistoryService.SaveRecord(_currentRecord);

                // The list entry is found by Id rather than by reference, since _currentRecord
                // comes from a separate detail load.
                var listItem = HistoryList.FirstOrDefault(r => r.Id == _currentRecord.Id);
                if (listItem != null)
                {
                    listItem.Title = newTitle;
                }
                DetailTitleText.Text = newTitle;
            }

            DetailTitleEdit.Visibility = Visibility.Collapsed;
            DetailTitleText.Visibility = Visibility.Visible;
            EditTitleBtn.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// If the cache file {Id}_data_2.json already exists in the mode's history folder, the
        /// button only toggles between the chat view and the detailed view. Otherwise it needs the
        /// audio file and a confirmation. It then converts the audio to MP3, uploads it with the
        /// device serial, and checks that the reply has code 200 and data. The parsed speaker lines
        /// are cached and shown. Every return inside the try still runs the finally block, so the
        /// overlay always closes.
        /// </summary>
        private async void DetailedRecognition_Click(object sender, RoutedEventArgs e)
        {
            if (_currentRecord == null)
            {
                MessageBox.Show(
                    LanguageService.GetString("Msg_SelectHistory"),
                    LanguageService.GetString("Msg_OperationTitle"),
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            string modeFolder = Path.Combine(AppConfigService.GetHistoryPath(), _currentRecord.Mode);
            string detailedJsonPath = Path.Combine(modeFolder, string.Format("{0}_data_2.json", _currentRecord.Id));

            if (File.Exists(detailedJsonPath))
            {
                if (ChatScrollViewer.Visibility == Visibility.Visible)
                {
                    ChatScrollViewer.Visibility = Visibility.Collapsed;
                    DetailedRecognitionViewer.Visibility = Visibility.Visible;
                    LoadDetailedRecognitionData(detailedJsonPath);
                }
                else
                {
                    ChatScrollViewer.Visibility = Visibility.Visible;
                    DetailedRecognitionViewer.Visibility = Visibility.Collapsed;
                }
                return;
            }

            if (string.IsNullOrEmpty(_currentRecord.AudioFilePath) || !File.Exists(_currentRecord.AudioFilePath))
            {
                MessageBox.Show(
                    LanguageService.GetString("His_NoAudioFound"),
                    LanguageService.GetString("Msg_OperationTitle"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (MessageBox.Show(
                    LanguageService.GetString("His_DetailedConfirm"),
                    LanguageService.GetString("Msg_OperationTitle"),
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            LoadingOverlay.Visibility = Visibility.Visible;
            try
            {
                string wavPath = _currentRecord.AudioFilePath;
                string directory = Path.GetDirectoryName(wavPath);
                string baseName = Path.GetFileNameWithoutExtension(wavPath);
                // The MP3 is written beside the source audio, for example "meeting.wav" gives
                // "meeting_2.mp3".
                string mp3Path = Path.Combine(directory, baseName + "_2.mp3");

                // ffmpeg blocks until it exits, so it runs on a pool thread while the overlay
                // stays up.
                bool converted = await Task.Run(() => ConvertWavToMp3(wavPath, mp3Path));
                if (!converted || !File.Exists(mp3Path))
                {
                    MessageBox.Show(
                        LanguageService.GetString("His_ConvertFailed"),
                        LanguageService.GetString("Msg_ErrorTitle"),
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                string sn = GlobalState.DeviceSn;
                if (string.IsNullOrEmpty(sn))
                {
                    // An empty serial is replaced with a placeholder so the SN form field is never
                    // empty.
                    sn = "UNKNOWN_SN";
                }

                string response = await UploadAndGetDetailedRecognitionAsync(mp3Path, sn);
                // A null reply means a non-success HTTP status. Exceptions such as the request
                // timing out go to the outer catch instead.
                if (string.IsNullOrEmpty(response))
                {
                    MessageBox.Show(
                        LanguageService.GetString("His_NetworkTimeout"),
                        LanguageService.GetString("Msg_ErrorTitle"),
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                var serializer = new JavaScriptSerializer();
                Dictionary<string, object> result = null;
                try
                {
                    result = serializer.Deserialize<Dictionary<string, object>>(response);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(
                        string.Format(LanguageService.GetString("His_JsonFormatError"), ex.Message),
                        LanguageService.GetString("Msg_ErrorTitle"),
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                if (result == null || !result.ContainsKey("code"))
                {
                    MessageBox.Show(
                        LanguageService.GetString("His_StatusParseError"),
                        LanguageService.GetString("Msg_ErrorTitle"),
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Convert.ToInt32 accepts the code either as a number or as a numeric string such
                // as "200". A non-numeric code throws and is handled by the outer catch.
                if (Convert.ToInt32(result["code"]) != 200)
                {
                    string errorMsg = result.ContainsKey("msg") ? result["msg"].ToString() : "未知错误";
                    MessageBox.Show(
                        string.Format(LanguageService.GetString("His_DetailedFailed"), errorMsg),
                        LanguageService.GetString("Msg_OperationTitle"),
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (!result.ContainsKey("data") || result["data"] == null)
                {
                    MessageBox.Show(
                        LanguageService.GetString("His_NoDataReturned"),
                        LanguageService.GetString("Msg_ErrorTitle"),
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // The data value is turned into text and split into speaker lines. If no line
                // matches, nothing is cached.
                string dataText = result["data"].ToString();
                var items = ParseDetailedRecognitionText(dataText);
                if (items.Count == 0)
                {
                    MessageBox.Show(
                        LanguageService.GetString("His_ParseResultFailed"),
                        LanguageService.GetString("Msg_ErrorTitle"),
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // The cache is written only after at least one item parsed, so the next click
                // takes the toggle path above.
                string json = serializer.Serialize(items);
                File.WriteAllText(detailedJsonPath, json, Encoding.UTF8);

                ChatScrollViewer.Visibility = Visibility.Collapsed;
                DetailedRecognitionViewer.Visibility = Visibility.Visible;
                LoadDetailedRecognitionData(detailedJsonPath);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    string.Format(LanguageService.GetString("His_DetailedProcessError"), ex.Message),
                    LanguageService.GetString("Msg_ErrorTitle"),
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                LoadingOverlay.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Prefers an ffmpeg.exe in the application folder and otherwise runs "ffmpeg" from the
        /// search path. The arguments overwrite the output, downmix to one channel and encode with
        /// libmp3lame at quality 4. Success means exit code 0. A launch failure, such as no
        /// executable found, is logged and returns false.
        /// </summary>
        private bool ConvertWavToMp3(string inputPath, string outputPath)
        {
            string ffmpegPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ffmpeg.exe");
            if (!File.Exists(ffmpegPath))
            {
                ffmpegPath = "ffmpeg";
            }

            try
            {
                if (File.Exists(outputPath))
                {
                    File.Delete(outputPath);
                }

                var startInfo = new ProcessStartInfo
                {
                    FileName = ffmpegPath,
                    Arguments = string.Format("-y -i \"{0}\" -ac 1 -codec:a libmp3lame -qscale:a 4 \"{1}\"", inputPath, outputPath),
                    CreateNoWindow = true,
                    UseShellExecute = false
                };

                using (var process = Process.Start(startInfo))
                {
                    process.WaitForExit();
                    return process.ExitCode == 0;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(string.Format("ConvertWavToMp3 Error: {0}", ex.Message));
                return false;
            }
        }

        /// <summary>
        /// Posts the file as the "data" part, with its file name, and the serial as the "SN" part,
        /// allowing up to 10 minutes. A success status returns the body text; any other status
        /// returns null. Disposing the multipart content also disposes its parts, which closes the
        /// file stream.
        /// </summary>
        private async Task<string> UploadAndGetDetailedRecognitionAsync(string filePath, string sn)
        {
            using (var client = new HttpClient())
            {
                client.Timeout = TimeSpan.FromMinutes(10);
                using (var content = new MultipartFormDataContent())
                {
                    var fileContent = new StreamContent(new FileStream(filePath, FileMode.Open, FileAccess.Read));
                    content.Add(fileContent, "data", Path.GetFileName(filePath));

                    var snContent = new StringContent(sn);
                    content.Add(snContent, "SN");

                    var response = await client.PostAsync(DetailedRecognitionUrl, content);
                    if (response.IsSuccessStatusCode)
                    {
                        return await response.Content.ReadAsStringAsync();
                    }
                    return null;
                }
            }
        }

        private List<DetailedRecordItem> ParseDetailedRecognitionText(string text)
        {
            var items = new List<DetailedRecordItem>();
            if (string.IsNullOrEmpty(text)) return items;

            // Each line that starts with "Speaker" in any case, then whitespace, becomes one item.
            // The lazy group ends at the first colon. So "Speaker 2: at 10:30" gives speaker
            // "Speaker 2" and content "at 10:30". Lines without that prefix are dropped, and
            // "Speaker1: hi" is dropped because at least one whitespace character is required.
            var regex = new Regex("^(Speaker\\s+.*?):\\s*(.*)$", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            foreach (Match match in regex.Matches(text))
            {
                items.Add(new DetailedRecordItem
                {
                    Speaker = match.Groups[1].Value.Trim(),
                    Content = match.Groups[2].Value.Trim()
                });
            }
            return items;
        }

        /// <summary>
        /// Reloads the cached items into DetailedMessages. The collection is created and bound only
        /// once, so later loads just replace its contents. A read or parse error is logged and the
        /// view keeps whatever it already held.
        /// </summary>
        private void LoadDetailedRecognitionData(string jsonPath)
        {
            try
            {
                string json = File.ReadAllText(jsonPath, Encoding.UTF8);
                var serializer = new JavaScriptSerializer();
                var items = serializer.Deserialize<List<DetailedRecordItem>>(json);

                if (DetailedMessages == null)
                {
                    DetailedMessages = new ObservableCollection<DetailedRecordItem>();
                }
                DetailedMessages.Clear();

                if (items != null)
                {
                    foreach (var item in items)
                    {
                        DetailedMessages.Add(item);
                    }
                }

                if (DetailedItemsControl.ItemsSource == null)
                {
                    DetailedItemsControl.ItemsSource = DetailedMessages;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Failed to load detailed JSON: " + ex.Message);
            }
        }

        /// <summary>
        /// Opens the summary setup for the displayed record alone. Confirming the dialog switches
        /// the main window to the summary center.
        /// </summary>
        private void Aisummary_Click(object sender, RoutedEventArgs e)
        {
            if (_currentRecord == null) return;

            var configWindow = new SummaryConfigWindow(new List<HistoryRecord> { _currentRecord });
            configWindow.Owner = Window.GetWindow(this);
            if (configWindow.ShowDialog() == true)
            {
                NavigateToSummaryCenter();
            }
        }

        /// <summary>
        /// Sends every selected row, not just the displayed one, to the summary setup. With no rows
        /// selected, the user is told to select first.
        /// </summary>
        private void MergeSummaryBtn_Click(object sender, RoutedEventArgs e)
        {
            var selected = HistoryList.Where(r => r.IsSelected).ToList();
            if (selected.Count == 0)
            {
                MessageBox.Show(
                    LanguageService.GetString("His_SelectMergeItems"),
                    LanguageService.GetString("Msg_OperationTitle"),
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var configWindow = new SummaryConfigWindow(selected) { Owner = Window.GetWindow(this) };
            if (configWindow.ShowDialog() == true)
            {
                NavigateToSummaryCenter();
            }
        }

        /// <summary>
        /// Runs the main view model's navigation command and checks the summary menu button, so the
        /// view and the menu highlight agree. Nothing happens unless the main window is a
        /// MainWindow.
        /// </summary>
        private void NavigateToSummaryCenter()
        {
            if (Application.Current.MainWindow is MainWindow mainWindow)
            {
                if (mainWindow.DataContext is MainWindowViewModel viewModel)
                {
                    viewModel.NavigateCommand.Execute("SummaryCenter");
                }
                if (mainWindow.SummaryMenuBtn != null)
                {
                    mainWindow.SummaryMenuBtn.IsChecked = true;
                }
            }
        }

        /// <summary>
        /// Reloads the record through HistoryService, so the export window gets the stored copy. A
        /// record without messages is refused.
        /// </summary>
        private async void Share_Click(object sender, RoutedEventArgs e)
        {
            if (_currentRecord == null)
            {
                MessageBox.Show(
                    LanguageService.GetString("Msg_SelectHistory"),
                    LanguageService.GetString("Msg_OperationTitle"),
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var record = await HistoryService.LoadRecordDetailsAsync(_currentRecord.Mode, _currentRecord.Id);
            if (record == null || record.Messages == null || record.Messages.Count == 0)
            {
                MessageBox.Show(
                    LanguageService.GetString("His_NoExportContent"),
                    LanguageService.GetString("Msg_OperationTitle"),
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            new HistoryExportWindow(record) { Owner = Window.GetWindow(this) }.ShowDialog();
        }

        /// <summary>
        /// Needs a displayed record with an existing audio file. It toggles between playing and
        /// pausing. Pause keeps the position, so the next press resumes from the same point. The
        /// timer starts and stops together with the player.
        /// </summary>
        private void Play_Click(object sender, RoutedEventArgs e)
        {
            if (_currentRecord == null || string.IsNullOrEmpty(_currentRecord.AudioFilePath) || !File.Exists(_currentRecord.AudioFilePath))
            {
                MessageBox.Show(
                    LanguageService.GetString("His_NoAudioFound"),
                    LanguageService.GetString("Msg_OperationTitle"),
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (!_isPlaying)
            {
                _mediaPlayer.Play();
                _timer.Start();
                _isPlaying = true;
                PlayIcon.Source = new BitmapImage(new Uri(StopIconPath));
                return;
            }

            _mediaPlayer.Pause();
            _timer.Stop();
            _isPlaying = false;
            PlayIcon.Source = new BitmapImage(new Uri(PlayIconPath));
        }

        private void AudioSlider_DragStarted(object sender, DragStartedEventArgs e)
        {
            // Stops Timer_Tick from moving the thumb while the user holds it.
            _isDraggingSlider = true;
        }

        /// <summary>
        /// Seeks once, when the drag ends, to the second the thumb was released at, then refreshes
        /// both time labels.
        /// </summary>
        private void AudioSlider_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            _isDraggingSlider = false;
            _mediaPlayer.Position = TimeSpan.FromSeconds(AudioSlider.Value);
            UpdateTimeText();
        }

        /// <summary>
        /// Value changes that come from Timer_Tick are ignored here, because Timer_Tick updates the
        /// label itself.
        /// </summary>
        private void AudioSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isDraggingSlider)
            {
                // While dragging, the label follows the thumb, not the player.
                UpdateTimeText(TimeSpan.FromSeconds(e.NewValue));
            }
        }
    }
}

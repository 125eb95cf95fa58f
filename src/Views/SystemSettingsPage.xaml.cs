/*
 * Handles application preferences (auto-start, language, history folder) and a firmware upgrade
 * pipeline for a device reached over USB HID and Bluetooth. A 3-second timer does two jobs: it
 * records the identity of any connected HID device to a file, and it scans Bluetooth for devices
 * already in recovery mode. The automatic and recovery flows work out the device identity, post it
 * to an OTA server, and download the firmware link it returns to the temp folder. They then fill
 * the file box and device combo and chain into StartUpgradeBtn_Click with a null sender. During a
 * transfer, a one-second watchdog reads byte counters written by the progress callback and cancels
 * the transfer after sustained low speed. On the first such abort it retries the automatic flow,
 * and on the second it gives up. The _isUpgrading flag is shared across these paths so that only
 * one flow runs at a time.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Runtime.InteropServices;
using System.Windows.Documents;
using System.Windows.Navigation;
using ZenvoVo.UI.Models;
using ZenvoVo.UI.Services;
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Windows.Markup;

namespace ZenvoVo.UI.Views;

/// <summary>
/// SystemSettingsPage.xaml 的交互逻辑
/// </summary>
public partial class SystemSettingsPage : UserControl
{
    /// <summary>
    /// Native export that writes a text description of the active USB device into the caller's
    /// buffer, up to maxLen characters. The ANSI charset and Cdecl convention must match the
    /// export. The only caller parses this text for VID=, PID= and FW= keys.
    /// </summary>
    [DllImport("PocNative.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, EntryPoint = "PocNative_GetUsbInfo")]
    private static extern void PocNative_GetUsbInfo(System.Text.StringBuilder outBuffer, int maxLen);

    /// <summary>
    /// The single persisted record of the last seen device identity. SaveLastDeviceInfo writes it
    /// and LoadLastDeviceInfo reads it back when no USB device is present. It sits under the
    /// roaming AppData folder, so it outlives the process.
    /// </summary>
    private static readonly string LastDeviceInfoPath = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "ZenvoVo",
        "last_device_info.txt");

    /// <summary>
    /// Fires every 3 seconds while the page is loaded, driving both the device record refresh and
    /// the Bluetooth recovery check. Unloaded nulls it, which turns the null-conditional Stop/Start
    /// calls in CheckRecoveryModeAsync into no-ops afterwards.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _deviceCheckTimer;
    /// <summary>
    /// True while any upgrade flow or transfer runs. It blocks a second automatic flow and
    /// suppresses recovery scans. Chaining flows hand it over to StartUpgradeBtn_Click instead of
    /// clearing it themselves.
    /// </summary>
    private bool _isUpgrading = false;

    /// <summary>
    /// These winmm calls set the system timer resolution. Each timeBeginPeriod must be matched by a
    /// timeEndPeriod with the same value, which StartUpgradeBtn_Click does in its finally block.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("winmm.dll", EntryPoint = "timeBeginPeriod", SetLastError = true)]
    private static extern uint TimeBeginPeriod(uint uPeriod);
    [System.Runtime.InteropServices.DllImport("winmm.dll", EntryPoint = "timeEndPeriod", SetLastError = true)]
    private static extern uint TimeEndPeriod(uint uPeriod);

    /// <summary>
    /// Per-transfer one-second throughput sampler. StartUpgradeBtn_Click creates it and
    /// StopSpeedWatchdog discards it.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _speedWatchdogTimer;
    /// <summary>
    /// Byte total seen at the previous watchdog tick; its difference to _currentSentBytesCount is
    /// what moved during the last second.
    /// </summary>
    private long _lastSentBytesCount = 0;
    /// <summary>
    /// Latest sent-byte total, written by the transfer's progress callback and read by each
    /// watchdog tick.
    /// </summary>
    private long _currentSentBytesCount = 0;
    /// <summary>
    /// Number of consecutive watchdog ticks below 10 KB/s. Reaching 10 aborts the transfer, and any
    /// faster tick resets it to zero.
    /// </summary>
    private int _lowSpeedSecondsCount = 0;
    /// <summary>
    /// Lets the watchdog cancel the running SendFileAsync. It is disposed and nulled as soon as the
    /// transfer returns, and again in the finally block.
    /// </summary>
    private System.Threading.CancellationTokenSource? _upgradeCts;
    /// <summary>
    /// Counts watchdog aborts across automatic retries. A new transfer does not reset it; only a
    /// successful transfer does, or the second abort when it stops retrying.
    /// </summary>
    private int _consecutiveLowSpeedFailures = 0;

    /// <summary>
    /// Prevents overlapping recovery scans, because timer ticks keep arriving while an async scan
    /// is still awaited.
    /// </summary>
    private bool _isCheckingRecovery;
    /// <summary>
    /// Start time of the last recovery scan. It can be set into the future to lengthen the pause
    /// after the user declines a recovery prompt.
    /// </summary>
    private DateTime _lastRecoveryCheckTime = DateTime.MinValue;

    public SystemSettingsPage()
    {
        InitializeComponent();
        // LoadSettings writes to named controls, so it must run after InitializeComponent has
        // created them.
        LoadSettings();
        
        // The upgrade card and its sub-grids start hidden. Only the automatic or recovery flow
        // shows the card, and StartUpgradeBtn_Click hides it again whenever a transfer ends.
        if (BluetoothUpgradeCard != null)
        {
            BluetoothUpgradeCard.Visibility = Visibility.Collapsed;
        }
        if (SelectBtDeviceGrid != null)
            SelectBtDeviceGrid.Visibility = Visibility.Collapsed;
        if (SelectFwFileGrid != null)
            SelectFwFileGrid.Visibility = Visibility.Collapsed;
        if (StartUpgradeActionGrid != null)
            StartUpgradeActionGrid.Visibility = Visibility.Collapsed;

        // Both handlers share this timer and run in subscription order: the device record is
        // refreshed first, then the recovery check runs, which throttles itself to one scan per 15
        // seconds.
        _deviceCheckTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _deviceCheckTimer.Tick += DeviceCheckTimer_Tick;
        // CheckRecoveryModeAsync is async void, so the tick does not wait for its Bluetooth scan.
        // Overlap is handled by _isCheckingRecovery instead.
        _deviceCheckTimer.Tick += (s, e) => CheckRecoveryModeAsync();
        _deviceCheckTimer.Start();
    }

    private void SystemSettingsPage_Unloaded(object sender, RoutedEventArgs e)
    {
        if (_deviceCheckTimer != null)
        {
            // Stopping and nulling the timer ends both tick handlers at once, since they are
            // attached to this one timer.
            _deviceCheckTimer.Stop();
            _deviceCheckTimer = null;
        }
    }

    /// <summary>
    /// Keeps the persisted device record current while a device is visible over USB HID. When HID
    /// finds nothing, the automatic flow reads this record back, so the OTA request can still carry
    /// the serial, firmware version and IDs. Errors are only traced, because this runs every 3
    /// seconds in the background.
    /// </summary>
    private void DeviceCheckTimer_Tick(object? sender, EventArgs e)
    {
        try
        {
            ushort vid, pid, fwVer;
            string devPath = HidService.Instance.FindUpgradeDevicePath(out vid, out pid, out fwVer);
            // An empty path means no upgrade-capable HID device was found; nothing is written, so
            // the previous record is kept.
            if (!string.IsNullOrEmpty(devPath))
            {
                IntPtr ptr = GlobalState.PocNative_GetDeviceSN();
                string sn = (ptr != IntPtr.Zero) ? Marshal.PtrToStringAnsi(ptr) : "UNKNOWN_SN";
                // A null pointer, empty text, the not-detected text, or anything shorter than 4
                // characters all become UNKNOWN_SN. This is the same placeholder that
                // LoadLastDeviceInfo defaults to.
                if (string.IsNullOrEmpty(sn) || sn == "未检测到设备" || sn.Length < 4) sn = "UNKNOWN_SN";

                SaveLastDeviceInfo(sn, fwVer, vid, pid);
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.WriteLine("[SystemSettingsPage] Error in DeviceCheckTimer: " + ex.Message);
        }
    }

    private void LoadSettings()
    {
        AutoStartToggle.IsChecked = AutoStartHelper.IsAutoStartEnabled();

        HistoryPathBox.Text = AppConfigService.GetHistoryPath();

        string currentLang = LanguageService.CurrentLanguage;
        // Selects the item whose Tag matches the current language. Setting SelectedItem raises
        // SelectionChanged, but that handler ignores a tag equal to the current language, so
        // loading does not re-apply it. If no tag matches, the combo keeps whatever its markup
        // selected.
        foreach (ComboBoxItem item in LanguageComboBox.Items)
        {
            if (item.Tag.ToString() == currentLang)
            {
                LanguageComboBox.SelectedItem = item;
                break;
            }
        }

        if (VersionText != null)
        {
            // Strips a leading "Version " prefix so the word does not appear twice: "Version
            // 1.2.3" becomes "v1.2.3", and a null version shows just "v".
            string raw = GlobalState.AppVersionString ?? "";
            if (raw.StartsWith("Version "))
            {
                raw = raw.Substring("Version ".Length);
            }
            VersionText.Text = $"v{raw}";
        }
    }

    private void LanguageComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (LanguageComboBox.SelectedItem is ComboBoxItem item)
        {
            string tag = item.Tag.ToString();
            // Only a real change is passed to LanguageService.SetLanguage, which also keeps
            // programmatic selection in LoadSettings from re-applying the language.
            if (tag != LanguageService.CurrentLanguage)
            {
                LanguageService.SetLanguage(tag);
            }
        }
    }

    private void AutoStartToggle_Checked(object sender, RoutedEventArgs e)
    {
        // Each toggle handler writes the setting in two places: the system auto-start entry
        // through AutoStartHelper, and the app config. LoadSettings reads the toggle state back
        // from AutoStartHelper, not from the config.
        AutoStartHelper.SetAutoStart(true);
        var config = AppConfigService.GetConfig();
        config.AutoStart = true;
        AppConfigService.SaveConfig(config);
    }

    private void AutoStartToggle_Unchecked(object sender, RoutedEventArgs e)
    {
        AutoStartHelper.SetAutoStart(false);
        var config = AppConfigService.GetConfig();
        config.AutoStart = false;
        AppConfigService.SaveConfig(config);
    }

    private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        try
        {
            // Launch failures are reported in a dialog instead of propagating, and e.Handled is
            // only set when the launch succeeded.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show($"无法打开链接: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OpenFolderBtn_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            string currentPath = AppConfigService.GetHistoryPath();
            // Creating the folder first lets Explorer open it even before any history has been
            // written there.
            if (!Directory.Exists(currentPath))
            {
                Directory.CreateDirectory(currentPath);
            }
            Process.Start("explorer.exe", currentPath);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"无法打开文件夹: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void ChangeFolderBtn_Click(object sender, RoutedEventArgs e)
    {
        // A Windows Forms folder browser; the using block disposes it whether or not a folder was
        // chosen.
        using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
        {
            dialog.Description = LanguageService.GetString("Set_SelectNewDir");

            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                string oldPath = AppConfigService.GetHistoryPath();
                string newPath = dialog.SelectedPath;

                // The comparison ignores case and a trailing backslash, so "D:\Data\" and
                // "d:\data" count as the same folder and nothing happens.
                if (string.Equals(oldPath.TrimEnd('\\'), newPath.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                // Refuses a target inside the current folder. Example: with current folder D:\Data
                // and new folder D:\Data\CallMeeting, CopyDirectory would create the destination
                // inside the folder it is copying. It would then find that new folder among the
                // source's subdirectories and descend into it.
                if (newPath.StartsWith(oldPath + "\\", StringComparison.OrdinalIgnoreCase))
                {
                    MessageBox.Show(LanguageService.GetString("Set_DirInvalid"), LanguageService.GetString("Msg_ErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Both folder buttons stay disabled until the finally block, so a second migration
                // cannot start while one is copying.
                ChangeFolderBtn.IsEnabled = false;
                OpenFolderBtn.IsEnabled = false;
                MigrationStatusText.Text = LanguageService.GetString("Set_Migrating");
                MigrationStatusText.Visibility = Visibility.Visible;

                try
                {
                    // The copy runs on a worker thread. The config is saved only after it
                    // completes, so any copy exception reaches the catch below with the old path
                    // still configured. Files are copied, not moved, so the old folder keeps its
                    // contents.
                    await Task.Run(() => SafeMigrateHistory(oldPath, newPath));

                    var config = AppConfigService.GetConfig();
                    config.CustomHistoryPath = newPath;
                    AppConfigService.SaveConfig(config);

                    HistoryPathBox.Text = newPath;
                    MessageBox.Show(LanguageService.GetString("Set_MigrateSuccess"), LanguageService.GetString("Msg_OperationTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"数据迁移失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    ChangeFolderBtn.IsEnabled = true;
                    OpenFolderBtn.IsEnabled = true;
                    MigrationStatusText.Visibility = Visibility.Collapsed;
                }
            }
        }
    }

    private void CheckUpdateBtn_Click(object sender, RoutedEventArgs e)
    {
        // Only reads update state already stored in GlobalState; no network check is made here.
        // When an update is known, the window is modal and owned by this page's window.
        if (GlobalState.HasNewVersion)
        {
            var updateWindow = new UpdateWindow(
                GlobalState.UpdateVersion,
                GlobalState.UpdateLog,
                GlobalState.UpdateUrl,
                GlobalState.IsForceUpdate)
            {
                Owner = Window.GetWindow(this)
            };
            updateWindow.ShowDialog();
        }
        else
        {
            MessageBox.Show(LanguageService.GetString("Set_AlreadyLatest"), LanguageService.GetString("Set_CheckUpdate"), MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Copies only the five named history folders plus Summary; any other content of the source
    /// folder is left behind. A missing source folder returns without copying, and the caller still
    /// saves the new path.
    /// </summary>
    private void SafeMigrateHistory(string sourceDir, string destDir)
    {
        if (!Directory.Exists(sourceDir)) return;

        string[] foldersToMigrate = new[] { "CallMeeting", "MeetingRecord", "LiveStream", "MovieTranslation", "ListenTran" };
        
        foreach (var folder in foldersToMigrate)
        {
            string src = Path.Combine(sourceDir, folder);
            if (Directory.Exists(src))
            {
                string dst = Path.Combine(destDir, folder);
                CopyDirectory(src, dst);
            }
        }

        string summarySrc = Path.Combine(sourceDir, "Summary");
        // A Summary folder in the current history location takes precedence. Only when it is
        // absent is a Summary folder from a separate AppData location copied instead, if one
        // exists there.
        if (Directory.Exists(summarySrc))
        {
            string summaryDst = Path.Combine(destDir, "Summary");
            CopyDirectory(summarySrc, summaryDst);
        }
        else
        {
            string oldSummarySrc = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "G-Trend", "Summary");
            if (Directory.Exists(oldSummarySrc))
            {
                string summaryDst = Path.Combine(destDir, "Summary");
                CopyDirectory(oldSummarySrc, summaryDst);
            }
        }
    }

    /// <summary>
    /// Recursive copy: all files first, overwriting same-named files, then each subfolder into a
    /// same-named destination subfolder. Files already in the destination but not in the source are
    /// kept. Any exception on a file stops the whole copy and propagates to the migration handler.
    /// </summary>
    private void CopyDirectory(string sourceDir, string destDir)
    {
        if (!Directory.Exists(sourceDir)) return;

        Directory.CreateDirectory(destDir);

        string[] files = Directory.GetFiles(sourceDir);
        foreach (string file in files)
        {
            string fileName = Path.GetFileName(file);
            string destFile = Path.Combine(destDir, fileName);
            File.Copy(file, destFile, true);
        }

        string[] subDirs = Directory.GetDirectories(sourceDir);
        foreach (string dir in subDirs)
        {
            string dirName = Path.GetFileName(dir);
            string destSubDir = Path.Combine(destDir, dirName);
            CopyDirectory(dir, destSubDir);
        }
    }

    /// <summary>
    /// Fills the device combo with discovered Bluetooth devices. Status messages are added as
    /// disabled ComboBoxItems, and StartUpgradeBtn_Click rejects any ComboBoxItem selection, so a
    /// placeholder can never be chosen as the upgrade target.
    /// </summary>
    private async void ScanBtBtn_Click(object sender, RoutedEventArgs e)
    {
        ScanBtBtn.IsEnabled = false;
        BtDevicesComboBox.IsEnabled = false;
        
        BtDevicesComboBox.Items.Clear();
        var scanningItem = new ComboBoxItem { Content = "正在扫描附近的设备，请稍候...", IsEnabled = false };
        BtDevicesComboBox.Items.Add(scanningItem);
        BtDevicesComboBox.SelectedIndex = 0;

        try
        {
            // Manual scans pass the shorter name filter, while the automatic and recovery paths
            // pass the longer recovery-mode filter. The first argument is 15 here and 5 in
            // CheckRecoveryModeAsync.
            var devices = await BluetoothUpgradeService.DiscoverDevicesAsync(15, true, true, "NORTEBEX");
            
            BtDevicesComboBox.Items.Clear();
            // A null or empty result shows a disabled notice rather than leaving the combo blank.
            if (devices == null || devices.Count == 0)
            {
                var notFoundItem = new ComboBoxItem { Content = "未找到任何设备，请重试", IsEnabled = false };
                BtDevicesComboBox.Items.Add(notFoundItem);
                BtDevicesComboBox.SelectedIndex = 0;
            }
            else
            {
                foreach (var device in devices)
                {
                    BtDevicesComboBox.Items.Add(device);
                }
                // The first real device is preselected, so Start can be pressed straight after a
                // scan.
                BtDevicesComboBox.SelectedIndex = 0;
            }
        }
        catch (Exception ex)
        {
            // Scan errors are shown inside the combo itself instead of in a dialog.
            BtDevicesComboBox.Items.Clear();
            var errorItem = new ComboBoxItem { Content = $"扫描失败: {ex.Message}", IsEnabled = false };
            BtDevicesComboBox.Items.Add(errorItem);
            BtDevicesComboBox.SelectedIndex = 0;
        }
        finally
        {
            ScanBtBtn.IsEnabled = true;
            BtDevicesComboBox.IsEnabled = true;
        }
    }

    private void ChooseFileBtn_Click(object sender, RoutedEventArgs e)
    {
        // Defaults to .bin packages but allows any file. Only the path is stored, and
        // StartUpgradeBtn_Click checks that the file still exists.
        var openFileDialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "固件文件 (*.bin)|*.bin|所有文件 (*.*)|*.*",
            Title = "选择设备固件包文件"
        };
        if (openFileDialog.ShowDialog() == true)
        {
            FirmwarePathBox.Text = openFileDialog.FileName;
        }
    }

    /// <summary>
    /// Sends the firmware file to the selected device over Bluetooth and reports progress, speed
    /// and ETA, under the speed watchdog. It is entered either from its button with a real sender,
    /// or chained from the automatic and recovery flows with a null sender. Everything up to the
    /// SendFileAsync await runs synchronously. By the time a chaining caller resumes, _isUpgrading
    /// is already set and the controls are already disabled.
    /// </summary>
    private async void StartUpgradeBtn_Click(object sender, RoutedEventArgs e)
    {
        var selectedItem = BtDevicesComboBox.SelectedItem;
        // A ComboBoxItem selection is one of the disabled status placeholders, not a
        // BluetoothDeviceModel.
        if (selectedItem == null || selectedItem is ComboBoxItem)
        {
            MessageBox.Show(LanguageService.GetString("Msg_Fw_Scan_Fail") ?? "请先扫描并选择要升级的设备。", LanguageService.GetString("Msg_WarningTitle") ?? "警告", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var selectedDevice = selectedItem as BluetoothDeviceModel;
        if (selectedDevice == null)
        {
            MessageBox.Show(LanguageService.GetString("Msg_Fw_Scan_Fail") ?? "选择的设备无效。", LanguageService.GetString("Msg_WarningTitle") ?? "警告", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        string filePath = FirmwarePathBox.Text;
        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
        {
            MessageBox.Show(LanguageService.GetString("Msg_Fw_Upgrade_Fail") ?? "请选择有效的固件包文件。", LanguageService.GetString("Msg_WarningTitle") ?? "警告", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // From here on, the controls stay disabled until the finally block, whatever the outcome.
        _isUpgrading = true;
        ScanBtBtn.IsEnabled = false;
        ChooseFileBtn.IsEnabled = false;
        StartUpgradeBtn.IsEnabled = false;
        BtDevicesComboBox.IsEnabled = false;

        UpgradeProgressBar.Value = 0;
        UpgradeProgressPanel.Visibility = Visibility.Visible;
        UpgradeStatusText.Text = LanguageService.GetString("State_Fw_Connecting") ?? "正在连接设备并传输文件...";
        UpgradeStatusText.Foreground = Brushes.DodgerBlue;

        // The counters are reset for each attempt, so the watchdog's first delta and the ETA both
        // start from zero.
        var startTime = DateTime.Now;
        _lastSentBytesCount = 0;
        _currentSentBytesCount = 0;
        _lowSpeedSecondsCount = 0;

        // A fresh cancellation source and watchdog are created per attempt; the watchdog cancels
        // this source after 10 slow seconds.
        _upgradeCts = new System.Threading.CancellationTokenSource();
        _speedWatchdogTimer = new System.Windows.Threading.DispatcherTimer();
        _speedWatchdogTimer.Interval = TimeSpan.FromSeconds(1);
        _speedWatchdogTimer.Tick += SpeedWatchdogTimer_Tick;
        _speedWatchdogTimer.Start();

        try
        {
            // Requests 1 ms system timer resolution for the duration of the transfer. The finally
            // block releases it with the same value, including after a cancellation.
            TimeBeginPeriod(1);
            bool success = await BluetoothUpgradeService.SendFileAsync(selectedDevice.Address, filePath, (sent, total) =>
            {
                // The count is stored before marshaling, so the watchdog sees it even if UI
                // updates lag behind. The UI work goes through Dispatcher.Invoke, so the callback
                // is not assumed to run on the UI thread.
                _currentSentBytesCount = sent;
                this.Dispatcher.Invoke(() =>
                {
                    // Example: 512000 of 1024000 bytes after 10 s gives 50.0%, an average of
                    // 512000/1024/10 = 50.0 KB/s, and (1024000-512000)/1024/50 = 10 s remaining.
                    // This rate is averaged since the start, unlike the watchdog's per-second
                    // figure. No rate appears until half a second has passed and at least one byte
                    // has been sent.
                    double percent = (double)sent / total * 100;
                    UpgradeProgressBar.Value = percent;

                    var elapsed = DateTime.Now - startTime;
                    string speedText = "";
                    if (elapsed.TotalSeconds > 0.5 && sent > 0)
                    {
                        double speedKB = sent / 1024.0 / elapsed.TotalSeconds;
                        double remainingSeconds = (total - sent) / 1024.0 / speedKB;
                        
                        // Labels are picked inline by language code: en-US and zh-TW get their own
                        // text, and every other language keeps the Simplified Chinese strings.
                        string rate = "速率";
                        string eta = "剩余约";
                        string unit = "秒";
                        string lang = LanguageService.CurrentLanguage;
                        if (lang == "en-US")
                        {
                            rate = "Rate";
                            eta = "ETA approx";
                            unit = "s";
                        }
                        else if (lang == "zh-TW")
                        {
                            rate = "速率";
                            eta = "剩餘約";
                            unit = "秒";
                        }

                        // Once every byte is sent the remaining time is 0, so the ETA part is
                        // dropped and only the rate is shown.
                        if (remainingSeconds > 0)
                        {
                            speedText = $" | {rate}: {speedKB:F1} KB/s | {eta}: {remainingSeconds:F0} {unit}";
                        }
                        else
                        {
                            speedText = $" | {rate}: {speedKB:F1} KB/s";
                        }
                    }

                    string transferringStr = "正在传输固件";
                    string bytesStr = "字节";
                    string currentLang = LanguageService.CurrentLanguage;
                    if (currentLang == "en-US")
                    {
                        transferringStr = "Transferring firmware";
                        bytesStr = "bytes";
                    }
                    else if (currentLang == "zh-TW")
                    {
                        transferringStr = "正在傳輸固件";
                        bytesStr = "字節";
                    }

                    UpgradeStatusText.Text = $"{transferringStr}: {percent:F1}% ({sent}/{total} {bytesStr}){speedText}";
                });
            }, _upgradeCts.Token);

            // The watchdog and cancellation source are torn down as soon as the transfer returns,
            // before any result dialog. A tick arriving while a modal dialog is open therefore
            // cannot cancel or retry a finished transfer.
            StopSpeedWatchdog();
            _upgradeCts?.Dispose();
            _upgradeCts = null;

            if (success)
            {
                // A completed transfer clears the slow-abort count, so a later slow attempt gets
                // its one retry again.
                _consecutiveLowSpeedFailures = 0;
                UpgradeStatusText.Text = LanguageService.GetString("State_Fw_Success") ?? "固件发送完成，设备正在执行升级...";
                UpgradeStatusText.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#52C41A");
                
                MessageBox.Show(LanguageService.GetString("Msg_Fw_Upgrade_Success") ?? "固件已成功发送至设备，请耐心等待设备指示灯提示升级完成！", LanguageService.GetString("Msg_Fw_Upgrade_Success_Title") ?? "升级成功", MessageBoxButton.OK, MessageBoxImage.Information);

                // 升级包发送成功后，从临时文件夹自动删除缓存固件文件
                // (a null sender is the automatic flow, whose file is a temp download; a file the
                // user chose is kept)
                try
                {
                    if (sender == null && !string.IsNullOrEmpty(filePath) && File.Exists(filePath))
                    {
                        File.Delete(filePath);
                        System.Diagnostics.Trace.WriteLine("[SystemSettingsPage] Successfully deleted the downloaded OTA firmware file after upgrade success: " + filePath);
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine("[SystemSettingsPage] Error deleting firmware file: " + ex.Message);
                }

                // Clearing the path means a later manual start must choose a file again.
                FirmwarePathBox.Text = string.Empty;
                UpgradeProgressPanel.Visibility = Visibility.Collapsed;
                UpgradeProgressBar.Value = 0;
            }
            else
            {
                UpgradeStatusText.Text = LanguageService.GetString("State_Fw_Fail") ?? "传输失败，请确认设备是否在连接范围内或被其它程序占用。";
                UpgradeStatusText.Foreground = Brushes.Red;
                MessageBox.Show(LanguageService.GetString("Msg_Fw_Upgrade_Fail") ?? "发送固件包失败，请检查设备的 OPP 状态或信号距离后重试！", LanguageService.GetString("Msg_Fw_Upgrade_Fail_Title") ?? "升级失败", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        catch (OperationCanceledException)
        {
            // A watchdog cancellation ends silently here, because the watchdog tick has already
            // set the status text and either scheduled a retry or shown the stop dialog. The
            // finally block still runs.
            System.Diagnostics.Trace.WriteLine("[SystemSettingsPage] Upgrade canceled due to slow speed.");
            return;
        }
        catch (Exception ex)
        {
            string excStr = LanguageService.GetString("Msg_Fw_Exception") ?? "发生异常: {0}";
            string errStr = LanguageService.GetString("Msg_Fw_ProcessError") ?? "固件升级过程中出现异常: {0}";
            string errTitle = LanguageService.GetString("Msg_ErrorTitle") ?? "错误";

            UpgradeStatusText.Text = string.Format(excStr, ex.Message);
            UpgradeStatusText.Foreground = Brushes.Red;
            MessageBox.Show(string.Format(errStr, ex.Message), errTitle, MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Runs for every outcome, including the canceled return. It releases the timer
            // resolution, stops the watchdog, clears _isUpgrading (also on behalf of a chaining
            // flow) and re-enables the controls.
            TimeEndPeriod(1);
            StopSpeedWatchdog();
            _upgradeCts?.Dispose();
            _upgradeCts = null;
            _isUpgrading = false;
            ScanBtBtn.IsEnabled = true;
            ChooseFileBtn.IsEnabled = true;
            StartUpgradeBtn.IsEnabled = true;
            BtDevicesComboBox.IsEnabled = true;

            if (BluetoothUpgradeCard != null)
            {
                // The card is hidden after every transfer, so it only reappears when a new
                // automatic or recovery flow starts.
                BluetoothUpgradeCard.Visibility = Visibility.Collapsed;
            }
        }
    }

    /// <summary>
    /// Automatic upgrade: it checks Bluetooth, then either triggers upgrade mode over HID or falls
    /// back to the saved device record. It scans for a device in recovery mode, asks the OTA server
    /// for a firmware link, downloads the package to the temp folder and chains into the transfer.
    /// The progress bar marks stages, not bytes: 5 at start, 20 after the trigger, 40 while
    /// scanning, 60 once found, 75 while downloading, 95 before the transfer resets it to 0.
    /// </summary>
    private async void EarphoneUpgradeBtn_Click(object sender, RoutedEventArgs e)
    {
        // One upgrade flow at a time: a second click or a watchdog retry during a flow is dropped.
        if (_isUpgrading) return;
        try
        {
            // If querying the radio throws, the error is only traced and the flow carries on as
            // though Bluetooth were available.
            var radio = InTheHand.Net.Bluetooth.BluetoothRadio.Default;
            if (radio == null || radio.Mode == InTheHand.Net.Bluetooth.RadioMode.PowerOff)
            {
                string btReqStr = LanguageService.GetString("Msg_Fw_BluetoothRequired") ?? "未检测到可用的蓝牙设备，或蓝牙未开启，请先开启电脑蓝牙后再试！";
                string btTitle = LanguageService.GetString("Msg_Fw_BluetoothRequired_Title") ?? "蓝牙未开启";
                MessageBox.Show(btReqStr, btTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.WriteLine("[SystemSettingsPage] Error checking Bluetooth radio: " + ex.Message);
        }

        // The flag is set only after the radio check, so the early return above leaves it clear.
        // From here on, the finally block clears it, unless the flow has chained into a transfer.
        _isUpgrading = true;
        bool chained = false;
        ushort vid = 0, pid = 0, fwVer = 0;
        // Looked up once, before the try. The result decides both the trigger branch and, later,
        // whether the firmware value sent to the server is forced to x0000.
        string devPath = HidService.Instance.FindUpgradeDevicePath(out vid, out pid, out fwVer);

        if (BluetoothUpgradeCard != null)
        {
            BluetoothUpgradeCard.Visibility = Visibility.Visible;
        }

        UpgradeProgressPanel.Visibility = Visibility.Visible;
        UpgradeProgressBar.Value = 5;
        ScanBtBtn.IsEnabled = false;
        ChooseFileBtn.IsEnabled = false;
        StartUpgradeBtn.IsEnabled = false;
        BtDevicesComboBox.IsEnabled = false;

        try
        {
            string rawSn = "UNKNOWN_SN";

            if (!string.IsNullOrEmpty(devPath))
            {
                UpgradeStatusText.Text = LanguageService.GetString("State_Fw_Triggering") ?? "正在向设备下发升级激活指令...";
                UpgradeStatusText.Foreground = Brushes.DodgerBlue;

                IntPtr ptr = GlobalState.PocNative_GetDeviceSN();
                rawSn = (ptr != IntPtr.Zero) ? Marshal.PtrToStringAnsi(ptr) : "UNKNOWN_SN";
                // Same serial normalization as DeviceCheckTimer_Tick. The record is saved before
                // the command is sent, so it describes this device even if HID no longer finds it
                // afterwards.
                if (string.IsNullOrEmpty(rawSn) || rawSn == "未检测到设备" || rawSn.Length < 4) rawSn = "UNKNOWN_SN";

                SaveLastDeviceInfo(rawSn, fwVer, vid, pid);

                bool cmdSuccess = HidService.Instance.SendEnterUpgradeModeCommand(devPath);
                // A failed command ends the flow here, and the finally block restores the
                // controls.
                if (!cmdSuccess)
                {
                    MessageBox.Show(LanguageService.GetString("Msg_Fw_Trigger_Fail") ?? "向设备发送激活指令失败，请确保耳机未被其它程序占用并重新连接。", LanguageService.GetString("Msg_Fw_Trigger_Fail_Title") ?? "激活失败", MessageBoxButton.OK, MessageBoxImage.Error);
                    UpgradeProgressPanel.Visibility = Visibility.Collapsed;
                    return;
                }

                UpgradeProgressBar.Value = 20;
                UpgradeStatusText.Text = LanguageService.GetString("State_Fw_Waiting_OTA") ?? "激活指令下发成功！正在等待耳机重启进入升级模式...";
                // A fixed 3.5 s pause before scanning, giving the device time to restart into
                // upgrade mode.
                await Task.Delay(3500);
            }
            else
            {
                UpgradeStatusText.Text = LanguageService.GetString("State_Fw_Scanning") ?? "未检测到 USB 连接，正在检索是否有处于升级模式下的耳机...";
                UpgradeStatusText.Foreground = Brushes.DodgerBlue;

                // With no USB device, the saved record is used; if that cannot be read, the same
                // defaults that LoadLastDeviceInfo starts from are used.
                if (!LoadLastDeviceInfo(out rawSn, out fwVer, out vid, out pid))
                {
                    rawSn = "UNKNOWN_SN";
                    fwVer = 0;
                    vid = 0x00EE;
                    pid = 0x9001;
                }
            }

            UpgradeProgressBar.Value = 40;
            UpgradeStatusText.Text = LanguageService.GetString("State_Fw_Scanning") ?? "正在扫描附近的耳机设备...";

            // At least one device advertising the recovery-mode name must be found. Only the first
            // supplies the displayed id; all found devices are later put in the combo, with the
            // first one selected.
            var btDevices = await BluetoothUpgradeService.DiscoverDevicesAsync(15, true, true, "NORTEBEX_U");
            if (btDevices == null || btDevices.Count == 0)
            {
                MessageBox.Show(LanguageService.GetString("Msg_Fw_Scan_Fail") ?? "未能检测到处于升级模式的耳机，请确认耳机已经连线。", LanguageService.GetString("Msg_Fw_Scan_Fail_Title") ?? "未找到设备", MessageBoxButton.OK, MessageBoxImage.Warning);
                UpgradeProgressPanel.Visibility = Visibility.Collapsed;
                return;
            }

            // Both prefix forms are removed, the underscored one first, so a name that is only the
            // prefix yields an empty id.
            string deviceNameId = btDevices[0].Name.Replace("NORTEBEX_U_", "").Replace("NORTEBEX_U", "");

            UpgradeProgressBar.Value = 60;
            UpgradeStatusText.Text = string.Format(LanguageService.GetString("State_Fw_Requesting") ?? "已发现设备 {0}，正在向服务器申请固件包...", deviceNameId);

            string appVer = GlobalState.AppVersionString ?? "1.90";
            if (appVer.StartsWith("Version ")) appVer = appVer.Substring("Version ".Length);
            // IDs are sent as "x" plus four uppercase hex digits: fwVer 0x0105 becomes x0105, and
            // pid 0x9001 becomes x9001. With no USB device, the saved firmware version is replaced
            // by x0000.
            string hexFw = "x" + fwVer.ToString("X4");
            string hexPid = "x" + pid.ToString("X4");
            string hexVid = "x" + vid.ToString("X4");
            if (string.IsNullOrEmpty(devPath))
            {
                hexFw = "x0000";
            }

            // Read the active VID/PID/FW reported by the native DLL
            try
            {
                // If the native report contains all three keys, it overrides the values above,
                // even in the no-USB case. VID and PID are parsed as hex and re-padded, so
                // VID=xABC becomes x0ABC, while FW is taken verbatim. A malformed hex value throws
                // and is traced; keys already processed keep their new values and the rest are
                // skipped.
                System.Text.StringBuilder sb = new System.Text.StringBuilder(1024);
                PocNative_GetUsbInfo(sb, 1024);
                string usbInfo = sb.ToString();
                if (!string.IsNullOrEmpty(usbInfo) && usbInfo.Contains("VID=") && usbInfo.Contains("PID=") && usbInfo.Contains("FW="))
                {
                    System.Diagnostics.Trace.WriteLine("[SystemSettingsPage] Retrieved active USB info from DLL: " + usbInfo);
                    // Format is VID=xXXXX&PID=xXXXX&FW=xXXXX
                    var parts = usbInfo.Split('&');
                    foreach (var part in parts)
                    {
                        var kv = part.Split('=');
                        // Segments that do not split into exactly one key and one value are
                        // ignored.
                        if (kv.Length == 2)
                        {
                            if (kv[0] == "VID")
                            {
                                uint v = Convert.ToUInt32(kv[1].TrimStart('x'), 16);
                                hexVid = "x" + v.ToString("X4");
                            }
                            else if (kv[0] == "PID")
                            {
                                uint p = Convert.ToUInt32(kv[1].TrimStart('x'), 16);
                                hexPid = "x" + p.ToString("X4");
                            }
                            else if (kv[0] == "FW")
                            {
                                hexFw = kv[1];
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("[SystemSettingsPage] Error reading USB info from DLL: " + ex.Message);
            }

            // The OTA request is a form-encoded POST with a 30 s timeout. A non-success status is
            // turned into an exception and handled by the outer catch like any other failure.
            using (var client = new System.Net.Http.HttpClient())
            {
                client.Timeout = TimeSpan.FromSeconds(30);

                var parameters = new Dictionary<string, string>
                {
                    { "SN", rawSn },
                    { "FW", hexFw },
                    { "SYSTEM", "WINDOWS" },
                    { "APP_VER", appVer },
                    { "PID", hexPid },
                    { "VID", hexVid },
                    { "WIN_VER", Environment.OSVersion.Version.ToString() }
                };

                System.Diagnostics.Trace.WriteLine($"[SystemSettingsPage] Requesting OTA update with parameters:\n" +
                    $"  - SN: {parameters["SN"]}\n" +
                    $"  - FW: {parameters["FW"]}\n" +
                    $"  - SYSTEM: WINDOWS\n" +
                    $"  - APP_VER: {parameters["APP_VER"]}\n" +
                    $"  - PID: {parameters["PID"]}\n" +
                    $"  - VID: {parameters["VID"]}\n" +
                    $"  - WIN_VER: {parameters["WIN_VER"]}");

                var content = new System.Net.Http.FormUrlEncodedContent(parameters);
                var response = await client.PostAsync("https://ota.vendor.example/device/ota", content);

                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception($"服务器通信异常 (HTTP {response.StatusCode})");
                }

                string json = await response.Content.ReadAsStringAsync();
                var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                // The response is read as a loose JSON object. A code of 200 together with a
                // "data" value that starts with http is treated as a firmware link. A missing code
                // counts as 0, and any other code, missing data, or non-link text is reported as
                // already up to date.
                var data = serializer.Deserialize<Dictionary<string, object>>(json);

                int code = 0;
                if (data.ContainsKey("code"))
                {
                    code = Convert.ToInt32(data["code"]);
                }

                if (code == 200 && data.ContainsKey("data") && data["data"] != null)
                {
                    string downloadLink = data["data"].ToString() ?? "";
                    if (!string.IsNullOrEmpty(downloadLink) && downloadLink.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                    {
                        UpgradeProgressBar.Value = 75;
                        UpgradeStatusText.Text = $"已找到新版固件，正在下载对应的 OTA 固件包...";

                        // The file name comes from the link's path, so a repeated link maps to the
                        // same temp file. A path without a file name falls back to a fixed name.
                        string fileName = System.IO.Path.GetFileName(new Uri(downloadLink).LocalPath);
                        if (string.IsNullOrEmpty(fileName)) fileName = "nortebex_ota_fw.bin";

                        string tempFilePath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), fileName);

                        // A non-empty file with that name is reused without downloading again.
                        if (System.IO.File.Exists(tempFilePath) && new System.IO.FileInfo(tempFilePath).Length > 0)
                        {
                            System.Diagnostics.Trace.WriteLine("[SystemSettingsPage] Local firmware file already exists. Skipping download: " + tempFilePath);
                        }
                        else
                        {
                            // The download lands under a .part name first, so an interrupted one is
                            // never taken for a complete file above.
                            using (var webClient = new System.Net.WebClient())
                            {
                                await webClient.DownloadFileTaskAsync(new Uri(downloadLink), tempFilePath + ".part");
                            }
                            // File.Move does not overwrite, so an existing file with the target
                            // name (for example an empty one) is deleted first. File.Delete does
                            // not fail when the file is absent.
                            System.IO.File.Delete(tempFilePath);
                            System.IO.File.Move(tempFilePath + ".part", tempFilePath);
                        }

                        // StartUpgradeBtn_Click takes its inputs from the path box and the combo,
                        // not from parameters, so both must be filled before chaining.
                        FirmwarePathBox.Text = tempFilePath;

                        BtDevicesComboBox.Items.Clear();
                        foreach (var dev in btDevices)
                        {
                            BtDevicesComboBox.Items.Add(dev);
                        }
                        BtDevicesComboBox.SelectedIndex = 0;

                        UpgradeProgressBar.Value = 95;
                        UpgradeStatusText.Text = LanguageService.GetString("State_Fw_Preparing") ?? "固件包筹备完毕，全自动传输开始...";
                        await Task.Delay(1000);

                        // StartUpgradeBtn_Click is async void and runs synchronously up to its
                        // first await. By then it has set _isUpgrading and disabled the controls.
                        // Setting chained keeps this method's finally from undoing that while the
                        // transfer continues.
                        chained = true;
                        StartUpgradeBtn_Click(null, null);
                    }
                    else
                    {
                        string noUpdateStr = LanguageService.GetString("Msg_Fw_NoUpdate") ?? "目前您的耳机固件已经是最新版本，无需升级。";
                        string infoTitle = LanguageService.GetString("Msg_OperationTitle") ?? "提示";
                        MessageBox.Show(noUpdateStr, infoTitle, MessageBoxButton.OK, MessageBoxImage.Information);
                        UpgradeProgressPanel.Visibility = Visibility.Collapsed;
                    }
                }
                else
                {
                    string noUpdateStr = LanguageService.GetString("Msg_Fw_NoUpdate") ?? "目前您的耳机固件已经是最新版本，无需升级。";
                    string infoTitle = LanguageService.GetString("Msg_OperationTitle") ?? "提示";
                    MessageBox.Show(noUpdateStr, infoTitle, MessageBoxButton.OK, MessageBoxImage.Information);
                    UpgradeProgressPanel.Visibility = Visibility.Collapsed;
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure before the chain is reported here and hides the progress panel; this
            // covers the HTTP request, JSON parsing and the download.
            string excStr = LanguageService.GetString("Msg_Fw_Exception") ?? "发生异常: {0}";
            string errStr = LanguageService.GetString("Msg_Fw_AutoProcessError") ?? "固件自动升级流程出现错误: {0}";
            string errTitle = LanguageService.GetString("Msg_ErrorTitle") ?? "错误";

            UpgradeStatusText.Text = string.Format(excStr, ex.Message);
            UpgradeStatusText.Foreground = Brushes.Red;
            MessageBox.Show(string.Format(errStr, ex.Message), errTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            UpgradeProgressPanel.Visibility = Visibility.Collapsed;
        }
        finally
        {
            // A chained transfer owns the flag and the controls until its own finally.
            if (!chained)
            {
                // Reached only when no transfer took over: early returns, "no update", or errors.
                _isUpgrading = false;
                ScanBtBtn.IsEnabled = true;
                ChooseFileBtn.IsEnabled = true;
                StartUpgradeBtn.IsEnabled = true;
                BtDevicesComboBox.IsEnabled = true;
            }
        }
    }

    private void CheckFwUpdateLink_Click(object sender, RoutedEventArgs e)
    {
        // Runs the same automatic flow with the link as sender, so the _isUpgrading guard applies
        // here too.
        EarphoneUpgradeBtn_Click(sender, e);
    }

    /// <summary>
    /// Writes "sn;fw;vid;pid" with the numbers in decimal. For example, sn AB12 with fwVer 0x0105,
    /// vid 0x00EE and pid 0x9001 is stored as AB12;261;238;36865. Failures are only traced.
    /// </summary>
    private void SaveLastDeviceInfo(string sn, ushort fwVer, ushort vid, ushort pid)
    {
        try
        {
            string dir = System.IO.Path.GetDirectoryName(LastDeviceInfoPath) ?? "";
            if (!System.IO.Directory.Exists(dir))
            {
                System.IO.Directory.CreateDirectory(dir);
            }
            System.IO.File.WriteAllText(LastDeviceInfoPath, $"{sn};{fwVer};{vid};{pid}");
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.WriteLine($"[SystemSettingsPage] Error saving device info: {ex.Message}");
        }
    }

    /// <summary>
    /// The outputs are first set to defaults, so they are defined on every path. It returns true
    /// only when the file exists, has at least four fields, and all three numbers parse as decimal
    /// 16-bit values; extra fields are ignored. On a parse error, the serial may already hold the
    /// file's value while false is returned. Both callers reassign the defaults whenever false
    /// comes back.
    /// </summary>
    private bool LoadLastDeviceInfo(out string sn, out ushort fwVer, out ushort vid, out ushort pid)
    {
        sn = "UNKNOWN_SN";
        fwVer = 0;
        vid = 0x00EE;
        pid = 0x9001;
        try
        {
            if (System.IO.File.Exists(LastDeviceInfoPath))
            {
                var parts = System.IO.File.ReadAllText(LastDeviceInfoPath).Split(';');
                if (parts.Length >= 4)
                {
                    sn = parts[0];
                    fwVer = Convert.ToUInt16(parts[1]);
                    vid = Convert.ToUInt16(parts[2]);
                    pid = Convert.ToUInt16(parts[3]);
                    return true;
                }
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.WriteLine($"[SystemSettingsPage] Error loading last device info: {ex.Message}");
        }
        return false;
    }

    /// <summary>
    /// Called on every 3 s tick, but scans at most once per 15 s, and never during an upgrade or
    /// another scan. Example: of ticks at 0, 3, 6, 9 and 12 s, only the one at 0 scans; the next
    /// scan happens at 15 s. The timestamp is taken when the scan starts, not when it finishes.
    /// </summary>
    private async void CheckRecoveryModeAsync()
    {
        if (_isCheckingRecovery || _isUpgrading) return;
        if ((DateTime.Now - _lastRecoveryCheckTime).TotalSeconds < 15) return;
        _isCheckingRecovery = true;
        _lastRecoveryCheckTime = DateTime.Now;

        try
        {
            System.Diagnostics.Trace.WriteLine("[SystemSettingsPage] Checking for NORTEBEX_U recovery devices...");
            var matched = await BluetoothUpgradeService.DiscoverDevicesAsync(5, true, true, "NORTEBEX_U");
            if (matched != null && matched.Count > 0)
            {
                var device = matched[0];
                // The timer is stopped while the confirmation dialog and any recovery flow run, so
                // neither the device record nor another prompt fires in the meantime. It is
                // restarted afterwards whatever the user chose.
                _deviceCheckTimer?.Stop();

                string targetName = device.Name.Replace("NORTEBEX_U_", "").Replace("NORTEBEX_U", "");
                var result = MessageBox.Show(
                    string.Format(LanguageService.GetString("Msg_Fw_Recovery_Confirm") ?? "探测到处于升级恢复模式下的设备 ({0})。\n\n是否立即开始执行固件升级恢复？", targetName),
                    LanguageService.GetString("Msg_Fw_Recovery_Confirm_Title") ?? "设备固件恢复",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    await RunFwRecoveryFlowAsync(device, matched);
                }
                else
                {
                    // Declining pushes the timestamp 45 s into the future, so together with the 15
                    // s throttle the next scan comes about 60 s later.
                    _lastRecoveryCheckTime = DateTime.Now.AddSeconds(45);
                }

                // RunFwRecoveryFlowAsync returns once it has chained into the transfer, so the
                // timer may restart while the transfer is still running. The _isUpgrading guard
                // then skips recovery scans.
                _deviceCheckTimer?.Start();
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.WriteLine($"[SystemSettingsPage] Exception in CheckRecoveryModeAsync: {ex.Message}");
        }
        finally
        {
            // Cleared even when the scan throws, so later ticks can scan again.
            _isCheckingRecovery = false;
        }
    }

    /// <summary>
    /// Recovery variant of the automatic flow, for a device already found in recovery mode. There
    /// is no HID trigger and no native USB report: the identity comes only from the saved record,
    /// and the firmware version is always sent as x0000. The caller passes the first matched
    /// device, which is also index 0 of btDevices, so the combo's default selection is that same
    /// device. The progress stages are 10, 30 and 70.
    /// </summary>
    private async Task RunFwRecoveryFlowAsync(BluetoothDeviceModel targetDevice, List<BluetoothDeviceModel> btDevices)
    {
        _isUpgrading = true;
        bool chained = false;

        if (BluetoothUpgradeCard != null)
        {
            BluetoothUpgradeCard.Visibility = Visibility.Visible;
        }

        ScanBtBtn.IsEnabled = false;
        ChooseFileBtn.IsEnabled = false;
        StartUpgradeBtn.IsEnabled = false;
        BtDevicesComboBox.IsEnabled = false;

        try
        {
            string rawSn = "UNKNOWN_SN";
            // Falls back to the defaults when no usable record exists.
            if (!LoadLastDeviceInfo(out rawSn, out ushort fwVer, out ushort vid, out ushort pid))
            {
                rawSn = "UNKNOWN_SN";
                fwVer = 0;
                vid = 0x00EE;
                pid = 0x9001;
            }

            string appVer = GlobalState.AppVersionString ?? "1.90";
            if (appVer.StartsWith("Version ")) appVer = appVer.Substring("Version ".Length);

            UpgradeProgressPanel.Visibility = Visibility.Visible;
            UpgradeProgressBar.Value = 10;
            UpgradeStatusText.Text = LanguageService.GetString("State_Fw_Requesting_Recovery") ?? "正在向服务器请求固件包文件...";
            UpgradeStatusText.Foreground = Brushes.DodgerBlue;

            // Always x0000 here, whatever firmware version the saved record holds.
            string hexFw = "x0000";
            string hexPid = "x" + pid.ToString("X4");
            string hexVid = "x" + vid.ToString("X4");

            using (var client = new System.Net.Http.HttpClient())
            {
                client.Timeout = TimeSpan.FromSeconds(30);

                var parameters = new Dictionary<string, string>
                {
                    { "SN", rawSn },
                    { "FW", hexFw },
                    { "SYSTEM", "WINDOWS" },
                    { "APP_VER", appVer },
                    { "PID", hexPid },
                    { "VID", hexVid },
                    { "WIN_VER", Environment.OSVersion.Version.ToString() }
                };

                System.Diagnostics.Trace.WriteLine($"[SystemSettingsPage] Requesting OTA update with parameters:\n" +
                    $"  - SN: {parameters["SN"]}\n" +
                    $"  - FW: {parameters["FW"]}\n" +
                    $"  - SYSTEM: WINDOWS\n" +
                    $"  - APP_VER: {parameters["APP_VER"]}\n" +
                    $"  - PID: {parameters["PID"]}\n" +
                    $"  - VID: {parameters["VID"]}\n" +
                    $"  - WIN_VER: {parameters["WIN_VER"]}");

                var content = new System.Net.Http.FormUrlEncodedContent(parameters);
                var response = await client.PostAsync("https://ota.vendor.example/device/ota", content);

                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception($"服务器响应失败 (HTTP {response.StatusCode})");
                }

                string json = await response.Content.ReadAsStringAsync();
                var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                var data = serializer.Deserialize<Dictionary<string, object>>(json);

                int code = 0;
                if (data.ContainsKey("code"))
                {
                    code = Convert.ToInt32(data["code"]);
                }

                // Same response rules as the automatic flow, except that a missing or non-link
                // answer is reported as a recovery failure instead of "already up to date".
                if (code == 200 && data.ContainsKey("data") && data["data"] != null)
                {
                    string downloadLink = data["data"].ToString() ?? "";
                    if (!string.IsNullOrEmpty(downloadLink) && downloadLink.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                    {
                        UpgradeProgressBar.Value = 30;
                        string deviceName = targetDevice.Name.Replace("NORTEBEX_U_", "").Replace("NORTEBEX_U", "");
                        UpgradeStatusText.Text = string.Format(LanguageService.GetString("State_Fw_Downloading_Recovery") ?? "开始下载设备 {0} 对应的升级恢复固件...", deviceName);

                        string fileName = System.IO.Path.GetFileName(new Uri(downloadLink).LocalPath);
                        if (string.IsNullOrEmpty(fileName)) fileName = "nortebex_ota_fw.bin";

                        string tempFilePath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), fileName);

                        if (System.IO.File.Exists(tempFilePath) && new System.IO.FileInfo(tempFilePath).Length > 0)
                        {
                            System.Diagnostics.Trace.WriteLine("[SystemSettingsPage] Local recovery firmware file already exists. Skipping download: " + tempFilePath);
                        }
                        else
                        {
                            // The download lands under a .part name first, so an interrupted one is
                            // never taken for a complete file above.
                            using (var webClient = new System.Net.WebClient())
                            {
                                await webClient.DownloadFileTaskAsync(new Uri(downloadLink), tempFilePath + ".part");
                            }
                            System.IO.File.Delete(tempFilePath);
                            System.IO.File.Move(tempFilePath + ".part", tempFilePath);
                        }

                        FirmwarePathBox.Text = tempFilePath;

                        BtDevicesComboBox.Items.Clear();
                        foreach (var dev in btDevices)
                        {
                            BtDevicesComboBox.Items.Add(dev);
                        }
                        BtDevicesComboBox.SelectedIndex = 0;

                        UpgradeProgressBar.Value = 70;
                        UpgradeStatusText.Text = LanguageService.GetString("State_Fw_Preparing") ?? "固件包下载完成，正在开启恢复固件传输...";
                        await Task.Delay(1000);

                        // Same hand-over as the automatic flow: the transfer keeps _isUpgrading
                        // set and the controls disabled until its own finally block.
                        chained = true;
                        StartUpgradeBtn_Click(null, null);
                    }
                    else
                    {
                        MessageBox.Show(LanguageService.GetString("Msg_Fw_Upgrade_Fail") ?? "服务器未发现对应的更新固件，无法执行恢复。", LanguageService.GetString("Msg_Fw_Upgrade_Fail_Title") ?? "恢复失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                        UpgradeProgressPanel.Visibility = Visibility.Collapsed;
                    }
                }
                else
                {
                    MessageBox.Show(LanguageService.GetString("Msg_Fw_Upgrade_Fail") ?? "服务器未发现对应的更新固件，无法执行恢复。", LanguageService.GetString("Msg_Fw_Upgrade_Fail_Title") ?? "恢复失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                    UpgradeProgressPanel.Visibility = Visibility.Collapsed;
                }
            }
        }
        catch (Exception ex)
        {
            // Both the status text and the dialog include the exception message; the dialog
            // formats it into the localized failure text.
            string recovFailStr = LanguageService.GetString("Msg_Fw_Upgrade_Fail_Title") ?? "恢复失败";
            string errStr = string.Format(LanguageService.GetString("Msg_Fw_Upgrade_Fail") ?? "固件恢复流程出现错误: {0}", ex.Message);
            string recovErrStr = LanguageService.GetString("Msg_Fw_Upgrade_Fail_Title") ?? "恢复错误";

            UpgradeStatusText.Text = $"{recovFailStr}: {ex.Message}";
            UpgradeStatusText.Foreground = Brushes.Red;
            MessageBox.Show(errStr, recovErrStr, MessageBoxButton.OK, MessageBoxImage.Error);
            UpgradeProgressPanel.Visibility = Visibility.Collapsed;
        }
        finally
        {
            // A chained transfer owns the flag and the controls until its own finally.
            if (!chained)
            {
                // Reached only when no transfer took over: server errors, no firmware link, or
                // exceptions.
                _isUpgrading = false;
                ScanBtBtn.IsEnabled = true;
                ChooseFileBtn.IsEnabled = true;
                StartUpgradeBtn.IsEnabled = true;
                BtDevicesComboBox.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Runs once per second during a transfer and turns the sent-byte counter into a per-second
    /// rate. Ticks before the first byte are ignored, so connection time does not count. Example:
    /// if the counter rises by 8192 bytes in a second, the rate is 8.0 KB/s, below 10, and the slow
    /// count goes up. Ten such ticks in a row abort the transfer, while a single tick at 10 KB/s or
    /// more resets the count.
    /// </summary>
    private async void SpeedWatchdogTimer_Tick(object? sender, EventArgs e)
    {
        try
        {
            long delta = _currentSentBytesCount - _lastSentBytesCount;
            _lastSentBytesCount = _currentSentBytesCount;

            double speedKB = delta / 1024.0;
            if (_currentSentBytesCount > 0)
            {
                System.Diagnostics.Trace.WriteLine($"[SpeedWatchdog] Instantaneous speed: {speedKB:F1} KB/s");

                if (speedKB < 10.0)
                {
                    _lowSpeedSecondsCount++;
                    System.Diagnostics.Trace.WriteLine($"[SpeedWatchdog] Low speed warning ({_lowSpeedSecondsCount}/10 seconds below 10 KB/s)");

                    if (_lowSpeedSecondsCount >= 10)
                    {
                        System.Diagnostics.Trace.WriteLine("[SpeedWatchdog] Low speed watchdog triggered! Aborting...");
                        // The watchdog stops itself before canceling, so no further tick can act
                        // on the aborted transfer. The cancellation sends StartUpgradeBtn_Click
                        // down its silent canceled path.
                        StopSpeedWatchdog();

                        _upgradeCts?.Cancel();

                        _consecutiveLowSpeedFailures++;
                        // The second abort without a success in between stops retrying and resets
                        // the count; the first abort schedules a retry instead.
                        if (_consecutiveLowSpeedFailures >= 2)
                        {
                            _consecutiveLowSpeedFailures = 0;
                            UpgradeStatusText.Text = LanguageService.GetString("State_Fw_Speed_Low_Stopped") ?? "由于速率持续偏低，升级已终止。";
                            UpgradeStatusText.Foreground = Brushes.Red;
                            MessageBox.Show(LanguageService.GetString("Msg_Fw_Speed_Low_Stop") ?? "由于传输速率持续偏低 (连续 2 次低于 10 KB/s)，固件升级已停止。\n\n请尝试拔插您的耳机/Dongle设备 (拔掉再重新接入 USB)，然后重新点击关于我们卡片下的【检查固件更新】重试。", LanguageService.GetString("Msg_Fw_Speed_Low_Stop_Title") ?? "升级已停止", MessageBoxButton.OK, MessageBoxImage.Warning);
                            UpgradeProgressPanel.Visibility = Visibility.Collapsed;
                        }
                        else
                        {
                            UpgradeStatusText.Text = LanguageService.GetString("State_Fw_Speed_Low_Warning") ?? "传输速度过慢 (连续 10 秒低于 10 KB/s)，正在自动断开并重新尝试升级...";
                            UpgradeStatusText.Foreground = Brushes.OrangeRed;
                            // After 2 s the whole automatic flow restarts with a null sender. It
                            // proceeds only if the canceled transfer's finally block has cleared
                            // _isUpgrading by then; otherwise the guard drops the retry.
                            await Task.Delay(2000);
                            EarphoneUpgradeBtn_Click(null, null);
                        }
                    }
                }
                else
                {
                    _lowSpeedSecondsCount = 0;
                }
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.WriteLine($"[SpeedWatchdog] Error in watchdog tick: {ex.Message}");
        }
    }

    /// <summary>
    /// Idempotent: it is called from the watchdog tick and twice by StartUpgradeBtn_Click, and the
    /// null check makes the later calls no-ops. Dropping the reference lets the next transfer
    /// create a new timer.
    /// </summary>
    private void StopSpeedWatchdog()
    {
        if (_speedWatchdogTimer != null)
        {
            _speedWatchdogTimer.Stop();
            _speedWatchdogTimer = null;
        }
    }
}

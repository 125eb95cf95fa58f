/*
 * Shows an update prompt with the version and release notes. When the user confirms, it streams
 * the installer from the stored URL into a fixed temp file and shows the percentage on the update
 * button. It then starts the installer with elevation and ends the process. The constructor stores
 * the URL and the force flag, and the click handlers read both later. In force mode, the cancel
 * and close buttons shut the application down instead of just closing the window. Download errors
 * put the buttons back; if the installer cannot start, the URL opens in the browser and the
 * process is killed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;
using ZenvoVo.UI.Services;

namespace ZenvoVo.UI.Views
{
    public partial class UpdateWindow : Window
    {
        // 标记是否为强制更新
        private bool _isForceUpdate = false;
        /// <summary>
        /// Set only in the constructor; if it is null or empty, clicking update shows a
        /// network-error message and stops.
        /// </summary>
        private string _downloadUrl; // 保存下载地址

        public UpdateWindow(string version, string log, string url, bool isForce)
        {
            InitializeComponent();

            _isForceUpdate = isForce;
            _downloadUrl = url; // 保存 URL

            // 显示版本号和日志
            VersionText.Text = $"v{version}";
            // Turns literal backslash-n sequences from the log text into real line breaks; a null
            // or empty log shows as blank.
            LogText.Text = string.IsNullOrEmpty(log) ? "" : log.Replace("\\n", "\n");

            // 强制更新模式下的界面调整
            if (isForce)
            {
                // 修改取消按钮文字为 "退出"
                CancelBtn.Content = LanguageService.GetString("Upd_ExitApp");
            }
        }

        /// <summary>
        /// This is an async void handler, so the outer catch must handle URL, HTTP and file-write
        /// exceptions here, because nothing else will.
        /// </summary>
        private async void UpdateBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // 1. 检查 URL
                if (string.IsNullOrEmpty(_downloadUrl))
                {
                    MessageBox.Show(LanguageService.GetString("Msg_NetworkError"),
                        LanguageService.GetString("Msg_ErrorTitle"),
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // 2. UI 锁定
                UpdateBtn.IsEnabled = false;
                // Disabling the buttons stops a second download from writing the same temp file
                // and stops the window from closing mid-download.
                if (CancelBtn != null) CancelBtn.IsEnabled = false;
                if (CloseBtn != null) CloseBtn.IsEnabled = false;
                UpdateBtn.Content = "0%";

                // 3. 准备路径
                string tempPath = Path.Combine(Path.GetTempPath(), "ZenvoVoUpdate.exe");

                // 4. 异步下载
                using (var client = new HttpClient())
                {
                    // 设置超时 30 分钟
                    client.Timeout = TimeSpan.FromMinutes(30);

                    // ResponseHeadersRead returns once the headers arrive, so the body streams in
                    // chunks instead of being buffered whole; a non-success status throws into the
                    // outer catch.
                    using (var response = await client.GetAsync(_downloadUrl, HttpCompletionOption.ResponseHeadersRead))
                    {
                        response.EnsureSuccessStatusCode();

                        // With no Content-Length the value is -1 and percent updates are skipped,
                        // so the button stays at "0%" until the download ends.
                        var totalBytes = response.Content.Headers.ContentLength ?? -1L;
                        var canReportProgress = totalBytes != -1;

                        using (var contentStream = await response.Content.ReadAsStreamAsync())
                        using (var fileStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true))
                        {
                            var buffer = new byte[8192];
                            long totalRead = 0;
                            int read;

                            while ((read = await contentStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                            {
                                await fileStream.WriteAsync(buffer, 0, read);
                                totalRead += read;

                                if (canReportProgress)
                                {
                                    // The cast to double keeps the division fractional: 4,194,304
                                    // of 16,777,216 bytes gives 0.25 × 100 = 25.
                                    int percent = (int)((double)totalRead / totalBytes * 100);
                                    // 确保在 UI 线程更新
                                    this.Dispatcher.InvokeAsync(() =>
                                    {
                                        UpdateBtn.Content = string.Format(LanguageService.GetString("Upd_DownloadProgress"), percent);
                                    });
                                }
                            }
                        }
                    }
                }

                // 5. 准备安装
                UpdateBtn.Content = LanguageService.GetString("Upd_Preparing");

                // 直接静默安装
                try
                {
                    var psi = new ProcessStartInfo
                    {
                        FileName = tempPath,
                        Arguments = "/SILENT /SUPPRESSMSGBOXES", // 静默参数
                        UseShellExecute = true,
                        Verb = "runas" // 确保有权限写入 C:\Program Files
                    };

                    // A declined elevation prompt or a start failure throws here and is handled by
                    // the inner catch below.
                    Process.Start(psi);

                    // [关键] 立即退出当前程序释放文件锁，让安装包覆盖
                    Environment.Exit(0);
                }
                catch (Exception ex)
                {
                    // 如果用户点了 UAC 取消，或者静默失败，退回到浏览器下载
                    MessageBox.Show(string.Format(LanguageService.GetString("Upd_InstallFailed"), ex.Message),
                        LanguageService.GetString("Msg_ErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Error);

                    // 兜底：浏览器下载
                    Process.Start(new ProcessStartInfo(_downloadUrl));
                    // Ends the process after handing the URL to the browser, whether or not the
                    // update is forced.
                    Process.GetCurrentProcess().Kill();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Update Error: " + ex.Message, LanguageService.GetString("Msg_ErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
                // Restores the button text and enabled state so the user can retry or cancel after
                // a failed download.
                UpdateBtn.IsEnabled = true;
                UpdateBtn.Content = LanguageService.GetString("Upd_BtnUpdate");
                if (CancelBtn != null) CancelBtn.IsEnabled = true;
                if (CloseBtn != null) CloseBtn.IsEnabled = true;
            }
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            // In force mode the window is never just closed; the whole application shuts down.
            if (_isForceUpdate)
            {
                // 强制更新 -> 直接退出程序
                Application.Current.Shutdown();
            }
            else
            {
                // 非强制 -> 关闭窗口
                this.Close();
            }
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            // Same rule as the cancel button: forced updates cannot be dismissed without exiting.
            if (_isForceUpdate)
            {
                Application.Current.Shutdown();
            }
            else
            {
                this.Close();
            }
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // 这里不需要阻止关闭，我们通过按钮逻辑控制
            base.OnClosing(e);
        }
    }
}

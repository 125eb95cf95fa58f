/*
 * Dialog that turns the given history records into a stored summary. At construction it fills a
 * language list from JSON returned by a native call, falls back to two built-in entries, and
 * preselects a language. Generate checks the summary configuration and the remaining quota,
 * collects the record content, picks a template from the first record's mode, requests the
 * summary, saves it and closes with DialogResult true. While the request runs, _isGenerating
 * blocks closing and a loading overlay replaces the form. The short-content and error paths clear
 * the flag and restore the form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using ZenvoVo.UI.Models;
using ZenvoVo.UI.Services;

namespace ZenvoVo.UI.Views
{
    public partial class SummaryConfigWindow : Window
    {
        /// <summary>
        /// The first record decides the template, and the records' titles and ids are copied into
        /// the saved summary.
        /// </summary>
        private List<HistoryRecord> _sourceRecords;
        private bool _isGenerating = false;
        private const string DllName = "PocNative.dll";

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void PocNative_GetAvailableLanguages(byte[] outBuffer, int maxLen);

        private List<LanguageOption> _languageOptions = new List<LanguageOption>();
        /// <summary>
        /// Set by InitUI and by combo selection, and read once when generation starts.
        /// </summary>
        private string _selectedLang = "zh-CN";

        public class LanguageOption
        {
            public string Code { get; set; }
            public string Name { get; set; }
        }

        public SummaryConfigWindow(List<HistoryRecord> records)
        {
            InitializeComponent();
            _sourceRecords = records;
            InitUI();
        }

        private void InitUI()
        {
            LoadAvailableLanguages();

            string currentSystemLang = LanguageService.CurrentLanguage;

            var langs = _languageOptions.Select(l => new { Code = l.Code, Name = l.Name }).ToList();
            LangComboBox.ItemsSource = langs;

            // Preference order: exact "zh-CN", then the first code starting with "zh" in any case,
            // then the app's UI language, then the first entry. For example, ["en-US","zh-TW"]
            // selects "zh-TW".
            if (_languageOptions.Any(l => l.Code == "zh-CN"))
            {
                _selectedLang = "zh-CN";
            }
            else if (_languageOptions.Any(l => l.Code.ToLower().StartsWith("zh")))
            {
                _selectedLang = _languageOptions.First(l => l.Code.ToLower().StartsWith("zh")).Code;
            }
            else if (_languageOptions.Any(l => l.Code == currentSystemLang))
            {
                _selectedLang = currentSystemLang;
            }
            else if (_languageOptions.Count > 0)
            {
                _selectedLang = _languageOptions[0].Code;
            }

            LangComboBox.SelectedValue = _selectedLang;
        }

        private void LoadAvailableLanguages()
        {
            try
            {
                // The buffer length is passed so the native call has a size limit.
                byte[] buffer = new byte[4096];
                PocNative_GetAvailableLanguages(buffer, buffer.Length);

                // The JSON ends at the first zero byte. With no zero byte, the whole buffer is
                // decoded.
                int length = Array.IndexOf(buffer, (byte)0);
                if (length < 0) length = buffer.Length;

                string json = System.Text.Encoding.UTF8.GetString(buffer, 0, length).TrimEnd('\0');

                if (!string.IsNullOrEmpty(json))
                {
                    var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                    var apiLangs = serializer.Deserialize<List<LanguageModel>>(json);

                    if (apiLangs != null && apiLangs.Count > 0)
                    {
                        // The list is cleared only once a non-empty list has been parsed.
                        _languageOptions.Clear();
                        foreach (var lang in apiLangs)
                        {
                            // The display name is looked up under "Lang_" plus the code without
                            // hyphens, so "zh-CN" becomes "Lang_zhCN". When the lookup returns the
                            // key unchanged, the name from the JSON is kept.
                            string key = "Lang_" + lang.Code.Replace("-", "");
                            string translated = LanguageService.GetString(key);
                            if (translated != key)
                            {
                                lang.Name = translated;
                            }

                            _languageOptions.Add(new LanguageOption
                            {
                                Code = lang.Code,
                                Name = lang.Name
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are only traced, and the fallback below still runs.
                System.Diagnostics.Trace.WriteLine($"加载语种列表失败: {ex.Message}");
            }

            // The two built-in options are used when the JSON is empty, lists nothing or cannot
            // be read.
            if (_languageOptions.Count == 0)
            {
                _languageOptions.Add(new LanguageOption { Code = "zh-CN", Name = LanguageService.GetString("Lang_Chinese") });
                _languageOptions.Add(new LanguageOption { Code = "en-US", Name = LanguageService.GetString("Lang_English") });
            }
        }

        private void LangComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // With nothing selected, the previous language is kept.
            if (LangComboBox.SelectedValue != null)
            {
                _selectedLang = LangComboBox.SelectedValue.ToString();
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Any close is refused while a request runs, including Close() from code. That is why
            // the success path clears the flag before closing.
            if (_isGenerating)
            {
                e.Cancel = true;
                System.Windows.MessageBox.Show(LanguageService.GetString("Sum_WaitMinute"), LanguageService.GetString("Msg_OperationTitle"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
            base.OnClosing(e);
        }

        private async void Generate_Click(object sender, RoutedEventArgs e)
        {
            // With no valid configuration, nothing is generated. The message shown depends on
            // whether a device serial number is known.
            if (GlobalState.SummaryConfig == null || !GlobalState.SummaryConfig.IsValid)
            {
                string msg = LanguageService.GetString("Err_NoConfig");
                if (!string.IsNullOrEmpty(GlobalState.DeviceSn))
                {
                    msg = LanguageService.GetString("Err_NetworkOrAuthFailed") ?? "请检查网络或联系客服。";
                }
                var alert = new AlertDialogWindow(LanguageService.GetString("Msg_OperationTitle") ?? "提示", msg, LanguageService.GetString("Msg_Confirm") ?? "确认") { Owner = Window.GetWindow(this) };
                alert.ShowDialog();
                return;
            }

            // The button is disabled while the quota is checked, so a second click cannot start a
            // second run; after that the collapsed content grid keeps it out of reach.
            BtnGenerate.IsEnabled = false;
            try
            {
                int quota = await SummaryApiService.CheckQuotaAsync();
                // A quota of zero or less stops here. The finally block re-enables the button on
                // these return paths too.
                if (quota <= 0)
                {
                    System.Windows.MessageBox.Show(LanguageService.GetString("Msg_TimeExhausted"),
                        LanguageService.GetString("Msg_WarningTitle"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    return;
                }
            }
            catch (SummaryApiException apiEx)
            {
                System.Windows.MessageBox.Show(apiEx.Message, LanguageService.GetString("Msg_ErrorTitle"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return;
            }
            finally
            {
                BtnGenerate.IsEnabled = true;
            }

            // Summaries are always built from the original text.
            bool useOriginal = true;
            string outputLang = _selectedLang;

            _isGenerating = true;

            // Manual sizing keeps the window's current size while the form collapses. Each restore
            // path sets it back to Height.
            SizeToContent = SizeToContent.Manual;
            MainContentGrid.Visibility = Visibility.Collapsed;
            LoadingOverlay.Visibility = Visibility.Visible;

            try
            {
                string content = await SummaryService.AggregateContentForSummaryAsync(_sourceRecords, useOriginal);
                // Content under 200 characters is rejected before any API call.
                if (content.Length < 200)
                {
                    var alert = new AlertDialogWindow(LanguageService.GetString("Msg_OperationTitle"),
                        "字数少于200，无法生成报告。", "确认") { Owner = Window.GetWindow(this) };
                    alert.ShowDialog();

                    this._isGenerating = false;
                    SizeToContent = SizeToContent.Height;
                    MainContentGrid.Visibility = Visibility.Visible;
                    LoadingOverlay.Visibility = Visibility.Collapsed;
                    return;
                }

                // Only the first record's mode is checked. For example, records in LiveStream and
                // CallMeeting mode use the movie template.
                string templateId = "summary_template_common";
                if (_sourceRecords != null && _sourceRecords.Count > 0)
                {
                    var mode = _sourceRecords[0].Mode;
                    if (mode == "MovieTranslation" || mode == "LiveStream" || mode == "MovieTrans")
                    {
                        templateId = "summary_template_movie";
                    }
                }

                string summary = await SummaryApiService.GenerateSummaryAsync(content, outputLang, templateId);

                // The Id is the local time to the second. With several records, titles are joined,
                // giving "A + B".
                var record = new SummaryRecord
                {
                    Id = DateTime.Now.ToString("yyyyMMddHHmmss"),
                    Title = _sourceRecords.Count > 1 ? string.Join(" + ", _sourceRecords.Select(r => r.Title)) : _sourceRecords[0].Title,
                    CreatedAt = DateTime.Now,
                    InputLanguage = useOriginal ? "Original" : "Translated",
                    OutputLanguage = outputLang,
                    SourceRecordIds = _sourceRecords.Select(r => r.Id).ToList(),
                    SourceRecordTitles = _sourceRecords.Select(r => r.Title).ToList(),
                    Content = summary
                };

                SummaryService.SaveSummary(record);

                var successAlert = new AlertDialogWindow(LanguageService.GetString("Msg_OperationTitle"),
                    "总结已经生成！", "确认") { Owner = Window.GetWindow(this) };
                successAlert.ShowDialog();

                // The flag is cleared first so OnClosing lets the window close.
                _isGenerating = false;
                this.DialogResult = true;
                this.Close();
            }
            catch (SummaryApiException apiEx)
            {
                // API errors are shown as they are, while other exceptions get a prefix. Both
                // paths restore the form.
                System.Windows.MessageBox.Show(apiEx.Message, LanguageService.GetString("Msg_ErrorTitle"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                this._isGenerating = false;
                SizeToContent = SizeToContent.Height;
                MainContentGrid.Visibility = Visibility.Visible;
                LoadingOverlay.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Generation Error: " + ex.Message, LanguageService.GetString("Msg_ErrorTitle"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                this._isGenerating = false;
                SizeToContent = SizeToContent.Height;
                MainContentGrid.Visibility = Visibility.Visible;
                LoadingOverlay.Visibility = Visibility.Collapsed;
            }
        }
    }
}

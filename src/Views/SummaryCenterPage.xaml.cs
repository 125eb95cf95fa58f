/*
 * Lists saved summaries from SummaryService, shows the selected one's title, date, language tag
 * and content, and lets the user rename, delete or export it. _current tracks the record in the
 * detail area and every action works on it. After a delete the whole list is reloaded, which also
 * clears the selection and hides the details.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using ZenvoVo.UI.Models;
using ZenvoVo.UI.Services;

namespace ZenvoVo.UI.Views
{
    /// <summary>
    /// 总结中心：查看、重命名、删除、导出已保存的 AI 总结
    /// </summary>
    public partial class SummaryCenterPage : UserControl
    {
        private ObservableCollection<SummaryRecord> _summaries;
        /// <summary>
        /// Null whenever the detail area is hidden; the action handlers return early in that case.
        /// </summary>
        private SummaryRecord _current;

        public SummaryCenterPage()
        {
            InitializeComponent();
        }

        // 每次显示页面都重新读取，这样刚生成的总结也会出现在列表里
        private async void Page_Loaded(object sender, RoutedEventArgs e)
        {
            await LoadSummariesAsync();
        }

        private async System.Threading.Tasks.Task LoadSummariesAsync()
        {
            _summaries = await SummaryService.GetSummaryListAsync();
            SummaryListBox.ItemsSource = _summaries;
            EmptyText.Visibility = _summaries.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Reloading replaces the list objects, so the detail area is reset instead of pointing
            // at a record no longer shown.
            ShowSummary(null);
        }

        private void SummaryListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ShowSummary(SummaryListBox.SelectedItem as SummaryRecord);
        }

        private void ShowSummary(SummaryRecord record)
        {
            _current = record;
            if (record == null)
            {
                // Hidden rather than Collapsed keeps the layout space, so the page does not shift
                // when a summary is selected.
                DetailArea.Visibility = Visibility.Hidden;
                return;
            }

            TitleEdit.Text = record.Title;
            MetaText.Text = $"{record.FormattedDate}  {record.LanguageTag}";
            ContentText.Text = record.Content;
            DetailArea.Visibility = Visibility.Visible;
        }

        private void Rename_Click(object sender, RoutedEventArgs e)
        {
            RenameCurrent();
        }

        private void TitleEdit_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                RenameCurrent();
            }
        }

        // 标题为空或未改动时不保存；Title 会通知列表刷新显示
        private void RenameCurrent()
        {
            string title = TitleEdit.Text.Trim();
            // The comparison uses the trimmed text, so "  Notes " against a stored "Notes" saves
            // nothing, and whitespace-only input is ignored.
            if (_current == null || title.Length == 0 || title == _current.Title) return;

            _current.Title = title;
            SummaryService.SaveSummary(_current);
            Trace.WriteLine("[SummaryCenter] 总结已重命名: " + _current.Id);
        }

        private async void Delete_Click(object sender, RoutedEventArgs e)
        {
            if (_current == null) return;

            var dialog = new ConfirmDialogWindow(LanguageService.GetString("His_DeleteConfirmTitle"), "确定删除该总结吗？")
            {
                Owner = Window.GetWindow(this)
            };
            // ShowDialog returns a nullable bool; only an explicit true continues to the delete.
            if (dialog.ShowDialog() != true) return;

            SummaryService.DeleteSummary(_current.Id);
            await LoadSummariesAsync();
        }

        private void Export_Click(object sender, RoutedEventArgs e)
        {
            if (_current == null) return;

            // 去掉标题中不能用于文件名的字符
            string safeTitle = string.Join("_", (_current.Title ?? "").Split(Path.GetInvalidFileNameChars()));
            var saveFileDialog = new SaveFileDialog
            {
                FileName = safeTitle,
                DefaultExt = ".docx",
                Filter = "Word (*.docx)|*.docx|PDF (*.pdf)|*.pdf"
            };
            if (saveFileDialog.ShowDialog() != true) return;

            // 按所选文件的扩展名决定导出格式，其余一律按 Word 导出
            bool isPdf = string.Equals(Path.GetExtension(saveFileDialog.FileName), ".pdf", StringComparison.OrdinalIgnoreCase);
            bool success = isPdf
                ? SummaryExportService.ExportToPdf(_current, saveFileDialog.FileName)
                : SummaryExportService.ExportToWord(_current, saveFileDialog.FileName);

            // Title and message switch together on the result; both come from the language table.
            new AlertDialogWindow(
                LanguageService.GetString(success ? "Msg_OperationTitle" : "Msg_ErrorTitle"),
                LanguageService.GetString(success ? "Sum_ExportSuccess" : "Sum_ExportFailed"),
                LanguageService.GetString("Msg_Confirm") ?? "确认")
            {
                Owner = Window.GetWindow(this)
            }.ShowDialog();
        }
    }
}

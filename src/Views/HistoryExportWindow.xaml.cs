/*
 * Dialog that exports one HistoryRecord as a document or audio file. Tab toggles switch between
 * the text and audio option panels. Export_Click maps the checked options to a format code, asks
 * for a target path with a save dialog named after the sanitized record title, and then
 * dispatches. Txt goes to ExportToTxt, wav and mp3 go to ExportAudio, and docx and pdf go to
 * SummaryExportService. On success it reports and closes with DialogResult true; on failure the
 * window stays open.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using Microsoft.Win32;
using ZenvoVo.UI.Models;
using ZenvoVo.UI.Services;

namespace ZenvoVo.UI.Views
{
    public partial class HistoryExportWindow : Window
    {
        /// <summary>
        /// Set once in the constructor; every export path reads the title, audio path, mode or
        /// messages from it.
        /// </summary>
        private HistoryRecord _record;

        /// <summary>
        /// Returns true only after a completed copy or a zero ffmpeg exit code. A missing source or
        /// a missing ffmpeg.exe shows a message and returns false. Other exceptions are traced and
        /// also give false, as does any formatType other than 3 or 4.
        /// </summary>
        private bool ExportAudio(string targetPath, int formatType)
        {
            try
            {
                string sourcePath = _record.AudioFilePath;
                if (string.IsNullOrEmpty(sourcePath) || !File.Exists(sourcePath))
                {
                    MessageBox.Show(LanguageService.GetString("His_NoAudioFound"), LanguageService.GetString("Msg_OperationTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }

                if (formatType == 3) // WAV
                {
                    // Copies the stored audio file byte for byte, overwriting an existing target.
                    File.Copy(sourcePath, targetPath, true);
                    return true;
                }
                else if (formatType == 4) // MP3
                {
                    // ffmpeg.exe is looked up only in the application base directory, not on PATH.
                    string ffmpegPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ffmpeg.exe");
                    if (!File.Exists(ffmpegPath))
                    {
                        MessageBox.Show("ffmpeg.exe is missing. Cannot convert to MP3.", LanguageService.GetString("Msg_ErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
                        return false;
                    }

                    // Quotes keep paths with spaces as single arguments, and -y lets ffmpeg
                    // overwrite a file the save dialog already approved replacing.
                    var processInfo = new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = ffmpegPath,
                        Arguments = $"-i \"{sourcePath}\" -codec:a libmp3lame -qscale:a 2 \"{targetPath}\" -y",
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };

                    using (var process = System.Diagnostics.Process.Start(processInfo))
                    {
                        // Both redirected streams are drained asynchronously before waiting,
                        // because a full, unread pipe can block ffmpeg and WaitForExit would then
                        // never return.
                        process.BeginOutputReadLine();
                        process.BeginErrorReadLine();
                        process.WaitForExit();
                        return process.ExitCode == 0;
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("Audio export failed: " + ex.Message);
            }
            return false;
        }

        public HistoryExportWindow(HistoryRecord record)
        {
            InitializeComponent();
            _record = record;
        }

        /// <summary>
        /// Shared by both tabs' Checked events. A tab can be checked during InitializeComponent
        /// before the panels exist, so the guard skips that early call.
        /// </summary>
        private void Tab_Checked(object sender, RoutedEventArgs e)
        {
            if (TextPanel == null || AudioPanel == null) return;

            if (TabText.IsChecked == true)
            {
                TextPanel.Visibility = Visibility.Visible;
                AudioPanel.Visibility = Visibility.Collapsed;
            }
            else if (TabAudio.IsChecked == true)
            {
                TextPanel.Visibility = Visibility.Collapsed;
                AudioPanel.Visibility = Visibility.Visible;
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        private void Export_Click(object sender, RoutedEventArgs e)
        {
            // Nothing in this handler changes contentType, so every export uses content type 0.
            int contentType = 0; // 0 = 双语对照文本
            int formatType = 0; // 0=docx, 1=pdf, 2=txt, 3=wav, 4=mp3
            string filter = "Word Document (*.docx)|*.docx";
            string ext = ".docx";
            
            if (TabAudio.IsChecked == true)
            {
                // On the audio tab, WAV is the fallback whenever MP3 is not checked; on the text
                // tab, docx is kept when neither TXT nor PDF is checked.
                if (RbMp3.IsChecked == true) { formatType = 4; filter = "MP3 Audio (*.mp3)|*.mp3"; ext = ".mp3"; }
                else { formatType = 3; filter = "WAV Audio (*.wav)|*.wav"; ext = ".wav"; }
            }
            else
            {
                if (RbTxt.IsChecked == true) { formatType = 2; filter = "Text File (*.txt)|*.txt"; ext = ".txt"; }
                else if (RbPdf.IsChecked == true) { formatType = 1; filter = "PDF Document (*.pdf)|*.pdf"; ext = ".pdf"; }
            }

            // Remove invalid file chars from title
            string safeTitle = string.Join("_", _record.Title.Split(Path.GetInvalidFileNameChars()));

            // Example: the title "Q1/Plan: A" splits at / and : into "Q1_Plan_ A", and the
            // extension is appended to form the suggested name.
            var saveFileDialog = new SaveFileDialog
            {
                Title = LanguageService.GetString("Exp_Title"),
                FileName = safeTitle + ext,
                Filter = filter
            };

            // Cancelling the save dialog leaves the window open and writes nothing.
            if (saveFileDialog.ShowDialog() == true)
            {
                bool success = false;
                try
                {
                    if (formatType == 2)
                    {
                        success = ExportToTxt(saveFileDialog.FileName, contentType);
                    }
                    else if (formatType == 3 || formatType == 4)
                    {
                        success = ExportAudio(saveFileDialog.FileName, formatType);
                    }
                    else
                    {
                        success = ZenvoVo.UI.Services.SummaryExportService.ExportHistoryRecord(
                            _record, saveFileDialog.FileName, formatType, contentType);
                    }

                    // A false result keeps the window open so another format or path can be tried;
                    // exceptions from the exporters are shown with their message.
                    if (success)
                    {
                        MessageBox.Show(LanguageService.GetString("Sum_ExportSuccess"), LanguageService.GetString("Msg_OperationTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
                        this.DialogResult = true;
                        this.Close();
                    }
                    else
                    {
                        MessageBox.Show(LanguageService.GetString("Sum_ExportFailed"), LanguageService.GetString("Msg_ErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Export Error: " + ex.Message, LanguageService.GetString("Msg_ErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private bool ExportToTxt(string filePath, int contentType)
        {
            try
            {
                // Append is false, so an existing file is replaced; Encoding.UTF8 makes the writer
                // emit a byte order mark.
                using (var writer = new StreamWriter(filePath, false, Encoding.UTF8))
                {
                    string recordTitle = LanguageService.GetString("Doc_RecordTitle");
                    string docTime = LanguageService.GetString("Doc_Time");
                    string docMe = LanguageService.GetString("Doc_Me");
                    string docOpp = LanguageService.GetString("Doc_Opponent");

                    // The header is a title line, a time line, a 30-dash rule and a blank line;
                    // the title label is joined to the title with no separator.
                    writer.WriteLine($"{recordTitle}{_record.Title}");
                    writer.WriteLine($"{docTime}: {_record.FormattedTime}");
                    writer.WriteLine(new string('-', 30));
                    writer.WriteLine();

                    // A null message list yields a header-only file that still counts as success.
                    if (_record.Messages != null)
                    {
                        foreach (var msg in _record.Messages)
                        {
                            string senderStr = msg.IsFromMe ? docMe : docOpp;
                            // Years up to 2000, such as a default DateTime with year 1, print as
                            // --:--:-- instead of a clock time.
                            string timeStr = msg.Timestamp.Year > 2000 ? msg.Timestamp.ToString("HH:mm:ss") : "--:--:--";
                            
                            // Writes the original line with time and speaker, then an indented
                            // translation line; an empty half is skipped, but the blank separator
                            // is always written.
                            if (contentType == 0) // 双语对照
                            {
                                if (!string.IsNullOrEmpty(msg.OriginalText))
                                {
                                    writer.WriteLine($"[{timeStr}] {senderStr}: {msg.OriginalText}");
                                }
                                if (!string.IsNullOrEmpty(msg.TranslatedText))
                                {
                                    writer.WriteLine($"    译文: {msg.TranslatedText}");
                                }
                                writer.WriteLine(); // Empty line between groups
                            }
                            else if (contentType == 1) // 纯原文
                            {
                                string textToWrite = "";
                                if (_record.Mode == "CallMeeting")
                                {
                                    // 通话模式下，我发的话原文在 OriginalText，对方的话原文在 TranslatedText
                                    textToWrite = msg.IsFromMe ? msg.OriginalText : msg.TranslatedText;
                                }
                                else
                                {
                                    // 其他模式下所有原文都在 OriginalText
                                    textToWrite = msg.OriginalText;
                                }
                                
                                // Messages whose chosen text is empty produce no line, and this
                                // layout adds no blank separators.
                                if (!string.IsNullOrEmpty(textToWrite))
                                {
                                    writer.WriteLine($"[{timeStr}] {senderStr}: {textToWrite}");
                                }
                            }
                            else if (contentType == 2) // 纯译文
                            {
                                string textToWrite = "";
                                // This mirrors the original-text rule: in CallMeeting, the other
                                // party's translation is taken from OriginalText.
                                if (_record.Mode == "CallMeeting")
                                {
                                    textToWrite = msg.IsFromMe ? msg.TranslatedText : msg.OriginalText;
                                }
                                else
                                {
                                    textToWrite = msg.TranslatedText;
                                }
                                
                                if (!string.IsNullOrEmpty(textToWrite))
                                {
                                    writer.WriteLine($"[{timeStr}] {senderStr}: {textToWrite}");
                                }
                            }
                        }
                    }
                    return true;
                }
            }
            catch
            {
                // Any write failure returns false, so Export_Click shows the failure message.
                return false;
            }
        }

        private string CleanFileName(string fileName)
        {
            // Applies the same invalid-character replacement as the suggested file name in
            // Export_Click.
            return string.Join("_", fileName.Split(Path.GetInvalidFileNameChars()));
        }
    }
}

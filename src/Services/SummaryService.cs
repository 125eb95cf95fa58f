/*
 * Keeps summary records as one JSON file each, sum_{Id}.json, in a summary folder resolved from
 * the config on every access. Saving overwrites by Id, listing reads every such file newest first
 * by creation time, and deleting moves the file into a Recycled subfolder.
 * AggregateContentForSummaryAsync builds the input text for a new summary by loading each chosen
 * history record's messages through HistoryService in StartTime order.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using ZenvoVo.UI.Models;

namespace ZenvoVo.UI.Services
{
    /// <summary>
    /// 总结记录服务
    /// </summary>
    public static class SummaryService
    {
        private static string SummaryDir
        {
            get
            {
                // The custom history path is used only when it is set and the folder already
                // exists; otherwise a fixed folder under the roaming application-data directory is
                // used, so the summary location moves when that setting changes.
                string path;
                var config = AppConfigService.GetConfig();
                if (!string.IsNullOrEmpty(config.CustomHistoryPath) && System.IO.Directory.Exists(config.CustomHistoryPath))
                {
                    path = System.IO.Path.Combine(config.CustomHistoryPath, "Summary");
                }
                else
                {
                    path = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "RennoVex", "Summary");
                }
                return path;
            }
        }

        private static void EnsureDirectory()
        {
            // Each read of SummaryDir queries the config again.
            if (!Directory.Exists(SummaryDir))
                Directory.CreateDirectory(SummaryDir);
        }

        /// <summary>
        /// 获取总结记录列表（异步）
        /// </summary>
        public static async Task<ObservableCollection<SummaryRecord>> GetSummaryListAsync()
        {
            return await Task.Run(() =>
            {
                var list = new ObservableCollection<SummaryRecord>();
                try
                {
                    EnsureDirectory();
                    var serializer = new JavaScriptSerializer();
                    // GetFiles searches the top folder only, so files moved into Recycled are not
                    // listed; a file that fails to parse is skipped without a log entry.
                    var files = Directory.GetFiles(SummaryDir, "sum_*.json")
                                         .OrderByDescending(File.GetCreationTime);

                    foreach (var file in files)
                    {
                        try
                        {
                            string json = File.ReadAllText(file);
                            var record = serializer.Deserialize<SummaryRecord>(json);
                            if (record != null)
                            {
                                list.Add(record);
                            }
                        }
                        catch { }
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("[Summary] 获取总结列表失败: " + ex.Message);
                }
                return list;
            });
        }

        /// <summary>
        /// 保存总结记录
        /// </summary>
        public static void SaveSummary(SummaryRecord record)
        {
            // Returns silently for a null record or an empty Id, and callers get no result to
            // check.
            if (record == null || string.IsNullOrEmpty(record.Id)) return;

            try
            {
                EnsureDirectory();
                var serializer = new JavaScriptSerializer();
                
                // Checked before writing, so only the first save of an Id logs Create.
                bool isNewRecord = !File.Exists(Path.Combine(SummaryDir, $"sum_{record.Id}.json"));

                // The whole record, content included, goes into the one file.
                string json = serializer.Serialize(record);
                string filePath = Path.Combine(SummaryDir, $"sum_{record.Id}.json");
                File.WriteAllText(filePath, json);
                
                if (isNewRecord)
                {
                    ActionLogger.Log("Create", "Summary", $"ID: {record.Id}");
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[Summary] 保存总结失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 删除总结记录（移入回收目录）
        /// </summary>
        public static void DeleteSummary(string id)
        {
            try
            {
                // Nothing happens, and nothing is logged, when no file exists for the id.
                string filePath = Path.Combine(SummaryDir, $"sum_{id}.json");
                if (File.Exists(filePath))
                {
                    string recycledPath = Path.Combine(SummaryDir, "Recycled");
                    if (!Directory.Exists(recycledPath)) Directory.CreateDirectory(recycledPath);
                    // Seconds resolution keeps earlier recycled copies of the same id, e.g.
                    // sum_5_<yyyyMMddHHmmss>.json.
                    string timestamp = DateTime.Now.ToString("yyyyMMddHHmmss");
                    string recyclePath = Path.Combine(recycledPath, $"sum_{id}_{timestamp}.json");
                    File.Move(filePath, recyclePath);
                    ActionLogger.Log("Delete", "Summary", $"ID: {id}");
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[Summary] 删除总结失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 按时间顺序汇总多条历史记录的文本，用于生成总结
        /// </summary>
        public static async Task<string> AggregateContentForSummaryAsync(IEnumerable<HistoryRecord> records, bool useOriginal)
        {
            // Sorting by StartTime puts segments in time order whatever order they were selected
            // in; a null sequence makes OrderBy throw.
            var sorted = records.OrderBy(r => r.StartTime).ToList();

            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < sorted.Count; i++)
            {
                var record = sorted[i];
                // Each segment gets a 1-based header with the title and formatted time of the
                // record passed in.
                sb.AppendLine($"--- 会议片段 {i + 1}: {record.Title} ({record.FormattedTime}) ---");
                
                // Records are loaded one after another; a record that cannot be loaded adds only
                // its header and a blank line.
                var fullRecord = await HistoryService.LoadRecordDetailsAsync(record.Mode, record.Id);
                if (fullRecord != null && fullRecord.Messages != null)
                {
                    foreach (var msg in fullRecord.Messages)
                    {
                        string text = "";
                        // Example: in CallMeeting with useOriginal true, the user's message gives
                        // its OriginalText and the other side's gives its TranslatedText; with
                        // false it is the reverse. MeetingRecord always uses OriginalText, and
                        // other modes pick one side by the flag.
                        if (record.Mode == "CallMeeting")
                        {
                            if (useOriginal) text = msg.IsFromMe ? msg.OriginalText : msg.TranslatedText;
                            else text = msg.IsFromMe ? msg.TranslatedText : msg.OriginalText;
                        }
                        else if (record.Mode == "MeetingRecord")
                        {
                            text = msg.OriginalText;
                        }
                        else
                        {
                            text = useOriginal ? msg.OriginalText : msg.TranslatedText;
                        }

                        // A blank chosen text falls back to OriginalText, and a message blank on
                        // both sides adds no line.
                        if (string.IsNullOrWhiteSpace(text)) text = msg.OriginalText;
                        if (!string.IsNullOrWhiteSpace(text)) sb.AppendLine(text);
                    }
                }
                sb.AppendLine();
            }

            return sb.ToString();
        }
    }
}

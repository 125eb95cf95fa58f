/*
 * Stores translation history per mode as a pair of JSON files in a mode-named folder under the
 * configured history path: {id}_meta.json holds the listing fields and {id}_data.json holds the
 * message list. Listing reads only meta files, so messages are loaded later, one record at a time,
 * through LoadRecordDetailsAsync, while search text is built from data files alone. Before
 * reading, listing converts any older single-file .json record into the pair through SaveRecord.
 * Deleting removes the record's {id}.wav and moves the two JSON files into a shared Recycled
 * folder. Errors go to Trace and become empty, null or false results rather than exceptions.
 */
using System;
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
    /// 历史记录服务
    /// </summary>
    public static class HistoryService
    {
        /// <summary>
        /// Read again from AppConfigService on every access, so a changed history path takes effect
        /// from the next call on; one method may read it several times.
        /// </summary>
        private static string HistoryDir => AppConfigService.GetHistoryPath();

        /// <summary>
        /// Directory.CreateDirectory also creates any missing parent folders, including the history
        /// root itself.
        /// </summary>
        private static void EnsureDirectory(string mode)
        {
            string modePath = Path.Combine(HistoryDir, mode);
            if (!Directory.Exists(modePath))
                Directory.CreateDirectory(modePath);
        }

        /// <summary>
        /// 获取历史记录列表（异步）
        /// </summary>
        public static async Task<ObservableCollection<HistoryRecord>> GetHistoryListAsync(string mode)
        {
            // The file work runs on a thread-pool thread; the collection is built there and handed
            // back to the caller whole.
            return await Task.Run(() =>
            {
                var list = new ObservableCollection<HistoryRecord>();
                try
                {
                    EnsureDirectory(mode);
                    string modePath = Path.Combine(HistoryDir, mode);
                    var serializer = new JavaScriptSerializer();

                    // 1. 处理旧的单文件 .json 格式（迁移到新格式）
                    var oldDataFiles = Directory.GetFiles(modePath, "*.json")
                                                .Where(f => !f.EndsWith("_meta.json") && !f.EndsWith("_data.json"))
                                                .ToList();
                    // Old-format files are found by excluding the two pair suffixes, so any other
                    // .json in the folder is treated as an old record. The pair written for it
                    // goes into the folder named by the record's own Mode, which can differ from
                    // the folder being listed.
                    foreach (var oldFile in oldDataFiles)
                    {
                        try
                        {
                            string json = File.ReadAllText(oldFile);
                            var record = serializer.Deserialize<HistoryRecord>(json);
                            // Rewrites the old record as a meta/data pair before the old file
                            // is deleted; if the read throws or the record cannot be saved, the
                            // old file stays and is retried on the next listing.
                            if (record == null || SaveRecord(record)) // 保存为新格式
                                File.Delete(oldFile);
                        }
                        catch { /* 忽略迁移失败的文件 */ }
                    }

                    // 2. 读取所有 _meta.json 文件直接生成列表
                    var metaFiles = Directory.GetFiles(modePath, "*_meta.json")
                                             .OrderByDescending(File.GetCreationTime);

                    // Order follows file creation time, newest first, not StartTime. Each entry
                    // carries only the meta fields, and Messages is not set here.
                    foreach (var file in metaFiles)
                    {
                        try
                        {
                            string json = File.ReadAllText(file);
                            var metaDto = serializer.Deserialize<MetaDto>(json);
                            if (metaDto != null)
                            {
                                list.Add(new HistoryRecord
                                {
                                    Id = metaDto.Id,
                                    Mode = metaDto.Mode,
                                    StartTime = metaDto.StartTime,
                                    Title = metaDto.Title,
                                    AudioFilePath = metaDto.AudioFilePath,
                                    SourceLanguage = metaDto.SourceLanguage,
                                    TargetLanguage = metaDto.TargetLanguage
                                });
                            }
                        }
                        catch (Exception ex)
                        {
                            // A single unreadable or malformed meta file is skipped, so the list
                            // simply lacks that record.
                            Trace.WriteLine($"读取历史元数据失败 ({file}): {ex.Message}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Reached when the mode folder cannot be created or enumerated; whatever was
                    // collected before the failure is still returned.
                    Trace.WriteLine($"获取历史记录列表失败 ({mode}): {ex.Message}");
                }
                return list;
            });
        }

        /// <summary>
        /// 加载单条历史记录详细数据（含消息）
        /// </summary>
        public static async Task<HistoryRecord> LoadRecordDetailsAsync(string mode, string id)
        {
            return await Task.Run(() =>
            {
                try
                {
                    // Both paths are built from mode and id alone, matching the names SaveRecord
                    // writes.
                    string metaPath = Path.Combine(HistoryDir, mode, $"{id}_meta.json");
                    string dataPath = Path.Combine(HistoryDir, mode, $"{id}_data.json");
                    var serializer = new JavaScriptSerializer();
                    
                    HistoryRecord record = null;

                    // Without a readable meta file the method returns null, even when a data file
                    // exists.
                    if (File.Exists(metaPath))
                    {
                        string metaJson = File.ReadAllText(metaPath);
                        var metaDto = serializer.Deserialize<MetaDto>(metaJson);
                        if (metaDto != null)
                        {
                            record = new HistoryRecord
                            {
                                Id = metaDto.Id,
                                Mode = metaDto.Mode,
                                StartTime = metaDto.StartTime,
                                Title = metaDto.Title,
                                AudioFilePath = metaDto.AudioFilePath,
                                SourceLanguage = metaDto.SourceLanguage,
                                TargetLanguage = metaDto.TargetLanguage
                            };
                        }
                    }

                    // A missing data file still yields a record, with Messages not set by this
                    // method; message order is the order stored in the file.
                    if (record != null && File.Exists(dataPath))
                    {
                        string dataJson = File.ReadAllText(dataPath);
                        var messages = serializer.Deserialize<System.Collections.Generic.List<TranslationMessage>>(dataJson);
                        if (messages != null)
                        {
                            record.Messages = new ObservableCollection<TranslationMessage>(messages);
                        }
                    }
                    return record;
                }
                catch (Exception ex)
                {
                    // A read or parse error in either file ends in null, so callers cannot tell a
                    // failed read from a missing record.
                    Trace.WriteLine($"加载历史记录详情失败 ({mode}, {id}): {ex.Message}");
                }
                return null;
            });
        }

        /// <summary>
        /// 保存历史记录
        /// </summary>
        public static bool SaveRecord(HistoryRecord record)
        {
            // Returns false without touching disk when the record, its Mode or its Id is null or
            // empty, since Mode and Id form the folder and file names.
            if (record == null || string.IsNullOrEmpty(record.Mode) || string.IsNullOrEmpty(record.Id))
                return false;

            try
            {
                EnsureDirectory(record.Mode);
                var serializer = new JavaScriptSerializer();
                
                // Checked before anything is written, so the Create log entry is made only on the
                // first save of an Id, not on later overwrites.
                bool isNewRecord = !File.Exists(Path.Combine(HistoryDir, record.Mode, $"{record.Id}_meta.json"));

                // 分离保存 Meta
                var metaDto = new MetaDto
                {
                    Id = record.Id,
                    Mode = record.Mode,
                    StartTime = record.StartTime,
                    Title = record.Title,
                    AudioFilePath = record.AudioFilePath,
                    SourceLanguage = record.SourceLanguage,
                    TargetLanguage = record.TargetLanguage
                };
                string metaJson = serializer.Serialize(metaDto);
                string metaPath = Path.Combine(HistoryDir, record.Mode, $"{record.Id}_meta.json");
                // The meta file is written first; if the data write below throws, the method
                // returns false but the new meta is already on disk.
                File.WriteAllText(metaPath, metaJson);

                // 分离保存 Data
                if (record.Messages != null)
                {
                    // With Messages null the data step is skipped, so an existing data file keeps
                    // its earlier messages. ToList gives the serializer a plain list, the same
                    // type LoadRecordDetailsAsync and GetSearchContentAsync read back.
                    string dataJson = serializer.Serialize(record.Messages.ToList());
                    string dataPath = Path.Combine(HistoryDir, record.Mode, $"{record.Id}_data.json");
                    File.WriteAllText(dataPath, dataJson);
                }

                if (isNewRecord)
                {
                    ActionLogger.Log("Create", "History", $"ID: {record.Id}, Mode: {record.Mode}, Title: {record.Title}");
                }
                return true;
            }
            catch (Exception ex)
            {
                // record cannot be null here, because the first check returned early for null.
                Trace.WriteLine($"保存历史记录失败 ({record.Id}): {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 删除历史记录
        /// </summary>
        public static void DeleteRecord(string mode, string id)
        {
            try
            {
                string modePath = Path.Combine(HistoryDir, mode);
                string metaPath = Path.Combine(modePath, $"{id}_meta.json");
                string dataPath = Path.Combine(modePath, $"{id}_data.json");
                // The audio file is found by the {id}.wav naming in the mode folder, not through
                // the record's AudioFilePath.
                string audioPath = Path.Combine(modePath, $"{id}.wav");
                
                // One Recycled folder directly under the history root serves every mode.
                string recycledPath = Path.Combine(HistoryDir, "Recycled");
                if (!Directory.Exists(recycledPath))
                    Directory.CreateDirectory(recycledPath);

                // Seconds resolution keeps recycled copies of the same id from different seconds
                // apart, e.g. id "42" becomes 42_<yyyyMMddHHmmss>_meta.json and the matching
                // _data.json.
                string timestamp = DateTime.Now.ToString("yyyyMMddHHmmss");

                if (File.Exists(audioPath))
                {
                    // Audio is deleted outright rather than moved, so only the JSON pair can be
                    // recovered from Recycled.
                    File.Delete(audioPath);
                    ActionLogger.Log("Delete", "Audio", audioPath);
                }
                
                if (File.Exists(metaPath))
                {
                    string recyclePath = Path.Combine(recycledPath, $"{id}_{timestamp}_meta.json");
                    File.Move(metaPath, recyclePath);
                }

                if (File.Exists(dataPath))
                {
                    string recyclePath = Path.Combine(recycledPath, $"{id}_{timestamp}_data.json");
                    File.Move(dataPath, recyclePath);
                }
                // Logged even when neither JSON file existed, as long as no step threw.
                ActionLogger.Log("Delete", "History", $"ID: {id}, Mode: {mode}");
            }
            catch (Exception ex)
            {
                // An exception in one step stops the later ones; for example, if moving the meta
                // file fails, the data file stays where it was.
                Trace.WriteLine($"删除历史记录失败 ({mode}, {id}): {ex.Message}");
            }
        }

        /// <summary>
        /// 获取搜索用的内容（异步，提取所有文本）
        /// </summary>
        public static async Task<string> GetSearchContentAsync(string mode, string id)
        {
            return await Task.Run(() =>
            {
                try
                {
                    // Only the data file is read, so meta fields such as Title are not part of the
                    // search text.
                    string dataPath = Path.Combine(HistoryDir, mode, $"{id}_data.json");
                    if (File.Exists(dataPath))
                    {
                        var serializer = new JavaScriptSerializer();
                        string dataJson = File.ReadAllText(dataPath);
                        var messages = serializer.Deserialize<System.Collections.Generic.List<TranslationMessage>>(dataJson);
                        if (messages != null && messages.Count > 0)
                        {
                            var sb = new System.Text.StringBuilder();
                            // Each non-empty original and translated text becomes its own line,
                            // e.g. messages ("hello","bonjour") and ("yes","") give hello, bonjour
                            // and yes on three lines.
                            foreach (var msg in messages)
                            {
                                if (!string.IsNullOrEmpty(msg.OriginalText)) sb.AppendLine(msg.OriginalText);
                                if (!string.IsNullOrEmpty(msg.TranslatedText)) sb.AppendLine(msg.TranslatedText);
                            }
                            return sb.ToString();
                        }
                    }
                }
                catch { }
                // A missing file, an empty message list or any error all give an empty string.
                return string.Empty;
            });
        }

        /// <summary>
        /// Shape of the meta file: the HistoryRecord fields without Messages, so listing never
        /// parses message data. JavaScriptSerializer reads and writes these public properties by
        /// name.
        /// </summary>
        private class MetaDto
        {
            public string Id { get; set; }
            public string Mode { get; set; }
            public DateTime StartTime { get; set; }
            public string Title { get; set; }
            public string AudioFilePath { get; set; }
            public string SourceLanguage { get; set; }
            public string TargetLanguage { get; set; }
        }
    }
}

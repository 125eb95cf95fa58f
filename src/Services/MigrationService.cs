/*
 * Imports data from an older install under a fixed ProgramData folder into the stores of
 * HistoryService and SummaryService. The first phase reads a MeetManage.xml index per old mode,
 * turns each item's CSV into a HistoryRecord, copies its audio next to the new history files,
 * saves the record, then any matching summary text. The second phase turns each CSV in the old
 * history folder into a call-meeting record. Each phase writes its own flag file after running and
 * is skipped when that flag exists. Per-item errors are swallowed, so a flag can be written
 * although some items were not migrated.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using ZenvoVo.UI.Models;

namespace ZenvoVo.UI.Services
{
    /// <summary>
    /// 老版本数据迁移服务
    /// 将 VoiceManage 下的旧数据结构映射到 HistoryService 下
    /// </summary>
    public static class MigrationService
    {
        /// <summary>
        /// Both flag files are written inside this folder; if that write fails, the phase runs
        /// again on the next start.
        /// </summary>
        private static readonly string OldBasePath = @"C:\ProgramData\norteBexApp";
        private static readonly string MigrationFlagFile = Path.Combine(OldBasePath, ".migrated_to_zenvovo");

        public static void MigrateOldData()
        {
            try
            {
                // Only the flag's existence is checked, never its content.
                if (Directory.Exists(OldBasePath) && !File.Exists(MigrationFlagFile))
                {
                    // Each name is both the old folder name and the key MapMode translates; a mode
                    // without a MeetManage.xml is passed over.
                    string[] oldModes = { "CallMode", "LivingMode", "AVideoMode", "ListenTranMode" };
                    
                    foreach (var oldMode in oldModes)
                    {
                        string newMode = MapMode(oldMode);
                        string xmlPath = Path.Combine(OldBasePath, "VoiceManage", oldMode, "MeetManage.xml");
                        if (File.Exists(xmlPath))
                        {
                            MigrateMode(xmlPath, oldMode, newMode);
                        }
                    }

                    // "O" writes a round-trip timestamp; this line runs only if no exception
                    // escaped the loop.
                    File.WriteAllText(MigrationFlagFile, DateTime.Now.ToString("O"));
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Migration failed: " + ex.Message);
            }

            // Placed outside the try, so the second phase runs whatever happened in the first.
            MigrateV1Data();
        }

        private static void MigrateV1Data()
        {
            try
            {
                string v1HistoryDir = Path.Combine(OldBasePath, "history");
                if (!Directory.Exists(v1HistoryDir)) return;

                string flagFile = Path.Combine(OldBasePath, ".migrated_v1_to_zenvovo");
                if (File.Exists(flagFile)) return;

                // Only top-level *.csv files are taken; one failing file does not stop the rest,
                // since MigrateV1Csv catches its own errors.
                foreach (var csvPath in Directory.GetFiles(v1HistoryDir, "*.csv"))
                {
                    MigrateV1Csv(csvPath);
                }

                File.WriteAllText(flagFile, DateTime.Now.ToString("O"));
            }
            catch (Exception ex)
            {
                Trace.WriteLine("V1 Migration failed: " + ex.Message);
            }
        }

        private static void MigrateV1Csv(string csvPath)
        {
            try
            {
                // The name must have at least five underscore-separated parts, e.g. five numeric
                // fields for year, month, day, hour and minute followed by anything; a name with
                // fewer parts is skipped without a record.
                string filename = Path.GetFileNameWithoutExtension(csvPath);
                string[] parts = filename.Split('_');
                if (parts.Length < 5) return;

                DateTime startTime = DateTime.Now;
                string datePrefix = string.Join("_", parts.Take(5));
                // On failure TryParseExact sets startTime to its default value, so the
                // creation-time fallback is what keeps that value out of the record.
                if (!DateTime.TryParseExact(datePrefix, "yyyy_MM_dd_HH_mm", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out startTime))
                {
                    startTime = File.GetCreationTime(csvPath);
                }

                // The file name is unique in the folder, so two CSVs from the same minute still
                // get distinct Ids.
                string id = filename + "_v1";
                
                // Title is built from the start time to the minute; Messages starts empty so
                // ParseCsv can add to it.
                var record = new HistoryRecord
                {
                    Id = id,
                    Mode = "CallMeeting", // V1 is essentially legacy Call Meeting
                    StartTime = startTime,
                    Title = "历史记录_" + startTime.ToString("yyyyMMdd_HHmm"),
                    Messages = new ObservableCollection<TranslationMessage>()
                };

                ParseCsv(csvPath, record);
                
                // A CSV that is missing or yields no message is not saved; the result of
                // SaveRecord is not checked.
                if (record.Messages.Count > 0)
                {
                    HistoryService.SaveRecord(record);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"V1 File Migration failed for {csvPath}: {ex.Message}");
            }
        }


        /// <summary>
        /// Unknown names fall back to the call-meeting mode; each of the four migrated names has
        /// its own case.
        /// </summary>
        private static string MapMode(string oldMode)
        {
            switch (oldMode)
            {
                case "CallMode": return "CallMeeting";
                case "LivingMode": return "LiveStream";
                case "AVideoMode": return "MovieTranslation";
                case "ListenTranMode": return "ListenTran";
                default: return "CallMeeting";
            }
        }

        private static void MigrateMode(string xmlPath, string oldMode, string newMode)
        {
            try
            {
                // Descendants finds ItemMeet elements at any depth; for each, the MeetID attribute
                // and the name, contenname, contenvoice and createtime children may be missing.
                var doc = XDocument.Load(xmlPath);
                var items = doc.Descendants("ItemMeet");
                
                foreach (var item in items)
                {
                    string id = item.Attribute("MeetID")?.Value;
                    string name = item.Element("name")?.Value;
                    string csvFile = item.Element("contenname")?.Value;
                    string audioFile = item.Element("contenvoice")?.Value ?? "";
                    string createtime = item.Element("createtime")?.Value;

                    // An item without a CSV name is skipped entirely, including its audio and
                    // summary.
                    if (string.IsNullOrEmpty(csvFile)) continue;

                    DateTime startTime = DateTime.Now;
                    DateTime parsedTime;
                    // createtime has minute resolution, so a parsed start time has zero seconds;
                    // without a parsable value the current time is used.
                    if (!string.IsNullOrEmpty(createtime) && DateTime.TryParseExact(createtime, "yyyy_MM_dd_HH_mm", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out parsedTime))
                    {
                        startTime = parsedTime;
                    }

                    // Example: MeetID "7" with a parsed time gives <yyyyMMdd>_<HHmm>00_7, and a
                    // missing MeetID ends in _000. This Id depends only on createtime and MeetID,
                    // so a rerun overwrites the same record, while an item without createtime gets
                    // a new Id on every run.
                    string newId = startTime.ToString("yyyyMMdd_HHmmss") + "_" + (id ?? "000");
                    
                    // Folder names are derived from the old mode name, e.g. CallMode gives CallMsg
                    // for message CSVs and CallAudio for audio.
                    string oldCsvPath = Path.Combine(OldBasePath, "fileData", oldMode.Replace("Mode", "Msg"), csvFile);
                    string oldAudioPath = Path.Combine(OldBasePath, "fileData", oldMode.Replace("Mode", "Audio"), audioFile);
                    
                    // When contenvoice is missing the path is just the folder, which File.Exists
                    // reports as absent, so the shared voice folder is tried and, failing that
                    // too, no audio is copied.
                    if (!File.Exists(oldAudioPath))
                    {
                        oldAudioPath = Path.Combine(OldBasePath, "fileData", "voice", audioFile);
                    }

                    var record = new HistoryRecord
                    {
                        Id = newId,
                        Mode = newMode,
                        StartTime = startTime,
                        Title = name,
                        Messages = new ObservableCollection<TranslationMessage>()
                    };

                    // Parse CSV
                    ParseCsv(oldCsvPath, record);

                    // Link Audio
                    string newAudioDir = Path.Combine(AppConfigService.GetHistoryPath(), newMode);
                    // The audio goes into the same mode folder HistoryService uses, as
                    // {newId}.wav, the name DeleteRecord removes; an existing copy is overwritten.
                    if (!Directory.Exists(newAudioDir)) Directory.CreateDirectory(newAudioDir);
                    
                    if (File.Exists(oldAudioPath))
                    {
                        string newAudioPath = Path.Combine(newAudioDir, newId + ".wav");
                        File.Copy(oldAudioPath, newAudioPath, true);
                        record.AudioFilePath = newAudioPath;
                    }

                    // Save V2 record
                    HistoryService.SaveRecord(record);

                    // Migrate Summary if exists
                    string dataId = item.Parent?.Attribute("DataID")?.Value;
                    // The record was saved above even with no messages, unlike in MigrateV1Csv.
                    // The summary is looked up by the parent element's DataID and the old MeetID,
                    // but stored under the new Id so it points at the migrated record.
                    MigrateSummary(dataId, id, oldMode, newId, record.Title);
                }
            }
            catch (Exception ex)
            {
                // An exception from any item ends the loop, so later items in the same index are
                // not migrated.
                Trace.WriteLine("MigrateMode failed: " + ex.Message);
            }
        }

        private static void ParseCsv(string csvPath, HistoryRecord record)
        {
            if (!File.Exists(csvPath)) return;

            // A parse error stops reading at that line; messages added before it stay in the
            // record.
            try
            {
                // Read as UTF-8, one message per non-blank line; a line without the "," separator
                // splits into one part and is ignored.
                var lines = File.ReadAllLines(csvPath, System.Text.Encoding.UTF8);
                foreach (var line in lines)
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    
                    // Format: "origin","result","local"
                    // Parsing manually to handle quotes correctly
                    var parts = line.Split(new[] { "\",\"" }, StringSplitOptions.None);
                    // Example: the line "hi","salut","local" splits into three parts; the leading
                    // quote is trimmed from hi, the trailing quote from local, and the message is
                    // marked as the user's.
                    if (parts.Length >= 2)
                    {
                        // Only the leading quote is trimmed from the origin. The separator consumed
                        // the result's quotes, except a closing one when it is the last field.
                        string origin = parts[0].TrimStart('\"');
                        string result = parts.Length == 2 ? parts[1].TrimEnd('\"') : parts[1];
                        // A two-field line keeps this default and so counts as the user's own
                        // message.
                        string typeStr = "mic"; // Default to mic
                        
                        if (parts.Length >= 3)
                        {
                            // The 3rd part might contain the closing quote or other data.
                            // We just extract the first word before a quote, comma or "other" text if any.
                            var typeParts = parts[2].Split(new[] { "\"," }, StringSplitOptions.None);
                            if (typeParts.Length == 0)
                            {
                                typeParts = parts[2].Split(',');
                            }
                            
                            // Only "mic" and "local" mark a message as the user's; any other
                            // value, e.g. "remote", makes IsFromMe false.
                            typeStr = typeParts[0].Trim('\"');
                        }

                        // Every message takes the record's StartTime as its timestamp, since the
                        // CSV holds no time per line.
                        record.Messages.Add(new TranslationMessage
                        {
                            IsFromMe = typeStr == "mic" || typeStr == "local",
                            OriginalText = origin,
                            TranslatedText = result,
                            IsFinal = true,
                            Timestamp = record.StartTime
                        });
                    }
                }
            }
            catch { /* Ignore parse errors */ }
        }

        private static void MigrateSummary(string dataId, string meetId, string oldMode, string newSessionId, string title)
        {
            // Nothing is migrated without both ids.
            if (string.IsNullOrEmpty(dataId) || string.IsNullOrEmpty(meetId)) return;
            
            // The ids are joined without a separator, e.g. DataID "3" and MeetID "12" give
            // 312.txt, looked up in CallSummary when the old mode is CallMode.
            string summaryFilename = dataId + meetId + ".txt";
            string dataTypeFolder = oldMode.Replace("Mode", "Summary");
            string oldSummaryPath = Path.Combine(OldBasePath, "fileData", dataTypeFolder, summaryFilename);
            
            if (File.Exists(oldSummaryPath))
            {
                try
                {
                    string content = File.ReadAllText(oldSummaryPath, System.Text.Encoding.UTF8);
                    // Reusing the history Id makes SummaryService store the file as
                    // sum_{newSessionId}.json with that single record as its source; CreatedAt is
                    // the migration time.
                    var summary = new SummaryRecord
                    {
                        Id = newSessionId,
                        Title = title,
                        SourceRecordIds = new System.Collections.Generic.List<string> { newSessionId },
                        SourceRecordTitles = new System.Collections.Generic.List<string> { title },
                        CreatedAt = DateTime.Now,
                        Content = content
                    };
                    SummaryService.SaveSummary(summary);
                }
                catch { }
            }
        }
    }
}

/*
 * Exercises history storage, where each record is split into an <id>_meta.json file with its
 * header fields and an <id>_data.json file with its messages, in one folder per mode. Listing
 * reads only the metadata and details join both files. Deletion moves the two JSON files into a
 * Recycled folder, and listing upgrades old single-file records. Each test runs inside a
 * TempAppData scope, and the last two check that a custom history folder is used only while it
 * exists.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;
using ZenvoVo.UI.Models;
using ZenvoVo.UI.Services;

namespace ZenvoVo.UI.Tests
{
    public class HistoryServiceTests
    {
        internal static TranslationMessage Msg(string o, string t, bool fromMe = true) =>
            new TranslationMessage { OriginalText = o, TranslatedText = t, IsFromMe = fromMe };

        /// <summary>
        /// Fixed start time, Title "T-" + id and zh-CN to en-US, so tests can tell that listed and
        /// loaded fields came from the saved record.
        /// </summary>
        internal static HistoryRecord Record(string mode, string id, params TranslationMessage[] msgs) =>
            new HistoryRecord { Mode = mode, Id = id, Title = "T-" + id, StartTime = new DateTime(2024, 5, 1, 10, 0, 0),
                SourceLanguage = "zh-CN", TargetLanguage = "en-US", Messages = new ObservableCollection<TranslationMessage>(msgs) };

        [Fact]
        public async Task SavedRecordIsListedAsMetadataAndLoadsInFull()
        {
            using (var env = new TempAppData())
            {
                HistoryService.SaveRecord(Record("CallMeeting", "20240501_100000", Msg("你好", "hello"), Msg("早上好", "morning", false)));

                var item = Assert.Single(await HistoryService.GetHistoryListAsync("CallMeeting"));
                Assert.Equal("T-20240501_100000", item.Title);
                Assert.Equal("en-US", item.TargetLanguage);
                // Messages stay null in listing results; only LoadRecordDetailsAsync fills them.
                Assert.Null(item.Messages); // 列表只含元数据

                var full = await HistoryService.LoadRecordDetailsAsync("CallMeeting", item.Id);
                Assert.Equal(new[] { "hello", "morning" }, full.Messages.Select(m => m.TranslatedText));
                // IsFromMe survives the round trip per message, here false for the second one.
                Assert.False(full.Messages[1].IsFromMe);

                string search = await HistoryService.GetSearchContentAsync("CallMeeting", item.Id);
                Assert.Contains("早上好", search);
                Assert.Contains("hello", search);
                // An unknown id gives an empty string rather than null or an exception.
                Assert.Equal("", await HistoryService.GetSearchContentAsync("CallMeeting", "missing"));
            }
        }

        [Fact]
        public async Task DeleteRemovesAudioAndMovesMetaAndDataToRecycled()
        {
            using (var env = new TempAppData())
            {
                HistoryService.SaveRecord(Record("LiveStream", "r1", Msg("a", "b")));
                string modeDir = Path.Combine(env.RennoVex, "History", "LiveStream");
                // Audio sits beside the record as <id>.wav, to see what deletion does with it.
                File.WriteAllText(Path.Combine(modeDir, "r1.wav"), "RIFF");

                HistoryService.DeleteRecord("LiveStream", "r1");

                // Meta, data and audio must all leave the mode folder.
                Assert.Empty(Directory.GetFiles(modeDir));
                var recycled = Directory.GetFiles(Path.Combine(env.RennoVex, "History", "Recycled")).Select(Path.GetFileName).ToList();
                // In Recycled each name must start with r1_ and end in _meta.json or _data.json,
                // exactly one of each; no .wav may appear, so the audio is deleted rather than
                // recycled.
                Assert.Single(recycled, f => f.StartsWith("r1_") && f.EndsWith("_meta.json"));
                Assert.Single(recycled, f => f.StartsWith("r1_") && f.EndsWith("_data.json"));
                Assert.DoesNotContain(recycled, f => f.EndsWith(".wav"));
                Assert.Empty(await HistoryService.GetHistoryListAsync("LiveStream"));
            }
        }

        [Fact]
        public async Task OldSingleFileRecordIsRewrittenAsMetaAndDataOnListing()
        {
            using (var env = new TempAppData())
            {
                string modeDir = Path.Combine(env.RennoVex, "History", "ListenTran");
                Directory.CreateDirectory(modeDir);
                string old = Path.Combine(modeDir, "old1.json");
                // Mono 的 JavaScriptSerializer 不能反序列化 ObservableCollection，旧文件不带消息
                var rec = Record("ListenTran", "old1");
                rec.Messages = null;
                File.WriteAllText(old, new JavaScriptSerializer().Serialize(rec));
                // 缺 Id 的旧记录存不成新格式：旧文件保留，不丢数据
                string noId = Path.Combine(modeDir, "noid.json");
                // The same object is reused, so the Id is cleared only after old1.json has been
                // written.
                rec.Id = null;
                File.WriteAllText(noId, new JavaScriptSerializer().Serialize(rec));

                // Only old1 is listed; the file without an Id is neither listed nor removed.
                var item = Assert.Single(await HistoryService.GetHistoryListAsync("ListenTran"));
                Assert.Equal("old1", item.Id);
                // Conversion removes old1.json and writes old1_meta.json in its place, which
                // details loading then reads.
                Assert.False(File.Exists(old));
                Assert.True(File.Exists(noId));
                Assert.True(File.Exists(Path.Combine(modeDir, "old1_meta.json")));
                Assert.Equal("T-old1", (await HistoryService.LoadRecordDetailsAsync("ListenTran", "old1")).Title);
            }
        }

        [Fact]
        public async Task DataFileWithoutMetaLoadsAsNull()
        {
            using (var env = new TempAppData())
            {
                string modeDir = Path.Combine(env.RennoVex, "History", "CallMeeting");
                Directory.CreateDirectory(modeDir);
                File.WriteAllText(Path.Combine(modeDir, "x_data.json"), "[{\"OriginalText\":\"a\"}]");

                // Details need the meta file; a data file alone yields null instead of an
                // exception.
                Assert.Null(await HistoryService.LoadRecordDetailsAsync("CallMeeting", "x"));
            }
        }

        [Fact]
        public void HistoryPathUsesCustomFolderOnlyWhenItExists()
        {
            using (var env = new TempAppData())
            {
                string fallback = Path.Combine(env.RennoVex, "History");
                // With no saved config the history root is the History folder under RennoVex.
                Assert.Equal(fallback, AppConfigService.GetHistoryPath());

                string custom = Path.Combine(env.Root, "custom");
                Directory.CreateDirectory(custom);
                AppConfigService.SaveConfig(new AppConfig { CustomHistoryPath = custom });
                Assert.Equal(custom, AppConfigService.GetHistoryPath());

                Directory.Delete(custom);
                // The saved config still names the deleted folder, yet the path falls back, so
                // existence is checked on every call.
                Assert.Equal(fallback, AppConfigService.GetHistoryPath());
            }
        }

        [Fact]
        public async Task SavedCustomFolderReceivesHistory()
        {
            using (var env = new TempAppData())
            {
                string custom = Path.Combine(env.Root, "custom");
                Directory.CreateDirectory(custom);
                AppConfigService.SaveConfig(new AppConfig { CustomHistoryPath = custom });

                HistoryService.SaveRecord(Record("MeetingRecord", "c1", Msg("a", "b")));

                Assert.True(File.Exists(Path.Combine(custom, "MeetingRecord", "c1_meta.json")));
                Assert.True(File.Exists(Path.Combine(custom, "MeetingRecord", "c1_data.json")));
                // Saving into the custom folder must not create the default History folder at all.
                Assert.False(Directory.Exists(Path.Combine(env.RennoVex, "History")));
                Assert.Single(await HistoryService.GetHistoryListAsync("MeetingRecord"));
            }
        }
    }
}

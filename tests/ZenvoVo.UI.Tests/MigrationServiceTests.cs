/*
 * Runs the one-time migration from the old data layout into the current history and summary
 * stores, then checks the result. The old layout has per-mode MeetManage.xml indexes pointing at
 * CSV transcripts, optional audio and summary text files, plus V1 CSV files named by timestamp.
 * The test builds each case, migrates, and reads everything back through HistoryService and
 * SummaryService. It then deletes some items and migrates again to confirm nothing returns.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;
using ZenvoVo.UI.Services;

namespace ZenvoVo.UI.Tests
{
    public class MigrationServiceTests
    {
        // Linux 上 C:\ProgramData\norteBexApp 是工作目录下一个字面名称的相对文件夹
        private const string OldBase = @"C:\ProgramData\norteBexApp";

        private static void Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        // File.Exists 查嵌套路径；Mono 的 XDocument.Load 经 URI 把 '/' 变成 '\'，读工作目录下同名的扁平文件
        private static void WriteMeet(string old, string oldMode, string dataId, string meetId, string name, string csv, string wav)
        {
            // Each entry carries DataID, MeetID, the CSV name, an optional audio name and a
            // creation time as yyyy_MM_dd_HH_mm, which feeds the record Id.
            string xml = $"<Root><Data DataID=\"{dataId}\"><ItemMeet MeetID=\"{meetId}\"><name>{name}</name><contenname>{csv}</contenname>" +
                (wav == null ? "" : $"<contenvoice>{wav}</contenvoice>") + "<createtime>2020_03_05_14_30</createtime></ItemMeet></Data></Root>";
            Write(Path.Combine(old, "VoiceManage", oldMode, "MeetManage.xml"), xml);
            Write(old + @"\VoiceManage\" + oldMode + @"\MeetManage.xml", xml);
        }

        [Fact]
        public async Task OldLibraryAndV1CsvMigrateOnceIntoHistoryAndSummaries()
        {
            string cwd = Environment.CurrentDirectory;
            using (var env = new TempAppData())
            {
                try
                {
                    // The old base path is relative, so the working directory is pointed at the
                    // temp root; it is process-wide and restored in finally.
                    Environment.CurrentDirectory = env.Root;
                    string old = Path.Combine(env.Root, OldBase);
                    // CallMode：音频在 CallAudio，带纪要 CallSummary/<DataID><MeetID>.txt
                    WriteMeet(old, "CallMode", "5", "17", "会议A", "a.csv", "a.wav");
                    // CSV rows are original, translated, source; "mic" marks the user's own line
                    // and "other" the opposite side, as the IsFromMe check shows.
                    Write(Path.Combine(old, "fileData", "CallMsg", "a.csv"), "\"你好\",\"hello\",\"mic\"\n\"谢谢\",\"thanks\",\"other\"\n");
                    Write(Path.Combine(old, "fileData", "CallAudio", "a.wav"), "RIFF-a");
                    // The summary file name joins DataID and MeetID: "5" + "17" gives 517.txt.
                    Write(Path.Combine(old, "fileData", "CallSummary", "517.txt"), "旧纪要");
                    // AVideoMode：音频只在备用目录 fileData/voice
                    WriteMeet(old, "AVideoMode", "6", "3", "电影", "b.csv", "b.wav");
                    Write(Path.Combine(old, "fileData", "AVideoMsg", "b.csv"), "\"line\",\"台词\",\"local\"\n");
                    Write(Path.Combine(old, "fileData", "voice", "b.wav"), "RIFF-b");
                    // ListenTranMode：没有 contenvoice 元素的条目照样迁移，只是没有音频
                    WriteMeet(old, "ListenTranMode", "7", "9", "听力", "c.csv", null);
                    Write(Path.Combine(old, "fileData", "ListenTranMsg", "c.csv"), "\"hi\",\"你好\",\"mic\"\n");
                    // V1：history/yyyy_MM_dd_HH_mm_*.csv，同一分钟的两个文件各成一条记录
                    Write(Path.Combine(old, "history", "2021_06_01_09_15_call.csv"), "\"v1\",\"版本一\",\"mic\"\n");
                    Write(Path.Combine(old, "history", "2021_06_01_09_15_next.csv"), "\"v2\",\"版本二\",\"mic\"\n");

                    MigrationService.MigrateOldData();

                    var calls = await HistoryService.GetHistoryListAsync("CallMeeting");
                    // Createtime 2020_03_05_14_30 becomes 20200305_143000, then _ and the MeetID,
                    // giving 20200305_143000_17. A V1 file keeps its name without .csv and gains
                    // _v1, and V1 records land in CallMeeting.
                    Assert.Equal(new[] { "20200305_143000_17", "2021_06_01_09_15_call_v1", "2021_06_01_09_15_next_v1" }, calls.Select(r => r.Id).OrderBy(i => i, StringComparer.Ordinal));
                    var call = await HistoryService.LoadRecordDetailsAsync("CallMeeting", "20200305_143000_17");
                    Assert.Equal("会议A", call.Title);
                    Assert.Equal(new[] { "hello", "thanks" }, call.Messages.Select(m => m.TranslatedText));
                    Assert.Equal(new[] { true, false }, call.Messages.Select(m => m.IsFromMe));
                    Assert.Equal("RIFF-a", File.ReadAllText(call.AudioFilePath));
                    // The audio ends up in the CallMeeting history folder as <id>.wav, with its
                    // old content.
                    Assert.Equal(Path.Combine(env.RennoVex, "History", "CallMeeting", "20200305_143000_17.wav"), call.AudioFilePath);

                    // AVideoMode maps to MovieTranslation and ListenTranMode to ListenTran, each
                    // Id built from its own MeetID.
                    var movie = await HistoryService.LoadRecordDetailsAsync("MovieTranslation", "20200305_143000_3");
                    Assert.Equal("台词", Assert.Single(movie.Messages).TranslatedText);
                    Assert.Equal("RIFF-b", File.ReadAllText(movie.AudioFilePath));

                    var listen = await HistoryService.LoadRecordDetailsAsync("ListenTran", "20200305_143000_9");
                    Assert.Equal("你好", Assert.Single(listen.Messages).TranslatedText);
                    Assert.Null(listen.AudioFilePath);

                    var v1 = await HistoryService.LoadRecordDetailsAsync("CallMeeting", "2021_06_01_09_15_call_v1");
                    Assert.Equal("版本一", Assert.Single(v1.Messages).TranslatedText);

                    var sum = Assert.Single(await SummaryService.GetSummaryListAsync());
                    Assert.Equal("20200305_143000_17", sum.Id);
                    Assert.Equal("旧纪要", sum.Content);
                    // The summary takes its record's Id and lists that record as its only source.
                    Assert.Equal(new[] { "20200305_143000_17" }, sum.SourceRecordIds);

                    // 第二次运行：标志文件阻止重复迁移，用户删除的记录不会回来
                    HistoryService.DeleteRecord("CallMeeting", "2021_06_01_09_15_call_v1");
                    SummaryService.DeleteSummary("20200305_143000_17");
                    HistoryService.DeleteRecord("MovieTranslation", "20200305_143000_3");
                    MigrationService.MigrateOldData();

                    // Two of the three CallMeeting records remain, so the deleted V1 record was
                    // not recreated.
                    Assert.Equal(2, (await HistoryService.GetHistoryListAsync("CallMeeting")).Count);
                    Assert.Empty(await HistoryService.GetHistoryListAsync("MovieTranslation"));
                    Assert.Empty(await SummaryService.GetSummaryListAsync());
                }
                finally
                {
                    Environment.CurrentDirectory = cwd;
                }
            }
        }
    }
}

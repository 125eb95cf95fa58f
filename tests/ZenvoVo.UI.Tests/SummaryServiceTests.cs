/*
 * Tests SummaryService persistence and aggregation inside a TempAppData sandbox, using the Record
 * and Msg helpers imported statically from HistoryServiceTests. Summaries are saved as
 * sum_<id>.json in a Summary folder, read back asynchronously and moved to Recycled on delete. The
 * folder follows CustomHistoryPath only while that directory exists. Aggregation receives
 * metadata-only records, so it must load messages saved by HistoryService; the test checks
 * start-time order and which text each mode picks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;
using ZenvoVo.UI.Models;
using ZenvoVo.UI.Services;
using static ZenvoVo.UI.Tests.HistoryServiceTests;

namespace ZenvoVo.UI.Tests
{
    public class SummaryServiceTests
    {
        private static SummaryRecord Summary(string id) => new SummaryRecord
        {
            Id = id, Title = "纪要", Content = "# 要点", CreatedAt = new DateTime(2024, 5, 1, 0, 0, 0, DateTimeKind.Utc),
            SourceRecordIds = new List<string> { "r1", "r2" }
        };

        [Fact]
        public async Task SaveListAndDeleteIntoRecycled()
        {
            using (var env = new TempAppData())
            {
                SummaryService.SaveSummary(Summary("s1"));
                string dir = Path.Combine(env.RennoVex, "Summary");
                Assert.True(File.Exists(Path.Combine(dir, "sum_s1.json")));

                // Assert.Single returns the only entry; its Content and SourceRecordIds must
                // survive the JSON round trip.
                var s = Assert.Single(await SummaryService.GetSummaryListAsync());
                Assert.Equal("# 要点", s.Content);
                Assert.Equal(new[] { "r1", "r2" }, s.SourceRecordIds);

                SummaryService.DeleteSummary("s1");
                Assert.Empty(await SummaryService.GetSummaryListAsync());
                // Deleting moves the file into Recycled under a name that begins "sum_s1_" and
                // adds a suffix.
                string recycled = Assert.Single(Directory.GetFiles(Path.Combine(dir, "Recycled")));
                Assert.StartsWith("sum_s1_", Path.GetFileName(recycled));
            }
        }

        [Fact]
        public void SummariesFollowCustomHistoryFolderOnlyWhenItExists()
        {
            using (var env = new TempAppData())
            {
                string custom = Path.Combine(env.Root, "custom");
                Directory.CreateDirectory(custom);
                AppConfigService.SaveConfig(new AppConfig { CustomHistoryPath = custom });
                SummaryService.SaveSummary(Summary("s1"));
                Assert.True(File.Exists(Path.Combine(custom, "Summary", "sum_s1.json")));
                // Because the custom folder exists, the default Summary folder is never even
                // created.
                Assert.False(Directory.Exists(Path.Combine(env.RennoVex, "Summary")));

                // This path does not exist, so the next save falls back to the default location.
                AppConfigService.SaveConfig(new AppConfig { CustomHistoryPath = Path.Combine(env.Root, "gone") });
                SummaryService.SaveSummary(Summary("s2"));
                Assert.True(File.Exists(Path.Combine(env.RennoVex, "Summary", "sum_s2.json")));
            }
        }

        // 每行走不同分支：CallMeeting 按说话人翻转，MeetingRecord 恒用原文，其余按 useOriginal，空白回退原文
        [Theory]
        [InlineData(true, "mr-o|me-o|you-t|ls-o|blank-o")]
        [InlineData(false, "mr-o|me-t|you-o|ls-t|blank-o")]
        public async Task AggregateOrdersByStartTimeAndPicksTextPerMode(bool useOriginal, string expected)
        {
            using (var env = new TempAppData())
            {
                // Minute offsets are meeting 1, call 2, live 3; the records are passed as live,
                // call, meeting, so output starting with the meeting fragment proves sorting by
                // start time.
                var call = Saved(Record("CallMeeting", "c", Msg("me-o", "me-t", true), Msg("you-o", "you-t", false)), 2);
                var meeting = Saved(Record("MeetingRecord", "m", Msg("mr-o", "mr-t")), 1);
                // A whitespace-only translation falls back to the original ("blank-o"), and the
                // all-empty message adds no compared text.
                var live = Saved(Record("LiveStream", "l", Msg("ls-o", "ls-t"), Msg("blank-o", " "), Msg("", "")), 3);

                string text = await SummaryService.AggregateContentForSummaryAsync(new[] { live, call, meeting }, useOriginal);

                // Splitting on both line endings drops empty lines, and "---" fragment headers are
                // left out of the comparison.
                var lines = text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                Assert.StartsWith("--- 会议片段 1: T-m", lines[0]);
                Assert.Equal(expected, string.Join("|", lines.Where(l => !l.StartsWith("---"))));
            }
        }

        // 保存后返回只含元数据的记录（如列表项），使汇总必须从磁盘加载消息
        private static HistoryRecord Saved(HistoryRecord r, int minute)
        {
            r.StartTime = r.StartTime.AddMinutes(minute);
            HistoryService.SaveRecord(r);
            // The returned copy has no Messages, as in a list item.
            return new HistoryRecord { Mode = r.Mode, Id = r.Id, Title = r.Title, StartTime = r.StartTime };
        }
    }
}

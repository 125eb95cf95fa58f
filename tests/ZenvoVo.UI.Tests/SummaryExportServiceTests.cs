/*
 * Exercises SummaryExportService's Word and PDF exports by writing files into a temp directory
 * owned by each test class instance, which Dispose removes. Word output is reopened read-only with
 * the OpenXml SDK, and its body paragraphs are compared by text, style id, numbering and run
 * formatting. PDF output is checked with iTextSharp for the file signature and an Identity-H font
 * on page one. PDF tests call CjkFont.Ensure first, and history exports use a two-message record
 * whose distinct texts show which field was picked for each speaker.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using iTextSharp.text.pdf;
using Xunit;
using ZenvoVo.UI.Models;
using ZenvoVo.UI.Services;

namespace ZenvoVo.UI.Tests
{
    public class SummaryExportServiceTests : IDisposable
    {
        /// <summary>
        /// A GUID in "N" format gives each instance its own folder, so tests that reuse file names
        /// such as h.docx never share a file.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "zenvo-export-" + Guid.NewGuid().ToString("N"));

        public SummaryExportServiceTests()
        {
            Directory.CreateDirectory(_dir);
            // The language is process-wide; assertions built from LanguageService.GetString only
            // match if the exporter reads labels in this same language.
            LanguageService.SetLanguage("zh-CN");
        }

        public void Dispose()
        {
            // Deletes recursively; an IOException, such as from a handle still open, is swallowed
            // so cleanup never fails a test.
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        /// <summary>PDF 导出要求 Fonts 目录（Mono: ~/.fonts）有 msyh.ttc 或 simsun.ttc：缺则把 wqy-zenhei.ttc 链接为 simsun.ttc</summary>
        internal static class CjkFont
        {
            public static void Ensure()
            {
                string dir = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
                // If either accepted font file is already present nothing changes; otherwise the
                // folder is created and ln -sf makes the link, replacing any existing entry of
                // that name.
                if (File.Exists(Path.Combine(dir, "msyh.ttc")) || File.Exists(Path.Combine(dir, "simsun.ttc"))) return;
                Directory.CreateDirectory(dir);
                // WaitForExit makes sure the link exists before the export looks for fonts.
                Process.Start("ln", $"-sf /usr/share/fonts/truetype/wqy/wqy-zenhei.ttc \"{Path.Combine(dir, "simsun.ttc")}\"").WaitForExit();
            }
        }

        /// <summary>
        /// The content mixes \r\n and \n endings and covers each form the Word test maps: three
        /// heading levels, "-" and "*" bullets, a quote, inline bold, a blank line and an unchecked
        /// checkbox.
        /// </summary>
        private static SummaryRecord Summary() => new SummaryRecord
        {
            Title = "周会纪要",
            CreatedAt = new DateTime(2024, 5, 6, 7, 8, 0, DateTimeKind.Utc),
            InputLanguage = "Chinese",
            OutputLanguage = "中文",
            Content = "# 一级\r\n## 二级\n### 三级\n- 甲\n* 乙\n> 引用\n\n普通 **加粗** 尾\n- [ ] 待办\n- 末项",
        };

        private static Paragraph[] Paragraphs(string docx)
        {
            // Paragraphs are deep-cloned so they stay usable after the using block disposes the
            // package.
            using (var doc = WordprocessingDocument.Open(docx, false))
                return doc.MainDocumentPart.Document.Body.Elements<Paragraph>().Select(p => (Paragraph)p.CloneNode(true)).ToArray();
        }

        private static void AssertCjkPdf(string pdf)
        {
            // The first four bytes must be the ASCII PDF signature.
            Assert.Equal("%PDF", Encoding.ASCII.GetString(File.ReadAllBytes(pdf), 0, 4));
            var reader = new PdfReader(pdf);
            Assert.True(reader.NumberOfPages >= 1);
            // Takes the font dictionary from page one's resources; the next assertion passes if
            // any font there uses Identity-H encoding.
            var fonts = reader.GetPageN(1).GetAsDict(PdfName.Resources).GetAsDict(PdfName.Font);
            // 中文字体以 Identity-H 嵌入
            Assert.Contains(fonts.Keys.Cast<PdfName>(), k => new PdfName(BaseFont.IDENTITY_H).Equals(fonts.GetAsDict(k).GetAsName(PdfName.Encoding)));
            // Closing the reader releases the file so Dispose can delete the directory.
            reader.Close();
        }

        [Fact]
        public void ExportToWord_MapsMarkdownToWordFormatting()
        {
            string path = Path.Combine(_dir, "s.docx");
            Assert.True(SummaryExportService.ExportToWord(Summary(), path));

            var ps = Paragraphs(path);
            Assert.Equal("周会纪要", ps[0].InnerText);
            // OpenXml font sizes are in half-points, so "40" is a 20-point title.
            Assert.Equal("40", ps[0].Descendants<FontSize>().First().Val.Value);
            Assert.StartsWith(LanguageService.GetString("Doc_GenTime") + ": ", ps[2].InnerText);
            // The metadata line ends with the input and output languages joined by " | ".
            Assert.EndsWith("依据:Chinese | 输出:中文", ps[2].InnerText);

            var body = ps.Skip(4).ToArray();
            // Ten content lines give nine paragraphs: the blank line yields none, markers and bold
            // asterisks are stripped, and the checkbox line is kept verbatim.
            Assert.Equal(new[] { "一级", "二级", "三级", "甲", "乙", "引用", "普通 加粗 尾", "- [ ] 待办", "末项" }, body.Select(p => p.InnerText));
            Assert.Equal(new[] { "Heading1", "Heading2", "Heading3" }, body.Take(3).Select(p => p.ParagraphProperties.ParagraphStyleId.Val.Value));
            // Indexes 3, 4 and 8 are the "-" bullet, the "*" bullet and the last item after the
            // checkbox.
            foreach (var i in new[] { 3, 4, 8 }) // 项目符号：列表段落 + 编号 1
            {
                Assert.Equal("ListParagraph", body[i].ParagraphProperties.ParagraphStyleId.Val.Value);
                Assert.Equal(1, body[i].ParagraphProperties.NumberingProperties.NumberingId.Val.Value);
            }
            Assert.Null(body[7].ParagraphProperties.NumberingProperties); // 复选框保留原文，不是列表项
            // Index 5 is the quote, which must carry exactly one Italic element set to true.
            Assert.True(body[5].Descendants<Italic>().Single().Val.Value);
            // Empty runs are dropped, leaving the three text pieces around the bold span; a run
            // counts as bold only when its Bold element carries an explicit true value.
            var runs = body[6].Elements<Run>().Where(r => r.InnerText != "").ToArray();
            Assert.Equal(new[] { false, true, false }, runs.Select(r => r.RunProperties.Bold?.Val?.Value == true));
            Assert.Equal("加粗", runs[1].InnerText);

            using (var doc = WordprocessingDocument.Open(path, false))
            {
                // The paragraphs reference the Heading1 style and numbering id 1, so the package
                // must define both.
                Assert.Contains(doc.MainDocumentPart.StyleDefinitionsPart.Styles.Elements<Style>(), s => s.StyleId == "Heading1");
                Assert.NotNull(doc.MainDocumentPart.NumberingDefinitionsPart);
            }
        }

        // 紧邻复选框之前的项目符号应留在复选框之前（"- [ ]" 也以 "- " 开头）
        [Fact]
        public void ExportToWord_BulletsBeforeCheckboxKeepOrder()
        {
            string path = Path.Combine(_dir, "c.docx");
            var r = Summary();
            r.Content = "- 甲\n- [x] 已办\n段落";
            Assert.True(SummaryExportService.ExportToWord(r, path));
            // The bullet stays first, and the checked "[x]" line is kept as written rather than
            // treated as a bullet.
            Assert.Equal(new[] { "甲", "- [x] 已办", "段落" }, Paragraphs(path).Skip(4).Select(p => p.InnerText));
        }

        [Fact]
        public void ExportToPdf_WritesPdfWithEmbeddedCjkFont()
        {
            CjkFont.Ensure();
            string path = Path.Combine(_dir, "s.pdf");
            Assert.True(SummaryExportService.ExportToPdf(Summary(), path));
            AssertCjkPdf(path);
        }

        [Fact]
        public void Exports_ReturnFalseWhenFileCannotBeWritten()
        {
            CjkFont.Ensure();
            // The "missing" subfolder is never created, so each write fails and each export must
            // return false instead of throwing.
            string bad = Path.Combine(_dir, "missing", "x");
            Assert.False(SummaryExportService.ExportToWord(Summary(), bad + ".docx"));
            Assert.False(SummaryExportService.ExportToPdf(Summary(), bad + ".pdf"));
            // The third argument selects the format: 0 writes Word, 1 writes PDF.
            Assert.False(SummaryExportService.ExportHistoryRecord(History("CallMeeting"), bad + ".docx", 0, 0));
            Assert.False(SummaryExportService.ExportHistoryRecord(History("CallMeeting"), bad + ".pdf", 1, 0));
        }

        // 我: Original=me1 Translated=me2；对方: Original=op1 Translated=op2
        private static HistoryRecord History(string mode) => new HistoryRecord
        {
            Id = "20240102_030405",
            Mode = mode,
            Title = "会议",
            Messages = new ObservableCollection<TranslationMessage>
            {
                new TranslationMessage { IsFromMe = true, OriginalText = "me1", TranslatedText = "me2", Timestamp = new DateTime(2024, 1, 2, 10, 20, 30) },
                new TranslationMessage { IsFromMe = false, OriginalText = "op1", TranslatedText = "op2" },
            },
        };

        /// <summary>
        /// contentType 0 exports both texts per message, 1 and 2 export one, and 3 leaves only
        /// speaker headers; in CallMeeting the opponent takes the opposite field from "me".
        /// </summary>
        [Theory]
        [InlineData("CallMeeting", 0, "ME|me1|me2|OP|op1|op2")]
        [InlineData("CallMeeting", 1, "ME|me1|OP|op2")] // 通话模式：对方原话存于 TranslatedText
        [InlineData("CallMeeting", 2, "ME|me2|OP|op1")]
        [InlineData("Translate", 1, "ME|me1|OP|op1")]
        [InlineData("Translate", 2, "ME|me2|OP|op2")]
        [InlineData("CallMeeting", 3, "ME|OP")]
        public void ExportHistoryRecord_Word_PicksTextsByContentTypeAndSpeaker(string mode, int contentType, string expected)
        {
            string path = Path.Combine(_dir, "h.docx");
            Assert.True(SummaryExportService.ExportHistoryRecord(History(mode), path, 0, contentType));

            var texts = Paragraphs(path).Select(p => p.InnerText).ToArray();
            Assert.Equal(LanguageService.GetString("Doc_RecordTitle") + "会议", texts[0]);
            // No StartTime is set, and the expected time matches the digits of the record Id.
            Assert.Equal(LanguageService.GetString("Doc_Time") + ": 2024-01-02 03:04:05", texts[2]);
            // Body paragraphs start at index 5 and empty ones are dropped; the header prefixes
            // collapse to ME and OP, and the second message has no timestamp, so it shows dashes.
            string body = string.Join("|", texts.Skip(5).Where(t => t != ""))
                .Replace($"[10:20:30] {LanguageService.GetString("Doc_Me")}:", "ME")
                .Replace($"[--:--:--] {LanguageService.GetString("Doc_Opponent")}:", "OP");
            Assert.Equal(expected, body);
        }

        [Fact]
        public void ExportHistoryRecord_NonZeroFormat_WritesPdf()
        {
            CjkFont.Ensure();
            string path = Path.Combine(_dir, "h.pdf");
            Assert.True(SummaryExportService.ExportHistoryRecord(History("CallMeeting"), path, 1, 0));
            AssertCjkPdf(path);
        }
    }
}

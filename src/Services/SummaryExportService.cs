/*
 * Writes records to disk as Word files through DocX or as PDF files through iTextSharp.
 * ExportToWord and ExportToPdf render a SummaryRecord's Markdown content with the same
 * line-by-line parser. The parser recognises three heading levels, task checkboxes, bullet lists,
 * blockquotes and inline bold, and it buffers consecutive list lines so each list is emitted as
 * one block. ExportHistoryRecord sends a HistoryRecord to the Word or PDF writer, which prints
 * each message with its time and speaker and picks the text to show from contentType and the
 * record's Mode. Every exporter traces any exception and returns false, or returns true once the
 * file is saved.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xceed.Document.NET;
using Xceed.Words.NET;
using iTextSharp.text.pdf;
using ZenvoVo.UI.Models;

namespace ZenvoVo.UI.Services
{
    /// <summary>
    /// 离线导出服务（支持 Word 与 PDF）
    /// 支持 Markdown 格式的基本排版
    /// </summary>
    public static class SummaryExportService
    {
        /// <summary>
        /// 导出为 Word (.docx) 格式
        /// </summary>
        public static bool ExportToWord(SummaryRecord record, string filePath)
        {
            // Any exception, from creating the document through saving it, is traced and turned
            // into a false result, so callers get no exception detail.
            try
            {
                // The document is built against filePath and only written to disk by Save at the
                // end.
                using (DocX document = DocX.Create(filePath, DocumentTypes.Document))
                {
                    // 插入标题
                    Paragraph title = document.InsertParagraph(record.Title);
                    // FontSize and Bold return the paragraph itself, so the chain ends by setting
                    // Alignment on that same title paragraph.
                    title.FontSize(20d).Bold(true).Alignment = Alignment.center;

                    // A paragraph holding a newline adds vertical space between the title, the
                    // metadata line and the body.
                    document.InsertParagraph("\n");

                    // 插入小字副标题信息
                    Paragraph metaParagraph = document.InsertParagraph($"{LanguageService.GetString("Doc_GenTime")}: {record.FormattedDate} | {record.LanguageTag}");
                    metaParagraph.FontSize(10d).Color(System.Drawing.Color.Gray).Alignment = Alignment.right;

                    document.InsertParagraph("\n");

                    // Markdown 文本解析方案
                    var lines = record.Content.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                    // Splitting on both '\n' and '\r' with RemoveEmptyEntries drops blank lines,
                    // including the empty piece between '\r' and '\n', so a blank line never ends
                    // a list. Whitespace-only lines survive and become empty paragraphs. A null
                    // Content throws and the export returns false. currentList holds a bulleted
                    // list that has been built but not yet placed in the document.
                    Xceed.Document.NET.List currentList = null;
                    
                    foreach (var line in lines)
                    {
                        var trimmed = line.Trim();
                        // Determine if it is a list item
                        bool isCheckbox = trimmed.StartsWith("- [ ]") || trimmed.StartsWith("- [x]") || trimmed.StartsWith("- [X]");
                        // Checkboxes are tested first because "- [ ]" also starts with "- ", and
                        // excluding them keeps a task line out of the bullet list. Trim removes
                        // indentation, so nested bullets become flat items of one list.
                        bool isListItem = (trimmed.StartsWith("- ") || trimmed.StartsWith("* ")) && !isCheckbox;
                        
                        // Any non-list line closes the pending list first, so the list is inserted
                        // ahead of that line and keeps its place in the output.
                        if (!isListItem && currentList != null)
                        {
                            // End of list, insert it
                            document.InsertList(currentList);
                            currentList = null;
                        }

                        // A heading needs the space after its hashes, so "#Title" falls through to
                        // a normal paragraph. "## " never matches "# " because its second
                        // character is '#', which makes the order of these checks safe.
                        if (trimmed.StartsWith("# "))
                        {
                            // The Substring lengths 2, 3 and 4 remove each marker together with
                            // its space, so "## Agenda" yields "Agenda".
                            Paragraph p = document.InsertParagraph(trimmed.Substring(2));
                            p.Heading(HeadingType.Heading1);
                        }
                        else if (trimmed.StartsWith("## "))
                        {
                            Paragraph p = document.InsertParagraph(trimmed.Substring(3));
                            p.Heading(HeadingType.Heading2);
                        }
                        else if (trimmed.StartsWith("### "))
                        {
                            Paragraph p = document.InsertParagraph(trimmed.Substring(4));
                            p.Heading(HeadingType.Heading3);
                        }
                        else if (isCheckbox)
                        {
                            Paragraph p = document.InsertParagraph(trimmed); // Keep raw for checkbox
                            p.FontSize(12d);
                        }
                        else if (isListItem)
                        {
                            string itemText = trimmed.Substring(2);
                            // The first item creates the list through AddList, which does not
                            // place it in the document. Later items are appended until the list is
                            // inserted above or after the loop.
                            if (currentList == null)
                            {
                                currentList = document.AddList(itemText, 0, ListItemType.Bulleted);
                            }
                            else
                            {
                                document.AddListItem(currentList, itemText);
                            }
                        }
                        else if (trimmed.StartsWith("> "))
                        {
                            // Blockquote handling
                            Paragraph p = document.InsertParagraph(trimmed.Substring(2));
                            // Only one "> " level is recognised: the marker is removed and the
                            // rest is shown in gray italic.
                            p.Italic().Color(System.Drawing.Color.DarkGray).FontSize(12d);
                        }
                        else
                        {
                            // Support bold text in normal paragraphs
                            Paragraph p = document.InsertParagraph();
                            // Splitting on a capturing group keeps the bold spans in the result.
                            // The lazy .*? pairs each "**" with the next one, so "a **b** c" gives
                            // "a ", "**b**" and " c".
                            var parts = Regex.Split(trimmed, @"(\*\*.*?\*\*)");
                            foreach (var part in parts)
                            {
                                // The length check rejects "****", which would leave no text. An
                                // unpaired "**" never forms a match and stays literal in a plain
                                // run.
                                if (part.StartsWith("**") && part.EndsWith("**") && part.Length > 4)
                                {
                                    p.Append(part.Substring(2, part.Length - 4)).Bold().FontSize(12d);
                                }
                                else
                                {
                                    p.Append(part).FontSize(12d);
                                }
                            }
                        }
                    }

                    // A list still pending when the content ends is inserted here; without this, a
                    // document ending in bullets would lose them.
                    if (currentList != null)
                    {
                        document.InsertList(currentList);
                    }

                    document.Save();
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Only the message is traced, not the stack trace.
                Trace.WriteLine($"Word 导出失败: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 导出为 PDF (.pdf) 格式
        /// </summary>
        public static bool ExportToPdf(SummaryRecord record, string filePath)
        {
            try
            {
                // FileMode.Create overwrites any existing file at filePath, and the stream stays
                // open for the writer until doc.Close completes the PDF.
                using (FileStream fs = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    // A4 page with 36-point margins on every side.
                    iTextSharp.text.Document doc = new iTextSharp.text.Document(iTextSharp.text.PageSize.A4, 36, 36, 36, 36);
                    PdfWriter.GetInstance(doc, fs);
                    doc.Open();

                    // 尝试查找常见中文字体 (微软雅黑 / 宋体)
                    string fontFolder = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
                    // The ",1" suffix selects a face inside the TrueType collection, as iTextSharp
                    // expects, so the existence check tests the bare file name. Only the first
                    // font is checked; if the fallback is also absent, CreateFont throws and the
                    // export returns false.
                    string cnFontPath = Path.Combine(fontFolder, "msyh.ttc,1");
                    if (!File.Exists(Path.Combine(fontFolder, "msyh.ttc")))
                    {
                        cnFontPath = Path.Combine(fontFolder, "simsun.ttc,1");
                    }

                    // IDENTITY_H with embedding lets the PDF show any character the font covers,
                    // including CJK text, without depending on the reader's installed fonts.
                    BaseFont bfChinese = BaseFont.CreateFont(cnFontPath, BaseFont.IDENTITY_H, BaseFont.EMBEDDED);

                    var fontTitle = new iTextSharp.text.Font(bfChinese, 18, iTextSharp.text.Font.BOLD);
                    var fontSubTitle = new iTextSharp.text.Font(bfChinese, 10, iTextSharp.text.Font.NORMAL, new iTextSharp.text.BaseColor(128,128,128));
                    var fontH1 = new iTextSharp.text.Font(bfChinese, 16, iTextSharp.text.Font.BOLD);
                    var fontH2 = new iTextSharp.text.Font(bfChinese, 14, iTextSharp.text.Font.BOLD);
                    var fontH3 = new iTextSharp.text.Font(bfChinese, 12, iTextSharp.text.Font.BOLD, new iTextSharp.text.BaseColor(64,64,64));
                    var fontNormal = new iTextSharp.text.Font(bfChinese, 11, iTextSharp.text.Font.NORMAL);
                    var fontItalic = new iTextSharp.text.Font(bfChinese, 11, iTextSharp.text.Font.ITALIC, new iTextSharp.text.BaseColor(64,64,64));

                    // 添加标题
                    doc.Add(new iTextSharp.text.Paragraph(record.Title, fontTitle) { Alignment = iTextSharp.text.Element.ALIGN_CENTER });
                    doc.Add(new iTextSharp.text.Paragraph("\n"));

                    // 添加生成时间与语言信息副标题及分隔线
                    doc.Add(new iTextSharp.text.Paragraph($"{LanguageService.GetString("Doc_GenTime")}: {record.FormattedDate} | {record.LanguageTag}", fontSubTitle) { Alignment = iTextSharp.text.Element.ALIGN_RIGHT });
                    // A thin gray rule spanning the full width, drawn slightly below the baseline,
                    // separates the header from the body.
                    doc.Add(new iTextSharp.text.Chunk(new iTextSharp.text.pdf.draw.LineSeparator(0.5f, 100f, new iTextSharp.text.BaseColor(192,192,192), iTextSharp.text.Element.ALIGN_CENTER, -2f)));
                    doc.Add(new iTextSharp.text.Paragraph("\n"));

                    // Markdown 解析方案
                    var lines = record.Content.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                    // The parser mirrors ExportToWord line for line. Only the rendering differs,
                    // with explicit fonts and spacing in place of Word styles.
                    iTextSharp.text.List currentList = null;

                    foreach (var line in lines)
                    {
                        var trimmed = line.Trim();
                        // Determine if it is a list item
                        bool isCheckbox = trimmed.StartsWith("- [ ]") || trimmed.StartsWith("- [x]") || trimmed.StartsWith("- [X]");
                        bool isListItem = (trimmed.StartsWith("- ") || trimmed.StartsWith("* ")) && !isCheckbox;

                        if (!isListItem && currentList != null)
                        {
                            doc.Add(currentList);
                            currentList = null;
                        }

                        if (trimmed.StartsWith("# "))
                        {
                            // Heading sizes step down through 16, 14 and 12 points, with extra
                            // space above each heading, in place of Word's heading styles.
                            iTextSharp.text.Paragraph p = new iTextSharp.text.Paragraph(trimmed.Substring(2), fontH1) { SpacingBefore = 10f, SpacingAfter = 5f };
                            doc.Add(p);
                        }
                        else if (trimmed.StartsWith("## "))
                        {
                            iTextSharp.text.Paragraph p = new iTextSharp.text.Paragraph(trimmed.Substring(3), fontH2) { SpacingBefore = 8f, SpacingAfter = 5f };
                            doc.Add(p);
                        }
                        else if (trimmed.StartsWith("### "))
                        {
                            iTextSharp.text.Paragraph p = new iTextSharp.text.Paragraph(trimmed.Substring(4), fontH3) { SpacingBefore = 6f, SpacingAfter = 5f };
                            doc.Add(p);
                        }
                        else if (isCheckbox)
                        {
                            // Substring(5) drops "- [ ]" or "- [x]". A checked item is drawn as a
                            // checked box, an open one as an empty box.
                            string cbText = trimmed.Substring(5).Trim();
                            // Index 3 is the character between the brackets: a space gives an
                            // empty box, while 'x' or 'X' gives a ticked box.
                            iTextSharp.text.Paragraph p = new iTextSharp.text.Paragraph((trimmed[3] == ' ' ? "☐ " : "☑ ") + cbText, fontNormal) { IndentationLeft = 15f };
                            doc.Add(p);
                        }
                        else if (isListItem)
                        {
                            string itemText = trimmed.Substring(2);
                            if (currentList == null)
                            {
                                // The list is created on the first item with a bullet symbol and a
                                // 15-point indent. It is added to the document when a non-list
                                // line or the end of the content is reached.
                                currentList = new iTextSharp.text.List(iTextSharp.text.List.UNORDERED, 15f);
                                currentList.SetListSymbol("•");
                            }
                            // The leading space separates the bullet symbol from the item text.
                            currentList.Add(new iTextSharp.text.ListItem(" " + itemText, fontNormal));
                        }
                        else if (trimmed.StartsWith("> "))
                        {
                            // Blockquote handling
                            string blockText = trimmed.Substring(2);
                            iTextSharp.text.Paragraph p = new iTextSharp.text.Paragraph(blockText, fontItalic) { IndentationLeft = 20f, SpacingBefore = 5f, SpacingAfter = 5f };
                            doc.Add(p);
                        }
                        else
                        {
                            // Normal paragraph with bold support
                            iTextSharp.text.Paragraph p = new iTextSharp.text.Paragraph();
                            p.SpacingAfter = 5f;
                            var parts = Regex.Split(trimmed, @"(\*\*.*?\*\*)");
                            foreach (var part in parts)
                            {
                                // Bold runs get a new bold font of the same face and size as
                                // fontNormal. The empty pieces that Regex.Split yields at the
                                // edges of a bold span are skipped, so no empty chunks are added.
                                if (part.StartsWith("**") && part.EndsWith("**") && part.Length > 4)
                                {
                                    p.Add(new iTextSharp.text.Chunk(part.Substring(2, part.Length - 4), new iTextSharp.text.Font(bfChinese, 11, iTextSharp.text.Font.BOLD)));
                                }
                                else if (!string.IsNullOrEmpty(part))
                                {
                                    p.Add(new iTextSharp.text.Chunk(part, fontNormal));
                                }
                            }
                            doc.Add(p);
                        }
                    }

                    if (currentList != null)
                    {
                        doc.Add(currentList);
                    }

                    // Close completes the PDF output before the using block disposes the stream.
                    doc.Close();
                    return true;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"PDF 导出失败: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 导出历史详细记录 (.docx / .pdf)
        /// </summary>
        /// <param name="record">勾选的历史记录</param>
        /// <param name="filePath">保存路径</param>
        /// <param name="formatType">格式：0 Word, 1 PDF</param>
        /// <param name="contentType">内容: 0 双语对照, 1 原文文稿, 2 译文脚本</param>
        public static bool ExportHistoryRecord(HistoryRecord record, string filePath, int formatType, int contentType)
        {
            // Only 0 selects Word; any other value, not just 1, produces a PDF.
            if (formatType == 0) // Word
            {
                return ExportHistoryToWord(record, filePath, contentType);
            }
            else // PDF
            {
                return ExportHistoryToPdf(record, filePath, contentType);
            }
        }

        /// <summary>
        /// Each message becomes a bold time-and-speaker line, followed by the text chosen by
        /// contentType and a blank paragraph.
        /// </summary>
        private static bool ExportHistoryToWord(HistoryRecord record, string filePath, int contentType)
        {
            try
            {
                using (DocX document = DocX.Create(filePath, DocumentTypes.Document))
                {
                    // The heading is the localized Doc_RecordTitle string followed directly by the
                    // record title, with no separator added.
                    document.InsertParagraph(LanguageService.GetString("Doc_RecordTitle") + record.Title).FontSize(18d).Bold().Alignment = Alignment.center;
                    document.InsertParagraph("\n");
                    document.InsertParagraph($"{LanguageService.GetString("Doc_Time")}: {record.FormattedTime}").FontSize(10d).Color(System.Drawing.Color.Gray).Alignment = Alignment.right;
                    // A centered row of 80 light-gray dashes acts as the separator line.
                    document.InsertParagraph(new string('-', 80)).Color(System.Drawing.Color.LightGray).Alignment = Alignment.center;
                    document.InsertParagraph("\n");

                    // A record without messages still produces a file containing only the header.
                    if (record.Messages != null)
                    {
                        foreach (var msg in record.Messages)
                        {
                            string speaker = msg.IsFromMe ? LanguageService.GetString("Doc_Me") : LanguageService.GetString("Doc_Opponent");
                            // Timestamps in the year 2000 or earlier, such as an unset DateTime
                            // whose year is 1, print as "--:--:--".
                            string timeStr = msg.Timestamp.Year > 2000 ? msg.Timestamp.ToString("HH:mm:ss") : "--:--:--";

                            document.InsertParagraph($"[{timeStr}] {speaker}:").Bold().FontSize(12d);

                            // contentType 0 shows both texts under the speaker line, with the
                            // translation in gray italic. Each text is skipped when empty.
                            if (contentType == 0) // Both
                            {
                                if (!string.IsNullOrEmpty(msg.OriginalText))
                                    document.InsertParagraph(msg.OriginalText).FontSize(12d);

                                if (!string.IsNullOrEmpty(msg.TranslatedText))
                                    document.InsertParagraph(msg.TranslatedText).FontSize(12d).Color(System.Drawing.Color.DarkGray).Italic(true);
                            }
                            else if (contentType == 1) // Source only
                            {
                                string sourceText = "";
                                // In CallMeeting mode the two fields swap for the other party's
                                // messages. For a message not from me with OriginalText "A" and
                                // TranslatedText "B", source export prints "B" and translation
                                // export prints "A". Other modes always use OriginalText as the
                                // source and TranslatedText as the translation.
                                if (record.Mode == "CallMeeting")
                                {
                                    sourceText = msg.IsFromMe ? msg.OriginalText : msg.TranslatedText;
                                }
                                else
                                {
                                    sourceText = msg.OriginalText;
                                }
                                
                                if (!string.IsNullOrEmpty(sourceText))
                                    document.InsertParagraph(sourceText).FontSize(12d);
                            }
                            else if (contentType == 2) // Translation only
                            {
                                string targetText = "";
                                if (record.Mode == "CallMeeting")
                                {
                                    targetText = msg.IsFromMe ? msg.TranslatedText : msg.OriginalText;
                                }
                                else
                                {
                                    targetText = msg.TranslatedText;
                                }
                                
                                if (!string.IsNullOrEmpty(targetText))
                                    document.InsertParagraph(targetText).FontSize(12d);
                            }

                            // A contentType outside 0 to 2 matches no branch, so the output holds
                            // only speaker lines and these blank paragraphs.
                            document.InsertParagraph(); // Empty line padding
                        }
                    }
                    document.Save();
                    return true;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"Word 历史记录导出失败: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Uses the same message selection as ExportHistoryToWord, written with iTextSharp fonts
        /// and 10-point indents, and the same font lookup as ExportToPdf, so a missing font file
        /// also makes it return false.
        /// </summary>
        private static bool ExportHistoryToPdf(HistoryRecord record, string filePath, int contentType)
        {
            try
            {
                // FileMode.Create overwrites an existing file. The header follows the Word layout
                // but uses a drawn rule instead of dashes.
                using (FileStream fs = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    iTextSharp.text.Document doc = new iTextSharp.text.Document(iTextSharp.text.PageSize.A4, 36, 36, 36, 36);
                    PdfWriter.GetInstance(doc, fs);
                    doc.Open();

                    string fontFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Fonts);
                    string cnFontPath = Path.Combine(fontFolder, "msyh.ttc,1");
                    if (!File.Exists(Path.Combine(fontFolder, "msyh.ttc")))
                    {
                        cnFontPath = Path.Combine(fontFolder, "simsun.ttc,1");
                    }

                    BaseFont bfChinese = BaseFont.CreateFont(cnFontPath, BaseFont.IDENTITY_H, BaseFont.EMBEDDED);

                    var fontTitle = new iTextSharp.text.Font(bfChinese, 16, iTextSharp.text.Font.BOLD);
                    var fontSubTitle = new iTextSharp.text.Font(bfChinese, 10, iTextSharp.text.Font.NORMAL, new iTextSharp.text.BaseColor(128,128,128));
                    var fontSpeaker = new iTextSharp.text.Font(bfChinese, 11, iTextSharp.text.Font.BOLD, new iTextSharp.text.BaseColor(24, 144, 255)); // Brand Color
                    var fontContent = new iTextSharp.text.Font(bfChinese, 11, iTextSharp.text.Font.NORMAL);
                    var fontTranslated = new iTextSharp.text.Font(bfChinese, 11, iTextSharp.text.Font.ITALIC, new iTextSharp.text.BaseColor(64,64,64));

                    doc.Add(new iTextSharp.text.Paragraph(LanguageService.GetString("Doc_RecordTitle") + record.Title, fontTitle) { Alignment = iTextSharp.text.Element.ALIGN_CENTER, SpacingAfter = 10 });
                    doc.Add(new iTextSharp.text.Paragraph($"{LanguageService.GetString("Doc_Time")}: {record.FormattedTime}", fontSubTitle) { Alignment = iTextSharp.text.Element.ALIGN_RIGHT, SpacingAfter = 10 });
                    doc.Add(new iTextSharp.text.Chunk(new iTextSharp.text.pdf.draw.LineSeparator(0.5f, 100f, new iTextSharp.text.BaseColor(192,192,192), iTextSharp.text.Element.ALIGN_CENTER, -2f)));
                    doc.Add(new iTextSharp.text.Paragraph("\n"));

                    if (record.Messages != null)
                    {
                        foreach (var msg in record.Messages)
                        {
                            string speaker = msg.IsFromMe ? LanguageService.GetString("Doc_Me") : LanguageService.GetString("Doc_Opponent");
                            string timeStr = msg.Timestamp.Year > 2000 ? msg.Timestamp.ToString("HH:mm:ss") : "--:--:--";

                            doc.Add(new iTextSharp.text.Paragraph($"[{timeStr}] {speaker}:", fontSpeaker));

                            // As in the Word version, the original and translated texts are both
                            // shown, the translation in gray italic, each indented 10 points.
                            if (contentType == 0)
                            {
                                if (!string.IsNullOrEmpty(msg.OriginalText))
                                    doc.Add(new iTextSharp.text.Paragraph(msg.OriginalText, fontContent) { IndentationLeft = 10f });
                                if (!string.IsNullOrEmpty(msg.TranslatedText))
                                    doc.Add(new iTextSharp.text.Paragraph(msg.TranslatedText, fontTranslated) { IndentationLeft = 10f });
                            }
                            else if (contentType == 1)
                            {
                                string sourceText = "";
                                if (record.Mode == "CallMeeting")
                                {
                                    sourceText = msg.IsFromMe ? msg.OriginalText : msg.TranslatedText;
                                }
                                else
                                {
                                    sourceText = msg.OriginalText;
                                }

                                if (!string.IsNullOrEmpty(sourceText))
                                    doc.Add(new iTextSharp.text.Paragraph(sourceText, fontContent) { IndentationLeft = 10f });
                            }
                            else if (contentType == 2)
                            {
                                string targetText = "";
                                if (record.Mode == "CallMeeting")
                                {
                                    targetText = msg.IsFromMe ? msg.TranslatedText : msg.OriginalText;
                                }
                                else
                                {
                                    targetText = msg.TranslatedText;
                                }

                                if (!string.IsNullOrEmpty(targetText))
                                    doc.Add(new iTextSharp.text.Paragraph(targetText, fontContent) { IndentationLeft = 10f });
                            }
                            // A newline paragraph after each message spaces the entries apart.
                            doc.Add(new iTextSharp.text.Paragraph("\n"));
                        }
                    }
                    doc.Close();
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Failures, including an unreadable font file or an unwritable path, are traced
                // and reported as false.
                Trace.WriteLine($"PDF 历史记录导出失败: {ex.Message}");
                return false;
            }
        }
    }
}

// DocX 库（Xceed.Words.NET / Xceed.Document.NET）的替身，基于 DocumentFormat.OpenXml，
// 只含 SummaryExportService 调用到的成员。
using System;
using System.Collections.Generic;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using W = DocumentFormat.OpenXml.Wordprocessing;
using Xceed.Document.NET;

namespace Xceed.Document.NET
{
    public enum DocumentTypes { Document }

    /// <summary>
    /// DocX's Alignment also has both (justified); this stub offers only left, center and right.
    /// </summary>
    public enum Alignment { left, center, right }

    public enum HeadingType { Heading1, Heading2, Heading3 }

    public enum ListItemType { Bulleted }

    /// <summary>
    /// 段落：格式方法作用于最后一个文本片段（InsertParagraph 的文本，或最近一次 Append 的文本）
    /// </summary>
    public class Paragraph
    {
        internal readonly W.Paragraph Xml = new W.Paragraph(new W.ParagraphProperties());
        private W.Run _run;
        private Alignment _alignment;

        internal Paragraph(string text)
        {
            Append(text);
        }

        private W.ParagraphProperties Props => Xml.ParagraphProperties;
        private W.RunProperties RunProps => _run.RunProperties;

        public Paragraph Append(string text)
        {
            _run = Xml.AppendChild(new W.Run(new W.RunProperties(), new W.Text(text) { Space = SpaceProcessingModeValues.Preserve }));
            return this;
        }

        // 字号以磅为单位，OpenXml 中为半磅
        public Paragraph FontSize(double fontSize)
        {
            // Rounds to the nearest half point, so 10.3 becomes 21 half-points; DocX instead
            // throws an ArgumentException for sizes that are not whole or half numbers or lie
            // outside its allowed range.
            string half = ((int)Math.Round(fontSize * 2)).ToString();
            RunProps.FontSize = new W.FontSize { Val = half };
            RunProps.FontSizeComplexScript = new W.FontSizeComplexScript { Val = half };
            return this;
        }

        public Paragraph Bold(bool isBold = true)
        {
            RunProps.Bold = new W.Bold { Val = isBold };
            return this;
        }

        public Paragraph Italic(bool isItalic = true)
        {
            RunProps.Italic = new W.Italic { Val = isItalic };
            return this;
        }

        public Paragraph Color(System.Drawing.Color c)
        {
            RunProps.Color = new W.Color { Val = $"{c.R:X2}{c.G:X2}{c.B:X2}" };
            return this;
        }

        public Alignment Alignment
        {
            get { return _alignment; }
            set
            {
                _alignment = value;
                var v = value == Alignment.center ? W.JustificationValues.Center
                      : value == Alignment.right ? W.JustificationValues.Right : W.JustificationValues.Left;
                Props.Justification = new W.Justification { Val = v };
            }
        }

        // 标题样式 Heading1..3 定义在 DocX.StylesXml 中
        public Paragraph Heading(HeadingType headingType)
        {
            Props.ParagraphStyleId = new W.ParagraphStyleId { Val = headingType.ToString() };
            return this;
        }

        // 设为项目符号列表项（编号定义见 DocX.NumberingXml，numId 1）
        internal void MakeBullet(int level)
        {
            Props.ParagraphStyleId = new W.ParagraphStyleId { Val = "ListParagraph" };
            Props.NumberingProperties = new W.NumberingProperties(
                new W.NumberingLevelReference { Val = level }, new W.NumberingId { Val = 1 });
        }
    }

    /// <summary>
    /// 列表：先收集列表项，InsertList 时才写入文档
    /// </summary>
    public class List
    {
        internal readonly List<Paragraph> Items = new List<Paragraph>();
        internal int Level;
    }
}

namespace Xceed.Words.NET
{
    /// <summary>
    /// 文档：内容先保存在内存中，Save 时写出 .docx（含样式与编号部件）
    /// </summary>
    public class DocX : IDisposable
    {
        private readonly string _path;
        private readonly W.Body _body = new W.Body();

        private DocX(string path)
        {
            _path = path;
        }

        public static DocX Create(string filename, DocumentTypes documentType = DocumentTypes.Document)
        {
            return new DocX(filename);
        }

        public Paragraph InsertParagraph()
        {
            return InsertParagraph("");
        }

        public Paragraph InsertParagraph(string text)
        {
            var p = new Paragraph(text);
            _body.AppendChild(p.Xml);
            return p;
        }

        /// <summary>
        /// listType is ignored and every list is bulleted, whereas DocX builds a numbered list for
        /// ListItemType.Numbered.
        /// </summary>
        public List AddList(string listText, int level, ListItemType listType)
        {
            return AddListItem(new List { Level = level }, listText);
        }

        public List AddListItem(List list, string listText)
        {
            var p = new Paragraph(listText);
            p.MakeBullet(list.Level);
            list.Items.Add(p);
            return list;
        }

        public List InsertList(List list)
        {
            foreach (var p in list.Items)
                _body.AppendChild(p.Xml);
            return list;
        }

        public void Save()
        {
            using (var doc = WordprocessingDocument.Create(_path, WordprocessingDocumentType.Document))
            {
                var main = doc.AddMainDocumentPart();
                main.Document = new W.Document((W.Body)_body.CloneNode(true));
                main.AddNewPart<StyleDefinitionsPart>().Styles = new W.Styles(StylesXml);
                main.AddNewPart<NumberingDefinitionsPart>().Numbering = new W.Numbering(NumberingXml);
            }
        }

        public void Dispose()
        {
        }

        private const string Ns = "xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"";

        private static string HeadingStyle(int n, int halfPoints) =>
            $"<w:style w:type=\"paragraph\" w:styleId=\"Heading{n}\"><w:name w:val=\"heading {n}\"/><w:basedOn w:val=\"Normal\"/>" +
            $"<w:next w:val=\"Normal\"/><w:qFormat/><w:pPr><w:keepNext/><w:spacing w:before=\"240\" w:after=\"120\"/><w:outlineLvl w:val=\"{n - 1}\"/></w:pPr>" +
            $"<w:rPr><w:b/><w:bCs/><w:color w:val=\"2F5496\"/><w:sz w:val=\"{halfPoints}\"/><w:szCs w:val=\"{halfPoints}\"/></w:rPr></w:style>";

        private static readonly string StylesXml =
            $"<w:styles {Ns}>" +
            "<w:docDefaults><w:rPrDefault><w:rPr><w:sz w:val=\"22\"/><w:szCs w:val=\"22\"/></w:rPr></w:rPrDefault>" +
            "<w:pPrDefault><w:pPr><w:spacing w:after=\"120\"/></w:pPr></w:pPrDefault></w:docDefaults>" +
            "<w:style w:type=\"paragraph\" w:default=\"1\" w:styleId=\"Normal\"><w:name w:val=\"Normal\"/><w:qFormat/></w:style>" +
            HeadingStyle(1, 32) + HeadingStyle(2, 28) + HeadingStyle(3, 24) +
            "<w:style w:type=\"paragraph\" w:styleId=\"ListParagraph\"><w:name w:val=\"List Paragraph\"/><w:basedOn w:val=\"Normal\"/>" +
            "<w:qFormat/><w:pPr><w:ind w:left=\"720\"/><w:contextualSpacing/></w:pPr></w:style>" +
            "</w:styles>";

        private static readonly string NumberingXml =
            $"<w:numbering {Ns}><w:abstractNum w:abstractNumId=\"0\"><w:multiLevelType w:val=\"hybridMultilevel\"/>" +
            string.Concat(Enumerable.Range(0, 9).Select(i =>
                $"<w:lvl w:ilvl=\"{i}\"><w:start w:val=\"1\"/><w:numFmt w:val=\"bullet\"/><w:lvlText w:val=\"\u2022\"/><w:lvlJc w:val=\"left\"/>" +
                $"<w:pPr><w:ind w:left=\"{720 * (i + 1)}\" w:hanging=\"360\"/></w:pPr></w:lvl>")) +
            "</w:abstractNum><w:num w:numId=\"1\"><w:abstractNumId w:val=\"0\"/></w:num></w:numbering>";
    }
}

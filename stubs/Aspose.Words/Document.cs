// Replaces Aspose.Words' Document, DocumentBuilder and their small companions (PageSetup, Font,
// ParagraphFormat, RowFormat, MailMerge, LayoutOptions, enums, exceptions, License), written from the engine's
// callers, not from the maker's code. Reading is in Readers.cs, writing in Writers.cs, layout in Layout.cs.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Aspose.Words.Drawing;
using Aspose.Words.Tables;

namespace Aspose.Words
{
    /// <summary>
    /// Document keeps its sections as child nodes and reads, saves, lays out and prints through
    /// Readers, Writers, the Layouter and PagePrinter. DocumentBuilder keeps a cursor paragraph and
    /// a stack of open tables, and inserts runs, breaks, tables, images and imported blocks after
    /// that paragraph. PageSetup stores width and height in points; setting a paper size or
    /// orientation rewrites them, and orientation is read back from whichever side is longer.
    /// </summary>
    public enum BreakType { ParagraphBreak, PageBreak, ColumnBreak, SectionBreakContinuous, SectionBreakNewPage, LineBreak }
    public enum ImportFormatMode { UseDestinationStyles, KeepSourceFormatting, KeepDifferentStyles }
    public enum LineStyle { None, Single, Thick, Double, Dot, Hairline }
    public enum Orientation { Portrait = 1, Landscape = 2 }
    public enum PaperSize { A3, A4, A5, B4, B5, Executive, Folio, Ledger, Legal, Letter, EnvelopeDL, Quarto, Statement, Tabloid, Paper10x14, Paper11x17, Custom }
    public enum ParagraphAlignment { Left, Center, Right, Justify }
    public enum RevisionsView { Final, Original }
    public enum SectionStart { Continuous, NewColumn, NewPage, EvenPage, OddPage }
    public enum HeightRule { AtLeast, Exactly, Auto }
    public enum SaveFormat { Unknown = 0, Doc = 10, Docx = 20, Rtf = 30, Html = 50, Mhtml = 51, Epub = 52, Text = 70, Odt = 60, Pdf = 40, Xps = 41, Tiff = 100, Png = 101, Bmp = 102, Jpeg = 104, Emf = 103, Gif = 105 }

    public class License
    {
        /// <summary>
        /// Both overloads ignore their argument and do nothing, where Aspose.Words reads and
        /// applies the license.
        /// </summary>
        public void SetLicense(string licenseName) { }
        public void SetLicense(Stream stream) { }
    }

    public class FileCorruptedException : Exception { public FileCorruptedException(string m) : base(m) { } }
    public class IncorrectPasswordException : Exception { public IncorrectPasswordException(string m) : base(m) { } }
    public class UnsupportedFileFormatException : Exception { public UnsupportedFileFormatException(string m) : base(m) { } }

    public class Shading { public Color BackgroundPatternColor { get; set; } = Color.Empty; }

    public class Font
    {
        public string Name { get; set; } = "Times New Roman";
        public double Size { get; set; } = 12;
        public bool Bold { get; set; }
        public bool Italic { get; set; }
        public bool Underline { get; set; }
        public Color Color { get; set; } = Color.Empty;
        public Shading Shading { get; internal set; } = new Shading();
        internal Font Clone() { var f = (Font)MemberwiseClone(); f.Shading = new Shading { BackgroundPatternColor = Shading.BackgroundPatternColor }; return f; }
    }

    public class ParagraphFormat
    {
        public ParagraphAlignment Alignment { get; set; }
        public double LeftIndent { get; set; }
        public double RightIndent { get; set; }
        public double FirstLineIndent { get; set; }
        /// <summary>Line spacing in points (12 = single).</summary>
        public double LineSpacing { get; set; } = 12;
        public double SpaceAfter { get; set; }
        internal ParagraphFormat Clone() => (ParagraphFormat)MemberwiseClone();
    }

    public class Border { public LineStyle LineStyle { get; set; } = LineStyle.Single; }
    public class BorderCollection { public LineStyle LineStyle { get; set; } = LineStyle.Single; }

    public class RowFormat
    {
        public BorderCollection Borders { get; internal set; } = new BorderCollection();
        public double Height { get; set; }
        public HeightRule HeightRule { get; set; } = HeightRule.Auto;
        internal RowFormat Clone() { var r = (RowFormat)MemberwiseClone(); r.Borders = new BorderCollection { LineStyle = Borders.LineStyle }; return r; }
    }

    public class PageSetup
    {
        double _w = 612, _h = 792;
        public double PageWidth { get => _w; set { _w = value; PaperSize = PaperSize.Custom; } }
        public double PageHeight { get => _h; set { _h = value; PaperSize = PaperSize.Custom; } }
        public double LeftMargin { get; set; } = 72;
        public double RightMargin { get; set; } = 72;
        public double TopMargin { get; set; } = 72;
        public double BottomMargin { get; set; } = 72;
        public SectionStart SectionStart { get; set; } = SectionStart.NewPage;
        public int FirstPageTray { get; set; }
        public int OtherPagesTray { get; set; }

        PaperSize _paper = PaperSize.Letter;
        public PaperSize PaperSize
        {
            get => _paper;
            set
            {
                _paper = value;
                var s = Sizes(value);
                if (s.HasValue) { bool land = Orientation == Orientation.Landscape; _w = land ? s.Value.Height : s.Value.Width; _h = land ? s.Value.Width : s.Value.Height; }
            }
        }

        public Orientation Orientation
        {
            get => _w > _h ? Orientation.Landscape : Orientation.Portrait;
            set { if (value != Orientation) { var t = _w; _w = _h; _h = t; } }
        }

        static SizeF? Sizes(PaperSize p)
        {
            switch (p)
            {
                case PaperSize.A3: return new SizeF(842, 1191);
                case PaperSize.A4: return new SizeF(595.3f, 841.9f);
                case PaperSize.A5: return new SizeF(419.5f, 595.3f);
                case PaperSize.B4: return new SizeF(728.5f, 1031.8f);
                case PaperSize.B5: return new SizeF(515.9f, 728.5f);
                case PaperSize.Executive: return new SizeF(522, 756);
                case PaperSize.Folio: return new SizeF(612, 936);
                case PaperSize.Ledger: return new SizeF(1224, 792);
                case PaperSize.Legal: return new SizeF(612, 1008);
                case PaperSize.Letter: return new SizeF(612, 792);
                case PaperSize.EnvelopeDL: return new SizeF(311.8f, 623.6f);
                case PaperSize.Quarto: return new SizeF(609.5f, 779.5f);
                case PaperSize.Statement: return new SizeF(396, 612);
                case PaperSize.Tabloid: case PaperSize.Paper11x17: return new SizeF(792, 1224);
                case PaperSize.Paper10x14: return new SizeF(720, 1008);
            }
            return null;
        }

        internal PageSetup Clone() { var p = (PageSetup)MemberwiseClone(); return p; }
    }

    public class MailMergeSettings
    {
        public string DataSource { get; set; } = "";
        public string Query { get; set; } = "";
    }

    public class MailMerge
    {
        readonly Document _doc;
        internal MailMerge(Document doc) { _doc = doc; }

        IEnumerable<Run> Fields => _doc.GetChildNodes(NodeType.Run, true).Cast<Run>().Where(r => r.MergeField != null);

        public string[] GetFieldNames() => Fields.Select(r => r.MergeField).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

        /// <summary>Puts the values in place of the merge fields of the same names.</summary>
        public void Execute(string[] fieldNames, object[] values)
        {
            foreach (var r in Fields.ToList())
            {
                int i = Array.FindIndex(fieldNames, n => string.Equals(n, r.MergeField, StringComparison.OrdinalIgnoreCase));
                if (i < 0) continue;
                r.Text = Convert.ToString(values[i]) ?? "";
                r.MergeField = null;
            }
        }
    }

    /// <summary>Base of documents (the engine passes newpage.Document to new Shape).</summary>
    public abstract class DocumentBase : CompositeNode
    {
        protected DocumentBase() : base(null) { Document = this; }
        public Node ImportNode(Node srcNode, bool isImportChildren)
        {
            var n = srcNode.Clone(isImportChildren);
            n.SetDocument(this);
            return n;
        }
    }

    public class SectionCollection : IEnumerable<Section>
    {
        readonly Document _doc;
        internal SectionCollection(Document doc) { _doc = doc; }
        List<Section> List => _doc.Children.OfType<Section>().ToList();
        public int Count => List.Count;
        public Section this[int index] => List[index];
        public void Add(Node section) => _doc.AppendChild(section);
        public void Clear() { foreach (var s in List) s.Remove(); }
        public IEnumerator<Section> GetEnumerator() => List.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class LayoutOptions
    {
        public Layout.IPageLayoutCallback Callback { get; set; }
    }

    public partial class Document : DocumentBase
    {
        internal int ExtractFirst = -1, ExtractCount;   // ExtractPages: the pages of the layout to keep

        public Document()
        {
            StubSupport.SystemFontResolver.Install();
            var s = new Section(this);
            AppendChild(s);
            s.Body.AppendChild(new Paragraph(this));
        }

        public Document(string fileName) : this(fileName, null) { }

        public Document(string fileName, Loading.LoadOptions loadOptions)
        {
            StubSupport.SystemFontResolver.Install();
            OriginalFileName = fileName;
            Readers.Read(this, File.ReadAllBytes(fileName), Path.GetExtension(fileName), loadOptions);
        }

        public Document(Stream stream) : this(stream, null) { }

        public Document(Stream stream, Loading.LoadOptions loadOptions)
        {
            StubSupport.SystemFontResolver.Install();
            var ms = new MemoryStream(); stream.CopyTo(ms);
            Readers.Read(this, ms.ToArray(), "", loadOptions);
        }

        public override NodeType NodeType => NodeType.Document;
        public string OriginalFileName { get; internal set; }
        public SectionCollection Sections => new SectionCollection(this);
        public Section FirstSection => Children.OfType<Section>().FirstOrDefault();
        public Range Range => new Range(this);
        public MailMerge MailMerge => new MailMerge(this);
        public MailMergeSettings MailMergeSettings { get; } = new MailMergeSettings();
        public Markup.CustomXmlPartCollection CustomXmlParts { get; } = new Markup.CustomXmlPartCollection();
        public LayoutOptions LayoutOptions { get; } = new LayoutOptions();
        public RevisionsView RevisionsView { get; set; }
        public bool ShowGrammaticalErrors { get; set; }
        public bool ShowSpellingErrors { get; set; }

        /// <summary>Pages of the simple layout (Layout.cs).</summary>
        public int PageCount => new Layouter(this).Run(null);

        /// <summary>
        /// Does nothing here, unlike Aspose.Words, which rebuilds the layout; PageCount already
        /// runs a fresh layout each time it is read.
        /// </summary>
        public void UpdatePageLayout() { }
        /// <summary>Field results are kept as they were read; merge fields are filled by MailMerge.</summary>
        public void UpdateFields() { }
        /// <summary>Revisions are read as their result (insertions kept, deletions dropped).</summary>
        public void AcceptAllRevisions() { }

        public override VisitorAction Accept(DocumentVisitor visitor)
        {
            if (visitor.VisitDocumentStart(this) == VisitorAction.Stop) return VisitorAction.Stop;
            if (AcceptChildren(visitor) == VisitorAction.Stop) return VisitorAction.Stop;
            return visitor.VisitDocumentEnd(this);
        }

        public override Node Clone(bool deep)
        {
            var d = new Document();
            d.Children.Clear();
            if (deep) foreach (var s in Children) d.AppendChild(s.Clone(true));
            d.OriginalFileName = OriginalFileName;
            d.ExtractFirst = ExtractFirst; d.ExtractCount = ExtractCount;
            return d;
        }

        public void AppendDocument(Document srcDoc, ImportFormatMode importFormatMode)
        {
            // importFormatMode is ignored: every source section is appended whole, with its own
            // formatting, whatever mode is passed.
            foreach (var s in srcDoc.Sections) AppendChild(ImportNode(s, true));
        }

        /// <summary>A document that holds the given pages (from 0) of this one's layout.</summary>
        public Document ExtractPages(int index, int count)
        {
            // Unlike Aspose.Words, the clone keeps all of the content and only records which
            // window of the layout to keep; offsets add up when calls are chained. For example, on
            // a 4-page layout, index 2 with count 5 gives ExtractCount = max(0, min(5, 4 − 2)) =
            // 2.
            var d = (Document)Clone(true);
            int first = ExtractFirst >= 0 ? ExtractFirst : 0;
            d.ExtractFirst = first + index;
            d.ExtractCount = Math.Max(0, Math.Min(count, PageCount - index));
            return d;
        }

        public void Save(string fileName) => Save(fileName, Writers.FormatOf(Path.GetExtension(fileName)));

        public void Save(string fileName, SaveFormat saveFormat)
        {
            using (var fs = File.Create(fileName)) Save(fs, saveFormat);
        }

        public void Save(string fileName, Saving.SaveOptions saveOptions)
        {
            using (var fs = File.Create(fileName)) Save(fs, saveOptions);
        }

        public void Save(Stream stream, SaveFormat saveFormat) => Save(stream, Saving.SaveOptions.CreateSaveOptions(saveFormat));

        public void Save(Stream stream, Saving.SaveOptions saveOptions) => Writers.Write(this, stream, saveOptions);

        /// <summary>Prints the laid-out pages (PrinterSettings.PrintRange/FromPage/ToPage honoured).</summary>
        public void Print(System.Drawing.Printing.PrinterSettings printerSettings, string documentName)
        {
            StubSupport.PagePrinter.Print(Writers.Pdf(this, null), printerSettings, documentName);
        }

        public void Print(System.Drawing.Printing.PrinterSettings printerSettings) => Print(printerSettings, OriginalFileName);
    }

    public class DocumentBuilder
    {
        readonly Document _doc;
        Paragraph _para;
        readonly Stack<(Table table, Row row, Cell cell, Paragraph outer)> _tables = new Stack<(Table, Row, Cell, Paragraph)>();

        public DocumentBuilder(Document doc)
        {
            _doc = doc;
            var body = doc.Sections.Count > 0 ? doc.Sections[doc.Sections.Count - 1].Body : ((Section)doc.AppendChild(new Section(doc))).Body;
            _para = body.Children.OfType<Paragraph>().LastOrDefault() ?? (Paragraph)body.AppendChild(new Paragraph(doc));
        }

        public Document Document => _doc;
        public Font Font { get; } = new Font();
        public ParagraphFormat ParagraphFormat { get; } = new ParagraphFormat();
        public RowFormat RowFormat { get; } = new RowFormat();
        public PageSetup PageSetup => _doc.Sections[_doc.Sections.Count - 1].PageSetup;

        CompositeNode Container => _para.ParentNode;

        void NewParagraph() => NewParagraphAfter(_para);

        void NewParagraphAfter(Node node)
        {
            var p = new Paragraph(_doc) { ParagraphFormat = ParagraphFormat.Clone() };
            node.ParentNode.InsertAfter(p, node);
            _para = p;
        }

        /// <summary>Puts blocks (paragraphs, tables) after the cursor's paragraph; the cursor ends in the last paragraph, or in a new one after a last table.</summary>
        void InsertBlocks(IEnumerable<Node> blocks, bool firstInline)
        {
            Node last = _para;
            bool first = firstInline;
            foreach (var b in blocks)
            {
                var n = _doc.ImportNode(b, true);
                if (first && n is Paragraph fp)
                {
                    // The first paragraph's content goes in at the cursor, as inline HTML does.
                    foreach (var c in ((CompositeNode)fp).ToList()) _para.AppendChild(c);
                    first = false;
                    continue;
                }
                first = false;
                last.ParentNode.InsertAfter(n, last);
                last = n;
                if (n is Paragraph p) _para = p;
            }
            if (!(last is Paragraph)) NewParagraphAfter(last);
        }

        public void Write(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            var lines = text.Replace("\r\n", "\r").Replace('\n', '\r').Split('\r');
            for (int i = 0; i < lines.Length; i++)
            {
                if (i > 0) NewParagraph();
                if (lines[i].Length > 0) { _para.ParagraphFormat = ParagraphFormat.Clone(); _para.AppendChild(new Run(_doc, lines[i]) { Font = Font.Clone() }); }
            }
        }

        public void Writeln(string text) { Write(text); NewParagraph(); }
        public void Writeln() => NewParagraph();

        public void InsertBreak(BreakType breakType)
        {
            // ColumnBreak, LineBreak and SectionBreakContinuous all just start a new paragraph,
            // and SectionBreakNewPage only sets a page break, with no new section. Aspose.Words
            // puts a line break inside the paragraph and starts a real section for a section
            // break.
            if (breakType == BreakType.PageBreak || breakType == BreakType.SectionBreakNewPage) { NewParagraph(); _para.PageBreakBefore = true; }
            else NewParagraph();
        }

        public Node InsertNode(Node node)
        {
            if (node is Table || node is Paragraph) { Container.InsertAfter(node, _para); NewParagraphAfter(node); }
            else _para.AppendChild(node);
            return node;
        }

        /// <summary>The HTML's text, tables and images become paragraphs, tables and shapes at the cursor.</summary>
        public void InsertHtml(string html)
        {
            var tmp = new Document();
            tmp.Children.Clear();
            Readers.ReadHtml(tmp, html, null);
            InsertBlocks(tmp.FirstSection.Body.Children.ToList(), true);
        }

        public Shape InsertImage(Image image, double width, double height)
        {
            var ms = new MemoryStream();
            image.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            var s = new Shape(_doc, ShapeType.Image) { Width = width > 0 ? width : image.Width * 72.0 / image.HorizontalResolution, Height = height > 0 ? height : image.Height * 72.0 / image.VerticalResolution, ImageBytes = ms.ToArray() };
            _para.AppendChild(s);
            return s;
        }

        public Shape InsertImage(Image image) => InsertImage(image, -1, -1);

        public Table StartTable()
        {
            var t = new Table(_doc) { Borders = RowFormat.Borders.LineStyle != LineStyle.None };
            Container.InsertAfter(t, _para);
            _tables.Push((t, null, null, _para));
            return t;
        }

        public Cell InsertCell()
        {
            var cur = _tables.Pop();
            if (cur.row == null) cur.row = (Row)cur.table.AppendChild(new Row(_doc) { RowFormat = RowFormat.Clone() });
            cur.cell = (Cell)cur.row.AppendChild(new Cell(_doc));
            _para = (Paragraph)cur.cell.AppendChild(new Paragraph(_doc) { ParagraphFormat = ParagraphFormat.Clone() });
            _tables.Push(cur);
            return cur.cell;
        }

        public Row EndRow()
        {
            var cur = _tables.Pop();
            var row = cur.row;
            cur.row = null; cur.cell = null;
            _tables.Push(cur);
            return row;
        }

        public Table EndTable()
        {
            var cur = _tables.Pop();
            _para = cur.outer;
            var after = new Paragraph(_doc);
            cur.table.ParentNode.InsertAfter(after, cur.table);
            _para = after;
            return cur.table;
        }

        public BookmarkStart StartBookmark(string name) => (BookmarkStart)_para.AppendChild(new BookmarkStart(_doc, name));
        public BookmarkEnd EndBookmark(string name) => (BookmarkEnd)_para.AppendChild(new BookmarkEnd(_doc, name));

        /// <summary>Inserts the blocks of another document at the cursor.</summary>
        public void InsertDocument(Document srcDoc, ImportFormatMode importFormatMode)
        {
            // importFormatMode is ignored here; the blocks of all source sections go in as one run
            // after the cursor, and no section breaks are kept.
            InsertBlocks(srcDoc.Sections.SelectMany(sec => sec.Body.Children).ToList(), false);
        }
    }
}

namespace Aspose.Words.Markup
{
    public class CustomXmlPart
    {
        public string Id { get; internal set; }
        public byte[] Data { get; set; }
    }

    public class CustomXmlPartCollection : List<CustomXmlPart> { }
}

namespace Aspose.Words.Layout
{
    public enum PageLayoutEvent { None, WatchDog, PartReflowStarted, PartReflowFinished, PartRenderingStarted, PartRendered, ConversionFinished }

    public interface IPageLayoutCallback
    {
        void Notify(PageLayoutCallbackArgs args);
    }

    public class PageLayoutCallbackArgs
    {
        internal PageLayoutCallbackArgs(PageLayoutEvent e, Document doc, int page) { Event = e; Document = doc; PageIndex = page; }
        public PageLayoutEvent Event { get; }
        public Document Document { get; }
        public int PageIndex { get; }
    }
}

namespace Aspose.Words.Loading
{
    public enum TxtLeadingSpacesOptions { ConvertToIndent, Preserve, Trim }
    public class LoadOptions { public string Password { get; set; } }
    public class TxtLoadOptions : LoadOptions { public TxtLeadingSpacesOptions LeadingSpacesOptions { get; set; } = TxtLeadingSpacesOptions.ConvertToIndent; }
    public class DocumentReaderPluginLoadException : Exception { public DocumentReaderPluginLoadException(string m) : base(m) { } }
}

namespace Aspose.Words.Saving
{
    public enum PdfCompliance { Pdf15, Pdf17, Pdf20, PdfA1a, PdfA1b, PdfA2a, PdfA2u, PdfUa1 }
    public enum ImageColorMode { None, Grayscale, BlackAndWhite }
    public enum ImagePixelFormat { Format16BppRgb555, Format24BppRgb, Format32BppRgb, Format32BppArgb, Format48BppRgb, Format64BppArgb, Format1bppIndexed }

    public class PageSet
    {
        internal readonly int[] Pages;     // null = all
        public PageSet(params int[] pages) { Pages = pages; }
        public static PageSet All => new PageSet(null);
    }

    public class PdfEncryptionDetails
    {
        public PdfEncryptionDetails(string userPassword, string ownerPassword) { UserPassword = userPassword; OwnerPassword = ownerPassword; }
        public string UserPassword { get; set; }
        public string OwnerPassword { get; set; }
    }

    public abstract class SaveOptions
    {
        public abstract SaveFormat SaveFormat { get; set; }
        public PageSet PageSet { get; set; } = PageSet.All;
        public bool UseAntiAliasing { get; set; }
        public bool UseHighQualityRendering { get; set; }

        public static SaveOptions CreateSaveOptions(SaveFormat saveFormat)
        {
            switch (saveFormat)
            {
                case SaveFormat.Pdf: return new PdfSaveOptions();
                case SaveFormat.Tiff: case SaveFormat.Png: case SaveFormat.Bmp: case SaveFormat.Jpeg: case SaveFormat.Gif: case SaveFormat.Emf: return new ImageSaveOptions(saveFormat);
                default: return new PlainSaveOptions(saveFormat);
            }
        }

        public static SaveOptions CreateSaveOptions(string fileName) => CreateSaveOptions(Writers.FormatOf(Path.GetExtension(fileName)));
    }

    internal class PlainSaveOptions : SaveOptions
    {
        public PlainSaveOptions(SaveFormat f) { SaveFormat = f; }
        public override SaveFormat SaveFormat { get; set; }
    }

    public class PdfSaveOptions : SaveOptions
    {
        public override SaveFormat SaveFormat { get => SaveFormat.Pdf; set { } }
        public PdfCompliance Compliance { get; set; } = PdfCompliance.Pdf17;
        public PdfEncryptionDetails EncryptionDetails { get; set; }
        public bool PreserveFormFields { get; set; }
    }

    public class ImageSaveOptions : SaveOptions
    {
        public ImageSaveOptions(SaveFormat saveFormat) { SaveFormat = saveFormat; }
        public override SaveFormat SaveFormat { get; set; }
        public ImageColorMode ImageColorMode { get; set; }
        public ImagePixelFormat PixelFormat { get; set; } = ImagePixelFormat.Format32BppArgb;
        public float Resolution { get; set; } = 96;
    }
}

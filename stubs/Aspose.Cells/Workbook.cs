// Replaces Aspose.Cells' Workbook, Worksheet, Cells, Cell, PageSetup, load and save options, enums,
// CellsException, CellsHelper and License, written from the engine's callers, not from the maker's code.
// Reading is in Readers.cs, the PDF layout and the writers in Writers.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Aspose.Cells
{
    public enum ExceptionType { FileFormat, IncorrectPassword, InvalidData, UnsupportedFeature, IO }
    public enum LoadDataFilterOptions { None = 0, CellData = 1, All = 0x7FFFFFFF }
    public enum PageOrientationType { Landscape, Portrait }
    public enum PrintCommentsType { PrintInPlace, PrintNoComments, PrintSheetEnd }
    public enum VisibilityType { Visible, Hidden, VeryHidden }
    public enum SaveFormat { Csv = 1, Xlsx = 6, Xlsm = 7, TabDelimited = 11, Ods = 14, Pdf = 13, Xls = 5, Auto = 0 }

    /// <summary>Paper kinds (the values of System.Drawing.Printing.PaperKind).</summary>
    public enum PaperSizeType { PaperLetter = 1, PaperLetterSmall = 2, PaperTabloid = 3, PaperLedger = 4, PaperLegal = 5, PaperStatement = 6, PaperExecutive = 7, PaperA3 = 8, PaperA4 = 9, PaperA4Small = 10, PaperA5 = 11, PaperB4 = 12, PaperB5 = 13, PaperFolio = 14, PaperQuarto = 15, Paper10x14 = 16, Paper11x17 = 17, PaperEnvelopeDL = 27 }

    public class CellsException : Exception
    {
        public CellsException(ExceptionType code, string message) : base(message) { Code = code; }
        public ExceptionType Code { get; }
    }

    public class License
    {
        /// <summary>
        /// Both overloads ignore their argument and do nothing, unlike Aspose.Cells, which reads
        /// and applies the license and throws on one that is not valid.
        /// </summary>
        public void SetLicense(string licenseName) { }
        public void SetLicense(Stream stream) { }
    }

    public static class CellsHelper
    {
        public static double DPI { get; set; } = 96;
    }

    public class LoadFilter
    {
        public LoadFilter(LoadDataFilterOptions options) { LoadDataFilterOptions = options; }
        public LoadDataFilterOptions LoadDataFilterOptions { get; set; }
    }

    public class LoadOptions
    {
        public string Password { get; set; }
        public LoadFilter LoadFilter { get; set; }
    }

    public class TxtLoadOptions : LoadOptions
    {
        public char Separator { get; set; } = ',';
    }

    public abstract class SaveOptions
    {
        public SaveFormat SaveFormat { get; protected set; }
    }

    public class XlsSaveOptions : SaveOptions
    {
        public XlsSaveOptions(SaveFormat saveFormat) { SaveFormat = saveFormat; }
    }

    public class PdfSaveOptions : SaveOptions
    {
        public PdfSaveOptions() { SaveFormat = SaveFormat.Pdf; }
        public Rendering.PdfCompliance Compliance { get; set; }
        /// <summary>
        /// OptimizationType is never read by the PDF writer, unlike Aspose.Cells, where MinimumSize
        /// makes a smaller file; of the Compliance values only PdfA1a and PdfA1b change the output.
        /// </summary>
        public Rendering.PdfOptimizationType OptimizationType { get; set; }
        public int PageIndex { get; set; }
        public int PageCount { get; set; } = int.MaxValue;
    }

    public class Cell
    {
        internal Cell(int row, int column, object value) { Row = row; Column = column; Value = value; }
        public int Row { get; }
        public int Column { get; }
        public object Value { get; set; }
        /// <summary>
        /// Gives the raw value's own text, with numbers and dates in the current culture and no
        /// number format applied, because this stub keeps no cell styles; DisplayStringValue
        /// returns this same text.
        /// </summary>
        public string StringValue => Value is double d ? d.ToString(CultureInfo.CurrentCulture) : Value is bool b ? (b ? "TRUE" : "FALSE") : Value is DateTime t ? t.ToString(CultureInfo.CurrentCulture) : Convert.ToString(Value) ?? "";
        public string DisplayStringValue => StringValue;
    }

    public class Cells : IEnumerable<Cell>
    {
        internal readonly Dictionary<(int r, int c), Cell> Map = new Dictionary<(int, int), Cell>();
        internal readonly Dictionary<int, double> ColumnWidths = new Dictionary<int, double>();   // in points

        /// <summary>Index of the last row holding data (-1 where none).</summary>
        public int MaxDataRow => Map.Count == 0 ? -1 : Map.Keys.Max(k => k.r);
        public int MaxDataColumn => Map.Count == 0 ? -1 : Map.Keys.Max(k => k.c);
        public Cell GetCell(int row, int column) => Map.TryGetValue((row, column), out var c) ? c : null;
        public Cell this[int row, int column] => GetCell(row, column) ?? (Map[(row, column)] = new Cell(row, column, null));
        internal void Put(int r, int c, object v) { if (v == null || v is string s && s.Length == 0) return; Map[(r, c)] = new Cell(r, c, v); }
        public IEnumerator<Cell> GetEnumerator() => Map.Values.OrderBy(c => c.Row).ThenBy(c => c.Column).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class PageSetup
    {
        internal double? PaperW, PaperH;   // inches (custom paper)
        public PaperSizeType PaperSize { get; set; } = PaperSizeType.PaperA4;
        public PageOrientationType Orientation { get; set; } = PageOrientationType.Portrait;
        /// <summary>
        /// BlackAndWhite and PrintComments are stored but never read by the layout in Writers,
        /// unlike Aspose.Cells, which applies both when rendering.
        /// </summary>
        public bool BlackAndWhite { get; set; }
        public bool PrintHeadings { get; set; }
        public bool PrintGridlines { get; set; }
        public PrintCommentsType PrintComments { get; set; } = PrintCommentsType.PrintNoComments;
        int _wide = 1, _tall = 1;
        public int FitToPagesWide { get => _wide; set { _wide = value; FitToPages = true; } }
        public int FitToPagesTall { get => _tall; set { _tall = value; FitToPages = true; } }
        internal bool FitToPages;
        int _zoom = 100;
        public int Zoom { get => _zoom; set { _zoom = value; FitToPages = false; } }
        internal double Margin = 36;   // points on each side

        public void CustomPaperSize(double width, double height) { PaperW = width; PaperH = height; }
        internal object MemberwiseCloneInternal() => MemberwiseClone();

        /// <summary>Paper size in points, orientation applied.</summary>
        internal (double w, double h) SizePt()
        {
            double w, h;
            if (PaperW.HasValue && PaperH.HasValue) { w = PaperW.Value * 72; h = PaperH.Value * 72; }
            else
            {
                try
                {
                    switch (PaperSize)
                    {
                        case PaperSizeType.PaperLetter: case PaperSizeType.PaperLetterSmall: w = 612; h = 792; break;
                        case PaperSizeType.PaperTabloid: case PaperSizeType.Paper11x17: w = 792; h = 1224; break;
                        case PaperSizeType.PaperLedger: w = 1224; h = 792; break;
                        case PaperSizeType.PaperLegal: w = 612; h = 1008; break;
                        case PaperSizeType.PaperStatement: w = 396; h = 612; break;
                        case PaperSizeType.PaperExecutive: w = 522; h = 756; break;
                        case PaperSizeType.PaperA3: w = 842; h = 1191; break;
                        case PaperSizeType.PaperA5: w = 420; h = 595; break;
                        case PaperSizeType.PaperB4: w = 729; h = 1032; break;
                        case PaperSizeType.PaperB5: w = 516; h = 729; break;
                        case PaperSizeType.PaperFolio: w = 612; h = 936; break;
                        case PaperSizeType.PaperQuarto: w = 610; h = 780; break;
                        case PaperSizeType.Paper10x14: w = 720; h = 1008; break;
                        case PaperSizeType.PaperEnvelopeDL: w = 312; h = 624; break;
                        default: w = 595; h = 842; break;
                    }
                }
                catch (Exception) { w = 595; h = 842; }
            }
            bool land = Orientation == PageOrientationType.Landscape;
            return land ? (Math.Max(w, h), Math.Min(w, h)) : (Math.Min(w, h), Math.Max(w, h));
        }
    }

    public class Worksheet : IDisposable
    {
        internal Worksheet(Workbook wb, string name) { Workbook = wb; Name = name; }
        public Workbook Workbook { get; internal set; }
        public string Name { get; set; }
        public Cells Cells { get; private set; } = new Cells();
        public PageSetup PageSetup { get; private set; } = new PageSetup();
        public VisibilityType VisibilityType { get; set; }
        public bool IsSelected { get; set; }

        public void Dispose() { }

        /// <summary>Sets each column's width to its widest value.</summary>
        public void AutoFitColumns()
        {
            foreach (var g in Cells.GroupBy(c => c.Column))
                Cells.ColumnWidths[g.Key] = Math.Max(20, g.Max(c => Writers.TextWidth(c.StringValue)) + 6);
        }

        /// <summary>Copies the cells, column widths and page setup of another sheet into this one.</summary>
        public void Copy(Worksheet source)
        {
            Cells = new Cells();
            foreach (var c in source.Cells) Cells.Map[(c.Row, c.Column)] = new Cell(c.Row, c.Column, c.Value);
            foreach (var kv in source.Cells.ColumnWidths) Cells.ColumnWidths[kv.Key] = kv.Value;
            var ps = source.PageSetup;
            PageSetup = (PageSetup)ps.MemberwiseCloneInternal();
            Name = source.Name;
        }
    }

    public class WorksheetCollection : IEnumerable<Worksheet>
    {
        internal readonly List<Worksheet> List = new List<Worksheet>();
        public int Count => List.Count;
        public Worksheet this[int index] => List[index];
        public Worksheet this[string name] => List.FirstOrDefault(w => string.Equals(w.Name, name, StringComparison.OrdinalIgnoreCase));
        public int ActiveSheetIndex { get; set; }
        public IEnumerator<Worksheet> GetEnumerator() => List.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Workbook : IDisposable
    {
        public Workbook()
        {
            StubSupport.SystemFontResolver.Install();
            Worksheets.List.Add(new Worksheet(this, "Sheet1") { IsSelected = true });
        }

        public Workbook(string file) : this(file, null) { }

        public Workbook(string file, LoadOptions loadOptions)
        {
            StubSupport.SystemFontResolver.Install();
            FileName = file;
            Readers.Read(this, File.ReadAllBytes(file), Path.GetExtension(file), loadOptions);
        }

        public Workbook(Stream stream, LoadOptions loadOptions = null)
        {
            StubSupport.SystemFontResolver.Install();
            var ms = new MemoryStream(); stream.CopyTo(ms);
            Readers.Read(this, ms.ToArray(), "", loadOptions);
        }

        public string FileName { get; set; }
        public WorksheetCollection Worksheets { get; } = new WorksheetCollection();

        public void Save(string fileName, SaveOptions saveOptions)
        {
            using (var fs = File.Create(fileName)) Save(fs, saveOptions);
        }

        /// <summary>
        /// Writers.FormatOf writes .xls, .xlsm and any extension it does not list as XLSX, unlike
        /// Aspose.Cells, which saves .xls in the Excel 97-2003 format.
        /// </summary>
        public void Save(string fileName) => Save(fileName, new XlsSaveOptions(Writers.FormatOf(Path.GetExtension(fileName))));
        public void Save(Stream stream, SaveOptions saveOptions) => Writers.Write(this, stream, saveOptions);

        public void Dispose() { }
    }
}

namespace Aspose.Cells.Rendering
{
    public enum PdfCompliance { None, Pdf15, PdfA1a, PdfA1b }
    public enum PdfOptimizationType { Standard, MinimumSize }
    public enum PrintingPageType { Default, IgnoreBlank, IgnoreStyle }

    public class ImageOrPrintOptions
    {
        /// <summary>
        /// PrintingPage and PrintWithStatusDialog are never read by the renders below, unlike
        /// Aspose.Cells, which honors them; Writers.Pages always leaves out pages with no cell.
        /// </summary>
        public PrintingPageType PrintingPage { get; set; }
        public bool PrintWithStatusDialog { get; set; } = true;
        public int PageIndex { get; set; }
        public int PageCount { get; set; } = int.MaxValue;
    }

    /// <summary>The pages of one worksheet (the layout of Writers.cs).</summary>
    public class SheetRender
    {
        readonly Worksheet _ws; readonly ImageOrPrintOptions _o;
        public SheetRender(Worksheet worksheet, ImageOrPrintOptions options) { _ws = worksheet; _o = options; }
        public int PageCount => Writers.Pages(_ws).Count;
        public void ToPrinter(System.Drawing.Printing.PrinterSettings printerSettings, string jobName)
            => StubSupport.PagePrinter.Print(Writers.Pdf(new[] { _ws }, _o.PageIndex, _o.PageCount, null), printerSettings, jobName);
    }

    /// <summary>The pages of all visible worksheets.</summary>
    public class WorkbookRender
    {
        readonly Workbook _wb; readonly ImageOrPrintOptions _o;
        public WorkbookRender(Workbook workbook, ImageOrPrintOptions options) { _wb = workbook; _o = options; }
        IEnumerable<Worksheet> Sheets => _wb.Worksheets.Where(w => w.VisibilityType == VisibilityType.Visible);
        public int PageCount => Sheets.Sum(w => Writers.Pages(w).Count);
        public void ToPrinter(System.Drawing.Printing.PrinterSettings printerSettings, string jobName)
            => StubSupport.PagePrinter.Print(Writers.Pdf(Sheets, _o.PageIndex, _o.PageCount, null), printerSettings, jobName);
    }
}

// Replaces Aspose.PDF's printing (namespace Aspose.Pdf.Printing: PageSettings, PrinterSettings, PaperSize,
// PaperSource, the event arguments and the conversions to System.Drawing.Printing; and the PdfViewer and
// PdfPrintPageInfo of Aspose.Pdf.Facades), written from the engine's callers (012_CaldaZa), not from the
// maker's code. Printing hands on to System.Drawing.Printing.PrintDocument; each page is rendered by PDFium
// (through the Devices of this library) at the printer's resolution and drawn on the printer's page.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using Aspose.Pdf.Devices;
using Aspose.Pdf.Printing;
using SDP = System.Drawing.Printing;

namespace Aspose.Pdf.Printing
{
    /// <summary>
    /// Printer and page settings mirror System.Drawing.Printing and convert to and from it.
    /// PdfViewer binds a document, builds the list of pages in the chosen range, and prints them
    /// through a PrintDocument. For each page it renders a bitmap at Resolution (at least 72 dpi)
    /// and draws it at the top-left corner of the margin bounds. It raises the page-settings event
    /// before each page and the start and end events around it; a page-settings handler can cancel
    /// the page or change its orientation, colour, margins, paper and source.
    /// </summary>
    public enum PrintRange { AllPages, SomePages }

    public enum Duplex { Default = -1, Simplex = 1, Vertical = 2, Horizontal = 3 }

    public sealed class PaperSize
    {
        public string PaperName { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int RawKind { get; set; }
        public PaperSize(string name, int width, int height) { PaperName = name; Width = width; Height = height; }
        public override string ToString() => $"[PaperSize {PaperName} Width={Width} Height={Height}]";
    }

    public sealed class PaperSource
    {
        public string SourceName { get; set; }
        public int RawKind { get; set; }
        public override string ToString() => $"[PaperSource {SourceName}]";
    }

    public sealed class PrinterSettings
    {
        public string PrinterName { get; set; }
        public short Copies { get; set; } = 1;
        public bool Collate { get; set; }
        public Duplex Duplex { get; set; } = Duplex.Default;
        public int FromPage { get; set; }
        public int ToPage { get; set; }
        public PrintRange PrintRange { get; set; }
        public bool PrintToFile { get; set; }
        public string PrintFileName { get; set; }
        public PageSettings DefaultPageSettings { get; set; }

        public PrinterSettings() { DefaultPageSettings = new PageSettings(this, false); }

        internal SDP.PrinterSettings ToNative()
        {
            var n = new SDP.PrinterSettings();
            if (!string.IsNullOrEmpty(PrinterName)) n.PrinterName = PrinterName;
            n.Copies = Copies;
            n.Collate = Collate;
            if (Duplex != Duplex.Default) n.Duplex = (SDP.Duplex)(int)Duplex;
            n.PrintRange = PrintRange == PrintRange.SomePages ? SDP.PrintRange.SomePages : SDP.PrintRange.AllPages;
            n.FromPage = FromPage;
            n.ToPage = ToPage;
            n.PrintToFile = PrintToFile;
            if (PrintToFile && !string.IsNullOrEmpty(PrintFileName)) n.PrintFileName = PrintFileName;
            n.DefaultPageSettings.Color = DefaultPageSettings.Color;
            return n;
        }

        internal static PrinterSettings FromNative(SDP.PrinterSettings n)
        {
            var s = new PrinterSettings
            {
                PrinterName = n.PrinterName, Copies = n.Copies, Collate = n.Collate, Duplex = (Duplex)(int)n.Duplex,
                FromPage = n.FromPage, ToPage = n.ToPage, PrintToFile = n.PrintToFile,
                PrintRange = n.PrintRange == SDP.PrintRange.SomePages ? PrintRange.SomePages : PrintRange.AllPages,
            };
            try { s.PrintFileName = n.PrintFileName; } catch { }
            s.DefaultPageSettings.Color = n.DefaultPageSettings.Color;
            return s;
        }
    }

    public sealed class PageSettings
    {
        public PageSettings() : this(new PrinterSettings(), true) { }
        internal PageSettings(PrinterSettings printer, bool attach) { if (attach) PrinterSettings = printer; }

        public bool Landscape { get; set; }
        public bool Color { get; set; } = true;
        public Margins Margins { get; set; } = new Margins(0, 0, 0, 0);
        public PaperSize PaperSize { get; set; }
        public PaperSource PaperSource { get; set; }
        public PrinterSettings PrinterSettings { get; set; }
    }

    public static class PaperSizeExtensions
    {
        public static PaperSize ToAsposePaperSize(this SDP.PaperSize size) =>
            size == null ? null : new PaperSize(size.PaperName, size.Width, size.Height) { RawKind = size.RawKind };

        public static SDP.PaperSize ToNativePaperSize(this PaperSize size) =>
            size == null ? null : new SDP.PaperSize(size.PaperName, size.Width, size.Height) { RawKind = size.RawKind };
    }

    public static class PaperSourceExtensions
    {
        public static PaperSource ToAsposePaperSource(this SDP.PaperSource source) =>
            source == null ? null : new PaperSource { SourceName = source.SourceName, RawKind = source.RawKind };

        public static SDP.PaperSource ToNativePaperSource(this PaperSource source) =>
            source == null ? null : new SDP.PaperSource { SourceName = source.SourceName, RawKind = source.RawKind };
    }

    public static class PageSettingsExtensions
    {
        public static SDP.PageSettings ToNativePageSettings(this PageSettings ps)
        {
            var n = new SDP.PageSettings(ps.PrinterSettings?.ToNative() ?? new SDP.PrinterSettings());
            n.Landscape = ps.Landscape;
            n.Color = ps.Color;
            if (ps.Margins != null) n.Margins = new SDP.Margins(ps.Margins.Left, ps.Margins.Right, ps.Margins.Top, ps.Margins.Bottom);
            if (ps.PaperSize != null) n.PaperSize = ps.PaperSize.ToNativePaperSize();
            if (ps.PaperSource != null) n.PaperSource = ps.PaperSource.ToNativePaperSource();
            return n;
        }

        public static PageSettings ToAsposePageSettings(this SDP.PageSettings n)
        {
            var ps = new PageSettings(PrinterSettings.FromNative(n.PrinterSettings), true)
            {
                Landscape = n.Landscape,
                Color = n.Color,
                Margins = new Margins(n.Margins.Left, n.Margins.Right, n.Margins.Top, n.Margins.Bottom),
            };
            try { ps.PaperSize = n.PaperSize.ToAsposePaperSize(); } catch { }
            try { ps.PaperSource = n.PaperSource.ToAsposePaperSource(); } catch { }
            return ps;
        }
    }

    public sealed class PdfQueryPageSettingsEventArgs : CancelEventArgs
    {
        public PageSettings PageSettings { get; set; }
        public PdfQueryPageSettingsEventArgs(PageSettings pageSettings) { PageSettings = pageSettings; }
    }

    public sealed class StartEndPageEventArgs : EventArgs
    {
        public int PageNumber { get; }
        public StartEndPageEventArgs(int pageNumber) { PageNumber = pageNumber; }
    }

    public sealed class CustomPrintEventArgs : EventArgs
    {
        public PrinterSettings PrinterSettings { get; set; }
        public PageSettings PageSettings { get; set; }
    }

    public delegate void QueryPageSettingsEventHandler(object sender, PdfQueryPageSettingsEventArgs e, Facades.PdfPrintPageInfo currentPageInfo);
}

namespace Aspose.Pdf.Facades
{
    public sealed class PdfPrintPageInfo
    {
        public int PageNumber { get; internal set; }
    }

    /// <summary>Prints a document page by page through System.Drawing.Printing.</summary>
    public sealed class PdfViewer : IDisposable
    {
        Document _doc;

        public string PrinterJobName { get; set; }
        public bool PrintPageDialog { get; set; }
        public bool PrintAsImage { get; set; } = true;
        public bool AutoResize { get; set; }
        public bool AutoRotate { get; set; }
        public HorizontalAlignment HorizontalAlignment { get; set; }
        public VerticalAlignment VerticalAlignment { get; set; }
        public int Resolution { get; set; } = 150;

        public event QueryPageSettingsEventHandler PdfQueryPageSettings;
        public event EventHandler<StartEndPageEventArgs> StartPage;
        public event EventHandler<StartEndPageEventArgs> EndPage;
        public event CancelEventHandler EndPrint;

        public void BindPdf(Document document) { _doc = document; }

        /// <summary>
        /// PrintPageDialog, PrintAsImage, AutoResize, AutoRotate and the two alignments are never
        /// read here. Every page is drawn as a bitmap at its own size from the margin corner, where
        /// Aspose's viewer acts on these settings.
        /// </summary>
        public void PrintDocumentWithSettings(PageSettings pageSettings, PrinterSettings printerSettings)
        {
            var pages = new List<int>();
            int count = _doc.Pages.Count;
            if (printerSettings.PrintRange == PrintRange.SomePages)
                for (int i = Math.Max(1, printerSettings.FromPage); i <= Math.Min(count, printerSettings.ToPage); i++) pages.Add(i);
            else
                for (int i = 1; i <= count; i++) pages.Add(i);
            if (pages.Count == 0) return;

            int pos = 0;
            using (var pd = new SDP.PrintDocument())
            {
                pd.PrinterSettings = printerSettings.ToNative();
                pd.DefaultPageSettings = pageSettings.ToNativePageSettings();
                pd.DefaultPageSettings.PrinterSettings = pd.PrinterSettings;
                pd.DocumentName = PrinterJobName ?? "PDF";
                pd.QueryPageSettings += (s, e) =>
                {
                    if (pos >= pages.Count) return;
                    var args = new PdfQueryPageSettingsEventArgs(e.PageSettings.ToAsposePageSettings());
                    PdfQueryPageSettings?.Invoke(this, args, new PdfPrintPageInfo { PageNumber = pages[pos] });
                    if (args.Cancel) { e.Cancel = true; return; }
                    var n = args.PageSettings.ToNativePageSettings();
                    e.PageSettings.Landscape = n.Landscape;
                    e.PageSettings.Color = n.Color;
                    e.PageSettings.Margins = n.Margins;
                    if (args.PageSettings.PaperSize != null) e.PageSettings.PaperSize = n.PaperSize;
                    if (args.PageSettings.PaperSource != null) e.PageSettings.PaperSource = n.PaperSource;
                };
                pd.PrintPage += (s, e) =>
                {
                    int number = pages[pos];
                    StartPage?.Invoke(this, new StartEndPageEventArgs(number));
                    var page = _doc.Pages[number];
                    var bounds = e.MarginBounds;   // hundredths of an inch
                    int dpi = Math.Max(72, Resolution);
                    var dev = new BmpDevice(new Resolution(dpi));
                    using (var bmp = dev.Render(page, false))
                    {
                        double wIn = bmp.Width / (double)dpi, hIn = bmp.Height / (double)dpi;
                        e.Graphics.DrawImage(bmp, new RectangleF(bounds.Left, bounds.Top, (float)(wIn * 100), (float)(hIn * 100)));
                    }
                    EndPage?.Invoke(this, new StartEndPageEventArgs(number));
                    pos++;
                    e.HasMorePages = pos < pages.Count;
                };
                pd.EndPrint += (s, e) => EndPrint?.Invoke(this, new CancelEventArgs(e.Cancel));
                pd.Print();
            }
        }

        public void Close() { _doc = null; }

        public void Dispose() => Close();
    }
}

// Part of the stand-ins in stubs/ (see README.md here): prints the pages of a PDF held in memory through
// System.Drawing.Printing; each page is rendered by PDFium (PdfiumRender) at the printer's resolution and
// scaled to the printable area. Written for these stubs.
using System;
using System.Drawing;
using System.Drawing.Printing;

namespace StubSupport
{
    internal static class PagePrinter
    {
        /// <summary>Prints the pages (PrintRange SomePages: FromPage..ToPage, from 1) of the PDF; returns the number of pages sent.</summary>
        public static int Print(byte[] pdf, PrinterSettings settings, string jobName)
        {
            int count = PdfiumRender.PageCount(pdf);
            int first = 1, last = count;
            if (settings.PrintRange == PrintRange.SomePages) { first = Math.Max(1, settings.FromPage); last = Math.Min(count, settings.ToPage); }
            if (first > last) return 0;
            int page = first, printed = 0;
            using (var pd = new PrintDocument { PrinterSettings = settings, DocumentName = jobName ?? "document" })
            {
                pd.PrintPage += (s, e) =>
                {
                    float dpi = Math.Max(72, Math.Max(e.Graphics.DpiX, e.Graphics.DpiY));
                    dpi = Math.Min(dpi, 300);
                    using (var bmp = PdfiumRender.Render(pdf, page - 1, dpi, dpi))
                    {
                        var area = e.MarginBounds;
                        float sx = area.Width / (bmp.Width * 100f / dpi), sy = area.Height / (bmp.Height * 100f / dpi);
                        float sc = Math.Min(1f, Math.Min(sx, sy));
                        e.Graphics.DrawImage(bmp, new RectangleF(area.Left, area.Top, bmp.Width * 100f / dpi * sc, bmp.Height * 100f / dpi * sc));
                    }
                    printed++;
                    page++;
                    e.HasMorePages = page <= last;
                };
                pd.Print();
            }
            return printed;
        }
    }
}

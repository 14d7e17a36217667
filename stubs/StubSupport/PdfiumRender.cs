// Part of the stand-ins in stubs/ (see README.md here): renders a page of a PDF held in memory with PDFium
// through the stub project ../Patagames.Pdf (bblanchon.PDFium.Linux). Written for these stubs.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using Patagames.Pdf;
using Patagames.Pdf.Enums;

namespace StubSupport
{
    internal static class PdfiumRender
    {
        public static int PageCount(byte[] pdf)
        {
            using (var doc = Patagames.Pdf.Net.PdfDocument.Load(pdf)) return doc.Pages.Count;
        }

        /// <summary>Page index (from 0) at dpiX x dpiY on white (or transparent), as a 32-bit bitmap.</summary>
        public static Bitmap Render(byte[] pdf, int index, double dpiX, double dpiY, bool annotations = true, bool gray = false, bool transparent = false, string password = null)
        {
            using (var doc = Patagames.Pdf.Net.PdfDocument.Load(pdf, null, password))
            {
                var page = doc.Pages[index];
                int w = Math.Max(1, (int)Math.Round(page.Width * dpiX / 72.0));
                int h = Math.Max(1, (int)Math.Round(page.Height * dpiY / 72.0));
                var flags = RenderFlags.None;
                if (annotations) flags |= RenderFlags.FPDF_ANNOT;
                if (gray) flags |= RenderFlags.FPDF_GRAYSCALE;
                using (var bmp = new Patagames.Pdf.Net.PdfBitmap(w, h, true))
                {
                    if (!transparent) bmp.FillRect(0, 0, w, h, new FS_COLOR(255, 255, 255, 255));
                    page.Render(bmp, 0, 0, w, h, PageRotate.Normal, flags);
                    var copy = new Bitmap(w, h, PixelFormat.Format32bppArgb);
                    using (var g = Graphics.FromImage(copy)) g.DrawImageUnscaled(bmp.Image, 0, 0);
                    copy.SetResolution((float)dpiX, (float)dpiY);
                    return copy;
                }
            }
        }

        /// <summary>Page size in points.</summary>
        public static SizeF PageSize(byte[] pdf, int index)
        {
            using (var doc = Patagames.Pdf.Net.PdfDocument.Load(pdf)) { var p = doc.Pages[index]; return new SizeF(p.Width, p.Height); }
        }
    }
}

// Replaces EO.Pdf's PdfDocument, PdfPage, PdfPageCollection, PdfStandard, PdfRender, Contents.PdfImageContent,
// Drawing.PdfImage, Runtime and EO.Base.Runtime, written from the engine's callers, not from the maker's code.
// A document is a list of pages, each either a page of a PDF (kept as bytes) or a new page with image
// contents; saving hands the pages on to PDFsharp 6.2.4 (PDF/A identification through SetPdfA); PdfRender
// renders pages with PDFium (../Patagames.Pdf).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using PdfSharp.Drawing;
using PdfSharp.Pdf.IO;

namespace EO.Base
{
    public static class Runtime
    {
        public static bool EnableEOWP { get; set; }
    }
}

namespace EO.Pdf
{
    public enum PdfStandard { None, PdfA, PdfA1a, PdfA1b }

    public static class Runtime
    {
        public static void AddLicense(string license) { }
    }

    public class PdfPage
    {
        internal byte[] SourcePdf; internal int SourceIndex;   // a page of an existing PDF, or
        internal readonly List<Contents.PdfContent> Items = new List<Contents.PdfContent>();   // the contents of a new page
        internal PdfPage() { }

        /// <summary>The page size in inches.</summary>
        public SizeF Size { get; set; } = new SizeF(8.5f, 11f);
        public PdfContentList Contents => new PdfContentList(this);
    }

    public class PdfContentList
    {
        readonly PdfPage _page;
        internal PdfContentList(PdfPage page) { _page = page; }
        public void Add(Contents.PdfContent content) => _page.Items.Add(content);
        public int Count => _page.Items.Count;
    }

    public class PdfPageCollection : IEnumerable<PdfPage>
    {
        internal readonly List<PdfPage> List = new List<PdfPage>();
        public int Count => List.Count;
        public PdfPage this[int index] => List[index];
        public PdfPage Add() { var p = new PdfPage(); List.Add(p); return p; }
        public IEnumerator<PdfPage> GetEnumerator() => List.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class PdfDocument
    {
        public PdfDocument() { StubSupport.SystemFontResolver.Install(); }

        public PdfDocument(string fileName) : this() { AddPdf(File.ReadAllBytes(fileName)); }

        public PdfDocument(Stream stream) : this() { var ms = new MemoryStream(); stream.CopyTo(ms); AddPdf(ms.ToArray()); }

        public PdfPageCollection Pages { get; } = new PdfPageCollection();
        public PdfStandard Standard { get; set; }
        public bool EmbedFont { get; set; }

        /// <summary>Appends the pages of a PDF.</summary>
        internal void AddPdf(byte[] pdf)
        {
            var src = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import);
            for (int i = 0; i < src.PageCount; i++)
                Pages.List.Add(new PdfPage { SourcePdf = pdf, SourceIndex = i, Size = new SizeF((float)(src.Pages[i].Width.Point / 72), (float)(src.Pages[i].Height.Point / 72)) });
        }

        internal byte[] ToBytes()
        {
            var pdf = new PdfSharp.Pdf.PdfDocument();
            var sources = new Dictionary<byte[], PdfSharp.Pdf.PdfDocument>();
            foreach (var p in Pages)
            {
                if (p.SourcePdf != null)
                {
                    if (!sources.TryGetValue(p.SourcePdf, out var src)) sources[p.SourcePdf] = src = PdfReader.Open(new MemoryStream(p.SourcePdf), PdfDocumentOpenMode.Import);
                    pdf.AddPage(src.Pages[p.SourceIndex]);
                    continue;
                }
                var page = pdf.AddPage();
                page.Width = XUnit.FromInch(p.Size.Width); page.Height = XUnit.FromInch(p.Size.Height);
                using (var g = XGraphics.FromPdfPage(page))
                    foreach (var c in p.Items) c.Draw(g, p.Size.Height * 72);
            }
            if (Standard != PdfStandard.None) pdf.SetPdfA();
            var ms = new MemoryStream();
            pdf.Save(ms, false);
            return ms.ToArray();
        }

        public void Save(string fileName) => File.WriteAllBytes(fileName, ToBytes());
        public void Save(Stream stream) { var b = ToBytes(); stream.Write(b, 0, b.Length); }
    }

    /// <summary>Renders the pages of a document with PDFium.</summary>
    public class PdfRender : IDisposable
    {
        byte[] _pdf;
        public static PdfRender Create() => new PdfRender();
        public void Load(PdfDocument doc) => _pdf = doc.ToBytes();
        public void Load(string fileName) => _pdf = File.ReadAllBytes(fileName);

        /// <summary>The page (from 0) as an image at dpi.</summary>
        public Image Render(int pageIndex, int dpi)
        {
            var bmp = StubSupport.PdfiumRender.Render(_pdf, pageIndex, dpi, dpi);
            var rgb = new Bitmap(bmp.Width, bmp.Height, PixelFormat.Format24bppRgb);
            rgb.SetResolution(dpi, dpi);
            using (var g = Graphics.FromImage(rgb)) { g.Clear(Color.White); g.DrawImageUnscaled(bmp, 0, 0); }
            bmp.Dispose();
            return rgb;
        }

        public void Dispose() => _pdf = null;
    }
}

namespace EO.Pdf.Drawing
{
    public class PdfImage
    {
        internal readonly byte[] Png; internal readonly double WidthPt, HeightPt;
        public PdfImage(Image image)
        {
            using (var ms = new MemoryStream()) { image.Save(ms, ImageFormat.Png); Png = ms.ToArray(); }
            WidthPt = image.Width * 72.0 / (image.HorizontalResolution > 0 ? image.HorizontalResolution : 96);
            HeightPt = image.Height * 72.0 / (image.VerticalResolution > 0 ? image.VerticalResolution : 96);
        }
    }
}

namespace EO.Pdf.Contents
{
    public abstract class PdfContent
    {
        public PdfMatrix GfxMatrix { get; } = new PdfMatrix();
        internal abstract void Draw(XGraphics g, double pageHeightPt);
    }

    /// <summary>An offset (points, from the page's bottom left) and scale for a content.</summary>
    public class PdfMatrix
    {
        internal float Dx, Dy, Sx = 1, Sy = 1;
        public void Translate(float x, float y) { Dx += x; Dy += y; }
        public void Scale(float x, float y) { Sx *= x; Sy *= y; }
    }

    public class PdfImageContent : PdfContent
    {
        readonly Drawing.PdfImage _image;
        bool _auto;
        public PdfImageContent(Drawing.PdfImage image) { _image = image; }

        /// <summary>The image is drawn at its own size (pixels at its resolution).</summary>
        public void AutoScale() => _auto = true;

        internal override void Draw(XGraphics g, double pageHeightPt)
        {
            double w = _image.WidthPt * GfxMatrix.Sx, h = _image.HeightPt * GfxMatrix.Sy;
            if (!_auto) { w = GfxMatrix.Sx; h = GfxMatrix.Sy; }
            using (var xi = XImage.FromStream(new MemoryStream(_image.Png)))
                g.DrawImage(xi, GfxMatrix.Dx, pageHeightPt - GfxMatrix.Dy - h, w, h);
        }
    }
}

// Replaces Aspose.PDF's Page, Rectangle, Point, Matrix, Rotation, PageInfo, MarginInfo and Paragraphs
// (namespace Aspose.Pdf), written from the engine's callers (012_CaldaZa), not from the maker's code.
// Hands on to PDFsharp 6.2.4: the page boxes and /Rotate of PdfPage; what the engine draws on a page
// (content operators, text, stamps, images) is kept with the page and written into its content streams
// (raw operators through PdfContents, text and images through XGraphics) before the document is saved
// or rendered, so that later changes to a fragment's position still count, as the callers expect.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Aspose.Pdf.Annotations;
using PdfSharp.Drawing;
using PsPage = PdfSharp.Pdf.PdfPage;
using PsRect = PdfSharp.Pdf.PdfRectangle;
using PsDictionary = PdfSharp.Pdf.PdfDictionary;

namespace Aspose.Pdf
{
    public enum Rotation { None = 0, on90 = 1, on180 = 2, on270 = 3 }

    public enum HorizontalAlignment { None, Left, Center, Right, Justify }

    public enum VerticalAlignment { None, Top, Center, Bottom }

    public sealed class Point
    {
        public double X { get; set; }
        public double Y { get; set; }
        public Point(double x, double y) { X = x; Y = y; }
    }

    public sealed class Rectangle
    {
        public double LLX { get; set; }
        public double LLY { get; set; }
        public double URX { get; set; }
        public double URY { get; set; }

        public Rectangle(double llx, double lly, double urx, double ury) { LLX = llx; LLY = lly; URX = urx; URY = ury; }

        /// <summary>With normalizeCoordinates the corners are ordered so that LL is below and left of UR.</summary>
        public Rectangle(double llx, double lly, double urx, double ury, bool normalizeCoordinates) : this(llx, lly, urx, ury)
        {
            if (normalizeCoordinates)
            {
                LLX = Math.Min(llx, urx); URX = Math.Max(llx, urx);
                LLY = Math.Min(lly, ury); URY = Math.Max(lly, ury);
            }
        }

        public double Width => URX - LLX;
        public double Height => URY - LLY;

        public System.Drawing.Rectangle ToRect() =>
            new System.Drawing.Rectangle((int)Math.Round(LLX), (int)Math.Round(LLY), (int)Math.Round(Width), (int)Math.Round(Height));

        internal static Rectangle From(PsRect r) => new Rectangle(r.X1, r.Y1, r.X2, r.Y2, true);
        internal PsRect ToPs() => new PsRect(new XPoint(LLX, LLY), new XPoint(URX, URY));
    }

    /// <summary>A PDF transformation matrix [a b c d e f].</summary>
    public sealed class Matrix
    {
        public double A, B, C, D, E, F;

        public Matrix(double a, double b, double c, double d, double e, double f) { A = a; B = b; C = c; D = d; E = e; F = f; }

        public Matrix(double[] m) : this(m[0], m[1], m[2], m[3], m[4], m[5]) { }

        internal double[] Data => new[] { A, B, C, D, E, F };

        public Point Transform(Point p) => new Point(A * p.X + C * p.Y + E, B * p.X + D * p.Y + F);

        /// <summary>The bounding box of the transformed rectangle.</summary>
        public Rectangle Transform(Rectangle r)
        {
            var pts = new[] { Transform(new Point(r.LLX, r.LLY)), Transform(new Point(r.URX, r.LLY)), Transform(new Point(r.URX, r.URY)), Transform(new Point(r.LLX, r.URY)) };
            return new Rectangle(pts.Min(p => p.X), pts.Min(p => p.Y), pts.Max(p => p.X), pts.Max(p => p.Y));
        }
    }

    public sealed class MarginInfo
    {
        public double Left { get; set; }
        public double Bottom { get; set; }
        public double Right { get; set; }
        public double Top { get; set; }
        public MarginInfo(double left, double bottom, double right, double top) { Left = left; Bottom = bottom; Right = right; Top = top; }
    }

    /// <summary>Page size and margins; on a page, setting the size sets the media box.</summary>
    public sealed class PageInfo
    {
        readonly Page _page;
        double _w = 595, _h = 842;
        internal PageInfo(Page page) { _page = page; }
        internal PageInfo() { }

        public MarginInfo Margin { get; set; } = new MarginInfo(90, 72, 90, 72);

        public double Width
        {
            get => _page != null ? _page.MediaBox.Width : _w;
            set { if (_page != null) _page.SetPageSize(value, Height); else _w = value; }
        }

        public double Height
        {
            get => _page != null ? _page.MediaBox.Height : _h;
            set { if (_page != null) _page.SetPageSize(Width, value); else _h = value; }
        }
    }

    public abstract class BaseParagraph { }

    /// <summary>An image placed on a page through its paragraphs: drawn to fill the page within its margins.</summary>
    public class Image : BaseParagraph
    {
        public Stream ImageStream { get; set; }

    }

    public sealed class Paragraphs
    {
        readonly Page _page;
        internal readonly List<BaseParagraph> Items = new List<BaseParagraph>();
        internal Paragraphs(Page page) { _page = page; }
        public void Add(BaseParagraph paragraph) { Items.Add(paragraph); _page.Touch(); }
    }

    public sealed class Page : IDisposable
    {
        internal readonly Document Document;
        internal PsPage PsPage;
        internal readonly OperatorCollection ContentOps;
        internal readonly List<object> Drawings = new List<object>();
        PageInfo _pageInfo;
        Paragraphs _paragraphs;

        internal Page(Document doc, PsPage page)
        {
            Document = doc;
            PsPage = page;
            ContentOps = new OperatorCollection(this);
        }

        internal void Bind(PsPage page) => PsPage = page;
        internal void Touch() => Document.Touch();

        /// <summary>1-based page number in its document.</summary>
        public int Number => Document.PageList.IndexOf(this) + 1;

        public Rectangle MediaBox
        {
            get => Rectangle.From(PsPage.MediaBox);
            set { PsPage.MediaBox = value.ToPs(); Touch(); }
        }

        public Rectangle CropBox
        {
            get => Rectangle.From(PsPage.HasCropBox ? PsPage.CropBox : PsPage.MediaBox);
            set { PsPage.CropBox = value.ToPs(); Touch(); }
        }

        public Rectangle TrimBox
        {
            get => Rectangle.From(PsPage.HasTrimBox ? PsPage.TrimBox : (PsPage.HasCropBox ? PsPage.CropBox : PsPage.MediaBox));
            set { PsPage.TrimBox = value.ToPs(); Touch(); }
        }

        public Rectangle ArtBox
        {
            get => Rectangle.From(PsPage.HasArtBox ? PsPage.ArtBox : (PsPage.HasCropBox ? PsPage.CropBox : PsPage.MediaBox));
            set { PsPage.ArtBox = value.ToPs(); Touch(); }
        }

        public Rotation Rotate
        {
            get
            {
                int r = ((PsPage.Rotate % 360) + 360) % 360;
                return r == 90 ? Rotation.on90 : r == 180 ? Rotation.on180 : r == 270 ? Rotation.on270 : Rotation.None;
            }
            set { PsPage.Rotate = (int)value * 90; Touch(); }
        }

        /// <summary>Sets the media box (and drops a crop box) to width x height points from the origin.</summary>
        public void SetPageSize(double width, double height)
        {
            var mb = PsPage.MediaBox;
            PsPage.MediaBox = new PsRect(new XPoint(mb.X1, mb.Y1), new XPoint(mb.X1 + width, mb.Y1 + height));
            if (PsPage.HasCropBox) PsPage.Elements.Remove("/CropBox");
            Touch();
        }

        public PageInfo PageInfo => _pageInfo ?? (_pageInfo = new PageInfo(this));

        public Paragraphs Paragraphs => _paragraphs ?? (_paragraphs = new Paragraphs(this));

        public OperatorCollection Contents => ContentOps;

        public Resources Resources => new Resources(Document, () => PsPage.Resources, this);

        public AnnotationCollection Annotations => new AnnotationCollection(this);

        public void AddStamp(Stamp stamp)
        {
            stamp.Prepare(this);
            Touch();
        }

        /// <summary>
        /// Turns the page grey: a full-page rectangle painted with the Saturation blend mode over the
        /// content takes the saturation out of everything below it, keeping its luminosity.
        /// </summary>
        public void MakeGrayscale()
        {
            var gs = new PsDictionary(Document.Pdf);
            gs.Elements.SetName("/Type", "/ExtGState");
            gs.Elements.SetName("/BM", "/Saturation");
            Document.Pdf.Internals.AddObject(gs);
            var res = PsPage.Resources;
            var ext = res.Elements.GetDictionary("/ExtGState");
            if (ext == null) { ext = new PsDictionary(Document.Pdf); res.Elements["/ExtGState"] = ext; }
            string name = "/GSgray" + ext.Elements.Count;
            ext.Elements[name] = gs.Reference;
            var mb = MediaBox;
            ContentOps.AddRaw(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "q {0} gs 0 g {1} {2} {3} {4} re f Q", name, mb.LLX, mb.LLY, mb.Width, mb.Height));
        }

        internal bool HasPending => ContentOps.HasPending || Drawings.Count > 0 || (_paragraphs != null && _paragraphs.Items.Count > 0);

        /// <summary>Writes the pending operators, text, stamps and paragraph images into the page.</summary>
        internal void Flush()
        {
            ContentOps.Flush();
            if (Drawings.Count == 0 && (_paragraphs == null || _paragraphs.Items.Count == 0))
                return;
            StubSupport.SystemFontResolver.Install();
            double h = PsPage.Height.Point;
            var behind = Drawings.Where(d => d is Text.TextFragment t && t.ZIndex == 0).ToList();
            if (behind.Count > 0)
                using (var gfx = XGraphics.FromPdfPage(PsPage, XGraphicsPdfPageOptions.Prepend))
                    foreach (var d in behind) Draw(d, gfx, h);
            using (var gfx = XGraphics.FromPdfPage(PsPage, XGraphicsPdfPageOptions.Append))
            {
                if (_paragraphs != null)
                {
                    foreach (var img in _paragraphs.Items.OfType<Image>())
                        DrawParagraphImage(gfx, img, h);
                    _paragraphs.Items.Clear();
                }
                foreach (var d in Drawings.Except(behind))
                    Draw(d, gfx, h);
            }
            foreach (var tf in Drawings.OfType<Text.TextFragment>())
                tf.AddLink(this);
            Drawings.Clear();
        }

        void Draw(object d, XGraphics gfx, double h)
        {
            switch (d)
            {
                case Text.TextFragment tf: tf.Draw(gfx, h); break;
                case Stamp st: st.Draw(this, gfx, h); break;
            }
        }

        void DrawParagraphImage(XGraphics gfx, Image img, double h)
        {
            Stream s = img.ImageStream;
            if (s == null || s.Length == 0) return;
            s.Position = 0;
            var bytes = new MemoryStream();
            s.CopyTo(bytes);
            using (var xi = ImageLoader.Load(bytes.ToArray()))
            {
                var mb = MediaBox;
                var m = PageInfo.Margin;
                double w = mb.Width - m.Left - m.Right, hh = mb.Height - m.Top - m.Bottom;
                double scale = Math.Min(w / xi.PointWidth, hh / xi.PointHeight);
                if (scale > 1 || double.IsNaN(scale)) scale = Math.Max(0, double.IsNaN(scale) ? 1 : Math.Min(scale, 1));
                double iw = xi.PointWidth * scale, ih = xi.PointHeight * scale;
                // Top-left of the area inside the margins, in XGraphics' top-down coordinates.
                gfx.DrawImage(xi, mb.LLX + m.Left, h - (mb.URY - m.Top), iw, ih);
            }
        }

        /// <summary>The engine disposes pages it takes from a document; the page stays part of it.</summary>
        public void Dispose() { }
    }
}

// Replaces Aspose.PDF's stamps (Stamp, ImageStamp, PdfPageStamp of namespace Aspose.Pdf), written from the
// engine's callers (012_CaldaZa), not from the maker's code. An image stamp becomes an image XObject drawn
// by content operators (with an ExtGState for its opacity); a page stamp draws another page as a form
// through PDFsharp 6.2.4's XPdfForm and XGraphics.
using System;
using System.Globalization;
using System.IO;
using PdfSharp.Drawing;
using PsDictionary = PdfSharp.Pdf.PdfDictionary;

namespace Aspose.Pdf
{
    public abstract class Stamp
    {
        public double XIndent { get; set; }
        public double YIndent { get; set; }
        public virtual double Width { get; set; }
        public virtual double Height { get; set; }
        /// <summary>True puts the stamp behind the page content.</summary>
        public bool Background { get; set; }
        public double Opacity { get; set; } = 1;
        /// <summary>Degrees, counter-clockwise.</summary>
        public double RotateAngle { get; set; }

        internal virtual void Prepare(Page page) { }
        internal virtual void Draw(Page page, XGraphics gfx, double pageHeight) { }
    }

    public sealed class ImageStamp : Stamp
    {
        readonly byte[] _image;

        public ImageStamp(Stream image)
        {
            if (image.CanSeek) image.Position = 0;
            using (var ms = new MemoryStream()) { image.CopyTo(ms); _image = ms.ToArray(); }
            using (var xi = ImageLoader.Load(_image))
            {
                Width = xi.PointWidth;
                Height = xi.PointHeight;
            }
        }

        /// <summary>
        /// Writes the image as operators: the image is scaled to Width x Height, rotated about its
        /// lower-left corner and moved so that the rotated bounds start at (XIndent, YIndent).
        /// </summary>
        internal override void Prepare(Page page)
        {
            string name = page.Resources.Images.Add(new MemoryStream(_image));
            double a = RotateAngle * Math.PI / 180, cos = Math.Cos(a), sin = Math.Sin(a);
            var rot = new Matrix(cos, sin, -sin, cos, 0, 0).Transform(new Rectangle(0, 0, Width, Height));
            double e = XIndent - rot.LLX, f = YIndent - rot.LLY;
            var m = new Matrix(Width * cos, Width * sin, -Height * sin, Height * cos, e, f);
            string gs = "";
            if (Opacity < 1)
            {
                var d = new PsDictionary(page.Document.Pdf);
                d.Elements.SetName("/Type", "/ExtGState");
                d.Elements.SetReal("/ca", Math.Max(0, Opacity));
                d.Elements.SetReal("/CA", Math.Max(0, Opacity));
                page.Document.Pdf.Internals.AddObject(d);
                var res = page.PsPage.Resources;
                var ext = res.Elements.GetDictionary("/ExtGState");
                if (ext == null) { ext = new PsDictionary(page.Document.Pdf); res.Elements["/ExtGState"] = ext; }
                string gsName = "/GSst" + ext.Elements.Count;
                ext.Elements[gsName] = d.Reference;
                gs = gsName + " gs ";
            }
            var op = new RawOperator("q " + gs + string.Join(" ", Array.ConvertAll(m.Data, Operator.N)) + " cm /" + name + " Do Q");
            if (Background) page.Contents.Insert(1, op);
            else page.Contents.Add(op);
        }
    }

    /// <summary>Another page drawn as a form, scaled into Width x Height at (XIndent, YIndent).</summary>
    public sealed class PdfPageStamp : Stamp
    {
        readonly Page _source;
        byte[] _data;
        int _number;

        public PdfPageStamp(Page page)
        {
            _source = page;
            var b = page.CropBox;
            bool turned = page.Rotate == Rotation.on90 || page.Rotate == Rotation.on270;
            Width = turned ? b.Height : b.Width;
            Height = turned ? b.Width : b.Height;
        }

        int _rotate;

        /// <summary>
        /// Takes the source page as it is now, with its /Rotate set to 0 (the rotation is applied when
        /// drawing, so that the page appears as it is shown).
        /// </summary>
        internal override void Prepare(Page page)
        {
            byte[] data = _source.Document.Snapshot();
            _number = _source.Number;
            var copy = PdfSharp.Pdf.IO.PdfReader.Open(new MemoryStream(data), PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify);
            var p = copy.Pages[_number - 1];
            _rotate = ((p.Rotate % 360) + 360) % 360;
            p.Rotate = 0;
            using (var ms = new MemoryStream()) { copy.Save(ms, false); _data = ms.ToArray(); }
            page.Drawings.Add(this);
        }

        internal override void Draw(Page page, XGraphics gfx, double pageHeight)
        {
            var form = XPdfForm.FromStream(new MemoryStream(_data));
            form.PageNumber = _number;
            double x = XIndent, top = pageHeight - YIndent - Height, w = Width, h = Height;
            var state = gfx.Save();
            gfx.TranslateTransform(x + w / 2, top + h / 2);
            if (_rotate != 0) gfx.RotateTransform(_rotate);
            bool turned = _rotate == 90 || _rotate == 270;
            double fw = turned ? h : w, fh = turned ? w : h;
            gfx.DrawImage(form, -fw / 2, -fh / 2, fw, fh);
            gfx.Restore(state);
        }
    }
}

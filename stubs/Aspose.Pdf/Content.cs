// Replaces Aspose.PDF's content-stream model (Operator, OperatorCollection, the operators of namespace
// Aspose.Pdf.Operators, Resources, XImageCollection, XImage, XForm), written from the engine's callers
// (012_CaldaZa), not from the maker's code. Operators are written as PDF content-stream text into the
// page through PDFsharp 6.2.4's PdfContents (PrependContent / AppendContent); images are added to the
// /XObject resources as PDFsharp PdfImage objects.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using PdfSharp.Drawing;
using PsDictionary = PdfSharp.Pdf.PdfDictionary;
using PsName = PdfSharp.Pdf.PdfName;
using PsImage = PdfSharp.Pdf.Advanced.PdfImage;

namespace Aspose.Pdf
{
    public abstract class Operator
    {
        /// <summary>The operator as content-stream text.</summary>
        internal abstract string Pdf { get; }

        internal static string N(double v) => v.ToString("0.#####", CultureInfo.InvariantCulture);
        internal static string Rgb(System.Drawing.Color c) => N(c.R / 255.0) + " " + N(c.G / 255.0) + " " + N(c.B / 255.0);
        public override string ToString() => Pdf;
    }

    internal sealed class RawOperator : Operator
    {
        readonly string _text;
        public RawOperator(string text) { _text = text; }
        internal override string Pdf => _text;
    }

    /// <summary>
    /// A page's content operators. Existing content stays as it is; operators inserted at the start
    /// go before it, added ones after it (the existing content is wrapped in q/Q so that its graphics
    /// state does not leak into them). Clear removes the existing content.
    /// </summary>
    public sealed class OperatorCollection
    {
        readonly Page _page;
        readonly XForm _form;
        readonly List<Operator> _before = new List<Operator>();
        readonly List<Operator> _after = new List<Operator>();
        int _suppressed;

        internal OperatorCollection(Page page) { _page = page; }
        internal OperatorCollection(XForm form) { _form = form; }

        internal bool HasPending => _before.Count > 0 || _after.Count > 0;

        public void Add(Operator op) { _after.Add(op); Changed(); }

        public void Add(Operator[] ops) { _after.AddRange(ops); Changed(); }

        internal void AddRaw(string text) => Add(new RawOperator(text));

        /// <summary>1-based position among the operators put before the existing content.</summary>
        public void Insert(int index, Operator op) { _before.Insert(Math.Max(0, Math.Min(index - 1, _before.Count)), op); Changed(); }

        /// <summary>
        /// Both Insert overloads place operators only among those written before the page's
        /// existing content, and the index is clamped into that list, so existing operators are
        /// never interleaved; Aspose.PDF inserts at the given 1-based position in the page's full
        /// operator list.
        /// </summary>
        public void Insert(int index, Operator[] ops) { _before.InsertRange(Math.Max(0, Math.Min(index - 1, _before.Count)), ops); Changed(); }

        public void Clear()
        {
            _before.Clear();
            _after.Clear();
            if (_page != null)
            {
                _page.PsPage.Contents.Elements.Clear();
                _page.Drawings.Clear();
            }
            Changed();
        }

        public void SuppressUpdate() { _suppressed++; }

        public void ResumeUpdate() { if (_suppressed > 0) _suppressed--; Changed(); }

        void Changed()
        {
            if (_page != null) _page.Touch();
            else if (_suppressed == 0) _form?.Write(Text(_before.Concat(_after)));
        }

        /// <summary>A transparent fill colour turns the following fill-and-stroke into a stroke only.</summary>
        static string Text(IEnumerable<Operator> ops)
        {
            var sb = new StringBuilder();
            bool noFill = false;
            foreach (var o in ops)
            {
                if (o is Operators.SetRGBColor c) noFill = c.Transparent;
                else if (o is Operators.GRestore) noFill = false;
                // A "b" that follows a transparent SetRGBColor is written as "s" in this stub,
                // while Aspose.PDF writes operators exactly as they were added.
                string t = o is Operators.ClosePathFillStroke && noFill ? "s" : o.Pdf;
                if (t.Length > 0) sb.Append(t).Append('\n');
            }
            return sb.ToString();
        }

        internal void Flush()
        {
            if (_page == null || !HasPending) return;
            var contents = _page.PsPage.Contents;
            bool hadContent = contents.Elements.Count > 0;
            if (_after.Count > 0 && hadContent)
            {
                Write(contents.PrependContent(), "q\n");
                Write(contents.AppendContent(), "Q\n");
            }
            if (_before.Count > 0)
                Write(contents.PrependContent(), Text(_before));
            if (_after.Count > 0)
                Write(contents.AppendContent(), Text(_after));
            _before.Clear();
            _after.Clear();
        }

        static void Write(PdfSharp.Pdf.Advanced.PdfContent content, string text)
        {
            var bytes = Encoding.ASCII.GetBytes(text);
            if (content.Stream == null) content.CreateStream(bytes);
            else content.Stream.Value = bytes;
        }
    }

    /// <summary>
    /// PDFsharp reads JPEG, PNG and BMP; other formats (TIFF, GIF, ...) are decoded by System.Drawing
    /// and handed over as PNG.
    /// </summary>
    static class ImageLoader
    {
        public static PdfSharp.Drawing.XImage Load(byte[] bytes)
        {
            try { return PdfSharp.Drawing.XImage.FromStream(new MemoryStream(bytes)); }
            catch (Exception)
            {
                using (var img = System.Drawing.Image.FromStream(new MemoryStream(bytes)))
                {
                    var png = new MemoryStream();
                    img.Save(png, System.Drawing.Imaging.ImageFormat.Png);
                    png.Position = 0;
                    return PdfSharp.Drawing.XImage.FromStream(png);
                }
            }
        }
    }

    public enum ImageFilterType { Unknown, Flate, Jpeg, Jpeg2000, CCITTFax, JBIG2, LZW, RunLength }

    /// <summary>An image XObject in a resource dictionary.</summary>
    public sealed class XImage
    {
        internal readonly PsDictionary Dict;
        internal XImage(string name, PsDictionary dict) { Name = name; Dict = dict; }

        /// <summary>The resource name without the slash, as written after Do.</summary>
        public string Name { get; }

        public ImageFilterType FilterType
        {
            get
            {
                var f = Dict.Elements["/Filter"];
                string s = f?.ToString() ?? "";
                if (s.Contains("JPXDecode")) return ImageFilterType.Jpeg2000;
                if (s.Contains("DCTDecode")) return ImageFilterType.Jpeg;
                if (s.Contains("CCITTFaxDecode")) return ImageFilterType.CCITTFax;
                if (s.Contains("JBIG2Decode")) return ImageFilterType.JBIG2;
                if (s.Contains("LZWDecode")) return ImageFilterType.LZW;
                if (s.Contains("RunLengthDecode")) return ImageFilterType.RunLength;
                if (s.Contains("FlateDecode")) return ImageFilterType.Flate;
                return ImageFilterType.Unknown;
            }
        }
    }

    /// <summary>The image XObjects of a resource dictionary, 1-based.</summary>
    public sealed class XImageCollection
    {
        readonly Document _doc;
        readonly Func<PsDictionary> _resources;
        readonly Page _page;

        internal XImageCollection(Document doc, Func<PsDictionary> resources, Page page) { _doc = doc; _resources = resources; _page = page; }

        PsDictionary XObjects(bool create)
        {
            var res = _resources();
            var x = res.Elements.GetDictionary("/XObject");
            if (x == null && create) { x = new PsDictionary(_doc.Pdf); res.Elements["/XObject"] = x; }
            return x;
        }

        List<XImage> List()
        {
            var list = new List<XImage>();
            var x = XObjects(false);
            if (x == null) return list;
            foreach (var key in x.Elements.Keys.ToList())
            {
                var d = EmbeddedFileCollection.Resolve(x.Elements[key]) as PsDictionary;
                if (d != null && d.Elements.GetName("/Subtype") == "/Image")
                    list.Add(new XImage(key.TrimStart('/'), d));
            }
            return list;
        }

        public int Count => List().Count;

        public XImage this[int index] => List()[index - 1];

        /// <summary>Adds the image (any format GDI+ or PDFsharp reads) and returns its resource name.</summary>
        public string Add(Stream image)
        {
            if (image.CanSeek) image.Position = 0;
            var ms = new MemoryStream();
            image.CopyTo(ms);
            var xi = ImageLoader.Load(ms.ToArray());
            var img = new PsImage(_doc.Pdf, xi);
            if (img.Reference == null) _doc.Pdf.Internals.AddObject(img);
            var x = XObjects(true);
            int n = 1;
            while (x.Elements.ContainsKey("/Im" + n)) n++;
            x.Elements["/Im" + n] = img.Reference;
            _page?.Touch();
            return "Im" + n;
        }

        /// <summary>Removes the image XObjects from the resources.</summary>
        public void Clear()
        {
            var x = XObjects(false);
            if (x == null) return;
            foreach (var img in List())
                x.Elements.Remove("/" + img.Name);
            _page?.Touch();
        }
    }

    public sealed class Resources
    {
        internal Resources(Document doc, Func<PsDictionary> resources, Page page) { Images = new XImageCollection(doc, resources, page); }
        public XImageCollection Images { get; }
    }

    /// <summary>A form XObject (used for signature appearances): its own resources and operators.</summary>
    public sealed class XForm
    {
        internal readonly PsDictionary Dict;
        readonly Document _doc;

        XForm(Document doc)
        {
            _doc = doc;
            Dict = new PsDictionary(doc.Pdf);
            Dict.Elements.SetName("/Type", "/XObject");
            Dict.Elements.SetName("/Subtype", "/Form");
            Dict.Elements["/Resources"] = new PsDictionary(doc.Pdf);
            Dict.CreateStream(new byte[0]);
            doc.Pdf.Internals.AddObject(Dict);
            Contents = new OperatorCollection(this);
            Resources = new Resources(doc, () => Dict.Elements.GetDictionary("/Resources"), null);
            BBox = new Rectangle(0, 0, 100, 100);
        }

        internal XForm(Document doc, PsDictionary dict)
        {
            _doc = doc;
            Dict = dict;
            Contents = new OperatorCollection(this);
            if (Dict.Elements.GetDictionary("/Resources") == null) Dict.Elements["/Resources"] = new PsDictionary(doc.Pdf);
            Resources = new Resources(doc, () => Dict.Elements.GetDictionary("/Resources"), null);
        }

        public static XForm CreateNewForm(Page page, Document document) => new XForm(document);

        public OperatorCollection Contents { get; }
        public Resources Resources { get; }

        public Rectangle BBox
        {
            get
            {
                var a = Dict.Elements.GetArray("/BBox");
                if (a == null || a.Elements.Count < 4) return new Rectangle(0, 0, 0, 0);
                return new Rectangle(a.Elements.GetReal(0), a.Elements.GetReal(1), a.Elements.GetReal(2), a.Elements.GetReal(3), true);
            }
            set
            {
                Dict.Elements["/BBox"] = new PdfSharp.Pdf.PdfArray(_doc.Pdf, new PdfSharp.Pdf.PdfReal(value.LLX), new PdfSharp.Pdf.PdfReal(value.LLY),
                    new PdfSharp.Pdf.PdfReal(value.URX), new PdfSharp.Pdf.PdfReal(value.URY));
                _doc.Touch();
            }
        }

        /// <summary>Existing content is kept: the collection's operators follow it.</summary>
        internal void Write(string ops)
        {
            byte[] old = _original ?? (_original = Current());
            var all = old.Concat(Encoding.ASCII.GetBytes(ops)).ToArray();
            Dict.Stream.Value = all;
            Dict.Elements.Remove("/Filter");
            Dict.Elements.Remove("/DecodeParms");
            Dict.Elements.SetInteger("/Length", all.Length);
            _doc.Touch();
        }

        byte[] _original;

        byte[] Current()
        {
            if (Dict.Stream == null) { Dict.CreateStream(new byte[0]); return new byte[0]; }
            Dict.Stream.TryUnfilter();
            var v = Dict.Stream.Value ?? new byte[0];
            return v.Length > 0 && v[v.Length - 1] != (byte)'\n' ? v.Concat(new[] { (byte)'\n' }).ToArray() : v;
        }
    }
}

namespace Aspose.Pdf.Operators
{
    using static Aspose.Pdf.Operator;

    public sealed class GSave : Operator { internal override string Pdf => "q"; }
    public sealed class GRestore : Operator { internal override string Pdf => "Q"; }
    public sealed class Stroke : Operator { internal override string Pdf => "S"; }
    public sealed class ClosePathStroke : Operator { internal override string Pdf => "s"; }
    public sealed class ClosePathFillStroke : Operator { internal override string Pdf => "b"; }

    public sealed class ConcatenateMatrix : Operator
    {
        readonly Matrix _m;
        public ConcatenateMatrix(Matrix matrix) { _m = matrix; }
        internal override string Pdf => string.Join(" ", _m.Data.Select(Operator.N)) + " cm";
    }

    public sealed class Do : Operator
    {
        readonly string _name;
        public Do(string name) { _name = name; }
        internal override string Pdf => "/" + _name.TrimStart('/') + " Do";
    }

    public sealed class MoveTo : Operator
    {
        readonly double _x, _y;
        public MoveTo(double x, double y) { _x = x; _y = y; }
        internal override string Pdf => N(_x) + " " + N(_y) + " m";
    }

    public sealed class LineTo : Operator
    {
        readonly double _x, _y;
        public LineTo(double x, double y) { _x = x; _y = y; }
        internal override string Pdf => N(_x) + " " + N(_y) + " l";
    }

    public sealed class CurveTo : Operator
    {
        readonly double[] _v;
        public CurveTo(double x1, double y1, double x2, double y2, double x3, double y3) { _v = new[] { x1, y1, x2, y2, x3, y3 }; }
        internal override string Pdf => string.Join(" ", _v.Select(N)) + " c";
    }

    public sealed class SetLineWidth : Operator
    {
        readonly double _w;
        public SetLineWidth(double width) { _w = width; }
        internal override string Pdf => N(_w) + " w";
    }

    /// <summary>Non-stroking (fill) colour; a fully transparent colour leaves the fill colour as it is.</summary>
    public sealed class SetRGBColor : Operator
    {
        readonly System.Drawing.Color _c;
        public SetRGBColor(System.Drawing.Color color) { _c = color; }
        internal bool Transparent => _c.A == 0;
        internal override string Pdf => _c.A == 0 ? "" : Rgb(_c) + " rg";
    }

    public sealed class SetRGBColorStroke : Operator
    {
        readonly System.Drawing.Color _c;
        public SetRGBColorStroke(System.Drawing.Color color) { _c = color; }
        internal override string Pdf => _c.A == 0 ? "" : Rgb(_c) + " RG";
    }
}

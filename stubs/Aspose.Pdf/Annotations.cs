// Replaces Aspose.PDF's annotations (namespace Aspose.Pdf.Annotations: Annotation and the kinds the engine
// reads or makes, AnnotationCollection, AnnotationFlags, Border, Characteristics, DefaultAppearance,
// GoToURIAction, destinations), written from the engine's callers (012_CaldaZa), not from the maker's code.
// Each annotation object reads and writes its PDF dictionary in the page's /Annots array, through
// PDFsharp 6.2.4's COS objects (PdfDictionary, PdfArray).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using PdfSharp.Pdf;
using PsDictionary = PdfSharp.Pdf.PdfDictionary;
using PsArray = PdfSharp.Pdf.PdfArray;
using PsReference = PdfSharp.Pdf.Advanced.PdfReference;

namespace Aspose.Pdf.Annotations
{
    [Flags]
    public enum AnnotationFlags
    {
        Default = 0, Invisible = 1, Hidden = 2, Print = 4, NoZoom = 8, NoRotate = 16, NoView = 32,
        ReadOnly = 64, Locked = 128, ToggleNoView = 256, LockedContents = 512,
    }

    /// <summary>A destination of a bookmark or link (an "appointment" of the outline).</summary>
    public interface IAppointment { }

    public class ExplicitDestination : IAppointment
    {
        public int PageNumber { get; protected set; }
        public ExplicitDestination(int pageNumber) { PageNumber = pageNumber; }
    }

    public sealed class XYZExplicitDestination : ExplicitDestination
    {
        public double Left { get; }
        public double Top { get; }
        public double Zoom { get; }
        public XYZExplicitDestination(int pageNumber, double left, double top, double zoom) : base(pageNumber)
        {
            Left = left; Top = top; Zoom = zoom;
        }
    }

    public abstract class PdfAction { }

    public sealed class GoToURIAction : PdfAction
    {
        internal string URI { get; }
        public GoToURIAction(string uri) { URI = uri; }
    }

    public sealed class DefaultAppearance
    {
        internal Text.Font Font { get; }
        internal double FontSize { get; }
        internal System.Drawing.Color TextColor { get; }
        public DefaultAppearance(Text.Font font, double fontSize, System.Drawing.Color textColor) { Font = font; FontSize = fontSize; TextColor = textColor; }
    }

    public sealed class Border
    {
        readonly Annotation _owner;
        public Border(Annotation parent) { _owner = parent; }
        public int Width
        {
            get => (int)(_owner.Dict.Elements.GetDictionary("/BS")?.Elements.GetReal("/W") ?? 1);
            set
            {
                var bs = new PsDictionary(_owner.Dict.Owner);
                bs.Elements.SetName("/Type", "/Border");
                bs.Elements.SetInteger("/W", value);
                _owner.Dict.Elements["/BS"] = bs;
                _owner.Dict.Elements["/Border"] = new PsArray(_owner.Dict.Owner, new PdfInteger(0), new PdfInteger(0), new PdfInteger(value));
            }
        }
    }

    /// <summary>The appearance characteristics (/MK): border and background colours.</summary>
    public sealed class Characteristics
    {
        readonly Annotation _owner;
        internal Characteristics(Annotation owner) { _owner = owner; }
        PsDictionary MK
        {
            get
            {
                var mk = _owner.Dict.Elements.GetDictionary("/MK");
                if (mk == null) { mk = new PsDictionary(_owner.Dict.Owner); _owner.Dict.Elements["/MK"] = mk; }
                return mk;
            }
        }
        public System.Drawing.Color Border { get => Get("/BC"); set => Set("/BC", value); }
        public System.Drawing.Color Background { get => Get("/BG"); set => Set("/BG", value); }

        System.Drawing.Color Get(string key)
        {
            var a = MK.Elements.GetArray(key);
            if (a == null || a.Elements.Count != 3) return System.Drawing.Color.Transparent;
            return System.Drawing.Color.FromArgb((int)(a.Elements.GetReal(0) * 255), (int)(a.Elements.GetReal(1) * 255), (int)(a.Elements.GetReal(2) * 255));
        }

        /// <summary>A transparent colour is written as an empty array (no colour).</summary>
        void Set(string key, System.Drawing.Color c)
        {
            MK.Elements[key] = c.A == 0 ? new PsArray(_owner.Dict.Owner)
                : new PsArray(_owner.Dict.Owner, new PdfReal(c.R / 255.0), new PdfReal(c.G / 255.0), new PdfReal(c.B / 255.0));
        }
    }

    public class Annotation
    {
        internal readonly PsDictionary Dict;
        internal readonly Page Page;

        internal Annotation(Page page, PsDictionary dict) { Page = page; Dict = dict; }

        /// <summary>A new annotation dictionary of the given subtype, registered in the document.</summary>
        protected Annotation(Page page, string subtype, Rectangle rect)
        {
            Page = page;
            Dict = new PsDictionary(page.Document.Pdf);
            Dict.Elements.SetName("/Type", "/Annot");
            Dict.Elements.SetName("/Subtype", subtype);
            page.Document.Pdf.Internals.AddObject(Dict);
            Rect = rect;
        }

        internal static Annotation Wrap(Page page, PsDictionary d)
        {
            switch (d.Elements.GetName("/Subtype"))
            {
                case "/FileAttachment": return new FileAttachmentAnnotation(page, d);
                case "/Polygon": return new PolygonAnnotation(page, d);
                case "/PolyLine": return new PolylineAnnotation(page, d);
                case "/Highlight": case "/Underline": case "/Squiggly": case "/StrikeOut": return new TextMarkupAnnotation(page, d);
                case "/Ink": return new InkAnnotation(page, d);
                case "/Line": return new LineAnnotation(page, d);
                case "/FreeText": return new FreeTextAnnotation(page, d);
                case "/Link": return new LinkAnnotation(page, d);
                default: return new Annotation(page, d);
            }
        }

        public string Name
        {
            get => Dict.Elements.GetString("/NM");
            set => Dict.Elements.SetString("/NM", value);
        }

        public string Contents
        {
            get => Dict.Elements.GetString("/Contents");
            set => Dict.Elements.SetString("/Contents", value ?? "");
        }

        public AnnotationFlags Flags
        {
            get => (AnnotationFlags)Dict.Elements.GetInteger("/F");
            set => Dict.Elements.SetInteger("/F", (int)value);
        }

        public Rectangle Rect
        {
            get
            {
                var a = Dict.Elements.GetArray("/Rect");
                if (a == null || a.Elements.Count < 4) return new Rectangle(0, 0, 0, 0);
                return new Rectangle(a.Elements.GetReal(0), a.Elements.GetReal(1), a.Elements.GetReal(2), a.Elements.GetReal(3), true);
            }
            set => Dict.Elements["/Rect"] = Reals(value.LLX, value.LLY, value.URX, value.URY);
        }

        /// <summary>The colour (/C); transparent writes an empty array.</summary>
        public Color Color
        {
            get
            {
                var a = Dict.Elements.GetArray("/C");
                if (a == null || a.Elements.Count != 3) return Color.Transparent;
                return Color.FromRgb(a.Elements.GetReal(0), a.Elements.GetReal(1), a.Elements.GetReal(2));
            }
            set => Dict.Elements["/C"] = value == null || value.IsTransparent ? new PsArray(Dict.Owner)
                : Reals(value.Value.R / 255.0, value.Value.G / 255.0, value.Value.B / 255.0);
        }

        Border _border;
        public Border Border
        {
            get => _border ?? (_border = new Border(this));
            set => _border = value;
        }

        public Characteristics Characteristics => new Characteristics(this);

        /// <summary>Called when the annotation is put on a page.</summary>
        internal virtual void Prepare() { }

        internal PsArray Reals(params double[] v) => new PsArray(Dict.Owner, v.Select(x => (PdfItem)new PdfReal(x)).ToArray());

        internal Point[] GetPoints(string key)
        {
            var a = Dict.Elements.GetArray(key);
            if (a == null) return null;
            return Pairs(a);
        }

        internal static Point[] Pairs(PsArray a)
        {
            var pts = new Point[a.Elements.Count / 2];
            for (int i = 0; i < pts.Length; i++)
                pts[i] = new Point(a.Elements.GetReal(2 * i), a.Elements.GetReal(2 * i + 1));
            return pts;
        }

        internal void SetPoints(string key, Point[] pts) => Dict.Elements[key] = Reals(pts.SelectMany(p => new[] { p.X, p.Y }).ToArray());
    }

    public sealed class FreeTextAnnotation : Annotation
    {
        internal FreeTextAnnotation(Page page, PsDictionary d) : base(page, d) { }

        readonly DefaultAppearance _appearance;

        public FreeTextAnnotation(Page page, Rectangle rect, DefaultAppearance appearance) : base(page, "/FreeText", rect)
        {
            _appearance = appearance;
            var c = appearance.TextColor;
            Dict.Elements.SetString("/DA", string.Format(CultureInfo.InvariantCulture, "/Helv {0} Tf {1} {2} {3} rg",
                appearance.FontSize, c.R / 255.0, c.G / 255.0, c.B / 255.0));
        }

        /// <summary>
        /// Viewers (and PDFium) draw a free-text annotation from its appearance stream: one is made
        /// with the text in Helvetica (a standard font, WinAnsi) at the size and colour asked for.
        /// </summary>
        internal override void Prepare()
        {
            if (_appearance == null || Dict.Elements.ContainsKey("/AP")) return;
            var r = Rect;
            var c = _appearance.TextColor;
            double size = _appearance.FontSize > 0 ? _appearance.FontSize : 10;
            string text = (Contents ?? "").Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)").Replace("\r", " ").Replace("\n", " ");
            bool italic = _appearance.Font?.Italic ?? false, bold = _appearance.Font?.Bold ?? false;
            // The font's family is not used: the appearance text, like the /DA string, is always
            // Helvetica, with only the font's Bold and Italic flags choosing the variant, whereas
            // Aspose.PDF uses the font given in the DefaultAppearance.
            string baseFont = "Helvetica" + (bold && italic ? "-BoldOblique" : bold ? "-Bold" : italic ? "-Oblique" : "");
            string ops = string.Format(CultureInfo.InvariantCulture, "BT /Helv {0} Tf {1} {2} {3} rg 1 {4} Td ({5}) Tj ET",
                size, c.R / 255.0, c.G / 255.0, c.B / 255.0, Math.Max(1, (r.Height - size) / 2 + size * 0.22), text);
            var doc = Page.Document.Pdf;
            var font = new PsDictionary(doc);
            font.Elements.SetName("/Type", "/Font");
            font.Elements.SetName("/Subtype", "/Type1");
            font.Elements.SetName("/BaseFont", "/" + baseFont);
            font.Elements.SetName("/Encoding", "/WinAnsiEncoding");
            var fonts = new PsDictionary(doc);
            fonts.Elements["/Helv"] = font;
            var res = new PsDictionary(doc);
            res.Elements["/Font"] = fonts;
            var form = new PsDictionary(doc);
            form.Elements.SetName("/Type", "/XObject");
            form.Elements.SetName("/Subtype", "/Form");
            form.Elements["/BBox"] = Reals(0, 0, r.Width, r.Height);
            form.Elements["/Resources"] = res;
            form.CreateStream(System.Text.Encoding.GetEncoding(1252).GetBytes(ops));
            doc.Internals.AddObject(form);
            var ap = new PsDictionary(doc);
            ap.Elements["/N"] = form.Reference;
            Dict.Elements["/AP"] = ap;
        }
    }

    public sealed class LinkAnnotation : Annotation
    {
        internal LinkAnnotation(Page page, PsDictionary d) : base(page, d) { }

        public LinkAnnotation(Page page, Rectangle rect) : base(page, "/Link", rect)
        {
            Dict.Elements["/Border"] = new PsArray(Dict.Owner, new PdfInteger(0), new PdfInteger(0), new PdfInteger(0));
        }

        PdfAction _action;
        public PdfAction Action
        {
            get => _action;
            // Only a GoToURIAction is written to /A; any other action is kept on this object but
            // leaves the PDF dictionary unchanged, unlike Aspose.PDF, which writes whatever action
            // is assigned.
            set
            {
                _action = value;
                if (value is GoToURIAction uri)
                {
                    var a = new PsDictionary(Dict.Owner);
                    a.Elements.SetName("/S", "/URI");
                    a.Elements.SetString("/URI", uri.URI);
                    Dict.Elements["/A"] = a;
                }
            }
        }
    }

    public sealed class FileAttachmentAnnotation : Annotation
    {
        internal FileAttachmentAnnotation(Page page, PsDictionary d) : base(page, d) { }

        public FileSpecification File
        {
            get
            {
                var fs = EmbeddedFileCollection.Resolve(Dict.Elements["/FS"]) as PsDictionary;
                return fs == null ? null : FileSpecification.FromPdf(fs, Contents ?? "attachment");
            }
        }
    }

    public sealed class PolygonAnnotation : Annotation
    {
        internal PolygonAnnotation(Page page, PsDictionary d) : base(page, d) { }
        public Point[] Vertices { get => GetPoints("/Vertices"); set => SetPoints("/Vertices", value); }
    }

    public sealed class PolylineAnnotation : Annotation
    {
        internal PolylineAnnotation(Page page, PsDictionary d) : base(page, d) { }
        public Point[] Vertices { get => GetPoints("/Vertices"); set => SetPoints("/Vertices", value); }
    }

    public sealed class TextMarkupAnnotation : Annotation
    {
        internal TextMarkupAnnotation(Page page, PsDictionary d) : base(page, d) { }
        public Point[] QuadPoints { get => GetPoints("/QuadPoints"); set => SetPoints("/QuadPoints", value); }
    }

    public sealed class InkAnnotation : Annotation
    {
        internal InkAnnotation(Page page, PsDictionary d) : base(page, d) { }

        public IList<Point[]> InkList
        {
            get
            {
                var a = Dict.Elements.GetArray("/InkList");
                if (a == null) return null;
                var list = new List<Point[]>();
                foreach (var item in a.Elements)
                    list.Add(EmbeddedFileCollection.Resolve(item) is PsArray s ? Pairs(s) : null);
                return list;
            }
            set
            {
                var a = new PsArray(Dict.Owner);
                foreach (var stroke in value)
                    a.Elements.Add(Reals(stroke.SelectMany(p => new[] { p.X, p.Y }).ToArray()));
                Dict.Elements["/InkList"] = a;
            }
        }
    }

    public sealed class LineAnnotation : Annotation
    {
        internal LineAnnotation(Page page, PsDictionary d) : base(page, d) { }

        Point[] L => GetPoints("/L") ?? new[] { new Point(0, 0), new Point(0, 0) };
        public Point Starting { get => L[0]; set => SetPoints("/L", new[] { value, L[1] }); }
        public Point Ending { get => L[1]; set => SetPoints("/L", new[] { L[0], value }); }
    }

    /// <summary>The page's /Annots array.</summary>
    public sealed class AnnotationCollection : IEnumerable<Annotation>
    {
        readonly Page _page;
        internal AnnotationCollection(Page page) { _page = page; }

        PsArray Annots(bool create)
        {
            var a = _page.PsPage.Elements.GetArray("/Annots");
            if (a == null && create) { a = new PsArray(_page.Document.Pdf); _page.PsPage.Elements["/Annots"] = a; }
            return a;
        }

        List<Annotation> List()
        {
            var list = new List<Annotation>();
            var a = Annots(false);
            if (a == null) return list;
            foreach (var item in a.Elements)
                if (EmbeddedFileCollection.Resolve(item) is PsDictionary d)
                    list.Add(Annotation.Wrap(_page, d));
            return list;
        }

        public void Add(Annotation annotation)
        {
            annotation.Prepare();
            annotation.Dict.Elements["/P"] = _page.PsPage.Reference;
            Annots(true).Elements.Add(annotation.Dict.Reference ?? (PdfItem)annotation.Dict);
            _page.Touch();
        }

        public void Remove(Annotation annotation)
        {
            var a = Annots(false);
            if (a == null) return;
            for (int i = a.Elements.Count - 1; i >= 0; i--)
                if (ReferenceEquals(EmbeddedFileCollection.Resolve(a.Elements[i]), annotation.Dict))
                    a.Elements.RemoveAt(i);
            _page.Touch();
        }

        public void Clear()
        {
            _page.PsPage.Elements.Remove("/Annots");
            _page.Touch();
        }

        public IEnumerator<Annotation> GetEnumerator() => List().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

// Replaces ABCpdf 10's small value classes (XRect, XPoint, XColor, XTransform, XTextStyle, XSettings,
// XReadOptions, XSaveOptions, XHtmlOptions, XEncryption), written from the engine's callers, not from the
// maker's code. They hold the values that Doc hands on to PDFsharp 6.2.4; the licence calls accept any key.
using System;
using System.Globalization;
using System.Linq;

namespace WebSupergoo.ABCpdf10
{
    public enum EngineType { Default = 0, MSHtml = 1, Gecko = 2, Chrome = 3 }
    public enum CryptMethodType { None, Identity, V2, AES128, AES256 }

    public static class XSettings
    {
        public static bool LicenseValid => true;
        public static bool InstallLicense(string license) => true;
    }

    /// <summary>A rectangle in PDF units (origin bottom left).</summary>
    public class XRect
    {
        double _l, _b, _r, _t;
        internal Action Changed;

        public XRect() { }
        public XRect(string rect) { String = rect; }

        // The engine assigns these from double and from decimal values and reads them as double.
        public XNumber Left { get => _l; set { _l = value; Fire(); } }
        public XNumber Bottom { get => _b; set { _b = value; Fire(); } }
        public XNumber Right { get => _r; set { _r = value; Fire(); } }
        public XNumber Top { get => _t; set { _t = value; Fire(); } }
        public XNumber Width { get => _r - _l; set { _r = _l + value; Fire(); } }
        public XNumber Height { get => _t - _b; set { _t = _b + value; Fire(); } }

        /// <summary>"left bottom right top" (commas or spaces).</summary>
        public string String
        {
            get => string.Join(" ", new[] { _l, _b, _r, _t }.Select(v => v.ToString(CultureInfo.InvariantCulture)));
            set
            {
                var n = (value ?? "").Split(new[] { ' ', ',', '\t', ';' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                if (n.Length != 4) throw new ArgumentException("A rectangle needs four numbers: '" + value + "'");
                Set(Math.Min(n[0], n[2]), Math.Min(n[1], n[3]), Math.Max(n[0], n[2]), Math.Max(n[1], n[3]));
            }
        }

        internal void Set(double l, double b, double r, double t) { _l = l; _b = b; _r = r; _t = t; Fire(); }
        internal void SetSilently(double l, double b, double r, double t) { _l = l; _b = b; _r = r; _t = t; }
        void Fire() => Changed?.Invoke();

        public void SetRect(XRect rect) => Set(rect.Left, rect.Bottom, rect.Right, rect.Top);
        public void SetRect(string rect) => String = rect;
        public void SetRect(double x, double y, double width, double height) => Set(x, y, x + width, y + height);
        public void Position(double x, double y) => Set(x, y, x + Width, y + Height);
        public void Resize(double width, double height) => Set(_l, _b, _l + width, _b + height);
        public void Inset(double x, double y) => Set(_l + x, _b + y, _r - x, _t - y);
        public void Magnify(double x, double y) => Set(_l, _b, _l + Width * x, _b + Height * y);

        /// <summary>Scales this rectangle, keeping its proportions, to the largest size that fits in (and is centred in) the given one.</summary>
        public void FitIn(XRect rect)
        {
            double w = Width, h = Height;
            if (w <= 0 || h <= 0) { SetRect(rect); return; }
            double s = Math.Min(rect.Width / w, rect.Height / h);
            double nw = w * s, nh = h * s;
            double l = rect.Left + (rect.Width - nw) / 2, b = rect.Bottom + (rect.Height - nh) / 2;
            Set(l, b, l + nw, b + nh);
        }

        public static XRect FromLbwh(double left, double bottom, double width, double height)
        {
            var r = new XRect(); r.Set(left, bottom, left + width, bottom + height); return r;
        }

        internal XRect Clone() { var r = new XRect(); r.SetSilently(_l, _b, _r, _t); return r; }
        public override string ToString() => String;
    }

    /// <summary>A coordinate of XRect: a double that can also be assigned from a decimal.</summary>
    public struct XNumber
    {
        readonly double _v;
        XNumber(double v) { _v = v; }
        public static implicit operator double(XNumber n) => n._v;
        public static explicit operator decimal(XNumber n) => (decimal)n._v;
        public static explicit operator float(XNumber n) => (float)n._v;
        public static explicit operator int(XNumber n) => (int)n._v;
        public static implicit operator XNumber(double v) => new XNumber(v);
        public static implicit operator XNumber(float v) => new XNumber(v);
        public static implicit operator XNumber(int v) => new XNumber(v);
        public static implicit operator XNumber(long v) => new XNumber(v);
        public static implicit operator XNumber(decimal v) => new XNumber((double)v);
        public override string ToString() => _v.ToString();
        public string ToString(string format) => _v.ToString(format);
    }

    public class XPoint
    {
        public double X { get; set; }
        public double Y { get; set; }
    }

    /// <summary>A colour given as "r g b" (0-255) or through its channels.</summary>
    public class XColor
    {
        public int Red { get; set; }
        public int Green { get; set; }
        public int Blue { get; set; }
        public string String
        {
            get => Red + " " + Green + " " + Blue;
            set
            {
                var n = (value ?? "").Split(new[] { ' ', ',', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => (int)Math.Round(double.Parse(s, CultureInfo.InvariantCulture))).ToArray();
                if (n.Length == 1) { Red = Green = Blue = n[0]; }
                else if (n.Length >= 3) { Red = n[0]; Green = n[1]; Blue = n[2]; }
                else throw new ArgumentException("Bad colour: '" + value + "'");
            }
        }
        public override string ToString() => String;
    }

    public class XTextStyle
    {
        public bool Italic { get; set; }
        public bool Bold { get; set; }
    }

    /// <summary>The transform applied to what is added next, in PDF coordinates.</summary>
    public class XTransform
    {
        internal PdfSharp.Drawing.XMatrix Matrix = PdfSharp.Drawing.XMatrix.Identity;
        public void Rotate(double angle, double x, double y) => Matrix.RotateAt(angle, new PdfSharp.Drawing.XPoint(x, y), PdfSharp.Drawing.XMatrixOrder.Append);
        public void Translate(double x, double y) => Matrix.Translate(x, y, PdfSharp.Drawing.XMatrixOrder.Append);
    }

    public class XReadOptions
    {
        public string Password { get; set; }
        public bool ExtraChecks { get; set; }
        public bool OpenPortfolios { get; set; } = true;
        public int Timeout { get; set; }
    }

    public class XSaveOptions
    {
        public enum EmbeddedGraphicsType { Default, Required, Forbidden }
        public enum FontSubstitutionType { Default, Substitute, Embed }
        public EmbeddedGraphicsType EmbeddedGraphics { get; set; }
        public FontSubstitutionType FontSubstitution { get; set; }
        public bool Linearize { get; set; }
        public bool Remap { get; set; }
        public int SaveQuality { get; set; } = 75;
    }

    public class XHtmlOptions
    {
        public EngineType Engine { get; set; }
        public int Timeout { get; set; } = 15000;
    }

    public class XEncryption
    {
        public int Type { get; set; }
        public string Password { get; set; } = "";
        public string OwnerPassword { get; set; } = "";
        internal CryptMethodType Method = CryptMethodType.None;
        public void SetCryptMethods(CryptMethodType method) => Method = method;
    }
}

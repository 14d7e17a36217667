// Replaces Aspose.PDF's text placing (namespace Aspose.Pdf.Text: Font, FontRepository, FontStyles, Position,
// TextState, TextFragment, TextBuilder; and Aspose.Pdf.Color, Hyperlink, WebHyperlink), written from the
// engine's callers (012_CaldaZa), not from the maker's code. Fonts are TrueType faces found on the machine
// (the shared SystemFontResolver) and measured and drawn by PDFsharp 6.2.4 (XFont, XGraphics); a fragment
// appended to a page is drawn when the page's pending work is written, at its position at that time.
using System;
using System.Collections.Generic;
using System.Linq;
using PdfSharp.Drawing;

namespace Aspose.Pdf
{
    public sealed class Color
    {
        internal readonly System.Drawing.Color Value;
        Color(System.Drawing.Color c) { Value = c; }

        public static Color FromRgb(System.Drawing.Color color) => new Color(color);
        internal static Color FromRgb(double r, double g, double b) => new Color(System.Drawing.Color.FromArgb(Clamp(r), Clamp(g), Clamp(b)));
        public static Color Transparent => new Color(System.Drawing.Color.Transparent);
        internal static Color Black => new Color(System.Drawing.Color.Black);

        static int Clamp(double v) => Math.Max(0, Math.Min(255, (int)Math.Round(v * 255)));

        internal bool IsTransparent => Value.A == 0;
        internal XColor X => XColor.FromArgb(Value.A, Value.R, Value.G, Value.B);
    }

    public abstract class Hyperlink { }

    public sealed class WebHyperlink : Hyperlink
    {
        internal string Url { get; }
        public WebHyperlink(string url) { Url = url; }
    }
}

namespace Aspose.Pdf.Text
{
    [Flags]
    public enum FontStyles { Regular = 0, Bold = 1, Italic = 2 }

    /// <summary>A font face by family name ("Arial", "Arial-Italic", "Times New Roman,Bold").</summary>
    public sealed class Font
    {
        internal readonly string Family;
        internal readonly bool Bold, Italic;

        internal Font(string name)
        {
            string n = name ?? "Arial";
            string lower = n.ToLowerInvariant();
            Bold = lower.Contains("bold");
            Italic = lower.Contains("italic") || lower.Contains("oblique");
            foreach (var sep in new[] { '-', ',' })
            {
                int i = n.IndexOf(sep);
                if (i > 0 && (Bold || Italic)) n = n.Substring(0, i);
            }
            Family = n.Trim();
        }

        internal XFont XFont(double size, FontStyles style = FontStyles.Regular)
        {
            StubSupport.SystemFontResolver.Install();
            var st = XFontStyleEx.Regular;
            if (Bold || style.HasFlag(FontStyles.Bold)) st |= XFontStyleEx.Bold;
            if (Italic || style.HasFlag(FontStyles.Italic)) st |= XFontStyleEx.Italic;
            return new XFont(Family, Math.Max(size, 0.1), st);
        }

        /// <summary>The width of the text in points at the given size.</summary>
        public double MeasureString(string str, float fontSize) => Measure(str, fontSize, FontStyles.Regular);

        internal double Measure(string str, double size, FontStyles style)
        {
            if (string.IsNullOrEmpty(str)) return 0;
            var f = XFont(size, style);
            using (var g = XGraphics.CreateMeasureContext(new XSize(1000, 1000), XGraphicsUnit.Point, XPageDirection.Downwards))
                return g.MeasureString(str, f).Width;
        }

        internal double LineHeight(double size, FontStyles style) => XFont(size, style).GetHeight();
    }

    public static class FontRepository
    {
        public static Font FindFont(string fontName) => new Font(string.IsNullOrEmpty(fontName) ? "Arial" : fontName);
    }

    public sealed class Position
    {
        public double XIndent { get; set; }
        public double YIndent { get; set; }
        public Position(double xIndent, double yIndent) { XIndent = xIndent; YIndent = yIndent; }
    }

    public sealed class TextState
    {
        public Font Font { get; set; } = FontRepository.FindFont("Arial");
        public float FontSize { get; set; } = 12;
        public FontStyles FontStyle { get; set; }
        public Color ForegroundColor { get; set; } = Color.Black;
        public Color BackgroundColor { get; set; }
        public Color StrokingColor { get; set; }
        public bool DrawTextRectangleBorder { get; set; }
        /// <summary>Degrees, counter-clockwise about the fragment's position.</summary>
        public double Rotation { get; set; }

        public double MeasureString(string str) => Font.Measure(str, FontSize, FontStyle);

        internal TextState Clone() => (TextState)MemberwiseClone();
    }

    /// <summary>One line of text at a position (its lower-left corner) on a page.</summary>
    public class TextFragment : BaseParagraph
    {
        public TextFragment(string text) { Text = text; }

        public string Text { get; set; }
        public TextState TextState { get; private set; } = new TextState();
        public Position Position { get; set; } = new Position(0, 0);
        public Hyperlink Hyperlink { get; set; }
        /// <summary>0 puts the fragment behind the page content.</summary>
        public int ZIndex { get; set; } = 1;
        /// <summary>The page the fragment was appended to.</summary>
        public Page Page { get; internal set; }

        public object CloneWithSegments()
        {
            var c = (TextFragment)MemberwiseClone();
            c.TextState = TextState.Clone();
            c.Position = new Position(Position.XIndent, Position.YIndent);
            c.Page = null;
            return c;
        }

        double Width => TextState.MeasureString(Text);
        double Height => TextState.Font.LineHeight(TextState.FontSize, TextState.FontStyle);

        /// <summary>The bounds of the text box (rotated about the position when the text is rotated).</summary>
        public Rectangle Rectangle
        {
            get
            {
                var r = new Rectangle(Position.XIndent, Position.YIndent, Position.XIndent + Width, Position.YIndent + Height);
                if (TextState.Rotation % 360 == 0) return r;
                double a = TextState.Rotation * Math.PI / 180, cos = Math.Cos(a), sin = Math.Sin(a);
                double x = Position.XIndent, y = Position.YIndent;
                var m = new Matrix(cos, sin, -sin, cos, x - x * cos + y * sin, y - x * sin - y * cos);
                return m.Transform(r);
            }
        }

        /// <summary>Draws through XGraphics, whose y axis runs down from pageHeight.</summary>
        internal void Draw(XGraphics gfx, double pageHeight)
        {
            if (string.IsNullOrEmpty(Text)) return;
            var ts = TextState;
            var font = ts.Font.XFont(ts.FontSize, ts.FontStyle);
            double w = Width, h = Height;
            double x = Position.XIndent, y = pageHeight - Position.YIndent;
            var state = gfx.Save();
            if (ts.Rotation % 360 != 0)
                gfx.RotateAtTransform(-ts.Rotation, new XPoint(x, y));
            var box = new XRect(x, y - h, w, h);
            if (ts.BackgroundColor != null && !ts.BackgroundColor.IsTransparent)
                gfx.DrawRectangle(new XSolidBrush(ts.BackgroundColor.X), box);
            if (ts.ForegroundColor == null || !ts.ForegroundColor.IsTransparent)
            {
                double descent = h * font.CellDescent / Math.Max(1, font.CellAscent + font.CellDescent);
                gfx.DrawString(Text, font, new XSolidBrush((ts.ForegroundColor ?? Color.Black).X), new XPoint(x, y - descent));
            }
            if (ts.DrawTextRectangleBorder && ts.StrokingColor != null && !ts.StrokingColor.IsTransparent)
                gfx.DrawRectangle(new XPen(ts.StrokingColor.X, 1), box);
            gfx.Restore(state);
        }

        /// <summary>A web hyperlink becomes a link annotation over the text's bounds.</summary>
        internal void AddLink(Page page)
        {
            if (Hyperlink is WebHyperlink web && !string.IsNullOrEmpty(web.Url))
            {
                var link = new Annotations.LinkAnnotation(page, Rectangle) { Action = new Annotations.GoToURIAction(web.Url) };
                page.Annotations.Add(link);
            }
        }
    }

    public sealed class TextBuilder
    {
        readonly Page _page;
        public TextBuilder(Page page) { _page = page; }

        /// <summary>Puts the fragment on the page; it is drawn when the page is written.</summary>
        public void AppendText(TextFragment textFragment)
        {
            textFragment.Page = _page;
            // Measuring copies appended off the page with no visible colour leave nothing to draw.
            bool invisible = (textFragment.TextState.ForegroundColor?.IsTransparent ?? false) && (textFragment.TextState.BackgroundColor?.IsTransparent ?? true);
            if (!invisible)
            {
                if (textFragment.ZIndex == 0) _page.Drawings.Insert(0, textFragment);
                else _page.Drawings.Add(textFragment);
            }
            _page.Touch();
        }
    }
}

// Replaces PdfSharp.Xps's XpsModel.XpsDocument and XpsConverter, written from the engine's callers, not from
// the maker's code. A plain stand-in: the XPS (or OpenXPS) package is read with System.IO.Compression; each
// FixedPage gives the PDF page its size, and its Glyphs (UnicodeString at OriginX/OriginY, FontRenderingEmSize,
// solid Fill colour, RenderTransform offsets) and ImageBrush images (Viewport) are drawn with PDFsharp 6.2.4.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Xps.XpsModel;

namespace PdfSharp.Xps.XpsModel
{
    public class FixedDocument
    {
        internal readonly List<string> PageParts = new List<string>();
        public int PageCount => PageParts.Count;
    }

    public class XpsDocument : IDisposable
    {
        internal ZipArchive Zip;
        public List<FixedDocument> Documents { get; } = new List<FixedDocument>();

        public static XpsDocument Open(Stream stream)
        {
            var ms = new MemoryStream(); stream.CopyTo(ms); ms.Position = 0;
            var doc = new XpsDocument { Zip = new ZipArchive(ms, ZipArchiveMode.Read) };
            var rels = doc.Xml("_rels/.rels");
            var seqPart = rels.Root.Elements().First(e => ((string)e.Attribute("Type")).EndsWith("/fixedrepresentation")).Attribute("Target").Value;
            var seq = doc.Xml(seqPart);
            foreach (var dr in seq.Root.Elements().Where(e => e.Name.LocalName == "DocumentReference"))
            {
                string docPart = Resolve(seqPart, (string)dr.Attribute("Source"));
                var fd = new FixedDocument();
                foreach (var pc in doc.Xml(docPart).Root.Elements().Where(e => e.Name.LocalName == "PageContent"))
                    fd.PageParts.Add(Resolve(docPart, (string)pc.Attribute("Source")));
                doc.Documents.Add(fd);
            }
            return doc;
        }

        internal static string Resolve(string from, string target)
        {
            if (target.StartsWith("/")) return target.TrimStart('/');
            var dir = from.Contains("/") ? from.Substring(0, from.LastIndexOf('/') + 1) : "";
            var parts = new List<string>();
            foreach (var p in (dir + target).Split('/'))
            {
                if (p == "..") { if (parts.Count > 0) parts.RemoveAt(parts.Count - 1); }
                else if (p != "." && p.Length > 0) parts.Add(p);
            }
            return string.Join("/", parts);
        }

        internal ZipArchiveEntry Entry(string part)
        {
            part = Uri.UnescapeDataString(part.TrimStart('/'));
            return Zip.GetEntry(part) ?? Zip.Entries.FirstOrDefault(e => string.Equals(e.FullName, part, StringComparison.OrdinalIgnoreCase))
                ?? Zip.Entries.FirstOrDefault(e => e.FullName.StartsWith(part + "/[", StringComparison.OrdinalIgnoreCase));   // interleaved part pieces: first piece only
        }

        internal XDocument Xml(string part) { using (var s = Entry(part).Open()) return XDocument.Load(s); }

        internal byte[] Bytes(string part) { using (var s = Entry(part).Open()) { var ms = new MemoryStream(); s.CopyTo(ms); return ms.ToArray(); } }

        public void Close() { Zip?.Dispose(); Zip = null; }
        public void Dispose() => Close();
    }
}

namespace PdfSharp.Xps
{
    public class XpsConverter
    {
        readonly PdfDocument _pdf; readonly XpsDocument _xps;

        public XpsConverter(PdfDocument pdfDocument, XpsDocument xpsDocument)
        {
            StubSupport.SystemFontResolver.Install();
            _pdf = pdfDocument; _xps = xpsDocument;
        }

        string Part(int index) => _xps.Documents[0].PageParts[index];

        /// <summary>Adds a PDF page of the size of the XPS page (from 0).</summary>
        public PdfPage CreatePage(int xpsPageIndex)
        {
            var fp = _xps.Xml(Part(xpsPageIndex)).Root;
            var page = _pdf.AddPage();
            page.Width = XUnit.FromPoint(D(fp, "Width", 816) * 0.75);
            page.Height = XUnit.FromPoint(D(fp, "Height", 1056) * 0.75);
            return page;
        }

        static double D(XElement e, string attr, double def) => double.TryParse((string)e.Attribute(attr), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : def;

        /// <summary>Draws the page's text and images (XPS units of 1/96 inch) into the PDF page.</summary>
        public void RenderPage(PdfPage page, int xpsPageIndex)
        {
            string part = Part(xpsPageIndex);
            var fp = _xps.Xml(part).Root;
            using (var g = XGraphics.FromPdfPage(page))
            {
                g.ScaleTransform(0.75);
                Walk(g, fp, part, 0, 0);
            }
        }

        /// <summary>
        /// Only Canvas, Glyphs and Path children are handled, and only the translation part of a
        /// RenderTransform is applied. PdfSharp.Xps converts vector path geometry and full
        /// transform matrices, but here a Path without an ImageBrush draws nothing, and any scaling
        /// or rotation is dropped.
        /// </summary>
        void Walk(XGraphics g, XElement e, string part, double dx, double dy)
        {
            foreach (var c in e.Elements())
            {
                string name = c.Name.LocalName;
                double ox = dx, oy = dy;
                var rt = (string)c.Attribute("RenderTransform");
                if (rt != null && !rt.StartsWith("{"))
                {
                    var m = rt.Split(',').Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
                    if (m.Length == 6) { ox += m[4]; oy += m[5]; }
                }
                if (name == "Canvas") Walk(g, c, part, ox, oy);
                else if (name == "Glyphs") Glyphs(g, c, ox, oy);
                else if (name == "Path") Image(g, c, part, ox, oy);
            }
        }

        static XColor Color(string s)
        {
            if (string.IsNullOrEmpty(s) || !s.StartsWith("#")) return XColors.Black;
            uint v = Convert.ToUInt32(s.Substring(1), 16);
            return s.Length == 7 ? XColor.FromArgb((int)(v | 0xFF000000)) : XColor.FromArgb((int)v);
        }

        void Glyphs(XGraphics g, XElement c, double dx, double dy)
        {
            string text = (string)c.Attribute("UnicodeString");
            if (string.IsNullOrEmpty(text)) return;
            if (text.StartsWith("{}")) text = text.Substring(2);
            double size = D(c, "FontRenderingEmSize", 12);
            if (size <= 0) return;
            var style = ((string)c.Attribute("StyleSimulations") ?? "").Contains("Bold") ? XFontStyleEx.Bold : XFontStyleEx.Regular;
            // Every run is drawn in Arial, with bold as the only simulated style, and the
            // element's per-glyph Indices advances are ignored. PdfSharp.Xps uses the font that
            // the Glyphs element names by FontUri, so text faces and widths can differ from the
            // real converter's output.
            var font = new XFont("Arial", size, style);
            g.DrawString(text, font, new XSolidBrush(Color((string)c.Attribute("Fill"))), dx + D(c, "OriginX", 0), dy + D(c, "OriginY", 0));
        }

        void Image(XGraphics g, XElement path, string part, double dx, double dy)
        {
            var brush = path.Descendants().FirstOrDefault(d => d.Name.LocalName == "ImageBrush");
            if (brush == null) return;
            string src = (string)brush.Attribute("ImageSource");
            var vp = ((string)brush.Attribute("Viewport") ?? "").Split(',').Select(x => double.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0).ToArray();
            if (src == null || vp.Length != 4 || src.StartsWith("{")) return;
            try
            {
                var bytes = _xps.Bytes(XpsDocument.Resolve(part, src));
                using (var xi = XImage.FromStream(new MemoryStream(bytes))) g.DrawImage(xi, dx + vp[0], dy + vp[1], vp[2], vp[3]);
            }
            catch (Exception) { }   // an image format PDFsharp cannot read (e.g. JPEG XR) is left out
        }
    }
}

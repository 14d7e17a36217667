// Part of the Aspose.Words replacement (written from the engine's callers, not from the maker's code): saving.
// PDF: the simple layout (Layout.cs) drawn by PDFsharp 6.2.4 (PdfSaveOptions: page set, passwords, PDF/A
// identification). Images (TIFF with all pages, PNG/JPEG/BMP/GIF one page) and XPS: pages of that PDF rendered
// by PDFium (../Patagames.Pdf). DOCX: plain WordprocessingML of the tree. TXT: the text. HTML: paragraphs and tables.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;
using SaveOptions = Aspose.Words.Saving.SaveOptions;
using Aspose.Words.Drawing;
using Aspose.Words.Saving;
using Aspose.Words.Tables;
using PdfSharp.Pdf;

namespace Aspose.Words
{
    internal static class Writers
    {
        public static SaveFormat FormatOf(string ext)
        {
            switch ((ext ?? "").ToLowerInvariant())
            {
                case ".pdf": return SaveFormat.Pdf;
                case ".docx": case ".docm": case ".dotx": return SaveFormat.Docx;
                case ".doc": return SaveFormat.Doc;
                case ".txt": return SaveFormat.Text;
                case ".xps": case ".oxps": return SaveFormat.Xps;
                case ".tif": case ".tiff": return SaveFormat.Tiff;
                case ".png": return SaveFormat.Png;
                case ".bmp": return SaveFormat.Bmp;
                case ".jpg": case ".jpeg": return SaveFormat.Jpeg;
                case ".gif": return SaveFormat.Gif;
                case ".emf": return SaveFormat.Emf;
                case ".htm": case ".html": return SaveFormat.Html;
                case ".rtf": return SaveFormat.Rtf;
                default: return SaveFormat.Docx;
            }
        }

        public static byte[] Pdf(Document doc, PdfSaveOptions o)
        {
            var pdf = new PdfDocument();
            new Layouter(doc).Run(pdf, o?.PageSet?.Pages);
            if (o?.EncryptionDetails != null)
            {
                pdf.SecuritySettings.UserPassword = o.EncryptionDetails.UserPassword ?? "";
                pdf.SecuritySettings.OwnerPassword = string.IsNullOrEmpty(o.EncryptionDetails.OwnerPassword) ? o.EncryptionDetails.UserPassword : o.EncryptionDetails.OwnerPassword;
            }
            // Only these four Compliance values set PDFsharp's PDF/A mark. Any other value, such
            // as PdfA4 or PdfUa1, leaves an ordinary PDF here, whereas Aspose.Words produces
            // output in that standard.
            if (o != null && (o.Compliance == PdfCompliance.PdfA1a || o.Compliance == PdfCompliance.PdfA1b || o.Compliance == PdfCompliance.PdfA2a || o.Compliance == PdfCompliance.PdfA2u)) pdf.SetPdfA();
            var ms = new MemoryStream();
            pdf.Save(ms, false);
            return ms.ToArray();
        }

        public static void Write(Document doc, Stream s, SaveOptions o)
        {
            switch (o.SaveFormat)
            {
                case SaveFormat.Pdf: { var b = Pdf(doc, o as PdfSaveOptions); s.Write(b, 0, b.Length); break; }
                case SaveFormat.Text: { var b = Encoding.UTF8.GetBytes(Text(doc)); s.Write(b, 0, b.Length); break; }
                // Mhtml gets the same plain UTF-8 HTML as Html, not the MIME archive with the
                // page's resources that Aspose.Words writes for that format.
                case SaveFormat.Html: case SaveFormat.Mhtml: { var b = Encoding.UTF8.GetBytes(Html(doc)); s.Write(b, 0, b.Length); break; }
                case SaveFormat.Xps: Xps(doc, s, o); break;
                // Emf reaches Image but falls through to ImageFormat.Png at the format choice
                // below, so an .emf request gets PNG bytes, where Aspose.Words writes an EMF
                // metafile.
                case SaveFormat.Tiff: case SaveFormat.Png: case SaveFormat.Bmp: case SaveFormat.Jpeg: case SaveFormat.Gif: case SaveFormat.Emf: Image(doc, s, o); break;
                default: Docx(doc, s); break;   // DOCX (also asked for DOC, RTF and ODT: no other writer here)
            }
        }

        static string Text(Document doc)
        {
            var sb = new StringBuilder();
            foreach (var p in doc.GetChildNodes(NodeType.Paragraph, true).Cast<Paragraph>())
            {
                if (p.PageBreakBefore) sb.Append('\f');
                sb.Append(string.Concat(p.Children.OfType<Run>().Select(r => r.PageBreak ? "\f" : r.Text.Replace('\v', '\n')))).Append("\r\n");
            }
            return sb.ToString();
        }

        static string Html(Document doc)
        {
            var sb = new StringBuilder("<html><head><meta charset=\"utf-8\"></head><body>");
            void Block(Node n)
            {
                if (n is Paragraph p) sb.Append("<p>").Append(WebUtility.HtmlEncode(string.Concat(p.Children.OfType<Run>().Select(r => r.Text)))).Append("</p>");
                else if (n is Table t)
                {
                    sb.Append("<table border=\"1\">");
                    foreach (var r in t.Rows) { sb.Append("<tr>"); foreach (var c in r.Cells) { sb.Append("<td>"); foreach (var b in c.Children) Block(b); sb.Append("</td>"); } sb.Append("</tr>"); }
                    sb.Append("</table>");
                }
            }
            foreach (var sec in doc.Sections) foreach (var b in sec.Body.Children) Block(b);
            return sb.Append("</body></html>").ToString();
        }

        static List<Bitmap> Render(Document doc, SaveOptions o, float dpi, bool all)
        {
            var pdf = Pdf(doc, null);
            int count = StubSupport.PdfiumRender.PageCount(pdf);
            var pages = o.PageSet?.Pages ?? (all ? Enumerable.Range(0, count).ToArray() : new[] { 0 });
            var iso = o as ImageSaveOptions;
            // Only Grayscale changes the rendering; ImageColorMode.BlackAndWhite still gives a
            // colour page here, unlike Aspose.Words, which writes it in black and white.
            return pages.Where(i => i >= 0 && i < count).Select(i => StubSupport.PdfiumRender.Render(pdf, i, dpi, dpi, true, iso?.ImageColorMode == ImageColorMode.Grayscale)).ToList();
        }

        static void Image(Document doc, Stream s, SaveOptions o)
        {
            float dpi = (o as ImageSaveOptions)?.Resolution ?? 96;
            bool tiff = o.SaveFormat == SaveFormat.Tiff;
            var bitmaps = Render(doc, o, dpi, tiff);
            try
            {
                if (bitmaps.Count == 0) throw new InvalidOperationException("No page to save.");
                if (tiff) { StubSupport.TiffWriter.Write(s, bitmaps); return; }   // libgdiplus cannot add TIFF frames
                var fmt = o.SaveFormat == SaveFormat.Bmp ? ImageFormat.Bmp : o.SaveFormat == SaveFormat.Jpeg ? ImageFormat.Jpeg : o.SaveFormat == SaveFormat.Gif ? ImageFormat.Gif : tiff ? ImageFormat.Tiff : ImageFormat.Png;
                if (fmt.Equals(ImageFormat.Bmp) || fmt.Equals(ImageFormat.Jpeg))
                    using (var rgb = new Bitmap(bitmaps[0].Width, bitmaps[0].Height, PixelFormat.Format24bppRgb))
                    {
                        rgb.SetResolution(dpi, dpi);
                        using (var g = Graphics.FromImage(rgb)) { g.Clear(Color.White); g.DrawImageUnscaled(bitmaps[0], 0, 0); }
                        rgb.Save(s, fmt);
                    }
                else bitmaps[0].Save(s, fmt);
            }
            finally { bitmaps.ForEach(b => b.Dispose()); }
        }

        static void Xps(Document doc, Stream s, SaveOptions o)
        {
            var pages = new List<(byte[], double, double)>();
            // XPS pages are 150-dpi PNG bitmaps placed in the package, so their text is not kept
            // as glyphs as in Aspose.Words's XPS. Each page size goes back to points by pixels *
            // 72 / 150; for example, 1275 pixels wide gives 612 pt (8.5 inches).
            foreach (var b in Render(doc, o, 150, true))
                using (b)
                using (var ms = new MemoryStream())
                {
                    b.Save(ms, ImageFormat.Png);
                    pages.Add((ms.ToArray(), b.Width * 72.0 / 150, b.Height * 72.0 / 150));
                }
            StubSupport.XpsPackage.Write(s, pages);
        }

        // ---- DOCX ---------------------------------------------------------------------------------------
        static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        static readonly XNamespace WP = "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing";
        static readonly XNamespace A = "http://schemas.openxmlformats.org/drawingml/2006/main";
        static readonly XNamespace PIC = "http://schemas.openxmlformats.org/drawingml/2006/picture";

        static string Tw(double pt) => ((int)Math.Round(pt * 20)).ToString();

        static void Docx(Document doc, Stream s)
        {
            var media = new List<byte[]>();
            XElement Para(Paragraph p)
            {
                var ppr = new XElement(W + "pPr");
                if (p.PageBreakBefore) ppr.Add(new XElement(W + "pageBreakBefore"));
                var f = p.ParagraphFormat;
                if (f.LeftIndent != 0 || f.RightIndent != 0 || f.FirstLineIndent != 0) ppr.Add(new XElement(W + "ind", new XAttribute(W + "left", Tw(f.LeftIndent)), new XAttribute(W + "right", Tw(f.RightIndent)), f.FirstLineIndent >= 0 ? new XAttribute(W + "firstLine", Tw(f.FirstLineIndent)) : new XAttribute(W + "hanging", Tw(-f.FirstLineIndent))));
                if (f.Alignment != ParagraphAlignment.Left) ppr.Add(new XElement(W + "jc", new XAttribute(W + "val", f.Alignment == ParagraphAlignment.Center ? "center" : f.Alignment == ParagraphAlignment.Right ? "right" : "both")));
                var x = new XElement(W + "p", ppr);
                foreach (var n in p.Children)
                {
                    if (n is Run r)
                    {
                        if (r.PageBreak) { x.Add(new XElement(W + "r", new XElement(W + "br", new XAttribute(W + "type", "page")))); continue; }
                        var rpr = new XElement(W + "rPr", new XElement(W + "rFonts", new XAttribute(W + "ascii", r.Font.Name ?? "Times New Roman"), new XAttribute(W + "hAnsi", r.Font.Name ?? "Times New Roman")));
                        if (r.Font.Bold) rpr.Add(new XElement(W + "b"));
                        if (r.Font.Italic) rpr.Add(new XElement(W + "i"));
                        if (!r.Font.Color.IsEmpty) rpr.Add(new XElement(W + "color", new XAttribute(W + "val", (r.Font.Color.ToArgb() & 0xFFFFFF).ToString("X6"))));
                        rpr.Add(new XElement(W + "sz", new XAttribute(W + "val", ((int)Math.Round(r.Font.Size * 2)).ToString())));
                        if (r.Font.Underline) rpr.Add(new XElement(W + "u", new XAttribute(W + "val", "single")));
                        var run = new XElement(W + "r", rpr);
                        var parts = r.Text.Split('\v');
                        for (int i = 0; i < parts.Length; i++)
                        {
                            if (i > 0) run.Add(new XElement(W + "br"));
                            var tabs = parts[i].Split('\t');
                            for (int k = 0; k < tabs.Length; k++) { if (k > 0) run.Add(new XElement(W + "tab")); if (tabs[k].Length > 0) run.Add(new XElement(W + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), tabs[k])); }
                        }
                        x.Add(run);
                    }
                    else if (n is Shape sh && sh.ImageBytes != null)
                    {
                        media.Add(sh.ImageBytes);
                        int id = media.Count;
                        long cx = (long)(sh.Width * 12700), cy = (long)(sh.Height * 12700);
                        x.Add(new XElement(W + "r", new XElement(W + "drawing", new XElement(WP + "inline",
                            new XElement(WP + "extent", new XAttribute("cx", cx), new XAttribute("cy", cy)),
                            new XElement(WP + "docPr", new XAttribute("id", id), new XAttribute("name", "Picture " + id)),
                            new XElement(A + "graphic", new XElement(A + "graphicData", new XAttribute("uri", PIC.NamespaceName),
                                new XElement(PIC + "pic",
                                    new XElement(PIC + "nvPicPr", new XElement(PIC + "cNvPr", new XAttribute("id", id), new XAttribute("name", "image" + id)), new XElement(PIC + "cNvPicPr")),
                                    new XElement(PIC + "blipFill", new XElement(A + "blip", new XAttribute(R + "embed", "img" + id)), new XElement(A + "stretch", new XElement(A + "fillRect"))),
                                    new XElement(PIC + "spPr", new XElement(A + "xfrm", new XElement(A + "off", new XAttribute("x", 0), new XAttribute("y", 0)), new XElement(A + "ext", new XAttribute("cx", cx), new XAttribute("cy", cy))),
                                        new XElement(A + "prstGeom", new XAttribute("prst", "rect"))))))))));
                    }
                    else if (n is Shape line && (line.ShapeType == ShapeType.Line || line.ShapeType == ShapeType.Rectangle))
                        x.Add(new XElement(W + "r", new XElement(W + "t", new string('_', 40))));
                }
                return x;
            }
            IEnumerable<XElement> Blocks(CompositeNode c)
            {
                foreach (var n in c.Children)
                {
                    if (n is Paragraph p) yield return Para(p);
                    else if (n is Table t)
                    {
                        int cols = Math.Max(1, t.Rows.Select(r => r.Cells.Count()).DefaultIfEmpty(1).Max());
                        // The table always spans 100% of the text width (5000 fiftieths of a
                        // percent), and its gridCol elements carry no widths. Cell and column
                        // widths of the table are therefore not written, unlike in Aspose.Words.
                        var tbl = new XElement(W + "tbl", new XElement(W + "tblPr", new XElement(W + "tblW", new XAttribute(W + "w", 5000), new XAttribute(W + "type", "pct")),
                            t.Borders ? new XElement(W + "tblBorders", new[] { "top", "left", "bottom", "right", "insideH", "insideV" }.Select(b => new XElement(W + b, new XAttribute(W + "val", "single"), new XAttribute(W + "sz", 4)))) : null),
                            new XElement(W + "tblGrid", Enumerable.Range(0, cols).Select(_ => new XElement(W + "gridCol"))));
                        foreach (var r in t.Rows)
                        {
                            var tr = new XElement(W + "tr");
                            foreach (var cell in r.Cells)
                            {
                                var tc = new XElement(W + "tc", Blocks(cell));
                                if (!tc.Elements(W + "p").Any()) tc.Add(new XElement(W + "p"));
                                tr.Add(tc);
                            }
                            tbl.Add(tr);
                        }
                        yield return tbl;
                        yield return new XElement(W + "p");
                    }
                }
            }
            var body = new XElement(W + "body");
            var secs = doc.Sections.ToList();
            for (int i = 0; i < secs.Count; i++)
            {
                var ps = secs[i].PageSetup;
                var sectPr = new XElement(W + "sectPr",
                    ps.SectionStart == SectionStart.Continuous ? new XElement(W + "type", new XAttribute(W + "val", "continuous")) : null,
                    new XElement(W + "pgSz", new XAttribute(W + "w", Tw(ps.PageWidth)), new XAttribute(W + "h", Tw(ps.PageHeight)), ps.Orientation == Orientation.Landscape ? new XAttribute(W + "orient", "landscape") : null),
                    new XElement(W + "pgMar", new XAttribute(W + "top", Tw(ps.TopMargin)), new XAttribute(W + "right", Tw(ps.RightMargin)), new XAttribute(W + "bottom", Tw(ps.BottomMargin)), new XAttribute(W + "left", Tw(ps.LeftMargin)), new XAttribute(W + "header", 720), new XAttribute(W + "footer", 720), new XAttribute(W + "gutter", 0)));
                body.Add(Blocks(secs[i].Body));
                if (i < secs.Count - 1) body.Add(new XElement(W + "p", new XElement(W + "pPr", sectPr)));
                else body.Add(sectPr);
            }
            var document = new XDocument(new XElement(W + "document", new XAttribute(XNamespace.Xmlns + "w", W), new XAttribute(XNamespace.Xmlns + "r", R), new XAttribute(XNamespace.Xmlns + "wp", WP), new XAttribute(XNamespace.Xmlns + "a", A), new XAttribute(XNamespace.Xmlns + "pic", PIC), body));
            using (var z = new ZipArchive(s, ZipArchiveMode.Create, true))
            {
                void Put(string name, string text) { using (var w = new StreamWriter(z.CreateEntry(name).Open(), new UTF8Encoding(false))) w.Write(text); }
                Put("[Content_Types].xml", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Default Extension=\"png\" ContentType=\"image/png\"/><Default Extension=\"jpeg\" ContentType=\"image/jpeg\"/><Default Extension=\"gif\" ContentType=\"image/gif\"/><Default Extension=\"bmp\" ContentType=\"image/bmp\"/><Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/></Types>");
                Put("_rels/.rels", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/></Relationships>");
                var rels = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">");
                for (int i = 0; i < media.Count; i++)
                {
                    string ext = ImageExt(media[i]);
                    using (var e = z.CreateEntry("word/media/image" + (i + 1) + ext).Open()) e.Write(media[i], 0, media[i].Length);
                    rels.Append("<Relationship Id=\"img" + (i + 1) + "\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/image\" Target=\"media/image" + (i + 1) + ext + "\"/>");
                }
                Put("word/_rels/document.xml.rels", rels.Append("</Relationships>").ToString());
                foreach (var (part, i) in doc.CustomXmlParts.Select((p, i) => (p, i)))
                    using (var e = z.CreateEntry("customXml/item" + (i + 1) + ".xml").Open()) e.Write(part.Data, 0, part.Data.Length);
                Put("word/document.xml", document.Declaration + document.ToString(SaveOptions_None));
            }
        }

        const System.Xml.Linq.SaveOptions SaveOptions_None = System.Xml.Linq.SaveOptions.DisableFormatting;

        static string ImageExt(byte[] b)
        {
            if (b.Length > 3 && b[0] == 0xFF && b[1] == 0xD8) return ".jpeg";
            if (b.Length > 3 && b[0] == 'G' && b[1] == 'I') return ".gif";
            if (b.Length > 3 && b[0] == 'B' && b[1] == 'M') return ".bmp";
            return ".png";
        }
    }
}

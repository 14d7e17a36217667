// Part of the Aspose.Words replacement (written from the engine's callers, not from the maker's code): reads
// documents into the node tree. DOCX/DOTX/DOCM (WordprocessingML: paragraphs, runs with bold/italic/size/
// colour/font, page breaks, tables, images, merge fields, page size and margins, custom XML parts, mail-merge
// settings), ODT (paragraphs, headings, tables), EPUB (its XHTML files in spine order), HTML/XML, MHT (its HTML
// part), RTF (text), TXT/MD/CSV; of DOC and WPD only the text runs found in the file are taken.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Aspose.Words.Drawing;
using Aspose.Words.Tables;

namespace Aspose.Words
{
    internal static class Readers
    {
        static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        static readonly XNamespace A = "http://schemas.openxmlformats.org/drawingml/2006/main";
        static readonly XNamespace WP = "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing";

        public static void Read(Document doc, byte[] data, string ext, Loading.LoadOptions options)
        {
            doc.Children.Clear();
            ext = (ext ?? "").ToLowerInvariant();
            bool zip = data.Length > 4 && data[0] == 'P' && data[1] == 'K';
            bool ole = data.Length > 8 && data[0] == 0xD0 && data[1] == 0xCF && data[2] == 0x11 && data[3] == 0xE0;
            string head = Encoding.ASCII.GetString(data, 0, Math.Min(data.Length, 2048));
            try
            {
                if (zip)
                {
                    using (var z = new ZipArchive(new MemoryStream(data)))
                    {
                        if (z.GetEntry("word/document.xml") != null) { ReadDocx(doc, z); return; }
                        if (z.GetEntry("content.xml") != null) { ReadOdt(doc, z); return; }
                        if (z.GetEntry("META-INF/container.xml") != null) { ReadEpub(doc, z); return; }
                    }
                    throw new UnsupportedFileFormatException("Unsupported file format.");
                }
                // Any OLE file named .docx, .docm or .dotx, or holding the text
                // "EncryptedPackage", throws IncorrectPasswordException here whatever password the
                // load options carry, because options is never consulted for one. Aspose.Words
                // decrypts such a package when LoadOptions.Password is correct.
                if (ole && (ext == ".docx" || ext == ".docm" || ext == ".dotx" || Encoding.Unicode.GetString(data).Contains("EncryptedPackage")))
                    throw new IncorrectPasswordException("The document password is incorrect.");   // an encrypted OOXML package
                if (ole || ext == ".doc" || ext == ".dot" || ext == ".wpd") { ReadBinaryText(doc, data); return; }
                if (head.TrimStart().StartsWith("{\\rtf", StringComparison.Ordinal)) { ReadText(doc, RtfText(Encoding.GetEncoding(1252).GetString(data)), options); return; }
                if (ext == ".mht" || ext == ".mhtml" || Regex.IsMatch(head, @"^(MIME-Version|Content-Type|From|Subject|Date):", RegexOptions.Multiline | RegexOptions.IgnoreCase) && head.IndexOf("multipart/related", StringComparison.OrdinalIgnoreCase) >= 0)
                { ReadHtml(doc, MhtHtml(data), null); return; }
                string text = Decode(data);
                // images and links of a file relative to its folder
                if (ext == ".htm" || ext == ".html" || ext == ".xhtml" || ext == ".xml" || Regex.IsMatch(head, @"<\s*(html|body|!doctype)", RegexOptions.IgnoreCase)) { ReadHtml(doc, text, doc.OriginalFileName == null ? null : Path.GetDirectoryName(doc.OriginalFileName)); return; }
                ReadText(doc, text, options);
            }
            catch (InvalidDataException e) { throw new FileCorruptedException(e.Message); }
            catch (System.Xml.XmlException e) { throw new FileCorruptedException(e.Message); }
        }

        static string Decode(byte[] data)
        {
            if (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF) return Encoding.UTF8.GetString(data, 3, data.Length - 3);
            if (data.Length >= 2 && data[0] == 0xFF && data[1] == 0xFE) return Encoding.Unicode.GetString(data, 2, data.Length - 2);
            if (data.Length >= 2 && data[0] == 0xFE && data[1] == 0xFF) return Encoding.BigEndianUnicode.GetString(data, 2, data.Length - 2);
            try { return new UTF8Encoding(false, true).GetString(data); }
            catch (DecoderFallbackException) { return Encoding.GetEncoding(1252).GetString(data); }
        }

        static Section NewSection(Document doc) => (Section)doc.AppendChild(new Section(doc));

        static Paragraph Para(CompositeNode parent, string text, Font font = null)
        {
            var p = (Paragraph)parent.AppendChild(new Paragraph(parent.Document));
            if (!string.IsNullOrEmpty(text)) p.AppendChild(new Run(parent.Document, text) { Font = font ?? new Font() });
            return p;
        }

        // ---- text -------------------------------------------------------------------------------------
        static void ReadText(Document doc, string text, Loading.LoadOptions options)
        {
            var body = NewSection(doc).Body;
            bool trim = (options as Loading.TxtLoadOptions)?.LeadingSpacesOptions == Loading.TxtLeadingSpacesOptions.Trim;
            var font = new Font { Name = "Courier New", Size = 10 };
            foreach (var raw in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
            {
                var parts = raw.Split('\f');
                for (int i = 0; i < parts.Length; i++)
                {
                    var line = trim ? parts[i].TrimStart() : parts[i];
                    var p = Para(body, line, font.Clone());
                    p.ParagraphFormat.LineSpacing = font.Size * 1.15;
                    if (i > 0) p.PageBreakBefore = true;
                }
            }
        }

        static void ReadBinaryText(Document doc, byte[] data)
        {
            // Runs of readable UTF-16 text (Word 97 and later keep most text so) or, failing that, of 8-bit text.
            var sb = new StringBuilder();
            var utf16 = Regex.Matches(Encoding.Unicode.GetString(data), @"[\p{L}\p{N}\p{P}\p{Zs}\r\n\t]{12,}");
            foreach (Match m in utf16) if (m.Value.Count(char.IsLetter) > m.Value.Length / 3) sb.Append(m.Value).Append('\n');
            if (sb.Length == 0)
                foreach (Match m in Regex.Matches(Encoding.GetEncoding(1252).GetString(data), @"[\x20-\x7E\xA0-\xFF\r\n\t]{12,}"))
                    if (m.Value.Count(char.IsLetter) > m.Value.Length / 2) sb.Append(m.Value).Append('\n');
            // A DOC or WPD file that yields no run of twelve or more mostly-letter characters is
            // rejected as corrupted here. Aspose.Words parses the binary format itself, so it
            // opens a valid file whose text is short or empty.
            if (sb.Length == 0) throw new FileCorruptedException("No text could be read from the document.");
            ReadText(doc, sb.ToString().Replace('\r', '\n'), null);
        }

        static string RtfText(string rtf)
        {
            var sb = new StringBuilder();
            var skip = new Stack<bool>(); bool skipping = false; int uc = 1, pendingSkip = 0, codePage = 1252;
            for (int i = 0; i < rtf.Length; i++)
            {
                char c = rtf[i];
                if (c == '{') { skip.Push(skipping); continue; }
                if (c == '}') { skipping = skip.Count > 0 && skip.Pop(); continue; }
                if (c == '\\')
                {
                    if (i + 1 >= rtf.Length) break;
                    char n = rtf[i + 1];
                    if (n == '\\' || n == '{' || n == '}') { if (!skipping) sb.Append(n); i++; continue; }
                    if (n == '\'') { if (!skipping && pendingSkip == 0 && i + 3 < rtf.Length) sb.Append(Encoding.GetEncoding(codePage).GetString(new[] { Convert.ToByte(rtf.Substring(i + 2, 2), 16) })); else if (pendingSkip > 0) pendingSkip--; i += 3; continue; }
                    if (n == '*') { skipping = true; i++; continue; }
                    var m = Regex.Match(rtf.Substring(i + 1, Math.Min(40, rtf.Length - i - 1)), @"^([a-zA-Z]+)(-?\d+)? ?");
                    if (!m.Success) { i++; continue; }
                    string word = m.Groups[1].Value;
                    i += m.Length;
                    switch (word)
                    {
                        case "fonttbl": case "colortbl": case "stylesheet": case "info": case "pict": case "header": case "footer": case "object": case "themedata": case "datastore": case "latentstyles": case "xmlnstbl": case "listtable": case "listoverridetable": case "rsidtbl": case "generator":
                            skipping = true; break;
                        case "par": case "line": case "row": if (!skipping) sb.Append('\n'); break;
                        case "ansicpg": int.TryParse(m.Groups[2].Value, out codePage); break;   // the code page of the \'xx bytes
                        case "page": if (!skipping) sb.Append('\f'); break;
                        case "tab": case "cell": if (!skipping) sb.Append('\t'); break;
                        case "uc": uc = int.Parse(m.Groups[2].Value); break;
                        case "u": if (!skipping) { int v = int.Parse(m.Groups[2].Value); sb.Append((char)(v < 0 ? v + 65536 : v)); } pendingSkip = uc; break;
                    }
                    continue;
                }
                if (c == '\r' || c == '\n') continue;
                if (pendingSkip > 0) { pendingSkip--; continue; }
                if (!skipping) sb.Append(c);
            }
            return sb.ToString();
        }

        // ---- HTML -----------------------------------------------------------------------------------
        /// <summary>Paragraphs (p, div, br, headings, list items), tables (rows, cells) and inline images (data: or files next to baseDir).</summary>
        public static void ReadHtml(Document doc, string html, string baseDir)
        {
            var sec = doc.FirstSection ?? NewSection(doc);
            var body = sec.Body;
            // Style and head blocks are dropped before parsing, so CSS never reaches the runs.
            // Here only b/strong, i/em and h1–h6 set formatting, all in Times New Roman.
            // Aspose.Words applies the document's CSS when it imports HTML.
            html = Regex.Replace(html, @"<(script|style|head|title)\b[^>]*>.*?</\1\s*>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            html = Regex.Replace(html, @"<!--.*?-->", "", RegexOptions.Singleline);
            var tokens = Regex.Matches(html, @"<[^>]+>|[^<]+");
            CompositeNode container = body;
            Paragraph para = null;
            var stack = new Stack<CompositeNode>();
            Table table = null; Row row = null;
            var tables = new Stack<(Table, Row, CompositeNode)>();
            int bold = 0, italic = 0; double size = 12;
            foreach (Match t in tokens)
            {
                string tok = t.Value;
                if (tok.StartsWith("<"))
                {
                    var m = Regex.Match(tok, @"^<\s*(/?)\s*([a-zA-Z0-9]+)");
                    if (!m.Success) continue;
                    bool close = m.Groups[1].Value == "/";
                    string tag = m.Groups[2].Value.ToLowerInvariant();
                    switch (tag)
                    {
                        case "p": case "div": case "li": case "h1": case "h2": case "h3": case "h4": case "h5": case "h6": case "tr": case "blockquote": case "pre":
                            para = null;
                            if (tag[0] == 'h' && tag.Length == 2) { if (close) { bold--; size = 12; } else { bold++; size = 24 - 2 * (tag[1] - '0'); } }
                            if (tag == "tr" && table != null) { if (close) row = null; else row = (Row)table.AppendChild(new Row(doc)); }
                            break;
                        case "br": para = null; if (container is Cell || container is Body) { if (container.Children.LastOrDefault() is Paragraph lp && lp.Children.Count == 0) Para(container, ""); } break;
                        case "b": case "strong": bold += close ? -1 : 1; break;
                        case "i": case "em": italic += close ? -1 : 1; break;
                        case "table":
                            if (!close) { tables.Push((table, row, container)); table = (Table)container.AppendChild(new Table(doc)); row = null; }
                            else if (tables.Count > 0) { (table, row, container) = tables.Pop(); }
                            para = null; break;
                        case "td": case "th":
                            if (table == null) break;
                            if (!close) { if (row == null) row = (Row)table.AppendChild(new Row(doc)); container = (Cell)row.AppendChild(new Cell(doc)); }
                            else container = table.ParentNode;
                            para = null; break;
                        case "img":
                            var src = Regex.Match(tok, @"src\s*=\s*[""']?([^""'\s>]+)", RegexOptions.IgnoreCase).Groups[1].Value;
                            var bytes = ImageBytes(src, baseDir);
                            if (bytes != null)
                            {
                                try
                                {
                                    using (var img = System.Drawing.Image.FromStream(new MemoryStream(bytes)))
                                    {
                                        if (para == null) para = Para(container, "");
                                        para.AppendChild(new Shape(doc, ShapeType.Image) { Width = img.Width * 0.75, Height = img.Height * 0.75, ImageBytes = bytes });
                                    }
                                }
                                catch (ArgumentException) { }
                            }
                            break;
                    }
                    continue;
                }
                var text = WebUtility.HtmlDecode(Regex.Replace(tok, @"\s+", " "));
                if (text.Trim().Length == 0 && para == null) continue;
                if (para == null) { para = Para(container, ""); text = text.TrimStart(); }
                para.AppendChild(new Run(doc, text) { Font = new Font { Name = "Times New Roman", Size = size, Bold = bold > 0, Italic = italic > 0 } });
            }
            if (body.Children.Count == 0) Para(body, "");
        }

        static byte[] ImageBytes(string src, string baseDir)
        {
            try
            {
                var m = Regex.Match(src, @"^data:[^;,]+;base64,(.*)$", RegexOptions.Singleline);
                if (m.Success) return Convert.FromBase64String(m.Groups[1].Value);
                if (baseDir != null) { var p = Path.Combine(baseDir, WebUtility.UrlDecode(src)); if (File.Exists(p)) return File.ReadAllBytes(p); }
            }
            catch (FormatException) { }
            return null;
        }

        /// <summary>The text/html part of a MIME (MHT) file, transfer-decoded.</summary>
        static string MhtHtml(byte[] data)
        {
            string all = Encoding.GetEncoding(28591).GetString(data);
            var parts = Regex.Split(all, @"\r?\n--[^\r\n]+\r?\n");
            foreach (var part in parts)
            {
                int sep = Regex.Match(part, @"\r?\n\r?\n").Index;
                if (sep <= 0) continue;
                string headers = part.Substring(0, sep);
                if (!Regex.IsMatch(headers, @"Content-Type:\s*text/html", RegexOptions.IgnoreCase)) continue;
                string bodyText = part.Substring(sep).TrimStart('\r', '\n');
                string cte = Regex.Match(headers, @"Content-Transfer-Encoding:\s*([\w-]+)", RegexOptions.IgnoreCase).Groups[1].Value.ToLowerInvariant();
                string cs = Regex.Match(headers, @"charset=""?([\w-]+)", RegexOptions.IgnoreCase).Groups[1].Value;
                Encoding enc; try { enc = cs.Length > 0 ? Encoding.GetEncoding(cs) : Encoding.UTF8; } catch (ArgumentException) { enc = Encoding.UTF8; }
                byte[] raw;
                if (cte == "base64") raw = Convert.FromBase64String(Regex.Replace(bodyText.Split(new[] { "\n--" }, StringSplitOptions.None)[0], @"\s", ""));
                else if (cte == "quoted-printable")
                {
                    var qp = Regex.Replace(bodyText, @"=\r?\n", "");
                    var ms = new MemoryStream();
                    for (int i = 0; i < qp.Length; i++)
                    {
                        if (qp[i] == '=' && i + 2 < qp.Length && Uri.IsHexDigit(qp[i + 1]) && Uri.IsHexDigit(qp[i + 2])) { ms.WriteByte(Convert.ToByte(qp.Substring(i + 1, 2), 16)); i += 2; }
                        else ms.WriteByte((byte)qp[i]);
                    }
                    raw = ms.ToArray();
                }
                else raw = Encoding.GetEncoding(28591).GetBytes(bodyText);
                return enc.GetString(raw);
            }
            return Decode(data);
        }

        // ---- DOCX -------------------------------------------------------------------------------------
        static XDocument Xml(ZipArchive z, string name)
        {
            var e = z.GetEntry(name);
            if (e == null) return null;
            using (var s = e.Open()) return XDocument.Load(s);
        }

        static double Twips(XElement e, XName attr, double def) { var a = e?.Attribute(attr); return a != null && double.TryParse(a.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v / 20.0 : def; }

        static void ReadDocx(Document doc, ZipArchive z)
        {
            var xml = Xml(z, "word/document.xml");
            var rels = Xml(z, "word/_rels/document.xml.rels");
            var relMap = rels?.Root.Elements().ToDictionary(e => (string)e.Attribute("Id"), e => (string)e.Attribute("Target")) ?? new Dictionary<string, string>();
            // Only the document body is walked here; headers, footers, styles.xml, numbering and
            // footnotes in the package are never opened. Aspose.Words loads all of these into the
            // node tree.
            var body = xml.Root.Element(W + "body");
            var sec = NewSection(doc);
            foreach (var el in body.Elements())
            {
                if (el.Name == W + "sectPr") { PageSetupFrom(el, sec.PageSetup); continue; }
                Block(doc, sec.Body, el, z, relMap);
                var inner = el.Element(W + "pPr")?.Element(W + "sectPr");
                if (inner != null) { PageSetupFrom(inner, sec.PageSetup); sec = NewSection(doc); sec.PageSetup = doc.Sections[doc.Sections.Count - 2].PageSetup.Clone(); }
            }
            foreach (var e in z.Entries.Where(e => Regex.IsMatch(e.FullName, @"^customXml/item\d+\.xml$")))
                using (var s = e.Open()) { var ms = new MemoryStream(); s.CopyTo(ms); doc.CustomXmlParts.Add(new Markup.CustomXmlPart { Id = e.Name, Data = ms.ToArray() }); }
            var settings = Xml(z, "word/settings.xml");
            var mm = settings?.Root.Element(W + "mailMerge");
            if (mm != null)
            {
                doc.MailMergeSettings.Query = (string)mm.Element(W + "query")?.Attribute(W + "val") ?? "";
                var rid = (string)mm.Element(W + "dataSource")?.Attribute(R + "id");
                var srels = Xml(z, "word/_rels/settings.xml.rels");
                var target = srels?.Root.Elements().FirstOrDefault(e => (string)e.Attribute("Id") == rid)?.Attribute("Target")?.Value;
                if (target != null) doc.MailMergeSettings.DataSource = Uri.TryCreate(target, UriKind.Absolute, out var u) && u.IsFile ? u.LocalPath : target;
            }
        }

        static void PageSetupFrom(XElement sectPr, PageSetup ps)
        {
            var sz = sectPr.Element(W + "pgSz");
            var mar = sectPr.Element(W + "pgMar");
            if (sz != null) { ps.PageWidth = Twips(sz, W + "w", ps.PageWidth); ps.PageHeight = Twips(sz, W + "h", ps.PageHeight); }
            if (mar != null)
            {
                ps.LeftMargin = Twips(mar, W + "left", ps.LeftMargin); ps.RightMargin = Twips(mar, W + "right", ps.RightMargin);
                ps.TopMargin = Twips(mar, W + "top", ps.TopMargin); ps.BottomMargin = Twips(mar, W + "bottom", ps.BottomMargin);
            }
            var type = (string)sectPr.Element(W + "type")?.Attribute(W + "val");
            ps.SectionStart = type == "continuous" ? SectionStart.Continuous : SectionStart.NewPage;
        }

        static void Block(Document doc, CompositeNode parent, XElement el, ZipArchive z, Dictionary<string, string> rels)
        {
            if (el.Name == W + "p") Paragraph(doc, parent, el, z, rels);
            else if (el.Name == W + "tbl")
            {
                var t = (Table)parent.AppendChild(new Table(doc));
                var borders = el.Element(W + "tblPr")?.Element(W + "tblBorders");
                t.Borders = borders == null || borders.Elements().Any(b => (string)b.Attribute(W + "val") != "nil" && (string)b.Attribute(W + "val") != "none");
                foreach (var tr in el.Elements(W + "tr"))
                {
                    var row = (Row)t.AppendChild(new Row(doc));
                    foreach (var tc in tr.Elements(W + "tc"))
                    {
                        var cell = (Cell)row.AppendChild(new Cell(doc));
                        foreach (var b in tc.Elements()) Block(doc, cell, b, z, rels);
                    }
                }
            }
            else if (el.Name == W + "sdt" || el.Name == W + "customXml") foreach (var b in (el.Element(W + "sdtContent") ?? el).Elements()) Block(doc, parent, b, z, rels);
        }

        static void Paragraph(Document doc, CompositeNode parent, XElement p, ZipArchive z, Dictionary<string, string> rels)
        {
            var para = (Paragraph)parent.AppendChild(new Paragraph(doc));
            var ppr = p.Element(W + "pPr");
            if (ppr != null)
            {
                switch ((string)ppr.Element(W + "jc")?.Attribute(W + "val"))
                {
                    case "center": para.ParagraphFormat.Alignment = ParagraphAlignment.Center; break;
                    case "right": case "end": para.ParagraphFormat.Alignment = ParagraphAlignment.Right; break;
                    case "both": para.ParagraphFormat.Alignment = ParagraphAlignment.Justify; break;
                }
                var ind = ppr.Element(W + "ind");
                if (ind != null) { para.ParagraphFormat.LeftIndent = Twips(ind, W + "left", Twips(ind, W + "start", 0)); para.ParagraphFormat.RightIndent = Twips(ind, W + "right", 0); para.ParagraphFormat.FirstLineIndent = Twips(ind, W + "firstLine", 0) - Twips(ind, W + "hanging", 0); }
                var sp = ppr.Element(W + "spacing");
                if (sp != null) para.ParagraphFormat.SpaceAfter = Twips(sp, W + "after", 0);
                if (ppr.Element(W + "pageBreakBefore") != null) para.PageBreakBefore = true;
            }
            // Every paragraph starts from a fixed Calibri 11 pt base, and only its own rPr and the
            // run's rPr apply on top. Paragraph and character styles (pStyle, rStyle) and the
            // docDefaults in styles.xml are ignored, unlike Aspose.Words, which resolves
            // formatting through the style hierarchy.
            var baseFont = RunFont(ppr?.Element(W + "rPr"), new Font { Name = "Calibri", Size = 11 });
            string mergeField = null; bool inInstr = false;
            foreach (var r in p.Descendants().Where(e => e.Name == W + "r" || e.Name == W + "fldSimple"))
            {
                if (r.Name == W + "fldSimple")
                {
                    var name = MergeName((string)r.Attribute(W + "instr"));
                    if (name != null) { para.AppendChild(new Run(doc, "«" + name + "»") { Font = baseFont.Clone(), MergeField = name }); }
                    continue;
                }
                if (r.Ancestors(W + "fldSimple").Any() && MergeName((string)r.Ancestors(W + "fldSimple").First().Attribute(W + "instr")) != null) continue;
                // Runs inside w:del are dropped and runs inside w:ins are kept as plain text, so
                // tracked changes come out already accepted. Aspose.Words keeps them as revisions
                // in the loaded document.
                if (r.Ancestors().Any(a => a.Name == W + "del")) continue;
                var font = RunFont(r.Element(W + "rPr"), baseFont);
                foreach (var c in r.Elements())
                {
                    if (c.Name == W + "fldChar")
                    {
                        var type = (string)c.Attribute(W + "fldCharType");
                        if (type == "begin") { inInstr = true; mergeField = null; }
                        else if (type == "separate") inInstr = false;
                        else if (type == "end") { inInstr = false; mergeField = null; }
                    }
                    else if (c.Name == W + "instrText" && inInstr) { var n = MergeName(c.Value); if (n != null) mergeField = n; }
                    else if (c.Name == W + "t" && !inInstr) para.AppendChild(new Run(doc, c.Value) { Font = font.Clone(), MergeField = mergeField });
                    else if (c.Name == W + "tab") para.AppendChild(new Run(doc, "\t") { Font = font.Clone() });
                    else if (c.Name == W + "br") { if ((string)c.Attribute(W + "type") == "page") para.AppendChild(new Run(doc, "") { PageBreak = true }); else para.AppendChild(new Run(doc, "\v") { Font = font.Clone() }); }
                    else if (c.Name == W + "drawing" || c.Name == W + "pict")
                    {
                        var blip = c.Descendants(A + "blip").FirstOrDefault();
                        var rid = (string)blip?.Attribute(R + "embed") ?? (string)c.Descendants().FirstOrDefault(e => e.Name.LocalName == "imagedata")?.Attribute(R + "id");
                        if (rid == null || !rels.TryGetValue(rid, out var target)) continue;
                        var entry = z.GetEntry("word/" + target.TrimStart('/').Replace("../", "")) ?? z.GetEntry(target.TrimStart('/'));
                        if (entry == null) continue;
                        var ext = c.Descendants(WP + "extent").FirstOrDefault();
                        using (var s = entry.Open())
                        {
                            var ms = new MemoryStream(); s.CopyTo(ms);
                            double w = ext != null ? (double)(long)ext.Attribute("cx") / 12700.0 : 100, h = ext != null ? (double)(long)ext.Attribute("cy") / 12700.0 : 100;
                            para.AppendChild(new Shape(doc, ShapeType.Image) { Width = w, Height = h, ImageBytes = ms.ToArray() });
                        }
                    }
                }
            }
        }

        static string MergeName(string instr)
        {
            var m = Regex.Match(instr ?? "", @"^\s*MERGEFIELD\s+(""[^""]+""|\S+)", RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value.Trim('"') : null;
        }

        static Font RunFont(XElement rpr, Font baseFont)
        {
            var f = baseFont.Clone();
            if (rpr == null) return f;
            bool On(XName n) { var e = rpr.Element(n); if (e == null) return false; var v = (string)e.Attribute(W + "val"); return v == null || v == "1" || v == "true" || v == "on"; }
            if (rpr.Element(W + "b") != null) f.Bold = On(W + "b");
            if (rpr.Element(W + "i") != null) f.Italic = On(W + "i");
            if (rpr.Element(W + "u") != null) f.Underline = (string)rpr.Element(W + "u").Attribute(W + "val") != "none";
            var sz = (string)rpr.Element(W + "sz")?.Attribute(W + "val");
            if (sz != null && double.TryParse(sz, NumberStyles.Float, CultureInfo.InvariantCulture, out var half)) f.Size = half / 2;
            var col = (string)rpr.Element(W + "color")?.Attribute(W + "val");
            if (col != null && col != "auto" && col.Length == 6) f.Color = System.Drawing.Color.FromArgb(Convert.ToInt32(col, 16) | unchecked((int)0xFF000000));
            var fonts = rpr.Element(W + "rFonts");
            var name = (string)fonts?.Attribute(W + "ascii") ?? (string)fonts?.Attribute(W + "hAnsi");
            if (name != null) f.Name = name;
            return f;
        }

        // ---- ODT ---------------------------------------------------------------------------------------
        static void ReadOdt(Document doc, ZipArchive z)
        {
            XNamespace T = "urn:oasis:names:tc:opendocument:xmlns:text:1.0", TB = "urn:oasis:names:tc:opendocument:xmlns:table:1.0";
            var xml = Xml(z, "content.xml");
            var sec = NewSection(doc);
            var officeText = xml.Descendants().First(e => e.Name.LocalName == "text" && e.Parent?.Name.LocalName == "body");
            void Walk(XElement el, CompositeNode parent)
            {
                foreach (var c in el.Elements())
                {
                    if (c.Name == T + "p" || c.Name == T + "h")
                    {
                        // ODT paragraphs get fixed fonts here, with Liberation Serif 12 pt for
                        // text and bold 16 pt for any heading, and the document's automatic and
                        // named styles are not read. Aspose.Words takes run and paragraph
                        // formatting from those styles.
                        var font = new Font { Name = "Liberation Serif", Size = c.Name == T + "h" ? 16 : 12, Bold = c.Name == T + "h" };
                        Para(parent, OdtText(c, T), font);
                    }
                    else if (c.Name == TB + "table")
                    {
                        var t = (Table)parent.AppendChild(new Table(doc));
                        foreach (var tr in c.Descendants(TB + "table-row"))
                        {
                            var row = (Row)t.AppendChild(new Row(doc));
                            foreach (var tc in tr.Elements(TB + "table-cell")) Walk(tc, (Cell)row.AppendChild(new Cell(doc)));
                        }
                    }
                    else if (c.Name == T + "list" || c.Name == T + "list-item" || c.Name == T + "section") Walk(c, parent);
                }
            }
            Walk(officeText, sec.Body);
        }

        static string OdtText(XElement p, XNamespace T)
        {
            var sb = new StringBuilder();
            foreach (var n in p.Nodes())
            {
                if (n is XText t) sb.Append(t.Value);
                else if (n is XElement e)
                {
                    if (e.Name == T + "tab") sb.Append('\t');
                    else if (e.Name == T + "s") sb.Append(' ', (int?)e.Attribute(T + "c") ?? 1);
                    else if (e.Name == T + "line-break") sb.Append('\v');
                    else if (e.Name.LocalName != "note") sb.Append(OdtText(e, T));
                }
            }
            return sb.ToString();
        }

        // ---- EPUB --------------------------------------------------------------------------------------
        static void ReadEpub(Document doc, ZipArchive z)
        {
            var container = Xml(z, "META-INF/container.xml");
            var opfPath = (string)container.Descendants().First(e => e.Name.LocalName == "rootfile").Attribute("full-path");
            var opf = Xml(z, opfPath);
            string dir = opfPath.Contains("/") ? opfPath.Substring(0, opfPath.LastIndexOf('/') + 1) : "";
            var items = opf.Descendants().Where(e => e.Name.LocalName == "item").ToDictionary(e => (string)e.Attribute("id"), e => (string)e.Attribute("href"));
            var spine = opf.Descendants().Where(e => e.Name.LocalName == "itemref").Select(e => (string)e.Attribute("idref")).ToList();
            NewSection(doc);
            foreach (var id in spine)
            {
                if (!items.TryGetValue(id, out var href)) continue;
                var e = z.GetEntry(dir + WebUtility.UrlDecode(href));
                if (e == null) continue;
                string html; using (var s = new StreamReader(e.Open())) html = s.ReadToEnd();
                int before = doc.FirstSection.Body.Children.Count;
                ReadHtml(doc, html, null);
                if (before > 0 && doc.FirstSection.Body.Children.Count > before && doc.FirstSection.Body.Children[before] is Paragraph first) first.PageBreakBefore = true;
            }
        }
    }
}

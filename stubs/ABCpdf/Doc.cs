// Replaces ABCpdf 10's Doc class (WebSupergoo.ABCpdf10.Doc), written from the engine's callers, not from
// the maker's code. The document is a PDFsharp 6.2.4 PdfDocument: pages, boxes, rotation, drawing (pages
// of other documents, images, text, frames), encryption, signing and saving are handed on to PDFsharp;
// rendering (Rendering) goes to PDFium through ../Patagames.Pdf; page text to PdfPig. HTML given to
// AddImageUrl has no browser engine here: its text is laid out in pages (a plain stand-in).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Advanced;

namespace WebSupergoo.ABCpdf10
{
    public class Doc : IDisposable
    {
        internal const int RootID = 1, PagesID = 2;
        internal PdfDocument Pdf;
        internal byte[] SourceBytes;            // the file as read, for signature checks
        byte[] _bytes;                          // the current state as saved, while unchanged
        readonly List<int> _ids = new List<int>();
        /// <summary>
        /// IDs come from this counter, starting at 100, and are not PDF object numbers as ABCpdf's
        /// IDs are. The IDs returned by AddText, AddImageDoc, AddImageObject and FrameRect name no
        /// object that GetInfo or Delete can reach.
        /// </summary>
        int _nextId = 100, _page;
        readonly XRect _mediaBox = new XRect(), _rect = new XRect();
        readonly List<string> _fonts = new List<string> { "Helvetica" };
        readonly Dictionary<string, string> _docInfo = new Dictionary<string, string>();   // settings of object 0 (e.g. RenderTextAsText): kept, not written
        internal Objects.Annotations.PendingSignature Pending;
        readonly Dictionary<int, HtmlChain> _chains = new Dictionary<int, HtmlChain>();

        public Doc()
        {
            StubSupport.SystemFontResolver.Install();
            Pdf = new PdfDocument();
            _mediaBox.SetSilently(0, 0, 612, 792);
            _rect.SetSilently(0, 0, 612, 792);
            _mediaBox.Changed = MediaBoxChanged;
            _rect.Changed = () => { Pos.X = _rect.Left; Pos.Y = _rect.Top; };
            Pos.X = 0; Pos.Y = 792;
            Rendering = new XRendering(this);
        }

        public XRendering Rendering { get; }
        public XHtmlOptions HtmlOptions { get; } = new XHtmlOptions();
        public XSaveOptions SaveOptions { get; } = new XSaveOptions();
        public XEncryption Encryption { get; } = new XEncryption();
        public XColor Color { get; } = new XColor();
        public XPoint Pos { get; } = new XPoint();
        public XTextStyle TextStyle { get; } = new XTextStyle();
        public XTransform Transform { get; } = new XTransform();
        public double FontSize { get; set; } = 10;
        public int Font { get; set; } = 1;
        public XRect MediaBox => _mediaBox;
        public XRect Rect => _rect;
        public int Root => RootID;
        public int PageCount => Pdf.PageCount;
        public Objects.ObjectSoup ObjectSoup => new Objects.ObjectSoup(this);
        public XForm Form => new XForm(this);

        // ---- pages -------------------------------------------------------------------------------
        internal int IndexOf(int id) => _ids.IndexOf(id);
        internal PdfPage PageOf(int id) { int i = _ids.IndexOf(id); return i < 0 ? null : Pdf.Pages[i]; }
        internal PdfPage CurrentPage => PageOf(_page);
        internal int PageIdAt(int index) => _ids[index];

        public int Page
        {
            get => _page;
            set
            {
                if (value != 0 && _ids.IndexOf(value) < 0) throw new ArgumentException("No page with ID " + value);
                _page = value;
                var p = CurrentPage;
                if (p != null) { var mb = p.MediaBox; _mediaBox.SetSilently(mb.X1, mb.Y1, mb.X2, mb.Y2); }
            }
        }

        public int PageNumber
        {
            get => _page == 0 ? 0 : _ids.IndexOf(_page) + 1;
            set => Page = _ids[value - 1];
        }

        void MediaBoxChanged()
        {
            var p = CurrentPage;
            if (p == null) return;
            p.MediaBox = new PdfRectangle(new PdfSharp.Drawing.XPoint(_mediaBox.Left, _mediaBox.Bottom), new PdfSharp.Drawing.XPoint(_mediaBox.Right, _mediaBox.Top));
            Touch();
        }

        /// <summary>The current page's crop box (its media box where it has none); changes go to the page.</summary>
        public XRect CropBox
        {
            get
            {
                var r = new XRect();
                var p = CurrentPage;
                if (p == null) { r.SetSilently(_mediaBox.Left, _mediaBox.Bottom, _mediaBox.Right, _mediaBox.Top); return r; }
                var cb = p.Elements.ContainsKey("/CropBox") ? p.CropBox : p.MediaBox;
                r.SetSilently(cb.X1, cb.Y1, cb.X2, cb.Y2);
                r.Changed = () => { p.CropBox = new PdfRectangle(new PdfSharp.Drawing.XPoint(r.Left, r.Bottom), new PdfSharp.Drawing.XPoint(r.Right, r.Top)); Touch(); };
                return r;
            }
        }

        public int AddPage() => AddPage(Pdf.PageCount + 1);

        /// <summary>Adds a page of the current MediaBox size at the given 1-based position; returns its ID.</summary>
        public int AddPage(int page)
        {
            int index = Math.Max(0, Math.Min(page - 1, Pdf.PageCount));
            var p = Pdf.Pages.Insert(index, new PdfPage());
            p.MediaBox = new PdfRectangle(new PdfSharp.Drawing.XPoint(_mediaBox.Left, _mediaBox.Bottom), new PdfSharp.Drawing.XPoint(_mediaBox.Right, _mediaBox.Top));
            int id = _nextId++;
            _ids.Insert(index, id);
            Touch();
            return id;
        }

        /// <summary>
        /// Only page IDs are acted on here. ABCpdf's Delete also removes other objects by their ID,
        /// while this stub returns without any change for those IDs.
        /// </summary>
        public void Delete(int id)
        {
            int i = _ids.IndexOf(id);
            if (i < 0) return;
            Pdf.Pages.RemoveAt(i);
            _ids.RemoveAt(i);
            if (_page == id) _page = 0;
            Touch();
        }

        /// <summary>Keeps the listed pages (1-based, in the order given, repeats allowed), drops the rest.</summary>
        public void RemapPages(string pages)
        {
            var list = new List<int>();
            foreach (Match m in Regex.Matches(pages ?? "", @"(\d+)\s*-\s*(\d+)|(\d+)"))
            {
                if (m.Groups[3].Success) list.Add(int.Parse(m.Groups[3].Value));
                else for (int a = int.Parse(m.Groups[1].Value), b = int.Parse(m.Groups[2].Value), k = a; a <= b ? k <= b : k >= b; k += a <= b ? 1 : -1) list.Add(k);
            }
            var src = PdfReader.Open(new MemoryStream(Bytes()), PdfDocumentOpenMode.Import);
            var dst = new PdfDocument();
            var ids = new List<int>();
            foreach (int n in list.Where(n => n >= 1 && n <= src.PageCount))
            {
                dst.AddPage(src.Pages[n - 1]);
                ids.Add(_nextId++);
            }
            Pdf = dst; _ids.Clear(); _ids.AddRange(ids); _page = 0; Touch();
        }

        internal void RemoveField(Objects.Field f)
        {
            if (f.Dict == null) { if (Pending?.Field == f) Pending = null; return; }
            var widgets = new List<PdfItem> { f.Dict };
            var kids = f.Dict.Elements.GetArray("/Kids");
            if (kids != null) foreach (var k in kids.Elements) widgets.Add(k is PdfReference kr ? kr.Value : k);
            foreach (var page in Pdf.Pages)
            {
                var annots = page.Elements.GetArray("/Annots");
                if (annots == null) continue;
                for (int i = annots.Elements.Count - 1; i >= 0; i--)
                {
                    var a = annots.Elements[i]; var v = a is PdfReference r ? r.Value : a;
                    if (widgets.Contains(v)) annots.Elements.RemoveAt(i);
                }
            }
            var fields = Pdf.Internals.Catalog.Elements.GetDictionary("/AcroForm")?.Elements.GetArray("/Fields");
            if (fields != null)
                for (int i = fields.Elements.Count - 1; i >= 0; i--)
                {
                    var a = fields.Elements[i];
                    if ((a is PdfReference r ? r.Value : a) == f.Dict) fields.Elements.RemoveAt(i);
                }
            var parentKids = f.Dict.Elements.GetDictionary("/Parent")?.Elements.GetArray("/Kids");
            if (parentKids != null)
                for (int i = parentKids.Elements.Count - 1; i >= 0; i--)
                {
                    var a = parentKids.Elements[i];
                    if ((a is PdfReference r ? r.Value : a) == f.Dict) parentKids.Elements.RemoveAt(i);
                }
            Touch();
        }

        // ---- reading and saving ------------------------------------------------------------------
        public void Read(string path) => Read(path, null);

        public void Read(string path, XReadOptions options)
        {
            Read(File.ReadAllBytes(path), options);
        }

        void Read(byte[] data, XReadOptions options)
        {
            string pwd = options?.Password ?? "";
            PdfDocument doc;
            try
            {
                doc = PdfReader.Open(new MemoryStream(data), pwd, PdfDocumentOpenMode.Modify);
            }
            catch (PdfReaderException e) when (e.Message.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Opened with the user password only: the pages are copied into a new document.
                PdfDocument src;
                try { src = PdfReader.Open(new MemoryStream(data), pwd, PdfDocumentOpenMode.Import); }
                catch (PdfReaderException) { throw new Exception("PDF password is incorrect."); }
                doc = new PdfDocument();
                foreach (var p in src.Pages) doc.AddPage(p);
            }
            if (doc.SecuritySettings.IsEncrypted) doc.SecurityHandler.SetEncryptionToNoneAndResetPasswords();
            Pdf = doc;
            SourceBytes = data;
            _ids.Clear();
            for (int i = 0; i < doc.PageCount; i++) _ids.Add(_nextId++);
            _bytes = null;
            if (_ids.Count > 0) Page = _ids[0];
            _rect.SetRect(_mediaBox);
        }

        internal void Touch() => _bytes = null;

        /// <summary>The document as it is now, saved without encryption (the PdfDocument is opened anew from it).</summary>
        internal byte[] Bytes()
        {
            if (_bytes != null) return _bytes;
            var ms = new MemoryStream();
            Pdf.Save(ms, false);
            _bytes = ms.ToArray();
            int page = PageNumber;
            Pdf = PdfReader.Open(new MemoryStream(_bytes), PdfDocumentOpenMode.Modify);
            if (page > 0) _page = _ids[page - 1];
            return _bytes;
        }

        public void Save(string path)
        {
            if (string.Equals(Path.GetExtension(path), ".xps", StringComparison.OrdinalIgnoreCase))
            {
                // Pages rendered by PDFium, placed as images in an XPS package.
                var data = Bytes();
                var pages = new List<(byte[], double, double)>();
                for (int i = 0; i < PageCount; i++)
                    using (var bmp = StubSupport.PdfiumRender.Render(data, i, 150, 150))
                    using (var ms = new MemoryStream())
                    {
                        bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                        var size = StubSupport.PdfiumRender.PageSize(data, i);
                        pages.Add((ms.ToArray(), size.Width, size.Height));
                    }
                StubSupport.XpsPackage.Write(path, pages);
                return;
            }
            using (var fs = File.Create(path)) Save(fs);
        }

        internal void Save(Stream stream)
        {
            // Saving consumes the PdfDocument: it is saved from a fresh copy of the current state.
            var doc = PdfReader.Open(new MemoryStream(Bytes()), PdfDocumentOpenMode.Modify);
            if (Encryption.Type != 0 && (!string.IsNullOrEmpty(Encryption.Password) || !string.IsNullOrEmpty(Encryption.OwnerPassword)))
            {
                doc.SecuritySettings.UserPassword = Encryption.Password ?? "";
                doc.SecuritySettings.OwnerPassword = string.IsNullOrEmpty(Encryption.OwnerPassword) ? Encryption.Password : Encryption.OwnerPassword;
                if (Encryption.Method == CryptMethodType.AES256) doc.SecurityHandler.SetEncryptionToV5();
                else if (Encryption.Method == CryptMethodType.V2) doc.SecurityHandler.SetEncryptionToV2With128Bits();
                else doc.SecurityHandler.SetEncryptionToV4UsingAES();
            }
            Pending?.Apply(doc);
            doc.Save(stream, false);
        }

        internal byte[] GetData()
        {
            var ms = new MemoryStream(); Save(ms); return ms.ToArray();
        }

        public void Dispose() { Pdf = null; _bytes = null; SourceBytes = null; }

        // ---- object information ----------------------------------------------------------------------
        internal PdfDictionary DictOf(string id)
        {
            var f = Form.Find(id);
            if (f?.Dict != null) return f.Dict;
            return int.TryParse(id, out int n) ? DictOf(n) : null;
        }

        /// <summary>
        /// Only the catalog, the page tree and pages resolve here, whereas ABCpdf reaches any
        /// object by its ID. Every other ID gives null, so GetInfo returns "" and GetInfoInt
        /// returns 0.
        /// </summary>
        internal PdfDictionary DictOf(int id)
        {
            if (id == RootID) return Pdf.Internals.Catalog;
            if (id == PagesID) return Pdf.Internals.Catalog.Elements.GetDictionary("/Pages");
            return PageOf(id);
        }

        static string Key(string name) { var k = name.Trim(); int c = k.IndexOf(':'); if (c >= 0) k = k.Substring(0, c); k = k.TrimEnd('*'); return k.StartsWith("/") ? k : "/" + k; }

        /// <summary>Follows a path such as "/V*/SubFilter:Name" from the object's dictionary; "" where absent.</summary>
        internal string GetInfo(PdfDictionary dict, string path)
        {
            if (dict == null) return "";
            var parts = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 1 && string.Equals(parts[0], "Pages", StringComparison.OrdinalIgnoreCase) && dict == Pdf.Internals.Catalog) return PagesID.ToString();
            PdfItem item = dict;
            foreach (var part in parts)
            {
                if (!(item is PdfDictionary d)) return "";
                item = d.Elements[Key(part)];
                if (item is PdfReference r) item = r.Value;
                if (item == null) return "";
            }
            switch (item)
            {
                case PdfName nm: return nm.Value.TrimStart('/');
                case PdfString s: return s.Value;
                case PdfInteger i: return i.Value.ToString();
                case PdfReal re: return re.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
                case PdfBoolean b: return b.Value ? "true" : "false";
                default: return item.ToString();
            }
        }

        public string GetInfo(int id, string type) => GetInfo(DictOf(id), type);
        public string GetInfo(string id, string type) => GetInfo(DictOf(id), type);

        public int GetInfoInt(int id, string type)
        {
            var dict = DictOf(id);
            if (id == RootID && Key(type) == "/Pages") return PagesID;
            if (dict == null) return 0;
            var v = GetInfo(dict, type);
            return int.TryParse(v, out int n) ? n : double.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double d) ? (int)d : 0;
        }

        /// <summary>
        /// Any ID that is not the root, the page tree or a page lands in _docInfo and never reaches
        /// the PDF. ABCpdf writes such values into the object itself.
        /// </summary>
        public void SetInfo(int id, string type, int value) { var d = DictOf(id); if (d == null) { _docInfo[type] = value.ToString(); return; } d.Elements.SetInteger(Key(type), value); Touch(); }
        public void SetInfo(int id, string type, double value) { var d = DictOf(id); if (d == null) { _docInfo[type] = value.ToString(); return; } d.Elements.SetReal(Key(type), value); Touch(); }
        public void SetInfo(int id, string type, string value)
        {
            var d = DictOf(id);
            if (d == null) { _docInfo[type] = value; return; }    // settings of the document object (id 0) are kept
            d.Elements.SetString(Key(type), value); Touch();
        }

        // ---- drawing -------------------------------------------------------------------------------
        PdfPage PageToDraw()
        {
            if (CurrentPage == null) Page = AddPage();
            return CurrentPage;
        }

        /// <summary>Runs a drawing step on the current page in PDF coordinates (origin bottom left of the media box), with Transform applied.</summary>
        void Draw(Action<XGraphics, Func<double, double>> draw)
        {
            var page = PageToDraw();
            var mb = page.MediaBox;
            using (var gfx = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append))
            {
                if (!Transform.Matrix.IsIdentity)
                {
                    // PDF space -> graphics space: F(x, y) = (x - L, T - y); the PDF-space transform M becomes F^-1 * M * F.
                    var toPdf = new XMatrix(1, 0, 0, -1, mb.X1, mb.Y2);
                    var toGfx = new XMatrix(1, 0, 0, -1, -mb.X1, mb.Y2);
                    var m = toPdf * Transform.Matrix * toGfx;
                    gfx.MultiplyTransform(m);
                }
                draw(gfx, y => mb.Y2 - y);
            }
            Touch();
        }

        XRect GfxRect(XRect r, PdfPage page)
        {
            var mb = page.MediaBox;
            return XRect.FromLbwh(r.Left - mb.X1, mb.Y2 - r.Top, r.Width, r.Height);
        }

        /// <summary>Draws page pageNumber of src (its srcRect part, or its crop box) scaled into Rect.</summary>
        public int AddImageDoc(Doc src, int pageNumber, XRect srcRect, bool drawAnnotations = true)
        {
            // drawAnnotations is never read in this stub. In ABCpdf, false leaves the source
            // page's annotations out of the drawing.
            var sp = src.Pdf.Pages[pageNumber - 1];
            var smb = sp.MediaBox;
            var sr = srcRect ?? XRect.FromLbwh(0, 0, 0, 0);
            if (srcRect == null)
            {
                var cb = sp.Elements.ContainsKey("/CropBox") ? sp.CropBox : smb;
                sr = XRect.FromLbwh(cb.X1, cb.Y1, cb.Width, cb.Height);
            }
            var data = src.Bytes();
            var dr = _rect.Clone();
            var page = PageToDraw();
            var dmb = page.MediaBox;
            using (var form = XPdfForm.FromStream(new MemoryStream(data)))
            {
                form.PageNumber = pageNumber;
                double s = Math.Min(dr.Width / sr.Width, dr.Height / sr.Height);
                double ox = dr.Left + (dr.Width - sr.Width * s) / 2, oy = dr.Bottom + (dr.Height - sr.Height * s) / 2;
                double x0 = ox + (smb.X1 - sr.Left) * s, y0 = oy + (smb.Y1 - sr.Bottom) * s, w = smb.Width * s, h = smb.Height * s;
                Draw((gfx, fy) =>
                {
                    gfx.Save();
                    gfx.IntersectClip(new PdfSharp.Drawing.XRect(dr.Left - dmb.X1, fy(dr.Top), dr.Width, dr.Height));
                    gfx.DrawImage(form, x0 - dmb.X1, fy(y0 + h), w, h);
                    gfx.Restore();
                });
            }
            return _nextId++;
        }

        /// <summary>Draws the image's current frame to fill Rect.</summary>
        public int AddImageObject(XImage image, bool transparent = true)
        {
            // transparent is ignored here, while ABCpdf uses it to decide whether the image's
            // alpha channel is kept.
            using (var ms = new MemoryStream(image.FramePng()))
            using (var xi = PdfSharp.Drawing.XImage.FromStream(ms))
            {
                var r = _rect.Clone();
                Draw((gfx, fy) => gfx.DrawImage(xi, r.Left - CurrentPage.MediaBox.X1, fy(r.Top), r.Width, r.Height));
            }
            return _nextId++;
        }

        /// <summary>
        /// Returns a 1-based index into this stub's font-name list, not the ID of a font object as
        /// ABCpdf does. The value only has meaning to CurrentFont through the Font property.
        /// </summary>
        public int AddFont(string name)
        {
            int i = _fonts.FindIndex(f => string.Equals(f, name, StringComparison.OrdinalIgnoreCase));
            if (i < 0) { _fonts.Add(name); i = _fonts.Count - 1; }
            return i + 1;
        }

        XFont CurrentFont()
        {
            string name = Font >= 1 && Font <= _fonts.Count ? _fonts[Font - 1] : "Helvetica";
            if (name == "Helvetica") name = "Arial";
            var style = (TextStyle.Bold ? XFontStyleEx.Bold : 0) | (TextStyle.Italic ? XFontStyleEx.Italic : 0);
            return new XFont(name, FontSize <= 0 ? 10 : FontSize, style);
        }

        XBrush Brush() => new XSolidBrush(PdfSharp.Drawing.XColor.FromArgb(Clamp(Color.Red), Clamp(Color.Green), Clamp(Color.Blue)));
        static int Clamp(int v) => Math.Max(0, Math.Min(255, v));

        public double MeasureText(string text)
        {
            var gfx = XGraphics.CreateMeasureContext(new XSize(10000, 10000), XGraphicsUnit.Point, XPageDirection.Downwards);
            return gfx.MeasureString(text ?? "", CurrentFont()).Width;
        }

        /// <summary>Writes text from Pos within Rect, wrapping at the right edge; returns 0 where nothing fitted.</summary>
        public int AddText(string text)
        {
            var font = CurrentFont();
            var r = _rect.Clone();
            var lines = Wrap(text ?? "", font, Math.Max(1, r.Right - Pos.X));
            double lineH = font.GetHeight();
            double y = Pos.Y;
            int drawn = 0;
            var page = PageToDraw();
            double left = page.MediaBox.X1;
            Draw((gfx, fy) =>
            {
                foreach (var line in lines)
                {
                    if (y - lineH < r.Bottom - 0.01 && drawn > 0) break;
                    gfx.DrawString(line, font, Brush(), new PdfSharp.Drawing.XPoint(Pos.X - left, fy(y) + font.GetHeight() * 0.8));
                    y -= lineH; drawn++;
                }
            });
            Pos.Y = y;
            return drawn == 0 ? 0 : _nextId++;
        }

        internal static List<string> Wrap(string text, XFont font, double width)
        {
            var gfx = XGraphics.CreateMeasureContext(new XSize(10000, 10000), XGraphicsUnit.Point, XPageDirection.Downwards);
            var result = new List<string>();
            foreach (var para in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
            {
                var words = para.Replace("\t", "    ").Split(' ');
                string line = "";
                foreach (var w in words)
                {
                    string cand = line.Length == 0 ? w : line + " " + w;
                    if (line.Length > 0 && gfx.MeasureString(cand, font).Width > width) { result.Add(line); line = w; }
                    else line = cand;
                    while (gfx.MeasureString(line, font).Width > width && line.Length > 1)
                    {
                        int k = line.Length - 1;
                        while (k > 1 && gfx.MeasureString(line.Substring(0, k), font).Width > width) k--;
                        result.Add(line.Substring(0, k)); line = line.Substring(k);
                    }
                }
                result.Add(line);
            }
            return result;
        }

        public int FrameRect() => FrameRect(false);

        /// <summary>Draws the outline of Rect in Color (filled when fill is true).</summary>
        public int FrameRect(bool fill)
        {
            var r = _rect.Clone();
            var page = PageToDraw();
            double left = page.MediaBox.X1;
            Draw((gfx, fy) =>
            {
                var rc = new PdfSharp.Drawing.XRect(r.Left - left, fy(r.Top), r.Width, r.Height);
                // Outlines are always drawn 1 point wide here, whereas ABCpdf takes the line width
                // from the document's Width setting.
                if (fill) gfx.DrawRectangle(Brush(), rc);
                else gfx.DrawRectangle(new XPen(PdfSharp.Drawing.XColor.FromArgb(Clamp(Color.Red), Clamp(Color.Green), Clamp(Color.Blue)), 1), rc);
            });
            return _nextId++;
        }

        /// <summary>The text of the current page (PdfPig); "0" or any other type gives plain text.</summary>
        public string GetText(string type)
        {
            // type is not read. ABCpdf returns SVG markup for SVG types, but this stub always
            // returns plain text from PdfPig's content-order extractor.
            int n = PageNumber;
            if (n <= 0) return "";
            using (var pig = UglyToad.PdfPig.PdfDocument.Open(Bytes()))
            {
                var page = pig.GetPage(n);
                return UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor.ContentOrderTextExtractor.GetText(page);
            }
        }

        // ---- HTML (no browser engine here: its text is laid out in pages) ---------------------------
        class HtmlChain { public List<string> Lines; public int Next; }

        public int AddImageUrl(string url)
        {
            string html;
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.IsFile) html = File.ReadAllText(uri.LocalPath);
            else if (File.Exists(url)) html = File.ReadAllText(url);
            else using (var wc = new WebClient()) html = wc.DownloadString(url);
            return AddImageHtml(html);
        }

        int AddImageHtml(string html)
        {
            var font = CurrentFont();
            var chain = new HtmlChain { Lines = Wrap(HtmlText(html), font, Math.Max(1, _rect.Width)) };
            int id = _nextId++;
            _chains[id] = chain;
            return DrawChain(id, chain);
        }

        public bool Chainable(int id) => _chains.TryGetValue(id, out var c) && c.Next < c.Lines.Count;

        public int AddImageToChain(int id)
        {
            if (!_chains.TryGetValue(id, out var c)) return 0;
            _chains.Remove(id);
            int nid = _nextId++;
            _chains[nid] = c;
            return DrawChain(nid, c);
        }

        int DrawChain(int id, HtmlChain c)
        {
            // Text from HTML is always drawn in black Helvetica-style plain lines, with no
            // HtmlOptions or Color applied. ABCpdf renders the page's own layout and styling.
            var font = CurrentFont();
            double lineH = font.GetHeight();
            var r = _rect.Clone();
            var page = PageToDraw();
            double left = page.MediaBox.X1;
            int perPage = Math.Max(1, (int)Math.Floor(r.Height / lineH));
            var slice = c.Lines.Skip(c.Next).Take(perPage).ToList();
            c.Next += slice.Count;
            var saved = Color.String;
            Draw((gfx, fy) =>
            {
                double y = r.Top;
                foreach (var line in slice)
                {
                    gfx.DrawString(line, font, XBrushes.Black, new PdfSharp.Drawing.XPoint(r.Left - left, fy(y) + lineH * 0.8));
                    y -= lineH;
                }
            });
            return id;
        }

        internal static string HtmlText(string html)
        {
            if (!Regex.IsMatch(html, @"<\s*[a-zA-Z!/]")) return WebUtility.HtmlDecode(html);
            var s = Regex.Replace(html, @"<(script|style|head)[^>]*>.*?</\1\s*>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"\s+", " ");
            s = Regex.Replace(s, @"<\s*(br|/p|/div|/tr|/h\d|/li|/table|/pre|/title)\b[^>]*>", "\n", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"<\s*(td|th)\b[^>]*>", "\t", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"<[^>]*>", "");
            s = WebUtility.HtmlDecode(s);
            return string.Join("\n", s.Split('\n').Select(l => l.Trim()));
        }
    }

    /// <summary>The document's interactive form (AcroForm).</summary>
    public class XForm
    {
        readonly Doc _doc;
        internal XForm(Doc doc) { _doc = doc; }

        public Objects.Field[] Fields
        {
            get
            {
                var list = new List<Objects.Field>();
                var acro = _doc.Pdf.Internals.Catalog.Elements.GetDictionary("/AcroForm");
                var arr = acro?.Elements.GetArray("/Fields");
                if (arr != null) foreach (var item in arr.Elements) Collect(item, "", list);
                if (_doc.Pending != null && !list.Any(f => f.Name == _doc.Pending.Field.Name)) list.Add(_doc.Pending.Field);
                return list.ToArray();
            }
        }

        void Collect(PdfItem item, string prefix, List<Objects.Field> list)
        {
            var d = (item is PdfReference r ? r.Value : item) as PdfDictionary;
            if (d == null) return;
            string t = d.Elements.GetString("/T");
            string name = string.IsNullOrEmpty(t) ? prefix : (prefix.Length > 0 ? prefix + "." + t : t);
            var kids = d.Elements.GetArray("/Kids");
            bool hasFieldKids = kids != null && kids.Elements.Any(k => ((k is PdfReference kr ? kr.Value : k) as PdfDictionary)?.Elements.ContainsKey("/T") == true);
            if (hasFieldKids) { foreach (var k in kids.Elements) Collect(k, name, list); return; }
            string ft = d.Elements.GetName("/FT");
            if (string.IsNullOrEmpty(ft)) { var parent = d.Elements.GetDictionary("/Parent"); ft = parent?.Elements.GetName("/FT") ?? ""; }
            list.Add(ft == "/Sig" ? new Objects.Signature(_doc, d, name) : new Objects.Field(_doc, d, name));
        }

        internal Objects.Field Find(string name) => Fields.FirstOrDefault(f => f.Name == name || f.ID == name);

        public Objects.Field this[string name] => Find(name);
    }
}

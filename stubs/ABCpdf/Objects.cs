// Replaces ABCpdf 10's object model (WebSupergoo.ABCpdf10.Objects: ObjectSoup, Catalog, Pages, Page,
// Annotation, Field, Signature, FileSpecification, EmbeddedFile), written from the engine's callers, not
// from the maker's code. The objects are views of the PDFsharp 6.2.4 document inside Doc; signature checks
// are handed on to SignedCms (System.Security) over the bytes the document was read from.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.Filters;
using PdfSharp.Pdf.Annotations;

namespace WebSupergoo.ABCpdf10.Objects
{
    public enum FieldType { Unknown, Text, Button, Choice, Signature }

    public class IndirectObject
    {
        internal IndirectObject(int id) { ID = id; }
        public int ID { get; }
    }

    public class ObjectSoup
    {
        readonly Doc _doc;
        internal ObjectSoup(Doc doc) { _doc = doc; }
        public Catalog Catalog => new Catalog(_doc);
        public IndirectObject this[int id] => _doc.IndexOf(id) >= 0 ? new Page(_doc, id) : new IndirectObject(id);
        public void Remove(int id) => _doc.Delete(id);

        /// <summary>Removes a page, or a form field together with its widgets.</summary>
        public void Remove(IndirectObject obj)
        {
            if (obj is Field f) { _doc.RemoveField(f); return; }
            _doc.Delete(obj.ID);
        }
    }

    public class Catalog : IndirectObject
    {
        readonly Doc _doc;
        internal Catalog(Doc doc) : base(Doc.RootID) { _doc = doc; }
        public Pages Pages => new Pages(_doc);

        /// <summary>The document's embedded files (Names/EmbeddedFiles tree and file attachment annotations), by name.</summary>
        public Dictionary<string, FileSpecification> GetEmbeddedFiles()
        {
            var result = new Dictionary<string, FileSpecification>();
            var names = _doc.Pdf.Internals.Catalog.Elements.GetDictionary("/Names")?.Elements.GetDictionary("/EmbeddedFiles");
            if (names != null) Walk(names, result);
            foreach (var page in _doc.Pdf.Pages)
                foreach (var a in page.Annotations)
                    if (a is PdfDictionary ad && ad.Elements.GetName("/Subtype") == "/FileAttachment" && ad.Elements.GetDictionary("/FS") is PdfDictionary fs)
                    {
                        var spec = new FileSpecification(fs);
                        string key = spec.Uri; int k = 1;
                        while (result.ContainsKey(key)) key = spec.Uri + " (" + (++k) + ")";
                        result[key] = spec;
                    }
            return result;
        }

        static void Walk(PdfDictionary node, Dictionary<string, FileSpecification> result)
        {
            var arr = node.Elements.GetArray("/Names");
            if (arr != null)
                for (int i = 0; i + 1 < arr.Elements.Count; i += 2)
                {
                    string name = (arr.Elements[i] as PdfString)?.Value ?? arr.Elements[i].ToString();
                    if (arr.Elements.GetDictionary(i + 1) is PdfDictionary fs) result[name] = new FileSpecification(fs);
                }
            var kids = node.Elements.GetArray("/Kids");
            if (kids != null) for (int i = 0; i < kids.Elements.Count; i++) if (kids.Elements.GetDictionary(i) is PdfDictionary kd) Walk(kd, result);
        }
    }

    public class Pages : IndirectObject
    {
        readonly Doc _doc;
        internal Pages(Doc doc) : base(Doc.PagesID) { _doc = doc; }
        public Page[] GetPageArrayAll() => Enumerable.Range(0, _doc.PageCount).Select(i => new Page(_doc, _doc.PageIdAt(i))).ToArray();
    }

    public class Page : IndirectObject
    {
        readonly Doc _doc;
        internal Page(Doc doc, int id) : base(id) { _doc = doc; }

        public Annotation[] GetAnnotations()
        {
            var p = _doc.PageOf(ID);
            var list = new List<Annotation>();
            for (int i = 0; i < p.Annotations.Count; i++) list.Add(new Annotation(_doc, ID, p.Annotations[i]));
            return list.ToArray();
        }

        /// <summary>Turns the page's text into outlines: the page is rendered by PDFium and put back as an image of itself (text is no longer text).</summary>
        public void VectorizeText()
        {
            // Unlike ABCpdf, whose VectorizeText turns text into vector outlines, this stub
            // rasterizes the whole page at 300 dpi. Other vector content also becomes pixels, and
            // the page loses its /Rotate, /CropBox and font resources.
            int saved = _doc.Page;
            _doc.Page = ID;
            var r = _doc.Rendering;
            double dpiX = r.DotsPerInchX, dpiY = r.DotsPerInchY;
            r.DotsPerInch = 300;
            byte[] png = r.GetData(".png");
            r.DotsPerInchX = dpiX; r.DotsPerInchY = dpiY;
            var page = _doc.PageOf(ID);
            using (var ms = new MemoryStream(png))
            using (var xi = PdfSharp.Drawing.XImage.FromStream(ms))
            {
                // The rendered image is upright and covers the visible (crop) area: the page becomes that size, unrotated.
                double w = xi.PixelWidth * 72.0 / 300, h = xi.PixelHeight * 72.0 / 300;
                page.Contents.Elements.Clear();
                page.Elements.Remove("/Rotate");
                page.Elements.Remove("/CropBox");
                page.MediaBox = new PdfRectangle(new PdfSharp.Drawing.XPoint(0, 0), new PdfSharp.Drawing.XPoint(w, h));
                page.Elements.GetDictionary("/Resources")?.Elements.Remove("/Font");
                using (var gfx = PdfSharp.Drawing.XGraphics.FromPdfPage(page, PdfSharp.Drawing.XGraphicsPdfPageOptions.Append))
                    gfx.DrawImage(xi, 0, 0, w, h);
            }
            _doc.Touch();
            _doc.Page = saved;
        }
    }

    public class Annotation : IndirectObject
    {
        readonly Doc _doc; readonly int _page; readonly PdfAnnotation _annot;
        /// <summary>
        /// Every annotation made here gets ID 0, whereas in ABCpdf an annotation's ID is the object
        /// number of its dictionary.
        /// </summary>
        internal Annotation(Doc doc, int page, PdfAnnotation annot) : base(0) { _doc = doc; _page = page; _annot = annot; }

        /// <summary>Draws the annotation's normal appearance into the page content and removes the annotation.</summary>
        public void Stamp()
        {
            var page = _doc.PageOf(_page);
            var ap = _annot.Elements.GetDictionary("/AP");
            var n = ap?.Elements["/N"];
            var form = (n is PdfReference r ? r.Value : n) as PdfDictionary;
            if (form != null && form.Stream == null)
            {
                string state = _annot.Elements.GetName("/AS");
                form = !string.IsNullOrEmpty(state) ? form.Elements.GetDictionary(state) : null;
            }
            if (form != null && form.Stream != null && form.Reference != null && (_annot.Elements.GetInteger("/F") & 2) == 0)
            {
                var rect = _annot.Elements.GetRectangle("/Rect");
                var bbox = form.Elements.GetRectangle("/BBox");
                double sx = bbox.Width == 0 ? 1 : rect.Width / bbox.Width, sy = bbox.Height == 0 ? 1 : rect.Height / bbox.Height;
                var resources = page.Elements.GetDictionary("/Resources") ?? new PdfDictionary(_doc.Pdf);
                if (!page.Elements.ContainsKey("/Resources")) page.Elements["/Resources"] = resources;
                var xobjects = resources.Elements.GetDictionary("/XObject");
                if (xobjects == null) { xobjects = new PdfDictionary(_doc.Pdf); resources.Elements["/XObject"] = xobjects; }
                string name = "/StampAnnot" + Guid.NewGuid().ToString("N").Substring(0, 8);
                xobjects.Elements[name] = form.Reference;
                form.Elements.SetName("/Subtype", "/Form");
                string ops = string.Format(System.Globalization.CultureInfo.InvariantCulture, "q {0} 0 0 {1} {2} {3} cm {4} Do Q\n",
                    sx, sy, rect.X1 - bbox.X1 * sx, rect.Y1 - bbox.Y1 * sy, name);
                var content = page.Contents.AppendContent();
                content.CreateStream(System.Text.Encoding.ASCII.GetBytes(ops));
            }
            page.Annotations.Remove(_annot);
            _doc.Touch();
        }
    }

    public class Field : IndirectObject
    {
        internal readonly Doc Doc; internal readonly PdfDictionary Dict; readonly string _name;
        internal Field(Doc doc, PdfDictionary dict, string name) : base(dict?.Reference?.ObjectNumber ?? 0) { Doc = doc; Dict = dict; _name = name; }

        public new string ID => Dict?.Reference != null ? Dict.Reference.ObjectNumber.ToString() : _name;
        public string Name => _name;

        public FieldType FieldType
        {
            get
            {
                string ft = Dict?.Elements.GetName("/FT");
                if (string.IsNullOrEmpty(ft)) ft = Dict?.Elements.GetDictionary("/Parent")?.Elements.GetName("/FT");
                switch (ft) { case "/Sig": return FieldType.Signature; case "/Tx": return FieldType.Text; case "/Btn": return FieldType.Button; case "/Ch": return FieldType.Choice; }
                return this is Signature ? FieldType.Signature : FieldType.Unknown;
            }
        }

        PdfDictionary Widget
        {
            get
            {
                if (Dict == null) return null;
                if (Dict.Elements.ContainsKey("/Rect")) return Dict;
                var kids = Dict.Elements.GetArray("/Kids");
                return kids != null && kids.Elements.Count > 0 ? kids.Elements.GetDictionary(0) : null;
            }
        }

        /// <summary>The ID of the page that shows the field's widget (0 where none).</summary>
        public virtual int PageID
        {
            get
            {
                var w = Widget;
                if (w == null) return 0;
                for (int i = 0; i < Doc.Pdf.PageCount; i++)
                {
                    var annots = Doc.Pdf.Pages[i].Elements.GetArray("/Annots");
                    if (annots != null && annots.Elements.Any(a => (a is PdfReference r ? r.Value : a) == w)) return Doc.PageIdAt(i);
                }
                var pref = w.Elements.GetDictionary("/P");
                for (int i = 0; i < Doc.Pdf.PageCount; i++) if (Doc.Pdf.Pages[i] == pref) return Doc.PageIdAt(i);
                return 0;
            }
        }

        public virtual XRect Rect
        {
            get
            {
                var w = Widget;
                var r = new XRect();
                if (w != null) { var rc = w.Elements.GetRectangle("/Rect"); r.SetSilently(rc.X1, rc.Y1, rc.X2, rc.Y2); }
                return r;
            }
        }

        /// <summary>Viewers build the appearance of these fields themselves; nothing is regenerated here.</summary>
        public void UpdateAppearance() { }
    }

    public class Signature : Field
    {
        internal Signature(Doc doc, PdfDictionary dict, string name) : base(doc, dict, name) { }
        internal Annotations.PendingSignature Pending;

        PdfDictionary V => Dict?.Elements.GetDictionary("/V");
        public string Reason { get => Pending?.Reason ?? V?.Elements.GetString("/Reason"); set { if (Pending != null) Pending.Reason = value; } }
        public string Location { get => Pending?.Location ?? V?.Elements.GetString("/Location"); set { if (Pending != null) Pending.Location = value; } }
        public Uri TimestampServiceUrl { get => Pending?.TimestampUrl; set { if (Pending != null) Pending.TimestampUrl = value; } }
        public override int PageID => Pending != null ? Pending.PageID : base.PageID;
        public override XRect Rect => Pending != null ? Pending.Rect.Clone() : base.Rect;

        byte[] Contents()
        {
            var c = V?.Elements["/Contents"];
            if (c is PdfReference r) c = r.Value;
            if (!(c is PdfString s)) return null;
            var raw = s.Value.Select(ch => (byte)ch).ToArray();
            int end = raw.Length;
            while (end > 0 && raw[end - 1] == 0) end--;           // padding of the placeholder
            return raw.Take(end).ToArray();
        }

        int[] ByteRange()
        {
            var a = V?.Elements.GetArray("/ByteRange");
            return a?.Elements.Select(e => e is PdfInteger i ? i.Value : 0).ToArray();
        }

        SignedCms Cms()
        {
            var c = Contents();
            if (c == null || c.Length == 0) return null;
            var cms = new SignedCms();
            cms.Decode(c);
            return cms;
        }

        byte[] SignedBytes()
        {
            var br = ByteRange(); var src = Doc.SourceBytes;
            if (br == null || src == null || br.Length % 2 != 0) return null;
            var ms = new MemoryStream();
            for (int i = 0; i < br.Length; i += 2)
            {
                if (br[i] < 0 || br[i] + br[i + 1] > src.Length) return null;
                ms.Write(src, br[i], br[i + 1]);
            }
            return ms.ToArray();
        }

        /// <summary>True where the signed byte ranges do not reach the end of the file (more was written after signing).</summary>
        public bool IsModified
        {
            get
            {
                var br = ByteRange(); var src = Doc.SourceBytes;
                if (br == null || src == null || br.Length < 4) return Pending == null;
                int end = br[br.Length - 2] + br[br.Length - 1];
                int len = src.Length;
                while (len > end && (src[len - 1] == '\n' || src[len - 1] == '\r' || src[len - 1] == ' ' || src[len - 1] == 0)) len--;
                return end < len;
            }
        }

        public bool IsSecure => Cms() != null && !IsModified;

        public DateTime SigningUtcTime
        {
            get
            {
                var cms = Cms();
                var t = cms?.SignerInfos.Cast<SignerInfo>().SelectMany(si => si.SignedAttributes.Cast<System.Security.Cryptography.CryptographicAttributeObject>())
                    .Where(a => a.Oid.Value == "1.2.840.113549.1.9.5").SelectMany(a => a.Values.Cast<System.Security.Cryptography.AsnEncodedData>())
                    .Select(v => new Pkcs9SigningTime(v.RawData).SigningTime).FirstOrDefault();
                if (t.HasValue && t.Value != default(DateTime)) return t.Value.ToUniversalTime();
                var m = V?.Elements.GetString("/M");
                if (!string.IsNullOrEmpty(m) && PdfDate(m, out var d)) return d;
                return default(DateTime);
            }
        }

        static bool PdfDate(string s, out DateTime d)
        {
            d = default(DateTime);
            var m = System.Text.RegularExpressions.Regex.Match(s, @"D:(\d{4})(\d{2})?(\d{2})?(\d{2})?(\d{2})?(\d{2})?([Z+\-])?(\d{2})?'?(\d{2})?");
            if (!m.Success) return false;
            int G(int i, int def) => m.Groups[i].Success ? int.Parse(m.Groups[i].Value) : def;
            d = new DateTime(G(1, 1), G(2, 1), G(3, 1), G(4, 0), G(5, 0), G(6, 0), DateTimeKind.Utc);
            if (m.Groups[7].Success && m.Groups[7].Value != "Z")
            {
                var off = new TimeSpan(G(8, 0), G(9, 0), 0);
                d = m.Groups[7].Value == "+" ? d - off : d + off;
            }
            return true;
        }

        public bool IsTimeValid
        {
            get
            {
                var certs = GetCertificates();
                if (certs.Length == 0) return false;
                var t = SigningUtcTime; if (t == default(DateTime)) t = DateTime.UtcNow;
                var c = Cms()?.SignerInfos.Cast<SignerInfo>().FirstOrDefault()?.Certificate ?? certs[0];
                return c.NotBefore.ToUniversalTime() <= t && t <= c.NotAfter.ToUniversalTime();
            }
        }

        public X509Certificate2[] GetCertificates()
        {
            var cms = Cms();
            return cms == null ? new X509Certificate2[0] : cms.Certificates.Cast<X509Certificate2>().ToArray();
        }

        /// <summary>Checks the signature over the signed byte ranges (the certificate chain is not checked).</summary>
        public bool Validate() => Check(null);

        /// <summary>Checks the signature and that the signer's certificate chains to one of the given certificates (or to a trusted root).</summary>
        public bool Validate(X509Certificate2Collection trusted) => Check(trusted);

        bool Check(X509Certificate2Collection trusted)
        {
            var content = SignedBytes(); var c = Contents();
            if (content == null || c == null) return false;
            var cms = new SignedCms(new ContentInfo(content), true);
            cms.Decode(c);
            try { cms.CheckSignature(true); }
            catch (System.Security.Cryptography.CryptographicException) { return false; }
            if (trusted == null) return true;
            var signer = cms.SignerInfos[0].Certificate;
            var chain = new X509Chain();
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
            chain.ChainPolicy.ExtraStore.AddRange(trusted);
            chain.ChainPolicy.ExtraStore.AddRange(cms.Certificates);
            if (!chain.Build(signer)) return false;
            return chain.ChainElements.Cast<X509ChainElement>().Any(e => trusted.Cast<X509Certificate2>().Any(t => t.Thumbprint == e.Certificate.Thumbprint));
        }
    }

    public class FileSpecification : IndirectObject
    {
        readonly PdfDictionary _fs;
        internal FileSpecification(PdfDictionary fs) : base(fs.Reference?.ObjectNumber ?? 0) { _fs = fs; }
        public string Uri => _fs.Elements.GetString("/UF") is string uf && uf.Length > 0 ? uf : _fs.Elements.GetString("/F");
        public EmbeddedFile EmbeddedFile
        {
            get
            {
                var ef = _fs.Elements.GetDictionary("/EF");
                var d = ef?.Elements.GetDictionary("/F") ?? ef?.Elements.GetDictionary("/UF");
                return d == null ? null : new EmbeddedFile(d);
            }
        }
    }

    public class EmbeddedFile : IndirectObject
    {
        readonly PdfDictionary _stream;
        byte[] _data;
        internal EmbeddedFile(PdfDictionary stream) : base(stream.Reference?.ObjectNumber ?? 0) { _stream = stream; }

        /// <summary>Decodes the stream's filters; false where they cannot be decoded.</summary>
        public bool Decompress()
        {
            if (_stream.Stream == null) return false;
            try { _data = _stream.Stream.UnfilteredValue; return _data != null; }
            catch (Exception) { return false; }
        }

        public byte[] GetData() => _data ?? (_stream.Stream?.UnfilteredValue ?? new byte[0]);
    }
}

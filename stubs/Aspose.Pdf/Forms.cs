// Replaces Aspose.PDF's forms and signatures (namespace Aspose.Pdf.Forms: Form, FormType, Field,
// SignatureField, ExternalSignature, SignatureCustomAppearance; Aspose.Pdf.Security: ValidationOptions,
// ValidationResult, ValidationMethod, ValidationMode; Aspose.Pdf.Facades: PdfFileSignature, PdfFileInfo,
// PdfFileEditor), written from the engine's callers (012_CaldaZa), not from the maker's code.
// Form fields are read from the /AcroForm of PDFsharp 6.2.4; a signature is checked with
// System.Security.Cryptography.Pkcs.SignedCms (net48 System.Security) over the /ByteRange of the file as
// it was opened (signing: Signing.cs). PdfFileEditor.ResizeContents scales a page's content with a cm operator.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using Aspose.Pdf.Forms;
using Aspose.Pdf.Security;
using PsDictionary = PdfSharp.Pdf.PdfDictionary;
using PsArray = PdfSharp.Pdf.PdfArray;
using PsString = PdfSharp.Pdf.PdfString;

namespace Aspose.Pdf.Forms
{
    public enum FormType { Standard, Static, Dynamic }

    public class Field
    {
        internal readonly Document Doc;
        internal readonly PsDictionary Dict;
        internal Field(Document doc, PsDictionary dict) { Doc = doc; Dict = dict; }

        internal string PartialName => Dict.Elements.GetString("/T");

        public string FullName
        {
            get
            {
                var parts = new List<string>();
                var d = Dict;
                for (int i = 0; d != null && i < 32; i++, d = EmbeddedFileCollection.Resolve(d.Elements["/Parent"]) as PsDictionary)
                    if (d.Elements.ContainsKey("/T")) parts.Insert(0, d.Elements.GetString("/T"));
                return string.Join(".", parts);
            }
        }

        /// <summary>The widget's rectangle.</summary>
        public Rectangle Rect
        {
            get
            {
                var a = Dict.Elements.GetArray("/Rect");
                if (a == null || a.Elements.Count < 4) return new Rectangle(0, 0, 0, 0);
                return new Rectangle(a.Elements.GetReal(0), a.Elements.GetReal(1), a.Elements.GetReal(2), a.Elements.GetReal(3), true);
            }
        }

        public double Width => Rect.Width;
        public double Height => Rect.Height;

        /// <summary>1-based number of the page the widget is on (its /P, else the page whose /Annots holds it).</summary>
        public int PageIndex
        {
            get
            {
                var pages = Doc.Pdf.Pages;
                var p = EmbeddedFileCollection.Resolve(Dict.Elements["/P"]) as PsDictionary;
                for (int i = 0; i < pages.Count; i++)
                {
                    if (p != null && ReferenceEquals(pages[i], p)) return i + 1;
                    var annots = pages[i].Elements.GetArray("/Annots");
                    if (annots != null && annots.Elements.Any(e => ReferenceEquals(EmbeddedFileCollection.Resolve(e), Dict))) return i + 1;
                }
                return 1;
            }
        }
    }

    /// <summary>The appearance streams of a widget (/AP): "N", "R", "D" to form XObjects.</summary>
    public sealed class AppearanceDictionary
    {
        readonly Field _field;
        internal AppearanceDictionary(Field field) { _field = field; }

        PsDictionary AP(bool create)
        {
            var ap = _field.Dict.Elements.GetDictionary("/AP");
            if (ap == null && create) { ap = new PsDictionary(_field.Doc.Pdf); _field.Dict.Elements["/AP"] = ap; }
            return ap;
        }

        public bool ContainsKey(string key) => AP(false)?.Elements.ContainsKey("/" + key) ?? false;

        public XForm this[string key]
        {
            get
            {
                var d = EmbeddedFileCollection.Resolve(AP(false)?.Elements["/" + key]) as PsDictionary;
                return d == null ? null : new XForm(_field.Doc, d);
            }
        }

        public void Add(string key, XForm form)
        {
            AP(true).Elements["/" + key] = form.Dict.Reference;
            _field.Doc.Touch();
        }
    }

    public sealed class SignatureField : Field
    {
        internal SignatureField(Document doc, PsDictionary dict) : base(doc, dict) { }
        public AppearanceDictionary Appearance => new AppearanceDictionary(this);
        internal PsDictionary Value => EmbeddedFileCollection.Resolve(Dict.Elements["/V"]) as PsDictionary;
    }

    /// <summary>The document's interactive form (/AcroForm).</summary>
    public sealed class Form
    {
        readonly Document _doc;
        internal Form(Document doc) { _doc = doc; }

        PsDictionary AcroForm => _doc.Pdf.Internals.Catalog.Elements.GetDictionary("/AcroForm");

        public bool HasXfa => AcroForm?.Elements.ContainsKey("/XFA") ?? false;

        /// <summary>Standard drops the XFA part, leaving the AcroForm fields.</summary>
        public FormType Type
        {
            get => HasXfa ? FormType.Dynamic : FormType.Standard;
            // A form with an /XFA entry is always reported as Dynamic and never as Static, while
            // Aspose.PDF tells static XFA forms apart from dynamic ones; the setter acts only on
            // Standard, which removes the /XFA entry, and any other value changes nothing.
            set { if (value == FormType.Standard) { AcroForm?.Elements.Remove("/XFA"); _doc.Touch(); } }
        }

        internal IEnumerable<Field> Fields
        {
            get
            {
                var fields = AcroForm?.Elements.GetArray("/Fields");
                if (fields == null) yield break;
                var stack = new Stack<PsDictionary>(fields.Elements.Select(EmbeddedFileCollection.Resolve).OfType<PsDictionary>().Reverse());
                int guard = 0;
                while (stack.Count > 0 && guard++ < 100000)
                {
                    var d = stack.Pop();
                    var kids = d.Elements.GetArray("/Kids");
                    bool terminal = kids == null || !kids.Elements.Select(EmbeddedFileCollection.Resolve).OfType<PsDictionary>().Any(k => k.Elements.ContainsKey("/T"));
                    if (terminal)
                        yield return Inherit(d, "/FT") == "/Sig" ? new SignatureField(_doc, d) : new Field(_doc, d);
                    else
                        foreach (var k in kids.Elements.Select(EmbeddedFileCollection.Resolve).OfType<PsDictionary>().Reverse())
                            stack.Push(k);
                }
            }
        }

        static string Inherit(PsDictionary d, string key)
        {
            for (int i = 0; d != null && i < 32; i++, d = EmbeddedFileCollection.Resolve(d.Elements["/Parent"]) as PsDictionary)
                if (d.Elements.ContainsKey(key)) return d.Elements.GetName(key);
            return null;
        }

        /// <summary>The field by its full (or partial) name.</summary>
        public Field this[string name] => Fields.FirstOrDefault(f => f.FullName == name) ?? Fields.FirstOrDefault(f => f.PartialName == name);

    }

    public sealed class SignatureCustomAppearance
    {
        public bool IsForegroundImage { get; set; }
        public double FontSize { get; set; } = 10;
        public string FontFamilyName { get; set; } = "Arial";
        public string ContactInfoLabel { get; set; } = "Contact";
        public string DigitalSignedLabel { get; set; } = "Digitally signed by";
        public string LocationLabel { get; set; } = "Location";
        public string ReasonLabel { get; set; } = "Reason";
    }

    /// <summary>The data of a signature made with a certificate (signed by PdfFileSignature.Save, Signing.cs).</summary>
    public sealed partial class ExternalSignature
    {
        public ExternalSignature(X509Certificate2 certificate) { Certificate = certificate; }
        public X509Certificate2 Certificate { get; }
        public SignatureCustomAppearance CustomAppearance { get; set; }
        public string ContactInfo { get; set; }
        public string Location { get; set; }
        public string Reason { get; set; }
        public DateTime Date { get; set; }
        public TimestampSettings TimestampSettings { get; set; }
        public bool ShowProperties { get; set; }
    }
}

namespace Aspose.Pdf.Security
{
    public enum ValidationMethod { Auto, Ocsp, Crl, All }

    public enum ValidationMode { None, OnlyCheck, Strict }

    enum ValidationStatus { Valid, Invalid, Undefined }

    public sealed class ValidationOptions
    {
        public bool CheckCertificateChain { get; set; }
        public ValidationMethod ValidationMethod { get; set; }
        public ValidationMode ValidationMode { get; set; }
    }

    public sealed class ValidationResult
    {
        internal ValidationStatus Status { get; set; }
        public string Message { get; internal set; }
    }
}

namespace Aspose.Pdf.Facades
{
    public sealed class SignatureName
    {
        internal SignatureField Field;
        public string Name { get; internal set; }
        public string FullName { get; internal set; }
        public override string ToString() => FullName;
    }

    /// <summary>Lists and checks the signatures of a document opened from a file or stream.</summary>
    public sealed partial class PdfFileSignature
    {
        readonly Document _doc;
        public PdfFileSignature(Document document) { _doc = document; }

        /// <summary>The signed signature fields (with onlyActive, those whose value is set).</summary>
        public IList<SignatureName> GetSignatureNames(bool onlyActive = true) =>
            _doc.Form.Fields.OfType<SignatureField>().Where(f => !onlyActive || f.Value != null)
                .Select(f => new SignatureName { Field = f, Name = f.FullName, FullName = f.FullName }).ToList();

        SignedCms Decode(SignatureName name, out byte[] signedData)
        {
            signedData = null;
            var v = name.Field?.Value ?? (_doc.Form[name.Name] as SignatureField)?.Value;
            if (v == null) throw new InvalidOperationException("The signature field " + name.Name + " holds no signature.");
            var contents = (v.Elements["/Contents"] as PsString)?.Value;
            byte[] cms = contents == null ? null : contents.Select(c => (byte)c).ToArray();
            var range = v.Elements.GetArray("/ByteRange");
            byte[] file = _doc.OriginalBytes;
            if (cms == null || range == null || file == null) throw new InvalidOperationException("The signature has no contents or byte range.");
            using (var ms = new MemoryStream())
            {
                for (int i = 0; i + 1 < range.Elements.Count; i += 2)
                {
                    int off = range.Elements.GetInteger(i), len = range.Elements.GetInteger(i + 1);
                    if (off < 0 || len < 0 || off + len > file.Length) throw new InvalidOperationException("The byte range lies outside the file.");
                    ms.Write(file, off, len);
                }
                signedData = ms.ToArray();
            }
            var signed = new SignedCms(new ContentInfo(signedData), true);
            signed.Decode(TrimDer(cms));
            return signed;
        }

        /// <summary>/Contents is padded with zeros after the DER object.</summary>
        static byte[] TrimDer(byte[] b)
        {
            if (b.Length < 2 || b[0] != 0x30) return b;
            int len, hdr;
            if (b[1] < 0x80) { len = b[1]; hdr = 2; }
            else
            {
                int n = b[1] & 0x7f; len = 0;
                for (int i = 0; i < n; i++) len = (len << 8) | b[2 + i];
                hdr = 2 + n;
            }
            int total = hdr + len;
            return total > 0 && total <= b.Length ? b.Take(total).ToArray() : b;
        }

        public bool VerifySignature(SignatureName signatureName, ValidationOptions options, out ValidationResult validationResult)
        {
            validationResult = new ValidationResult();
            try
            {
                var cms = Decode(signatureName, out _);
                // ValidationMethod and ValidationMode are never read, so no OCSP or CRL revocation
                // lookup is made as in Aspose.PDF; with CheckCertificateChain false only the CMS
                // signature over the byte ranges is checked, and with it true the signer's
                // certificate chain is also built and checked.
                cms.CheckSignature(!(options?.CheckCertificateChain ?? false));
                validationResult.Status = ValidationStatus.Valid;
                validationResult.Message = "The signature is valid.";
                return true;
            }
            catch (Exception ex)
            {
                validationResult.Status = ValidationStatus.Invalid;
                validationResult.Message = ex.Message;
                return false;
            }
        }

        /// <summary>The signer's certificate (DER), or null.</summary>
        public Stream ExtractCertificate(SignatureName signatureName)
        {
            var cms = Decode(signatureName, out _);
            var cert = cms.SignerInfos.Count > 0 ? cms.SignerInfos[0].Certificate : cms.Certificates.Count > 0 ? cms.Certificates[0] : null;
            return cert == null ? null : new MemoryStream(cert.RawData);
        }

    }

    public sealed class PdfFileInfo
    {
        readonly Document _doc;
        public PdfFileInfo(Document document) { _doc = document; }
        /// <summary>The version as "major.minor".</summary>
        public string GetPdfVersion() => _doc.Version;
    }

    /// <summary>Page content resizing.</summary>
    public sealed class PdfFileEditor
    {
        public sealed class ContentsResizeValue
        {
            internal double Value;
            public static ContentsResizeValue Units(double value) => new ContentsResizeValue { Value = value };
            internal double Of(double whole) => Value;
        }

        public sealed class ContentsResizeParameters
        {
            public ContentsResizeValue LeftMargin { get; set; }
            public ContentsResizeValue RightMargin { get; set; }
            public ContentsResizeValue TopMargin { get; set; }
            public ContentsResizeValue BottomMargin { get; set; }
            public ContentsResizeValue ContentsWidth { get; set; }
            public ContentsResizeValue ContentsHeight { get; set; }
            public bool ChangeMediaBox { get; set; }
            internal double? PageWidth, PageHeight;

            /// <summary>The page becomes width x height and its content is scaled to fill it.</summary>
            public static ContentsResizeParameters PageResize(double width, double height) =>
                new ContentsResizeParameters { PageWidth = width, PageHeight = height };
        }

        /// <summary>
        /// Scales each page's content into ContentsWidth x ContentsHeight, placed at the left and bottom
        /// margins; the page becomes margins plus content (or the PageResize size, with the margins taken
        /// out of the content area). Annotation rectangles move with the content.
        /// </summary>
        public bool ResizeContents(Document source, int[] pages, ContentsResizeParameters parameters)
        {
            foreach (int n in pages)
            {
                var page = source.Pages[n];
                var mb = page.MediaBox;
                double w = mb.Width, h = mb.Height;
                double pw0 = parameters.PageWidth ?? w, ph0 = parameters.PageHeight ?? h;
                double l = parameters.LeftMargin?.Of(pw0) ?? 0, r = parameters.RightMargin?.Of(pw0) ?? 0;
                double t = parameters.TopMargin?.Of(ph0) ?? 0, b = parameters.BottomMargin?.Of(ph0) ?? 0;
                double cw, ch, pw, ph;
                if (parameters.PageWidth.HasValue)
                {
                    pw = parameters.PageWidth.Value; ph = parameters.PageHeight.Value;
                    cw = parameters.ContentsWidth?.Of(pw) ?? pw - l - r;
                    ch = parameters.ContentsHeight?.Of(ph) ?? ph - t - b;
                }
                else
                {
                    cw = parameters.ContentsWidth?.Of(w) ?? w - l - r;
                    ch = parameters.ContentsHeight?.Of(h) ?? h - t - b;
                    pw = l + cw + r; ph = b + ch + t;
                }
                if (w <= 0 || h <= 0 || cw <= 0 || ch <= 0) continue;
                double sx = cw / w, sy = ch / h;
                var m = new Matrix(sx, 0, 0, sy, l - mb.LLX * sx, b - mb.LLY * sy);
                page.Contents.Insert(1, new Operators.GSave());
                page.Contents.Insert(2, new Operators.ConcatenateMatrix(m));
                page.Contents.Add(new Operators.GRestore());
                foreach (var a in page.Annotations)
                    a.Rect = m.Transform(a.Rect);
                var box = new Rectangle(0, 0, pw, ph);
                page.MediaBox = box;
                page.CropBox = box;
            }
            return true;
        }
    }
}

// Replaces ABCpdf 10's Operations (PdfConformityOperation, PdfConformance) and Objects.Annotations
// (InteractiveForm: adding a signature field), written from the engine's callers, not from the maker's code.
// PDF/A: the document is saved through PDFsharp 6.2.4 with the PDF/A identification it writes
// (PdfDocument.SetPdfA); no other repair is made. Signing is handed on to PDFsharp's DigitalSignatureHandler
// with PdfSharpDefaultSigner (PdfSharp.Cryptography), applied when the document is saved.
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Signatures;
using PdfSharp.Pdf.Annotations;

namespace WebSupergoo.ABCpdf10.Operations
{
    public enum PdfConformance { None, PdfA1a, PdfA1b, PdfA2a, PdfA2b, PdfA2u, PdfA3a, PdfA3b, PdfA3u }

    public class PdfConformityOperation : IDisposable
    {
        public PdfConformance Conformance { get; set; }

        public void Save(Doc doc, string path)
        {
            var bytes = doc.GetData();
            var pdf = PdfReader.Open(new MemoryStream(bytes), PdfDocumentOpenMode.Modify);
            if (Conformance != PdfConformance.None) pdf.SetPdfA();
            pdf.Save(path);
        }

        public void Dispose() { }
    }
}

namespace WebSupergoo.ABCpdf10.Objects.Annotations
{
    internal class PendingSignature
    {
        public Signature Field;
        public X509Certificate2 Certificate;
        public string Reason, Location;
        public Uri TimestampUrl;
        public XRect Rect;
        public int PageID, PageIndex;
        public byte[] ImagePng;
        public bool Committed;

        /// <summary>Attaches PDFsharp's signature handler to the document that is about to be saved.</summary>
        public void Apply(PdfDocument pdf)
        {
            if (!Committed) return;
            var signer = new PdfSharpDefaultSigner(Certificate, PdfMessageDigestType.SHA256, TimestampUrl);
            var options = new DigitalSignatureOptions
            {
                Reason = Reason ?? "",
                Location = Location ?? "",
                ContactInfo = "",
                PageIndex = PageIndex,
                Rectangle = new PdfSharp.Drawing.XRect(Rect.Left, Rect.Bottom, Rect.Width, Rect.Height),
                AppName = "ABCpdf",
                AppearanceHandler = ImagePng != null ? new ImageAppearance(ImagePng) : null,
            };
            DigitalSignatureHandler.ForDocument(pdf, signer, options);
        }

        class ImageAppearance : IAnnotationAppearanceHandler
        {
            readonly byte[] _png;
            public ImageAppearance(byte[] png) { _png = png; }
            public void DrawAppearance(XGraphics gfx, PdfSharp.Drawing.XRect rect)
            {
                using (var xi = PdfSharp.Drawing.XImage.FromStream(new MemoryStream(_png)))
                {
                    double s = Math.Min(rect.Width / xi.PointWidth, rect.Height / xi.PointHeight);
                    gfx.DrawImage(xi, rect.X + (rect.Width - xi.PointWidth * s) / 2, rect.Y + (rect.Height - xi.PointHeight * s) / 2, xi.PointWidth * s, xi.PointHeight * s);
                }
            }
        }
    }

    /// <summary>The document's form, for adding a signature field on the current page.</summary>
    public class InteractiveForm
    {
        readonly Doc _doc;
        public InteractiveForm(Doc doc) { _doc = doc; }

        public bool Certify { get; set; }
        public bool ShowSignatureValidity { get; set; }

        PendingSignature Begin(string rect, string name, X509Certificate2 cert)
        {
            if (cert == null || !cert.HasPrivateKey) throw new ArgumentException("The certificate has no private key.");
            var p = new PendingSignature { Certificate = cert, Rect = new XRect(rect), PageID = _doc.Page, PageIndex = Math.Max(0, _doc.PageNumber - 1) };
            p.Field = new Signature(_doc, null, name) { Pending = p };
            _doc.Pending = p;
            return p;
        }

        public Signature AddSignature(string rect, string name, X509Certificate2 cert, bool sign, XImage image, bool locked)
        {
            var p = Begin(rect, name, cert);
            if (image != null) p.ImagePng = image.FramePng();
            return p.Field;
        }

        public Signature AddSignature(string rect, string name, X509Certificate2 cert, bool sign, string reason, string location, bool locked)
        {
            var p = Begin(rect, name, cert);
            p.Reason = reason; p.Location = location;
            return p.Field;
        }

        /// <summary>The signature is made when the document is next saved.</summary>
        public void CommitSignature()
        {
            if (_doc.Pending != null) _doc.Pending.Committed = true;
        }
    }
}

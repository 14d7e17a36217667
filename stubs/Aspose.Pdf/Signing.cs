// Replaces the signing part of Aspose.PDF's PdfFileSignature (Sign, Save) and ExternalSignature.CustomSignHash,
// written from the engine's callers (012_CaldaZa Sign_AW6_Signer), not from the maker's code. The signature
// dictionary, its /ByteRange and the placeholder for /Contents are written by PDFsharp 6.2.4's own digital
// signature support (PdfSharp.Pdf.Signatures); the detached CMS (PKCS #7) signature that goes into /Contents is
// built here: signed attributes (content type, signing time, message digest, SHA-256), signed by the signature's
// CustomSignHash; with TimestampSettings, an RFC 3161 time stamp of the
// signature value is fetched from the server and added as an unsigned attribute. Each Save writes the whole file
// again, so a document that is signed again keeps only its last signature valid.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Aspose.Pdf.Forms;
using PdfSharp.Drawing;
using PdfSharp.Pdf.Annotations;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Signatures;

namespace Aspose.Pdf.Forms
{
    /// <summary>Signs the bytes given (the DER of the signed attributes) and returns the raw signature value.</summary>
    public delegate byte[] SignHash(byte[] signableHash, DigestHashAlgorithm digestHashAlgorithm);

    public sealed partial class ExternalSignature
    {
        /// <summary>Signs for a certificate that has no private key here (the key stays with the caller).</summary>
        public SignHash CustomSignHash { get; set; }
    }
}

namespace Aspose.Pdf.Facades
{
    public sealed partial class PdfFileSignature
    {
        int _page;
        bool _visible;
        System.Drawing.Rectangle _rect;
        ExternalSignature _signature;

        /// <summary>Signs page (1-based) when the document is saved; rect is in points from the page's lower left corner.</summary>
        public void Sign(int page, bool visible, System.Drawing.Rectangle annotRect, ExternalSignature sig)
        {
            _page = page; _visible = visible; _rect = annotRect; _signature = sig;
        }

        /// <summary>Writes the document with the signature given to Sign.</summary>
        public void Save(string outputFile)
        {
            var pdf = PdfReader.Open(new MemoryStream(_doc.Output()), PdfDocumentOpenMode.Modify);
            if (_signature == null) { pdf.Save(outputFile); return; }
            var options = new DigitalSignatureOptions
            {
                ContactInfo = _signature.ContactInfo, Location = _signature.Location, Reason = _signature.Reason, AppName = "Aspose.Pdf",
                PageIndex = _page - 1,
                Rectangle = _visible ? new XRect(_rect.X, _rect.Y, _rect.Width, _rect.Height) : new XRect(0, 0, 0, 0),
                AppearanceHandler = new Appearance(_signature),
            };
            StubSupport.SystemFontResolver.Install();
            DigitalSignatureHandler.ForDocument(pdf, new CmsSigner(_signature), options);
            pdf.Save(outputFile);
        }

        /// <summary>The signature's texts with the custom appearance's labels.</summary>
        sealed class Appearance : IAnnotationAppearanceHandler
        {
            readonly ExternalSignature _sig;
            public Appearance(ExternalSignature sig) { _sig = sig; }

            public void DrawAppearance(XGraphics gfx, XRect rect)
            {
                if (!_sig.ShowProperties) return;
                var ca = _sig.CustomAppearance ?? new SignatureCustomAppearance();
                var font = new XFont(ca.FontFamilyName, ca.FontSize);
                var lines = new[]
                {
                    ca.DigitalSignedLabel + " " + _sig.Certificate.GetNameInfo(X509NameType.SimpleName, false),
                    string.IsNullOrEmpty(_sig.Reason) ? null : ca.ReasonLabel + " " + _sig.Reason,
                    string.IsNullOrEmpty(_sig.Location) ? null : ca.LocationLabel + " " + _sig.Location,
                    string.IsNullOrEmpty(_sig.ContactInfo) ? null : ca.ContactInfoLabel + " " + _sig.ContactInfo,
                    _sig.Date.ToString("yyyy-MM-dd HH:mm:ss zzz"),
                }.Where(l => l != null).ToList();
                double h = font.GetHeight();
                for (int i = 0; i < lines.Count; i++)
                    gfx.DrawString(lines[i], font, XBrushes.Black, 2, (i + 1) * h);   // the box's own form: origin at its top left
            }
        }
    }

    /// <summary>The detached CMS signature of the signed byte ranges, for PDFsharp's signature handler.</summary>
    sealed class CmsSigner : IDigitalSigner
    {
        const string Data = "1.2.840.113549.1.7.1", SignedData = "1.2.840.113549.1.7.2", Sha256 = "2.16.840.1.101.3.4.2.1", Sha512 = "2.16.840.1.101.3.4.2.3",
            Rsa = "1.2.840.113549.1.1.1", ContentType = "1.2.840.113549.1.9.3", MessageDigest = "1.2.840.113549.1.9.4", SigningTime = "1.2.840.113549.1.9.5",
            TimeStampToken = "1.2.840.113549.1.9.16.2.14";
        readonly ExternalSignature _sig;

        public CmsSigner(ExternalSignature sig) { _sig = sig; }

        public string CertificateName => _sig.Certificate.GetNameInfo(X509NameType.SimpleName, false);

        /// <summary>Room for the signature (a time stamp token brings the server's certificates along).</summary>
        public Task<int> GetSignatureSizeAsync() => Task.FromResult(_sig.Certificate.RawData.Length + 2048 + (_sig.TimestampSettings != null ? 12288 : 0));

        public Task<byte[]> GetSignatureAsync(Stream stream)
        {
            byte[] digest;
            // PDFsharp's ranged stream starts where it was written last and cannot tell CanSeek: it is rewound and read to its end.
            stream.Position = 0;
            using (var sha = SHA256.Create())
            {
                var buffer = new byte[81920];
                for (int n; (n = stream.Read(buffer, 0, buffer.Length)) > 0;) sha.TransformBlock(buffer, 0, n, null, 0);
                sha.TransformFinalBlock(buffer, 0, 0);
                digest = sha.Hash;
            }
            return Task.FromResult(Build(digest));
        }

        byte[] Build(byte[] digest)
        {
            var cert = _sig.Certificate;
            var attrs = new[]
            {
                Seq(Oid(ContentType), Set(Oid(Data))),
                Seq(Oid(SigningTime), Set(Der(0x17, Encoding.ASCII.GetBytes(_sig.Date.ToUniversalTime().ToString("yyMMddHHmmss") + "Z")))),
                Seq(Oid(MessageDigest), Set(Der(0x04, digest))),
            };
            byte[] signedAttrs = Set(attrs);
            byte[] value = _sig.CustomSignHash(signedAttrs, DigestHashAlgorithm.Sha256);
            var serial = Enumerable.Reverse(cert.GetSerialNumber()).ToArray();
            var signerInfo = new List<byte[]>
            {
                Der(0x02, new byte[] { 1 }), Seq(cert.IssuerName.RawData, Der(0x02, serial)), Seq(Oid(Sha256), Null),
                Der(0xA0, signedAttrs.Skip(Header(signedAttrs)).ToArray()), Seq(Oid(Rsa), Null), Der(0x04, value),
            };
            if (_sig.TimestampSettings != null)
                signerInfo.Add(Der(0xA1, Seq(Oid(TimeStampToken), Set(TimeStamp(_sig.TimestampSettings, value)))));
            byte[] signedData = Seq(Der(0x02, new byte[] { 1 }), Set(Seq(Oid(Sha256), Null)), Seq(Oid(Data)), Der(0xA0, cert.RawData), Set(Seq(signerInfo.ToArray())));
            return Seq(Oid(SignedData), Der(0xA0, signedData));
        }

        /// <summary>The time stamp token (a CMS ContentInfo) of the server for the signature value.</summary>
        static byte[] TimeStamp(TimestampSettings ts, byte[] signature)
        {
            bool sha512 = ts.DigestHashAlgorithm == DigestHashAlgorithm.Sha512;
            byte[] hash;
            using (HashAlgorithm h = sha512 ? (HashAlgorithm)SHA512.Create() : SHA256.Create()) hash = h.ComputeHash(signature);
            byte[] request = Seq(Der(0x02, new byte[] { 1 }), Seq(Seq(Oid(sha512 ? Sha512 : Sha256), Null), Der(0x04, hash)), new byte[] { 0x01, 0x01, 0xFF });
            var web = (HttpWebRequest)WebRequest.Create(ts.ServerUrl);
            web.Method = "POST";
            web.ContentType = "application/timestamp-query";
            if (!string.IsNullOrEmpty(ts.BasicAuthCredentials))
                web.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(ts.BasicAuthCredentials));
            using (var s = web.GetRequestStream()) s.Write(request, 0, request.Length);
            byte[] response;
            using (var r = web.GetResponse())
            using (var ms = new MemoryStream()) { r.GetResponseStream().CopyTo(ms); response = ms.ToArray(); }
            // TimeStampResp ::= SEQUENCE { status PKIStatusInfo, timeStampToken ContentInfo OPTIONAL }
            int pos = Header(response);
            int statusLen = Header(response, pos) + Length(response, pos);
            int status = response[pos + Header(response, pos) + 2];
            if (status > 1 || pos + statusLen >= response.Length)
                throw new InvalidOperationException("The time stamp server " + ts.ServerUrl + " granted no time stamp (status " + status + ").");
            int at = pos + statusLen;
            return response.Skip(at).Take(Header(response, at) + Length(response, at)).ToArray();
        }

        static readonly byte[] Null = { 0x05, 0x00 };

        static byte[] Der(byte tag, params byte[][] parts)
        {
            int n = parts.Sum(p => p.Length);
            var len = n < 0x80 ? new[] { (byte)n } : n < 0x100 ? new byte[] { 0x81, (byte)n } : n < 0x10000 ? new byte[] { 0x82, (byte)(n >> 8), (byte)n } : new byte[] { 0x83, (byte)(n >> 16), (byte)(n >> 8), (byte)n };
            return new[] { new[] { tag }, len }.Concat(parts).SelectMany(p => p).ToArray();
        }

        static byte[] Seq(params byte[][] parts) => Der(0x30, parts);

        /// <summary>A DER SET OF: its elements in the order of their encodings.</summary>
        static byte[] Set(params byte[][] parts) => Der(0x31, parts.OrderBy(p => p, Comparer<byte[]>.Create(Compare)).ToArray());

        static int Compare(byte[] a, byte[] b)
        {
            for (int i = 0; i < Math.Min(a.Length, b.Length); i++)
                if (a[i] != b[i]) return a[i].CompareTo(b[i]);
            return a.Length.CompareTo(b.Length);
        }

        static byte[] Oid(string oid)
        {
            var arcs = oid.Split('.').Select(long.Parse).ToArray();
            var body = new List<byte> { (byte)(arcs[0] * 40 + arcs[1]) };
            foreach (var arc in arcs.Skip(2))
            {
                var groups = new List<byte> { (byte)(arc & 0x7F) };
                for (long v = arc >> 7; v > 0; v >>= 7) groups.Insert(0, (byte)(0x80 | (v & 0x7F)));
                body.AddRange(groups);
            }
            return Der(0x06, body.ToArray());
        }

        /// <summary>The length of the tag and length octets of the element at pos.</summary>
        static int Header(byte[] b, int pos = 0) => b[pos + 1] < 0x80 ? 2 : 2 + (b[pos + 1] & 0x7F);

        /// <summary>The content length of the element at pos.</summary>
        static int Length(byte[] b, int pos)
        {
            if (b[pos + 1] < 0x80) return b[pos + 1];
            int n = 0;
            for (int i = 0; i < (b[pos + 1] & 0x7F); i++) n = (n << 8) | b[pos + 2 + i];
            return n;
        }
    }
}

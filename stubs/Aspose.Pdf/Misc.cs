// Replaces small parts of Aspose.PDF (namespaces Aspose.Pdf, Aspose.Pdf.Optimization): License, the load
// options, TimestampSettings, DigestHashAlgorithm and OptimizationOptions, written from the engine's
// callers (012_CaldaZa), not from the maker's code. The licence call is accepted and needs no key. Plain
// text loading lays the lines out on pages with PDFsharp 6.2.4; the XMP helper reads and writes the
// PDF/A and PDF/UA claims in the catalog's /Metadata stream through PDFsharp's COS objects.
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using PdfSharp.Drawing;
using PsDocument = PdfSharp.Pdf.PdfDocument;
using PsDictionary = PdfSharp.Pdf.PdfDictionary;

namespace Aspose.Pdf
{
    /// <summary>The licence object; SetLicense accepts any licence and needs no key.</summary>
    public sealed class License
    {
        /// <summary>
        /// The stream is never read and nothing is checked, unlike Aspose.PDF, which loads the
        /// licence from the stream and throws when it is not valid.
        /// </summary>
        public void SetLicense(Stream licenseStream) { }
    }

    public abstract class LoadOptions { }
    public sealed class HtmlLoadOptions : LoadOptions { public PageInfo PageInfo { get; set; } = new PageInfo(); }
    public sealed class XpsLoadOptions : LoadOptions { }
    public sealed class DjvuLoadOptions : LoadOptions { }
    public sealed class EpubLoadOptions : LoadOptions { }
    public sealed class MdLoadOptions : LoadOptions { }
    public sealed class MhtLoadOptions : LoadOptions { }
    public sealed class OfdLoadOptions : LoadOptions { }
    public sealed class PclLoadOptions : LoadOptions { }
    public sealed class PsLoadOptions : LoadOptions { }
    public sealed class RtfLoadOptions : LoadOptions { }
    public sealed class SvgLoadOptions : LoadOptions { }
    public sealed class TxtLoadOptions : LoadOptions { }
    public sealed class XmlLoadOptions : LoadOptions { }
    public sealed class CdrLoadOptions : LoadOptions { }
    public sealed class CgmLoadOptions : LoadOptions { }

    public enum DigestHashAlgorithm { Sha1, Sha256, Sha512 }

    public sealed class TimestampSettings
    {
        internal string ServerUrl { get; }
        internal string BasicAuthCredentials { get; }
        internal DigestHashAlgorithm DigestHashAlgorithm { get; }
        public TimestampSettings(string serverUrl, string basicAuthCredentials, DigestHashAlgorithm digestHashAlgorithm)
        {
            ServerUrl = serverUrl; BasicAuthCredentials = basicAuthCredentials; DigestHashAlgorithm = digestHashAlgorithm;
        }
    }

    /// <summary>Lays out plain text on A4 pages (Courier-like monospace face, 10 pt).</summary>
    static class TextImporter
    {
        public static void Import(Document doc, Stream stream)
        {
            string text;
            using (var sr = new StreamReader(stream, Encoding.UTF8, true)) text = sr.ReadToEnd();
            var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            StubSupport.SystemFontResolver.Install();
            var font = new XFont("DejaVu Sans Mono", 10);
            const double margin = 56, pageW = 595, pageH = 842;
            double lineH = font.GetHeight();
            int perPage = Math.Max(1, (int)((pageH - 2 * margin) / lineH));
            for (int start = 0; start < lines.Length || start == 0; start += perPage)
            {
                var page = doc.Pages.Add();
                page.SetPageSize(pageW, pageH);
                using (var gfx = XGraphics.FromPdfPage(page.PsPage))
                    for (int i = 0; i < perPage && start + i < lines.Length; i++)
                        gfx.DrawString(lines[start + i].Replace("\t", "    "), font, XBrushes.Black, margin, margin + (i + 1) * lineH);
                if (lines.Length == 0) break;
            }
        }
    }

    /// <summary>The PDF/A and PDF/UA identification in the document's XMP metadata.</summary>
    static class Xmp
    {
        public static string Read(PsDocument pdf)
        {
            var meta = pdf.Internals.Catalog.Elements.GetDictionary("/Metadata");
            if (meta?.Stream == null) return null;
            meta.Stream.TryUnfilter();
            return meta.Stream.Value == null ? null : Encoding.UTF8.GetString(meta.Stream.Value);
        }

        static string Value(string xmp, string ns, string name)
        {
            var m = Regex.Match(xmp, ns + ":" + name + "\\s*=\\s*[\"']([^\"']*)[\"']");
            if (m.Success) return m.Groups[1].Value;
            m = Regex.Match(xmp, "<" + ns + ":" + name + ">\\s*([^<]*)</" + ns + ":" + name + ">");
            return m.Success ? m.Groups[1].Value.Trim() : null;
        }

        public static PdfFormat? Claim(string xmp)
        {
            if (string.IsNullOrEmpty(xmp)) return null;
            string part = Value(xmp, "pdfaid", "part"), conf = (Value(xmp, "pdfaid", "conformance") ?? "").ToUpperInvariant();
            if (!string.IsNullOrEmpty(part))
            {
                switch (part + conf)
                {
                    case "1A": return PdfFormat.PDF_A_1A;
                    case "1B": return PdfFormat.PDF_A_1B;
                    case "2A": return PdfFormat.PDF_A_2A;
                    case "2B": return PdfFormat.PDF_A_2B;
                    case "2U": return PdfFormat.PDF_A_2U;
                    case "3A": return PdfFormat.PDF_A_3A;
                    case "3B": return PdfFormat.PDF_A_3B;
                    case "3U": return PdfFormat.PDF_A_3U;
                    case "4": return PdfFormat.PDF_A_4;
                    case "4E": return PdfFormat.PDF_A_4E;
                    case "4F": return PdfFormat.PDF_A_4F;
                }
            }
            if (!string.IsNullOrEmpty(Value(xmp, "pdfuaid", "part"))) return PdfFormat.PDF_UA_1;
            string x = Value(xmp, "pdfxid", "GTS_PDFXVersion") ?? Value(xmp, "pdfx", "GTS_PDFXVersion");
            if (x != null)
            {
                if (x.Contains("PDF/X-4")) return PdfFormat.PDF_X_4;
                if (x.Contains("PDF/X-3")) return PdfFormat.PDF_X_3;
                if (x.Contains("PDF/X-1a:2001")) return PdfFormat.PDF_X_1A_2001;
                if (x.Contains("PDF/X-1")) return PdfFormat.PDF_X_1A;
            }
            if (Value(xmp, "pdfe", "ISO_PDFEVersion") != null) return PdfFormat.PDF_E_1;
            return null;
        }

        static string Description(PdfFormat f)
        {
            string s = f.ToString();
            if (s.StartsWith("PDF_A_"))
            {
                string pc = s.Substring(6);
                string part = pc.Substring(0, 1), conf = pc.Length > 1 ? pc.Substring(1) : "";
                return "<rdf:Description rdf:about=\"\" xmlns:pdfaid=\"http://www.aiim.org/pdfa/ns/id/\"><pdfaid:part>" + part + "</pdfaid:part>" +
                       (conf.Length > 0 ? "<pdfaid:conformance>" + conf + "</pdfaid:conformance>" : "") + "</rdf:Description>\n";
            }
            if (f == PdfFormat.PDF_UA_1)
                return "<rdf:Description rdf:about=\"\" xmlns:pdfuaid=\"http://www.aiim.org/pdfua/ns/id/\"><pdfuaid:part>1</pdfuaid:part></rdf:Description>\n";
            if (s.StartsWith("PDF_X_"))
            {
                string v = f == PdfFormat.PDF_X_4 ? "PDF/X-4" : f == PdfFormat.PDF_X_3 ? "PDF/X-3:2003" : f == PdfFormat.PDF_X_1A_2001 ? "PDF/X-1a:2001" : "PDF/X-1a:2003";
                return "<rdf:Description rdf:about=\"\" xmlns:pdfxid=\"http://www.npes.org/pdfx/ns/id/\"><pdfxid:GTS_PDFXVersion>" + v + "</pdfxid:GTS_PDFXVersion></rdf:Description>\n";
            }
            if (f == PdfFormat.PDF_E_1)
                return "<rdf:Description rdf:about=\"\" xmlns:pdfe=\"http://www.aiim.org/pdfe/ns/id/\"><pdfe:ISO_PDFEVersion>PDF/E-1</pdfe:ISO_PDFEVersion></rdf:Description>\n";
            return null;
        }

        /// <summary>
        /// PDFsharp writes its own XMP packet on every save; the claim is added afterwards by an
        /// incremental update that replaces the catalog's metadata stream object. Unencrypted files only.
        /// </summary>
        public static byte[] AddClaim(byte[] pdf, PdfFormat claim)
        {
            string desc = Description(claim);
            if (desc == null) return pdf;
            string text = Encoding.GetEncoding(28591).GetString(pdf);
            var sx = Regex.Match(text, @"startxref\s+(\d+)\s+%%EOF\s*$");
            int trailerAt = text.LastIndexOf("trailer", StringComparison.Ordinal);
            if (!sx.Success || trailerAt < 0 || text.Contains("/Encrypt")) return pdf;
            string trailer = text.Substring(trailerAt, sx.Index - trailerAt);
            var root = Regex.Match(trailer, @"/Root\s+(\d+)\s+(\d+)\s+R");
            if (!root.Success) return pdf;
            var cat = Regex.Match(text, @"(?<![0-9])" + root.Groups[1].Value + @"\s+" + root.Groups[2].Value + @"\s+obj(.*?)endobj", RegexOptions.Singleline);
            var metaRef = cat.Success ? Regex.Match(cat.Groups[1].Value, @"/Metadata\s+(\d+)\s+(\d+)\s+R") : Match.Empty;
            if (!metaRef.Success) return pdf;
            var meta = Regex.Match(text, @"(?<![0-9])" + metaRef.Groups[1].Value + @"\s+" + metaRef.Groups[2].Value + @"\s+obj.*?stream\r?\n(.*?)\r?\nendstream", RegexOptions.Singleline);
            if (!meta.Success || !meta.Groups[1].Value.Contains("</rdf:RDF>")) return pdf;
            string xmp = Encoding.UTF8.GetString(Encoding.GetEncoding(28591).GetBytes(meta.Groups[1].Value));
            xmp = xmp.Replace("</rdf:RDF>", desc + "</rdf:RDF>");
            byte[] xmpBytes = Encoding.UTF8.GetBytes(xmp);
            var size = Regex.Match(trailer, @"/Size\s+(\d+)");
            string newTrailer = Regex.Replace(trailer.Substring("trailer".Length).Trim(), @"/Prev\s+\d+", "");
            newTrailer = newTrailer.Substring(0, newTrailer.LastIndexOf(">>", StringComparison.Ordinal)) + "/Prev " + sx.Groups[1].Value + ">>";
            using (var ms = new MemoryStream())
            {
                ms.Write(pdf, 0, pdf.Length);
                if (pdf[pdf.Length - 1] != (byte)'\n') ms.WriteByte((byte)'\n');
                long objAt = ms.Position;
                var head = Encoding.ASCII.GetBytes(metaRef.Groups[1].Value + " " + metaRef.Groups[2].Value + " obj\n<</Type/Metadata/Subtype/XML/Length " + xmpBytes.Length + ">>\nstream\n");
                ms.Write(head, 0, head.Length);
                ms.Write(xmpBytes, 0, xmpBytes.Length);
                var tail = Encoding.ASCII.GetBytes("\nendstream\nendobj\n");
                ms.Write(tail, 0, tail.Length);
                long xrefAt = ms.Position;
                string gen = metaRef.Groups[2].Value.PadLeft(5, '0');
                var xref = Encoding.ASCII.GetBytes("xref\n0 1\n0000000000 65535 f \n" + metaRef.Groups[1].Value + " 1\n" + objAt.ToString("D10") + " " + gen + " n \ntrailer\n" +
                    newTrailer + "\nstartxref\n" + xrefAt + "\n%%EOF\n");
                ms.Write(xref, 0, xref.Length);
                return ms.ToArray();
            }
        }
    }
}

namespace Aspose.Pdf.Optimization
{
    public enum ImageEncoding { Unchanged, Jpeg, Flate, Jpeg2000 }

    public sealed class ImageCompressionOptions
    {
        public bool CompressImages { get; set; }
        public int ImageQuality { get; set; } = 100;
        public bool ResizeImages { get; set; }
        internal int MaxResolution { get; set; } = 300;
        public ImageEncoding Encoding { get; set; }
    }

    public sealed class OptimizationOptions
    {
        public bool AllowReusePageContent { get; set; }
        public bool CompressObjects { get; set; }
        public bool LinkDuplicateStreams { get; set; }
        public bool RemoveUnusedObjects { get; set; }
        public bool RemoveUnusedStreams { get; set; }
        /// <summary>The engine's spelling of the maximum image resolution.</summary>
        public int MaxResoultion { get => ImageCompressionOptions.MaxResolution; set => ImageCompressionOptions.MaxResolution = value; }
        public ImageCompressionOptions ImageCompressionOptions { get; } = new ImageCompressionOptions();
    }
}

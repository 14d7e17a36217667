// Part of the stand-ins in stubs/ (see README.md here): writes a minimal XPS package (FixedDocumentSequence,
// one FixedDocument, one FixedPage per page showing a PNG image of the page) with System.IO.Compression.
// Written for these stubs.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace StubSupport
{
    internal static class XpsPackage
    {
        /// <summary>pages: PNG bytes and the page size in points.</summary>
        public static void Write(string path, IEnumerable<(byte[] png, double widthPt, double heightPt)> pages)
        {
            if (File.Exists(path)) File.Delete(path);
            using (var fs = File.Create(path)) Write(fs, pages);
        }

        public static void Write(Stream stream, IEnumerable<(byte[] png, double widthPt, double heightPt)> pages)
        {
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
            {
                Put(zip, "[Content_Types].xml", "<?xml version=\"1.0\" encoding=\"utf-8\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
                    "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>" +
                    "<Default Extension=\"fdseq\" ContentType=\"application/vnd.ms-package.xps-fixeddocumentsequence+xml\"/>" +
                    "<Default Extension=\"fdoc\" ContentType=\"application/vnd.ms-package.xps-fixeddocument+xml\"/>" +
                    "<Default Extension=\"fpage\" ContentType=\"application/vnd.ms-package.xps-fixedpage+xml\"/>" +
                    "<Default Extension=\"png\" ContentType=\"image/png\"/></Types>");
                Put(zip, "_rels/.rels", "<?xml version=\"1.0\" encoding=\"utf-8\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
                    "<Relationship Id=\"R0\" Type=\"http://schemas.microsoft.com/xps/2005/06/fixedrepresentation\" Target=\"/FixedDocSeq.fdseq\"/></Relationships>");
                Put(zip, "FixedDocSeq.fdseq", "<FixedDocumentSequence xmlns=\"http://schemas.microsoft.com/xps/2005/06\"><DocumentReference Source=\"/Documents/1/FixedDoc.fdoc\"/></FixedDocumentSequence>");
                var fdoc = new StringBuilder("<FixedDocument xmlns=\"http://schemas.microsoft.com/xps/2005/06\">");
                int i = 0;
                foreach (var p in pages)
                {
                    i++;
                    string w = (p.widthPt * 96 / 72).ToString("0.##", CultureInfo.InvariantCulture), h = (p.heightPt * 96 / 72).ToString("0.##", CultureInfo.InvariantCulture);
                    var e = zip.CreateEntry("Documents/1/Resources/Images/" + i + ".png");
                    using (var s = e.Open()) s.Write(p.png, 0, p.png.Length);
                    Put(zip, "Documents/1/Pages/" + i + ".fpage", "<FixedPage xmlns=\"http://schemas.microsoft.com/xps/2005/06\" Width=\"" + w + "\" Height=\"" + h + "\" xml:lang=\"und\">" +
                        "<Path Data=\"M 0,0 L " + w + ",0 " + w + "," + h + " 0," + h + " z\"><Path.Fill><ImageBrush ImageSource=\"/Documents/1/Resources/Images/" + i + ".png\" Viewbox=\"0,0," + Px(p.png, 16) + "," + Px(p.png, 20) +
                        "\" ViewboxUnits=\"Absolute\" Viewport=\"0,0," + w + "," + h + "\" ViewportUnits=\"Absolute\"/></Path.Fill></Path></FixedPage>");
                    fdoc.Append("<PageContent Source=\"/Documents/1/Pages/" + i + ".fpage\" Width=\"" + w + "\" Height=\"" + h + "\"/>");
                }
                fdoc.Append("</FixedDocument>");
                Put(zip, "Documents/1/FixedDoc.fdoc", fdoc.ToString());
            }
        }

        /// <summary>The PNG's width (offset 16) or height (20): a Viewbox is in the image's units, its pixels when it records no resolution.</summary>
        static int Px(byte[] png, int o) => png[o] << 24 | png[o + 1] << 16 | png[o + 2] << 8 | png[o + 3];

        static void Put(ZipArchive zip, string name, string text)
        {
            var e = zip.CreateEntry(name);
            using (var s = new StreamWriter(e.Open(), new UTF8Encoding(false))) s.Write(text);
        }
    }
}

// Part of the ABCpdf 10 replacement (Doc.Save to a .xps file), written for this stub: ABCpdf writes XPS
// through its own engine; here each page is rendered by PDFium (../Patagames.Pdf) and placed as an image
// on a FixedPage of a minimal XPS package (System.IO.Compression), page size kept.
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace WebSupergoo.ABCpdf10
{
    internal static class XpsWriter
    {
        public static void Write(Doc doc, string path)
        {
            if (File.Exists(path)) File.Delete(path);
            int saved = doc.PageNumber;
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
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
                double dpi = 150;
                var r = doc.Rendering;
                double ox = r.DotsPerInchX, oy = r.DotsPerInchY;
                r.DotsPerInch = dpi;
                for (int i = 1; i <= doc.PageCount; i++)
                {
                    doc.PageNumber = i;
                    var mb = doc.MediaBox;
                    string w = (mb.Width * 96 / 72).ToString("0.##", CultureInfo.InvariantCulture), h = (mb.Height * 96 / 72).ToString("0.##", CultureInfo.InvariantCulture);
                    using (var bmp = r.Render())
                    {
                        var e = zip.CreateEntry("Documents/1/Resources/Images/" + i + ".png");
                        using (var s = e.Open()) bmp.Save(s, ImageFormat.Png);
                    }
                    Put(zip, "Documents/1/Pages/" + i + ".fpage", "<FixedPage xmlns=\"http://schemas.microsoft.com/xps/2005/06\" Width=\"" + w + "\" Height=\"" + h + "\" xml:lang=\"und\">" +
                        "<Path Data=\"M 0,0 L " + w + ",0 " + w + "," + h + " 0," + h + " z\"><Path.Fill><ImageBrush ImageSource=\"/Documents/1/Resources/Images/" + i + ".png\" Viewbox=\"0,0," + w + "," + h + "\" ViewboxUnits=\"Absolute\" Viewport=\"0,0," + w + "," + h + "\" ViewportUnits=\"Absolute\"/></Path.Fill></Path></FixedPage>");
                    fdoc.Append("<PageContent Source=\"/Documents/1/Pages/" + i + ".fpage\" Width=\"" + w + "\" Height=\"" + h + "\"/>");
                }
                fdoc.Append("</FixedDocument>");
                Put(zip, "Documents/1/FixedDoc.fdoc", fdoc.ToString());
                r.DotsPerInchX = ox; r.DotsPerInchY = oy;
            }
            if (saved > 0) doc.PageNumber = saved;
        }

        static void Put(ZipArchive zip, string name, string text)
        {
            var e = zip.CreateEntry(name);
            using (var s = new StreamWriter(e.Open(), new UTF8Encoding(false))) s.Write(text);
        }
    }
}

// Replaces EO.Pdf's HtmlToPdf and HtmlToPdfOptions, written from the engine's callers, not from the maker's
// code. A plain stand-in: no served package has a browser engine, so the HTML's text (tags dropped, line
// structure kept) is laid out with PDFsharp 6.2.4 in pages of PageSize inside OutputArea, scaled by ZoomLevel,
// and appended to the document.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using PdfSharp.Drawing;

namespace EO.Pdf
{
    public enum HtmlToPdfAutoFitMode { None, ScaleToFit, ShrinkToFit, FitPaperWidth }
    public enum HtmlToPdfMode { Default, Print }

    public class HtmlToPdfOptions
    {
        /// <summary>Inches.</summary>
        public SizeF PageSize { get; set; } = new SizeF(8.5f, 11f);
        /// <summary>Inches.</summary>
        public RectangleF OutputArea { get; set; } = new RectangleF(1f, 1f, 6.5f, 9f);
        /// <summary>
        /// None of MaxLoadWaitTime, BaseUrl, AutoFitX, AutoFitY, UsePrintMedia or Mode is read by
        /// this stub, so they change nothing. EO.Pdf uses them when its browser engine loads and
        /// fits the page.
        /// </summary>
        public int MaxLoadWaitTime { get; set; } = 60000;
        public string BaseUrl { get; set; }
        public float ZoomLevel { get; set; } = 1f;
        public HtmlToPdfAutoFitMode AutoFitX { get; set; } = HtmlToPdfAutoFitMode.ShrinkToFit;
        public HtmlToPdfAutoFitMode AutoFitY { get; set; } = HtmlToPdfAutoFitMode.None;
        public bool UsePrintMedia { get; set; }
        public HtmlToPdfMode Mode { get; set; }
    }

    public class HtmlToPdfResult { }

    public static class HtmlToPdf
    {
        public static HtmlToPdfOptions Options { get; } = new HtmlToPdfOptions();

        /// <summary>Reads the page at url (a file path, file: URL or http(s) URL) and appends its text pages to doc.</summary>
        public static HtmlToPdfResult ConvertUrl(string url, PdfDocument doc, HtmlToPdfOptions options = null)
        {
            string html;
            if (File.Exists(url)) html = File.ReadAllText(url);
            else if (Uri.TryCreate(url, UriKind.Absolute, out var u) && u.IsFile) html = File.ReadAllText(u.LocalPath);
            else using (var wc = new WebClient()) { wc.Encoding = System.Text.Encoding.UTF8; html = wc.DownloadString(url); }
            return ConvertHtml(html, doc, options);
        }

        public static HtmlToPdfResult ConvertHtml(string html, PdfDocument doc, HtmlToPdfOptions options = null)
        {
            doc.AddPdf(Layout(HtmlText(html ?? ""), options ?? Options));
            return new HtmlToPdfResult();
        }


        internal static string HtmlText(string html)
        {
            var s = Regex.Replace(html, @"<(script|style|head)\b[^>]*>.*?</\1\s*>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"<!--.*?-->", "", RegexOptions.Singleline);
            s = Regex.Replace(s, @"\s+", " ");
            s = Regex.Replace(s, @"<\s*(br|/p|/div|/tr|/h\d|/li|/table|/pre|/title|/svg)\b[^>]*>", "\n", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"<\s*(td|th)\b[^>]*>", "\t", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"<[^>]*>", "");
            s = WebUtility.HtmlDecode(s);
            var lines = s.Split('\n').Select(l => l.Trim()).ToList();
            while (lines.Count > 0 && lines[0].Length == 0) lines.RemoveAt(0);
            return string.Join("\n", lines);
        }

        internal static byte[] Layout(string text, HtmlToPdfOptions o)
        {
            StubSupport.SystemFontResolver.Install();
            double pw = (o.PageSize.Width > 0 ? o.PageSize.Width : 8.5) * 72, ph = (o.PageSize.Height > 0 ? o.PageSize.Height : 11) * 72;
            var area = o.OutputArea.Width > 0 && o.OutputArea.Height > 0 ? o.OutputArea : new RectangleF(0.5f, 0.5f, (float)(pw / 72 - 1), (float)(ph / 72 - 1));
            double ax = area.X * 72, ay = area.Y * 72, aw = area.Width * 72, ah = area.Height * 72;
            double zoom = o.ZoomLevel > 0 ? o.ZoomLevel : 1;
            // ZoomLevel only scales this fixed 12-point Times New Roman (1.5 gives 18-point
            // lines). The page's own fonts, styles and images never reach the PDF.
            var font = new XFont("Times New Roman", 12 * zoom, XFontStyleEx.Regular);
            var measure = XGraphics.CreateMeasureContext(new XSize(5000, 5000), XGraphicsUnit.Point, XPageDirection.Downwards);
            var lines = new List<string>();
            foreach (var para in text.Split('\n'))
            {
                string line = "";
                foreach (var word in para.Replace("\t", "    ").Split(' '))
                {
                    var cand = line.Length == 0 ? word : line + " " + word;
                    if (line.Length > 0 && measure.MeasureString(cand, font).Width > aw) { lines.Add(line); line = word; }
                    else line = cand;
                }
                lines.Add(line);
            }
            double lh = font.GetHeight();
            int perPage = Math.Max(1, (int)(ah / lh));
            var pdf = new PdfSharp.Pdf.PdfDocument();
            for (int start = 0; start < lines.Count || start == 0; start += perPage)
            {
                var page = pdf.AddPage();
                page.Width = XUnit.FromPoint(pw); page.Height = XUnit.FromPoint(ph);
                using (var g = XGraphics.FromPdfPage(page))
                {
                    double y = ay + lh * 0.8;
                    foreach (var l in lines.Skip(start).Take(perPage)) { g.DrawString(l, font, XBrushes.Black, ax, y); y += lh; }
                }
                if (lines.Count == 0) break;
            }
            var ms = new MemoryStream();
            pdf.Save(ms, false);
            return ms.ToArray();
        }
    }
}

// Part of the Aspose.Cells replacement (written from the engine's callers, not from the maker's code): the
// page layout of a worksheet's used range (column widths, row heights by lines, zoom or fit-to-pages, headings,
// gridlines, paper size and orientation; pages down, then over) drawn with PDFsharp 6.2.4; and the plain writers
// of the values as XLSX (inline strings), ODS and CSV.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Text;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace Aspose.Cells
{
    internal static class Writers
    {
        const double FontSize = 10, RowH = 13.5, DefaultColW = 48, HeadW = 28;
        static XFont _font;
        static XFont Font => _font ?? (_font = new XFont("Arial", FontSize, XFontStyleEx.Regular));
        static readonly XGraphics Measure = XGraphics.CreateMeasureContext(new XSize(5000, 5000), XGraphicsUnit.Point, XPageDirection.Downwards);

        public static double TextWidth(string s)
        {
            StubSupport.SystemFontResolver.Install();
            return (s ?? "").Split('\n').Max(l => Measure.MeasureString(l, Font).Width);
        }

        public static SaveFormat FormatOf(string ext)
        {
            switch ((ext ?? "").ToLowerInvariant())
            {
                case ".csv": return SaveFormat.Csv;
                case ".txt": case ".tsv": return SaveFormat.TabDelimited;
                case ".ods": return SaveFormat.Ods;
                case ".pdf": return SaveFormat.Pdf;
                default: return SaveFormat.Xlsx;
            }
        }

        internal class Page
        {
            public Worksheet Sheet; public int R0, R1, C0, C1; public double Scale, W, H;
        }

        static double ColW(Worksheet ws, int c) => ws.Cells.ColumnWidths.TryGetValue(c, out var w) ? w : DefaultColW;
        static double RowHt(Worksheet ws, int r, int c0, int c1)
        {
            int lines = 1;
            for (int c = c0; c <= c1; c++) { var cell = ws.Cells.GetCell(r, c); if (cell != null) lines = Math.Max(lines, cell.StringValue.Split('\n').Length); }
            return RowH + (lines - 1) * (RowH - 1.5);
        }

        /// <summary>The pages of the sheet's used range (none for an empty sheet).</summary>
        public static List<Page> Pages(Worksheet ws)
        {
            var pages = new List<Page>();
            int maxR = ws.Cells.MaxDataRow, maxC = ws.Cells.MaxDataColumn;
            if (maxR < 0 || maxC < 0) return pages;
            var ps = ws.PageSetup;
            var (pw, ph) = ps.SizePt();
            // The margin is a fixed half inch on each side, since this PageSetup has no margin
            // properties; headers, footers and print titles are not laid out, unlike Aspose.Cells.
            double aw = pw - 2 * ps.Margin - (ps.PrintHeadings ? HeadW : 0), ah = ph - 2 * ps.Margin - (ps.PrintHeadings ? RowH : 0);
            var colW = Enumerable.Range(0, maxC + 1).Select(c => ColW(ws, c)).ToArray();
            var rowH = Enumerable.Range(0, maxR + 1).Select(r => RowHt(ws, r, 0, maxC)).ToArray();
            double scale = Math.Max(0.1, ps.Zoom / 100.0);
            if (ps.FitToPages)
            {
                scale = 1;
                if (ps.FitToPagesWide > 0) scale = Math.Min(scale, ps.FitToPagesWide * aw / colW.Sum());
                if (ps.FitToPagesTall > 0) scale = Math.Min(scale, ps.FitToPagesTall * ah / rowH.Sum());
                scale = Math.Max(0.1, scale);
            }
            var colGroups = Groups(colW, aw / scale);
            var rowGroups = Groups(rowH, ah / scale);
            foreach (var (c0, c1) in colGroups)
                foreach (var (r0, r1) in rowGroups)
                {
                    bool any = false;
                    for (int r = r0; r <= r1 && !any; r++) for (int c = c0; c <= c1 && !any; c++) any = ws.Cells.GetCell(r, c) != null;
                    if (any) pages.Add(new Page { Sheet = ws, R0 = r0, R1 = r1, C0 = c0, C1 = c1, Scale = scale, W = pw, H = ph });
                }
            return pages;
        }

        static List<(int, int)> Groups(double[] sizes, double room)
        {
            var list = new List<(int, int)>();
            int start = 0; double used = 0;
            for (int i = 0; i < sizes.Length; i++)
            {
                if (used + sizes[i] > room && i > start) { list.Add((start, i - 1)); start = i; used = 0; }
                used += sizes[i];
            }
            list.Add((start, sizes.Length - 1));
            return list;
        }

        static string ColName(int c) { var s = ""; c++; while (c > 0) { int m = (c - 1) % 26; s = (char)('A' + m) + s; c = (c - 1) / 26; } return s; }

        /// <summary>The sheets' pages pageIndex.. (pageCount of them) as a PDF; one empty page where there are none.</summary>
        public static byte[] Pdf(IEnumerable<Worksheet> sheets, int pageIndex, int pageCount, PdfSaveOptions o)
        {
            StubSupport.SystemFontResolver.Install();
            var pages = sheets.SelectMany(Pages).Skip(Math.Max(0, pageIndex)).Take(pageCount < 0 ? 0 : pageCount).ToList();
            var pdf = new PdfDocument();
            if (pages.Count == 0) { var e = pdf.AddPage(); e.Width = XUnit.FromPoint(595); e.Height = XUnit.FromPoint(842); }
            foreach (var pg in pages)
            {
                var page = pdf.AddPage();
                page.Width = XUnit.FromPoint(pg.W); page.Height = XUnit.FromPoint(pg.H);
                using (var g = XGraphics.FromPdfPage(page)) Draw(g, pg);
            }
            if (o != null && (o.Compliance == Rendering.PdfCompliance.PdfA1a || o.Compliance == Rendering.PdfCompliance.PdfA1b)) pdf.SetPdfA();
            var ms = new MemoryStream();
            pdf.Save(ms, false);
            return ms.ToArray();
        }

        /// <summary>
        /// Every cell is drawn in black regular 10-point Arial and clipped to its cell, with
        /// numbers and dates right-aligned and all else left-aligned; cell fonts, colors, borders
        /// and merges are not drawn, unlike Aspose.Cells, as this stub keeps no styles.
        /// </summary>
        static void Draw(XGraphics g, Page pg)
        {
            var ws = pg.Sheet; var ps = ws.PageSetup;
            g.TranslateTransform(ps.Margin, ps.Margin);
            g.ScaleTransform(pg.Scale);
            var pen = new XPen(XColors.Gray, 0.5);
            double hx = ps.PrintHeadings ? HeadW : 0, hy = ps.PrintHeadings ? RowH : 0;
            var heights = Enumerable.Range(pg.R0, pg.R1 - pg.R0 + 1).Select(r => RowHt(ws, r, pg.C0, pg.C1)).ToArray();
            var widths = Enumerable.Range(pg.C0, pg.C1 - pg.C0 + 1).Select(c => ColW(ws, c)).ToArray();
            if (ps.PrintHeadings)
            {
                double x = hx;
                for (int i = 0; i < widths.Length; i++) { g.DrawRectangle(pen, XBrushes.LightGray, x, 0, widths[i], RowH); g.DrawString(ColName(pg.C0 + i), Font, XBrushes.Black, new XRect(x, 0, widths[i], RowH), XStringFormats.Center); x += widths[i]; }
                double y0 = hy;
                for (int i = 0; i < heights.Length; i++) { g.DrawRectangle(pen, XBrushes.LightGray, 0, y0, HeadW, heights[i]); g.DrawString((pg.R0 + i + 1).ToString(), Font, XBrushes.Black, new XRect(0, y0, HeadW, heights[i]), XStringFormats.Center); y0 += heights[i]; }
            }
            double y = hy;
            for (int ri = 0; ri < heights.Length; ri++)
            {
                double x = hx;
                for (int ci = 0; ci < widths.Length; ci++)
                {
                    var rect = new XRect(x, y, widths[ci], heights[ri]);
                    if (ps.PrintGridlines) g.DrawRectangle(pen, rect);
                    var cell = ws.Cells.GetCell(pg.R0 + ri, pg.C0 + ci);
                    if (cell != null)
                    {
                        g.Save();
                        g.IntersectClip(rect);
                        bool number = cell.Value is double || cell.Value is DateTime;
                        double ly = y + 1.5;
                        foreach (var line in cell.StringValue.Split('\n'))
                        {
                            var lr = new XRect(x + 2, ly, widths[ci] - 4, RowH - 1.5);
                            g.DrawString(line, Font, XBrushes.Black, lr, number ? XStringFormats.CenterRight : XStringFormats.CenterLeft);
                            ly += RowH - 1.5;
                        }
                        g.Restore();
                    }
                    x += widths[ci];
                }
                y += heights[ri];
            }
        }

        public static void Write(Workbook wb, Stream s, SaveOptions o)
        {
            switch (o.SaveFormat)
            {
                case SaveFormat.Pdf:
                    var po = o as PdfSaveOptions;
                    var b = Pdf(wb.Worksheets.Where(w => w.VisibilityType == VisibilityType.Visible), po?.PageIndex ?? 0, po?.PageCount ?? int.MaxValue, po);
                    s.Write(b, 0, b.Length); break;
                case SaveFormat.Csv: case SaveFormat.TabDelimited: Csv(wb, s, o.SaveFormat == SaveFormat.Csv ? ',' : '\t'); break;
                case SaveFormat.Ods: Ods(wb, s); break;
                // Xls, Xlsm and Auto all reach this branch and are written as plain XLSX, without
                // the Excel 97-2003 binary format that Aspose.Cells writes for Xls.
                default: Xlsx(wb, s); break;
            }
        }

        static string Text(Cell c) => c.Value is double d ? d.ToString(CultureInfo.InvariantCulture) : c.StringValue;

        static void Csv(Workbook wb, Stream s, char sep)
        {
            var ws = wb.Worksheets[wb.Worksheets.ActiveSheetIndex];
            var w = new StreamWriter(s, new UTF8Encoding(true));
            for (int r = 0; r <= ws.Cells.MaxDataRow; r++)
            {
                var fields = Enumerable.Range(0, ws.Cells.MaxDataColumn + 1).Select(c => ws.Cells.GetCell(r, c)).Select(c => c == null ? "" : Text(c))
                    .Select(t => t.IndexOfAny(new[] { sep, '"', '\n', '\r' }) >= 0 ? "\"" + t.Replace("\"", "\"\"") + "\"" : t);
                w.Write(string.Join(sep.ToString(), fields) + "\r\n");
            }
            w.Flush();
        }

        static void Put(ZipArchive z, string name, string text, CompressionLevel level = CompressionLevel.Optimal)
        {
            using (var w = new StreamWriter(z.CreateEntry(name, level).Open(), new UTF8Encoding(false))) w.Write(text);
        }

        static void Xlsx(Workbook wb, Stream s)
        {
            using (var z = new ZipArchive(s, ZipArchiveMode.Create, true))
            {
                var sheets = wb.Worksheets.ToList();
                Put(z, "[Content_Types].xml", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>" +
                    string.Concat(sheets.Select((w, i) => "<Override PartName=\"/xl/worksheets/sheet" + (i + 1) + ".xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>")) + "</Types>");
                Put(z, "_rels/.rels", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
                Put(z, "xl/_rels/workbook.xml.rels", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
                    string.Concat(sheets.Select((w, i) => "<Relationship Id=\"rId" + (i + 1) + "\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet" + (i + 1) + ".xml\"/>")) + "</Relationships>");
                Put(z, "xl/workbook.xml", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><bookViews><workbookView activeTab=\"" + wb.Worksheets.ActiveSheetIndex + "\"/></bookViews><sheets>" +
                    string.Concat(sheets.Select((w, i) => "<sheet name=\"" + SecurityElement.Escape(w.Name) + "\" sheetId=\"" + (i + 1) + "\"" + (w.VisibilityType == VisibilityType.Hidden ? " state=\"hidden\"" : w.VisibilityType == VisibilityType.VeryHidden ? " state=\"veryHidden\"" : "") + " r:id=\"rId" + (i + 1) + "\"/>")) + "</sheets></workbook>");
                for (int i = 0; i < sheets.Count; i++)
                {
                    var ws = sheets[i];
                    var sb = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\">");
                    sb.Append("<sheetViews><sheetView workbookViewId=\"0\"" + (ws.IsSelected ? " tabSelected=\"1\"" : "") + "/></sheetViews>");
                    if (ws.Cells.ColumnWidths.Count > 0) sb.Append("<cols>" + string.Concat(ws.Cells.ColumnWidths.OrderBy(k => k.Key).Select(k => "<col min=\"" + (k.Key + 1) + "\" max=\"" + (k.Key + 1) + "\" width=\"" + (k.Value / 5.6).ToString("0.##", CultureInfo.InvariantCulture) + "\" customWidth=\"1\"/>")) + "</cols>");
                    sb.Append("<sheetData>");
                    foreach (var row in ws.Cells.GroupBy(c => c.Row).OrderBy(g => g.Key))
                    {
                        sb.Append("<row r=\"" + (row.Key + 1) + "\">");
                        foreach (var c in row.OrderBy(c => c.Column))
                        {
                            string r = ColName(c.Column) + (c.Row + 1);
                            if (c.Value is double d) sb.Append("<c r=\"" + r + "\"><v>" + d.ToString("R", CultureInfo.InvariantCulture) + "</v></c>");
                            else if (c.Value is bool bo) sb.Append("<c r=\"" + r + "\" t=\"b\"><v>" + (bo ? 1 : 0) + "</v></c>");
                            else sb.Append("<c r=\"" + r + "\" t=\"inlineStr\"><is><t xml:space=\"preserve\">" + SecurityElement.Escape(c.StringValue) + "</t></is></c>");
                        }
                        sb.Append("</row>");
                    }
                    sb.Append("</sheetData></worksheet>");
                    Put(z, "xl/worksheets/sheet" + (i + 1) + ".xml", sb.ToString());
                }
            }
        }

        static void Ods(Workbook wb, Stream s)
        {
            using (var z = new ZipArchive(s, ZipArchiveMode.Create, true))
            {
                Put(z, "mimetype", "application/vnd.oasis.opendocument.spreadsheet", CompressionLevel.NoCompression);
                Put(z, "META-INF/manifest.xml", "<?xml version=\"1.0\" encoding=\"UTF-8\"?><manifest:manifest xmlns:manifest=\"urn:oasis:names:tc:opendocument:xmlns:manifest:1.0\" manifest:version=\"1.2\"><manifest:file-entry manifest:full-path=\"/\" manifest:media-type=\"application/vnd.oasis.opendocument.spreadsheet\"/><manifest:file-entry manifest:full-path=\"content.xml\" manifest:media-type=\"text/xml\"/></manifest:manifest>");
                var sb = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?><office:document-content xmlns:office=\"urn:oasis:names:tc:opendocument:xmlns:office:1.0\" xmlns:table=\"urn:oasis:names:tc:opendocument:xmlns:table:1.0\" xmlns:text=\"urn:oasis:names:tc:opendocument:xmlns:text:1.0\" office:version=\"1.2\"><office:body><office:spreadsheet>");
                foreach (var ws in wb.Worksheets)
                {
                    sb.Append("<table:table table:name=\"" + SecurityElement.Escape(ws.Name) + "\">");
                    for (int r = 0; r <= ws.Cells.MaxDataRow; r++)
                    {
                        sb.Append("<table:table-row>");
                        for (int c = 0; c <= ws.Cells.MaxDataColumn; c++)
                        {
                            var cell = ws.Cells.GetCell(r, c);
                            if (cell == null) sb.Append("<table:table-cell/>");
                            else if (cell.Value is double d) sb.Append("<table:table-cell office:value-type=\"float\" office:value=\"" + d.ToString("R", CultureInfo.InvariantCulture) + "\"><text:p>" + d.ToString(CultureInfo.InvariantCulture) + "</text:p></table:table-cell>");
                            else sb.Append("<table:table-cell office:value-type=\"string\"><text:p>" + SecurityElement.Escape(cell.StringValue) + "</text:p></table:table-cell>");
                        }
                        sb.Append("</table:table-row>");
                    }
                    sb.Append("</table:table>");
                }
                Put(z, "content.xml", sb.Append("</office:spreadsheet></office:body></office:document-content>").ToString());
            }
        }
    }
}

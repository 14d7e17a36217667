// Part of the Aspose.Cells replacement (written from the engine's callers, not from the maker's code): reads
// workbooks into worksheets of cell values. XLSX/XLSM (SpreadsheetML: shared and inline strings, numbers,
// booleans, dates by number format, sheet names, hidden sheets, active and selected sheets, column widths),
// ODS (tables, repeated cells and rows), CSV/TXT (the given separator, quoted fields). An encrypted (OLE)
// package gives CellsException IncorrectPassword; binary XLS and other formats give CellsException FileFormat.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Aspose.Cells
{
    internal static class Readers
    {
        static readonly XNamespace S = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

        public static void Read(Workbook wb, byte[] data, string ext, LoadOptions options)
        {
            ext = (ext ?? "").ToLowerInvariant();
            bool zip = data.Length > 4 && data[0] == 'P' && data[1] == 'K';
            bool ole = data.Length > 8 && data[0] == 0xD0 && data[1] == 0xCF && data[2] == 0x11 && data[3] == 0xE0;
            try
            {
                if (zip)
                {
                    using (var z = new ZipArchive(new MemoryStream(data)))
                    {
                        if (z.GetEntry("xl/workbook.xml") != null) { ReadXlsx(wb, z); return; }
                        if (z.GetEntry("content.xml") != null) { ReadOds(wb, z); return; }
                    }
                    throw new CellsException(ExceptionType.FileFormat, "Unsupported file format.");
                }
                if (ole)
                {
                    // Aspose.Cells opens an encrypted workbook when the load options carry its
                    // password. This stub never decrypts and throws IncorrectPassword for any
                    // encrypted package, whatever password is given.
                    if (Encoding.Unicode.GetString(data).Contains("EncryptedPackage")) throw new CellsException(ExceptionType.IncorrectPassword, "Invalid password.");
                    // Aspose.Cells reads binary XLS workbooks, but this stub throws FileFormat for
                    // every unencrypted OLE file.
                    throw new CellsException(ExceptionType.FileFormat, "Binary Excel (BIFF) workbooks are not read by this replacement.");
                }
                char sep = (options as TxtLoadOptions)?.Separator ?? (ext == ".tsv" || ext == ".tab" ? '\t' : ',');
                ReadCsv(wb, Decode(data), sep);
            }
            catch (InvalidDataException e) { throw new CellsException(ExceptionType.FileFormat, e.Message); }
            catch (System.Xml.XmlException e) { throw new CellsException(ExceptionType.FileFormat, e.Message); }
        }

        static string Decode(byte[] data)
        {
            if (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF) return Encoding.UTF8.GetString(data, 3, data.Length - 3);
            if (data.Length >= 2 && data[0] == 0xFF && data[1] == 0xFE) return Encoding.Unicode.GetString(data, 2, data.Length - 2);
            try { return new UTF8Encoding(false, true).GetString(data); }
            catch (DecoderFallbackException) { return Encoding.Default.GetString(data); }
        }

        static object Typed(string s)
        {
            bool leadingZero = s.Length > 1 && s[0] == '0' && s[1] != '.';
            if (!leadingZero && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return d;
            return s;
        }

        static void ReadCsv(Workbook wb, string text, char sep)
        {
            var ws = new Worksheet(wb, "Sheet1") { IsSelected = true };
            wb.Worksheets.List.Add(ws);
            int row = 0, col = 0, i = 0;
            var field = new StringBuilder();
            bool quoted = false, any = false;
            void EndField() { ws.Cells.Put(row, col, Typed(field.ToString())); field.Clear(); col++; any = true; }
            while (i < text.Length)
            {
                char c = text[i];
                if (quoted)
                {
                    if (c == '"') { if (i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; } else quoted = false; }
                    else field.Append(c);
                }
                else if (c == '"' && field.Length == 0) quoted = true;
                else if (c == sep) EndField();
                else if (c == '\r' || c == '\n') { EndField(); if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++; row++; col = 0; any = false; }
                else field.Append(c);
                i++;
            }
            if (field.Length > 0 || any) EndField();
        }

        static XDocument Xml(ZipArchive z, string name)
        {
            var e = z.GetEntry(name);
            if (e == null) return null;
            using (var s = e.Open()) return XDocument.Load(s);
        }

        static (int r, int c) Ref(string a1)
        {
            var m = Regex.Match(a1 ?? "", @"^([A-Z]+)(\d+)$");
            int c = 0; foreach (var ch in m.Groups[1].Value) c = c * 26 + (ch - 'A' + 1);
            return (int.Parse(m.Groups[2].Value) - 1, c - 1);
        }

        static void ReadXlsx(Workbook wb, ZipArchive z)
        {
            var book = Xml(z, "xl/workbook.xml");
            var rels = Xml(z, "xl/_rels/workbook.xml.rels").Root.Elements().ToDictionary(e => (string)e.Attribute("Id"), e => (string)e.Attribute("Target"));
            var shared = Xml(z, "xl/sharedStrings.xml")?.Root.Elements(S + "si").Select(si => string.Concat(si.Descendants(S + "t").Select(t => t.Value))).ToList() ?? new List<string>();
            var styles = Xml(z, "xl/styles.xml");
            var dateStyles = new HashSet<int>();
            if (styles != null)
            {
                var custom = styles.Root.Element(S + "numFmts")?.Elements(S + "numFmt").ToDictionary(e => (int)e.Attribute("numFmtId"), e => (string)e.Attribute("formatCode")) ?? new Dictionary<int, string>();
                int idx = 0;
                foreach (var xf in styles.Root.Element(S + "cellXfs")?.Elements(S + "xf") ?? Enumerable.Empty<XElement>())
                {
                    int id = (int?)xf.Attribute("numFmtId") ?? 0;
                    if (id >= 14 && id <= 22 || id >= 45 && id <= 47 || custom.TryGetValue(id, out var f) && Regex.IsMatch(Regex.Replace(f, "\"[^\"]*\"|\\[[^\\]]*\\]", ""), "[dmyhs]", RegexOptions.IgnoreCase)) dateStyles.Add(idx);
                    idx++;
                }
            }
            int activeTab = (int?)book.Root.Element(S + "bookViews")?.Element(S + "workbookView")?.Attribute("activeTab") ?? 0;
            foreach (var sh in book.Root.Element(S + "sheets").Elements(S + "sheet"))
            {
                var ws = new Worksheet(wb, (string)sh.Attribute("name"));
                string state = (string)sh.Attribute("state");
                ws.VisibilityType = state == "hidden" ? VisibilityType.Hidden : state == "veryHidden" ? VisibilityType.VeryHidden : VisibilityType.Visible;
                wb.Worksheets.List.Add(ws);
                var target = rels[(string)sh.Attribute(R + "id")];
                var xml = Xml(z, target.StartsWith("/") ? target.TrimStart('/') : "xl/" + target);
                if (xml == null) continue;
                ws.IsSelected = (string)xml.Root.Element(S + "sheetViews")?.Element(S + "sheetView")?.Attribute("tabSelected") == "1";
                foreach (var col in xml.Root.Element(S + "cols")?.Elements(S + "col") ?? Enumerable.Empty<XElement>())
                {
                    double w = double.Parse((string)col.Attribute("width") ?? "8.43", CultureInfo.InvariantCulture) * 5.6;
                    for (int c = (int)col.Attribute("min") - 1; c <= Math.Min((int)col.Attribute("max") - 1, 16383) && c < 1024; c++) ws.Cells.ColumnWidths[c] = w;
                }
                int rowIndex = 0;
                foreach (var row in xml.Root.Element(S + "sheetData")?.Elements(S + "row") ?? Enumerable.Empty<XElement>())
                {
                    rowIndex = (int?)row.Attribute("r") - 1 ?? rowIndex;
                    int colIndex = 0;
                    foreach (var c in row.Elements(S + "c"))
                    {
                        (int r, int c) rc = (string)c.Attribute("r") != null ? Ref((string)c.Attribute("r")) : (rowIndex, colIndex);
                        colIndex = rc.c + 1;
                        string t = (string)c.Attribute("t"), v = (string)c.Element(S + "v");
                        object val;
                        switch (t)
                        {
                            case "s": val = v != null && int.TryParse(v, out var si) && si < shared.Count ? shared[si] : ""; break;
                            case "inlineStr": val = string.Concat(c.Descendants(S + "t").Select(x => x.Value)); break;
                            case "b": val = v == "1"; break;
                            case "str": case "e": val = v; break;
                            default:
                                if (v == null) { val = null; break; }
                                double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var d);
                                val = dateStyles.Contains((int?)c.Attribute("s") ?? -1) && d > 0 && d < 2958466 ? (object)DateTime.FromOADate(d) : d;
                                break;
                        }
                        ws.Cells.Put(rc.r, rc.c, val);
                    }
                    rowIndex++;
                }
            }
            wb.Worksheets.ActiveSheetIndex = Math.Min(activeTab, Math.Max(0, wb.Worksheets.Count - 1));
            if (!wb.Worksheets.Any(w => w.IsSelected) && wb.Worksheets.Count > 0) wb.Worksheets[wb.Worksheets.ActiveSheetIndex].IsSelected = true;
        }

        static void ReadOds(Workbook wb, ZipArchive z)
        {
            XNamespace T = "urn:oasis:names:tc:opendocument:xmlns:table:1.0", TX = "urn:oasis:names:tc:opendocument:xmlns:text:1.0", O = "urn:oasis:names:tc:opendocument:xmlns:office:1.0";
            var xml = Xml(z, "content.xml");
            foreach (var table in xml.Descendants(T + "table"))
            {
                var ws = new Worksheet(wb, (string)table.Attribute(T + "name"));
                wb.Worksheets.List.Add(ws);
                int r = 0;
                foreach (var row in table.Descendants(T + "table-row"))
                {
                    int rrep = Math.Min((int?)row.Attribute(T + "number-rows-repeated") ?? 1, 1000);
                    var cells = new List<(int c, object v)>();
                    int c = 0;
                    foreach (var cell in row.Elements().Where(e => e.Name == T + "table-cell" || e.Name == T + "covered-table-cell"))
                    {
                        int crep = Math.Min((int?)cell.Attribute(T + "number-columns-repeated") ?? 1, 1024);
                        string type = (string)cell.Attribute(O + "value-type");
                        object v = null;
                        if (type == "float" || type == "percentage" || type == "currency") v = double.Parse((string)cell.Attribute(O + "value"), CultureInfo.InvariantCulture);
                        else if (type == "boolean") v = (string)cell.Attribute(O + "boolean-value") == "true";
                        else if (type == "date" && DateTime.TryParse((string)cell.Attribute(O + "date-value"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt)) v = dt;
                        else { var text = string.Join("\n", cell.Elements(TX + "p").Select(p => p.Value)); if (text.Length > 0) v = text; }
                        if (v != null) for (int k = 0; k < crep; k++) cells.Add((c + k, v));
                        c += crep;
                    }
                    if (cells.Count > 0) for (int k = 0; k < rrep; k++) foreach (var (cc, v) in cells) ws.Cells.Put(r + k, cc, v);
                    r += rrep;
                }
            }
            if (wb.Worksheets.Count > 0) wb.Worksheets[0].IsSelected = true;
        }
    }
}

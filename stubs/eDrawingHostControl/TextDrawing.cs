// Part of the stand-ins for the absent CAD viewers (stubs/eDrawingHostControl and stubs/Inventor, which both compile
// this file). A "drawing" here is a plain text file: its sheets are separated by form feeds ('\f'), and a sheet is as
// large as its text in 10-point Courier cells (6 pt per column, 12 pt per line). Sheets print through
// System.Drawing.Printing.PrintDocument to a named printer (one print job per call), or are written as a plain PDF.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Text;

namespace CadStandIn
{
    internal sealed class TextDrawing
    {
        const float CellWidth = 6f, CellHeight = 12f, FontSize = 10f;

        /// <summary>The sheets, each as its lines of text; sheet 1 is Sheets[0].</summary>
        public readonly List<string[]> Sheets = new List<string[]>();
        public readonly string Path;

        TextDrawing(string path) { Path = path; }

        /// <summary>Reads the file; throws when it is missing or unreadable, or holds no text at all.</summary>
        public static TextDrawing Load(string path)
        {
            string text = File.ReadAllText(path);
            if (text.Trim('\f', '\r', '\n', ' ', '\t').Length == 0)
                throw new InvalidDataException("The drawing '" + path + "' is empty.");
            TextDrawing drawing = new TextDrawing(path);
            foreach (string sheet in text.TrimEnd('\f').Split('\f'))
                drawing.Sheets.Add(sheet.Replace("\r\n", "\n").TrimEnd('\n').Split('\n'));
            return drawing;
        }

        /// <summary>Width of sheet n (1-based) in points.</summary>
        public double SheetWidth(int n)
        {
            int columns = 1;
            foreach (string line in Sheets[n - 1]) columns = Math.Max(columns, line.Length);
            return columns * CellWidth;
        }

        /// <summary>Height of sheet n (1-based) in points.</summary>
        public double SheetHeight(int n) { return Math.Max(1, Sheets[n - 1].Length) * CellHeight; }

        /// <summary>
        /// Sends sheets first..last (1-based, inclusive) as one job to the printer. fit scales each sheet into the printable
        /// area, otherwise it prints at full size from the top-left margin. paperKind 0 keeps the printer's paper.
        /// Throws when the printer is unknown or the range lies outside the drawing.
        /// </summary>
        public void Print(string printer, string jobName, int first, int last, int copies, bool landscape, bool color, bool fit, int paperKind)
        {
            CheckRange(first, ref last);
            using (PrintDocument doc = new PrintDocument())
            {
                doc.PrinterSettings.PrinterName = printer;
                if (!doc.PrinterSettings.IsValid)
                    throw new InvalidPrinterException(doc.PrinterSettings);
                doc.DocumentName = jobName;
                doc.PrinterSettings.Copies = (short)Math.Max(1, copies);
                doc.PrinterSettings.PrintRange = PrintRange.SomePages;
                doc.PrinterSettings.FromPage = first;
                doc.PrinterSettings.ToPage = last;
                doc.DefaultPageSettings.Landscape = landscape;
                doc.DefaultPageSettings.Color = color;
                foreach (PaperSize size in doc.PrinterSettings.PaperSizes)
                    if (paperKind != 0 && (int)size.Kind == paperKind) { doc.DefaultPageSettings.PaperSize = size; break; }
                int sheet = first;
                doc.PrintPage += (sender, e) =>
                {
                    DrawSheet(e.Graphics, sheet, e.MarginBounds, color, fit);
                    sheet++;
                    e.HasMorePages = sheet <= last;
                };
                doc.Print();
            }
        }

        void DrawSheet(Graphics g, int n, Rectangle margins, bool color, bool fit)
        {
            // The sheet is measured in points; the margin bounds come in 1/100 inch.
            g.PageUnit = GraphicsUnit.Point;
            RectangleF area = new RectangleF(margins.Left * 0.72f, margins.Top * 0.72f, margins.Width * 0.72f, margins.Height * 0.72f);
            float scale = 1;
            if (fit)
                scale = (float)Math.Min(area.Width / SheetWidth(n), area.Height / SheetHeight(n));
            // The machine's monospace face need not be 6 pt a column at 10 pt: its size is set so that a column is.
            float column;
            using (Font probe = new Font(FontFamily.GenericMonospace, FontSize, GraphicsUnit.Point))
                column = g.MeasureString(new string('0', 10), probe, PointF.Empty, StringFormat.GenericTypographic).Width / 10;
            using (Font font = new Font(FontFamily.GenericMonospace, FontSize * scale * CellWidth / column, GraphicsUnit.Point))
            using (Pen frame = new Pen(color ? Color.Blue : Color.Black, 0.5f))
            {
                g.DrawRectangle(frame, area.Left, area.Top, (float)SheetWidth(n) * scale, (float)SheetHeight(n) * scale);
                string[] lines = Sheets[n - 1];
                for (int i = 0; i < lines.Length; i++)
                    g.DrawString(lines[i], font, Brushes.Black, area.Left, area.Top + i * CellHeight * scale, StringFormat.GenericTypographic);
            }
        }

        /// <summary>
        /// Writes sheets first..last as a PDF with one page per sheet, pageWidth x pageHeight points each (swapped for
        /// landscape), the text in Courier; fit scales each sheet onto the page. Nothing is written when it throws.
        /// </summary>
        public void WritePdf(string file, int first, int last, double pageWidth, double pageHeight, bool landscape, bool fit)
        {
            CheckRange(first, ref last);
            if (landscape != pageWidth > pageHeight) { double t = pageWidth; pageWidth = pageHeight; pageHeight = t; }
            const double margin = 36;
            List<string> objects = new List<string>();
            objects.Add("<< /Type /Catalog /Pages 2 0 R >>");
            objects.Add(null); // the page tree, once the pages are known
            objects.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Courier /Encoding /WinAnsiEncoding >>");
            List<int> pages = new List<int>();
            for (int n = first; n <= last; n++)
            {
                double scale = 1;
                if (fit)
                    scale = Math.Min((pageWidth - 2 * margin) / SheetWidth(n), (pageHeight - 2 * margin) / SheetHeight(n));
                StringBuilder content = new StringBuilder();
                content.AppendFormat(CultureInfo.InvariantCulture, "{0:0.###} 0 0 {0:0.###} {1:0.###} {2:0.###} cm\n", scale, margin, pageHeight - margin);
                content.AppendFormat(CultureInfo.InvariantCulture, "0 {0:0.###} {1:0.###} {2:0.###} re S\n", -SheetHeight(n), SheetWidth(n), SheetHeight(n));
                content.AppendFormat(CultureInfo.InvariantCulture, "BT /F1 {0:0.###} Tf {1:0.###} TL 0 {2:0.###} Td\n", FontSize, CellHeight, -FontSize);
                foreach (string line in Sheets[n - 1])
                    content.Append('(').Append(PdfString(line)).Append(") Tj T*\n");
                content.Append("ET\n");
                objects.Add("<< /Length " + Encoding.ASCII.GetByteCount(content.ToString()) + " >>\nstream\n" + content + "endstream");
                objects.Add(string.Format(CultureInfo.InvariantCulture,
                    "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {0:0.###} {1:0.###}] /Resources << /Font << /F1 3 0 R >> >> /Contents {2} 0 R >>",
                    pageWidth, pageHeight, objects.Count));
                pages.Add(objects.Count);
            }
            objects[1] = "<< /Type /Pages /Kids [" + string.Join(" ", pages.ConvertAll(p => p + " 0 R")) + "] /Count " + pages.Count + " >>";

            StringBuilder pdf = new StringBuilder("%PDF-1.4\n");
            List<int> offsets = new List<int>();
            for (int i = 0; i < objects.Count; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append("xref\n0 ").Append(objects.Count + 1).Append("\n0000000000 65535 f \n");
            foreach (int offset in offsets)
                pdf.Append(offset.ToString("D10")).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(objects.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            File.WriteAllBytes(file, Encoding.ASCII.GetBytes(pdf.ToString()));
        }

        static string PdfString(string s)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in s)
            {
                if (c == '(' || c == ')' || c == '\\') sb.Append('\\').Append(c);
                else if (c < ' ' || c > '~') sb.Append('?');
                else sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>A range that runs past the last sheet ends there; one that starts outside the drawing throws.</summary>
        void CheckRange(int first, ref int last)
        {
            last = Math.Min(last, Sheets.Count);
            if (first < 1 || last < first)
                throw new ArgumentOutOfRangeException("first", "Sheets " + first + "-" + last + " are not in the drawing, which has " + Sheets.Count + ".");
        }
    }
}

// Part of the Aspose.Words replacement (written from the engine's callers, not from the maker's code): a
// simple page layout of the node tree drawn with PDFsharp 6.2.4. Paragraphs are wrapped word by word with their
// runs' fonts, alignment and indents; tables get equal columns, cell text wrapped, borders where the table has
// them; images are scaled into the text width; page breaks and sections start new pages with the section's
// page size and margins. Not Word's layout: page counts follow this layout.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Aspose.Words.Drawing;
using Aspose.Words.Tables;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace Aspose.Words
{
    internal class Layouter
    {
        class Page { public double W, H; public readonly List<Action<XGraphics>> Ops = new List<Action<XGraphics>>(); }
        class Token { public string Text; public XFont Font; public XBrush Brush; public bool Underline; public double Width, Height, Ascent; public byte[] Image; public bool Rule; public bool LineBreak; public bool Space; }
        class Line { public readonly List<(Token t, double x)> Items = new List<(Token, double)>(); public double Height, Ascent, Width; }

        readonly Document _doc;
        readonly List<Page> _pages = new List<Page>();
        readonly Dictionary<string, XFont> _fonts = new Dictionary<string, XFont>();
        readonly XGraphics _measure = XGraphics.CreateMeasureContext(new XSize(5000, 5000), XGraphicsUnit.Point, XPageDirection.Downwards);
        Page _page; PageSetup _ps; double _y;

        public Layouter(Document doc) { _doc = doc; }

        /// <summary>Lays out the document; draws the pages into pdf when given; returns the number of pages.</summary>
        public int Run(PdfDocument pdf, int[] pageSet = null)
        {
            bool first = true;
            foreach (var sec in _doc.Sections)
            {
                if (first || sec.PageSetup.SectionStart != SectionStart.Continuous || _page == null) NewPage(sec.PageSetup);
                else _ps = sec.PageSetup;
                first = false;
                foreach (var block in sec.Body.Children.ToList()) LayoutBlock(block, _ps.LeftMargin, ContentWidth);
            }
            if (_page == null) NewPage(new PageSetup());
            var pages = _pages.AsEnumerable();
            if (_doc.ExtractFirst >= 0) pages = pages.Skip(_doc.ExtractFirst).Take(_doc.ExtractCount);
            var list = pages.ToList();
            if (pageSet != null) list = pageSet.Where(i => i >= 0 && i < list.Count).Select(i => list[i]).ToList();
            var cb = _doc.LayoutOptions.Callback;
            for (int i = 0; i < list.Count; i++)
            {
                cb?.Notify(new Layout.PageLayoutCallbackArgs(Layout.PageLayoutEvent.PartReflowFinished, _doc, i));
                if (pdf == null) continue;
                var p = pdf.AddPage();
                p.Width = XUnit.FromPoint(list[i].W); p.Height = XUnit.FromPoint(list[i].H);
                using (var gfx = XGraphics.FromPdfPage(p)) foreach (var op in list[i].Ops) op(gfx);
                cb?.Notify(new Layout.PageLayoutCallbackArgs(Layout.PageLayoutEvent.PartRendered, _doc, i));
            }
            cb?.Notify(new Layout.PageLayoutCallbackArgs(Layout.PageLayoutEvent.ConversionFinished, _doc, list.Count));
            return list.Count;
        }

        double ContentWidth => Math.Max(36, _ps.PageWidth - _ps.LeftMargin - _ps.RightMargin);
        double Bottom => _ps.PageHeight - _ps.BottomMargin;

        void NewPage(PageSetup ps)
        {
            _ps = ps ?? _ps;
            _page = new Page { W = _ps.PageWidth, H = _ps.PageHeight };
            _pages.Add(_page);
            _y = _ps.TopMargin;
        }

        XFont FontOf(Font f)
        {
            var style = (f.Bold ? XFontStyleEx.Bold : 0) | (f.Italic ? XFontStyleEx.Italic : 0) | (f.Underline ? XFontStyleEx.Underline : 0);
            double size = f.Size > 0 ? f.Size : 12;
            string key = f.Name + "|" + size + "|" + style;
            if (!_fonts.TryGetValue(key, out var xf)) _fonts[key] = xf = new XFont(string.IsNullOrEmpty(f.Name) ? "Times New Roman" : f.Name, size, style);
            return xf;
        }

        void LayoutBlock(Node block, double x, double width)
        {
            if (block is Paragraph p) LayoutParagraph(p, x, width);
            else if (block is Table t) LayoutTable(t, x, width);
        }

        List<Token> Tokens(Paragraph p, double width, out bool pageBreakInside)
        {
            pageBreakInside = false;
            var list = new List<Token>();
            foreach (var n in p.Children)
            {
                if (n is Run r)
                {
                    if (r.PageBreak) { pageBreakInside = true; list.Add(new Token { LineBreak = true, Text = "\f" }); continue; }
                    var font = FontOf(r.Font);
                    var brush = new XSolidBrush(r.Font.Color.IsEmpty ? XColors.Black : XColor.FromArgb(r.Font.Color.ToArgb()));
                    double h = font.GetHeight();
                    foreach (var piece in System.Text.RegularExpressions.Regex.Split(r.Text.Replace("\t", "    "), @"(\s)"))
                    {
                        if (piece.Length == 0) continue;
                        if (piece == "\v" || piece == "\n" || piece == "\r") { list.Add(new Token { LineBreak = true, Height = h, Font = font }); continue; }
                        list.Add(new Token { Text = piece, Font = font, Brush = brush, Underline = r.Font.Underline, Width = _measure.MeasureString(piece, font).Width, Height = h, Ascent = h * 0.8, Space = piece == " " });
                    }
                }
                else if (n is Shape s)
                {
                    if (s.ShapeType == ShapeType.Image && s.ImageBytes != null)
                    {
                        double w = s.Width, h = s.Height;
                        if (w > width) { h *= width / w; w = width; }
                        double maxH = _ps.PageHeight - _ps.TopMargin - _ps.BottomMargin;
                        if (h > maxH) { w *= maxH / h; h = maxH; }
                        list.Add(new Token { Image = s.ImageBytes, Width = w, Height = h, Ascent = h });
                    }
                    else if (s.ShapeType == ShapeType.Line || s.ShapeType == ShapeType.Rectangle)
                        list.Add(new Token { Rule = true, Width = Math.Min(width, s.Width > 0 ? s.Width : width), Height = Math.Max(1, s.Height) + 2, Ascent = Math.Max(1, s.Height) + 1, Brush = new XSolidBrush(XColor.FromArgb(s.FillColor.ToArgb())) });
                }
                else if (n is CompositeNode c && !(n is Comment))
                    foreach (var inner in c.GetChildNodes(NodeType.Run, true).Cast<Run>()) list.Add(new Token { Text = inner.Text, Font = FontOf(inner.Font), Brush = XBrushes.Black, Width = _measure.MeasureString(inner.Text, FontOf(inner.Font)).Width, Height = FontOf(inner.Font).GetHeight(), Ascent = FontOf(inner.Font).GetHeight() * 0.8 });
            }
            return list;
        }

        List<Line> Lines(Paragraph p, double width)
        {
            var tokens = Tokens(p, width, out _);
            var lines = new List<Line>();
            var line = new Line();
            double indent = p.ParagraphFormat.FirstLineIndent;
            void Close(bool force = false)
            {
                while (line.Items.Count > 0 && line.Items[line.Items.Count - 1].t.Space) { line.Width -= line.Items[line.Items.Count - 1].t.Width; line.Items.RemoveAt(line.Items.Count - 1); }
                if (line.Height == 0)
                {
                    var f = FontOf(p.Children.OfType<Run>().FirstOrDefault()?.Font ?? new Font());
                    line.Height = f.GetHeight(); line.Ascent = line.Height * 0.8;
                }
                lines.Add(line); line = new Line(); indent = 0;
            }
            foreach (var t in tokens)
            {
                if (t.LineBreak) { if (t.Text == "\f") { Close(); lines.Add(null); } else Close(); continue; }
                double avail = width - indent;
                if (t.Space && line.Items.Count == 0) continue;
                if (line.Width + t.Width > avail && line.Items.Count > 0 && !t.Space) Close();
                if (t.Width > width - indent && t.Text != null && t.Text.Length > 1)
                {
                    // A word wider than the line is cut.
                    string rest = t.Text;
                    while (rest.Length > 0)
                    {
                        int k = rest.Length;
                        while (k > 1 && _measure.MeasureString(rest.Substring(0, k), t.Font).Width > width - indent - line.Width) k--;
                        var part = new Token { Text = rest.Substring(0, k), Font = t.Font, Brush = t.Brush, Underline = t.Underline, Height = t.Height, Ascent = t.Ascent };
                        part.Width = _measure.MeasureString(part.Text, t.Font).Width;
                        Add(part);
                        rest = rest.Substring(k);
                        if (rest.Length > 0) Close();
                    }
                    continue;
                }
                Add(t);
            }
            if (line.Items.Count > 0 || lines.Count == 0 || lines[lines.Count - 1] == null) Close();
            return lines;

            void Add(Token t)
            {
                line.Items.Add((t, indent + line.Width));
                line.Width += t.Width;
                line.Height = Math.Max(line.Height, t.Height);
                line.Ascent = Math.Max(line.Ascent, t.Ascent);
            }
        }

        double LineHeight(Paragraph p, Line l)
        {
            double ls = p.ParagraphFormat.LineSpacing;
            return Math.Abs(ls - 12) < 0.01 ? l.Height : Math.Max(ls, l.Height * 0.8);
        }

        void LayoutParagraph(Paragraph p, double x, double width)
        {
            if (p.PageBreakBefore && _y > _ps.TopMargin + 0.01) NewPage(null);
            var f = p.ParagraphFormat;
            double left = x + f.LeftIndent, w = Math.Max(18, width - f.LeftIndent - f.RightIndent);
            foreach (var line in Lines(p, w))
            {
                if (line == null) { NewPage(null); continue; }
                double lh = LineHeight(p, line);
                if (_y + lh > Bottom && _y > _ps.TopMargin + 0.01) NewPage(null);
                DrawLine(line, left, w, _y, f.Alignment, lh);
                _y += lh;
            }
            _y += f.SpaceAfter;
        }

        void DrawLine(Line line, double left, double width, double top, ParagraphAlignment align, double lh)
        {
            double shift = align == ParagraphAlignment.Center ? (width - line.Width) / 2 : align == ParagraphAlignment.Right ? width - line.Width : 0;
            double baseline = top + line.Ascent + Math.Max(0, (lh - line.Height) / 2);
            foreach (var (t, x0) in line.Items)
            {
                double x = left + shift + x0;
                if (t.Image != null)
                {
                    var img = t.Image; double w = t.Width, h = t.Height, yy = baseline - t.Height;
                    _page.Ops.Add(g => { using (var xi = XImage.FromStream(new MemoryStream(img))) g.DrawImage(xi, x, yy, w, h); });
                }
                else if (t.Rule)
                {
                    double w = t.Width, yy = top + t.Height / 2; var br = t.Brush;
                    _page.Ops.Add(g => g.DrawRectangle(br, x, yy - (t.Height - 2) / 2, w, Math.Max(0.5, t.Height - 2)));
                }
                else if (!t.Space)
                {
                    string s = t.Text; var font = t.Font; var br = t.Brush; double yy = baseline;
                    _page.Ops.Add(g => g.DrawString(s, font, br, x, yy));
                }
            }
        }

        void LayoutTable(Table t, double x, double width)
        {
            var rows = t.Rows.ToList();
            int cols = Math.Max(1, rows.Select(r => r.Cells.Count()).DefaultIfEmpty(1).Max());
            double colW = width / cols, pad = 2;
            foreach (var row in rows)
            {
                var cells = row.Cells.ToList();
                var cellLines = cells.Select(c => c.GetChildNodes(NodeType.Paragraph, true).Cast<Paragraph>()
                    .Select(p => (p, lines: Lines(p, colW - 2 * pad - p.ParagraphFormat.LeftIndent - p.ParagraphFormat.RightIndent).Where(l => l != null).ToList())).ToList()).ToList();
                double rowH = Math.Max(row.RowFormat.HeightRule == HeightRule.Auto ? 0 : row.RowFormat.Height,
                    cellLines.Select(cl => cl.Sum(pl => pl.lines.Sum(l => LineHeight(pl.p, l)) + pl.p.ParagraphFormat.SpaceAfter)).DefaultIfEmpty(0).Max() + 2 * pad);
                if (_y + rowH > Bottom && _y > _ps.TopMargin + 0.01) NewPage(null);
                double top = _y;
                for (int i = 0; i < cells.Count; i++)
                {
                    double cx = x + i * colW, cy = top + pad;
                    foreach (var (p, lines) in cellLines[i])
                    {
                        foreach (var l in lines)
                        {
                            double lh = LineHeight(p, l);
                            DrawLine(l, cx + pad + p.ParagraphFormat.LeftIndent, colW - 2 * pad, cy, p.ParagraphFormat.Alignment, lh);
                            cy += lh;
                        }
                        cy += p.ParagraphFormat.SpaceAfter;
                    }
                    if (t.Borders)
                    {
                        double bx = cx, bw = colW, bh = rowH, by = top;
                        _page.Ops.Add(g => g.DrawRectangle(new XPen(XColors.Black, 0.5), bx, by, bw, bh));
                    }
                }
                _y = top + rowH;
            }
        }
    }
}

// Replaces Aspose.PDF's bookmarks (OutlineCollection, OutlineItemCollection of namespace Aspose.Pdf),
// written from the engine's callers (012_CaldaZa), not from the maker's code. The tree is read from
// PDFsharp 6.2.4's PdfOutlineCollection when a document is opened and written back into it (page
// destinations with left, top and zoom) when the document is saved.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Aspose.Pdf.Annotations;
using PsDocument = PdfSharp.Pdf.PdfDocument;
using PsOutline = PdfSharp.Pdf.PdfOutline;

namespace Aspose.Pdf
{
    /// <summary>A bookmark and its children.</summary>
    public sealed class OutlineItemCollection : IEnumerable<OutlineItemCollection>
    {
        internal readonly List<OutlineItemCollection> Items = new List<OutlineItemCollection>();
        readonly OutlineCollection _outlines;
        string _title;
        IAppointment _destination;
        bool _open;

        public OutlineItemCollection(OutlineCollection outlines) { _outlines = outlines; }

        void Touch() => _outlines?.Touch();

        public string Title { get => _title; set { _title = value; Touch(); } }
        public IAppointment Destination { get => _destination; set { _destination = value; Touch(); } }
        internal bool Open { get => _open; set { _open = value; Touch(); } }

        public int Count => Items.Count;

        public void Add(OutlineItemCollection item) { Items.Add(item); Touch(); }

        public IEnumerator<OutlineItemCollection> GetEnumerator() => Items.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The document's top-level bookmarks.</summary>
    public sealed class OutlineCollection : IEnumerable<OutlineItemCollection>
    {
        readonly Document _doc;
        readonly List<OutlineItemCollection> _items = new List<OutlineItemCollection>();

        internal OutlineCollection(Document doc) { _doc = doc; }

        internal void Touch() => _doc.Touch();

        public int Count => _items.Count;

        public void Add(OutlineItemCollection item) { _items.Add(item); _doc.Touch(); }

        public IEnumerator<OutlineItemCollection> GetEnumerator() => _items.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal void Load()
        {
            _items.Clear();
            var pages = _doc.Pdf.Pages.Cast<PdfSharp.Pdf.PdfPage>().ToList();
            foreach (PsOutline o in _doc.Pdf.Outlines)
                _items.Add(Read(o, pages, 0));
        }

        OutlineItemCollection Read(PsOutline o, List<PdfSharp.Pdf.PdfPage> pages, int depth)
        {
            var item = new OutlineItemCollection(this) { Title = o.Title, Open = o.Opened };
            PdfSharp.Pdf.PdfPage dst = null;
            try { dst = o.DestinationPage; } catch { }
            if (dst != null)
            {
                int n = pages.IndexOf(dst) + 1;
                if (n > 0)
                    item.Destination = new XYZExplicitDestination(n, o.Left ?? 0, o.Top ?? dst.MediaBox.Y2, o.Zoom ?? 0);
            }
            if (depth < 64)
                foreach (PsOutline c in o.Outlines)
                    item.Items.Add(Read(c, pages, depth + 1));
            return item;
        }

        internal void WriteTo(PsDocument pdf)
        {
            pdf.Outlines.Clear();
            foreach (var item in _items)
                Write(pdf, pdf.Outlines, item);
        }

        static void Write(PsDocument pdf, PdfSharp.Pdf.PdfOutlineCollection parent, OutlineItemCollection item)
        {
            int n = (item.Destination as ExplicitDestination)?.PageNumber ?? 1;
            n = Math.Max(1, Math.Min(n, pdf.PageCount));
            if (pdf.PageCount == 0) return;
            var o = parent.Add(item.Title ?? "", pdf.Pages[n - 1], item.Open);
            if (item.Destination is XYZExplicitDestination xyz)
            {
                o.PageDestinationType = PdfSharp.Pdf.PdfPageDestinationType.Xyz;
                o.Left = xyz.Left;
                o.Top = xyz.Top;
                o.Zoom = xyz.Zoom;
            }
            foreach (var c in item.Items)
                Write(pdf, o.Outlines, c);
        }
    }
}

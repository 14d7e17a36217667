// Replaces Patagames Pdfium.Net SDK (PdfBookmarkCollections, PdfBookmark, PdfDestination of namespace
// Patagames.Pdf.Net), written from the engine's callers, not from the maker's code. Existing outlines
// are read through PDFium's C API (FPDFBookmark_*, FPDFDest_*); PDFium cannot write outlines, so the
// bookmarks the engine inserts are written into the saved file by PdfSave (PDFsharp).
using System;
using System.Collections;
using System.Collections.Generic;
using Patagames.Pdf.Enums;

namespace Patagames.Pdf.Net
{
    public class PdfBookmarkCollections : IEnumerable<PdfBookmark>
    {
        internal readonly List<PdfBookmark> Items = new List<PdfBookmark>();
        readonly PdfDocument _doc;

        internal PdfBookmarkCollections(PdfDocument doc) { _doc = doc; }

        internal static PdfBookmarkCollections Load(PdfDocument doc)
        {
            var root = new PdfBookmarkCollections(doc);
            root.LoadChildren(IntPtr.Zero, 0);
            return root;
        }

        void LoadChildren(IntPtr parent, int depth)
        {
            if (depth > 64) return;
            for (IntPtr bm = Native.FPDFBookmark_GetFirstChild(_doc.Handle, parent); bm != IntPtr.Zero; bm = Native.FPDFBookmark_GetNextSibling(_doc.Handle, bm))
            {
                var b = new PdfBookmark(_doc)
                {
                    Title = Native.GetUtf16((buf, len) => Native.FPDFBookmark_GetTitle(bm, buf, len)),
                    IsNative = true,
                };
                IntPtr dest = Native.FPDFBookmark_GetDest(_doc.Handle, bm);
                if (dest == IntPtr.Zero)
                {
                    IntPtr action = Native.FPDFBookmark_GetAction(bm);
                    if (action != IntPtr.Zero) dest = Native.FPDFAction_GetDest(_doc.Handle, action);
                }
                if (dest != IntPtr.Zero) b.Destination = PdfDestination.FromNative(_doc, dest);
                b.Childs.LoadChildren(bm, depth + 1);
                Items.Add(b);
            }
        }

        public int Count => Items.Count;

        public PdfBookmark this[int index] => Items[index];

        /// <summary>Inserts a bookmark to <paramref name="page"/>; it is written when the document is saved.</summary>
        public PdfBookmark InsertAt(int index, string title, PdfPage page)
        {
            var b = new PdfBookmark(_doc) { Title = title };
            b.Destination = new PdfDestination(_doc) { Page = page, DestinationType = DestinationTypes.XYZ };
            Items.Insert(index, b);
            return b;
        }

        internal bool HasNew()
        {
            foreach (var b in Items)
                if (!b.IsNative || b.Childs.HasNew()) return true;
            return false;
        }

        public IEnumerator<PdfBookmark> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class PdfBookmark
    {
        internal bool IsNative;

        internal PdfBookmark(PdfDocument doc) { Childs = new PdfBookmarkCollections(doc); }

        public string Title { get; set; }
        public PdfDestination Destination { get; set; }
        public PdfBookmarkCollections Childs { get; }
    }

    public class PdfDestination
    {
        readonly PdfDocument _doc;
        int _pageIndex = -1;
        internal PdfPage Page;

        public PdfDestination(PdfDocument document) { _doc = document; IsSameDocument = true; }

        internal static PdfDestination FromNative(PdfDocument doc, IntPtr dest)
        {
            var d = new PdfDestination(doc) { _pageIndex = Native.FPDFDest_GetDestPageIndex(doc.Handle, dest) };
            var p = new float[4];
            d.DestinationType = (DestinationTypes)(int)Native.FPDFDest_GetView(dest, out ulong n, p);
            if (Native.FPDFDest_GetLocationInPage(dest, out bool hasX, out bool hasY, out bool hasZoom, out float x, out float y, out float zoom))
            {
                if (hasX) d.Left = x;
                if (hasY) d.Top = y;
                if (hasZoom) d.Zoom = zoom;
            }
            switch (d.DestinationType)
            {
                case DestinationTypes.FitH: case DestinationTypes.FitBH: if (n > 0) d.Top = p[0]; break;
                case DestinationTypes.FitV: case DestinationTypes.FitBV: if (n > 0) d.Left = p[0]; break;
                case DestinationTypes.FitR: if (n > 3) { d.Left = p[0]; d.Bottom = p[1]; d.Right = p[2]; d.Top = p[3]; } break;
            }
            return d;
        }

        /// <summary>Zero-based page index (-1 if unknown).</summary>
        public int PageIndex => Page != null ? Page.PageIndex : _pageIndex;

        public DestinationTypes DestinationType { get; set; }
        public bool IsSameDocument { get; set; }
        public float? Left { get; set; }
        public float? Top { get; set; }
        public float? Right { get; set; }
        public float? Bottom { get; set; }
        public float? Zoom { get; set; }
    }
}

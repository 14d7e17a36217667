// Replaces Patagames Pdfium.Net SDK (namespace Patagames.Pdf.Net.Annotations), written from the
// engine's callers, not from the maker's code. Hands on to PDFium's annotation functions
// (FPDFPage_GetAnnot, FPDFAnnot_GetFlags, FPDFPage_RemoveAnnot).
using System;
using System.Collections;
using System.Collections.Generic;
using Patagames.Pdf.Enums;

namespace Patagames.Pdf.Net.Annotations
{
    public class PdfAnnotation
    {
        internal PdfAnnotation(int index, AnnotationFlags flags) { Index = index; Flags = flags; }
        internal int Index;
        public AnnotationFlags Flags { get; }
    }

    public class PdfAnnotationCollection : IEnumerable<PdfAnnotation>
    {
        readonly PdfPage _page;
        readonly List<PdfAnnotation> _items = new List<PdfAnnotation>();

        internal PdfAnnotationCollection(PdfPage page)
        {
            _page = page;
            page.FlushPending();
            int n = Native.FPDFPage_GetAnnotCount(page.Handle);
            for (int i = 0; i < n; i++)
            {
                IntPtr a = Native.FPDFPage_GetAnnot(page.Handle, i);
                _items.Add(new PdfAnnotation(i, (AnnotationFlags)Native.FPDFAnnot_GetFlags(a)));
                Native.FPDFPage_CloseAnnot(a);
            }
        }

        public int Count => _items.Count;

        public bool Remove(PdfAnnotation annotation)
        {
            int pos = _items.IndexOf(annotation);
            if (pos < 0 || !Native.FPDFPage_RemoveAnnot(_page.Handle, annotation.Index)) return false;
            _items.RemoveAt(pos);
            foreach (var a in _items) if (a.Index > annotation.Index) a.Index--;
            return true;
        }

        public IEnumerator<PdfAnnotation> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

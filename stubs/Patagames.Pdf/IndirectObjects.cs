// Replaces Patagames Pdfium.Net SDK (indirect-object list, cross-reference table and reference
// collection of namespace Patagames.Pdf.Net), written from the engine's callers, not from the maker's
// code. PDFium's C API does not expose a document's object table, so these hold the indirect objects
// the engine itself creates through this library (per document).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Patagames.Pdf.Net.BasicTypes;

namespace Patagames.Pdf.Net
{
    public class PdfIndirectList
    {
        static readonly ConditionalWeakTable<PdfDocument, PdfIndirectList> s_lists = new ConditionalWeakTable<PdfDocument, PdfIndirectList>();
        internal readonly SortedDictionary<int, PdfTypeBase> Objects = new SortedDictionary<int, PdfTypeBase>();
        /// <summary>
        /// Object numbers start at 1 for every document and count only the objects added here. The
        /// SDK's list does otherwise: it numbers a new object after the objects the loaded file
        /// already holds.
        /// </summary>
        int _next = 1;

        public static PdfIndirectList FromPdfDocument(PdfDocument document) => s_lists.GetValue(document, d => new PdfIndirectList());

        /// <summary>Adds the object and returns its object number.</summary>
        public int Add(PdfTypeBase obj)
        {
            int n = _next++;
            Objects[n] = obj;
            return n;
        }

        public void Remove(int objectNumber) => Objects.Remove(objectNumber);

        internal PdfTypeBase Get(int number) => Objects.TryGetValue(number, out var o) ? o : null;

        internal int? NumberOf(PdfTypeBase obj)
        {
            foreach (var kv in Objects)
                if (ReferenceEquals(kv.Value, obj)) return kv.Key;
            return null;
        }
    }

    public class PdfCrossRefItem
    {
        public int ObjectNumber { get; internal set; }
    }

    public class PdfCrossReferenceTable : IEnumerable<PdfCrossRefItem>
    {
        PdfIndirectList _list;

        public static PdfCrossReferenceTable FromPdfDocument(PdfDocument document)
            => new PdfCrossReferenceTable { _list = PdfIndirectList.FromPdfDocument(document) };

        public void Remove(int objectNumber) => _list.Remove(objectNumber);

        public IEnumerator<PdfCrossRefItem> GetEnumerator()
            => _list.Objects.Keys.ToList().Select(n => new PdfCrossRefItem { ObjectNumber = n }).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>An indirect object and the objects that refer to it.</summary>
    public class REFOBJ
    {
        public int ObjectNumber { get; internal set; }
        public PdfTypeBase ReferTo { get; internal set; }
        public List<PdfTypeBase> ReferredBy { get; } = new List<PdfTypeBase>();
    }

    public class PdfRefObjectsCollection : IEnumerable<REFOBJ>
    {
        readonly Dictionary<int, REFOBJ> _refs = new Dictionary<int, REFOBJ>();

        /// <summary>Scans the document's indirect objects for references between them.</summary>
        public static PdfRefObjectsCollection FromPdfDocument(PdfDocument document)
        {
            var list = PdfIndirectList.FromPdfDocument(document);
            var result = new PdfRefObjectsCollection();
            // Only the objects added through this list and the document's Root are scanned, so
            // ReferTo is null for any number not added here. The SDK walks the document's whole
            // object table.
            var roots = new List<PdfTypeBase>(list.Objects.Values) { document.Root };
            foreach (var o in roots)
                result.Scan(o, o, list, new HashSet<PdfTypeBase>());
            return result;
        }

        void Scan(PdfTypeBase owner, PdfTypeBase o, PdfIndirectList list, HashSet<PdfTypeBase> seen)
        {
            if (o == null || !seen.Add(o)) return;
            switch (o)
            {
                case PdfTypeIndirect ind:
                    if (!_refs.TryGetValue(ind.Number, out var r))
                        _refs[ind.Number] = r = new REFOBJ { ObjectNumber = ind.Number, ReferTo = list.Get(ind.Number) };
                    r.ReferredBy.Add(owner);
                    break;
                case PdfTypeArray arr:
                    foreach (var i in arr) Scan(arr, i, list, seen);
                    break;
                case PdfTypeDictionary dict:
                    foreach (var v in dict.Items.Values) Scan(dict, v, list, seen);
                    break;
                case PdfTypeStream s:
                    Scan(s, s.Dictionary, list, seen);
                    break;
            }
        }

        public REFOBJ GetBy(int objectNumber) => _refs.TryGetValue(objectNumber, out var r) ? r : null;

        public IEnumerator<REFOBJ> GetEnumerator() => _refs.Values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

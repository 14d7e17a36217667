// Replaces Patagames Pdfium.Net SDK (PdfPageCollection, PdfPage, PdfText of namespace
// Patagames.Pdf.Net), written from the engine's callers, not from the maker's code. Hands on to
// PDFium's C API: FPDF_LoadPage/FPDF_ClosePage, FPDFPage_New/Delete, FPDF_ImportPages,
// FPDF_RenderPageBitmap, FPDF_FFLDraw, FPDFPage_Get/SetRotation, media/crop boxes,
// FPDFPage_GenerateContent, FPDFText_GetBoundedText and the annotation functions (FPDFPage_*Annot*).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Patagames.Pdf.Enums;
using Patagames.Pdf.Net.Annotations;
using Patagames.Pdf.Net.BasicTypes;

namespace Patagames.Pdf.Net
{
    public class PdfPageCollection : IEnumerable<PdfPage>
    {
        readonly PdfDocument _doc;
        readonly List<PdfPage> _pages = new List<PdfPage>();   // one wrapper per page, in page order

        internal PdfPageCollection(PdfDocument doc)
        {
            _doc = doc;
            Sync();
        }

        void Sync()
        {
            int n = Native.FPDF_GetPageCount(_doc.Handle);
            while (_pages.Count < n) _pages.Add(null);
        }

        public int Count => _pages.Count;

        public PdfPage this[int index]
        {
            get
            {
                if (index < 0 || index >= _pages.Count) throw new IndexOutOfRangeException();
                return _pages[index] ?? (_pages[index] = new PdfPage(_doc));
            }
        }

        internal int IndexOfPage(PdfPage page) => _pages.IndexOf(page);

        public int IndexOf(PdfPage page) => _pages.IndexOf(page);

        public PdfPage InsertPageAt(int index, float width, float height)
        {
            var h = Native.FPDFPage_New(_doc.Handle, index, width, height);
            var page = new PdfPage(_doc);
            _pages.Insert(index, page);
            page.Adopt(h);
            return page;
        }

        public PdfPage InsertPageAt(int index, FS_SIZEF size) => InsertPageAt(index, size.Width, size.Height);

        public void DeleteAt(int index)
        {
            var page = _pages[index];
            page?.Close();
            Native.FPDFPage_Delete(_doc.Handle, index);
            _pages.RemoveAt(index);
        }

        /// <summary>Imports the pages of <paramref name="range"/> (one-based, "1,3,5-7"; null for all) at <paramref name="index"/>.</summary>
        public bool ImportPages(PdfDocument source, string range, int index)
        {
            source.Pages.FlushAll();
            int before = Native.FPDF_GetPageCount(_doc.Handle);
            int[] indices = Range(range, source.Pages.Count);
            if (indices == null) return false;
            if (!Native.FPDF_ImportPagesByIndex(_doc.Handle, source.Handle, indices, (ulong)indices.Length, index))
                return false;
            int added = Native.FPDF_GetPageCount(_doc.Handle) - before;
            _pages.InsertRange(index, Enumerable.Repeat<PdfPage>(null, added));
            return true;
        }

        static int[] Range(string range, int count)
        {
            if (string.IsNullOrWhiteSpace(range)) return Enumerable.Range(0, count).ToArray();
            var result = new List<int>();
            foreach (var part in range.Split(',', ';'))
            {
                var p = part.Trim();
                if (p.Length == 0) continue;
                var ends = p.Split('-');
                if (!int.TryParse(ends[0].Trim(), out int a)) return null;
                int b = a;
                if (ends.Length > 1 && !int.TryParse(ends[1].Trim(), out b)) return null;
                if (a < 1 || b > count || a > b) return null;
                for (int i = a; i <= b; i++) result.Add(i - 1);
            }
            return result.ToArray();
        }

        internal void FlushAll()
        {
            foreach (var p in _pages) { p?.FlushPending(); p?.FlushContent(); }
        }

        internal void CloseAll()
        {
            foreach (var p in _pages) p?.Close();
        }

        public IEnumerator<PdfPage> GetEnumerator()
        {
            for (int i = 0; i < Count; i++) yield return this[i];
        }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class PdfPage : IDisposable
    {
        static readonly Dictionary<IntPtr, WeakReference<PdfPage>> s_open = new Dictionary<IntPtr, WeakReference<PdfPage>>();
        IntPtr _handle;
        PdfTypeDictionary _dict;
        PdfTypeArray _annots;
        int _nativeAnnotCount;
        PdfPageObjectsCollection _objects;
        PdfText _text;
        bool _dirty;          // page objects changed since the content was last generated

        internal void MarkDirty() => _dirty = true;

        public PdfDocument Document { get; }

        internal PdfPage(PdfDocument doc) { Document = doc; }

        public IntPtr Handle
        {
            get
            {
                if (_handle == IntPtr.Zero)
                {
                    int i = PageIndex;
                    if (i < 0) throw new InvalidOperationException("The page is no longer in its document");
                    var h = Native.FPDF_LoadPage(Document.Handle, i);
                    if (h == IntPtr.Zero) throw new Exceptions.PdfiumException("Page " + (i + 1) + " cannot be loaded");
                    Adopt(h);
                }
                return _handle;
            }
        }

        internal void Adopt(IntPtr h)
        {
            _handle = h;
            if (Document.Forms != null) Native.FORM_OnAfterLoadPage(h, Document.Forms.Handle);
            lock (s_open) s_open[h] = new WeakReference<PdfPage>(this);
        }

        public int PageIndex => Document.Pages.IndexOfPage(this);

        public float Width => Native.FPDF_GetPageWidthF(Handle);
        public float Height => Native.FPDF_GetPageHeightF(Handle);

        public PageRotate Rotation
        {
            get => (PageRotate)Native.FPDFPage_GetRotation(Handle);
            set => Native.FPDFPage_SetRotation(Handle, (int)value);
        }

        public FS_RECTF MediaBox
        {
            get
            {
                if (!Native.FPDFPage_GetMediaBox(Handle, out float l, out float b, out float r, out float t))
                    return new FS_RECTF(0, Height, Width, 0);
                return new FS_RECTF(l, t, r, b);
            }
            set => Native.FPDFPage_SetMediaBox(Handle, value.left, Math.Min(value.top, value.bottom), value.right, Math.Max(value.top, value.bottom));
        }

        public FS_RECTF CropBox
        {
            get
            {
                if (!Native.FPDFPage_GetCropBox(Handle, out float l, out float b, out float r, out float t))
                    return MediaBox;
                return new FS_RECTF(l, t, r, b);
            }
            set => Native.FPDFPage_SetCropBox(Handle, value.left, Math.Min(value.top, value.bottom), value.right, Math.Max(value.top, value.bottom));
        }

        public PdfPageObjectsCollection PageObjects => _objects ?? (_objects = new PdfPageObjectsCollection(this));

        public PdfText Text => _text ?? (_text = new PdfText(this));

        public PdfAnnotationCollection Annots => new PdfAnnotationCollection(this);

        // ---- rendering
        public void Render(PdfBitmap bitmap, int x, int y, int width, int height, PageRotate rotate, RenderFlags flags)
        {
            Native.FPDF_RenderPageBitmap(bitmap.Handle, Handle, x, y, width, height, (int)rotate, (int)flags);
            bitmap.Changed();
        }

        public void RenderEx(PdfBitmap bitmap, int x, int y, int width, int height, PageRotate rotate, RenderFlags flags)
            => Render(bitmap, x, y, width, height, rotate, flags);

        /// <summary>Draws the form fields on top (documents loaded or created with PdfForms).</summary>
        public void RenderForms(PdfBitmap bitmap, int x, int y, int width, int height, PageRotate rotate, RenderFlags flags)
        {
            if (Document.Forms?.Handle is IntPtr form && form != IntPtr.Zero)
            {
                Native.FPDF_FFLDraw(form, bitmap.Handle, Handle, x, y, width, height, (int)rotate, (int)flags);
                bitmap.Changed();
            }
        }

        /// <summary>Renders through a 32-bit PDFium bitmap that is then drawn on the graphics.</summary>
        public void Render(Graphics graphics, Point location, Size size, PageRotate rotate, RenderFlags flags)
            => Render(graphics, new Rectangle(location, size), rotate, flags);

        public void Render(Graphics graphics, Rectangle rect, PageRotate rotate, RenderFlags flags)
        {
            if (rect.Width <= 0 || rect.Height <= 0) return;
            using (var bmp = new PdfBitmap(rect.Width, rect.Height, true))
            {
                Render(bmp, 0, 0, rect.Width, rect.Height, rotate, flags);
                RenderForms(bmp, 0, 0, rect.Width, rect.Height, rotate, flags);
                graphics.DrawImage(bmp.Image, rect);
            }
        }

        // ---- content
        public bool GenerateContent(bool finalize = false)
        {
            FlushPending();
            _dirty = false;
            return Native.FPDFPage_GenerateContent(Handle);
        }

        /// <summary>Adds an annotation whose appearance is made of the given page objects (see PDFium's stamp annotations).</summary>
        public void AddPdfPageObjectAnnotation(List<PdfPageObject> pageObjects, FS_RECTF rect)
        {
            IntPtr annot = Native.FPDFPage_CreateAnnot(Handle, AnnotSubtypes.Stamp);
            if (annot == IntPtr.Zero) return;
            var r = new Native.NativeRect { left = rect.left, top = Math.Max(rect.top, rect.bottom), right = rect.right, bottom = Math.Min(rect.top, rect.bottom) };
            Native.FPDFAnnot_SetRect(annot, ref r);
            Native.FPDFAnnot_SetFlags(annot, (int)AnnotationFlags.Print);
            foreach (var o in pageObjects)
                if (o != null) { Native.FPDFAnnot_AppendObject(annot, o.Handle); o.Owned = true; }
            Native.FPDFPage_CloseAnnot(annot);
        }

        /// <summary>Draws a rounded rectangle (fill, border) in front of or behind the content.</summary>
        public void InsertRoundRect(float left, float bottom, float right, float top, FS_COLOR fillColor, float borderWidth, FS_COLOR borderColor, float radius, bool foreground)
        {
            var path = PdfPathObject.Create(FillModes.Alternate, borderWidth > 0);
            path.FillColor = fillColor;
            path.StrokeColor = borderColor;
            Pdfium.FPDFPageObj_SetLineWidth(path.Handle, borderWidth);
            float k = 0.4477f * radius;
            path.Path.Add(new FS_PATHPOINTF(left + radius, bottom, PathPointFlags.FXPT_MOVETO));
            path.Path.Add(new FS_PATHPOINTF(right - radius, bottom, PathPointFlags.FXPT_LINETO));
            path.Path.Add(new FS_PATHPOINTF(right - k, bottom, PathPointFlags.FXPT_BEZIERTO));
            path.Path.Add(new FS_PATHPOINTF(right, bottom + k, PathPointFlags.FXPT_BEZIERTO));
            path.Path.Add(new FS_PATHPOINTF(right, bottom + radius, PathPointFlags.FXPT_BEZIERTO));
            path.Path.Add(new FS_PATHPOINTF(right, top - radius, PathPointFlags.FXPT_LINETO));
            path.Path.Add(new FS_PATHPOINTF(right, top - k, PathPointFlags.FXPT_BEZIERTO));
            path.Path.Add(new FS_PATHPOINTF(right - k, top, PathPointFlags.FXPT_BEZIERTO));
            path.Path.Add(new FS_PATHPOINTF(right - radius, top, PathPointFlags.FXPT_BEZIERTO));
            path.Path.Add(new FS_PATHPOINTF(left + radius, top, PathPointFlags.FXPT_LINETO));
            path.Path.Add(new FS_PATHPOINTF(left + k, top, PathPointFlags.FXPT_BEZIERTO));
            path.Path.Add(new FS_PATHPOINTF(left, top - k, PathPointFlags.FXPT_BEZIERTO));
            path.Path.Add(new FS_PATHPOINTF(left, top - radius, PathPointFlags.FXPT_BEZIERTO));
            path.Path.Add(new FS_PATHPOINTF(left, bottom + radius, PathPointFlags.FXPT_LINETO));
            path.Path.Add(new FS_PATHPOINTF(left, bottom + k, PathPointFlags.FXPT_BEZIERTO));
            path.Path.Add(new FS_PATHPOINTF(left + k, bottom, PathPointFlags.FXPT_BEZIERTO));
            path.Path.Add(new FS_PATHPOINTF(left + radius, bottom, PathPointFlags.FXPT_BEZIERTO | PathPointFlags.FXPT_CLOSEFIGURE));
            if (foreground) PageObjects.Add(path); else PageObjects.Insert(0, path);
        }

        // ---- the page dictionary as far as the engine uses it
        /// <summary>
        /// /Annots (one dictionary per annotation PDFium reports: /Subtype, /F, /FS for file
        /// attachments) and /Rotate. Annotations the engine appends are created through PDFium
        /// when the content is generated, the page is closed or the document saved.
        /// </summary>
        public PdfTypeDictionary Dictionary
        {
            get
            {
                if (_dict != null) return _dict;
                _dict = PdfTypeDictionary.Create();
                _dict["Type"] = PdfTypeName.Create("Page");
                _dict["Rotate"] = PdfTypeNumber.Create(Native.FPDFPage_GetRotation(Handle) * 90);
                int n = Native.FPDFPage_GetAnnotCount(Handle);
                if (n > 0)
                {
                    _annots = PdfTypeArray.Create();
                    for (int i = 0; i < n; i++)
                    {
                        IntPtr a = Native.FPDFPage_GetAnnot(Handle, i);
                        var d = PdfTypeDictionary.Create();
                        d["Type"] = PdfTypeName.Create("Annot");
                        int subtype = Native.FPDFAnnot_GetSubtype(a);
                        d["Subtype"] = PdfTypeName.Create(AnnotSubtypes.Name(subtype));
                        d["F"] = PdfTypeNumber.Create(Native.FPDFAnnot_GetFlags(a));
                        if (subtype == AnnotSubtypes.FileAttachment)
                        {
                            IntPtr att = Native.FPDFAnnot_GetFileAttachment(a);
                            if (att != IntPtr.Zero) d["FS"] = PdfDocument.AttachmentToFileSpec(att);
                        }
                        Native.FPDFPage_CloseAnnot(a);
                        _annots.Add(d);
                    }
                    _nativeAnnotCount = n;
                    _dict["Annots"] = _annots;
                }
                return _dict;
            }
        }

        internal static bool GenerateContentFor(IntPtr handle)
        {
            PdfPage page = null;
            lock (s_open)
                if (s_open.TryGetValue(handle, out var w)) w.TryGetTarget(out page);
            if (page != null) return page.GenerateContent();
            return Native.FPDFPage_GenerateContent(handle);
        }

        /// <summary>Writes changed page objects into the content (as PDFium needs before saving or closing).</summary>
        internal void FlushContent()
        {
            if (!_dirty || _handle == IntPtr.Zero) return;
            _dirty = false;
            Native.FPDFPage_GenerateContent(_handle);
        }

        /// <summary>Creates through PDFium the annotations the engine appended to /Annots.</summary>
        internal void FlushPending()
        {
            if (_dict == null || _handle == IntPtr.Zero) return;
            var arr = _dict["Annots"]?.As<PdfTypeArray>();
            if (arr == null) return;
            if (!ReferenceEquals(arr, _annots)) { _annots = arr; _nativeAnnotCount = 0; }
            for (int i = _nativeAnnotCount; i < arr.Count; i++)
            {
                var d = arr[i].As<PdfTypeDictionary>();
                if (d != null) CreateNativeAnnot(d);
            }
            _nativeAnnotCount = arr.Count;
        }

        void CreateNativeAnnot(PdfTypeDictionary d)
        {
            string subtype = d.GetName("Subtype");
            var ap = d["AP"]?.As<PdfTypeDictionary>()?["N"]?.As<PdfTypeStream>();
            int type = subtype == "Link" ? AnnotSubtypes.Link
                : subtype == "Square" ? AnnotSubtypes.Square
                : ap?.AppearanceObjects != null ? AnnotSubtypes.Stamp
                : AnnotSubtypes.ByName(subtype);
            IntPtr a = Native.FPDFPage_CreateAnnot(_handle, type);
            if (a == IntPtr.Zero) return;
            var rc = d.GetNumbers("Rect") ?? d.GetNumbers("Rectangle");
            if (rc != null && rc.Length == 4)
            {
                var r = new Native.NativeRect { left = Math.Min(rc[0], rc[2]), bottom = Math.Min(rc[1], rc[3]), right = Math.Max(rc[0], rc[2]), top = Math.Max(rc[1], rc[3]) };
                Native.FPDFAnnot_SetRect(a, ref r);
            }
            var f = d["F"]?.As<PdfTypeNumber>();
            if (f != null) Native.FPDFAnnot_SetFlags(a, f.IntValue);
            var border = d.GetNumbers("Border");
            if (border != null && border.Length >= 3) Native.FPDFAnnot_SetBorder(a, border[0], border[1], border[2]);
            var c = d.GetNumbers("C");
            if (c != null && c.Length >= 3) Native.FPDFAnnot_SetColor(a, 0, (uint)(c[0] * 255 + 0.5), (uint)(c[1] * 255 + 0.5), (uint)(c[2] * 255 + 0.5), 255);
            var ic = d.GetNumbers("IC");
            if (ic != null && ic.Length >= 3) Native.FPDFAnnot_SetColor(a, 1, (uint)(ic[0] * 255 + 0.5), (uint)(ic[1] * 255 + 0.5), (uint)(ic[2] * 255 + 0.5), 255);
            var action = d["A"]?.As<PdfTypeDictionary>();
            if (action != null && action.GetName("S") == "URI")
                Native.FPDFAnnot_SetURI(a, action.GetString("URI"));
            if (ap?.AppearanceObjects != null)
                foreach (var o in ap.AppearanceObjects)
                {
                    Native.FPDFAnnot_AppendObject(a, o.Handle);
                    o.Owned = true;
                }
            Native.FPDFPage_CloseAnnot(a);
        }

        internal void Close()
        {
            if (_handle == IntPtr.Zero) return;
            FlushPending();
            FlushContent();
            _text?.Close();
            _objects?.Forget();
            if (Document.Forms != null) Native.FORM_OnBeforeClosePage(_handle, Document.Forms.Handle);
            lock (s_open) s_open.Remove(_handle);
            Native.FPDF_ClosePage(_handle);
            _handle = IntPtr.Zero;
            _dict = null; _annots = null; _nativeAnnotCount = 0;
        }

        /// <summary>Closes the native page; the object stays usable and reloads the page when needed.</summary>
        public void Dispose() => Close();
    }

    /// <summary>Text of a page (FPDFText_*).</summary>
    public class PdfText
    {
        readonly PdfPage _page;
        IntPtr _handle;

        internal PdfText(PdfPage page) { _page = page; }

        internal IntPtr Handle => _handle != IntPtr.Zero ? _handle : (_handle = Native.FPDFText_LoadPage(_page.Handle));

        /// <summary>Text inside the rectangle (page coordinates; top and bottom in either order).</summary>
        public string GetBoundedText(decimal left, decimal top, decimal right, decimal bottom)
        {
            double t = (double)Math.Max(top, bottom), b = (double)Math.Min(top, bottom);
            int n = Native.FPDFText_GetBoundedText(Handle, (double)left, t, (double)right, b, null, 0);
            if (n <= 0) return string.Empty;
            var buf = new byte[(n + 1) * 2];
            n = Native.FPDFText_GetBoundedText(Handle, (double)left, t, (double)right, b, buf, n + 1);
            return System.Text.Encoding.Unicode.GetString(buf, 0, Math.Max(0, n) * 2).TrimEnd('\0');
        }

        internal void Close()
        {
            if (_handle != IntPtr.Zero) Native.FPDFText_ClosePage(_handle);
            _handle = IntPtr.Zero;
        }
    }

    internal static class AnnotSubtypes
    {
        internal const int Link = 2, Square = 5, Stamp = 13, FileAttachment = 17;
        static readonly string[] s_names =
        {
            "Unknown", "Text", "Link", "FreeText", "Line", "Square", "Circle", "Polygon", "PolyLine", "Highlight",
            "Underline", "Squiggly", "StrikeOut", "Stamp", "Caret", "Ink", "Popup", "FileAttachment", "Sound", "Movie",
            "Widget", "Screen", "PrinterMark", "TrapNet", "Watermark", "3D", "RichMedia", "XFAWidget", "Redact",
        };
        internal static string Name(int subtype) => subtype >= 0 && subtype < s_names.Length ? s_names[subtype] : "Unknown";
        internal static int ByName(string name) { int i = Array.IndexOf(s_names, name); return i < 0 ? Stamp : i; }
    }
}

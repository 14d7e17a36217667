// Replaces Patagames Pdfium.Net SDK (PdfPageObjectsCollection, PdfPageObject, PdfTextObject,
// PdfPathObject, PdfImageObject, PdfFont of namespace Patagames.Pdf.Net), written from the engine's
// callers, not from the maker's code. Hands on to PDFium's C API: FPDFPage_*Object*, FPDFPageObj_*,
// FPDFText_LoadStandardFont / FPDFText_LoadFont, FPDFText_SetText, FPDFTextObj_*, FPDFPath_*,
// FPDFImageObj_*. System fonts are found with fontconfig's fc-match.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Patagames.Pdf.Enums;
using Patagames.Pdf.Net.BasicTypes;

namespace Patagames.Pdf.Net
{
    /// <summary>The objects of a page; or, when made with (document, resources, stream), a detached list for an appearance stream.</summary>
    public class PdfPageObjectsCollection : IEnumerable<PdfPageObject>
    {
        readonly PdfPage _page;
        readonly List<PdfPageObject> _detached;
        readonly Dictionary<IntPtr, PdfPageObject> _wrappers = new Dictionary<IntPtr, PdfPageObject>();
        IntPtr _handle;

        internal PdfPageObjectsCollection(PdfPage page) { _page = page; }

        PdfPageObjectsCollection(PdfDocument document, IntPtr resources, IntPtr stream)
        {
            _detached = new List<PdfPageObject>();
        }

        public IntPtr Handle => _page != null ? _page.Handle : (_handle != IntPtr.Zero ? _handle : (_handle = HandleTable.Register(this)));

        public int Count => _detached?.Count ?? Native.FPDFPage_CountObjects(_page.Handle);

        public PdfPageObject this[int index]
        {
            get
            {
                if (_detached != null) return _detached[index];
                IntPtr h = Native.FPDFPage_GetObject(_page.Handle, index);
                if (h == IntPtr.Zero) throw new IndexOutOfRangeException();
                if (!_wrappers.TryGetValue(h, out var o))
                    _wrappers[h] = o = PdfPageObject.Wrap(h, _page.Document, _page);
                return o;
            }
        }

        public void Add(PdfPageObject obj)
        {
            if (_detached != null) { _detached.Add(obj); return; }
            (obj as PdfImageObject)?.ApplyEncodedStream();
            Native.FPDFPage_InsertObject(_page.Handle, obj.Handle);
            Adopt(obj);
        }

        public void Insert(int index, PdfPageObject obj)
        {
            if (_detached != null) { _detached.Insert(index, obj); return; }
            (obj as PdfImageObject)?.ApplyEncodedStream();
            Native.FPDFPage_InsertObjectAtIndex(_page.Handle, obj.Handle, (UIntPtr)index);
            Adopt(obj);
        }

        void Adopt(PdfPageObject obj)
        {
            _page.MarkDirty();
            obj.Owned = true;
            obj.Page = _page;
            _wrappers[obj.Handle] = obj;
        }

        /// <summary>Takes the object off the page; it then belongs to the caller again.</summary>
        public bool Remove(PdfPageObject obj)
        {
            if (_detached != null) return _detached.Remove(obj);
            bool ok = Native.FPDFPage_RemoveObject(_page.Handle, obj.Handle);
            if (ok) { obj.Owned = false; _wrappers.Remove(obj.Handle); _page.MarkDirty(); }
            return ok;
        }

        public void RemoveAt(int index) => Remove(this[index]);

        internal void Forget() => _wrappers.Clear();

        public IEnumerator<PdfPageObject> GetEnumerator()
        {
            int n = Count;
            for (int i = 0; i < n; i++) yield return this[i];
        }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class PdfPageObject : IDisposable
    {
        IntPtr _handle;
        internal bool Owned;              // a page or an annotation owns the native object
        internal PdfPage Page;
        internal PdfDocument Document;

        public IntPtr Handle { get => _handle; internal set => _handle = value; }

        internal static PdfPageObject Wrap(IntPtr h, PdfDocument doc, PdfPage page)
        {
            PdfPageObject o;
            switch (Native.FPDFPageObj_GetType(h))
            {
                case 1: o = new PdfTextObject(); break;
                case 2: o = new PdfPathObject(); break;
                case 3: o = new PdfImageObject(); break;
                default: o = new PdfPageObject(); break;
            }
            o._handle = h; o.Document = doc; o.Page = page; o.Owned = true;
            return o;
        }

        public PageObjectTypes ObjectType => (PageObjectTypes)Native.FPDFPageObj_GetType(Handle);

        public FS_RECTF BoundingBox
        {
            get
            {
                Native.FPDFPageObj_GetBounds(Handle, out float l, out float b, out float r, out float t);
                return new FS_RECTF(l, t, r, b);
            }
        }

        public void Transform(float a, float b, float c, float d, float e, float f)
        {
            Native.FPDFPageObj_Transform(Handle, a, b, c, d, e, f);
            Page?.MarkDirty();
        }

        public void Transform(FS_MATRIX matrix)
        {
            if (matrix != null) Transform(matrix.a, matrix.b, matrix.c, matrix.d, matrix.e, matrix.f);
        }

        internal FS_MATRIX GetMatrix()
            => Native.FPDFPageObj_GetMatrix(Handle, out var m) ? FS_MATRIX.FromNative(m) : new FS_MATRIX(1, 0, 0, 1, 0, 0);

        internal void SetMatrix(FS_MATRIX value)
        {
            var m = (value ?? new FS_MATRIX(1, 0, 0, 1, 0, 0)).ToNative();
            Native.FPDFPageObj_SetMatrix(Handle, ref m);
            Page?.MarkDirty();
        }

        public FS_COLOR FillColor
        {
            get => Native.FPDFPageObj_GetFillColor(Handle, out uint r, out uint g, out uint b, out uint a) ? new FS_COLOR((int)a, (int)r, (int)g, (int)b) : FS_COLOR.Transparent;
            set { Native.FPDFPageObj_SetFillColor(Handle, (uint)value.R, (uint)value.G, (uint)value.B, (uint)value.A); Page?.MarkDirty(); }
        }

        public FS_COLOR StrokeColor
        {
            get => Native.FPDFPageObj_GetStrokeColor(Handle, out uint r, out uint g, out uint b, out uint a) ? new FS_COLOR((int)a, (int)r, (int)g, (int)b) : FS_COLOR.Transparent;
            set { Native.FPDFPageObj_SetStrokeColor(Handle, (uint)value.R, (uint)value.G, (uint)value.B, (uint)value.A); Page?.MarkDirty(); }
        }

        // PDFium's C API has no overprint setters: the values are kept on the object only.
        public OverprintModes OverprintMode { get; set; }
        public bool FillOverprint { get; set; }
        public bool StrokeOverprint { get; set; }

        /// <summary>PDFium cannot copy page objects; text objects are rebuilt (font, size, text, matrix, colour, render mode).</summary>
        public virtual PdfPageObject Clone()
            => throw new NotSupportedException("PDFium's C API cannot copy this kind of page object");

        public void Dispose()
        {
            if (!Owned && _handle != IntPtr.Zero) Native.FPDFPageObj_Destroy(_handle);
            _handle = IntPtr.Zero;
        }
    }

    public class PdfTextObject : PdfPageObject
    {
        public static PdfTextObject Create(string text, float x, float y, PdfFont font, float fontSize)
        {
            var o = new PdfTextObject { Document = font.Document };
            o.Handle = Native.FPDFPageObj_CreateTextObj(font.Document.Handle, font.Handle, fontSize);
            Native.FPDFText_SetText(o.Handle, text ?? "");
            o._text = text ?? "";
            o.Transform(1, 0, 0, 1, x, y);
            return o;
        }

        string _text;         // the text set here: PDFium reads a text object's text only through a page

        float _scale = 1;     // PDFium cannot change a text object's font size: a new size scales the text matrix

        public float FontSize
        {
            get => NativeFontSize * _scale;
            set
            {
                float current = FontSize;
                if (current <= 0 || value <= 0) return;
                float k = value / current;
                var m = GetMatrix();
                m.a *= k; m.b *= k; m.c *= k; m.d *= k;
                SetMatrix(m);
                _scale *= k;
            }
        }

        float NativeFontSize => Native.FPDFTextObj_GetFontSize(Handle, out float s) ? s : 0f;

        public FS_MATRIX Matrix { get => GetMatrix(); set => SetMatrix(value); }

        public FS_POINTF Location
        {
            get { var m = GetMatrix(); return new FS_POINTF(m.e, m.f); }
            set { var m = GetMatrix(); m.e = value.X; m.f = value.Y; SetMatrix(m); }
        }

        public string TextUnicode
        {
            get
            {
                if (Page == null)
                    return _text ?? "";
                IntPtr textPage = Page.Text.Handle;
                return Native.GetUtf16((b, l) => Native.FPDFTextObj_GetText(Handle, textPage, b, l));
            }
        }

        public override PdfPageObject Clone()
        {
            var doc = Document ?? Page?.Document;
            var o = new PdfTextObject { Document = doc };
            o.Handle = Native.FPDFPageObj_CreateTextObj(doc.Handle, Native.FPDFTextObj_GetFont(Handle), NativeFontSize);
            o._scale = _scale;
            Native.FPDFText_SetText(o.Handle, o._text = TextUnicode);
            o.SetMatrix(GetMatrix());
            o.FillColor = FillColor;
            o.StrokeColor = StrokeColor;
            Native.FPDFTextObj_SetTextRenderMode(o.Handle, Native.FPDFTextObj_GetTextRenderMode(Handle));
            return o;
        }
    }

    public class PdfPathObject : PdfPageObject
    {
        static readonly Dictionary<IntPtr, WeakReference<PdfPathObject>> s_paths = new Dictionary<IntPtr, WeakReference<PdfPathObject>>();
        FillModes _fill;
        bool _stroke;
        float _strokeWidth = 1;
        bool _placeholderStart = true;     // the native path still starts with the (0,0) point it was made with

        public static PdfPathObject Create(FillModes fillMode, bool stroke)
        {
            var o = new PdfPathObject { _fill = fillMode, _stroke = stroke };
            o.Handle = Native.FPDFPageObj_CreateNewPath(0, 0);
            Native.FPDFPath_SetDrawMode(o.Handle, (int)fillMode, stroke);
            lock (s_paths) s_paths[o.Handle] = new WeakReference<PdfPathObject>(o);
            o.Path = new PathPoints(o);
            return o;
        }

        /// <summary>The points added by the engine; each Add is handed to PDFium at once.</summary>
        public PathPoints Path { get; private set; }

        internal static void NoteStrokeWidth(IntPtr h, float width)
        {
            PdfPathObject p = null;
            lock (s_paths) if (s_paths.TryGetValue(h, out var w)) w.TryGetTarget(out p);
            if (p != null) p._strokeWidth = width;
        }

        void Append(FS_PATHPOINTF p)
        {
            var kind = p.Flags & PathPointFlags.FXPT_MOVETO;
            if (_placeholderStart && kind == PathPointFlags.FXPT_MOVETO)
            {
                // Start the native path at the first real point, keeping colours, width and mode.
                var fill = FillColor; var stroke = StrokeColor;
                IntPtr old = Handle;
                Handle = Native.FPDFPageObj_CreateNewPath(p.X, p.Y);
                Native.FPDFPath_SetDrawMode(Handle, (int)_fill, _stroke);
                FillColor = fill; StrokeColor = stroke;
                Native.FPDFPageObj_SetStrokeWidth(Handle, _strokeWidth);
                Native.FPDFPageObj_Destroy(old);
                lock (s_paths) { s_paths.Remove(old); s_paths[Handle] = new WeakReference<PdfPathObject>(this); }
                _placeholderStart = false;
            }
            else if (kind == PathPointFlags.FXPT_MOVETO) Native.FPDFPath_MoveTo(Handle, p.X, p.Y);
            else if (kind == PathPointFlags.FXPT_BEZIERTO) _bezier.Add(p);
            else Native.FPDFPath_LineTo(Handle, p.X, p.Y);
            _placeholderStart = false;
            if (_bezier.Count == 3)
            {
                Native.FPDFPath_BezierTo(Handle, _bezier[0].X, _bezier[0].Y, _bezier[1].X, _bezier[1].Y, _bezier[2].X, _bezier[2].Y);
                _bezier.Clear();
            }
            if ((p.Flags & PathPointFlags.FXPT_CLOSEFIGURE) != 0 && _bezier.Count == 0)
                Native.FPDFPath_Close(Handle);
        }

        readonly List<FS_PATHPOINTF> _bezier = new List<FS_PATHPOINTF>();

        public class PathPoints : IEnumerable<FS_PATHPOINTF>
        {
            readonly PdfPathObject _owner;
            readonly List<FS_PATHPOINTF> _points = new List<FS_PATHPOINTF>();
            internal PathPoints(PdfPathObject owner) { _owner = owner; }
            public int Count => _points.Count;
            public void Add(FS_PATHPOINTF point) { _points.Add(point); _owner.Append(point); }
            public IEnumerator<FS_PATHPOINTF> GetEnumerator() => _points.GetEnumerator();
            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }
    }

    public class PdfImageObject : PdfPageObject
    {
        PdfTypeStream _stream;

        public static PdfImageObject Create(PdfDocument document)
        {
            var o = new PdfImageObject { Document = document };
            o.Handle = Native.FPDFPageObj_NewImageObj(document.Handle);
            return o;
        }

        /// <summary>An image object showing <paramref name="bitmap"/> as a unit square moved to (x, y).</summary>
        public static PdfImageObject Create(PdfDocument document, PdfBitmap bitmap, float x, float y)
        {
            var o = Create(document);
            o.SetBitmap(bitmap);
            o.Transform(1, 0, 0, 1, x, y);
            return o;
        }

        public FS_MATRIX Matrix { get => GetMatrix(); set => SetMatrix(value); }

        int _width, _height;

        public void SetBitmap(PdfBitmap bitmap)
        {
            _width = bitmap.Width; _height = bitmap.Height;
            Native.FPDFImageObj_SetBitmap(IntPtr.Zero, 0, Handle, bitmap.Handle);
        }

        /// <summary>
        /// Called when the object goes onto a page: a CCITT fax stream the engine put into Stream
        /// (PDFium's C API cannot take encoded image data) is decoded through a TIFF wrapper by
        /// System.Drawing and set as the image's bitmap, with the PDF meaning of BlackIs1 and Decode.
        /// </summary>
        internal void ApplyEncodedStream()
        {
            if (_stream == null || _stream.Dictionary.GetName("Filter") != "CCITTFaxDecode") return;
            byte[] data = _stream.DecodedData;
            if (data.Length == 0) return;
            var parms = _stream.Dictionary["DecodeParms"]?.As<PdfTypeDictionary>();
            int k = parms?["K"]?.As<PdfTypeNumber>()?.IntValue ?? 0;
            int cols = parms?["Columns"]?.As<PdfTypeNumber>()?.IntValue ?? (_width > 0 ? _width : 1728);
            int rows = parms?["Rows"]?.As<PdfTypeNumber>()?.IntValue ?? _height;
            bool blackIs1 = parms?["BlackIs1"]?.As<PdfTypeBoolean>()?.Value ?? false;
            var decode = _stream.Dictionary.GetNumbers("Decode");
            bool invert = blackIs1 ^ (decode != null && decode.Length == 2 && decode[0] > decode[1]);
            using (var tiff = new MemoryStream(FaxTiff.Wrap(data, cols, rows, k, invert)))
            using (var img = System.Drawing.Image.FromStream(tiff))
            using (var gray = new Bitmap(cols, rows, System.Drawing.Imaging.PixelFormat.Format24bppRgb))
            {
                using (var g = Graphics.FromImage(gray)) g.DrawImage(img, 0, 0, cols, rows);
                var bd = gray.LockBits(new Rectangle(0, 0, cols, rows), System.Drawing.Imaging.ImageLockMode.ReadOnly, gray.PixelFormat);
                using (var bmp = new PdfBitmap(cols, rows, BitmapFormats.FXDIB_8bppMask))
                {
                    var row = new byte[bd.Stride];
                    var dst = new byte[bmp.Stride];
                    for (int y = 0; y < rows; y++)
                    {
                        Marshal.Copy(bd.Scan0 + y * bd.Stride, row, 0, row.Length);
                        for (int x = 0; x < cols; x++) dst[x] = row[x * 3];
                        Marshal.Copy(dst, 0, bmp.Buffer + y * bmp.Stride, dst.Length);
                    }
                    gray.UnlockBits(bd);
                    SetBitmap(bmp);
                }
            }
            _stream = null;
        }

        /// <summary>The decoded image as a new bitmap.</summary>
        public PdfBitmap Bitmap
        {
            get
            {
                IntPtr h = Native.FPDFImageObj_GetBitmap(Handle);
                return h == IntPtr.Zero ? null : new PdfBitmap(h);
            }
        }

        public void LoadJpegFile(byte[] jpeg)
        {
            var pin = GCHandle.Alloc(jpeg, GCHandleType.Pinned);
            try
            {
                IntPtr basePtr = pin.AddrOfPinnedObject();
                Native.GetBlockFn getBlock = (param, position, buf, size) =>
                {
                    if (position + size > (ulong)jpeg.Length) return 0;
                    Marshal.Copy(jpeg, (int)position, buf, (int)size);
                    return 1;
                };
                var fa = new Native.FileAccess { m_FileLen = (ulong)jpeg.Length, m_GetBlock = Marshal.GetFunctionPointerForDelegate(getBlock), m_Param = basePtr };
                Native.FPDFImageObj_LoadJpegFileInline(IntPtr.Zero, 0, Handle, ref fa);
                GC.KeepAlive(getBlock);
            }
            finally { pin.Free(); }
        }

        public void LoadJpegFile(string path) => LoadJpegFile(File.ReadAllBytes(path));

        /// <summary>
        /// The image XObject's stream as far as the engine writes it (content and dictionary). PDFium's
        /// C API cannot put encoded image data into an image object: a CCITT fax stream is decoded
        /// when the object is added to a page (see ApplyEncodedStream); other entries are not written.
        /// </summary>
        public PdfTypeStream Stream => _stream ?? (_stream = PdfTypeStream.Create());
    }

    /// <summary>A one-strip TIFF around CCITT fax data (G4 for K &lt; 0, G3 otherwise).</summary>
    internal static class FaxTiff
    {
        internal static byte[] Wrap(byte[] fax, int width, int height, int k, bool blackIsZero)
        {
            var entries = new List<int[]>
            {
                new[] { 256, 4, width }, new[] { 257, 4, height }, new[] { 258, 3, 1 },
                new[] { 259, 3, k < 0 ? 4 : 3 }, new[] { 262, 3, blackIsZero ? 1 : 0 },
                new[] { 273, 4, 0 }, new[] { 277, 3, 1 }, new[] { 278, 4, height }, new[] { 279, 4, fax.Length },
            };
            if (k >= 0) entries.Add(new[] { 292, 4, k > 0 ? 1 : 0 });
            entries.Sort((a, b) => a[0].CompareTo(b[0]));
            int ifdSize = 2 + entries.Count * 12 + 4;
            int dataOffset = 8 + ifdSize;
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write((byte)'I'); w.Write((byte)'I'); w.Write((short)42); w.Write(8);
            w.Write((short)entries.Count);
            foreach (var e in entries)
            {
                w.Write((short)e[0]); w.Write((short)e[1]); w.Write(1);
                int value = e[0] == 273 ? dataOffset : e[2];
                if (e[1] == 3) { w.Write((short)value); w.Write((short)0); } else w.Write(value);
            }
            w.Write(0);
            w.Write(fax);
            return ms.ToArray();
        }
    }

    public class PdfFont
    {
        public IntPtr Handle { get; private set; }
        public PdfDocument Document { get; private set; }

        static readonly Dictionary<FontStockNames, string> s_stock = new Dictionary<FontStockNames, string>
        {
            { FontStockNames.Courier, "Courier" }, { FontStockNames.CourierBold, "Courier-Bold" },
            { FontStockNames.CourierBoldOblique, "Courier-BoldOblique" }, { FontStockNames.CourierOblique, "Courier-Oblique" },
            { FontStockNames.Helvetica, "Helvetica" }, { FontStockNames.HelveticaBold, "Helvetica-Bold" },
            { FontStockNames.HelveticaBoldOblique, "Helvetica-BoldOblique" }, { FontStockNames.HelveticaOblique, "Helvetica-Oblique" },
            { FontStockNames.TimesRoman, "Times-Roman" }, { FontStockNames.TimesBold, "Times-Bold" },
            { FontStockNames.TimesBoldItalic, "Times-BoldItalic" }, { FontStockNames.TimesItalic, "Times-Italic" },
            { FontStockNames.Symbol, "Symbol" }, { FontStockNames.ZapfDingbats, "ZapfDingbats" },
            { FontStockNames.Arial, "Helvetica" }, { FontStockNames.ArialBold, "Helvetica-Bold" },
            { FontStockNames.ArialBoldItalic, "Helvetica-BoldOblique" }, { FontStockNames.ArialItalic, "Helvetica-Oblique" },
        };

        /// <summary>One of the 14 standard PDF fonts (Arial maps to Helvetica).</summary>
        public static PdfFont CreateStock(PdfDocument document, FontStockNames font)
            => new PdfFont { Document = document, Handle = Native.FPDFText_LoadStandardFont(document.Handle, s_stock[font]) };

        /// <summary>A system font by face name ("Arial,BoldItalic" style suffixes allowed), embedded as TrueType.</summary>
        public static PdfFont CreateFont(PdfDocument document, string faceName, bool isTrueType, object flags, object weight, int italicAngle, object charset, bool isVertical)
        {
            // In this stub isTrueType and italicAngle are ignored, and charset and isVertical are
            // passed on but never used. The font is always found through fc-match and loaded as a
            // CID TrueType font, or is a Helvetica standard font when no file is found. The SDK
            // builds the font from these arguments.
            string name = faceName ?? "";
            string style = "";
            int comma = name.IndexOf(',');
            if (comma >= 0) { style = name.Substring(comma + 1); name = name.Substring(0, comma); }
            bool bold = style.IndexOf("Bold", StringComparison.OrdinalIgnoreCase) >= 0 || ToInt(weight) > 500;
            bool italic = style.IndexOf("Italic", StringComparison.OrdinalIgnoreCase) >= 0 || (ToInt(flags) & 64) != 0;
            return CreateFont(document, name, charset, bold, italic, isVertical);
        }

        public static PdfFont CreateFont(PdfDocument document, string faceName, object charset, bool bold, bool italic, bool isVertical)
        {
            byte[] data = FindSystemFont(faceName, bold, italic);
            if (data != null)
            {
                IntPtr h = Native.FPDFText_LoadFont(document.Handle, data, (uint)data.Length, 2, true);
                if (h != IntPtr.Zero) return new PdfFont { Document = document, Handle = h };
            }
            var stock = bold ? (italic ? FontStockNames.HelveticaBoldOblique : FontStockNames.HelveticaBold)
                             : (italic ? FontStockNames.HelveticaOblique : FontStockNames.Helvetica);
            return CreateStock(document, stock);
        }

        /// <summary>A font from its file bytes (TrueType/OpenType), embedded.</summary>
        public static PdfFont CreateEmbeddedFont(PdfDocument document, byte[] fontData, object charset, bool isVertical)
            => new PdfFont { Document = document, Handle = Native.FPDFText_LoadFont(document.Handle, fontData, (uint)fontData.Length, 2, true) };

        static int ToInt(object o)
        {
            try { return o == null ? 0 : Convert.ToInt32(o); } catch { return 0; }
        }

        static byte[] FindSystemFont(string face, bool bold, bool italic)
        {
            try
            {
                string pattern = (string.IsNullOrEmpty(face) ? "sans" : face) + (bold ? ":bold" : "") + (italic ? ":italic" : "") + ":fontformat=TrueType";
                var psi = new ProcessStartInfo("fc-match", "-f \"%{file}\" \"" + pattern.Replace("\"", "") + "\"")
                { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
                using (var p = Process.Start(psi))
                {
                    string file = p.StandardOutput.ReadToEnd().Trim();
                    p.WaitForExit();
                    return File.Exists(file) ? File.ReadAllBytes(file) : null;
                }
            }
            catch { return null; }
        }
    }
}

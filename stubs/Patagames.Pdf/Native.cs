// Replaces Patagames Pdfium.Net SDK (its native layer), written from the engine's callers, not from
// the maker's code. Plain DllImport declarations of PDFium's public C API (libpdfium.so from the
// served package bblanchon.PDFium.Linux), used by the replacement classes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Patagames.Pdf
{
    internal static class Native
    {
        const string Lib = "pdfium";
        static readonly object s_initLock = new object();
        static bool s_initialized;

        internal static void EnsureInit()
        {
            lock (s_initLock)
            {
                if (s_initialized) return;
                FPDF_InitLibrary();
                s_initialized = true;
            }
        }

        // ---- library, documents
        [DllImport(Lib)] internal static extern void FPDF_InitLibrary();
        [DllImport(Lib)] internal static extern uint FPDF_GetLastError();
        [DllImport(Lib)] internal static extern IntPtr FPDF_LoadMemDocument64(IntPtr data, UIntPtr size, [MarshalAs(UnmanagedType.LPStr)] string password);
        [DllImport(Lib)] internal static extern IntPtr FPDF_CreateNewDocument();
        [DllImport(Lib)] internal static extern void FPDF_CloseDocument(IntPtr doc);
        [DllImport(Lib)] internal static extern int FPDF_GetPageCount(IntPtr doc);
        [DllImport(Lib)] internal static extern bool FPDF_GetFileVersion(IntPtr doc, out int version);
        [DllImport(Lib)] internal static extern ulong FPDF_GetMetaText(IntPtr doc, [MarshalAs(UnmanagedType.LPStr)] string tag, byte[] buffer, ulong buflen);
        [DllImport(Lib)] internal static extern bool FPDF_ImportPagesByIndex(IntPtr dest, IntPtr src, int[] indices, ulong length, int index);
        [DllImport(Lib)] internal static extern bool FPDF_SaveWithVersion(IntPtr doc, ref FileWrite fileWrite, uint flags, int fileVersion);

        [StructLayout(LayoutKind.Sequential)]
        internal struct FileWrite
        {
            public int version;
            public IntPtr WriteBlock;
        }
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate int WriteBlockFn(IntPtr self, IntPtr data, ulong size);

        // ---- pages
        [DllImport(Lib)] internal static extern IntPtr FPDF_LoadPage(IntPtr doc, int index);
        [DllImport(Lib)] internal static extern void FPDF_ClosePage(IntPtr page);
        [DllImport(Lib)] internal static extern float FPDF_GetPageWidthF(IntPtr page);
        [DllImport(Lib)] internal static extern float FPDF_GetPageHeightF(IntPtr page);
        [DllImport(Lib)] internal static extern int FPDFPage_GetRotation(IntPtr page);
        [DllImport(Lib)] internal static extern void FPDFPage_SetRotation(IntPtr page, int rotate);
        [DllImport(Lib)] internal static extern IntPtr FPDFPage_New(IntPtr doc, int index, double width, double height);
        [DllImport(Lib)] internal static extern void FPDFPage_Delete(IntPtr doc, int index);
        [DllImport(Lib)] internal static extern bool FPDFPage_GetMediaBox(IntPtr page, out float left, out float bottom, out float right, out float top);
        [DllImport(Lib)] internal static extern bool FPDFPage_GetCropBox(IntPtr page, out float left, out float bottom, out float right, out float top);
        [DllImport(Lib)] internal static extern void FPDFPage_SetMediaBox(IntPtr page, float left, float bottom, float right, float top);
        [DllImport(Lib)] internal static extern void FPDFPage_SetCropBox(IntPtr page, float left, float bottom, float right, float top);
        [DllImport(Lib)] internal static extern bool FPDFPage_GenerateContent(IntPtr page);
        [DllImport(Lib)] internal static extern void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page, int x, int y, int w, int h, int rotate, int flags);

        // ---- forms
        [DllImport(Lib)] internal static extern IntPtr FPDFDOC_InitFormFillEnvironment(IntPtr doc, IntPtr formInfo);
        [DllImport(Lib)] internal static extern void FPDFDOC_ExitFormFillEnvironment(IntPtr form);
        [DllImport(Lib)] internal static extern void FORM_OnAfterLoadPage(IntPtr page, IntPtr form);
        [DllImport(Lib)] internal static extern void FORM_OnBeforeClosePage(IntPtr page, IntPtr form);
        [DllImport(Lib)] internal static extern void FPDF_FFLDraw(IntPtr form, IntPtr bitmap, IntPtr page, int x, int y, int w, int h, int rotate, int flags);

        // ---- bitmaps
        [DllImport(Lib)] internal static extern IntPtr FPDFBitmap_Create(int width, int height, int alpha);
        [DllImport(Lib)] internal static extern IntPtr FPDFBitmap_CreateEx(int width, int height, int format, IntPtr firstScan, int stride);
        [DllImport(Lib)] internal static extern void FPDFBitmap_Destroy(IntPtr bitmap);
        [DllImport(Lib)] internal static extern int FPDFBitmap_GetFormat(IntPtr bitmap);
        [DllImport(Lib)] internal static extern bool FPDFBitmap_FillRect(IntPtr bitmap, int left, int top, int width, int height, ulong color);
        [DllImport(Lib)] internal static extern IntPtr FPDFBitmap_GetBuffer(IntPtr bitmap);
        [DllImport(Lib)] internal static extern int FPDFBitmap_GetWidth(IntPtr bitmap);
        [DllImport(Lib)] internal static extern int FPDFBitmap_GetHeight(IntPtr bitmap);
        [DllImport(Lib)] internal static extern int FPDFBitmap_GetStride(IntPtr bitmap);

        // ---- page objects
        [DllImport(Lib)] internal static extern int FPDFPage_CountObjects(IntPtr page);
        [DllImport(Lib)] internal static extern IntPtr FPDFPage_GetObject(IntPtr page, int index);
        [DllImport(Lib)] internal static extern void FPDFPage_InsertObject(IntPtr page, IntPtr obj);
        [DllImport(Lib)] internal static extern bool FPDFPage_InsertObjectAtIndex(IntPtr page, IntPtr obj, UIntPtr index);
        [DllImport(Lib)] internal static extern bool FPDFPage_RemoveObject(IntPtr page, IntPtr obj);
        [DllImport(Lib)] internal static extern void FPDFPageObj_Destroy(IntPtr obj);
        [DllImport(Lib)] internal static extern int FPDFPageObj_GetType(IntPtr obj);
        [DllImport(Lib)] internal static extern bool FPDFPageObj_GetBounds(IntPtr obj, out float left, out float bottom, out float right, out float top);
        [DllImport(Lib)] internal static extern void FPDFPageObj_Transform(IntPtr obj, double a, double b, double c, double d, double e, double f);
        [DllImport(Lib)] internal static extern bool FPDFPageObj_GetMatrix(IntPtr obj, out NativeMatrix matrix);
        [DllImport(Lib)] internal static extern bool FPDFPageObj_SetMatrix(IntPtr obj, ref NativeMatrix matrix);
        [DllImport(Lib)] internal static extern bool FPDFPageObj_SetFillColor(IntPtr obj, uint r, uint g, uint b, uint a);
        [DllImport(Lib)] internal static extern bool FPDFPageObj_GetFillColor(IntPtr obj, out uint r, out uint g, out uint b, out uint a);
        [DllImport(Lib)] internal static extern bool FPDFPageObj_SetStrokeColor(IntPtr obj, uint r, uint g, uint b, uint a);
        [DllImport(Lib)] internal static extern bool FPDFPageObj_GetStrokeColor(IntPtr obj, out uint r, out uint g, out uint b, out uint a);
        [DllImport(Lib)] internal static extern bool FPDFPageObj_SetStrokeWidth(IntPtr obj, float width);

        [StructLayout(LayoutKind.Sequential)]
        internal struct NativeMatrix { public float a, b, c, d, e, f; }

        // ---- paths
        [DllImport(Lib)] internal static extern IntPtr FPDFPageObj_CreateNewPath(float x, float y);
        [DllImport(Lib)] internal static extern bool FPDFPath_MoveTo(IntPtr path, float x, float y);
        [DllImport(Lib)] internal static extern bool FPDFPath_LineTo(IntPtr path, float x, float y);
        [DllImport(Lib)] internal static extern bool FPDFPath_BezierTo(IntPtr path, float x1, float y1, float x2, float y2, float x3, float y3);
        [DllImport(Lib)] internal static extern bool FPDFPath_Close(IntPtr path);
        [DllImport(Lib)] internal static extern bool FPDFPath_SetDrawMode(IntPtr path, int fillMode, bool stroke);

        // ---- text objects and fonts
        [DllImport(Lib)] internal static extern IntPtr FPDFText_LoadStandardFont(IntPtr doc, [MarshalAs(UnmanagedType.LPStr)] string font);
        [DllImport(Lib)] internal static extern IntPtr FPDFText_LoadFont(IntPtr doc, byte[] data, uint size, int fontType, bool cid);
        [DllImport(Lib)] internal static extern void FPDFFont_Close(IntPtr font);
        [DllImport(Lib)] internal static extern IntPtr FPDFPageObj_CreateTextObj(IntPtr doc, IntPtr font, float size);
        [DllImport(Lib)] internal static extern bool FPDFText_SetText(IntPtr textObj, [MarshalAs(UnmanagedType.LPWStr)] string text);
        [DllImport(Lib)] internal static extern ulong FPDFTextObj_GetText(IntPtr textObj, IntPtr textPage, byte[] buffer, ulong length);
        [DllImport(Lib)] internal static extern bool FPDFTextObj_GetFontSize(IntPtr textObj, out float size);
        [DllImport(Lib)] internal static extern IntPtr FPDFTextObj_GetFont(IntPtr textObj);
        [DllImport(Lib)] internal static extern int FPDFTextObj_GetTextRenderMode(IntPtr textObj);
        [DllImport(Lib)] internal static extern bool FPDFTextObj_SetTextRenderMode(IntPtr textObj, int mode);

        // ---- text pages
        [DllImport(Lib)] internal static extern IntPtr FPDFText_LoadPage(IntPtr page);
        [DllImport(Lib)] internal static extern void FPDFText_ClosePage(IntPtr textPage);
        [DllImport(Lib)] internal static extern int FPDFText_GetBoundedText(IntPtr textPage, double left, double top, double right, double bottom, byte[] buffer, int buflen);

        // ---- images
        [DllImport(Lib)] internal static extern IntPtr FPDFPageObj_NewImageObj(IntPtr doc);
        [DllImport(Lib)] internal static extern bool FPDFImageObj_SetBitmap(IntPtr pages, int count, IntPtr imageObj, IntPtr bitmap);
        [DllImport(Lib)] internal static extern bool FPDFImageObj_LoadJpegFileInline(IntPtr pages, int count, IntPtr imageObj, ref FileAccess fileAccess);
        [DllImport(Lib)] internal static extern IntPtr FPDFImageObj_GetBitmap(IntPtr imageObj);

        [StructLayout(LayoutKind.Sequential)]
        internal struct FileAccess
        {
            public ulong m_FileLen;
            public IntPtr m_GetBlock;
            public IntPtr m_Param;
        }
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate int GetBlockFn(IntPtr param, ulong position, IntPtr buf, ulong size);

        // ---- annotations
        [DllImport(Lib)] internal static extern int FPDFPage_GetAnnotCount(IntPtr page);
        [DllImport(Lib)] internal static extern IntPtr FPDFPage_GetAnnot(IntPtr page, int index);
        [DllImport(Lib)] internal static extern int FPDFPage_GetAnnotIndex(IntPtr page, IntPtr annot);
        [DllImport(Lib)] internal static extern void FPDFPage_CloseAnnot(IntPtr annot);
        [DllImport(Lib)] internal static extern bool FPDFPage_RemoveAnnot(IntPtr page, int index);
        [DllImport(Lib)] internal static extern IntPtr FPDFPage_CreateAnnot(IntPtr page, int subtype);
        [DllImport(Lib)] internal static extern int FPDFAnnot_GetSubtype(IntPtr annot);
        [DllImport(Lib)] internal static extern int FPDFAnnot_GetFlags(IntPtr annot);
        [DllImport(Lib)] internal static extern bool FPDFAnnot_SetFlags(IntPtr annot, int flags);
        [DllImport(Lib)] internal static extern bool FPDFAnnot_SetRect(IntPtr annot, ref NativeRect rect);
        [DllImport(Lib)] internal static extern bool FPDFAnnot_SetColor(IntPtr annot, int type, uint r, uint g, uint b, uint a);
        [DllImport(Lib)] internal static extern bool FPDFAnnot_SetBorder(IntPtr annot, float h, float v, float width);
        [DllImport(Lib)] internal static extern bool FPDFAnnot_SetURI(IntPtr annot, [MarshalAs(UnmanagedType.LPStr)] string uri);
        [DllImport(Lib)] internal static extern bool FPDFAnnot_AppendObject(IntPtr annot, IntPtr obj);
        [DllImport(Lib)] internal static extern IntPtr FPDFAnnot_GetFileAttachment(IntPtr annot);

        [StructLayout(LayoutKind.Sequential)]
        internal struct NativeRect { public float left, top, right, bottom; }

        // ---- bookmarks and destinations
        [DllImport(Lib)] internal static extern IntPtr FPDFBookmark_GetFirstChild(IntPtr doc, IntPtr bookmark);
        [DllImport(Lib)] internal static extern IntPtr FPDFBookmark_GetNextSibling(IntPtr doc, IntPtr bookmark);
        [DllImport(Lib)] internal static extern ulong FPDFBookmark_GetTitle(IntPtr bookmark, byte[] buffer, ulong buflen);
        [DllImport(Lib)] internal static extern IntPtr FPDFBookmark_GetDest(IntPtr doc, IntPtr bookmark);
        [DllImport(Lib)] internal static extern IntPtr FPDFBookmark_GetAction(IntPtr bookmark);
        [DllImport(Lib)] internal static extern IntPtr FPDFAction_GetDest(IntPtr doc, IntPtr action);
        [DllImport(Lib)] internal static extern int FPDFDest_GetDestPageIndex(IntPtr doc, IntPtr dest);
        [DllImport(Lib)] internal static extern ulong FPDFDest_GetView(IntPtr dest, out ulong numParams, float[] parameters);
        [DllImport(Lib)] internal static extern bool FPDFDest_GetLocationInPage(IntPtr dest, out bool hasX, out bool hasY, out bool hasZoom, out float x, out float y, out float zoom);

        // ---- attachments
        [DllImport(Lib)] internal static extern int FPDFDoc_GetAttachmentCount(IntPtr doc);
        [DllImport(Lib)] internal static extern IntPtr FPDFDoc_GetAttachment(IntPtr doc, int index);
        [DllImport(Lib)] internal static extern IntPtr FPDFDoc_AddAttachment(IntPtr doc, [MarshalAs(UnmanagedType.LPWStr)] string name);
        [DllImport(Lib)] internal static extern bool FPDFDoc_DeleteAttachment(IntPtr doc, int index);
        [DllImport(Lib)] internal static extern ulong FPDFAttachment_GetName(IntPtr attachment, byte[] buffer, ulong buflen);
        [DllImport(Lib)] internal static extern bool FPDFAttachment_GetFile(IntPtr attachment, byte[] buffer, ulong buflen, out ulong outBuflen);
        [DllImport(Lib)] internal static extern bool FPDFAttachment_SetFile(IntPtr attachment, IntPtr doc, byte[] contents, ulong len);
        [DllImport(Lib)] internal static extern bool FPDFAttachment_HasKey(IntPtr attachment, [MarshalAs(UnmanagedType.LPStr)] string key);
        [DllImport(Lib)] internal static extern ulong FPDFAttachment_GetStringValue(IntPtr attachment, [MarshalAs(UnmanagedType.LPStr)] string key, byte[] buffer, ulong buflen);
        [DllImport(Lib)] internal static extern bool FPDFAttachment_SetStringValue(IntPtr attachment, [MarshalAs(UnmanagedType.LPStr)] string key, [MarshalAs(UnmanagedType.LPWStr)] string value);

        // ---- helpers for the UTF-16LE "two-call" getters
        internal delegate ulong Utf16Getter(byte[] buffer, ulong buflen);

        internal static string GetUtf16(Utf16Getter getter)
        {
            ulong len = getter(null, 0);
            if (len <= 2) return string.Empty;
            var buf = new byte[len];
            getter(buf, len);
            return Encoding.Unicode.GetString(buf, 0, (int)len - 2);
        }
    }

    /// <summary>Maps fake handles of managed-only objects (COS objects, detached collections) back to them.</summary>
    internal static class HandleTable
    {
        /// <summary>
        /// These handles are counters from 0x10001 up, not native pointers as the SDK's Handle
        /// values are, so they mean something only to Get and must not reach a PDFium call. Entries
        /// are weak, so Get gives null once the object is collected; dead entries are purged only
        /// when the map grows past 4096.
        /// </summary>
        static readonly Dictionary<IntPtr, WeakReference> s_map = new Dictionary<IntPtr, WeakReference>();
        static long s_next = 0x10000;

        internal static IntPtr Register(object o)
        {
            lock (s_map)
            {
                if (s_map.Count > 4096)
                    foreach (var dead in s_map.Where(kv => !kv.Value.IsAlive).Select(kv => kv.Key).ToList())
                        s_map.Remove(dead);
                var h = new IntPtr(++s_next);
                s_map[h] = new WeakReference(o);
                return h;
            }
        }

        internal static object Get(IntPtr h)
        {
            lock (s_map)
                return s_map.TryGetValue(h, out var w) ? w.Target : null;
        }
    }
}

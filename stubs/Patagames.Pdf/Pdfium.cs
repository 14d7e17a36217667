// Replaces Patagames Pdfium.Net SDK (class Patagames.Pdf.Pdfium: raw FPDF_* calls), written from the
// engine's callers, not from the maker's code. Hands on to PDFium's C API (DllImport "pdfium", the
// libpdfium.so of the served package bblanchon.PDFium.Linux).
using System;
using System.Runtime.InteropServices;
using Patagames.Pdf.Net;
using Patagames.Pdf.Net.BasicTypes;

namespace Patagames.Pdf
{
    /// <summary>The raw calls the engine makes through <c>using static Patagames.Pdf.Pdfium</c>.</summary>
    public static class Pdfium
    {
        /// <summary>Progress callback of FPDFPage_GenerateContentEx.</summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate bool GenerateContentCallback(IntPtr userData, int current, int total);

        public static bool FPDFPage_GetMediaBox(IntPtr page, out float left, out float bottom, out float right, out float top)
        {
            return Native.FPDFPage_GetMediaBox(page, out left, out bottom, out right, out top);
        }

        public static void FPDFPage_SetMediaBox(IntPtr page, float left, float bottom, float right, float top)
        {
            Native.FPDFPage_SetMediaBox(page, left, bottom, right, top);
        }

        public static bool FPDFPage_GetCropBox(IntPtr page, out float left, out float bottom, out float right, out float top)
        {
            return Native.FPDFPage_GetCropBox(page, out left, out bottom, out right, out top);
        }

        public static void FPDFPage_SetCropBox(IntPtr page, float left, float bottom, float right, float top)
        {
            Native.FPDFPage_SetCropBox(page, left, bottom, right, top);
        }

        /// <summary>Bounds of a page object; with a matrix, the box is transformed by it.</summary>
        public static bool FPDFPageObj_GetBBox(IntPtr pageObj, FS_MATRIX matrix, out float left, out float bottom, out float right, out float top)
        {
            bool ok = Native.FPDFPageObj_GetBounds(pageObj, out left, out bottom, out right, out top);
            if (ok && matrix != null)
            {
                var r = matrix.TransformRect(new FS_RECTF(left, top, right, bottom));
                left = r.left; bottom = r.bottom; right = r.right; top = r.top;
            }
            return ok;
        }

        public static bool FPDFPageObj_SetLineWidth(IntPtr pageObj, float width)
        {
            PdfPathObject.NoteStrokeWidth(pageObj, width);
            return Native.FPDFPageObj_SetStrokeWidth(pageObj, width);
        }

        public static bool FPDFPage_GenerateContent(IntPtr page)
        {
            return PdfPage.GenerateContentFor(page);
        }

        /// <summary>PDFium has no progress-reporting variant; the callback is called once at the end.</summary>
        public static bool FPDFPage_GenerateContentEx(IntPtr page, IntPtr resDict, GenerateContentCallback callback, IntPtr userData)
        {
            bool ok = FPDFPage_GenerateContent(page);
            callback?.Invoke(userData, 1, 1);
            return ok;
        }

        /// <summary>
        /// PDFium's C API cannot write page objects into an arbitrary stream. The objects of the
        /// collection are kept with the stream; when the annotation that owns the stream reaches the
        /// page, PDFium builds its appearance from them (see PdfPage).
        /// </summary>
        public static bool FPDF_GenerateContentToStream(IntPtr document, IntPtr pageObjects, IntPtr stream, IntPtr userData)
        {
            var coll = HandleTable.Get(pageObjects) as PdfPageObjectsCollection;
            var strm = HandleTable.Get(stream) as PdfTypeStream;
            if (coll == null || strm == null)
                return false;
            strm.AppearanceObjects = coll;
            return true;
        }
    }
}

/*
 * Converts between GDI+ bitmaps, GP images and PdfBitmaps, renders PDF pages to bitmaps, and edits
 * page dictionaries: annotations, appearance streams, page boxes and rotation. It also removes
 * unreferenced objects, lays source pages out on collage sheets and pads documents for booklet
 * printing, all through the PDFium .NET wrapper. Image data goes through GetPdfFormat or
 * GetPdfFormat_GP into a PdfBitmap, with a 24bpp RGB conversion when the format has no PDFium
 * match. The annotation helpers follow one sequence: build a dictionary, register it in the
 * document's indirect list, then reference it from the array GetAnnotsArray returns.
 * DocumentToCollage ties most pieces together: it rasterizes each listed page with PDFPage2Image,
 * places it as an image, frames it with InsertFrameRect and labels it with AddWatermark. The only
 * shared state is the flag SetLicense uses to initialize the library once.
 */
using GPInterfaceNET;
using static CaldaZa.ITaskProc;
using Patagames.Pdf;
using Patagames.Pdf.Enums;
using Patagames.Pdf.Net;
using Patagames.Pdf.Net.Annotations;
using Patagames.Pdf.Net.BasicTypes;
using static Patagames.Pdf.Pdfium;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using static TaskProcessor.Communicator.Tp_PagesCollage;
using Utils;
using Utils.Gfx;

namespace CaldaZa
{
    /// <summary>
    /// Holds only static members, so every helper is called on the type. Callers pass in the
    /// documents, pages and images to work on and keep ownership of them, except where a method
    /// disposes or replaces a ref argument (ReloadPageToApplyChanges, ValidateAndFixPDF).
    /// </summary>
    public class PDFiumCommon
    {
        // ****************************************************************************************
        #region PDFium-specific objects and functions

        // ****************************************************************************************
        private static bool m_bInitialized;

        // GP image pixel types
        private const uint GP_PIXELTYPE_BW = 0x01010101;
        /// <summary>
        /// Pixel type codes, compared for equality with GPImageWrapper.Info.pixelType in
        /// GetPdfFormat_GP and GetPalette_GP. A code not listed here makes GetPdfFormat_GP report
        /// FXDIB_Invalid, which CreateBitmap_GP answers with a conversion to 24bpp RGB.
        /// </summary>
        private const uint GP_PIXELTYPE_1BPP = 0x02010101;
        private const uint GP_PIXELTYPE_8BPP = 0x02010108;
        private const uint GP_PIXELTYPE_24BPP_RGB = 0x03010308;
        private const uint GP_PIXELTYPE_32BPP_RGB = 0x43010408;
        private const uint GP_PIXELTYPE_32BPP_ARGB = 0x83010408;

        // ****************************************************************************************
        public static void SetLicense(string sLogFilePath)
        {
            Logging.SpannedMsgToLog(
                sLogFilePath,
                "PDFiumCommon.SetLicense() entry point");

            // Entry is logged on every call, but initialization runs only on the first.
            // m_bInitialized is set after the try block even when Initialize throws, so a failed
            // start is logged once and never retried by later calls.
            if (m_bInitialized == false)
            {
                try
                {
                    PdfCommon.Initialize(
                        "PDFIUM-LICENSE-KEY-PLACEHOLDER",
                        null,
                        null);
                }
                catch (Exception ex)
                {
                    Logging.ErrorMsgToLog(
                        sLogFilePath,
                        "PDFiumCommon.SetLicense() failed. Error message: " + ex.Message);
                }
                m_bInitialized = true;
            }
        } // SetLicense()

        // ***************************************************************************************
        public static int GetMaxImageHeight(int w, int h, BitmapFormats fmt)
        {
            // Returns how many rows of width w fit in a buffer of three quarters of 2^30 bytes. h
            // only gates the call: a zero or negative size returns 0, and otherwise the result
            // does not depend on it. RengderPageGDI compares the result with the bitmap height to
            // choose between an in-memory PdfBitmap and drawing straight to Graphics.
            if (w <= 0 || h <= 0)
                return 0;
            // Bytes per row are estimated as (w * bpp + 31) / 8, using the low byte of the format
            // value as bpp, with 0.5 added before Math.Round. For w = 1000 and a low byte of 32:
            // (32000 + 31) * 4 / 32.0 = 4003.875, plus 0.5 gives 4004.375, rounded to 4004.
            int size = (int)Math.Round(0.5 + (w * ((int)(fmt) & 0xff) + 31) * 4 / 32.0);
            // Continuing the example, 0.75 * 1073741824 / 4004 is about 201125.47, giving 201125
            // rows; a taller bitmap would be rendered through Graphics instead.
            return (int)(Math.Round(0.75 * ((double)(1L << 30) / size)));
        }

        // ***************************************************************************************
        public static int[] GetPalette(Bitmap image)
        {
            // Copies the GDI+ palette entries in order as ARGB integers, the form assigned to
            // PdfBitmap.Palette in this file; a bitmap with no palette entries yields an empty
            // array.
            int nPaletteSize = image.Palette.Entries.Length;
            int[] pal = new int[nPaletteSize];

            for (int i = 0; i <= nPaletteSize - 1; i++)
            {
                Color clr = (Color)image.Palette.Entries.GetValue(i);
                pal[i] = clr.ToArgb();
            }
            return pal;
        } // GetPalette()

        // ****************************************************************************************
        public static int[] GetPalette_GP(GPImageWrapper gpImg)
        {
            // Takes 256 entries only for the 8bpp GP type and 2 for every other type, so it suits
            // the indexed types that GetPdfFormat_GP routes here. Info.pal must hold at least that
            // many values, or the indexing throws.
            int nPaletteSize = gpImg.Info.pixelType == GP_PIXELTYPE_8BPP ? 256 : 2;
            int[] pal = new int[nPaletteSize];
            for (int i = 0; i <= nPaletteSize - 1; i++)
            {
                pal[i] = (int)gpImg.Info.pal[i];
            }
            return pal;
        } // GetPalette_GP()

        // ****************************************************************************************
        public static void GetPdfFormat(Bitmap image, ref BitmapFormats pdfFormat, ref int[] palette)
        {
            // Palette is cleared first, so only the two indexed formats return one. Every
            // unmatched pixel format yields FXDIB_Invalid, which CreateBitmap treats as a request
            // to convert the image to 24bpp RGB first.
            palette = null;
            switch (image.PixelFormat)
            {
                case PixelFormat.Format1bppIndexed:
                    pdfFormat = BitmapFormats.FXDIB_1bppRgb;
                    palette = GetPalette(image);
                    break;
                case PixelFormat.Format8bppIndexed:
                    pdfFormat = BitmapFormats.FXDIB_8bppRgb;
                    palette = GetPalette(image);
                    break;
                case PixelFormat.Format24bppRgb:
                    pdfFormat = BitmapFormats.FXDIB_Rgb;
                    break;
                case PixelFormat.Format32bppArgb:
                // Both 32-bit alpha layouts map to FXDIB_Argb; this method only chooses the format
                // and touches no pixels.
                case PixelFormat.Format32bppPArgb:
                    pdfFormat = BitmapFormats.FXDIB_Argb;
                    break;
                case PixelFormat.Format32bppRgb:
                    pdfFormat = BitmapFormats.FXDIB_Rgb32;
                    break;
                default:
                    pdfFormat = BitmapFormats.FXDIB_Invalid;
                    break;
            }
        } // GetPdfFormat()

        // ****************************************************************************************
        public static void GetPdfFormat_GP(GPImageWrapper gpImg, ref BitmapFormats pdfFormat, ref int[] palette)
        {
            // Same contract as GetPdfFormat, keyed on the GP pixel type code instead of a GDI+
            // PixelFormat: palette stays null unless an indexed type matched, and unknown codes
            // give FXDIB_Invalid.
            palette = null;
            switch (gpImg.Info.pixelType)
            {
                // Both one-bit codes share FXDIB_1bppRgb and a two-entry palette from
                // GetPalette_GP.
                case GP_PIXELTYPE_BW:
                case GP_PIXELTYPE_1BPP:
                    pdfFormat = BitmapFormats.FXDIB_1bppRgb;
                    palette = GetPalette_GP(gpImg);
                    break;
                case GP_PIXELTYPE_8BPP:
                    pdfFormat = BitmapFormats.FXDIB_8bppRgb;
                    palette = GetPalette_GP(gpImg);
                    break;
                case GP_PIXELTYPE_24BPP_RGB:
                    pdfFormat = BitmapFormats.FXDIB_Rgb;
                    break;
                case GP_PIXELTYPE_32BPP_RGB:
                    pdfFormat = BitmapFormats.FXDIB_Rgb32;
                    break;
                case GP_PIXELTYPE_32BPP_ARGB:
                    pdfFormat = BitmapFormats.FXDIB_Argb;
                    break;
                default:
                    pdfFormat = BitmapFormats.FXDIB_Invalid;
                    break;
            }
        } // GetPdfFormat_GP()

        // ****************************************************************************************
        public static PdfBitmap GDIBitmap2PDFBitmap(Bitmap gdiImg, BitmapFormats pdfFormat, int[] pal)
        {
            // Locks the whole image in its own pixel format and hands Scan0 and Stride to the
            // PdfBitmap constructor. pdfFormat must therefore describe that same layout, as
            // GetPdfFormat returns it; otherwise the rows would be read with the wrong bytes per
            // pixel. The bits are unlocked right after the constructor returns.
            BitmapData d = gdiImg.LockBits(new Rectangle(0, 0, gdiImg.Width, gdiImg.Height), ImageLockMode.ReadOnly,
                gdiImg.PixelFormat);

            PdfBitmap pdfImg = new PdfBitmap(gdiImg.Width, gdiImg.Height, pdfFormat, d.Scan0, d.Stride);

            gdiImg.UnlockBits(d);

            // pal is null for non-indexed formats, which leaves the PdfBitmap's palette as the
            // constructor made it.
            if (pal != null)
                pdfImg.Palette = pal;

            return pdfImg;
        } // GDIBitmap2PDFBitmap()

        // ****************************************************************************************
        public static PdfBitmap GDIBitmap2PDFBitmap_GP(GPImageWrapper gpImg, ref RC rc, BitmapFormats pdfFormat, int[] pal)
        {
            PdfBitmap pdfImg = null;
            GpBitmapData d = new GpBitmapData();
            // rc stays Fail until GetPageBitmapData answers. A non-OK answer returns null and
            // leaves that code in rc for the caller.
            rc = RC.Fail;
            try
            {
                rc = gpImg.GetPageBitmapData(out d, lockBits: true);
                if (rc != RC.OK)
                    return null;

                pdfImg = new PdfBitmap(d.Width, d.Height, pdfFormat, d.Scan0, d.Stride);

                if (pal != null)
                    pdfImg.Palette = pal;
            }
            finally
            {
                // The finally block releases the bitmap data on every path, including the early
                // null return, after the PdfBitmap has been built over its Scan0.
                if (d != null)
                    d.Dispose();
            }
            return pdfImg;
        } // GDIBitmap2PDFBitmap_GP()

        // ****************************************************************************************
        public static PdfBitmap CreateBitmap_GP(GPImageWrapper gpImg, ref RC rc)
        {
            // Chooses the PDFium format from the GP pixel type. For an unsupported type it
            // converts gpImg itself to 24bpp RGB, which changes the caller's image, and returns
            // null with the conversion's rc if that fails. pal stays null on that path because
            // GetPdfFormat_GP cleared it.
            BitmapFormats pdfFormat = BitmapFormats.FXDIB_Invalid;
            int[] pal = null;
            GetPdfFormat_GP(gpImg, ref pdfFormat, ref pal);

            if (pdfFormat == BitmapFormats.FXDIB_Invalid)
            {
                rc = gpImg.ConvertColorspace(PixelFormat.Format24bppRgb);
                if (rc != RC.OK)
                    return null;
                pdfFormat = BitmapFormats.FXDIB_Rgb;
            }
            // rc is then set by GDIBitmap2PDFBitmap_GP, so RC.OK together with a non-null bitmap
            // marks success.
            return GDIBitmap2PDFBitmap_GP(gpImg, ref rc, pdfFormat, pal);
        } // CreateBitmap_GP()

        // ****************************************************************************************
        public static PdfBitmap CreateBitmap(Bitmap gdiImg)
        {
            // Supported formats go straight to GDIBitmap2PDFBitmap over gdiImg's locked Scan0,
            // without the Convert step that the conversion path below uses for its temporary copy.
            BitmapFormats pdfFormat = BitmapFormats.FXDIB_Invalid;
            int[] pal = null;

            GetPdfFormat(gdiImg, ref pdfFormat, ref pal);
            // When the format is unsupported, the image is converted to a 24bpp copy. The copy is
            // disposed when the using block ends, so the PdfBitmap built over its buffer is turned
            // into one with a buffer of its own (Convert) before the copy goes.
            if (pdfFormat == BitmapFormats.FXDIB_Invalid)
            {
                RC rc = RC.INVALID_PARAMS;

                using (Bitmap dbl =
                    GPInterface.ConvertColorspaceViaGP(gdiImg, out rc, PixelFormat.Format24bppRgb, null, null, null))
                {
                    // A failed GP conversion returns null; the rc from ConvertColorspaceViaGP is
                    // not passed back to the caller.
                    if (rc != RC.OK)
                        return null;

                    // Format and palette are re-read from the 24bpp copy, which gives FXDIB_Rgb
                    // and a null palette.
                    GetPdfFormat(dbl, ref pdfFormat, ref pal);
                    using (PdfBitmap dblView = GDIBitmap2PDFBitmap(dbl, pdfFormat, pal))
                        return dblView.Convert(pdfFormat);
                }
            }
            else
                return GDIBitmap2PDFBitmap(gdiImg, pdfFormat, pal);
        } // CreateBitmap()

        // ****************************************************************************************
        public static void RemoveRefs(
            PdfIndirectList lst,
            PdfCrossReferenceTable cross,
            PdfTypeBase referredBy,
            int referTo)
        {
            try
            {
                // Compares exact runtime types, so only objects whose type is exactly
                // PdfTypeArray, PdfTypeDictionary or PdfTypeIndirect are handled; any other
                // referrer is left as it is.
                Type t = referredBy.GetType();
                if (t == typeof(PdfTypeArray))
                {
                    PdfTypeArray arr = (PdfTypeArray)referredBy;
                    // Walks from the end so RemoveAt does not shift entries not yet checked. Every
                    // indirect element pointing at object referTo is dropped: [1 0 R, 5 0 R, 5 0
                    // R] with referTo 5 keeps only 1 0 R.
                    for (int i = arr.Count - 1; i >= 0; i--)
                    {
                        if (arr[i].GetType() == typeof(PdfTypeIndirect) && (arr[i] as PdfTypeIndirect).Number == referTo)
                        {
                            arr.RemoveAt(i);
                        }
                    }
                }
                else if (t == typeof(PdfTypeDictionary))
                {
                    PdfTypeDictionary item = (PdfTypeDictionary)referredBy;
                    // Removes every key whose value is an indirect reference to referTo; direct
                    // values and references to other objects stay.
                    foreach (string key in item.Keys)
                    {
                        if (item[key].GetType() == typeof(PdfTypeIndirect) && (item[key] as PdfTypeIndirect).Number == referTo)
                        {
                            item.Remove(key);
                        }
                    }
                }
                else if (t == typeof(PdfTypeIndirect))
                {
                    // When the referrer is itself an indirect reference, referTo is not consulted:
                    // the object it points to is deleted from both the indirect list and the
                    // cross-reference table.
                    int n = (referredBy as PdfTypeIndirect).Number;
                    lst.Remove(n);
                    cross.Remove(n);
                }
            }
            catch (Exception e)
            {
                // Any failure is written to the console and the method returns normally, so
                // callers cannot tell a partial removal from a complete one.
                Console.WriteLine(e.Message);
            }
        } // RemoveRefs()

        // ****************************************************************************************
        public static bool RemoveUnusedObjects000(PdfDocument pdfDoc, ref int nRemovedObjectsQty)
        {
            // Counts objects that are removed because they appear in the cross-reference table but
            // have no entry in the references collection. The count starts at 0 and grows with
            // each removal, so after a false return it holds whatever was removed before the
            // failure.
            nRemovedObjectsQty = 0;

            try
            {
                PdfCrossReferenceTable m_CrossRefTable = PdfCrossReferenceTable.FromPdfDocument(pdfDoc);
                PdfIndirectList m_IndirectList = PdfIndirectList.FromPdfDocument(pdfDoc);
                List<int> lostObjects = new List<int>();

                PdfRefObjectsCollection refColection = PdfRefObjectsCollection.FromPdfDocument(pdfDoc);
                //1. Collect objects which are in the CrossTable but
                //   are NOT in the references collection.

                if (m_CrossRefTable == null || m_IndirectList == null || refColection == null)
                    return false;

                // Collection finishes before any removal, so the table is not changed while it is
                // being enumerated.
                foreach (PdfCrossRefItem im in m_CrossRefTable)
                {
                    if (refColection.GetBy(im.ObjectNumber) == null)
                    {
                        lostObjects.Add(im.ObjectNumber);
                    }
                }

                //2. Now remove from the CrossTable and the IndirectList collected objects.
                for (int i = lostObjects.Count() - 1; i >= 0; i--)
                {
                    // Each lost object number is removed from the indirect list first and then
                    // from the cross-reference table, and counted once.
                    int objNum = lostObjects[i];
                    m_IndirectList.Remove(objNum);
                    m_CrossRefTable.Remove(objNum);
                    nRemovedObjectsQty++;
                }
            }
            catch (Exception e)
            {
                // Any exception turns into false, with the collections left as far as the loop
                // got.
                return false;
            }
            return true;
        } // RemoveUnusedObjects000()

        // ****************************************************************************************
        public static bool RemovingLostReferences(PdfDocument pdfDoc, ref int nRemovedRefsQty)
        {
            // Looks for references whose target has no object (ReferTo null) and strips them from
            // each referrer through RemoveRefs. Returns false only if building the collections or
            // the loop itself throws, since RemoveRefs catches its own errors. nRemovedRefsQty is
            // reset to 0 here.
            nRemovedRefsQty = 0;
            try
            {
                PdfCrossReferenceTable m_CrossRefTable = PdfCrossReferenceTable.FromPdfDocument(pdfDoc);
                PdfIndirectList m_IndirectList = PdfIndirectList.FromPdfDocument(pdfDoc);
                PdfRefObjectsCollection refColection = PdfRefObjectsCollection.FromPdfDocument(pdfDoc);
                foreach (REFOBJ item in refColection)
                {
                    // Only REFOBJ entries whose ReferTo is null are processed; an entry with an
                    // existing target is skipped.
                    if (!(item.ReferTo != null))
                    {
                        int objNum = item.ObjectNumber;
                        foreach (PdfTypeBase r in item.ReferredBy)
                        {
                            RemoveRefs(m_IndirectList, m_CrossRefTable, r, objNum);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                return false;
            }
            return true;
        } // RemovingLostReferences()

        // ****************************************************************************************
        public static FontStockNames FontNameToPdfiumID(string sFontName)
        {
            // Maps a font name to a PDFium stock font. Null and any name not listed give Arial, so
            // plain Arial needs no case of its own.
            if (sFontName == null)
                return FontStockNames.Arial;

            // Spaces are stripped and the text lowercased first, so "Courier Bold Oblique" becomes
            // courierboldoblique and matches CourierBoldOblique. The Arial oblique names map to
            // the ArialItalic stock variants.
            switch (sFontName.Replace(" ", "").ToLower())
            {
                case "arialbold": return FontStockNames.ArialBold;
                case "arialboldoblique": return FontStockNames.ArialBoldItalic;
                case "arialoblique": return FontStockNames.ArialItalic;
                case "courier": return FontStockNames.Courier;
                case "courierbold": return FontStockNames.CourierBold;
                case "courierboldoblique": return FontStockNames.CourierBoldOblique;
                case "courieroblique": return FontStockNames.CourierOblique;
                case "helvetica": return FontStockNames.Helvetica;
                case "helveticabold": return FontStockNames.HelveticaBold;
                case "helveticaboldoblique": return FontStockNames.HelveticaBoldOblique;
                case "helveticaoblique": return FontStockNames.HelveticaOblique;
                case "timesroman": return FontStockNames.TimesRoman;
                case "timesbold": return FontStockNames.TimesBold;
                case "timesbolditalic": return FontStockNames.TimesBoldItalic;
                case "timesitalic": return FontStockNames.TimesItalic;
                case "symbol": return FontStockNames.Symbol;
                case "zapfdingbats": return FontStockNames.ZapfDingbats;
                default: return FontStockNames.Arial;
            }
        } // FontNameToPdfiumID()

        // ****************************************************************************************
        public static PdfTypeArray GetAnnotsArray(PdfPage pg)
        {
            // Returns the page's Annots array, creating and storing an empty one first when the
            // key is absent, so the annotation helpers have an array to append their reference to.
            if (!pg.Dictionary.ContainsKey("Annots"))
            {
                pg.Dictionary["Annots"] = PdfTypeArray.Create();
            }
            return pg.Dictionary["Annots"].As<PdfTypeArray>();
        }
        #endregion  // PDFium-specific objects and functions


        // ****************************************************************************************
        #region  generic helper objects and functions

        // ****************************************************************************************
        public static FS_RECTF BoundingBox(PdfPageObject pageObject)
        {
            float l, b, r, t;
            // Asks PDFium for the object's bounds with a null matrix; the values arrive as left,
            // bottom, right, top.
            FPDFPageObj_GetBBox(pageObject.Handle, null, out l, out b, out r, out t);
            // FS_RECTF takes left, top, right, bottom, so t and b are swapped into place here.
            FS_RECTF result = new FS_RECTF(l, t, r, b);
            return result;
        } // BoundingBox()

        // ****************************************************************************************
        public static FS_RECTF CalcBBox(IEnumerable collection)
        {
            // Starts from an inverted box so the first object sets every side. For boxes
            // (0,0,10,10) and (5,-5,20,8), given as left, bottom, right, top, the result has left
            // 0, bottom -5, right 20, top 10. An empty collection returns the inverted box
            // unchanged.
            float l = float.MaxValue, t = float.MinValue, r = float.MinValue, b = float.MaxValue;
            foreach (object i in collection)
            {
                // Every element must be a PdfPageObject: any other type becomes null in the as
                // cast, and BoundingBox then fails on its Handle.
                FS_RECTF inner = BoundingBox(i as PdfPageObject);
                l = Math.Min(l, inner.left);
                r = Math.Max(r, inner.right);
                t = Math.Max(t, inner.top);
                b = Math.Min(b, inner.bottom);
            }
            return new FS_RECTF(l, t, r, b);
        } // CalcBBox()

        // ****************************************************************************************
        public static PdfTypeArray RectToArray(FS_RECTF rc)
        {
            // Writes the rectangle in PDF array order left, bottom, right, top, which differs from
            // FS_RECTF's constructor order.
            PdfTypeArray arr = PdfTypeArray.Create();
            arr.Add(PdfTypeNumber.Create(rc.left));
            arr.Add(PdfTypeNumber.Create(rc.bottom));
            arr.Add(PdfTypeNumber.Create(rc.right));
            arr.Add(PdfTypeNumber.Create(rc.top));
            return arr;
        } // RectToArray()

        // ****************************************************************************************
        public static PdfTypeArray MatrixToArray(FS_MATRIX mx)
        {
            PdfTypeArray arr = PdfTypeArray.Create();
            // Six entries in PDF matrix order a b c d e f, with e and f as the translation.
            arr.Add(PdfTypeNumber.Create(mx.a));
            arr.Add(PdfTypeNumber.Create(mx.b));
            arr.Add(PdfTypeNumber.Create(mx.c));
            arr.Add(PdfTypeNumber.Create(mx.d));
            arr.Add(PdfTypeNumber.Create(mx.e));
            arr.Add(PdfTypeNumber.Create(mx.f));
            return arr;
        } // MatrixToArray()

        // ****************************************************************************************
        public static void GenerateAppearance(AppearanceStreamModes mode, PdfPageObjectsCollection objColl,
            PdfTypeStream strm, PdfDocument pdfDoc, PdfTypeDictionary widget, FS_MATRIX mx)
        {
            // Serializes the objects in objColl into strm's content, then makes strm a form
            // XObject. Its BBox is the union of the objects' bounds from CalcBBox, and its Matrix
            // is mx; the widget gets the same bounds under the key Rectangle. In this file strm
            // comes from CreateEmptyAppearance and objColl from
            // AppearanceStreamToPageObjectsCollection on that same stream.
            FPDF_GenerateContentToStream(pdfDoc.Handle, objColl.Handle, strm.Handle, IntPtr.Zero);
            FS_RECTF bbox = CalcBBox(objColl);
            strm.Dictionary["BBox"] = RectToArray(bbox);
            strm.Dictionary["Type"] = PdfTypeName.Create("XObject");
            strm.Dictionary["Subtype"] = PdfTypeName.Create("Form");
            strm.Dictionary["FormType"] = PdfTypeNumber.Create(1);
            // mx maps the form space into the annotation; AddPdfPageObjectAnnotation passes
            // identity when its own caller gives none.
            strm.Dictionary["Matrix"] = MatrixToArray(mx);
            widget["Rectangle"] = RectToArray(bbox);
        } // GenerateAppearance()

        // ****************************************************************************************
        public static PdfTypeStream CreateEmptyAppearance(
            AppearanceStreamModes mode,
            PdfTypeDictionary widget,
            PdfIndirectList list)
        {

            // Only the normal, rollover and down modes are accepted; any other value throws
            // ArgumentException before the widget is touched.
            if (mode != AppearanceStreamModes.FXCIT_APPEARANCEMODE_Normal &&
                mode != AppearanceStreamModes.FXCIT_APPEARANCEMODE_Rollover &&
                mode != AppearanceStreamModes.FXCIT_APPEARANCEMODE_Down)
                throw new ArgumentException();

            // Creates the AP dictionary when missing and reuses an existing one; an existing
            // stream under the chosen key is replaced.
            if (!widget.ContainsKey("AP"))
                widget["AP"] = PdfTypeDictionary.Create();

            PdfTypeDictionary root = widget["AP"].As<PdfTypeDictionary>();

            PdfTypeStream strm = PdfTypeStream.Create();
            strm.InitEmpty();

            // The stream is registered as an indirect object first, because the AP entry below
            // stores a reference to its index rather than the stream itself.
            int index = list.Add(strm);

            // Normal, rollover and down appearances live under the N, R and D keys of the AP
            // dictionary.
            switch (mode)
            {
                case AppearanceStreamModes.FXCIT_APPEARANCEMODE_Normal:
                    root.SetIndirectAt("N", list, index);
                    break;
                case AppearanceStreamModes.FXCIT_APPEARANCEMODE_Rollover:
                    root.SetIndirectAt("R", list, index);
                    break;
                case AppearanceStreamModes.FXCIT_APPEARANCEMODE_Down:
                    root.SetIndirectAt("D", list, index);
                    break;
            }
            return strm;
        } // CreateEmptyAppearance()

        // ****************************************************************************************
        public static PdfPageObjectsCollection CreatePdfPageObjectsCollection(
            PdfDocument pdfDoc,
            IntPtr resDict,
            IntPtr strm)
        {
            // Invokes, through reflection, the non-public instance constructor that takes a
            // document, a resource handle and a stream handle. If no constructor of that shape
            // exists, Activator.CreateInstance throws MissingMethodException.
            BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
            CultureInfo culture = CultureInfo.InvariantCulture;

            Object[] args = { pdfDoc, resDict, strm };
            PdfPageObjectsCollection result =
                (PdfPageObjectsCollection)Activator.CreateInstance(typeof(PdfPageObjectsCollection),
                    flags, null, args, culture);
            return result;
        } // CreatePdfPageObjectsCollection()

        // ****************************************************************************************
        public static PdfPageObjectsCollection AppearanceStreamToPageObjectsCollection(
            PdfPage pg,
            PdfTypeStream strm)
        {
            IntPtr resDict = IntPtr.Zero;
            // The page's Resources handle is passed when present, so the collection shares the
            // page's resource dictionary; IntPtr.Zero is passed otherwise.
            if (pg.Dictionary.ContainsKey("Resources"))
                resDict = pg.Dictionary["Resources"].Handle;
            PdfPageObjectsCollection objColl = CreatePdfPageObjectsCollection(pg.Document, resDict, strm.Handle);
            return objColl;
        } // AppearanceStreamToPageObjectsCollection()

        // ****************************************************************************************
        public static void AddLinkAnnotation(PdfPage pg, FS_RECTF rect, string url)
        {
            // Builds a Link annotation whose action opens url, registers it in the document's
            // indirect list and appends a reference to it to the page's Annots array.
            PdfIndirectList m_IndirectList = PdfIndirectList.FromPdfDocument(pg.Document);
            PdfTypeArray m_Annots = GetAnnotsArray(pg);

            PdfTypeDictionary dict = PdfTypeDictionary.Create();
            dict["Type"] = PdfTypeName.Create("Annot");
            dict["Subtype"] = PdfTypeName.Create("Link");
            dict.SetRectAt("Rect", rect);

            PdfTypeArray arr = PdfTypeArray.Create();
            // Border [0 0 0] sets zero corner radii and zero width, so PDF viewers draw no border
            // around the link area.
            arr.Add(PdfTypeNumber.Create(0));
            arr.Add(PdfTypeNumber.Create(0));
            arr.Add(PdfTypeNumber.Create(0));
            dict["Border"] = arr;

            PdfTypeDictionary adict = PdfTypeDictionary.Create();
            // A URI action dictionary under A, where S names the action type.
            adict["S"] = PdfTypeName.Create("URI");
            adict["URI"] = PdfTypeString.Create(url, false, false);
            dict["A"] = adict;

            // The dictionary has to be in the indirect list before AddIndirect, which stores a
            // reference to it in Annots.
            m_IndirectList.Add(dict);
            m_Annots.AddIndirect(m_IndirectList, dict);
        } // AddLinkAnnotation()

        // ****************************************************************************************
        public static void AddRectAnnotation(PdfPage pg, FS_RECTF rect, FS_COLOR strokeColor, FS_COLOR fillColor, float borderSize)
        {
            // Adds a Square annotation over rect with a border, an optional stroke color (C), an
            // optional interior color (IC) and fixed flags. It is registered and referenced the
            // same way as the link annotation.
            PdfIndirectList m_IndirectList = PdfIndirectList.FromPdfDocument(pg.Document);
            PdfTypeArray m_Annots = GetAnnotsArray(pg);

            PdfTypeDictionary dict = PdfTypeDictionary.Create();
            dict["Type"] = PdfTypeName.Create("Annot");
            dict["Subtype"] = PdfTypeName.Create("Square");
            dict.SetRectAt("Rect", rect);

            PdfTypeArray arr = PdfTypeArray.Create();
            // All three Border entries get borderSize, so the PDF corner radii equal the border
            // width.
            arr.Add(PdfTypeNumber.Create(borderSize));
            arr.Add(PdfTypeNumber.Create(borderSize));
            arr.Add(PdfTypeNumber.Create(borderSize));
            dict["Border"] = arr;

            if (strokeColor != FS_COLOR.Transparent)
            {
                PdfTypeArray sarr = PdfTypeArray.Create();
                // Channels are scaled from 0..255 to PDF's 0..1 range, so R 255 gives 1.0 and 128
                // gives about 0.502; alpha is dropped. A color equal to FS_COLOR.Transparent
                // leaves C out.
                sarr.Add(PdfTypeNumber.Create((float)(strokeColor.R / 255.0)));
                sarr.Add(PdfTypeNumber.Create((float)(strokeColor.G / 255.0)));
                sarr.Add(PdfTypeNumber.Create((float)(strokeColor.B / 255.0)));

                dict["C"] = PdfTypeName.Create("C");
                dict["C"] = sarr;
            }

            if (fillColor != FS_COLOR.Transparent)
            {
                // The interior color is scaled the same way under IC and is omitted when fillColor
                // equals FS_COLOR.Transparent.
                PdfTypeArray farr = PdfTypeArray.Create();
                farr.Add(PdfTypeNumber.Create((float)(fillColor.R / 255.0)));
                farr.Add(PdfTypeNumber.Create((float)(fillColor.G / 255.0)));
                farr.Add(PdfTypeNumber.Create((float)(fillColor.B / 255.0)));
                dict["IC"] = PdfTypeName.Create("IC");
                dict["IC"] = farr;
            }

            double bits1 = Math.Pow(2, 2);
            double bits2 = Math.Pow(2, 6);
            double bits3 = Math.Pow(2, 7);
            // F = 4 | 64 | 128 = 196, which in the PDF annotation flags is Print, ReadOnly and
            // Locked. The Print bit is the one RemoveNonPrintedAnnotations checks.
            dict["F"] = PdfTypeNumber.Create((long)Math.Round(bits1) | (long)Math.Round(bits2) | (long)Math.Round(bits3));

            m_IndirectList.Add(dict);
            m_Annots.AddIndirect(m_IndirectList, dict);
        } // AddRectAnnotation()

        // ****************************************************************************************
        public static void AddPdfPageObjectAnnotation(PdfPage pg, List<PdfPageObject> pageObjects, FS_RECTF rect, FS_MATRIX mx = null)
        {
            // Wraps page objects into a Watermark annotation. A null list adds nothing, null items
            // in the list are skipped, and a missing matrix becomes identity.
            if (pageObjects == null)
                return;

            if (mx == null)
            {
                mx = new FS_MATRIX();
                mx.SetIdentity();
            }

            PdfIndirectList m_IndirectList = PdfIndirectList.FromPdfDocument(pg.Document);
            PdfTypeArray m_Annots = GetAnnotsArray(pg);

            PdfTypeDictionary dict = PdfTypeDictionary.Create();
            dict["Type"] = PdfTypeName.Create("Annot");
            dict["Subtype"] = PdfTypeName.Create("Watermark");
            dict.SetRectAt("Rect", rect);

            double bits1 = Math.Pow(2, 2);
            double bits2 = Math.Pow(2, 6);
            double bits3 = Math.Pow(2, 7);
            // Same flag value, 196, as AddRectAnnotation.
            dict["F"] = PdfTypeNumber.Create((long)Math.Round(bits1) | (long)Math.Round(bits2) | (long)Math.Round(bits3));

            // The empty normal appearance must exist before the object collection, which is built
            // over that stream's handle.
            PdfTypeStream strm = CreateEmptyAppearance(
                AppearanceStreamModes.FXCIT_APPEARANCEMODE_Normal,
                dict,
                m_IndirectList);

            PdfPageObjectsCollection col = AppearanceStreamToPageObjectsCollection(pg, strm);

            // Objects go into col, the collection built over the appearance stream, not into
            // pg.PageObjects.
            foreach (PdfPageObject i in pageObjects)
            {
                if (i != null)
                {
                    col.Add(i);
                }
            }

            // Writes the objects into the stream and sets BBox and Matrix; the annotation is
            // registered only after its appearance is complete.
            GenerateAppearance(AppearanceStreamModes.FXCIT_APPEARANCEMODE_Normal, col, strm, pg.Document, dict, mx);

            m_IndirectList.Add(dict);
            m_Annots.AddIndirect(m_IndirectList, dict);
        } // AddPdfPageObjectAnnotation()

        // ****************************************************************************************
        public static PageRotate RotAngle2Enum(int nRotAngle)
        {
            // Accepts only exact multiples of 90 between -270 and 270. -90 and 270 both mean
            // Rotate270, and 0, 360, 45 or any other value give Normal.
            switch (nRotAngle)
            {
                case 90:
                case -270:
                    return PageRotate.Rotate90;
                case 180:
                case -180:
                    return PageRotate.Rotate180;
                case 270:
                case -90:
                    return PageRotate.Rotate270;
                default:
                    return PageRotate.Normal;
            }
        } // RotAngle2Enum()

        // ****************************************************************************************
        public static int Enum2RotAngle(PageRotate pr)
        {
            switch (pr)
            {
                case PageRotate.Rotate90: return 90;
                case PageRotate.Rotate180: return 180;
                case PageRotate.Rotate270: return 270;
                default: return 0;
            }
        } // Enum2RotAngle()

        // ****************************************************************************************
        public static PageRotate InvertRotation(PageRotate pr)
        {
            // Returns the rotation that undoes pr: 90 and 270 swap, 180 undoes itself, and
            // anything else stays Normal.
            switch (pr)
            {
                case PageRotate.Rotate90: return PageRotate.Rotate270;
                case PageRotate.Rotate180: return PageRotate.Rotate180;
                case PageRotate.Rotate270: return PageRotate.Rotate90;
                default: return PageRotate.Normal;
            }
        } // InvertRotation()

        // ****************************************************************************************
        public static RC RotatePage(PdfPage pg, double angle, bool bClockwiseRotation)
        {
            // Works in quarter turns starting from the page's current rotation and always returns
            // RC.OK. For a page at Rotate90 turned 180 degrees counterclockwise: 90 - 180 = -90.
            // In C#, -90 % 360 stays -90, which RotAngle2Enum maps to Rotate270.
            double prevAngle = Enum2RotAngle(pg.Rotation);
            // The sum is taken modulo 360 (270 + 180 gives 90); an angle that is not a multiple of 90
            // resets the page to Normal.
            double targetAngle = prevAngle + (bClockwiseRotation ? angle : -angle);
            pg.Rotation = RotAngle2Enum((int)Math.Round(targetAngle) % 360);
            return RC.OK;
        } // RotatePage()

        // ****************************************************************************************
        public static bool RengderPageGDI(PdfPage pg, RenderFlags rndFlags, Bitmap winBmp, PageRotate rotate)
        {
            // Renders pg onto winBmp at full size on a white background. Returns false on any
            // exception, for example when Graphics.FromImage rejects an indexed bitmap.
            try
            {
                using (Graphics gr = Graphics.FromImage(winBmp))
                {
                    int nBmpWidth = winBmp.Width;
                    int nBmpHeight = winBmp.Height;

                    // Render via a PdfBitmap when its buffer fits; otherwise render directly to the graphics.
                    int nMaxHeight = GetMaxImageHeight(nBmpWidth, nBmpHeight, BitmapFormats.FXDIB_Argb);
                    // The PdfBitmap path is used only when GetMaxImageHeight says a 32-bit buffer
                    // of this width can hold the whole height.
                    if (nMaxHeight >= nBmpHeight)
                    {
                        using (PdfBitmap pdfiumBmp = new PdfBitmap(nBmpWidth, nBmpHeight, false, false))
                        {
                            // White is filled before rendering, so areas the page leaves unpainted
                            // come out white in the result.
                            pdfiumBmp.FillRect(0, 0, nBmpWidth, nBmpHeight, FS_COLOR.White);
                            pg.Render(pdfiumBmp, 0, 0, nBmpWidth, nBmpHeight, rotate, rndFlags);
                            gr.DrawImage(pdfiumBmp.Image, new Point(0, 0));
                        }
                    }
                    else
                    {
                        // The fallback fills the GDI+ bitmap white and renders straight through
                        // Graphics, without the large intermediate buffer.
                        gr.FillRectangle(Brushes.White, new Rectangle(0, 0, nBmpWidth, nBmpHeight));
                        pg.Render(gr, new Point(0, 0), new Size(nBmpWidth, nBmpHeight), rotate, rndFlags);
                    }
                }
                return true;
            }
            catch (Exception)
            {
            }
            return false;
        } // RengderPageGDI()

        // ****************************************************************************************
        public static PdfBitmap PDFPage2Image(
            PdfPage pdfiumPage,
            int nResolution,
            decimal thmbPageWidth, // Points
            decimal thmbPageHeight, // Points
            EPrinterColorMode colorMode,
            PageRotate rotate)
        {
            // LCD text, forced halftone and annotation rendering are always on; grayscale is added
            // only when colorMode asks for it.
            RenderFlags rndFlags = RenderFlags.FPDF_LCD_TEXT | RenderFlags.FPDF_RENDER_FORCEHALFTONE |
                RenderFlags.FPDF_ANNOT;

            if (colorMode == EPrinterColorMode.Grayscale)
                rndFlags |= RenderFlags.FPDF_GRAYSCALE;

            PdfBitmap pdfiumCopyBmp = null;

            // Page and thumbnail sizes go through the same Common.PDF2Pixels conversion at
            // nResolution, so only their ratio matters for the bitmap size.
            int nPageWidth = (int)Math.Round(Common.PDF2Pixels(PDFiumCommon.GetPageWidth(pdfiumPage), (decimal)nResolution));
            int nPageHeight = (int)Math.Round(Common.PDF2Pixels(PDFiumCommon.GetPageHeight(pdfiumPage), (decimal)nResolution));
            decimal nThmbPageWidth = Common.PDF2Pixels(thmbPageWidth, nResolution);
            decimal nThmbPageHeight = Common.PDF2Pixels(thmbPageHeight, nResolution);
            // The larger of the two ratios fits the page inside the thumbnail box and keeps its
            // aspect. For a 1000 x 1200 pixel page and a 500 x 500 box, the ratios are 2 and 2.4,
            // so scale is 2.4 and the bitmap is 416 x 500 after truncation. A zero thumbnail
            // dimension throws DivideByZeroException, and a zero page dimension leads to a
            // zero-sized Bitmap, which its constructor rejects.
            decimal scale = Math.Max((decimal)nPageWidth / nThmbPageWidth, (decimal)nPageHeight / nThmbPageHeight);
            int bmpWidth = (int)((decimal)nPageWidth / scale), bmpHeight = (int)((decimal)nPageHeight / scale);
            // The PdfBitmap built over this GDI bitmap's buffer is turned into one with a buffer of
            // its own (Convert), so the GDI bitmap can be disposed before the copy is returned.
            Bitmap gdibmp = new Bitmap(bmpWidth, bmpHeight, PixelFormat.Format24bppRgb);

            // 24bpp RGB needs no conversion in CreateBitmap. When rendering fails, pdfiumCopyBmp
            // stays null and null is returned.
            if (RengderPageGDI(pdfiumPage, rndFlags, gdibmp, rotate))
            {
                // Records nResolution as the bitmap's DPI before the PdfBitmap is built from it.
                gdibmp.SetResolution(nResolution, nResolution);
                using (PdfBitmap gdiView = PDFiumCommon.CreateBitmap(gdibmp))
                    pdfiumCopyBmp = gdiView.Convert(gdiView.Format);
            }
            // gdibmp is disposed on both outcomes, after the Convert copy has been taken.
            gdibmp.Dispose();
            return pdfiumCopyBmp;
        } // PDFPage2Image()

        // ****************************************************************************************
        public static PdfPathObject InsertRect(PdfPage pdfiumPage, float x1, float y1, float x2, float y2, FS_COLOR clr)
        {
            // Closed rectangle
            PdfPathObject path = PdfPathObject.Create(FillModes.Alternate, false);
            // Fills the rectangle spanned by two opposite corners with clr and appends it after
            // the page's existing objects. The corners may come in any order, since the path is a
            // closed four-sided polygon.
            path.FillColor = clr;
            path.Path.Add(new FS_PATHPOINTF(x1, y1, PathPointFlags.FXPT_MOVETO));
            path.Path.Add(new FS_PATHPOINTF(x2, y1, PathPointFlags.FXPT_LINETO));
            path.Path.Add(new FS_PATHPOINTF(x2, y2, PathPointFlags.FXPT_LINETO));
            path.Path.Add(new FS_PATHPOINTF(x1, y2, PathPointFlags.FXPT_LINETO));
            path.Path.Add(new FS_PATHPOINTF(x1, y1, PathPointFlags.FXPT_LINETO | PathPointFlags.FXPT_CLOSEFIGURE));
            pdfiumPage.PageObjects.Add(path);
            return path;
        } // InsertRect()

        // ****************************************************************************************
        public static void InsertFrameRect(
            PdfPage pdfiumPage,
            float x1,
            float y1,
            float x2,
            float y2,
            FS_COLOR clr,
            float borderWeight)
        {
            // Normalizes the corners, then draws the frame as four filled strips inside the box,
            // each borderWeight wide and overlapping at the corners. For (10,10)-(110,60) with
            // weight 2: the left strip spans x 10..12, the top y 58..60, the right x 108..110 and
            // the bottom y 10..12.
            float left = Math.Min(x1, x2);
            float right = Math.Max(x1, x2);
            float bottom = Math.Min(y1, y2);
            float top = Math.Max(y1, y2);

            InsertRect(pdfiumPage, left, bottom, left + borderWeight, top, clr);
            InsertRect(pdfiumPage, left, top, right, top - borderWeight, clr);
            InsertRect(pdfiumPage, right, top, right - borderWeight, bottom, clr);
            InsertRect(pdfiumPage, right, bottom, left, bottom + borderWeight, clr);
        } // InsertFrameRect()

        // ****************************************************************************************
        public static List<FS_PATHPOINTF> GetRoundedRectanglePoints(float x1, float y1, float x2, float y2, float radius, float nBorderWidth)
        {
            // Shrinks the box by half the border width on each side, so a stroke of that width
            // centered on the path stays within the original bounds; width 2 moves each edge in by
            // 1. The points assume x1 < x2 and y1 < y2.
            x1 += (nBorderWidth / 2);
            y1 += (nBorderWidth / 2);
            x2 -= (nBorderWidth / 2);
            y2 -= (nBorderWidth / 2);

            List<FS_PATHPOINTF> points = new List<FS_PATHPOINTF>();
            // The path runs counterclockwise on a y-up page, starting just right of the lower-left
            // corner. It follows the bottom edge, the lower-right corner, the right edge, the
            // upper-right corner, the top edge, the upper-left corner, the left edge and finally
            // the lower-left corner.
            points.Add(new FS_PATHPOINTF(x1 + radius, y1, PathPointFlags.FXPT_MOVETO));
            points.Add(new FS_PATHPOINTF(x2 - radius, y1, PathPointFlags.FXPT_LINETO));
            // Each corner is one cubic Bezier of three points. The first control point repeats the
            // edge's end, the second is the sharp corner, and the end point is where the next edge
            // starts, radius away from the corner along that side.
            points.Add(new FS_PATHPOINTF(x2 - radius, y1, PathPointFlags.FXPT_BEZIERTO));
            points.Add(new FS_PATHPOINTF(x2, y1, PathPointFlags.FXPT_BEZIERTO));
            points.Add(new FS_PATHPOINTF(x2, y1 + radius, PathPointFlags.FXPT_BEZIERTO));
            points.Add(new FS_PATHPOINTF(x2, y2 - radius, PathPointFlags.FXPT_LINETO));
            points.Add(new FS_PATHPOINTF(x2, y2 - radius, PathPointFlags.FXPT_BEZIERTO));
            points.Add(new FS_PATHPOINTF(x2, y2, PathPointFlags.FXPT_BEZIERTO));
            points.Add(new FS_PATHPOINTF(x2 - radius, y2, PathPointFlags.FXPT_BEZIERTO));
            points.Add(new FS_PATHPOINTF(x1 + radius, y2, PathPointFlags.FXPT_LINETO));
            points.Add(new FS_PATHPOINTF(x1 + radius, y2, PathPointFlags.FXPT_BEZIERTO));
            points.Add(new FS_PATHPOINTF(x1, y2, PathPointFlags.FXPT_BEZIERTO));
            points.Add(new FS_PATHPOINTF(x1, y2 - radius, PathPointFlags.FXPT_BEZIERTO));
            points.Add(new FS_PATHPOINTF(x1, y1 + radius, PathPointFlags.FXPT_LINETO));
            points.Add(new FS_PATHPOINTF(x1, y1 + radius, PathPointFlags.FXPT_BEZIERTO));
            points.Add(new FS_PATHPOINTF(x1, y1, PathPointFlags.FXPT_BEZIERTO));
            // The last Bezier point returns to the start and closes the figure, making 17 points
            // in all.
            points.Add(new FS_PATHPOINTF(x1 + radius, y1, PathPointFlags.FXPT_BEZIERTO | PathPointFlags.FXPT_CLOSEFIGURE));
            return points;
        } // GetRoundedRectanglePoints()

        // ****************************************************************************************
        public static void InsertRoundRect(PdfPage pdfiumPage,
            float l,
            float b,
            float r,
            float t,
            FS_COLOR fillColor,
            float nBorderWidth,
            FS_COLOR borderColor,
            float roundRadius,
            bool bZOrderForeground)
        {
            // The second Create argument is true only when nBorderWidth is positive; the stroke
            // color and line width are set regardless, the width through the native PDFium call.
            PdfPathObject pg = PdfPathObject.Create(FillModes.Alternate, nBorderWidth > 0);
            pg.FillColor = fillColor;
            pg.StrokeColor = borderColor;
            FPDFPageObj_SetLineWidth(pg.Handle, nBorderWidth);

            foreach (var v in GetRoundedRectanglePoints(l, b, r, t, roundRadius, nBorderWidth))
                pg.Path.Add(v);

            // Foreground appends the shape after all existing objects, so it paints over them.
            // Otherwise index 0 puts it first, beneath everything already on the page.
            if (bZOrderForeground)
                pdfiumPage.PageObjects.Add(pg);
            else
                pdfiumPage.PageObjects.Insert(0, pg);
        } // InsertRoundRect()

        // ****************************************************************************************
        /// <summary> All the text of the page: bounded by its own box (PDFium's page size is the page as shown, turned by its rotation). </summary>
        public static string GetPageText(PdfPage pdfiumPage)
        {
            Patagames.Pdf.Pdfium.FPDFPage_GetMediaBox(pdfiumPage.Handle, out float left, out float bottom, out float right, out float top);
            // GetBoundedText takes left, top, right, bottom, so the media box values are passed in
            // that order.
            return pdfiumPage.Text.GetBoundedText((decimal)left, (decimal)top, (decimal)right, (decimal)bottom);
        }

        public static decimal GetPageWidth(PdfPage pdfiumPage)
        {
            // Returns the page width as the wrapper reports it; a null page or any exception while
            // reading it gives 0.
            if (pdfiumPage == null)
                return 0;

            try
            {
                return (decimal)pdfiumPage.Width;
            }
            catch
            {
                return 0;
            }
        } // GetPageWidth()

        // ****************************************************************************************
        public static decimal GetPageHeight(PdfPage pdfiumPage)
        {
            // Same contract as GetPageWidth, for the height: a null page or an exception yields 0,
            // which callers such as PDFPage2Image and AdoptForBookletPrinting then use as the
            // size.
            if (pdfiumPage == null)
                return 0;

            try
            {
                return (decimal)pdfiumPage.Height;
            }
            catch
            {
                return 0;
            }
        } // GetPageHeight()

        // ****************************************************************************************
        public static void RemoveNonPrintedAnnotations(PdfPage pdfiumPage, string sLogFilePath = null)
        {
            Logging.SpannedMsgToLog(sLogFilePath, "PDFiumCommon::RemoveNonPrintedAnnotations() entry");

            // The entry is logged before the null check, so a null page still leaves a log line
            // and then does nothing.
            if (pdfiumPage == null)
                return;

            int nAnnotationsQty = 0;
            List<PdfAnnotation> vNonPrintedAnnots = new List<PdfAnnotation>();

            try
            {
                PdfAnnotationCollection foredAnnots = pdfiumPage.Annots;
                if (foredAnnots == null)
                    return;

                // Collect non-printed annotations
                foreach (PdfAnnotation i in foredAnnots)
                {
                    // An annotation is kept only when its Print flag is set; that is the bit
                    // AddRectAnnotation and AddPdfPageObjectAnnotation include in F.
                    if ((i.Flags & AnnotationFlags.Print) == 0)
                    {
                        vNonPrintedAnnots.Add(i);
                    }
                }

                // Remove non printed annotations
                foreach (PdfAnnotation i in vNonPrintedAnnots)
                {
                    // Removal happens in a second pass so the collection is not modified while it
                    // is enumerated; nAnnotationsQty counts the removals for the log.
                    foredAnnots.Remove(i);
                    nAnnotationsQty++;
                }

                // The log wording is chosen by count: none, one, or the number itself.
                switch (nAnnotationsQty)
                {
                    case 0:
                        Logging.SpannedMsgToLog(sLogFilePath, "No annotations are removed.");
                        break;
                    case 1:
                        Logging.SpannedMsgToLog(sLogFilePath, "One annotation is removed.");
                        break;
                    default:
                        Logging.SpannedMsgToLog(sLogFilePath, nAnnotationsQty.ToString() + " annotations are removed.");
                        break;
                }
            }
            catch (Exception ex)
            {
                Logging.ErrorMsgToLog(sLogFilePath,
                    "PDFiumCommon::RemoveNonPrintedAnnotations() failed. Exception message: " +
                    ex.Message);
            }
        } // RemoveNonPrintedAnnotations()

        // ****************************************************************************************
        #endregion  // generic helper objects and functions


        // ****************************************************************************************
        #region  macros helper functions
        // ****************************************************************************************
        public static FS_MATRIX GetRotationMatrix(int rotAngleGrad)
        {
            // Degrees are turned into radians by Common.Gradus2Radian. PDF maps x' = a x + c y and
            // y' = b x + d y; with b = -sin and c = sin, 90 degrees gives a = 0 (up to float
            // rounding), b = -1, c = 1, d = 0. That sends (1,0) to (0,-1), a clockwise turn on a
            // y-up page, and no translation is included.
            decimal rotAngRad = Common.Gradus2Radian(rotAngleGrad);
            return new FS_MATRIX(
                a: (float)(Math.Cos((double)rotAngRad)),
                b: (float)-(Math.Sin((double)rotAngRad)),
                c: (float)(Math.Sin((double)rotAngRad)),
                d: (float)(Math.Cos((double)rotAngRad)),
                e: 0,
                f: 0);
        } // GetRotationMatrix()

        // ****************************************************************************************
        public static FS_MATRIX GetTranslationMatrix(int dx, int dy)
        {
            // Unit scale and no shear, with dx and dy in e and f, so a point moves by (dx, dy);
            // the float overload below builds the same matrix.
            return new FS_MATRIX(
                a: 1,
                b: 0,
                c: 0,
                d: 1,
                e: dx,
                f: dy);
        } // GetTranslationMatrix()

        // ****************************************************************************************
        public static FS_MATRIX GetTranslationMatrix(float dx, float dy)
        {
            return new FS_MATRIX(
                a: 1,
                b: 0,
                c: 0,
                d: 1,
                e: dx,
                f: dy);
        } // GetTranslationMatrix()

        // ****************************************************************************************
        public static bool SetCropBox(PdfPage pdfiumPage, float l, float t, float r, float b)
        {
            if (pdfiumPage == null)
                return false;
            // PDFium takes left, bottom, right, top, so the top and bottom arguments are
            // reordered. A true result means only that the page was not null.
            FPDFPage_SetCropBox(pdfiumPage.Handle, l, b, r, t);
            return true;
        } // SetCropBox()

        // ****************************************************************************************
        public static bool GetMediaBox(PdfPage pdfiumPage, ref float l, ref float t, ref float r, ref float b)
        {
            if (pdfiumPage == null)
                return false;
            // The ref parameters are filled through out arguments in PDFium's left, bottom, right,
            // top order. False means a null page or a false answer from PDFium.
            return FPDFPage_GetMediaBox(pdfiumPage.Handle, out l, out b, out r, out t);
        } // GetMediaBox()

        // ****************************************************************************************
        public static bool SetMediaBox(PdfPage pdfiumPage, float l, float t, float r, float b)
        {
            if (pdfiumPage == null)
                return false;
            // Same reordering as SetCropBox; true only says the page was not null.
            FPDFPage_SetMediaBox(pdfiumPage.Handle, l, b, r, t);
            return true;
        } // SetMediaBox()

        // ****************************************************************************************
        // Closes and reopens page to force FPDFPage_GenerateContent() being called before saving
        // document. In other words, this function applies a page transformations which have been applied to the page.
        public static bool ReloadPageToApplyChanges(ref PdfPage pdfiumPage)
        {
            if (pdfiumPage == null)
                return false;
            // The index and document are read before Dispose, because the page object cannot be
            // used afterwards. The caller's variable gets a fresh page at the same index, and any
            // other reference to the old PdfPage now points to a disposed object.
            int n = pdfiumPage.PageIndex;
            PdfDocument doc = pdfiumPage.Document;
            pdfiumPage.Dispose();
            pdfiumPage = doc.Pages[n];
            return pdfiumPage != null;
        } // ReloadPageToApplyChanges()

        // ****************************************************************************************
        public static PointF GetPagePosition(PdfPage pdfiumPage)
        {
            // Returns the media box's lower-left corner in PDF units, or (0,0) when the page is
            // null or PDFium reports failure.
            float l = 0, t = 0, r = 0, b = 0; // in PDF units
            if (!PDFiumCommon.GetMediaBox(pdfiumPage, ref l, ref t, ref r, ref b))
                return new PointF();
            return new PointF(l, b);
        } // GetPagePosition()

        // ****************************************************************************************
        public static RC ValidateAndFixPDF(ref PdfDocument pdfiumDoc)
        {
            // Verify the PDF data correctness.
            // It is possible that some pages can be damaged.
            if (pdfiumDoc == null || pdfiumDoc.Pages == null || pdfiumDoc.Pages.Count() < 1)
                return RC.FAIL;

            // A page counts as damaged when its object list is null or empty, so a truly blank
            // page also triggers the rebuild below; with no such page the document is returned as
            // it is.
            var pages = from i in pdfiumDoc.Pages
                        where i.PageObjects == null || i.PageObjects.Count() < 1
                        select i;
            if (pages.Any() == false)
            {
                return RC.OK;
            }

            // At least one page is corrupted
            PdfDocument newPdfiumDoc = PdfDocument.CreateNew(new PdfForms());
            // Fallback size in points for pages whose objects or media box cannot be read.
            FS_SIZEF sz = new FS_SIZEF(612, 792);
            for (int i = 0; i < pdfiumDoc.Pages.Count(); i++)
            {
                PdfPage pg = pdfiumDoc.Pages[i];
                // Null object lists become blank pages of the fallback size. Empty ones become
                // blank pages of their own media box size when it can be read, and of the fallback
                // size otherwise.
                if (pg.PageObjects == null)
                {
                    newPdfiumDoc.Pages.InsertPageAt(newPdfiumDoc.Pages.Count(), sz);
                    continue;
                }

                if (pg.PageObjects.Count() < 1)
                {
                    // Try to create page from MediaBox
                    try
                    {
                        FS_RECTF r = pg.MediaBox;
                        newPdfiumDoc.Pages.InsertPageAt(newPdfiumDoc.Pages.Count(), new FS_SIZEF(pg.MediaBox.Width, pg.MediaBox.Height));
                    }
                    catch
                    {
                        newPdfiumDoc.Pages.InsertPageAt(newPdfiumDoc.Pages.Count(), sz);
                    }
                    continue;
                }
                // Intact pages are copied by their 1-based number as a range string and appended
                // at the end, so the new document keeps the original order.
                newPdfiumDoc.Pages.ImportPages(pdfiumDoc, (i + 1).ToString(), newPdfiumDoc.Pages.Count());
            }
            // The old document is disposed and the caller's reference replaced, so any page or
            // object obtained from it earlier must not be used afterwards.
            pdfiumDoc.Dispose();
            pdfiumDoc = newPdfiumDoc;
            return RC.OK;
        } // ValidateAndFixPDF()

        // ****************************************************************************************
        public static DateTime PDFDate2Date(PdfTypeString pdfDate)
        {
            // UnicodeString is tried first, and AnsiString only when it is null or empty; with
            // neither, the result is default(DateTime).
            string s = pdfDate.UnicodeString;
            if (string.IsNullOrEmpty(s))
                s = pdfDate.AnsiString;
            if (string.IsNullOrEmpty(s))
                return new DateTime();

            // D:20190725134248Z00'00
            if (s.Length < 16)
            {
                // Specified string is too short
                return new DateTime();
            }

            // Fields sit at fixed positions after the two-character prefix: year at 2..5, month
            // 6..7, day 8..9, hour 10..11, minute 12..13, second 14..15, and the zone from 16 on.
            // The length check above guarantees these substrings exist.
            string year = s.Substring(2, 4);
            string month = s.Substring(6, 2);
            string day = s.Substring(8, 2);
            string hour = s.Substring(10, 2);
            string minute = s.Substring(12, 2);
            string second = s.Substring(14, 2);
            string zone = s.Substring(16);
            // The zone's apostrophe separators become colons, so an offset written +05'30' reaches
            // the parser as +05:30 once the trailing one has been trimmed.
            zone = zone.TrimEnd("'", true);
            zone = zone.Replace("'", ":");
            string d = year + '-' + month + '-' + day + 'T' + hour + ':' + minute + ':' + second + zone;
            try
            {
                // Convert.ToDateTime parses the assembled ISO-style text. Any parse failure falls
                // through to default(DateTime), the same value returned for short or empty input.
                return Convert.ToDateTime(d);
            }
            catch (Exception) { }
            return new DateTime();
        } // PDFDate2Date()

        // ****************************************************************************************
        public static bool TryConvertColorspace(PdfBitmap bmp, PixelType pt, bool dithering, MemoryPixmap mpx)
        {
            // Accepts only PDFium's 24-bit RGB and three 32-bit formats, and presents all 32-bit
            // ones as 32bpp ARGB. Any other format returns false without touching mpx.
            PixelType src = PixelType.Invalid;
            switch (bmp.Format)
            {
                case BitmapFormats.FXDIB_Rgb:
                    src = PixelType.Format24bppRgb;
                    break;
                case BitmapFormats.FXDIB_Rgb32:
                case BitmapFormats.FXDIB_Rgba:
                case BitmapFormats.FXDIB_Argb:
                    src = PixelType.Format32bppArgb;
                    break;
            }
            if (src == PixelType.Invalid)
                return false;

            // A null mpx is replaced by a local pixmap, so the converted pixels can be reached
            // only through a pixmap the caller passes in; otherwise the call reports just success
            // or failure.
            if (mpx == null)
                mpx = new MemoryPixmap();
            mpx.Clear();
            // Clear runs first so no earlier content remains; the pixmap is then set over bmp's
            // buffer, width, height and stride with attach false.
            mpx.Set(bmp.Buffer, false, src, bmp.Width, bmp.Height, bmp.Stride, null, attach: false);
            string log;
            // True only when ConvertColorspace returns RC.OK; its log text is discarded.
            return mpx.ConvertColorspace(out log, pt, 8, 256, 32639, true, dithering, false, false, false) == RC.OK;
        } // TryConvertColorspace()

        // ****************************************************************************************
        public static void AddWatermark(
            CTextOnPageWatermarkBase printTextWatermark,
            float leftMargin,
            float topMargin,
            float thmbPageWidth,
            float thmbPageHeight,
            int nSrcFilePageNumber,
            PdfDocument pdfiumDoc,
            PdfPage newPage,
            MacrosWrapper mw,
            Color fontColor,
            int borderWeight,
            FS_RECTF rect,
            string sSrcFilePath,
            string sOutFileExt)
        {
            // The margins and thumbnail size are used only to build the rectangle from which
            // Common.GetPNFont picks the font. A null font ends the method with nothing added.
            Font font = Common.GetPNFont(
                printTextWatermark,
                new RectangleF((float)leftMargin, (float)topMargin, (float)thmbPageWidth, (float)thmbPageHeight));
            if (font == null)
                return;

            // Describes the source file and page so macros in the template can be expanded; the
            // page count passed is the source document's.
            PathGeneratorInfo pa = new PathGeneratorInfo(
                ExistingFileActions.Overwrite, sSrcFilePath, sOutFileExt,
                nSrcFilePageNumber, "", pdfiumDoc.Pages.Count, "", "");
            // An empty expansion adds nothing to the page.
            string renderedTxt = Common.RenderWatermarkString(printTextWatermark.sTemplate, pa, null, mw);
            if (string.IsNullOrEmpty(renderedTxt))
                return;

            FontStockNames fsn = PDFiumCommon.FontNameToPdfiumID(font.Name);
            // The text object is created at the origin in a stock font, so its bounding box gives
            // the text's size; the final position is applied afterwards as a translation.
            PdfTextObject watermark = PdfTextObject.Create(
                renderedTxt,
                0,
                0,
                PdfFont.CreateStock(newPage.Document, fsn),
                font.Size);
            float nWatermarkWidth = watermark.BoundingBox.Width;
            float nWatermarkHeight = watermark.BoundingBox.Height;

            // Calculating watermark left bottom corner global coordinates
            double dx = 0, dy = 0;
            // Horizontal placement inside rect, for left 100, width 200, text width 50 and
            // borderWeight 1: Left gives 101, Center 175, Right 100 + 150 - 2 = 248. An alignment
            // outside these cases leaves 0.
            switch (printTextWatermark.nHorPosition)
            {
                case ITaskProc.EHAlign.Left:
                    dx = rect.left + borderWeight;
                    break;
                case ITaskProc.EHAlign.Center:
                    dx = rect.left + (rect.Width - nWatermarkWidth) / 2;
                    break;
                case ITaskProc.EHAlign.Right:
                    dx = rect.left + (rect.Width - nWatermarkWidth) - 2 * borderWeight;
                    break;
            }
            // Vertical placement of the text's lower edge, measured from rect's top, for top 500,
            // height 300 and text height 12: Top gives 488, Center 500 - 156 = 344, Bottom 500 -
            // 300 + 2 = 202.
            switch (printTextWatermark.nVertPosition)
            {
                case ITaskProc.EVAlign.Top:
                    dy = rect.top - nWatermarkHeight;
                    break;
                case ITaskProc.EVAlign.Center:
                    dy = rect.top - (rect.Height + nWatermarkHeight) / 2;
                    break;
                case ITaskProc.EVAlign.Bottom:
                    dy = rect.top - rect.Height + 2 * borderWeight;
                    break;
            }

            // Offsets are added to the existing matrix's translation rather than replacing the
            // matrix, so any scale the text object was created with is kept.
            FS_MATRIX mx = watermark.Matrix;
            mx.e += (float)dx;
            mx.f += (float)dy;
            watermark.Matrix = mx;
            // fontColor keeps its alpha through Color2FSColor.
            watermark.FillColor = Color2FSColor(fontColor);
            newPage.PageObjects.Add(watermark);
        } // AddWatermark()

        // ****************************************************************************************
        public static FS_COLOR Color2FSColor(Color c)
        {
            // Channels are copied one to one, alpha included, so Color.Empty becomes a fully
            // transparent FS_COLOR.
            return new FS_COLOR(c.A, c.R, c.G, c.B);
        } // Color2FSColor()

        // ****************************************************************************************
        public static RC DocumentToCollage(
            PdfDocument pdfiumDoc,
            CPrintSettings printSettings,
            MacrosWrapper mw,
            string sLogFilePath,
            bool bSkipRepeatedPages,
            ref PdfDocument newPdfiumDoc,
            ref List<int> PRNpagesList,
            CPrintersAbilities pa,
            string sSrcFilePath,
            string sOutFileExt,
            TPCallback cb,
            CDataCallback cbData,
            int nRasterResolution)
        {
            // newPdfiumDoc is cleared first. When no collage is configured, the method returns
            // RC.OK with it still null, so callers check it before use.
            newPdfiumDoc = null;
            if (!Common.IsPagesCollageConfigured(printSettings))
                return RC.OK;

            Logging.SpannedMsgToLog(sLogFilePath, "PdfiumCommon::DocumentToCollage() is started");

            // Getting collage page geometry
            decimal collagePageWidth = 0, collagePageHeight = 0, collageCellWidth = 0, collageCellHeight = 0,
                collagePageLMargin = 0, collagePageVMargin = 0;
            // Sheet size, cell size and margins come back in PDF points; failure gives
            // INVALID_OPTIONS_COBINATION.
            if (!Common.GetCollageGeometryInPDFPoints(printSettings, ref collagePageWidth, ref collagePageHeight,
                 ref collageCellWidth, ref collageCellHeight, ref collagePageLMargin, ref collagePageVMargin, pa))
                return RC.INVALID_OPTIONS_COBINATION;

            int nCollageRangeItemIndex = 0;
            // PRNpagesList holds 1-based source page numbers in sheet order, with 0 marking an
            // empty cell. It must have at least one entry, since the first cell reads index 0
            // before any count check.
            int nCollageRangeItemsQty = PRNpagesList.Count;
            CTextOnPageWatermarkBase pageCollageWatermark = null;
            Color frameRectColor = Color.Empty;
            // Only the first configured watermark is used. Its font color is kept in
            // frameRectColor, which AddWatermark receives as the text color; the frame itself uses
            // borderColor from sbFrameRectBrush.
            if (printSettings.PagesCollage.printInWatermarks != null && printSettings.PagesCollage.printInWatermarks.Count > 0)
            {
                pageCollageWatermark = (CTextOnPageWatermarkBase)printSettings.PagesCollage.printInWatermarks[0];
                frameRectColor = (Color)pageCollageWatermark.fontColor;
            }
            Color borderColor = printSettings.PagesCollage.sbFrameRectBrush.Color;
            // Fixed frame weight, also used by AddWatermark to offset the text from the frame.
            int borderWeight = 1;

            newPdfiumDoc = PdfDocument.CreateNew();
            int nMaxVert = 0, nMaxHor = 0;
            // TopLeft and TopRight fill sheets row by row: j runs over the vertical count and i
            // over the horizontal count. Other orders swap the two limits, so i walks down a
            // column and j selects the column.
            switch (printSettings.PagesCollage.pageOrder)
            {
                case PageOrder.TopLeft:
                case PageOrder.TopRight:
                    nMaxVert = printSettings.PagesCollage.nVerPagesOnTheSheet - 1;
                    nMaxHor = printSettings.PagesCollage.nHorPagesOnTheSheet - 1;
                    break;
                default:
                    nMaxVert = printSettings.PagesCollage.nHorPagesOnTheSheet - 1;
                    nMaxHor = printSettings.PagesCollage.nVerPagesOnTheSheet - 1;
                    break;
            }

            bool bEndCreation = false;
            // Each pass adds one sheet. The loop ends only through the breaks taken when the page
            // list runs out, or through the abort return.
            while (!bEndCreation)
            {
                using (PdfPage newPage = newPdfiumDoc.Pages.InsertPageAt(
                    index: newPdfiumDoc.Pages.Count(),
                    width: (float)collagePageWidth,
                    height: (float)collagePageHeight))
                {
                    bool nested_loop_break = false;
                    for (int j = 0; j <= nMaxVert; j++)
                    {
                        bool nested_nested_loop_break = false;
                        for (int i = 0; i <= nMaxHor; i++)
                        {
                            // The callback is asked once per cell, blank cells included. A refusal
                            // returns USER_ABORTED_REQUEST and leaves newPdfiumDoc partly built.
                            if (!CHelperCallbackBase.StartPageCallback(cb, cbData, 1))
                                return RC.USER_ABORTED_REQUEST;

                            // A using over a null page is allowed in C#; Dispose is skipped for
                            // empty cells.
                            int n = PRNpagesList[nCollageRangeItemIndex];
                            // a booklet's blank page (0) leaves its cell empty
                            using (PdfPage srcPage = n > 0 ? pdfiumDoc.Pages[n - 1] : null)
                            {
                              if (srcPage != null)
                              {
                                // Getting thumbnail color mode
                                EPrinterColorMode thmbColorMode = EPrinterColorMode.Color;
                                EPrinterColorMode printColorMode = EPrinterColorMode.Color;
                                // The per-page color mode is looked up by page number as a string
                                // and defaults to Color. The thumbnail is grayscale if either the
                                // job or that page asks for it.
                                if (!printSettings.ColorModeForPages.TryGetValue(n.ToString(), out thmbColorMode))
                                    thmbColorMode = EPrinterColorMode.Color;
                                if (printSettings.nColorMode == EPrinterColorMode.Grayscale ||
                                    thmbColorMode == EPrinterColorMode.Grayscale)
                                {
                                    printColorMode = EPrinterColorMode.Grayscale;
                                }

                                PageRotate pageRotateEnum = PageRotate.Normal;
                                // Top-bound booklets turn some pages 180 degrees: even pages in
                                // the first half and odd pages in the second. With 8 pages, 2 and
                                // 4 (n <= 4) and 5 and 7 are rotated.
                                if (printSettings.bBookletMode &&
                                    printSettings.bookletBinding == EBookletBinding.Top)
                                {
                                    if (n <= pdfiumDoc.Pages.Count / 2)
                                    {
                                        if (Common.DivRemainder(n, 2) == 0)
                                            pageRotateEnum = PageRotate.Rotate180;
                                    }
                                    else if (Common.DivRemainder(n, 2) != 0)
                                        pageRotateEnum = PageRotate.Rotate180;
                                }

                                decimal wp = GetPageWidth(srcPage);
                                decimal hp = GetPageHeight(srcPage);

                                // The page is scaled to fit the cell, the margins are subtracted
                                // from both sides, and newLeft and newBottom center the result.
                                // For a 300 x 400 cell, a 600 x 800 page and margins of 10: scale
                                // 0.5, size 280 x 380, offsets 10 and 10.
                                decimal scale = Math.Min(collageCellWidth / wp, collageCellHeight / hp);
                                decimal newWP = (wp * scale - 2 * collagePageLMargin);
                                decimal newHP = (hp * scale - 2 * collagePageVMargin);
                                decimal newLeft = (collageCellWidth - newWP) / 2;
                                decimal newBottom = (collageCellHeight - newHP) / 2;
                                FS_RECTF rect = new FS_RECTF(); // Page frame rectangle
                                // The page is rasterized at nRasterResolution to the target size,
                                // color mode and rotation, then placed as an image.
                                using (PdfBitmap pag = PDFiumCommon.PDFPage2Image(
                                    srcPage,
                                    nRasterResolution,
                                    newWP,
                                    newHP,
                                    printColorMode,
                                    pageRotateEnum))
                                {
                                    using (
                                        PdfImageObject imgObj = PdfImageObject.Create(newPdfiumDoc))
                                    {
                                        // The image object starts as a unit square; the transform
                                        // below scales it to newWP x newHP and moves it to (dx,
                                        // dy) in one step.
                                        imgObj.SetBitmap(pag);
                                        imgObj.Matrix = new FS_MATRIX(1, 0, 0, 1, 0, 0);
                                        float dx = 0f, dy = 0f;

                                        // Cell origins are measured down from the sheet's top,
                                        // since PDF y grows upward. For TopLeft with j = 0, a
                                        // sheet 800 high, cells 400 high and newBottom 10: dy =
                                        // 800 - (400 - 10) = 410. TopRight and RightTop count
                                        // columns from the right, and a page order not listed
                                        // leaves the image at (0,0).
                                        switch (printSettings.PagesCollage.pageOrder)
                                        {
                                            case PageOrder.TopLeft:
                                                dx = (float)((decimal)i * collageCellWidth + newLeft);
                                                dy = (float)(collagePageHeight - ((decimal)(j + 1) * collageCellHeight - newBottom));
                                                break;
                                            case PageOrder.TopRight:
                                                dx = (float)((decimal)(nMaxHor - i) * collageCellWidth + newLeft);
                                                dy = (float)(collagePageHeight - ((decimal)(j + 1) * collageCellHeight - newBottom));
                                                break;
                                            case PageOrder.LeftTop:
                                                dx = (float)((decimal)j * collageCellWidth + newLeft);
                                                dy = (float)(collagePageHeight - ((decimal)(i + 1) * collageCellHeight - newBottom));
                                                break;
                                            case PageOrder.RightTop:
                                                dx = (float)((decimal)(nMaxVert - j) * collageCellWidth + newLeft);
                                                dy = (float)(collagePageHeight - ((decimal)(i + 1) * collageCellHeight - newBottom));
                                                break;
                                        }
                                        imgObj.Transform((float)newWP, 0, 0, (float)newHP, dx, dy);
                                        newPage.PageObjects.Add(imgObj);
                                        // The placed image's bounds become rect, from which the
                                        // frame and the watermark position are derived.
                                        rect = imgObj.BoundingBox;
                                    }
                                }

                                // InsertFrameRect normalizes the corners, so passing top before
                                // bottom here is harmless.
                                if (printSettings.PagesCollage.bDrawFrameRect && borderWeight > 0)
                                {
                                    InsertFrameRect(newPage, rect.left, rect.top, rect.right, rect.bottom,
                                        Color2FSColor(borderColor), borderWeight);
                                }

                                // The text is positioned inside rect; n and the source document
                                // supply the page number and page count for the template macros.
                                AddWatermark(pageCollageWatermark, (float)newLeft, (float)newBottom,
                                    (float)newWP, (float)newHP, n, pdfiumDoc, newPage, mw, frameRectColor, borderWeight, rect,
                                    sSrcFilePath,
                                    sOutFileExt);
                              }

                                // The index advances for empty cells too, so each list entry takes
                                // exactly one cell.
                                nCollageRangeItemIndex++;
                                if (nCollageRangeItemIndex >= nCollageRangeItemsQty)
                                {
                                    // On the last entry the sheet's content is generated before
                                    // both loops are left, because the breaks skip the call that
                                    // follows the loops.
                                    FPDFPage_GenerateContentEx(newPage.Handle, IntPtr.Zero, null, IntPtr.Zero);
                                    nested_nested_loop_break = nested_loop_break = true;
                                    break;
                                }
                            }
                        }
                        if (nested_nested_loop_break)
                            break;
                    }
                    if (nested_loop_break)
                        break;
                    // A full sheet is finalized here before the next pass inserts a new one.
                    FPDFPage_GenerateContentEx(newPage.Handle, IntPtr.Zero, null, IntPtr.Zero);
                }
            }
            // PRNpagesList is replaced with the page list of the new document, so later steps work
            // on the collage sheets rather than the source pages.
            PRNpagesList = Common.GetPagesListFromRanges(newPdfiumDoc.Pages.Count, "all", false,
                EPageRangeSelection.All, 1, bSkipRepeatedPages, false, EBookletBinding.Left,
                Duplex.Simplex, 0);
            return RC.OK;
        } // DocumentToCollage()

        // ****************************************************************************************
        public static float CalculateLineLength(string str, PdfFont fnt, decimal fontSize, Graphics gr)
        {
            // Measures str by creating a text object at the origin with the given font and size
            // and reading its bounding box width; the object is not added to any page.
            PdfTextObject obj = PdfTextObject.Create(str, 0, 0, fnt, (float)fontSize);
            return obj.BoundingBox.Width;
        } // CalculateLineLength()

        // ****************************************************************************************
        public static RC AdoptForBookletPrinting(bool bBookletMode, EBookletBinding bookletBinding, PdfDocument pdfiumDoc)
        {
            // Pads the document with blank pages the size of its first page, and changes nothing
            // outside booklet mode. The document needs at least one page, since page 0 is read for
            // the size.
            if (bBookletMode == false)
                return RC.OK;

            // We need a valid page size to create empty pages
            PdfPage pg = pdfiumDoc.Pages[0];

            switch (bookletBinding)
            {
                // Left and right binding need only an even count, so at most one blank page is
                // appended. A binding not listed leaves the document as is.
                case ITaskProc.EBookletBinding.Left:
                case ITaskProc.EBookletBinding.Right:
                    // Pages quantity must be even
                    if (Common.DivRemainder(pdfiumDoc.Pages.Count, 2) != 0)
                        if (pdfiumDoc.Pages.InsertPageAt(pdfiumDoc.Pages.Count,
                            (float)PDFiumCommon.GetPageWidth(pg), (float)PDFiumCommon.GetPageHeight(pg)) == null)
                            return RC.INSERT_PAGE_FAILED;
                    break;
                case EBookletBinding.Top:
                    // Special case for top-binding booklet mode
                    int nEmptyPages = 0;
                    // Top binding rounds the count up to a multiple of four; 5 pages need 3 blanks
                    // to make 8.
                    while (Common.DivRemainder(pdfiumDoc.Pages.Count + nEmptyPages, 4) != 0)
                    {
                        nEmptyPages++;
                    }
                    for (int i = 0; i < nEmptyPages; i++)
                    {
                        // Each blank page goes to the end. A null from InsertPageAt stops with
                        // INSERT_PAGE_FAILED and keeps the pages added so far.
                        if (pdfiumDoc.Pages.InsertPageAt(pdfiumDoc.Pages.Count,
                            (float)PDFiumCommon.GetPageWidth(pg), (float)PDFiumCommon.GetPageHeight(pg)) == null)
                            return RC.INSERT_PAGE_FAILED;
                    }
                    break;
            }
            return RC.OK;
        } // AdoptForBookletPrinting()

        // ****************************************************************************************
        public static List<Tuple<int, object, HandlePDFSpecificPageRangeMacros_PatagamesPDFium.State>> GetListOfTasks(
                IEnumerable<Tuple<string, object>> rangesToInsert,
                string pageRangeForOperation,
                PdfDocument pdfiumDoc)
        {
            // Turns 0-based indexes into a 1-based comma list, so [0, 2] becomes 1,3. It then
            // intersects that list with pageRangeForOperation over the document's page count.
            List<int> Intersection(List<int> indexes, string pageRange)
            {
                string rng = "";
                foreach (int i in indexes)
                {
                    rng += string.Format("{0},", i + 1);
                }

                return Common.GetPageRangesIntersectionList(rng.TrimEnd(','), pageRangeForOperation, pdfiumDoc.Pages.Count);
            }

            // Each task pairs a page from the intersection with the range's payload (Item2) and a
            // State.
            List<Tuple<int, object, HandlePDFSpecificPageRangeMacros_PatagamesPDFium.State>> jobs = new List<Tuple<int, object, HandlePDFSpecificPageRangeMacros_PatagamesPDFium.State>>();
            HandlePDFSpecificPageRangeMacros_PatagamesPDFium hs = new HandlePDFSpecificPageRangeMacros_PatagamesPDFium(pdfiumDoc);
            // Each range string is tried first as a page-range macro handled by hs.DoIt, and its
            // tasks carry hs.state. A string that is not a macro is parsed as a plain range, and
            // its tasks get a new default State. A string that is neither adds nothing.
            foreach (var item in rangesToInsert)
            {
                List<int> indexes;
                if (PageRangeWrapper.TryExpandPageRangeMacros(item.Item1, pdfiumDoc.Pages.Count, out string expandedPageRange, out indexes, hs.DoIt))
                {
                    var v = Intersection(indexes, pageRangeForOperation);
                    foreach (var j in v)
                        jobs.Add(new Tuple<int, object, HandlePDFSpecificPageRangeMacros_PatagamesPDFium.State>(j, item.Item2, hs.state));
                }
                else
                {
                    // It is custom range param
                    if (PageRangeWrapper.FromStringToIndexes(item.Item1, pdfiumDoc.Pages.Count, ref indexes))
                    {
                        var v = Intersection(indexes, pageRangeForOperation);
                        foreach (var j in v)
                            jobs.Add(new Tuple<int, object, HandlePDFSpecificPageRangeMacros_PatagamesPDFium.State>(j, item.Item2, new HandlePDFSpecificPageRangeMacros_PatagamesPDFium.State()));
                    }
                }
            }
            return jobs;
        } // GetListOfTasks()

        // ****************************************************************************************
        // It simple calls HandlePDFSpecificPageRangeMacros_PatagamesPDFium.DoIt()
        public static string GetAdoptedPageRange(string sRawRange, int nTotalPages, int nFirstDocPageNo, bool bSkipRepeatedPages, PdfDocument pdfiumDoc)
        {
            // Returns null when sRawRange is neither a macro nor a plain range. Otherwise the
            // indexes become a 1-based comma list: [0, 1, 4] gives 1,2,5, and an empty list gives
            // an empty string.
            HandlePDFSpecificPageRangeMacros_PatagamesPDFium hs = new HandlePDFSpecificPageRangeMacros_PatagamesPDFium(pdfiumDoc);

            List<int> indexes = null;
            // Macro expansion uses nTotalPages, while the plain-range fallback uses the document's
            // own page count.
            if (!PageRangeWrapper.TryExpandPageRangeMacros(sRawRange, nTotalPages, out _, out indexes, hs.DoIt) &&
                !PageRangeWrapper.FromStringToIndexes(sRawRange, pdfiumDoc.Pages.Count, ref indexes))
                return null;
            string s = "";
            foreach (int i in indexes)
                s += (i + 1) + ",";
            return s.TrimEnd(",");
        } // GetAdoptedPageRange()
    }
    #endregion  // macros helper functions

} // namespace CaldaZa

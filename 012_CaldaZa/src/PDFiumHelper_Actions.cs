/*
 * These are task handlers on PDFiumHelper that edit a PDF through the Patagames PDFium wrapper,
 * and each returns a Utils.RC code. DoInsertPageFromFile imports whole documents, or generated
 * cover pages, at page positions taken from the task's page ranges, and can add blank pages so
 * inserted content starts and ends on odd page numbers. DoPagePainter draws one rounded rectangle
 * after converting the task's units to PDF points. Rasterizepage and DoPageResize render a page to
 * a bitmap, delete it, and insert at the same index a new page that holds only that image.
 * DoPageBlackAndWhite, DoPageGrayscale and DoPageRasterize only choose Rasterizepage arguments,
 * and DoPageTextRemove deletes matching text objects. The page handlers take the page by ref
 * because the rasterizing ones swap in a new page object, which the caller must use afterwards.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using static CaldaZa.ITaskProc;
using Patagames.Pdf;
using Patagames.Pdf.Enums;
using Patagames.Pdf.Net;
using Patagames.Pdf.Net.BasicTypes;
using TaskProcessor;
using TaskProcessor.Communicator;
using Utils;
using Utils.Gfx;


namespace CaldaZa
{
    public partial class PDFiumHelper : CPrintingBase
    {
        #region Task implementations

        /// <summary>
        /// Implementation of InsertPageFromFile task
        /// </summary>
        /// <param name="pdfiumDoc">
        /// Output PDF
        /// </param>
        /// <param name="dataExchange">
        /// IN:  Source PDF
        /// </param>
        /// <param name="action">
        /// IN:  Ref. to submitted task
        /// </param>
        /// <param name="cbData"></param>
        /// <param name="pageRangeForOperation">
        /// IN:  pageRange from outer context of this task
        /// </param>
        /// <returns></returns>
        Utils.RC DoInsertPageFromFile(PdfDocument pdfiumDoc, Convert_DataExchange dataExchange, CInsertPageFromFile action, CDataCallback cbData, string pageRangeForOperation)
        {
            // Returns eFailed when the submitted task carries no Tp_InsertPageFromFile payload,
            // before anything is loaded or changed.
            LogMethodEntry();
            Tp_InsertPageFromFile tp;
            if ((tp = action.tpobj as Tp_InsertPageFromFile) == null)
                return RC.eFailed;
            // Source documents are cached by path, so a file inserted at several positions is
            // loaded only once; the finally block disposes every cached document.
            var tmpPdfiumDocs = new Dictionary<string, PdfDocument>();
            // Temporary cover page files created during the loop; they are deleted in the finally
            // block whether the loop succeeds or fails.
            var fileForCleanup = new List<string>();
            Utils.RC rv;
            try
            {
                // Each entry's Item1 is used as a 1-based page number of the output document,
                // Item2 as the source path, and Item3 supplies insertAsSeparatePage.
                var filteredPages = PDFiumCommon.GetListOfTasks(tp.pagesToInsert.Select(x => new Tuple<string, object>(x.pageRange, x.filepath)), pageRangeForOperation, pdfiumDoc);

                if (filteredPages.IsEmpty())
                {
                    WarningLog("InsertPageFromFile: pages not found in specified range");
                    // An empty selection is not an error: the document is left unchanged and
                    // success is returned.
                    return RC.eSuccess;
                }
                // Ascending order is required because sourceFilePageOfsset only accounts for pages
                // inserted at earlier positions; out of order, later page numbers would be shifted
                // by insertions made after them.
                var pageTasksSorted = filteredPages.OrderBy(x => x.Item1);
                // Running count of pages already added to pdfiumDoc, blank padding pages included,
                // which maps original page numbers to their current indices.
                var sourceFilePageOfsset = 0;
                foreach (var pagetask in pageTasksSorted)
                {
                    var bIsCover = false;
                    var filepath = pagetask.Item2 as string ?? "";
                    // A path whose extension is "cover" is not a plain PDF: a cover page is
                    // generated for it from the bookmark title of the target page.
                    if (filepath.GetExtLower() == "cover")
                    {
                        bIsCover = true;
                    }
                    string sCoverpageBookmarkTitle;
                    if (bIsCover)
                    {
                        // If no bookmark points at the target page, the original .cover path stays
                        // in filepath and is loaded as it is.
                        if (FindPositionoftheBookmarkTitle(pagetask.Item1, out sCoverpageBookmarkTitle, ref pdfiumDoc))
                        {
                            string sCoverpageFilepath, sError;
                            rv = action.CreateCoverPage(dataExchange.sFile, filepath, sCoverpageBookmarkTitle, out sCoverpageFilepath, out sError);
                            if (rv != RC.eSuccess)
                            {
                                ErrorLog("Create cover page with bookmark title failed: " + sError);
                                return rv;
                            }
                            // The generated cover file replaces the path for the rest of this
                            // iteration, so it is what gets cached and imported.
                            filepath = sCoverpageFilepath;
                            fileForCleanup.Add(filepath);
                        }
                    }
                    // Converts the 1-based page number to a 0-based index and shifts it by the
                    // pages inserted so far. Example: page 3 with two earlier pages inserted gives
                    // 3 - 1 + 2 = 4.
                    int insertAtPos = pagetask.Item1 - 1 + sourceFilePageOfsset;
                    if (tp.insertAfter)
                    {
                        // With insertAfter the pages go after the target page rather than before
                        // it, one index further.
                        insertAtPos++;
                    }
                    PdfDocument tmpdoc;
                    if (!tmpPdfiumDocs.TryGetValue(filepath, out tmpdoc))
                    {
                        // Every source file is opened with the first password given for the main
                        // document, or none when that list is null or empty.
                        tmpdoc = PdfDocument.Load(filepath,
                            new PdfForms(),
                            dataExchange.saPassword.IsNullOrEmpty()
                                ? null
                                : dataExchange.saPassword.First());
                        tmpPdfiumDocs[filepath] = tmpdoc;
                    }
                    //Insert as separate page
                    if (pagetask.Item3.insertAsSeparatePage && (insertAtPos & 1) != 0)
                    {
                        // A position beyond the end cannot take the blank page, so the whole entry
                        // is skipped, including its import.
                        if (insertAtPos > pdfiumDoc.Pages.Count)
                        {
                            WarningLog($"Insert at: {insertAtPos} > pages count: {pdfiumDoc.Pages.Count}, page skipped");
                            continue;
                        }
                        //insert empty page if necessary
                        pdfiumDoc.Pages.InsertPageAt(insertAtPos, (int)PDFiumCommon.GetPageWidth(pdfiumDoc.Pages[0]), (int)PDFiumCommon.GetPageHeight(pdfiumDoc.Pages[0]));
                        insertAtPos++;
                        sourceFilePageOfsset++;
                    }

                    // A null page range imports all pages of the source document.
                    pdfiumDoc.Pages.ImportPages(tmpdoc, null, insertAtPos);

                    // Both counters move past the imported pages: the offset for later entries,
                    // and insertAtPos for the trailing padding check.
                    sourceFilePageOfsset += tmpdoc.Pages.Count;
                    insertAtPos += tmpdoc.Pages.Count;

                    //Insert as separate page
                    if (pagetask.Item3.insertAsSeparatePage && (insertAtPos & 1) != 0)
                    {
                        if (insertAtPos > pdfiumDoc.Pages.Count)
                        {
                            WarningLog($"Insert at: {insertAtPos} > pages count: {pdfiumDoc.Pages.Count}, page skipped");
                            continue;
                        }
                        pdfiumDoc.Pages.InsertPageAt(insertAtPos, (int)PDFiumCommon.GetPageWidth(pdfiumDoc.Pages[0]), (int)PDFiumCommon.GetPageHeight(pdfiumDoc.Pages[0]));
                        sourceFilePageOfsset++;
                    }
                }
                // The count is of selected entries, including any skipped by the position checks
                // above.
                InfoLog($"InsertPageFromFile: {filteredPages.Count()} pages inserted");

                rv = RC.eSuccess;
            }
            catch (Exception exc)
            {
                LogException(exc);
                // Any exception from loading, importing or cover creation is reported as
                // ePDFLibraryError; pages already inserted remain in pdfiumDoc.
                rv = RC.ePDFLibraryError;
            }
            finally
            {
                foreach (var pair in tmpPdfiumDocs)
                {
                    pair.Value.Dispose();
                }
                fileForCleanup.ForEach(file => file.DeleteFile());
            }
            return rv;
        }

        /// <summary>
        /// Title of the first bookmark (depth first) that points at page nPage (1-based) of pdfiumDoc.
        /// </summary>
        bool FindPositionoftheBookmarkTitle(int nPage, out string sTitle, ref PdfDocument pdfiumDoc)
        {
            // Depth-first search: each bookmark is tested before its children, and siblings come
            // after a bookmark's whole subtree, so the first match in that order wins. Bookmarks
            // without a destination are passed over, but their children are still searched.
            PdfBookmark Find(IEnumerable<PdfBookmark> bookmarks)
            {
                foreach (var bm in bookmarks)
                {
                    if (bm.Destination != null && bm.Destination.PageIndex + 1 == nPage)
                        return bm;
                    var child = Find(bm.Childs);
                    if (child != null)
                        return child;
                }
                return null;
            }
            // A null result of Find leaves sTitle null, which makes the method return false.
            sTitle = Find(pdfiumDoc.Bookmarks)?.Title;
            return sTitle != null;
        }

        /// <summary>
        /// Executes PagePainter
        /// </summary>
        /// <param name="pdfiumPage">
        /// Page to paint on
        /// </param>
        /// <param name="action"></param>
        /// <param name="cbData"></param>
        Utils.RC DoPagePainter(ref PdfPage pdfiumPage, CPagePainter action, CDataCallback cbData)
        {
            // The page's width and height from PDFiumCommon, before the page rotation is taken
            // into account.
            var w = PDFiumCommon.GetPageWidth(pdfiumPage);
            var h = PDFiumCommon.GetPageHeight(pdfiumPage);

            // The Rotation enum's numeric value is multiplied by 90 to give degrees, so it is 0,
            // 90, 180 or 270 when the enum holds 0 to 3.
            var pagerotation = (float)pdfiumPage.Rotation * 90.0f;
            var angle = ((decimal)pagerotation).Gradus2Radian();

            // Uses the absolute value of w·cos + h·sin so that 90 and 270 degrees swap the
            // dimensions, while 0 and 180 keep them. Example: w 612, h 792 at 90 degrees gives a
            // width of about 792 and a height of about 612.
            var orgPDFWidth = (decimal)(Math.Abs((double)w * Math.Cos((double)angle) + (double)h * Math.Sin((double)angle)));
            var orgPDFHeight = (decimal)(Math.Abs((double)w * Math.Sin((double)angle) + (double)h * Math.Cos((double)angle)));

            // Page origin offset from PDFiumCommon, added to the final coordinates so that the
            // rectangle is placed relative to where the page starts.
            PointF p = PDFiumCommon.GetPagePosition(pdfiumPage);
            //define bunch of needed parameters
            decimal startx = action.x;
            decimal starty = action.y;
            decimal endx = action.x + action.width;
            decimal endy = action.y + action.height;
            decimal penwidth = action.penWidth;
            decimal roundradius = action.roundRadius;

            if (action.units == EUnitMeasure.percents)
            {
                // Only the 90 degree rotation remaps the percent rectangle; other rotations use
                // the values as given. Example: x 10, width 20, y 5, height 30 gives x from 5 to
                // 35 and y from 70 to 90.
                if (pagerotation == 90)
                {
                    startx = (decimal)action.y;
                    endx = (decimal)action.y + action.height;
                    starty = (decimal)(100 - (action.x + action.width));
                    endy = (decimal)(100 - action.x);
                }
            }

            //translate given units to PDF
            switch (action.units)
            {
                case EUnitMeasure.percents:
                    // Percentages are taken of the dimensions computed above, so 50 means halfway
                    // across the page as computed for its rotation.
                    startx = orgPDFWidth * startx / 100;
                    starty = orgPDFHeight * starty / 100;
                    endx = orgPDFWidth * endx / 100;
                    endy = orgPDFHeight * endy / 100;
                    // The average of the two dimensions scales pen width and corner radius.
                    // Example: 612 by 792 gives 702, so a pen width of 1 percent is 7.02 points.
                    var maxexistingdim = ((decimal)orgPDFWidth + (decimal)orgPDFHeight) / 2;

                    penwidth = maxexistingdim * penwidth / 100;
                    roundradius = maxexistingdim * roundradius / 100;
                    // Each unit case converts its values into PDF points and then jumps to
                    // points72, so only that case draws; the percents case goes straight to it and
                    // skips every other conversion.
                    goto case EUnitMeasure.points72;
                case EUnitMeasure.inches:
                    startx = startx.Inches2PDF();
                    starty = starty.Inches2PDF();
                    endx = endx.Inches2PDF();
                    endy = endy.Inches2PDF();

                    penwidth = penwidth.Inches2PDF();
                    roundradius = roundradius.Inches2PDF();
                    goto case EUnitMeasure.points72;

                case EUnitMeasure.millimeters:
                    startx = startx.MM2PDF();
                    starty = starty.MM2PDF();
                    endx = endx.MM2PDF();
                    endy = endy.MM2PDF();

                    penwidth = penwidth.MM2PDF();
                    roundradius = roundradius.MM2PDF();
                    goto case EUnitMeasure.points72;

                case EUnitMeasure.pixels:
                    // Pixel values are converted at 72 per inch through Pixels2PDF.
                    startx = startx.Pixels2PDF(72);
                    starty = starty.Pixels2PDF(72);
                    endx = endx.Pixels2PDF(72);
                    endy = endy.Pixels2PDF(72);

                    penwidth = penwidth.Pixels2PDF(72);
                    roundradius = roundradius.Pixels2PDF(72);
                    goto case EUnitMeasure.points72;

                case EUnitMeasure.points72:
                    // pdfiumx and pdfiumy are the left and right x edges, each p.X plus the start
                    // or end x.
                    var pdfiumx = (float)p.X + (float)startx;
                    var pdfiumy = (float)p.X + (float)endx;
                    // Subtracting from the page height turns top-down y into PDF's bottom-up y, so
                    // starty becomes the upper edge and endy the lower edge.
                    var pdfiumupside = (float)p.Y + (float)orgPDFHeight - (float)starty;
                    var pdfiumdownside = (float)p.Y + (float)orgPDFHeight - (float)endy;

                    // Edges are passed as left, bottom, right, top; bZOrderForeground chooses
                    // whether the rectangle goes in front of or behind the existing content.
                    PDFiumCommon.InsertRoundRect(pdfiumPage,
                        pdfiumx, pdfiumdownside, pdfiumy, pdfiumupside,
                        PDFiumCommon.Color2FSColor(action.brushColor.ToSystemDrawingColor()),
                        (float)penwidth, PDFiumCommon.Color2FSColor(action.penColor.ToSystemDrawingColor()),
                        (float)roundradius,
                        action.bZOrderForeground);
                    // Rewrites the page content stream so the added path object is kept when the
                    // document is saved.
                    Pdfium.FPDFPage_GenerateContentEx(pdfiumPage.Handle, IntPtr.Zero, GenerateContentCallback, IntPtr.Zero);

                    break;

                default:
                    // An unknown unit draws nothing and returns
                    // eCorruptedObjectOperationParameters.
                    return RC.eCorruptedObjectOperationParameters;
            }
            return RC.eSuccess;
        }

        /// <summary>
        /// Replaces the page at its index with a new page of the same size that holds a single
        /// image of the rendered page; pdfiumPage is set to the new page on success.
        /// </summary>
        Utils.RC Rasterizepage(ref PdfPage pdfiumPage,
            Common.EColorSpace nOutColorSpace,
            int nRasterisationResolution,
            bool bUseAntialiasing,
            bool bDrawAnnotations,
            int nJPEGQuality,
            bool dithering)
        {
            if (pdfiumPage == null)
                return RC.ePDFOperationFailure;
            // LCD text and forced halftone are always set; grayscale rendering, annotations and
            // disabled smoothing are added according to the arguments.
            var renderFlags = RenderFlags.FPDF_LCD_TEXT | RenderFlags.FPDF_RENDER_FORCEHALFTONE;
            if (nOutColorSpace == Common.EColorSpace.Grayscale ||
                nOutColorSpace == Common.EColorSpace.BlackAndWhite)
            {
                renderFlags |= RenderFlags.FPDF_GRAYSCALE;
            }
            if (bDrawAnnotations)
            {
                renderFlags |= RenderFlags.FPDF_ANNOT;
            }
            InfoLog("bUseAntialiasing = " + bUseAntialiasing.ToString());
            if (!bUseAntialiasing)
            {
                renderFlags |= RenderFlags.FPDF_RENDER_NO_SMOOTHTEXT | RenderFlags.FPDF_RENDER_NO_SMOOTHIMAGE | RenderFlags.FPDF_RENDER_NO_SMOOTHPATH;
            }
            var pdfiumDoc = pdfiumPage.Document;
            var pageIndex = pdfiumDoc.Pages.IndexOf(pdfiumPage);
            var pagewidth = PDFiumCommon.GetPageWidth(pdfiumPage);
            var pageheight = PDFiumCommon.GetPageHeight(pdfiumPage);
            int width = 0;
            int height = 0;
            // Fills width and height in pixels from the page size; the resolution is passed by
            // ref, so the function can change it.
            Common.CorrectMaxRasterSize(pagewidth, pageheight, ref width, ref height, ref nRasterisationResolution);
            using (PdfBitmap bitmap = new PdfBitmap(width, height,
                false, false // if 'true' alpha channel is used (Premultiplied ARGB order)
                ))
            {
                // The bitmap has no alpha channel, so it is filled with white first; areas the
                // page does not paint stay white instead of holding undefined data.
                bitmap.FillRect(0, 0, width, height, FS_COLOR.White);

                //renders into width x height fragment which upper left corner locate in x; y point
                pdfiumPage.RenderEx(
                    bitmap,
                    0, 0, width, height,
                    PageRotate.Normal, renderFlags);

                // The original page leaves the document before the image is built; the index found
                // earlier is where the replacement page goes.
                pdfiumDoc.Pages.DeleteAt(pageIndex);
                using (var pdfImage = PdfImageObject.Create(pdfiumPage.Document))
                {
                    switch (nOutColorSpace)
                    {
                        case Common.EColorSpace.AsIs:
                        case Common.EColorSpace.Grayscale:
                            // AsIs and Grayscale both store the render as a JPEG; the grayscale
                            // look comes from the FPDF_GRAYSCALE render flag, not from the
                            // encoding.
                            using (var imgstream = new MemoryStream())
                            {
                                var jpegEncoder = ImageCodecInfo.GetImageEncoders()
                                    .First(e => e.FormatID == ImageFormat.Jpeg.Guid);
                                // A single encoder parameter sets the JPEG quality, expected in
                                // the range 0 to 100.
                                var encPars = new EncoderParameters(1);
                                encPars.Param[0] = new EncoderParameter(
                                    System.Drawing.Imaging.Encoder.Quality,
                                    (long)nJPEGQuality); //jpeg quality

                                bitmap.Image.Save(
                                    imgstream,
                                    jpegEncoder,
                                    encPars);

                                pdfImage.LoadJpegFile(imgstream.GetBuffer());
                            }
                            break;
                        case Common.EColorSpace.BlackAndWhite:

                            // Gives the image object a 1 bit per pixel bitmap of the page's pixel
                            // size before its stream content is replaced by the encoded data.
                            pdfImage.SetBitmap(new PdfBitmap(width, height, BitmapFormats.FXDIB_1bppRgb, IntPtr.Zero, 0));

                            using (var mp = new MemoryPixmap())
                            {
                                // Converts the render to 8-bit gray, optionally dithered, before
                                // Group 4 encoding; a failed conversion or encoding returns
                                // eConversionFailed.
                                if (!PDFiumCommon.TryConvertColorspace(
                                    bitmap,
                                    PixelType.Gray8,
                                    dithering,
                                    mp))
                                {
                                    return RC.eConversionFailed;
                                }
                                byte[] encoded;
                                if (!Common.TryEncodeBWBytesToFaxGroup4(mp, out encoded))
                                {
                                    return RC.eConversionFailed;
                                }
                                // The second argument to SetContent is set to true, since the
                                // bytes passed in are already CCITT encoded.
                                pdfImage.Stream.SetContent(encoded, true);
                            }

                            // These entries describe the raw stream per the PDF spec: DeviceGray
                            // with Decode [0 1], CCITTFaxDecode with K -1 for pure Group 4,
                            // BlackIs1 so 1 bits are black, and Columns equal to the bitmap width
                            // in pixels.
                            pdfImage.Stream.Dictionary["ColorSpace"] = PdfTypeName.Create("DeviceGray");
                            var decodeArray = PdfTypeArray.Create();
                            decodeArray.Add(PdfTypeNumber.Create(0));
                            decodeArray.Add(PdfTypeNumber.Create(1));
                            pdfImage.Stream.Dictionary["Decode"] = decodeArray;
                            var decodePars = PdfTypeDictionary.Create();
                            decodePars.Add("BlackIs1", PdfTypeBoolean.Create(true));
                            decodePars.Add("Columns", PdfTypeNumber.Create(width));
                            decodePars.Add("K", PdfTypeNumber.Create(-1));
                            pdfImage.Stream.Dictionary.SetAt("DecodeParms", decodePars);
                            pdfImage.Stream.Dictionary.SetAt("Filter", PdfTypeName.Create("CCITTFaxDecode"));
                            break;
                    }
                    // Image objects map a unit square, so resetting to identity and scaling by the
                    // page size in points makes the image cover the whole page from the origin.
                    pdfImage.Matrix = new FS_MATRIX(1, 0, 0, 1, 0, 0);
                    pdfImage.Transform((float)pagewidth, 0, 0, (float)pageheight, 0, 0);


                    // The replacement page is inserted where the original was, and the ref
                    // parameter now points to it.
                    pdfiumPage = pdfiumDoc.Pages.InsertPageAt(pageIndex, (float)pagewidth, (float)pageheight);
                    pdfiumPage.PageObjects.Add(pdfImage);
                    // The argument false is passed when writing the content stream.
                    pdfiumPage.GenerateContent(false);
                }
            }
            return RC.eSuccess;
        }

        Utils.RC DoPageBlackAndWhite(ref PdfPage pdfiumPage, CPageBlackAndWhite action, CDataCallback cbData)
        {
            // Black and white always uses antialiasing; the JPEG quality of 0 is never read,
            // because the black and white path encodes CCITT Group 4 instead.
            return Rasterizepage(
            ref pdfiumPage,
             Common.EColorSpace.BlackAndWhite,
             action.nResolution,
             true, //use antialiasing
             (bool)loadingSettings.GetValue("PDF.DrawAnnotations"),
             0, //jpeg quality
             action.dithering);
        }

        Utils.RC DoPageGrayscale(ref PdfPage pdfiumPage, CPageGrayscale action, CDataCallback cbData)
        {
            // Grayscale is a fixed JPEG quality of 50 with antialiasing and no dithering;
            // dithering only matters on the black and white path.
            return Rasterizepage(
            ref pdfiumPage,
            Common.EColorSpace.Grayscale,
            action.nResolution,
            true, //use antialiasing
            (bool)loadingSettings.GetValue("PDF.DrawAnnotations"),
            50, //jpeg quality
            false);
        }

        Utils.RC DoPageRasterize(ref PdfPage pdfiumPage, CPageRasterize action, CDataCallback cbData)
        {
            // The only rasterize mode whose antialiasing and JPEG quality come from the task
            // rather than being fixed.
            return Rasterizepage(
                ref pdfiumPage,
                Common.EColorSpace.AsIs,
                action.nResolution,
                action.bUseAntialiasing,
                (bool)loadingSettings.GetValue("PDF.DrawAnnotations"),
                action.nJPEGQuality,
                false);
        }

        Utils.RC DoPageResize(ref PdfPage pdfiumPage, CPageResize action, CDataCallback cbData)
        {
            LogMethodEntry();
            InfoLog("action.bUseAntialiasing = " + action.bUseAntialiasing.ToString());

            if (pdfiumPage == null)
                return RC.ePDFOperationFailure;

            // Copied so that CorrectMaxRasterSize can adjust the resolution without changing the
            // action.
            var nRasterisationResolution = action.nResolution;
            var fpdfPageFlags = RenderFlags.None;
            var fpdfTextFlags = RenderFlags.None;
            var fpdfImageFlags = RenderFlags.None;
            // With antialiasing the smoothing flags stay off; without it, path, text and image
            // smoothing are each disabled.
            if (action.bUseAntialiasing)
            {
                fpdfPageFlags = RenderFlags.None;
                fpdfTextFlags = RenderFlags.None;
                fpdfImageFlags = RenderFlags.None;
            }
            else
            {
                fpdfPageFlags = RenderFlags.FPDF_RENDER_NO_SMOOTHPATH;
                fpdfTextFlags = RenderFlags.FPDF_RENDER_NO_SMOOTHTEXT;
                fpdfImageFlags = RenderFlags.FPDF_RENDER_NO_SMOOTHIMAGE;
            }

            var renderFlags = RenderFlags.FPDF_LCD_TEXT | RenderFlags.FPDF_RENDER_FORCEHALFTONE;
            renderFlags |= fpdfPageFlags | fpdfTextFlags | fpdfImageFlags;

            if ((bool)loadingSettings.GetValue("PDF.DrawAnnotations"))
            {
                renderFlags |= RenderFlags.FPDF_ANNOT;
            }
            var pdfiumDoc = pdfiumPage.Document;
            var pageIndex = pdfiumDoc.Pages.IndexOf(pdfiumPage);
            var pageWidthPDF = PDFiumCommon.GetPageWidth(pdfiumPage);
            var pageHeightPDF = PDFiumCommon.GetPageHeight(pdfiumPage);
            // nRotationAngle is computed but not passed on: the page is resized as displayed.
            var nRotationAngle = pdfiumPage.Rotation.Enum2RotAngle();
            decimal newWidthBeforeRotation = 0;
            decimal newHeightBeforeRotation = 0;
            decimal pageWidthAfterRotation = 0;
            decimal pageHeightAfterRotation = 0;
            // eNoEffect means the size does not change, so the page is left untouched. Width and Height are
            // the page as shown (rotation included), so no rotation is passed.
            if (RC.eNoEffect == Common.GetScaledPageSize(action, pageWidthPDF, pageHeightPDF, 0,
            ref pageWidthAfterRotation,
            ref pageHeightAfterRotation,
            ref newWidthBeforeRotation,
            ref newHeightBeforeRotation))
            {
                return RC.eSuccess;
            }
            // The page is first rendered at its current size; scaling to the new size is done on
            // the bitmap afterwards.
            int width = 0;
            int height = 0;
            Common.CorrectMaxRasterSize(pageWidthPDF, pageHeightPDF, ref width, ref height, ref nRasterisationResolution);
            // Target pixel size of the scaled image, rounded up so it does not fall short of the
            // new size in points.
            var intNewWidthBeforeRotation = (int)Math.Round(Math.Ceiling(Common.PDF2Pixels(newWidthBeforeRotation, nRasterisationResolution)));
            var intNewHeightBeforeRotation = (int)Math.Round(Math.Ceiling(Common.PDF2Pixels(newHeightBeforeRotation, nRasterisationResolution)));
            using (PdfBitmap bitmap = new PdfBitmap(width, height,
                false, false // if 'true' alpha channel is used (Premultiplied ARGB order)
                ))
            {
                bitmap.FillRect(0, 0, width, height, FS_COLOR.White);

                //renders into width x height fragment which upper left corner locate in x; y point
                pdfiumPage.RenderEx(
                    bitmap,
                    0, 0, width, height,
                    PageRotate.Normal, renderFlags);

                // The original page is removed before the replacement is built; pageIndex keeps
                // its position for the insert below.
                pdfiumDoc.Pages.DeleteAt(pageIndex);
                // Mono's GetThumbnailImage keeps the aspect ratio (a stretch left part of the page black)
                using (var rotatedimage = new System.Drawing.Bitmap(bitmap.Image,
                    intNewWidthBeforeRotation,
                    intNewHeightBeforeRotation))
                {
                    // Sets the bitmap's DPI metadata to the resolution used for rendering.
                    rotatedimage.SetResolution(nRasterisationResolution, nRasterisationResolution);

                    var pdfImage = PdfImageObject.Create(pdfiumDoc);
                    using (var imgstream = new MemoryStream())
                    {
                        rotatedimage.Save(imgstream, ImageFormat.Jpeg);
                        // Saved with the default JPEG settings; no quality parameter is given
                        // here, unlike in Rasterizepage.
                        pdfImage.LoadJpegFile(imgstream.GetBuffer());
                    }
                    pdfImage.Matrix = new FS_MATRIX(1, 0, 0, 1, 0, 0);
                    // Centers the image on the new page. Example: a page 612 points wide with an
                    // image 500 points wide gives an x offset of 56.
                    PointF pagetranslate = new PointF((float)(pageWidthAfterRotation - newWidthBeforeRotation) / 2, (float)(pageHeightAfterRotation - newHeightBeforeRotation) / 2);
                    pdfImage.Transform((float)newWidthBeforeRotation, 0, 0, (float)newHeightBeforeRotation, pagetranslate.X, pagetranslate.Y);


                    // The new page takes the scaled page size, so the page itself changes size and
                    // the image sits centered on it.
                    pdfiumPage = pdfiumDoc.Pages.InsertPageAt(pageIndex, (float)pageWidthAfterRotation, (float)pageHeightAfterRotation);
                    pdfiumPage.PageObjects.Add(pdfImage);
                    pdfiumPage.GenerateContent(false);
                }
            }
            return RC.eSuccess;
        }
        Utils.RC DoPageTextRemove(ref PdfPage pdfiumPage, CPageTextRemove action, CDataCallback cbData)
        {
            LogMethodEntry();
            // A missing page or action returns ePDFOperationFailure before the payload is checked.
            if (pdfiumPage == null || action == null)
                return RC.ePDFOperationFailure;

            Tp_RemoveText param;
            if ((param = action.tpobj as Tp_RemoveText) == null)
            {
                return RC.eFailed;
            }
            // Blank search text returns eNoEffect; otherwise success is returned even when no
            // object matches.
            if (string.IsNullOrWhiteSpace(param.text))
                return RC.eNoEffect;
            // Matching objects are collected first and removed after the loop, so the collection
            // being enumerated is not changed.
            var objectsToDelete = new List<PdfPageObject>();
            // Invariant culture comparison, with or without case, is used by StartsWith and
            // Contains; Match takes the caseSensitive flag directly.
            var comparisonType = param.caseSensitive ? StringComparison.InvariantCulture : StringComparison.InvariantCultureIgnoreCase;
            //search text on page
            foreach (var pageobject in pdfiumPage.PageObjects)
            {
                // Only text objects are checked; images, paths and other objects are never
                // removed.
                if (pageobject.ObjectType != PageObjectTypes.FPDF_PAGEOBJ_TEXT)
                    continue;

                // Each text object's Unicode text is tested on its own, so a phrase split across
                // several objects matches none of them.
                var pageobjectText = ((PdfTextObject)pageobject)?.TextUnicode;
                if (pageobjectText.IsNullOrEmpty())
                    continue;
                switch (param.mode)
                {
                    case Tp_RemoveText.Mode.StartsWith:
                        if (pageobjectText.StartsWith(param.text, comparisonType))
                            objectsToDelete.Add(pageobject);
                        break;
                    case Tp_RemoveText.Mode.Contains:
                        if (pageobjectText.Contains(param.text, comparisonType))
                            objectsToDelete.Add(pageobject);
                        break;
                    case Tp_RemoveText.Mode.Match:
                        // Wildcard match of the whole object text against the pattern, through
                        // IsMatchTextWithWildCards.
                        if (pageobjectText.IsMatchTextWithWildCards(param.text, param.caseSensitive))
                            objectsToDelete.Add(pageobject);
                        break;
                    default:
                        // An unknown mode skips the object without removing it.
                        continue;
                }
            }
            foreach (var obj in objectsToDelete)
            {
                pdfiumPage.PageObjects.Remove(obj);
            }
            if (objectsToDelete.Any())
            {
                // The content stream is regenerated only when something was removed, so a page
                // without matches is left unchanged.
                pdfiumPage.GenerateContent();
            }
            return RC.eSuccess;
        }
        #endregion

    }
}

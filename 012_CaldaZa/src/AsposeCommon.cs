/*
 * Static helpers built on Aspose.Pdf: they measure and rotate pages, render pages to images, lay
 * source pages out N-up on new sheets, check a document's declared PDF/A, PDF/X, PDF/E, PDF/UA or
 * plain version against validation, import and pad pages, draw frames, test pages for colour or
 * blank content, and resolve page-range strings. No fields are kept, so the only state calls share
 * is the Aspose documents and pages passed in, and several helpers change those pages in place.
 * DocumentToCollage ties many of the others together: GetPageWidth/GetPageHeight size each cell,
 * RotatePage flips booklet pages, PDFPage2Image rasterises when printing as image, and
 * InsertPageAt appends each sheet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Aspose.Pdf;
using Aspose.Pdf.Text;

using FileFormatPDF = Utils.FileFormat.PDF;
using StringExts = Utils.StringExtensions;
using PageOrder = TaskProcessor.Communicator.Tp_PagesCollage.PageOrder;

namespace CaldaZa
{
    /// <summary>
    /// Only static members are declared here, so nothing needs to be constructed or set up before
    /// calling them.
    /// </summary>
    internal class AsposeCommon
    {
        /// <summary>
        /// Returns the page width as seen after the page's /Rotate is applied, in PDF points, so a
        /// quarter-turned page reports its MediaBox height.
        /// </summary>
        public static decimal GetPageWidth(Aspose.Pdf.Page pdfPage)
        {
            // A zero result means the page or its MediaBox was missing, or reading them threw;
            // callers that divide by this value receive zero, not an exception from here.
            if (pdfPage == null || pdfPage.MediaBox == null)
                return 0M;
            try
            {
                Rotation rotation = pdfPage.Rotate;
                // Example: a 595 x 842 MediaBox on a page rotated on90 reports width 842; on180
                // keeps 595 because a half turn doesn't swap the axes.
                if (rotation == Rotation.on90 || rotation == Rotation.on270)
                    return (decimal)pdfPage.MediaBox.Height;
                else
                    return (decimal)pdfPage.MediaBox.Width;
            }
            catch
            {
                return 0M;
            }
        }

        /// <summary>
        /// Mirror of GetPageWidth: reports the height after rotation, swapping in the MediaBox
        /// width for on90 and on270, and 0 on null input or any exception.
        /// </summary>
        public static decimal GetPageHeight(Aspose.Pdf.Page pdfPage)
        {
            if (pdfPage == null || pdfPage.MediaBox == null)
                return 0M;
            try
            {
                Rotation rotation = pdfPage.Rotate;
                if (rotation == Rotation.on90 || rotation == Rotation.on270)
                    return (decimal)pdfPage.MediaBox.Width;
                else
                    return (decimal)pdfPage.MediaBox.Height;
            }
            catch
            {
                return 0M;
            }
        }

        /// <summary>
        /// Turns Aspose's Rotation enum into clockwise degrees; None and any other value give 0, so
        /// the result is always one of 0, 90, 180 or 270.
        /// </summary>
        public static int Enum2RotAngle(Rotation pr)
        {
            switch (pr)
            {
                case Rotation.on90:
                    return 90;

                case Rotation.on180:
                    return 180;

                case Rotation.on270:
                    return 270;

                default:
                    return 0;
            }
        }

        /// <summary>
        /// Inverse of Enum2RotAngle that also accepts the negative equivalents of each quarter
        /// turn. Any value not listed, such as 45 or 360, falls to Rotation.None, so callers must
        /// reduce angles first.
        /// </summary>
        public static Rotation RotAngle2Enum(int nRotAngle)
        {
            switch (nRotAngle)
            {
                case 90:
                case -270:
                    return Rotation.on90;

                case 180:
                case -180:
                    return Rotation.on180;

                case 270:
                case -90:
                    return Rotation.on270;

                default:
                    return Rotation.None;
            }
        }

        /// <summary>
        /// Renders a page to a PNG in memory, scaled so the whole page fits inside the given
        /// thumbnail size while keeping its aspect ratio; sizes are in PDF points and converted to
        /// pixels at nResolution.
        /// </summary>
        public static MemoryStream PDFPage2Image(Aspose.Pdf.Page pdfPage, int nResolution, decimal thmbPageWidth, decimal thmbPageHeight)
        {
            int nPDFPagePxWidth = (int)Math.Round(Common.PDF2Pixels(GetPageWidth(pdfPage), nResolution));
            int nPDFPagePxHeight = (int)Math.Round(Common.PDF2Pixels(GetPageHeight(pdfPage), nResolution));

            decimal decThumbPagePxWidth = Common.PDF2Pixels(thmbPageWidth, nResolution);
            decimal decThumbPagePxHeight = Common.PDF2Pixels(thmbPageHeight, nResolution);

            // The larger of the two ratios wins so neither side overflows the thumbnail. Example:
            // a page of 1000 x 2000 px into a 500 x 500 px box gives factors 2 and 4, scale 4, and
            // a 250 x 500 image. A zero thumbnail size makes this decimal division throw.
            decimal dScaleFactor = Math.Max((decimal)nPDFPagePxWidth / decThumbPagePxWidth, (decimal)nPDFPagePxHeight / decThumbPagePxHeight);
            int nResultingPageImgWidth = (int)((decimal)nPDFPagePxWidth / dScaleFactor);
            nPDFPagePxHeight = (int)((decimal)nPDFPagePxHeight / dScaleFactor);

            MemoryStream pageImgStrm = new MemoryStream();

            // The device is given the fitted pixel size directly, so nResolution only affects the
            // point-to-pixel conversion above, not a separate DPI setting.
            Aspose.Pdf.Devices.PngDevice pngDevice = new Aspose.Pdf.Devices.PngDevice(nResultingPageImgWidth, nPDFPagePxHeight);
            pngDevice.Process(pdfPage, pageImgStrm);
            return pageImgStrm;
        }

        /// <summary>
        /// Lays the pages listed in PRNpagesList out N-up onto new sheets in myNewDoc, one grid per
        /// sheet, and on success replaces PRNpagesList with the page list of the new document. Each
        /// sheet is built in two passes: first every cell's target rectangle is computed, then the
        /// sheet is appended and each source page is drawn into its cell as a vector stamp or a
        /// raster image, followed by frames and watermarks.
        /// </summary>
        public static Utils.RC DocumentToCollage(
            CAsposePDFDOCHolder myDoc,
            ITaskProc.CPrintSettings printSettings,
            Utils.MacrosWrapper mw,
            string sLogFilePath,
            bool bSkipRepeatedPages,
            ref CAsposePDFDOCHolder myNewDoc,
            ref List<int> PRNpagesList,
            CPrintersAbilities pa,
            string sSrcFilePath,
            string sOutFileExt,
            ITaskProc.TPCallback cb,
            ITaskProc.CDataCallback cbData,
            int nRasterResolution)
        {
            // With no collage configured nothing is built: myNewDoc and PRNpagesList are left as
            // the caller passed them and the result is Ok.
            if (!Common.IsPagesCollageConfigured(printSettings))
                return (Utils.RC)(uint)RCInner.Ok;
            Logging.SpannedMsgToLog(sLogFilePath, "AsposeCommon::DocumentToCollage() is started");

            decimal sheetWidth = 0M;
            decimal sheetHeight = 0M;
            decimal collPageWidth = 0M;
            decimal collPageHeight = 0M;
            decimal collPageBordersL = 0M;
            decimal collPageBordersT = 0M;

            // All geometry comes back in PDF points; if it can't be worked out the method fails
            // before myNewDoc is created.
            if (!Common.GetCollageGeometryInPDFPoints(printSettings, ref sheetWidth,
                ref sheetHeight,
                ref collPageWidth,
                ref collPageHeight,
                ref collPageBordersL,
                ref collPageBordersT, pa))
                return (Utils.RC)(uint)RCInner.Failure;

            // Cursor into PRNpagesList; it runs across all sheets, so each sheet continues where
            // the previous one stopped.
            int nPRNpagesArrPos = 0;
            int PRNpagesCount = PRNpagesList.Count;

            // Only the first configured watermark is used for the whole collage; without one,
            // collageWatermark stays null and the colour stays default.
            ITaskProc.CTextOnPageWatermarkBase collageWatermark = null;
            System.Drawing.Color wmFontColor = new System.Drawing.Color();
            if (printSettings.PagesCollage.printInWatermarks != null && printSettings.PagesCollage.printInWatermarks.Count > 0)
            {
                collageWatermark = (ITaskProc.CTextOnPageWatermarkBase)printSettings.PagesCollage.printInWatermarks[0];
                wmFontColor = (System.Drawing.Color)collageWatermark.fontColor;
            }

            System.Drawing.Color frameRectPenColor = printSettings.PagesCollage.sbFrameRectBrush.Color;
            // The frame width is fixed at 1 point, so the later width check never excludes frames
            // and only bDrawFrameRect decides.
            int nFrameRectBorderWidth = 1;


            // myNewDoc is assigned before any page is placed, so a Cancel result still hands the
            // caller a partially filled document.
            myNewDoc = new CAsposePDFDOCHolder(new Aspose.Pdf.Document(), null, sLogFilePath);

            int nVertPages = 0;
            int nHorPages = 0;
            // Both values are zero-based last indices for the loops below. For the two ATR orders
            // i walks rows and j walks columns (row by row); for the other orders the counts are
            // swapped so i walks columns and j walks cells down a column.
            switch (printSettings.PagesCollage.pageOrder)
            {
                case PageOrder.LTR_ATR:
                case PageOrder.RTL_ATR:
                    nVertPages = printSettings.PagesCollage.nVerPagesOnTheSheet - 1;
                    nHorPages = printSettings.PagesCollage.nHorPagesOnTheSheet - 1;
                    break;
                default:
                    nVertPages = printSettings.PagesCollage.nHorPagesOnTheSheet - 1;
                    nHorPages = printSettings.PagesCollage.nVerPagesOnTheSheet - 1;
                    break;
            }

            List<Tuple<int, Rectangle, System.Drawing.SizeF, System.Drawing.PointF>> drawOperators;
            bool bBreak;
            // Each pass of this loop fills and emits exactly one sheet; bBreak is set once the
            // last listed page has been placed.
            do
            {
                drawOperators = new List<Tuple<int, Rectangle, System.Drawing.SizeF, System.Drawing.PointF>>();
                bBreak = false;
                for (int i = 0; i <= nVertPages; i++)
                {
                    bool innerBreak = false;
                    for (int j = 0; j <= nHorPages; j++)
                    {
                        // Checked once per cell; a false answer aborts with Cancel and leaves the
                        // sheets built so far in myNewDoc.
                        if (!CHelperCallbackBase.StartPageCallback(cb, cbData, 1))
                            return (Utils.RC)(uint)RCInner.Cancel;

                        // PRNpagesList must hold at least one entry, since index 0 is read before
                        // any count check; its values are page numbers into myDoc.
                        int pageNo = (PRNpagesList[nPRNpagesArrPos]);
                        using (Aspose.Pdf.Page pdfPage = myDoc.m_PdfDoc.Pages[pageNo])
                        {
                            // For top-bound booklets, even-numbered pages in the first half and
                            // odd-numbered pages in the second half are turned 180 degrees on the
                            // source page itself. Example with 8 pages: pages 2 and 4, then 5 and
                            // 7, are flipped.
                            if (printSettings.bBookletMode && printSettings.bookletBinding == ITaskProc.EBookletBinding.Top)
                            {
                                if (pdfPage.Number <= myDoc.m_PdfDoc.Pages.Count / 2)
                                {
                                    if (Common.DivRemainder(pdfPage.Number, 2) == 0)
                                        RotatePage(pdfPage, 180, true);
                                }
                                else
                                {
                                    if (Common.DivRemainder(pdfPage.Number, 2) != 0)
                                        RotatePage(pdfPage, 180, true);
                                }
                            }

                            decimal pageWidth = GetPageWidth(pdfPage); // in PDF points
                            decimal pageHeight = GetPageHeight(pdfPage); // in PDF points
                            // One scale for both axes keeps the aspect ratio; the border is then
                            // taken off both sides. Example: a 600 x 800 page into a 300 x 400
                            // cell with borders 10 gives scale 0.5 and a 280 x 380 page.
                            decimal dScale = Math.Min(collPageWidth / pageWidth, collPageHeight / pageHeight);

                            decimal pageAdoptedWidth = pageWidth * dScale - 2 * collPageBordersL;
                            decimal pageAdoptedHeight = pageHeight * dScale - 2 * collPageBordersT;

                            // Half the leftover space on each axis centres the page in its cell;
                            // with the example above delX and delY are both 10.
                            decimal delX = (collPageWidth - pageAdoptedWidth) / 2;
                            decimal delY = (collPageHeight - pageAdoptedHeight) / 2;

                            // PDF's origin is bottom-left, so the row term is subtracted from the
                            // sheet height to count rows from the top edge.
                            float XOffset = 0;
                            float YOffset = 0;
                            switch (printSettings.PagesCollage.pageOrder)
                            {
                                case PageOrder.LTR_ATR:
                                    XOffset = (float)((decimal)j * collPageWidth + delX);
                                    // Example: sheetHeight 800, cell height 400, delY 10, row i =
                                    // 0 gives 800 - (400 - 10) = 410, the bottom of the top cell
                                    // plus the centring gap.
                                    YOffset = (float)(sheetHeight - ((i + 1) * collPageHeight - delY));
                                    break;

                                case PageOrder.RTL_ATR:
                                    // Right-to-left order mirrors the column index, so j = 0 lands
                                    // in the rightmost cell.
                                    XOffset = (float)((decimal)(nHorPages - j) * collPageWidth + delX);
                                    YOffset = (float)(sheetHeight - ((i + 1) * collPageHeight - delY));
                                    break;

                                case PageOrder.LTR_ABR:
                                    // In the ABR orders the outer index picks the column and the
                                    // inner index the row, which fills each column top to bottom
                                    // before moving across.
                                    XOffset = (float)((decimal)i * collPageWidth + delX);
                                    YOffset = (float)(sheetHeight - ((j + 1) * collPageHeight - delY));
                                    break;

                                case PageOrder.RTL_ABR:
                                    XOffset = (float)((decimal)(nVertPages - i) * collPageWidth + delX);
                                    YOffset = (float)(sheetHeight - ((j + 1) * collPageHeight - delY));
                                    break;
                            }
                            float llx = XOffset;
                            float lly = YOffset;
                            float urx = llx + (float)(pageAdoptedWidth);
                            float ury = lly + (float)(pageAdoptedHeight);
                            Aspose.Pdf.Rectangle adoptedPageRct = new Aspose.Pdf.Rectangle(llx, lly, urx, ury);

                            // Stores everything the second pass needs: the source page number, the
                            // target rectangle, the fitted size for rasterising and watermarking,
                            // and the centring offsets.
                            drawOperators.Add(new Tuple<int, Rectangle, System.Drawing.SizeF, System.Drawing.PointF>(pageNo, adoptedPageRct,
                                                new System.Drawing.SizeF((float)pageAdoptedWidth, (float)pageAdoptedHeight),
                                                new System.Drawing.PointF((float)delX, (float)delY)));
                        }
                        // When the list runs out mid-sheet both loops stop, so the last sheet may
                        // be partly filled with empty cells.
                        nPRNpagesArrPos++;
                        if (nPRNpagesArrPos >= PRNpagesCount)
                        {
                            bBreak = innerBreak = true;
                            break;
                        }
                    }
                    if (innerBreak)
                        break;
                }

                // Each sheet is appended after the existing ones at the full sheet size.
                using (Aspose.Pdf.Page pdfCollagePage = InsertPageAt(myNewDoc.m_PdfDoc, myNewDoc.m_PdfDoc.Pages.Count + 1, (double)sheetWidth, (double)sheetHeight))
                {
                    // Zero margins keep the cell coordinates computed above measured from the
                    // sheet's own edge.
                    pdfCollagePage.PageInfo.Margin = new MarginInfo(0.0, 0.0, 0.0, 0.0);
                    List<System.Drawing.RectangleF> framesToDraw = new List<System.Drawing.RectangleF>();
                    List<TextFragment> watermarksToDraw = new List<TextFragment>();
                    foreach (var t in drawOperators)
                    {
                        if (!CHelperCallbackBase.StartPageCallback(cb, cbData, 1))
                            return (Utils.RC)(uint)RCInner.Cancel;

                        int pageNo = t.Item1;
                        Aspose.Pdf.Rectangle adoptedPageRct = t.Item2;
                        System.Drawing.SizeF actualPageRect = t.Item3;
                        System.Drawing.PointF DxDy = t.Item4;

                        using (Aspose.Pdf.Page pdfPage = myDoc.m_PdfDoc.Pages[pageNo])
                        {
                            ITaskProc.EPrinterColorMode pageColorMode = ITaskProc.EPrinterColorMode.Color;
                            // Per-page colour modes are keyed by the page number as a string;
                            // pages with no entry count as colour.
                            if (!printSettings.ColorModeForPages.TryGetValue(pdfPage.Number.ToString(), out pageColorMode))
                                pageColorMode = ITaskProc.EPrinterColorMode.Color;

                            // Greyscale is applied to the source page in myDoc, so later use of
                            // that page also sees it grey.
                            if (printSettings.nColorMode == ITaskProc.EPrinterColorMode.Grayscale || pageColorMode == ITaskProc.EPrinterColorMode.Grayscale)
                                pdfPage.MakeGrayscale();

                            // An image XObject occupies a 1 x 1 unit square, so scaling by the
                            // rectangle's width and height and translating to its lower-left
                            // corner places the image exactly in the cell.
                            Aspose.Pdf.Matrix m = new Aspose.Pdf.Matrix(new double[] {  adoptedPageRct.URX - adoptedPageRct.LLX, 0,
                                                                                        0, adoptedPageRct.URY - adoptedPageRct.LLY,
                                                                                        adoptedPageRct.LLX, adoptedPageRct.LLY });
                            System.Drawing.RectangleF drawingActualPageRectangle = new System.Drawing.RectangleF(
                                new System.Drawing.PointF((float)adoptedPageRct.LLX, (float)adoptedPageRct.LLY),
                                new System.Drawing.SizeF((float)adoptedPageRct.Width, (float)adoptedPageRct.Height));

                            // When printing as image each cell becomes a PNG rendered at
                            // nRasterResolution; otherwise the source page is placed as a vector
                            // page stamp.
                            if (printSettings.bPrintAsImage)
                            {
                                using (MemoryStream pageImgStrm = PDFPage2Image(pdfPage, nRasterResolution, (decimal)actualPageRect.Width, (decimal)actualPageRect.Height))
                                {
                                    pdfCollagePage.Resources.Images.Add(pageImgStrm);
                                    pdfCollagePage.Contents.Add(new Aspose.Pdf.Operators.GSave());
                                    pdfCollagePage.Contents.Add(new Aspose.Pdf.Operators.ConcatenateMatrix(m));
                                    // Aspose resource collections are 1-based, so index Count is
                                    // the image just added; its name is what the Do operator
                                    // paints.
                                    Aspose.Pdf.XImage ximage = pdfCollagePage.Resources.Images[pdfCollagePage.Resources.Images.Count];
                                    pdfCollagePage.Contents.Add(new Aspose.Pdf.Operators.Do(ximage.Name));
                                    // GSave and GRestore confine the matrix to this image so later
                                    // cells keep the sheet's own coordinates.
                                    pdfCollagePage.Contents.Add(new Aspose.Pdf.Operators.GRestore());
                                }
                            }
                            else
                            {
                                Aspose.Pdf.PdfPageStamp _stamp = new Aspose.Pdf.PdfPageStamp(pdfPage);
                                _stamp.XIndent = adoptedPageRct.LLX;
                                _stamp.YIndent = adoptedPageRct.LLY;
                                _stamp.Width = adoptedPageRct.Width;
                                _stamp.Height = adoptedPageRct.Height;
                                Aspose.Pdf.PdfPageStamp _stampRemote = _stamp;

                                pdfCollagePage.AddStamp(_stampRemote);
                            }

                            // Frames are only collected here and drawn together after every cell,
                            // so they end up above the page content.
                            if (printSettings.PagesCollage.bDrawFrameRect && nFrameRectBorderWidth > 0)
                                framesToDraw.Add(drawingActualPageRectangle);

                            // The watermark is positioned from the fitted size and centring
                            // offsets of this cell; a null result adds nothing.
                            TextFragment tf = CaldaZa.AsposePDFWatermark.AddTextFragmentWatermarkForCollage(
                                                                            collageWatermark, DxDy.X, DxDy.Y, actualPageRect.Width, actualPageRect.Height,
                                                                            pageNo, myDoc.m_PdfDoc.Pages.Count, mw, wmFontColor,
                                                                            nFrameRectBorderWidth, drawingActualPageRectangle, sSrcFilePath, sOutFileExt);
                            if (tf != null)
                                watermarksToDraw.Add(tf);
                        }
                    }
                    // All rectangles form one path with a single Stroke, so every frame shares the
                    // same colour and line width.
                    if (framesToDraw.Any())
                    {
                        var contents = pdfCollagePage.Contents;
                        contents.Add(new Aspose.Pdf.Operators.GSave());
                        contents.Add(new Aspose.Pdf.Operators.SetRGBColorStroke(frameRectPenColor));
                        contents.Add(new Aspose.Pdf.Operators.SetLineWidth(nFrameRectBorderWidth));
                        foreach (var rect in framesToDraw)
                        {
                            // RectangleF was built with Location set to the PDF lower-left corner,
                            // so its Top is the PDF bottom and Bottom is the PDF top; the path
                            // still traces the full rectangle.
                            contents.Add(new Aspose.Pdf.Operators.MoveTo(rect.Left, rect.Top));
                            contents.Add(new Aspose.Pdf.Operators.LineTo(rect.Right, rect.Top));
                            contents.Add(new Aspose.Pdf.Operators.LineTo(rect.Right, rect.Bottom));
                            contents.Add(new Aspose.Pdf.Operators.LineTo(rect.Left, rect.Bottom));
                            contents.Add(new Aspose.Pdf.Operators.LineTo(rect.Left, rect.Top));
                        }
                        contents.Add(new Aspose.Pdf.Operators.Stroke());
                        contents.Add(new Aspose.Pdf.Operators.GRestore());
                    }
                    // Watermarks are appended last, after the frames, so they are drawn on top of
                    // everything else on the sheet.
                    if (watermarksToDraw.Any())
                    {
                        TextBuilder tb = new TextBuilder(pdfCollagePage);
                        foreach (var tf in watermarksToDraw)
                            tb.AppendText(tf);
                    }
                }
            } while (!bBreak);

            // PRNpagesList now indexes the collage document: it is rebuilt over all of its sheets,
            // with bSkipRepeatedPages passed through and fixed simplex and left-binding settings.
            PRNpagesList = Common.GetPagesListFromRanges(myNewDoc.m_PdfDoc.Pages.Count, "all",
                                                            false,
                                                            ITaskProc.EPageRangeSelection.All,
                                                            1,
                                                            bSkipRepeatedPages, false,
                                                            ITaskProc.EBookletBinding.Left, System.Drawing.Printing.Duplex.Simplex, 0);
            return (Utils.RC)(uint)RCInner.Ok;
        }

        /// <summary>
        /// Returns Unknown when the document is null or reports no version string; otherwise the
        /// version text read through PdfFileInfo is parsed by FileFormatPDF.FileVersionFromString.
        /// </summary>
        public static Utils.FileFormat.PDF.FileVersion InterpretrStrPDFVersion(Aspose.Pdf.Document pdfDocument)
        {
            string strPDFVersion = pdfDocument?.Version;
            if (string.IsNullOrEmpty(strPDFVersion))
                return FileFormatPDF.FileVersion.Unknown;

            Aspose.Pdf.Facades.PdfFileInfo pdfFileInfo = new Aspose.Pdf.Facades.PdfFileInfo(pdfDocument);
            return FileFormatPDF.FileVersionFromString(pdfFileInfo.GetPdfVersion());
        }

        /// <summary>
        /// True only when the document declares one of the listed PDF/A levels and also passes
        /// Aspose validation against that same level; any exception reads as false.
        /// </summary>
        public static bool IsPDFAFile(Aspose.Pdf.Document pdfDocument)
        {
            if (pdfDocument == null)
                return false;
            try
            {
                Aspose.Pdf.PdfFormat dstPDFVerAspose = pdfDocument.PdfFormat;
                if (dstPDFVerAspose == Aspose.Pdf.PdfFormat.PDF_A_1A ||
                    dstPDFVerAspose == Aspose.Pdf.PdfFormat.PDF_A_1B ||
                    dstPDFVerAspose == Aspose.Pdf.PdfFormat.PDF_A_2A ||
                    dstPDFVerAspose == Aspose.Pdf.PdfFormat.PDF_A_2B ||
                    dstPDFVerAspose == Aspose.Pdf.PdfFormat.PDF_A_2U ||
                    dstPDFVerAspose == Aspose.Pdf.PdfFormat.PDF_A_3A ||
                    dstPDFVerAspose == Aspose.Pdf.PdfFormat.PDF_A_3B ||
                    dstPDFVerAspose == Aspose.Pdf.PdfFormat.PDF_A_3U ||
                    dstPDFVerAspose == Aspose.Pdf.PdfFormat.PDF_A_4 ||
                    dstPDFVerAspose == Aspose.Pdf.PdfFormat.PDF_A_4E ||
                    dstPDFVerAspose == Aspose.Pdf.PdfFormat.PDF_A_4F)
                {
                    // Validation runs against the format the document claims, so a file that
                    // claims PDF/A but fails its checks is reported as not PDF/A.
                    return pdfDocument.Validate(new PdfFormatConversionOptions(dstPDFVerAspose));
                }
            }
            catch (Exception)
            {
            };
            return false;
        }

        /// <summary>
        /// Same pattern as IsPDFAFile for the four PDF/X formats listed: declared format first,
        /// then validation against it, false on any exception.
        /// </summary>
        public static bool IsPDFXFile(Aspose.Pdf.Document pdfDocument)
        {
            if (pdfDocument == null)
                return false;
            try
            {
                Aspose.Pdf.PdfFormat dstPDFVerAspose = pdfDocument.PdfFormat;
                if (dstPDFVerAspose == Aspose.Pdf.PdfFormat.PDF_X_1A ||
                    dstPDFVerAspose == Aspose.Pdf.PdfFormat.PDF_X_1A_2001 ||
                    dstPDFVerAspose == Aspose.Pdf.PdfFormat.PDF_X_3 ||
                    dstPDFVerAspose == Aspose.Pdf.PdfFormat.PDF_X_4)
                {
                    return pdfDocument.Validate(new Aspose.Pdf.PdfFormatConversionOptions(dstPDFVerAspose));
                }
            }
            catch (Exception)
            {
            };
            return false;
        }

        /// <summary>
        /// Same pattern for PDF/E-1 only; the null check sits inside the try, which changes nothing
        /// since it returns before any call.
        /// </summary>
        public static bool IsPDFEFile(Aspose.Pdf.Document pdfDocument)
        {
            try
            {
                if (pdfDocument == null)
                    return false;

                Aspose.Pdf.PdfFormat dstPDFVerAspose = pdfDocument.PdfFormat;
                if (dstPDFVerAspose == PdfFormat.PDF_E_1)
                    return pdfDocument.Validate(new Aspose.Pdf.PdfFormatConversionOptions(dstPDFVerAspose));
            }
            catch (Exception)
            {
            };
            return false;
        }

        /// <summary>
        /// True when the declared format is a plain version from 1.0 to 2.0 and validation against
        /// it succeeds; declared conformance formats such as PDF/A give false here.
        /// </summary>
        public static bool IsPDFRegularFile(Aspose.Pdf.Document pdfDocument)
        {
            try
            {
                if (pdfDocument == null)
                    return false;

                using (MemoryStream ms = new MemoryStream())
                {
                    Aspose.Pdf.PdfFormat dstPDFVerAspose = pdfDocument.PdfFormat;
                    bool bRes = false;
                    if (dstPDFVerAspose == Aspose.Pdf.PdfFormat.v_1_0 ||
                        dstPDFVerAspose == Aspose.Pdf.PdfFormat.v_1_1 ||
                        dstPDFVerAspose == Aspose.Pdf.PdfFormat.v_1_2 ||
                        dstPDFVerAspose == Aspose.Pdf.PdfFormat.v_1_3 ||
                        dstPDFVerAspose == Aspose.Pdf.PdfFormat.v_1_4 ||
                        dstPDFVerAspose == Aspose.Pdf.PdfFormat.v_1_5 ||
                        dstPDFVerAspose == Aspose.Pdf.PdfFormat.v_1_6 ||
                        dstPDFVerAspose == Aspose.Pdf.PdfFormat.v_1_7 ||
                        dstPDFVerAspose == PdfFormat.v_2_0)
                    {
                        // This Validate overload writes its report into ms, which is discarded
                        // when the using block ends; only the boolean is kept.
                        bRes = pdfDocument.Validate(ms, dstPDFVerAspose);
                    }
                    return bRes;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Same pattern for PDF/UA-1: declared format must match and validation must pass,
        /// otherwise false, including on exceptions.
        /// </summary>
        public static bool IsPDFUAFile(Aspose.Pdf.Document pdfDocument)
        {
            try
            {
                if (pdfDocument == null)
                    return false;

                Aspose.Pdf.PdfFormat dstPDFVerAspose = pdfDocument.PdfFormat;
                if (dstPDFVerAspose == Aspose.Pdf.PdfFormat.PDF_UA_1)
                {
                    return pdfDocument.Validate(new Aspose.Pdf.PdfFormatConversionOptions(dstPDFVerAspose));
                }
            }
            catch (Exception)
            {
            };
            return false;
        }

        /// <summary>
        /// Maps plain versions 1.3 through 2.0 to the program's enum; versions 1.0 to 1.2 and every
        /// conformance format fall to Unknown.
        /// </summary>
        public static FileFormatPDF.FileVersion InterpretAsposePDFVersion(Aspose.Pdf.PdfFormat dstPDFVerAspose)
        {
            switch (dstPDFVerAspose)
            {
                case PdfFormat.v_1_3:
                    return FileFormatPDF.FileVersion.v13;

                case PdfFormat.v_1_4:
                    return FileFormatPDF.FileVersion.v14;

                case PdfFormat.v_1_5:
                    return FileFormatPDF.FileVersion.v15;

                case PdfFormat.v_1_6:
                    return FileFormatPDF.FileVersion.v16;

                case PdfFormat.v_1_7:
                    return FileFormatPDF.FileVersion.v17;

                case PdfFormat.v_2_0:
                    return FileFormatPDF.FileVersion.v20;

                default:
                    return FileFormatPDF.FileVersion.Unknown;
            }
        }

        /// <summary>
        /// Copies the pages named by sAdoptedPageRange from srcPdfDoc into dstPdfDoc as a
        /// contiguous block starting at nStartPageNo, optionally followed by copying bookmarks. An
        /// empty range or a null document returns Corrupt without touching either document.
        /// </summary>
        public static Utils.RC ImportPages(Aspose.Pdf.Document srcPdfDoc, Aspose.Pdf.Document dstPdfDoc, string sAdoptedPageRange, int nStartPageNo, bool bKeepBookmarks, string sNewFileBookmarksTitleTemplate, Utils.MacrosWrapper mw, PathGeneratorInfo pgi, string logFilepath)
        {
            if (String.IsNullOrEmpty(sAdoptedPageRange) || srcPdfDoc == null || dstPdfDoc == null)
                return (Utils.RC)(uint)RCInner.Corrupt;

            // The range string is resolved to a list of page numbers in the source, in the order
            // the range gives them.
            List<int> srcPagesIndexes = Common.GetPagesListFromAdoptedRange(sAdoptedPageRange, srcPdfDoc.Pages.Count, false, ITaskProc.EPageRangeSelection.All);
            int nIdx = nStartPageNo;
            foreach (int i in srcPagesIndexes)
            {
                // Each insert lands right after the previous one, so the block keeps range order.
                // Example: start 3 with pages 5, 1 puts source 5 at destination 3 and source 1 at
                // 4.
                dstPdfDoc.Pages.Insert(nIdx, srcPdfDoc.Pages[i]);
                nIdx++;
            }

            // Without bookmark copying the pages are already in place and the method ends here.
            if (!bKeepBookmarks)
                return (Utils.RC)(uint)RCInner.Ok;

            // Что-бы не было проблем с закладками, добавим современные
            AsposePDFBookmarks.CopyBookmarksAdv(srcPdfDoc, sNewFileBookmarksTitleTemplate, mw,
                dstPdfDoc, pgi, srcPagesIndexes, nStartPageNo, logFilepath);

            return (Utils.RC)(uint)RCInner.Ok;
        }

        /// <summary>
        /// Inserts a blank page at a 1-based position and sizes it in PDF points. Returns null for
        /// a null document or page collection, an index below 1, or a non-positive width or height,
        /// so callers can test for null alone.
        /// </summary>
        public static Aspose.Pdf.Page InsertPageAt(Aspose.Pdf.Document pdfDoc, int nIndex, double width, double height)
        {
            if (pdfDoc == null || pdfDoc.Pages == null || nIndex < 1 || width <= 0 || height <= 0)
                return null;

            Aspose.Pdf.Page pdfRefPage = pdfDoc.Pages.Insert(nIndex);
            if (pdfRefPage == null)
                return null;
            pdfRefPage.SetPageSize(width, height);
            return pdfRefPage;
        }

        /// <summary>
        /// Pads a booklet document with blank pages sized like page 1: top binding pads to a
        /// multiple of four, left and right binding pad to an even count. Outside booklet mode
        /// nothing changes, and a failed insert returns Failure.
        /// </summary>
        public static Utils.RC AdoptForBookletPrinting(bool bBookletMode, ITaskProc.EBookletBinding bookletBinding, Aspose.Pdf.Document pdfDoc)
        {
            if (!bBookletMode)
                return (Utils.RC)(uint)RCInner.Ok;

            // Page 1 is read before any binding check, so in booklet mode the document must
            // already have at least one page.
            Aspose.Pdf.Page pdfRefPage = pdfDoc.Pages[1];
            switch (bookletBinding)
            {
                case ITaskProc.EBookletBinding.Top:
                    int nPagesToAdd = 0;
                    // Counts the missing pages first. Example: 7 pages need 1 to reach 8, 10 pages
                    // need 2 to reach 12, 8 pages need none.
                    while (Common.DivRemainder(pdfDoc.Pages.Count + nPagesToAdd, 4) != 0)
                        nPagesToAdd++;
                    for (int i = 0; i < nPagesToAdd; i++)
                    {
                        if (InsertPageAt(pdfDoc, pdfDoc.Pages.Count + 1, (double)GetPageWidth(pdfRefPage), (double)GetPageHeight(pdfRefPage)) == null)
                            return (Utils.RC)(uint)RCInner.Failure;
                    }
                    break;

                case ITaskProc.EBookletBinding.Left:
                case ITaskProc.EBookletBinding.Right:
                    // Left and right binding only need an even count, so 7 pages get one blank
                    // page and 8 get none.
                    if (Common.DivRemainder(pdfDoc.Pages.Count, 2) != 0)
                    {
                        if (InsertPageAt(pdfDoc, pdfDoc.Pages.Count + 1, (double)GetPageWidth(pdfRefPage), (double)GetPageHeight(pdfRefPage)) == null)
                            return (Utils.RC)(uint)RCInner.Failure;
                    }
                    break;
            }

            return (Utils.RC)(uint)RCInner.Ok;
        }

        /// <summary>
        /// Adds angle to the page's current /Rotate value, clockwise when bClockwiseRotation is
        /// true and counter-clockwise otherwise, and writes the result back to the page.
        /// </summary>
        public static Utils.RC RotatePage(Aspose.Pdf.Page pdfPage, double angle, bool bClockwiseRotation)
        {
            // Angles combine as whole quarter turns. RotAngle2Enum handles -270..270. For example,
            // 270+180=450 is reduced modulo 360 to 90 before the lookup, so the rotation is kept.
            double totalAngle = Enum2RotAngle(pdfPage.Rotate) + (bClockwiseRotation ? angle : -angle);
            // C# % keeps the sign, so a counter-clockwise 90 from None gives -90, which
            // RotAngle2Enum maps to on270. Angles that aren't whole quarter turns end up as None.
            pdfPage.Rotate = RotAngle2Enum((int)Math.Round(totalAngle) % 360);
            return (Utils.RC)(uint)RCInner.Ok;
        }

        /// <summary>
        /// Reports the MediaBox edges in PDF coordinates, with t the top y and b the bottom y, so t
        /// is larger than b. Returns false and leaves the refs unchanged when the page or its
        /// MediaBox is null.
        /// </summary>
        public static bool GetMediaBox(Aspose.Pdf.Page pdfPage, ref float l, ref float t, ref float r, ref float b)
        {
            if (pdfPage == null || pdfPage.MediaBox == null)
                return false;
            l = (float)pdfPage.MediaBox.LLX;
            t = (float)(pdfPage.MediaBox.LLY + pdfPage.MediaBox.Height);
            r = l + (float)pdfPage.MediaBox.Width;
            b = (float)pdfPage.MediaBox.LLY;
            return true;
        }

        /// <summary>
        /// Returns the MediaBox lower-left corner, or (0, 0) when GetMediaBox can't read the box.
        /// </summary>
        public static System.Drawing.PointF GetPagePosition(Aspose.Pdf.Page pdfPage)
        {
            float l = 0;
            float t = 0;
            float r = 0;
            float b = 0;
            if (!GetMediaBox(pdfPage, ref l, ref t, ref r, ref b))
                return new System.Drawing.PointF();
            return new System.Drawing.PointF(l, b);
        }

        /// <summary>
        /// Builds a GDI+ rotation matrix from an angle converted by Common.Gradus2Radian; with that
        /// angle a, a point (x, y) maps to (x cos a + y sin a, -x sin a + y cos a).
        /// </summary>
        public static System.Drawing.Drawing2D.Matrix GetRotationMatrix(int rotAngleGrad)
        {
            decimal decAngle = Common.Gradus2Radian(rotAngleGrad);
            return new System.Drawing.Drawing2D.Matrix(
                   (float)Math.Cos((double)decAngle), (float)-Math.Sin((double)decAngle),
                   (float)Math.Sin((double)decAngle), (float)Math.Cos((double)decAngle),
                   0, 0);
        }

        /// <summary>
        /// Pure translation: identity scale with dx and dy as the offset terms.
        /// </summary>
        public static System.Drawing.Drawing2D.Matrix GetTranslationMatrix(int dx, int dy)
        {
            return new System.Drawing.Drawing2D.Matrix(1f, 0f, 0f, 1f, dx, dy);
        }

        /// <summary>
        /// Measures a string's width as Aspose lays it out with the given font and size, in PDF
        /// points, via a temporary TextFragment's rectangle.
        /// </summary>
        public static float CalculateLineLength(string str, Aspose.Pdf.Text.Font fnt, decimal fontSize, System.Drawing.Graphics gr)
        {
            TextFragment tf = new TextFragment(str);
            tf.TextState.FontSize = (float)fontSize;
            tf.TextState.Font = fnt;
            return (float)tf.Rectangle.Width;
        }

        /// <summary>
        /// Appends operators that fill and stroke a rounded rectangle onto a page's content.
        /// bZOrderForeground chooses whether it is painted over or under the content already there.
        /// </summary>
        public static void DrawRectangle(OperatorCollection contents, System.Drawing.Color frameRectColor, double borderWeight, System.Drawing.Rectangle rct,
                                            bool bZOrderForeground, double dRoundRadius, System.Drawing.Color brushColor)
        {
            // Inset by half the border so the stroke, which is centred on the path, stays inside
            // rct. The path starts at rct.Bottom less that half and runs downward by height, so it
            // spans from rct.Top to rct.Bottom of the rectangle.
            double llx = rct.Left + borderWeight / 2;
            double lly = rct.Bottom - borderWeight / 2;
            double width = rct.Width - borderWeight;
            double height = rct.Height - borderWeight;
            double r = dRoundRadius;
            // mgc sets how far each corner's Bézier control points sit from the straight edges;
            // with a radius of 0 every corner collapses to a sharp point.
            double mgc = 0.55228475 * r;

            Aspose.Pdf.Operator[] ops = new Aspose.Pdf.Operator[]
            {
                new Aspose.Pdf.Operators.GSave(),
                new Aspose.Pdf.Operators.SetRGBColorStroke(frameRectColor),
                new Aspose.Pdf.Operators.SetRGBColor(brushColor),
                new Aspose.Pdf.Operators.SetLineWidth(borderWeight),
                new Aspose.Pdf.Operators.MoveTo(llx + r, lly),
                new Aspose.Pdf.Operators.LineTo(llx + width - r, lly),
                new Aspose.Pdf.Operators.CurveTo(llx + width - r + mgc, lly, llx + width, lly - r + mgc, llx + width, lly - r),
                new Aspose.Pdf.Operators.LineTo(llx + width, lly - height + r),
                new Aspose.Pdf.Operators.CurveTo(llx + width, lly - height + r - mgc, llx + width - r + mgc, lly - height, llx + width - r, lly - height),
                new Aspose.Pdf.Operators.LineTo(llx + r, lly - height),
                new Aspose.Pdf.Operators.CurveTo(llx + r - mgc, lly - height, llx, lly - height + r - mgc, llx, lly - height + r),
                new Aspose.Pdf.Operators.LineTo(llx, lly - r),
                new Aspose.Pdf.Operators.CurveTo(llx, lly - r + mgc, llx + r - mgc, lly, llx + r, lly),
                new Aspose.Pdf.Operators.ClosePathFillStroke(),
                new Aspose.Pdf.Operators.ClosePathStroke(),
                new Aspose.Pdf.Operators.GRestore()
            };

            // Appending paints the rectangle on top of existing content; inserting near the start
            // of the collection puts it first in the stream, so later content covers it.
            if (bZOrderForeground)
                contents.Add(ops);
            else
                contents.Insert(1, ops);
        }

        /// <summary>
        /// Splits a page into horizontal strips whose rendered size at imageRes stays near a fixed
        /// pixel budget, returning the PDF-space strip rectangles in pdfCropAreas and the unrounded
        /// strip count in stripes. The origin comes from the CropBox and the extent from the
        /// MediaBox.
        /// </summary>
        public static bool GetStripesRects(Aspose.Pdf.Page pdfPage, int imageRes, ref List<Aspose.Pdf.Rectangle> pdfCropAreas, ref decimal stripes)
        {
            // Pixel budget per strip: each full strip holds about this many pixels at imageRes.
            var MaxStripRasterSize = 36000000;

            //исходные размеры страницы
            double x0 = pdfPage.CropBox.LLX;
            double y0 = pdfPage.CropBox.LLY;
            double pageWidth = pdfPage.MediaBox.Width;
            double pageHeight = pdfPage.MediaBox.Height;

            decimal rasterWidth = Common.PDF2Pixels((decimal)pageWidth, imageRes);
            decimal rasterHeight = Common.PDF2Pixels((decimal)pageHeight, imageRes);
            decimal rasterSize = rasterWidth * rasterHeight;

            // Example: a 6000 x 9000 px render is 54,000,000 px, so stripes is 1.5 and realStripes
            // is 1. A zero-sized page makes stripes 0 and the divisions below throw.
            stripes = rasterSize / MaxStripRasterSize; //колличество полос
            int realStripes = (int)Math.Truncate(stripes); // исключаем дробную часть
            List<Aspose.Pdf.Rectangle> pdfStripAreas = new List<Aspose.Pdf.Rectangle>(); // области для растровой нарезки

            //высота полосы на растровом изображении      
            decimal rasterStripHeight = rasterHeight / stripes;
            // Heights come from dividing by the fractional count, so each full strip holds the
            // budget and any remainder goes to the extra strip.
            decimal cropStripHeight = (decimal)pageHeight / stripes;

            pdfCropAreas = new List<Aspose.Pdf.Rectangle>();
            decimal lastPos = 0;
            decimal lastRasterPos = 0;
            // Builds the full strips from the bottom of the page upward; with stripes below 1 this
            // loop adds nothing.
            for (int i = 1; i <= realStripes; i++)
            {
                //определение координат полос
                lastPos = lastPos + cropStripHeight;
                lastRasterPos = lastRasterPos + rasterStripHeight;
                pdfCropAreas.Add(new Aspose.Pdf.Rectangle(x0, ((double)y0 + (double)((i - 1) * cropStripHeight)), x0 + pageWidth, y0 + (double)(i * cropStripHeight)));
                pdfStripAreas.Add(new Aspose.Pdf.Rectangle(0, (double)((i - 1) * rasterStripHeight), (double)rasterWidth, (double)(i * rasterStripHeight)));
            }

            //создаем дополнительную последнюю полоску
            if (lastPos < (decimal)pageHeight)
            {
                // The remainder strip reaches to the page top. In the 1.5 example the first strip
                // covers two thirds of the height and this one the last third; below one stripe it
                // is the whole page.
                pdfCropAreas.Add(new Aspose.Pdf.Rectangle(x0, (double)y0 + (double)(lastPos), (double)x0 + (double)pageWidth, (double)y0 + (double)pageHeight));
                pdfStripAreas.Add(new Aspose.Pdf.Rectangle(0, (double)lastRasterPos, (double)rasterWidth, (double)rasterHeight));
            }
            return true;
        }

        /// <summary>
        /// Decides whether a page prints in colour by rendering it to a BMP and letting
        /// GDICommon.IsColorBitmap apply the two percentage thresholds. It starts at 50 DPI, which
        /// CorrectMaxRasterSize may lower to respect its size limit.
        /// </summary>
        public static bool IsPageColor(Aspose.Pdf.Page pdfPage, decimal minColorPixelsQtyPercentThresold, decimal minColorChannelsDifferencePercentThresold)
        {
            bool bResult = false;

            int nResolution = 50;

            decimal pageWidth = GetPageWidth(pdfPage); // in PDF points
            decimal pageHeight = GetPageHeight(pdfPage); // in PDF points

            int rasterWidth = 0;
            int rasterHeight = 0;
            // nResolution is passed by ref, so the DPI used for rendering below is the corrected
            // value, not necessarily 50.
            Common.CorrectMaxRasterSize(pageWidth, pageHeight, ref rasterWidth, ref rasterHeight, ref nResolution);

            // Remove Non Print Annotations
            AsposePDFAnnotations.RemoveNonPrintedAnnotations(pdfPage, null);
            // Rendering runs after the annotation removal above, so the raster shows only what
            // would print.
            using (MemoryStream pageImgStrm = new MemoryStream())
            {
                int nRasterResolution = nResolution;
                var resolution = new Aspose.Pdf.Devices.Resolution(nRasterResolution);
                var bmpDevice = new Aspose.Pdf.Devices.BmpDevice(resolution);
                bmpDevice.Process(pdfPage, pageImgStrm);
                // The device leaves the stream at its end; rewinding lets Image.FromStream read
                // from the start.
                pageImgStrm.Position = 0;
                using (System.Drawing.Image img = System.Drawing.Image.FromStream(pageImgStrm))
                {
                    System.Drawing.Bitmap pageBmp = (System.Drawing.Bitmap)img;
                    // Stamps the DPI used for rendering onto the bitmap before the analysis.
                    pageBmp.SetResolution(nRasterResolution, nRasterResolution);
                    bResult = GDICommon.IsColorBitmap(pageBmp, minColorPixelsQtyPercentThresold, minColorChannelsDifferencePercentThresold);
                }
            }
            return bResult;
        }


        /// <summary>
        /// Same render-and-analyse pipeline as IsPageColor, but passes the bitmap to
        /// GDICommon.IsNotEmptyBitmap to decide whether the page has content beyond the blank
        /// threshold.
        /// </summary>
        public static bool IsPageNotEmpty(Aspose.Pdf.Page pdfPage, decimal minEmptyPagePixelsQtyPercentThreshold, decimal minColorChannelsDifferencePercentThresold)
        {
            bool bResult = false;
            int nResolution = 50;
            decimal pageWidth = GetPageWidth(pdfPage); // in PDF points
            decimal pageHeight = GetPageHeight(pdfPage); // in PDF points
            int rasterWidth = 0;
            int rasterHeight = 0;
            Common.CorrectMaxRasterSize(pageWidth, pageHeight, ref rasterWidth, ref rasterHeight, ref nResolution);
            // Remove Non Print Annotations
            AsposePDFAnnotations.RemoveNonPrintedAnnotations(pdfPage, null);
            using (MemoryStream pageImgStrm = new MemoryStream())
            {
                int nRasterResolution = nResolution;
                var resolution = new Aspose.Pdf.Devices.Resolution(nRasterResolution);
                var bmpDevice = new Aspose.Pdf.Devices.BmpDevice(resolution);
                bmpDevice.Process(pdfPage, pageImgStrm);
                pageImgStrm.Position = 0;

                using (System.Drawing.Image img = System.Drawing.Image.FromStream(pageImgStrm))
                {
                    System.Drawing.Bitmap pageBmp = (System.Drawing.Bitmap)img;
                    pageBmp.SetResolution(nRasterResolution, nRasterResolution);
                    bResult = GDICommon.IsNotEmptyBitmap(pageBmp, minEmptyPagePixelsQtyPercentThreshold, minColorChannelsDifferencePercentThresold);
                }
            }
            return bResult;
        }

        /// <summary>
        /// Expands each (range, payload) pair into one task per page that lies both in the range
        /// and in pageRangeForOperation. Each task carries the page index, the payload, and a macro
        /// state. Ranges that parse neither as macros nor as plain ranges add nothing, and a page
        /// named by several ranges gets one task per range.
        /// </summary>
        public static List<Tuple<int, object, HandlePDFSpecificPageRangeMacros_AsposePDF.State>> GetListOfTasks(IEnumerable<Tuple<string, object>> rangesToInsert, string pageRangeForOperation, Aspose.Pdf.Document pdfDoc)
        {
            // Turns zero-based indexes into a comma-separated list of 1-based page numbers and
            // intersects it with the operation range. Example: indexes 0, 2 become "1,3".
            List<int> Intersection(List<int> indexes, string pageRange)
            {
                string zeroBasedPageRangeStr = "";
                foreach (int index in indexes)
                    zeroBasedPageRangeStr += $"{index + 1},";
                return Common.GetPageRangesIntersectionList(
                    zeroBasedPageRangeStr.TrimEnd(new char[] { ',' }),
                    pageRangeForOperation, pdfDoc.Pages.Count);
            }

            var rtrn = new List<Tuple<int, object, HandlePDFSpecificPageRangeMacros_AsposePDF.State>>();

            var hpsprm = new HandlePDFSpecificPageRangeMacros_AsposePDF(pdfDoc);
            foreach (var pageRange in rangesToInsert)
            {
                //первоначальная замена макросов
                List<int> indxs;
                string pageRangeTmp;
                // Macro expansion is tried first; its tasks carry hpsprm.state as it stands after
                // that expansion.
                if (Utils.PageRangeWrapper.TryExpandPageRangeMacros(pageRange.Item1, pdfDoc.Pages.Count, out pageRangeTmp, out indxs, hpsprm.DoIt))
                {
                    foreach (int i in Intersection(indxs, pageRangeForOperation))
                        rtrn.Add(new Tuple<int, object, HandlePDFSpecificPageRangeMacros_AsposePDF.State>(i, pageRange.Item2, hpsprm.state));
                }
                else
                {
                    // Plain ranges get a new default State, since no macro handler ran for them.
                    if (Utils.PageRangeWrapper.FromStringToIndexes(pageRange.Item1, pdfDoc.Pages.Count, ref indxs, false))
                        foreach (int i in Intersection(indxs, pageRangeForOperation))
                            rtrn.Add(new Tuple<int, object, HandlePDFSpecificPageRangeMacros_AsposePDF.State>(i, pageRange.Item2, new HandlePDFSpecificPageRangeMacros_AsposePDF.State()));
                }
            }

            return rtrn;
        }

        /// <summary>
        /// Resolves a raw range, with macros or without, into a comma-separated list of 1-based
        /// page numbers, or null when it parses neither way.
        /// </summary>
        public static string GetAdoptedPageRange(
            string sRawRange,
            int nTotalPages,
            int nFirstDocPageNo,
            bool bSkipRepeatedPages,
            Aspose.Pdf.Document pdfDoc)
        {
            var hpsprm = new HandlePDFSpecificPageRangeMacros_AsposePDF(pdfDoc);

            List<int> indxs = null;
            string pageRange, str;
            // Macro expansion counts pages against nTotalPages, while the plain fallback counts
            // against the document's own page count.
            if (!Utils.PageRangeWrapper.TryExpandPageRangeMacros(sRawRange, nTotalPages, out pageRange, out indxs, hpsprm.DoIt) &&
                !Utils.PageRangeWrapper.FromStringToIndexes(sRawRange, pdfDoc.Pages.Count, ref indxs, false))
                return null;

            str = "";
            foreach (int i in indxs)
                str += (i + 1).ToString() + ',';
            // Drops the trailing comma left by the loop. Example: indexes 0, 1, 4 become "1,2,5".
            str = StringExts.TrimEnd(str, ",", true, StringComparison.OrdinalIgnoreCase);

            return str;
        }

        /// <summary>
        /// High-quality interpolation is always on; turning antialiasing on switches off both font
        /// hinting and native system-font rendering.
        /// </summary>
        public static RenderingOptions GetRenderingOptions(bool bUseAntialiasing)
        {
            return new RenderingOptions()
            {
                InterpolationHighQuality = true,
                UseFontHinting = !bUseAntialiasing,
                SystemFontsNativeRendering = !bUseAntialiasing
            };
        }


        /// <summary>
        /// Stops at the first image on any page whose filter is JPEG 2000. A null document or page
        /// collection counts as having none, and image indexes start at 1.
        /// </summary>
        public static bool DoesPDFConatainsJPEG2000Images(Aspose.Pdf.Document pdf)
        {
            if ((pdf == null) || (pdf.Pages == null))
                return false;
            foreach (Aspose.Pdf.Page page in pdf.Pages)
            {
                // Check if PDF page has any image and the Images collection is accessible
                if (page.Resources.Images != null && page.Resources.Images.Count > 0)
                {
                    // Loop through the collection to get information about images
                    for (int i = 1; i <= page.Resources.Images.Count; i++)
                    {
                        // Check the image's filter type
                        if (page.Resources.Images[i].FilterType == Aspose.Pdf.ImageFilterType.Jpeg2000)
                            return true;
                    }
                }
            }
            return false;
        }
    }
}

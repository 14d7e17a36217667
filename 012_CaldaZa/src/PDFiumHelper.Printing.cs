/*
 * Prints PDF documents through System.Drawing printing and answers information queries (bookmarks,
 * metadata, page sizes, embedded files, page count) on an opened PDF document. Each public entry
 * point stores the loading settings and macros wrapper in fields, then calls ProcessFile with a
 * delegate. ProcessFile sets up progress grains, opens the document, resolves the source path,
 * runs the delegate and closes the document. For printing, PrintFileInternal builds the page list,
 * splits it into jobs, passes each bunch through DocumentToCollage, resets the m_PRN_ iterator
 * fields and starts a print job. Each job drives PrintPage once per sheet; PrintPage draws through
 * the static PrintPageCore, then advances the shared m_PRN_ position that decides HasMorePages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Printing;
using System.Windows;
using System.Windows.Media;
using System.Drawing;
using System.Drawing.Printing;
using System.Drawing.Imaging;
using System.IO;
using Microsoft.Win32.SafeHandles;

using static CaldaZa.ITaskProc;
using Utils;

using Patagames.Pdf;
using Patagames.Pdf.Net;
using Patagames.Pdf.Enums;

// Print:
// http://msdn.microsoft.com/en-us/library/system.drawing.printing.printpageeventhandler.aspx

namespace CaldaZa
{
public partial class PDFiumHelper : CPrintingBase
{
#region printing

    /// <summary>
    /// Draws one PDF page onto the printer Graphics of a PrintPage event. It builds render flags
    /// and gets the target geometry from GetPagePrintingGeometry. It converts the target rectangle
    /// into printer pixels and into rasterization pixels, draws watermarks before and after the
    /// content, and clips to the target area while rendering. After that it draws the optional
    /// print-area frames and cut marks under the scale transform. The method is static and takes
    /// its printing base, settings and page as arguments. It returns false only when the geometry
    /// cannot be computed, before anything is drawn.
    /// </summary>
    public static bool PrintPageCore(PrintPageEventArgs ev, CPrintSettings ps, PdfPage pdfiumPage, int nActualPageNum,
                                 string sSrcFilePath, MacrosWrapper mw, CPrintingBase pb,
                                 CPrintersAbilities pa, string sLogFilePath, bool bIgnoreHardMargins)
       {
        Logging.SpannedMsgToLog(sLogFilePath, "PDFiumHelper->PrintPageCore() entry point");
        // Annotation removal happens before the flags are built and before either render path
        // runs, so both the bitmap and the direct render see the changed page.
        PDFiumCommon.RemoveNonPrintedAnnotations(pdfiumPage, null);
        // Base flags are annotations, forced halftone and printing mode; the branches below only
        // OR in more bits and never clear these.
        RenderFlags pdfRenderFlags = RenderFlags.FPDF_ANNOT | RenderFlags.FPDF_RENDER_FORCEHALFTONE | RenderFlags.FPDF_PRINTING;
        Logging.SpannedMsgToLog(sLogFilePath, "ev.PageSettings.Color = " + ev.PageSettings.Color.ToString());
        Logging.SpannedMsgToLog(sLogFilePath, "ps.nColorMode = " + ps.nColorMode.ToString());
        Logging.SpannedMsgToLog(sLogFilePath, "ev.PageSettings.PaperSize = " + ev.PageSettings.PaperSize.ToString());
        Logging.SpannedMsgToLog(sLogFilePath, "ps.bUseAntialiasing = " + ps.bUseAntialiasing.ToString());
        // When a pages collage is configured, neither the page settings nor the color mode adds
        // grayscale. Otherwise either a non-color page setting or a Grayscale color mode is enough
        // on its own.
        if (!Common.IsPagesCollageConfigured(ps))
           {
            if (!ev.PageSettings.Color)
               {
                pdfRenderFlags |= RenderFlags.FPDF_GRAYSCALE;
               }
            if (EPrinterColorMode.Grayscale == ps.nColorMode)
               {
                pdfRenderFlags |= RenderFlags.FPDF_GRAYSCALE;
               }
           }
        // Turning antialiasing off sets all three no-smooth flags together, for text, paths and
        // images.
        if (!ps.bUseAntialiasing)
           {
            pdfRenderFlags |= RenderFlags.FPDF_RENDER_NO_SMOOTHTEXT | RenderFlags.FPDF_RENDER_NO_SMOOTHPATH |
                              RenderFlags.FPDF_RENDER_NO_SMOOTHIMAGE;
           }
        // The page's own rotation enters the geometry calculation as an angle.
        int rotAngle = PDFiumCommon.Enum2RotAngle(pdfiumPage.Rotation);
        System.Drawing.Drawing2D.Matrix mScale = null;
        System.Drawing.RectangleF docSrcRect = new System.Drawing.RectangleF();
        System.Drawing.RectangleF pageRect = new System.Drawing.RectangleF();
        int nPageRotationRequired = 0;
        Rect docSrcRectOut = new Rect();
        Rect rcScaledDocSrcRect = new Rect();
        System.Drawing.Drawing2D.Matrix mPrinterTransform = null;
        // With bIgnoreHardMargins all four margins are zero, so geometry and watermarks use the
        // whole sheet. Otherwise the hard margins held by pb are passed on.
        CPageMargins removedHardMargins =
              bIgnoreHardMargins ? new CPageMargins(0, 0, 0, 0) : new CPageMargins(pb.m_fHardMarginXLeft, pb.m_fHardMarginYTop, pb.m_fHardMarginXRight, pb.m_fHardMarginYBottom);
        Logging.SpannedMsgToLog(sLogFilePath, String.Format("bIgnoreHardMargins = {0}. hardMargins(l;t;r;b) = ({1}; {2}; {3}; {4})",
                                                                bIgnoreHardMargins, removedHardMargins.left, removedHardMargins.top, removedHardMargins.right, removedHardMargins.bottom));
        // GetPagePrintingGeometry fills docSrcRect, mScale (it may stay null), pageRect and
        // nPageRotationRequired through ref parameters, using the paper alignment chosen for this
        // page number.
        if (!CPrintingBase.GetPagePrintingGeometry(rotAngle, ref docSrcRect, ref mScale, ref pageRect,
                                                        ref nPageRotationRequired,
                                                        ps, pb, pa, removedHardMargins, pb.GetPaperAlign(nActualPageNum)))
           {
            return false;
           }
        Logging.SpannedMsgToLog(sLogFilePath, "docSrcRect = " + docSrcRect.ToString());
        Logging.SpannedMsgToLog(sLogFilePath, "pageRect = " + pageRect.ToString());
        // The rectangle is copied into a WPF Rect so the scale matrix can be applied with
        // Rect.Transform, which yields the bounding box of the transformed rectangle. With mScale
        // null, docSrcRectOut keeps the values of docSrcRect.
        docSrcRectOut = new Rect(new System.Windows.Point(docSrcRect.X, docSrcRect.Y),
                                 new System.Windows.Size(docSrcRect.Width, docSrcRect.Height));
        if (mScale != null)
           {
            docSrcRectOut.Transform(Common.Drawing2DMatrixToWindowsMediaMatrix(mScale));
           }

        // The scaled rectangle is converted to printer device pixels, using the Graphics
        // horizontal DPI for X and width and the vertical DPI for Y and height.
        rcScaledDocSrcRect = new Rect(new System.Windows.Point((double)Common.Points2Pixels((decimal)docSrcRectOut.X, (decimal)ev.Graphics.DpiX),
                                                               (double)Common.Points2Pixels((decimal)docSrcRectOut.Y, (decimal)ev.Graphics.DpiY)),
                                      new System.Windows.Size((double)Common.Points2Pixels((decimal)docSrcRectOut.Width, (decimal)ev.Graphics.DpiX),
                                                              (double)Common.Points2Pixels((decimal)docSrcRectOut.Height, (decimal)ev.Graphics.DpiY)));
        // Another scaled rectangle, which is needed to render
        // the separate PDF page in the proper dimensions:
        Rect rcPageArea = new Rect(new System.Windows.Point((double)Common.Points2Pixels((decimal)docSrcRectOut.X, (decimal)ps.rasterizationResolution),
                                                            (double)Common.Points2Pixels((decimal)docSrcRectOut.Y, (decimal)ps.rasterizationResolution)),
                                   new System.Windows.Size((double)Common.Points2Pixels((decimal)docSrcRectOut.Width, (decimal)ps.rasterizationResolution),
                                                           (double)Common.Points2Pixels((decimal)docSrcRectOut.Height, (decimal)ps.rasterizationResolution)));

        // The required rotation goes back to the library enum; both render paths use the same
        // value.
        PageRotate pdfRotation = PDFiumCommon.RotAngle2Enum(nPageRotationRequired);
        System.Drawing.Graphics g = ev.Graphics;
        // For printer graphics, GraphicsUnit.Display is hundredths of an inch. The clip, DrawImage
        // and frame coordinates below are given in this unit.
        g.PageUnit = GraphicsUnit.Display;

        // This watermark call, with false, runs before the page content is drawn, so what it draws
        // lies under the page. The call with true after ResetClip draws on top.
        CPrintingBase.DrawInPrintWatermarks(g, nActualPageNum, pdfiumPage.Document.Pages.Count, sSrcFilePath,
                                             ps.printInWatermarks, pageRect, mw, removedHardMargins, false, sLogFilePath);

        // PrintableArea*1.03.10: use clip even if margins are removed because scale (Rotate to fit/Fit side by side) transforms can corrupts
        // content that could be out of MediaBox
        g.SetClip(new RectangleF(new PointF((float)docSrcRectOut.X, (float)docSrcRectOut.Y),
                                      new SizeF((float)docSrcRectOut.Size.Width, (float)docSrcRectOut.Size.Height)));

        // rectOut holds rounded printer pixels and is used only by the direct render.
        // renderRectOut holds pixels at the rasterization resolution and sizes the bitmap.
        System.Drawing.Rectangle rectOut = new System.Drawing.Rectangle(new System.Drawing.Point((int)Math.Round(rcScaledDocSrcRect.X), (int)Math.Round(rcScaledDocSrcRect.Y)),
                                                                        new System.Drawing.Size((int)Math.Round(rcScaledDocSrcRect.Width), (int)Math.Round(rcScaledDocSrcRect.Height)));
        System.Drawing.Rectangle renderRectOut = new System.Drawing.Rectangle(new System.Drawing.Point((int)Math.Round(rcPageArea.X), (int)Math.Round(rcPageArea.Y)),
                                                                        new System.Drawing.Size((int)Math.Round(rcPageArea.Width), (int)Math.Round(rcPageArea.Height)));
        Logging.SpannedMsgToLog(sLogFilePath, "ps.bPrintAsImage = " + ps.bPrintAsImage.ToString());
        // In image mode the page is rasterized at ps.rasterizationResolution and scaled into
        // docSrcRectOut by DrawImage. Otherwise the page is rendered straight to the printer
        // Graphics.
        if (ps.bPrintAsImage)
        {
            // The bitmap is disposed when the block ends, after DrawImage has consumed it.
            using (var pdfBmp = new PdfBitmap(renderRectOut.Width, renderRectOut.Height, BitmapFormats.FXDIB_Rgb))
            {
                Logging.SpannedMsgToLog(sLogFilePath, "pdfBmp is created");
                // The bitmap starts white, so parts the page does not paint print as white.
                pdfBmp.FillRect(0, 0, renderRectOut.Width, renderRectOut.Height, FS_COLOR.White);
                Logging.SpannedMsgToLog(sLogFilePath, "After pdfBmp.FillRect()");
                // Page content is rendered first and form fields second, onto the same bitmap with
                // the same rotation and flags, so forms end up over the content.
                pdfiumPage.Render(pdfBmp, 0, 0, renderRectOut.Width - 1, renderRectOut.Height - 1, pdfRotation, pdfRenderFlags);
                Logging.SpannedMsgToLog(sLogFilePath, "After pdfiumPage.Render()");
                pdfiumPage.RenderForms(pdfBmp, 0, 0, renderRectOut.Width - 1, renderRectOut.Height - 1, pdfRotation, pdfRenderFlags);
                Logging.SpannedMsgToLog(sLogFilePath, "After pdfiumPage.RenderForms()");
                var pdfBmpImage = (System.Drawing.Bitmap)pdfBmp.Image;
                // The bitmap is tagged with the rasterization DPI. DrawImage is then given an
                // explicit destination rectangle, which fixes the printed size.
                pdfBmpImage.SetResolution((float)ps.rasterizationResolution, (float)ps.rasterizationResolution);
                Logging.SpannedMsgToLog(sLogFilePath, "Before g.DrawImage()");
                g.DrawImage(pdfBmpImage, new RectangleF((float)docSrcRectOut.X, (float)docSrcRectOut.Y, (float)docSrcRectOut.Width, (float)docSrcRectOut.Height));
            }
        }
        else
        {
            // The vector path draws directly onto the printer Graphics inside rectOut, with no
            // intermediate bitmap.
            pdfiumPage.Render(g, rectOut, pdfRotation, pdfRenderFlags);
        }

        Logging.SpannedMsgToLog(sLogFilePath, "Before g.ResetClip()");
        // The clip is removed before the second watermark call, so foreground watermarks are not
        // limited to the content area.
        g.ResetClip();

        CPrintingBase.DrawInPrintWatermarks(g, nActualPageNum, pdfiumPage.Document.Pages.Count, sSrcFilePath,
                                            ps.printInWatermarks, pageRect, mw, removedHardMargins, true, sLogFilePath);

        // The printer transform is saved, then multiplied by mScale, so the frames and cut marks
        // below use the same scaled coordinates as docSrcRect. mScale is disposed here, and the
        // saved transform is restored further down.
        if (mScale != null)
           {
            mPrinterTransform = g.Transform;
            g.MultiplyTransform(mScale);
            mScale.Dispose();
            mScale = null;
           }

        // These are diagnostic frames: red marks pageRect and blue marks docSrcRect. The -1 on
        // width and height keeps the right and bottom edges inside each rectangle.
        if (ps.bDisplayPrintArea)
           {
            g.DrawRectangle(new System.Drawing.Pen(System.Drawing.Color.Red), pageRect.X, pageRect.Y, pageRect.Width - 1, pageRect.Height - 1);
            g.DrawRectangle(new System.Drawing.Pen(System.Drawing.Color.Blue), docSrcRect.X, docSrcRect.Y, docSrcRect.Width - 1, docSrcRect.Height - 1);
           }
        if (ps.bPrintCutMarks)
           {
            Logging.SpannedMsgToLog(sLogFilePath, "ps.nCutMarksOffset = " + ps.nCutMarksOffset.ToString());
            // Cut marks surround docSrcRect at ps.nCutMarksOffset and are drawn in the scaled
            // coordinates when mScale was set.
            CPrintingBase.DrawCutMarks(g, new System.Drawing.Pen(System.Drawing.Color.Black), docSrcRect, ps.nCutMarksOffset);
           }

        // The saved printer transform is restored, leaving the Graphics as it was before the scale
        // was applied.
        if (mPrinterTransform != null)
           {
            g.Transform = mPrinterTransform;
            mPrinterTransform.Dispose();
            mPrinterTransform = null;
           }

        return true;
       } // --- end PrintPageCore()

    /// <summary>
    /// PrintPageEventHandler callback, run once per sheet of a job. It draws m_PRN_pdfiumPage
    /// through PrintPageCore, disposes it and advances the iterators that PrintFileInternal reset.
    /// If PrintPageCore fails, the failure is only logged; the page still counts and the job goes
    /// on.
    /// </summary>
    protected void PrintPage(object sender, PrintPageEventArgs ev)
       {
        LogMethodEntry();
        if (!PrintPageCore(ev, m_PrintSettings, (PdfPage)m_PRN_pdfiumPage, m_PRN_nActualPageNum, m_sSrcFilePath, m_MacrosWrapper, this, m_PrintersAbilities, m_logFilepath, m_PrintSettings.bIgnoreHardMargins))
           {
            ErrorLog("PrintPage() failed. Incorrect offsets or page size?");
           }

        // Just in case:
        try
           {
            // The page is disposed inside a try, so a failure here is logged and does not stop the
            // print loop.
            m_PRN_pdfiumPage.Dispose();
           }
        catch (Exception ex)
           {
            ErrorLog(" m_PRN_pdfiumPage.Dispose() failed. Exception message: " + ex.Message);
           }
        m_PRN_pdfiumPage = null;
        // Each printed sheet adds nCopies. For example, 3 sheets with nCopies = 2 give 6, which
        // PrintFileInternal adds to nPrintedPages after the job.
        m_PRN_nProcessedPagesCounter += m_PrintSettings.nCopies;
        ++m_PRN_nActualPagesListPos;
        // The job continues until the position reaches the list length. With a 3-entry list, the
        // third call moves the position to 3, HasMorePages becomes false and the job ends.
        ev.HasMorePages = m_PRN_nActualPagesListPos < m_PRNpagesList.Count;
        // After every page, the printer's default color setting is set back to
        // m_DefaultPageSettingsColor.
        ev.PageSettings.PrinterSettings.DefaultPageSettings.Color = m_DefaultPageSettingsColor;
       } // --- end PrintPage()

    /// <summary>
    /// Prints the document as one or more print jobs and returns an RC. It checks copies, reads
    /// both duplex modes and builds the page list, then splits the list into bunches of
    /// m_nPagesPerPrintJob. For each bunch it builds a collage document if one is configured,
    /// resets the iterators and runs Print with the QueryPageSettings and PrintPage handlers. Any
    /// exception is logged and mapped to one error code.
    /// </summary>
    private RC PrintFileInternal(PdfDocument pdfiumDoc, ITaskProc.Print_DataExchange dataExchange)
       {
        LogMethodEntry();
        RC rc = RC.ERR_UNKNOWN;
        try
        {
            // A copy count below 1 is rejected before any field is changed.
            if (dataExchange.PrintSettings.nCopies < 1)
            {
                ErrorLog("PrintFileInternal() failed: nCopies = " + dataExchange.PrintSettings.nCopies.ToString());
                return RC.ERR_INCORRECT_NCOPIES;
            }
            // These color thresholds are stored in fields, where the page callbacks can read them.
            m_PRN_minColorPixelsQtyPercentThreshold = dataExchange.PrintSettings.minColorPixelsQtyPercentThreshold;
            m_PRN_minColorChannelsDifferencePercentThreshold = dataExchange.PrintSettings.minColorChannelsDifferencePercentThreshold;

            // 0. Retrieve all the printer capabilities which we are interested in
            InfoLog("Trying get duplex");
            if (dataExchange == null)
                DebugLog("dataExchange == null");
            if (dataExchange.PrintSettings == null)
                DebugLog("dataExchange.PrintSettings == null");
            if (string.IsNullOrEmpty(dataExchange.PrintSettings.sPrinterName))
                DebugLog("dataExchange.PrintSettings.sPrinterName.IsNullOrEmpty()");
            // AsInPrinter reads the duplex mode set in the printer itself. The second call
            // resolves the mode chosen in the application settings, and only that mode is passed
            // to the page list.
            Duplex printerDevModeDuplex = m_PrintersAbilities.GetDuplex(dataExchange.PrintSettings.sPrinterName, EDuplexMode.AsInPrinter);
            InfoLog("Duplex mode that is selected in Printer settings " + (dataExchange.bStartNewPrintSession ? "(not cashed): " : "(cashed): ") + printerDevModeDuplex.ToString());
            Duplex userDefinedDuplex = m_PrintersAbilities.GetDuplex(dataExchange.PrintSettings.sPrinterName, dataExchange.PrintSettings.nDuplexMode);
            InfoLog("Duplex mode we selected in our application settings: " + userDefinedDuplex.ToString());
            // With a collage configured, the document is first prepared for booklet printing. Any
            // result other than OK ends printing with that code.
            if (Common.IsPagesCollageConfigured(dataExchange.PrintSettings))
            {
                rc = PDFiumCommon.AdoptForBookletPrinting(dataExchange.PrintSettings.bBookletMode, dataExchange.PrintSettings.bookletBinding, pdfiumDoc);
                if (rc != RC.OK)
                {
                    return rc;
                }
            }
            // 1. Get the list
            m_PRNpagesList = Common.GetPagesListFromRanges(pdfiumDoc.Pages.Count, dataExchange.PrintSettings.sPageRange,
                                                           (0 != (uint)dataExchange.PrintSettings.nReverseOrder), dataExchange.PrintSettings.nPageRangeSelection, 1,
                                                           (bool)loadingSettings.GetValue("SkipRepeatedPages"),
                                                           dataExchange.PrintSettings.bBookletMode, dataExchange.PrintSettings.bookletBinding,
                                                           userDefinedDuplex, dataExchange.PrintSettings.m_nPagesPerPrintJob); // start by page #1
            // Pages are numbered from 1 and reversed when nReverseOrder is non-zero. A null list
            // means no page matched, so nothing is printed.
            if (m_PRNpagesList == null)
                return RC.ERR_PRINTING_NO_PAGES;
            // 1a. Some preparations
            {
                m_PrintSettings = dataExchange.PrintSettings; // our helper works with pure virtual Pdfium document,
                                        // so we use m_PrintSettings structure in all of
                                        // our overloaded functions
                                        // [722:463. 02May12. Convert->Print: Wrong process exit code]:
                dataExchange.nPrintedPages = 0;
                // Each inner list becomes a separate print job. A null result is treated the same
                // as an empty page list.
                List<List<int>> jobPages = Common.SplitList(m_PRNpagesList, dataExchange.PrintSettings.m_nPagesPerPrintJob);
                if (jobPages == null)
                    return RC.ERR_PRINTING_NO_PAGES;
                // 2. Create handlers and print

                QueryPageSettingsEventHandler querypgsetEvh = new QueryPageSettingsEventHandler(QueryPageSettings);
                PrintPageEventHandler printpgEvh = new PrintPageEventHandler(PrintPage);
                // One progress grain is started for the page count. With a collage configured a
                // second grain is started, matching the extra conversion grain that ProcessFile
                // registers. A false return means the user cancelled.
                if (!StartGrainCallback(m_Callback, m_cbData, m_PRNpagesList.Count))
                    return RC.ERR_USER_CANCELLED;
                if (Common.IsPagesCollageConfigured(dataExchange.PrintSettings))
                {
                    if (!StartGrainCallback(m_Callback, m_cbData, m_PRNpagesList.Count)) //converting to pagesCollage
                        return RC.ERR_USER_CANCELLED;
                }
                int idx = 0;
                foreach (List<int> bunch in jobPages)
                {
                    m_PRNpagesList = bunch;
                    PdfDocument newDoc = null;
                    // DocumentToCollage may create newDoc and may rewrite m_PRNpagesList through
                    // ref. When newDoc stays null, the original document is printed with the bunch
                    // unchanged.
                    rc = PDFiumCommon.DocumentToCollage(pdfiumDoc, dataExchange.PrintSettings, dataExchange.mw, m_logFilepath,
                          (bool)loadingSettings.GetValue("SkipRepeatedPages"), ref newDoc, ref m_PRNpagesList, m_PrintersAbilities, m_sSrcFilePath, m_sOutFileExt,
                          m_Callback, m_cbData, (int)loadingSettings.GetValue("PDF_DocumentToCollageRasterisationResolution"));
                    if (rc != RC.OK)
                        return rc;
                    // Before we start printing, we should set the iterators
                    m_PRN_nActualPagesListPos = 0;
                    // The iterators are reset before each job because PrintPage advances them and
                    // decides HasMorePages from them.
                    m_PRN_nProcessedPagesCounter = 0;
                    m_PRN_pdfiumDoc = newDoc ?? pdfiumDoc;
                    m_PRN_nTotalPageNum = m_PRN_pdfiumDoc.Pages.Count;
                    // The per-page tray, color mode and alignment tables are sized to the page
                    // count of the document this job prints, which may be the collage rather than
                    // the source.
                    FillCustomTrayIDForPages(m_PRN_nTotalPageNum, (bool)loadingSettings.GetValue("SkipRepeatedPages"));
                    FillCustomColorModeForPages(m_PRN_nTotalPageNum, (bool)loadingSettings.GetValue("SkipRepeatedPages"));
                    FillCustomAlignForPages(m_PRN_nTotalPageNum, (bool)loadingSettings.GetValue("SkipRepeatedPages"));
                    // idx is incremented before the job name is built, so jobs are numbered from
                    // 1.
                    ++idx;
                    string sPrintJobName = Common.GetPrintJobName(dataExchange, jobPages, idx);
                    // rc is overwritten by every job. The pages counted by PrintPage during this
                    // job are added after Print returns.
                    rc = m_PrintersAbilities.Print(dataExchange.PrintSettings, sPrintJobName, querypgsetEvh, printpgEvh);
                    dataExchange.nPrintedPages += m_PRN_nProcessedPagesCounter;
                    // Only the per-job collage document is closed here; ProcessFile closes the
                    // original document.
                    CloseDoc(ref newDoc, m_logFilepath);
                   }
                // If any page was printed, the result is OK even when a later job returned an
                // error. For example, if the first job prints 4 pages and the second fails, the
                // method returns OK.
                if (dataExchange.nPrintedPages > 0)
                    rc = RC.OK;
               }// --- end 1. Get the list...
           }
        catch(Exception ex)
           {
            LogException(ex);
            rc = RC.ERR_PRINTING_FMT_NOT_SUPPORTEDR;
           }
        return rc;
       }
#endregion // printing
    /// <summary>
    /// Collects the Title of each bookmark that Bookmarks enumerates, in that order. On an
    /// exception the list keeps the titles gathered so far and the method returns
    /// ERR_FILTER_FAILED.
    /// </summary>
    private RC GetBookmarkListInternal(PdfDocument pdfiumDoc, ITaskProc.GetInfo_DataExchange dataExchange)
    {
        dataExchange.bookmarkList = new List<string>();
        try
        {
            foreach (PdfBookmark bookmark in pdfiumDoc.Bookmarks)
            {
                dataExchange.bookmarkList.Add(bookmark.Title);
            }
            return RC.OK;
        }
        catch (Exception e)
        {
            LogException(e, dataExchange.sFile);
        }
        return RC.ERR_FILTER_FAILED;
    }

    // Processing:
    private RC ProcessFile(CDataExchange dataExchange, Func<PdfDocument, CDataExchange, RC> fpf)
        {
         // Shared driver for every entry point. It registers progress grains for the operation
         // type and opens the document, passing the password list and the content callback. It
         // sets m_sSrcFilePath and runs fpf only when opening succeeded, and it closes the
         // document on every path that reaches the end.
         SetLicense();

         // Each call gets fresh callback data; the grains give the relative weight of each
         // progress phase.
         m_cbData = new CDataCallback();
         var etDX = dataExchange.GetType();
         if (etDX == typeof(Convert_DataExchange))     // File Format Conversion
            {
             var outSaveSettings = ((Convert_DataExchange)dataExchange).SaveSettings;
             var etSS = outSaveSettings.GetType();
             // Raster outputs (PNG, TIFF, JPEG) get four equal grains of 0.25 that sum to 1. Other
             // formats get three grains of 0.333.
             if ((etSS == typeof(CPNGSaveSettings)) || (etSS == typeof(CTIFFSaveSettings)) || (etSS == typeof(CJPEGSaveSettings)))
                {
                 m_cbData.grains.Add(new CDataCallback.CGrain() { pid = EProcID.ConvertFile, duration = 25 / 100.0M });
                 m_cbData.grains.Add(new CDataCallback.CGrain() { pid = EProcID.ConvertFile, duration = 25 / 100.0M });
                 m_cbData.grains.Add(new CDataCallback.CGrain() { pid = EProcID.ConvertFile, duration = 25 / 100.0M });
                 m_cbData.grains.Add(new CDataCallback.CGrain() { pid = EProcID.ConvertFile, duration = 25 / 100.0M });
                }
             else
                {
                 m_cbData.grains.Add(new CDataCallback.CGrain() { pid = EProcID.ConvertFile, duration = 333.0M / 1000 });
                 m_cbData.grains.Add(new CDataCallback.CGrain() { pid = EProcID.ConvertFile, duration = 333.0M / 1000 });
                 m_cbData.grains.Add(new CDataCallback.CGrain() { pid = EProcID.ConvertFile, duration = 333.0M / 1000 });
                }
            }
         else if (etDX == typeof(Print_DataExchange))     // Printing
            {
             var dxPrint = (Print_DataExchange)dataExchange;
             decimal step = 0;
             // The grains for printing are chosen per case. A collage with a non-RPrinter source
             // gets three grains of 0.333 (conversion, collage, print). A collage with an RPrinter
             // source gets two grains of 0.5. Without a collage, a non-RPrinter source gets two
             // grains of 0.5 and an RPrinter source gets one grain of 1.
             if (Common.IsPagesCollageConfigured(dxPrint.PrintSettings))
                {
                 if ((EFileType)Common.GetFileType(dataExchange.sFile) != EFileType.RPrinter)
                    {
                     step = 333.0M / 1000;
                     m_cbData.grains.Add(new CDataCallback.CGrain() { pid = EProcID.ConvertFile, duration = step }); // m_nTotalPagesToProcess
                    }
                 else
                    {
                     step = 5.0M / 10;
                    }
                 m_cbData.grains.Add(new CDataCallback.CGrain() { pid = EProcID.ConvertFile, duration = step });   // m_PRN_nTotalPageNum
                 m_cbData.grains.Add(new CDataCallback.CGrain() { pid = EProcID.Print, duration = step }); // nPageCount = pdfiumDoc.Pages.Count
                }
             else
                {
                 if ((EFileType)Common.GetFileType(dataExchange.sFile) != EFileType.RPrinter)
                    {
                     step = 5.0M / 10;
                     m_cbData.grains.Add(new CDataCallback.CGrain() { pid = EProcID.ConvertFile, duration = step }); // m_nTotalPagesToProcess
                    }
                 else
                    {
                     step = 1;
                    }
                 m_cbData.grains.Add(new CDataCallback.CGrain() { pid = EProcID.Print, duration = step }); // nPageCount = pdfiumDoc.Pages.Count
                }
            }
         // The holder ties m_Callback and m_cbData to the document work and is disposed when the
         // block exits, including through return.
         using (CDocumentCallbackHolder h = new CDocumentCallbackHolder(m_Callback, m_cbData))
            {
             PdfDocument pdfiumDoc = null;
             // The password field is cleared before opening; OpenEncriptedPDF fills it through
             // ref.
             m_sSrcPwdValue = null;
             RC rc = OpenEncriptedPDF(dataExchange.sFile, loadingSettings, dataExchange.saPassword, ref pdfiumDoc,
                                      dataExchange.mw, ref m_sSrcPwdValue, m_logFilepath, m_helperFolder, GenerateContentCallback, m_Callback, m_cbData);
             if (rc == RC.OK)
                {
                 // Without a job ini file, the opened file is the source path and m_sOutFileExt is
                 // not set. With one, Query/Filepath overrides the path (falling back to sFile)
                 // and Query/OutFormat gives the output extension (empty by default).
                 if (dataExchange.jobIniFile == null)
                    m_sSrcFilePath = dataExchange.sFile;
                 else
                    {
                     m_sSrcFilePath = dataExchange.jobIniFile.GetString("Query", "Filepath", dataExchange.sFile);
                     m_sOutFileExt = dataExchange.jobIniFile.GetString("Query", "OutFormat", "");
                    }
                 rc = fpf(pdfiumDoc, dataExchange);
                }
             else {
                   // Only ERR_ENCRYPTED marks the file as one that another helper may try.
                   dataExchange.bCanTryAnotherHelper = RC.ERR_ENCRYPTED == rc;
                  }

             // CloseDoc runs on both success and failure. After a failed open, pdfiumDoc may still
             // be null.
             CloseDoc(ref pdfiumDoc, m_logFilepath);
             return rc;
            }
        }

    /// <summary>
    /// Returns one FileMetadataPdf whose fixed PDF.* keys map to the document info properties.
    /// Version is the only value converted with ToString. The result is always OK.
    /// </summary>
    private RC GetFileMetadataInternal(PdfDocument pdfiumDoc, ITaskProc.GetInfo_DataExchange dataExchange)
        {
            LogMethodEntry();
            dataExchange.metadataList = new List<FileMetadataBase>
                                                   {new FileMetadataPdf
                                                        {
                                                         info = new Dictionary<string, string>
                                                                    {{"PDF.Author",              pdfiumDoc.Author},
                                                                     {"PDF.CreationDate",        pdfiumDoc.CreationDate},
                                                                     {"PDF.Creator",             pdfiumDoc.Creator},
                                                                     {"PDF.Keywords",            pdfiumDoc.Keywords},
                                                                     {"PDF.ModificationDate",    pdfiumDoc.ModificationDate},
                                                                     {"PDF.Producer",            pdfiumDoc.Producer},
                                                                     {"PDF.Subject",             pdfiumDoc.Subject},
                                                                     {"PDF.Title",               pdfiumDoc.Title},
                                                                     {"PDF.Trapped",             pdfiumDoc.Trapped},
                                                                     {"PDF.Version",             pdfiumDoc.Version.ToString()}},
                                                         }};
            return RC.OK;
        }

    private RC GetPageSizesInternal(PdfDocument pdfiumDoc, ITaskProc.GetInfo_DataExchange dataExchange)
        {
        LogMethodEntry();
        // Page sizes use the requested range without reversal, booklet or duplex handling, and
        // with all pages selected. An unmatched range gives ERR_INVALID_PAGE_RANGE.
        var pages = Common.GetPagesListFromRanges(pdfiumDoc.Pages.Count, dataExchange.sPageRange, false, ITaskProc.EPageRangeSelection.All, 1, (bool)loadingSettings.GetValue("SkipRepeatedPages"),
                                                  false, EBookletBinding.Left, Duplex.Simplex, 0);
        if (pages == null)
            return RC.ERR_INVALID_PAGE_RANGE;

        dataExchange.pageSizesList = new List<Tuple<int, System.Drawing.SizeF>>();
        foreach (var page in pages)
           {
            // Page numbers in the list start at 1, while Pages is indexed from 0.
            PdfPage pdfiumPage = pdfiumDoc.Pages[page - 1];
            try
               {
                // Width and height are converted from PDF units to inches. A page whose size
                // throws is logged and left out, and the method still returns OK.
                dataExchange.pageSizesList.Add(new Tuple<int, System.Drawing.SizeF>(page, new System.Drawing.SizeF(
                                                                                               (float)Common.PDF2Inches(PDFiumCommon.GetPageWidth(pdfiumPage)),
                                                                                               (float)Common.PDF2Inches(PDFiumCommon.GetPageHeight(pdfiumPage)))));
               }
            catch (Exception ex2) { LogException(ex2); }
           }
        return RC.OK;
        }

    /// <summary>
    /// Each public entry point stores ls and the macros wrapper in fields before ProcessFile,
    /// because the open and the internal methods read loadingSettings. The lambda casts the base
    /// exchange object back to the concrete type the internal method expects.
    /// </summary>
    public override RC GetEmbeddedFilesList(ref GetInfo_DataExchange dataExchange, CLoadingSettings ls)
        {
            loadingSettings = ls;
            m_MacrosWrapper = dataExchange.mw;
            return ProcessFile(dataExchange, (a, b) => GetEmbeddedFilesListInternal(a, (GetInfo_DataExchange)b));
        }

    public override RC ExtractEmbeddedFiles(ref Extract_DataExchange dataExchange, CLoadingSettings ls)
        {
        loadingSettings = ls;
        m_MacrosWrapper = dataExchange.mw;
        return ProcessFile(dataExchange, (a, b) => ExtractEmbeddedFilesInternal(a, (Extract_DataExchange)b));
    }

    public override RC GetBookmarkList(ref GetInfo_DataExchange dataExchange, CLoadingSettings ls)
        {
            loadingSettings = ls;
            m_MacrosWrapper = dataExchange.mw;
            return ProcessFile(dataExchange, (a, b) => GetBookmarkListInternal(a, (GetInfo_DataExchange)b));
    }

    public override RC CalculateTotalPagesQuantity(ref GetInfo_DataExchange dataExchange, CLoadingSettings ls)
        {
            loadingSettings = ls;
            m_MacrosWrapper = dataExchange.mw;
            return ProcessFile(dataExchange, (a, b) => CalculateTotalPagesQuantityInternal(a, (GetInfo_DataExchange)b));
    }
}   // --- end class
}   // --- end namespace

/*
 * Runs OCR over raster images and PDF files and writes the result either as a PDF with a text
 * layer or as plain UTF-8 text. OCRFile hands the work to ProcessFile, which sets the licenses
 * once and calls OCRFileInternal. OCRFileInternal prepares the two OCR engines, sets up the
 * progress stages in m_cbData and dispatches on the input extension to OCRImageToFile or
 * OCRPDFToFile. For PDFs, pages that hold any non-text object are rendered and recognized into a
 * temporary PDF, and the recognized text objects are then copied back onto the original pages. The
 * constructor switches the process's current directory and Dispose switches it back, so one
 * instance should be disposed before another is created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using static CaldaZa.ITaskProc;
using Utils;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Patagames.Pdf.Net;
using System.Reflection;
using Patagames.Ocr;
using Patagames.Ocr.Enums;
using Patagames.Pdf.Net.Exceptions;
using Patagames.Pdf;
using Patagames.Pdf.Enums;
using GPInterfaceNET;

namespace CaldaZa {
    /// <summary>
    /// Keeps two OCR engines alive between files: one recognizes text and the other only detects
    /// page orientation. It also remembers the languages last loaded, so the main engine is rebuilt
    /// only when the requested languages change.
    /// </summary>
    class PatagamesOCRHelper : CHelperCallbackBase {
        /// <summary>
        /// Runs at the start of every ProcessFile call but does its work only once per instance,
        /// guarded by m_bInitialized. PdfCommon.Initialize here is paired with PdfCommon.Release in
        /// Dispose.
        /// </summary>
        private void SetLicense() {
            if ( m_bInitialized )
                return;

            // The PDF library takes its key from PDFiumHelper's static field, while the OCR engine
            // takes the key declared in this class.
            PdfCommon.Initialize(PDFiumHelper.m_sLicenseKey);
            OcrApi.LicenseKey = m_sLicenseKey;

            m_bInitialized = true;
        }

        public PatagamesOCRHelper( string helperFolder, CGlobalSettings gs, CPrintersAbilities pa )
        {
            InitHelperBase(GetType().Name, helperFolder, gs, pa);
            m_Callback = gs.Callback;

            // The previous directory is saved so that Dispose can restore it.
            m_sOldActualFolderPath = Directory.GetCurrentDirectory();
            // Relative paths such as the "tessdata" folder passed to OcrPdfRenderer.Create resolve
            // against the current directory, so it is pointed at the folder that holds this
            // assembly.
            Directory.SetCurrentDirectory(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
        }

        public override void Dispose() {
            if (m_OcrAPI != null) {
                // Each engine is released in its own try block, so a failure releasing the first
                // one is logged and does not stop the second from being released.
                try {
                    m_OcrAPI.Dispose();
                    m_OcrAPI = null;
                }
                catch (Exception x) {
                    LogException(x);
                }
            }
            if (m_OcrAPITextDirection != null) {
                try {
                    m_OcrAPITextDirection.Dispose();
                    m_OcrAPITextDirection = null;
                }
                catch (Exception x) {
                    LogException(x);
                }
            }

            // Undoes PdfCommon.Initialize from SetLicense.
            PdfCommon.Release();

            Directory.SetCurrentDirectory(m_sOldActualFolderPath);
        }

        /// <summary>
        /// Chooses the page segmentation mode of the main engine from the orientation found by the
        /// detection engine. It needs both engines to exist, which OCRFileInternal makes sure of
        /// before either conversion runs.
        /// </summary>
        void DetectPageSegmentationMode(Image img) {
            try {
                m_OcrAPITextDirection.SetImage((Bitmap)img);
                m_OcrAPITextDirection.Recognize();
                object curOrientation = m_OcrAPITextDirection.AnalyseLayout().Orientations;

                // Orientations comes from a dynamic call, so its type is checked before the cast.
                // Only an upright page (PAGE_UP) gets SINGLE_BLOCK; any other value, including a
                // result that is not an Orientation at all, gets AUTO_OSD.
                if (curOrientation is Patagames.Ocr.Enums.Orientation && (Patagames.Ocr.Enums.Orientation)curOrientation == Patagames.Ocr.Enums.Orientation.PAGE_UP)
                    m_OcrAPI.PageSegmentationMode = Patagames.Ocr.Enums.PageSegMode.SINGLE_BLOCK;
                else
                    m_OcrAPI.PageSegmentationMode = Patagames.Ocr.Enums.PageSegMode.AUTO_OSD;
            }
            catch (Exception) {
                // If detection throws, the page is treated as upright and read as a single block.
                m_OcrAPI.PageSegmentationMode = Patagames.Ocr.Enums.PageSegMode.SINGLE_BLOCK;
            }
        }
        
        /// <summary>
        /// Reads one image file, which may hold several frames (TIFF or GIF), and writes either a
        /// searchable PDF or a text file depending on the type of the save settings. Each selected
        /// frame counts as one progress page.
        /// </summary>
        private Utils.RC OCRImageToFile(OCR_DataExchange dataExchange) {
            Utils.RC rc = Utils.RC.kPluginRetCodeUnknownReturnCode;
            // A null extension means the save settings give no usable output type, which is
            // reported as a parameter error before any file is touched.
            string sFileExt = Common.GetFileExt(dataExchange.SaveSettings);
            if (sFileExt == null)
                return Utils.RC.kPluginIncorrectParameter;

            // The frame dimension is chosen from the input extension and is used both to count the
            // frames and to select them.
            FrameDimension imageFormat = GDIImageHelper.GetFrameDimensionID(FileTools.GetFileExt(dataExchange.sFile));

            CSaveSettings saveSettings = (CSaveSettings)dataExchange.SaveSettings;

            PathGeneratorInfo pgi = new PathGeneratorInfo(saveSettings.nOverwriteExistingFile, dataExchange.sFile,
                        sFileExt, 0, saveSettings.sOutFolder, 0, "");
            string sOutFile = null;
            // When no output path is produced, the planned path is still listed with zero length
            // and the call returns OK, so the caller sees no error.
            if ( !Common.GenerateFilePath(pgi, m_logFilepath, dataExchange.mw, ref sOutFile, SLog.NOLOG) ) {
                dataExchange.saOutFilesList.Add(new CFileData(sOutFile, 0, new DateTime(), dataExchange.mw.Clone(), 0, new DateTime()));
                return Utils.RC.kPluginRetCodeOK;
            }

            try {
                Type t2 = dataExchange.SaveSettings.GetType();
                if ( t2 == typeof(CPDFSaveSettings) ) {

                    // The temporary file goes in the helper folder with CreateNewFile.
                    PathGeneratorInfo tempFileInfo = new PathGeneratorInfo(ExistingFileActions.CreateNewFile, "ocr temp file", sFileExt,
                        0, m_helperFolder, 0, "");
                    string tempFilepath = null;
                    if ( !Common.GenerateFilePath(pgi, m_logFilepath, dataExchange.mw, ref tempFilepath, SLog.NOLOG) ) {
                        dataExchange.saOutFilesList.Add(new CFileData(sOutFile, 0, new DateTime(), dataExchange.mw.Clone(), 0, new DateTime()));
                        return Utils.RC.kPluginRetCodeOK;
                    }
                    // Only the file name of the generated path is kept and is re-rooted in the
                    // helper folder.
                    string sTempFilename = FileTools.CombinePath(m_helperFolder, FileTools.GetFileName(tempFilepath));

                    using ( OcrPdfRenderer ocr_renderer = OcrPdfRenderer.Create(sTempFilename, @"tessdata") ) {

                        using ( Bitmap surface = (Bitmap)Image.FromFile(dataExchange.sFile) ) {
                            // The page list holds 1-based frame numbers after the range, order and
                            // repeat settings are applied; null means the range could not be
                            // parsed.
                            List<int> lPages = Common.GetPagesListFromRanges(surface.GetFrameCount(imageFormat), saveSettings.sPageRange, saveSettings.bReverseOrder,
                                    saveSettings.nPageRangeSelection, SLog.NOLOG, (bool)loadingSettings.GetValue("SkipRepeatedPages"));
                            if ( lPages == null ) {
                                return Utils.RC.kPluginUnknownFilteringPageCriterion;
                            }
                            // Opens a progress stage sized to the number of selected frames; a
                            // false return means the user aborted.
                            if ( !StartGrainCallback(m_Callback, m_cbData, lPages.Count) ) {
                                return Utils.RC.kPluginCallbackAborted;
                            }

                            ocr_renderer.BeginDocument("document title");

                            foreach ( var nRangePage in lPages ) {
                                if ( !StartPageCallback(m_Callback, m_cbData) ) {
                                    return Utils.RC.kPluginCallbackAborted;
                                }

                                // Frames are numbered from 1 in the list but from 0 in
                                // SelectActiveFrame.
                                surface.SelectActiveFrame(imageFormat, nRangePage-1);

                                PixelFormat pixelFormat = surface.PixelFormat;
                                // 24-bit and 32-bit RGB frames go to the engine directly; every
                                // other pixel format (palette, grayscale, 1-bit and so on) is
                                // first converted to 24-bit RGB.
                                if ( pixelFormat == PixelFormat.Format24bppRgb || pixelFormat == PixelFormat.Format32bppRgb ) {
                                    using ( var pix = Patagames.Ocr.OcrPix.FromBitmap(surface) ) {
                                        m_OcrAPI.ProcessPage(pix, null, 0, ocr_renderer);
                                    }
                                }
                                else {
                                    using ( Bitmap image = GPInterface.ConvertColorspaceViaGP(surface, out rc, PixelFormat.Format24bppRgb, null, null, null) ) {
                                        // A failed conversion ends the whole file with the
                                        // converter's return code.
                                        if ( rc != RC.kPluginRetCodeOK )
                                            return rc;

                                        using ( var pix = Patagames.Ocr.OcrPix.FromBitmap(image) ) {
                                            m_OcrAPI.ProcessPage(pix, null, 0, ocr_renderer);
                                        }
                                    }
                                }
                            }
                            ocr_renderer.EndDocument();
                        }
                        // The renderer writes its output under the given name plus ".pdf". The
                        // name is updated after the renderer is disposed, and only then is the
                        // finished file moved into place.
                        sTempFilename = sTempFilename + ".pdf";
                    }


                    // Both names are passed by reference, so MoveFile may change them. If the move
                    // fails, the result is reported as missing output.
                    if ( !FileTools.MoveFile(ref sTempFilename, ref sOutFile) )
                        return Utils.RC.kPluginOutputDataNotFound;

                    dataExchange.saOutFilesList.Add(new CFileData(sOutFile, FileTools.GetFileLength(sOutFile), new DateTime(), dataExchange.mw.Clone(), 0, new DateTime()));
                    rc = Utils.RC.kPluginRetCodeOK;
                }
                else if ( t2 == typeof(CTEXTSaveSettings) ) {
                    // Opened with append set to false, so an existing output file is overwritten.
                    // The writer is closed before the file length is read below.
                    using ( StreamWriter sw = new StreamWriter(sOutFile, false, Encoding.UTF8) ) {

                        using ( Image surface = Image.FromFile(dataExchange.sFile) ) {
                            List<int> lPages = Common.GetPagesListFromRanges(surface.GetFrameCount(imageFormat), saveSettings.sPageRange, saveSettings.bReverseOrder,
                                    saveSettings.nPageRangeSelection, SLog.NOLOG, (bool)loadingSettings.GetValue("SkipRepeatedPages"));
                            if ( lPages == null )
                                return Utils.RC.kPluginUnknownFilteringPageCriterion;

                            if ( !StartGrainCallback(m_Callback, m_cbData, lPages.Count) )
                                return Utils.RC.kPluginCallbackAborted;

                            foreach ( var nRangePage in lPages ) {
                                if ( !StartPageCallback(m_Callback, m_cbData) ) {
                                    return Utils.RC.kPluginCallbackAborted;
                                }

                                surface.SelectActiveFrame(imageFormat, nRangePage-1);
                                // The segmentation mode is chosen again for each frame because
                                // orientation can differ from frame to frame.
                                DetectPageSegmentationMode(surface);

                                var res = m_OcrAPI.GetTextFromImage((Bitmap)surface);

                                // One WriteLine per frame, so the text of consecutive pages is
                                // separated by a line break.
                                sw.WriteLine(res);
                            }
                        }
                    }

                    dataExchange.saOutFilesList.Add(new CFileData(sOutFile, FileTools.GetFileLength(sOutFile), new DateTime(), dataExchange.mw.Clone(), 0, new DateTime()));

                    rc = Utils.RC.kPluginRetCodeOK;
                }
                else
                    return Utils.RC.kPluginUnsupportedFileFormat;
            }
            catch ( Exception x ) {
                LogException(x, dataExchange.sFile);
                // Any exception turns into kPluginOutputDataNotFound, and a partly written output
                // file is deleted. A failure to delete is only logged.
                rc = Utils.RC.kPluginOutputDataNotFound;
                try {
                    FileTools.RemoveFile(ref sOutFile);
                }
                catch ( Exception y ) { LogException(y); }
            }

            return rc;
        }

        /// <summary>
        /// Progress hook passed to FPDFPage_GenerateContentEx. Only calls where current is a
        /// multiple of 300 reach the user callback: for example, 600 reports Alive and may abort,
        /// while 601 just returns true to continue.
        /// </summary>
        private bool GenerateContentCallback(IntPtr userData, int current, int total) {
            if (m_Callback != null) {
                if ( Common.DivRemainder(current, 300) != 0 )
                    return true;
                m_cbData.ps = CDataCallback.EProcStage.Alive;
                return CallbackHandler(m_Callback, m_cbData);
            }
            return true;
        }

        /// <summary>
        /// Loads a PDF, trying each supplied password in turn, and stores the one that worked in
        /// m_sSrcPwdValue. A null or empty set loads without a password and leaves the field null.
        /// </summary>
        private PdfDocument OpenFile(string sFile, HashSet<string> saPassword = null) {
            LogMethodEntry();
            m_sSrcPwdValue = null;
            if ( saPassword != null && saPassword.Any() ) {
                Exception ex = null;

                foreach ( var password in saPassword ) {
                    try {
                        var res = PdfDocument.Load(sFile, new PdfForms(), password);
                        m_sSrcPwdValue = password;
                        return res;
                    }
                    catch ( Exception x ) {
                        ex = x;
                        // Only a wrong password moves on to the next candidate; any other load
                        // error is rethrown at once.
                        if ( x.GetType() != typeof(InvalidPasswordException) ) {
                            throw;
                        }
                    }
                }
                // All candidates were rejected, so the last InvalidPasswordException is thrown.
                throw ex;
            }

            return PdfDocument.Load(sFile, new PdfForms(), null);
        }

        /// <summary>
        /// Builds a searchable PDF in three passes over the same source. First it picks the pages
        /// to recognize, then it renders and recognizes them into a temporary PDF, and finally it
        /// copies the recognized text objects back onto the matching source pages before handing
        /// the document to the shared PDF writer. Each pass opens one of the four OCR progress
        /// stages set up in OCRFileInternal.
        /// </summary>
        private RC OCRPDFToFile(OCR_DataExchange dataExchange) {
            LogMethodEntry();
            string sFileExt = Common.GetFileExt(dataExchange.SaveSettings);
            if (sFileExt == null)
                return Utils.RC.kPluginIncorrectParameter;

            // This unique path in the helper folder is the temporary OCR output that is opened
            // again in the second pass.
            string additionalFolder = Utils.FSExtensions.GetUniqueFilepath(m_helperFolder, "ocr temp file", "pdf");
            string sTempFilename = FileTools.CombinePath(m_helperFolder, FileTools.GetFileName(additionalFolder));

            CSaveSettings saveSettings = (CSaveSettings)dataExchange.SaveSettings;

            PathGeneratorInfo pgi = new PathGeneratorInfo(saveSettings.nOverwriteExistingFile, dataExchange.sFile,
                    sFileExt, 0, saveSettings.sOutFolder, 0, "");
            string sOutFile = null;
            if ( !Common.GenerateFilePath(pgi, m_logFilepath, dataExchange.mw, ref sOutFile, SLog.NOLOG) ) {
                dataExchange.saOutFilesList.Add(new CFileData(sOutFile, 0, new DateTime(), dataExchange.mw.Clone(), 0, new DateTime()));
                return Utils.RC.kPluginRetCodeOK;
            }

            try {
                // Helper aliases
                List<int> lProccessedPages = new List<int>();
                // Holds 0-based page indexes in the order they are recognized; the temporary PDF
                // gets its pages in this same order.
                List<int> lPagesToOCRProcess = new List<int>();

                string sReturnedFileExternalPassword = null;
                //  Initialize output image with text (only pages with no text)
                using ( PdfDocument doc = OpenFile(dataExchange.sFile, dataExchange.saPassword) ) {
                    // Captures the password that opened the source so that a "{*SrcPwd}"
                    // placeholder in the destination settings can be replaced with it later.
                    sReturnedFileExternalPassword = m_sSrcPwdValue;
                    List<int> lPages = Common.GetPagesListFromRanges(doc.Pages.Count, saveSettings.sPageRange, saveSettings.bReverseOrder,
                                             saveSettings.nPageRangeSelection, SLog.NOLOG, (bool)loadingSettings.GetValue("SkipRepeatedPages"));
                    if ( lPages == null )
                        return Utils.RC.kPluginUnknownFilteringPageCriterion;

                    if ( !StartGrainCallback(m_Callback, m_cbData, lPages.Count) ) {
                        return Utils.RC.kPluginCallbackAborted;
                    }

                    // Initialize variable which we'll send for OCR processing
                    foreach ( var nRangePage in lPages ) {
                        
                        if ( !StartPageCallback(m_Callback, m_cbData) ) {
                            return Utils.RC.kPluginCallbackAborted;
                        }

                        // Get page
                        using ( Patagames.Pdf.Net.PdfPage pdfPage = doc.Pages[nRangePage-1] ) {

                            // A page is queued as soon as any object on it is not text. A page
                            // made only of text objects, or with no objects at all, is skipped.
                            // For example, a page with one image and some text is queued, but a
                            // page with only text is not.
                            foreach ( Patagames.Pdf.Net.PdfPageObject pdfPageObject in pdfPage.PageObjects ) {
                                if ( PageObjectTypes.Text != pdfPageObject.ObjectType ) {
                                    lPagesToOCRProcess.Add(nRangePage-1);
                                    break;
                                }
                            }
                        }
                    }

                    // The second stage is sized by the number of queued pages, not by the number
                    // of selected pages.
                    if ( !StartGrainCallback(m_Callback, m_cbData, lPagesToOCRProcess.Count) ) {
                        return Utils.RC.kPluginCallbackAborted;
                    }
                    using ( OcrPdfRenderer ocr_renderer = OcrPdfRenderer.Create(sTempFilename, @"tessdata") ) {

                        ocr_renderer.BeginDocument("document title");
                        foreach ( var nPageNumber in lPagesToOCRProcess ) {
                            if ( !StartPageCallback(m_Callback, m_cbData) ) {
                                return Utils.RC.kPluginCallbackAborted;
                            }

                            // Get page
                            using ( var pdfPage = doc.Pages[nPageNumber] ) {
                                // Existing text is removed before rendering, so the engine sees
                                // only the graphics. The loop runs backwards so that RemoveAt does
                                // not shift objects that have not been checked yet. This changes
                                // only the in-memory copy: the source is loaded again later with
                                // its text intact.
                                for ( int i = pdfPage.PageObjects.Count-1; i >= 0; i-- ) {
                                    if ( PageObjectTypes.Text == pdfPage.PageObjects[i].ObjectType ) {
                                        pdfPage.PageObjects.RemoveAt(i);
                                    }
                                }
                                // Rewrites the page content stream so that the render below
                                // reflects the removed objects.
                                Pdfium.FPDFPage_GenerateContentEx(pdfPage.Handle, IntPtr.Zero, GenerateContentCallback, IntPtr.Zero);

                                // The page size in PDF units is turned into pixels at the
                                // requested OCR resolution and rounded to the nearest whole pixel.
                                int width = (int)Math.Round(Common.PDF2Pixels((decimal)pdfPage.Width, dataExchange.nOCRResolution));
                                int height = (int)Math.Round(Common.PDF2Pixels((decimal)pdfPage.Height, dataExchange.nOCRResolution));
                                using ( PdfBitmap bitmap = new PdfBitmap(width, height, true) ) {
                                    // The bitmap is created with an alpha channel, so it is filled
                                    // white first; otherwise areas the page does not paint would
                                    // not be white.
                                    bitmap.FillRect(0, 0, width, height, FS_COLOR.White);
                                    pdfPage.Render(bitmap, 0, 0, width, height, PageRotate.Normal, RenderFlags.FPDF_LCD_TEXT);

                                    DetectPageSegmentationMode(bitmap.Image);

                                    using ( Patagames.Ocr.OcrPix pix = Patagames.Ocr.OcrPix.FromBitmap((Bitmap)bitmap.Image) ) {
                                        try {
                                            m_OcrAPI.ProcessPage(pix, null, 0, ocr_renderer);
                                        }
                                        catch ( Exception x ) {
                                            ErrorLog("PatagamesOCRHelper.OCRPDFToFile('" + dataExchange.sFile + "') throws an exception in m_OcrAPI.ProcessPage() call: '" + x.Message + "'");
                                            return Utils.RC.kPluginOutputDataNotFound;
                                        }
                                    }
                                }
                                // Added only after the page has been recognized, so entry i of
                                // this list matches page i of the temporary PDF.
                                lProccessedPages.Add(nPageNumber);
                            }
                        }
                        ocr_renderer.EndDocument();
                    }
                }

                // ---------- Create a destination file

                using ( PdfDocument doc1 = OpenFile(dataExchange.sFile, dataExchange.saPassword) ) {
                    // Number of pages in the source before the OCR pages are appended. It is the
                    // index of the first appended page, and pages from that index onward are
                    // deleted again later.
                    int srcPages = doc1.Pages.Count;
                    using ( PdfDocument doc2 = OpenFile(additionalFolder) ) {
                        if ( !StartGrainCallback(m_Callback, m_cbData, doc2.Pages.Count) ) {
                            return Utils.RC.kPluginCallbackAborted;
                        }

                        // Keep only OCR text
                        foreach ( PdfPage page in doc2.Pages ) {
                            // Only the text objects made by recognition are kept on each OCR page;
                            // the rendered page image and any other objects are removed.
                            if ( !StartPageCallback(m_Callback, m_cbData) ) {
                                return Utils.RC.kPluginCallbackAborted;
                            }
                            for ( int i = page.PageObjects.Count-1; i >= 0; i-- ) {
                                if ( page.PageObjects[i].ObjectType != PageObjectTypes.Text )
                                    page.PageObjects.RemoveAt(i);
                            }
                            Pdfium.FPDFPage_GenerateContentEx(page.Handle, IntPtr.Zero, GenerateContentCallback, IntPtr.Zero);
                            page.Dispose();
                        }

                        int _nDummy = 0;
                        // Runs after the image objects are removed from every page, before the
                        // pages are imported into the source.
                        PDFiumCommon.RemoveUnusedObjects000(doc2, ref _nDummy);

                        // Stick temporal file to the destination
                        if ( doc2.Pages.Count > 0 )
                            doc1.Pages.ImportPages(doc2, "1-" + doc2.Pages.Count.ToString(), doc1.Pages.Count);
                    }

                    // Fourth stage: one step for each recognized page whose text is merged back.
                    if ( !StartGrainCallback(m_Callback, m_cbData, lProccessedPages.Count) ) {
                        return Utils.RC.kPluginCallbackAborted;
                    }

                    for ( int i = 0; i <= lProccessedPages.Count-1; i++ ) {
                        if ( !StartPageCallback(m_Callback, m_cbData) ) {
                            return Utils.RC.kPluginCallbackAborted;
                        }
                        // The i-th appended page came from the i-th recognized page, so it is
                        // found at srcPages + i. For example, with 10 source pages and pages 2 and
                        // 5 recognized, appended index 10 maps to page 2 and index 11 to page 5.
                        PdfPage src_page = doc1.Pages[lProccessedPages[i]];
                        PdfPage dst_page = doc1.Pages[srcPages + i];

                        // Create matrix for rotating text objects
                        FS_MATRIX rotateMatrix = null;
                        // On a rotated page, the cloned text is rotated by the same angle and then
                        // moved back into the page area. The translation uses the page height or
                        // width depending on whether the turn is 90, 180 or 270 degrees.
                        if ( src_page.Rotation != PageRotate.Normal ) {
                            // The rotation enum value times 90 gives the angle in degrees: for
                            // example, a value of 3 gives 270.
                            float angle = (int)src_page.Rotation * 90;

                            decimal radians = Common.Gradus2Radian((decimal)angle);
                            rotateMatrix = new FS_MATRIX();
                            rotateMatrix.SetIdentity();
                            rotateMatrix.Rotate((float)radians, 0, 0, false);
                            switch ( (int)angle ) {
                                case 0:
                                    rotateMatrix.Translate(0, 0, false);
                                    break;

                                case 90:
                                    rotateMatrix.Translate(src_page.Height, 0, false);
                                    break;

                                case 180:
                                    rotateMatrix.Translate(src_page.Width, src_page.Height, false);
                                    break;

                                case 270:
                                    rotateMatrix.Translate(0, src_page.Width, false);
                                    break;
                            }
                        }

                        // The OCR page and the source page can differ in size, so text size and
                        // position are divided by the width ratio. For example, if the OCR page is
                        // twice as wide, the scale is 2: a 24-point font becomes 12, and a
                        // location of (200, 100) becomes (100, 50).
                        float scale = dst_page.Width / src_page.Width;
                        foreach ( PdfPageObject pPageObject in dst_page.PageObjects ) {
                            if ( PageObjectTypes.Text == pPageObject.ObjectType ) {
                                // A clone is added, because the original object still belongs to
                                // the appended page, which is deleted afterwards.
                                PdfTextObject clone = (PdfTextObject)pPageObject.Clone();
                                clone.FontSize = clone.FontSize / scale;         // decrease font size
                                clone.Location = new FS_POINTF(clone.Location.X / scale, clone.Location.Y / scale);
                                if ( rotateMatrix != null ) {
                                    clone.Transform(rotateMatrix);
                                }
                                src_page.PageObjects.Add(clone);
                            }
                        }

                        // The source page's content stream must be rebuilt before the page is
                        // disposed, or the added text objects are not written into it.
                        Pdfium.FPDFPage_GenerateContentEx(src_page.Handle, IntPtr.Zero, GenerateContentCallback, IntPtr.Zero);
                        src_page.Dispose();
                        dst_page.Dispose();
                    }

                    // Remove just added buffer pages
                    for ( int i = srcPages + lProccessedPages.Count-1; i >= srcPages; i-- ) {
                        // Runs from the last appended page down to srcPages, so each deletion
                        // leaves the lower indexes unchanged. For example, with 10 source pages
                        // and 3 recognized pages, indexes 12, 11 and 10 are deleted.
                        doc1.Pages.DeleteAt(i);
                    }

                    // ---------- Save output

                    var renderInfo = new Convert_DataExchange(dataExchange);
                    ((CSaveSettings)renderInfo.SaveSettings).sPageRange = "all";

                    // Handle extracting external file password
                    Type t2 = renderInfo.SaveSettings.GetType();
                    // Only PDF output has a destination password. The placeholder is matched
                    // without regard to case and is replaced with the password that opened the
                    // source; for a source opened without a password, the value becomes null.
                    if ( t2 == typeof(CPDFSaveSettings) ) {
                        CPDFSaveSettings saveSettings00 = (CPDFSaveSettings)renderInfo.SaveSettings;
                        if ( string.Compare(saveSettings00.sDstPassword, "{*SrcPwd}", true) == 0 ) {
                            saveSettings00.sDstPassword = sReturnedFileExternalPassword;
                        }
                    }

                    PdfDocument doc = doc1;
                    // doc1 already holds the source pages with their added text. The output list
                    // of the request is replaced only if this conversion succeeds.
                    RC rc = m_PDFHelper.ConvertFileShared(ref doc, ref renderInfo, m_cbData);
                    if ( rc == Utils.RC.kPluginRetCodeOK ) {
                        dataExchange.saOutFilesList.Clear();
                        foreach ( CFileData fd in renderInfo.saOutFilesList ) {
                            dataExchange.saOutFilesList.Add(fd);
                        }
                    }

                    return rc;
                }
            }
            catch ( Exception x ) {
                // A wrong password is reported with its own code; every other exception in this
                // method is reported as a load failure.
                RC rc = Utils.RC.kPluginFileLoadFailed;
                if ( x.GetType() == typeof(InvalidPasswordException) ) {
                    rc = Utils.RC.kPluginInvalidFileUserPassword;
                }
                ErrorLog("PatagamesOCRHelper.OCRPDFToFile('" + dataExchange.sFile + "') throws an exception: '" + x.Message + "'");
                return rc;
            }
        }

        /// <summary>
        /// Treats two language arrays as equal when they have the same length and every entry of
        /// the first appears somewhere in the second, so order does not matter. Two null arrays are
        /// equal, and a null and a non-null array are not.
        /// </summary>
        private bool AreEqual(OCRLanguage[] arr1, OCRLanguage[] arr2) {
            if ( arr1 == null && arr2 == null ) return true;
            if ( arr1 == null || arr2 == null ) return false;
            if ( arr1.Count() != arr2.Count() ) return false;
            int nEqualCounter = 0;
            foreach ( var item in arr1 ) {
                foreach ( var item2 in arr2 ) {
                    if ( item == item2 ) {
                        ++nEqualCounter;
                        break;
                    }
                }
            }
            return (arr1.Count() == nEqualCounter);
        }

        /// <summary>
        /// Checks the output type, prepares both engines, then sets up progress stages that match
        /// the chosen conversion path before calling it.
        /// </summary>
        private Utils.RC OCRFileInternal( OCR_DataExchange dataExchange )
        {
            // Check if destination file is supported by this plugin/processor
            if ( !(dataExchange.SaveSettings.GetType() == typeof(CPDFSaveSettings)
                || dataExchange.SaveSettings.GetType() == typeof(CTEXTSaveSettings)) )
                return Utils.RC.kPluginIncorrectParameter;


            OCRLanguage[] languages = dataExchange.OCRLanguages.ToArray();
            Languages[] useLanguage = dataExchange.OCRLanguages.Cast<Languages>().ToArray();

            // The main engine is created on first use. After that it is released and initialized
            // again only when the requested languages differ from those last loaded, which saves
            // reloading language data for every file.
            if ( m_OcrAPI == null ) {
                OcrApi newApi = OcrApi.Create();
                m_OcrAPI = newApi;
                newApi.Init(useLanguage);
                oldLangs = languages;
            }
            else if ( !AreEqual(oldLangs, languages) ) {
                OcrApi api = m_OcrAPI;
                api.Release();
                api.Init(useLanguage);
                oldLangs = languages;
            }
            InfoLog("PatagamesOCRHelper.OCRFileInternal() list of initialized languages: " + m_OcrAPI.InitLanguages);

            // The orientation engine always uses the orientation and script detection data, so it
            // is created only once and is not affected by language changes.
            if ( m_OcrAPITextDirection == null ) {
                m_OcrAPITextDirection = OcrApi.Create();
                m_OcrAPITextDirection.Init(Languages.Orientation_and_script_detection);
                m_OcrAPITextDirection.PageSegmentationMode = PageSegMode.AUTO_OSD;
            }

            // ----------
            RC rc = Utils.RC.kPluginRetCodeUnknownReturnCode;


            // Reinitialize m_cbData
            m_cbData = new CDataCallback();

            // The extension is lower-cased, so ".TIF" and ".tif" are handled alike. Any extension
            // not listed is rejected without converting anything.
            string sInputFileExt = FileTools.GetFileExt(dataExchange.sFile).ToLower();
            switch ( sInputFileExt ) {
                case ".png":
                case ".bmp":
                case ".jpg":
                case ".jpe":
                case ".tif":
                case ".gif":
                case ".jpeg":
                case ".tiff":
                    // A single stage covers every frame of an image file.
                    m_cbData.grains.Add(new CDataCallback.CGrain { pid = EProcID.OCR, duration = 1 });
                    rc = OCRImageToFile(dataExchange);
                    break;

                case ".pdf":
                    // There are four OCR stages, one for each StartGrainCallback call in
                    // OCRPDFToFile. The last two stages, tagged ConvertFile, are set up before the
                    // ConvertFileShared call that receives m_cbData.
                    m_cbData.grains.Add(new CDataCallback.CGrain { pid = EProcID.OCR, duration = 0.1M });
                    m_cbData.grains.Add(new CDataCallback.CGrain { pid = EProcID.OCR, duration = 0.1M });
                    m_cbData.grains.Add(new CDataCallback.CGrain { pid = EProcID.OCR, duration = 0.1M });
                    m_cbData.grains.Add(new CDataCallback.CGrain { pid = EProcID.OCR, duration = 0.1M });
                    m_cbData.grains.Add(new CDataCallback.CGrain { pid = EProcID.ConvertFile, duration = 0.1M });     // OCReform
                    m_cbData.grains.Add(new CDataCallback.CGrain { pid = EProcID.ConvertFile, duration = 0.1M });     // postOCReform

                    rc = OCRPDFToFile(dataExchange);
                    break;
                
                default:
                    return Utils.RC.kPluginIncorrectParameter;
            }

            return rc;
        }

        /// <summary>
        /// The license setup must run before any PDF or OCR call. The callback holder is disposed
        /// when the conversion returns, whether it ends normally or with an exception.
        /// </summary>
        RC ProcessFile(CDataExchange dataExchange, Func<CDataExchange, RC> fpf) {
            SetLicense();

            using ( CDocumentCallbackHolder holder = new CDocumentCallbackHolder(m_Callback, m_cbData) ) {
                return fpf(dataExchange);
            }
        }

        public override Utils.RC OCRFile(OCR_DataExchange dataExchange, CLoadingSettings ls )
        {
            // Stored in a field because the page-range code in both conversion paths reads the
            // SkipRepeatedPages setting from it.
            loadingSettings = ls;
            return ProcessFile(dataExchange,
                          new Func<CDataExchange, RC>(b => OCRFileInternal((OCR_DataExchange)b))
                          );
        }

        /// <summary>
        /// Declares which formats the OCR procedure accepts and produces; any other procedure is
        /// reported as unsupported.
        /// </summary>
        public override Utils.RC FillHelperInfo(Utils.AppsInfo appInfo, CHelperInfo dataExchange, CLoadingSettings ls)
        {
            switch ( dataExchange.procedureID ) {
                case ITaskProc.EProcID.OCR:
                    dataExchange.srcFilesList = new List<EFileType> { EFileType.Pdf, EFileType.Png, EFileType.Gif, EFileType.Tiff, EFileType.Bmp, EFileType.Jpeg };
                    dataExchange.dstFilesList = new List<EFileType> { EFileType.Pdf, EFileType.Text };
                    return Utils.RC.kPluginRetCodeOK;

                default:
                    return Utils.RC.kPluginUnsupportedOperation;
            }
        }

        private bool m_bInitialized = false;

        /// <summary>
        /// Declared dynamic, so calls on it are bound only at run time.
        /// </summary>
        private dynamic m_OcrAPI = null;

        private dynamic m_OcrAPITextDirection = null;

        /// <summary>
        /// Document converter used to save the merged PDF at the end of OCRPDFToFile.
        /// </summary>
        internal PDFiumHelper m_PDFHelper = null;

        public static string m_sLicenseKey = "YOUR-OCR-LICENSE-KEY";

        /// <summary>
        /// The languages the main engine was last initialized with; compared with each new request
        /// in OCRFileInternal.
        /// </summary>
        private OCRLanguage[] oldLangs = null;

        private readonly string m_sOldActualFolderPath = null;
        /// <summary>
        /// Set by OpenFile to the password that opened the file, and read right after each load in
        /// OCRPDFToFile.
        /// </summary>
        private string m_sSrcPwdValue = null;
    }
}

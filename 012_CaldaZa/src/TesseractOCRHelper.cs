/*
 * Turns scanned images and PDFs into searchable PDF or plain text by running Tesseract on each
 * page. OCRFile stores the loading settings and goes through ProcessFile and OCRFileInternal,
 * which copy the per-job resolution, task limit and language string into fields, set up progress
 * grains and dispatch by file extension. Images go through Image2OCR; PDFs go through PDF2OCR,
 * PDFplusOCR and RemoveCorruptedPages. Both paths split the pages into runs of consecutive pages
 * capped at m_nMaxTaskNumber. Each page in a run is OCRed on its own task into a temporary
 * one-page PDF, and those PDFs are merged in page order. The caller only ever gets bytes read from
 * a temporary file that is deleted afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Patagames.Pdf.Net;
using Patagames.Pdf;
using Patagames.Pdf.Enums;
using System.Linq;
using Utils;
using Utils.Gfx;
using System.Drawing.Imaging;
using Tesseract;
using System.Text;
using System.Threading.Tasks;

namespace CaldaZa
{
    /// <summary>
    /// Each OCR job resets the fields below from its data exchange, so results from one job don't
    /// carry into the next.
    /// </summary>
    class TesseractOCRHelper : CHelperCallbackBase
    {
        private bool m_bInitialized;
        /// <summary>
        /// Holds the password that opened the last file through OpenFile, or null when no password
        /// list was given.
        /// </summary>
        private string m_sSrcPwdValue;
        /// <summary>
        /// Page-number step at which the page-scanning loop in PDF2OCR and the page-removal loop in
        /// PDFplusOCR report progress; with 100, only every hundredth page triggers a callback.
        /// </summary>
        private const int m_nFastFuncCbStep = 100;
        internal PDFiumHelper m_PDFHelper;
        /// <summary>
        /// Every page image is encoded in this format before Pix.LoadFromMemory reads it in DoOCR.
        /// </summary>
        private System.Drawing.Imaging.ImageFormat m_TempImageFormat = System.Drawing.Imaging.ImageFormat.Png;
        private string m_tesseractLanguages;
        private int m_nOCRResolution;
        /// <summary>
        /// Replaced by dataExchange.nOCRTaskNumberLimit in OCRFileInternal. GetListOfPageranges
        /// uses it to cap pages per run, and so it also caps how many OCR tasks run at once. With a
        /// value of 1 or less, every run holds one page.
        /// </summary>
        private int m_nMaxTaskNumber = 10;
        private enum EEmbedNewTextMode { eTextObject = 0, eAnnotation = 1 }
        /// <summary>
        /// Starts as eTextObject, the enum's zero value. PDFplusOCR reads it to decide whether
        /// recognised text is added as page objects or as annotations.
        /// </summary>
        private EEmbedNewTextMode m_nEmbedNewTextMode;

        /// <summary>
        /// The callback comes from the global settings so that every progress call in this class
        /// reports to the same handler.
        /// </summary>
        public TesseractOCRHelper(string helperFolder, ITaskProc.CGlobalSettings gs, CPrintersAbilities pa)
        {
            this.InitHelperBase(this.GetType().Name, helperFolder, gs, pa);
            this.m_Callback = gs.Callback;
        }

        /// <summary>
        /// Resolves to the "tessdata-fast" or "tessdata-proof" folder beside the entry assembly,
        /// depending on de.fast. DoOCR passes the same folder to both the PDF renderer and the
        /// engine.
        /// </summary>
        private static string TesseractDataDir(ITaskProc.OCR_DataExchange de)
        {
            return LongPath.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location) + (de.fast ? "\\tessdata-fast" : "\\tessdata-proof");
        }

        /// <summary>
        /// Joins the language descriptions with '+', the multi-language form Tesseract accepts.
        /// Concatenating onto null gives "+x" for the first item, so the leading '+' is trimmed.
        /// Example: descriptions "eng" and "deu" give "+eng+deu", which becomes "eng+deu". A null
        /// or empty list falls back to "eng".
        /// </summary>
        private string GetLanguagesAsString(ITaskProc.OCR_DataExchange de)
        {
            string result = null;
            if (de.OCRLanguages != null)
            {
                foreach (OCRLanguage item in de.OCRLanguages)
                {
                    result += "+" + item.GetDescription();
                }                
            }
            return string.IsNullOrEmpty(result) ? "eng" : result.TrimStart(new char[] { '+' });
        }

        /// <summary>
        /// ProcessFile calls this before any PDF library work in a job.
        /// </summary>
        private void SetLicense()
        {
            this.LogMethodEntry();
            PDFiumCommon.SetLicense(m_logFilepath);
        }

        /// <summary>
        /// GetFrameCount and SelectActiveFrame need the dimension that matches the format: GIF
        /// frames are animation frames on the time axis, while multi-page files such as TIFF use
        /// the page axis.
        /// </summary>
        private FrameDimension GetFrameDimensionID(System.Drawing.Image img)
        {
            if (img.RawFormat.Equals(System.Drawing.Imaging.ImageFormat.Gif))
            {
                return FrameDimension.Time;
            }
            return FrameDimension.Page;
        }

        /// <summary>
        /// Returns the input itself, cast to Bitmap, when both sides are at most 32767 pixels and
        /// the pixel format is one of the four listed. Otherwise it returns a new thumbnail copy.
        /// The caller disposes the original image, which is also this result when no copy is made.
        /// </summary>
        private System.Drawing.Bitmap GetTruecolorBMP(System.Drawing.Image gdiImg)
        {
            System.Drawing.Bitmap result = (System.Drawing.Bitmap)gdiImg;

            //--------------------------------
            // Check if image dimension is less than 32767
            // Issue: Thumbnail cannot be greater than 32767 pixels

            double xRatio = (double)gdiImg.Width > 0x7fff ? (double)gdiImg.Width / (double)0x7fff : 1;
            // Example: a 40000 x 20000 frame gives xRatio 40000/32767 ≈ 1.221 and yRatio 1, so the
            // ratio is 1.221. The copy becomes 32767 x 16380, and both DPI values are divided by
            // 1.221 so the physical page size stays the same.
            double yRatio = (double)gdiImg.Height > 0x7fff ? (double)gdiImg.Height / (double)0x7fff : 1;
            double ratio = Math.Max(xRatio, yRatio);

            if (ratio > 1)
            {
                double xRes = (double)gdiImg.HorizontalResolution / (double)ratio;
                double yRes = (double)gdiImg.VerticalResolution / (double)ratio;
                int xDimension = (int)((double)gdiImg.Width / (double)ratio);
                int yDimension = (int)((double)gdiImg.Height / (double)ratio);
                result = (System.Drawing.Bitmap)((System.Drawing.Image)result).GetThumbnailImage(xDimension, yDimension, null, IntPtr.Zero);
                result.SetResolution((float)xRes, (float)yRes);
                return result;
            }

            //--------------------------------
            // End of check
            // Continue with Thumbnail resize to 32bit for OCR Processing

            switch (gdiImg.PixelFormat)
            {
                // These formats go to Tesseract as they are. Any other format is redrawn below at
                // its original size.
                case System.Drawing.Imaging.PixelFormat.Format8bppIndexed:
                case System.Drawing.Imaging.PixelFormat.Format24bppRgb:
                case System.Drawing.Imaging.PixelFormat.Format32bppRgb:
                case System.Drawing.Imaging.PixelFormat.Format32bppArgb:
                    {
                        return result;
                    }
            }

            // GetThumbnailImage at full size is used as a way to make a redrawn copy of a frame in
            // an unlisted format.
            result = (System.Drawing.Bitmap)((System.Drawing.Image)result).GetThumbnailImage(
                gdiImg.Width, gdiImg.Height, null, IntPtr.Zero);
            
            // Copies the source DPI onto the new bitmap so the size Tesseract derives from the
            // image matches the scan.
            result.SetResolution(gdiImg.HorizontalResolution, gdiImg.VerticalResolution);

            return result;
        }


        /// <summary>
        /// One record per page. Before OCR, m_nPageNo is the 1-based page from the page list. In
        /// results returned by DoOCR it is the 0-based index the caller passed in, and
        /// m_sTempFilePath points at that page's one-page OCR PDF.
        /// </summary>
        private class CTempPageFilesCeeper
        {
            public int m_nPageNo;
            public int m_nRotationAngle;
            public string m_sTempFilePath;

            public CTempPageFilesCeeper(int pn, int rot, string tmpFile)
            {
                this.m_nPageNo = pn;
                this.m_nRotationAngle = rot;
                this.m_sTempFilePath = tmpFile;
            }
        }

        /// <summary>
        /// Bundles a page number, a Tesseract result page, the engine that produced it and the
        /// rotation applied before recognition.
        /// </summary>
        public class CPagesHolder
        {
            public int m_nPageNumber;
            public Page m_PageObject;
            public TesseractEngine m_Engine;
            public int m_nPageRotatedAngle;

            public CPagesHolder(int nPage, Page po, TesseractEngine eng, int nPageRotatedAngle)
            {
                this.m_nPageNumber = nPage;
                this.m_PageObject = po;
                this.m_Engine = eng;
                this.m_nPageRotatedAngle = nPageRotatedAngle;
            }
        }

        /// <summary>
        /// Groups the page list into runs of pages that follow each other by +1, each at most
        /// m_nMaxTaskNumber long. Returns 0-based inclusive index pairs. Example with a limit of
        /// 10: pages 1,2,3,5,6 give (0,2) and (4,5). With a limit of 2, pages 1,2,3 give (0,1) and
        /// (2,2). A reversed list such as 3,2,1 gives one run per page.
        /// </summary>
        private List<Tuple<int, int>> GetListOfPageranges(List<CTempPageFilesCeeper> pagesList2OCR)
        {
            var ret = new List<Tuple<int, int>>();
            for (int i = 0; i < pagesList2OCR.Count; i++)
            {
                int start = pagesList2OCR[i].m_nPageNo;
                int end = start;

                int j;
                for (j = i + 1; j < pagesList2OCR.Count; j++)
                {
                    // Stops the run once it holds m_nMaxTaskNumber pages, counting the start page.
                    if (j - i >= m_nMaxTaskNumber)
                        break;

                    int next = pagesList2OCR[j].m_nPageNo;
                    // Any step other than +1 (a gap, a repeated page or a step back) ends the run,
                    // so one batch only covers pages that follow each other in the source.
                    if (next - end != 1)
                        break;

                    end = next;
                }
                // Sets i to the last page taken, so the outer loop's i++ starts the next run at
                // the first page not yet used.
                i = j - 1;

                // The 1-based page numbers become 0-based indexes, which is what SelectActiveFrame
                // and srcDoc.Pages[] take.
                ret.Add(new Tuple<int, int>(start - 1, end - 1));
            }
            return ret;
        }

        /// <summary>
        /// With no passwords, it loads the file once with a null password and any load exception
        /// reaches the caller. Otherwise it tries each password in the set's enumeration order and
        /// keeps the first that works. A wrong password moves on to the next one, and any other
        /// exception is thrown at once. If every password is wrong, the last
        /// InvalidPasswordException is thrown.
        /// </summary>
        private PdfDocument OpenFile(string sFile, HashSet<string> saPassword = null)
        {
            this.LogMethodEntry(sFile.ShortenPathUsingMacros());
            // Cleared first so a password from an earlier file is not left behind when this load
            // fails or uses none.
            this.m_sSrcPwdValue = null;

            Exception lastEx = null;
            if (saPassword.IsNullOrEmpty())
            {
                return Patagames.Pdf.Net.PdfDocument.Load(sFile, new Patagames.Pdf.Net.PdfForms(), null);
            }
            foreach (string pwd in saPassword)
            {
                try
                {
                    Patagames.Pdf.Net.PdfDocument doc = Patagames.Pdf.Net.PdfDocument.Load(sFile, new Patagames.Pdf.Net.PdfForms(), pwd);
                    this.m_sSrcPwdValue = pwd;
                    return doc;
                }
                catch (Patagames.Pdf.Net.Exceptions.InvalidPasswordException InvPwdEx)
                {
                    lastEx = InvPwdEx;
                }
                catch (Exception otherException)
                {
                    throw otherException;
                }
            }
            throw lastEx;
        }

        /// <summary>
        /// Returns true (continue) without a callback unless Common.DivRemainder(current, 300) is
        /// zero. When it is zero, it marks the stage Alive and returns the handler's answer.
        /// </summary>
        private bool GenerateContentCallback(IntPtr userData, int current, int total)
        {
            if (this.m_Callback == null)
            {
                return true;
            }

            if (Common.DivRemainder(current, 300) != 0)
            {
                return true;
            }

            m_cbData.ps = ITaskProc.CDataCallback.EProcStage.Alive;
            return CHelperCallbackBase.CallbackHandler(m_Callback, m_cbData);
        }

        /// <summary>
        /// The extension comes from the save settings. Overwrite mode, source file and output
        /// folder go into the path generator. When generation fails, the generated name is still
        /// added to saOutFilesList before null is returned, and the callers turn null into
        /// cUNABLEGENPATH.
        /// </summary>
        private string GetOutFilePath(ITaskProc.OCR_DataExchange dataExchange)
        {
            this.LogMethodEntry();
            ITaskProc.CSaveSettings ss = (ITaskProc.CSaveSettings)dataExchange.SaveSettings;
            string sNewFileExt = Common.GetFileExt(ss);
            if (sNewFileExt == null)
            {
                this.ErrorLog("Unsupported file type: " + ss?.GetType()?.ToString());
                return null;
            }
            PathGeneratorInfo pathGeneratorInfo = new PathGeneratorInfo(ss.nOverwriteExistingFile, dataExchange.sFile, sNewFileExt, 0, ss.sOutFolder, 0);
            string sNewFileName = null;
            if (!Common.GenerateFilePath(pathGeneratorInfo, this.m_logFilepath, dataExchange.mw, ref sNewFileName, 218))
            {
                dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(
                    sNewFileName, FSExtensions.GetFileLength(sNewFileName), DateTime.MinValue, dataExchange.mw.Clone(), 0, DateTime.MinValue));
                this.ErrorLog("GenerateFilePath() failed");
                return null;
            }
            return sNewFileName;
        }

        public override void Dispose()
        {

        }

        /// <summary>
        /// Image2OCR writes a searchable PDF to a randomly named file in the helper folder, which
        /// is then read into memory. The finally block deletes that file on success, failure and
        /// exception alike. Null means OCR failed or an exception was logged.
        /// </summary>
        private byte[] Image2PDF(ITaskProc.OCR_DataExchange dataExchange)
        {
            LogMethodEntry();

            string tempFile = System.IO.Path.Combine(m_helperFolder, System.IO.Path.GetRandomFileName()) + ".pdf";

            try
            {
                // The image stays open for the whole OCR run because Image2OCR selects its frames
                // one by one.
                using (System.Drawing.Image imgWithText = System.Drawing.Image.FromFile(dataExchange.sFile))
                {
                    RC rc = Image2OCR(imgWithText, tempFile, dataExchange);
                    if (rc != RC.cSUCCESS)
                    {
                        ErrorLog(rc.ToString());
                        return null;
                    }
                }
                return System.IO.File.ReadAllBytes(tempFile);
            }
            catch (Exception ex)
            {
                LogException(ex);
            }
            finally
            {
                if (System.IO.File.Exists(tempFile))
                    System.IO.File.Delete(tempFile);
            }
            return null;
        }

        /// <summary>
        /// Goes through the same OCR-to-PDF step as Image2PDF, then reads the text back from that
        /// PDF. Page texts are joined with no separator and returned as UTF-8 bytes without a
        /// byte-order mark.
        /// </summary>
        private byte[] Image2TXT(ITaskProc.OCR_DataExchange dataExchange)
        {
            LogMethodEntry();

            string tempFile = System.IO.Path.Combine(m_helperFolder, System.IO.Path.GetRandomFileName());
            string tempFileWithExt = tempFile + ".pdf";

            try
            {
                using (System.Drawing.Image imgWithText = System.Drawing.Image.FromFile(dataExchange.sFile))
                {
                    RC rc = Image2OCR(imgWithText, tempFileWithExt, dataExchange);
                    if (rc != RC.cSUCCESS)
                    {
                        ErrorLog(rc.ToString());
                        return null;
                    }
                }
                StringBuilder sb = new StringBuilder();
                using (var doc2TXT = PdfDocument.Load(tempFileWithExt))
                {
                    foreach (PdfPage page in doc2TXT.Pages)
                    {
                        sb.Append(PDFiumCommon.GetPageText(page));
                        // Each page is disposed right after its text is read, so only one page is
                        // loaded at a time.
                        page.Dispose();
                    }
                }
                return System.Text.Encoding.UTF8.GetBytes(sb.ToString());
            }
            catch (Exception ex)
            {
                LogException(ex);
            }
            finally
            {
                if (System.IO.File.Exists(tempFileWithExt))
                    System.IO.File.Delete(tempFileWithExt);
            }
            return null;
        }

        /// <summary>
        /// Always includes NoIncremental. RemoveUnusedObjects is added only when the settings
        /// object is exactly CPDFSaveSettings (a subclass fails the type comparison) and its
        /// RemoveUnusedObjects option is set. A null argument gives NoIncremental.
        /// </summary>
        private SaveFlags GetSaveFlags(object ss)
        {
            SaveFlags sf = SaveFlags.NoIncremental;
            if (ss?.GetType() == typeof(ITaskProc.CPDFSaveSettings))
                sf = ((ITaskProc.CPDFSaveSettings)ss).ps.RemoveUnusedObjects ? SaveFlags.NoIncremental | SaveFlags.RemoveUnusedObjects : SaveFlags.NoIncremental;
            return sf;
        }

        /// <summary>
        /// Frames are converted to PNG bytes one by one on the calling thread, because
        /// SelectActiveFrame changes the shared image object. Each frame's bytes then go to their
        /// own OCR task. After a run is queued, its results are collected in queue order and
        /// appended to ocredDoc, so output pages follow the page list.
        /// </summary>
        private RC Image2OCR(System.Drawing.Image imgWithText, string tempFile, ITaskProc.OCR_DataExchange dataExchange)
        {
            LogMethodEntry();
            RC rc = RC.cFAIL;
            ITaskProc.CSaveSettings ss = (ITaskProc.CSaveSettings)dataExchange.SaveSettings;
            SaveFlags sf = GetSaveFlags(ss);
            string sTessDataDir = TesseractDataDir(dataExchange);

            try
            {
                FrameDimension frameDimension = GetFrameDimensionID(imgWithText);
                int iInFileFrameCount = imgWithText.GetFrameCount(frameDimension);

                // SkipRepeatedPages is read from loadingSettings, which OCRFile stores, so this
                // path needs a call through OCRFile first. A null page list means the page range
                // could not be used.
                List<int> pagesList = Common.GetPagesListFromRanges(imgWithText.GetFrameCount(frameDimension), ss.sPageRange, ss.bReverseOrder, ss.nPageRangeSelection, 1, (bool)loadingSettings.GetValue("SkipRepeatedPages"));
                if (pagesList == null)
                {
                    return RC.cINVALIDPARAMETER;
                }

                var pagesList2OCR = new List<CTempPageFilesCeeper>();
                foreach (int num in pagesList)
                {
                    pagesList2OCR.Add(new CTempPageFilesCeeper(num, 0, null));
                }
                // Twice the page count, because each page gets one progress step when it is queued
                // and one when its result is collected.
                if (!CHelperCallbackBase.StartGrainCallback(m_Callback, m_cbData, 2 * pagesList2OCR.Count))
                {
                    return RC.cUSERCANCELED;
                }

                var pagesListRange = GetListOfPageranges(pagesList2OCR);

                using (var ocredDoc = PdfDocument.CreateNew())
                {
                    foreach (var pageRange in pagesListRange)
                    {
                        var ocredPagesInRange = new List<CTempPageFilesCeeper>();
                        var pagesImgCastTaskList = new List<Task<CTempPageFilesCeeper>>();
                        for (int i = pageRange.Item1; i <= pageRange.Item2; i++)
                        {
                            // The index is 0-based, matching the ranges from GetListOfPageranges.
                            imgWithText.SelectActiveFrame(frameDimension, i);
                            System.Drawing.Bitmap bmpWithText = GetTruecolorBMP(imgWithText);
                            byte[] imgBytes = null;
                            using (MemoryStream ms = new MemoryStream())
                            {
                                // Encoding into a byte array gives each task its own copy, so the
                                // tasks never touch imgWithText.
                                bmpWithText.Save(ms, m_TempImageFormat);
                                imgBytes = ms.ToArray();
                            }
                            // A C# for-loop variable is shared across iterations, so the lambda
                            // captures this per-iteration copy instead of i.
                            int pgNoTmp = i;
                            // bTextOnly is false, so the Tesseract PDF renderer keeps the page
                            // image under the text layer; image input has no other page to carry
                            // the text.
                            pagesImgCastTaskList.Add(Task.Factory.StartNew(() => DoOCR(imgBytes, pgNoTmp, sTessDataDir, false, m_tesseractLanguages)));
                            // A cancel is remembered, but the rest of the run is still queued. The
                            // method returns right after, without waiting for the tasks already
                            // started.
                            if (rc != RC.cUSERCANCELED && !CHelperCallbackBase.StartPageCallback(m_Callback, m_cbData, 1))
                            {
                                rc = RC.cUSERCANCELED;
                            }
                        }
                        if (rc == RC.cUSERCANCELED)
                            return rc;

                        // Faulted or cancelled tasks are skipped, so their pages are missing from
                        // the output. Tasks still pending get a 500 ms wait, and then task.Result
                        // blocks until they finish. If a task faults after its status was read,
                        // Result throws and the outer catch returns cSYSERROR.
                        foreach (var task in pagesImgCastTaskList)
                        {
                            switch (task.Status)
                            {
                                case TaskStatus.WaitingForActivation:
                                case TaskStatus.WaitingToRun:
                                case TaskStatus.Running:
                                case TaskStatus.WaitingForChildrenToComplete:
                                    task.Wait(500);
                                    break;
                                case TaskStatus.Canceled:
                                case TaskStatus.Faulted:
                                    continue;
                            }
                            ocredPagesInRange.Add(task.Result);
                            // Breaking out still merges the pages collected so far. The next run
                            // then hits the cancel check after queuing and returns cUSERCANCELED.
                            if (!CHelperCallbackBase.StartPageCallback(m_Callback, m_cbData, 1))
                            {
                                rc = RC.cUSERCANCELED;
                                break;
                            }
                        }
                        InfoLog("OCRed");

                        // Each temporary page PDF is appended at the end and deleted once
                        // imported.
                        foreach (var ocredPage in ocredPagesInRange)
                        {
                            using (var importedDoc = PdfDocument.Load(ocredPage.m_sTempFilePath))
                            {
                                ocredDoc.Pages.ImportPages(importedDoc, null, ocredDoc.Pages.Count);
                            }
                            File.Delete(ocredPage.m_sTempFilePath);

                        }
                        TraceLog("All pages in range added");
                    }
                    ocredDoc.Save(tempFile, sf, 0);

                }
                // Keeps cUSERCANCELED when a cancel was seen; otherwise the initial cFAIL becomes
                // success.
                if (rc != RC.cUSERCANCELED)
                {
                    rc = RC.cSUCCESS;
                }
            }
            catch (Exception ex)
            {
                rc = RC.cSYSERROR;
                LogException(ex);
            }

            return rc;
        }  

        /// <summary>
        /// A null cbData means nothing to report, so it returns true (keep going). Otherwise it
        /// sets the stage to Alive and returns the handler's answer, where false means stop.
        /// </summary>
        public static bool ImStillAliveCallback(ITaskProc.TPCallback cb, ITaskProc.CDataCallback cbData)
        {
            if (cbData == null)
            {
                return true;
            }
            cbData.ps = ITaskProc.CDataCallback.EProcStage.Alive;
            return CHelperCallbackBase.CallbackHandler(cb, cbData);
        }

        /// <summary>
        /// Noise reduction, when asked for, runs on a CorePixmap built on pdfBmp.Buffer, so it
        /// changes the pixels that are then encoded. A failed filter is only logged and OCR goes on
        /// with the image. The bytes are passed on with bTextOnly true and m_tesseractLanguages.
        /// </summary>
        private CTempPageFilesCeeper DoOCR(ref PdfBitmap pdfBmp, int nPageNumber, string sTessDataDir, bool bTextOnly, string sTessLangs, bool bRremoveNoise)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                byte[] imgBytes;
                if (bRremoveNoise)
                {
                    CorePixmap bmp = new CorePixmap(pdfBmp.Buffer, PixelType.Bpp32BGR | PixelType.PmaAlphaType, pdfBmp.Width, pdfBmp.Height, pdfBmp.Stride, null);
                    RC rc = new Filters().NoiseReduction(bmp, Filters.NoiseReductionType.MedianPlusRelativeGamma);
                    if (rc != RC.cSUCCESS)
                    {
                        ErrorLog("NoiseReduction() failed. rc = " + rc.ToString());
                    }
                }
                pdfBmp.Image.Save(ms, m_TempImageFormat);
                // The bitmap is disposed and the ref set to null here, which also clears the
                // variable captured by the task lambda in PDF2OCR.
                pdfBmp.Dispose();
                pdfBmp = null;
                imgBytes = ms.ToArray();
                return DoOCR(imgBytes, nPageNumber, sTessDataDir, true, m_tesseractLanguages);
            }
        }

        /// <summary>
        /// Makes a fresh engine and renderer per call, so parallel tasks share no Tesseract
        /// objects. A first AutoOsd pass reads only the page orientation. The image is turned
        /// upright, and a second pass produces the page the renderer writes to tempFile plus
        /// ".pdf".
        /// </summary>
        private CTempPageFilesCeeper DoOCR(byte[] imgBytes, int nPageNumber, string sTessDataDir, bool bTextOnly, string sTessLangs)
        {
            LogMethodEntry();
            string tempFile = System.IO.Path.Combine(m_helperFolder, System.IO.Path.GetRandomFileName());
            string tempFileWithExt = tempFile + ".pdf";
            string sPageTitle = "Serachablepdf page#" + nPageNumber.ToString();
            using (IResultRenderer resultRenderer = ResultRenderer.CreatePdfRenderer(tempFile, sTessDataDir, bTextOnly))
            {
                TraceLog("Renderer created");
                using (resultRenderer.BeginDocument(sPageTitle))
                {
                    TraceLog("BeginDocument OK");
                    using (TesseractEngine tessEngine = new TesseractEngine(sTessDataDir, sTessLangs, EngineMode.LstmOnly))
                    {
                        TraceLog("Engine created");
                        using (Pix imgPixWithText = Pix.LoadFromMemory(imgBytes))
                        {
                            TraceLog("Img created");
                            // If layout analysis reports PageUp, the original image and an angle
                            // of 0 are kept.
                            Orientation pageOrientation = Orientation.PageUp;
                            Pix imgPixWithText2OCR = imgPixWithText;
                            int nRotationAngle = 0;

                            using (Page page = tessEngine.Process(imgPixWithText, sPageTitle, PageSegMode.AutoOsd))
                            {
                                TraceLog("Detect direction");
                                using (PageIterator pageIterator = page.AnalyseLayout())
                                {
                                    pageIterator.Begin();
                                    pageOrientation = pageIterator.GetProperties().Orientation;
                                }
                                TraceLog("Detect direction OK");
                            }
                            // The stored angle (180, 90 or 270) is what PDFplusOCR later uses to
                            // turn the recognised text back onto the unrotated source page.
                            switch (pageOrientation)
                            {
                                case Orientation.PageDown:
                                    imgPixWithText2OCR = imgPixWithText.Rotate((float)Common.Gradus2Radian(180), RotationMethod.AreaMap, RotationFill.White, null, null);
                                    nRotationAngle = 180;
                                    break;
                                case Orientation.PageLeft:
                                    imgPixWithText2OCR = imgPixWithText.Rotate90(1); // 90 gradus clockwise
                                    nRotationAngle = 90;
                                    break;
                                case Orientation.PageRight:
                                    imgPixWithText2OCR = imgPixWithText.Rotate90(-1);  // 90 gradus counterclockwise = 270 gradus clockwise
                                    nRotationAngle = 270;
                                    break;
                            }

                            TraceLog("Try OCR");
                            // Recognition runs on the upright image, so the renderer's page
                            // matches the rotated image, not the original.
                            Page page2OCR = tessEngine.Process(imgPixWithText2OCR, sPageTitle, PageSegMode.AutoOsd);
                            TraceLog("OCRed");
                            resultRenderer.AddPage(page2OCR);
                            TraceLog("Page added");
                            // The return runs inside the usings, so the document is ended and the
                            // renderer disposed before the caller reads the temp file.
                            return new CTempPageFilesCeeper(nPageNumber, nRotationAngle, tempFileWithExt);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets the license before fpf runs, and keeps the document callback holder alive for
        /// exactly the duration of fpf.
        /// </summary>
        private RC ProcessFile(ITaskProc.CDataExchange dataExchange, Func<ITaskProc.CDataExchange, RC> fpf)
        {
            this.LogMethodEntry();
            this.SetLicense();
            using (new CHelperCallbackBase.CDocumentCallbackHolder(this.m_Callback, this.m_cbData))
            {
                return fpf.Invoke(dataExchange);
            }
        }

        /// <summary>
        /// Copies resolution and task limit into fields that the page tasks read later. It also
        /// sets TS.SIMD environment variables and rejects save settings that are not exactly PDF or
        /// text. A fresh m_cbData is built with progress grains for the chosen path. An extension
        /// outside both lists leaves retRC at cFAIL.
        /// </summary>
        private RC OCRFileInternal(ITaskProc.OCR_DataExchange dataExchange)
        {
            LogMethodEntry();
            m_nOCRResolution = dataExchange.nOCRResolution;
            m_nMaxTaskNumber = dataExchange.nOCRTaskNumberLimit;
            InfoLog(string.Format("m_nMaxTaskNumber: {0}", m_nMaxTaskNumber));
            if (dataExchange.simdEnabled)
            {
                InfoLog("SIMD enabled");
                Environment.SetEnvironmentVariable("TS.SIMD.ENABLED", "1");
            }
            else
            {
                WarningLog("SIMD disabled");
                Environment.SetEnvironmentVariable("TS.SIMD.ENABLED", "0");
            }

            Environment.SetEnvironmentVariable("TS.SIMD.LOGPATH", m_logFilepath);
            // Hands over a record template built from the current time encoded as URL-safe Base64,
            // alongside the log path above.
            Environment.SetEnvironmentVariable("TS.SIMD.RECFRM", $"<R T=\"{DateTime.Now.ToBinary().ToBase64StringUrlSafe()}\" A=\"i\">%s</R>\n");

            m_tesseractLanguages = GetLanguagesAsString(dataExchange);
            var saveSettingType = dataExchange.SaveSettings.GetType();
            if (saveSettingType != typeof(ITaskProc.CPDFSaveSettings) && saveSettingType != typeof(ITaskProc.CTEXTSaveSettings))
            {
                return RC.cFILEFORMATNOTSUPPORTED;
            }
            RC retRC = RC.cFAIL;
            m_cbData = new ITaskProc.CDataCallback();
            // The extension is lowercased first, so ".JPG" and ".jpg" take the same branch.
            switch (FileTools.GetFileExt(dataExchange.sFile).ToLower())
            {
                case ".png":
                case ".bmp":
                case ".jpg":
                case ".jpe":
                case ".tif":
                case ".gif":
                case ".jpeg":
                case ".tiff":
                    m_cbData.grains.Add(new ITaskProc.CDataCallback.CGrain() { pid = ITaskProc.EProcID.OCR, duration = 1m });
                    retRC = OCRImageToFile(dataExchange);
                    break;
                case ".pdf":
                    // The four grains must stay in this order: PDF2OCR starts the first two with
                    // its two StartGrainCallback calls, and PDFplusOCR starts the last two.
                    m_cbData.grains.Add(new ITaskProc.CDataCallback.CGrain() { pid = ITaskProc.EProcID.FindingPagesToOCR, duration = 0.1m });
                    m_cbData.grains.Add(new ITaskProc.CDataCallback.CGrain() { pid = ITaskProc.EProcID.OCR, duration = 0.8m });
                    m_cbData.grains.Add(new ITaskProc.CDataCallback.CGrain() { pid = ITaskProc.EProcID.MovingTextObjects, duration = 0.1m });
                    m_cbData.grains.Add(new ITaskProc.CDataCallback.CGrain() { pid = ITaskProc.EProcID.RemovingUnusedPages, duration = 0.1m });
                    retRC = OCRPDFToFile(dataExchange);
                    break;
                default:
                    break;
            }
            return retRC;
        }

        /// <summary>
        /// The output path is made before any OCR, so a path failure costs no OCR work. A null
        /// result from either converter is also reported as cUNABLEGENPATH. On success, the bytes
        /// are written and the file is added to saOutFilesList with its size.
        /// </summary>
        private RC OCRImageToFile(ITaskProc.OCR_DataExchange dataExchange)
        {
            LogMethodEntry();

            string outFile = GetOutFilePath(dataExchange);
            if (outFile == null)
            {
                return RC.cUNABLEGENPATH;
            }

            byte[] toSave = null;


            var saveSettingType = dataExchange.SaveSettings.GetType();
            if (saveSettingType == typeof(ITaskProc.CPDFSaveSettings))
            {
                toSave = Image2PDF(dataExchange);
            }
            else if (saveSettingType == typeof(ITaskProc.CTEXTSaveSettings))
            {
                toSave = Image2TXT(dataExchange);
            }
            else
            {
                return RC.cUNSUPPORTEDTYPE;
            }
            if (toSave == null)
            {
                return RC.cUNABLEGENPATH;
            }
            File.WriteAllBytes(outFile, toSave);
            dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(
                outFile, FSExtensions.GetFileLength(outFile), DateTime.MinValue, dataExchange.mw.Clone(), 0, DateTime.MinValue));

            return RC.cSUCCESS;
        }

        /// <summary>
        /// Follows the same sequence as OCRImageToFile, but uses the PDF converters.
        /// </summary>
        private RC OCRPDFToFile(ITaskProc.OCR_DataExchange dataExchange)
        {
            LogMethodEntry();

            string outFile = GetOutFilePath(dataExchange);
            if (outFile == null)
            {
                return RC.cUNABLEGENPATH;
            }

            byte[] toSave = null;

            var saveSettingType = dataExchange.SaveSettings.GetType();
            if (saveSettingType == typeof(ITaskProc.CPDFSaveSettings))
            {
                toSave = PDF2PDF(dataExchange);
            }
            else if (saveSettingType == typeof(ITaskProc.CTEXTSaveSettings))
            {
                toSave = PDF2TXT(dataExchange);
            }
            else
            {
                return RC.cUNSUPPORTEDTYPE;
            }
            if (toSave == null)
            {
                return RC.cUNABLEGENPATH;
            }
            File.WriteAllBytes(outFile, toSave);
            dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(
                outFile, FSExtensions.GetFileLength(outFile), DateTime.MinValue, dataExchange.mw.Clone(), 0, DateTime.MinValue));

            return RC.cSUCCESS;
        }

        /// <summary>
        /// Denoises every image object on the page and stops at the first non-success, returning
        /// that code. A null page gives cUNABLEGENPATH.
        /// </summary>
        private RC DenoisePage(PdfPage pg)
        {
            if (pg == null) return RC.cUNABLEGENPATH;

            foreach (PdfPageObject po in pg.PageObjects)
            {
                PdfImageObject imgObj = po as PdfImageObject;

                if (imgObj != null)
                {
                    RC retVal = DenoisePixmapInplace(imgObj);

                    if (retVal != RC.cSUCCESS) return retVal;
                }
            }
            return RC.cSUCCESS;
        }

        /// <summary>
        /// Picks a CorePixmap pixel layout for the bitmap's format. Mask and invalid formats return
        /// success untouched. Paletted and CMYK formats are converted to an FXDIB_Rgb copy, and
        /// FXDIB_Argb to FXDIB_Rgb32. After filtering, the original or converted bitmap is set back
        /// on the image object. A format that matches no case returns cOPERATIONNOTSUPPORTED.
        /// </summary>
        private RC DenoisePixmapInplace(PdfImageObject imgObj)
        {
            PdfBitmap pdfBmp = imgObj.Bitmap;
            PdfBitmap pdfBmpExt = null;
            RC rc = RC.cFAIL;
            try
            {
                CorePixmap bmp = null;
                switch (pdfBmp.Format)
                {
                    case BitmapFormats.FXDIB_Invalid:
                    case BitmapFormats.FXDIB_1bppMask:
                    case BitmapFormats.FXDIB_8bppMask:
                        {
                            // no need to denoise
                            return RC.cSUCCESS;
                        }
                    case BitmapFormats.FXDIB_1bppRgb:
                    case BitmapFormats.FXDIB_8bppRgb:
                    case BitmapFormats.FXDIB_1bppCmyk:
                    case BitmapFormats.FXDIB_8bppCmyk:
                    case BitmapFormats.FXDIB_Cmyk:
                    case BitmapFormats.FXDIB_8bppCmyka:
                    case BitmapFormats.FXDIB_Cmyka:
                        {
                            pdfBmpExt = pdfBmp.Convert(BitmapFormats.FXDIB_Rgb);
                            bmp = new CorePixmap(pdfBmpExt.Buffer, PixelType.Bpp32BGR, pdfBmpExt.Width, pdfBmpExt.Height, pdfBmpExt.Stride, null);
                            break;
                        }
                    case BitmapFormats.FXDIB_Rgb:
                        {
                            bmp = new CorePixmap(pdfBmp.Buffer, PixelType.Bpp32BGR, pdfBmp.Width, pdfBmp.Height, pdfBmp.Stride, null);
                            break;
                        }
                    case BitmapFormats.FXDIB_Rgb32:
                    case BitmapFormats.FXDIB_Rgba:
                        {
                            bmp = new CorePixmap(pdfBmp.Buffer, PixelType.Bpp32BGR | PixelType.PmaAlphaType, pdfBmp.Width, pdfBmp.Height, pdfBmp.Stride, null);
                            break;
                        }
                    case BitmapFormats.FXDIB_Argb:
                        {
                            pdfBmpExt = pdfBmp.Convert(BitmapFormats.FXDIB_Rgb32);
                            bmp = new CorePixmap(pdfBmpExt.Buffer, PixelType.Bpp32BGR | PixelType.PmaAlphaType, pdfBmpExt.Width, pdfBmpExt.Height, pdfBmpExt.Stride, null);
                            break;
                        }
                }
                if (bmp == null)
                {
                    WarningLog(String.Format("Can't convert from {0} to RGB24/RGBA32", pdfBmp.Format));
                    return RC.cOPERATIONNOTSUPPORTED;
                }
                Filters oFilters = new Filters();
                rc = oFilters.NoiseReduction(bmp, Filters.NoiseReductionType.MedianPlusRelativeGamma);
                if (rc != RC.cSUCCESS)
                {
                    ErrorLog("MedianPlusGamma failed");
                    return rc;
                }
                // pdfBmpExt is non-null only when a conversion was made, and then it holds the
                // filtered pixels.
                PdfBitmap toEmbededBmp = pdfBmpExt == null ? pdfBmp : pdfBmpExt;
                imgObj.SetBitmap(toEmbededBmp);

                return RC.cSUCCESS;
            }
            catch (Exception ex)
            {
                LogException(ex);
                rc = RC.cEXCEPTION;
            }
            finally
            {
                if (pdfBmpExt != null)
                    pdfBmpExt.Dispose();
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
            }
            return rc;
        }

        /// <summary>
        /// A page counts as valid when its object list can be read and is not null. Any exception
        /// while reading it means invalid.
        /// </summary>
        private bool ValidatePage(PdfPage pg)
        {
            if (pg == null)
            {
                return false;
            }
            try
            {
                if (pg.PageObjects != null)
                {
                    return true;
                }
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// First, it scans the listed pages: unreadable ones go into corruptedPageList as 0-based
        /// indexes. Pages with at least one non-text object go into pagesList2OCR as 1-based
        /// numbers; pages holding only text, or nothing, are skipped. Second, each run of pages is
        /// rendered with its existing text hidden and OCRed on tasks. The results are appended to a
        /// new PDF saved at tempFile.
        /// </summary>
        private RC PDF2OCR(string srcFile, string tempFile, ref List<CTempPageFilesCeeper> pagesList2OCR, ITaskProc.OCR_DataExchange dataExchange, List<int> corruptedPageList)
        {
            LogMethodEntry();
            RC rc = RC.cFAIL;
            ITaskProc.CSaveSettings ss = (ITaskProc.CSaveSettings)dataExchange.SaveSettings;
            SaveFlags sf = GetSaveFlags(ss);
            string sTessDataDir = TesseractDataDir(dataExchange);
            try
            {
                pagesList2OCR = new List<CTempPageFilesCeeper>();
                var srcDoc = OpenFile(srcFile, dataExchange.saPassword);
                InfoLog("PDFFile opened");
                List<int> pagesList = Common.GetPagesListFromRanges(
                    srcDoc.Pages.Count(),
                    ss.sPageRange,
                    ss.bReverseOrder,
                    ss.nPageRangeSelection,
                    1, (bool)loadingSettings.GetValue("SkipRepeatedPages"));
                if (pagesList == null)
                {
                    return RC.cINVALIDPARAMETER;
                }
                if (!CHelperCallbackBase.StartGrainCallback(m_Callback, m_cbData, pagesList.Count))
                {
                    return RC.cUSERCANCELED;
                }
                foreach (int pageNum in pagesList)
                {
                    // On every hundredth page number, it adds 99 to the current grain's count and
                    // then makes a page callback for one more.
                    if (Common.DivRemainder(pageNum, m_nFastFuncCbStep) == 0)
                    {
                        m_cbData.grains[m_cbData.nActualGrain].nActual += 99;
                        if (!CHelperCallbackBase.StartPageCallback(m_Callback, m_cbData, 1))
                        {
                            return RC.cUSERCANCELED;
                        }
                    }
                    using (PdfPage pg = srcDoc.Pages[pageNum - 1])
                    {
                        if (!ValidatePage(pg))
                        {
                            // Stored 0-based, the form RemoveCorruptedPages expects.
                            corruptedPageList.Add(pageNum - 1);
                            ErrorLog("Corrupted page with pgNo = " + pageNum);
                            continue;
                        }
                        // One non-text object is enough; the break stops the page from being added
                        // twice.
                        foreach (PdfPageObject pgObj in pg.PageObjects)
                        {
                            if (PageObjectTypes.Text != pgObj.ObjectType)
                            {
                                pagesList2OCR.Add(new CTempPageFilesCeeper(pageNum, 0, null));
                                break;
                            }
                        }
                    }
                }
                var pagesListRange = GetListOfPageranges(pagesList2OCR);
                InfoLog(string.Format("PageRanges count: {0}", pagesListRange.Count));
                // Twice the count of pages to OCR: one step when a page is queued, one when its
                // result is collected.
                if (!CHelperCallbackBase.StartGrainCallback(m_Callback, m_cbData, 2 * pagesList2OCR.Count))
                {
                    return RC.cUSERCANCELED;
                }
                using (var ocredDoc = PdfDocument.CreateNew())
                {
                    foreach (var pageRange in pagesListRange)
                    {
                        var ocredPagesInRange = new List<CTempPageFilesCeeper>();
                        var pagesPDFCastTaskList = new List<Task<CTempPageFilesCeeper>>();
                        for (int i = pageRange.Item1; i <= pageRange.Item2; i++)
                        {
                            using (PdfPage pg = srcDoc.Pages[i])
                            {
                                bool bObjectFound = false;
                                for (int j = pg.PageObjects.Count - 1; j >= 0; j--)
                                {
                                    if (PageObjectTypes.Text == pg.PageObjects[j].ObjectType)
                                    {
                                        var txtO = (PdfTextObject)pg.PageObjects[j];
                                      
                                        // Existing text is made transparent in the in-memory
                                        // source, so it is not rendered and not recognised a
                                        // second time. PDF2PDF reopens the file from disk, so this
                                        // change never reaches the output.
                                        txtO.FillColor = FS_COLOR.Transparent;
                                        bObjectFound = true;
                                    }
                                }
                                // Content must be regenerated for the new fill colour to show in
                                // the render. A failure here is returned as cUSERCANCELED.
                                if (bObjectFound && !Pdfium.FPDFPage_GenerateContentEx(pg.Handle, IntPtr.Zero, null, IntPtr.Zero))
                                {
                                    return RC.cUSERCANCELED;
                                }

                                int w = (int)Common.PDF2Pixels((decimal)pg.Width, m_nOCRResolution);
                                int h = (int)Common.PDF2Pixels((decimal)pg.Height, m_nOCRResolution);

                                // Caps each rendered side at 24575.25 pixels by lowering the
                                // resolution. Example: if the height at m_nOCRResolution would be
                                // 49151 pixels, yRatio is about 2.0, newRes is half the
                                // resolution, and both sides are recomputed at newRes.
                                double maxDimension = 24575.25;

                                double xRatio = w > maxDimension ? (double)w / maxDimension : 1;
                                double yRatio = h > maxDimension ? (double)h / maxDimension : 1;

                                double newRes = (double)m_nOCRResolution / Math.Max(xRatio, yRatio);

                                w = (int)Common.PDF2Pixels((decimal)pg.Width, (decimal)newRes);
                                h = (int)Common.PDF2Pixels((decimal)pg.Height, (decimal)newRes);

                                int pgNoTmp = i;
                                // The bitmap is filled white before rendering so areas the page
                                // leaves empty are not transparent.
                                PdfBitmap pdfBmp = new PdfBitmap(w, h, true);
                                pdfBmp.FillRect(0, 0, w, h, FS_COLOR.White);
                                pg.Render(pdfBmp, 0, 0, w, h, PageRotate.Normal, RenderFlags.FPDF_LCD_TEXT);
                                ((System.Drawing.Bitmap)pdfBmp.Image).SetResolution(m_nOCRResolution, m_nOCRResolution);
                                // pdfBmp is declared inside the loop body, so each lambda captures
                                // its own bitmap. DoOCR disposes that bitmap and sets it to null.
                                pagesPDFCastTaskList.Add(Task.Run(() => DoOCR(ref pdfBmp, pgNoTmp, sTessDataDir, true, m_tesseractLanguages, dataExchange.removeNoise)));
                                // The break leaves this run's loop early; the check after the loop
                                // then returns cUSERCANCELED without waiting for queued tasks.
                                if (rc != RC.cUSERCANCELED && !CHelperCallbackBase.StartPageCallback(m_Callback, m_cbData, 1))
                                {
                                    rc = RC.cUSERCANCELED;
                                    break;
                                }
                            }
                        }
                        if (rc == RC.cUSERCANCELED)
                            return rc;

                        InfoLog($"Wait for OCRing page(s) [{pageRange.Item1}..{pageRange.Item2}]");
                        TraceLog(string.Format("listOfPH.Count: {0}", ocredPagesInRange.Count)); 
                        foreach (var task in pagesPDFCastTaskList)
                        {

                            switch (task.Status)
                            {
                                case TaskStatus.WaitingForActivation:
                                case TaskStatus.WaitingToRun:
                                case TaskStatus.Running:
                                case TaskStatus.WaitingForChildrenToComplete:
                                    task.Wait(500);
                                    break;
                                case TaskStatus.Canceled:
                                case TaskStatus.Faulted:
                                    // Tasks sit in page order within the run, so Item1 plus the
                                    // task's index plus 1 is the page's 1-based number. Example:
                                    // in run (4,6), the third task is page 7. Removing it keeps
                                    // pagesList2OCR one-to-one with the pages appended to
                                    // ocredDoc, which PDFplusOCR pairs by position.
                                    pagesList2OCR.RemoveAt(GetListPosByPageNo(pagesList2OCR, pageRange.Item1 + pagesPDFCastTaskList.IndexOf(task) + 1));
                                    continue;
                            }
                            ocredPagesInRange.Add(task.Result);
                            if (rc != RC.cUSERCANCELED && !CHelperCallbackBase.StartPageCallback(m_Callback, m_cbData, 1))
                            {
                                rc = RC.cUSERCANCELED;
                                break;
                            }
                        }                        
                        InfoLog("OCRed");

                        foreach (var ocredPage in ocredPagesInRange)
                        {
                            if (ocredPage == null) continue;
                            // Results carry 0-based numbers, while pagesList2OCR holds 1-based
                            // ones, so 1 is added to find the entry that keeps the rotation.
                            int listPos = GetListPosByPageNo(pagesList2OCR, ocredPage.m_nPageNo + 1); // m_nPageNo - page numbering starts at 0
                            pagesList2OCR[listPos].m_nRotationAngle = ocredPage.m_nRotationAngle;

                            using (var importedDoc = PdfDocument.Load(ocredPage.m_sTempFilePath))
                            {
                                // Appending at the end keeps the OCR document in the same order as
                                // pagesList2OCR.
                                ocredDoc.Pages.ImportPages(importedDoc, null, ocredDoc.Pages.Count);
                            }
                            File.Delete(ocredPage.m_sTempFilePath);
                        }
                        TraceLog("All pages in range added");
                    }
                    ocredDoc.Save(tempFile, sf);
                    TraceLog("newPDF is saved");
                }
                TraceLog("newPDF is closed");
                TraceLog("srcDoc is closed");
                if (rc != RC.cUSERCANCELED)
                {
                    rc = RC.cSUCCESS;
                }

            }
            catch (Exception ex)
            {
                rc = RC.cSYSERROR;
                LogException(ex);
            }

            return rc;
        }
        /// <summary>
        /// Linear search returning the first entry with that page number, or -1 when there is none.
        /// </summary>
        private int GetListPosByPageNo(List<CTempPageFilesCeeper> pagesList2OCR, int nPageNum)
        {
            for (int i = 0; i < pagesList2OCR.Count; i++)
            {
                if (pagesList2OCR[i].m_nPageNo == nPageNum)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Appends every OCR page after the source's own pages. Entry k of ocredPages pairs source
        /// page m_nPageNo - 1 with appended page srcDocPages + k. Each OCR text object is copied
        /// onto its source page, scaled, shifted by the crop-box origin and rotated. The appended
        /// pages are then deleted and the result is saved over sOCROutFile.
        /// </summary>
        private RC PDFplusOCR(PdfDocument srcDoc, string sOCROutFile, List<CTempPageFilesCeeper> ocredPages, SaveFlags sf)
        {
            LogMethodEntry();
            int srcDocPages = srcDoc.Pages.Count();
            using (var ocrDoc = OpenFile(sOCROutFile))
            {
                if (ocrDoc.Pages.Count() > 0)
                {
                    // Imports all pages ("1-N") to the end, so the OCR pages start at index
                    // srcDocPages.
                    srcDoc.Pages.ImportPages(ocrDoc, "1-" + ocrDoc.Pages.Count(), srcDoc.Pages.Count());
                }
            }

            if (!CHelperCallbackBase.StartGrainCallback(m_Callback, m_cbData, ocredPages.Count))
            {
                return RC.cUSERCANCELED;
            }
            for (int ocrDocPageNo = 0; ocrDocPageNo < ocredPages.Count(); ocrDocPageNo++)
            {
                using (PdfPage pgSrc = srcDoc.Pages[ocredPages[ocrDocPageNo].m_nPageNo - 1])
                {
                    int nRotationAngle = ocredPages[ocrDocPageNo].m_nRotationAngle;
                    using (PdfPage pgOcr = srcDoc.Pages[srcDocPages + ocrDocPageNo])
                    {
                        FS_MATRIX matrix = null;
                        // Example: an OCR page 1224 wide over a 612-wide source gives scaleX 2, so
                        // text at x = 600 lands at 300 plus the crop-box left edge.
                        float scaleX = pgOcr.Width / pgSrc.Width;
                        float scaleY = pgOcr.Height / pgSrc.Height;
                        float cropX = 0;
                        float cropY = 0;
                        // Rotates about the origin, then translates by the page size that matches
                        // the angle, so the rotated text lands back inside the page box.
                        if (pgSrc.Rotation != 0)
                        {
                            int nNormRotAngle = Common.AngleTo360(pgSrc.Rotation.Enum2RotAngle());
                            decimal dblRad = Common.Gradus2Radian(nNormRotAngle);
                            matrix = new FS_MATRIX(); // matrix for rotation
                            matrix.SetIdentity();
                            matrix.Rotate((float)dblRad, 0.0f, 0.0f);

                            switch (nNormRotAngle)
                            {
                                case 0:
                                    matrix.Translate(0, 0);
                                    break;
                                case 90:
                                    matrix.Translate(pgSrc.Height, 0);
                                    break;
                                case 180:
                                    matrix.Translate(pgSrc.Width, pgSrc.Height);
                                    break;
                                case 270:
                                    matrix.Translate(0, pgSrc.Width);
                                    break;
                            }
                        }
                        // The OCR image was turned before recognition, so this matrix turns the
                        // text back. For 90 and 270 the OCR page's width matches the source's
                        // height, so the scale factors are swapped; a 792 x 612 OCR page over a
                        // 612 x 792 source gives scaleX 792/792 = 1.
                        if (nRotationAngle != 0)
                        {
                            int nNormRotAngleOCRed = Common.AngleTo360(nRotationAngle);
                            decimal dblRadOCRed = Common.Gradus2Radian(nNormRotAngleOCRed);
                            matrix = new FS_MATRIX();
                            matrix.SetIdentity();
                            matrix.Rotate((float)dblRadOCRed, 0.0f, 0.0f);
                            switch (nNormRotAngleOCRed)
                            {
                                case 0:
                                    matrix.Translate(0, 0);
                                    break;
                                case 90:
                                    matrix.Translate(pgSrc.Width, 0);
                                    scaleX = pgOcr.Width / pgSrc.Height;
                                    scaleY = pgOcr.Height / pgSrc.Width;
                                    break;
                                case 180:
                                    matrix.Translate(pgSrc.Width, pgSrc.Height);
                                    break;
                                case 270:
                                    matrix.Translate(0, pgSrc.Height);
                                    scaleX = pgOcr.Width / pgSrc.Height;
                                    scaleY = pgOcr.Height / pgSrc.Width;
                                    break;
                            }
                        }
                        // If the crop box can't be read, both offsets stay 0.
                        try
                        {
                            cropX = pgSrc.CropBox.left;
                            cropY = pgSrc.CropBox.bottom;
                        }
                        catch { }
                  
                        foreach (PdfPageObject pgObjOcr in pgOcr.PageObjects)
                        {
                            if (PageObjectTypes.Text == pgObjOcr.ObjectType)
                            {
                                // The clone is added to the source page, so it survives when the
                                // imported OCR page is deleted later.
                                PdfTextObject textI = (PdfTextObject)pgObjOcr.Clone();
                                textI.FontSize = textI.FontSize / (scaleY);
                                textI.Location = new FS_POINTF(textI.Location.X / scaleX + cropX, textI.Location.Y / scaleY + cropY);
                                //coordinates correction;
                                if (matrix != null)
                                {
                                    textI.Transform(matrix);
                                }

                                switch (m_nEmbedNewTextMode)
                                {
                                    case EEmbedNewTextMode.eTextObject:
                                        {
                                            pgSrc.PageObjects.Add(textI);
                                            break;
                                        }
                                    case EEmbedNewTextMode.eAnnotation:
                                        {
                                            FS_RECTF fS_RECTF = new FS_RECTF
                                            {
                                                left = textI.BoundingBox.left,
                                                top = textI.BoundingBox.top,
                                                right = textI.BoundingBox.right,
                                                bottom = textI.BoundingBox.bottom
                                            };

                                            pgSrc.AddPdfPageObjectAnnotation(new List<PdfPageObject>() { null, textI }, fS_RECTF);
                                            break;
                                        }
                                }
                            }

                        }

                        switch (m_nEmbedNewTextMode)
                        {
                            case EEmbedNewTextMode.eTextObject:
                                {
                                    // Content regeneration writes the added text objects into the
                                    // page content. A failure is returned as cUSERCANCELED.
                                    if (!Pdfium.FPDFPage_GenerateContentEx(pgSrc.Handle, IntPtr.Zero, null, IntPtr.Zero))
                                    {
                                        return RC.cUSERCANCELED;
                                    }
                                    break;
                                }
                            case EEmbedNewTextMode.eAnnotation:
                                {
                                    break;
                                }
                        }

                    }
                    if (!CHelperCallbackBase.StartPageCallback(m_Callback, m_cbData, 1))
                    {
                        return RC.cUSERCANCELED;
                    }
                }
            }
            if (!CHelperCallbackBase.StartGrainCallback(m_Callback, m_cbData, ocredPages.Count))
            {
                return RC.cUSERCANCELED;
            }

            // Deleting from the highest index down keeps the remaining indexes valid. Example: 10
            // source pages and 3 OCR pages delete indexes 12, 11 and 10, leaving only the source
            // pages.
            for (int i = (srcDocPages + ocredPages.Count() - 1); i >= (srcDocPages); i--) // removing importe pages
            {
                if (Common.DivRemainder(i, m_nFastFuncCbStep) == 0)
                {
                    // Adds at most 99 to the grain's count on each reporting step.
                    m_cbData.grains[m_cbData.nActualGrain].nActual += Math.Min(99, ocredPages.Count - 1);
                    if (!CHelperCallbackBase.StartPageCallback(m_Callback, m_cbData, 1))
                    {
                        return RC.cUSERCANCELED;
                    }
                }

                srcDoc.Pages.DeleteAt(i);
            }

            // The OCR-only file is replaced by the merged document at the same path, which PDF2PDF
            // then reads.
            FSExtensions.DeleteFile(sOCROutFile);
            srcDoc.Save(sOCROutFile, sf);
            return RC.cSUCCESS;
        }

        /// <summary>
        /// Runs the full PDF-to-PDF conversion first, then writes each page's text through a
        /// StreamWriter, which encodes UTF-8 without a byte-order mark. The cancel check before
        /// each page returns null when the handler says stop.
        /// </summary>
        private byte[] PDF2TXT(ITaskProc.OCR_DataExchange dataExchange)
        {
            LogMethodEntry();
            byte[] toSave = PDF2PDF(dataExchange);
            if (toSave == null)
            {
                ErrorLog("PDF2PDF() returned NULL");
                return null;
            }
            try
            {
                using (MemoryStream mem = new MemoryStream())
                {
                    using (StreamWriter writer = new StreamWriter(mem))
                    {
                        using (var doc2TXT = PdfDocument.Load(toSave, new PdfForms(), null))
                        {
                            foreach (PdfPage page in doc2TXT.Pages)
                            {
                                if (!ImStillAliveCallback(m_Callback, m_cbData))
                                {
                                    ErrorLog("Canceled by user");
                                    return null;
                                }
                                writer.Write(PDFiumCommon.GetPageText(page));
                                page.Dispose();
                            }
                        }
                        // The writer buffers its output, so it must be flushed before the stream's
                        // bytes are taken.
                        writer.Flush();
                    }
                    mem.Position = 0;
                    return mem.ToArray();
                }
            }
            catch (Exception ex)
            {
                LogException(ex);
            }
            return null;
        }

        /// <summary>
        /// Corrupted indexes come from the source, and the merged file keeps every source page, so
        /// the two numberings match. Example: 5 pages with corrupted [1,3] keep pages 1, 3 and 5.
        /// The kept pages go to a new temp file, and the ref path is switched to it. An empty list
        /// leaves the file untouched.
        /// </summary>
        private bool RemoveCorruptedPages(ref string tempFileWithExt, List<int> corruptedPageList, ITaskProc.CPDFSaveSettings ss)
        {
            LogMethodEntry();
            if (!corruptedPageList.Any()) return true;
            WarningLog("Attempt to remove " + corruptedPageList.Count + " corrupted pages");
            SaveFlags sf = GetSaveFlags(ss);
            var doc = OpenFile(tempFileWithExt);
            List<int> validPageList = Common.GetPagesListFromRanges(doc.Pages.Count(), "all", false, ITaskProc.EPageRangeSelection.All, 1, false);
            corruptedPageList.Reverse();
            foreach (int cpn in corruptedPageList)
            {
                validPageList.Remove(cpn + 1);
            }
            using (PdfDocument newDoc = PdfDocument.CreateNew())
            {
                newDoc.Pages.ImportPages(doc, Common.ListToString(validPageList), 0);
                doc.Dispose();
                string newfile = System.IO.Path.Combine(m_helperFolder, System.IO.Path.GetRandomFileName()) + ".pdf";
                // A PDF version is passed only when the settings are PDF settings.
                if (ss != null)
                    newDoc.Save(newfile, sf, (int)ss.nPDFFileVersion);
                else
                    newDoc.Save(newfile, sf);
                tempFileWithExt = newfile;
            }
            InfoLog("Done");
            return true;
        }

        /// <summary>
        /// PDF2OCR writes the OCR-only PDF to a temp file. The source is opened again from disk,
        /// and PDFplusOCR merges into it, overwriting that temp file. Corrupted pages are then
        /// dropped, and the result is read into memory. The finally block deletes the file at its
        /// final path.
        /// </summary>
        private byte[] PDF2PDF(ITaskProc.OCR_DataExchange dataExchange)
        {
            LogMethodEntry();
            string tempFileWithExt = System.IO.Path.Combine(m_helperFolder, System.IO.Path.GetRandomFileName()) + ".pdf";
            List<CTempPageFilesCeeper> pagesList2OCR = null;
            List<int> corruptedPageList = new List<int>();
            try
            {
                RC rc = PDF2OCR(dataExchange.sFile, tempFileWithExt, ref pagesList2OCR, dataExchange, corruptedPageList);
                if (rc != RC.cSUCCESS)
                {
                    ErrorLog(rc.ToString());
                    return null;
                }
                // A fresh load, so the hidden-text edits made in PDF2OCR are not part of the
                // merged output.
                using (var doc = OpenFile(dataExchange.sFile, dataExchange.saPassword))
                {
                    rc = PDFplusOCR(doc, tempFileWithExt, pagesList2OCR, GetSaveFlags(dataExchange.SaveSettings));
                    if (rc != RC.cSUCCESS)
                    {
                        ErrorLog(rc.ToString());
                        return null;
                    }
                }
                if (!RemoveCorruptedPages(ref tempFileWithExt, corruptedPageList, dataExchange.SaveSettings as ITaskProc.CPDFSaveSettings))
                    return null;

                return File.ReadAllBytes(tempFileWithExt);
            }
            catch (Exception ex)
            {
                LogException(ex);
            }
            finally
            {
                if (File.Exists(tempFileWithExt))
                    File.Delete(tempFileWithExt);
            }
            return null;
        }

        /// <summary>
        /// Loading settings must be stored before processing, because the page-list builders read
        /// SkipRepeatedPages from them.
        /// </summary>
        public override RC OCRFile(ITaskProc.OCR_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            this.LogMethodEntry();
            this.loadingSettings = ls;
            return ProcessFile(dataExchange, b => this.OCRFileInternal((ITaskProc.OCR_DataExchange)b));
        }


        /// <summary>
        /// Only the OCR procedure is supported: PDF and the listed image types in, PDF or text out.
        /// Any other procedure gets cUNSUPPORTEDTYPE.
        /// </summary>
        public override RC FillHelperInfo(AppsInfo appInfo, ITaskProc.CHelperInfo dataExchange, ITaskProc.CLoadingSettings ls)
        {
            if (dataExchange.procedureID == ITaskProc.EProcID.OCR)
            {
                dataExchange.srcFilesList = new List<ITaskProc.EFileType>(6) { ITaskProc.EFileType.Pdf,
                    ITaskProc.EFileType.Png, ITaskProc.EFileType.Gif, ITaskProc.EFileType.Tiff,
                    ITaskProc.EFileType.Bmp, ITaskProc.EFileType.Jpeg};
                dataExchange.dstFilesList = new List<ITaskProc.EFileType>(2) { ITaskProc.EFileType.Pdf, ITaskProc.EFileType.Text};
                return RC.cSUCCESS;

            }
            return RC.cUNSUPPORTEDTYPE;
        }
    }
}

/*
 * Prints a list of documents as one print job driven by the System.Drawing.Printing page events,
 * loading each item through the Aspose PDF loaders. PrintFiles checks the copies count, builds
 * progress grains and expands each item by its collation mode. It then opens the first usable file
 * and hands QueryPageSettings and PrintPage to the printer-abilities Print call. QueryPageSettings
 * picks the current page from the pages list and configures paper, copies, duplex, tray and color.
 * PrintPage draws that page, advances the list position, can add a blank duplex page, and calls
 * OpenNextFile when a file is finished. After the job, per-item page counts and return codes are
 * summed by file path back into the caller's original list.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO;
using Aspose.Pdf;
using Aspose.Pdf.Annotations;
using Aspose.Pdf.Facades;
using Aspose.Pdf.Text;
using static CaldaZa.ITaskProc;
using Utils;
using ZXing;

namespace CaldaZa
{
    class AsposePDFHelperList : CPrintingBase
    {
        #region Private members
        /// <summary>
        /// Applies the PDF license, logging to the helper's log file; PrintFiles calls it before
        /// any document is loaded.
        /// </summary>
        private void SetLicense()
        {
            LogMethodEntry();
            AsposeLicenses.SetPDFLicense(m_logFilepath);
        }

        /// <summary>
        /// Counts finished items, including items that end through the blank-page path or an
        /// exception; PrintFiles resets it to zero.
        /// </summary>
        public int m_PRN_nProcessedFilesCounter;

        /// <summary>
        /// Cleared before each open attempt and passed by reference to OpenEncriptedPDF, so a value
        /// from the previous file does not carry over.
        /// </summary>
        private string m_sSrcPwdValue;

        // Current actual file to print
        private string m_PRN_sActualFileName;

        // Current actual file position in list
        private int m_PRN_sActualFilePositionInList;


        // Current document
        private CAsposePDFDOCHolder m_PRN_pdfDoc;

        // Current Page to print
        dynamic m_PRN_pdfPage;

        /// <summary>
        /// Shares state between the event handlers: job and item print settings, the pages list,
        /// the current list position and the processed-page counter.
        /// </summary>
        private CMyPrintHelper m_ph = new CMyPrintHelper();

        /// <summary>
        /// The expanded list set by PrintFiles. OpenNextFile bounds its loop by its parameter but
        /// indexes this field; both refer to this same list in every call made here.
        /// </summary>
        private List<CListItemData> m_itemsList;
        /// <summary>
        /// Kept with m_mw so PrintPage can reopen the next file with the same passwords and macros.
        /// </summary>
        private HashSet<string> m_saPasswords;

        private MacrosWrapper m_mw;

        /// <summary>
        /// When true, a blank page follows any file that leaves an odd processed-page count in
        /// duplex; when false, a blank page is added only if the next item has
        /// bStartPrintingOnFrontSide set.
        /// </summary>
        private bool m_bPrintExtraEmptyEvenPageInDuplex;
        /// <summary>
        /// Set by PrintPage when a blank page is due. The next QueryPageSettings returns early, and
        /// the next PrintPage clears it and moves on to the next file.
        /// </summary>
        private bool m_bPrintExtraEmptyPage;

        /// <summary>
        /// Created after each successful open and disposed in CloseDoc, so its lifetime follows the
        /// open document.
        /// </summary>
        CHelperCallbackBase.CDocumentCallbackHolder m_cbHolder;

        /// <summary>
        /// This flag should be set in true by OpenNextFile(), and should be checked in QueryPageSettings() to refill page settings.
        /// </summary>
        private bool m_bNextFileOpened;

        /// <summary>
        /// Used only for ByPages collation: counts copies of the current page already printed, and
        /// is reset when the list position advances.
        /// </summary>
        private int m_PRN_nProcessedPageCopiesCounter;
        #endregion Private members


        #region Constructor/Destructor
        /// <summary>
        /// Initialises the base helper, takes the progress callback from the global settings and
        /// gives m_ph the same printer abilities.
        /// </summary>
        public AsposePDFHelperList(string helperFolder, CGlobalSettings gs, CPrintersAbilities pa)
        {
            InitHelperBase(this.GetType().Name, helperFolder, gs, pa);
            m_Callback = gs.Callback;
            m_ph.m_PrintersAbilities = pa;
        }

        /// <summary>
        /// Closes the current document and releases the callback holder.
        /// </summary>
        public override void Dispose()
        {
            CloseDoc(ref m_PRN_pdfDoc);
        }
        #endregion Constructor/Destructor


        #region Private methods
        /// <summary>
        /// Closes the holder and nulls the caller's reference, then disposes the callback holder as
        /// well; this makes it safe to call repeatedly.
        /// </summary>
        private void CloseDoc(ref CAsposePDFDOCHolder pdfDoc)
        {
            if (pdfDoc != null)
                pdfDoc.Close();

            pdfDoc = null;

            if (m_cbHolder != null)
                m_cbHolder.Dispose();

            m_cbHolder = null;
        }

        /// <summary>
        /// Throttles progress reports. With no callback it returns true. Otherwise only calls where
        /// current divides by 300 (0, 300, 600…) send an Alive stage and return the handler's
        /// result; current = 450 returns true without reporting.
        /// </summary>
        public bool GenerateContentCallback(IntPtr userData, int current, int total)
        {
                if (m_Callback == null)
                        return true;

                if (Common.DivRemainder(current, 300) != 0)
                        return true;

                m_cbData.ps = CDataCallback.EProcStage.Alive;

                return CHelperCallbackBase.CallbackHandler(m_Callback, m_cbData);
        }
        #endregion Private methods


        #region Public methods
        /// <summary>
        /// Scans items from the current position and stops at the first one that opens and yields a
        /// pages list. It prepares that file's settings, collage, macros and per-page data, starts
        /// a progress grain and returns Ok. Exceptions return UnknownError.
        /// </summary>
        public RC OpenNextFile(List<CListItemData> itemsList, HashSet<string> saPasswords, MacrosWrapper mw)
        {
            LogMethodEntryNL();

            // Returned unchanged if the position is already past the end of the list; PrintPage
            // then sets HasMorePages to false.
            RC ret = RC.FileOpenUnableOpen;
            // Each newly opened file starts printing from the first entry of its pages list.
            m_ph.m_PRN_nActualPagesListPos = 0;

            // Job-level printer name, copies and collation are captured here so they survive
            // replacing m_PrintSettings with the item's settings below.
            String sPrinterName = m_ph.m_PrintSettings.sPrinterName;
            Int32 nCopies = m_ph.m_PrintSettings.nCopies;
            ECollationMode nCollate = m_ph.m_PrintSettings.nCollate;

            try
            {
                for(int i = m_PRN_sActualFilePositionInList; i <= itemsList.Count - 1; i++)
                {
                    CloseDoc(ref m_PRN_pdfDoc);
                    // The item's printed-page count restarts on every attempt, including attempts
                    // that later fail.
                    m_itemsList[i].nPrintedPages = 0;

                    TraceLog("File: '" + m_itemsList[i].sFilePath.ShortenPathUsingMacros() + "'");

                    var pdfDoc = m_PRN_pdfDoc;
                    m_sSrcPwdValue = null;
                    ret = AsposePDFFileLoaders.OpenEncriptedPDF(
                        m_itemsList[i].sFilePath, loadingSettings, saPasswords,
                        ref pdfDoc,
                        mw, ref m_sSrcPwdValue, m_logFilepath, m_helperFolder);
                    m_PRN_pdfDoc = pdfDoc;
                    if(ret == RC.Ok)
                    {
                        m_cbHolder = new CHelperCallbackBase.CDocumentCallbackHolder(m_Callback, m_cbData);

                        m_ph.m_PRN_nTotalPageNum = m_PRN_pdfDoc.m_PdfDoc.Pages.Count;
                        // Builds the page numbers to print from the item's range, reverse-order
                        // and selection settings and the SkipRepeatedPages option. A null result
                        // skips the item without starting a grain, leaving ret as Ok.
                        m_ph.m_PRNpagesList = Common.GetPagesListFromRanges(m_PRN_pdfDoc.m_PdfDoc.Pages.Count, m_itemsList[i].PrintSettings.sPageRange, m_itemsList[i].PrintSettings.nReverseOrder != 0, m_itemsList[i].PrintSettings.nPageRangeSelection, 1, (bool)loadingSettings.GetValue("SkipRepeatedPages"), false, EBookletBinding.Left, Duplex.Simplex, 0);
                        if(m_ph.m_PRNpagesList == null)
                        {
                            continue;
                        }

                        // The position moves only on success, so PrintPage always indexes the item
                        // whose document is open.
                        m_PRN_sActualFilePositionInList = i;
                        m_PRN_sActualFileName = m_itemsList[m_PRN_sActualFilePositionInList].sFilePath;

                        // The SrcFilepath macro defaults to the real path, but the item's own
                        // macros can override it.
                        mw.srcFilepath = m_PRN_sActualFileName;
                        var fileMacros = m_itemsList[i].fileMacros;
                        if(fileMacros != null)
                            if(fileMacros.ContainsKey("SrcFilepath") == true)
                                mw.srcFilepath = fileMacros["SrcFilepath"];

                        // Copies the item's settings and overrides printer, copies and collation
                        // with the job-level values captured above.
                        m_ph.m_PrintSettings = new CPrintSettings(m_itemsList[i].PrintSettings)
                        {
                            sPrinterName = sPrinterName,
                            nCopies = nCopies,
                            nCollate = nCollate
                        };
                        // Костыль 
                        CAsposePDFDOCHolder newDoc = null;
                        // May replace the document with a collage and rewrite the pages list by
                        // reference; the rasterisation resolution comes from the loading settings.
                        AsposeCommon.DocumentToCollage(m_PRN_pdfDoc, m_ph.m_PrintSettings, mw, m_logFilepath, (bool)loadingSettings.GetValue("SkipRepeatedPages"),
                            ref newDoc, ref m_ph.m_PRNpagesList, m_ph.m_PrintersAbilities,
                            m_ph.m_sSrcFilePath, m_ph.m_sOutFileExt, m_ph.m_Callback, m_ph.m_cbData,
                            (int)loadingSettings.GetValue("PDF_DocumentToCollageRasterisationResolution"));
                        // When a collage document was produced, the original holder is closed and
                        // the collage becomes the current document.
                        if (newDoc != null)
                        {
                            var tmpDoc = m_PRN_pdfDoc;
                            tmpDoc.Close();
                            m_PRN_pdfDoc = tmpDoc;
                            m_PRN_pdfDoc = newDoc;
                        }

                        mw.FillMacrosFromDict(m_itemsList[i].fileMacros);
                        // The per-page tray, color-mode and alignment data are sized by the total
                        // page count of the file, not by the pages list.
                        m_ph.FillCustomTrayIDForPages(m_ph.m_PRN_nTotalPageNum, (bool)loadingSettings.GetValue("SkipRepeatedPages"));
                        m_ph.FillCustomColorModeForPages(m_ph.m_PRN_nTotalPageNum, (bool)loadingSettings.GetValue("SkipRepeatedPages"));
                        m_ph.FillCustomAlignForPages(m_ph.m_PRN_nTotalPageNum, (bool)loadingSettings.GetValue("SkipRepeatedPages"));
                        // Stored for the IsPageColor checks in QueryPageSettings.
                        m_PRN_minColorPixelsQtyPercentThreshold = m_ph.m_PrintSettings.minColorPixelsQtyPercentThreshold;
                        m_PRN_minColorChannelsDifferencePercentThreshold = m_ph.m_PrintSettings.minColorChannelsDifferencePercentThreshold;

                        // Starts a grain sized by the pages to print. A false result means the
                        // callback asked to stop, so the method returns FileOpenBreakedByUser.
                        if (!CHelperCallbackBase.StartGrainCallback(m_Callback, m_cbData, m_ph.m_PRNpagesList.Count))
                        {
                            ret = RC.FileOpenBreakedByUser;
                            break;
                        }

                        // Tells QueryPageSettings to apply paper, copies, duplex and tray once,
                        // for this file's first page.
                        m_bNextFileOpened = true;

                        return ret;
                    }
                    else if(ret != RC.Ok)
                        m_itemsList[i].printRetcode = ret;

                    // A file that failed to open still starts an empty grain, so the callback can
                    // abort here as well.
                    if (!CHelperCallbackBase.StartGrainCallback(m_Callback, m_cbData, 0))
                    {
                            ret = RC.FileOpenBreakedByUser;
                            break;
                    }
                }
            }
            catch(Exception e)
            {
                LogException(e);
                return RC.UnknownError;
            }
            // Ret can only be Ok here when the last item tried produced no pages list, so that
            // case becomes PrintNoSuitablePages.
            if(ret == RC.Ok)
                if(m_ph.m_PRNpagesList == null)
                {
                    ret = RC.PrintNoSuitablePages;
                }

            return ret;
        }

        /// <summary>
        /// Runs before each page. A false page callback cancels the whole job. During a blank
        /// duplex page the previous settings are left in place.
        /// </summary>
        protected void QueryPageSettings(object sender, QueryPageSettingsEventArgs ev)
        {
            LogMethodEntry();
            if (!CHelperCallbackBase.StartPageCallback(m_Callback, m_cbData, 1))
            {
                    ev.Cancel = true;
                    return;
            }

            if(m_bPrintExtraEmptyPage == true)
                return;

            if(m_bNextFileOpened)
            {
                m_bNextFileOpened = false;

                // Опытным путём установлено, что раз для посл-сти страниц одного файла параметры printerSettings устанавливаются только при вызове 1-го колбэка QueryPageSettingsEventHandler, то логичнее их устанавливать там, где файл-то открывается, т.е. здесь.
                try
                {
                    int nPaperSizeID = m_ph.m_PrintSettings.nPaperSizeID;
                    // Only -1 or non-negative paper IDs are looked up; other negative values keep
                    // the current paper size.
                    if (nPaperSizeID == -1 || nPaperSizeID >= 0)
                    {
                        PaperSize ps = m_ph.m_PrintersAbilities.GetPageSize(m_ph.m_PrintSettings.sPrinterName, (EPaperSizeId)m_ph.m_PrintSettings.nPaperSizeID);
                        if (ps != null)
                        {
                            ev.PageSettings.PaperSize = ps;
                            InfoLog("ev.PageSettings.PaperSize = " + ps.ToString());
                        }
                    }

                    // Copies are narrowed to Int16, as PrinterSettings.Copies requires.
                    ev.PageSettings.PrinterSettings.Copies = (Int16)m_ph.m_PrintSettings.nCopies;
                    InfoLog("ev.PageSettings.PrinterSettings.Copies = " + m_ph.m_PrintSettings.nCopies);
                    InfoLog("ev.PageSettings.PrinterSettings.Collate = " + ev.PageSettings.PrinterSettings.Collate);

                    Duplex nDuplex = m_ph.m_PrintersAbilities.GetDuplex(m_ph.m_PrintSettings.sPrinterName, m_ph.m_PrintSettings.nDuplexMode);
                    // Default leaves the printer's own duplex setting in place.
                    if (nDuplex != Duplex.Default)
                    {
                        ev.PageSettings.PrinterSettings.Duplex = nDuplex;
                        InfoLog("ev.PageSettings.PrinterSettings.Duplex = " + nDuplex.ToString());
                    }

                    PaperSource ps2 = m_ph.m_PrintersAbilities.GetPaperSource(m_ph.m_PrintSettings.sPrinterName, (ESourceTrayId)m_ph.m_PrintSettings.nSourceTrayID);
                    if (ps2 != null)
                    {
                        ev.PageSettings.PaperSource = ps2;
                        InfoLog("ev.PageSettings.PaperSource = " + ps2.ToString());
                    }
                }
                catch (Exception e)
                {
                    // A failure here is only logged; printing goes on with whatever settings were
                    // already applied.
                    LogException(e);
                }
            }


            // The page number comes from the pages list at the current position, and that page is
            // loaded from the document for PrintPage to draw.
            m_ph.m_PRN_nActualPageNum = m_ph.m_PRNpagesList[m_ph.m_PRN_nActualPagesListPos];
            m_PRN_pdfPage = m_PRN_pdfDoc.m_PdfDoc.Pages[m_ph.m_PRN_nActualPageNum];

            // Source page size is converted to points for the layout done later.
            m_ph.m_fSrcPageWidth = Common.PDF2Points(AsposeCommon.GetPageWidth(m_PRN_pdfPage));
            m_ph.m_fSrcPageHeight = Common.PDF2Points(AsposeCommon.GetPageHeight(m_PRN_pdfPage));

            // Pixels are checked for color only when the page's mode is AsInDocument, or the page
            // mode is Unknown and the job mode is AsInDocument; otherwise the page is treated as
            // monochrome.
            bool bIsPageColor = false;
            EPrinterColorMode paperColor = m_ph.GetPaperColor(m_ph.m_PRN_nActualPageNum, m_logFilepath);
            if (paperColor == EPrinterColorMode.AsInDocument)
            {
                bIsPageColor = AsposeCommon.IsPageColor(m_PRN_pdfPage, m_PRN_minColorPixelsQtyPercentThreshold, m_PRN_minColorChannelsDifferencePercentThreshold);
            }
            else if (paperColor == EPrinterColorMode.Unknown && m_ph.m_PrintSettings.nColorMode == EPrinterColorMode.AsInDocument)
            {
                bIsPageColor = AsposeCommon.IsPageColor(m_PRN_pdfPage, m_PRN_minColorPixelsQtyPercentThreshold, m_PRN_minColorChannelsDifferencePercentThreshold);
            }

            m_ph.InitPageSettings(ev.PageSettings, m_ph.m_PRN_nActualPageNum, m_logFilepath, bIsPageColor, m_ph.m_PrintSettings.bAllowCustomPaperSizeCreation);
        }

        // The PrintPage event is raised for each page to be printed.
        // This method prints a page and then checks if there are
        // more pages. If so, it sets the HasMorePages parameter to
        // true, otherwise it sets it to false. This causes the
        // PrintDocument object to stop or continue printing.
        protected void PrintPage(object sender, PrintPageEventArgs ev)
        {
            LogMethodEntry();
            // A blank page draws nothing but counts as a processed page, so the duplex parity
            // becomes even. The file is then treated as finished and the next one is opened.
            if(m_bPrintExtraEmptyPage)
            {
                m_bPrintExtraEmptyPage = false;
                m_PRN_nProcessedFilesCounter++;
                m_PRN_sActualFilePositionInList++;
                m_ph.m_PRN_nProcessedPagesCounter++;

                ev.HasMorePages = OpenNextFile(m_itemsList, m_saPasswords, m_mw) == RC.Ok;
                return;
            }

            try
            {
                // A failure from PrintPageCore is only logged; the page is still counted and the
                // item is marked Ok below.
                RC ret = AsposePDFHelper.PrintPageCore(ev, m_ph.m_PrintSettings, (Page)m_PRN_pdfPage, m_ph.m_PRN_nActualPageNum, m_PRN_sActualFileName, m_mw, m_ph, m_ph.m_PrintersAbilities, m_logFilepath, m_ph.m_PrintSettings.bIgnoreHardMargins, m_PRN_pdfDoc.m_PdfDoc.Pages.Count, m_Callback, m_cbData, m_helperFolder);
                if(ret != RC.Ok)
                    ErrorLog("AsposePDFHelper.PrintPageCore() failed. Ret = " + ret.ToString());

                m_ph.m_PRN_nProcessedPagesCounter++;

                // ByPages repeats each position nCopies times. With pages [1,2] and nCopies = 3,
                // the order is 1,1,1,2,2,2. The other modes advance once, because PrintFiles
                // already split their copies into separate items.
                switch (m_itemsList[m_PRN_sActualFilePositionInList].PrintSettings.nCollate)
                {
					case ECollationMode.ByPages:
                        m_PRN_nProcessedPageCopiesCounter++;

                        if (m_PRN_nProcessedPageCopiesCounter >= m_itemsList[m_PRN_sActualFilePositionInList].PrintSettings.nCopies)
                        {
                            m_ph.m_PRN_nActualPagesListPos++;
                            m_PRN_nProcessedPageCopiesCounter = 0;
                        }
                        break;

					case ECollationMode.AsInPrinter:
					case ECollationMode.ByDocuments:
                        m_ph.m_PRN_nActualPagesListPos++;
                        break;
                }

                // The page is released after drawing; QueryPageSettings loads the next one.
                m_PRN_pdfPage.Dispose();
                m_PRN_pdfPage = null;
                // Adds the job-level copies from m_ph, not the item's copies, for every page
                // drawn.
                m_itemsList[m_PRN_sActualFilePositionInList].nPrintedPages += m_ph.m_PrintSettings.nCopies;
                m_itemsList[m_PRN_sActualFilePositionInList].printRetcode = RC.Ok;
                TraceLog("PDFiumHelperList.PrintPage() retcode = " + m_itemsList[m_PRN_sActualFilePositionInList].printRetcode);

                if(m_ph.m_PRN_nActualPagesListPos < m_ph.m_PRNpagesList.Count)
                {
                    // Печать оставшихся страниц
                    ev.HasMorePages = true;
                    return;
                }

                // Parity uses the processed-page counter across all files. A 3-page file printed
                // first in duplex leaves the count at 3, so a blank page makes it 4 and the next
                // file starts on a new sheet.
                if(Common.DivRemainder(m_ph.m_PRN_nProcessedPagesCounter, 2) != 0 && ev.PageSettings.PrinterSettings.Duplex != Duplex.Simplex)
                {
                    if(m_bPrintExtraEmptyEvenPageInDuplex)
                    {
                        // В случае Duplex-режима печати, и не чётного к-ва страниц печатаем доп. пустую страницу
                        m_bPrintExtraEmptyPage = true;
                        ev.HasMorePages = true;
                        return;
                    }
                    else
                    {
                        // В случае Duplex-режима печати, и не чётного к-ва страниц печатаем доп. пустую страницу,
                        // в случае, если следующий в очереди на печать файл
                        // параметр printSettings.bStartPrintingOnFrontSide = 1
                        if(m_itemsList.Count > m_PRN_sActualFilePositionInList+1 && m_itemsList[m_PRN_sActualFilePositionInList+1].bStartPrintingOnFrontSide)
                        {
                            m_bPrintExtraEmptyPage = true;
                            ev.HasMorePages = true;
                            return;
                        }
                    }
                }

            }
            catch(Exception e)
            {
                // A thrown error marks the item PrintFileError, and the code falls through to move
                // on to the next file.
                m_itemsList[m_PRN_sActualFilePositionInList].printRetcode = RC.PrintFileError;
                ErrorLog("PDFiumHelperList::PrintPage() failed! Error message = " + e.Message);
            }

            // Moves to the next item; HasMorePages stays true only if another file opens
            // successfully.
            m_PRN_nProcessedFilesCounter++;
            m_PRN_sActualFilePositionInList++;

            ev.HasMorePages = OpenNextFile(m_itemsList, m_saPasswords, m_mw) == RC.Ok;
        }

        public override RC PrintFiles(ref PrintList_DataExchange dataExchange, CLoadingSettings ls)
        {
            LogMethodEntry();
            RC ret = RC.PrintNoFilesPassedToPrint;

            // The whole job is rejected when the common copies count is below 1.
            if(dataExchange.CommonPrintSettings.nCopies < 1)
            {
                ErrorLog("PrintFileInternal() failed: m_nCopiesToPrint = " + dataExchange.CommonPrintSettings);
                return RC.PrintParamsError;
            }

            // Stored for OpenNextFile, which reads SkipRepeatedPages and the collage resolution
            // from it.
            loadingSettings = ls;
            SetLicense();

            // Fresh callback data for each call, so grains from earlier jobs are not reused.
            m_cbData = new CDataCallback();

            // With PDF.LoadImageAsJPEG off, the progress weight is split evenly across files: each
            // of the nFilesCount+1 CombineList grains gets 1/nFilesCount. For example, 4 files
            // give 5 grains of 0.25 each. An empty list returns the no-files code here.
            if(!(bool)ls.GetValue("PDF.LoadImageAsJPEG"))
            {
                int nFilesCount = dataExchange.itemsList.Count;
                if(nFilesCount == 0)
                    return ret;
                decimal duration = (Decimal.One / nFilesCount);
                for(int i = 0; i <= nFilesCount; i++)
                {
                    m_cbData.grains.Add(
                        new CDataCallback.CGrain()
                        {
                            pid = EProcID.CombineList,
                            duration = duration
                        });
                }
            }
            else
            {
                // When images load as JPEG, a single CombineList grain carries the full weight.
                m_cbData.grains.Add(
                    new CDataCallback.CGrain()
                    {
                        pid = EProcID.CombineList,
                        duration = 1.0M
                    });
            }

            // Keeps the caller's list so it can be restored after the expanded list has been
            // printed.
            var itemsList = dataExchange.itemsList;

            // Если collationMode = ByDocuments или AsInPrinter, то разворачиваем одну запись на nCopies отдельных записей такого же формата с printSettings.nCopies = 1
            List<CListItemData> replacerList = new List<CListItemData>();
            // An item with nCopies = 3 and ByDocuments collation becomes three one-copy items
            // printed back to back. ByPages items are copied once. An item whose collation matches
            // none of the three cases is not added.
            foreach (var item in dataExchange.itemsList)
            {
                switch (item.PrintSettings.nCollate)
                {
                    case ECollationMode.AsInPrinter:
                    case ECollationMode.ByDocuments:
                        for (int i = 1, loopTo = item.PrintSettings.nCopies; i <= loopTo; i++)
                        {
                            var currItem = new CListItemData(item);
                            currItem.PrintSettings.nCopies = 1;
                            replacerList.Add(currItem);
                        }
                        break;
                    case ECollationMode.ByPages:
                        var newItem = new CListItemData(item);
                        replacerList.Add(newItem);  // Тут всё понятно. Такая запись будет печататься 1 раз, но от-но внутр. цикла является важным (между копиями печатается др. файл).
                        break;
                }
            }
            dataExchange.itemsList = replacerList;

            // Each expanded item gets either a 0.5 conversion and a 0.5 print grain when a collage
            // is configured, or a single print grain of 1.0.
            foreach(var item in dataExchange.itemsList)
            {
                if(Common.IsPagesCollageConfigured(item.PrintSettings))
                {
                    m_cbData.grains.Add(
                        new CDataCallback.CGrain()
                        {
                            pid = EProcID.ConvertFile,
                            duration = 0.5M
                        });
                    m_cbData.grains.Add(
                        new CDataCallback.CGrain()
                        {
                            pid = EProcID.Print,
                            duration = 0.5M
                        });
                }
                else
                {
                    m_cbData.grains.Add(
                        new CDataCallback.CGrain()
                        {
                            pid = EProcID.Print,
                            duration = 1.0M
                        });
                }
            }
            
            // Every piece of per-job state must be reset and stored before OpenNextFile runs,
            // because it reads the position, the list and the settings.
            m_ph.m_PrintSettings = new CPrintSettings(dataExchange.CommonPrintSettings);
            m_PRN_nProcessedFilesCounter = 0;
            m_ph.m_PRN_nProcessedPagesCounter = 0;
            dataExchange.nPrintedPages = 0;
            m_PRN_nProcessedPageCopiesCounter = 0;
            m_PRN_sActualFilePositionInList = 0;
            m_itemsList = dataExchange.itemsList;
            m_saPasswords = dataExchange.saPasswords;
            m_mw = dataExchange.mw;
            m_bPrintExtraEmptyEvenPageInDuplex = dataExchange.bPrintExtraEmptyEvenPageInDuplex;

            m_bPrintExtraEmptyPage = false;

            // The first file is opened before the job starts; if no file can be opened, the
            // printer is never called.
            ret = OpenNextFile(m_itemsList, m_saPasswords, m_mw);
            if(ret != RC.Ok)
                    return ret;

            QueryPageSettingsEventHandler _QueryPageSettings = new QueryPageSettingsEventHandler(QueryPageSettings);
            PrintPageEventHandler _PrintPage = new PrintPageEventHandler(PrintPage);

            // Runs the job; the two handlers are called page by page until HasMorePages is false
            // or the job is cancelled.
            ret = m_ph.m_PrintersAbilities.Print(m_ph.m_PrintSettings, dataExchange.sPrintJobName, _QueryPageSettings, _PrintPage);

            // Closes the last document left open by the final OpenNextFile call.
            CloseDoc(ref m_PRN_pdfDoc);

            Dictionary<String, Int32> printedFiles = new Dictionary<String, Int32>();
            Dictionary<string, RC> processedFiles = new Dictionary<string, RC>();
            if(m_ph.m_PRN_nProcessedPagesCounter > 0)
            {
                // Processed pages, blank pages included, times job copies: 5 processed pages with
                // 2 copies report 10.
                dataExchange.nPrintedPages = m_ph.m_PRN_nProcessedPagesCounter * m_ph.m_PrintSettings.nCopies;
                // Expanded items share file paths, so pages are summed per path; nPrintedFiles
                // counts distinct paths.
                foreach(CListItemData item in dataExchange.itemsList)
                {
                    if(item.nPrintedPages > 0)
                    {
                        if(printedFiles.ContainsKey(item.sFilePath))
                            printedFiles[item.sFilePath] += item.nPrintedPages;
                        else
                            printedFiles.Add(item.sFilePath, item.nPrintedPages);
                    }
                }
                dataExchange.nPrintedFiles = printedFiles.Count;
            }

            foreach(CListItemData item in dataExchange.itemsList)
            {
                // Only the first return code seen for each path is kept.
                if(!processedFiles.ContainsKey(item.sFilePath))
                    processedFiles.Add(item.sFilePath, item.printRetcode);
            }


            // Возвращаем изначальную (как поданную пользователем) коллекцию папок на обработку
            dataExchange.itemsList = itemsList;

            // The restored original items receive the summed page counts and first return codes by
            // matching path.
            foreach (CListItemData item in dataExchange.itemsList)
            {
                if (printedFiles.ContainsKey(item.sFilePath))
                    item.nPrintedPages = printedFiles[item.sFilePath];
                if (processedFiles.ContainsKey(item.sFilePath))
                    item.printRetcode = processedFiles[item.sFilePath];
            }

            return ret;
        }

        /// <summary>
        /// For the listed procedure IDs it reports which source file types this helper accepts; any
        /// other ID returns ProcedureUnsupported.
        /// </summary>
        public override RC FillHelperInfo(AppsInfo appInfo, CHelperInfo dataExchange, CLoadingSettings ls)
        {
            switch (dataExchange.procedureID)
            {
				case EProcID.FillFormFields:
				case EProcID.ConvertFile:
				case EProcID.Print:
				case EProcID.PrintAsCollage:
				case EProcID.PrintList:
                    dataExchange.srcFilesList = new List<EFileType>(18)
                    {
                        EFileType.Pdf,
                        EFileType.Html,
                        EFileType.Xps,
                        EFileType.Epub,
                        EFileType.Md,
                        EFileType.DjVu,
                        EFileType.Ofd,
                        EFileType.Md,
                        EFileType.Mht,
                        EFileType.Ofd,
                        EFileType.Pcl,
                        EFileType.Ps,
                        EFileType.Rtf,
                        EFileType.Svg,
                        EFileType.Text,
                        EFileType.Xml,
                        EFileType.Cdr,
                        EFileType.Cgm
                    };
                    break;
                default:
                    return RC.ProcedureUnsupported;
            }

            return RC.Ok;
        }
        #endregion Public methods
    }
}

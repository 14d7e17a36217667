/*
 * Prints a list of PDF and image files as one print job through System.Drawing.Printing, opening
 * and rendering each file with the Pdfium library. PrintFiles checks its input, builds progress
 * grains, expands items into per-copy entries according to collation, opens the first printable
 * file and hands QueryPageSettings and PrintPage to the printer-abilities Print call. The two
 * print events share state: the open document, the current page, the position in the item list and
 * the page-list cursor and counters in m_ph. When a file's pages run out, PrintPage calls
 * OpenNextFile, which skips files that fail to open or select no pages, and the job ends when no
 * further file opens. Afterwards, printed-page counts and return codes are folded back onto the
 * caller's original list by file path.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using static CaldaZa.ITaskProc;
using Patagames.Pdf.Enums;
using Patagames.Pdf.Net;
using Utils;

namespace CaldaZa
{
    internal class PDFiumHelperList : CPrintingBase
    {
        private bool m_bInitialized;
        /// <summary>
        /// Counts files finished during the job. PrintFiles resets it to zero, and PrintPage
        /// increments it after a file's last page or after a padding blank page.
        /// </summary>
        public int m_PRN_nProcessedFilesCounter;
        /// <summary>
        /// Passed by reference to PDFiumHelper.OpenEncriptedPDF for each file that is opened.
        /// </summary>
        private string m_sSrcPwdValue;

        /// <summary>
        /// Полный путь к файлу «as is».
        /// </summary>
        private string m_PRN_sActualFileName;

        /// <summary>
        /// Позиция печатаемого файла в списке.
        /// </summary>
        private int m_PRN_sActualFilePositionInList;
        /// <summary>
        /// The currently open document. Because it is dynamic, members such as Pages.Count bind at
        /// run time; it is set to null by CloseDoc and may be replaced by a collage document.
        /// </summary>
        private dynamic m_PRN_pdfiumDoc;
        /// <summary>
        /// The page being printed. QueryPageSettings fetches it from the open document, and
        /// PrintPage disposes it after rendering.
        /// </summary>
        private dynamic m_PRN_pdfiumPage;
        /// <summary>
        /// The expanded per-copy list built by PrintFiles, not the caller's original list; all
        /// positions and counters index into this list.
        /// </summary>
        private List<CListItemData> m_itemsList;
        private HashSet<string> m_saPasswords;
        private MacrosWrapper m_mw;
        /// <summary>
        /// When set, PrintPage pads a file that ends on an odd page count with a blank page under
        /// duplex.
        /// </summary>
        private bool m_bPrintExtraEmptyEvenPageInDuplex;
        /// <summary>
        /// Set by PrintPage to request a blank padding page. The next QueryPageSettings keeps the
        /// previous page's settings, and the next PrintPage draws nothing and moves on to the next
        /// file.
        /// </summary>
        private bool m_bPrintExtraEmptyPage;
        /// <summary>
        /// Created for each file that opens successfully and disposed in CloseDoc.
        /// </summary>
        private CHelperCallbackBase.CDocumentCallbackHolder m_cbHolder;

        /// <summary>
        /// Set once a file is fully prepared. QueryPageSettings applies paper size, copies, duplex
        /// and tray a single time per file, then clears the flag.
        /// </summary>
        private bool m_bNextFileOpened;
        /// <summary>
        /// Number of copies of the current page already printed in ByPages mode; it goes back to
        /// zero when the page cursor advances.
        /// </summary>
        private int m_PRN_nProcessedPageCopiesCounter;

        private void SetLicense()
        {
            LogMethodEntry();
            PDFiumCommon.SetLicense(m_logFilepath);
        }

        /// <summary>
        /// Holds the job's print settings, the page list of the current file, the page cursor and
        /// the processed-pages counter shared by both print events.
        /// </summary>
        private CMyPrintHelper m_ph = new CMyPrintHelper();

        public PDFiumHelperList(string helperFolder, CGlobalSettings gs, CPrintersAbilities pa)
        {
            InitHelperBase(GetType().Name, helperFolder, gs, pa);
            m_Callback = gs.Callback;
            m_ph.m_PrintersAbilities = pa;
        }

        /// <summary>
        /// Closes any document that is still open and then releases the Pdfium library.
        /// </summary>
        public override void Dispose()
        {
            CloseDoc(m_PRN_pdfiumDoc, m_logFilepath);
            PdfCommon.Release();
        }

        /// <summary>
        /// PDFiumHelper.CloseDoc clears only this by-value parameter through ref, so the field is
        /// set to null explicitly here. The callback holder tied to the document is disposed as
        /// well.
        /// </summary>
        private void CloseDoc(PdfDocument pdfiumDoc, string m_sLogFilePath)
        {
            PDFiumHelper.CloseDoc(ref pdfiumDoc, m_sLogFilePath);
            m_PRN_pdfiumDoc = null;
            m_cbHolder?.Dispose();
            m_cbHolder = null;
        }

        /// <summary>
        /// Progress callback used while content is generated. With no callback it just continues.
        /// It reports an Alive stage only when Common.DivRemainder(current, 300) is zero (for
        /// example at 0, 300 or 600) and returns whatever the handler returns.
        /// </summary>
        public bool GenerateContentCallback(IntPtr userData, int current, int total)
        {
            if (m_Callback == null) return true;

            if (Common.DivRemainder(current, 300) != 0) return true;

            m_cbData.ps = CDataCallback.EProcStage.Alive;
            return CHelperCallbackBase.CallbackHandler(m_Callback, m_cbData);
        }

        /// <summary>
        /// Scans m_itemsList forward from m_PRN_sActualFilePositionInList until a file opens with a
        /// non-empty page list, and returns Success if one does. The printer name, copies and
        /// collation are captured first because m_ph.m_PrintSettings is replaced by the item's
        /// settings below, and these three must carry over from the job.
        /// </summary>
        public RC OpenNextFile(List<CListItemData> itemsList, HashSet<string> saPasswords, MacrosWrapper mw)
        {
            LogMethodEntryNL();
            RC rc = RC.PDFiumHelper_OpenNextFileFailed;
            m_ph.m_PRN_nActualPagesListPos = 0;

            // Привязать к нулевому файлу настройки общего диалога печати
            string printerName = m_ph.m_PrintSettings.sPrinterName;
            var copiesToPrint = m_ph.m_PrintSettings.nCopies;
            ECollationMode collation = m_ph.m_PrintSettings.nCollate;
            try
            {
                for (int sActualFilePositionInList = m_PRN_sActualFilePositionInList; sActualFilePositionInList <= itemsList.Count - 1; sActualFilePositionInList++)
                {
                    // The previous file's document is closed before each attempt, so at most one
                    // source document is open at a time.
                    CloseDoc(m_PRN_pdfiumDoc, m_logFilepath);

                    m_itemsList[sActualFilePositionInList].nPrintedPages = 0;
                    TraceLog("File: '" + FSExtensions.ShortenPathUsingMacros(m_itemsList[sActualFilePositionInList].sFilePath) + "'");

                    // A typed local is needed because a dynamic field cannot be passed as a ref
                    // PdfDocument argument.
                    PdfDocument tmpDoc = m_PRN_pdfiumDoc;
                    rc = PDFiumHelper.OpenEncriptedPDF(
                        m_itemsList[sActualFilePositionInList].sFilePath,
                        loadingSettings,
                        saPasswords,
                        ref tmpDoc,
                        mw,
                        ref m_sSrcPwdValue,
                        m_logFilepath,
                        m_helperFolder,
                        GenerateContentCallback,
                        m_Callback,
                        m_cbData);
                    m_PRN_pdfiumDoc = tmpDoc;

                    if (rc == RC.Success)
                    {
                        m_cbHolder = new CHelperCallbackBase.CDocumentCallbackHolder(m_Callback, m_cbData);
                        // The source page count is recorded before a collage can replace the
                        // document. The per-page tray, colour and alignment fillers below use this
                        // count.
                        m_ph.m_PRN_nTotalPageNum = m_PRN_pdfiumDoc.Pages.Count;

                        // Переписать у всех файлов в списке значения этого диалога
                        m_ph.m_PRNpagesList = Common.GetPagesListFromRanges(
                            m_PRN_pdfiumDoc.Pages.Count,
                            m_itemsList[sActualFilePositionInList].PrintSettings.sPageRange,
                            m_itemsList[sActualFilePositionInList].PrintSettings.nReverseOrder != 0,
                            m_itemsList[sActualFilePositionInList].PrintSettings.nPageRangeSelection,
                            1,
                            (bool)loadingSettings.GetValue("SkipRepeatedPages"));
                        if (m_ph.m_PRNpagesList == null) continue;

                        // The position is committed only after a usable page list exists, so
                        // PrintPage indexes the right item.
                        m_PRN_sActualFilePositionInList = sActualFilePositionInList;
                        m_PRN_sActualFileName = m_itemsList[m_PRN_sActualFilePositionInList].sFilePath;
                        mw.srcFilepath = m_PRN_sActualFileName;
                        var fileMacros = m_itemsList[sActualFilePositionInList].fileMacros;
                        // A SrcFilepath entry in the item's macros overrides the real path for
                        // macro expansion.
                        if (fileMacros?.ContainsKey("SrcFilepath") == true)
                            mw.srcFilepath = fileMacros["SrcFilepath"];

                        // Т.к. в случае коллажа, печатать будет объект не из списка, установленные настройки диалога общей печати необходимо переписать
                        m_ph.m_PrintSettings = new CPrintSettings(m_itemsList[sActualFilePositionInList].PrintSettings)
                        {
                            sPrinterName = printerName,
                            nCopies = copiesToPrint,
                            nCollate = collation
                        };

                        PdfDocument tmpDoc2 = null;
                        // DocumentToCollage may build a new document in tmpDoc2 and rewrite the
                        // page list by ref. When it does, the source document is closed and
                        // replaced by the collage.
                        rc = PDFiumCommon.DocumentToCollage(m_PRN_pdfiumDoc, m_ph.m_PrintSettings, mw, m_logFilepath, (bool)loadingSettings.GetValue("SkipRepeatedPages"), ref tmpDoc2, ref m_ph.m_PRNpagesList,
                            m_ph.m_PrintersAbilities, m_ph.m_sSrcFilePath, m_ph.m_sOutFileExt, m_ph.m_Callback, m_ph.m_cbData, (int)loadingSettings.GetValue("PDF_DocumentToCollageRasterisationResolution"));
                        if (tmpDoc2 != null)
                        {
                            PdfDocument pdfiumDoc = m_PRN_pdfiumDoc;
                            PDFiumHelper.CloseDoc(ref pdfiumDoc, m_logFilepath);
                            m_PRN_pdfiumDoc = pdfiumDoc;

                            m_PRN_pdfiumDoc = tmpDoc2;
                        }

                        mw.FillMacrosFromDict(m_itemsList[sActualFilePositionInList].fileMacros);

                        m_ph.FillCustomTrayIDForPages(m_ph.m_PRN_nTotalPageNum, (bool)loadingSettings.GetValue("SkipRepeatedPages"));
                        m_ph.FillCustomColorModeForPages(m_ph.m_PRN_nTotalPageNum, (bool)loadingSettings.GetValue("SkipRepeatedPages"));
                        m_ph.FillCustomAlignForPages(m_ph.m_PRN_nTotalPageNum, (bool)loadingSettings.GetValue("SkipRepeatedPages"));

                        m_PRN_minColorPixelsQtyPercentThreshold = m_ph.m_PrintSettings.minColorPixelsQtyPercentThreshold;
                        m_PRN_minColorChannelsDifferencePercentThreshold = m_ph.m_PrintSettings.minColorChannelsDifferencePercentThreshold;

                        // Starts a progress grain sized to the page count. A false result stops
                        // the scan with a failure code, so printing ends.
                        if (!CHelperCallbackBase.StartGrainCallback(m_Callback, m_cbData, m_ph.m_PRNpagesList.Count))
                        {
                            rc = RC.PDFiumHelper_OpenNextFileFailedReleaseCacheHandlerFailed;
                            break;
                        }
                        m_bNextFileOpened = true;

                        return rc;
                    }

                    // Сохранить результат в список
                    if (rc != RC.Success)
                        m_itemsList[sActualFilePositionInList].printRetcode = rc;

                    if (!CHelperCallbackBase.StartGrainCallback(m_Callback, m_cbData, 0))
                    {
                        rc = RC.PDFiumHelper_OpenNextFileFailedReleaseCacheHandlerFailed;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                LogException(ex);
                // Any exception ends the scan with this code instead of trying later files.
                return RC.PDFiumHelper_ExceptionInUpdatingPrintPreview;
            }


            // rc is still Success here only when the last file tried opened but selected no pages.
            // That case, like every other non-Success result, tells PrintPage that there is no
            // next file.
            if (rc == RC.Success)
            {
                if (m_ph.m_PRNpagesList == null)
                    rc = RC.PDFiumHelper_AllFilesHaveBadPageRanges;
            }

            return rc;
        }

        /// <summary>
        /// Runs the whole job. It validates the input, prepares grains and the expanded list,
        /// prints through the printer-abilities object, and then writes the results back onto the
        /// caller's original items.
        /// </summary>
        public override RC PrintFiles(ref PrintList_DataExchange dataExchange, CLoadingSettings ls)
        {
            LogMethodEntry();
            if (dataExchange == null)
            {
                ErrorLog("dataExchange == null");
                return RC.InvalidArgument;
            }

            if (dataExchange.CommonPrintSettings == null)
            {
                ErrorLog("dataExchange.CommonPrintSettings == null");
                return RC.InvalidArgument;
            }

            if (dataExchange.itemsList == null)
            {
                ErrorLog("dataExchange.itemsList == null");
                return RC.InvalidArgument;
            }

            if (ls == null)
            {
                ErrorLog("ls == null");
                return RC.InvalidArgument;
            }

            RC rc = RC.Unknown;

            // A job-wide copy count below one is rejected before anything is opened.
            if (dataExchange.CommonPrintSettings.nCopies < 1)
            {
                ErrorLog("PrintFileInternal() failed: m_nCopiesToPrint = " + dataExchange.CommonPrintSettings.ToString());
                return RC.InvalidParameter;
            }

            InfoLog("Point 01");

            loadingSettings = ls;

            SetLicense();

            m_cbData = new CDataCallback();

            if ((bool)loadingSettings.GetValue("PDF.LoadImageAsJPEG"))
            {
                m_cbData.grains.Add(new CDataCallback.CGrain
                {
                    pid = EProcID.CombineList,
                    duration = 0.1m
                });
            }
            else
            {
                int listItemsCount = dataExchange.itemsList.Count;
                // One grain per list item is added, plus one extra because the loop runs up to and
                // including the item count. An empty list gets zero-length grains and is
                // rejected when the first file is opened.
                decimal grainDuration = listItemsCount > 0 ? 1m / (decimal)listItemsCount : 0m;
                // For example, with 4 items this adds 5 grains of 0.25 each.
                for (int i = 0; i <= listItemsCount; i++)
                {
                    m_cbData.grains.Add(new CDataCallback.CGrain
                    {
                        pid = EProcID.CombineList,
                        duration = grainDuration
                    });
                }
            }

            InfoLog("Point 02");
            // Keeps the caller's list so it can be restored after printing the expanded copy.
            List<CListItemData> bkpItemsList = dataExchange.itemsList;
            List<CListItemData> grpItemsList = new List<CListItemData>();
            // AsInPrinter and ByDocuments items become nCopies single-copy clones printed one
            // after another, so an item with 3 copies yields 3 entries. A ByPages item stays as
            // one entry, and PrintPage repeats each of its pages. Any other collation value adds
            // no entry.
            foreach (var i in dataExchange.itemsList)
            {
                switch (i.PrintSettings.nCollate)
                {
                    case ECollationMode.AsInPrinter:
                    case ECollationMode.ByDocuments:
                        for (int j = 1, count = i.PrintSettings.nCopies; j <= count; j++)
                        {
                            var sdFileInfo2 = new CListItemData(i);
                            sdFileInfo2.PrintSettings.nCopies = 1;
                            grpItemsList.Add(sdFileInfo2);
                        }
                        break;
                    case ECollationMode.ByPages:
                        var sdFileInfo = new CListItemData(i);
                        grpItemsList.Add(sdFileInfo);
                        break;
                }
            }
            InfoLog("Point 03");
            dataExchange.itemsList = grpItemsList;

            // Each expanded entry gets a print grain. Collage entries split it into convert and
            // print halves of 0.05 each.
            foreach (var i in dataExchange.itemsList)
            {
                if (Common.IsPagesCollageConfigured(i.PrintSettings))
                {
                    m_cbData.grains.Add(new CDataCallback.CGrain
                    {
                        pid = EProcID.ConvertFile,
                        duration = 0.05m
                    });
                    m_cbData.grains.Add(new CDataCallback.CGrain
                    {
                        pid = EProcID.Print,
                        duration = 0.05m
                    });
                }
                else
                {
                    m_cbData.grains.Add(new CDataCallback.CGrain
                    {
                        pid = EProcID.Print,
                        duration = 0.1m
                    });
                }
            }

            // Т.к. оригинал другой объект, то переделывать нижележащий код на разыменовывание нет необходимости
            m_ph.m_PrintSettings = new CPrintSettings(dataExchange.CommonPrintSettings);

            InfoLog("Point 04");

            // Counters and the list position are reset so that OpenNextFile starts at the first
            // expanded entry.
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

            InfoLog("Point 05");
            // If no file in the list can be opened, the job is never sent to the printer.
            rc = OpenNextFile(m_itemsList, m_saPasswords, m_mw);
            if (rc != RC.Success)
            {
                return rc;
            }

            QueryPageSettingsEventHandler queryPageSettingsHandler = QueryPageSettings;
            PrintPageEventHandler pageHandler = PrintPage;

            InfoLog("Point 06");
            // Print raises QueryPageSettings and PrintPage for each page until PrintPage sets
            // HasMorePages to false.
            rc = m_ph.m_PrintersAbilities.Print(m_ph.m_PrintSettings, dataExchange.sPrintJobName, queryPageSettingsHandler, pageHandler);

            CloseDoc(m_PRN_pdfiumDoc, m_logFilepath);
            Dictionary<string, int> resultsPrintedPages = new Dictionary<string, int>();
            Dictionary<string, RC> resultsPrintRetcodes = new Dictionary<string, RC>();

            // The total multiplies processed pages by the job copies; for example, 5 pages with 2
            // copies gives 10. Per-path sums merge clones, so 3 clones of a 4-page file printed
            // with one copy give 12.
            if (m_ph.m_PRN_nProcessedPagesCounter > 0)
            {
                dataExchange.nPrintedPages = m_ph.m_PRN_nProcessedPagesCounter * m_ph.m_PrintSettings.nCopies;
                foreach (var i in dataExchange.itemsList)
                {
                    if (i.nPrintedPages > 0)
                    {
                        if (resultsPrintedPages.ContainsKey(i.sFilePath))
                            resultsPrintedPages[i.sFilePath] += i.nPrintedPages;
                        else
                            resultsPrintedPages.Add(i.sFilePath, i.nPrintedPages);

                    }
                }
                // Counts distinct file paths that printed at least one page.
                dataExchange.nPrintedFiles = resultsPrintedPages.Count;
            }

            // Сохранить определенные для файлов коды завершения печати в bkpItemsList
            foreach (var i in dataExchange.itemsList)
            {
                // Only the first entry for each path contributes its return code, so the code of
                // the first clone of a file wins.
                if (!resultsPrintRetcodes.ContainsKey(i.sFilePath))
                    resultsPrintRetcodes.Add(i.sFilePath, i.printRetcode);
            }

            // Перед сохранением значений обратно в данные калбека, восстановить в списке исходные объекты,
            // что бы не возникало неясностей в коде снаружи
            dataExchange.itemsList = bkpItemsList;

            // Вернуть в список результаты
            foreach (var i in dataExchange.itemsList)
            {
                // Results are matched by path, so caller items that share a path receive the same
                // totals.
                if (resultsPrintedPages.ContainsKey(i.sFilePath))
                    i.nPrintedPages = resultsPrintedPages[i.sFilePath];
                if (resultsPrintRetcodes.ContainsKey(i.sFilePath))
                    i.printRetcode = resultsPrintRetcodes[i.sFilePath];
            }

            return rc;
        }

        /// <summary>
        /// Runs before each page. It stops the job when the page callback refuses, applies per-file
        /// printer settings once, and loads the next page from the list.
        /// </summary>
        protected void QueryPageSettings(object sender, QueryPageSettingsEventArgs ev)
        {
            LogMethodEntry();
            // Остановка печати
            if (!CHelperCallbackBase.StartPageCallback(m_Callback, m_cbData, 1))
            {
                ev.Cancel = true;
                return;
            }

            if (m_bPrintExtraEmptyPage) return; // В этом случае следует использовать настройки предыдущей страницы

            if (m_bNextFileOpened)
            {
                m_bNextFileOpened = false;

                try
                { // Не для всех драйверов работают эти настройки
                    int paperSizeID = m_ph.m_PrintSettings.nPaperSizeID;
                    // A paper size id of -1 or any non-negative id is looked up; other negative
                    // values leave the driver's paper size unchanged.
                    if (paperSizeID == -1 || paperSizeID >= 0)
                    {
                        PaperSize ps = m_ph.m_PrintersAbilities.GetPageSize(m_ph.m_PrintSettings.sPrinterName, (EPaperSizeId)m_ph.m_PrintSettings.nPaperSizeID);
                        if (ps != null)
                        {
                            ev.PageSettings.PaperSize = ps;
                            InfoLog("ev.PageSettings.PaperSize = " + ps.ToString());
                        }
                    }

                    // The job-wide copy count goes to the driver, narrowed to Int16.
                    ev.PageSettings.PrinterSettings.Copies = (Int16)m_ph.m_PrintSettings.nCopies;
                    InfoLog("ev.PageSettings.PrinterSettings.Copies = " + m_ph.m_PrintSettings.nCopies.ToString());
                    InfoLog("ev.PageSettings.PrinterSettings.Collate = " + ev.PageSettings.PrinterSettings.Collate.ToString());

                    // Может затираться настройка двусторонней печати
                    Duplex duplex = m_ph.m_PrintersAbilities.GetDuplex(m_ph.m_PrintSettings.sPrinterName, m_ph.m_PrintSettings.nDuplexMode);
                    // A value of -1 means no duplex mapping was found, so the driver's duplex
                    // setting is left as it is.
                    if ((int)duplex != -1)
                    {
                        ev.PageSettings.PrinterSettings.Duplex = duplex;
                        InfoLog("ev.PageSettings.PrinterSettings.Duplex = " + duplex.ToString());
                    }

                    PaperSource sourceTry = m_ph.m_PrintersAbilities.GetPaperSource(m_ph.m_PrintSettings.sPrinterName, (ESourceTrayId)m_ph.m_PrintSettings.nSourceTrayID);
                    if (sourceTry != null)
                    {
                        ev.PageSettings.PaperSource = sourceTry;
                        InfoLog("ev.PageSettings.PaperSource = " + sourceTry.ToString());
                    }
                }
                catch (Exception ex)
                {
                    LogException(ex);
                }
            }

            // Page-list entries are 1-based, so a list [3, 1] at cursor 0 loads page 3 from
            // Pages[2].
            m_ph.m_PRN_nActualPageNum = m_ph.m_PRNpagesList[m_ph.m_PRN_nActualPagesListPos];
            m_PRN_pdfiumPage = m_PRN_pdfiumDoc.Pages[m_ph.m_PRN_nActualPageNum - 1];
            m_ph.m_fSrcPageWidth = Common.PDF2Points(PDFiumCommon.GetPageWidth(m_PRN_pdfiumPage));
            m_ph.m_fSrcPageHeight = Common.PDF2Points(PDFiumCommon.GetPageHeight(m_PRN_pdfiumPage));
            bool bPageHasColors = false;
            // Colour is detected from the page content only when the page's own mode is
            // AsInDocument, or when it is Unknown and the job mode is AsInDocument. Otherwise the
            // page is treated as having no colour.
            EPrinterColorMode pageColor = m_ph.GetPaperColor(m_ph.m_PRN_nActualPageNum, m_logFilepath);
            if (pageColor == EPrinterColorMode.AsInDocument)
            {
                bPageHasColors = PDFiumHelper.IsPageColor(m_PRN_pdfiumPage, m_PRN_minColorPixelsQtyPercentThreshold, m_PRN_minColorChannelsDifferencePercentThreshold, (bool)loadingSettings.GetValue("PDF.DrawAnnotations"));
            }
            else if (pageColor == EPrinterColorMode.Unknown && m_ph.m_PrintSettings.nColorMode == EPrinterColorMode.AsInDocument)
            {
                bPageHasColors = PDFiumHelper.IsPageColor(m_PRN_pdfiumPage, m_PRN_minColorPixelsQtyPercentThreshold, m_PRN_minColorChannelsDifferencePercentThreshold, (bool)loadingSettings.GetValue("PDF.DrawAnnotations"));
            }

            // При печати страницы директно на принтер, то использование таких характеристики страницы как PaperKind,
            // не имеет значения, т.к. устанавливает их сам драйвер.
            // А PageBounds и MarginBounds особенно важны при использовании в ev.PageBounds.Graphics.Transform()
            m_ph.InitPageSettings(ev.PageSettings, m_ph.m_PRN_nActualPageNum, m_logFilepath, bPageHasColors, m_ph.m_PrintSettings.bAllowCustomPaperSizeCreation);
            return;
        }

        /// <summary>
        /// Renders one page and advances the page cursor. It decides whether more pages follow,
        /// including blank padding pages for duplex and the switch to the next file.
        /// </summary>
        protected void PrintPage(object sender, PrintPageEventArgs ev)
        {
            LogMethodEntry();
            // A padding page draws nothing but counts as a processed page, which makes the duplex
            // parity even, and then moves on to the next file.
            if (m_bPrintExtraEmptyPage)
            {
                m_bPrintExtraEmptyPage = false;
                m_PRN_nProcessedFilesCounter++;
                m_PRN_sActualFilePositionInList++;
                m_ph.m_PRN_nProcessedPagesCounter++;
                ev.HasMorePages = OpenNextFile(m_itemsList, m_saPasswords, m_mw) == RC.Success;
                return;
            }

            try
            {
                PDFiumHelper.PrintPageCore(ev, m_ph.m_PrintSettings, (PdfPage)m_PRN_pdfiumPage, m_ph.m_PRN_nActualPageNum, m_PRN_sActualFileName, m_mw, m_ph, m_ph.m_PrintersAbilities, m_logFilepath, m_ph.m_PrintSettings.bIgnoreHardMargins);
                m_ph.m_PRN_nProcessedPagesCounter++;

                // Работа со списком страниц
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

                // The page is released here; QueryPageSettings fetches the next one.
                m_PRN_pdfiumPage.Dispose();
                m_PRN_pdfiumPage = null;

                // Adds the job-wide copy count, not the item's count, to the file's printed pages.
                m_itemsList[m_PRN_sActualFilePositionInList].nPrintedPages += m_ph.m_PrintSettings.nCopies;
                m_itemsList[m_PRN_sActualFilePositionInList].printRetcode = RC.Success;
                TraceLog("PDFiumHelperList.PrintPage() retcode = " + m_itemsList[m_PRN_sActualFilePositionInList].printRetcode.ToString());

                // Pages remain in this file, so the cursor stays on it.
                if (m_ph.m_PRN_nActualPagesListPos < m_ph.m_PRNpagesList.Count)
                {
                    ev.HasMorePages = true;
                    return;
                }

                // The parity uses the processed-pages count of the whole job, not of this file, so
                // an odd total such as 3 under duplex triggers padding. It pads if the option is
                // set or if the next entry must start on a front side.
                if ((m_ph.m_PRN_nProcessedPagesCounter % 2) != 0 && ev.PageSettings.PrinterSettings.Duplex != Duplex.Simplex)
                {
                    if (m_bPrintExtraEmptyEvenPageInDuplex)
                    {
                        m_bPrintExtraEmptyPage = true; // Печатать пустую страницу
                        ev.HasMorePages = true;
                        return;
                    }

                    if (m_itemsList.Count > m_PRN_sActualFilePositionInList + 1 && m_itemsList[m_PRN_sActualFilePositionInList + 1].bStartPrintingOnFrontSide)
                    {
                        m_bPrintExtraEmptyPage = true;
                        ev.HasMorePages = true;
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                // A rendering error marks the file invalid and drops its remaining pages. Control
                // then falls through to opening the next file.
                m_itemsList[m_PRN_sActualFilePositionInList].printRetcode = RC.PDFiumHelper_FileIsInvalid;
                ErrorLog("PDFiumHelperList::PrintPage() failed! Error message = " + ex.Message);
            }

            // Moves to the next entry. If OpenNextFile finds no printable file, HasMorePages
            // becomes false and the job ends.
            m_PRN_nProcessedFilesCounter++;
            m_PRN_sActualFilePositionInList++;
            ev.HasMorePages = OpenNextFile(m_itemsList, m_saPasswords, m_mw) == RC.Success;
        }

        /// <summary>
        /// For the five listed procedures it reports the accepted source file types (PDF and
        /// several image formats); every other procedure is unsupported.
        /// </summary>
        public override RC FillHelperInfo(AppsInfo appInfo, CHelperInfo dataExchange, CLoadingSettings ls)
        {
            switch (dataExchange.procedureID)
            {
                case EProcID.ConvertFile:
                case EProcID.PrintFile:
                case EProcID.ViewFile:
                case EProcID.PrintAsCollage:
                case EProcID.PrintList:
                    dataExchange.srcFilesList = new List<EFileType>()
                    {
                        EFileType.Pdf,
                        EFileType.Png,
                        EFileType.Gif,
                        EFileType.Tiff,
                        EFileType.Bmp,
                        EFileType.Jpeg,
                        EFileType.Wmf
                    };
                    return RC.Success;
            }
            return RC.UnsupportedProcedure;
        }
    }
}

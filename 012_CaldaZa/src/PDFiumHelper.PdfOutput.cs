#if true // Change to #if true for enabling PDFium library
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Linq;
using Patagames.Pdf;
using Patagames.Pdf.Enums;
using Patagames.Pdf.Net;
using Patagames.Pdf.Net.Annotations;
using Utils;
using static CaldaZa.ITaskProc;

namespace CaldaZa
{
    public partial class PDFiumHelper : CPrintingBase
    {
        /// <summary>
        /// Calls PDFium SaveAs(pdfiumDoc, type) for datExchange.sFile
        /// </summary>
        /// <param name="pdfiumDoc">
        /// source PDF document
        /// </param>
        /// <param name="dataExchange">
        /// data for saving PDF document
        /// </param>
        /// <returns>
        /// RC.OP_RC_OK: OK
        /// RC.PRINT_EXECUTION_FAILED: saving failed
        /// </returns>
        private Utils.RC SaveAsPDF(Patagames.Pdf.Net.PdfDocument pdfiumDoc,
            Convert_DataExchange dataExchange,
            CDataCallback cbData)
        {
            LogMethodEntry();

            Utils.RC nMethRet = Utils.RC.PRINT_EXECUTION_FAILED;
            
            string ext = Common.GetFileExt(dataExchange.SaveSettings);

            CPDFSaveSettings settings = (CPDFSaveSettings)dataExchange.SaveSettings;
            string sDstPassword = settings.sDstPassword;
            if( String.Compare(sDstPassword, "{*SrcPwd}", true) == 0 )
            {
                sDstPassword = m_sSrcPwdValue;
            }
            
            int nPagesCount = pdfiumDoc.Pages.Count;
            string sPageRange = settings.sPageRange;
            bool bReverseOrder = settings.bReverseOrder;
            EPageRangeSelection nPageRangeSelection = settings.nPageRangeSelection;

            bool bSkipRepeatedPages = (bool)(loadingSettings?.GetValue("SkipRepeatedPages") ?? false);
            List<int> saPagesIndices = Common.GetPagesListFromRanges(
                nPagesCount, sPageRange, bReverseOrder, nPageRangeSelection, bSkipRepeatedPages: bSkipRepeatedPages);
            if (saPagesIndices == null)
                return Utils.RC.PRINT_FILE_FORMAT_ERROR;

            try
            {
                switch (settings.nMultipageMode)
                {
                    case EMultipageMode.Split:
                    {
                        switch (settings.splitMode)
                        {
                            case ESplitMode.ByPages:
                            {
                                if (!StartGrainCallback(m_Callback, cbData, saPagesIndices.Count))
                                    return RC.COMMAND_EXECUTION_INTERRUPTED;

                                int nSplitStepStart = 0;
                                int nSplitStepEnd = saPagesIndices.Count - 1;
                                for (int i = nSplitStepStart; settings.splitStep >= 0 ? i <= nSplitStepEnd : i >= nSplitStepEnd; i += settings.splitStep)
                                {
                                    if (!StartPageCallback(m_Callback, cbData, 1))
                                        return RC.COMMAND_EXECUTION_INTERRUPTED;
                                    using (var newPdfiumDoc = Patagames.Pdf.Net.PdfDocument.CreateNew())
                                    {
                                        string sOutFile = null;
                                        {
                                            var parser = new PathGeneratorInfo(
                                                        settings.nOverwriteExistingFile,
                                                        dataExchange.sFile, ext, saPagesIndices[i], /*nPage*/
                                                        settings.sOutFolder, saPagesIndices.Count);
                                            if (!Common.GenerateFilePath(
                                                parser,
                                                m_logFilepath,
                                                dataExchange.mw,
                                                ref sOutFile,
                                                Common.m_nMaxFilePathLen))
                                            {
                                                nMethRet = Utils.RC.OP_RC_OK;
                                                dataExchange.saOutFilesList.Add(new CFileData(sOutFile, 0, default(DateTime), dataExchange.mw.Clone()));
                                                continue;
                                            }
                                        }
                                        InfoLog("sOutFile = " + sOutFile);
                                        string sRanges = "";
                                        for (int k = i; k <= Math.Min(i + settings.splitStep, saPagesIndices.Count()) - 1; k++)
                                        {
                                            if (!sRanges.Any())
                                                sRanges = saPagesIndices[k].ToString();
                                            else
                                                sRanges = sRanges + "," + saPagesIndices[k].ToString();
                                        }
                                        newPdfiumDoc.Pages.ImportPages(pdfiumDoc, sRanges, 0);
                                        nMethRet = SavePDFFile(
                                            newPdfiumDoc,
                                            sOutFile,
                                            settings,
                                            m_helperFolder,
                                            sDstPassword,
                                            m_logFilepath);

                                        if (nMethRet == Utils.RC.OP_RC_OK)
                                        {
                                            dataExchange.saOutFilesList.Add(new CFileData(sOutFile, FileTools.GetFileLength(sOutFile), default(DateTime), dataExchange.mw.Clone()));
                                        }
                                    }
                                }
                            }
                            break; /*case ESplitMode.ByPages:*/

                            case ESplitMode.ByBookmarks:
                            {
                                List<PDFiumBookmarks.CBookmarkItem> bookmarksList = new List<PDFiumBookmarks.CBookmarkItem>();
                                if (pdfiumDoc.Bookmarks == null ||
                                    pdfiumDoc.Bookmarks.Count() == 0)
                                {
                                    WarningLog("No bookmarks in this PDF file found");
                                    bookmarksList.Add(new PDFiumBookmarks.CBookmarkItem() { sTitle = FileTools.GetFileName(dataExchange.sFile), dstPage = pdfiumDoc.Pages[0], pdfDestination = new Patagames.Pdf.Net.PdfDestination(pdfiumDoc) });
                                    if (!StartGrainCallback(m_Callback, cbData, 1))
                                        return RC.COMMAND_EXECUTION_INTERRUPTED;
                                }
                                else
                                {
                                    if (!StartGrainCallback(m_Callback, cbData, settings.bookmarkForSplit?.Count() ?? pdfiumDoc.Bookmarks.Count))
                                        return RC.COMMAND_EXECUTION_INTERRUPTED;
                                    foreach (var rootBookmark in pdfiumDoc.Bookmarks)
                                    {
                                        PDFiumBookmarks.CreateBookmarksList(pdfiumDoc.Pages, saPagesIndices, rootBookmark, ref bookmarksList, 0);
                                    }

                                    // Sort by page index
                                    bookmarksList = PDFiumBookmarks.SortByPageIndex(bookmarksList, m_logFilepath);

                                    if (bookmarksList[0].dstPage.PageIndex > 0)
                                    {
                                        bookmarksList.Insert(0, new PDFiumBookmarks.CBookmarkItem() { sTitle = FileTools.GetFileName(dataExchange.sFile), dstPage = pdfiumDoc.Pages[0], pdfDestination = new Patagames.Pdf.Net.PdfDestination(pdfiumDoc) }); // firts page is always 0
                                    }
                                }

                                for (int i = 0; i < bookmarksList.Count(); i++)
                                {
                                    var bookmarkItem = bookmarksList[i];
                                    string sBookmarkTitle = bookmarkItem.sTitle;
                                    if ((settings.bookmarkForSplit == null) ||
                                        settings.bookmarkForSplit.Contains(sBookmarkTitle, StringComparer.OrdinalIgnoreCase))
                                    {
                                        int nPageStart = bookmarkItem.dstPage.PageIndex;
                                        int nPageEnd = -1;

                                        if (i + 1 > bookmarksList.Count() - 1)
                                        {
                                            nPageEnd = pdfiumDoc.Pages.Count() - 1;
                                        }
                                        else
                                        {
                                            nPageEnd = bookmarksList[i + 1].dstPage.PageIndex - 1;
                                        }

                                        if (nPageEnd < nPageStart)
                                            nPageEnd = nPageStart; // it's possible with an empty pages

                                        string sOutFile = null;
                                        {
                                            var parser = new PathGeneratorInfo(
                                                settings.nOverwriteExistingFile,
                                                dataExchange.sFile, ext, nPageStart + 1, /*nPage*/
                                                settings.sOutFolder, saPagesIndices.Count,
                                                "", sBookmarkTitle);
                                            if (!Common.GenerateFilePath(
                                                parser,
                                                m_logFilepath,
                                                dataExchange.mw,
                                                ref sOutFile,
                                                Common.m_nMaxFilePathLen))
                                            {
                                                nMethRet = Utils.RC.OP_RC_OK;
                                                dataExchange.saOutFilesList.Add(new CFileData(sOutFile, 0, default(DateTime), dataExchange.mw.Clone()));
                                                continue;
                                            }
                                        }

                                        InfoLog("sOutFile = " + sOutFile);

                                        using (var newPdfiumDoc = Patagames.Pdf.Net.PdfDocument.CreateNew())
                                        {
                                            string sRanges = (nPageStart + 1).ToString() + "-" + (nPageEnd + 1).ToString();
                                            newPdfiumDoc.Pages.ImportPages(pdfiumDoc, sRanges, 0);
                                            nMethRet = SavePDFFile(
                                                newPdfiumDoc,
                                                sOutFile,
                                                settings,
                                                m_helperFolder,
                                                sDstPassword,
                                                m_logFilepath);

                                            if (nMethRet == Utils.RC.OP_RC_OK)
                                            {
                                                dataExchange.saOutFilesList.Add(new CFileData(sOutFile, FileTools.GetFileLength(sOutFile), default(DateTime), dataExchange.mw.Clone()));
                                            }
                                        }
                                    }
                                }
                                if (dataExchange.saOutFilesList.Count() < 1)
                                    nMethRet = Utils.RC.CONVERT_INVALID_INPUT_DATA;
                                break; /*case ESplitMode.ByBookmarks:*/
                            }

                        }
                    }
                    break; /*case EMultipageMode.Split:*/

                    case EMultipageMode.Single:
                    {
                        if (!StartGrainCallback(m_Callback, cbData, -1))
                            return RC.COMMAND_EXECUTION_INTERRUPTED;
                        
                        string sOutFile = null;
                        var parser = new PathGeneratorInfo(
                            settings.nOverwriteExistingFile,
                            dataExchange.sFile, ext, 0,
                            settings.sOutFolder,
                            0);
                        if (!Common.GenerateFilePath(
                            parser,
                            m_logFilepath,
                            dataExchange.mw,
                            ref sOutFile,
                            Common.m_nMaxFilePathLen))
                        {
                            dataExchange.saOutFilesList.Add(new CFileData(sOutFile, 0, default(DateTime), dataExchange.mw.Clone()));
                            nMethRet = Utils.RC.OP_RC_OK;
                            break;
                        }
                        InfoLog("sOutFile = " + sOutFile);
                        if ("all" == settings.sPageRange && saPagesIndices.SequenceEqual(Enumerable.Range(1, nPagesCount)))
                        {
                            nMethRet = SavePDFFile(
                                pdfiumDoc,
                                sOutFile,
                                settings,
                                m_helperFolder,
                                sDstPassword,
                                m_logFilepath);
                        }
                        else
                        {
                            using (Patagames.Pdf.Net.PdfDocument newPdfiumDoc = Patagames.Pdf.Net.PdfDocument.CreateNew())
                            {
                                newPdfiumDoc.Pages.ImportPages(pdfiumDoc, Common.ListToString(saPagesIndices), newPdfiumDoc.Pages.Count);

                                if (settings.bKeepBookmarks)
                                {
                                    PDFiumBookmarks.CopyBookmarksAdv(pdfiumDoc, settings.sNewFileBookmarksTitleTemplate, dataExchange.mw, newPdfiumDoc, parser, saPagesIndices, 0, m_logFilepath);
                                }
                                nMethRet = SavePDFFile(
                                    newPdfiumDoc,
                                    sOutFile,
                                    settings,
                                    m_helperFolder,
                                    sDstPassword,
                                    m_logFilepath);
                            }
                        }
                        if (nMethRet == Utils.RC.OP_RC_OK)
                        {
                            dataExchange.saOutFilesList.Add(new CFileData(sOutFile, FileTools.GetFileLength(sOutFile), default(DateTime), dataExchange.mw.Clone()));
                        }
                    }
                    break; /*case EMultipageMode.Single:*/

                    case EMultipageMode.Merge:
                    {
                        if (!StartGrainCallback(m_Callback, cbData, -1))
                            return RC.COMMAND_EXECUTION_INTERRUPTED;

                        string sOutFile = null;
                        var parser = new PathGeneratorInfo(
                            ITaskProc.ExistingFileActions.Overwrite,
                            dataExchange.sFile, ext, 0,
                            settings.sOutFolder,
                            0);
                        if (!Common.GenerateFilePath(
                            parser,
                            m_logFilepath,
                            dataExchange.mw,
                            ref sOutFile,
                            Common.m_nMaxFilePathLen))
                        {
                            dataExchange.saOutFilesList.Add(new CFileData(sOutFile, 0, default(DateTime), dataExchange.mw.Clone()));
                            nMethRet = Utils.RC.OP_RC_OK;
                            break;
                        }
                        InfoLog("sOutFile = " + sOutFile);
                        if (settings.nOverwriteExistingFile == ITaskProc.ExistingFileActions.Overwrite)
                        {
                            FileTools.RemoveFile(ref sOutFile);
                        }
                        if (FileTools.IsFileExists(sOutFile))
                        {
                            string sNewPath = FileTools.CombinePath(
                                m_helperFolder, FileTools.GetFileNameExt(sOutFile));
                            string sUnicueFileName = FileTools.CreateUnicueFileName(
                                ref sNewPath, false, 218);
                            if (!FileTools.MoveFile(ref sOutFile, ref sUnicueFileName))
                            {
                                ErrorLog("PDFiomHelper.SaveAsPDF() is unable to move file: '" +
                                    sOutFile + "' to '" + sUnicueFileName + "'.");
                                return Utils.RC.PRINT_EXECUTION_FAILED;
                            }
                            Patagames.Pdf.Net.PdfDocument pdfiumExistingDoc = null;
                            nMethRet = OpenEncriptedPDF(
                                sUnicueFileName,
                                this.loadingSettings,
                                dataExchange.saPassword,
                                ref pdfiumExistingDoc,
                                dataExchange.mw,
                                ref m_sSrcPwdValue,
                                m_logFilepath,
                                m_helperFolder,
                                new Patagames.Pdf.Pdfium.GenerateContentCallback(this.GenerateContentCallback),
                                m_Callback,
                                m_cbData);
                            if (nMethRet == Utils.RC.OP_RC_OK)
                            {
                                int nPageInsertPos = -1;
                                int firstPagetemp = settings.insertTo;
                                if (firstPagetemp == -1)
                                {
                                    nPageInsertPos = pdfiumExistingDoc.Pages.Count;
                                }
                                else if (firstPagetemp == 0)
                                {
                                    nPageInsertPos = 0;
                                }
                                else if (firstPagetemp > 0)
                                {
                                    nPageInsertPos = Math.Min(pdfiumExistingDoc.Pages.Count, firstPagetemp);
                                }
                                if (nPageInsertPos != -1)
                                {
                                    ImportPages(pdfiumDoc, pdfiumExistingDoc,
                                        saPagesIndices, nPageInsertPos,
                                        settings.bKeepBookmarks,
                                        settings.sNewFileBookmarksTitleTemplate, dataExchange.mw, parser);
                                }
                                nMethRet = SavePDFFile(
                                    pdfiumExistingDoc,
                                    sOutFile,
                                    settings,
                                    m_helperFolder,
                                    sDstPassword,
                                    m_logFilepath);
                                pdfiumExistingDoc.Dispose();

                                if (nMethRet == Utils.RC.OP_RC_OK)
                                {
                                    FileTools.RemoveFile(ref sUnicueFileName);

                                    dataExchange.saOutFilesList.Add(new CFileData(sOutFile, FileTools.GetFileLength(sOutFile), default(DateTime), dataExchange.mw.Clone()));
                                }
                            }
                            if (nMethRet != Utils.RC.OP_RC_OK)
                            {
                                FileTools.RemoveFile(ref sOutFile);
                                FileTools.MoveFile(ref sUnicueFileName, ref sOutFile);
                            }
                        }
                        else
                        {
                            using (Patagames.Pdf.Net.PdfDocument newPdfiumDoc = Patagames.Pdf.Net.PdfDocument.CreateNew(new Patagames.Pdf.Net.PdfForms()))
                            {
                                ImportPages(pdfiumDoc, newPdfiumDoc,
                                    saPagesIndices, 0, 
                                    settings.bKeepBookmarks,
                                    settings.sNewFileBookmarksTitleTemplate,
                                    dataExchange.mw, parser);
                                nMethRet = SavePDFFile(
                                    newPdfiumDoc,
                                    sOutFile,
                                    settings,
                                    m_helperFolder,
                                    sDstPassword,
                                    m_logFilepath);
                            }
                            if (nMethRet == Utils.RC.OP_RC_OK)
                            {
                                dataExchange.saOutFilesList.Add(new CFileData(sOutFile, FileTools.GetFileLength(sOutFile), default(DateTime), dataExchange.mw.Clone()));
                            }

                        }
                    }
                    break; /*case EMultipageMode.Merge:*/
                }
            }
            catch (Exception ex)
            {
                LogException(ex, dataExchange.sFile);
                nMethRet = Utils.RC.PRINT_EXECUTION_FAILED;
            }

            return nMethRet;
        }

        private Utils.RC DoPageAutoRotate(ref Patagames.Pdf.Net.PdfPage pdfiumPage, CPageAutoRotate action, CDataCallback cbData)
        {
            const double ROTATE_ANGLE = 90;

            if ((EPageOrientation.Portrait != action.nOrientation) &&
                (EPageOrientation.Landscape != action.nOrientation))
            {
                return RC.OP_RC_OK;
            }

            decimal width = PDFiumCommon.GetPageWidth(pdfiumPage);
            decimal height = PDFiumCommon.GetPageHeight(pdfiumPage);
            EPageOrientation nOrientation = width > height ? EPageOrientation.Landscape : EPageOrientation.Portrait;

            if (action.nOrientation == nOrientation)
            {
                return RC.OP_RC_OK;
            }

            return PDFiumCommon.RotatePage(pdfiumPage, ROTATE_ANGLE, action.bClockwiseRotation);
        }

        private Utils.RC DoPageRotate(ref Patagames.Pdf.Net.PdfPage pdfiumPage, CPageRotate action, CDataCallback cbData)
        {
            return PDFiumCommon.RotatePage(pdfiumPage, (double)action.angle, action.bClockwiseRotation);
        }

        private string PageIdx2StringRange(int nIdx, int nRepetitions)
        {
            string sRes = "";
            for (int k = 1; k <= nRepetitions; k++)
            {
                if (sRes.Any())
                    sRes += ",";
                sRes += nIdx.ToString();
            }
            return sRes;
        }
        private Utils.RC DoPageSplit(ref Patagames.Pdf.Net.PdfDocument pdfiumDoc, ref int nPage, CPageSplit action, CDataCallback cbData)
        {
            if ((action.nHorParts <= 0) || (action.nVertParts <= 0))
                return Utils.RC.OP_RC_OK;

            int nInsertedPages = action.nHorParts * action.nVertParts - 1;
            if (nInsertedPages == 0)
                return Utils.RC.OP_RC_OK;

            int nPageWidthPart = 0;
            int nPageHeightPart = 0;

            using (var pdfiumPage = pdfiumDoc.Pages[nPage])
            {
                decimal W = PDFiumCommon.GetPageWidth(pdfiumPage);
                decimal H = PDFiumCommon.GetPageHeight(pdfiumPage);
                nPageWidthPart = (int)Math.Round(W / (decimal)action.nHorParts);
                nPageHeightPart = (int)Math.Round(H / (decimal)action.nVertParts);

                using (var newPdfiumDoc = Patagames.Pdf.Net.PdfDocument.CreateNew())
                {
                    string sRange = PageIdx2StringRange(nPage + 1, nInsertedPages);
                    newPdfiumDoc.Pages.ImportPages(pdfiumDoc, sRange, 0);
                    pdfiumDoc.Pages.ImportPages(newPdfiumDoc, null, nPage + 1);
                }
            }


            int k = 0;
            for (int x = 0; x <= action.nHorParts - 1; x++)
            {
                for (int y = 0; y <= action.nVertParts - 1; y++)
                {
                    using (Patagames.Pdf.Net.PdfPage page = pdfiumDoc.Pages[nPage + k])
                    {
                        var rect = new Patagames.Pdf.FS_RECTF(
                            nPageWidthPart*x, nPageHeightPart * (y+1),
                            nPageWidthPart*(x+1), nPageHeightPart * y);

                        PDFiumCommon.SetMediaBox(page, rect.left, rect.bottom, rect.right, rect.top);
                        PDFiumCommon.SetCropBox(page, rect.left, rect.bottom, rect.right, rect.top);
                    }
                    k++;
                }
            }


            nPage += nInsertedPages;

            return Utils.RC.OP_RC_OK;
        }

        private Utils.RC DoBlankPagesInsert(
            Patagames.Pdf.Net.PdfDocument pdfiumDoc,
            CInsertBlankPages action,
            CDataCallback cbData,
            string pageRangeForOperation)
        {
            LogMethodEntry();

            try
            {
                var toHandle = PDFiumCommon.GetListOfTasks(
                    action.pagesToInsert.Select((x) => new Tuple<string, object>(x.Key, x.Value)),
                    pageRangeForOperation,
                    pdfiumDoc);

                if (toHandle.IsEmpty())
                {
                    WarningLog("InsertBlankPages: pages not found in range");
                    return RC.OP_RC_OK;
                }

                var toHandleByPage = toHandle.OrderByDescending( x => x.Item1);

                foreach (var el in toHandleByPage)
                {
                    foreach (CPageSizeToInsert pagesInfo in el.Item2 as List<CPageSizeToInsert>)
                    {
                        if (pagesInfo.bUseExistingPageSize)
                        {
                            int nExistingPage = pagesInfo.nExistingPageIndex;
                            if (nExistingPage >= -1 && nExistingPage < pdfiumDoc.Pages.Count)
                            {
                                if (-1 == nExistingPage)
                                {
                                    nExistingPage = pdfiumDoc.Pages.Count - 1;
                                }
                                pagesInfo.userDefined.Width = (float)PDFiumCommon.GetPageWidth(pdfiumDoc.Pages[nExistingPage]);
                                pagesInfo.userDefined.Height = (float)PDFiumCommon.GetPageHeight(pdfiumDoc.Pages[nExistingPage]);
                                pagesInfo.bUseExistingPageSize = false;
                            }
                        }
                    }
                }

                foreach (var el in toHandleByPage)
                {
                    foreach (CPageSizeToInsert pagesInfo in el.Item2 as List<CPageSizeToInsert>)
                    {
                        int insertionPoint = el.Item1 - 1;
                        if (action.inserAfter)
                        {
                            insertionPoint++;
                        }
                        if (insertionPoint > pdfiumDoc.Pages.Count)
                        {
                            WarningLog(string.Format(
                                "Insert at: {0} > pages count: {1}, page skipped",
                                insertionPoint, pdfiumDoc.Pages.Count));
                        }
                        else
                        {
                            pdfiumDoc.Pages.InsertPageAt(insertionPoint, pagesInfo.userDefined.Width, pagesInfo.userDefined.Height);
                        }
                    }
                }
                InfoLog(string.Format("InsertBlankPages: {0} pages inserted", toHandleByPage.Count()));

                return RC.OP_RC_OK;
            }
            catch (Exception ex)
            {
                LogException(ex);
            }
            return Utils.RC.PRINT_EXECUTION_FAILED;
        }

    }

}
#endif

/*
 * Converts an open Word document, driven through late-bound COM calls, into the output that the
 * save settings describe: a re-saved document, PDF or XPS through fixed-format export, or plain
 * text. The exact runtime type of the save settings picks the branch. Page ranges and the
 * multipage mode then decide whether one file or several are written. Each file written, and each
 * path for which path generation returns false, is added to the exchange object's output list, and
 * any exception becomes a conversion-failure code.
 */
using Utils;
using System;
using System.IO;
using static CaldaZa.ITaskProc;

using WORD = Microsoft.Office.Interop.Word;

namespace CaldaZa
{
    internal partial class WordHelper : CPrintingBase
    {
        /// <summary>
        /// Returns an RC code rather than throwing. Exceptions inside the main body are logged with
        /// the source file name and reported as ConversionFailed. The document may be changed in
        /// memory (fields locked, message header added) before anything is saved.
        /// </summary>
        private RC ConvertFileInternal(dynamic wordDoc, Convert_DataExchange dataExchange)
        {
            // These export parameters are assigned only in the PDF/XPS branch. They are passed
            // positionally to ExportAsFixedFormat, so their order in each call must match Word's
            // parameter order.
            int exportFmt;
            int nOptimization;
            int wdExportRange;
            int nExportItem;
            EDOCExportCreateBookmarks nBookmarks;
            bool bDocStructureTags;
            bool bBitmapMissingFonts;
            bool pdfa;

            LogMethodEntry();

            CSaveSettings oSaveSettings = (CSaveSettings)dataExchange.SaveSettings;
            string strOutputExtension = Common.GetFileExt(dataExchange.SaveSettings);
            // Without an extension no output path can be built, so the method stops here before
            // touching the document.
            if (strOutputExtension == null)
                return RC.UnexpectedFormatAssignment;

            // When field updating is disabled in the loading settings, fields are locked first so
            // that saving or exporting keeps their current values.
            if (!((bool)loadingSettings.GetValue("DOC.UpdateFields")))
                LockAllFieldsInDocument(wordDoc);


            // Starts as UnexpectedError; every branch below assigns its own code or returns early.
            RC rc = RC.UnexpectedError;
            try
            {
                // This cast yields null when the settings are not multipage settings; only the
                // PDF/XPS branch reads it.
                var multipageSaveSettings = oSaveSettings as CMultipageSaveSettings;

                AddMessageHeader(wordDoc, dataExchange._sMessageHeader);
                Type SaveSettingsType = dataExchange.SaveSettings.GetType();
                // Types are compared exactly, so subclasses of these settings types fall through
                // to InvalidSaveSettings.
                if (SaveSettingsType == typeof(CDOCXSaveSettings))
                {
                    PathGeneratorInfo pathGeneratorInfo = new PathGeneratorInfo(oSaveSettings.nOverwriteExistingFile, dataExchange.sFile, strOutputExtension, 0, oSaveSettings.sOutFolder);
                    string strOutFile = null;
                    // When GenerateFilePath returns false, the path is still recorded with a
                    // length of zero and Success is returned without saving.
                    if (!Common.GenerateFilePath(pathGeneratorInfo, m_logFilepath, dataExchange.mw, ref strOutFile))
                    {
                        dataExchange.saOutFilesList.Add(new CFileData(strOutFile, 0L, new DateTime(), dataExchange.mw.Clone(), 0, new DateTime(), -1));
                        return RC.Success;
                    }
                    InfoLog(string.Format("sOutFile = {0}", strOutFile));
                    // wdFormatDocumentDefault saves in Word's default document format.
                    wordDoc.SaveAs(strOutFile, (int)WORD.WdSaveFormat.wdFormatDocumentDefault);
                    dataExchange.saOutFilesList.Add(new CFileData(strOutFile, FileTools.GetFileLength(strOutFile), new DateTime(), dataExchange.mw.Clone(), 0, new DateTime(), -1));
                    rc = RC.Success;
                }
                else if (SaveSettingsType == typeof(CPDFSaveSettings) || SaveSettingsType == typeof(CXPSSaveSettings))
                {
                    CPDFSaveSettings pdfSaveSettings = dataExchange.SaveSettings as CPDFSaveSettings;
                    CXPSSaveSettings xpsSaveSettings = dataExchange.SaveSettings as CXPSSaveSettings;

                    // Defaults are XPS, print optimisation, structure tags and bitmapped missing
                    // fonts. The minimum-size flag and the PDF type then override them.
                    pdfa = false;
                    exportFmt = (int)WORD.WdExportFormat.wdExportFormatXPS;
                    nOptimization = (int)WORD.WdExportOptimizeFor.wdExportOptimizeForPrint;
                    nBookmarks = (EDOCExportCreateBookmarks)loadingSettings.GetValue("DOC.ExportCreateBookmarks");
                    bDocStructureTags = true;
                    bBitmapMissingFonts = true;
                    // HideRevisions exports only the content; otherwise tracked changes and
                    // comments are exported as markup.
                    nExportItem = (bool)loadingSettings.GetValue("DOC.HideRevisions") == true ? ((int)WORD.WdExportItem.wdExportDocumentContent) : ((int)WORD.WdExportItem.wdExportDocumentWithMarkup);

                    // PDF and XPS settings keep the minimum-size flag under different names. For a
                    // minimum-size export, on-screen optimisation is used and structure tags and
                    // font bitmaps are dropped.
                    if (((pdfSaveSettings != null) ? pdfSaveSettings.bMinimumFileSize : xpsSaveSettings.bMinSize))
                    {
                        nOptimization = (int)WORD.WdExportOptimizeFor.wdExportOptimizeForOnScreen;
                        bDocStructureTags = false;
                        bBitmapMissingFonts = false;
                    }
                    if (dataExchange.SaveSettings.GetType() == typeof(CPDFSaveSettings))
                    {
                        exportFmt = (int)WORD.WdExportFormat.wdExportFormatPDF;
                        // This value goes to Word's ISO 19005-1 argument, so PDF/A output is
                        // requested only for PDF formats that IsPDFA accepts.
                        pdfa = Utils.FileFormat.PDF.IsPDFA(((CPDFSaveSettings)oSaveSettings).pdfFormat);
                    }

                    wdExportRange = (int)WORD.WdExportRange.wdExportAllDocument;
                    // The comparison ignores case. Any value other than "all" selects a from-to
                    // export. A null range also compares as unequal and selects from-to.
                    if (String.Compare(oSaveSettings.sPageRange, "all", true) != 0)
                        wdExportRange = (int)WORD.WdExportRange.wdExportFromTo;
                    string sExportMask = "";
                    int nPages = 0;
                    RangesCollection _pageRanges = null;
                    int exportedItemCount = 0;
                    try
                    {
                        // Pages are counted only when a subset or a split is needed. If the
                        // adopted mask is empty, _pageRanges stays null and exportedItemCount
                        // stays 0.
                        if (wdExportRange != (int)WORD.WdExportRange.wdExportAllDocument || multipageSaveSettings.nMultipageMode != EMultipageMode.AsIs)
                        {
                            nPages = (int)GetPagesCount(wordDoc);
                            sExportMask = Common.GetAdoptedPageRange(oSaveSettings.sPageRange, nPages, 1, (bool)loadingSettings.GetValue("SkipRepeatedPages"));
                            if (!sExportMask.IsNullOrEmpty())
                            {
                                _pageRanges = new RangesCollection();
                                _pageRanges.Add(sExportMask);
                                exportedItemCount = _pageRanges.GetItemsQuantity();
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        // Errors while counting pages or parsing ranges return immediately. They
                        // skip the outer handler, so the source file name is not logged.
                        LogException(exception);
                        return RC.ConversionFailed;
                    }

                    switch (multipageSaveSettings.nMultipageMode)
                    {
                        case EMultipageMode.AsIs:
                            string strOutFile = null;
                            // Each range in the collection gets its own file, named with its first
                            // page and the total page count. For the ranges "1-2,5", files are
                            // written for 1–2 and for 5–5.
                            if ((int)WORD.WdExportRange.wdExportFromTo == wdExportRange)
                            {

                                for (int i = 0, iEnd = (int)exportedItemCount - 1; i <= iEnd; ++i)
                                {
                                    Range range = _pageRanges.GeItem(i);
                                    // A false result returns Success at once. Files already
                                    // exported stay in the list, and the remaining ranges are not
                                    // exported.
                                    if (!Common.GenerateFilePath(new PathGeneratorInfo(oSaveSettings.nOverwriteExistingFile, dataExchange.sFile, strOutputExtension, range.m_nFirst, oSaveSettings.sOutFolder, nPages), m_logFilepath, dataExchange.mw, ref strOutFile))
                                    {
                                        dataExchange.saOutFilesList.Add(new CFileData(strOutFile, 0L, new DateTime(), dataExchange.mw.Clone(), 0, new DateTime(), -1));
                                        return RC.Success;
                                    }

                                    InfoLog(string.Format("sOutFile = {0}", strOutFile));
                                    // After the page arguments come: the export item, document
                                    // properties and IRM both kept, the bookmark mode, structure
                                    // tags, bitmapped fonts, and the PDF/A flag. OpenAfterExport
                                    // is false.
                                    wordDoc.ExportAsFixedFormat(strOutFile, exportFmt, false, nOptimization, wdExportRange, range.m_nFirst, range.m_nLast, nExportItem, true, true, nBookmarks, bDocStructureTags, bBitmapMissingFonts, pdfa);
                                    dataExchange.saOutFilesList.Add(new CFileData(strOutFile, FileTools.GetFileLength(strOutFile), new DateTime(), dataExchange.mw.Clone(), 0, new DateTime(), -1));
                                }
                            }
                            else
                            {
                                // work-around - you cannot specified the range MS Word-like in custom
                                if (!Common.GenerateFilePath(new PathGeneratorInfo(oSaveSettings.nOverwriteExistingFile, dataExchange.sFile, strOutputExtension, 0, oSaveSettings.sOutFolder), m_logFilepath, dataExchange.mw, ref strOutFile))
                                {
                                    dataExchange.saOutFilesList.Add(new CFileData(strOutFile, 0L, new DateTime(), dataExchange.mw.Clone(), 0, new DateTime(), -1));
                                    return RC.Success;
                                }

                                InfoLog(string.Format("sOutFile = {0}", strOutFile));
                                // The whole document is exported with From and To passed as
                                // Missing.Value. The export goes through LongPathWrite, which
                                // receives the path to use.
                                Common.LongPathWrite(this, (path) => wordDoc.ExportAsFixedFormat(path, exportFmt, false, nOptimization, wdExportRange, System.Reflection.Missing.Value, System.Reflection.Missing.Value, nExportItem, true, true, nBookmarks, bDocStructureTags, bBitmapMissingFonts, pdfa), strOutFile);
                                dataExchange.saOutFilesList.Add(new CFileData(strOutFile, FileTools.GetFileLength(strOutFile), new DateTime(), dataExchange.mw.Clone(), 0, new DateTime(), -1));
                            }
                            rc = RC.Success;
                            break;
                        case EMultipageMode.Split:
                            // Walks pages 1 to nPages. Each selected page starts a chunk of at
                            // most splitStep consecutive selected pages. The chunk ends early at
                            // the first page that is not selected.
                            for (int i = 1, iEnd = nPages; i <= iEnd; i++)
                            {
                                if (_pageRanges.IsItemInCollection(i))
                                {
                                    int pageEndNo = -1;
                                    int iEnd2 = i + multipageSaveSettings.splitStep - 1;
                                    for (pageEndNo = i; pageEndNo <= iEnd2; ++pageEndNo)
                                    {
                                        if (!_pageRanges.IsItemInCollection(pageEndNo))
                                            break;
                                    }
                                    // The inner loop stops one page past the chunk, so this steps
                                    // back to its last page. With splitStep 3 and pages 1–5
                                    // selected, the chunks are 1–3, then 4–5. With pages 1, 2 and
                                    // 4, the chunks are 1–2 and 4–4.
                                    --pageEndNo;

                                    PathGeneratorInfo pathGeneratorInfo = new PathGeneratorInfo(oSaveSettings.nOverwriteExistingFile, dataExchange.sFile, strOutputExtension, i, oSaveSettings.sOutFolder, nPages);
                                    string strPartOutFile = null;
                                    if (!Common.GenerateFilePath(pathGeneratorInfo, m_logFilepath, dataExchange.mw, ref strPartOutFile))
                                    {
                                        dataExchange.saOutFilesList.Add(new CFileData(strPartOutFile, 0L, new DateTime(), dataExchange.mw.Clone(), 0, new DateTime(), -1));
                                        return RC.Success;
                                    }
                                    InfoLog(string.Format("sOutFile = {0}", strPartOutFile));
                                    wordDoc.ExportAsFixedFormat(strPartOutFile, exportFmt, false, nOptimization, (int)WORD.WdExportRange.wdExportFromTo, i, pageEndNo, nExportItem, true, true, nBookmarks, bDocStructureTags, bBitmapMissingFonts, pdfa);
                                    dataExchange.saOutFilesList.Add(new CFileData(strPartOutFile, FileTools.GetFileLength(strPartOutFile), new DateTime(), dataExchange.mw.Clone(), 0, new DateTime(), -1));
                                    // Jumps to the chunk's last page so that the loop's increment
                                    // resumes at the next page after it.
                                    i = pageEndNo;
                                }
                            }
                            rc = RC.Success;
                            break;
                        default:
                            rc = RC.UnsupportedFeature;
                            break;
                    }
                }
                else if (SaveSettingsType == typeof(CTEXTSaveSettings))
                {
                    CTEXTSaveSettings txtSaveSettings = dataExchange.SaveSettings as CTEXTSaveSettings;

                    // Text output does not read sPageRange. Split writes one file per page of the
                    // whole document.
                    switch (txtSaveSettings.nMultipageMode)
                    {
                        case EMultipageMode.Split:
                            int nPages = (int)GetPagesCount(wordDoc);
                            for (int i = 1, iEnd = nPages; i <= iEnd; i++)
                            {
                                PathGeneratorInfo pathGeneratorInfo = new PathGeneratorInfo(oSaveSettings.nOverwriteExistingFile, dataExchange.sFile, strOutputExtension, i, oSaveSettings.sOutFolder, nPages);
                                string strOutFile = null;
                                if (!Common.GenerateFilePath(pathGeneratorInfo, m_logFilepath, dataExchange.mw, ref strOutFile))
                                {
                                    dataExchange.saOutFilesList.Add(new CFileData(strOutFile, 0L, new DateTime(), dataExchange.mw.Clone(), 0, new DateTime(), -1));
                                    // Unlike the other branches, a false result here records the
                                    // zero-length entry and moves on to the next page instead of
                                    // returning.
                                    continue;
                                }
                                InfoLog(string.Format("sOutFile = {0}", strOutFile));

                                // The character offsets where page i and page i+1 start bound the
                                // text of page i. They are found by moving the application's
                                // selection, so the selection does not keep its earlier position.
                                dynamic startRange = m_COMSrv.Selection.GoTo((int)WORD.WdGoToItem.wdGoToPage, (int)WORD.WdGoToDirection.wdGoToAbsolute, i).Start;
                                dynamic endRange = m_COMSrv.Selection.GoTo((int)WORD.WdGoToItem.wdGoToPage, (int)WORD.WdGoToDirection.wdGoToAbsolute, i + 1).Start;

                                // Each page file is created or overwritten (append is false) with
                                // the encoding taken from the text settings.
                                using (StreamWriter sw = new StreamWriter(strOutFile, false, txtSaveSettings.GetEncoding()))
                                {
                                    // The offsets are compared as integers after going through
                                    // their string forms, because the dynamic COM values are read
                                    // back as Start positions.
                                    if (Convert.ToInt32(startRange.ToString()) != Convert.ToInt32(endRange.ToString()))
                                        sw.Write(wordDoc.Range(startRange, endRange).Text);
                                    else
                                        // here is either the last page or the fake page
                                        sw.Write(wordDoc.Range(startRange).Text);
                                }

                                dataExchange.saOutFilesList.Add(new CFileData(strOutFile, FileTools.GetFileLength(strOutFile), new DateTime(), dataExchange.mw.Clone(), 0, new DateTime(), -1));
                            }
                            rc = RC.Success;
                            break;
                        case EMultipageMode.AsIs:
                            // The single output file uses page number 0 when its name is
                            // generated, as the other whole-document outputs do.
                            PathGeneratorInfo pg = new PathGeneratorInfo(oSaveSettings.nOverwriteExistingFile, dataExchange.sFile, strOutputExtension, 0, oSaveSettings.sOutFolder);
                            string strOutFilePath = null;
                            if (!Common.GenerateFilePath(pg, m_logFilepath, dataExchange.mw, ref strOutFilePath))
                            {
                                dataExchange.saOutFilesList.Add(new CFileData(strOutFilePath, 0L, new DateTime(), dataExchange.mw.Clone(), 0, new DateTime(), -1));
                                return RC.Success;
                            }
                            InfoLog(string.Format("sOutFile = {0}", strOutFilePath));

                            using (StreamWriter sw = new StreamWriter(strOutFilePath, false, txtSaveSettings.GetEncoding()))
                                sw.Write(wordDoc.Content.Text);

                            dataExchange.saOutFilesList.Add(new CFileData(strOutFilePath, FileTools.GetFileLength(strOutFilePath), new DateTime(), dataExchange.mw.Clone(), 0, new DateTime(), -1));
                            rc = RC.Success;
                            break;
                        default:
                            rc = RC.UnsupportedFeature;
                            break;
                    }
                }
                else
                {
                    // Any other settings type is rejected without writing or recording output.
                    rc = RC.InvalidSaveSettings;
                }
            }
            catch (Exception e)
            {
                // Catches failures from the COM calls, path generation and file writing. The
                // source file name is logged with the exception, and earlier entries in the output
                // list are left in place.
                LogException(e, dataExchange.sFile);
                rc = RC.ConversionFailed;
            }

            return rc;
        }
    }
}

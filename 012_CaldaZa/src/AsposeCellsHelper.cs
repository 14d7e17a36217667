/*
 * Wraps Aspose.Cells to open spreadsheet files and then convert them to PDF, XLSX, ODS or CSV,
 * count their rendered pages, print them, or read their rows into an INI list. Files may be opened
 * with a set of candidate passwords or as CSV. Each public entry point first stores the loading
 * settings on the instance. It then hands a callback to ProcessFile, which sets the Cells license,
 * opens the workbook through OpenFile, runs the callback and disposes the workbook. The
 * "XLS.WorksheetNames" setting picks the sheets to process: the active sheet, the selected sheets,
 * all sheets, or the sheets named in the list. Page setup from the export or print request is
 * applied to each sheet before rendering, and per-sheet PDFs can be merged into one file through
 * m_PDFHelper.
 */
using Aspose.Cells;
using Aspose.Cells.Rendering;
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using CaldaZa;
using Microsoft.Win32.SafeHandles;
using Utils;
using ExistingFileActions = CaldaZa.ITaskProc.ExistingFileActions;

namespace CaldaZa
{
    /// <summary>
    /// Get DocInfo: Page_Count
    /// Print support
    /// 
    /// SupportedOutputFormats = PDF,XLSX,ODS,CSV
    /// </summary>
    internal class AsposeCellsHelper : CPrintingBase
    {
        /// <summary>
        /// Used only by DoExport to merge per-sheet PDF outputs. It is called directly, so it must
        /// be non-null whenever a PDF export ends with more than one output file and splitting is
        /// off.
        /// </summary>
        internal CHelperBase m_PDFHelper;
        /// <summary>
        /// Selector value for ODS output, passed from ConvertFileInternal to DoExport. It only has
        /// to differ from the other selectors used there: 0 for PDF, 6 for CSV and 51 for XLSX.
        /// </summary>
        private const int xlTypeODS = 7777;
        public AsposeCellsHelper(string helperFolder, ITaskProc.CGlobalSettings gs, CPrintersAbilities pa)
        {
            // The helper is registered under its runtime type name, so log entries carry that
            // name.
            InitHelperBase(GetType().Name, helperFolder, gs, pa);
        }
        /// <summary>
        /// The class holds no resources of its own; each workbook is disposed in ProcessFile after
        /// use.
        /// </summary>
        public override void Dispose()
        {
        }
        private void SetLicense()
        {
            LogMethodEntry();
            // Called at the start of every ProcessFile run, before any Workbook is constructed, so
            // the license is set before loading and saving.
            AsposeLicenses.SetCellsLicense(m_logFilepath);
        }
        #region File opening and examining
        /// <summary>
        /// Tries each password in the set in enumeration order and returns the first workbook that
        /// loads. A wrong password moves on to the next candidate, and any other Cells error is
        /// rethrown to OpenFile. If every candidate is wrong, the result is null. With a null or
        /// empty set the file is opened without a password, so an encrypted file then fails inside
        /// the Workbook constructor.
        /// </summary>
        private Workbook OpenEncriptedFile(string sFile, HashSet<string> saPassword)
        {
            if (saPassword != null && saPassword.Any())
            {
                foreach (var pswd in saPassword)
                {
                    try
                    {
                        var lo = new LoadOptions()
                        {
                            Password = pswd,
                        };
                        return new Workbook(sFile, lo);
                    }
                    catch (CellsException exc)
                    {
                        // Only IncorrectPassword leads to the next password. For example, with
                        // candidates {a, b} where b is right, a throws IncorrectPassword and b
                        // returns the workbook.
                        if (exc != null && exc.Code == ExceptionType.IncorrectPassword)
                            continue;

                        throw exc;
                    }
                }
                // Reached only when every candidate raised IncorrectPassword; null tells the
                // caller that no password opened the file.
                return null;
            }
            else
            {
                return new Workbook(sFile);
            }
        }
        /// <summary>
        /// Opens the source file named in dataExchange, reports the outcome as an RC code and sets
        /// excelDoc on success. CSV files are parsed with TxtLoadOptions and never use passwords;
        /// every other extension goes through OpenEncriptedFile. Column auto-fit is applied to
        /// every worksheet when the matching CSV or XLS setting is on.
        /// </summary>
        private RC OpenFile(ITaskProc.CDataExchange dataExchange, out Workbook excelDoc)
        {
            excelDoc = null;
            LogMethodEntry();
            var sFile = dataExchange?.sFile;
            // A null dataExchange and an empty file name both end here, because the
            // null-conditional access above yields null.
            if (sFile.IsNullOrEmpty())
                return RC.ArgNull_sFile;
            //
            string sFileExt = FileTools.GetFileExt(sFile);
            //
            bool bAutoFitColumns = false;
            try
            {
                // The extension test ignores case, so ".CSV" also takes the CSV path.
                if (string.Compare(sFileExt, ".csv", true) == 0)
                {
                    string csvSeparator = (string)loadingSettings.GetValue("CSV.Separator");
                    // Only the first character of the CSV.Separator setting is used as the
                    // delimiter. For example, ";" and "; " both give ';'.
                    excelDoc = new Workbook(sFile, new TxtLoadOptions() { Separator = csvSeparator[0], LoadFilter = new LoadFilter(LoadDataFilterOptions.All) });
                    // Auto-fit comes from separate settings for CSV and for other formats, so the
                    // two can differ.
                    bAutoFitColumns = (bool)loadingSettings.GetValue("CSV.AutoFitColumns");
                }
                else
                {
                    excelDoc = OpenEncriptedFile(sFile, dataExchange?.saPassword);
                    bAutoFitColumns = (bool)loadingSettings.GetValue("XLS.AutoFitColumns");
                }
                //
                if (bAutoFitColumns)
                {
                    // Auto-fit changes column widths before any page setup or rendering, which can
                    // change how many pages each sheet renders to.
                    foreach (var ws in excelDoc.Worksheets)
                        ws.AutoFitColumns();
                }
            }
            catch (CellsException exc)
            {
                LogException(exc, sFile);
                // A wrong password clears bCanTryAnotherHelper; any other Cells error sets it, so
                // the caller may retry with another helper. Exceptions that are not CellsException
                // are not caught here and leave this method.
                switch (exc.Code)
                {
                    case ExceptionType.IncorrectPassword:
                        dataExchange.bCanTryAnotherHelper = false;
                        return RC.IncorrectPassword;
                    default:
                        dataExchange.bCanTryAnotherHelper = true;
                        return RC.CantOpenSrcFile;
                }
            }
            // Covers the case where OpenEncriptedFile returned null because no password matched.
            if (excelDoc == null)
                return RC.CantOpenSrcFile;
            return RC.Success;
        }
        #endregion File opening and examining
        #region Main conversion
        /// <summary>
        /// Saves the whole workbook to sOutFile with the given PDF options, limited to one page
        /// span when sPageRange is not "all". The page total comes from a WorkbookRender. If
        /// rendering fails, the error is logged and the total stays int.MaxValue, so the range is
        /// adopted against an unbounded document. Only the first span of the adopted range is
        /// exported.
        /// </summary>
        private void MyExportAsFixedFormat(Workbook wb, string sOutFile, PdfSaveOptions so, string sPageRange)
        {
            // Returns without writing for a null workbook or an empty path; the caller in DoExport
            // still records the output entry afterwards.
            if (wb == null || sOutFile.IsNullOrEmpty())
                return;
            //
            so.PageIndex = 0;
            // These defaults export the whole workbook; they are replaced only when a page range
            // other than "all" is given.
            so.PageCount = int.MaxValue;
            int nFirstPage = 0;
            int nLastPage = -1;
            if (string.Compare(sPageRange, "all", true) != 0)
            {
                int nPagesInDoc = int.MaxValue;
                try
                {
                    var imageOptions = new ImageOrPrintOptions
                    {
                        PrintingPage = PrintingPageType.Default,
                        PrintWithStatusDialog = false
                    };
                    WorkbookRender excelRenderer = new WorkbookRender(wb, imageOptions);
                    nPagesInDoc = excelRenderer.PageCount;
                }
                catch (Exception exc)
                {
                    LogException(exc);
                }
                //  Create the list of pages which are to be added into PDF.
                string newPageRange = Common.GetAdoptedPageRange(sPageRange, nPagesInDoc, 1, (bool)loadingSettings.GetValue("SkipRepeatedPages"));
                // The adopted range is parsed into spans with one-based m_nFirst and m_nLast
                // values.
                RangesCollection rc = new RangesCollection();
                rc.Add(newPageRange);
                if (rc.GetItemsQuantity() > 0)
                {
                    Range r0 = rc.GeItem(0);
                    nFirstPage = r0.m_nFirst;
                    nLastPage = r0.m_nLast;
                }
                // Converts the one-based first page to Aspose's zero-based PageIndex. For a first
                // span of 2 to 4, PageIndex is 1 and PageCount is 3.
                so.PageIndex = nFirstPage - 1;
                so.PageCount = nLastPage - nFirstPage + 1;
            }
            //
            if (LongPath.IsPathLong(sOutFile))
            {
                // Paths too long for the normal API are converted to the Win32 long-path form and
                // opened through CreateFile. The workbook is then saved into a FileStream over
                // that handle.
                sOutFile = LongPathHelpers.GetWin32LongPath(sOutFile);
                //  FILE_GENERIC_WRITE, CREATE_ALWAYS
                using (SafeFileHandle outFile = NativeMethods.Safe_CreateFile(sOutFile, 0x120116, 0, IntPtr.Zero, 2, 0, IntPtr.Zero))
                {
                    if (outFile.IsInvalid)
                    {
                        // Turns the invalid handle into an exception, so nothing is saved and the
                        // caller's catch reports the failure.
                        LongPathHelpers.ThrowWin32Exception();
                    }
                    using (FileStream myFileStream = new FileStream(outFile, FileAccess.Write))
                    {
                        wb.Save(myFileStream, so);
                    }
                }
            }
            else
            {
                // Paths of normal length are saved directly by file name.
                wb.Save(sOutFile, so);
            }
        }
        /// <summary>
        /// Exports one sheet by copying it into the first sheet of a new, otherwise empty workbook
        /// and saving that workbook, so the output holds only this sheet. PageIndex and PageCount
        /// in so therefore count pages of this single sheet.
        /// </summary>
        private void MyExportAsFixedFormat(Worksheet ws, string sOutFile, SaveOptions so)
        {
            using (var wb = new Workbook())
            {
                wb.Worksheets[0].Copy(ws);
                wb.Save(sOutFile, so);
            }
        }
        /// <summary>
        /// Uses the same page-range logic as the workbook overload of MyExportAsFixedFormat, but
        /// the page total comes from a SheetRender of ws alone. excelDoc is checked for null and
        /// not otherwise used. so is dereferenced at once; DoExport only reaches this method for
        /// PDF output, where pdfSaveOptions has been created.
        /// </summary>
        private RC DoExportWorkSheet(Workbook excelDoc, Worksheet ws, string sOutFile, PdfSaveOptions so, string sPageRange)
        {
            LogMethodEntry();
            if (excelDoc == null || ws == null || sOutFile.IsNullOrEmpty())
                return RC.InvalidSomethingArg;
            //
            so.PageIndex = 0;
            so.PageCount = int.MaxValue;
            int nFirstPage = 0;
            int nLastPage = -1;
            if (string.Compare(sPageRange, "all", true) != 0)
            {
                int nPagesInDoc = int.MaxValue;
                try
                {
                    var imageOptions = new ImageOrPrintOptions
                    {
                        PrintingPage = PrintingPageType.Default,
                        PrintWithStatusDialog = false
                    };
                    SheetRender excelRenderer = new SheetRender(ws, imageOptions);
                    nPagesInDoc = excelRenderer.PageCount;
                }
                catch (Exception exc)
                {
                    LogException(exc);
                }
                //  Create the list of pages which are to be added into PDF.
                string newPageRange = Common.GetAdoptedPageRange(sPageRange, nPagesInDoc, 1, (bool)loadingSettings.GetValue("SkipRepeatedPages"));
                RangesCollection rc = new RangesCollection();
                rc.Add(newPageRange);
                if (rc.GetItemsQuantity() > 0)
                {
                    Range r0 = rc.GeItem(0);
                    nFirstPage = r0.m_nFirst;
                    nLastPage = r0.m_nLast;
                }
                so.PageIndex = nFirstPage - 1;
                so.PageCount = nLastPage - nFirstPage + 1;
            }
            // An export failure is logged and reported as ConvertFile_Failed, so callers do not
            // record the output.
            try
            {
                MyExportAsFixedFormat(ws, sOutFile, so);
            }
            catch (Exception exc)
            {
                LogException(exc);
                return RC.ConvertFile_Failed;
            }
            return RC.Success;
        }
        /// <summary>
        /// Applies paper size, orientation, color, headings, comments, gridlines and scaling to
        /// ws.PageSetup. Errors are logged and swallowed, and the method returns true in every
        /// case, so settings applied before an error stay in place.
        /// </summary>
        private bool ChangeWSPageSetup(Worksheet ws, string sPrinterName, int nPaperSizeID, ITaskProc.EPageOrientation nPageOrientation, ITaskProc.EScaleMode nScaleMode, int nZoomPercent, ITaskProc.EPrinterColorMode nColorMode)
        {
            LogMethodEntry();
            try
            {
                PageSetup ps = ws.PageSetup;
                //
                if (nPaperSizeID >= 0 || nPaperSizeID == -1)
                {
                    // Paper size is changed only for IDs of 0 or more, or exactly -1. DoExport
                    // passes -2, so exports keep the sheet's own paper size. The size is looked up
                    // for the named printer, and a null result leaves the size unchanged.
                    var printerPaperSize = m_PrintersAbilities.GetPageSize(sPrinterName, (ITaskProc.EPaperSizeId)nPaperSizeID);
                    if (printerPaperSize != null)
                    {
                        // A raw kind of 0 is treated as a custom size, and its Width and Height
                        // are divided by 100, so 850 by 1100 becomes 8.5 by 11. Any other raw kind
                        // is cast straight to PaperSizeType.
                        InfoLog("New PageSize = " + printerPaperSize.ToString());
                        //  Since Aspose.Cells 18.12 Standard and Aspose.Cells 18.10 Express then the member nPaperSize is obsolete, use PaperSizeType instead.
                        if (printerPaperSize.RawKind == 0)   //Custom
                            ps.CustomPaperSize(printerPaperSize.Width / 100.0, printerPaperSize.Height / 100.0);
                        else
                            ps.PaperSize = (PaperSizeType)printerPaperSize.RawKind;
                    }
                }
                //
                switch (nPageOrientation)
                {
                    case ITaskProc.EPageOrientation.Landscape:
                        ps.Orientation = PageOrientationType.Landscape;//Print the document by landscape orientation
                        break;
                    case ITaskProc.EPageOrientation.Portrait:
                        ps.Orientation = PageOrientationType.Portrait; //Print the document by portrait orientation
                        break;
                    // AsInDocument and any unlisted value keep the orientation stored in the
                    // sheet.
                    case ITaskProc.EPageOrientation.AsInDocument:
                        break;
                    default:
                        break;
                }
                //  Color mode setting
                switch (nColorMode)
                {
                    // Color modes other than these two leave BlackAndWhite as stored in the sheet.
                    case ITaskProc.EPrinterColorMode.Grayscale:
                        ps.BlackAndWhite = true;
                        break;
                    case ITaskProc.EPrinterColorMode.Color:
                        ps.BlackAndWhite = false;
                        break;
                }
                // Headings, comment placement and gridlines come from the loading settings, not
                // from the print or export request, and are set on every call.
                ps.PrintHeadings = (bool)loadingSettings.GetValue("XLS.PrintHeadings");
                // The setting is read as an int and cast to XlPrintLocation; a value matching none
                // of the three cases leaves PrintComments unchanged.
                var printCommentsMode = (Constants.XlPrintLocation)(int)loadingSettings.GetValue("XLS.PrintComments");
                switch (printCommentsMode)
                {
                    case Constants.XlPrintLocation.xlPrintNoComments:
                        ps.PrintComments = PrintCommentsType.PrintNoComments;
                        break;
                    case Constants.XlPrintLocation.xlPrintSheetEnd:
                        ps.PrintComments = PrintCommentsType.PrintSheetEnd;
                        break;
                    case Constants.XlPrintLocation.xlPrintInPlace:
                        ps.PrintComments = PrintCommentsType.PrintInPlace;
                        break;
                }
                var printGridLines = (bool)loadingSettings.GetValue("XLS.Gridlines");
                ps.PrintGridlines = printGridLines;
                switch (nScaleMode)
                {
                    // Shrink, Fit and Fill all fit the sheet onto one page wide by one page tall.
                    // ZoomLevel sets both fit counts to 0 and applies the zoom percent, and any
                    // other mode keeps the sheet's scaling.
                    case ITaskProc.EScaleMode.Shrink:
                    case ITaskProc.EScaleMode.Fit:
                        ps.FitToPagesWide = 1;
                        ps.FitToPagesTall = 1;
                        break;
                    case ITaskProc.EScaleMode.Fill:
                        ps.FitToPagesWide = 1;
                        ps.FitToPagesTall = 1;
                        break;
                    case ITaskProc.EScaleMode.ZoomLevel:
                        ps.FitToPagesWide = 0;
                        ps.FitToPagesTall = 0;
                        ps.Zoom = nZoomPercent;
                        break;
                    default:
                        break;
                }
            }
            catch (Exception exc)
            {
                LogException(exc);
            }
            return true;
        }
        /// <summary>
        /// Runs ChangeWSPageSetup on each visible worksheet, so hidden sheets keep their page
        /// setup. The per-sheet call swallows its own errors, so false comes back only when walking
        /// the collection throws.
        /// </summary>
        private bool ChangeWBPageSetup(Workbook excelDoc, string sPrinterName, int nPaperSizeID, ITaskProc.EPageOrientation nPageOrientation, ITaskProc.EScaleMode nScaleMode, int nZoomPercent, ITaskProc.EPrinterColorMode nColorMode)
        {
            try
            {
                foreach (Aspose.Cells.Worksheet ws in excelDoc.Worksheets)
                {
                    if (ws.VisibilityType == VisibilityType.Visible)
                        ChangeWSPageSetup(ws, sPrinterName, nPaperSizeID, nPageOrientation, nScaleMode, nZoomPercent, nColorMode);
                }
            }
            catch (Exception exc)
            {
                LogException(exc);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Writes the output files for one conversion and records each one in
        /// dataExchange.saOutFilesList. XLSX, ODS and CSV save the whole workbook in one step. PDF
        /// output goes through the sheet selection in XLS.WorksheetNames, checked as "*default*",
        /// then "*selected*", then a list of names, then "*all*". Export page setup uses the
        /// XLS.Export* settings with no printer name, paper size -2 and color mode Color. When
        /// GenerateFilePath returns false, its path is still listed with zero length and counts as
        /// success, with nothing written.
        /// </summary>
        private RC DoExport(Workbook excelDoc, ref ITaskProc.Convert_DataExchange dataExchange, int outFileType, string sOutFileExt)
        {
            LogMethodEntry();
            // UnknownError stays the result when the selected-sheets or named-sheets branch
            // matches no sheet, because nothing assigns RetCode then.
            RC RetCode = RC.UnknownError;
            // Holds the code of the last failing sheet. It takes priority over RetCode in the
            // final result, so a later success does not hide a failure.
            RC sheetsError = RC.Success;
            // Holds the paths that GenerateFilePath declined; after a merge these files are kept
            // rather than deleted as intermediates.
            List<string> skippedFiles = new List<string>();
            string sFullOutFilepath = null;
            //
            List<string> saWorksheets = (List<string>)loadingSettings.GetValue("XLS.WorksheetNames");
            bool bSplitWorksheets = (bool)loadingSettings.GetValue("XLS.SplitWorksheets");
            //
            string printerName = null;
            ITaskProc.EScaleMode scaleMode = (ITaskProc.EScaleMode)(int)loadingSettings.GetValue("XLS.ExportScaleMode");
            int zoomPercent = (int)loadingSettings.GetValue("XLS.ExportZoomPercent");
            //
            int paperSizeID = -2;
            //
            ITaskProc.EPageOrientation pageOrientation = (ITaskProc.EPageOrientation)loadingSettings.GetValue("XLS.ExportPageOrientation");
            ITaskProc.EPrinterColorMode printerColorMode = ITaskProc.EPrinterColorMode.Color;
            //
            PdfSaveOptions pdfSaveOptions = null;
            ITaskProc.CSaveSettings saveSettings = (ITaskProc.CSaveSettings)dataExchange.SaveSettings;
            //
            SaveFormat bigType = (SaveFormat)255;
            switch (outFileType)
            {
                case 51:    //  xlsx
                    bigType = SaveFormat.Xlsx;
                    break;
                case 6:     //  csv
                    bigType = SaveFormat.Csv;
                    break;
                case xlTypeODS:
                    bigType = SaveFormat.Ods;
                    break;
            }
            //
            switch (outFileType)
            {
                case 51:
                case 6:
                case xlTypeODS:
                    {
                        //  Create destination file name
                        if (!Common.GenerateFilePath(new PathGeneratorInfo(saveSettings.nOverwriteExistingFile, dataExchange.sFile, sOutFileExt, 0, saveSettings.sOutFolder, 0), m_logFilepath, dataExchange.mw, ref sFullOutFilepath))
                        {
                            dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(sFullOutFilepath, 0, DateTime.MinValue, dataExchange.mw.Clone(), 0, DateTime.MinValue, -1));
                            return RC.Success;
                        }
                        // XlsSaveOptions carries the chosen SaveFormat, so the same call writes
                        // XLSX, CSV or ODS. Sheet selection and page setup are not applied to
                        // these formats.
                        excelDoc.Save(sFullOutFilepath, new XlsSaveOptions(bigType));
                        dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(sFullOutFilepath, 0, DateTime.MinValue, dataExchange.mw.Clone(), 0, DateTime.MinValue, -1));
                        return RC.Success;
                    }
                case 0:     //  pdf
                    {
                        pdfSaveOptions = new PdfSaveOptions()
                        {
                            OptimizationType = Aspose.Cells.Rendering.PdfOptimizationType.Standard
                        };
                        // ConvertFileInternal passes selector 0 only when SaveSettings is exactly
                        // CPDFSaveSettings, so this cast holds.
                        var pdfFormat = ((ITaskProc.CPDFSaveSettings)dataExchange.SaveSettings).pdfFormat;
                        // Compliance starts as None; only PDF/A-1a and PDF/A-1b map to a
                        // compliance level, and other formats produce plain PDF.
                        pdfSaveOptions.Compliance = Aspose.Cells.Rendering.PdfCompliance.None;
                        switch (pdfFormat)
                        {
                            case Utils.FileFormat.PDF.Format.PDF_A_1A:
                                pdfSaveOptions.Compliance = Aspose.Cells.Rendering.PdfCompliance.PdfA1a;
                                break;
                            case Utils.FileFormat.PDF.Format.PDF_A_1B:
                                pdfSaveOptions.Compliance = Aspose.Cells.Rendering.PdfCompliance.PdfA1b;
                                break;
                        }
                        break;
                    }
                default:
                    return RC.BadFileType;
            }
            //  Export current WS only
            if (ExcelHelper.FindStringInList(saWorksheets, "*default*", true))
            {
                try
                {
                    // The active sheet is exported on its own, and its name is passed to
                    // GenerateFilePath for the output name.
                    Worksheet ws = excelDoc.Worksheets[excelDoc.Worksheets.ActiveSheetIndex];
                    string wsName = ws.Name;
                    InfoLog("AsposeCellsHelper.DoExport() attempts to process worksheet '" + wsName + "'");
                    //
                    if (!Common.GenerateFilePath(new PathGeneratorInfo(saveSettings.nOverwriteExistingFile, dataExchange.sFile, sOutFileExt, 0, saveSettings.sOutFolder, 0, wsName), m_logFilepath, dataExchange.mw, ref sFullOutFilepath))
                    {
                        dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(sFullOutFilepath, 0, DateTime.MinValue, dataExchange.mw.Clone(), 0, DateTime.MinValue, -1));
                        return RC.Success;
                    }
                    //  Prepare WS to export.
                    ChangeWSPageSetup(ws, printerName, paperSizeID, pageOrientation, scaleMode, zoomPercent, printerColorMode);
                    //
                    RetCode = DoExportWorkSheet(excelDoc, ws, sFullOutFilepath, pdfSaveOptions, saveSettings.sPageRange);
                    if (RetCode == RC.Success)
                        dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(sFullOutFilepath, FileTools.GetFileLength(sFullOutFilepath), DateTime.MinValue, dataExchange.mw.Clone(), 0, DateTime.MinValue, -1));
                    return RetCode;
                }
                catch (Exception exc)
                {
                    // The exception is logged, not returned. Control then falls through to the
                    // "*selected*" and later checks, so a list holding only "*default*" continues
                    // into the named-sheets branch.
                    LogException(exc, dataExchange.sFile);
                }
            }
            // Each selected sheet is exported to its own file named after the sheet. A sheet
            // failure is stored in sheetsError, and the loop goes on with the next sheet.
            if (ExcelHelper.FindStringInList(saWorksheets, "*selected*", true))
            {
                foreach (Worksheet ws in excelDoc.Worksheets)
                {
                    if (ws.IsSelected)
                    {
                        InfoLog("AsposeCellsHelper.DoExport() attempts to process worksheet '" + ws.Name + "'");
                        if (!Common.GenerateFilePath(new PathGeneratorInfo(saveSettings.nOverwriteExistingFile, dataExchange.sFile, sOutFileExt, 0, saveSettings.sOutFolder, 0, ws.Name), m_logFilepath, dataExchange.mw, ref sFullOutFilepath))
                        {
                            dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(sFullOutFilepath, 0, DateTime.MinValue, dataExchange.mw.Clone(), 0, DateTime.MinValue, -1));
                            RetCode = RC.Success;
                            // Recorded so the merge step below does not delete a file that this
                            // run did not write.
                            skippedFiles.Add(sFullOutFilepath);
                        }
                        else
                        {
                            try
                            {
                                //  Prepare WS to export.
                                ChangeWSPageSetup(ws, printerName, paperSizeID, pageOrientation, scaleMode, zoomPercent, printerColorMode);
                                //
                                RetCode = DoExportWorkSheet(excelDoc, ws, sFullOutFilepath, pdfSaveOptions, saveSettings.sPageRange);
                                if (RetCode == RC.Success)
                                    dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(sFullOutFilepath, FileTools.GetFileLength(sFullOutFilepath), DateTime.MinValue, dataExchange.mw.Clone(), 0, DateTime.MinValue, -1));
                                else
                                    sheetsError = RetCode;
                            }
                            catch (Exception exc)
                            {
                                LogException(exc, dataExchange.sFile);
                                sheetsError = RC.ConvertFile_Failed;
                            }
                        }
                    }
                }
                //  Combine pages if need 
                if ((bSplitWorksheets == false) && (dataExchange.saOutFilesList.Count > 1))
                {
                    // With splitting off and more than one output, the per-sheet PDFs are merged
                    // by the PDF helper over all pages. The list to merge includes entries added
                    // for declined paths as well as freshly written files.
                    var combineData = new ITaskProc.Combine_DataExchange()
                    {
                        helperID = ITaskProc.EHelperID.PatagamesPdfium,
                        sFile = dataExchange.sFile,
                        mw = dataExchange.mw.Clone(),
                        SaveSettings = new ITaskProc.CPDFSaveSettings()
                        {
                            sPageRange = "all",
                            sOutFolder = saveSettings.sOutFolder,
                            nOverwriteExistingFile = ExistingFileActions.CreateNewFile
                        }
                    };
                    // The name template is replaced so the merged file is named after the source
                    // file and destination extension rather than after a sheet.
                    combineData.mw.outFileNameTemplate = "{SrcFileName}.{DstFileExt}";
                    combineData.saFilesList = new List<ITaskProc.Combine_DataExchange.InputFileInfo>();
                    foreach (var file in dataExchange.saOutFilesList)
                    {
                        combineData.saFilesList.Add(new ITaskProc.Combine_DataExchange.InputFileInfo()
                        {
                            filepath = file.m_sFileName
                        });
                    }
                    // On success the merged result replaces the per-sheet list. On failure the
                    // per-sheet files stay, and RetCode carries the merge error unless a sheet had
                    // already failed.
                    RetCode = m_PDFHelper.CombineFilesList(ref combineData, loadingSettings);
                    if (RetCode == RC.Success)
                    {
                        //  Delete intermediate files
                        foreach (var file in combineData.saFilesList)
                            if (!skippedFiles.Contains(file.filepath))
                                file.filepath.DeleteFile();
                        dataExchange.saOutFilesList.Clear();
                        dataExchange.saOutFilesList = combineData.saOutFilesList;
                    }
                }
                // For example, sheet A fails with ConvertFile_Failed and sheet B succeeds: RetCode
                // is Success, but sheetsError makes the result ConvertFile_Failed.
                return sheetsError != RC.Success ? sheetsError : RetCode;
            }
            else if (!ExcelHelper.FindStringInList(saWorksheets, "*all*", true))
            {
                //  Export all WSs or subset of WSs
                foreach (Worksheet ws in excelDoc.Worksheets)
                {
                    // A listed name with no matching sheet is not used. Listed sheets are exported
                    // whether visible or hidden.
                    if (ExcelHelper.FindStringInList(saWorksheets, ws.Name, true))
                    {
                        InfoLog("AsposeCellsHelper.DoExport() attempts to process worksheet '" + ws.Name + "'");
                        //
                        if (!Common.GenerateFilePath(new PathGeneratorInfo(saveSettings.nOverwriteExistingFile, dataExchange.sFile, sOutFileExt, 0, saveSettings.sOutFolder, 0, ws.Name), m_logFilepath, dataExchange.mw, ref sFullOutFilepath))
                        {
                            dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(sFullOutFilepath, 0, DateTime.MinValue, dataExchange.mw.Clone(), 0, DateTime.MinValue, -1));
                            RetCode = RC.Success;
                            skippedFiles.Add(sFullOutFilepath);
                        }
                        else
                        {
                            try
                            {
                                //  Prepare WS to export.
                                ChangeWSPageSetup(ws, printerName, paperSizeID, pageOrientation, scaleMode, zoomPercent, printerColorMode);
                                //
                                RetCode = DoExportWorkSheet(excelDoc, ws, sFullOutFilepath, pdfSaveOptions, saveSettings.sPageRange);
                                if (RetCode == RC.Success)
                                    dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(sFullOutFilepath, FileTools.GetFileLength(sFullOutFilepath), DateTime.MinValue, dataExchange.mw.Clone(), 0, DateTime.MinValue, -1));
                                else
                                    sheetsError = RetCode;
                            }
                            catch (Exception exc)
                            {
                                LogException(exc, dataExchange.sFile);
                                sheetsError = RC.ConvertFile_Failed;
                            }
                        }
                    }
                }
                //  Combine pages if need 
                if ((bSplitWorksheets == false) && (dataExchange.saOutFilesList.Count > 1))
                {
                    // Same merge as in the selected-sheets branch, applied to the named sheets.
                    var combineData = new ITaskProc.Combine_DataExchange()
                    {
                        helperID = ITaskProc.EHelperID.PatagamesPdfium,
                        sFile = dataExchange.sFile,
                        mw = dataExchange.mw.Clone(),
                        SaveSettings = new ITaskProc.CPDFSaveSettings()
                        {
                            sPageRange = "all",
                            sOutFolder = saveSettings.sOutFolder,
                            nOverwriteExistingFile = ExistingFileActions.CreateNewFile
                        }
                    };
                    combineData.mw.outFileNameTemplate = "{SrcFileName}.{DstFileExt}";
                    combineData.saFilesList = new List<ITaskProc.Combine_DataExchange.InputFileInfo>();
                    foreach (var file in dataExchange.saOutFilesList)
                    {
                        combineData.saFilesList.Add(new ITaskProc.Combine_DataExchange.InputFileInfo()
                        {
                            filepath = file.m_sFileName
                        });
                    }
                    RetCode = m_PDFHelper.CombineFilesList(ref combineData, loadingSettings);
                    if (RetCode == RC.Success)
                    {
                        //  Delete intermediate files
                        foreach (var file in combineData.saFilesList)
                            if (!skippedFiles.Contains(file.filepath))
                                file.filepath.DeleteFile();
                        dataExchange.saOutFilesList.Clear();
                        dataExchange.saOutFilesList = combineData.saOutFilesList;
                    }
                }
                return sheetsError != RC.Success ? sheetsError : RetCode;
            }
            else
            {
                // "*all*" with splitting on writes one PDF per visible sheet and never merges;
                // hidden sheets are skipped.
                if (bSplitWorksheets)
                {
                    //  Export all, WSs in diffeent files
                    foreach (Worksheet ws in excelDoc.Worksheets)
                    {
                        if (ws.VisibilityType == VisibilityType.Visible)
                        {
                            InfoLog("AsposeCellsHelper.DoExport() attempts to process worksheet '" + ws.Name + "'");
                            if (!Common.GenerateFilePath(new PathGeneratorInfo(saveSettings.nOverwriteExistingFile, dataExchange.sFile, sOutFileExt, 0, saveSettings.sOutFolder, 0, ws.Name), m_logFilepath, dataExchange.mw, ref sFullOutFilepath))
                            {
                                dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(sFullOutFilepath, 0, DateTime.MinValue, dataExchange.mw.Clone(), 0, DateTime.MinValue, -1));
                                // Declined paths are not added to skippedFiles here, because this
                                // branch never merges and deletes nothing.
                                RetCode = RC.Success;
                            }
                            else
                            {
                                try
                                {
                                    //  Prepare WS to export.
                                    ChangeWSPageSetup(ws, printerName, paperSizeID, pageOrientation, scaleMode, zoomPercent, printerColorMode);
                                    //
                                    RetCode = DoExportWorkSheet(excelDoc, ws, sFullOutFilepath, pdfSaveOptions, saveSettings.sPageRange);
                                    if (RetCode == RC.Success)
                                        dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(sFullOutFilepath, FileTools.GetFileLength(sFullOutFilepath), DateTime.MinValue, dataExchange.mw.Clone(), 0, DateTime.MinValue, -1));
                                    else
                                        sheetsError = RetCode;
                                }
                                catch (Exception exc)
                                {
                                    LogException(exc, dataExchange.sFile);
                                    sheetsError = RC.ConvertFile_Failed;
                                }
                            }
                        }
                    }
                    // A failed sheet's code is returned even when a later sheet succeeds.
                    return sheetsError != RC.Success ? sheetsError : RetCode;
                }
                else
                {
                    //
                    if (!Common.GenerateFilePath(new PathGeneratorInfo(saveSettings.nOverwriteExistingFile, dataExchange.sFile, sOutFileExt, 0, saveSettings.sOutFolder, 0), m_logFilepath, dataExchange.mw, ref sFullOutFilepath))
                    {
                        dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(sFullOutFilepath, 0, DateTime.MinValue, dataExchange.mw.Clone(), 0, DateTime.MinValue, -1));
                        return RC.Success;
                    }
                    // Page setup goes to every visible sheet, and the whole workbook is saved as
                    // one PDF, limited to the first span of sPageRange.
                    try
                    {
                        //  Prepare WS to export.
                        ChangeWBPageSetup(excelDoc, printerName, paperSizeID, pageOrientation, scaleMode, zoomPercent, printerColorMode);
                        //
                        MyExportAsFixedFormat(excelDoc, sFullOutFilepath, pdfSaveOptions, saveSettings.sPageRange);
                        dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(sFullOutFilepath, FileTools.GetFileLength(sFullOutFilepath), DateTime.MinValue, dataExchange.mw.Clone(), 0, DateTime.MinValue, -1));
                    }
                    catch (Exception exc)
                    {
                        LogException(exc, dataExchange.sFile);
                        return RC.ConvertFile_Failed;
                    }
                    // Success is returned only when the save did not throw.
                    return RC.Success;
                }
            }
        }
        /// <summary>
        /// Maps the exact runtime type of SaveSettings to a DoExport selector. A subclass of one of
        /// these types matches none of the tests and yields BadFileType. A null extension from
        /// Common.GetFileExt stops before any export, and exceptions from DoExport become
        /// ConvertFile_Failed.
        /// </summary>
        private RC ConvertFileInternal(Workbook excelDoc, ITaskProc.Convert_DataExchange dataExchange)
        {
            LogMethodEntry();
            string sOutFileExt = Common.GetFileExt(dataExchange.SaveSettings);
            if (sOutFileExt == null)
                return RC.OutFiltersNotFound;
            try
            {
                Type outType = dataExchange.SaveSettings.GetType();
                if (outType == typeof(ITaskProc.CPDFSaveSettings))
                    return DoExport(excelDoc, ref dataExchange, 0, sOutFileExt);
                if (outType == typeof(ITaskProc.CODSSaveSettings))
                    return DoExport(excelDoc, ref dataExchange, xlTypeODS, sOutFileExt);
                if (outType == typeof(ITaskProc.CXLSXSaveSettings))
                    return DoExport(excelDoc, ref dataExchange, 51, sOutFileExt);
                if (outType == typeof(ITaskProc.CCSVSaveSettings))
                    return DoExport(excelDoc, ref dataExchange, 6, sOutFileExt);
            }
            catch (Exception exc)
            {
                LogException(exc, dataExchange.sFile);
                return RC.ConvertFile_Failed;
            }
            return RC.BadFileType;
        }
        /// <summary>
        /// Shared path for every public operation: set the license, open the file, run the callback
        /// on the open workbook, then dispose it. If opening fails, the OpenFile code is returned
        /// and fpf is not called.
        /// </summary>
        private RC ProcessFile(ITaskProc.CDataExchange dataExchange, Func<object, ITaskProc.CDataExchange, RC> fpf)
        {
            LogMethodEntry();
            SetLicense();
            //
            RC ret = OpenFile(dataExchange, out Workbook excelDoc);
            if (ret != RC.Success)
                return ret;
            ret = fpf(excelDoc, dataExchange);
            // The workbook is disposed as soon as fpf returns, so fpf must not keep a reference to
            // it.
            excelDoc.Dispose();
            return ret;
        }
        #endregion Main conversion
        #region Calculation of Page Quantity
        /// <summary>
        /// Adds up the rendered pages of the chosen sheets, each reduced by sPageRange through
        /// Common.CalculateTotalPagesQuantity. The checks run in the order "*all*", "*default*",
        /// "*selected*", names, which differs from DoExport's order. A list holding both "*all*"
        /// and "*default*" therefore counts all sheets here. Errors are logged and reported as
        /// UnknownError.
        /// </summary>
        private RC CalculateTotalPagesQuantityInternal(Workbook excelDoc, ITaskProc.GetInfo_DataExchange dataExchange)
        {
            try
            {
                var imageOptions = new ImageOrPrintOptions
                {
                    PrintingPage = PrintingPageType.Default
                };
                //  2015-08-17 Retrieve list of requested worksheets
                List<string> saWorksheets = (List<string>)loadingSettings.GetValue("XLS.WorksheetNames");
                //
                if (ExcelHelper.FindStringInList(saWorksheets, "*all*", true))
                {
                    // Every sheet is counted, visible or hidden, and the counts are added to
                    // whatever nPages held on entry.
                    foreach (var ws in excelDoc.Worksheets)
                    {
                        SheetRender excelRenderer = new SheetRender(ws, imageOptions);
                        dataExchange.nPages += Common.CalculateTotalPagesQuantity(excelRenderer.PageCount, dataExchange.sPageRange, 1);
                    }
                    return RC.Success;
                }
                else if (ExcelHelper.FindStringInList(saWorksheets, "*default*", true))
                {
                    var ws = excelDoc.Worksheets[excelDoc.Worksheets.ActiveSheetIndex];
                    SheetRender excelRenderer = new SheetRender(ws, imageOptions);
                    // The active sheet's count replaces nPages rather than adding to it.
                    dataExchange.nPages = Common.CalculateTotalPagesQuantity(excelRenderer.PageCount, dataExchange.sPageRange, 1);
                    return RC.Success;
                }
                else if (ExcelHelper.FindStringInList(saWorksheets, "*selected*", true))
                {
                    foreach (Worksheet ws in excelDoc.Worksheets)
                    {
                        if (ws.IsSelected)
                        {
                            SheetRender excelRenderer = new SheetRender(ws, imageOptions);
                            dataExchange.nPages += Common.CalculateTotalPagesQuantity(excelRenderer.PageCount, dataExchange.sPageRange, 1);
                        }
                    }
                    return RC.Success;
                }
                else
                {
                    //  WSs per list
                    dataExchange.nPages = 0;
                    // nPages was reset just above, so only the named sheets are summed.
                    foreach (Worksheet ws in excelDoc.Worksheets)
                    {
                        if (ExcelHelper.FindStringInList(saWorksheets, ws.Name, true))
                        {
                            SheetRender excelRenderer = new SheetRender(ws, imageOptions);
                            dataExchange.nPages += Common.CalculateTotalPagesQuantity(excelRenderer.PageCount, dataExchange.sPageRange, 1);
                        }
                    }
                    return RC.Success;
                }
            }
            catch (Exception exc)
            {
                LogException(exc, dataExchange.sFile);
            }
            return RC.UnknownError;
        }
        #endregion Calculation of Page Quantity
        #region Print
        /// <summary>
        /// Applies print page setup to every visible sheet, then prints the workbook as one job or
        /// as one job per page span. For "all", the printed count is the total pages times the
        /// copies. For other ranges, a new WorkbookRender limited to each span is sent to the
        /// printer. nPrintedPages is then set from the page list that GetPagesListFromRanges builds
        /// from the adopted range, the reverse-order flag and the selection mode.
        /// </summary>
        private RC PrintWorkBook(Workbook excelDoc, ITaskProc.Print_DataExchange dataExchange, PrinterSettings ps)
        {
            LogMethodEntry();
            int PageNum = 0;
            //
            ChangeWBPageSetup(excelDoc, dataExchange.PrintSettings.sPrinterName, dataExchange.PrintSettings.nPaperSizeID, dataExchange.PrintSettings.nPageOrientation, dataExchange.PrintSettings.nScaleMode, dataExchange.PrintSettings.nZoomPercent, dataExchange.PrintSettings.nColorMode);
            //
            try
            {
                //  PrintingPageType.
                //      Default - Prints all pages of the document.
                //      IgnoreNonPrintingObjects - Does not print the controls that are non-printing
                var imageOptions = new ImageOrPrintOptions
                {
                    PrintingPage = PrintingPageType.Default,
                    PrintWithStatusDialog = false
                };
                WorkbookRender excelRenderer = new WorkbookRender(excelDoc, imageOptions);
                PageNum = excelRenderer.PageCount;
                //
                if (string.Compare(dataExchange.PrintSettings.sPageRange, "all", true) == 0)
                {   //  Print all pages of the document.
                    excelRenderer.ToPrinter(ps, FileTools.GetFileNameExt(dataExchange.sFile));
                    dataExchange.nPrintedPages = PageNum * ps.Copies;
                    return RC.Success;
                }
                //  Create the list of pages which are to be printed.
                RangesCollection rc = new RangesCollection();
                string newPageRange = Common.GetAdoptedPageRange(dataExchange.PrintSettings.sPageRange, PageNum, 1, (bool)loadingSettings.GetValue("SkipRepeatedPages"));
                rc.Add(newPageRange);
                int nRanges = rc.GetItemsQuantity();
                // An adopted range with no spans means nothing to print and is reported before any
                // job is sent.
                if (nRanges < 1)
                {
                    return RC.PageRange_NoPages;
                }
                // For example, spans 1-2 and 5-6 give two jobs, one with PageIndex 0 and PageCount
                // 2 and one with PageIndex 4 and PageCount 2. nPrintedPages is recomputed from the
                // whole range on each pass, so its final value does not depend on the number of
                // spans.
                for (int i = 0; i <= nRanges - 1; i++)
                {
                    Range r = rc.GeItem(i);
                    var iOptions = new ImageOrPrintOptions
                    {
                        PrintingPage = PrintingPageType.Default,
                        PageIndex = r.m_nFirst - 1,
                        PageCount = r.m_nLast - r.m_nFirst + 1,
                        PrintWithStatusDialog = false
                    };
                    excelRenderer = new WorkbookRender(excelDoc, iOptions);
                    excelRenderer.ToPrinter(ps, FileTools.GetFileNameExt(dataExchange.sFile));
                    List<int> paGetPages = Common.GetPagesListFromRanges(PageNum, newPageRange, (dataExchange.PrintSettings.nReverseOrder) != 0, dataExchange.PrintSettings.nPageRangeSelection, 1, (bool)loadingSettings.GetValue("SkipRepeatedPages"));
                    dataExchange.nPrintedPages = paGetPages.Count * ps.Copies;
                }
            }
            catch (Exception exc)
            {
                LogException(exc, dataExchange.sFile);
                // A print failure lets the caller try another helper.
                dataExchange.bCanTryAnotherHelper = true;
                return RC.PrintFile_Failed;
            }
            return RC.Success;
        }
        /// <summary>
        /// Single-sheet version of PrintWorkBook: page setup for ws, then one job for all pages or
        /// one job per span. nPrintedPages is increased rather than set, so PrintFileInternal
        /// resets it to 0 and the counts of several sheets add up. Copies come from
        /// PrintSettings.nCopies, the same number FillPrinterSettings placed in ps.
        /// </summary>
        private RC PrintWorkSheet(Worksheet ws, ITaskProc.Print_DataExchange dataExchange, PrinterSettings ps)
        {
            LogMethodEntry();
            ChangeWSPageSetup(ws, dataExchange.PrintSettings.sPrinterName, dataExchange.PrintSettings.nPaperSizeID, dataExchange.PrintSettings.nPageOrientation, dataExchange.PrintSettings.nScaleMode, dataExchange.PrintSettings.nZoomPercent, dataExchange.PrintSettings.nColorMode);
            //
            try
            {
                //  PrintingPageType.
                //      Default - Prints all pages of the document.
                //      IgnoreNonPrintingObjects - Does not print the controls that are non-printing
                var imageOptions = new ImageOrPrintOptions
                {
                    PrintingPage = PrintingPageType.Default,
                    PrintWithStatusDialog = false
                };
                SheetRender excelRenderer = new SheetRender(ws, imageOptions);
                int nPagesCount = excelRenderer.PageCount;
                if (string.Compare(dataExchange.PrintSettings.sPageRange, "all", true) == 0)
                {   //  Print all pages of the document.
                    excelRenderer.ToPrinter(ps, FileTools.GetFileNameExt(dataExchange.sFile));
                    dataExchange.nPrintedPages += nPagesCount * dataExchange.PrintSettings.nCopies;
                    return RC.Success;
                }
                //  Create the list of pages which are to be printed.
                RangesCollection rc = new RangesCollection();
                string newPageRange = Common.GetAdoptedPageRange(dataExchange.PrintSettings.sPageRange, nPagesCount, 1, (bool)loadingSettings.GetValue("SkipRepeatedPages"));
                rc.Add(newPageRange);
                int nRanges = rc.GetItemsQuantity();
                if (nRanges < 1)
                {
                    return RC.PageRange_NoPages;
                }
                for (int i = 0; i <= nRanges - 1; i++)
                {
                    Range r = rc.GeItem(i);
                    var iOptions = new ImageOrPrintOptions
                    {
                        PrintingPage = PrintingPageType.Default,
                        PageIndex = r.m_nFirst - 1,
                        PageCount = r.m_nLast - r.m_nFirst + 1,
                        PrintWithStatusDialog = false
                    };
                    var render = new SheetRender(ws, iOptions);
                    render.ToPrinter(ps, FileTools.GetFileNameExt(dataExchange.sFile));
                }
                List<int> paGetPages = Common.GetPagesListFromRanges(nPagesCount, newPageRange, (dataExchange.PrintSettings.nReverseOrder) != 0, dataExchange.PrintSettings.nPageRangeSelection, 1, (bool)loadingSettings.GetValue("SkipRepeatedPages"));
                // A null page list counts as one page. For example, a list of 3 pages with 2
                // copies adds 6.
                dataExchange.nPrintedPages += (paGetPages == null ? 1 : paGetPages.Count) * dataExchange.PrintSettings.nCopies;
            }
            catch (Exception exc)
            {
                LogException(exc, dataExchange.sFile);
                dataExchange.bCanTryAnotherHelper = true;
                return RC.PrintFile_Failed;
            }
            return RC.Success;
        }
        /// <summary>
        /// Builds System.Drawing PrinterSettings from the request and returns null when there is no
        /// request or no print settings. nCopies is cast to short in an unchecked context, so
        /// values above 32767 wrap around.
        /// </summary>
        private PrinterSettings FillPrinterSettings(ITaskProc.Print_DataExchange dataExchange)
        {
            if (dataExchange == null || dataExchange.PrintSettings == null)
                return null;
            //
            PrinterSettings ps = new PrinterSettings()
            {
                PrinterName = dataExchange.PrintSettings.sPrinterName,
                Copies = (short)dataExchange.PrintSettings.nCopies,
                PrintToFile = false
            };
            //
            if (dataExchange.PrintSettings.bPrintToFile && !string.IsNullOrEmpty(dataExchange.PrintSettings.sPrintoutFilePath))
            {
                // Printing to a file is turned on only when the flag is set and a path is given;
                // otherwise output goes to the printer.
                ps.PrintToFile = dataExchange.PrintSettings.bPrintToFile;
                ps.PrintFileName = dataExchange.PrintSettings.sPrintoutFilePath;
            }
            //
            if (dataExchange.PrintSettings.nCollate != ITaskProc.ECollationMode.AsInPrinter)
            {
                // AsInPrinter keeps the printer's default collation. Uncollated sets false, and
                // any other mode sets true.
                ps.Collate = dataExchange.PrintSettings.nCollate != ITaskProc.ECollationMode.Uncollated;
            }
            //
            switch (dataExchange.PrintSettings.nDuplexMode)
            {
                // Duplex modes not listed here keep the printer's default duplex setting.
                case ITaskProc.EDuplexMode.Simplex:
                    ps.Duplex = Duplex.Simplex; // 'Simplex' turns off duplex printing.
                    break;
                case ITaskProc.EDuplexMode.Horizontal:
                    ps.Duplex = Duplex.Horizontal;  // "Horizontal" prints the pages of the duplexed document top to bottom.
                    break;
                case ITaskProc.EDuplexMode.Vertical:
                    ps.Duplex = Duplex.Vertical;  // Vertical prints the pages of the duplexed document side to side.
                    break;
            }
            // The tray is looked up for the chosen printer; a null result keeps the default paper
            // source.
            System.Drawing.Printing.PaperSource ps_src = m_PrintersAbilities.GetPaperSource(ps.PrinterName, (ITaskProc.ESourceTrayId)dataExchange.PrintSettings.nSourceTrayID);
            if (ps_src != null)
            {
                ps.DefaultPageSettings.PaperSource = ps_src;
            }
            return ps;
        }
        /// <summary>
        /// Checks the copy count, printer name and page range, then routes by XLS.WorksheetNames in
        /// the order "*all*", "*default*", "*selected*", names. The multi-sheet branches stop at
        /// the first sheet that fails and return its code. SomethingInternal is returned when no
        /// sheet matched, because retCode is never assigned then.
        /// </summary>
        private RC PrintFileInternal(Workbook excelDoc, ITaskProc.Print_DataExchange dataExchange)
        {
            LogMethodEntry();
            //  Parameters checking  --------------------------------------------
            if (dataExchange.PrintSettings.nCopies < 1)
            {
                ErrorLog("PrintFileInternal() failed: m_nCopiesToPrint = " + dataExchange.PrintSettings.nCopies.ToString());
                return RC.BadNumberOfCopies;
            }

            if (dataExchange.PrintSettings.sPrinterName.IsNullOrEmpty())
            {
                ErrorLog("PrintFileInternal() failed: Invalid printer name");
                return RC.Printer_IsNotDefined;
            }

            if (dataExchange.PrintSettings.sPageRange.IsNullOrEmpty())
                return RC.PageRange_IsEmpty;
            //  Printing---------------------------------------
            //  2015-08-17 Retrieve list of requested worksheets
            List<string> saWorksheets = (List<string>)loadingSettings.GetValue("XLS.WorksheetNames");
            RC retCode = RC.SomethingInternal;
            var ps = FillPrinterSettings(dataExchange);
            dataExchange.nPrintedPages = 0;
            //
            if (ExcelHelper.FindStringInList(saWorksheets, "*all*", true))
            {
                // With splitting on, each visible sheet is printed as a separate job; otherwise
                // the whole workbook goes through PrintWorkBook.
                if ((bool)loadingSettings.GetValue("XLS.SplitWorksheets"))
                {
                    foreach (Worksheet ws in excelDoc.Worksheets)
                    {   //  Print all, WSs in different files
                        if (ws.VisibilityType == VisibilityType.Visible)
                        {
                            retCode = PrintWorkSheet(ws, dataExchange, ps);
                            if (retCode != RC.Success)
                                break;
                        }
                    }
                }
                else
                {
                    //  Print all WSs in a single file.
                    retCode = PrintWorkBook(excelDoc, dataExchange, ps);
                }
                return retCode;
            }
            else if (ExcelHelper.FindStringInList(saWorksheets, "*default*", true))
            {
                Worksheet ws = excelDoc.Worksheets[excelDoc.Worksheets.ActiveSheetIndex];
                return PrintWorkSheet(ws, dataExchange, ps);
            }
            else if (ExcelHelper.FindStringInList(saWorksheets, "*selected*", true))
            {
                foreach (Worksheet ws in excelDoc.Worksheets)
                {
                    // Selected sheets must also be visible to be printed, unlike in DoExport and
                    // the page count, which do not check visibility.
                    if ((ws.VisibilityType == VisibilityType.Visible) && ws.IsSelected)
                    {
                        retCode = PrintWorkSheet(ws, dataExchange, ps);
                        if (retCode != RC.Success)
                            break;
                    }
                }
                return retCode;
            }
            // Named sheets are printed whether visible or hidden.
            foreach (Worksheet ws in excelDoc.Worksheets)
            {
                if (ExcelHelper.FindStringInList(saWorksheets, ws.Name, true))
                {
                    retCode = PrintWorkSheet(ws, dataExchange, ps);
                    if (retCode != RC.Success)
                        break;
                }
            }
            return retCode;
        }
        #endregion Print
        #region Common Methods
        /// <summary>
        /// Each public entry point stores ls on the instance before ProcessFile runs, because
        /// opening and processing read loadingSettings from there. The dynamic cast converts the
        /// object argument to Workbook at run time.
        /// </summary>
        public override RC ConvertFile(ref ITaskProc.Convert_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            loadingSettings = ls;
            return ProcessFile(dataExchange, (a, b) => ConvertFileInternal((dynamic)a, (ITaskProc.Convert_DataExchange)b));
        }
        /// <summary>
        /// Same pattern as ConvertFile, with the page total written into dataExchange.nPages.
        /// </summary>
        public override RC CalculateTotalPagesQuantity(ref ITaskProc.GetInfo_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            loadingSettings = ls;
            return ProcessFile(dataExchange, (a, b) => CalculateTotalPagesQuantityInternal((dynamic)a, (ITaskProc.GetInfo_DataExchange)b));
        }
        public override RC PrintFile(ref ITaskProc.Print_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            loadingSettings = ls;
            return ProcessFile(dataExchange, (a, b) => PrintFileInternal((dynamic)a, (ITaskProc.Print_DataExchange)b));
        }
        /// <summary>
        /// Parse excel file and get all the rows in it to the list of items
        /// </summary>
        public override RC GetFilesList(ITaskProc.GetList_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            loadingSettings = ls;
            return ProcessFile(dataExchange, (a, b) => GetFilesListInternal((dynamic)a, (ITaskProc.GetList_DataExchange)b));
        }
        /// <summary>
        /// Reads one sheet as a table. Row 0 gives the column titles, each validated against
        /// dataExchange.headers, and each later row becomes a dictionary from title to displayed
        /// text. Columns whose title does not validate are left out. Returns InputFileReadError
        /// when no title validates or no row has any value.
        /// </summary>
        private RC WorkSheet2TheList(Worksheet ws, ITaskProc.GetList_DataExchange dataExchange, ref List<Dictionary<string, string>> filesList)
        {
            LogMethodEntry();
            if (ws == null || ws.Cells == null)
                return RC.InputFileReadError;

            bool hasItems = false;
            // MaxDataColumn and MaxDataRow are zero-based indexes of the last data cell, so the
            // loops use <=. For example, data in A1:C5 gives cols 2 and rows 4.
            int cols = ws.Cells.MaxDataColumn;
            int rows = ws.Cells.MaxDataRow;
            // First build column list
            List<Tuple<string, int>> headerIdx = new List<Tuple<string, int>>();
            // A header cell whose value is not a string makes the cast throw, and the whole sheet
            // is then reported as unreadable.
            try
            {
                for (int c = 0; c <= cols; c++)
                {
                    //                                                                  .Value required to get the uesed string and not its index 
                    string hdr = ExcelHelper.ValidateTitle((string)ws.Cells.GetCell(0, c)?.Value, dataExchange.headers);
                    if (!string.IsNullOrEmpty(hdr)) headerIdx.Add(new Tuple<string, int>(hdr, c));
                }
            }
            catch (Exception exc)
            {
                LogException(exc);
                return RC.InputFileReadError;
            }
            // Now we got header list, read it for output
            if (!headerIdx.Any()) return RC.InputFileReadError;

            // skip first row, as it is header from wich we have created index
            for (int r = 1; r <= rows; r++)
            {
                Dictionary<string, string> row = new Dictionary<string, string>();
                foreach (var ti in headerIdx)
                {
                    var hdr = ti.Item1;
                    var c = ti.Item2;

                    if (hdr != null)
                    {
                        try
                        {
                            //  .DisplayStringValue - гаарантирует копировать, то что видит пользователь, что и требуется в данном случае
                            var value = ws.Cells.GetCell(r, c)?.DisplayStringValue?.ToString();
                            // Blank cells are skipped, so rows are sparse, and a row whose cells
                            // are all blank is dropped.
                            if (string.IsNullOrEmpty(value))
                                continue;
                            // If two columns validate to the same title, Add throws for the second
                            // one; the error is logged and the first value stays in the row.
                            row.Add(hdr, value);
                        }
                        catch (Exception exc)
                        {
                            LogException(exc);
                        }
                    }
                }
                if (row.Any())
                {
                    filesList.Add(row);
                    hasItems = true;
                }
            }
            if (hasItems)
                return RC.Success;
            return RC.InputFileReadError;
        }
        /// <summary>
        /// Collects rows from the chosen sheets into one list and writes them to the INI file at
        /// dataExchange.sINIFilePath. The result of each WorkSheet2TheList call is ignored. Only
        /// whether any rows were collected decides between EmptyList and the INI writer's own code.
        /// </summary>
        private RC GetFilesListInternal(Workbook excelDoc, ITaskProc.GetList_DataExchange dataExchange)
        {
            LogMethodEntry();
            List<Dictionary<string, string>> filesList = new List<Dictionary<string, string>>();
            //  2015-08-17 Retrieve list of requested worksheets
            List<string> saWorksheets = (List<string>)loadingSettings.GetValue("XLS.WorksheetNames");
            //
            if (ExcelHelper.FindStringInList(saWorksheets, "*all*", true))
            {
                foreach (Worksheet ws in excelDoc.Worksheets)
                {
                    WorkSheet2TheList(ws, dataExchange, ref filesList);
                }
            }
            else if (ExcelHelper.FindStringInList(saWorksheets, "*default*", true))
            {
                var ws = excelDoc.Worksheets[excelDoc.Worksheets.ActiveSheetIndex];
                WorkSheet2TheList(ws, dataExchange, ref filesList);
            }
            else if (ExcelHelper.FindStringInList(saWorksheets, "*selected*", true))
            {
                foreach (Worksheet ws in excelDoc.Worksheets)
                {
                    if (ws.IsSelected)
                    {
                        WorkSheet2TheList(ws, dataExchange, ref filesList);
                    }
                }
            }
            else
            {
                //  WSs per list
                foreach (Worksheet ws in excelDoc.Worksheets)
                {
                    if (ExcelHelper.FindStringInList(saWorksheets, ws.Name, true))
                    {
                        WorkSheet2TheList(ws, dataExchange, ref filesList);
                    }
                }
            }
            //
            var ret = (filesList.Any() ? RC.Success : RC.EmptyList);
            if (ret != RC.Success)
                return ret;
            //  Create INI file with found records.
            return ExcelHelper.FilesList2INI(filesList, dataExchange.sINIFilePath);
        }
        #endregion Common Methods
        #region Helper Metrics
        /// <summary>
        /// Fill in some helper's flags.
        /// </summary>
        public override RC FillHelperInfo(Utils.AppsInfo appInfo, ITaskProc.CHelperInfo dataExchange, ITaskProc.CLoadingSettings ls)
        {
            // FilesList2INI accepts only XLS and XLSX sources. The listed document-info,
            // conversion and print procedures accept five source types and produce PDF, XLSX, ODS
            // or CSV. Any other procedure is reported as not supported.
            switch (dataExchange.procedureID)
            {
                case ITaskProc.EProcID.FilesList2INI:
                    dataExchange.srcFilesList = new List<ITaskProc.EFileType>() { ITaskProc.EFileType.Xls, ITaskProc.EFileType.XlsX };
                    return RC.Success;
                case ITaskProc.EProcID.GetDocInfo:
                case ITaskProc.EProcID.ConvertFile:
                case ITaskProc.EProcID.Print:
                case ITaskProc.EProcID.PrintDuplex:
                case ITaskProc.EProcID.PrintSelectSrcTray:
                case ITaskProc.EProcID.PrintSelectSrcTrayByPaperSize:
                case ITaskProc.EProcID.PrintInGrayscale:
                case ITaskProc.EProcID.PrintPaperSizeID:
                case ITaskProc.EProcID.PrintZoomLevel:
                case ITaskProc.EProcID.PrintInColor:
                case ITaskProc.EProcID.PrintToFile:
                    dataExchange.srcFilesList = new List<ITaskProc.EFileType>(5) { ITaskProc.EFileType.Xls, ITaskProc.EFileType.XlsX, ITaskProc.EFileType.Ods, ITaskProc.EFileType.Csv, ITaskProc.EFileType.Numbers };
                    dataExchange.dstFilesList = new List<ITaskProc.EFileType>(4) { ITaskProc.EFileType.Pdf, ITaskProc.EFileType.XlsX, ITaskProc.EFileType.Ods, ITaskProc.EFileType.Csv };
                    dataExchange.getInfoMode = new List<ITaskProc.EGetInfoMode>(1) { ITaskProc.EGetInfoMode.GetPages };
                    return RC.Success;
                default:
                    return RC.Procedure_IsNotSupported;
            }
        }
        #endregion Helper Metrics
    }
}

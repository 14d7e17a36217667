/*
 * Automates PowerPoint through late-bound COM to count slides, convert presentations to PPTX, PDF
 * or XPS, and print them. Each public entry point stores the loading settings and hands a worker
 * to ProcessFile. ProcessFile pings the shared application object and recreates it when the ping
 * fails, then opens the file, runs the worker and closes the document. The application object
 * lives in m_appServer across calls, so one hidden PowerPoint instance serves many files until
 * Dispose quits it. FillHelperInfo reports which procedures and file types are accepted, based on
 * the installed PowerPoint version.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using Utils;
using static CaldaZa.ITaskProc;

namespace CaldaZa
{
    class PowerPointHelper : CHelperBase
    {
        private const string ProgId = "PowerPoint.Application";
        /// <summary>
        /// Late-bound PowerPoint Application object reused by every call; null means no server has
        /// been created yet.
        /// </summary>
        private dynamic m_appServer = null;

        public PowerPointHelper(string helperFolder, ITaskProc.CGlobalSettings gs, CPrintersAbilities pa)
        {
            // GetType().Name passes the runtime class name to the base helper.
            InitHelperBase(GetType().Name, helperFolder, gs, pa);
        }

        /// <summary>
        /// Returns at once when no server exists; Quit and the release share one try block, and an
        /// exception from either is logged, not rethrown.
        /// </summary>
        public override void Dispose()
        {
            if (m_appServer == null)
                return;

            try
            {
                // We try to send to PowerPoint the message "quit".
                m_appServer.Quit();
                COMHelper.ReleaseCOMServer(ref m_appServer);
            }
            catch (Exception ex)
            {
                LogException(ex);
            }
        }

        private RC CreateCOMServer()
        {
            // An existing server is quit first, so ProcessFile can call this to replace a server
            // that stopped answering; m_appServer is then overwritten below.
            if (m_appServer != null)
                Dispose();

            try
            {
                // With throwOnError true, an unregistered ProgID throws here and is reported as
                // the create error rather than as a null type.
                m_appServer = Activator.CreateInstance(Type.GetTypeFromProgID(ProgId, true));
            }
            catch (Exception ex)
            {
                LogException(ex);
                return RC.PowerPoint_CanntCreatePowerPointServer;
            }

            try
            {
                // Set an instance-private caption (new GUID) to find the window of this PowerPoint instance:
                m_appServer.Caption = System.Guid.NewGuid().ToString();

                // Reset automation security to prohibit opening files with macros
                m_appServer.DisplayAlerts = 1;
                // FeatureInstall 0 is msoFeatureInstallNone and AutomationSecurity 3 is
                // msoAutomationSecurityForceDisable, which turns macros off for files opened
                // through this instance.
                m_appServer.FeatureInstall = 0;
                m_appServer.AutomationSecurity = 3;

                // Prohibit appearance of information panel, about PP file, when opening presentation in PP.
                // At least in versions 2007, 2010.
                m_appServer.DisplayDocumentInformationPanel = false;

                // The window is found by the GUID caption set above, which identifies this
                // instance's window and no other PowerPoint window.
                IntPtr appHwnd = IntPtr.Zero;
                int nTimeout = 0;

                while ((appHwnd = NativeMethods.FindWindow(null, m_appServer.Caption)) == IntPtr.Zero)
                {
                    // Polls every 5 ms; after 500 sleeps (about 2.5 s) with the window still
                    // missing, setup fails and the server is left in m_appServer for the next Ping
                    // to test.
                    if ((++nTimeout) > 500)
                        return RC.PowerPoint_CanntSetupPowerPointServer;

                    System.Threading.Thread.Sleep(5); // Waiting for creation of the invisible window of PowerPoint application
                }

                // Set full transparent for PP window, if it appears suddenly.
                Win32.SetWindowTransparent(appHwnd, 0);
                m_appServer.Visible = -1;
                NativeMethods.ShowWindow(appHwnd, 0);
                Win32.SetWindowTransparent(appHwnd, 255);
            }
            catch (Exception ex)
            {
                LogException(ex);
                return RC.PowerPoint_CanntSetupPowerPointServer;
            }

            return RC.S_OK;
        }

        /// <summary>
        /// Reads WindowState purely as a liveness probe: a null object or any exception from the
        /// call yields false, which makes ProcessFile rebuild the server.
        /// </summary>
        private bool Ping(dynamic appServer)
        {
            if (appServer == null)
                return false;

            try
            {
                object windowState = appServer.WindowState;
                return true;
            }
            catch (Exception ex)
            {
                LogException(ex);
            }
            return false;
        }

        private RC OpenFile(string sFile, out dynamic pptDoc)
        {
            pptDoc = null;

            try
            {
                // Presentations.Open(FileName, ReadOnly, Untitled, WithWindow) with 0 (msoFalse)
                // for each flag opens the file writable, under its own name and without a document
                // window.
                pptDoc = m_appServer.Presentations.Open(sFile, 0, 0, 0);

                // A result that is not a COM object is treated as a failed open.
                if (Marshal.IsComObject(pptDoc) == false)
                    return RC.PowerPoint_FileOpenError;

                // We need reset decimalSeparator to current invariant culture format.
                string decimalSeparator = m_appServer.Version.Replace(",", ".");

                // A version such as "12,0" becomes "12.0" and parses invariantly to 12, which
                // passes the > 11 check; "11.0" or an unparsable string leaves the version at 11
                // or 0 and skips the Final handling.
                double version = 0;
                if (double.TryParse(decimalSeparator, NumberStyles.Any, NumberFormatInfo.InvariantInfo, out version)
                    && version > 11) // PowerPoint 2007 and later versions support the "Final" mode of files.
                {
                    // We need check "Final" of pptDoc because setting "True" is ok
                    // but setting "False" after initial state "False" causes exception.
                    if (pptDoc.Final)
                    {
                        pptDoc.Final = false;
                        InfoLog("PowerPointHelper.OpenFile() -> 'Mark as final' feature is unchecked.");
                    }
                }

                return RC.S_OK;
            }
            catch (Exception ex)
            {
                LogException(ex, sFile);
            }

            return RC.PowerPoint_FileOpenError;
        }

        /// <summary>
        /// Returns without action when the presentation object is not valid, so it can be called
        /// with null or an already closed document.
        /// </summary>
        private void CloseDoc(ref dynamic pptDoc)
        {
            if (COMHelper.ValidateObject(pptDoc) == false)
                return;
            try
            {
                // At first, we must uncheck "Unsaved" flags - for pptDoc, and for
                // all opened/created in Application - because the closing of pptDoc
                // can cause the creation of new presentation with unsaved flag.
                // By setting Saved = -1, we set this as true and exclude closing with messagebox.
                pptDoc.Saved = -1;

                // Close the presentation
                pptDoc.Close();
                // The final release plus a forced collection and WaitForPendingFinalizers remove
                // remaining wrappers for the closed presentation; nulling through ref clears the
                // caller's variable as well.
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(pptDoc);
                System.GC.Collect();
                System.GC.WaitForPendingFinalizers();
                pptDoc = null;
            }
            catch (Exception ex)
            {
                // We don’t ask for custom dialogs about error because we have no information about application status.
                LogException(ex);
            }
        }

        /// <summary>
        /// fpf is the worker that receives the opened presentation; this method owns opening and
        /// closing, and workers only read or export the document.
        /// </summary>
        private RC ProcessFile(ITaskProc.CDataExchange dataExchange, Func<dynamic, ITaskProc.CDataExchange, RC> fpf)
        {
            RC nRes = RC.Internal_UnknownProcedure;

            if (!Ping(m_appServer))
            {
                if (m_appServer != null)
                    InfoLog("PPT server not responding, try recreating it");
                nRes = CreateCOMServer();
                if (nRes != RC.S_OK)
                {
                    // Server creation or open failures set bCanTryAnotherHelper so the caller may
                    // fall back to another helper; worker failures leave that flag to the worker
                    // itself.
                    dataExchange.bCanTryAnotherHelper = true;
                    return nRes;
                }
            }

            dynamic pptDoc;
            nRes = OpenFile(dataExchange.sFile, out pptDoc);
            if (nRes != RC.S_OK)
            {
                dataExchange.bCanTryAnotherHelper = true;
                return nRes;
            }
            nRes = fpf(pptDoc, dataExchange);

            // The document is closed whatever RC the worker returned.
            CloseDoc(ref pptDoc);

            return nRes;
        }

        /// <summary>
        /// Worker for page counting: the slide count and requested range go to Common; on exception
        /// the result stays Internal_UnknownProcedure.
        /// </summary>
        private RC CalculateTotalPagesQuantity(dynamic pptDoc, ITaskProc.GetInfo_DataExchange dataExchange)
        {
            RC nRes = RC.Internal_UnknownProcedure;

            try
            {
                dataExchange.nPages = Common.CalculateTotalPagesQuantity(pptDoc.Slides.Count(), dataExchange.sPageRange);
                nRes = RC.S_OK;
            }
            catch (Exception ex)
            {
                LogException(ex, dataExchange.sFile);
            }

            return nRes;
        }

        private RC ConvertFileInternal(dynamic pptDoc, ITaskProc.Convert_DataExchange dataExchange)
        {
            LogMethodEntry();

            string sOutFileExt = Common.GetFileExt(dataExchange.SaveSettings);
            
            // A null extension means the save settings type has no known output extension, and
            // nothing is opened for writing.
            if (sOutFileExt == null)
                return RC.UnknownType_OutputFilesHasntExpectedExtension;
            
            RC nRes = RC.Internal_UnknownProcedure;

            var saveSettings = (CSaveSettings)dataExchange.SaveSettings;
            var pgi = new PathGeneratorInfo(saveSettings.nOverwriteExistingFile,
                dataExchange.sFile, sOutFileExt, 0, saveSettings.sOutFolder,
                0, "", "");
            string sOutFilePath = null;

            // When GenerateFilePath returns false no file is written; an entry with zero length
            // and -1 as its last field is still recorded and S_OK returned.
            if (Common.GenerateFilePath(pgi, m_logFilepath, dataExchange.mw, ref sOutFilePath, 218) == false)
            {
                dataExchange.saOutFilesList.Add(new CFileData(sOutFilePath, 0, new DateTime(), dataExchange.mw.Clone(), 0, new DateTime(), -1));
                return RC.S_OK;
            }

            try
            {
                dynamic lPageCountTmp = pptDoc.Slides.Count();
                // An empty presentation fails before the range below is built, because Item(1)
                // would not exist.
                if (lPageCountTmp == 0)
                    return RC.PowerPoint_PresentationHasNoSlides;

                // SlideNumber follows the presentation's starting number, so with numbering
                // starting at 5 and 3 slides the range is 5 to 7, not 1 to 3.
                int m_nPagesBegTmp = pptDoc.Slides.Item(1).SlideNumber;
                int m_nPagesEndTmp = pptDoc.Slides.Item(lPageCountTmp).SlideNumber;

                dynamic slRange = pptDoc.PrintOptions.Ranges.Add(m_nPagesBegTmp, m_nPagesEndTmp);
                
                // The output type comes from loading settings and is used only by the PDF and XPS
                // exports below.
                Constants.PpPrintOutputType pos = (Constants.PpPrintOutputType)loadingSettings.GetValue("PPT.PrintOutputType");
                InfoLog("pos = " + pos.ToString());

                // Save the file
                if (dataExchange.SaveSettings.GetType() == typeof(CPPTXSaveSettings))
                {
                    // 24 = ppSaveAsOpenXMLPresentation, so the file is saved in the Open XML
                    // presentation format whatever the source format was.
                    nRes = Common.LongPathWrite(this, path =>
                        {
                            pptDoc.SaveAs(path, 24);
                        }, sOutFilePath);
                }
                else if (dataExchange.SaveSettings.GetType() == typeof(CPDFSaveSettings))
                {
                    bool pdfa = Utils.FileFormat.PDF.IsPDFA(((CPDFSaveSettings)saveSettings).pdfFormat);

                    // 2 = ppFixedFormatTypePDF, 2 = ppFixedFormatIntentPrint, 4 = ppPrintAll
                    nRes = Common.LongPathWrite(this, path =>
                        {
                            // ExportAsFixedFormat arguments in order: frame slides off (0),
                            // default handout order, output type pos, hidden slides included (-1),
                            // the slide range built above, range type 4, and pdfa as the ISO
                            // 19005-1 switch.
                            pptDoc.ExportAsFixedFormat(path, 2, 2, 0, System.Reflection.Missing.Value, pos, -1, slRange, 4, System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value, pdfa, System.Reflection.Missing.Value);
                        }, sOutFilePath);
                }
                else if (dataExchange.SaveSettings.GetType() == typeof(CXPSSaveSettings))
                {
                    // 1 = ppFixedFormatTypeXPS, 2 = ppFixedFormatIntentPrint, 4 = ppPrintAll, PDFA only for PDF
                    nRes = Common.LongPathWrite(this, path =>
                        {
                            pptDoc.ExportAsFixedFormat(path, 1, 2, 0, System.Reflection.Missing.Value, pos, -1, slRange, 4, System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value, false, System.Reflection.Missing.Value);
                        }, sOutFilePath);
                }
                else
                {
                    return RC.PowerPoint_CannntSaveFileWriteProcedureUnknown;
                }

                if (nRes == RC.S_OK)
                    dataExchange.saOutFilesList.Add(new CFileData(sOutFilePath, FileTools.GetFileLength(sOutFilePath), new DateTime(), dataExchange.mw.Clone(), 0, new DateTime(), -1));
            }
            catch (Exception ex)
            {
                LogException(ex, dataExchange.sFile);
                // Any exception during counting, range building or writing maps to the single save
                // error, overriding any earlier nRes.
                nRes = RC.PowerPoint_CannntSaveFile;
            }

            return nRes;
        }

        /// <summary>
        /// Worker for printing: validates copies, printer and range before touching the document,
        /// applies settings to PrintOptions, then prints and records the page count.
        /// </summary>
        private RC PrintFileInternal(dynamic pptDoc, Print_DataExchange dataExchange)
        {
            LogMethodEntry();

            if (dataExchange.PrintSettings.nCopies < 1)
            {
                ErrorLog("PrintFileInternal() failed: m_nCopiesToPrint = " + dataExchange.PrintSettings.nCopies);
                return RC.PDF_InvalidPrintingCopiesQuantity;
            }
            // We need some valid printer name
            if (String.IsNullOrEmpty(dataExchange.PrintSettings.sPrinterName) == true)
            {
                ErrorLog("PrintFileInternal() failed: Invalid printer name");
                return RC.PDF_CanntSetPrinterActiveInPrintingProcedure;
            }
            if (dataExchange.PrintSettings.sPageRange.IsNullOrEmpty())
            {
                return RC.PDF_ThereAreNoValidPagesInRequestedPages;
            }

            try
            {
                // Get slides count
                dynamic slCount = pptDoc.Slides.Count();

                if (slCount < 1) // There are no slides in the presentation
                {
                    return RC.PDF_ThereAreNoValidPagesInRequestedPages;
                }

                // Adopt the requested page ranges to the slides of the presentation.
                string sPageRange = Common.GetAdoptedPageRange(dataExchange.PrintSettings.sPageRange,
                    slCount, 1, (bool)loadingSettings.GetValue("SkipRepeatedPages"));
                // An empty adapted range means none of the requested pages exist in this
                // presentation.
                if (sPageRange.IsNullOrEmpty())
                {
                    return RC.PDF_ThereAreNoValidPagesInRequestedPages;
                }

                // Set invisible parameters for printing such as selected printer name
                // and count of copies
                dynamic oPrintPPT = null;
                oPrintPPT = pptDoc.PrintOptions;
                // PrintOut below reads NumberOfCopies and Collate back from PrintOptions, so these
                // assignments decide its arguments; turning off background printing makes PrintOut
                // return only after the job is spooled, before CloseDoc runs.
                oPrintPPT.ActivePrinter = dataExchange.PrintSettings.sPrinterName;
                oPrintPPT.PrintInBackground = false;
                oPrintPPT.NumberOfCopies = dataExchange.PrintSettings.nCopies;

                try
                {
                    oPrintPPT.HighQuality = -1;
                }
                catch { } // "HighQuality" property exists only in 2007 version?

                // Set user's collation parameters with all checkings.
                if (dataExchange.PrintSettings.nCollate != ITaskProc.ECollationMode.AsInPrinter)
                {
                    // AsInPrinter leaves the printer's own collation; any other mode maps to true
                    // when its numeric value is nonzero.
                    oPrintPPT.Collate = (uint)dataExchange.PrintSettings.nCollate != 0;
                }

                // For drafts printing
                if (dataExchange.PrintSettings.nColorMode == ITaskProc.EPrinterColorMode.Grayscale)
                {
                    oPrintPPT.PrintColorType = Constants.PpPrintColorType.ppPrintBlackAndWhite;
                }
                else // Default printing value is (nColorMode == ITaskProc.EPrinterColorMode.Color)
                {
                    oPrintPPT.PrintColorType = Constants.PpPrintColorType.ppPrintColor;
                }

                // Uses the same PPT.PrintOutputType setting as conversion.
                oPrintPPT.OutputType = (Constants.PpPrintOutputType)loadingSettings.GetValue("PPT.PrintOutputType");

                InfoLog("withBlock.OutputType = " + oPrintPPT.OutputType.ToString());

                // Set treatment of notes during printing
                {
                    object oNotesPrintingMode = null;
                    oNotesPrintingMode = loadingSettings.GetValue("PPT.PrintNotes");
                    // The type check skips the block when the setting is missing or of another
                    // type; values other than the two cases leave PrintComments unchanged.
                    if (oNotesPrintingMode is ITaskProc.EPPTNotesMode)
                    {
                        switch ((ITaskProc.EPPTNotesMode)oNotesPrintingMode)
                        {
                            case ITaskProc.EPPTNotesMode.pptPrintNotes:
                                oPrintPPT.PrintComments = -1;
                                break;

                            case ITaskProc.EPPTNotesMode.pptSkipNotes:
                                oPrintPPT.PrintComments = 0;
                                break;

                            default:
                                break;
                        }
                    }
                }

                // The literal "all" is matched case-insensitively against the original request,
                // not the adapted range; one PrintOut prints everything and 12 slides with 3
                // copies count as 36 pages.
                if (string.Compare(dataExchange.PrintSettings.sPageRange, "all", true) == 0) // All pages must be printed
                {
                    pptDoc.PrintOut(System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value,
                        pptDoc.PrintOptions.NumberOfCopies, pptDoc.PrintOptions.Collate);

                    dataExchange.nPrintedPages = slCount * pptDoc.PrintOptions.NumberOfCopies;

                    return RC.S_OK;
                }

                // Each range gets its own PrintOut call with its first and last slide as From and
                // To.
                RangesCollection ranges = new RangesCollection();
                ranges.Add(sPageRange);

                // Avoid resending rare empty ranges
                int nRangesCount = ranges.GetItemsQuantity();
                // Stops before printing if parsing produced no ranges.
                if (nRangesCount < 1)
                    return RC.PDF_ThereAreNoValidPagesInRequestedPages;

                // Prints specified page ranges

                for (int i = 0; i < nRangesCount; ++i)
                {
                    Range rangeTemp = ranges.GeItem(i);

                    pptDoc.PrintOut(rangeTemp.m_nFirst, rangeTemp.m_nLast, System.Reflection.Missing.Value,
                        pptDoc.PrintOptions.NumberOfCopies, pptDoc.PrintOptions.Collate);
                }

                // We count printed pages only once
                dynamic lFromToPagesParameter = Common.GetPagesListFromRanges(slCount, sPageRange,
                    dataExchange.PrintSettings.nReverseOrder != 0,
                    dataExchange.PrintSettings.nPageRangeSelection,
                    1, (bool)loadingSettings.GetValue("SkipRepeatedPages"));
                // The count comes from the page list built from the adapted range and settings, so
                // with 4 listed pages and 2 copies nPrintedPages is 8; a null list counts as one
                // page.
                dataExchange.nPrintedPages = lFromToPagesParameter != null ? lFromToPagesParameter.Count : 1;
                dataExchange.nPrintedPages *= pptDoc.PrintOptions.NumberOfCopies;
            }
            catch (Exception ex)
            {
                LogException(ex);
                // A print failure lets the caller try another helper.
                dataExchange.bCanTryAnotherHelper = true;
                return RC.PowerPoint_CannntPrintFile;
            }

            return RC.S_OK;
        }

        public override RC CalculateTotalPagesQuantity(ref ITaskProc.GetInfo_DataExchange dataExchange, CLoadingSettings ls)
        {
            // loadingSettings is shared with the workers, so it must be set before ProcessFile
            // runs; each lambda casts the base exchange back to its specific type.
            this.loadingSettings = ls;
            return ProcessFile(dataExchange, (a, b) => CalculateTotalPagesQuantity(a, (ITaskProc.GetInfo_DataExchange)b));
        }

        public override RC ConvertFile(ref ITaskProc.Convert_DataExchange dataExchange, CLoadingSettings ls)
        {
            this.loadingSettings = ls;
            return ProcessFile(dataExchange, (a, b) => ConvertFileInternal(a, (ITaskProc.Convert_DataExchange)b));
        }

        public override RC PrintFile(ref ITaskProc.Print_DataExchange dataExchange, CLoadingSettings ls)
        {
            this.loadingSettings = ls;
            return ProcessFile(dataExchange, (a, b) => PrintFileInternal(a, (ITaskProc.Print_DataExchange)b));
        }

        /// <summary>
        /// The four listed procedures share one answer; any other procedure ID is rejected.
        /// </summary>
        public override RC FillHelperInfo(AppsInfo appInfo, ITaskProc.CHelperInfo dataExchange, CLoadingSettings ls)
        {
            switch (dataExchange.procedureID)
            {
                case EProcID.GetInfo:
                case EProcID.Convert:
                case EProcID.Print:
                case EProcID.PrintInGrayscale:
                    dataExchange.externalAppsIDs = new List<EAppID> { EAppID.PowerPoint };

                    // Check opportunity of processing of the latest formats
                    if (dataExchange.checkInstalledApps)
                    {
                        AppsInfo.AppItemInfo officeInfo = appInfo.GetAppInfo(AppId.PowerPoint);
                        // A missing or not-installed PowerPoint fails the query before any file
                        // lists are filled.
                        if (officeInfo == null || officeInfo.status != AppStatus.Installed)
                        {
                            return RC.Helper_PowerPointIsntInstalled;
                        }

                        dataExchange.srcFilesList = new List<EFileType> { EFileType.Ppt };
                        // Version 12.0 needs service pack 2 or later to add PPTX input and the
                        // PPTX, PDF and XPS outputs; 12.0 with SP1 gets only Ppt input and
                        // dstFilesList is left unchanged, while 14.0 gets all of them.
                        if (officeInfo.version > new Version(12, 0) || officeInfo.version == new Version(12, 0) && officeInfo.servicePack >= 2)
                        {
                            dataExchange.srcFilesList.Add(EFileType.PptX);
                            dataExchange.dstFilesList = new List<EFileType> { EFileType.PptX, EFileType.Pdf, EFileType.Xps };
                        }
                    }
                    else
                    {
                        // Without the installation check the full source and destination lists are
                        // reported unconditionally.
                        dataExchange.srcFilesList = new List<EFileType> { EFileType.PptX, EFileType.Ppt };
                        dataExchange.dstFilesList = new List<EFileType> { EFileType.PptX, EFileType.Pdf, EFileType.Xps };
                    }

                    dataExchange.getInfoMode = new List<EGetInfoMode> { EGetInfoMode.GetPages };
                    return RC.S_OK;

                default:
                    return RC.PowerPoint_AttemptToChooseIncorrectFileProcessingMethod;
            }
        }
    }
}

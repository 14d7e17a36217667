/*
 * Runs an external helper executable, whose path comes from the CAD.eDrawingsHelperPath loading
 * setting, to print CAD files or convert them to PDF. PrintFile and ConvertFile share one pattern:
 * check settings, map enum options to the integer codes the executable takes, build a quoted
 * command line, run it with the global timeout, then copy the log it wrote at the old-style path
 * into this helper's log. FillHelperInfo reports the supported procedures, source types and
 * required external app, and blocks conversion for older installed versions.
 */
using System.Linq;
using Utils;

namespace CaldaZa
{
    public class EDrawingsHelper : CHelperBase
    {
        /// <summary>
        /// Queried by ConvertFile for the list of installed printers.
        /// </summary>
        private CPrintersAbilities m_PrintersAbilities;
        public EDrawingsHelper(string helperFolder, ITaskProc.CGlobalSettings gs, CPrintersAbilities pa)
        {
            InitHelperBase(GetType().Name, helperFolder, gs, pa);
            m_PrintersAbilities = pa;
        }

        public override void Dispose() { }

        /// <summary>
        /// Removes every double quote so a value can be wrapped in quotes on the command line
        /// without ending the argument early; for example a"b becomes ab. Null comes back as null,
        /// and concatenating it later yields an empty quoted argument.
        /// </summary>
        private static string NoQuotes(string s)
        {
            return s == null ? s : s.Replace("\"", "");
        }

        public override Utils.RC PrintFile(ref ITaskProc.Print_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            LogMethodEntry();
            // A blank setting and a path to a file that does not exist both report
            // eAppIsNotInstalled, before any print parameter is checked.
            string sEDrawingsHelperPath = (string)ls.GetValue("CAD.eDrawingsHelperPath");
            if (sEDrawingsHelperPath.IsNullOrEmpty())
            {
                return RC.eAppIsNotInstalled;
            }
            if (!FileTools.IsFileExists(sEDrawingsHelperPath))
            {
                return RC.eAppIsNotInstalled;
            }
            InfoLog("sEDrawingsHelperPath = \"" + sEDrawingsHelperPath + "\"");

            if (dataExchange.PrintSettings.nCopies < 1)
            {
                ErrorLog("PrintFile() failed: m_nCopiesToPrint = " + dataExchange.PrintSettings.nCopies.ToString());
                return RC.eInvalidParam;
            }
            if (dataExchange.PrintSettings.sPrinterName.IsNullOrEmpty())
            {
                ErrorLog("PrintFile() failed: Invalid printer name");
                return RC.eInvalidParam;
            }
            // The page range is passed in quotes, unchanged, to the executable, so it must not be
            // empty.
            if (dataExchange.PrintSettings.sPageRange.IsNullOrEmpty())
            {
                return RC.eInvalidPageNumber;
            }

            // Orientation codes for the executable: Portrait is 1, Landscape is 2, and any other
            // value stays -1.
            int nPageOrientation = -1;
            switch (dataExchange.PrintSettings.nPageOrientation)
            {
                case ITaskProc.EPageOrientation.Portrait:
                    nPageOrientation = 1;
                    break;
                case ITaskProc.EPageOrientation.Landscape:
                    nPageOrientation = 2;
                    break;
            }

            // Scale codes: Fit is 1, AsIs is 2, and anything else is sent as 0.
            int nScaleMode = 0;
            switch(dataExchange.PrintSettings.nScaleMode)
            {
                case ITaskProc.EScaleMode.Fit:
                    nScaleMode = 1;
                    break;
                case ITaskProc.EScaleMode.AsIs:
                    nScaleMode = 2;
                    break;
            }

            // The executable writes its own log to this path, which is passed on the command line
            // and merged into m_logFilepath after the run.
            string sOldStyleLogPath = Logging.GetOldStyleLogPath(m_helperFolder);

            // Grayscale is forced when the job asks for it or when CAD.LoadAsGrayscale is set;
            // that setting is cast straight to bool, so it must be present and boolean.
            bool bPrintInGrayscale = (dataExchange.PrintSettings.nColorMode == ITaskProc.EPrinterColorMode.Grayscale) ||
                        (bool)ls.GetValue("CAD.LoadAsGrayscale");
            // The argument order is fixed: verb, file, printer, copies, grayscale flag, page
            // range, log path, orientation, scale. For example, two grayscale copies of pages 1-3
            // in landscape, fitted to the page, give print "a.dwg" "P1" 2 1 "1-3" "log.txt" 2 1.
            string sParams = "print \"" + NoQuotes(dataExchange.sFile) + "\" \"" + NoQuotes(dataExchange.PrintSettings.sPrinterName) +
                "\" " + dataExchange.PrintSettings.nCopies.ToString() +
                " " + (bPrintInGrayscale ? 1 : 0).ToString() +
                " \"" + NoQuotes(dataExchange.PrintSettings.sPageRange) +
                "\" \"" + NoQuotes(sOldStyleLogPath) + "\" " +
                nPageOrientation.ToString() + " " + nScaleMode.ToString();
            InfoLog("sParams = " + sParams);
            int nResult = Common.CallExecutable(sEDrawingsHelperPath, sParams, true, globalSettings.nTimeoutInMilliseconds, this);
            // The helper's log is copied whatever the outcome, and the last argument tells
            // CopyOldLog2New whether the run ended with a non-zero code.
            Logging.CopyOldLog2New(sOldStyleLogPath, m_logFilepath, nResult != 0);
            InfoLog("CallExecutable() exit code value is: " + nResult.ToString());
            // On exit code 0, nPrintedPages is set to nCopies; any other code becomes
            // eHelperAppExecutorFailed.
            if (nResult == 0)
            {
                dataExchange.nPrintedPages = dataExchange.PrintSettings.nCopies;
                return RC.eSuccess;
            }
            return RC.eHelperAppExecutorFailed;
        }

        public override Utils.RC ConvertFile(ref ITaskProc.Convert_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            LogMethodEntry();
            // Conversion prints through a PDF printer, so at least one installed printer must also
            // appear in basePrintersList. Names are compared ignoring case, and the first match in
            // list order wins.
            System.Collections.Generic.List<string> drivers = m_PrintersAbilities.GetInstalledPrinters(false);
            if (drivers == null || !drivers.Any())
            {
                ErrorLog("No printers are installed");
                return RC.ePrinterNotAvailableUseAnother;
            }
            System.Collections.Generic.List<string> basePrintersList = new System.Collections.Generic.List<string>();
            basePrintersList.Add("Microsoft Print to PDF");
            string basePrinter = null;
            foreach (string printer in basePrintersList)
            {
                if (drivers.Contains(printer, System.StringComparer.CurrentCultureIgnoreCase))
                {
                    basePrinter = printer;
                    break;
                }
            }
            if (string.IsNullOrEmpty(basePrinter))
            {
                ErrorLog("No compatible printers found!");
                return RC.ePrinterNotAvailableUseAnother;
            }

            // The printer check runs before this path check, so a machine without a matching
            // printer reports ePrinterNotAvailableUseAnother even when the executable is missing.
            string sEDrawingsHelperPath = (string)ls.GetValue("CAD.eDrawingsHelperPath");
            if (sEDrawingsHelperPath.IsNullOrEmpty())
            {
                return RC.eAppIsNotInstalled;
            }
            if (!FileTools.IsFileExists(sEDrawingsHelperPath))
            {
                return RC.eAppIsNotInstalled;
            }
            InfoLog("sEDrawingsHelperPath = \"" + sEDrawingsHelperPath + "\"");

            string sOldStyleLogPath = Logging.GetOldStyleLogPath(m_helperFolder);

            // SaveSettings is cast to CPDFSaveSettings, so any other settings type throws
            // InvalidCastException here.
            var options = (ITaskProc.CPDFSaveSettings)dataExchange.SaveSettings;
            string extension = dataExchange.SaveSettings.GetFileExt();
            // The output path is built from the source file, the extension from SaveSettings and
            // options.sOutFolder, with the CreateNewFile action.
            PathGeneratorInfo pgInfo = new PathGeneratorInfo(ITaskProc.ExistingFileActions.CreateNewFile,
                                            dataExchange.sFile, extension, 0, options.sOutFolder, 0, "", "");
            string sOutPath = null;
            // When GenerateFilePath returns false, the executable is not run: the path is added to
            // saOutFilesList with length 0, and eSuccess is returned at once.
            if (!Common.GenerateFilePath(pgInfo, m_logFilepath, dataExchange.mw, ref sOutPath, 218))
            {
                dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(sOutPath, 0, default, dataExchange.mw.Clone()));
                return RC.eSuccess;
            }
            // Setup scale mode
            int nScaleMode = 0;
            // Unlike PrintFile, the scale mode here comes from the eDrawings.ScaleMode loading
            // setting rather than the job; Fit maps to 1, AsIs to 2 and anything else to 0.
            switch ((ITaskProc.EScaleMode)ls.GetValue("eDrawings.ScaleMode"))
            {
                case ITaskProc.EScaleMode.Fit:
                    nScaleMode = 1;
                    break;
                case ITaskProc.EScaleMode.AsIs:
                    nScaleMode = 2;
                    break;
            }
            var bPrintInGrayscale = options.bGrayScale ||
                        (bool)ls.GetValue("CAD.LoadAsGrayscale");
            // The argument order is verb, source, output path, grayscale flag, log path, printer
            // name, scale code. basePrinter skips NoQuotes because it comes from the fixed list
            // above.
            string sParams = "convert \"" + NoQuotes(dataExchange.sFile) + "\" \"" + NoQuotes(sOutPath) +
                "\" " + (bPrintInGrayscale ? 1 : 0).ToString() +
                " \"" + NoQuotes(sOldStyleLogPath) + "\" \"" + basePrinter +
                "\" " + nScaleMode.ToString();
            InfoLog("sParams = " + sParams);
            int nResult = Common.CallExecutable(sEDrawingsHelperPath, sParams, true, globalSettings.nTimeoutInMilliseconds, this);
            Logging.CopyOldLog2New(sOldStyleLogPath, m_logFilepath, nResult != 0);
            InfoLog("CallExecutable() exit code value is: " + nResult.ToString());
            // The exit code is only logged; success is judged by whether the output file exists
            // afterwards, and a missing file is reported as ePrinterNotAvailableUseAnother.
            if (!FileTools.IsFileExists(sOutPath))
            {
                return RC.ePrinterNotAvailableUseAnother;
            }
            // Unlike the early return above, this entry records the produced file's actual length.
            dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(sOutPath, FileTools.GetFileLength(sOutPath), default, dataExchange.mw.Clone()));
            return RC.eSuccess;
        }

        public override Utils.RC FillHelperInfo(Utils.AppsInfo appInfo, ITaskProc.CHelperInfo dataExchange, ITaskProc.CLoadingSettings ls)
        {
            // Both print procedures share one branch and ConvertFile has its own; every other
            // procedure returns eProcNotSupported with nothing filled in.
            switch (dataExchange.procedureID)
            {
                case ITaskProc.EProcID.Print:
                case ITaskProc.EProcID.PrintInGrayscale:
                    {
                        dataExchange.externalAppsIDs = new System.Collections.Generic.List<ITaskProc.EAppID>() {
                            ITaskProc.EAppID.EDrawings
                        };
                        // The install check runs only when the caller asks for it; without it, the
                        // source list is filled even if the app is absent.
                        if (dataExchange.checkInstalledApps)
                        {
                            var eDrawingsAppInfo = appInfo.GetAppInfo(Utils.AppId.EDrawings);
                            if(eDrawingsAppInfo == null || eDrawingsAppInfo.status != Utils.AppStatus.Installed) return RC.eAppIsNotInstalled;
                        }
                        // The initial capacity of 22 equals the number of types listed, and this
                        // list is the same as the conversion list below.
                        dataExchange.srcFilesList = new System.Collections.Generic.List<ITaskProc.EFileType>(22) {
                            ITaskProc.EFileType.Dwg,
                            ITaskProc.EFileType.Dxf,
                            ITaskProc.EFileType.Slddrw,
                            ITaskProc.EFileType.Sldasm,
                            ITaskProc.EFileType.Sldprt,
                            ITaskProc.EFileType.Eprt,
                            ITaskProc.EFileType.Eprtx,
                            ITaskProc.EFileType.Easm,
                            ITaskProc.EFileType.Easmx,
                            ITaskProc.EFileType.Edrw,
                            ITaskProc.EFileType.Edrwx,
                            ITaskProc.EFileType.Prtdot,
                            ITaskProc.EFileType.Asmdot,
                            ITaskProc.EFileType.Drwdot,
                            ITaskProc.EFileType.threeDxml,
                            ITaskProc.EFileType.Stl,
                            ITaskProc.EFileType.Cals,
                            ITaskProc.EFileType.Prt,
                            ITaskProc.EFileType.Xpr,
                            ITaskProc.EFileType.Asm,
                            ITaskProc.EFileType.Xas,
                            ITaskProc.EFileType.Stp
                        };
                        break;
                    }
                case ITaskProc.EProcID.ConvertFile:
                    {
                        dataExchange.externalAppsIDs = new System.Collections.Generic.List<ITaskProc.EAppID>(1) {
                            ITaskProc.EAppID.EDrawings
                        };

                        // fullVersion stays null when checkInstalledApps is false, which skips the
                        // version gate below and offers conversion without any version check.
                        System.Version fullVersion = null;
                        if (dataExchange.checkInstalledApps)
                        {
                            var eDrawingsAppInfo = appInfo.GetAppInfo(Utils.AppId.EDrawings);
                            if (eDrawingsAppInfo == null || eDrawingsAppInfo.status != Utils.AppStatus.Installed)
                                return RC.eAppIsNotInstalled;
                            else
                                fullVersion = eDrawingsAppInfo.version;
                        }
                        //https://forum.solidworks.com/thread/326957
                        //eDrawings 2023 SP1.0 Professional (SW2023 SP1.0) and later versions have added a command line option to convert files to PDF.
                        //https://help.solidworks.com/2023/english/eDrawings/sldworks_pro_edrawings_2023_web_help_html/Command_Line_Options_for_eDrawings.htm#:~:text=Print%20or%20convert%20eDrawings%20files
                        if (fullVersion != null && fullVersion.Major < 31)
                        {
                            // Reached only when a version is known and its major number is below
                            // 31; the task is then refused with eLicenseDoesNotSupportTask rather
                            // than eProcNotSupported.
                            WarningLog("Cnv2PDF not suppoted for eDrawings version less than 2023");
                            return RC.eLicenseDoesNotSupportTask;
                        }
                        dataExchange.srcFilesList = new System.Collections.Generic.List<ITaskProc.EFileType>(22) {
                            ITaskProc.EFileType.Dwg,
                            ITaskProc.EFileType.Dxf,
                            ITaskProc.EFileType.Slddrw,
                            ITaskProc.EFileType.Sldasm,
                            ITaskProc.EFileType.Sldprt,
                            ITaskProc.EFileType.Eprt,
                            ITaskProc.EFileType.Eprtx,
                            ITaskProc.EFileType.Easm,
                            ITaskProc.EFileType.Easmx,
                            ITaskProc.EFileType.Edrw,
                            ITaskProc.EFileType.Edrwx,
                            ITaskProc.EFileType.Prtdot,
                            ITaskProc.EFileType.Asmdot,
                            ITaskProc.EFileType.Drwdot,
                            ITaskProc.EFileType.threeDxml,
                            ITaskProc.EFileType.Stl,
                            ITaskProc.EFileType.Cals,
                            ITaskProc.EFileType.Prt,
                            ITaskProc.EFileType.Xpr,
                            ITaskProc.EFileType.Asm,
                            ITaskProc.EFileType.Xas,
                            ITaskProc.EFileType.Stp
                        };
                        // PDF is the only destination type, matching the CPDFSaveSettings cast in
                        // ConvertFile.
                        dataExchange.dstFilesList = new System.Collections.Generic.List<ITaskProc.EFileType>(1) {
                              ITaskProc.EFileType.Pdf
                        };
                        break;
                    }
                default:
                    return RC.eProcNotSupported;
            }
            return RC.eSuccess;
        }
    }
}

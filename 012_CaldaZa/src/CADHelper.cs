/*
 * Converts CAD drawings (DWG, DXF, DWF, DWFX) to PDF, SVG or PNG by running an external
 * DwgToPdf.exe found under the application folder. ConvertFile reads CAD.* loading settings,
 * builds a quoted command line, and runs the tool with a time limit through
 * CallExecAndWaitForExit. It maps the exit code through Retcode2RC. On success, it reads the
 * result file the tool writes, which has one output path per line, and adds each path to the
 * exchange's output list. FillHelperInfo advertises the supported source and destination types for
 * the ConvertFile procedure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Printing;
using System.Text.RegularExpressions;
using static CaldaZa.ITaskProc;
using static TaskProcessor.Communicator.TaskInvoker;
using Utils;

namespace CaldaZa {
    public class CADHelper : CHelperBase
    {
        /// <summary>
        /// Exit codes of the external converter. Success through UnsupportedFileFormat take the
        /// values 0 to 10 in declaration order, and UndefinedError is -1; Retcode2RC relies on
        /// these numbers.
        /// </summary>
        public enum Retcode
        {
            Success = 0,
            FileNotFound,
            ConversionFailed,
            NoPagesInRange,
            BadArguments,
            OutputWriteFailed,
            CallerNotAllowed,
            TimeLimitExceeded,
            PartialResult,
            MissingDependency,
            UnsupportedFileFormat,
            UndefinedError = -1,
        }

        public CADHelper(string helperFolder, CGlobalSettings gs, CPrintersAbilities pa)
        {
            // Registers this helper with the base class under its runtime type name.
            InitHelperBase(GetType().Name, helperFolder, gs, pa);
        }

        public override void Dispose()
        {
        }
        
        /// <summary>
        /// Codes the tool can return that are not named in Retcode are cast numerically straight to
        /// RC. For example, exit code 42 becomes (RC)42. The value 1 that CallExecAndWaitForExit
        /// returns after an exception maps to InputFileNotFound.
        /// </summary>
        private static RC Retcode2RC(Retcode retcode)
        {
            switch (retcode)
            {
                case Retcode.Success:               return RC.Success;
                case Retcode.FileNotFound:          return RC.InputFileNotFound;
                case Retcode.ConversionFailed:      return RC.OutputFileCreateFailed;
                case Retcode.NoPagesInRange:        return RC.PageNotFound;
                case Retcode.BadArguments:          return RC.BadArguments;
                case Retcode.OutputWriteFailed:     return RC.WriteFailed;
                case Retcode.CallerNotAllowed:      return RC.RightViolation;
                case Retcode.TimeLimitExceeded:     return RC.DocOpenTimedOut;
                case Retcode.PartialResult:         return RC.ProcedureNotFinished;
                case Retcode.MissingDependency:     return RC.ResourceNotFound;
                case Retcode.UnsupportedFileFormat: return RC.FmtNotSupported;
                case Retcode.UndefinedError:        return RC.UnknownError;
                default:                            return (RC)retcode;
            }
        }

        /// <summary>
        /// Quotes one argument using the Windows command-line backslash rules. Backslashes before a
        /// quote are doubled and the quote is escaped, so a"b becomes "a\"b". Trailing backslashes
        /// are doubled so they cannot escape the closing quote, so C:\dir\ becomes "C:\dir\\".
        /// Regex.Replace throws on a null value, so callers only pass values they have checked.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            string escaped = Regex.Replace(value, @"(\\*)""", @"$1$1\""");
            escaped = Regex.Replace(escaped, @"(\\+)$", @"$1$1");
            return "\"" + escaped + "\"";
        }
        
        public override RC ConvertFile(ref Convert_DataExchange dataExchange, CLoadingSettings ls)
        {
            LogMethodEntry();

            // The tool is looked up relative to the application's base directory. If it is
            // missing, the call fails with ResourceNotFound before any setting is read.
            string cadHelperTool = LongPath.Combine(AppContext.BaseDirectory, @"FC.NETx\DwgToPdf.exe");
            if (!cadHelperTool.FileExists())
            {
                ErrorLog($"\"{cadHelperTool}\" not found");
                return RC.ResourceNotFound;
            }

            loadingSettings = ls;
            var saveSettings = dataExchange.SaveSettings as CSaveSettings;

            // These defaults apply when no loading settings are given. A defaultLineWeight of -1
            // means no --default-lineweight option is sent.
            bool useCustomFonts = false;
            bool splitWorksheets = false;
            bool skipLayersWithoutPlotEnabled = false;
            bool fontsToBold = false;
            int defaultLineWeight = -1;
            string strCustomFontsFolder = null;
            string strPenTableFilepath = null;
            string sWorksheetName = null;
            var printModelView = CadPrintModelView.kLayout;
            var displayLineWeight = EDisplayLineWeight.AsInDocument;
            
            PaperSize paperSizeLimit = null;
            CPageMargins pageMargins = null;

            if (loadingSettings != null)
            {
                printModelView = loadingSettings.GetValueDefaulted<CadPrintModelView>("CAD.PrintModelView", CadPrintModelView.kLayout);
                // The CAD.LoadAsGrayscale setting is stored in useCustomFonts. When true, it
                // selects the monochrome pen table and overrides CAD.CTBFilepath.
                useCustomFonts = loadingSettings.GetBoolDefaulted("CAD.LoadAsGrayscale", false);
                strCustomFontsFolder = loadingSettings.GetStringDefaulted("CAD.FontsFolders");
                strPenTableFilepath = loadingSettings.GetStringDefaulted("CAD.CTBFilepath");
                sWorksheetName = loadingSettings.GetStringDefaulted("CAD.WorksheetName");
                paperSizeLimit = loadingSettings.GetValueDefaulted<PaperSize>("CAD.PaperSizeLimit");
                pageMargins = loadingSettings.GetValueDefaulted<CPageMargins>("CAD.PageMargins");
                splitWorksheets = loadingSettings.GetBoolDefaulted("CAD.SplitWorksheets", false);
                skipLayersWithoutPlotEnabled = loadingSettings.GetBoolDefaulted("CAD.SkipLayersWithoutPlotEnabledFlag", false);
                defaultLineWeight = loadingSettings.GetIntDefaulted("CAD.DefaultLineWeight", -1);
                displayLineWeight = loadingSettings.GetValueDefaulted("CAD.DisplayLineWeight", EDisplayLineWeight.AsInDocument);
                fontsToBold = loadingSettings.GetBoolDefaulted("CAD.FontsToBold", false);
            }

            // Only PDF, SVG and PNG targets continue; any other save type returns FmtNotSupported.
            var saveFiletype = Common.GetFileTypeBySS(saveSettings);
            switch (saveFiletype)
            {
                case EFileType.Pdf:
                case EFileType.Svg:
                case EFileType.Png: break;
                default:            return RC.FmtNotSupported;
            }

            string saveFileExt = Common.GetFileExt(dataExchange.SaveSettings);
            if (saveFileExt.IsNullOrEmpty())
                return RC.BadFileExtension;

            var pathGenInfo = new PathGeneratorInfo(saveSettings.nOverwriteExistingFile, dataExchange.sFile, saveFileExt, 0, saveSettings.sOutFolder);
            string sTargetFilepath = null;
            // The target path is generated from the overwrite policy, source file, extension and
            // output folder, with macros applied.
            Common.GenerateFilePath(pathGenInfo, m_logFilepath, dataExchange.mw, ref sTargetFilepath);

            string args = $" convert {QuoteArgument(dataExchange.sFile)} -o {QuoteArgument(sTargetFilepath)}";
            // PNG adds no --format here; it is selected later through --png together with --dpi.
            switch (saveFiletype)
            {
                case EFileType.Pdf: args += " --format pdf"; break;
                case EFileType.Svg: args += " --format svg"; break;
            }

            // Any value other than kLayout adds --model. Layouts are sent unless the value is
            // kModel, so a value that is neither sends both options. The name "*all*" selects
            // every layout.
            if (printModelView != CadPrintModelView.kLayout)
                args += " --model";
            if (printModelView != CadPrintModelView.kModel && !sWorksheetName.IsNullOrEmpty())
                if (sWorksheetName == "*all*")
                    args += " --layouts all";
                else
                    args += $" --layouts {QuoteArgument(sWorksheetName)}";

            // A fonts folder is passed whenever it is non-null, even if it is empty.
            if (strCustomFontsFolder != null)
                args += $" --fonts {QuoteArgument(strCustomFontsFolder)}";

            if (useCustomFonts)
                args += " --ctb monochrome";
            else if (!strPenTableFilepath.IsNullOrWhiteSpace())
                args += $" --ctb {QuoteArgument(strPenTableFilepath)}";

            if (paperSizeLimit != null)
            {
                decimal paperX = Measurement.Convert(0, Measurement.Unit.point, paperSizeLimit.Width, Measurement.Unit.inch);
                decimal paperY = Measurement.Convert(0, Measurement.Unit.point, paperSizeLimit.Height, Measurement.Unit.inch);

                // Interpolation formats decimals in the current culture, so commas are replaced
                // with points. The Replace applies only to this appended fragment.
                args += $" --paper-limit {paperX}x{paperY}in".Replace(',', '.');
            }

            if (pageMargins != null)
            {
                decimal marginLeft = Measurement.Convert(0, Measurement.Unit.point, pageMargins.left, Measurement.Unit.inch);
                decimal marginTop = Measurement.Convert(0, Measurement.Unit.point, pageMargins.top, Measurement.Unit.inch);
                decimal marginRight = Measurement.Convert(0, Measurement.Unit.point, pageMargins.right, Measurement.Unit.inch);
                decimal marginBottom = Measurement.Convert(0, Measurement.Unit.point, pageMargins.bottom, Measurement.Unit.inch);

                // '*' stands in for the list separator while decimal commas are normalized, and
                // becomes ',' afterwards. For example, 0,5 in a comma-decimal culture gives
                // "--margins 0.5,0.5,0.5,0.5in".
                args += $" --margins {marginLeft}*{marginTop}*{marginRight}*{marginBottom}in".Replace(',', '.').Replace('*', ',');
            }

            if (splitWorksheets)
                args += " --split-layouts";

            if (skipLayersWithoutPlotEnabled)
                args += " --skip-noplot-layers";

            if (defaultLineWeight != -1)
                args += $" --default-lineweight {defaultLineWeight}";

            if (displayLineWeight != EDisplayLineWeight.AsInDocument)
                args += displayLineWeight == EDisplayLineWeight.Yes ? " --lineweights yes" : " --lineweights no";

            if (fontsToBold)
                args += " --bold-fonts";
            
            // The timeout is sent in whole seconds using integer division, so 90500 ms becomes 90.
            args += $" --timeout {globalSettings.nTimeoutInMilliseconds/1000}";
            
            if (saveFiletype == EFileType.Png)
            {
                // If the save settings are not raster settings, or carry no resolution, 300 DPI is
                // used.
                int dpi = (saveSettings as CRasterSaveSettings)?.nResolution ?? 300;
                args += $" --png --dpi {dpi}";
            }

            // The tool writes the path of each file it produced, one per line, into this uniquely
            // named file in the helper folder.
            string result_filepath = FSExtensions.GetUniqueFilepath(m_helperFolder, "fl", "txt");
            args += $" --result-file {QuoteArgument(result_filepath)}";

            // The log replaces the target path with %TMP%\ plus its file name.
            InfoLog($"{LongPath.GetFileName(cadHelperTool)} {args.Replace(sTargetFilepath, "%TMP%\\" + LongPath.GetFileName(sTargetFilepath))}");

            // The tool's exit code, or the values that CallExecAndWaitForExit returns for a
            // timeout or failure, is translated into RC before it is checked.
            RC retVal = Retcode2RC((Retcode)CallExecAndWaitForExit(cadHelperTool, args, globalSettings.nTimeoutInMilliseconds));
            if (retVal != RC.Success)
            {
                ErrorLog("FCLibCAD return code: " + retVal.GetDescription());
                return retVal;
            }

            string[] createdFiles;
            try{
                createdFiles = LongFile.ReadAllLines(result_filepath);
            }
            catch (Exception e)
            {
                ErrorLog(e.ToString());
                return RC.ReadFileFailed;
            }
            // The result file is deleted only after a successful read; if the read fails, the file
            // is left in place.
            result_filepath.DeleteFile();

            // A successful exit that lists no files is reported as FilesPresenceBreach.
            if (createdFiles.IsEmpty())
                return RC.FilesPresenceBreach;

            // Each produced file is recorded with its size, a default DateTime and its own clone
            // of the macros wrapper.
            foreach (string createdFile in createdFiles)
                dataExchange.saOutFilesList.Add(new CFileData(createdFile, createdFile.GetFileLength(), new DateTime(), dataExchange.mw.Clone()));

            return RC.Success;
        }

        /// <summary>
        /// Runs the tool and returns its exit code. On a timeout, it kills the process, waits for
        /// it to end and returns TimeLimitExceeded (7). After any exception, it logs the error and
        /// returns 1. Standard error is redirected and drained asynchronously by an empty handler,
        /// so the child cannot stall on a full pipe. The ZPLH folder under the temp folder is
        /// deleted in every case.
        /// </summary>
        int CallExecAndWaitForExit(string exePath, string arguments, int timeoutInMilliseconds)
        {
            string jreCachePath = LongPath.Combine(CTaskProc.taskProc.m_DIHelper.m_gs.m_sTempFolderPath, "ZPLH");
            try
            {
                var process = new Process
                {
                    StartInfo =
                    {
                        FileName = exePath,
                        Arguments = arguments,
                        UseShellExecute = false,
                        RedirectStandardOutput = false,
                        RedirectStandardError = true,
                        WindowStyle = ProcessWindowStyle.Hidden,
                        CreateNoWindow = true,
                        ErrorDialog = false
                    }
                };
                process.ErrorDataReceived += (sender, e) => { };
                process.Start();
                process.BeginErrorReadLine();
                if (!process.WaitForExit(timeoutInMilliseconds))
                {
                    process.Kill();
                    process.WaitForExit();
                    return (int)Retcode.TimeLimitExceeded;
                }
                return process.ExitCode;
            }
            catch (Exception e)
            {
                ErrorLog(e.ToString());
            }
            finally
            {
                jreCachePath.DeleteFolder();
            }
            return 1;
        }

        /// <summary>
        /// Only ConvertFile is supported; every other procedure gets FmtNotSupported and leaves the
        /// lists unset.
        /// </summary>
        public override RC FillHelperInfo(AppsInfo appInfo, CHelperInfo dataExchange, CLoadingSettings ls)
        {
            if (dataExchange.procedureID == EProcID.ConvertFile) {
                dataExchange.srcFilesList = new List<EFileType>(4) { EFileType.Dwg, EFileType.Dxf, EFileType.Dwf, EFileType.Dwfx };
                dataExchange.dstFilesList = new List<EFileType>(3) { EFileType.Pdf, EFileType.Png, EFileType.Svg };
                return RC.Success;
            }
            return RC.FmtNotSupported;
        }
    }
}

/*
 * Converts ZPL files to PDF locally by running a bundled command-line converter found under the
 * application base directory. ConvertFile builds the output path and the command arguments from
 * the save settings and the ZPL label size and resolution settings. CallExecAndWaitForExit runs
 * the process with a time limit, and Retcode2RC maps its exit code for logging.
 */
using System;
using System.Diagnostics;
using Utils;

namespace CaldaZa
{
    public class ZplHelper : CHelperBase
    {
        public ZplHelper(string helperFolder, ITaskProc.CGlobalSettings gs, CPrintersAbilities pa)
        {
            InitHelperBase(GetType().Name, helperFolder, gs, pa);
        }

        public override void Dispose()
        {

        }

        public override RC ConvertFile(ref ITaskProc.Convert_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            // Maps dots per millimetre to DPI, using the usual printer values for 6, 8, 12 and 24.
            // Any other value is multiplied by 25.4 and rounded, so 16 gives 406.
            int DpmmToDpi(int dpmm)
            {
                switch (dpmm)
                {
                    case 6:
                        return 152;
                    case 8:
                        return 203;
                    case 12:
                        return 300;
                    case 24:
                        return 600;
                    default:
                        return (int)Math.Round(dpmm * 25.4);
                }
            }

            LogMethodEntry();
            string internalExePath = LongPath.Combine(System.AppContext.BaseDirectory, "FC.NETx\\ZplToPdf.Cli.exe");
            if (!FSExtensions.FileExists(internalExePath))
            {
                ErrorLog("\"" + internalExePath + "\" not found");
                return RC.kAppNotInstalled;
            }
            this.loadingSettings = ls;
            ITaskProc.CSaveSettings ss = dataExchange.SaveSettings as ITaskProc.CSaveSettings;

            // Without loading settings, the job uses 203 DPI and a fixed 4x6 inch page.
            int outDpi = 203;
            bool autoSize = false;
            Decimal width = new Decimal(4);
            Decimal height = new Decimal(6);

            if (loadingSettings != null)
            {
                autoSize = loadingSettings.GetBoolDefaulted("ZPL.AutoSize", false);
                // Settings are in millimetres and are divided by 25.4 to get inches, so the
                // defaults 101.6 and 152.4 give 4x6.
                width = loadingSettings.GetDecimalDefaulted("ZPL.Width", (decimal)101.6) / (decimal)25.4;
                height = loadingSettings.GetDecimalDefaulted("ZPL.Height", (decimal)152.4) / (decimal)25.4;
                outDpi = DpmmToDpi(loadingSettings.GetIntDefaulted("ZPL.dpmm", 8));
            }

            ITaskProc.EFileType outFileFormat = Common.GetFileTypeBySS(ss);
            if (outFileFormat == ITaskProc.EFileType.Pdf)
            {
                string sExt = Common.GetFileExt(dataExchange.SaveSettings);
                if (string.IsNullOrEmpty(sExt))
                    return RC.kInvalidOutputFileName;
                PathGeneratorInfo info = new PathGeneratorInfo(
                    ss.nOverwriteExistingFile,
                    dataExchange.sFile/*sInputFile*/,
                    sExt/*sExt*/,
                    /*nPageNumber*/ 0,
                    ss.sOutFolder/*sOutFolder*/,
                    /*nPDFPageNumber*/ 0,
                    ""/*sLocalDateTime*/,
                    "" /*sModifyDate*/
                    );
                string sOutFile = null;
                Common.GenerateFilePath(info, m_logFilepath, dataExchange.mw, ref sOutFile, 218);

                // Auto size omits the size option. Commas are replaced because decimals formatted
                // in some cultures use a comma, turning "4,5x6in" into "4.5x6in".
                var additionalSizes = autoSize ? "" : $"--size {width}x{height}in".Replace(",", ".");

                // The page range "all" becomes "1-last". Other ranges have their quotes stripped
                // so the range stays one quoted argument, and a null range gives an empty one.
                string argList = $" \"{dataExchange.sFile}\" \"{sOutFile}\" --outformat {outFileFormat.ToString().ToUpperInvariant()} --dpi {outDpi} {additionalSizes} --pageRange \"{(ss.sPageRange == "all" ? "1-last" : ss.sPageRange?.Replace("\"", ""))}\"";
                InfoLog(internalExePath + " " + argList);
                int retcode = CallExecAndWaitForExit(internalExePath, argList);

                // Any non-success code makes the method return kConvertFailed; the mapped value is
                // only used in the log message.
                RC retCode = Retcode2RC((Retcode)retcode);
                if (retCode != RC.kSuccess)
                {
                    ErrorLog("Call Internal ZPL2PDF return code: " + retCode.GetDescription());
                    return RC.kConvertFailed;
                }
                else
                {
                    dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(sOutFile, FSExtensions.GetFileLength(sOutFile), new DateTime(), dataExchange.mw.Clone()));
                }
                return RC.kSuccess;
            }
            else
                return RC.kConvertToUnsupportedFileType;
        }

        /// <summary>
        /// Runs the converter hidden and returns its exit code. A process that outlives the global
        /// timeout is killed and reported as TimeLimitExceeded. Any exception is logged and
        /// reported as FileNotFound, and the ZPLH temp folder is deleted on every path.
        /// </summary>
        private int CallExecAndWaitForExit(string exePath, string arguments)
        {
            string tempZPLWorkFolder = LongPath.Combine(CTaskProc.taskProc.m_DIHelper.m_gs.m_sTempFolderPath, "ZPLH");
            try
            {
                Process task = new Process();
                task.StartInfo.FileName = exePath;
                task.StartInfo.Arguments = arguments;
                task.StartInfo.UseShellExecute = false;
                task.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                task.StartInfo.CreateNoWindow = true;
                task.StartInfo.ErrorDialog = false;
                task.StartInfo.RedirectStandardError = true;
                // Standard error is read asynchronously and discarded, so the child cannot block
                // on a full pipe while this thread waits.
                task.ErrorDataReceived += (sender, e) => {/* Liberally redirect your output to get no deadlock*/ };
                task.Start();
                task.BeginErrorReadLine();
                // A process still running when the timed wait ends is killed and reported as
                // TimeLimitExceeded.
                if (!task.WaitForExit(globalSettings.nTimeoutInMilliseconds))
                {
                    task.Kill();
                    task.WaitForExit();
                    return (int)Retcode.TimeLimitExceeded;
                }
                return task.ExitCode;
            }
            catch (Exception e)
            {
                ErrorLog(e.ToString());
            }
            finally
            {
                FSExtensions.DeleteFolder(tempZPLWorkFolder);
            }
            return (int)Retcode.FileNotFound;
        }

        /// <summary>
        /// Translates converter exit codes to RC values. Codes without a case, including
        /// TimeLimitExceeded and PartialResult, are cast to the RC with the same number.
        /// </summary>
        private RC Retcode2RC(Retcode retcode)
        {
            switch (retcode)
            {
                case Retcode.Success:
                    return RC.kSuccess;
                case Retcode.FileNotFound:
                    return RC.kFileNotFound;
                case Retcode.ConversionFailed:
                    return RC.kConvertFailed;
                case Retcode.NoPagesInRange:
                    return RC.kDataIntegrityError;
                case Retcode.BadArguments:
                    return RC.kInvalidParameter;
                case Retcode.OutputWriteFailed:
                    return RC.kSaveFailed;
                case Retcode.CallerNotAllowed:
                    return RC.kGhostscriptCallerNotAllowed;
                case Retcode.UndefinedError:
                    return RC.kUnknownError;
                default:
                    return (RC)retcode;
            }
        }

        /// <summary>
        /// Advertises ZPL to PDF for ConvertFile only. Every other procedure gets
        /// kFuncArgumentUnsupported.
        /// </summary>
        public override RC FillHelperInfo( AppsInfo appInfo, ITaskProc.CHelperInfo dataExchange, ITaskProc.CLoadingSettings ls)
        {
            switch (dataExchange.procedureID)
            {
                case ITaskProc.EProcID.ConvertFile:
                {
                        dataExchange.srcFilesList = new System.Collections.Generic.List<ITaskProc.EFileType>(1) { ITaskProc.EFileType.Zpl };
                        dataExchange.dstFilesList = new System.Collections.Generic.List<ITaskProc.EFileType>(1) { ITaskProc.EFileType.Pdf };
                    }
                    return RC.kSuccess;
            }
            return RC.kFuncArgumentUnsupported;
        }
        /// <summary>
        /// Exit codes of the converter process. CallExecAndWaitForExit also returns
        /// TimeLimitExceeded and FileNotFound itself.
        /// </summary>
        public enum Retcode
        {
            Success = 0,
            FileNotFound = 1,
            ConversionFailed = 2,
            NoPagesInRange = 3,
            BadArguments = 4,
            OutputWriteFailed = 5,
            CallerNotAllowed = 6,
            TimeLimitExceeded = 7,
            PartialResult = 8,
            UndefinedError = -1
        }
    }
}

/*
 * Prints CAD drawings by running an external helper executable. PrintFile reads the helper path
 * from the loading settings and checks the print settings, then runs the helper with a quoted
 * command line and copies the helper's log into this helper's log. FillHelperInfo answers only for
 * the print procedure, listing the viewer app and the Idw, Dwg and Ipt source types. It can first
 * require the app to be reported as installed. QuoteArgument escapes each text argument so that
 * spaces, quotes and backslashes arrive unchanged.
 */
using System.Collections.Generic;
using System.Text;
using Utils;
using static CaldaZa.ITaskProc;

namespace CaldaZa
{
    public class InventorViewHelper : CHelperBase
    {
        public InventorViewHelper(string helperFolder, CGlobalSettings gs, CPrintersAbilities pa)
        {
            InitHelperBase(GetType().Name, helperFolder, gs, pa);
        }

        public override void Dispose()
        {
        }

        public override RC PrintFile(ref Print_DataExchange dataExchange, CLoadingSettings ls)
        {
            LogMethodEntry();

            // An empty setting and a path to a missing file both return Plugin_FilesNotFound
            // before any print setting is checked.
            string sIVHelperPath = (string)ls.GetValue("CAD.IVHelperPath");
            if (sIVHelperPath.IsNullOrEmpty())
            {
                return RC.Plugin_FilesNotFound;
            }
            if (!FileTools.IsFileExists(sIVHelperPath))
            {
                return RC.Plugin_FilesNotFound;
            }

            InfoLog("sIVHelperPath = '" + sIVHelperPath + "'");

            if (dataExchange.PrintSettings.nCopies < 1)
            {
                ErrorLog("PrintFile() failed: m_nCopiesToPrint = " + dataExchange.PrintSettings.nCopies);
                return RC.InvalidParameter;
            }
            if (dataExchange.PrintSettings.sPrinterName.IsNullOrEmpty())
            {
                ErrorLog("PrintFile() failed: Invalid printer name");
                return RC.InvalidParameter;
            }
            if (dataExchange.PrintSettings.sPageRange.IsNullOrEmpty())
            {
                return RC.InvPlg_PageRangeWasNotSpecified;
            }

            string sLogPathFromHelper = Logging.GetOldStyleLogPath (m_helperFolder);
            // The arguments are positional: the verb "print", then the file, printer, copy count,
            // a grayscale flag ("1" for Grayscale, else "0"), page range and log path. Only the
            // numbers are passed unquoted.
            string sArguments =
                "print " +
                QuoteArgument(dataExchange.sFile) +
                " " + QuoteArgument(dataExchange.PrintSettings.sPrinterName) +
                " " + dataExchange.PrintSettings.nCopies +
                " " + (dataExchange.PrintSettings.nColorMode == EPrinterColorMode.Grayscale ? "1" : "0") +
                " " + QuoteArgument(dataExchange.PrintSettings.sPageRange) +
                " " + QuoteArgument(sLogPathFromHelper);
            int nExitCode = Common.CallExecutable(sIVHelperPath, sArguments, true,
                                                  globalSettings.nTimeoutInMilliseconds, this);

            Logging.CopyOldLog2New(sLogPathFromHelper, m_logFilepath, nExitCode != 0);
            if (nExitCode == 0)
            {
                // The copy count is stored as the printed-page count.
                dataExchange.nPrintedPages = dataExchange.PrintSettings.nCopies;
                return RC.Success;
            }
            // A nonzero exit code lets the caller fall back to another helper.
            dataExchange.bCanTryAnotherHelper = true;
            InfoLog("CallExecutable() exit code value is: " + nExitCode);
            return RC.Plugin_SomeOtherError;
        }

        public override RC FillHelperInfo(AppsInfo appInfo, CHelperInfo dataExchange, CLoadingSettings ls)
        {
            if (dataExchange.procedureID == EProcID.Print)
            {
                dataExchange.externalAppsIDs = new List<EAppID> {EAppID.AutodeskInventorView};
                if (dataExchange.checkInstalledApps)
                {
                    AppsInfo.AppItemInfo inventorViewAppInfo = appInfo.GetAppInfo(AppId.AutodeskInventorView);
                    // A missing entry and any status other than Installed are both treated as
                    // files not found.
                    if (inventorViewAppInfo == null || inventorViewAppInfo.status != AppStatus.Installed)
                        return RC.Plugin_FilesNotFound;
                }

                dataExchange.srcFilesList = new List<EFileType> {EFileType.Idw, EFileType.Dwg, EFileType.Ipt};
                return RC.Success;
            }
            return RC.MethodNotSupported;
        }

        /// <summary>
        /// Backslashes are escaped only when they come before a quote or the closing quote. For
        /// example, a"b becomes "a\"b", and a null value becomes "".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            StringBuilder sb = new StringBuilder("\"");
            int nBackslashes = 0;
            foreach (char ch in value ?? string.Empty)
            {
                if (ch == '\\')
                {
                    nBackslashes++;
                    continue;
                }
                // With one pending backslash before a quote, 1*2+1 = 3 backslashes are written
                // before it.
                sb.Append('\\', ch == '"' ? nBackslashes * 2 + 1 : nBackslashes);
                nBackslashes = 0;
                sb.Append(ch);
            }
            // Trailing backslashes are doubled so the closing quote is not escaped; C:\x\ becomes
            // "C:\x\\".
            sb.Append('\\', nBackslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }
    }
}

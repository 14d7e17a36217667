/*
 * Prints plain text files by starting notepad.exe once per requested copy, with arguments that
 * send the file to a named printer. FillHelperInfo advertises only text input for the Print
 * procedure. PrintFile reports its page count as the number of copies, without looking at the
 * file's content.
 */
namespace CaldaZa
{
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Drawing.Printing;
    using System.Runtime.Serialization.Formatters.Binary;
    using System.Runtime.Serialization.Json;
    using System.Timers;
    using System.Windows;
    using System.Windows.Threading;
    using System.Xml.Serialization;
    using System.Xml.XPath;
    using System.Xml.Xsl;

    using Rebex.Mime.Headers;
    using Utils;

    public class NotepadHelper : CPrintingBase
    {
        /// <summary>
        /// Registers this helper with the shared base under its runtime class name, its folder, the
        /// global settings and the printer abilities.
        /// </summary>
        public NotepadHelper(string helperFolder, ITaskProc.CGlobalSettings gs, CPrintersAbilities pa)
        {
            InitHelperBase(GetType().Name, helperFolder, gs, pa);
        }

        /// <summary>
        /// Nothing is held between calls, so there is nothing to release.
        /// </summary>
        override public void Dispose()
        {
        }

        /// <summary>
        /// Stores the loading settings, then runs notepad synchronously for each copy, using the
        /// timeout from the global settings. The call always returns ERR_NONE, even when notepad
        /// exits with an error.
        /// </summary>
        override public Utils.RC PrintFile(ref ITaskProc.Print_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            LogMethodEntry();

            loadingSettings = ls;

            string sProgram = "notepad.exe";
            // The /PT switch makes notepad print the quoted file to the quoted printer name
            // without interaction.
            string sArgs = "/PT \"" + dataExchange.sFile + "\" \"" + dataExchange.PrintSettings.sPrinterName + "\"";

            // Each loop pass prints one copy, so an nCopies of 0 or less starts no process.
            for(int nCopy = 1; nCopy <= dataExchange.PrintSettings.nCopies; ++nCopy) {
                int nExitCode = Common.CallExecutable(sProgram, sArgs, false, globalSettings.nTimeoutInMilliseconds, this);

                // A non-zero exit code is only logged and does not stop the remaining copies.
                if(nExitCode != 0)
                    InfoLog("CallExecutable() exit code value is: " + nExitCode);
            }

            // Counts one printed page per copy, whatever the file's length. For example, 3 copies
            // of a 5-page text report 3.
            dataExchange.nPrintedPages = dataExchange.PrintSettings.nCopies;

            return ErrorCodes.ERR_NONE;
        }

        /// <summary>
        /// Only the Print procedure is supported, and only for text sources. Every other procedure
        /// ID gets ERROR_HELPER_UNSUPPORTED_PROCEDURE.
        /// </summary>
        override public Utils.RC FillHelperInfo(Utils.AppsInfo appInfo, ITaskProc.CHelperInfo dataExchange, ITaskProc.CLoadingSettings ls)
        {
            if(dataExchange.procedureID == ITaskProc.EProcID.Print) {
                dataExchange.srcFilesList = new List<ITaskProc.EFileType>() {
                    ITaskProc.EFileType.Text
                };

                return ErrorCodes.ERR_NONE;
            }

            return ErrorCodes.ERROR_HELPER_UNSUPPORTED_PROCEDURE;
        }
    }
}

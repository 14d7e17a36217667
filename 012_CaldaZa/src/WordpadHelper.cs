/*
 * Prints a file by running wordpad.exe with the /pt switch once for each requested copy, with the
 * quoted file path and printer name as arguments. It only advertises the Print procedure, for text
 * and DOCX sources. A nonzero exit code from a run is logged, but it does not fail the job.
 */
using System;
using Utils;
using static CaldaZa.ITaskProc;

namespace CaldaZa
{
    public class WordpadHelper: CHelperBase
    {
        #region construction

        public WordpadHelper(string helperFolder, CGlobalSettings gs, CPrintersAbilities pa)
        {
            InitHelperBase(this.GetType().Name, helperFolder, gs, pa);
        }

        #endregion

        #region IDisposable members

        public override void Dispose()
        {
        }

        #endregion

        #region virtual members

        public override RC PrintFile(ref Print_DataExchange dataExchange, CLoadingSettings ls)
        {
            LogMethodEntry();
            loadingSettings = ls;

            int nCopies = dataExchange.PrintSettings.nCopies;
            string sExecutable = "wordpad.exe";
            // Embedded quotes are removed so that a path or printer name cannot end its
            // surrounding quoted argument early and split into extra arguments.
            string sParams = "/pt \"" + StripQuotes(dataExchange.sFile) + "\" \"" + StripQuotes(dataExchange.PrintSettings.sPrinterName) + "\"";

            // Each pass starts a separate process, so an nCopies of 3 runs wordpad three times,
            // and an nCopies of 0 or less prints nothing but still reports success.
            for (int i = 1; i <= nCopies; i++)
            {
                int nCallResult = Common.CallExecutable(sExecutable, sParams, false, globalSettings.nTimeoutInMilliseconds, this);
                // A nonzero exit code is only logged, and the loop goes on to the next copy.
                if (nCallResult != 0)
                    InfoLog("CallExecutable() exit code value is: " + nCallResult.ToString());
            }

            // The printed-page count is set to the number of copies run, not to a count read from
            // the document.
            dataExchange.nPrintedPages = nCopies;
            return RC.SUCCESS;
        }

        public override RC FillHelperInfo(AppsInfo appInfo, CHelperInfo dataExchange, CLoadingSettings ls)
        {
            if (dataExchange.procedureID == EProcID.Print)
            {
                dataExchange.srcFilesList = new System.Collections.Generic.List<EFileType>() { EFileType.Text, EFileType.DocX };
                return RC.SUCCESS;
            }
            else
                return RC.E_WRONG_PROCEDURE_ID;
        }

        #endregion

        #region private members

        private static string StripQuotes(string sValue)
        {
            // A null value is returned unchanged rather than causing an exception in Replace.
            return sValue == null ? sValue : sValue.Replace("\"", "");
        }

        #endregion
    }
}

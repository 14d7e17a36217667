/*
 * Sends a prepared print file straight to a named printer as raw data, after checking the copy
 * count, printer name, page range and file length. For the Print procedure only, it also reports
 * which source file types it accepts, so callers can send such files here without converting them
 * first.
 */
using Utils;

namespace CaldaZa
{
    public class DirectPrintHelper : CHelperBase
    {
        /// <summary>
        /// Only registers with the base helper and keeps no state of its own, which is why Dispose
        /// has nothing to release.
        /// </summary>
        public DirectPrintHelper(string helperFolder, ITaskProc.CGlobalSettings gs, CPrintersAbilities pa)
        {
            InitHelperBase(GetType().Name, helperFolder, gs, pa);
        }

        public override void Dispose() { }

        public override Utils.RC PrintFile(ref ITaskProc.Print_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            LogMethodEntry();
            if(dataExchange.PrintSettings.nCopies < 1)
            {
                InfoLog("PrintFile() failed: m_nCopiesToPrint = " + dataExchange.PrintSettings.nCopies.ToString());
                return RC.eInvalidParam;
            }
            if (dataExchange.PrintSettings.sPrinterName.IsNullOrEmpty())
            {
                InfoLog("PrintFile() failed: Invalid printer name");
                return RC.eInvalidParam;
            }
            if (dataExchange.PrintSettings.sPageRange.IsNullOrEmpty())
            {
                return RC.eInvalidPageNumber;
            }
            // A reported length of zero or less is rejected here, so PrintRawData is never given
            // an empty job.
            if (FileTools.GetFileLength(dataExchange.sFile) <= 0)
            {
                return RC.ePrintDataExchangeFileIsEmpty;
            }
            // The file goes to PrintRawData as it is, with the copy count; on failure the
            // wrapper's error text is logged and the result becomes ePrinterError.
            if(Utils.PrinterWrapper.PrintRawData(dataExchange.PrintSettings.sPrinterName, dataExchange.sFile, dataExchange.PrintSettings.nCopies, out string errorMsg))
            {
                return RC.eSuccess;
            }
            ErrorLog("PrintFile() failed: " + errorMsg);
            return RC.ePrinterError;
        }

        public override Utils.RC FillHelperInfo(Utils.AppsInfo appInfo, ITaskProc.CHelperInfo dataExchange, ITaskProc.CLoadingSettings ls)
        {
            // Any other procedure gets eProcNotSupported, and srcFilesList is left untouched.
            if (dataExchange.procedureID == ITaskProc.EProcID.Print)
            {
                dataExchange.srcFilesList = new System.Collections.Generic.List<ITaskProc.EFileType>() {
                    ITaskProc.EFileType.Ps,
                    ITaskProc.EFileType.Pdf,
                    ITaskProc.EFileType.Zpl,
                    ITaskProc.EFileType.Pcl,
                    ITaskProc.EFileType.Text,
                    ITaskProc.EFileType.Prn
                };
                return RC.eSuccess;
            }
            return RC.eProcNotSupported;
        }
    }
}

/*
 * Prints a list of files as one job by first merging them into a single PDF in the helper folder
 * and then printing that merged file. PrintFiles hands the task processor's combine step the item
 * paths, the requested page range, the passwords and the job name. It then copies the per-file
 * page counts from the combine step back onto the items, prints the first output file with the
 * page range reset, and deletes that file afterwards. The constructor only keeps the helper
 * folder, and FillHelperInfo reports eNoFunction.
 */
using System.Collections.Generic;
using static CaldaZa.ITaskProc;
using Utils;

namespace CaldaZa
{
    class AsposeHelperListAndCollage : CHelperBase
    {
        public AsposeHelperListAndCollage(string helperFolder, CGlobalSettings gs, CPrintersAbilities pa)
        {
            m_helperFolder = helperFolder;
        }

        override public void Dispose()
        {
        }

        override public RC FillHelperInfo(AppsInfo appInfo, CHelperInfo dataExchange, CLoadingSettings ls)
        {
            return RC.eNoFunction;
        }

        override public RC PrintFiles(ref CombineAndPrintList_DataExchange dataExchange, CLoadingSettings ls)
        {
            LogMethodEntry();
            // The counters start at zero, so a failed combine returns with nothing reported as
            // printed.
            dataExchange.nPrintedPages = 0;
            dataExchange.nPrintedFiles = 0;

            List<Combine_DataExchange.InputFileInfo> saFilesList = new List<Combine_DataExchange.InputFileInfo>();

            foreach (CListItemData li in dataExchange.itemsList)
            {
                saFilesList.Add(new Combine_DataExchange.InputFileInfo { filepath = li.sFilePath });
            }

            // The merged file is named after the print job: a job named "Invoices" gives
            // "Invoices.pdf" in m_helperFolder.
            Combine_DataExchange cde = new Combine_DataExchange
            {
                helperID = EHelperID.AsposePDF,
                saFilesList = saFilesList,
                SaveSettings = new CPDFSaveSettings
                {
                    sPageRange = dataExchange.PrintSettings.sPageRange,
                    sOutFolder = m_helperFolder,
                },
                mw = new MacrosWrapper
                {
                    outFileNameTemplate = dataExchange.sPrintJobName + ".pdf",
                },
                saPassword = dataExchange.saPasswords,
            };
            RC rc = CTaskProc.taskProc.CombineFilesList(ref cde);

            if (rc != RC.eSuccess)
            {
                return rc;
            }

            if (cde.saOutFilesList.IsNullOrEmpty())
            {
                return RC.eLocalError;
            }

            // Page counts are copied by position, so this relies on the combine step keeping
            // saFilesList in the same order and length as itemsList.
            for (int fI = 0; fI < dataExchange.itemsList.Count; fI++)
            {
                dataExchange.itemsList[fI].nPrintedPages = cde.saFilesList[fI].pages;
                dataExchange.itemsList[fI].printRetcode = RC.eSuccess;
            }

            string sFile = cde.saOutFilesList[0].m_sFileName;
            Print_DataExchange pde = new Print_DataExchange
            {
                helperID = EHelperID.AsposePDF,
                sFile = sFile,
                PrintSettings = new CPrintSettings(dataExchange.PrintSettings)
            };
            pde.PrintSettings.sPageRange = "all"; // print all pages of the united file
            pde.PrintSettings.PagesCollage.printInWatermarks = null; // clear watermarks information for the maside to avoif double watermarks.

            rc = CTaskProc.taskProc.PrintFile(ref pde);

            // The merged file is deleted whatever PrintFile returned, and that result is passed
            // back to the caller.
            FSExtensions.DeleteFile(sFile);

            return rc;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Windows.Controls;

namespace CaldaZa
{
    internal partial class ExcelHelper : CPrintingBase
    {
        /// <summary>
        /// Collects entries from the worksheets picked by the XLS.WorksheetNames setting into one
        /// list, then writes that list to the INI file named in dataExchange.
        /// </summary>
        private Utils.RC GetFilesListInternal(dynamic excelDoc,
            ITaskProc.GetList_DataExchange dataExchange)
        {
            LogMethodEntry();

            List<Dictionary<string, string>> filesListEx = new List<Dictionary<string, string>>();
            List<string> worksheetNames = (List<string>)loadingSettings.GetValue("XLS.WorksheetNames");

            // The markers are checked in this order, so "*all*" wins over "*default*" and
            // "*selected*" if several are present; with none of them, only sheets whose names are
            // in the list are used.
            if (FindStringInList(worksheetNames, "*all*", true))
                foreach (dynamic sheet in excelDoc.Worksheets)
                    WorkSheet2TheList(sheet, dataExchange, ref filesListEx);
            else if (FindStringInList(worksheetNames, "*default*", true))
                WorkSheet2TheList(excelDoc.ActiveSheet, dataExchange, ref filesListEx);
            else if (FindStringInList(worksheetNames, "*selected*", true))
                foreach (dynamic sheet in excelDoc.Application.ActiveWindow.SelectedSheets)
                    WorkSheet2TheList(sheet, dataExchange, ref filesListEx);
            else
                foreach (dynamic sheet in excelDoc.Worksheets)
                    if (FindStringInList(worksheetNames, sheet.Name))
                        WorkSheet2TheList(sheet, dataExchange, ref filesListEx);

            // When no sheet contributed an entry, FC_NO_FILES_FOUND is returned and no INI file is
            // written.
            var rc = 0 < filesListEx.Count ? 0 : Utils.RC.FC_NO_FILES_FOUND;
            if (rc != 0)
                return rc;

            return FilesList2INI(filesListEx, dataExchange.sINIFilePath);
        }

        public override Utils.RC CalculateTotalPagesQuantity(ref ITaskProc.GetInfo_DataExchange dataExchange, 
            ITaskProc.CLoadingSettings ls)
        {
            // The settings go into the shared loadingSettings field before ProcessFile runs, so
            // the per-file work invoked through the lambda sees this call's settings.
            loadingSettings = ls;
            // The lambda casts its second argument back to GetInfo_DataExchange, so ProcessFile
            // must pass along the same dataExchange it was given.
            return ProcessFile(dataExchange, (a, b) => CalculateTotalPagesQuantity(a, (ITaskProc.GetInfo_DataExchange)b));
        }

        public override Utils.RC ConvertFile(ref ITaskProc.Convert_DataExchange dataExchange,
            ITaskProc.CLoadingSettings ls)
        {
            // Set first for the same reason as in CalculateTotalPagesQuantity.
            loadingSettings = ls;
            return ProcessFile(dataExchange, (a, b) => ConvertFileInternal(a, (ITaskProc.Convert_DataExchange)b));
        }

        public override Utils.RC PrintFile(ref ITaskProc.Print_DataExchange dataExchange, 
            ITaskProc.CLoadingSettings ls)
        {
            loadingSettings = ls;
            return ProcessFile(dataExchange, (a, b) => PrintFileInternal(a, (ITaskProc.Print_DataExchange)b));
        }
    }
}

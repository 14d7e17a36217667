/*
 * Validates a print request and then prints an Excel workbook, either whole or sheet by sheet,
 * according to the worksheet names held in the loading settings. The copy count, printer name and
 * page range are checked first. Then the special entries "*all*", "*default*" and "*selected*" are
 * tried in that order. If none is present, each sheet whose name is in the list is printed.
 */
using System.Collections.Generic;
using Utils;
using System.Drawing.Printing;

namespace CaldaZa
{
    partial class ExcelHelper : CPrintingBase
    {
        private RC PrintFileInternal(dynamic excelDoc, ITaskProc.Print_DataExchange dataExchange)
        {
            LogMethodEntry();
            if (dataExchange.PrintSettings.nCopies < 1)
            {
                ErrorLog($"PrintFileInternal() failed: m_nCopiesToPrint = {dataExchange.PrintSettings.nCopies}");
                return RC.UnexpectedError;
            }
            if (dataExchange.PrintSettings.sPrinterName.IsNullOrEmpty())
            {
                ErrorLog("PrintFileInternal() failed: Invalid printer name");
                return RC.UnexpectedError;
            }

            if (string.IsNullOrEmpty(dataExchange.PrintSettings.sPageRange))
            {
                // An empty page range returns a different code from the other validation failures.
                return RC.UnexpectedCLIParameter;
            }

            List<string> sWorkSheetNames = (List<string>)loadingSettings.GetValue("XLS.WorksheetNames");

            //Check if we need to print all workSheets
            RC rc = RC.NotImplemented;
            // The printed-page count is cleared before any printing starts.
            dataExchange.nPrintedPages = 0;
            if (FindStringInList(sWorkSheetNames, "*all*", true))
            {
                //See if we need to print each workSheet as separete document
                if ((bool)loadingSettings.GetValue("XLS.SplitWorksheets"))
                {
                    foreach (var workSheet in excelDoc.Worksheets)
                    {
                        // Only sheets with Visible equal to -1 (Excel's xlSheetVisible) are
                        // printed; hidden and very hidden sheets are skipped.
                        if (workSheet.Visible != -1)
                        {
                            continue;
                        }
                        rc = PrintWorkSheet(workSheet, dataExchange);
                        if (rc != RC.Success)
                        {
                            // Printing stops at the first failing sheet, and that sheet's code is
                            // returned.
                            break;
                        }
                    }
                }
                else
                {
                    rc = PrintWorkBook(excelDoc, dataExchange);
                }
                // If every sheet is hidden, rc stays NotImplemented.
                return rc;
            }

            //Check if we need to print active workSheet
            if (FindStringInList(sWorkSheetNames, "*default*", true))
            {
                return PrintWorkSheet(excelDoc.ActiveSheet, dataExchange);
            }

            //Check if we need to print the selected workSheets
            if (FindStringInList(sWorkSheetNames, "*selected*", true))
            {
                // Without an active window there is no selection to read.
                if (excelDoc.Application.ActiveWindow == null)
                {
                    return RC.InvalidInput;
                }
                foreach (var workSheet in excelDoc.Application.ActiveWindow.SelectedSheets)
                {
                    if (workSheet.Visible != -1)
                    {
                        continue;
                    }
                    rc = PrintWorkSheet(workSheet, dataExchange);
                    if (rc != RC.Success)
                    {
                        break;
                    }
                }

                return rc;
            }

            //If we reach this point we need to print the named workSheets
            foreach (var workSheet in excelDoc.Worksheets)
            {
                // Named sheets are matched without the visibility check, so hidden sheets named in
                // the list are also printed.
                if (FindStringInList(sWorkSheetNames, workSheet.Name))
                {
                    rc = PrintWorkSheet(workSheet, dataExchange);
                    if (rc != RC.Success)
                    {
                        return rc;
                    }
                }
            }

            // If no sheet name matched, rc is still NotImplemented.
            return rc;
        }
    }
}

/*
 * Prints a worksheet through a dynamically typed spreadsheet object in two phases. First it
 * applies the page setup while print communication is switched off. Then it prints either the
 * whole sheet or each adopted page range. A page-setup failure is only logged, so printing still
 * goes ahead. A printing failure is logged, marks the exchange so another helper may try the file,
 * and returns fcContinue.
 */
using System;
using System.Runtime;
using Utils;
using System.Drawing.Printing;

namespace CaldaZa
{
    internal partial class ExcelHelper : CPrintingBase
    {
        /// <summary>
        /// Prints one worksheet with the job's printer, page setup, range, copies and collation,
        /// and adds the printed page count to dataExchange.nPrintedPages.
        /// </summary>
        private Utils.RC PrintWorkSheet(dynamic ws, ITaskProc.Print_DataExchange dataExchange)
        {
            this.LogMethodEntry();
            try
            {
                // Turning print communication off batches the page-setup changes until it is
                // switched back on below.
                ws.Application.PrintCommunication = false;
                this.ChangeWSPageSetup(ws, dataExchange.PrintSettings.sPrinterName,
                    dataExchange.PrintSettings.nPaperSizeID, dataExchange.PrintSettings.nPageOrientation,
                    dataExchange.PrintSettings.nScaleMode,
                    dataExchange.PrintSettings.nZoomPercent, dataExchange.PrintSettings.nColorMode);
                ws.Application.PrintCommunication = true;
            }
            catch (Exception exc)
            {
                this.LogException(exc, dataExchange.sFile);
            }
            try
            {
                // Read after the page setup has been applied, so the count reflects the new paper
                // size, orientation and zoom.
                int nSheets = ws.PageSetup.Pages.Count;
                // The comparison ignores case, so "All" and "ALL" also print the whole sheet.
                if (String.Compare(dataExchange.PrintSettings.sPageRange, "all", true) == 0)
                {
                    // AsInPrinter leaves out the Collate argument, so the printer's own setting
                    // applies.
                    if (dataExchange.PrintSettings.nCollate == ITaskProc.ECollationMode.AsInPrinter)
                    {
                        ws.PrintOut(Preview: false, ActivePrinter: dataExchange.PrintSettings.sPrinterName,
                            Copies: dataExchange.PrintSettings.nCopies);
                    }
                    else
                    {
                        // Any nonzero collation mode passes Collate as true.
                        ws.PrintOut(Preview: false, ActivePrinter: dataExchange.PrintSettings.sPrinterName,
                            Copies: dataExchange.PrintSettings.nCopies, Collate: (int)dataExchange.PrintSettings.nCollate != 0);
                    }
                    // For example, a 3-page sheet with 2 copies adds 6.
                    dataExchange.nPrintedPages += nSheets * dataExchange.PrintSettings.nCopies;
                    return Utils.RC.Success;
                }
                RangesCollection ranges = new RangesCollection();
                // The requested range is adjusted against the sheet's page count, with pages
                // numbered from 1 and the SkipRepeatedPages setting applied.
                string sAdoptedRange = Common.GetAdoptedPageRange(dataExchange.PrintSettings.sPageRange, nSheets, nStartValue: 1, bSkipRepeatedPages: (bool)this.loadingSettings.GetValue("SkipRepeatedPages"));
                ranges.Add(sAdoptedRange);
                int nrItemsQuantity = ranges.GetItemsQuantity();
                // If nothing is left after adjustment, the method returns without printing.
                if (nrItemsQuantity < 1)
                {
                    return Utils.RC.InvalidPageRange;
                }
                // Each range is sent as a separate PrintOut call, and each call prints the full
                // number of copies.
                for (int i = 0; i <= nrItemsQuantity - 1; i++)
                {
                    Range pgRange = ranges.GeItem(i);
                    if (dataExchange.PrintSettings.nCollate == ITaskProc.ECollationMode.AsInPrinter)
                    {
                        ws.PrintOut(From: pgRange.m_nFirst, To: pgRange.m_nLast,
                            Copies: dataExchange.PrintSettings.nCopies,
                            Preview: false, ActivePrinter: dataExchange.PrintSettings.sPrinterName);
                    }
                    else
                    {
                        ws.PrintOut(From: pgRange.m_nFirst, To: pgRange.m_nLast,
                            Copies: dataExchange.PrintSettings.nCopies,
                            Preview: false, ActivePrinter: dataExchange.PrintSettings.sPrinterName, Collate: (int)dataExchange.PrintSettings.nCollate != 0);
                    }
                }
                // The page list is used only to count printed pages.
                var list = Common.GetPagesListFromRanges(nSheets, sAdoptedRange,
                    bGetReversedOrder: (int)dataExchange.PrintSettings.nReverseOrder != 0,
                    nPageRangeSelection: dataExchange.PrintSettings.nPageRangeSelection, nStartValue: 1, bSkipRepeatedPages: (bool)this.loadingSettings.GetValue("SkipRepeatedPages"), bKeepEmptiesInTheList: false, nBookletBinding: ITaskProc.EBookletBinding.Left, Duplexing: Duplex.Simplex, nBookletImposition:0);
                // A null list counts as one page; a 4-page list with 3 copies adds 12.
                dataExchange.nPrintedPages += (list == null ? 1 : list.Count) * dataExchange.PrintSettings.nCopies;
            }
            catch (Exception exc)
            {
                this.LogException(exc, dataExchange.sFile);
                dataExchange.bCanTryAnotherHelper = true;
                return Utils.RC.fcContinue;
            }
            return RC.Success;
        }
    }
}

/*
 * Prints an Excel workbook reached through late-bound automation. It first applies the requested
 * printer, paper, orientation, scaling and colour mode, then adds up the page counts of the
 * visible worksheets. It then prints either the whole workbook in one PrintOut call or each range
 * of the adapted page range separately. The page total drives both the range adaptation and the
 * figure written back to dataExchange.nPrintedPages.
 */
#region ========================== using ==========================

using System; // Type

using System.Collections.Generic;


// FC stuff
using static CaldaZa.ITaskProc;

using CaldaZa;

using Utils;




#endregion

namespace CaldaZa
{
    partial class ExcelHelper : CPrintingBase
    {
        #region ======================= Class methods ========================

        /// <summary>
        /// Returns RC.ErrorInvalidParam_PageRange when the adapted range yields no ranges. After
        /// any exception while printing it returns RC.Failure_ToPrint and sets bCanTryAnotherHelper
        /// so another helper may take the file.
        /// </summary>
        private RC PrintWorkBook(dynamic excelDoc, Print_DataExchange dataExchange)
        {
            LogMethodEntry();
            int iPagesQty = 0;

            // Page setup is changed before pages are counted, because the number of pages Excel
            // reports for a sheet depends on paper size, orientation and zoom.
            this.ChangeWBPageSetup(excelDoc, dataExchange.PrintSettings.sPrinterName, dataExchange.PrintSettings.nPaperSizeID,
                                   (EPageOrientation)dataExchange.PrintSettings.nPageOrientation, (EScaleMode)dataExchange.PrintSettings.nScaleMode, (int)dataExchange.PrintSettings.nZoomPercent, (EPrinterColorMode)dataExchange.PrintSettings.nColorMode);
            
            // A failure while counting is only logged, and printing still goes ahead with whatever
            // total was reached, possibly 0.
            try
            {
                excelDoc.Application.PrintCommunication = false;

                // Foreach worksheet
                foreach (var excelWS in excelDoc.Worksheets)
                {
                    // Skip worksheets that are not visible (work around to PlaceHolder pages issue)
                    if (-1 != excelWS.Visible)
                    {
                        continue;
                    }

                    // Example: visible sheets of 3 and 2 pages give iPagesQty = 5.
                    iPagesQty += excelWS.PageSetup.Pages.Count;
                }

                excelDoc.Application.PrintCommunication = true;
            }
            catch (Exception oException)
            {
                this.LogException(oException, dataExchange.sFile);
            }

            try
            {
                // Analyze "PageRange" parameter
                if (string.Compare(dataExchange.PrintSettings.sPageRange, "all", true) == 0)
                {
                    // With AsInPrinter the Collate argument of PrintOut stays Type.Missing, so the
                    // printer's own setting applies. Otherwise any non-zero collation value is
                    // passed as true.
                    if (dataExchange.PrintSettings.nCollate == ECollationMode.AsInPrinter)
                    {
                        excelDoc.PrintOut(Type.Missing, Type.Missing, dataExchange.PrintSettings.nCopies, false,
                        dataExchange.PrintSettings.sPrinterName, Type.Missing, Type.Missing);
                    }
                    else
                    {
                        excelDoc.PrintOut(Type.Missing, Type.Missing, dataExchange.PrintSettings.nCopies, false,
                        dataExchange.PrintSettings.sPrinterName, Type.Missing, (uint)dataExchange.PrintSettings.nCollate != 0);
                    }

                    // For the whole workbook the count is pages times copies, so 5 pages and 2
                    // copies report 10.
                    dataExchange.nPrintedPages = iPagesQty * dataExchange.PrintSettings.nCopies;
                    return RC.Success;
                }

                RangesCollection oRangesCollection = new RangesCollection();
                // The requested range is fitted to the counted total and to the SkipRepeatedPages
                // setting. The same adapted string is reused for the printed-page count below, so
                // what is printed and what is reported agree.
                string sWorkBookPageRange = Common.GetAdoptedPageRange(dataExchange.PrintSettings.sPageRange, iPagesQty, 1, (bool)loadingSettings.GetValue("SkipRepeatedPages"));
                oRangesCollection.Add(sWorkBookPageRange);

                int iRangesQty = oRangesCollection.GetItemsQuantity();
                if (iRangesQty < 1)
                {
                    return RC.ErrorInvalidParam_PageRange;
                }

                for (int i = 0; i <= iRangesQty - 1; i++)
                {
                    Range oRange = oRangesCollection.GeItem(i);

                    if (dataExchange.PrintSettings.nCollate == ECollationMode.AsInPrinter)
                    {
                        excelDoc.PrintOut(oRange.m_nFirst, oRange.m_nLast, dataExchange.PrintSettings.nCopies, false,
                              dataExchange.PrintSettings.sPrinterName, Type.Missing, Type.Missing);
                    }
                    else
                    {
                        excelDoc.PrintOut(oRange.m_nFirst, oRange.m_nLast, dataExchange.PrintSettings.nCopies, false, dataExchange.PrintSettings.sPrinterName,
                                          Type.Missing, (uint)dataExchange.PrintSettings.nCollate != 0);
                    }
                }

                // The reported total comes from the page list expanded from the adapted range,
                // which also honours reverse order and the page-range selection.
                List<int> oPagesList = Common.GetPagesListFromRanges(iPagesQty, sWorkBookPageRange, (uint)dataExchange.PrintSettings.nReverseOrder != 0, dataExchange.PrintSettings.nPageRangeSelection, 1, (bool)loadingSettings.GetValue("SkipRepeatedPages"), false, EBookletBinding.Left, System.Drawing.Printing.Duplex.Simplex, 0);
                dataExchange.nPrintedPages = oPagesList.Count;
                dataExchange.nPrintedPages *= dataExchange.PrintSettings.nCopies;
            }
            catch (Exception oException)
            {
                LogException(oException, dataExchange.sFile);
                dataExchange.bCanTryAnotherHelper = true;
                return RC.Failure_ToPrint;
            }

            return RC.Success;
        }   // PrintWorkBook()

        #endregion    // Class methods
    }
}

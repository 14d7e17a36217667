/*
 * Sends an already opened Word document to a printer through late-bound Word automation, using the
 * settings carried in a print data exchange object. PrintFileInternal first validates copies,
 * printer name and page range. It then switches Word's active printer and reverse-print option,
 * works out the paper size, page range and orientation, and calls PrintOut. After printing it
 * restores the printer and reverse-print option and writes the printed page count back into the
 * exchange object. Most Word calls sit in their own try blocks, so a failed setting is logged and
 * printing goes on; a failing PrintOut ends the method early.
 */
using System;
using System.Drawing.Printing;
using Utils;

using System.Printing;
using System.Reflection;

namespace CaldaZa
{
    internal partial class WordHelper : CPrintingBase
    {
        private RC PrintFileInternal(dynamic wordDoc, ITaskProc.Print_DataExchange dataExchange)
        {
            // Returns an RC code: 0 on success, E_INVALIDARG or FC_W_InvalidValue for bad
            // settings, and FC_W_FileIsBusy when printing throws, in which case dataExchange also
            // tells the caller another helper may be tried.
            base.LogMethodEntry();

            //Dealing with basic structures
            if ((dataExchange.PrintSettings.nCopies < 1))
            {
                // The checks run before any Word state is changed, so an early return here has
                // nothing to restore.
                base.ErrorLog("PrintFileInternal() failed: m_nCopiesToPrint = " + dataExchange.PrintSettings.nCopies);
                return FCErrors.E_INVALIDARG;
            }
            if ((string.IsNullOrEmpty(dataExchange.PrintSettings.sPrinterName)))
            {
                base.ErrorLog("PrintFileInternal() failed: Invalid printer name");
                return FCErrors.E_INVALIDARG;
            }
            // An empty page range is rejected with a warning-style code and no log entry, unlike
            // the two checks above.
            if ((string.IsNullOrEmpty(dataExchange.PrintSettings.sPageRange)))
            {
                return FCErrors.FC_W_InvalidValue;
            }
            // Minus one means no custom paper size, and selects the PrintOut calls without the
            // zoom paper width and height.
            int nCustomPaperWidth = -1;
            int nCustomPaperHeight = -1;
            bool bOldPrintReverseState = false;
            // Stays null if reading ActivePrinter throws, which later stops the restore step from
            // writing anything back.
            string currentActivePrinter = null;
            try
            {
                //get current active printer
                currentActivePrinter = wordDoc.Application.ActivePrinter;

                //Dealing with printers
                wordDoc.Application.ActivePrinter = dataExchange.PrintSettings.sPrinterName;
            }
            catch (Exception exc)
            {
                // A printer that cannot be selected is only logged, so printing still goes ahead
                // on whatever printer Word has active.
                LogException(exc);
            }
            
            try
            {
                // The old value is read before the new one is set so it can be put back after
                // printing; if the read throws it stays false.
                bOldPrintReverseState = wordDoc.Application.Options.PrintReverse;
                wordDoc.Application.Options.PrintReverse = (dataExchange.PrintSettings.nReverseOrder != 0);
            }
            catch (System.Exception e)
            {
                WarningLog("PrintFileInternal(): Attempt to change Print Reverse ability failed! Exception message: " + e.Message);
            }

            //Dealing with paper
            int paper_size_id = dataExchange.PrintSettings.nPaperSizeID;
            // This test skips only negative IDs other than minus one; minus one is still looked
            // up.
            if (paper_size_id == -1 || paper_size_id >= 0)
            {
                PaperSize page_size = m_PrintersAbilities.GetPageSize(dataExchange.PrintSettings.sPrinterName, (ITaskProc.EPaperSizeId)dataExchange.PrintSettings.nPaperSizeID);

                if (page_size != null)
                {
                    base.InfoLog("New PageSize = " + page_size);

                    // PaperSize reports sizes in hundredths of an inch, so dividing by 100 gives
                    // inches, for example a Width of 850 becomes 8.5 before it goes to
                    // InchesToTwips.
                    nCustomPaperWidth = Common.InchesToTwips((decimal)(((double)page_size.Width / 100)));
                    nCustomPaperHeight = Common.InchesToTwips((decimal)(((double)page_size.Height / 100)));
                    // If either dimension comes out above 32766, both are reset to minus one
                    // together, so PrintOut never gets only one custom dimension.
                    if ((nCustomPaperWidth > 32766))
                    {
                        nCustomPaperHeight = -1;
                        nCustomPaperWidth = -1;
                    }
                    else if (nCustomPaperHeight > 32766)
                    {
                        nCustomPaperHeight = -1;
                        nCustomPaperWidth = -1;
                    }
                }
            }
            
            //Set page ranges
            int nFrom = 0;
            // If counting pages or adapting the range throws, these keep their empty and zero
            // values and PrintOut gets an empty page string.
            string sWdRanges = "";
            int nPrintRange = 0;
            int nPageCount = 0;
            try
            {
                nPageCount = GetPagesCount(wordDoc);
                // The requested range is adapted to the real page count, and the SkipRepeatedPages
                // setting is cast straight to bool, so a missing or non-bool value throws into the
                // catch below.
                sWdRanges = Common.GetAdoptedPageRange(dataExchange.PrintSettings.sPageRange, nPageCount, 1, (bool)loadingSettings.GetValue("SkipRepeatedPages"));
            }
            catch (System.Exception E)
            {
                LogException(E);
            }
            // The case-insensitive compare means "All" or "ALL" also keep nFrom at 0, which prints
            // the whole document and lets Word ignore the page string.
            if (String.Compare(dataExchange.PrintSettings.sPageRange, "all", true) != 0)
            {
                nFrom = 4; // wdPrintRangeOfPages
            }
            // Any other selection leaves nPrintRange at 0, which prints all pages instead of only
            // odd or even ones.
            switch (dataExchange.PrintSettings.nPageRangeSelection)
            {
                case ITaskProc.EPageRangeSelection.Even:
                    nPrintRange = 2; // wdPrintEvenPagesOnly
                    break;
                case ITaskProc.EPageRangeSelection.Odd:
                    nPrintRange = 1; // wdPrintOddPagesOnly
                    break;
            }

            //Deal with portrait/landscape
            try
            {
                // Orientations other than portrait and landscape leave the document's own setting
                // unchanged.
                switch (dataExchange.PrintSettings.nPageOrientation)
                {
                    case ITaskProc.EPageOrientation.Portrait:
                        wordDoc.PageSetup.Orientation = 0;
                        break;
                    case ITaskProc.EPageOrientation.Landscape:
                        wordDoc.PageSetup.Orientation = 1;
                        break;
                }

                //Source tray id
                if ((dataExchange.PrintSettings.nSourceTrayID >= 0))
                {
                    // The same tray is used for the first page and for all other pages; a negative
                    // ID keeps the document's trays.
                    wordDoc.PageSetup.FirstPageTray = dataExchange.PrintSettings.nSourceTrayID;
                    wordDoc.PageSetup.OtherPagesTray = dataExchange.PrintSettings.nSourceTrayID;
                }
                //And finally, calling PrintOut()
                base.InfoLog("Ready to call wordDoc.PrintOut()");

                // The four calls differ only in the collate argument and in whether the last two
                // arguments, the zoom paper width and height in twips, are passed.
                if ((nCustomPaperWidth == -1 || nCustomPaperHeight == -1))
                {
                    // With AsInPrinter the Collate argument is passed as Missing, so Word uses its
                    // own default instead of a forced value.
                    if (dataExchange.PrintSettings.nCollate == ITaskProc.ECollationMode.AsInPrinter)
                    {
                        // Arguments are positional: Background false, Range nFrom, Copies, Pages
                        // sWdRanges, PageType nPrintRange, then the zoom columns and rows of pages
                        // per sheet.
                        wordDoc.PrintOut(false,
                                    Missing.Value,
                                    nFrom,
                                    Missing.Value,
                                    Missing.Value,
                                    Missing.Value,
                                    Missing.Value,
                                    dataExchange.PrintSettings.nCopies,
                                    sWdRanges,
                                    nPrintRange,
                                    Missing.Value,
                                    Missing.Value,
                                    Missing.Value,
                                    Missing.Value,
                                    dataExchange.PrintSettings.PagesCollage.nHorPagesOnTheSheet,
                                    dataExchange.PrintSettings.PagesCollage.nVerPagesOnTheSheet);
                    }
                    else
                    {
                        // Any collation mode whose numeric value is non-zero asks Word to collate;
                        // zero turns collation off.
                        wordDoc.PrintOut(false,
                                     Missing.Value,
                                     nFrom,
                                     Missing.Value,
                                     Missing.Value,
                                     Missing.Value,
                                     Missing.Value,
                                     dataExchange.PrintSettings.nCopies,
                                     sWdRanges,
                                     nPrintRange,
                                     Missing.Value,
                                     (int)dataExchange.PrintSettings.nCollate != 0,
                                     Missing.Value,
                                     Missing.Value,
                                     dataExchange.PrintSettings.PagesCollage.nHorPagesOnTheSheet,
                                     dataExchange.PrintSettings.PagesCollage.nVerPagesOnTheSheet);
                    }
                }
                else
                {
                    if (dataExchange.PrintSettings.nCollate == ITaskProc.ECollationMode.AsInPrinter)
                    {
                        // Same call as the AsInPrinter branch above, with the custom paper width
                        // and height in twips appended as the zoom paper size.
                        wordDoc.PrintOut(false,
                                     Missing.Value,
                                     nFrom,
                                     Missing.Value,
                                     Missing.Value,
                                     Missing.Value,
                                     Missing.Value,
                                     dataExchange.PrintSettings.nCopies,
                                     sWdRanges,
                                     nPrintRange,
                                     Missing.Value,
                                     Missing.Value,
                                     Missing.Value,
                                     Missing.Value,
                                     dataExchange.PrintSettings.PagesCollage.nHorPagesOnTheSheet,
                                     dataExchange.PrintSettings.PagesCollage.nVerPagesOnTheSheet,
                                     nCustomPaperWidth,
                                     nCustomPaperHeight);
                    }
                    else
                    {
                        // Collation is forced from the mode value as in the branch above, and the
                        // custom paper size is appended.
                        wordDoc.PrintOut(false,
                                     Missing.Value,
                                     nFrom,
                                     Missing.Value,
                                     Missing.Value,
                                     Missing.Value,
                                     Missing.Value,
                                     dataExchange.PrintSettings.nCopies,
                                     sWdRanges,
                                     nPrintRange,
                                     Missing.Value,
                                     (int)dataExchange.PrintSettings.nCollate != 0,
                                     Missing.Value,
                                     Missing.Value,
                                     dataExchange.PrintSettings.PagesCollage.nHorPagesOnTheSheet,
                                     dataExchange.PrintSettings.PagesCollage.nVerPagesOnTheSheet,
                                     nCustomPaperWidth,
                                     nCustomPaperHeight);
                    }
                }


                base.InfoLog("wordDoc.PrintOut() finished");
            }
            catch (System.Exception E)
            {
                LogException(E);
                // Flags the failure as recoverable so the caller may hand the same file to another
                // helper.
                dataExchange.bCanTryAnotherHelper = true;
                return FCErrors.FC_W_FileIsBusy;
            }

            var activeDoc = ActivateDocument(wordDoc);
            // A default RC result is treated as failure here, but it only logs a warning and
            // printing is still reported as done.
            if ((activeDoc == default(RC)))
            {
                WarningLog("PrintFileInternal(): ActivateDocument failed");
            }
            
            //Restore ActivePrinter
            try
            {
                // The saved printer is written back only if it was read, so a failed read at the
                // start does not overwrite the current printer.
                if ((!string.IsNullOrEmpty(currentActivePrinter)))
                {
                    wordDoc.Application.ActivePrinter = currentActivePrinter;
                }
            }
            catch (System.Exception Exc)
            {
                WarningLog("PrintFileInternal(): Attempt to restore active printer failed! Exception message: " + Exc.Message);
            }
            //Update info about printed pages
            try
            {
                // The printed sheets are counted from the same adapted range string and the same
                // odd, even and reverse choices, using one page per sheet, simplex and left
                // binding.
                var bookletSheets = Common.GetPagesListFromRanges(nPageCount, sWdRanges, (uint)dataExchange.PrintSettings.nReverseOrder != 0, dataExchange.PrintSettings.nPageRangeSelection, 1,
                                                 (bool)loadingSettings.GetValue("SkipRepeatedPages"), false, ITaskProc.EBookletBinding.Left, Duplex.Simplex, 0);

                // A null list counts as one page; for example, a list of 3 pages with 2 copies
                // gives 6 printed pages.
                dataExchange.nPrintedPages = bookletSheets==null?1: bookletSheets.Count;
                dataExchange.nPrintedPages *= dataExchange.PrintSettings.nCopies;
            }
            catch (System.Exception E)
            {
                LogException(E);
            }
            //Restore values of the document properties, used in this function
            try
            {
                // PrintReverse is restored last and in its own try block, so a failure here is
                // only a warning and the method still returns success.
                wordDoc.Application.Options.PrintReverse = bOldPrintReverseState;
            }
            catch (System.Exception E)
            {
                WarningLog("PrintFileInternal(): restore changed settings failed! Exception message: " + E.Message);
            }
            // Zero is the success code; warnings logged above do not change it.
            return 0;
        }
    }
}

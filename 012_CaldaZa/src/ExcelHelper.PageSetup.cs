/*
 * Applies print options to a late-bound worksheet's PageSetup: the paper size looked up for the
 * chosen printer, orientation, colour mode, and heading, comment and gridline flags from the
 * loading settings, then scaling. The page settings and the scaling settings sit in separate try
 * blocks, each of which logs its own exceptions. A failure in the first block therefore does not
 * stop scaling from being applied.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using Aspose.Cells;

namespace CaldaZa
{
	partial class ExcelHelper : CPrintingBase
	{
        #region PageSetup functions 
        /// <summary>
        /// All members are reached through dynamic, so a wrong property name or value type fails
        /// only at runtime and lands in the matching catch.
        /// </summary>
        private bool ChangeWSPageSetup(
           dynamic ws,
            string sPrinterName,
            Int32 nPaperSizeID,
            ITaskProc.EPageOrientation nPageOrientation,
            ITaskProc.EScaleMode nScaleMode,
            Int32 nZoomPercent,
            ITaskProc.EPrinterColorMode nColorMode)
        {
            LogMethodEntry();
            try
            {
                dynamic wps = ws.PageSetup;

                #region paper size specification
                // DRIVER and RAW leave the sheet's paper size unchanged. Any other ID is resolved
                // for this printer, and its RawKind is written only when a size is found, so a
                // null lookup also keeps the existing size.
                switch (nPaperSizeID)
                {
                    case (Int32)ITaskProc.EPaperSizeId.DRIVER:
                    case (Int32)ITaskProc.EPaperSizeId.RAW:
                        break;

                    default:
                        System.Drawing.Printing.PaperSize ps = m_PrintersAbilities.GetPageSize(sPrinterName, (ITaskProc.EPaperSizeId)nPaperSizeID);
                        if (ps != null)
                        {
                            InfoLog("New PageSize = " + ps.ToString());
                            wps.PaperSize = ps.RawKind;
                        }
                        break;
                }
                #endregion

                #region page orientation (landscape\portrait)
                // AsInDocument keeps the sheet's orientation, and any value not listed here does
                // the same.
                switch (nPageOrientation)
                {
                    case ITaskProc.EPageOrientation.AsInDocument:
                        break;
                    case ITaskProc.EPageOrientation.Landscape:
                        wps.Orientation = 2;
                        break;
                    case ITaskProc.EPageOrientation.Portrait:
                        wps.Orientation = 1;
                        break;
                }
                #endregion

                #region color mode (b&w\cc)
                // Colour modes other than these two leave BlackAndWhite as it was.
                switch (nColorMode)
                {
                    case ITaskProc.EPrinterColorMode.Grayscale:
                        wps.BlackAndWhite = true;
                        break;
                    case ITaskProc.EPrinterColorMode.Color:
                        wps.BlackAndWhite = false;
                        break;
                }
                #endregion

                #region other fine settings stuff
                // The stored PrintHeadings value is passed through without a cast, so its type is
                // checked only when the property is assigned.
                var unknown = loadingSettings.GetValue("XLS.PrintHeadings");
                wps.PrintHeadings = unknown;
                
                // A failing cast here or on Gridlines jumps to the catch and skips the remaining
                // settings in this block, though scaling still runs afterwards. PrintComments is
                // written only when the setting differs from xlAsInDocument.
                Constants.XlPrintLocation print_comments_value = (Constants.XlPrintLocation)loadingSettings.GetValue("XLS.PrintComments");
                if (print_comments_value != Constants.XlPrintLocation.xlAsInDocument) 
                    wps.PrintComments = print_comments_value;
                
                var boolean_prop_value = (Boolean)loadingSettings.GetValue("XLS.Gridlines");
                wps.PrintGridlines = boolean_prop_value;
                #endregion
            }
            catch (Exception e)
            {
                LogException(e);
            }
            try
            {
                dynamic wps = ws.PageSetup;

                #region scaling mode
                // Shrink, Fit and Fill are handled identically. ZoomLevel clears both fit flags
                // before assigning nZoomPercent, and any other mode leaves scaling untouched.
                switch (nScaleMode)
                {
                    case ITaskProc.EScaleMode.Shrink:
                    case ITaskProc.EScaleMode.Fit:
                    case ITaskProc.EScaleMode.Fill:
                        wps.Zoom = false;
                        wps.FitToPagesWide = true;
                        wps.FitToPagesTall = true;
                        break;
                    case ITaskProc.EScaleMode.ZoomLevel:
                        wps.FitToPagesWide = false;
                        wps.FitToPagesTall = false;
                        wps.Zoom = nZoomPercent;
                        break;
                }
                #endregion
            }
            catch (Exception e)
            {
                LogException(e);
            }
            try
            {
                dynamic wps = ws.PageSetup;
            }
            catch (Exception e)
            {
                LogException(e);
            }
            // True is returned even when a block above logged an exception.
            return true;
        }
        #endregion
    }
}

/*
 * Prepares and renders each page of an ABCpdf document for GDI printing. QueryPageSettings, run
 * before each printed page, selects the page from the chosen-pages list, sets the document's
 * drawing rect to its crop box, records its size in points, decides whether it is a color page and
 * applies the printer page settings. DOCPage2GDIStream then renders that current page to EMF or
 * PNG bytes.
 */
using System;
using System.Drawing.Printing;
using System.IO;
using WebSupergoo.ABCpdf10;
using static CaldaZa.ITaskProc;
//
namespace CaldaZa {
    //================== PRINT ==================

    //---====== [GDI.PRINT] Print Using ABCPDF Document ======
    partial class ABCHelper : CPrintingBase {
        protected void QueryPageSettings(object sender, QueryPageSettingsEventArgs ev) {
            LogMethodEntry();
            m_DefaultPageSettingsColor = ev.PageSettings.PrinterSettings.DefaultPageSettings.Color;

            // A false start-page callback sets ev.Cancel, which stops the print job; the page
            // argument is always 1 here.
            if (!CHelperCallbackBase.StartPageCallback(m_Callback, m_cbData, 1)) {
                ev.Cancel = true;
                return;
            }
            // PageNumber starting from 1 and regarding WYSIWYG and not just the selection
            m_PRN_nActualPageNum = m_PRNpagesList[m_PRN_nActualPagesListPos];
            m_PRN_abcDoc.PageNumber = m_PRN_nActualPageNum;
            // Rect and CropBox both take values copied from the crop box's text form.
            XRect cropbox = new XRect(m_PRN_abcDoc.CropBox.ToString());
            m_PRN_abcDoc.Rect.SetRect(cropbox);
            m_PRN_abcDoc.CropBox.SetRect(cropbox);

            m_fSrcPageWidth = Common.PDF2Points((decimal)cropbox.Width);
            m_fSrcPageHeight = Common.PDF2Points((decimal)cropbox.Height);
        
            bool isColorPage = false;
            ITaskProc.EPrinterColorMode printerPaperColorType = GetPaperColor(m_PRN_nActualPageNum, m_logFilepath);
            // Pixel color detection runs only when the paper mode is AsInDocument, or Unknown with
            // the job's color mode AsInDocument; otherwise the page counts as not color.
            if(printerPaperColorType == ITaskProc.EPrinterColorMode.AsInDocument) {
                isColorPage = IsPageColor(m_PRN_abcDoc, m_PRN_nActualPageNum, m_PRN_minColorPixelsQtyPercentThreshold, m_PRN_minColorChannelsDifferencePercentThreshold);
            } else if(printerPaperColorType == ITaskProc.EPrinterColorMode.Unknown && m_PrintSettings.nColorMode == ITaskProc.EPrinterColorMode.AsInDocument) {
                isColorPage = IsPageColor(m_PRN_abcDoc, m_PRN_nActualPageNum, m_PRN_minColorPixelsQtyPercentThreshold, m_PRN_minColorChannelsDifferencePercentThreshold);
            }

            InitPageSettings(ev.PageSettings, m_PRN_nActualPageNum, m_logFilepath, isColorPage, m_PrintSettings.bAllowCustomPaperSizeCreation);
        }

        //only for EMF and PNG
        public MemoryStream DOCPage2GDIStream(string fmt) {
            try {
                byte[] vTempPageData = null;

                // Null or any value other than "emf" renders PNG.
                switch(fmt ?? "") {
                    case "emf":
                        //These parameters may only be used when exporting EMF and PNG formats.
                        m_PRN_abcDoc.SetInfo(0, "RenderTextAsText", (m_PrintSettings.bVectorizeText ? "0" : "1"));
                        vTempPageData = m_PRN_abcDoc.Rendering.GetData(".emf");
                        break;
                    default:
                        vTempPageData = m_PRN_abcDoc.Rendering.GetData(".png");
                        break;
                }

                if(vTempPageData == null) { return null; }
                return new MemoryStream(vTempPageData);
            } catch(Exception ex) {
                LogException(ex, null);
                return null;
            }
        }
    }//class
}

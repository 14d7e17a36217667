/*
 * Builds a print-ready XPS file from the PDF pages queued for printing. For each page it works out
 * the paper size and hard margins in points from the print ticket and capabilities. It then hands
 * rotation, margins and alignment to the shared geometry routine and draws the page into a new
 * document sized to the destination that routine returns. It reads the source document, page list,
 * print settings and printer abilities from class fields, and updates the current-page and size
 * fields as it goes. The saved file is converted once more, and the caller's path is replaced with
 * the result.
 */
using System.Drawing.Printing;


using WebSupergoo.ABCpdf10;

namespace CaldaZa
{
    partial class ABCHelper : CPrintingBase
    {
        public Utils.RC CreateXPSForPrinting(ref string sOutXPSFile, System.Printing.PrintTicket prnTicket, System.Printing.PrintCapabilities prnCap)
        {
            // A null ticket or capabilities object returns EXIT_IO_ERROR before any state changes.
            if (prnTicket == null || prnCap == null)
                return Utils.RC.EXIT_IO_ERROR;
            // This is an unboxing cast, so a missing or non-bool setting throws here.
            bool drawAnnotations = (bool)loadingSettings.GetValue("PDF.DrawAnnotations");
            m_PRN_nProcessedPagesCounter = 0;
            var pgImageableArea = prnCap.PageImageableArea;
            using (var abcResultDoc = new Doc())
            {
                // pagesCount holds the last index, so the <= loop visits every entry once; an
                // empty list draws no pages.
                int pagesCount = m_PRNpagesList.Count - 1;
                m_PRN_nActualPagesListPos = 0;
                while (m_PRN_nActualPagesListPos <= pagesCount)
                {
                    m_PRN_nActualPageNum = m_PRNpagesList[m_PRN_nActualPagesListPos];
                    m_PRN_abcDoc.PageNumber = m_PRN_nActualPageNum;
                    // Stamping follows the source document's own rendering flag, not the
                    // drawAnnotations setting used when drawing the page.
                    if (m_PRN_abcDoc.Rendering.DrawAnnotations)
                    {
                        StampPageAnnotations(m_PRN_abcDoc);
                    }
                    // The crop box is copied through its string form and applied to both Rect and
                    // CropBox, so that only the visible area is drawn.
                    XRect cropBox0 = new XRect(m_PRN_abcDoc.CropBox.ToString());
                    m_PRN_abcDoc.Rect.SetRect(cropBox0);
                    m_PRN_abcDoc.CropBox.SetRect(cropBox0);

                    // The source size, now in points, drives the landscape test when the
                    // orientation follows the document.
                    m_fSrcPageWidth = Common.PDF2Points((decimal)cropBox0.Width);
                    m_fSrcPageHeight = Common.PDF2Points((decimal)cropBox0.Height);
                    var landscape = false;
                    if (m_PrintSettings.nPageOrientation == ITaskProc.EPageOrientation.AsInDocument)
                    {
						// For example, an 842 x 595 page is landscape, and a 595 x 842 page is
						// not.
						landscape = m_fSrcPageWidth > m_fSrcPageHeight;
                    }
                    else
                    {
						landscape = m_PrintersAbilities.GetLandscape(m_PrintSettings.sPrinterName, m_PrintSettings.nPageOrientation);
					}
                    // In landscape the media width and height trade places, and so do the
                    // imageable-area axes; right and bottom come from the origin, and left and top
                    // are the remainders.
                    if (landscape)
                    {
                        m_fPrnPageWidth = Common.RF2Points((decimal)prnTicket.PageMediaSize.Height.Value);
                        m_fPrnPageHeight = Common.RF2Points((decimal)prnTicket.PageMediaSize.Width.Value);
                        m_fHardMarginXRight = Common.RF2Points((decimal)pgImageableArea.OriginHeight);
                        m_fHardMarginXLeft = m_fPrnPageWidth - Common.RF2Points((decimal)pgImageableArea.ExtentHeight) - m_fHardMarginXRight;
                        m_fHardMarginYBottom = Common.RF2Points((decimal)pgImageableArea.OriginWidth);
                        m_fHardMarginYTop = m_fPrnPageHeight - Common.RF2Points((decimal)pgImageableArea.ExtentWidth) - m_fHardMarginYBottom;
                    }
                    else
                    {
                        m_fPrnPageWidth = Common.RF2Points((decimal)prnTicket.PageMediaSize.Width.Value);
                        m_fPrnPageHeight = Common.RF2Points((decimal)prnTicket.PageMediaSize.Height.Value);
                        m_fHardMarginXLeft = Common.RF2Points((decimal)pgImageableArea.OriginWidth);
                        // Worked case: width 612, origin 18 and extent 576 give a left margin of
                        // 18 and a right margin of 612 - 576 - 18 = 18.
                        m_fHardMarginXRight = m_fPrnPageWidth - Common.RF2Points((decimal)pgImageableArea.ExtentWidth) - m_fHardMarginXLeft;
                        m_fHardMarginYTop = Common.RF2Points((decimal)pgImageableArea.OriginHeight);
                        m_fHardMarginYBottom = m_fPrnPageHeight - Common.RF2Points((decimal)pgImageableArea.ExtentHeight) - m_fHardMarginYTop;
                    }
                    // The page's Rotate entry is passed to the geometry routine so rotated pages
                    // are placed correctly.
                    int nRotation = m_PRN_abcDoc.GetInfoInt(m_PRN_abcDoc.Page, "Rotate");
                    System.Drawing.Drawing2D.Matrix transformMatrix = null;
                    System.Drawing.RectangleF srcPageSize = new System.Drawing.RectangleF();
                    System.Drawing.RectangleF dstPageWithMargins = new System.Drawing.RectangleF();
                    int nCentering = 0;

                    // Ignoring hard margins lets the page use the whole sheet.
                    ITaskProc.CPageMargins hardMargins = m_PrintSettings.bIgnoreHardMargins
                            ? new ITaskProc.CPageMargins(0, 0, 0, 0)
                            : new ITaskProc.CPageMargins(m_fHardMarginXLeft, m_fHardMarginYTop, m_fHardMarginXRight, m_fHardMarginYBottom);
                    InfoLog("bIgnoreHardMargins = " + m_PrintSettings.bIgnoreHardMargins.ToString() 
                        + ". hardMargins(l;t;r;b) = (" + hardMargins.left.ToString() + "; " + hardMargins.top.ToString() + "; " + hardMargins.right.ToString() + "; " + hardMargins.bottom.ToString() + ")");
                    // Fills the source rectangle, matrix, destination and centering; only the
                    // source rectangle and destination are used below.
                    GetPagePrintingGeometry(nRotation, ref srcPageSize, ref transformMatrix, ref dstPageWithMargins, ref nCentering,
                        m_PrintSettings, this, m_PrintersAbilities, hardMargins, GetPaperAlign(m_PRN_nActualPageNum));
                    // The media box is set before AddPage so the new page gets the destination
                    // size, and Rect marks where the source page lands.
                    abcResultDoc.MediaBox.SetRect((double)Common.Points2PDF((decimal)dstPageWithMargins.Left), (double)Common.Points2PDF((decimal)dstPageWithMargins.Top), (double)Common.Points2PDF((decimal)dstPageWithMargins.Width), (double)Common.Points2PDF((decimal)dstPageWithMargins.Height));
                    abcResultDoc.Rect.SetRect((double)Common.Points2PDF((decimal)srcPageSize.X), (double)Common.Points2PDF((decimal)srcPageSize.Y), (double)Common.Points2PDF((decimal)srcPageSize.Width), (double)Common.Points2PDF((decimal)srcPageSize.Height));
                    abcResultDoc.Page = abcResultDoc.AddPage();
                    // Draws the selected source page into the current Rect, with annotations as
                    // the loaded setting says.
                    abcResultDoc.AddImageDoc(m_PRN_abcDoc, m_PRN_abcDoc.PageNumber, null, drawAnnotations);

                    if (m_PrintSettings.bDisplayPrintArea)
                    {
                        abcResultDoc.Color.Red = 255;
                        // Framing the current Rect in red shows where the page will print.
                        abcResultDoc.FrameRect(true);
                    }

                    // Advancing the position is the loop's only exit path.
                    m_PRN_nActualPagesListPos++;
                }
                abcResultDoc.SaveOptions.SaveQuality = 100;
                abcResultDoc.SaveOptions.EmbeddedGraphics = XSaveOptions.EmbeddedGraphicsType.Required;
                abcResultDoc.SaveOptions.FontSubstitution = XSaveOptions.FontSubstitutionType.Substitute;

                abcResultDoc.SaveOptions.Linearize = true;
                abcResultDoc.SaveOptions.Remap = true;
                abcResultDoc.Save(sOutXPSFile);
            }
            // The ref path now points at the converted file, not at the file just saved.
            sOutXPSFile = XPSHelper.XPS2MSXPS(sOutXPSFile, null);
            return Utils.RC.EXIT_OK;
        }
        /// <summary>
        /// Stamps each annotation on the current page into its content. On any exception it logs
        /// and returns false, but annotations stamped before the failure stay stamped; the call
        /// above ignores the result.
        /// </summary>
        public bool StampPageAnnotations(WebSupergoo.ABCpdf10.Doc abcDoc)
        {
            try
            {
                var annotations = ((WebSupergoo.ABCpdf10.Objects.Page)(abcDoc.ObjectSoup[abcDoc.Page])).GetAnnotations();
                foreach (var ann in annotations)
                {
                    ann.Stamp();
                }
            }
            catch (System.Exception ex) 
            {
                LogException(ex, null);
                return false;
            }
            return true;
        }
    }
}

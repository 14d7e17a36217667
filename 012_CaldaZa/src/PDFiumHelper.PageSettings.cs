/*
 * Prepares the settings of each page as it is printed. QueryPageSettings takes the next page
 * number from the print list and loads that page from the open PDFium document. It records the
 * page size in points, decides whether the page counts as color, and passes the result to
 * InitPageSettings. Color detection renders the page into a tiny bitmap and checks its pixels
 * against two percentage thresholds.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Windows.Forms;
using static CaldaZa.ITaskProc;
using Patagames.Pdf;
using Patagames.Pdf.Enums;
using Patagames.Pdf.Net;

namespace CaldaZa
{
	public partial class PDFiumHelper : CPrintingBase
	{
		/// <summary>
		/// The page is rendered into a bitmap whose size comes from the page size and a small
		/// maximum dimension, so the pixel check stays cheap; GDICommon.IsColorBitmap makes the
		/// final decision.
		/// </summary>
		public static bool IsPageColor(dynamic pdfiumPage, decimal minColorPixelsQtyPercentThresold, decimal minColorChannelsDifferencePercentThresold, bool bDrawAnnotations)
		{
			bool bPageColor = false;

			RenderFlags rf = RenderFlags.FPDF_LCD_TEXT | RenderFlags.FPDF_RENDER_FORCEHALFTONE | RenderFlags.FPDF_RENDER_NO_SMOOTHTEXT | RenderFlags.FPDF_RENDER_NO_SMOOTHIMAGE | RenderFlags.FPDF_RENDER_NO_SMOOTHPATH;
			if (bDrawAnnotations)
				rf |= RenderFlags.FPDF_ANNOT;

			// This starting bound is passed by ref to CorrectMaxRasterSize, which fills nWidth and
			// nHeight from the page width and height.
			int nMaxRasterDim = 10;
			int nWidth = 0;
			int nHeight = 0;

			Common.CorrectMaxRasterSize((decimal)PDFiumCommon.GetPageWidth(pdfiumPage), (decimal)PDFiumCommon.GetPageHeight(pdfiumPage), ref nWidth, ref nHeight, ref nMaxRasterDim);

			using (PdfBitmap pdfBitmap = new PdfBitmap(nWidth, nHeight, false, false))
			{
				// Filling with white first makes any area the page leaves unpainted read as white,
				// so it does not count toward color.
				pdfBitmap.FillRect(0, 0, nWidth, nHeight, FS_COLOR.White);
				pdfiumPage.RenderEx(pdfBitmap, 0, 0, nWidth, nHeight, PageRotate.Normal, rf);
				bPageColor = GDICommon.IsColorBitmap((Bitmap)pdfBitmap.Image, minColorPixelsQtyPercentThresold, minColorChannelsDifferencePercentThresold);
			}

			return bPageColor;
		}

		protected void QueryPageSettings(object sender, QueryPageSettingsEventArgs ev)
		{
			LogMethodEntry();

			m_DefaultPageSettingsColor = ev.PageSettings.PrinterSettings.DefaultPageSettings.Color;

			// If the start-page callback returns false, this page query is cancelled and no
			// settings are applied.
			if (!CHelperCallbackBase.StartPageCallback(m_Callback, m_cbData, 1))
			{
				ev.Cancel = true;
				return;
			}

			// The print list holds 1-based page numbers, while Pages is indexed from 0, hence the
			// -1 on the next line.
			m_PRN_nActualPageNum = m_PRNpagesList[m_PRN_nActualPagesListPos];

			m_PRN_pdfiumPage = m_PRN_pdfiumDoc.Pages[m_PRN_nActualPageNum - 1];

			m_fSrcPageWidth = Common.PDF2Points(PDFiumCommon.GetPageWidth(m_PRN_pdfiumPage));
			m_fSrcPageHeight = Common.PDF2Points(PDFiumCommon.GetPageHeight(m_PRN_pdfiumPage));

			ITaskProc.EPrinterColorMode paperColor = GetPaperColor(m_PRN_nActualPageNum, m_logFilepath);
			InfoLog("GetPaperColor(" + m_PRN_nActualPageNum.ToString() + ") = " + paperColor.ToString());
			bool bIsColorPageDetected = false;
			// Detection runs only when this page's paper color is AsInDocument, or when it is
			// Unknown and the job-wide mode is AsInDocument; in every other case the page is
			// treated as not color.
			if (paperColor == EPrinterColorMode.AsInDocument)
			{
				bIsColorPageDetected = IsPageColor(m_PRN_pdfiumPage, m_PRN_minColorPixelsQtyPercentThreshold, m_PRN_minColorChannelsDifferencePercentThreshold, (bool)loadingSettings.GetValue("PDF.DrawAnnotations"));
			}
			else if (paperColor == EPrinterColorMode.Unknown && m_PrintSettings.nColorMode == EPrinterColorMode.AsInDocument)
			{
				bIsColorPageDetected = IsPageColor(m_PRN_pdfiumPage, m_PRN_minColorPixelsQtyPercentThreshold, m_PRN_minColorChannelsDifferencePercentThreshold, (bool)loadingSettings.GetValue("PDF.DrawAnnotations"));
			}
			InfoLog("isColorPageDetected = " + bIsColorPageDetected.ToString());

			InitPageSettings(ev.PageSettings, m_PRN_nActualPageNum, m_logFilepath, bIsColorPageDetected, m_PrintSettings.bAllowCustomPaperSizeCreation);
		}

		private static void ApplyOverprint(ref PdfPage pdfiumPage)
		{
			foreach (PdfPageObject pdfopage in pdfiumPage.PageObjects)
			{
				pdfopage.OverprintMode = OverprintModes.OPM_1;
				pdfopage.StrokeOverprint = true;
				pdfopage.FillOverprint = true;
			}
			// The page content is regenerated so that the overprint settings applied to each
			// object above take effect in the page itself.
			pdfiumPage.GenerateContent(false);
		}
	}
}

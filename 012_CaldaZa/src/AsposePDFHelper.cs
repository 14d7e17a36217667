/*
 * Opens a PDF (or another file type the loader accepts) and runs printing, conversion with page
 * edits, signing, combining, information queries and attachment extraction on it. ProcessFile is
 * the shared entry for most public operations: it sets up progress grains by exchange type, opens
 * the possibly encrypted file, records the source path and output extension, calls the operation
 * delegate and then closes the document. Printing goes one of two ways. Print-as-image uses
 * System.Drawing print events, where QueryPageSettings and PrintPage alternate per page and share
 * the page list, list position and current page fields. Otherwise an Aspose PdfViewer raises
 * ViewerOnQueryPageSettings, which reshapes each page before the viewer prints it. Conversion
 * applies the edit operation list first and then saves as PDF (split, as-is or append) or as
 * images.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Text;
using CommonStringExtensions = Utils.StringExtensions;
using CommonFSExtensions = Utils.FSExtensions;
using TP = CaldaZa.ITaskProc;
using TSP = TaskProcessor.Communicator.Tp_InsertPageFromFile;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using Media = System.Windows.Media;
using Utils;

using Image = System.Drawing.Image;

namespace CaldaZa
{
	public partial class AsposePDFHelper: CPrintingBase
	{
		/// <summary>
		/// Password that opened the current source, filled by reference from OpenEncriptedPDF.
		/// ProcessFile clears it first, and CombineFilesList clears it for each input file.
		/// DoSavePDF and DoSignPDF receive it. SaveAsPDF in append mode overwrites it when it opens
		/// an existing destination file.
		/// </summary>
		private string m_sSrcPwdValue = null;

		// at printing in viewer
		private Utils.MacrosWrapper m_MacrosWrapper;

		/// <summary>
		/// Document printed by the current print job: the collage document when DocumentToCollage
		/// produced one, otherwise the opened document. Page numbers in m_PRNpagesList and
		/// m_PRN_nActualPageNum index its 1-based Pages collection.
		/// </summary>
		private CAsposePDFDOCHolder m_PRN_pdfDoc;
		// The document bound to the viewer, and the m_PRN_pdfDoc page number of each of its pages
		// (null when m_PRN_pdfDoc itself is bound).
		private Aspose.Pdf.Document m_PRN_viewerDoc;
		/// <summary>
		/// Entry i holds the m_PRN_pdfDoc page number of viewer page i + 1, so lookups subtract one
		/// from the viewer's page number.
		/// </summary>
		private List<int> m_PRN_viewerPagesList;

		/// <summary>
		/// Page of the current print step. QueryPageSettings or ViewerOnQueryPageSettings sets it.
		/// In the image path PrintPage disposes it and clears it to null, so each PrintPage needs a
		/// preceding QueryPageSettings.
		/// </summary>
		private dynamic m_PRN_pdfPage; // Aspose.Pdf.Page

		/// <summary>
		/// Called at the start of ProcessFile and CombineFilesList, so the license is set before
		/// any Aspose document is loaded. The log path is passed so that licensing messages go to
		/// this helper's log.
		/// </summary>
		private void SetLicense()
		{
			LogMethodEntry();
			AsposeLicenses.SetPDFLicense(m_logFilepath);
		}

		/// <summary>
		/// Registers the helper name, folder, global settings and printer abilities in the base
		/// class. It keeps the global callback, which every later progress report and cancellation
		/// check goes through.
		/// </summary>
		public AsposePDFHelper(string helperFolder, TP.CGlobalSettings gs, CPrintersAbilities pa)
		{
			InitHelperBase(GetType().Name, helperFolder, gs, pa);
			m_Callback = gs.Callback;
		}

		public override void Dispose()
		{
		}

		/// <summary>
		/// Shared driver for print, convert, sign, info and extract requests. The exchange type
		/// decides the progress grains. The file is opened with the caller's passwords, the source
		/// path and output extension are stored, and fpf runs on the opened document. The document
		/// is closed whatever fpf returns. Unsupported exchange types return NotImplemented before
		/// anything is opened.
		/// </summary>
		Utils.RC ProcessFile(TP.CDataExchange dataExchange, Func<CAsposePDFDOCHolder, TP.CDataExchange, Utils.RC> fpf)
		{
			LogMethodEntry();
			SetLicense();
			CAsposePDFDOCHolder myDoc = null;
			m_sSrcPwdValue = null;

			// A fresh callback object per request, so grains and counters from an earlier
			// operation on this helper do not carry over.
			m_cbData = new TP.CDataCallback();

			TP.Print_DataExchange PrintDataExchange = dataExchange as TP.Print_DataExchange;
			if(PrintDataExchange is not null)
			{
				decimal weight = 0;
				// With a collage configured, progress is split into two halves of 0.5 (conversion
				// to collage, then print). This matches the two StartGrainCallback calls
				// PrintFileInternal makes in that case. Without a collage a single print grain
				// carries 1.0.
				if(Common.IsPagesCollageConfigured(PrintDataExchange.PrintSettings))
				{
					weight = 0.5m;
					m_cbData.grains.Add(new TP.CDataCallback.CGrain() { pid = TP.EProcID.ConvertFile, duration = weight });
					m_cbData.grains.Add(new TP.CDataCallback.CGrain() { pid = TP.EProcID.Print, duration = weight });
				}
				else
				{
					weight = 1.0m; //100%
					m_cbData.grains.Add(new TP.CDataCallback.CGrain() { pid = TP.EProcID.Print, duration = weight });
				}
			}
			else if(dataExchange is TP.Convert_DataExchange)
			{
				// Conversion progress is three equal grains of 0.333 each, together 0.999 of the
				// bar.
				m_cbData.grains.Add(new TP.CDataCallback.CGrain() { pid = TP.EProcID.ConvertFile, duration = 0.333m });
				m_cbData.grains.Add(new TP.CDataCallback.CGrain() { pid = TP.EProcID.ConvertFile, duration = 0.333m });
				m_cbData.grains.Add(new TP.CDataCallback.CGrain() { pid = TP.EProcID.ConvertFile, duration = 0.333m });
			}
			else if(dataExchange is TP.GetInfo_DataExchange || dataExchange is TP.Extract_DataExchange)
			{
				// Information and extraction requests report through one grain covering the whole
				// bar.
				m_cbData.grains.Add(new TP.CDataCallback.CGrain() { pid = TP.EProcID.ConvertFile, duration = 1.0m }); //100%
			}
			else if(dataExchange is TP.Sign_DataExchange)
			{
				m_cbData.grains.Add(new TP.CDataCallback.CGrain() { pid = TP.EProcID.ConvertFile, duration = 1.0m });  //100%
			}
			else
			{
				// Any other exchange type ends here without loading the file or touching the
				// callback holder.
				LogMethodExit();
				return (RC)RCe.NotImplemented;
			}

			// The holder scopes callback reporting to the load and the operation and is disposed
			// on return from inside the block.
			using(new CHelperCallbackBase.CDocumentCallbackHolder(m_Callback, m_cbData))
			{
				// Receives the caller's candidate passwords. On success it fills myDoc and writes
				// the password that worked into m_sSrcPwdValue. Later saves and signatures reuse
				// that password.
				RC rc2 = AsposePDFFileLoaders.OpenEncriptedPDF(
					dataExchange.sFile,
					loadingSettings,
					dataExchange.saPassword,
					ref myDoc,
					dataExchange.mw,
					ref m_sSrcPwdValue,
					m_logFilepath,
					m_helperFolder);
				if(rc2 == RC.Ok)
				{
					// Without a job ini file the source path is the input file. With one,
					// Query/Filepath overrides it (falling back to the input file) and
					// Query/OutFormat sets m_sOutFileExt. Watermark code later receives both
					// values.
					if(dataExchange.jobIniFile == null)
					{
						m_sSrcFilePath = dataExchange.sFile;
					}
					else
					{
						m_sSrcFilePath = dataExchange.jobIniFile.GetString("Query", "Filepath", dataExchange.sFile);
						m_sOutFileExt = dataExchange.jobIniFile.GetString("Query", "OutFormat", "");
					}
					rc2 = fpf(myDoc, dataExchange);
				}
				else
				{
					// A load failure tells the caller whether another helper may try the file.
					// Only AccessDenied sets the flag, and every other error code clears it.
					dataExchange.bCanTryAnotherHelper = ((RC)RCe.AccessDenied == rc2);
				}
				// Closes the document on both the success and the failure path. It is
				// null-conditional because a failed load can leave myDoc null.
				myDoc?.Close();

				return rc2;
			}
		}

		/// <summary>
		/// Пытаемся напечатать страницы коллейжами
		/// </summary>
		protected void QueryPageSettings(object sender, QueryPageSettingsEventArgs ev)
		{
			// PrintDocument handler raised before each page in the print-as-image path. It takes
			// the page at the current list position, measures it and decides whether the page
			// counts as colour. It then applies paper, tray and colour choices through
			// InitPageSettings. The printer's default colour flag is saved here and restored at
			// the end of PrintPage. If the progress callback reports cancellation, the whole print
			// is cancelled.
			LogMethodEntry();
			m_DefaultPageSettingsColor = ev.PageSettings.PrinterSettings.DefaultPageSettings.Color;
			if(!StartPageCallback(m_Callback, m_cbData))
			{
				// Cancel the print operation
				ev.Cancel = true;
				return;
			}
			// m_PRN_nActualPagesListPos is advanced only in PrintPage, so this handler and
			// PrintPage must alternate for the position to match the page being printed.
			m_PRN_nActualPageNum = m_PRNpagesList[m_PRN_nActualPagesListPos];

			m_PRN_pdfPage = m_PRN_pdfDoc.m_PdfDoc.Pages[m_PRN_nActualPageNum];
			// The source page size is stored in points on the base class, where InitPageSettings
			// and the geometry code read it.
			m_fSrcPageWidth = (decimal)Common.PDF2Points(AsposeCommon.GetPageWidth(m_PRN_pdfPage));
			m_fSrcPageHeight = (decimal)Common.PDF2Points(AsposeCommon.GetPageHeight(m_PRN_pdfPage));

			TP.EPrinterColorMode printerColorMode = GetPaperColor(m_PRN_nActualPageNum, m_logFilepath);
			InfoLog("GetPaperColor(" + m_PRN_nActualPageNum + ") = " + printerColorMode);
			bool isColorPageDetected = false;
			// Colour detection runs only when the per-page colour mode is AsInDocument, or when it
			// is Unknown and the job mode is AsInDocument. Any other mode leaves the page treated
			// as monochrome for InitPageSettings.
			if(printerColorMode == TP.EPrinterColorMode.AsInDocument)
			{
				isColorPageDetected = AsposeCommon.IsPageColor(m_PRN_pdfPage, m_PRN_minColorPixelsQtyPercentThreshold, m_PRN_minColorChannelsDifferencePercentThreshold);
			}
			else if(printerColorMode == TP.EPrinterColorMode.Unknown)
			{
				if(m_PrintSettings.nColorMode == TP.EPrinterColorMode.AsInDocument)
				{
					isColorPageDetected = AsposeCommon.IsPageColor(m_PRN_pdfPage, m_PRN_minColorPixelsQtyPercentThreshold, m_PRN_minColorChannelsDifferencePercentThreshold);
				}
			}
			InfoLog("isColorPageDetected = " + isColorPageDetected);

			InitPageSettings(ev.PageSettings, m_PRN_nActualPageNum, m_logFilepath, isColorPageDetected, m_PrintSettings.bAllowCustomPaperSizeCreation);
		}

		/// <summary>
		/// Печатаем коллейж
		/// </summary>
		protected void PrintPage(object sender, PrintPageEventArgs ev)
		{
			// PrintDocument handler that draws the page prepared by QueryPageSettings through
			// PrintPageCore. It then disposes that page, counts copies, moves to the next list
			// entry and tells the printer whether more pages follow.
			LogMethodEntry();

			object ret = PrintPageCore(
				ev,
				m_PrintSettings,
				m_PRN_pdfPage,
				m_PRN_nActualPageNum,
				m_sSrcFilePath,
				m_MacrosWrapper,
				this,
				m_PrintersAbilities,
				m_logFilepath,
				m_PrintSettings.bIgnoreHardMargins,
				m_PRN_pdfDoc.m_PdfDoc.Pages.Count,
				m_Callback,
				m_cbData,
				m_helperFolder
				);
			// A failed page is only logged. The counters still advance and the job goes on with
			// the next page.
			if((RC)ret != RC.Ok)
			{
				ErrorLog("PrintPageCore() failed. ret = " + ret);
			}
			try
			{
				// Disposal is wrapped so that a failing Dispose cannot stop the remaining
				// bookkeeping.
				m_PRN_pdfPage.Dispose();
			}
			catch(Exception ee)
			{
				ErrorLog(" m_PRN_pdfPage.Dispose() failed. Exception message: " + ee.Message);
			}
			m_PRN_pdfPage = null;

			// The counter grows by the copy count per page: 3 pages printed with nCopies 2 give 6.
			// PrintFileInternal adds this to nPrintedPages.
			m_PRN_nProcessedPagesCounter = m_PRN_nProcessedPagesCounter + m_PrintSettings.nCopies;

			// finalize searching next page in the list
			m_PRN_nActualPagesListPos++;
			// HasMorePages turns false once the position passes the last list entry, and that ends
			// the PrintDocument job.
			ev.HasMorePages = (m_PRN_nActualPagesListPos < m_PRNpagesList.Count);

			// [Restore server level Color] Set the Color Setting back to orignal since it was changed by DriverHelper
			ev.PageSettings.PrinterSettings.DefaultPageSettings.Color = m_DefaultPageSettingsColor;
		}

		/// <summary>
		/// Rasterises one PDF page and draws it into docTransformedRect on the printer graphics.
		/// The bitmap either covers the whole page or is built from horizontal stripes, each
		/// cropped from the page and drawn into its own slot. The returned RC is Ok, or Cancel when
		/// the progress callback stops the stripe loop.
		/// </summary>
		public static RC DoPrintPageCore(
			PrintPageEventArgs ev,
			Aspose.Pdf.Page pdfPage,
			Graphics g,
			int nRasterizationResolution,
			Rect docTransformedRect,
			bool bDoStripes,
			string sLogFilePath,
			TP.TPCallback cb,
			TP.CDataCallback cbData,
			bool bPrintAsImage,
			bool bUseAntialiasing,
			string sHelperFolder
			)
		{
			Logging.SpannedMsgToLog(sLogFilePath, "AsposePDFHelper->DoPrintPageCore() entry point");
			Logging.SpannedMsgToLog(sLogFilePath, "bDoStripes = " + bDoStripes);

			// scale compares the target rectangle width with the page width in points. A scale of
			// 1 or more leaves the rendering resolution unchanged.
			decimal docPageWidthInPoints = Common.PDF2Points((decimal)pdfPage.MediaBox.Width);
			decimal scale = ((decimal)docTransformedRect.Width / docPageWidthInPoints);

			// When the page is printed smaller, the rendering resolution is reduced
			// proportionally. For example, a target half as wide as the page gives scale 0.5, and
			// 300 becomes 150. The integer cast truncates fractional results.
			int nRasterizationResolutionRequired = nRasterizationResolution;
			if(scale < 1.0m)
			{
				nRasterizationResolutionRequired = (int)(((decimal)nRasterizationResolution) * scale);
			}
			Logging.SpannedMsgToLog(sLogFilePath, "nRasterizationResolution = " + nRasterizationResolution);
			Logging.SpannedMsgToLog(sLogFilePath, "nRasterizationResolutionRequired = " + nRasterizationResolutionRequired);

			Logging.SpannedMsgToLog(sLogFilePath, "bUseAntialiasing = " + bUseAntialiasing);

			Aspose.Pdf.RenderingOptions renderingOptions = AsposeCommon.GetRenderingOptions(bUseAntialiasing);

			// Non-stripe path: the whole page is rendered once to an in-memory BMP and stretched
			// into the target rectangle.
			if(!bDoStripes)
			{
				using(MemoryStream mst = new MemoryStream())
				{
					Aspose.Pdf.Devices.BmpDevice bmpDevice = new Aspose.Pdf.Devices.BmpDevice(new Aspose.Pdf.Devices.Resolution(nRasterizationResolutionRequired));
					bmpDevice.RenderingOptions = renderingOptions;
					bmpDevice.Process(pdfPage, mst);
					// The stream is rewound so Image.FromStream reads the bitmap from its first
					// byte.
					mst.Position = 0;

					using(Image img = System.Drawing.Image.FromStream(mst))
					{
						// The rendered image's resolution is set to the value it was rendered at,
						// so the bitmap carries the rasterisation DPI before it is drawn.
						Bitmap bmp = img as Bitmap;
						// Установка разрешения изображения - подгонка под разрешение принтера
						bmp.SetResolution(nRasterizationResolutionRequired, nRasterizationResolutionRequired);
						g.DrawImage(bmp, new RectangleF((float)docTransformedRect.X, (float)docTransformedRect.Y, (float)docTransformedRect.Width, (float)docTransformedRect.Height));
					}
				}
				return RC.Ok;
			}

			// Стриппинг
			// 1. Вычисляем, на сколько полос нам нужно бить страницу
			decimal nW = 0.0m; // Renderred page in stripes total height
			List<Aspose.Pdf.Rectangle> stripesRectsList = null;
			// GetStripesRects fills the list of page regions to render one by one and sets nW, the
			// total rendered height measured in stripe units. The number of render passes below
			// comes from the list length.
			AsposeCommon.GetStripesRects(pdfPage, nRasterizationResolutionRequired, ref stripesRectsList, ref nW);

			int nStripes = stripesRectsList.Count;
			Logging.SpannedMsgToLog(sLogFilePath, "nStripes = " + nStripes);

			// Each whole unit of nW gets a slot of height Height / nW, stacked upward from the
			// bottom of the target. For example, with Height 720 and nW 2.5 each slot is 288:
			// slots start at Y+432 and Y+144, and the remaining 144 becomes a final slot at Y.
			// Slot i is drawn with stripe i.
			double dblHeigtInPointsPerPixel = docTransformedRect.Height / (double)(double)nW;
			int nStripeHeightInPixels = (int)Math.Truncate(nW);
			List<RectangleF> stripePlacingRectsList = new List<RectangleF>();
			double nyCoordBottomRest = 0.0; // Фактическая высота получившихся полос
			for(int i = 1; i <= nStripeHeightInPixels; i++)
			{
				nyCoordBottomRest = nyCoordBottomRest + dblHeigtInPointsPerPixel;
				RectangleF theRect = new RectangleF(
					(float)docTransformedRect.X,
					(float)(docTransformedRect.Y + docTransformedRect.Height - i * dblHeigtInPointsPerPixel),
					(float)docTransformedRect.Width,
					(float)dblHeigtInPointsPerPixel
					);
				stripePlacingRectsList.Add(theRect);
			}
			// Any fractional remainder of nW gets one more slot at the top edge covering the
			// leftover height.
			if(nyCoordBottomRest < docTransformedRect.Height)
			{
				double dblLeftover =docTransformedRect.Height- nyCoordBottomRest ;
				RectangleF theRect = new RectangleF(
					(float)docTransformedRect.X,
					(float)docTransformedRect.Y,
					(float)docTransformedRect.Width,
					(float)dblLeftover
					);
				stripePlacingRectsList.Add(theRect);
			}

			// Each stripe is rendered by setting the page's CropBox and MediaBox to that stripe.
			// The original boxes are kept here and put back after the loop.
			Aspose.Pdf.Rectangle cropBoxBackup = pdfPage.CropBox;
			Aspose.Pdf.Rectangle mediaBoxBackup = pdfPage.MediaBox;
			using(MemoryStream ms = new MemoryStream())
			{
				for(int nStripeIndex = 0; nStripeIndex < nStripes; nStripeIndex++)
				{
					// The Alive stage is reported before each stripe, so a long page can be
					// cancelled between stripes.
					cbData.ps = TP.CDataCallback.EProcStage.Alive;
					if(!CHelperCallbackBase.CallbackHandler(cb, cbData))
					{
						return RC.Cancel;
					}
					// Both boxes are narrowed to the stripe so the BMP device renders only that
					// region of the page.
					Aspose.Pdf.Rectangle arect = stripesRectsList[nStripeIndex];
					pdfPage.CropBox = arect;
					pdfPage.MediaBox = arect;
					Aspose.Pdf.Devices.BmpDevice bmpDevice = new Aspose.Pdf.Devices.BmpDevice(new Aspose.Pdf.Devices.Resolution(nRasterizationResolutionRequired));
					bmpDevice.RenderingOptions = renderingOptions;
					bmpDevice.Process(pdfPage, ms);
					ms.Position = 0;

					using(Image img = System.Drawing.Image.FromStream(ms))
					{
						Bitmap bmp = img as Bitmap;
						// Установка разрешения изображения - подгонка под разрешение принтера
						bmp.SetResolution(nRasterizationResolutionRequired, nRasterizationResolutionRequired);
						RectangleF rect = stripePlacingRectsList[nStripeIndex];
						g.DrawImage(bmp, rect);
					}
					// One stream serves all stripes. Rewinding after drawing makes the next render
					// write from the start of the stream.
					ms.Position = 0;
				}
			}
			// The page's original CropBox and MediaBox are restored after all stripes are drawn.
			pdfPage.CropBox = cropBoxBackup;
			pdfPage.MediaBox = mediaBoxBackup;
			return RC.Ok;
		}

		/// <summary>
		/// Prints one page for the image path. It drops annotations that are not meant to print and
		/// computes paper and page rectangles, rotating the page when the geometry asks for it. It
		/// draws watermarks before and after the page raster and renders the page in stripes,
		/// clipped to the page area. The print-area frame and cut marks are drawn under the
		/// geometry transform. A failed render is logged, and its code is returned after the rest
		/// of the drawing is done.
		/// </summary>
		public static RC PrintPageCore(
			PrintPageEventArgs ev,
			TP.CPrintSettings ps,
			Aspose.Pdf.Page pdfPage,
			int nActualPageNum,
			string sSrcFilePath,
			Utils.MacrosWrapper mw,
			CPrintingBase pb,
			CPrintersAbilities pa,
			string sLogFilePath,
			bool bIgnoreHardMargins,
			int nPagesCountInDoc,
			TP.TPCallback cb,
			TP.CDataCallback cbData,
			string sHelperFolder
			)
		{
			Logging.SpannedMsgToLog(sLogFilePath, "AsposePDFHelper->PrintPageCore() entry point");

			// Annotations that are not meant to print are removed from the page before it is
			// measured and rendered.
			AsposePDFAnnotations.RemoveNonPrintedAnnotations(pdfPage);

			Logging.SpannedMsgToLog(sLogFilePath, "ev.PageSettings.Color = " + ev.PageSettings.Color);
			Logging.SpannedMsgToLog(sLogFilePath, "ps.nColorMode = " + ps.nColorMode);
			Logging.SpannedMsgToLog(sLogFilePath, "ev.PageSettings.PaperSize = " + ev.PageSettings.PaperSize);

			// nAngle is the page's own /Rotate value in degrees. GetPagePrintingGeometry uses it
			// to decide placement and any extra rotation.
			int nAngle = AsposeCommon.Enum2RotAngle(pdfPage.Rotate);
			System.Drawing.Drawing2D.Matrix transform = null;
			RectangleF rectSrc = new RectangleF();
			RectangleF rectDst = new RectangleF();
			int nPageRotation = 0;

			Rect docTransformedRect;

			System.Drawing.Drawing2D.Matrix initialTransform = null;

			// When hard margins are ignored, all four margins are zero. Otherwise the printer's
			// hard margins stored on pb are used.
			TP.CPageMargins hardMargins = bIgnoreHardMargins ? new TP.CPageMargins(0.0m, 0.0m, 0.0m, 0.0m) : new TP.CPageMargins(pb.m_fHardMarginXLeft, pb.m_fHardMarginYTop, pb.m_fHardMarginXRight, pb.m_fHardMarginYBottom);

			Logging.SpannedMsgToLog(sLogFilePath,
	$"bIgnoreHardMargins = {bIgnoreHardMargins}. " +
	$"hardMargins(l;t;r;b) = " +
	$"({hardMargins.left}; {hardMargins.top}; {hardMargins.right}; {hardMargins.bottom})");

			// Per-page alignment may override the job's horizontal and vertical alignment.
			Tuple<TP.EHAlign, TP.EVAlign> align = pb.GetPaperAlign(nActualPageNum);

			// The geometry call fills rectSrc (page area), transform, rectDst (printable area) and
			// nPageRotation. If it fails, the page is abandoned with GenericError before anything
			// is drawn.
			if(GetPagePrintingGeometry(
				nAngle,
				ref rectSrc,
				ref transform,
				ref rectDst,
				ref nPageRotation,
				ps,
				pb,
				pa,
				hardMargins,
				align
				) == false)
			{
				Logging.ErrorMsgToLog(sLogFilePath, "CPrintingBase.GetPagePrintingGeometry() failed");
				return RC.GenericError;
			}
			// When the geometry asks for extra rotation, the page is turned and its rotation
			// flattened into the content. The geometry is then computed again so the rectangles
			// describe the rotated page. The result of this second call is not checked.
			if(0 != nPageRotation)
			{
				AsposeCommon.RotatePage((Aspose.Pdf.Page)pdfPage, nPageRotation, true);
				AsposePDFAnnotations.FlattenPageRotation(pdfPage, sLogFilePath);

				//recalc
				GetPagePrintingGeometry(
					nAngle,
					ref rectSrc,
					ref transform,
					ref rectDst,
					ref nPageRotation,
					ps,
					pb,
					pa,
					hardMargins,
					align
				);
			}

			Logging.SpannedMsgToLog(sLogFilePath, "docSrcRect = " + rectSrc);
			Logging.SpannedMsgToLog(sLogFilePath, "pageRect = " + rectDst);

			// docTransformedRect is rectSrc mapped through the geometry transform, converted to a
			// WPF matrix. Clipping, rendering and the rendering scale all use this mapped
			// rectangle.
			docTransformedRect = new Rect(new System.Windows.Point(rectSrc.X, rectSrc.Y), new System.Windows.Size(rectSrc.Width, rectSrc.Height));

			if(transform is not null)
			{
				docTransformedRect.Transform(Common.Drawing2DMatrixToWindowsMediaMatrix(transform));
			}

			//document area bounds, printer resolution based - временно не будет нигде использовано
			Rect docAfterTranformInDeviceResolution = new Rect(
								new System.Windows.Point(
									(double)Common.Points2Pixels((decimal)docTransformedRect.X, (decimal)ev.Graphics.DpiX),
									(double)Common.Points2Pixels((decimal)docTransformedRect.Y, (decimal)ev.Graphics.DpiY)
							 ),
								new System.Windows.Size(
									(double)Common.Points2Pixels((decimal)docTransformedRect.Width, (decimal)ev.Graphics.DpiX),
									(double)Common.Points2Pixels((decimal)docTransformedRect.Height, (decimal)ev.Graphics.DpiY)
							 )
							 );

			Graphics g = ev.Graphics;
			// Drawing units are set to Display before any watermark or raster drawing, so all
			// coordinates below use that unit.
			g.PageUnit = GraphicsUnit.Display;

			// поверх страницы накладываем колонтитулы
			DrawInPrintWatermarks(
				g,
				nActualPageNum,
				nPagesCountInDoc,
				sSrcFilePath,
				ps.printInWatermarks,
				rectDst,
				mw,
				hardMargins,
				false,
				sLogFilePath
				);

			// Ограничиваем область печати
			g.SetClip(new RectangleF(new System.Drawing.PointF((float)docTransformedRect.X, (float)docTransformedRect.Y), new SizeF((float)docTransformedRect.Size.Width, (float)docTransformedRect.Size.Height)));

			//It is required to decide whether to switch page PageSettings.Color or not. PageSettings is ReadOnly in current context
			bool doConvertToGrayscale = ((!ev.PageSettings.Color) || (ps.nColorMode == TP.EPrinterColorMode.Grayscale));

			// Vector grayscale conversion happens only without a collage, and only when the
			// printer page is not colour or the job asks for grayscale.
			if (((!Common.IsPagesCollageConfigured(ps))) && doConvertToGrayscale)
			{
				pdfPage.MakeGrayscale();
			}

			RC ret = Utils.RC.Ok;
			// This caller requests the stripe path, so pages always print in stripes here.
			ret = DoPrintPageCore(
				ev,
				pdfPage,
				g,
				ps.rasterizationResolution,
				docTransformedRect,
				true,
				sLogFilePath,
				cb,
				cbData,
				ps.bPrintAsImage,
				ps.bUseAntialiasing,
				sHelperFolder
				);
			// A render failure is logged, but the clip reset, the second watermark pass and the
			// marks still run, and ret is returned at the end.
			if(ret != RC.Ok)
			{
				Logging.ErrorMsgToLog(sLogFilePath, "DoPrintPageCore() failed. ret = " + ret);
			}

			Logging.SpannedMsgToLog(sLogFilePath, "Before g.ResetClip()");
			// The clip is cleared so the second watermark pass and the marks can draw outside the
			// page area.
			g.ResetClip();

			// Second watermark pass after the page raster. It differs from the first call only in
			// the boolean argument.
			DrawInPrintWatermarks(
				g,
				nActualPageNum,
				nPagesCountInDoc,
				sSrcFilePath,
				ps.printInWatermarks,
				rectDst,
				mw,
				hardMargins,
				true,
				sLogFilePath
				);

			// The geometry transform is applied to the graphics only now, after both watermark
			// passes. The frame and cut marks are then drawn in rectSrc and rectDst coordinates.
			// The previous transform is kept and restored below.
			if(transform is not null)
			{
				initialTransform = g.Transform;
				g.MultiplyTransform(transform);
				transform.Dispose();
				transform = null;
			}

			// Diagnostic frames: red for the printable area, blue for the paper. Width and height
			// are reduced by one so that the right and bottom edges stay inside.
			if(ps.bDisplayPrintArea)
			{
				// Рисуем границы печатаемой области красным
				g.DrawRectangle(new Pen(Color.Red), rectDst.X, rectDst.Y, rectDst.Width - 1, rectDst.Height - 1);

				// Рисуем границы бумаги синим
				g.DrawRectangle(new Pen(Color.Blue), rectSrc.X, rectSrc.Y, rectSrc.Width - 1, rectSrc.Height - 1);
			}

			// Cut marks are drawn around rectSrc at the configured offset, under the geometry
			// transform.
			if(ps.bPrintCutMarks)
			{
				Logging.SpannedMsgToLog(sLogFilePath, "ps.nCutMarksOffset = " + ps.nCutMarksOffset);
				DrawCutMarks(
					g,
					new Pen(Color.Black),
					rectSrc,
					ps.nCutMarksOffset
					);
			}

			// Puts back the graphics transform that was in effect before the geometry transform
			// was applied.
			if(initialTransform is not null)
			{
				g.Transform = initialTransform;
				initialTransform.Dispose();
				initialTransform = null;
			}

			return ret;
		}

		/// <summary>
		/// PdfViewer handler raised before each page in the viewer path. It maps the viewer page to
		/// its m_PRN_pdfDoc number, applies the page settings and colour choice, and computes the
		/// geometry, rotating the page when needed. It then edits the viewer document's page in
		/// place: it resizes the contents by the scale mode, pads the page with alignment margins
		/// up to the printable size, and stamps in-print watermarks. The viewer then prints the
		/// edited page.
		/// </summary>
		void ViewerOnQueryPageSettings(object? sender, Aspose.Pdf.Printing.PdfQueryPageSettingsEventArgs ev, Aspose.Pdf.Facades.PdfPrintPageInfo currentPageInfo)
		{
			LogMethodEntry();
			// The printer's default colour flag is recorded here as in QueryPageSettings.
			m_DefaultPageSettingsColor = ev.PageSettings.PrinterSettings.DefaultPageSettings.Color;

			// A false result from the progress callback cancels the whole viewer print.
			if(!StartPageCallback(m_Callback, m_cbData))
			{
				// Cancel the print operation
				ev.Cancel = true;
				return;
			}

			// In viewer mode the page number comes from the viewer and counts the pages of the
			// document bound to it. The page is changed there, and its m_PRN_pdfDoc number is kept
			// for the per-page settings and watermarks.
			int nViewerPageNum = currentPageInfo.PageNumber;
			// Example: if the viewer is bound to an imported copy holding pages [2, 5, 9], viewer
			// page 2 maps to page 5. With a null list the numbers match one to one.
			m_PRN_nActualPageNum = m_PRN_viewerPagesList is null ? nViewerPageNum : m_PRN_viewerPagesList[nViewerPageNum - 1];

			// The page is taken from the viewer document, so the edits below change what the
			// viewer prints, not m_PRN_pdfDoc when a copy is bound.
			m_PRN_pdfPage = m_PRN_viewerDoc.Pages[nViewerPageNum];
			AsposePDFAnnotations.RemoveNonPrintedAnnotations(m_PRN_pdfPage);

			m_fSrcPageWidth = (decimal)Common.PDF2Points(AsposeCommon.GetPageWidth(m_PRN_pdfPage));
			m_fSrcPageHeight = (decimal)Common.PDF2Points(AsposeCommon.GetPageHeight(m_PRN_pdfPage));

			TP.EPrinterColorMode printerColorMode = GetPaperColor(m_PRN_nActualPageNum, m_logFilepath);
			InfoLog("GetPaperColor(" + m_PRN_nActualPageNum + ") = " + printerColorMode);
			bool isColorPageDetected = false;
			if(printerColorMode == TP.EPrinterColorMode.AsInDocument)
			{
				isColorPageDetected = AsposeCommon.IsPageColor(m_PRN_pdfPage, m_PRN_minColorPixelsQtyPercentThreshold, m_PRN_minColorChannelsDifferencePercentThreshold);
			}
			else if(printerColorMode == TP.EPrinterColorMode.Unknown)
			{
				if(m_PrintSettings.nColorMode == TP.EPrinterColorMode.AsInDocument)
				{
					isColorPageDetected = AsposeCommon.IsPageColor(m_PRN_pdfPage, m_PRN_minColorPixelsQtyPercentThreshold, m_PRN_minColorChannelsDifferencePercentThreshold);
				}
			}
			InfoLog("isColorPageDetected = " + isColorPageDetected);

			// InitPageSettings works on System.Drawing settings. The Aspose settings are converted
			// for the call and converted back into ev.PageSettings afterwards.
			System.Drawing.Printing.PageSettings nativeSettings = Aspose.Pdf.Printing.PageSettingsExtensions.ToNativePageSettings(ev.PageSettings);

			InitPageSettings(nativeSettings, m_PRN_nActualPageNum, m_logFilepath, isColorPageDetected, m_PrintSettings.bAllowCustomPaperSizeCreation);

			ev.PageSettings = Aspose.Pdf.Printing.PageSettingsExtensions.ToAsposePageSettings(nativeSettings);

			// When the resulting page settings are not colour, the page content itself is
			// converted to grayscale before printing.
			if(!ev.PageSettings.Color)
			{
				((Aspose.Pdf.Page)m_PRN_pdfPage).MakeGrayscale();
			}

			int nAngle = AsposeCommon.Enum2RotAngle(((Aspose.Pdf.Page)m_PRN_pdfPage).Rotate);
			// rectSrc is in points, rectDst is in pixels
			System.Drawing.Drawing2D.Matrix transform = null;
			RectangleF rectSrc = new RectangleF();
			RectangleF rectDst = new RectangleF();
			int nPageRotation = 0;

			// Margins default to zero. Unless hard margins are ignored, the printer's hard margins
			// are used and also written to the viewer's page settings.
			TP.CPageMargins hardMargins = new TP.CPageMargins(0.0m, 0.0m, 0.0m, 0.0m);
			if(!m_PrintSettings.bIgnoreHardMargins)
			{
				hardMargins = new TP.CPageMargins(m_fHardMarginXLeft, m_fHardMarginYTop, m_fHardMarginXRight, m_fHardMarginYBottom);
				// The Aspose Margins constructor takes left, right, top, bottom, while
				// CPageMargins holds left, top, right, bottom. The values are truncated to int.
				ev.PageSettings.Margins = new Aspose.Pdf.Devices.Margins((int)hardMargins.left, (int)hardMargins.right, (int)hardMargins.top, (int)hardMargins.bottom);
			}

			Tuple<TP.EHAlign, TP.EVAlign> align = GetPaperAlign(m_PRN_nActualPageNum);
			if(GetPagePrintingGeometry(
				nAngle,
				ref rectSrc,
				ref transform,
				ref rectDst,
				ref nPageRotation,
				m_PrintSettings,
				this,
				m_PrintersAbilities,
				hardMargins,
				align
				) == false)
			{
				// If the geometry fails, the page keeps the settings applied above and is printed
				// without resizing, alignment or watermarks.
				ErrorLog("AsposePDFHelper.ViewerOnQueryPageSettings() failed");
				return;
			}
			// After rotation the page width and height are read again, because a quarter turn
			// swaps them. The geometry is then recomputed for the rotated page.
			if(0 != nPageRotation)
			{
				AsposeCommon.RotatePage((Aspose.Pdf.Page)m_PRN_pdfPage, nPageRotation, true);
				AsposePDFAnnotations.FlattenPageRotation(m_PRN_pdfPage, m_logFilepath);
				m_fSrcPageWidth = (decimal)Common.PDF2Points(AsposeCommon.GetPageWidth(m_PRN_pdfPage));
				m_fSrcPageHeight = (decimal)Common.PDF2Points(AsposeCommon.GetPageHeight(m_PRN_pdfPage));

				GetPagePrintingGeometry(
					nAngle,
					ref rectSrc,
					ref transform,
					ref rectDst,
					ref nPageRotation,
					m_PrintSettings,
					this,
					m_PrintersAbilities,
					hardMargins,
					align
				);
			}

			// The zoom factor is the larger of the long-side and short-side ratios between page
			// and printable area. Example: a 612×792 page into 576×756 gives 792/756 ≈ 1.048 and
			// 612/576 = 1.0625, so the factor is 1.0625.
			decimal fMaxAngleSrc = Math.Max(m_fSrcPageHeight, m_fSrcPageWidth);
			decimal fMaxAngleDst = (decimal)Math.Max(rectDst.Width, rectDst.Height);
			decimal fMinAngleSrc = Math.Min(m_fSrcPageHeight, m_fSrcPageWidth);
			decimal fMinAngleDst = (decimal)Math.Min(rectDst.Width, rectDst.Height);

			decimal fZoomFactor = Math.Max((fMaxAngleSrc / fMaxAngleDst), (fMinAngleSrc / fMinAngleDst));

			// A swap is needed only when neither shape is square and the page and printable area
			// differ in orientation (one landscape, one portrait).
			bool bIsNeedToSwap =
			(m_fSrcPageWidth != m_fSrcPageHeight) &&
			(rectDst.Width != rectDst.Height) &&
			((m_fSrcPageWidth > m_fSrcPageHeight) != (rectDst.Width > rectDst.Height));
			if(bIsNeedToSwap)
			{
				switch(m_PrintSettings.nAutoRotate)
				{
					// Without auto-rotation the factor compares each page side with the opposite
					// printable side. Example: a 612×792 page into 756×576 gives max(792/576,
					// 612/756) = 1.375. With clockwise or counter-clockwise rotation the earlier
					// factor stays.
					case TP.EAutoRotation.None:
						decimal fMaxAngleDstRS = Math.Max(m_fSrcPageHeight, m_fSrcPageWidth);
						decimal fMaxAngleSrcRS = (decimal)Math.Min(rectDst.Width, rectDst.Height);
						decimal fMinAngleDstRS = Math.Min(m_fSrcPageHeight, m_fSrcPageWidth);
						decimal fMinAngleSrcRS = (decimal)Math.Max(rectDst.Width, rectDst.Height);
						fZoomFactor = Math.Max((fMaxAngleDstRS / fMaxAngleSrcRS), (fMinAngleDstRS / fMinAngleSrcRS));
						break;
					case TP.EAutoRotation.Clockwise:
					case TP.EAutoRotation.CounterClockwise:
					default:
						break;
				}
			}

			/* Макет страницы при печати - начало */
			Aspose.Pdf.Facades.PdfFileEditor pdfFacade = new Aspose.Pdf.Facades.PdfFileEditor();

			// Resize target that divides both page sides by the zoom factor. With the factor
			// 1.0625 above, a 612×792 page becomes 576×745.4.
			Aspose.Pdf.Facades.PdfFileEditor.ContentsResizeParameters ps100 = Aspose.Pdf.Facades.PdfFileEditor.ContentsResizeParameters.PageResize(
				(double)Common.Points2PDF(m_fSrcPageWidth / fZoomFactor),
				(double)Common.Points2PDF(m_fSrcPageHeight / fZoomFactor)
				);
			// Shrink resizes only pages larger than the printable area (factor above 1). Fit
			// resizes whenever the factor is not exactly 1. Fill stretches the content to rectDst
			// exactly. ZoomLevel scales by the percentage. Any other mode leaves the content size
			// alone.
			switch(m_PrintSettings.nScaleMode)
			{
				case TP.EScaleMode.Shrink:
					if(fZoomFactor > 1.0m)
					{
						pdfFacade.ResizeContents(m_PRN_viewerDoc,
							new int[] { nViewerPageNum },
							ps100
							);
					}
					break;
				case TP.EScaleMode.Fit:
					if(1.0m != fZoomFactor)
					{
						pdfFacade.ResizeContents(m_PRN_viewerDoc,
							new int[] { nViewerPageNum },
							ps100
							);
					}
					break;
				case TP.EScaleMode.Fill:
					if((rectDst.Width != (double)m_fSrcPageWidth) ||
						(rectDst.Height != (double)m_fSrcPageHeight))
					{
						Aspose.Pdf.Facades.PdfFileEditor.ContentsResizeParameters ps100size =
							Aspose.Pdf.Facades.PdfFileEditor.ContentsResizeParameters.PageResize(
							(double)Common.Points2PDF((decimal)rectDst.Width),
							(double)Common.Points2PDF((decimal)rectDst.Height)
							);
						pdfFacade.ResizeContents(m_PRN_viewerDoc,
							new int[] { nViewerPageNum },
							ps100size
							);
					}
					break;
				// Example: nZoomPercent 50 resizes a 612×792 page to 306×396. A zero or negative
				// percentage, or exactly 100, leaves the page as it is.
				case TP.EScaleMode.ZoomLevel:
					if((m_PrintSettings.nZoomPercent > 0) && (m_PrintSettings.nZoomPercent != 100))
					{
						Aspose.Pdf.Facades.PdfFileEditor.ContentsResizeParameters psZoomLevel =
							Aspose.Pdf.Facades.PdfFileEditor.ContentsResizeParameters.PageResize(
							(double)Common.Points2PDF(m_fSrcPageWidth * m_PrintSettings.nZoomPercent / 100),
							(double)Common.Points2PDF(m_fSrcPageHeight * m_PrintSettings.nZoomPercent / 100)
							);
						pdfFacade.ResizeContents(m_PRN_viewerDoc,
							new int[] { nViewerPageNum },
							psZoomLevel
							);
					}
					break;
			}

			// Without a per-page alignment the job's horizontal and vertical alignment are used.
			if(align is null)
			{
				align = new Tuple<TP.EHAlign, TP.EVAlign>(m_PrintSettings.nHorAlign, m_PrintSettings.nVerAlign);
			}

			// The size is read again because the resize above may have changed it. fWidth and
			// fHeight are the space left between the page and the printable area, for example 576
			// − 540 = 36.
			m_fSrcPageWidth = (decimal)Common.PDF2Points(AsposeCommon.GetPageWidth(m_PRN_pdfPage));
			m_fSrcPageHeight = (decimal)Common.PDF2Points(AsposeCommon.GetPageHeight(m_PRN_pdfPage));
			decimal fWidth = (decimal)rectDst.Width - m_fSrcPageWidth;
			decimal fHeight = (decimal)rectDst.Height - m_fSrcPageHeight;
			// The contents keep their current size while margins grow the page to the printable
			// size. Alignment decides how the free space is split between the two sides.
			Aspose.Pdf.Facades.PdfFileEditor.ContentsResizeParameters psm =
				new Aspose.Pdf.Facades.PdfFileEditor.ContentsResizeParameters()
				{
					ContentsWidth = Aspose.Pdf.Facades.PdfFileEditor.ContentsResizeValue.Units((double)Common.Points2PDF(m_fSrcPageWidth)),
					ContentsHeight = Aspose.Pdf.Facades.PdfFileEditor.ContentsResizeValue.Units((double)Common.Points2PDF(m_fSrcPageHeight))
				};
			// Left puts all free width on the right, Right puts it on the left, and Center splits
			// it in halves: 36 becomes 18 and 18.
			switch(align.Item1)
			{
				case TP.EHAlign.Left:
					psm.LeftMargin = Aspose.Pdf.Facades.PdfFileEditor.ContentsResizeValue.Units(0.0);
					psm.RightMargin = Aspose.Pdf.Facades.PdfFileEditor.ContentsResizeValue.Units((double)Common.Points2PDF(fWidth));
					break;
				case TP.EHAlign.Center:
					psm.LeftMargin = Aspose.Pdf.Facades.PdfFileEditor.ContentsResizeValue.Units((double)Common.Points2PDF(fWidth) / 2.0);
					psm.RightMargin = Aspose.Pdf.Facades.PdfFileEditor.ContentsResizeValue.Units((double)Common.Points2PDF(fWidth) / 2.0);
					break;
				case TP.EHAlign.Right:
					psm.LeftMargin = Aspose.Pdf.Facades.PdfFileEditor.ContentsResizeValue.Units((double)Common.Points2PDF(fWidth));
					psm.RightMargin = Aspose.Pdf.Facades.PdfFileEditor.ContentsResizeValue.Units(0.0);
					break;
			}
			// Top puts all free height below the content, Bottom puts it above, and Center splits
			// it evenly.
			switch(align.Item2)
			{
				case TP.EVAlign.Top:
					psm.TopMargin = Aspose.Pdf.Facades.PdfFileEditor.ContentsResizeValue.Units(0.0);
					psm.BottomMargin = Aspose.Pdf.Facades.PdfFileEditor.ContentsResizeValue.Units((double)Common.Points2PDF(fHeight));
					break;
				case TP.EVAlign.Center:
					psm.BottomMargin = Aspose.Pdf.Facades.PdfFileEditor.ContentsResizeValue.Units((double)Common.Points2PDF(fHeight) / 2.0);
					psm.TopMargin = Aspose.Pdf.Facades.PdfFileEditor.ContentsResizeValue.Units((double)Common.Points2PDF(fHeight) / 2.0);
					break;
				case TP.EVAlign.Bottom:
					psm.TopMargin = Aspose.Pdf.Facades.PdfFileEditor.ContentsResizeValue.Units((double)Common.Points2PDF(fHeight));
					psm.BottomMargin = Aspose.Pdf.Facades.PdfFileEditor.ContentsResizeValue.Units(0.0);
					break;
			}

			pdfFacade.ResizeContents(m_PRN_viewerDoc,
				new int[] { nViewerPageNum },
				psm
				);
			// ps.printInWatermarks
			if(m_PrintSettings.printInWatermarks is not null)
			{
				// Watermark page ranges are resolved against m_PRN_pdfDoc and compared with the
				// mapped page number. A range therefore refers to the printed document's numbering
				// even when the viewer holds an imported copy.
				foreach(TP.CPerPageWatermark w in m_PrintSettings.printInWatermarks)
				{
					if(!CommonStringExtensions.IsNullOrEmpty(w.sPageRange))
					{
						if(
							Common.GetPagesListFromAdoptedRange(
								AsposeCommon.GetAdoptedPageRange(
									w.sPageRange,
									m_PRN_pdfDoc.m_PdfDoc.Pages.Count,
									1,
									(bool)loadingSettings?.GetValue("SkipRepeatedPages"),
									m_PRN_pdfDoc.m_PdfDoc
									),
								m_PRN_pdfDoc.m_PdfDoc.Pages.Count, false, w.nPageRangeSelection
								).Contains(m_PRN_nActualPageNum)
							)
						{
							// The stamp goes on the viewer's page. Each watermark gets its own
							// clone of the macros wrapper, and the mapped page number and the full
							// document page count are passed in.
							AsposePDFWatermark.DoPageWatermark(m_PRN_viewerDoc.Pages[nViewerPageNum],
								w,
								m_cbData,
								m_MacrosWrapper.Clone(),
								m_PRN_nActualPageNum,
								m_logFilepath,
								m_sSrcFilePath,
								m_sOutFileExt,
								m_PRN_pdfDoc.m_PdfDoc.Pages.Count,
								m_helperFolder
								);
						}
					}
				}
			}
		}

		void ViewerOnStartPage(object? sender, Aspose.Pdf.Printing.StartEndPageEventArgs e)
		{
		}

		void ViewerOnCustomPrint000(object? sender, Aspose.Pdf.Printing.CustomPrintEventArgs e)
		{
			Aspose.Pdf.Printing.PrinterSettings printerSettings = e.PrinterSettings;
			Aspose.Pdf.Printing.PageSettings pageSettings = e.PageSettings;
		}

		/// <summary>
		/// Adds the copy count to the processed counter, which PrintUsingPDFViewer and
		/// PrintFileInternal use to decide success, and advances the list position as PrintPage
		/// does. Page lookup in this path uses the viewer's page number instead.
		/// </summary>
		void ViewerOnEndPage(object? sender, Aspose.Pdf.Printing.StartEndPageEventArgs ev)
		{
			m_PRN_nProcessedPagesCounter = m_PRN_nProcessedPagesCounter + m_PrintSettings.nCopies;
			m_PRN_nActualPagesListPos++;
		}

		void ViewerOnEndPrint(object? sender, CancelEventArgs e)
		{
		}

		/// <summary>
		/// Prints the current job's page list through Aspose PdfViewer. It builds Aspose printer
		/// and page settings from the job settings and the printer's selected paper and tray. If
		/// the list forms one range, it binds m_PRN_pdfDoc and prints that range. Otherwise it
		/// imports the listed pages into a temporary document and prints all of it. Per-page work
		/// happens in the viewer event handlers. The result is NoDataFound when no page was counted
		/// as printed.
		/// </summary>
		RC PrintUsingPDFViewer(TP.CPrintSettings ps, string sPrintJobName)
		{
			LogMethodEntry();
			RC ret = RC.GenericError;

			// A missing printer name and a printer without a known ability record both return
			// UnsupportedPrinter.
			if(string.IsNullOrEmpty(ps?.sPrinterName))
			{
				return (RC)RCe.UnsupportedPrinter;
			}
			CPrinterAbilitiesHolder pah = m_PrintersAbilities.FindTheAbility(ps.sPrinterName);
			if(pah is null)
			{
				return (RC)RCe.UnsupportedPrinter;
			}
			// The job settings and job name are handed to the printer's ability holder before its
			// selected paper size and source are read below.
			pah.ChangePrinterSettings(ps, sPrintJobName, null);

			Aspose.Pdf.Printing.PageSettings pageSettings = new Aspose.Pdf.Printing.PageSettings();
			Aspose.Pdf.Printing.PrinterSettings printerSettings = new Aspose.Pdf.Printing.PrinterSettings();

			// The page list is turned back into a range string and parsed. A single resulting item
			// allows printing a plain From–To range of the bound document.
			string sPagesSetToPrint = Common.ListToPagesRange(m_PRNpagesList);
			RangesCollection rc = Common.GetRange(sPagesSetToPrint, m_PRN_nTotalPageNum, 1, false);
			int nItemsQuantity = rc.GetItemsQuantity();
			printerSettings.PrinterName = ps.sPrinterName;
			printerSettings.PrintToFile = false;
			// The copy count is cast to short for the Aspose printer settings.
			printerSettings.Copies = (short)ps.nCopies;
			// Print-to-file is turned on only when it is requested and an output path is given.
			if(ps.bPrintToFile && !string.IsNullOrEmpty(ps.sPrintoutFilePath))
			{
				printerSettings.PrintToFile = ps.bPrintToFile;
				printerSettings.PrintFileName = ps.sPrintoutFilePath;
			}

			// A printer without a selected paper size or source leaves the Aspose setting null.
			System.Drawing.Printing.PaperSize selectedPaperSize = pah.GetSelectedPaperSize();
			pageSettings.PaperSize = selectedPaperSize is null ? null : Aspose.Pdf.Printing.PaperSizeExtensions.ToAsposePaperSize(selectedPaperSize);
			System.Drawing.Printing.PaperSource selectedPaperSource = pah.GetSelectedPaperSource();
			pageSettings.PaperSource = selectedPaperSource is null ? null : Aspose.Pdf.Printing.PaperSourceExtensions.ToAsposePaperSource(selectedPaperSource);
			// The job-level margins are zero. ViewerOnQueryPageSettings sets hard margins per
			// page.
			pageSettings.Margins = new Aspose.Pdf.Devices.Margins(0, 0, 0, 0);
			// ByPages prints uncollated and ByDocuments collated. Other values leave the printer
			// default.
			switch(ps.nCollate)
			{
				case TP.ECollationMode.ByPages:
					printerSettings.Collate = false;
					break;
				case TP.ECollationMode.ByDocuments:
					printerSettings.Collate = true;
					break;
			}
			// Only Simplex, Vertical and Horizontal map to an Aspose duplex value. Other modes
			// leave the default.
			switch(ps.nDuplexMode)
			{
				case TP.EDuplexMode.Simplex:
					printerSettings.Duplex = Aspose.Pdf.Printing.Duplex.Simplex;
					break;
				case TP.EDuplexMode.Vertical:
					printerSettings.Duplex = Aspose.Pdf.Printing.Duplex.Vertical;
					break;
				case TP.EDuplexMode.Horizontal:
					printerSettings.Duplex = Aspose.Pdf.Printing.Duplex.Horizontal;
					break;
			}
			// Portrait and Landscape set orientation explicitly. Other values leave the default.
			switch(ps.nPageOrientation)
			{
				case TP.EPageOrientation.Portrait:
					pageSettings.Landscape = false;
					break;
				case TP.EPageOrientation.Landscape:
					pageSettings.Landscape = true;
					break;
				default:
					break;
			}

			using(Aspose.Pdf.Facades.PdfViewer viewer = new Aspose.Pdf.Facades.PdfViewer())
			{
				viewer.PrinterJobName = sPrintJobName;
				viewer.PrintPageDialog = false;
				viewer.PrintAsImage = ps.bPrintAsImage;

				// The viewer's own resizing, alignment and rotation are turned off because
				// ViewerOnQueryPageSettings performs these edits on each page itself.
				viewer.AutoResize = false;
				viewer.HorizontalAlignment = Aspose.Pdf.HorizontalAlignment.None;
				viewer.VerticalAlignment = Aspose.Pdf.VerticalAlignment.None;
				viewer.AutoRotate = false;
				// если зная, какое разрешение рекомендует драйвер для печати, можем переопределить это в нашем приложении.
				if(ps.nResolutionID > 0)
				{
					// A positive resolution id from the job overrides the viewer's rendering
					// resolution.
					viewer.Resolution = ps.nResolutionID;
				}

				// The handlers are attached only for this job and detached after printing.
				viewer.PdfQueryPageSettings += ViewerOnQueryPageSettings;
				viewer.StartPage += ViewerOnStartPage;
				viewer.EndPage += ViewerOnEndPage;
				viewer.EndPrint += ViewerOnEndPrint;

				// Single-range case: the viewer prints the original (or collage) document
				// directly, and viewer page numbers equal m_PRN_pdfDoc numbers. Example: list
				// [3,4,5] prints pages 3 to 5.
				if(1 == nItemsQuantity)
				{
					viewer.BindPdf(m_PRN_pdfDoc.m_PdfDoc);
					m_PRN_viewerDoc = m_PRN_pdfDoc.m_PdfDoc;
					m_PRN_viewerPagesList = null;
					Range r = rc.GeItem(0);
					printerSettings.PrintRange = Aspose.Pdf.Printing.PrintRange.SomePages;
					printerSettings.FromPage = r.m_nFirst;
					printerSettings.ToPage = r.m_nLast;
					viewer.PrintDocumentWithSettings(pageSettings, printerSettings);
					ret = RC.Ok;
				}
				else
				{
					// Non-contiguous case: the listed pages are copied into a temporary document
					// that is disposed after printing. The viewer then prints that document's
					// pages 1..N.
					using(Aspose.Pdf.Document pdfDocument = new Aspose.Pdf.Document())
					{
						// ImportPages copies the listed pages of m_PRN_pdfDoc into the temporary
						// document starting at page 1. The viewer prints only if the copy
						// succeeded.
						ret = AsposeCommon.ImportPages(
							m_PRN_pdfDoc.m_PdfDoc,
							pdfDocument,
							sPagesSetToPrint,
							1,
							false,
							null,
							null,
							null,
							m_logFilepath
							);
						if(ret == RC.Ok)
						{
							viewer.BindPdf(pdfDocument);
							m_PRN_viewerDoc = pdfDocument;
							// The same pages, in the same order, as ImportPages copied.
							m_PRN_viewerPagesList = Common.GetPagesListFromAdoptedRange(sPagesSetToPrint, m_PRN_pdfDoc.m_PdfDoc.Pages.Count, false, TP.EPageRangeSelection.All);
							// The whole temporary document is printed, since it holds exactly the
							// selected pages.
							printerSettings.PrintRange = Aspose.Pdf.Printing.PrintRange.AllPages;
							viewer.PrintDocumentWithSettings(pageSettings, printerSettings);
						}
					}
				}

				// Unsubscribing from PdfViewer Printing events
				viewer.PdfQueryPageSettings -= ViewerOnQueryPageSettings;
				viewer.StartPage -= ViewerOnStartPage;
				viewer.EndPage -= ViewerOnEndPage;
				viewer.EndPrint -= ViewerOnEndPrint;

				// A run that reports success but counted no processed pages is turned into
				// NoDataFound.
				if(ret == RC.Ok)
				{
					ret = (RC)(m_PRN_nProcessedPagesCounter > 0 ? RCe.Ok : RCe.NoDataFound);
				}

				// When nothing printed with custom paper creation allowed, paper size id -2 and
				// vector printing, a hint to try print-as-image is logged.
				if((m_PRN_nProcessedPagesCounter <= 0) && (ps.bAllowCustomPaperSizeCreation) && (-2 == ps.nPaperSizeID) && (false == ps.bPrintAsImage))
				{
					ErrorLog("No pages are printed because the 'Allow custom page dimensions' feature may not work on this printer driver. Please try check 'Print as image' feature.");
				}

				viewer.Close();
			}

			return ret;
		}

		/// <summary>
		/// Печатаем один файл
		/// </summary>
		/// <param name="myDoc"></param>
		/// <param name="dataExchange"></param>
		/// <returns></returns>
		RC PrintFileInternal(CAsposePDFDOCHolder myDoc, TP.Print_DataExchange dataExchange)
		{
			// Prints one opened document for a print request. It validates copies, records colour
			// thresholds, resolves duplex, may reorder pages for booklets and builds the page
			// list. It may stamp signature status icons. It then splits the list into print jobs.
			// Each job flattens page rotation, may build a collage document and fills per-page
			// tray, colour and alignment tables. It then prints as image or through the viewer.
			// Printed pages are summed across jobs, and any printed page makes the result Ok.
			LogMethodEntry();
			RC ret = (RC)RCe.PrintingFailed;
			try
			{
				// Zero or negative copy counts are rejected before any page work.
				if(dataExchange.PrintSettings.nCopies < 1)
				{
					ErrorLog("PrintFileInternal() failed: nCopies = " + dataExchange.PrintSettings.nCopies);
					LogMethodExit();
					return ((RC)RCe.InvalidParameter);
				}

				// These thresholds are stored for IsPageColor in the page-settings handlers.
				m_PRN_minColorPixelsQtyPercentThreshold = dataExchange.PrintSettings.minColorPixelsQtyPercentThreshold;
				m_PRN_minColorChannelsDifferencePercentThreshold = dataExchange.PrintSettings.minColorChannelsDifferencePercentThreshold;

				InfoLog("Trying get duplex");

				// The printer's own duplex setting (AsInPrinter) is queried only for logging. The
				// duplex from the job settings is what shapes the page list.
				Duplex duplex = m_PrintersAbilities.GetDuplex(dataExchange.PrintSettings.sPrinterName, TP.EDuplexMode.AsInPrinter);

				InfoLog($"Duplex mode that is selected in Printer settings {(dataExchange.bStartNewPrintSession? "(not cashed): " : "(cashed): ")}{duplex}");


				Duplex actualDuplex = m_PrintersAbilities.GetDuplex(dataExchange.PrintSettings.sPrinterName, dataExchange.PrintSettings.nDuplexMode);

				InfoLog("Duplex mode we selected in our application settings: " + actualDuplex);

				// For collages the document's pages are first rearranged for booklet printing,
				// because the page list below is built from the rearranged document.
				if(Common.IsPagesCollageConfigured(dataExchange.PrintSettings))
				{
					//booklet printing
					ret = AsposeCommon.AdoptForBookletPrinting(dataExchange.PrintSettings.bBookletMode, dataExchange.PrintSettings.bookletBinding, myDoc.m_PdfDoc);
					if(ret != RC.Ok)
					{
						return ret;
					}
				}

				// The page list applies the range, reverse order, range selection, repeated-page
				// skipping, booklet layout, duplex and pages-per-job settings. A null result means
				// the range could not be used.
				m_PRNpagesList = Common.GetPagesListFromRanges(
					myDoc.m_PdfDoc.Pages.Count,
					dataExchange.PrintSettings.sPageRange,
					dataExchange.PrintSettings.nReverseOrder != 0,
					dataExchange.PrintSettings.nPageRangeSelection,
					1,
					(bool)loadingSettings?.GetValue("SkipRepeatedPages"),
					dataExchange.PrintSettings.bBookletMode,
					dataExchange.PrintSettings.bookletBinding,
					actualDuplex,
					dataExchange.PrintSettings.m_nPagesPerPrintJob
				);

				if(m_PRNpagesList is null)
				{
					LogMethodExit();
					return ((RC)RCe.InvalidPageRange);
				}

				// With certificate icons enabled, the signature status of the pages to print is
				// evaluated and, if any status is found, drawn into the document before printing.
				if((bool)loadingSettings.GetValue("PDF.UpdateCertificateIcon"))
				{
					var statusesForSignatures = AsposePDFSignValidator.GetSignaturesStatuses(
						myDoc.m_PdfDoc,
						m_PRNpagesList
					);
					if((statusesForSignatures is not null) && (statusesForSignatures.Count() > 0))
					{
						AsposePDFSignValidator.AddSignaturesStatuses(
							myDoc.m_PdfDoc,
							statusesForSignatures
						);
					}
				}

				// The job settings are stored for the print event handlers, which read
				// m_PrintSettings.
				m_PrintSettings = dataExchange.PrintSettings;

				dataExchange.nPrintedPages = 0;
				// One sublist per print job. A null result means the list could not be split and
				// ends the print as an invalid range.
				List<List<int>> m_PRNpagesListOfList = Common.SplitList(m_PRNpagesList, dataExchange.PrintSettings.m_nPagesPerPrintJob);
				if(m_PRNpagesListOfList is null)
				{
					LogMethodExit();
					return ((RC)RCe.InvalidPageRange);
				}

				QueryPageSettingsEventHandler qpse = new QueryPageSettingsEventHandler(QueryPageSettings);
				PrintPageEventHandler ppe = new PrintPageEventHandler(PrintPage);

				// The print grain is started with the total page count. With a collage a second
				// grain is started, matching the two grains ProcessFile registered.
				if(!StartGrainCallback(m_Callback, m_cbData, m_PRNpagesList.Count))
				{
					LogMethodExit();
					return RC.Cancel;
				}
				if(Common.IsPagesCollageConfigured(dataExchange.PrintSettings))
				{
					if(!StartGrainCallback(m_Callback, m_cbData, m_PRNpagesList.Count))
					{
						LogMethodExit();
						return RC.Cancel;
					}
				}

				int PrintJobNumber = 0;
				foreach(List<int> pagesListForJob in m_PRNpagesListOfList)
				{
					// The shared page list now holds only this job's pages. The print handlers
					// read it through the list position.
					m_PRNpagesList = pagesListForJob;
					AsposePDFAnnotations.FlattenPagesRotation(myDoc.m_PdfDoc, m_PRNpagesList, m_logFilepath);

					CAsposePDFDOCHolder myDocCollage = null;
					// DocumentToCollage may produce a new document and rewrite m_PRNpagesList to
					// index it. When it produces none, the original document is printed.
					AsposeCommon.DocumentToCollage(
						myDoc,
						dataExchange.PrintSettings,
						dataExchange.mw,
						m_logFilepath,
						(bool)loadingSettings?.GetValue("SkipRepeatedPages"),
						ref myDocCollage,
						ref m_PRNpagesList,
						m_PrintersAbilities,
						m_sSrcFilePath,
						m_sOutFileExt,
						m_Callback,
						m_cbData,
						(int)loadingSettings?.GetValue("PDF_DocumentToCollageRasterisationResolution")
					);

					// Position and counter are reset per job, because both print paths advance
					// them from the list head.
					m_PRN_nActualPagesListPos = 0; // start from the list head
					m_PRN_nProcessedPagesCounter = 0;

					m_PRN_pdfDoc = myDocCollage is not null ? myDocCollage : myDoc;

					m_PRN_nTotalPageNum = m_PRN_pdfDoc.m_PdfDoc.Pages.Count;

					// Per-page tray, colour and alignment tables are sized to the page count of
					// the document actually printed, which for a collage differs from the source.
					FillCustomTrayIDForPages(m_PRN_nTotalPageNum, (bool)loadingSettings?.GetValue("SkipRepeatedPages"));
					FillCustomColorModeForPages(m_PRN_nTotalPageNum, (bool)loadingSettings?.GetValue("SkipRepeatedPages"));
					FillCustomAlignForPages(m_PRN_nTotalPageNum, (bool)loadingSettings?.GetValue("SkipRepeatedPages"));
					// Jobs are numbered from 1 in the job name.
					string sPrintJobName = Common.GetPrintJobName(dataExchange, m_PRNpagesListOfList, ++PrintJobNumber);
					// Print-as-image goes through PrintDocument with the two handlers above.
					// Otherwise the Aspose viewer prints.
					if(dataExchange.PrintSettings.bPrintAsImage)
					{
						ret = m_PrintersAbilities.Print(dataExchange.PrintSettings, sPrintJobName, qpse, ppe);
					}
					else
					{
						ret = PrintUsingPDFViewer(dataExchange.PrintSettings, sPrintJobName);
					}

					dataExchange.nPrintedPages = dataExchange.nPrintedPages + m_PRN_nProcessedPagesCounter;

					// The collage document of this job is closed before the next job. The original
					// document stays open for ProcessFile to close.
					myDocCollage?.Close();
				}

				// it could be not all the pages printed!
				if(dataExchange.nPrintedPages > 0)
				{
					// Any printed page turns the result into Ok, replacing a failure code from a
					// later job.
					ret = RC.Ok;
				}
			}
			catch(Exception ee)
			{
				// Any exception during printing is logged and reported as NoDataFound.
				LogException(ee);
				ret = (RC)RCe.NoDataFound;
			}
			return ret;
		}

		/// <summary>
		/// Resizes each listed page to the size computed by GetScaledPageSize. It keeps the content
		/// size (cw, ch) and centres it with equal margins on opposite sides, changing the media
		/// box. Pages for which no action is required are skipped. A false progress callback
		/// cancels before the next page.
		/// </summary>
		Utils.RC DoResizePages(CAsposePDFDOCHolder myDoc, TP.CPageResize op, TP.CDataCallback cbData, int[] arrayPages)
		{
			LogMethodEntry();

			Aspose.Pdf.Facades.PdfFileEditor pdfFacade = new Aspose.Pdf.Facades.PdfFileEditor();

			foreach(int nPageIndex in arrayPages)
			{
				///geometry begin
				if(!StartPageCallback(m_Callback, cbData))
				{
					LogMethodExit();
					return RC.Cancel;
				}
				// Each page object is disposed after its resize.
				using(Aspose.Pdf.Page pdfPage = myDoc.m_PdfDoc.Pages[nPageIndex])
				{
					decimal fPageWidth = AsposeCommon.GetPageWidth(pdfPage);
					decimal fPageHeight = AsposeCommon.GetPageHeight(pdfPage);
					int nAngle = AsposeCommon.Enum2RotAngle(pdfPage.Rotate);

					decimal cw, ch, nw, nh;
					cw = 0; ch = 0; nw = 0; nh = 0;
					// NoActionRequired leaves this page as it is and goes on with the next one. Width
					// and Height are the page as shown (rotation included), so no rotation is passed.
					if((RC)RCe.NoActionRequired == Common.GetScaledPageSize(op, (decimal)fPageWidth, (decimal)fPageHeight, 0, ref nw, ref nh, ref cw, ref ch))
					{
						continue;
					}
					// Margins are the difference between new and content size, split evenly.
					// Example: content 500×700 in a 600×800 page gives 100 and 100, so 50 on each
					// side.
					double fCurrentPageWidth = (double)cw;
					double fCurrentPageHeight = (double)ch;
					double fXMarg = (double)(nw - cw);
					double fYMarg = (double)(nh - ch);

					// For pages turned 90 or 270 degrees, the shown size is swapped back to the
					// page's unrotated axes, along with the margin directions.
					if((pdfPage.Rotate == Aspose.Pdf.Rotation.on90) || (pdfPage.Rotate == Aspose.Pdf.Rotation.on270))
					{
						fCurrentPageWidth = (double)ch;
						fCurrentPageHeight = (double)cw;
						fXMarg = (double)(nh - ch);
						fYMarg = (double)(nw - cw);
					}
					Aspose.Pdf.Facades.PdfFileEditor.ContentsResizeParameters c100 =
						Aspose.Pdf.Facades.PdfFileEditor.ContentsResizeParameters.PageResize(
							fCurrentPageWidth,
							fCurrentPageHeight
							);
					c100.TopMargin = Aspose.Pdf.Facades.PdfFileEditor.ContentsResizeValue.Units(fYMarg / 2.0);
					c100.BottomMargin = Aspose.Pdf.Facades.PdfFileEditor.ContentsResizeValue.Units(fYMarg / 2.0);
					c100.LeftMargin = Aspose.Pdf.Facades.PdfFileEditor.ContentsResizeValue.Units(fXMarg / 2.0);
					c100.RightMargin = Aspose.Pdf.Facades.PdfFileEditor.ContentsResizeValue.Units(fXMarg / 2.0);
					// The media box changes with the contents, so the page itself takes the new
					// size.
					c100.ChangeMediaBox = true;
					pdfFacade.ResizeContents(myDoc.m_PdfDoc, new int[] { nPageIndex }, c100);
				}
			}
			return RC.Ok;
		}

		Utils.RC DoAutorotatePages(CAsposePDFDOCHolder myDoc, TP.CPageAutoRotate op, TP.CDataCallback cbData, int[] arrayPages)
		{
			LogMethodEntry();

			foreach(int nPageIndex in arrayPages)
			{
				// The explicit increment of 1 advances progress by one page per rotated page. The
				// first failing page stops the loop with its code.
				if(!StartPageCallback(m_Callback, cbData, 1))
				{
					LogMethodExit();
					return RC.Cancel;
				}
				using(Aspose.Pdf.Page pdfPage = myDoc.m_PdfDoc.Pages[nPageIndex])
				{
					Utils.RC ret = AsposePDFEditOperations.DoPageAutoRotate(pdfPage, op, cbData);
					if(ret != RC.Ok)
					{
						LogMethodExit();
						return ret;
					}
				}
			}

			return RC.Ok;
		}

		Utils.RC DoRotatePages(CAsposePDFDOCHolder myDoc, TP.CPageRotate op, TP.CDataCallback cbData, int[] arrayPages)
		{
			LogMethodEntry();

			foreach(int nPageIndex in arrayPages)
			{
				if(!StartPageCallback(m_Callback, cbData, 1))
				{
					LogMethodExit();
					return RC.Cancel;
				}
				using(Aspose.Pdf.Page pdfPage = myDoc.m_PdfDoc.Pages[nPageIndex])
				{
					// Stops at the first page whose rotation fails and returns that code.
					Utils.RC ret = AsposePDFEditOperations.DoPageRotate(pdfPage, op, cbData);
					if(ret != RC.Ok)
					{
						LogMethodExit();
						return ret;
					}
				}
			}

			return RC.Ok;
		}

		Utils.RC DoWatermarkPages(CAsposePDFDOCHolder myDoc, TP.CPerPageWatermark op, TP.CDataCallback cbData, int[] arrayPages, Utils.MacrosWrapper mw)
		{
			LogMethodEntry();

			foreach(int nPageIndex in arrayPages)
			{
				if(!StartPageCallback(m_Callback, cbData))
				{
					LogMethodExit();
					return RC.Cancel;
				}
				using(Aspose.Pdf.Page pdfPage = myDoc.m_PdfDoc.Pages[nPageIndex])
				{
					// Each page gets its own clone of the macros wrapper. The page number and the
					// current document page count are passed for the watermark.
					Utils.RC ret = AsposePDFWatermark.DoPageWatermark(pdfPage, op, cbData, mw.Clone(), nPageIndex, m_logFilepath, m_sSrcFilePath, m_sOutFileExt, myDoc.m_PdfDoc.Pages.Count, m_helperFolder);
					if(ret != RC.Ok)
					{
						LogMethodExit();
						return ret;
					}
				}
			}
			return RC.Ok;
		}

		Utils.RC DoGrayscalePages(CAsposePDFDOCHolder myDoc, TP.CPageGrayscale op, TP.CDataCallback cbData, int[] arrayPages)
		{
			LogMethodEntry();

			foreach(int nPageIndex in arrayPages)
			{
				if(!StartPageCallback(m_Callback, cbData))
				{
					LogMethodExit();
					return RC.Cancel;
				}
				using(Aspose.Pdf.Page pdfPage = myDoc.m_PdfDoc.Pages[nPageIndex])
				{
					// Vector grayscale conversion of the page. No rasterisation happens here.
					pdfPage.MakeGrayscale();
				}
			}
			return RC.Ok;
		}

		Utils.RC DoBlankPagesInsert(CAsposePDFDOCHolder myDoc, TP.CInsertBlankPages op, TP.CDataCallback cbData, string pageRangeForOperation)
		{
			LogMethodEntry();

			// get specific pages
			List<Tuple<int, object, HandlePDFSpecificPageRangeMacros_AsposePDF.State>> pagesData
				= AsposeCommon.GetListOfTasks(
					op.pagesToInsert.Select(x =>
					{
						// Each key/value pair of pagesToInsert becomes a range-plus-payload pair
						// for GetListOfTasks. The payload is later read as a list of page sizes.
						return new Tuple<string, object>(x.Key, x.Value);
					}),
					pageRangeForOperation,
					myDoc.m_PdfDoc);

			// No matching target pages is not an error: a warning is logged and Ok returned.
			if(pagesData.IsEmpty())
			{
				WarningLog("InsertBlankPages: pages not found in range");
				LogMethodExit();
				return RC.Ok;
			}

			// Targets are handled from the highest page down, so inserting at a later page does
			// not shift earlier targets. Example: with targets 2 and 5, inserting at 2 first would
			// move old page 5 to 6.
			var orderedPagesData = pagesData.OrderByDescending(x => x.Item1);

			// handle page sizes
			foreach(var t in orderedPagesData)
			{
				foreach(TP.CPageSizeToInsert page in (t.Item2 as List<TP.CPageSizeToInsert>))
				{
					// An existing-size request copies the size of a document page into
					// userDefined. nExistingPageIndex is 0-based, with -1 meaning the last page,
					// and +1 converts it to the 1-based Pages index. Out-of-range values leave the
					// request unchanged.
					if(page.bUseExistingPageSize)
					{
						int nExistingPageIndex = page.nExistingPageIndex;
						if((nExistingPageIndex >= -1) && (nExistingPageIndex < myDoc.m_PdfDoc.Pages.Count))
						{
							if(-1 == nExistingPageIndex)
							{
								nExistingPageIndex = myDoc.m_PdfDoc.Pages.Count - 1;
							}
							page.userDefined.Width = (float)AsposeCommon.GetPageWidth(myDoc.m_PdfDoc.Pages[nExistingPageIndex + 1]);
							page.userDefined.Height = (float)AsposeCommon.GetPageHeight(myDoc.m_PdfDoc.Pages[nExistingPageIndex + 1]);
							// The flag is cleared once the size is copied, so the stored width and
							// height are used from then on.
							page.bUseExistingPageSize = false;
						}
					}
				}
			}

			foreach(var t in orderedPagesData)
			{
				foreach(TP.CPageSizeToInsert page in (t.Item2 as List<TP.CPageSizeToInsert>))
				{
					// With insert-after, the new page goes one position later. Example: target 3
					// becomes 4.
					int insertAt = t.Item1;
					if(op.inserAfter)
					{
						insertAt++;
					}
					// Positions beyond count + 1 cannot be inserted and are skipped with a
					// warning. count + 1 itself appends at the end.
					if(insertAt > myDoc.m_PdfDoc.Pages.Count + 1)
					{
						WarningLog($"Insert at: {insertAt} > pages count: {myDoc.m_PdfDoc.Pages.Count}, page skipped");
						continue;
					}

					AsposeCommon.InsertPageAt(
						myDoc.m_PdfDoc,
						insertAt,
						page.userDefined.Width,
						page.userDefined.Height
					);
				}
			}

			// The logged count is the number of target entries, each of which may hold several
			// page sizes.
			InfoLog($"InsertBlankPages: {orderedPagesData.Count()} pages inserted");
			LogMethodExit();
			return RC.Ok;
		}

		/// <summary>
		/// Inserts the pages of other files at target pages of the document. Targets are processed
		/// in ascending order with a running delta of pages already added. A file named with the
		/// cover extension may first be generated as a cover page titled by the bookmark at that
		/// page. Optional blank separator pages keep each inserted file starting on an odd page.
		/// Opened source files and generated cover files are released in finally on every exit
		/// path.
		/// </summary>
		Utils.RC DoInsertPageFromFile(CAsposePDFDOCHolder myDoc, TP.Convert_DataExchange dataExchange, TP.CInsertPageFromFile action, TP.CDataCallback cbData, string pageRangeForOperation)
		{
			LogMethodEntry();

			// The action must carry insert parameters of the expected type. Otherwise the
			// operation ends with InternalError.
			TSP actionParams = action.tpobj as TSP;
			if(actionParams is null)
			{
				LogMethodExit();
				return (RC)RCe.InternalError;
			}

			Dictionary<string, CAsposePDFDOCHolder> cachePDFs = new();
			List<string> filesToReomove = new();
			RC ret = RC.GenericError;

			try
			{
				// get specific pages
				List<Tuple<int, object, HandlePDFSpecificPageRangeMacros_AsposePDF.State>> pagesData
					= AsposeCommon.GetListOfTasks(
						actionParams.pagesToInsert.Select(x =>
						{
							// Each entry pairs a page range with the file path to insert there.
							return new Tuple<string, object>(x.pageRange, x.filepath);
						}),
						pageRangeForOperation,
						myDoc.m_PdfDoc);
				if(pagesData.IsEmpty())
				{
					WarningLog("InsertPageFromFile: pages not found in specified range");
					LogMethodExit();
					return RC.Ok;
				}
				// Ascending order with insertPageDelta shifts later targets by the pages already
				// inserted. Example: a 3-page file at page 2 makes delta 3, so a later target 5
				// becomes 8, where the original page 5 now sits.
				var orderedPagesData = pagesData.OrderBy(x => x.Item1);
				int insertPageDelta = 0;

				foreach(var t in orderedPagesData)
				{
					// generate cover page
					bool isCoverPage = false;
					// A null payload becomes an empty path, so the extension check cannot throw.
					string filepath = t.Item2 as string ?? "";
					if(filepath.GetExtLower() == "cover")
					{
						isCoverPage = true;
					}
					// create cover page and add bookmark
					if(isCoverPage && FindCoverPageWithPageIndex(t.Item1, out string coverPageTitle))
					{
						// A cover page is generated only when a top-level bookmark points at this
						// target page. Its file path replaces the cover entry, and the file is
						// queued for deletion in finally.
						ret = action.CreateCoverPage(
							dataExchange.sFile,
							filepath,
							coverPageTitle,
							out string filepath2,
							out string warningMsg);
						if(ret != RC.Ok)
						{
							ErrorLog("Create cover page with bookmark title failed: " + warningMsg);
							return ret;
						}
						filepath = filepath2;
						filesToReomove.Add(filepath);
					}

					// The target is shifted by pages inserted so far, then moved one further for
					// insert-after.
					int insertAt = t.Item1 + insertPageDelta;
					if(actionParams.insertAfter)
					{
						insertAt++;
					}

					// Each source file is opened once and reused for later insertions. Its password is
					// kept apart, so m_sSrcPwdValue stays the password of the document being edited.
					if(!cachePDFs.TryGetValue(filepath, out CAsposePDFDOCHolder fileHolder))
					{
						string sInsertedFilePwd = null;
						ret = AsposePDFFileLoaders.OpenEncriptedPDF(
						filepath,
						loadingSettings,
						dataExchange.saPassword,
						ref fileHolder,
						dataExchange.mw,
						ref sInsertedFilePwd,
						m_logFilepath,
						m_helperFolder);
						if(ret != RC.Ok)
						{
							WarningLog("Unable to load file '" + filepath + "'. Error code = " + ret);
							// A file that fails to load is skipped and not cached, so a later
							// target with the same path tries to load it again.
							continue;
						}
						cachePDFs[filepath] = fileHolder;
					}

					// Insert off delimiter page
					if(t.Item3.insertAsSeparatePage && (insertAt & 1) == 0)
					{
						// Separator logic: when insertAt is even, a blank page sized like page 1
						// is inserted first, so the file starts on an odd page. Example: insertAt
						// 4 puts the blank at 4 and the file at 5. Targets past the last page skip
						// the whole file.
						if(insertAt > myDoc.m_PdfDoc.Pages.Count)
						{
							WarningLog($"Insert at: {insertAt} > pages count: {myDoc.m_PdfDoc.Pages.Count}, page skipped");
							continue;
						}

						var p = myDoc.m_PdfDoc.Pages[1];
						AsposeCommon.InsertPageAt(
							myDoc.m_PdfDoc,
							insertAt,
							(int)AsposeCommon.GetPageWidth(p),
							(int)AsposeCommon.GetPageHeight(p)
						);
						// The blank page takes one position, so both the insert point and the
						// running delta move by one.
						insertAt++;
						insertPageDelta++;
					}

					//Insert inserted file pages
					string range = "1-" + fileHolder.m_PdfDoc.Pages.Count;
					// Bookmarks of the inserted file are kept only when the save settings are PDF
					// settings with bKeepBookmarks set.
					bool keepBookmarks = false;
					TP.CPDFSaveSettings settings = dataExchange.SaveSettings as TP.CPDFSaveSettings;
					if(settings is not null)
					{
						keepBookmarks = settings.bKeepBookmarks;
					}
					// All pages of the source file are imported at insertAt. A failed import skips
					// this target without changing the delta.
					ret = AsposeCommon.ImportPages(
						fileHolder.m_PdfDoc,
						myDoc.m_PdfDoc,
						range,
						insertAt,
						keepBookmarks,
						null,
						dataExchange.mw,
						null,
						m_logFilepath
					);
					if(ret != RC.Ok)
					{
						WarningLog("Unable to import pages. Error code = " + ret);
						continue;
					}
					// After the import, insertAt points just past the inserted pages and the delta
					// grows by the file's page count.
					insertPageDelta += fileHolder.m_PdfDoc.Pages.Count;
					insertAt += fileHolder.m_PdfDoc.Pages.Count;

					// Insert even delimiter page
					if(t.Item3.insertAsSeparatePage && (insertAt & 1) == 0)
					{
						// A trailing blank is added when the position after the file is even, so
						// the next original page starts on an odd page. Positions past the last
						// page are skipped.
						if(insertAt > myDoc.m_PdfDoc.Pages.Count)
						{
							WarningLog($"Insert at: {insertAt} > pages count: {myDoc.m_PdfDoc.Pages.Count}, page skipped");
							continue;
						}

						var p = myDoc.m_PdfDoc.Pages[1];
						AsposeCommon.InsertPageAt(
							myDoc.m_PdfDoc,
							insertAt,
							(int)AsposeCommon.GetPageWidth(p),
							(int)AsposeCommon.GetPageHeight(p)
						);
						insertPageDelta++;
					}
				}

				InfoLog($"InsertPageFromFile: {orderedPagesData.Count()} pages inserted");
				return RC.Ok;
			}
			catch(Exception ee)
			{
				LogException(ee);
				return (RC)RCe.UnexpectedError;
			}
			finally
			{
				// Runs on every exit, including the early return after a failed cover page: cached
				// source documents are closed and generated cover files deleted.
				foreach(var t in cachePDFs)
				{
					t.Value?.Close();
				}
				filesToReomove.ForEach(file =>
				{
					CommonFSExtensions.DeleteFile(file);
				});
			}

			// Looks only at top-level outlines and returns the title of the first one whose
			// destination page index equals pageIndex.
			bool FindCoverPageWithPageIndex(int pageIndex, out string title)
			{
				title = null;
				// check pageindex in outline if cover file
				if(!myDoc.m_PdfDoc.Outlines.IsNullOrEmpty())
				{
					foreach(var outline in myDoc.m_PdfDoc.Outlines)
					{
						var index = AsposePDFBookmarks.GetDestinationPageIdx(outline);
						if(pageIndex == index)
						{
							title = outline.Title;
							return true;
						}
					}
				}
				return false;
			}
		}

		Utils.RC DoPagePainter(CAsposePDFDOCHolder myDoc, TP.CPagePainter op, TP.CDataCallback cbData, int[] arrayPages)
		{
			LogMethodEntry();

			foreach(int nPageIndex in arrayPages)
			{
				if(!StartPageCallback(m_Callback, cbData))
				{
					LogMethodExit();
					return RC.Cancel;
				}
				using(Aspose.Pdf.Page pdfPage = myDoc.m_PdfDoc.Pages[nPageIndex])
				{
					// Stops at the first page whose painter operation fails and returns that code.
					Utils.RC ret = AsposePDFEditOperations.DoPagePainter(pdfPage, op, cbData);
					if(ret != RC.Ok)
					{
						LogMethodExit();
						return ret;
					}
				}
			}
			return RC.Ok;
		}

		/// <summary>
		/// Rasterises each listed page in black and white, grayscale or original colour. The mode
		/// and the image options come from the action's concrete type. Whether annotations are
		/// drawn comes from the loading settings. Other action types end with NotImplemented.
		/// </summary>
		Utils.RC DoPagesRasterize(CAsposePDFDOCHolder myDoc, TP.CPerPageAction act, TP.CDataCallback cbData, int[] arrayPages)
		{
			LogMethodEntry();

			foreach(int nPageIndex in arrayPages)
			{
				if(!StartPageCallback(m_Callback, cbData))
				{
					LogMethodExit();
					return RC.Cancel;
				}
				using(Aspose.Pdf.Page pdfPage = myDoc.m_PdfDoc.Pages[nPageIndex])
				{
					RC ret = Utils.RC.GenericError;
					// The annotation setting is read again for every page and cast to bool.
					bool drawAnnotations = (bool)loadingSettings.GetValue("PDF.DrawAnnotations");
					switch(act)
					{
						// c BlackAndWhite, c Grayscale, c Rasterize
						case TP.CPageBlackAndWhite act_bAW:
							ret = AsposePDFEditOperations.RasterizePage(
								pdfPage,
								Common.EColorSpace.BlackAndWhite,
								act_bAW.nResolution,
								act_bAW.bUseAntialiasing,
								drawAnnotations,
								act_bAW.nJPEGQuality,
								act_bAW.imgType,
								act_bAW.bKeepAlpha,
								m_logFilepath
							);
							break;
						case TP.CPageGrayscale act_g:
							ret = AsposePDFEditOperations.RasterizePage(
								pdfPage,
								Common.EColorSpace.Grayscale,
								act_g.nResolution,
								act_g.bUseAntialiasing,
								drawAnnotations,
								act_g.nJPEGQuality,
								act_g.imgType,
								act_g.bKeepAlpha,
								m_logFilepath
							);
							break;
						case TP.CPageRasterize act_r:
							ret = AsposePDFEditOperations.RasterizePage(
								pdfPage,
								Common.EColorSpace.AsIs,
								act_r.nResolution,
								act_r.bUseAntialiasing,
								drawAnnotations,
								act_r.nJPEGQuality,
								act_r.imgType,
								act_r.bKeepAlpha,
								m_logFilepath
							);
							break;
						default:
							ret = (RC)RCe.NotImplemented;
							break;
					}
					if(ret != RC.Ok)
					{
						LogMethodExit();
						return ret;
					}
				}
			}
			return RC.Ok;
		}

		Utils.RC DoPagesCanvasRectangle(CAsposePDFDOCHolder myDoc, TP.CPageCanvasRectangle op, TP.CDataCallback cbData, int[] arrayPages)
		{
			LogMethodEntry();

			foreach(int nPageIndex in arrayPages)
			{
				if(!StartPageCallback(m_Callback, cbData))
				{
					LogMethodExit();
					return RC.Cancel;
				}
				using(Aspose.Pdf.Page pdfPage = myDoc.m_PdfDoc.Pages[nPageIndex])
				{
					// Stops at the first page whose canvas rectangle fails and returns that code.
					Utils.RC ret = AsposePDFEditOperations.DoPageCanvasRectangle(pdfPage, op, cbData);
					if(ret != RC.Ok)
					{
						LogMethodExit();
						return ret;
					}
				}
			}
			return RC.Ok;
		}

		Utils.RC DoPagesCropMargins(CAsposePDFDOCHolder myDoc, TP.CPageCropMargins op, TP.CDataCallback cbData, int[] arrayPages)
		{
			LogMethodEntry();

			foreach(int nPageIndex in arrayPages)
			{
				if(!StartPageCallback(m_Callback, cbData))
				{
					LogMethodExit();
					return RC.Cancel;
				}
				using(Aspose.Pdf.Page pdfPage = myDoc.m_PdfDoc.Pages[nPageIndex])
				{
					// Stops at the first page whose margin crop fails and returns that code.
					Utils.RC ret = AsposePDFEditOperations.DoPageCropMargins(pdfPage, op, cbData);
					if(ret != RC.Ok)
					{
						LogMethodExit();
						return ret;
					}
				}
			}
			return RC.Ok;
		}

		Utils.RC DoPagesAutoCrop(CAsposePDFDOCHolder myDoc, TP.CPageAutoCrop op, TP.CDataCallback cbData, int[] arrayPages)
		{
			LogMethodEntry();

			foreach(int nPageIndex in arrayPages)
			{
				if(!StartPageCallback(m_Callback, cbData))
				{
					LogMethodExit();
					return RC.Cancel;
				}
				using(Aspose.Pdf.Page pdfPage = myDoc.m_PdfDoc.Pages[nPageIndex])
				{
					// Stops at the first page whose auto-crop fails and returns that code.
					Utils.RC ret = AsposePDFEditOperations.DoPageAutoCrop(pdfPage, op, cbData);
					if(ret != RC.Ok)
					{
						LogMethodExit();
						return ret;
					}
				}
			}
			return RC.Ok;
		}

		/// <summary>
		/// Runs the conversion edit list in order on the opened document. Each operation's range is
		/// resolved against the current page count, which earlier insertions may have grown.
		/// Failing operations are logged and the remaining operations still run, so the method
		/// returns Ok unless the user cancels or an operation type is unknown.
		/// </summary>
		Utils.RC ApplyChanges(
			ref CAsposePDFDOCHolder myDoc,
			ref TP.Convert_DataExchange dataExchange,
			TP.CDataCallback cbData)
		{
			LogMethodEntry();
			// With no operations, a grain with zero total is still started, so progress advances
			// past the edit stage.
			if(!dataExchange.EditOperationsList.Any())
			{
				CHelperCallbackBase.StartGrainCallback(m_Callback, cbData, nTotal: 0);
				LogMethodExit();
				return RC.Ok;
			}

			// The grain total is pages times operations. Example: 10 pages and 3 operations give
			// 30 steps.
			if(!StartGrainCallback(m_Callback, cbData, nTotal: myDoc.m_PdfDoc.Pages.Count * dataExchange.EditOperationsList.Count))
			{
				LogMethodExit();
				return RC.Cancel;
			}

			RC rc = RC.GenericError;
			foreach(TP.CPerPageAction op in dataExchange.EditOperationsList)
			{
				// Operations with an empty page range do nothing and count as successful.
				if(!op.sPageRange.IsNullOrEmpty())
				{
					// The range is resolved against this document with its current page count and
					// the repeated-page option. The operation's range selection is applied to give
					// the 1-based page numbers to process.
					List<int> lsPageIndexesToProcess = Common.GetPagesListFromAdoptedRange(
						AsposeCommon.GetAdoptedPageRange(
							op.sPageRange,
							myDoc.m_PdfDoc.Pages.Count,
							1,
							(bool)loadingSettings?.GetValue("SkipRepeatedPages"),
							myDoc.m_PdfDoc),
						myDoc.m_PdfDoc.Pages.Count,
						false, op.nPageRangeSelection
						);

					int[] arrayPages = lsPageIndexesToProcess.ToArray();
					switch(op)
					{
						case TP.CPageResize act: //resize [+]
							rc = DoResizePages(myDoc, act, cbData, arrayPages);
							break;
						case TP.CPageAutoRotate act: //auto-rotate [+]
							rc = DoAutorotatePages(myDoc, act, cbData, arrayPages);
							break;
						case TP.CPageRotate act: //rotate [+]
							rc = DoRotatePages(myDoc, act, cbData, arrayPages);
							break;
						case TP.CTextOnPageWatermark:
						case TP.CImageFileOnPageWatermark:
							//watermark [+]
							rc = DoWatermarkPages(myDoc, (op as TP.CPerPageWatermark), cbData, arrayPages, dataExchange.mw);
							break;
						// The two insert operations receive the page list joined with commas as a
						// range string rather than the array.
						case TP.CInsertBlankPages act:
							// insert blank pages
							rc = DoBlankPagesInsert(myDoc, act, cbData, string.Join(",", lsPageIndexesToProcess));
							break;
						case TP.CInsertPageFromFile act:
							// insert pages from file
							rc = DoInsertPageFromFile(
								myDoc,
								dataExchange,
								act,
								cbData,
								string.Join(",", lsPageIndexesToProcess));
							break;
						case TP.CPagePainter act:
							// page editor
							// raster == true
							// addition to Page Painter (PainterWaterMarkImageFonts)
							rc = DoPagePainter(myDoc, act, cbData, arrayPages);
							break;
						case TP.CPageRasterize act:
							rc = DoPagesRasterize(myDoc, act, cbData, arrayPages);
							break;
						case TP.CPageGrayscale act:
							// Grayscale either rasterises the page or converts it to vector
							// grayscale, as bRasterizePage decides.
							rc = act.bRasterizePage ? DoPagesRasterize(myDoc, act, cbData, arrayPages) : DoGrayscalePages(myDoc, act, cbData, arrayPages);
							break;
						case TP.CPageBlackAndWhite act:
							rc = DoPagesRasterize(myDoc, act, cbData, arrayPages);
							break;
						case TP.CPageCanvasRectangle act:
							rc = DoPagesCanvasRectangle(myDoc, act, cbData, arrayPages);
							break;
						case TP.CPageCropMargins act:
							rc = DoPagesCropMargins(myDoc, act, cbData, arrayPages);
							break;
						case TP.CPageAutoCrop act:
							rc = DoPagesAutoCrop(myDoc, act, cbData, arrayPages);
							break;
						// An operation type with no case here stops the whole list with
						// NotImplemented.
						default:
							LogMethodExit();
							return (RC)RCe.NotImplemented;
					}
				}
				else
				{
					rc = RC.Ok;
				} // if(op.sPageRange.Length > 0)

				// A failed operation is only logged. The loop moves on to the next operation.
				if(RC.Ok != rc)
				{
					ErrorLog("Error in operation " + op + " rc = " + rc);
				}
			} // foreach(TP.CPerPageAction op
			LogMethodExit();
			return RC.Ok;
		}

		/// <summary>
		/// Shared conversion step: check that the save settings map to a file extension, apply all
		/// edit operations, then save as PDF or as JPEG/PNG/TIFF images. Other save settings return
		/// UnsupportedSaveSettings, and exceptions during saving return UnexpectedError.
		/// </summary>
		public Utils.RC ConvertFileShared(
			ref CAsposePDFDOCHolder myDoc,
			ref TP.Convert_DataExchange dataExchange,
			TP.CDataCallback cbData
			)
		{
			LogMethodEntry();

			if(null == Common.GetFileExt(dataExchange.SaveSettings))
			{
				return (RC)RCe.UnsupportedFileFormat;
			}

			RC retRC = ApplyChanges(ref myDoc, ref dataExchange, cbData);
			if(retRC != RC.Ok)
			{
				return retRC;
			}
			try
			{
				switch(dataExchange.SaveSettings)
				{
					case TP.CPDFSaveSettings:
						return SaveAsPDF(myDoc, dataExchange, cbData);
					case TP.CJPEGSaveSettings:
					case TP.CPNGSaveSettings:
					case TP.CTIFFSaveSettings:
						return SaveAsImage(myDoc, dataExchange, cbData);
					default:
						return (RC)RCe.UnsupportedSaveSettings;
				}
			}
			catch(Exception ex)
			{
				LogException(ex, dataExchange.sFile);
				return (RC)RCe.UnexpectedError;
			}
		}

		RC ConvertFileInternal(
			CAsposePDFDOCHolder myDoc,
			TP.Convert_DataExchange dataExchange)
		{
			// Adapts ConvertFileShared to the ProcessFile delegate, using the callback data
			// ProcessFile created.
			return ConvertFileShared(ref myDoc, ref dataExchange, m_cbData);
		}

		override public RC PrintFile(ref TP.Print_DataExchange dataExchange, TP.CLoadingSettings ls)
		{
			LogMethodEntry();

			// Loading settings and the macros wrapper are stored before ProcessFile, because the
			// print path and the viewer handler read these fields.
			loadingSettings = ls;

			m_MacrosWrapper = dataExchange.mw;
			return ProcessFile(dataExchange, delegate (CAsposePDFDOCHolder a, TP.CDataExchange b)
			{
				return PrintFileInternal(a, (TP.Print_DataExchange)b);
			}
			);
		}

		override public RC ConvertFile(ref TP.Convert_DataExchange dataExchange, TP.CLoadingSettings ls)
		{
			// Stores the loading settings and macros wrapper for the conversion helpers before the
			// file is opened.
			loadingSettings = ls;
			m_MacrosWrapper = dataExchange.mw;
			return ProcessFile(dataExchange, delegate (CAsposePDFDOCHolder a, TP.CDataExchange b)
			{
				return ConvertFileInternal(a, (TP.Convert_DataExchange)b);
			}
			);
		}

		RC SaveAsImage(
			CAsposePDFDOCHolder myDoc,
			TP.Convert_DataExchange dataExchange,
			TP.CDataCallback cbData
		)
		{
			LogMethodEntry();

			RC ret = (RC)RCe.UnexpectedError;

			// The page list uses the save settings' range, reverse order and selection, with
			// booklet and duplex turned off. A null list ends with WrongPageSetFormat.
			TP.CSaveSettings ss = (TP.CSaveSettings)dataExchange.SaveSettings;
			string sTargetFileExt = Common.GetFileExt(ss);
			List<int> m_PRNpagesList = Common.GetPagesListFromRanges(
				myDoc.m_PdfDoc.Pages.Count,
				ss.sPageRange,
				ss.bReverseOrder,
				ss.nPageRangeSelection,
				1,
				(bool)(loadingSettings?.GetValue("SkipRepeatedPages") ?? false),
				false,
				TP.EBookletBinding.Left,
				Duplex.Simplex,
				0
			);

			if(m_PRNpagesList is null)
			{
				LogMethodExit();
				return ((RC)RCe.WrongPageSetFormat);
			}

			// The grain is started with total -1, and each page still reports through
			// StartPageCallback below.
			if(!StartGrainCallback(m_Callback, cbData, -1))
			{
				LogMethodExit();
				return RC.Cancel;
			}

			foreach(int nPageIndex in m_PRNpagesList)
			{
				if(!StartPageCallback(m_Callback, cbData))
				{
					LogMethodExit();
					return RC.Cancel;
				}

				PathGeneratorInfo pgi = null;
				// A single-page TIFF gets page index 0 and count 0 in its path info, like a
				// whole-document output.
				if(ss is TP.CTIFFSaveSettings tiff)
				{
					if(m_PRNpagesList.Count <= 1)
					{
						pgi = new PathGeneratorInfo(
							ss.nOverwriteExistingFile,
							dataExchange.sFile,
							sTargetFileExt,
							0,
							ss.sOutFolder,
							0
						);
					}
					else
					{
						// Multipage TIFF: Split writes one file per page to the output folder.
						// AsIs and Append write new per-page files to the temp folder, to be
						// combined after the loop.
						string dirTemp = CTaskProc.taskProc.m_DIHelper.m_gs.m_sTempFolderPath;
						switch(tiff.nMultipageMode)
						{
							case TP.EMultipageMode.Split:
								pgi = new PathGeneratorInfo(
									ss.nOverwriteExistingFile,
									dataExchange.sFile,
									sTargetFileExt,
									nPageIndex,
									ss.sOutFolder,
									m_PRNpagesList.Count
								);
								break;
							case TP.EMultipageMode.AsIs:
							case TP.EMultipageMode.Append:
								pgi = new PathGeneratorInfo(
										TP.ExistingFileActions.CreateNewFile,
										dataExchange.sFile,
										sTargetFileExt,
										nPageIndex,
										dirTemp,
										m_PRNpagesList.Count
									);
								break;
						}
					}
				}
				else
				{
					pgi = new PathGeneratorInfo(
						ss.nOverwriteExistingFile,
						dataExchange.sFile,
						sTargetFileExt,
						nPageIndex,
						ss.sOutFolder,
						m_PRNpagesList.Count
					);
				}

				// Each page is saved as an image. The path info picks the name, and output files
				// are appended to saOutFilesList. The first failure ends the loop with its code.
				ret = AsposePDFSavers.DoSaveImage(
					myDoc.m_PdfDoc.Pages[nPageIndex],
					pgi,
					dataExchange.mw,
					ss,
					dataExchange.saOutFilesList,
					m_logFilepath,
					m_helperFolder,
					m_Callback,
					cbData
					);
				if(ret != RC.Ok)
				{
					LogMethodExit();
					return ret;
				}
			}

			// Combining runs only for TIFF output with more than one page file.
			if(ss is TP.CTIFFSaveSettings tiffSettings && dataExchange.saOutFilesList.Count > 1)
			{
				string newFilePath = null;
				switch(tiffSettings.nMultipageMode)
				{
					case TP.EMultipageMode.Split:
						return ret;
					// AsIs: a fresh output path is generated and the temp page files are combined
					// into it, keeping the originals. When GenerateFilePath returns false, the
					// path it produced is listed with zero length and Ok is returned without
					// combining.
					case TP.EMultipageMode.AsIs:
						/// add the file to the end of list 
						if(!Common.GenerateFilePath(
							new PathGeneratorInfo(
								ss.nOverwriteExistingFile,
								dataExchange.sFile,
								sTargetFileExt,
								0,
								ss.sOutFolder,
								0
							),
							m_logFilepath,
							dataExchange.mw,
							ref newFilePath,
							Common.m_nMaxFilePathLen)
						)
						{
							dataExchange.saOutFilesList.Add(new TP.CFileData(newFilePath, 0, default(DateTime), dataExchange.mw.Clone(), 0, default(DateTime)));
							return RC.Ok;
						}


						//remove the file from the list and combine single page tiff files to multipage tiff
						ret = Common.CombineTIFFFiles(dataExchange.saOutFilesList, newFilePath, tiffSettings, deleteOriginalFiles: false);
						// The per-page entries are replaced by a single entry for the combined
						// file, added only if combining succeeded.
						dataExchange.saOutFilesList.Clear();
						if(ret == RC.Ok)
						{
							dataExchange.saOutFilesList.Add(new TP.CFileData(newFilePath, FileTools.GetFileLength(newFilePath), default(DateTime), dataExchange.mw.Clone(), 0, default(DateTime)));
						}

						return ret;
					// Append: when GenerateFilePath returns false, the path it produced is listed
					// with zero length and Ok returned. Otherwise an existing file is removed
					// first only under the Overwrite action. The page files are combined into the
					// path and deleted afterwards.
					case TP.EMultipageMode.Append:
						///create new file 
						if(!Common.GenerateFilePath(
							new PathGeneratorInfo(
								ss.nOverwriteExistingFile,
								dataExchange.sFile,
								sTargetFileExt,
								0,
								ss.sOutFolder,
								0
							),
							m_logFilepath,
							dataExchange.mw,
							ref newFilePath,
							Common.m_nMaxFilePathLen)
						)
						{
							dataExchange.saOutFilesList.Add(new TP.CFileData(newFilePath, 0, default(DateTime), dataExchange.mw.Clone(), 0, default(DateTime)));

							return RC.Ok;
						}

						if(ss.nOverwriteExistingFile == TP.ExistingFileActions.Overwrite)
						{
							// Remove existing file only when it have to be overwrited
							FileTools.RemoveFile(ref newFilePath);
						}

						//append files from current list into that file and combine single page tiff files to multipage tiff
						ret = Common.CombineTIFFFiles(dataExchange.saOutFilesList, newFilePath, tiffSettings, deleteOriginalFiles: true);
						dataExchange.saOutFilesList.Clear();
						if(ret == RC.Ok)
						{
							dataExchange.saOutFilesList.Add(new TP.CFileData(newFilePath, FileTools.GetFileLength(newFilePath), default(DateTime), dataExchange.mw.Clone(), 0, default(DateTime)));
						}
						// Append falls through to the common exit and returns the combine result.
						break;
				}
			}
			LogMethodExit();
			return ret;
		}

		/// <summary>
		/// Saves the processed document as PDF according to the multipage mode. Split writes files
		/// per page group or per bookmark section. AsIs writes one file with the whole document or
		/// with the selected pages. Append imports the pages into an existing or new destination
		/// file. Each output is built in a temporary document and saved with the source password.
		/// Exceptions return UnexpectedError.
		/// </summary>
		RC SaveAsPDF(
			CAsposePDFDOCHolder myDoc,
			TP.Convert_DataExchange dataExchange,
			TP.CDataCallback cbData
		)
		{
			LogMethodEntry();

			RC ret = (RC)RCe.UnexpectedError;

			string sTargetFileExt = Common.GetFileExt(dataExchange.SaveSettings);
			TP.CPDFSaveSettings ss = (TP.CPDFSaveSettings)dataExchange.SaveSettings;

			// Same page list rules as for images: the save settings' range, order and selection,
			// no booklet, simplex. A null list ends with WrongPageSetFormat.
			List<int> m_PRNpagesList = Common.GetPagesListFromRanges(
				myDoc.m_PdfDoc.Pages.Count,
				ss.sPageRange,
				ss.bReverseOrder,
				ss.nPageRangeSelection,
				1,
				(bool)(loadingSettings?.GetValue("SkipRepeatedPages") ?? false),
				false,
				TP.EBookletBinding.Left,
				Duplex.Simplex,
				0
			);
			if(m_PRNpagesList is null)
			{
				LogMethodExit();
				return ((RC)RCe.WrongPageSetFormat);
			}
			try
			{
				switch(ss.nMultipageMode)
				{
					// Split:	Creates several output PDF: N, 1-2, 3-...
					case TP.EMultipageMode.Split:
						switch(ss.splitMode)
						{
							// splitting mode "ByPages": Creates several output PDF: 1, 2, 3, N
							case TP.ESplitMode.ByPages:
								{
									if(!StartGrainCallback(m_Callback, cbData, m_PRNpagesList.Count))
									{
										ret = RC.Cancel;
										LogMethodExit();
										return ret;
									}
									// The list is walked in steps of splitStep, and each step
									// becomes one file. Example: list [1..7] with step 3 gives
									// files with pages "1,2,3", "4,5,6" and "7".
									for(int nPageIndex = 0; nPageIndex <= m_PRNpagesList.Count - 1; nPageIndex = nPageIndex + ss.splitStep)
									{
										if(!StartPageCallback(m_Callback, cbData))
										{
											ret = RC.Cancel;
											LogMethodExit();
											return ret;
										}
										// The file name is generated from the first page of the
										// group and the list length.
										PathGeneratorInfo pgi = new PathGeneratorInfo(
											ss.nOverwriteExistingFile,
											dataExchange.sFile,
											sTargetFileExt,
											m_PRNpagesList[nPageIndex],
											ss.sOutFolder,
											m_PRNpagesList.Count
										);
										string sOutFile = null;
										// When GenerateFilePath returns false, the name it
										// produced is added with zero length and this group is
										// skipped without saving.
										if(!Common.GenerateFilePath(pgi, m_logFilepath, dataExchange.mw, ref sOutFile, Common.m_nMaxFilePathLen))
										{
											// Save only those file names that we succeeded to form
											ret = RC.Ok;
											dataExchange.saOutFilesList.Add(new TP.CFileData(sOutFile, 0, default(DateTime), dataExchange.mw.Clone(), 0, default(DateTime)));
											continue;
										}
										else
										{
											InfoLog("sOutFile = " + sOutFile);

											string sPagesRange = "";
											// Collects list entries from nPageIndex up to one
											// before min(nPageIndex + step, count), so the last
											// group may be shorter.
											for(int nSplitItemIndex = nPageIndex; nSplitItemIndex <= Math.Min(nPageIndex + ss.splitStep, m_PRNpagesList.Count()) - 1; nSplitItemIndex++)
											{
												if(!sPagesRange.Any())
												{
													sPagesRange = m_PRNpagesList[nSplitItemIndex].ToString();
												}
												else
												{
													sPagesRange = sPagesRange + "," + m_PRNpagesList[nSplitItemIndex].ToString();
												}
											}

											// Pages are copied into a new empty document, and
											// bookmarks are kept and retitled as the save settings
											// say.
											CAsposePDFDOCHolder tempHolder = new CAsposePDFDOCHolder(new(), null, m_logFilepath);
											ret = AsposeCommon.ImportPages(
												myDoc.m_PdfDoc,
												tempHolder.m_PdfDoc,
												sPagesRange,
												1,
												ss.bKeepBookmarks,
												ss.sNewFileBookmarksTitleTemplate,
												dataExchange.mw,
												pgi,
												m_logFilepath
											);
											if(ret != RC.Ok)
											{
												LogMethodExit();
												return ret;
											}

											ret = AsposePDFSavers.DoSavePDF(
												new CAsposePDFDOCHolder(tempHolder.m_PdfDoc, null, m_logFilepath),
												pgi,
												dataExchange.mw,
												ss,
												dataExchange.saOutFilesList,
												m_sSrcPwdValue,
												m_logFilepath,
												m_helperFolder
											);
											// The temporary document is closed after saving,
											// before the result is checked.
											tempHolder.Close();

											if(ret != RC.Ok)
											{
												LogMethodExit();
												return ret;
											}
										}
									}
								}
								break;
							// splitting mode "ByBookmarks": Creates several output PDF files using bookmarks as source for explit and insert points
							case TP.ESplitMode.ByBookmarks:
								{
									List<AsposePDFBookmarks.CBookmarkItem> bookmarkList = new();
									// Without bookmarks the whole document becomes one section,
									// starting at page 1 and titled with the source file name.
									if(myDoc.m_PdfDoc.Outlines is null || myDoc.m_PdfDoc.Outlines.Count() == 0)
									{
										WarningLog("No bookmarks in this PDF file found");
										int dstPage = 1;
										Aspose.Pdf.Page pdfPage = myDoc.m_PdfDoc.Pages[dstPage];
										bookmarkList.Add(
											new AsposePDFBookmarks.CBookmarkItem()
											{
												sTitle = FileTools.GetFileName(dataExchange.sFile),
												nDstPage = dstPage,
												pdfDestination = new Aspose.Pdf.Annotations.XYZExplicitDestination(dstPage, 0, pdfPage.MediaBox.Height, 1)
											}
										);
										if(!StartGrainCallback(m_Callback, cbData, 1))
										{
											ret = RC.Cancel;
											LogMethodExit();
											return ret;
										}
									}
									else
									{
										// The grain total is the number of requested bookmark
										// titles, or the number of top-level outlines when no
										// filter is given.
										if(!StartGrainCallback(m_Callback, cbData, ss.bookmarkForSplit is null ? myDoc.m_PdfDoc.Outlines.Count : ss.bookmarkForSplit.Count))
										{
											ret = RC.Cancel;
											LogMethodExit();
											return ret;
										}
										// Each outline tree is flattened into bookmarkList,
										// filtered against the selected page list by
										// CreateBookmarksList.
										foreach(Aspose.Pdf.OutlineItemCollection ret_x in myDoc.m_PdfDoc.Outlines)
										{
											AsposePDFBookmarks.CreateBookmarksList(myDoc.m_PdfDoc.Pages, m_PRNpagesList, ret_x, ref bookmarkList, 0);
										}
									}
									bookmarkList = AsposePDFBookmarks.SortByPageIndex(bookmarkList, m_logFilepath);
									// When the first bookmark starts after page 1, a section
									// titled with the file name is added for the leading pages.
									if(bookmarkList[0].nDstPage > 1)
									{
										int dstPage = 1;
										Aspose.Pdf.Page pdfPage = myDoc.m_PdfDoc.Pages[dstPage];
										bookmarkList.Insert(
											0,
											new AsposePDFBookmarks.CBookmarkItem()
											{
												sTitle = FileTools.GetFileName(dataExchange.sFile),
												nDstPage = dstPage,
												pdfDestination = new Aspose.Pdf.Annotations.XYZExplicitDestination(dstPage, 0, pdfPage.MediaBox.Height, 1)
											}
										);
									}
									// Each section runs from its bookmark's page to the page
									// before the next bookmark, or to the last page for the final
									// one. Example: bookmarks at 1, 4 and 9 in 12 pages give 1–3,
									// 4–8 and 9–12.
									for(int bookmarkIndex = 0; bookmarkIndex < bookmarkList.Count(); bookmarkIndex++)
									{
										AsposePDFBookmarks.CBookmarkItem bookmarkItem = bookmarkList[bookmarkIndex];
										string sBookmarkText = bookmarkItem.sTitle;
										// With a title filter, only bookmarks whose title matches
										// ignoring case produce files. Their sections still end at
										// the next bookmark in the full list.
										if(ss.bookmarkForSplit is null || ss.bookmarkForSplit.Contains(sBookmarkText, StringComparer.OrdinalIgnoreCase))
										{
											int nDstPage = bookmarkItem.nDstPage;
											int nDstLastPage = -1;
											if(bookmarkIndex + 1 > bookmarkList.Count() - 1)
											{
												nDstLastPage = myDoc.m_PdfDoc.Pages.Count();
											}
											else
											{
												nDstLastPage = bookmarkList[bookmarkIndex + 1].nDstPage - 1;
											}
											// Two bookmarks on one page give an end before the
											// start, which is raised to a one-page section.
											if(nDstLastPage < nDstPage)
											{
												nDstLastPage = nDstPage;
											}
											// The bookmark title is passed to the path generator
											// along with the start page.
											PathGeneratorInfo bookmarkPGI = new PathGeneratorInfo(
												ss.nOverwriteExistingFile,
												dataExchange.sFile,
												sTargetFileExt,
												nDstPage,
												ss.sOutFolder,
												m_PRNpagesList.Count,
												null,
												sBookmarkText
											);
											string sBookmarkFilePath = null;
											if(!Common.GenerateFilePath(bookmarkPGI, m_logFilepath, dataExchange.mw, ref sBookmarkFilePath, Common.m_nMaxFilePathLen))
											{
												// Save only those file names that we succeeded to form
												ret = RC.Ok;
												dataExchange.saOutFilesList.Add(new TP.CFileData(sBookmarkFilePath, 0, default(DateTime), dataExchange.mw.Clone(), 0, default(DateTime)));
												continue;
											}
											else
											{
												InfoLog("sOutFile = " + sBookmarkFilePath);
												CAsposePDFDOCHolder tempHolder = new CAsposePDFDOCHolder(new(), null, m_logFilepath);
												string range = nDstPage.ToString() + "-" + nDstLastPage.ToString();
												ret = AsposeCommon.ImportPages(
													myDoc.m_PdfDoc,
													tempHolder.m_PdfDoc,
													range,
													1,
													ss.bKeepBookmarks,
													ss.sNewFileBookmarksTitleTemplate,
													dataExchange.mw,
													bookmarkPGI,
													m_logFilepath
												);
												if(ret != RC.Ok)
												{
													LogMethodExit();
													return ret;
												}

												ret = AsposePDFSavers.DoSavePDF(
													new CAsposePDFDOCHolder(tempHolder.m_PdfDoc, null, m_logFilepath),
													bookmarkPGI,
													dataExchange.mw,
													ss,
													dataExchange.saOutFilesList,
													m_sSrcPwdValue,
													m_logFilepath,
													m_helperFolder
												);
												tempHolder.Close();

												if(ret != RC.Ok)
												{
													LogMethodExit();
													return ret;
												}
											}
										}
									}
									// A split that produced no output entries reports
									// FileSplitNoOutput.
									if(dataExchange.saOutFilesList.Count() < 1)
									{
										ret = (RC)RCe.FileSplitNoOutput;
									}
								}
								break;
							// Split modes other than ByPages and ByBookmarks end with
							// FileSplitInvalidOption.
							default:
								LogMethodExit();
								return (RC)RCe.FileSplitInvalidOption;
						}
						break; // case TP.EMultipageMode.Split:
							   // AsIs:	Creates single PDF which copies content of input file
					case TP.EMultipageMode.AsIs:
						{
							if(!StartGrainCallback(m_Callback, cbData, -1))
							{
								ret = RC.Cancel;
								LogMethodExit();
								return ret;
							}
							// The range "all" in source order saves the whole document as it is,
							// without copying pages.
							if("all" == ss.sPageRange && m_PRNpagesList.SequenceEqual(Enumerable.Range(1, myDoc.m_PdfDoc.Pages.Count)))
							{
								// The whole document is saved as it stands, including any edits,
								// with page index and count 0 in the path info.
								PathGeneratorInfo pgi = new PathGeneratorInfo(
									ss.nOverwriteExistingFile,
									dataExchange.sFile,
									sTargetFileExt,
									0,
									ss.sOutFolder,
									0
								);
								// Assume only one output file: copy the source PDF to destination PDF
								ret = AsposePDFSavers.DoSavePDF(myDoc, pgi, dataExchange.mw, ss, dataExchange.saOutFilesList, m_sSrcPwdValue, m_logFilepath, m_helperFolder);
							}
							else
							{
								// Create one PDF file and copy only specified pages into it
								using(Aspose.Pdf.Document tempPdf = new())
								{
									// For a partial selection, the output is named by the first
									// selected page, and the pages are imported in list order into
									// a new document.
									PathGeneratorInfo pgi = new PathGeneratorInfo(
										ss.nOverwriteExistingFile,
										dataExchange.sFile,
										sTargetFileExt,
										m_PRNpagesList[0],
										ss.sOutFolder,
										m_PRNpagesList.Count
									);

									ret = AsposeCommon.ImportPages(
										myDoc.m_PdfDoc,
										tempPdf,
										Common.ListToString(m_PRNpagesList),
										1,
										ss.bKeepBookmarks,
										ss.sNewFileBookmarksTitleTemplate,
										dataExchange.mw,
										pgi,
										m_logFilepath
									);
									if(ret == RC.Ok)
									{
										ret = AsposePDFSavers.DoSavePDF(
											new CAsposePDFDOCHolder(tempPdf, null, m_logFilepath),
											pgi,
											dataExchange.mw,
											ss,
											dataExchange.saOutFilesList,
											m_sSrcPwdValue,
											m_logFilepath,
											m_helperFolder
										);
									}
								}
							}
						}
						break;
					case TP.EMultipageMode.Append:
						{
							if(!StartGrainCallback(m_Callback, cbData, -1))
							{
								ret = (RC)RCe.Cancel;
								LogMethodExit();
								return ret;
							}

							string sDstFilePath = null;
							CAsposePDFDOCHolder tempHolder = null;
							int nInsertAtValue = -1;
							// The destination path is generated with the Overwrite action so it
							// names the target file itself. The settings' own action decides below
							// whether an existing file is removed.
							PathGeneratorInfo pgi = new PathGeneratorInfo(
								TP.ExistingFileActions.Overwrite,
								dataExchange.sFile,
								sTargetFileExt,
								0,
								ss.sOutFolder,
								0
							);
							if(!Common.GenerateFilePath(pgi, m_logFilepath, dataExchange.mw, ref sDstFilePath, Common.m_nMaxFilePathLen))
							{
								// Save only those file names that we succeeded to form
								dataExchange.saOutFilesList.Add(new TP.CFileData(sDstFilePath, 0, default(DateTime), dataExchange.mw.Clone(), 0, default(DateTime)));
								ret = RC.Ok;
								break;
							}

							if(ss.nOverwriteExistingFile == TP.ExistingFileActions.Overwrite)
							{
								// Remove existing file only when it have to be overwrited
								FileTools.RemoveFile(ref sDstFilePath);
							}

							// Retrieve output file size and datetime
							if(FileTools.IsFileExists(sDstFilePath))
							{
								// An existing destination is opened, possibly with a password, and
								// that password replaces m_sSrcPwdValue for the save. If it does
								// not exist, an empty document is created instead.
								ret = AsposePDFFileLoaders.OpenEncriptedPDF(sDstFilePath, loadingSettings, dataExchange.saPassword, ref tempHolder, dataExchange.mw, ref m_sSrcPwdValue, m_logFilepath, m_helperFolder);
								if(ret != RC.Ok)
								{
									LogMethodExit();
									return ret;
								}
							}
							else
							{
								// create an output file
								tempHolder = new CAsposePDFDOCHolder(new(), null, m_logFilepath);
							}

							// insertTo -1 appends after the last page and 0 inserts at the front.
							// A positive value inserts there, capped at count + 1; for example, 10
							// with a 4-page destination inserts at 5.
							switch(ss.insertTo)
							{
								case -1:
									nInsertAtValue = tempHolder.m_PdfDoc.Pages.Count + 1; // Actually it does not matter as input PDF currently is empty
									break;
								case 0:
									nInsertAtValue = 1;
									break;
								default:
									if(ss.insertTo > 0)
									{
										nInsertAtValue = Math.Min(tempHolder.m_PdfDoc.Pages.Count + 1, ss.insertTo);
									}
									break;
							}
							if(-1 != nInsertAtValue)
							{
								ret = AsposeCommon.ImportPages(
									myDoc.m_PdfDoc,
									tempHolder.m_PdfDoc,
									Common.ListToString(m_PRNpagesList),
									nInsertAtValue,
									ss.bKeepBookmarks,
									ss.sNewFileBookmarksTitleTemplate,
									dataExchange.mw,
									pgi,
									m_logFilepath
								);
							}

							// The combined destination is saved only when the import succeeded,
							// and it is closed on both paths.
							if(ret == RC.Ok)
							{
								ret = AsposePDFSavers.DoSavePDF(
									new CAsposePDFDOCHolder(tempHolder.m_PdfDoc, null, m_logFilepath),
									pgi,
									dataExchange.mw,
									ss,
									dataExchange.saOutFilesList,
									m_sSrcPwdValue,
									m_logFilepath,
									m_helperFolder
								);
							}
							tempHolder.Close();
						}
						break;
				}
			}
			catch(Exception ex)
			{
				LogException(ex, dataExchange.sFile);
				ret = ((RC)RCe.UnexpectedError);
			}
			LogMethodExit();
			return ret;
		}

		/// <summary>
		/// Merges several input files into one new PDF. Each file is opened with the given
		/// passwords, its adopted page range is imported at the end of the merged document, and the
		/// selected page count is recorded on the file entry. The merged document is saved with the
		/// PDF save settings. A file that fails to load aborts the merge. Non-PDF save settings
		/// return UnsupportedSaveSettings.
		/// </summary>
		override public RC CombineFilesList(ref TP.Combine_DataExchange dataExchange, TP.CLoadingSettings ls)
		{
			LogMethodEntry();

			RC ret = RC.GenericError;

			loadingSettings = ls;
			m_MacrosWrapper = dataExchange.mw;
			SetLicense();
			m_cbData = new TP.CDataCallback();

			//not important
			int weightCount = dataExchange.saFilesList.Count();
			//each part will have the same weight
			decimal weight = 1.0m / weightCount;
			// Each progress grain gets weight 1 / file count. For example, 4 files give 0.25 each.
			for(int i = 0; i <= weightCount; i++)
			{
				m_cbData.grains.Add(new TP.CDataCallback.CGrain() { pid = TP.EProcID.CombineList, duration = weight });
			}

			if(!StartGrainCallback(m_Callback, m_cbData, dataExchange.saFilesList.Count()))
			{
				ret = RC.Cancel;
				LogMethodExit();
				return ret;
			}

			if(dataExchange.SaveSettings is TP.CPDFSaveSettings settings)
			{
				try
				{
					using(Aspose.Pdf.Document pdfDocument = new())
					{
						// Progress advances by about one percent of the file count per file, at
						// least 1. Example: 250 files give Math.Round(2.5), which rounds to even,
						// so the step is 2.
						int nProgressPagesIncrement = (int)Math.Round(Math.Max(1, dataExchange.saFilesList.Count() / 100.0));
						for(int nFileIndex = 0; nFileIndex < dataExchange.saFilesList.Count(); nFileIndex++)
						{
							// The path is trimmed of surrounding quote characters before loading.
							// A null entry or a null path gives null here.
							string sSrcFilePath = (dataExchange.saFilesList[nFileIndex]?.filepath)?.Trim("\"", true);
							if(!StartPageCallback(m_Callback, m_cbData, nProgressPagesIncrement))
							{
								LogMethodExit();
								return RC.Cancel;
							}

							CAsposePDFDOCHolder fileDocHolder = null;
							// The password is cleared per file, so the value passed to the final
							// save belongs to the last file opened.
							m_sSrcPwdValue = null;
							RC rc2 = AsposePDFFileLoaders.OpenEncriptedPDF(
								sSrcFilePath,
								loadingSettings,
								dataExchange.saPassword,
								ref fileDocHolder,
								dataExchange.mw,
								ref m_sSrcPwdValue,
								m_logFilepath,
								m_helperFolder
							);

							if(rc2 != RC.Ok)
							{
								ErrorLog("Unable to load file: " + sSrcFilePath);
								LogMethodExit();
								return rc2;
							}

							// An adopted range that comes out empty for this file skips importing,
							// but the file is still closed.
							string sPageRange = Common.GetAdoptedPageRange(settings.sPageRange, fileDocHolder.m_PdfDoc.Pages.Count, 1, (bool)loadingSettings?.GetValue("SkipRepeatedPages"));
							if(!CommonStringExtensions.IsNullOrEmpty(sPageRange))
							{
								try
								{
									// New pages go after those already merged, so the files appear
									// in list order.
									int insertAt = pdfDocument.Pages.Count + 1;
									PathGeneratorInfo PGI = new PathGeneratorInfo(
										settings.nOverwriteExistingFile,
										sSrcFilePath,
										"",
										0,
										settings.sOutFolder,
										0
									);

									// Each file gets a macros wrapper clone whose source path is
									// that file, for bookmark title templates.
									MacrosWrapper macrosWrapper = dataExchange.mw.Clone();
									macrosWrapper.srcFilepath = sSrcFilePath;
									ret = AsposeCommon.ImportPages(
										fileDocHolder.m_PdfDoc,
										pdfDocument,
										sPageRange,
										insertAt,
										settings.bKeepBookmarks,
										settings.sNewFileBookmarksTitleTemplate,
										macrosWrapper,
										PGI,
										m_logFilepath
									);
									if(ret != RC.Ok)
									{
										LogMethodExit();
										return ret;
									}
									// The page count stored on the file entry comes from the
									// range, order and selection of the save settings applied to
									// this file.
									var spesificPages = Common.GetPagesListFromRanges(
										fileDocHolder.m_PdfDoc.Pages.Count,
										settings.sPageRange,
										settings.bReverseOrder,
										settings.nPageRangeSelection,
										1,
										(bool)loadingSettings?.GetValue("SkipRepeatedPages"),
										false,
										TP.EBookletBinding.Left,
										Duplex.Simplex,
										0);
									dataExchange.saFilesList[nFileIndex].pages = spesificPages.Count();
								}
								catch(Exception exc)
								{
									LogException(exc, sSrcFilePath);
									LogMethodExit();
									return (RC)RCe.UnexpectedError;
								}
							}
							fileDocHolder.Close();
						}
						string sTargetFileExt = Common.GetFileExt(dataExchange.SaveSettings);
						PathGeneratorInfo pgi = new PathGeneratorInfo(settings.nOverwriteExistingFile, dataExchange.sFile, sTargetFileExt, 0, settings.sOutFolder, 0);
						// The merged document is saved under a name generated from the request's
						// file, with the password of the last loaded input.
						return AsposePDFSavers.DoSavePDF(new CAsposePDFDOCHolder(pdfDocument, null, m_logFilepath), pgi, dataExchange.mw, settings, dataExchange.saOutFilesList, m_sSrcPwdValue, m_logFilepath, m_helperFolder);
					}
				}
				catch(Exception ex)
				{
					LogException(ex);
					LogMethodExit();
					return (RC)RCe.UnexpectedError;
				}
			}

			LogMethodExit();
			return (RC)RCe.UnsupportedSaveSettings;
		}

		override public RC GetFileMetadata(TP.GetInfo_DataExchange dataExchange, TP.CLoadingSettings ls)
		{
			LogMethodEntry();

			loadingSettings = ls;
			// Information requests all go through ProcessFile, which opens the file with one
			// progress grain and hands it to the matching Aspose helper.
			return ProcessFile(dataExchange,
				delegate (CAsposePDFDOCHolder a, TP.CDataExchange b) { return AsposePDFMetadata.GetFileMetadataInternal(a, (TP.GetInfo_DataExchange)b); }
				);
		}

		override public RC GetEmbeddedFilesList(ref TP.GetInfo_DataExchange dataExchange, TP.CLoadingSettings ls)
		{
			LogMethodEntry();

			loadingSettings = ls;
			return ProcessFile(dataExchange,
				delegate (CAsposePDFDOCHolder a, TP.CDataExchange b) { return AsposePDFAttachments.GetEmbeddedFilesListInternal(a, (TP.GetInfo_DataExchange)b); }
				);
		}

		override public RC GetBookmarkList(ref TP.GetInfo_DataExchange dataExchange, TP.CLoadingSettings ls)
		{
			LogMethodEntry();

			loadingSettings = ls;
			return ProcessFile(dataExchange,
				delegate (CAsposePDFDOCHolder a, TP.CDataExchange b) { return AsposePDFBookmarks.GetBookmarkListInternal(a, (TP.GetInfo_DataExchange)b); }
			);
		}

		override public RC CalculateTotalPagesQuantity(ref TP.GetInfo_DataExchange dataExchange, TP.CLoadingSettings ls)
		{
			LogMethodEntry();

			loadingSettings = ls;
			return ProcessFile(dataExchange,
				delegate (CAsposePDFDOCHolder a, TP.CDataExchange b) { return AsposePDFGetFileInfo.CalculateTotalPagesQuantityInternal(a, (TP.GetInfo_DataExchange)b, ls); }
			);
		}

		override public RC GetPageSizes(ref TP.GetInfo_DataExchange dataExchange, TP.CLoadingSettings ls)
		{
			LogMethodEntry();

			loadingSettings = ls;
			return ProcessFile(dataExchange,
				delegate (CAsposePDFDOCHolder a, TP.CDataExchange b) { return AsposePDFGetFileInfo.GetPageSizesInternal(a, (TP.GetInfo_DataExchange)b, ls); }
			);
		}

		override public RC CalculateColorPagesQuantity(ref TP.GetInfo_DataExchange dataExchange, TP.CLoadingSettings ls)
		{
			LogMethodEntry();

			loadingSettings = ls;
			return ProcessFile(dataExchange,
				delegate (CAsposePDFDOCHolder a, TP.CDataExchange b) { return AsposePDFGetFileInfo.CalculateColorPagesQuantityInternal(a, (TP.GetInfo_DataExchange)b, ls); }
			);
		}

		override public RC GetNotEmptyPages(TP.GetInfo_DataExchange dataExchange, TP.CLoadingSettings ls)
		{
			LogMethodEntry();

			loadingSettings = ls;
			return ProcessFile(dataExchange,
				delegate (CAsposePDFDOCHolder a, TP.CDataExchange b) { return AsposePDFGetFileInfo.GetNotEmptyPagesInternal(a, (TP.GetInfo_DataExchange)b, ls); }
			);
		}

		override public RC GetBarcodes(TP.GetInfo_DataExchange dataExchange, TP.CLoadingSettings ls)
		{
			LogMethodEntry();

			loadingSettings = ls;
			return ProcessFile(dataExchange,
				delegate (CAsposePDFDOCHolder a, TP.CDataExchange b) { return AsposePDFGetFileInfo.GetBarcodesInternal(a, (TP.GetInfo_DataExchange)b, ls); }
			);
		}

		//https://docs.aspose.com/pdf/net/extract-embedded-files-from-a-pdf-file/
		override public RC ExtractEmbeddedFiles(ref TP.Extract_DataExchange dataExchange, TP.CLoadingSettings ls)
		{
			// Extraction also goes through ProcessFile, which for extract exchanges registers a
			// single progress grain.
			LogMethodEntry();
			loadingSettings = ls;
			return ProcessFile(dataExchange,
				delegate (CAsposePDFDOCHolder a, TP.CDataExchange b) { return AsposePDFAttachments.ExtractEmbeddedFilesInternal(a, (TP.Extract_DataExchange)b, ls); }
			);
		}

		/// <summary>
		/// Signs the opened document into a new PDF. The output path comes from the PDF save
		/// settings. The pages to sign, time-stamp server address, basic-auth credentials and the
		/// source password go to DoSignPDF. Non-PDF save settings return UnsupportedSaveSettings,
		/// and exceptions return UnexpectedError.
		/// </summary>
		private RC SignFileInternal(
			CAsposePDFDOCHolder myDoc,
			TP.Sign_DataExchange dataExchange)
		{
			LogMethodEntry();
			string sTargetFileExt = Common.GetFileExt(dataExchange.SaveSettings);
			if(null == sTargetFileExt)
			{
				return ((RC)RCe.UnsupportedFileFormat);
			}
			try
			{
				if(dataExchange.SaveSettings is TP.CPDFSaveSettings settings)
				{
					PathGeneratorInfo pgi = new PathGeneratorInfo(settings.nOverwriteExistingFile, dataExchange.sFile, sTargetFileExt, 0, settings.sOutFolder, 0);

					return AsposePDFSavers.DoSignPDF(
					myDoc,
						pgi,
						dataExchange.mw,
						settings,
						dataExchange.saOutFilesList,
						m_sSrcPwdValue,
						m_logFilepath,
						m_helperFolder,
						dataExchange.lstPagesToSign,
						dataExchange.sTimeStampServerUrl,
						dataExchange.sBasicAuthCredentials,
						dataExchange,
						loadingSettings
					);
				}
				else
				{
					LogMethodExit();
					return ((RC)RCe.UnsupportedSaveSettings);
				}
			}
			catch(Exception ex)
			{
				LogException(ex, dataExchange.sFile);
				return (RC)RCe.UnexpectedError;
			}
		}

		public override RC SignFile(
			ref TP.Sign_DataExchange dataExchange,
			TP.CLoadingSettings ls)
		{
			// Stores settings and macros, then signs through ProcessFile, which opens the file
			// with one progress grain.
			loadingSettings = ls;
			m_MacrosWrapper = dataExchange.mw;
			return ProcessFile(dataExchange,
				delegate (CAsposePDFDOCHolder a, TP.CDataExchange b)
				{
					return SignFileInternal(a, (TP.Sign_DataExchange)b);
				}
			);
		}

		public override RC FillHelperInfo(Utils.AppsInfo appInfo, TP.CHelperInfo dataExchange, TP.CLoadingSettings ls)
		{
			// Reports what this helper supports for a procedure. Every procedure listed here gets
			// the same source types, PDF/JPEG/PNG/TIFF as output types and eight information
			// modes. Embedded file extraction accepts only PDF sources and leaves the other lists
			// untouched. Any other procedure returns NotImplemented.
			switch(dataExchange.procedureID)
			{
				case TP.EProcID.GetDocInfo:
				case TP.EProcID.ConvertFile:
				case TP.EProcID.Print:
				case TP.EProcID.SignFile:
				case TP.EProcID.PageAutoRotate:
				case TP.EProcID.AddTextWatermark:
				case TP.EProcID.AddImageWatermark:
				case TP.EProcID.PageResize:
				case TP.EProcID.PageRotate:
				case TP.EProcID.PageGrayscale:
				case TP.EProcID.PagePainter:
				case TP.EProcID.PageAutoCrop:
				case TP.EProcID.AddBarcode:
				case TP.EProcID.PageCropMargins:
				case TP.EProcID.PageCanvasRectangle:
				case TP.EProcID.InsertBlankPages:
				case TP.EProcID.PageRasterize:
				case TP.EProcID.InsertPageFromFile:
				case TP.EProcID.PageBlackAndWhite:
				case TP.EProcID.PrintAsImage:
				case TP.EProcID.PrintDuplex:
				case TP.EProcID.PrintSelectSrcTray:
				case TP.EProcID.PrintSelectSrcTrayByPaperSize:
				case TP.EProcID.PrintInGrayscale:
				case TP.EProcID.PrintAsCollage:
				case TP.EProcID.PrintPaperSizeID:
				case TP.EProcID.PrintOnSeveralSrcTrays:
				case TP.EProcID.PrintZoomLevel:
				case TP.EProcID.PrintInColor:
				case TP.EProcID.PrintDifferentPagesInDifferentColorMode:
				case TP.EProcID.CanPrintWatermark:
				case TP.EProcID.PrintToFile:
					dataExchange.srcFilesList = new List<TP.EFileType>(24) {
						TP.EFileType.Pdf,
						TP.EFileType.Html,
						TP.EFileType.Xps,
						TP.EFileType.OXps,
						TP.EFileType.Epub,
						TP.EFileType.Md,
						TP.EFileType.DjVu,
						TP.EFileType.Ofd,
						TP.EFileType.Md,
						TP.EFileType.Mht,
						TP.EFileType.Ofd,
						TP.EFileType.Pcl,
						TP.EFileType.Ps,
						TP.EFileType.Rtf,
						TP.EFileType.Svg,
						TP.EFileType.Text,
						TP.EFileType.Xml,
						TP.EFileType.Cdr,
						TP.EFileType.Cgm,
						TP.EFileType.Bmp,
						TP.EFileType.Jpeg,
						TP.EFileType.Gif,
						TP.EFileType.Tiff,
						TP.EFileType.Png
					};
					dataExchange.dstFilesList = new List<TP.EFileType>(4) {
						TP.EFileType.Pdf,
						TP.EFileType.Jpeg,
						TP.EFileType.Png,
						TP.EFileType.Tiff,
					};
					dataExchange.getInfoMode = new List<TP.EGetInfoMode>(8) {
						TP.EGetInfoMode.GetFileMetadata,
						TP.EGetInfoMode.GetPages,
						TP.EGetInfoMode.GetColorPages,
						TP.EGetInfoMode.GetPageSizes,
						TP.EGetInfoMode.GetBookmarkList,
						TP.EGetInfoMode.GetEmbeddedFilesList,
						TP.EGetInfoMode.GetNotEmptyPages,
						TP.EGetInfoMode.GetBarcodes
					};
					return RC.Ok;
				case TP.EProcID.ExtractEmbeddedFiles:
					dataExchange.srcFilesList = new List<TP.EFileType>(1) {
						TP.EFileType.Pdf
					};
					return RC.Ok;
				default:
					return (RC)RCe.NotImplemented;
			}
		}
	}
}

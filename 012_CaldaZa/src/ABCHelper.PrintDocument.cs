using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using static CaldaZa.ITaskProc;
using WebSupergoo.ABCpdf10;

namespace CaldaZa
{
	/// <summary>Printing using ABCPdf library.</summary>
	partial class ABCHelper : CPrintingBase
	{
		/// <summary>Converts a string with arbitrary amount of lines to a substring of the first line terminated by
		/// the first CR or LF character.</summary>
		/// <param name="str">Input string. Null is also acceptable.</param>
		/// <returns>The substring of str from the first character to the first CR or LF, or null for an empty input.</returns>
		private string StrToSingleLine(string str)
		{
			// Null is returned for both null and empty input, so callers treat both as "nothing to
			// draw".
			if (string.IsNullOrEmpty(str)) return null;
			int nTermPos = str.IndexOfAny(new char[] { '\r', '\n' });
			return (nTermPos < 0) ? str : str.Substring(0, nTermPos);
		}

		/// <summary>Converts the abcDoc document to collage.</summary>
		/// <param name="abcDoc">Doc instance.</param>
		/// <param name="dataExchange">Source and result parameters.</param>
		/// <returns>S_OK on success or when no collage is needed; E_FAIL, S_FALSE or AP_E_REQUEST_CANCELLED otherwise.</returns>
		private Utils.RC ABCDocumentToCollage(ref Doc abcDoc, Print_DataExchange dataExchange)
		{
			LogMethodEntry();
			// A grid of one cell or fewer means one source page per sheet, so the document is left
			// as it is. A zero or negative count on either axis also lands here.
			if (dataExchange.PrintSettings.PagesCollage.nHorPagesOnTheSheet * dataExchange.PrintSettings.PagesCollage.nVerPagesOnTheSheet <= 1)
			{
				return Utils.RC.S_OK;	// we don't need collage document
			}
			decimal nPageWidthPDFPoints = 0, nPageHeightPDFPoints = 0;
			decimal nTargetCellWidthPDFPoints = 0, nTargetCellHeightPDFPoints = 0;
			decimal nHorMarginPDFPoints = 0, nVertMarginPDFPoints = 0;
			if (!Common.GetCollageGeometryInPDFPoints(dataExchange.PrintSettings, ref nPageWidthPDFPoints, ref nPageHeightPDFPoints, ref nTargetCellWidthPDFPoints,
				ref nTargetCellHeightPDFPoints, ref nHorMarginPDFPoints, ref nVertMarginPDFPoints, m_PrintersAbilities))
			{
				return Utils.RC.E_FAIL;
			}
			int nSrcPagesCounter = 0;
			int nTotalSrcPageNum = m_PRNpagesList.Count;
			// An empty page list yields S_FALSE before any callback is started.
			if (nTotalSrcPageNum < 1)
			{
				return Utils.RC.S_FALSE;
			}
			if (!CHelperCallbackBase.StartGrainCallback(m_Callback, m_cbData, nTotalSrcPageNum))
			{
				return Utils.RC.AP_E_REQUEST_CANCELLED;
			}
			bool drawAnnotations = (bool)loadingSettings.GetValue("PDF.DrawAnnotations");
			Color frameRectClr = dataExchange.PrintSettings.PagesCollage.sbFrameRectBrush.Color;
			int nOutputPageCounter = 1;
			var outABCpdfDoc = new Doc();
			XRect rectPageDst = outABCpdfDoc.MediaBox;
			// rectPageDst refers to the output document's MediaBox, so this sets the sheet size
			// for every page added below. The sizes are cut to whole points.
			rectPageDst.String = "0, 0, " + ((int)nPageWidthPDFPoints).ToString() + ", " + ((int)nPageHeightPDFPoints).ToString();
			outABCpdfDoc.Rect.String = outABCpdfDoc.MediaBox.String;
			// This shrinks Rect to the size of one grid cell. Only that size is used, to fit the
			// watermark font at the call below. For each placed page, Rect is moved and resized
			// again in the loop.
			outABCpdfDoc.Rect.Magnify(1.0 / (double)dataExchange.PrintSettings.PagesCollage.nHorPagesOnTheSheet, 1.0 / (double)dataExchange.PrintSettings.PagesCollage.nVerPagesOnTheSheet);
			// prepare for watermarks
			CTextOnPageWatermark wmCollage = null;
			Color wmCollageColor = new Color();
			System.Drawing.Font wmCollgageFont = null;
			if (dataExchange.PrintSettings.PagesCollage.printInWatermarks != null
					&& dataExchange.PrintSettings.PagesCollage.printInWatermarks.Count > 0)
			{
				wmCollage = (CTextOnPageWatermark)dataExchange.PrintSettings.PagesCollage.printInWatermarks[0];
				wmCollageColor = (Color)wmCollage.fontColor;
				wmCollgageFont = Common.GetPNFont(wmCollage, new RectangleF((float)outABCpdfDoc.Rect.Left, (float)outABCpdfDoc.Rect.Bottom, (float)outABCpdfDoc.Rect.Width, (float)outABCpdfDoc.Rect.Height));
			}
			if (wmCollgageFont != null)
			{
				outABCpdfDoc.Font = outABCpdfDoc.AddFont(wmCollgageFont.Name);
				outABCpdfDoc.FontSize = (int)Math.Round(wmCollgageFont.Size);
			}
			// process the pages
			bool collage_finished;
			// Each pass fills one output sheet, row by row from the top and left to right. The
			// last sheet can be partly empty, because the loops stop as soon as the source list
			// runs out.
			do
			{
				outABCpdfDoc.Page = outABCpdfDoc.AddPage();
				collage_finished = false;
				for (int nDestRowCounter = 0; nDestRowCounter <= (dataExchange.PrintSettings.PagesCollage.nVerPagesOnTheSheet - 1); nDestRowCounter++)
				{
					bool stop_processing = false;
					for (int nDestColCounter = 0; nDestColCounter <= (dataExchange.PrintSettings.PagesCollage.nHorPagesOnTheSheet - 1); nDestColCounter++)
					{
						if (!CHelperCallbackBase.StartPageCallback(m_Callback, m_cbData, nOutputPageCounter))
						{
							return Utils.RC.AP_E_REQUEST_CANCELLED;
						}
						// m_PRNpagesList holds document page numbers, which start at 1, in print
						// order. The break below keeps nSrcPagesCounter below its Count.
						abcDoc.PageNumber = m_PRNpagesList[nSrcPagesCounter];
						decimal nSrcPageWidth = (decimal)abcDoc.MediaBox.Width;
						decimal nSrcPageHeight = (decimal)abcDoc.MediaBox.Height;
						// The page is fitted into the cell with its aspect ratio kept. For
						// example, a 200 x 300 cell and a 612 x 792 page give min(0.327, 0.379) =
						// 0.327, so the page is drawn at 200 x 259.
						decimal nScaleFactor = Math.Min(
							(decimal)(nTargetCellWidthPDFPoints / nSrcPageWidth)
							,
							(decimal)(nTargetCellHeightPDFPoints / nSrcPageHeight)
							);
						decimal nSrcImageWidthScaled = (decimal)(nSrcPageWidth * nScaleFactor);
						decimal nSrcImageHeightScaled = (decimal)(nSrcPageHeight * nScaleFactor);
						// The spare space is split evenly to centre the page in its cell. In the
						// example above, (300 - 259) / 2 = 20.5 points above and below.
						decimal nImageLeft = (nTargetCellWidthPDFPoints - nSrcImageWidthScaled) / 2;
						decimal nImageBottom = (nTargetCellHeightPDFPoints - nSrcImageHeightScaled) / 2;
						// The PDF origin is bottom-left, but rows are counted from the top. For
						// row 0 with a sheet height of 600, the bottom edge is 600 - (300 - 20.5)
						// = 320.5.
						outABCpdfDoc.Rect.Position((double)(nDestColCounter * nTargetCellWidthPDFPoints + nImageLeft), (double)(nPageHeightPDFPoints - ((nDestRowCounter + 1) * nTargetCellHeightPDFPoints - nImageBottom)));
						outABCpdfDoc.Rect.Resize((double)(nSrcImageWidthScaled), (double)(nSrcImageHeightScaled));
						// Margins are taken from the already placed rectangle, so they shrink the
						// drawn page rather than move the cell.
						outABCpdfDoc.Rect.Inset((double)nHorMarginPDFPoints, (double)nVertMarginPDFPoints);
						outABCpdfDoc.AddImageDoc(abcDoc, abcDoc.PageNumber, null, drawAnnotations);
						if (dataExchange.PrintSettings.PagesCollage.bDrawFrameRect)
						{
							outABCpdfDoc.Color.String = frameRectClr.R.ToString() + "," + frameRectClr.G.ToString() + "," + frameRectClr.B.ToString();
							outABCpdfDoc.FrameRect();
						}
						// Add watermarks
						if (wmCollgageFont != null)
						{
							var pathGenInfo = new PathGeneratorInfo(ExistingFileActions.Overwrite,
								m_sSrcFilePath, m_sOutFileExt, abcDoc.PageNumber, "", abcDoc.PageCount, "", "");
							string sRenderedText = Common.RenderWatermarkString(wmCollage.sTemplate, pathGenInfo, null, dataExchange.mw);
							// Only the first line is drawn. The vertical placement below assumes a
							// single line of height FontSize + 1.
							sRenderedText = StrToSingleLine(sRenderedText);
							if (!string.IsNullOrEmpty(sRenderedText))
							{
								decimal nWmStrWidth = (decimal)outABCpdfDoc.MeasureText(sRenderedText);
								decimal nWmStrHeight = (decimal)(outABCpdfDoc.FontSize + 1);
								switch (wmCollage.nHorPosition)
								{
								case EHAlign.Left: outABCpdfDoc.Pos.X = outABCpdfDoc.Rect.Left; break;
								case EHAlign.Center: outABCpdfDoc.Pos.X = (outABCpdfDoc.Rect.Left + ((outABCpdfDoc.Rect.Width - (double)nWmStrWidth) / 2)); break;
								case EHAlign.Right: outABCpdfDoc.Pos.X = (outABCpdfDoc.Rect.Left + (outABCpdfDoc.Rect.Width - (double)nWmStrWidth)); break;
								}
								switch (wmCollage.nVertPosition)
								{
								case EVAlign.Top: outABCpdfDoc.Pos.Y = outABCpdfDoc.Rect.Top; break;
								// Pos.Y is measured upward from the bottom, so moving down from
								// Top means subtracting.
								case EVAlign.Center: outABCpdfDoc.Pos.Y = (outABCpdfDoc.Rect.Top - ((outABCpdfDoc.Rect.Height - (double)nWmStrHeight) / 2)); break;
								case EVAlign.Bottom: outABCpdfDoc.Pos.Y = (outABCpdfDoc.Rect.Top - (outABCpdfDoc.Rect.Height - (double)nWmStrHeight)); break;
								}
								outABCpdfDoc.Color.String = wmCollageColor.R.ToString() + "," + wmCollageColor.G.ToString() + "," + wmCollageColor.B.ToString();
								outABCpdfDoc.AddText(sRenderedText);
							}
						}
						nSrcPagesCounter++;
						// Check if all pages processed
						if (nSrcPagesCounter >= nTotalSrcPageNum)
						{
							// Both flags are set so that the inner break, the outer break and the
							// do-while all stop together.
							collage_finished = stop_processing = true;
							break;
						}
					}
					if (stop_processing) break;
				}
			} while (!collage_finished);
			// The source document is replaced by the collage. Only the caller's reference changes,
			// through ref.
			abcDoc.Dispose();
			abcDoc = outABCpdfDoc;
			// Range, order and duplicate skipping were already applied when the collage was built.
			// The new list therefore takes every output page, in order, for later steps.
			m_PRNpagesList = Common.GetPagesListFromRanges(abcDoc.PageCount, "all", false, EPageRangeSelection.All, 1, (bool)loadingSettings.GetValue("SkipRepeatedPages"), false, EBookletBinding.Left, Duplex.Simplex);
			return Utils.RC.S_OK;
		}

		/// <summary>Resizes one page according to the specified action.</summary>
		/// <param name="abcDoc">Input document.</param>
		/// <param name="nPage">Page number (as in document, i.e. 1-based) to process.</param>
		/// <param name="action">Resize instructions.</param>
		/// <param name="cbData">Callback data.</param>
		/// <returns>S_OK, or E_INVALIDARG if the document or the action is missing.</returns>
		private Utils.RC DoPageResize(ref Doc abcDoc, int nPage, CPageResize action, CDataCallback cbData)
		{
			if (abcDoc == null || action == null) return Utils.RC.E_INVALIDARG;
			abcDoc.PageNumber = nPage;
			decimal nSrcPageWidth = (decimal)abcDoc.MediaBox.Width;
			decimal nSrcPageHeight = (decimal)abcDoc.MediaBox.Height;
			int nSrcPageRotateAngleDeg = abcDoc.GetInfoInt(abcDoc.Page, "/Rotate");
			decimal nScaledImageWidth = 0, nScaledImageHeight = 0;
			decimal nScaledPageWidth = 0, nScaledPageHeight = 0;
			// eNoEffect means no resize is needed, which counts as success and leaves the page
			// untouched.
			if (Utils.RC.eNoEffect == Common.GetScaledPageSize(action, nSrcPageWidth, nSrcPageHeight, nSrcPageRotateAngleDeg,
				ref nScaledPageWidth, ref nScaledPageHeight, ref nScaledImageWidth, ref nScaledImageHeight))
			{
				return Utils.RC.S_OK;
			}
			// Copy the page to temporary source. We can't just to change the page size at the destination document,
			// because template will not applied if we once clear the existing page.
			using (Doc abcPageToWork = new Doc())
			{
				// The temporary document keeps the source size, so the copied page is drawn 1:1
				// before it is scaled into the destination.
				abcPageToWork.MediaBox.String = "0, 0, " + ((int)nSrcPageWidth).ToString() + ", " + ((int)nSrcPageHeight).ToString();
				abcPageToWork.Rect.Resize((double)nSrcPageWidth, (double)nSrcPageHeight);
				abcPageToWork.Page = abcPageToWork.AddPage();
				abcPageToWork.AddImageDoc(abcDoc, abcDoc.PageNumber, null, true);
				// The /Rotate value is set again on the copy, so the page keeps the same
				// orientation as in the source.
				abcPageToWork.SetInfo(abcPageToWork.Page, "/Rotate", nSrcPageRotateAngleDeg);
				// Change the destination page size and alignment
				abcDoc.Delete(abcDoc.Page);
				abcDoc.MediaBox.String = "0, 0, " + ((int)nScaledPageWidth).ToString() + ", " + ((int)nScaledPageHeight).ToString();
				abcDoc.Page = abcDoc.AddPage(nPage);
				// The image is centred on the new page by splitting the page-to-image difference
				// evenly on each side.
				abcDoc.Rect.Position((double)((nScaledPageWidth - nScaledImageWidth) / 2), (double)((nScaledPageHeight - nScaledImageHeight) / 2));
				abcDoc.Rect.Resize((double)nScaledImageWidth, (double)nScaledImageHeight);
				abcDoc.AddImageDoc(abcPageToWork, abcPageToWork.PageNumber, null, true);
				abcDoc.SetInfo(abcDoc.Page, "/Rotate", nSrcPageRotateAngleDeg);
			}
			return Utils.RC.S_OK;
		}

		/// <summary>Prints the file using ABCpdf library.</summary>
		/// <param name="abcDoc">Opened PDF, Xps or EPub document to print.</param>
		/// <param name="dataExchange">Input data and intermediate storage.</param>
		/// <returns>S_OK if pages were printed; otherwise the error code of the failed step.</returns>
		private Utils.RC PrintFileInternal_PD(Doc abcDoc, Print_DataExchange dataExchange)
		{
			LogMethodEntry();
			Utils.RC RetCode = Utils.RC.E_UNDEFINED;
			try
			{
				Duplex DuplexMode = m_PrintersAbilities.GetDuplex(dataExchange.PrintSettings.sPrinterName, dataExchange.PrintSettings.nDuplexMode);
				m_PRNpagesList = Common.GetPagesListFromRanges(
					abcDoc.PageCount, dataExchange.PrintSettings.sPageRange, dataExchange.PrintSettings.nReverseOrder != 0,
					dataExchange.PrintSettings.nPageRangeSelection, 1, (bool)loadingSettings.GetValue("SkipRepeatedPages"),
					dataExchange.PrintSettings.bBookletMode, dataExchange.PrintSettings.bookletBinding, DuplexMode
					);
				// An empty selection stops here, before any collage or printer work.
				if (m_PRNpagesList == null || !m_PRNpagesList.Any()) return Utils.RC.APE_BAD_PAGE_RANGE;
				m_PrintSettings = dataExchange.PrintSettings;
				m_PRN_minColorPixelsQtyPercentThreshold = dataExchange.PrintSettings.minColorPixelsQtyPercentThreshold;
				m_PRN_minColorChannelsDifferencePercentThreshold = dataExchange.PrintSettings.minColorChannelsDifferencePercentThreshold;
				// Convert document to collage
				RetCode = ABCDocumentToCollage(ref abcDoc, dataExchange);
				if (RetCode != Utils.RC.S_OK) return RetCode;
				// The collage is saved and handed to the PDFium helper. The document is disposed
				// first, so nothing below may use abcDoc on this path.
				if ((bool)loadingSettings.GetValue("ABCPDF.PrintUsingPatagames"))
				{
					// Save new collage to temporary file
					string sFullNewTempPath = FileTools.CombinePath(m_helperFolder, FileTools.GetFileName(dataExchange.sFile) + ".pdf");
					// A unique name in the helper folder keeps existing files there from being
					// overwritten.
					string sAvailFreeFileName = FileTools.CreateUnicueFileName(ref sFullNewTempPath, false, 218);
					abcDoc.Save(sAvailFreeFileName);
					abcDoc.Dispose();
					abcDoc = null;
					// Try to restore PDFium helper
					var pdfiumhelper = m_cdiHelper?.GetHelper(EHelperID.PatagamesPdfium) as PDFiumHelper;
					if (pdfiumhelper == null)
					{
						return Utils.RC.PE_NO_PDF_LIBRARY;
					}
					// Reprocess this task using PDFium library
					string sOldFileName = dataExchange.sFile;
					int nHorPagesOnTheSheet = dataExchange.PrintSettings.PagesCollage.nHorPagesOnTheSheet;
					dataExchange.sFile = sAvailFreeFileName;
					// Setting the horizontal count to 0 makes the cell product 0, so the second
					// engine does not build a collage from an already collaged file. The caller's
					// values are restored afterwards.
					dataExchange.PrintSettings.PagesCollage.nHorPagesOnTheSheet = 0;
					Utils.RC result = pdfiumhelper.PrintFile(ref dataExchange, loadingSettings);
					dataExchange.sFile = sOldFileName;
					dataExchange.PrintSettings.PagesCollage.nHorPagesOnTheSheet = nHorPagesOnTheSheet;
					return result;
				}
				// Otherwise, print the file ABCpdf way
				m_PRN_nActualPagesListPos = 0;
				m_PRN_nProcessedPagesCounter = 0;
				dataExchange.nPrintedPages = 0;
				// Page 0 addresses the document itself. The EMF output is set up for the target
				// printer.
				abcDoc.SetInfo(0, "EmfDeviceName", dataExchange.PrintSettings.sPrinterName);
				m_PRN_abcDoc = abcDoc;
				m_PRN_nTotalPageNum = m_PRN_abcDoc.PageCount;
				FillCustomTrayIDForPages(m_PRN_nTotalPageNum, (bool)loadingSettings.GetValue("SkipRepeatedPages"));
				FillCustomColorModeForPages(m_PRN_nTotalPageNum, (bool)loadingSettings.GetValue("SkipRepeatedPages"));
				FillCustomAlignForPages(m_PRN_nTotalPageNum, (bool)loadingSettings.GetValue("SkipRepeatedPages"));
				if (!CHelperCallbackBase.StartGrainCallback(m_Callback, m_cbData, m_PRNpagesList.Count))
				{
					return Utils.RC.AP_E_REQUEST_CANCELLED;
				}
				var queryPageSettingsDelegate = new QueryPageSettingsEventHandler(this.QueryPageSettings);
				var printPageDelegate = new PrintPageEventHandler(this.PrintPage);
				string sPrnJobName = Common.GetPrintJobName(dataExchange, null, 0);
				RetCode = m_PrintersAbilities.Print(dataExchange.PrintSettings, sPrnJobName, queryPageSettingsDelegate, printPageDelegate);
				if (RetCode != Utils.RC.S_OK) return RetCode;
				// If the print call succeeds but no page was processed, RetCode keeps E_UNDEFINED.
				if (m_PRN_nProcessedPagesCounter > 0)	// some pages were processed
				{
					dataExchange.nPrintedPages = m_PRN_nProcessedPagesCounter;
					RetCode = Utils.RC.S_OK;
				}
			}
			catch (Exception exc)
			{
				LogException(exc);
				RetCode = Utils.RC.PE_EXCEPTION;
			}
			return RetCode;
		}

		/// <summary>Checks if the printer supports page size settings, and sets appropriate page size
		/// for it before the printing document is created.</summary>
		/// <param name="prnTicket">Current settings of the print ticket.</param>
		/// <param name="prnCap">Current print capabilities.</param>
		/// <param name="pq">Print queue name.</param>
		/// <remarks>This functions has to be called from QueryPageSettings event.</remarks>
		public void SetPageSource(ref System.Printing.PrintTicket prnTicket, ref System.Printing.PrintCapabilities prnCap, System.Printing.PrintQueue pq)
		{
			if (prnTicket == null || prnCap == null || pq == null) return;
			// The page shown is decided by m_PRN_nActualPagesListPos. That position must already
			// point to the page about to print when the event fires.
			m_PRN_nActualPageNum = m_PRNpagesList[m_PRN_nActualPagesListPos];
			XRect xrDocInMm;
			dynamic abcDoc = m_PRN_abcDoc;
			// Set page number
			abcDoc.PageNumber = m_PRN_nActualPageNum;
			// Get page size
			xrDocInMm = new XRect(abcDoc.CropBox.ToString());
			abcDoc.Rect.SetRect(xrDocInMm);
			// CropBox is set to the same rectangle read from it, so the rendered area and Rect
			// match exactly.
			abcDoc.CropBox.SetRect(xrDocInMm);	// needed to avoid cutting off parts of the page
			m_fSrcPageWidth = (Common.PDF2Points((decimal)xrDocInMm.Width));
			m_fSrcPageHeight = (Common.PDF2Points((decimal)xrDocInMm.Height));
			//
			int nPaperSizeID = m_PrintSettings.nPaperSizeID;
			// For the source-document size, the tray is set to AutoSelect, so the printer picks
			// the bin that holds the matching paper.
			if (nPaperSizeID == (int)EPaperSizeId.PaperSize_BySourceDocument)
			{
				var outpageMediaSize = m_PrintersAbilities.FindPageMediaSize(m_PrintSettings.sPrinterName, new SizeF((float)m_fSrcPageWidth, (float)m_fSrcPageHeight));
				if (outpageMediaSize != null)
				{
					try
					{
						prnTicket.InputBin = System.Printing.InputBin.AutoSelect;
						prnTicket.PageMediaSize = outpageMediaSize;
						// Capabilities are queried again, so later steps see values valid for the
						// new media size. A failure is only logged, and the ticket may keep part
						// of the change.
						prnCap = pq.GetPrintCapabilities(prnTicket);
					}
					catch (Exception exc)
					{
						LogException(exc);
					}
				}
			}
			else if (nPaperSizeID != (int)EPaperSizeId.PaperSize_NoPageSpecialHandling)
			{
				// In other cases we set the request page size to the printer, because the professional
				// applications are good at scaling the source, and in this was the result will be better
				// scaled in most cases.
				var pagePrnSize = m_PrintersAbilities.GetPageSize(m_PrintSettings.sPrinterName, (EPaperSizeId)m_PrintSettings.nPaperSizeID);
				// If the printer has no entry for this paper ID, the ticket is left as it is.
				if (pagePrnSize == null) return;
				var outpageMediaSize = m_PrintersAbilities.FindPageMediaSize(m_PrintSettings.sPrinterName, new SizeF((float)pagePrnSize.Width, (float)pagePrnSize.Height));
				if (outpageMediaSize != null)
				{
					prnTicket.PageMediaSize = outpageMediaSize;
					prnCap = pq.GetPrintCapabilities(prnTicket);
				}
			}
		}
	}
}

/*
 * Shared base for print helpers: static routines draw cut marks and per-page text, image and
 * barcode watermarks on a System.Drawing surface, and instance members turn page-range settings
 * into per-page tray, colour and alignment overrides and set up PageSettings for each page. Text
 * watermarks are rendered to a bitmap first and then go through the same placement routine as
 * image and barcode watermarks. The FillCustom* methods must run before InitPageSettings and
 * GetPaperAlign, because both only read the dictionaries those methods fill. InitPageSettings
 * reads the source page size and m_PrintSettings and writes the printer page size and hard
 * margins, which GetPagePrintingGeometry later reads through its CPrintingBase argument.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Printing;

using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;

using System.Windows.Xps;

using static CaldaZa.ITaskProc;
using GPInterfaceNET;
using Utils;

using Rectangle = System.Drawing.Rectangle;
using DrawGraphics = System.Drawing.Graphics;

namespace CaldaZa
{
	/// <summary>
	/// Abstract helper base holding the page geometry, print settings and per-page override state
	/// shared by concrete printing helpers.
	/// </summary>
	public abstract class CPrintingBase: CHelperCallbackBase
	{
	    public string      m_sSrcFilePath = "";
	    public string      m_sOutFileExt = "";

	    public CPrintSettings      m_PrintSettings;

	    public List< int >       m_PRNpagesList;

	    public int                  m_PRN_nActualPagesListPos;
	    public int                  m_PRN_nActualPageNum;
	    public int                  m_PRN_nTotalPageNum;

	    /// <summary>
	    /// Source page size. InitPageSettings uses it to choose the paper size and orientation, and
	    /// GetPagePrintingGeometry passes it to the metrics calculation.
	    /// </summary>
	    public decimal m_fSrcPageWidth;
	    public decimal m_fSrcPageHeight;

	    /// <summary>
	    /// Printer page size as it lies in the chosen orientation. It is set by InitPageSettings,
	    /// with width and height swapped from the stored paper size when landscape is on.
	    /// </summary>
	    public decimal m_fPrnPageWidth;
	    public decimal m_fPrnPageHeight;

	    /// <summary>
	    /// Hard margins for each side. Left and top come straight from the printer storage; right
	    /// and bottom are what remains of the page after the printable area and the opposite margin
	    /// are taken off.
	    /// </summary>
	    public decimal m_fHardMarginXLeft;
	    public decimal m_fHardMarginXRight;

	    public decimal m_fHardMarginYTop;
	    public decimal m_fHardMarginYBottom;

	    public int m_PRN_nProcessedPagesCounter;


	    public decimal m_PRN_minColorPixelsQtyPercentThreshold;
	    public decimal m_PRN_minColorChannelsDifferencePercentThreshold;

		/// <summary>
		/// Printer capability lookup used for paper sizes, sources, orientation and page metrics;
		/// InitHelperBase assigns it.
		/// </summary>
		public CPrintersAbilities m_PrintersAbilities;

		/// <summary>
		/// Passes everything to the base and also keeps the capabilities object here, since the
		/// paper, orientation and storage lookups below read m_PrintersAbilities.
		/// </summary>
		public override void InitHelperBase(string helperName, string helperFolder, CGlobalSettings gs, CPrintersAbilities pa)
		{
			base.InitHelperBase(helperName, helperFolder, gs, pa);
			m_PrintersAbilities = pa;
		}

		#region Common Printihg Methods
	    /// <summary>
	    /// Draws eight 21-unit lines, two beside each edge of outRect, each starting 9 units
	    /// outside that edge and inset by nOffset from the corners along the edge. For example,
	    /// with X=100 and nOffset=5, the left marks run from x=70 to x=91 at heights Y+5 and
	    /// Y+Height-5.
	    /// </summary>
	    public static void DrawCutMarks(DrawGraphics g, Pen p, RectangleF outRect, int nOffset)
        {
            g.DrawLine(p, (float)(outRect.X - 9.0 - 21.0), (float)(outRect.Y + nOffset), (float)(outRect.X - 9.0), (float)(outRect.Y + nOffset));
            g.DrawLine(p, (float)(outRect.X - 9.0 - 21.0), (float)(outRect.Y + outRect.Height - nOffset), (float)(outRect.X - 9.0), (float)(outRect.Y + outRect.Height - nOffset));
            g.DrawLine(p, (float)(outRect.X + outRect.Width + 9.0 + 21.0), (float)(outRect.Y + nOffset), (float)(outRect.X + outRect.Width + 9.0), (float)(outRect.Y + nOffset));
            g.DrawLine(p, (float)(outRect.X + outRect.Width + 9.0 + 21.0), (float)(outRect.Y + outRect.Height - nOffset), (float)(outRect.X + outRect.Width + 9.0), (float)(outRect.Y + outRect.Height - nOffset));

            g.DrawLine(p, (float)(outRect.X + nOffset), (float)(outRect.Y - 9.0 - 21.0), (float)(outRect.X + nOffset), (float)(outRect.Y - 9.0));
            g.DrawLine(p, (float)(outRect.X + nOffset), (float)(outRect.Y + outRect.Height + 9.0 + 21.0), (float)(outRect.X + nOffset), (float)(outRect.Y + outRect.Height + 9.0));
            g.DrawLine(p, (float)(outRect.X + outRect.Width - nOffset), (float)(outRect.Y - 9.0 - 21.0), (float)(outRect.X + outRect.Width - nOffset), (float)(outRect.Y - 9.0));
            g.DrawLine(p, (float)(outRect.X + outRect.Width - nOffset), (float)(outRect.Y + outRect.Height + 9.0 + 21.0), (float)(outRect.X + outRect.Width - nOffset), (float)(outRect.Y + outRect.Height + 9.0));
        }

	    /// <summary>
	    /// Draws only the watermarks whose foreground flag equals bZOrderForegroundOunly, so
	    /// background and foreground layers each need their own call. A watermark is drawn only
	    /// when nPage falls in its page range, which is resolved against nTotalPages on every call.
	    /// </summary>
	    public static void DrawInPrintWatermarks(DrawGraphics gr, int nPage, int nTotalPages, string sDocName, List< CPerPageWatermark > printInWatermarks, RectangleF outPageRect, MacrosWrapper mw, CPageMargins hardMargins, bool bZOrderForegroundOunly, string sLogFilePath)
	    {
			if (printInWatermarks == null || printInWatermarks.Count < 1) return;

			foreach (CPerPageWatermark piw in printInWatermarks)
			{
			    if (piw.bZOrderForeground == bZOrderForegroundOunly)
			    {
				    List< int > pagesList = Common.GetPagesListFromRanges(nTotalPages, piw.sPageRange, false, piw.nPageRangeSelection, 1, true, false, EBookletBinding.Left, Duplex.Simplex, 0);
				    if (pagesList != null && pagesList.Any() && pagesList.Contains(nPage))
				    {
					    // Each watermark starts from its own copy of the page rectangle, so size
					    // changes made for one watermark do not carry over to the next.
					    RectangleF destinationRectangle = new RectangleF(outPageRect.Location, outPageRect.Size);

					    // The rectangle is widened by the hard margins only when the watermark
					    // asks for it and all four margins are non-zero; if any margin is zero,
					    // the printable rectangle is kept.
					    if (piw.bIgnoreHardMarginsOnPage && hardMargins != null && hardMargins.left != 0 && hardMargins.top != 0 && hardMargins.right != 0 && hardMargins.bottom != 0)
					    {
							destinationRectangle = new RectangleF(new PointF(outPageRect.Left - (float)hardMargins.left, outPageRect.Top - (float)hardMargins.left),
								new SizeF(outPageRect.Width + (float)hardMargins.left + (float)hardMargins.right, outPageRect.Height + (float)hardMargins.top + (float)hardMargins.bottom));
					    }

					    // A positive width replaces only the rectangle width and leaves the height
					    // alone. Percents scale the current width, so 50 on a 600-wide rectangle
					    // gives 300; the other units are absolute sizes converted with the Common
					    // helpers. Units not listed leave the width as it is.
					    if (piw.width > 0)
					    {
						    switch (piw.offsetSizeUnit)
						    {
							    case EUnitMeasure.percents:
								    destinationRectangle.Width = destinationRectangle.Width * (float)piw.width / 100.0f;
								    break;
							    case EUnitMeasure.centimeter:
								    destinationRectangle.Width = (float)Common.CM2PDF(piw.width);
								    break;
							    case EUnitMeasure.millimeters:
								    destinationRectangle.Width = (float)Common.MM2PDF(piw.width);
								    break;
							    case EUnitMeasure.inches:
								    destinationRectangle.Width = (float)Common.Inches2PDF(piw.width);
								    break;
						    }
					    }
					    // A counter-clockwise angle becomes its clockwise equivalent, so 30
					    // counter-clockwise turns into 330; the placement code below always
					    // rotates clockwise.
					    int angle = (piw.rotDirection == ERotationDirection.Clockwise) ? piw.nRotAngleGrad : 360 - piw.nRotAngleGrad;

						// The type test is an exact match, so an instance of a subclass of these
						// watermark types matches none of the branches and is skipped.
						Type type = piw.GetType();
						if (type == typeof (CTextOnPageWatermark))
						{
							DrawTextWatermark(gr, nPage, nTotalPages, sDocName, (CTextOnPageWatermarkBase) piw, destinationRectangle, mw, hardMargins, angle);
						}
						else if (type == typeof(CImageFileOnPageWatermark))
						{
							CImageFileOnPageWatermark imgPiw     = (CImageFileOnPageWatermark)piw;
							// The optional PrepareWatermark hook can veto drawing by returning
							// false; with no hook, the watermark is always drawn.
							bool                      runEncoder = imgPiw.PrepareWatermark == null || imgPiw.PrepareWatermark(imgPiw, mw);
							if (runEncoder)
							{
								Bitmap  imgStamp      = null;
								bool    embeddedImage = imgPiw.embedImage && imgPiw.embeddedImageData != null;

								PathGeneratorInfo pathGeneratorInfo = new PathGeneratorInfo(ExistingFileActions.CreateNewFile, sDocName, "", nPage, "", nTotalPages, "", "");

								// Embedded image bytes take precedence; only when none are
								// embedded is the file path template expanded with the page and
								// macro values and loaded from disk.
								string loadImagePath = embeddedImage ? null : Common.RenderWatermarkString(imgPiw.sImageFilePath, pathGeneratorInfo, null, mw);
	
								// A return of 0 means the image loaded; on any other result
								// nothing is drawn, but a bitmap that was produced is still
								// disposed below.
								if (GPInterface.LoadImageViaGP(out imgStamp, loadImagePath, imgPiw.embeddedImageData, imgPiw.setOpacity, imgPiw.opacity, null, null) == 0)
								{
									DrawImageWatermark(gr, nPage, nTotalPages, imgPiw, destinationRectangle, hardMargins, angle, imgStamp);
								}
						
								imgStamp?.Dispose();
							}
						}
						else if (type == typeof(CBarcodeOnPageWatermark))
						{
					        CBarcodeOnPageWatermark barcodeWm  = (CBarcodeOnPageWatermark) piw;
					        Bitmap bc              = null;
                            PathGeneratorInfo pathGeneratorInfo = new PathGeneratorInfo(ExistingFileActions.CreateNewFile, sDocName, "", nPage, "", nTotalPages, "", "");
				            // The barcode bitmap is encoded for the destination rectangle size in
				            // points100 units; it is drawn only when Encode returns 0.
				            if (Barcoder.Encode(barcodeWm.bcGenData, null, ref bc, (decimal)destinationRectangle.Width, (decimal)destinationRectangle.Height, barcodeWm.imageSizePercentOfPageSize, mw, pathGeneratorInfo, EUnitMeasure.points100) == 0)
				            {
								    DrawImageWatermark(gr, nPage, nTotalPages, barcodeWm, destinationRectangle, hardMargins, angle, bc);
				            }

					        bc?.Dispose();
						}
				    }
			    }
			}
	    }

		/// <summary>
		/// Places a bitmap on the page: it computes the drawn size, rotates the image around its
		/// own centre, moves that centre to the alignment anchor plus the offsets, and then applies
		/// the transform that was on gr. Graphics state is saved and restored, so the caller's
		/// transform is unchanged afterwards. Any exception is swallowed, and the caller gets no
		/// signal that a watermark failed.
		/// </summary>
		public static void DrawImageWatermark(DrawGraphics gr, int nPage, int nTotalPages, CImageOnPageWatermarkBase piw, RectangleF outPageRect, CPageMargins hardMargins, int nWatermarkRotAngle, Bitmap gdiImgStamp)
		{
			if (piw == null) return;

			try
			{
				// Natural image size in points, derived from its pixel size and its own horizontal
				// and vertical resolution.
				SizeF origWmSize = new SizeF((float)Common.Pixels2Points(gdiImgStamp.Size.Width, (decimal)gdiImgStamp.HorizontalResolution), (float)Common.Pixels2Points(gdiImgStamp.Size.Height, (decimal)gdiImgStamp.VerticalResolution));

				SizeF fitWMSize = new SizeF();
				// A negative percentage means the natural size is used; DrawTextWatermark relies
				// on this by passing -1.
				if (piw.imageSizePercentOfPageSize < 0)
				{
					fitWMSize = origWmSize;
				}
				else
				{
					float rwW = outPageRect.Width * (float)piw.imageSizePercentOfPageSize / 100.0f;
					float rwH = outPageRect.Height * (float)piw.imageSizePercentOfPageSize / 100.0f;
					// Uniform scale that fits the image inside the percentage box while keeping
					// its aspect ratio. Example: a 600x800 rectangle at 50% gives a 300x400 box; a
					// 200x100 image has ratios 1.5 and 4, so 1.5 is used and the image is drawn at
					// 300x150.
					float fRatio = Math.Min(rwW / origWmSize.Width, rwH / origWmSize.Height);

					fitWMSize = new SizeF(origWmSize.Width * fRatio, origWmSize.Height * fRatio);
				}

                // Bounding box of the image after rotation, computed with WPF types. Its half
                // width and half height set how far the centre sits from an edge for Left, Right,
                // Top and Bottom alignment. At 90 degrees, a 300x150 image has a 150x300 box.
                System.Windows.Media.Matrix wmarkRotationTransform = new System.Windows.Media.Matrix();
                wmarkRotationTransform.Rotate(nWatermarkRotAngle);
                System.Windows.Rect wmarkRect = new System.Windows.Rect(new System.Windows.Point(0, 0), new System.Windows.Size(fitWMSize.Width, fitWMSize.Height));
                wmarkRect.Transform(wmarkRotationTransform);

				var vs = gr.Save();

				// The current page transform is cloned and then cleared, so the placement below is
				// worked out in plain page units; it is reapplied last with Append.
				var pageTransformMatrix = gr.Transform.Clone();

				gr.ResetTransform();

				// With Append order, the rotation acts first on the origin-centred image, and
				// every translation after it moves the already-rotated image along the page axes.
				gr.RotateTransform(nWatermarkRotAngle, System.Drawing.Drawing2D.MatrixOrder.Append);

				switch (piw.nHorPosition)
				{
					case EHAlign.Left:
						// Anchors are measured from the origin using only the rectangle's width
						// and height. For Left, the centre goes half the rotated box width in, so
						// the box's left edge lies at 0.
						gr.TranslateTransform((float)(wmarkRect.Width / 2.0), 0.0f, System.Drawing.Drawing2D.MatrixOrder.Append);
						break;
					case EHAlign.Center:
						gr.TranslateTransform(outPageRect.Width / 2.0f, 0.0f, System.Drawing.Drawing2D.MatrixOrder.Append);
						break;
					case EHAlign.Right:
						gr.TranslateTransform((float)(outPageRect.Width - wmarkRect.Width / 2.0), 0.0f, System.Drawing.Drawing2D.MatrixOrder.Append);
						break;
				}

				switch (piw.nVertPosition)
				{
					case EVAlign.Top:
						gr.TranslateTransform(0.0f, (float)(wmarkRect.Height / 2.0), System.Drawing.Drawing2D.MatrixOrder.Append);
						break;
					case EVAlign.Center:
						gr.TranslateTransform(0.0f, outPageRect.Height / 2.0f, System.Drawing.Drawing2D.MatrixOrder.Append);
						break;
					case EVAlign.Bottom:
						gr.TranslateTransform(0.0f, (float)(outPageRect.Height - wmarkRect.Height / 2.0), System.Drawing.Drawing2D.MatrixOrder.Append);
						break;
				}

				decimal horOffset = piw.horOffset;
				decimal verOffset = piw.verOffset;

				// Offsets in percents are taken from the rectangle size, and cm, mm and inches are
				// converted to points. Any other unit leaves the offset values as they are.
				switch (piw.offsetSizeUnit)
				{
					case EUnitMeasure.percents:
						horOffset = (decimal)outPageRect.Width   * horOffset / 100.0m;
						verOffset = (decimal)outPageRect.Height  * verOffset / 100.0m;
						break;
					case EUnitMeasure.centimeter:
						horOffset = Common.CM2Points(horOffset);
						verOffset = Common.CM2Points(verOffset);
						break;
					case EUnitMeasure.millimeters:
						horOffset = Common.MM2Points(horOffset);
						verOffset = Common.MM2Points(verOffset);
						break;
					case EUnitMeasure.inches:
						horOffset = Common.Inches2Points(horOffset);
						verOffset = Common.Inches2Points(verOffset);
						break;
				}

				gr.TranslateTransform((float)horOffset, (float)verOffset, System.Drawing.Drawing2D.MatrixOrder.Append);

				gr.MultiplyTransform(pageTransformMatrix, System.Drawing.Drawing2D.MatrixOrder.Append);

				// The image is drawn centred on the origin, which is why the rotation above turns
				// it about its own centre.
				gr.DrawImage(gdiImgStamp, -fitWMSize.Width / 2.0f, -fitWMSize.Height / 2.0f, fitWMSize.Width, fitWMSize.Height);

				gr.Restore(vs);
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Measures the text with the typographic format, then creates a bitmap of that size
		/// converted to pixels at gr0's DPI and based on gr0. It fills the background and draws the
		/// text at the top-left. The caller owns the returned bitmap and must dispose it.
		/// </summary>
		public static Bitmap Text2Bitmap(DrawGraphics gr0, string sLabelText, Font fnt, Color fontColor, Color backColor)
		{
			StringFormat sf       = StringFormat.GenericTypographic;
			PointF       pt       = new PointF(0, 0);
			SizeF        txtSize  = gr0.MeasureString(sLabelText, fnt, pt, sf);

			Bitmap tbm = new Bitmap((int)Math.Round(Common.Points2Pixels((decimal)txtSize.Width, (decimal)gr0.DpiX)), (int)Math.Round(Common.Points2Pixels((decimal)txtSize.Height, (decimal)gr0.DpiY)), gr0);

			using (DrawGraphics gr = DrawGraphics.FromImage(tbm))
			{
				gr.FillRectangle(new SolidBrush(backColor), new RectangleF(pt, txtSize));
				gr.DrawString(sLabelText, fnt, new SolidBrush(fontColor), pt, sf);
			}

			return tbm;
		}

        /// <summary>
        /// Expands the template with the page number, total pages, document name and macros, then
        /// wraps or truncates the text and renders it to a bitmap. The bitmap is drawn through
        /// DrawImageWatermark at its natural size. Nothing is drawn when the font size is not
        /// positive, the template is empty, or no font or line list is produced.
        /// </summary>
        public static void DrawTextWatermark(DrawGraphics gr, int nPage, int nTotalPages, string sDocName, CTextOnPageWatermarkBase ptw, RectangleF outRect, MacrosWrapper mw, CPageMargins hardMargins, int nRotAngle)
		{
			if (ptw.fontSize <= 0 || string.IsNullOrEmpty(ptw.sTemplate))
				return;

			PathGeneratorInfo pathGeneratorInfo = new PathGeneratorInfo(ExistingFileActions.CreateNewFile, sDocName, "", nPage, "", nTotalPages, "", "");
		    string wmString = Common.RenderWatermarkString(ptw.sTemplate, pathGeneratorInfo, null, mw);

		    Font pnFnt = Common.GetPNFont(ptw, outRect);
			if (pnFnt == null)
				return;

		    var textToPrint = wmString;

			// The wrap width follows the text direction: width for 0 and 180 degrees, height for
			// any other angle. For example, a 90-degree stamp on a 600x800 rectangle wraps at 800.
			List<string> lst = TEXTHelper.Text2List(textToPrint, (decimal)(((nRotAngle == 0) || (nRotAngle == 180)) ? outRect.Width : outRect.Height), true, pnFnt, (decimal)pnFnt.Height, gr);
			if (lst == null) return;

			wmString = "";
		    foreach (string sToPrint in lst)
		    {
				// Without wrapping, only the first line is kept, with "..." added when the text
				// would have needed more lines.
				if (!ptw.textWrap)
				{
					wmString += sToPrint + ((lst.Count() > 1) ? "..." : "");
					break;
				}

				wmString += sToPrint + "\r\n";
			}

			using (Bitmap bmStamp = Text2Bitmap(gr, wmString, pnFnt, (Color)ptw.fontColor, (Color)ptw.backColor))
			{
				if (bmStamp == null) return;

				// A temporary image watermark carries over only the position and offset settings.
				// Its size of -1 keeps the text bitmap at its measured size rather than scaling it
				// to the page.
				CImageFileOnPageWatermark imgWatermark = new CImageFileOnPageWatermark(null);
				imgWatermark.imageSizePercentOfPageSize = -1m;
				imgWatermark.nHorPosition = ptw.nHorPosition;
				imgWatermark.nVertPosition = ptw.nVertPosition;
				imgWatermark.horOffset = ptw.horOffset;
				imgWatermark.verOffset = ptw.verOffset;
				imgWatermark.offsetSizeUnit = ptw.offsetSizeUnit;

				DrawImageWatermark(gr, nPage, nTotalPages, imgWatermark, outRect, hardMargins, nRotAngle, bmStamp);
			}
		}

		/// <summary>
		/// Starts from the global tray and uses the per-page tray when one exists. A page with no
		/// entry makes the indexer throw, the exception is caught, and the global tray is kept.
		/// </summary>
		private PaperSource GetPaperSource(int nPageNo, string sLogFilePath)
		{
			int nTrayPrintOption = m_PrintSettings.nSourceTrayID;
			if (m_CustomTrayIDForPages.Any()) 
			{
				try
				{
					nTrayPrintOption = m_CustomTrayIDForPages[nPageNo];
				}
				catch (Exception)
				{
				}
			}

			PaperSource ps = m_PrintersAbilities.GetPaperSource(m_PrintSettings.sPrinterName, (ESourceTrayId)nTrayPrintOption);

			Logging.SpannedMsgToLog(sLogFilePath, $"GetPaperSource() returns: {ps}");
			return ps;
		}

		/// <summary>
		/// Returns the per-page colour override, or Unknown when the page has none;
		/// InitPageSettings treats Unknown as a fall-back to the global colour mode.
		/// </summary>
		public EPrinterColorMode GetPaperColor(int nPageNo, string sLogFilePath)
		{
			EPrinterColorMode nColorPrintOption = EPrinterColorMode.Unknown;

		    if (m_CustomColorModeForPages.Any() && m_CustomColorModeForPages.TryGetValue(nPageNo, out nColorPrintOption))
		        return nColorPrintOption;

			return EPrinterColorMode.Unknown;
		}

		/// <summary>
		/// Per-page overrides keyed by page number. The dictionaries themselves are fixed, but
		/// FillCustomDictory clears and refills their contents.
		/// </summary>
		readonly Dictionary<int, int>						m_CustomTrayIDForPages = new Dictionary<int, int>();
		readonly Dictionary<int, EPrinterColorMode>			m_CustomColorModeForPages = new Dictionary<int, EPrinterColorMode>();
		readonly Dictionary<int, Tuple<EHAlign, EVAlign>>	m_CustomAlignForPages = new Dictionary<int, Tuple<EHAlign, EVAlign>>();

		/// <summary>
		/// Returns null when the page has no alignment override; GetPagePrintingGeometry then uses
		/// the global alignment.
		/// </summary>
		public Tuple<EHAlign, EVAlign> GetPaperAlign(int nPageNo)
		{
			Tuple<EHAlign, EVAlign> nAlign = null;

			if (!m_CustomAlignForPages.Any())
				return null;

			if (m_CustomAlignForPages.TryGetValue(nPageNo, out nAlign))
				return nAlign;

			return null;
		}

		/// <summary>
		/// Shared filler for the three override dictionaries; dynamic lets it take each value type.
		/// The target is cleared first, and each range key is expanded into page numbers for
		/// nTotalPages. A page listed again throws on Add and is ignored, so the first range
		/// reached keeps it: with "1-3" to tray 2 listed before "3-5" to tray 4, page 3 gets tray
		/// 2.
		/// </summary>
		private void FillCustomDictory(int nTotalPages, bool bSkipRepeatedPages, dynamic settingsDict, dynamic usageDict)
		{
			usageDict?.Clear();

			if (usageDict == null || settingsDict == null || settingsDict.Count == 0)
				return;

			foreach(var z in settingsDict)
			{
				string range = z.Key;
			    var    val   = z.Value;

				RangesCollection gRanges = new RangesCollection();
				gRanges.Add(Common.GetAdoptedPageRange(range, nTotalPages, 1, bSkipRepeatedPages));

				int nRangesQty = gRanges.GetItemsQuantity();
				List< int > pagesList = new List<int>();
				for (int i = 0; i <= nRangesQty - 1; i++)
					Common.AddRangeToList(gRanges.GeItem(i), ref pagesList);

				foreach (int p in pagesList)
				{
					try
					{
						usageDict.Add(p, val);
					}
					catch (Exception)
					{
					}
				}
			}
		}

		/// <summary>
		/// Rebuilds the per-page tray map from the settings for the given page count; call it again
		/// whenever the total page count changes.
		/// </summary>
		public void FillCustomTrayIDForPages(int nTotalPages, bool bSkipRepeatedPages)
		{
			FillCustomDictory(nTotalPages, bSkipRepeatedPages, m_PrintSettings.TrayIDForPages, m_CustomTrayIDForPages);
		}

		public void FillCustomColorModeForPages(int nTotalPages, bool bSkipRepeatedPages)
		{
			FillCustomDictory(nTotalPages, bSkipRepeatedPages, m_PrintSettings.ColorModeForPages, m_CustomColorModeForPages);
		}

		public void FillCustomAlignForPages(int nTotalPages, bool bSkipRepeatedPages)
		{
			FillCustomDictory(nTotalPages, bSkipRepeatedPages, m_PrintSettings.AlignForPages, m_CustomAlignForPages);
		}

		public bool m_DefaultPageSettingsColor = true;

		/// <summary>
		/// Sets up PageSettings for one page, in order: paper size, orientation, printer metrics
		/// and hard margins, tray, then colour. The fields m_fPrnPage* and m_fHardMargin* written
		/// here are what GetPagePrintingGeometry reads later.
		/// </summary>
		public void InitPageSettings(PageSettings ps, int nPageNo, string sLogFilePath, bool isColorPageDetected, bool bAllowCustomPaperSizeCreation)
		{
            LogMethodEntry();

            InfoLog($"m_PrintSettings.nPaperSizeID = {(EPaperSizeId)m_PrintSettings.nPaperSizeID}");
            InfoLog($"m_fSrcPageWidth = {m_fSrcPageWidth}; m_fSrcPageHeight = {m_fSrcPageHeight}");

            if (m_PrintSettings.nPaperSizeID == (int)EPaperSizeId.AsInDocument)
		    {
		        // The printer paper size nearest the source page is looked up. Short sides and
		        // long sides are compared separately, so the orientation of either size does not
		        // matter.
		        var searchedPageSize = new SizeF((float) m_fSrcPageWidth, (float) m_fSrcPageHeight);

		        PaperSize foundPaperSize = m_PrintersAbilities.FindPageSize(m_PrintSettings.sPrinterName, searchedPageSize);
                
                InfoLog($"foundPaperSize = {foundPaperSize}");

                bool bLanscapeOutput = foundPaperSize.Width > foundPaperSize.Height;
                float dw = Math.Abs(Math.Min(foundPaperSize.Width, foundPaperSize.Height) - Math.Min(searchedPageSize.Width, searchedPageSize.Height));
                float dh = Math.Abs(Math.Max(foundPaperSize.Width, foundPaperSize.Height) - Math.Max(searchedPageSize.Width, searchedPageSize.Height));

                int tolerance = Common.GetPageFormatTolerance(searchedPageSize);

                InfoLog($"bAllowCustomPaperSizeCreation = {bAllowCustomPaperSizeCreation}");
                InfoLog($"dw = {dw}");
                InfoLog($"dh = {dh}");
                InfoLog($"tolerance = {tolerance}");
                // A custom size is made only when it is allowed and a side differs by more than
                // the tolerance. Example: source 600x850 against 595x842 with a tolerance of 10
                // gives dw 5 and dh 8, so the found size is used.
                if (bAllowCustomPaperSizeCreation && ((dw > tolerance) || (dh > tolerance)))
                {
                    int nW = (bLanscapeOutput ? (int)Math.Max(m_fSrcPageWidth, m_fSrcPageHeight) : (int)Math.Min(searchedPageSize.Width, searchedPageSize.Height));
                    int nH = (bLanscapeOutput ? (int)Math.Min(m_fSrcPageWidth, m_fSrcPageHeight) : (int)Math.Max(searchedPageSize.Width, searchedPageSize.Height));
                    InfoLog($"w = {nW}");
                    InfoLog($"h = {nH}");

                    // RawKind 0 marks the size as custom, and the margins are cleared to zero.
                    ps.PaperSize = new PaperSize("Custom", nW, nH) { RawKind = 0 };
                    ps.Landscape = nW > nH;
                    ps.Margins = new Margins(0, 0, 0, 0);
                }
                else
		        {
                    ps.PaperSize = foundPaperSize;
                }
		    }
            
            InfoLog($"ps.PaperSize = {ps.PaperSize}");

            // The orientation setting always decides Landscape last, overriding the value set with
            // the custom paper size above.
            if (m_PrintSettings.nPageOrientation == EPageOrientation.AsInDocument)
		        ps.Landscape = m_fSrcPageWidth > m_fSrcPageHeight;
		    else
		        ps.Landscape = m_PrintersAbilities.GetLandscape(m_PrintSettings.sPrinterName, m_PrintSettings.nPageOrientation);

		    InfoLog($"ev.PageSettings.Landscape = {ps.Landscape}");

		    CPageSettingsStorage pss = m_PrintersAbilities.GetPageSettingsStorage(m_PrintSettings.sPrinterName, ps);
			if (pss != null)
			{
				// In landscape, the stored paper and printable sizes are portrait-oriented, so
				// their axes are swapped. Right and bottom margins are what remains: a 612-wide
				// page with 588 printable and a 12 left margin gives 12 on the right.
				if (ps.Landscape)
				{
					m_fPrnPageWidth = pss.PaperSize.Height;
					m_fPrnPageHeight = pss.PaperSize.Width;
					m_fHardMarginXLeft = (decimal)pss.HardMarginX;
					m_fHardMarginXRight = (decimal)((float)m_fPrnPageWidth - pss.PrintableArea.Height - (float)m_fHardMarginXLeft);
					m_fHardMarginYTop = (decimal)pss.HardMarginY;
					m_fHardMarginYBottom = (decimal)((float)m_fPrnPageHeight - pss.PrintableArea.Width - (float)m_fHardMarginYTop);
				}
				else
				{
					m_fPrnPageWidth = pss.PaperSize.Width;
					m_fPrnPageHeight = pss.PaperSize.Height;
					m_fHardMarginXLeft = (decimal)pss.HardMarginX;
					m_fHardMarginXRight = (decimal)((float)m_fPrnPageWidth - pss.PrintableArea.Width - (float)m_fHardMarginXLeft);
					m_fHardMarginYTop = (decimal)pss.HardMarginY;
					m_fHardMarginYBottom = (decimal)((float)m_fPrnPageHeight - pss.PrintableArea.Height - (float)m_fHardMarginYTop);
				}
			}

			// The paper source is changed only when per-page trays exist; otherwise the source
			// already in ps stays.
			if (m_CustomTrayIDForPages.Any())
			{
				PaperSource ps2 = GetPaperSource(nPageNo, sLogFilePath);
				ps.PaperSource = ps2;
			}

		    // A per-page colour mode wins; Unknown falls through to the global mode. AsInDocument
		    // uses the colour detection passed in, and AsInPrinter resets to the printer's default
		    // page colour.
		    var colorMode = GetPaperColor(nPageNo, sLogFilePath);
		    switch (colorMode)
		    {
		        case EPrinterColorMode.Color:
		            ps.Color = true;
		            break;
		        case EPrinterColorMode.Grayscale:
		            ps.Color = false;
                    break;
                case EPrinterColorMode.AsInPrinter:
                    if (ps.Color != ps.PrinterSettings.DefaultPageSettings.Color)
                        ps.Color = ps.PrinterSettings.DefaultPageSettings.Color;
                    break;
                case EPrinterColorMode.AsInDocument:
                    ps.Color = isColorPageDetected;
                    break;
                default:
                {
                    switch (m_PrintSettings.nColorMode)
                    {
                        case EPrinterColorMode.Color:
                            ps.Color = true;
                            break;
                        case EPrinterColorMode.Grayscale:
                            ps.Color = false;
                            break;
                        case EPrinterColorMode.AsInPrinter:
                            if (ps.Color != ps.PrinterSettings.DefaultPageSettings.Color)
                                ps.Color = ps.PrinterSettings.DefaultPageSettings.Color;
                            break;
                        case EPrinterColorMode.AsInDocument:
                            ps.Color = isColorPageDetected;
                            break;
                    }
                    break;
                }
            }

            InfoLog($"ps.Color = {ps.Color}");
        }
		#endregion Common Printihg Methods

		#region Functions used in the main approach to printing

		/// <summary>
		/// Works out where and how the document page is drawn: the per-page alignment replaces the
		/// global one when present, and the printer metrics supply the rotation, page rectangle and
		/// document rectangle. It returns false when no metrics are produced, and then the ref
		/// arguments are left unchanged.
		/// </summary>
		public static bool GetPagePrintingGeometry(int pdfRotAngle, ref RectangleF docRect, ref System.Drawing.Drawing2D.Matrix transform, ref RectangleF pageRect, ref int nRotAngle, CPrintSettings ps, CPrintingBase pb, CPrintersAbilities pa, CPageMargins hardMargins, Tuple<EHAlign, EVAlign> customAlign)
		{
		    EHAlign horAlign = ps.nHorAlign;
		    EVAlign verAlign = ps.nVerAlign;

		    if (customAlign != null)
		    {
		        horAlign = customAlign.Item1;
		        verAlign = customAlign.Item2;
		    }

            CPageMetrix drawMetrix = pa.GetPrnPageMetrix(pb.m_fSrcPageWidth, pb.m_fSrcPageHeight, hardMargins.left, hardMargins.top, hardMargins.right, hardMargins.bottom, pb.m_fPrnPageWidth, pb.m_fPrnPageHeight, ps.nAutoRotate, ps.nScaleMode, horAlign, verAlign, pdfRotAngle, (decimal)ps.nHorOffset, (decimal)ps.nVerOffset, ps.nZoomPercent);
			if (drawMetrix == null)
				return false;

		    nRotAngle = drawMetrix.m_RotAngle;
			pageRect = drawMetrix.m_pageRect;
			docRect = drawMetrix.m_docRect;

			PointF docLocation = new PointF(docRect.X, docRect.Y);
			float docWidth = docRect.Width;
			float docHeight = docRect.Height;

			// Each matrix rotates the content while keeping it within docRect. For 180, x' = -x +
			// 2X + W, so with X=10 and W=100 the point 10 maps to 110 and 110 maps to 10. Any
			// angle other than 90, -90, 270, 180 and -180 leaves transform unchanged.
			if (nRotAngle != 0)
			{
				switch (nRotAngle)
				{
					case 90:
						transform = new System.Drawing.Drawing2D.Matrix(0.0f, 1.0f, -1.0f, 0.0f, 2.0f * docLocation.Y + docHeight, 0.0f);
						break;
					case -90:
					case 270:
						transform = new System.Drawing.Drawing2D.Matrix(0.0f, -1.0f, 1.0f, 0.0f, 0.0f, 2.0f * docLocation.X + docWidth);
						break;
					case -180:
					case 180:
						transform = new System.Drawing.Drawing2D.Matrix(-1.0f, 0.0f, 0.0f, -1.0f, 2.0f * docLocation.X + docWidth, 2.0f * docLocation.Y + docHeight);
						break;
				}
			}

			return true;
		}

		/// <summary>
		/// A positive resolution ID is itself the DPI. Otherwise the larger of the printer's
		/// default X and Y resolution is used, and 300 is returned when the printer name is empty
		/// or the lookup throws.
		/// </summary>
		public static int ResolutionID2DPI(string sPrinterName, EPrinterResolution nResolutionID)
		{
			if (nResolutionID > 0)
				return (int) nResolutionID;

			if (string.IsNullOrEmpty(sPrinterName))
				return 300;

			// The printer default resolution is requested...

			try
			{
				using (PrintDocument pd = new PrintDocument())
				{
					pd.PrinterSettings.PrinterName = sPrinterName;

					return Math.Max(pd.DefaultPageSettings.PrinterResolution.X, pd.DefaultPageSettings.PrinterResolution.Y);
				}
			}
			catch (Exception)
			{
			}

			return 300;
		}

		#endregion Functions used in the main approach to printing
	}
}

using System;
using System.Drawing;

using CaldaZa;
using Patagames.Pdf.Net;
using Utils;

namespace CaldaZa
{
	public class PDFiumCrops
	{
		static public decimal		Units2PDF(decimal x, ITaskProc.EUnitMeasure u, decimal dpi = 72)
		{
			switch (u)
			{
			case ITaskProc.EUnitMeasure.inches:			return CaldaZa.Common.Inches2PDF(x);			
			case ITaskProc.EUnitMeasure.millimeters:	return CaldaZa.Common.MM2PDF(x);	
			case ITaskProc.EUnitMeasure.pixels:			return CaldaZa.Common.Pixels2PDF(x, dpi);			
			case ITaskProc.EUnitMeasure.points72:		return x;		
			case ITaskProc.EUnitMeasure.points100:		return CaldaZa.Common.Points2PDF(x);		
			case ITaskProc.EUnitMeasure.centimeter:		return CaldaZa.Common.CM2PDF(x);		
			}
			
			return -1;
		}

		static public RC			DoPageCanvasRectangle(ref PdfPage pdfiumPage, ITaskProc.CPageCanvasRectangle action, ITaskProc.CDataCallback cbData)
		{
			// PDFium's page size is the page as shown (its rotation counted): the rectangle is measured
			// in the page's displayed orientation; e.g. a 612x792 page rotated 90 gives 792x612.
			var dWidthRotated = PDFiumCommon.GetPageWidth(pdfiumPage);
			var dHeightRotated = PDFiumCommon.GetPageHeight(pdfiumPage);
						
			
			decimal l;
			decimal t;
			decimal rt;
			decimal b;
			
			// Percent values are fractions of the rotated size, e.g. Left 10 on a 612-wide page
			// gives 61.2 points.
			if (action.units == ITaskProc.EUnitMeasure.percents)
			{
				l = (decimal)((float)dWidthRotated * action.rect.Left / 100f);
				t = (decimal)((float)dHeightRotated * action.rect.Top / 100f);
				rt = (decimal)((float)dWidthRotated * action.rect.Right / 100f);
				b = (decimal)((float)dHeightRotated * action.rect.Bottom / 100f);
			}
			else
			{
				// Non-percent units are converted to 72-per-inch PDF points; pixels assume 72 dpi.
				// An unhandled unit yields -1.
				l = Units2PDF((decimal)action.rect.Left, action.units, 72);
				t = Units2PDF((decimal)action.rect.Top, action.units, 72);
				rt = Units2PDF((decimal)action.rect.Right, action.units, 72);
				b = Units2PDF((decimal)action.rect.Bottom, action.units, 72);			
			}

			// The rectangle's top and bottom are measured from the top edge of the page as shown, while
			// PDF boxes grow upward in the page's own (unrotated) space from its box's corner: turned
			// back by the page's rotation (clockwise) and moved to that corner.
			float x0, y0, x1, y1;
			if (!Patagames.Pdf.Pdfium.FPDFPage_GetCropBox(pdfiumPage.Handle, out x0, out y0, out x1, out y1))
				Patagames.Pdf.Pdfium.FPDFPage_GetMediaBox(pdfiumPage.Handle, out x0, out y0, out x1, out y1);
			decimal W = (decimal)(x1 - x0), H = (decimal)(y1 - y0);
			decimal[] box;	// left, bottom, right, top
			switch ((int)pdfiumPage.Rotation)
			{
				case 1: box = new[] { t, l, b, rt }; break;
				case 2: box = new[] { W - rt, t, W - l, b }; break;
				case 3: box = new[] { W - b, H - rt, W - t, H - l }; break;
				default: box = new[] { l, H - b, rt, H - t }; break;
			}
			Patagames.Pdf.Pdfium.FPDFPage_SetCropBox(pdfiumPage.Handle, x0 + (float)box[0], y0 + (float)box[1], x0 + (float)box[2], y0 + (float)box[3]);
			// Media box is set to the same rectangle so later output does not bring back the area
			// outside the crop.
			Patagames.Pdf.Pdfium.FPDFPage_SetMediaBox(pdfiumPage.Handle, x0 + (float)box[0], y0 + (float)box[1], x0 + (float)box[2], y0 + (float)box[3]);
			// Settings take effect only after the page is reloaded, which replaces the caller's
			// page object.
			PDFiumCommon.ReloadPageToApplyChanges(ref pdfiumPage);
			
			return (RC)0;
		}
		
		
		static public RC			DoPageCropMargins(ref PdfPage pdfiumPage, ITaskProc.CPageCropMargins action, ITaskProc.CDataCallback cbData)
		{			
			// the page as shown (PDFium's page size counts its rotation)
			var dWidthRotated = PDFiumCommon.GetPageWidth(pdfiumPage);
			var dHeightRotated = PDFiumCommon.GetPageHeight(pdfiumPage);
						
			
			decimal left;
			decimal top;
			decimal right;
			decimal bottom;
			
			if (action.units == ITaskProc.EUnitMeasure.percents)
			{
				left = (dWidthRotated * action.left) / 100;
				top = (dHeightRotated * action.top ) / 100;
				right = (dWidthRotated * action.right) / 100;
				bottom = (dHeightRotated * action.bottom) / 100;
			}
			else
			{
				left = Units2PDF(action.left, action.units, 72);
				top = Units2PDF(action.top, action.units, 72);
				right = Units2PDF(action.right, action.units, 72);
				bottom = Units2PDF(action.bottom, action.units, 72);			
			}

			float curLeft;
			float curTop;
			float curRight;
			float curBottom;
			// Margins shrink the existing crop box, falling back to the media box when the page
			// has none, so repeated calls trim cumulatively.
			if (!Patagames.Pdf.Pdfium.FPDFPage_GetCropBox(pdfiumPage.Handle, out curLeft, out curBottom, out curRight, out curTop))
				Patagames.Pdf.Pdfium.FPDFPage_GetMediaBox(pdfiumPage.Handle, out curLeft, out curBottom, out curRight, out curTop);

			// The margins of the page as shown are those of the sides of its own space it turns (clockwise) there.
			switch ((int)pdfiumPage.Rotation)
			{
				case 1: (left, bottom, right, top) = (top, left, bottom, right); break;
				case 2: (left, bottom, right, top) = (right, top, left, bottom); break;
				case 3: (left, bottom, right, top) = (bottom, right, top, left); break;
			}
			// Left and bottom move inward by adding, right and top by subtracting; margins larger
			// than the box produce an inverted rectangle.
			Patagames.Pdf.Pdfium.FPDFPage_SetCropBox(pdfiumPage.Handle, curLeft        + (float)left, curBottom+(float)bottom, curRight        - (float)right, curTop        - (float)top);
			Patagames.Pdf.Pdfium.FPDFPage_SetMediaBox(pdfiumPage.Handle, curLeft        + (float)left, curBottom+(float)bottom, curRight        - (float)right, curTop        - (float)top);
			PDFiumCommon.ReloadPageToApplyChanges(ref pdfiumPage);
			
			return (RC)0;
		}

		static public RC			DoPageAutocrop(ref PdfPage pdfiumPage, ITaskProc.CPageAutoCrop action, ITaskProc.CDataCallback cbData, ITaskProc.CLoadingSettings ls)
		{
			if (pdfiumPage == null) return EngineNG.FCEErr.FCERR_SOURCEDOC_INVALID;
			
			var nPDFPageRenderResolution = action.nPDFPageRenderResolution;
			var tolerance = action.tolerance;
			
			var flags = (Patagames.Pdf.Enums.RenderFlags.FPDF_LCD_TEXT | Patagames.Pdf.Enums.RenderFlags.FPDF_RENDER_FORCEHALFTONE);
			if ((bool)(ls?.GetValue("PDF.DrawAnnotations") ?? false))
				flags |= Patagames.Pdf.Enums.RenderFlags.FPDF_ANNOT;

			var dWidth = PDFiumCommon.GetPageWidth(pdfiumPage);
			var dHeight = PDFiumCommon.GetPageHeight(pdfiumPage);	
			
			// Rendered size is rounded up so the bitmap covers the whole page, e.g. 612 points at
			// 150 dpi gives 1275 pixels.
			var nRenderWidth = (int)Math.Round(Math.Ceiling(CaldaZa.Common.PDF2Pixels(dWidth, nPDFPageRenderResolution)));
			var nRenderHeight = (int)Math.Round(Math.Ceiling(CaldaZa.Common.PDF2Pixels(dHeight, nPDFPageRenderResolution)));			
			using (var pdfiumBitmap = new PdfBitmap(nRenderWidth,nRenderHeight,Patagames.Pdf.Enums.BitmapFormats.FXDIB_Rgb))
			{
				// White fill gives blank areas a known background for content detection.
				pdfiumBitmap.FillRect(0, 0, nRenderWidth, nRenderHeight, Patagames.Pdf.FS_COLOR.White);
				pdfiumPage.Render(pdfiumBitmap, 0, 0, nRenderWidth, nRenderHeight, Patagames.Pdf.Enums.PageRotate.Normal, flags);	
				pdfiumPage.RenderForms(pdfiumBitmap, 0, 0, nRenderWidth, nRenderHeight, Patagames.Pdf.Enums.PageRotate.Normal, flags);			


				var bmp = ((System.Drawing.Bitmap)pdfiumBitmap.Image);
				// Resolution is set so the content rectangle can be returned in 72-per-inch points
				// instead of pixels.
				bmp.SetResolution((float)nPDFPageRenderResolution, (float)nPDFPageRenderResolution);

				RectangleF crop = new RectangleF();
				var rc = GDICommon.GetCropRectByContent(bmp, tolerance, ITaskProc.EUnitMeasure.points72, ref crop);
				// Any detection failure is passed through and the page is left unchanged.
				if (rc != 0) return rc;

				//PDF rotation: the rectangle found on the page as shown is turned back (clockwise) into
				// the page's own space and moved to the corner of its box, as in DoPageCanvasRectangle.
				float x0, y0, x1, y1;
				if (!Patagames.Pdf.Pdfium.FPDFPage_GetCropBox(pdfiumPage.Handle, out x0, out y0, out x1, out y1))
					Patagames.Pdf.Pdfium.FPDFPage_GetMediaBox(pdfiumPage.Handle, out x0, out y0, out x1, out y1);
				if (pdfiumPage.Rotation == Patagames.Pdf.Enums.PageRotate.Rotate270) 
				{
					// For a 270 degree page the detected rectangle's axes are swapped and mirrored
					// back into unrotated page space.
					PDFiumCommon.SetCropBox(pdfiumPage, x0 + (float)dHeight - crop.Height - crop.Top, y0 + (float)dWidth - crop.Left, x0 + (float)dHeight - crop.Top, y0 + (float)dWidth - crop.Left - crop.Width);
					PDFiumCommon.SetMediaBox(pdfiumPage, x0 + (float)dHeight - crop.Height - crop.Top, y0 + (float)dWidth - crop.Left, x0 + (float)dHeight - crop.Top, y0 + (float)dWidth - crop.Left - crop.Width);
				}
				else if (pdfiumPage.Rotation == Patagames.Pdf.Enums.PageRotate.Rotate90)
				{
					// For a 90 degree page the shown top is the page's own left and the shown left
					// its own bottom.
					PDFiumCommon.SetCropBox(pdfiumPage, x0 + crop.Top, y0 + crop.Right, x0 + crop.Bottom, y0 + crop.Left);
					PDFiumCommon.SetMediaBox(pdfiumPage, x0 + crop.Top, y0 + crop.Right, x0 + crop.Bottom, y0 + crop.Left);
				}
				else if (pdfiumPage.Rotation == Patagames.Pdf.Enums.PageRotate.Rotate180)
				{
					// For a 180 degree page both axes are mirrored: the shown top is the page's own
					// bottom.
					PDFiumCommon.SetCropBox(pdfiumPage, x0 + (float)dWidth - crop.Right, y0 + crop.Bottom, x0 + (float)dWidth - crop.Left, y0 + crop.Top);
					PDFiumCommon.SetMediaBox(pdfiumPage, x0 + (float)dWidth - crop.Right, y0 + crop.Bottom, x0 + (float)dWidth - crop.Left, y0 + crop.Top);
				}
				else
				{
					// Top-down bitmap coordinates are flipped to bottom-up PDF coordinates using
					// the page height.
					PDFiumCommon.SetCropBox(pdfiumPage, x0 + crop.Left, y0 + (float)dHeight - crop.Top, x0 + crop.Right, y0 + (float)dHeight - crop.Bottom);
					PDFiumCommon.SetMediaBox(pdfiumPage, x0 + crop.Left, y0 + (float)dHeight - crop.Top, x0 + crop.Right, y0 + (float)dHeight - crop.Bottom);				
				}
				PDFiumCommon.ReloadPageToApplyChanges(ref pdfiumPage);
			}
			
			return (RC)0;
		}  
  
		
	}
}

/*
 * Wraps one Acrobat document driven through COM late binding. OpenFile or CreateFile fills
 * avDocument and pdDocument, and every other method works on pdDocument, returning RC codes and
 * logging exceptions rather than throwing them out. Every failed open or create path calls
 * CloseDoc, which releases both COM objects and is also what Dispose runs, so a failed attempt
 * leaves the wrapper empty. DrawTextWatermark resolves a page list, then stamps rendered text on
 * each page through the document's JavaScript object. InsertPages and AppendPages copy page ranges
 * from another instance's pdDocument, and Save writes the result.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;
using System.Drawing;
using Microsoft.CSharp.RuntimeBinder;
using Utils;

namespace CaldaZa
{
	class AcrobatDocument : HelperNGBase
	{
		override public void Dispose()
		{
			CloseDoc();
		}

		public AcrobatDocument(ITaskProc.CGlobalSettings gs, ITaskProc.CLoadingSettings ls)
		{
			InitHelperNG(GetType().Name, null, gs.m_sLogFilePath);
			m_LoadingSettings = ls;
		}

		public void CloseDoc()
		{
			// The name is cleared before any release, so it is gone even if closing throws.
			m_sFileName = null;
			try
			{
				// pdDocument is released before avDocument. After FinalReleaseComObject, the
				// forced collection and finalizer wait let any leftover wrappers free the COM
				// server's objects before the field is nulled.
				if (COMHelper.ValidateObject(pdDocument))
				{
					pdDocument.Close();
					Marshal.FinalReleaseComObject(pdDocument);
					GC.Collect();
					GC.WaitForPendingFinalizers();
					pdDocument = null;
				}
				if (COMHelper.ValidateObject(avDocument))
				{
					avDocument.Close(true);
					Marshal.FinalReleaseComObject(avDocument);
					GC.Collect();
					GC.WaitForPendingFinalizers();
					avDocument = null;
				}
			}
			catch (Exception e)
			{
				LogException(e);
			}
		}

		public RC OpenFile(string sFile)
		{
			try
			{
				// With throwOnError true, an unregistered ProgID throws here, so that case ends in
				// the catch with e_pdf_open_doc_fail rather than e_pdf_open_av_doc_fail.
				avDocument = Activator.CreateInstance(Type.GetTypeFromProgID("AcroExch.AVDoc", true));
				if (!COMHelper.ValidateObject(avDocument))
				{
					CloseDoc();
					return RC.e_pdf_open_av_doc_fail;
				}
				if (!avDocument.Open(sFile, ""))
				{
					CloseDoc();
					return RC.e_pdf_open_doc_fail;
				}
				// The PDDoc comes from the opened AVDoc, so both fields refer to the same
				// document. m_sFileName is set only once all three steps succeed.
				pdDocument = avDocument.GetPDDoc();
				if (!COMHelper.ValidateObject(pdDocument))
				{
					CloseDoc();
					return RC.e_pdf_open_doc_fail;
				}
			}
			catch (Exception e)
			{
				LogException(e);
				CloseDoc();
				return RC.e_pdf_open_doc_fail;
			}
			m_sFileName = sFile;
			return RC.s_ok;
		}

		public RC CreateFile()
		{
			try
			{
				avDocument = Activator.CreateInstance(Type.GetTypeFromProgID("AcroExch.AVDoc", true));
				if (!COMHelper.ValidateObject(avDocument))
				{
					CloseDoc();
					return RC.e_pdf_open_av_doc_fail;
				}
				pdDocument = Activator.CreateInstance(Type.GetTypeFromProgID("AcroExch.PDDoc", true));
				if (!pdDocument.Create())
				{
					CloseDoc();
					return RC.e_pdf_open_doc_fail;
				}
				if (!COMHelper.ValidateObject(pdDocument))
				{
					CloseDoc();
					return RC.e_pdf_open_doc_fail;
				}
			}
			catch (Exception e)
			{
				LogException(e);
				CloseDoc();
				return RC.e_pdf_open_doc_fail;
			}
			// A created document has no file name, so watermark paths built later get null for it.
			m_sFileName = null;
			return RC.s_ok;
		}

		/// <summary>
		/// On failure nPages is left as the caller passed it.
		/// </summary>
		public RC GetPagesQuantity(ref int nPages)
		{
			if (!COMHelper.ValidateObject(pdDocument))
			{
				return RC.e_generalerror;
			}
			try
			{
				nPages = pdDocument.GetNumPages();
				return RC.s_ok;
			}
			catch (Exception e)
			{
				LogException(e);
			}
			return RC.e_generalerror;
		}

		public RC GetJSObject(out object js)
		{
			js = null;
			try
			{
				if (COMHelper.ValidateObject(pdDocument))
				{
					js = pdDocument.GetJSObject();
					return RC.s_ok;
				}
			}
			catch (Exception e)
			{
				LogException(e);
			}
			return RC.e_generalerror;
		}

		/// <summary>
		/// Builds a four-element color array with a "RGB" tag and channels scaled to 0..1. For
		/// example, R=255 gives 1.0, and G=128 gives about 0.502.
		/// </summary>
		private object CreatePDFColor(Color c)
		{
			object[] rgbColor = new object[4];
			rgbColor[0] = "RGB";
			rgbColor[1] = (float)((double)(float)(c.R) * 1.0 / 255.0);
			rgbColor[2] = (float)((double)(float)(c.G) * 1.0 / 255.0);
			rgbColor[3] = (float)((double)(float)(c.B) * 1.0 / 255.0);
			return rgbColor;
		}

		/// <summary>
		/// Any horizontal value other than Left or Center resolves to Right.
		/// </summary>
		private object GetPDFAlign(object jsObj, ITaskProc.EHAlign nHorPosition)
		{
			switch (nHorPosition)
			{
				case ITaskProc.EHAlign.Left:
					return COMHelper.GetCompoundData(jsObj, new string[] { "app", "Constants", "Align", "Left" });
				case ITaskProc.EHAlign.Center:
					return COMHelper.GetCompoundData(jsObj, new string[] { "app", "Constants", "Align", "Center" });
				default:
				case ITaskProc.EHAlign.Right:
					return COMHelper.GetCompoundData(jsObj, new string[] { "app", "Constants", "Align", "Right" });
			}
		}

		/// <summary>
		/// Any vertical value other than Center or Bottom resolves to Top.
		/// </summary>
		private object GetPDFAlign(object jsObj, ITaskProc.EVAlign nVerPosition)
		{
			switch (nVerPosition)
			{
				default:
				case ITaskProc.EVAlign.Top:
					return COMHelper.GetCompoundData(jsObj, new string[] { "app", "Constants", "Align", "Top" });
				case ITaskProc.EVAlign.Center:
					return COMHelper.GetCompoundData(jsObj, new string[] { "app", "Constants", "Align", "Center" });
				case ITaskProc.EVAlign.Bottom:
					return COMHelper.GetCompoundData(jsObj, new string[] { "app", "Constants", "Align", "Bottom" });
			}
		}

		/// <summary>
		/// Resolves the Font.Helv path on the JavaScript object.
		/// </summary>
		private object GetPDFFont(object jsObj, string sFontName)
		{
			return COMHelper.GetCompoundData(jsObj, new string[] { "Font", "Helv" });
		}

		public void DrawTextWatermark(ITaskProc.CTextOnPageWatermark ptw, Utils.MacrosWrapper mw, ITaskProc.EPageRangeSelection nPageRangeSelection, string sAdoptedPageRange)
		{
			// This checks only for null, not COM validity, and returns silently without logging.
			if (pdDocument == null || ptw == null || mw == null || Utils.StringExtensions.IsNullOrEmpty(sAdoptedPageRange))
				return;

			int nTotalPages;
			try
			{
				nTotalPages = pdDocument.GetNumPages();
			}
			catch (Exception e)
			{
				LogException(e);
				return;
			}

			// The returned numbers are treated as 1-based, which is why nPageNum - 1 is passed to
			// the watermark call below.
			List<int> pageNumbers = Common.GetPagesListFromRanges(nTotalPages, sAdoptedPageRange, false, nPageRangeSelection, 1, (bool)m_LoadingSettings.GetValue("SkipRepeatedPages"), false, ITaskProc.EBookletBinding.Left, System.Drawing.Printing.Duplex.Simplex, 0);

			if (Utils.EnumerableExtensions.IsNullOrEmpty(pageNumbers))
				return;

			object jsObj;
			if (GetJSObject(out jsObj) != RC.s_ok)
				return;

			foreach (int nPageNum in pageNumbers)
			{
				PathGeneratorInfo pgInfo = new PathGeneratorInfo(ITaskProc.ExistingFileActions.CreateNewFile, m_sFileName, "", nPageNum, "", nTotalPages, "", "");
				// The template is rendered once per page, so page-dependent text can differ from
				// page to page. A page whose text renders empty is skipped.
				string sText = Common.RenderWatermarkString(ptw.sTemplate, pgInfo, null, mw);
				if (Utils.StringExtensions.IsNullOrEmpty(sText))
					continue;

				try
				{
					// This alignment of the text itself is always Center, separate from the hAlign
					// and vAlign placement on the page.
					object align = COMHelper.GetCompoundData(jsObj, new string[] { "app", "Constants", "Align", "Center" });

					object font = GetPDFFont(jsObj, ptw.sFontName); //Helv
					double fontSize = (double)ptw.fontSize;
					object fontColor = CreatePDFColor((Color)ptw.fontColor);

					object hAlign = GetPDFAlign(jsObj, ptw.nHorPosition);
					object vAlign = GetPDFAlign(jsObj, ptw.nVertPosition);

					bool bInPerc = (ITaskProc.EUnitMeasure.percents == ptw.offsetSizeUnit) ? true : false;
					// A clockwise 30 stays 30 and is passed as -30. A counter-clockwise 30 becomes
					// 330 and is passed as -330.
					int nAngle = ptw.rotDirection == ITaskProc.ERotationDirection.Clockwise ? ptw.nRotAngleGrad : (360 - ptw.nRotAngleGrad);
					// The same 0-based index is given as both start and end page, so each call
					// stamps exactly one page.
					COMHelper.InvokeMethod(jsObj, "addWaterMarkFromText", new object[] {
						sText,
						align,
						font,
						fontSize,
						fontColor,
						nPageNum - 1,
						nPageNum - 1,
						true,
						true,
						true,
						hAlign,
						vAlign,
						(double)ptw.horOffset,
						(double)ptw.verOffset,
						bInPerc,
						1,
						false,
						-nAngle,
						1
					});
				}
				catch (Exception e)
				{
					// The catch sits inside the loop, so a failure on one page is logged and the
					// remaining pages are still processed.
					LogException(e);
				}
			}
		}

		/// <summary>
		/// Takes a 0-based start page and a page count, and passes the bookmark flag to COM as 1 or
		/// 0.
		/// </summary>
		private RC InsertPages(int nInsertPageAfter, AcrobatDocument srcDocument, int nStartPage, int nNumPages, bool bKeepBookmarks)
		{
			if (!COMHelper.ValidateObject(pdDocument) || srcDocument == null || !COMHelper.ValidateObject(srcDocument.pdDocument))
				return RC.e_generalerror;

			try
			{
				if (pdDocument.InsertPages(nInsertPageAfter, srcDocument.pdDocument, nStartPage, nNumPages, bKeepBookmarks ? 1 : 0))
				{
					return RC.s_ok;
				}
			}
			catch (Exception e)
			{
				LogException(e);
			}

			return RC.e_generalerror;
		}

		public RC InsertPages(int nInsertPagesAfter, AcrobatDocument srcDocument, string sAdoptedPageRange, bool bKeepBookmarks)
		{
			if (System.String.IsNullOrEmpty(sAdoptedPageRange))
				return RC.e_invalidparameters;

			RangesCollection ranges = new RangesCollection();
			ranges.Add(sAdoptedPageRange);
			int nSubRangesQuantity = ranges.GetItemsQuantity();
			if (nSubRangesQuantity < 1)
				return RC.e_invalidparameters;

			// The loop always runs at least once, since a count below 1 returned earlier.
			RC rc = RC.e_generalerror;
			for (int n = 0; n < nSubRangesQuantity; n++)
			{
				// Sub-ranges are 1-based and inclusive. For "3-5", nStartPage is 2 and nNumPages
				// is 5-1-2+1 = 3.
				Range subrange = ranges.GeItem(n);
				int nStartPage = subrange.m_nFirst - 1;
				int nNumPages = subrange.m_nLast - 1 - (subrange.m_nFirst - 1) + 1;
				rc = InsertPages(nInsertPagesAfter, srcDocument, nStartPage, nNumPages, bKeepBookmarks);
				// Stops at the first failure, and pages already inserted for earlier sub-ranges
				// stay in the document.
				if (rc != RC.s_ok)
					break;
				// Moving the insertion point past the pages just added keeps the sub-ranges in
				// their given order.
				nInsertPagesAfter += nNumPages;
			}
			return rc;
		}

		public RC AppendPages(AcrobatDocument srcDocument, string sAdoptedPageRange, bool bKeepBookmarks)
		{
			int nPages = 0;
			RC rc = GetPagesQuantity(ref nPages);
			if (rc != RC.s_ok)
				return rc;

			// Passing nPages - 1 inserts after the last page index. For a 10-page document that is
			// index 9.
			return InsertPages(nPages - 1, srcDocument, sAdoptedPageRange, bKeepBookmarks);
		}

		public RC Save(string sOutFile)
		{
			int nSaveFlags = 1;
			try
			{
				// If pdDocument is null, the dynamic call throws, which lands in the catch and
				// returns e_pdf_save_doc_fail.
				return pdDocument.Save(nSaveFlags, sOutFile) ? RC.s_ok : RC.e_pdf_save_doc_fail;
			}
			catch (Exception e)
			{
				LogException(e);
			}
			return RC.e_pdf_save_doc_fail;
		}

		private string m_sFileName;
		private ITaskProc.CLoadingSettings m_LoadingSettings;
		/// <summary>
		/// Public so that InsertPages can read another instance's document. dynamic means every
		/// call on it is bound at run time.
		/// </summary>
		public dynamic pdDocument;
		public dynamic avDocument;
	};
};

/*
 * Holds the public entry points of the PDFium helper. Convert, print, metadata and page-size
 * requests store their settings on the instance, then hand ProcessFile a lambda that casts the
 * generic exchange object back to its concrete type. CombineFilesList does its own work: it opens
 * each listed file, fixes it, imports the chosen pages into one new document, can copy bookmarks,
 * and saves the result. FillHelperInfo reports which file types each procedure accepts. Two small
 * ref-passed context structs support clearing a stripe bitmap and finding a bookmark title by
 * page.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

using Patagames.Pdf.Net;

using Utils;
using static CaldaZa.ITaskProc;

namespace CaldaZa
{
	public partial class PDFiumHelper : CPrintingBase
	{
		public override RC ConvertFile(ref Convert_DataExchange dataExchange, CLoadingSettings ls)
		{
			// Both fields are instance state shared with the rest of the partial class, so they
			// are set before ProcessFile runs the callback.
			loadingSettings = ls;
			m_MacrosWrapper = dataExchange.mw;

			// The cast inside the lambda succeeds as long as ProcessFile passes back the same
			// exchange object it was given.
			return ProcessFile(dataExchange, (PdfDocument a, CDataExchange b) => ConvertFileInternal(a, (Convert_DataExchange)b));
		}

		public override RC PrintFile(ref Print_DataExchange dataExchange, CLoadingSettings ls)
		{
			loadingSettings = ls;
			m_MacrosWrapper = dataExchange.mw;

			return ProcessFile(dataExchange, (PdfDocument a, CDataExchange b) => PrintFileInternal(a, (Print_DataExchange)b));
		}

		public override RC CombineFilesList(ref Combine_DataExchange dataExchange, CLoadingSettings ls)
		{
			LogMethodEntry();

			loadingSettings = ls;
			m_MacrosWrapper = dataExchange.mw;

			SetLicense();

			m_cbData = new CDataCallback();
			// Progress grains: with JPEG image loading one grain covers the whole run; otherwise
			// each grain lasts 1/n, for example 0.25 for four files.
			if ((bool)ls.GetValue("PDF.LoadImageAsJPEG"))
			{
				m_cbData.grains.Add(new CDataCallback.CGrain { pid = EProcID.CombineList, duration = 1.0M });
			}
			else
			{
				int nInFilesCount = dataExchange.saFilesList.Count();
				decimal gs = 1 / (decimal)nInFilesCount;
				for (int j = 0; j <= nInFilesCount; j++)
				{
					m_cbData.grains.Add(new CDataCallback.CGrain { pid = EProcID.CombineList, duration = gs });
				}
			}
			// Cancellation is checked before the save settings are validated, so a cancelled run
			// returns UserCancelled even with the wrong settings type.
			if (!StartGrainCallback(m_Callback, m_cbData, dataExchange.saFilesList.Count()))
			{
				return RC.UserCancelled;
			}

			// The check needs the exact type, so a subclass of CPDFSaveSettings is rejected as
			// FormatMismatch.
			if (dataExchange.SaveSettings.GetType() != typeof(CPDFSaveSettings))
			{
				return RC.FormatMismatch;
			}

			CPDFSaveSettings options = (CPDFSaveSettings)dataExchange.SaveSettings;
			RC rc = RC.Success;

			try
			{
				using (var dstDoc = PdfDocument.CreateNew())
				{
					// Files divided by 100, rounded, and at least 1. Math.Round rounds half to
					// even, so 250 files gives 2 and 350 gives 4.
					int pageCallbackCount = (int)Math.Round(Math.Max(1, dataExchange.saFilesList.Count() / 100.0));
					for (int fileIdx = 0; fileIdx < dataExchange.saFilesList.Count(); fileIdx++)
					{
						// A null list entry or path leaves filepath null, and it is passed on to
						// the open call as it is.
						string filepath = dataExchange.saFilesList[fileIdx]?.filepath?.Trim("\"", true, StringComparison.OrdinalIgnoreCase);
						if (!StartPageCallback(m_Callback, m_cbData, pageCallbackCount))
						{
							return RC.UserCancelled;
						}

						PdfDocument srcDoc = null;
						// The password is reset for each file, so after the loop it holds the
						// password of the last file opened; the {*SrcPwd} check below relies on
						// this.
						m_sSrcPwdValue = null;
						rc = OpenEncriptedPDF(filepath, loadingSettings, dataExchange.saPassword, ref srcDoc, dataExchange.mw, ref m_sSrcPwdValue, m_logFilepath, m_helperFolder, GenerateContentCallback, m_Callback, m_cbData);
						// Any failure to open or fix a file stops the whole combine; the using
						// block still disposes the destination document.
						if (rc != RC.Success)
						{
							ErrorLog($"Unable to load file: {filepath}");
							return rc;
						}

						rc = PDFiumCommon.ValidateAndFixPDF(ref srcDoc);
						if (rc != RC.Success)
						{
							ErrorLog($"Unable to fix file: {filepath}");
							return rc;
						}

						// Fix the use of [PageRange] when unifying several files.
						string actualPgRange = Common.GetAdoptedPageRange(options.sPageRange, srcDoc.Pages.Count, 1, (bool)loadingSettings?.GetValue("SkipRepeatedPages"));
						if (actualPgRange.Any())
						{
							try
							{
								// The page count before the import is both the insertion index,
								// which appends the pages, and the offset that bookmark copying
								// uses to map source pages to their new positions.
								int nDstDocPageCountBefore = dstDoc.Pages.Count;

								// Add the requested pages.
								dstDoc.Pages.ImportPages(srcDoc, actualPgRange, nDstDocPageCountBefore);

								// get the list of pages taken from the source file
								List<int> actualPages = Common.GetPagesListFromRanges(srcDoc.Pages.Count, options.sPageRange, options.bReverseOrder, options.nPageRangeSelection, 1, (bool)loadingSettings.GetValue("SkipRepeatedPages"));
								// Records on the input entry how many of its pages were taken.
								dataExchange.saFilesList[fileIdx].pages = actualPages.Count();

								// Fix bookmarks:
								if (options.bKeepBookmarks)
								{
									PathGeneratorInfo pgi = new PathGeneratorInfo(options.nOverwriteExistingFile, filepath, "", 0, options.sOutFolder, 0, "", "");
									// srcFilepath is set on a clone rather than on
									// dataExchange.mw, so bookmark title macros see the current
									// source file.
									MacrosWrapper mwModified = dataExchange.mw.Clone();
									mwModified.srcFilepath = filepath;
									PDFiumBookmarks.CopyBookmarksAdv(srcDoc, options.sNewFileBookmarksTitleTemplate, mwModified, dstDoc, pgi, actualPages, nDstDocPageCountBefore, m_logFilepath);
								}
							}
							catch (Exception ex)
							{
								LogException(ex, filepath);
								return RC.PdfSimpleCombineError;
							}
						}

						CloseDoc(ref srcDoc, m_logFilepath);
					}

					// output
					string cOutExt = Common.GetFileExt(dataExchange.SaveSettings);
					PathGeneratorInfo pi = new PathGeneratorInfo(options.nOverwriteExistingFile, dataExchange.sFile, cOutExt, 0, options.sOutFolder, 0, "", "");

					string sOutFile = null;

					// When no output path is generated, an entry with zero length is recorded and
					// Success is returned without saving.
					if (!Common.GenerateFilePath(pi, m_logFilepath, dataExchange.mw, ref sOutFile))
					{
						dataExchange.saOutFilesList.Add(new CFileData(sOutFile, 0, default, dataExchange.mw.Clone(), 0, default, -1));
						return RC.Success;
					}

					InfoLog($"sOutFile = {sOutFile}");

					string password = options.sDstPassword;
					// The placeholder is matched case-insensitively and replaced by the password
					// of the last source file.
					if (string.Compare(password, "{*SrcPwd}", true) == 0)
					{
						// if requires source password
						password = m_sSrcPwdValue;
					}
					rc = SavePDFFile(dstDoc, sOutFile, options, m_helperFolder, password, m_logFilepath);

					if (rc == RC.Success)
					{
						// The output entry with its real file length is added only when the save
						// succeeded.
						dataExchange.saOutFilesList.Add(new CFileData(sOutFile, FileTools.GetFileLength(sOutFile), default, dataExchange.mw.Clone(), 0, default, -1));
					}
					return rc;
				}
			}
			catch (Exception ex)
			{
				// An exception is logged and control falls through to the PdfSimpleCombineError
				// return.
				LogException(ex, null);
			}
			return RC.PdfSimpleCombineError;
		}

		public override RC GetFileMetadata(GetInfo_DataExchange dataExchange, CLoadingSettings ls)
		{
			// Unlike the convert and print entry points, this one does not reset m_MacrosWrapper,
			// so that field keeps its previous value.
			loadingSettings = ls;

			return ProcessFile(dataExchange, (PdfDocument a, CDataExchange b) => GetFileMetadataInternal(a, (GetInfo_DataExchange)b));
		}

		public override RC GetPageSizes(ref GetInfo_DataExchange dataExchange, CLoadingSettings ls)
		{
			loadingSettings = ls;

			return ProcessFile(dataExchange, (PdfDocument a, CDataExchange b) => GetPageSizesInternal(a, (GetInfo_DataExchange)b));
		}

		public override RC FillHelperInfo(AppsInfo appInfo, CHelperInfo dataExchange, CLoadingSettings ls)
		{
			// Only the lists assigned in a case are set. Convert and document info also list
			// target types and info modes, combine outputs only PDF, and the print and page
			// procedures set source types only. Unknown IDs return ProcUnknownProc.
			switch (dataExchange.procedureID)
			{
				case EProcID.GetDocInfo:
				case EProcID.ConvertFile:
					dataExchange.srcFilesList = new List<EFileType>
					{
						EFileType.Pdf,
						EFileType.Png,
						EFileType.Gif,
						EFileType.Tiff,
						EFileType.Bmp,
						EFileType.Jpeg,
						EFileType.Wmf
					};
					dataExchange.dstFilesList = new List<EFileType>
					{
						EFileType.Pdf,
						EFileType.Tiff,
						EFileType.Png,
						EFileType.Jpeg,
						EFileType.Text
					};
					dataExchange.getInfoMode = new List<EGetInfoMode>
					{
						EGetInfoMode.GetPages,
						EGetInfoMode.GetPageSizes,
						EGetInfoMode.GetFileMetadata,
						EGetInfoMode.GetEmbeddedFilesList,
						EGetInfoMode.GetBookmarkList
					};
					return RC.Success;
				case EProcID.ExtractEmbeddedFiles:
					dataExchange.srcFilesList = new List<EFileType>(1)
					{
						EFileType.Pdf
					};
					return RC.Success;
				case EProcID.CombineList:
					dataExchange.srcFilesList = new List<EFileType>
					{
						EFileType.Pdf,
						EFileType.Png,
						EFileType.Gif,
						EFileType.Tiff,
						EFileType.Bmp,
						EFileType.Jpeg,
						EFileType.Wmf
					};
					dataExchange.dstFilesList = new List<EFileType> { EFileType.Pdf };
					return RC.Success;
				case EProcID.Print:
				case EProcID.PageAutoRotate:
				case EProcID.PageSplit:
				case EProcID.AddTextWatermark:
				case EProcID.AddImageWatermark:
				case EProcID.AddTextAnnotation:
				case EProcID.PageResize:
				case EProcID.PageRotate:
				case EProcID.PageGrayscale:
				case EProcID.PagePainter:
				case EProcID.PageAutoCrop:
				case EProcID.AddBarcode:
				case EProcID.PageCropMargins:
				case EProcID.PageCanvasRectangle:
				case EProcID.InsertBlankPages:
				case EProcID.PageRasterize:
				case EProcID.PageTextRemove:
				case EProcID.InsertPageFromFile:
				case EProcID.PrintAsImage:
				case EProcID.PrintDuplex:
				case EProcID.PrintSelectSrcTray:
				case EProcID.PrintSelectSrcTrayByPaperSize:
				case EProcID.PrintInGrayscale:
				case EProcID.PrintAsCollage:
				case EProcID.PrintPaperSizeID:
				case EProcID.PrintOnSeveralSrcTrays:
				case EProcID.PrintZoomLevel:
				case EProcID.PrintInColor:
				case EProcID.PrintDifferentPagesInDifferentColorMode:
				case EProcID.CanPrintWatermark:
				case EProcID.PrintToFile:
					dataExchange.srcFilesList = new List<EFileType>(7)
					{
						EFileType.Pdf,
						EFileType.Png,
						EFileType.Gif,
						EFileType.Tiff,
						EFileType.Bmp,
						EFileType.Jpeg,
						EFileType.Wmf
					};
					return RC.Success;
				default:
					return RC.ProcUnknownProc;
			}
		}

		/// <summary>
		/// Wraps the stripe bitmap so it can be passed by ref to the static helper below.
		/// </summary>
		private struct StripeBitmapContext
		{
			public PdfBitmap stripeBmp;
		}

		private static void ClearStripeBitmap(ref StripeBitmapContext a)
		{
			Graphics backStripeGraphics = null;
			try
			{
				// If the cast or the clear throws, the exception is swallowed and the bitmap is
				// left as it was; the Graphics object is disposed in finally either way.
				backStripeGraphics = Graphics.FromImage((Bitmap)a.stripeBmp.Image);
				backStripeGraphics.Clear(Color.Transparent);
			}
			catch
			{
			}
			finally
			{
				backStripeGraphics?.Dispose();
			}
		}

		private struct BookmarkDocumentContext
		{
			public PdfDocument pdfiumDoc;
		}

		private static bool TryGetBookmarkTitle(int pageIndex, out string title, ref BookmarkDocumentContext a)
		{
			title = null;

			// The first bookmark in enumeration order whose destination page equals pageIndex
			// supplies the title; bookmarks without a destination are skipped.
			if (!a.pdfiumDoc.Bookmarks.IsNullOrEmpty())
			{
				foreach (PdfBookmark item in a.pdfiumDoc.Bookmarks)
				{
					if (item.Destination != null && pageIndex == item.Destination.PageIndex)
					{
						title = item.Title;
						return true;
					}
				}
			}

			return false;
		}
	}
}

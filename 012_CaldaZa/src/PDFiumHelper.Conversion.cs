/*
 * Applies a list of per-page edit operations to an open PDFium document and then writes the result
 * in the format its save settings select. It also lists and extracts files embedded in the
 * document, both from the catalog's name tree and from page file-attachment annotations.
 * ConvertFileInternal passes the member callback data to ConvertFileShared. ConvertFileShared may
 * append a grayscale or rasterize operation, runs ApplyChanges, and then hands the document to one
 * writer. Progress and cancellation go through m_Callback and the callback data, which
 * ApplyChanges and GenerateContentCallback both use. loadingSettings supplies the page-skipping
 * and portfolio-sorting options.
 */
using Patagames.Pdf.Net.Exceptions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using Patagames.Pdf;
using Patagames.Pdf.Net;
using Patagames.Pdf.Enums;
using Patagames.Pdf.Net.Annotations;
using Patagames.Pdf.Net.BasicTypes;
using Utils;

using static CaldaZa.ITaskProc;

namespace CaldaZa
{
	public partial class PDFiumHelper : CPrintingBase
	{
		/// <summary>
		/// Runs each edit operation over the document's pages and returns the first result other
		/// than eOK; pages changed before a failure stay changed. The progress total is pages times
		/// operations, so 10 pages and 3 operations start a grain of 30.
		/// </summary>
		private RC ApplyChanges(ref PdfDocument pdfiumDoc, ref Convert_DataExchange dataExchange, CDataCallback cbData)
		{
			LogMethodEntry();

			// An empty list still starts a zero-length grain, so the progress consumer sees a
			// start before the early success.
			if (dataExchange.EditOperationsList.Any() == false)
			{
				CHelperCallbackBase.StartGrainCallback(m_Callback, cbData, 0);
				return RC.eOK;
			}
			if (CHelperCallbackBase.StartGrainCallback(m_Callback, cbData, pdfiumDoc.Pages.Count * dataExchange.EditOperationsList.Count) == false)
				return RC.eUserInterrupt;
			foreach (var page_action in dataExchange.EditOperationsList)
			{
				// An operation with no page range is skipped for every page.
				if (page_action.sPageRange.IsNullOrEmpty())
					continue;
				// Both counters start at -1 so the first increment gives page 0. They can drift
				// apart because DoPageSplit takes current_page_ind by ref, while current_page only
				// ever counts loop passes.
				int current_page_ind = -1;
				int current_page = -1;
				// The adopted range string feeds both pages_to_adopt and range, and a page must be
				// in both to be edited.
				string PageRange = PDFiumCommon.GetAdoptedPageRange(page_action.sPageRange, pdfiumDoc.Pages.Count, 1, (bool)loadingSettings.GetValue("SkipRepeatedPages"), pdfiumDoc);
				List<int> pages_to_adopt = Common.GetPagesListFromAdoptedRange(PageRange, pdfiumDoc.Pages.Count, false, page_action.nPageRangeSelection);
				RangesCollection range = Common.GetRange(PageRange, pdfiumDoc.Pages.Count, 1, (bool)loadingSettings.GetValue("SkipRepeatedPages"));
				RC rc = RC.eUnknown;
				while (true)
				{
					++current_page;
					++current_page_ind;
					// Pages.Count is read again on every pass, so pages added by a split or insert
					// are still visited.
					if (current_page_ind >= pdfiumDoc.Pages.Count)
						break;
					// The page tick fires before the range test, so skipped pages also count
					// toward progress; a false result means the run was cancelled.
					if (CHelperCallbackBase.StartPageCallback(m_Callback, cbData, 1) == false)
						return RC.eUserInterrupt;
					// Ranges are 1-based. With a range of "2-3", pass 0 tests page 1 and skips it,
					// and passes 1 and 2 test pages 2 and 3 and go on to dispatch.
					if (range.IsItemInCollection((current_page) + 1) == false || !pages_to_adopt.Contains(current_page + 1))
						continue;
					// The match is on the exact runtime type, so a subclass of a listed action
					// falls through to the default case.
					Type actionType = page_action.GetType();
					switch (actionType)
					{
						case Type _ when actionType == typeof(CPageAutoRotate):
						{
							// The page wrapper is disposed after each action. It is copied to
							// pageRef because a using variable is read-only and cannot be passed
							// by ref.
							using (PdfPage page = pdfiumDoc.Pages[current_page_ind])
							{
								PdfPage pageRef = page;
								rc = DoPageAutoRotate(ref pageRef, (CPageAutoRotate)page_action, cbData);

							}
							break;
						}
						case Type _ when actionType == typeof(CTextOnPageWatermark):
						case Type _ when actionType == typeof(CImageFileOnPageWatermark):
						case Type _ when actionType == typeof(CBarcodeOnPageWatermark):
						case Type _ when actionType == typeof(CTextOnPageAnnotation):
						case Type _ when actionType == typeof(CImageOnPageAnnotation):
						{
							using (PdfPage page = pdfiumDoc.Pages[current_page_ind])
							{
								// Each page gets its own clone of mw, so one watermark call cannot
								// change the settings seen on later pages.
								rc = PDFiumWatermark.DoPageWatermark(page, (CPerPageWatermark)page_action, cbData, dataExchange.mw.Clone(),
									current_page_ind, m_logFilepath, m_sSrcFilePath, m_sOutFileExt);
							}
							break;
						}
						case Type _ when actionType == typeof(CPageSplit):
						{
							// The split works on the whole document and may move current_page_ind,
							// which changes the page the loop visits next.
							rc = DoPageSplit(ref pdfiumDoc, ref current_page_ind, (CPageSplit)page_action, cbData);
							break;
						}
						case Type _ when actionType == typeof(CPageRotate):
						{
							using (PdfPage page = pdfiumDoc.Pages[current_page_ind])
							{
								PdfPage pageRef = page;
								rc = DoPageRotate(ref pageRef, (CPageRotate)page_action, cbData);
							}
							break;
						}
						case Type _ when actionType == typeof(CInsertBlankPages):
						{
							// The whole adopted page list is passed as a comma-separated string, so
							// the page loop ends here and the remaining operations still run.
							rc = DoBlankPagesInsert(pdfiumDoc, (CInsertBlankPages)page_action, cbData, String.Join(",", pages_to_adopt));
							current_page_ind = pdfiumDoc.Pages.Count;
							break;
						}
						case Type _ when actionType == typeof(CInsertPageFromFile):
						{
							// This also takes all pages at once and ends the page loop.
							rc = DoInsertPageFromFile(pdfiumDoc, dataExchange, (CInsertPageFromFile)page_action, cbData, string.Join<int>(",", pages_to_adopt));
							current_page_ind = pdfiumDoc.Pages.Count;
							break;
						}
						case Type _ when actionType == typeof(CPagePainter):
						{
							using (PdfPage page = pdfiumDoc.Pages[current_page_ind])
							{
								PdfPage pageRef = page;
								rc = DoPagePainter(ref pageRef, (CPagePainter)page_action, cbData);

							}
							break;
						}
						case Type _ when actionType == typeof(CPageAutoCrop):
						{
							using (PdfPage page = pdfiumDoc.Pages[current_page_ind])
							{
								PdfPage pageRef = page;
								rc = PDFiumCrops.DoPageAutocrop(ref pageRef, (CPageAutoCrop)page_action, cbData, loadingSettings);
								// With bIgnoreAnyError set, an autocrop failure is logged as a
								// warning and the loop carries on as if it had succeeded.
								if (rc != RC.eOK && ((CPageAutoCrop)page_action).bIgnoreAnyError)
								{
									WarningLog("AutoCrop error \"" + rc.GetDescription() + "\" was ignored due to IgnoreAnyError=true");
									rc = RC.eOK;
								}
							}
							break;
						}
						case Type _ when actionType == typeof(CPageCropMargins):
						{
							using (PdfPage page = pdfiumDoc.Pages[current_page_ind])
							{
								PdfPage pageRef = page;
								rc = PDFiumCrops.DoPageCropMargins(ref pageRef, (CPageCropMargins)page_action, cbData);
							}
							break;
						}
						case Type _ when actionType == typeof(CPageCanvasRectangle):
						{
							using (PdfPage page = pdfiumDoc.Pages[current_page_ind])
							{
								PdfPage pageRef = page;
								rc = PDFiumCrops.DoPageCanvasRectangle(ref pageRef, (CPageCanvasRectangle)page_action, cbData);
							}
							break;
						}
						case Type _ when actionType == typeof(CPageRasterize):
						{
							using (PdfPage page = pdfiumDoc.Pages[current_page_ind])
							{
								PdfPage pageRef = page;
								rc = DoPageRasterize(ref pageRef, (CPageRasterize)page_action, cbData);
							}
							break;
						}
						case Type _ when actionType == typeof(CPageResize):
						{
							using (PdfPage page = pdfiumDoc.Pages[current_page_ind])
							{
								PdfPage pageRef = page;
								rc = DoPageResize(ref pageRef, (CPageResize)page_action, cbData);
							}
							break;
						}
						case Type _ when actionType == typeof(CPageGrayscale):
						{
							using (PdfPage page = pdfiumDoc.Pages[current_page_ind])
							{
								PdfPage pageRef = page;
								rc = DoPageGrayscale(ref pageRef, (CPageGrayscale)page_action, cbData);
							}
							break;
						}
						case Type _ when actionType == typeof(CPageBlackAndWhite):
						{
							using (PdfPage page = pdfiumDoc.Pages[current_page_ind])
							{
								PdfPage pageRef = page;
								rc = DoPageBlackAndWhite(ref pageRef, (CPageBlackAndWhite)page_action, cbData);
							}
							break;
						}
						case Type _ when actionType == typeof(CPageTextRemove):
						{
							using (PdfPage page = pdfiumDoc.Pages[current_page_ind])
							{
								PdfPage pageRef = page;
								rc = DoPageTextRemove(ref pageRef, (CPageTextRemove)page_action, cbData);
							}
							break;
						}
						default:
							// An unknown operation fails only when at least one page is in its
							// range; if none is, it is skipped without error.
							rc = RC.eConvPerPageActionUnsupported;
							break;
					}
					if (rc != RC.eOK)
						return rc;
				}
			}
			return RC.eOK;
		}

		/// <summary>
		/// Checks the output type and, for PDF output, appends one extra page operation: grayscale
		/// wins over rasterize. It then applies the edits and dispatches on the exact settings
		/// type. The append changes the caller's list, so calling this again with the same exchange
		/// object adds the operation twice.
		/// </summary>
		public RC ConvertFileShared(ref PdfDocument pdfiumDoc, ref Convert_DataExchange dataExchange, CDataCallback cbData)
		{
			LogMethodEntry();

			// An unknown output extension fails before any page is touched.
			if (Common.GetFileExt(dataExchange.SaveSettings) == null)
				return RC.eConvOutputFileTypeUnknown;
			if (dataExchange.SaveSettings?.GetType() == typeof(CPDFSaveSettings))
			{
				var ss = (CPDFSaveSettings)dataExchange.SaveSettings;
				if (ss.bGrayScale)
				{
					dataExchange.EditOperationsList.Add(new CPageGrayscale(){nResolution = ss.nResolution});
				}
				else if (ss.bRasterize)
				{
					dataExchange.EditOperationsList.Add(new CPageRasterize(){nResolution = ss.nResolution, bUseAntialiasing = ss.bUseAntialiasing, nJPEGQuality = ss.nJPEGQuality});
				}
			}
			// Edits run outside the try block, so exceptions from ApplyChanges propagate to the
			// caller instead of becoming eConvert_Failed.
			RC rc = ApplyChanges(ref pdfiumDoc, ref dataExchange, cbData);
			if (rc != RC.eOK)
				return rc;
			// Exceptions from any writer are logged against the source file and reported as
			// eConvert_Failed.
			try
			{
				Type st = dataExchange.SaveSettings.GetType();
				if (st == typeof(CPDFSaveSettings))
				{
					return SaveAsPDF(pdfiumDoc, dataExchange, cbData);
				}
				// JPEG, TIFF and PNG output all go through the same page renderer.
				if (st == typeof(CJPEGSaveSettings) || st == typeof(CTIFFSaveSettings) || st == typeof(CPNGSaveSettings))
				{
					return RenderPagesGP(pdfiumDoc, dataExchange, cbData);
				}
				if (st == typeof(CTEXTSaveSettings))
				{
					return SaveAsTXT(pdfiumDoc, dataExchange, cbData);
				}
				return RC.eConvOutputFormatUnsupported;
			}
			catch (Exception ex)
			{
				LogException(ex, dataExchange.sFile);
				return RC.eConvert_Failed;
			}
		}

		private RC ConvertFileInternal(PdfDocument pdfiumDoc, Convert_DataExchange dataExchange)
		{
			// The ref arguments bind to this method's own parameters, so any reassignment inside
			// ConvertFileShared is not seen by the caller.
			return ConvertFileShared(ref pdfiumDoc, ref dataExchange, m_cbData);
		}

		/// <summary>
		/// Rebuilds saEmbeddedFilesList with the name and decoded size of each embedded file. It
		/// reads the catalog's EmbeddedFiles name tree first and then every FileAttachment
		/// annotation. Any exception leaves whatever was added so far and returns
		/// eGetEmbeddedFiles_Failed.
		/// </summary>
		private RC GetEmbeddedFilesListInternal(PdfDocument pdfiumDoc, GetInfo_DataExchange dataExchange)
		{
			dataExchange.saEmbeddedFilesList.Clear();
			try
			{
				if (pdfiumDoc.Root.ContainsKey("Names") == true) // https://www.pdfsharp.net/wiki/EmbeddedFiles.ashx?frmtid=1&diid=1
				{
					PdfTypeDictionary pdfRootNames = pdfiumDoc.Root["Names"].As<PdfTypeDictionary>();
					if (pdfRootNames.ContainsKey("EmbeddedFiles") == true)
					{
						PdfTypeDictionary pdfEmbeddedFiles = pdfRootNames["EmbeddedFiles"].As<PdfTypeDictionary>();
						if (pdfEmbeddedFiles.ContainsKey("Names") == true)
						{
							PdfTypeArray pdfEMFiles_Names = pdfEmbeddedFiles["Names"].As<PdfTypeArray>();
							// The Names array alternates key and file specification, so the loop
							// steps by 2 and reads the spec at i + 1. For example, [k0, spec0, k1,
							// spec1] is read at i = 0 and i = 2.
							for (int i = 0; i < pdfEMFiles_Names.Count; i += 2)
							{
								PdfTypeDictionary dictFileSpecification = pdfEMFiles_Names[i + 1].As<PdfTypeDictionary>();
								string sFilename = null;
								// The UF name is preferred over F, and an entry with neither stays
								// null and is skipped below.
								if (dictFileSpecification.ContainsKey("UF") == true)
								{
									sFilename = dictFileSpecification["UF"].As<PdfTypeString>().UnicodeString;
								}
								else if (dictFileSpecification.ContainsKey("F") == true)
								{
									sFilename = dictFileSpecification["F"].As<PdfTypeString>().UnicodeString;
								}
								if (sFilename.IsNullOrEmpty() == false)
								{
									PdfTypeStream pdfEmbeddedFile = dictFileSpecification["EF"].As<PdfTypeDictionary>()["F"].As<PdfTypeStream>();
									// The whole stream is decoded only to record its length.
									byte[] pdfData = pdfEmbeddedFile.DecodedData;
									dataExchange.saEmbeddedFilesList.Add(new CFileData(sFilename, pdfData.Length, default, dataExchange.mw.Clone(), 0, default, -1));
								}
							}
						}
					}
				}
				// Attachment annotations have no empty-name check; if UF is absent, F is read
				// directly.
				foreach (PdfPage page in pdfiumDoc.Pages)
				{
					if (page.Dictionary.ContainsKey("Annots") == true)
					{
						PdfTypeArray pdfAnnots = page.Dictionary["Annots"].As<PdfTypeArray>();
						if (pdfAnnots != null)
						{
							foreach (PdfTypeBase item in pdfAnnots)
							{
								PdfTypeDictionary annot = item.As<PdfTypeDictionary>();
								if (("FileAttachment") == annot["Subtype"].As<PdfTypeName>().Value)
								{
									PdfTypeDictionary dictFileSpecification = annot["FS"].As<PdfTypeDictionary>();
									string sFilename = null;
									if (dictFileSpecification.ContainsKey("UF") == true)
										sFilename = dictFileSpecification["UF"].As<PdfTypeString>().UnicodeString;
									else
										sFilename = dictFileSpecification["F"].As<PdfTypeString>().UnicodeString;
									PdfTypeStream pdfEmbeddedFile = dictFileSpecification["EF"].As<PdfTypeDictionary>()["F"].As<PdfTypeStream>();
									byte[] pdfData = pdfEmbeddedFile.DecodedData;
									dataExchange.saEmbeddedFilesList.Add(new CFileData(sFilename, pdfData.Length, default, dataExchange.mw.Clone(), 0, default, -1));
								}
							}
						}
					}
				}

				return RC.eOK;
			}
			catch (Exception ex)
			{
				LogException(ex, dataExchange.sFile);
			}
			return RC.eGetEmbeddedFiles_Failed;
		}

		/// <summary>
		/// Writes every embedded file whose name passes the include and exclude masks into
		/// sOutFolder under a unique name. It records the written path, size, modification date and
		/// optional portfolio index. It uses the same two sources as the listing method, and any
		/// exception returns eConvert_Failed with the files already written left on disk.
		/// </summary>
		private RC ExtractEmbeddedFilesInternal(PdfDocument pdfiumDoc, Extract_DataExchange dataExchange)
		{
			string sSortPortfolioFiles = (string)loadingSettings.GetValue("PDF.PortfolioFilesSorting");
			// Lower-casing makes the later "index" test case-insensitive.
			if (sSortPortfolioFiles.IsNullOrEmpty() == false)
				sSortPortfolioFiles = sSortPortfolioFiles.ToLower();
			try
			{
				if (pdfiumDoc.Root.ContainsKey("Names") == true) // https://www.pdfsharp.net/wiki/EmbeddedFiles.ashx?frmtid=1&diid=1
				{
					PdfTypeDictionary pdfRootNames = pdfiumDoc.Root["Names"].As<PdfTypeDictionary>();
					if (pdfRootNames.ContainsKey("EmbeddedFiles") == true)
					{
						PdfTypeDictionary pdfEmbeddedFiles = pdfRootNames["EmbeddedFiles"].As<PdfTypeDictionary>();
						if (pdfEmbeddedFiles.ContainsKey("Names") == true)
						{
							PdfTypeArray pdfEMFiles_Names = pdfEmbeddedFiles["Names"].As<PdfTypeArray>();
							for (int i = 0; i < pdfEMFiles_Names.Count; i += 2)
							{
								PdfTypeDictionary dictFileSpecification = pdfEMFiles_Names[i + 1].As<PdfTypeDictionary>();
								string sFilename = null;
								if (dictFileSpecification.ContainsKey("UF") == true)
								{
									sFilename = dictFileSpecification["UF"].As<PdfTypeString>().UnicodeString;
								}
								else if (dictFileSpecification.ContainsKey("F") == true)
								{
									sFilename = dictFileSpecification["F"].As<PdfTypeString>().UnicodeString;
								}
								// The two if statements have no braces between them, so a file is
								// extracted only when it has a name and it passes the masks.
								if (sFilename.IsNullOrEmpty() == false)
								if (Common.CheckFileByMasks(sFilename, dataExchange.saAttachmentFilesIncludeMasks, dataExchange.saAttachmentFilesExcludeMasks))
								{
									PdfTypeStream pdfEmbeddedFile = dictFileSpecification["EF"].As<PdfTypeDictionary>()["F"].As<PdfTypeStream>();
									byte[] pdfData = pdfEmbeddedFile.DecodedData;
									string sFileName = FileTools.GetFileName(sFilename);
									string sFileExt = FileTools.GetFileExt(sFilename);
									// A missing extension becomes empty here, whereas annotation
									// attachments fall back to ".pdf" below.
									if (sFileExt.IsNullOrEmpty())
										sFileExt = "";
									// Name-tree files go through the shared naming helper, while
									// annotation files keep their own name and extension.
									string sExtractedFileName = Common.СreateTheNameOfExtractedFile(dataExchange, sFileName + sFileExt);
									string sExtractFile_destFileName = FileTools.CombinePath(dataExchange.sOutFolder, sExtractedFileName);
									string sExtractFile_destFileName_unique = FileTools.CreateUnicueFileName(ref sExtractFile_destFileName, false, 218);
									File.WriteAllBytes(sExtractFile_destFileName_unique, pdfData);
									// Without Params/ModDate, the date stays at DateTime's default
									// value.
									DateTime modifiedDate = new DateTime();
									if (pdfEmbeddedFile.Dictionary.ContainsKey("Params") == true)
									{
										PdfTypeDictionary pdfTypeDate = pdfEmbeddedFile.Dictionary["Params"].As<PdfTypeDictionary>();
										if (pdfTypeDate.ContainsKey("ModDate") == true)
											modifiedDate = PDFiumCommon.PDFDate2Date(pdfTypeDate["ModDate"].As<PdfTypeString>());
									}
									// With index sorting, a file whose collection item carries an
									// Index stores that value; every other file is stored with 0.
									if (sSortPortfolioFiles == "index")
									{
										if (dictFileSpecification.ContainsKey("CI"))
										{
											PdfTypeDictionary pdfCI = dictFileSpecification["CI"].As<PdfTypeDictionary>();
											if (pdfCI.ContainsKey("Index"))
											{
												int nIdx = pdfCI["Index"].As<PdfTypeNumber>().IntValue;
												dataExchange.saExtractedFilesList.Add(new CFileData(sExtractFile_destFileName_unique, pdfData.Length, modifiedDate, dataExchange.mw.Clone(), nIdx, default, -1));
												// The continue skips the plain add below, so each
												// file is added exactly once.
												continue;
											}
										}
									}
									dataExchange.saExtractedFilesList.Add(new CFileData(sExtractFile_destFileName_unique, pdfData.Length, modifiedDate, dataExchange.mw.Clone(), 0, default, -1));
								}
							}
						}
					}
				}
				foreach (PdfPage page in pdfiumDoc.Pages)
				{
					if (page.Dictionary.ContainsKey("Annots") == true)
					{
						PdfTypeArray pdfAnnots = page.Dictionary["Annots"].As<PdfTypeArray>();
						if (pdfAnnots != null)
						{
							foreach (PdfTypeBase item in pdfAnnots)
							{
								PdfTypeDictionary annot = item.As<PdfTypeDictionary>();
								if (("FileAttachment") == annot["Subtype"].As<PdfTypeName>().Value)
								{
									PdfTypeDictionary dictFileSpecification = annot["FS"].As<PdfTypeDictionary>();
									string sFilename = null;
									if (dictFileSpecification.ContainsKey("UF") == true)
										sFilename = dictFileSpecification["UF"].As<PdfTypeString>().UnicodeString;
									else
										sFilename = dictFileSpecification["F"].As<PdfTypeString>().UnicodeString;
									if (Common.CheckFileByMasks(sFilename, dataExchange.saAttachmentFilesIncludeMasks, dataExchange.saAttachmentFilesExcludeMasks))
									{
										PdfTypeStream pdfEmbeddedFile = dictFileSpecification["EF"].As<PdfTypeDictionary>()["F"].As<PdfTypeStream>();
										byte[] pdfData = pdfEmbeddedFile.DecodedData;
										string sFileName = FileTools.GetFileName(sFilename);
										string sFileExt = FileTools.GetFileExt(sFilename);
										if (string.IsNullOrEmpty(sFileExt))
											sFileExt = ".pdf";
										string sExtractFile_destFileName = FileTools.CombinePath(dataExchange.sOutFolder, sFileName + sFileExt);
										string sExtractFile_destFileName_unique = FileTools.CreateUnicueFileName(ref sExtractFile_destFileName, true, 218);
										File.WriteAllBytes(sExtractFile_destFileName_unique, pdfData);
										DateTime modifiedDate = new DateTime();
										if (pdfEmbeddedFile.Dictionary.ContainsKey("Params") == true)
										{
											PdfTypeDictionary pdfTypeDate = pdfEmbeddedFile.Dictionary["Params"].As<PdfTypeDictionary>();
											if (pdfTypeDate.ContainsKey("ModDate") == true)
												modifiedDate = PDFiumCommon.PDFDate2Date(pdfTypeDate["ModDate"].As<PdfTypeString>());
										}
										// Annotation attachments always take portfolio index 0, so
										// they sort ahead of any indexed portfolio entries.
										dataExchange.saExtractedFilesList.Add(new CFileData(sExtractFile_destFileName_unique, pdfData.Length, modifiedDate, dataExchange.mw.Clone(), 0, default, -1));
									}
								}
							}
						}
					}
				}
				if (dataExchange.saExtractedFilesList.Any())
				{
					if (sSortPortfolioFiles == "index")
					{
						// List.Sort is not stable, so files with equal indexes, such as several
						// with 0, may come out in any order. Indexes 3 and 1 plus one annotation
						// file end up ordered 0, 1, 3.
						dataExchange.saExtractedFilesList.Sort(delegate(CFileData x, CFileData y)
							{
								return x.m_nPortfolioIndex.CompareTo(y.m_nPortfolioIndex);
							});
					}
				}

				return RC.eOK;
			}
			catch (Exception ex)
			{
				LogException(ex, dataExchange.sFile);
			}
			return RC.eConvert_Failed;
		}
		
		/// <summary>
		/// Throttles content-generation progress: without a callback it always continues, and
		/// otherwise only calls where Common.DivRemainder(current, 300) is zero reach the handler.
		/// The stage is set to Alive first, and the handler's result is returned unchanged, so a
		/// false result from it is what this method returns.
		/// </summary>
		public bool GenerateContentCallback(System.IntPtr userData, int current, int total)
		{
			if (m_Callback == null)
				return true;
			if (Common.DivRemainder(current, 300) != 0)
				return true;
			m_cbData.ps = CDataCallback.EProcStage.Alive;
			return CHelperCallbackBase.CallbackHandler(m_Callback, m_cbData);
		}
	}
}

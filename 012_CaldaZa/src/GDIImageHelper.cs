/*
 * Opens raster image files with System.Drawing and serves page counting, color and empty-page
 * analysis, conversion to PNG, JPEG or TIFF with optional per-page edits, and printing. Each
 * public override stores the loading settings and macros wrapper, then calls ProcessFile, which
 * sets up progress grains, opens the image through OpenFile, runs the matching internal worker and
 * closes the image afterwards. Conversion runs ApplyChanges first, which may swap the open image
 * for a temporary TIFF holding the edited pages. Printing keeps its page list, current position
 * and image in fields so that the QueryPageSettings and PrintPage event handlers can step through
 * the pages one event at a time.
 */
using GPInterfaceNET;
using Patagames.Pdf.Net;
using PdfSharp.Pdf;
using System;
using System.Collections.Generic;
using System.Printing;
using System.Drawing.Printing;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Linq;

using TaskProcessor.Communicator;

namespace CaldaZa
{
	/// <summary>
	/// Summary description for CGDIImageHelper.
	/// </summary>
	class GDIImageHelper : CPrintingBase
	{
		/// <summary>
		/// Holder that binds GPHelper.GPCallbackAdaper to this instance; its Callback is passed to
		/// every SaveToFileViaGP call, and Dispose releases it.
		/// </summary>
		private Utils.UnmanagedCallbackHolder<GPInterface.GPCallback> m_gch;
		/// <summary>
		/// Image being printed. PrintFileInternal sets it before printing starts and the print
		/// event handlers read it; ProcessFile, not the printing code, closes it.
		/// </summary>
		private Image m_PRN_gdiImg;
		/// <summary>
		/// Frame dimension used to select frames of m_PRN_gdiImg during printing. It is set from
		/// the file extension in PrintFileInternal.
		/// </summary>
		private FrameDimension m_PRN_nSrcFrameDimensionID;
		/// <summary>
		/// Macros wrapper stored by the public entry points and passed to the print-in watermarks
		/// in PrintPage.
		/// </summary>
		private Utils.MacrosWrapper m_MacrosWrapper0;
			
		public GDIImageHelper(string helperFolder, ITaskProc.CGlobalSettings gs
		                      , CPrintersAbilities pa
		)
		{
			// The base initialisation runs first, so the helper folder, log path and settings are
			// in place before the callback holder is built.
			InitHelperBase(this.GetType().Name,helperFolder, gs, pa);
			m_Callback = gs.Callback;
			// Creates the callback holder once per instance; all GP save calls in this class share
			// it.
			m_gch = new Utils.UnmanagedCallbackHolder<GPInterface.GPCallback>(GPHelper.GPCallbackAdaper, this);
		}
		
		/// <summary>
		/// Releases only the callback holder. Images are closed after each call by ProcessFile and
		/// CloseDoc, not here.
		/// </summary>
		public override void Dispose()
		{
			if(m_gch != null)
				m_gch.Dispose();
		}
		
		internal static FrameDimension GetFrameDimensionID(string ext)
		{
			// The comparison ignores case and accepts null. ".GIF" selects the time dimension,
			// where animation frames count as pages; any other extension, or null, selects the
			// page dimension used by multi-page TIFFs.
			return (ext?.ToLowerInvariant() == ".gif")
				? FrameDimension.Time
				: FrameDimension.Page;
		}
	
		internal static ImageCodecInfo GetEncoder(ImageFormat format)
		{
			// Scans the codec list for the entry whose FormatID matches the format's Guid, and
			// returns null when none matches.
			ImageCodecInfo[] codecs = ImageCodecInfo.GetImageDecoders();
			foreach (ImageCodecInfo codec in codecs)
			{
				if (codec.FormatID == format.Guid)
				{
					return codec;
				}
			}
			return null;
		}
		
		public static Utils.RC FillColorInfoPageListInternal(Image gdiImg
		                                                                     , string sFile
		                                                                     , string sFileExt
		                                                                     , string sLogFilePath
		                                                                     , string sPageRange
		                                                                     , ref List<Tuple<int, bool>> colorInfoPageList
		                                                                     , decimal minColorPixelsQtyPercentThresold
		                                                                     , decimal minColorChannelsDifferencePercentThresold
		                                                                     , bool bSkipRepeatedPages
		)
		{
			// Expands sPageRange into a list of page numbers and analyses each distinct page once
			// with GDIImageAnalyzer.IsPageColor. It appends one (page, isColor) tuple for every
			// listed occurrence, repeats included. The first failing analysis returns its code at
			// once, and the tuples added before it stay in the list.
			if(sPageRange == null)
				sPageRange = "all";
			var resultsFromAnalyzing = new Dictionary<int, bool>();
			var processedPagesList = new List<int>();
			// The page count is the frame count in the dimension chosen for the extension, so a
			// GIF's pages are its animation frames.
			int nTotalPages = gdiImg.GetFrameCount(GetFrameDimensionID(sFileExt));
			// Whole-document range 1..N, used both for the "all pages" marker and to limit the
			// requested ranges.
			Range tmpRange = new Range(1, nTotalPages);
			// The null case is handled above, before the frame count; an empty string is also
			// turned into "all" here.
			if(sPageRange.Length == 0) sPageRange = "all";
			var pagesListOfRanges = new RangesCollection();
			pagesListOfRanges.Add(Common.GetAdoptedPageRange(sPageRange, nTotalPages, 1, bSkipRepeatedPages));
			int nRangesQuantity = pagesListOfRanges.GetItemsQuantity();
			for(int i = 0; i < nRangesQuantity; i++)
			{
				Range tmpRange2 = pagesListOfRanges.GeItem(i);
				// A range with first 0 and last -1 is the marker for the whole document and is
				// replaced by 1..N. Any other range is combined with 1..N through IntersectionWith
				// before its pages are added.
				if((0 == tmpRange2.m_nFirst) && (-1 == tmpRange2.m_nLast))
				{
					Common.AddRangeToList(tmpRange, ref processedPagesList);
				}
				else
				{
					Range tmpRange3 = tmpRange2.IntersectionWith(tmpRange);
					Common.AddRangeToList(tmpRange3, ref processedPagesList);
				}
			}
			foreach(int pageNum in processedPagesList)
			{
				// Results are cached by page number, so a page listed twice is analysed only once
				// but still reported twice.
				if(!resultsFromAnalyzing.ContainsKey(pageNum))
				{
					var isPageColor = false;
					var rc = GDIImageAnalyzer.IsPageColor
						(gdiImg
						 , sFile
						 , sFileExt
						 , pageNum
						 , sLogFilePath
						 , ref isPageColor
						 , minColorPixelsQtyPercentThresold
						 , minColorChannelsDifferencePercentThresold
						);
					// Stops at the first analyser failure and returns its code unchanged; pages
					// after it are not examined.
					if(Utils.RC.SUCCESS != rc)
					{
						return rc;
					}
					resultsFromAnalyzing[pageNum] = isPageColor;
				}
				// Reads from the cache rather than from isPageColor, so repeated pages get the
				// result of their first analysis.
				colorInfoPageList.Add(new Tuple<int, bool>(pageNum, resultsFromAnalyzing[pageNum]));
			} // foreach(int pageNum in processedPagesList)
			return Utils.RC.SUCCESS;
		}
		
		public static Utils.RC CalculateColorPagesQuantityGDI(Image gdiImg
		                                                                     , string sFile
		                                                                     , string sFileExt
		                                                                     , string sLogFilePath
		                                                                     , string sPageRange
		                                                                     , ref int nColorPages //num of real color pages
		                                                                     , ref int nGrayPages //num of gray pages
		                                                                     , decimal minColorPixelsQtyPercentThresold
		                                                                     , decimal minColorChannelsDifferencePercentThresold
		                                                                     , bool bSkipRepeatedPages
		)
		{
			// Both counters are reset first. On an early failure they keep the counts made up to
			// the failing page.
			nColorPages = 0;
			nGrayPages = 0;
			if(sPageRange == null)
				sPageRange = "all";
			// Uses the same range expansion and per-page cache as FillColorInfoPageListInternal,
			// but counts the results instead of listing them.
			var resultsFromAnalyzing = new Dictionary<int, bool>();
			var processedPagesList = new List<int>();
			int nTotalPages = gdiImg.GetFrameCount(GetFrameDimensionID(sFileExt));
			Range tmpRange = new Range(1, nTotalPages);
			if(sPageRange.Length == 0) sPageRange = "all";
			var pagesListOfRanges = new RangesCollection();
			pagesListOfRanges.Add(Common.GetAdoptedPageRange(sPageRange, nTotalPages, 1, bSkipRepeatedPages));
			int nRangesQuantity = pagesListOfRanges.GetItemsQuantity();
			for(int i = 0; i < nRangesQuantity; i++)
			{
				Range tmpRange2 = pagesListOfRanges.GeItem(i);
				if((0 == tmpRange2.m_nFirst) && (-1 == tmpRange2.m_nLast))
				{
					Common.AddRangeToList(tmpRange, ref processedPagesList);
				}
				else
				{
					Range tmpRange3 = tmpRange2.IntersectionWith(tmpRange);
					Common.AddRangeToList(tmpRange3, ref processedPagesList);
				}
			}
			foreach(int pageNum in processedPagesList)
			{
				if(!resultsFromAnalyzing.ContainsKey(pageNum))
				{
					var isPageColor = false;
					var rc = GDIImageAnalyzer.IsPageColor
						(gdiImg
						 , sFile
						 , sFileExt
						 , pageNum
						 , sLogFilePath
						 , ref isPageColor
						 , minColorPixelsQtyPercentThresold
						 , minColorChannelsDifferencePercentThresold
						);
					if(Utils.RC.SUCCESS != rc)
					{
						return rc;
					}
					resultsFromAnalyzing[pageNum] = isPageColor;
				}
				// Each occurrence in the list counts once. For a list 1,2,2 where only page 2 is
				// color, the result is nColorPages = 2 and nGrayPages = 1.
				if(resultsFromAnalyzing[pageNum])
				{
					nColorPages++;
				}
				else
				{
					nGrayPages++;
				}
			} // foreach(int pageNum in processedPagesList)
			return Utils.RC.SUCCESS;
		}

		Utils.RC CalculateColorPagesQuantityInternal(Image gdiImg, ITaskProc.GetInfo_DataExchange dataExchange)
		{
			// Only the color and gray counters are filled by this path; nPages is cleared and
			// stays 0.
			dataExchange.nPages = 0;
			// Stays UNEXPECTED_SITUATION when an exception is caught, for example a missing or
			// non-bool SkipRepeatedPages setting, whose cast throws inside the try.
			Utils.RC rc = Utils.RC.UNEXPECTED_SITUATION;
			try
			{
				// The extension comes from the source file name, so the frame dimension follows
				// the file type and not the decoded content.
				rc = GDIImageHelper.CalculateColorPagesQuantityGDI
					(gdiImg
					 , dataExchange.sFile
					 , FileTools.GetFileExt(dataExchange.sFile)
					 , m_logFilepath
					 , dataExchange.sPageRange
					 , ref dataExchange.nColorPages
					 , ref dataExchange.nGrayPages
					 , dataExchange.minColorPixelsQtyPercentThreshold
					 , dataExchange.minColorChannelsDifferencePercentThreshold
					 , (bool)(loadingSettings.GetValue("SkipRepeatedPages"))
					);
			}
			catch(Exception ex)
			{
				LogException(ex, dataExchange.sFile);
			}
			return rc;
		}
		
		Utils.RC FillColorInfoPageListInternal(Image gdiImg, ITaskProc.GetInfo_DataExchange dataExchange)
		{
			// A fresh list is created on every call, so results from an earlier call on the same
			// data exchange are not carried over.
			dataExchange.colorInfoPageList = new List<Tuple<int, bool>>();
			Utils.RC rc = Utils.RC.UNEXPECTED_SITUATION;
			try
			{
				rc = GDIImageHelper.FillColorInfoPageListInternal
					(gdiImg
					 , dataExchange.sFile
					 , FileTools.GetFileExt(dataExchange.sFile)
					 , m_logFilepath
					 , dataExchange.sPageRange
					 , ref dataExchange.colorInfoPageList
					 , dataExchange.minColorPixelsQtyPercentThreshold
					 , dataExchange.minColorChannelsDifferencePercentThreshold
					 , (bool)(loadingSettings.GetValue("SkipRepeatedPages"))
					);
			}
			catch(Exception ex)
			{
				LogException(ex, dataExchange.sFile);
			}
			return rc;
		}

		/// <summary>
		/// Fills dataExchange.nPages with the number of pages selected by the range, as computed by
		/// Common.CalculateTotalPagesQuantity from the frame count. Any exception is logged and
		/// reported as UNEXPECTED_SITUATION with nPages left at 0.
		/// </summary>
		Utils.RC CalculateTotalPagesQuantityInternal(Image gdiImg, ITaskProc.GetInfo_DataExchange dataExchange)
		{
			dataExchange.nPages = 0;
			Utils.RC rc = Utils.RC.UNEXPECTED_SITUATION;
			try
			{
				int nTotalPages = gdiImg.GetFrameCount(GetFrameDimensionID(FileTools.GetFileExt(dataExchange.sFile)));
				dataExchange.nPages = Common.CalculateTotalPagesQuantity(nTotalPages, dataExchange.sPageRange, 1, false);
				rc = Utils.RC.SUCCESS;
			}
			catch(Exception ex)
			{
				LogException(ex, dataExchange.sFile);
			}
			return rc;
		}
		
		Utils.RC CombineToTIFFFile(List<CBitmapData> imagesList
		                           , ITaskProc.Convert_DataExchange dataExchange
		                           , ref ITaskProc.CDataCallback cbData
		)
		{
			// Requires exactly CTIFFSaveSettings; the type test is exact, so a derived settings
			// type is rejected as unsupported.
			if (dataExchange.SaveSettings.GetType() != typeof(ITaskProc.CTIFFSaveSettings))
				return Utils.RC.FILE_FORMAT_NOT_SUPPORTED;
			ITaskProc.CTIFFSaveSettings tsss = (ITaskProc.CTIFFSaveSettings)dataExchange.SaveSettings;
			string sDstFileExt = Common.GetFileExt(tsss);
			// Builds one output path for the whole list, because every image in imagesList goes
			// into the same TIFF.
			PathGeneratorInfo pgi = new PathGeneratorInfo(tsss.nOverwriteExistingFile, dataExchange.sFile, sDstFileExt, 0, tsss.sOutFolder, 0,	"", "");
			string sOutFile = null;
			// When GenerateFilePath returns false, nothing is written: the path is recorded with
			// length 0 and the call reports success.
			if(!Common.GenerateFilePath(pgi, m_logFilepath, dataExchange.mw, ref sOutFile))
			{
				dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(sOutFile, 0, new DateTime(), dataExchange.mw.Clone(), 0, new DateTime(), -1));
				return Utils.RC.SUCCESS;
			}
			
			var rc2 = Utils.RC.SUCCESS;
			try
			{
				// Starts a progress grain with one step per image. A refusal from the callback
				// aborts before anything is written.
				if(!CHelperCallbackBase.StartGrainCallback(m_Callback, cbData, imagesList.Count))
					return Utils.RC.OPERATION_ABORTED;
				foreach(var bitmapData in imagesList)
				{
					if(!CHelperCallbackBase.StartPageCallback(m_Callback, cbData, 1))
						return Utils.RC.OPERATION_ABORTED;
					
					// Each image is saved with Append set, so the images build up in sOutFile in
					// list order. Pixel type and compression come from the TIFF save settings.
					Utils.IniFile savingParams = new Utils.IniFile();
					savingParams.SetInt("Image", "FrameIndex", -1);
					savingParams.SetInt("Image", "PictureFormat", (int)Utils.FileType.Tiff);
					savingParams.SetInt("Image", "PixelType", (int)(((FormatSaveSettings)tsss.ts).PixelType));
					savingParams.SetInt("Image", "TiffCompression", (int)(tsss.ts.Compression));
					savingParams.SetBool("Image", "Append", true);
					
					// The first failed save returns its code. Pages already written stay in the
					// file, and the file is not added to saOutFilesList.
					rc2 = GPInterface.SaveToFileViaGP(bitmapData.bmpImage, sOutFile, savingParams, m_gch.Callback, this);
					if(Utils.RC.SUCCESS != rc2)
						return rc2;
				}
			}
			catch(Exception ex)
			{
				// An exception while writing becomes GENERAL_ERROR, and the output is not
				// recorded.
				LogException(ex, dataExchange.sFile);
				return Utils.RC.GENERAL_ERROR;
			}
			// Only a complete run records the output, with its length measured on disk after all
			// images are appended.
			dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(sOutFile, FileTools.GetFileLength(sOutFile), new DateTime(), dataExchange.mw.Clone(), 0, new DateTime(), -1));
			return Utils.RC.SUCCESS;
		}
		
		Utils.RC OpenFile(string filepath, out Image gdiImg)
		{
			gdiImg = null;
			try
			{
				// Loads with System.Drawing first. A bitmap without the HasRealDpi flag is
				// disposed and rejected by throwing, so that it goes to the fallback loader below.
				gdiImg = Image.FromFile(filepath);
				var gdiBitmap = gdiImg as Bitmap;
				// Resolution matters here because resize, watermark and print sizing all convert
				// between pixels and physical units using HorizontalResolution and
				// VerticalResolution.
				if((gdiBitmap != null) && ((gdiBitmap.Flags & (int)ImageFlags.HasRealDpi) == 0))
				{
					gdiImg.Dispose();
					throw new Exception("Image file hasn't valid resolution value!");
				}
				return Utils.RC.SUCCESS;
			}
			catch(Exception ex)
			{
				try
				{
					Bitmap bmp;
					// The fallback loader's result code is returned whether it succeeds or not; a
					// failure is also written to the error log.
					var rc2 = GPInterface.LoadFromFileViaGP(out bmp, filepath, false, 0, (GPInterface.GPCallback)null, null);
					gdiImg = bmp;
					if(Utils.RC.SUCCESS != rc2)
						ErrorLog("LoadFromFileViaGP failed, " + rc2.GetDescription());
					return rc2;
				}
				catch(Exception ex2)
				{
					LogException(ex2, filepath);
				}
				// Both exceptions are logged when the fallback loader itself throws, and the
				// method then ends with IMAGE_METADATA_CORRUPTED.
				LogException(ex, filepath);
			}
			
			return Utils.RC.IMAGE_METADATA_CORRUPTED;
		}
		
		void CloseDoc(ref Image gdiImg)
		{
			// A null image does nothing. Otherwise the image is disposed, the caller's reference
			// is set to null, and a full collection is forced and waited on. Exceptions are logged
			// and not rethrown.
			if(gdiImg == null)
				return;
			try
			{
				gdiImg.Dispose();
				gdiImg = null;
				GC.Collect();
				GC.WaitForPendingFinalizers();
			}
			catch(Exception ex)
			{
				LogException(ex, null);
			}
		}
		
		Utils.RC ProcessFile(ITaskProc.CDataExchange dataExchange, Func<Image, ITaskProc.CDataExchange, Utils.RC> fpf)
		{
			// A new progress structure is made for every call, and its grains depend on the
			// request type. Conversion starts up to three grains, in ApplyChanges,
			// ConvertFileShared and CombineToTIFFFile; printing starts one, in PrintFileInternal;
			// information requests get none.
			m_cbData = new ITaskProc.CDataCallback();
			var dataExchangeType = dataExchange.GetType();
			if(dataExchangeType == typeof(ITaskProc.Convert_DataExchange))
			{
				m_cbData.grains.Add(new ITaskProc.CDataCallback.CGrain{pid = ITaskProc.EProcID.ConvertFile, duration = 0.33m});
				m_cbData.grains.Add(new ITaskProc.CDataCallback.CGrain{pid = ITaskProc.EProcID.ConvertFile, duration = 0.33m});
				m_cbData.grains.Add(new ITaskProc.CDataCallback.CGrain{pid = ITaskProc.EProcID.ConvertFile, duration = 0.33m});
			}
			else if(dataExchangeType == typeof(ITaskProc.Print_DataExchange))
			{
				m_cbData.grains.Add(new ITaskProc.CDataCallback.CGrain{pid = ITaskProc.EProcID.Print, duration = 1.0m});
			}
			// The document callback holder spans opening, the worker call and closing, so progress
			// reporting covers the whole document.
			using(var doccb = new CHelperCallbackBase.CDocumentCallbackHolder(m_Callback, m_cbData))
			{
				Image gdiImg;
				var rc = OpenFile(dataExchange.sFile, out gdiImg);
				// The worker runs only when the file opened. On failure the open code is returned
				// after CloseDoc.
				if(Utils.RC.SUCCESS == rc)
				{
					if(dataExchange.jobIniFile == null)
					{
						// Without a job ini file, the source path used for watermark and print-in
						// macros is the input file itself.
						m_sSrcFilePath = dataExchange.sFile;
					}
					else
					{
						// With a job ini file, the Query section's Filepath and OutFormat entries
						// supply the source path and output extension used by DoPageWatermark and
						// by the print-in watermarks.
						m_sSrcFilePath = dataExchange.jobIniFile.GetString("Query", "Filepath", dataExchange.sFile);
						m_sOutFileExt = dataExchange.jobIniFile.GetString("Query", "OutFormat", "");
					}
					rc = fpf(gdiImg, dataExchange);
				}
				// Closes the image whatever the worker returned. An image the worker replaced is
				// closed by the worker, as ConvertFileShared does in its finally block.
				CloseDoc(ref gdiImg);
				return rc;
			}
		}
		
		bool RepaginateImage(ref Image gdiImg, FrameDimension nFrameDimensionID, List<int> pagesList, Utils.MacrosWrapper mw)
		{
			// Copies the listed 1-based pages, in list order, into a new LZW TIFF in the helper
			// folder, then replaces the caller's image with one loaded from that file. It returns
			// false for a null image, an empty list, a failed save or an exception.
			if(gdiImg == null || pagesList.IsNullOrEmpty())
				return false;
			PathGeneratorInfo pgi = new PathGeneratorInfo(ITaskProc.ExistingFileActions.CreateNewFile, "temp", ".tif", 0, m_helperFolder, 0);
			string sOutFile = null;
			// If GenerateFilePath returns false, the method returns true and leaves the image
			// unchanged.
			if(!Common.GenerateFilePath("{SrcFileName}.{DstFileExt}", pgi, m_logFilepath, mw, ref sOutFile))
			{
				return true;
			}
			
			try
			{
				foreach(var iCount in pagesList)
				{
					// Page numbers are 1-based, and both SelectActiveFrame and FrameIndex take a
					// 0-based index: page 3 is frame 2.
					gdiImg.SelectActiveFrame(nFrameDimensionID, iCount - 1);
					
					Utils.IniFile savingParams = new Utils.IniFile();
					savingParams.SetInt("Image", "FrameIndex", iCount - 1);
					savingParams.SetInt("Image", "PictureFormat", (int)Utils.FileType.Tiff);
					savingParams.SetInt("Image", "TiffCompression", (int)Utils.Gfx.TiffCompression.LZW);
					savingParams.SetBool("Image", "Append", true);
					
					if(Utils.RC.SUCCESS != GPInterface.SaveToFileViaGP(gdiImg, sOutFile, savingParams, m_gch.Callback, this))
						return false;
				}
				// The source image is disposed before the temporary file is loaded in its place.
				// The caller then owns an image that keeps that temporary file open.
				gdiImg.Dispose();
				gdiImg = Image.FromFile(sOutFile);
				return true;
			}
			catch(Exception ex)
			{
				LogException(ex, null);
			}
			return false;
		}
		
		private Utils.RC DoPageAutoRotate
			(ref Image gdiImg
			 , ITaskProc.CPageAutoRotate action
			 , ITaskProc.CDataCallback cbData
			)
		{
			ITaskProc.EPageOrientation nCurrentPageOrientation;
			var nDesiredOrientation = action.nOrientation;
			// Acts only when the target is portrait or landscape; any other orientation value
			// leaves the page as it is.
			if((ITaskProc.EPageOrientation.portrait != nDesiredOrientation)
			   && (ITaskProc.EPageOrientation.landscape != nDesiredOrientation)
			  )
				return Utils.RC.SUCCESS;
			// Width must be strictly greater than height to count as landscape, so a square page
			// counts as portrait.
			nCurrentPageOrientation = gdiImg.Width > gdiImg.Height
			                                                               ? ITaskProc.EPageOrientation.landscape
			                                                               : ITaskProc.EPageOrientation.portrait;
			if (action.nOrientation != nCurrentPageOrientation)
			{
				// For example, an 800x600 page with a portrait target is turned a quarter turn
				// clockwise or counter-clockwise, according to bClockwiseRotation, and becomes
				// 600x800.
				gdiImg.RotateFlip(action.bClockwiseRotation ? RotateFlipType.Rotate90FlipNone : RotateFlipType.Rotate270FlipNone);
			}
			return Utils.RC.SUCCESS;
		}
		
		protected RotateFlipType RotAngle2Enum(int nRotAngle)
		{
			// Maps the whole-quarter angles from -270 to 270 to a rotation: 90 and -270 give one
			// quarter turn clockwise, and 270 and -90 give a quarter turn counter-clockwise. Any
			// other angle, including 0, 360 and 45, gives no rotation.
			switch(nRotAngle)
			{
				case 90:
				case -270:
					return RotateFlipType.Rotate90FlipNone;
				case 180:
				case -180:
					return RotateFlipType.Rotate180FlipNone;
				case 270:
				case -90:
					return RotateFlipType.Rotate270FlipNone;
				default:
					return RotateFlipType.RotateNoneFlipNone;
			}
		}
		
		protected RotateFlipType InvertRotation(RotateFlipType pr)
		{
			// Returns the turn in the opposite direction. A half turn is its own inverse, and any
			// other value, including flips, gives no change.
			switch(pr)
			{
				case RotateFlipType.Rotate90FlipNone:
					return RotateFlipType.Rotate270FlipNone;
				case RotateFlipType.Rotate180FlipNone:
					return RotateFlipType.Rotate180FlipNone;
				case RotateFlipType.Rotate270FlipNone:
					return RotateFlipType.Rotate90FlipNone;
				default:
					return RotateFlipType.RotateNoneFlipNone;
			}
		}
		
		private Utils.RC DoPageRotate
			(ref Image gdiImg
			 , ITaskProc.CPageRotate action
			 , ITaskProc.CDataCallback cbData
			)
		{
			// The angle is rounded to the nearest whole degree before mapping. 89.6 becomes 90 and
			// rotates, while 89.4 becomes 89 and does nothing.
			var prt = RotAngle2Enum((int)Math.Round(action.angle));
			// A counter-clockwise request uses the inverse turn, so 90 degrees counter-clockwise
			// is applied as Rotate270FlipNone.
			gdiImg.RotateFlip(action.bClockwiseRotation ? prt : InvertRotation(prt));
			return Utils.RC.SUCCESS;
		}
		
		private Utils.RC DoPageResize(ref Image gdiImg, ITaskProc.CPageResize action, ITaskProc.CDataCallback cbData)
		{
			// Works out the target size in pixels from the chosen unit, draws the page into a new
			// bitmap of that size, and returns it in place of the caller's image, whose original
			// is disposed. Any unit not listed returns UNSUPPORTED_FEATURE with the image
			// unchanged.
			decimal fW = 0;
			decimal fH = 0;
			switch(action.units)
			{
				case ITaskProc.EUnitMeasure.percents:
					// Percent sizes are relative to the current page: width 50 on a 2000-pixel
					// page gives 1000 pixels.
					fW = action.width * gdiImg.Width / 100.0m;
					fH = action.height * gdiImg.Height / 100.0m;
					break;
					
				case ITaskProc.EUnitMeasure.pixels:
					fW = action.width;
					fH = action.height;
					break;
					
				case ITaskProc.EUnitMeasure.millimeters:
					// Physical units are converted with the page's own resolution in each axis, so
					// the result depends on the source DPI.
					fW = Common.MM2Pixels(action.width, (decimal)gdiImg.HorizontalResolution);
					fH = Common.MM2Pixels(action.height, (decimal)gdiImg.VerticalResolution);
					break;

				case ITaskProc.EUnitMeasure.inches:
					fW = Common.Inches2Pixels(action.width, (decimal)gdiImg.HorizontalResolution);
					fH = Common.Inches2Pixels(action.height, (decimal)gdiImg.VerticalResolution);
					break;

				case ITaskProc.EUnitMeasure.centimeter:
					fW = Common.CM2Pixels(action.width, (decimal)gdiImg.HorizontalResolution);
					fH = Common.CM2Pixels(action.height, (decimal)gdiImg.VerticalResolution);
					break;

				default:
					return Utils.RC.UNSUPPORTED_FEATURE;
			}//switch(action.units)
			// Any fit mode other than -1 keeps the proportions. The smaller of the two scale
			// factors is used for both axes: a 2000x1000 page asked to fit 1000x1000 gets a factor
			// of min(0.5, 1) = 0.5 and becomes 1000x500.
			if(-1 != (int)action.nFitMode)
			{
				//save proportions
				decimal nMulty = Math.Min(fW / gdiImg.Width, fH / gdiImg.Height);
				fW = gdiImg.Width * nMulty;
				fH = gdiImg.Height * nMulty;
			}
			// The size is rounded to whole pixels. A size that rounds to 0 makes the Bitmap
			// constructor throw, and the exception goes to the caller.
			Rectangle destRect = new Rectangle(0, 0, (int)Math.Round(fW), (int)Math.Round(fH));
			Bitmap tmpBitmap = new Bitmap(destRect.Width, destRect.Height);
			// Keeps the source resolution, so later conversions from physical units stay
			// consistent with the resized page.
			tmpBitmap.SetResolution(gdiImg.HorizontalResolution, gdiImg.VerticalResolution);
			using(Graphics graph = Graphics.FromImage(tmpBitmap))
			{
				// SourceCopy replaces target pixels instead of blending with them. With the
				// high-quality bicubic settings, this gives a plain resample of the page.
				graph.CompositingMode = CompositingMode.SourceCopy;
				graph.CompositingQuality = CompositingQuality.HighQuality;
				graph.InterpolationMode = InterpolationMode.HighQualityBicubic;
				graph.SmoothingMode = SmoothingMode.HighQuality;
				graph.PixelOffsetMode = PixelOffsetMode.HighQuality;
				using(ImageAttributes wrapMode = new ImageAttributes())
				{
					// TileFlipXY mirrors the image past its edges while sampling, which keeps the
					// resampled border from blending with empty pixels.
					wrapMode.SetWrapMode(WrapMode.TileFlipXY);
					graph.DrawImage(gdiImg, destRect, 0, 0, gdiImg.Width, gdiImg.Height, GraphicsUnit.Pixel, wrapMode);
				}
			}
			gdiImg.Dispose();
			gdiImg = tmpBitmap;
			return Utils.RC.SUCCESS;
		}
		
		private Utils.RC DoPageWatermark
			(ref Image gdiImg
			 , ITaskProc.CPerPageWatermark action
			 , ITaskProc.CDataCallback cbData
			 , Utils.MacrosWrapper mw
			)
		{
			// The page-rotation angle is fixed at 0, so the two sums below reduce to the page's
			// width and height in pixels.
			int nRotatedAngleInGradus = 0; //on which angle the string is rotated in gradus
			// Places a text or image watermark on the page bitmap. It turns the offsets into
			// pixels, picks a starting point from the alignment, then rotates and moves the
			// drawing so the object's rotated bounding box lands at that point.
			decimal nRotatedAngleInRadian = Common.Gradus2Radian(nRotatedAngleInGradus);
			var alignCalc = new StampAlignCalculator(action.nHorPosition, action.nVertPosition, nRotatedAngleInGradus);
			
			decimal xStStart0 = 0;
			decimal yStStart0 = 0;
			double xStart_pixels = Math.Abs(gdiImg.Width * Math.Cos((double)nRotatedAngleInRadian)
			                                + gdiImg.Height * Math.Sin((double)nRotatedAngleInRadian));
			double y = Math.Abs(gdiImg.Width * Math.Sin((double)nRotatedAngleInRadian)
			                    + gdiImg.Height * Math.Cos((double)nRotatedAngleInRadian));
			
			// Page size in PDF units, used for the percent font size and the percent image size
			// below.
			decimal pageWInPDF = Common.Pixels2PDF(gdiImg.Width, (decimal)gdiImg.HorizontalResolution);
			decimal pageHInPDF = Common.Pixels2PDF(gdiImg.Height, (decimal)gdiImg.VerticalResolution);
			
			// A clockwise angle is taken as given, and any other direction uses 360 minus the
			// angle. The sum is then negated and normalised by Common.AngleTo360 before it is used
			// in RotateTransform and GetObjectBoundingBox.
			var rotAngle = (action.rotDirection == ITaskProc.ERotationDirection.Clockwise ? action.nRotAngleGrad : 360 - action.nRotAngleGrad) + nRotatedAngleInGradus;
			rotAngle = Common.AngleTo360(-rotAngle);
			
			decimal xOffset = action.horOffset;
			decimal yOffset = action.verOffset;
			// Offsets given in percent are relative to the page's pixel width and height. Physical
			// units use the page DPI, and any other unit keeps the raw value as pixels.
			switch(action.offsetSizeUnit)
			{
				case ITaskProc.EUnitMeasure.percents:
					xOffset = (decimal)(xStart_pixels * (double)xOffset / 100.0);
					yOffset = (decimal)(y * (double)yOffset / 100.0);
					break;
				case ITaskProc.EUnitMeasure.centimeter:
					xOffset = Common.CM2Pixels(xOffset, (decimal)gdiImg.HorizontalResolution);
					yOffset = Common.CM2Pixels(yOffset, (decimal)gdiImg.VerticalResolution);
					break;
				case ITaskProc.EUnitMeasure.millimeters:
					xOffset = Common.MM2Pixels(xOffset, (decimal)gdiImg.HorizontalResolution);
					yOffset = Common.MM2Pixels(yOffset, (decimal)gdiImg.VerticalResolution);
					break;
				case ITaskProc.EUnitMeasure.inches:
					xOffset = Common.Inches2Pixels(xOffset, (decimal)gdiImg.HorizontalResolution);
					yOffset = Common.Inches2Pixels(yOffset, (decimal)gdiImg.VerticalResolution);
					break;
			}
			// The starting x is measured from the aligned edge. On a 1000-pixel-wide page with
			// right alignment and a 5% offset, xOffset is 50 and the start is 950; with centre
			// alignment the offset is added to 500.
			switch(alignCalc.hor)
			{
				case ITaskProc.EHAlign.Left:
					xStStart0 = xOffset;
					break;
				case ITaskProc.EHAlign.Right:
					xStStart0 = (decimal)(xStart_pixels - (double)xOffset);
					break;
				case ITaskProc.EHAlign.Center:
					xStStart0 = (decimal)(xStart_pixels / 2.0 +(double)xOffset);
					break;
			}
			// Vertical works the same way: the start is measured from the top for Top, up from the
			// height for Bottom, and from half the height for Center.
			switch(alignCalc.vert)
			{
				case ITaskProc.EVAlign.Bottom:
					yStStart0 =(decimal)( y - (double)yOffset);
					break;
				case ITaskProc.EVAlign.Top:
					yStStart0 = yOffset;
					break;
				case ITaskProc.EVAlign.Center:
					yStStart0 = (decimal)(y / 2.0 + (double)yOffset);
					break;
			}

			// The current grain's counters supply the page number and total for macros in the
			// watermark template, so a grain must already be started; ApplyChanges starts one
			// before editing.
			PathGeneratorInfo pgi0 = new PathGeneratorInfo(ITaskProc.ExistingFileActions.Overwrite, m_sSrcFilePath, m_sOutFileExt, cbData.grains[cbData.nActualGrain].nActual, "", cbData.grains[cbData.nActualGrain].nTotal);
			var actualActionType = action.GetType();
			if(actualActionType == typeof(ITaskProc.CTextOnPageWatermark))
			{
				var textOnPageAction = (ITaskProc.CTextOnPageWatermark)action;
				// An empty template draws nothing and is not an error.
				if(string.IsNullOrEmpty(textOnPageAction.sTemplate))
					return Utils.RC.SUCCESS;
				// A percent font size is resolved against the page size in PDF units. Otherwise
				// the value is passed to Font as given, which the Font constructor reads as
				// points.
				decimal fontSize = textOnPageAction.fontSizeUnit == ITaskProc.EUnitMeasure.percents ? Common.GetSizeFromPercentOfPageSize(textOnPageAction.fontSize, pageWInPDF, pageHInPDF) : textOnPageAction.fontSize;
				var strToRender = Common.RenderWatermarkString(textOnPageAction.sTemplate, pgi0, null, mw);
				using(Graphics g = Graphics.FromImage(gdiImg))
				{
					Font txt_font = new Font(textOnPageAction.sFontName, (float)fontSize);
					var strSize = g.MeasureString(strToRender, txt_font);
					var bb = GetObjectBoundingBox(strSize, rotAngle);
					var o = GetObjectLocation(bb, xStStart0, yStStart0, alignCalc);
					// The rotation is applied first, about the origin, and the translation is
					// appended after it. The text drawn at (0, 0) therefore ends up rotated, with
					// its bounding box placed at o.
					g.RotateTransform(rotAngle);
					g.TranslateTransform(o.X, o.Y, MatrixOrder.Append);
					g.DrawString(strToRender, txt_font, new SolidBrush((Color)textOnPageAction.fontColor), 0, 0);
				}
				return Utils.RC.SUCCESS;
			}
			else if(actualActionType == typeof(ITaskProc.CImageFileOnPageWatermark))
			{
				var imgFileAction = (ITaskProc.CImageFileOnPageWatermark)action;
				// The optional PrepareWatermark hook can stop the watermark; when it returns false
				// the page edit fails with WATERMARK_PREPARATION_FAILED.
				if(imgFileAction.PrepareWatermark != null && !imgFileAction.PrepareWatermark(imgFileAction, mw))
					return Utils.RC.WATERMARK_PREPARATION_FAILED;
				// Embedded image data is preferred when present and enabled. Otherwise a file path
				// is required, and an empty path gives WRONG_INPUT_PARAMETER.
				bool thereIsEmbeddedImage = imgFileAction.embedImage && (imgFileAction.embeddedImageData != null);
				string imageFilePath = (thereIsEmbeddedImage) ? null : imgFileAction.sImageFilePath;
				if(!thereIsEmbeddedImage && String.IsNullOrEmpty(imageFilePath))
 					return Utils.RC.WRONG_INPUT_PARAMETER;
				Utils.RC rc;
				Bitmap _imgObj;
				// Opacity is applied while loading, so drawing below uses the image as loaded.
				rc = GPInterface.LoadImageViaGP(out _imgObj, imageFilePath, imgFileAction.embeddedImageData, imgFileAction.setOpacity, imgFileAction.opacity);
				if(Utils.RC.SUCCESS != rc)
				{
					WarningLog("LoadImageViaGP failed, " + rc.GetDescription());
					return rc;
				}
				using(var imgObj = _imgObj)
				{
					decimal imgWInPDF = Common.Pixels2PDF(imgObj.Width, (decimal)imgObj.HorizontalResolution);
					decimal imgHInPDF = Common.Pixels2PDF(imgObj.Height, (decimal)imgObj.VerticalResolution);
					decimal fScaleMulty = 1;
					// A value other than -1 fits the watermark, keeping proportions, into that
					// percent of the page. On a 600x800 page at 50% the box is 300x400, and a
					// 600x200 watermark gets a factor of min(0.5, 2) = 0.5.
					if(-1 != imgFileAction.imageSizePercentOfPageSize)
					{
						var newSize = new SizeF((float)(pageWInPDF * imgFileAction.imageSizePercentOfPageSize) / 100.0f, (float)(pageHInPDF * imgFileAction.imageSizePercentOfPageSize) / 100.0f);
						fScaleMulty = (decimal)Math.Min(newSize.Width / (float)imgWInPDF, newSize.Height / (float)imgHInPDF);
					}
					using(Graphics g = Graphics.FromImage(gdiImg))
					{
						// The watermark keeps its physical size, converted to pixels at the page's
						// DPI, multiplied by the fit factor; a watermark at a different DPI is
						// scaled accordingly.
						var newSize = new SizeF((float)(Common.PDF2Pixels(imgWInPDF, (decimal)gdiImg.HorizontalResolution) * fScaleMulty), (float)(Common.PDF2Pixels(imgHInPDF, (decimal)gdiImg.VerticalResolution) * fScaleMulty));
						var bb = GetObjectBoundingBox(newSize, rotAngle);
						var o = GetObjectLocation(bb, xStStart0, yStStart0, alignCalc);
						g.RotateTransform(rotAngle);
						g.TranslateTransform(o.X, o.Y, MatrixOrder.Append);
						g.DrawImage(imgObj, 0, 0, newSize.Width, newSize.Height);
					}
				}
				return Utils.RC.SUCCESS;
			}
			// Any other watermark type, including an annotation routed here by ApplyChanges, draws
			// nothing and reports success.
			return Utils.RC.SUCCESS;
		}
		
		Utils.RC ApplyChanges(ref Image gdiImg
		                      , ITaskProc.Convert_DataExchange dataExchange
		                      , ITaskProc.CDataCallback cbData
		                      , Utils.MacrosWrapper mw
		)
		{
			// With no edit operations the image is left as it is, but an empty grain is still
			// started so that later grains keep their places in the progress sequence.
			if(dataExchange.EditOperationsList.IsNullOrEmpty())
			{
				CHelperCallbackBase.StartGrainCallback(m_Callback, cbData, 0);
				return Utils.RC.SUCCESS;
			}
			var nFrameDimensionID = GetFrameDimensionID(FileTools.GetFileExt(dataExchange.sFile));
			// Both counters start at -1 and are increased together, so inside the loop each equals
			// the 0-based frame index, and processedPages + 1 is the 1-based page number.
			int iCount = -1;
			int processedPages = -1;
			
			// The grain has one step per frame and edit operation; for 4 frames and 2 operations
			// it has 8 steps.
			if(!CHelperCallbackBase.StartGrainCallback(m_Callback, cbData, gdiImg.GetFrameCount(nFrameDimensionID) * dataExchange.EditOperationsList.Count))
				return Utils.RC.OPERATION_ABORTED;
			
			// The edited pages are collected in a temporary TIFF in the helper folder, named after
			// the source file.
			PathGeneratorInfo pgi = new PathGeneratorInfo(ITaskProc.ExistingFileActions.CreateNewFile, dataExchange.sFile, ".tif", 0, m_helperFolder, 0);
			string sOutFile = null; 
			if(!Common.GenerateFilePath(FileTools.GetFileName(dataExchange.sFile) + ".tif", pgi, m_logFilepath, dataExchange.mw, ref sOutFile))
				return Utils.RC.SAVE_FILE_ERROR;
			
			Utils.RC rc2 = Utils.RC.SUCCESS;
			do
			{
				processedPages++;
				iCount++;
				// The loop ends normally here, after the last frame. The frame count is read again
				// on each pass.
				if(iCount >= gdiImg.GetFrameCount(nFrameDimensionID))
					break;
				if(!CHelperCallbackBase.StartPageCallback(m_Callback, cbData, 1))
					return Utils.RC.OPERATION_ABORTED;

				gdiImg.SelectActiveFrame(nFrameDimensionID, iCount);
				
				rc2 = Utils.RC.UNEXPECTED_SITUATION;
				// Each frame is first copied into a new 24-bit RGB bitmap, so the edits work on
				// that copy and the source frame is not changed.
				Bitmap bmp = GPInterface.ConvertColorspaceViaGP(gdiImg, out rc2,  PixelFormat.Format24bppRgb);
				if(Utils.RC.SUCCESS != rc2)
					return rc2;
				foreach(var action in dataExchange.EditOperationsList)
				{
					// Each action applies only to pages inside its own range, which is parsed
					// again for every action and page. Pages outside every range are still
					// written, unchanged.
					if(!Common.GetRange(action.sPageRange, gdiImg.GetFrameCount(nFrameDimensionID), 1, (bool)loadingSettings.GetValue("SkipRepeatedPages")).IsItemInCollection(processedPages + 1))
						continue;
					var actionType = action.GetType();
					if(actionType == typeof(ITaskProc.CPageAutoRotate))
					{
						// The Do methods take an Image by reference and may replace it, as resize
						// does, so the result is cast back to Bitmap after each call.
						Image img1 = bmp;
						rc2 = DoPageAutoRotate(ref img1, (ITaskProc.CPageAutoRotate)action, cbData);
						bmp = (Bitmap)img1;
					}//if(action.GetType() == typeof(ITaskProc.CPageAutoRotate))
					else if(actionType == typeof(ITaskProc.CTextOnPageWatermark)
					        || actionType == typeof(ITaskProc.CImageFileOnPageWatermark)
					        || actionType == typeof(ITaskProc.CTextOnPageAnnotation)
					       )
					{
						Image img2 = bmp;
						rc2 = DoPageWatermark(ref img2, (ITaskProc.CPerPageWatermark)action, cbData, mw);
						bmp = (Bitmap)img2;
					}
					else if(actionType == typeof(ITaskProc.CPageResize))
					{
						Image img3 = bmp;
						rc2 = DoPageResize(ref img3, (ITaskProc.CPageResize)action, cbData);
						bmp = (Bitmap)img3;
					}//if(action.GetType() == typeof(ITaskProc.CPageResize))
					else if(actionType == typeof(ITaskProc.CPageRotate))
					{
						Image img4 = bmp;
						rc2 = DoPageRotate(ref img4, (ITaskProc.CPageRotate)action, cbData);
						bmp = (Bitmap)img4;
					}
					else
						rc2 = Utils.RC.UNDEFINED_ACTION;
					// Stops at the first failing action, leaving the temporary TIFF partly
					// written.
					if(Utils.RC.SUCCESS != rc2)
						return rc2;
				}//foreach(ITaskProc.CPerPageAction action in dataExchange.EditOperationsList)
				
				Utils.IniFile savingParams = new Utils.IniFile();
				savingParams.SetInt("Image", "FrameIndex", -1);
				savingParams.SetInt("Image", "PictureFormat", (int)Utils.FileType.Tiff);
				savingParams.SetBool("Image", "Append", true);
				
				var dataExchangeType = dataExchange.SaveSettings.GetType();
				// Pixel type and compression are set only when the target is TIFF; other targets
				// save the temporary file without those two settings.
				if(dataExchangeType == typeof(ITaskProc.CTIFFSaveSettings))
				{
					var tsss = (ITaskProc.CTIFFSaveSettings)dataExchange.SaveSettings;
					savingParams.SetInt("Image", "PixelType", (int)(((FormatSaveSettings)tsss.ts).PixelType));
					savingParams.SetInt("Image", "TiffCompression", (int)(tsss.ts.Compression));
				}//if(dataExchange.SaveSettings.GetType() == typeof(ITaskProc.CTIFFSaveSettings))
				// Appends the edited page to the temporary file, then disposes the edited bitmap
				// before the next frame.
				rc2 = GPInterface.SaveToFileViaGP((Image)bmp, sOutFile, savingParams, m_gch.Callback, this);
				((Image)bmp).Dispose();
			}
			while(Utils.RC.SUCCESS == rc2);
			if(Utils.RC.SUCCESS != rc2)
				return rc2;
			// The caller's image is disposed and replaced by the temporary TIFF. ConvertFileShared
			// compares the new reference with its saved original to know that it owns the new
			// image.
			CloseDoc(ref gdiImg);
			try
			{
				gdiImg = Image.FromFile(sOutFile);
				return Utils.RC.SUCCESS;
			}
			catch{}
			// If the temporary file cannot be loaded, gdiImg stays null and the result is
			// IMAGE_METADATA_CORRUPTED.
			return Utils.RC.IMAGE_METADATA_CORRUPTED;
		}
		
		public Utils.RC ConvertFileShared(Image gdiImg
		                                  , ITaskProc.Convert_DataExchange dataExchange
		                                  , ITaskProc.CDataCallback cbData
		)
		{
			string sSrcFileExt = FileTools.GetFileExt(dataExchange.sFile);
			// A save-settings type with no known extension gives NOT_IMPLEMENTED_YET before any
			// work is done.
			string sDstFileExt = Common.GetFileExt(dataExchange.SaveSettings);
			if(sDstFileExt == null)
				return Utils.RC.NOT_IMPLEMENTED_YET;
			ITaskProc.CRasterSaveSettings ss = dataExchange.SaveSettings as ITaskProc.CRasterSaveSettings;
			var nFrameDimensionID = GetFrameDimensionID(sSrcFileExt);
			// The page list comes from the raster save settings: the range, reverse order and
			// selection mode. It is built from the frame count before editing, and ApplyChanges
			// writes every frame, so the count is the same afterwards.
			List<int> pagesList = Common.GetPagesListFromRanges
				(gdiImg.GetFrameCount(nFrameDimensionID)
				 , ss.sPageRange
				 , ss.bReverseOrder
				 , ss.nPageRangeSelection
				 , 1
				 , (bool)loadingSettings.GetValue("SkipRepeatedPages")
				 , false
				 , ITaskProc.EBookletBinding.Left 
				 , Duplex.Simplex
				 , 0
				);
			// A page list that cannot be built gives SEE_LOG_FOR_DETAILS.
			if(pagesList == null)
				return Utils.RC.SEE_LOG_FOR_DETAILS;
			// Keeps the original reference. The finally block closes only an image created in this
			// method, and ProcessFile closes the original.
			Image srcImg = gdiImg;
			Utils.RC rc = ApplyChanges(ref gdiImg, dataExchange, cbData, dataExchange.mw);
			if(Utils.RC.SUCCESS != rc)
				return rc;

			try
			{
				rc = Utils.RC.UNEXPECTED_SITUATION;
				var dataExchangeType = dataExchange.SaveSettings.GetType();
				// PNG and JPEG write one file per listed page, with the page number and page count
				// passed to path generation.
				if(dataExchangeType == typeof(ITaskProc.CPNGSaveSettings))
				{
					var pngss = (ITaskProc.CPNGSaveSettings)dataExchange.SaveSettings;
					
					if(!CHelperCallbackBase.StartGrainCallback(m_Callback, m_cbData, pagesList.Count))
						return Utils.RC.OPERATION_ABORTED;
					foreach(var iCount in pagesList)
					{
						if(!CHelperCallbackBase.StartPageCallback(m_Callback, m_cbData, 1))
							return Utils.RC.OPERATION_ABORTED;

						PathGeneratorInfo pgi = new PathGeneratorInfo(pngss.nOverwriteExistingFile, dataExchange.sFile, sDstFileExt, iCount, pngss.sOutFolder, pagesList.Count);
						string sOutFile = null;
						// A false result from GenerateFilePath records the path with length 0 and
						// skips writing that page, but the loop continues.
						if(!Common.GenerateFilePath(pgi, m_logFilepath, dataExchange.mw, ref sOutFile))
						{
							dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(sOutFile, 0, new DateTime(), dataExchange.mw.Clone(), 0, new DateTime(), -1));
							rc = Utils.RC.SUCCESS;
						}
						else
						{
							// Page numbers in the list are 1-based, and frames are selected and
							// saved by 0-based index.
							gdiImg.SelectActiveFrame(nFrameDimensionID, iCount - 1);
							
							Utils.IniFile savingParams = new Utils.IniFile();
							savingParams.SetInt("Image", "FrameIndex", iCount - 1);
							savingParams.SetInt("Image", "PictureFormat", (int)Utils.FileType.Png);
							savingParams.SetInt("Image", "PixelType", (int)(((FormatSaveSettings)pngss.ps).PixelType));
							
							rc = GPInterface.SaveToFileViaGP(gdiImg, sOutFile, savingParams, m_gch.Callback, this);
							// Only a successful save records the file, with its size on disk. The
							// first failure returns its code, and the files written before it stay
							// recorded.
							if(Utils.RC.SUCCESS == rc)
								dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(sOutFile, FileTools.GetFileLength(sOutFile), new DateTime(), dataExchange.mw.Clone(), 0, new DateTime(), -1));
							else
								return rc;
						}
					}//foreach(int iCount in pagesList)
				}
				else if(dataExchangeType == typeof(ITaskProc.CJPEGSaveSettings))
				{
					var jpegss = (ITaskProc.CJPEGSaveSettings)dataExchange.SaveSettings;
					
					if(!CHelperCallbackBase.StartGrainCallback(m_Callback, m_cbData, pagesList.Count))
						return Utils.RC.OPERATION_ABORTED;
					foreach(var iCount in pagesList)
					{
						if(!CHelperCallbackBase.StartPageCallback(m_Callback, m_cbData, 1))
							return Utils.RC.OPERATION_ABORTED;

						PathGeneratorInfo pgi = new PathGeneratorInfo(jpegss.nOverwriteExistingFile, dataExchange.sFile, sDstFileExt, iCount, jpegss.sOutFolder, pagesList.Count);
						string sOutFile = null;
						if(!Common.GenerateFilePath(pgi, m_logFilepath, dataExchange.mw, ref sOutFile))
						{
							dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(sOutFile, 0, new DateTime(), dataExchange.mw.Clone(), 0, new DateTime(), -1));
							rc = Utils.RC.SUCCESS;
						}
						else
						{
							gdiImg.SelectActiveFrame(nFrameDimensionID, iCount - 1);

							Utils.IniFile savingParams = new Utils.IniFile();
							savingParams.SetInt("Image", "FrameIndex", iCount - 1);
							savingParams.SetInt("Image", "PictureFormat", (int)Utils.FileType.Jpeg);
							savingParams.SetInt("Image", "PixelType", (int)(((FormatSaveSettings)jpegss.js).PixelType));
							// JPEG also passes the quality from the save settings, in addition to
							// the pixel type.
							savingParams.SetInt("Image", "JpegQuality", jpegss.js.Quality);
							
							rc = GPInterface.SaveToFileViaGP(gdiImg, sOutFile, savingParams, m_gch.Callback, this);
							if(Utils.RC.SUCCESS == rc)
								dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(sOutFile, FileTools.GetFileLength(sOutFile), new DateTime(), dataExchange.mw.Clone(), 0, new DateTime(), -1));
							else
								return rc;
						}
					}//foreach(int iCount in pagesList)
				}
				else if(dataExchangeType == typeof(ITaskProc.CTIFFSaveSettings))
				{
					var tsss = (ITaskProc.CTIFFSaveSettings)dataExchange.SaveSettings;

					switch(tsss.nMultipageMode)
					{
						// Split mode writes each listed page to its own TIFF, the same way as PNG
						// and JPEG.
						case ITaskProc.EMultipageMode.Split: // to several 1-paged files
							if(!CHelperCallbackBase.StartGrainCallback(m_Callback, m_cbData, pagesList.Count))
								return Utils.RC.OPERATION_ABORTED;
							foreach(var iCount in pagesList)
							{
								if(!CHelperCallbackBase.StartPageCallback(m_Callback, m_cbData, 1))
									return Utils.RC.OPERATION_ABORTED;

								PathGeneratorInfo pgi = new PathGeneratorInfo(tsss.nOverwriteExistingFile, dataExchange.sFile, sDstFileExt, iCount, tsss.sOutFolder, pagesList.Count);
								string sOutFile = null;
								if(!Common.GenerateFilePath(pgi, m_logFilepath, dataExchange.mw, ref sOutFile))
								{
									dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(sOutFile, 0, new DateTime(), dataExchange.mw.Clone(), 0, new DateTime(), -1));
									rc = Utils.RC.SUCCESS;
								}
								else
								{
									gdiImg.SelectActiveFrame(nFrameDimensionID, iCount - 1);
									
									Utils.IniFile savingParams = new Utils.IniFile();
									savingParams.SetInt("Image", "FrameIndex", iCount - 1);
									savingParams.SetInt("Image", "PictureFormat", (int)Utils.FileType.Tiff);
									savingParams.SetInt("Image", "PixelType", (int)(((FormatSaveSettings)tsss.ts).PixelType));
									savingParams.SetInt("Image", "TiffCompression", (int)(tsss.ts.Compression));
									
									rc = GPInterface.SaveToFileViaGP(gdiImg, sOutFile, savingParams, m_gch.Callback, this);
									if(Utils.RC.SUCCESS == rc)
										dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(sOutFile, FileTools.GetFileLength(sOutFile), new DateTime(), dataExchange.mw.Clone(), 0, new DateTime(), -1));
									else
										return rc;
								}
							}//foreach(int iCount in pagesList)
							break;

						case ITaskProc.EMultipageMode.AsIs: // remains the source page order
							if(!CHelperCallbackBase.StartGrainCallback(m_Callback, m_cbData, -1))
								return Utils.RC.OPERATION_ABORTED;
							// Only the exact string "all" skips repagination; any other range
							// string first rewrites the image with just the listed pages.
							if(tsss.sPageRange != "all"
							   && !RepaginateImage(ref gdiImg, nFrameDimensionID, pagesList, dataExchange.mw))
								break;
							var bitmaps = new List<CBitmapData>();
							bitmaps.Add(new CBitmapData(gdiImg, sSrcFileExt));
							// The whole, possibly repaginated, image goes to CombineToTIFFFile as
							// a single entry.
							rc = CombineToTIFFFile(bitmaps, dataExchange, ref cbData);
							break;

						case ITaskProc.EMultipageMode.Append: // as a source document
						{
							if(!CHelperCallbackBase.StartGrainCallback(m_Callback, m_cbData, -1))
								return Utils.RC.OPERATION_ABORTED;
							// Append mode adds this document's pages after the pages of an
							// existing output file with the same generated path.
							PathGeneratorInfo pgi0 = new PathGeneratorInfo(ITaskProc.ExistingFileActions.Overwrite, dataExchange.sFile, sDstFileExt, 0, tsss.sOutFolder, 0);
							string sOutFile = null;
							if(!Common.GenerateFilePath(pgi0, m_logFilepath, dataExchange.mw, ref sOutFile))
							{
								dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(sOutFile, 0, new DateTime(), dataExchange.mw.Clone(), 0, new DateTime(), -1));
								return Utils.RC.SUCCESS;
							}
							Logging.SpannedMsgToLog(m_logFilepath, "sOutFile = " + sOutFile);
							// With Overwrite, the existing output is removed first, so the result
							// holds only this document's pages.
							if(tsss.nOverwriteExistingFile == ITaskProc.ExistingFileActions.Overwrite)
								FileTools.RemoveFile(ref sOutFile);
							if(tsss.sPageRange != "all" && !RepaginateImage(ref gdiImg, nFrameDimensionID, pagesList, dataExchange.mw))
								break;
							var combinedBitmaps = new List<CBitmapData>();
							// An existing output is moved to a unique name in the helper folder
							// and loaded from there. The combined file is then written at the
							// original path with the old pages first and the new pages after them.
							if(FileTools.IsFileExists(sOutFile))
							{
								string sDst = FileTools.CombinePath(m_helperFolder, FileTools.GetFileNameExt(sOutFile));
								string sUnique = FileTools.CreateUnicueFileName(ref sDst);
								// If the move fails, the method returns GENERAL_ERROR and the
								// existing output is left where it was.
								if(!FileTools.MoveFile(ref sOutFile, ref sUnique))
								{
									ErrorLog("CGDIImageHelper.ConvertFileInternal() is unable to move file: '" + sOutFile + "' to '" + sUnique + "'.");
									return Utils.RC.GENERAL_ERROR;
								}
								// The loaded copy of the old output stays open only while
								// CombineToTIFFFile writes the combined file.
								using (Image img = Image.FromFile(sUnique))
								{
									combinedBitmaps.Add(new CBitmapData(img, sDstFileExt));
									combinedBitmaps.Add(new CBitmapData(gdiImg, sSrcFileExt));
									rc = CombineToTIFFFile(combinedBitmaps, dataExchange, ref cbData);
								}
							}
							else
							{
								combinedBitmaps.Add(new CBitmapData(gdiImg, sSrcFileExt));
								rc = CombineToTIFFFile(combinedBitmaps, dataExchange, ref cbData);
							}
							break;
						}
					}//switch(tsss.nMultipageMode)
				}//else if(dataExchange.SaveSettings.GetType() == typeof(ITaskProc.CTIFFSaveSettings))
				else
					return Utils.RC.FILE_FORMAT_NOT_SUPPORTED;
			}
			catch(Exception ex)
			{
				LogException(ex, dataExchange.sFile);
				return Utils.RC.GENERAL_ERROR;
			}
			finally
			{
				// Closes an image that ApplyChanges or RepaginateImage put in place of the
				// caller's image, on success, failure and early return alike.
				if(!ReferenceEquals(gdiImg, srcImg))
					CloseDoc(ref gdiImg);
			}
			return rc;
		}
		
		Utils.RC ConvertFileInternal(Image gdiImg, ITaskProc.Convert_DataExchange dataExchange)
		{
			// Uses m_cbData, the progress structure that ProcessFile created for this call.
			return ConvertFileShared(gdiImg, dataExchange, m_cbData);
		}
		
		/// <param name="strSize">Размер bound box'а</param>
		/// <param name="gradAngle">Угол поворота в градусах</param>
		/// <returns>возвращает габарит объекта принимая во внимание угол поворота, x =,y = ,width = , height = </returns>
		public static RectangleF GetObjectBoundingBox(SizeF strSize, int gradAngle)
		{
			// Returns the axis-aligned box of a width-by-height rectangle with one corner at the
			// origin after rotating it by gradAngle. Each quadrant finds the extreme corners with
			// sine and cosine of the angle within that quadrant. An angle outside 0..360 matches
			// no branch and gives an empty box at the origin.
			decimal radAngle = Common.Gradus2Radian(gradAngle);
			decimal xMin = 0;
			decimal xMax = 0;
			decimal yMin = 0;
			decimal yMax = 0;
			// Each quadrant includes its upper end, so exactly 90 is handled by the first branch
			// and 180 by the second; both 0 and 360 are accepted.
			bool limit1 = gradAngle >= 0 && gradAngle <= 90;
			bool limit2 = gradAngle > 90 && gradAngle <= 180;
			bool limit3 = gradAngle > 180 && gradAngle <= 270;
			bool limit4 = gradAngle > 270 && gradAngle <= 360;
			// Worked cases for a 100x20 object: at 0 degrees the box is at (0, 20) with size
			// 100x20. At 90 degrees it is at (-20, 100) with size 20x100, since xMin = -20 and
			// yMin = 100, within floating-point rounding.
			if (limit1)
			{
				xMin = (decimal)(-strSize.Height * (double)Math.Sin((double)(double)radAngle));
				xMax = (decimal)(strSize.Width * (double)Math.Cos((double)(double)radAngle));
				yMin = (decimal)(strSize.Width * (double)Math.Sin((double)(double)radAngle)
				                 + (double)strSize.Height * (double)Math.Cos((double)(double)radAngle));
				yMax = 0;
			}
			if (limit2)
			{
				decimal _radAngle = Common.Gradus2Radian(gradAngle - 90);                               
				xMin = (decimal)-(strSize.Width * (double)Math.Sin((double)(double)_radAngle)
				                  + (double)strSize.Height * (double)Math.Cos((double)(double)_radAngle));
				xMax = 0;
				yMin = (decimal)(-strSize.Height * (double)Math.Sin((double)(double)_radAngle));
				yMax = (decimal)(strSize.Width * (double)Math.Cos((double)(double)_radAngle));
			}
			if (limit3)
			{
				decimal _radAngle = Common.Gradus2Radian(gradAngle - 180);
				xMin = (decimal)(-strSize.Width * Math.Cos((double)(double)_radAngle));
				xMax = (decimal)(strSize.Height * (double)Math.Sin((double)(double)_radAngle));
				yMax = 0;
				yMin = (decimal)-(strSize.Width * (double)Math.Sin((double)(double)_radAngle)
				                  + (double)strSize.Height * (double)Math.Cos((double)(double)_radAngle));
			}
			if (limit4)
			{
				decimal _radAngle = Common.Gradus2Radian(gradAngle - 270);
				xMin = 0;
				xMax = (decimal)(strSize.Height * (double)Math.Cos((double)(double)_radAngle)
				                 + strSize.Width * Math.Sin((double)(double)_radAngle));
				yMin = (decimal)(-strSize.Width * (double)Math.Cos((double)(double)_radAngle));
				yMax =  (decimal)(strSize.Height * (double)Math.Sin((double)(double)_radAngle));
			}
			// Width and height are absolute differences, so they are never negative whichever of
			// min and max is larger.
			return new RectangleF(new PointF((float)xMin, (float)yMin), new SizeF((float)Math.Abs(xMax - xMin), (float)Math.Abs(yMax - yMin)));
		}
		
		/// <param name="bb">Расположение bounding box нанесенного текстового блока</param>
		/// <param name="xStart">начальная координата</param>
		/// <param name="yStart">конечная координата</param>
		/// <param name="alignCalc">Выравнивание по горизонтальной и вертикальной оси</param>
		/// <returns></returns>
		public static PointF GetObjectLocation(RectangleF bb, decimal xStart, decimal yStart, StampAlignCalculator alignCalc)
		{
			// Negative Left or Top values of the box push the start point the other way, so the
			// rotated object is measured from its visible extent and not from the origin corner.
			if (bb.Left < 0)
				xStart -= (decimal)bb.Left;
			if (bb.Top < 0)
				yStart -= (decimal)bb.Top;
			PointF p = new PointF((float)xStart, (float)yStart);
			
			// Right alignment subtracts the full box width and Center subtracts half of it. With a
			// start of 950, left alignment set to Right and a 200-wide box at Left 0, the result
			// is x = 750.
			switch(alignCalc.hor)
			{
				case ITaskProc.EHAlign.Left:
					break;
				case ITaskProc.EHAlign.Right:
					p = new PointF(p.X - bb.Width, p.Y);
					break;
				case ITaskProc.EHAlign.Center:
					p = new PointF(p.X - bb.Width / 2, p.Y);
					break;
			}
			// Bottom alignment subtracts the box height and Center subtracts half of it, so the
			// point is the top-left corner used by TranslateTransform.
			switch(alignCalc.vert)
			{
				case ITaskProc.EVAlign.Bottom:
					p = new PointF(p.X, p.Y - bb.Height);
					break;
				case ITaskProc.EVAlign.Top:
					break;
				case ITaskProc.EVAlign.Center:
					p = new PointF(p.X, p.Y - bb.Height/ 2);
					break;
			}
			return p;
		}
		
		protected void QueryPageSettings(object sender, QueryPageSettingsEventArgs ev)
		{
			LogMethodEntry();

			// Saves the printer's default color setting so PrintPage can restore it after each
			// page.
			m_DefaultPageSettingsColor = ev.PageSettings.PrinterSettings.DefaultPageSettings.Color;

			// The progress callback can cancel here, which stops the print job before this page.
			if(!CHelperCallbackBase.StartPageCallback(m_Callback, m_cbData, 1))
			{
				ev.Cancel = true;
				return;
			}
			
			// Takes the page at the current list position. The position moves on only in
			// PrintPage, so this handler must run before PrintPage for the same page, which also
			// uses the frame selected here.
			m_PRN_nActualPageNum = m_PRNpagesList[m_PRN_nActualPagesListPos];
			m_PRN_gdiImg.SelectActiveFrame(m_PRN_nSrcFrameDimensionID, m_PRN_nActualPageNum - 1);
			// The source page size in points comes from the frame's pixels and DPI and is stored
			// in the base fields that InitPageSettings and the page geometry work from.
			m_fSrcPageWidth = Common.Pixels2Points(m_PRN_gdiImg.Width, (decimal)m_PRN_gdiImg.HorizontalResolution);
			m_fSrcPageHeight = Common.Pixels2Points(m_PRN_gdiImg.Height, (decimal)m_PRN_gdiImg.VerticalResolution);

            bool bFitToBoundary = true;
            ITaskProc.EPrinterColorMode colorMode = GetPaperColor(m_PRN_nActualPageNum, m_logFilepath);
            // A per-page or job-wide AsInDocument color mode is only logged; no color decision is
            // made from the document here.
            if(ITaskProc.EPrinterColorMode.AsInDocument == colorMode)
            {
    			InfoLog("EPrinterColorMode.AsInDocument is still not released in GDIImageHelper");
            }
            else if((ITaskProc.EPrinterColorMode.Unknown == colorMode)
               && (ITaskProc.EPrinterColorMode.AsInDocument == m_PrintSettings.nColorMode))
            {
    			InfoLog("EPrinterColorMode.AsInDocument is still not released in GDIImageHelper");
            }
            
            // Page settings, including paper handling, are set by the base class with fitting to
            // the boundary always on.
            InitPageSettings(ev.PageSettings, m_PRN_nActualPageNum, m_logFilepath, bFitToBoundary, m_PrintSettings.bAllowCustomPaperSizeCreation);	    			
		}

		protected void PrintPage(object sender, PrintPageEventArgs ev)
		{
			int nOrientation = 0;
			Matrix pageTransform = null;
			RectangleF printAreaRect = new RectangleF();
			RectangleF printInWaterareaRect = new RectangleF();
			int nPrintableArea = 0;
			// Hard margins are zero when the settings say to ignore them; otherwise the printer's
			// measured margins are used.
			var hardMargins = m_PrintSettings.bIgnoreHardMargins
				? new ITaskProc.CPageMargins(0.0m, 0.0m, 0.0m, 0.0m)
				: new ITaskProc.CPageMargins(m_fHardMarginXLeft, m_fHardMarginYTop, m_fHardMarginXRight, m_fHardMarginYBottom);
			InfoLog("bIgnoreHardMargins = " + m_PrintSettings.bIgnoreHardMargins + ". hardMargins(l;t;r;b) = (" + hardMargins.left + "; " + hardMargins.top + "; " + hardMargins.right + "; " + hardMargins.bottom + ")");
			// The base class works out the print area, the watermark area and an optional
			// transform from the settings, printer abilities, margins and per-page alignment.
			CPrintingBase.GetPagePrintingGeometry
				(nOrientation
				 , ref printAreaRect
				 , ref pageTransform
				 , ref printInWaterareaRect
				 , ref nPrintableArea
				 , m_PrintSettings
				 , this
				 , m_PrintersAbilities
				 , hardMargins
				 , GetPaperAlign(m_PRN_nActualPageNum)
				);
			
			Graphics g = ev.Graphics;
			// Display units are set so the geometry from GetPagePrintingGeometry is read in the
			// units it was computed for.
			g.PageUnit = GraphicsUnit.Display;
			
			Matrix oldTransform = null;
			// The page transform is combined with the existing one and the old one is kept, so it
			// can be restored after the page is drawn.
			if(pageTransform != null)
			{
				oldTransform = g.Transform;
				g.MultiplyTransform(pageTransform);
				pageTransform.Dispose();
				pageTransform = null;
			}
						
			// The first watermark pass, with false, draws before the page image; the second pass,
			// after the clip is reset, draws with true.
			CPrintingBase.DrawInPrintWatermarks(g, m_PRN_nActualPageNum, m_PRN_gdiImg.GetFrameCount(m_PRN_nSrcFrameDimensionID), m_sSrcFilePath, m_PrintSettings.printInWatermarks, printInWaterareaRect, m_MacrosWrapper0, hardMargins, false, m_logFilepath);
			// Clips the image to the print area, so nothing spills into the margins.
			g.SetClip(printAreaRect);

            Bitmap bmp = m_PRN_gdiImg as Bitmap;
            if ((bmp != null) && (bmp.Flags == (int)ImageFlags.HasRealDpi))
			{
				WarningLog("CGDIImageHelper.PrintPage() -- image file hasn't valid resolution value!");
				using (Bitmap img = (Bitmap)bmp.GetThumbnailImage(m_PRN_gdiImg.Width, m_PRN_gdiImg.Height, null, IntPtr.Zero))
				{
					// The page is stretched into the print area. When the page settings are not
					// color, a grayscale copy from GDICommon.ConvertToGrayscale is drawn instead
					// and disposed after use.
					if(ev.PageSettings.Color)
					{
						g.DrawImage(img, printAreaRect);
					}
					else
					{
						using (Bitmap mono = GDICommon.ConvertToGrayscale(img))
						{
							g.DrawImage(mono, printAreaRect);
						}
					}
				}
            }
			else
			{
				if(ev.PageSettings.Color)
				{
					g.DrawImage(m_PRN_gdiImg, printAreaRect);
				}
				else
				{
					// A non-bitmap image, such as one loaded from WMF, is first drawn into a
					// temporary Bitmap for grayscale conversion. For a bitmap, src is null and the
					// image itself is converted.
					using (Bitmap src = (m_PRN_gdiImg is Bitmap) ? null : new Bitmap(m_PRN_gdiImg))
					using (Bitmap mono = GDICommon.ConvertToGrayscale(src ?? (Bitmap)m_PRN_gdiImg))
					{
						g.DrawImage(mono, printAreaRect);
					}
				}
			}
			g.ResetClip();
			CPrintingBase.DrawInPrintWatermarks(g, m_PRN_nActualPageNum, m_PRN_gdiImg.GetFrameCount(m_PRN_nSrcFrameDimensionID), m_sSrcFilePath, m_PrintSettings.printInWatermarks, printInWaterareaRect, m_MacrosWrapper0, hardMargins, true, m_logFilepath);
			
			// Debug outlines: blue for the image area, red for the watermark area.
			if (m_PrintSettings.bDisplayPrintArea)
			{
				g.DrawRectangle(new Pen(System.Drawing.Color.Blue), printAreaRect.X, printAreaRect.Y, printAreaRect.Width, printAreaRect.Height); //actual image
				g.DrawRectangle(new Pen(System.Drawing.Color.Red), printInWaterareaRect.X, printInWaterareaRect.Y, printInWaterareaRect.Width, printInWaterareaRect.Height); //actual margins
			}
			if(m_PrintSettings.bPrintCutMarks)
			{
				CPrintingBase.DrawCutMarks(g, new Pen(System.Drawing.Color.Black), printAreaRect, m_PrintSettings.nCutMarksOffset);
			}
			// Puts back the transform saved before the page, so the next page starts from the
			// original one.
			if(oldTransform != null)
			{
				g.Transform = oldTransform;
				oldTransform.Dispose();
				oldTransform = null;
			}

			// Counts every copy: 3 pages printed with 2 copies each give 6, which
			// PrintFileInternal reports as nPrintedPages.
			m_PRN_nProcessedPagesCounter += m_PrintSettings.nCopies;
			m_PRN_nActualPagesListPos++;
			// Printing continues while list positions remain; the next page starts again in
			// QueryPageSettings.
			ev.HasMorePages = (m_PRN_nActualPagesListPos < m_PRNpagesList.Count);

			ev.PageSettings.PrinterSettings.DefaultPageSettings.Color = m_DefaultPageSettingsColor;
		}
		
		Utils.RC PrintFileInternal(Image gdiImg, ITaskProc.Print_DataExchange dataExchange)
		{
			LogMethodEntry();
			Utils.RC rc = Utils.RC.UNDEFINED_ACTION;
			// Fewer than one copy is rejected before anything is set up.
			if(dataExchange.PrintSettings.nCopies < 1)
			{
				ErrorLog("PrintFileInternal() failed: m_nCopiesToPrint = " + dataExchange.PrintSettings.nCopies);
				return Utils.RC.WRONG_INPUT_PARAMETER;
			}
			m_PRN_minColorPixelsQtyPercentThreshold = dataExchange.PrintSettings.minColorPixelsQtyPercentThreshold;
			m_PRN_minColorChannelsDifferencePercentThreshold = dataExchange.PrintSettings.minColorChannelsDifferencePercentThreshold;
			try
			{
				m_PRN_nSrcFrameDimensionID = GetFrameDimensionID(FileTools.GetFileExt(dataExchange.sFile));
				// The print page list is built from the print settings' range, reverse order and
				// selection mode, limited by the frame count.
				m_PRNpagesList = Common.GetPagesListFromRanges
					(gdiImg.GetFrameCount(m_PRN_nSrcFrameDimensionID)
					 , dataExchange.PrintSettings.sPageRange
					 , ((int)dataExchange.PrintSettings.nReverseOrder != 0)
					 , dataExchange.PrintSettings.nPageRangeSelection
					 , 1
					 , (bool)loadingSettings.GetValue("SkipRepeatedPages")
					 , false
					 , ITaskProc.EBookletBinding.Left
					 , Duplex.Simplex
					 , 0
					);
				if(m_PRNpagesList == null)
					return Utils.RC.PREPARE_PAGES_LIST_TO_PRINT_ERROR;
				
				// The settings, image, frame count and counters must all be set before Print is
				// called, because the event handlers read only these fields.
				m_PrintSettings = dataExchange.PrintSettings;
				m_PRN_gdiImg = gdiImg;
				m_PRN_nTotalPageNum = m_PRN_gdiImg.GetFrameCount(m_PRN_nSrcFrameDimensionID);

				// Per-page tray, color mode and alignment are computed for the whole document
				// before printing, and the handlers look them up by page number.
				FillCustomTrayIDForPages(m_PRN_nTotalPageNum, (bool)loadingSettings.GetValue("SkipRepeatedPages"));
				FillCustomColorModeForPages(m_PRN_nTotalPageNum, (bool)loadingSettings.GetValue("SkipRepeatedPages"));
				FillCustomAlignForPages(m_PRN_nTotalPageNum, (bool)loadingSettings.GetValue("SkipRepeatedPages"));
				m_PRN_nActualPagesListPos = 0;
				m_PRN_nProcessedPagesCounter = 0;
				dataExchange.nPrintedPages = 0;
				
				// The grain has one step per listed page, matching one StartPageCallback in each
				// QueryPageSettings call.
				if(!CHelperCallbackBase.StartGrainCallback(m_Callback, m_cbData, m_PRNpagesList.Count))
					return Utils.RC.OPERATION_ABORTED;

				QueryPageSettingsEventHandler qsph = new QueryPageSettingsEventHandler(QueryPageSettings);
				PrintPageEventHandler ppph = new PrintPageEventHandler(PrintPage);
				string sJobName = Common.GetPrintJobName(dataExchange, null, 0);
				rc = m_PrintersAbilities.Print(dataExchange.PrintSettings, sJobName, qsph, ppph);
				if(Utils.RC.SUCCESS == rc)
				{
					dataExchange.nPrintedPages = m_PRN_nProcessedPagesCounter;
					// A print call that succeeds but leaves no page counted is reported as
					// PRINTING_ERROR.
					rc = (m_PRN_nProcessedPagesCounter > 0)
						? Utils.RC.SUCCESS
						: Utils.RC.PRINTING_ERROR;
				}
			}
			catch(Exception ex)
			{
				LogException(ex, null);
				// An exception marks the request as one that another helper may try.
				dataExchange.bCanTryAnotherHelper = true;
				rc = Utils.RC.PRINTING_ERROR;
			}
			return rc;
		}//Utils.RC PrintFileInternal(Image gdiImg, ITaskProc.Print_DataExchange dataExchange)
		
		/// <summary>
		/// Appends the 1-based numbers of non-empty pages to sNotEmptyPages as a comma-separated
		/// list in range order; a repeated page is listed again. A null or empty range means every page.
		/// </summary>
		Utils.RC GetNotEmptyPagesInternal
			(Image gdiImg
			 , string sPageRange
			 , ref string sNotEmptyPages
			 , decimal minEmptyPagePixelsQtyPercentThreshold
			 , decimal minColorChannelsDifferencePercentThresold
			 , string sFileExt
			)
		{
			// Uses the same range expansion and per-page cache as the color methods. Results are
			// appended to whatever sNotEmptyPages already holds, and exceptions pass to the
			// caller. For pages 1 to 3 where page 2 is empty, the result is "1,3".
			var resultsFromAnalyzing = new Dictionary<int, bool>();
			var processedPagesList = new List<int>();
			var nFrameDimensionID = GetFrameDimensionID(sFileExt);
			int nTotalPages = gdiImg.GetFrameCount(nFrameDimensionID);
			Range tmpRange = new Range(1, nTotalPages);
			if(sPageRange.IsNullOrEmpty()) sPageRange = "all";
			var pagesListOfRanges = new RangesCollection();
			pagesListOfRanges.Add(Common.GetAdoptedPageRange(sPageRange, nTotalPages, 1, (bool)loadingSettings.GetValue("SkipRepeatedPages")));
			int nRangesQuantity = pagesListOfRanges.GetItemsQuantity();
			for(int i = 0; i < nRangesQuantity; i++)
			{
				Range tmpRange2 = pagesListOfRanges.GeItem(i);
				if((0 == tmpRange2.m_nFirst) && (-1 == tmpRange2.m_nLast))
				{
					Common.AddRangeToList(tmpRange, ref processedPagesList);
				}
				else
				{
					Range tmpRange3 = tmpRange2.IntersectionWith(tmpRange);
					Common.AddRangeToList(tmpRange3, ref processedPagesList);
				}
			}
			foreach(int pageNum in processedPagesList)
			{
				if(!resultsFromAnalyzing.ContainsKey(pageNum))
				{
					// IsPageNotEmpty returns its answer directly and has no result code, so this
					// loop cannot stop early the way the color analysis can.
					resultsFromAnalyzing[pageNum] = GDIImageAnalyzer.IsPageNotEmpty
						(gdiImg
						 , pageNum
						 , nFrameDimensionID
						 , minEmptyPagePixelsQtyPercentThreshold
						 , minColorChannelsDifferencePercentThresold
						);
				}
				if(resultsFromAnalyzing[pageNum])
				{
					// A comma is added only when the string already has content, so there is no
					// leading comma.
					sNotEmptyPages += (sNotEmptyPages.IsNullOrEmpty() ? "" : ",") + pageNum;
				}
			} // foreach(int pageNum in processedPagesList)
			return Utils.RC.SUCCESS;
		}

		Utils.RC GetNotEmptyPagesInternal(Image gdiImg, ITaskProc.GetInfo_DataExchange dataExchange)
		{
			// The result is cleared first. After an exception it may hold the pages found before
			// the failure.
			dataExchange.sNotEmptyPages = null;
			try
			{
				return GetNotEmptyPagesInternal
					(gdiImg
					 , dataExchange.sPageRange
					 , ref dataExchange.sNotEmptyPages
					 , dataExchange.minEmptyPagePixelsQtyPercentThreshold
					 , dataExchange.minColorChannelsDifferencePercentThreshold
					 , FileTools.GetFileExt(dataExchange.sFile)
					);
			}
			catch(Exception ex)
			{
				LogException(ex, dataExchange.sFile);
			}
			return Utils.RC.IMAGE_METADATA_CORRUPTED;
		}

		public override Utils.RC CalculateTotalPagesQuantity(ref ITaskProc.GetInfo_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
		{
			// The loading settings and macros wrapper are stored before ProcessFile, because the
			// workers read loadingSettings and PrintPage reads m_MacrosWrapper0.
			loadingSettings = ls;
			m_MacrosWrapper0 = dataExchange.mw;
			// The worker gets the base data exchange type and casts it back; the cast matches the
			// type this override received.
			return ProcessFile(dataExchange, (a, b) => {
			                              return CalculateTotalPagesQuantityInternal(a, (ITaskProc.GetInfo_DataExchange)b);
			                   }
                              );
		}
		
		public override Utils.RC CalculateColorPagesQuantity(ref ITaskProc.GetInfo_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
		{
			loadingSettings = ls;
			m_MacrosWrapper0 = dataExchange.mw;
			return ProcessFile(dataExchange, (a, b) => {
			                              return CalculateColorPagesQuantityInternal(a, (ITaskProc.GetInfo_DataExchange)b);
			                   }
                              );
		}
		
		public override Utils.RC FillColorInfoPageList(ref ITaskProc.GetInfo_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
		{
			loadingSettings = ls;
			m_MacrosWrapper0 = dataExchange.mw;
			return ProcessFile(dataExchange, (a, b) => {
			                              return FillColorInfoPageListInternal(a, (ITaskProc.GetInfo_DataExchange)b);
			                   }
                              );
		}
		
		public override Utils.RC ConvertFile(ref ITaskProc.Convert_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
		{
			loadingSettings = ls;
			m_MacrosWrapper0 = dataExchange.mw;
			return ProcessFile(dataExchange, (a, b) => {
			                              return ConvertFileInternal(a, (ITaskProc.Convert_DataExchange)b);
			                   }
                              );
		}
		
		public override Utils.RC PrintFile(ref ITaskProc.Print_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
		{
			loadingSettings = ls;
			m_MacrosWrapper0 = dataExchange.mw;
			return ProcessFile(dataExchange, (a, b) => {
			                              return PrintFileInternal(a, (ITaskProc.Print_DataExchange)b);
			                   }
                              );
		}
		
		public override Utils.RC GetNotEmptyPages(ITaskProc.GetInfo_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
		{
			loadingSettings = ls;
			// Only the loading settings are stored here; m_MacrosWrapper0 keeps the value set by
			// an earlier call.
			return ProcessFile(dataExchange, (a, b) => {
			                              return GetNotEmptyPagesInternal(a, (ITaskProc.GetInfo_DataExchange)b);
			                   }
                              );
		}
		
		public override Utils.RC FillHelperInfo(Utils.AppsInfo appInfo, ITaskProc.CHelperInfo dataExchange, ITaskProc.CLoadingSettings ls)
		{
			// Reports capabilities per procedure. Document information and conversion list source
			// and destination formats and the information modes; print and page-edit procedures
			// list source formats only; any other procedure gives UNSUPPORTED_FEATURE.
			switch(dataExchange.procedureID)
			{
				case ITaskProc.EProcID.GetDocInfo:
				case ITaskProc.EProcID.ConvertFile:
					{
						dataExchange.srcFilesList = new List<ITaskProc.EFileType> {ITaskProc.EFileType.Png, ITaskProc.EFileType.Gif, ITaskProc.EFileType.Tiff, ITaskProc.EFileType.Bmp, ITaskProc.EFileType.Jpeg, ITaskProc.EFileType.Wmf};
						// Only TIFF, PNG and JPEG are listed as outputs, matching the
						// save-settings types that ConvertFileShared handles.
						dataExchange.dstFilesList = new List<ITaskProc.EFileType> {ITaskProc.EFileType.Tiff, ITaskProc.EFileType.Png, ITaskProc.EFileType.Jpeg};
						dataExchange.getInfoMode = new List<ITaskProc.EGetInfoMode> { ITaskProc.EGetInfoMode.GetPages, ITaskProc.EGetInfoMode.GetNotEmptyPages } ;
					}
					break;
				case ITaskProc.EProcID.Print:
				case ITaskProc.EProcID.PageAutoRotate:
				case ITaskProc.EProcID.AddTextWatermark:
				case ITaskProc.EProcID.AddImageWatermark:
				case ITaskProc.EProcID.PageResize:
				case ITaskProc.EProcID.PageRotate:
				case ITaskProc.EProcID.PrintAsImage:
				case ITaskProc.EProcID.PrintDuplex:
				case ITaskProc.EProcID.PrintSelectSrcTray:
				case ITaskProc.EProcID.PrintSelectSrcTrayByPaperSize:
				case ITaskProc.EProcID.PrintInGrayscale:
				case ITaskProc.EProcID.PrintPaperSizeID:
				case ITaskProc.EProcID.PrintOnSeveralSrcTrays:
				case ITaskProc.EProcID.PrintZoomLevel:
				case ITaskProc.EProcID.PrintInColor:
				case ITaskProc.EProcID.CanPrintWatermark:
				case ITaskProc.EProcID.PrintToFile:
					{
						dataExchange.srcFilesList = new List<ITaskProc.EFileType> {ITaskProc.EFileType.Png, ITaskProc.EFileType.Gif, ITaskProc.EFileType.Tiff, ITaskProc.EFileType.Bmp, ITaskProc.EFileType.Jpeg, ITaskProc.EFileType.Wmf};
					}
					break;
				default:
					return Utils.RC.UNSUPPORTED_FEATURE;
			}
			return Utils.RC.SUCCESS;
		}
	}//class GDIImageHelper : CPrintingBase
	
}//namespace CaldaZa

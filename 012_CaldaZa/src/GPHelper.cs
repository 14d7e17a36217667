/*
 * Loads a raster file into a native graphics-processor image handle, then reports page counts,
 * page sizes and metadata, converts pages to GIF, BMP, PNG, JPEG or TIFF with per-page edit
 * operations, or prints pages through System.Drawing.Printing. Each public operation stores the
 * loading settings and goes through ProcessFile. ProcessFile creates the image, installs the
 * progress callback, loads the source via OpenImage, runs an operation-specific delegate and then
 * disposes the image. Progress from the native library comes back through the static
 * GPCallbackAdaper, which finds this helper through a GCHandle and updates the grain in m_cbData.
 * Printing keeps its state in fields that PrintFileInternal fills before QueryPageSettings and
 * PrintPage are invoked for each page.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using System.Reflection;
using static CaldaZa.ITaskProc;
using GPInterfaceNET;
using Utils;
using Utils.Gfx;
using TaskProcessor.Communicator;


namespace CaldaZa
{
    /// <summary>
    /// Printing uses the print fields, page-geometry and watermark helpers of CPrintingBase. Fields
    /// such as m_cbData, loadingSettings and the print state are overwritten by each operation, so
    /// one instance serves one operation at a time.
    /// </summary>
    internal class GPHelper : CPrintingBase
    {
        /// <summary>
        /// Holds the managed callback and the pointer passed to the library as the callback
        /// parameter. It is created on the first ProcessFile call, reused by later calls and
        /// released in Dispose.
        /// </summary>
        private UnmanagedCallbackHolder<GPInterface.GPCallback> m_gch;

		//---------------------------------------------------------------------

		private MacrosWrapper m_MacrosWrapper0 = null;
		/// <summary>
		/// Image being printed. PrintFileInternal sets it and the print event handlers read it. It
		/// refers to the image that ProcessFile disposes when the operation returns, so it is only
		/// usable during PrintFile.
		/// </summary>
		private GPImageWrapper prnGpImage;
		#region Constants
		/// <summary>
		/// TIFF Photometric tag values. OpenImage compares them with the source's
		/// photometricInterpretation to choose the output pixel type for TIFF-to-TIFF conversions.
		/// </summary>
		private const int PhotometricMinIsWhite = 0;
		private const int PhotometricMinIsBlack = 1;
		private const int PhotometricRgb = 2;
		private const int PhotometricPalette = 3;
		private const int PhotometricSeparated = 5;
		/// <summary>
		/// Byte limit in PrintPage. An image whose pixel buffer fits within it is drawn as one
		/// bitmap; a larger image is drawn in horizontal stripes, each no larger than this.
		/// </summary>
		private const long MaxStripBufSize = 0x77777777;
		#endregion

		#region Ctors and Dtor
		/// <summary>
		/// Passes the class name and folder to the base initialiser and takes the progress callback
		/// from the global settings. GPCallbackAdaper returns early while m_Callback is null, so
		/// progress reporting depends on this assignment.
		/// </summary>
		public GPHelper(string helperFolder, CGlobalSettings gs, CPrintersAbilities pa)
		{
			InitHelperBase(this.GetType().Name, helperFolder, gs, pa);
			this.m_Callback = gs.Callback;
		}

		/// <summary>
		/// Releases only the callback holder, since ProcessFile disposes each image itself when its
		/// operation ends.
		/// </summary>
		public override void Dispose()
		{
			//-----------------------------------------------------------------
			this.m_gch?.Dispose();
		}
		#endregion

		#region Operation Interface
		//---------------------------------------------------------------------
		public override RC GetPageSizes(ref GetInfo_DataExchange dataExchange, CLoadingSettings ls)
		{
			// Stored for OpenImage's colour profile lookup and for the SkipRepeatedPages value,
			// which GetPageSizesInternal casts straight to bool.
			this.loadingSettings = ls;

			// The delegate casts back to GetInfo_DataExchange, which is safe only because
			// ProcessFile passes on the same object it received.
			return ProcessFile(dataExchange, (GPImageWrapper image, CDataExchange de) => this.GetPageSizesInternal(image, (GetInfo_DataExchange)de));
		}

		/// <summary>
		/// When inches are requested, converts a page's pixel width and height with the matching
		/// axis resolution. Every other unit returns the raw pixel counts. GetInfo has already
		/// replaced a resolution of zero or less with 96, so the divisor is positive.
		/// </summary>
		private SizeF GetSizeF(GPInterface.Data_GetInfo iinfo, GetInfo_DataExchange dataExchange)
		{
			if(dataExchange.getPageSizeUnits == EUnitMeasure.inches)
			{
				return new SizeF(
					(float)Measurement.Convert((decimal)iinfo.xres, Measurement.Unit.pixels, IntPtr2Int(iinfo.width), Measurement.Unit.inches), 
					(float)Measurement.Convert((decimal)iinfo.yres, Measurement.Unit.pixels, IntPtr2Int(iinfo.height), Measurement.Unit.inches)
				);
			}
			else
			{
				return new SizeF((float)iinfo.width, (float)iinfo.height);
			}
		}

		/// <summary>
		/// Builds pageSizesList with one entry per position in the selected page list. Entry 1
		/// comes from page index 0, and entry k for k ≥ 2 comes from page index k−1; a three-page
		/// list queries indices 0, 1 and 2 and stores keys 1, 2 and 3. A failed query returns its
		/// code at once, while an exception ends the loop with PDFH_Err. With one page the loop
		/// does not run and the first query's code is returned.
		/// </summary>
		private RC GetPageSizesInternal(GPImageWrapper image, GetInfo_DataExchange dataExchange)
		{
			LogMethodEntry();
			RC rc = RC.E_NotDefined;

			GPInterface.Data_GetInfo iinfo;
			rc = this.GetInfo(image, out iinfo, 0);
			if (rc != RC.S_OK)
				return rc;

			// Only the length of the list is used here. A null list is reported as
			// S_PageListIsIncorrect before any size is stored.
			List<int> pagesList = Common.GetPagesListFromRanges(IntPtr2Int(iinfo.pages), dataExchange.sPageRange, false, EPageRangeSelection.All, 1, (bool)this.loadingSettings.GetValue("SkipRepeatedPages"), false, EBookletBinding.Left, Duplex.Simplex, 0);
			if (pagesList == null)
				return RC.S_PageListIsIncorrect;

			// Assigning a new list replaces any earlier one, so sizes never accumulate across
			// calls on the same request.
			dataExchange.pageSizesList = new List<Tuple<int, SizeF>>(1) { new Tuple<int, SizeF>(1, this.GetSizeF(iinfo, dataExchange)) };
			for (int i = 1; i < pagesList.Count; i++)
			{
				try
				{
					GPInterface.Data_GetInfo piinfo;
					rc = this.GetInfo(image, out piinfo, i);
					if(rc != RC.S_OK)
						return rc;

					dataExchange.pageSizesList.Add(new Tuple<int, SizeF>(i + 1, this.GetSizeF(piinfo, dataExchange)));
				}
				catch(Exception ex)
				{
					LogException(ex);
					rc = RC.PDFH_Err;
					break;
				}
			}
			return rc;
		}

		/// <summary>
		/// Loads filepath into the image after deciding how its pixels are read. By default the
		/// library checks sample depth and applies the colour profile action from the loading
		/// settings. When a TIFF output must keep the source colourspace, the source's photometric
		/// data also rewrites the TIFF save settings (PixelType, PhotometricMono).
		/// ConvertFileInternal later copies those settings into the save request. Returns the
		/// library's code, or FileLoadFailed on an exception.
		/// </summary>
		private RC OpenImage(GPImageWrapper image, CDataExchange dataExchange, string filepath)
		{
			// Move color image from indexed to toPixelType.
			// Also if the input is black-white and output CMYK
			// then the program should convert B&W to GRayScale.
			// Therefore, load in native colorspace
			try
			{
				// A missing settings object, or a value of another type, falls back to
				// UseEmbeddedIfPresentElseSRGB.
				ColorProfileAction cpa = loadingSettings?.GetValue("ImageRaster.ColorProfileAction") is ColorProfileAction rtCpa ? rtCpa : ColorProfileAction.UseEmbeddedIfPresentElseSRGB;
				GPInterface.Data_LoadFromFile lff = new GPInterface.Data_LoadFromFile(filepath)
				{
					sampleDepthBehavior = 2, // simple check if the input is conforming equal depth, downsample otherwise
					colorProfileAction = (int)cpa,
				};

				// Switches to raw loading: sample depth left as is, raw output, embedded profile
				// ignored. It also sets the image flag that the watermark methods pass on as
				// keepSrcColorspace.
				void LoadInNativeCs()
				{
					image.LoadInNativeColorspace = true;
					lff.sampleDepthBehavior = 0;
					lff.makeRawOutput = 1;
					lff.colorProfileAction = (int)ColorProfileAction.IgnoreProfile;
				}

				// evaluate how to load pixel data into ram
				if (
						dataExchange is Convert_DataExchange cde && 
						cde.SaveSettings is CTIFFSaveSettings tiss && tiss.ts != null && tiss.ts.LeaveSrcColorspaceAsIs
					) // if destination file is tiff && request is to save image in (at least) as good source color quality without losses
				{
					// Reads dataExchange.sFile rather than filepath; ProcessFile passes the same
					// path for both. A missing info value is reported as PDFH_Err and stops the
					// load.
					RC rc0 = GPInterface.GetInfoFromFile(dataExchange.sFile, out GPInterface.Data_GetInfo? info);
					if (rc0 != RC.S_OK)
						return rc0;
					if (!info.HasValue)
						return RC.PDFH_Err;

					var i = info.Value;
					var pf = (PictureFormat)i.pictureFormat;

					if (pf == PictureFormat.PF_TIFF) // some advanced input and output tweaks, if src format is tiff
					{
						switch (i.photometricInterpretation)
						{
							// MinIsWhite maps to PhotometricMono 1 and MinIsBlack to 2, both with
							// BW pixel type, so the saved TIFF keeps the source's monochrome
							// interpretation.
							case PhotometricMinIsWhite:
								tiss.ts.PhotometricMono = 1;
								tiss.ts.PixelType = PixelType.BW;
								break;
							case PhotometricMinIsBlack:
								tiss.ts.PhotometricMono = 2;
								tiss.ts.PixelType = PixelType.BW;
								break;
							// RGB and palette sources take the pixel type the library reported for
							// the source file, without changing how it is loaded.
							case PhotometricRgb:
							case PhotometricPalette:
								tiss.ts.PixelType = (PixelType)i.pixelType;
								break;
							case PhotometricSeparated: // the only case, where required to provide a hint - pixeltype of src data, otherwise destination file contains completely wrong ColorSpaceType.
								// Only 4-sample sources at 8 or 16 bits switch to native loading
								// with CMYK32 or CMYK64. Other separated layouts keep the default
								// load and save settings.
								if (i.bitsPerSample == 8 && i.samplesPerPixel == 4)
								{
									LoadInNativeCs();
									tiss.ts.PixelType = PixelType.CMYK32;
								}
								else if (i.bitsPerSample == 16 && i.samplesPerPixel == 4)
								{
									LoadInNativeCs();
									tiss.ts.PixelType = PixelType.CMYK64;
								}
								break;
						}
					}
				}

				// Now loading
				RC rc = GPInterface.ProcessImage(image.Handle, GPInterface.TaskId.TID_LOAD_FROM_FILE, lff, out object lffObj);
				// ... with analysing error message
				if (rc != RC.S_OK && lffObj is GPInterface.Data_LoadFromFile lffOut && !lffOut.lastError.IsNullOrEmpty())
				{
					// A failure without a message from the library is returned without logging and
					// without setting lastError.
					this.ErrorLog(lffOut.lastError);
					if (dataExchange is Convert_DataExchange cde1)
						cde1.lastError = lffOut.lastError;
				}
				return rc;
			}
			catch (Exception ex)
			{
				LogException(ex, filepath);
			}
			return RC.FileLoadFailed;
		}

		//---------------------------------------------------------------------
		/// <summary>
		/// Callback for the graphics processor library.
		/// </summary>
		/// <param name="userData"></param>
		/// <returns></returns>
		public static bool GPCallbackAdaper(nint userData)
		{
			// Called by the library with a pointer to Data_CallbackData. Any null pointer, missing
			// callback, missing progress data or empty grain list returns true without touching
			// any state. An out-of-range nActualGrain falls back to grain 0. Mode 0 resets the
			// grain to 0 of 100, mode 1 marks it 100, and mode 2 sets a position; other modes
			// leave the state unchanged. The handler's result is returned to the library, and any
			// exception returns true.
			if (userData == IntPtr.Zero)
				return true;

			try
			{
				GPInterface.Data_CallbackData cbInfo = (GPInterface.Data_CallbackData)Marshal.PtrToStructure(userData, typeof(GPInterface.Data_CallbackData));
				//---------------
				if (cbInfo.userData == IntPtr.Zero)
					return true;

				// Expects the callback parameter installed in ProcessFile to arrive as a GCHandle
				// whose target is a CHelperCallbackBase. A target of another type throws into the
				// catch, which returns true.
				var handle = GCHandle.FromIntPtr(cbInfo.userData);
				CHelperCallbackBase helper = (CHelperCallbackBase)handle.Target;
				if (helper.m_Callback == null || helper.m_cbData == null)
					return true;

				//---------------
				if (helper.m_cbData.grains.IsNullOrEmpty())
					return true;

				int nGrain = helper.m_cbData.nActualGrain;
				if (nGrain < 0 || nGrain >= helper.m_cbData.grains.Count)
					nGrain = 0;

				switch(cbInfo.mode)
				{
					case 0: // Start
					{
						helper.m_cbData.ps = CDataCallback.EProcStage.StartGrain;
						helper.m_cbData.grains[nGrain].nTotal = 100;
						helper.m_cbData.grains[nGrain].nActual = 0;
					}break;
					case 1: // Step
					{
						helper.m_cbData.ps = CDataCallback.EProcStage.InProcess;
						helper.m_cbData.grains[nGrain].nActual = 100; // otherwise 0 --> 100 --> 0 --> 100 --> 0 --> ...
					}break;
					case 2: // Progress
					{
						if (cbInfo.pos < 0.0) // unknown progress
						{
							helper.m_cbData.ps = CDataCallback.EProcStage.Alive;
							helper.m_cbData.grains[nGrain].bProgressIsValid = false;
						}
						else
						{
							helper.m_cbData.ps = CDataCallback.EProcStage.InProcess;
							helper.m_cbData.grains[nGrain].bProgressIsValid = true;
							// pos is scaled as a fraction from 0 to 1 and the cast truncates: 0.37
							// gives 37 and 0.999 gives 99.
							helper.m_cbData.grains[nGrain].nActual = (int)(cbInfo.pos * 100.0);
						}
					}break;
				}
				
				return CHelperCallbackBase.CallbackHandler(helper.m_Callback, helper.m_cbData);
			}
			catch { }
			return true;
		}

		/// <summary>
		/// Runs one operation on a freshly created image. It resets m_cbData with one grain for
		/// convert or print requests; other requests get none, so the callback adapter reports
		/// nothing for them. It then installs the callback, points spool files at the helper folder
		/// and loads the source. fpf is called only if loading succeeds. The image is disposed in
		/// finally on every path, and an exception returns S_False.
		/// </summary>
		private RC ProcessFile(CDataExchange dataExchange, Func<GPImageWrapper, CDataExchange, RC> fpf)
        {
			m_cbData = new CDataCallback();
			if (dataExchange is Convert_DataExchange)
			{
				m_cbData.grains.Add(new CDataCallback.CGrain()
				{
					pid = EProcID.ConvertFile,
					duration = 1M
				});
			}
			else if (dataExchange is Print_DataExchange)
			{
				m_cbData.grains.Add(new CDataCallback.CGrain()
				{
					pid = EProcID.Print,
					duration = 1M
				});
			}
			//-------------
			GPImageWrapper image = new GPImageWrapper();
			try
			{
				//---------------------------------------------------------------------
				RC rc = image.Create();
				if (rc != RC.S_OK)
					return rc;

				//---------------------------------------------------------------------
				if (this.m_gch == null)
					this.m_gch = new UnmanagedCallbackHolder<GPInterface.GPCallback>(GPCallbackAdaper, this);

				GPInterface.Data_SetCallback cd = new GPInterface.Data_SetCallback()
				{
					clbFun = (GPInterface.GPCallback)this.m_gch.Callback,
					clbParam = this.m_gch.Pointer
				};
				rc = GPInterface.ProcessImage(image.Handle, GPInterface.TaskId.TID_SET_CALLBACK, cd, out _);
				if (rc != RC.S_OK)
					return rc;
				//---------------------------------------------------------------------
				GPInterface.Data_ImageSettings imps = new GPInterface.Data_ImageSettings()
				{
					spoolFilePath = m_helperFolder
				};
				// This code is overwritten by the load result on the next call, so the outcome of
				// this setting does not stop the operation.
				rc = GPInterface.ProcessImage(image.Handle, GPInterface.TaskId.TID_SET_IMAGE_SETTING, imps, out _);
				//---------------------------------------------------------------------
				rc = OpenImage(image, dataExchange, dataExchange.sFile);
				if (rc == RC.S_OK)
					rc = fpf(image, dataExchange);
				return rc;
			}
			catch (Exception ex)
			{
                LogException(ex);
			}
			finally
			{
				image?.Dispose();
			}
			return RC.S_False;
        }
		
		//---------------------------------------------------------------------
		private PictureFormat Resolve_GPPictureFormat(CSaveSettings ss)
		{
			// Maps the exact save-settings type to the library's picture format, with PNG mapped
			// to PF_XNG. Any other type, including a subclass, yields the value -1.
			Type saveSettingsType = ss.GetType();
			if (saveSettingsType == typeof(CGIFSaveSettings))
				return PictureFormat.PF_GIF;
			else if (saveSettingsType == typeof(CBMPSaveSettings))
				return PictureFormat.PF_BMP;
			else if (saveSettingsType == typeof(CPNGSaveSettings))
				return PictureFormat.PF_XNG;
			else if (saveSettingsType == typeof(CJPEGSaveSettings))
				return PictureFormat.PF_JPEG;
			else if (saveSettingsType == typeof(CTIFFSaveSettings))
				return PictureFormat.PF_TIFF;
			else
				return (PictureFormat)(-1);
		}

		/// <summary>
		/// Uses the same exact-type mapping to FileType, also returning -1 for any type not listed.
		/// </summary>
		private FileType Resolve_FileType(CSaveSettings ss)
		{
			Type saveSettingsType = ss.GetType();
			if (saveSettingsType == typeof(CGIFSaveSettings))
				return FileType.Gif;
			else if (saveSettingsType == typeof(CBMPSaveSettings))
				return FileType.Bmp;
			else if (saveSettingsType == typeof(CPNGSaveSettings))
				return FileType.PNG;
			else if (saveSettingsType == typeof(CJPEGSaveSettings))
				return FileType.Jpeg;
			else if (saveSettingsType == typeof(CTIFFSaveSettings))
				return FileType.Tiff;
			else
				return (FileType)(-1);
		}

		/// <summary>
		/// Returns the font size as a percentage of page height, taken from whichever of the
		/// annotation and watermark is non-null (the annotation is checked first). Percent sizes
		/// pass through unchanged, and a failed info query returns the raw size. For points: 12 pt
		/// on an 1100 px page at 100 dpi gives a page height of 11 in and 100 × (12/72) / 11 ≈
		/// 1.52. Any other unit gives 1.
		/// </summary>
		private double GetTextSizePercent(GPImageWrapper image, ITaskProc.CTextOnPageAnnotation dataTextAnno, ITaskProc.CTextOnPageWatermark dataTextWmrk)
		{
			ITaskProc.EUnitMeasure fsu = dataTextAnno == null ? dataTextWmrk.fontSizeUnit : dataTextAnno.fontSizeUnit;
			decimal fs = dataTextAnno == null ? dataTextWmrk.fontSize : dataTextAnno.fontSize;

			if (fsu == ITaskProc.EUnitMeasure.percents)
				return (double)fs;

			RC rc = GetInfo(image, out GPInterface.Data_GetInfo iinfo);
			if (rc != RC.S_OK)
				return (double)fs;

			int heightPixels = IntPtr2Int(iinfo.height);

			// Averaging the two resolutions gives one height in inches even when they differ; for
			// example 100 and 200 dpi average to 150.
			double averageResolution = (iinfo.xres + iinfo.yres) / 2.0;

			double pageHeight = heightPixels / averageResolution;

			if (fsu == ITaskProc.EUnitMeasure.points72)
			{
				return 100 * (((double)fs) / 72) / pageHeight;
			}

			return 1;
		}

		/// <summary>
		/// Builds per-page macro values for watermark text and barcodes. With no request wrapper it
		/// creates a fresh one. Otherwise it clones the request's wrapper, overwrites page count,
		/// page number and output file name, and keeps the clone's source path unless that path is
		/// empty.
		/// </summary>
		private MacrosWrapper CreateMacrosWrapper(Convert_DataExchange dataExchange, string dstFilepath, int nTotalPages, int nPage)
		{
			MacrosWrapper result = null;
			if (dataExchange.mw == null)
			{
				result = new MacrosWrapper()
				{
					srcFilePages = nTotalPages, 
					srcFilePage = nPage, 
					srcFilepath = dataExchange.sFile, 
					dstFilename = LongPath.GetFileName(dstFilepath)
				};
			}
			else
			{
				result = dataExchange.mw.Clone();
				result.srcFilePages = nTotalPages;
				result.srcFilePage = nPage;
				result.dstFilename = LongPath.GetFileName(dstFilepath);
				if (result.srcFilepath.IsNullOrEmpty())
					result.srcFilepath = dataExchange.sFile;
			}
			return result;
		}

		/// <summary>
		/// Sends the rendered template text as a watermark request without a background colour. An
		/// empty template is logged as a warning and counts as success. Italic is set only when the
		/// PDFFONT_ITALIC bit is present, and bold only for a weight of exactly FW_BOLD. A
		/// counterclockwise rotation is sent negated, so 30° counterclockwise becomes −30.
		/// Exceptions return PRNH_Err.
		/// </summary>
		private RC Page_AddTextAnnotation(GPImageWrapper image, PathGeneratorInfo pgi, CTextOnPageAnnotation dataTextAnno, MacrosWrapper macro)
		{
			try
			{
				if (dataTextAnno.sTemplate.IsNullOrEmpty())
				{
					WarningLog("GPHelper.Text of annotation is empty");
					return RC.S_OK;
				}

				var fontColor = (Color)dataTextAnno.fontColor;

				GPInterface.Data_AddWatermark aw = new(Common.RenderWatermarkString(dataTextAnno.sTemplate, pgi, this.m_logFilepath, macro), null)
				{
					textForeColor = (uint)fontColor.ToArgb(),
					fontFamily = dataTextAnno.sFontName,
					textSizePercent = this.GetTextSizePercent(image, dataTextAnno, null),
					bold = (byte)(dataTextAnno.lFont.nWeight == CLogFont.FontWeight.FW_BOLD ? 1 : 0),
					italic = (byte)((dataTextAnno.lFont.nFlags & CLogFont.FontFlags.PDFFONT_ITALIC) == CLogFont.FontFlags.PDFFONT_ITALIC ? 1 : 0),
					underline = (byte)(dataTextAnno.underline ? 1 : 0),
					rotationAngle = dataTextAnno.rotDirection == ERotationDirection.Clockwise ? dataTextAnno.nRotAngleGrad : -dataTextAnno.nRotAngleGrad,
					xpos = (int)dataTextAnno.nHorPosition,
					ypos = (int)dataTextAnno.nVertPosition,
					xOffset = (double)dataTextAnno.horOffset,
					yOffset = (double)dataTextAnno.verOffset,
					offsetUnit = (int)dataTextAnno.offsetSizeUnit,
					keepSrcColorspace = (byte)(image.LoadInNativeColorspace ? 1 : 0),
				};

				return GPInterface.ProcessImage(image.Handle, GPInterface.TaskId.TID_ADD_WATERMARK, aw, out _);
			}
			catch (Exception ex)
			{
				LogException(ex, macro.srcFilepath);
			}
			return RC.PRNH_Err;
		}

		/// <summary>
		/// Works like the annotation path but also sends a background colour. The font family is
		/// replaced by the exact name FontEmbeddingWrapper finds for it, or kept as given when no
		/// name is found. An empty template again counts as success, with a warning.
		/// </summary>
		private RC Page_AddTextWatermark(GPImageWrapper image, PathGeneratorInfo pgi, CTextOnPageWatermark dataTextWmrk, MacrosWrapper macro)
		{
			try
			{
				if (dataTextWmrk.sTemplate.IsNullOrEmpty())
				{
					WarningLog("GPHelper.Text of watermark is empty");
					return RC.S_OK;
				}

				// Colours travel as ARGB packed into a uint, so alpha sits in the top byte of each
				// value.
				var fontColor = (Color)dataTextWmrk.fontColor;
				var backColor = (Color)dataTextWmrk.backColor;
				if (!FontEmbeddingWrapper.TryGetFontExactNameByFamilyName(dataTextWmrk.sFontName, true, true, out string fontFamily))
					fontFamily = dataTextWmrk.sFontName;

				GPInterface.Data_AddWatermark aw = new(Common.RenderWatermarkString(dataTextWmrk.sTemplate, pgi, this.m_logFilepath, macro), null)
				{
					textForeColor = (uint)fontColor.ToArgb(),
					textBackColor = (uint)backColor.ToArgb(),
					fontFamily = fontFamily,
					textSizePercent = this.GetTextSizePercent(image, null, dataTextWmrk),
					bold = (byte)(dataTextWmrk.lFont.nWeight == CLogFont.FontWeight.FW_BOLD ? 1 : 0),
					italic = (byte)((dataTextWmrk.lFont.nFlags & CLogFont.FontFlags.PDFFONT_ITALIC) == CLogFont.FontFlags.PDFFONT_ITALIC ? 1 : 0),
					underline = (byte)(dataTextWmrk.underline ? 1 : 0),
					rotationAngle = dataTextWmrk.rotDirection == ERotationDirection.Clockwise ? dataTextWmrk.nRotAngleGrad : -dataTextWmrk.nRotAngleGrad,
					xpos = (int)dataTextWmrk.nHorPosition,
					ypos = (int)dataTextWmrk.nVertPosition,
					xOffset = (double)dataTextWmrk.horOffset,
					yOffset = (double)dataTextWmrk.verOffset,
					offsetUnit = (int)dataTextWmrk.offsetSizeUnit,
					keepSrcColorspace = (byte)(image.LoadInNativeColorspace ? 1 : 0),
				};

				return GPInterface.ProcessImage(image.Handle, GPInterface.TaskId.TID_ADD_WATERMARK, aw, out _);
			}
			catch (Exception ex)
			{
				LogException(ex, macro.srcFilepath);
			}
			return RC.PRNH_Err;
		}
	
		/// <summary>
		/// Adds an image watermark from a file path or from embedded bytes. A PrepareWatermark
		/// delegate that returns false aborts with UndefinedAnnotationProperty; a missing delegate
		/// is skipped. Embedded data is used only when embedImage is set and the bytes are
		/// non-null. In that case the file path is null and the bytes are pinned so their address
		/// can be given to the library.
		/// </summary>
		private RC Page_AddImageWatermark(GPImageWrapper image, CImageFileOnPageWatermark dataImageWmrk, MacrosWrapper macro)
		{
			GCHandle? gchEmbeddedImageData = null;
			try
			{
				if(dataImageWmrk.PrepareWatermark?.Invoke(dataImageWmrk, macro) == false)
				{
					return RC.UndefinedAnnotationProperty;
				}

				//----------- Image
				bool memImageData = dataImageWmrk.embedImage && dataImageWmrk.embeddedImageData != null;

				string imageFilepath = memImageData ? null : dataImageWmrk.sImageFilePath;

				GPInterface.Data_AddWatermark aw = new(null, imageFilepath)
				{
					imageSizePercent = (double)dataImageWmrk.imageSizePercentOfPageSize,
					rotationAngle = dataImageWmrk.rotDirection == ERotationDirection.Clockwise ? dataImageWmrk.nRotAngleGrad : -dataImageWmrk.nRotAngleGrad,
					xpos = (int)dataImageWmrk.nHorPosition, // -1 - center
					ypos = (int)dataImageWmrk.nVertPosition, // -1 - center
					xOffset = (double)dataImageWmrk.horOffset,
					yOffset = (double)dataImageWmrk.verOffset,
					offsetUnit = (int)dataImageWmrk.offsetSizeUnit,
					setOpacity = (byte)(dataImageWmrk.setOpacity ? 1 : 0),
					opacity = dataImageWmrk.opacity,
					keepSrcColorspace = (byte)(image.LoadInNativeColorspace ? 1 : 0),
				};

				if (memImageData)
				{
					// In case to operate through 'memory', with no temporary file(s), single assinment is the most effective way
					gchEmbeddedImageData = GCHandle.Alloc(dataImageWmrk.embeddedImageData, GCHandleType.Pinned);
					aw.io.buffer = gchEmbeddedImageData.Value.AddrOfPinnedObject();
					aw.io.bufferSize = (nuint)dataImageWmrk.embeddedImageData.Length;
				}

				return GPInterface.ProcessImage(image.Handle, GPInterface.TaskId.TID_ADD_WATERMARK, aw, out _);
			}
			catch (Exception ex)
			{
				LogException(ex, macro.srcFilepath);
			}
			finally
			{
				if (gchEmbeddedImageData?.IsAllocated == true)
					gchEmbeddedImageData?.Free();
			}
			return RC.PRNH_Err;
		}

		/// <summary>
		/// Renders the barcode to a bitmap, using the page's pixel size and the requested
		/// percentage. It saves the bitmap as a 24-bit PNG with a unique name in the helper folder
		/// and adds that file as an image watermark. imageSizePercent is sent as -1, while the
		/// page-relative size goes to the encoder. The temporary file is deleted in finally whether
		/// or not the watermark step succeeded.
		/// </summary>
		private RC Page_AddBarcodeWatermark(GPImageWrapper image, CBarcodeOnPageWatermark dataBarcodeWmrk, MacrosWrapper macro, int nTotalPages, int nPage)
		{
			string tmpBarcodePicPath = null;
			try
			{
				// Carries the source path, the current page number and the total page count into
				// the encoder along with the macros.
				PathGeneratorInfo pathGenInfo = new PathGeneratorInfo(ExistingFileActions.CreateNewFile, macro.srcFilepath, "", nPage, null, nTotalPages, null, null);

				//--------------------------------
				//Render barcode pic
				RC rc = GetInfo(image, out GPInterface.Data_GetInfo iinfo);
				if (rc != RC.S_OK)
					return rc;

				int nPixelBarcodeWdth = IntPtr2Int(iinfo.width);
				int nPixelBarcodeHght = IntPtr2Int(iinfo.height);
				Bitmap barcodePic = null;

				rc = Barcoder.Encode(dataBarcodeWmrk.bcGenData, this.m_logFilepath, ref barcodePic, nPixelBarcodeWdth, nPixelBarcodeHght, dataBarcodeWmrk.imageSizePercentOfPageSize, macro, pathGenInfo, EUnitMeasure.pixels);
				if (rc != RC.S_OK)
					return rc;

				tmpBarcodePicPath = FileTools.CombinePath(m_helperFolder, "Barcode.png");
				tmpBarcodePicPath = FileTools.CreateUnicueFileName(ref tmpBarcodePicPath);
				using (barcodePic)
				{
					var ini = new IniFile();
					ini.SetInt("Image", "PictureFormat", (int)PictureFormat.PF_XNG, 0);
					ini.SetInt("Image", "PixelType", (int)PixelType.RGB24, 0);
					rc = GPInterface.SaveToFileViaGP(barcodePic, tmpBarcodePicPath, ini, null, null);
					if (rc != RC.S_OK)
						return rc;
				}
				//--------------------------------
				GPInterface.Data_AddWatermark aw = new(null, tmpBarcodePicPath)
				{
					imageSizePercent = -1,
					rotationAngle = dataBarcodeWmrk.rotDirection == ERotationDirection.Clockwise ? dataBarcodeWmrk.nRotAngleGrad : -dataBarcodeWmrk.nRotAngleGrad,
					xpos = (int)dataBarcodeWmrk.nHorPosition, // -1 - center
					ypos = (int)dataBarcodeWmrk.nVertPosition, // -1 - center
					xOffset = (double)dataBarcodeWmrk.horOffset,
					yOffset = (double)dataBarcodeWmrk.verOffset,
					offsetUnit = (int)dataBarcodeWmrk.offsetSizeUnit,
					keepSrcColorspace = (byte)(image.LoadInNativeColorspace ? 1 : 0),
				};
				return GPInterface.ProcessImage(image.Handle, GPInterface.TaskId.TID_ADD_WATERMARK, aw, out _);
			}
			catch (Exception ex)
			{
				LogException(ex);
			}
			finally
			{
				tmpBarcodePicPath.DeleteFile();
			}
			return RC.PRNH_Err;
		}

		private RC Page_InsertBlankPages(GPImageWrapper image, CInsertBlankPages dataInsertBlankPages, MacrosWrapper macro, int nTotalPages, int nPage)
		{
			return RC.NotSupportedFeatureOrType;
		}

		/// <summary>
		/// Applies the crop rectangle shared by margin cropping and canvas rectangles. Inches,
		/// centimetres and points are turned into pixels with each axis' resolution. Percent is
		/// turned into pixels with the image size, so 10% of a 2000 px width is 200 px. Both then
		/// fall through to the pixel case. Other units return
		/// WrongSettingsForPreparingOfPrintingDoc.
		/// </summary>
		private RC Page_CropSizeto(GPImageWrapper image, Tp_CropSizeto dataCrop)
		{
			try
			{
				RC rc = GetInfo(image, out GPInterface.Data_GetInfo iinfo);
				//---------------------------
				if (rc != RC.S_OK)
					return rc;
				int width = IntPtr2Int(iinfo.width);
				int height = IntPtr2Int(iinfo.height);
				//---------------------------
				decimal left = dataCrop.left, 
						top = dataCrop.top,
						right = dataCrop.right,
						bottom = dataCrop.bottom;
				switch (dataCrop.units)
				{
					case Measurement.Unit.inches:
					case Measurement.Unit.centimeters:
					case Measurement.Unit.points:
						left = Measurement.Convert((decimal)iinfo.xres, dataCrop.units, left, Measurement.Unit.pixels);
						top = Measurement.Convert((decimal)iinfo.yres, dataCrop.units, top, Measurement.Unit.pixels);
						right = Measurement.Convert((decimal)iinfo.xres, dataCrop.units, right, Measurement.Unit.pixels);
						bottom = Measurement.Convert((decimal)iinfo.yres, dataCrop.units, bottom, Measurement.Unit.pixels);
						goto case Measurement.Unit.pixels;
					case Measurement.Unit.percents:
						left = left * width / 100;
						top = top * height / 100;
						right = right * width / 100;
						bottom = bottom * height / 100;
						goto case Measurement.Unit.pixels;
					case Measurement.Unit.pixels:
					{
						if (dataCrop.marginsMode)
						{
							if (left + right >= width || top + bottom >= height)
							{
								ErrorLog($"Invalid margins value: {left},{top},{right},{bottom} px. Image size is: {width} x {height} px");
								return RC.WrongCroppingSize;
							}
						}
						// In margins mode, left plus right must stay below the width and top plus
						// bottom below the height; margins of 100 and 100 on a 200 px wide image
						// fail with WrongCroppingSize. x1y1mode is 0 in margins mode and 2
						// otherwise. The casts through long truncate fractions, so 10.9 px becomes
						// 10.
						GPInterface.Data_CropSizeTo cst = new GPInterface.Data_CropSizeTo()
						{
							x1y1mode = dataCrop.marginsMode ? 0 : 2,
							x0 = (IntPtr)(long)left,
							y0 = (IntPtr)(long)top,
							x1 = (IntPtr)(long)right,
							y1 = (IntPtr)(long)bottom,
							backgroundColor = dataCrop.backgroundColor
						};
						rc = GPInterface.ProcessImage(image.Handle, GPInterface.TaskId.TID_CROP_SIZETO, cst, out _);
					}break;
					default:
						rc = RC.WrongSettingsForPreparingOfPrintingDoc;
						break;
				}
				return rc;
            }
            catch (Exception ex)
            {
                LogException(ex);
            }
			return RC.PRNH_Err;
		}

		/// <summary>
		/// Passes the background colour and tolerance on to the library unchanged, apart from
		/// converting the tolerance to double.
		/// </summary>
		private RC Page_AutoCrop(GPImageWrapper image, CPageAutoCrop dataCrop)
		{
			try
			{
				GPInterface.Data_AutoCrop ac = new GPInterface.Data_AutoCrop()
				{
					backgroundColor = dataCrop.backgroundColor,
					tolerance = (double)dataCrop.tolerance
				};
				return GPInterface.ProcessImage(image.Handle, GPInterface.TaskId.TID_AUTO_CROP, ac, out _);
			}
			catch (Exception ex)
			{
				LogException(ex);
			}
			return RC.PRNH_Err;
		}

		private RC Page_Mirror(GPImageWrapper image, CPageMirror dataMirror)
        {
			try
			{
				GPInterface.Data_Mirror m = new GPInterface.Data_Mirror()
				{
					flip = dataMirror.flip
				};
				return GPInterface.ProcessImage(image.Handle, GPInterface.TaskId.TID_MIRROR, m, out _);
			}
			catch (Exception ex)
			{
				LogException(ex);
			}
			return RC.PRNH_Err;
		}

		//---------------------------------------------------------------------
		private RC Page_Grayscale(GPImageWrapper image, CPageGrayscale dataImageWmrk)
        {
			try
			{
				GPInterface.Data_Grayscale g = new GPInterface.Data_Grayscale();
				return GPInterface.ProcessImage(image.Handle, GPInterface.TaskId.TID_GRAYSCALE, g, out _);
			}
			catch (Exception ex)
			{
				LogException(ex);
			}
			return RC.PRNH_Err;
		}

		private RC Page_Sharpen(GPImageWrapper image, CPageSharpen dataSharpen)
		{
			try
			{
				GPInterface.Data_Sharpen s = new GPInterface.Data_Sharpen()
				{
					radius = dataSharpen.radius,
					amount = dataSharpen.amount,
					threshold = dataSharpen.threshold
				};
				return GPInterface.ProcessImage(image.Handle, GPInterface.TaskId.TID_SHARPEN, s, out _);
			}
			catch (Exception ex)
			{
				LogException(ex);
			}
			return RC.PRNH_Err;
		}

		private RC Page_Levels(GPImageWrapper image, CPageLevels dataLevels)
		{
			try
			{
				GPInterface.Data_Levels l = new GPInterface.Data_Levels();
				return GPInterface.ProcessImage(image.Handle, GPInterface.TaskId.TID_LEVELS, l, out _);
			}
			catch (Exception ex)
			{
				LogException(ex);
			}
			return RC.PRNH_Err;
		}

		/// <summary>
		/// autoContrast becomes 0 or 1. The percent is rounded with Math.Round's default
		/// half-to-even rule, so 12.5 becomes 12 and 13.5 becomes 14.
		/// </summary>
		private RC Page_Contrast(GPImageWrapper image, CPageContrast dataContrast)
		{
			try
			{
				GPInterface.Data_Contrast c = new GPInterface.Data_Contrast()
				{
					autoContrast = Bool2Byte(dataContrast.autoContrast),
					percent = (int)Math.Round(dataContrast.percent)
				};
				return GPInterface.ProcessImage(image.Handle, GPInterface.TaskId.TID_CONTRAST, c, out _);
			}
			catch (Exception ex)
			{
				LogException(ex);
			}
			return RC.PRNH_Err;
		}

		/// <summary>
		/// The gamma percent is rounded half-to-even like the contrast value before it is sent.
		/// </summary>
		private RC Page_Gamma(GPImageWrapper image, CPageGamma dataGamma)
		{
			try
			{
				GPInterface.Data_Gamma g = new GPInterface.Data_Gamma()
				{
					percent = (int)Math.Round(dataGamma.percent)
				};
				return GPInterface.ProcessImage(image.Handle, GPInterface.TaskId.TID_GAMMA, g, out _);
			}
			catch (Exception ex)
			{
				LogException(ex);
			}
			return RC.PRNH_Err;
		}

		/// <summary>
		/// The brightness percent is rounded half-to-even like the contrast value before it is
		/// sent.
		/// </summary>
		private RC Page_Brightness(GPImageWrapper image, CPageBrightness dataBrightness)
		{
			try
			{
				GPInterface.Data_Brightness b = new GPInterface.Data_Brightness()
				{
					percent = (int)Math.Round(dataBrightness.percent)
				};
				return GPInterface.ProcessImage(image.Handle, GPInterface.TaskId.TID_BRIGHTNESS, b, out _);
			}
			catch (Exception ex)
			{
				LogException(ex);
			}
			return RC.PRNH_Err;
		}

		private RC Page_SmoothingNoise(GPImageWrapper image, CPageSmoothingNoise dataSmoothingNoise)
		{
			try
			{
				GPInterface.Data_SmoothingNoise s = new GPInterface.Data_SmoothingNoise()
				{
					@type = 0
				};
				return GPInterface.ProcessImage(image.Handle, GPInterface.TaskId.TID_SMOOTH_NOISE, s, out _);
			}
			catch (Exception ex)
			{
				LogException(ex);
			}
			return RC.PRNH_Err;
		}

		private RC Page_BinaryThreshold(GPImageWrapper image, CPageBinaryThreshold dataBinaryThreshold)
		{
			try
			{
				GPInterface.Data_BinaryThreshold b = new GPInterface.Data_BinaryThreshold()
				{
					threshold = dataBinaryThreshold.threshold
				};
				return GPInterface.ProcessImage(image.Handle, GPInterface.TaskId.TID_BINARY_THRESHOLD, b, out _);
			}
			catch (Exception ex)
			{
				LogException(ex);
			}
			return RC.PRNH_Err;
		}

		/// <summary>
		/// Rotates by 90° when bClockwiseRotation is set, or 270° otherwise, but only when the page
		/// does not already have the target orientation. Orientations other than Portrait and
		/// Landscape are a no-op. Portrait is kept only when width &lt; height and landscape only
		/// when height &lt; width, so a square page is always rotated.
		/// </summary>
		private RC Page_AutoRotate(GPImageWrapper image, CPageAutoRotate dataRotate)
        {
			try
			{
				RC rc;

				if (dataRotate.nOrientation != EPageOrientation.Portrait &&
					dataRotate.nOrientation != EPageOrientation.Landscape)
					return RC.S_OK;

				rc = GetInfo(image, out GPInterface.Data_GetInfo iinfo);
				if (rc != RC.S_OK)
					return rc;

				int width = IntPtr2Int(iinfo.width);
				int height = IntPtr2Int(iinfo.height);

				if (dataRotate.nOrientation == EPageOrientation.Portrait)
				{
					if (width < height)
						return RC.S_OK;
				}
				else
				{
					if (height < width)
						return RC.S_OK;
				}

				GPInterface.Data_Rotate r = new GPInterface.Data_Rotate()
				{
					angle = dataRotate.bClockwiseRotation ? 90 : 270
				};
				rc = GPInterface.ProcessImage(image.Handle, GPInterface.TaskId.TID_ROTATE, r, out _);
				return rc;
			}
			catch (Exception ex)
			{
				LogException(ex);
			}
			return RC.PRNH_Err;
		}

		/// <summary>
		/// Sends a clockwise angle. A counterclockwise request becomes 360 − angle, so 90°
		/// counterclockwise is sent as 270.
		/// </summary>
		private RC Page_Rotate(GPImageWrapper image, CPageRotate dataRotate)
		{
			try
			{
				GPInterface.Data_Rotate r = new GPInterface.Data_Rotate()
				{
					angle = (double)(dataRotate.bClockwiseRotation ? dataRotate.angle : 360M - dataRotate.angle),
					interpolate = Bool2Byte(dataRotate.interpolate),
					backgroundColor = dataRotate.backgroundColor
				};
				return GPInterface.ProcessImage(image.Handle, GPInterface.TaskId.TID_ROTATE, r, out _);
			}
			catch (Exception ex)
			{
				LogException(ex);
			}
			return RC.PRNH_Err;
		}

        /// <summary>
        /// tpobj must be a Tp_Scale. Any other type throws on the cast, which is logged, and the
        /// method returns PRNH_Err.
        /// </summary>
        private RC Page_Resize(GPImageWrapper image, CPageResize dataResize)
		{
			try
			{
				Tp_Scale tp = (Tp_Scale)dataResize.tpobj;
				return GPInterface.ResizeImage(image.Handle, ref tp);
			}
			catch (Exception ex)
			{
				LogException(ex);
			}
			return RC.PRNH_Err;
		}
		
		/// <summary>
		/// Coordinates and sizes are rounded away from zero (2.5 → 3, −2.5 → −3). Colours are
		/// widened from 32-bit to 64-bit RGBA. unitInPercents is 1 only for percent units, and
		/// values in other units are sent as they are.
		/// </summary>
		private RC Page_Painter(GPImageWrapper image, CPagePainter dataPainter)
		{
			try
			{
				GPInterface.Data_Painter p = new GPInterface.Data_Painter()
				{
					cmd = (GPInterface.PainterCommand)dataPainter.cmd,
					penWidth = (double)dataPainter.penWidth,
					x = (int)Math.Round(dataPainter.x, MidpointRounding.AwayFromZero),
					y = (int)Math.Round(dataPainter.y, MidpointRounding.AwayFromZero),
					width = (int)Math.Round(dataPainter.width, MidpointRounding.AwayFromZero),
					height = (int)Math.Round(dataPainter.height, MidpointRounding.AwayFromZero),
					roundRadius = (double)dataPainter.roundRadius,
					brushColor = Utils.Gfx.Rgb.RGBA32_2_RGBA64(dataPainter.brushColor),
					penColor = Utils.Gfx.Rgb.RGBA32_2_RGBA64(dataPainter.penColor),
					unitInPercents = Bool2Byte(dataPainter.units == ITaskProc.EUnitMeasure.percents)
					//gradient is not implemeted
				};
				return GPInterface.ProcessImage(image.Handle, GPInterface.TaskId.TID_PAINTER, p, out _);
			}
			catch (Exception ex)
			{
				LogException(ex);
			}
			return RC.PRNH_Err;
		}

		/// <summary>
		/// Sends a request only when tpobj is a Tp_ReplaceColor. A null or different object falls
		/// through to PRNH_Err without logging.
		/// </summary>
		private RC Page_ReplaceColor(GPImageWrapper image, CPageReplaceColor dataReplaceColor)
		{
			try
			{
				Tp_ReplaceColor tp = dataReplaceColor.tpobj as Tp_ReplaceColor;
				if (tp != null)
				{
					GPInterface.Data_ReplaceColor rc = new GPInterface.Data_ReplaceColor()
					{
						srccolor = tp.srcColor,
						tolerance = (double)tp.tolerance,
						asTransparent = Bool2Byte(tp.asTransparent),
						targetcolor = tp.targetColor,
						exactReplace = Bool2Byte(tp.exactReplace)
					};
					return GPInterface.ProcessImage(image.Handle, GPInterface.TaskId.TID_REPLACE_COLOR, rc, out _);
				}
			}
			catch (Exception ex)
			{
				LogException(ex);
			}
			return RC.PRNH_Err;
		}
		//---------------------------------------------------------------------
		private bool IsSaveFrmMultipage(object saveSettings)
		{
			// Only the exact GIF and TIFF settings types count as multipage. PNG, JPEG, BMP and
			// any other type, including subclasses, return false.
			Type saveSettingsType = saveSettings.GetType();
			if (saveSettingsType == typeof(ITaskProc.CGIFSaveSettings) || 
				saveSettingsType == typeof(ITaskProc.CTIFFSaveSettings))
				return true;
			else if (saveSettingsType == typeof(ITaskProc.CPNGSaveSettings) || 
				saveSettingsType == typeof(ITaskProc.CJPEGSaveSettings))
				return false;

			return false;
		}

		/// <summary>
		/// Maps 0–100 linearly onto 0–9 with half-to-even rounding: 100 → 9, 75 → 6.75 → 7, 50 →
		/// 4.5 → 4.
		/// </summary>
		private int PercentTo0_9(int percent)
        {
			//  [0; 100] -> [0; 9]
			return (int)Math.Round((percent * 9.0) / 100.0);
		}

        /// <summary>
        /// Saves the selected pages of the loaded image in the requested raster format and records
        /// each written file in saOutFilesList. It counts pages and builds the output path. It
        /// fills one Data_SaveToFile request with format details and metadata in unmanaged memory.
        /// Then, for each selected page, it seeks to it, runs the matching edit operations and
        /// saves that single page. Every unmanaged block goes into releaseList and is freed in
        /// finally on all paths.
        /// </summary>
        private RC ConvertFileInternal(GPImageWrapper image, Convert_DataExchange dataExchange)
		{
			ITaskProc.CRasterSaveSettings ss = dataExchange.SaveSettings as ITaskProc.CRasterSaveSettings;
			string extension = Common.GetFileExt(ss);
			if(extension == null)
				return RC.TC_FileIsNotSupported;
			
			// A false result from the start callback returns UserCancel before any page is read or
			// any file is touched.
			if(!CHelperCallbackBase.StartGrainCallback(m_Callback, m_cbData, -1))
				return RC.UserCancel;

			List<IntPtr> releaseList = new List<IntPtr>(); //Release temporary structures befor returning from function

			RC rc = RC.PDFH_Fail;
			try
			{
				//---------------------------------------------------------------------
				GetInfo_DataExchange gde = new GetInfo_DataExchange(null);
				// gde is a local request used only to receive the page count that the path and
				// loop logic need.
				rc = this.CalculateTotalPagesQuantityInternal(image, gde);
				if (rc != RC.S_OK)
					return rc;

				//---------------------------------------------------------------------
				PathGeneratorInfo pgi = new PathGeneratorInfo(ss.nOverwriteExistingFile, dataExchange.sFile, extension, 0, ss.sOutFolder, 0, "", "");

				bool bSupportsMultipage = IsSaveFrmMultipage(ss);
				// Formats without multipage support always produce one file per page; GIF and TIFF
				// split only in Split mode. So a 3-page source saved as TIFF in Append mode goes
				// to one file, while the same pages saved as PNG give three.
				bool bMultipleOutputFiles = !bSupportsMultipage || ss.nMultipageMode == ITaskProc.EMultipageMode.Split;
				// Page numbering in the path info is enabled only when a multipage source is
				// split. Otherwise pgi keeps the page number and count of 0 it was built with.
				if(gde.nPages > 1 && bMultipleOutputFiles)
				{
					pgi.m_nSrcPageNumber = 1;
					pgi.m_nSrcPagesQty = gde.nPages;
				}

				// In Append mode the path info uses Overwrite whatever the user chose. The user's
				// own setting then decides whether an existing output is deleted before the first
				// page is saved.
				if(bSupportsMultipage && ss.nMultipageMode == ITaskProc.EMultipageMode.Append)
					pgi.m_nOverwriteExistingFile = ITaskProc.ExistingFileActions.Overwrite;
				
				string dstFilepath = null;
				// A false result records the path with length 0, and the method returns S_OK
				// without saving anything.
				if(!Common.GenerateFilePath(pgi, this.m_logFilepath, dataExchange.mw, ref dstFilepath, Common.m_nMaxFilePathLen))
				{
					dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(dstFilepath, 0, DateTime.MinValue, dataExchange.mw.Clone()));
					return RC.S_OK;
				}
				//-------remove output file if multipage file is supported and mode is overwite (Append mode)----
				if (bSupportsMultipage && ss.nMultipageMode == ITaskProc.EMultipageMode.Append && ss.nOverwriteExistingFile == ITaskProc.ExistingFileActions.Overwrite)
					dstFilepath.DeleteFile();


				//---------------------------------------------------------------------
				GPInterface.Data_SaveToFile stf = new GPInterface.Data_SaveToFile(dstFilepath);
				//---------------------------------------------------------------------
				Type saveSettingsType = ss.GetType();
				if (saveSettingsType == typeof(ITaskProc.CGIFSaveSettings))
				{
					ITaskProc.CGIFSaveSettings gifss = (ITaskProc.CGIFSaveSettings)ss;
					stf.pixelType = (uint)gifss.gs.PixelType;
					stf.pictureFormat = (ulong)PictureFormat.PF_GIF;

					GPInterface.GIF_Details gifdetails = new GPInterface.GIF_Details(gifss.gs.Colors)
					{
						interlace = Bool2Byte(gifss.gs.Interlace),
						createGlobalPalette = Bool2Byte(gifss.gs.CreateGlobalPalette),
						nearbyFramesInterpolation = Bool2Byte(gifss.gs.NearbyFramesInterpolation)
					};
					stf.formatDetails = Marshal.AllocHGlobal(Marshal.SizeOf(gifdetails));
					Marshal.StructureToPtr(gifdetails, stf.formatDetails, false);
				}
				else if (saveSettingsType == typeof(ITaskProc.CBMPSaveSettings))
				{
					ITaskProc.CBMPSaveSettings bmpss = (ITaskProc.CBMPSaveSettings)ss;
					stf.pixelType = (uint)bmpss.bs.PixelType;
					stf.pictureFormat = (ulong)PictureFormat.PF_BMP;

					// A value of -1 leaves that axis' resolution unset in the request; any other
					// value is sent as the output resolution.
					if (bmpss.bs.HorResolution != -1)
						stf.xres = (float)bmpss.bs.HorResolution;
					if (bmpss.bs.VerResolution != -1)
						stf.yres = (float)bmpss.bs.VerResolution;
				}
				else if (saveSettingsType == typeof(ITaskProc.CPNGSaveSettings))
				{
					ITaskProc.CPNGSaveSettings pngss = (ITaskProc.CPNGSaveSettings)ss;
					stf.pixelType = (uint)pngss.ps.PixelType;
					stf.pictureFormat = (ulong)PictureFormat.PF_XNG;

					if (pngss.ps.HorResolution != -1)
						stf.xres = (float)pngss.ps.HorResolution;
					if (pngss.ps.VerResolution != -1)
						stf.yres = (float)pngss.ps.VerResolution;

					// A set level is scaled through PercentTo0_9, so 80% becomes 7.
					GPInterface.XNG_Details details = new GPInterface.XNG_Details(pngss.ps.FlateCompressionLevel is int pfl ? PercentTo0_9(pfl) : -1); // null: the library's default level
					stf.formatDetails = Marshal.AllocHGlobal(Marshal.SizeOf(details));
					Marshal.StructureToPtr(details, stf.formatDetails, false);
				}
				else if (saveSettingsType == typeof(ITaskProc.CJPEGSaveSettings))
				{
					ITaskProc.CJPEGSaveSettings jpegss = (ITaskProc.CJPEGSaveSettings)ss;
					stf.pixelType = (uint)jpegss.js.PixelType;
					stf.pictureFormat = (ulong)PictureFormat.PF_JPEG;

					if (jpegss.js.HorResolution != -1)
						stf.xres = (float)jpegss.js.HorResolution;
					if (jpegss.js.VerResolution != -1)
						stf.yres = (float)jpegss.js.VerResolution;

					GPInterface.JPEG_Details details = new GPInterface.JPEG_Details((int)jpegss.js.Mode)
					{
						quality = jpegss.js.Quality,
						sampling = (int)jpegss.js.Sampling,
						opthuff = Bool2Byte(jpegss.js.Opthuff),
						interleaved = Bool2Byte(jpegss.js.Interleaved)
					};
					// A missing CreateThumbnail value counts as false.
					stf.createThumbnail = Bool2Byte(jpegss.js.CreateThumbnail.GetValueOrDefault());
					stf.formatDetails = Marshal.AllocHGlobal(Marshal.SizeOf(details));
					Marshal.StructureToPtr(details, stf.formatDetails, false);
				}
				else if (saveSettingsType == typeof(ITaskProc.CTIFFSaveSettings))
				{
					ITaskProc.CTIFFSaveSettings tiffss = (ITaskProc.CTIFFSaveSettings)ss;
					stf.pixelType = (uint)tiffss.ts.PixelType;
					stf.pictureFormat = (ulong)PictureFormat.PF_TIFF;
					stf.dither = Bool2Byte(tiffss.ts.Dithering.GetValueOrDefault());
					// Resolution is overridden only when both axes are positive; if either is not,
					// neither axis is set.
					if (tiffss.ts.HorResolution > 0 && tiffss.ts.VerResolution > 0)
					{
						stf.xres = (float)tiffss.ts.HorResolution;
						stf.yres = (float)tiffss.ts.VerResolution;
					}
					GPInterface.TIFF_Details details = new GPInterface.TIFF_Details((int)tiffss.ts.Compression)
					{
						flateCompressionLevel = tiffss.ts.FlateCompressionLevel is int tfl ? PercentTo0_9(tfl) : -1,
						jpegQuality = tiffss.ts.JpegQuality,
						jpegSampling = (int)tiffss.ts.JpegSampling,
						fillOrder = (int)tiffss.ts.FillOrder,
						phMono = (int)tiffss.ts.PhotometricMono,
						t4Options = tiffss.ts.T4Options,
						isBigTIFF = Bool2Byte(tiffss.ts.IsBigTIFF),
						littleendian = Bool2Byte(tiffss.ts.Littleendian),
						tiled = Bool2Byte(tiffss.ts.Tiled),
						multiStrip = Bool2Byte(tiffss.ts.MultiStrip),
						use_LZW_Flate_Predictor = Bool2Byte(tiffss.ts.LZW_Flate_Predictor),
						toCMYK = 0
					};
					// Append mode sets appendToFile from the start, so even the first saved page
					// is added to an existing TIFF.
					if(tiffss.nMultipageMode == ITaskProc.EMultipageMode.Append)
						stf.appendToFile = 1;
					// An insertTo of -1 becomes ulong.MaxValue through the cast, which the save
					// loop treats as no insert position. Any other index is increased by one after
					// each saved page, so inserted pages keep their order.
					stf.insertAtPos = (ulong)(tiffss.insertTo == -1 ? -1 : tiffss.insertTo);
					//---------------------
					stf.formatDetails = Marshal.AllocHGlobal(Marshal.SizeOf(details));
					Marshal.StructureToPtr(details, stf.formatDetails, false);
				}
				else
					return RC.FileFormatNotSupported;

				// Exactly one format branch runs and BMP allocates no details block, so only a
				// non-zero pointer is queued for release.
				if (stf.formatDetails != IntPtr.Zero)
					releaseList.Add(stf.formatDetails);

				// Each metadata kind is copied into its own unmanaged block, and items with null
				// or empty data are skipped. A later item of the same kind replaces the earlier
				// pointer in the request, while both blocks stay queued for release.
				if(ss.metadataList != null)
                {
					foreach(var item in ss.metadataList)
                    {
						if (item.binaryData?.Length > 0)
						{
							Type metadataItemType = item.GetType();
							if (metadataItemType == typeof(ITaskProc.FileMetadataExif))
							{
								stf.meta.exifSize = item.binaryData.Length;
								stf.meta.exif = Marshal.AllocHGlobal(item.binaryData.Length);
								Marshal.Copy(item.binaryData, 0, stf.meta.exif, item.binaryData.Length);
								releaseList.Add(stf.meta.exif);
							}
							else if (metadataItemType == typeof(ITaskProc.FileMetadataIptc))
							{
								stf.meta.iptcSize = item.binaryData.Length;
								stf.meta.iptc = Marshal.AllocHGlobal(item.binaryData.Length); ;
								Marshal.Copy(item.binaryData, 0, stf.meta.iptc, item.binaryData.Length);
								releaseList.Add(stf.meta.iptc);
							}
							else if (metadataItemType == typeof(ITaskProc.FileMetadataIcc))
							{
								stf.meta.iccSize = item.binaryData.Length;
								stf.meta.icc = Marshal.AllocHGlobal(item.binaryData.Length);
								Marshal.Copy(item.binaryData, 0, stf.meta.icc, item.binaryData.Length);
								releaseList.Add(stf.meta.icc);
							}
							else if (metadataItemType == typeof(ITaskProc.FileMetadataXmp))
							{
								stf.meta.xmpSize = item.binaryData.Length;
								stf.meta.xmp = Marshal.AllocHGlobal(item.binaryData.Length);
								Marshal.Copy(item.binaryData, 0, stf.meta.xmp, item.binaryData.Length);
								releaseList.Add(stf.meta.xmp);
							}
						}
					}
                }

				//---------------------------
				GPInterface.Data_SeekToPage sd = new GPInterface.Data_SeekToPage();

				// Reverse order and range selection come from the save settings, and
				// SkipRepeatedPages from the loading settings. A null list is reported as
				// S_PageListIsIncorrect.
				List<int> pagesList = Common.GetPagesListFromRanges(gde.nPages, ss.sPageRange, ss.bReverseOrder, ss.nPageRangeSelection, 1, (bool)this.loadingSettings.GetValue("SkipRepeatedPages"), false, EBookletBinding.Left, Duplex.Simplex, 0);
				if (pagesList == null)
					return RC.S_PageListIsIncorrect;

				bool bFirstPage = true;
				foreach (int pageNumber in pagesList)
				{
					// Each page from the list is checked again against sPageRange, and pages
					// outside it are passed over without seeking or saving.
					if (Common.IsPageInRange(pageNumber, ss.sPageRange, gde.nPages, 1))
					{
						pgi.m_nSrcPageNumber = pageNumber;

						// Every listed page is sought, since the list need not start at page 1.
						// The re-pathing for split output happens only here.
						//---------------
						sd.pageIndex = pageNumber - 1;
						// A failed seek ends the conversion with its code; files saved earlier
						// stay recorded in saOutFilesList.
						rc = GPInterface.ProcessImage(image.Handle, GPInterface.TaskId.TID_WORK_PAGE, sd, out _);
						if (rc != RC.S_OK)
							return rc;

						// Sets the output for every page after the first processed one, and for a
						// first page other than page 1. When splitting, the path is regenerated
						// with the current m_nSrcPageNumber and appending is switched off. When
						// writing one file, pages after the first are appended. A first page above
						// 1 in one-file mode keeps the initial path and append flag.
						if (!bFirstPage || pageNumber > 1)
						{
							//---------------
							if (bMultipleOutputFiles)
							{
								// A false result records the page's path with length 0 and moves
								// to the next page, neither editing nor saving the current one.
								if(!Common.GenerateFilePath(pgi, this.m_logFilepath, dataExchange.mw, ref dstFilepath, Common.m_nMaxFilePathLen))
								{
									dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(dstFilepath, 0, DateTime.MinValue, dataExchange.mw.Clone()));
									continue;
								}
								stf.io.filepath = dstFilepath;
								stf.appendToFile = 0;
							}
							else if (!bFirstPage)
							{
								stf.appendToFile = 1;
							}
						}
						bFirstPage = false;

						// Edit operations run in list order, each only when the page lies in the
						// operation's own range. Each one acts on the same image handle, so later
						// operations work on earlier results. The first failing operation ends the
						// conversion with its code.
						foreach(var item in dataExchange.EditOperationsList)
                        {
							if (Common.IsPageInRange(pageNumber, item.sPageRange, gde.nPages, 1))
                            {
								// Types are matched exactly, so a subclass of an operation type
								// reaches UndefinedAnnotationType. Crop margins and canvas
								// rectangles both go to Page_CropSizeto with the Tp_CropSizeto
								// taken from tpobj.
								Type itemType = item.GetType();
								if (itemType == typeof(ITaskProc.CPageAutoRotate))
									rc = Page_AutoRotate(image, (ITaskProc.CPageAutoRotate)item);
								else if (itemType == typeof(ITaskProc.CPageRotate))
									rc = Page_Rotate(image, (ITaskProc.CPageRotate)item);
								else if (itemType == typeof(ITaskProc.CPageResize))
									rc = Page_Resize(image, (ITaskProc.CPageResize)item);
								else if (itemType == typeof(ITaskProc.CPageCropMargins))
									rc = Page_CropSizeto(image, (Tp_CropSizeto)item.tpobj);
								else if (itemType == typeof(ITaskProc.CPageCanvasRectangle))
									rc = Page_CropSizeto(image, (Tp_CropSizeto)item.tpobj);
								else if (itemType == typeof(ITaskProc.CPageAutoCrop))
									rc = Page_AutoCrop(image, (ITaskProc.CPageAutoCrop)item);
								else if (itemType == typeof(ITaskProc.CPageMirror))
									rc = Page_Mirror(image, (ITaskProc.CPageMirror)item);
								else if (itemType == typeof(ITaskProc.CPageGrayscale))
									rc = Page_Grayscale(image, (ITaskProc.CPageGrayscale)item);
								else if (itemType == typeof(ITaskProc.CPageSharpen))
									rc = Page_Sharpen(image, (ITaskProc.CPageSharpen)item);
								else if (itemType == typeof(ITaskProc.CPageLevels))
									rc = Page_Levels(image, (ITaskProc.CPageLevels)item);
								else if (itemType == typeof(ITaskProc.CPageContrast))
									rc = Page_Contrast(image, (ITaskProc.CPageContrast)item);
								else if (itemType == typeof(ITaskProc.CPageGamma))
									rc = Page_Gamma(image, (ITaskProc.CPageGamma)item);
								else if (itemType == typeof(ITaskProc.CPageBrightness))
									rc = Page_Brightness(image, (ITaskProc.CPageBrightness)item);
								else if (itemType == typeof(ITaskProc.CPageSmoothingNoise))
									rc = Page_SmoothingNoise(image, (ITaskProc.CPageSmoothingNoise)item);
								else if (itemType == typeof(ITaskProc.CPageBinaryThreshold))
									rc = Page_BinaryThreshold(image, (ITaskProc.CPageBinaryThreshold)item);
								else if (itemType == typeof(ITaskProc.CPagePainter))
									rc = Page_Painter(image, (ITaskProc.CPagePainter)item);
								else if (itemType == typeof(ITaskProc.CPageReplaceColor))
									rc = Page_ReplaceColor(image, (ITaskProc.CPageReplaceColor)item);
								else if (itemType == typeof(ITaskProc.CTextOnPageAnnotation))
									rc = Page_AddTextAnnotation(image, pgi, (ITaskProc.CTextOnPageAnnotation)item, CreateMacrosWrapper(dataExchange, dstFilepath, gde.nPages, pageNumber));
								else if (itemType == typeof(ITaskProc.CTextOnPageWatermark))
									rc = Page_AddTextWatermark(image, pgi, (ITaskProc.CTextOnPageWatermark)item, CreateMacrosWrapper(dataExchange, dstFilepath, gde.nPages, pageNumber));
								else if (itemType == typeof(ITaskProc.CImageFileOnPageWatermark))
									rc = Page_AddImageWatermark(image, (ITaskProc.CImageFileOnPageWatermark)item, CreateMacrosWrapper(dataExchange, dstFilepath, gde.nPages, pageNumber));
								else if (itemType == typeof(ITaskProc.CBarcodeOnPageWatermark))
									rc = Page_AddBarcodeWatermark(image, (ITaskProc.CBarcodeOnPageWatermark)item, CreateMacrosWrapper(dataExchange, dstFilepath, gde.nPages, pageNumber), gde.nPages, pageNumber);
								else if (itemType == typeof(ITaskProc.CInsertBlankPages))
									rc = Page_InsertBlankPages(image, (ITaskProc.CInsertBlankPages)item, CreateMacrosWrapper(dataExchange, dstFilepath, gde.nPages, pageNumber), gde.nPages, pageNumber);
								else
									rc = RC.UndefinedAnnotationType;
								
								if (rc != RC.S_OK)
									return rc;
							}
						}

						//-------------------------
						stf.firstPage = (ulong)(pageNumber - 1);
						// Each save request writes exactly one page, the one just sought and
						// edited, indexed from 0.
						stf.pagesNumber = 1;
						rc = GPInterface.ProcessImage(image.Handle, GPInterface.TaskId.TID_SAVE_PAGE_TO_FILE, stf, out _);
						// an inserted page's next page goes after it
						if (stf.insertAtPos != ulong.MaxValue)
							stf.insertAtPos++;
						if(rc == RC.S_OK)
                        {
							//---------whether file name was stored after previous operation
							// (example: multipage mode 'Append' is used that causes storing file name after first processed page and second and rest pages are stored to that same file.)
							if (dataExchange.saOutFilesList.Count == 0 || dataExchange.saOutFilesList.Last().m_sFileName != dstFilepath) 
								dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(dstFilepath, FileTools.GetFileLength(dstFilepath), DateTime.MinValue, dataExchange.mw.Clone()));
						}
						else
							return rc;
					}
				}//end foreach

                //---------------------------
                if (rc == RC.S_OK)
				{
					// After success, a macro page count still at 1 is raised to the real count for
					// multi-page sources.
					if (gde.nPages > 1 && dataExchange.mw.srcFilePages == 1)
						dataExchange.mw.srcFilePages = gde.nPages;
				}
				return rc;
			}
			catch (Exception ex)
			{
				this.LogException(ex, dataExchange.sFile);
			}
			finally
            {
				foreach(IntPtr ip in releaseList)
					Marshal.FreeHGlobal(ip);
			}
			return RC.PRNH_Err;
		}

		/// <summary>
		/// nPages is reset to 0 first, so a failed query leaves 0 rather than a count from an
		/// earlier call.
		/// </summary>
		private RC CalculateTotalPagesQuantityInternal(GPImageWrapper image, GetInfo_DataExchange dataExchange)
		{
			//---------------------------------------------------------------------
			dataExchange.nPages = 0;
			//---------------------------------------------------------------------
			RC rc = GetInfo(image, out GPInterface.Data_GetInfo iinfo);
			if (rc == RC.S_OK)
				dataExchange.nPages = (int)iinfo.pages;
			return rc;
		}

		/// <summary>
		/// Keeps the fields the caller set in iinfo, such as meta.expandBinaryToReadable from
		/// GetFileMetadataInternal, and forces pageIdx to -1. On success the returned structure
		/// replaces iinfo, and a resolution of zero or less on either axis becomes 96. An exception
		/// is logged and leaves the code at PDFH_Fail.
		/// </summary>
		private RC GetInfo(GPImageWrapper image, ref GPInterface.Data_GetInfo iinfo)
		{
			RC rc = RC.PDFH_Fail;
			try
			{
				iinfo.pageIdx = (IntPtr)(-1);
				rc = GPInterface.ProcessImage(image.Handle, GPInterface.TaskId.TID_GET_INFO, iinfo, out object iinfoObj);
				if(rc == RC.S_OK)
                {
					iinfo = (GPInterface.Data_GetInfo)iinfoObj;
					if (iinfo.xres <= 0)
						iinfo.xres = 96;
					if (iinfo.yres <= 0)
						iinfo.yres = 96;
				}
			}
			catch (Exception exc)
			{
                LogException(exc);
			}
			return rc;
		}

		/// <summary>
		/// Queries the page at pgIdx, or makes a request with pageIdx -1 when none is given. iinfo
		/// is always assigned, but after a failed query it holds only the requested page index. A
		/// non-positive resolution is replaced with 96 as in the ref variant.
		/// </summary>
		private RC GetInfo(GPImageWrapper image, out GPInterface.Data_GetInfo iinfo, int pgIdx = -1)
		{
			RC rc = RC.PDFH_Fail;
			iinfo = new GPInterface.Data_GetInfo()
			{
				pageIdx = (IntPtr)pgIdx
			};
			try
			{
				rc = GPInterface.ProcessImage(image.Handle, GPInterface.TaskId.TID_GET_INFO, iinfo, out object iinfoObj);
				if(rc == RC.S_OK)
                {
					iinfo = (GPInterface.Data_GetInfo)iinfoObj;
					if (iinfo.xres <= 0)
						iinfo.xres = 96;
					if (iinfo.yres <= 0)
						iinfo.yres = 96;
				}
			}
			catch (Exception exc)
			{
                LogException(exc);
			}
			return rc;
		}

		/// <summary>
		/// Counts pages through ProcessFile; nPages stays 0 if the file cannot be loaded or
		/// queried.
		/// </summary>
		public override RC CalculateTotalPagesQuantity(ref GetInfo_DataExchange dataExchange, CLoadingSettings ls)
        {
			this.loadingSettings = ls;

			return ProcessFile(dataExchange, (GPImageWrapper a, CDataExchange b) => this.CalculateTotalPagesQuantityInternal(a, (GetInfo_DataExchange)b));
		}

        /// <summary>
        /// Runs a conversion through ProcessFile. OpenImage may adjust the TIFF save settings
        /// before ConvertFileInternal reads them.
        /// </summary>
        public override RC ConvertFile(ref Convert_DataExchange dataExchange, CLoadingSettings ls)
        {
			this.loadingSettings = ls;

			return ProcessFile(dataExchange, (GPImageWrapper a, CDataExchange b) => this.ConvertFileInternal(a, (Convert_DataExchange)b));
		}

		/// <summary>
		/// Builds a collage without going through ProcessFile. It generates one output path with a
		/// page count of 1, writes it to the job INI and lets CollageMaker build from that INI. A
		/// declined path is recorded with length 0 and counts as success. An exception returns the
		/// last code, which is PDFH_Fail if thrown before Build.
		/// </summary>
		public override RC CollageFilesList(Collage_DataExchange dataExchange, CLoadingSettings ls)
        {
			this.loadingSettings = ls;

			RC rc = RC.PDFH_Fail;
			try
			{
				ITaskProc.CRasterSaveSettings ss = dataExchange.SaveSettings as ITaskProc.CRasterSaveSettings;
				string extension = Common.GetFileExt(ss);
				if (extension == null)
					return RC.TC_FileIsNotSupported;

				PathGeneratorInfo pgi = new PathGeneratorInfo(ss.nOverwriteExistingFile, dataExchange.sFile, extension, 0, ss.sOutFolder, 1, "", "");

				string dstFilepath = null;
				if(!Common.GenerateFilePath(pgi, this.m_logFilepath, dataExchange.mw, ref dstFilepath, Common.m_nMaxFilePathLen))
				{
					dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(dstFilepath, 0, DateTime.MinValue, dataExchange.mw.Clone()));
					return RC.S_OK;
				}

				// CollageMaker receives the output path only through this Collage/OutFile key, so
				// it must be written before Build is called.
				dataExchange.jobIniFile.SetString("Collage", "OutFile", dstFilepath, 0);

				// On success the written file and its length are recorded; on failure nothing is
				// added to the output list.
				rc = new CollageMaker().Build(dataExchange.jobIniFile);
				if(rc == RC.S_OK)
				{
					dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(dstFilepath, FileTools.GetFileLength(dstFilepath), DateTime.MinValue, dataExchange.mw.Clone()));
				}
				return rc;
			}
			catch (Exception exc)
			{
				LogException(exc);
			}
			return rc;
		}

		/// <summary>
		/// Copies the IPTC, EXIF, ICC and XMP blocks returned by the library into managed arrays,
		/// each only when its pointer is non-zero, using the size the library reported.
		/// metadataList is replaced only when at least one block exists; otherwise any earlier list
		/// stays.
		/// </summary>
		private RC GetFileMetadataInternal(GPImageWrapper image, GetInfo_DataExchange dataExchange)
		{
			LogMethodEntry();

			GPInterface.Data_GetInfo iinfo = new GPInterface.Data_GetInfo();
            // A missing job INI or key counts as false.
            iinfo.meta.expandBinaryToReadable = Bool2Byte(dataExchange.jobIniFile?.GetBool("Query", "ExpandBinaryToReadable", false) ?? false);

			RC rc = GetInfo(image, ref iinfo);
			if (rc != RC.S_OK)
				return rc;

			List<FileMetadataBase> mdList = new List<FileMetadataBase>();

			if(iinfo.meta.iptc != IntPtr.Zero)
			{
				var iptc = new byte[iinfo.meta.iptcSize];
				Marshal.Copy(iinfo.meta.iptc, iptc, 0, iinfo.meta.iptcSize);
				mdList.Add(new FileMetadataIptc() { binaryData = iptc });
			}

			if (iinfo.meta.exif != IntPtr.Zero)
			{
				var exif = new byte[iinfo.meta.exifSize];
				Marshal.Copy(iinfo.meta.exif, exif, 0, iinfo.meta.exifSize);
				mdList.Add(new FileMetadataExif() { binaryData = exif });
			}

			if (iinfo.meta.icc != IntPtr.Zero)
			{
				var icc = new byte[iinfo.meta.iccSize];
				Marshal.Copy(iinfo.meta.icc, icc, 0, iinfo.meta.iccSize);
				mdList.Add(new FileMetadataIcc() { binaryData = icc });
			}

			if (iinfo.meta.xmp != IntPtr.Zero)
			{
				var xmp = new byte[iinfo.meta.xmpSize];
				Marshal.Copy(iinfo.meta.xmp, xmp, 0, iinfo.meta.xmpSize);
				mdList.Add(new FileMetadataXmp() { binaryData = xmp });
			}

			if(!mdList.IsNullOrEmpty())
				dataExchange.metadataList = mdList;

			return RC.S_OK;
		}

        public override RC GetFileMetadata(GetInfo_DataExchange dataExchange, CLoadingSettings ls)
        {
			this.loadingSettings = ls;
			
			return ProcessFile(dataExchange, (GPImageWrapper a, CDataExchange b) => this.GetFileMetadataInternal(a, (GetInfo_DataExchange) b));
		}

        private byte Bool2Byte(bool b)
        {
			return (byte)(b ? 1 : 0);
        }

		/// <summary>
		/// Narrows native sizes and counts from the library to int for the pixel arithmetic in this
		/// class.
		/// </summary>
		private int IntPtr2Int(IntPtr i)
		{
			return (int)i;
		}

		//---------------------------
		public override RC PrintFile(ref Print_DataExchange dataExchange, CLoadingSettings ls)
		{
			// The request's macros are kept in a field because PrintPage reads them for in-print
			// watermarks, while it only receives print event arguments.
			this.loadingSettings = ls;

			m_MacrosWrapper0 = dataExchange.mw;
			return ProcessFile(dataExchange, (GPImageWrapper a, CDataExchange b) => this.PrintFileInternal(a, (Print_DataExchange)b));
		}

		//---------------
		private RC PrintFileInternal(GPImageWrapper gdiImg, Print_DataExchange dataExchange)
		{
			// Prepares the shared print state and hands printing to m_PrintersAbilities.Print,
			// which drives QueryPageSettings and PrintPage. The image, page list, list position,
			// page total and processed counter set here are read and advanced by those handlers.
			// The processed counter counts copies, so 3 pages with 2 copies report 6. Zero
			// processed pages turns success into PrintFailed, and an exception flags the request
			// so another helper may be tried.
			LogMethodEntry();
			RC rc = RC.UndefinedAnnotationType;
			// A copy count below one is rejected before any print state is changed.
			if (dataExchange.PrintSettings.nCopies < 1)
			{
				ErrorLog(string.Format("GPH.PrintFileInternal failed, nCopies: {0}", dataExchange.PrintSettings.nCopies));
				return RC.WrongSettingsForPreparingOfPrintingDoc;
			}
			//-----------
			prnGpImage = gdiImg;
			m_PRN_minColorPixelsQtyPercentThreshold = dataExchange.PrintSettings.minColorPixelsQtyPercentThreshold;
			m_PRN_minColorChannelsDifferencePercentThreshold = dataExchange.PrintSettings.minColorChannelsDifferencePercentThreshold;
			//---------------------
			try
			{
				//---------------------
				int pagesCounter = (int)gdiImg.Info.pages;
				m_PRNpagesList = Common.GetPagesListFromRanges(pagesCounter, dataExchange.PrintSettings.sPageRange, dataExchange.PrintSettings.nReverseOrder != 0, dataExchange.PrintSettings.nPageRangeSelection, 1, (bool)this.loadingSettings.GetValue("SkipRepeatedPages"), false, EBookletBinding.Left, Duplex.Simplex, 0);
				if (m_PRNpagesList == null)
					return RC.PDFH_PageListIsIncorrect;//Error in source ranges of pages
				m_PrintSettings = dataExchange.PrintSettings;
				m_PRN_nTotalPageNum = pagesCounter;

				// The per-page tray, colour and alignment tables are built from the total page
				// count before the printing loop starts.
				FillCustomTrayIDForPages(m_PRN_nTotalPageNum, (bool)this.loadingSettings.GetValue("SkipRepeatedPages"));
				FillCustomColorModeForPages(m_PRN_nTotalPageNum, (bool)this.loadingSettings.GetValue("SkipRepeatedPages"));
				FillCustomAlignForPages(m_PRN_nTotalPageNum, (bool)this.loadingSettings.GetValue("SkipRepeatedPages"));
				m_PRN_nActualPagesListPos = 0;

				m_PRN_nProcessedPagesCounter = 0;

				dataExchange.nPrintedPages = 0;

				// The progress total is the number of selected pages, not the file's page count.
				if (!CHelperCallbackBase.StartGrainCallback(m_Callback, m_cbData, m_PRNpagesList.Count))
					return RC.UserCancel;

				//------------
				QueryPageSettingsEventHandler queryPageSettings = new QueryPageSettingsEventHandler(this.QueryPageSettings);
				PrintPageEventHandler prnPage = new PrintPageEventHandler(this.PrintPage);

				string printJobName = Common.GetPrintJobName(dataExchange, null, 0);
				// The two handlers are invoked during this call, so all fields above must already
				// be set.
				rc = this.m_PrintersAbilities.Print(dataExchange.PrintSettings, printJobName, queryPageSettings, prnPage);
				if (rc == RC.S_OK)
				{
					dataExchange.nPrintedPages = this.m_PRN_nProcessedPagesCounter;
					rc = (m_PRN_nProcessedPagesCounter > 0) ? RC.S_OK : RC.PrintFailed;
				}
			}
			catch (Exception ex)
			{
                LogException(ex);
				dataExchange.bCanTryAnotherHelper = true;
				rc = RC.PrintFailed;
			}
			return rc;
		}

		/// <summary>
		/// Runs before each page. It records the printer's default colour setting for PrintPage to
		/// restore and reports the page start; a declined callback cancels the job. It then seeks
		/// the image to the page at the current list position and stores that page's size in points
		/// for the geometry code. A failed seek cancels and throws.
		/// </summary>
		private void QueryPageSettings(object sender, QueryPageSettingsEventArgs ev)
        {
			LogMethodEntry();

			void ErrorExit(string message)
			{
				ev.Cancel = true;
				ErrorLog(message);
				throw new System.Exception(message);
			}

			// The default colour setting is saved before the page settings are initialised, so
			// PrintPage can restore it after each page.
			m_DefaultPageSettingsColor = ev.PageSettings.PrinterSettings.DefaultPageSettings.Color;

			// start callback
			if (!CHelperCallbackBase.StartPageCallback(m_Callback, m_cbData, 1))
            {
				ev.Cancel = true;
				return;
			}
			
			// List entries are page numbers starting at 1, while the image uses indexes from 0, so
			// page 4 seeks index 3.
			int nSrcPage = m_PRNpagesList[m_PRN_nActualPagesListPos] - 1;

			RC rc = prnGpImage.SeekToPage(nSrcPage);
			if (rc != RC.S_OK)
				ErrorExit(string.Format("GPH.Seek to page {0} failed", nSrcPage));

			// Width and height are converted to points with their own axis' resolution, so
			// non-square pixels give the correct proportions.
			m_fSrcPageWidth = Common.Pixels2Points(prnGpImage.Width, (decimal)prnGpImage.Info.xres);
			m_fSrcPageHeight = Common.Pixels2Points(prnGpImage.Height, (decimal)prnGpImage.Info.yres);

			bool bUseSrccolors = true;


			//---
			ITaskProc.EPrinterColorMode colormode = this.GetPaperColor(this.m_PRN_nActualPageNum, m_logFilepath);
			// AsInDocument, requested either per page or in the general settings, is only logged
			// here. The page is still set up with source colours.
			if (colormode == ITaskProc.EPrinterColorMode.AsInDocument)
				this.InfoLog("PrinterColorMode.AsInDocument is still not released in GPHelper");
			else if (colormode == EPrinterColorMode.Unknown && m_PrintSettings.nColorMode == EPrinterColorMode.AsInDocument)
				this.InfoLog("PrinterColorMode.AsInDocument is still not released in GPHelper");

			//---
			InitPageSettings(ev.PageSettings, m_PRN_nActualPageNum, m_logFilepath, bUseSrccolors, m_PrintSettings.bAllowCustomPaperSizeCreation);
		}

		/// <summary>
		/// Draws the current page. It gets the geometry and an optional transform, draws the first
		/// watermark pass, clips to the page area and converts pixels if needed. It then draws the
		/// bitmap whole or in stripes, draws the second watermark pass, optional outlines and cut
		/// marks, restores the transform and advances the list position and counters. HasMorePages
		/// stays true while selected pages remain.
		/// </summary>
		private void PrintPage(object sender, PrintPageEventArgs ev)
		{
			void ErrorExit(string message)
			{
				ev.Cancel = true;
				ErrorLog(message);
				throw new System.Exception(message);
			}

			int nPageIndex = 0;
			Matrix mtxDraw = null;
			RectangleF docSrcRect = new RectangleF();
			RectangleF printDstRect = new RectangleF();
			int nRotation = 0;
			//------------ Calculate src doc geometry in points ----------------
			ITaskProc.CPageMargins hardMargins = m_PrintSettings.bIgnoreHardMargins ?
				new ITaskProc.CPageMargins(0M, 0M, 0M, 0M) :
				new ITaskProc.CPageMargins(m_fHardMarginXLeft, m_fHardMarginYTop, m_fHardMarginXRight, m_fHardMarginYBottom);
			//---
			this.InfoLog("bIgnoreHardMargins = " + m_PrintSettings.bIgnoreHardMargins.ToString() + ". hardMargins(l;t;r;b) = (" + hardMargins.left.ToString() + "; " + hardMargins.top.ToString() + "; " + hardMargins.right.ToString() + "; " + hardMargins.bottom.ToString() + ")");
		
			// Fills the source rectangle, destination rectangle, rotation and optional transform,
			// which are then used with the graphics unit set to points.
			GetPagePrintingGeometry(nPageIndex, ref docSrcRect, ref mtxDraw, ref printDstRect, ref nRotation, m_PrintSettings, this, m_PrintersAbilities, hardMargins, GetPaperAlign(m_PRN_nActualPageNum));
			Graphics pDC = ev.Graphics;
			//--------------------------by GDI
			pDC.PageUnit = GraphicsUnit.Point;
			//---------------------------
			Matrix oldTransMtx = null;
			// The transform is multiplied into the graphics state and the matrix disposed at once.
			// The previous transform is put back after all drawing.
			if (mtxDraw != null)
			{
				oldTransMtx = pDC.Transform;
				pDC.MultiplyTransform(mtxDraw);
				mtxDraw.Dispose();
				mtxDraw = null;
			}
			//-----------------
			int nPageNum = (int)prnGpImage.Info.pages;
			//-----------------
			DrawInPrintWatermarks(pDC, m_PRN_nActualPageNum, nPageNum, m_sSrcFilePath, m_PrintSettings.printInWatermarks, printDstRect, this.m_MacrosWrapper0, hardMargins, false, m_logFilepath);
			//-----------------
			pDC.SetClip(docSrcRect);
			//-----------
			PixelType pixType = (PixelType)prnGpImage.Info.pixelType;
			// Only RGB24 and BGR24 are drawn as they are. Other types are converted to RGB24
			// first, and the type is read again so buffer sizes match the converted pixels.
			if ((int)pixType != (int)PixelType.RGB24 && (int)pixType != (int)PixelType.BGR24)
			{
				RC trc = prnGpImage.ConvertColorspace(PixelType.RGB24);
				if(trc != RC.S_OK)
					ErrorExit("GPH.Convert colorspace failed: " + trc.GetDescription());

				pixType = (PixelType)prnGpImage.Info.pixelType;
			}
			//-----------
			long totalBytes = GfxExtensions.GetBufferSize(prnGpImage.Width, prnGpImage.Height, pixType, true);
			// The whole-bitmap path is taken when the full buffer fits the limit; otherwise the
			// image is fetched and drawn in horizontal stripes.
			if (totalBytes <= MaxStripBufSize)
			{
				//-----------
				RC rc = prnGpImage.GetBitmap(out Bitmap pic);
				if (rc == RC.S_OK)
				{
					pDC.DrawImage(pic, docSrcRect);
					pic.Dispose();
				}
				else
					ErrorExit("GPH.Get bitmap failed: " + rc.GetDescription());
			}
			else
			{
				//-----------
				long nPixelLineBytes = GfxExtensions.GetLineBytes(prnGpImage.Width, pixType, true);
				// A single line larger than the limit cannot be split further, so the page is
				// cancelled with an exception.
				if (nPixelLineBytes > MaxStripBufSize)
				{
					ErrorExit(String.Format("Length of line ({0} bytes) is too large! Please, contact support", nPixelLineBytes));
				}
				int linesInStripe = 0;
				long stripBytes = 0;
				// Counts how many whole lines fit in the limit: with a limit of 10 bytes and
				// 3-byte lines the loop takes 3 lines (9 bytes).
				while (stripBytes + nPixelLineBytes <= MaxStripBufSize)
				{
					stripBytes += nPixelLineBytes;
					linesInStripe++;
				}
				//-----------
				long stripeBytes = linesInStripe * nPixelLineBytes;
				// Rounds the division up: 10 lines' worth of bytes with 3-line stripes gives 3
				// full stripes plus one partial stripe, 4 in all.
				long stripesQuantity = (long)(totalBytes / stripeBytes + ((totalBytes % stripeBytes) != 0 ? 1 : 0));
				this.InfoLog(string.Format("Draw stripped image. Lines per stripe: {0}, stripes: {1}", linesInStripe, stripesQuantity));
				//-----------
				long painted_y = 0;
				for (long painted_stripes = 0; painted_stripes < stripesQuantity; painted_stripes++)
				{
					// Every stripe except the last has linesInStripe rows; the last takes the
					// remaining rows. For example 10 rows with 3-line stripes leave 1 row starting
					// at y = 9.
					long lineCnt = (painted_stripes < (stripesQuantity - 1)) ? linesInStripe : (prnGpImage.Height - painted_y);
					RC rc = prnGpImage.GetBitmapStripe(out Bitmap stripeBmp, (int)painted_y, (int)lineCnt);
					if (rc == RC.S_OK)
					{
						// Each stripe is scaled to its share of the destination height, so stripes
						// meet without gaps or overlap.
						pDC.DrawImage(stripeBmp, docSrcRect.X, docSrcRect.Y + ProportionalY(painted_y), docSrcRect.Width, ProportionalY(lineCnt));
						stripeBmp.Dispose();
						painted_y += linesInStripe;
					}
					else
						ErrorExit("GPH.Get stripe failed: " + rc.GetDescription());
				}
				
				// Maps source rows to destination points: 1000 rows of a 3000-row image on a 720
				// pt high rectangle give 240 pt.
				float ProportionalY(long bs)
				{
					return (float)((double)docSrcRect.Height * bs / (double)prnGpImage.Height);
				}
			}
			//-----------------
			pDC.ResetClip();
			// The second watermark pass is drawn after the clip is reset, so it is not limited to
			// the page area.
			DrawInPrintWatermarks(pDC, m_PRN_nActualPageNum, nPageNum, m_sSrcFilePath, m_PrintSettings.printInWatermarks, printDstRect, this.m_MacrosWrapper0, hardMargins, true, m_logFilepath);
			//-----------------
			if (m_PrintSettings.bDisplayPrintArea == true)
			{
				// Optional outlines: blue marks the source area and red the destination area.
				pDC.DrawRectangle(new Pen(Color.Blue), docSrcRect.X, docSrcRect.Y, docSrcRect.Width, docSrcRect.Height);
				pDC.DrawRectangle(new Pen(Color.Red), printDstRect.X, printDstRect.Y, printDstRect.Width, printDstRect.Height);
			}
			//-----------------
			if (m_PrintSettings.bPrintCutMarks == true)
			{
				// Cut marks are drawn around the source rectangle at the configured offset.
				DrawCutMarks(pDC, new Pen(Color.Black), docSrcRect, m_PrintSettings.nCutMarksOffset);
			}
			//-----------------
			if (oldTransMtx != null)
			{
				pDC.Transform = oldTransMtx;
				oldTransMtx.Dispose();
				oldTransMtx = null;
			}
			//-----------------
			m_PRN_nProcessedPagesCounter += m_PrintSettings.nCopies;
			m_PRN_nActualPagesListPos++;
			//-----------------
			ev.HasMorePages = (m_PRN_nActualPagesListPos < m_PRNpagesList.Count);
			//-- must reset default printer's color setting after each changing of PageSettings.Color
			ev.PageSettings.PrinterSettings.DefaultPageSettings.Color = m_DefaultPageSettingsColor; //Restore orginal bit-settings for each page. In Citrix orig. settings is 1-bit Monochrome
		}

		#endregion Operation Interface

		#region Other interface
		//---------------------------
		// Fill info about helpers to CHelperInfo
		public override RC FillHelperInfo(Utils.AppsInfo appInfo, ITaskProc.CHelperInfo dataExchange, ITaskProc.CLoadingSettings ls)
		{
			// Reports supported types by procedure. Document info, conversion and print procedures
			// list seventeen source types, five destination types and three info modes. Page edit
			// procedures list five source types and leave the destination and info lists
			// untouched. Any other procedure returns CpMethodCallIsNotSupported.
			switch (dataExchange.procedureID)
			{
				case EProcID.GetDocInfo:
				case EProcID.ConvertFile:
				case EProcID.Print:
				case EProcID.PrintAsImage:
				case EProcID.PrintDuplex:
				case EProcID.PrintSelectSrcTray:
				case EProcID.PrintSelectSrcTrayByPaperSize:
				case EProcID.PrintInGrayscale:
				case EProcID.PrintPaperSizeID:
				case EProcID.PrintOnSeveralSrcTrays:
				case EProcID.PrintZoomLevel:
				{
					//===============================
					dataExchange.srcFilesList = new List<EFileType>(17)
					{
						EFileType.Png,
						EFileType.Gif,
						EFileType.Tiff,
						EFileType.Bmp,
						EFileType.Jpeg,
						EFileType.Wmf,
						EFileType.Dcx,
						EFileType.Pcx,
						EFileType.Tga,
						EFileType.Snp,
						EFileType.Psd,
						EFileType.Jbig,
						EFileType.Dicom,
						EFileType.CalsRaster,
						EFileType.Heif,
						EFileType.WebP,
						EFileType.Fpx,
					};
					//===============================
					dataExchange.dstFilesList = new List<EFileType>(5)
					{
						EFileType.Tiff,
						EFileType.Png,
						EFileType.Jpeg,
						EFileType.Bmp,
						EFileType.Gif,
					};
					//===============================
					dataExchange.getInfoMode = new List<EGetInfoMode>(3)
					{
						EGetInfoMode.GetPages,
						EGetInfoMode.GetPageSizes,
						EGetInfoMode.GetFileMetadata
					};
				}break;
				case EProcID.PageAutoRotate:
				case EProcID.AddTextWatermark:
				case EProcID.AddImageWatermark:
				case EProcID.AddTextAnnotation:
				case EProcID.PageResize:
				case EProcID.PageRotate:
				case EProcID.PageGrayscale:
				case EProcID.PageBinaryThreshold:
				case EProcID.PagePainter:
				case EProcID.PageAutoCrop:
				case EProcID.PageMirror:
				case EProcID.PageSharpen:
				case EProcID.PageLevels:
				case EProcID.PageContrast:
				case EProcID.PageGamma:
				case EProcID.PageBrightness:
				case EProcID.PageSmoothingNoise:
				case EProcID.AddBarcode:
				case EProcID.PageCropMargins:
				case EProcID.PageCanvasRectangle:
				case EProcID.PageReplaceColor:
				{
					dataExchange.srcFilesList = new List<EFileType>(5)
					{
						EFileType.Png,
						EFileType.Gif,
						EFileType.Tiff,
						EFileType.Bmp,
						EFileType.Jpeg,
					};
				}break;
				default:
					return RC.CpMethodCallIsNotSupported;
			}
			return RC.S_OK;
		}
		#endregion Other interface
	}
}

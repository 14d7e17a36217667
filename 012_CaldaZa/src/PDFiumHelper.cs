/*
 * Loads PDF files, raster images and icons into PDFium documents, and renders chosen PDF pages
 * into TIFF, JPEG or PNG files. OpenFile picks a path from the detected file type. A PDF is read
 * through a stream. A raster image goes either to the JPEG-embedding helper or to ImageToPDF,
 * which tries GDI+ first and then the GP loader. An icon is drawn into a bitmap and goes through
 * the GDI+ converter. Each image converter builds a new document with one page per frame, reports
 * the page count to the progress callback before the loop and checks for cancel before each page.
 * RenderPagesGP renders each page in horizontal stripes into a striped image and saves it; m_gch
 * is created there on first use and released by Dispose.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Collections.Generic;
using System.Drawing.Printing;
using TaskProcessor.Communicator;
using FormatSaveSettings = TaskProcessor.Communicator.FormatSaveSettings;
using static CaldaZa.ITaskProc;
using Utils;
using GPInterfaceNET;
using Patagames.Pdf;
using Patagames.Pdf.Net;
using Patagames.Pdf.Net.Exceptions;
using Patagames.Pdf.Enums;
using static Patagames.Pdf.Pdfium;
using Data_GetInfo = GPInterfaceNET.GPInterface.Data_GetInfo;
using System.Linq;
using File = System.IO.File;
using MediaColor = System.Drawing.Color;
using System.IO;

namespace CaldaZa {

//99	2016-01-25	added convertion of raster images to PDF documents
////////////////////////////////////////////////////////////////////////////////////////////////////
/// A helper PDFium.
////////////////////////////////////////////////////////////////////////////////////////////////////

public partial class PDFiumHelper: CPrintingBase
{
////////////////////////////////////////////////////////////////////////////////////////////////////
/// Sets the license.
////////////////////////////////////////////////////////////////////////////////////////////////////

public void SetLicense()
{
	LogMethodEntry();
	// The licence setup is handed the helper's log path, so its messages go to the same log as
	// this helper.
	PDFiumCommon.SetLicense(m_logFilepath);
}
////////////////////////////////////////////////////////////////////////////////////////////////////
/// Initializes a new instance of the PDFiumHelper class.
////////////////////////////////////////////////////////////////////////////////////////////////////

public PDFiumHelper(string helperFolder, CGlobalSettings gs, CPrintersAbilities pa)
{
	// The type name is passed to the base initialisation together with the folder and the global
	// and printer settings.
	InitHelperBase(GetType().Name, helperFolder, gs, pa);
	// RenderPagesGP uses this callback for its progress reports and cancel checks.
	m_Callback		= gs.Callback;
}

////////////////////////////////////////////////////////////////////////////////////////////////////
/// Releases the PDFium library and the callback holder.
////////////////////////////////////////////////////////////////////////////////////////////////////

public override void Dispose()
{
	PdfCommon.Release();
	// m_gch is still null if RenderPagesGP never ran, hence the null-conditional call.
	m_gch?.Dispose();
}

/// <summary>
/// Holds the GP callback adapter bound to this helper; RenderPagesGP creates it on its first call
/// and later calls reuse it.
/// </summary>
private UnmanagedCallbackHolder<GPInterfaceNET.GPInterface.GPCallback> m_gch;

private dynamic m_PRN_pdfiumDoc;
private dynamic m_PRN_pdfiumPage;
private string m_sSrcPwdValue;

private MacrosWrapper	m_MacrosWrapper;

//99	2016-01-25	added convertion of raster images to PDF documents
////////////////////////////////////////////////////////////////////////////////////////////////////
/// Convert image file to the PDF document.
/// 	Preferred raster image helper ID taken from the load settings ('RasterImageHelperId')
/// 	sSrcFileExt does not contain leading dot
/// 		GP - BMP, JPG, GIF (&JPEG), PNG, (E)MF, TIF, all supported formats
/// 		GDI+ - BMP, JPG, GIF (&JPEG), PNG, (E)MF, TIF, different color depthes, indexed images
////////////////////////////////////////////////////////////////////////////////////////////////////

public static RC ImageToPDF(
	string							srcFile,
	bool							useEmbeddedColorManagement,
	CLoadingSettings				loadingSettings,
	string							sSrcFileExt,
	ref PdfDocument					pdfiumDoc,
	GenerateContentCallback			gccb,
	string							sLogFilePath,
	TPCallback						tpcb,
	CDataCallback					tpcbData,
	string							sHelperFolder,
	MacrosWrapper					mw)
{
	// Stays UnexpectedError only until a branch assigns it; when GDI+ is not selected, the GP
	// branch always overwrites it.
	RC rc = RC.UnexpectedError;
	//668	2014-12-12	Switching the default driver for image import to GDI+
	if((RasterImageHelperId)loadingSettings.GetValue("RasterImageHelperId")==RasterImageHelperId.GDIPlus)
	{
		Logging.SpannedMsgToLog(sLogFilePath, "PDFiumHelper.ImageToPDF() - GDI+");
		//	Can use 'Image' type here
		try
		{
			// Image.FromFile returns a Metafile for EMF input, so this cast throws for metafiles,
			// and the catch below then leads to the GP loader.
			using(var gdiImg=(System.Drawing.Bitmap)System.Drawing.Image.FromFile(srcFile, useEmbeddedColorManagement))
			{
				rc = ImageToPDF_GDIPlus(
					gdiImg					: gdiImg,
					sSrcFileExt				: sSrcFileExt,
					pdfiumDoc				: ref pdfiumDoc,
					gccb					: gccb,
					sLogFilePath			: sLogFilePath,
					tpcb					: tpcb,
					tpcbData				: tpcbData,
					sHelperFolder			: sHelperFolder,
					mw						: mw);
				// A GDI+ success or cancel returns here; any other result falls through to the GP
				// loader, whose result replaces rc.
				if(RC.Success==rc)
				{
					return rc;
				}
				// Discards the document the GDI+ attempt may have left partly built; CloseDoc does
				// nothing when the converter already closed it and set it to null.
				CloseDoc(ref pdfiumDoc, sLogFilePath);
				if(RC.Cancelled==rc)
				{
					return rc;
				}
				
			}
		}
		catch(System.Exception e)
		{
			// Any exception here, such as an unreadable file or a failed cast, is only logged, and
			// control continues to the GP loader below.
			Logging.ErrorMsgToLog(sLogFilePath, "PDFiumHelper.ImageToPDF() throws an exception: '"+e.Message+"'");
		}
	}
	// Reached when the settings select GP, or after a GDI+ attempt that neither succeeded nor was
	// cancelled; the wrapper is disposed when the block ends.
	using(var gpImg=new GPImageWrapper())
	{
		Logging.SpannedMsgToLog(sLogFilePath, "PDFiumHelper.ImageToPDF() - GP");
		rc = gpImg.Create();
		if(RC.Success==rc)
		{
			rc = gpImg.LoadFromFile(srcFile);
			if(RC.Success==rc)
			{
				rc = ImageToPDF_GP(
					gpImg					: gpImg,
					sSrcFileExt				: sSrcFileExt,
					pdfiumDoc				: ref pdfiumDoc,
					gccb					: gccb,
					sLogFilePath			: sLogFilePath,
					tpcb					: tpcb,
					tpcbData				: tpcbData);
			}
		}
	}
	// A failure of Create or LoadFromFile is returned as is, without calling the converter.
	return rc;
}
////////////////////////////////////////////////////////////////////////////////////////////////////
/// GP - BMP, JPG, GIF (&JPEG), PNG, (E)MF, TIF
/// 	external plugins - GIF, high depth TIF, DNG, ...
////////////////////////////////////////////////////////////////////////////////////////////////////

public static RC ImageToPDF_GP(
	GPImageWrapper					gpImg			, 
	string							sSrcFileExt		, 
	ref PdfDocument	pdfiumDoc		, 
	GenerateContentCallback	gccb							, 
	string							sLogFilePath	, 
	TPCallback						tpcb			, 
	CDataCallback					tpcbData		)
{
	Logging.SpannedMsgToLog(sLogFilePath, "PDFiumHelper.ImageToPDF_GP() entry");
	// Cleared first so that a cancel before CreateNew returns no document; a cancel or error after
	// CreateNew leaves the partly built document here for the caller to close.
	pdfiumDoc = null;
	try
	{
		//251	it's better to reuse Data_GetInfo wrapper
		Data_GetInfo iInfo = gpImg.Info;
		int nPagesCount = iInfo.pages.ToInt32();
		// The total page count is reported once before the loop; a false return means the user
		// cancelled.
		if(!CHelperCallbackBase.StartGrainCallback(tpcb, tpcbData, nPagesCount))
		{
			return RC.Cancelled;
		}
		pdfiumDoc = PdfDocument.CreateNew();

		for(int nIndex=1, nPagesActual=nPagesCount; nIndex<=nPagesActual; nIndex++)
		{
			if(!CHelperCallbackBase.StartPageCallback(tpcb, tpcbData))
			{
				return RC.Cancelled;
			}
			// The loop counts pages from 1, but SeekToPage takes a zero-based index.
			RC rc = gpImg.SeekToPage(nIndex-1);
			if(RC.Success!=rc)
			{
				return rc;
			}
			using(PdfBitmap bmpTmp = PDFiumCommon.CreateBitmap_GP(gpImg, ref rc))
			{
				if(RC.Success!=rc)
				{
					Logging.ErrorMsgToLog(sLogFilePath, "CreateBitmap_GP() fail; "+rc.GetDescription());
					return rc;
				}
				using(PdfImageObject imgObj = PdfImageObject.Create(pdfiumDoc))
				{
					imgObj.SetBitmap(bmpTmp);
					// The page size in PDF units comes from the pixel size and the resolution of
					// the current page; each resolution passes through DPItoValidValue before the
					// conversion.
					decimal wPDF = Common.Pixels2PDF((decimal)gpImg.Width,  Common.DPItoValidValue((decimal)gpImg.Info.xres));
					decimal hPDF = Common.Pixels2PDF((decimal)gpImg.Height, Common.DPItoValidValue((decimal)gpImg.Info.yres));
					// A PDF image is drawn into the unit square, so resetting to identity and then
					// scaling by wPDF and hPDF stretches it over the whole page, anchored at the
					// origin.
					imgObj.Matrix=new FS_MATRIX(1, 0, 0, 1, 0, 0);
					imgObj.Transform((float)wPDF, 0, 0, (float)hPDF, 0, 0);
					// Appends a page of exactly the image's size, so the image fills it with no
					// margins.
					pdfiumDoc.Pages.InsertPageAt(pdfiumDoc.Pages.Count, (float)wPDF, (float)hPDF);
					using(var pg=pdfiumDoc.Pages[pdfiumDoc.Pages.Count-1])
					{
						pg.PageObjects.Add(imgObj);
						// Writes the added image object into the page content stream; without this
						// step the object would not appear in the saved document.
						FPDFPage_GenerateContentEx(pg.Handle, IntPtr.Zero, gccb, IntPtr.Zero);
					}
				}
			}
		}
		return RC.Success;
	}
	catch(System.Exception e)
	{
		Logging.ErrorMsgToLog(sLogFilePath, "PDFiumHelper.ImageToPDF_GP() throws an exception: '"+e.Message+"'");
		// After an exception the partial document is disposed and set to null, so the caller gets
		// RuntimeException and no document.
		CloseDoc(ref pdfiumDoc, sLogFilePath);
	}
	return RC.RuntimeException;
}

////////////////////////////////////////////////////////////////////////////////////////////////////
/// GDI+ - BMP, JPG, GIF (&JPEG), PNG, (E)MF, TIF, different color depthes, indexed images
/// sHelperFolder here is taken from CGlobalSettings, and can be empty only on first initialization
////////////////////////////////////////////////////////////////////////////////////////////////////

public static RC ImageToPDF_GDIPlus(
	System.Drawing.Bitmap	gdiImg			, 
	string					sSrcFileExt		,
	ref PdfDocument			pdfiumDoc		, 
	GenerateContentCallback	gccb			, 
	string					sLogFilePath	, 
	TPCallback				tpcb			, 
	CDataCallback			tpcbData		, 
	string					sHelperFolder	, 
	MacrosWrapper			mw				)
{
	Logging.SpannedMsgToLog(sLogFilePath, "PDFiumHelper.ImageToPDF_GDIPlus() entry");
	pdfiumDoc = null;
	try
	{
		// The frame dimension is chosen by extension, and the number of frames along it becomes
		// the page count.
		FrameDimension frameDimID = GDIImageHelper.GetFrameDimensionID(sSrcFileExt);
		int nPagesCount = gdiImg.GetFrameCount(frameDimID);
		if(!CHelperCallbackBase.StartGrainCallback(tpcb, tpcbData, nPagesCount))
		{
			return RC.Cancelled;
		}
		pdfiumDoc = PdfDocument.CreateNew();

		for(int nIndex=1; nIndex<=nPagesCount; nIndex++)
		{
			if(!CHelperCallbackBase.StartPageCallback(tpcb, tpcbData))
			{
				return RC.Cancelled;
			}
			// Selecting the frame changes Width, Height and the resolutions, so the page size is
			// read only after this call.
			gdiImg.SelectActiveFrame(frameDimID, nIndex-1);
			decimal wPDF = Common.Pixels2PDF((decimal)gdiImg.Width,  Common.DPItoValidValue((decimal)gdiImg.HorizontalResolution));
			decimal hPDF = Common.Pixels2PDF((decimal)gdiImg.Height, Common.DPItoValidValue((decimal)gdiImg.VerticalResolution));
			using(PdfBitmap bmpTmp = PDFiumCommon.CreateBitmap(gdiImg))
			{
				using(PdfImageObject imgObj = PdfImageObject.Create(pdfiumDoc))
				{
					imgObj.SetBitmap(bmpTmp);
					imgObj.Matrix=new FS_MATRIX(1, 0, 0, 1, 0, 0);
					imgObj.Transform((float)wPDF, 0, 0, (float)hPDF, 0, 0);
					pdfiumDoc.Pages.InsertPageAt(pdfiumDoc.Pages.Count, (float)wPDF, (float)hPDF);
					using(var pg=pdfiumDoc.Pages[pdfiumDoc.Pages.Count-1])
					{
						pg.PageObjects.Add(imgObj);
						FPDFPage_GenerateContentEx(pg.Handle, IntPtr.Zero, gccb, IntPtr.Zero);
					}
				}
			}
		}
		return RC.Success;
	}
	catch(System.Exception e)
	{
		Logging.ErrorMsgToLog(sLogFilePath, "PDFiumHelper.ImageToPDF_GDIPlus() throws an exception: '"+e.Message+"'");
		CloseDoc(ref pdfiumDoc, sLogFilePath);
		// The catch dereferences tpcbData, so callers must pass a non-null data object.
		tpcbData.nActualGrain--;
	}
	return RC.RuntimeException;
}

////////////////////////////////////////////////////////////////////////////////////////////////////
/// Opens a PDF document from a file stream; the stream is kept in the document's Tag.
////////////////////////////////////////////////////////////////////////////////////////////////////

public static RC OpenFileViaStream(
	string sFile, 
	string sPassword, 
    string						sLogFilePath, 
	ref PdfDocument pdfiumDoc)
{
	pdfiumDoc = null;
	System.IO.FileStream fs = null;
	try
	{
		// FileShare.ReadWrite lets the open succeed while other processes still hold the file open
		// for writing.
		fs = new System.IO.FileStream(sFile, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
        pdfiumDoc = PdfDocument.Load(fs,new PdfForms(), sPassword);
		// On success the stream is not disposed here; the document's Tag keeps a reference to it.
		pdfiumDoc.Tag = fs;
	}
	catch(System.Exception e)
	{
		Logging.ErrorMsgToLog(sLogFilePath, "PDFiumHelper.OpenFileViaStream('"+sFile+"') throws an exception: '"+e.Message+"'");
		// On failure the stream, if it was opened, is disposed before the error is mapped to a
		// result code.
		fs?.Dispose();
		System.Type eType = e.GetType();
		// Exact type comparison: subclasses such as FileNotFoundException do not match and end as
		// RuntimeException; the password and format checks below work the same way.
		if(eType==typeof(System.IO.IOException))
		{
			// The low 16 bits of HResult hold the Win32 error code.
			if((((System.IO.IOException)e).HResult&0xffff)==ProcessExtensions.ERROR_SHARING_VIOLATION)
			{
				//27	2014-10-01
				//253	2016-12-27
				string s=ProcessExtensions.WhoIsLockingAsString(sFile);
				// The description of the locking processes is logged only when one was found; the
				// result is a sharing violation either way.
				if(!s.IsNullOrEmpty())
				{
					Logging.ErrorMsgToLog(sLogFilePath, s);
				}
				return RC.FileSharingViolation;
			}
			return RC.IOException;
		}
		//229	2016-10-19
		if(eType==typeof(InvalidPasswordException))
		{
			return RC.EncriptedFile;
		}
		if(eType==typeof(BadFormatException))
		{
			return RC.PDFiumBadFormat;
		}
		return RC.RuntimeException;
	}
	// A document that loads but has no pages is reported as RuntimeException, the same as a
	// missing document.
	if(pdfiumDoc == null 
	|| pdfiumDoc.Pages == null)
	{
		return RC.RuntimeException;
	}
	else if(pdfiumDoc.Pages.Count > 0)
	{
		return RC.Success;
	}
	return RC.RuntimeException;
}

////////////////////////////////////////////////////////////////////////////////////////////////////
/// GP - BMP, JPG, GIF (&JPEG), PNG, (E)MF, TIF
/// GDI+ - BMP, JPG, GIF (&JPEG), PNG, (E)MF, TIF, different color depthes, indexed images
////////////////////////////////////////////////////////////////////////////////////////////////////

public static RC OpenFile(
	string							sFile			, 
	string							sPassword		,
	CLoadingSettings				loadingSettings	,
	ref PdfDocument		pdfiumDoc		, 
	MacrosWrapper					mw				, 
	string							sLogFilePath	, 
	string							sHelperFolder	, 
	GenerateContentCallback	gccb			, 
	TPCallback						tpcb			, 
	CDataCallback					tpcbData		)
{
	Logging.SpannedMsgToLog(sLogFilePath, "PDFiumHelper.OpenFile() entry");
	//229	2016-10-19
	if(sFile.IsNullOrEmpty())
	{
		//error
		return RC.DocumentOpen;
	}
	// Cleared only after the path check, so an empty path returns DocumentOpen and leaves the
	// caller's document untouched.
	pdfiumDoc = null;

    RC rc=RC.RuntimeException;
	try
	{
		Logging.SpannedMsgToLog(sLogFilePath, "sFile = '"+sFile+"'");
		FileType nFileType = Common.GetFileType(sFile);
		Logging.SpannedMsgToLog(sLogFilePath, "nFileType = "+nFileType.ToString());
		switch(nFileType)
		{
		case FileType.PDF:
			rc = OpenFileViaStream(sFile, sPassword, sLogFilePath, ref pdfiumDoc);
			break;
		//2.1
		case FileType.BMP:
		case FileType.JPEG:
		case FileType.GIF:
		case FileType.PNG:
		case FileType.TIFF:
		case FileType.MetaEMF:
			//313	2017-05-16
			if((bool)loadingSettings.GetValue("PDF.LoadImageAsJPEG"))
			{
				// Images in this mode are embedded at the configured JPEG quality into a document
				// marked as PDF version 1.7.
				int nJpgQ = (int)loadingSettings.GetValue("PDF.LoadImageAsJPEGQuality");
				rc = PDFiumImageHelper.Image2PDF(
					sFile, 
					ref pdfiumDoc, 
					Utils.FileFormat.PDF.FileVersion.v17, 
					sHelperFolder, 
					sLogFilePath, 
					mw, 
					gccb, 
					nJpgQ);
			}
			else
			{
				// Embedded colour management is requested, and the lower-cased extension is passed
				// on to choose the GDI+ frame dimension.
				rc = ImageToPDF(
					sFile,
					true,
					loadingSettings,
					FileTools.GetFileExt(sFile).ToLower(),
					ref pdfiumDoc,
					gccb,
					sLogFilePath,
					tpcb,
					tpcbData,
					sHelperFolder,
					mw);
			}
			break;
		// Icons skip the loader choice and always go through GDI+.
		case FileType.ICON:
		{
			//2.1
			using(var tmpImg = Image.FromFile(sFile))
			using(var tmpBmp = (Bitmap)tmpImg.GetThumbnailImage(tmpImg.Width, tmpImg.Height, null, IntPtr.Zero))
			{
				// Copying the source resolution keeps the page size in PDF units the same as the
				// icon's own.
				tmpBmp.SetResolution(tmpImg.HorizontalResolution, tmpImg.VerticalResolution);
				rc = ImageToPDF_GDIPlus(
					gdiImg			: tmpBmp			,
					sSrcFileExt		: ".bmp"		,
					pdfiumDoc		: ref pdfiumDoc		,
					gccb			: gccb				,
					sLogFilePath	: sLogFilePath		,
					tpcb			: tpcb				, 
					tpcbData		: tpcbData			, 
					sHelperFolder	: sHelperFolder		,
					mw				: mw				);
			}
		}
		break;
		default:
			// Unsupported types return at once and skip the page check below.
			return RC.DocumentType;
		}
	}
	catch(System.Exception e)
	{
		Logging.ErrorMsgToLog(sLogFilePath, "PDFiumHelper.OpenFile('"+sFile+"') throws an exception: '"+e.Message+"'");
        rc = RC.RuntimeException;
    }
	try
	{
		// Every successful branch still passes this check, so a document with zero pages is turned
		// into RuntimeException.
		if(rc != RC.Success)
		{
			return rc;
		}
		if(pdfiumDoc == null 
		|| pdfiumDoc.Pages == null)
		{
			return RC.RuntimeException;
		}
		else if(pdfiumDoc.Pages.Count > 0)
		{
			return RC.Success;
		}
	}
	catch(System.Exception)
	{}
	return RC.RuntimeException;
}
////////////////////////////////////////////////////////////////////////////////////////////////////
/// Closes a document.
////////////////////////////////////////////////////////////////////////////////////////////////////

public static void CloseDoc(ref PdfDocument pdfiumDoc, string sLogFilePath)
{
	if(pdfiumDoc == null)
	{
		return;
	}
	try
	{
		pdfiumDoc.Dispose();
		// Set to null after disposal, so repeated calls do nothing; if Dispose throws, the
		// reference is kept and only the error is logged.
		pdfiumDoc = null;
	}
	catch(System.Exception e)
	{
		Logging.ErrorMsgToLog(sLogFilePath, "PDFiumHelper.CloseDoc() throws an exception: '"+e.Message+"'");
	}
}
////////////////////////////////////////////////////////////////////////////////////////////////////
/// Calculates the total pages quantity internal.
////////////////////////////////////////////////////////////////////////////////////////////////////

private RC CalculateTotalPagesQuantityInternal(PdfDocument pdfiumDoc, GetInfo_DataExchange dataExchange)
{
	RC rc = RC.UnexpectedError;
	// Zeroed first, so a failure leaves a page count of 0 rather than a stale value.
	dataExchange.nPages = 0;
	try
	{
		dataExchange.nPages=Common.CalculateTotalPagesQuantity(
			pdfiumDoc.Pages.Count	,
			dataExchange.sPageRange,
			1,
			false);
		rc = RC.Success;
	}
	catch(System.Exception e)
	{
		LogException(e, dataExchange.sFile);
		rc = RC.RuntimeException;
	}
	return rc;
}
////////////////////////////////////////////////////////////////////////////////////////////////////
/// Renders the pages gdip.
////////////////////////////////////////////////////////////////////////////////////////////////////

private RC RenderPagesGP(PdfDocument pdfiumDoc, Convert_DataExchange dataExchange, CDataCallback cbData)
{
	LogMethodEntry();
	RC rc = RC.UnexpectedError;
	// These base flags apply to every page; the settings below only add more flags.
	RenderFlags flags = RenderFlags.FPDF_LCD_TEXT | RenderFlags.FPDF_RENDER_FORCEHALFTONE;
	if((bool)loadingSettings.GetValue("PDF.DrawAnnotations"))
	{
		flags |= RenderFlags.FPDF_ANNOT;
	}
	CRasterSaveSettings ss = (CRasterSaveSettings)dataExchange.SaveSettings;
	InfoLog("ss.bUseAntialiasing = "+ss.bUseAntialiasing);
	if(!ss.bUseAntialiasing)
	{
		// With antialiasing off, smoothing is turned off for text, images and paths alike.
		flags |= RenderFlags.FPDF_RENDER_NO_SMOOTHTEXT | RenderFlags.FPDF_RENDER_NO_SMOOTHIMAGE | RenderFlags.FPDF_RENDER_NO_SMOOTHPATH;
	}
	try
	{
		// The returned page numbers are 1-based, and the loop below subtracts 1 to index pages; a
		// null list aborts before any progress is reported.
		List<int> aPageNums = Common.GetPagesListFromRanges(pdfiumDoc.Pages.Count, ss.sPageRange, ss.bReverseOrder, ss.nPageRangeSelection, 1, 
			(bool)loadingSettings.GetValue("SkipRepeatedPages"),
			false, EBookletBinding.Left, Duplex.Simplex, 0);
		if(aPageNums == null)
		{
			return RC.CouldNotDetermineArrayOfPagesForRendering;
		}
		if(!CHelperCallbackBase.StartGrainCallback(m_Callback, cbData, aPageNums.Count))
		{
			return RC.Cancelled;
		}
		
		string sImageExtension = Common.GetFileExt(dataExchange.SaveSettings);
		bool bUseAlpha = false;
		bool bSeparateFiles = false;
		var gpcSS = new IniFile();
		//230	2016-10-20
		Type ssType = dataExchange.SaveSettings.GetType();
		// The settings type is compared exactly, and each branch sets the pixel type, format and
		// grayscale flag; any other settings type returns DocumentType after the grain callback
		// has already started.
		if(ssType == typeof(CTIFFSaveSettings))
		{
			var ssTmp = (CTIFFSaveSettings)dataExchange.SaveSettings;
			bUseAlpha = Common.HasAlphaChannel(((FormatSaveSettings)ssTmp.ts).PixelType);
			// Set only when more than one page is rendered and the mode is not Split; then all
			// pages are appended into one generated file.
			bSeparateFiles = (aPageNums.Count>1) && !((ITaskProc.EMultipageMode.Split==ssTmp.nMultipageMode));
			if(Common.IsGrayscaleCS(((FormatSaveSettings)ssTmp.ts).PixelType))
			{
				flags |= RenderFlags.FPDF_GRAYSCALE;
			}
			//2.1
			gpcSS.SetInt("Image", "PixelType", (int)((FormatSaveSettings)ssTmp.ts).PixelType, 0);
			gpcSS.SetInt("Image", "PictureFormat", (int)Utils.FileType.Tiff, 0);
			gpcSS.SetInt("Image", "TiffCompression", (int)ssTmp.ts.Compression, 0);//216	getting the new property
			gpcSS.SetBool("Image", "Dithering", ((FormatSaveSettings)ssTmp.ts).Dithering.Value, 0);
		}
		else if(ssType == typeof(CJPEGSaveSettings))
		{
			var ssTmp = (CJPEGSaveSettings)dataExchange.SaveSettings;
			bUseAlpha = false;
			if(Common.IsGrayscaleCS(((FormatSaveSettings)ssTmp.js).PixelType))
			{
				flags |= RenderFlags.FPDF_GRAYSCALE;
			}
			//2.1
			gpcSS.SetInt("Image", "PixelType", (int)((FormatSaveSettings)ssTmp.js).PixelType, 0);
			gpcSS.SetInt("Image", "PictureFormat", (int)Utils.FileType.Jpeg, 0);
			gpcSS.SetInt("Image", "JpegQuality", ssTmp.js.Quality, 0);
		}
		else if(ssType == typeof(CPNGSaveSettings))
		{
			var ssTmp = (CPNGSaveSettings)dataExchange.SaveSettings;
			bUseAlpha = Common.HasAlphaChannel(((FormatSaveSettings)ssTmp.ps).PixelType);
			if(Common.IsGrayscaleCS(((FormatSaveSettings)ssTmp.ps).PixelType))
			{
				flags |= RenderFlags.FPDF_GRAYSCALE;
			}
			//2.1
			gpcSS.SetInt("Image", "PixelType", (int)((FormatSaveSettings)ssTmp.ps).PixelType, 0);
			gpcSS.SetInt("Image", "PictureFormat", (int)Utils.FileType.Png, 0);
		}
		else
		{
			return RC.DocumentType;
		}
		int nPagesConverted = 0;
		string sTargetFile = null;
		// Created once per helper and reused by later calls; Dispose releases it.
		if(m_gch == null)
		{
			m_gch = new UnmanagedCallbackHolder<GPInterfaceNET.GPInterface.GPCallback>(GPHelper.GPCallbackAdaper, this);
		}
		foreach(int nPageNum in aPageNums)
		{
			if(!CHelperCallbackBase.StartPageCallback(m_Callback, cbData))
			{
				return RC.Cancelled;
			}
			using(PdfPage pdfiumPage = pdfiumDoc.Pages[nPageNum-1])
			{
			// Counts every page visited, including a page skipped below for an invalid size.
			nPagesConverted++;
			// The page size in PDF units is converted to pixels at the target resolution and
			// rounded up, so a partly covered pixel still gets a whole row or column.
			int wImg = (int)Math.Round(Math.Ceiling(Common.PDF2Pixels(PDFiumCommon.GetPageWidth(pdfiumPage),  ss.nResolution)));
			int hImg = (int)Math.Round(Math.Ceiling(Common.PDF2Pixels(PDFiumCommon.GetPageHeight(pdfiumPage), ss.nResolution)));
			if((wImg <= 0) || (hImg <= 0))
			{
				WarningLog("Invalid size of page #"+nPageNum);
				continue;
			}

				// The stripe height is capped first by the largest ARGB bitmap height allowed and
				// then to about 2,000,000 pixels. Example: 2480 by 3508 pixels gives qnt 4.35 and
				// a stripe height of 806 (if the first cap allows 3508).
				int nMaxStripeHeight=Math.Min(hImg, PDFiumCommon.GetMaxImageHeight(wImg, hImg, BitmapFormats.FXDIB_Argb));
				decimal qnt=(decimal)(nMaxStripeHeight * wImg) / (decimal)2000000;
				if(qnt > 1)
				{
					//extra work ahead, reducing buffer height to satisfy the buffer size
					nMaxStripeHeight = (int)Math.Round(nMaxStripeHeight / qnt);
				}
				// A very wide page could round the height to 0, so it is kept at least 1.
				nMaxStripeHeight=(nMaxStripeHeight>1) ? nMaxStripeHeight : 1;
				gpcSS.SetInt("Image", "Width", wImg, 0);
				gpcSS.SetInt("Image", "Height", hImg, 0);
				gpcSS.SetInt("Image", "StripeHeight", nMaxStripeHeight, 0);
				gpcSS.SetInt("Image", "StripePixelFormat", (int)PixelFormat.Format32bppArgb, 0);
				gpcSS.SetFloat("Image", "XRes", ss.nResolution, 0);
				gpcSS.SetFloat("Image", "YRes", ss.nResolution, 0);
				using(var bm=new GPInterfaceNET.StrippedImage())
				{
					rc = bm.Create(gpcSS);
					if(RC.Success != rc)
					{
						return rc;
					}
					// The quotient plus one for a remainder is rounded, which can give one stripe
					// too many: 3508 rows at 1000 give 4.508, so 5 stripes, and the loop below
					// stops at the empty fifth one.
					int stripes_count = (int)Math.Round(((double)hImg/(double)nMaxStripeHeight) + ((Common.DivRemainder(hImg, nMaxStripeHeight) > 0) ? 1 : 0));
					// One stripe bitmap is reused for all stripes of the page, with an alpha
					// channel only when the output pixel type has one.
					using(var stripeBmp = new PdfBitmap(wImg, nMaxStripeHeight, bUseAlpha, false))
					{
						for(int iStripe = 0; iStripe<stripes_count; iStripe++)
						{
							int sh=hImg-(iStripe*nMaxStripeHeight);
							if(0 >= sh)
							{
								break;
							}
							// Every stripe but the last is full height; at 806 rows the fifth
							// stripe of 3508 has 284 rows.
							sh = Math.Min(nMaxStripeHeight, sh);
							//2.1
							void ClearBitmapWithTransparency()
							{
								System.Drawing.Graphics		objGraphics	= null;
								try
								{
									objGraphics = System.Drawing.Graphics.FromImage(stripeBmp.Image);
									objGraphics.Clear(MediaColor.Transparent);
								}
								catch{}
								finally
								{
									objGraphics?.Dispose();
								}
							}
							// When transparency is kept the whole bitmap is cleared to
							// transparent; otherwise only the sh rows used are filled with white.
							if(bUseAlpha && loadingSettings.GetBoolDefaulted("PDF.ConsiderTransparencyDuringRendering", true))
							{
								ClearBitmapWithTransparency();
							}
							else
							{
								//238	2016-11-22	Incorrect white lines between stripes in a tiff generated from pdf
								stripeBmp.FillRect(0, 0, wImg, sh, FS_COLOR.White);
							}
							// The whole page is drawn at full size with its top moved up by
							// iStripe stripe heights, so page row iStripe*nMaxStripeHeight lands
							// at bitmap row 0 and everything outside the stripe is clipped.
							pdfiumPage.Render(stripeBmp, 0, -iStripe * nMaxStripeHeight, wImg, hImg, PageRotate.Normal, flags);
							// Form fields are drawn with the same offset, so they line up with the
							// page content in each stripe.
							pdfiumPage.RenderForms(stripeBmp, 0, -iStripe * nMaxStripeHeight, wImg, hImg, PageRotate.Normal, flags);

							rc = bm.AddStripe(iStripe, (Bitmap)stripeBmp.Image);
							if(RC.Success != rc)
							{
								return rc;
							}

							// After each stripe the helper's own m_cbData is marked alive and
							// checked, so a cancel can stop a long page partway.
							m_cbData.ps = CDataCallback.EProcStage.Alive;
							if(!CHelperCallbackBase.CallbackHandler(m_Callback, m_cbData))
							{
								return RC.Cancelled;
							}
						}
					}
					if(bSeparateFiles)
					{
						// Only the first page creates the target file; later pages are appended to
						// it.
						if(nPagesConverted <= 1)
						{
							var pgHelper=new PathGeneratorInfo(ss.nOverwriteExistingFile, dataExchange.sFile, sImageExtension, 0, ss.sOutFolder, 0, "", ""); 
							sTargetFile = null; 
							// If no path can be made, the result is recorded with length 0 and the
							// method returns Success without rendering the remaining pages.
							if(!Common.GenerateFilePath(pgHelper, m_logFilepath, dataExchange.mw, ref sTargetFile, Common.m_nMaxFilePathLen))
							{
								dataExchange.saOutFilesList.Add(new CFileData(sTargetFile, 0, default(System.DateTime), dataExchange.mw.Clone()));

								return RC.Success;
							}
							// the pages are appended to a new file: the one Overwrite keeps is replaced
							sTargetFile.DeleteFile();
							gpcSS.SetString("Image", "OutFilepath", sTargetFile, 0);
							gpcSS.SetBool("Image", "Append", true, 0);
						}
						rc = bm.SaveToFile();
						if(RC.Success!=rc)
						{
							return rc;
						}
						// The file is recorded once, after the first page, so its stored length is
						// measured before the later pages are appended.
						if(1 == nPagesConverted)
						{
							dataExchange.saOutFilesList.Add(new CFileData(sTargetFile, FileTools.GetFileLength(sTargetFile), default(System.DateTime), dataExchange.mw.Clone()));
						}
					}
					else
					{
						// Each page gets its own path built from its page number and the total
						// count; a failed path is recorded with length 0.
						var pgHelper=new PathGeneratorInfo(ss.nOverwriteExistingFile, dataExchange.sFile, sImageExtension, nPageNum, ss.sOutFolder, aPageNums.Count, "", ""); ; sTargetFile = null; if(!Common.GenerateFilePath(pgHelper, m_logFilepath, dataExchange.mw, ref sTargetFile, Common.m_nMaxFilePathLen))
						{
							dataExchange.saOutFilesList.Add(new CFileData(sTargetFile, 0, default(System.DateTime), dataExchange.mw.Clone()));

							// this page's file is skipped: the next pages go on
							continue;
						}
						gpcSS.SetString("Image", "OutFilepath", sTargetFile, 0);
						gpcSS.SetBool("Image", "Append", false, 0);

						rc = bm.SaveToFile();
						if(RC.Success!=rc)
						{
							return rc;
						}
						// The length is measured after saving, so the record holds the written
						// file's size.
						dataExchange.saOutFilesList.Add(new CFileData(sTargetFile, FileTools.GetFileLength(sTargetFile), default(System.DateTime), dataExchange.mw.Clone()));
					}
				}
			}
		}
		rc = RC.Success;
	}
	catch(System.Exception e)
	{
		LogException(e, null);
		// Any exception in range parsing, rendering or saving is reported as GPIException.
		rc = RC.GPIException;
	}
	return rc;
}

/// <summary>
/// Unless appending, an existing file is deleted first, so the writer starts on a new file;
/// disposing the returned writer also closes the opened stream.
/// </summary>
private System.IO.StreamWriter CreateLongFileStream(
	string								sFile,
	FileMode							fm,
	FileAccess							fa,
	FileShare							fs,
	System.Text.Encoding				enc)
{
	if(FileMode.Append!=fm)
	{
		if(Utils.LongFile.Exists(sFile))
		{
			Utils.LongFile.Delete(sFile);
		}
	}
	return new System.IO.StreamWriter(Utils.LongFile.Open(sFile, fm, fa, fs), enc);
}
}
}

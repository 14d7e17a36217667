/*
 * Opens a source file into an Aspose PDF document wrapped in a CAsposePDFDOCHolder, and reports
 * the outcome as a Utils.RC code instead of an exception. OpenEncriptedPDF is the public entry: it
 * calls OpenFile first with an empty password and then with each candidate password. OpenFile
 * picks a loader by the detected file type. Each loader opens a read-only FileStream, builds an
 * Aspose document from it with format-specific load options, and wraps both in the holder. On
 * failure the loader logs the error, releases what it built, and maps the exception to a return
 * code through LoadFileExceptionToRetcode.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

using Utils;

using CommonVariables = CaldaZa.Constants;

namespace CaldaZa
{
	class AsposePDFFileLoaders
	{
		/// <summary>
		/// Maps a load exception to a return code. A sharing violation becomes a locked-file code
		/// and logs the locking process when one is named. Any other IOException becomes the
		/// untrusted-file code. A wrong Aspose password and an invalid PDF format get their own
		/// codes, and everything else gets the unhandled-error code.
		/// </summary>
		private static Utils.RC LoadFileExceptionToRetcode(Exception ex, String sFile, String sLogFilePath)
		{
			Type type = ex.GetType();
			// The test compares exact types, so subclasses such as FileNotFoundException do not
			// match here and fall through to the unhandled-error code.
			if (type == typeof(IOException))
			{
				// Masking with 0xffff keeps the low 16 bits of the HRESULT, which is the Win32
				// error code that gets compared with the sharing-violation constant.
				if ((((IOException)ex).HResult & 0xffff) == ProcessExtensions.ERROR_SHARING_VIOLATION)
				{
					// The process cannot access the file because it is being used by another process.
					String sLockingProcess = ProcessExtensions.WhoIsLockingAsString(sFile);
					// The locking-process text is logged only when the lookup returns something;
					// the return code is the same either way.
					if (!sLockingProcess.IsNullOrEmpty())
						Logging.ErrorMsgToLog(sLogFilePath, sLockingProcess);

					return Utils.RC.IOPROCTERR_FILE_LOCKED_TRUSTED;
				}
				else
					return Utils.RC.IOPROCTERR_UNTRUSTED_FILE;
			}
			else
				if (type == typeof(Aspose.Pdf.InvalidPasswordException))
					return Utils.RC.IOPROCTERR_IO_WRONGPASSWORD;
				else
					if (type == typeof(Aspose.Pdf.InvalidPdfFileFormatException))
						return Utils.RC.IOPROCTERR_UNSUPPFORMAT;

			// Reached for every exception type not tested above, including the IOException
			// subclasses.
			return Utils.RC.LOADENGINE_IO_UNHANDLEDERROR;
		}
		
		/// <summary>
		/// Loads a PDF, passing sPassword to the Aspose constructor. It is the only loader that
		/// runs the path through GetLongPathIfNeeded before opening. The catch block also logs and
		/// returns that converted path.
		/// </summary>
		private static Utils.RC OpenPDFFileViaStream(String sFile, String sPassword, String sLogFilePath, ref CAsposePDFDOCHolder myDoc)
		{
			// Clearing myDoc first lets the catch block tell whether the holder was created, and
			// so whether it owns the stream.
			myDoc = null;
			FileStream fileStream = null;
			try
			{
				sFile = LongPathHelpers.GetLongPathIfNeeded(sFile);
				// FileShare.ReadWrite lets the open succeed while other processes still hold the
				// file open for reading or writing.
				fileStream = new FileStream(sFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
				Aspose.Pdf.Document pdfDoc = new Aspose.Pdf.Document(fileStream, sPassword, true);
				// From here on the stream belongs to the holder. On success it is not disposed
				// here and lives as long as the holder does.
				myDoc = new CAsposePDFDOCHolder(pdfDoc, fileStream, sLogFilePath);
			}
			catch (Exception ex)
			{
				Logging.ErrorMsgToLog(sLogFilePath, "AsposePDFFileLoaders.OpenPDFFileViaStream('" + sFile + "') throws an exception: '" + ex.Message + "'");
				// Before the holder exists, only the stream needs releasing. Once the holder
				// exists, Close on the holder does the cleanup instead. If the stream was never
				// created, the ?. makes this a no-op.
				if (myDoc == null)
					fileStream?.Dispose();
				else
					myDoc.Close();

				return LoadFileExceptionToRetcode(ex, sFile, sLogFilePath);
			}
			// A holder that fails Validate yields the unsupported-file code, but it stays assigned
			// to myDoc and is not closed here.
			return myDoc.Validate() ? Utils.RC.Success : Utils.RC.LOADENGINE_IO_UNSUPPORTED_FILE;
		}
		/// <summary>
		/// Loads HTML using page margins and a page size taken from the loading settings. Missing
		/// or non-positive sizes fall back to the a4PageSize constant. The same open, wrap and
		/// cleanup pattern as the PDF loader follows.
		/// </summary>
		private static Utils.RC LoadHTMLFileViaStream(String sFile, ITaskProc.CLoadingSettings ls, String sLogFilePath, ref CAsposePDFDOCHolder myDoc)
		{
			myDoc = null;
			FileStream fileStream = null;
			try
			{
				// The explicit cast throws InvalidCastException when the stored setting has
				// another type. That exception lands in the catch and maps to the unhandled-error
				// code.
				ITaskProc.CPageMargins tmargins = (ITaskProc.CPageMargins)ls.GetValue("HTML.PageMargins");
				// http://doc.asposeforcloud.com/CloudAPIConsole/Documentation.aspx?category=c%23%20(.net)&product=Aspose.Cloud%20SDK%20for%20Pdf&documentName=Total%20Pdf%20Page%20Width%20and%20Height&pageName=Document.html
				// Using these APIs, you can get total page width and height in "Points" (see how to convert from Points to other units if you want to convert to Inches or MM etc)
				// "Points" is a postscript unit where
				// 		1 inch = 72 points AspsoePDF.Rectangle.Width,Height property will give you width and height in multiples of 72.
				// 		You can't get width and height in inches only.
				// So you can get page width and height, convert them into inches and specify them for the rectangle.
				Decimal pageWidth = (Decimal)0.0, pageHeight = (Decimal)0.0;
				ITaskProc.CPageSize setSize = (ITaskProc.CPageSize)ls.GetValue("PDF.FromHtmlPageSize");
				// Both sizes start at zero, so these checks always pass and the size always comes
				// from the setting or the A4 fallback. For example, a setting width of 0 yields
				// the A4 width, and 8.5 yields 8.5.
				if (pageWidth <= (Decimal)0.0)
					pageWidth = setSize.width <= (Decimal)0.0 ? CommonVariables.a4PageSize.width : setSize.width;

				if (pageHeight <= (Decimal)0.0)
					pageHeight = setSize.height <= (Decimal)0.0 ? CommonVariables.a4PageSize.height : setSize.height;

				// Margins go through Points2PDF and the page size through Inches2PDF, so the size
				// settings are read as inches. MarginInfo takes its values in the order left,
				// bottom, right, top.
				Aspose.Pdf.HtmlLoadOptions htmOptions = new Aspose.Pdf.HtmlLoadOptions
					{ PageInfo = { Margin = new Aspose.Pdf.MarginInfo((double)Common.Points2PDF(tmargins.left), (double)Common.Points2PDF(tmargins.bottom), (double)Common.Points2PDF(tmargins.right), (double)Common.Points2PDF(tmargins.top)), Width = (double)Common.Inches2PDF(pageWidth), Height = (double)Common.Inches2PDF(pageHeight)}};
				// Unlike the PDF loader, this one uses the file name exactly as given.
				fileStream = new FileStream(sFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
				Aspose.Pdf.Document pdfDoc = new Aspose.Pdf.Document(fileStream, htmOptions);

				myDoc = new CAsposePDFDOCHolder(pdfDoc, fileStream, sLogFilePath);
			}
			catch (Exception ex)
			{
				Logging.ErrorMsgToLog(sLogFilePath, "AsposePDFFileLoaders.LoadHTMLFileViaStream('" + sFile + "') throws an exception: '" + ex.Message + "'");
				if (myDoc == null)
					fileStream?.Dispose();
				else
					myDoc.Close();

				return LoadFileExceptionToRetcode(ex, sFile, sLogFilePath);
			}
			return myDoc.Validate() ? Utils.RC.Success : Utils.RC.LOADENGINE_IO_UNSUPPORTED_FILE;
		}
		/// <summary>
		/// Loads XPS through XpsLoadOptions with default settings. Stream ownership, cleanup and
		/// result mapping match the PDF loader.
		/// </summary>
		private static Utils.RC LoadXPSFileViaStream(String sFile, String sLogFilePath, ref CAsposePDFDOCHolder myDoc)
		{
			myDoc = null;
			FileStream fileStream = null;
			try
			{
				// Default options leave every conversion choice to the library.
				Aspose.Pdf.XpsLoadOptions xpsOptions = new Aspose.Pdf.XpsLoadOptions();
				fileStream = new FileStream(sFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
				Aspose.Pdf.Document pdfDoc = new Aspose.Pdf.Document(fileStream, xpsOptions);

				myDoc = new CAsposePDFDOCHolder(pdfDoc, fileStream, sLogFilePath);
			}
			catch (Exception ex)
			{
				Logging.ErrorMsgToLog(sLogFilePath, "AsposePDFFileLoaders.LoadXPSFileViaStream('" + sFile + "') throws an exception: '" + ex.Message + "'");
				if (myDoc == null)
					fileStream?.Dispose();
				else
					myDoc.Close();

				return LoadFileExceptionToRetcode(ex, sFile, sLogFilePath);
			}
			return myDoc.Validate() ? Utils.RC.Success : Utils.RC.LOADENGINE_IO_UNSUPPORTED_FILE;
		}
		/// <summary>
		/// Loads DjVu with default DjvuLoadOptions. It keeps the same rules: the holder owns the
		/// stream on success, and on failure the stream or holder is released before mapping the
		/// exception.
		/// </summary>
		private static Utils.RC LoadDjVuFileViaStream(String sFile, String sLogFilePath, ref CAsposePDFDOCHolder myDoc)
		{
			myDoc = null;
			FileStream fileStream = null;
			try
			{
				Aspose.Pdf.DjvuLoadOptions djvuOptions = new Aspose.Pdf.DjvuLoadOptions();
				fileStream = new FileStream(sFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
				Aspose.Pdf.Document pdfDoc = new Aspose.Pdf.Document(fileStream, djvuOptions);

				myDoc = new CAsposePDFDOCHolder(pdfDoc, fileStream, sLogFilePath);
			}
			catch (Exception ex)
			{
				Logging.ErrorMsgToLog(sLogFilePath, "AsposePDFFileLoaders.LoadDjVuFileViaStream('" + sFile + "') throws an exception: '" + ex.Message + "'");
				if (myDoc == null)
					fileStream?.Dispose();
				else
					myDoc.Close();

				return LoadFileExceptionToRetcode(ex, sFile, sLogFilePath);
			}
			return myDoc.Validate() ? Utils.RC.Success : Utils.RC.LOADENGINE_IO_UNSUPPORTED_FILE;
		}
		/// <summary>
		/// Loads EPUB with default EpubLoadOptions, following the shared open, wrap, validate
		/// sequence.
		/// </summary>
		private static Utils.RC LoadEpubFileViaStream(String sFile, String sLogFilePath, ref CAsposePDFDOCHolder myDoc)
		{
			myDoc = null;
			FileStream fileStream = null;
			try
			{
				Aspose.Pdf.EpubLoadOptions epubOptions = new Aspose.Pdf.EpubLoadOptions();
				fileStream = new FileStream(sFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
				Aspose.Pdf.Document pdfDoc = new Aspose.Pdf.Document(fileStream, epubOptions);

				myDoc = new CAsposePDFDOCHolder(pdfDoc, fileStream, sLogFilePath);
			}
			catch (Exception ex)
			{
				Logging.ErrorMsgToLog(sLogFilePath, "AsposePDFFileLoaders.LoadEpubFileViaStream('" + sFile + "') throws an exception: '" + ex.Message + "'");
				if (myDoc == null)
					fileStream?.Dispose();
				else
					myDoc.Close();

				return LoadFileExceptionToRetcode(ex, sFile, sLogFilePath);
			}
			return myDoc.Validate() ? Utils.RC.Success : Utils.RC.LOADENGINE_IO_UNSUPPORTED_FILE;
		}
		/// <summary>
		/// Loads Markdown with default MdLoadOptions. An exception from the Aspose constructor
		/// leaves myDoc null, so only the stream is disposed.
		/// </summary>
		private static Utils.RC LoadMdFileViaStream(String sFile, String sLogFilePath, ref CAsposePDFDOCHolder myDoc)
		{
			myDoc = null;
			FileStream fileStream = null;
			try
			{
				Aspose.Pdf.MdLoadOptions mdOptions = new Aspose.Pdf.MdLoadOptions();
				fileStream = new FileStream(sFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
				Aspose.Pdf.Document pdfDoc = new Aspose.Pdf.Document(fileStream, mdOptions);

				myDoc = new CAsposePDFDOCHolder(pdfDoc, fileStream, sLogFilePath);
			}
			catch (Exception ex)
			{
				Logging.ErrorMsgToLog(sLogFilePath, "AsposePDFFileLoaders.LoadMdFileViaStream('" + sFile + "') throws an exception: '" + ex.Message + "'");
				if (myDoc == null)
					fileStream?.Dispose();
				else
					myDoc.Close();

				return LoadFileExceptionToRetcode(ex, sFile, sLogFilePath);
			}
			return myDoc.Validate() ? Utils.RC.Success : Utils.RC.LOADENGINE_IO_UNSUPPORTED_FILE;
		}
		/// <summary>
		/// Loads MHT with default MhtLoadOptions, using the same cleanup and return-code mapping as
		/// the other stream loaders.
		/// </summary>
		private static Utils.RC LoadMhtFileViaStream(String sFile, String sLogFilePath, ref CAsposePDFDOCHolder myDoc)
		{
			myDoc = null;
			FileStream fileStream = null;
			try
			{
				Aspose.Pdf.MhtLoadOptions mhtOptions = new Aspose.Pdf.MhtLoadOptions();
				fileStream = new FileStream(sFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
				Aspose.Pdf.Document pdfDoc = new Aspose.Pdf.Document(fileStream, mhtOptions);

				myDoc = new CAsposePDFDOCHolder(pdfDoc, fileStream, sLogFilePath);
			}
			catch (Exception ex)
			{
				Logging.ErrorMsgToLog(sLogFilePath, "AsposePDFFileLoaders.LoadMhtFileViaStream('" + sFile + "') throws an exception: '" + ex.Message + "'");
				if (myDoc == null)
					fileStream?.Dispose();
				else
					myDoc.Close();

				return LoadFileExceptionToRetcode(ex, sFile, sLogFilePath);
			}
			return myDoc.Validate() ? Utils.RC.Success : Utils.RC.LOADENGINE_IO_UNSUPPORTED_FILE;
		}
		/// <summary>
		/// Loads OFD with default OfdLoadOptions. On success the open stream stays with the holder.
		/// </summary>
		private static Utils.RC LoadOfdFileViaStream(String sFile, String sLogFilePath, ref CAsposePDFDOCHolder myDoc)
		{
			myDoc = null;
			FileStream fileStream = null;
			try
			{
				Aspose.Pdf.OfdLoadOptions ofdOptions = new Aspose.Pdf.OfdLoadOptions();
				fileStream = new FileStream(sFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
				Aspose.Pdf.Document pdfDoc = new Aspose.Pdf.Document(fileStream, ofdOptions);

				myDoc = new CAsposePDFDOCHolder(pdfDoc, fileStream, sLogFilePath);
			}
			catch (Exception ex)
			{
				Logging.ErrorMsgToLog(sLogFilePath, "AsposePDFFileLoaders.LoadOfdFileViaStream('" + sFile + "') throws an exception: '" + ex.Message + "'");
				if (myDoc == null)
					fileStream?.Dispose();
				else
					myDoc.Close();

				return LoadFileExceptionToRetcode(ex, sFile, sLogFilePath);
			}
			return myDoc.Validate() ? Utils.RC.Success : Utils.RC.LOADENGINE_IO_UNSUPPORTED_FILE;
		}
		/// <summary>
		/// Loads PCL with default PclLoadOptions. Whether a given PCL file converts is known only
		/// after this attempt, so failures come back as mapped codes.
		/// </summary>
		private static Utils.RC LoadPclFileViaStream(String sFile, String sLogFilePath, ref CAsposePDFDOCHolder myDoc)
		{
			myDoc = null;
			FileStream fileStream = null;
			try
			{
				Aspose.Pdf.PclLoadOptions pclOptions = new Aspose.Pdf.PclLoadOptions();
				fileStream = new FileStream(sFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
				Aspose.Pdf.Document pdfDoc = new Aspose.Pdf.Document(fileStream, pclOptions);

				myDoc = new CAsposePDFDOCHolder(pdfDoc, fileStream, sLogFilePath);
			}
			catch (Exception ex)
			{
				Logging.ErrorMsgToLog(sLogFilePath, "AsposePDFFileLoaders.LoadPclFileViaStream('" + sFile + "') throws an exception: '" + ex.Message + "'");
				if (myDoc == null)
					fileStream?.Dispose();
				else
					myDoc.Close();

				return LoadFileExceptionToRetcode(ex, sFile, sLogFilePath);
			}
			return myDoc.Validate() ? Utils.RC.Success : Utils.RC.LOADENGINE_IO_UNSUPPORTED_FILE;
		}
		/// <summary>
		/// Loads PostScript with default PsLoadOptions, following the shared loader pattern.
		/// </summary>
		private static Utils.RC LoadPsFileViaStream(String sFile, String sLogFilePath, ref CAsposePDFDOCHolder myDoc)
		{
			myDoc = null;
			FileStream fileStream = null;
			try
			{
				Aspose.Pdf.PsLoadOptions psOptions = new Aspose.Pdf.PsLoadOptions();
				fileStream = new FileStream(sFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
				Aspose.Pdf.Document pdfDoc = new Aspose.Pdf.Document(fileStream, psOptions);

				myDoc = new CAsposePDFDOCHolder(pdfDoc, fileStream, sLogFilePath);
			}
			catch (Exception ex)
			{
				Logging.ErrorMsgToLog(sLogFilePath, "AsposePDFFileLoaders.LoadPsFileViaStream('" + sFile + "') throws an exception: '" + ex.Message + "'");
				if (myDoc == null)
					fileStream?.Dispose();
				else
					myDoc.Close();

				return LoadFileExceptionToRetcode(ex, sFile, sLogFilePath);
			}
			return myDoc.Validate() ? Utils.RC.Success : Utils.RC.LOADENGINE_IO_UNSUPPORTED_FILE;
		}
		/// <summary>
		/// Loads RTF with default RtfLoadOptions. An unreadable file ends in the catch block, with
		/// the stream disposed.
		/// </summary>
		private static Utils.RC LoadRtfFileViaStream(String sFile, String sLogFilePath, ref CAsposePDFDOCHolder myDoc)
		{
			myDoc = null;
			FileStream fileStream = null;
			try
			{
				Aspose.Pdf.RtfLoadOptions rtfOptions = new Aspose.Pdf.RtfLoadOptions();
				fileStream = new FileStream(sFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
				Aspose.Pdf.Document pdfDoc = new Aspose.Pdf.Document(fileStream, rtfOptions);

				myDoc = new CAsposePDFDOCHolder(pdfDoc, fileStream, sLogFilePath);
			}
			catch (Exception ex)
			{
				Logging.ErrorMsgToLog(sLogFilePath, "AsposePDFFileLoaders.LoadRtfFileViaStream('" + sFile + "') throws an exception: '" + ex.Message + "'");
				if (myDoc == null)
					fileStream?.Dispose();
				else
					myDoc.Close();

				return LoadFileExceptionToRetcode(ex, sFile, sLogFilePath);
			}
			return myDoc.Validate() ? Utils.RC.Success : Utils.RC.LOADENGINE_IO_UNSUPPORTED_FILE;
		}
		/// <summary>
		/// Loads SVG as a vector source with default SvgLoadOptions. This differs from the
		/// PNG-style SVG types, which OpenFile sends to the bitmap loader.
		/// </summary>
		private static Utils.RC LoadSvgFileViaStream(String sFile, String sLogFilePath, ref CAsposePDFDOCHolder myDoc)
		{
			myDoc = null;
			FileStream fileStream = null;
			try
			{
				Aspose.Pdf.SvgLoadOptions svgOptions = new Aspose.Pdf.SvgLoadOptions();

				fileStream = new FileStream(sFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
				Aspose.Pdf.Document pdfDoc = new Aspose.Pdf.Document(fileStream, svgOptions);

				myDoc = new CAsposePDFDOCHolder(pdfDoc, fileStream, sLogFilePath);
			}
			catch (Exception ex)
			{
				Logging.ErrorMsgToLog(sLogFilePath, "AsposePDFFileLoaders.LoadSvgFileViaStream('" + sFile + "') throws an exception: '" + ex.Message + "'");
				if (myDoc == null)
					fileStream?.Dispose();
				else
					myDoc.Close();

				return LoadFileExceptionToRetcode(ex, sFile, sLogFilePath);
			}
			return myDoc.Validate() ? Utils.RC.Success : Utils.RC.LOADENGINE_IO_UNSUPPORTED_FILE;
		}
		/// <summary>
		/// Loads plain text with default TxtLoadOptions, so page layout follows the library
		/// defaults.
		/// </summary>
		private static Utils.RC LoadTextFileViaStream(String sFile, String sLogFilePath, ref CAsposePDFDOCHolder myDoc)
		{
			myDoc = null;
			FileStream fileStream = null;
			try
			{
				Aspose.Pdf.TxtLoadOptions txtOptions = new Aspose.Pdf.TxtLoadOptions();

				fileStream = new FileStream(sFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
				Aspose.Pdf.Document pdfDoc = new Aspose.Pdf.Document(fileStream, txtOptions);

				myDoc = new CAsposePDFDOCHolder(pdfDoc, fileStream, sLogFilePath);
			}
			catch (Exception ex)
			{
				Logging.ErrorMsgToLog(sLogFilePath, "AsposePDFFileLoaders.LoadTextFileViaStream('" + sFile + "') throws an exception: '" + ex.Message + "'");
				if (myDoc == null)
					fileStream?.Dispose();
				else
					myDoc.Close();

				return LoadFileExceptionToRetcode(ex, sFile, sLogFilePath);
			}
			return myDoc.Validate() ? Utils.RC.Success : Utils.RC.LOADENGINE_IO_UNSUPPORTED_FILE;
		}
		/// <summary>
		/// Loads XML with default XmlLoadOptions, using the same stream ownership and result rules.
		/// </summary>
		private static Utils.RC LoadXmlFileViaStream(String sFile, String sLogFilePath, ref CAsposePDFDOCHolder myDoc)
		{
			myDoc = null;
			FileStream fileStream = null;
			try
			{
				Aspose.Pdf.XmlLoadOptions xmlOptions = new Aspose.Pdf.XmlLoadOptions();

				fileStream = new FileStream(sFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
				Aspose.Pdf.Document pdfDoc = new Aspose.Pdf.Document(fileStream, xmlOptions);

				myDoc = new CAsposePDFDOCHolder(pdfDoc, fileStream, sLogFilePath);
			}
			catch (Exception ex)
			{
				Logging.ErrorMsgToLog(sLogFilePath, "AsposePDFFileLoaders.LoadXmlFileViaStream('" + sFile + "') throws an exception: '" + ex.Message + "'");
				if (myDoc == null)
					fileStream?.Dispose();
				else
					myDoc.Close();

				return LoadFileExceptionToRetcode(ex, sFile, sLogFilePath);
			}
			return myDoc.Validate() ? Utils.RC.Success : Utils.RC.LOADENGINE_IO_UNSUPPORTED_FILE;
		}
		/// <summary>
		/// Loads a CorelDRAW file with default CdrLoadOptions, following the shared loader pattern.
		/// </summary>
		private static Utils.RC LoadCdrFileViaStream(String sFile, String sLogFilePath, ref CAsposePDFDOCHolder myDoc)
		{
			myDoc = null;
			FileStream fileStream = null;
			try
			{
				Aspose.Pdf.CdrLoadOptions cdrOptions = new Aspose.Pdf.CdrLoadOptions();
				fileStream = new FileStream(sFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
				Aspose.Pdf.Document pdfDoc = new Aspose.Pdf.Document(fileStream, cdrOptions);

				myDoc = new CAsposePDFDOCHolder(pdfDoc, fileStream, sLogFilePath);
			}
			catch (Exception ex)
			{
				Logging.ErrorMsgToLog(sLogFilePath, "AsposePDFFileLoaders.LoadCdrFileViaStream('" + sFile + "') throws an exception: '" + ex.Message + "'");
				if (myDoc == null)
					fileStream?.Dispose();
				else
					myDoc.Close();

				return LoadFileExceptionToRetcode(ex, sFile, sLogFilePath);
			}
			return myDoc.Validate() ? Utils.RC.Success : Utils.RC.LOADENGINE_IO_UNSUPPORTED_FILE;
		}
		/// <summary>
		/// Loads CGM with default CgmLoadOptions, following the shared loader pattern.
		/// </summary>
		private static Utils.RC LoadCgmFileViaStream(String sFile, String sLogFilePath, ref CAsposePDFDOCHolder myDoc)
		{
			myDoc = null;
			FileStream fileStream = null;
			try
			{
				Aspose.Pdf.CgmLoadOptions cgmOptions = new Aspose.Pdf.CgmLoadOptions();
				fileStream = new FileStream(sFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
				Aspose.Pdf.Document pdfDoc = new Aspose.Pdf.Document(fileStream, cgmOptions);

				myDoc = new CAsposePDFDOCHolder(pdfDoc, fileStream, sLogFilePath);
			}
			catch (Exception ex)
			{
				Logging.ErrorMsgToLog(sLogFilePath, "AsposePDFFileLoaders.LoadCgmFileViaStream('" + sFile + "') throws an exception: '" + ex.Message + "'");
				if (myDoc == null)
					fileStream?.Dispose();
				else
					myDoc.Close();

				return LoadFileExceptionToRetcode(ex, sFile, sLogFilePath);
			}
			return myDoc.Validate() ? Utils.RC.Success : Utils.RC.LOADENGINE_IO_UNSUPPORTED_FILE;
		}

		/// <summary>
		/// Builds a PDF in memory from a raster image. Each frame becomes one page sized to the
		/// frame's pixel size and resolution, with zero margins. Unlike the stream loaders, no file
		/// stream is handed to the holder, because the file and bitmap are released when the using
		/// blocks end.
		/// </summary>
		private static Utils.RC LoadImageFileViaStream(String sFile, String sLogFilePath, ref CAsposePDFDOCHolder myDoc)
		{
			myDoc = null;
			try
			{
				// Both the file stream and the Bitmap are disposed when this block ends, so the
				// Aspose images must hold their own encoded copies.
				using (FileStream imageFile = new FileStream(sFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				using (Bitmap bitmap = new Bitmap(imageFile))
				{
					Utils.FileType nFileType = Common.GetFileType(sFile);
					// The frame dimension comes from the lower-cased file extension. A null
					// extension passes null through to GetFrameDimensionID.
					FrameDimension currentFrameDimension = GDIImageHelper.GetFrameDimensionID(FileTools.GetFileExt(sFile)?.ToLower());
					// A single-frame image reports one frame and so produces one page. A
					// multi-page TIFF produces one page per frame.
					int nPageCnt = bitmap.GetFrameCount(currentFrameDimension);
					Aspose.Pdf.Document pdfDoc = new Aspose.Pdf.Document();
					for (int i = 0; i <= nPageCnt - 1; i++)
					{
						Aspose.Pdf.Page PDFPage = pdfDoc.Pages.Add();
						// Selecting the frame first makes the Save below and the Width, Height and
						// resolution reads refer to that frame.
						bitmap.SelectActiveFrame(currentFrameDimension, i);
						MemoryStream ms = new MemoryStream();
						// Re-encodes the current frame into the memory stream. Every type that
						// OpenFile routes here matches a case. A type outside these cases would
						// leave the stream empty.
						switch (nFileType)
						{
							case Utils.FileType.DAT_IMAGETIFF:	// FileType.DAT_TIFF
								bitmap.Save(ms, ImageFormat.Tiff);
								break;
							case Utils.FileType.DAT_IMAGENJPEG2000:	// FileType.DAT_IMAGEJPEG
							case Utils.FileType.DAT_ICONPDF:	// FileType.DAT_JPEG
								bitmap.Save(ms, ImageFormat.Jpeg);
								break;
							case Utils.FileType.DAT_PNG:
							case Utils.FileType.DAT_SVGPNG:
							case Utils.FileType.DAT_METAPNG:
								bitmap.Save(ms, ImageFormat.Png);
								break;
						}
						// The memory stream is handed to the Aspose image as its source and is not
						// disposed here.
						Aspose.Pdf.Image image = new Aspose.Pdf.Image { ImageStream = ms };

						// width, height - converted to PDF points
						decimal pageWidth = Common.Pixels2PDF(bitmap.Width, Common.DPItoValidValue((decimal)bitmap.HorizontalResolution));
						// Size in inches is pixels divided by DPI after DPItoValidValue adjusts
						// the resolution. For example, 1700 pixels at 200 DPI is 8.5 inches, and
						// Pixels2PDF turns that into PDF units.
						decimal pageHeight = Common.Pixels2PDF(bitmap.Height, Common.DPItoValidValue((decimal)bitmap.VerticalResolution));
						PDFPage.PageInfo.Width = (double)pageWidth;
						PDFPage.PageInfo.Height = (double)pageHeight;

						// Zero margins let the image cover the whole page that was sized to it.
						PDFPage.PageInfo.Margin.Bottom = 0;
						PDFPage.PageInfo.Margin.Top = 0;
						PDFPage.PageInfo.Margin.Right = 0;
						PDFPage.PageInfo.Margin.Left = 0;

						//Add Image to PDF Page paragraph collection
						PDFPage.Paragraphs.Add(image);
					}
					// The stream argument is null because the whole document already lives in
					// memory.
					myDoc = new CAsposePDFDOCHolder(pdfDoc, null, sLogFilePath);
					if (!myDoc.Validate())
						return Utils.RC.LOADENGINE_IO_UNSUPPORTED_FILE;

					// Saving into a discarded memory stream forces a full write of the built
					// document, so any save failure throws now and is mapped to a return code.
					using (MemoryStream stowMemStream = new MemoryStream())
					{
						// should be worked fine, because various image formats now produce the indentical streams.
						myDoc.m_PdfDoc.Save(stowMemStream);
					}
				}
			}
			catch (Exception ex)
			{
				Logging.ErrorMsgToLog(sLogFilePath, "AsposePDFFileLoaders.LoadImageFileViaStream('" + sFile + "') throws an exception: '" + ex.Message + "'");
				// The holder may or may not exist at this point, so the ?. closes it only when it
				// does.
				myDoc?.Close();

				return LoadFileExceptionToRetcode(ex, sFile, sLogFilePath);
			}
			return Utils.RC.Success;
		}
		
		/// <summary>
		/// Validates the path, detects the file type and sends the file to the matching loader. It
		/// then checks the result, and when the PDF carries an XFA form it switches the form type
		/// to Standard. The password is used only by the PDF branch.
		/// </summary>
		private static Utils.RC OpenFile(String sFile, String sPassword, ITaskProc.CLoadingSettings loadingSettings, ref CAsposePDFDOCHolder myDoc, Utils.MacrosWrapper mw, String sLogFilePath, String sHelperFolder)
		{
			Logging.SpannedMsgToLog(sLogFilePath, "AsposePDFFileLoaders.OpenFile() entry");
			// These early returns happen before myDoc is reset, so the caller's myDoc value is
			// left unchanged.
			if (sFile.IsNullOrEmpty())
				return Utils.RC.NO_FILE;

			if (!FileTools.IsFileExists(sFile))
				return Utils.RC.IOPROCTERR_FILE_NOT_FOUND_UNTRUSTED;

			myDoc = null;

			// This default result holds only if a loader call throws past its own catch.
			Utils.RC retCode = Utils.RC.LOADENGINE_IO_UNSUPPORTED_FILE;
			try
			{
				Logging.SpannedMsgToLog(sLogFilePath, "sFile = '" + sFile + "'");

				// The detected type, not any other property of the file, chooses the branch below.
				Utils.FileType nFileType = Common.GetFileType(sFile);
				Logging.SpannedMsgToLog(sLogFilePath, "nFileType = " + nFileType.ToString());
				// Many of the following file formats were determined as supported by Aspose
				// due a close look at class 'LoadOptions' in namespace 'Aspose.Pdf'
				// https://apireference.aspose.com/pdf/java/com.aspose.pdf/LoadOptions
				// But in some cases it is not exactly true and an actual check is required. 
				// As an example PCL and HTM(L) are such cases.
				switch (nFileType)
				{
					// Only the PDF branch receives the password.
					case Utils.FileType.DAT_PDF:
						retCode = OpenPDFFileViaStream(sFile, sPassword, sLogFilePath, ref myDoc);
						break;
					case Utils.FileType.DAT_HTML:
						retCode = LoadHTMLFileViaStream(sFile, loadingSettings, sLogFilePath, ref myDoc);
						break;

					// Both XPS variants share one loader.
					case Utils.FileType.DAT_XPSDOC:
					case Utils.FileType.DAT_XPS2DOC:
						retCode = LoadXPSFileViaStream(sFile, sLogFilePath, ref myDoc);
						break;
					case Utils.FileType.DAT_IMAGEDJVU:	// FileType.DAT_DJVU
						retCode = LoadDjVuFileViaStream(sFile, sLogFilePath, ref myDoc);
						break;
					case Utils.FileType.DAT_EPUB:
						retCode = LoadEpubFileViaStream(sFile, sLogFilePath, ref myDoc);
						break;
					case Utils.FileType.DAT_MARKDOWN:	// FileType.DAT_MD
						retCode = LoadMdFileViaStream(sFile, sLogFilePath, ref myDoc);
						break;
					case Utils.FileType.DAT_MHTDOC:	// FileType.DAT_MHT
						retCode = LoadMhtFileViaStream(sFile, sLogFilePath, ref myDoc);
						break;
					case Utils.FileType.DAT_OFD:
						retCode = LoadOfdFileViaStream(sFile, sLogFilePath, ref myDoc);
						break;
					case Utils.FileType.DAT_PCLXLDOC:
						retCode = LoadPclFileViaStream(sFile, sLogFilePath, ref myDoc);
						break;
					case Utils.FileType.DAT_PSDOC:	// FileType.DAT_PS
						retCode = LoadPsFileViaStream(sFile, sLogFilePath, ref myDoc);
						break;
					case Utils.FileType.DAT_RTFDOC:	// FileType.DAT_RTF
						retCode = LoadRtfFileViaStream(sFile, sLogFilePath, ref myDoc);
						break;
					case Utils.FileType.DAT_SVG:
						retCode = LoadSvgFileViaStream(sFile, sLogFilePath, ref myDoc);
						break;
					case Utils.FileType.DAT_TEXT:	// FileType.DAT_TXT
						retCode = LoadTextFileViaStream(sFile, sLogFilePath, ref myDoc);
						break;
					case Utils.FileType.DAT_XML:
						retCode = LoadXmlFileViaStream(sFile, sLogFilePath, ref myDoc);
						break;
					case Utils.FileType.DAT_CORELDRAW_X8:	// FileType.DAT_CDR
						retCode = LoadCdrFileViaStream(sFile, sLogFilePath, ref myDoc);
						break;
					case Utils.FileType.DAT_CGM:
						retCode = LoadCgmFileViaStream(sFile, sLogFilePath, ref myDoc);
						break;

					// These raster types are re-encoded frame by frame by the bitmap loader rather
					// than read by an Aspose load option.
					case Utils.FileType.DAT_IMAGENJPEG2000:	// FileType.DAT_IMAGEJPEG
					case Utils.FileType.DAT_IMAGETIFF:	// FileType.DAT_TIFF
					case Utils.FileType.DAT_PNG:
					case Utils.FileType.DAT_SVGPNG:
					case Utils.FileType.DAT_METAPNG:
						retCode = LoadImageFileViaStream(sFile, sLogFilePath, ref myDoc);
						break;
					// Unsupported types return at once, skipping the validation and XFA steps
					// below.
					default:
						return Utils.RC.IOPROCTERR_NOT_SUPP_FORMAT_UNTRUSTED;
				}
			} catch (Exception ex) {
					Logging.ErrorMsgToLog(sLogFilePath, "AsposePDFFileLoaders.OpenFile('" + sFile + "') throws an exception: '" + ex.Message + "'");
					retCode = Utils.RC.LOADENGINE_IO_UNSUPPORTED_FILE;
			}

			if (retCode != Utils.RC.Success)
				return retCode;

			// Every loader that returned Success has set myDoc, so Validate is called on a
			// non-null holder here.
			if (!myDoc.Validate())
				return Utils.RC.LOADENGINE_IO_UNSUPPORTED_FILE;

			// Documents without XFA are finished at this point.
			if (!myDoc.m_PdfDoc.Form.HasXfa)
				return Utils.RC.Success;		// defualt behaviour, if there is no XFA content

			Logging.WarningMsgToLog(sLogFilePath, "This document is a dynamic XFA form!");
			// If forcing the Standard form type throws, the load counts as unsupported, and myDoc
			// stays assigned without being closed.
			try
			{
				// Aspose can't work with XFA Dynamic.
				// Read: https://reference.aspose.com/pdf/net/aspose.pdf.forms/formtype/
				// There are many malformed XFA forms.
				// As an operative decision a malformed XFA form will be treated as static AcroForm. And vise versa.
				myDoc.m_PdfDoc.Form.Type = Aspose.Pdf.Forms.FormType.Standard;
			}
			catch (Exception ex)
			{
				Logging.ErrorMsgToLog(sLogFilePath, "AsposePDFFileLoaders.OpenFile('" + sFile + "') throws an exception: '" + ex.Message + "'");
				return Utils.RC.LOADENGINE_IO_UNSUPPORTED_FILE;
			}
			return Utils.RC.Success;
		}

		/// <summary>
		/// Opens a possibly encrypted source. It tries an empty password first, and only a
		/// wrong-password result leads to trying the candidates. sSrcPwdValue is set to the
		/// password that worked, and stays null when no password was needed or none worked.
		/// </summary>
		public static Utils.RC OpenEncriptedPDF(String sFile, ITaskProc.CLoadingSettings loadingSettings, HashSet<string> saPassword, ref CAsposePDFDOCHolder myDoc,
			Utils.MacrosWrapper mw, ref String sSrcPwdValue, String sLogFilePath, String sHelperFolder)
		{
			Logging.SpannedMsgToLog(sLogFilePath, "AsposePDFFileLoaders.OpenEncriptedPDF() entry");
			// firstly try to open the pdf file as is
			sSrcPwdValue = null;
			// Each attempt goes through the full OpenFile path, including the file-existence and
			// type checks.
			Utils.RC retCode = OpenFile(sFile, "", loadingSettings, ref myDoc, mw, sLogFilePath, sHelperFolder);
			// Only the wrong-password code continues to the candidate loop. Success and every
			// other error return immediately.
			switch (retCode)
			{
				case Utils.RC.Success:
					sSrcPwdValue = null;	// no pwd candidate here - we opened just an unenctypted PDF source
					return retCode;

				case Utils.RC.IOPROCTERR_IO_WRONGPASSWORD:
					break;
				default:
					// any error like IOPROCTERR_NOT_SUPP_FORMAT_UNTRUSTED is considered as an error
					return retCode;
			}

			// With no candidate set, the wrong-password code is returned. An empty set ends with
			// the same code after the loop.
			if (saPassword == null)
				return retCode;

			//open file with password
			foreach (string pwd in saPassword)
			{
				// HashSet enumeration order is not defined, so candidates are tried in no
				// particular sequence, and each try reopens the file.
				retCode = OpenFile(sFile, pwd, loadingSettings, ref myDoc, mw, sLogFilePath, sHelperFolder);
				if (Utils.RC.IOPROCTERR_IO_WRONGPASSWORD == retCode)
					continue;

				// Any error other than a wrong password ends the search and is returned as is.
				if (retCode != Utils.RC.Success)
					break;

				// Only a successful open records the password. The loop stops at the first match.
				sSrcPwdValue = pwd;		// Yes !!! The corresponding password was found to encrypted the doc.
				break;
			}
			// When every candidate is rejected, this is still the wrong-password code and
			// sSrcPwdValue remains null.
			return retCode;
		}

	}
}

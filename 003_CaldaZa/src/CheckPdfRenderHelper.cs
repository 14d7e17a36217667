/*--------------------------------------------------------------
CheckPdfRenderHelper.Check is used for the CheckPdfRender verb.
Checks renderability of all pages
*/

using System;
using Patagames.Pdf.Enums;
using Patagames.Pdf.Net;
using Retcode = Utils.RC;

public static class CheckPdfRenderHelper
{
	/// <summary>
	/// Always saves the result file at the given path; the Retcode in the file matches the returned
	/// value except when the process dies mid-run.
	/// </summary>
	public static Retcode Check(string resultIniFilepath, Utils.IniFile ini)
	{
		/* An empty IniFile is created with two results entries: 'Retcode' and 'ResultText'
		 * (which will normally be overwritten in this function).
		 * In the meantime (until the IniFile will be saved to file), substitute 'Retcode' with OBRAVIA_OperationWasTerminated.
		 * If nothing should happen anymore, OBRAVIA_OperationWasTerminated will be saved as Retcode.
		 */
		var resultIni = new Utils.IniFile();
		// The result file is written before any work starts, so a crash or kill leaves
		// OBRAVIA_OperationWasTerminated as the recorded Retcode.
		resultIni.SetInt("Result", "Retcode", (int)Retcode.OBRAVIA_OperationWasTerminated);
		resultIni.SaveToFile(resultIniFilepath);
		var retcode = Retcode.InternalError;
		try
		{
			try {
				// A license failure returns PdfRenderFailed; the finally block still saves the
				// file with the ResultText set here.
				PdfCommon.Initialize(CaldaZa._3rdParityLicenses.sPDFiumLicenseKey, null, null); 
			}
			catch (Exception exception) { 
				resultIni.SetString("Result", "ResultText", "Pdfuim set license failed: " + exception.Message );
				return retcode = Retcode.PdfRenderFailed;
			}
			
			using (var document = PdfDocument.Load(ini.GetString("Query", "Filepath", "")))
			{
				// One 300x300 bitmap is reused for every page; only whether rendering throws
				// matters, not the pixels.
				using (var dstBitmap = new PdfBitmap(300, 300, true)) {
					for (int pageIndex = 0; pageIndex < document.Pages.Count; pageIndex++)
						using (var page = document.Pages[pageIndex]) {
							page.Render(dstBitmap, 0, 0, 300, 300, PageRotate.Normal, RenderFlags.FPDF_ANNOT);
						}
				}
			}
			// Success is reached only when every page renders without an exception; a document
			// with zero pages also counts as success.
			return retcode = Retcode.Success;
		}
		catch (Exception exception)
		{
			resultIni.SetString("Result", "ErrorDetails", exception.ToString());
			// Load or render exceptions are reported with this code and the full exception text in
			// ErrorDetails.
			retcode = Retcode.JpgImageProcessingFailed;
		}
		finally
		{
			resultIni.SetInt("Result", "Retcode", (int)retcode);
			resultIni.SaveToFile(resultIniFilepath);
		}
		return retcode;
	}
}

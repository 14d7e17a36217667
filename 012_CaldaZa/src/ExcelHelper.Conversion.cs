/*
 * Converts an open Excel workbook, held as a dynamic COM object, into another file type and
 * changes its page setup. ConvertFileInternal chooses the output from the exact runtime type of
 * the save settings. PDF and XPS go to DoExport. XLSX and text go to DoSaveAs with the Excel file
 * format code shown beside each call. DoSaveAs builds the target path, saves, and appends an entry
 * to the shared output file list in dataExchange. ChangeWBPageSetup turns print communication off,
 * applies the settings to each visible worksheet, then turns it back on.
 */
using System;
using static CaldaZa.ITaskProc;
using System.Drawing.Printing;

namespace CaldaZa
{
    internal partial class ExcelHelper : CPrintingBase
    {
		// related to saving as each specific output file
		// this function can be called multiple times for different types of output files
		private Utils.RC DoSaveAs(dynamic excelDoc, ref ITaskProc.Convert_DataExchange dataExchange, int outFileType, string sOutFileExt)
		{
            ITaskProc.CSaveSettings ss = (ITaskProc.CSaveSettings)dataExchange.SaveSettings;
            string sOutFile = null;

            // The workbook is saved only when GenerateFilePath returns true and fills sOutFile.
            // The overwrite setting and the output folder come from the save settings.
            if (Common.GenerateFilePath(
                new PathGeneratorInfo(
                    ss.nOverwriteExistingFile,
                    dataExchange.sFile,
                    sOutFileExt,
                    0,
                    ss.sOutFolder,
                    0,
                    "", ""),
                m_logFilepath, dataExchange.mw, ref sOutFile, 218))
            {
                excelDoc.SaveAs(sOutFile, outFileType);
                // The length is read after SaveAs, so it is the size of the written file. In the
                // else branch the entry is still added, but with length 0.
                dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(
                                                            sOutFile, FileTools.GetFileLength(sOutFile),
                                                            new DateTime(), dataExchange.mw.Clone(), 0, new DateTime(), -1));

            }
            else
                dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(
                                                            sOutFile, 0, new DateTime(),
                                                            dataExchange.mw.Clone(), 0, new DateTime(), -1));

			// eOK is returned from both branches, so a path that could not be generated shows only
			// as a zero-length entry in the list.
			return Utils.RC.eOK;
		}

		// Utility function to convert an file into a different type of output file
		private Utils.RC ConvertFileInternal(dynamic excelDoc, ITaskProc.Convert_DataExchange dataExchange)
        {
			LogMethodEntry();

			string sOutFileExt = Common.GetFileExt(dataExchange.SaveSettings);
			// A null extension ends the call before any Excel method runs.
			if (sOutFileExt == null) return Utils.RC.eCaldaZa_UnknownError_in_ConvertFile;

			try
			{
				// The comparison is by exact type, so a subclass of one of these settings types
				// falls through to UnknownType.
				Type t = dataExchange.SaveSettings.GetType();
				if (t == typeof(ITaskProc.CPDFSaveSettings))
				{
					// PDF EXPORT
					return DoExport(excelDoc, ref dataExchange, /*xlTypePDF*/0, sOutFileExt);
				}
				else if (t == typeof(ITaskProc.CXPSSaveSettings))
				{
					// XPS EXPORT
					return DoExport(excelDoc, ref dataExchange, /*xlTypeXPS*/1, sOutFileExt);
				}
				else if (t == typeof(ITaskProc.CXLSXSaveSettings))
					// CONVERT TO XLSX
					return DoSaveAs(excelDoc, ref dataExchange, /*xlOpenXMLWorkbook*/51, sOutFileExt);
				else if (t == typeof(ITaskProc.CTEXTSaveSettings))
					// CONVERT TO TEXT
					return DoSaveAs(excelDoc, ref dataExchange, /*xlUnicodeText*/42, sOutFileExt);
				else
					return Utils.RC.eCaldaZa_UnknownType_in_ConvertFile;
			}
			catch (Exception ex)
            {
                // COM errors raised during export or save end here and are logged with the source
                // file name.
                LogException(ex, dataExchange.sFile);
                return Utils.RC.eCaldaZa_Error_in_doConvertFile;
            }
        }

		private bool ChangeWBPageSetup(dynamic excelDoc, string sPrinterName, int nPaperSizeID, ITaskProc.EPageOrientation nPageOrientation, ITaskProc.EScaleMode nScaleMode, int nZoomPercent, ITaskProc.EPrinterColorMode nColorMode)
		{
			try
			{
				// Page setup changes are applied while print communication is off and take effect
				// when it is set back to true.
				excelDoc.Application.PrintCommunication = false;
				// Only sheets with Visible equal to -1 are changed; all other Visible values are
				// skipped.
				foreach (dynamic wsheet in excelDoc.Worksheets)
					// Invisible Worksheet's are (seemingly?) removed when converting!
					if (wsheet.Visible == -1 /* xlSheetVisible */)
						ChangeWSPageSetup(
							wsheet,
							sPrinterName,
							nPaperSizeID,
							nPageOrientation,
							nScaleMode,
							nZoomPercent,
							nColorMode);
				excelDoc.Application.PrintCommunication = true;
			}
			catch (Exception ex)
			{
				LogException(ex, null);
				// Any exception, including one from a single sheet, makes the whole call return
				// false.
				return false;
			}
			return true;
		}
	}

}

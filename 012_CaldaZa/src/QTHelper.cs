/*
 * Converts an HTML file to PDF by running html2pdf.exe, which must sit beside the executing
 * assembly, and adds the produced file to the exchange's output list. It also reports which
 * procedure, external app and file types the helper supports. Both ConvertFile and FillHelperInfo
 * return HelperNotFound when that executable is absent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Utils;
namespace CaldaZa
{
	public class QTHelper : CHelperBase
	{
		private const string m_HTM2PDF_exe = "html2pdf.exe";

		/// <summary>
		/// Fallback page size when neither the save settings nor the loading settings give a
		/// positive dimension; 8.27 by 11.69 is A4 in inches.
		/// </summary>
		private ITaskProc.CPageSize a4PageSize = new ITaskProc.CPageSize
		{
			width = 8.27m,
			height = 11.69m
		};

		public QTHelper(string helperFolder, ITaskProc.CGlobalSettings gs, CPrintersAbilities pa)
		{
			InitHelperBase(GetType().Name, helperFolder, gs, pa);
		}

		public override void Dispose()
		{
		}

		public override RC ConvertFile(ref ITaskProc.Convert_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
		{
			LogMethodEntry();
			string text = Path.Combine(LongPath.GetDirectoryName(Assembly.GetExecutingAssembly().Location), m_HTM2PDF_exe);
			if (text.IsNullOrEmpty())
			{
				return RC.HelperNotFound;
			}
			if (!CFileTools.IsFileExists(text))
			{
				return RC.HelperNotFound;
			}
			InfoLog("sHtml2PdfPath = '" + text + "'");
			string fileExt = CCommon.GetFileExt(dataExchange.SaveSettings);
			if (fileExt == null)
			{
				return RC.UnknownOutputFormat;
			}
			// Assumes SaveSettings is a PDF settings object; any other type makes this cast throw.
			ITaskProc.CPDFSaveSettings cPDFSaveSettings = (ITaskProc.CPDFSaveSettings)dataExchange.SaveSettings;
			CPathGeneratorInfo cPathGeneratorInfo = new CPathGeneratorInfo(cPDFSaveSettings.nOverwriteExistingFile, dataExchange.sFile, fileExt, 0, cPDFSaveSettings.sOutFolder, 0, "");
			string outputFilePath = null;
			// When path generation returns false, the target path is recorded with length 0 and
			// Success is returned without running the converter.
			if (!CCommon.GenerateFilePath(cPathGeneratorInfo, m_logFilepath, dataExchange.mw, ref outputFilePath))
			{
				dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(outputFilePath, 0L, default(DateTime), dataExchange.mw.Clone(), 0, default(DateTime)));
				return RC.Success;
			}
			decimal num = cPDFSaveSettings.pageCreationWidth;
			decimal num2 = cPDFSaveSettings.pageCreationHeight;
			ITaskProc.CPageSize cPageSize = (ITaskProc.CPageSize)ls.GetValue("PDF.FromHtmlPageSize");
			// Each dimension is resolved on its own in the order save settings, then
			// "PDF.FromHtmlPageSize", then A4. For example, width 0 with a configured width of 0
			// gives 8.27, while height 5 is kept as 5.
			if (num <= 0m)
			{
				num = ((cPageSize.width > 0m) ? cPageSize.width : a4PageSize.width);
			}
			if (num2 <= 0m)
			{
				num2 = ((cPageSize.height > 0m) ? cPageSize.height : a4PageSize.height);
			}
			// Arguments are the quoted input path, the quoted output path, the width and the
			// height. The comma-to-dot replace keeps decimals culture-neutral, so "8,27" becomes
			// "8.27".
			string parameters = "\"" + dataExchange.sFile + "\" \"" + outputFilePath + "\" " + num.ToString().Replace(',', '.') + " " + num2.ToString().Replace(',', '.');
			int num3 = CCommon.CallExecutable(text, parameters, useShellExecute: true, globalSettings.nTimeoutInMilliseconds);
			if (num3 != 0)
			{
				InfoLog("CallExecutable() exit code value is: " + num3);
				return RC.ConvertFailed;
			}
			// A zero exit code alone is not enough: the output file must also appear within the
			// timeout before its length is recorded and Success returned.
			if (CCommon.WaitForOutputFileCreation(outputFilePath, globalSettings.nTimeoutInMilliseconds))
			{
				dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(outputFilePath, CFileTools.GetFileLength(outputFilePath), default(DateTime), dataExchange.mw.Clone(), 0, default(DateTime)));
				return RC.Success;
			}
			return RC.ConvertFailed;
		}

		public override RC FillHelperInfo(AppsInfo appInfo, ITaskProc.CHelperInfo dataExchange, ITaskProc.CLoadingSettings ls)
		{
			switch (dataExchange.procedureID)
			{
			case ITaskProc.EProcID.Convert:
				// The external app ID is set before the executable check, so it stays filled in
				// even when HelperNotFound is returned.
				dataExchange.externalAppsIDs = new List<ITaskProc.EAppID>
				{
					ITaskProc.EAppID.Html2Pdf
				};
				string html2PdfPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), m_HTM2PDF_exe);
				if (html2PdfPath.IsNullOrEmpty())
				{
					return RC.HelperNotFound;
				}
				if (!CFileTools.IsFileExists(html2PdfPath))
				{
					return RC.HelperNotFound;
				}
				dataExchange.srcFilesList = new List<ITaskProc.EFileType>
				{
					ITaskProc.EFileType.HTM
				};
				dataExchange.dstFilesList = new List<ITaskProc.EFileType>
				{
					ITaskProc.EFileType.PDF
				};
				return RC.Success;
			default:
				return RC.WrongProc;
			}
		}
	}
}

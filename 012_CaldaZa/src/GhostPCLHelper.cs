/*
 * Converts a print file to PDF or TIFF by running an external GhostPCL executable whose path comes
 * from the loading settings. ConvertFile checks the executable, builds PJL and device options from
 * the settings, reserves an output path, runs the tool and records the produced file in
 * dataExchange.saOutFilesList. FillHelperInfo reports PCL as the source type and PDF and TIFF as
 * the targets.
 */
using System;
using System.Collections.Generic;
using Utils;

namespace CaldaZa
{
public	class GhostPCLHelper : CHelperBase
{
	public GhostPCLHelper (string helperFolder, ITaskProc.CGlobalSettings gs,
			CPrintersAbilities pa)
	{
		InitHelperBase (this.GetType ().Name, helperFolder, gs, pa);
	}

	//---------------------------------------------------------------
	override public void Dispose()
	{
	}

	//---------------------------------------------------------------
	//EXECUTION: Convert file
	public	override Utils.RC ConvertFile (
			ref ITaskProc.Convert_DataExchange dataExchange,
		ITaskProc.CLoadingSettings ls)
	{
		LogMethodEntry ();

		// A missing or unset executable is reported as an unsupported external application rather
		// than as a conversion failure.
		string gpclPath = (string)ls.GetValue("PCL.GhostPCLPath");

        if (gpclPath.IsNullOrEmpty())
            return RC.eEC_ExternalApplicationNotSupported;

        if (!FileTools.IsFileExists(gpclPath))
            return RC.eEC_ExternalApplicationNotSupported;

        InfoLog("sGhostPCLPath = '" + gpclPath + "'");


		// -dNOPAUSE and -dBATCH make the tool run all pages and exit without prompting, so
		// CallExecutable can return.
		String args = "-dNOPAUSE -dBATCH";

		int linesPerPage = (int)ls.GetValue("PCL.LinesPerPage");
		// A positive value becomes a PJL option, e.g. 60 gives -J"@PJL SET FORMLINES=60"; zero or
		// a negative value leaves the tool's default.
		if (linesPerPage > 0)
			args += " -J\"@PJL SET FORMLINES=" + linesPerPage.ToString() + "\"";

        

		int plotterPaperWidth, plotterPaperHeight;
		string plotterPaperMediaName;
		bool isPLTDimDetectAndApply = (bool)ls.GetValue("PCL.DetectPLTFileDimension");

		// The paper size is added only when the setting is on, the lower-cased extension is plt
		// and the dimensions in decipoints can be read; if reading fails, conversion continues
		// without size options.
		if (isPLTDimDetectAndApply
			&& Utils.FSExtensions.GetExtLower(dataExchange.sFile) == "plt"
			&& Utils.FileFormatExtensions.TryGetPLTFileDimensionInDecipoints(dataExchange.sFile, out plotterPaperWidth, out plotterPaperHeight, out plotterPaperMediaName))
			args += string.Format(" -J\"@PJL Set PAPERWIDTH={0}\" -J\"@PJL Set PAPERLENGTH={1}\"", plotterPaperWidth, plotterPaperHeight);

        string ext = Common.GetFileExt(dataExchange.SaveSettings);
		if (ext == null)
			return RC.eEC_SubtaskFailed;

		ITaskProc.CSaveSettings saveSettings = (ITaskProc.CSaveSettings) dataExchange.SaveSettings;
        PathGeneratorInfo pgInfo = new PathGeneratorInfo(
				    saveSettings.nOverwriteExistingFile,
					dataExchange.sFile,
                    ext,
					0,
					saveSettings.sOutFolder,
					0);
		string outPath = null;
		// A false result means the target exists and must not be overwritten, so that file is
		// listed as the output and the tool is not run.
		if (!Common.GenerateFilePath(pgInfo, this.m_logFilepath, dataExchange.mw, ref outPath, AppId.GhostPCL))
		{
			// File already exists -> NOT overwrite:
			dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(outPath, mw: dataExchange.mw.Clone()));
			return RC.eEC_OK;
		}

		//Output file type
		Type saveType = dataExchange.SaveSettings.GetType ();
		// The type test is exact, so subclasses fall through to OperationNotSupported. It runs
		// only after the output path has been generated.
		if (saveType == typeof(ITaskProc.CPDFSaveSettings)) {
			args += " -sDEVICE=pdfwrite";
		} else if (saveType == typeof(ITaskProc.CTIFFSaveSettings)) {
			args += " -sDEVICE=tifflzw";
		} else {
			return RC.eEC_OperationNotSupported;
		}

		args = args + " -sOutputFile=\"" + outPath + "\" \"" + dataExchange.sFile + "\"";

		//CALL
		Int32 ret = Common.CallExecutable (gpclPath, args, true, globalSettings.nTimeoutInMilliseconds, this);
		if (ret != 0) {
			InfoLog ("CallExecutable() exit code value is: " + ret);
			return RC.eEC_ConversionFailed;
		}

		// The file may appear after the process exits, so the method waits for it with the same
		// timeout before recording its length.
		if (Common.WaitForOutputFileCreation (outPath, globalSettings.nTimeoutInMilliseconds)) {
			dataExchange.saOutFilesList.Add (new ITaskProc.CFileData (outPath, FileTools.GetFileLength (outPath), mw: dataExchange.mw.Clone()));
			return RC.eEC_OK;
		} else {
			return RC.eEC_ConversionFailed;
		}

	}//ConvertFile

	//---------------------------------------------------------------
	//run-time info
	public override Utils.RC FillHelperInfo (AppsInfo appInfo, ITaskProc.CHelperInfo dataExchange, 
		ITaskProc.CLoadingSettings ls)
	{
		// Any other procedure ID yields InternalApplicationError; when checkInstalledApps is set,
		// a missing or not-Ready GhostPCL entry aborts before the type lists are filled.
		if (dataExchange.procedureID == ITaskProc.EProcID.ConvertFile)
		{
			// List of external applications
			dataExchange.externalAppsIDs = new List<ITaskProc.EAppID>()
			{
				ITaskProc.EAppID.GhostPCL
			};
			// Proc info
			if (dataExchange.checkInstalledApps)
			{
				AppsInfo.AppItemInfo appItemInfo = appInfo.GetAppInfo(AppId.GhostPCL);
				if (appItemInfo == null || appItemInfo.status != AppStatus.Ready)
					return RC.eEC_ExternalApplicationNotSupported;
			}
			dataExchange.srcFilesList = new List<ITaskProc.EFileType>(1) { ITaskProc.EFileType.Pcl };
			dataExchange.dstFilesList = new List<ITaskProc.EFileType>(2) { ITaskProc.EFileType.Pdf, ITaskProc.EFileType.Tiff };

			return RC.eEC_OK;

		}
		return RC.eEC_InternalApplicationError;
	}


}//GhostPCLHelper
}//CaldaZa

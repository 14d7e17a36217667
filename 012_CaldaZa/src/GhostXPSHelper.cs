/*
 * Converts XPS documents to PDF by running a GhostXPS executable whose path is set in the loading
 * settings. ConvertFile checks the executable, reserves an output path, confirms that the target
 * is PDF, runs the tool with the pdfwrite device and lists the result in
 * dataExchange.saOutFilesList. FillHelperInfo reports XPS as the source type and PDF as the
 * target.
 */
using System;
using System.Collections.Generic;
using Utils;

namespace CaldaZa
{
public	class GhostXPSHelper : CHelperBase
{
	public GhostXPSHelper (string helperFolder, ITaskProc.CGlobalSettings gs,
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

        string gxpsPath = (string)ls.GetValue("XPS.GhostXPSPath");
        
        // An unset path or a file that is not on disk is reported as an unsupported external
        // application.
        if (gxpsPath.IsNullOrEmpty())
            return RC.eEC_ExternalApplicationNotSupported;

        if (!FileTools.IsFileExists(gxpsPath))
            return RC.eEC_ExternalApplicationNotSupported;

        InfoLog("sGhostXPSPath = '" + gxpsPath + "'");

        // Each appended option brings its own leading space, so the command line starts with a
        // space before -sDEVICE.
        string args = "";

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
		// A false result means an existing target must be kept, so it is reported as the output
		// and the call returns OK without converting.
		if (!Common.GenerateFilePath(pgInfo, this.m_logFilepath, dataExchange.mw, ref outPath, AppId.GhostPCL))
		{
			// File already exists -> NOT overwrite:
			dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(outPath, mw: dataExchange.mw.Clone()));
			return RC.eEC_OK;
		}

		//Output file type
		if (dataExchange.SaveSettings.GetType() == typeof(ITaskProc.CPDFSaveSettings))
		{
			// Only an exact CPDFSaveSettings target is accepted. This check runs after the output
			// path has already been generated.
			args += " -sDEVICE=pdfwrite";
		}
		else
		{
		    return RC.eEC_OperationNotSupported;
		}

		// Output and input paths are quoted so that paths with spaces stay single arguments.
		args = args + " -dNOPAUSE -sOutputFile=\"" + outPath + "\" \"" + dataExchange.sFile + "\"";

		//CALL
		Int32 ret = Common.CallExecutable( gxpsPath , args, true,globalSettings.nTimeoutInMilliseconds, this);
		if (ret != 0)
		{
			InfoLog("CallExecutable() exit code value is: " + ret);
		    return RC.eEC_ConversionFailed;
		}

		// The file must appear within the configured timeout, and it is then recorded with its
		// length and a cloned mw.
		if (Common.WaitForOutputFileCreation(outPath, globalSettings.nTimeoutInMilliseconds))
		{
			dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(outPath, FileTools.GetFileLength(outPath), mw: dataExchange.mw.Clone()));
			return RC.eEC_OK;
		}
		else
		{
		    return RC.eEC_ConversionFailed;
		}

	}//ConvertFile

	//---------------------------------------------------------------
	//run-time info
	public	override Utils.RC FillHelperInfo (AppsInfo appInfo, ITaskProc.CHelperInfo dataExchange, 
		ITaskProc.CLoadingSettings ls)
	{
		// Other procedure IDs return InternalApplicationError. The GhostXPS readiness check runs
		// only when checkInstalledApps is set.
		if (dataExchange.procedureID == ITaskProc.EProcID.ConvertFile)
		{
			// List of external applications
			dataExchange.externalAppsIDs = new List<ITaskProc.EAppID>(1)
			{
				ITaskProc.EAppID.GhostXPS
			};
			// Proc info
			if (dataExchange.checkInstalledApps)
			{
				AppsInfo.AppItemInfo appItemInfo = appInfo.GetAppInfo(AppId.GhostXPS);
				if (appItemInfo == null || appItemInfo.status != AppStatus.Ready)
					return RC.eEC_ExternalApplicationNotSupported;
			}
			dataExchange.srcFilesList = new List<ITaskProc.EFileType>(1) { ITaskProc.EFileType.Xps };
			dataExchange.dstFilesList = new List<ITaskProc.EFileType>(1) { ITaskProc.EFileType.Pdf };
			return RC.eEC_OK;
		}
		return RC.eEC_InternalApplicationError;
	}
}//GhostXPSHelper
}//CaldaZa

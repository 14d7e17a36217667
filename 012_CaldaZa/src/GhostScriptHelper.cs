/*
 * Converts PostScript to PDF with a locally installed Ghostscript console executable, whose path
 * is found at run time rather than read from settings. GetGhostScriptExePath tries a location
 * derived from one uninstall string paired with gswin64c.exe, then one paired with gswin32c.exe,
 * and finally falls back to AppsInfo. ConvertFile runs the executable found this way with the
 * pdfwrite device and records the produced file. FillHelperInfo reports PS as the source type and
 * PDF as the target.
 */
using System;
using System.Collections.Generic;
using Utils;

namespace CaldaZa
{
	public class GhostScriptHelper : CHelperBase
	{
		public GhostScriptHelper(string helperFolder, ITaskProc.CGlobalSettings gs,
			CPrintersAbilities pa)
		{
			InitHelperBase(this.GetType().Name, helperFolder, gs, pa);
		}

		//---------------------------------------------------------------
		override public void Dispose() {}

		/// <summary>
		/// Builds the path of an executable relative to the folder of a Windows uninstall string.
		/// </summary>
		/// <param name="sUninstallString">The Windows uninstall string</param>
		/// <param name="sExecFileNmae">The executable path relative to the uninstaller folder</param>
		/// <returns>Executable path if the file exists. Null otherwise.</returns>
		private static string UninstallString2GSPrintPath(string sUninstallString, string sExecFileNmae)
		{
			if (sUninstallString.IsNullOrEmpty())
				return null;

			sUninstallString = sUninstallString.Trim('"');

			String sRes = sUninstallString.Substring(0, sUninstallString.LastIndexOf("\\")) + "\\" + sExecFileNmae;

			if (FileTools.IsFileExists(sRes))
				return sRes;

			return null;
		}//UninstallString2GSPrintPath

		public static string GetGhostScriptExePath()
		{
			// GET path of GhostScript
			string gsPath = UninstallString2GSPrintPath(Common.GetAppUninstallString("GPL Ghostscript", true), @"bin\gswin64c.exe");
			if (gsPath == null)
			{
				gsPath = UninstallString2GSPrintPath(Common.GetAppUninstallString("GPL Ghostscript", false), @"bin\gswin32c.exe");
			}
			// elsewhere: the executable on PATH
			if (gsPath == null)
				gsPath = new AppsInfo().GetAppInfo(AppId.GhostScript)?.path;
			// no GhostScript installed -> EXIT

			if (gsPath.IsNullOrEmpty())
				return null;

			// Only a non-empty path reaches this line, because an empty AppsInfo result is turned
			// into null above and callers need just a null check.
			return gsPath;
		}

		//---------------------------------------------------------------
		//EXECUTION: Convert file
		public override Utils.RC ConvertFile(ref ITaskProc.Convert_DataExchange dataExchange,
											 ITaskProc.CLoadingSettings ls)
		{
			LogMethodEntry();

			// The loading settings are kept in the instance field before any early return.
			this.loadingSettings = ls;

			// Only an exact CPDFSaveSettings target is handled. Any other save type, including a
			// subclass, skips the executable lookup and returns OperationNotSupported.
			if (dataExchange.SaveSettings.GetType() == typeof(ITaskProc.CPDFSaveSettings))
			{
				string gsPath = GetGhostScriptExePath();

				if (gsPath == null)
					return RC.eEC_ExternalApplicationNotSupported;

				InfoLog("sGhostScriptExePath = '" + gsPath + "'");

				// EmbedAllFonts embeds the fonts in the PDF. -dPDFA is added only when the
				// requested PDF format is a PDF/A variant.
				String arg1 = "-dNOPAUSE -dBATCH -sDEVICE=pdfwrite -dEmbedAllFonts=true";

				ITaskProc.CPDFSaveSettings pdfSaveSettings = (ITaskProc.CPDFSaveSettings)dataExchange.SaveSettings;
				if (Utils.FileFormat.PDF.IsPDFA(pdfSaveSettings.pdfFormat))
					arg1 += " -dPDFA";

				string ext = Common.GetFileExt(dataExchange.SaveSettings);
				if (ext == null)
					return RC.eEC_SubtaskFailed;

				PathGeneratorInfo pgInfo = new PathGeneratorInfo(
					pdfSaveSettings.nOverwriteExistingFile,
					dataExchange.sFile,
					ext,
					0,
					pdfSaveSettings.sOutFolder,
					0);
				String outPath = null;
				// When the target exists and must not be overwritten, the existing file is listed
				// as the output with a cloned mw and the call succeeds without running
				// Ghostscript.
				if (!Common.GenerateFilePath(pgInfo, this.m_logFilepath, dataExchange.mw, ref outPath, AppId.GhostPCL))
				{
					// File already exists -> NOT overwrite:
					dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(outPath, mw: dataExchange.mw.Clone()));
					return RC.eEC_OK;
				}

				// Both paths are quoted so that folders containing spaces stay single arguments.
				arg1 = arg1 + " -sOutputFile=\"" + outPath + "\" \"" + dataExchange.sFile + "\"";

				//CALL
				Int32 ret = Common.CallExecutable(gsPath, arg1, true, globalSettings.nTimeoutInMilliseconds, this);
				if (ret != 0)
				{
					InfoLog("CallExecutable() exit code value is: " + ret);
					return RC.eEC_ConversionFailed;
				}

				// The output must appear within the configured timeout before it is listed with
				// its size; otherwise the conversion counts as failed.
				if (Common.WaitForOutputFileCreation(outPath, globalSettings.nTimeoutInMilliseconds))
				{
					dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(outPath, FileTools.GetFileLength(outPath), mw: dataExchange.mw.Clone()));
					return RC.eEC_OK;
				}
				else
				{
					return RC.eEC_ConversionFailed;
				}
			}
			return RC.eEC_OperationNotSupported;
		}//ConvertFile

		//---------------------------------------------------------------
		//run-time info
		public override Utils.RC FillHelperInfo(AppsInfo appInfo, ITaskProc.CHelperInfo dataExchange,
												ITaskProc.CLoadingSettings ls)
		{
			// Only the ConvertFile procedure is described, and any other ID returns
			// InternalApplicationError. The installation check runs only when checkInstalledApps
			// is set.
			if (dataExchange.procedureID == ITaskProc.EProcID.ConvertFile)
			{
				// List of external applications
				dataExchange.externalAppsIDs = new List<ITaskProc.EAppID>()
				{
					ITaskProc.EAppID.GhostScript
				};
				// Proc info
				if (dataExchange.checkInstalledApps)
				{
					AppsInfo.AppItemInfo appItemInfo = appInfo.GetAppInfo(AppId.GhostScript);
					if (appItemInfo == null || appItemInfo.status != AppStatus.Ready)
						return RC.eEC_ExternalApplicationNotSupported;
				}
				dataExchange.srcFilesList = new List<ITaskProc.EFileType>() { ITaskProc.EFileType.Ps };
				dataExchange.dstFilesList = new List<ITaskProc.EFileType>() { ITaskProc.EFileType.Pdf };
				return RC.eEC_OK;
			}
			return RC.eEC_InternalApplicationError;
		}
	}//GhostScriptHelper
}//CaldaZa

/*
 * Prints an HTML file through an external program whose path comes from the "HTML.WBHelperPath"
 * loading setting. The file, printer name and copy count are passed on the command line. The
 * program writes to an old-style log, which is then merged into this helper's log. FillHelperInfo
 * advertises HTM printing and can require Internet Explorer to be reported as installed.
 */
using System.Collections.Generic;
using Utils;
namespace CaldaZa
{
	public class WBHelper : CHelperBase
	{
		public WBHelper(string helperFolder, ITaskProc.CGlobalSettings gs, CPrintersAbilities pa)
		{
			InitHelperBase(GetType().Name, helperFolder, gs, pa);
		}

		public override void Dispose()
		{
		}

		public override RC PrintFile(ref ITaskProc.Print_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
		{
			LogMethodEntry();
			// Stored in the base-class field before any validation, so it is kept even when the
			// call fails.
			loadingSettings = ls;
			string text = (string)loadingSettings.GetValue("HTML.WBHelperPath");
			if (text.IsNullOrEmpty())
			{
				return RC.HelperNotFound;
			}
			if (!CFileTools.IsFileExists(text))
			{
				return RC.HelperNotFound;
			}
			InfoLog("sWBHelperPath = '" + text + "'");
			// Copies must be at least 1 and the printer name must be non-empty; either failure
			// returns PrinterConfigurationFailed.
			if (dataExchange.PrintSettings.nCopies < 1)
			{
				ErrorLog("PrintFile() failed: m_nCopiesToPrint = " + dataExchange.PrintSettings.nCopies);
				return RC.PrinterConfigurationFailed;
			}
			if (dataExchange.PrintSettings.sPrinterName.IsNullOrEmpty())
			{
				ErrorLog("PrintFile() failed: Invalid printer name");
				return RC.PrinterConfigurationFailed;
			}
			// The page range must be non-empty, although it is not included in the command-line
			// arguments below.
			if (dataExchange.PrintSettings.sPageRange.IsNullOrEmpty())
			{
				return RC.PageRangeIsEmpty;
			}
			string oldStyleLogPath = CLogging.GetOldStyleLogPath(m_helperFolder);
			string parameters = "print \"" + dataExchange.sFile + "\" \"" + dataExchange.PrintSettings.sPrinterName + "\" " + dataExchange.PrintSettings.nCopies + " \"" + oldStyleLogPath + "\"";
			int num = CCommon.CallExecutable(text, parameters, useShellExecute: true, globalSettings.nTimeoutInMilliseconds);
			// The old-style log is copied even on success; the last argument flags whether the
			// exit code was nonzero.
			CLogging.CopyOldLog2New(oldStyleLogPath, m_logFilepath, num != 0);
			if (num == 0)
			{
				// Reports the copy count rather than a page count, so a 3-copy job sets
				// nPrintedPages to 3.
				dataExchange.nPrintedPages = dataExchange.PrintSettings.nCopies;
				return RC.Success;
			}
			InfoLog("CallExecutable() exit code value is: " + num);
			return RC.PrintFailed;
		}

		public override RC FillHelperInfo(AppsInfo appInfo, ITaskProc.CHelperInfo dataExchange, ITaskProc.CLoadingSettings ls)
		{
			switch (dataExchange.procedureID)
			{
			case ITaskProc.EProcID.Print:
				dataExchange.externalAppsIDs = new List<ITaskProc.EAppID>
				{
					ITaskProc.EAppID.WBPrint
				};
				// The Internet Explorer check runs only when the caller asks for installed apps to
				// be checked. A missing entry or any status other than Installed returns
				// HelperNotFound.
				if (dataExchange.checkInstalledApps)
				{
					AppsInfo.AppItemInfo appInfo2 = appInfo.GetAppInfo(AppId.IE);
					if (appInfo2 == null || appInfo2.status != AppStatus.Installed)
					{
						return RC.HelperNotFound;
					}
				}
				// Only a source type is declared; no destination list is set for printing.
				dataExchange.srcFilesList = new List<ITaskProc.EFileType>
				{
					ITaskProc.EFileType.HTM
				};
				return RC.Success;
			default:
				return RC.WrongProc;
			}
		}
	}
}

/*
 * Reports which procedures and file types this Excel-backed helper supports, and starts file
 * listing through the shared ProcessFile path. FillHelperInfo chooses source and destination type
 * lists by procedure ID. When installed apps are checked, the detected Excel version decides
 * whether XlsX input and any output types are offered.
 */
using GPInterfaceNET;
using System;
using System.Collections.Generic;

using Utils;
using static CaldaZa.ITaskProc;

namespace CaldaZa
{
internal partial class ExcelHelper : CPrintingBase
{
public override RC GetFilesList(GetList_DataExchange dataExchange, CLoadingSettings ls)
{
	// Set before ProcessFile runs the callback, so the callback works with these settings.
	loadingSettings = ls;
	return ProcessFile(dataExchange, (a, b) => GetFilesListInternal(a, (GetList_DataExchange)b));
}

public override RC FillHelperInfo(Utils.AppsInfo appInfo, CHelperInfo dataExchange, CLoadingSettings ls)
{
	switch (dataExchange.procedureID)
	{
		case EProcID.FilesList2INI:
			dataExchange.srcFilesList = new List<EFileType>() { EFileType.Xls, EFileType.XlsX };
			break;
		case EProcID.GetDocInfo:
		case EProcID.ConvertFile:
		case EProcID.Print:
		case EProcID.PrintSelectSrcTrayByPaperSize:
		case EProcID.PrintInGrayscale:
		case EProcID.PrintPaperSizeID:
		case EProcID.PrintZoomLevel:
		case EProcID.PrintInColor:
			dataExchange.externalAppsIDs = new List<EAppID>() { EAppID.Excel };
			if (dataExchange.checkInstalledApps)
			{
				var v = appInfo.GetAppInfo(Utils.AppId.Excel);
				// A missing or uninstalled Excel fails here, with only externalAppsIDs filled.
				if (v == null || v.status != Utils.AppStatus.Installed)
					return RC.GP0_INTERNAL_NO_OBJECT;

				dataExchange.srcFilesList = new List<EFileType>() { EFileType.Xls, EFileType.Csv, EFileType.Ods };
				// Version 14.0 passes the first test and 12.0 with service pack 2 passes the
				// second. 12.0 with service pack 1 fails, leaving XlsX out and dstFilesList unset.
				if (new Version(12, 0) < v.version || (v.version == new Version(12, 0) && v.servicePack >= 2))
				{
					dataExchange.srcFilesList.Add(EFileType.XlsX);
					dataExchange.dstFilesList = new List<EFileType>() { EFileType.XlsX, EFileType.Text, EFileType.Pdf, EFileType.Xps };
				}
			}
			else
			{
				// With no check, the full type lists are offered.
				dataExchange.srcFilesList = new List<EFileType>() { EFileType.Xls, EFileType.XlsX, EFileType.Ods, EFileType.Csv };
				dataExchange.dstFilesList = new List<EFileType>() { EFileType.XlsX, EFileType.Pdf, EFileType.Xps, EFileType.Text };
			}
			dataExchange.getInfoMode = new List<EGetInfoMode>()
			{
				EGetInfoMode.GetPages
			};
			break;
		default:
			// Any procedure not listed above is reported as unsupported.
			return RC.GP0_SCRIPT_NOT_EXIST;
	}
	return RC.GP0_SUCCESS;
}
};
};

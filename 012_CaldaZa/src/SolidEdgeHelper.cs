/*
 * Converts Solid Edge draft files to PDF and counts their pages by driving a Solid Edge
 * application over COM. Each public entry point goes through ProcessFile, which makes sure a live
 * server is connected, opens the source document, runs a per-operation callback and then closes
 * the document. The COM server is kept in m_COMSrv between calls, so one application instance
 * serves many files until Dispose. Page counting has no direct route: the drawing is first
 * exported to a temporary PDF, and m_PDFHelper reads that PDF, so m_PDFHelper must be assigned
 * before pages are counted.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Utils;
using SeConstants = Interop.SolidEdgeFrameworkSupport.Constants;

namespace CaldaZa
{
	internal class SolidEdgeHelper : CHelperBase
	{
		public const string m_sCOMServerID = "SolidEdge.Application";
		private const int m_nPDFSheetOptionsParameter = 172;
		private dynamic m_COMSrv;
		internal CHelperBase m_PDFHelper;
		/// <summary>
		/// Starts true and becomes false only when an already running instance is attached, so
		/// Dispose never quits an application the user had open.
		/// </summary>
		private bool m_bAutoCloseApp = true;

		public SolidEdgeHelper(string helperFolder, ITaskProc.CGlobalSettings gs, CPrintersAbilities pa)
		{
			InitHelperBase(GetType().Name, helperFolder, gs, pa);
		}

		public override void Dispose()
		{
			// Attached instances are left running, and only an instance created by this helper is
			// quit and released.
			if (!m_bAutoCloseApp)
				return;
			if (m_COMSrv == null)
				return;
			try
			{
				m_COMSrv.Quit();
				COMHelper.ReleaseCOMServer(ref m_COMSrv);
			}
            catch (Exception ex)
            {
                LogException(ex);
            }
        }

		private bool Ping(dynamic appServer)
		{
			if (appServer == null)
				return false;
			try
			{
				// Reading any property forces a real COM round trip, so a server that has exited
				// or stopped responding throws here and is reported as dead.
				var nVer = appServer.Version;
			}
			catch (Exception)
			{
				return false; // Cannot ping
			}
			return true;
		}

		private Utils.RC CreateCOMServer(string sCOMServerID, ref dynamic appServer)
		{
			appServer = null;
			// Пытаемся захватить уже запущенный экземпляр SolidEdge вместо запуска нового:
			try
			{
				// Throwing here skips the attach attempt and reuses the catch branch below to
				// launch a new instance instead.
				if (!globalSettings.m_bTryUseActiveComInstance)
					throw new Exception();
				appServer = Marshal.GetActiveObject(sCOMServerID);
				m_bAutoCloseApp = false;
			}
			catch (Exception)
			{
                try
                {
                    Type serverType = Type.GetTypeFromProgID(sCOMServerID);
                    appServer = Activator.CreateInstance(serverType);
                    m_bAutoCloseApp = true;
                }
                catch (Exception ex)
                {
                    LogException(ex);
                    return Utils.RC.cFailedToCreateCOMObject;
                }
			}

			try
			{
				appServer.Activate();
				appServer.DisplayAlerts = false;
			}
			catch (Exception ex)
			{
				LogException(ex);
				// Dispose works on m_COMSrv, which is the same variable as appServer when called
				// from ProcessFile, so a half-started instance launched by this helper is quit
				// here.
				Dispose();
				return Utils.RC.cFailedToOpenApp;
			}
			return Utils.RC.cSuccess;
		}

		private Utils.RC OpenFile(string sFile, out dynamic seDoc)
		{
			seDoc = null;
			string sProgID = string.Empty, sTemplateFile = string.Empty; bool bPrompt = true;
			int nOpenAsReadOnly = 0; bool bActivateBringingToFront = true;
			// http://support.ugs.com/knowledge_base/qa/docs/hlp/6/9/2/690e8c02.htm
			try
			{
				seDoc = m_COMSrv.Documents.Open(sFile, sProgID, sTemplateFile, bPrompt, nOpenAsReadOnly, bActivateBringingToFront);
			}
			catch (Exception ex)
			{
				LogException(ex, sFile);
				return Utils.RC.cFailedToOpenFile;
			}
			if (!COMHelper.ValidateObject(seDoc))
				return Utils.RC.cFailedToOpenFile;
			return Utils.RC.cSuccess;
		}

		private Utils.RC Export(dynamic seDoc, string sOutFile)
		{
			try
			{
				object oRes = null;
				// Saves the current sheet option into oRes so it can be put back after SaveAs and
				// later exports are not affected by this one.
				m_COMSrv.GetGlobalParameter(m_nPDFSheetOptionsParameter, ref oRes);
				switch ((string)loadingSettings.GetValue("CAD.WorksheetName")) // для PDF требуется явное указание листа
				{
					// "*all*" exports every sheet, "*default*" exports only the active sheet, and
					// any other value leaves the option as it was found.
					case "*all*": m_COMSrv.SetGlobalParameter(m_nPDFSheetOptionsParameter,
						SeConstants.SEDraftSaveAsPDFSheetOptionsConstants.seDraftSaveAsPDFSheetOptionsConstantsAllSheets);
						break;
					case "*default*": m_COMSrv.SetGlobalParameter(m_nPDFSheetOptionsParameter,
						SeConstants.SEDraftSaveAsPDFSheetOptionsConstants.seDraftSaveAsPDFSheetOptionsConstantsActiveSheet);
						break;
					default: break;
				}
				seDoc.SaveAs(sOutFile);
				m_COMSrv.SetGlobalParameter(m_nPDFSheetOptionsParameter, oRes);
			}
            catch (Exception ex)
            {
                LogException(ex);
                return Utils.RC.cFailedToConvertFile;
            }
			return Utils.RC.cSuccess;
		}

		private void CloseDoc(ref dynamic seDoc)
		{
			if (!COMHelper.ValidateObject(seDoc))
				return;
			try
			{
				seDoc.Close(false);
				// Forcing a collection and waiting for finalizers releases runtime wrappers still
				// pointing at the closed document.
				GC.Collect();
				GC.WaitForPendingFinalizers();
				seDoc = null;
			}
			catch (Exception ex)
			{
				LogException(ex);
			}
		}
		
		public override Utils.RC CalculateTotalPagesQuantity(ref ITaskProc.GetInfo_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
		{
            loadingSettings = ls;
			// The lambda casts the generic exchange object back to GetInfo_DataExchange;
			// ProcessFile passes it through unchanged.
			return ProcessFile(dataExchange,
				(a, b) => CalculateTotalPagesQuantity(a, (ITaskProc.GetInfo_DataExchange)(b)));
		}
		
		private Utils.RC CalculateTotalPagesQuantity(dynamic seDoc, ITaskProc.GetInfo_DataExchange dataExchange)
		{
			Utils.RC rc = Utils.RC.cUnknownError;
			try
			{
				// Сначало преобразуем в PDF, а затем работу делегируем PDFHelper:
				string outFileName = FileTools.CombinePath(m_helperFolder, FileTools.GetFileName(dataExchange.sFile) + ".pdf");
				string outFilePath = FileTools.CreateUnicueFileName(ref outFileName);
				rc = Export(seDoc, outFilePath);
				if (rc != Utils.RC.cSuccess)
					return rc;
				// Works on a copy with sFile pointing at the exported PDF, so the caller's source
				// path is left as it was.
				ITaskProc.GetInfo_DataExchange pdfInfo = new ITaskProc.GetInfo_DataExchange(dataExchange) { sFile = outFilePath };
				rc = m_PDFHelper.CalculateTotalPagesQuantity(ref pdfInfo, loadingSettings);
                // nPages is copied back only on success, so a failed PDF count leaves the caller's
                // page count untouched.
                if (rc == Utils.RC.cSuccess)
					dataExchange.nPages = pdfInfo.nPages;
			}
			catch (Exception ex)
			{
				LogException(ex, dataExchange.sFile);
				rc = Utils.RC.cFailedToGetInfo;
			}
			return rc;
		}
		
		public override Utils.RC ConvertFile(ref ITaskProc.Convert_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
		{
            loadingSettings = ls;
			return ProcessFile(dataExchange, 
				(a, b) =>
			{
				return ConvertFileInternal(a, (ITaskProc.Convert_DataExchange)(b));
            });
        }
		
		private Utils.RC ConvertFileInternal(dynamic seDoc, ITaskProc.Convert_DataExchange dataExchange)
		{
			string outExt = Common.GetFileExt(dataExchange.SaveSettings);
			if (outExt.IsNullOrEmpty())
				return Utils.RC.cIvalidExportFormat;

			ITaskProc.CSaveSettings abstractSaveSettings = (ITaskProc.CSaveSettings)dataExchange.SaveSettings;
			PathGeneratorInfo pgi = new PathGeneratorInfo(
				abstractSaveSettings.nOverwriteExistingFile,
				dataExchange.sFile,
				outExt,
				nSrcPagesQty: 0,
				sOutFolderPath: abstractSaveSettings.sOutFolder
			);

			string outPath = null;
			// A false result means the target already exists and should be kept, so that path is
			// reported as output with a zero length and no conversion runs.
			if (!Common.GenerateFilePath(pgi, m_logFilepath, dataExchange.mw, ref outPath))
			{	// Требуемый результат уже существует. Действия не требуются.
				// Заполняем список выходных файлов. Считаем требуемый результат получен.
				dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(outPath, 0, default(DateTime), dataExchange.mw.Clone()));
				return Utils.RC.cSuccess;
			}

			Utils.RC rc = Utils.RC.cUnknownError;
			try
			{
				// The exact-type comparison means only CPDFSaveSettings itself is accepted, not a
				// type derived from it, and every other format returns cFileFormatNotSupported.
				if (dataExchange.SaveSettings.GetType() == typeof(ITaskProc.CPDFSaveSettings))
					rc = Export(seDoc, outPath);
				else
					rc = Utils.RC.cFileFormatNotSupported;
			}
			catch (Exception ex)
			{
				LogException(ex, dataExchange.sFile);
				rc = Utils.RC.cFailedToConvertFile;
			}
			// The output entry records the real file length read from disk after a successful
			// export.
			if (rc == Utils.RC.cSuccess)
				dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(outPath, FileTools.GetFileLength(outPath), default(DateTime), dataExchange.mw.Clone()));

			return rc;
		}

		private Utils.RC ProcessFile(ITaskProc.CDataExchange dataExchange, Func<dynamic, ITaskProc.CDataExchange, Utils.RC> fpf)
		{
			Utils.RC rc = Utils.RC.cUnknownError;
            // A failed ping covers both the first call, when m_COMSrv is still null, and a server
            // that died since the last file.
            if (!Ping(m_COMSrv))
            { // Пытаемся запустить новый экземпляр COM-сервера, если не удалось подключиться к существующему.
                rc = CreateCOMServer(m_sCOMServerID, ref m_COMSrv);
                if (rc != Utils.RC.cSuccess)
                {
                    // Failing to start Solid Edge or to open the file marks the task as one
                    // another helper may try, and a failure inside the callback does not set this
                    // flag.
                    dataExchange.bCanTryAnotherHelper = true;
                    return rc;
                }
            }
            dynamic seDoc;
			rc = OpenFile(dataExchange.sFile, out seDoc);
			if (rc != Utils.RC.cSuccess)
			{
				dataExchange.bCanTryAnotherHelper = true;
				return rc;
			}
            rc = fpf(seDoc, dataExchange);
            // The document is closed whatever the callback returned, so a failed export does not
            // leave it open in the shared application.
            CloseDoc(ref seDoc);
			return rc;
		}

		public override Utils.RC FillHelperInfo(Utils.AppsInfo appInfo, ITaskProc.CHelperInfo dataExchange, ITaskProc.CLoadingSettings ls)
		{
			switch (dataExchange.procedureID)
			{
				case ITaskProc.EProcID.GetInfo:
				case ITaskProc.EProcID.Convert:
					dataExchange.externalAppsIDs = new List<ITaskProc.EAppID> { ITaskProc.EAppID.SolidEdge };
					// The installed-app check runs only when requested, so the capability lists
					// below can be filled in without Solid Edge being present.
					if (dataExchange.checkInstalledApps)
					{
						Utils.AppsInfo.AppItemInfo appItem = appInfo.GetAppInfo(Utils.AppId.SolidEdge);
						if (appItem == null || appItem.status != Utils.AppStatus.Installed)
							return Utils.RC.cAppNotInstalled;
					}
					// Both procedures report the same capabilities: DFT sources, PDF output and
					// page counting as the only info mode.
					dataExchange.srcFilesList = new List<ITaskProc.EFileType> { ITaskProc.EFileType.Dft };
					dataExchange.dstFilesList = new List<ITaskProc.EFileType> { ITaskProc.EFileType.Pdf };
					dataExchange.getInfoMode = new List<ITaskProc.EGetInfoMode> { ITaskProc.EGetInfoMode.GetPages };
					return Utils.RC.cSuccess;
				default:
					return Utils.RC.cUnsupportedProcedure;
			}
		}
	}
}

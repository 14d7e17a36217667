/*
 * Drives a CorelDRAW COM automation server to count the pages of vector drawings and to publish
 * them to PDF. Both public operations store the loading settings and go through ProcessFile.
 * ProcessFile reuses the cached server if it still answers, or else tries each ProgID in turn
 * until one starts. It then opens the file, runs the operation's delegate and closes the document.
 * The server object stays in m_COMSrv across calls and is quit and released only in Dispose, while
 * FillHelperInfo reports the supported file types without starting the server.
 */
using System;

namespace CaldaZa
{
	//------------------------------------------------------------------------------

	class CorelDrawHelper : CPrintingBase
	{
		/// <summary>
		/// Cached server shared by every call; null until CreateCOMServer first succeeds.
		/// </summary>
		private dynamic m_COMSrv = null;
		/// <summary>
		/// ProgIDs tried in this order when no live server exists; the first one that can be
		/// created and configured is kept.
		/// </summary>
		private readonly string[] m_sCOMServersIDList =
		{
			"CorelDRAW.Application",
			"CorelDRAWSE.Application"
		};

		//------------------------------------------------------------------------------
		public CorelDrawHelper(string helperFolder, ITaskProc.CGlobalSettings gs,
			CPrintersAbilities pa)
		{
			InitHelperBase(GetType().Name, helperFolder, gs, pa);
		}

		//------------------------------------------------------------------------------
		public override void Dispose()
		{
			// No server was ever started, so there is nothing to quit.
			if (m_COMSrv == null)
				return;

			try
			{
				dynamic appServer = m_COMSrv;

				// Quit is called before the release so the external application is asked to exit,
				// not just dereferenced.
				appServer.Quit();

				COMHelper.ReleaseCOMServer(ref m_COMSrv);
			}
			catch (Exception e)
			{
				// Errors are only logged, so Dispose does not throw from here.
				LogException(e);
			}
		}

		//------------------------------------------------------------------------------
		private bool Ping(dynamic appServer)
		{
			if (appServer == null)
				return false;

			try
			{
				dynamic appSrv = (dynamic)appServer;
				// Reading Visible is a cheap probe of whether the server still responds; any COM
				// exception, such as the application having been closed, makes Ping return false
				// so ProcessFile creates a new server.
				var vis = appSrv.Visible;
			}
			catch (Exception)
			{
				return false;
			}

			return true;
		}

		//------------------------------------------------------------------------------
		private Utils.RC CreateCOMServer(string sCOMServerID, ref object appServer)
		{
			appServer = null;

			try
			{
				// Passing true makes GetTypeFromProgID throw for an unregistered ProgID, so that
				// case ends up in the catch below and the caller moves on to the next ID.
				appServer = Activator.CreateInstance(Type.GetTypeFromProgID(sCOMServerID, true));
			}
			catch (Exception e)
			{
				LogException(e);
				return Utils.RC.enCreateAppSrvFailed;
			}

			try
			{
				dynamic appSrv = appServer;

				// A server that starts but rejects these settings is reported with its own return
				// code, separate from a creation failure.
				appSrv.Visible = false;
				appSrv.StartupMode = 6;
			}
			catch (Exception e)
			{
				LogException(e);
				return Utils.RC.enCreateAppSrvSetParamsFailed;
			}

			return Utils.RC.enOk;
		}

		//------------------------------------------------------------------------------
		private Utils.RC OpenFile(string sFile, out dynamic corelDoc)
		{
			corelDoc = null;

			try
			{
				corelDoc = m_COMSrv.OpenDocument(sFile, 1);
			}
			catch (Exception e)
			{
				LogException(e, sFile);
				return Utils.RC.enOpenFilesFinishedWithNoOutput;
			}

			// A call that returns without throwing but gives an invalid object counts as a failed
			// open.
			if (!COMHelper.ValidateObject(corelDoc))
				return Utils.RC.enOpenFilesFinishedWithNoOutput;

			return Utils.RC.enOk;
		}

		//------------------------------------------------------------------------------
		private void CloseDoc(ref dynamic corelDoc)
		{
			if (!COMHelper.ValidateObject(corelDoc))
				return;

			try
			{
				corelDoc.Close();
				// Releasing and forcing a collection frees the document's COM references now
				// rather than at some later GC.
				System.Runtime.InteropServices.Marshal.FinalReleaseComObject(corelDoc);
				GC.Collect();
				GC.WaitForPendingFinalizers();
				// Nulling through ref clears the caller's variable as well.
				corelDoc = null;
			}
			catch (Exception e)
			{
				LogException(e);
			}
		}

		//------------------------------------------------------------------------------
		private int GetPagesCount(dynamic corelDoc)
		{
			if (corelDoc == null)
				return 0;

			try
			{
				// Any failure while reading the count yields 0 instead of an error code.
				return corelDoc.Pages.Count;
			}
			catch (Exception e)
			{
				LogException(e);
			}

			return 0;
		}

		//------------------------------------------------------------------------------
		private Utils.RC CalculateTotalPagesQuantity(dynamic corelDoc, ITaskProc.GetInfo_DataExchange dataExchange)
		{
			// A document whose pages could not be counted passes 0 to the range calculation; this
			// method always reports enOk.
			dataExchange.nPages = Common.CalculateTotalPagesQuantity(GetPagesCount(corelDoc), dataExchange.sPageRange);

			return Utils.RC.enOk;
		}

		//------------------------------------------------------------------------------
		private Utils.RC ConvertFileInternal(dynamic corelDoc, ITaskProc.Convert_DataExchange dataExchange)
		{
			var rc = Utils.RC.enOk;

			string sOutFileExt = Common.GetFileExt(dataExchange.SaveSettings);
			// A null extension aborts before any COM call is made.
			if (sOutFileExt == null)
				return Utils.RC.enGetFileExtFailed;

			try
			{
				// This is an exact type match, so a subclass of CPDFSaveSettings takes the
				// enConvertUnknwonStreamType branch.
				if (dataExchange.SaveSettings.GetType() == typeof(ITaskProc.CPDFSaveSettings))
				{
					ITaskProc.CSaveSettings sSaveSettings = (ITaskProc.CSaveSettings)dataExchange.SaveSettings;

					PathGeneratorInfo pathGenInfo = new PathGeneratorInfo(sSaveSettings.nOverwriteExistingFile, dataExchange.sFile,
						sOutFileExt, 0, sSaveSettings.sOutFolder, 0, "", "");

					string sOutFilename = null;
					// When no output path can be generated, an entry with length 0 is still added
					// so the caller can see the missing output.
					if (Common.GenerateFilePath(pathGenInfo, m_logFilepath, dataExchange.mw, ref sOutFilename))
					{
						corelDoc.PublishToPDF(sOutFilename);
						dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(sOutFilename,
							FileTools.GetFileLength(sOutFilename), new DateTime(), dataExchange.mw.Clone()));
					}
					else
						dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(sOutFilename, 0, new DateTime(), dataExchange.mw.Clone()));
				}
				else
					rc = Utils.RC.enConvertUnknwonStreamType;
			}
			catch (Exception e)
			{
				LogException(e, dataExchange.sFile);
				rc = Utils.RC.enConvertFilesFinishedWithUnknownState;
			}

			return rc;
		}

		//------------------------------------------------------------------------------
		private Utils.RC ProcessFile(ITaskProc.CDataExchange dataExchange, Func<object, ITaskProc.CDataExchange, Utils.RC> fpf)
		{
			LogMethodEntry();

			Utils.RC rc = Utils.RC.enOk;

			// If every ProgID fails, rc keeps the code from the last attempt, and that code is
			// returned.
			if (!Ping(m_COMSrv))
			{
				foreach (var sServerId in m_sCOMServersIDList)
				{
					rc = CreateCOMServer(sServerId, ref m_COMSrv);
					if (rc == Utils.RC.enOk)
					{
						InfoLog("COMServersID = " + sServerId);
						break;
					}
				}

				if (rc != Utils.RC.enOk)
					return rc;
			}

			dynamic corelDoc;
			// When the open fails, the delegate is not run and there is no document to close.
			if ((rc = OpenFile(dataExchange.sFile, out corelDoc)) != Utils.RC.enOk)
				return rc;

			rc = fpf(corelDoc, dataExchange);

			// The document is closed whatever code the operation returned.
			CloseDoc(ref corelDoc);

			return rc;
		}

		//------------------------------------------------------------------------------
		public override Utils.RC CalculateTotalPagesQuantity(
			ref ITaskProc.GetInfo_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
		{
			loadingSettings = ls;

			// The lambda casts the base data exchange back to the derived type the private
			// overload expects.
			return ProcessFile(dataExchange, (a, b) => { return CalculateTotalPagesQuantity(a, (ITaskProc.GetInfo_DataExchange)b); });
		}

		//------------------------------------------------------------------------------
		public override Utils.RC ConvertFile(ref ITaskProc.Convert_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
		{
			loadingSettings = ls;

			return ProcessFile(dataExchange, (a, b) => { return ConvertFileInternal(a, (ITaskProc.Convert_DataExchange)b); });
		}

		//------------------------------------------------------------------------------
		public override Utils.RC FillHelperInfo(Utils.AppsInfo appInfo,
			ITaskProc.CHelperInfo dataExchange, ITaskProc.CLoadingSettings ls)
		{
			// Only GetInfo and Convert are supported; any other ID returns the invalid-procedure
			// code.
			switch (dataExchange.procedureID)
			{
				case ITaskProc.EProcID.eGetInfo:
				case ITaskProc.EProcID.eConvert:
					{
						dataExchange.externalAppsIDs = new System.Collections.Generic.List<ITaskProc.EAppID>()
						{
							ITaskProc.EAppID.CorelDRAW
						};

						// The installation check runs only on request; if it fails,
						// externalAppsIDs has already been set but the file-type lists are left
						// untouched.
						if (dataExchange.checkInstalledApps)
						{
							var app = appInfo.GetAppInfo(Utils.AppId.appCorelDraw);
							if ((app == null) || (app.status != Utils.AppStatus.Ok))
								return Utils.RC.enCheckApplicationFailed;
						}

						dataExchange.srcFilesList = new System.Collections.Generic.List<ITaskProc.EFileType>()
						{
							ITaskProc.EFileType.Svg,
							ITaskProc.EFileType.Svgz,
							ITaskProc.EFileType.Cdr,
							ITaskProc.EFileType.Cgm
						};

						dataExchange.dstFilesList = new System.Collections.Generic.List<ITaskProc.EFileType>()
						{
							ITaskProc.EFileType.Pdf
						};

						dataExchange.getInfoMode = new System.Collections.Generic.List<ITaskProc.EGetInfoMode>()
						{
							ITaskProc.EGetInfoMode.GetPages
						};
						break;
					}
				default:
					{
						return Utils.RC.enGetHelperInfoInvalidProcedureID;
					}
			}

			return Utils.RC.enOk;
		}

		//------------------------------------------------------------------------------
	}
}

/*
 * Drives an installed Visio through COM automation to count pages, export to PDF or XPS, and print
 * drawings. The three public entry points store the loading settings and pass a worker to
 * ProcessFile. ProcessFile starts or reuses one hidden Visio instance, opens the document
 * read-only, runs the worker and then closes the document. The instance stays alive between calls
 * and is shut down only in Dispose, which restores the event and screen-update flags saved when it
 * was created.
 */
using System;
using System.Runtime.InteropServices;

using Utils;

namespace CaldaZa
{
	class VisioHelper : CPrintingBase
	{
		/// <summary>
		/// ProgID passed to CreateCOMServer; it is resolved through the COM registry.
		/// </summary>
		const string m_sCOMServerID = "Visio.InvisibleApp";
		/// <summary>
		/// Live Visio application, reused across files until Ping finds it unresponsive; it is null
		/// until the first file is processed.
		/// </summary>
		dynamic			m_COMSrv;
		/// <summary>
		/// Values read from the server just before CreateCOMServer turns these features off, so
		/// Dispose can write them back.
		/// </summary>
		short			m_nOldEventsEnabled;
		short			m_nOldScreenUpdating;

		/////////////////////------------------------------------------------------------
		public VisioHelper(string helperFolder, ITaskProc.CGlobalSettings gs, CPrintersAbilities pa)
		{
			InitHelperBase(GetType().Name, helperFolder, gs, pa);
		}

		/////////////////////------------------------------------------------------------
		public override void Dispose()
		{
			try
			{
				// Nothing was ever started, so there is nothing to restore or quit.
				if(m_COMSrv == null)
					return;

				// The saved flags are restored before Quit so the application is left as it was
				// found.
				m_COMSrv.EventsEnabled = m_nOldEventsEnabled;
				m_COMSrv.ScreenUpdating = m_nOldScreenUpdating;
				m_COMSrv.Quit();

				COMHelper.ReleaseCOMServer(ref m_COMSrv);
			}
			catch(Exception exc)
			{
				// Failures are only logged, so disposing never throws.
				globalSettings.log.Error(exc.ToString());
			}
		}
		/////////////////////------------------------------------------------------------
		bool Ping(dynamic appServer)
		{
			// Null means no server has been created yet; this returns false without logging.
			if(appServer == null)
				return false;

			try
			{
				// Reading any property makes a round trip to the server, so an exception here
				// means the instance has died or disconnected and ProcessFile will create a new
				// one.
				var ver = appServer.Version;
			}
			catch(Exception exc)
			{
				LogException(exc, null);
				return false;
			}

			return true;
		}

		/////////////////////------------------------------------------------------------
		public bool UnblockVisioFilesProcessing(Version appVer)
		{
			try
			{
				//HKEY_CURRENT_USER\Software\Microsoft\Office\12.0\Visio\Security

				//[HKEY_CURRENT_USER\Software\Microsoft\Office\12.0\Visio\Security\FileBlock]
				//"Visio2003Files"=dword:00000000
				//"Visio2000Files"=dword:00000000
				//"Visio50AndEarlierFiles"=dword:00000000
				
				Microsoft.Win32.RegistryKey regKey;
				// Builds the Office key from major and minor only; for version 14.0 the key is
				// Software\Microsoft\Office\14.0\Visio\Security. It is opened writable, and a
				// missing key returns false without creating it.
				regKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Office\\" + appVer.Major.ToString() + "." + appVer.Minor.ToString() + "\\Visio\\Security", true);
				if(regKey == null)
					return false;
				Microsoft.Win32.RegistryKey regKey2;
				// Creates FileBlock if absent or opens it, then zeroes the three values listed in
				// the comment above.
				regKey2 = regKey.CreateSubKey("FileBlock", Microsoft.Win32.RegistryKeyPermissionCheck.ReadWriteSubTree);
				if(regKey2 == null)
					return false;
				regKey2.SetValue("Visio2003Files", 0);
				regKey2.SetValue("Visio2000Files", 0);
				regKey2.SetValue("Visio50AndEarlierFiles", 0);
				return true;
			}
			catch(Exception exc)
			{
				LogException(exc, null);
			}

			return false;
		}
		/////////////////////------------------------------------------------------------
		RC CreateCOMServer(string sCOMServerID, out dynamic appServer)
		{
			appServer = null;
			try
			{
				// Passing true makes an unregistered ProgID throw, which is reported as OLE not
				// installed rather than as a null type.
				System.Type progID = System.Type.GetTypeFromProgID(sCOMServerID, true);
				appServer = Activator.CreateInstance(progID);
			}
			catch(Exception exc)
			{
				LogException(exc, null);
				return RC.TP_E_OLENotInstalled;
			}

			try
			{
				// Each group of settings below sits in its own try, so one unsupported property is
				// logged and skipped without stopping the rest; once the instance exists the
				// method always returns Ok.
				m_nOldEventsEnabled = appServer.EventsEnabled;
				appServer.EventsEnabled = 0;
				m_nOldScreenUpdating = appServer.ScreenUpdating;
				appServer.ScreenUpdating = 0;
			}
			catch(Exception exc)
			{
				LogException(exc, null);
			}

			try
			{
				appServer.Settings.ShowFileOpenWarnings = false;
				appServer.Settings.ShowFileSaveWarnings = false;
				appServer.Settings.ShowChooseDrawingTypePane = false; //If True, Visio shows the Choose drawing type dialog box when a new drawing is created.
			}
			catch(Exception exc)
			{
				LogException(exc, null);
			}

			try
			{
				appServer.Visible = false;
			}
			catch(Exception exc)
			{
				LogException(exc, null);
			}

			try
			{
				appServer.AlertResponse = 7;
			}
			catch(Exception exc)
			{
				LogException(exc, null);
			}

			try
			{
				// The version string is normalised with dots so Version can parse it; for "14,0"
				// this becomes 14.0. A string that still does not parse is caught and logged.
				UnblockVisioFilesProcessing(new Version(appServer.Version.Replace(',', '.')));
			}
			catch(Exception exc)
			{
				LogException(exc, null);
			}

			return RC.TP_BE_Ok;
		}

		/////////////////////------------------------------------------------------------
		public RC OpenFile(string sFile, ref dynamic visioDoc)
		{
			visioDoc = null;
			try
			{
				visioDoc = m_COMSrv.Documents.OpenEx(sFile, 202); //visOpenRO + visOpenDontList + visOpenHidden + visOpenMacrosDisabled
				// Waits the configured number of seconds after opening; a value of 2 sleeps 2000
				// ms. The setting is unboxed with an int cast, so any other stored type throws and
				// the open is reported as failed.
				System.Threading.Thread.Sleep(((int)loadingSettings.GetValue("Visio.PauseAfterLoadingFile")) * 1000);
			}
			catch(Exception exc)
			{
				LogException(exc, sFile);
				return RC.TP_BE_FailedToOpen;
			}

			// The open can return without throwing yet give an unusable object, so the result is
			// checked before it is handed to the worker.
			if(!COMHelper.ValidateObject(visioDoc))
				return RC.TP_BE_FailedToOpen;

			return RC.TP_BE_Ok;
		}
		/////////////////////------------------------------------------------------------
		void CloseDoc(ref dynamic visioDoc)
		{
			if(!COMHelper.ValidateObject(visioDoc))
				return;
			try
			{
				// Marks the document as unchanged before Close, so the edits made by the print
				// settings are not treated as pending changes.
				visioDoc.Saved = true;
				visioDoc.Close();
				// Releasing the wrapper and forcing a collection with finalizers drops the
				// remaining COM references to the document, so Visio can close it while the
				// application keeps running.
				System.Runtime.InteropServices.Marshal.FinalReleaseComObject(visioDoc);
				System.GC.Collect();
				System.GC.WaitForPendingFinalizers();
				visioDoc = null;
			}
			catch(Exception exc)
			{
				LogException(exc, null);
			}
		}

		/////////////////////------------------------------------------------------------
		RC ProcessFile(ITaskProc.CDataExchange dataExchange, Func<object, ITaskProc.CDataExchange, RC> fpf)
		{
			var rc = RC.TP_BE_Unknown;

			// The server is created lazily here, on the first file or after the previous instance
			// stopped responding.
			if(!Ping(m_COMSrv))
			{
				rc = CreateCOMServer(m_sCOMServerID, out m_COMSrv);
				if(rc != RC.TP_BE_Ok)
				{
					// Start and open failures set bCanTryAnotherHelper, letting the caller retry
					// with another helper; a failure inside the worker does not set it.
					dataExchange.bCanTryAnotherHelper = true;
					return rc;
				}
			}

			object visioDoc = null;
			rc = OpenFile(dataExchange.sFile, ref visioDoc);
			if(rc != RC.TP_BE_Ok)
			{
				dataExchange.bCanTryAnotherHelper = true;
				return rc;
			}

			// Every worker catches its own exceptions, so the document is closed after each run.
			rc = fpf(visioDoc, dataExchange);

			CloseDoc(ref visioDoc);

			return rc;
		}

		/////////////////////------------------------------------------------------------
		RC CalculateTotalPagesQuantity(dynamic visioDoc, ITaskProc.GetInfo_DataExchange dataExchange)
		{
			var rc = RC.TP_BE_Unknown;

			try
			{
				// The page count and the requested range go to Common, which derives how many
				// pages the range covers. If an exception is thrown, rc stays Unknown.
				dataExchange.nPages = Common.CalculateTotalPagesQuantity(visioDoc.Pages.Count, dataExchange.sPageRange);
				rc = RC.TP_BE_Ok;
			}
			catch(Exception exc)
			{
				LogException(exc, dataExchange.sFile);
			}

			return rc;
		}

		/////////////////////------------------------------------------------------------
		RC ConvertFileInternal(dynamic visioDoc, ITaskProc.Convert_DataExchange dataExchange)
		{
			var rc = RC.TP_BE_Unknown;

			// A null extension means the save settings name a format this code cannot map to a
			// file type.
			string sSaveExt = Common.GetFileExt(dataExchange.SaveSettings);
			if(sSaveExt == null)
				return RC.TP_E_WrongSaveFormat;

			var saveSettings = (ITaskProc.CSaveSettings)dataExchange.SaveSettings;

			PathGeneratorInfo pathGeneratorInfo = new PathGeneratorInfo(saveSettings.nOverwriteExistingFile, dataExchange.sFile, sSaveExt, 0, saveSettings.sOutFolder, 0, "", "");
			string sResultingFile = null;
			// A false result from path generation means the file must be skipped; it is still
			// listed as an output with length 0 and Ok is returned.
			bool bSkipFile = !Common.GenerateFilePath(pathGeneratorInfo, m_logFilepath, dataExchange.mw, ref sResultingFile, 218);
			if(bSkipFile)
			{
				dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(sResultingFile, 0, new DateTime(), dataExchange.mw.Clone(), 0, new DateTime(), -1));
				return RC.TP_BE_Ok;
			}

			try
			{
				var saveSettingsType = dataExchange.SaveSettings.GetType();
				// Exact type equality is used, so a subclass of either settings type falls through
				// to the unsupported branch.
				if(saveSettingsType == typeof(ITaskProc.CPDFSaveSettings))
				{
					var saveSettings2 = (ITaskProc.CPDFSaveSettings)saveSettings;
					bool bPDFAFormat = Utils.FileFormat.PDF.IsPDFA(saveSettings2.pdfFormat);

					// The PDF branch passes 1 as the first argument and the XPS branch passes 2.
					// The final argument carries the PDF/A choice for PDF and is always false for
					// XPS.
					visioDoc.ExportAsFixedFormat(1, sResultingFile, 1, 0, System.Reflection.Missing.Value, System.Reflection.Missing.Value, false, true, true, true, bPDFAFormat);
					rc = RC.TP_BE_Ok;
				}
				else if(saveSettingsType == typeof(ITaskProc.CXPSSaveSettings))
				{
					visioDoc.ExportAsFixedFormat(2, sResultingFile, 1, 0, System.Reflection.Missing.Value, System.Reflection.Missing.Value, false, true, true, true, false);
					rc = RC.TP_BE_Ok;
				}
				else
				{
					rc = RC.TP_E_XPSFormatNotSupported;
				}
			}
			catch(Exception exc)
			{
				LogException(exc, dataExchange.sFile);
				rc = RC.TP_E_SaveFailed;
			}

			if(rc == RC.TP_BE_Ok)
			{
				// Only a successful export is listed as an output, with its length taken from the
				// file actually written.
				dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(sResultingFile, FileTools.GetFileLength(sResultingFile), new DateTime(), dataExchange.mw.Clone(), 0, new DateTime(), -1));
			}

			return rc;
		}

		/////////////////////------------------------------------------------------------
		/////////////////////-----------------Interface functions----------------------
		/////////////////////------------------------------------------------------------
		public override RC CalculateTotalPagesQuantity(ref ITaskProc.GetInfo_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
		{
			// Stored before ProcessFile runs because OpenFile and the workers read
			// loadingSettings; each of the three entry points does the same.
			loadingSettings = ls;
			return ProcessFile(dataExchange, (object a, ITaskProc.CDataExchange b) => { return CalculateTotalPagesQuantity(a, (ITaskProc.GetInfo_DataExchange)b); });
		}

		/////////////////////------------------------------------------------------------
		public override RC ConvertFile(ref ITaskProc.Convert_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
		{
			loadingSettings = ls;
			return ProcessFile(dataExchange, (object a, ITaskProc.CDataExchange b) => { return ConvertFileInternal(a, (ITaskProc.Convert_DataExchange)b); });
		}

		/////////////////////------------------------------------------------------------
		public override RC PrintFile(ref ITaskProc.Print_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
		{
			loadingSettings = ls;
			return ProcessFile(dataExchange, (object a, ITaskProc.CDataExchange b) => { return PrintFileInternal(a, (ITaskProc.Print_DataExchange)b); });
		}

		/////////////////////------------------------------------------------------------
		RC PrintFileInternal(dynamic visioDoc, ITaskProc.Print_DataExchange dataExchange)
		{
			LogMethodEntry();

			// Zero or negative copies, a missing printer or an empty range are rejected before any
			// property is set on the document.
			if(dataExchange.PrintSettings.nCopies < 1)
			{
				ErrorLog("PrintFileInternal() failed: m_nCopiesToPrint = " + dataExchange.PrintSettings.nCopies);
				return RC.TP_E_WrongParam;
			}

			if(Utils.StringExtensions.IsNullOrEmpty(dataExchange.PrintSettings.sPrinterName))
			{
				ErrorLog("PrintFileInternal() failed: Invalid printer name");
				return RC.TP_E_WrongParam;
			}

			if(Utils.StringExtensions.IsNullOrEmpty(dataExchange.PrintSettings.sPageRange))
				return RC.TP_BE_WrongPageRange;

			try
			{
				// These document properties are set before printing, and PrintOut below reads
				// PrintFitOnPages and Printer back from them; fit-on-pages is on for every scale
				// mode except AsIs.
				visioDoc.Printer = dataExchange.PrintSettings.sPrinterName;
				visioDoc.PrintCenteredH = dataExchange.PrintSettings.nHorAlign == ITaskProc.EHAlign.Center;
				visioDoc.PrintCenteredV = dataExchange.PrintSettings.nVerAlign == ITaskProc.EVAlign.Center;
				visioDoc.PrintFitOnPages = dataExchange.PrintSettings.nScaleMode != ITaskProc.EScaleMode.AsIs;
			}
			catch(Exception exc)
			{
				LogException(exc, dataExchange.sFile);
				return RC.TP_E_PrintFailed;
			}

			try
			{
				dynamic nTotalPages = visioDoc.Pages.Count;
				// Common rebuilds the requested range against the real page count, starting from
				// page 1 and skipping repeats when the setting asks for it; an empty result means
				// no requested page exists.
				string sPages = Common.GetAdoptedPageRange(dataExchange.PrintSettings.sPageRange, nTotalPages, 1, (bool)loadingSettings.GetValue("SkipRepeatedPages"));
				if(sPages.IsNullOrEmpty())
					return RC.TP_BE_WrongPageRange;

				// The case-insensitive "all" test is made on the range as requested, not on the
				// rebuilt one, and prints the whole document with a single call. Five pages with
				// two copies counts as 10 printed pages.
				if(String.Compare(dataExchange.PrintSettings.sPageRange, "all", true) == 0)
				{
					// AsInPrinter passes Missing for collation so the printer's own default
					// applies; otherwise collation is on for every mode except NoCollation.
					if(dataExchange.PrintSettings.nCollate == ITaskProc.ECollationMode.AsInPrinter)
						visioDoc.PrintOut(0, System.Reflection.Missing.Value, System.Reflection.Missing.Value, visioDoc.PrintFitOnPages, visioDoc.Printer, System.Reflection.Missing.Value, System.Reflection.Missing.Value, dataExchange.PrintSettings.nCopies, System.Reflection.Missing.Value, dataExchange.PrintSettings.nColorMode == ITaskProc.EPrinterColorMode.Grayscale);
					else
						visioDoc.PrintOut(0, System.Reflection.Missing.Value, System.Reflection.Missing.Value, visioDoc.PrintFitOnPages, visioDoc.Printer, System.Reflection.Missing.Value, System.Reflection.Missing.Value, dataExchange.PrintSettings.nCopies, dataExchange.PrintSettings.nCollate != ITaskProc.ECollationMode.NoCollation, dataExchange.PrintSettings.nColorMode == ITaskProc.EPrinterColorMode.Grayscale);
					dataExchange.nPrintedPages = nTotalPages * dataExchange.PrintSettings.nCopies;
					return RC.TP_BE_Ok;
				}

				RangesCollection ranges = new RangesCollection();
				ranges.Add(sPages);
				int nRanges = ranges.GetItemsQuantity();
				if(nRanges < 1)
					return RC.TP_BE_WrongPageRange;

				// Each range gets its own PrintOut call, so the copies are applied per range
				// rather than over the whole selection.
				for(int i = 0; i < nRanges; i++)
				{
					Range rng = ranges.GeItem(i);
					if(dataExchange.PrintSettings.nCollate == ITaskProc.ECollationMode.AsInPrinter)
						visioDoc.PrintOut(1, rng.m_nFirst, rng.m_nLast, visioDoc.PrintFitOnPages, visioDoc.Printer, System.Reflection.Missing.Value, System.Reflection.Missing.Value, dataExchange.PrintSettings.nCopies, System.Reflection.Missing.Value, dataExchange.PrintSettings.nColorMode == ITaskProc.EPrinterColorMode.Grayscale);
					else
						visioDoc.PrintOut(1, rng.m_nFirst, rng.m_nLast, visioDoc.PrintFitOnPages, visioDoc.Printer, System.Reflection.Missing.Value, System.Reflection.Missing.Value, dataExchange.PrintSettings.nCopies, dataExchange.PrintSettings.nCollate != ITaskProc.ECollationMode.NoCollation, dataExchange.PrintSettings.nColorMode == ITaskProc.EPrinterColorMode.Grayscale);
				}

				// The count is rebuilt from the page list with reverse order and range selection
				// applied; for a selection of 1-3 and 5 with two copies this gives 4 × 2 = 8. A
				// null list is counted as one page.
				var pagesNumbers = Common.GetPagesListFromRanges(nTotalPages, sPages, dataExchange.PrintSettings.nReverseOrder == ITaskProc.EPrintOrder.Reverse, dataExchange.PrintSettings.nPageRangeSelection, 1, (bool)loadingSettings.GetValue("SkipRepeatedPages"));
				dataExchange.nPrintedPages = pagesNumbers == null ? 1 : pagesNumbers.Count;
				dataExchange.nPrintedPages *= dataExchange.PrintSettings.nCopies;

				return RC.TP_BE_Ok;
			}
			catch(Exception exc)
			{
				LogException(exc, null);
			}

			// Reached only when an exception was thrown after validation.
			return RC.TP_BE_ProcessingFailed;
		}

		/////////////////////------------------------------------------------------------
		public override RC FillHelperInfo(Utils.AppsInfo appInfo, ITaskProc.CHelperInfo dataExchange, ITaskProc.CLoadingSettings ls)
		{
			// All four procedures share the same answer; any other procedure ID is rejected as
			// wrong settings.
			switch(dataExchange.procedureID)
			{
			case ITaskProc.EProcID.Convert:
			case ITaskProc.EProcID.GetInfo_GetPageCount:
			case ITaskProc.EProcID.Print:
			case ITaskProc.EProcID.PrintInGrayscale:
			{
				dataExchange.externalAppsIDs = new System.Collections.Generic.List<ITaskProc.EAppID> { ITaskProc.EAppID.Visio };
				// When installed apps are checked, the lists depend on the detected Visio; without
				// that check the full input and output lists are reported.
				if(dataExchange.checkInstalledApps)
				{
					var appItemInfo = appInfo.GetAppInfo(AppId.Visio);
					if(appItemInfo == null || appItemInfo.status != AppStatus.Installed)
						return RC.TP_E_AppNotInstalled;

					dataExchange.srcFilesList = new System.Collections.Generic.List<ITaskProc.EFileType> { ITaskProc.EFileType.Vsd }; //input format is supported
					// VsdX input is added only for version 15.0 and later; Vsd is always listed.
					if(new Version(15, 0) <= appItemInfo.version)
						dataExchange.srcFilesList.Add(ITaskProc.EFileType.VsdX);

					// Output is offered above 12.0, or at exactly 12.0 with service pack 2 or
					// later; 12.0 with service pack 1 leaves dstFilesList unset.
					if(new Version(12, 0) < appItemInfo.version || (new Version(12, 0) == appItemInfo.version && appItemInfo.servicePack >= 2))
						dataExchange.dstFilesList = new System.Collections.Generic.List<ITaskProc.EFileType> { ITaskProc.EFileType.Pdf, ITaskProc.EFileType.Xps }; //output format is supported
				}
				else
				{
					dataExchange.srcFilesList = new System.Collections.Generic.List<ITaskProc.EFileType> { ITaskProc.EFileType.Vsd, ITaskProc.EFileType.VsdX }; //input format is supported
					dataExchange.dstFilesList = new System.Collections.Generic.List<ITaskProc.EFileType> { ITaskProc.EFileType.Pdf, ITaskProc.EFileType.Xps }; //output format is supported
				}
				dataExchange.getInfoMode = new System.Collections.Generic.List<ITaskProc.EGetInfoMode> { ITaskProc.EGetInfoMode.GetPages };
				return RC.TP_BE_Ok;
			}
			}
			return RC.TP_E_WrongSettings_00D;
		}
	}
}

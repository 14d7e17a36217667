/*
 * Drives a SolidWorks application through late-bound COM calls to count pages, export PDFs and
 * print CAD files. The three public entry points store the loading settings and hand a
 * per-operation callback to ProcessFile. ProcessFile makes sure the shared application object
 * answers, opens the file, runs the callback on the open document and closes it again. Every COM
 * call goes through reflection InvokeMember, so member names and argument shapes are only checked
 * at run time. The application object lives across calls and is shut down only in Dispose,
 * depending on a setting.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Linq;
using System.Runtime.InteropServices;
using Utils;

namespace CaldaZa
{
	/// <summary>
	/// Relies on CPrintingBase for loadingSettings, the logging calls and InitHelperBase, none of
	/// which are declared here.
	/// </summary>
	class SolidWorksHelper : CPrintingBase
	{
		/// <summary>
		/// ProgID passed to Type.GetTypeFromProgID when the application object has to be created.
		/// </summary>
		public const string m_sCOMServerID = "SldWorks.Application";
		/// <summary>
		/// Shared application instance: null until the first ProcessFile call creates it, reused
		/// while Ping succeeds, then closed and released in Dispose.
		/// </summary>
		object m_COMSrv = null;

		/// <summary>
		/// Registers this helper with the base under its runtime type name, so a subclass would
		/// register under its own name.
		/// </summary>
		public SolidWorksHelper(string helperFolder, ITaskProc.CGlobalSettings gs, CPrintersAbilities pa)
		{
			InitHelperBase(GetType().Name, helperFolder, gs, pa);
		}

		public override void Dispose()
		{
			// Leaves the application running when settings exist and "SolidWorks.AppClose" is
			// false. With no settings loaded yet, it falls through and closes the application.
			if ((loadingSettings!=null)&&(!(bool)loadingSettings.GetValue("SolidWorks.AppClose"))) return;
			if (m_COMSrv == null) return;

			try
			{
				// CloseAllDocuments runs before ExitApp, so documents are closed before the
				// application exits. A failure in either call is logged and skips the rest,
				// including the release.
				m_COMSrv.GetType().InvokeMember("CloseAllDocuments",
					System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.Public, null,
					m_COMSrv, new object[] { true });
				m_COMSrv.GetType().InvokeMember("ExitApp", System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.Public, null,
					m_COMSrv, null);
				COMHelper.ReleaseCOMServer(ref m_COMSrv);
			}
			catch (Exception ex)
			{ LogException(ex, null); }
		}

		/// <summary>
		/// Health check: reading the Visible property succeeds only while the COM object still
		/// responds, so a closed or crashed application returns false here and triggers re-creation
		/// in ProcessFile.
		/// </summary>
		bool Ping(object appServer)
		{
			if (appServer == null) return false;
			try
			{
				Invoke(appServer, "Visible", System.Reflection.BindingFlags.GetProperty, null);
			}
			catch (Exception ex)
			{
				LogException(ex, null);
				return false;
			}
			return true;
		}

		Utils.RC CreateCOMServer(string sCOMServerID, ref object appServer)
		{
			appServer = null;
			try
			{
				// throwOnError is true, so an unregistered ProgID throws here and ends in the
				// catch rather than yielding a null type.
				Type t = System.Type.GetTypeFromProgID(sCOMServerID, true);
				appServer = Activator.CreateInstance(t);
			}
			catch (Exception ex)
			{
				// On failure appServer stays null, so the next ProcessFile call pings null, gets
				// false and tries to create the server again.
				LogException(ex, null);
				return RC.SolidWorksOpeningFailure;
			}
			
			return RC.Ok;
		}

		/// <summary>
		/// Opens sFile in the shared application, choosing the call by extension, and returns the
		/// document through swDoc. Any exception, or a document that fails
		/// COMHelper.ValidateObject, yields SolidWorksOpeningFailure.
		/// </summary>
		private Utils.RC OpenFile(string sFile, out object swDoc)
		{
			LogMethodEntry();
			swDoc = null;

			int nErr = 0;
			int nWarn = 0;

			// Local helper shared by the three native types; only docType differs between them (3
			// for .SLDDRW, 1 for .SLDPRT, 2 for .SLDASM).
			Object OpenDoc6(int docType)
			{
				// Marks the arguments at indexes 4 and 5 (the error and warning counters) as
				// by-ref so the COM call can write to them.
				System.Reflection.ParameterModifier pm = new System.Reflection.ParameterModifier(6);
				pm[4] = true;
				pm[5] = true;
				System.Reflection.ParameterModifier[] pmods = new System.Reflection.ParameterModifier[]
				{
					pm
				};
				return (m_COMSrv.GetType().InvokeMember("OpenDoc6",
					System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.Public, null, m_COMSrv,
					new object[] { sFile, docType, 1, "", nErr, nWarn }, pmods, null, null));
			}

			// Uppercasing makes the match case-insensitive, so "part.sldprt" matches ".SLDPRT". An
			// extension not listed leaves swDoc null for the validation below.
			string sExt = FileTools.GetFileExt(sFile).ToUpper();
			try
			{
				switch (sExt)
				{
					case ".SLDDRW":
						swDoc = OpenDoc6(3);
						break;
					case ".SLDPRT":
						swDoc = OpenDoc6(1);
						break;
					case ".SLDASM":
						swDoc = OpenDoc6(2);
						break;
					case ".DXF":
					case ".DWG":
					case ".IGS":
					case ".STP":
					case ".STEP":
						// Foreign formats go through LoadFile2 instead of OpenDoc6, and the loaded
						// model is then read from the application's ActiveDoc property.
						object res = m_COMSrv.GetType().InvokeMember("LoadFile2",
							System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.Public,
							null, m_COMSrv, new object[] { sFile, "r" });
						// Only a boxed true counts as success; false, null or a non-bool result
						// leaves swDoc null.
						if ((res is bool) && ((bool)res))
						{
							swDoc = Invoke(m_COMSrv, "ActiveDoc", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.GetProperty, null);
						}
						break;
				}
			}
			catch (Exception ex)
			{
				LogException(ex, sFile);
				return RC.SolidWorksOpeningFailure;
			}
			if (!COMHelper.ValidateObject(swDoc)) return RC.SolidWorksOpeningFailure;

			return RC.Ok;
		}

		/// <summary>
		/// Closes the document by its title, then frees the runtime wrapper. On failure the
		/// exception is logged and the caller's reference is left as it was.
		/// </summary>
		private void CloseDoc(ref object swDoc)
		{
			if (!COMHelper.ValidateObject(swDoc)) return;
			try
			{
				object docTitle = swDoc.GetType().InvokeMember("GetTitle", System.Reflection.BindingFlags.InvokeMethod,
					null, swDoc, null);
				InfoLog(string.Format("SolidWorksHelper.CloseDoc() - attempt to close document with title: \"{0}\"",
					docTitle));
				object res = m_COMSrv.GetType().InvokeMember("CloseDoc",
					System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.Public,
					null, m_COMSrv, new object[] { docTitle });
				// FinalReleaseComObject followed by a full collection and a finalizer wait drops
				// the wrapper's references now rather than at some later collection.
				System.Runtime.InteropServices.Marshal.FinalReleaseComObject(swDoc);
				GC.Collect();
				GC.WaitForPendingFinalizers();
				// Clearing through ref means ProcessFile's local no longer points at a released
				// object.
				swDoc = null;
			}
			catch (Exception ex)
			{ LogException(ex, null); }
		}

		/// <summary>
		/// Returns 0 for a document that fails validation, and the number of sheet names when
		/// GetSheetNames yields a string array. Otherwise it returns 1, including when the call
		/// throws, so parts and assemblies count as one page.
		/// </summary>
		private int GetSheetCount(object swDoc)
		{
			if (!COMHelper.ValidateObject(swDoc)) return 0;
			try
			{
				string[] sheetsList = swDoc.GetType().InvokeMember("GetSheetNames",
					System.Reflection.BindingFlags.InvokeMethod,
					null, swDoc, null) as string[];
				if (sheetsList != null)
				{
					return sheetsList.Length;
				}
			}
			catch
			{ }
			return 1;
		}

		/// <summary>
		/// Fills dataExchange.nPages from the sheet count and the requested page range. For
		/// example, a three-sheet drawing passes 3 as the count to
		/// Common.CalculateTotalPagesQuantity.
		/// </summary>
		private Utils.RC CalculateTotalPagesQuantity(object swDoc, ITaskProc.GetInfo_DataExchange dataExchange)
		{
			RC retVal = RC.DefaultError;
			try
			{
				dataExchange.nPages = Common.CalculateTotalPagesQuantity(GetSheetCount(swDoc), dataExchange.sPageRange, 1, false);
				retVal = RC.Ok;
			}
			catch (Exception ex)
			{
				LogException(ex, dataExchange.sFile);
				retVal = RC.DefaultError;
			}

			return retVal;
		}

		/// <summary>
		/// Exports the open document to PDF at a generated output path and appends the result to
		/// saOutFilesList. Only CPDFSaveSettings are handled; other save-setting types return
		/// ArgConvertedTypeDisagree.
		/// </summary>
		private Utils.RC ConvertFileInternal(object swDoc, ITaskProc.Convert_DataExchange dataExchange)
		{
			LogMethodEntry();

			RC retVal=RC.DefaultError;

			string sExt = Common.GetFileExt(dataExchange.SaveSettings);
			// A null extension from the save settings means the target type is not known, so
			// nothing is attempted.
			if (sExt == null) return RC.ArgInvidCvtMemberType;

			ITaskProc.CSaveSettings ss = (ITaskProc.CSaveSettings)dataExchange.SaveSettings;
			PathGeneratorInfo pgi = new PathGeneratorInfo(ss.nOverwriteExistingFile, dataExchange.sFile,
				sExt, 0, ss.sOutFolder, 0, "", "");

			string sResultFile = null;
			// When Common.GenerateFilePath returns false, the path is recorded with length 0 and
			// the method reports Ok without exporting anything.
			if (!Common.GenerateFilePath(pgi, m_logFilepath, dataExchange.mw, ref sResultFile, 218))
			{
				dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(sResultFile, 0, new DateTime(), dataExchange.mw.Clone(), 0, new DateTime(), -1));
				return RC.Ok;
			}
		
			try
			{
				if (dataExchange.SaveSettings.GetType() == typeof(ITaskProc.CPDFSaveSettings))	//convert to PDF
				{
					object extent = swDoc.GetType().InvokeMember("Extension", 
						System.Reflection.BindingFlags.InvokeMethod, 
						null, swDoc, null);
					int errors=0;
					int warnings=0;
					object swAppInst = null;
					object modelView = null;
					try
					{
						// The sheet-name array is handed to SetSheets below. If reading it fails,
						// only a warning is logged and null is passed on.
						swAppInst = swDoc.GetType().InvokeMember("GetSheetNames", System.Reflection.BindingFlags.InvokeMethod,
							null, swDoc, null);
					}
					catch (Exception ex)
					{
						WarningLog(ex.Message);
					}

					// The sheet mode passed to SetSheets is 2 when "CAD.WorksheetName" equals
					// "*default*" and 1 for any other value.
					int nPrintPages = 1;
					if ((string)loadingSettings.GetValue("CAD.WorksheetName") == "*default*")
						nPrintPages = 2;
					
					// Export data object that carries the sheet selection into SaveAs as its
					// fourth argument.
					modelView = m_COMSrv.GetType().InvokeMember("GetExportFileData",
						System.Reflection.BindingFlags.InvokeMethod,
						null, m_COMSrv, new object[] { 1 });
					modelView.GetType().InvokeMember("SetSheets",
						System.Reflection.BindingFlags.InvokeMethod,
						null, modelView, new object[] { nPrintPages, swAppInst });

					ITaskProc.CPDFSaveSettings pdfSaveSett = (ITaskProc.CPDFSaveSettings)dataExchange.SaveSettings;
					// The first toggle follows the inverse of bGrayScale; the next two are
					// switched on before every save.
					m_COMSrv.GetType().InvokeMember("SetUserPreferenceToggle",
						System.Reflection.BindingFlags.InvokeMethod, null, m_COMSrv,
						new object[] { 323, !pdfSaveSett.bGrayScale});
					
					m_COMSrv.GetType().InvokeMember("SetUserPreferenceToggle",
						System.Reflection.BindingFlags.InvokeMethod, null, m_COMSrv,
						new object[] { 324, true });

					m_COMSrv.GetType().InvokeMember("SetUserPreferenceToggle",
						System.Reflection.BindingFlags.InvokeMethod, null, m_COMSrv,
						new object[] { 325, true });

					// Same by-ref marking as in OpenFile, here for the errors and warnings
					// arguments of SaveAs.
					System.Reflection.ParameterModifier pm = new System.Reflection.ParameterModifier(6);
					pm[4] = true;
					pm[5] = true;
					System.Reflection.ParameterModifier[] pmods = new System.Reflection.ParameterModifier[]
					{
						pm
					};
					extent.GetType().InvokeMember("SaveAs",
						System.Reflection.BindingFlags.InvokeMethod, null, extent,
						new object[] { sResultFile, 0, 1, modelView, errors, warnings }, pmods, null, null);

					// Success is judged by the output file alone. A length above zero adds the
					// file to the list with that length; anything else, including a missing file,
					// gives SolidWorksConversionFailed.
					long lLength=FileTools.GetFileLength(sResultFile);
					if (lLength > 0)
					{
						retVal = RC.Ok;
						dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(sResultFile, lLength, new DateTime(), dataExchange.mw.Clone(), 0, new DateTime(), -1));
					}
					else retVal = RC.SolidWorksConversionFailed;
				}
				else retVal = RC.ArgConvertedTypeDisagree;
			}
			catch (Exception ex)
			{
				LogException(ex,dataExchange.sFile);
				retVal=RC.SolidWorksConversionFailed;
			}
		
			InfoLog("ConvertFileInternal() returned " + retVal.ToString());
			return retVal;
		}

		/// <summary>
		/// Common path for all three operations. A failed server creation or file open sets
		/// bCanTryAnotherHelper so the caller may pass the job to another helper; a failing
		/// callback does not set it.
		/// </summary>
		private Utils.RC ProcessFile(ITaskProc.CDataExchange dataExchange, Func<object, ITaskProc.CDataExchange, RC> fpf)
		{
			LogMethodEntry();
			RC retVal = RC.DefaultError;

			// Reuses the running application when it answers and creates a new one only otherwise.
			if (!Ping(m_COMSrv))
			{
				retVal = CreateCOMServer(m_sCOMServerID, ref m_COMSrv);
				if (retVal != RC.Ok)
				{
					dataExchange.bCanTryAnotherHelper = true;
					return retVal;
				}
			}

			object swDoc;
			retVal = OpenFile(dataExchange.sFile, out swDoc);
			if (retVal != RC.Ok)
			{
				dataExchange.bCanTryAnotherHelper = true;
				return retVal;
			}

			// The document is closed after the callback, whatever result the callback returned.
			retVal = fpf.Invoke(swDoc, dataExchange);
			CloseDoc(ref swDoc);
			
			return retVal ;
		}

		/// <summary>
		/// As in ConvertFile and PrintFile, the settings are stored before ProcessFile because the
		/// operation code and Dispose read loadingSettings.
		/// </summary>
		public override RC CalculateTotalPagesQuantity(ref ITaskProc.GetInfo_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
		{
			loadingSettings = ls;
			return ProcessFile(dataExchange, (swDoc, de) => CalculateTotalPagesQuantity(swDoc, (ITaskProc.GetInfo_DataExchange)de));
		}

		public override RC ConvertFile(ref ITaskProc.Convert_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
		{
			loadingSettings = ls;
			return ProcessFile(dataExchange, (swDoc, de) => ConvertFileInternal(swDoc, (ITaskProc.Convert_DataExchange)de));
		}

		public override RC PrintFile(ref ITaskProc.Print_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
		{
			loadingSettings = ls;
			return ProcessFile(dataExchange, (swDoc, de) => PrintFileInternal(swDoc, (ITaskProc.Print_DataExchange)de));
		}

		/// <summary>
		/// Applies page setup to the document, prints each range of the adopted page range and
		/// reports how many pages were sent. Argument checks return before any COM call.
		/// </summary>
		private Utils.RC PrintFileInternal(object swDoc, ITaskProc.Print_DataExchange dataExchange)
		{
			LogMethodEntry();

			if (dataExchange.PrintSettings.nCopies < 1)
			{
				InfoLog("PrintFileInternal() failed: m_nCopiesToPrint = " +
					dataExchange.PrintSettings.nCopies.ToString());
				return RC.ArgInvidPrintNCopies;
			}

			if (string.IsNullOrEmpty(dataExchange.PrintSettings.sPrinterName))
			{
				InfoLog("PrintFileInternal() failed: Invalid printer name");
				return RC.ArgInvidPrintNPrinterName;
			}

			// Checked before page setup, so an empty range leaves the document's settings
			// untouched.
			if (dataExchange.PrintSettings.sPageRange.IsNullOrEmpty()) return RC.ArgInvidPrintPageRange;

			try
			{
				object swPageSetup = swDoc.GetType().InvokeMember("PageSetup",
					System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.Public,
					null, swDoc, null);

				switch (dataExchange.PrintSettings.nPageOrientation)
				{
					case ITaskProc.EPageOrientation.Portrait:
						swPageSetup.GetType().InvokeMember("Orientation",
							System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.Public, null, swPageSetup,
							new object[] { 1 });	//swPgOrientationPortrait = 1
						break;
					case ITaskProc.EPageOrientation.Landscape:
						swPageSetup.GetType().InvokeMember("Orientation",
							System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.Public, null, swPageSetup,
							new object[] { 2 });	//swPgOrientationLandscape = 2
						break;
				}
				swPageSetup.GetType().InvokeMember("HighQuality",
					System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.Public, null, swPageSetup, new object[] { true });
				// Fit-to-page is enabled for every scale mode except AsIs.
				swPageSetup.GetType().InvokeMember("ScaleToFit",
					System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.Public, null, swPageSetup,
					new object[] { dataExchange.PrintSettings.nScaleMode != ITaskProc.EScaleMode.AsIs });
				// Colour mode Color passes 1; every other colour mode passes 3.
				swPageSetup.GetType().InvokeMember("DrawingColor",
					System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.Public, null, swPageSetup,
					new object[] { (dataExchange.PrintSettings.nColorMode == ITaskProc.EPrinterColorMode.Color) ? 1 : 3 });
			}
			catch (Exception ex)
			{
				LogException(ex, null);
				return RC.SolidWorksPrintingFailed;
			}

			try
			{
				// The page range is adapted to the real sheet count and split into ranges. An
				// empty adopted string or an empty collection both return ArgInvidPrintPageRange.
				int nSheets = GetSheetCount(swDoc);
				string ar = Common.GetAdoptedPageRange(dataExchange.PrintSettings.sPageRange, nSheets, 1, (bool)loadingSettings.GetValue("SkipRepeatedPages"));
				if (!ar.Any()) return RC.ArgInvidPrintPageRange;
				
				RangesCollection rc = new RangesCollection();
				rc.Add(ar);
				int nCount = rc.GetItemsQuantity();
				if (nCount < 1) return RC.ArgInvidPrintPageRange;

				for (int i = 0; i < nCount; i++)
				{
					Range r = rc.GeItem(i);
					// With AsInPrinter the collate argument is passed as Missing.Value, leaving it
					// to the COM default. Otherwise it is true only for Collated.
					if (dataExchange.PrintSettings.nCollate == ITaskProc.ECollationMode.AsInPrinter)
					{
						object extent = swDoc.GetType().InvokeMember("Extension",
							System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.Public,
							null, swDoc, null);

						extent.GetType().InvokeMember("PrintOut",
							System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.Public,
							null, extent,
							new object[] { r.m_nFirst, r.m_nLast, dataExchange.PrintSettings.nCopies, System.Reflection.Missing.Value,
								dataExchange.PrintSettings.sPrinterName, ""});
					}
					else
					{
						object extent = swDoc.GetType().InvokeMember("Extension",
							System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.Public,
							null, swDoc, null);

						extent.GetType().InvokeMember("PrintOut",
							System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.Public,
							null, extent,
							new object[] { r.m_nFirst, r.m_nLast, dataExchange.PrintSettings.nCopies, 
								dataExchange.PrintSettings.nCollate==ITaskProc.ECollationMode.Collated,
								dataExchange.PrintSettings.sPrinterName, ""});
					}
				}
				// The printed-page count is computed apart from the print loop. For example, a
				// page list of 3 entries with nCopies 2 gives nPrintedPages 6; a null list counts
				// as one page.
				List<int> pl = Common.GetPagesListFromRanges(nSheets, ar, dataExchange.PrintSettings.nReverseOrder != 0, 
					dataExchange.PrintSettings.nPageRangeSelection, 1, (bool)loadingSettings.GetValue("SkipRepeatedPages"), false, 
					ITaskProc.EBookletBinding.Left, Duplex.Simplex, 0);
				dataExchange.nPrintedPages = pl != null ? pl.Count : 1;
				dataExchange.nPrintedPages = dataExchange.nPrintedPages * dataExchange.PrintSettings.nCopies;
				return RC.Ok;
			}
			catch (Exception ex)
			{
				LogException(ex, null);
			}
			return RC.SolidWorksPrintingFailed;
		}

		/// <summary>
		/// Thin reflection wrapper with no binder, used for the property reads in Ping and
		/// OpenFile.
		/// </summary>
		private static object Invoke(object obj, string method, System.Reflection.BindingFlags binding, params object[] par)
		{
			return obj.GetType().InvokeMember(method, binding, null, obj, par);
		}

		/// <summary>
		/// Declares what this helper supports. For Convert, GetInfo and Print it names SolidWorks
		/// as the external application, accepts the listed CAD types and produces PDF; other
		/// procedures return NotImplemented.
		/// </summary>
		public override Utils.RC FillHelperInfo(Utils.AppsInfo appInfo, ITaskProc.CHelperInfo dataExchange, ITaskProc.CLoadingSettings ls)
		{
			switch (dataExchange.procedureID)
			{
				case ITaskProc.EProcID.Convert:
				case ITaskProc.EProcID.GetInfo:
				case ITaskProc.EProcID.Print:
					dataExchange.externalAppsIDs = new List<ITaskProc.EAppID>() { ITaskProc.EAppID.SolidWorks };
					// Installation is checked only when requested. On this failure externalAppsIDs
					// is already set but the file-type lists are not.
					if((dataExchange.checkInstalledApps)&&((appInfo.GetAppInfo(Utils.AppId.SolidWorks)==null)||
						(appInfo.GetAppInfo(Utils.AppId.SolidWorks).status != Utils.AppStatus.Found))) return RC.NotSuitableAppFound;
					dataExchange.srcFilesList = new List<ITaskProc.EFileType>()
					{
						ITaskProc.EFileType.Sldasm,
						ITaskProc.EFileType.Sldprt,
						ITaskProc.EFileType.Slddrw,
						ITaskProc.EFileType.Dxf,
						ITaskProc.EFileType.Dwg,
						ITaskProc.EFileType.Stp
					};
					dataExchange.dstFilesList = new List<ITaskProc.EFileType>()
					{
						ITaskProc.EFileType.Pdf
					};
					dataExchange.getInfoMode = new List<ITaskProc.EGetInfoMode>(){ ITaskProc.EGetInfoMode.GetPages };
					return RC.Ok;
			}

			return RC.NotImplemented;
		}
	}
}

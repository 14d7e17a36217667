/*
 * Runs a caller-supplied operation against an Excel workbook opened through a COM server.
 * ProcessFile first makes sure a default printer is set, except for list requests. It then
 * recreates the COM server if it doesn't respond, opens the file, passes the document to the
 * callback, and closes it with CloseDoc. Setup failures flag the exchange so another helper can be
 * tried.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static CaldaZa.ITaskProc;
using System.Printing;
using Utils;

namespace CaldaZa
{
	internal partial class ExcelHelper : CPrintingBase
	{
		/// <summary>
		/// Marking the workbook saved and closing with false avoids a save prompt; the forced
		/// collection releases COM references before the caller's variable is nulled.
		/// </summary>
		void CloseDoc(ref dynamic excelDoc)
		{	if(!COMHelper.ValidateObject(excelDoc))
				return;

			try
			{	excelDoc.Saved = true;
				excelDoc.Close(false);

				GC.Collect();
				GC.WaitForPendingFinalizers();
				excelDoc = null;
			}
			catch(Exception x)
			{	LogException(x);
			}
		}

		Utils.RC ProcessFile(CDataExchange dataExchange, Func<dynamic, CDataExchange, Utils.RC> fpf)
		{	LogMethodEntry();
			Utils.RC rc = RC.kNoError;

			if(typeof(GetList_DataExchange) != dataExchange.GetType())
			{	var sDefaultPrinter = m_PrintersAbilities.GetDefaultPrinterName(dataExchange.bStartNewPrintSession);
				InfoLog("GetDefaultPrinterName() = " + sDefaultPrinter);
				// With no default printer, the first installed printer that passes validation
				// becomes the default.
				if(string.IsNullOrEmpty(sDefaultPrinter))
				{	List<string> prnList = m_PrintersAbilities.GetInstalledPrinters(false);
					InfoLog("prnList.Count() = " + (null==prnList ? null : prnList.Count.ToString()) );
					if(prnList.Any() == false)
						return RC.kPrnNoRedirectionPrinter;

					foreach(var prn in prnList)
					{
						InfoLog("item = " + prn);
						// set the first valid printer as default printer
						if(m_PrintersAbilities.ValidatePrinter(prn))
						{	InfoLog("attempt to call SetDefaultPrinter('" + prn + "')");
							m_PrintersAbilities.SetDefaultPrinter(prn);
							break;
						}
					}
				}
			}

			if(!Ping(m_COMSrv))	// initial creation of the COM server is expectedly slow
			{	rc = CreateCOMServer(m_sCOMServerID, ref m_COMSrv);
				if(rc != RC.kNoError)
				{	dataExchange.bCanTryAnotherHelper = true;
					return rc;
				}
			}

			dynamic excelDoc;
			rc = OpenFile(dataExchange.sFile, dataExchange.saPassword, out excelDoc);
			// A partially opened document is still closed before returning.
			if(rc != RC.kNoError)
			{	CloseDoc(ref excelDoc);
				dataExchange.bCanTryAnotherHelper = true;
				return rc;
			}

			// The callback's return code becomes the method's result; close errors are only
			// logged.
			rc = fpf(excelDoc, dataExchange);

			try
			{	CloseDoc(ref excelDoc);
			}
			catch(Exception x)
			{	LogException(x);
			}
			return rc;
		}
	}
}

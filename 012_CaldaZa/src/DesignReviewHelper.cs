/*
 * Prints a drawing by launching an external executable whose path is read from the loading setting
 * "CAD.DRHelperPath", and reports which source file types this helper accepts for printing.
 * PrintFile checks the executable path, copy count, printer name and page range, builds a quoted
 * command line, and runs it under the global timeout. It then merges the executable's own log into
 * this helper's log. A zero exit code counts as success, while any other code flags the exchange
 * so another helper can be tried. FillHelperInfo answers only for the Print procedure.
 */
using System;
using System.Collections.Generic;

using Utils;

using Logging = Utils.Logging;

namespace CaldaZa
{
	public class DesignReviewHelper : CHelperBase
	{
		public
			DesignReviewHelper( string helperFolder , ITaskProc.CGlobalSettings gs , CPrintersAbilities pa )
		{
			InitHelperBase( GetType().Name , helperFolder , gs , pa );
		}

		public override void Dispose()
		{
		}

		/*###########################################################################*/
		/*--------------------------- PRINT METHODS ---------------------------------*/
		/*###########################################################################*/
		public override RC
			PrintFile( ref ITaskProc.Print_DataExchange dataExchange ,
				ITaskProc.CLoadingSettings ls )
		{
			LogMethodEntry();

			String sDRHelperPath = (String)ls.GetValue( "CAD.DRHelperPath" );

			// A missing setting and a path to a file that does not exist both return
			// DR_HELPER_NOT_FOUND, and neither case is logged.
			if ( sDRHelperPath.IsNullOrEmpty() )
			{
				return RC.DR_HELPER_NOT_FOUND;
			}
			else if ( !FileTools.IsFileExists( sDRHelperPath ) )
			{
				return RC.DR_HELPER_NOT_FOUND;
			}
			else
			{
				InfoLog( "sDRHelperPath = '" + sDRHelperPath + "'" );
			}

			if ( dataExchange.PrintSettings.nCopies < 1 )
			{
				ErrorLog( "PrintFile() failed: m_nCopiesToPrint = " + dataExchange.PrintSettings.nCopies );
				return RC.PRINTER_SETTINGS_ERROR;
			}

			if ( dataExchange.PrintSettings.sPrinterName.IsNullOrEmpty() )
			{
				ErrorLog( "PrintFile() failed: Invalid printer name" );
				return RC.PRINTER_SETTINGS_ERROR;
			}

			// An empty page range is rejected, yet a non-empty range is never passed to the
			// executable either.
			if ( dataExchange.PrintSettings.sPageRange.IsNullOrEmpty() )
			{
				return RC.PRINT_RANGE_NOT_SUPPORTED;
			}

			String sLogPath = Logging.GetOldStyleLogPath( m_helperFolder );

			// Paths and the printer name are quoted so that spaces survive, while the copy count
			// is not. For example: print "D:\a b.dwf" "Office 1" 2 "<log path>".
			String sCmdLine =
				"print" + //command to DR Helper
				" " + "\"" + dataExchange.sFile + "\"" + //path to drawing
				" " + "\"" + dataExchange.PrintSettings.sPrinterName + "\"" + //printer to print
				" " + dataExchange.PrintSettings.nCopies + //copies to print
				" " + "\"" + sLogPath + "\""; //path to log file

			Int32 nResult = Common.CallExecutable( sDRHelperPath , sCmdLine , true ,
				globalSettings.nTimeoutInMilliseconds , this );

			// The third argument tells the log merge whether the run failed.
			Logging.CopyOldLog2New( sLogPath, m_logFilepath, nResult != 0 );

			if ( nResult == 0 )
			{
				// The reported page count is the number of copies, not real pages, so 3 copies
				// report 3.
				dataExchange.nPrintedPages = dataExchange.PrintSettings.nCopies;
				return RC.SUCCESS;
			}
			else
			{
				// Only a failing exit code sets the fallback flag. The validation failures above
				// return without setting it.
				dataExchange.bCanTryAnotherHelper = true;
				InfoLog( "CallExecutable() exit code value is: " + nResult );
				return RC.FILE_PRINTING_FAILED_BY_DWGREVIEW;
			}
		}

		/*###########################################################################*/
		/*----------------------------- OTHER METHODS -------------------------------*/
		/*###########################################################################*/
		override public RC FillHelperInfo( AppsInfo appInfo,
			ITaskProc.CHelperInfo dataExchange, ITaskProc.CLoadingSettings ls )
		{
			// Any procedure other than Print returns UNSUPPORTED_OPERATION and leaves dataExchange
			// untouched.
			if ( dataExchange.procedureID == ITaskProc.EProcID.Print )
			{
				//available_externalApps
				dataExchange.externalAppsIDs =
					new List<ITaskProc.EAppID>() { ITaskProc.EAppID.DesignReview };

				// The installed-app check runs only on request. When it fails, externalAppsIDs has
				// already been filled but srcFilesList has not.
				if ( dataExchange.checkInstalledApps )
				{
					AppsInfo.AppItemInfo info = appInfo.GetAppInfo( AppId.DesignReview );
					if ( info == null || info.status != AppStatus.Registered )
					{
						return RC.DR_HELPER_NOT_FOUND;
					}
				}

				dataExchange.srcFilesList =
					new List<ITaskProc.EFileType>()
							{
								ITaskProc.EFileType.Dwf,
								ITaskProc.EFileType.Dwfx
							};

				return RC.SUCCESS;
			}

			return RC.UNSUPPORTED_OPERATION;
		}

	} //class DesignReviewHelper
}

/*
 * Opens a document through a COM automation server and passes it to the callback fpf, returning
 * that callback's result. ProcessFile restarts the server when a ping fails, sets macro security
 * from the loading settings, and opens the file, retrying with the repair open function on format
 * or encryption errors. For print and convert requests it first resizes the canvas from the page
 * configuration and may downscale shapes. Every failure sets bCanTryAnotherHelper, which tells the
 * caller whether another helper may be tried.
 */
using System;
using System.Threading;
using System.Globalization;
using static CaldaZa.ITaskProc;
using Patagames.Pdf.Net;
using Microsoft.Win32;
using Utils;

namespace CaldaZa
{
	internal partial class WordHelper : CPrintingBase
	{
		//------------------------------------------------------------------
		Utils.RC ProcessFile( CDataExchange dataExchange, Func<Object, CDataExchange, Utils.RC> fpf )
		{
			LogMethodEntry();
			Utils.RC rc = RC.S_OK;

			if( !Ping( m_COMSrv ) )
			{
				if(((bool)loadingSettings.GetValue( "DOC.UpdateFields" )))
				{
					// Only when fields will be updated, and only when the server is recreated, is
					// the culture switched to en-US, with the previous one kept in m_oldCI.
					m_oldCI = Thread.CurrentThread.CurrentCulture;
					Thread.CurrentThread.CurrentCulture = new CultureInfo( "en-US" );
				}
				rc = CreateCOMServer( m_sCOMServerID, out m_COMSrv );
				if(rc != RC.S_OK)
				{
					dataExchange.bCanTryAnotherHelper = true;
					return rc;
				}
			}

			// Fast open needs every content-altering option off; for example, UpdateFields set to
			// true disables it.
			bool bEnableFastOpen = !((bool)loadingSettings.GetValue( "DOC.UpdateFields" )) &&
									(EDOCMarkupMode.AsIs == (EDOCMarkupMode)loadingSettings.GetValue( "DOC.MarkupMode" )) &&
									!((bool)loadingSettings.GetValue( "DOC.SkipComments" )) &&
									!((bool)loadingSettings.GetValue( "DOC.HideRevisions" )) &&
									!((bool)loadingSettings.GetValue( "DOC.DownscaleShapesToPageSize" ));

			if( dataExchange.GetType() == typeof( ITaskProc.Convert_DataExchange ) )
			{
				bEnableFastOpen = false;
			}
			
			if( ((bool)loadingSettings.GetValue( "DOC.EnableMacros" )) )
			{
				// 1 lets macros run and 3 disables them, matching the DisableAutoMacros flag
				// passed in each branch.
				m_COMSrv.AutomationSecurity = 1;
				m_COMSrv.WordBasic.DisableAutoMacros(0);
				bEnableFastOpen = false;
			}
			else
			{
				m_COMSrv.AutomationSecurity = 3;
				m_COMSrv.WordBasic.DisableAutoMacros(1);
			}

			dynamic document;
			rc = OpenFile( dataExchange.sFile, dataExchange.saPassword, out document, 
						   bEnableFastOpen, new OpenFileFunc(OpenEncriptedFile) );
			switch(rc)
			{
				// These two errors get one retry with the repair open function; if that also
				// fails, another helper may try the file.
				case RC.E_WrongFormat:
				case RC.E_InvalidEncryption:
					rc = OpenFile( dataExchange.sFile, dataExchange.saPassword, out document, 
								   bEnableFastOpen, new OpenFileFunc( OpenRepairEncriptedFile ) );
					if(rc != RC.S_OK)
					{
						dataExchange.bCanTryAnotherHelper = true;
						return rc;
					}
					break;
				case RC.E_PasswordProtected:
					// A password-protected file ends processing with no fallback to any other
					// helper.
					dataExchange.bCanTryAnotherHelper = false; 
					return rc;
				default:
					if(rc != RC.S_OK)
					{
						dataExchange.bCanTryAnotherHelper = true;
						return rc;
					}
					break;
			}

			// FillPageCofiguration fills these by ref; they start at 0 and null.
			decimal pageLeft = 0, pageTop = 0;
			CPageMargins pageMargins = null;

			System.Type t = dataExchange.GetType();
			if( t == typeof( ITaskProc.Print_DataExchange ) )
			{
				var cfg = (ITaskProc.Print_DataExchange)dataExchange;
				Common.FillPageCofiguration( null, cfg.helperID, dataExchange.sFile, loadingSettings, 
				                             ref pageLeft, ref pageTop, ref pageMargins );
			}
			else if( t == typeof( ITaskProc.Convert_DataExchange ) )
			{
				var cfg = (ITaskProc.Convert_DataExchange)dataExchange;
				Common.FillPageCofiguration( (ITaskProc.CMultipageSaveSettings)cfg.SaveSettings, cfg.helperID, dataExchange.sFile, loadingSettings, 
				                             ref pageLeft, ref pageTop, ref pageMargins );
			}
			else
			{
				// Other request types get no canvas resizing.
				rc = fpf(document, dataExchange);
				CloseDoc(ref document);
				return rc;
			}

			ChangeCanvasSize( document, 
				(float)pageLeft,
				(float)pageTop,
				pageMargins );

			if(((bool)loadingSettings.GetValue( "DOC.DownscaleShapesToPageSize" )))
			{
				DownscaleShapesToPageSize( document );
			}

			rc = fpf(document, dataExchange);

			// The document is closed whatever rc the callback returned.
			CloseDoc(ref document);
			return rc;
		}
	}
}

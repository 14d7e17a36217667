/*
 * Closes Word documents without saving and counts their pages through late-bound COM calls. The
 * page count and a page-range string are turned into a page quantity, which is stored in a shared
 * data exchange object. CalculateTotalPagesQuantity calls GetPagesCount, which repaginates before
 * reading page statistics. Errors are logged, and the page count falls back to zero.
 */
using System;
using System.Printing;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO.Compression;
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Drawing.Printing;

namespace CaldaZa
{
	partial class WordHelper: CPrintingBase
	{
		void CloseDoc(ref dynamic wordDoc)
		{
			TraceLog("WordHelper.CloseDoc() entry");

			if( !COMHelper.ValidateObject(wordDoc) )
				return;

			try
			{
				// Marking the document as saved before Close(0) keeps Word from prompting about
				// unsaved changes.
				wordDoc.Saved = true;
				wordDoc.Close(0); // wdDoNotSaveChanges

				// Collecting and waiting for finalizers lets leftover runtime wrappers around the
				// COM document be released.
				System.GC.Collect();
				System.GC.WaitForPendingFinalizers();
				wordDoc = null;
			}
			catch( System.Exception ex )
			{
				LogException( ex, null);
			}

			TraceLog("WordHelper.CloseDoc() end");
		}

		int GetPagesCount(dynamic wordDoc)
		{
			if( wordDoc == null)
				return 0;

			try
			{
				// Repaginating first makes the page statistic match the current layout; an
				// activation failure only logs a warning, and counting continues.
				wordDoc.Repaginate();
				if( ActivateDocument(wordDoc) != Utils.RC.Success )
					WarningLog("GetPagesCount(): ActivateDocument failed");
				
				return wordDoc.ComputeStatistics(2); // wdStatisticPages
			}
			catch( System.Exception ex )
			{
				LogException( ex, null);
			}

			return 0;
		}

		// GetPages info implementation
		//
		//  Parameters:
		//  dataExchange - Shared m/m object used to pass the parameters and return values
		Utils.RC CalculateTotalPagesQuantity(object wordDoc, ITaskProc.GetInfo_DataExchange dataExchange)
		{
			LogMethodEntry();
			// GetPagesCount returns 0 for a null document or a failed COM call, and that 0 is
			// passed on unchanged.
			dataExchange.nPages = Common.CalculateTotalPagesQuantity(GetPagesCount(wordDoc), dataExchange.sPageRange, 1, false);
			return Utils.RC.Success;
			
		}
		
	} // class WordHelper
	

} // namespace CaldaZa

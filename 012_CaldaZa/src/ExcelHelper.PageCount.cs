/*
 * Computes the page total for printing an Excel workbook and stores it in the data-exchange
 * object's page count. The worksheet-name setting picks the sheets by checking "*all*", then
 * "*default*", then "*selected*", and otherwise matches listed names. Each sheet's pages are
 * passed through the page range before summing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml.XPath;

namespace CaldaZa
{
	internal partial class ExcelHelper : CPrintingBase
	{
		private Utils.RC CalculateTotalPagesQuantity(dynamic excelDoc, ITaskProc.GetInfo_DataExchange dataExchange)
		{
			try
			{
				List<string> a = (List<string>)loadingSettings.GetValue("XLS.WorksheetNames");
				int num = excelDoc.Worksheets.Count();
				if (FindStringInList(a, "*all*", true))
				{
					// Worksheets are indexed from 1 up to the count, inclusive.
					int i = 1;
					int num2 = num;
					while (i <= num2)
					{
						// Adds onto whatever nPages already holds, as this branch does not reset
						// it first.
						dataExchange.nPages += Common.CalculateTotalPagesQuantity(excelDoc.Worksheets(i).PageSetup.Pages.Count, dataExchange.sPageRange);
						i++;
					}
					return Utils.RC.Success;
				}
				if (FindStringInList(a, "*default*", true))
				{
					// Only the active sheet counts, and its result replaces nPages.
					dataExchange.nPages = Common.CalculateTotalPagesQuantity(excelDoc.ActiveSheet.PageSetup.Pages.Count, dataExchange.sPageRange);
					return Utils.RC.Success;
				}
				if (FindStringInList(a, "*selected*", true))
				{
					foreach (dynamic obj2 in (IEnumerable)excelDoc.Application.ActiveWindow.SelectedSheets)
					{
						dataExchange.nPages += Common.CalculateTotalPagesQuantity(obj2.PageSetup.Pages.Count, dataExchange.sPageRange);
					}
					return Utils.RC.Success;
				}
				// Every worksheet whose name is listed counts; no match gives 0 pages.
				dataExchange.nPages = 0;
				for (int j = 1; j <= num; j++)
				{
					if (FindStringInList(a, excelDoc.Worksheets(j).name))
					{
						dataExchange.nPages += Common.CalculateTotalPagesQuantity(excelDoc.Worksheets(j).PageSetup.Pages.Count, dataExchange.sPageRange);
					}
				}
				return Utils.RC.Success;
			}
			catch (Exception ex)
			{
				// The error is logged against the file, and the error code below is returned
				// instead of Success.
				this.LogException(ex, dataExchange.sFile);
			}
			return Utils.RC.fc_ft_ex_error_return;
		}
	}
}

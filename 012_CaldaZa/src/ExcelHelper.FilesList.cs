/*
 * Turns a worksheet whose first row holds column titles into a list of row dictionaries, and
 * writes such a list to an INI file. ValidateTitle decides which titles are kept and under what
 * key. WorkSheet2TheList applies it to row 1 to choose columns, then gathers each later row's
 * non-empty cells under those keys. FilesList2INI writes the resulting list as numbered sections
 * plus an item count. The list is passed by ref and only appended to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Utils;

namespace CaldaZa
{
    partial class ExcelHelper : CPrintingBase
    {
        #region GetList

        /// <summary>
        /// Returns the key a column title maps to, or null to drop the column; e.g. title "Name"
        /// with headers {"name"} gives "name", and with no headers gives "Name" unchanged.
        /// </summary>
        public static string ValidateTitle(string sTitle, HashSet<string> headers)
        {
            if (sTitle.IsNullOrEmpty())
            {
                return null;
            }

            if (headers.IsNullOrEmpty())
            {
                // With no filter, every non-empty title is kept with its original case.
                return sTitle;
            }

            foreach (string header in headers)
            {
                // A wildcard match keys the column by its own lowercased title, so several columns
                // matching one pattern keep distinct keys; the first matching header in set order
                // wins.
                if (header.Contains("*") && sTitle.IsMatchTextWithWildCards(header)) //wild card
                {
                    return sTitle.ToLowerInvariant();
                }

                if (string.Equals(sTitle, header, StringComparison.OrdinalIgnoreCase))
                {
                    return header.ToLowerInvariant();
                }
            }

            return null;
        }

        private RC WorkSheet2TheList(dynamic                                   ws,
                                     ITaskProc.GetList_DataExchange            dataExchange,
                                     ref List<Dictionary<string, string>> filesList)
        {
            LogMethodEntry();

            // At least two used columns are required before any title is read.
            if (ws.UsedRange.Columns.Count() < 2)
            {
                return FCConst.PE_PRINTING_ERROR;
            }

            bool bSomethingFound = false;

            dynamic nColumns = ws.UsedRange.Columns.Count();
            dynamic nRows = ws.UsedRange.Rows.Count();

            //Look for Titles
            List<Tuple<string, int>> columnIndices = new List<Tuple<string, int>>();
            try
            {
                for (int col = 1; col <= nColumns; col++) 
                {
                    // Titles that are not text, such as numbers, give null here and their columns
                    // are skipped.
                    string title = ws.Cells(1, col).Value2 as string;
                    if (title != null)
                    {
                        string sValidTitle = ValidateTitle(title, dataExchange.headers);
                        if (!sValidTitle.IsNullOrEmpty())
                        {
                            columnIndices.Add(new Tuple<string, int>(sValidTitle, col));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogException(ex);
                return FCConst.PE_PRINTING_ERROR;
            }

            // Without a single recognised title there is nothing to collect.
            if(columnIndices.IsNullOrEmpty())
            {
                return FCConst.PE_PRINTING_ERROR;
            }

            // Data starts below the title row and runs to the last used row.
            for (int row = 2, lastRow = nRows; row <= lastRow; row++)
            {
                Dictionary<string, string> item = new Dictionary<string, string>();

                foreach (Tuple<string, int> colIndex in columnIndices)
                {
                    string key = colIndex.Item1;
                    int col = colIndex.Item2;

                    if (key == null)
                    {
                        continue;
                    }

                    try
                    {
                        string content = null;
                        dynamic objCell = ws.Cells(row, col);
                        dynamic objValue = objCell == null ? null : objCell.Value2;
                        content = objValue == null ? null : objValue.ToString();
                        // Empty cells add no key, so row dictionaries can have different key sets.
                        if (string.IsNullOrEmpty(content))
                        {
                            continue;
                        }

                        // If two columns map to the same key (e.g. "Name" and "NAME"), Add throws,
                        // the exception is logged below and the earlier column's value stays.
                        item.Add(key, content);
                    }
                    catch (Exception ex)
                    {
                        LogException(ex);
                    }
                }

                // Rows with no values are not added, so list positions need not match sheet rows.
                if (item.Any())
                {
                    filesList.Add(item);
                    bSomethingFound = true;
                }
            }

            if(bSomethingFound)
            {
                return FCConst.RC_OK;
            }

            // Also reached when every data row was empty.
            return FCConst.PE_PRINTING_ERROR;
        }
        public static RC FilesList2INI(List<Dictionary<string, string>> filesList, string sINIFilePath)
        {
            if (filesList == null || string.IsNullOrEmpty(sINIFilePath))
            {
                return FCConst.PE_PARAMS_INVALID;
            }

            IniFile pInfoIni = new IniFile();

            // The count lets a reader know how many I-sections follow.
            pInfoIni.SetInt("FileList", "Items", filesList.Count);

            int itemIndex = 0;

            foreach (var kvp in filesList) //excel may be disordered
            {
                itemIndex++;

                // Sections are numbered from 1 in list order: I1, I2 and so on.
                string section = "I" + itemIndex;
                foreach (var item in kvp)
                {
                    var key = item.Key;
                    // A leading '#' is stripped from the key, e.g. "#path" is written as "path".
                    if(key.Length > 0 && key[0] == '#')
                    {
                        key = key.Substring(1);
                    }
                    pInfoIni.SetString(section, key, item.Value);
                }
            }

            // Nothing reaches disk until this save, so a failure leaves no partial output from
            // this call.
            if (!pInfoIni.SaveToFile(sINIFilePath))
            {
                return FCConst.PE_CANNOT_SAVE_FILE;
            }

            return FCConst.RC_OK;
        }
        #endregion
    }
}

/*
 * Searches a string list and exports a worksheet to a fixed-format file. When the range is not
 * "all", the export reads the sheet's page count and adapts the range to it, honouring the
 * SkipRepeatedPages setting. It then parses the result into a RangesCollection and passes the
 * first span's bounds to ExportAsFixedFormat.
 */
namespace CaldaZa
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Windows;
    using System.Xml.XPath;
    using Microsoft.Win32;
    using Dic = System.Collections.Generic.Dictionary<string, string>;
    using DicObj = System.Collections.Generic.Dictionary<string, object>;
    using List = System.Collections.Generic.List<string>;
    using Aspose.Cells;


    partial class ExcelHelper : CPrintingBase
    {
        /// <summary>
        /// Returns true when any element compares equal to str, ignoring case by default; a null
        /// list, a null str or an empty list gives false.
        /// </summary>
        public static bool FindStringInList(List<string> lst, string str , bool bIgnoreCase = true)
        {
            if (lst == null || str == null)
            {
                return false;
            }
            if(!lst.Any())
            {
                return false;
            }
            foreach (var s in lst)
            {   
                if(string.Compare(s , str , bIgnoreCase) == 0 )
                {
                    return true;
                }
            }
            return false;   
        }

        private void MyExportAsFixedFormat(dynamic ws, int outFileType, string sOutFile, int nQual, string sPageRange)
        {             
            // A lastPage of -1 means no span was chosen, which selects the whole-sheet export
            // below.
            int firstPage = 0, lastPage = -1;


            if (string.Compare(sPageRange, "all", true) != 0 )
            {
                // If reading the page count throws, the exception is logged and 9999 is used as
                // the count.
                var nPages = 9999;
                try
                {
                    nPages = ws.PageSetup.Pages.Count;
                }
                catch (Exception ex)
                {
                    LogException(ex);
                }

                var sExcelPageRange = Common.GetAdoptedPageRange(sPageRange, nPages, 1, (bool)loadingSettings.GetValue("SkipRepeatedPages"));
                
                var tmp = new RangesCollection();
                tmp.Add(sExcelPageRange);
                var nRanges = tmp.GetItemsQuantity();
                // Only the first parsed span is used; any later spans are ignored.
                if (nRanges > 0)
                {
                    var range = tmp.GeItem(0);
                    firstPage = range.m_nFirst;
                    lastPage = range.m_nLast;
                }
            }

            if (0 <= firstPage && -1 == lastPage)
            {
                // Missing.Value leaves the From and To arguments unset, so the sheet is exported
                // without page bounds.
                ws.ExportAsFixedFormat(outFileType, sOutFile, nQual , true , false, Missing.Value, Missing.Value, false);
                
            }
            else
            {
                ws.ExportAsFixedFormat(outFileType, sOutFile, nQual, true, false, firstPage , lastPage, false);
                
            }
        }        
    }
 }

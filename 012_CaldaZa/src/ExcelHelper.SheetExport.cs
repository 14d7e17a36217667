using System;
using System.Windows.Xps.Packaging;
using System.Drawing.Imaging;
using System.Windows;
using Patagames.Pdf;
using Patagames.Pdf.Net;
using PdfSharp.Pdf;
using PdfSharp.Xps;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Policy;
using System.Security.Principal;
using System.Security.Permissions;

namespace CaldaZa
{
    internal partial class ExcelHelper :
        CPrintingBase
    {
        // export worksheet to output file name
        #region "zOverflow - Private Function DoExportWorkSheet(ByRef excelDoc As Object, ByRef ws As Object, ByVal outFileType As Integer, ByVal sOutFile As String, ByVal nQual As Integer, ByVal sPageRange As String) As Utils.RC"
        //================================================================================
        //================================================================================
        //================================================================================
        //================================================================================
        /// <summary>
        /// Code for  Utils.RC DoExportWorkSheet(object excelDoc, object ws, int outFileType, string sOutFile, int nQual, string sPageRange)
        /// </summary>
        /// <param name="excelDoc">object</param>
        /// <param name="ws">object</param>
        /// <param name="outFileType">int</param>
        /// <param name="sOutFile">string</param>
        /// <param name="nQual">int</param>
        /// <param name="sPageRange">string</param>
        /// <returns>Utils.RC</returns>
        private Utils.RC DoExportWorkSheet(dynamic excelDoc, dynamic ws, int outFileType, string sOutFile, int nQual, string sPageRange)
        {
            // Exports one worksheet through MyExportAsFixedFormat. An export failure is logged
            // and returned as a nonzero code, so the caller gets 0 only when the export succeeds.
            LogMethodEntry();
            if (excelDoc == null || ws == null || string.IsNullOrEmpty(sOutFile))
            {
                // A null workbook, null worksheet or empty output name returns this nonzero code
                // before anything in the workbook is touched.
                return (Utils.RC)0x42616444;
            }
            // the first worksheet is exported from a copy placed after the last worksheet
            if (ws.Previous == null)
            {
                // The count is read before copying, so the copy lands at index nCount + 1, just
                // after the sheet that was last.
                dynamic nCount = excelDoc.Worksheets.Count;
                try
                {
                    ws.Copy(Type.Missing, excelDoc.Worksheets(nCount));
                    // This relies on the copy being inserted right after Worksheets(nCount). With
                    // three sheets, the copy is Worksheets(4).
                    dynamic ws2 = excelDoc.Worksheets(nCount + 1);
                    MyExportAsFixedFormat(ws2, outFileType, sOutFile, nQual, sPageRange);
                    // The copy is deleted only after a successful export. If the export throws,
                    // the copy stays in the workbook and the direct export below still runs.
                    ws2.Delete();
                    return (Utils.RC)0;
                }
                catch (System.Exception excep)
                {
                    LogException(excep, null);
                }
                try
                {
                    // This fallback runs only after the copy path threw. Any failure here is
                    // logged and returned as a nonzero code.
                    InfoLog("ExcelHelper.DoExportWorkSheet() - attempt to export without copying worksheet");
                    MyExportAsFixedFormat(ws, outFileType, sOutFile, nQual, sPageRange);
                }
                catch (System.Exception excep1)
                {
                    LogException(excep1, null);
                    return (Utils.RC)0x42616444;
                }
            }
            else
            {
                try
                {
                    // Sheets that have a previous sheet are always exported directly, with no
                    // copy.
                    MyExportAsFixedFormat(ws, outFileType, sOutFile, nQual, sPageRange);
                }
                catch (System.Exception excep2)
                {
                    LogException(excep2, null);
                    return (Utils.RC)0x42616444;
                }
            }
            return (Utils.RC)0;
        }
        //================================================================================
        //================================================================================
        //================================================================================
        //================================================================================
        
        #endregion
    }
}

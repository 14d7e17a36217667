/*
 * Opens a spreadsheet through the Excel COM server in m_COMSrv and hands it back through the out
 * parameter with a return code. CSV files go through Workbooks.OpenText, and the first workbook in
 * the collection is taken. Other files go through OpenEncriptedFile with the candidate passwords.
 * The workbook is then validated and activated, closed again on a bad password, or otherwise
 * column-auto-fitted when the matching loading setting is on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Utils;
using System.Windows.Xps.Packaging;
using System.Printing;
using System.Windows.Controls;
using System.Net.Mail;
using System.Windows.Forms;

using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Drawing.Imaging;
using System.Reflection;
using Word = Microsoft.Office.Interop.Word;

namespace CaldaZa
{
    partial class ExcelHelper : CPrintingBase
    {
        Utils.RC OpenFile( string sFile, HashSet<string> saPassword, out dynamic excelDoc )
        {
            // Cleared first so the out value is null whenever no workbook is obtained.
            excelDoc = null;
            bool isAutoFitColumns = false;
            try
            {
                RC retVal;
                if ( FileTools.GetFileExt( sFile ).ToLower() == ".csv" )
                {
                    m_COMSrv.Workbooks.OpenText( sFile, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                        Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, true );
                    if ( m_COMSrv.Workbooks.Count() > 0 )
                    {
                        // Excel collections are 1-based, so Item(1) is the first open workbook.
                        excelDoc = m_COMSrv.Workbooks.Item( 1 );
                        isAutoFitColumns = (bool)loadingSettings.GetValue("CSV.AutoFitColumns");
                    }
                }
                else
                {
                    // On failure this yields null and leaves its own code in retVal, which is
                    // passed straight back.
                    excelDoc = OpenEncriptedFile( sFile, saPassword, out retVal );
                    if ( excelDoc == null )
                        return retVal;
                    isAutoFitColumns = (bool)loadingSettings.GetValue("XLS.AutoFitColumns");
                }

                if ( !COMHelper.ValidateObject( excelDoc ) )
                    return RC.kRCUnsupportedFile;

                retVal = ActivateDocument( excelDoc );
                // After CloseDoc excelDoc may no longer be usable, so the bad-password code is
                // returned before the auto-fit below.
                if ( retVal == RC.kRCBadPassword )
                {
                    try
                    {
                        // A failure while closing is only logged, so the bad-password code still
                        // reaches the caller.
                        CloseDoc( ref excelDoc );
                    }
                    catch ( Exception err )
                    {
                        LogException( err );
                    }
                    return retVal;
                }

                if ( isAutoFitColumns )
                {
                    // Reached for every activation result except bad password, and
                    // ActivateDocument's code is still returned.
                    foreach (var sheet in excelDoc.Worksheets)
                        sheet.Columns.AutoFit();
                }

                return retVal;
            }
            catch ( Exception err )
            {
                // Any exception ends as kRCUnsupportedFile, though excelDoc may already hold an
                // opened workbook.
                LogException( err, sFile );
            }
            return RC.kRCUnsupportedFile;
        }
    }
}

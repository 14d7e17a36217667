/*
 * Exports an Excel workbook, reached through dynamic calls, to fixed-format output files and
 * records every produced or skipped output path in the caller's data exchange list. The output is
 * one file per selected, named or visible worksheet, or one file for the whole workbook. DoExport
 * reads the worksheet selection and page-setup options from loadingSettings and asks
 * Common.GenerateFilePath for each output path. It applies page setup, then calls
 * DoExportWorkSheet or MyExportAsFixedFormat. When named sheets produce more than one entry and
 * XLS.SplitWorksheets is false, the PDF helper combines the entries into one file and the
 * intermediate files are deleted.
 */
using System;
using System.Collections.Generic;
using static CaldaZa.ITaskProc;
using Utils;


namespace CaldaZa
{
    //=================================================================================
    internal partial class ExcelHelper : CPrintingBase
    {

        //=============================================================================
        Utils.RC DoExport( dynamic excelDoc,
                           ref ITaskProc.Convert_DataExchange dataExchange, int outFileType, string sOutFileExt)
        {
            LogMethodEntry();   //sample of calling the debug log method
            // Starts as an error, so the named-sheet branch returns eInvalidParametersError when
            // no sheet name matches and no combine step replaces the value.
            RC result = RC.eInvalidParametersError;
            string outFilepath = null;
            // Holds per-sheet failures apart from result, so a later sheet that succeeds or is
            // skipped cannot hide an earlier failure; the multi-sheet branches return this value
            // in preference to result.
            RC sheetsError = RC.eOK;
            // Paths whose generation declined the file; the combine step uses this list so that it
            // does not delete those files.
            List<string> skippedFiles = new List<string>();

            List<string>    listWorksheetNames  = (List<string>)    this.loadingSettings.GetValue("XLS.WorksheetNames");
            // Loaded from XLS.SplitWorksheets. When false, matched named sheets are combined after
            // export and an *all* selection exports the workbook as one file. When true, *all*
            // exports each visible sheet separately.
            bool            mergeSeparateSheets = (bool)            this.loadingSettings.GetValue("XLS.SplitWorksheets");
            string          printerName         = m_PrintersAbilities.GetDefaultPrinterName(false);
            ITaskProc.EScaleMode    exportMethod        = (ITaskProc.EScaleMode) this.loadingSettings.GetValue("XLS.ExportScaleMode");
            int                     zoomPercent         = (int)                  this.loadingSettings.GetValue("XLS.ExportZoomPercent");
            int                     orientation         = -2;
            ITaskProc.EPageOrientation pageOrientation  = (ITaskProc.EPageOrientation) this.loadingSettings.GetValue("XLS.ExportPageOrientation");
            ITaskProc.EPrinterColorMode printerColorMode = ITaskProc.EPrinterColorMode.Color;
            int                     pageOrder = 0;
            // Supplies the overwrite mode, output folder and page range used for every path and
            // export below.
            CSaveSettings           saveSettings        = (CSaveSettings) dataExchange.SaveSettings;







            //---------- Work WorkSheets selected
            if ( FindStringInList( listWorksheetNames, "*default*", true ) || FindStringInList( listWorksheetNames, "*selected*", true ) )
            {
                // The *default* and *selected* markers export only the active sheet, after page
                // setup has been applied to every sheet selected in the active window.
                InfoLog( 
                    string.Format( 
                    "ExcelHelper.DoExport() attempts to process worksheet {0}", excelDoc.ActiveSheet.Name ) );

                PathGeneratorInfo pathGenerator = new PathGeneratorInfo (saveSettings.nOverwriteExistingFile, dataExchange.sFile, sOutFileExt, sOutFolderPath: saveSettings.sOutFolder, sWorksheetName: excelDoc.ActiveSheet.Name );
                // A false return means the export is skipped: the path is still recorded with
                // length 0 and OK is returned without touching any sheet.
                if ( !Common.GenerateFilePath( pathGenerator, m_logFilepath, dataExchange.mw, ref outFilepath, 218
                    ) 
                    )
                {
                    dataExchange.saOutFilesList.Add (new CFileData (outFilepath, 0, new DateTime(), dataExchange.mw.Clone(), 0, new DateTime(), -1));
                    return Utils.RC.eOK;
                }

                try
                {
                    foreach ( dynamic each in excelDoc.Application.ActiveWindow.SelectedSheets)
                    {
                        ChangeWSPageSetup( each, printerName, orientation, pageOrientation, exportMethod, zoomPercent, printerColorMode );
                    }

                    // Only the active sheet is exported even when several are selected; the loop
                    // above changes page setup alone.
                    result = DoExportWorkSheet( excelDoc, excelDoc.ActiveSheet, outFileType, outFilepath, pageOrder, saveSettings.sPageRange);
                    if ( result == Utils.RC.eOK )
                    { // no error...
                        dataExchange.saOutFilesList.Add (new CFileData (outFilepath, FileTools.GetFileLength (outFilepath), new DateTime(), dataExchange.mw.Clone(), 0, new DateTime(), -1));
                    }
                    return result;
                }
                catch( Exception e )
                {
                    // There is no return here, so after an exception control falls through to the
                    // name and *all* handling below, which uses the same worksheet list.
                    LogException( e, dataExchange.sFile );
                }
            }

            // Without *all*, list entries are matched against worksheet names, and each matching
            // sheet is exported to its own file.
            if ( !FindStringInList( listWorksheetNames, "*all*", true ) )
            {

                foreach ( dynamic each in excelDoc.Worksheets) // get all worksheet 
                {
                    if ( FindStringInList( listWorksheetNames, each.Name, true ) ) //if ( Name is in the list )
                    {
                        InfoLog( 
                            string.Format( 
                            "ExcelHelper.DoExport() attempts to process worksheet {0}", each.Name ) );


                        PathGeneratorInfo pathGenerator = new PathGeneratorInfo (saveSettings.nOverwriteExistingFile, dataExchange.sFile, sOutFileExt, sOutFolderPath: saveSettings.sOutFolder, sWorksheetName: each.Name );
                        // outFilepath is passed by ref and reused, so each call overwrites it with
                        // the path for the current sheet.
                        if( !Common.GenerateFilePath(pathGenerator, m_logFilepath, dataExchange.mw, ref outFilepath, 218 )
                            )
                        {
                            dataExchange.saOutFilesList.Add (new CFileData (outFilepath, 0, new DateTime(), dataExchange.mw.Clone(), 0, new DateTime(), -1));
                            // A skipped sheet sets result to OK; an earlier sheet's failure is
                            // kept separately and returned instead.
                            result = Utils.RC.eOK;
                            skippedFiles.Add (outFilepath);
                        }
                        else
                        {
                            try
                            {
                                ChangeWSPageSetup( each, printerName, orientation, pageOrientation, exportMethod, zoomPercent, printerColorMode );
                                result = DoExportWorkSheet( excelDoc, each, outFileType, outFilepath, pageOrder, saveSettings.sPageRange);
                                if ( result == Utils.RC.eOK )
                                { // no error...
                                    dataExchange.saOutFilesList.Add (new CFileData (outFilepath, FileTools.GetFileLength (outFilepath), new DateTime(), dataExchange.mw.Clone(), 0, new DateTime(), -1));
                                }
                                else
                                {
                                    // An export failure is remembered while the loop goes on with
                                    // the remaining sheets.
                                    sheetsError = result;
                                }

                            }
                            catch( Exception e )
                            {
                                LogException( e, dataExchange.sFile );
                                // An exception from page setup or export counts as
                                // eInvalidParametersError in the final return, and the loop moves
                                // on.
                                sheetsError = RC.eInvalidParametersError;
                            }
                        }
                    }

                }

                // Combining needs more than one entry. The count includes zero-length entries for
                // skipped sheets and any entries the list already held on entry.
                if (false == mergeSeparateSheets && dataExchange.saOutFilesList.Count > 1)
                {   //Combine all for same source in a single file.
                    Combine_DataExchange combineDataExchange = new Combine_DataExchange () { 
                        helperID = EHelperID.PatagamesPdfium,
                        sFile = dataExchange.sFile,
                        mw = dataExchange.mw.Clone()
                        , SaveSettings = new CPDFSaveSettings() 
                        {
                            sPageRange = "all",
                            sOutFolder = saveSettings.sOutFolder,
                            nOverwriteExistingFile = ITaskProc.ExistingFileActions.CreateNewFile
                        }
                    };
                    // The combined file is named from the source file and destination extension
                    // rather than from a worksheet.
                    combineDataExchange.mw.outFileNameTemplate = "{SrcFileName}.{DstFileExt}";

                    combineDataExchange.saFilesList = new List<ITaskProc.Combine_DataExchange.InputFileInfo>();
                    foreach (var i in dataExchange.saOutFilesList)
                    {
                        // Every recorded entry, skipped ones included, becomes a combine input, in
                        // list order.
                        combineDataExchange.saFilesList.Add (new Combine_DataExchange.InputFileInfo() { filepath = i.m_sFileName } );
                    }

                    // result becomes the combine outcome; if combining fails, the per-sheet files
                    // stay and saOutFilesList still lists them.
                    result = m_PDFHelper.CombineFilesList (ref combineDataExchange, this.loadingSettings);
                    if (result == RC.eOK)
                    {
                        // Remove all intermediate files
                        foreach (Combine_DataExchange.InputFileInfo entry in combineDataExchange.saFilesList)
                        {
                            // Skipped entries are in the list too; pre-existing files they
                            // point to are kept.
                            if (!skippedFiles.Contains (entry.filepath))
                                Utils.FSExtensions.DeleteFile (entry.filepath);
                        }

                        dataExchange.saOutFilesList.Clear ();
                        // On success the caller sees only the output list produced by the combine.
                        dataExchange.saOutFilesList = combineDataExchange.saOutFilesList;
                    }    
                }

                // Example: sheet A fails with code X and sheet B exports OK, so sheetsError is X
                // and result is OK; X is returned.
                return sheetsError != RC.eOK ? sheetsError : result;
            }
            // Reached only when *all* is in the list, either directly or after an exception in the
            // selected-sheet branch.
            if ( mergeSeparateSheets )
            {
                foreach ( dynamic each in excelDoc.Worksheets ) // Visible WorkSheets
                {
                    // Hidden sheets are passed over without any entry.
                    if ( each.Visible == -1 )	// XlSheetVisibility.xlSheetVisible )
                    {
                        InfoLog(
                            string.Format(
                            "ExcelHelper.DoExport() attempts to process worksheet {0}", each.Name ) );
                        
                        PathGeneratorInfo pathGenerator = new PathGeneratorInfo (saveSettings.nOverwriteExistingFile, dataExchange.sFile, sOutFileExt, sOutFolderPath: saveSettings.sOutFolder, sWorksheetName: each.Name );
                        if( !Common.GenerateFilePath(pathGenerator, m_logFilepath, dataExchange.mw, ref outFilepath, 218
                                 ) 
                            )
                        {
                            // Unlike the named-sheet loop, skipped paths are not tracked here,
                            // because no combine step follows.
                            dataExchange.saOutFilesList.Add (new CFileData (outFilepath, 0, new DateTime(), dataExchange.mw.Clone(), 0, new DateTime(), -1));
                            result = Utils.RC.eOK;
                        }
                        else
                        {
                            try
                            {
                                ChangeWSPageSetup( each, printerName, orientation, pageOrientation, exportMethod, zoomPercent, printerColorMode );
                                result = DoExportWorkSheet( excelDoc, each, outFileType, outFilepath, pageOrder, saveSettings.sPageRange);
                                if ( result == Utils.RC.eOK )
                                { // no error...
                                    dataExchange.saOutFilesList.Add (new CFileData (outFilepath, FileTools.GetFileLength (outFilepath), new DateTime(), dataExchange.mw.Clone(), 0, new DateTime(), -1));
                                }
                                else
                                {
                                    sheetsError = result;
                                }
                            }
                            catch( Exception e )
                            {
                                LogException( e, dataExchange.sFile );
                                sheetsError = RC.eInvalidParametersError;
                            }
                        }
                    }
                };
                // The same rule applies as above: any recorded sheet failure wins over the last
                // result.
                return sheetsError != RC.eOK ? sheetsError : result;
            }
            else
            {
                // An empty worksheet name yields one path for the whole workbook.
                PathGeneratorInfo pathGenerator = new PathGeneratorInfo (saveSettings.nOverwriteExistingFile, dataExchange.sFile, sOutFileExt, 0, saveSettings.sOutFolder, 0, String.Empty, String.Empty );
                if ( Common.GenerateFilePath( pathGenerator, m_logFilepath, dataExchange.mw, ref outFilepath, 218
                    ) 
                    )
                {
                    // Page setup is applied at workbook level, and the whole document is exported
                    // in one call; the recorded length is then read from the written file.
                    ChangeWBPageSetup( excelDoc, printerName, orientation, pageOrientation, exportMethod, zoomPercent, printerColorMode );
                    MyExportAsFixedFormat( excelDoc, outFileType, outFilepath, pageOrder, saveSettings.sPageRange);
                    dataExchange.saOutFilesList.Add (new CFileData (outFilepath, FileTools.GetFileLength (outFilepath), new DateTime(), dataExchange.mw.Clone(), 0, new DateTime(), -1));
                }
                else
                {
                    dataExchange.saOutFilesList.Add (new CFileData (outFilepath, 0, new DateTime(), dataExchange.mw.Clone(), 0, new DateTime(), -1));
                }
                // This branch returns OK whether the file was written or skipped.
                return (Utils.RC) RC.eOK;
            }
        }

    }
}

/*
 * Drives an OpenOffice installation through COM late binding to count pages, convert documents to
 * PDF, RTF or text, and print them. The public CalculateTotalPagesQuantity, ConvertFile and
 * PrintFile overrides each store the loading settings and pass a lambda to ProcessFile.
 * ProcessFile starts the COM server on first use, opens the source hidden and read-only, runs the
 * lambda on that document, then closes it. The service manager and desktop are kept across calls
 * and released in Dispose. When the view cursor cannot report a page count, GetPagesCount falls
 * back to exporting a PDF and asking m_PDFHelper to count its pages.
 */
namespace CaldaZa
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Drawing.Printing;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Runtime.Serialization.Formatters.Binary;
    using System.Runtime.Serialization.Json;
    using System.Timers;
    using System.Windows;
    using System.Windows.Threading;
    using System.Xml.Serialization;
    using System.Xml.XPath;
    using System.Xml.Xsl;

    using Rebex.Mime.Headers;
    using Utils;

    internal class OpenOfficeHelper : CPrintingBase
    {
        /// <summary>
        /// A null value means the COM server has not been started yet, which ProcessFile uses to
        /// decide whether to call CreateCOMServer. The service manager is also the factory for the
        /// PropertyValue structs passed to document calls.
        /// </summary>
        object m_ServiceManager;
        /// <summary>
        /// The Desktop frame object through which every document is loaded. Dispose calls terminate
        /// on it.
        /// </summary>
        object m_Desktop;

        /// <summary>
        /// Used only by the page-count fallback in GetPagesCount, and nothing in this class assigns
        /// it.
        /// </summary>
        internal CHelperBase m_PDFHelper;

        public OpenOfficeHelper(string helperFolder, ITaskProc.CGlobalSettings gs, CPrintersAbilities pa)
        {
            InitHelperBase(GetType().Name, helperFolder, gs, pa);
        }

        /// <summary>
        /// Terminates the desktop first and then releases the service manager. Each stage has its
        /// own try, so a failure in the first stage does not keep the second from running. The
        /// forced collection lets the runtime finalise the released COM wrappers. CreateCOMServer
        /// also calls this to undo a partly created server.
        /// </summary>
        override public void Dispose()
        {
            try {
                if((m_Desktop != null) && (Marshal.IsComObject(m_Desktop) == true)) {
                    m_Desktop.GetType().InvokeMember("terminate", BindingFlags.Default | BindingFlags.InvokeMethod, null, m_Desktop, null);
                    Marshal.FinalReleaseComObject(m_Desktop);
                    m_Desktop = null;
                }
            } catch(Exception ex) {
                LogException(ex);
            }

            try {
                if((m_ServiceManager != null) && (Marshal.IsComObject(m_ServiceManager) == true))
                    Marshal.FinalReleaseComObject(m_ServiceManager);

                GC.Collect();
                GC.WaitForPendingFinalizers();
                m_ServiceManager = null;
            } catch(Exception ex) {
                LogException(ex);
            }
        }

        /// <summary>
        /// The ProgID lookup passes throwOnError true, so a missing OpenOffice registration throws
        /// and lands in the catch. Dispose then clears whatever was created, so the next
        /// ProcessFile call tries to start the server again.
        /// </summary>
        RC CreateCOMServer()
        {
            try {
                Type type = Type.GetTypeFromProgID("com.sun.star.ServiceManager", true);

                m_ServiceManager = Activator.CreateInstance(type);
                m_Desktop = type.InvokeMember("createInstance", BindingFlags.Default | BindingFlags.InvokeMethod, null, m_ServiceManager, new object[] { "com.sun.star.frame.Desktop" });
                
                return ErrorCodes.ERR_NONE;
            } catch(Exception ex) {
                LogException(ex);
                Dispose();
            }

            return ErrorCodes.ERROR_OPENOFFICEHELPER_DESKTOP_CREATE_FAILED;
        }

        /// <summary>
        /// Builds a UNO PropertyValue struct through the COM bridge and fills in its Name and
        /// Value. It needs m_ServiceManager, so it works only after CreateCOMServer has succeeded.
        /// </summary>
        object CreatePropertyValue(string name, object value)
        {
            object propertyValue = Invoke(m_ServiceManager, "Bridge_GetStruct", BindingFlags.InvokeMethod | BindingFlags.CreateInstance | BindingFlags.GetProperty,
                "com.sun.star.beans.PropertyValue");
            Invoke(propertyValue, "Name", BindingFlags.SetProperty, name);
            Invoke(propertyValue, "Value", BindingFlags.SetProperty, value);

            return propertyValue;
        }

        /// <summary>
        /// A shorthand for late-bound calls on a COM object. Passing a literal null for par makes
        /// the params array null, which means the member is called with no arguments.
        /// </summary>
        static object Invoke(object obj, string method, BindingFlags binding, params object[] par)
        {
            return obj.GetType().InvokeMember(method, binding, null, obj, par);
        }

        /// <summary>
        /// Loads the file with ReadOnly and Hidden set, so no window appears and the source cannot
        /// be changed. ooDoc stays null if loading throws, and the call also fails when COMHelper
        /// rejects the returned object.
        /// </summary>
        RC OpenFile(string sFile, out object ooDoc)
        {
            LogMethodEntry();

            ooDoc = null;

            try {
                object[] propertyValues = new object[]
                {
                    CreatePropertyValue("ReadOnly", true),
                    CreatePropertyValue("Hidden", true)
                };

                // The local path becomes a file URL, because loadComponentFromURL takes URLs.
                // "_blank" asks for a new frame, and 0 passes no search flags.
                object[] pars = new object[] { new Uri(sFile).AbsoluteUri, "_blank", 0, propertyValues };
                ooDoc = m_Desktop.GetType().InvokeMember("loadComponentFromURL", BindingFlags.Default | BindingFlags.InvokeMethod, null, m_Desktop, pars);
            } catch(Exception ex) {
                LogException(ex);
                return ErrorCodes.ERROR_OPENOFFICEHELPER_FILE_OPEN_FAILED;
            }

            if(COMHelper.ValidateObject(ooDoc) == false)
                return ErrorCodes.ERROR_OPENOFFICEHELPER_FILE_OPEN_FAILED;

            return ErrorCodes.ERR_NONE;
        }

        /// <summary>
        /// Closes the document and releases its COM object. ooDoc is set to null only when both
        /// steps succeed, so after an exception the caller still holds the reference.
        /// </summary>
        void CloseDoc(ref object ooDoc)
        {
            if(COMHelper.ValidateObject(ooDoc) == false)
                return;

            try {
                ooDoc.GetType().InvokeMember("Close", BindingFlags.Default | BindingFlags.InvokeMethod, null, ooDoc, new object[] { true });

                Marshal.FinalReleaseComObject(ooDoc);
                GC.Collect();
                GC.WaitForPendingFinalizers();
                ooDoc = null;
            } catch(Exception ex) {
                LogException(ex);
            }
        }

        /// <summary>
        /// Chooses the OpenOffice PDF filter that matches the module that opens the source type.
        /// Matching is by lower-cased extension, so ".XLSX" gives calc_pdf_Export, and any unlisted
        /// extension, such as ".doc", falls back to writer_pdf_Export.
        /// </summary>
        string GetPDFExporterName(string sFile)
        {
            string sExporter = "writer_pdf_Export";

            switch(FileTools.GetFileExt(sFile).ToLower() ?? "") {
            case ".xls":
            case ".xlsx":
            case ".ots":
            case ".ods":
                sExporter = "calc_pdf_Export";
                break;
            case ".wmf":
            case ".emf":
            case ".bmp":
            case ".gif":
            case ".png":
            case ".tif":
            case ".tiff":
            case ".jpg":
            case ".jpeg":
            case ".svg":
            case ".pcx":
            case ".tga":
            case ".odg":
                sExporter = "draw_pdf_Export";
                break;
            case ".pps":
            case ".ppt":
            case ".pptx":
            case ".odp":
                sExporter = "impress_pdf_Export";
                break;
            case ".odf":
                sExporter = "math_pdf_Export";
                break;
            } // switch

            return sExporter;
        }

        /// <summary>
        /// Stores the open document as RTF at sOutFile, with Overwrite true so an existing file
        /// there is replaced. Any COM error is logged and returned as the RTF save failure code.
        /// </summary>
        RC ExportToRTF(object ooDoc, string sOutFile)
        {
            try {
                object[] propertyValues = new object[]
                {
                    CreatePropertyValue("FilterName", "Rich Text Format"),
                    CreatePropertyValue("Overwrite", true)
                };

                ooDoc.GetType().InvokeMember("storeToURL", BindingFlags.Default | BindingFlags.InvokeMethod, null, ooDoc, new object[] {
                    new Uri(sOutFile).AbsoluteUri, propertyValues
                });

                return ErrorCodes.ERR_NONE;
            } catch(Exception ex) {
                LogException(ex);
            }

            return ErrorCodes.ERROR_OPENOFFICEHELPER_FILE_RTF_SAVE_FAILED;
        }

        /// <summary>
        /// Works the same way as ExportToRTF, but uses the filter name chosen by
        /// GetPDFExporterName, so a spreadsheet goes through calc_pdf_Export.
        /// </summary>
        RC ExportToPDF(object ooDoc, string sOutFile, string sPDFExporter)
        {
            try {
                object[] propertyValues = new object[] {
                        CreatePropertyValue("FilterName", sPDFExporter),
                        CreatePropertyValue("Overwrite", true)
                };

                ooDoc.GetType().InvokeMember("storeToURL", BindingFlags.Default | BindingFlags.InvokeMethod, null, ooDoc, new object[] {
                    new Uri(sOutFile).AbsoluteUri, propertyValues
                });

                return ErrorCodes.ERR_NONE;
            } catch(Exception ex) {
                LogException(ex);
            }

            return ErrorCodes.ERROR_OPENOFFICEHELPER_FILE_PDF_SAVE_FAILED;
        }

        /// <summary>
        /// Walks the document through its view cursor and writes plain text in the encoding from
        /// the text save settings. Split mode writes one file per page, AsIs writes a single file,
        /// and any other mode, or any COM error, returns the TXT failure code. This method adds its
        /// own entries to saOutFilesList, so ConvertFileInternal does not add one for text output.
        /// </summary>
        RC ExportToTXT(object ooDoc, ITaskProc.Convert_DataExchange dataExchange)
        {
            try {
                object viewCursor = Invoke(
                    Invoke(ooDoc, "CurrentController", BindingFlags.GetProperty, null),
                    "getViewCursor", BindingFlags.Default | BindingFlags.InvokeMethod, null);

                Invoke(viewCursor, "jumpToLastPage", BindingFlags.Default | BindingFlags.InvokeMethod, null);
                // getPage returns a boxed short, and unboxing must use the exact type, so the
                // value is cast to short before it widens to int.
                int nLastPage = (short)Invoke(viewCursor, "getPage", BindingFlags.Default | BindingFlags.InvokeMethod, null);
                // Passing false moves the cursor to the start of the document without selecting
                // anything, so page extraction begins at page one.
                Invoke(viewCursor, "gotoStart", BindingFlags.Default | BindingFlags.InvokeMethod, false);

                var oData = (ITaskProc.CTEXTSaveSettings)dataExchange.SaveSettings;
                ITaskProc.EMultipageMode nMultipageMode = oData.nMultipageMode;

                switch (nMultipageMode)
                {
                    case ITaskProc.EMultipageMode.Split:
                        {
                            int nPage = 0;

                            do
                            {
                                // A text cursor is anchored at the view cursor's current position,
                                // which is the start of the page. The view cursor then jumps to
                                // the end of the page, and gotoRange with true widens the text
                                // cursor over that whole page.
                                object textCursor = Invoke(
                                    Invoke(ooDoc, "Text", BindingFlags.GetProperty, null),
                                    "createTextCursorByRange", BindingFlags.Default | BindingFlags.InvokeMethod, new object[] { viewCursor });

                                Invoke(viewCursor, "jumpToEndOfPage", BindingFlags.Default | BindingFlags.InvokeMethod, null);
                                Invoke(textCursor, "gotoRange", BindingFlags.Default | BindingFlags.InvokeMethod, new object[] { viewCursor, true });

                                nPage++;

                                string sOutFile = null;

                                // Passing the page number and the last page number lets the path
                                // generator build a separate name for each page. In a 3-page
                                // document, nPage runs 1, 2, 3 with nLastPage 3.
                                PathGeneratorInfo pgi = new PathGeneratorInfo(
                                    oData.nOverwriteExistingFile, dataExchange.sFile, ".txt", nPage, oData.sOutFolder, nLastPage, "", ""
                                );

                                // When no path is granted, the entry is recorded with zero length
                                // and nothing is written. In a do-while, continue still evaluates
                                // jumpToNextPage, and the view cursor is already at the end of the
                                // page, so the walk moves on to the next page.
                                if (!Common.GenerateFilePath(pgi, m_logFilepath, dataExchange.mw, ref sOutFile, 218))
                                {
                                    dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(sOutFile, 0, new DateTime(), dataExchange.mw.Clone()));
                                    continue;
                                }

                                using (StreamWriter sw = new StreamWriter(sOutFile, false, oData.GetEncoding()))
                                    sw.Write((string)Invoke(textCursor, "String", BindingFlags.Default | BindingFlags.GetProperty, null));

                                dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(
                                    sOutFile,
                                    FileTools.GetFileLength(sOutFile),
                                    new DateTime(),
                                    dataExchange.mw.Clone()
                                    ));
                            } while ((bool)Invoke(viewCursor, "jumpToNextPage", BindingFlags.Default | BindingFlags.InvokeMethod, null));

                            return ErrorCodes.ERR_NONE;
                        }

                    case ITaskProc.EMultipageMode.AsIs:
                        {
                            string sOutFile = null;

                            PathGeneratorInfo pgi = new PathGeneratorInfo(
                                oData.nOverwriteExistingFile, dataExchange.sFile, ".txt", 0, oData.sOutFolder, 0, "", ""
                            );

                            // As in ConvertFileInternal, a refused path is recorded with zero
                            // length, and the call still returns success.
                            if (!Common.GenerateFilePath(pgi, m_logFilepath, dataExchange.mw, ref sOutFile, 218))
                            {
                                dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(sOutFile, 0, new DateTime(), dataExchange.mw.Clone()));
                                return ErrorCodes.ERR_NONE;
                            }

                            // The text cursor starts at the document start, where gotoStart left
                            // the view cursor. It is then stretched to the end of the last page,
                            // so it covers the whole text.
                            object textCursor = Invoke(
                                Invoke(ooDoc, "Text", BindingFlags.GetProperty, null),
                                "createTextCursorByRange", BindingFlags.Default | BindingFlags.InvokeMethod, new object[] { viewCursor });

                            Invoke(viewCursor, "jumpToLastPage", BindingFlags.Default | BindingFlags.InvokeMethod, null);
                            Invoke(viewCursor, "jumpToEndOfPage", BindingFlags.Default | BindingFlags.InvokeMethod, null);
                            Invoke(textCursor, "gotoRange", BindingFlags.Default | BindingFlags.InvokeMethod, new object[] { viewCursor, true });

                            using (StreamWriter sw = new StreamWriter(sOutFile, false, oData.GetEncoding()))
                                sw.Write((string)Invoke(textCursor, "String", BindingFlags.Default | BindingFlags.GetProperty, null));

                            dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(
                                sOutFile,
                                FileTools.GetFileLength(sOutFile),
                                new DateTime(),
                                dataExchange.mw.Clone()
                                ));

                            return ErrorCodes.ERR_NONE;
                        }

                    default:
                        break;
                }
            } catch(Exception ex) {
                LogException(ex);
            }

            return ErrorCodes.ERROR_OPENOFFICEHELPER_FILE_TXT_SAVE_FAILED;
        }

        /// <summary>
        /// Listed raster image extensions count as one page without asking OpenOffice, and other
        /// types read the page number at the view cursor after jumping to the last page. If that
        /// fails, the document is exported to a uniquely named PDF in the helper folder and
        /// m_PDFHelper counts all its pages. A null document, or any failure in the fallback, gives
        /// 0.
        /// </summary>
        int GetPagesCount(object ooDoc, string sSrcFilePath)
        {
            if(ooDoc == null)
                return 0;

            switch (FileTools.GetFileExt(sSrcFilePath).ToLower() ?? "")
            {
                case ".png":
                case ".jpg":
                case ".bmp":
                case ".pcx":
                case ".tga":
                case ".jpeg":
                case ".emf":
                case ".wmf":
                    // Only these eight extensions take the shortcut. Other image types, such as
                    // .gif, .tif and .svg, go through the cursor or the PDF fallback.
                    return 1;

                default:
                    break;
            }

            int nPages;

            try {
                object viewCursor = Invoke(
                    Invoke(ooDoc, "CurrentController", BindingFlags.GetProperty, null),
                    "getViewCursor", BindingFlags.Default | BindingFlags.InvokeMethod, null);

                Invoke(viewCursor, "jumpToLastPage", BindingFlags.Default | BindingFlags.InvokeMethod, null);
                nPages = (short)Invoke(viewCursor, "getPage", BindingFlags.Default | BindingFlags.InvokeMethod, null);
            } catch(Exception ex) {
                LogException(ex);
                string sPDFOutFile = FileTools.CombinePath(m_helperFolder, FileTools.GetFileName(sSrcFilePath) + ".pdf");
                string sUnicuePDFOutFile = FileTools.CreateUnicueFileName(ref sPDFOutFile);

                if(ExportToPDF(ooDoc, sUnicuePDFOutFile, GetPDFExporterName(sSrcFilePath)) != ErrorCodes.ERR_NONE)
                    return 0;

                ITaskProc.GetInfo_DataExchange gi = new ITaskProc.GetInfo_DataExchange(null) {
                    nMode = ITaskProc.EGetInfoMode.GetPages,
                    sFile = sUnicuePDFOutFile,
                    sPageRange = "all"
                };

                if(m_PDFHelper.CalculateTotalPagesQuantity(ref gi, loadingSettings) != ErrorCodes.ERR_NONE)
                    return 0;

                nPages = gi.nPages;
            }

            return nPages;
        }

        /// <summary>
        /// Turns the document's page count and the requested range into the total page count. It
        /// returns success even when the count is 0.
        /// </summary>
        RC CalculateTotalPagesQuantity(object ooDoc, ITaskProc.GetInfo_DataExchange dataExchange)
        {
            LogMethodEntry();

            dataExchange.nPages = Common.CalculateTotalPagesQuantity(GetPagesCount(ooDoc, dataExchange.sFile), dataExchange.sPageRange, 1, false);
            
            return ErrorCodes.ERR_NONE;
        }

        /// <summary>
        /// Checks that the requested output suits the source and then creates the output path. It
        /// dispatches on the exact runtime type of the save settings to the PDF, text or RTF
        /// exporter. A subclass of those settings types matches none of them and gets the
        /// unsupported-procedure code.
        /// </summary>
        RC ConvertFileInternal(object ooDoc, ITaskProc.Convert_DataExchange dataExchange)
        {
            LogMethodEntry();

            Utils.FileType srcFileType = default(Utils.FileType);

            // Text and RTF output are refused only when the source type is detected and cannot be
            // saved as text. If detection fails, the check is skipped.
            if (CHelperBase.m_FileInfo.GetFileType(dataExchange.sFile, ref srcFileType) == ErrorCodes.ERR_NONE)
            {
                if (Utils.FilesInfo.CanSaveAsText(srcFileType) == false)
                {
                    switch (Common.GetFileTypeBySS((ITaskProc.CSaveSettings)dataExchange.SaveSettings))
                    {
                        case ITaskProc.EFileType.Rtf:
                        case ITaskProc.EFileType.Text:
                            return ErrorCodes.ERROR_OPENOFFICEHELPER_INVALID_INPUT_OUTPUT_OPTIONS;
                    }
                }
            }

            RC nRetCode = ErrorCodes.ERROR_OPENOFFICEHELPER_INVALID_SAVE_TYPE;
            string sDefaultExt = Common.GetFileExt(dataExchange.SaveSettings);

            if (sDefaultExt == null)
                return ErrorCodes.ERROR_COMMON_INVALID_INPUT_OUTPUT_OPTIONS;

            var ss = (ITaskProc.CSaveSettings)dataExchange.SaveSettings;
            string sOutFile = null;

            PathGeneratorInfo pgi = new PathGeneratorInfo(
                ss.nOverwriteExistingFile, dataExchange.sFile, sDefaultExt, 0, ss.sOutFolder, 0, "", ""
            );

            // When the path generator refuses a path, the path is recorded with zero length and
            // the call returns success without converting anything.
            if (!Common.GenerateFilePath(pgi, m_logFilepath, dataExchange.mw, ref sOutFile, 218))
            {
                dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(sOutFile, 0, new DateTime(), dataExchange.mw.Clone()));
                return ErrorCodes.ERR_NONE;
            }

            Type type = ss.GetType();

            if (type == typeof(ITaskProc.CPDFSaveSettings))
                nRetCode = ExportToPDF(ooDoc, sOutFile, GetPDFExporterName(dataExchange.sFile));
            else if (type == typeof(ITaskProc.CTEXTSaveSettings))
                nRetCode = ExportToTXT(ooDoc, dataExchange);
            else if (type == typeof(ITaskProc.CRTFSaveSettings))
                nRetCode = ExportToRTF(ooDoc, sOutFile);
            else
                nRetCode = ErrorCodes.ERROR_HELPER_UNSUPPORTED_PROCEDURE;

            // Text export records its own output files, and the path generated here is not used by
            // it, so only PDF and RTF results are added.
            if(nRetCode == ErrorCodes.ERR_NONE && type != typeof(ITaskProc.CTEXTSaveSettings))
                dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(
                    sOutFile,
                    FileTools.GetFileLength(sOutFile),
                    new DateTime(),
                    dataExchange.mw.Clone()));

            return nRetCode;
        }

        /// <summary>
        /// Runs the shared open–work–close sequence for all three procedures. bCanTryAnotherHelper
        /// is set only when the server cannot start or the file cannot be opened, which lets the
        /// caller try a different helper. The document is closed after fpf returns, whatever its
        /// result.
        /// </summary>
        RC ProcessFile(ITaskProc.CDataExchange dataExchange, Func<object /* ooDoc */, ITaskProc.CDataExchange, RC> fpf)
        {
            LogMethodEntry();

            RC nRetCode = ErrorCodes.ERROR_OPENOFFICEHELPER_INVALID_OUTPUT_FILE_FORMAT;

            if (m_ServiceManager == null) {
                if((nRetCode = CreateCOMServer()) != ErrorCodes.ERR_NONE) {
                    dataExchange.bCanTryAnotherHelper = true;
                    return nRetCode;
                }
            }

            object ooDoc;

            if ((nRetCode = OpenFile(dataExchange.sFile, out ooDoc)) != ErrorCodes.ERR_NONE) {
                dataExchange.bCanTryAnotherHelper = true;
                return nRetCode;
            }
            
            nRetCode = fpf(ooDoc, dataExchange);
            CloseDoc(ref ooDoc);
            
            return nRetCode;
        }

        /// <summary>
        /// The loading settings are stored before ProcessFile runs, because GetPagesCount and
        /// PrintFileInternal read loadingSettings during the work.
        /// </summary>
        override public Utils.RC CalculateTotalPagesQuantity(ref ITaskProc.GetInfo_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            this.loadingSettings = ls;

            return ProcessFile(dataExchange, (ooDoc, dxch) => {
                return CalculateTotalPagesQuantity(ooDoc, (ITaskProc.GetInfo_DataExchange)dxch);
            });
        }

        override public Utils.RC ConvertFile(ref ITaskProc.Convert_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            this.loadingSettings = ls;

            return ProcessFile(dataExchange, (ooDoc, dxch) => {
                return ConvertFileInternal(ooDoc, (ITaskProc.Convert_DataExchange)dxch);
            });
        }

        override public Utils.RC PrintFile(ref ITaskProc.Print_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            this.loadingSettings = ls;

            return ProcessFile(dataExchange, (ooDoc, dxch) => {
                return PrintFileInternal(ooDoc, (ITaskProc.Print_DataExchange)dxch);
            });
        }

        /// <summary>
        /// Checks the copy count, the printer name and the page range first, and then fits the
        /// range to the document's real page count. It selects the printer, prints synchronously
        /// with the given copies, collation and pages, and reports the number of printed pages. A
        /// COM failure here also sets bCanTryAnotherHelper.
        /// </summary>
        RC PrintFileInternal(object ooDoc, ITaskProc.Print_DataExchange dataExchange)
        {
            LogMethodEntry();

            if (dataExchange.PrintSettings.nCopies < 1)
            {
                ErrorLog("PrintFileInternal() failed: m_nCopiesToPrint = " + dataExchange.PrintSettings.nCopies.ToString());
                return ErrorCodes.ERROR_COMMON_INVALID_INPUT_OUTPUT_OPTIONS;
            }

            if (dataExchange.PrintSettings.sPrinterName.IsNullOrEmpty())
            {
                ErrorLog("PrintFileInternal() failed: Invalid printer name");
                return ErrorCodes.ERROR_COMMON_INVALID_INPUT_OUTPUT_OPTIONS;
            }

            if (dataExchange.PrintSettings.sPageRange.IsNullOrEmpty())
                return ErrorCodes.ERROR_OPENOFFICEHELPER_FILE_PRINT_FAILED;

            int nTotalPages = GetPagesCount(ooDoc, dataExchange.sFile);

            if (nTotalPages < 1)
                return ErrorCodes.ERROR_OPENOFFICEHELPER_FILE_PRINT_FAILED;

            // GetAdoptedPageRange fits the requested range to nTotalPages, following the
            // SkipRepeatedPages loading setting. If the result is empty, nothing is printed.
            string sPR = Common.GetAdoptedPageRange(
                dataExchange.PrintSettings.sPageRange, nTotalPages, 1,
                (bool)loadingSettings.GetValue("SkipRepeatedPages")
            );

            if (sPR.Any() == false)
                return ErrorCodes.ERROR_OPENOFFICEHELPER_FILE_PRINT_FAILED;

            try
            {
                object[] printerDescriptor = new object[2];
                printerDescriptor[0] = CreatePropertyValue("Name", dataExchange.PrintSettings.sPrinterName);

                ooDoc.GetType().InvokeMember(
                    "setPrinter", BindingFlags.InvokeMethod | BindingFlags.Default, null,
                    ooDoc, new object[] { printerDescriptor }
                );

                object[] printOptions = new object[5];

                // Setting Wait to true makes Print return only after the job has been handed off.
                // That keeps the page count and the later CloseDoc from running while printing is
                // still in progress.
                printOptions[0] = CreatePropertyValue("Wait", true);
                printOptions[1] = CreatePropertyValue("CopyCount", dataExchange.PrintSettings.nCopies);

                // With AsInPrinter, no Collate property is sent, so the printer's own setting
                // applies. With other modes, any non-zero collation value turns collation on. A
                // Pages property is sent only when the range is not "all", compared without regard
                // to case.
                if (dataExchange.PrintSettings.nCollate == ITaskProc.ECollationMode.AsInPrinter)
                {
                    if (string.Compare(dataExchange.PrintSettings.sPageRange, "all", true) != 0)
                        printOptions[2] = CreatePropertyValue("Pages", sPR);
                }
                else
                {
                    printOptions[2] = CreatePropertyValue("Collate", dataExchange.PrintSettings.nCollate != 0);

                    if (string.Compare(dataExchange.PrintSettings.sPageRange, "all", true) != 0)
                        printOptions[3] = CreatePropertyValue("Pages", sPR);
                }

                ooDoc.GetType().InvokeMember(
                    "Print", BindingFlags.InvokeMethod | BindingFlags.Default, null,
                    ooDoc, new object[] { printOptions }
                );

                // The printed count is the number of pages in the fitted range, with reverse order
                // and the range selection applied, times the copy count. For example, range "1-3"
                // with 2 copies gives 3 × 2 = 6, and a null list counts as one page per copy.
                List<int> pages = Common.GetPagesListFromRanges(
                        nTotalPages, sPR,
                        dataExchange.PrintSettings.nReverseOrder != 0,
                        dataExchange.PrintSettings.nPageRangeSelection,
                        1,
                        (bool)loadingSettings.GetValue("SkipRepeatedPages")
                    );

                dataExchange.nPrintedPages = (pages == null) ? 1 : pages.Count;
                dataExchange.nPrintedPages *= dataExchange.PrintSettings.nCopies;
            } catch(Exception ex) {
                LogException(ex);
                dataExchange.bCanTryAnotherHelper = true;
                return ErrorCodes.ERROR_OPENOFFICEHELPER_FILE_PRINT_FAILED;
            }

            return ErrorCodes.ERR_NONE;
        }

        /// <summary>
        /// GetInfo, Convert and Print share one answer. They declare OpenOffice as the external
        /// dependency and fail early if a requested install check finds it missing or not healthy.
        /// They then list the 26 accepted source types, PDF, text and RTF as outputs, and page
        /// counting as the only info mode. Other procedures get the unsupported code.
        /// </summary>
        override public Utils.RC FillHelperInfo(Utils.AppsInfo appInfo, ITaskProc.CHelperInfo dataExchange, ITaskProc.CLoadingSettings ls)
        {
            switch(dataExchange.procedureID) {
            case ITaskProc.EProcID.GetInfo:
            case ITaskProc.EProcID.Convert:
            case ITaskProc.EProcID.Print:
                    dataExchange.externalAppsIDs = new List<ITaskProc.EAppID>(1) {
                        ITaskProc.EAppID.OpenOffice
                    };

                    if(dataExchange.checkInstalledApps == true) {
                        Utils.AppsInfo.AppItemInfo appItemInfo = appInfo.GetAppInfo(Utils.AppId.OpenOffice);

                        if((appItemInfo == null) || (appItemInfo.status != Utils.AppStatus.Healthy))
                            return (RC)Utils.ErrorCodes.ERROR_OPENOFFICEHELPER_MISSING_EXTERNAL_DEPENDENCIES;
                    }

                    dataExchange.srcFilesList = new List<ITaskProc.EFileType>(26) {
                        ITaskProc.EFileType.Doc,
                        ITaskProc.EFileType.DocX,
                        ITaskProc.EFileType.Rtf,
                        ITaskProc.EFileType.Text,
                        ITaskProc.EFileType.Wpd,
                        ITaskProc.EFileType.Odf,
                        ITaskProc.EFileType.Odg,
                        ITaskProc.EFileType.Odp,
                        ITaskProc.EFileType.Ods,
                        ITaskProc.EFileType.Odt,
                        ITaskProc.EFileType.Pages,
                        ITaskProc.EFileType.Ppt,
                        ITaskProc.EFileType.PptX,
                        ITaskProc.EFileType.Xls,
                        ITaskProc.EFileType.XlsX,
                        ITaskProc.EFileType.Numbers,
                        ITaskProc.EFileType.Png,
                        ITaskProc.EFileType.Tiff,
                        ITaskProc.EFileType.Jpeg,
                        ITaskProc.EFileType.Wmf,
                        ITaskProc.EFileType.Pcx,
                        ITaskProc.EFileType.Tga,
                        ITaskProc.EFileType.Bmp,
                        ITaskProc.EFileType.Gif,
                        ITaskProc.EFileType.Svg,
                        ITaskProc.EFileType.Lwp
                    };

                    dataExchange.dstFilesList = new List<ITaskProc.EFileType>(3) {
                        ITaskProc.EFileType.Pdf,
                        ITaskProc.EFileType.Text,
                        ITaskProc.EFileType.Rtf
                    };

                    dataExchange.getInfoMode = new List<ITaskProc.EGetInfoMode>(1) {
                        ITaskProc.EGetInfoMode.GetPages
                    };

                    return ErrorCodes.ERR_NONE;
            }

            return ErrorCodes.ERROR_HELPER_UNSUPPORTED_PROCEDURE;
        }
    }
}

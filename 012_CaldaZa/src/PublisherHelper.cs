/*
 * Drives an out-of-process COM application, registered under the ProgID in m_sCOMServerID, to
 * count pages, convert and print documents for the task processor. Each public operation stores
 * the loading settings and passes a payload delegate to ProcessFile. ProcessFile reuses the
 * running server if it still answers Ping, or creates a new one, then opens the file, runs the
 * payload and closes the document. The one server instance in m_COMSrv is kept across files and is
 * only quit in Dispose. FillHelperInfo reports which procedures and file types the helper handles
 * and can reject the helper when the required application version is not installed.
 */
using System;
using System.Runtime.InteropServices;
using System.Reflection;

namespace CaldaZa
{
    class PublisherHelper : CPrintingBase
    {
        #region private consts ****************************************************************
        private const string m_sCOMServerID = "Publisher.Application";
        #endregion

        #region private data members **********************************************************
        /// <summary>
        /// The server instance shared by every ProcessFile call; it stays null until the first file
        /// is processed and may be replaced when Ping finds it unresponsive.
        /// </summary>
        private dynamic m_COMSrv;
        #endregion

        #region Инициализационные функции
        public PublisherHelper(string helperFolder, ITaskProc.CGlobalSettings gs, CPrintersAbilities pa)
        {
            InitHelperBase(this.GetType().Name, helperFolder, gs, pa);
        }

        /// <summary>
        /// Nothing was ever started when m_COMSrv is null, so there is nothing to quit or release.
        /// Failures while quitting are logged and swallowed so that disposal never throws.
        /// </summary>
        public override void Dispose()
        {
            if (m_COMSrv == null)
                return;

            try
            {
                m_COMSrv.Quit(); //COM сервер запущен в этом процессе и мы его закроем

                //код ниже позволяет убедится в успешном уничтожении COM обьекта(проверка дополнительно нужна)
                COMHelper.ReleaseCOMServer(ref m_COMSrv);
            }
            catch (Exception exc)
            {
                LogException(exc, null);
            }
        }

        /// <summary>
        /// Liveness check: reading the Version property is a cheap round trip to the server. Any
        /// exception, for example when the server process has exited, is logged and reported as
        /// false, which makes ProcessFile create a fresh instance.
        /// </summary>
        private bool Ping(dynamic appServer)
        {
            if (appServer == null)
                return false;

            try
            {
                dynamic fVersion = appServer.Version;
            }
            catch (Exception exc)
            {
                LogException(exc, null);
                return false;
            }

            return true;
        }

        Utils.RC CreateCOMServer(string sCOMServerID, out dynamic appServer)
        {
            appServer = null;
            try
            {
                // With throwOnError set to true, an unregistered ProgID throws here instead of
                // returning null, so it ends up as CantCreateCOMServer.
                appServer = Activator.CreateInstance(Type.GetTypeFromProgID(sCOMServerID, true));
            }
            catch (Exception exc)
            {
                LogException(exc, null);
                return Utils.RC.CantCreateCOMServer;
            }

            try
            {
                // The window is hidden right after creation. If this step fails, the created
                // instance is still handed back through appServer together with
                // COMOccursException.
                appServer.ActiveWindow.Visible = false;
            }
            catch (Exception exc)
            {
                LogException(exc, null);
                return Utils.RC.COMOccursException;
            }

            return Utils.RC.Success;
        }

        /// <summary>
        /// Opens the file in the shared server and takes the server's ActiveDocument as the handle
        /// for the just-opened file. An exception or an object that fails COMHelper.ValidateObject
        /// both give FailedToOpenFile, and pubDoc may then be null.
        /// </summary>
        Utils.RC OpenFile(string sFile, out dynamic pubDoc)
        {
            pubDoc = null;
            try
            {
                m_COMSrv.Open(sFile, true, false, 3);

                pubDoc = m_COMSrv.ActiveDocument;
            }
            catch(Exception exc)
            {
                LogException(exc, sFile);
                return Utils.RC.FailedToOpenFile;
            }

            if(!COMHelper.ValidateObject(pubDoc))
                return Utils.RC.FailedToOpenFile;

            return Utils.RC.Success;
        }

        void CloseDoc(ref dynamic pubDoc)
        {
            // An invalid or already released handle is skipped, so calling this twice on the same
            // variable does nothing the second time.
            if (!COMHelper.ValidateObject(pubDoc))
                return;

            try
            {
                pubDoc.Close();

                // Drops the runtime callable wrapper's reference count to zero. The forced
                // collection and finalizer wait that follow let any other wrappers reached through
                // pubDoc be released before the next file opens.
                Marshal.FinalReleaseComObject(pubDoc);

                GC.Collect();
                GC.WaitForPendingFinalizers();

                // The caller's variable is cleared only when every step succeeded; after an
                // exception it still holds the old reference.
                pubDoc = null;
            }
            catch (Exception exc)
            {
                LogException(exc, null);
            }
        }
        #endregion

        #region Информативные функции
        Utils.RC CalculateTotalPagesQuantity(dynamic pubDoc, ITaskProc.GetInfo_DataExchange dataExchange)
        {
            // rc stays MethodFailed when reading the page count or computing the range throws.
            // Common.CalculateTotalPagesQuantity gets the document's page count and the requested
            // range string and decides how many pages the range covers.
            Utils.RC rc = Utils.RC.MethodFailed;
            try
            {
                dataExchange.nPages = Common.CalculateTotalPagesQuantity(pubDoc.Pages.Count, dataExchange.sPageRange);
                rc = Utils.RC.Success;
            }
            catch (Exception exc)
            {
                LogException(exc, dataExchange.sFile);
            }

            return rc;
        }
        #endregion
        
        #region функции конвертирования
        private Utils.RC ConvertFileInternal(dynamic pubDoc, ITaskProc.Convert_DataExchange dataExchange)
        {
            Utils.RC rc = Utils.RC.MethodFailed;

            // A null extension means the save settings describe no known target type, and the
            // method stops before any output path is generated.
            string sTargetFileExt = Common.GetFileExt(dataExchange.SaveSettings);
            if (sTargetFileExt == null)
                return Utils.RC.UnknownTargetFileType;

            ITaskProc.CSaveSettings s = (ITaskProc.CSaveSettings)dataExchange.SaveSettings;

            PathGeneratorInfo pgInfo = new PathGeneratorInfo(s.nOverwriteExistingFile, dataExchange.sFile, sTargetFileExt, 0, s.sOutFolder, 0, "", "");
            string sNewFilepath = null;

            // GenerateFilePath applies the overwrite policy to the output folder and source name
            // and returns the final path through sNewFilepath.
            if (!Common.GenerateFilePath(pgInfo, m_logFilepath, dataExchange.mw, ref sNewFilepath, 218))
            {
                //процессор предписывает нам не обрабатывать этот файл(файл пропущен - overwriteExistingFile == kSkipExistingFile)
                dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(sNewFilepath, 0, new System.DateTime(), dataExchange.mw.Clone(), 0, new System.DateTime(), -1));
                return Utils.RC.Success;
            }

            try
            {
                // Dispatch compares the exact runtime type of the settings, so a type derived from
                // one of these classes falls through to UnsupportedFileFormat.
                if (dataExchange.SaveSettings.GetType() == typeof(ITaskProc.CPDFSaveSettings))
                {
                    ITaskProc.CPDFSaveSettings ls = (ITaskProc.CPDFSaveSettings)s;

                    // PDF and XPS go through the same export call; the first argument differs per
                    // branch and the last flag turns on PDF/A output only for a PDF format that
                    // IsPDFA accepts.
                    bool bIsPDFA = Utils.FileFormat.PDF.IsPDFA(ls.pdfFormat);

                    pubDoc.ExportAsFixedFormat(2, sNewFilepath, 3, true,
                                                Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                                                Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                                                0, true, true, bIsPDFA);

                    // Every successful branch records the output file with its real length read
                    // back from disk after the export or save.
                    dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(sNewFilepath, FileTools.GetFileLength(sNewFilepath), new System.DateTime(), dataExchange.mw.Clone(), 0, new System.DateTime(), -1));

                    rc = Utils.RC.Success;
                }
                else if (dataExchange.SaveSettings.GetType() == typeof(ITaskProc.CXPSSaveSettings))
                {
                    pubDoc.ExportAsFixedFormat(1, sNewFilepath, 3, true,
                                                Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                                                Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                                                0, true, true, false);

                    dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(sNewFilepath, FileTools.GetFileLength(sNewFilepath), new System.DateTime(), dataExchange.mw.Clone(), 0, new System.DateTime(), -1));

                    rc = Utils.RC.Success;
                }
                else if (dataExchange.SaveSettings.GetType() == typeof(ITaskProc.CRTFSaveSettings))
                {
                    pubDoc.SaveAs(sNewFilepath, 6);

                    dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(sNewFilepath, FileTools.GetFileLength(sNewFilepath), new System.DateTime(), dataExchange.mw.Clone(), 0, new System.DateTime(), -1));

                    rc = Utils.RC.Success;
                }
                else if (dataExchange.SaveSettings.GetType() == typeof(ITaskProc.CTEXTSaveSettings))
                {
                    pubDoc.SaveAs(sNewFilepath, 9);
                    //программа publisher создает текстовый файл в кодировке UTF-16 с сигнатурой в начале
                    //если кодировка предполагаемого результата не UTF-16 - пишем заново файл в нужной кодировке
                    if (((ITaskProc.CTEXTSaveSettings)s).ts.CodePage != 1200) // 1200 = UTF-16 (little endian), 1201 = UTF-16 (big endian), UTF-8 = 65001 
                    {
                        string sFileContents = Utils.LongFile.ReadAllText(sNewFilepath, System.Text.Encoding.Unicode);

                        // Publisher writes UTF-16 with a leading signature; the signature character,
                        // if the reader has not already removed it, is dropped before re-encoding.
                        if (sFileContents.Length > 0 && sFileContents[0] == '\uFEFF')
                            sFileContents = sFileContents.Substring(1);

                        Utils.LongFile.WriteAllText(sNewFilepath, sFileContents, ((ITaskProc.CTEXTSaveSettings)s).GetEncoding(null));
                    }

                    dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(sNewFilepath, FileTools.GetFileLength(sNewFilepath), new System.DateTime(), dataExchange.mw.Clone(), 0, new System.DateTime(), -1));

                    rc = Utils.RC.Success;
                }
                else
                    rc = Utils.RC.UnsupportedFileFormat;
            }
            catch (Exception exc)
            {
                // Any failure inside the export or save, including reading back or re-encoding the
                // text file, is reported as CantWriteToFile.
                LogException(exc, dataExchange.sFile);
                rc = Utils.RC.CantWriteToFile;
            }

            return rc;
        }
        #endregion

        #region OnProcessFile обработчик
        Utils.RC ProcessFile(ITaskProc.CDataExchange dataExchange, Func<dynamic, ITaskProc.CDataExchange, Utils.RC> fpf)
        {
            Utils.RC rc = Utils.RC.MethodFailed;

            // The server is reused across files; a new one is created only when none exists yet or
            // the previous one no longer answers.
            if (!Ping(m_COMSrv))
            {
                rc = CreateCOMServer(m_sCOMServerID, out m_COMSrv);
                if (rc != Utils.RC.Success)
                {
                    // Failing to start the server or to open the file sets bCanTryAnotherHelper,
                    // so the caller may hand the same file to a different helper. Payload failures
                    // leave the flag alone.
                    dataExchange.bCanTryAnotherHelper = true;
                    return rc;
                }
            }

            dynamic pubDoc;
            rc = OpenFile(dataExchange.sFile, out pubDoc);
            if (rc != Utils.RC.Success)
            {
                dataExchange.bCanTryAnotherHelper = true;
                return rc;
            }
            //выполняем полезную нагрузку (конвертация, печать, анализ)
            rc = fpf(pubDoc, dataExchange);

            // The document is closed whatever result the payload returned, so the shared server
            // does not keep files open between calls.
            CloseDoc(ref pubDoc);
            return rc;
        }
        #endregion
    
        #region Информативные функции
        public override Utils.RC CalculateTotalPagesQuantity(ref ITaskProc.GetInfo_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            // loadingSettings has to be set before ProcessFile, because PrintFileInternal reads
            // SkipRepeatedPages from it. All three public operations store it the same way.
            loadingSettings = ls;
            return ProcessFile(dataExchange, (doc, de) => CalculateTotalPagesQuantity(doc, (ITaskProc.GetInfo_DataExchange)de));
        }
        #endregion

        #region функции конвертирования
        public override Utils.RC ConvertFile(ref ITaskProc.Convert_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            loadingSettings = ls;
            return ProcessFile(dataExchange, (doc, de) => ConvertFileInternal(doc, (ITaskProc.Convert_DataExchange)de));
        }
        #endregion

        #region Операции печати
        public override Utils.RC PrintFile(ref ITaskProc.Print_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            loadingSettings = ls;
            return ProcessFile(dataExchange, (doc, de) => PrintFileInternal(doc, (ITaskProc.Print_DataExchange)de));
        }

        private Utils.RC PrintFileInternal(dynamic pubDoc, ITaskProc.Print_DataExchange dataExchange)
        {
            LogMethodEntry();

            // The checks run in a fixed order: copies below one and an empty printer name are
            // input errors, while an empty page range only skips the file.
            if (dataExchange.PrintSettings.nCopies < 1)
            {
                ErrorLog("PrintFileInternal() failed: m_nCopiesToPrint = " + dataExchange.PrintSettings.nCopies.ToString());
                return Utils.RC.InvalidInputParams;
            }

            if (Utils.StringExtensions.IsNullOrEmpty(dataExchange.PrintSettings.sPrinterName))
            {
                ErrorLog("PrintFileInternal() failed: Invalid printer name");
                return Utils.RC.InvalidInputParams;
            }

            if (Utils.StringExtensions.IsNullOrEmpty(dataExchange.PrintSettings.sPageRange)) //странцы для печати не указаны - пропуск файла
                return Utils.RC.SkipFileCozNoPagesToPrint;

            try
            {
                dynamic nTotalPagesQuantity = pubDoc.Pages.Count();
                if (nTotalPagesQuantity < 1)
                    return Utils.RC.SkipFileCozNoPagesToPrint;

                pubDoc.ActivePrinter = dataExchange.PrintSettings.sPrinterName;

                // The keyword "all" is matched case-insensitively and prints the whole document in
                // one job. Example: 5 pages and 2 copies give nPrintedPages = 10.
                if (string.Compare(dataExchange.PrintSettings.sPageRange, "all", true) == 0)
                {
                    // With AsInPrinter the collate argument is Type.Missing, leaving the choice to
                    // the printer. Otherwise any non-zero nCollate is passed as true.
                    if (dataExchange.PrintSettings.nCollate == ITaskProc.ECollationMode.AsInPrinter)
                        pubDoc.PrintOutEx(Type.Missing, Type.Missing, null, dataExchange.PrintSettings.nCopies, Type.Missing, 0);
                    else
                        pubDoc.PrintOutEx(Type.Missing, Type.Missing, null, dataExchange.PrintSettings.nCopies, dataExchange.PrintSettings.nCollate != 0, 0);

                    dataExchange.nPrintedPages = nTotalPagesQuantity * dataExchange.PrintSettings.nCopies;

                    return Utils.RC.Success;
                }

                //Преобразование строки с диапазонами страниц в фиксированный массив
                string sFixedPageRange = Common.GetAdoptedPageRange(dataExchange.PrintSettings.sPageRange, nTotalPagesQuantity, 1, (bool)loadingSettings.GetValue("SkipRepeatedPages"));
                if (Utils.StringExtensions.IsNullOrEmpty(sFixedPageRange))
                    return Utils.RC.SkipFileCozNoPagesToPrint;

                RangesCollection rCol = new RangesCollection();
                rCol.Add(sFixedPageRange);
                
                int nRangesQan = rCol.GetItemsQuantity();
                if (nRangesQan < 1)
                    return Utils.RC.SkipFileCozNoPagesToPrint;

                // Each range in the collection goes to the printer as a separate print job with
                // its own first and last page.
                for(int i=0;i<nRangesQan;i++)
                {
                    Range r = rCol.GeItem(i);

                    if (dataExchange.PrintSettings.nCollate == ITaskProc.ECollationMode.AsInPrinter)
                        pubDoc.PrintOutEx(r.m_nFirst, r.m_nLast, null, dataExchange.PrintSettings.nCopies, Type.Missing, 0);
                    else
                        pubDoc.PrintOutEx(r.m_nFirst, r.m_nLast, null, dataExchange.PrintSettings.nCopies, dataExchange.PrintSettings.nCollate != 0, 0);
                }

                //парсинг строки и получение списка индексов страниц к печати
                dynamic pagesIdxs = Common.GetPagesListFromRanges(nTotalPagesQuantity, sFixedPageRange, dataExchange.PrintSettings.nReverseOrder != 0, dataExchange.PrintSettings.nPageRangeSelection, 1, (bool)loadingSettings.GetValue("SkipRepeatedPages"));
                
                // When no list comes back, one page is counted for each copy.
                dataExchange.nPrintedPages = pagesIdxs == null ? 1 : pagesIdxs.Count;
                dataExchange.nPrintedPages *= dataExchange.PrintSettings.nCopies;

                return Utils.RC.Success;
            }
            catch (Exception exc)
            {
                LogException(exc, null);
                return Utils.RC.CantPrintFile;
            }
        }
        #endregion
    
        #region Инициализационные функции
        public override Utils.RC FillHelperInfo(Utils.AppsInfo appInfo, ITaskProc.CHelperInfo dataExchange, ITaskProc.CLoadingSettings ls)
        {
            // Print, Convert and GetInfo share one capability description; any other procedure is
            // reported as unsupported.
            switch (dataExchange.procedureID)
            {
                case ITaskProc.EProcID.Print:
                case ITaskProc.EProcID.Convert:
                case ITaskProc.EProcID.GetInfo:
                    {
                        dataExchange.externalAppsIDs = new System.Collections.Generic.List<ITaskProc.EAppID>() { ITaskProc.EAppID.Publisher };

                        // The installation check runs only when the caller asks for it. A missing
                        // or not-installed application gives HWA_AppNotInstalled.
                        if (dataExchange.checkInstalledApps)
                        {
                            Utils.AppsInfo.AppItemInfo pubInfo = appInfo.GetAppInfo(Utils.AppId.Publisher);
                            if (pubInfo == null || pubInfo.status != Utils.AppStatus.Installed)
                                return Utils.RC.HWA_AppNotInstalled;

                            // Version 12.0 needs service pack 2 or later and anything below 12.0
                            // is rejected. Example: 12.0 with service pack 1 fails, while 12.0
                            // with service pack 2 or 14.0 passes.
                            if (new Version(12, 0) > pubInfo.version || (new Version(12, 0) == pubInfo.version && pubInfo.servicePack < 2))
                                return Utils.RC.HWA_UnsatisfyAppVersion;
                        }

                        dataExchange.srcFilesList = new System.Collections.Generic.List<ITaskProc.EFileType>() { ITaskProc.EFileType.Pub };
                        // The output types listed here match the four settings classes handled in
                        // ConvertFileInternal: PDF, XPS, RTF and text.
                        dataExchange.dstFilesList = new System.Collections.Generic.List<ITaskProc.EFileType>() { ITaskProc.EFileType.Pdf, ITaskProc.EFileType.Xps, ITaskProc.EFileType.Rtf, ITaskProc.EFileType.Text };

                        //сообщаем ядру, что хелпер поддерживает получение данных о печатаемых страницах
                        dataExchange.getInfoMode = new System.Collections.Generic.List<ITaskProc.EGetInfoMode>() { ITaskProc.EGetInfoMode.GetPages };
                    }
                    break;
                default:
                    return Utils.RC.UnsupportedFunction;
            }

            return Utils.RC.Success;
        }
        #endregion
    }
}

/*
 * Converts one InDesign document to PDF by driving InDesign through late-bound COM. ProcessFile
 * reuses the application object in m_COMSrv while Ping succeeds. Otherwise it creates a new one
 * and minimizes its window. While OpenFile opens the document and waits for it, a background
 * thread runs CheckOpenBlockDialog to dismiss blocking dialogs; m_bStopWatchingMessages tells that
 * thread when to stop. After opening, ProcessFile runs the supplied procedure, which ConvertFile
 * sets to ConvertFileInternal, and then closes the document. FillHelperInfo reports the single
 * supported conversion, and Dispose quits the application.
 */
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading;
using System.Collections.Generic;
using System.IO;
using static CaldaZa.ITaskProc;
using IdConstants = Microsoft.Office.Interop.InDesign.Constants;
using Utils;

namespace CaldaZa 
{
    /// <summary>
    /// Keeps one InDesign application object across calls until Dispose, so successive conversions
    /// share a running instance.
    /// </summary>
    public class InDesignHelper: CHelperBase
    {
        /// <summary>
        /// ProgID resolved by CreateCOMServer through Type.GetTypeFromProgID.
        /// </summary>
        private const string m_sCOMServerID = "InDesign.Application";
        /// <summary>
        /// Late-bound application object; null until the first ProcessFile call, and reset by
        /// COMHelper.ReleaseCOMServer in Dispose.
        /// </summary>
        private dynamic m_COMSrv;
        /// <summary>
        /// Written by ProcessFile and polled by the watcher thread; once set to true,
        /// CheckOpenBlockDialog exits after finishing its current pass.
        /// </summary>
        private bool m_bStopWatchingMessages;

        public InDesignHelper(string helperFolder, CGlobalSettings gs, CPrintersAbilities pa)
        {
            InitHelperBase( GetType().Name, helperFolder, gs, pa );
        }

        /// <summary>
        /// Выход из InDesign
        /// </summary>
        public override void Dispose() 
        {
            // Nothing to shut down if no conversion ever created the server.
            if (m_COMSrv == null)
                return;

            try
            {
                // Pending tasks are cancelled and the application quits without saving open
                // documents before the COM reference is released; any COM failure is only logged.
                m_COMSrv.CancelAllTasks();
                m_COMSrv.Quit(IdConstants.idSaveOptions.idNo);
                COMHelper.ReleaseCOMServer(ref m_COMSrv);
            }
            catch (Exception e)
            {
                LogException(e);
            }
        }

        /// <summary>
        /// Ожидает активации COM-сервера.
        /// </summary>
        /// <param name="appServer">COM-сервер InDesign'а</param>
        private RC ActivateCOMServer(dynamic appServer)
        {
            int counter = 0;
            // Retry limit in one-second steps, e.g. nTimeoutInMilliseconds 5000 gives 5, 1400
            // gives 1.
            int nTimeoutInSeconds = (int) Math.Round(globalSettings.nTimeoutInMilliseconds / 1000.0);

            // пингуем InDesign до тех пор, пока он не проснется
           
            if (appServer == null)
                return RC.INDESIGN_NOT_INSTALLED;
            
            // With a limit of 5, failures on checks one to five each sleep a second, and a sixth
            // failure returns INDESIGN_IS_BUSY after about five seconds.
            while (!Ping(m_COMSrv))
            {
                counter++;
                if (counter > nTimeoutInSeconds)
                    return RC.INDESIGN_IS_BUSY;
                Thread.Sleep(1000);
            }

            return RC.OK;
        }

        /// <summary>
        /// Создает COM-сервер InDesign'а.
        /// </summary>
        /// <param name="sCOMServerID">Идентификатор COM-сервера</param>
        /// <param name="appServer">COM-сервер InDesign'а</param>
        private RC CreateCOMServer(string sCOMServerID, ref dynamic appServer)
        {
            appServer = null;
            try
            {
                // With throwOnError true, an unknown ProgID throws, which is caught below and
                // reported as INDESIGN_NOT_INSTALLED.
                appServer = Activator.CreateInstance(Type.GetTypeFromProgID(sCOMServerID, true));
            }
            catch (Exception e)
            {
                LogException(e);
                return RC.INDESIGN_NOT_INSTALLED;
            }
            // A created server still counts only once Ping succeeds within the timeout.
            return ActivateCOMServer(appServer);
        }

        private IntPtr FindMainWnd()
        {
            // Takes the first process whose main window title contains "Adobe InDesign" in any
            // case, then looks up a window with class "indesign" and that exact title; returns
            // zero if none matches.
            foreach (var process in Process.GetProcesses())
            {
               string sTitle = process.MainWindowTitle;
               if (!sTitle.IsNullOrEmpty() && Regex.Match(sTitle, "Adobe InDesign", RegexOptions.IgnoreCase).Success)
                    return Utils.NativeMethods.FindWindow("indesign", sTitle);
           }
        return IntPtr.Zero;
        }
        private bool Ping(dynamic appServer)
        {
            if (appServer == null)
                return false;
            try
            {
                // Reading Version forces a COM round trip; an exception means the server cannot
                // answer.
                var version = appServer.Version;
            }
            catch (Exception)
            {
                return false;
            }
            // The server counts as alive only when COM answers and the main window is also found.
            return IntPtr.Zero != FindMainWnd();
        }
        /// <summary>
        /// Used by CheckOpenBlockDialog on the OK child window of a matching dialog.
        /// </summary>
        public void ClickButtonAndClose(IntPtr hWnd)
        {
            NativeMethods.SendMessage(hWnd, 245, IntPtr.Zero, IntPtr.Zero);
        }
        /// <summary>
        /// Used by CheckOpenBlockDialog when a matching dialog has no OK child window.
        /// </summary>
        public void ClosePopupDialog(IntPtr hWnd)
        {
            NativeMethods.SendMessage(hWnd, 16, IntPtr.Zero, IntPtr.Zero);
        }
        public void CheckOpenBlockDialog()
        {
            // Runs on its own thread started by ProcessFile and polls every 100 ms until the flag
            // is set.
            while (!m_bStopWatchingMessages)
            {
                // Ищем окно с текстом "Cannot Open File", "Missing Plug-ins".
                string[] sTitle = { "Adobe InDesign", "Missing Plug-ins", "Cannot Open File", "Missing Fonts", "Embedded Profile Mismatch" };
                // Each title is matched exactly against top-level windows. Pressing the OK child
                // is preferred, and the dialog window itself gets the message only when no OK
                // child exists.
                for (int i = 0; i < sTitle.Length; i++)
                {
                    IntPtr mainWindow = NativeMethods.FindWindow(null, sTitle[i]);
                    if (IntPtr.Zero != mainWindow)
                    {
                        IntPtr buttonWindow = NativeMethods.FindWindowEx(mainWindow, IntPtr.Zero, null, "OK");
                        if (IntPtr.Zero != buttonWindow)
                            ClickButtonAndClose(buttonWindow);
                        else
                            ClosePopupDialog(mainWindow);
                    }
                }
                Thread.Sleep(100);
            }
        }
        public void MinimizeWindow(IntPtr hWnd)
        {
            NativeMethods.ShowWindow(hWnd, 6);
        }
        public void MinimizeMainWindow()
        {
            // Called by ProcessFile only right after a new server is created.
            IntPtr hWnd = FindMainWnd();
            if (IntPtr.Zero != hWnd)
                MinimizeWindow(hWnd);
        }

        /// <summary>
        /// Проверяет, загружен ли файл в InDesign.
        /// </summary>
        /// <param name="inDesignDoc">Загружаемый файл</param>
        public bool IsDocLoaded(dynamic inDesignDoc)
        {
            try
            {
                // Reading Id is a probe; any exception is logged and counts as not loaded.
                var id = inDesignDoc.Id;
            }
            catch (Exception e)
            {
                LogException(e);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Активирует файл
        /// </summary>
        /// <param name="inDesignDoc">Активируемый файл</param>
        public RC ActivateDocument(dynamic inDesignDoc)
        {
            int counter = 0;
            int nTimeoutInSeconds = (int)Math.Round(globalSettings.nTimeoutInMilliseconds / 1000.0);

            // пингуем InDesign до тех пор, пока он не проснется
            while (!IsDocLoaded(inDesignDoc))
            {
                // Each failed probe counts toward the same one-second timeout. Pinging the server
                // also ends the wait early with INDESIGN_NOT_INITIALIZED when InDesign itself
                // stops answering.
                counter++;
                if (counter > nTimeoutInSeconds)
                    return RC.INDESIGN_IS_BUSY;
                if (!Ping(m_COMSrv))
                    return RC.INDESIGN_NOT_INITIALIZED;
                Thread.Sleep(1000);
            }
            return RC.OK;
        }

        /// <summary>
        /// Конвертация файла InDesign'ом. На входе 1 файл. На выходе 1 файл.
        /// </summary>
        /// <param name="inDesignDoc">Конвертируемый файл</param>
        /// <param name="dataExchange">Параметры обмена данными</param>
        private RC ConvertFileInternal(dynamic inDesignDoc, Convert_DataExchange dataExchange)
        {
            LogMethodEntry();
            RC rc = RC.FOPPROC_UNKNOWN_ERROR;
            // Output extension comes from the save settings; null stops before any path is built.
            string fileExt = Common.GetFileExt(dataExchange.SaveSettings);
            if (fileExt == null)
                return RC.FPROC_CANT_GET_DOC_FILE_EXT;
            var reportSaveSettings = (CPDFSaveSettings)dataExchange.SaveSettings;
            // Builds the output path from the source file, extension and output folder, with no
            // index, report suffix or row part.
            PathGeneratorInfo pgi = 
                new PathGeneratorInfo( reportSaveSettings.nOverwriteExistingFile,
                        dataExchange.sFile, // src file
                        fileExt,                // out file extension
                        0,                      // index we are going to insert if such file is busy. 0 is default.
                        reportSaveSettings.sOutFolder,          // out folder. If null or empty there is used same folder as for original doc.
                        0,                      // report options index
                        "",                     // added part of the path - report options suffix
                        "");                    // added part of the path - row
                        
            string sRenderizedDocFile = null;
            // When GenerateFilePath returns false, the path it produced is added with length 0 and
            // OK is returned without exporting.
            if (!Common.GenerateFilePath(pgi, m_logFilepath, dataExchange.mw, ref sRenderizedDocFile, 218))
            {
                dataExchange.saOutFilesList.Add(new CFileData(sRenderizedDocFile, 0, new System.DateTime(), dataExchange.mw.Clone()));
                return RC.OK;
            }

            try
            {
                // Exact type comparison, so subclasses of CPDFSaveSettings take the
                // unsupported-format branch.
                if (dataExchange.SaveSettings.GetType() == typeof(CPDFSaveSettings))
                {
                    inDesignDoc.Export(IdConstants.idExportFormat.idPDFType, sRenderizedDocFile, false);
                    // Length is read after export so the list entry reflects the written PDF.
                    dataExchange.saOutFilesList.Add(new CFileData(sRenderizedDocFile, FileTools.GetFileLength(sRenderizedDocFile), new System.DateTime(), dataExchange.mw.Clone()));
                    rc = RC.OK;
                }
                else
                    return RC.FPROC_FILE_FORMAT_NOT_SUPPORTED;
            }
            catch (Exception e)
            {
                LogException(e, dataExchange.sFile);
                // An export exception adds no entry to saOutFilesList.
                rc = RC.FPROC_GENERAL_ERROR;
            }
            return rc;
        }

        /// <summary>
        /// Открытие и активация файла.
        /// </summary>
        /// <param name="sFile">Путь к файлу</param>
        private RC OpenFile(string sFile, out dynamic inDesignDoc)
        {
            inDesignDoc = null;
            
            try
            {
                // Opens the original file rather than a copy; a COM exception maps to a load
                // error.
                inDesignDoc = m_COMSrv.Open(sFile, false, IdConstants.idOpenOptions.idOpenOriginal);
            }
            catch(Exception e)
            {
                LogException(e, sFile);
                return RC.FPROC_LOAD_FROM_FILE_ERROR;
            }

            // Open can return without throwing yet give an unusable object, hence the extra
            // validation before waiting for activation.
            if (!COMHelper.ValidateObject(inDesignDoc))
                return RC.FPROC_LOAD_FROM_FILE_ERROR;

            // активация файла
            return ActivateDocument(inDesignDoc);
        }

        /// <summary>
        /// Закрытие файла
        /// </summary>
        /// <param name="inDesignDoc">Закрываемый файл</param>
        private void CloseDoc(ref dynamic inDesignDoc)
        {
           // Invalid or already cleared documents are skipped.
           if(!COMHelper.ValidateObject(inDesignDoc))
                return;

            try
            {
                inDesignDoc.Close(IdConstants.idSaveOptions.idNo);
                // Collection and finalizer wait run after Close so wrappers left by the closed
                // document are finalized before the next file.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                // The caller's reference is cleared only when Close succeeds; on failure the
                // exception is logged and the reference stays.
                inDesignDoc = null;
            }
            catch(Exception e)
            {
                LogException(e);
            }

        }

        /// <summary>
        /// Общая процедура создания COM-сервера, загрузки, конвертации, и закрытия файлов.
        /// </summary>
        /// <param name="dataExchange">Параметры обмена данными</param>
        /// <param name="fpf">Процедура обработки файла</param>
        private RC ProcessFile(CDataExchange dataExchange, Func<dynamic, CDataExchange, RC> fpf)
        {
            RC rc = RC.FOPPROC_UNKNOWN_ERROR;

            // Создаем COM-сервер.
            if (!Ping(m_COMSrv))
            {
                // Runs on the first call and whenever the kept server stopped answering; any
                // creation or activation error is returned as is.
                rc = CreateCOMServer(m_sCOMServerID, ref m_COMSrv);
                if (rc != RC.OK)
                    return rc;
                MinimizeMainWindow();
            }

            m_bStopWatchingMessages = false;
            // Watching starts before Open because dialogs it handles can appear while the file is
            // loading.
            new Thread(CheckOpenBlockDialog).Start();
            dynamic inDesignDoc;
            rc = OpenFile(dataExchange.sFile, out inDesignDoc);
            // Watching stops as soon as OpenFile returns, so dialogs raised during fpf are left
            // alone.
            m_bStopWatchingMessages = true;
            if (rc != RC.OK)
                return rc;

            rc = fpf(inDesignDoc, dataExchange);
            
            // The document is closed whatever fpf returns; only an open failure returns before
            // this point.
            CloseDoc(ref inDesignDoc);
            return rc;
        }


        /// <summary>
        /// Конвертация файла самим InDesign
        /// </summary>      
        public override RC ConvertFile(ref Convert_DataExchange dataExchange, CLoadingSettings ls)
        {
            // The loading settings are not used; the lambda casts the shared data back to
            // Convert_DataExchange for ConvertFileInternal.
            return ProcessFile(dataExchange, 
                (doc, data) => ConvertFileInternal(doc, (Convert_DataExchange)data));
        }

        public override RC FillHelperInfo(Utils.AppsInfo appInfo, CHelperInfo dataExchange, CLoadingSettings ls)
        {
            // Only the ConvertFile procedure is described; any other ID yields USER_WRONG_DATA.
            switch (dataExchange.procedureID)
            {
                case EProcID.ConvertFile:
                {
                    dataExchange.externalAppsIDs = new List<EAppID> { EAppID.InDesign };
                    // Installation is checked only when the caller asks, and then requires
                    // InDesign to have Installed status.
                    if (dataExchange.checkInstalledApps)
                    {
                        var appItem = appInfo.GetAppInfo(AppId.InDesign);
                        if (appItem == null || appItem.status != AppStatus.Installed)
                            return RC.USER_COULD_NOT_FIND_APP;
                    }
                    // Declares InDesign documents as the only source type and PDF as the only
                    // output, matching ConvertFileInternal.
                    dataExchange.srcFilesList = new List<EFileType> { EFileType.iNdd };
                    dataExchange.dstFilesList = new List<EFileType> { EFileType.Pdf };
                    return RC.OK;
                }
                default:
                    return RC.USER_WRONG_DATA;
            }
        }
    }
}

/*
 * Lists, downloads and uploads files over FTP with the Rebex Ftp client, and reports progress to
 * the caller through the callback base class. Each public operation makes a new CDataCallback and
 * opens a CDocumentCallbackHolder. It then connects and logs in through Connect, raises one page
 * callback per item, and disposes the client in a finally block. The client's transfer events go
 * to Client_TransferProgressChanged, which appends each finished file to m_saOutFilesList.
 * Download and upload replace that list before connecting and copy it into the caller's output
 * list at the end. Because m_cbData and m_saOutFilesList are instance fields, an instance runs one
 * operation at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static CaldaZa.ITaskProc;
using Utils;
using Rebex;
using Rebex.IO;
using Rebex.Net;


namespace CaldaZa
{
    class FTPHelper : CHelperCallbackBase
    {
        /// <summary>
        /// Set once SetLicense has assigned the key, so the key is written at most once per
        /// instance.
        /// </summary>
        private bool m_bInitialized;
        /// <summary>
        /// Collects the finished transfers reported by the progress handler. GetFTPItems and
        /// UploadFTPItems replace it before connecting, and the handler appends to it during
        /// transfers.
        /// </summary>
        private List<CFileData> m_saOutFilesList;

        private void SetLicense()
        {
            if (!m_bInitialized)
            {
                // This must be called before any Rebex component is used.
                // get free trial key at: http://www.rebex.net/license/trialasp.aspx
                Rebex.Licensing.Key = "YOUR-REBEX-LICENSE-KEY";
                m_bInitialized = true;
            }
        }

        /// <summary>
        /// Registers the helper under its runtime type name and takes the callback from the global
        /// settings. A null gs leaves m_Callback null.
        /// </summary>
        public FTPHelper(string helperFolder, CGlobalSettings gs, CPrintersAbilities pa)
        {
            InitHelperBase(this.GetType().Name, helperFolder, gs, pa);
            m_Callback = gs?.Callback;
        }

        /// <summary>
        /// Nothing is released here because each operation disposes its own Ftp client in its
        /// finally block.
        /// </summary>
        public override void Dispose()
        {
        }

        /// <summary>
        /// Creates the client, applies certificate and move-mode settings, connects, logs in, sets
        /// the transfer mode and subscribes the event handlers. Any exception at any of these steps
        /// becomes FCE_LogInFailed, and its message is stored in loginErrorDetails. The client is
        /// assigned through ref before connecting, so the caller's finally block disposes it even
        /// when connecting or login fails.
        /// </summary>
        public RC Connect(FTP_DataExchange dataExchange, ref Ftp ftpClient)
        {
            LogMethodEntry();

            SetLicense();

            try
            {
                ftpClient = new Ftp();

                ftpClient.Settings.SslAcceptAllCertificates = dataExchange.bSslAcceptAllCertificates;
                ftpClient.Settings.MultiFileMoveMode = dataExchange.nMoveMode;

                int nServerPort = dataExchange.nServerPort;
                // A negative port selects 21, so -1 becomes 21. Zero and positive values pass
                // through unchanged.
                if (nServerPort < 0)
                    nServerPort = 21;
                string sResult = ftpClient.Connect(dataExchange.sHostName, nServerPort, dataExchange.ssl);
                InfoLog("Connection attempt result: " + sResult);
                
                string sLogin = ftpClient.Login(dataExchange.sUserName, dataExchange.sPassword);
                InfoLog("Login attempt result: " + sLogin);

                ftpClient.TransferMode = dataExchange.nTransferMode;
                // Handlers are attached only after login, so they see events from later listings
                // and transfers.
                ftpClient.TransferProgressChanged += Client_TransferProgressChanged;
                ftpClient.ProblemDetected += Client_ProblemDetected;
            }
            catch (Exception e)
            {
                ErrorLog("Unable to create FTP client");
                LogException(e);
                dataExchange.loginErrorDetails = e.Message;
                return RC.FCE_LogInFailed;
            }
            return RC.S_OK;
        }

        /// <summary>
        /// Only logs the problem; it does not change the outcome of the transfer.
        /// </summary>
        void Client_ProblemDetected(object sender, FtpProblemDetectedEventArgs e)
        {
           ErrorLog("Problem detected in process of transfering file: '" + e.RemotePath + "' -> '" + e.LocalPath 
               + "'. Exception message: " + e.Exception.Message);
        }


        /// <summary>
        /// Lists sActualDir into itemsList, recursing into directories when asked. It changes into
        /// the folder, reads its listing, starts a progress grain sized to the item count and
        /// raises a page callback per item. A cancelled callback returns S_FALSE.
        /// </summary>
        private RC GetItems(Ftp client, string sActualDir, ref List<CFTPItemData> itemsList, bool bRecurseSubFolders)
        {
            // The starting directory is saved so the closing ChangeDirectory puts the client back.
            // The recursive call relies on this, because child names are resolved relative to the
            // current directory.
            string sStartDir = client.GetCurrentDirectory();
            try
            {
                client.ChangeDirectory(sActualDir);
            }
            catch (Exception e)
            {
                LogException(e);
                return RC.FCE_UnableToChangeDir;
            }
            FtpItemCollection list = client.GetList();

            // Every call adds its own grain, recursive ones included, so a deep tree registers one
            // grain per visited folder.
            m_cbData.grains.Add(new CDataCallback.CGrain() { pid = EProcID.GetFilesList, duration = 1.0M});
            if (!StartGrainCallback(m_Callback, m_cbData, list.Count))
            {
                return RC.S_FALSE;
            }
            foreach (FtpItem item in list)
            {
                if (!StartPageCallback(m_Callback, m_cbData))
                {
                    return RC.S_FALSE;
                }

                // Later checks win: an entry reported as both a directory and a link ends up as
                // isLink and is not recursed into.
                EFTPItemType cType = EFTPItemType.Unknown;
                if (item.IsDirectory)
                {
                    cType = EFTPItemType.isDirectory;
                }
                if (item.IsFile)
                {
                    cType = EFTPItemType.isFile;
                }
                if (item.IsLink)
                {
                    cType = EFTPItemType.isLink;
                }
                // A missing LastWriteTime becomes default(DateTime) before the conversion to UTC.
                CFTPItemData itemData = new CFTPItemData
                {
                    sName = item.Name,
                    nLength = item.Length,
                    dt = item.LastWriteTime.GetValueOrDefault().ToUniversalTime(),
                    nType = cType
                };
                if (bRecurseSubFolders && cType == EFTPItemType.isDirectory)
                {
                    itemData.subitemsList = new List<CFTPItemData>();
                    // The bare item.Name works because the current directory is still sActualDir
                    // at this point. On success the child call restores it before the loop
                    // continues.
                    RC uRes = GetItems(client, item.Name, ref itemData.subitemsList, bRecurseSubFolders);
                    if (RC.S_OK != uRes)
                    {
                        return uRes;
                    }
                }
                itemsList.Add(itemData);
            }
            client.ChangeDirectory(sStartDir);
            return RC.S_OK;
        }

        /// <summary>
        /// Gets files list by mask from FTP.
        /// </summary>
        /// <param name="dataExchange"></param>
        /// <param name="ls"></param>
        /// <returns></returns>
        public override RC GetFTPItemsList(FTP_ItemsList_DataExchange dataExchange, CLoadingSettings ls)
        {
            LogMethodEntry();

            // The output list is cleared first, so it holds only this run's entries.
            dataExchange.itemsList.Clear();
            m_cbData = new CDataCallback();
            using (CDocumentCallbackHolder dh = new CDocumentCallbackHolder(m_Callback, m_cbData))
            {
                Ftp ftpClient = null;
                try
                {
                    RC uRes = Connect(dataExchange, ref ftpClient);
                    if (RC.S_OK != uRes)
                    {
                        return uRes;
                    }

                    // An empty directory is replaced by the server's current directory after
                    // login. The value is written back to dataExchange, so the caller can see
                    // which folder was listed.
                    if (String.IsNullOrEmpty(dataExchange.sActualDir))
                    {
                        dataExchange.sActualDir = ftpClient.GetCurrentDirectory();
                    }
                    // The caller's own itemsList is filled in place through ref.
                    uRes = GetItems(ftpClient, dataExchange.sActualDir, ref dataExchange.itemsList, dataExchange.bRecurseSubFolders);
                    if (RC.S_OK != uRes)
                    {
                        return uRes;
                    }

                    // Disconnect runs only on the success path; any exception goes to the catch,
                    // which reports every failure as FCE_LogInFailed.
                    string sDisconn = ftpClient.Disconnect();
                    InfoLog("Disconnecting result: " + sDisconn);
                    ftpClient.Dispose();
                }
                catch (Exception e)
                {
                    LogException(e);
                    return RC.FCE_LogInFailed;
                }
                finally
                {
                    ftpClient?.Dispose();
                }
            }

            return RC.S_OK;
        }


        public override RC GetFTPItems(FTP_Items_DataExchange dataExchange, CLoadingSettings ls)
        {
            LogMethodEntry();
            // If the local output folder cannot be created, the method returns
            // RC_FTBH_ERROR_NO_SUCH_FILE before any connection is made.
            if (!dataExchange.sOutFolder.CreateFolder())
            {
                return RC.RC_FTBH_ERROR_NO_SUCH_FILE;
            }
            dataExchange.saOutFilesList.Clear();

            // The list must exist before Connect subscribes the progress handler, since the
            // handler appends to it.
            m_saOutFilesList = new List<CFileData>();

            m_cbData = new CDataCallback();

            // One grain covers the whole run, and its units are counted per requested item, not
            // per downloaded file.
            m_cbData.grains.Add(new CDataCallback.CGrain() { pid = EProcID.GetDocInfo, duration = 1.0M});

            using (CDocumentCallbackHolder dh = new CDocumentCallbackHolder(m_Callback, m_cbData))
            {
                if (!StartGrainCallback(m_Callback, m_cbData, dataExchange.itemsList.Count))
                {
                    return RC.S_FALSE;
                }
                Ftp ftpClient = null;
                try
                {
                    RC uRes = Connect(dataExchange, ref ftpClient);
                    if (RC.S_OK != uRes)
                    {
                        return uRes;
                    }

                    foreach (CFTPItem cItem in dataExchange.itemsList)
                    {
                        if (!StartPageCallback(m_Callback, m_cbData))
                        {
                            return RC.S_FALSE;
                        }

                        // Overwrite maps to OverwriteAll, Skip maps to SkipAll, and any other
                        // value keeps Ask.
                        ActionOnExistingFiles afef = ActionOnExistingFiles.Ask;
                        switch (cItem.nOverwriteExistingFile)
                        {
                            case ExistingFileActions.Overwrite:
                                afef = ActionOnExistingFiles.OverwriteAll;
                                break;
                            case ExistingFileActions.Skip:
                                afef = ActionOnExistingFiles.SkipAll;
                                break;
                            default:
                                break;
                        }

                        // The per-item output folder is optional. When it is null, the download
                        // uses dataExchange.sOutFolder, which was already created above.
                        if(cItem.sOutFolder != null && !cItem.sOutFolder.CreateFolder())
                        {
                            return RC.RC_FTBH_ERROR_NO_SUCH_FILE;
                        }

                        // A mask can match many remote files. Each finished file is recorded
                        // through Client_TransferProgressChanged, not here.
                        ftpClient.Download(cItem.sMaskToFindItems, 
                            cItem.sOutFolder ?? dataExchange.sOutFolder, 
                            cItem.nTraversalMode, cItem.nTransferMethod, 
                            afef);
                    }

                    // Cleanup runs only after every item has been downloaded.
                    if(dataExchange.deleteEmptySubfolders)
                        RemoveEmptySubfolders(dataExchange, ftpClient);

                    string sDisconn = ftpClient.Disconnect();
                    InfoLog(sDisconn);
                }
                catch (Exception e)
                {
                    LogException(e);
                    return RC.FCE_LogInFailed;
                }
                finally
                {
                    ftpClient?.Dispose();
                }

                // Reached only when nothing threw, since the catch returns. Each entry is copied
                // with the CFileData copy constructor.
                foreach (CFileData fileData in m_saOutFilesList)
                {
                    dataExchange.saOutFilesList.Add(new CFileData(fileData));
                }
                return RC.S_OK;
            }
        }

        private void RemoveEmptySubfolders(FTP_Items_DataExchange dataExchange, Ftp ftpClient)
        {
            // find all folders, try to remove them recursive from the deepest one 
            var rootFolders = new HashSet<string>();

            foreach (CFTPItem item in dataExchange.itemsList) 
            {
                if (item.sMaskToFindItems.Contains('/')) 
                {
                    string[] parts = item.sMaskToFindItems.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

                    string targetDir=null;
                    
                    for (int i = 0; i < parts.Length - 1; i++) {

                        if (i > 0)
                            targetDir+="/";

                        targetDir+=parts[i];
                    }

                    if (targetDir != null) 
                        rootFolders.Add(targetDir);
                }
            }

            // order by folder depth
            var orderedDirs = rootFolders.ToList();

            // Sorting is by string length, longest first: "a/b/c" (5) comes before "a/b" (3).
            orderedDirs.Sort(
                (a, b) => {
                    return b.Length - a.Length;
                }
            );

            // Removing a folder that still holds files throws; the exception is swallowed, so that
            // folder stays and the remaining ones are still tried.
            foreach (var toRemove in orderedDirs) {
                try {
                    ftpClient.RemoveDirectory(toRemove);
                } catch {

                }
            }
        }

        /// <summary>
        /// Progress handler shared by downloads and uploads. A finished file is recorded with its
        /// target path and byte count, and the other CFileData fields get fixed filler values.
        /// </summary>
        void Client_TransferProgressChanged(object sender, FtpTransferProgressChangedEventArgs e)
        {
            // if the file was uploaded, save its path
            if (e.TransferState == TransferProgressState.Finished)
            {
                string sFile = e.TargetPath;
                m_saOutFilesList.Add(new CFileData(sFile, e.CurrentFileBytesTransferred, new DateTime(), null,
                    0, new DateTime(), -1));
            }
            // Every event, intermediate ones included, sends an Alive stage through the callback.
            m_cbData.ps = CDataCallback.EProcStage.Alive;
            CallbackHandler(m_Callback, m_cbData);
        }

        public override RC UploadFTPItems(FTP_UploadItems_DataExchange dataExchange, CLoadingSettings ls)
        {
            LogMethodEntry();

            dataExchange.saOutFilesList.Clear();

            m_saOutFilesList = new List<CFileData>();

            m_cbData = new CDataCallback();

            m_cbData.grains.Add(new CDataCallback.CGrain() { pid = EProcID.GetDocInfo, duration = 1.0M });

            using (CDocumentCallbackHolder dh = new CDocumentCallbackHolder(m_Callback, m_cbData))
            {
                if (!StartGrainCallback(m_Callback, m_cbData, dataExchange.itemsList.Count))
                {
                    return RC.S_FALSE;
                }
                Ftp ftpClient = null;
                // uRes records how far processing got. It starts as FCE_LogInFailed, becomes
                // FCE_UnableToUploadFile before directory work and RC_FTBH_ERROR_COULD_NOT_UPLOAD
                // before Upload, and turns S_OK after it. The catch logs without returning, so the
                // returned code shows the stage where an exception occurred, and files finished so
                // far are still copied out.
                RC uRes = RC.FCE_LogInFailed;
                try
                {
                    uRes = Connect(dataExchange, ref ftpClient);
                    if (RC.S_OK != uRes)
                    {
                        return uRes;
                    }
                    uRes = RC.FCE_UnableToUploadFile;
                    foreach (CFTPUploadItem item in dataExchange.itemsList)
                    {
                        if (!StartPageCallback(m_Callback, m_cbData))
                        {
                            return RC.S_FALSE;
                        }


                        ActionOnExistingFiles afef = ActionOnExistingFiles.Ask;
                        uRes = RC.FCE_UnableToUploadFile;

                        switch (item.nOverwriteExistingFile)
                        {
                            case ExistingFileActions.Overwrite:
                                afef = ActionOnExistingFiles.OverwriteAll;
                                break;
                            case ExistingFileActions.Skip:
                                afef = ActionOnExistingFiles.SkipAll;
                                break;
                            default:
                                break;
                        }

                        // An empty server directory means the root, which skips the existence
                        // check and creation below.
                        if (String.IsNullOrEmpty(item.sDirOnServer))
                        {
                            item.sDirOnServer = "/";
                        }
                        if (item.sDirOnServer != "/" && !ftpClient.DirectoryExists(item.sDirOnServer))
                        {
                            InfoLog("FTPDir \"" + item.sDirOnServer + "\" not exists, try to create");
                            //В одной строке если имя нескольких вложенных папок разделены слэшем 
                            //(например, FirstDir/SecondDir/ThirdDir), то создает только FirstDir и SecondDir, 
                            //не создает ThirdDir, выбрасывает Exception и затем выгружает файлы в папку 
                            //FirstDir/SecondDir вместо FirstDir/SecondDir/ThirdDir
                            string[] splitedDirs = item.sDirOnServer.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                            // Builds the path one segment at a time and keeps it absolute or
                            // relative. "/A/B" gives "/A" then "/A/B", while "A/B" gives "A" then
                            // "A/B".
                            string currentDir = item.sDirOnServer.StartsWith("/") ? "/" : null;
                            for (int i = 0; i < splitedDirs.Length; i++)
                            {
                                if (i > 0)
                                    currentDir += "/";
                                currentDir += splitedDirs[i];

                                // A "." segment stays in the path but is never checked or created.
                                if (splitedDirs[i] != "." && !ftpClient.DirectoryExists(currentDir))
                                {
                                    // Up to six attempts. After a failure it waits 33 ms and stops
                                    // retrying if the folder now exists, since something else may
                                    // have created it. The sixth failure returns
                                    // FCE_UnableToUploadFile straight from the try, which skips
                                    // copying m_saOutFilesList.
                                    for (int attempt = 0; attempt < 6; attempt++)
                                    {
                                        try
                                        {
                                            ftpClient.CreateDirectory(currentDir);
                                            break;
                                        }
                                        catch
                                        {
                                            if (attempt >= 5)
                                            {
                                                return RC.FCE_UnableToUploadFile; // на сервере ftp нет такой дирректории
                                            }
                                            System.Threading.Thread.Sleep(33);
                                            if (ftpClient.DirectoryExists(currentDir))
                                            {
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        uRes = RC.RC_FTBH_ERROR_COULD_NOT_UPLOAD;

                        // Files matching the local mask go into sDirOnServer, which was confirmed
                        // or created above.
                        ftpClient.Upload(item.sMaskToFindLocalItems, item.sDirOnServer, item.nTraversalMode, item.nTransferMethod, afef);

                        uRes = RC.S_OK;
                    }

                    string sDisconn = ftpClient.Disconnect();
                    InfoLog(sDisconn);
                }
                catch (Exception e)
                {
                    LogException(e);
                }
                finally
                {
                    ftpClient?.Dispose();
                }

                // Runs after success or after a caught exception, so partial uploads are still
                // reported.
                foreach (CFileData fileData in m_saOutFilesList)
                {
                    dataExchange.saOutFilesList.Add(new CFileData(fileData));
                }
                return uRes;
            }
        }

        /// <summary>
        /// This helper does not provide helper info.
        /// </summary>
        public override RC FillHelperInfo(AppsInfo appInfo, CHelperInfo dataExchange, CLoadingSettings ls)
        {
            return RC.FCE_NotSupported;
        }

    }
}

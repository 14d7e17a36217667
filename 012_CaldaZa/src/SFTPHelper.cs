/*
 * Lists, downloads and uploads remote items over SFTP with the Rebex Sftp client. Each public
 * operation builds fresh callback data, connects through Connect, reports one progress page per
 * requested item, and disconnects and disposes the client in a finally block. Connect attaches the
 * transfer events, so every file that finishes transferring is recorded in m_saOutFilesList. The
 * download and upload methods copy that list into the caller's list after the client is closed.
 * Since m_cbData and m_saOutFilesList are instance fields reset at the start of each operation,
 * calls on one instance must not overlap.
 */
using System;
using System.Linq;
using System.Threading;
using System.Collections.Generic;

using Utils;
using static CaldaZa.ITaskProc;
using Rebex.IO;
using Rebex.Net;

namespace CaldaZa
{
    /// <summary>
    /// m_Callback, m_cbData and the logging methods are not declared in this non-partial class, so
    /// they come from CHelperCallbackBase.
    /// </summary>
    internal class SFTPHelper : CHelperCallbackBase
    {
        /// <summary>
        /// Becomes true on the first SetLicense call, so the license key is assigned at most once
        /// per instance.
        /// </summary>
        private bool m_bInitialized;
        /// <summary>
        /// Null until the first download or upload call creates it; listing never resets it, and
        /// the transfer event handler appends to it.
        /// </summary>
        private List<CFileData> m_saOutFilesList;

        /// <summary>
        /// Runs at the start of every Connect, before any Sftp object is constructed.
        /// </summary>
        private void SetLicense()
        {
            if (!m_bInitialized)
            {
                Rebex.Licensing.Key = "YOUR-REBEX-LICENSE-KEY";
                m_bInitialized = true;
            }
        }

        public SFTPHelper(string helperFolder, CGlobalSettings gs, CPrintersAbilities pa)
        {
            // gs may be null here; in that case m_Callback also becomes null.
            InitHelperBase(GetType().Name, helperFolder, gs, pa);
            m_Callback = gs?.Callback;
        }

        /// <summary>
        /// Nothing to release at instance level, because each Sftp client is disposed inside the
        /// method that created it.
        /// </summary>
        public override void Dispose() { }

        /// <summary>
        /// Fires for every progress step of Download and Upload, not only for finished files, so
        /// long transfers keep sending liveness pings to the callback.
        /// </summary>
        void Client_TransferProgressChanged(object sender, SftpTransferProgressChangedEventArgs e)
        {
            if (TransferProgressState.FileTransferred == e.TransferState)
            {
                string sFinalPath = e.TargetPath;
                // Depends on the running operation having created m_saOutFilesList. The byte count
                // recorded is the one the event reports for the finished file.
                m_saOutFilesList.Add(new CFileData(sFinalPath, e.CurrentFileBytesTransferred));
            }
            // Callback... Пиинг для "отстука" жизнеспособности запуска задачи
            m_cbData.ps = CDataCallback.EProcStage.Alive;
            CHelperCallbackBase.CallbackHandler(m_Callback, m_cbData);
        }

        /// <summary>
        /// Only writes a warning. The handler does not stop or alter the transfer.
        /// </summary>
        void Client_ProblemDetected(object sender, SftpProblemDetectedEventArgs e)
        {
            WarningLog("Problem detected in process of transfering file: '" + e.RemotePath + "' -> '" + e.LocalPath + "'. Exception: " + e.Exception.Message);
        }

        /// <summary>
        /// Соединение с сервером
        /// </summary>
        /// <param name="dataExchange">Входные параметры</param>
        /// <param name="sftpClient">Соединение с сервером</param>
        /// <returns></returns>
        public RC Connect(SFTP_DataExchange dataExchange, out Sftp sftpClient)
        {
            // Cleared first so that a failure before construction leaves the caller's finally
            // block nothing to close. A failure after construction hands back the half-set-up
            // client, and the caller still disconnects and disposes it.
            sftpClient = null;
            LogMethodEntry();
            SetLicense();
            try
            {
                sftpClient = new Sftp();
                sftpClient.Settings.MultiFileMoveMode = dataExchange.nMoveMode;  // нужна перевыкладка как есть - одинаковые имена файлов допустимы
                int nPort = dataExchange.nServerPort;
                // A negative port means unset and falls back to the SSH default of 22; zero and
                // positive values are passed unchanged.
                if (nPort < 0)
                { nPort = 22; }
                sftpClient.Connect(dataExchange.sHostName, nPort);
                var fts = dataExchange.fts;
                // fts chooses the login form: password only, password plus key, or key only. A
                // null fts keeps the plain password login.
                if (fts != null)
                {
                    switch (fts.authentication)
                    {
                        case TaskProcessor.Communicator.Tp_FtpSettings.SFtpAuthentication.Password:
                            {
                                sftpClient.Login(dataExchange.sUserName, dataExchange.sPassword); // Пароль передаётся в наполнении dataExchange...
                                break;
                            }
                        case TaskProcessor.Communicator.Tp_FtpSettings.SFtpAuthentication.PrivateKey:
                            {
                                var privateKey = new SshPrivateKey(fts.keyFile, fts.keyFilePassword);
                                sftpClient.Login(dataExchange.sUserName, dataExchange.sPassword, privateKey);
                                break;
                            }
                        case TaskProcessor.Communicator.Tp_FtpSettings.SFtpAuthentication.OnlyPrivateKey:
                            {
                                var privateKey = new SshPrivateKey(fts.keyFile, fts.keyFilePassword);
                                sftpClient.Login(dataExchange.sUserName, privateKey);
                                break;
                            }
                        // An unrecognised authentication value returns here with the client
                        // already connected but not logged in; the caller's finally block closes
                        // it.
                        default: return RC.ArgumentIsNotInitialized;
                    }
                }
                else
                {
                    //Для обратной совместимости:
                    sftpClient.Login(dataExchange.sUserName, dataExchange.sPassword); // Пароль передаётся в наполнении dataExchange...
                }

                // Handlers are attached only after a successful login, so transfers started by the
                // callers are the only source of their events.
                sftpClient.TransferProgressChanged += Client_TransferProgressChanged;
                sftpClient.ProblemDetected += Client_ProblemDetected;
            }
            catch (Exception ex)
            {
                ErrorLog("Unable to create SFTP client");
                LogException(ex, null);
                // Every failure in this block (connecting, loading a key, logging in) maps to the
                // same code, and the message is kept for the caller.
                dataExchange.loginErrorDetails = ex.Message;
                return RC.InOutResourceNotConnected;
            }
            return RC.Ok;
        }

        /// <summary>
        /// Enters sActualDir, lists it, and recurses by item name relative to that directory. Each
        /// level then changes back to the directory it started from. An early return, whether from
        /// cancel or a failed subfolder, skips that step back.
        /// </summary>
        private RC GetItems(Sftp client, string sActualDir, List<CFTPItemData> itemsList, bool bRecurseSubFolders)
        {
            try
            {
                // Saved so the client can be returned to it once this level is listed.
                string sCurrentDir = client.GetCurrentDirectory();
                SftpItemCollection col;
                try
                {
                    client.ChangeDirectory(sActualDir);
                }
                catch (Exception ex)
                {
                    LogException(ex, null);
                    // An unenterable directory gets its own code, separate from the generic
                    // FtpDownloadFailed used below.
                    return RC.InOutResourceNotAvailable;
                }

                col = client.GetList();

                // Подсчёт прогресса определяем здесь, с последующим учётом в рамках цикла foreach
                m_cbData.grains.Add(
                    new CDataCallback.CGrain
                        {
                            pid = EProcID.GetFilesList,
                            duration = 1.0m
                        });
                // Each call adds one grain sized to its own entry count. A folder with 3 entries
                // and one subfolder holding 2 yields grains of 3 and 2, and each entry advances a
                // grain by one page.
                if (!CHelperCallbackBase.StartGrainCallback(m_Callback, m_cbData, col.Count))
                { return RC.CallbackCancel; }

                foreach (SftpItem item in col)
                {
                    // Callback - прогресс по перебору имённых файлов
                    if (!CHelperCallbackBase.StartPageCallback(m_Callback, m_cbData, 1))
                    { return RC.CallbackCancel; }
                    // The checks run in order and later ones win, so an item that reports both
                    // directory and link is classed as a link.
                    EFTPItemType t = EFTPItemType.Unknown;
                    if (item.IsDirectory)
                        t = EFTPItemType.isDirectory;
                    if (item.IsFile)
                        t = EFTPItemType.isFile;
                    if (item.IsLink)
                        t = EFTPItemType.isLink;

                    var itemData = new CFTPItemData()
                    {
                        sName = item.Name,
                        nLength = item.Length,
                        dt = item.LastWriteTime.GetValueOrDefault().ToUniversalTime(),
                        nType = t
                    };
                    // Only items classed as directories are descended into; links are never
                    // followed.
                    if (bRecurseSubFolders == true && t == EFTPItemType.isDirectory)
                    {
                        itemData.subitemsList = new List<CFTPItemData>();
                        RC rcL = GetItems(client, item.Name, itemData.subitemsList, bRecurseSubFolders);
                        if (rcL != RC.Ok)
                            return rcL;
                    }
                    // A directory is added after its subtree is filled, so the list keeps the
                    // server's listing order.
                    itemsList.Add(itemData);
                }

                client.ChangeDirectory(sCurrentDir);
            }
            catch (Exception ex)
            {
                LogException(ex, null);
                // Any other failure, including GetList and the final directory change, maps to
                // FtpDownloadFailed.
                return RC.FtpDownloadFailed;
            }
            return RC.Ok;
        }


        /// <summary>
        /// Возвращает список файлов, лежащих в указанной папке
        /// </summary>
        /// <param name="dataExchange"></param>
        public override RC GetSFTPItemsList(SFTP_ItemsList_DataExchange dataExchange, CLoadingSettings ls)
        {
            LogMethodEntry();
            // Cleared before connecting, so on any failure the caller sees an empty list rather
            // than stale entries.
            dataExchange.itemsList.Clear();
            // GetItems adds its grains to this fresh object.
            m_cbData = new CDataCallback();
            using (new CHelperCallbackBase.CDocumentCallbackHolder(m_Callback, m_cbData))
            {
                Sftp sftpClient = null;
                try
                {
                    RC rc = Connect(dataExchange, out sftpClient);
                    if (rc != RC.Ok)
                        return rc;
                    if (dataExchange.sActualDir.IsNullOrEmpty())
                    {
                        // An empty directory means the login directory. It is written back so the
                        // caller learns which path was listed.
                        dataExchange.sActualDir = sftpClient.GetCurrentDirectory();
                    }
                    rc = GetItems(sftpClient, dataExchange.sActualDir, dataExchange.itemsList, dataExchange.bRecurseSubFolders);
                    if (rc != RC.Ok)
                        return rc;
                }
                catch (Exception ex)
                {
                    LogException(ex, null);
                    return RC.FtpDownloadFailed;
                }
                finally
                {
                    // The client is null if Connect failed before constructing it. Disconnect is
                    // called only while still connected.
                    if (sftpClient != null)
                    {
                        if (sftpClient.IsConnected)
                        {
                            sftpClient.Disconnect();
                        }
                        sftpClient.Dispose();
                    }
                }
            }
            return RC.Ok;
        }

        /// <summary>
        /// Из папки в папку
        /// </summary>
        public override RC GetSFTPItems(SFTP_Items_DataExchange dataExchange, CLoadingSettings ls)
        {
            LogMethodEntry();
            // The default output folder must be creatable even when every item names its own
            // folder.
            if (!FSExtensions.CreateFolder(dataExchange.sOutFolder))
            {
                return RC.OutFolderNotCreated;
            }
            dataExchange.saOutFilesList.Clear();
            // Filled by Client_TransferProgressChanged during the Download calls below.
            m_saOutFilesList = new List<CFileData>();
            m_cbData = new CDataCallback();
            // A single grain sized to the number of requested masks, not to the files they match.
            // Each mask is one page.
            m_cbData.grains.Add(   // Подсчёт прогресса определяем здесь, с последующим учётом в рамках цикла foreach
                    new CDataCallback.CGrain
                    {
                        pid = EProcID.GetDocInfo,
                        duration = 1.0m
                    });
            using (new CHelperCallbackBase.CDocumentCallbackHolder(m_Callback, m_cbData))
            {
                if (!CHelperCallbackBase.StartGrainCallback(m_Callback, m_cbData, dataExchange.itemsList.Count))
                { return RC.CallbackCancel; }
                Sftp sftpClient = null;
                try
                {
                    RC rc = Connect(dataExchange, out sftpClient);
                    if (rc != RC.Ok)
                    {
                        return rc;
                    }
                    foreach (CFTPItem item in dataExchange.itemsList)
                    {
                        // Callback - прогресс по перебору имённых файлов
                        if (!CHelperCallbackBase.StartPageCallback(m_Callback, m_cbData, 1))
                        { return RC.CallbackCancel; }
                        // Any value other than Overwrite or Skip keeps ResumeIfPossible.
                        ActionOnExistingFiles onExistFile = ActionOnExistingFiles.ResumeIfPossible;
                        switch (item.nOverwriteExistingFile)
                        {
                            case ExistingFileActions.Overwrite: onExistFile = ActionOnExistingFiles.OverwriteAll; break;
                            case ExistingFileActions.Skip: onExistFile = ActionOnExistingFiles.SkipAll; break;
                        }

                        // A per-item folder overrides dataExchange.sOutFolder; null falls back to
                        // it.
                        if (item.sOutFolder != null && !FSExtensions.CreateFolder(item.sOutFolder))
                        {
                            return RC.OutFolderNotCreated;
                        }

                        InfoLog($"Download: \"{item.sMaskToFindItems}\" -> \"{item.sOutFolder ?? dataExchange.sOutFolder}\"\nMode: {onExistFile}");
                        // One mask may match many files. An exception on any item skips the
                        // remaining items and returns FtpDownloadFailed before the copy loop, so
                        // files already on disk are not reported to the caller.
                        sftpClient.Download(item.sMaskToFindItems, item.sOutFolder ?? dataExchange.sOutFolder, item.nTraversalMode, item.nTransferMethod, onExistFile);
                    }

                    // Runs only when enabled and after every item downloaded without an exception.
                    if (dataExchange.fts != null && dataExchange.fts.deleteEmptySubfolders)
                    {
                        RemoveEmptySubfolders(dataExchange, sftpClient);
                    }
                }
                catch (Exception ex)
                {
                    LogException(ex, null);
                    return RC.FtpDownloadFailed;
                }
                finally
                {
                    // Runs on every exit path, including cancel and error returns from inside the
                    // try.
                    sftpClient?.Disconnect();
                    sftpClient?.Dispose();
                }
                // Reached only after a successful run, so the result list holds copies of every
                // file recorded during this call.
                foreach (var item in m_saOutFilesList)
                {
                    dataExchange.saOutFilesList.Add(new CFileData(item));
                }
            } // Завершает отстук по таск-таймеру (и если НЕ выставлен флаг отключения этих отстуков при UnattendedMode)

            return RC.Ok;
        }

        /// <summary>
        /// Если после загрузки в видимых папках остались пустые подпапки... избавляемся от них
        /// </summary>
        /// <param name="dataExchange">Параметры загрузки</param>
        /// <param name="sftpClient"></param>
        private void RemoveEmptySubfolders(SFTP_Items_DataExchange dataExchange, Sftp sftpClient)
        {
            // Соберём ВСЕ папки в одном списке
            HashSet<string> allSubfolders = new HashSet<string>();
            foreach (var item in dataExchange.itemsList)
            {
                // Masks without '/' refer to the current directory and contribute no folder.
                if (item.sMaskToFindItems.Contains('/'))
                {
                    var pathParts = item.sMaskToFindItems.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                    string sPath = null;
                    for (int i = 0; i < pathParts.Length - 1/*НЕ анализируем (без проверки на пустопошность) САМУ ВЫБИРАЕМУЮ папку, т.к. именно она могла оказаться интересной, несмотря на пустопошность */ ; i++) // цикл с остановкой перед саым конечным элементом pathParts
                    {
                        if (i > 0)
                        {
                            sPath += "/";
                        }
                        sPath += pathParts[i];
                    }
                    // Still null when the mask has only one non-empty part, as in "/file.txt" or
                    // "a/".
                    if (sPath != null)
                    {
                        allSubfolders.Add(sPath);
                    }
                }
            }
            // Отсортируем по развёрнутой длине шаблона выбора папки... чтобы удобнее было удалять
            List<string> allSubfoldersSorted = allSubfolders.ToList();
            // Longest first, so "in/day" (6 chars) is checked before "in" (2 chars) and a removed
            // child can leave its parent empty. Only parents named by some mask are ever checked.
            allSubfoldersSorted.Sort((a, b) => { return b.Length - a.Length; });
            // начиная с самых длинных (вложенных) папок
            foreach (string pathToSubfolderTemplate in allSubfoldersSorted)
            {
                // Цепляем ВСЕ файло-папки по этому временно-псевдонимному пути
                SftpItemCollection items = null;
                try
                {
                    items = sftpClient.GetList(pathToSubfolderTemplate);
                }
                catch 
                { 
                    // After a listing failure, items stays null, so the folder counts as empty and
                    // its removal is still attempted.
                    WarningLog($"RemoveEmptySubfolders: Unable to get list for path '{pathToSubfolderTemplate}'");
                }
                // Ищем - есть файл-либо-папка - заклинивающие удаление папки
                bool bContinue = false;
                if (items != null)
                {
                    // Any non-directory entry keeps the folder. A subdirectory keeps it only if
                    // its own listing is non-empty, and an exception from that inner listing
                    // propagates to GetSFTPItems and returns FtpDownloadFailed.
                    foreach (SftpItem item in items)
                    {
                        if (!item.IsDirectory)
                        {
                            bContinue = true;
                        }
                        else // if item.IsDirectory:
                        {
                            // а вдруг папка в списке уже удалена...
                            bContinue = sftpClient.GetList($"{pathToSubfolderTemplate}/{item.Name}").Count != 0;
                        }
                        // На этом останов, если нашли ВООБЩЕ ХОТЬ ЧТО-НИБУДЬ - сие удаляет наводку
                        if (bContinue)
                        {
                            break;
                        }
                    }
                }
                if (bContinue) { continue; } // К следующей папке бо здесь что-то нашлось
                try
                {
                    // Every removal error is swallowed, so a folder that cannot be removed is left
                    // in place without a log entry.
                    sftpClient.RemoveDirectory(pathToSubfolderTemplate);
                }
                catch { }
            }
        }

        public override RC UploadSFTPItems(SFTP_UploadItems_DataExchange dataExchange, CLoadingSettings ls)
        {
            LogMethodEntry();
            dataExchange.saOutFilesList.Clear();
            m_saOutFilesList = new List<CFileData>();
            m_cbData = new CDataCallback();
            m_cbData.grains.Add(   // Подсчёт прогресса определяем здесь, с последующим учётом в рамках цикла foreach
                    new CDataCallback.CGrain
                    {
                        pid = EProcID.GetDocInfo,
                        duration = 1.0m
                    });

            // rc tracks the stage reached. Because the catch below does not return, an exception
            // yields the code of the step that broke: InOutResourceNotSaved while preparing
            // folders, FtpUploadFailed during Upload. If the second item's Upload throws,
            // FtpUploadFailed is returned even though the first item was sent.
            RC rc = RC.InOutResourceNotConnected;
            using (new CHelperCallbackBase.CDocumentCallbackHolder(m_Callback, m_cbData))
            {
                if (!CHelperCallbackBase.StartGrainCallback(m_Callback, m_cbData, dataExchange.itemsList.Count))
                { return RC.CallbackCancel; }

                Sftp sftpClient = null;

                // Captures sftpClient, so it only works after Connect has assigned it. Each
                // segment is checked and created in turn, and false is returned on the first
                // failure.
                bool CreateFolder(string dirpath)
                {
                    try
                    {
                        string[] subdirs = dirpath.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                        string folder = null;
                        for (int i = 0; i < subdirs.Length; i++)
                        {
                            // Each step extends the path, which starts with "/" only when the
                            // input did, so "a/b" creates "a" and then "a/b".
                            folder = folder == null ? (dirpath.StartsWith("/") ? "/" : "") + subdirs[i] : folder + "/" + subdirs[i];
                            // A "." segment still extends the path, but nothing is checked or
                            // created for it.
                            if (subdirs[i] != ".")
                            {
                                try
                                {
                                    if (!sftpClient.DirectoryExists(folder))
                                    {
                                        sftpClient.CreateDirectory(folder);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    ErrorLog(string.Format("Exception on CreateFolder()-1: {0}", ex));
                                    return false;
                                }
                            }
                        }
                        return true;
                    }
                    catch (Exception ex)
                    {
                        ErrorLog(string.Format("Exception on CreateFolder()-2: {0}", ex));
                        return false;
                    }
                }

                rc = RC.InOutResourceNotConnected;
                try
                {
                    rc = Connect(dataExchange, out sftpClient);
                    if (rc != RC.Ok)
                    {
                        return rc;
                    }
                    rc = RC.InOutResourceNotSaved;
                    foreach (CFTPUploadItem item in dataExchange.itemsList)
                    {
                        rc = RC.InOutResourceNotSaved;
                        // Callback - прогресс по перебору имённых файлов
                        if (!CHelperCallbackBase.StartPageCallback(m_Callback, m_cbData, 1))
                        { return RC.CallbackCancel; }
                        // A missing local source ends the whole upload here; later items are not
                        // attempted.
                        if (!FSExtensions.FileExists(item.sMaskToFindLocalItems))
                        {
                            ErrorLog("File to upload not found: \"" + item.sMaskToFindLocalItems + "\"");
                            return RC.InOutResourceNotFound;
                        }
                        ActionOnExistingFiles onExistFile = ActionOnExistingFiles.ResumeIfPossible;
                        switch (item.nOverwriteExistingFile)
                        {
                            case ExistingFileActions.Overwrite: onExistFile = ActionOnExistingFiles.OverwriteAll; break;
                            case ExistingFileActions.Skip: onExistFile = ActionOnExistingFiles.SkipAll; break;
                        }

                        // An empty server directory means root. The value is written back into the
                        // item, so it is visible to the caller afterwards.
                        if (item.sDirOnServer.IsNullOrEmpty())
                        { item.sDirOnServer = "/"; }
                        InfoLog($"Dir on server: \"{item.sDirOnServer}\"");
                        bool bDirExists = false;
                        try
                        {
                            bDirExists = sftpClient.DirectoryExists(item.sDirOnServer);
                        }
                        catch (Exception ex)
                        {
                            // A failed existence check is logged and treated as missing, which
                            // leads to a creation attempt.
                            ErrorLog($"Exception on DirectoryExists(): {ex}");
                        }

                        // Root is never created.
                        if (item.sDirOnServer != "/" && !bDirExists)
                        {
                            WarningLog("Try to create dir on server: \"" + item.sDirOnServer + "\"");

                            // Up to six CreateFolder attempts. After each of the first five
                            // failures the code waits 33 ms and checks again, since the folder may
                            // exist despite the failure. The sixth failure returns
                            // InOutResourceNotSaved.
                            for (int i = 0; i < 6; i++)
                            {
                                bool bResult = CreateFolder(item.sDirOnServer);
                                if (bResult)
                                { break; }
                                if (i >= 5)
                                {
                                    ErrorLog("Can't create SFTP folder: \"" + item.sDirOnServer + "\"");
                                    return RC.InOutResourceNotSaved;
                                }
                                else
                                {
                                    Thread.Sleep(33);
                                    if (sftpClient.DirectoryExists(item.sDirOnServer))
                                    {
                                        break;
                                    }
                                }
                            }

                            // Also logged when the loop ended through the re-check rather than a
                            // successful CreateFolder.
                            InfoLog("Dir created successfully");
                        }
                        rc = RC.FtpUploadFailed;
                        InfoLog($"Upload: \"{item.sMaskToFindLocalItems}\" -> \"{item.sDirOnServer}\"\nMode: {onExistFile}");
                        // Each file sent is recorded in m_saOutFilesList by the transfer event
                        // handler.
                        sftpClient.Upload(item.sMaskToFindLocalItems, item.sDirOnServer, item.nTraversalMode, item.nTransferMethod, onExistFile);
                        rc = RC.Ok;
                    }
                }
                catch (Exception ex)
                {
                    // Not rethrown. Execution continues to the copy loop, and rc carries the
                    // failure stage.
                    LogException(ex, null);
                }
                finally
                {
                    if (sftpClient != null)
                    {
                        if (sftpClient.IsConnected)
                        {
                            sftpClient.Disconnect();
                        }
                        sftpClient.Dispose();
                    }
                }
                // Runs after errors too, so the caller gets the files sent before the failure.
                foreach (var item in m_saOutFilesList)
                {
                    dataExchange.saOutFilesList.Add(new CFileData(item));
                }
            } // Завершает отстук по таск-таймеру (и если НЕ выставлен флаг отключения этих отстуков при UnattendedMode)

            return rc;
        }

        public override RC FillHelperInfo(AppsInfo appInfo, CHelperInfo dataExchange, CLoadingSettings ls)
        {
            // Helper info is not provided by this helper; the call always fails with this code.
            return RC.ArgumentIsNotInitialized;
        }
    }
}

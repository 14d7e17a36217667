using System;
using System.Collections.Generic;
using System.Linq;

using CaldaZa;
using TaskProcessor.Communicator;
using Utils;

namespace TaskLauncher
{
    /// <summary>
    /// Transfer jobs: FTP/SFTP download and upload ([Ftp]), HTTP upload ([Http]), mailbox messages ([IncomingEMail],
    /// IMAP or POP3) and sending mail ([MailBox], SMTP), each through the engine's helper of the protocol.
    /// </summary>
    internal class TransferWrapper
    {
        readonly TLCore tlc;

        internal TransferWrapper(TLCore tlc)
        {
            this.tlc = tlc;
        }

        RC Done(RC rc, string details, ref string errorDetails)
        {
            this.tlc.log.TryAppendFromTPHelperLog_IfVerbose(rc, false);
            if (rc == RC.Success)
                this.tlc.con.Ok(" Ok \n");
            else
            {
                errorDetails = details.IsNullOrEmpty() ? rc.GetDescription() : details;
                this.tlc.con.Error($"Error: {errorDetails}\n");
            }
            return rc;
        }

        static ITaskProc.ExistingFileActions ToEngine(ExistingFileMode m)
        {
            return m == ExistingFileMode.Overwrite ? ITaskProc.ExistingFileActions.Overwrite
                : m == ExistingFileMode.Skip ? ITaskProc.ExistingFileActions.Skip : ITaskProc.ExistingFileActions.CreateNewFile;
        }

        /// <summary> The FTP security mode; Auto is implicit TLS on port 990, else explicit. </summary>
        static ITaskProc.SslMode ToEngine(Tp_FtpSettings ftp)
        {
            return (ITaskProc.SslMode)(ftp.sslMode == SslMode.Auto ? (ftp.port == 990 ? SslMode.Implicit : SslMode.Explicit) : ftp.sslMode);
        }

        static string Folder(Tp_FtpSettings ftp) => ftp.startFolder.IsNullOrEmpty() ? "/" : ftp.startFolder.TrimEnd('/') + "/";

        /// <summary> Items to download: each include mask (all files when none) in the start folder. </summary>
        static List<ITaskProc.CFTPItem> DownloadItems(Tp_FtpSettings ftp, string outFolder)
        {
            var folder = Folder(ftp);
            // blank masks are left out, as a local hot folder's (a blank took every file, spaces failed the download)
            var masks = ftp.includeMasks?.Where(m => !m.IsNullOrWhiteSpace()).Select(m => m.Trim()).ToList();
            if (masks.IsNullOrEmpty())
                masks = new List<string> { "*" };
            return masks.Select(m => new ITaskProc.CFTPItem
            {
                sMaskToFindItems = folder + m,
                // the mask picks files in the subfolders too (Recursive would take only the subfolders it matches)
                nTraversalMode = ftp.recurseSubFolders ? ITaskProc.ETraversalMode.MatchFilesDeep : ITaskProc.ETraversalMode.NonRecursive,
                sOutFolder = outFolder,
                nTransferMethod = ITaskProc.ETransferMethod.Copy,
                // into a fresh folder: a file two masks match lands once (a unique name made a second copy that is not on the server)
                nOverwriteExistingFile = ITaskProc.ExistingFileActions.Overwrite,
            }).ToList();
        }

        /// <summary>
        /// Downloads the files of [Ftp] into [Query] OutFolder; [Result] F_n = the files not excluded. CheckFtpSettings downloads
        /// none: it only connects and logs in.
        /// </summary>
        internal RC GetFtpFiles(IniFile ini, ref string errorDetails)
        {
            var ftp = Tp_FtpSettings.FromIni(ini, "Ftp");
            var outFolder = ini.GetString(Tags.Ini.Query, Tags.Ini.OutFolder);
            var items = ini.GetString(Tags.Ini.Query, Tags.Ini.Verb) == Tags.Verb.CheckFtpSettings ? new List<ITaskProc.CFTPItem>() : DownloadItems(ftp, outFolder);
            this.tlc.log.ClearTPHelperLog();
            // the engine removes the folder of each item when it is empty ("delete empty subfolders"): so only the moves of the
            // subfolders' files ask for it (the start folder, the hot folder itself, was removed with them)
            bool deleteEmptySubfolders = ftp.deleteEmptySubfolders;
            ftp.deleteEmptySubfolders = false;
            RC rc = Download(ftp, outFolder, items, out var files, out string details);
            // the files of the exclude masks (the hot folder's) are not handed on
            var kept = rc == RC.Success ? files.Select(f => f.m_sFileName).Where(f => !ftp.excludeMasks.Any(m => !m.IsNullOrWhiteSpace() && LongPath.GetFileName(f).IsMatchFilenameWithWildCards(m))).Distinct().ToList() : null;
            // the files handed on are taken off the server (moved, downloaded again over their copies), as a hot folder's are:
            // the next scan took them again; the excluded ones stay there
            foreach (bool inSubfolder in new[] { false, true })
            {
                ftp.deleteEmptySubfolders = inSubfolder && deleteEmptySubfolders;
                var moves = (kept ?? new List<string>()).Where(f => LongPath.GetDirectoryName(f).Length > outFolder.TrimEnd('/', '\\').Length == inSubfolder)
                    .Select(f => new ITaskProc.CFTPItem { sMaskToFindItems = Folder(ftp) + f.Substring(outFolder.Length).Trim('/', '\\').Replace('\\', '/'),
                    sOutFolder = LongPath.GetDirectoryName(f), nTransferMethod = ITaskProc.ETransferMethod.Move, nOverwriteExistingFile = ITaskProc.ExistingFileActions.Overwrite }).ToList();
                if (rc == RC.Success && moves.Count > 0)
                    rc = Download(ftp, outFolder, moves, out _, out details);
            }
            if (rc == RC.Success)
                TLCore.SetResultFiles(ini, kept);
            return Done(rc, details, ref errorDetails);
        }

        RC Download(Tp_FtpSettings ftp, string outFolder, List<ITaskProc.CFTPItem> items, out List<ITaskProc.CFileData> files, out string details)
        {
            RC rc;
            if (ftp.type == Tp_FtpSettings.ProtocolType.Tp_SFtp)
            {
                var dx = new ITaskProc.SFTP_Items_DataExchange
                {
                    sHostName = ftp.hostName, nServerPort = ftp.port, sUserName = ftp.userName, sPassword = ftp.password, fts = ftp,
                    sOutFolder = outFolder, itemsList = items,
                };
                rc = this.tlc.tpImpl.GetSFTPItems(ref dx);
                files = dx.saOutFilesList;
                details = dx.loginErrorDetails;
            }
            else
            {
                var dx = new ITaskProc.FTP_Items_DataExchange
                {
                    sHostName = ftp.hostName, nServerPort = ftp.port, sUserName = ftp.userName, sPassword = ftp.password,
                    ssl = ToEngine(ftp),
                    sOutFolder = outFolder, itemsList = items, deleteEmptySubfolders = ftp.deleteEmptySubfolders,
                };
                rc = this.tlc.tpImpl.GetFTPItems(ref dx);
                files = dx.saOutFilesList;
                details = dx.loginErrorDetails;
            }
            return rc;
        }

        /// <summary> Uploads the files of sections F_n (Path, Subfolder under the start folder) to [Ftp]. </summary>
        internal RC UploadFilesToFtp(IniFile ini, ref string errorDetails)
        {
            var ftp = Tp_FtpSettings.FromIni(ini, "Ftp");
            var items = new List<ITaskProc.CFTPUploadItem>();
            int count = ini.GetInt(Tags.Ini.Query, Tags.Ini.Files, 0);
            for (int i = 0; i < count; i++)
            {
                var subfolder = ini.GetString($"F_{i}", "Subfolder", "").Trim('/');
                var folder = "/" + (ftp.startFolder ?? "").Trim('/');
                items.Add(new ITaskProc.CFTPUploadItem
                {
                    sMaskToFindLocalItems = ini.GetString($"F_{i}", "Path"),
                    sDirOnServer = subfolder.IsNullOrEmpty() ? folder : folder.TrimEnd('/') + "/" + subfolder,
                    nTraversalMode = ITaskProc.ETraversalMode.NonRecursive,
                    nTransferMethod = ITaskProc.ETransferMethod.Copy,
                    nOverwriteExistingFile = ToEngine(ftp.existingFileMode),
                });
            }
            RC rc;
            string details;
            List<ITaskProc.CFileData> files;
            this.tlc.log.ClearTPHelperLog();
            if (ftp.type == Tp_FtpSettings.ProtocolType.Tp_SFtp)
            {
                var dx = new ITaskProc.SFTP_UploadItems_DataExchange
                {
                    sHostName = ftp.hostName, nServerPort = ftp.port, sUserName = ftp.userName, sPassword = ftp.password, fts = ftp, itemsList = items,
                };
                rc = this.tlc.tpImpl.UploadSFTPItems(ref dx);
                details = dx.loginErrorDetails;
                files = dx.saOutFilesList;
            }
            else
            {
                var dx = new ITaskProc.FTP_UploadItems_DataExchange
                {
                    sHostName = ftp.hostName, nServerPort = ftp.port, sUserName = ftp.userName, sPassword = ftp.password,
                    ssl = ToEngine(ftp),
                    itemsList = items,
                };
                rc = this.tlc.tpImpl.UploadFTPItems(ref dx);
                details = dx.loginErrorDetails;
                files = dx.saOutFilesList;
            }
            if (rc == RC.Success)
                TLCore.SetResultFiles(ini, files.Select(f => f.m_sFileName));
            return Done(rc, details, ref errorDetails);
        }

        /// <summary> Posts the name/value pairs and files of [Http] to its URL; [Result] ServerReturn = the response. </summary>
        internal RC UploadFilesToHttp(IniFile ini, ref string errorDetails)
        {
            var http = new Tp_UploadToHttpSettings();
            http.Get(ini, "Http");
            var items = new List<ITaskProc.CItemTobeUploaded>();
            items.AddRange(http.nameValuePairs.Select(p => new ITaskProc.CStringTobeUploaded { sName = p.Item1, sValue = p.Item2 }));
            items.AddRange(http.files.Select(f => new ITaskProc.CFileTobeUploaded { sName = f.Item1, sContentType = f.Item2, sFilePath = f.Item3 }));
            var dx = new ITaskProc.HTTP_Upload_DataExchange
            {
                sURL = http.url,
                basicAuthentication = http.basicAuthentication,
                userName = http.userName,
                password = http.password,
                itemsList = items,
            };
            this.tlc.log.ClearTPHelperLog();
            RC rc = this.tlc.tpImpl.UploadHTTPItems(ref dx);
            if (dx.serverReturn != null)
                ini.SetBlob(Tags.Ini.Result, "ServerReturn", dx.serverReturn);
            return Done(rc, dx.errorDetails, ref errorDetails);
        }

        /// <summary> Saves the messages of [IncomingEMail] into [Query] OutFolder; [Result] F_n = file path, message uid. </summary>
        internal RC GetEMailMessages(IniFile ini, ref string errorDetails)
        {
            var ims = Tp_IncomingEMailSettings.FromIni(ini, Tags.Ini.IncomingEMail);
            if (this.tlc.GetOAuth20Token(ims, ref errorDetails, out var token) != RC.Success)
                return RC.TPERR_UNAUTHORIZED;
            var outFolder = ini.GetString(Tags.Ini.Query, Tags.Ini.OutFolder);
            RC rc;
            string details;
            List<ITaskProc.CMessageFileData> files;
            this.tlc.log.ClearTPHelperLog();
            if (ims.serverType == Tp_IncomingEMailSettings.ServerType.POP3)
            {
                // arrivedSince as for IMAP below (it was not applied: POP3 took older messages too)
                var list = new ITaskProc.POP3_MessageInfoList_DataExchange { filters = ims.arrivedSince <= 0 ? null : new ITaskProc.MailInputFilters
                    { arrivedSince = DateTime.Now - TimeSpan.FromTicks(ims.arrivedSince) - TimeSpan.FromDays(1), arrivedBefore = DateTime.Now.AddDays(1) } };
                FillPop3(list, ims, token);
                rc = this.tlc.tpImpl.GetPOP3MessageInfoList(ref list);
                var dx = new ITaskProc.POP3_Messages_DataExchange { sOutFolder = outFolder, nOverwriteExistingFile = ITaskProc.ExistingFileActions.CreateNewFile };
                FillPop3(dx, ims, token);
                dx.saMessageUniqueIDs.UnionWith(list.messageInfoList.Select(m => m.sUniqueID));
                if (rc == RC.Success && dx.saMessageUniqueIDs.Count > 0)
                    rc = this.tlc.tpImpl.GetPOP3Messages(ref dx);
                // POP3 takes a message off the server as it is downloaded when processed ones are moved or deleted: the rule
                // sends no later action for them (it was taken again at every scan)
                var del = new ITaskProc.POP3_MessagesDelete_DataExchange();
                FillPop3(del, ims, token);
                del.saMessageUniqueIDs.UnionWith(dx.saOutFilesList.Select(f => f.m_sMessageUniqueID));
                if (rc == RC.Success && ims.processedFilesAction != Tp_IncomingEMailSettings.PostProcessAction.Bypass && del.saMessageUniqueIDs.Count > 0)
                    rc = this.tlc.tpImpl.DeletePOP3Messages(ref del);
                details = list.errorDetails ?? dx.errorDetails ?? del.errorDetails;
                files = dx.saOutFilesList;
            }
            else
            {
                // arrivedSince: how long ago (ticks), with a day's margin as the engine's mailbox check; 0: no limit
                var list = new ITaskProc.IMAP_MessagesList_DataExchange
                {
                    bOnlyUnreadMessages = ims.getOnlyUnreadMessages,
                    arrivedSince = ims.arrivedSince > 0 ? DateTime.Now - TimeSpan.FromTicks(ims.arrivedSince) - TimeSpan.FromDays(1) : new DateTime(1980, 1, 1),
                    arrivedBefore = DateTime.Now.AddDays(1),
                };
                FillImap(list, ims, token);
                rc = this.tlc.tpImpl.GetIMAPMessagesList(ref list);
                var dx = new ITaskProc.IMAP_Messages_DataExchange { sOutFolder = outFolder, nOverwriteExistingFile = ITaskProc.ExistingFileActions.CreateNewFile, bKeepMessageUnread = true };
                FillImap(dx, ims, token);
                foreach (var m in list.messagesList)
                    dx.saMessageUniqueIDs[m.sUniqueID] = m;
                if (rc == RC.Success && dx.saMessageUniqueIDs.Count > 0)
                    rc = this.tlc.tpImpl.GetIMAPMessages(ref dx);
                details = list.errorDetails ?? dx.errorDetails;
                files = dx.saOutFilesList;
            }
            if (rc == RC.Success)
            {
                int i = 0;
                foreach (var f in files)
                {
                    ini.SetString(Tags.Ini.Result, $"F_{i}", f.m_sFileName, 0);
                    ini.SetString(Tags.Ini.Result, $"F_{i++}", f.m_sMessageUniqueID ?? "", 1);
                }
            }
            return Done(rc, details, ref errorDetails);
        }

        /// <summary> Moves / marks as read / deletes the messages of sections M_n (Tp_EMailPostProcess) in [IncomingEMail]. </summary>
        internal RC DoEMailMessagesAction(IniFile ini, ref string errorDetails)
        {
            var ims = Tp_IncomingEMailSettings.FromIni(ini, Tags.Ini.IncomingEMail);
            if (this.tlc.GetOAuth20Token(ims, ref errorDetails, out var token) != RC.Success)
                return RC.TPERR_UNAUTHORIZED;
            var actions = new List<Tp_EMailPostProcess>();
            int count = ini.GetInt(Tags.Ini.Query, "Messages", 0);
            for (int i = 0; i < count; i++)
            {
                var a = new Tp_EMailPostProcess();
                a.Get(ini, $"M_{i}");
                if (!a.NothingToDo())
                    actions.Add(a);
            }
            RC rc = RC.Success;
            string details = null;
            this.tlc.log.ClearTPHelperLog();
            if (ims.serverType == Tp_IncomingEMailSettings.ServerType.POP3)
            {
                // POP3 has no folders or flags: a processed message is deleted when it is moved or deleted.
                var dx = new ITaskProc.POP3_MessagesDelete_DataExchange();
                FillPop3(dx, ims, token);
                dx.saMessageUniqueIDs.UnionWith(actions.Where(a => a.action != Tp_IncomingEMailSettings.PostProcessAction.Bypass).Select(a => a.uid));
                if (dx.saMessageUniqueIDs.Count > 0)
                    rc = this.tlc.tpImpl.DeletePOP3Messages(ref dx);
                details = dx.errorDetails;
            }
            else if (actions.Count > 0)
            {
                var dx = new ITaskProc.IMAP_MessagesActions_DataExchange();
                FillImap(dx, ims, token);
                foreach (var a in actions)
                {
                    var acts = new Dictionary<ITaskProc.EMessageAction, string>();
                    if (a.markAsRead)
                        acts[ITaskProc.EMessageAction.eMarkAsRead] = "";
                    if (a.action == Tp_IncomingEMailSettings.PostProcessAction.Move)
                        acts[ITaskProc.EMessageAction.eMoveToServersFolder] = a.folder;
                    else if (a.action == Tp_IncomingEMailSettings.PostProcessAction.Delete)
                        acts[ITaskProc.EMessageAction.eRemove] = "";
                    dx.msgsActions.Add(new ITaskProc.CMessageAction { sUniqueID = a.uid, acts = acts });
                }
                rc = this.tlc.tpImpl.DoIMAPMessageActions(ref dx);
                details = dx.errorDetails;
            }
            return Done(rc, details, ref errorDetails);
        }

        /// <summary> Sends the message of [MailBox] with the files of [Attachments] F_n; [Result] F_n = the attachments sent. </summary>
        internal RC SendEMail(IniFile ini, ref string errorDetails)
        {
            var mail = Tp_SMTPServerSettings.FromIni(ini, Tags.Ini.MailBox);
            if (this.tlc.GetOAuth20Token(mail, ref errorDetails, out var token) != RC.Success)
                return RC.TPERR_UNAUTHORIZED;
            var attachments = new List<string>();
            for (int i = 0; ini.EntryExists("Attachments", $"F_{i}"); i++)
                attachments.Add(ini.GetString("Attachments", $"F_{i}"));

            var msg = new ITaskProc.CMSGItemData
            {
                targets = Addresses(mail.toAddress),
                sSubject = mail.subject ?? mail.Def_Subject,
                sMessageBody = mail.body ?? mail.Def_Body,
                saAttachments = attachments,
            };
            var dx = new ITaskProc.SMTP_SendMessages_DataExchange
            {
                sServerName = mail.server,
                nServerPort = mail.port,
                ssl = (ITaskProc.SslMode)mail.ResolveAutoSsl(),
                authentication = mail.authentication.ToSmtpAuth(),
                sUserName = mail.userName,
                sPassword = mail.password,
                sAccessToken = token,
                from = new ITaskProc.CMailMSGAddress { sEmail = mail.fromAddress, sPersonName = mail.fromPerson ?? mail.Def_Person },
                messagesList = new List<ITaskProc.CMSGItemData> { msg },
            };
            this.tlc.log.ClearTPHelperLog();
            RC rc = this.tlc.tpImpl.SendSMTPMessages(ref dx);
            if (rc == RC.Success)
                TLCore.SetResultFiles(ini, attachments);
            return Done(rc, dx.loginErrorDetails, ref errorDetails);
        }

        /// <summary> "a@b; c@d" → addresses. </summary>
        static List<ITaskProc.CMailMSGAddress> Addresses(string list)
        {
            // an address alone, or "Name <address>"
            return (list ?? "").Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(a => a.Trim()).Where(a => a.Length > 0)
                .Select(a => (a, m: System.Text.RegularExpressions.Regex.Match(a, @"^(.*?)\s*<([^<>]+)>$")))
                .Select(x => new ITaskProc.CMailMSGAddress { sEmail = x.m.Success ? x.m.Groups[2].Value : x.a, sPersonName = x.m.Success ? x.m.Groups[1].Value.Trim('"') : null }).ToList();
        }

        static void FillImap(ITaskProc.IMAP_DataExchange dx, Tp_IncomingEMailSettings ims, string token)
        {
            dx.authentication = ims.authentication.ToImapAuth();
            dx.sAccessToken = token;
            dx.sUserName = ims.userName;
            dx.sPassword = ims.password;
            dx.sImapSrv = ims.server;
            dx.nServerPort = ims.port;
            dx.sImapStartFolder = ims.startFolder;
            dx.ssl = (ITaskProc.SslMode)ims.ResolveAutoSsl();
        }

        static void FillPop3(ITaskProc.POP3_DataExchange dx, Tp_IncomingEMailSettings ims, string token)
        {
            dx.authentication = ims.authentication.ToImapAuth();
            dx.sAccessToken = token;
            dx.sUserName = ims.userName;
            dx.sPassword = ims.password;
            dx.sHostName = ims.server;
            dx.nServerPort = ims.port;
            dx.ssl = (ITaskProc.SslMode)ims.ResolveAutoSsl();
        }
    }
}

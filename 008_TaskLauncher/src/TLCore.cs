/*
 * Serves several request verbs: converting a file, listing possible conversions, running or
 * compiling customization scripts, and checking incoming mailbox settings, with OAuth 2.0 token
 * retrieval through an external helper process. Requests and replies are IniFile objects: query
 * keys are read first, then the same ini is cleared and refilled with a Result section and
 * serialized into the caller's result string. Progress and errors go to the console, and the UI is
 * refreshed after each request. The script customizer is created lazily and shared by the script
 * methods.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Net;
using System.IO;
using System.Xml;

using CaldaZa;
using TaskProcessor.Communicator;
using Utils;

using Log = Utils.XmlLogger;
using IniFile = Utils.IniFile;
using FileType = Utils.FileType;
using RC = Utils.RC;
using Func = Utils.Func;

namespace TaskLauncher
{
    internal partial class TLCore
    {
        // Converts the source file (\"filepath\") to target format
        internal RC ConvertFile(IniFile ini, List<Tp_ConvertedFile> commonOutFilesList, ref string errorDetails, out List<Utils.Archive.Entry> extractedFiles)
        {
            // Assigned first so the out parameter is set even on the early return below.
            extractedFiles = null;
            string filepath = ini.GetString(Tags.Ini.Query, "Filepath");
            // A missing Filepath key fails before anything is printed or the converter is called.
            if (filepath.IsNullOrEmpty())
                return RC.FCTSK_ERROR_HANDLING_EXCEPTION;
            
            con.Print(String.Format("Convert \"{0}\" to {1}\n", filepath, Func.GetFileType(ini, Tags.Ini.Query, Tags.Ini.OutFormat, this.fileInfo)), 0xFFFFFFFF, 0xFF000000);
            // The converter may fill errorDetails, add entries to the shared commonOutFilesList
            // and return the files it extracted.
            RC rc = this.Cfw.Convert(ini, filepath, ref errorDetails, commonOutFilesList, out extractedFiles);
            if (rc == RC.FCSUCCESS)
                con.Ok(" Ok \n");
            else
            {
                con.Error(String.Format("Error: {0}\n", rc.GetDescription()));
                // A second error line is printed only when the converter supplied details.
                if (!String.IsNullOrEmpty(errorDetails))
                    con.Error("Error: " + errorDetails + "\n");
            }
            // Runs after both success and failure, so the UI reflects the finished attempt either
            // way.
            this.tlapp.ForceRefreshUI();
            return rc;
        }

        // Checks if conversion to target format can be done
        internal bool CanConvert(string filepath, FileType dstf, out string correctExtension)
        {
            correctExtension = null;
            // If the type cannot be determined the method returns false and correctExtension stays
            // null.
            if (this.GetFileType(filepath, out FileType fileType, out bool isFileTypeCorrect) == RC.FCSUCCESS)
            {
                // correctExtension is the enum name and is set only when the detected type is
                // judged correct, but the conversion check runs in both cases.
                if (isFileTypeCorrect)
                    correctExtension = fileType.ToString();
                return this.Cfw.CanConvert(fileType, dstf, out _);
            }
            return false;
        }

        /// <summary>
        /// Skips file detection when the source type is already known.
        /// </summary>
        internal bool CanConvert(FileType srcf, FileType dstf) => this.Cfw.CanConvert(srcf, dstf, out _);

        RC GetConversionsForFormat(IniFile ini, ref string result, ref string errorDetails)
        {
            var lsrcf = new List<FileType>();
            // Reads DstFormat_0, DstFormat_1, … until an index yields Undefined; e.g. with _0 and
            // _1 set and _2 absent, two formats are collected.
            for (int i = 0; ; i++)
            {
                var fileType = (FileType)ini.GetInt(Tags.Ini.Query, string.Format("DstFormat_{0}", i), -1);
                if (fileType == FileType.Undefined)
                    break;
                lsrcf.Add(fileType);
            }

            RC rc = this.Cfw.GetConversionsForFormatList(lsrcf, out var conversionsList);
            if (rc == RC.FCSUCCESS)
            {
                this.con.Ok(" Ok \n");

                // result
                ini.Clear();
                ini.SetInt(Tags.Ini.Result, Tags.Ini.Retcode, (int)rc);
                var il = 0;
                // Each inner list entry is written under names built from both indices, e.g. the
                // second entry of the first list uses SrcFormat_0 and F_1.
                foreach (var lsf in conversionsList)
                {
                    var jl = 0;
                    foreach (var psf in lsf)
                        psf.Set(ini, string.Format("SrcFormat_{0}", il), string.Format("F_{0}", jl++));
                    ++il;
                }

                // all possible apps
                var appIds = new HashSet<AppId>();
                // One info object is reused by ref for every helper; only procedureID is set up
                // front.
                var hinfo = new ITaskProc.CHelperInfo{ procedureID = ITaskProc.EProcID.FCTP_CONVERTFILE };
                // Every helper except the undefined one is queried. An exception from one helper
                // is logged and the loop continues, and the HashSet drops app IDs reported by
                // several helpers.
                foreach (ITaskProc.EHelperID helperID in Enum.GetValues(typeof(ITaskProc.EHelperID)))
                {
                    if (helperID == ITaskProc.EHelperID.FCTP_UNDEFINED_HELPER)
                        continue;
                    try
                    {
                        if (this.tpImpl.GetHelperInfo(helperID, ref hinfo) == RC.FCSUCCESS)
                        {
                            if (hinfo.externalAppsIDs == null)
                                continue;
                            foreach (ITaskProc.EAppID aid in hinfo.externalAppsIDs)
                                appIds.Add((AppId)aid);
                        }
                    } 
                    catch (Exception ex) { this.log?.Error(ex.ToString()); }
                }
                // The app list key is written only when at least one app was found.
                if (!appIds.IsNullOrEmpty())
                    ini.SetIntList(Tags.Ini.Result, Tags.Ini.AllPossibleApps, appIds.Cast<int>().ToList());

                result = ini.ToString();
            }
            else
                con.Error(string.Format("GetConversionsForFormat: \"{0}\"\n", rc.GetDescription()));

            this.tlapp.ForceRefreshUI();
            return rc;
        }


        /// <summary>
        /// Created on first access. The enable flag is passed as a lambda, so it is read whenever
        /// the customizer checks it, not fixed at creation.
        /// </summary>
        private Utils.Scripting.AppScriptCustomize Apsc =>
            this.apsc ?? (this.apsc = new Utils.Scripting.AppScriptCustomize(
                this.con, this.log, () => this.enableCustomScripts, TLCore.AppName, typeof(TPScriptRunData)));

        internal (bool Executed, RC rc) TryRunScript(string scriptName, object contextData = null)
        {
            // Makes sure the run-data factory exists before the first script runs.
            this.Init();
            return Apsc.TryRunScript(scriptName, contextData);
        }

        void Init()
        {
            // An already assigned factory is kept; only a missing one is set.
            if (Apsc.NewScriptRunDataFunc == null)
                Apsc.NewScriptRunDataFunc = (contextData) => new TPScriptRunData(contextData);
        }

        internal bool TryGenerateDll(string scriptName, bool release, Log installLog)
        {
            // The customizer's log is replaced by installLog and is not restored afterwards.
            this.Apsc.log = installLog;

            var txtParts = scriptName.Split('.');
            // The name must contain at least one dot, e.g. "Foo" is rejected while "Foo.cs"
            // passes.
            if (txtParts.Length < 2)
            {
                installLog.Error($"Invalid script name: \"{scriptName}\"");
                return false;
            }

            var exeDir = AppContext.BaseDirectory;
            // Three binaries from the application directory plus the assemblies that host
            // XmlDocument, Encoding and WebClient.
            var referencedAssemblies = new List<string>
            {
                LongPath.Combine(exeDir, "FCUtils.dll"),
                LongPath.Combine(exeDir, "TaskLauncher.exe"),
                LongPath.Combine(exeDir, "EngineNG.dll"),
                typeof(System.Xml.XmlDocument).Assembly.Location,
                typeof(System.Text.Encoding).Assembly.Location,
                typeof(System.Net.WebClient).Assembly.Location,
            };

            return this.Apsc.TryGenerateDll(scriptName, $"TPScriptRunData", release, referencedAssemblies.ToArray());
        }

        RC TryGenerateOAuth20Token(AuthenticationData adata, ref string errorDetails, out string accessToken)
        {
            // Non-OAuth settings need no token, so an empty token with success is returned.
            accessToken = "";
            if (adata.authentication != Authentication.OAuth20)
                return RC.FCSUCCESS;
            
            Process process = null;
            // Exchange file shared with the helper: written with the query, rewritten by the
            // helper with the result, and deleted in finally.
            string filepath = LongPath.Combine(this.tempFolderPath, "token.ini");
            RC rc = RC.TPERR_FATAL;
            try
            {
                var obuffer = new IniFile();
                obuffer.SetString(Tags.Ini.Query, Tags.Ini.Verb, Tags.Verb.GenerateOAuth20Token);
                // Only these two settings types are written under the MailBox key; any other type
                // sends the verb alone.
                if (adata is Tp_IncomingEMailSettings ims)
                    ims.Set(obuffer, Tags.Ini.MailBox, "");
                else if (adata is Tp_SMTPServerSettings smtps)
                    smtps.Set(obuffer, Tags.Ini.MailBox, "");
                obuffer.SaveToFile(filepath);
                // The helper receives the quoted file path, runs hidden, and this call blocks
                // until it exits.
                process = Process.Start(
                    new ProcessStartInfo(LongPath.Combine(AppContext.BaseDirectory, "NorraLix.exe"), $"\"{filepath}\"")
                    {
                        WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
                    });
                process.WaitForExit();
                // The helper's exit code is interpreted directly as an RC.
                rc = (RC)process.ExitCode;
                // A user cancel counts as success with an empty token; finally still deletes the
                // file.
                if (rc == RC.FCTSK_ERROR_USER_CANCEL)
                    return RC.FCSUCCESS;

                obuffer.Clear();
                // A file that cannot be reloaded overrides even a successful exit code.
                if (!obuffer.LoadFromFile(filepath))
                    rc = RC.FCTSK_ERROR_HANDLING_EXCEPTION;
                if (rc == RC.FCSUCCESS)
                {
                    accessToken = obuffer.GetString(Tags.Ini.Result, Tags.Ini.Token);
                    // A blank token is treated as a failure even when the helper reported success.
                    if (String.IsNullOrWhiteSpace(accessToken))
                        rc = RC.FCTSK_ERROR_HANDLING_EXCEPTION;
                }
                else
                {
                    // On failure, the helper's own error text is appended after a newline.
                    var sdet = obuffer.GetString(Tags.Ini.Result, Tags.Ini.ErrorDetails);
                    if (!sdet.IsNullOrEmpty())
                        errorDetails += $"\n{sdet}";
                }
            }
            catch (FileNotFoundException fex)
            {
                errorDetails += $"\nGenerateOAuth20Token failed: {fex.ToString()}";
                // FileNotFoundException maps to TPERR_UNAUTHORIZED; any other exception maps to
                // TPERR_LOCAL.
                rc = RC.TPERR_UNAUTHORIZED;
            }
            catch (Exception ex)
            {
                errorDetails += $"\nGenerateOAuth20Token failed: {ex.ToString()}";
                rc = RC.TPERR_LOCAL;
            }
            finally
            {
                // Runs on every exit, including the cancel return, so the token file never
                // outlives the call.
                process?.Dispose();
                filepath.DeleteFile();
            }

            return rc;
        }

        RC CheckMailBoxSettings(IniFile ini, ref string result, ref string errorDetails)
        {
            string warning = null;
            RC rc = RC.TPERR_FATAL;
            bool addLogException = false;
            int messageCount = 0;
            ITaskProc.IMAP_CheckConnection_DataExchange imapDX = null;

            try
            {
                var imailboxSettings = Tp_IncomingEMailSettings.FromIni(ini, Tags.Ini.IncomingEMail);
                // Any token failure is reported as TPERR_UNAUTHORIZED. The local rc is still
                // TPERR_FATAL at this point, so finally prints the error with that description.
                if (this.TryGenerateOAuth20Token(imailboxSettings, ref errorDetails, out var accessToken) != RC.FCSUCCESS)
                {
                    return RC.TPERR_UNAUTHORIZED;
                }

                // Only POP3 takes this branch; every other server type goes through the IMAP
                // check.
                if (imailboxSettings.serverType == Tp_IncomingEMailSettings.ServerType.POP3)
                {
                    var dx = new ITaskProc.POP3_CheckMailBoxSettings_DataExchange
                    {
                        authentication = imailboxSettings.authentication.ToImapAuth(),
                        sAccessToken = accessToken,
                        sUserName = imailboxSettings.userName,
                        sPassword = imailboxSettings.password,
                        sHostName = imailboxSettings.server,
                        nServerPort = imailboxSettings.port,
                        ssl = (ITaskProc.SslMode)imailboxSettings.ResolveAutoSsl(),
                    };
                    rc = this.tpImpl.CheckPOP3MailBoxSettings(ref dx);
                    // For POP3 the count is taken only on success, while the IMAP branch reads it
                    // unconditionally.
                    if (rc == RC.FCSUCCESS)
                        messageCount = dx.totalMessageCount;
                    else
                    {
                        // The newline separates new details from earlier text without leading a
                        // blank line.
                        if (!errorDetails.IsEmpty())
                            errorDetails += "\n";
                        errorDetails += dx.errorDetails;
                    }
                }
                else
                {
                    imapDX = new ITaskProc.IMAP_CheckConnection_DataExchange
                    {
                        authentication = imailboxSettings.authentication.ToImapAuth(),
                        sAccessToken = accessToken,
                        sUserName = imailboxSettings.userName,
                        sPassword = imailboxSettings.password,
                        sImapSrv = imailboxSettings.server,
                        nServerPort = imailboxSettings.port,
                        sImapStartFolder = imailboxSettings.startFolder,
                        ssl = (ITaskProc.SslMode)imailboxSettings.ResolveAutoSsl(),
                        ims = imailboxSettings,
                    };
                    rc = this.tpImpl.CheckIMAPConnection(ref imapDX);
                    messageCount = imapDX.messageCount;
                    if (!imapDX.connectionWarning.IsNullOrEmpty())
                        warning = imapDX.connectionWarning;
                    if (rc != RC.FCSUCCESS)
                    {
                        if (!errorDetails.IsEmpty())
                            errorDetails += "\n";
                        errorDetails += imapDX.errorDetails;
                    }
                }
            }
            catch (Exception ex)
            {
                // The method returns TPERR_LOCAL, but finally still tests the local rc, which
                // usually remains TPERR_FATAL. addLogException stops finally from appending the
                // helper log a second time.
                errorDetails += "\n" + ex.Message;
                this.log.TryAppendFromTPHelperLog(RC.TPERR_LOCAL);
                addLogException = true;
                return RC.TPERR_LOCAL;
            }
            finally
            {
                // Runs for all exits, including the early returns, so the reply and console output
                // are produced in one place.
                if (rc == RC.FCSUCCESS)
                {
                    this.con.Ok(String.Format("Ok; {0} message(s) found\n", messageCount));

                    // result
                    ini.Clear();
                    ini.SetInt(Tags.Ini.Result, Tags.Ini.Retcode, (int)rc);
                    ini.SetInt(Tags.Ini.Result, Tags.Ini.MsgCount, messageCount);
                    if (!warning.IsNullOrEmpty())
                        ini.SetString(Tags.Ini.Result, Tags.Ini.Warning, warning);
                    // The IMAP counters and folders are written only when the IMAP branch ran.
                    if (imapDX != null)
                    {
                        ini.SetInt(Tags.Ini.Result, "Imap.totalMessageCount", imapDX.totalMessageCount);
                        ini.SetInt(Tags.Ini.Result, "Imap.recentMessageCount", imapDX.recentMessageCount);
                        ini.SetInt(Tags.Ini.Result, "Imap.firstUnseenMessageNumber", imapDX.firstUnseenMessageNumber);
                        ini.SetInt(Tags.Ini.Result, "Imap.notSeenMessageCount", imapDX.notSeenMessageCount);

                        // The folder count is written first, then one F_i key per folder holding
                        // its name and, through the extra index argument, its total message count.
                        ini.SetInt(Tags.Ini.Result, Tags.Ini.Folders, imapDX.foldersList.Count);
                        int findex = 0;
                        foreach (var folder in imapDX.foldersList)
                        {
                            var key = String.Format("F_{0}", findex++);
                            ini.SetString(Tags.Ini.Result, key, folder.sName);
                            ini.SetInt(Tags.Ini.Result, key, folder.nTotalMessages, 1);
                        }
                    }
                    // The reply string is set only on success; on failure the caller's result is
                    // left unchanged.
                    result = ini.ToString();
                }
                else
                {
                    // The verbose helper log is appended only when the exception path has not
                    // already done so.
                    if (!addLogException)
                        this.log.TryAppendFromTPHelperLog_IfVerbose(rc, tpLogMustExists:true);
                    con.Error($"Error: {rc.GetDescription()}\n");
                }
                this.tlapp.ForceRefreshUI();
            }
            return rc;
        }
    }
}

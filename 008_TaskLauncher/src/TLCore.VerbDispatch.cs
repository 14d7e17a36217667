using System;
using System.Collections.Generic;
using System.IO;

using CaldaZa;
using TaskProcessor.Communicator;
using Utils;

namespace TaskLauncher
{
    /// <summary>
    /// The core of TaskLauncher: one engine (CTaskProc of EngineNG) per process, the request's verb run through it.
    /// </summary>
    internal partial class TLCore
    {
        internal const string AppName = "TaskLauncher";

        static TLCore instance;
        internal static TLCore Instance => instance ?? (instance = new TLCore());

        internal ConsoleBase con = new SystemConsole();
        internal TPLog log;
        internal CTaskProc tpImpl;
        internal ConvertWrapper Cfw;
        internal FileInfoWrapper Fiwr;
        internal FilesInfo fileInfo = new FilesInfo();
        internal AppsInfo appInfo = new AppsInfo();
        internal string tempFolderPath;
        internal string currentJob;
        internal bool enableCustomScripts;
        internal tlapp tlapp;
        /// <summary> Started by hand (no client owner id in the request): the helper log is echoed to the console. </summary>
        internal bool IsStandalone = true;
        Utils.Scripting.AppScriptCustomize apsc;

        TLCore()
        {
            this.log = new TPLog(this) { con = this.con };
        }

        /// <summary>
        /// Makes the temp folder and the logs (the job's log beside the request: &lt;request&gt;.log.xml) and starts the
        /// engine with the request's [General] settings.
        /// </summary>
        internal RC Setup(IniFile ini, string iniPath, ref string errorDetails)
        {
            this.IsStandalone = ini.GetString(Tags.Ini.Query, Tags.Ini.OwnerId).IsNullOrEmpty();
            this.tempFolderPath = FSExtensions.GetUniqueFolder(Path.GetTempPath(), "TL_", true);
            if (this.tempFolderPath.IsNullOrEmpty())
            {
                errorDetails = $"Cannot create a folder in \"{Path.GetTempPath()}\"";
                return RC.TPERR_LOCAL;
            }

            this.log.TPPath = iniPath + ".log.xml";
            this.log.HelperLogPath = LongPath.Combine(this.tempFolderPath, "TPHelper.log.xml");
            if (!this.log.Setup(out string logError, out _))
                this.con.Warning($"Log: {logError}\n");

            var gs = new ITaskProc.CGlobalSettings
            {
                m_sLogFilePath = this.log.HelperLogPath,
                m_sTempFolderPath = this.tempFolderPath,
                m_bUseABC = ini.GetBool(TaskInvoker.IniSection_General, "UseABC", false),
                m_bUseTesseract = ini.GetBool(TaskInvoker.IniSection_General, "UseOCR", false),
                log = this.log,
            };
            var timeout = ini.GetFloat(TaskInvoker.IniSection_General, "Timeout", 0, 1);
            if (timeout > 0)
                gs.nTimeoutInMilliseconds = (int)(timeout * 60 * 1000);
            this.fileInfo.SetExtAliases(ini.GetStringList(Converter.IniSection_FileInfo, "FileExtAliases", null));
            this.tpImpl = EngineNG.Init(new CTaskProc(), gs);
            // [Additional]: the engine's loading settings of the dialogs ("PDF: draw annotations"...), as the type of the engine's own
            foreach (var key in ini.EnumNames(Converter.IniSection_Additional) ?? new List<string>())
            {
                var def = this.tpImpl.LoadingSettings.GetValue(key);
                if (def is bool)
                    this.tpImpl.LoadingSettings.SetValue(key, ini.GetBool(Converter.IniSection_Additional, key));
                else if (def is Enum || def is int)
                    this.tpImpl.LoadingSettings.SetValue(key, def is Enum ? Enum.ToObject(def.GetType(), ini.GetInt(Converter.IniSection_Additional, key)) : ini.GetInt(Converter.IniSection_Additional, key));
            }
            // the CAD helpers beside TaskLauncher, which the engine's eDrawings and Inventor View helpers start
            this.tpImpl.LoadingSettings.SetValue("CAD.eDrawingsHelperPath", LongPath.Combine(AppContext.BaseDirectory, "eDrawingsX64Helper.exe"));
            this.tpImpl.LoadingSettings.SetValue("CAD.IVHelperPath", LongPath.Combine(AppContext.BaseDirectory, "CIVProcessor.exe"));
            this.Cfw = new ConvertWrapper(this);
            this.Fiwr = new FileInfoWrapper(this);
            return RC.Success;
        }

        internal void Cleanup()
        {
            this.tpImpl?.Release();
            this.log.TryAppendFromTPHelperLog_IfVerbose(RC.Success, false);
            this.log.Cleanup();
            this.tempFolderPath.DeleteFolder();
        }

        /// <summary>
        /// Runs the request's [Query] Verb. On success a handler may leave its answer in ini (result = ini text);
        /// otherwise the caller writes [Result] Retcode and ErrorDetails into the request.
        /// </summary>
        internal RC RunVerb(IniFile ini, ref string result, ref string errorDetails)
        {
            this.currentJob = ini.GetString(Tags.Ini.Query, Tags.Ini.Verb, "");
            this.con.Print($"{AppName}: {this.currentJob}\n", 0xFFFFFFFF, 0xFF000000);

            var filepath = ini.GetString(Tags.Ini.Query, Tags.Ini.Filepath);
            if (FileVerbs.Contains(this.currentJob) && !filepath.IsNullOrEmpty() && !filepath.FileExists())
            {
                errorDetails = $"File not found: \"{filepath}\"";
                this.con.Error(errorDetails + "\n");
                return RC.InputFileNotFound;
            }

            switch (this.currentJob)
            {
                case Tags.Verb.Convert:
                    {
                        var files = new List<Tp_ConvertedFile>();
                        RC rc = this.ConvertFile(ini, files, ref errorDetails, out var extractedFiles);
                        if (rc == RC.Success)
                            SetResultFiles(ini, files.ConvertAll(f => f.filepath));
                        return rc;
                    }
                case Tags.Verb.GetConversionsForFormat: return this.GetConversionsForFormat(ini, ref result, ref errorDetails);
                case Tags.Verb.CheckMailBoxSettings: return this.CheckMailBoxSettings(ini, ref result, ref errorDetails);
                case Tags.Verb.GenerateOAuth20Token: return this.GenerateOAuth20Token(ini, ref errorDetails);
                case Tags.Verb.PrintFile: return new PrintWrapper().PrintFile(ini, ref errorDetails);
                case Tags.Verb.PrintFileList: return new PrintListWrapper().PrintFileList(ini, ref result, ref errorDetails);
                case Tags.Verb.PrintFileListAsCollage: return new PrintListWrapper().PrintFileListAsCollage(ini, ref result, ref errorDetails);
                case Tags.Verb.GetResolvedPrintSettings: return new PrintWrapper().GetResolvedPrintSettings(ini, ref errorDetails);
                case Tags.Verb.GetPrintFormats: return new PrintWrapper().GetPrintFormats(ini);
                case Tags.Verb.SignFile: return new SignFileWrapper().SignFile(ini, ref result, ref errorDetails);
                case Tags.Verb.CsScript: return this.RunCsScript(ini, ref errorDetails);
                case Tags.Verb.GetFileType: return this.Fiwr.GetFileType(ini, ref errorDetails);
                case Tags.Verb.GetPagesCount: return this.Fiwr.GetPagesCount(ini, ref errorDetails);
                case Tags.Verb.GetPageSizes: return this.Fiwr.GetPageSizes(ini, ref errorDetails);
                case Tags.Verb.GetColorInfoPageList: return this.Fiwr.GetColorInfoPageList(ini, ref errorDetails);
                case Tags.Verb.GetNotEmptyPages: return this.Fiwr.GetNotEmptyPages(ini, ref errorDetails);
                case Tags.Verb.GetPagesWithBarcodes: return this.Fiwr.GetPagesWithBarcodes(ini, ref errorDetails);
                case Tags.Verb.GetFileMetadata: return this.Fiwr.GetFileMetadata(ini, ref errorDetails);
                case Tags.Verb.ExtractFiles: return new ExtractContentWrapper(this, ini).ExtractFiles(ref errorDetails);
                case Tags.Verb.CheckFtpSettings:
                case Tags.Verb.GetFtpFiles: return new TransferWrapper(this).GetFtpFiles(ini, ref errorDetails);
                case Tags.Verb.UploadFilesToFtp: return new TransferWrapper(this).UploadFilesToFtp(ini, ref errorDetails);
                case Tags.Verb.UploadFilesToHttp: return new TransferWrapper(this).UploadFilesToHttp(ini, ref errorDetails);
                case Tags.Verb.GetEMailMessages: return new TransferWrapper(this).GetEMailMessages(ini, ref errorDetails);
                case Tags.Verb.DoEMailMessagesAction: return new TransferWrapper(this).DoEMailMessagesAction(ini, ref errorDetails);
                case Tags.Verb.SendEMail: return new TransferWrapper(this).SendEMail(ini, ref errorDetails);
                case Tags.Verb.AppendPDFToPDFViaAcrobat: return this.Cfw.AppendPDFToPDFViaAcrobat(ini, ref errorDetails);
                case Tags.Verb.Convert2CMYK: return this.Cfw.Convert2CMYK(ini, ref errorDetails);
            }
            errorDetails = $"Unknown verb: \"{this.currentJob}\"";
            this.con.Error(errorDetails + "\n");
            return RC.ProgramArgumentError;
        }

        /// <summary> Verbs whose [Query] Filepath is an input file that must exist. </summary>
        static readonly HashSet<string> FileVerbs = new HashSet<string>
        {
            Tags.Verb.Convert, Tags.Verb.PrintFile, Tags.Verb.SignFile, Tags.Verb.GetFileType, Tags.Verb.GetPagesCount,
            Tags.Verb.GetPageSizes, Tags.Verb.GetColorInfoPageList, Tags.Verb.GetNotEmptyPages, Tags.Verb.GetPagesWithBarcodes,
            Tags.Verb.GetFileMetadata, Tags.Verb.ExtractFiles, Tags.Verb.AppendPDFToPDFViaAcrobat, Tags.Verb.Convert2CMYK,
            Tags.Verb.GetResolvedPrintSettings,
        };

        /// <summary> [Result] F_0… of the files made. </summary>
        internal static void SetResultFiles(IniFile ini, IEnumerable<string> files)
        {
            int i = 0;
            foreach (var f in files)
                ini.SetString(Tags.Ini.Result, $"F_{i++}", f);
        }

        /// <summary> Type of a file by its content; isFileTypeCorrect: its extension names that type. </summary>
        internal RC GetFileType(string filepath, out FileType fileType, out bool isFileTypeCorrect)
        {
            fileType = FileType.Unknown;
            isFileTypeCorrect = false;
            RC rc = this.fileInfo.GetFileType(filepath, ref fileType);
            if (rc == RC.Success)
            {
                var byExt = FileType.Unknown;
                isFileTypeCorrect = this.fileInfo.GetFileType(filepath, ref byExt, false) == RC.Success && byExt == fileType;
            }
            return rc;
        }

        /// <summary> The file under the extension of its [FileInfo] FileExtAliases alias, for the helpers that go by the extension (a copy in the temp folder); else the file itself. </summary>
        internal string AliasedFile(string filepath)
        {
            var ext = this.fileInfo.GetExtension(filepath);
            if (ext == LongPath.GetExtension(filepath))
                return filepath;
            var copy = LongPath.Combine(FSExtensions.GetUniqueFolder(this.tempFolderPath, "alias_"), LongPath.GetFileNameWithoutExtension(filepath) + ext);
            File.Copy(filepath, copy);
            return copy;
        }

        /// <summary>
        /// Makes the image of an image watermark ready to be put on a page: embedded image data are written into
        /// the temp folder, and macros in the image path are expanded.
        /// </summary>
        internal bool PrepareImageWatermark(ITaskProc.CImageFileOnPageWatermarkBase w, MacrosWrapper mw)
        {
            if (w.embedImage && !w.embeddedImageData.IsNullOrEmpty())
            {
                var path = LongPath.Combine(this.tempFolderPath, $"wm_{Guid.NewGuid():N}.img");
                LongFile.WriteAllBytes(path, w.embeddedImageData);
                w.sImageFilePath = path;
                return true;
            }
            if (mw != null && !w.sImageFilePath.IsNullOrEmpty() && w.sImageFilePath.Contains("{"))
                w.sImageFilePath = mw.Expand(w.sImageFilePath, w.sImageFilePath, true);
            return w.sImageFilePath.FileExists();
        }

        /// <summary> The access token of the mailbox (empty unless it uses OAuth 2.0), for the transfer jobs. </summary>
        internal RC GetOAuth20Token(AuthenticationData adata, ref string errorDetails, out string accessToken)
        {
            return this.TryGenerateOAuth20Token(adata, ref errorDetails, out accessToken);
        }

        /// <summary> GenerateOAuth20Token as a verb: [MailBox] (or [IncomingEMail]) in, [Result] Token out. </summary>
        RC GenerateOAuth20Token(IniFile ini, ref string errorDetails)
        {
            AuthenticationData adata = ini.SectionExists(Tags.Ini.IncomingEMail)
                ? (AuthenticationData)Tp_IncomingEMailSettings.FromIni(ini, Tags.Ini.IncomingEMail)
                : Tp_SMTPServerSettings.FromIni(ini, Tags.Ini.MailBox);
            RC rc = this.TryGenerateOAuth20Token(adata, ref errorDetails, out var token);
            if (rc == RC.Success)
                ini.SetString(Tags.Ini.Result, Tags.Ini.Token, token);
            return rc;
        }
    }
}

/*
 * Connects an upload action with three variants (FTP, HTTP and e-mail) to a host. PluginConnector
 * names Upload_Action as the class the host loads. Upload_Action describes each variant, parses
 * and normalizes settings in GetSettings, opens the variant's dialog in EditSettings and carries
 * out the job in Run. Data holds the settings and reads or writes only the active variant's
 * settings object, exchanging them with an ini string whose Settings section holds the variant
 * fields and the recipient-from-name flag and whose Dialog section holds the window size. Run
 * creates a TP_Upload task invoker, loads its communicator settings from the same job string,
 * performs the upload or send, and cleans up in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using TaskProcessor.Communicator;
using Utils;
using Utils.Localization;

namespace HotFolders.Action
{
    /// <summary>
    /// Имя файла "PluginConnector" задано в Settings проекта
    /// </summary>
    public class PluginConnector // !!!! имя класса и конструктор по умолчанию обязательны (созд. экземпляра интерфейса IPluginConnector)
    {
        /// <summary>
        /// Returns only the simple type name, without a namespace.
        /// </summary>
        public string GetClassName() => typeof(Upload_Action).Name; // имя класса "внутреннего" коннектора, который "втыкается" в ядро (Core)
    }



    /// <summary>
    /// The variant constants are the keys in variations, in GetVariantDescription and in the
    /// variant branches of Data, EditSettings and Run, so adding a variant touches each of these
    /// places.
    /// </summary>
    public class Upload_Action : PluginAction_Base
    {
        internal const string varFtp = "Ftp";
        internal const string varHttp = "Http";
        internal const string varEMail = "EMail";
        
        //—————————————————————————————————————————————————————
        // Свойства
        //—————————————————————————————————————————————————————
        #region [Свойства PluginAction в которых можно указать имя и описание действия]
        /// <summary>Краткое имя действия</summary>
        public override string Name => "upload";

        /// <summary>Краткое описание, появляющееся в формируемой подказке по клавише F1. Если "возвращает" null, то ни чего не покажет</summary>
        public override string Description => "";

        /// <summary>Для объединения в группы "дополнительных" действий, вызываемых по правой клавише мыши, "Настроить плагины". Если "возвращает" null, то будет помещен в подгруппу "Действия...". См. "Правила пользования" в оглавлении</summary>
        public override string MenuGroup => "MG_6";

        /// <summary>"Представление" главной группы вызываемой по правой клавише мыши для конфигурирования действий плагина</summary>
        public override string MenuSubgroupName => T._("Send");

        /// <summary>Изображение, которое будет отображаться при вызове метода GetImage с параметром Main</summary>
        public override object Image => null;// All action will have unified image
        #endregion



        /// <summary>
        /// Plugin resource dictionary; GetVariantDescription takes the variant images from it by
        /// key.
        /// </summary>
        ResourceDictionary resources = new ResourceDictionary();

        public Upload_Action()
        {
            // Registers the three variants by their constant names.
            variations = new List<string>() { varFtp, varHttp, varEMail };

            resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("pack://application:,,,/Upload;component/res/resourcedictionary.xaml", UriKind.Absolute) });
        }

        /// <summary>
        /// An unknown variant gets an empty name, "?" as its description and no image.
        /// </summary>
        public override void GetVariantDescription(string variant, out string name, out string description, out object image)
        {
            switch (variant)
            {
                case varFtp:
                    name = "uploadToFtp";
                    description = T._("Upload to FTP");
                    // Each image is looked up by key, and a missing key gives a null image.
                    image = resources.Contains("Ftp_img") ? resources["Ftp_img"] : null;
                    break;
                case varHttp:
                    name = "uploadToHttp";
                    description = T._("Upload to HTTP");
                    image = resources.Contains("Http_img") ? resources["Http_img"] : null;
                    break;
                case varEMail:
                    name = "sendToEMail";
                    description = T._("Send to Email", "Context: Action name");
                    image = resources.Contains("EMail_img") ? resources["EMail_img"] : null;
                    break;
                default:
                    description = "?";
                    name = "";
                    image = null;
                    break;
            }
        }
        public class Data : PluginAction_SettingsHelper
        {
            /// <summary>
            /// Starts as true, and FromIni also uses true when the key is absent, so only an
            /// explicit false stops the recipient from being taken from the file name.
            /// </summary>
            internal bool settingsFromName = true;
            public const string en_SettingsFromName = "SettingsFromName";//Extract recipient from the filename

            /// <summary>
            /// Fixed at construction; it decides which of the three settings objects is read,
            /// written and described, and the other two keep their defaults.
            /// </summary>
            internal readonly string variant;

            internal Tp_FtpSettings ftp = new Tp_FtpSettings();

            internal Ex_UploadToHttpSettings http = new Ex_UploadToHttpSettings();

            internal Tp_TorlaRiaSMTPSettings email = new Tp_TorlaRiaSMTPSettings();

            internal Data(ActionSettings settings, string variant)
            {
                this.variant = variant;

                FromActionSettings(settings);
            }

            /// <summary>
            /// Prefers the concrete target (host, URL or recipient) and otherwise falls back to the
            /// protocol name. An FTP entry with no host reads FTP when its SSL mode is None, FTPS
            /// for any other SSL mode, and SFTP when the protocol type is not FTP.
            /// </summary>
            public override string Description()
            {
                switch (variant)
                {
                    case varFtp:
                        if (!ftp.hostName.IsNullOrEmpty())
                            return string.Format(T._("Upload to \"{0}\""), ftp.hostName);
                        else if (ftp.type == Tp_FtpSettings.ProtocolType.FTP)
                            return ftp.sslMode == SslMode.None ? T._("Upload to FTP") : T._("Upload to FTPS");
                        else
                            return T._("Upload to SFTP");
                    case varHttp:
                        if (!http.url.IsNullOrEmpty())
                            return string.Format(T._("Upload to \"{0}\""), http.url);
                        else
                            return T._("Upload to HTTP");
                    case varEMail:
                        if (!email.toAddress.IsNullOrEmpty())
                            return string.Format(T._("Send to \"{0}\"", "Context: Action name"), email.toAddress);
                        else
                            return T._("Send to Email", "Context: Action name");
                    default:
                        return "?";
                }
            }

            // Проверить, может ли действие быть последним в цепочке.
            // признак  "можно сделать последним" возвращается методом Description в виде jobSettings.isActionLastInChainCorrective
            public override bool CanBeLastActionInChain() => true;
            
            /// <summary>
            /// When FromString returns null, an empty ini is used, so every field takes its Get
            /// default.
            /// </summary>
            public override void FromActionSettings(ActionSettings settings)
            {
                var ini = IniFile.FromString(settings.settings) ?? new IniFile();
                FromIni(ini);
            }

            internal void FromIni(IniFile ini)
            {
                // Any variant other than FTP and HTTP is treated as e-mail.
                if (variant == varFtp)
                    ftp.Get(ini, "Settings");
                else if (variant == varHttp)
                    http.Get(ini, "Settings");
                else
                    email.Get(ini, "Settings");
                settingsFromName = ini.GetBool("Settings", en_SettingsFromName, true);
                // Width and height are items 0 and 1 of the same Dialog/Size key; -1 means no
                // saved size, and the HTTP dialog skips the size in that case.
                dialogWidth = (double)ini.GetFloat("Dialog", "Size", -1, 0);
                dialogHeight = (double)ini.GetFloat("Dialog", "Size", -1, 1);
            }

            public override void ToActionSettings(ActionSettings val)
            {
                // Starts from a new ini, so only keys that ToIni writes end up in the stored
                // string.
                var ini = new IniFile();
                ToIni(ini);
                val.settings = ini.ToString();
            }
            /// <summary>
            /// Writes the same keys that FromIni reads; the HTTP dialog calls it directly to fill
            /// currentSettings.
            /// </summary>
            internal void ToIni(IniFile ini)
            {
                if (variant == varFtp)
                    ftp.Set(ini, "Settings");
                else if (variant == varHttp)
                    http.Set(ini, "Settings");
                else
                    email.Set(ini, "Settings");
                ini.SetBool("Settings", en_SettingsFromName, settingsFromName);
                ini.SetFloat("Dialog", "Size", (decimal)dialogWidth, 0);
                ini.SetFloat("Dialog", "Size", (decimal)dialogHeight, 1);
            }
        }

        public override void GetSettings(ActionSettings settings, out List<string> descriptions)
        {
            // Здесь выполняются такие действия:
            // 1. Создается экземпляр класса Data, в который парсится значение в settings
            // 2. В descriptions передаются имя и описание действия
            // 3. Присваивается canBeLastActionInChain
            // 4. Возвращаем в settings распаршенные и приведенные к нормальному виду значения

            var ss = new Data(settings, settings.variant);

            descriptions = new List<string>{ ss.FullDescription(), ss.Description(), ss.MediumDescription() }; // NOTIFY: 27: до 22.02.11 только первый индекс тлько с еще добавленной строкой диапазонов входных/номеров страниц, 22.02.11 добавлен 2й индекс, как переименование первого, 27.09.11 добавлен 3й для длинного описания. Длинное описание не содержит информации о диапазонах входных/номеров страниц!
            // Writing the parsed data back normalizes the stored string: missing keys gain their
            // defaults, and keys the settings objects do not write are dropped.
            settings.canBeLastActionInChain = ss.CanBeLastActionInChain();
            ss.ToActionSettings(settings);
        }


        public override bool EditSettings(EditSettingsData esdata)
        {
            // Data is parsed from the stored settings; the dialog edits it in place, and it is
            // serialized back only after OK.
            var ss = new Data(esdata.settings, esdata.variant);

            PluginAction_SettingsDialogBase dialog;
                // An unknown variant opens no dialog and reports no change.
                switch (esdata.variant)
                {
                    case varFtp:
                        dialog = new Edit_Ftp_SettingsDialog(this, ss, esdata);
                        break;
                    case varHttp:
                        dialog = new Edit_Http_SettingsDialog(this, ss, esdata);
                        break;
                    case varEMail:
                        dialog = new Edit_EMail_SettingsDialog(this, ss, esdata);
                        break;
                    default:
                        return false;
                }
                // The owner is set only when the supplied object is a Window; otherwise the as
                // cast gives null.
                dialog.Owner = esdata.windowOwner as Window;
                // In debug mode the dialog is handed back without being shown, and the call
                // returns true without touching the settings.
                if (esdata.getDialogWindowForDebug)
                {
                    esdata.dlgWindow = dialog;
                    return true;
                }
                // Closing the dialog without OK returns false and leaves the settings unchanged.
                if (!dialog.ShowDialog().GetValueOrDefault()) return false;

                esdata.descriptionString = ss.Description();

                esdata.settings.variant = esdata.variant;

                // The result is whether the serialized string changed; for example, reopening the
                // dialog and pressing OK without edits gives the same string and returns false.
                var prevSettngs = esdata.settings.settings;
                ss.ToActionSettings(esdata.settings);
                // если поменялись настройки смущающие предыдущие действия - выходим
                return prevSettngs != esdata.settings.settings;
        }

        //——————————————————————
        // Запуск действия
        //——————————————————————
        #region [Run action]

        public override RC Run(RunData rdata)
        {
            // rc is returned only on normal completion. A failed Setup returns TaskInitFailed
            // early, and the finally block calls Cleanup on every exit once tp exists, including
            // after an exception.
            RC rc = RC.Default;
            TP_Upload tp = null;
            try
            {
                tp = new TP_Upload(rdata);
                // A Setup failure is logged with its message, or with a generic text when the
                // message is empty.
                if (!tp.Setup(rdata.tempFolder, Name, rdata.log, out var msg))
                {
                    rdata.log.Error(msg.IsNullOrEmpty() ? "TaskProc init failed" : msg);
                    return RC.TaskInitFailed;
                }

                var ini = new IniFile();
                // Communicator settings are loaded from the job string only when it parses;
                // otherwise they keep their defaults.
                if (ini.LoadFromString(rdata.jobSettings.settings))
                {
                    tp.LoadSettings(ini, true);
                }

                if (rdata.debugDumpScript)
                {
                    tp.DbgDumpScript();
                    tp.refreshExecutorSettings = true;
                }

                // The job settings are parsed again, this time into Data for the upload itself.
                var uts = new Data(rdata.jobSettings, rdata.variant);
                rc = tp.Upload(rdata, uts, this);
                // Only a successful run gets a short summary naming the file and the target.
                // Upload changes uts in place, so for e-mail the summary shows the recipient after
                // any override from the file name, and for HTTP it shows the expanded URL.
                if (rc == RC.OK)
                {
                    var fileName = LongPath.GetFileName(rdata.filepath);
                    if (rdata.variant == varFtp)
                        rdata.briefDescriptionOfTheWorkDone = "\"" + fileName + "\" uploaded to \"" + uts.ftp.hostName + "\"";
                    else if (rdata.variant == varHttp)
                        rdata.briefDescriptionOfTheWorkDone = "\"" + fileName + "\" uploaded to \"" + uts.http.url + "\"";
                    else
                        rdata.briefDescriptionOfTheWorkDone = "\"" + fileName + "\" sent to \"" + uts.email.toAddress + "\"";
                }
            }
            finally
            {
                tp?.Cleanup();
            }
            return rc;
        }


        /// <summary>
        /// Эта программа выполняется в отдельном потоке. Выполняется при запуске действия плагина (функция InternalRun)
        /// </summary>
        public class TP_Upload : TaskProcessor.Communicator.TaskInvoker
        {
            /// <summary>
            /// Run data of the current job; IsCancelling, Upload and LoadSettings read it.
            /// </summary>
            readonly RunData rdata;

            /// <summary>
            /// Set by TryGetMetadataInfo only when reading succeeds; it stays null otherwise, and
            /// MetaValue then returns empty strings.
            /// </summary>
            internal Dictionary<string, string> metaData = null;
            /// <summary>
            /// Makes TryGetMetadataInfo examine the file at most once per instance, even if the
            /// first attempt failed.
            /// </summary>
            bool fileReaden = false;


            internal TP_Upload(RunData rdata)
            {
                this.rdata = rdata;
                TP_Ctor(this, rdata.ss, "TP_Upload");
            }

            /// <summary>
            /// Reports cancel when the host is terminating or when this document is being canceled;
            /// a missing callback counts as false.
            /// </summary>
            protected override bool IsCancelling()
            {
                if (rdata.IsTerminating?.Invoke() ?? false) return true;
                return rdata.IsDocumentCancelling?.Invoke(rdata.docUid) ?? false;
            }

            protected override void OnWaitForTL()
            {
                // Pumps pending window messages while waiting.
                Win32.AppProcessMessages();
            }

            protected override void OnAbnormalExit(RC rc, string reason)
            {
                log.Error("TaskLauncher was closed due to unrecoverable error\n" + reason);
            }

            /// <summary>Выполняется в отдельном потоке</summary>
            internal RC Upload(RunData rdata, Data data, Upload_Action action /*needed for access to GetArgsFromFilepath for settings from filename*/)
            {
                // FTP sends a single file, and the subfolder, if any, gets forward slashes; for
                // example, a\b becomes a/b.
                if (rdata.variant == varFtp)
                {
                    var files = new List<FtpFileSource> { new FtpFileSource { filepath = rdata.filepath, subfolder = rdata.subfolder?.Replace('\\', '/') } };
                    return UploadFilesToFtp(data.ftp, ref files);
                }

                if (rdata.variant == varHttp)
                {
                    return UploadToHttp(rdata, data);
                }

                // Metadata is read only when subject or body asks for author or creator ({*Author}, as the menu inserts it), so files
                // are not opened for nothing.
                if (data.email.subject.Contains("author}", StringComparison.InvariantCultureIgnoreCase) || data.email.subject.Contains("creator}", StringComparison.InvariantCultureIgnoreCase) ||
                    data.email.body.Contains("author}", StringComparison.InvariantCultureIgnoreCase) || data.email.body.Contains("creator}", StringComparison.InvariantCultureIgnoreCase))
                {
                    TryGetMetadataInfo(rdata.filepath);
                }

                // A missing metadata table or key gives an empty string, so the author and creator
                // values are empty.
                string MetaValue(string key) => metaData != null && metaData.ContainsKey(key) ? metaData[key] : "";

                // The extra handler resolves hfname, docname, docpath and toaddress, ignoring
                // case, and returns null for any other name.
                var mw = new MacrosWrapper
                {
                    srcFilepath = rdata.srcDocPath,
                    author = MetaValue("PDF.Author"),
                    creator = MetaValue("PDF.Creator"),
                    AdditionalMacroshandler = (macro, param) =>
                    {
                        switch (macro.ToLowerInvariant())
                        {
                            case "hfname":
                                return rdata.jobSettings.rule.Name;
                            case "docname":
                                return LongPath.GetFileName(rdata.srcDocPath);
                            case "docpath":
                                return rdata.srcDocPath;
                            // toaddress reads the address when the subject and body are expanded,
                            // which is before the file name override below, so it gives the
                            // configured recipient.
                            case "toaddress":
                                return data.email.toAddress;
                        }
                        return null;
                    }
                };

                data.email.subject = mw.Expand(data.email.subject);
                data.email.body = mw.Expand(data.email.body);
                List<string> attachments = null;
                // attachments stays null when attaching is off; otherwise the processed file comes
                // first, followed by any files created by earlier actions.
                if (data.email.attachDocumentToEMail)
                {
                    attachments = new List<string> { rdata.filepath };
                    if (!rdata.prevActionNewFiles.IsNullOrEmpty())
                        attachments.AddRange(rdata.prevActionNewFiles);    // также добавляем файлы созданные на предидущих действиях
                }

                // Only a recipient parameter is taken from the file name; it replaces the
                // configured address and is logged as a warning.
                if (data.settingsFromName)
                {
                    if (action.GetArgsFromFilepath(rdata.filepath, out var args))
                    {
                        string warnParams = "";
                        if (args.TryGetValue("recipient", out var recipient))
                        {
                            data.email.toAddress = recipient;
                            warnParams += $"recipient='{recipient}' ";
                        }
                        if (!warnParams.IsNullOrEmpty()) rdata.log.Warning("Found the following parameters from the filename: " + warnParams);
                    }
                }

                var rc = SendEMail(data.email, ref attachments);
                return rc;
            }

            /// <summary>
            /// Expands macros in the URL only when it contains a brace, then attaches the processed
            /// file under fileNameKeyword with a MIME type chosen by its extension. The expanded
            /// URL is written back into Data, which Run later uses for its summary.
            /// </summary>
            private RC UploadToHttp(RunData rdata, Data d)
            {
                if (d.http.url.Contains("{"))
                {
                    var mw = new MacrosWrapper
                    {
                        srcFilepath = rdata.srcDocPath
                    };
                    d.http.url = mw.Expand(d.http.url);
                }
                d.http.AddFile(d.http.fileNameKeyword, Win32.GetMimeTypeByFileExtension(LongPath.GetExtension(rdata.filepath)), rdata.filepath);

                var rc = UploadFilesToHttp(d.http, out var serverReturn);
                if (rc != RC.OK)
                {
                    // The server reply is logged only when the upload fails.
                    rdata.log.Error("HTTP upload failed. Server return: " + serverReturn.FromUtf8ToUnicodeString());
                }
                return rc;
            }

            RC TryGetMetadataInfo(string filepath)
            {
                if (fileReaden) return RC.OK;
                fileReaden = true;
                FileType type = default;
                var ok = FilesInfo.TryGetFileType(filepath, out type);
                // A file whose type is unknown or cannot carry metadata returns OK without
                // metadata, so the message still goes out with empty author and creator values.
                if (!ok || !FilesInfo.CanHasMetadata(type)) return RC.OK;
                List<string> names = null;
                Dictionary<string, string> info = null;
                // Asks for the PDF metadata group; a failure is logged, and Upload ignores the
                // return code and sends anyway.
                var rc = GetFileMetadata(filepath, ref names, "PDF", ref info);
                if (rc == RC.OK)
                    metaData = info;
                else
                    rdata.log.Error("Get metadata error: \"" + rc.GetDescription() + "\"\n");
                return rc;
            }
            //——————————————————————
            // Настройки TP
            //——————————————————————
            #region [Настройки TP]
            internal void LoadSettings(IniFile ini, bool readenOk)
            {
                // Communicator settings come from the General section; core settings from the
                // run's ss are added afterwards.
                LoadCommunicatorSetting(ini, "General", readenOk);
                AddFMCoreSettings(this, rdata.ss);
            }

            internal void SaveSettings(IniFile ini)
            {
                // Writes to General, the section that LoadSettings reads.
                SaveCommunicatorSetting(ini, "General");
            }
            #endregion
        }

        #endregion

        /// <summary>
        /// Old settings are never converted: false is returned for every variant and version.
        /// </summary>
        public override bool ConvertOldSettings(string variant, byte[] oldSettings, int major, int minor, ActionSettings curSettings)
        {
            return false;
        }
    }
}

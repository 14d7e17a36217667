/*
 * Copies an incoming document into a configured output folder and, depending on settings, also or
 * instead copies the files extracted from it. Settings live as an INI string inside
 * ActionSettings. GetSettings, EditSettings and Run each build a fresh Data from that string, and
 * Data writes it back through ToActionSettings. Run resolves macros in the output folder and may
 * append the job's subfolder before creating the folder. It then either copies the file directly
 * or extracts embedded files through a TP_Extractor, which a local function creates on demand and
 * the finally block releases.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using TaskProcessor.Communicator;
using Utils;
using Localization = Utils.Localization;

namespace HotFolders.Action
{
    public class CopyTo_Action : PluginAction_Base
    {
        /// <summary>
        /// Name is a fixed identifier that InitCommunicator also passes to the extractor's Setup;
        /// Description and MenuSubgroupName are looked up through Localization on every read.
        /// </summary>
        public override string Name { get; } = "copyto";
        public override string Description { get => Localization.T._("Copy document"); }
        public override string MenuGroup { get; } = "MG_6";
        public override string MenuSubgroupName { get => Localization.T._("Send"); }

        /// <summary>
        /// Image and SubgroupImage return null when the merged dictionary has no entry under the
        /// key, so callers must accept a missing image; the settings dialog uses Image as its
        /// window icon.
        /// </summary>
        public override object Image { get => resources.Contains("Image_img") ? resources["Image_img"] : null; }

        public override object SubgroupImage { get => resources.Contains("Subgroup_img") ? resources["Subgroup_img"] : null; }

        /// <summary>
        /// Filled once in the constructor; the two image getters only read from it.
        /// </summary>
        readonly ResourceDictionary resources = new ResourceDictionary();

        public CopyTo_Action()
        {
            // The pack URI names the CopyTo assembly explicitly, so the resources come from that
            // assembly whichever assembly hosts the plugin.
            resources.MergedDictionaries.Add(new ResourceDictionary() { Source = new Uri("pack://application:,,,/CopyTo;component/res/resourcedictionary.xaml", UriKind.Absolute) });
        }
        /// <summary>
        /// Returns three descriptions in a fixed order (full, short, medium), then writes the
        /// parsed Data back, so the stored INI string is regenerated with every key present and
        /// missing ones filled with defaults.
        /// </summary>
        public override void GetSettings(ActionSettings settings, out List<string> descriptions)
        {
            Data d = new Data(settings);
            descriptions = new List<string>()
            {
                d.FullDescription(),
                d.Description(),
                d.MediumDescription()
            };

            settings.canBeLastActionInChain = d.CanBeLastActionInChain();
            d.ToActionSettings(settings);
        }

        public override bool EditSettings(EditSettingsData esdata)
        {
            Data d = new Data(esdata.settings);

            // The dialog edits d in place; after OK its fields hold the new values, which
            // ToActionSettings below serializes.
            var dlg = new EditSettingsDialog(this, d, esdata) { Owner = esdata.windowOwner as Window };

            // In this mode the dialog is handed back without being shown, and the call reports a
            // change without saving anything.
            if (esdata.getDialogWindowForDebug)
            {
                esdata.dlgWindow = dlg;
                return true;
            }

            if (dlg.ShowDialog() == true)
            {
                esdata.descriptionString = d.Description();
                esdata.settings.variant = esdata.variant;

                // The result is true only when the regenerated INI text differs from the previous
                // text, so an OK that leaves every value, including the dialog size, unchanged
                // reports no change.
                string old_settings = esdata.settings.settings;
                d.ToActionSettings(esdata.settings);
                return (old_settings != esdata.settings.settings);
            }
            return false;
        }

        public override RC Run(RunData rdata)
        {
            // d is parsed fresh from the job settings, so the changes made below to d.outputFolder
            // (macro expansion, subfolder) apply to this run only.
            Data d = new Data(rdata.jobSettings);

            var filename = Utils.LongPath.GetFileName(rdata.filepath);
            // An empty folder setting fails the job before any macro resolution or folder
            // creation.
            if (d.outputFolder.IsNullOrEmpty())
            {
                rdata.log.Info("Invalid output folder path: " + d.outputFolder);
                return (RC)JobResult.code.RC_PLUGIN_ACTION_FAILED;
            }

            // tpc stays null until InitCommunicator runs; tpcInitResult keeps the outcome of the
            // first setup for later calls.
            TP_Extractor tpc = null;
            RC tpcInitResult = (RC)JobResult.code.RC_NOERROR;
            // Expands macros in the output folder in place; the extractor is passed as a factory
            // delegate, so it is set up only if resolution calls it, and the extraction path below
            // then reuses that same instance.
            TryResolveOutputFolderMacros(rdata.filepath, ref d.outputFolder, null, () => { InitCommunicator(); return tpc; }, rdata.log, rdata.srcDocPath);

            // Example: a folder of D:\Out with the subfolder A\B gives D:\Out\A\B; a null
            // subfolder, or RestoreSubfolders off, leaves the folder unchanged.
            if (d.restoreSubfolders && rdata.subfolder != null)
                d.outputFolder = Utils.LongPath.Combine(d.outputFolder, rdata.subfolder);

            if (!Utils.FSExtensions.FolderExists(d.outputFolder))
            {
                if (!Utils.FSExtensions.CreateFolder(d.outputFolder))
                {
                    string errorString = Utils.OsError.GetErrorMessage();
                    rdata.log.Error("Can't create folder \"" + d.outputFolder + "\": (" + errorString + ")\n");
                    return (RC)Utils.JobResult.code.RC_CANNOT_CREATE_OUTPUT_FILE;
                }
            }

            // Target path for the document itself under its own file name; the attachment loop
            // reuses this variable for each attachment.
            string existingFilePath = LongPath.Combine(d.outputFolder, LongPath.GetFileName(rdata.filepath));

            // Extraction runs only when attachments are not ignored and the file is an archive or
            // a type that can have attachments; otherwise even the attachment modes fall back to a
            // plain copy.
            bool mustExtractEmbeddedFiles = (d.attachmentsAction != Data.AttachmentsAction.IgnoreAttachments);
            if (!FilesInfo.IsArchive(rdata.filepath) && !FilesInfo.CanHasAttachments(rdata.filepath))
                mustExtractEmbeddedFiles = false;

            if (!mustExtractEmbeddedFiles)
            {
                // Existence is checked before the copy so the log can tell a skipped file from a
                // real copy; the copy call itself applies the existing-file mode.
                bool exists = FSExtensions.FileExists(existingFilePath);
                if (!FSExtensions.CopyFile_Logged(rdata.filepath, existingFilePath, FSExtensions.ExistingFileMode2CopyFileMode(d.existingFileMode), rdata.log))
                    return (RC)JobResult.code.RC_FILE_IO_ERROR;

                if (exists && d.existingFileMode == ExistingFileMode.Skip) rdata.log.Ok(string.Format(@"Skip mode: ""{0}"" was skipped because ""{1}"" already exists", filename, existingFilePath));
                else rdata.log.Ok(string.Format(@"""{0}"" successfully copied to ""{1}""", filename, existingFilePath));
                rdata.briefDescriptionOfTheWorkDone = string.Concat("\"", filename, "\" copied to \"", existingFilePath, '"');
                return (RC)JobResult.code.RC_NOERROR;
            }
            else
            {
                RC result = RC.FAILED;

                string tempFolderForExternalFiles = null;
                try
                {
                    result = InitCommunicator();
                    if (result != RC.NOERROR) return result;

                    // A unique subfolder of the job's temp folder receives the extracted files;
                    // the finally block deletes it whatever the outcome.
                    tempFolderForExternalFiles = FSExtensions.GetUniqueFolder(rdata.tempFolder, "extr", true);

                    var extractedFilesList = new List<string>();
                    result = tpc.ExtractFiles(rdata.filepath, tempFolderForExternalFiles, extractedFilesList);
                    // A container with no attachments counts as success; the list is then empty,
                    // and the summary below handles that case.
                    if (result == RC.WARNING_NOATTACHMENTSFOUND) result = RC.NOERROR;

                    if (result != RC.NOERROR)
                    {
                        rdata.log.Error("Extract embedded files from \"" + rdata.filepath + "\" failed");
                        return result;
                    }

                    // The container itself is copied only in keep-both mode; in
                    // keep-attachments-only mode only the extracted files reach the output folder.
                    if (d.attachmentsAction == Data.AttachmentsAction.KeepBothContainerAndAttachments)
                    {
                        if (!FSExtensions.CopyFile_Logged(rdata.filepath, existingFilePath, FSExtensions.ExistingFileMode2CopyFileMode(d.existingFileMode), rdata.log))
                            return (RC)JobResult.code.RC_FILE_IO_ERROR;
                        rdata.log.Ok(string.Format(@"""{0}"" successfully copied to ""{1}""", filename, existingFilePath));
                    }

                    rdata.log.Info(string.Format("Extracted {0} file(s)", extractedFilesList.Count));

                    // Each extracted file is copied under its own name with the same existing-file
                    // mode; the first failed copy returns an I/O error, and files already copied
                    // stay in place.
                    foreach(var f in extractedFilesList)
                    {
                        existingFilePath = LongPath.Combine(d.outputFolder, LongPath.GetFileName(f));
                        if (!FSExtensions.CopyFile_Logged(f, existingFilePath, FSExtensions.ExistingFileMode2CopyFileMode(d.existingFileMode), rdata.log))
                            return (RC)JobResult.code.RC_FILE_IO_ERROR;
                        rdata.log.Ok(string.Format(@"Attachment ""{0}"" successfully copied to ""{1}""", LongPath.GetFileName(f), existingFilePath));
                    }


                    if (d.attachmentsAction== Data.AttachmentsAction.KeepBothContainerAndAttachments)
                    {
                        rdata.briefDescriptionOfTheWorkDone = string.Format("\"{0}\" and {1} attachment(s) copied to \"{2}\"", filename, extractedFilesList.Count, existingFilePath);
                    }
                    else
                    {
                        // Reaching this branch means keep-attachments-only mode, because ignore
                        // mode never extracts.
                        if (extractedFilesList.Count == 0)
                        {
                            var warningString = "\"Keep attachments only\" option was selected, but no attachments were found";
                            rdata.log.Warning(warningString);
                            rdata.briefDescriptionOfTheWorkDone = warningString;
                        }
                        else
                        {
                            rdata.briefDescriptionOfTheWorkDone = string.Format("\"{0} attachment(s) copied to \"{1}\"", extractedFilesList.Count, existingFilePath);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any exception thrown during extraction or copying is logged with its full
                    // text and becomes FAILED.
                    rdata.log.Error(e.ToString());
                    result = RC.FAILED;
                }
                finally
                {
                    // Runs on every exit from the try, including the early returns; tpc is null if
                    // setup never ran, and the folder variable is null if the failure came before
                    // the folder was created.
                    tpc?.Cleanup();

                    FSExtensions.DeleteFolder(tempFolderForExternalFiles);
                }

                return result;
            }

            // Local function capturing tpc, tpcInitResult and rdata. The macro delegate and the
            // extraction path share it, so the extractor is constructed at most once per Run.
            RC InitCommunicator()
            {
                if (tpc == null)
                {
                    tpc = new TP_Extractor(rdata.ss) { rdata = rdata };

                    // A failed setup leaves tpc set; the failure is remembered, so a second call
                    // returns it again without running setup again.
                    if (!tpc.Setup(rdata.tempFolder, Name, rdata.log, out string err_msg))
                    {
                        rdata.log.Error(err_msg.IsNullOrEmpty() ? "TaskProc init failed" : err_msg);
                        tpcInitResult = (RC)JobResult.code.RC_PLUGIN_ACTION_FAIL_INIT_TP;
                        return tpcInitResult;
                    }

                    // Script dumping is turned on only after a successful setup.
                    if (rdata.debugDumpScript)
                    {
                        tpc.DbgDumpScript(true);
                        tpc.refreshExecutorSettings = true;
                    }
                }

                return tpcInitResult;
            }
        }

        public override bool ConvertOldSettings(string variant, byte[] oldSettings, int major, int minor, ActionSettings curSettings)
        {
            // Returns false when the old data cannot be unboxed; otherwise it maps the old keys to
            // the current format.
            if (!FMCompatibility.TryUnbox(oldSettings, curSettings, out IniFile ini, out IniFile result_ini)) return false;

            // The old OutputFolder key becomes OutFolder; the boolean Overwrite becomes
            // ExistingFileActions, stored as 1 when true and 0 otherwise.
            result_ini.CopyEntryFrom(ini, "Settings", "OutputFolder", "Settings", "OutFolder");
            bool overwrite = ini.GetBool("Settings", "Overwrite", false);
            result_ini.SetInt("Settings", "ExistingFileActions", overwrite ? 1 : 0);

            curSettings.settings = result_ini.ToString();
            return true;
        }

        /// <summary>
        /// Carries the action's settings between the INI string, the dialog and Run; the
        /// constructor parses straight away, so every instance reflects the settings it was built
        /// from.
        /// </summary>
        public class Data : PluginAction_SettingsHelper
        {
            /// <summary>
            /// Stored as an integer, so the declaration order sets the stored numbers: 0 ignore, 1
            /// attachments only, 2 both.
            /// </summary>
            internal enum AttachmentsAction { IgnoreAttachments, KeepAttachmentsOnly, KeepBothContainerAndAttachments };

            internal string outputFolder;
            public ExistingFileMode existingFileMode;
            internal bool restoreSubfolders;

            internal const string en_AttachmentsAction = "AttachmentsAction";
            internal AttachmentsAction attachmentsAction;

            internal Data(ActionSettings settings)
            {
                FromActionSettings(settings);
            }

            public override string Description()
            {
                return string.Format(Localization.T._("Copy to \"{0}\""), outputFolder);
            }

            public override bool CanBeLastActionInChain()
            {
                return true;
            }

            public override void FromActionSettings(ActionSettings settings)
            {
                // When FromString returns null, an empty INI is used, so every field below takes
                // its default.
                var ini = IniFile.FromString(settings.settings) ?? new IniFile();

                // Missing keys give the settings' default output folder, RestoreSubfolders true
                // and IgnoreAttachments; ExistingFileActions falls back to GetInt's own default.
                outputFolder = ini.GetString("Settings", "OutFolder", settings.GetDefaultOutputFolder());
                existingFileMode = (ExistingFileMode)ini.GetInt("Settings", "ExistingFileActions");
                restoreSubfolders = ini.GetBool("Settings", "RestoreSubfolders", true);
                attachmentsAction = (AttachmentsAction)ini.GetInt("Settings", en_AttachmentsAction, 0);

                // The dialog size is kept as two indexed values of one Size key, 0 for width and 1
                // for height, each defaulting to -1; the dialog applies them only when both are
                // positive.
                dialogWidth = (double)ini.GetFloat("Dialog", "Size", -1, 0);
                dialogHeight = (double)ini.GetFloat("Dialog", "Size", -1, 1);
            }

            public override void ToActionSettings(ActionSettings val)
            {
                // Builds a new INI from scratch, so keys not written here are dropped from the
                // stored settings.
                var ini = new IniFile();
                ini.SetString("Settings", "OutFolder", outputFolder);
                ini.SetInt("Settings", "ExistingFileActions", (int)existingFileMode);
                ini.SetBool("Settings", "RestoreSubfolders", restoreSubfolders);
                ini.SetInt("Settings", en_AttachmentsAction, (int)attachmentsAction);

                ini.SetFloat("Dialog", "Size", (decimal)dialogWidth, 0);
                ini.SetFloat("Dialog", "Size", (decimal)dialogHeight, 1);

                val.settings = ini.ToString();
            }
        }

        /// <summary>
        /// Extractor used by Run, with useABC on, OCR off and both timeouts taken in minutes from
        /// the serializable settings. rdata must be set before any callback runs, because each one
        /// reads from it.
        /// </summary>
        public class TP_Extractor : Converter
        {
            internal RunData rdata;

            internal TP_Extractor(SerializableSettings ss)
            {
                useABC = true;
                useOCR = false;
                Def_ResponseTimeout_minutes = ss.responseTimeout_minutes;
                Def_TaskProcessingTimeout_minutes = ss.taskProcessingTimeout_minutes;

                responseTimeout = TimeSpan.FromMinutes((double)ss.responseTimeout_minutes);
                taskProcessingTimeout = TimeSpan.FromMinutes((double)ss.taskProcessingTimeout_minutes);
            }

            protected override bool IsCancelling()
            {
                // Cancellation follows the job's IsTerminating callback; with no callback set it
                // reports that it is not cancelling.
                return rdata.IsTerminating?.Invoke() ?? false;
            }
            protected override void OnWaitForTL()
            {
                Utils.Win32.AppProcessMessages();
            }
            protected override void OnAbnormalExit(RC rc, string reason)
            {
                rdata.log.Error("TaskLauncher was closed due to unrecoverable error\n" + reason);
            }
        }
    }
}

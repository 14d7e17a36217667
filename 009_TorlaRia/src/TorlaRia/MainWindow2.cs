/*
 * Prepares the hot-folder core and turns its callbacks into pipe broadcasts. Setup0 and Setup1
 * pass the registry OCR flag, settings paths and log to the core. Setup2 loads and validates the
 * rules, returns error text for EmergencyClose or starts the core. After that, rule status, file
 * progress, settings reloads and idle events become IniFile-formatted messages to all clients.
 * Failed files can also trigger an e-mail built from the SMTP settings and macro-expanded text.
 */
using TaskProcessor.Communicator;
using HotFolders;
using NamedPipeWrapper;
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using Utils;
using Utils.Localization;

namespace TorlaRia
{
    public partial class MainWindow : Window
    {
        #region hot folders
        /// <summary>
        /// Also passed to hfCore as its termination check, so the core sees closing begin.
        /// </summary>
        internal bool IsTerminating()
        {
            return isTerminating;
        }

        void HotFolders_Setup0()
        {
            // 'null' if not found (unset or error) returns same as 0
            var value = Win32.RegGetValue(Microsoft.Win32.RegistryHive.LocalMachine,
                                           @"Software\zenbeZo\TorlaRia\General",
                                           "InstalledOCR",
                                           null,
                                           Microsoft.Win32.RegistryView.Registry32)
                                   ;

            // Only an integer value of 1 enables OCR; anything else leaves useOCR as it was. The
            // value is read from the 32-bit registry view.
            if (value is int)
            {
                int x = (int)value;
                if (x == 1)
                    hfCore.useOCR = true;
            }
        }

        void HotFolders_Setup1()
        {
            hfCore.settingsFolder 		 = appSettings.FolderPath;
            hfCore.settingsFile       	 = appSettings.FilePath;
            hfCore.AppName                = "TorlaRia";
            // Stored with its %…% placeholders left unexpanded here.
            hfCore.defaultProcessingFolder = @"%ALLUSERSPROFILE%\%APPNAME%\fm-wrk";

            hfCore.log = log;
        }

        /// <summary>
        /// Returns Success only when settings load, at least one rule is active, the cover resource
        /// is read and not every active rule fails folder validation. Every failure return sets
        /// errorMsg and errorDetails for EmergencyClose.
        /// </summary>
        RC HotFolders_Setup2(in IniFile ini, out string errorMsg, out string errorDetails)
        {
            errorMsg        = "Processor will shut down due to unrecoverable error";
            errorDetails    = "";
            // HotFolders
            {
                var settingsIni = ini;
                var rc = hfCore.LoadSettings(in settingsIni, out var errMsg_, out var hfCore_pdf_invoke_args);

                if (rc != RC.Success)
                {
                    errorMsg = "Failed to load HFCore settings";
                    errorDetails = "Please, reinstall TorlaRia" + "\n\n" + errMsg_;
                    return rc;
                }
            }

            hfCore.tempFolder            = TempFolderPath;

            // Callbacks are attached only after settings loaded successfully.
            hfCore.IsTerminating        += IsTerminating;
            hfCore.OnRuleStatusChanged   = OnRuleStatusChanged;
            hfCore.OnRuleFileProcessing = OnFileProcessing;
            hfCore.OnBeginReloadSettings = OnReloadSettings;
            hfCore.OnIdleHook           += OnHFCoreIdle;

            if (hfCore.RulesReadOnly.IsEmpty())
            {
                errorMsg = "FMProcessor will shut down due to Hot Folder list is empty";
                errorDetails = T._("Please, create at least one rule", "");
                return RC.LoadSettingsError;
            }

            // Taken before folder validation, so rules deactivated below still count here.
            var rulesCount = hfCore.GetActiveRulesCount();

            if (rulesCount == 0)
            {
                int invalidSettingsCount = 0, cnt = 0;
                foreach (var rule in hfCore.RulesReadOnly)
                {
                    if (rule.pauseRuleReason.errorType != PauseRuleReason.ErrorType.None)
                    {
                        invalidSettingsCount++;
                        if (cnt++ < 8)
                            errorDetails += rule.pauseRuleReason.errorDetails + "\n";
                        else if (cnt != -1)
                        {
                            errorDetails += "...\n";
                            cnt = -1;
                        }
                    }
                }

                if (invalidSettingsCount > 0)
                {
                    // For example, 3 rules all with invalid settings give "all 3 Hot Folders have
                    // invalid settings"; 3 rules of which 1 is invalid give "…are inactive. 1 have
                    // invalid settings".
                    errorMsg = invalidSettingsCount == hfCore.RulesReadOnly.Count
                                       ? $"FMProcessor will shut down because all {hfCore.RulesReadOnly.Count} Hot Folders have invalid settings"
                                       : $"FMProcessor will shut down because all {hfCore.RulesReadOnly.Count} Hot Folders are inactive. {invalidSettingsCount} have invalid settings";
                }
                else
                    errorMsg = $"FMProcessor will shut down because all {hfCore.RulesReadOnly.Count} Hot Folders are inactive";

                return RC.LoadSettingsError;
            }

            try
            {
                // A missing resource or read failure throws and ends as ResourceError.
                using (var resourceReader = Assembly.GetExecutingAssembly().GetManifestResourceStream(@"TorlaRia.Resources.print_action_cover_sheets.general_purpose_coversheets.Filename with TorlaRia logo.cover"))
                {
                    var bytes = new Byte[resourceReader.Length];
                    resourceReader.Read(bytes, 0, (int)resourceReader.Length);
                    // Content starting with '<' is decoded from UTF-8; anything else goes through
                    // ToUnicodeString.
                    hfCore.stdCoverPageHtml = bytes[0] == '<' ? bytes.FromUtf8ToUnicodeString() : bytes.ToUnicodeString();
                }
            } catch (Exception ex)
            {
                errorMsg = "Can't load cover page resource";
                errorDetails = "Please, reinstall TorlaRia" + "\n\n" + ex.ToString();
                return RC.ResourceError;
            }

            // Window_Loaded sets freeVersion before calling this, so on that path demo data is
            // always created.
            if (hfCore.freeVersion)
            {
                hfCore.demo = new DemoVersionData()
                {
                    demoVersionText = "Created by free version of TorlaRia",
                    demoVersionLink = App.GetGeneralLink(),
                    printDemoLabelInsteadOfCoverPage = appSettings.demoWatermark
                };
            }

            var invalidRules = new List<Tuple<Rule, object>>();

            // Only rules still active are handled: each is deactivated, gets a pause reason
            // (generic text when the error object is not a string), status is broadcast and a
            // warning is logged.
            hfCore.ValidateAllRulesFolder(false, null, OnInvalidRule : (rule, strErrObj) =>
            {
                if (rule.Active)
                {
                    rule.Active = false;
                    rule.pauseRuleReason.Set(PauseRuleReason.ErrorType.InvalidFolders, strErrObj as string ?? "Invalid rule settings");
                    // Waits up to 4 s for the CP so the status broadcast can reach it; this
                    // returns at once when the CP is not running.
                    IpcWaitConnectionWithCP(4);
                    hfCore.OnRuleStatusChanged?.Invoke(rule);
                    invalidRules.Add(new Tuple<Rule, object>(rule, strErrObj));
                    log.Warning($"Rule \"{rule.Name}\" was stopped due to invalid settings");
                }
            });

            // For example, 2 active rules that both fail validation shut the app down; if only 1
            // of 2 fails, startup continues.
            if (rulesCount == invalidRules.Count)
            {
                var invalidDetails = "";

                // Lists up to 8 messages and then "..."; error objects that are not strings add
                // nothing.
                for (int i=0; i<invalidRules.Count; i++)
                {
                    if (i >= 8)
                    {
                        invalidDetails += "...\n";
                        break;
                    }
                    if (invalidRules[i].Item2 is string s)
                        invalidDetails += s + "\n";
                }

                errorMsg = "FMProcessor will shut down because all active Hot Folders have invalid settings";
                errorDetails = $"TorlaRia cannot properly process {invalidRules.Count} of {rulesCount} active Hot Folder(s) due to invalid settings.\n" + invalidDetails + 
                               "This is usually caused by incorrect Source path.\nPlease check the Events Log and change Hot Folder settings in the Control Panel.";
                return RC.LoadSettingsError;
            }

            string rulesInfoMsg = $"Loaded {hfCore.RulesReadOnly.Count} rule(s)", rulesInfoDet = "";
            int rulesInfoCountDet = 0;

            // Rules stopped by validation are excluded because they were already logged as
            // warnings.
            foreach (var rule in hfCore.RulesReadOnly.Except(invalidRules.Select(x => x.Item1)))
            {
                if (!rule.Active)
                {
                    rulesInfoDet += $"\tRule \"{rule.Name}\" is stopped\n";
                    rulesInfoCountDet++;
                }
            }

            // For example, "Loaded 3 rule(s). 1 rule(s) are stopped:" followed by a tab and Rule
            // "X" is stopped.
            if (!rulesInfoDet.IsNullOrEmpty())
                rulesInfoMsg += $". {rulesInfoCountDet} rule(s) are stopped:\n"  + rulesInfoDet;

            log.Info(rulesInfoMsg);

            // A bool: when files from a previous session remain, the CP shows a text box around
            // Start and hides it afterwards.
            var processingFolderMsg = FSExtensions.FolderExistsAndContainsFiles(hfCore.ss.processingFolder);
            if (processingFolderMsg)
                PostToAll(IpcCmd.Pr2CP_ShowTextBox, T._("Restoring files from the previous session…"));

            hfCore.Start();

            if (processingFolderMsg)
                PostToAll(IpcCmd.Pr2CP_HideTextBox, null);

            return RC.Success;
        }

        /// <summary>
        /// Called both from the pipe thread and as the core's reload hook; it reloads the file,
        /// re-applies the demo watermark and notifies clients.
        /// </summary>
        void OnReloadSettings()
        {
            appSettings.Load();

            if (hfCore.demo != null)
                hfCore.demo.printDemoLabelInsteadOfCoverPage = appSettings.demoWatermark;

            PostToAll(IpcCmd.Pr2CP_SettingsWereReloaded);
        }

        void OnRuleStatusChanged(Rule rule)
        {
            var ini = new IniFile();

            // An inactive rule is saved and its pause reason is added to the message; Busy means
            // at least one running job.
            if (!rule.Active)
            {
                rule.Save();
                rule.pauseRuleReason.Save(ini, "PauseRuleReason");
            }
            ini.SetUInt("Rule", "Id", rule.Id);
            ini.SetBool("Rule", "Active", rule.Active);
            ini.SetBool("Rule", "Busy", rule.RunningCount > 0);

            PostToAll(IpcCmd.Pr2CP_RuleStatusChanged, ini.ToString());
        }

        void OnFileProcessing(Rule rule, string filename, UInt32 uid, Rule.FileProcessingStage stage, RC rc, RC?[][] actionRc)
        {
            if (hfCore.IsTerminating())
                return;

            // Failures at the Finished, RootActionsChainEndedWithError or Queued stage send an
            // e-mail on a separate Task, so the core callback does not wait on SMTP.
            if (rc != RC.Success)
            {
                if (stage == Rule.FileProcessingStage.Finished ||
                    stage == Rule.FileProcessingStage.RootActionsChainEndedWithError ||
                    stage == Rule.FileProcessingStage.Queued)
                {
                    if (appSettings.sendErrorNotification)
                    {
                        new Task( () => {
                            TrySendErrorNotification(rule, stage, filename, rc, actionRc);
                        }).Start();
                    }
                }
            }

            // Finished is never broadcast, whether rc succeeded or not.
            if (stage == Rule.FileProcessingStage.Finished)
                return;                                       // do not present successfully processed data

            var task = new TaskItem()
            {
                ruleUid = rule.Id,
                docUid = uid,
                docFilename = filename,
                stage = stage,
                rc = rc
            };

            if (stage == Rule.FileProcessingStage.Started)
                task.startedAt = DateTime.Now;

            var ini = new IniFile();

            // One INI carries the core's file status plus this task's fields.
            hfCore.FileStatusToIni(ini);
            task.Set(ini);

            PostToAll(IpcCmd.Pr2CP_FileProcessing, ini.ToString());
        }

        void OnHFCoreIdle()
        {
            // Which idle work runs depends on waitForIdleFor; other values do nothing here.
            switch (hfCore.waitForIdleFor)
            {
                case Core.WaitForIdleFor.None:
                    if (hfCore.ss.endUnusedBackgroundProcesses)
                        KnownAppsCleaner.KillAll(log, "FM.TaskProcessor");
                    break;

                case Core.WaitForIdleFor.ExternalRequest:
                    {
                        // A null ipcMsg maps to Unknown and does nothing; the stored request stays
                        // in ipcMsg.
                        switch (ipcMsg?.Item1 ?? IpcCmd.Unknown)
                        {
                            case IpcCmd.CP2Pr_GetSnapshot:
                                {
                                    var rc = hfCore.GetSnapshot(ipcMsg.Item2);
                                    PostToAll(IpcCmd.Pr2CP_DbgInfoText, "Get snapshot: " + rc.GetDescription());       // CP displays it in the debug window
                                }
                                break;

                            case IpcCmd.CP2Pr_SetSnapshot:
                                {
                                    var rc = hfCore.SetSnapshot(ipcMsg.Item2);
                                    PostToAll(IpcCmd.Pr2CP_SettingsChanged);                                // CP must reset settings
                                    PostToAll(IpcCmd.Pr2CP_DbgInfoText, "Snapshot loaded with code: " + rc.GetDescription());
                                }
                                break;
                        }
                        break;
                    }
            }
        }

        internal Utils.RC TrySendErrorNotification(Rule rule, Rule.FileProcessingStage stage, string docName, RC rule_rc, RC?[][] actionRc)
        {   
            // Checked again because this can run later on a Task.
            if (!appSettings.sendErrorNotification)
                return RC.Success;

            // Cloned so a rule-specific recipient does not change the shared SMTP settings.
            var a = appSettings.SmtpSettings.Clone();

            if (!rule.Smtp_ToAddress.IsNullOrEmpty())
                a.toAddress = rule.Smtp_ToAddress;

            if (!a.IsDataFilledIn(out var missedData))
            {
                log.Error($"Error notification failed due to wrong SMTP server setting. Please, verify setting");
                // Incomplete SMTP data ends with SettingsError2 before anything is sent.
                return RC.SettingsError2;
            }

            a.subject = ExpandMacros(true, rule, rule_rc, docName, a.subject, "TorlaRia message", "", 0, 0);

            // The body template is kept aside, then the body gets either fixed text for the Queued
            // stage or one expanded copy per failed action.
            var fullBody = a.body;
            a.body = "";

            if (stage == Rule.FileProcessingStage.Queued)
            {
                a.body = @"Moving file to Processing folder failed";
            } else if (actionRc != null)
            {
                for (int j=0; j<rule.actions.Count; j++)
                    for (int i=0; i<rule.actions[j].Count; i++)
                    {
                        // actionRc is indexed by chain j and action i; a null entry ends that
                        // chain's scan. For example, {Success, ActionTimeout, null} in chain 0
                        // adds one section with actnumber (1x2).
                        if (!actionRc[j][i].HasValue)
                            break;

                        if (actionRc[j][i] != RC.Success)
                            a.body += ExpandMacros(false, rule, actionRc[j][i].Value, docName, fullBody, "", rule.actions[j][i].HFA.Name, j, i);
                    }
            }

            var rc = RC.Success;
            Rule_TP tp = null;
            List<string> attachments = null;

            try
            {
                // A new Rule_TP is created per notification; the finally block cleans it up on
                // success, failure and exception.
                tp = Rule_TP.CreateNewInst(hfCore);

                if ((rc = tp.SendEMail(a, ref attachments)) == RC.Success)
                {
                    tp.AddLogToMainLog($"An error message has been sent to \"{a.toAddress}\"", "i");
                }
                else
                {
                    tp.AddErrorLogToMainLog($"Email notify action failed: \"{rc.GetDescription()}\"");
                    return rc;
                }
            } catch (Exception ex)
            {
                log.Error($"Send EMail exception: \"{ex}\"");
                return RC.SendEMail_Unknown_Error;
            }
            finally
            {
                tp?.Cleanup();
            }

            return RC.Success;
        }

        /// <summary>
        /// Macro names are matched case-insensitively; unknown names return null and are left to
        /// MacrosWrapper. severity reads Warning in the subject unless rc is ActionTimeout, and
        /// always Error in the body. actnumber is 1-based: y 0 and x 2 give (1x3).
        /// </summary>
        string ExpandMacros(bool isSubject, Rule rule, RC rule_rc, string docName, string text, string defvalue, string actname, int y, int x)
        {
            var mm = new MacrosWrapper()
            {
                AdditionalMacroshandler = ((string macro, string[] param) => 
                {
                    switch(macro.ToLowerInvariant())
                    {
                        case "time"      : return DateTime.Now.ToString(@"HH\:mm\:ss");
                        case "date"      : return DateTime.Now.ToString(@"dd.MM.yyyy");

                        case "severity"  : return isSubject ? (rule_rc != RC.ActionTimeout ? T._("Warning") : T._("Error")) : T._("Error");
                        case "hfname"    : return rule.Name;
                        case "docname"   : return docName;

                        case "actnumber" : return $"({y + 1}x{x + 1})";
                        case "actname"   : return actname;
                        case "errormsg"  : return rule_rc.GetDescription();

                        default          : return null;
                    }
                })
            };

            return mm.Expand(text, defvalue);
        }
        #endregion
    }
}

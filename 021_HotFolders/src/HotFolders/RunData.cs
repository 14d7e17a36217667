/*
 * Parameter bags for action plugins. EditSettingsData serves settings dialogs, DemoVersionData
 * holds free-version limits, and RunData covers one action run on one document. RunData carries
 * the inputs, the flags an action sets to steer the chain or the rule, and a short log built next
 * to the full log.
 */
using System;
using System.Collections.Generic;
using TaskProcessor.Communicator;
using Utils;
using Utils.Localization;

namespace HotFolders
{
    public class EditSettingsData
    {
        public string variant;
        public string tempFolder; public ActionSettings settings; public XmlLogger log; public Func<bool> IsTerminating;
        public string descriptionString;
        public Action<object, object, object> customizeDialog;
        public string additionalResourceDict; public object windowOwner;
        public bool getDialogWindowForDebug;
        public System.Windows.Window dlgWindow;
        public bool useOCR;
        public bool enableExtendedFeatures;
        public Func<string, string> getFMCustomInfo;
    }

    public class DemoVersionData
    {
        public string demoVersionText;
        public string demoVersionLink;
        public bool printDemoLabelInsteadOfCoverPage;
        public bool forceFreeVersionMode;
    }

    public class RunData
    {
        public string variant;
        public string tempFolder; public string filepath; public string hotfolder; public string subfolder;
        public string srcDocPath; public string newFilepath;
        public ActionSettings jobSettings;
        public List<string> newFiles;
        public List<string> prevActionNewFiles;
        public RuleAction.CustomDataSync customDataSync;
        public SerializableSettings ss; public XmlLogger log;
        public Func<bool> IsTerminating;
        public Func<uint, bool> IsDocumentCancelling;
        public uint docUid;
        public bool hasQueue;
        public bool isLastActionInChain;
        public bool breakActionsChain;
        public bool cancelCurrentDocument;
        /// <summary>
        /// Starts as Cancelled, so an action that sets cancelCurrentDocument without choosing a
        /// code reports cancellation.
        /// </summary>
        public RC cancelCurrentDocumentRetcode = RC.Cancelled;
        public bool pauseRule;
        public ThreadSafeAccessToMultiplyFiles Amf;
        public DemoVersionData demo;
        public string stdCoverPageHtml;
        public bool useOCR;
        public bool debugDumpScript;
        public string shortLog;
        public string briefDescriptionOfTheWorkDone;
        /// <summary>
        /// Writes to the full log and appends a tab-indented line to shortLog. Concatenating onto
        /// null yields just the new text, so an unset shortLog becomes the first line.
        /// </summary>
        public void Info2(string text)
        {
            log.Info(text);
            shortLog += "\t" + text + "\n";
        }
        public void Warning2(string text)
        {
            log.Warning(text);
            shortLog += "\t" + text + "\n";
        }
        /// <summary>
        /// Any non-null demo counts as limited: a warning naming the action is logged and true is
        /// returned, whatever demo's own fields hold.
        /// </summary>
        public bool IsFreeOrUnactivatedVersion(string action)
        {
            if (demo != null)
            {
                log.Warning($"Action \"{action}\" is limited in the free or unactivated version");
                return true;
            }
            return false;
        }
    }
}

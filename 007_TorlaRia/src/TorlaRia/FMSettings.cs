/*
 * Defines the settings objects that persist the application's configuration as files in a
 * subfolder of either the all-users or the per-user application data folder, plus the application
 * log setup. Every Load clears the object, reads the file or string, then runs DoLoad to copy
 * entries into fields. Every Save runs DoSave, which clears and rewrites every section, then
 * writes the file. FMSettings and RPSettings take their data from and give it to the main window,
 * and FMSettings can also export or import the whole settings folder as an archive. LogEx opens
 * the log either before the main window exists or after it.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Xml.Serialization;

using Utils;
using HotFolders;
using TaskProcessor.Communicator;

namespace TorlaRia
{
    // ***************************

    public class FMSettings : AppSettings
    {
        /// <summary>
        /// These constants hide base-class constants of the same names, and they name the sections
        /// and entries used by DoLoad and DoSave.
        /// </summary>
        new public const string sn_TorlaRia = "TorlaRia";
        new public const string sn_FileExplorerContextMenu = "FileExplorerContextMenu";
        new public const string sn_Notifications = "Notifications";
        new public const string sn_PrivacyAndSecurity = "PrivacyAndSecurity";
        new public const string en_RunAsService = "RunAsService";
        new public const string en_SetServiceInitialPrerequisites = "SetServiceInitialPrerequisites";
        new public const string en_AutoStart = "AutoStart";
        new public const string en_DemoWatermark = "DemoWatermark";
        new public const string en_SendErrorNotification = "SendErrorNotification";
        new public const string en_MinimizeToTray = "MinimizeToTray";
        new public const string en_UnlockCPPassword = "UnlockCPPassword";
        new public const string en_EnableExtendedFeatures = "EnableExtendedFeatures";
        new public const string en_ViewMode = "ViewMode";
        new public const string en_NumberOfCopies = "NumberOfCopies";
        new public const string en_DeleteSourceFile = "DeleteSourceFile";

        /// <summary>
        /// Captured in Setup from the application's main window; it stays null if that window is
        /// not yet a MainWindow.
        /// </summary>
        internal MainWindow mw;
        internal App app;

        internal bool runAsService;
        internal bool setServiceInitialPrerequisites;
        internal bool demoWatermark;
        internal bool enableExtendedFeatures;
        internal bool sendErrorNotification;
        internal Fm_Tp_SMTPServerSettings smtp;
        internal string language;
        internal bool checkForUpdates;
        internal DateTime checkNewVerDate;
        internal bool minimizeToTray;
        internal string unlockCPPassword;
        internal bool ctxMenuEnabled;

        // ***************************

        public class Fm_Tp_SMTPServerSettings : Tp_SMTPServerSettings
        {
            /// <summary>
            /// The braces hold placeholders, such as {Date} and {HFName}, which the notification
            /// sender fills in per alert.
            /// </summary>
            public override string Def_Subject { get { return "TorlaRia: {Date} {Time} - {Severity} alert hot folder \"{HFName}\" - \"{DocName}\""; } }
            public override string Def_Body { get { return "Action #{ActNumber} - \"{ActName}\" - {Severity} - {ErrorMsg}"; } }

            /// <summary>
            /// Assign copies this object's values into the new instance, so edits to the clone
            /// leave the original untouched.
            /// </summary>
            public Fm_Tp_SMTPServerSettings Clone()
            {
                var ret = new Fm_Tp_SMTPServerSettings();
                ret.Assign(this);
                return ret;
            }
        }

        // ***************************

        public FMSettings(bool forAllUsers)
        {
            // Setup reads MainWindow through this reference, so it must be set before Setup runs.
            app = Application.Current as App;
            setServiceInitialPrerequisites = true;
            smtp = new Fm_Tp_SMTPServerSettings();
            language = "en";
            checkForUpdates = true;
            minimizeToTray = true;
            ctxMenuEnabled = true;

            // True gives the shared CommonApplicationData root, and false gives the current user's
            // ApplicationData root.
            Fid = forAllUsers ? Environment.SpecialFolder.CommonApplicationData : Environment.SpecialFolder.ApplicationData;
            // The chained assignment gives the subfolder and the file the same base name, with the
            // extension "settings".
            SubFolderName = FileName = sn_TorlaRia; FileExt = "settings";
            // Setup runs after the location fields are assigned, so it sees the final folder and
            // file names.
            Setup();
        }

        public override void Setup(XmlLogger log = null)
        {
            mw = app.MainWindow as MainWindow;
            base.Setup(log);
        }

        // ***************************

        public bool Load(string from)
        {
            Clear();
            // DoLoad runs even when reading fails, so every field is still assigned from its
            // getter's default argument.
            var ret = LoadFromString(from);
            DoLoad(ret);
            return ret;
        }
        
        public override bool Load()
        {
            Clear();
            var ret = LoadFromFile(FilePath);
            DoLoad(ret);
            return ret;
        }

        public void DoLoad(bool readenOk)
        {
            // runAsService - cannot be automatically modified
            runAsService = GetBool(sn_TorlaRia, en_RunAsService, false);
            // The default is true, matching the constructor, so a file without this entry keeps
            // the prerequisites step enabled.
            setServiceInitialPrerequisites = GetBool(sn_TorlaRia, en_SetServiceInitialPrerequisites, true);
            demoWatermark = GetBool(sn_TorlaRia, en_DemoWatermark, false);
            // The hot folder core reads its own settings from this same object. The local variable
            // exists because a ref argument needs a variable rather than this.
            if (mw != null)
            {
                IniFile ini = this;
                mw.hfCore.ss.Get(ref ini);
            }
            // The extended features flag sits in the hot folder section, not in the TorlaRia
            // section, so both read and write use nameof(HotFolders).
            enableExtendedFeatures = GetBool(nameof(HotFolders), en_EnableExtendedFeatures, false);

            sendErrorNotification = GetBool(sn_Notifications, en_SendErrorNotification, false);
            // The SMTP server settings share the Notifications section with the error-notification
            // flag.
            smtp.Get(this, sn_Notifications);
            if (mw != null)
            {
                // When the stored log folder template matches the special value checked next, it
                // is reset to the default template.
                mw.log.LoadSetting(this, "Log");
                if (mw.log.LogFolderTemplate == "%ALLUSERSPROFILE%")
                {   // bug when TorlaRia v6.0.0 forAllUsers==false
                    mw.log.LogFolderTemplate = AppLogger.Def_LogFolderTemplate;
                }
            }

            language = GetString("Interface", "Language", "en");
            checkForUpdates = GetBool("Interface", "CheckForUpdates", true);
            minimizeToTray = GetBool("Interface", en_MinimizeToTray, true);
            unlockCPPassword = GetEncryptedString("Interface", en_UnlockCPPassword);
            ctxMenuEnabled = GetBool(sn_FileExplorerContextMenu, "Enabled", true);
        }

        public void DoSave()
        {
            // Clear runs first, so the file holds only what the following calls write and no stale
            // entries from the last load.
            Clear();

            // runAsService - cannot be automatically modified
            SetBool(sn_TorlaRia, en_RunAsService, runAsService);
            SetBool(sn_TorlaRia, en_SetServiceInitialPrerequisites, setServiceInitialPrerequisites);
            SetBool(sn_TorlaRia, en_DemoWatermark, demoWatermark);
            // Writes two integers, 6 and 0, under ProductVersion in the main section.
            SetInts(sn_TorlaRia, "ProductVersion", 6, 0);
            // Unlike DoLoad, DoSave uses mw and its hfCore and log members without null checks, so
            // it expects the main window to exist.
            mw.hfCore.SaveSettings(this);
            // The flag goes into the HotFolders section after the hot folder core has written its
            // own entries there.
            SetBool(nameof(HotFolders), en_EnableExtendedFeatures, enableExtendedFeatures);

            SetBool(sn_Notifications, en_SendErrorNotification, sendErrorNotification);
            smtp.Set(this, sn_Notifications);
            mw.log.SaveSetting(this, "Log");

            SetString("Interface", "Language", language);
            SetBool("Interface", "CheckForUpdates", checkForUpdates);
            SetBool("Interface", en_MinimizeToTray, minimizeToTray);
            // Stored with the encrypted setter, which pairs with GetEncryptedString in DoLoad.
            SetEncryptedString("Interface", en_UnlockCPPassword, unlockCPPassword);
            SetBool(sn_FileExplorerContextMenu, "Enabled", ctxMenuEnabled);
        }

        public override bool Save()
        {
            DoSave();
            return SaveToFile(FilePath);
        }

        // ***************************

        internal string GetFMTempFolderPath(bool create = false)
        {
            // The Temp folder sits inside the settings folder and is created only when create is
            // true.
            var path = LongPath.Combine(FolderPath, "Temp");
            if (create) path.CreateFolder();
            return path;
        }

        internal string GetFMAppTempFolderPath(string appNameId, bool create, bool clear)
        {
            // If the folder exists and clear is true, its contents are emptied; if it is missing
            // and create is true, it is created. Otherwise nothing changes, and the path is
            // returned either way.
            var path = LongPath.Combine(GetFMTempFolderPath(), appNameId);
            if (path.FolderExists())
            {
                if (clear) path.EmptyFolder();
            }
            else if (create) path.CreateFolder();
            return path;
        }

        /// <summary>
        /// Collects every rule file, the main settings file and every companion
        /// "TorlaRia-*.settings" file from the settings folder into one archive.
        /// </summary>
        public static RC ExportAllSettingsToZip(string arcFilepath, FMSettings appSettings, out string errorDetails)
        {
            var res = LongDirectory.GetFiles(appSettings.FolderPath, "*.rule").ToList();
            // The main settings file is added after the rule files, and before any companion
            // files.
            res.Add(LongPath.Combine(appSettings.FolderPath, appSettings.FilePath));
            var iniFilenames = LongDirectory.GetFiles(appSettings.FolderPath, "TorlaRia-*.settings", SearchOption.TopDirectoryOnly);
            // The guard skips AddRange when the search returned null or nothing.
            if (!iniFilenames.IsNullOrEmpty()) res.AddRange(iniFilenames);
            return Archive.Create(arcFilepath, ref res, out errorDetails);
        }

        public static RC ImportAllSettingsToZip(string arcFilepath, FMSettings appSettings, out string errorDetails)
        {
            // Rule files and companion settings files are deleted before extraction, so only those
            // in the archive remain. The main settings file is not deleted beforehand.
            appSettings.FolderPath.DeleteFiles("*.rule");
            appSettings.FolderPath.DeleteFiles("TorlaRia-*.settings");
            return Archive.ExtractAll(arcFilepath, appSettings.FolderPath, out errorDetails);
        }
    }

    // ***************************

    public class FMInstantSettings : AppSettings
    {
        protected MainWindow mw;
        /// <summary>
        /// Internal constants naming a section and an entry for subclasses that store instant
        /// values.
        /// </summary>
        internal const string sn_Processor_Interface = "Processor_Interface";
        internal const string en_CheckNewVerDate = "CheckNewVerDate";

        public FMInstantSettings(bool forAllUsers)
        {
            Fid = forAllUsers ? Environment.SpecialFolder.CommonApplicationData : Environment.SpecialFolder.ApplicationData;
            // The file name is fileNamePrefix followed by "instant". Unlike the other two classes,
            // this constructor does not call Setup.
            SubFolderName = "TorlaRia"; FileName = fileNamePrefix + "instant"; FileExt = "settings";
        }

        public override void Setup(XmlLogger log = null)
        {
            mw = (Application.Current as App).MainWindow as MainWindow;
            base.Setup(log);
        }

        public override bool Load()
        {
            Clear();
            var ret = LoadFromFile(FilePath);
            DoLoad(ret);
            return ret;
        }

        /// <summary>
        /// An empty hook: subclasses override it to read their entries after the file is loaded.
        /// </summary>
        protected virtual void DoLoad(bool readenOk)
        { }

        public override bool Save()
        {
            DoSave();
            return SaveToFile(FilePath);
        }

        /// <summary>
        /// An empty hook: subclasses override it to write their entries before the file is saved.
        /// </summary>
        protected virtual void DoSave()
        { }
    }

    // ***************************

    public class RPSettings : AppSettings
    {
        internal App app;

        public RPSettings(bool forAllUsers)
        {
            app = Application.Current as App;
            Fid = forAllUsers ? Environment.SpecialFolder.CommonApplicationData : Environment.SpecialFolder.ApplicationData;
            // Uses the same subfolder as the main settings, with fileNamePrefix followed by
            // "Report" as the file name.
            SubFolderName = "TorlaRia"; FileName = fileNamePrefix + "Report"; FileExt = "settings";
            Setup();
        }

        public override void Setup(XmlLogger log = null)
        {
            base.Setup(log);
        }

        // ***************************

        public override bool Load()
        {
            Clear();
            var ret = LoadFromFile(FilePath);
            DoLoad(ret);
            return ret;
        }

        private void DoLoad(bool readenOk)
        {
            var mw = app.MainWindow as MainWindow;
            // Width and height share the "MainWindow" entry at indexes 0 and 1. The defaults are
            // the minimum sizes, rounded by adding 0.5 and truncating, so 799.6 becomes 800.
            mw.CenterWindow(
                GetInt("Interface", "MainWindow", (int)(mw.MinWidth + 0.5), 0),
                GetInt("Interface", "MainWindow", (int)(mw.MinHeight + 0.5), 1));
            // Reports are read by index, 0, 1, 2 and so on, until TryGetFromIni returns null, so a
            // gap in the indexes ends the list. Loaded reports are appended to the existing
            // reportList.
            int i = 0;
            for (; ; )
            {
                var r = Report.TryGetFromIni(this, i);
                if (r == null) break;
                app.reportList.Add(r);
                i++;
            }
        }

        public override bool Save()
        {
            DoSave();
            return SaveToFile(FilePath);
        }

        private void DoSave()
        {
            var mw = app.MainWindow as MainWindow;
            Clear();
            // The width is rounded the same way as in DoLoad, so 1024.4 is stored as 1024.
            SetInt("Interface", "MainWindow", (int)(mw.Width + 0.5), 0);
            SetInt("Interface", "MainWindow", (int)(mw.Height + 0.5), 1);
            int i = 0;
            // The reports are written with indexes starting at 0 with no gaps, which matches the
            // load loop that stops at the first missing index.
            foreach (var r in app.reportList) r.Set(this, i++);
        }
    }

    // ***************************

    public class LogEx : FMLog
    {
        public LogEx(string appname) : base(appname)
        {
            // This prefix also builds the normal log filename in Setup, for example
            // "TorlaRia-RP-log" followed by the default extension.
            DefaultFilenamePrefix = "TorlaRia-RP-log";
        }

        /// <summary>
        /// A null window means pre-loading: the log goes to a fixed all-users folder under a fixed
        /// name, and each run overwrites it. Otherwise the folder root depends on the all-users
        /// setting, and it is applied only when defaultLocaton is true. Files are numbered in
        /// sequence and renamed after closing, and the header is printed only if the log opened.
        /// </summary>
        public bool Setup(MainWindow mw, bool defaultLocaton, out string errorDetails, out string errorFilepath)
        {
            if (mw == null)
            {   // pre-loading
                AppLogger.Def_LogFolderTemplate = "%ALLUSERSPROFILE%\\%APPNAME%\\Logs";
                LogFolderTemplate = AppLogger.Def_LogFolderTemplate;
                FilenameTemplate = "Start-RP-log." + DefaultExt;
                DupFilenameMode = DuplicateFilenameMode.Overwite;
                return OpenAppLog(out errorDetails, out errorFilepath);
            }

            AppComment = "Built on " + Func.GetBuildTimeAsString(null);
            DupFilenameMode = DuplicateFilenameMode.NormalSequence;
            AppLogger.Def_LogFolderTemplate = ((Application.Current as App).ihlp.OneSettingForAllUsers) ? "%ALLUSERSPROFILE%\\%APPNAME%\\Logs" : "%APPDATA%\\%APPNAME%\\Logs";
            if (defaultLocaton)
            {
                LogFolderTemplate = AppLogger.Def_LogFolderTemplate;
            }
            FilenameTemplate = DefaultFilenamePrefix + "." + DefaultExt;
            RenameAfterClosingTemplate = "{*SrcFileName} {*Date(yyyy-MM-dd HH-mm-ss)}";
            if (!OpenAppLog(out errorDetails, out errorFilepath))
            {
                return false;
            }
            ((IXLogger)this).PrintHeader(null, null);
            return true;
        }

        public void Cleanup()
        {
            // Output is restored first, then the footer is printed, then the log is closed, so the
            // footer lands in this log before it closes.
            RestoreOutput(null, "e");
            ((IXLogger)this).PrintFooter();
            ((IXLogger)this).Close();
        }

    }
}

/*
 * Drives install and uninstall for a desktop application on top of InstallInfo. OnInstall opens a
 * log and calls OnInstallImpl. That method validates the serial, records the activation and
 * settings modes, fills the installIni section and saves it with SaveToFile, and may prepare a
 * shared settings folder. It then requests the version-info link, rewrites the Serial registry
 * value, may activate silently, and applies an optional Custom.pkg. The OnSave_InstallInfoData
 * override writes the modes, the trial length and installIni into the saved record.
 * CheckInstallIntegrity loads that record back into iinfo and the mode properties, and OnUninstall
 * revokes registration and removes files and registry keys.
 */
using TorlaRia;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;

namespace Utils
{
    public abstract class AppInstallationHelper : InstallInfo
    {
        /// <summary>
        /// Settings live under CommonApplicationData when shared by all users and under the
        /// per-user ApplicationData otherwise. The app name is passed for both name arguments of
        /// the base constructor, and Setup(null) runs at construction.
        /// </summary>
        public class AppIniDirectory : AppSettings
        {
            public AppIniDirectory(bool forAllUsers, string appname) :
                base(forAllUsers ? Environment.SpecialFolder.CommonApplicationData : Environment.SpecialFolder.ApplicationData,
                    appname,
                    appname)
            {
                Setup(null);
            }
        }

        /// <summary>
        /// Returns the result of OnInstallImpl, or RC.COULD_NOT_CREATE_ENTRY when an exception is
        /// thrown. Exceptions are logged. The footer and close run
        /// even when the log failed to open.
        /// </summary>
        public RC OnInstall(bool doSilentActivation, bool checkForUpdates, string versionInfoTextLink, UserResourceShareMode def_activationMode, UserResourceShareMode def_settingsMode, bool newRegkeyFormat)
        {
            // Declared outside try so catch and finally can reach it. It stays null if the
            // AppLogger constructor throws, hence the null-conditional calls below.
            AppLogger log = null;

            try
            {
                // The log goes to a numbered subfolder of the temp folder. Both out results of
                // Open are discarded and not checked before OnInstallImpl runs.
                log = new AppLogger(this.appname) { VerMajor = this.versionMajor, VerMinor = this.versionMinor, AppComment = "commercial license" }; log.Loc = FileLogger.Location.OurSubfolderOfTempFolderAddingNumberIfNeeded;
                {
                    log.Open(InstallLogPath, out _, out _);
                    log.PrintHeader();
                }

                return OnInstallImpl(log, doSilentActivation, checkForUpdates, versionInfoTextLink, def_activationMode, def_settingsMode, newRegkeyFormat);
            }
            catch (Exception ex)
            {
                log?.Error(ex.ToString());
            }
            finally
            {
                log?.PrintFooter();
                log?.Close();
            }

            // Reached only after an exception, because the try block otherwise returns.
            return RC.COULD_NOT_CREATE_ENTRY;
        }

        public string InstallLogPath
        {
            // Resolves to InstallLog\Log.fclog under the application's base directory. OnUninstall
            // deletes that InstallLog folder.
            get { return LongPath.Combine(AppContext.BaseDirectory, InstalLogSubfolderWithLogFile); }
        }

        public const string InstalLogSubfolderWithLogFile = "InstallLog\\Log.fclog";

        /// <summary>
        /// Reads LangID under the product's General key in HKLM. A 64-bit process reads the 64-bit
        /// view through Win32.RegGetValue. A 32-bit process uses Registry.GetValue, with a path
        /// that starts with the HKEY_LOCAL_MACHINE key name. Any exception or missing value yields
        /// en.
        /// </summary>
        string GetInstallTimeLanguage()
        {
            string lang = null;
            try
            {
                if (IntPtr.Size == 8)
                    lang = Win32.RegGetValue(RegistryHive.LocalMachine, zenbeZoKeyName + "\\" + appname + "\\General", "LangID", "en", RegistryView.Registry64) as string;
                else
                    lang = Registry.GetValue(Registry.LocalMachine + "\\" + zenbeZoKeyName + "\\" + appname + "\\General", "LangID", null) as string;
            }
            catch { }
            return lang ?? "en";
        }

        /// <summary>
        /// Returns early with a failure code if the install data or shared settings cannot be
        /// written, if Custom.pkg cannot be extracted, if the script folder cannot be created, or
        /// if OnExtractAdditionalFile fails. Update-check and activation problems are only logged.
        /// </summary>
        public virtual RC OnInstallImpl(AppLogger log, bool doSilentActivation, bool checkForUpdates, string versionInfoTextLink,
            UserResourceShareMode def_activationMode, UserResourceShareMode def_settingsMode, bool newRegkeyFormat)
        {
            log.Info(string.Format("Installation: silent activation: {0}, check for updates: {1}", doSilentActivation, checkForUpdates));

            // The false for forAllUsers is provisional, since ValidateKey replaces it from the
            // resolved activation mode.
            var acts = new Activation_Silent(this.appname, this.versionMajor, this.versionMinor, false, log, newRegkeyFormat);

            UserResourceShareMode activationMode, settingsMode;
            bool needActivation;
            string serial;
            // ResValid is kept for the silent-activation step. The modes and serial are stored on
            // the helper even when invalid, so a rejected serial leaves the caller's defaults in
            // place.
            bool ResValid = acts.ValidateKey(
                out activationMode, out settingsMode, out needActivation, def_activationMode, def_settingsMode, out serial);

            this.ActivationMode = activationMode;
            this.SettingsMode = settingsMode;
            this.Serial = serial;

            // The short message appears only when activation is needed and both modes equal the
            // defaults, as with a serial that ValidateSerial rejects. Otherwise the defaults are
            // printed beside the actual values.
            if (needActivation && this.ActivationMode == def_activationMode && this.SettingsMode == def_settingsMode)
                log.Info(string.Format("Activation: {0} mode: {1}, Settings mode: {2}. This is default for \"{3}\".",
                    needActivation ? "Yes" : "No", this.ActivationMode, this.SettingsMode, appname));
            else
                log.Info(string.Format("Activation: {0} mode: {1}, Settings mode: {2}. Default: Yes, {3}, {4}.",
                    needActivation ? "Yes" : "No", this.ActivationMode, this.SettingsMode, def_activationMode, def_settingsMode));

            // A fresh Install section is built on each run. OnSave_InstallInfoData merges it into
            // the saved record. The Custom.pkg step may add entries and save again.
            installIni = new IniFile();

            installIni.SetBool("Install", "CheckForUpdates", checkForUpdates);
            installIni.SetString("Install", "Language", GetInstallTimeLanguage());
            installIni.SetBool("Install", "KeepPrevInstallationSettings", keepPrevInstallationSettings);
            installIni.SetString("Install", "ImportSettingsFrom", importSettingsFrom);
            // Nullable options are written only when set, so an unset option leaves no entry.
            if (keepSourceFilesAvailableForEditing.HasValue) installIni.SetBool("Install", "UseCopyOfTheSourceFile", keepSourceFilesAvailableForEditing.Value);
            if (collectUsageMetrics.HasValue) installIni.SetBool("Install", "CollectUsageMetrics", collectUsageMetrics.Value);
            // The DateTime.ToBinary value is stored as 16 upper-case hex digits.
            installIni.SetLong("Install", "InstallTime", DateTime.Now.ToBinary(), "{0:X16}");

            // Lets a derived class add its own entries before the record is saved.
            OnFillInstallIni?.Invoke(installIni);

            //--------------------------------------------------------------------------------------------
            var r = SaveToFile();
            if (r != RC.Success)
            {
                // The alert uses a native message box when a console window exists and RichMsgBox
                // otherwise. The style value 0x10 matches the Win32 MB_ICONERROR flag.
                if (SystemConsole.HasConsoleHWND())
                    Win32.MsgBox("Severe error (Write install info error!). Please, reinstall " + appname, "Alert", 0x10);
                else
                    Utils.Controls.RichMsgBox.Show(
                        "Severe error (Write install info error!). Please, reinstall " + appname
                        , "Alert", Utils.Controls.RichMsgBox.ButtonKind.OK, MessageBoxImage.Error);
                log.Fatal("InstallationHelper create .ini error");
                return RC.COULD_NOT_CREATE_ENTRY;
            }
            log.Ok("Installation data created");

            //--------------------------------------------------------------------------------------------
            if (this.OneSettingForAllUsers)
            {
                var iniDir = new AppIniDirectory(this.OneSettingForAllUsers, appname);
                // ClearSettingsFolderOnInstall is virtual. A non-null details text from an
                // override replaces the default success message.
                if (ClearSettingsFolderOnInstall(iniDir, log, out var details))
                {
                    if (details != null) log.Ok(details);
                    else log.Ok("Folder \"" + iniDir.FolderPath + "\" cleared");
                }
                else log.Error("Clear folder \"" + iniDir.FolderPath + "\" failed");

                string outinfo = "";
                r = iniDir.OnInstall(ref outinfo);
                if (r != RC.Success)
                {
                    if (SystemConsole.HasConsoleHWND())
                        Win32.MsgBox("Installation error: " + r.GetDescription() + "\n" + outinfo + "\n", "Alert", 0x10);
                    else
                        Utils.Controls.RichMsgBox.Show("Installation error: " + r.GetDescription() + "\n" + outinfo + "\n"
                            , "Alert", Utils.Controls.RichMsgBox.ButtonKind.OK, MessageBoxImage.Error);
                    log.Fatal("Installation error: " + r.GetDescription() + "\n" + outinfo);
                    return RC.COULD_NOT_CREATE_ENTRY;
                }

                log.Ok("App settings created");
            }

            //--------------------------------------------------------------------------------------------
            if (checkForUpdates)
            {
                // The response is discarded. An exception is logged and does not stop
                // installation.
                try { new WebClientEx().GetFile(out var d, versionInfoTextLink, this.GetUserAgent()); log.Ok("SEO Ok"); }
                catch (Exception ex) { log.Error("SEO err: " + ex.ToString()); }
            }


            // Any earlier Serial value is removed first. It is rewritten only when ValidateKey
            // returned a non-empty serial, so an empty serial leaves no value.
            Win32.RemoveRegEntry(RegistryHive.LocalMachine, zenbeZoKeyName + "\\" + appname, "Serial", RegistryView.Default);//Удаляем вендорный ключ
            if (!this.Serial.IsNullOrEmpty()) Registry.SetValue(Registry.LocalMachine + "\\" + zenbeZoKeyName + "\\" + appname, "Serial", this.Serial);
            log.Ok("Registry completed");

            //--------------------------------------------------------------------------------------------
            if (doSilentActivation)
            {
                // While activation runs, output is redirected under a new error record. On
                // success, log.Set receives the saved target and the completion text.
                // RestoreOutput then runs after both the valid and the invalid branch.
                var oldlog = log.RedirectOutputTo(log.NewRec_Error("Silent activation failed"));
                if (ResValid)
                {
                    // The user agent combines the app name, version numbers and a short build
                    // timestamp.
                    if (acts.TryDoSilentActivation(this.Serial, Activation.GetUserAgent(appname, this.versionMajor, this.versionMinor, Func.GetBuildNumberAsShortTimestamp())))
                        log.Set(oldlog, "Silent activation completed");
                }
                else
                    log.Warning("Invalid registration key \"" + this.Serial + "\"");
                log.RestoreOutput(oldlog);
            }

            //--------------------------------------------Custom.pkg check
            var appbase = AppContext.BaseDirectory;
            var pkgFileName = appbase + "\\Custom.pkg";
            // Custom.pkg beside the executable is optional. On success, its extracted entries are
            // routed by name, then the package and the temp folder are deleted.
            if (FSExtensions.FileExists(pkgFileName))
            {
                log.Info("Applying Custom.pkg");

                var tempdir = FSExtensions.GetUniqueFolder(LongPath.GetTempPath(), this.appname);
                List<Archive.Entry> innerFiles = null;
                if ((r = Archive.ExtractFilesByMaskTo(pkgFileName, tempdir, ref innerFiles)) != RC.Success)
                {
                    log.Error("Custom.pkg extract error"); return r;
                }

                // Target for cs-scripts entries. It is created before the loop, and a failure
                // aborts with CreateFolderFailed.
                var tsksDocType = TaskProcessor.Common.GetCsScriptFolder();
                if (!FSExtensions.CreateFolder_Logged(tsksDocType, log)) return RC.CreateFolderFailed;

                int cnt = 0; bool bIniChanged = false;
                // A file named Custom.ini (any case) becomes the settings file. Paths containing
                // cs-scripts go to the script folder, and paths containing extutils go to the base
                // directory. p holds the written path, or stays null for unmatched entries.
                foreach (var w in innerFiles)
                {
                    string p = null;
                    if (Path.GetFileName(w.path).Equals("Custom.ini", StringComparison.OrdinalIgnoreCase))
                    {
                        var qq = new AppIniDirectory(OneSettingForAllUsers, this.appname);
                        // The package's Custom.ini is saved at the regular settings path with its
                        // write time set three hours back. An Interface/Customer entry is copied
                        // into installIni's Install section, which is what IsCustomInstallation
                        // checks.
                        if (qq.LoadFromFile(w.path) && !qq.FilePath.IsNullOrEmpty())
                        {
                            qq.SaveToFile(qq.FilePath);
                            LongFile.TrySetLastWriteTime(qq.FilePath, DateTime.Now - TimeSpan.FromHours(3));

                            p = qq.FilePath;
                            if (qq.EntryExists("Interface", "Customer"))
                            {
                                installIni.CopyEntryFrom(qq, "Interface", "Install", "Customer");
                                bIniChanged = true;
                            }
                        }
                    }
                    else if (w.path.IndexOf("cs-scripts", StringComparison.OrdinalIgnoreCase) != -1)
                    {
                        FSExtensions.CopyFile(w.path, p = tsksDocType + "\\" + Path.GetFileName(w.path));
                    }
                    else if (w.path.IndexOf("extutils", StringComparison.OrdinalIgnoreCase) != -1)
                    {
                        // Each copied utility is recorded under a numbered key, so two utilities
                        // yield ExtUtils_0 and ExtUtils_1. OnUninstall reads these keys to delete
                        // the files.
                        if (FSExtensions.CopyFile(w.path, p = LongPath.Combine(appbase, LongPath.GetFileName(w.path))))
                        {
                            installIni.SetString("Install", "ExtUtils_" + cnt++, LongPath.GetFileName(w.path));
                            bIniChanged = true;
                        }
                    }

                    // Each written path goes to the optional hook, and a missing hook counts as
                    // success. The first non-success result is returned at once, before the
                    // package and temp folder are deleted.
                    if (p != null)
                        if ((r = OnExtractAdditionalFile?.Invoke(p, log) ?? RC.Success) != RC.Success)
                            return r;
                }

                // Saved again only when Custom.ini or extutils changed installIni, so those
                // entries reach the install record.
                if (bIniChanged) SaveToFile();
                FSExtensions.DeleteFile(pkgFileName);
                FSExtensions.DeleteFolder(tempdir);

                log.Ok("Custom.pkg completed");
            }

            log.Ok("Installation completed");

            return RC.Success;
        }

        /// <summary>
        /// The default clears the folder and leaves details null. Overrides may return their own
        /// success text through details.
        /// </summary>
        protected virtual bool ClearSettingsFolderOnInstall(AppIniDirectory inidir, XmlLogger log, out string details)
        {
            details = null;
            return inidir.ClearFolder_Logged(log);
        }

        /// <summary>
        /// Stores Desktop as the app type, the version numbers and both share modes as bytes, and
        /// Def_TrialPeriodDays as the trial length. CfgFlags is set to 1 when useabc is set, and
        /// installIni is appended once it has been built.
        /// </summary>
        public override void OnSave_InstallInfoData(ref InstallInfoData iinfo, IniFile ini)
        {
            iinfo.appType = AppType.Desktop; iinfo.appVersionMajor = (byte)this.versionMajor; iinfo.appVersionMinor = (byte)this.versionMinor;
            iinfo.activationMode = (byte)this.ActivationMode; iinfo.settingsMode = (byte)this.SettingsMode;
            iinfo.trialPeriodDays = (short)Def_TrialPeriodDays;
            if (this.useabc) ini.SetLong("General", "CfgFlags", 1);

            if (this.installIni != null)
                ini.Add(this.installIni, true);
        }

        /// <summary>
        /// Every exception is swallowed, so a failing step silently skips the steps after it. The
        /// modes and serial are recovered through ValidateKey with special-server defaults before
        /// registration is revoked.
        /// </summary>
        public virtual void OnUninstall(bool newRegkeyFormat, string versionInfoTextLink, string uninstallLink)
        {
            try
            {
                var actsilent = new Activation_Silent(this.appname, this.versionMajor, this.versionMinor, false, new XmlLogger(), newRegkeyFormat);
                actsilent.ValidateKey(out var activationMode, out var settingsMode, out _, UserResourceShareMode.SeparateData_SpecialServerMode, UserResourceShareMode.SeparateData_SpecialServerMode, out var serial);

                this.ActivationMode = activationMode;
                this.SettingsMode = settingsMode;
                this.Serial = serial;
                actsilent.TryToRevokeRegistration(GetUserAgent(), out var _);

                var appbase = AppContext.BaseDirectory;
                FSExtensions.DeleteFolder(LongPath.Combine(appbase, "InstallLog"));
                FSExtensions.DeleteFolder(LongPath.Combine(appbase, "cs-scripts"));

                var q = base.GetPath();
                // The ExtUtils_ entries written at install time name the copied utilities to
                // delete. If FromFile yields null, nothing is deleted.
                var uu = IniFile.FromFile(q)?.GetStringEntriesList("Install", "ExtUtils_");
                if (!uu.IsNullOrEmpty())
                {
                    foreach (var t in uu)
                        FSExtensions.DeleteFile(LongPath.Combine(appbase, t));
                }
                FSExtensions.DeleteFile(q);
                new WebClientEx().GetFile(out var _, versionInfoTextLink, this.GetUserAgent());

                // Product keys are removed from both hives in the default view. A 64-bit process
                // also removes them from the 64-bit view.
                Win32.RemoveRegSubKeys(RegistryHive.LocalMachine, zenbeZoKeyName, appname, RegistryView.Default);
                Win32.RemoveRegSubKeys(RegistryHive.CurrentUser, zenbeZoKeyName, appname, RegistryView.Default);
                if (IntPtr.Size == 8)
                {
                    Win32.RemoveRegSubKeys(RegistryHive.LocalMachine, AppInstallationHelper.zenbeZoKeyName, appname, RegistryView.Registry64);
                    Win32.RemoveRegSubKeys(RegistryHive.CurrentUser, AppInstallationHelper.zenbeZoKeyName, appname, RegistryView.Registry64);
                }
            }
            catch { }
        }

        internal UserResourceShareMode ActivationMode { get; set; } = UserResourceShareMode.SeparateData_NormalMode;
        internal UserResourceShareMode SettingsMode { get; set; } = UserResourceShareMode.SeparateData_NormalMode;

        /// <summary>
        /// Both separate-data modes mean per-user settings. Every other mode counts as one shared
        /// setting, which makes OnInstallImpl prepare the common settings folder.
        /// </summary>
        internal bool SeparateSettingForEachUser
        {
            get { return SettingsMode == UserResourceShareMode.SeparateData_NormalMode || SettingsMode == UserResourceShareMode.SeparateData_SpecialServerMode; }
        }

        internal bool OneSettingForAllUsers
        {
            get { return !SeparateSettingForEachUser; }
        }

        /// <summary>
        /// Same rule as Activation_Silent.ActivationForEachUser: special-server separate data is
        /// per-user only on Windows Server.
        /// </summary>
        internal bool ActivationForEachUser
        {
            get
            {
                if (ActivationMode == UserResourceShareMode.SeparateData_NormalMode) return true;
                if (ActivationMode == UserResourceShareMode.SeparateData_SpecialServerMode && OSVersionInfo.IsWindowsServer()) return true;
                return false;
            }
        }

        internal bool OneActivationForAllUsers
        {
            get { return !ActivationForEachUser; }
        }

        /// <summary>
        /// Trial values come from iinfo as loaded by CheckInstallIntegrity. With a 14-day trial and
        /// 10 days since install, TrialDaysLeft is 4 and TrialExceeded is false. From day 14 on,
        /// IsTrial is false.
        /// </summary>
        internal bool IsTrial { get { return iinfo.appType == AppType.Trial && !TrialExceeded; } }
        /// <summary>
        /// Counts whole elapsed days from the installTime stored in ToBinary form.
        /// </summary>
        public int DaysFromInstall { get { return (DateTime.Now - DateTime.FromBinary((long)this.iinfo.installTime)).Days; } }
        public int TrialDaysLeft { get { return this.iinfo.trialPeriodDays - DaysFromInstall; } }
        public bool TrialExceeded { get { return DaysFromInstall >= this.iinfo.trialPeriodDays; } }
        /// <summary>
        /// True when the Install section holds a Customer entry, which the Custom.ini step copies
        /// in.
        /// </summary>
        public bool IsCustomInstallation { get { return this.loadedIni.GetString("Install", "Customer", null) != null; } }



        private const string zenbeZoKeyName = "Software\\zenbeZo";

        private IniFile installIni;

        internal bool? keepSourceFilesAvailableForEditing;
        internal bool? collectUsageMetrics;
        internal bool keepPrevInstallationSettings;
        internal string importSettingsFrom;


        /// <summary>
        /// OnSave_InstallInfoData copies this into each saved record as trialPeriodDays. Derived
        /// classes may change it.
        /// </summary>
        public int Def_TrialPeriodDays { get; protected set; } = 14;


        /// <summary>
        /// Loads the saved record into iinfo. On failure, errMsg joins the first error line (or
        /// Error:), the code description and a reinstall hint. On success, it restores cfgFlags,
        /// both share modes and the two settings-import options.
        /// </summary>
        public RC CheckInstallIntegrity(out string errMsg)
        {
            errMsg = "";
            this.iinfo = new InstallInfoData();
            var r = LoadFromFile(out this.iinfo, out var firstErrLine);
            if (r != RC.Success)
            {
                if (firstErrLine.IsNullOrEmpty()) firstErrLine = "Error:";
                errMsg = firstErrLine + "\n" + r.GetDescription() + "\n\n" + "Please, reinstall " + this.appname;

                return RC.COULD_NOT_CREATE_ENTRY;
            }

            this.cfgFlags = (ulong)this.loadedIni.GetLong("General", "CfgFlags", 0);

            this.ActivationMode = (UserResourceShareMode)this.iinfo.activationMode;
            this.SettingsMode = (UserResourceShareMode)this.iinfo.settingsMode;

            keepPrevInstallationSettings = loadedIni.GetBool("Install", "KeepPrevInstallationSettings", false);
            importSettingsFrom = loadedIni.GetString("Install", "ImportSettingsFrom", "");

            return RC.Success;
        }


        private readonly string appname;
        private readonly string installationFilename;
        private readonly int versionMajor;
        private readonly int versionMinor;
        internal bool useabc;
        internal InstallInfoData iinfo;

        /// <summary>
        /// Read from General/CfgFlags by CheckInstallIntegrity. Install writes 1 there only when
        /// useabc is set.
        /// </summary>
        public ulong cfgFlags;

        /// <summary>
        /// Optional hooks for derived classes. One adds install entries before saving; the other
        /// handles each file written from Custom.pkg and can abort with a non-success code.
        /// </summary>
        protected Action<IniFile> OnFillInstallIni = null;
        protected Func<string, XmlLogger, RC> OnExtractAdditionalFile = null;


        /// <summary>
        /// Passes the app name and installation file name to InstallInfo, with an empty string
        /// between them.
        /// </summary>
        public AppInstallationHelper(string appname, int versionMajor, int versionMinor, bool useabc, string installationFilename)
            : base(appname, "", installationFilename)
        {
            this.appname = appname; this.installationFilename = installationFilename;
            this.versionMajor = versionMajor; this.versionMinor = versionMinor; this.useabc = useabc;
        }

        /// <summary>
        /// Sent with the version-info request during install and uninstall and with registration
        /// revocation.
        /// </summary>
        internal abstract string GetUserAgent();
    }
}

/*
 * Installs, checks and uninstalls an application that records its install data in an ini file
 * managed by the InstallInfo base class. OnInstall opens an install log and delegates to
 * OnInstallImpl, which builds installIni, saves it, creates the shared settings folder when
 * needed, updates the registry and applies an optional Custom.pkg. OnSave_InstallInfoData merges
 * installIni and the edition, version and mode fields into the saved data. CheckInstallIntegrity
 * loads that data back into iinfo and the option fields; the trial properties read iinfo, so it
 * must run before them. Subclasses take part through GetUserAgent and the OnFillInstallIni and
 * OnExtractAdditionalFile hooks.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using System.IO;

namespace Utils
{
    public abstract class AppInstallationHelper : InstallInfo
    {
        public const string InstalLogSubfolderWithLogFile = @"InstallLog\Log.fclog";

        /// <summary>
        /// Null means the option was not chosen, and no ini entry is written for it.
        /// </summary>
        internal bool? keepSourceFilesAvailableForEditing = null;
        internal bool? collectUsageMetrics = null;
        internal bool keepPrevInstallationSettings = false;
        internal string importSettingsFrom;

        /// <summary>
        /// Read from General/CfgFlags by CheckInstallIntegrity; OnSave_InstallInfoData writes 1
        /// there when useabc is set.
        /// </summary>
        public ulong cfgFlags;

        const string zenbeZoKeyName = @"Software\zenbeZo";

        /// <summary>
        /// Built by OnInstallImpl and merged into the saved ini by OnSave_InstallInfoData when it
        /// is not null.
        /// </summary>
        IniFile installIni;
        internal InstallInfoData iinfo;
        readonly string appname;
        readonly string installationFilename;
        readonly int versionMajor;
        readonly int versionMinor;
        internal bool useabc;

        /// <summary>
        /// Lets a subclass add entries to installIni before it is first saved.
        /// </summary>
        protected Action<IniFile> OnFillInstallIni;
        /// <summary>
        /// Called for each file taken from Custom.pkg; any RC other than SUCCESS stops the package
        /// step and becomes the install result.
        /// </summary>
        protected Func<string, XmlLogger, RC> OnExtractAdditionalFile;

        internal abstract string GetUserAgent();

        /// <summary>
        /// True for SharedPerMachine and SharedPerServer, so with the default SharedPerMachine,
        /// OneSettingForAllUsers is false and OnInstallImpl skips the shared settings folder.
        /// </summary>
        internal bool SeparateSettingForEachUser
            => SettingsMode == UserResourceShareMode.SharedPerMachine || SettingsMode == UserResourceShareMode.SharedPerServer;
        internal bool OneSettingForAllUsers
            => !SeparateSettingForEachUser;
        /// <summary>
        /// SharedPerMachine always gives per-user activation; SharedPerServer gives it only on
        /// Windows Server.
        /// </summary>
        internal bool ActivationForEachUser
            => ActivationMode == UserResourceShareMode.SharedPerMachine ||
                (ActivationMode == UserResourceShareMode.SharedPerServer && OSVersionInfo.IsWindowsServer());
        internal bool OneActivationForAllUsers
            => !ActivationForEachUser;

        internal UserResourceShareMode ActivationMode { get; set; } = UserResourceShareMode.SharedPerMachine;
        internal UserResourceShareMode SettingsMode { get; set; } = UserResourceShareMode.SharedPerMachine;

        public int Def_TrialPeriodDays { get; protected set; } = 14;

        /// <summary>
        /// False for Free data, and also for Trial data once the trial period has run out.
        /// </summary>
        internal bool IsTrial => iinfo.appType == AppType.Trial && !TrialExceeded;
        /// <summary>
        /// The stored value is a DateTime.ToBinary result, and only whole elapsed days count.
        /// Example: installed 14 days and 3 hours ago gives 14; with trialPeriodDays 14,
        /// TrialDaysLeft is 0 and TrialExceeded is true.
        /// </summary>
        public int DaysFromInstall => (DateTime.Now - DateTime.FromBinary((long)iinfo.installTime)).Days;
        public int TrialDaysLeft => iinfo.trialPeriodDays - DaysFromInstall;
        public bool TrialExceeded => DaysFromInstall >= iinfo.trialPeriodDays;
        /// <summary>
        /// OnInstallImpl copies this Install/Customer entry from a Custom.ini found in Custom.pkg.
        /// </summary>
        public bool IsCustomInstallation => loadedIni.GetString("Install", "Customer", null) != null;

        public AppInstallationHelper(string appname, int versionMajor, int versionMinor, bool useabc, string installationFilename)
          : base(appname, "", installationFilename)
        {
            this.appname = appname;
            this.installationFilename = installationFilename;
            this.versionMajor = versionMajor;
            this.versionMinor = versionMinor;
            this.useabc = useabc;
        }

        /// <summary>
        /// The log sits under the application base folder; OnUninstall deletes the whole InstallLog
        /// folder.
        /// </summary>
        public string InstallLogPath => LongPath.Combine(AppContext.BaseDirectory, InstalLogSubfolderWithLogFile);

        /// <summary>
        /// Wraps the install in a log opened both in the app folder and in local app data.
        /// Exceptions are logged and reported as E_OPERAION_UNSUCCESSFUL; a
        /// failing RC from OnInstallImpl is passed through.
        /// </summary>
        public RC OnInstall(bool doSilentActivation, bool checkForUpdates, string versionInfoTextLink,
                                            UserResourceShareMode def_activationMode,
                                            UserResourceShareMode def_settingsMode,
                                            bool newRegkeyFormat)
        {
            AppLogger log = null;
            try
            {
                // The AppComment text is fixed, whatever edition a subclass installs.
                log = new AppLogger(appname) { VerMajor = versionMajor, VerMinor = versionMinor, AppComment = "free version" };
                log.Loc = FileLogger.Location.BothAppDirAndLocalAppData;
                // Both out values from Open are discarded.
                log.Open(InstallLogPath, out _, out _);
                log.PrintHeader();

                return OnInstallImpl(log, doSilentActivation, checkForUpdates, versionInfoTextLink,
                                            def_activationMode, def_settingsMode,
                                            newRegkeyFormat);
            }
            catch (Exception ex)
            {
                // After the exception is logged, control goes through finally and the method
                // returns E_OPERAION_UNSUCCESSFUL.
                log?.Error(ex.ToString());
            }
            finally
            {
                // Runs on the success path as well, after OnInstallImpl has returned, so the
                // footer closes every log this method opens.
                log?.PrintFooter();
                log?.Close();
            }
            return RC.E_OPERAION_UNSUCCESSFUL;
        }

        public virtual RC OnInstallImpl(AppLogger log, bool doSilentActivation, bool checkForUpdates,
                                        string versionInfoTextLink,
                                        UserResourceShareMode def_activationMode,
                                        UserResourceShareMode def_settingsMode,
                                        bool newRegkeyFormat)
        {
            // Runs the install steps in order, and any failing step returns early: save install
            // data, create shared settings, check for updates, update the registry, then apply
            // Custom.pkg.
            log.Info($"Installation: silent activation: {doSilentActivation}, check for updates: {checkForUpdates}");
            
            ActivationMode = def_activationMode;
            SettingsMode = def_settingsMode;
            // Serial is cleared here; the registry step writes it back only if it is non-empty by
            // then.
            Serial = "";
            if (SettingsMode != def_settingsMode)
            {
                log.Info($"Settings mode={SettingsMode}. Default: {def_settingsMode}.");
            }
            else
                log.Info($"Settings mode={SettingsMode}. This is default for \"{appname}\".");
            
            // Starts a new set of install entries each run; nothing is carried over from an
            // earlier install file.
            installIni = new IniFile();

            installIni.SetBool("Install", "CheckForUpdates", checkForUpdates);
            installIni.SetString("Install", "Language", GetInstallTimeLanguage());
            // Install Options
            installIni.SetBool("Install", "KeepPrevInstallationSettings", keepPrevInstallationSettings);
            installIni.SetString("Install", "ImportSettingsFrom", importSettingsFrom);
            if (keepSourceFilesAvailableForEditing.HasValue)
                installIni.SetBool("Install", "UseCopyOfTheSourceFile", keepSourceFilesAvailableForEditing.Value);
            if (collectUsageMetrics.HasValue)
                installIni.SetBool("Install", "CollectUsageMetrics", collectUsageMetrics.Value);
            // Stores the current time as its DateTime.ToBinary value in 16 hex digits.
            installIni.SetLong("Install", "InstallTime", DateTime.Now.ToBinary(), format: "{0:X16}");

            OnFillInstallIni?.Invoke(installIni);
            // If the save fails, the error is shown in a Win32 message box when a console window
            // exists, or a WPF box otherwise, and the install stops.
            if (SaveToFile() != RC.SUCCESS)
            {
                if (SystemConsole.HasConsoleHWND())
                {
                    Win32.MsgBox($"Severe error (Write install info error!). Please, reinstall {appname}",
                        "Alert", Win32.MB_OK | 0x00000010u);
                }
                else
                {
                    Utils.Controls.RichMsgBox.Show($"Severe error (Write install info error!). Please, reinstall {appname}", "Alert", Utils.Controls.RichMsgBox.ButtonKind.OK, System.Windows.MessageBoxImage.Error);
                }
                log.Fatal("InstallationHelper create .ini error");
                return RC.CFG_CANT_WRITE_TO_FILE;
            }
            log.Ok("Installation data created");

            string appDir, appIniName;

            // create ini folder first
            if (OneSettingForAllUsers)
            {
                var installationHelper = new AppInstallationHelper.AppIniDirectory(OneSettingForAllUsers, appname);
                if (ClearSettingsFolderOnInstall(installationHelper, log, out string details))
                {
                    // Null details tells the caller to log its default "cleared" message.
                    if (details != null)
                        log.Ok(details);
                    else
                        log.Ok($"Folder \"{installationHelper.FolderPath}\" cleared");
                }
                else
                {
                    log.Error($"Clear folder \"{installationHelper.FolderPath}\" failed");
                }

                string errorMessage = null;
                RC rc = installationHelper.OnInstall(ref errorMessage);
                if ( rc != RC.SUCCESS)
                {
                    if (SystemConsole.HasConsoleHWND())
                    {
                        Win32.MsgBox($"Installation error: {rc.GetDescription()}\n{errorMessage}\n",
                            "Alert", Win32.MB_OK | 0x00000010u);
                    }
                    else
                    {
                        Utils.Controls.RichMsgBox.Show($"Installation error: {rc.GetDescription()}\n{errorMessage}\n", "Alert", Utils.Controls.RichMsgBox.ButtonKind.OK, System.Windows.MessageBoxImage.Error);
                    }
                    log.Fatal($"Installation error: {rc.GetDescription()}\n{errorMessage}");
                    return RC.CFG_CANT_WRITE_TO_FILE;
                }
                log.Ok("App settings created");
            }

            // seo
            if (checkForUpdates)
            {
                try
                {
                    new WebClientEx().GetFile(out string _, versionInfoTextLink, GetUserAgent());
                    log.Ok("SEO Ok");
                }
                catch (Exception ex)
                {
                    log.Error($"SEO err: {ex}");
                }
            }

            // The old Serial value is always removed first, so an empty Serial leaves no value
            // behind.
            Win32.RemoveRegEntry(RegistryHive.LocalMachine, $@"{zenbeZoKeyName}\{appname}", "Serial", RegistryView.Default);
            if(!Serial.IsNullOrEmpty())
                Registry.SetValue($"{Registry.LocalMachine}\\{zenbeZoKeyName}\\{appname}", "Serial", Serial);

            log.Ok("Registry completed");

                // Custom.pkg is optional and is read only from the application base folder.
                appDir = AppContext.BaseDirectory;
                appIniName = $"{appDir}\\Custom.pkg";
                
                if (FSExtensions.FileExists(appIniName))
                {
                    log.Info("Applying Custom.pkg");

                    // Entries are extracted into a new unique temp folder named after the app, and
                    // outFiles receives their paths.
                    string srcDir = FSExtensions.GetUniqueFolder(LongPath.GetTempPath(), appname, true);
                    List<Archive.Entry> outFiles = null;
                    RC rc = Archive.ExtractFilesByMaskTo(appIniName, srcDir, ref outFiles, new Archive.ExtractFilesParam());
                    if (rc != RC.SUCCESS)
                    {
                        log.Error("Custom.pkg extract error");
                        // Returns the extraction RC unchanged, leaving Custom.pkg in place.
                        return rc;
                    }

                    string destDir = TaskProcessor.Common.GetCsScriptFolder();
                    if (!FSExtensions.CreateFolder_Logged(destDir, log))
                        return RC.E_OPERAION_UNSUCCESSFUL;

                    int extUtilsN = 0;
                    bool customIniProcessed = false;
                    // Each entry is checked in this order: a file named Custom.ini, then a path
                    // containing "cs-scripts", then a path containing "extutils". The first match
                    // wins, so a Custom.ini inside cs-scripts is treated as settings.
                    foreach (var ent in outFiles)
                    {
                        string visitedFilepath = null;
                        if (Path.GetFileName(ent.path).Equals("Custom.ini", StringComparison.InvariantCultureIgnoreCase))
                        {
                            var installationHelper = new AppInstallationHelper.AppIniDirectory(OneSettingForAllUsers, appname);
                            // The package's Custom.ini becomes the app settings file, and its
                            // write time is set three hours back.
                            if (installationHelper.LoadFromFile(ent.path) && !installationHelper.FilePath.IsNullOrEmpty())
                            {
                                ((IniFile)installationHelper).SaveToFile(installationHelper.FilePath);
                                LongFile.TrySetLastWriteTime(installationHelper.FilePath, DateTime.Now - TimeSpan.FromHours(3)); // crutch
                                visitedFilepath = installationHelper.FilePath;

                                // Moves the Interface/Customer entry into Install/Customer, which
                                // makes IsCustomInstallation true after the resave.
                                if (installationHelper.EntryExists("Interface", "Customer", -1))
                                {
                                    installIni.CopyEntryFrom(installationHelper, "Interface", "Install", "Customer");
                                    customIniProcessed = true;
                                }
                            }
                        }
                        else if (ent.path.IndexOf("cs-scripts", 0, StringComparison.InvariantCultureIgnoreCase) != -1)
                        {
                            // The copy result is not checked; the target path still goes to the
                            // hook.
                            FSExtensions.CopyFile(ent.path, visitedFilepath = destDir + @"\" + Path.GetFileName(ent.path), FSExtensions.CopyFileMode.Default);
                        }
                        else if (ent.path.IndexOf("extutils", 0, StringComparison.InvariantCultureIgnoreCase) != -1)
                        {
                            // Only successful copies get an entry, numbered from 0: two utilities
                            // give ExtUtils_0 and ExtUtils_1. OnUninstall deletes the files listed
                            // under the ExtUtils_ prefix.
                            if (FSExtensions.CopyFile(ent.path, visitedFilepath = LongPath.Combine(appDir, LongPath.GetFileName(ent.path)),
                                FSExtensions.CopyFileMode.Default))
                            {
                                installIni.SetString("Install", $"ExtUtils_{extUtilsN++}", LongPath.GetFileName(ent.path));
                                customIniProcessed = true;
                            }
                        }
                        // Entries that match no category are skipped; the first failing hook
                        // result returns at once, leaving the temp folder and Custom.pkg in place.
                        if (visitedFilepath != null)
                        {
                            RC rcOnExtractAdditionalFileRes = OnExtractAdditionalFile?.Invoke(visitedFilepath, log) ?? RC.SUCCESS;
                            if (rcOnExtractAdditionalFileRes != RC.SUCCESS)
                                return rcOnExtractAdditionalFileRes;
                        }
                    }
                    // Saves again so the Customer and ExtUtils entries reach the install file.
                    if(customIniProcessed)
                        SaveToFile();
                    // cleaning
                    FSExtensions.DeleteFile(appIniName);
                    FSExtensions.DeleteFolder(srcDir);

                    log.Ok("Custom.pkg completed");
                }
                log.Ok("Installation completed");

            return RC.SUCCESS;
        }

        /// <summary>
        /// Subclasses can override this and set details to replace the default log message.
        /// </summary>
        protected virtual bool ClearSettingsFolderOnInstall(AppIniDirectory inidir, XmlLogger log, out string details)
        {
            details = null;
            return inidir.ClearFolder_Logged(log);
        }

        /// <summary>
        /// Always records the Free app type. The version numbers are cast to byte and the trial
        /// days to short, so larger values are truncated.
        /// </summary>
        public override void OnSave_InstallInfoData(ref InstallInfoData iinfo, IniFile ini)
        {
            iinfo.appType = AppType.Free;
            iinfo.appVersionMajor = (byte)versionMajor;
            iinfo.appVersionMinor = (byte)versionMinor;
            iinfo.activationMode = (byte)ActivationMode;
            iinfo.settingsMode = (byte)SettingsMode;
            iinfo.trialPeriodDays = (short)Def_TrialPeriodDays;
            if (useabc)
                ini.SetLong("General", "CfgFlags", 1L);
            // Merges only when OnInstallImpl has built installIni in this process.
            if(installIni != null)
                ini.Add(installIni, true);
        }

        /// <summary>
        /// The steps run in order inside one catch-all, so any exception silently skips the
        /// remaining steps.
        /// </summary>
        public virtual void OnUninstall(bool newRegkeyFormat, string versionInfoTextLink, string uninstallLink)
        {
            try
            {
                string appDir = AppContext.BaseDirectory;
                FSExtensions.DeleteFolder(LongPath.Combine(appDir, @"InstallLog"));
                FSExtensions.DeleteFolder(LongPath.Combine(appDir, @"cs-scripts"));

                string installationPath = GetPath();
                
                // The ExtUtils_ list is read before the install file is deleted, because that file
                // is its only source.
                List<string> extUtils = IniFile.FromFile(installationPath)?.GetStringEntriesList("Install", "ExtUtils_");
                if (!extUtils.IsNullOrEmpty())
                    foreach(string extUtilsFile in extUtils)
                        FSExtensions.DeleteFile(LongPath.Combine(appDir, extUtilsFile));
                
                FSExtensions.DeleteFile(installationPath);
                
                new WebClientEx().GetFile(out string _, versionInfoTextLink, GetUserAgent());

                Win32.RemoveRegSubKeys(RegistryHive.LocalMachine, zenbeZoKeyName, appname);
                Win32.RemoveRegSubKeys(RegistryHive.CurrentUser, zenbeZoKeyName, appname);
                // A 64-bit process also clears the explicit 64-bit registry views.
                if (IntPtr.Size == 8)
                {
                    Win32.RemoveRegSubKeys(RegistryHive.LocalMachine, zenbeZoKeyName, appname, RegistryView.Registry64);
                    Win32.RemoveRegSubKeys(RegistryHive.CurrentUser, zenbeZoKeyName, appname, RegistryView.Registry64);
                }

                // UninstallLink is written after the subkeys are removed, so it remains under the
                // current user key.
                using (RegistryKey subKey = Registry.CurrentUser.CreateSubKey(@"Software\zenbeZo\" + appname))
                    subKey?.SetValue("UninstallLink", uninstallLink);
            }
            catch { }
        }

        /// <summary>
        /// Any load failure returns CFG_CANT_WRITE_TO_FILE whatever the load RC was; the load RC's
        /// description goes into errMsg, with "Error:" used when no header came back.
        /// </summary>
        public RC CheckInstallIntegrity(out string errMsg)
        {
            errMsg = "";
            iinfo = new InstallInfoData();
            RC rc;
            string header = null;
            if ((rc = LoadFromFile(ref iinfo, ref header)) != RC.SUCCESS)
            {
                if (header.IsNullOrEmpty())
                    header = "Error:";
                errMsg = $"{header}\n{rc.GetDescription()}\n\nPlease, reinstall {appname}";
                return RC.CFG_CANT_WRITE_TO_FILE;
            }
            // On success this restores cfgFlags, both share modes and the install options from the
            // saved data.
            cfgFlags = (ulong)loadedIni.GetLong("General", "CfgFlags");

            ActivationMode = (UserResourceShareMode)iinfo.activationMode;
            SettingsMode = (UserResourceShareMode)iinfo.settingsMode;

            keepPrevInstallationSettings = loadedIni.GetBool("Install", "KeepPrevInstallationSettings");
            importSettingsFrom = loadedIni.GetString("Install", "ImportSettingsFrom", "");

            return RC.SUCCESS;
        }

        /// <summary>
        /// A 64-bit process reads the 64-bit registry view, and a 32-bit process reads the default
        /// view. Read errors are ignored, and a missing value gives "en".
        /// </summary>
        string GetInstallTimeLanguage()
        {
            string LangID = null;
            try
            {
                if (IntPtr.Size == 8)
                    LangID = Win32.RegGetValue(RegistryHive.LocalMachine,
                                    $@"{zenbeZoKeyName}\{appname}\General", "LangID", "en",
                                    RegistryView.Registry64) as string;
                else
                    LangID = Registry.GetValue($@"{Registry.LocalMachine}\{zenbeZoKeyName}\{appname}\General", "LangID", null) as string;
            }
            catch { }
            return LangID ?? "en";
        }

        /// <summary>
        /// Settings go under CommonApplicationData for all users or ApplicationData for one user.
        /// Both the subfolder and the file are named after the app, and Setup runs once these are
        /// set.
        /// </summary>
        public class AppIniDirectory : AppSettings
        {
            public AppIniDirectory(bool forAllUsers, string appname)
            {
                Fid = forAllUsers ? Environment.SpecialFolder.CommonApplicationData : Environment.SpecialFolder.ApplicationData;
                SubFolderName = appname;
                FileName = appname;
                Setup();
            }
        }
    }
}

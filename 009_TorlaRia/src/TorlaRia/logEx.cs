/*
 * Extends the FMLog base to write this application's log file, and sets it up in one of two ways.
 * Before a main window exists it opens a start log under the all-users profile. Once the window
 * exists it opens the regular log in a folder chosen from the install settings.
 * TryAppendStartLogToLogIfAbnormalEnd switches from the first setup to the second and attaches the
 * start log to the new log as a sublog record. Headers gather OCR, disk, .NET,
 * installed-application and printer details. Watching-status lines are written after setup, after
 * a log rollover and whenever hfCore raises OnWatchingChanged. ClearLog builds a fresh header in a
 * memory log and writes its bytes over the truncated file, while recGroup holds a redirected
 * output group that FlushGroup restores before the log is cleared or closed.
 */
namespace TorlaRia
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;
    using System.Text;
    using System.Windows;
    using Utils;
    using Utils.Localization;

    public class LogEx : FMLog
    {
        /// <summary>
        /// Record that output is currently redirected into; FlushGroup restores output from it and
        /// sets it to null, while ClearLog drops it without restoring.
        /// </summary>
        internal XmlLogger.Rec recGroup;
        private readonly App app;
        /// <summary>
        /// Stops ClearLog from running again while a clear is in progress; it is reset in
        /// ClearLog's finally block.
        /// </summary>
        private bool logIsClearing;

        public LogEx(string appname)
            : base(appname)
        {
            this.DefaultFilenamePrefix = "TorlaRia-log";
            this.app = Application.Current as App;
        }

        public void TryAppendStartLogToLogIfAbnormalEnd()
        {
            // Acts only while the current log is the start log configured by Setup with a null
            // window; in every other state the method does nothing.
            if (this.FilenameTemplate == "Start-log." + this.DefaultExt)
            {
                MainWindow mainWindow = (MainWindow)Application.Current.MainWindow;
                if (mainWindow != null)
                {
                    // The record is created while base.Path still points at the start log, and it
                    // is written only after Setup has reopened the log, so it lands in the new
                    // file.
                    XmlLogger.Rec rec = this.NewRec_Details("FMProcessor start log").AddSublogXml(base.Path, null);
                    base.RemoveAtExit = true;
                    // If opening fails at the current folder, the call is retried with the default
                    // folder. The error message then names the directory of the path reported by
                    // the retry, because str2 is overwritten.
                    if (!this.Setup(mainWindow, false, out string str, out string str2))
                    {
                        this.Setup(mainWindow, true, out str, out str2);
                        string str3 = string.Format(T._("Can't create {0} log file.\nPlease, check write access for folder: \"{1}\"\n\n", ""), "TorlaRia", LongPath.GetDirectoryName(str2));
                        this.Error(str3);
                    }
                    base.RemoveAtExit = false;
                    rec.Write();
                }
            }
        }

        public bool Setup(MainWindow mw, bool defaultLocaton, out string errorDetails, out string errorFilepath)
        {
            // A null window selects start-log mode, which always uses the all-users folder and
            // appends a tail to duplicate names instead of renaming them.
            if (mw == null)
            {
                AppLogger.Def_LogFolderTemplate = "%ALLUSERSPROFILE%\\%APPNAME%\\Logs";
                this.LogFolderTemplate = AppLogger.Def_LogFolderTemplate;
                this.FilenameTemplate = "Start-log." + this.DefaultExt;
                this.DupFilenameMode = FileLogger.DuplicateFilenameMode.AddTail;
                return base.OpenAppLog(out errorDetails, out errorFilepath);
            }
            string editionString = App.GetEditionString(this.app.InstallHelper.TrialDaysLeft);
            this.AppComment = string.Format("{0}, Settings: {1}, Built on: {2}", editionString, this.app.InstallHelper.SettingsMode, Func.GetBuildTimeAsString(null));
            this.DupFilenameMode = FileLogger.DuplicateFilenameMode.Rename;
            // For the regular log, existing files are renamed. The default folder depends on
            // OneSettingForAllUsers: the all-users profile when it is set, the per-user profile
            // otherwise.
            AppLogger.Def_LogFolderTemplate = this.app.InstallHelper.OneSettingForAllUsers ? "%ALLUSERSPROFILE%\\%APPNAME%\\Logs" : "%APPDATA%\\%APPNAME%\\Logs";
            // The folder template is overwritten only when defaultLocaton is true; otherwise
            // whatever folder was set earlier is kept.
            if (defaultLocaton)
            {
                this.LogFolderTemplate = AppLogger.Def_LogFolderTemplate;
            }
            this.FilenameTemplate = this.DefaultFilenamePrefix + "." + this.DefaultExt;
            // After closing, the file is renamed to its source name plus a timestamp.
            this.RenameAfterClosingTemplate = "{*SrcFileName} {*Date(yyyy-MM-dd HH-mm-ss)}";
            if (!base.OpenAppLog(out errorDetails, out errorFilepath))
            {
                return false;
            }
            // The header and the watching-status handler are added only after the file has opened;
            // a failed open returns false before either happens.
            this.PrintHeader((string)null, null);
            this.app.hfCore.OnWatchingChanged += new Action<bool>(this.Log_WatchingStatus);
            return true;
        }

        public override void PrintHeader(string extra = null, string extraAppInfo = null)
        {
            // The extra argument is not passed on; the base always receives the FM header in its
            // place, and an activation line is appended to extraAppInfo.
            extraAppInfo += string.Format("\nActivation{0}Not required\n", '\uE009');
            base.PrintHeader(this.GetFMExtraHeaderAsString(), extraAppInfo);
        }

        private string GetFMExtraHeaderAsString()
        {
            StringBuilder builder = new StringBuilder();
            try
            {
                // The WPPM line is written only when OSVersionInfo.VersionNumber is at least 22.
                if ((int)OSVersionInfo.VersionNumber >= 22)
                {
                    builder.Append($"WPPM{'\uE009'}Windows Protected Print Mode: {(Win32.IsWindowsProtectedPrintModeEnabled() ? "Enabled" : "Disabled")}\n");
                }
                if (this.app.hfCore.useOCR)
                {
                    FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(LongPath.GetDirectoryName(Assembly.GetEntryAssembly().Location) + @"\Tesseract.dll");
                    // The presence of the tessdata-fast folder next to the executable selects the
                    // "fast" label; otherwise the label is "proof".
                    bool flag = Utils.FSExtensions.FolderExists(LongPath.GetDirectoryName(Assembly.GetEntryAssembly().Location) + @"\tessdata-fast");
                    builder.Append($"OCR{'\uE009'}Installed, Tesseract {versionInfo.FileMajorPart}.{versionInfo.FileMinorPart}.{versionInfo.FileBuildPart}, {(flag ? "fast" : "proof")}\n");
                }
                else
                {
                    builder.Append($"OCR{'\uE009'}Not installed\n");
                }
            }
            catch
            {
                // Any exception in the try block, including one from the WPPM query, ends up here
                // and produces this same red message.
                builder.Append($"OCR{'\uE009'}<<Span Background=\"Red\">>Tesseract.dll not found!<</Span>>\n");
            }
            builder.Append($"Settings folder:{'\uE009'}{this.app.hfCore.settingsFolder}\n");
            builder.Append($"Processing folder{'\uE009'}\"{this.app.hfCore.ss.processingFolder}\"\n");
            if (GetDiskFreeSpaceInfo(this.app.hfCore.ss.processingFolder, out string str, out ulong num, out ulong num2))
            {
                // Integer percentage: 500 GB total with 123 GB free gives 12300 / 500 = 24%.
                builder.Append($"Disk \"{str}\"{'\uE009'}Total: {num.ByteSize2ShortString()}, Free: {num2.ByteSize2ShortString()} ({(num2 * ((ulong)100L)) / num}%)\n");
            }
            string dotNetVersionListAsString = Win32.GetDotNetVersionListAsString();
            if (dotNetVersionListAsString.IsNullOrEmpty())
            {
                builder.Append("<<Span Background=\"Red\" Foreground=\"White\">>Any .NET not installed<</Span>>\n");
            }
            else
            {
                builder.Append($"Installed .NET versions:{'\uE009'}{dotNetVersionListAsString}\n");
            }
            builder.Append($"Installed Applications:{'\uE009'}\n");
            AppsInfo info = new AppsInfo();
            // Every AppId is queried; only Installed and OutdatedVersion produce a line, so null
            // results and other statuses are skipped.
            foreach (AppId id in Enum.GetValues(typeof(AppId)))
            {
                AppsInfo.AppItemInfo appInfo = info.GetAppInfo(id);
                if (appInfo != null)
                {
                    switch (appInfo.status)
                    {
                        case AppStatus.Installed:
                            builder.Append($"{'\uE009'}{appInfo.fullname}\n");
                            break;

                        case AppStatus.OutdatedVersion:
                            builder.Append($"{'\uE009'}{appInfo.fullname}. This version is not supported! Please contact support for detail.\n");
                            break;
                    }
                }
            }
            // The printer list is appended last, after the installed applications.
            base.LogPrinterList(builder);
            return builder.ToString();
        }

        /// <summary>
        /// Localized one-line disk summary; returns an empty string when capacity can't be read.
        /// </summary>
        public static string GetDiskFreeSpaceInfo(string path)
        {
            string str;
            if (!GetDiskFreeSpaceInfo(path, out str, out ulong num, out ulong num2))
            {
                return "";
            }
            return string.Format(T._("Disk \"{0}\" Total: {1}, Free: {2} ({3}%)", ""), new object[] { str, num.ByteSize2ShortString(), num2.ByteSize2ShortString(), (num2 * 100L) / num });
        }

        public static bool GetDiskFreeSpaceInfo(string path, out string disk, out ulong total, out ulong free)
        {
            // The outputs are reset first, so a failure or a swallowed exception leaves disk null
            // and both sizes at zero before false is returned.
            total = 0UL;
            free = 0UL;
            disk = null;
            try
            {
                if (Utils.FSExtensions.TryGetDriveCapacity(path, out total, out free))
                {
                    // Root with the trailing backslash trimmed, so a path on C:\ gives "C:".
                    disk = System.IO.Path.GetPathRoot(path).TrimEnd(new char[] { '\\' });
                    return true;
                }
            }
            catch
            {
            }
            return false;
        }

        protected override void AfterOpenNextLog(string prevLogFilepath)
        {
            // Called when the log rolls over to a new file; the new file names the previous one
            // and repeats the current watching status.
            this.Warning("This log file is a follow-up to log file \"" + prevLogFilepath + "\"");
            this.Log_WatchingStatus(this.app.hfCore.Watching);
        }

        private void Log_WatchingStatus(bool watching)
        {
            if (watching)
            {
                // Output is redirected into an Info record so that the next two Info lines are
                // nested under it; RestoreOutput(prev) then returns to the earlier target.
                XmlLogger.Rec prev = base.RedirectOutputTo(base.NewRec_Info(string.Format(T._("FMProcessor is running (username: \"{0}\", mode: {1})", ""), Environment.UserName, this.app.IsServiceMode ? T._("service", "Context: Events log > TorlaRia launched, mode: service") : T._("desktop", "Context: Events log > TorlaRia launched, mode: desktop"))), new XmlLogger.RecPrefix[0]);
                this.Info("Processing folder: \"" + this.app.hfCore.ss.processingFolder + "\"");
                this.Info(GetDiskFreeSpaceInfo(this.app.hfCore.ss.processingFolder));
                base.RestoreOutput(prev, null);
            }
            else
            {
                this.Info(T._("FMProcessor is stopping…", "Means: TorlaRia processor is stopping…"));
            }
        }

        protected override void BeforeCloseLogByClearLogEvent()
        {
            this.FlushGroup();
        }

        /// <summary>
        /// Order matters: pending group output is restored first, then any remaining redirection,
        /// and only then are the footer and close written.
        /// </summary>
        public void Cleanup()
        {
            this.FlushGroup();
            base.RestoreOutput(null, "e");
            this.PrintFooter();
            this.Close();
        }

        /// <summary>
        /// Returns false on re-entry or on any exception; true once the file has been rewritten.
        /// </summary>
        internal bool ClearLog()
        {
            LogEx memlog;
            if (this.logIsClearing)
            {
                return false;
            }
            this.logIsClearing = true;
            try
            {
                // A memory-backed log builds the replacement content without touching the open
                // file.
                memlog = new LogEx("TorlaRia")
                {
                    Loc = FileLogger.Location.Memory
                };
                memlog.Open("", out string str, out string str2);
                memlog.WriteRawHeader();
                // The header is built with GetLogHeaderAsString, not PrintHeader, so the
                // activation line is not added and the OCR flag is written instead.
                memlog.RawPrint(this.GetLogHeaderAsString(this.GetFMExtraHeaderAsString(), string.Format("OCR: {0}", this.app.hfCore.useOCR)));
                memlog.Log_WatchingStatus(this.app.hfCore.Watching);
                // Inside the locked file action the group is dropped, redirection is cleared, the
                // file is truncated to zero, its creation time is reset, and then the memory log's
                // bytes are written and flushed.
                base.ThreadSafeFileIOAction(delegate
                {
                    this.recGroup = null;
                    base.RedirectOutputTo(null);
                    this._file.SetLength(0L);
                    ForceSetFileCreationTime();
                    byte[] rawStreamBytes = memlog.GetRawStreamBytes();
                    if (rawStreamBytes != null)
                    {
                        this._file.Write(rawStreamBytes, 0, rawStreamBytes.Length);
                        this._file.Flush();
                    }
                });
                return true;
            }
            catch
            {
            }
            finally
            {
                this.logIsClearing = false;
            }
            return false;
        }

        internal void FlushGroup()
        {
            // Does nothing when no group is active, so it can be called any number of times.
            if (this.recGroup != null)
            {
                base.RestoreOutput(this.recGroup, null);
                this.recGroup = null;
            }
        }
    }
}

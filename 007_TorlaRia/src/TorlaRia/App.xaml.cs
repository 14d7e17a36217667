/*
 * Runs a WPF program that turns the TorlaRia XML log files into plain-text reports of completed
 * and failed jobs. OnStartup sets up the log and a temp folder, checks the installation, loads
 * both settings objects into the hot-folder core and parses the command line. With -silent it
 * builds the named report without a visible window and then shuts down. DetectTimeBounds must run
 * before CreateReport, because it fills logFilesList and the overall start and end times that
 * CreateReport uses as defaults and to skip files. Both methods walk each log with
 * RewindableXmlReader callbacks that act on "R" elements, and CLeanup saves the report settings,
 * closes the log and deletes the temp folder.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;

using T = Utils.Localization.T;
using Utils;
using Utils.Controls;
using Utils.Styles;
using HotFolders;

using static Utils.Func;
using static Utils.RCExtensions;
using static Utils.StringExtensions;
using static Utils.LongPath;
using static Utils.LongDirectory;
using static Utils.FileExtensions;
using static Utils.EnumerableExtensions;
using static Utils.StreamExtensions;
using static Utils.Win32;
using static Utils.Controls.RichMsgBox;
using static Utils.WindowExtensions;
using static Utils.FSExtensions;
using static Utils.TextBoxExtensions;
using static Utils.Styles.WindowChrome_Style;
using static System.Environment;

namespace TorlaRia {
  using static App;

  public partial class App: Application {
    /// <summary>
    /// Culture name captured when the App object is created; FM_InstallationHelper puts it into the
    /// user agent string.
    /// </summary>
    internal String
      nativeLocaleName= CultureInfo.CurrentCulture.Name;

    internal const String Name = "TorlaRia";
    internal const Int32
      VersionMajor = 6,
      VersionMinor = 0;
    internal const string VersionStr = "6.0", InstallationFilename= "fm-install.ini",
      processor_GIUD = "Global\\FMProcessor.app", cp_GIUD = "Global\\FMControlPanel.app",
      pipeName = "FM_Ipc_pipe",
      FMCONTROLPANEL_FILENAME= "TorlaRia ControlPanel.exe", FMPROCESSOR_FILENAME= "TorlaRia Processor.exe", FMSERVICE_FILENAME= "TorlaRiaSVC.exe";
    internal const string FMSERVICE_NAME = "TorlaRiaService", FMSERVICE_DISPLAY_NAME= "TorlaRia Service";
    internal const string FMREPORT_NAME= "TorlaRia Report", FMREPORT_FILENAME= Name + "-Report";

    /// <summary>
    /// Gives "TorlaRia.settings".
    /// </summary>
    internal const string FMSETTINGS_FILEEXT= "settings", FMSETTINGS_FILENAME= Name + "." + FMSETTINGS_FILEEXT;
    /// <summary>
    /// %APPNAME% is a placeholder left in these templates; FMLog.ExpandMacros replaces it with
    /// "TorlaRia" after expanding the environment variables.
    /// </summary>
    internal const string allUsers_Def_SettingsFolder = "%ALLUSERSPROFILE%\\%APPNAME%", currUser_Def_SettingsFolder = "%APPDATA%\\%APPNAME%";
    internal const string allUsers_defaultProcessingFolder = allUsers_Def_SettingsFolder + "\\fm-wrk";
    /// <summary>
    /// The log templates append the Logs subfolder, e.g. "%ALLUSERSPROFILE%\%APPNAME%\Logs" for all
    /// users.
    /// </summary>
    internal const string LOGFILENAME_SUBDIR= "Logs", allUsers_Def_LogFolderTemplate = allUsers_Def_SettingsFolder + "\\" + LOGFILENAME_SUBDIR, currUser_Def_LogFolderTemplate = currUser_Def_SettingsFolder + "\\" + LOGFILENAME_SUBDIR;
    internal const string ProcessorInitErrorPrefix = "InitFailed:";
    internal const UInt32
      CP_UID= 0xFC45324E,
      PROCESSOR_UID= 0xFC45324F,
      SVC_UID= 0xFC453250;
    /// <summary>
    /// A trial extension adds the same 14 days as the initial trial.
    /// </summary>
    internal const int TRIAL_PERIOD_DAYS= 14, TRIAL_EXTEND_BY= TRIAL_PERIOD_DAYS;
    internal static String GetGeneralLink() => "https://www.hotfolder-app.example";
    /// <summary>
    /// Maps each of the three UID constants to its executable's file name; any other value gives an
    /// empty string.
    /// </summary>
    internal static String UIDToName(UInt32 uid) { switch ( uid ) { case CP_UID: return FMCONTROLPANEL_FILENAME; case PROCESSOR_UID: return FMPROCESSOR_FILENAME; case SVC_UID: return FMSERVICE_FILENAME; default: return ""; } }
    internal Boolean forceFreeVersionMode= false;
    internal LogEx log= new LogEx("TorlaRia Report");
    internal FM_InstallationHelper ihlp;
    internal RPSettings appSettings;
    internal FMSettings fmSettings;
    internal HFCore hfCore= new HFCore();
    /// <summary>
    /// Unique folder under the system temp path, made in OnStartup and deleted in CLeanup.
    /// </summary>
    internal String tempFolderPath;

    /// <summary>
    /// Stays true unless the -silent switch is given, in which case the window is never shown and
    /// the program exits after one report.
    /// </summary>
    internal bool isStandalone = true;

    /// <summary>
    /// Handed to MainWindow in OnStartup, so the window and GenerateReportInSilentMode work on the
    /// same collection.
    /// </summary>
    internal readonly ObservableCollection<Report> reportList= new ObservableCollection<Report>();
    /// <summary>
    /// One entry per log file that holds at least one record, in sorted path order; filled by
    /// DetectTimeBounds and read by CreateReport.
    /// </summary>
    private readonly List<LogTimePeriod> logFilesList= new List<LogTimePeriod>();
    /// <summary>
    /// Start time of the first entry and end time of the last entry in logFilesList, set by
    /// DetectTimeBounds and used as CreateReport's defaults.
    /// </summary>
    internal DateTime startLoggingTime, endLoggingTime;

    internal static FMEdition GetEdition(out AppType appType) {
      appType= AppType.unknown;

      return FMEdition.Unknown;
    }

    /// <summary>
    /// A negative trialDaysLeft marks an expired trial: 3 gives "Free trial version (3 days left)"
    /// and -1 gives the expired text; editions not listed keep "Unknown".
    /// </summary>
    internal static String GetEditionString(Int32 trialDaysLeft) {
      var
        result = "Unknown";
      var
        edition = GetEdition(out var appType);
      switch(edition) {
        case FMEdition.Free:   result= "Free version"; break;
        case FMEdition.Trial:  result= trialDaysLeft >= 0 ?
          $"Free trial version ({trialDaysLeft} days left)" :
	  "Free trial version is expired";         break;
        case FMEdition.Desktop:result= "Full featured version (Desktop edition)";         break;
        case FMEdition.Server: result= "Full featured version (Server edition)";          break;
      }
      return result;
    }

    /// <summary>
    /// Logs the crash as a fatal record with the exception text, then closes the log. The attribute
    /// lets the handler also run for corrupted-state exceptions on .NET Framework, and the empty
    /// catch keeps a failure while logging from throwing out of the handler.
    /// </summary>
    [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
    [System.Security.SecurityCritical]
    void UnhandledException_Handler(object sender, UnhandledExceptionEventArgs args) {
      try {
        if(log != null) {
          log.RestoreOutput(null, "e");
          var
            record= log.RedirectOutputTo(log.NewRec_Fatal("An unhandled exception occurred. FMReport crashed"));
          var
            e= args.ExceptionObject as Exception;
          if(e != null)
            log.Error(e.ToString());
          log.RestoreOutput(record, null);
          log.Cleanup();
        }
      } catch {
      }
    }

    /// <summary>
    /// Order matters: the crash handler and log come first so later failures are recorded, the
    /// installation check must pass before settings are read, and fmSettings must be loaded before
    /// HotFolders_Setup copies its paths into the core.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e) {
      base.OnStartup(e);
      AppDomain.CurrentDomain.UnhandledException+= UnhandledException_Handler;
      // Without a start log nothing else can report errors, so the user gets a message box and the
      // process is killed.
      if(!log.Setup(null, true, out var errorDetails, out var path)) {
        MsgBox(String.Format(T._("Can't create {0} start-log file.\nPlease, check write access for folder: \"{1}\"\n{2}\n\n", ""), Name, GetDirectoryName(path), errorDetails),
          "Alert", MBIcon.MB_ICONERROR);
        KillCurrentProcess(0);
      }
      tempFolderPath= FSExtensions.GetUniqueFolder(GetTempPath(), Name, true);

      // Every RichMsgBox created later is styled through these two hooks.
      RichMsgBox.SetWindowStyle= SetWindowStyle;
      RichMsgBox.SetWindowStyle_WinLoaded= SetWindowStyle_WinLoaded;

      // The window gets the shared report list, log and core before any settings are loaded.
      var mainWindow= new MainWindow { ReportList= reportList, log= log, hfCore= hfCore };
      MainWindow= mainWindow;

      ihlp= new FM_InstallationHelper();
      var r= ihlp.CheckInstallIntegrity(isStandalone);
      // A damaged installation is logged as fatal and the application shuts down before any
      // settings are touched.
      if(r != RC.S_OK) {
        log.Fatal("Installation damaged: " + r.GetDescription());
        Shutdown();
        return;
      }
      appSettings= new RPSettings(ihlp.OneSettingForAllUsers);
      appSettings.Load();
      fmSettings= new FMSettings(ihlp.OneSettingForAllUsers);
      fmSettings.Load();
      HotFolders_Setup();

      // args[0] is the program path, so only elements from index 1 on are parameters.
      var args= Environment.GetCommandLineArgs();
      if(args.Length > 1) {
        // If joining the parameters fails, only their count is logged.
        try {
          log.Info($"Started. Cmdline params: {string.Join(" ", args, 1, args.Length - 1)}");
        } catch(Exception) {
          log.Info($"Started. {args.Length - 1} cmdline params");
        }
      } else
        log.Info($"Started");
      log.Info($"Built on {GetBuildTimeAsString()}");

      String specifiedReportName= null;
      // Switches are matched case-insensitively and may start with '-' or '/'; one-character
      // arguments and unknown switches are ignored. The value after -name keeps its case and is
      // still examined as a possible switch on the next pass. For example "/Silent -name Daily"
      // gives isStandalone false and report name "Daily", while a trailing -name with no value
      // leaves the name null.
      for(var i= 1; i < args.Length; i++) {
        var arg= args[i].ToLowerInvariant();
        if(arg.Length > 1) {
          if(arg[0] == '-' || arg[0] == '/') {
            switch(arg= arg.Substring(1)) {
              case "silent":
                isStandalone = false;
                break;
              case "name":
                if(i + 1 < args.Length)
                  specifiedReportName= args[i + 1];
                break;
            }
          }
        }
      }
      if(isStandalone) {
        mainWindow.ShowInTaskbar = true;
        mainWindow.ShowActivated = true;
        mainWindow.Show();
      } else {
        mainWindow.ShowInTaskbar = false;
        mainWindow.ShowActivated = false;
        // The window is shown invisibly, then the report is built, the window closed and the
        // application shut down, all within OnStartup.
        mainWindow.ShowInvisible();

        GenerateReportInSilentMode(specifiedReportName);

        mainWindow.Close();
        Shutdown();
      }
    }

    /// <summary>
    /// Points the hot-folder core at the files fmSettings loaded from and loads its rules, which
    /// GetRuleById searches later; the action and MD5 outputs are not used here.
    /// </summary>
    void HotFolders_Setup() {
      hfCore.settingsFolder= fmSettings.FolderPath;
      hfCore.settingsFile= fmSettings.FilePath;
      hfCore.AppName= Name;
      hfCore.defaultProcessingFolder= allUsers_defaultProcessingFolder;
      hfCore.log= log;
      hfCore.LoadSettings(fmSettings, out var action, out var settingsMd5);
    }

    /// <summary>
    /// The log is closed before the temp folder is removed, and report settings are saved only if
    /// they were created.
    /// </summary>
    internal void CLeanup() {
      appSettings?.Save();

      log.Info($"RP ended");
      log.Cleanup();
      tempFolderPath.DeleteFolder();
    }

    /// <summary>
    /// Fills the shared WindowChrome_Style instance and then applies it with Setup, so every
    /// property must be set before that call. The main window gets a taller caption with larger
    /// text and an even 3-pixel border, while other kinds get a 1-pixel top border.
    /// RightButtonsMargin is set only for the main window, so other kinds use whatever value the
    /// instance already holds.
    /// </summary>
    internal void SetWindowStyle(Window window, WindowKind windowKind) {
      var wcs= WindowChrome_Style.Instance;
      var captionColor= 0xFF00417B;
      window.BorderBrush= new SolidColorBrush(captionColor.ToColor());
      window.Background= new SolidColorBrush(0xFFF0F0F0.ToColor());
      wcs.BorderBrushActive= new SolidColorBrush(0xFF1C649B.ToColor());
      wcs.BorderBrushInactive= new SolidColorBrush(0xFF002E71.ToColor());
      wcs.CaptionBrush= new SolidColorBrush(captionColor.ToColor());

      if(windowKind == WindowKind.MainWindow) {
        wcs.CaptionHeight= 42;
        wcs.CaptionTextSize= 24;
        wcs.BorderThickness= new Thickness(3, 3, 3, 3);
        wcs.RightButtonsMargin= new Thickness(0, 6, 0, 0);
      } else {
        wcs.CaptionHeight= 26;
        wcs.CaptionTextSize= 18;
        wcs.BorderThickness= new Thickness(3, 1, 3, 3);
      }
      wcs.IconSource= this.Resources["FMRPLogo"] as System.Windows.Media.ImageSource;
      wcs.IconMargin= new Thickness(8, 0, 0, 5);
      wcs.IconWidth= 28;
      wcs.IconHeight= 28;
      wcs.Setup(window, windowKind);
      System.Windows.Media.TextOptions.SetTextRenderingMode(window, System.Windows.Media.TextRenderingMode.ClearType);
      System.Windows.Media.TextOptions.SetTextFormattingMode(window, System.Windows.Media.TextFormattingMode.Display);
    }

    /// <summary>
    /// Runs after the window has loaded because template parts can only be found then; for the main
    /// window the help button is hidden and the caption text is shrunk and moved right. Missing
    /// parts are skipped by the type patterns.
    /// </summary>
    internal void SetWindowStyle_WinLoaded(Window window, WindowKind windowKind) {
      if(windowKind == WindowKind.MainWindow) {
        if(window.Template.FindName("HelpButton", window) is System.Windows.Controls.Button rmbHelpButton)
          rmbHelpButton.Visibility = Visibility.Collapsed;
        if(window.Template.FindName("CaptionText", window) is System.Windows.Controls.TextBlock rmbCaptionText) {
          rmbCaptionText.FontSize = 16;
          rmbCaptionText.Margin = new Thickness(60, -3, 0, 0);
        }
      }
    }

    /// <summary>
    /// Returns false with a message when no log files match, when a timestamped file name can't be
    /// parsed, or on any exception, whose text then replaces errorDetails.
    /// </summary>
    internal bool DetectTimeBounds(out string errorDetails) {
      errorDetails= null;  logFilesList.Clear();
      try {
        var files= GetFiles(GetDirectoryName(log.Path), "TorlaRia-log*.xml").ToList();
        if(files.IsNullOrEmpty()) {
          errorDetails= T._("No TorlaRia log file(s) found! Either TorlaRia was recently re-installed or log files were removed.");
          return false;
        }
        // Sorting by path puts timestamped names in time order, since the yyyy-MM-dd HH-mm-ss
        // stamp after a common prefix sorts the same way as the times it encodes.
        files.Sort();
        foreach(var path in files) {
          // Preset so that the early return on an unparseable file name reports which file caused
          // it.
          errorDetails= $"{T._("Invalid log file")} \"{path}\"";
          // FileShare.ReadWrite lets the file be read while a logger still has it open for
          // writing.
          using(var fs= new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
            DateTime? start= null;
            // Takes the time of the first "R" element and sets EOF to stop the parse there; a file
            // with no "R" element leaves start null and is skipped.
            void processRootNode(RewindableXmlReader rxr) {
              if(rxr.Name == "R") {
                start= rxr.GetDateTimeAttribute();  rxr.EOF= true;
              }
            }
            new RewindableXmlReader(fs) { OnRootNode= processRootNode }.Parse();

            if(start == null)
              continue;
            const string dateTimeExactFormat= "yyyy-MM-dd HH-mm-ss";
            DateTime end;
            // A name such as "TorlaRia-log yyyy-MM-dd HH-mm-ss" leaves just the timestamp; a
            // bare "TorlaRia-log" leaves an empty string.
            var fileName= StringExtensions.TrimStart(GetFileNameWithoutExtension(path), "TorlaRia-log", true, StringComparison.OrdinalIgnoreCase).Trim();
            // A timestamped name supplies the end time directly; a name that isn't exactly in the
            // format fails the whole detection.
            if(!String.IsNullOrWhiteSpace(fileName)) {
              if(!DateTime.TryParseExact(fileName, dateTimeExactFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out end))
                return false;
            } else {
              // Without a timestamp the stream is rewound and parsed again in full; each "R"
              // element overwrites end, so it ends as the time of the last record.
              fs.Position= 0;
              end= DateTime.MaxValue;
              void lastLogTimeAscertainer(RewindableXmlReader rxr) {
                if(rxr.Name == "R")
                  end= rxr.GetDateTimeAttribute();
              }
              new RewindableXmlReader(fs) { OnRootNode= lastLogTimeAscertainer }.Parse();
            }
            logFilesList.Add(new LogTimePeriod { path= path, start= (DateTime)start, end= end });
          }
        }
        // If every file was skipped the list is empty, First throws, and the catch turns the
        // exception into errorDetails.
        startLoggingTime= logFilesList.First().start;
        endLoggingTime= logFilesList.Last().end;
        return true;
      } catch (Exception e) {
        errorDetails= e.ToString();
      }
      return false;
    }

    /// <summary>
    /// Writes the matching records of every overlapping log file to a UTF-16 text file, and returns
    /// false when the report data is invalid, nothing matched, or an exception occurs.
    /// DetectTimeBounds must have run first. path is set as soon as the target is known, even if
    /// writing later fails.
    /// </summary>
    internal bool CreateReport(Report report, out string errorDetails, out string path) {
      errorDetails= null;  path= null;
      try {
        if(!report.IsDataValid(out errorDetails))
          return false;
        path= report.saveToFilepath;
        // A '*' marks macros that MacrosWrapper expands; an existing file is never overwritten but
        // given a unique name instead.
        if(path.Contains('*')) {
          var mw= new MacrosWrapper { srcFilepath= path };
          path= mw.Expand(path);
        }
        if(FSExtensions.FileExists(path))
          path= FSExtensions.MakeFilenameUnique(path);
        var start= startLoggingTime;
        // Relative choices count from today's midnight, so at 15:00 OneDayAgo starts 39 hours
        // back. Any other value, or a custom date left empty, uses the earliest logged time.
        switch(report.from) {
          case Report.From.TodayFromMidnight: start= DateTime.Now.Date;                  break;
          case Report.From.OneDayAgo:         start= DateTime.Now.Date - TimeSpan.FromDays(1); break;
          case Report.From.TwoDaysAgo:        start= DateTime.Now.Date - TimeSpan.FromDays(2); break;
          case Report.From.OneWeekAgo:        start= DateTime.Now.Date - TimeSpan.FromDays(7); break;
          case Report.From.CustomDate:        start= report.fromTime ?? startLoggingTime;  break;
        }
        var end= endLoggingTime;
        // The end defaults to the last logged time unless Now or a set custom date is chosen.
        switch(report.to) {
          case Report.To.Now:      end= DateTime.Now;   break;
          case Report.To.CustomDate: end= report.toTime ?? endLoggingTime; break;
        }
        // Rule ids that no longer exist are dropped; if none resolve, ruleNames stays null and no
        // rule filter is applied.
        HashSet<string> ruleNames= null;
        if(!report.rules.IsNullOrEmpty()) {
          foreach(var id in report.rules) {
            var rule= GetRuleById(id);
            if(rule == null)
              continue;
            if(ruleNames == null)
              ruleNames= new HashSet<string>();
            ruleNames.Add(rule.Name);
          }
        }
        GetDirectoryName(path).CreateFolder();
        // false opens the file for overwrite rather than append.
        using(var reportFile= new StreamWriter(path, false, System.Text.Encoding.Unicode)) {
          var totalRecords= 0;
          // Called for each root-level node; only "R" elements inside the time window and carrying
          // an "A" attribute can be written.
          void writeRecordToReport(RewindableXmlReader rxr) {
            if(rxr.Name == "R") {
              var time= rxr.GetDateTimeAttribute();
              // a job's record bears its start and is written when it ends: the records are not in time order
              if(time < start || time > end)
                return;
              var a= rxr.GetAttribute("A");
              if(a != null) {
                // With a rule filter, the rule name is the text after a leading Hot Folder " and
                // before the next quote, so Hot Folder "Scans" done gives Scans; a value with no
                // closing quote passes.
                bool preCheck() {
                  if(!ruleNames.IsNullOrEmpty()) {
                    var rulenameInR= StringExtensions.TrimStart(rxr.Value, "Hot Folder \"", true, StringComparison.OrdinalIgnoreCase);
                    var i= rulenameInR.IndexOf("\"");
                    if(i != -1) {
                      rulenameInR= rulenameInR.Substring(0, i);
                      if(!ruleNames.Contains(rulenameInR))
                        return false;
                    }
                  }
                  return true;
                }
                // A record whose "A" starts with "iod" is written as [OK], and one starting with
                // "ed" as [ERR], each only when that kind was requested; the two checks are
                // independent.
                if(report.completedJobs) {
                  if(a.StartsWith("iod", StringComparison.Ordinal) && preCheck()) {
                    totalRecords++;
                    reportFile.WriteLine($"{rxr.GetDateTimeAttribute().ToString()} [OK] {rxr.Value}");
                  }
                }
                if(report.errorJobs &&
                  a.StartsWith("ed", StringComparison.Ordinal) && preCheck()) {
                  totalRecords++;
                  reportFile.WriteLine($"{rxr.GetDateTimeAttribute().ToString()} [ERR] {rxr.Value}");
                }
              }
            }
          }
          // Files whose logged period lies wholly before start or wholly after end are not opened.
          foreach(var l in logFilesList) {
            if(l.end < start) continue;
            if(l.start > end) continue;
            using(var fs= new FileStream(l.path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
              new RewindableXmlReader(fs) { OnRootNode= writeRecordToReport }.Parse();
          }
          // Only written lines count, so a period that has records but none of the requested kinds
          // also fails.
          if(totalRecords == 0) {
            errorDetails= T._("No events found within the specified time period. Please select another period.");
            return false;
          }
          return true;
        }
      } catch (Exception e) {
        errorDetails= e.ToString();
      }
      return false;
    }

    /// <summary>
    /// Finds the report by exact, case-sensitive name, detects the log bounds and builds it,
    /// recording the outcome only in the log since no window is shown in this mode.
    /// </summary>
    private void GenerateReportInSilentMode(String reportName) {
      Report reportToBuild= null;
      foreach(var r in reportList)
        if(r.Name == reportName) {
          reportToBuild= r;
          break;
        }
      if(reportToBuild == null) {
        log.Error($"The specified report \"{reportName}\" was not found");
        return;
      }
      if(!DetectTimeBounds(out var errorDetails)) {
        log.Error(errorDetails);
        return;
      }
      if(!CreateReport(reportToBuild, out errorDetails, out var resultFile)) {
        log.Error(errorDetails);
        return;
      }
      log.Ok($"\"{reportName}\" report created. \"{resultFile}\"");
    }

    /// <summary>
    /// Linear search of the core's rules; returns the first rule with that id, or null.
    /// </summary>
    internal Rule GetRuleById(uint uid) {
      foreach(var r in hfCore.RulesReadOnly)
        if(r.Id == uid) return r;
      return null;
    }

    /// <summary>
    /// Span covered by one log file: start is its first record's time, and end comes from the file
    /// name or from its last record.
    /// </summary>
    internal class LogTimePeriod {
      internal String
        path;
      internal DateTime
        start,
        end;
    }
  }
}

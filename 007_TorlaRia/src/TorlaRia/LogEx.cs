/*
 * Two AppLogger variants, each with an 8 MiB size limit and a history of 8. ReportAppLogger writes
 * TorlaRia-log files into the all-users log folder, overwriting by name, and needs Setup before
 * writing and Cleanup to add the footer and close. FMLog takes a caller-given name and the app
 * version, and expands %APPNAME% in its templates.
 */
using Utils;

namespace TorlaRia {
  internal class ReportAppLogger: AppLogger {
    public ReportAppLogger(): base("TorlaRia") {
      Def_SizeLimit = 8 * 1024 * 1024;
      Def_HistorySize = 8;
      Def_LogFolderTemplate = App.allUsers_Def_LogFolderTemplate;
    }

    public void Setup() {
      this.LogFolderTemplate= Def_LogFolderTemplate;
      this.Subfolders= null;
      this.FilenameTemplate= "TorlaRia-log."+this.DefaultExt;
      this.DupFilenameMode= FileLogger.DuplicateFilenameMode.Overwrite;
      this.OpenAppLog(out _, out _);
    }
    public void Cleanup() {
      PrintFooter();
      Close();
    }
  }

  public class FMLog: AppLogger {
    public FMLog(string logAppname): base(logAppname) {
      this.VerMajor = App.VersionMajor;
      this.VerMinor = App.VersionMinor;
      Def_SizeLimit = 8 * 1024 * 1024;
      Def_HistorySize = 8;
      this.Subfolders = null;
    }

    /// <summary>
    /// Environment variables are expanded first, then %APPNAME% is replaced case-insensitively, so
    /// "%APPDATA%\%APPNAME%\Logs" becomes the user's roaming folder followed by \TorlaRia\Logs.
    /// </summary>
    protected override string ExpandMacros(string template) {
      return Utils.StringExtensions.Replace(System.Environment.ExpandEnvironmentVariables(template), "%APPNAME%", "TorlaRia", System.StringComparison.InvariantCultureIgnoreCase);
    }
  }
}

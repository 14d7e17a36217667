/*
 * Adapts the shared installation helper to this program: the base gets the name, version and
 * installation file, and the trial length is set to TRIAL_PERIOD_DAYS. The user agent carries the
 * build stamp, a "c" or "f" flag for commercial or other installs, the serial and the culture name
 * from App. CheckInstallIntegrity wraps the base check, writing any error to a separately opened
 * log and, unless silent, showing it in a message box.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;

using Utils;
using Utils.Controls;

using static Utils.RCExtensions;
using static Utils.Activation;
using static Utils.AppType;
using static Utils.FSExtensions;
using static Utils.Controls.RichMsgBox.ButtonKind;
using static Utils.Controls.RichMsgBox.Flags;
using static Utils.Func;
using static Utils.Int32Extensions;
using static Utils.Localization.T;
using static Utils.Win32;
using static Utils.WindowExtensions;

namespace TorlaRia {
  using static App;

  public class FM_InstallationHelper: AppInstallationHelper {
    /// <summary>
    /// Taken from Application.Current at construction; it is null when the current application is
    /// not an App.
    /// </summary>
    internal App app= Application.Current as App;

    public FM_InstallationHelper(): base("TorlaRia", VersionMajor, VersionMinor, true, InstallationFilename) {
      Def_TrialPeriodDays= TRIAL_PERIOD_DAYS;
    }

    internal override string GetUserAgent() {
      return Activation.GetUserAgent(Name, App.VersionMajor, App.VersionMinor,
	GetBuildNumberAsShortTimestamp(),
	this.iinfo.appType == Utils.AppType.commercial ?
	  "c" :
	  "f",
	0,
	Serial,
	app.nativeLocaleName
      );
    }

    /// <summary>
    /// After the base saves, the edition from GetEdition is stored as a byte together with the app
    /// type that GetEdition reports.
    /// </summary>
    public override void OnSave_InstallInfoData(ref InstallInfoData iinfo, IniFile ini){
      base.OnSave_InstallInfoData(ref iinfo, ini);
      iinfo.edition= (Byte)GetEdition(out var appType);
      iinfo.appType= appType;
     }

    public RC CheckInstallIntegrity(Boolean silent) {
      var r= CheckInstallIntegrity(out var errorDetails);
      if(r != RC.S_OK) {
        var log= new ReportAppLogger();
        log.Setup();
        log.Error(errorDetails);
        log.Cleanup();
        if(!silent)
          RichMsgBox.Show(errorDetails, _("Alert"), OK, MessageBoxImage.Error);
      }
      return r;
    }
  }
}

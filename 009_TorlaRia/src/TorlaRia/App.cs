/*
 * Starts the processor application and holds its shared names, file names, folder templates and
 * process ids. OnStartup runs in a fixed order: it hooks a crash logger, opens the log and quits
 * if that fails, logs and parses the command-line switches, checks the installation, makes sure
 * only one processor runs, and then creates the main window, shown or hidden. The main window gets
 * the same log and HFCore objects that App holds. FM_InstallationHelper adds edition data and an
 * integrity check that reports through ProcessorLogger, and FMLog expands the %APPNAME% macro used
 * in the folder templates.
 */
using System;
using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Security;
using System.Windows;


using Utils;
using Utils.Controls;
using Utils.Localization;
using TaskProcessor.Communicator;

using static Utils.Localization.T;
using static Utils.Win32;

namespace TorlaRia {
/*****************************************************/
public partial class App : Application
{
	internal const string Name		= "TorlaRia";

	internal const int	VersionMajor = 6;
	internal const int	VersionMinor = 0;
	internal const string	VersionStr = "6.0";

	internal const string InstallationFilename	= "fm-install.ini";

	internal const string processor_GIUD		= "Global\\FMProcessor.app";
	internal const string cp_GIUD			= "Global\\FMControlPanel.app";

	internal const string pipeName = "FM_Ipc_pipe";

	internal const string FMCONTROLPANEL_FILENAME	= "TorlaRia ControlPanel.exe";
	internal const string FMPROCESSOR_FILENAME		= "TorlaRia Processor.exe";
	internal const string FMSERVICE_FILENAME		= "TorlaRiaSVC.exe";

	internal const string FMSERVICE_NAME			= "TorlaRiaService";
	internal const string FMSERVICE_DISPLAY_NAME	= "TorlaRia Service";

	internal const string FMREPORT_NAME				= "TorlaRia Report";

	internal const string FMREPORT_FILENAME			= "TorlaRia-Report";

	internal const string FMSETTINGS_FILEEXT		= "settings";
	internal const string FMSETTINGS_FILENAME		= "TorlaRia.settings";

	/// <summary>
	/// %APPNAME% stays in the template and is replaced by App.Name when FMLog expands it.
	/// </summary>
	internal const string allUsers_Def_SettingsFolder = "%ALLUSERSPROFILE%\\%APPNAME%";
	internal const string currUser_Def_SettingsFolder = "%APPDATA%\\%APPNAME%";

	internal const string allUsers_defaultProcessingFolder = "%ALLUSERSPROFILE%\\%APPNAME%\\fm-wrk";

	internal const string LOGFILENAME_SUBDIR		= "Logs";
	internal const string allUsers_Def_LogFolderTemplate = allUsers_Def_SettingsFolder+"\\"+LOGFILENAME_SUBDIR;
	internal const string currUser_Def_LogFolderTemplate = currUser_Def_SettingsFolder + "\\" + LOGFILENAME_SUBDIR;

	internal const string ProcessorInitErrorPrefix	= "InitFailed:";

	internal FM_InstallationHelper InstallHelper;
	internal SingleAppInstance singleInst;
	internal LogEx log;

	internal string nativeLocaleName =	CultureInfo.CurrentCulture.Name; //To preserve this property even in case of App autoupdate (so, when a new process will be created)
	internal HotFolders.HFCore hfCore =	new HotFolders.HFCore();

	/// <summary>
	/// UIDToName maps each of these ids to its executable name, and PROCESSOR_UID is also used to
	/// find the window of a processor that is already running.
	/// </summary>
	internal const uint CP_UID =			0xFC45324E;
	internal const uint PROCESSOR_UID =		0xFC45324F;
	internal const uint SVC_UID =			0xFC453250;

	internal const int TRIAL_PERIOD_DAYS =					14; //default trial day period (14 days)
	internal const int TRIAL_EXTEND_BY =						14; //default trial day extention    (14 days)


	internal static string GetGeneralLink()
	{
		return "https://www.product-site.example";
	}

	internal static string UIDToName(uint uid)
	{
		switch (uid)
		{
		case CP_UID:		return FMCONTROLPANEL_FILENAME;
		case PROCESSOR_UID:	return FMPROCESSOR_FILENAME;
		case SVC_UID:		return FMSERVICE_FILENAME;
		}
		return "";
	}

	internal static FMEdition GetEdition(out AppType appType)
	{
		// Returns fixed values, so GetEditionString takes the Free branch and yields "Free
		// version".
		appType = AppType.Server;
		return FMEdition.Free;
	}

	internal static string GetEditionString(int trialDaysLeft)
	{
		var edition = GetEdition(out var _);
		switch (edition)
		{
			case FMEdition.Free:
				return "Free version";
			case FMEdition.Trial:
				// A count of zero still reads as days left; only a negative count reads as
				// expired.
				return trialDaysLeft >= 0 ? $"Free trial version ({trialDaysLeft} days left)" : "Free trial version is expired";
			case FMEdition.Desktop:
				return "Full featured version (Desktop edition)";
			case FMEdition.Server:
				return "Full featured version (Server edition)";
			default:
				return "Unknown";
		}
	}




	internal bool IsServiceMode { get; private set; } = false;
	internal bool IsVisible { get; private set; } = false;


	/// <summary>
	/// The attributes let this handler run for corrupted-state exceptions too. All of its work sits
	/// inside an empty catch, so a failure while logging the crash can't raise a second exception
	/// from the handler.
	/// </summary>
	[HandleProcessCorruptedStateExceptions, SecurityCritical]
	private void UnhandledException_Handler(object sender, UnhandledExceptionEventArgs args)
	{
		try
		{
			if (log != null)
			{
				log.FlushGroup();
				log.TryAppendStartLogToLogIfAbnormalEnd();

				// Output is redirected into the fatal record so the exception text lands under it,
				// and it is restored before the log is cleaned up.
				var rec = log.RedirectOutputTo(log.NewRec_Fatal("An unhandled exception occurred. FMProcerssor crashed"));
				if (args.ExceptionObject is Exception ex)
				{
					log.Error(ex.ToString());
				}
				log.RestoreOutput(rec);

				log.Cleanup();
			}
		}
		catch {}
	}

	protected override void OnStartup(StartupEventArgs e)
	{
		base.OnStartup(e);

		// Hooked before anything else, so a crash in any later startup step still reaches the log.
		AppDomain.CurrentDomain.UnhandledException += UnhandledException_Handler;

		log = new LogEx(Name);

		string error, logFilepath;
		// If the log cannot be set up, startup shuts down here without creating a window.
		if (!log.Setup(null, true, out error, out logFilepath))
		{
			if (!IsServiceMode)
				MsgBox(string.Format(_("Can't create {0} log file.\nPlease, check write access for folder: \"{1}\"\n\n"), Name, LongPath.GetDirectoryName(logFilepath)), "Alert", MBIcon.MB_ICONERROR);
			Shutdown();
			return;
		}
		log.Info("Version built on " + Func.GetBuildTimeAsString() + " launched");

		var args = Environment.GetCommandLineArgs();
		if (args.Length > 1)
		{
			// Rebuilds the full command line, executable path included, and quotes every argument
			// that doesn't start with - or /. For example, the arguments -visible and C:\x are
			// logged as the quoted executable path, then -visible, then "C:\x".
			string clargs = "";
			foreach (var arg in args)
				clargs += (arg[0]=='-' || arg[0]=='/') ? arg+" " : "\""+arg+"\" ";
			log.Info("Command line: " + clargs);
		}


		bool shutdown = false;
		string[] args1 = Environment.GetCommandLineArgs();
		// Switches are matched after lowercasing and dropping one leading - or /, so -Service and
		// /service both set service mode. Single-character arguments, plain values and unknown
		// switches are ignored.
		for (int i=1; i<args1.Length; i++)
		{
			var arg = args1[i].ToLowerInvariant();
			if (arg.Length > 1)
			{
				if (arg[0] == '-' || arg[0] == '/')
				{
					switch (arg = arg.Substring(1))
					{
						case "service":	IsServiceMode = true;	break;
						case "visible":	IsVisible = true;		break;
						case "shutdown":shutdown = true;		break;
					}
					continue;
				}
			}
		}

		InstallHelper = new FM_InstallationHelper();
		// Service mode makes the check silent, so a failure goes only to the log file and no
		// dialog is shown.
		if (InstallHelper.CheckInstallIntegrity(IsServiceMode) != RC.OK)
		{
			Shutdown();
			return;
		}

		singleInst = new SingleAppInstance(processor_GIUD);
		// Opened is false when the named mutex could not be used at all, and that case is handled
		// as fatal below.
		if (singleInst.Opened)
		{
			if (!singleInst.IsSingleInstance)
			{
				// With -shutdown, this launch looks up the running processor's window by
				// PROCESSOR_UID and posts a message to it; either way, this second launch exits
				// without creating a window.
				if (shutdown)
				{
					var si = new SingleAppInstance_HWND(PROCESSOR_UID);
					si.IsSingleInstance();
					NativeMethods.PostMessage(si.AnotherInstanceHWND, 0x040A, 0, 0);
				}
				log.RemoveAtExit = true;
				log.Cleanup();
				Shutdown();
				return;
			}
		}
		else
		{
			log.Fatal("SingleAppInstance.Mutex failed!");
			Shutdown();
			return;
		}


		var mw = new MainWindow { log = log, hfCore = hfCore };
		MainWindow = mw;
		// Hidden mode still creates the window through ShowInvisible, kept out of the taskbar and
		// not activated.
		if (IsVisible)
		{
			mw.ShowInTaskbar = true;
			mw.ShowActivated = true;
			mw.Show();
		}
		else
		{
			mw.ShowInTaskbar = false;
			mw.ShowActivated = false;
			mw.ShowInvisible();
		}
		log.Info("Startup completed");
	}
}








/*****************************************************/
public class FM_InstallationHelper : AppInstallationHelper
{
	/// <summary>
	/// Null when the current Application is not an App, and GetUserAgent reads nativeLocaleName
	/// through it.
	/// </summary>
	internal App app =				Current as App;

	public FM_InstallationHelper() :
		base("TorlaRia", App.VersionMajor, App.VersionMinor, true, App.InstallationFilename)
	{
		Def_TrialPeriodDays = 14;
	}

	internal override string GetUserAgent()
	{
		// The edition letter is c for the Desktop app type and f for any other type.
		return Activation.GetUserAgent(App.Name, App.VersionMajor, App.VersionMinor, Func.GetBuildNumberAsShortTimestamp(),
			iinfo.appType == AppType.Desktop ? "c" : "f", 0, Serial, app.nativeLocaleName);
	}

	public override void OnSave_InstallInfoData(ref InstallInfoData iinfo, IniFile ini)
	{
		// The base data is written first, and then edition and app type are overwritten from
		// GetEdition.
		base.OnSave_InstallInfoData(ref iinfo, ini);
		iinfo.edition =		(byte)App.GetEdition(out var appType);
		iinfo.appType =		appType;
	}

	public RC CheckInstallIntegrity(bool silent)
	{
		// On failure, the details are written to a new ProcessorLogger file before any dialog
		// appears; the result code is returned either way.
		var rc = CheckInstallIntegrity(out var errorDetails);
		if (rc != RC.OK)
		{
			var log = new ProcessorLogger();
			log.Setup();
			log.Error(errorDetails);
			log.Cleanup();

			if (!silent)
				RichMsgBox.Show(errorDetails, _("Alert"), RichMsgBox.ButtonKind.OK, MessageBoxImage.Error);
		}
		return rc;
	}
}

class ProcessorLogger : AppLogger
{
	public ProcessorLogger() :
		base(TorlaRia.App.Name)
	{
		// These are static defaults, so they also apply to other AppLogger instances that read
		// them later; 8388608 equals 8 × 1024 × 1024.
		AppLogger.Def_SizeLimit = 8388608;
		AppLogger.Def_HistorySize = 8;
		AppLogger.Def_LogFolderTemplate = App.allUsers_Def_LogFolderTemplate;
	}

	public void Setup()
	{
		LogFolderTemplate =		AppLogger.Def_LogFolderTemplate;
		Subfolders =			null;
		FilenameTemplate	=   "TorlaRia-log." + DefaultExt;
		DupFilenameMode =		FileLogger.DuplicateFilenameMode.Deny;

		OpenAppLog(out var errorDetails, out var logFilepath);
	}

	public void Cleanup()
	{
		PrintFooter();
		Close();
	}
}

/*****************************************************/
public class FMLog : AppLogger
{
	public FMLog(string logAppname) :
		base(logAppname)
	{
		VerMajor =		App.VersionMajor;
		VerMinor =		App.VersionMinor;

		AppLogger.Def_SizeLimit =		8388608;
		AppLogger.Def_HistorySize =	8;

		Subfolders =					null;
	}

	protected override string ExpandMacros(string template)
	{
		// Environment variables are expanded first. %APPNAME% is left untouched by that step and
		// then replaced case-insensitively, so "%APPDATA%\%APPNAME%\Logs" becomes the AppData path
		// plus "\TorlaRia\Logs".
		return Environment.ExpandEnvironmentVariables(template).Replace("%APPNAME%", App.Name, StringComparison.InvariantCultureIgnoreCase);
	}
}
/*****************************************************/
}

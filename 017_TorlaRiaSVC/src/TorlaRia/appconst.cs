/*
 * Holds the constants shared by the service and its companion programs: executable names, mutex
 * and pipe names, IPC sender UIDs, and settings and log folder templates. It also holds the logger
 * classes that turn those templates into real paths. Folder templates carry %APPNAME% next to
 * environment variables, and FMLog.ExpandMacros resolves both. LogEx fixes the service's log name
 * and folder. Its Setup must run before logging: it reads the Log section of the all-users
 * settings file, opens the log, falls back to the default folder if needed and prints the header.
 * Cleanup prints the footer and closes the log.
 */
using System;
using System.IO;
using Utils;


namespace TorlaRia {
public class App {	// application constants
	internal const string Name = "TorlaRia";
	internal const int VersionMajor = 6;
	internal const int VersionMinor = 0;
	internal const string VersionStr = "6.0";
	internal const string InstallationFilename = "fm-install.ini";
	internal const string processor_GIUD = "Global\\FMProcessor.app";
	internal const string cp_GIUD = "Global\\FMControlPanel.app";
	internal const string pipeName = "FM_Ipc_pipe";

	// имена файлов программ
	internal const string FMCONTROLPANEL_FILENAME = "TorlaRia ControlPanel.exe";
	internal const string FMPROCESSOR_FILENAME = "TorlaRia Processor.exe";
	internal const string FMSERVICE_FILENAME = "TorlaRiaSVC.exe";
	internal const string FMSERVICE_NAME = "TorlaRiaService";
	internal const string FMSERVICE_DISPLAY_NAME = "TorlaRia Service";
	internal const string FMREPORT_NAME = "TorlaRia Report";
	internal const string FMREPORT_FILENAME = "TorlaRia-Report";

	internal const string FMSETTINGS_FILEEXT = "settings";
	/// <summary>
	/// Resolves to "TorlaRia.settings".
	/// </summary>
	internal const string FMSETTINGS_FILENAME = "TorlaRia" + "." + FMSETTINGS_FILEEXT;

	internal const string allUsers_Def_SettingsFolder = @"%ALLUSERSPROFILE%\%APPNAME%";
	internal const string currUser_Def_SettingsFolder = @"%APPDATA%\%APPNAME%";
	/// <summary>
	/// Still a template, for example "%ALLUSERSPROFILE%\%APPNAME%\fm-wrk", until passed through
	/// ExpandMacros.
	/// </summary>
	internal const string allUsers_defaultProcessingFolder = allUsers_Def_SettingsFolder + @"\fm-wrk";
	
	// defaults paths for log folder
	internal const string LOGFILENAME_SUBDIR = "Logs";
	internal const string allUsers_Def_LogFolderTemplate = allUsers_Def_SettingsFolder + @"\" + LOGFILENAME_SUBDIR;
	internal const string currUser_Def_LogFolderTemplate = currUser_Def_SettingsFolder + @"\" + LOGFILENAME_SUBDIR;
	
	/// <summary>
	/// The processor puts this prefix at the start of a Pr2All_Closing text when it failed to start
	/// up, and the service stops itself when it sees it.
	/// </summary>
	internal const string ProcessorInitErrorPrefix = "InitFailed:";

	// UID для объекта "приложение" - указателя отправителя сообщения через IPC
	internal const uint CP_UID = 0xfc45324e;
	/// <summary>
	/// Written into IpcMessage.senderUID so the receiver can tell which program sent a message;
	/// UIDToName maps each UID back to an executable name.
	/// </summary>
	internal const uint PROCESSOR_UID = 0xfc45324f;
	internal const uint SVC_UID = 0xfc453250;

	internal bool forceFreeVersionMode = false;
	internal const int TRIAL_PERIOD_DAYS = 14;
	internal const int TRIAL_EXTEND_BY = 14;

	internal string nativeLocaleName = System.Globalization.CultureInfo.CurrentCulture.Name;

	internal static string GetGeneralLink() {
		return "https://www.vendor-site.example";
	}

	/// <summary>
	/// Any UID other than the three known ones yields an empty string rather than an exception.
	/// </summary>
	internal static string UIDToName( uint uid ) {
		switch( uid ) {
		case CP_UID: return FMCONTROLPANEL_FILENAME;
		case PROCESSOR_UID: return FMPROCESSOR_FILENAME;
		case SVC_UID: return FMSERVICE_FILENAME;
		default: return "";
		}
	}

	/// <summary>
	/// Sets appType to the out-of-range value -1 and reports FMEdition.Unknown.
	/// </summary>
	internal static FMEdition GetEdition( out Utils.AppType appType ) {
		appType = (Utils.AppType)(-1);
		return FMEdition.Unknown;
	}
	
	/// <summary>
	/// Trial text depends on the sign of trialDaysLeft: 3 gives "Free trial version (3 days left)",
	/// 0 still gives "0 days left", and -1 gives the expired text.
	/// </summary>
	internal static string GetEditionString( int trialDaysLeft ) {
		var s = "";
		var ed = App.GetEdition(out _);
		switch(ed) {
		case FMEdition.Free:
			s = "Free version";
			break;
		case FMEdition.Trial:
			s = trialDaysLeft >= 0 ? $"Free trial version ({trialDaysLeft} days left)" : "Free trial version is expired";
			break;
		case FMEdition.Desktop:
			s = "Full featured version (Desktop edition)";
			break;
		case FMEdition.Server:
			s = "Full featured version (Server edition)";
			break;
		default:
			s = "Unknown";
			break;
		}
		return s;
	}
}

public class FMLog : Utils.AppLogger {
	public FMLog(string logAppname) : base(logAppname) {
		VerMajor = App.VersionMajor;
		VerMinor = App.VersionMinor;
		// Def_SizeLimit and Def_HistorySize are static, so constructing any FMLog changes these
		// defaults for every AppLogger in the process.
		Utils.AppLogger.Def_SizeLimit = 8 * 1024 * 1024;	// 8Mb
		Utils.AppLogger.Def_HistorySize = 8;				// last 8 logs
		Subfolders = null;
	}
	
	/// <summary>
	/// Environment variables are expanded first; an unknown name such as %APPNAME% is left as is by
	/// ExpandEnvironmentVariables and is then replaced case-insensitively, so
	/// "%APPDATA%\%APPNAME%\Logs" ends in "\TorlaRia\Logs".
	/// </summary>
	protected override string ExpandMacros( string template ) {
		return Environment.ExpandEnvironmentVariables(template).Replace("%APPNAME%", App.Name, StringComparison.InvariantCultureIgnoreCase);
	}
}

public class LogEx : FMLog {
	/// <summary>
	/// Never changed from true, so this logger always uses the all-users settings and log folders.
	/// </summary>
	private readonly bool allUsers = true;
	public LogEx() : base("TorlaRia Service") {
		DefaultFilenamePrefix = App.Name + "-" + "Svc" + "-" + "log";
		// Setting the static default as well as the instance template is what lets Setup detect
		// whether a settings file moved the log elsewhere and fall back.
		Utils.AppLogger.Def_LogFolderTemplate = allUsers ? App.allUsers_Def_LogFolderTemplate : App.currUser_Def_LogFolderTemplate;
		LogFolderTemplate = Utils.AppLogger.Def_LogFolderTemplate;
		AppComment = "FM-Service log";
		FilenameTemplate = $"{App.Name}-Svc-log.{DefaultExt}";
		DupFilenameMode = DuplicateFilenameMode.AddNumber;	// можно иметь несколько копий программ, поэтому всегда добавляем номер к имени файла, чтобы они не затирали друг-другу лог (Hardcoded)
	}

	/// <summary>
	/// A missing settings file leaves the constructor's values in place.
	/// </summary>
	public void Setup() {
		var sett = Utils.IniFile.FromFile(Utils.LongPath.Combine(ExpandMacros(allUsers ? App.allUsers_Def_SettingsFolder : App.currUser_Def_SettingsFolder), App.FMSETTINGS_FILENAME));
		if( sett != null )
			LoadSetting(sett, "Log");

		// The fallback runs only when the first open fails and the folder differs from the
		// default; if the default already failed, nothing is retried.
		if( ! OpenAppLog(out var s1, out var logFilePath) &&					// use values from settings file
			LogFolderTemplate != Utils.AppLogger.Def_LogFolderTemplate ) {		// or defaults, if open failed
			LogFolderTemplate = Utils.AppLogger.Def_LogFolderTemplate;			// will use default log folder
			if( OpenAppLog(out var s2, out var defLogFilePath) ) {
				// The message names the folder from the first, failed attempt, and is written only
				// after the default-path log has opened.
				var msg = string.Format(Utils.Localization.T._("Can't create {0} log file.\nPlease, check write access for folder: \"{1}\"\n\n", ""), App.Name, Utils.LongPath.GetDirectoryName(logFilePath));
				if( !string.IsNullOrEmpty(s1) )
					msg += s1;
				Error(msg);
				Warning("Log is located on the default path: \"" + Path + "\"");
			}
		}

		PrintHeader();
	}

	public void Cleanup() {
		PrintFooter();
		Close();
	}
}

internal enum FMEdition {
	Free = 0,
	Trial = 1,
	Desktop = 2,
	Server = 3,
	/// <summary>
	/// Returned by GetEdition and mapped to "Unknown" by GetEditionString.
	/// </summary>
	Unknown = -1,
}

/// <summary>
/// Values travel as IpcMessage.Id; the prefixes name sender and receiver as they stand. Within this
/// document the service sends only All2Pr_Quit and reacts only to Pr2All_Alive and Pr2All_Closing.
/// </summary>
internal enum IpcCmd {
	All2Pr_Quit = 0,
	All2Pr_LogMessage = 1,
	CP2Pr_Clearlog = 2,
	CP2Pr_SettingsChanged = 3,
	CP2Pr_GiveMeFileList = 4,
	CP2Pr_CancelDocument = 5,
	CP2Pr_Command = 6,
	CP2Pr_InfoRequest = 7,
	CP2Pr_GetSnapshot = 8,
	CP2Pr_SetSnapshot = 9,
	Pr2All_Alive = 10,
	Pr2All_Closing = 11,
	Pr2CP_FileProcessing = 12,
	Pr2CP_RuleStatusChanged = 13,
	Pr2CP_SettingsWereReloaded = 14,
	Pr2CP_SettingsChanged = 15,
	Pr2CP_ShowTextBox = 16,
	Pr2CP_HideTextBox = 17,
	Pr2CP_LogCleared = 18,
	Pr2CP_DbgInfoText = 19,
	Pr2CP_FileList = 20,
	Unknown = -1,
}

internal enum ProcessorStatus {
	/// <summary>
	/// Being 0, Closed is the default of an unset ProcessorStatus field.
	/// </summary>
	Closed = 0,
	Running = 1,
	Closing = 2,
	Connecting = 3,
}

}       // namespace TorlaRia

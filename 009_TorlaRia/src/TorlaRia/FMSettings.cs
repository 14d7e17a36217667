/*
 * Keeps the application-wide settings as an INI document and maps its sections to fields. Both
 * Load overloads clear the document, parse a file or a string, and then let DoLoad copy the values
 * into fields. Save runs DoSave, which clears the document and rewrites every section, and then
 * writes the file. Some sections are handed to the main window's HFCore and log, so OwnerWindow,
 * taken from the main window in Setup, decides whether those sections are read. The class also
 * builds temp folder paths and moves the rule and settings files into and out of a zip archive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Utils;

using TaskProcessor.Communicator;

namespace TorlaRia
{
	/// <summary>
	/// config serializer
	/// </summary>
	public class FMSettings : AppSettings
	{
		public const string sn_TorlaRia = "TorlaRia";
		public const string sn_FileExplorerContextMenu = "FileExplorerContextMenu";
		public const string sn_Notifications = "Notifications";
		public const string sn_PrivacyAndSecurity = "PrivacyAndSecurity";


		public const string en_RunAsService = "RunAsService";
		public const string en_SetServiceInitialPrerequisites = "SetServiceInitialPrerequisites";
		public const string en_AutoStart = "AutoStart";

		public const string en_DemoWatermark = "DemoWatermark";

		public const string en_SendErrorNotification = "SendErrorNotification";

		public const string en_MinimizeToTray = "MinimizeToTray";

		public const string en_UnlockCPPassword = "UnlockCPPassword";

		public const string en_EnableExtendedFeatures = "EnableExtendedFeatures";

		public const string en_ViewMode = "ViewMode";
		public const string en_NumberOfCopies = "NumberOfCopies";
		public const string en_DeleteSourceFile = "DeleteSourceFile";


		internal MainWindow OwnerWindow;
		internal App app;

		internal bool runAsService;
		internal bool setServiceInitialPrerequisites;
		internal bool demoWatermark;
		internal bool enableExtendedFeatures;

		internal bool sendErrorNotification;
		internal Fm_Tp_SMTPServerSettings SmtpSettings =								new Fm_Tp_SMTPServerSettings();

		internal string language =							"en";
		internal bool checkForUpdates =							true;
		internal DateTime checkNewVerDate;
		internal bool minimizeToTray =							true;
		internal string unlockCPPassword;
		internal bool ctxMenuEnabled =							true;

		/// <summary>
		/// forAllUsers selects the common or the per-user application data folder. Both subfolder
		/// and file name are "TorlaRia" with the "settings" extension. Setup runs last so it sees
		/// these values.
		/// </summary>
		public FMSettings(bool forAllUsers)
		{
			app = Application.Current as App;
			setServiceInitialPrerequisites =			true;
			minimizeToTray =							true;
			ctxMenuEnabled =							true;

			Fid =					forAllUsers ? Environment.SpecialFolder.CommonApplicationData : Environment.SpecialFolder.ApplicationData;
			SubFolderName =			FileName =								sn_TorlaRia;
			FileExt =								App.FMSETTINGS_FILEEXT;
			Setup();
		}

		public override void Setup(XmlLogger log = null)
		{
			// Null when the main window is not yet a MainWindow, and DoLoad then skips the HFCore
			// and log sections.
			OwnerWindow =			app.MainWindow as MainWindow;
			base.Setup(log);
		}

		public bool Load(string from)
		{
			// Cleared first, so keys from an earlier load can't carry over into this one.
			Clear();
			var rc = LoadFromString(from);
			DoLoad(rc);
			return rc;
		}
        public override bool Load()
        {
			Clear();
            var rc = LoadFromFile(FilePath);
			DoLoad(rc);
			return rc;
        }

        /// <summary>
        /// Every read has a default, so a missing key still leaves each field with a defined value.
        /// </summary>
        public void DoLoad(bool readenOk)
        {
			runAsService =							GetBool			(sn_TorlaRia,				en_RunAsService,							false);
			setServiceInitialPrerequisites =		GetBool			(sn_TorlaRia,				en_SetServiceInitialPrerequisites,			true);
			demoWatermark =							GetBool			(sn_TorlaRia,				en_DemoWatermark,							false);
			if (OwnerWindow != null)
			{
				IniFile ini = this;
				OwnerWindow.hfCore.ss.Get(ref ini);
			}

			enableExtendedFeatures =				GetBool			("HotFolders",				en_EnableExtendedFeatures,					false);

			sendErrorNotification =					GetBool			(sn_Notifications,			en_SendErrorNotification,					false);
			SmtpSettings.Get(this, sn_Notifications);

			if (OwnerWindow != null)
			{
				OwnerWindow.log.LoadSetting(this, "Log");
				if (OwnerWindow.log.LogFolderTemplate == "%ALLUSERSPROFILE%")	//old version fix
				{
					OwnerWindow.log.LogFolderTemplate = AppLogger.Def_LogFolderTemplate;
				}
			}
			language =								GetString		("Interface",				"Language",									"en");
			// Forced to true on every load, whatever the file holds; DoSave still writes it under
			// Interface as CheckForUpdates.
			checkForUpdates =						true;
			minimizeToTray =						GetBool			("Interface",				en_MinimizeToTray,							true);
			// Stored encrypted in the file and decrypted on read, with an empty string as the
			// default.
			unlockCPPassword =						GetEncryptedString("Interface",				en_UnlockCPPassword,						"");

			ctxMenuEnabled =						GetBool			(sn_FileExplorerContextMenu, "Enabled",								true);
		}

		public void DoSave()
		{
			// Clearing first drops any key that is not rewritten below. OwnerWindow must be set,
			// because the HFCore and log settings are written through it without a null check.
			Clear();

			SetBool			(sn_TorlaRia,		en_RunAsService,				runAsService);
			SetBool			(sn_TorlaRia,		en_SetServiceInitialPrerequisites,	setServiceInitialPrerequisites);
			SetBool			(sn_TorlaRia,		en_DemoWatermark,				demoWatermark);
			// Stamps the version from App, so a saved file records 6 and 0.
			SetInts			(sn_TorlaRia,		"ProductVersion",							new[] {App.VersionMajor, App.VersionMinor});

			OwnerWindow.hfCore.SaveSettings(this);

			SetBool			("HotFolders",		en_EnableExtendedFeatures, enableExtendedFeatures);

			SetBool			(sn_Notifications,		en_SendErrorNotification,		sendErrorNotification);
			SmtpSettings.Set(this, sn_Notifications);

			OwnerWindow.log.SaveSetting(this, "Log");

			SetString		("Interface",		"Language",						language);
			SetBool			("Interface",		"CheckForUpdates",				checkForUpdates);
			SetBool			("Interface",		en_MinimizeToTray,				minimizeToTray);
			SetEncryptedString("Interface",		en_UnlockCPPassword,			unlockCPPassword);

			SetBool			(sn_FileExplorerContextMenu, "Enabled",				ctxMenuEnabled);
		}

		public override bool Save()
		{
			DoSave();
			return SaveToFile(FilePath);
		}


		internal string GetFMTempFolderPath(bool create = false)
		{
			// The Temp folder sits in the settings folder and is created only when create is true.
			var path = LongPath.Combine(FolderPath, "Temp");
			if (create)
				path.CreateFolder();
			return path;
		}

		internal string GetFMAppTempFolderPath(string appNameId, bool create, bool clear)
		{
			var path = LongPath.Combine(GetFMTempFolderPath(), appNameId);
			// An existing folder is emptied only when clear is true, and a missing one is created
			// only when create is true, so with both false the path is returned unchanged.
			if (path.FolderExists())
			{
				if (clear)
					path.EmptyFolder();
			}
			else if (create)
				path.CreateFolder();
			return path;
		}



		public static RC ExportAllSettingsToZip(string arcFilepath, FMSettings appSettings, out string errorDetails)
		{
			// The archive holds every *.rule file, the main settings file and any
			// TorlaRia-*.settings files.
			var list = LongDirectory.GetFiles(appSettings.FolderPath, "*.rule").ToList();
			list.Add(LongPath.Combine(appSettings.FolderPath, appSettings.FilePath));
			var list1 = LongDirectory.GetFiles(appSettings.FolderPath, "TorlaRia-*.settings");
			if (!list1.IsNullOrEmpty())
				list.AddRange(list1);

			return Archive.Create(arcFilepath, ref list, out errorDetails);
		}

		public static RC ImportAllSettingsToZip(string arcFilepath, FMSettings appSettings, out string errorDetails)
		{
			// The old rule files and extra settings files are deleted first, so rules that are not
			// in the archive don't remain after the import.
			appSettings.FolderPath.DeleteFiles("*.rule");
			appSettings.FolderPath.DeleteFiles("TorlaRia-*.settings");

			return Archive.ExtractAll(arcFilepath, appSettings.FolderPath, out errorDetails);
		}

		public class Fm_Tp_SMTPServerSettings : Tp_SMTPServerSettings
		{
			/// <summary>
			/// The names in curly braces are placeholders in the default subject and body
			/// templates.
			/// </summary>
			public override string Def_Subject => "TorlaRia: {Date} {Time} - {Severity} alert hot folder \"{HFName}\" - \"{DocName}\"";

			public override string Def_Body => "Action #{ActNumber} - \"{ActName}\" - {Severity} - {ErrorMsg}";

			public Fm_Tp_SMTPServerSettings Clone()
			{
				var rc = new Fm_Tp_SMTPServerSettings();
				rc.Assign(this);
				return rc;
			}
		}
	}
}

/*
 * Defines a hot-folder rule: its settings, how it is stored and how its source is scanned.
 * Settings go to and from an INI text that Save packs as "Content.ini" into an archive next to
 * each action's own entries, and Load reverses this to rebuild actions, a list of root chains each
 * holding ordered actions. CheckSource is throttled by RescanPeriod and lastCheckHotFolderTime. It
 * lists files from a local folder, an FTP server or a mailbox, filters and sorts them, and hands
 * them as IncomingFile items to MoveFilesFromHotFolderToProcessingFolder. Each document gets a
 * work folder under processingFolder\R(id)\docUid, numbered by _documentUid, where JobSublog keeps
 * the job log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using Utils;

namespace HotFolders
{
	/// <summary>
	/// Правило - совокупность параметров: 
	/// расположение исходной папки сканирования,
	/// расписание, 
	/// цепочка задач (действие-фильтр)
	/// </summary>
	public partial class Rule
	{
		/// <summary>
		/// 3-state: watching, running, paused
		/// </summary>
		public enum RuleStatus
		{
			Watching,
			Running,
			Paused,
		}

		public enum RuleSource
		{
			Folder, Ftp, MailBox
		}

		/// <summary>
		/// Stages reported through hf.OnRuleFileProcessing. Queued is sent when a file lands in its
		/// processing folder, Started and Finished bracket ExecuteJob, and
		/// RootActionsChainEndedWithError is sent when a chain stops under
		/// BreakActionsChainOnError.
		/// </summary>
		public enum FileProcessingStage
		{
			Queued,
			Started,
			RootActionsChainEndedWithError,
			Finished,
			Cancelling,
			Unknown = -1,
		}

		/// <summary>
		/// Chosen by DoAfterInetErrorAction after a failed FTP or mailbox fetch. It is stored as an
		/// int under en_InetErrorAction, and the default read from an INI without the entry is 1,
		/// IncreaseRescanPeriod.
		/// </summary>
		public enum AfterInetError
		{
			StopRule = 0,
			IncreaseRescanPeriod = 1,
			None = -1
		}

		/// <summary>
		/// Sorting order of found files in source location
		/// </summary>
		public enum FilesSort
		{
			/// <summary>
			/// Any value other than Unsorted also makes a postponed, locked or failed file end the
			/// moving of the rest of the batch, so that later files are not queued ahead of it.
			/// Unsorted is what LoadDataFromIni gives when SortFiles is absent.
			/// </summary>
			Name = 0,
			Type = 1,
			Date = 2,
			Size = 3,
			Path = 4,
			Unsorted = -1,
		};

		/// <summary>
		/// Rule priority
		/// </summary>
		public enum StdPriority
		{
			/// <summary>
			/// Stored by name at index 0 of the Schedule/Priority entry. Any other integer is a
			/// custom priority, detected by IsCustomPriority.
			/// </summary>
			High = 1,
			Normal = 0,
			Low = -2,
		}

		#region [Ini keywords]
		/// <summary>
		/// In the constants below, sn_ names are used as INI section names and en_ names as entry
		/// names.
		/// </summary>
		public const string en_Name = "Name";
		public const string en_Description = "Description";
		public const string en_Id = "Id";
		public const string en_Active = "Active";
		public const string en_Priority = "Priority";
		public const string en_Busy = "Busy";

		public const string sn_File = "File";

		public const string sn_Rule = "Rule";

		public const string sn_Schedule = "Schedule";
		public const string sn_FilesAndFolders = "FilesAndFolders";
		public const string sn_Notify = "Notify";

		public const string sn_MailBox = "MailBox";

		public const string sn_Ftp = "Ftp";

		public const string en_NewRescanAfterInetError = "NewRescanAfterInetError";
		#endregion // [Ini keywords]

		#region [Internal file's keywords]
		// File
		internal const string sn_Action = "Action";
		/// <summary>
		/// Written to the File section by Save, SaveToFolder and SaveAsFlatRule, with
		/// ruleFileVersion and the local save time.
		/// </summary>
		internal const string en_Version = "Version";
		internal const string en_Updated = "Updated";

		// Rule
		internal const string en_DisableMultiTasking = "DisableMultiTasking";

		// Schedule
		internal const string en_RescanPeriod = "RescanPeriod";

		// FilesAndFolders
		internal const string en_Source = "Source";
		internal const string en_HotFolder = "HotFolder";
		internal const string en_ProcessedFolder = "ProcessedFolder";
		internal const string en_UnableToProcessFolder = "UnableToProcessFolder";
		internal const string en_MoveInputFilesToProcessedFolder = "MoveInputFilesToProcessedFolder";
		internal const string en_DeleteProcessedFilesAfter = "DeleteProcessedFilesAfter";
		internal const string en_DeleteEmptySubfolders = "DeleteEmptySubfolders";
		internal const string en_RecurseSubfolders = "RecurseSubfolders";
		internal const string en_SortFiles = "SortFiles";
		internal const string en_KeepOriginalSubfolders = "KeepOriginalSubfolders";
		internal const string en_HotFolderIncludeMasks = "HotFolderIncludeMasks";
		internal const string en_HotFolderExcludeMasks = "HotFolderExcludeMasks";
		internal const string en_UnpackArchivesImmediately = "UnpackArchivesImmediately";


		// Notify
		internal const string en_Smtp_ToAddress = "Smtp_ToAddress";
        internal const string en_InetErrorAction = "InetErrorAction";


		// File.Job
		internal const string en_Subfolder = "Subfolder";
		/// <summary>
		/// Holds two values: index 0 is a bool and index 1 the start time. Both are written by Run
		/// and read back by EnumAllFilesInQueue.
		/// </summary>
		internal const string en_JobStarted = "JobStarted";
		internal const string en_EMailUid = "EMailUid";
		internal const string en_DocUid = "DocUid";

		// File.Job.Info
		internal const string en_AlreadyPlacedInProcessingFolder = "AlreadyPlacedInProcessingFolder";
		#endregion // [Internal file's keywords]

		#region [Work files and folders names]
		/// <summary>
		/// Layout of each document's work folder: O holds the original file, O\X holds fileinfo.ini
		/// and the job log, and T is the temp folder handed to actions.
		/// </summary>
		private const string ORIG_FILE_SUBFOLDER = "O";         // Подкаталог оригинального файла [rule.docs.orig.file]
		private const string JOB_INFO_SUBFOLDER = ORIG_FILE_SUBFOLDER + "\\X"; // Подкаталог информации по заданию [rule.docs.job.info]
		private const string TEMP_SUBFOLDER = "T";              // Подкаталог временной рабочей папки задания [rule.docs.temp]
		private const string FILEINFO_INI = "fileinfo.ini";     // Файл rule.docs.job.info.fileinfo
		private const string JOB_LOG = "flog.xml";              // Лог задания [rule.docs.job.info.log]
		#endregion // [Work files and folders names]

		/// <summary>
		/// Newline-separated masks that LoadDataFromIni applies when the INI has no exclude list,
		/// so new and cleared rules skip these names.
		/// </summary>
		public const string Def_ExcludeMasks = "~$*.*\n*.db\ndesktop.ini\n*.crdownload";

		public const int ruleFileVersion = 2;

		/// <summary>
		/// The owning Core, which supplies global settings (hf.ss), the main log, folders, job
		/// counters and events. Only the public constructors set it; the protected parameterless
		/// one leaves it null.
		/// </summary>
		private readonly Core hf;

		#region [Rule data]
        public string Name { get; set; }
		public string Description { get; set; }
		/// <summary>
		/// Also names the rule file and the rule processing folder through its URL-safe Base64
		/// form, is saved as eight hex digits, and forms the upper 32 bits of the active task keys.
		/// </summary>
		public UInt32 Id { get; set; }
		public bool Active { get; set; }
		public bool DisableMultiTasking { get; set; }
		/// <summary>
		/// RescanPeriod in seconds
		/// </summary>
		public int RescanPeriod { get; set; }
		/// <summary>
		/// Either a StdPriority value or any custom integer.
		/// </summary>
		public int Priority { get; set; }

		public RuleSource Source { get; set; }
		/// <summary>
		/// Folder that contain input documents
		/// </summary>
		public string HotFolder { get; set; }
		public string ProcessedFolder { get; set; }
		public string UnableToProcessFolder { get; set; }
		public bool MoveInputFilesToProcessedFolder { get; set; }
		/// <summary>
		/// Leave value &lt;0 if you want not to delete documents in ProcessedFolder
		/// </summary>
		public int DeleteProcessedFilesAfter { get; set; }
		public bool DeleteEmptySubfolders { get; set; }
		public bool RecurseSubfolders { get; set; }
		public FilesSort SortFiles { get; set; }
		public bool KeepOriginalSubfolders { get; set; }
		public List<string> HotFolderIncludeMasks { get; set; }
		public List<string> HotFolderExcludeMasks { get; set; }
		public bool UnpackArchivesImmediately { get; set; }
		public string Smtp_ToAddress { get; set; }
        public AfterInetError InetErrorAction { get; set; }

		/// <summary>
		/// These settings objects are created once and then filled in place by Assign and
		/// LoadDataFromIni, never replaced there.
		/// </summary>
		public TaskProcessor.Communicator.Tp_IncomingEMailSettings MailBox_Source { get; set; } = new TaskProcessor.Communicator.Tp_IncomingEMailSettings();
		public TaskProcessor.Communicator.Tp_FtpSettings Ftp_Source { get; set; } = new TaskProcessor.Communicator.Tp_FtpSettings();
		/// <summary>
		/// Default 600 seconds. DoAfterInetErrorAction raises RescanPeriod to this value after a
		/// failed fetch.
		/// </summary>
		public int NewRescanAfterInetError = (int)TimeSpan.FromMinutes( 10 ).TotalSeconds;

		#endregion // [Rule data]

		/// <summary>
		/// The outer list holds root chains, each run on a fresh copy of the original file; the
		/// inner list holds the actions of one chain, run in order. The positions become the
		/// 1-based "A(chain,action)" keys in saved packages.
		/// </summary>
		public readonly List<List<RuleAction>> actions = new List<List<RuleAction>>();

		/// <summary>
		/// -1 means the period has not been raised. Otherwise it holds the period that
		/// TryRestoreRescanPeriod puts back after the next successful FTP or mailbox check.
		/// </summary>
		private int originalRescanPeriod = -1;
		/// <summary>
		/// Null makes the next CheckSource scan at once, without waiting for RescanPeriod.
		/// </summary>
		public DateTime? lastCheckHotFolderTime;        // Last check hot folder time (to calculate rescan period)
		/// <summary>
		/// Remembers files found locked across scans. IsFileReadyForMoving consults it and OnIdle
		/// trims it.
		/// </summary>
		private readonly LockedFilesListWrapper lockedFilesList = new LockedFilesListWrapper();

		/// <summary>
		/// Non-empty means the rule was paused by an error (see RulePausedAfterError). It is saved
		/// and loaded with the rule settings.
		/// </summary>
		public readonly PauseRuleReason pauseRuleReason = new PauseRuleReason();
		/// <summary>
		/// Folds repeated "no EMail" messages into one renewing log record with a check counter and
		/// a start time. It is cleared whenever mail arrives or the fetch fails.
		/// </summary>
		private readonly RenewingLastLogRecord mailLastRecord = new RenewingLastLogRecord();

		/// <summary>
		/// Number of Run calls in progress, changed only through Interlocked.
		/// </summary>
		protected volatile int _runningCount;
		/// <summary>
		/// Next docUid to hand out. Documents numbered from _runningIdx up to _documentUid - 1 are
		/// waiting in the processing folder.
		/// </summary>
		uint _documentUid;
		/// <summary>
		/// docUid of the next document to run. GoNext advances it, and SaveWorkingStatus and
		/// RestoreWorkingStatus carry it together with _documentUid.
		/// </summary>
		volatile uint _runningIdx;

		public int RunningCount { get { return _runningCount; } }

		/// <summary>
		/// An inactive rule reports Paused even while jobs are still running. Otherwise it is
		/// Running while at least one Run is in progress.
		/// </summary>
		public RuleStatus Status
		{
			get
			{
				if( !Active )
					return RuleStatus.Paused;
				if( RunningCount <= 0 )
					return RuleStatus.Watching;
				return RuleStatus.Running;
			}
		}

		public bool RulePausedAfterError { get { return !pauseRuleReason.IsEmpty(); } }


		/// <summary>
		/// A blank Rule, create only by Core!
		/// </summary>
		protected Rule() { }

		/// <summary>
		/// A new empty rule, ready fot editing, create only by Core!
		/// </summary>
		public Rule(Core hf)
		{
			// hf must be set before Clear, because LoadDataFromIni reads hf.ss for the subfolder
			// defaults.
			this.hf = hf;
			Clear();
			Id = hf.GetRuleUID();
			UnableToProcessFolder = "%UNABLETOPROCESS%";
			RecurseSubfolders = hf.ss.recurseSubfolders;
			DeleteEmptySubfolders = hf.ss.deleteEmptySubfolders;
		}

		/// <summary>
		/// For cloning
		/// </summary>
		public Rule(Rule rhs)
		{
			// Assign copies Id as well, so this copy shares the source's rule file name and
			// processing folder.
			hf = rhs.hf;
			Assign( rhs );
		}

		/// <summary>
		/// Clear fields for a new rule
		/// </summary>
		public void Clear()
		{
			// An empty IniFile makes every getter return its default, so all settings fall back to
			// the values a missing entry would get, for example Active true and RescanPeriod 1.
			LoadDataFromIni( new Utils.IniFile() );

			actions.Clear();
			pauseRuleReason.Clear();
		}

		/// <summary>
		/// Cleaning before deleting
		/// </summary>
		public void Cleanup()
		{
			Clear();
		}

		public void DeleteFile( bool deleteCorrespondingFolders )
		{
			// Removes the rule file. With deleteCorrespondingFolders it also removes the hot and
			// processed folders, and the hot folder's parent when the grandparent is
			// defaultFolder\Hot Folders. Example: HotFolder D:\Data\Hot Folders\Inv\In gives
			// prevHF D:\Data\Hot Folders\Inv and prevPHF D:\Data\Hot Folders, so Inv is deleted
			// when defaultFolder is D:\Data.
			FSExtensions.DeleteFile_Logged( GetFilepath(), hf.log );
			if( deleteCorrespondingFolders )
			{
				FSExtensions.DeleteFolder_Logged( HotFolder, false, hf.log );
				FSExtensions.DeleteFolder_Logged( ProcessedFolder, false, hf.log );
				string prevHF = FSExtensions.GetPrevLevelFolder( FSExtensions.NormalizePath( HotFolder ) );
				string prevPHF = FSExtensions.GetPrevLevelFolder( prevHF );
				if( prevHF != null && prevPHF != null )
				{
					string defaultHotFoldersFolder = LongPath.Combine( FSExtensions.NormalizePath( hf.ss.defaultFolder ), "Hot Folders" );
					if( prevPHF.Equals( defaultHotFoldersFolder, StringComparison.InvariantCultureIgnoreCase ) )
						FSExtensions.DeleteFolder_Logged( prevHF, false, hf.log );
				}
			}
		}

		public Rule Clone()
		{
			// NewRule supplies an hf-bound rule with a fresh Id, but Assign then overwrites that
			// Id with this rule's Id.
			Rule newOne = hf.NewRule(); // no blank rule!
			newOne.Assign( this );
			return newOne;
		}

		/// <summary>
		/// Deep copy of the settings: mask lists are copied with ToList and actions are cloned one
		/// by one. Working state is not copied: counters, lastCheckHotFolderTime and the queue
		/// indexes stay as they were.
		/// </summary>
		public virtual void Assign( Rule rhs )
		{
			Name = rhs.Name;
			Description = rhs.Description;
			Id = rhs.Id;
			Active = rhs.Active;
			DisableMultiTasking = rhs.DisableMultiTasking;
			RescanPeriod = rhs.RescanPeriod;
			Priority = rhs.Priority;

			Source = rhs.Source;
			HotFolder = rhs.HotFolder;
			MailBox_Source.Assign( rhs.MailBox_Source );
			Ftp_Source.Assign( rhs.Ftp_Source );
			ProcessedFolder = rhs.ProcessedFolder;
			UnableToProcessFolder = rhs.UnableToProcessFolder;
			MoveInputFilesToProcessedFolder = rhs.MoveInputFilesToProcessedFolder;
			DeleteProcessedFilesAfter = rhs.DeleteProcessedFilesAfter;
			DeleteEmptySubfolders = rhs.DeleteEmptySubfolders;
			RecurseSubfolders = rhs.RecurseSubfolders;
			SortFiles = rhs.SortFiles;
			KeepOriginalSubfolders = rhs.KeepOriginalSubfolders;
			HotFolderIncludeMasks = rhs.HotFolderIncludeMasks?.ToList() ?? null;
			HotFolderExcludeMasks = rhs.HotFolderExcludeMasks?.ToList() ?? null;
			UnpackArchivesImmediately = rhs.UnpackArchivesImmediately;

			Smtp_ToAddress = rhs.Smtp_ToAddress;
            InetErrorAction = rhs.InetErrorAction;
			NewRescanAfterInetError = rhs.NewRescanAfterInetError;

			pauseRuleReason.Assign( rhs.pauseRuleReason );
			actions.Clear();
			foreach( List<RuleAction> holder_rhs in rhs.actions )
			{
				List<RuleAction> holder = new List<RuleAction>();
				foreach( RuleAction actionOrg in holder_rhs )
				{
					RuleAction actionClone = actionOrg.Clone( );
					holder.Add( actionClone );
				}
				actions.Add( holder );
			}
		}

		/// <summary>
		/// The rule file is an archive read wholly into memory. "Content.ini" in it holds the
		/// settings; each action reads its own entries by index.
		/// </summary>
		public bool Load( string filepath, out string errorDetails )
		{
			errorDetails = null;

			Dictionary<string, byte[]> package;
			if( Archive.ExtractAllToMemory( filepath, out package ) != RC.OK ||
				!package.ContainsKey( "Content.ini" ) )
			{
				errorDetails += "Rule file is corrupted or invalid.\n\"" + filepath + "\"";
				return false;
			}
			Utils.IniFile iniFile = Utils.IniFile.FromString( StringExtensions.FromUtf8ToUnicodeString( package["Content.ini"], "" ) );
			if( iniFile == null )
			{
				errorDetails += "Rule file is corrupted: Load Content.ini failed";
				return false;
			}
			LoadDataFromIni( iniFile );

			actions.Clear();
			// For each chain index, actions are loaded from index 0 until LoadFrom returns null,
			// and a null at action 0 ends the load. Example with chains of 2 and 1 actions: (0,0),
			// (0,1), then (0,2) is null; (1,0), then (1,1) is null; (2,0) is null, so loading
			// exits. The details from each terminating null are still appended, so errorDetails
			// can be set even when Load returns true.
			for( int holderIdx = 0; ; holderIdx++ )
			{
				List<RuleAction> holder = new List<RuleAction>();
				for( int actionIdx = 0; ; actionIdx++ )
				{
					RuleAction action = RuleAction.LoadFrom( hf, package, actionIdx, holderIdx, out string errDetails );
					if( action == null )
					{
						errorDetails += errDetails;
						if( actionIdx == 0 ) goto exit;
						break;
					}
					// Back-reference so each action's settings know their rule.
					action.Settings.rule = this;
					holder.Add( action );
				}
				actions.Add( holder );
			}
			exit:
			return true;
		}

		public virtual void LoadDataFromIni( IniFile ini )
		{
			// These defaults are also what Clear resets to, since it loads from an empty INI.
			Name = ini.GetString( sn_Rule, en_Name, "", 0 );
			Description = ini.GetString( sn_Rule, en_Description, "", 0);
			Id = ini.GetUInt( sn_Rule, en_Id, 0, 0);
			Active = ini.GetBool( sn_Rule, en_Active, true, 0);
			DisableMultiTasking = ini.GetBool( sn_Rule, en_DisableMultiTasking, false, 0);

			RescanPeriod = ini.GetInt( sn_Schedule, en_RescanPeriod, 1, 0);
			int priority;
			// Index 0 holds a StdPriority name. When it does not parse, as with "Custom", the
			// integer at index 1 is used. This matches SaveDataToIni, which always writes both.
			var p = ini.GetEnum<StdPriority>( sn_Schedule, en_Priority );
			if( p.HasValue )
				priority = (int)p.Value;
			else
				priority = ini.GetInt( sn_Schedule, en_Priority, 0, 1 ); // int (priority custom value)
			Priority = priority;

			// Cast from int without a range check. CheckSource leaves rc at IMAGING_ERR_UNEXPECTED
			// for values its switch does not handle.
			Source = (RuleSource)ini.GetInt( sn_FilesAndFolders, en_Source, 0, 0);
			HotFolder = ini.GetString( sn_FilesAndFolders, en_HotFolder, "", 0);
			ProcessedFolder = ini.GetString( sn_FilesAndFolders, en_ProcessedFolder, "", 0);
			UnableToProcessFolder = ini.GetString( sn_FilesAndFolders, en_UnableToProcessFolder, "%UNABLETOPROCESS%", 0);
			MoveInputFilesToProcessedFolder = ini.GetBool( sn_FilesAndFolders, en_MoveInputFilesToProcessedFolder, true, 0);
			DeleteProcessedFilesAfter = ini.GetInt( sn_FilesAndFolders, en_DeleteProcessedFilesAfter, -1, 0);
			DeleteEmptySubfolders = ini.GetBool( sn_FilesAndFolders, en_DeleteEmptySubfolders, hf.ss.deleteEmptySubfolders, 0);
			RecurseSubfolders = ini.GetBool( sn_FilesAndFolders, en_RecurseSubfolders, hf.ss.recurseSubfolders, 0);
			SortFiles = ini.GetEnum<FilesSort>( sn_FilesAndFolders, en_SortFiles, FilesSort.Unsorted, 0 );
			KeepOriginalSubfolders = ini.GetBool( sn_FilesAndFolders, en_KeepOriginalSubfolders, true, 0);
			HotFolderIncludeMasks = ini.GetStringList( sn_FilesAndFolders, en_HotFolderIncludeMasks, null);
			// A missing exclude list, read as null, gets the default masks.
			List<string> excludeMasks = ini.GetStringList( sn_FilesAndFolders, en_HotFolderExcludeMasks, null);
			if( excludeMasks != null )
			{
				HotFolderExcludeMasks = excludeMasks;
			}
			else if( excludeMasks == null )
			{
				// if not set yet
				HotFolderExcludeMasks = Def_ExcludeMasks.Split( '\n' ).ToList();
			}
			UnpackArchivesImmediately = ini.GetBool( sn_FilesAndFolders, en_UnpackArchivesImmediately, true, 0);
			pauseRuleReason.Load( ini, "PauseRuleReason" );

			( (TaskProcessor.Communicator.Tp_Base)MailBox_Source ).Get( ini, sn_MailBox, "" );
			Ftp_Source.Get( ini, sn_Ftp );

			Smtp_ToAddress = ini.GetString( sn_Notify, en_Smtp_ToAddress, "", 0);
			// Default 1, which is IncreaseRescanPeriod.
			InetErrorAction = (AfterInetError)ini.GetInt( sn_Rule, en_InetErrorAction, 1, 0 );
			NewRescanAfterInetError = ini.GetInt( sn_Rule, en_NewRescanAfterInetError, (int)TimeSpan.FromMinutes( 10 ).TotalSeconds, 0 );
		}

		/// <summary>
		/// Writes the header, the settings and every action's package entries, then archives them
		/// at GetFilepath. A failure is logged with the archive's error details or the code's
		/// description.
		/// </summary>
		public bool Save()
		{
			Utils.IniFile iniFile = new Utils.IniFile();
			iniFile.SetInt( sn_File, en_Version, ruleFileVersion, 0 );
			iniFile.SetString( sn_File, en_Updated, DateTime.Now.ToString( "yyyy-MM-dd HH-mm-ss", System.Globalization.CultureInfo.InvariantCulture ), 0 );

			SaveDataToIni( iniFile );

			Dictionary<string, object> package = new Dictionary<string, object>() { ["Content.ini"] = iniFile.ToString() };
			RC rc;
			string errDetails;
			// SaveTo gets 0-based indexes. The keys it produces are 1-based, as the
			// "A(h,a)/Settings.ini" lookup in SaveToFolder shows.
			for( int hIdx = 0; hIdx < actions.Count; hIdx++ )
				for( int aIdx = 0; aIdx < actions[hIdx].Count; aIdx++ )
					actions[hIdx][aIdx].SaveTo( package, aIdx, hIdx );
			rc = Archive.Create( GetFilepath(), ref package, out errDetails );
			if( rc != RC.OK )
			{
				hf.log.NewRec_Error( "Unable to save rule: \"" + Name + "\"" ).
					Add( errDetails ?? rc.GetDescription(), "e" ).
					Write();
			}
			return rc == RC.OK;
		}

		/// <summary>
		/// Same as Save, but it targets another folder and returns the written path. It can strip
		/// security info from Content.ini and from each action's Settings.ini.
		/// </summary>
		public bool SaveToFolder( string folder, bool removeSecurityInfo, out string outFilepath )
		{
			outFilepath = null;
			Utils.IniFile iniFile = new Utils.IniFile();
			iniFile.SetInt( sn_File, en_Version, ruleFileVersion, 0 );
			iniFile.SetString( sn_File, en_Updated, DateTime.Now.ToString( "yyyy-MM-dd HH-mm-ss", System.Globalization.CultureInfo.InvariantCulture ), 0 );
			
			SaveDataToIni( iniFile );
			if( removeSecurityInfo )
				TaskProcessor.Communicator.IniFileHelper.RemoveSecurityInfo( iniFile );

			Dictionary<string, object> package = new Dictionary<string, object>() { ["Content.ini"] = iniFile.ToString() };
			RC rc;
			string errDetails;
			for( int hIdx = 0; hIdx < actions.Count; hIdx++ )
				for( int aIdx = 0; aIdx < actions[hIdx].Count; aIdx++ )
				{
					actions[hIdx][aIdx].SaveTo( package, aIdx, hIdx );
					if( removeSecurityInfo )
					{
						// For the first action of the first chain the key is
						// "A(1,1)/Settings.ini". Only string entries that parse as INI are
						// rewritten; other entries stay as SaveTo left them.
						string key = string.Format( "A({0},{1})/Settings.ini", hIdx + 1, aIdx + 1 );
						if( package.TryGetValue( key, out object settings ) && settings is string settingsStr )
						{
							IniFile ini = IniFile.FromString( settingsStr );
							if( ini != null )
							{
								TaskProcessor.Communicator.IniFileHelper.RemoveSecurityInfo( ini );
								package[key] = ini.ToString();
							}
						}
					}
				}
			outFilepath = LongPath.Combine( folder, GetFilename() );
			rc = Archive.Create( outFilepath, ref package, out errDetails );
			if( rc != RC.OK )
			{
				hf.log.NewRec_Error( "Unable to save rule: \"" + Name + "\"" ).
					Add( errDetails ?? rc.GetDescription(), "e" ).
					Write();
			}
			return rc == RC.OK;
		}
		
		/// <summary>
		/// Example: 1, 0 and -2 are standard; -1 or 5 are custom.
		/// </summary>
		public static bool IsCustomPriority( int value )
		{
            var p = (StdPriority)value;
            return p != StdPriority.Low && p != StdPriority.Normal && p != StdPriority.High;
		}

		public virtual void SaveDataToIni( IniFile ini )
		{
			ini.SetString( sn_Rule, en_Name, Name, 0 );
			ini.SetString( sn_Rule, en_Description, Description, 0 );
			ini.SetUInt( sn_Rule, en_Id, Id, 0, "{0:X8}" );
			ini.SetBool( sn_Rule, en_Active, Active, 0 );
			ini.SetBool( sn_Rule, en_DisableMultiTasking, DisableMultiTasking, 0);

			ini.SetInt( sn_Schedule, en_RescanPeriod, RescanPeriod, 0 );
			// A custom value gets the literal "Custom" at index 0, which GetEnum cannot parse, so
			// loading falls back to the integer written at index 1.
			if( IsCustomPriority( Priority ) )
				ini.SetString( sn_Schedule, en_Priority, "Custom" );
			else
				ini.SetEnum<StdPriority>( sn_Schedule, en_Priority, (StdPriority)Priority );
			ini.SetInt( sn_Schedule, en_Priority, Priority, 1 ); // int (priority custom value)

			ini.SetInt( sn_FilesAndFolders, en_Source, (int)Source, 0 );
			ini.SetString( sn_FilesAndFolders, en_HotFolder, HotFolder, 0 );
			ini.SetString( sn_FilesAndFolders, en_ProcessedFolder, ProcessedFolder, 0 );
			ini.SetString( sn_FilesAndFolders, en_UnableToProcessFolder, UnableToProcessFolder, 0 );
			ini.SetBool( sn_FilesAndFolders, en_MoveInputFilesToProcessedFolder, MoveInputFilesToProcessedFolder, 0 );
			ini.SetInt( sn_FilesAndFolders, en_DeleteProcessedFilesAfter, DeleteProcessedFilesAfter, 0 );
			ini.SetBool( sn_FilesAndFolders, en_DeleteEmptySubfolders, DeleteEmptySubfolders, 0);
			ini.SetBool( sn_FilesAndFolders, en_RecurseSubfolders, RecurseSubfolders, 0);
			ini.SetEnum<FilesSort>( sn_FilesAndFolders, en_SortFiles, SortFiles );
			ini.SetBool( sn_FilesAndFolders, en_KeepOriginalSubfolders, KeepOriginalSubfolders, 0 );
			ini.SetStringList( sn_FilesAndFolders, en_HotFolderIncludeMasks, HotFolderIncludeMasks );
			ini.SetStringList( sn_FilesAndFolders, en_HotFolderExcludeMasks, HotFolderExcludeMasks );
			ini.SetBool( sn_FilesAndFolders, en_UnpackArchivesImmediately, UnpackArchivesImmediately, 0 );
			pauseRuleReason.Save( ini, "PauseRuleReason" );

			( (TaskProcessor.Communicator.Tp_Base)MailBox_Source ).Set( ini, sn_MailBox, "" );
			Ftp_Source.Set( ini, sn_Ftp );

			ini.SetString( sn_Notify, en_Smtp_ToAddress, Smtp_ToAddress, 0 );
			ini.SetInt( sn_Rule, en_InetErrorAction, (int)InetErrorAction, 0 );
			ini.SetInt( sn_Rule, en_NewRescanAfterInetError, NewRescanAfterInetError, 0 );
		}

		/// <summary>
		/// "R(base64unsignedInt32).rule"
		/// </summary>
		public string GetFilename()
		{
			// The Id goes through URL-safe Base64, so the file name avoids characters that a path
			// would reject.
			return "R(" + Utils.Base64.ToBase64StringUrlSafe( Id ) + ").rule";
		}

		public string GetFilepath()
		{
			return LongPath.Combine( hf.settingsFolder, GetFilename() );
		}

		/// <summary>
		/// Get processing work folder for the rule (see hf.ss.processingFolder)
		/// </summary>
		/// <returns>"processingFolder\R(Rule.id)"</returns>
		private string GetRuleProcessingFolder()
		{
			// Uses the same Id encoding as GetFilename, so a rule's file and work folder share the
			// R(...) name.
			return LongPath.Combine( hf.ss.processingFolder, "R(" + Utils.Base64.ToBase64StringUrlSafe( Id ) + ")" );
		}

		/// <summary>
		/// Each rule has a subfolder named by incrementing counter in the Processing folder
		/// </summary>
		/// <returns>"processingFolder\R(Rule.id)\uid"</returns>
		private string MakeUniqueFileProcessingFolder( out uint docUid )
		{
			// Post-increment: with _documentUid 7 this returns folder ...\R(id)\7, sets docUid to
			// 7 and leaves the counter at 8.
			docUid = _documentUid++;
			return LongPath.Combine( GetRuleProcessingFolder(), docUid.ToString() );
		}

		/// <summary>
		/// After the document processing has been cancelled due some error
		/// </summary>
		private void Cancel_UniqueFileProcessingFolder()
		{
			// Undoes only the last MakeUniqueFileProcessingFolder. It must follow that call with
			// no other allocation between them, or a docUid that is already in use would be handed
			// out again.
			_documentUid--;
		}

		/// <summary>
		/// Moves the queue to the next docUid. NextFileIsReadyForProcessing looks only at
		/// _runningIdx.
		/// </summary>
		internal void GoNext() { _runningIdx++; }

		/// <summary>
		/// Each processed file has own Processing folder
		/// </summary>
		/// <returns>"fileProcessingFolder\O"</returns>
		private string GetOriginalFileProcessingFolder( string fileProcessingFolder )
		{
			return LongPath.Combine( fileProcessingFolder, ORIG_FILE_SUBFOLDER );
		}

		/// <summary>
		/// Each processed file has own Processing folder
		/// where info about job subfolder is stored
		/// </summary>
		/// <returns>"fileProcessingFolder\O\X"</returns>
		private string GetJobInfoProcessingFolder( string fileProcessingFolder )
		{
			return LongPath.Combine( fileProcessingFolder, JOB_INFO_SUBFOLDER );
		}
		private string GetTempProcessingFolder( string fileProcessingFolder )
		{
			return LongPath.Combine( fileProcessingFolder, TEMP_SUBFOLDER );
		}

		private string GetUnableToProcessFolder()
		{
			// Expands macros such as the default "%UNABLETOPROCESS%" into a real path.
			return hf.ExpandPathMacros( UnableToProcessFolder );
		}

		/// <summary>
		/// Only the file name is tested. It passes the include masks when any non-blank mask
		/// matches, and a list of only blank masks accepts everything. It is then rejected when any
		/// non-blank exclude mask matches. Example: include "*.pdf" with the default excludes
		/// accepts "a.pdf" but rejects "~$a.pdf".
		/// </summary>
		private bool IsFileAcceptable( string filepath )
		{
			string filename = LongPath.GetFileName( filepath );

			if( !HotFolderIncludeMasks.IsNullOrEmpty() )
			{
				bool yes = true;
				foreach( string filterMask in HotFolderIncludeMasks )
					if( !string.IsNullOrWhiteSpace( filterMask ) )
					{
						if( filename.IsMatchFilenameWithWildCards( filterMask ) )
						{
							yes = true;
							break;
						}
						yes = false;
					}
				if( !yes )
					return false;
			}

			if( !HotFolderExcludeMasks.IsNullOrEmpty() )
			{
				foreach( string filterMask in HotFolderExcludeMasks )
					if( !string.IsNullOrWhiteSpace( filterMask ) && filename.IsMatchFilenameWithWildCards( filterMask ) )
						return false;
			}
			return true;
		}

		internal RC CheckSource()
		{
			// Inactive rules report OK without scanning.
			if( !Active ) return RC.OK;

			DateTime now = DateTime.Now;
			// A clock set backwards clears the throttle. Otherwise, with RescanPeriod 30 and the
			// last check 10 s ago, the scan is skipped with PeriodHasNotArivedYet.
			if( lastCheckHotFolderTime != null )
			{
				if( now < lastCheckHotFolderTime )
					lastCheckHotFolderTime = null;
				else if( (now - lastCheckHotFolderTime.Value).TotalSeconds < RescanPeriod ) // check readiness rescan period
					return RC.HotFolders_RulePeriodHasNotArivedYet;
			}
			RC rc = RC.IMAGING_ERR_UNEXPECTED;
			switch( Source )
			{
				case RuleSource.Folder:
					rc = CheckHotFolder();
					break;
				case RuleSource.Ftp:
					rc = CheckFtp();
					break;
				case RuleSource.MailBox:
					rc = CheckMailBox();
					break;
			}
			// The time taken before the scan is recorded whatever the result, so failing sources
			// are also retried only after RescanPeriod.
			lastCheckHotFolderTime = now;
			return rc;
		}

		private RC CheckHotFolder()
		{
			RC rc = RC.IMAGING_ERR_UNEXPECTED;
			try
			{
				// Получить все файлы из исходного папка и его подкаталогов
				List<string> files = LongDirectory.GetFiles( HotFolder, "*.*", RecurseSubfolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly,
					null, ( path ) => IsFileAcceptable( path ) );
				if( files.IsNullOrEmpty() ) return RC.OK;
				// отсортировать входные файлы
				SortIncomingFiles( ref files );
				List<IncomingFile> iFiles = new List<IncomingFile>();
				foreach( string filepath in files )
				{
					IncomingFile file = new IncomingFile() { filepath = filepath };
					string dir = LongPath.GetDirectoryName( filepath );
					// Relative subfolder: with HotFolder C:\In and file C:\In\A\B\x.pdf, the
					// directory C:\In\A\B gives "A\B". Files in the root keep a null subfolder.
					if( dir.Length > HotFolder.Length )
						file.subfolder = dir.Substring( HotFolder.Length ).Trim( '/', '\\' );
					iFiles.Add( file );
					// With hf.ss.fifo only the first file after sorting is queued per scan.
					if( hf.ss.fifo ) break;
				}
				// Обработка
				rc = MoveFilesFromHotFolderToProcessingFolder( in iFiles );
			}
			catch( Exception ex )
			{
				// rc stays IMAGING_ERR_UNEXPECTED when the exception came before the move result
				// was assigned.
				hf.log.ErrorWithDetails( "Error on check HotFolder \"" + HotFolder + "\"", "" + ex );
			}
			return rc;
		}

		private void DoAfterInetErrorAction()
		{
			if( InetErrorAction == AfterInetError.StopRule )
			{
				Active = false;
				pauseRuleReason.Set( PauseRuleReason.ErrorType.ReadHotFolder, "Paused after inet error" );
				hf.OnRuleStatusChanged?.Invoke( this );
				hf.log.Warning( "Rule \"" + Name + "\" paused after inet error" );
			}
			else if( InetErrorAction == AfterInetError.IncreaseRescanPeriod && RescanPeriod < NewRescanAfterInetError )
			{
				originalRescanPeriod = RescanPeriod;
				RescanPeriod = NewRescanAfterInetError;
				hf.log.Warning( string.Format( "Rule \"{0}\" rescan period has been increased to {1} seconds after inet error", Name, RescanPeriod ) );
			}
		}

		private void TryRestoreRescanPeriod( RC rc )
		{
			// Called from the finally blocks of CheckFtp and CheckMailBox, so the first OK fetch
			// puts back the period saved by DoAfterInetErrorAction.
			if( rc == RC.OK && originalRescanPeriod != -1 )
			{
				RescanPeriod = originalRescanPeriod;
				originalRescanPeriod = -1;
				hf.log.Warning( string.Format( "Rule \"{0}\" rescan period restored to {1} second(s)", Name, RescanPeriod ) );
			}
		}

		private RC CheckFtp()
		{
			// Label for log messages: SFTP by protocol type, otherwise FTPS when an SSL mode is
			// set, else FTP.
			string FtpType()
			{
				if( Ftp_Source.type == TaskProcessor.Communicator.Tp_FtpSettings.ProtocolType.SFTP )
					return "SFTP";
				return Ftp_Source.sslMode != SslMode.None ? "FTPS" : "FTP";
			}

			RC rc = RC.IMAGING_ERR_UNEXPECTED;
			string inFilesFolder = null;
			Rule_TP tp = null;
			try
			{
				// Получить все файлы из исходного папка и его подкаталогов
				inFilesFolder = FSExtensions.GetUniqueFolder_Uid32( hf.tempFolder, "thf_", true );
				tp = Rule_TP.CreateNewInst( hf );
				// A clone is used so that the rule's mask and subfolder options do not change the
				// stored Ftp_Source.
				TaskProcessor.Communicator.Tp_FtpSettings ftpSettings = Ftp_Source.Clone();
				ftpSettings.includeMasks = HotFolderIncludeMasks;
				ftpSettings.excludeMasks = HotFolderExcludeMasks;
				ftpSettings.recurseSubFolders = RecurseSubfolders;
				ftpSettings.keepOriginalSubfolders = KeepOriginalSubfolders;
				ftpSettings.deleteEmptySubfolders = DeleteEmptySubfolders;
				rc = tp.GetFtpFiles( ftpSettings, inFilesFolder, out List<string> files );
				if( rc != RC.OK )
				{
					string msg = "Rule \"" + Name + "\" download from " + FtpType() + " \"" + Ftp_Source.hostName + "\" failed: \"" + rc.GetDescription() + "\"";
					// A cancelled download is only warned about and does not trigger
					// DoAfterInetErrorAction.
					if( rc == RC.IMAGING_ERR_CANCELLED )
						tp.AddWarningLogToMainLog( msg );
					else
					{
						tp.AddErrorLogToMainLog( msg );
						DoAfterInetErrorAction();
					}
					return rc;
				}
				if( !files.IsNullOrEmpty() )
					tp.AddLogToMainLog( string.Format( "Rule \"{0}\": {1} file(s) downloaded from {2}", Name, files.Count, FtpType() ), "i" );
				if( files.IsNullOrEmpty() )
					return RC.OK;
				// отсортировать входные файлы
				SortIncomingFiles( ref files );
				List<IncomingFile> iFiles = new List<IncomingFile>();
				foreach( string filepath in files )
				{
					IncomingFile file = new IncomingFile() { filepath = filepath };
					string dir = LongPath.GetDirectoryName( filepath );
					// Subfolders are taken relative to the temp download folder, in the same way
					// CheckHotFolder takes them relative to HotFolder.
					if( dir.Length > inFilesFolder.Length )
						file.subfolder = dir.Substring( inFilesFolder.Length ).Trim( '/', '\\' );
					iFiles.Add( file );
				}
				// Обработка
				rc = MoveFilesFromHotFolderToProcessingFolder( in iFiles );
			}
			catch( Exception ex )
			{
				hf.log.Error( ex.ToString() );
			}
			finally
			{
				if( tp != null )
					tp.Cleanup();
				FSExtensions.DeleteFolder( inFilesFolder );
				TryRestoreRescanPeriod( rc );
			}
			return rc;
		}

		private RC CheckMailBox()
		{
			RC rc = RC.IMAGING_ERR_UNEXPECTED;
			string inFilesFolder = null;
			Rule_TP tp = null;
			try
			{
				// Получить все файлы из исходного папка и его подкаталогов
				inFilesFolder = FSExtensions.GetUniqueFolder_Uid32( hf.tempFolder, "thf_", true );
				tp = Rule_TP.CreateNewInst( hf );
				// Each tuple holds the downloaded file path (Item1) and the mail uid (Item2). The
				// uid is kept in fileinfo.ini for the post-processing done in Run.
				rc = tp.GetEMailMessages( MailBox_Source, inFilesFolder, out List<Tuple<string, string>> files );
				if( rc != RC.OK )
				{
					mailLastRecord.Clear();
					tp.AddErrorLogToMainLog( "Rule \"" + Name + "\" get EMail \"" + MailBox_Source.server + "\" failed: \"" + rc.GetDescription() + "\"" );
					DoAfterInetErrorAction();
					return rc;
				}
				if( files.IsNullOrEmpty() )
				{
					// Renews one log record whose detail text counts the consecutive empty checks
					// since mailLastRecord.start.
					mailLastRecord.PrintRecord( hf.log, "Rule \"" + Name + "\": no EMail(s) according to the selected criteria", string.Format( "Rule \"{0}\": no EMail(s) according to the selected criteria; {1} checks from: {2} to: {3}", Name, ++mailLastRecord.times, mailLastRecord.start, DateTime.Now ), "i" );
				}
				else
				{
					tp.AddLogToMainLog( string.Format( "Rule \"{0}\": \"{1}\" EMail(s) received", Name, files.Count ), "i" );
					mailLastRecord.Clear();
				}
				if( files.IsNullOrEmpty() )
					return RC.OK;
				// отсортировать входные файлы
				SortIncomingFiles( ref files );
				List<IncomingFile> iFiles = new List<IncomingFile>();
				foreach( Tuple<string, string> it in files )
					iFiles.Add( new IncomingFile() { filepath = it.Item1, emailUid = it.Item2 } );
				// Обработка
				rc = MoveFilesFromHotFolderToProcessingFolder( in iFiles );
			}
			catch( Exception ex )
			{
				hf.log.Error( ex.ToString() );
			}
			finally
			{
				if( tp != null )
					tp.Cleanup();
				FSExtensions.DeleteFolder( inFilesFolder );
				TryRestoreRescanPeriod( rc );
			}
			return rc;
		}

		/// <summary>
		/// One file waiting to be queued. subfolder is relative to the source root and null at the
		/// root; emailUid is set only for mailbox sources.
		/// </summary>
		internal class IncomingFile
		{
			internal string filepath;
			internal string subfolder;
			internal string emailUid;
		}

		#region [sortFilesDays]
		/// <summary>
		/// StrCmpLogicalW compares runs of digits as numbers, so "file2" sorts before "file10".
		/// </summary>
		class FilenameLikeExplorerCompare : IComparer<string>
		{
			public int Compare( string a, string b )
			{
				return NativeMethods.StrCmpLogicalW( a, b );
			}
		}

		/// <summary>
		/// OrderBy is stable, so ties keep their listed order, and Unsorted leaves the list
		/// untouched. files is replaced only after ToList completes, so an exception while sorting
		/// leaves the original order.
		/// </summary>
		private void SortIncomingFiles( ref List<string> files )
		{
			try
			{
				switch( SortFiles )
				{
					case FilesSort.Name:
						files = files.OrderBy( x => LongPath.GetFileName( x ), new FilenameLikeExplorerCompare() ).ToList();
						break;
					case FilesSort.Path:
						files = files.OrderBy( x => ( x ), new FilenameLikeExplorerCompare() ).ToList();
						break;
					case FilesSort.Type:
						files = files.OrderBy( x => LongPath.GetExtension( x ) ).ToList();
						break;
					case FilesSort.Date:
						files = files.OrderBy( x =>
						{
							LongFileInfo.TryGetFileInfo( x, out LongFileInfo info );
							return info.CreationTime;
						} ).ToList();
						break;
					case FilesSort.Size:
						files = files.OrderBy( x =>
						{
							LongFileInfo.TryGetFileInfo( x, out LongFileInfo info );
							return info.Length;
						} ).ToList();
						break;
				}
			}
			catch{ }
		}

		/// <summary>
		/// Same ordering as the string overload, keyed by the file path in Item1.
		/// </summary>
		private void SortIncomingFiles( ref List<Tuple<string, string>> files )
		{
			try
			{
				switch( SortFiles )
				{
					case FilesSort.Name:
						files = files.OrderBy( x => LongPath.GetFileName( x.Item1 ), new FilenameLikeExplorerCompare() ).ToList();
						break;
					case FilesSort.Path:
						files = files.OrderBy( x => ( x.Item1 ), new FilenameLikeExplorerCompare() ).ToList();
						break;
					case FilesSort.Type:
						files = files.OrderBy( x => LongPath.GetExtension( x.Item1 ) ).ToList();
						break;
					case FilesSort.Date:
						files = files.OrderBy( x =>
						{
							LongFileInfo.TryGetFileInfo( x.Item1, out LongFileInfo info );
							return info.CreationTime;
						} ).ToList();
						break;
					case FilesSort.Size:
						files = files.OrderBy( x =>
						{
							LongFileInfo.TryGetFileInfo( x.Item1, out LongFileInfo info );
							return info.Length;
						} ).ToList();
						break;
				}
			}
			catch
			{ }
		}
		#endregion // [sortFilesDays]

		#region [Job Sublog]
		/// <summary>
		/// Per-document XML log written in the job info folder. Besides the full log it builds a
		/// short text summary. Any failed action drops that summary (shortForm null), so ExecuteJob
		/// attaches the full sublog instead.
		/// </summary>
		private class JobSublog : XmlLogger
		{
			private StringBuilder shortForm;
			private long fileSize;
			private XmlLogger.Rec actionRec;
			internal bool HasShortForm { get { return shortForm != null; } }
			internal string ShortForm { get { return shortForm.ToString(); } }

			private JobSublog()
			{
				Loc = FileLogger.Location.TempFolder;
				FilenameTemplate = JOB_LOG;
			}

			/// <summary>
			/// flog is returned even when Open fails. Callers must check the result before using
			/// it.
			/// </summary>
			internal static bool TryCreate( Rule rule, string fileProcessingFolder, out JobSublog flog )
			{
				JobSublog newFileLog = new JobSublog();
				newFileLog.VerbosityLevel = rule.hf.log.VerbosityLevel;
				flog = newFileLog;
				string logFileFolder = rule.GetJobInfoProcessingFolder( fileProcessingFolder );
				if( !flog.Open( logFileFolder, out string errDetails, out _ ) )
				{
					rule.hf.log.Error( "Create sublog failed: \"" + logFileFolder + "\"\n" + errDetails );
					return false;
				}
				flog.shortForm = new StringBuilder();
				return true;
			}

			/// <summary>
			/// Saves the current file length and redirects output into a new record, so everything
			/// an action prints nests under that record.
			/// </summary>
			public bool Prepare()
			{
				try
				{
					fileSize = _file.Length;
					actionRec = RedirectOutputTo( NewRec( "", "" ) );
					return true;
				}
				catch{ }
				return false;
			}

			/// <summary>
			/// Records printed during the action were also written raw to the file. Cutting the
			/// file back to the length saved by Prepare removes them before the output returns to
			/// actionRec. A non-OK rc also drops the short form for the rest of the job.
			/// </summary>
			public bool Flush( RC rc, Stopwatch watch )
			{
				if( rc != RC.OK ) shortForm = null;
				try
				{
					if( actionRec != null )
					{
						_file.SetLength( fileSize );
						string time = TimeSpanToShortString( watch.Elapsed );
						if( rc == RC.OK )
						{
							actionRec.text = "Done. Time spent: " + time;
							AddLineToShortForm( "Time spent: " + time );
						}
						else
						{
							actionRec.text = "Failed: \"" + rc.GetDescription() + "\". Time spent: " + time;
						}
						// The code's status is set on the record and ".+" is appended to its
						// attribute.
						actionRec.Set( rc ).
							attr += ".+";
						RestoreOutput( actionRec );
						actionRec = null;
					}
					return true;
				}
				catch{ }
				return false;
			}

			public override void PrintRecord( string text, string attr )
			{
				base.PrintRecord( text, attr );
				if( actionRec != null )
				{
					// While an action runs, each record is also written raw, with the time as
					// URL-safe Base64 of DateTime.ToBinary and XML-escaped text.
					string msg = "<R T=\"" + Utils.Base64.ToBase64StringUrlSafe( DateTime.Now.ToBinary() ) + "\" A=\"" + attr + "\">\n" + text.ToSafeXmlElementString() + "</R>\n";
					((IXLogger)this).RawPrint( msg );
				}
			}

			internal void AddLineToShortForm( string msg )
			{
				shortForm?.Append( msg + "\n" );
			}

			internal void AddToShortForm( string msg )
			{
				shortForm?.Append( msg );
			}

			internal static string TimeSpanToShortString( TimeSpan ts )
			{
				// A zero hours part is dropped, so 00:01:05.250 becomes 01:05.250.
				return ts.ToString( "hh\\:mm\\:ss\\.fff", System.Globalization.CultureInfo.InvariantCulture ).TrimStart( "00:", true );
			}

			/// <summary>
			/// Info2 and Warning2 log as usual and also add the line to the short form.
			/// </summary>
			public void Info2( string text )
			{
				base.Info( text );
				AddLineToShortForm( text );
			}
			public void Warning2( string text )
			{
				base.Warning( text );
				AddLineToShortForm( text );
			}
		}
		#endregion // [Job Sublog]
	}
}

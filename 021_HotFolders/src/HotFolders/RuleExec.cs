/*
 * Runs a rule's document queue. Each file from a source scan is moved into a numbered folder under
 * the rule's processing folder with a fileinfo.ini giving its docUid, subfolder and final path;
 * archives can first be unpacked into several such documents. NextFileIsReadyForProcessing checks
 * the document at _runningIdx, and Run executes it. ExecuteJob opens the job sublog,
 * ExecuteActions copies the original into each root chain and runs its actions, the original then
 * goes to the processed or unable-to-process folder, and the work folder is deleted. Errors either
 * pause the rule through Active and pauseRuleReason or are counted in Core, per
 * hf.ss.errorHandlingMode.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using Utils;

namespace HotFolders
{
	public partial class Rule
	{
		/// <summary>
		/// Recovery of a previous session: originals left in O folders are copied to the
		/// unable-to-process folder under their recorded subfolder and then deleted, and leftover
		/// job logs are attached to the main log. The rule processing folder is deleted only when
		/// every copy succeeded; false means some copy or that deletion failed.
		/// </summary>
		internal bool MoveFrom_Processing_To_UnableToProcessFolder_PrevSessionFiles()
		{
			string ruleProcessingFolder = GetRuleProcessingFolder();
			if( !ruleProcessingFolder.FolderExists() ) return true;
			string unableToProcessFolder = GetUnableToProcessFolder();
			// "*\O" matches the original-file folder of every docUid folder.
			List<string> files = LongDirectory.GetWildcardFiles( LongPath.Combine( ruleProcessingFolder, "*\\" + ORIG_FILE_SUBFOLDER ), "*.*", SearchOption.TopDirectoryOnly );
			bool allMoved = true;
			if( !files.IsNullOrEmpty() )
			{
				XmlLogger.Rec flog = hf.log.RedirectOutputTo( hf.log.NewRec_Warning( string.Format( "Rule \"{0}\": {1} unprocessed file(s) were found and will move to \"{2}\" folder", Name, files.Count, unableToProcessFolder ) ) );

				foreach( string file in files )
				{
					string filename = LongPath.GetFileName( file );
					string subfolder = "";
					// The fileinfo.ini sits in the X folder inside O, so it is found next to the
					// original.
					IniFile iniFile = IniFile.FromFile( LongPath.Combine( LongPath.GetDirectoryName( file ), "X", FILEINFO_INI ) );
					if( iniFile != null )
					{
						subfolder = iniFile.GetString( sn_File, en_Subfolder, "" );
					}
					FSExtensions.CreateFolder_Logged( LongPath.Combine( unableToProcessFolder, subfolder ), hf.log );
					bool copyOk = FSExtensions.CopyFile_Logged( file, LongPath.Combine( unableToProcessFolder, subfolder, filename ), FSExtensions.CopyFileMode.Overwrite, hf.log, "Copy prev session to UnableToProcessFolder" );
					// the original stays (with the processing folder) when it could not be copied
					bool deleteOk = copyOk && FSExtensions.DeleteFile_Logged( file, hf.log );
					if( copyOk && deleteOk )
						hf.log.Info( filename );
					else
						flog.attr = "e";
					// Only copy failures clear allMoved. After a failed delete the original still
					// goes with the processing folder deleted below.
					allMoved &= copyOk;
				}
				hf.log.RestoreOutput( flog );
			}

			// Job logs of documents whose jobs never completed.
			files = LongDirectory.GetWildcardFiles( LongPath.Combine( ruleProcessingFolder, "*\\" + JOB_INFO_SUBFOLDER ), JOB_LOG, SearchOption.TopDirectoryOnly );
			if( !files.IsNullOrEmpty() )
			{
				foreach( string file in files )
				{
					hf.log.NewRec( "Emergency logfile: \"" + file.ShortenPathInPF( hf.ss ) + "\"", "ed" ).
						AddSublogXml( file ).
						Write();
				}
			}

			return allMoved && FSExtensions.DeleteFolder_Logged( ruleProcessingFolder, true, hf.log );
		}

		/// <summary>
		/// Looks only at docUid _runningIdx. Until fileinfo.ini is marked
		/// AlreadyPlacedInProcessingFolder it returns false. If the job info folder is 40 s old or
		/// more without that mark, the rule is stopped. Example: a folder created 10 s ago means
		/// wait, one created 50 s ago means stop.
		/// </summary>
		internal bool NextFileIsReadyForProcessing( out string filepath, out uint docUid, out bool hasQueue )
		{
			filepath = null;
			docUid = 0;
			hasQueue = false;
			if( !Active ) return false;
			string ruleProcessingFolder = GetRuleProcessingFolder();
			if( !ruleProcessingFolder.FolderExists() ) return false;

			try
			{
				// Strict FIFO: the next document is found by number, not by listing the folder.
				string fileProcessingFolder = LongPath.Combine( ruleProcessingFolder, _runningIdx.ToString() );
				string jobInfoProcessingFolder = GetJobInfoProcessingFolder( fileProcessingFolder );
				string fileinfoIniPath = LongPath.Combine( jobInfoProcessingFolder, FILEINFO_INI );
				IniFile fileinfo = FileInfoIniFileExtender.FromFileNonBlocked( fileinfoIniPath, out string errorDetails );
				if( fileinfo == null || !fileinfo.GetBool( sn_File, en_AlreadyPlacedInProcessingFolder, false ) )
				{
					if( jobInfoProcessingFolder.FolderExists() )
					{
						if( LongFile.TryGetCreationTime( jobInfoProcessingFolder, out DateTime jobInfoProcessingFolderCreation ) && DateTime.Now - jobInfoProcessingFolderCreation < TimeSpan.FromSeconds( 40 ) )
							return false;
						StopAfterUnrecoverableError( "Rule \"" + Name + "\": Read file-info \"" + fileinfoIniPath + "\" failed\n" + errorDetails );
					}
					return false;
				}
				filepath = fileinfo.GetString( sn_File, "Filepath", null );


				// check filepath exist
				// check file is ready to work

				if( !filepath.FileExists() )
				{
					string msg = string.Format( "Rule \"{0}\": File \"{1}\" not found, docUid: {2}", Name, filepath, _runningIdx );
					if( FSExtensions.TryGetDriveCapacity( filepath, out ulong totalInByte, out ulong freeSpaceInBytes ) )
					{
						string root = Path.GetPathRoot( filepath ).TrimEnd( '\\' );
						msg += "\nDisk \"" + root + "\" Total size: " + totalInByte.ByteSize2ShortString() + ", Free: " + freeSpaceInBytes.ByteSize2ShortString();
					}
					StopAfterUnrecoverableError( msg );
					return false;
				}
				// A locked file gets up to 60000 ms to be released before the rule stops.
				if( filepath.IsFileLocked() && !TryWaitFileForUnlock( filepath, 60000 ) )
				{
					string msg = string.Format( "Rule \"{0}\": File \"{1}\" locked, docUid: {2}\n", Name, filepath, _runningIdx ) + GetLockedFileMsg( filepath );
					string whoIsLocking = ProcessExtensions.WhoIsLockingAsString( filepath );
					if( !whoIsLocking.IsNullOrEmpty() )
						msg += "\n" + whoIsLocking;
					StopAfterUnrecoverableError( msg );
					return false;
				}
				docUid = _runningIdx;
				// hasQueue tells the actions that document _runningIdx + 1 already has its
				// original in place.
				if( LongPath.Combine( ruleProcessingFolder, ( _runningIdx + 1 ).ToString() + "\\" + ORIG_FILE_SUBFOLDER ).FolderExistsAndContainsFiles() )
					hasQueue = true; // there is at least one more document in the queue
				return true;
			}
			catch( Exception ex )
			{
				hf.log.Error( "NextFileIsReadyForProcessing failed: " + ex );
			}
			return false;
		}

		/// <summary>
		/// Reads fileinfo.ini, waiting up to 4 s, marks the job as started, runs it, then does
		/// mailbox post-processing. _runningCount and OnRuleStatusChanged are updated on entry and
		/// on every exit.
		/// </summary>
		internal RC Run( string filepath, uint docUid, bool hasQueue )
		{
			if( hf.IsTerminating() ) return RC.IMAGING_ERR_CANCELLED;
			List<TaskProcessor.Communicator.Tp_EMailPostProcess> emailPostProc = null; // email
			try
			{
				Interlocked.Increment( ref _runningCount );
				hf.OnRuleStatusChanged?.Invoke( this );

				// filepath is ...\docUid\O\name, so the parent of its directory is the docUid
				// folder.
				string rulePPF = LongPath.GetDirectoryName( filepath ).GetPrevLevelFolder();
				string fileinfoIniPath = LongPath.Combine( GetJobInfoProcessingFolder( rulePPF ), FILEINFO_INI );
				IniFile fileinfo = FileInfoIniFileExtender.FromFile( fileinfoIniPath,
					(int)TimeSpan.FromSeconds( 4 ).TotalMilliseconds, out string errorDetails );
				if( fileinfo == null )
				{
					string msg;
					if( !errorDetails.IsNullOrEmpty() )
						msg = "Rule \"" + Name + "\". Read Fileinfo.ini failed: \"" + errorDetails + "\"";
					else
						msg = "Rule \"" + Name + "\". Read Fileinfo.ini failed";
					StopAfterUnrecoverableError( msg );
					return RC.HotFolders_ReadFileInfoFailed;
				}
				if( !errorDetails.IsNullOrEmpty() )
					hf.log.Warning( "Rule \"" + Name + "\": " + errorDetails );
				// JobStarted index 0 is the flag and index 1 the time, both read back by
				// EnumAllFilesInQueue.
				fileinfo.SetBool( sn_File, en_JobStarted, true, 0 );
				fileinfo.SetDateTime( sn_File, en_JobStarted, DateTime.Now, 1 );
				fileinfo.SaveToFile( fileinfoIniPath );

				RC rc = ExecuteJob( ref filepath, ref docUid, in hasQueue, in fileinfo, ref emailPostProc );

				// Mail post-processing runs after the job. Its failure code is returned in place
				// of OK.
				if( Source == RuleSource.MailBox && !emailPostProc.IsNullOrEmpty() )
				{
					Rule_TP tp = null;
					try
					{
						tp = Rule_TP.CreateNewInst( hf );
						rc = tp.DoEMailMessagesAction( MailBox_Source, emailPostProc );
						if( rc == RC.OK )
							tp.AddLogToMainLog( "Email post process action OK", "io" );
						else
						{
							tp.AddErrorLogToMainLog( "Email post processing action \"" + MailBox_Source.server + "\" failed: \"" + rc.GetDescription() + "\"" );
							return rc;
						}
					}
					finally
					{
						if( tp != null )
							tp.Cleanup();
					}
				}
				// The job's own result is reported through OnRuleFileProcessing and the Core
				// counters in ExecuteJob; this code covers only the mail step.
				return RC.OK;
			}
			catch( Exception ex )
			{
				hf.log.Error( "Rule.Run: " + ex );
			}
			finally
			{
				// Placed in finally so the counter always balances the increment, including on
				// early returns.
				Interlocked.Decrement( ref _runningCount );
				hf.OnRuleStatusChanged?.Invoke( this );
			}
			return RC.IMAGING_ERR_UNEXPECTED;
		}

		/// <summary>
		/// Acts only in StopRuleOnError mode: it logs, deactivates the rule, sets the pause reason
		/// and returns true. In other modes it returns false.
		/// </summary>
		private bool StopOnError( RC rc, string filepath, XmlLogger flog )
		{
			if( hf.ss.errorHandlingMode != ErrorHandlingMode.StopRuleOnError ) return false;

			string msg;
			if( filepath.IsNullOrEmpty() )
				msg = "Rule \"" + Name + "\" stopped after error: \"" + rc.GetDescription() + "\"";
			else
				msg = "Rule \"" + Name + "\" stopped after error: \"" + rc.GetDescription() + "\"; Document: \"" + LongPath.GetFileName( filepath ) + "\"";
			flog.Error( msg );
			Active = false;
			pauseRuleReason.Set( PauseRuleReason.ErrorType.DocumentProcessing, msg );
			hf.OnRuleStatusChanged?.Invoke( this );
			return true;
		}

		/// <summary>
		/// Pauses the rule whatever errorHandlingMode is set.
		/// </summary>
		private void StopAfterUnrecoverableError( string errMsg )
		{
			hf.log.Error( errMsg );
			hf.log.Warning( "Rule \"" + Name + "\" stopped after unrecovertable error" );
			Active = false;
			pauseRuleReason.Set( PauseRuleReason.ErrorType.DocumentProcessing, "Stop after unrecovertable error: " + errMsg );
			hf.OnRuleStatusChanged?.Invoke( this );
		}

		/// <summary>
		/// Counts a failed job, logs the message as error or warning, and reports the stage with
		/// docUid 0.
		/// </summary>
		private void OnError( FileProcessingStage stage, RC rc, string filepath, string errMsg,
			XmlLogger flog, bool logMsgAsError = true )
		{
			Interlocked.Increment( ref hf.jobFailed );
			if( logMsgAsError ) hf.log.Error( errMsg );
			else hf.log.Warning( errMsg );
			hf.OnRuleFileProcessing?.Invoke( this, LongPath.GetFileName( filepath ), 0, stage, rc, null );
		}

		/// <summary>
		/// It is called after checking all rules and when the program waits for it's portion of time quantum
		/// </summary>
		internal void OnIdle()
		{
			// Inactive rules skip both cleanups.
			if( !Active ) return;
			// delete after some period
			if( DeleteProcessedFilesAfter > 0 )
			{
				try
				{
					if( ProcessedFolder.FolderExists() )
					{
						string[] oldFiles = LongDirectory.GetFiles( ProcessedFolder, "*.*", SearchOption.AllDirectories );
						if( !oldFiles.IsNullOrEmpty() )
						{
							foreach( string it in oldFiles )
							{
								try
								{
									FileInfo fileInfo = new FileInfo( it );
									// Whole days: with the setting at 3, a file created 2 days 23
									// hours ago gives Days 2 and is kept.
									if( ( DateTime.Now - fileInfo.CreationTime ).Days >= DeleteProcessedFilesAfter &&
										FSExtensions.DeleteFile_Logged( it, hf.log ) )
										hf.log.Info( string.Format( "\"{0}\" was removed after {1} day(s)", it, DeleteProcessedFilesAfter ) );
								}
								catch{ }
							}
						}
					}
				}
				catch( Exception ex )
				{
					hf.log.Error( "Clean ProcessedFolder failed: " + ex.Message );
				}
			}

			// Delete empty subfolders if required
			if( DeleteEmptySubfolders && Source == RuleSource.Folder ) // only for Source as Folder!
			{
				// Empty subfolders are removed only from a local hot folder.
				HotFolder.DeleteAllEmptySubFolders_Logged( hf.log );
			}

			lockedFilesList.Optimize();
		}

		#region [Working State]
		/// <summary>
		/// Snapshot of the queue counters and the last scan time. RestoreWorkingStatus applies it
		/// only to the rule with the same Id.
		/// </summary>
		internal RuleWorkingStatus SaveWorkingStatus()
		{
			return new RuleWorkingStatus()
			{
				id = Id,
				lastCheckHotFolderTime = lastCheckHotFolderTime,
				_documentUid = _documentUid,
				_runningIdx = _runningIdx,
			};
		}

		internal void RestoreWorkingStatus( RuleWorkingStatus rs )
		{
			if( Id == rs.id )
			{
				lastCheckHotFolderTime = rs.lastCheckHotFolderTime;
				_documentUid = rs._documentUid;
				_runningIdx = rs._runningIdx;
			}
		}
		#endregion // [Working State]

		#region [DocumentQueueControl]

		/// <summary>
		/// Calling from the Main thread only
		/// </summary>
		public void TryCancelDocument( uint docUid )
		{
			// Takes the lock on activeTaskList and sets the cancel flag for this rule's document,
			// which actions read through IsDocumentCancelling. Unknown documents are ignored.
			lock( hf.activeTaskList )
			{
				ulong key = Core.GetActiveTaskKey( Id, docUid );
				if( hf.activeTaskList.ContainsKey( key ) )
					hf.activeTaskList[key].cancel = true;
			}
		}

		private bool IsDocumentCancelling( uint docUid )
		{
			lock( hf.activeTaskList )
			{
				ulong key = Core.GetActiveTaskKey( Id, docUid );
				if( hf.activeTaskList.ContainsKey( key ) )
					return hf.activeTaskList[key].cancel;
			}
			return false;
		}

		/// <summary>
		/// Lists each document into a section named by the decimal Id. Queued docUids from
		/// _runningIdx to _documentUid - 1 come first, then this rule's active tasks. i grows even
		/// for skipped documents, so F_ keys can have gaps and "Files" counts the slots. Example:
		/// _runningIdx 5 and _documentUid 8 list docs 5, 6 and 7 as F_0 to F_2.
		/// </summary>
		public void EnumAllFilesInQueue( IniFile to )
		{
			if( !Active ) return;
			string ruleProcessingFolder = GetRuleProcessingFolder();
			if( !ruleProcessingFolder.FolderExists() ) return;

			string section = Id.ToString();
			void GetInfo( int iFile, uint docUid )
			{
				try
				{
					string fileProcessingFolder = LongPath.Combine( ruleProcessingFolder, docUid.ToString() );
					string fileinfoIniPath = LongPath.Combine( GetJobInfoProcessingFolder( fileProcessingFolder ), FILEINFO_INI );
					IniFile fileinfo = FileInfoIniFileExtender.FromFileNonBlocked( fileinfoIniPath, out string errorDetails );
					if( fileinfo == null || !fileinfo.GetBool( sn_File, en_AlreadyPlacedInProcessingFolder, false ) )
						return;
					string key = string.Format( "F_{0}", iFile );
					to.SetString( section, key, LongPath.GetFileName( fileinfo.GetString( sn_File, "Filepath", "" ) ) );
					to.SetUInt( section, key, fileinfo.GetUInt( sn_File, en_DocUid, 0 ), 1 );
					to.SetBool( section, key, fileinfo.GetBool( sn_File, en_JobStarted, false ), 2 );
					to.SetDateTime( section, key, fileinfo.GetDateTime( sn_File, en_JobStarted, null, 1 ), 3 );
				}
				catch{ }
			}

			int i = 0;
			for( uint cnt = _runningIdx; cnt < _documentUid; cnt++ )
				GetInfo( i++, cnt );

			List<uint> activeTasks = new List<uint>();
			lock( hf.activeTaskList )
			{
				foreach( ulong key in hf.activeTaskList.Keys )
				{
					// Active task keys carry the rule Id in the upper 32 bits and the docUid in
					// the lower 32.
					if( (uint)( key >> 32 ) == Id )
						activeTasks.Add( (uint)( key & uint.MaxValue ) );
				}
			}
			foreach( uint docUid in activeTasks )
				GetInfo( i++, docUid );

			to.SetInt( section, "Files", i );
			to.SetUInt( section, en_Id, Id );
		}
		#endregion // [DocumentQueueControl]

		#region [Import Export]
		/// <summary>
		/// Reads a flat single-INI rule. "Content_ini.X" sections hold the settings,
		/// "A(h,a).Action_ini.Action" names each action's plugin, and "A(h,a).Settings_ini.*"
		/// sections hold its settings. Content sections are renamed back to X, and every other
		/// section is dropped from contentFile.
		/// </summary>
		public bool LoadFlatRuleFromFile( string filepath, out string errorDetails )
		{
			errorDetails = "";
			IniFileEx flatFile = IniFileEx.FromFile( filepath );
			if( flatFile.IsNullOrEmpty() )
				return false;
			Utils.IniFile contentFile = new Utils.IniFile();
			contentFile.FromIniFileEx( flatFile );
			// Enumerated before renaming, so these original names are also used below to detect
			// actions.
			List<string> sections = contentFile.EnumSections();
			if( sections != null )
				foreach( string name in sections )
				{
					if( name.StartsWith( "Content_ini.", StringComparison.Ordinal ) )
					{
						contentFile.RenameSection( name, name.TrimStart( "Content_ini.", true ) );
						flatFile.RemoveSection( name );
					}
					else
						contentFile.RemoveSection( name );
				}
			LoadDataFromIni( contentFile );
			actions.Clear();
			// The prefix runs "A(1,1).", "A(1,2).", and so on. A chain with no "A(h,1)." sections
			// ends the import.
			for( int holderIdx = 0; ; holderIdx++ )
			{
				List<RuleAction> holder = new List<RuleAction>();
				for( int actionIdx = 0; ; actionIdx++ )
				{
					string prefix = string.Format( "A({0},{1}).", holderIdx + 1, actionIdx + 1 );
					if( !sections.Any( x => x.StartsWith( prefix, StringComparison.Ordinal ) ) )
					{
						if( actionIdx == 0 ) goto exit;
						break;
					}
					string name = flatFile.GetString( prefix + "Action_ini.Action", en_Name, "" );
					// The plugin is found by name among hf.Actions. An unknown name aborts the
					// import with false.
					HFAction action = hf.Actions.Find( a => a.Name == name );
					if( action == null )
					{
						errorDetails += string.Format( Utils.Localization.T._( "Action \"{0}\": plugin for \"{1}\" load failed.", "" ), prefix, name );
						return false;
					}
					IniFileEx ini = new IniFileEx();
					List<string> actionSections = flatFile.EnumSections( prefix + "Settings_ini.*" );
					if( actionSections != null )
						foreach( string it in actionSections )
							ini.AddSection( flatFile, it, it.TrimStart( prefix + "Settings_ini.", true ), IniFileEx.ExistingEntries.Leave );
					holder.Add( new RuleAction
					{
						HFA = action, Settings = new ActionSettings
						{ rule = this, settings = ini.ToString(), embeddedFiles = null, ss = hf.ss }
					} );
				}
				if( !holder.IsEmpty() )
					actions.Add( holder );
			}
		exit:
			if( actions.IsEmpty() )
			{
				if( !errorDetails.IsNullOrEmpty() )
					Utils.Controls.RichMsgBox.Show( string.Format( Utils.Localization.T._( "Rule \"{0}\" has encountered an error.\n{1}", "" ), Name, errorDetails ), Utils.Localization.T._( "Error", "" ), Utils.Controls.RichMsgBox.ButtonKind.OK, MessageBoxImage.Error );
				return false;
			}
			return true;
		}

		/// <summary>
		/// Writes the reverse of LoadFlatRuleFromFile: the settings sections get a "Content_ini."
		/// prefix, and each action's INI entries are merged in under their key prefix.
		/// </summary>
		public bool SaveAsFlatRule( string filepath )
		{
			IniFileEx flatFile = new IniFileEx();
			flatFile.SetInt( sn_File, en_Version, ruleFileVersion, 0 );
			flatFile.SetString( sn_File, en_Updated, DateTime.Now.ToString( "yyyy-MM-dd HH-mm-ss", System.Globalization.CultureInfo.InvariantCulture ), 0 );

			Utils.IniFile contentFile = new Utils.IniFile();
			SaveDataToIni( contentFile );
			flatFile.FromIniFile( contentFile );
			List<string> sections = flatFile.EnumSections();
			foreach( string name in sections )
				flatFile.RenameSection( name, "Content_ini." + name, false );

			Dictionary<string, object> package = new Dictionary<string, object>();
			for( int hIdx = 0; hIdx < actions.Count; hIdx++ )
				for( int aIdx = 0; aIdx < actions[hIdx].Count; aIdx++ )
					actions[hIdx][aIdx].SaveTo( package, aIdx, hIdx );
			foreach( var it in package )
			{
				if( it.Value is string value )
				{
					// "A(1,2)/Settings.ini" becomes the prefix "A(1,2).Settings_ini.". Entries
					// that are not strings are not written to the flat file.
					string prefix = it.Key.Replace( '.', '_' ).Replace( '/', '.' ) + ".";
					IniFileEx ini = IniFileEx.FromString( value );
					if( ini != null )
					{
						sections = ini.EnumSections();
						if( !sections.IsNullOrEmpty() )
						{
							foreach( string name in sections )
								ini.RenameSection( name, prefix + name, false );
							flatFile.Add( ini, true );
						}
					}
				}
			}

			if( !flatFile.SaveToFile( filepath, IniFileEx.SaveFlags.DontUpdateFileTime | IniFileEx.SaveFlags.TryLeaveSrcFileIntact ) )
			{
				hf.log.Error( "Unable to save flat rule file: \"" + filepath + "\"" );
				return false;
			}
			return true;
		}
		#endregion // [Import Export]

		private RC ExecuteJob(ref string filepath, ref uint docUid, in bool hasQueue, in IniFile fileinfo, ref List<TaskProcessor.Communicator.Tp_EMailPostProcess> emailPostProc )
		{
			string filename = LongPath.GetFileName( filepath );
			uint docUid2 = fileinfo.GetUInt( sn_File, en_DocUid, 0 );
			bool jobCreated = false;
			// The queue's docUid must match the one recorded in fileinfo.ini.
			if( docUid != docUid2 )
			{
				hf.log.Error("docUid != uid!");
				return RC.HotFolders_ReadFileInfoFailed;
			}
			// One slot per action. A slot stays null for an action that never ran.
			RC?[][] result = new RC?[actions.Count][];
			for( int i = 0; i < actions.Count; i++ )
				result[i] = new RC?[actions[i].Count];
			RC rc = RC.IMAGING_ERR_UNEXPECTED;
			try
			{
				string fileProcessingFolder = LongPath.GetDirectoryName( filepath ).GetPrevLevelFolder();
				if( !JobSublog.TryCreate( this, fileProcessingFolder, out JobSublog flog ) )
					return RC.HotFolders_WorkingFolderError;
				// The displayed name is subfolder\filename, or only the filename at the source
				// root.
				string inSubfolder = filename;
				{
					string subfolder = fileinfo.GetString( sn_File, en_Subfolder, null );
					if( subfolder != null && !subfolder.IsNullOrEmpty() ) // empty str at the sfolders root
						inSubfolder = LongPath.Combine( subfolder, filename );
				}
				XmlLogger.Rec flogRec = hf.log.NewRec( "Hot Folder \"" + Name + "\" - \"" + inSubfolder + "\"", "?" );

				string fileSize = FSExtensions.GetFileLength( filepath ).ByteSize2ShortString();
				flog.Info( "File size: " + fileSize );
				flog.AddLineToShortForm( "File size: " + fileSize );

				// Set before the counters change, so the finally block undoes jobRunning only when
				// it was incremented.
				jobCreated = true;
				Interlocked.Decrement( ref hf.docsQueued );
				Interlocked.Increment( ref hf.jobRunning );
				hf.OnRuleFileProcessing?.Invoke( this, filename, docUid, FileProcessingStage.Started, RC.OK, null );

				rc = ExecuteActions(flog, fileProcessingFolder, result, out int actionsChainOkCount, out int actionsChainFailedCount, ref filepath, ref docUid, in fileinfo, hasQueue, ref emailPostProc);

				string flogFilepath = flog.Path;
				flog.Close();

				// A successful job with a short form logs only that summary; any other outcome
				// attaches the full sublog.
				if( rc == RC.OK && hf.ss.logSuccessfullyProcessedJobsWithoutDetail && flog.HasShortForm )
				{
					flogRec.Add( flog.ShortForm, "i" );
					flogRec.SetJobRc( rc ).
						Write();
				}
				else
				{
					if( rc == RC.HotFolders_ActionsChainCompletedWithErrors )
						flogRec.text += string.Format( " - {0} root actions chain completed successfully, {1} with errors", actionsChainOkCount, actionsChainFailedCount );
					else if( rc != RC.OK )
						flogRec.text += " - " + rc.GetDescription();
					flogRec.AddSublogXml( flogFilepath ).
						SetJobRc( rc ).
						Write();
				}
				// Blanks the temporary log record that MoveFileToProcessingFolder wrote into
				// fileinfo.ini when the document was queued.
				TempLogRecord.TryOverwriteWithSpaces( fileinfo, hf.log );
				// If the work folder cannot be deleted, it stays and the job reports
				// HotFolders_WorkingFolderError.
				if( !FSExtensions.DeleteFolder_Logged( fileProcessingFolder, true, hf.log, "Delete rule work subfolder failed" ) )
					return RC.HotFolders_WorkingFolderError;
				return rc;
			}
			catch( Exception ex )
			{
				hf.log.Error( ex.ToString() );
				if( rc == RC.OK )
					rc = RC.IMAGING_ERR_UNEXPECTED;
				return rc;
			}
			finally
			{
				// The job is counted as processed or failed by its final rc, and Finished carries
				// the per-action results.
				if( jobCreated )
				{
					Interlocked.Decrement( ref hf.jobRunning );
					if( rc == RC.OK )
						Interlocked.Increment( ref hf.jobProcessed );
					else
						Interlocked.Increment( ref hf.jobFailed );
					hf.OnRuleFileProcessing?.Invoke( this, filename, docUid, FileProcessingStage.Finished, rc, result );
				}
			}
		}

		/// <summary>
		/// Runs every root chain on the document, counts the chains that end OK or failed, and
		/// always moves the original to the processed or unable-to-process folder in finally.
		/// </summary>
		private RC ExecuteActions(JobSublog flog, string fileProcessingFolder, RC?[][] actionRc, out int succeedRootChains, out int failedRootChains,
			ref string filepath, ref uint docUid, in IniFile fileinfo, in bool hasQueue, ref List<TaskProcessor.Communicator.Tp_EMailPostProcess> emailPostProc )
		{
			RC rc = RC.IMAGING_ERR_UNEXPECTED;
			succeedRootChains = 0;
			failedRootChains = 0;
			string srcSubfolder = "";
			try
			{
				// prepare source file and holder path
				string filename = LongPath.GetFileName( filepath );
				string srcDocPath;
				// With KeepOriginalSubfolders the source path is rebuilt under HotFolder from the
				// recorded subfolder, for example HotFolder\A\B\x.pdf. Otherwise srcSubfolder is
				// null and outputs go to the folder roots.
				if( KeepOriginalSubfolders )
				{
					srcSubfolder = fileinfo.GetString( sn_File, en_Subfolder, "" );
					srcDocPath = LongPath.Combine( HotFolder, srcSubfolder, filename );
				}
				else
				{
					srcSubfolder = null;
					srcDocPath = LongPath.Combine( HotFolder, filename );
				}

				DateTime workBeginTime = DateTime.Now;

				// -- Begin process actions --
				// --->Execute actions, according to action's plan.
				int holderIdx = 0;
				string processingTime;
				foreach( List<RuleAction> holder in actions )
				{
					holderIdx++;
					// Each chain starts from a fresh copy of the original in the docUid folder, so
					// chains do not see each other's changes.
					string newPath = LongPath.Combine( fileProcessingFolder, filename );
					if( !FSExtensions.CopyFile_Logged( filepath, newPath, FSExtensions.CopyFileMode.Overwrite, flog,
						"Recreate original file. Root action number: " + holderIdx ) )
						return RC.IMAGING_ERR_COPY_FAILED;

					int actionIdx = 0;
					// New files from the previous action are passed to the next one. Their folder
					// is deleted once that next action has run.
					List<string> prevActionFiles = null;
					foreach( RuleAction action in holder )
					{
						actionIdx++;
						if( hf.IsTerminating() )
							return RC.IMAGING_ERR_ABORTED;
						RunData tp = new RunData
						{
							filepath = newPath,
							prevActionNewFiles = prevActionFiles,
							customDataSync = action.customDataSync,
							newFilepath = null,
							tempFolder = GetTempProcessingFolder( fileProcessingFolder ),
							jobSettings = action.Settings,
							ss = hf.ss,
							hotfolder = HotFolder,
							subfolder = srcSubfolder,
							srcDocPath = srcDocPath,
							log = flog,
							IsTerminating = hf.IsTerminating,
							IsDocumentCancelling = IsDocumentCancelling,
							docUid = fileinfo.GetUInt( sn_File, en_DocUid, 0 ),
							hasQueue = hasQueue,
							isLastActionInChain = action == holder.Last(),
							stdCoverPageHtml = hf.stdCoverPageHtml,
							useOCR = hf.useOCR,
							debugDumpScript = hf.debugDumpScript,
							Amf = hf.Amf
						};
						if( hf.freeVersion )
							tp.demo = hf.demo;

						flog.Info( string.Format( "{0}Action #{1}.{2} - \"{3}\"", '\uE00A', holderIdx, actionIdx, action.FullDescription ) );
						flog.Prepare();
						Stopwatch actionRunTime = new Stopwatch();
						actionRunTime.Start();
						rc = action.HFA.Run( tp );
						actionRunTime.Stop();

						// The previous action's output is deleted only after the current action
						// has consumed it.
						if( !prevActionFiles.IsNullOrEmpty() ) // temp files may be created by the previous action can be removed
							FSExtensions.DeleteFolder( LongPath.GetDirectoryName( prevActionFiles[0] ) );
						prevActionFiles = tp.newFiles;

						// A chain counts as succeeded or failed only when its last action ran.
						if( action == holder.Last() )
						{
							if( rc == RC.OK )
								succeedRootChains++;
							else
								failedRootChains++;
						}

						// Indexes are 1-based counters, so they are shifted back to the 0-based
						// slots.
						actionRc[holderIdx - 1][actionIdx - 1] = rc;
						if( rc == RC.OK )
						{
							if( !tp.briefDescriptionOfTheWorkDone.IsNullOrEmpty() )
								flog.AddLineToShortForm( string.Format( "\nAction #{0}.{1} - ", holderIdx, actionIdx ) + tp.briefDescriptionOfTheWorkDone );
							else
								flog.AddLineToShortForm( string.Format( "\nAction #{0}.{1} - \"{2}\"", holderIdx, actionIdx, action.FullDescription ) );
							if( !tp.shortLog.IsNullOrEmpty() )
								flog.AddToShortForm( tp.shortLog );
						}

						flog.Flush( rc, actionRunTime );
						// An action can end the document with its own code; OK means a
						// Break-action finished it normally.
						if( tp.cancelCurrentDocument )
						{
							if( tp.cancelCurrentDocumentRetcode == RC.OK )
								flog.Info2( "Document processing finished due to Break-action" );
							else
								flog.Warning2( "Document cancelled" );
							rc = tp.cancelCurrentDocumentRetcode;
							goto exit;
						}
						// An action can pause the whole rule; the job then ends with
						// HotFolders_RulePaused.
						if( tp.pauseRule )
						{
							Active = false;
							pauseRuleReason.Set( PauseRuleReason.ErrorType.DocumentProcessing, "Pause after \"" + filename + "\" processing error" );
							hf.OnRuleStatusChanged?.Invoke( this );
							flog.Warning2( "Rule \"" + Name + "\" paused" );
							rc = RC.HotFolders_RulePaused;
							goto exit;
						}
						if( tp.breakActionsChain )
						{
							flog.Info2( string.Format( "The chain of Actions #{0} ended after Action #{1}", holderIdx, actionIdx ) );
							break;
						}
						// An action can replace the file that the next action in the chain
						// receives.
						if( !tp.newFilepath.IsNullOrEmpty() )
						{
							newPath = tp.newFilepath;
						}

						// What happens after a failing action depends on errorHandlingMode; any
						// mode not handled below ends this chain and moves
						// on to the next root chain.
						if( rc == RC.OK )
							continue; // actions
						// The error is reported and the next root chain still runs.
						if( hf.ss.errorHandlingMode == ErrorHandlingMode.BreakActionsChainOnError )
						{
							hf.OnRuleFileProcessing?.Invoke( this, filename, tp.docUid, FileProcessingStage.RootActionsChainEndedWithError, rc, actionRc );
							break;
						}
						// The remaining chains are skipped, but the rule stays active.
						if( hf.ss.errorHandlingMode == ErrorHandlingMode.BreakRuleOnError )
						{
							flog.Warning2( "Rule \"" + Name + "\" aborted due to error" );
							goto exit;
						}
						// The rule is deactivated with a pause reason, and the job ends.
						if( hf.ss.errorHandlingMode == ErrorHandlingMode.StopRuleOnError )
						{
							Active = false;
							pauseRuleReason.Set( PauseRuleReason.ErrorType.DocumentProcessing, "Pause after \"" + filename + "\" processing error" );
							hf.OnRuleStatusChanged?.Invoke( this );
							flog.Warning2( "Rule \"" + Name + "\" paused" );
							goto exit;
						}
						break;
					}
				}
			exit:
				// --- End process actions --- 


				// end log
				processingTime = JobSublog.TimeSpanToShortString( DateTime.Now - workBeginTime );
				flog.Info( string.Format( "{0}Total time spent: {1}", '\uE00A', processingTime ) );
				flog.AddLineToShortForm( "\nTotal time spent: " + processingTime );

				if( Source == RuleSource.MailBox )
				{
					// The uid recorded in fileinfo.ini when the mail was queued.
					TaskProcessor.Communicator.Tp_EMailPostProcess emailItem =
						new TaskProcessor.Communicator.Tp_EMailPostProcess()
						{
							uid = fileinfo.GetString( sn_File, en_EMailUid, "" )
						};
					if( rc == RC.OK )
					{
						emailItem.markAsRead = MailBox_Source.processedMarkAsRead;
						emailItem.action = MailBox_Source.processedFilesAction;
						if( MailBox_Source.processedFilesAction == TaskProcessor.Communicator.Tp_IncomingEMailSettings.PostProcessAction.Move )
							emailItem.folder = MailBox_Source.processedFolder;
					}
					else
					{
						emailItem.markAsRead = MailBox_Source.failedMarkAsRead;
						emailItem.action = MailBox_Source.failedFilesAction;
						if( MailBox_Source.failedFilesAction == TaskProcessor.Communicator.Tp_IncomingEMailSettings.PostProcessAction.Move )
							emailItem.folder = MailBox_Source.failedFolder;
					}
					// IMAP and other non-POP3 servers always queue the item. POP3 queues it only
					// for Bypass, so POP3 Delete or Save needs nothing further here.
					bool mbs_RequiredQueue = MailBox_Source.serverType != TaskProcessor.Communicator.Tp_IncomingEMailSettings.ServerType.POP3 || // for POP3(Save or Bypass)
						(MailBox_Source.serverType == TaskProcessor.Communicator.Tp_IncomingEMailSettings.ServerType.POP3 && // for POP3(Delete) only no action on skipped / unprocessed messages is required.
						emailItem.action == TaskProcessor.Communicator.Tp_IncomingEMailSettings.PostProcessAction.Bypass );
					if( !emailItem.NothingToDo() && mbs_RequiredQueue )
					{
						if( emailPostProc == null )
							emailPostProc = new List<TaskProcessor.Communicator.Tp_EMailPostProcess>();
						emailPostProc.Add( emailItem );
					}
				}
			}
			finally
			{
				// The original file is always placed in the processed or unable-to-process folder,
				// even on an early return or an exception, using the result as it was before the
				// BreakActionsChainOnError adjustment below.
				DoMoveFilesTo_UnableProcessedOrProcessedFolder( rc, ref filepath, srcSubfolder, flog );

				// continue on error if set so
				if( hf.ss.errorHandlingMode == ErrorHandlingMode.BreakActionsChainOnError &&
					rc != RC.IMAGING_ERR_CANCELLED &&
					rc != RC.IMAGING_ERR_ABORTED &&
					rc != RC.HotFolders_RulePaused )
				{
					// In this mode the overall result is recomputed from the chain counts: all
					// failed, partly failed, or OK.
					if( failedRootChains > 0 )
					{
						// Example: with 3 chains, 2 OK and 1 failed gives
						// ActionsChainCompletedWithErrors, 0 OK gives AllActionsChainsFailed, and
						// 3 OK gives OK.
						if( succeedRootChains == 0 )
							rc = RC.HotFolders_AllActionsChainsFailed;
						else
							rc = RC.HotFolders_ActionsChainCompletedWithErrors;
					}
					else if( succeedRootChains > 0 )
						rc = RC.OK;
				}
			}
			return rc;
		}

		/// <summary>
		/// On OK the original is copied to ProcessedFolder\subfolder only when
		/// MoveInputFilesToProcessedFolder is set; otherwise it stays in the O folder that
		/// ExecuteJob deletes. On failure it goes to the unable-to-process folder. The source is
		/// deleted only after a successful copy. ExecuteActions ignores the returned code.
		/// </summary>
		private RC DoMoveFilesTo_UnableProcessedOrProcessedFolder( RC rc, ref string filepath, string srcSubfolder, JobSublog flog )
		{
			bool srcFileMoved = false;
			if( rc == RC.OK )
			{
				// Move an incoming files to processed folder
				if( MoveInputFilesToProcessedFolder )
				{
					string pf = LongPath.Combine( ProcessedFolder, srcSubfolder ?? "" );
					if( !FSExtensions.CreateFolder_Logged( pf, hf.log ) )
						return RC.HotFolders_CanNotCreateWorkingFolder;
					if( FSExtensions.CopyFile_Logged( filepath, LongPath.Combine( pf, LongPath.GetFileName( filepath ) ), FSExtensions.CopyFileMode.Overwrite, flog, "Copy to ProcessedFolder" ) )
					{
						srcFileMoved = true;
						flog.Info( "\"" + filepath.ShortenPathInPF( hf.ss ) + "\" moved to \"" + pf + "\"" );
						flog.AddLineToShortForm( "Moved to \"" + pf + "\"" );
					}
				}
			}
			else
			{
				string upf = LongPath.Combine( GetUnableToProcessFolder(), srcSubfolder ?? "" );
				if( !FSExtensions.CreateFolder_Logged( upf, hf.log ) )
					return RC.HotFolders_CanNotCreateWorkingFolder;
				if( FSExtensions.CopyFile_Logged( filepath, LongPath.Combine( upf, LongPath.GetFileName( filepath ) ), FSExtensions.CopyFileMode.Overwrite, flog, "Copy to UnableToProcessFolder" ) )
				{
					srcFileMoved = true;
					flog.Info( "\"" + filepath.ShortenPathInPF( hf.ss ) + "\" moved to \"" + upf + "\"" );
				}
			}
			if( srcFileMoved )
				FSExtensions.DeleteFile( filepath );
			return RC.OK;
		}

		private RC UnpackArchiveFileToProcessingFolder( IncomingFile file, out bool skipMovingRemainingFiles )
		{
			skipMovingRemainingFiles = false;
			int filecnt = 0;
			RC rc = RC.IMAGING_ERR_UNEXPECTED;
			string tempFolder = null;
			try
			{
				// A shared "A" folder under the rule processing folder, deleted in finally
				// whatever the outcome.
				tempFolder = LongPath.Combine( GetRuleProcessingFolder(), "A" ); // A mean Archive - temp folder for unpacked content
				if( !FSExtensions.CreateFolder_Logged( tempFolder, hf.log ) )
				{
					StopAfterUnrecoverableError( "Unpack archive: create temp folder failed" );
					return RC.HotFolders_CanNotCreateWorkingFolder;
				}

				// Get list of file entries in the archive
				rc = Archive.GetFiles( file.filepath, out List<Archive.Entry> list, tempFolder, hf.ss.srcPwd );
				if( rc != RC.OK )
				{
					hf.log.Error( "Can't read archive \"" + file.filepath + "\": " + rc.GetDescription() );
					return rc;
				}
				if( list.IsNullOrEmpty() )
				{
					hf.log.Warning( "Archive file \"" + file.filepath + "\" is empty" );
					// An archive with no entries is treated as an unsupported format and goes to
					// the unable-to-process folder.
					return rc = RC.IMAGING_ERR_UNSUPPORTED_FORMAT;
				}
				// For each file (which match include/exclude mask) from the list - extract file into a tmp folder and move to processing folder
				foreach( Archive.Entry it in list )
				{
					if( IsFileAcceptable( it.path ) ) // подходит ли имя файла по маске-фильтру
					{
						rc = Archive.ExtractFileTo( in file.filepath, it.path, in tempFolder, out string filepath, new Archive.ExtractFileParam { srcPwd = hf.ss.srcPwd } );
						if( rc != RC.OK )
						{
							hf.log.Error( "Unpack \"" + it.path + "\" from \"" + file.filepath + "\" failed: " + rc.GetDescription() );
							return rc;
						}
						filecnt++;
						string subfolder = file.subfolder;
						// With file.subfolder "In" and entry folder "docs/x", the document's
						// subfolder becomes "In\docs\x".
						string tryGetSubfolder = GetArchiveEntrySubfolder( LongPath.GetDirectoryName( it.path ) );
						if( !tryGetSubfolder.IsNullOrEmpty() )
						{
							if( !subfolder.IsNullOrEmpty() ) subfolder += "\\" + tryGetSubfolder;
							else subfolder = tryGetSubfolder;
						}
						// Each extracted file is queued as its own document. The first failure
						// stops the unpacking, and files already queued stay queued.
						rc = MoveFileToProcessingFolder( new IncomingFile { filepath = filepath, subfolder = subfolder }, out bool _ );
						if( rc != RC.OK ) return rc; // stopped on error
					}
				}
				if( rc == RC.OK && filecnt == 0 )
				{
					hf.log.Warning( "Archive file \"" + file.filepath + "\": no files matching the mask were found" );
					// Entries exist but none passed the masks, so this is treated as a failure and
					// the archive goes to the unable-to-process folder.
					rc = RC.UNPACK_NO_FILES_IN_ARCHIVE;
				}
			}
			catch( Exception ex )
			{
				hf.log.Warning( "Reading archive: \"" + file.filepath + "\" throws exception: \"" + ex + "\"" );
				rc = RC.IMAGING_ERR_UNSUPPORTED_FORMAT;
			}
			finally
			{
				FSExtensions.DeleteFolder_Logged( tempFolder, true, hf.log );
				// A successfully unpacked archive counts as moved, so it is deleted from the
				// source.
				bool archiveMoved = rc == RC.OK;
				if( rc == RC.OK )
					hf.log.Info( string.Format( "Archive \"{0}\": {1} file(s) extracted and placed in the Processing folder", file.filepath, filecnt ) );
				else
				{
					// move this file to UnableToProcessFolder
					string upf = GetUnableToProcessFolder();
					string filename = LongPath.GetFileName( file.filepath );
					if( archiveMoved = FSExtensions.CopyFile_Logged( file.filepath, LongPath.Combine( upf, filename ), FSExtensions.CopyFileMode.Overwrite, hf.log, "Copy not processed archive to UnableToProcessFolder" ) )
						hf.log.Warning( "Archive file \"" + file.filepath + "\" moved to \"Unable to process folder\"" );
					OnError( FileProcessingStage.Queued, rc, file.filepath, "Archive file \"" + LongPath.GetFileName( file.filepath ) + "\" will not be processed", hf.log, false );
				}
				// The archive is deleted from its source once it is extracted or copied to the
				// unable-to-process folder; a failed copy leaves it where it was.
				if( archiveMoved )
					FSExtensions.DeleteFile_Logged( file.filepath, hf.log );
			}
			return rc;
		}

		/// <summary>
		/// Relative subfolder of an archive entry, limited to plain folder names
		/// </summary>
		private static string GetArchiveEntrySubfolder( string entryDir )
		{
			// Drops empty, dot-only and drive-like parts, and trims trailing dots and spaces.
			// Example: "docs/../x:y/sub." gives "docs\sub".
			if( entryDir.IsNullOrEmpty() ) return entryDir;
			IEnumerable<string> parts = entryDir.Split( '/', '\\' )
				.Select( s => s.TrimEnd( '.', ' ' ) )
				.Where( s => s.Trim().Length > 0 && s.IndexOf( ':' ) < 0 );
			return string.Join( "\\", parts );
		}

		/// <summary>
		/// Moves an incoming file to its own Processing folder and queues it.
		/// </summary>
		private RC MoveFileToProcessingFolder( IncomingFile file, out bool skipMovingRemainingFiles )
		{
			skipMovingRemainingFiles = false;
			RC rc = RC.OK;
			uint docUid;
			string fileProcessingFolder = MakeUniqueFileProcessingFolder( out docUid );
			string jobInfoProcessingFolder = GetJobInfoProcessingFolder( fileProcessingFolder );
			if( !FSExtensions.CreateFolder_Logged( jobInfoProcessingFolder, hf.log ) )
				rc = RC.HotFolders_CanNotCreateWorkingFolder;
			string jobTempProcessingFolder = GetTempProcessingFolder( fileProcessingFolder );
			if( !FSExtensions.CreateFolder_Logged( jobTempProcessingFolder, hf.log ) )
				rc = RC.HotFolders_CanNotCreateWorkingFolder;
			if( rc != RC.OK )
			{
				Cancel_UniqueFileProcessingFolder();
				StopAfterUnrecoverableError( string.Format( "Can't create working folder, docUid: {0}", docUid ) );
				// Reported as a paused rule, because StopAfterUnrecoverableError has just
				// deactivated it.
				return RC.HotFolders_RulePaused;
			}

			// move incoming file
			bool fileMovedToRuleWorkingFolder = false;
			string processingFolder = GetOriginalFileProcessingFolder( fileProcessingFolder );
			string filename = LongPath.GetFileName( file.filepath );
			string newPath = LongPath.Combine( processingFolder, filename );
			try
			{
				// save an processing folder ini-file
				IniFile ini = new IniFile();
				RC SaveIni( int i, string path )
				{
					if( !ini.SaveToFile( path ) )
					{
						string errDetails = string.Format( "Rule \"{0}\", docUid: {1}. Save Fileinfo.ini({2}) failed", Name, docUid, i );
						if( !ini.saveErrorDetails.IsNullOrEmpty() )
							errDetails += ": \"" + ini.saveErrorDetails + "\"";
						hf.log.Error( errDetails );
						return RC.HotFolders_SaveFileInfoFailed;
					}
					return RC.OK;
				}
				ini.SetBool( sn_File, en_JobStarted, false );
				ini.SetUInt( sn_File, en_DocUid, docUid );
				ini.SetString( sn_File, en_Subfolder, file.subfolder );
				if( Source == RuleSource.MailBox && !file.emailUid.IsNullOrEmpty() )
					ini.SetString( sn_File, en_EMailUid, file.emailUid );
				string jobFileinfoFilepath = LongPath.Combine( jobInfoProcessingFolder, FILEINFO_INI );
				if( ( rc = SaveIni( 1, jobFileinfoFilepath ) ) != RC.OK ) return rc;

				if( !FSExtensions.MoveFile_Logged( file.filepath, newPath, hf.log, "Move to processing folder failed" ) )
					return rc = RC.IMAGING_ERR_COPY_FAILED;
				if( LongFile.TryGetCreationTime( file.filepath, out DateTime filetime ) )
					LongFile.TrySetCreationTime( newPath, filetime );
				fileMovedToRuleWorkingFolder = true;
				XmlLogger.Rec jobRec = hf.log.NewRec( "Processing of \"" + filename + "\" started", "i.r" ); // hide most records in job log and show as one if task was ok
				jobRec.Add( LongPath.Combine( jobInfoProcessingFolder, JOB_LOG ).ShortenPathInPF( hf.ss ), "i" );
				jobRec.Add( "Moved to processing folder", "io" );
				TempLogRecord.Write( ini, jobRec );
				// The placed mark is written only after the move, so the queue never reads a
				// document that is still missing its file.
				ini.SetBool( sn_File, en_AlreadyPlacedInProcessingFolder, true );
				ini.SetString( sn_File, "Filepath", newPath );
				if( ( rc = SaveIni( 2, jobFileinfoFilepath ) ) != RC.OK )
				{
					TempLogRecord.TryOverwriteWithSpaces( ini, hf.log );
					return rc;
				}
				Interlocked.Increment( ref hf.docsQueued );
				hf.OnRuleFileProcessing?.Invoke( this, filename, docUid, FileProcessingStage.Queued, RC.OK, null );
			}
			catch( Exception ex )
			{
				rc = RC.HotFolders_SaveFileInfoFailed;
				hf.log.Error( ex.ToString() );
			}
			finally
			{
				if( rc != RC.OK )
				{
					// In a sorted batch, a failure stops the remaining files so that order is
					// kept.
					if( SortFiles != FilesSort.Unsorted )
						skipMovingRemainingFiles = true;
					Cancel_UniqueFileProcessingFolder();
					OnError( FileProcessingStage.Queued, rc, file.filepath, "Moving file \"" + file.filepath + "\" to Processing folder failed", hf.log );
					if( hf.ss.errorHandlingMode == ErrorHandlingMode.StopRuleOnError )
						StopOnError( rc, file.filepath, hf.log );
					string upf = GetUnableToProcessFolder();
					XmlLogger.Rec flog = hf.log.RedirectOutputTo( hf.log.NewRec( "Try move \"" + filename + "\" to \"Unable to process folder\"" , "w.r" ) );
					// The copy is taken from wherever the file currently is: the processing folder
					// after the move, or the hot folder before it.
					if( fileMovedToRuleWorkingFolder )
					{
						if( FSExtensions.CopyFile_Logged( newPath, LongPath.Combine( upf, filename ), FSExtensions.CopyFileMode.Overwrite, hf.log, "Move \"" + filename + "\" to \"Unable to process folder\"" ) )
							hf.log.Ok( "Done (from Processing Folder)" );
					}
					else if( file.filepath.FileExists() )
					{
						if( FSExtensions.CopyFile_Logged( file.filepath, LongPath.Combine( upf, filename ), FSExtensions.CopyFileMode.Overwrite, hf.log, "Move \"" + filename + "\" to \"Unable to process folder\"" ) )
							hf.log.Ok( "Done (from Hot Folder)" );
					}
					else
						hf.log.Warning( "Document \"" + filename + "\" lost" );

					hf.log.RestoreOutput( flog );
					FSExtensions.DeleteFolder_Logged( fileProcessingFolder, true, hf.log );
				}
			}
			return rc;
		}

		/// <summary>
		/// Polls every 10 ms until the file unlocks or the timeout, at least 5 ms, has passed.
		/// </summary>
		private static bool TryWaitFileForUnlock( string filepath, int timeoutMilliseconds )
		{
			if( !filepath.IsFileLocked( true ) ) return true; // unlocked probably
			Stopwatch stopwatch = new Stopwatch();
			try
			{
				stopwatch.Start();
				int timeout = Math.Max( 5, timeoutMilliseconds );
				while( filepath.IsFileLocked( true ) )
				{
					System.Threading.Thread.Sleep( 10 );
					if( stopwatch.ElapsedMilliseconds > timeout )
						return false;
				}
			}
			finally
			{
				stopwatch.Stop();
			}
			return true;
		}

		private string GetLockedFileMsg( string filepath )
		{
			string details = ProcessExtensions.WhoIsLockingAsString( filepath );
			return "File is locked: \"" + filepath + "\"" +
				( details.IsNullOrEmpty() ? "" : "\n" + details );
		}

		/// <summary>
		/// Before proceed, check if the incoming file is locked
		/// (and waiting timeout for unlocking)
		/// </summary>
		private RC IsFileReadyForMoving( string filepath, int idx, out bool skipThisFile, out bool skipMovingRemainingFiles )
		{
			bool TryMoveFile( string oldname, string newname )
			{
				return FSExtensions.CopyFile( oldname, newname, FSExtensions.CopyFileMode.NoOverwrite ) && FSExtensions.DeleteFile( oldname );
			}

			skipThisFile = false;
			skipMovingRemainingFiles = false;
			{   // try remove readonly attribute
				FileAttributes src = FSExtensions.GetFileAttributes( filepath );
				// -1 is the failure value of the attribute read, so nothing is changed then.
				if( src != (FileAttributes)(-1) && ( src & ( FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System ) ) != 0 )
				{
					FSExtensions.SetFileAttributes( filepath, src & ~( FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System ) );
				}
			}
			if( Source != RuleSource.Folder )
				return RC.OK; // check files for unlocking only those from local folders

			if( hf.ss.newFilesTimeout > 0 )
			{
				try
				{
					DateTime filetime = LongFile.GetCreationTime( filepath );
					// Example: with newFilesTimeout 30, a file created 12 s ago is postponed to a
					// later scan.
					if( (DateTime.Now - filetime).TotalSeconds < hf.ss.newFilesTimeout )
					{
						hf.log.Trace( string.Format( "Processing of file \"{0}\" is postponed due to wait period {1} second(s)", filepath, hf.ss.newFilesTimeout ) );
						if( SortFiles != FilesSort.Unsorted )
							skipMovingRemainingFiles = true;
						skipThisFile = true;
						return RC.OK; // was created just recently, skip it for now
					}
				}
				catch( Exception ex )
				{
					hf.log.Error( string.Format( "Get filetime failed: \"{0}\", \"{1}\"", filepath, ex ) );
				}
			}

			// try for while
			if( TryWaitFileForUnlock( filepath, hf.ss.lockedFilesTimeout ) )
			{
				lockedFilesList.DeleteFromList( filepath );
				return RC.OK;
			}
			// or skip it
			skipThisFile = true;
			if( SortFiles != FilesSort.Unsorted )
				skipMovingRemainingFiles = true;

			// make decision
			lockedFilesList.CheckFile( this, filepath,
				out bool first, out bool forciblyUnlock, out bool tooLongTimeLocked );
			// The first time a file is seen locked, only a warning is logged. On a later scan with
			// forciblyUnlock set, the file is copied to a temp folder, the original is deleted and
			// the copy is queued.
			if( first )
				hf.log.Warning( GetLockedFileMsg( filepath ) );
			else if( forciblyUnlock )
			{
				string tempFolder = "";
				try
				{
					tempFolder = FSExtensions.GetUniqueFolder_Uid32( hf.tempFolder, "lf_", true );
					string tempPath = LongPath.Combine( tempFolder, LongPath.GetFileName( filepath ) );
					if( TryMoveFile( filepath, tempPath ) )
					{
						lockedFilesList.DeleteFromList( filepath );
						hf.log.Warning( "\"" + filepath + "\" file was forcibly unlocked after waiting for close. The creator of the file probably forgot to close it, file will be processed" );
						// The unlocked copy is queued without its subfolder. The returned code
						// makes the caller end this batch.
						MoveFileToProcessingFolder( new IncomingFile { filepath = tempPath }, out bool _ );
						return RC.HotFolders_FileMoveAfterWaitForceUnlock;
					}
					else
						hf.log.Warning( "\"" + filepath + "\" attempt to unlock file failed" );
				}
				finally
				{
					FSExtensions.DeleteFolder( tempFolder );
				}
				// If the unlock fails, a file locked too long only gets a warning. When it is
				// first in the batch it counts as an error, which may pause the rule. Otherwise it
				// is marked as a permanent error.
				if( tooLongTimeLocked )
					hf.log.Warning( "The file is still locked. It seems this file is still being written\n" + GetLockedFileMsg( filepath ) );
				else if( idx == 0 )
				{
					OnError( FileProcessingStage.Queued, RC.HotFolders_FileMoveAfterWaitForceUnlock, filepath, GetLockedFileMsg( filepath ), hf.log );
					if( hf.ss.errorHandlingMode == ErrorHandlingMode.StopRuleOnError )
					{
						StopOnError( RC.HotFolders_FileMoveAfterWaitForceUnlock, filepath, hf.log );
						return RC.HotFolders_RulePaused;
					}
					else
						return RC.HotFolders_FileMoveAfterWaitForceUnlock;
				}
				else
				{
					if( hf.ss.errorHandlingMode == ErrorHandlingMode.StopRuleOnError )
						skipMovingRemainingFiles = true;
					lockedFilesList.SetFilePermanentError( filepath );
				}
			}
			return RC.OK;
		}

		/// <summary>
		/// Callers pass only non-empty lists. Any code other than OK ends the batch and is returned
		/// to CheckSource; a batch whose files were all skipped returns OK.
		/// </summary>
		private RC MoveFilesFromHotFolderToProcessingFolder( in List<IncomingFile> files )
		{
			RC rc = RC.IMAGING_ERR_UNEXPECTED;
			for( int i = 0; i < files.Count; i++ )
			{
				rc = IsFileReadyForMoving( files[i].filepath, i, out bool skipThisFile, out bool skipMovingRemainingFiles );
				if( rc != RC.OK ) return rc;
				if( skipMovingRemainingFiles ) break;
				if( !skipThisFile )
				{
					// With UnpackArchivesImmediately, an archive becomes one queued document per
					// matching entry instead of one for the archive.
					if( UnpackArchivesImmediately && FilesInfo.IsArchive( files[i].filepath ) )
						rc = UnpackArchiveFileToProcessingFolder( files[i], out skipMovingRemainingFiles );
					else
						rc = MoveFileToProcessingFolder( files[i], out skipMovingRemainingFiles );
					if( rc != RC.OK )
						return rc;
					if( skipMovingRemainingFiles ) break;
				}
			}
			return rc;
		}
	}
}

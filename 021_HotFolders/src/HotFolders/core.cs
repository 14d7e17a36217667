/*
 * Drives a set of hot-folder rules: it loads action plugins and rule files, checks folders, and
 * runs two long-lived background loops. One loop polls each rule's source once a second. The other
 * walks the rules in priority order and starts ready files, either inline or as tasks tracked in
 * activeTaskList, limited by task count and CPU load. Settings reloads and periodic service run
 * only at an idle point: a request is posted through waitForIdleFor and handled once no scan is in
 * progress and no rule is running. Start works on the rules and folders that LoadSettings has
 * loaded, and snapshots pack or restore the settings files, the processing folder and the
 * counters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.IO.Compression;
using System.Diagnostics;
using System.Text;
using System.Globalization;
using Utils;
using Utils.Controls;
using Utils.Localization;

namespace HotFolders
{
	public class Core
	{
		/// <summary>
		/// Substituted for %APPNAME% by ExpandPathMacros.
		/// </summary>
		public string AppName { get; set; }

		#region Rule processing flow etc.

		/// <summary>Core is in processing mode while at least one of the main watching/processing threads is running</summary>
		public bool CoreIsInProcessingMode => mainThreadsCount > 0;

		/// <summary>Are rules active for execution or not </summary>
		public bool Watching
		{
			get { return _watching; }
			set
			{
				// The event fires only on an actual change, so assigning the current value raises
				// nothing.
				if (_watching != value)
				{
					_watching = value;
					OnWatchingChanged?.Invoke(_watching);
				}
			}
		}
		/// <summary>
		/// Number of background loops currently inside their main body. Each loop increments it on
		/// entry and decrements it in its finally block, so CoreIsInProcessingMode turns false only
		/// after both loops have left.
		/// </summary>
		private volatile int mainThreadsCount = 0;
		private volatile bool _watching = true;
		/// <summary>
		/// Set by WatchFoldersTask for the length of a source scan. RulesProcessing does not enter
		/// its idle handler while this is true.
		/// </summary>
		private volatile bool inputFileChecking = false;

		/// <summary>
		/// Pending idle request. Any value other than None makes both loops stop starting new work
		/// until RulesProcessing has run OnIdle, which resets the value to None. Because None is
		/// -1, default(WaitForIdleFor) is SettingsChanged, so the explicit initializer matters.
		/// </summary>
		public volatile Core.WaitForIdleFor waitForIdleFor = WaitForIdleFor.None;
		public bool WaitForIdle => waitForIdleFor != WaitForIdleFor.None;
		private void StopWaitingIdle() => waitForIdleFor = WaitForIdleFor.None;

		/// <summary>
		/// Tasks started by RulesProcessing in multitask mode, keyed by GetActiveTaskKey(rule id,
		/// document id). The processing loop locks on the dictionary itself, and each task's
		/// continuation removes its own entry when its run ends.
		/// </summary>
		internal Dictionary<ulong, ActiveTask> activeTaskList = new Dictionary<ulong, ActiveTask>();

		public enum WaitForIdleFor
		{
			SettingsChanged,
			InternalService,
			ExternalRequest,
			None = -1,
		}

		/// <summary>
		/// Pairs a running task with its rule, so the dispatcher can tell whether a rule already
		/// has work in flight.
		/// </summary>
		internal class ActiveTask
		{
			public Task<RC> task;
			public Rule rule;
			public bool cancel;

			public ActiveTask(Rule rule)
			{
				this.rule = rule;
				this.cancel = false;
			}
		}

		#endregion //Rule processing flow etc.

		/// <summary>
		/// Filled from the ini by LoadSettings through ss.Get and written back by SaveSettings. Its
		/// folders are checked again on each load.
		/// </summary>
		public SerializableSettings ss = new SerializableSettings();

		public List<HFAction> Actions { get; protected set; } = new List<HFAction>();
		protected readonly List<Rule> rules = new List<Rule>();
		/// <summary>
		/// Created on first access.
		/// </summary>
		public ThreadSafeAccessToMultiplyFiles Amf => _amf ?? (_amf = new ThreadSafeAccessToMultiplyFiles());
		private ThreadSafeAccessToMultiplyFiles _amf = null;

		internal Win32.CpuUsageMonitoring cpuUsageMonitoring = new Win32.CpuUsageMonitoring();
		/// <summary>
		/// Starts true and is cleared once the CPU-overload warning has been logged, so the warning
		/// appears once per overload episode. It becomes true again as soon as a task may start.
		/// </summary>
		private bool logLimitExceeded = true;

		/// <summary>
		/// Called directly by both loops and by GetDbgInfoText, so it must be assigned before
		/// Start.
		/// </summary>
		public Func<bool> IsTerminating;
		public Action<Rule> OnRuleStatusChanged;
		public Action<Rule, string, uint, Rule.FileProcessingStage, RC, RC?[][]> OnRuleFileProcessing;
		public Action<bool> OnWatchingChanged;
		public System.Action OnIdleHook;
		public System.Action OnBeginReloadSettings;

		public XmlLogger log;
		public string settingsFile;
		public string settingsFolder;
		public string defaultProcessingFolder = @"%TEMP%\app-wrk";
		public string tempFolder;
		public bool freeVersion = false;
		public bool customSettingsViewMode = false;
		public DemoVersionData demo;
		public string stdCoverPageHtml = null;
		public bool useOCR = false;

		/// <summary>
		/// Counters shown by GetDbgInfoText. docsQueued, jobProcessed and jobFailed are also saved
		/// into snapshots and restored from them.
		/// </summary>
		public volatile int docsQueued = 0;
		public volatile int jobRunning = 0;
		public volatile int jobProcessed = 0;
		public volatile int jobFailed = 0;

		public bool debugDumpScript = false;

		public enum FolderValidation
		{
			Valid,
			Invalid,
			PathIsRelative,
			CanNotCreate,
			WriteDisabled,
			HotFolderDuplicate,
			OutputFolderCanNotBeInsideHotFolder,
		}

		/// <summary>
		/// Replaced with ss.unableToProcessFolder by ExpandPathMacros.
		/// </summary>
		public const string UnableToProcessFolder_Macro = "%UNABLETOPROCESS%";
		/// <summary>
		/// Mask for rule files in settingsFolder. It is used when loading rules, when backing them
		/// up and by RemoveAllRules.
		/// </summary>
		internal const string ruleFileMask = "R(*).rule";
		internal const string RULE_INPUT_FOLDER_SUFFIX = @"Incoming";
		internal const string RULE_PROCESSED_FOLDER_SUFFIX = @"Processed";
		internal const string HOTFOLDERS_DIRNAME = @"Hot Folders";

		/// <summary>
		/// Stores this instance in a static field of SerializableSettings, so the settings class
		/// refers to the most recently constructed Core.
		/// </summary>
		public Core() => SerializableSettings.core = this;

		/// <summary>
		/// Stops CPU monitoring and lets each loaded rule release its resources. The background
		/// loops are not stopped here; they exit when IsTerminating returns true.
		/// </summary>
		public void Cleanup()
		{
			cpuUsageMonitoring.Stop();

			foreach (Rule j in rules)
			{
				j.Cleanup();
			}

			log.Info("HFCore.Cleanup");
		}

		/// <summary>
		/// Recovers documents left from the previous session before the loops start. First each
		/// rule moves its own leftovers to the unable-to-process folder. Then any files in an "O"
		/// folder two levels below the processing folder are copied there as well. The processing
		/// folder is emptied only if every move and copy succeeded, so nothing is lost when one of
		/// them fails.
		/// </summary>
		public void Start()
		{
			bool allMoved = true;
			foreach (Rule j in rules)
			{
				allMoved &= j.MoveFrom_Processing_To_UnableToProcessFolder_PrevSessionFiles();
			}

			// the documents left for rules no longer loaded (deleted, or a rule file that failed to load) go to the
			// "unable to process" folder too
			if (allMoved && ss.processingFolder.FolderExists())
				foreach (var file in LongDirectory.GetWildcardFiles(LongPath.Combine(ss.processingFolder, "*\\*\\O"), "*.*", System.IO.SearchOption.TopDirectoryOnly))
					allMoved &= FSExtensions.CopyFile_Logged(file, LongPath.Combine(ss.unableToProcessFolder, LongPath.GetFileName(file)), FSExtensions.CopyFileMode.Overwrite, log, "Copy prev session to UnableToProcessFolder");
			// a file that could not be moved out stays there for the next start
			if (allMoved)
				ss.processingFolder.EmptyFolder_Logged(true, log);
			// Removes launcher processes that outlived an earlier session, before any new task can
			// start one.
			KillAllOrphaned_TaskLaunchers();

				cpuUsageMonitoring.Start(); // Must run in any mode for tasks info

			// Both loops run until IsTerminating returns true, and each counts itself in
			// mainThreadsCount while it is active.
			Task.Factory.StartNew(WatchFoldersTask, TaskCreationOptions.LongRunning);
			Task.Factory.StartNew(RulesProcessing, TaskCreationOptions.LongRunning);
		}

		/// <summary>
		/// Loads the action plugins once; any later call returns true as soon as the list is
		/// non-empty. A DLL that exposes variations adds one cloned action per variant, and any
		/// other DLL adds a single action. A DLL that throws is logged and skipped. The result is
		/// true when at least one action was loaded.
		/// </summary>
		public bool LoadActionList()
		{
			if (!Actions.IsEmpty()) return true;
			try
			{
				string actionFolder = LongPath.Combine(AppContext.BaseDirectory, "Actions");
				var pluginDllFiles = LongDirectory.GetFiles(actionFolder, "*.dll");
				var loadedDlls = "";
				var failedDlls = "";

				foreach (var file in pluginDllFiles)
				{
					try
					{
						HFAction action = new HFAction { hf = this };
						if (action.ConnectToActionDll(file))
						{
							if (!action.variations.IsNullOrEmpty())
							{
								foreach (var variant in action.variations)
								{
									HFAction variantAction = action.Clone();
									variantAction.SetVariant(variant);
									Actions.Add(variantAction);
								}
							}
							else Actions.Add(action);

							// Builds comma-separated name lists for the summary log line.
							if (!loadedDlls.IsNullOrEmpty()) loadedDlls += ", ";
							loadedDlls += LongPath.GetFileNameWithoutExtension(file);
						}
						else
						{
							if (!failedDlls.IsNullOrEmpty()) failedDlls += ", ";
							failedDlls += LongPath.GetFileNameWithoutExtension(file);
						}
					}
					catch (Exception ex)
					{
						log.Error(ex + "\n");
					}
				}

				log.Info($"Loaded {Actions.Count} actions from {pluginDllFiles.Length} .dll:\n\t{loadedDlls}");
				if (!failedDlls.IsNullOrEmpty()) log.Error("Failed to load: " + failedDlls);
				return !Actions.IsEmpty();
			}
			catch (Exception ex)
			{
				log.Error(ex.ToString());
			}
			return false;
		}

		/// <summary>
		/// The steps run in a fixed order, and the first failure returns at once. invalidFolderType
		/// is then set to "def", "prc" or "utp" for the default, processing or unable-to-process
		/// folder. Rule files that fail to load are logged and their errors appended to
		/// errorDetails, yet the method still returns OK with the remaining rules.
		/// </summary>
		public virtual RC LoadSettings(in IniFile ini, out string errorDetails, out string invalidFolderType)
		{
			errorDetails = null;
			invalidFolderType = null;

			log.Info("Loading HF settings…");

			if (!LoadActionList())
			{
				errorDetails = T._("Any action-plugin not found. Installation may be corrupted", "");
				log.Fatal(errorDetails);
				return RC.Plugin_NotFound;
			}

			ss.Get(in ini);

			RC rc = CheckFolderAvailable(ss.defaultFolder, "Default folder", ref errorDetails);
			if (rc != RC.OK)
			{
				invalidFolderType = "def";
				return rc;
			}

			// Expanded before the check, so environment variables and %APPNAME% in the path are
			// resolved before the folder is tested or created.
			ss.processingFolder = ExpandPathMacros(ss.processingFolder);

			rc = CheckFolderAvailable(ss.processingFolder, "Processing folder", ref errorDetails);
			if (rc != RC.OK)
			{
				invalidFolderType = "prc";
				return rc;
			}

			rc = CheckFolderAvailable(ss.unableToProcessFolder, "Unable to process folder", ref errorDetails);
			if (rc != RC.OK)
			{
				invalidFolderType = "utp";
				return rc;
			}

			// Rules are rebuilt from disk on every load and the previous Rule objects are dropped.
			// Callers that need a rule's runtime state save it first and restore it by id, as
			// OnIdle does.
			this.rules.Clear();

			var files = LongDirectory.GetFiles(settingsFolder, ruleFileMask);

			foreach (var ruleIniFilepath in files)
			{
				var rule = NewRule();

				if (rule.Load(ruleIniFilepath, out string _error))
				{
					rules.Add(rule);
					// When the file name on disk differs from the name the rule computes for
					// itself (compared case-insensitively), the file is renamed to match.
					if (!LongPath.GetFileName(ruleIniFilepath).Equals(rule.GetFilename(), StringComparison.OrdinalIgnoreCase))
						FSExtensions.RenameFile(ruleIniFilepath, rule.GetFilepath());
				}
				else
				{
					// errorDetails starts as null, and concatenation treats null as empty, so the
					// first error is stored as it is.
					errorDetails += _error;
					if (!_error.IsNullOrEmpty()) log.Error("Load rule file failed: \"" + ruleIniFilepath + "\": " + _error);
					else log.Error("Load rule file failed: \"" + ruleIniFilepath + "\"");
				}
			}

			// Sorts by higher Priority first, then by Name. For example, (5,"B"), (1,"A") and
			// (5,"A") become (5,"A"), (5,"B"), (1,"A"). RulesProcessing relies on this order for
			// its priority cut-off.
			rules.Sort((r1, r2) =>
			{
				if (r1.Priority != r2.Priority) return r1.Priority > r2.Priority ? -1 : 1;
				return r1.Name.CompareTo(r2.Name);
			});

			return RC.OK;
		}

		public void SaveSettings(AppSettings ini) => ss.Set(ini);

		public virtual Rule NewRule() => new Rule(this);

		/// <summary>
		/// Draws random 32-bit ids until one matches no loaded rule. On a collision, i is set to -1
		/// so that the loop's increment restarts the scan at index 0 with the new id.
		/// </summary>
		internal uint GetRuleUID()
		{
			var uid = GenericExtensions.CreateUid32();
			for (int i = 0; i < rules.Count; i++)
			{
				if (uid == rules[i].Id)
				{
					uid = GenericExtensions.CreateUid32();
					i = -1;
				}
			}
			return uid;
		}

		/// <summary>
		/// Deletes the rule files only. Rules already in memory stay loaded until the next
		/// LoadSettings.
		/// </summary>
		public void RemoveAllRules() => FSExtensions.DeleteFiles(settingsFolder, ruleFileMask);

		/// <summary>
		/// Reloads from settingsFile and discards both the load result and the error details. If
		/// the file cannot be read, the loaded rules stay unchanged, although OnBeginReloadSettings
		/// has already been invoked.
		/// </summary>
		public void ReloadSettings()
		{
			OnBeginReloadSettings?.Invoke();

			var ini = new IniFile();
			if (ini.LoadFromFile(settingsFile))
			{
				LoadSettings(in ini, out _, out _);
			}
		}

		private async void WatchFoldersTask()
		{
			log.Info("Start folders watching");
			Interlocked.Increment(ref mainThreadsCount);

			try
			{
				while (!IsTerminating())
				{
					// In FIFO mode sources are not polled here; RulesProcessing checks each rule's
					// source itself when it has no ready file.
					// While this flag is set RulesProcessing does not enter the idle handler,
					// so settings are never reloaded in the middle of a source scan. It is set
					// before the idle request is tested.
					inputFileChecking = true;
					// A full fence, so the store to inputFileChecking is visible before
					// waitForIdleFor is read below. Volatile alone lets a later read move ahead of
					// an earlier write, which could let each loop miss the other's flag.
					Thread.MemoryBarrier();

					if (Watching && !WaitForIdle && !ss.fifo)
					{
						foreach (var rule in rules)
						{
							// A pending internal-service request lets the current scan finish. Any
							// other idle request, or watching being turned off, stops the scan
							// after the current rule.
							if (IsTerminating() || !Watching || (WaitForIdle && waitForIdleFor != WaitForIdleFor.InternalService))
								break;
							rule.CheckSource();
						}
					}

					inputFileChecking = false;

					if (IsTerminating()) break;
					await Task.Delay(1000);
				}
			}
			catch (Exception ex)
			{
				log.Error("WatchFoldersTask exception: \"" + ex + "\"");
			}
			finally
			{
				Interlocked.Decrement(ref mainThreadsCount);
			}

			log.Info("Stop folders watching");
		}

		/// <summary>
		/// Puts the rule id in the high 32 bits and the document id in the low 32. For example,
		/// rule 0x2 and document 0x5 give 0x0000000200000005, so documents of different rules never
		/// share a key.
		/// </summary>
		internal static ulong GetActiveTaskKey(uint ruleUid, uint docUid) => (ulong) ruleUid << 32 | docUid;

		/// <summary>
		/// True when no rule reports a running document. Together with inputFileChecking, this
		/// gates the idle handler.
		/// </summary>
		private bool AllRulesAreInactive() => rules.All((r) => r.RunningCount == 0);

		/// <summary>
		/// Main dispatcher. Each pass walks the rules in priority order and starts ready files,
		/// either synchronously in SingleTaskForAllRules mode or as tracked tasks. When an idle
		/// request appears, it drains the active tasks and then runs OnIdle. It also posts an
		/// internal-service request itself after 20 minutes, or after 10 minutes when every rule is
		/// idle.
		/// </summary>
		private async void RulesProcessing()
		{
			log.Info("Start rules processing");
			Interlocked.Increment(ref mainThreadsCount);

			// Time of the last internal service, reset by OnIdle.
			var lastServiceTime = DateTime.Now;

			// Returns whether another task may start, which needs fewer active tasks than
			// ss.taskNumberLimit and CPU usage below ss.cpuMaxUsage. The warning is logged only
			// when the CPU alone blocks a start, not when the task limit does.
			bool CheckCpuLoadAndTaskLimit()
			{
				lock (activeTaskList)
				{
					var cpuOverloaded = cpuUsageMonitoring.usage >= ss.cpuMaxUsage;
					var canRun = activeTaskList.Count < ss.taskNumberLimit && !cpuOverloaded;
					if (canRun)
					{
						logLimitExceeded = true;
					}
					else if (logLimitExceeded && activeTaskList.Count < ss.taskNumberLimit && cpuOverloaded)
					{
						log.Warning("CPU usage level exceeded, pending load reduction");
						logLimitExceeded = false;
					}
					return canRun;
				}
			}

			// For a settings change, each rule's working status is captured before the reload and
			// reapplied by id afterwards, because ReloadSettings replaces the Rule objects; rules
			// missing after the reload are skipped. The request is cleared in finally, so an
			// exception cannot leave the core waiting for idle.
			void OnIdle()
			{
				try
				{
					switch (waitForIdleFor)
					{
					case WaitForIdleFor.SettingsChanged:
						log.Warning("HF-Settings changed");
						var statuses = new List<RuleWorkingStatus>();
						foreach (var r in rules)
							statuses.Add(r.SaveWorkingStatus());
						ReloadSettings();
						foreach (var status in statuses)
							GetRuleById(status.id)?.RestoreWorkingStatus(status);
						break;
					case WaitForIdleFor.InternalService:
						foreach (var r in rules)
							r.OnIdle();
						KillAllSubprocesses();
						lastServiceTime = DateTime.Now;
						break;
					}
					OnIdleHook?.Invoke();
				}
				catch (Exception ex)
				{
					log.Error($"Exception on Idle: \"{ex}\"");
				}
				finally
				{
					StopWaitingIdle();
				}
			}

			try
			{
				while (!IsTerminating())
				{
					if (WaitForIdle)
					{
						// Idle work runs only when no source scan is in progress and no rule has a
						// running document. Otherwise control falls through to the one-second
						// delay and tries again on the next iteration.
						if (!inputFileChecking && AllRulesAreInactive()) OnIdle();
					}
					else if (Watching)
					{
						var runFileCount = 0;
						Rule priorityRule = null;

						foreach (var rule in rules)
						{
							// Priority of the last rule that had a ready file in this pass, or 0
							// before there was one.
							var prevPriority = priorityRule?.Priority ?? 0;

							if (IsTerminating() || WaitForIdle) break;

							if (ss.fifo)
							{
								// In FIFO mode, a rule with a running document is skipped. Its
								// source is polled here on demand when it has no ready file, since
								// WatchFoldersTask does not poll in this mode.
								if (rule.RunningCount > 0)
									continue;

								if (!rule.NextFileIsReadyForProcessing(out _, out _, out _))
									rule.CheckSource();
							}

							if (rule.NextFileIsReadyForProcessing(out string filepath, out var docUid, out var hasQueue))
							{
								// Priority cut-off: once a higher-priority rule has started a
								// queued file in this pass, lower-priority rules wait. For
								// example, rules A (priority 3) and B (priority 1) are both ready:
								// A's queued file sets runFileCount to 1, then B's 1 < 3 ends the
								// pass. If A's file had no queue, runFileCount stays 0 and B runs
								// as well.
								if (priorityRule != null
										&& rule.Priority < prevPriority
										&& runFileCount > 0)
								{
									break;
								}

								priorityRule = rule;

								if (ss.multitaskMode == MultitaskMode.SingleTaskForAllRules)
								{
									rule.GoNext();

									// In single-task mode the file runs synchronously on this thread; a
									// failure that also deactivated the rule ends the pass.
									if (rule.Run(filepath, docUid, hasQueue) != RC.OK && !rule.Active) break;
									// Only files that belong to a queue count toward the priority
									// cut-off and toward skipping the delay before the next pass.
									if (hasQueue) runFileCount++;
								}
								else if (CheckCpuLoadAndTaskLimit())
								{
									// Rules with multitasking disabled or with sorted input run
									// one file at a time, so their order is kept (a task counts from
									// its start, before it runs); the other rules go on.
									bool ruleBusy;
									lock (activeTaskList) ruleBusy = activeTaskList.Values.Any(t => t.rule == rule);
									if (rule.DisableMultiTasking && ruleBusy)
										continue;
									if (rule.SortFiles != Rule.FilesSort.Unsorted && ruleBusy)
										continue;
									var key = GetActiveTaskKey(rule.Id, docUid);
									var at = new ActiveTask(rule);
									lock (activeTaskList) activeTaskList[key] = at;
									rule.GoNext();
									// The continuation removes the entry and passes Run's result
									// through, so the tracked task completes only after its entry
									// is gone.
									at.task = Task.Run(() => rule.Run(filepath, docUid, hasQueue)).ContinueWith((antecedent) =>
									{
										lock (activeTaskList) activeTaskList.Remove(key);
										return antecedent.Result;
									});
									if (hasQueue) runFileCount++;
								}
							}
						}

						if (IsTerminating())
							break;

						// An idle request appeared during the pass. All tracked tasks are taken
						// out of the list and waited for on this thread, then the loop restarts
						// and its WaitForIdle branch runs OnIdle. Their continuations then find no
						// entry to remove, which Dictionary.Remove tolerates.
						if (WaitForIdle)
						{
							var tasks = new List<Task<RC>>();
							lock (activeTaskList)
							{
								if (!activeTaskList.IsNullOrEmpty())
								{
									foreach (var at in activeTaskList.Values) tasks.Add(at.task);
									activeTaskList.Clear();
								}
							}
							if (tasks.IsEmpty()) continue;
							var ts = tasks.ToArray();
							Task.WaitAll(ts);
							continue;
						}
						else
						{
							// Work was started and there is room for more, so the next pass begins
							// at once without the one-second delay.
							if (runFileCount > 0 && (ss.multitaskMode == MultitaskMode.SingleTaskForAllRules || CheckCpuLoadAndTaskLimit()))
							{
								continue;
							}
						}
					}

					if (IsTerminating())
						break;

					if (!WaitForIdle)
					{
						var timeFromLastServiceTime = DateTime.Now - lastServiceTime;
						// && binds tighter than ||, so service is due after 20 minutes in any
						// case, or after 10 minutes when no rule is running. For example, at 12
						// minutes with one rule busy, nothing happens until that rule finishes or
						// 20 minutes pass.
						if (timeFromLastServiceTime >= TimeSpan.FromMinutes(20) || timeFromLastServiceTime >= TimeSpan.FromMinutes(10) && AllRulesAreInactive())
						{
							waitForIdleFor = WaitForIdleFor.InternalService;
							continue;
						}
					}

					await Task.Delay(1000);
				}
			}
			catch (Exception ex)
			{
				log.Error("RulesProcessing exception: \"" + ex + "\"");
			}
			finally
			{
				// On exit, running tasks get up to seven seconds to finish. After that the listed
				// child processes are killed, whether or not the tasks have ended.
				var tasksRunning = 0;
				List<Task<RC>> tasks = new List<Task<RC>>();
				lock (activeTaskList)
				{
					if (!activeTaskList.IsNullOrEmpty())
					{
						tasksRunning = activeTaskList.Count;
						foreach (var at in activeTaskList.Values) tasks.Add(at.task);
					}
				}
				if (!tasks.IsEmpty())
				{
					var ts = tasks.ToArray();
					Task.WaitAll(ts, TimeSpan.FromSeconds(7));
				}

				// Sometime AE leave dead processes (tasklauncher.exe FM-1), kill it
				var killCount = KillAllSubprocesses();
				log.Info($"{tasksRunning} job(s) ended, {killCount} process(es) terminated");

				Interlocked.Decrement(ref mainThreadsCount);
			}

			log.Info("Stop rules processing");
		}

		/// <summary>
		/// Packs every rule file plus the named settings file from settingsFolder into one archive;
		/// the list is passed by reference to Archive.Create.
		/// </summary>
		public RC BackupToArchive(string filepath, string iniSettingsFilename)
		{
			var ruleSettingsFiles = LongDirectory.GetFiles(settingsFolder, ruleFileMask).ToList();
			ruleSettingsFiles.Add(LongPath.Combine(settingsFolder, iniSettingsFilename));
			return Archive.Create(filepath, ref ruleSettingsFiles, out string _);
		}

		public RC RestoreFromArchive(string arcFilepath, string outFolder) => Archive.ExtractAll(arcFilepath, outFolder, out _);

		/// <summary>
		/// Gives a new rule a unique display name and new hot and processed folder paths under
		/// ss.defaultFolder. Uniqueness of the name is checked against loaded rules only.
		/// </summary>
		public void SetBasicRuleFields(Rule rule)
		{
						// Returns base\Hot Folders\n\suffix for the smallest n whose numbered
						// folder does not exist yet. Nothing is created here, so the hot-folder
						// call and the processed-folder call pick the same n. For example, if 1 is
						// taken under D:\Data, they give D:\Data\Hot Folders\2\Incoming and
						// D:\Data\Hot Folders\2\Processed.
						string MakeUnique_HFFolder(string baseFolder, string suffix)
			{
				baseFolder = baseFolder.AppendTrailingSlash() + Core.HOTFOLDERS_DIRNAME + "\\";

				string path;
				int n = 1;
				while (true)
				{
					path = $"{baseFolder}{n}";
					bool exists = path.FolderExists();
					if (!exists)
					{
						path = path + "\\" + suffix;
						return path;
					}
					n++;
				}
			}

			// Tries "Hot Folder 1", "Hot Folder 2" and so on, and keeps the first name that no
			// other loaded rule uses (compared case-insensitively). The rule's own id is excluded,
			// so it can get back a name it already had.
			void SetNameUnique()
			{
				rule.Name = "Hot Folder";
				int n = 1;
				while (true)
				{
					string name = $"{rule.Name} {n}";
					bool nameIsUnique = true;

					foreach (var r in rules)
					{
						if ((r.Id != rule.Id) && r.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
						{
							nameIsUnique = false;
							break;
						}
					}

					if (nameIsUnique)
					{
						rule.Name = name;
						return;
					}

					n++;
				}
			}

			SetNameUnique();
			rule.HotFolder = MakeUnique_HFFolder(ss.defaultFolder, RULE_INPUT_FOLDER_SUFFIX);
			rule.ProcessedFolder = MakeUnique_HFFolder(ss.defaultFolder, RULE_PROCESSED_FOLDER_SUFFIX);
		}

		public string ExpandPathMacros(string path)
		{
			path = path.Replace(UnableToProcessFolder_Macro, this.ss.unableToProcessFolder, StringComparison.OrdinalIgnoreCase);
			path = path.Replace("%APPNAME%", AppName, StringComparison.OrdinalIgnoreCase);
			return path = Environment.ExpandEnvironmentVariables(path);
		}

		private Rule GetRuleById(uint uid)
		{
			foreach (var r in rules)
				if (r.Id == uid) return r;
			return null;
		}

		/// <summary>
		/// An unknown rule id is ignored.
		/// </summary>
		public void TryCancelDocument(uint ruleUid, uint docUid)
		{
			var rule = GetRuleById(ruleUid);
			rule?.TryCancelDocument(docUid);
		}

		/// <summary>
		/// Plain-text status dump: counters, flags and rule counts, plus each active rule's running
		/// count and queue position from SaveWorkingStatus.
		/// </summary>
		public StringBuilder GetDbgInfoText()
		{
			StringBuilder sb = new StringBuilder(512);
			sb.Append($"docsQueued: {docsQueued}, jobRunning: {jobRunning}, jobProcessed: {jobProcessed}, jobFailed: {jobFailed}\n");
			sb.Append($"IsTerminating: {IsTerminating()}\n");
			sb.Append($"Watching: {Watching}\n");
			sb.Append($"Wait for idle for: {waitForIdleFor}\n");
			sb.Append($"Input file checking: {inputFileChecking}\n");
			int stopped = 0;
			foreach (var r in rules)
				if (!r.Active) stopped++;
			sb.Append($"{rules.Count} rules. {stopped} are stopped\n");
			sb.Append($"{activeTaskList.Count} active(s) task(s)\n");
			sb.Append($"All rules are inactive: {AllRulesAreInactive()}\n");

			foreach (var rule in rules)
			{
				if (!rule.Active) continue;

				var status = rule.SaveWorkingStatus();
				sb.Append($"\"{rule.Name}\": RunningCount: {rule.RunningCount}. queueDocUid: {status._documentUid}, queueRunIdx: {status._runningIdx}\n");
			}
			return sb;
		}

		/// <summary>
		/// Enumerates top-level windows and kills the owning process of each window whose title
		/// starts with the launcher prefix and contains the owner marker. Returning true from the
		/// callback keeps the enumeration going. Returns the number of processes killed.
		/// </summary>
		private int KillAllOrphaned_TaskLaunchers()
		{
			var killed = 0;
			NativeMethods.EnumWindows((hWnd, lParam) =>
			{
				var len = NativeMethods.GetWindowTextLength(hWnd);
				if (len > 0)
				{
					var sb = new StringBuilder(len + 1);
					if (NativeMethods.GetWindowText(hWnd, sb, sb.Capacity) > 0)
					{
						var win32_title = sb.ToString();
						if (win32_title.StartsWith("TaskLauncher") && win32_title.Contains("ownerId:FM-"))
						{
							if (NativeMethods.GetWindowThreadProcessId(hWnd, out var pid) > 0 && Win32.KillProcessById(pid)) killed++;
						}
					}
				}
				return true;
			}, IntPtr.Zero);
			return killed;
		}

		/// <summary>
		/// Writes a zip holding the processing folder under "PF", a Snapshot.ini with the counters
		/// and each rule's working status, the rule and settings files under "FM", and XML logs
		/// under "FM/Logs". Any exception yields Fs_IOError, and the early returns inside the using
		/// blocks still dispose the archive and the file.
		/// </summary>
		public RC GetSnapshot(string toFolder)
		{
			log.Warning("Try get snaphot");

			if (toFolder.IsNullOrEmpty()) return RC.InvalidParameter;
			if (!toFolder.CreateFolder()) return RC.Fs_OutputFolder_CannotCreate;

			RC rc = RC.UnknownError;

			try
			{
				// The timestamp uses the invariant culture, so the name has the same format on any
				// locale. MakeFilenameUnique keeps a second snapshot taken in the same second from
				// overwriting the first.
				var filepath = FSExtensions.MakeFilenameUnique(LongPath.Combine(toFolder, "FM-Snapshot (" + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss", CultureInfo.InvariantCulture) + ").zip"));
				using (var fileStream = new FileStream(filepath, FileMode.Create))
				{
					using (var archive = new ZipArchive(fileStream, ZipArchiveMode.Create))
					{

						List<Tuple<string, string>> files = new List<Tuple<string, string>>();
						var iniFiles = LongDirectory.GetFiles(settingsFolder, "*.rule").ToList();
						iniFiles.AddRange(LongDirectory.GetFiles(settingsFolder, "*.settings"));
						foreach (var f in iniFiles)
						{
							files.Add(new Tuple<string, string>(f, "FM"));
						}
						foreach (var f in LongDirectory.GetFiles(LongPath.Combine(settingsFolder, "Logs"), "*.xml"))
						{
							files.Add(new Tuple<string, string>(f, "FM/Logs"));
						}
						rc = archive.AddAllEntriesFromDirectory(ss.processingFolder, "PF");
						if (rc != RC.OK) return rc;

						var ini = new IniFile();
						ini.SetBool("General", "Snapshot", true);
						ini.SetString("General", "ProcessingFolder", ss.processingFolder.ToString());
						ini.SetInt("General", "DocsQueued", docsQueued);
						ini.SetInt("General", "JobProcessed", jobProcessed);
						ini.SetInt("General", "JobFailed", jobFailed);
						foreach (var rule in rules)
						{
							var status = rule.SaveWorkingStatus();
							// The section name is the rule id as eight hex digits, e.g. id 255
							// gives "Rule_000000FF"; SetSnapshot reads the same name.
							status.Save(ini, $"Rule_{rule.Id:X8}");
						}
						// Encoded as UTF-16; SetSnapshot decodes it with ToUnicodeString.
						rc = archive.AddEntryFromByteArray("Snapshot.ini", ini.ToString(true).ToUtf16ByteArray());
						if (rc != RC.OK) return rc;

						rc = archive.AddEntriesFromList(files, out string errorFilepath);

						if (rc == RC.OK) log.Ok("Snapshot was successfully created: \"" + filepath + "\"");
						else if (errorFilepath.IsNullOrEmpty()) log.Error("Snapshot creating failed: \"" + rc.GetDescription() + "\"");
						else log.Error("Snapshot creating failed: \"" + errorFilepath + "\"");

						return rc;
					}
				}
			}
			catch
			{
				rc = RC.Fs_IOError;
			}
			return rc;
		}

		/// <summary>
		/// Checks the Snapshot marker, restores the counters (missing keys keep their current
		/// values), replaces the rule and settings files, refills the processing folder, reloads
		/// settings and then applies each rule's saved status. The rule files must be on disk
		/// before ReloadSettings, and statuses come after it because reloading replaces the Rule
		/// objects. The processing folder path is read from the snapshot, not from the current
		/// settings.
		/// </summary>
		public RC SetSnapshot(string filepath)
		{
			log.Warning("Try set snaphot");

			if (!filepath.FileExists()) return RC.InvalidParameter;

			RC rc = RC.UnknownError;

			try
			{
				using (var fileStream = new FileStream(filepath, FileMode.Open))
				{
					using (var archive = new ZipArchive(fileStream, ZipArchiveMode.Read))
					{
						rc = archive.ExtractEntryToByteArray("Snapshot.ini", out var snapshotIniData);
						if (rc != RC.OK) return rc;

						var ini = IniFile.FromString(snapshotIniData.ToUnicodeString());
						if (ini == null || !ini.GetBool("General", "Snapshot")) return RC.InvalidParameter;

						var processingFolder = ini.GetString("General", "ProcessingFolder");
						if (!processingFolder.CreateFolder_Logged(log)) return RC.InvalidParameter;

						docsQueued = ini.GetInt("General", "DocsQueued", docsQueued);
						jobProcessed = ini.GetInt("General", "JobProcessed", jobProcessed);
						jobFailed = ini.GetInt("General", "JobFailed", jobFailed);

						if (!FSExtensions.DeleteFiles(settingsFolder, "*.rule")
								|| !FSExtensions.DeleteFiles(settingsFolder, "*.settings"))
						{
							return RC.Fs_IOError;
						}

						// Entry names lose their three-character prefix, e.g. "FM/R(1).rule"
						// becomes "R(1).rule". XML logs are not restored, and IsContainedSubPath
						// keeps every extracted path inside the target folder.
						rc = archive.ExtractEntriesToFolder(settingsFolder, (ZipArchiveEntry e, out string outSubFolder) =>
						{
							outSubFolder = e.FullName.Substring(3);
							return e.FullName.StartsWith("FM") && !LongPath.GetExtension(e.FullName).Equals(".xml", StringComparison.OrdinalIgnoreCase) && IsContainedSubPath(outSubFolder);
						});
						if (rc != RC.OK) return rc;

						// The current processing files are removed before the snapshot's files are
						// written, so none of them mix with the restored ones.
						if (!processingFolder.EmptyFolder_Logged(true, log))
							return RC.Fs_IOError;

						rc = archive.ExtractEntriesToFolder(processingFolder, (ZipArchiveEntry e, out string outSubFolder) =>
						{
							outSubFolder = e.FullName.Substring(3);
							return e.FullName.StartsWith("PF") && IsContainedSubPath(outSubFolder);
						});
						if (rc != RC.OK) return rc;

						ReloadSettings();
						foreach (var rule in rules)
						{
							var status = new RuleWorkingStatus();
							status.Load(ini, $"Rule_{rule.Id:X8}");
							rule.RestoreWorkingStatus(status);
						}

						rc = RC.OK;
					}
				}
			}
			catch (FileNotFoundException)
			{
				rc = RC.Fs_File_NotFound;
			}
			catch
			{
				rc = RC.Fs_IOError;
			}
			return rc;
		}

		/// <summary>
		/// except must not be null, since its Id is read. Its own id is excluded, so keeping a
		/// rule's current name passes.
		/// </summary>
		public bool IsRuleNameUnique(string name, Rule except) => rules.Find((r)=>(r.Id != except.Id) && r.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) == null;

		/// <summary>
		/// Rejects empty paths and drive roots (GetDirectoryName of "C:\" is null) and relative
		/// paths. It also rejects exact, case-insensitive matches of the 64-bit Program Files,
		/// temp, Windows, System and Program Files folders. An existing folder must be writable. A
		/// missing folder is created only when tryCreate is set, and is otherwise reported as
		/// Valid.
		/// </summary>
		public static FolderValidation IsFolderValid(string folder, bool tryCreate)
		{
			if (folder.IsNullOrEmpty()
				|| LongPath.GetDirectoryName(folder.AppendTrailingSlash()).IsNullOrEmpty())
			{
				return FolderValidation.Invalid;
			}

			if (NativeMethods.PathIsRelativeW(folder))
			{
				return FolderValidation.PathIsRelative;
			}
			if (Environment.ExpandEnvironmentVariables("%ProgramW6432%").Equals(folder, StringComparison.OrdinalIgnoreCase))
			{
				return FolderValidation.Invalid;
			}
			if (LongPath.GetTempPath().Equals(folder, StringComparison.OrdinalIgnoreCase))
			{
				return FolderValidation.Invalid;
			}

			foreach (Environment.SpecialFolder sf in new Environment.SpecialFolder[3] {
				Environment.SpecialFolder.Windows,
				Environment.SpecialFolder.System,
				Environment.SpecialFolder.ProgramFiles
			})
			{
				if (Environment.GetFolderPath(sf).Equals(folder, StringComparison.OrdinalIgnoreCase))
				{
					return FolderValidation.Invalid;
				}
			}

			bool exists = folder.FolderExists();
			if (exists)
			{
				if (!folder.IsFolderWritable())
				{
					return FolderValidation.WriteDisabled;
				}
			}
			else if (tryCreate && !folder.CreateFolder())
			{
				return FolderValidation.CanNotCreate;
			}
			return FolderValidation.Valid;
		}

		/// <summary>
		/// Rules whose source is not a folder pass at once. The duplicate check runs only when the
		/// rule being checked is active. It compares against the other active folder rules after
		/// NormalizePath and sets conflictRule to the first match. The general folder checks run
		/// afterwards.
		/// </summary>
		public FolderValidation IsHotFolderValid(string hotFolder, Rule except, ref Rule conflictRule, bool tryCreate)
		{
			if (except.Source != Rule.RuleSource.Folder)
			{
				return FolderValidation.Valid;
			}

			// duplicate check
			if (!rules.IsNullOrEmpty() && except.Active)
			{
				hotFolder = hotFolder.NormalizePath();
				foreach (var r in rules)
				{
					if ((r.Id != except.Id) && (r.Source == Rule.RuleSource.Folder) &&
						r.Active && hotFolder.Equals(r.HotFolder.NormalizePath()))
					{
						conflictRule = r;
						return FolderValidation.HotFolderDuplicate;
					}
				}
			}
			return IsFolderValid(hotFolder, tryCreate);
		}

		/// <summary>
		/// The inside-hot-folder test runs before the general checks, so its result takes
		/// precedence over theirs.
		/// </summary>
		public static FolderValidation IsOutputFolderValid(string outputFolderpath, string hotFolderpath, bool create)
		{
			if (outputFolderpath.IsSubfolderOf(hotFolderpath))
			{
				return FolderValidation.OutputFolderCanNotBeInsideHotFolder;
			}
			return IsFolderValid(outputFolderpath, create);
		}

		/// <summary>
		/// Values without a case return "?", and Valid returns an empty string.
		/// </summary>
		public static string GetInvalidFolderMessage(string folderDisplayName, string folderPath, FolderValidation rc)
		{
			string msg = "?";
			switch (rc)
			{
			case Core.FolderValidation.Valid:
				return "";
			case Core.FolderValidation.Invalid:
				msg = string.Format(T._("{0} \"{1}\" cannot be located on drive root or system folder.", "Context: Folder cannot be located here"), (object)folderDisplayName, (object)folderPath);
				break;
			case Core.FolderValidation.PathIsRelative:
				msg = string.Format(T._("{0} \"{1}\" cannot be relative. Enter absolute path for {0}.", "Context: Folder cannot be located here"), (object)folderDisplayName, (object)folderPath);
				break;
			case Core.FolderValidation.CanNotCreate:
				msg = string.Format(T._("Unable to create {0} \"{1}\"!\nYou might not have sufficient permissions to create folder or entered wrong folder name.", ""), (object)folderDisplayName, (object)folderPath);
				break;
			case Core.FolderValidation.WriteDisabled:
				msg = string.Format(T._("You have no ability to copy files to {0}\n\"{1}\"\nor to remove files from it.\nPlease select another folder or change user access rights in folder properties.", ""), (object)folderDisplayName, (object)folderPath);
				break;
			case Core.FolderValidation.HotFolderDuplicate:
				msg = T._("Incoming Folder is duplicate!", "Means: Incoming folder is duplicate!");
				break;
			case Core.FolderValidation.OutputFolderCanNotBeInsideHotFolder:
				msg = string.Format(T._("{0} \"{1}\" can not be inside Hot Folder.", "Context: Folder cannot be located here"), (object)folderDisplayName, (object)folderPath);
				break;
			}
			return msg;
		}

		/// <summary>
		/// Values without a case, such as HotFolderDuplicate, give an empty message.
		/// </summary>
		public static string GetInvalidOutputFolderMessage(string outputFolder, FolderValidation rc)
		{
			string msg = "";
			switch (rc)
			{
			case Core.FolderValidation.Invalid:
				msg = T._("\"Output\" folder cannot be located on drive root or system folder.", "");
				break;
			case Core.FolderValidation.PathIsRelative:
				msg = T._("Path can not be relative. Enter absolute path for Output folder.", "");
				break;
			case Core.FolderValidation.CanNotCreate:
				msg = T._("Unable to create specified folder!\nYou might not have sufficient permissions to create folder or entered wrong folder name.", "");
				break;
			case Core.FolderValidation.WriteDisabled:
				msg = string.Format(T._("You have no ability to copy files to folder\n\"{0}\"\nor to remove files from it.\nPlease select another folder or change user access rights in folder properties.", ""), (object)outputFolder);
				break;
			case Core.FolderValidation.OutputFolderCanNotBeInsideHotFolder:
				msg = T._("Output folder can not be inside Hot Folder.", "");
				break;
			}
			return msg;
		}

		public static void ShowInvalidOutputFolderMessage(string outputFolder, FolderValidation rc)
		{
			if (rc != Core.FolderValidation.Valid)
			{
				RichMsgBox.Show(GetInvalidOutputFolderMessage(outputFolder, rc), T._("Invalid output folder", ""));
			}
		}

		/// <summary>
		/// HotFolderDuplicate reads conflictRule.Name, so conflictRule must be set for that code,
		/// as IsHotFolderValid does. Values without a case keep the generic text.
		/// </summary>
		public string GetInvalidHotFolderMessage(string ruleName, string hotFolder, Rule conflictRule, FolderValidation rc)
		{
			string msg = T._("Invalid Hot Folder path.", "");
			switch (rc)
			{
			case Core.FolderValidation.Valid:
				msg = "";
				break;
			case Core.FolderValidation.Invalid:
				msg = T._("Hot Folder cannot be located on drive root or system folder.", "");
				break;
			case Core.FolderValidation.HotFolderDuplicate:
				msg = string.Format(T._("Attention!\nRule \"{0}\"\nand rule \"{1}\"\nhave the same Hot Folder\n\"{2}\".\nPlease choose unique Hot Folder for each rule.", ""), (object)ruleName, (object)conflictRule.Name, (object)hotFolder);
				break;
			case Core.FolderValidation.PathIsRelative:
				msg = T._("Path can not be relative. Enter absolute path for Hot Folder.", "");
				break;
			case Core.FolderValidation.CanNotCreate:
				msg = "\"" + hotFolder + "\"\n";
				msg += T._("Unable to create specified folder!\nYou might not have sufficient permissions to create folder or entered wrong folder name.", "");
				break;
			case Core.FolderValidation.WriteDisabled:
				msg = string.Format(T._("You have no ability to copy files to folder\n\"{0}\"\nor to remove files from it.\nPlease select another folder or change user access rights in folder properties.", ""), (object)hotFolder);
				break;
			}
			return msg;
		}

		public void ShowInvalidHotFolderMessage(string ruleName, string hotFolder, Rule conflictRule, FolderValidation rc)
		{
			if (rc != Core.FolderValidation.Valid)
			{
				RichMsgBox.Show(GetInvalidHotFolderMessage(ruleName, hotFolder, conflictRule, rc), T._("Information", ""));
			}
		}

		/// <summary>
		/// Valid returns an empty string, and every other value is prefixed with the rule name and
		/// the folder path.
		/// </summary>
		public static string GetInvalidProcessedFolderMessage(string ruleName, string processedFolder, FolderValidation rc)
		{
			string msg = T._("Invalid Processed Folder path.", "");
			switch (rc)
			{
			case Core.FolderValidation.Valid:
				return "";
			case Core.FolderValidation.Invalid:
				msg = T._("\"Processed\" folder cannot be located on drive root or system folder.", "");
				break;
			case Core.FolderValidation.PathIsRelative:
				msg = T._("Path can not be relative. Enter absolute path for Processed Folder.", "");
				break;
			case Core.FolderValidation.CanNotCreate:
				msg = T._("Unable to create Processed folder!\nYou might not have sufficient permissions to create folder or entered wrong folder name.", "");
				break;
			case Core.FolderValidation.WriteDisabled:
				msg = string.Format(T._("You have no ability to copy files to folder\n\"{0}\"\nor to remove files from it.\nPlease select another folder or change user access rights in folder properties.", ""), (object)processedFolder);
				break;
			case Core.FolderValidation.OutputFolderCanNotBeInsideHotFolder:
				msg = T._("Processed Folder can not be inside Hot Folder.", "");
				break;
			}
			return "Rule \"" + ruleName + "\":\n\"" + processedFolder + "\"\n\n" + msg;
		}

		public static void ShowInvalidProcessedFolderMessage(string ruleName, string processedFolder, FolderValidation rc)
		{
			if (rc != Core.FolderValidation.Valid)
			{
				RichMsgBox.Show(GetInvalidProcessedFolderMessage(ruleName, processedFolder, rc), T._("Information", ""));
			}
		}

		/// <summary>
		/// Validates the folders of each rule selected by CheckRule, or of all rules when CheckRule
		/// is null, and creates missing folders as a side effect. Failures are logged, shown when
		/// showMsgBox is set, and passed with their combined text to OnInvalidRule. The caller
		/// learns of failures through these channels, not through the return value.
		/// </summary>
		public bool ValidateAllRulesFolder(bool showMsgBox, Func<Rule, bool> CheckRule, Action<Rule, object> OnInvalidRule)
		{
			var unableToProcesFolders = new HashSet<string>();
			foreach (var r in rules)
			{
				if (CheckRule?.Invoke(r) ?? true)
				{
					var ruleValidationFail = false;
					var errorMessages = "";

					if (r.Source == Rule.RuleSource.Folder)
					{
						Rule conflictRule = null;
						var rc = IsHotFolderValid(r.HotFolder, r, ref conflictRule, true);
						if (rc != FolderValidation.Valid)
						{
							ruleValidationFail = true;
							var msg = GetInvalidHotFolderMessage(r.Name, r.HotFolder, conflictRule, rc);
							log.Error(msg);
							errorMessages += msg;
							if (showMsgBox)
							{
								ShowInvalidHotFolderMessage(r.Name, r.HotFolder, conflictRule, rc);
							}
						}
					}

					if (r.MoveInputFilesToProcessedFolder)
					{
						var rc = IsOutputFolderValid(r.ProcessedFolder, r.HotFolder, true);
						if (rc != FolderValidation.Valid)
						{
							ruleValidationFail = true;
							var msg = GetInvalidProcessedFolderMessage(r.Name, r.ProcessedFolder, rc);
							log.Error(msg);
							errorMessages += msg;
							if (showMsgBox)
							{
								ShowInvalidProcessedFolderMessage(r.Name, r.ProcessedFolder, rc);
							}
						}
					}

					// Unable-to-process folders are deduplicated after macro expansion. A folder
					// shared by several rules is therefore checked and reported once, against the
					// hot folder of the first such rule.
					var ruleUnableToProcessFolderExpanded = ExpandPathMacros(r.UnableToProcessFolder);
					if (!unableToProcesFolders.Contains(ruleUnableToProcessFolderExpanded))
					{
						unableToProcesFolders.Add(ruleUnableToProcessFolderExpanded);
						var rc = IsOutputFolderValid(ruleUnableToProcessFolderExpanded, r.HotFolder, true);
						if (rc != FolderValidation.Valid)
						{
							ruleValidationFail = true;
							var msg = "Rule \"" + r.Name + "\":\n" + GetInvalidFolderMessage(T._("\"Unable to process\" folder", "Means: \"Unable to process\" folder"), ruleUnableToProcessFolderExpanded, rc);
							log.Error(msg);
							errorMessages += msg;
							if (showMsgBox)
							{
								RichMsgBox.Show(msg, T._("Invalid \"Unable to process\" folder", ""));
							}
						}
					}

					if (ruleValidationFail)
					{
						OnInvalidRule?.Invoke(r, errorMessages);
					}
				}
			}
			return true;
		}

		#region private methods

		/// <summary>
		/// In custom settings view mode, no folder is checked or created. Otherwise a missing
		/// folder is created; if that fails, errorDetails is filled and Fs_Folder_CannotCreate is
		/// returned.
		/// </summary>
		private RC CheckFolderAvailable(string folderPath, string folderDescr, ref string errorDetails)
		{
			if (customSettingsViewMode) return RC.OK;
			if (!folderPath.FolderExists() && !folderPath.CreateFolder())
			{
				errorDetails = $"Unable to create \"{folderDescr}\": \"{folderPath}\"";
				log.Error(errorDetails);
				return RC.Fs_Folder_CannotCreate;
			}
			return RC.OK;
		}

		/// <summary>
		/// Kills child processes of this process whose executable is in the fixed name list, and
		/// returns the count that KillAllSubprocessesByPid reports.
		/// </summary>
		internal static int KillAllSubprocesses() => Process.GetCurrentProcess().KillAllSubprocessesByPid("tasklauncher.exe", "eowp.exe", "ExtraFeature.exe", "NorraLix.exe", "NorraLix32.exe", "TaskGardener.exe");

		/// <summary>
		/// Accepts an archive-relative path only if it is not rooted (no leading slash or
		/// backslash, no colon) and no segment longer than one character consists solely of dots
		/// and spaces. For example, "a/b.txt" passes, while "../x", "a/.../b" and "C:x" fail. A
		/// single "." segment is allowed, and an empty path passes.
		/// </summary>
		private static bool IsContainedSubPath(string subPath)
		{
			if (subPath.IsNullOrEmpty()) return true;
			if (subPath.StartsWith("/") || subPath.StartsWith("\\") || subPath.Contains(":")) return false;
			return !subPath.Split('/', '\\').Any(s => s.Length > 1 && s.TrimEnd('.', ' ').Length == 0);
		}

		#endregion //private methods
	}
}

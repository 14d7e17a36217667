using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Utils;

namespace TaskProcessor.Communicator
{
	/// <summary>
	/// Client of TaskLauncher.exe. Each job is a request INI ([Query] Verb=… plus the communicator settings)
	/// written into the temp folder given to Setup; TaskLauncher.exe (beside the calling program's exe) is
	/// started with that file's path and writes [Result] (Retcode, F_n, ErrorDetails…) back into the same file.
	/// </summary>
	public partial class TaskInvoker : Communicator
	{
		/// <summary> CAD drawings: what is printed/converted (engine key CAD.PrintModelView). </summary>
		public enum CadPrintModelView
		{
			kLayout = 0,
			kModel = 1,
			FitPage = 2,
		}

		public bool useABC;
		public bool useOCR;
		/// <summary> Shown in TaskLauncher's window title ("ownerId:FM-…"). </summary>
		public string ownerId = "";
		public decimal Def_ResponseTimeout_minutes = 5;
		public decimal Def_TaskProcessingTimeout_minutes = 10;
		public bool Def_UseInternalEnginesWheneverPossible;
		/// <summary> Time TaskLauncher gets to start and answer, on top of taskProcessingTimeout. </summary>
		public TimeSpan responseTimeout = TimeSpan.FromMinutes(5);
		/// <summary> Time the job itself may take. </summary>
		public TimeSpan taskProcessingTimeout = TimeSpan.FromMinutes(10);
		public bool enableCallback = true;
		/// <summary> Passwords tried on protected source files. </summary>
		public List<string> srcPwd;
		/// <summary> TaskLauncher rereads its settings for the next job. </summary>
		public bool refreshExecutorSettings;
		public XmlLogger log;

		/// <summary> Folder of this client's requests, made by Setup inside the caller's temp folder. </summary>
		public string TempFolderPath { get; protected set; }

		internal string TaskLauncherPath = LongPath.Combine(AppDomain.CurrentDomain.BaseDirectory, "TaskLauncher.exe");

		bool dumpScript;
		int requestNo;

		#region setup
		/// <summary>
		/// Makes the request folder (prefix + unique id) inside tempFolder. With checkTaskLauncher, fails when
		/// TaskLauncher.exe is not beside the program.
		/// </summary>
		public bool Setup(string tempFolder, string prefix, XmlLogger log, out string message, bool checkTaskLauncher = true)
		{
			message = null;
			this.log = log;
			try
			{
				if (checkTaskLauncher && !this.TaskLauncherPath.FileExists())
				{
					message = $"TaskLauncher not found: \"{this.TaskLauncherPath}\"";
					return false;
				}
				this.TempFolderPath = FSExtensions.GetUniqueFolder(tempFolder, prefix ?? "", true);
				if (this.TempFolderPath.IsNullOrEmpty() || !this.TempFolderPath.FolderExists())
				{
					message = $"Cannot create a folder in \"{tempFolder}\"";
					return false;
				}
				return true;
			}
			catch (Exception ex)
			{
				message = ex.Message;
				return false;
			}
		}

		public void SetTimeout(TimeSpan responseTimeout, TimeSpan taskProcessingTimeout)
		{
			this.responseTimeout = responseTimeout;
			this.taskProcessingTimeout = taskProcessingTimeout;
		}

		/// <summary> Keeps the request files (they are the job "scripts") in the temp folder for debugging. </summary>
		public void DbgDumpScript(bool enable = true) => this.dumpScript = enable;

		/// <summary> Deletes the request folder (kept when DbgDumpScript is on). </summary>
		public virtual void Cleanup()
		{
			if (!this.dumpScript && !this.TempFolderPath.IsNullOrEmpty())
				this.TempFolderPath.DeleteFolder();
		}

		/// <summary> Asks TaskLauncher to close the applications the job opened, once it is done. </summary>
		public void CloseAfterJob(IniFile ini) => ini.SetBool(Tags.Ini.Query, "CloseAfterJob", true);
		#endregion

		#region overridables
		/// <summary> True stops the wait and TaskLauncher. </summary>
		protected virtual bool IsCancelling() => false;

		/// <summary> Called about every 100 ms while TaskLauncher runs, on the calling thread. </summary>
		protected virtual void OnWaitForTL() { }

		/// <summary> TaskLauncher could not run the job or ended without an answer. </summary>
		protected virtual void OnAbnormalExit(RC rc, string reason) => this.log?.Error(reason);

		/// <summary> Called with each [Callback] value of the answer when enableCallback is on. </summary>
		protected virtual void OnCallback(string clbData) { }
		#endregion

		#region settings
		/// <summary> Reads [General] keys: page range, passwords, timeouts, engine flags. readenOk false: defaults. </summary>
		public void LoadCommunicatorSetting(IniFile ini, string section, bool readenOk)
		{
			this.settings.RemoveSection(IniSection_General);
			if (!readenOk || ini == null)
			{
				this.responseTimeout = TimeSpan.FromMinutes((double)this.Def_ResponseTimeout_minutes);
				this.taskProcessingTimeout = TimeSpan.FromMinutes((double)this.Def_TaskProcessingTimeout_minutes);
				return;
			}
			CopySection(ini, section, this.settings, IniSection_General);
			if (ini.EntryExists(section, "Timeout"))
			{
				this.responseTimeout = TimeSpan.FromMinutes((double)ini.GetFloat(section, "Timeout", this.Def_ResponseTimeout_minutes, 0));
				this.taskProcessingTimeout = TimeSpan.FromMinutes((double)ini.GetFloat(section, "Timeout", this.Def_TaskProcessingTimeout_minutes, 1));
			}
			var pwd = ini.GetEncryptedStringList(section, "SrcPwd");
			if (!pwd.IsNullOrEmpty())
				this.srcPwd = pwd;
			this.ReadGeneral(ini, section);
		}

		/// <summary> [General] keys of the derived clients. </summary>
		protected virtual void ReadGeneral(IniFile ini, string section) { }
		protected virtual void WriteGeneral(IniFile ini, string section) { }

		public void SaveCommunicatorSetting(IniFile ini, string section)
		{
			CopySection(this.settings, IniSection_General, ini, section);
			ini.SetFloats(section, "Timeout", (decimal)this.responseTimeout.TotalMinutes, (decimal)this.taskProcessingTimeout.TotalMinutes);
			if (!this.srcPwd.IsNullOrEmpty())
				ini.SetEncryptedStringList(section, "SrcPwd", this.srcPwd);
			this.WriteGeneral(ini, section);
		}

		public const string IniSection_General = "General";
		public const string IniSection_Query = "Query";

		public override void SaveSettings(IniFile ini) => SaveCommunicatorSetting(ini, IniSection_General);
		#endregion

		#region transport
		/// <summary>
		/// A request of the given verb with the communicator settings.
		/// </summary>
		protected virtual IniFile NewRequest(string verb)
		{
			var ini = new IniFile();
			ini.Add(this.settings, true);
			ini.SetString(Tags.Ini.Query, Tags.Ini.Verb, verb);
			this.AddCommonSettings(ini);
			return ini;
		}

		void AddCommonSettings(IniFile ini)
		{
			if (!this.ownerId.IsNullOrEmpty())
				ini.SetString(Tags.Ini.Query, Tags.Ini.OwnerId, this.ownerId);
			ini.SetBool(IniSection_General, "UseABC", this.useABC);
			ini.SetBool(IniSection_General, "UseOCR", this.useOCR);
			ini.SetBool(IniSection_General, "EnableCallback", this.enableCallback);
			if (!ini.EntryExists(IniSection_General, "UseInternalEnginesWheneverPossible"))
				ini.SetBool(IniSection_General, "UseInternalEnginesWheneverPossible", this.Def_UseInternalEnginesWheneverPossible);
			ini.SetFloats(IniSection_General, "Timeout", (decimal)this.responseTimeout.TotalMinutes, (decimal)this.taskProcessingTimeout.TotalMinutes);
			if (!this.srcPwd.IsNullOrEmpty())
				ini.SetEncryptedStringList(IniSection_General, "SrcPwd", this.srcPwd.Distinct().ToList());
			if (this.refreshExecutorSettings)
				ini.SetBool(Tags.Ini.Query, "RefreshExecutorSettings", true);
		}

		/// <summary>
		/// Sends a request the caller built ([Query] Verb=… and its keys); the answer replaces the content of
		/// the same IniFile object.
		/// </summary>
		public RC SendCommand(IniFile query)
		{
			this.AddCommonSettings(query);
			return this.Execute(query);
		}

		/// <summary>
		/// Writes the request, runs TaskLauncher on it and loads its answer back into request.
		/// [Result] Retcode gives the RC; on failure [Result] ErrorDetails is logged.
		/// </summary>
		protected RC Execute(IniFile request)
		{
			RC rc;
			string details = null;
			bool abnormal = false;
			if (this.TempFolderPath.IsNullOrEmpty())
			{
				rc = RC.TPP_CreationFailed;
				details = "TaskLauncher client is not set up";
				SetResult(request, rc, details);
				this.log?.Error(details);
				return rc;
			}

			string filepath = LongPath.Combine(this.TempFolderPath, $"tl_{System.Threading.Interlocked.Increment(ref this.requestNo)}.ini");
			Process process = null;
			try
			{
				if (!request.SaveToFile(filepath))
				{
					rc = RC.TPERR_LOCAL;
					details = $"Cannot write the request \"{filepath}\"";
				}
				else if (!this.TaskLauncherPath.FileExists())
				{
					rc = RC.TPERR_FATAL;
					details = $"TaskLauncher not found: \"{this.TaskLauncherPath}\"";
					abnormal = true;
				}
				else
				{
					this.log?.Debug($"TaskLauncher: {request.GetString(Tags.Ini.Query, Tags.Ini.Verb)} \"{filepath}\"");
					process = Process.Start(new ProcessStartInfo(this.TaskLauncherPath, $"\"{filepath}\"")
					{
						UseShellExecute = false,
						CreateNoWindow = true,
						WorkingDirectory = LongPath.GetDirectoryName(this.TaskLauncherPath),
					});
					rc = this.WaitForTL(process, ref details, ref abnormal);
					if (rc == RC.Success)
					{
						// The answer is the same file with [Result] added by TaskLauncher.
						var reply = new IniFile();
						if (!reply.LoadFromFile(filepath) || !reply.EntryExists(Tags.Ini.Result, Tags.Ini.Retcode))
						{
							rc = process.ExitCode != 0 ? (RC)process.ExitCode : RC.TPERR_FATAL;
							details = $"TaskLauncher ended (exit code {process.ExitCode}) without a result";
							abnormal = true;
						}
						else
						{
							request.Clear();
							request.Add(reply, true);
							rc = (RC)request.GetInt(Tags.Ini.Result, Tags.Ini.Retcode, (int)RC.TPERR_FATAL);
							details = request.GetString(Tags.Ini.Result, Tags.Ini.ErrorDetails);
							var warning = request.GetString(Tags.Ini.Result, Tags.Ini.Warning);
							if (!warning.IsNullOrEmpty())
								this.log?.Warning(warning);
							if (this.enableCallback && request.SectionExists("Callback"))
								foreach (var key in request.EnumNames("Callback"))
									this.OnCallback(request.GetString("Callback", key));
						}
					}
				}
			}
			catch (Exception ex)
			{
				rc = RC.TPERR_FATAL;
				details = $"TaskLauncher \"{this.TaskLauncherPath}\" failed: {ex.Message}";
				abnormal = true;
			}
			finally
			{
				process?.Dispose();
				if (!this.dumpScript)
					filepath.DeleteFile();
			}

			if (rc != RC.Success)
			{
				SetResult(request, rc, details);
				if (abnormal)
					this.OnAbnormalExit(rc, details);
				else if (!details.IsNullOrEmpty())
					this.log?.Error(details);
			}
			this.ErrorDetails = details;
			return rc;
		}

		RC WaitForTL(Process process, ref string details, ref bool abnormal)
		{
			var limit = TimeSpan.Zero;
			if (this.responseTimeout > TimeSpan.Zero)
				limit += this.responseTimeout;
			if (this.taskProcessingTimeout > TimeSpan.Zero)
				limit += this.taskProcessingTimeout;
			var sw = Stopwatch.StartNew();
			while (!process.WaitForExit(100))
			{
				this.OnWaitForTL();
				RC rc = RC.Success;
				if (this.IsCancelling())
				{
					rc = RC.Cancelled;
					details = "The job was cancelled";
				}
				else if (limit > TimeSpan.Zero && sw.Elapsed > limit)
				{
					rc = RC.ActionTimeout;
					details = $"TaskLauncher did not finish within {limit.TotalMinutes:0.##} minute(s)";
				}
				if (rc != RC.Success)
				{
					try { process.Kill(); process.WaitForExit(5000); } catch { }
					return rc;
				}
			}
			process.WaitForExit();
			return RC.Success;
		}

		static void SetResult(IniFile ini, RC rc, string details)
		{
			ini.SetInt(Tags.Ini.Result, Tags.Ini.Retcode, (int)rc);
			if (!details.IsNullOrEmpty())
				ini.SetString(Tags.Ini.Result, Tags.Ini.ErrorDetails, details);
		}

		/// <summary> Output files of an answer: [Result] F_0, F_1 … </summary>
		protected static List<string> GetResultFiles(IniFile reply)
		{
			var files = new List<string>();
			for (int i = 0; ; i++)
			{
				var f = reply.GetString(Tags.Ini.Result, $"F_{i}");
				if (f == null)
					break;
				files.Add(f);
			}
			return files;
		}

		protected static void SetFiles(IniFile ini, string section, IEnumerable<string> files)
		{
			int i = 0;
			foreach (var f in files)
				ini.SetString(section, $"F_{i++}", f);
		}
		#endregion

		#region jobs
		/// <summary> Metadata of a file: names of the entries whose values could not be read, and name → value. </summary>
		public RC GetFileMetadata(string filepath, ref List<string> badNames, string kind, ref Dictionary<string, string> metadata)
		{
			var ini = this.NewRequest(Tags.Verb.GetFileMetadata);
			ini.SetString(Tags.Ini.Query, Tags.Ini.Filepath, filepath);
			ini.SetString(Tags.Ini.Query, "MetadataType", kind);
			RC rc = this.Execute(ini);
			if (rc == RC.Success)
				ReadMetadata(ini, out badNames, out metadata);
			return rc;
		}

		/// <summary> The metadata of a GetFileMetadata reply: unreadable names and name → value. </summary>
		protected static void ReadMetadata(IniFile ini, out List<string> badNames, out Dictionary<string, string> metadata)
		{
			badNames = ini.GetStringList(Tags.Ini.Result, "BadNames", new List<string>());
			metadata = new Dictionary<string, string>();
			if (ini.SectionExists("Metadata"))
				foreach (var key in ini.EnumNames("Metadata"))
					metadata[key] = ini.GetString("Metadata", key);
		}

		/// <summary> Sends a mail; attachments may come back changed (renamed/converted by the engine). </summary>
		public RC SendEMail(Tp_SMTPServerSettings mail, ref List<string> attachments)
		{
			var ini = this.NewRequest(Tags.Verb.SendEMail);
			mail.Set(ini, Tags.Ini.MailBox, "");
			if (attachments != null)
				SetFiles(ini, "Attachments", attachments);
			RC rc = this.Execute(ini);
			if (rc == RC.Success && attachments != null)
				attachments = GetResultFiles(ini);
			return rc;
		}

		/// <summary> Uploads the files (filepath + remote subfolder) to the server. </summary>
		public RC UploadFilesToFtp(Tp_FtpSettings ftp, ref List<FtpFileSource> files)
		{
			var ini = this.NewRequest(Tags.Verb.UploadFilesToFtp);
			ftp.Set(ini, "Ftp");
			int i = 0;
			foreach (var f in files)
			{
				ini.SetString($"F_{i}", "Path", f.filepath);
				ini.SetString($"F_{i++}", "Subfolder", f.subfolder ?? "");
			}
			ini.SetInt(Tags.Ini.Query, Tags.Ini.Files, files.Count);
			return this.Execute(ini);
		}

		/// <summary> Posts the files and name/value pairs of the settings to the URL; serverReturn is the response body. </summary>
		public RC UploadFilesToHttp(Tp_UploadToHttpSettings http, out byte[] serverReturn)
		{
			var ini = this.NewRequest(Tags.Verb.UploadFilesToHttp);
			http.Set(ini, "Http");
			RC rc = this.Execute(ini);
			serverReturn = ini.GetBlobRef(Tags.Ini.Result, "ServerReturn") ?? new byte[0];
			return rc;
		}
		#endregion
	}
}

using System;
using System.Text;

using Utils;
using TaskProcessor.Communicator;

namespace BaseExtensionUtility
{
	public partial class Core : Printer
	{
		#region members
		/// <summary> name of this application </summary>
		internal string appName;
		internal SystemConsole con;
		internal LogEx log2;

		internal Options options;
		/// <summary> command line object </summary>
		protected CmdLineWrapper cmdLine;
		/// <summary> stores information about wrongly entered parameters </summary>
		protected StringBuilder cmdLineWarning;

		internal IniFile ini;
		internal string srcFilepath;

		internal string tempFolder;
		internal string demoText;

		/// <summary> hot folder for processes control </summary>
		internal string hotFolder;

		protected volatile bool isTerminating;
		#endregion

		#region constructor
		public Core(Options options)
		{
			con = new SystemConsole();
			this.options = options;

			cmdLineWarning = new StringBuilder();
		}
		#endregion

		#region interface
		public RC Run(string[] args)
		{
			try
			{
				// Every failure, including bad command-line input, ends up as RC.Bad; log2 may
				// still be null if the failure came before the log was opened.
				return Run1(args);
			}
			catch (CmdLineParameterException exc)
			{
				con.Error(string.Format("{0}\n", exc));
				log2?.Error(string.Format("{0}\n", exc));
			}
			catch (Exception exc)
			{
				con.Error(string.Format("{0}\n", exc));
				log2?.Error(string.Format("{0}\n", exc));
			}
			finally
			{
				// Cleanup runs on every exit path, so the log footer is written even after an
				// exception.
				Cleanup();
			}
			return RC.Bad;
		}
		/// <summary>
		/// initializes the AbstractTPP (TaskLauncher related)
		/// </summary>
		public RC InitTPP(string subFolderPrefix)
		{
			// Must be set before Setup so the launcher is created with it.
			useABC = true;

			if (!demoText.IsNullOrEmpty())
			{
				DemoVersionText = demoText;
				DemoVersionText_DefPageRange = "all";
			}

			if (!Setup(tempFolder, subFolderPrefix, log2, out string error,
								false))
			{
				log2.Error2(error.IsNullOrEmpty() ? "TaskProc init failed" : error);
				return RC.TPP_CreationFailed;
			}

			log2.Info2("Task Proc created");

			// Both timeouts read the same "General/Timeout" key with different defaults (5 and 10
			// minutes), so one ini entry sets both.
			double responseTimeoutMin = (double)ini.GetFloat("General", "Timeout", 5, 0);
			double taskProcessingTimeoutMin = (double)ini.GetFloat("General", "Timeout", 10, 1);
			responseTimeout = TimeSpan.FromMinutes(responseTimeoutMin);
			taskProcessingTimeout = TimeSpan.FromMinutes(taskProcessingTimeoutMin);
			// The fields and SetTimeout receive the same spans; keep them in step if either
			// changes.
			SetTimeout(TimeSpan.FromMinutes(responseTimeoutMin), TimeSpan.FromMinutes(taskProcessingTimeoutMin));

			return RC.OK;
		}
		#endregion

		#region internals
		/// <summary>
		/// reports about the unknown unparameterized command-line arguments in the both logger and
		/// the console
		/// </summary>
		protected void DisplayUnknownSwitches()
		{
			// The echo of the full command line prints when there are unknown switches, unknown
			// parameters, or both.
			if (!(cmdLine.Switches.IsNullOrEmpty() && cmdLineWarning.Length == 0))
			{
				con.Warning("In command line:\n");
				foreach (string arg in Environment.GetCommandLineArgs())
				{
					// An empty argument would throw here, because arg[0] is read without a length
					// check.
					con.Warning(arg[0] == '-' || arg[0] == '/' ?
															arg + " " :
															"\"" + arg + "\" ");
				}
				con.Print("\n\n");
			}

			if (!cmdLine.Switches.IsNullOrEmpty())
			{
				con.Warning("Found unknown switch(es):\n");
				foreach (var opt in cmdLine.Switches)
				{
					con.Warning("\t-" + opt.name + "\n");
				}
				con.Print("\n");
			}

			if (cmdLineWarning.Length != 0)
			{
				con.Warning("Found unknown parameter(s):\n" + cmdLineWarning.ToString() + "\n\n");
			}
		}
		#endregion

		#region private methods
		[System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
		[System.Security.SecurityCritical]
		private void UnhandledException_Handler(object sender, UnhandledExceptionEventArgs args)
		{
			try
			{
				// This runs on a crashing thread, so every step is guarded and failures are
				// swallowed, letting Cleanup still run.
				if (log != null)
				{
					log.RestoreOutput();
					// Output is sent into a single warning record and then restored to its prior
					// target.
					var backup = log.RedirectOutputTo(log.NewRec_Warning("An unhandled exception occurred"));

					Exception ex = (Exception)args.ExceptionObject;
					log.Error(ex + "\n");

					log.RestoreOutput(backup);
				}
			}
			catch { }
			finally { Cleanup(); }
		}

		private void CurrentDomain_ProcessExit(object sender, EventArgs e)
		{
			// Only sets a flag; the wait loop sees it through IsCancelling, so no blocking work
			// runs at process exit.
			isTerminating = true;
		}
		#endregion

		#region overrides
		public override void Cleanup()
		{
			base.Cleanup();
			log?.Close();
		}
		#endregion

		#region Printer overrides
		/// <summary>
		/// indicates whether data processing should be continued
		/// NOTE the class is conceived to be stateless thus allows only passive termination, i.e. that
		/// initiated by the task lauchner. Whenener true is returned the background thread tasked
		/// with waiting for TL's response is expected to quit at earliest convenience, with no blocking
		/// calls at exit
		/// </summary>
		protected override bool IsCancelling()
		{
			return isTerminating;
		}

		protected override void OnWaitForTL()
		{
			// Pumps window messages while waiting so the thread stays responsive.
			Win32.AppProcessMessages();
		}

		protected override void OnAbnormalExit(RC rc, string reason)
		{
			Console.WriteLine("Severe error in TaskLauncher. " + reason);
			log.Error("Severe error in TaskLauncher. " + reason);
		}

		protected override void OnCallback(string clbData)
		{
			return;
		}
		#endregion

		#region virtual
		public virtual void WriteUsage() { }
		public virtual RC MainLogic()
		{
			return RC.OK;
		}
		#endregion
	}
}

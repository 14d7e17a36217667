/*
 * An action plugin that handles one document per Run, either by starting an external program with
 * macro-expanded arguments or by sending a C# script to a task-launcher process, then writing the
 * outcome back into RunData (replacement file path, break chain, cancel document, pause rule).
 * Settings round-trip through the nested Data class, which reads and writes an INI string in
 * ActionSettings.settings and keeps the script as the embedded file "Script.cs". GetSettings and
 * EditSettings build a Data from stored settings and write it back, while Run builds a fresh Data
 * from the job settings and branches on runCsScript. For the "extrafeature" command, a param.ini
 * is written beside the document before launch and read back after exit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Utils;
using Utils.Localization;
using TaskProcessor;
using TaskProcessor.Communicator;
using System.Windows;
using System.Diagnostics;

namespace HotFolders.Action
{
	public class RunCustomApplication_Action : PluginAction_Base
	{
		/// <summary>
		/// Holds the merged XAML resources loaded in the constructor; Image looks up "Image_img"
		/// here and yields null when the key is absent.
		/// </summary>
		ResourceDictionary resources = new ResourceDictionary();

		public RunCustomApplication_Action()
		{
			resources.MergedDictionaries.Add(new ResourceDictionary()
			{
				Source = new Uri("pack://application:,,,/RunCustomApplication;component/res/resourcedictionary.xaml", UriKind.Absolute)
			});
		}

		#region implementation of IInternalAction

		public override string Name
		{
			get { return "runCustomApplication"; }
		}

		public override string Description
		{
			get { return T._("Run custom application"); }
		}

		public override string MenuGroup
		{
			get { return "MG_7"; }
		}

		public override object Image
		{
			get { return resources.Contains("Image_img") ? resources["Image_img"] : null; }
		}

		/// <summary>Don't throw exception</summary>
		public override void GetSettings(ActionSettings settings, out List<string> descriptions)
		{
			var d = new Data(settings);
			// The three descriptions are produced in the order full, short, medium.
			descriptions = new List<string>() { d.FullDescription(), d.Description(), d.MediumDescription() };

			settings.canBeLastActionInChain = d.CanBeLastActionInChain();

			// Writing back normalizes the stored settings: keys missing from the INI return with
			// the defaults applied by FromIni, the dialog size is rewritten, and embeddedFiles is
			// reduced to the single "Script.cs" entry.
			d.ToActionSettings(settings); // to update values
		}

		/// <summary>Don't throw exception ! Allow "cancel"</summary>
		public override bool EditSettings(EditSettingsData esdata)
		{
			var d = new Data(esdata.settings);

			var dlgWindow = new EditSettingsDialog(this, d, esdata)
			{
				Owner = esdata.windowOwner as Window
			};

			// In debug mode the dialog is handed back unshown and true is returned without
			// touching the settings.
			if(esdata.getDialogWindowForDebug)
			{
				esdata.dlgWindow = dlgWindow;
				return true;
			}

			// ShowDialog returns a nullable bool, so a null result is treated like Cancel and the
			// method returns false.
			if(dlgWindow.ShowDialog().GetValueOrDefault())
			{
				// The description and variant are assigned before the change check, so they are
				// updated even when the method returns false.
				esdata.descriptionString = d.Description();
				esdata.settings.variant = esdata.variant;

				var oldSettings = esdata.settings.settings;
				d.ToActionSettings(esdata.settings);
				// Returns true only if the serialized INI text differs from the previous text
				// (string value comparison).
				return oldSettings != esdata.settings.settings;
			}

			return false;
		}

		static bool IsExtraFeature(string command)
		{
			// The match is trimmed and case-insensitive on the bare name: " ExtraFeature.EXE "
			// matches, but a command with a directory prefix does not.
			command = command.Trim().ToLowerInvariant();
			return command == "extrafeature" || command == "extrafeature.exe";
		}

		/// <summary>works in background thread.</summary>
		public override RC Run(RunData rdata)
		{
			// Data is rebuilt on every run, so forcing the flags below never changes the stored
			// settings.
			var d = new Data(rdata.jobSettings);

			if(d.runCsScript)
			{
				return RunCsScript(d, rdata);
			}
			else
			{
				bool isExtraFeature = IsExtraFeature(d.command);
				if(isExtraFeature)
				{
					d.runCommandInHiddenMode = true;
					d.waitCommand = true;
					d.checkReturnCode = true;

					// Appending the {ini} macro guarantees that expansion calls GetFeatureIni,
					// which writes param.ini and sets the log path.
					if(!d.commandArguments.Contains("ini:\"{ini}\"", StringComparison.InvariantCultureIgnoreCase))
						d.commandArguments += " -options ini:\"{ini}\"";
				}

				// When Run does not wait, the process may still be reading after Run returns, so
				// it gets its own copy in a unique temp subfolder; rdata.filepath is redirected to
				// that copy for everything that follows.
				if(!d.waitCommand)
				{
					var tmpFolder = FSExtensions.GetUniqueFolder(rdata.tempFolder, "rca_tmp");
					var f = LongPath.Combine(tmpFolder, LongPath.GetFileName(rdata.filepath));
					if(FSExtensions.CopyFile_Logged(rdata.filepath, f, FSExtensions.CopyFileMode.RewriteOrFail, rdata.log))
					{
						rdata.log.Ok($"Copy ok: \"{rdata.filepath}\" -> \"{f}\"");
					}
					else
					{
						return RC.FileCopyError;
					}
					rdata.filepath = f;
				}

				var command = Environment.ExpandEnvironmentVariables(d.command);
				if(isExtraFeature)
					command = LongPath.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExtraFeature.exe");
				string extensionUtilityIniFilePath = null;
				string extensionUtilityLog = null;
				// Only the "ini" macro (case-insensitive) is handled here; it records the
				// param.ini path and the log path in the captured locals, and each occurrence
				// rewrites the file.
				var m = new MacrosWrapper
				{
					srcFilepath = rdata.filepath,
					AdditionalMacroshandler = (macro, param) =>
					{
						switch(macro.ToLowerInvariant())
						{
							case "ini":
							{
								return extensionUtilityIniFilePath = GetFeatureIni(out extensionUtilityLog);
							}
						}
						return null;
					},
				};
				var commandArguments = m.Expand(d.commandArguments, null);

				rdata.log.Info($"Hide: {d.runCommandInHiddenMode}, wait: {d.waitCommand}, check return code: {d.checkReturnCode}");
				rdata.log.Info($"Command: \"{command}\"");
				rdata.log.Info($"Params: \"{commandArguments}\"");

				var rc = RC.OK;
				Process process = null;
				// Counts how far the launch got (0 before start, 1 once waiting began, 2 once the
				// exit code is read) and selects the prefix of the error message in the catch
				// block.
				int i = 0;
				try
				{
					// The -log argument is added only when the ini macro was actually expanded.
					if(!extensionUtilityIniFilePath.IsNullOrEmpty())
					{
						commandArguments += $" -log:\"{ExtensionUtilityLogFilePath()}\"";
					}

					// UseShellExecute is enabled so the command can be opened through the shell
					// and so WindowStyle takes effect.
					var psi = new ProcessStartInfo(command, commandArguments) { UseShellExecute = true };
					if(d.runCommandInHiddenMode)
						psi.WindowStyle = ProcessWindowStyle.Hidden;

					process = Process.Start(psi);
					if(d.waitCommand)
					{
						++i;
						process.WaitForExit();

						if(d.checkReturnCode)
						{
							++i;
							// The exit code is cast directly into RC, so the program's exit value
							// becomes the action result; without waiting or checking, rc stays OK.
							rc = (RC)process.ExitCode;

							// Import extension utility log
							if(FSExtensions.FileExists(extensionUtilityLog))
							{
								// The utility's XML log is attached as a sub-record tagged with
								// the result, then normal log output is restored.
								var targetRec = rdata.log.RedirectOutputTo(rdata.log.NewRec("Extension utility log", "?"));
								targetRec.AddSublogXml(extensionUtilityLog);
								rdata.log.RestoreOutput(targetRec.SetJobRc(rc), null);
							}
						}
					}
				}
				catch(Exception ex)
				{
					string s = "";
					switch(i)
					{
						case 0:
							s = "Can't create process:";
							break;
						case 1:
							s = "Get return code:";
							break;
						case 2:
							s = "Wait for exit process:";
							break;
					}

					rdata.log.Error($"{s} {ex.ToString() }");
					// Any failure while starting, waiting or reading the exit code is reported as
					// ProcessCreationError.
					return RC.ProcessCreationError;
				}

				rdata.log.Info("RunCustomApplication done");

				if(rc == RC.OK)
				{
					// The result INI is read only after success; break-chain is checked before
					// cancel-document, which is checked before file replacement.
					if(FSExtensions.FileExists(extensionUtilityIniFilePath))
					{
						var ini = IniFile.FromFile(extensionUtilityIniFilePath);
						if(ini is not null)
						{
							rdata.breakActionsChain = ini.GetBool("Result", "BreakActionsChain", false);
							if(rdata.breakActionsChain)
							{
								rdata.Info2("Extension utility broke actions chain");
								// These early returns skip deleting param.ini and skip the summary
								// text below.
								return RC.OK;
							}

							rdata.cancelCurrentDocument = ini.GetBool("Result", "CancelCurrentDocument", false);
							if(rdata.cancelCurrentDocument)
							{
								rdata.Info2("Extension utility cancelled the document");
								return RC.OK;
							}

							var docFilepath = ini.GetString("Result", "Filepath", "");
							// The replacement path is accepted only if that file exists, so the
							// empty default changes nothing.
							if(FSExtensions.FileExists(docFilepath))
							{
								rdata.newFilepath = docFilepath;
								rdata.log.Info($"{command} replaced file: \"{rdata.filepath}\" -> \"{docFilepath}\"");
							}
						}

						FSExtensions.DeleteFile(extensionUtilityIniFilePath);
					}
				}

				if(rc == RC.OK)
				{
					// The summary shows the unexpanded argument template rather than the expanded
					// arguments.
					rdata.briefDescriptionOfTheWorkDone =
						string.Format(T._("Process \"{0} {1}\" finished. Run in hidden mode: {2}, Wait until process finished: {3}"),
							LongPath.GetFileName(command), d.commandArguments, d.runCommandInHiddenMode, d.waitCommand);
				}

				return rc;
			}

			// Writes the [General] section the extension utility reads and returns its path,
			// param.ini in the document's folder; Timeout holds two minute values, the response
			// timeout first and the processing timeout second.
			string GetFeatureIni(out string logpath)
			{
				var ini = new IniFile();
				ini.SetString("General", "Filepath", rdata.filepath);
				ini.SetString("General", "Log", logpath= ExtensionUtilityLogFilePath());
				ini.SetString("General", "Temp", rdata.tempFolder);
				ini.SetFloats("General", "Timeout", new[] { rdata.jobSettings.ss.responseTimeout_minutes, rdata.jobSettings.ss.taskProcessingTimeout_minutes });
				if(rdata.demo != null)
				{
					ini.SetString("General", "DemoVersionText", rdata.demo.demoVersionText);
				}
				ini.SetString("General", "HotFolder", rdata.hotfolder);
				ini.SetBool("General", "HasQueue", rdata.hasQueue);

				var extensionUtilityIniFilePath = LongPath.Combine(LongPath.GetDirectoryName(rdata.filepath), "param.ini");
				ini.SaveToFile(extensionUtilityIniFilePath);

				return extensionUtilityIniFilePath;
			}

			// The fixed name means GetFeatureIni and the -log argument point at the same file in
			// the temp folder.
			string ExtensionUtilityLogFilePath() => LongPath.Combine(rdata.tempFolder, "log.fclog");
		}

		/// <summary>
		/// There is no catch, so exceptions propagate to the caller, while finally still cleans up
		/// the communicator.
		/// </summary>
		RC RunCsScript(Data d, RunData rdata)
		{
			RC rc = RC.ExtensionScriptExecutionFailed;
			TP_CsScript communicator = null;
			try
			{
				// Called for its side effect of filling d.scriptName, which the log messages use.
				d.GetScriptName();

				communicator = new TP_CsScript(rdata.ss)
					{
						rdata = rdata,
						responseTimeout = TimeSpan.FromMinutes((double)rdata.ss.responseTimeout_minutes),
						taskProcessingTimeout = TimeSpan.FromMinutes((double)rdata.ss.taskProcessingTimeout_minutes),
					};
				if(!communicator.Setup(rdata.tempFolder, Name, rdata.log, out string e, false))
				{
					rdata.log.Error(e.IsNullOrEmpty() ? "TaskProc init failed" : e);
					return RC.ExtensionLauncherCommunicationError;
				}

				// Each script variable is declared as a VarIn/VarOut pair with its starting value;
				// the outputs are read back from this same query object after SendCommand.
				var query = new IniFile();
				query.SetString("Query", "Verb", "CsScript");
				query.SetBlob("Query", "Script", d.csScript.ToUtf8ByteArray());
				query.SetBool("VarIn", "result", true);
				query.SetBool("VarOut", "result", true);
				query.SetString("VarIn", "docFilepath", rdata.filepath);
				query.SetString("VarOut", "docFilepath", rdata.filepath);
				query.SetString("VarIn", "logText", "");
				query.SetString("VarOut", "logText", "");
				query.SetBool("VarIn", "continueCurrentChain", true);
				query.SetBool("VarOut", "continueCurrentChain", true);
				query.SetBool("VarIn", "cancelCurrentDocument", false);
				query.SetBool("VarOut", "cancelCurrentDocument", false);
				query.SetBool("VarIn", "pauseRule", false);
				query.SetBool("VarOut", "pauseRule", false);

				rc = communicator.SendCommand(query);
				if(rc != RC.OK)
				{
					rdata.log.Error($"Script \"{d.scriptName}\" return error:\"{rc.GetDescription() }\"");
					return rc;
				}

				rdata.log.Ok($"Script \"{d.scriptName}\" done");

				var result = query.GetBool("VarOut", "result", false);
				// If the script leaves result False, all of its outputs are ignored and the action
				// still returns OK.
				if(result)
				{
					var logText = query.GetString("VarOut", "logText", "");
					if(!logText.IsNullOrEmpty())
					{
						rdata.log.Info(logText);
					}

					var docFilepath = query.GetString("VarOut", "docFilepath", "");
					// The path counts as replaced only if it is non-empty and differs from the
					// current path, ignoring case.
					if(!docFilepath.IsNullOrEmpty() && !docFilepath.Equals(rdata.filepath, StringComparison.InvariantCultureIgnoreCase))
					{
						rdata.newFilepath = docFilepath;
						rdata.log.Info($"Script replaced file: \"{rdata.filepath}\" -> \"{docFilepath}\"");
					}

					// The script's continueCurrentChain flag is inverted to give
					// breakActionsChain.
					rdata.breakActionsChain = !query.GetBool("VarOut", "continueCurrentChain", true);
					rdata.cancelCurrentDocument = query.GetBool("VarOut", "cancelCurrentDocument", false);
					rdata.pauseRule = query.GetBool("VarOut", "pauseRule", false);
				}
			}
			finally
			{
				communicator?.Cleanup();
			}

			return rc;
		}

		public override bool ConvertOldSettings(string variant, byte[] oldSettings, int major, int minor, ActionSettings curSettings)
		{
			// Returns false when the old blob cannot be unpacked, leaving curSettings untouched.
			if(!FMCompatibility.TryUnbox(oldSettings, curSettings, out var oldini, out var ini))
				return false;

			// The four command keys are copied only when the old settings were not in script mode;
			// everything else is stored as TryUnbox left it.
			if(!oldini.GetBool("Settings", "RunCsScript", false))
			{
				ini.CopyEntryFrom(oldini, "Settings", "Command", "Settings", "Command");
				ini.CopyEntryFrom(oldini, "Settings", "CommandArguments", "Settings", "CommandArguments");
				ini.CopyEntryFrom(oldini, "Settings", "RunCommandInHiddenMode", "Settings", "RunCommandInHiddenMode");
				ini.CopyEntryFrom(oldini, "Settings", "WaitCommand", "Settings", "WaitCommand");
			}

			curSettings.settings = ini.ToString();
			return true;
		}

		#endregion

		public class Data : PluginAction_SettingsHelper
		{
			internal string command;
			internal string commandArguments;
			internal string csScript;
			/// <summary>
			/// Used as the script text whenever the INI has no CsScript key.
			/// </summary>
			internal const string defCsScript =
				"#--- CS script API: predefined variables ---\n" +
				"# in-out string docFilepath = \"...\" : current document file path; You can rename it or put another file path instead of it\n" +
				"# out    string logText = \"...\" : write this text into Application log file if not empty\n" +
				"# in-out bool   continueCurrentChain = true : break root actions chain if 'False'\n" +
				"# in-out bool   result = True : ignore any work result of script if 'False'\n" +
				"# in-out bool   pauseRule = False : pause rule activity if 'True'\n" +
				"#---\n" +
				"\n" +
				"from System import *\n" +
				"\n" +
				"#ENTER YOU CODE HERE...\n";
			internal string scriptName;
			internal bool runCommandInHiddenMode;
			internal bool waitCommand;
			internal bool checkReturnCode;
			internal bool runCsScript;

			public Data(ActionSettings settings) { FromActionSettings(settings); }
			public Data() { FromIni(new IniFile()); }

			public override string Description()
			{
				if(runCsScript)
				{
					GetScriptName();
					if(!scriptName.IsNullOrEmpty())
						return string.Format(T._("Run C# script \"{0}\""), scriptName);
					else
						return T._("Run C# script");
				}
				else
				{
					if(IsExtraFeature(command))
					{
						// Splits on spaces and takes the token after "-action"; for example
						// "-action Split -x 1" gives Action "Split", and a trailing "-action"
						// falls through to Run "ExtraFeature.exe".
						var s = commandArguments.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
						for(int i = 0; i < s.Length; i++)
						{
							if(s[i].Equals("-action", StringComparison.InvariantCultureIgnoreCase))
							{
								if(i < s.Length - 1)
								{
									return string.Format(T._("Action \"{0}\""), s[i + 1]);
								}
							}
						}
					}

					return string.Format(T._("Run \"{0}\""), LongPath.GetFileName(command));
				}
			}

			public override bool CanBeLastActionInChain() => true;

			/// <summary>
			/// A first line starting with "#!#" names the script: "#!#  Resize images" gives
			/// "Resize images", with names longer than 24 characters cut to 24; otherwise the name
			/// is empty.
			/// </summary>
			public string GetScriptName()
			{
				scriptName = "";
				if(csScript.StartsWith("#!#"))
				{
					scriptName = csScript.Split(new[] { '\r', '\n' }).FirstOrDefault();
					if(scriptName.Length >= 4)
					{
						scriptName = scriptName.Substring(3).Trim();
						if(scriptName.Length > 24)
							scriptName = scriptName.Substring(0, 24);
					}
				}
				return scriptName;
			}

			public override void FromActionSettings(ActionSettings settings)
			{
				// A null or unparsable settings string gives an empty INI, so every value falls
				// back to its default.
				var ini = IniFile.FromString(settings.settings) ?? new IniFile();
				// An embedded "Script.cs" string overrides any CsScript key stored in the INI
				// text.
				if(!((Dictionary<string, object>)settings.embeddedFiles).IsNullOrEmpty() &&
					((Dictionary<string, object>)settings.embeddedFiles).TryGetValue("Script.cs", out var c) &&
					c is string s)
				{
					ini.SetString("Settings", "CsScript", s);
				}

				FromIni(ini);

				// The width and height are stored as indices 0 and 1 of "Dialog/Size", with -1
				// when absent.
				dialogWidth = (double)ini.GetFloat("Dialog", "Size", -1, 0);
				dialogHeight = (double)ini.GetFloat("Dialog", "Size", -1, 1);
			}

			internal void FromIni(IniFile ini)
			{
				command = ini.GetString("Settings", "Command", "");
					commandArguments = ini.GetString("Settings", "CommandArguments", "");
					// The defaults are hidden and waiting on, return-code checking and script mode
					// off.
					runCommandInHiddenMode = ini.GetBool("Settings", "RunCommandInHiddenMode", true);
					waitCommand = ini.GetBool("Settings", "WaitCommand", true);
					checkReturnCode = ini.GetBool("Settings", "CheckReturnCode", false);
					runCsScript = ini.GetBool("Settings", "RunCsScript", false);
					csScript = ini.GetString("Settings", "CsScript", defCsScript);
			}

			public override void ToActionSettings(ActionSettings val)
			{
				var ini = new IniFile();
				ToIni(ini);

				ini.SetFloat("Dialog", "Size", (decimal)dialogWidth, 0);
				ini.SetFloat("Dialog", "Size", (decimal)dialogHeight, 1);

				val.settings = ini.ToString();

				if(val.embeddedFiles == null)
					val.embeddedFiles = new Dictionary<string, object>();
				// Clearing first leaves "Script.cs" as the only embedded file; the script is also
				// stored in the INI by ToIni.
				val.embeddedFiles.Clear();
				val.embeddedFiles["Script.cs"] = csScript;
			}

			internal void ToIni(IniFile ini)
			{
				ini.SetString("Settings", "Command", command);
				ini.SetString("Settings", "CommandArguments", commandArguments);
				ini.SetBool("Settings", "RunCommandInHiddenMode", runCommandInHiddenMode);
				ini.SetBool("Settings", "WaitCommand", waitCommand);
				ini.SetBool("Settings", "CheckReturnCode", checkReturnCode);
				ini.SetBool("Settings", "RunCsScript", runCsScript);
				ini.SetString("Settings", "CsScript", csScript);
			}
		}

		public class TP_CsScript : TaskInvoker
		{
			internal RunData rdata;

			internal TP_CsScript(SerializableSettings ss)
			{
				useABC = true;
				useOCR = false;

				// The timeouts are taken from the serializable settings in minutes and converted
				// to TimeSpan.
				Def_ResponseTimeout_minutes = ss.responseTimeout_minutes;
				Def_TaskProcessingTimeout_minutes = ss.taskProcessingTimeout_minutes;
				responseTimeout = TimeSpan.FromMinutes((double)ss.responseTimeout_minutes);
				taskProcessingTimeout = TimeSpan.FromMinutes((double)ss.taskProcessingTimeout_minutes);
			}

			protected override bool IsCancelling()
			{
				// Cancels when the application is terminating or this document is being cancelled;
				// missing delegates count as not cancelling.
				return (rdata.IsTerminating?.Invoke() ?? false) || (rdata.IsDocumentCancelling?.Invoke(rdata.docUid) ?? false);
			}

			protected override void OnWaitForTL()
			{
				// Pumps Windows messages while waiting on the task launcher.
				Win32.AppProcessMessages();
			}

			protected override void OnAbnormalExit(RC rc, string reason)
			{
				rdata.log.Error("TaskLauncher was closed due to unrecoverable error\n" + reason);
			}
		}
	}
}

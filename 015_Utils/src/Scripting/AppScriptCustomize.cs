/*
 * Runs optional user scripts kept under the application's cs-scripts directory, first as a
 * prebuilt DLL and otherwise as C# source compiled with the Roslyn scripting API. TryRunScript and
 * TryRunScriptAsync try the DLL path, which loads and caches the script through LoadDll, and fall
 * back to the source path when no DLL exists. Both paths share one CSharpScriptingWrapper cache
 * keyed by script name, and each redirects log output into a per-script record that is restored
 * afterwards. Compile failures, faults from asynchronous DLL scripts and source-script failures
 * call SwitchScriptsOff, after which IsEnabled stays false and later runs report success without
 * executing anything.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Utils.Scripting
{
	using System;
	using System.IO;
	using System.Reflection;
	using Microsoft.CodeAnalysis.Scripting;

	public class AppScriptCustomize
	{
		/// <summary>
		/// Callback from the constructor; IsEnabled calls it on every check, so the host can switch
		/// scripts on and off at run time.
		/// </summary>
		private Func<bool> rt;
		/// <summary>
		/// Optional console; messages always go to the log, and to this console only when it is not
		/// null.
		/// </summary>
		private readonly IConsole con;
		private readonly string appName;
		private readonly Type typeOfScriptRunData;
		private const string scriptSubdir = "cs-scripts";
		public XmlLogger log;
		private CSharpScriptingWrapper cssw;
		/// <summary>
		/// Null until the first IsEnabled check, which caches whether the script directory exists.
		/// SwitchScriptsOff sets it to false, and because ??= never rechecks a non-null value,
		/// scripts stay disabled for the rest of this instance's life.
		/// </summary>
		private bool? customScriptDirectoryExists;
		public Dictionary<string, object> scriptUserData;

		/// <summary>
		/// Optional factory for run data; when it is null or returns null, a plain
		/// ScriptRunDataBase is created instead.
		/// </summary>
		public Func<object, ScriptRunDataBase> NewScriptRunDataFunc;
		public Action OnStartLongOperation;
		public Action OnEndLongOperation;
		public Action<string> OnSwitchScriptsOff;

		public AppScriptCustomize(IConsole con, XmlLogger log, Func<bool> AppEnableCustomScripts, string appName, Type typeOfScriptRunData)
		{
			rt = AppEnableCustomScripts;
			this.con = con;
			this.appName = appName;
			this.typeOfScriptRunData = typeOfScriptRunData;
			this.log = log;
		}

		/// <summary>
		/// Set to false by TryRunScript and to true by TryRunScriptAsync before any script runs.
		/// </summary>
		public bool RunningAsync { get; protected set; }
		public bool DebugMode { get; set; }
		public bool ClearPrecompiledDict { get; set; }

		public bool IsEnabled
		{
			get
			{
				customScriptDirectoryExists ??= ScriptDirectory.FolderExists();
				// Both the cached directory flag and the host callback must be true.
				return (bool)customScriptDirectoryExists && rt();
			}
		}

		/// <summary>
		/// Answers from the wrapper cache when the name is known, true only when the script is
		/// ready to run. Otherwise it checks for a .dll or .cs file and returns true when either
		/// exists, without loading or compiling it.
		/// </summary>
		public bool IsScriptActual(string scriptName)
		{
			if (!IsEnabled)
			{
				return false;
			}

			cssw ??= new CSharpScriptingWrapper();
			
			var si = cssw.GetScriptItem(scriptName);
			if (si != null)
			{
				return si.status == CSharpScriptingWrapper.ScriptStatus.ReadyForExecution;
			}

			var basePathWithoutExt = ScriptPathWithoutExt(scriptName);
			
			if (!(basePathWithoutExt + ".dll").FileExists() && !(basePathWithoutExt + ".cs").FileExists())
			{
				// Caching a ScriptFileNotFound entry makes later calls answer false from the cache
				// without touching the disk.
				cssw.AddScript(scriptName, new CSharpScriptingWrapper.ScriptItem { status = CSharpScriptingWrapper.ScriptStatus.ScriptFileNotFound });
				return false;
			}

			return true;
		}

		public static string ScriptDirectory => LongPath.Combine(AppContext.BaseDirectory, scriptSubdir);
		
		private string ScriptPathWithoutExt(string scriptName) => LongPath.Combine(ScriptDirectory, scriptName);

		private ScriptRunDataBase NewScriptRunData(object contextData)
		{
			var rc = NewScriptRunDataFunc?.Invoke(contextData) ?? new ScriptRunDataBase(contextData);
			// self is set on every run data object, whichever factory built it.
			rc.self = this;
			return rc;
		}

		public (bool continueProcessing, RC rc) TryRunScript(string scriptName, object contextData = null)
		{
			try
			{
				RunningAsync = false;
				
				cssw ??= new CSharpScriptingWrapper();
				// In debug mode with ClearPrecompiledDict set, each call drops all cached scripts,
				// so every script is looked up and prepared again.
				if (DebugMode && ClearPrecompiledDict)
				{
					cssw.ClearScripts();
				}

				// The DLL path answers FileNotFound with continueProcessing true only when no DLL
				// exists; only then is the source path tried.
				var canProcess = RunAsDll(scriptName, contextData);
				if (canProcess.continueProcessing && canProcess.rc == RC.FileNotFound)
				{
					canProcess = RunAsCs(scriptName, contextData);
				}
				// A script missing in both forms is not an error: the caller gets Ok with the
				// continue flag from the source path.
				if (canProcess.rc == RC.FileNotFound) canProcess.rc = RC.Ok;
				return canProcess;
			}
			catch (Exception ex)
			{
				// Exceptions escaping the run paths are only logged; the caller gets (false,
				// UndefinedError).
				log.Error(ex.ToString());
			}
			return (false, RC.UndefinedError);
		}

		public async Task<(bool continueProcessing, RC rc)> TryRunScriptAsync(string scriptName, object contextData = null)
		{
			try
			{
				RunningAsync = true;

				cssw ??= new CSharpScriptingWrapper();
				if (DebugMode && ClearPrecompiledDict)
				{
					cssw.ClearScripts();
				}
				
				// Same order as TryRunScript: DLL first, source only when no DLL file exists.
				var canProcess = await RunAsDllAsync(scriptName, contextData);
				if (canProcess.continueProcessing && canProcess.rc == RC.FileNotFound)
				{
					canProcess = await RunAsCsAsync(scriptName, contextData);
				}
				if (canProcess.rc == RC.FileNotFound) canProcess.rc = RC.Ok;
				return canProcess;
			}
			catch (Exception ex)
			{
				log.Error(ex.ToString());
			}
			return (false, RC.UndefinedError);
		}

		private async Task<(bool continueProcessing, RC rc)> RunAsDllAsync(string scriptName, object contextData)
		{
			if (!IsEnabled)
			{
				// With scripts disabled, the caller continues as if no script existed.
				return (continueProcessing: true, rc: RC.Ok);
			}
			
			var rc = RC.UndefinedError;
			// Log output goes into a new record until the finally block restores it, stamping the
			// record with rc and storing FileNotFound as Ok.
			var curRec = log.RedirectOutputTo(log.NewRec("Script-dll \"" + scriptName + "\"", "?"));
			try
			{
				rc = LoadDll(scriptName);
				// A DLL that exists but cannot be loaded stops processing; a missing DLL lets the
				// caller try the source script.
				if (rc == RC.FailedToLoadProductDll) return (continueProcessing: false, rc);
				if (rc == RC.FileNotFound) return (continueProcessing: true, rc);

				var si = cssw.GetScriptItem(scriptName);
				
				// DllMain is invoked on a thread-pool thread and must return Task<RC>; any other
				// return type makes the cast throw, which the outer catch logs.
				var taskInvoke = (Task<RC>)await Task.Run(() => (object)si.mainMethod.Invoke(si.dllClassInstance, new object[1] { contextData }));
				try
				{
					// Awaiting rethrows only the task's first exception; the filter swallows it so
					// the fault is handled below through the full AggregateException.
					await taskInvoke;
				}
				catch (Exception) when (taskInvoke.IsFaulted)
				{
				}
				if (taskInvoke.IsFaulted)
				{
					var ae = taskInvoke.Exception;
					if (ae != null)
					{
						// All inner exception messages are joined, one per line, into the
						// switch-off message.
						var s = string.Join("\n", ae.InnerExceptions.Select(e => e.Message));
						SwitchScriptsOff(s);
					}
					else
					{
						SwitchScriptsOff("Script-dll unexpectedly ended");
					}

					return (continueProcessing: false, RC.ExecuteScriptError);
				}

				// An instance that does not derive from ScriptRunDataBase falls through to (false,
				// ExecuteScriptError) below.
				if (si.dllClassInstance is ScriptRunDataBase rdata)
				{
					// The script task has finished, so reading Result does not block. The ScriptRunDataBase
					// instance's continueExecution flag decides whether the caller carries on.
					return (continueProcessing: rdata.continueExecution, rc: taskInvoke.Result);
				}
			}
			catch (Exception ex)
			{
				// Unlike a faulted script task, exceptions caught here are logged without
				// switching scripts off.
				Error(ex.ToString());
			}
			finally
			{
				log.RestoreOutput(curRec.Set(rc == RC.FileNotFound ? RC.Ok : rc));
			}
			return (continueProcessing: false, RC.ExecuteScriptError);
		}
		
		/// <summary>
		/// Synchronous twin of RunAsDllAsync. Here DllMain must return an RC value directly; any
		/// other return value, a Task included, ends with (false, ExecuteScriptError).
		/// </summary>
		private (bool continueProcessing, RC rc) RunAsDll(string scriptName, object contextData)
		{
			if (!IsEnabled)
			{
				return (continueProcessing: true, rc: RC.Ok);
			}
			
			var rc = RC.UndefinedError;
			var curRec = log.RedirectOutputTo(log.NewRec("Script-dll \"" + scriptName + "\"", "?"));
			try
			{
				rc = LoadDll(scriptName);
				if (rc == RC.FailedToLoadProductDll) return (continueProcessing: false, rc);
				if (rc == RC.FileNotFound) return (continueProcessing: true, rc);

				var si = cssw.GetScriptItem(scriptName);
				var o = si.mainMethod.Invoke(si.dllClassInstance, new object[1] { contextData });
				if (o is RC rc1)
				{
					if (si.dllClassInstance is ScriptRunDataBase rdata)
					{
						return (continueProcessing: rdata.continueExecution, rc: rc = rc1);
					}
				}
			}
			catch (Exception ex)
			{
				Error(ex.ToString());
				// A script exception is logged and recorded as ExecuteScriptError, but scripts
				// stay enabled.
				rc = RC.ExecuteScriptError;
			}
			finally
			{
				log.RestoreOutput(curRec.Set(rc == RC.FileNotFound ? RC.Ok : rc));
			}
			return (continueProcessing: false, RC.ExecuteScriptError);
		}
		
		/// <summary>
		/// Loads a script DLL once per name and caches it; later calls only consult the cache, so a
		/// DLL replaced on disk is not looked at again until the cache is cleared.
		/// </summary>
		private RC LoadDll(string scriptFullName)
		{
			try
			{
				cssw ??= new CSharpScriptingWrapper();
				if (!cssw.HasScript(scriptFullName))
				{
					var scriptDllPath = LongPath.Combine(AppContext.BaseDirectory, "cs-scripts\\" + scriptFullName + ".dll");
					
					if (!scriptDllPath.FileExists())
					{
						return RC.FileNotFound;
					}

					var asmCmds = Assembly.LoadFrom(scriptDllPath);
					// The first exported type whose name starts with "Script" (ordinal,
					// case-sensitive) is the entry class, and its public DllMain is the entry
					// point; an overloaded DllMain throws and is reported through the catch.
					var classType = asmCmds.GetExportedTypes().FirstOrDefault(t => t.Name.StartsWith("Script", StringComparison.Ordinal));
					var mainMethod = classType?.GetMethod("DllMain");

					if (classType == null)
					{
						Error("Class type \"Script\" not found");
						return RC.FailedToLoadProductDll;
					}

					if (mainMethod == null)
					{
						Error("Method \"Main\" not found");
						return RC.FailedToLoadProductDll;
					}

					// The instance is created once, with run data whose context is null; each run
					// passes its own context as the DllMain argument instead. The class needs a
					// public constructor that accepts that run data object.
					var si = new CSharpScriptingWrapper.ScriptItem
					{
						status = CSharpScriptingWrapper.ScriptStatus.ReadyForExecution,
						dllClassInstance = Activator.CreateInstance(classType, NewScriptRunData(null)),
						mainMethod = mainMethod
					};
					
					cssw.AddScript(scriptFullName, si);
				}
				// The cached entry's IsDll decides: entries that are not DLLs answer FileNotFound,
				// which routes the caller to the source path.
				return cssw.GetScriptItem(scriptFullName).IsDll ? RC.Ok : RC.FileNotFound;
			}
			catch (Exception ex)
			{
				Error(ex.ToString());
			}
			// Load errors such as an invalid assembly image are reported as
			// FailedToLoadProductDll, which stops processing.
			return RC.FailedToLoadProductDll;
		}
		
		private (bool continueProcessing, RC rc) RunAsCs(string scriptName, object contextData = null)
		{
			if (!IsEnabled)
			{
				return (continueProcessing: true, rc: RC.Ok);
			}
			// The async path runs on a thread-pool thread and this call blocks for its result, so
			// its awaits do not need the blocked calling thread to resume.
			return Task.Run(() => RunAsCsAsync(scriptName, contextData)).GetAwaiter().GetResult();
		}
		
		private async Task<(bool continueProcessing, RC rc)> RunAsCsAsync(string scriptName, object contextData = null)
		{
			if (!IsEnabled)
			{
				return (continueProcessing: true, rc: RC.Ok);
			}
			
			cssw ??= new CSharpScriptingWrapper();
			
			// Compilation happens only for names not yet in the cache; a cached name goes straight
			// to the status check below.
			if (!cssw.HasScript(scriptName))
			{
				var baseDir = AppContext.BaseDirectory;
				// Scripts can reference a library and the application's own executable from the
				// base directory, and get System, System.Collections.Generic and System.Linq
				// imported.
				var scriptOptions = ScriptOptions.Default
					.AddReferences("System.Linq", "System.Xml", LongPath.Combine(baseDir, "GalleNor.dll"), LongPath.Combine(baseDir, appName + ".exe"))
					.AddImports("System", "System.Collections.Generic", "System.Linq");

				var scriptPath = ScriptPathWithoutExt(scriptName) + ".cs";
				if (DebugMode)
				{
					scriptOptions = scriptOptions.WithEmitDebugInformation(true)
						.WithFilePath(scriptPath)
						.WithFileEncoding(Encoding.UTF8);
				}

				Info($"Trying to prepare a custom script \"{scriptName}\"…\n");
				
				OnStartLongOperation?.Invoke();
				// Compilation runs on a thread-pool thread; the long-operation callbacks bracket
				// it on both exits from this block.
				var result = await Task.Run(() => cssw.TryCompileScript(scriptPath, scriptName, typeOfScriptRunData, scriptOptions));
				if (!result)
				{
					var ss = cssw.Status(scriptName);
					if (ss != null)
					{
						if (ss == CSharpScriptingWrapper.ScriptStatus.Undefined || ss == CSharpScriptingWrapper.ScriptStatus.CompilationError || ss == CSharpScriptingWrapper.ScriptStatus.CompileDebugError || ss == CSharpScriptingWrapper.ScriptStatus.CompileReleaseError)
						{
							var s = $"Try to compile script \"{scriptName}\" failed: {ss}";
							var s2 = cssw.GetErrorDetails(scriptName);
							if (s2 != null)
							{
								Error(s + "\n" + s2);
							}
							else
							{
								Error(s);
							}
						}
					}
					// A missing source file or a ready script does not disable scripts; any other
					// status, null included, switches them off and stops processing.
					if (ss != CSharpScriptingWrapper.ScriptStatus.ScriptFileNotFound && ss != CSharpScriptingWrapper.ScriptStatus.ReadyForExecution)
					{
						SwitchScriptsOff($"Compile script \"{scriptName}\" failed: {ss}");
						OnEndLongOperation?.Invoke();
						return (continueProcessing: false, RC.CompilationScriptError);
					}
				}

				OnEndLongOperation?.Invoke();
			}

			// A script that is cached but not ready, such as a not-found entry, is skipped, and
			// the caller continues with Ok.
			if (cssw.Status(scriptName) != CSharpScriptingWrapper.ScriptStatus.ReadyForExecution)
			{
				return (continueProcessing: true, RC.Ok);
			}

			var rc = RC.UndefinedError;
			var curRec = log.RedirectOutputTo(log.NewRec("Script \"" + scriptName + "\"", "?"));
			try
			{
				// Each run gets fresh run data carrying the context, so continueExecution set by
				// the script applies to this run only.
				var rdata = NewScriptRunData(contextData);
				var o = (await cssw.RunAsync(scriptName, rdata)).ReturnValue;
				if (o is RC rc1)
				{
					rc = rc1;
					if (rc != RC.Ok)
					{
						Error("Script returns error: " + rc.GetDescription());
					}
				}
				else
				{
					// A script that returns anything other than an RC, including no value, is
					// reported as AmbigiousError; whether processing goes on still follows the
					// script's flag.
					rc = RC.AmbigiousError;
				}
				return (continueProcessing: rdata.continueExecution, rc);
			}
			catch (CompilationErrorException cex)
			{
				rc = RC.CompilationScriptError;

				var s = $"Compile script \"{scriptName}\" failed:\n\n{cex}";

				Error(s);
				SwitchScriptsOff(s);
			}
			catch (Exception ex)
			{
				rc = RC.ExecuteScriptError;
				var s = $"Run script \"{scriptName}\" failed:\n\n{ex}";

				Error(s);
				SwitchScriptsOff(s);
			}
			finally
			{
				log.RestoreOutput(curRec.Set(rc));
			}
			return (continueProcessing: false, rc);
		}

		private void SwitchScriptsOff(string errorMsg)
		{
			var s = "Custom scripts disabled after error. Please, contact support.\n" + errorMsg + "\n";
			Warning(s);
			// Clearing the cached flag makes IsEnabled false from now on, so every later
			// TryRunScript returns (true, Ok) without executing a script.
			customScriptDirectoryExists = false;
			
			OnSwitchScriptsOff?.Invoke(s);
		}

		/// <summary>
		/// Compiles cs-scripts/&lt;name&gt;.cs into a DLL, passing className, release and the extra
		/// references to the compiler; its error text is shown and logged.
		/// </summary>
		public bool TryGenerateDll(string scriptName, string className, bool release, params string[] additionalRefs)
		{
			Warning("Trying to generate script-dll: \"" + scriptName + "\"\n");
			if (!RoslynMemoryCompiler.TryGenerateDllFromScript(Path.Combine(AppContext.BaseDirectory, scriptSubdir, scriptName + ".cs"), className, release, additionalRefs, out var errStr))
			{
				Error(errStr + "\n");
				return false;
			}
			Ok("Dll generated successfully\n");
			return true;
		}

		private void Error(string msg)
		{
			con?.Error(msg);
			log.Error(msg);
		}

		private void Warning(string msg)
		{
			con?.Warning(msg);
			log.Warning(msg);
		}

		private void Info(string msg)
		{
			con?.Info(msg);
			log.Info(msg);
		}

		private void Ok(string msg)
		{
			con?.Ok(msg);
			log.Ok(msg);
		}
	}
}

/*
 * Keeps a registry of C# scripts, keyed by name, that are compiled with the Roslyn scripting API
 * and run on demand. TryCompileScript creates an entry only the first time a name is seen. It
 * reads the file and compiles it, then records either ReadyForExecution with the compiled script
 * or a failure status with error text. Later calls for the same name return false without
 * recompiling, so ClearScripts or AddScript is needed to load a script again. RunAsync runs the
 * compiled script with the given globals object, and a compile error at run time marks the entry
 * failed before rethrowing. No method here assigns dllClassInstance or mainMethod.
 */
using Microsoft.CodeAnalysis.Scripting;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis.CSharp.Scripting;

namespace Utils.Scripting;

public class CSharpScriptingWrapper {
	public enum ScriptStatus : int {
		ScriptFileNotFound = 0,
		ScriptFileIOError,
		CompilationError,
		ReadyForExecution,
		CompileReleaseError,
		CompileDebugError,
		Undefined = -1
	}

	readonly Dictionary<string, ScriptItem> scripts = new();

	public class ScriptItem {
		public ScriptStatus status;
		public string? errorDetails;
		public Microsoft.CodeAnalysis.Scripting.Script<object>? compiledScript;
		public object? dllClassInstance = null;
		public System.Reflection.MethodInfo? mainMethod = null;
		/// <summary>
		/// True only when both the instance and the method have been set.
		/// </summary>
		public bool IsDll => dllClassInstance != null && mainMethod != null;
	}

	//The simplest way of checking for containment: =============================================================
	public bool HasScript(string scriptName) {
		return scripts.ContainsKey(scriptName);
	}

	public void AddScript(string scriptName, ScriptItem si) {
		scripts[scriptName] = si;
	}

	public void ClearScripts() {
		scripts.Clear();
	}

	public ScriptItem? GetScriptItem(string scriptName) {
		if (!scripts.ContainsKey(scriptName)) return null;
		return scripts[scriptName];
	}

	public ScriptStatus? Status(string scriptName) {
		if (!scripts.ContainsKey(scriptName)) return null;
		return scripts[scriptName].status;
	}

	public string? GetErrorDetails(string scriptName) {
		if (!scripts.ContainsKey(scriptName)) return null;
		return scripts[scriptName].errorDetails;
	}

	public bool TryCompileScript(string scriptPath, string scriptName, Type? globalsType, ScriptOptions scriptOptions) {
		if (!scripts.ContainsKey(scriptName)) {
			ScriptItem si = new() {
				status = ScriptStatus.Undefined
			};
			// The entry is stored before any work, so a failed attempt stays recorded and blocks
			// later compiles under the same name.
			scripts[scriptName] = si;

			try {
				if (!scriptPath.FileExists()) {
					si.status = ScriptStatus.ScriptFileNotFound;
					return false;
				}
				// Create Script Engine and compile the script
				Microsoft.CodeAnalysis.Scripting.Script<object> compiledScript = CSharpScript.Create(LongFile.ReadAllText(scriptPath), scriptOptions, globalsType);
				// Only the first error diagnostic is kept as errorDetails, and warnings do not
				// stop compilation.
				foreach (var diagnostic in compiledScript.Compile()) {
					if (diagnostic.Severity == Microsoft.CodeAnalysis.DiagnosticSeverity.Error) {
						si.status = ScriptStatus.CompilationError;
						si.errorDetails = diagnostic.ToString();
						return false;
					}
				}
				si.status = ScriptStatus.ReadyForExecution;
				si.compiledScript = compiledScript;

				return true;
			} catch (System.IO.FileNotFoundException) {
				si.status = ScriptStatus.ScriptFileNotFound;
			} catch (System.IO.IOException e) {
				si.status = ScriptStatus.ScriptFileIOError;
				si.errorDetails = e.ToString();
			} catch (Exception e) {
				si.status = ScriptStatus.CompilationError;
				si.errorDetails = e.ToString();
			}
		}
		// Also reached when the name is already registered, whatever its stored status.
		return false;
	}

	public async Task<ScriptState<object>> RunAsync(string scriptName, object rdata) {
		Microsoft.CodeAnalysis.Scripting.Script<object>? script = GetScript(scriptName);
		if (script != null) {
			try {
				// rdata is passed as the script's globals, so its type must match the globalsType
				// used at compile time.
				return await script.RunAsync(rdata);
			} catch (CompilationErrorException e) {
				scripts[scriptName].status = ScriptStatus.CompilationError;
				scripts[scriptName].compiledScript = null;
				scripts[scriptName].errorDetails = e.ToString();

				throw e;
			}
		} else {
			// Also thrown for a registered name with no compiled script, such as after a failed
			// compile.
			throw new Exception($"Script \"{scriptName}\" not found in dictionary");
		}
	}

	Microsoft.CodeAnalysis.Scripting.Script<object>? GetScript(string scriptName) {
		if (!scripts.ContainsKey(scriptName)) return null;
		return scripts[scriptName].compiledScript;
	}
}

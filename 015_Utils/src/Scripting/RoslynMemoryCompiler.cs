/*
 * Turns a script file into a class library on disk. TryGenerateDllFromScript splits the script
 * into hoisted using lines and body lines. It wraps the body in a class Script that derives from
 * the given base class and has a DllMain entry that stores the context and calls Main, then
 * compiles the result with Roslyn. Release builds write an optimized .dll next to the script.
 * Debug builds also write a portable .pdb and the generated source as .dll.cs, whose path is
 * recorded in the pdb so line numbers map back to it. Compile failures become an exception listing
 * each error with nearby source lines, and TryGenerateDllFromScript returns that text as
 * errorDetails.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Utils.Scripting;

public class RoslynMemoryCompiler {
	public static bool TryGenerateDllFromScript(string scriptFilePath, string className, bool release, string[]? additionalRefs, out string? errorDetails) {
		errorDetails = null;
		try {
			string[] scriptLines = LongFile.ReadAllLines(scriptFilePath, Encoding.UTF8);
			bool isAsync = false;
			string usings = "";
			string headerDirectives = "";
			string bodyLines = "";
			foreach (string line in scriptLines) {
				// Only lines starting exactly with "using " at column zero are moved above the
				// namespace; indented ones stay in the class body.
				if (line.StartsWith("using ", StringComparison.Ordinal)) {
					headerDirectives += line + "\n";
					continue;
				}
				// A line containing this call is dropped whole, because the generated DllMain
				// makes the call itself.
				if (line.Contains("return Main();")) {
					continue;
				}
				// Seeing the awaited form switches the wrapper to an async DllMain returning
				// Task<RC>.
				if (line.Contains("return await Main();")) {
					isAsync = true;
					continue;
				}
				bodyLines += line + "\n";
			}

			usings += headerDirectives;

			// The generated class relies on the base class offering a constructor taking
			// contextData, a contextData member, Assign, and a Main returning RC or Task<RC>; Task
			// and RC must resolve through the hoisted usings.
			string sourceCode = usings +
			"\n" +
			"namespace ScriptDll;\n" +
			"\n" +
			(isAsync ?
			$"public class Script : {className} {{\n" +
			$"public Script({className} srd) : base(srd.contextData) {{\n" +
			$"    Assign(srd); // copy {className} content\n" +
			"}\n" +
			"async public Task<RC> DllMain(object? contextData) {\n" +
			"    this.contextData = contextData;\n" +
			"    return await Main();\n" +
			"}\n" +
			"\n" :
			$"public class Script : {className} {{\n" +
			$"public Script({className} srd) : base(srd.contextData) {{\n" +
			$"    Assign(srd); // copy {className} content\n" +
			"}\n" +
			"public RC DllMain(object? contextData) {\n" +
			"    this.contextData = contextData;\n" +
			"    return Main();\n" +
			"}\n" +
			"\n") + bodyLines + "\n}";

			List<MetadataReference> references = GetDefaultReferences();
			if (additionalRefs != null) {
				// Duplicate paths are removed so the same file is not referenced twice.
				string[] partialDistinctRefs = additionalRefs.Distinct().ToArray();
				foreach (string r in partialDistinctRefs) {
					references.Add(MetadataReference.CreateFromFile(r));
				}
			}

			// All outputs share the script's directory and base name; for example, job.csx gives
			// job.dll and, in debug, job.pdb and job.dll.cs.
			string assemblyName = LongPath.GetFileNameWithoutExtension(scriptFilePath);
			if (release) {
				byte[] dll = CompileToDll(sourceCode, assemblyName, references);
				LongFile.WriteAllBytes(LongPath.Combine(LongPath.GetDirectoryName(scriptFilePath), assemblyName + ".dll"), dll);
			} else {
				string sourceFilePath = LongPath.Combine(LongPath.GetDirectoryName(scriptFilePath), assemblyName + ".dll.cs");
				(byte[] dllBytes, byte[] pdbBytes) = CompileToDllWithPdb(sourceCode, sourceFilePath, assemblyName, references);
				LongFile.WriteAllBytes(LongPath.Combine(LongPath.GetDirectoryName(scriptFilePath), assemblyName + ".dll"), dllBytes);
				LongFile.WriteAllBytes(LongPath.Combine(LongPath.GetDirectoryName(scriptFilePath), assemblyName + ".pdb"), pdbBytes);
				// The source is written to the same path given to the syntax tree, so the pdb's
				// document entry points at this file.
				LongFile.WriteAllText(sourceFilePath, sourceCode, Encoding.UTF8);
			}
			return true;
		} catch (Exception e) {
			errorDetails = e.ToString();
		}
		return false;
	}


	/// <summary>
	/// Kompiluje kod C# w pamięci i zwraca strumień DLL.
	/// </summary>
	public static byte[] CompileToDll(
		string sourceCode,
		string assemblyName,
		IEnumerable<MetadataReference>? references = null
	) {
		SyntaxTree syntaxTree = CSharpSyntaxTree.ParseText(sourceCode);

		// Ustaw domyślne referencje, jeśli nie podano
		if (references == null) {
			references = GetDefaultReferences();
		}

		// Release optimization is used, and no debug information is emitted here.
		var compilationOptions = new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary, optimizationLevel: OptimizationLevel.Release);

		CSharpCompilation compilation = CSharpCompilation.Create(
			assemblyName,
			new[] { syntaxTree },
			references,
			compilationOptions
		);

		using var dllStream = new System.IO.MemoryStream();
		var emitResult = compilation.Emit(dllStream);

		if (!emitResult.Success) {
			var failures = emitResult.Diagnostics
				.Where(d => d.IsWarningAsError || d.Severity == DiagnosticSeverity.Error)
				.Select(d => {
					string s = d.Id + ": " + d.GetMessage();
					// The source context comes from an extension method and is appended only when
					// it returns text.
					string? errDetails = d.Location.GetErrorSourceWithContext(2, 2);
					if(errDetails != null) s += "\n" + errDetails + "\n";
					return s;
				});
			throw new Exception("Compile error:\n" + string.Join("\n", failures));
		}

		dllStream.Seek(0, System.IO.SeekOrigin.Begin);
		return dllStream.ToArray();
	}

	/// <summary>
	/// Kompiluje kod C# w pamięci i zwraca strumień DLL oraz PDB (z numerami linii).
	/// </summary>
	public static (byte[] dll, byte[] pdb) CompileToDllWithPdb(
		string sourceCode,
		string sourceFilePath,
		string assemblyName,
		IEnumerable<MetadataReference>? references = null
	) {
		// The path and encoding give the pdb a document name and a checksum for the source text,
		// which the .dll.cs written later must match.
		SyntaxTree syntaxTree = CSharpSyntaxTree.ParseText(sourceCode, path: sourceFilePath, encoding: Encoding.UTF8);

		// Ustaw domyślne referencje, jeśli nie podano
		if (references == null) {
			references = GetDefaultReferences();
		}

		// Debug optimization keeps locals and sequence points usable for stepping through the
		// generated source.
		var compilationOptions = new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary, optimizationLevel: OptimizationLevel.Debug);

		CSharpCompilation compilation = CSharpCompilation.Create(
			assemblyName,
			new[] { syntaxTree },
			references,
			compilationOptions
		);

		using var dllStream = new System.IO.MemoryStream();
		using var pdbStream = new System.IO.MemoryStream();

		// A portable pdb is written to its own stream rather than embedded in the dll.
		var emitOptions = new Microsoft.CodeAnalysis.Emit.EmitOptions(
			debugInformationFormat: Microsoft.CodeAnalysis.Emit.DebugInformationFormat.PortablePdb
		);

		var emitResult = compilation.Emit(
			dllStream,
			pdbStream,
			options: emitOptions
		);

		if (!emitResult.Success) {
			var failures = emitResult.Diagnostics
				.Where(d => d.IsWarningAsError || d.Severity == DiagnosticSeverity.Error)
				.Select(d => {
					string s = d.Id + ": " + d.GetMessage();
					string? errDetails = d.Location.GetErrorSourceWithContext(2, 2);
					if (errDetails != null) s += "\n" + errDetails + "\n";
					return s;
				});
			throw new Exception("Compile error:\n" + string.Join("\n", failures));
		}

		return (dllStream.ToArray(), pdbStream.ToArray());
	}

	/// <summary>
	/// Zwraca listę podstawowych referencji (mscorlib, System.Core, System.Runtime, System.Console).
	/// </summary>
	static List<MetadataReference> GetDefaultReferences() {
		// Each listed type is there only for the assembly that contains it, and Distinct drops
		// repeats when types share an assembly.
		List<MetadataReference> references = new List<MetadataReference>();

		// Find all assemblies
		Type[] types = new[] {
			typeof(object),
			typeof(Console),
			typeof(Enumerable),
			typeof(System.Runtime.AssemblyTargetedPatchBandAttribute)
        };

		// Z typów, przekonwertuj do zestawów i usuń duplikaty
		Assembly[] assemblies = types.Select(type => type.Assembly).Distinct().ToArray();
		foreach (Assembly assembly in assemblies) {
			references.Add(MetadataReference.CreateFromFile(assembly.Location));
		}

		return references;
	}
}

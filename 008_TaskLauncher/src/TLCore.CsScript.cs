/*
 * Runs a C# script from a request through the Roslyn scripting API, with a CsScriptGlobals object
 * as the script's globals. RunCsScript decodes the UTF-8 script and fills the globals from
 * [VarIn]. It then compiles and runs the script synchronously and copies the globals, which the
 * script may have changed, into [VarOut]. Compile errors and runtime exceptions return
 * TL_ScriptError, with their text in errorDetails and on the console.
 */
using System;
using System.Linq;

using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;
using TaskProcessor.Communicator;
using Utils;

namespace TaskLauncher
{
    /// <summary>
    /// The variables of a CsScript request ([VarIn] in, [VarOut] out), seen by the script as globals; tl gives the
    /// script TaskLauncher's console, log, temp folder and page count.
    /// </summary>
    public class CsScriptGlobals
    {
        public string docFilepath = "";
        public string logText = "";
        public bool result = true;
        public bool continueCurrentChain = true;
        public bool cancelCurrentDocument;
        public bool pauseRule;
        /// <summary>
        /// Built from the same request ini in RunCsScript.
        /// </summary>
        public TPScriptRunData tl;
    }

    internal partial class TLCore
    {
        /// <summary>
        /// CsScript: runs the C# script of [Query] Script (UTF-8) with the variables of [VarIn]; their values after
        /// the run go into [VarOut] of the same request.
        /// </summary>
        RC RunCsScript(IniFile ini, ref string errorDetails)
        {
            var code = ini.GetBlobRef(Tags.Ini.Query, "Script")?.FromUtf8ToUnicodeString();
            if (code.IsNullOrEmpty())
            {
                errorDetails = "No script in the request";
                return RC.ProgramArgumentError;
            }
            var g = new CsScriptGlobals
            {
                docFilepath = ini.GetString("VarIn", "docFilepath", ""),
                logText = ini.GetString("VarIn", "logText", ""),
                result = ini.GetBool("VarIn", "result", true),
                continueCurrentChain = ini.GetBool("VarIn", "continueCurrentChain", true),
                cancelCurrentDocument = ini.GetBool("VarIn", "cancelCurrentDocument", false),
                pauseRule = ini.GetBool("VarIn", "pauseRule", false),
                tl = new TPScriptRunData(ini),
            };
            // Scripts may use types from the core, LINQ, Utils and this assembly, and the listed
            // namespaces are imported so they need no using lines.
            var options = ScriptOptions.Default
                .AddReferences(typeof(object).Assembly, typeof(Enumerable).Assembly, typeof(IniFile).Assembly, typeof(TLCore).Assembly)
                .AddImports("System", "System.IO", "System.Linq", "System.Collections.Generic", "Utils");
            try
            {
                // Blocks until the script finishes; the script reads and changes the fields of g
                // directly as globals.
                CSharpScript.RunAsync(code, options, g, typeof(CsScriptGlobals)).GetAwaiter().GetResult();
            }
            catch (CompilationErrorException ex)
            {
                // Each compiler diagnostic goes on its own line of errorDetails.
                errorDetails = string.Join("\n", ex.Diagnostics.Select(d => d.ToString()));
                this.con.Error(errorDetails + "\n");
                return RC.TL_ScriptError;
            }
            catch (Exception ex)
            {
                errorDetails = ex.ToString();
                this.con.Error(errorDetails + "\n");
                return RC.TL_ScriptError;
            }
            // VarOut is written only after a successful run, and string globals the script set to
            // null are stored as empty strings.
            ini.SetString("VarOut", "docFilepath", g.docFilepath ?? "");
            ini.SetString("VarOut", "logText", g.logText ?? "");
            ini.SetBool("VarOut", "result", g.result);
            ini.SetBool("VarOut", "continueCurrentChain", g.continueCurrentChain);
            ini.SetBool("VarOut", "cancelCurrentDocument", g.cancelCurrentDocument);
            ini.SetBool("VarOut", "pauseRule", g.pauseRule);
            this.con.Ok(" Ok \n");
            return RC.Success;
        }
    }
}

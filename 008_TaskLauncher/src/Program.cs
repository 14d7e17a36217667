using System;

using TaskProcessor.Communicator;
using Utils;

namespace TaskLauncher
{
    /// <summary>
    /// The program: <c>TaskLauncher.exe &lt;request.ini&gt;</c> runs the request's [Query] Verb with the engine, writes
    /// [Result] (Retcode, ErrorDetails and the job's keys) back into the same file and exits with the RC.
    /// </summary>
    internal class tlapp
    {
        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length < 1 || args[0].IsNullOrEmpty())
            {
                Console.Error.WriteLine("Usage: TaskLauncher.exe <request.ini>");
                return (int)RC.MissingProgramArguments;
            }
            return (int)new tlapp().Run(args[0]);
        }

        internal RC Run(string iniPath)
        {
            var tlc = TLCore.Instance;
            tlc.tlapp = this;

            var ini = new IniFile();
            if (!iniPath.FileExists() || !ini.LoadFromFile(iniPath))
            {
                tlc.con.Error($"Cannot read the request \"{iniPath}\"\n");
                return RC.IniFile_Constructor_No_File;
            }

            string result = null;
            string errorDetails = null;
            RC rc;
            try
            {
                rc = tlc.Setup(ini, iniPath, ref errorDetails);
                if (rc == RC.Success)
                {
                    SetTitle(ini.GetString(Tags.Ini.Query, Tags.Ini.OwnerId));
                    rc = tlc.RunVerb(ini, ref result, ref errorDetails);
                }
            }
            catch (Exception ex)
            {
                errorDetails = ex.ToString();
                tlc.con.Error(errorDetails + "\n");
                rc = RC.TPERR_FATAL;
            }
            finally
            {
                try { tlc.Cleanup(); } catch (Exception ex) { tlc.con.Warning(ex.Message + "\n"); }
            }

            // A handler that answered has left its [Result] in ini; the others get Retcode and ErrorDetails here.
            ini.SetInt(Tags.Ini.Result, Tags.Ini.Retcode, (int)rc);
            if (rc != RC.Success && !errorDetails.IsNullOrEmpty())
                ini.SetString(Tags.Ini.Result, Tags.Ini.ErrorDetails, errorDetails.Trim());
            if (!ini.SaveToFile(iniPath))
                tlc.con.Error($"Cannot write the result into \"{iniPath}\"\n");
            tlc.con.Print($"Result: {rc.GetDescription()}\n", rc == RC.Success ? 0xFF00FF00 : 0xFFFF0000, 0xFF000000);
            return rc;
        }

        /// <summary>
        /// The console window's title names the client ("TaskLauncher … ownerId:FM-…"): the Processor ends the
        /// TaskLauncher windows its rules left behind by it. Only for a console of its own (not when the output goes
        /// to a client or a file).
        /// </summary>
        static void SetTitle(string ownerId)
        {
            if (ownerId.IsNullOrEmpty() || Console.IsOutputRedirected)
                return;
            try { Console.Title = $"{TLCore.AppName} ownerId:{ownerId}"; } catch (Exception) { }
        }

        /// <summary> Output written so far is shown at once (the console is the UI of TaskLauncher). </summary>
        internal void ForceRefreshUI()
        {
            Console.Out.Flush();
        }

        /// <summary>
        /// The window a signing dialog (certificate PIN) is shown over; a console TaskLauncher has no such window.
        /// </summary>
        internal void SetInvisibleWindowActive(bool active)
        {
        }
    }
}

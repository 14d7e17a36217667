using System;
using System.IO;

using Utils;

namespace BaseExtensionUtility
{
	public partial class Core
	{
		/// <summary>
		/// The start of every run: the command line (-options ini:"&lt;param.ini&gt;", -log:"&lt;file&gt;"), the
		/// [General] keys of param.ini (Filepath, Temp, DemoVersionText, HotFolder; Timeout is read by InitTPP),
		/// the log, the exception and exit handlers, then MainLogic.
		/// </summary>
		private RC Run1(string[] args)
		{
			AppDomain.CurrentDomain.UnhandledException += UnhandledException_Handler;
			AppDomain.CurrentDomain.ProcessExit += CurrentDomain_ProcessExit;

			cmdLine = new CmdLineWrapper(args);
			// each -options switch (RunCustomApplication adds its ini: to the user's arguments as one more)
			ScriptItem optionsItem;
			while ((optionsItem = ScriptItem.FromCmdLineItem(cmdLine.GetSwitch(options.Name))) != null)
			{
				if (!options.FromScriptItem(optionsItem, true, cmdLineWarning))
					throw new CmdLineParameterException("Bad -" + options.Name + " parameters:\n" + cmdLineWarning);
				cmdLine.DeleteSwitch(optionsItem);
			}

			ini = IniFile.FromFile(options.Ini) ?? new IniFile();
			srcFilepath = ini.GetString("General", "Filepath");
			tempFolder = ini.GetString("General", "Temp", Path.GetTempPath());
			demoText = ini.GetString("General", "DemoVersionText");
			hotFolder = ini.GetString("General", "HotFolder");

			var logFilepath = cmdLine.GetParams("log", 0) ?? ini.GetString("General", "Log", LongPath.Combine(tempFolder, appName + ".fclog"));
			if (cmdLine.HasSwitch("log"))
				cmdLine.DeleteSwitch(cmdLine.GetSwitch("log"));
			log = log2 = new LogEx(this, logFilepath);

			return MainLogic();
		}
	}
}

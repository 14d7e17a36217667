/*
 * Writes an XML log for a Core and mirrors messages to its console. The constructor opens the
 * file, throwing if that fails, then writes a header naming core.appName, so appName should be set
 * first. Close appends a footer before closing.
 */
using System;
using System.Globalization;

using Utils;

namespace BaseExtensionUtility
{
	public class LogEx : XmlLogger
	{
		internal Core core;

		public LogEx(Core core, string logFilepath, DuplicateFilenameMode dfm = 0)
		{
			this.core = core;

			Loc = Location.Temp | Location.BesideLog;

			DupFilenameMode = dfm;
			RemoveAtExit = false;
			VerbosityLevel = Verbosity.Verbose;
			// On failure the exception carries both the requested path and the reason from Open.
			if (!Open(logFilepath, out string error, out string resFilepath))
			{
				throw new Exception(string.Format("Bad open for \"{0}\":\n{1}", logFilepath, error));
			}
			PrintHeader();
		}

		public override void PrintHeader(string extra = null, string extraAppInfo = null)
		{
			if (IsOpened)
			{
				RawPrint(string.Format("<Header AppName=\"{0}\" LoggingStartTime=\"{1}\">\n</Header>\n", core.appName,
									startTime.ToString("o", CultureInfo.InvariantCulture)));
			}
		}

		public override void PrintFooter()
		{
			if (IsOpened)
			{
				RawPrint(string.Format("<Footer LoggingEndTime=\"{0}\">\nEnd of log</Footer>\n",
										DateTime.Now.ToString("o", CultureInfo.InvariantCulture)));
			}
		}

		public override void Close()
		{
			// The footer is written before base.Close so it still lands in the file.
			PrintFooter();

			base.Close();
		}

		public void Ok2(string text)
		{
			base.Ok(text);
			core.con.Ok(text + "\n");
		}
		public void Warning2(string text)
		{
			base.Warning(text);
			core.con.Warning(text + "\n");
		}
		public void Error2(string text)
		{
			base.Error(text);
			core.con.Error(text + "\n");
		}
		public void Debug2(string text)
		{
			base.Debug(text);
			core.con.Debug(text + "\n");
		}
		/// <summary>
		/// Logged at Info level like Info2, but printed to the console as plain text.
		/// </summary>
		public void Log2(string text)
		{
			base.Info(text);
			core.con.Print(text + "\n");
		}
		public void Info2(string text)
		{
			base.Info(text);
			core.con.Info(text + "\n");
		}
	}
}

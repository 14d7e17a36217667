using System;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Utils
{
	/// <summary>
	/// A program's own log: opened in a folder from a template (OpenAppLog), limited in size and
	/// continued in a next file when the limit is passed; closed files are renamed by
	/// RenameAfterClosingTemplate and only the newest HistorySize of them are kept.
	/// </summary>
	public class AppLogger : XmlLogger
	{
		public static string Def_LogFolderTemplate = "%LOCALAPPDATA%\\%APPNAME%\\Logs";
		/// <summary>Size in bytes after which the next log is started; 0: no limit.</summary>
		public static int Def_SizeLimit = 8 * 1024 * 1024;
		/// <summary>How many closed (renamed) logs are kept.</summary>
		public static int Def_HistorySize = 8;

		/// <summary>Folder of the log (environment variables and %APPNAME%, see ExpandMacros); null: Def_LogFolderTemplate.</summary>
		public string LogFolderTemplate;
		/// <summary>Subfolder(s) under the log folder, or null.</summary>
		public string Subfolders;
		public string DefaultFilenamePrefix;
		/// <summary>
		/// Name (without extension) a closed log is renamed to; the macros {*SrcFileName} (its name
		/// without extension) and {*Date(format)} (closing time) are expanded.
		/// </summary>
		public string RenameAfterClosingTemplate;
		public string AppComment;
		public int VerMajor, VerMinor;
		/// <summary>Set by LoadSetting; null: the Def_ values.</summary>
		int? sizeLimit, historySize;
		bool openingNextLog;

		public string DefaultExt => "xml";

		public AppLogger() : this(null) { }

		public AppLogger(string appName)
		{
			this.appName = appName;
			DefaultFilenamePrefix = (appName ?? "App") + "-log";
		}

		public int SizeLimit => sizeLimit ?? Def_SizeLimit;
		public int HistorySize => historySize ?? Def_HistorySize;

		/// <summary>
		/// Expands environment variables and %APPNAME% in a folder template.
		/// </summary>
		protected virtual string ExpandMacros(string template)
		{
			return Environment.ExpandEnvironmentVariables(template).Replace("%APPNAME%", appName ?? "", StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Opens FilenameTemplate (default: DefaultFilenamePrefix.DefaultExt) in the expanded
		/// LogFolderTemplate\Subfolders; a new file starts with the XML declaration.
		/// </summary>
		public bool OpenAppLog(out string errorDetails, out string errorFilepath)
		{
			var folder = ExpandMacros(LogFolderTemplate ?? Def_LogFolderTemplate);
			if (!Subfolders.IsNullOrEmpty())
				folder = LongPath.Combine(folder, Subfolders);
			if (FilenameTemplate.IsNullOrEmpty())
				FilenameTemplate = DefaultFilenamePrefix + "." + DefaultExt;
			if (!Open(folder, out errorDetails, out errorFilepath))
				return false;
			if (_file.Length == 0)
				WriteRawHeader();
			return true;
		}

		/// <summary>
		/// Reads the log folder, size limit, history size and verbosity from section of ini.
		/// </summary>
		public void LoadSetting(IniFile ini, string section)
		{
			LogFolderTemplate = ini.GetString(section, "Folder", Def_LogFolderTemplate);
			sizeLimit = ini.GetInt(section, "SizeLimit", Def_SizeLimit);
			historySize = ini.GetInt(section, "HistorySize", Def_HistorySize);
			VerbosityLevel = (IXLogger.Verbosity)ini.GetInt(section, "Verbosity", (int)VerbosityLevel);
		}

		public void SaveSetting(IniFile ini, string section)
		{
			ini.SetString(section, "Folder", LogFolderTemplate ?? Def_LogFolderTemplate);
			ini.SetInt(section, "SizeLimit", SizeLimit);
			ini.SetInt(section, "HistorySize", HistorySize);
			ini.SetInt(section, "Verbosity", (int)VerbosityLevel);
		}

		protected override string GetAppInfo()
		{
			return "Application\uE009" + appName + " " + VerMajor + "." + VerMinor + "\n" +
				(AppComment.IsNullOrEmpty() ? "" : "Comment\uE009" + AppComment + "\n");
		}

		/// <summary>
		/// Adds the installed printers to a header text, the default one marked.
		/// </summary>
		public void LogPrinterList(StringBuilder sb)
		{
			try
			{
				var printers = PrinterSettings.InstalledPrinters.Cast<string>().ToList();
				if (printers.Count == 0)
				{
					sb.Append("Printers\uE009No printer installed\n");
					return;
				}
				var def = new PrinterSettings().PrinterName;
				sb.Append(printers.Count + " printer(s) installed:\uE009\n");
				foreach (var p in printers)
					sb.Append("\uE009\"" + p + "\"" + (p == def ? " [default]" : "") + "\n");
			}
			catch (Exception e)
			{
				sb.Append("Printers\uE009" + e.Message + "\n");
			}
		}

		/// <summary>
		/// Closes the log and renames it by RenameAfterClosingTemplate (unless it is removed), keeping
		/// HistorySize closed logs.
		/// </summary>
		public override void Close()
		{
			lock (sync)
			{
				var path = Path;
				bool rename = _file is FileStream && !RemoveAtExit && !RenameAfterClosingTemplate.IsNullOrEmpty();
				base.Close();
				if (rename)
					try { RenameToHistory(path, RenameAfterClosingTemplate, DateTime.Now); } catch { }
			}
		}

		protected override void MoveToHistory(string path)
		{
			if (RenameAfterClosingTemplate.IsNullOrEmpty())
				base.MoveToHistory(path);
			else
				RenameToHistory(path, RenameAfterClosingTemplate, LongFile.GetLastWriteTime(path));
		}

		/// <summary>
		/// Renames a closed log to template (see RenameAfterClosingTemplate) in its folder, deletes the
		/// oldest closed logs beyond HistorySize and returns the new path.
		/// </summary>
		string RenameToHistory(string path, string template, DateTime time)
		{
			string dir = LongPath.GetDirectoryName(path), name = LongPath.GetFileNameWithoutExtension(path), ext = LongPath.GetExtension(path);
			var newName = Regex.Replace(template, @"\{\*Date\(([^)]*)\)\}", m => time.ToString(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture));
			newName = newName.Replace("{*SrcFileName}", name, StringComparison.OrdinalIgnoreCase);
			var newPath = GetFreeFilepath(LongPath.Combine(dir, newName + ext));
			File.Move(LongPathHelpers.GetLongPathIfNeeded(path), LongPathHelpers.GetLongPathIfNeeded(newPath));
			// Closed logs are the other files of the log's name and extension.
			var history = LongDirectory.GetFiles(dir, name + "*" + ext)
				.Where(f => !string.Equals(f, path, StringComparison.OrdinalIgnoreCase) && LongPath.GetExtension(f).Equals(ext, StringComparison.OrdinalIgnoreCase))
				.OrderByDescending(f => LongFile.GetLastWriteTime(f)).ThenByDescending(f => f, StringComparer.Ordinal)
				.Skip(Math.Max(HistorySize, 0));
			foreach (var f in history)
				try { LongFile.Delete(f); } catch { }
			return newPath;
		}

		/// <summary>
		/// Past the size limit the log is closed with its footer, renamed (by RenameAfterClosingTemplate,
		/// or "name date") and a next log of the same name is started with a header.
		/// </summary>
		protected override void AfterWrite()
		{
			if (openingNextLog || !(_file is FileStream) || SizeLimit <= 0 || _file.Length <= SizeLimit)
				return;
			openingNextLog = true;
			try
			{
				var path = Path;
				PrintFooter();
				CloseFile();
				var prevPath = RenameToHistory(path, RenameAfterClosingTemplate.IsNullOrEmpty() ? "{*SrcFileName} {*Date(yyyy-MM-dd HH-mm-ss)}" : RenameAfterClosingTemplate, DateTime.Now);
				var (mode, template) = (DupFilenameMode, FilenameTemplate);
				DupFilenameMode = DuplicateFilenameMode.Overwrite;
				FilenameTemplate = null;
				try
				{
					if (!Open(path, out _, out _))
						return;
				}
				finally
				{
					(DupFilenameMode, FilenameTemplate) = (mode, template);
				}
				WriteRawHeader();
				PrintHeader();
				AfterOpenNextLog(prevPath);
			}
			catch { }
			finally
			{
				openingNextLog = false;
			}
		}

		/// <summary>
		/// Called after a next log was started because of the size limit; prevLogFilepath is the closed
		/// one.
		/// </summary>
		protected virtual void AfterOpenNextLog(string prevLogFilepath) { }

		/// <summary>
		/// Called before the log is closed to be cleared, so that open records can be finished.
		/// </summary>
		protected virtual void BeforeCloseLogByClearLogEvent() { }
	}
}

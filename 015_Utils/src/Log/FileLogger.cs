using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Utils
{
	/// <summary>
	/// The file (or memory) behind a log: where it is opened, what happens to a file of the same name,
	/// and the raw writes. XmlLogger writes its records through it.
	/// </summary>
	public class FileLogger
	{
		/// <summary>
		/// Where the log may go. The path given to Open is always tried first (except for the memory
		/// kinds); the other flags name the folders tried in turn when it cannot be opened there.
		/// </summary>
		[Flags]
		public enum Location
		{
			/// <summary>Only the given path.</summary>
			AsIs = 0,
			/// <summary>No file: the log is kept in memory (GetRawStreamBytes).</summary>
			Memory = 0x01,
			/// <summary>As Memory: the records are cached in memory to be attached to another log.</summary>
			CacheInMem = 0x02,
			/// <summary>The given path (the folder the caller chose for the log).</summary>
			BesideLog = 0x04,
			/// <summary>Falls back to the system temp folder.</summary>
			TempFolder = 0x08,
			Temp = TempFolder,
			/// <summary>Falls back to %LOCALAPPDATA%\&lt;app&gt;.</summary>
			InLocalAppdata = 0x10,
			/// <summary>Falls back to %TEMP%\&lt;app&gt;; an existing file is not overwritten but a number added to the name.</summary>
			OurSubfolderOfTempFolderAddingNumberIfNeeded = 0x20,
			/// <summary>The given path (next to the program), then %LOCALAPPDATA%\&lt;app&gt;.</summary>
			BothAppDirAndLocalAppData = 0x40,
		}

		/// <summary>
		/// What Open does when a file of the log's name exists.
		/// </summary>
		public enum DuplicateFilenameMode
		{
			/// <summary>The file is emptied and written anew.</summary>
			Overwrite = 0,
			Overwite = Overwrite,
			/// <summary>The old content is not kept in the new log: as Overwrite.</summary>
			DoNotAddToLog = 1,
			/// <summary>New records are appended to the existing file.</summary>
			AddTail = 2,
			/// <summary>The existing file is renamed as history (see AppLogger.RenameAfterClosingTemplate), then a new one is made.</summary>
			Rename = 3,
			/// <summary>As Rename: the logs follow one another as history files.</summary>
			NormalSequence = 4,
			/// <summary>Open fails.</summary>
			Deny = 5,
			/// <summary>The new log gets the first free name "name (N).ext".</summary>
			AppendIndex = 6,
			AddNumber = 7,
		}

		public Location Loc;
		public DuplicateFilenameMode DupFilenameMode;
		/// <summary>When set, the file is deleted by Close.</summary>
		public bool RemoveAtExit;
		/// <summary>
		/// When set, Open takes a folder and the log is the file of this name in it.
		/// </summary>
		public string FilenameTemplate;
		/// <summary>Time the log was opened.</summary>
		public DateTime startTime;

		/// <summary>The open log file, or the memory stream of a memory log.</summary>
		protected internal Stream _file;
		/// <summary>
		/// Identifies the current file content for Rec.TryOverwriteWithSpaces: set at each open, clear
		/// (ForceSetFileCreationTime) and next log.
		/// </summary>
		protected long fileCreationTime;
		protected readonly object sync = new object();
		/// <summary>Name used for the app subfolders of the fallback locations.</summary>
		protected string appName;

		/// <summary>Full path of the open log file; "" for a memory log.</summary>
		public string Path { get; protected set; }

		public bool IsOpened => _file != null;

		protected bool IsMemory => (Loc & (Location.Memory | Location.CacheInMem)) != 0;

		/// <summary>
		/// Opens the log at path (a folder when FilenameTemplate is set) or, failing that, in the
		/// fallback locations of Loc. errorFilepath is the path first tried, errorDetails why it (and
		/// the fallbacks) failed.
		/// </summary>
		public virtual bool Open(string path, out string errorDetails, out string errorFilepath)
		{
			errorDetails = null;
			lock (sync)
			{
				CloseFileAndRemoveIfAsked();
				startTime = DateTime.Now;
				fileCreationTime = startTime.ToBinary();
				if (IsMemory)
				{
					errorFilepath = "";
					Path = "";
					_file = new MemoryStream();
					return true;
				}
				if (!FilenameTemplate.IsNullOrEmpty())
					path = LongPath.Combine(path, FilenameTemplate);
				errorFilepath = path;
				var errors = new StringBuilder();
				foreach (var candidate in GetCandidatePaths(path))
				{
					try
					{
						if (TryOpenFile(candidate, errors))
							return true;
					}
					catch (Exception e)
					{
						errors.Append("\"" + candidate + "\": " + e.Message + "\n");
					}
				}
				errorDetails = errors.ToString();
				return false;
			}
		}

		IEnumerable<string> GetCandidatePaths(string path)
		{
			yield return path;
			string name = LongPath.GetFileName(path);
			string app = appName ?? System.Diagnostics.Process.GetCurrentProcess().ProcessName;
			if ((Loc & (Location.InLocalAppdata | Location.BothAppDirAndLocalAppData)) != 0)
				yield return LongPath.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), app, name);
			if ((Loc & Location.TempFolder) != 0)
				yield return LongPath.Combine(System.IO.Path.GetTempPath(), name);
			if ((Loc & Location.OurSubfolderOfTempFolderAddingNumberIfNeeded) != 0)
				yield return LongPath.Combine(System.IO.Path.GetTempPath(), app, name);
		}

		bool TryOpenFile(string path, StringBuilder errors)
		{
			var dir = LongPath.GetDirectoryName(path);
			if (!dir.IsNullOrEmpty())
				Directory.CreateDirectory(LongPathHelpers.GetLongPathIfNeeded(dir));
			var mode = FileMode.Create;
			if (LongFile.Exists(path))
			{
				switch (DupFilenameMode)
				{
				case DuplicateFilenameMode.Deny:
					errors.Append("\"" + path + "\": the file exists\n");
					return false;
				case DuplicateFilenameMode.AddTail:
					mode = FileMode.Open;
					break;
				case DuplicateFilenameMode.Rename:
				case DuplicateFilenameMode.NormalSequence:
					MoveToHistory(path);
					break;
				case DuplicateFilenameMode.AppendIndex:
				case DuplicateFilenameMode.AddNumber:
					path = GetFreeFilepath(path);
					break;
				default:
					if ((Loc & Location.OurSubfolderOfTempFolderAddingNumberIfNeeded) != 0)
						path = GetFreeFilepath(path);
					break;
				}
			}
			_file = LongFile.Open(path, mode, FileAccess.Write, FileShare.Read);
			_file.Seek(0, SeekOrigin.End);
			Path = path;
			return true;
		}

		/// <summary>
		/// path, or "name (N).ext" with the first N for which no file exists.
		/// </summary>
		internal static string GetFreeFilepath(string path)
		{
			if (!LongFile.Exists(path))
				return path;
			string dir = LongPath.GetDirectoryName(path), name = LongPath.GetFileNameWithoutExtension(path), ext = LongPath.GetExtension(path);
			for (int i = 1; ; i++)
			{
				var p = LongPath.Combine(dir, name + " (" + i + ")" + ext);
				if (!LongFile.Exists(p))
					return p;
			}
		}

		/// <summary>
		/// Moves an existing log file out of the way before a new one of its name is made (Rename
		/// mode); AppLogger gives it its history name.
		/// </summary>
		protected virtual void MoveToHistory(string path)
		{
			File.Move(LongPathHelpers.GetLongPathIfNeeded(path), LongPathHelpers.GetLongPathIfNeeded(GetFreeFilepath(path)));
		}

		/// <summary>
		/// Closes the log; the file is deleted when RemoveAtExit is set (also when Open replaces it).
		/// </summary>
		public virtual void Close()
		{
			lock (sync)
				CloseFileAndRemoveIfAsked();
		}

		void CloseFileAndRemoveIfAsked()
		{
			var path = Path;
			bool wasFile = _file is FileStream;
			CloseFile();
			if (wasFile && RemoveAtExit)
				try { LongFile.Delete(path); } catch { }
		}

		protected void CloseFile()
		{
			if (_file == null)
				return;
			try { _file.Dispose(); } catch { }
			_file = null;
		}

		/// <summary>
		/// Writes text as it is (UTF-8) at the end of the log.
		/// </summary>
		public virtual void RawPrint(string text)
		{
			if (text.IsNullOrEmpty())
				return;
			WriteBytes(Encoding.UTF8.GetBytes(text), out _);
		}

		/// <summary>
		/// Appends bytes to the log and returns where they start; false when the log is not open or
		/// the write failed.
		/// </summary>
		protected bool WriteBytes(byte[] bytes, out long pos)
		{
			pos = -1;
			lock (sync)
			{
				if (_file == null)
					return false;
				try
				{
					pos = _file.Seek(0, SeekOrigin.End);
					_file.Write(bytes, 0, bytes.Length);
					_file.Flush();
				}
				catch
				{
					return false;
				}
				AfterWrite();
				return true;
			}
		}

		/// <summary>
		/// Called (under the lock) after each write to the log.
		/// </summary>
		protected virtual void AfterWrite() { }

		/// <summary>
		/// The whole content of the log; null when it is not open or empty.
		/// </summary>
		public byte[] GetRawStreamBytes()
		{
			lock (sync)
			{
				if (_file == null || _file.Length == 0)
					return null;
				if (_file is MemoryStream ms)
					return ms.ToArray();
				using (var fs = LongFile.Open(Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				{
					var bytes = new byte[fs.Length];
					int n = 0, r;
					while (n < bytes.Length && (r = fs.Read(bytes, n, bytes.Length - n)) > 0)
						n += r;
					return bytes;
				}
			}
		}

		/// <summary>
		/// Runs action with the log locked, so no record is written in between.
		/// </summary>
		public void ThreadSafeFileIOAction(Action action)
		{
			lock (sync)
				action();
		}

		/// <summary>
		/// Marks the file content as new (after it was emptied): its creation time becomes now, and
		/// records written before can no longer be overwritten through their stored position.
		/// </summary>
		public void ForceSetFileCreationTime()
		{
			var now = DateTime.Now;
			fileCreationTime = now.ToBinary();
			if (_file is FileStream)
				LongFile.TrySetCreationTime(Path, now);
		}
	}
}

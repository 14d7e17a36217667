using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Utils
{
	/// <summary>
	/// File and folder operations on path strings, for paths of any length. The plain forms return false on failure;
	/// the *_Logged forms also write the reason as an error record, after the optional title.
	/// </summary>
	public static class FSExtensions
	{
		/// <summary>
		/// What a copy does when the target file exists.
		/// </summary>
		public enum CopyFileMode
		{
			/// <summary>The copy fails.</summary>
			NoOverwrite,
			/// <summary>The target is replaced (a read-only target too).</summary>
			Overwrite,
			/// <summary>The target is kept and the copy counts as done.</summary>
			Skip,
			/// <summary>The copy gets a free name: "name (1).ext", "name (2).ext" ...</summary>
			AddUnique,
			overwrite = Overwrite,
			Default = Overwrite,
			RewriteOrFail = Overwrite,
			CreateNewFile = Overwrite,
			NoExtras = Overwrite,
		}

		static string P(string path) => LongPathHelpers.ToFs(path);

		static readonly char[] separators = { '\\', '/' };

		static void LogError(XmlLogger log, string title, string text)
		{
			log?.Error(title.IsNullOrEmpty() ? text : title + ": " + text);
		}

		#region existence, size, attributes

		public static bool FileExists(this string path) => File.Exists(P(path));

		public static bool FolderExists(this string path) => Directory.Exists(P(path));

		/// <summary>
		/// True when the folder exists and holds at least one file, in it or in a subfolder.
		/// </summary>
		public static bool FolderExistsAndContainsFiles(this string path)
			=> path.FolderExists() && Directory.EnumerateFiles(P(path), "*", SearchOption.AllDirectories).Any();

		/// <summary>
		/// The file size in bytes, or -1 when the file cannot be read.
		/// </summary>
		public static long GetFileLength(this string path)
		{
			try
			{
				return new FileInfo(P(path)).Length;
			}
			catch (Exception)
			{
				return -1;
			}
		}

		/// <summary>
		/// The attributes, or (FileAttributes)(-1) when they cannot be read.
		/// </summary>
		public static FileAttributes GetFileAttributes(string path)
		{
			try
			{
				return File.GetAttributes(P(path));
			}
			catch (Exception)
			{
				return (FileAttributes)(-1);
			}
		}

		public static bool SetFileAttributes(string path, FileAttributes attributes)
		{
			try
			{
				File.SetAttributes(P(path), attributes);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// True when another handle keeps the file from being opened exclusively (for reading, or for writing with writeAccess).
		/// A missing file is not locked.
		/// </summary>
		public static bool IsFileLocked(this string path, bool writeAccess = false)
		{
			try
			{
				using (new FileStream(P(path), FileMode.Open, writeAccess ? FileAccess.ReadWrite : FileAccess.Read, FileShare.None)) { }
				return false;
			}
			catch (FileNotFoundException)
			{
				return false;
			}
			catch (DirectoryNotFoundException)
			{
				return false;
			}
			catch (IOException)
			{
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// True when a file can be created (and removed) in the folder.
		/// </summary>
		public static bool IsFolderWritable(this string folder)
		{
			string probe = LongPath.Combine(folder, "~wr" + Guid.NewGuid().ToString("N") + ".tmp");
			try
			{
				using (new FileStream(P(probe), FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose)) { }
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Total and free bytes of the drive that holds the path.
		/// </summary>
		public static bool TryGetDriveCapacity(string path, out ulong total, out ulong free)
		{
			total = free = 0;
			try
			{
				string full = Path.GetFullPath(P(path));
				// the drive with the longest root that holds the path (on Linux: the mount point)
				DriveInfo drive = DriveInfo.GetDrives()
					.Where(d => full.StartsWith(d.Name, LongPath.IsWindows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
					.OrderByDescending(d => d.Name.Length)
					.FirstOrDefault();
				if (drive == null || !drive.IsReady) return false;
				total = (ulong)drive.TotalSize;
				free = (ulong)drive.AvailableFreeSpace;
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		#endregion

		#region path strings

		/// <summary>
		/// The extension without its dot, in lower case ("" when there is none).
		/// </summary>
		public static string GetExtLower(this string path) => LongPath.GetExtension(path).TrimStart('.').ToLowerInvariant();

		/// <summary>
		/// The path with a separator at its end.
		/// </summary>
		public static string AppendTrailingSlash(this string path)
		{
			if (path.IsNullOrEmpty() || LongPath.IsSeparator(path[path.Length - 1])) return path;
			return path + Path.DirectorySeparatorChar;
		}

		/// <summary>
		/// The full path with the system separators, "." and ".." resolved and no trailing separator (except a root's).
		/// </summary>
		public static string NormalizePath(this string path)
		{
			string p = LongPathHelpers.FromFs(Path.GetFullPath(P(path)));
			int root = LongPath.RootLength(p), n = p.Length;
			while (n > root && LongPath.IsSeparator(p[n - 1])) n--;
			return p.Substring(0, n);
		}

		static StringComparison PathComparison => LongPath.IsWindows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

		/// <summary>
		/// True when both paths name the same place (case is ignored on Windows).
		/// </summary>
		public static bool IsPathEquals(this string path1, string path2)
		{
			if (path1.IsNullOrEmpty() || path2.IsNullOrEmpty()) return false;
			try
			{
				return string.Equals(path1.NormalizePath(), path2.NormalizePath(), PathComparison);
			}
			catch (Exception)
			{
				// not a valid path: only the same text is the same path
				return string.Equals(path1, path2, PathComparison);
			}
		}

		/// <summary>
		/// True when the path is the folder or lies below it.
		/// </summary>
		public static bool IsSubfolderOf(this string path, string folder)
		{
			if (path.IsNullOrEmpty() || folder.IsNullOrEmpty()) return false;
			string p = path.NormalizePath(), f = folder.NormalizePath();
			return string.Equals(p, f, PathComparison) || p.StartsWith(f.AppendTrailingSlash(), PathComparison);
		}

		/// <summary>
		/// The parent folder, or null when there is none.
		/// </summary>
		public static string GetPrevLevelFolder(this string path)
		{
			if (path == null) return null;
			string parent = LongPath.GetDirectoryName(path.TrimEnd(separators));
			return parent.IsNullOrEmpty() ? null : parent;
		}

		/// <summary>
		/// The parts of a relative path: "a\b\c" gives { "a", "b", "c" }.
		/// </summary>
		public static string[] GetAllSubPaths(this string path) => path.Split(separators, StringSplitOptions.RemoveEmptyEntries);

		static readonly char[] invalidFilenameChars = "<>:\"/\\|?*".ToCharArray();

		/// <summary>
		/// The name with the characters Windows does not allow in a file name (and control characters) replaced,
		/// and without trailing dots and spaces.
		/// </summary>
		public static string MakeSafeFilename(this string filename, char replacement = '_')
		{
			var chars = filename.ToCharArray();
			for (int i = 0; i < chars.Length; i++)
				if (chars[i] < ' ' || Array.IndexOf(invalidFilenameChars, chars[i]) >= 0)
					chars[i] = replacement;
			return new string(chars).TrimEnd('.', ' ');
		}

		static readonly char[] invalidPathChars = "<>\"|?*".ToCharArray();

		/// <summary>
		/// The path with the characters Windows does not allow in a path (and control characters) replaced;
		/// when any was, the description and the original path go to the debug trace.
		/// </summary>
		public static string EscapeInvalidPathChars(this string path, string description, char replacement)
		{
			var chars = path.ToCharArray();
			bool changed = false;
			for (int i = 0; i < chars.Length; i++)
				if (chars[i] < ' ' || Array.IndexOf(invalidPathChars, chars[i]) >= 0)
				{
					chars[i] = replacement;
					changed = true;
				}
			if (changed) Trace.WriteLine(description + ": \"" + path + "\"");
			return new string(chars);
		}

		static readonly string[] pathMacros = { "TEMP", "LOCALAPPDATA", "APPDATA", "ALLUSERSPROFILE", "USERPROFILE" };

		/// <summary>
		/// Puts the macro in place of the folder at the start of the path. Without a folder, the known
		/// environment folders (%TEMP%, %LOCALAPPDATA%, %APPDATA%, %ALLUSERSPROFILE%, %USERPROFILE%) are tried,
		/// the longest first; Environment.ExpandEnvironmentVariables turns the result back.
		/// </summary>
		public static string ShortenPathUsingMacros(this string path, string folder = null, string macro = null)
		{
			if (path.IsNullOrEmpty()) return path;
			if (folder != null)
				return ReplaceFolderPrefix(path, folder, macro);
			foreach (var m in pathMacros
				.Select(name => new { name, value = Environment.GetEnvironmentVariable(name) })
				.Where(x => !x.value.IsNullOrEmpty())
				.OrderByDescending(x => x.value.Length))
			{
				string s = ReplaceFolderPrefix(path, m.value, "%" + m.name + "%");
				if (!ReferenceEquals(s, path)) return s;
			}
			return path;
		}

		static string ReplaceFolderPrefix(string path, string folder, string macro)
		{
			folder = folder.TrimEnd(separators);
			if (folder.Length == 0 || !path.StartsWith(folder, StringComparison.OrdinalIgnoreCase)) return path;
			if (path.Length > folder.Length && !LongPath.IsSeparator(path[folder.Length])) return path;
			return macro + path.Substring(folder.Length);
		}

		#endregion

		#region unique names

		/// <summary>
		/// The path itself when no file or folder has it; else "name (1).ext", "name (2).ext" ... the first free one.
		/// </summary>
		public static string MakeFilenameUnique(string filepath)
		{
			if (!filepath.FileExists() && !filepath.FolderExists()) return filepath;
			string dir = LongPath.GetDirectoryName(filepath);
			string name = LongPath.GetFileNameWithoutExtension(filepath), ext = LongPath.GetExtension(filepath);
			for (int i = 1; ; i++)
			{
				string p = LongPath.Combine(dir, name + " (" + i + ")" + ext);
				if (!p.FileExists() && !p.FolderExists()) return p;
			}
		}

		/// <summary>
		/// A free path "folder\name.ext" (ext without its dot) in the folder; see MakeFilenameUnique.
		/// </summary>
		public static string GetUniqueFilepath(this string folder, string name, string ext)
			=> MakeFilenameUnique(LongPath.Combine(folder, ext.IsNullOrEmpty() ? name : name + "." + ext.TrimStart('.')));

		/// <summary>
		/// A new folder path "parent\prefix_xxxxxxxxxxxx" that does not exist yet; created when create is set.
		/// </summary>
		public static string GetUniqueFolder(this string parent, string prefix, bool create = true)
			=> NewFolder(parent, () => prefix + "_" + Guid.NewGuid().ToString("N").Substring(0, 12), create);

		/// <summary>
		/// As GetUniqueFolder, named prefix + 8 hex digits of a random 32-bit number.
		/// </summary>
		public static string GetUniqueFolder_Uid32(string parent, string prefix, bool create)
			=> NewFolder(parent, () => prefix + ((uint)Guid.NewGuid().GetHashCode()).ToString("x8"), create);

		static string NewFolder(string parent, Func<string> name, bool create)
		{
			string path;
			do path = LongPath.Combine(parent, name());
			while (path.FolderExists() || path.FileExists());
			if (create) path.CreateFolder();
			return path;
		}

		#endregion

		#region create, delete

		static bool Try(Action action, out string error)
		{
			try
			{
				action();
				error = null;
				return true;
			}
			catch (Exception ex)
			{
				error = ex.Message;
				return false;
			}
		}

		static bool TryCreateFolder(string path, out string error)
		{
			if (path.IsNullOrEmpty())
			{
				error = "empty folder path";
				return false;
			}
			return Try(() => Directory.CreateDirectory(P(path)), out error);
		}

		/// <summary>
		/// Creates the folder with its missing parents; true when it exists afterwards.
		/// </summary>
		public static bool CreateFolder(this string path) => TryCreateFolder(path, out _);

		public static bool CreateFolder_Logged(this string path, XmlLogger log, string title = null)
		{
			if (TryCreateFolder(path, out string error)) return true;
			LogError(log, title, "Create folder \"" + path + "\" failed: " + error);
			return false;
		}

		static bool TryDeleteFile(string path, out string error)
		{
			return Try(() =>
			{
				string p = P(path);
				if (!File.Exists(p)) return;
				var a = File.GetAttributes(p);
				if ((a & FileAttributes.ReadOnly) != 0) File.SetAttributes(p, a & ~FileAttributes.ReadOnly);
				File.Delete(p);
			}, out error);
		}

		/// <summary>
		/// Deletes the file (a read-only one too); true when it is gone (or was not there).
		/// </summary>
		public static bool DeleteFile(this string path) => TryDeleteFile(path, out _);

		public static bool DeleteFile_Logged(this string path, XmlLogger log, string title = null)
		{
			if (TryDeleteFile(path, out string error)) return true;
			LogError(log, title, "Delete file \"" + path + "\" failed: " + error);
			return false;
		}

		/// <summary>
		/// Deletes the files of the folder (not of subfolders) whose names match the mask; true when all went.
		/// </summary>
		public static bool DeleteFiles(this string folder, string mask)
		{
			bool ok = true;
			foreach (string f in LongDirectory.GetFiles(folder, mask))
				ok &= f.DeleteFile();
			return ok;
		}

		static void ClearReadOnly(string fsFolder)
		{
			foreach (string f in Directory.EnumerateFiles(fsFolder, "*", SearchOption.AllDirectories))
			{
				var a = File.GetAttributes(f);
				if ((a & FileAttributes.ReadOnly) != 0) File.SetAttributes(f, a & ~FileAttributes.ReadOnly);
			}
		}

		static bool TryDeleteFolder(string path, bool recursive, out string error)
		{
			return Try(() =>
			{
				string p = P(path);
				if (!Directory.Exists(p)) return;
				if (recursive) ClearReadOnly(p);
				Directory.Delete(p, recursive);
			}, out error);
		}

		/// <summary>
		/// Deletes the folder with all it holds; true when it is gone (or was not there).
		/// </summary>
		public static bool DeleteFolder(this string path) => TryDeleteFolder(path, true, out _);

		/// <summary>
		/// Deletes the folder; without recursive only an empty one.
		/// </summary>
		public static bool DeleteFolder_Logged(this string path, bool recursive, XmlLogger log, string title = null)
		{
			if (TryDeleteFolder(path, recursive, out string error)) return true;
			LogError(log, title, "Delete folder \"" + path + "\" failed: " + error);
			return false;
		}

		static bool TryEmptyFolder(string path, bool withSubfolders, out string error)
		{
			return Try(() =>
			{
				string p = P(path);
				if (!Directory.Exists(p)) return;
				foreach (string f in Directory.GetFiles(p))
				{
					if (!TryDeleteFile(LongPathHelpers.FromFs(f), out string e)) throw new IOException(e);
				}
				if (withSubfolders)
					foreach (string d in Directory.GetDirectories(p))
					{
						ClearReadOnly(d);
						Directory.Delete(d, true);
					}
			}, out error);
		}

		/// <summary>
		/// Deletes all files and subfolders of the folder and keeps the folder.
		/// </summary>
		public static bool EmptyFolder(this string path) => TryEmptyFolder(path, true, out _);

		/// <summary>
		/// Deletes the files of the folder, and its subfolders when withSubfolders is set; keeps the folder.
		/// </summary>
		public static bool EmptyFolder_Logged(this string path, bool withSubfolders, XmlLogger log, string title = null)
		{
			if (TryEmptyFolder(path, withSubfolders, out string error)) return true;
			LogError(log, title, "Empty folder \"" + path + "\" failed: " + error);
			return false;
		}

		/// <summary>
		/// Deletes every subfolder that holds no file (at any depth); the folder itself stays.
		/// </summary>
		public static bool DeleteAllEmptySubFolders_Logged(this string path, XmlLogger log, string title = null)
		{
			bool ok = true;
			foreach (string d in LongDirectory.GetDirectories(path, "*", SearchOption.AllDirectories).OrderByDescending(d => d.Length))
			{
				if (Directory.EnumerateFileSystemEntries(P(d)).Any()) continue;
				ok &= d.DeleteFolder_Logged(false, log, title);
			}
			return ok;
		}

		#endregion

		#region copy, move, rename

		/// <summary>
		/// The copy mode for a user's existing-file setting: Skip keeps the target, Overwrite and ReplaceOld replace it,
		/// the others give the copy a free name.
		/// </summary>
		public static CopyFileMode ExistingFileMode2CopyFileMode(ExistingFileMode mode)
		{
			if (mode == ExistingFileMode.Skip) return CopyFileMode.Skip;
			if (mode == ExistingFileMode.Overwrite || mode == ExistingFileMode.ReplaceOld) return CopyFileMode.Overwrite;
			return CopyFileMode.AddUnique;
		}

		/// <summary>
		/// Applies the mode to an existing target: false to fail, done when nothing is left to do; target may change (AddUnique).
		/// </summary>
		static bool PrepareTarget(ref string dst, CopyFileMode mode, out bool done, out string error)
		{
			done = false;
			error = null;
			if (!dst.FileExists()) return true;
			switch (mode)
			{
				case CopyFileMode.NoOverwrite:
					error = "the target file exists";
					return false;
				case CopyFileMode.Skip:
					done = true;
					return true;
				case CopyFileMode.AddUnique:
					dst = MakeFilenameUnique(dst);
					return true;
				default:
					return TryDeleteFile(dst, out error);
			}
		}

		static bool TryCopyFile(string src, string dst, CopyFileMode mode, out string error)
		{
			if (src.IsPathEquals(dst))
			{
				error = null;
				return true;
			}
			if (!src.FileExists())
			{
				error = "the source file does not exist";
				return false;
			}
			if (!PrepareTarget(ref dst, mode, out bool done, out error)) return false;
			if (done) return true;
			return Try(() => File.Copy(P(src), P(dst), false), out error);
		}

		/// <summary>
		/// Copies the file; mode says what happens to an existing target.
		/// </summary>
		public static bool CopyFile(this string src, string dst, CopyFileMode mode = CopyFileMode.Default) => TryCopyFile(src, dst, mode, out _);

		public static bool CopyFile_Logged(this string src, string dst, CopyFileMode mode, XmlLogger log2, string title = null)
		{
			if (TryCopyFile(src, dst, mode, out string error)) return true;
			LogError(log2, title, "Copy \"" + src + "\" to \"" + dst + "\" failed: " + error);
			return false;
		}

		static bool TryMoveFile(string src, string dst, CopyFileMode mode, out string error)
		{
			if (src.IsPathEquals(dst))
			{
				// a change in letter case only: File.Move renames it
				return Try(() => { if (src != dst) File.Move(P(src), P(dst)); }, out error);
			}
			if (!src.FileExists())
			{
				error = "the source file does not exist";
				return false;
			}
			// AutoRename: the existing target moves aside to a free name, so the file lands at dst (Edit's Rename goes on with dst)
			if (mode == CopyFileMode.AddUnique && dst.FileExists() && !TryMoveFile(dst, MakeFilenameUnique(dst), mode, out error)) return false;
			if (!PrepareTarget(ref dst, mode, out bool done, out error)) return false;
			if (done) return true;
			return Try(() => File.Move(P(src), P(dst)), out error);
		}

		/// <summary>
		/// Moves the file, replacing an existing target.
		/// </summary>
		public static bool MoveFile(string src, string dst) => TryMoveFile(src, dst, CopyFileMode.Overwrite, out _);

		public static bool MoveFile_Logged(string src, string dst, XmlLogger log, string title = null)
		{
			if (TryMoveFile(src, dst, CopyFileMode.Overwrite, out string error)) return true;
			LogError(log, title, "Move \"" + src + "\" to \"" + dst + "\" failed: " + error);
			return false;
		}

		/// <summary>
		/// Renames (moves) the file; mode says what happens to an existing target (see ExistingFileMode2CopyFileMode;
		/// AutoRename gives the existing target a free name). Without a mode an existing target is replaced. Not an extension method, so that
		/// "using static Utils.FSExtensions" callers reach it by its name; the extension form is FileExtensions.RenameFile.
		/// </summary>
		public static bool RenameFile(string src, string dst, ExistingFileMode mode = ExistingFileMode.Overwrite)
			=> TryMoveFile(src, dst, ExistingFileMode2CopyFileMode(mode), out _);

		public static bool RenameFile_Logged(this string src, string dst, ExistingFileMode mode, XmlLogger log, string title = null)
		{
			if (TryMoveFile(src, dst, ExistingFileMode2CopyFileMode(mode), out string error)) return true;
			LogError(log, title, "Rename \"" + src + "\" to \"" + dst + "\" failed: " + error);
			return false;
		}

		#endregion
	}
}

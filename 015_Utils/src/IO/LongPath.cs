using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;

namespace Utils
{
	/// <summary>
	/// Path string operations without the MAX_PATH limit. Both '\' and '/' count as separators, so the
	/// Windows-style paths of settings and callers also split right under Mono on Linux.
	/// </summary>
	public static class LongPath
	{
		internal static readonly bool IsWindows = Path.DirectorySeparatorChar == '\\';

		internal static bool IsSeparator(char c) => c == '\\' || c == '/';

		/// <summary>
		/// Length of the root: "\\?\C:\", "\\?\UNC\server\share\", "\\server\share\", "C:\", "C:", "\" or "/"; 0 for a relative path.
		/// </summary>
		internal static int RootLength(string path)
		{
			int i = 0;
			bool unc = false;
			if (path.StartsWith(@"\\?\"))
			{
				i = 4;
				if (path.Length >= 8 && string.Compare(path, 4, @"UNC\", 0, 4, StringComparison.OrdinalIgnoreCase) == 0)
				{
					i = 8;
					unc = true;
				}
			}
			else if (path.Length >= 2 && IsSeparator(path[0]) && IsSeparator(path[1]))
			{
				i = 2;
				unc = true;
			}
			if (unc)
			{
				// server and share
				for (int part = 0; part < 2; part++)
				{
					while (i < path.Length && !IsSeparator(path[i])) i++;
					if (part == 0 && i < path.Length) i++;
				}
				return i < path.Length ? i + 1 : i;
			}
			if (path.Length >= i + 2 && path[i + 1] == ':' && char.IsLetter(path[i]))
				return path.Length >= i + 3 && IsSeparator(path[i + 2]) ? i + 3 : i + 2;
			if (i == 0 && path.Length > 0 && IsSeparator(path[0]))
				return 1;
			return i;
		}

		static int LastSeparator(string path)
		{
			for (int i = path.Length - 1; i >= 0; i--)
				if (IsSeparator(path[i])) return i;
			return -1;
		}

		/// <summary>
		/// Joins the parts with the system separator; a rooted part starts the result anew, null or empty parts are skipped.
		/// </summary>
		public static string Combine(params string[] paths)
		{
			string result = "";
			foreach (string p in paths)
			{
				if (string.IsNullOrEmpty(p)) continue;
				if (result.Length == 0 || RootLength(p) > 0)
					result = p;
				else if (IsSeparator(result[result.Length - 1]) || (result.Length == 2 && result[1] == ':'))
					result += p;
				else
					result += Path.DirectorySeparatorChar + p;
			}
			return result;
		}

		/// <summary>
		/// The part after the last separator (as Path.GetFileName).
		/// </summary>
		public static string GetFileName(string path)
		{
			if (path == null) return null;
			int i = Math.Max(LastSeparator(path), RootLength(path) - 1);
			return path.Substring(i + 1);
		}

		/// <summary>
		/// The folder part without trailing separators; null for a root or null path, "" for a bare file name (as Path.GetDirectoryName).
		/// </summary>
		public static string GetDirectoryName(string path)
		{
			if (path == null) return null;
			int root = RootLength(path);
			if (path.Length <= root) return null;
			int i = LastSeparator(path);
			if (i < root) return path.Substring(0, root);
			while (i > root && IsSeparator(path[i - 1])) i--;
			return path.Substring(0, i);
		}

		public static string GetFileNameWithoutExtension(string path)
		{
			string name = GetFileName(path);
			if (name == null) return null;
			int dot = name.LastIndexOf('.');
			return dot < 0 ? name : name.Substring(0, dot);
		}

		/// <summary>
		/// The extension with its dot, or "" (as Path.GetExtension).
		/// </summary>
		public static string GetExtension(string path)
		{
			string name = GetFileName(path);
			if (name == null) return null;
			int dot = name.LastIndexOf('.');
			return dot < 0 || dot == name.Length - 1 ? "" : name.Substring(dot);
		}

		/// <summary>
		/// The user's temp folder, without a trailing separator.
		/// </summary>
		public static string GetTempPath()
		{
			string p = Path.GetTempPath();
			int root = RootLength(p);
			int n = p.Length;
			while (n > root && IsSeparator(p[n - 1])) n--;
			return p.Substring(0, n);
		}

		/// <summary>
		/// True on Windows when the path is too long for the plain Win32 calls (they need the "\\?\" form); never on Linux.
		/// </summary>
		public static bool IsPathLong(string path) => IsWindows && path != null && path.Length >= LongPathHelpers.MaxShortPath;
	}

	/// <summary>
	/// The "\\?\" long-path form of Windows paths.
	/// </summary>
	public static class LongPathHelpers
	{
		/// <summary>
		/// Win32 calls fail at MAX_PATH (260) for files and at 248 for folders.
		/// </summary>
		internal const int MaxShortPath = 248;

		/// <summary>
		/// The path in "\\?\" form ("\\?\UNC\server\share\..." for UNC paths), with '/' turned into '\'.
		/// </summary>
		public static string GetWin32LongPath(string path)
		{
			if (string.IsNullOrEmpty(path)) return "";
			path = path.Replace('/', '\\');
			if (path.StartsWith(@"\\?\")) return path;
			if (path.StartsWith(@"\\")) return @"\\?\UNC\" + path.Substring(2);
			return @"\\?\" + path;
		}

		/// <summary>
		/// On Windows, the "\\?\" form of a long absolute path; any other path as it is.
		/// </summary>
		public static string GetLongPathIfNeeded(string path)
		{
			if (LongPath.IsPathLong(path) && !path.StartsWith(@"\\?\") && LongPath.RootLength(path) > 2)
				return GetWin32LongPath(path);
			return path;
		}

		public static void ThrowWin32Exception()
		{
			throw new Win32Exception(Marshal.GetLastWin32Error());
		}

		/// <summary>
		/// The path to hand to System.IO: the long form where Windows needs it; on Linux '\' becomes '/'.
		/// </summary>
		internal static string ToFs(string path)
		{
			if (path == null) return null;
			return LongPath.IsWindows ? GetLongPathIfNeeded(path) : path.Replace('\\', '/');
		}

		/// <summary>
		/// A path System.IO returned, without the "\\?\" prefix that ToFs added.
		/// </summary>
		internal static string FromFs(string path)
		{
			if (path == null || !path.StartsWith(@"\\?\")) return path;
			if (path.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)) return @"\\" + path.Substring(8);
			return path.Substring(4);
		}
	}
}

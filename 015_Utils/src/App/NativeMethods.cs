/*
 * Declares Win32 functions and structures for window, file and string calls, plus IsWindows, which
 * the other classes check before taking a Windows-only path. RtlZeroMemory is managed code on
 * every platform. StrCmpLogicalW and PathIsRelativeW call shlwapi only on Windows and use a
 * managed equivalent elsewhere.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Utils
{
	/// <summary>
	/// Win32 API declarations (user32, kernel32, shlwapi). Window functions only work on Windows;
	/// RtlZeroMemory, StrCmpLogicalW and PathIsRelativeW also work elsewhere (managed code outside Windows).
	/// </summary>
	public static class NativeMethods
	{
		/// <summary>
		/// Only the Win32NT platform counts as Windows; the value is computed once, when the type
		/// is initialized.
		/// </summary>
		internal static readonly bool IsWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;

		public delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

		/// <summary>
		/// Sequential layout with Unicode strings matches the wide-character native structure; the
		/// two strings are fixed inline buffers of 260 and 14 characters, so the struct has a fixed
		/// size.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct WIN32_FIND_DATA
		{
			public uint dwFileAttributes;
			public System.Runtime.InteropServices.ComTypes.FILETIME ftCreationTime;
			public System.Runtime.InteropServices.ComTypes.FILETIME ftLastAccessTime;
			public System.Runtime.InteropServices.ComTypes.FILETIME ftLastWriteTime;
			public uint nFileSizeHigh;
			public uint nFileSizeLow;
			public uint dwReserved0;
			public uint dwReserved1;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
			public string cFileName;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
			public string cAlternateFileName;
		}

		/// <summary>
		/// SetLastError = true lets callers read the Win32 error through Marshal.GetLastWin32Error
		/// after a failed call.
		/// </summary>
		[DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

		[DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string lpszClass, string lpszWindow);

		[DllImport("user32.dll")]
		public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		public static extern bool PostMessage(IntPtr hWnd, int msg, int wParam, int lParam);

		[DllImport("user32.dll")]
		public static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

		[DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

		[DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern int GetWindowTextLength(IntPtr hWnd);

		[DllImport("user32.dll", SetLastError = true)]
		public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern bool CopyFileW(string lpExistingFileName, string lpNewFileName, bool bFailIfExists);

		/// <summary>
		/// The returned raw handle is released with FindClose, not by a SafeHandle.
		/// </summary>
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern IntPtr FindFirstFile(string lpFileName, ref WIN32_FIND_DATA lpFindFileData);

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern bool FindClose(IntPtr hFindFile);

		/// <summary>
		/// Returning SafeFileHandle means the handle is released when that object is disposed or
		/// finalized.
		/// </summary>
		[DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern SafeFileHandle Safe_CreateFile(string lpFileName, int dwDesiredAccess, int dwShareMode, IntPtr lpSecurityAttributes,
			int dwCreationDisposition, int dwFlagsAndAttributes, IntPtr hTemplateFile);

		/// <summary>
		/// Private imports; the public wrappers below decide whether the native call is made.
		/// </summary>
		[DllImport("shlwapi.dll", EntryPoint = "StrCmpLogicalW", CharSet = CharSet.Unicode)]
		static extern int StrCmpLogicalW_(string psz1, string psz2);

		[DllImport("shlwapi.dll", EntryPoint = "PathIsRelativeW", CharSet = CharSet.Unicode)]
		static extern bool PathIsRelativeW_(string pszPath);

		/// <summary>Fills the memory block with zeros.</summary>
		public static void RtlZeroMemory(IntPtr dst, UIntPtr length)
		{
			ulong n = length.ToUInt64();
			// A zero buffer of at most 4096 bytes is copied repeatedly: for length 10000 the
			// chunks are 4096, 4096 and 1808, and length 0 copies nothing.
			var zeros = new byte[(int)Math.Min(n, 4096UL)];
			for (ulong done = 0; done < n; )
			{
				int chunk = (int)Math.Min((ulong)zeros.Length, n - done);
				// The target address is the start plus the bytes already done, computed as a
				// 64-bit value.
				Marshal.Copy(zeros, 0, new IntPtr(dst.ToInt64() + (long)done), chunk);
				done += (ulong)chunk;
			}
		}

		/// <summary>Explorer's order: digit runs compare as numbers, the rest case-insensitively.</summary>
		public static int StrCmpLogicalW(string a, string b)
		{
			if (IsWindows)
				return StrCmpLogicalW_(a, b);
			// Null sorts before any string, and two nulls are equal.
			if (a == null || b == null)
				return a == null ? (b == null ? 0 : -1) : 1;
			int i = 0, j = 0;
			while (i < a.Length && j < b.Length)
			{
				// Digit runs compare by value: leading zeros are stripped, a longer run is larger
				// and equal lengths compare digit by digit. So file9 sorts before file10 (length 1
				// < 2), and 007 equals 7.
				if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
				{
					int si = i, sj = j;
					while (i < a.Length && char.IsDigit(a[i])) i++;
					while (j < b.Length && char.IsDigit(b[j])) j++;
					var na = a.Substring(si, i - si).TrimStart('0');
					var nb = b.Substring(sj, j - sj).TrimStart('0');
					if (na.Length != nb.Length)
						return na.Length < nb.Length ? -1 : 1;
					int c = string.CompareOrdinal(na, nb);
					if (c != 0)
						return c < 0 ? -1 : 1;
				}
				else
				{
					// Other characters compare one at a time in the current culture, ignoring
					// case; every result is folded to -1, 0 or 1.
					int c = string.Compare(a[i].ToString(), b[j].ToString(), StringComparison.CurrentCultureIgnoreCase);
					if (c != 0)
						return c < 0 ? -1 : 1;
					i++; j++;
				}
			}
			// When one string runs out, the one with characters left is greater: a against ab
			// gives -1.
			return i < a.Length ? 1 : (j < b.Length ? -1 : 0);
		}

		/// <summary>True when the path is not rooted (no drive, UNC or leading separator).</summary>
		public static bool PathIsRelativeW(string path)
		{
			if (IsWindows)
				return PathIsRelativeW_(path);
			// Elsewhere a path is relative unless Path.IsPathRooted finds a root.
			return !Path.IsPathRooted(path);
		}
	}
}

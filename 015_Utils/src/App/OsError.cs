using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Utils
{
	/// <summary>The last OS error of the calling thread (set by P/Invoke calls with SetLastError).</summary>
	public static class OsError
	{
		public static int GetLastError() => Marshal.GetLastWin32Error();

		/// <summary>Text of the last OS error, e.g. "Access is denied".</summary>
		public static string GetErrorMessage() => new Win32Exception(Marshal.GetLastWin32Error()).Message;
	}
}

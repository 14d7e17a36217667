using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Utils
{
	/// <summary>
	/// Extension methods on framework base types.
	/// </summary>
	public static class BaseExtensions
	{
		/// <summary>
		/// A message for the exceptions that need one beyond their own text when filepath was being worked on
		/// (no access, path too long, file locked, disk full, out of memory); null for any other exception.
		/// </summary>
		public static string GetSpecialExceptionDetails(this Exception e, string filepath)
		{
			switch (e)
			{
			case UnauthorizedAccessException _:
				return "Access to \"" + filepath + "\" is denied: " + e.Message;
			case PathTooLongException _:
				return "The path \"" + filepath + "\" is too long: " + e.Message;
			case OutOfMemoryException _:
				return "Not enough memory to process \"" + filepath + "\": " + e.Message;
			case IOException _:
				int code = Marshal.GetHRForException(e) & 0xFFFF;
				if (code == ProcessExtensions.ERROR_SHARING_VIOLATION || code == 33) // ERROR_LOCK_VIOLATION
					return "The file \"" + filepath + "\" is used by another process: " + e.Message;
				if (code == 39 || code == 112) // ERROR_HANDLE_DISK_FULL, ERROR_DISK_FULL
					return "Not enough disk space for \"" + filepath + "\": " + e.Message;
				return null;
			}
			return null;
		}
	}
}

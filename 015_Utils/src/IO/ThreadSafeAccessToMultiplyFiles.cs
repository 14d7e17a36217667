using System;
using System.Collections.Generic;

namespace Utils
{
	/// <summary>
	/// Runs work on a file one thread at a time per file; work on different files runs side by side.
	/// </summary>
	public class ThreadSafeAccessToMultiplyFiles
	{
		class FileLock
		{
			internal int users;
		}

		readonly Dictionary<string, FileLock> locks = new Dictionary<string, FileLock>(LongPath.IsWindows ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

		/// <summary>
		/// Runs func while no other Execute for the same file runs, and returns its result.
		/// </summary>
		public RC Execute(string filepath, Func<RC> func)
		{
			string key = filepath.NormalizePath();
			FileLock fl;
			lock (locks)
			{
				if (!locks.TryGetValue(key, out fl))
					locks[key] = fl = new FileLock();
				fl.users++;
			}
			try
			{
				lock (fl)
					return func();
			}
			finally
			{
				lock (locks)
				{
					if (--fl.users == 0)
						locks.Remove(key);
				}
			}
		}
	}
}

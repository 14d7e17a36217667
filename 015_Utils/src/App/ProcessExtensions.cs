/*
 * Builds a table of pid, parent pid and file name for all processes and walks it to find the
 * descendants of a process; the table comes from a Toolhelp snapshot on Windows or from /proc
 * elsewhere. KillAllSubprocessesByPid matches those descendants by file name and kills them.
 * KnownAppsCleaner applies it to the current process with a fixed list of names. WhoIsLocking
 * finds the holders of an open file through a Restart Manager session on Windows, or through the
 * /proc fd links elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Utils
{
	/// <summary>Process helpers: parent/child processes, killing subprocesses, who locks a file.</summary>
	public static class ProcessExtensions
	{
		/// <summary>Win32 error code of a sharing violation (low word of IOException.HResult).</summary>
		public const int ERROR_SHARING_VIOLATION = 32;

		#region Windows API
		/// <summary>
		/// Field order and the 260-character inline name follow the native wide-character
		/// structure; dwSize must hold the marshalled size before the first call.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		struct PROCESSENTRY32
		{
			public uint dwSize;
			public uint cntUsage;
			public uint th32ProcessID;
			public IntPtr th32DefaultHeapID;
			public uint th32ModuleID;
			public uint cntThreads;
			public uint th32ParentProcessID;
			public int pcPriClassBase;
			public uint dwFlags;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
			public string szExeFile;
		}

		[DllImport("kernel32.dll", SetLastError = true)]
		static extern IntPtr CreateToolhelp32Snapshot(uint dwFlags, uint th32ProcessID);
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
		static extern bool Process32FirstW(IntPtr hSnapshot, ref PROCESSENTRY32 lppe);
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
		static extern bool Process32NextW(IntPtr hSnapshot, ref PROCESSENTRY32 lppe);
		[DllImport("kernel32.dll")]
		static extern bool CloseHandle(IntPtr handle);

		[StructLayout(LayoutKind.Sequential)]
		struct RM_UNIQUE_PROCESS
		{
			public int dwProcessId;
			public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		struct RM_PROCESS_INFO
		{
			public RM_UNIQUE_PROCESS Process;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
			public string strAppName;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
			public string strServiceShortName;
			public int ApplicationType;
			public uint AppStatus;
			public uint TSSessionId;
			[MarshalAs(UnmanagedType.Bool)]
			public bool bRestartable;
		}

		[DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
		static extern int RmStartSession(out uint pSessionHandle, int dwSessionFlags, string strSessionKey);
		[DllImport("rstrtmgr.dll")]
		static extern int RmEndSession(uint pSessionHandle);
		[DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
		static extern int RmRegisterResources(uint pSessionHandle, uint nFiles, string[] rgsFilenames, uint nApplications,
			RM_UNIQUE_PROCESS[] rgApplications, uint nServices, string[] rgsServiceNames);
		[DllImport("rstrtmgr.dll")]
		static extern int RmGetList(uint dwSessionHandle, out uint pnProcInfoNeeded, ref uint pnProcInfo,
			[In, Out] RM_PROCESS_INFO[] rgAffectedApps, ref uint lpdwRebootReasons);
		/// <summary>
		/// readlink writes no terminating zero and returns the byte count, or -1 on error.
		/// </summary>
		[DllImport("libc", EntryPoint = "readlink", SetLastError = true)]
		static extern IntPtr readlink(string path, byte[] buf, UIntPtr bufsiz);

		static string ReadLink(string path)
		{
			var buf = new byte[4096];
			// A result of 0 or less gives null; longer targets are cut at the 4096-byte buffer.
			long n = readlink(path, buf, (UIntPtr)buf.Length).ToInt64();
			return n <= 0 ? null : System.Text.Encoding.UTF8.GetString(buf, 0, (int)n);
		}
		#endregion

		/// <summary>(pid, parent pid, name) of all running processes.</summary>
		static List<Tuple<int, int, string>> GetProcessTable()
		{
			var list = new List<Tuple<int, int, string>>();
			if (NativeMethods.IsWindows)
			{
				const uint TH32CS_SNAPPROCESS = 2;
				var snap = CreateToolhelp32Snapshot(TH32CS_SNAPPROCESS, 0);
				// A failed snapshot (zero or the -1 invalid handle) yields an empty table rather
				// than an exception.
				if (snap == IntPtr.Zero || snap == new IntPtr(-1))
					return list;
				try
				{
					var pe = new PROCESSENTRY32 { dwSize = (uint)Marshal.SizeOf(typeof(PROCESSENTRY32)) };
					// Process32FirstW starts the walk, and Process32NextW returns false after the
					// last entry; the same struct is reused for each entry.
					for (bool ok = Process32FirstW(snap, ref pe); ok; ok = Process32NextW(snap, ref pe))
						list.Add(Tuple.Create((int)pe.th32ProcessID, (int)pe.th32ParentProcessID, pe.szExeFile));
				}
				finally { CloseHandle(snap); }
				return list;
			}
			foreach (var dir in Directory.GetDirectories("/proc"))
			{
				if (!int.TryParse(Path.GetFileName(dir), out int pid))
					continue;
				// A process that exits while being read, or a malformed stat file, is left out of
				// the table.
				try
				{
					// /proc/<pid>/stat: "pid (comm) state ppid ..."; comm may contain spaces and ')'.
					var stat = File.ReadAllText(Path.Combine(dir, "stat"));
					// The last ')' ends the command name, so a name with spaces or ')' cannot
					// shift the fields. For "1234 (my app) S 1 ...", rest is S, 1, ... and rest[1]
					// is the parent pid 1.
					int close = stat.LastIndexOf(')');
					var rest = stat.Substring(close + 2).Split(' ');
					list.Add(Tuple.Create(pid, int.Parse(rest[1]), GetUnixProcessName(dir, stat.Substring(stat.IndexOf('(') + 1, close - stat.IndexOf('(') - 1))));
				}
				catch { }
			}
			return list;
		}

		/// <summary>The file name of a Linux process: the assembly for "mono x.exe", else the command name.</summary>
		static string GetUnixProcessName(string procDir, string comm)
		{
			try
			{
				// cmdline is NUL-separated; a process with an empty cmdline gives one empty
				// element and falls back to comm.
				var args = File.ReadAllText(Path.Combine(procDir, "cmdline")).Split('\0');
				// When the first file name starts with mono, the first later argument that is not
				// an option names the process.
				if (args.Length > 1 && Path.GetFileName(args[0]).StartsWith("mono"))
					foreach (var a in args.Skip(1))
						if (!a.StartsWith("-"))
							return Path.GetFileName(a);
				if (args.Length > 0 && args[0].Length > 0)
					return Path.GetFileName(args[0]);
			}
			catch { }
			return comm;
		}

		static bool NameMatches(string processName, string name)
		{
			// Only a trailing .exe is dropped before a case-insensitive compare, so X.EXE matches
			// x, while x.bin does not match x.
			string Strip(string s) => s.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? s.Substring(0, s.Length - 4) : s;
			return string.Equals(Strip(processName), Strip(name), StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>Ids of all descendants (children, grandchildren ...) of the process.</summary>
		public static List<int> GetSubprocessIds(this Process process)
		{
			var table = GetProcessTable();
			var result = new List<int>();
			var queue = new Queue<int>();
			// Breadth-first walk from the process id over one snapshot of the table.
			queue.Enqueue(process.Id);
			while (queue.Count > 0)
			{
				int parent = queue.Dequeue();
				// Entries naming themselves as parent are skipped, and ids already found are not
				// added again, so the walk ends even if the table contains a cycle.
				foreach (var p in table.Where(t => t.Item2 == parent && t.Item1 != parent && !result.Contains(t.Item1)))
				{
					result.Add(p.Item1);
					queue.Enqueue(p.Item1);
				}
			}
			return result;
		}

		/// <summary>Kills the descendants of the process whose file name is one of names ("x.exe" or "x"). Returns the number killed.</summary>
		public static int KillAllSubprocessesByPid(this Process process, params string[] names)
		{
			// Names come from this snapshot while GetSubprocessIds takes its own, so an id missing
			// here is skipped.
			var table = GetProcessTable();
			int killed = 0;
			foreach (var pid in process.GetSubprocessIds())
			{
				var entry = table.FirstOrDefault(t => t.Item1 == pid);
				if (entry == null || !names.Any(n => NameMatches(entry.Item3, n)))
					continue;
				// A process that has already exited or cannot be killed throws and is not counted.
				try
				{
					using (var p = Process.GetProcessById(pid))
						p.Kill();
					killed++;
				}
				catch { }
			}
			return killed;
		}

		/// <summary>The processes that hold the file open.</summary>
		public static List<Process> WhoIsLocking(string path)
		{
			var result = new List<Process>();
			if (NativeMethods.IsWindows)
			{
				// Each call uses a fresh GUID as its session key; any nonzero result from the
				// Restart Manager calls ends with an empty list.
				if (RmStartSession(out uint session, 0, Guid.NewGuid().ToString()) != 0)
					return result;
				// The finally ends the session on every path once it has started, including the
				// early returns.
				try
				{
					if (RmRegisterResources(session, 1, new[] { path }, 0, null, 0, null) != 0)
						return result;
					uint needed, count = 0, reasons = 0;
					const int ERROR_MORE_DATA = 234;
					// The first call, with no array, only asks for the count. It must return
					// ERROR_MORE_DATA with a nonzero need; otherwise nobody holds the file and the
					// list stays empty.
					if (RmGetList(session, out needed, ref count, null, ref reasons) != ERROR_MORE_DATA || needed == 0)
						return result;
					var infos = new RM_PROCESS_INFO[needed];
					count = needed;
					// The second call fills the array; count then holds the number of entries
					// written.
					if (RmGetList(session, out needed, ref count, infos, ref reasons) != 0)
						return result;
					for (int i = 0; i < count; i++)
					{
						// Processes that exit before this lookup are skipped.
						try { result.Add(Process.GetProcessById(infos[i].Process.dwProcessId)); }
						catch { }
					}
				}
				finally { RmEndSession(session); }
				return result;
			}
			// Links under /proc/<pid>/fd hold absolute paths, so the path is made absolute before
			// the exact string compare.
			var full = Path.GetFullPath(path);
			foreach (var dir in Directory.GetDirectories("/proc"))
			{
				if (!int.TryParse(Path.GetFileName(dir), out int pid))
					continue;
				try
				{
					// A process whose fd directory cannot be read throws and is skipped.
					foreach (var fd in Directory.GetFiles(Path.Combine(dir, "fd")))
					{
						if (ReadLink(fd) == full)
						{
							result.Add(Process.GetProcessById(pid));
							// The break adds a process once, even when it holds several handles to
							// the file.
							break;
						}
					}
				}
				catch { }
			}
			return result;
		}

		/// <summary>"name (pid)" of each process that holds the file open, one per line; empty if none is found.</summary>
		public static string WhoIsLockingAsString(string path)
		{
			try
			{
				var list = WhoIsLocking(path);
				// Each line reads Locked by "x" (PID 1234). An empty list gives an empty string,
				// and so does any exception.
				return string.Join("\n", list.Select(p => $"Locked by \"{p.ProcessName}\" (PID {p.Id})"));
			}
			catch { return ""; }
		}
	}

	/// <summary>Ends leftover helper applications (Office, Acrobat, engine helpers) that processes of this application started.</summary>
	public static class KnownAppsCleaner
	{
		static readonly string[] knownApps = {
			"WINWORD.EXE", "EXCEL.EXE", "POWERPNT.EXE", "MSPUB.EXE", "VISIO.EXE", "Acrobat.exe", "AcroRd32.exe",
			"soffice.bin", "soffice.exe", "eowp.exe", "TaskLauncher.exe", "NorraLix.exe", "NorraLix32.exe",
			"ExtraFeature.exe", "TaskGardener.exe", "eDrawingsX64Helper.exe", "CIVProcessor.exe", "gswin64c.exe", "gswin32c.exe",
		};

		/// <summary>Kills the known helper applications among the descendants of this process, logging each under ownerId. Returns the number killed.</summary>
		public static int KillAll(XmlLogger log, string ownerId)
		{
			// Only descendants of the current process are searched; processes with the same names
			// started elsewhere are left alone.
			int n = Process.GetCurrentProcess().KillAllSubprocessesByPid(knownApps);
			if (n > 0)
				log?.Info($"{ownerId}: {n} unused background process(es) terminated");
			return n;
		}
	}
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace Utils
{
	/// <summary>
	/// Operating system helpers: message pumping, registry, processes, message box, single app instance, CPU usage.
	/// Window and message functions act on Windows only and do nothing elsewhere.
	/// </summary>
	public static partial class Win32
	{
		static bool IsWindows => NativeMethods.IsWindows;

		public const uint MB_OK = 0x00000000;

		/// <summary>Message box icon flags (user32 MB_ICON*).</summary>
		public enum MBIcon : uint
		{
			MB_ICONERROR = 0x00000010,
			MB_ICONQUESTION = 0x00000020,
			MB_ICONWARNING = 0x00000030,
			MB_ICONINFORMATION = 0x00000040,
		}

		#region user32 / kernel32
		[StructLayout(LayoutKind.Sequential)]
		struct MSG
		{
			public IntPtr hwnd;
			public uint message;
			public IntPtr wParam;
			public IntPtr lParam;
			public uint time;
			public int ptX;
			public int ptY;
		}

		[DllImport("user32.dll")]
		static extern bool PeekMessage(out MSG lpMsg, IntPtr hWnd, uint wMsgFilterMin, uint wMsgFilterMax, uint wRemoveMsg);
		[DllImport("user32.dll")]
		static extern bool TranslateMessage(ref MSG lpMsg);
		[DllImport("user32.dll")]
		static extern IntPtr DispatchMessage(ref MSG lpMsg);
		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		static extern int MessageBox(IntPtr hWnd, string text, string caption, uint type);
		[DllImport("user32.dll", SetLastError = true)]
		static extern int GetWindowLong(IntPtr hWnd, int nIndex);
		[DllImport("user32.dll", SetLastError = true)]
		static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
		[DllImport("user32.dll", SetLastError = true)]
		static extern bool SetLayeredWindowAttributes(IntPtr hwnd, uint crKey, byte bAlpha, uint dwFlags);
		[DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		static extern bool SetProp(IntPtr hWnd, string lpString, IntPtr hData);
		[DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		static extern IntPtr GetProp(IntPtr hWnd, string lpString);
		[DllImport("kernel32.dll")]
		static extern IntPtr GetCurrentProcess();
		[DllImport("kernel32.dll")]
		static extern bool TerminateProcess(IntPtr hProcess, uint uExitCode);
		[DllImport("mpr.dll", CharSet = CharSet.Unicode)]
		static extern int WNetGetConnection(string localName, StringBuilder remoteName, ref int length);
		#endregion

		/// <summary>Dispatches the window messages waiting in the calling thread's queue (Windows); elsewhere only yields.</summary>
		public static void AppProcessMessages()
		{
			if (!IsWindows)
			{
				Thread.Yield();
				return;
			}
			const uint PM_REMOVE = 1;
			while (PeekMessage(out MSG msg, IntPtr.Zero, 0, 0, PM_REMOVE))
			{
				TranslateMessage(ref msg);
				DispatchMessage(ref msg);
			}
		}

		/// <summary>Shows a native message box (Windows); elsewhere writes the text to stderr. Returns the button id (IDOK = 1).</summary>
		public static int MsgBox(string text, string caption, uint type)
		{
			if (IsWindows)
				return MessageBox(IntPtr.Zero, text, caption, type);
			Console.Error.WriteLine(caption + ": " + text);
			return 1;
		}

		public static int MsgBox(string text, string caption, MBIcon icon) => MsgBox(text, caption, MB_OK | (uint)icon);

		#region registry
		/// <summary>Deletes key\subKey with its whole tree; a missing key is no error.</summary>
		public static void RemoveRegSubKeys(RegistryHive hive, string key, string subKey, RegistryView view = RegistryView.Default)
		{
			using (var root = RegistryKey.OpenBaseKey(hive, view))
			using (var k = root.OpenSubKey(key, true))
				k?.DeleteSubKeyTree(subKey, false);
		}

		/// <summary>Deletes the value valueName of the key; a missing key or value is no error.</summary>
		public static void RemoveRegEntry(RegistryHive hive, string key, string valueName, RegistryView view = RegistryView.Default)
		{
			using (var root = RegistryKey.OpenBaseKey(hive, view))
			using (var k = root.OpenSubKey(key, true))
				k?.DeleteValue(valueName, false);
		}

		/// <summary>Value of the key, or defValue when the key or value is missing.</summary>
		public static object RegGetValue(RegistryHive hive, string key, string valueName, object defValue, RegistryView view = RegistryView.Default)
		{
			using (var root = RegistryKey.OpenBaseKey(hive, view))
			using (var k = root.OpenSubKey(key, false))
				return k == null ? defValue : k.GetValue(valueName, defValue);
		}

		/// <summary>A REG_SZ or REG_EXPAND_SZ value (expanded), looked up in the 64-bit and then the 32-bit view; null if absent.</summary>
		public static string RegGetStringOrExpandString(RegistryHive hive, string key, string valueName)
		{
			foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
			{
				try
				{
					if (RegGetValue(hive, key, valueName, null, view) is string s)
						return Environment.ExpandEnvironmentVariables(s);
				}
				catch { }
			}
			return null;
		}
		#endregion

		/// <summary>For a path on a mapped network drive (Windows) gives the UNC form of it.</summary>
		public static bool TryGetUNCPathFromMappedDrive(string path, out string uncPath)
		{
			uncPath = null;
			if (!IsWindows || path == null || path.Length < 2 || path[1] != ':')
				return false;
			var sb = new StringBuilder(512);
			int len = sb.Capacity;
			if (WNetGetConnection(path.Substring(0, 2), sb, ref len) != 0)
				return false;
			uncPath = sb.ToString().TrimEnd('\\') + path.Substring(2);
			return true;
		}

		/// <summary>Installed .NET Framework versions (Windows registry), else the running runtime; one per line.</summary>
		public static string GetDotNetVersionListAsString()
		{
			var list = new List<string>();
			try
			{
				using (var ndp = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default).OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP"))
				{
					if (ndp != null)
						foreach (var name in ndp.GetSubKeyNames().Where(n => n.StartsWith("v")))
							using (var k = ndp.OpenSubKey(name))
							{
								var ver = k.GetValue("Version") as string ?? k.OpenSubKey("Full")?.GetValue("Version") as string;
								if (ver != null)
									list.Add($".NET Framework {ver}");
							}
				}
			}
			catch { }
			if (list.Count == 0)
			{
				var mono = Type.GetType("Mono.Runtime")?.GetMethod("GetDisplayName", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
				list.Add(mono != null ? $"Mono {mono.Invoke(null, null)}" : $".NET CLR {Environment.Version}");
			}
			return string.Join("\n", list);
		}

		/// <summary>Makes a top-level window layered with the given opacity (0 = invisible, 255 = opaque).</summary>
		public static void SetWindowTransparent(IntPtr hwnd, int alpha)
		{
			if (!IsWindows)
				return;
			const int GWL_EXSTYLE = -20, WS_EX_LAYERED = 0x80000;
			const uint LWA_ALPHA = 2;
			SetWindowLong(hwnd, GWL_EXSTYLE, GetWindowLong(hwnd, GWL_EXSTYLE) | WS_EX_LAYERED);
			SetLayeredWindowAttributes(hwnd, 0, (byte)Math.Max(0, Math.Min(255, alpha)), LWA_ALPHA);
		}

		/// <summary>Opens the file manager on the file (Explorer with the file selected on Windows, xdg-open of its folder elsewhere).</summary>
		public static void ExploreFile(IntPtr hwndOwner, string path)
		{
			if (IsWindows)
				Process.Start("explorer.exe", $"/select,\"{path}\"");
			else
				Process.Start("xdg-open", "\"" + System.IO.Path.GetDirectoryName(path) + "\"");
		}

		static readonly Dictionary<string, string> mimeTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
		{
			{ ".pdf", "application/pdf" }, { ".txt", "text/plain" }, { ".htm", "text/html" }, { ".html", "text/html" },
			{ ".xml", "text/xml" }, { ".csv", "text/csv" }, { ".json", "application/json" }, { ".zip", "application/zip" },
			{ ".jpg", "image/jpeg" }, { ".jpeg", "image/jpeg" }, { ".png", "image/png" }, { ".gif", "image/gif" },
			{ ".bmp", "image/bmp" }, { ".tif", "image/tiff" }, { ".tiff", "image/tiff" }, { ".svg", "image/svg+xml" },
			{ ".doc", "application/msword" }, { ".docx", "application/vnd.openxmlformats-officedocument.wordprocessingml.document" },
			{ ".xls", "application/vnd.ms-excel" }, { ".xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" },
			{ ".ppt", "application/vnd.ms-powerpoint" }, { ".pptx", "application/vnd.openxmlformats-officedocument.presentationml.presentation" },
			{ ".rtf", "application/rtf" }, { ".eml", "message/rfc822" }, { ".xps", "application/vnd.ms-xpsdocument" },
		};

		/// <summary>MIME type of a file extension (".pdf" or "pdf"): the registry's Content Type, a built-in table, else application/octet-stream.</summary>
		public static string GetMimeTypeByFileExtension(string ext)
		{
			if (ext.IsNullOrEmpty())
				return "application/octet-stream";
			if (ext[0] != '.')
				ext = "." + ext;
			try
			{
				if (IsWindows && Registry.ClassesRoot.OpenSubKey(ext)?.GetValue("Content Type") is string ct)
					return ct;
			}
			catch { }
			return mimeTypes.TryGetValue(ext, out var mime) ? mime : "application/octet-stream";
		}

		/// <summary>True when the process runs elevated (administrator on Windows, root elsewhere).</summary>
		public static bool IsRunAsAdmin()
		{
			try
			{
				if (!IsWindows)
					return Environment.UserName == "root";
				using (var id = WindowsIdentity.GetCurrent())
					return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
			}
			catch { return false; }
		}

		/// <summary>Windows Protected Print Mode switched on by policy.</summary>
		public static bool IsWindowsProtectedPrintModeEnabled()
		{
			try
			{
				return IsWindows && Convert.ToInt32(RegGetValue(RegistryHive.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows NT\Printers\WPP",
					"WindowsProtectedPrintGroupPolicyState", 0, RegistryView.Registry64)) == 1;
			}
			catch { return false; }
		}

		/// <summary>Ends the current process at once with the exit code.</summary>
		public static void KillCurrentProcess(int exitCode)
		{
			if (IsWindows)
				TerminateProcess(GetCurrentProcess(), (uint)exitCode);
			Environment.Exit(exitCode);
		}

		/// <summary>Kills the process; false if it does not exist or cannot be killed.</summary>
		public static bool KillProcessById(uint pid)
		{
			try
			{
				using (var p = Process.GetProcessById((int)pid))
				{
					p.Kill();
					return true;
				}
			}
			catch { return false; }
		}

		/// <summary>
		/// One running instance per name: a named mutex on Windows ("Global\" works across sessions), an flock()ed
		/// file in the temp folder elsewhere (Mono's named mutexes are not seen by other processes).
		/// Opened: the mutex or lock file could be created or opened; IsSingleInstance: this instance owns the name.
		/// </summary>
		public class SingleAppInstance : IDisposable
		{
			Mutex mutex;
			int fd = -1;
			public bool Opened { get; }
			public bool IsSingleInstance { get; }

			[DllImport("libc", SetLastError = true)]
			static extern int open(string path, int flags, int mode);
			[DllImport("libc", SetLastError = true)]
			static extern int flock(int fd, int operation);
			[DllImport("libc")]
			static extern int close(int fd);

			const int O_RDONLY = 0, O_CREAT = 0x40, LOCK_EX = 2, LOCK_NB = 4;

			static string LockFilePath(string name) => System.IO.Path.Combine(System.IO.Path.GetTempPath(),
				"SingleAppInstance." + name.Replace('\\', '_').Replace('/', '_') + ".lock");

			/// <summary>Opens the lock file of the name and tries to lock it; -1 if it cannot be opened.</summary>
			static int TryLock(string name, out bool locked)
			{
				locked = false;
				int f = open(LockFilePath(name), O_RDONLY | O_CREAT, Convert.ToInt32("666", 8));
				if (f >= 0)
					locked = flock(f, LOCK_EX | LOCK_NB) == 0;
				return f;
			}

			public SingleAppInstance(string name)
			{
				try
				{
					if (!IsWindows)
					{
						fd = TryLock(name, out bool locked);
						Opened = fd >= 0;
						IsSingleInstance = locked;
						return;
					}
					mutex = new Mutex(true, name, out bool createdNew);
					IsSingleInstance = createdNew;
					Opened = true;
				}
				catch (Exception)
				{
					Opened = false;
				}
			}

			/// <summary>True when another instance holds the name.</summary>
			public static bool IsAlreadyRunning(string name)
			{
				if (!IsWindows)
				{
					int f = TryLock(name, out bool locked);
					if (f >= 0)
						close(f);
					return f >= 0 && !locked;
				}
				try
				{
					using (var m = Mutex.OpenExisting(name))
						return true;
				}
				catch (WaitHandleCannotBeOpenedException) { return false; }
				catch (UnauthorizedAccessException) { return true; }
			}

			public void Dispose()
			{
				if (fd >= 0)
				{
					close(fd);
					fd = -1;
				}
				if (mutex != null)
				{
					if (IsSingleInstance)
						mutex.ReleaseMutex();
					mutex.Dispose();
					mutex = null;
				}
			}
		}

		/// <summary>
		/// Finds the main window of another running instance: each instance marks its window with the UID
		/// (SetSingleInstanceUID), IsSingleInstance looks for a marked window of another process. Windows only.
		/// </summary>
		public class SingleAppInstance_HWND
		{
			const string PropName = "SingleAppInstance_UID";
			readonly uint uid;
			public IntPtr AnotherInstanceHWND { get; private set; }

			public SingleAppInstance_HWND(uint uid)
			{
				this.uid = uid;
			}

			/// <summary>Marks the window of this instance.</summary>
			public void SetSingleInstanceUID(IntPtr hwnd)
			{
				if (IsWindows)
					SetProp(hwnd, PropName, new IntPtr(uid));
			}

			/// <summary>False (and AnotherInstanceHWND set) when a window of another process carries the UID.</summary>
			public bool IsSingleInstance()
			{
				AnotherInstanceHWND = IntPtr.Zero;
				if (!IsWindows)
					return true;
				uint self = (uint)Process.GetCurrentProcess().Id;
				NativeMethods.EnumWindows((hWnd, lParam) =>
				{
					if ((uint)GetProp(hWnd, PropName).ToInt64() == uid)
					{
						NativeMethods.GetWindowThreadProcessId(hWnd, out uint pid);
						if (pid != self)
						{
							AnotherInstanceHWND = hWnd;
							return false;
						}
					}
					return true;
				}, IntPtr.Zero);
				return AnotherInstanceHWND == IntPtr.Zero;
			}
		}

		/// <summary>Total CPU usage in percent (usage), sampled once a second between Start and Stop.</summary>
		public class CpuUsageMonitoring
		{
			public volatile int usage;
			Timer timer;
			PerformanceCounter counter;
			ulong prevIdle, prevTotal;

			public void Start()
			{
				if (timer != null)
					return;
				try
				{
					if (IsWindows)
						counter = new PerformanceCounter("Processor", "% Processor Time", "_Total");
				}
				catch { counter = null; }
				timer = new Timer(_ => Sample(), null, 0, 1000);
			}

			public void Stop()
			{
				timer?.Dispose();
				timer = null;
				counter?.Dispose();
				counter = null;
				usage = 0;
			}

			void Sample()
			{
				try
				{
					if (counter != null)
					{
						usage = (int)counter.NextValue();
						return;
					}
					// Linux: the first line of /proc/stat ("cpu user nice system idle iowait ...")
					var line = System.IO.File.ReadLines("/proc/stat").First();
					var v = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(ulong.Parse).ToArray();
					ulong idle = v[3] + (v.Length > 4 ? v[4] : 0), total = 0;
					foreach (var x in v.Take(8))
						total += x;
					if (prevTotal != 0 && total > prevTotal)
						usage = (int)(100 - (idle - prevIdle) * 100 / (total - prevTotal));
					prevIdle = idle;
					prevTotal = total;
				}
				catch { }
			}
		}
	}
}

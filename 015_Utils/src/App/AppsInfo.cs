/*
 * Looks up an external application by AppId and returns its executable path and file version, or
 * null when it cannot be found. Find takes the application's entry from the static table. On
 * Windows, FindOnWindows tries the COM registration first, then each Windows exe name through App
 * Paths and PATH; elsewhere each Unix executable name is searched on PATH. GetAppInfo runs Find
 * once per id and keeps the result, null included, in a per-instance cache guarded by a lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace Utils
{
	/// <summary>
	/// Finds the external applications the engine can use (Office, Acrobat, Ghostscript, browsers, CAD viewers ...):
	/// on Windows through the COM ProgID or the "App Paths" registry entry, elsewhere through the executables on PATH.
	/// Results are cached per instance.
	/// </summary>
	public class AppsInfo
	{
		/// <summary>
		/// Filled only by Find: status is always Installed, and version stays 0.0 when the file
		/// carries no version.
		/// </summary>
		public class AppItemInfo
		{
			public AppId id;
			public AppStatus status;
			public string fullname;
			public string path;
			public Version version;
			public int servicePack;
		}

		/// <summary>How an application is found: COM ProgID and Windows exe names, executables elsewhere.</summary>
		class Known
		{
			public AppId id;
			public string name;
			public string progId;
			/// <summary>
			/// Tried in order, so an earlier name wins when several are installed; never null,
			/// because K turns null into an empty array.
			/// </summary>
			public string[] winExe;
			/// <summary>
			/// Searched on PATH outside Windows; empty when K gets no trailing names, so such
			/// entries are never found there.
			/// </summary>
			public string[] unixExe;
		}

		static Known K(AppId id, string name, string progId, string[] winExe, params string[] unixExe)
			=> new Known { id = id, name = name, progId = progId, winExe = winExe ?? new string[0], unixExe = unixExe };

		/// <summary>
		/// Find takes the first entry with a matching id, so ids sharing a ProgID and exe name
		/// resolve to the same executable.
		/// </summary>
		static readonly Known[] known = {
			K(AppId.MicrosoftOfficeWord, "Microsoft Word", "Word.Application", new[] { "WINWORD.EXE" }),
			K(AppId.Word, "Microsoft Word", "Word.Application", new[] { "WINWORD.EXE" }),
			K(AppId.MSOffice, "Microsoft Office", "Word.Application", new[] { "WINWORD.EXE" }),
			K(AppId.MicrosoftOfficeExcel, "Microsoft Excel", "Excel.Application", new[] { "EXCEL.EXE" }),
			K(AppId.Excel, "Microsoft Excel", "Excel.Application", new[] { "EXCEL.EXE" }),
			K(AppId.MicrosoftOfficePowerPoint, "Microsoft PowerPoint", "PowerPoint.Application", new[] { "POWERPNT.EXE" }),
			K(AppId.PowerPoint, "Microsoft PowerPoint", "PowerPoint.Application", new[] { "POWERPNT.EXE" }),
			K(AppId.Publisher, "Microsoft Publisher", "Publisher.Application", new[] { "MSPUB.EXE" }),
			K(AppId.Visio, "Microsoft Visio", "Visio.Application", new[] { "VISIO.EXE" }),
			K(AppId.Acrobat202, "Adobe Acrobat", "AcroExch.App", new[] { "Acrobat.exe" }),
			K(AppId.IE, "Internet Explorer", "InternetExplorer.Application", new[] { "IEXPLORE.EXE" }),
			K(AppId.Chrome, "Google Chrome", null, new[] { "chrome.exe" }, "google-chrome", "chromium", "chromium-browser"),
			K(AppId.GhostScript, "Ghostscript", null, new[] { "gswin64c.exe", "gswin32c.exe" }, "gs"),
			K(AppId.GhostPCL, "GhostPCL", null, new[] { "gpcl6win64.exe", "gpcl6win32.exe" }, "gpcl6"),
			K(AppId.GhostXPS, "GhostXPS", null, new[] { "gxpswin64.exe", "gxpswin32.exe" }, "gxps"),
			K(AppId.ImageMagick, "ImageMagick", null, new[] { "magick.exe" }, "magick", "convert"),
			K(AppId.LibreOffice, "LibreOffice", null, new[] { "soffice.exe" }, "soffice", "libreoffice"),
			K(AppId.OpenOffice, "OpenOffice", "com.sun.star.ServiceManager", new[] { "soffice.exe" }, "openoffice4"),
			K(AppId.InDesign, "Adobe InDesign", "InDesign.Application", new[] { "InDesign.exe" }),
			K(AppId.appCorelDraw, "CorelDRAW", "CorelDRAW.Application", new[] { "CorelDRW.exe" }),
			K(AppId.DesignReview, "Autodesk Design Review", null, new[] { "DesignReview.exe" }),
			K(AppId.EDrawings, "eDrawings", null, new[] { "eDrawings.exe", "EModelViewer.exe" }),
			K(AppId.SolidWorks, "SOLIDWORKS", "SldWorks.Application", new[] { "SLDWORKS.exe" }),
			K(AppId.SolidEdge, "Solid Edge", "SolidEdge.Application", new[] { "Edge.exe" }),
			K(AppId.AutodeskInventorView, "Autodesk Inventor View", "InventorView.Application", new[] { "InventorView.exe" }),
			K(AppId.KOMPAS, "KOMPAS-3D", "Kompas.Application.7", new[] { "kompas.exe" }),
			K(AppId.MathCADPrime, "PTC Mathcad Prime", "MathcadPrime.Application", new[] { "MathcadPrime.exe" }),
		};

		/// <summary>
		/// Also holds null for ids that were not found, so a missing application is not searched
		/// again by this instance, and one installed later is not seen.
		/// </summary>
		readonly Dictionary<AppId, AppItemInfo> cache = new Dictionary<AppId, AppItemInfo>();

		/// <summary>The application if it is installed (status Installed, version, path), else null.</summary>
		public AppItemInfo GetAppInfo(AppId id)
		{
			// The lock makes the check and the store one step, so concurrent callers for the same
			// id search only once; callers for other ids wait meanwhile.
			lock (cache)
			{
				if (!cache.TryGetValue(id, out var info))
					cache[id] = info = Find(id);
				return info;
			}
		}

		static AppItemInfo Find(AppId id)
		{
			// An id without a table entry gives null.
			var k = known.FirstOrDefault(x => x.id == id);
			if (k == null)
				return null;
			string path = null;
			try
			{
				// Any exception from the registry or file system counts as not found.
				path = NativeMethods.IsWindows ? FindOnWindows(k) : k.unixExe.Select(FindOnPath).FirstOrDefault(p => p != null);
			}
			catch { }
			if (path == null)
				return null;
			var info = new AppItemInfo { id = id, status = AppStatus.Installed, path = path, fullname = k.name, version = new Version(0, 0) };
			try
			{
				var fvi = FileVersionInfo.GetVersionInfo(path);
				if (fvi.FileMajorPart != 0 || fvi.FileMinorPart != 0)
				{
					info.version = new Version(fvi.FileMajorPart, fvi.FileMinorPart, fvi.FileBuildPart, fvi.FilePrivatePart);
					info.fullname = $"{k.name} {info.version}";
				}
			}
			catch { }
			return info;
		}

		static string FindOnWindows(Known k)
		{
			// First source: the ProgID's CLSID, then its LocalServer32 command before its
			// InprocServer32 one; only a command whose executable exists is taken.
			if (k.progId != null)
			{
				var clsid = Registry.ClassesRoot.OpenSubKey(k.progId + @"\CLSID")?.GetValue(null) as string;
				if (clsid != null)
				{
					foreach (var server in new[] { "LocalServer32", "InprocServer32" })
					{
						var cmd = Registry.ClassesRoot.OpenSubKey($@"CLSID\{clsid}\{server}")?.GetValue(null) as string;
						var exe = ExeFromCommand(cmd);
						if (exe != null)
							return exe;
					}
				}
			}
			// Then each Windows exe name in order: App Paths under HKLM before HKCU, then PATH.
			// All sources are tried for one name before the next name.
			foreach (var name in k.winExe)
			{
				foreach (var hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
				{
					var p = hive.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + name)?.GetValue(null) as string;
					// App Paths values may be quoted; the quotes are trimmed and the file must
					// exist.
					if (p != null && File.Exists(p = p.Trim('"')))
						return p;
				}
				var onPath = FindOnPath(name);
				if (onPath != null)
					return onPath;
			}
			return null;
		}

		/// <summary>The executable of a registry command line ("C:\x\app.exe" /automation).</summary>
		static string ExeFromCommand(string cmd)
		{
			if (cmd.IsNullOrEmpty())
				return null;
			// Environment variables such as %ProgramFiles% are expanded before the path is cut
			// out.
			cmd = Environment.ExpandEnvironmentVariables(cmd.Trim());
			// A quoted command takes the text between the first two quotes; with no closing quote
			// the length becomes 0, and the empty result fails File.Exists. An unquoted command is
			// cut at the first space.
			string exe = cmd[0] == '"' ? cmd.Substring(1, Math.Max(0, cmd.IndexOf('"', 1) - 1)) : cmd.Split(' ')[0];
			return File.Exists(exe) ? exe : null;
		}

		static string FindOnPath(string exe)
		{
			// An unset PATH becomes an empty string, and an empty entry makes Path.Combine return
			// the bare name, which File.Exists checks against the current directory.
			foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
			{
				// Entries with characters Path.Combine rejects throw and are skipped.
				try
				{
					var p = Path.Combine(dir.Trim('"'), exe);
					if (File.Exists(p))
						return p;
				}
				catch { }
			}
			return null;
		}
	}
}

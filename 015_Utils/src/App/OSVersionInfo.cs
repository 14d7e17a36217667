/*
 * Identifies the running Windows release and edition from the HKLM CurrentVersion key in its
 * 64-bit view, falling back to Environment.OSVersion where the registry gives nothing.
 * VersionNumber picks the release from the build number for builds from 10240 on, and from the
 * major and minor version below that.
 */
using System;
using Microsoft.Win32;

namespace Utils
{
	/// <summary>Windows version of the machine (from the registry, which is not subject to the version lie of GetVersionEx).</summary>
	public static class OSVersionInfo
	{
		/// <summary>Windows versions in release order; Unknown for another OS.</summary>
		public enum EVersionNumber
		{
			Unknown = 0,
			Windows2000 = 5,
			WindowsXP = 6,
			Windows2003Server = 7,
			WindowsVista = 8,
			Windows2008Server = 9,
			Windows7 = 10,
			Windows2008ServerR2 = 11,
			Windows8 = 12,
			Windows2012Server = 13,
			Windows81 = 14,
			Windows2012ServerR2 = 15,
			Windows10 = 16,
			Windows2016Server = 17,
			Windows2019Server = 18,
			Windows2022Server = 19,
			Windows11 = 20,
			Windows11_22H2 = 21,
			/// <summary>Windows 11 24H2 (build 26100) and later.</summary>
			Windows11_24H2 = 22,
			Windows2025Server = 23,
		}

		const string CurrentVersionKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

		/// <summary>
		/// Any exception while reading gives null, so a missing value and a failed read look alike
		/// to callers.
		/// </summary>
		static string Reg(string name)
		{
			try
			{
				return Convert.ToString(Win32.RegGetValue(RegistryHive.LocalMachine, CurrentVersionKey, name, null, RegistryView.Registry64));
			}
			catch { return null; }
		}

		/// <summary>
		/// The registry build is preferred; if it is missing or not an integer, the build from
		/// Environment.OSVersion is used.
		/// </summary>
		static int Build => int.TryParse(Reg("CurrentBuildNumber"), out int b) ? b : Environment.OSVersion.Version.Build;

		/// <summary>True on a Windows Server edition.</summary>
		public static bool IsWindowsServer()
		{
			if (!NativeMethods.IsWindows)
				return false;
			var type = Reg("InstallationType");
			// An InstallationType other than Client means a server edition; without that value, a
			// ProductName containing "Server" (case-sensitive) decides.
			return type != null ? !type.Equals("Client", StringComparison.OrdinalIgnoreCase) : (Reg("ProductName") ?? "").Contains("Server");
		}

		public static EVersionNumber VersionNumber
		{
			get
			{
				if (!NativeMethods.IsWindows)
					return EVersionNumber.Unknown;
				var v = Environment.OSVersion.Version;
				bool server = IsWindowsServer();
				int build = Build;
				// Builds from 10240 are mapped by thresholds: a client on build 22631 gets
				// Windows11_22H2, and a server on 20348 gets Windows2022Server.
				if (build >= 10240)
				{
					if (server)
						return build >= 26100 ? EVersionNumber.Windows2025Server : build >= 20348 ? EVersionNumber.Windows2022Server
							: build >= 17763 ? EVersionNumber.Windows2019Server : EVersionNumber.Windows2016Server;
					return build >= 26100 ? EVersionNumber.Windows11_24H2 : build >= 22621 ? EVersionNumber.Windows11_22H2
						: build >= 22000 ? EVersionNumber.Windows11 : EVersionNumber.Windows10;
				}
				// Older releases use the Environment.OSVersion major and minor: under major 5,
				// minor 2 and above give Windows2003Server, and under major 6, minor 3 or higher
				// gives Windows81 or Windows2012ServerR2.
				if (v.Major == 5)
					return v.Minor == 0 ? EVersionNumber.Windows2000 : v.Minor == 1 ? EVersionNumber.WindowsXP : EVersionNumber.Windows2003Server;
				if (v.Major == 6)
					switch (v.Minor)
					{
						case 0: return server ? EVersionNumber.Windows2008Server : EVersionNumber.WindowsVista;
						case 1: return server ? EVersionNumber.Windows2008ServerR2 : EVersionNumber.Windows7;
						case 2: return server ? EVersionNumber.Windows2012Server : EVersionNumber.Windows8;
						default: return server ? EVersionNumber.Windows2012ServerR2 : EVersionNumber.Windows81;
					}
				return EVersionNumber.Unknown;
			}
		}

		/// <summary>"Windows 10 Pro (Client) 22H2, build 19045, 64-bit", or the OS string elsewhere.</summary>
		public static string DetailedDescription
		{
			get
			{
				string bits = Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit";
				if (!NativeMethods.IsWindows)
					return $"{Environment.OSVersion} {bits}";
				// Missing registry values appear as empty text in the interpolated string.
				return $"{Reg("ProductName")} ({Reg("InstallationType")}) {Reg("DisplayVersion")}, build {Build}, {bits}";
			}
		}
	}
}

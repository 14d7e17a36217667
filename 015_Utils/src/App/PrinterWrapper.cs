using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Printing;
using System.IO;
using System.Runtime.InteropServices;

namespace Utils
{
	/// <summary>
	/// Printers: the installed ones and the default, raw printing, and the driver's DEVMODE settings (read, show the
	/// driver dialog, make them the user's default). Listing and raw printing also work elsewhere (CUPS); DEVMODE is Windows only.
	/// </summary>
	public static class PrinterWrapper
	{
		#region winspool
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct DEVMODE
		{
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
			public string dmDeviceName;
			public short dmSpecVersion;
			public short dmDriverVersion;
			public short dmSize;
			public short dmDriverExtra;
			public int dmFields;
			public short dmOrientation;
			public short dmPaperSize;
			public short dmPaperLength;
			public short dmPaperWidth;
			public short dmScale;
			public short dmCopies;
			public short dmDefaultSource;
			public short dmPrintQuality;
			public short dmColor;
			/// <summary>1 simplex, 2 vertical (long edge), 3 horizontal (short edge).</summary>
			public short dmDuplex;
			public short dmYResolution;
			public short dmTTOption;
			public short dmCollate;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
			public string dmFormName;
			public short dmLogPixels;
			public int dmBitsPerPel;
			public int dmPelsWidth;
			public int dmPelsHeight;
			public int dmDisplayFlags;
			public int dmDisplayFrequency;
			public int dmICMMethod;
			public int dmICMIntent;
			public int dmMediaType;
			public int dmDitherType;
			public int dmReserved1;
			public int dmReserved2;
			public int dmPanningWidth;
			public int dmPanningHeight;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		class DOCINFO
		{
			public string pDocName;
			public string pOutputFile;
			public string pDataType;
		}

		const int DM_OUT_BUFFER = 2, DM_IN_PROMPT = 4, DM_IN_BUFFER = 8, IDOK = 1;

		[DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
		static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);
		[DllImport("winspool.drv", SetLastError = true)]
		static extern bool ClosePrinter(IntPtr hPrinter);
		[DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
		static extern int DocumentProperties(IntPtr hwnd, IntPtr hPrinter, string pDeviceName, IntPtr pDevModeOutput, IntPtr pDevModeInput, int fMode);
		[DllImport("winspool.drv", SetLastError = true)]
		static extern bool SetPrinter(IntPtr hPrinter, int level, IntPtr pPrinter, int command);
		[DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
		static extern bool StartDocPrinter(IntPtr hPrinter, int level, [In] DOCINFO di);
		[DllImport("winspool.drv", SetLastError = true)]
		static extern bool EndDocPrinter(IntPtr hPrinter);
		[DllImport("winspool.drv", SetLastError = true)]
		static extern bool StartPagePrinter(IntPtr hPrinter);
		[DllImport("winspool.drv", SetLastError = true)]
		static extern bool EndPagePrinter(IntPtr hPrinter);
		[DllImport("winspool.drv", SetLastError = true)]
		static extern bool WritePrinter(IntPtr hPrinter, byte[] pBytes, int dwCount, out int dwWritten);
		#endregion

		/// <summary>Names of the installed printers; empty if none (or no print system).</summary>
		public static List<string> GetInstalledPrinters()
		{
			var list = new List<string>();
			try
			{
				foreach (string p in PrinterSettings.InstalledPrinters)
					list.Add(p);
			}
			catch { }
			return list;
		}

		/// <summary>Name of the default printer, or null.</summary>
		public static string GetDefaultPrinter()
		{
			try
			{
				var name = new PrinterSettings().PrinterName;
				return name.IsNullOrEmpty() ? null : name;
			}
			catch { return null; }
		}

		/// <summary>Calls DocumentProperties for the printer with the given input DEVMODE and mode; returns the output DEVMODE or null.</summary>
		static byte[] DocProps(IntPtr hwnd, string printer, byte[] input, int mode, out bool cancelled, out string error)
		{
			cancelled = false;
			error = null;
			if (!OpenPrinter(printer, out IntPtr h, IntPtr.Zero))
			{
				error = $"Can't open printer \"{printer}\": {OsError.GetErrorMessage()}";
				return null;
			}
			IntPtr pIn = IntPtr.Zero, pOut = IntPtr.Zero;
			try
			{
				int size = DocumentProperties(hwnd, h, printer, IntPtr.Zero, IntPtr.Zero, 0);
				if (size <= 0)
				{
					error = $"DocumentProperties failed for \"{printer}\": {OsError.GetErrorMessage()}";
					return null;
				}
				pOut = Marshal.AllocHGlobal(size);
				if (input != null)
				{
					pIn = Marshal.AllocHGlobal(Math.Max(size, input.Length));
					Marshal.Copy(input, 0, pIn, input.Length);
					mode |= DM_IN_BUFFER;
				}
				int r = DocumentProperties(hwnd, h, printer, pOut, pIn, mode | DM_OUT_BUFFER);
				if (r < 0)
				{
					error = $"DocumentProperties failed for \"{printer}\": {OsError.GetErrorMessage()}";
					return null;
				}
				cancelled = (mode & DM_IN_PROMPT) != 0 && r != IDOK;
				var dm = (DEVMODE)Marshal.PtrToStructure(pOut, typeof(DEVMODE));
				var bytes = new byte[Math.Min(size, dm.dmSize + dm.dmDriverExtra)];
				Marshal.Copy(pOut, bytes, 0, bytes.Length);
				return bytes;
			}
			finally
			{
				if (pIn != IntPtr.Zero) Marshal.FreeHGlobal(pIn);
				if (pOut != IntPtr.Zero) Marshal.FreeHGlobal(pOut);
				ClosePrinter(h);
			}
		}

		/// <summary>The printer's current DEVMODE (with driver data) as bytes; null if unavailable.</summary>
		public static byte[] GetDevmode(string printer)
		{
			if (!NativeMethods.IsWindows || printer.IsNullOrEmpty())
				return null;
			return DocProps(IntPtr.Zero, printer, null, 0, out _, out _);
		}

		/// <summary>The public DEVMODE fields of raw DEVMODE bytes; null for no data.</summary>
		public static DEVMODE? GetDevmode(byte[] devmode)
		{
			if (devmode.IsNullOrEmpty())
				return null;
			var h = GCHandle.Alloc(devmode.Length >= Marshal.SizeOf(typeof(DEVMODE)) ? devmode : Pad(devmode), GCHandleType.Pinned);
			try { return (DEVMODE)Marshal.PtrToStructure(h.AddrOfPinnedObject(), typeof(DEVMODE)); }
			finally { h.Free(); }
		}

		static byte[] Pad(byte[] b)
		{
			var r = new byte[Marshal.SizeOf(typeof(DEVMODE))];
			Buffer.BlockCopy(b, 0, r, 0, b.Length);
			return r;
		}

		/// <summary>Makes the DEVMODE the user's default settings of the printer (SetPrinter level 9).</summary>
		public static bool SetSettingsAsDefault(string printer, byte[] devmode, XmlLogger log, out string errorDetails)
		{
			errorDetails = null;
			if (!NativeMethods.IsWindows)
			{
				errorDetails = "Printer settings (DEVMODE) are available on Windows only";
				return false;
			}
			if (devmode.IsNullOrEmpty())
			{
				errorDetails = "No printer settings given";
				return false;
			}
			if (!OpenPrinter(printer, out IntPtr h, IntPtr.Zero))
			{
				errorDetails = $"Can't open printer \"{printer}\": {OsError.GetErrorMessage()}";
				return false;
			}
			IntPtr pDm = Marshal.AllocHGlobal(devmode.Length), pInfo = Marshal.AllocHGlobal(IntPtr.Size);
			try
			{
				Marshal.Copy(devmode, 0, pDm, devmode.Length);
				Marshal.WriteIntPtr(pInfo, pDm); // PRINTER_INFO_9 { LPDEVMODE pDevMode }
				if (!SetPrinter(h, 9, pInfo, 0))
				{
					errorDetails = $"SetPrinter failed for \"{printer}\": {OsError.GetErrorMessage()}";
					log?.Error(errorDetails);
					return false;
				}
				return true;
			}
			finally
			{
				Marshal.FreeHGlobal(pInfo);
				Marshal.FreeHGlobal(pDm);
				ClosePrinter(h);
			}
		}

		/// <summary>
		/// Shows the driver's settings dialog starting from the printer's current settings. Returns true when the user
		/// pressed OK (devmode = the new settings); failed = the dialog could not be shown (error says why).
		/// </summary>
		public static bool PrinterPropertiesDialog(IntPtr hwnd, string printer, out bool failed, out string error, out byte[] devmode)
			=> AdvancedPrinterPropertiesDialog(hwnd, printer, null, out failed, out error, out devmode);

		/// <summary>As PrinterPropertiesDialog, starting from the given settings (null: the printer's current ones).</summary>
		public static bool AdvancedPrinterPropertiesDialog(IntPtr hwnd, string printer, byte[] devmodeIn, out bool failed, out string error, out byte[] devmode)
		{
			devmode = null;
			if (!NativeMethods.IsWindows)
			{
				failed = true;
				error = "The printer dialog is available on Windows only";
				return false;
			}
			devmode = DocProps(hwnd, printer, devmodeIn, DM_IN_PROMPT, out bool cancelled, out error);
			failed = devmode == null;
			if (failed || cancelled)
			{
				devmode = null;
				return false;
			}
			return true;
		}

		/// <summary>Sends the file's bytes unchanged to the printer, copies times (winspool RAW on Windows, "lp -o raw" elsewhere).</summary>
		public static bool PrintRawData(string printer, string filepath, int copies, out string errorMsg)
		{
			errorMsg = null;
			try
			{
				if (!NativeMethods.IsWindows)
				{
					var psi = new ProcessStartInfo("lp", $"-d \"{printer}\" -n {Math.Max(1, copies)} -o raw \"{filepath}\"")
					{ UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true };
					using (var p = Process.Start(psi))
					{
						string err = p.StandardError.ReadToEnd();
						p.WaitForExit();
						if (p.ExitCode != 0)
						{
							errorMsg = $"lp failed ({p.ExitCode}): {err}";
							return false;
						}
					}
					return true;
				}
				var data = File.ReadAllBytes(filepath);
				if (!OpenPrinter(printer, out IntPtr h, IntPtr.Zero))
				{
					errorMsg = $"Can't open printer \"{printer}\": {OsError.GetErrorMessage()}";
					return false;
				}
				try
				{
					for (int i = 0; i < Math.Max(1, copies); i++)
					{
						if (!StartDocPrinter(h, 1, new DOCINFO { pDocName = Path.GetFileName(filepath), pDataType = "RAW" }))
						{
							errorMsg = "StartDocPrinter failed: " + OsError.GetErrorMessage();
							return false;
						}
						bool ok = StartPagePrinter(h) && WritePrinter(h, data, data.Length, out int written) && written == data.Length;
						if (!ok)
							errorMsg = "WritePrinter failed: " + OsError.GetErrorMessage();
						EndPagePrinter(h);
						EndDocPrinter(h);
						if (!ok)
							return false;
					}
					return true;
				}
				finally { ClosePrinter(h); }
			}
			catch (Exception ex)
			{
				errorMsg = ex.Message;
				return false;
			}
		}
	}
}

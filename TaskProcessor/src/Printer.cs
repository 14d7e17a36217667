using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Utils;

namespace TaskProcessor.Communicator
{
	/// <summary>
	/// Printer settings of a print request ([Print] section).
	/// </summary>
	public partial class Tp_PrintSettings
	{
		public string PrinterName = "";
		/// <summary> DEVMODE of the printer (PrinterRawDevmode). </summary>
		public byte[] Devmode;
		public int copies = 1;
		public DuplexMode duplexMode = DuplexMode.AsInPrinter;
		public PrinterColorMode colorMode = PrinterColorMode.AsInPrinter;
		public PageOrientation pageOrientation = PageOrientation.AsInDocument;
		public PaperSizeId paperSizeID = PaperSizeId.AsInPrinter;
		public SourceTrayId Def_PaperSourceForDocument = SourceTrayId.AsInPrinter;
		public SourceTrayId paperSourceForDocument = SourceTrayId.AsInPrinter;
		public PrintAttachments printAttachments = PrintAttachments.DocumentOnly;
		/// <summary> Helper preferred per file type, and its flag. </summary>
		public Dictionary<FileType, Tuple<HelperId, bool>> helperPreferences = new Dictionary<FileType, Tuple<HelperId, bool>>();
		public XmlLogger log;

		/// <summary> Paper sizes of the printer: id → name. </summary>
		public Dictionary<int, string> PaperSizes
		{
			get
			{
				var d = new Dictionary<int, string>();
				try
				{
					var pset = new System.Drawing.Printing.PrinterSettings { PrinterName = this.PrinterName };
					foreach (System.Drawing.Printing.PaperSize p in pset.PaperSizes)
						d[p.RawKind] = p.PaperName;
				}
				catch (Exception ex) { this.log?.Error($"Paper sizes of \"{this.PrinterName}\": {ex.Message}"); }
				return d;
			}
		}

		public void Get(IniFile ini, string section)
		{
			this.PrinterName = ini.GetString(section, "PrinterName", this.PrinterName);
			// none with settings that have none (the dialog drops it when another printer is chosen)
			this.Devmode = ini.GetBlobRef(section, "PrinterRawDevmode");
			this.copies = ini.GetInt(section, "Copies", this.copies);
			this.duplexMode = (DuplexMode)ini.GetInt(section, "DuplexMode", (int)this.duplexMode);
			this.colorMode = (PrinterColorMode)ini.GetInt(section, "ColorMode", (int)this.colorMode);
			this.pageOrientation = (PageOrientation)ini.GetInt(section, "PageOrientation", (int)this.pageOrientation);
			this.paperSizeID = (PaperSizeId)ini.GetInt(section, "PaperSizeID", (int)this.paperSizeID);
			this.paperSourceForDocument = (SourceTrayId)ini.GetInt(section, "SourceTrayID", (int)this.Def_PaperSourceForDocument);
			this.printAttachments = (PrintAttachments)ini.GetInt(section, "PrintAttachments", (int)this.printAttachments);
			this.helperPreferences.Clear();
			for (int i = 0; ini.EntryExists(section, $"HelperPreference_{i}"); i++)
			{
				var key = $"HelperPreference_{i}";
				this.helperPreferences[(FileType)ini.GetInt(section, key, 0, 0)] =
					Tuple.Create((HelperId)ini.GetInt(section, key, -1, 1), ini.GetBool(section, key, false, 2));
			}
		}

		public void Set(IniFile ini, string section)
		{
			ini.SetString(section, "PrinterName", this.PrinterName);
			if (!this.Devmode.IsNullOrEmpty())
				ini.SetBlob(section, "PrinterRawDevmode", this.Devmode);
			ini.SetInt(section, "Copies", this.copies);
			ini.SetInt(section, "DuplexMode", (int)this.duplexMode);
			ini.SetInt(section, "ColorMode", (int)this.colorMode);
			ini.SetInt(section, "PageOrientation", (int)this.pageOrientation);
			ini.SetInt(section, "PaperSizeID", (int)this.paperSizeID);
			ini.SetInt(section, "SourceTrayID", (int)this.paperSourceForDocument);
			ini.SetInt(section, "PrintAttachments", (int)this.printAttachments);
			int i = 0;
			foreach (var hp in this.helperPreferences)
			{
				var key = $"HelperPreference_{i++}";
				ini.SetInt(section, key, (int)hp.Key, 0);
				ini.SetInt(section, key, (int)hp.Value.Item1, 1);
				ini.SetBool(section, key, hp.Value.Item2, 2);
			}
		}
	}

	/// <summary> Only the service pages (covers, placeholders) are printed, not the documents. </summary>
	public class Tp_PrintServicePagesOnly
	{
		public bool enabled;
	}

	/// <summary>
	/// Client of TaskLauncher's print jobs, with all Converter jobs.
	/// </summary>
	public class Printer : Converter
	{
		public class PrintFileParam
		{
			/// <summary> Merged over the request: per-file edit operations, [Query] CoverPageTemplate, OriginalFilepath … </summary>
			public IniFile additionalIni;
		}

		public const string IniSection_Print = "Print";
		public const string IniSection_Interface = "Interface";
		/// <summary> The collage of the request ([PagesCollage] of the settings), read as the [Print] item's one. </summary>
		public const string IniSection_PrintPagesCollage = IniSection_Print + ".PagesCollage";

		public Tp_PrintSettings ps = new Tp_PrintSettings();
		public string CoverPageTemplate;
		public string Def_CoverPageTemplate;
		public bool PrintCoverPage;
		public bool CoverInTheSamePrintJob;
		public string Def_FailedFilePlaceholderTemplate = "Failed file placeholder";
		public bool RememberPrinterNameAndSettings = true;
		public Tp_PrintServicePagesOnly PrintServicePagesOnly = new Tp_PrintServicePagesOnly();

		/// <summary> Folder of the cover page and placeholder templates: "coverpages" beside the program. </summary>
		static string CoverPagesFolder => LongPath.Combine(AppDomain.CurrentDomain.BaseDirectory, "coverpages");

		/// <summary> Names of the cover page templates (files *.html, *.cover of the coverpages folder). </summary>
		public IEnumerable<string> EnumCoverPages() => EnumTemplates("*.html", "*.cover");

		/// <summary> Names of the failed-file placeholder templates (*.placeholder of the coverpages folder). </summary>
		public IEnumerable<string> EnumFailedFilePlaceholderFiles() => EnumTemplates("*.placeholder");

		static IEnumerable<string> EnumTemplates(params string[] masks)
		{
			if (!CoverPagesFolder.FolderExists())
				return Enumerable.Empty<string>();
			return masks.SelectMany(m => System.IO.Directory.GetFiles(CoverPagesFolder, m))
				.Select(f => System.IO.Path.GetFileNameWithoutExtension(f)).Distinct().OrderBy(n => n).ToList();
		}

		/// <summary> File types the engine prints directly (without converting them first). </summary>
		public static bool CanPrintViaDirectPrintHelper(FileType ft) => DirectPrintTypes.Contains(ft);

		static readonly HashSet<FileType> DirectPrintTypes = new HashSet<FileType>
		{
			FileType.Doc, FileType.Xls, FileType.Ppt, FileType.Pub, FileType.Vsd, FileType.Wps,
			FileType.DocX, FileType.XlsX, FileType.PptX, FileType.VsdX,
			FileType.Odt, FileType.Ods, FileType.Odp, FileType.Odg, FileType.Odf,
			FileType.Rtf, FileType.Wpd, FileType.Text, FileType.Csv,
		};

		/// <summary> Formats TaskLauncher can print ([Result] F_n = FileType). </summary>
		public List<FileType> AvailablePrintFormats
		{
			get
			{
				var ini = NewRequest(Tags.Verb.GetPrintFormats);
				if (Execute(ini) != RC.Success)
					return new List<FileType>();
				return GetResultFiles(ini).Select(f => int.TryParse(f, out int n) ? (FileType)n : FileType.Unknown)
					.Where(f => f != FileType.Unknown).ToList();
			}
		}

		#region settings
		/// <summary> [Print] (printer settings), [PagesCollage] and [Interface] (cover pages, placeholders). </summary>
		public void LoadPrintSetting(IniFile ini, string section)
		{
			this.settings.RemoveSection(IniSection_Print);
			CopySection(ini, section, this.settings, IniSection_Print);
			this.settings.RemoveSection(IniSection_PrintPagesCollage);
			CopySection(ini, "PagesCollage", this.settings, IniSection_PrintPagesCollage);
			this.ps.Get(ini, section);
			this.CoverPageTemplate = ini.GetString(IniSection_Interface, "CoverPageTemplate", this.Def_CoverPageTemplate);
			this.PrintCoverPage = ini.GetBool(IniSection_Interface, "PrintCoverPage", this.PrintCoverPage);
			this.CoverInTheSamePrintJob = ini.GetBool(IniSection_Interface, "CoverInTheSamePrintJob", this.CoverInTheSamePrintJob);
			this.RememberPrinterNameAndSettings = ini.GetBool(IniSection_Interface, "RememberPrinterNameAndSettings", this.RememberPrinterNameAndSettings);
			this.PrintServicePagesOnly.enabled = ini.GetBool(IniSection_Interface, "PrintServicePagesOnly", this.PrintServicePagesOnly.enabled);
		}

		public override void SaveSettings(IniFile ini)
		{
			base.SaveSettings(ini);
			SavePrintSetting(ini, IniSection_Print);
		}

		public void SavePrintSetting(IniFile ini, string section)
		{
			CopySection(this.settings, IniSection_Print, ini, section);
			CopySection(this.settings, IniSection_PrintPagesCollage, ini, "PagesCollage");
			this.ps.Set(ini, section);
			if (this.CoverPageTemplate != null)
				ini.SetString(IniSection_Interface, "CoverPageTemplate", this.CoverPageTemplate);
			ini.SetBool(IniSection_Interface, "PrintCoverPage", this.PrintCoverPage);
			ini.SetBool(IniSection_Interface, "CoverInTheSamePrintJob", this.CoverInTheSamePrintJob);
			ini.SetBool(IniSection_Interface, "RememberPrinterNameAndSettings", this.RememberPrinterNameAndSettings);
			ini.SetBool(IniSection_Interface, "PrintServicePagesOnly", this.PrintServicePagesOnly.enabled);
		}
		#endregion

		#region jobs
		protected override IniFile NewRequest(string verb)
		{
			var ini = base.NewRequest(verb);
			this.ps.Set(ini, IniSection_Print);
			ini.SetBool(IniSection_Print, "CoverInTheSamePrintJob", this.CoverInTheSamePrintJob);
			ini.SetBool(IniSection_Print, "PrintServicePagesOnly", this.PrintServicePagesOnly.enabled);
			return ini;
		}

		/// <summary> Prints the file with ps (and pageRange, edit operations, demo watermark). </summary>
		public virtual RC PrintFile(FileSource fs, PrintFileParam pfp = null)
		{
			var ini = NewRequest(Tags.Verb.PrintFile);
			ini.SetString(Tags.Ini.Query, Tags.Ini.Filepath, fs.filepath);
			if (!fs.originalFilepath.IsNullOrEmpty())
				ini.SetString(Tags.Ini.Query, IniEntry_OriginalFilepath, fs.originalFilepath);
			if (this.EditOperSettings != null)
				ini.Add(this.EditOperSettings, true);
			if (!this.DemoVersionText.IsNullOrEmpty())
				this.CreateDemoVersionTextWatermark()?.Set(ini, EditOperationsHelper.MakeSectionName(666, ProcId.AddTextWatermark), "");
			if (pfp?.additionalIni != null)
				ini.Add(pfp.additionalIni, true);
			return Execute(ini);
		}

		/// <summary> The helper the engine would print the file with, and its flag. </summary>
		public RC GetResolvedPrintSettingsForFile(string filepath, out HelperId helperId, out bool helperFlag)
		{
			var ini = NewRequest(Tags.Verb.GetResolvedPrintSettings);
			ini.SetString(Tags.Ini.Query, Tags.Ini.Filepath, filepath);
			RC rc = Execute(ini);
			helperId = (HelperId)ini.GetInt(Tags.Ini.Result, "HelperId", (int)HelperId.Unknown);
			helperFlag = ini.GetBool(Tags.Ini.Result, "HelperFlag");
			return rc;
		}

		/// <summary> Appends (or inserts) one PDF to another with Acrobat; outFilepath is the file made. </summary>
		public RC AppendPDFToPDFViaAcrobat(string srcFilepath, string dstFilepath, string pageRange, bool toSourceFileFolder, IniFile additionalIni, ref string outFilepath)
		{
			var ini = NewRequest(Tags.Verb.AppendPDFToPDFViaAcrobat);
			ini.SetString(Tags.Ini.Query, Tags.Ini.Filepath, srcFilepath);
			ini.SetString(Tags.Ini.Query, "DstFilepath", dstFilepath);
			ini.SetString(Tags.Ini.Query, "PageRange", pageRange);
			ini.SetBool(Tags.Ini.Query, "ToSourceFileFolder", toSourceFileFolder);
			if (!outFilepath.IsNullOrEmpty())
				ini.SetString(Tags.Ini.Query, "OutFilepath", outFilepath);
			if (additionalIni != null)
				ini.Add(additionalIni, true);
			RC rc = Execute(ini);
			if (rc == RC.Success)
				outFilepath = GetResultFiles(ini).FirstOrDefault() ?? outFilepath;
			return rc;
		}

		/// <summary> Converts the pages of a file to CMYK into outFilepath. </summary>
		public RC Convert2CMYK(string srcFilepath, string outFilepath, string pageRange, int resolution, bool saveAlpha, string iccProfile, bool useGhostScript, IniFile additionalIni)
		{
			var ini = NewRequest(Tags.Verb.Convert2CMYK);
			ini.SetString(Tags.Ini.Query, Tags.Ini.Filepath, srcFilepath);
			ini.SetString(Tags.Ini.Query, "OutFilepath", outFilepath);
			ini.SetString(Tags.Ini.Query, "PageRange", pageRange);
			ini.SetInt(Tags.Ini.Query, "Resolution", resolution);
			ini.SetBool(Tags.Ini.Query, "SaveAlpha", saveAlpha);
			if (!iccProfile.IsNullOrEmpty())
				ini.SetString(Tags.Ini.Query, "IccProfile", iccProfile);
			ini.SetBool(Tags.Ini.Query, "UseGhostScript", useGhostScript);
			if (additionalIni != null)
				ini.Add(additionalIni, true);
			return Execute(ini);
		}
		#endregion

		/// <summary> Print queue of a Windows printer (spooler). </summary>
		public static class PrinterUtils
		{
			/// <summary> Number of jobs in the queue; null with failReason when it cannot be read. </summary>
			public static int? GetPrinterQueueCount(string printer, out string failReason)
			{
				failReason = null;
				IntPtr h = IntPtr.Zero;
				try
				{
					if (!OpenPrinter(printer, out h, IntPtr.Zero))
					{
						failReason = $"OpenPrinter failed: {Marshal.GetLastWin32Error()}";
						return null;
					}
					GetPrinter(h, 2, IntPtr.Zero, 0, out int needed);
					IntPtr buf = Marshal.AllocHGlobal(needed);
					try
					{
						if (!GetPrinter(h, 2, buf, needed, out needed))
						{
							failReason = $"GetPrinter failed: {Marshal.GetLastWin32Error()}";
							return null;
						}
						return (int)Marshal.PtrToStructure<PRINTER_INFO_2>(buf).cJobs;
					}
					finally { Marshal.FreeHGlobal(buf); }
				}
				catch (Exception ex)
				{
					failReason = ex.Message;
					return null;
				}
				finally
				{
					if (h != IntPtr.Zero)
						ClosePrinter(h);
				}
			}

			/// <summary>
			/// Waits (polling each second, calling onWait) until the queue has at most jobNumber jobs: true; false when
			/// isProcessing turns false; null with failReason when the queue cannot be read.
			/// </summary>
			public static bool? WaitUntilPrinterQueueSizeIsLessThenOrEqualTo(string printer, int jobNumber, out int queueSize,
				Func<bool> isProcessing, Action onWait, out string failReason)
			{
				queueSize = 0;
				while (true)
				{
					var n = GetPrinterQueueCount(printer, out failReason);
					if (n == null)
						return null;
					queueSize = n.Value;
					if (queueSize <= jobNumber)
						return true;
					var sw = Stopwatch.StartNew();
					while (sw.ElapsedMilliseconds < 1000)
					{
						if (isProcessing != null && !isProcessing())
							return false;
						onWait?.Invoke();
						Thread.Sleep(100);
					}
				}
			}

			[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
			struct PRINTER_INFO_2
			{
				public IntPtr pServerName, pPrinterName, pShareName, pPortName, pDriverName, pComment, pLocation, pDevMode,
					pSepFile, pPrintProcessor, pDatatype, pParameters, pSecurityDescriptor;
				public uint Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, cJobs, AveragePPM;
			}

			[DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
			static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);

			[DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
			static extern bool GetPrinter(IntPtr hPrinter, int level, IntPtr pPrinter, int cbBuf, out int pcbNeeded);

			[DllImport("winspool.drv", SetLastError = true)]
			static extern bool ClosePrinter(IntPtr hPrinter);
		}
	}
}

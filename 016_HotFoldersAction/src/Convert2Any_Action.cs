/*
 * Defines a hot-folder plugin action that converts a watched file to an image (JPEG, TIFF or PNG),
 * to PDF, to XPS, or to XLSX/CSV, with the chosen output picked by a variant key. The nested Data
 * class carries one job's settings between the INI text stored in ActionSettings, the settings
 * dialogs and the run. The nested TP_Cnv2Any converter does the work: it writes results to a temp
 * folder, then copies the first output next to the source as the chain's new file, and copies or
 * appends every output into the user's folder. For PDF it can first split the source by keyword,
 * barcode or blank pages. Run builds a fresh converter per file, loads the job INI into it,
 * converts, and always calls Cleanup.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using TaskProcessor.Communicator;
using Utils;
using Utils.Gfx;
using static TaskProcessor.Communicator.Converter;
using static TaskProcessor.Communicator.TaskInvoker;
// ReSharper disable MemberCanBePrivate.Global
// ReSharper disable UnusedAutoPropertyAccessor.Global
// ReSharper disable UnusedMember.Global

namespace HotFolders.Action
{
	/// <summary>
	/// The four variant keys below select the behaviour of every switch in this class and its
	/// nested types; an unknown key yields "?" descriptions, false from EditSettings and
	/// ConvertOldSettings, and InvalidValue from ConvertFile.
	/// </summary>
	public class Convert2Any_Action : PluginAction_Base
	{
		/// <summary>
		/// Each variant key also forms the resource key of its menu image, as key + "_img" (for
		/// example "2Pdf_img").
		/// </summary>
		internal const string var2Img = "2Img";

		internal const string var2Pdf = "2Pdf";

		internal const string var2Xps = "2Xps";

		internal const string var2Xlsx = "2Xlsx";

		/// <summary>
		/// Section and entry names in the job INI; OutFolder under Settings holds the user output
		/// folder, and the whole Dialog section is excluded when settings are compared with
		/// defaults.
		/// </summary>
		internal const string IniSection_Settings = "Settings", IniSection_Dialog = "Dialog", IniEntry_OutFolder = "OutFolder", IniEntry_ExistingFileActions = "ExistingFileActions";

		/// <summary>
		/// Filled once in the constructor from the plugin's XAML resource dictionary; the image
		/// properties and GetVariantDescription read from it and return null for keys it lacks.
		/// </summary>
		private readonly System.Windows.ResourceDictionary resources = new System.Windows.ResourceDictionary();

		public override string Name => "convert2Any";

		public override string Description => "";

		public override string MenuGroup => "MG_5";

		public override string MenuSubgroupName => Utils.Localization.T._("Convert to");

		public override object Image => null;

		public override object SubgroupImage => resources.Contains("Subgroup_img") ? resources["Subgroup_img"] : null;

		public Convert2Any_Action()
		{
			// The list holds the four variant keys that GetVariantDescription, EditSettings and
			// ConvertFile switch on.
			this.variations = new List<string>(4) {var2Img, var2Pdf, var2Xps, var2Xlsx };
			// The pack URI loads res/resourcedictionary.xaml from the Convert2Any assembly as a
			// merged dictionary, so lookups on resources search it.
			this.resources.MergedDictionaries.Add(new System.Windows.ResourceDictionary() { Source = new Uri("pack://application:,,,/Convert2Any;component/res/resourcedictionary.xaml", UriKind.Absolute) });
		}

		/// <summary>
		/// Maps a variant key to its internal name, localized menu text and optional image; for
		/// example "2Xps" gives "convert2Xps", "Convert to XPS" and the "2Xps_img" resource if
		/// present.
		/// </summary>
		public override void GetVariantDescription(string variant, out string name, out string description, out object image)
		{
			switch (variant)
			{
				case var2Img:
					name = "convert2Img";
					description = Utils.Localization.T._("Convert to Image");
					image = resources.Contains(var2Img + "_img") ? resources[var2Img + "_img"] : null;
					break;
				case var2Pdf:
					name = "convert2Pdf";
					description = Utils.Localization.T._("Convert to PDF");
					image = resources.Contains(var2Pdf + "_img") ? resources[var2Pdf + "_img"] : null;
					break;
				case var2Xps:
					name = "convert2Xps";
					description = Utils.Localization.T._("Convert to XPS");
					image = resources.Contains(var2Xps + "_img") ? resources[var2Xps + "_img"] : null;
					break;
				case var2Xlsx:
					name = "convert2Xlsx";
					description = Utils.Localization.T._("Convert XLS…");
					image = resources.Contains(var2Xlsx + "_img") ? resources[var2Xlsx + "_img"] : null;
					break;
				// Unknown keys still assign every out parameter, as C# requires.
				default:
					description = "?";
					name = "";
					image = null;
					break;
			}
		}

		/// <summary>
		/// Builds Data from the stored settings and returns three texts in the order full, short,
		/// medium. It also writes the settings back, so a missing or empty INI is replaced by the
		/// serialized defaults Data loaded.
		/// </summary>
		public override void GetSettings(ActionSettings settings, out List<string> descriptions)
		{
			Data data = new Data(this, settings, settings.variant);
			descriptions = new List<string>(3)
			{
				data.FullDescription(),
				data.Description(),
				data.MediumDescription(),
			};
			// Only a job that saves to the user folder may end a chain; otherwise the converted
			// file exists only as the next action's input.
			settings.canBeLastActionInChain = data.CanBeLastActionInChain();
			data.ToActionSettings(settings);
		}

		/// <summary>
		/// Opens the variant's settings dialog over a Data built from the current settings. It
		/// returns true only when the user confirms and the serialized INI text differs from what
		/// was stored before.
		/// </summary>
		public override bool EditSettings(EditSettingsData esdata)
		{
			Data data = new Data(this, esdata.settings, esdata.variant);

			// Data.tpc is set in FromActionSettings, so null here means Data could not be built
			// into a usable converter.
			if (data.tpc == null) return false;

			PluginAction_SettingsDialogBase sw;
			switch (esdata.variant)
			{
				case var2Img:
					sw = new Edit_2Img_SettingsDialog(this, data, esdata);
					break;
				case var2Pdf:
					sw = new Edit_2Pdf_SettingsDialog(this, data, esdata);
					break;
				case var2Xps:
					sw = new Edit_2Xps_SettingsDialog(this, data, esdata);
					break;
				case var2Xlsx:
					sw = new Edit_2Xlsx_SettingsDialog(this, data, esdata);
					break;
				default:
					return false;
			}
			// The owner is set only when windowOwner is a WPF Window; any other object leaves
			// Owner null.
			sw.Owner = esdata.windowOwner as Window;

			// In this debug mode the built dialog is handed back unshown and true is returned
			// without touching the settings.
			if (esdata.getDialogWindowForDebug)
			{
				esdata.dlgWindow = sw;
				return true;
			}

			// ShowDialog returns bool?, so a cancelled or closed dialog (false or null) falls
			// through to return false.
			if (sw.ShowDialog() == true)
			{
				esdata.descriptionString = data.Description();

				esdata.settings.variant = esdata.variant;
				// Kept to compare with the newly serialized settings, so the return value reports
				// a real change rather than just an OK click.
				string oldSettings = esdata.settings.settings;

				data.ToActionSettings(esdata.settings);
				return oldSettings != esdata.settings.settings;
			}
			return false;
		}

		/// <summary>
		/// Runs one conversion for rdata.filepath. It returns UnknownErrorInTaskProcessor if
		/// converter setup fails, otherwise the code from ConvertFile; on OK it also fills
		/// briefDescriptionOfTheWorkDone. Cleanup runs in finally even if setup or conversion
		/// throws.
		/// </summary>
		public override Utils.RC Run(RunData rdata)
		{
			Utils.RC rc = Utils.RC.Unexpected;

			TP_Cnv2Any tp = null;
			try
			{
				// rdata is assigned before Setup because IsCancelling and OnAbnormalExit read it.
				tp = new TP_Cnv2Any(this, rdata.ss, rdata.useOCR)
				{
					rdata = rdata
				};

				// resetReason may be empty, in which case a fixed message is logged instead.
				if (!tp.Setup(rdata.tempFolder, Name, rdata.log, out string resetReason))
				{
					rdata.log.Error(resetReason.IsNullOrEmpty() ? "TaskProc init failed" : resetReason);
					return Utils.RC.UnknownErrorInTaskProcessor;
				}

				// The demo text and link are later read by CreateDemoVersionTextWatermark.
				if (rdata.demo != null)
				{
					tp.DemoVersionText = rdata.demo.demoVersionText;
					tp.DemoVersionLink = rdata.demo.demoVersionLink;
				}

				// If the stored text does not parse, LoadSettings is skipped and the converter
				// keeps the state it had after Setup.
				var ini = new Utils.IniFile();
				if (ini.LoadFromString(rdata.jobSettings.settings))
					tp.LoadSettings(ini, true);

				// Data builds a second TP_Cnv2Any from the same settings; ConvertFile reads the
				// split and format sections from tp, while Data supplies output folder, output
				// format, resize and post-processing values.
				Data data = new Data(this, rdata.jobSettings, rdata.variant);
				LogNotDefaultSettingsOnly(rdata, data, "Convert settings");

				// A file-type check on the OK result: only a successful conversion produces the
				// summary text.
				rc = tp.ConvertFile(rdata, data);
				if (rc == Utils.RC.OK)
				{
					string outputFormat = "";
					string ft;
					// For example a PNG job gives "PNG, " followed by the text PixelType2String
					// returns for S_Png; an image type outside the three cases leaves that second
					// part empty.
					switch (data.variant)
					{
						case var2Img:
							ft = "";
							switch (data.outputFormat)
							{
								case Utils.FileType.Jpeg:
									ft = tp.S_Jpeg.PixelType.PixelType2String();
									break;
								case Utils.FileType.Tiff:
									ft = tp.S_Tiff.PixelType.PixelType2String();
									break;
								case Utils.FileType.Png:
									ft = tp.S_Png.PixelType.PixelType2String();
									break;
							}
							outputFormat = data.outputFormat.ToString().ToUpperInvariant() + ", " + ft;
							break;
						case var2Pdf:
							outputFormat = "PDF";
							break;
						case var2Xps:
							outputFormat = "XPS";
							break;
						case var2Xlsx:
							// Any Xlsx-variant format other than Xlsx is reported as CSV.
							ft = data.outputFormat == Utils.FileType.Xlsx ? "XLSX" : "CSV";
							outputFormat = ft;
							break;
					}
					// Example: source "C:\in\a.docx" with saveToUserSpecifiedFolder set and
					// outputFolder "D:\out" gives "a.docx" converted to "D:\out" folder in PDF
					// format; without the folder it ends "converted to PDF".
					rdata.briefDescriptionOfTheWorkDone = data.saveToUserSpecifiedFolder
						? "\"" + Utils.LongPath.GetFileName(rdata.filepath) + "\" converted to \"" + data.outputFolder + "\" folder in " + outputFormat + " format"
						: "\"" + Utils.LongPath.GetFileName(rdata.filepath) + "\" converted to " + outputFormat;
				}
			}
			finally
			{
				// tp is null only if its constructor threw, hence the null-conditional call.
				tp?.Cleanup();
			}
			return rc;
		}

		/// <summary>
		/// Logs only the job settings that differ from defaults. Both sides are serialized through
		/// Data, then trimmed the same way before being compared by the inherited overload.
		/// </summary>
		private void LogNotDefaultSettingsOnly(RunData rdata, Data data, string title)
		{
			var ini = new Utils.IniFile();
			data.ToIni(ini);

			var iniDefaults = new Utils.IniFile();
			// Defaults come from a Data built on empty ActionSettings that carry only ss, with the
			// defaults substitution applied afterwards, so they match what a new job of this
			// variant would store.
			new Data(this, new ActionSettings { ss = rdata.ss }, rdata.variant).ToIni(iniDefaults);
			ReplaceTPDefaultsToFMDefaults(iniDefaults, rdata.ss);

			// Dialog size is UI state and not a conversion setting, so it is left out of both
			// sides.
			ini.RemoveSection("Dialog");
			ini.RemoveEntry("Settings", "OutFolder"); // current folder should differ from a default output folder which is based on a watched folder
			iniDefaults.RemoveSection("Dialog");
			iniDefaults.RemoveEntry("Settings", "OutFolder");

			// Resolves to the inherited overload that takes the log, both INI files and the title.
			LogNotDefaultSettingsOnly(rdata.log, ini, iniDefaults, title);
		}

		//
		// Converting actions that was created in FM4 to their FM5 counterparts
		//

		public override bool ConvertOldSettings(string variant, byte[] oldSettings, int major, int minor, ActionSettings curSettings)
		{
			// Only the image and PDF variants have an old-settings converter; XPS, XLSX and
			// unknown keys return false.
			switch (variant)
			{
				case var2Img:
					return ConvertOldSettings_2Img(variant, oldSettings, major, minor, curSettings);
				case var2Pdf:
					return ConvertOldSettings_2Pdf(variant, oldSettings, major, minor, curSettings);
				default:
					return false;
			}
		}

		/// <summary>
		/// Maps a flat old image-conversion INI onto the current sections (Settings, Convert,
		/// General, OutFormat_*, EditOper_*). It returns false only when FMCompatibility.TryUnbox
		/// fails and true after writing the result to curSettings.settings.
		/// </summary>
		private bool ConvertOldSettings_2Img(string variant, byte[] oldSettings, int major, int minor, ActionSettings curSettings)
		{
			if (!FMCompatibility.TryUnbox(oldSettings, curSettings, out Utils.IniFile oldSettingsIni, out Utils.IniFile ini))
				return false;

			ini.CopyEntryFrom(oldSettingsIni, IniSection_Settings, "OutputFolder", IniSection_Settings, IniEntry_OutFolder);
			ini.CopyEntryFrom(oldSettingsIni, IniSection_Settings, "Format", IniSection_Convert, IniEntry_OutFormat);
			// The old bool becomes an int mode: 1 when OverwriteExistingFile was true, otherwise
			// 0.
			ini.SetInt(IniSection_Convert, IniEntry_ExistingFileActions, oldSettingsIni.GetBool(IniSection_Settings, "OverwriteExistingFile", false) ? 1 : 0);

			// A missing Colorspace defaults to RGB and is written only into the format section
			// chosen below.
			int pixelType = oldSettingsIni.GetInt(IniSection_Settings, "Colorspace", (int)PixelType.PT_RGB);
			// Formats other than jpeg, tiff and png get no per-format section.
			switch (oldSettingsIni.GetString(IniSection_Settings, "Format", ""))
			{
				case "jpeg":
					ini.SetInt("OutFormat_Jpeg", "PixelType", pixelType);
					ini.CopyEntryFrom(oldSettingsIni, "Settings", "JpegQuality", "OutFormat_Jpeg", "Quality");
					break;
				case "tiff":
					ini.SetInt("OutFormat_Tiff", "PixelType", pixelType);
					int compression = oldSettingsIni.GetInt(IniSection_Settings, "Compression", 0);
					// An old compression value of 0 is stored as -1; any other value is copied as
					// is.
					ini.SetInt("OutFormat_Tiff", "Compression", compression != 0 ? compression : -1);
					Utils.MultipageType combineType = FMCompatibility.GetOldMultipageType(oldSettingsIni, IniSection_Settings);
					ini.SetInt("OutFormat_Tiff", "MultipageType", (int)combineType);
					ini.CopyEntryFrom(oldSettingsIni, IniSection_Settings, "MergeType", "OutFormat_Tiff", "InsertTo");
					ini.CopyEntryFrom(oldSettingsIni, IniSection_Settings, "Dither", "OutFormat_Tiff", "Dithering");
					break;
				case "png":
					ini.SetInt("OutFormat_Png", "PixelType", pixelType);
					ini.CopyEntryFrom(oldSettingsIni, "Settings", "Dither", "OutFormat_Png", "Dithering");
					break;
			}
			ini.CopyEntryFrom(oldSettingsIni, "Settings", "ConvertAttachments", "Convert", "ConvertAttachments");
			ini.SetString("Convert", "OutFileNameTemplate", FMCompatibility.OldOutputFileTemplate2New(oldSettingsIni.GetString("Settings", "OutFilenameTemplate", "")));
			ini.CopyEntryFrom(oldSettingsIni, "Settings", "PagesRange", "General", "PageRange");
			ini.CopyEntryFrom(oldSettingsIni, "Settings", "RasterizeDpi", "General", "RasterizationResolution");
			ini.CopyEntryFrom(oldSettingsIni, "Settings", "SrcPwd", "General", "SrcPwd");
			ini.CopyEntryFrom(oldSettingsIni, "Settings", "RestoreSubfolders", "Convert", "RestoreSubfolders");

			// Page orientation
			Utils.PageOrientation fsO = (Utils.PageOrientation)oldSettingsIni.GetInt(IniSection_Settings, "Orientation", -1);
			// -1 is stored when the old INI has no Orientation entry.
			ini.SetInt("EditOper_200_PageAutoRotate", "PageOrientation", (int)fsO);
			// A rotation direction is written only for portrait or landscape: 2 when
			// OrientationDirCCW is true (its default), 1 otherwise.
			if (fsO == Utils.PageOrientation.Portrait || fsO == Utils.PageOrientation.Landscape)
			{
				bool OrientationDirCCW = oldSettingsIni.GetBool(IniSection_Settings, "OrientationDirCCW", true);
				ini.SetInt("EditOper_200_PageAutoRotate", "AutoRotate", OrientationDirCCW ? 2 : 1);
			}

			// Page resize
			int ResizeMode = oldSettingsIni.GetInt(IniSection_Settings, "ResizeMode");
			// ResizeMode 0 or missing leaves the resize section out.
			if (ResizeMode > 0)
			{
				Utils.FitMode fm;
				// Old modes 1 to 4 map in order to LongerSideOnly, ShorterSideOnly, StretchToFit
				// and LongerSideAndMaintainAspect; any other positive value falls back to
				// LongerSideOnly.
				switch (ResizeMode)
				{
					case 1:
						fm = Utils.FitMode.LongerSideOnly;
						break;
					case 2:
						fm = Utils.FitMode.ShorterSideOnly;
						break;
					case 3:
						fm = Utils.FitMode.StretchToFit;
						break;
					case 4:
						fm = Utils.FitMode.LongerSideAndMaintainAspect;
						break;
					default:
						fm = Utils.FitMode.LongerSideOnly;
						break;
				}
				ini.SetInt("EditOper_100_PageResize", "FitMode", (int)fm);
				// Size is an indexed entry: index 0 (this call) gets the old width, and the next
				// call stores the height at index 1.
				ini.SetInt("EditOper_100_PageResize", "Size", oldSettingsIni.GetInt("Settings", "ResizeWidth", 0));
				ini.SetInt("EditOper_100_PageResize", "Size", oldSettingsIni.GetInt("Settings", "ResizeHeight", 0), 1);
				// Units is fixed to 0 for every migrated resize.
				ini.SetInt("EditOper_100_PageResize", "Units", 0);
			}

			// The same old WorksheetName is copied to both the CADLib and the EXCEL sections.
			ini.CopyEntryFrom(oldSettingsIni, "Settings", "WorksheetName", "CADLib", "WorksheetName");

			ini.CopyEntryFrom(oldSettingsIni, "Settings", "WorksheetName", "EXCEL", "WorksheetName");

			curSettings.settings = ini.ToString();
			return true;
		}

		/// <summary>
		/// Maps an old PDF job. Most values live in a second INI nested as a blob under
		/// Settings/Data, decoded as Unicode text. A missing blob or unparsable text returns false
		/// before anything is written.
		/// </summary>
		private bool ConvertOldSettings_2Pdf(string variant, byte[] oldSettings, int major, int minor, ActionSettings curSettings)
		{
			if (!FMCompatibility.TryUnbox(oldSettings, curSettings, out Utils.IniFile oldSettingsIni, out Utils.IniFile ini))
				return false;

			byte[] oldSettings2 = oldSettingsIni.GetBlobRef("Settings", "Data");
			if (oldSettings2 == null) return false;

			Utils.IniFile oldSettings2Ini = Utils.IniFile.FromString(oldSettings2.ToUnicodeString());
			if (oldSettings2Ini == null) return false;

			ini.CopyEntryFrom(oldSettingsIni, IniSection_Settings, "OutputFolder", IniSection_Settings, IniEntry_OutFolder);
			// 1 when the old job overwrote existing files, otherwise 0, as in the image migration.
			ini.SetInt("Convert", "ExistingFileActions", oldSettingsIni.GetBool("Settings", "OverwriteExistingFile", false) ? 1 : 0);

			Utils.MultipageType mt = FMCompatibility.GetOldMultipageType(oldSettingsIni, IniSection_Settings);
			ini.SetInt("OutFormat_Pdf", "MultipageType", (int)mt);

			// FileFormat is written only when the old PdfA flag is true; otherwise it is absent
			// from the new settings.
			if (oldSettingsIni.GetBool("OutFormat_Pdf", "PdfA", false))
				ini.SetInt("OutFormat_Pdf", "FileFormat", (int)Utils.PdfFileFormat.PdfA);

			// The file-name template and the General entries below come from the nested INI, not
			// from the outer one.
			ini.SetString("Convert", "OutFileNameTemplate", FMCompatibility.OldOutputFileTemplate2New(oldSettings2Ini.GetString(IniSection_General, "OutFilenameTemplate", "")));

			ini.CopyEntryFrom(oldSettings2Ini, "General", "ConvertAttachments", "Convert", "ConvertAttachments");
			ini.CopyEntryFrom(oldSettings2Ini, "General", "PageRange", "General", "PageRange");
			ini.CopyEntryFrom(oldSettings2Ini, "General", "DpiRasterization", "General", "RasterizationResolution");
			ini.CopyEntryFrom(oldSettings2Ini, "General", "NewFileBookmarksTitleTemplate", "OutFormat_Pdf", "NewFileBookmarksTitleTemplate");
			ini.CopyEntryFrom(oldSettings2Ini, "General", "RestoreSubfolders", "Convert", "RestoreSubfolders");
			ini.CopyEntryFrom(oldSettings2Ini, "General", "SrcPwd", "General", "SrcPwd");
			ini.CopyEntryFrom(oldSettings2Ini, "General", "Text2Curves", "OutFormat_Pdf", "Text2Curves");
			ini.CopyEntryFrom(oldSettings2Ini, "General", "MinSize", "OutFormat_Pdf", "MinSize");
			ini.CopyEntryFrom(oldSettings2Ini, "General", "Merge", "OutFormat_Pdf", "InsertTo");
			ini.CopyEntryFrom(oldSettings2Ini, "General", "TryUseSHXFonts", "CADLib", "TryUseSHXFonts");

			curSettings.settings = ini.ToString();
			return true;
		}

		/// <summary>
		/// Holds one job's settings for one variant. It is filled from ActionSettings on
		/// construction and written back through ToActionSettings or ToIni. tpc carries the
		/// converter-level settings. ppcf is set only for the PDF variant and tps only for the
		/// image variant, and both are read and written only under those same variant checks.
		/// </summary>
		public class Data : PluginAction_SettingsHelper
		{
			/// <summary>
			/// Section name of the PDF post-processing settings for the combined file.
			/// </summary>
			internal const string sn_PPCF = "Settings.PostProcessCombinedFile";

			internal const string sn_Resize = "EditOper_100_PageResize";

			internal const string en_SettingsFromName = "SettingsFromName";

			internal const string en_SaveToUserSpecifiedFolder = "SaveToUserSpecifiedFolder";

			/// <summary>
			/// Fixed at construction; every branch in this class switches on it.
			/// </summary>
			internal readonly string variant;

			private readonly Convert2Any_Action action;

			/// <summary>
			/// Set by FromActionSettings; Description and ToIni use its per-format settings and
			/// fileInfo.
			/// </summary>
			internal TP_Cnv2Any tpc = null;
			internal bool settingsFromName = false;
			internal Tp_PostProcessCombinedFile ppcf = null;
			/// <summary>
			/// Run-time code may rewrite this field in place with resolved macros and an added
			/// subfolder, so a Data instance is meant for a single run.
			/// </summary>
			internal string outputFolder;
			internal bool saveToUserSpecifiedFolder;
			/// <summary>
			/// Only meaningful for the image and XLSX variants; FromActionSettings leaves Jpeg for
			/// PDF and XPS.
			/// </summary>
			internal Utils.FileType outputFormat = Utils.FileType.Jpeg;
			internal Tp_Scale tps = null;

			internal Data(Convert2Any_Action action, ActionSettings settings, string variant)
			{
				this.action = action;
				this.variant = variant;
				// All fields are filled from the stored INI here, so a new Data always reflects
				// the current settings text.
				FromActionSettings(settings);
			}

			/// <summary>
			/// Short text. For images it appends the pixel type of the chosen format, for example
			/// "Convert to TIFF, " plus what PixelType2String gives for S_Tiff.
			/// </summary>
			public override string Description()
			{
				switch (variant)
				{
					case var2Img:
						string ft = "";
						switch (outputFormat)
						{
							case Utils.FileType.Jpeg:
								ft = tpc.S_Jpeg.PixelType.PixelType2String();
								break;
							case Utils.FileType.Tiff:
								ft = tpc.S_Tiff.PixelType.PixelType2String();
								break;
							case Utils.FileType.Png:
								ft = tpc.S_Png.PixelType.PixelType2String();
								break;
						}
						return string.Format(Utils.Localization.T._("Convert to {0}, {1}"), outputFormat.ToString().ToUpperInvariant(), ft);
					case var2Pdf:
						return Utils.Localization.T._("Convert to PDF");
					case var2Xps:
						return Utils.Localization.T._("Convert to XPS");
					case var2Xlsx:
						return Utils.Localization.T._("Convert XLS…");
					default:
						return "?";
				}
			}

			public override string MediumDescription()
			{
				// Only image and XLSX jobs name the chosen format, for example "Convert to CSV";
				// the other variants use the base text.
				if (variant == var2Img || variant == var2Xlsx)
					return string.Format(Utils.Localization.T._("Convert to {0}"), outputFormat.ToString().ToUpperInvariant());
				return base.MediumDescription();
			}

			/// <summary>
			/// Adds the output folder, or says none is used, to the short text.
			/// </summary>
			public override string FullDescription()
			{
				return Description() + ". " +
					(saveToUserSpecifiedFolder
						? string.Format(Utils.Localization.T._("Output folder: {0}"), outputFolder)
						: Utils.Localization.T._("Output folder not used"));
			}

			public override bool CanBeLastActionInChain()
			{
				return saveToUserSpecifiedFolder;
			}

			/// <summary>
			/// Parses settings.settings, falling back to an empty INI when parsing gives null.
			/// Every missing entry then takes its default: the settings' default output folder,
			/// saving to it enabled, reading settings from the file name enabled for PDF, and a
			/// dialog size of -1.
			/// </summary>
			public override void FromActionSettings(ActionSettings settings)
			{
				Utils.IniFile ini = Utils.IniFile.FromString(settings.settings) ?? new Utils.IniFile();

				this.outputFolder = ini.GetString(IniSection_Settings, IniEntry_OutFolder, settings.GetDefaultOutputFolder());
				this.saveToUserSpecifiedFolder = ini.GetBool(IniSection_Settings, en_SaveToUserSpecifiedFolder, true);
				if (this.variant == var2Pdf)
				{
					this.settingsFromName = ini.GetBool(IniSection_Settings, en_SettingsFromName, true);
					this.ppcf = Tp_PostProcessCombinedFile.FromIni(ini, sn_PPCF);
				}

				this.dialogWidth = (double)ini.GetFloat(IniSection_Dialog, IniName_Size, -1);
				// Index 1 of the same Size entry holds the height; index 0 holds the width.
				this.dialogHeight = (double)ini.GetFloat(IniSection_Dialog, IniName_Size, -1, 1);

				// The useOCR argument is always true here, unlike Run, which passes rdata.useOCR.
				this.tpc = new TP_Cnv2Any(action, settings.ss, true);
				// An empty INI counts as not read, so LoadSettings first replaces converter
				// defaults with the application's own.
				this.tpc.LoadSettings(ini, !ini.IsEmpty());
				if (this.variant == var2Img)
				{
					this.tps = Tp_Scale.FromIni(ini, sn_Resize);
					// The output format is read through tpc.fileInfo, so tpc must be loaded before
					// this line; the default is Jpeg for images and Xlsx below.
					this.outputFormat = ini.GetFileType(IniSection_Convert, IniEntry_OutFormat, tpc.fileInfo, Utils.FileType.Jpeg);
				}
				else if (this.variant == var2Xlsx)
				{
					this.outputFormat = ini.GetFileType(IniSection_Convert, IniEntry_OutFormat, tpc.fileInfo, Utils.FileType.Xlsx);
				}
			}

			/// <summary>
			/// Replaces val.settings with the full serialized INI, or leaves it untouched when tpc
			/// is null.
			/// </summary>
			public override void ToActionSettings(ActionSettings val)
			{
				if (this.tpc != null)
				{
					Utils.IniFile ini = new Utils.IniFile();
					ToIni(ini);
					val.settings = ini.ToString();
				}
			}

			/// <summary>
			/// Writes every field FromActionSettings reads, under the same section, entry and index
			/// names and the same variant checks, so a write followed by a read returns the same
			/// values.
			/// </summary>
			public void ToIni(Utils.IniFile ini)
			{
				ini.SetString(IniSection_Settings, IniEntry_OutFolder, this.outputFolder);
				ini.SetBool(IniSection_Settings, en_SaveToUserSpecifiedFolder, this.saveToUserSpecifiedFolder);
				if (this.variant == var2Pdf)
				{
					ini.SetBool(IniSection_Settings, en_SettingsFromName, this.settingsFromName);
					this.ppcf.Set(ini, sn_PPCF);
				}
				ini.SetFloat(IniSection_Dialog, IniName_Size, (decimal)dialogWidth);
				ini.SetFloat(IniSection_Dialog, IniName_Size, (decimal)dialogHeight, 1);

				// Converter-level sections are written before the format entry below, which is
				// serialized through tpc.fileInfo.
				tpc.SaveSettings(ini);
				if (this.variant == var2Img)
				{
					this.tps.Set(ini, sn_Resize);
					ini.SetFileType(IniSection_Convert, IniEntry_OutFormat, tpc.fileInfo, this.outputFormat);
				}
				else if (this.variant == var2Xlsx)
				{
					ini.SetFileType(IniSection_Convert, IniEntry_OutFormat, tpc.fileInfo, this.outputFormat);
				}
			}
		}

		/// <summary>
		/// Converter for one run or one Data. It keeps the shared conversion state (S_Pdf, S_Tiff,
		/// pageRange, existingFileActions, DemoVersionText and others) on the instance. The convert
		/// and split methods change parts of it temporarily and set them back.
		/// </summary>
		public class TP_Cnv2Any : Converter
		{
			/// <summary>
			/// Assigned by Run after construction; IsCancelling and OnAbnormalExit dereference it.
			/// </summary>
			internal RunData rdata;
			private readonly SerializableSettings ss;

			private readonly Convert2Any_Action action;

			/// <summary>
			/// PDF split settings, stored beside S_Pdf in the "OutFormat_&lt;name&gt;.Split"
			/// section.
			/// </summary>
			private readonly Tp_SplitFileByPages pdfSplit = new Tp_SplitFileByPages();

			internal TP_Cnv2Any(Convert2Any_Action action, SerializableSettings ss, bool useOCR)
			{
				this.action = action;
				this.ss = ss;
				TP_Ctor(this, ss, "TP_Cnv2Any", useOCR);
			}

			/// <summary>
			/// Cancels when the whole process is terminating or when this document is being
			/// cancelled; a delegate that is null counts as not cancelling.
			/// </summary>
			protected override bool IsCancelling()
			{
				if ((rdata.IsTerminating?.Invoke()).GetValueOrDefault())
					return true;

				return (rdata.IsDocumentCancelling?.Invoke(rdata.docUid)).GetValueOrDefault();
			}

			/// <summary>
			/// Pumps the window message queue while waiting.
			/// </summary>
			protected override void OnWaitForTL()
			{
				Utils.Win32.AppProcessMessages();
			}

			protected override void OnAbnormalExit(Utils.RC rc, string reason)
			{
				rdata.log.Error("TaskLauncher was closed due to unrecoverable error" + "\n" + reason);
			}

			/// <summary>
			/// Builds the centered demo-version text watermark from DemoVersionText with a
			/// pixel-sized Arial font and small negative offsets. The link is an empty string when
			/// none was given.
			/// </summary>
			public override Tp_TextWatermark CreateDemoVersionTextWatermark()
			{
				Tp_TextWatermark wm = new Tp_TextWatermark
				{
					enabled = true,
					forPrinting = false,
					pageRange = DemoVersionText_DefPageRange,

					template = DemoVersionText,
					font = new Tp_Font()
					{
						family = "Arial",
						size = new decimal(1.4),
						color = 0xFF081040,
						sizeUnit = Utils.Measurement.Unit.Pixel
					},
					horPos = Utils.Position.Center,
					verPos = Utils.Position.Center,
					horOffset = new decimal(-3),
					verOffset = new decimal(-1.5),
					backgroundColor = 0x30FFFFFF,
					url = DemoVersionLink ?? "" // DemoVersionLink can be null
				};
				return wm;
			}

			/// <summary>
			/// With debugDumpScript set, the script dump is switched on and the executor settings
			/// are flagged for refresh before the variant-specific conversion runs.
			/// </summary>
			internal Utils.RC ConvertFile(RunData rdata, Data d)
			{
				if (rdata.debugDumpScript)
				{
					DbgDumpScript(true);
					refreshExecutorSettings = true;
				}

				switch (rdata.variant)
				{
					case var2Img:
						return ConvertFileToImage(rdata, d);
					case var2Pdf:
						return ConvertFileToPDF(rdata, d);
					case var2Xps:
						return ConvertFileToXPS(rdata, d);
					case var2Xlsx:
						return ConvertFileToXLSX_CSV(rdata, d);
					default:
						return Utils.RC.InvalidValue;
				}
			}

			/// <summary>
			/// Converts to the chosen image format. The first output is copied next to the source
			/// as rdata.newFilepath. With more than one output and a following action, the rest is
			/// passed on through rdata.newFiles. With the user folder enabled, each output is
			/// copied there, or appended to a TIFF of the same name there.
			/// </summary>
			private Utils.RC ConvertFileToImage(RunData rdata, Data d)
			{
				Utils.IniFile mergeData = null;
				// Resize parameters go to the converter as merge data only when a fit mode is set;
				// otherwise mergeData stays null.
				if (d.tps.fitMode != Utils.FitMode.None)
				{
					mergeData = new Utils.IniFile();
					d.tps.Set(mergeData, "EditOper_100_PageResize");
				}

				Utils.RC rc = Utils.RC.Unexpected;
				string tempPath = null;
				bool filesMoved = false;
				try
				{
					// A unique temp folder per run, so outputs of this conversion are not mixed
					// with other files.
					tempPath = rdata.tempFolder.GetUniqueFolder("cti", true);

					bool applyingMultipageType = false;
					// The same two-step combining as in the PDF path. Pages are written as
					// single-page TIFFs to the temp folder and then appended to the target TIFF
					// one by one in the loop below.
					// The dialog's "append"/"prepend" (InsertOrAppendPages, at InsertTo) take the same path.
					if (d.outputFormat == Utils.FileType.Tiff && (S_Tiff.MultipageType.GetValueOrDefault() == Utils.MultipageType.CombineToMultipage || S_Tiff.MultipageType == Utils.MultipageType.InsertOrAppendPages))
					{
						// This change to S_Tiff stays on the converter instance; the append loop
						// below sets CombineToMultipage again for each appended file.
						S_Tiff.MultipageType = Utils.MultipageType.CombineToSinglePage;
						applyingMultipageType = true;
					}

					rc = ConvertFile(new Utils.FileSource(rdata.filepath), tempPath, d.outputFormat, out Utils.IniFile resultData, mergeData);
					if (rc != Utils.RC.OK)
						return rc;

					// Copy to source folder? - no
					// Copy to OutputFolder?  - yes
					List<string> outputPaths = resultData.GetStringEntriesList("Result", "F_");
					if (outputPaths.IsNullOrEmpty())
						return Utils.RC.CantGetResult;

					// Change rdata.filepath to one of output file
					rdata.newFilepath = Utils.LongPath.Combine(Utils.LongPath.GetDirectoryName(rdata.filepath), Utils.LongPath.GetFileName(outputPaths[0]));
					if (!Utils.FSExtensions.CopyFile_Logged(outputPaths[0], rdata.newFilepath, Utils.FSExtensions.CopyFileMode.NoExtras, log))
						return Utils.RC.CopyFilesFailed;

					// Move to output folder if all is ok
					filesMoved = !rdata.isLastActionInChain && outputPaths.Count > 1;
					if (filesMoved)
					{
						// Move remaining to next action
						if (rdata.newFiles == null)
							rdata.newFiles = new List<string>();
						// The extra files still live in the temp folder, which is why finally
						// keeps it when filesMoved is set.
						rdata.newFiles.AddRange(outputPaths.Skip(1));
					}

					if (d.saveToUserSpecifiedFolder)
					{
						// d.outputFolder is rewritten in place with macros resolved, so the Data
						// passed in now holds the resolved path.
						TryResolveOutputFolderMacros(rdata.filepath, ref d.outputFolder, this, null, rdata.log, rdata.srcDocPath);

						// restoreSubfolders is a converter setting; rdata.subfolder is null for
						// files outside a subfolder, and then the output folder is used unchanged.
						if (restoreSubfolders && rdata.subfolder != null)
						{
							d.outputFolder = Utils.LongPath.Combine(d.outputFolder, rdata.subfolder);
						}

						if (!Utils.FSExtensions.CreateFolder_Logged(d.outputFolder, log))
						{
							return Utils.RC.CreateFolderFailed;
						}

						foreach (string file in outputPaths)
						{
							if (applyingMultipageType)
							{
								S_Tiff.MultipageType = Utils.MultipageType.CombineToMultipage;
								// The combined TIFF takes the name of the per-page file being
								// appended, inside the output folder.
								S_Tiff.CombineFile = Utils.LongPath.GetFileName(file);
								// The target path and the append step are passed to
								// rdata.Amf.Execute, whose return code ends the loop when it is
								// not OK.
								rc = rdata.Amf.Execute(Utils.LongPath.Combine(d.outputFolder, S_Tiff.CombineFile),
									() =>
									{
										// the converted file holds the page range's pages already: all of them are appended
										var allPages = new Utils.IniFile();
										allPages.SetString(IniSection_Query, "PageRange", "all");
										Utils.RC rc2 = ConvertFile(new Utils.FileSource(file), d.outputFolder, Utils.FileType.Tiff, out Utils.IniFile _, allPages);
										return rc2;
									});
								if (rc != Utils.RC.OK)
								{
									log.Error("Append to TIFF failed");
									return rc;
								}
							}
							else
							{
								// Without combining, each output is copied under its own name and
								// existingFileActions decides what happens when the name is taken.
								if (!Utils.FSExtensions.CopyFile_Logged(file, Utils.LongPath.Combine(d.outputFolder, Utils.LongPath.GetFileName(file)), Utils.FSExtensions.ExistingFileMode2CopyFileMode(existingFileActions), log))
								{
									log.Error("Copy to destination folder failed");
									return Utils.RC.CopyFilesFailed;
								}
							}
						}
					}
				}
				catch (Exception ex)
				{
					log.Error(ex.ToString());
					rc = Utils.RC.Unexpected;
				}
				finally
				{
					// When files were handed to the next action the temp folder is left in place
					// for it.
					if (!filesMoved) // Delete only if not moved to next action!
						Utils.FSExtensions.DeleteFolder_Logged(tempPath, true, log);
					// The source is deleted whenever rdata.newFilepath names a different path.
					if (!Utils.FSExtensions.IsPathEquals(rdata.filepath, rdata.newFilepath))
						Utils.FSExtensions.DeleteFile_Logged(rdata.filepath, log);
				}
				return rc;
			}

			/// <summary>
			/// Converts to PDF. It may first read limits from the file name, split the source into
			/// parts, and convert raster input with OCR disabled. Then it copies the first PDF as
			/// the chain's new file. It also copies each PDF or appends it into the user folder,
			/// and may move a combined file that grew too large. Both temp folders are removed in
			/// finally.
			/// </summary>
			private Utils.RC ConvertFileToPDF(RunData rdata, Data d)
			{
				Utils.RC rc = Utils.RC.Unexpected;
				string tempPath = null;
				string splitTempPath = null;
				try
				{
					tempPath = rdata.tempFolder.GetUniqueFolder("ctp", true);
					// A second temp folder takes the split parts, kept apart from the converted
					// PDFs in tempPath.
					splitTempPath = rdata.tempFolder.GetUniqueFolder("stf", true);

					if (d.settingsFromName)
					{
						// Arguments are looked for in the current file path first and then in the
						// source document path.
						bool res = action.GetArgsFromFilepath(rdata.filepath, out var parmsFromName);
						if (!res)
							res = action.GetArgsFromFilepath(rdata.srcDocPath, out parmsFromName);

						if (res)
						{
							// s starts null; C# concatenation treats null as empty, so the first
							// += gives a plain string.
							string s = null;
							// maxpages is applied only when a post-processing action is
							// configured, that is when ppcf.action is not -1.
							if (parmsFromName.ContainsKey("maxpages") && (int)d.ppcf.action != -1)
							{
								if (int.TryParse(parmsFromName["maxpages"], out int num))
								{
									d.ppcf.maxPages = num;
									s += $"maxpages='{num}' ";
								}
								else
								{
									s += $"Error parse: '{parmsFromName["maxpages"]}'";
								}
							}

							if (parmsFromName.ContainsKey("pagerange"))
							{
								// A pagerange from the file name replaces the converter's page
								// range for this run.
								pageRange = parmsFromName["pagerange"];
								s += $"pagerange='{pageRange}' ";
							}

							if (!s.IsNullOrEmpty())
								rdata.log.Warning($"Found the following parameters from the filename: {s}");
						}
					}

					List<string> files = new List<string>(1)
					{
						rdata.filepath
					};

					// This relies on the SplitMode order: modes from ByKeyword upward are split
					// here into page-range parts, and each part is then converted as is.
					if (S_Pdf.MultipageType.GetValueOrDefault() == Utils.MultipageType.SplittedMultipage && pdfSplit.mode >= Utils.SplitMode.ByKeyword)
					{
						S_Pdf.MultipageType = Utils.MultipageType.AsIs;
						S_Pdf.SplitMode = Utils.SplitMode.ByPageInterval;
						List<string> outputPaths3 = null;
						switch (pdfSplit.mode)
						{
							case Utils.SplitMode.ByKeyword:
								rc = SplitByKeyword(rdata.filepath, splitTempPath, out outputPaths3);
								break;
							case Utils.SplitMode.ByBarcode:
								rc = SplitByBarcode(rdata.filepath, splitTempPath, out outputPaths3);
								break;
							case Utils.SplitMode.ByBlankPages:
								rc = SplitByBlankPages(rdata.filepath, splitTempPath, out outputPaths3);
								break;
							default:
								rc = Utils.RC.InvalidValue;
								break;
						}

						// A split that reports OK but gives no files is an error.
						// DownloadFromManual means the split found nothing to split on and is
						// turned into OK, so the unsplit source is converted.
						if (rc == Utils.RC.OK && outputPaths3.IsNullOrEmpty())
							return Utils.RC.CantGetResult;
						if (rc == Utils.RC.DownloadFromManual)
							rc = Utils.RC.OK;
						if (rc != Utils.RC.OK)
							return rc;

						if (!outputPaths3.IsNullOrEmpty())
							files = outputPaths3;
					}

					// Modes up to ByPage are left to the converter with the configured step;
					// content-based modes were already applied above, so here the converter splits
					// by page interval with a step of 1.
					if (pdfSplit.mode <= Utils.SplitMode.ByPage)
					{
						S_Pdf.SplitMode = pdfSplit.mode;
						S_Pdf.SplitStep = pdfSplit.splitStep;// not for ByKeyword
					}
					else
					{
						S_Pdf.SplitMode = Utils.SplitMode.ByPageInterval;
						S_Pdf.SplitStep = 1;
					}

					bool applyingMultipageType = false;
					// A request to combine into one multipage file is carried out in two steps.
					// First each input is converted to separate files in the temp folder, then
					// each of them is appended to the target through rdata.Amf in the loop below,
					// which restores CombineToMultipage for that call.
					// Append/insert into the existing file (InsertOrAppendPages, at InsertTo) takes the same path, as for TIFF.
					if (S_Pdf.MultipageType.GetValueOrDefault() == Utils.MultipageType.CombineToMultipage || S_Pdf.MultipageType == Utils.MultipageType.InsertOrAppendPages)
					{
						S_Pdf.MultipageType = Utils.MultipageType.CombineToSinglePage;
						applyingMultipageType = true;
					}

					Utils.IniFile mergeData = null;

					bool? oldOcr = null;
					Utils.FileType tp = default(Utils.FileType);
					// For a raster input with OCR requested, the TesseractOCR helper is disabled
					// for the conversion; the type is found through fileInfo.GetFileType.
					if (S_Pdf.Ocr == true && fileInfo.GetFileType(rdata.filepath, ref tp) == Utils.RC.OK && tp.IsRaster())
					{
						// oldOcr records whether the helper was already disabled, so it is later
						// re-enabled only if this method disabled it.
						oldOcr = disabledHelpers.Contains(Utils.HelperId.TesseractOCR);
						if (!oldOcr.Value)
						{
							disabledHelpers.Add(Utils.HelperId.TesseractOCR);
							refreshExecutorSettings = true;
						}
					}

					List<string> outputPaths2 = new List<string>();
					// Each input (the source or each split part) is converted into tempPath, and
					// the result lists are joined in order; the first failure stops the loop.
					foreach (string f in files)
					{
						Utils.IniFile mergeData2;
						rc = ConvertFile(new Utils.FileSource(f), tempPath, Utils.FileType.Pdf, out mergeData2, mergeData);
						if (rc != Utils.RC.OK)
							break;

						List<string> outF = mergeData2.GetStringEntriesList("Result", "F_");
						if (outF.IsNullOrEmpty())
						{
							rc = Utils.RC.CantGetResult;
							break;
						}
						else
						{
							outputPaths2.AddRange(outF);
						}
					}

					// Runs before the early return below, so the helper set is restored even when
					// conversion failed.
					if (oldOcr.HasValue && !oldOcr.Value)
					{
						disabledHelpers.Remove(Utils.HelperId.TesseractOCR);
					}

					if (rc != Utils.RC.OK)
						return rc;

					// Copy to source folder? - no
					// Copy to OutputFolder?  - yes
					// Change rdata.filepath to one of output file
					rdata.newFilepath = Utils.LongPath.Combine(Utils.LongPath.GetDirectoryName(rdata.filepath), Utils.LongPath.GetFileName(outputPaths2[0]));
					if (!Utils.FSExtensions.CopyFile_Logged(outputPaths2[0], rdata.newFilepath, Utils.FSExtensions.CopyFileMode.NoExtras, log))
						return Utils.RC.CopyFilesFailed;

					// Move to output folder if all is ok
					if (d.saveToUserSpecifiedFolder)
					{
						TryResolveOutputFolderMacros(rdata.filepath, ref d.outputFolder, this, null, rdata.log, rdata.srcDocPath);

						if (restoreSubfolders && rdata.subfolder != null)
						{
							d.outputFolder = Utils.LongPath.Combine(d.outputFolder, rdata.subfolder);
						}

						if (!Utils.FSExtensions.CreateFolder_Logged(d.outputFolder, log))
						{
							return Utils.RC.CreateFolderFailed;
						}

						foreach (string file in outputPaths2)
						{
							if (applyingMultipageType)
							{
								S_Pdf.MultipageType = Utils.MultipageType.CombineToMultipage;
								// Each appended file's own name is used as the combined target in
								// the output folder.
								S_Pdf.CombineFile = Utils.LongPath.GetFileName(file);
								rc = rdata.Amf.Execute(Utils.LongPath.Combine(d.outputFolder, S_Pdf.CombineFile),
									() =>
									{
										Utils.IniFile mergeData2 = new Utils.IniFile();
										// The merge data carries the source document path under
										// the original-file-path entry of the Query section, as
										// well as the page range.
										mergeData2.SetString(IniSection_Query, IniEntry_OriginalFilepath, rdata.srcDocPath);
										// the converted file holds the page range's pages already: all of them are appended
										mergeData2.SetString(IniSection_Query, "PageRange", "all");
										Utils.RC rc2 = ConvertFile(new Utils.FileSource(file), d.outputFolder, Utils.FileType.Pdf, out Utils.IniFile resultData, mergeData2);

										// Post-processing
										if (rc2 == Utils.RC.OK && (int)d.ppcf.action == (int)Tp_PostProcessCombinedFile.Action.Act_MoveFile)
										{
											bool shouldBeMoved = false;
											string moveFileMessage = null;

											// F_0 is the combined file the append just wrote to.
											string s = resultData.GetString("Result", "F_0", "");
											if (d.ppcf.condition == Tp_PostProcessCombinedFile.Condition.ExceedMaxPages)
											{
												int num = 0;
												rc2 = GetPagesCount(s, null, ref num, false, false, new List<string>(1)
												{
													dstPwd
												});
												// Example: with maxPages 100, a combined file of 100
												// pages is moved; 99 pages stays.
												if (rc2 == Utils.RC.OK && num >= d.ppcf.maxPages)
												{
													moveFileMessage = $"Pages number {num} >= {d.ppcf.maxPages}, file will be moved";
													shouldBeMoved = true;
												}
											}
											else if (d.ppcf.condition == Tp_PostProcessCombinedFile.Condition.ExceedMaxFileSize)
											{
												long fileLength = Utils.FSExtensions.GetFileLength(s);
												// maxFileSize is in megabytes and is multiplied in
												// long: 10 gives 10 × 1024 × 1024 = 10485760 bytes,
												// and only a longer file is moved.
												long num2 = d.ppcf.maxFileSize * 1024L * 1024L;
												if (fileLength > num2)
												{
													moveFileMessage = $"File size {fileLength} >= {num2}, file will be moved";
													shouldBeMoved = true;
												}
											}

											if (shouldBeMoved)
											{
												log.Warning(moveFileMessage);
												// into the folder (made when missing) under a free name: an earlier combined file moved there stays
												Utils.FSExtensions.CreateFolder_Logged(d.ppcf.folder, log);
												// MakeFilenameUnique picks a free name in the target
												// folder for the moved file.
												string destPath = Utils.FSExtensions.MakeFilenameUnique(Utils.LongPath.Combine(d.ppcf.folder, Utils.LongPath.GetFileName(s)));
												if (Utils.FSExtensions.MoveFile_Logged(s, destPath, log))
												{
													log.Ok("\"" + s + "\" -> \"" + destPath + "\"");
												}
												else
												{
													log.Error("Move to destination folder failed");
													// A failed move ends the append with
													// CopyFilesFailed, which the check after Execute
													// logs and returns.
													return Utils.RC.CopyFilesFailed;
												}
											}
										}
										return rc2;
									});
								if (rc != Utils.RC.OK)
								{
									log.Error("Append to PDF failed");
									return rc;
								}
							}
							else
							{
								if (!Utils.FSExtensions.CopyFile_Logged(file, Utils.LongPath.Combine(d.outputFolder, Utils.LongPath.GetFileName(file)), Utils.FSExtensions.ExistingFileMode2CopyFileMode(existingFileActions), log))
								{
									log.Error("Copy to destination folder failed");
									return Utils.RC.CopyFilesFailed;
								}
							}
						}
					}
				}
				catch (Exception ex)
				{
					log.Error(ex.ToString());
					rc = Utils.RC.Unexpected;
				}
				finally
				{
					Utils.FSExtensions.DeleteFolder_Logged(tempPath, true, log);
					Utils.FSExtensions.DeleteFolder_Logged(splitTempPath, true, log);
					if (!Utils.FSExtensions.IsPathEquals(rdata.filepath, rdata.newFilepath))
						Utils.FSExtensions.DeleteFile_Logged(rdata.filepath, log);
				}
				return rc;
			}

			/// <summary>
			/// Converts to XPS unless the product is free or not activated, in which case it
			/// returns ActivationRequired. Copying and cleanup follow the same steps as the image
			/// path, without combining or handing files on.
			/// </summary>
			private Utils.RC ConvertFileToXPS(RunData rdata, Data d)
			{
				if (rdata.IsFreeOrUnactivatedVersion("Convert to XPS"))
					return Utils.RC.ActivationRequired;

				Utils.RC rc = Utils.RC.Unexpected;
				string tempPath = null;
				try
				{
					tempPath = rdata.tempFolder.GetUniqueFolder("ctx", true);

					rc = ConvertFile(new Utils.FileSource(rdata.filepath), tempPath, Utils.FileType.Xps, out Utils.IniFile resultData);
					if (rc != Utils.RC.OK)
						return rc;

					// Copy to source folder? - no
					// Copy to OutputFolder?  - yes
					List<string> outputPaths = resultData.GetStringEntriesList("Result", "F_");
					if (outputPaths.IsNullOrEmpty())
						return Utils.RC.CantGetResult;

					// Change rdata.filepath to one of output file
					rdata.newFilepath = Utils.LongPath.Combine(Utils.LongPath.GetDirectoryName(rdata.filepath), Utils.LongPath.GetFileName(outputPaths[0]));
					if (!Utils.FSExtensions.CopyFile_Logged(outputPaths[0], rdata.newFilepath, Utils.FSExtensions.CopyFileMode.NoExtras, log))
						return Utils.RC.CopyFilesFailed;

					// Move to output folder if all is ok
					if (d.saveToUserSpecifiedFolder)
					{
						TryResolveOutputFolderMacros(rdata.filepath, ref d.outputFolder, this, null, rdata.log, rdata.srcDocPath);

						if (restoreSubfolders && rdata.subfolder != null)
						{
							d.outputFolder = Utils.LongPath.Combine(d.outputFolder, rdata.subfolder);
						}

						if (!Utils.FSExtensions.CreateFolder_Logged(d.outputFolder, log))
						{
							return Utils.RC.CreateFolderFailed;
						}

						foreach (string file in outputPaths)
						{
							if (!Utils.FSExtensions.CopyFile_Logged(file, Utils.LongPath.Combine(d.outputFolder, Utils.LongPath.GetFileName(file)), Utils.FSExtensions.ExistingFileMode2CopyFileMode(existingFileActions), log))
							{
								log.Error("Copy to destination folder failed");
								return Utils.RC.CopyFilesFailed;
							}
						}
					}
				}
				catch (Exception ex)
				{
					log.Error(ex.ToString());
					rc = Utils.RC.Unexpected;
				}
				finally
				{
					Utils.FSExtensions.DeleteFolder_Logged(tempPath, true, log);
					if (!Utils.FSExtensions.IsPathEquals(rdata.filepath, rdata.newFilepath))
						Utils.FSExtensions.DeleteFile_Logged(rdata.filepath, log);
				}
				return rc;
			}

			/// <summary>
			/// Converts a spreadsheet to d.outputFormat (XLSX or CSV) behind the same activation
			/// check, then copies the results like the XPS path.
			/// </summary>
			private Utils.RC ConvertFileToXLSX_CSV(RunData rdata, Data d)
			{
				// The feature name in the check includes the format, for example "Convert to CSV".
				if (rdata.IsFreeOrUnactivatedVersion($"Convert to {d.outputFormat.ToString().ToUpperInvariant()}"))
					return Utils.RC.ActivationRequired;

				Utils.RC rc = Utils.RC.Unexpected;
				string tempPath = null;
				try
				{
					tempPath = rdata.tempFolder.GetUniqueFolder("ctx", true);

					rc = ConvertFile(new Utils.FileSource(rdata.filepath), tempPath, d.outputFormat, out Utils.IniFile resultData);
					if (rc != Utils.RC.OK)
						return rc;

					// Copy to source folder? - no
					// Copy to OutputFolder?  - yes
					List<string> outputPaths = resultData.GetStringEntriesList("Result", "F_");
					if (outputPaths.IsNullOrEmpty())
						return Utils.RC.CantGetResult;

					// Change rdata.filepath to one of output file
					rdata.newFilepath = Utils.LongPath.Combine(Utils.LongPath.GetDirectoryName(rdata.filepath), Utils.LongPath.GetFileName(outputPaths[0]));
					if (!Utils.FSExtensions.CopyFile_Logged(outputPaths[0], rdata.newFilepath, Utils.FSExtensions.CopyFileMode.NoExtras, log))
						return Utils.RC.CopyFilesFailed;

					// Move to output folder if all is ok
					if (d.saveToUserSpecifiedFolder)
					{
						TryResolveOutputFolderMacros(rdata.filepath, ref d.outputFolder, this, null, rdata.log, rdata.srcDocPath);

						if (restoreSubfolders && rdata.subfolder != null)
						{
							d.outputFolder = Utils.LongPath.Combine(d.outputFolder, rdata.subfolder);
						}

						if (!Utils.FSExtensions.CreateFolder_Logged(d.outputFolder, log))
						{
							return Utils.RC.CreateFolderFailed;
						}

						foreach (string file in outputPaths)
						{
							if (!Utils.FSExtensions.CopyFile_Logged(file, Utils.LongPath.Combine(d.outputFolder, Utils.LongPath.GetFileName(file)), Utils.FSExtensions.ExistingFileMode2CopyFileMode(existingFileActions), log))
							{
								log.Error("Copy to destination folder failed");
								return Utils.RC.CopyFilesFailed;
							}
						}
					}
				}
				catch (Exception ex)
				{
					log.Error(ex.ToString());
					rc = Utils.RC.Unexpected;
				}
				finally
				{
					Utils.FSExtensions.DeleteFolder_Logged(tempPath, true, log);
					if (!Utils.FSExtensions.IsPathEquals(rdata.filepath, rdata.newFilepath))
						Utils.FSExtensions.DeleteFile_Logged(rdata.filepath, log);
				}
				return rc;
			}

			/// <summary>
			/// Loads all converter settings from ini. When readenOk is false, the application's own
			/// defaults are first written into ini through ReplaceTPDefaultsToFMDefaults and then
			/// loaded like stored values. The core settings from ss are added after the INI
			/// sections.
			/// </summary>
			internal void LoadSettings(Utils.IniFile ini, bool readenOk)
			{
				if (!readenOk)
					ReplaceTPDefaultsToFMDefaults(ini, ss);

				LoadCommunicatorSetting(ini, IniSection_General, readenOk);
				LoadConvertSetting(ini, IniSection_Convert);
				LoadAdditionalSettings(ini);
				LoadFileInfoSetting(ini, IniSection_FileInfo, fileInfo);
				AddFMCoreSettings(this, ss);

				// Each per-format section is named "OutFormat_" plus the format's Name, and the
				// PDF split settings go in that section name plus ".Split".
				string sn = IniSection_OutFormat + "_" + S_Pdf.Name;
				S_Pdf.Get(ini, sn);
				pdfSplit.Get(ini, sn + ".Split");

				S_Jpeg.Get(ini, IniSection_OutFormat + "_" + S_Jpeg.Name);
				S_Png.Get(ini, IniSection_OutFormat + "_" + S_Png.Name);
				S_Tiff.Get(ini, IniSection_OutFormat + "_" + S_Tiff.Name);
			}

			/// <summary>
			/// Writes the same sections LoadSettings reads, so a save and a reload keep the
			/// converter's settings.
			/// </summary>
			internal void SaveSettings(Utils.IniFile ini)
			{
				SaveCommunicatorSetting(ini, IniSection_General);
				SaveConvertSetting(ini, IniSection_Convert);
				SaveAdditionalSettings(ini);
				SaveFileInfoSetting(ini, IniSection_FileInfo);

				string sn = IniSection_OutFormat + "_" + S_Pdf.Name;
				S_Pdf.Set(ini, sn);
				pdfSplit.Set(ini, sn + ".Split");

				S_Jpeg.Set(ini, IniSection_OutFormat + "_" + S_Jpeg.Name);
				S_Png.Set(ini, IniSection_OutFormat + "_" + S_Png.Name);
				S_Tiff.Set(ini, IniSection_OutFormat + "_" + S_Tiff.Name);
			}

			/// <summary>
			/// Splits a PDF where pages contain pdfSplit.keyword, case-insensitive. The source is
			/// first turned into text files for each page. Each matching page starts a new part,
			/// and every part is converted to PDF in outputFolder. A missing keyword returns
			/// NullArgument. DownloadFromManual means nothing to split; ConvertFileToPDF reads that
			/// as "use the source unsplit".
			/// </summary>
			public Utils.RC SplitByKeyword(string filepath, string outputFolder, out List<string> splittedFiles)
			{
				splittedFiles = null;
				if (pdfSplit.keyword.IsNullOrWhiteSpace())
				{
					log.Error("Keyword missing");
					return Utils.RC.NullArgument;
				}

				log.Info("SplitByKeyword: Try splitting the file into text pages");
				Utils.IniFile iniCfg = new Utils.IniFile();
				// Multipage type 1 is set for the text output, for per-page text files as the log
				// message above says.
				iniCfg.SetInt("OutFormat_Text", "MultipageType", 1);
				Utils.RC rc;
				rc = ConvertFileUsingExternalSettings(new Utils.FileSource(filepath), outputFolder, Utils.FileType.Txt, iniCfg, out Utils.IniFile iniData);
				if (rc != Utils.RC.OK)
				{
					log.Error("Split to text failed: " + rc.GetDescription());
					return rc;
				}

				List<string> outputPaths = iniData.GetStringEntriesList("Result", "F_");
				if (outputPaths.IsNullOrEmpty())
				{
					log.Warning("No text pages found; splitting is skipped");
					return Utils.RC.DownloadFromManual;
				}

				log.Ok("Pages count: " + $"{outputPaths.Count}");
				List<string> list2 = new List<string>();
				int num = 0;
				int num2 = 0;
				// Trace with 5 pages and the keyword on pages 0 and 2 (zero-based): page 0 only
				// sets num to 0, page 2 adds "1-2" and sets num to 2, and the step after the loop
				// adds "3-5".
				for (int i = 0; i < outputPaths.Count; i++)
				{
					try
					{
						string text = Utils.LongFile.ReadAllText(outputPaths[i]);
						if (text.Contains(pdfSplit.keyword, StringComparison.InvariantCultureIgnoreCase))
						{
							if (i > 0)
							{
								string s = $"{num + 1}-{i}";
								list2.Add(s);
								log.Info($"Range{num2++}: {s}");
							}
							num = i;
						}
					}
					catch (Exception ex)
					{
						log.Error($"Read \"{outputPaths[i]}\" failed: {ex}");
						return Utils.RC.CantReadTextFromFile;
					}
				}
				// Adds the last part, from the last keyword page to the end; with no keyword on
				// any page it is "1-N", the whole file.
				if (num <= outputPaths.Count - 1)
				{
					string s2 = $"{num + 1}-{outputPaths.Count}";
					list2.Add(s2);
					log.Info($"Range{num2++}: {s2}");
				}
				if (list2.IsNullOrEmpty())
				{
					log.Warning("No pages with keyword found; splitting is skipped");
					return Utils.RC.DownloadFromManual;
				}

				// The text files are removed so that only the PDF parts end up in the folder.
				outputFolder.EmptyFolder();
				List<string> list3 = new List<string>();
				string oldPageRange = pageRange; string oldDemoVersionText = DemoVersionText;
				// the parts bear the source's name: each gets a name of its own, whatever the existing-file mode
				var oldExistingFileActions = existingFileActions; existingFileActions = Utils.ExistingFileMode.AddUnique;
				DemoVersionText = null;
				try
				{
					foreach (string item in list2)
					{
						// Each part is the same source converted with its own page range.
						pageRange = item;
						rc = ConvertFile(new Utils.FileSource(filepath), outputFolder, Utils.FileType.Pdf, out iniData);
						if (rc != Utils.RC.OK)
							return rc;

						List<string> list9 = iniData.GetStringEntriesList("Result", "F_");
						if (list9.IsNullOrEmpty())
						{
							return Utils.RC.CantGetResult;
						}
						list3.AddRange(list9);
					}
					splittedFiles = list3;
					log.Ok("SplitByKeyword done");
				}
				finally
				{
					pageRange = oldPageRange;
					existingFileActions = oldExistingFileActions;
					DemoVersionText = oldDemoVersionText;
				}

				return Utils.RC.OK;
			}

			/// <summary>
			/// Splits a PDF at pages that carry a barcode, optionally limited to
			/// pdfSplit.enabledBarcodeIds. Each run of pages between barcode pages becomes one PDF
			/// part, and the barcode pages themselves are left out. DownloadFromManual is returned
			/// when there are no barcode pages or no other pages.
			/// </summary>
			public Utils.RC SplitByBarcode(string filepath, string outputFolder, out List<string> splittedFiles)
			{
				splittedFiles = null;
				string oldPageRange = pageRange; string oldDemoVersionText = DemoVersionText;
				// the parts bear the source's name: each gets a name of its own, whatever the existing-file mode
				var oldExistingFileActions = existingFileActions; existingFileActions = Utils.ExistingFileMode.AddUnique;
				DemoVersionText = null;
				try
				{
					log.Info("SplitByBarcode: trying to split \"" + filepath + "\" by barcodes");
					if (pdfSplit.enabledBarcodeIds.IsNullOrEmpty())
						log.Info("SplitByBarcode: All barcodes are allowed");
					else
					{
						string s = "";
						foreach (int barc in pdfSplit.enabledBarcodeIds)
						{
							// Each id is logged by its BarcodeFormat name when it parses as one,
							// otherwise as the number.
							if (Enum.TryParse(barc.ToString(), true, out Utils.BarcodeFormat result))
								s += $"{result},";
							else
								s += $"{barc},";
						}
						log.Info("SplitByBarcode: " + s.TrimEnd(','));
					}

					log.Info("Try get page with barcodes");
					// Page numbers in pagesWithBarcode (Item1) are one-based, as the "- 1" below
					// shows.
					Utils.RC rc = GetPagesWithBarcodes(filepath, null, "all", pdfSplit.enabledBarcodeIds?.ToList(), null,
						out List<Tuple<int, List<string>>> pagesWithBarcode, out int numPagesInFile);
					if (rc != Utils.RC.OK)
					{
						log.Error("GetPagesWithBarcodes failed: " + rc.GetDescription());
						return rc;
					}
					if (pagesWithBarcode.IsNullOrEmpty())
					{
						log.Warning("No pages with barcodes found; splitting is skipped");
						return Utils.RC.DownloadFromManual;
					}

					log.Ok($"Barcode found on: {pagesWithBarcode.Count} page(s)");
					foreach (var pp in pagesWithBarcode)
					{
						log.Details($"{pp.Item1} {JoinBarcodes()}");

						string JoinBarcodes()
						{
							string joined = "";
							foreach (string str in pp.Item2)
							{
								joined += str + ",";
							}
							return joined;
						}
					}

					List<string> pageRangesWitoutBarcode = new List<string>();
					int i = 0;
					// Trace with 6 pages and barcodes on pages 3 and 5: the first pass gives "1,2"
					// and moves i to 3, the second gives "4" and moves i to 5, and the tail step
					// below gives "6".
					for (int num55 = 0; num55 < pagesWithBarcode.Count; num55++)
					{
						int num58 = pagesWithBarcode[num55].Item1 - 1;
						string s = "";
						while (i < num58)
						{
							s += $"{i + 1},";
							i++;
						}
						// Skips the barcode page itself; two barcode pages in a row add no empty
						// part.
						i = num58 + 1;
						if (!s.IsNullOrEmpty())
						{
							s = s.TrimEnd(',');
							pageRangesWitoutBarcode.Add(s);
							log.Details(s);
						}
					}
					// The pages after the last barcode page form the final part.
					if (i < numPagesInFile)
					{
						string s = "";
						while (i < numPagesInFile)
						{
							s += $"{i + 1},";
							i++;
						}
						if (!s.IsNullOrEmpty())
						{
							s = s.TrimEnd(',');
							pageRangesWitoutBarcode.Add(s);
							log.Details(s);
						}
					}

					if (pageRangesWitoutBarcode.IsNullOrEmpty())
					{
						log.Warning("No pages without barcodes found");
						return Utils.RC.DownloadFromManual;
					}
					foreach (string splittedFile in pageRangesWitoutBarcode)
					{
						pageRange = splittedFile;

						rc = ConvertFile(new Utils.FileSource(filepath), outputFolder, Utils.FileType.Pdf, out Utils.IniFile iniData);
						if (rc != Utils.RC.OK)
							return rc;

						List<string> list9 = iniData.GetStringEntriesList("Result", "F_");
						if (list9.IsNullOrEmpty())
						{
							return Utils.RC.CantGetResult;
						}

						if (splittedFiles == null)
							splittedFiles = new List<string>();
						splittedFiles.AddRange(list9);
					}

					log.Ok("SplitByBarcode done");
				}
				finally
				{
					pageRange = oldPageRange;
					existingFileActions = oldExistingFileActions;
					DemoVersionText = oldDemoVersionText;
				}

				return Utils.RC.OK;
			}

			/// <summary>
			/// Splits a PDF at blank pages. It asks for the range of pages that are not empty,
			/// turns it into compact form, and converts each comma-separated piece of that form to
			/// one PDF part. DownloadFromManual is returned when no page is blank.
			/// </summary>
			public Utils.RC SplitByBlankPages(string filepath, string outputFolder, out List<string> splittedFiles)
			{
				splittedFiles = null;
				string oldPageRange = pageRange; string oldDemoVersionText = DemoVersionText;
				// the parts bear the source's name: each gets a name of its own, whatever the existing-file mode
				var oldExistingFileActions = existingFileActions; existingFileActions = Utils.ExistingFileMode.AddUnique;
				DemoVersionText = null;
				try
				{
					log.Info("SplitByBlankPages: try to obtaining a range of not blank pages");
					Utils.RC rc = GetNotEmptyPages(filepath, null, "all", out string originalPageRange, out int pagesCount, null);
					if (rc != Utils.RC.OK)
					{
						log.Error("SplitByBlankPages failed: " + rc.GetDescription());
						return rc;
					}
					// A range that cannot be put into compact form ends the split with
					// PageRangeComplicated.
					if (!Utils.PageRangeWrapper.ToCompactForm(originalPageRange, pagesCount, out string compactPageRanges))
					{
						log.Error("Led to an unacceptable range: " + originalPageRange);
						return Utils.RC.PageRangeComplicated;
					}
					if (Utils.PageRangeWrapper.IsAllPages(originalPageRange, pagesCount))
					{
						log.Warning("No blank pages found; splitting is skipped");
						return Utils.RC.DownloadFromManual;
					}

					log.Info("Range with no blank pages: " + compactPageRanges);
					// For example, a compact form "1-2,4-6" gives the parts "1-2" and "4-6", with
					// blank page 3 left out.
					string[] splittedRanges = compactPageRanges.Split(new char[1] { ',' }, StringSplitOptions.RemoveEmptyEntries);
					foreach (string splittedRange in splittedRanges)
					{
						pageRange = splittedRange;

						rc = ConvertFile(new Utils.FileSource(filepath), outputFolder, Utils.FileType.Pdf, out Utils.IniFile iniData);
						if (rc != Utils.RC.OK)
							return rc;

						List<string> list9 = iniData.GetStringEntriesList("Result", "F_");
						if (list9.IsNullOrEmpty())
						{
							return Utils.RC.CantGetResult;
						}

						if (splittedFiles == null)
							splittedFiles = new List<string>();
						splittedFiles.AddRange(list9);
					}
					log.Ok("SplitByBlankPages done");
				}
				finally
				{
					pageRange = oldPageRange;
					existingFileActions = oldExistingFileActions;
					DemoVersionText = oldDemoVersionText;
				}

				return Utils.RC.OK;
			}
		}
	}
}

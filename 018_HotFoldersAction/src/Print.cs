/*
 * Implements the hot-folder "print" action, which prints each incoming file with the settings
 * saved for the action. The nested Data class turns the stored INI text into a TP_Printer and
 * back, and feeds the settings dialog and the chain descriptions. Run rebuilds Data for each job
 * and can override printer options with values taken from the file name. It then picks the
 * printer, either the system default or one saved with its DEVMODE, and builds an optional cover
 * page or demo watermark into an extra INI. Finally it prints through TP_Printer, which can swap
 * in a load-balanced printer and turn some missing-content errors into warnings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Utils;
using Utils.Localization;
using static Utils.Paper;
using HotFolders;
using TaskProcessor.Communicator;

namespace HotFolders.Action
{
public class Print_Action: PluginAction_Base
{
	public override string Name { get { return "print"; } }
	public override string Description { get { return T._("Print document"); } }
	public override string MenuGroup { get { return "MG_4"; } }
	/// <summary>
	/// Returns null when the merged resource dictionary loaded in the constructor has no
	/// "Image_img" entry.
	/// </summary>
	public override object Image { get { return resources.Contains("Image_img")? resources["Image_img"]: null; } }

//###################################################

#region resources
private readonly ResourceDictionary resources = new ResourceDictionary();
#endregion resources

//###################################################
#region Custom properties

#endregion

//###################################################
#region Constructors

public Print_Action()
{
	// Merges the XAML resource dictionary from the plugin assembly, so the Image property can look
	// up its icon by key.
	resources.MergedDictionaries.Add(new ResourceDictionary()
	{
		Source = new Uri("pack://application:,,,/Print;component/res/resourcedictionary.xaml", UriKind.Absolute)
	});
}
#endregion Constructors
//###################################################

public override void GetSettings(ActionSettings settings, out List<string> descriptions)
{
	var data = new Data(settings);
	// Supplies three descriptions, from fullest to shortest, for the caller to choose from.
	// Writing back through ToActionSettings stores the settings again in the current INI layout.
	descriptions = new List<string>(3)
	{
		data.FullDescription(),
		data.Description(),
		data.MediumDescription()
	};
	settings.canBeLastActionInChain = data.CanBeLastActionInChain();
	data.ToActionSettings(settings);
}

public override bool EditSettings(EditSettingsData esdata)
{
	var data = new Data(esdata.settings);
	// Data builds tpp in FromActionSettings, so this check only fails if construction left it
	// unset.
	if (data.tpp == null)
		return false;

	var dlg = new EditSettingsDialog(this, data, esdata) { Owner = esdata.windowOwner as Window };
	// In debug mode the dialog is handed back unshown, and true is returned without saving
	// anything.
	if (esdata.getDialogWindowForDebug)
	{
		esdata.dlgWindow = dlg;
		return true;
	}

	if (dlg.ShowDialog() == true)
	{
		esdata.descriptionString = data.Description();
		esdata.settings.variant = esdata.variant;

		// Keeps the serialized string from before saving, so that true is returned only if the
		// confirmed dialog really changed the stored settings.
		var oldSettings = esdata.settings.settings;

		data.ToActionSettings(esdata.settings);

		return oldSettings != esdata.settings.settings;
	}
	return false;
}

/// <summary>
/// Builds a cover page from a user file given as "*path". A ".cover" file is read as UTF-16 INI
/// text, and its AddTextWatermark templates have their macros expanded. Any other file is read as
/// an HTML template and expanded as a whole. On success the result goes out through
/// coverPageTemplate; on failure an RC error is returned and the output may be left null.
/// </summary>
RC MakeCustomCoverPageTemplate(TP_Printer tpp, RunData rdata, out string coverPageTemplate)
{
	coverPageTemplate = null;

	rdata.log.Info("Make custom cover page");
	bool isTemplateFile;
	var filePath = "";
	try
	{
		// The leading '*' only marks the template as custom (see Run and ConvertOldSettings), so
		// it is stripped to get the real path.
		filePath = tpp.CoverPageTemplate.TrimStart('*');
		if (filePath.GetExtLower() == "cover")
		{
			isTemplateFile = false;
			coverPageTemplate = LongFile.ReadAllText(filePath, System.Text.Encoding.Unicode);
		}
		else
		{
			isTemplateFile = true;
			coverPageTemplate = LongFile.ReadAllText(filePath);
		}
	}
	catch
	{
		rdata.log.Error("Can't read cover page \"" + filePath + "\"");
		return RC.FileNotFound;
	}

	RC rc;
	try
	{
		var macros = new CoverMacros(tpp, rdata, false);
		// CoverMacros is created with demo=false, so the "textfree" macro expands to an empty
		// string here.
		if (isTemplateFile)
		{
			var html = macros.Expand(coverPageTemplate);
			// An empty expansion counts as a format error, even if the file itself was read.
			if (html.IsNullOrEmpty())
			{
				return RC.BadDataFormat;
			}
			coverPageTemplate = html;
		}
		else
		{
			var ini = IniFile.FromString(coverPageTemplate);
			if (ini == null)
			{
				rdata.log.Error("(1)The cover page file is not in the correct format");
				return RC.NotAcceptedFormat;
			}
			if (!ini.GetBool("General", "CoverPage"))
			{
				rdata.log.Error("(2)The cover page file is not in the correct format");
				return RC.NotAcceptedFormat;
			}

			// Only sections named "EditOper_…AddTextWatermark" carry macro templates. Every other
			// section of the INI is written back unchanged.
			var sections = ini.EnumSections("EditOper_");
			if (sections != null)
			{
				foreach (var section in sections.Where(x => x.EndsWith("AddTextWatermark")))
				{
					ini.SetString(section, "Template", macros.Expand(ini.GetString(section, "Template")));
				}
			}

			coverPageTemplate = ini.ToString();
		}
		rc = RC.Ok;
	}
	catch (Exception ex)
	{
		rdata.log.Error("Custom cover page failed: " + ex.ToString());
		rc = RC.BadDataFormat;
	}

	return rc;
}

/// <summary>
/// Builds a built-in cover page. In demo mode the HTML comes from rdata.stdCoverPageHtml. Otherwise
/// the template name is looked up as "&lt;name&gt;.html" in the "coverpages" folder next to the
/// entry assembly, and then as "&lt;name&gt;.cover" if reading the HTML throws. The output is
/// either expanded HTML or INI text whose watermark templates have been expanded.
/// </summary>
RC MakeStdCoverPageTemplate(TP_Printer tpp, RunData rdata, bool demo, out string htmlTemplate)
{
	htmlTemplate = null;
	var rc = RC.Ok;
	var coverPageTypeStr = demo ? "demo cover page" : "cover page";
	rdata.log.Info("Make " + coverPageTypeStr);

	try
	{
		var macros = new CoverMacros(tpp, rdata, demo);

		if (demo)
		{
			htmlTemplate = macros.Expand(rdata.stdCoverPageHtml);
			if (htmlTemplate.IsNullOrEmpty())
			{
				rdata.log.Error(coverPageTypeStr + ": bad template");
				return RC.BadDataFormat;
			}
		}
		else
		{
			string template = null;
			var filePath = "";
			var coverPageAsDocument = false;
			IniFile ini = null;
			try
			{
				// For example, the template name "Basic" resolves to "<app
				// dir>\coverpages\Basic.html".
				filePath = LongPath.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location) + @"\coverpages\" + tpp.CoverPageTemplate + ".html";
				template = LongFile.ReadAllText(filePath);
				// A readable but empty HTML file returns FileNotFound at once. The ".cover"
				// fallback is only reached when reading throws.
				if (template.IsNullOrEmpty())
				{
					rdata.log.Error("Can't read cover page \"" + filePath + "\"");
					return RC.FileNotFound;
				}
				coverPageAsDocument = true;
			}
			catch
			{
				filePath = LongPath.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location) + @"\coverpages\" + tpp.CoverPageTemplate + ".cover";
				ini = IniFile.FromFile(filePath);
				if (ini == null)
				{
					// Tells "file missing" apart from "file present but not parseable" when
					// choosing the error code.
					if (!filePath.FileExists())
					{
						rdata.log.Error("Cover page file not found");
						return RC.FileNotFound;
					}
					rdata.log.Error("The cover page file is not in the correct format");
					return RC.NotAcceptedFormat;
				}
				// A valid cover file must have a true General/CoverPage entry. Without it the file
				// is treated as the wrong format.
				if (!ini.GetBool("General", "CoverPage"))
				{
					rdata.log.Error("The cover page file is not in the correct format");
					return RC.NotAcceptedFormat;
				}
			}

			if (coverPageAsDocument)
			{
				template = macros.Expand(template);
				if (template.IsNullOrEmpty())
				{
					return RC.BadDataFormat;
				}
				htmlTemplate = template;
			}
			else
			{
				var sections = ini.EnumSections("EditOper_");
				if (sections != null)
				{
					foreach (var section in sections.Where(x => x.EndsWith("AddTextWatermark")))
					{
						ini.SetString(section, "Template", macros.Expand(ini.GetString(section, "Template")));
					}
				}

				htmlTemplate = ini.ToString();
			}
		}
	}
	catch (Exception ex)
	{
		rdata.log.Error(coverPageTypeStr + " failed: " + ex.ToString());
		rc = RC.BadDataFormat;
	}
	return rc;
}

/// <summary>
/// Runs one print job. It loads the settings and sets up the task processor, then applies overrides
/// taken from the file name and settles the printer choice. Next it builds the cover page or demo
/// watermark, decides whether the cover goes into the same print job, and prints. tpp.Cleanup runs
/// in finally even on early returns, and is skipped only if tpp was never assigned.
/// </summary>
public override RC Run(RunData rdata)
{
	var rc = RC.Ok;
	var tpp = default(TP_Printer);
	try
	{
		var data = new Data(rdata.jobSettings, rdata.log);
		tpp = data.tpp;
		// TP_Printer needs rdata and data before printing: IsCancelling, PrintFile and the
		// load-balancing code all read them.
		tpp.rdata = rdata;
		tpp.data = data;

		rdata.log.Debug($"*1Run().Entry: \"{tpp.ps.PrinterName}\"");
		// Keeps the printer name from before setup. Later steps log a debug line whenever the name
		// has changed, and the check after the printer setup restores it unless the default-printer branch has updated it.
		var printerNameBeforeSetup = tpp.ps.PrinterName;

		if (!tpp.Setup(rdata.tempFolder, Name, rdata.log, out var setupFailReason))
		{
			rdata.log.Error(setupFailReason.IsNullOrEmpty() ? "TaskProc init failed" : setupFailReason);
			return RC.InitializationError;
		}

		if (printerNameBeforeSetup != tpp.ps.PrinterName) rdata.log.Debug($"1: \"{tpp.ps.PrinterName}\"");
		if (rdata.debugDumpScript)
		{
			tpp.DbgDumpScript();
			tpp.refreshExecutorSettings = true;
		}
		if (printerNameBeforeSetup != tpp.ps.PrinterName) rdata.log.Debug($"2: \"{tpp.ps.PrinterName}\"");

		// Overrides are used only when the settings allow them and GetArgsFromFilepath finds
		// name/value pairs in the file path. Each key that parses is applied to tpp.ps and added
		// to s for one summary warning.
		if (data.settingsFromName && GetArgsFromFilepath(rdata.filepath, out var dict))
		{
			var s = "";
			if (dict.ContainsKey("copies") && TryGetNameValue_Integer(dict, "copies", out var copies))
			{
				// The copy count must lie between 1 and 9998. Other values are skipped, and the
				// saved count is kept.
				if (copies >= 1 && copies < 9999)
				{
					tpp.ps.copies = copies;
					s += $"copies={copies} ";
				}
			}

			if (dict.ContainsKey("duplex"))
			{
				// Enum names are matched without regard to case. A value that is not a name falls
				// back to integer parsing and is cast to DuplexMode as it is.
				if (Enum.TryParse(dict["duplex"], true, out DuplexMode duplex))
				{
					tpp.ps.duplexMode = duplex;
					s += $"duplex={duplex} ";
				}
				else if (TryGetNameValue_Integer(dict, "duplex", out var duplexInt))
				{
					tpp.ps.duplexMode = (DuplexMode)duplexInt;
					s += $"duplex={duplexInt} ";
				}
			}

			if (dict.ContainsKey("tray") && TryGetNameValue_Integer(dict, "tray", out var tray))
			{
				// The tray number is cast to SourceTrayId without checking its range.
				tpp.ps.paperSourceForDocument = (SourceTrayId)tray;
				s += $"tray={tray} ";
			}

			if (dict.ContainsKey("orient"))
			{
				if (Enum.TryParse(dict["orient"], true, out PageOrientation orient))
				{
					tpp.ps.pageOrientation = orient;
					s += $"orient={orient} ";
				}
				else if (TryGetNameValue_Integer(dict, "orient", out var orientInt))
				{
					tpp.ps.pageOrientation = (PageOrientation)orientInt;
					s += $"orient={orientInt} ";
				}
			}

			if (dict.ContainsKey("color"))
			{
				if (Enum.TryParse(dict["color"], true, out PrinterColorMode color))
				{
					tpp.ps.colorMode = color;
					s += $"color={color} ";
				}
				else if (TryGetNameValue_Integer(dict, "color", out var colorInt))
				{
					tpp.ps.colorMode = (PrinterColorMode)colorInt;
					s += $"color={colorInt} ";
				}
			}

			if (dict.ContainsKey("papersize"))
			{
				// A number is taken as the PaperSizeId directly. Otherwise two keywords map to the
				// special IDs -1 and -2, and any other text is matched without regard to case
				// against the names in tpp.ps.PaperSizes. For example, "papersize=A4" uses the key
				// whose value is "A4".
				if(TryGetNameValue_Integer(dict, "papersize", out var papersize))
				{
					tpp.ps.paperSizeID = (PaperSizeId)papersize;
					s += $"papersize={papersize} ";
				}
				else
				{
					int? sizeId = null;
					var sizeName = dict["papersize"];
					switch (sizeName.ToLowerInvariant())
					{
					case "asinprinter": sizeId = -1; break;
					case "pagesizebased": sizeId = -2; break;
					default:
						foreach (var item in tpp.ps.PaperSizes)
						{
							if (item.Value.Equals(sizeName, StringComparison.InvariantCultureIgnoreCase))
							{
								sizeId = item.Key;
								break;
							}
						}
						break;
					}
					if (sizeId.HasValue)
					{
						tpp.ps.paperSizeID = (PaperSizeId)sizeId.Value;
						s += $"papersize={sizeName} ({sizeId}) ";
					}
					else
					{
						// An unknown name leaves the paper size as it was and is only reported in
						// the summary warning.
						s += $"\"{sizeName}\" not found! papersize={tpp.ps.paperSizeID} ";
					}
				}
			}

			if (dict.ContainsKey("pagerange"))
			{
				// The page range is stored as given. PrintFile later reports ranges that are out
				// of bounds.
				tpp.pageRange = dict["pagerange"];
				s += $"pagerange='{tpp.pageRange}' ";
			}

			if (!s.IsNullOrEmpty())
				rdata.log.Warning("Found the following parameters from the filename: " + s);
		}

		if (printerNameBeforeSetup != tpp.ps.PrinterName) rdata.log.Debug($"3: \"{tpp.ps.PrinterName}\"");
		// The default-printer option takes precedence over restoring saved settings, so the saved
		// DEVMODE is not applied in that branch.
		if (data.printOnDefaultPrinter)
		{
			rdata.log.Debug("try set prn as default");

			var defaultPrinter = PrinterWrapper.GetDefaultPrinter();
			if (tpp.ps.PrinterName != defaultPrinter)
			{
				tpp.ps.PrinterName = defaultPrinter;
				// Updating the saved name here stops the restore step below from undoing the
				// switch to the default printer.
				printerNameBeforeSetup = defaultPrinter;
				rdata.log.Info($"The default printer was selected: \"{tpp.ps.PrinterName}\"");
			}
		}
		else if (tpp.RememberPrinterNameAndSettings && !tpp.ps.Devmode.IsNullOrEmpty())
		{
			// Before the saved DEVMODE is made the printer's default, the job can wait for the
			// queue to shrink. A failed wait, or one cut short by termination or cancellation of
			// the document, ends the run as cancelled.
			if (data.waitPrinterQueue.enabled)
			{
				if (!tpp.WaitUntilPrinterQueueIsEmpty(tpp.ps.PrinterName, data.waitPrinterQueue.jobNumber,
					() => rdata.IsTerminating?.Invoke() != true && rdata.IsDocumentCancelling?.Invoke(rdata.docUid) != true))
				{
					return RC.FileProcessingIsCancelled;
				}
			}
			if (printerNameBeforeSetup != tpp.ps.PrinterName) rdata.log.Debug($"333: \"{tpp.ps.PrinterName}\"");

			var str = "";
			// A failure here is only logged. Printing goes on with whatever defaults the printer
			// already has.
			if (!PrinterWrapper.SetSettingsAsDefault(tpp.ps.PrinterName, tpp.ps.Devmode, rdata.log, out str))
			{
				rdata.log.Error("Set PrinterSettingsAsDefault failed. " + str);
			}
			if (printerNameBeforeSetup != tpp.ps.PrinterName) rdata.log.Debug($"3334: \"{tpp.ps.PrinterName}\"");
		}

		if (printerNameBeforeSetup != tpp.ps.PrinterName) rdata.log.Debug($"4: \"{tpp.ps.PrinterName}\"");
		if (printerNameBeforeSetup != tpp.ps.PrinterName)
		{
			tpp.ps.PrinterName = printerNameBeforeSetup;
			rdata.log.Debug($"The printer name has been restored after a problematic situation: \"{tpp.ps.PrinterName}\"");
		}

		string coverPageTemplate = null;
		var printerIni = new IniFile();

		// A demo run adds either a text label to the printer INI or the standard demo cover page,
		// whatever the cover settings say.
		if (rdata.demo != null)
		{
			if (rdata.demo.printDemoLabelInsteadOfCoverPage)
			{
				// The label is written as an AddTextWatermark edit section in printerIni, near the
				// top-right corner of the page range given by DemoVersionText_DefPageRange.
				new Tp_TextWatermark()
				{
					enabled = true,
					forPrinting = true,
					pageRange = tpp.DemoVersionText_DefPageRange,
					template = rdata.demo.demoVersionText,
					font = new Tp_Font()
					{
						family = "Arial",
						size = 1.4M,
						color = 0xFF081040,
						sizeUnit = Measurement.Unit.Cm
					},
					horPos = Position.RightEdge,
					verPos = Position.TopEdge,
					horOffset = -3M,
					verOffset = -1.5M,
					backgroundColor = 0x30FFFFFF
				}.Set(printerIni, EditOperationsHelper.MakeSectionName(666, ProcId.AddTextWatermark));
			}
			else
			{
				rc = MakeStdCoverPageTemplate(tpp, rdata, true, out coverPageTemplate);
				if (rc != RC.Ok) return rc;
				tpp.PrintCoverPage = true;

				// The cover template goes to the printer as a UTF-16 blob under
				// Query/CoverPageTemplate.
				printerIni.SetBlob("Query", "CoverPageTemplate", coverPageTemplate.ToUtf16ByteArray());
			}
		}
		else
		{
			if (tpp.PrintCoverPage && !tpp.CoverPageTemplate.IsNullOrEmpty())
			{
				// A '*' prefix marks a user-supplied file path. Without it the value names a
				// template in the built-in coverpages folder.
				if (tpp.CoverPageTemplate.StartsWith("*"))
				{
					rc = MakeCustomCoverPageTemplate(tpp, rdata, out coverPageTemplate);
					if (rc != RC.Ok) return rc;
				}
				else
				{
					rc = MakeStdCoverPageTemplate(tpp, rdata, false, out coverPageTemplate);
					if (rc != RC.Ok) return rc;
				}
				printerIni.SetBlob("Query", "CoverPageTemplate", coverPageTemplate.ToUtf16ByteArray());
			}
		}

		if (printerNameBeforeSetup != tpp.ps.PrinterName) rdata.log.Debug($"5: \"{tpp.ps.PrinterName}\"");
		// When only service pages are printed, the cover cannot share the document's print job.
		if (tpp.PrintServicePagesOnly.enabled)
		{
			tpp.CoverInTheSamePrintJob = false;
		}

		if (printerNameBeforeSetup != tpp.ps.PrinterName) rdata.log.Debug($"6: \"{tpp.ps.PrinterName}\"");
		// The cover is moved to a separate job when the file would be printed directly through the
		// LibreOffice helper with its flag off.
		if (!coverPageTemplate.IsNullOrEmpty() && tpp.CoverInTheSamePrintJob)
		{
			if (tpp.GetFileType(rdata.filepath, tpp.fileInfo, out var ft) == RC.Ok &&
				ft != FileType.Unknown &&
				Printer.CanPrintViaDirectPrintHelper(ft))
			{
				if (tpp.GetResolvedPrintSettingsForFile(rdata.filepath, out var hid, out var helperFlag) == RC.Ok)
				{
					if (hid == HelperId.LibreOffice && !helperFlag)
					{
						tpp.CoverInTheSamePrintJob = false;
					}
				}
			}
		}

		if (printerNameBeforeSetup != tpp.ps.PrinterName) rdata.log.Debug($"7: \"{tpp.ps.PrinterName}\"");
		// Settings added by CloseAfterJob and the source path travel to the printer inside
		// printerIni, together with any cover data.
		tpp.CloseAfterJob(printerIni);
		printerIni.SetString("Query", "OriginalFilepath", rdata.srcDocPath);

		LogNotDefaultSettingsOnly(rdata, data, "Print settings");

		if (printerNameBeforeSetup != tpp.ps.PrinterName) rdata.log.Debug($"8: \"{tpp.ps.PrinterName}\"");
		var pfp = new Printer.PrintFileParam()
		{
			additionalIni = printerIni
		};
		if (printerNameBeforeSetup != tpp.ps.PrinterName) rdata.log.Debug($"9: \"{tpp.ps.PrinterName}\"");
		rc = tpp.PrintFile(new FileSource(rdata.filepath), pfp);

		if (rc == RC.Ok)
		{
			// Records a short summary only on success, using the printer actually chosen, which
			// load balancing may have changed.
			rdata.briefDescriptionOfTheWorkDone = $"\"{LongPath.GetFileName(rdata.filepath)}\" printed to \"{tpp.ps.PrinterName}\"";
		}
	}
	finally
	{
		tpp?.Cleanup();
	}
	return rc;
}

/// <summary>
/// Logs only the settings that differ from a fresh default Data, which loads its values with
/// defaults. Dialog size, printer name and DEVMODE are removed first, because they would almost
/// always differ and only add noise.
/// </summary>
void LogNotDefaultSettingsOnly(RunData rdata, Print_Action.Data data, string title)
{
	var iniSettings = new IniFile();
	data.ToIni(iniSettings);

	var defaultIniSettings = new IniFile();
	new Data(new ActionSettings() { ss = rdata.ss }).ToIni(defaultIniSettings);
	ReplaceTPDefaultsToFMDefaults(defaultIniSettings, rdata.ss);
	
	iniSettings.RemoveSection("Dialog");
	iniSettings.RemoveEntry("Print", "PrinterName");
	iniSettings.RemoveEntry("Print", "PrinterRawDevmode");
	defaultIniSettings.RemoveSection("Dialog");

	LogNotDefaultSettingsOnly(rdata.log, iniSettings, defaultIniSettings, title);
}

/// <summary>
/// Maps settings from an older version into the current INI layout. The old template is stored as a
/// Unicode INI inside the blob Settings/Data. Returns false if unboxing, the blob, or parsing that
/// INI fails, and leaves curSettings unchanged in those cases.
/// </summary>
public override bool ConvertOldSettings(string variant, byte[] oldSettings, int major, int minor, ActionSettings curSettings)
{
	if (!FMCompatibility.TryUnbox(oldSettings, curSettings, out var iniOld, out var ini))
		return false;
	
	var zBlob1 = iniOld.GetBlobRef("Settings", "Data");
	if (zBlob1 == null) return false;

	var iniTemplate = IniFile.FromString(zBlob1.ToUnicodeString());
	if (iniTemplate == null) return false;

	ini.CopyEntryFrom(iniOld, "Settings", "Printer", "Print", "PrinterName");
	ini.CopyEntryFrom(iniTemplate, "General", "PrinterInternalSettings", "Print", "PrinterRawDevmode");
	ini.CopyEntryFrom(iniTemplate, "General", "DpiRasterization", "General", "RasterizationResolution");
	ini.CopyEntryFrom(iniTemplate, "General", "SrcPwd", "General", "SrcPwd");

	var PrintAttachments = iniTemplate.GetInt("General", "PrintAttachments");
	// Maps old attachment modes: 0 stays 0, 2 becomes 3, and any other value becomes 1.
	switch (PrintAttachments)
	{
	case 0: PrintAttachments = 0; break;
	default: PrintAttachments = 1; break;
	case 2: PrintAttachments = 3; break;
	}
	ini.SetInt("Print", "PrintAttachments", PrintAttachments);

	var additionalPaperSize = iniTemplate.GetString("General", "AdditionalPaperSize");
	if (!additionalPaperSize.IsEmpty())
	{
		// An additional paper size is written only if its text parses to a known format.
		PD paperSize = PDFromString(additionalPaperSize);
		if (paperSize.format != PaperFormat.Unknown)
		{
			paperSize.SetToIni(ini, "Print", "AdditionalPaperSize");
		}
	}

	ini.CopyEntryFrom(iniTemplate, "General", "PrintCoverPage", "Interface", "PrintCoverPage");
	var coverPageFile = iniTemplate.GetString("General", "CoverPageFile");
	if (!coverPageFile.IsEmpty())
	{
		// The "*" prefix marks the path as a custom cover file, which Run then sends to
		// MakeCustomCoverPageTemplate.
		ini.SetString("Interface", "CoverPageTemplate", "*" + coverPageFile);
	}

	// A missing old AutoRotate entry counts as enabled.
	ini.SetInt("Print", "AutoRotate",				iniTemplate.GetBool("Print", "AutoRotate", true) ? 1 : 0);
	ini.CopyEntryFrom(iniTemplate, "Print", "Collate",				"Print", "Collate");
	ini.CopyEntryFrom(iniTemplate, "Print", "ColorMode",			"Print", "ColorMode");
	ini.CopyEntryFrom(iniTemplate, "Print", "Copies",				"Print", "Copies");
	ini.CopyEntryFrom(iniTemplate, "Print", "DuplexMode",			"Print", "DuplexMode");
	ini.CopyEntryFrom(iniTemplate, "Print", "HorAlign",				"Print", "HorAlign");
	ini.CopyEntryFrom(iniTemplate, "Print", "HorOffset",			"Print", "HorOffset");
	ini.CopyEntryFrom(iniTemplate, "Print", "VerAlign",				"Print", "VerAlign");
	ini.CopyEntryFrom(iniTemplate, "Print", "VerOffset",			"Print", "VerOffset");
	ini.CopyEntryFrom(iniTemplate, "Print", "Overprint",			"Print", "Overprint");
	ini.CopyEntryFrom(iniTemplate, "Print", "PageOrientation",		"Print", "PageOrientation");
	ini.CopyEntryFrom(iniTemplate, "Print", "PageRange",			"General", "PageRange");
	ini.CopyEntryFrom(iniTemplate, "Print", "PageRangeSelection",	"Print", "PageRangeSelection");
	ini.CopyEntryFrom(iniTemplate, "Print", "PaperSizeID",			"Print", "PaperSizeID");
	ini.CopyEntryFrom(iniTemplate, "Print", "PrintAsImage",			"Print", "PrintAsImage");
	ini.CopyEntryFrom(iniTemplate, "Print", "PrintCutMarks",		"Print", "PrintCutMarks");
	ini.CopyEntryFrom(iniTemplate, "Print", "ResolutionID",			"Print", "ResolutionID");
	ini.CopyEntryFrom(iniTemplate, "Print", "ReverseOrder",			"Print", "ReverseOrder");
	ini.CopyEntryFrom(iniTemplate, "Print", "ScaleMode",			"Print", "ScaleMode");
	ini.CopyEntryFrom(iniTemplate, "Print", "SourceTrayID",			"Print", "SourceTrayID");
	ini.CopyEntryFrom(iniTemplate, "Print", "SplitWorksheets",		"Print", "SplitWorksheets");
	ini.CopyEntryFrom(iniTemplate, "Print", "VectorizeText",		"Print", "VectorizeText");

	ini.CopyEntryFrom(iniTemplate, "App", "FM_SettingsFromName",	"Settings", "SettingsFromName");

	curSettings.settings = ini.ToString();

	return true;
}

/// <summary>
/// Holds the action's settings as a TP_Printer, printer load balancing and a few flags, and
/// converts them to and from the INI text kept in ActionSettings.
/// </summary>
public class Data: PluginAction_SettingsHelper
{
	public const string en_SettingsFromName						= "SettingsFromName";
	public const string en_PrintOnDefaultPrinter					= "PrintOnDefaultPrinter";
	public const string en_ConsiderMissingPrintPageRangeAsError		= "ConsiderMissingPrintPageRangeAsError";
	public const string en_ConsiderMissingAttachmentsToPrintAsError	= "ConsiderMissingAttachmentsToPrintAsError";

	private readonly XmlLogger log;

	/// <summary>
	/// Built again on every FromActionSettings call, and null until the first call.
	/// </summary>
	internal TP_Printer tpp						= null;
	internal readonly PrinterLoadBalancing plb	= new PrinterLoadBalancing();
	internal bool settingsFromName				= true;
	internal bool printOnDefaultPrinter			= false;
	internal bool considerMissingPrintPageRangeAsError = false;
	internal bool considerMissingAttachmentsToPrintAsError = false;
	internal Tp_WaitPrinterQueue waitPrinterQueue = new Tp_WaitPrinterQueue();

	internal Data(ActionSettings settings, XmlLogger log = null)
	{
		this.log = log;
		FromActionSettings(settings);
	}

	// ##############################################
	// PluginAction_SettingsHelper Override
	// ##############################################

	public override string Description()
	{
		// Returns an empty string when no printer object exists. A single copy leaves out the copy
		// count.
		if (tpp != null)
		{
			if (plb.enabled)
				return string.Format(T._("Print on {0}"), GetPLBPrinterNames());
			else
			{
				var printerName = GetCurrentPrinterName();
				if (tpp.ps.copies == 1)
				{
					return string.Format(T._("Print on \"{0}\""), printerName);
				}
				else
					return string.Format(T._("Print on \"{0}\", copies={1}"), printerName, tpp.ps.copies);
			}
		}
		return "";
	}

	public override string MediumDescription()
	{
		if (tpp != null)
		{
			if (plb.enabled)
				return string.Format(T._("Print on {0}"), GetPLBPrinterNames());
			else
				return string.Format(T._("Print on \"{0}\""), GetCurrentPrinterName());
		}
		return "";
	}

	string GetCurrentPrinterName()
	{
		// When the default-printer option is on, the saved name is hidden behind a translated
		// placeholder.
		return printOnDefaultPrinter ? T._("-Default printer-") : tpp.ps.PrinterName;
	}

	string GetPLBPrinterNames()
	{
		// Starts as null, so an empty printer list returns null. Once the text passes 100
		// characters an ellipsis is added and the loop stops.
		var str = (string) null;
		foreach (var pp in plb.Printers)
		{
			if (pp != plb.Printers.First())
				str += ", ";
			str += "\"" + pp.Item1 + "\"";
			if (str.Length > 100)
			{
				str += "…";
				break;
			}
		}
		return str;
	}

	public override bool CanBeLastActionInChain()
	{
		return true;
	}

	public override void FromActionSettings(ActionSettings settings)
	{
		// Unparseable or empty settings give an empty INI, and readenOk=false then applies the
		// defaults.
		var ini = IniFile.FromString(settings.settings) ?? new IniFile();
		var readenOk = !ini.IsEmpty();

		// Width and height share one "Size" entry as values 0 and 1. The default of -1 appears to
		// mean "no saved size".
		dialogWidth = (double)ini.GetFloat("Dialog", "Size", -1);
		dialogHeight = (double)ini.GetFloat("Dialog", "Size", -1, 1);

		// A new TP_Printer is created on every load. Any tpp set up earlier with rdata is
		// replaced.
		tpp = new TP_Printer(settings.ss);
		tpp.ps.log = log;
		FromIni(ini, settings.ss, readenOk);
	}

	public void FromIni(IniFile ini, SerializableSettings ss, bool readenOk)
	{
		// For new or unreadable settings, the task-processor defaults are replaced with this
		// application's defaults before loading.
		if (!readenOk)
			ReplaceTPDefaultsToFMDefaults(ini, ss);

		tpp.LoadSettings(ini, readenOk);
		plb.Get(ini, "PrinterLoadBalancing");

		settingsFromName					= ini.GetBool("Settings", en_SettingsFromName, true);
		printOnDefaultPrinter				= ini.GetBool("Settings", en_PrintOnDefaultPrinter, false);
		considerMissingPrintPageRangeAsError = ini.GetBool("Settings", en_ConsiderMissingPrintPageRangeAsError, false);
		considerMissingAttachmentsToPrintAsError = ini.GetBool("Settings", en_ConsiderMissingAttachmentsToPrintAsError, false);

		waitPrinterQueue.Get(ini, "Settings");
	}

	public override void ToActionSettings(ActionSettings val)
	{
		// Does nothing when tpp is null, so val.settings keeps its earlier value.
		if (tpp != null)
		{
			var ini = new IniFile();
			ini.SetFloat("Dialog", "Size", (decimal)dialogWidth);
			ini.SetFloat("Dialog", "Size", (decimal)dialogHeight, 1);

			ToIni(ini);

			val.settings = ini.ToString();
		}
	}

	public void ToIni(IniFile ini)
	{
		tpp.SaveSettings(ini);
		plb.Set(ini, "PrinterLoadBalancing");

		ini.SetBool("Settings", en_SettingsFromName, settingsFromName);
		ini.SetBool("Settings", en_PrintOnDefaultPrinter, printOnDefaultPrinter);
		ini.SetBool("Settings", en_ConsiderMissingPrintPageRangeAsError, considerMissingPrintPageRangeAsError);
		ini.SetBool("Settings", en_ConsiderMissingAttachmentsToPrintAsError, considerMissingAttachmentsToPrintAsError);

		waitPrinterQueue.Set(ini, "Settings");
	}
}

/// <summary>
/// Printer subclass used by this action. It ties cancellation and logging to the current RunData,
/// adds load balancing in PrintFile, and loads and saves settings in the action's INI sections.
/// </summary>
internal class TP_Printer: Printer
{
	internal RunData rdata;
	internal Data data;

	readonly SerializableSettings ss;

	internal TP_Printer(SerializableSettings ss)
	{
		this.ss = ss;
		TP_Ctor(this, ss, "TP_Printer", false);

		// Sets the default cover page template name that is used when the settings hold none.
		Def_CoverPageTemplate = "Filename with TorlaRia logo";
	}

	protected override bool IsCancelling()
	{
		// Needs rdata to be set, as Run and FillPrintFormats do. A missing callback counts as not
		// cancelling.
		if (rdata.IsTerminating?.Invoke() == true)
			return true;

		return rdata.IsDocumentCancelling?.Invoke(rdata.docUid) == true;
	}

	protected override void OnWaitForTL()
	{
		// Processes window messages while waiting, so the UI stays responsive.
		Win32.AppProcessMessages();
	}

	protected override void OnAbnormalExit(RC rc, string reason)
	{
		rdata?.log.Error($"TaskLauncher was closed due to unrecoverable error\n{reason}");
	}

	public override RC PrintFile(FileSource fs, PrintFileParam pfp = null)
	{
		RC rc;

		#region Load Balancing
		if (data.plb.enabled)
		{
			rdata.log.Debug($"PrintFile=0(): \"{ps.PrinterName}\"; plb=1");
			var rc2 = TrySetLoadBalancedPrinter();
			if (rc2 != RC.Ok)
				return rc2;
		}
		#endregion Load Balancing

		rdata.log.Debug($"PrintFile(): \"{ps.PrinterName}\"");
		rc = base.PrintFile(fs, pfp);

		// Unless the settings say otherwise, an empty or partly missing page range counts as
		// success and only logs a warning.
		if (!data.considerMissingPrintPageRangeAsError &&
			(rc == RC.NoPagesInRange || rc == RC.MissingPages))
		{
			rc = RC.Ok;
			log.Warning($"Page range \"{pageRange}\" is out of range in this document");
		}

		// Missing attachments become success only when all attachments were requested and the
		// strict option is off.
		if (!data.considerMissingAttachmentsToPrintAsError &&
			(rc == RC.NoAttachmentToPrint || rc == RC.NoObject) &&
			ps.printAttachments == PrintAttachments.All)
		{
			rc = RC.Ok;
			log.Warning($"No attachments to print found matching the specified criteria");
		}

		return rc;
	}

	internal void LoadSettings(IniFile ini, bool readenOk)
	{
		// With no RunData, as while editing settings, the INI is made to turn off the task
		// launcher before loading.
		if (rdata == null)
		{
			ini.SetBool("General", "CanUseTaskLauncher", false);
		}

		LoadCommunicatorSetting		(ini, "General", readenOk);
		LoadConvertSetting			(ini, "Convert");
		LoadPrintSetting			(ini, "Print");
		LoadAdditionalSettings		(ini);
		LoadFileInfoSetting			(ini, "FileInfo", fileInfo);

		AddFMCoreSettings(this, ss);

		// New settings print the cover in the same job and send text files to the LibreOffice
		// helper with its flag off.
		if (!readenOk)
		{
			CoverInTheSamePrintJob = true;
			ps.helperPreferences[FileType.TextFile] = Tuple.Create(HelperId.LibreOffice, false);
		}
	}

	internal void SaveSettings(IniFile ini)
	{
		SaveCommunicatorSetting		(ini, "General");
		SaveConvertSetting			(ini, "Convert");
		SavePrintSetting			(ini, "Print");
		SaveAdditionalSettings		(ini);
		SaveFileInfoSetting			(ini, "FileInfo");
	}

	#region Print Formats

	/// <summary>
	/// Sets up the task processor once while editing, with a minimal RunData built from the dialog
	/// data, so that print formats can be read. Later calls return true without doing anything.
	/// </summary>
	internal bool FillPrintFormats(Print_Action data, EditSettingsData esdata)
	{
		if (rdata == null)
		{
			rdata = new RunData()
			{
				IsTerminating = esdata.IsTerminating,
				ss = esdata.settings.ss
			};

			if (!Setup(esdata.tempFolder, data.Name, esdata.log, out var setupFailReason))
			{
				log.Error(setupFailReason.IsNullOrEmpty() ? "TaskProc init failed" : setupFailReason);
				return false;
			}

			var zDict = AvailablePrintFormats;
		}

		return true;
	}
	#endregion Print Formats


	/// <summary>
	/// Picks the next printer from the load-balancing list. The round-robin index, or the list of
	/// last-selected printers, is kept in rdata.customDataSync, so the next job continues from
	/// where this one left off. An empty list returns Cancelled. If no printer can be chosen, the
	/// call returns BadJobSettings.
	/// </summary>
	RC TrySetLoadBalancedPrinter()
	{
		RC rc;
		const string RoundRobinIndexKey = "PLB_RoundRobinIndex";
		const string LastSelectedPrinterListKey = "PLB_LastSelectedPrinterList";
		var printer = default(Tuple<string, byte[]>);

		if (!data.plb.enabled)
			return RC.Ok;

		if (data.plb.IsEmpty())
		{
			log.Warning("Load balancing: list of printers is empty");
			return RC.Cancelled;
		}

		rc = rdata.customDataSync.GetAccess(dataDict =>
		{
			if (data.plb.Algo == PrinterLoadBalancing.Algorithm.RoundRobin)
			{
				int index;
				// The first job seeds the shared store from the saved settings. Later jobs take
				// the stored value over the saved one.
				if (dataDict.TryGetValue(RoundRobinIndexKey, out var storedIndex) && storedIndex is int)
				{
					index = (int)storedIndex;
				}
				else
				{
					index = data.plb.RoundRobinIndex;
					dataDict[RoundRobinIndexKey] = index;
				}
				data.plb.RoundRobinIndex = index;
				if (!data.plb.TryGetNextPrinter(out printer))
				{
					return RC.BadJobSettings;
				}
				dataDict[RoundRobinIndexKey] = data.plb.RoundRobinIndex;
			}
			else
			{
				List<string> lpl;
				if (dataDict.TryGetValue(LastSelectedPrinterListKey, out var stored) && stored is List<string> storedList)
				{
					lpl = storedList;
				}
				else
				{
					lpl = data.plb.LastSelectedPrinterList;
					dataDict[LastSelectedPrinterListKey] = lpl;
				}
				data.plb.LastSelectedPrinterList = lpl;
				if (!data.plb.TryGetNextPrinter(out printer))
				{
					return RC.BadJobSettings;
				}
				// The stored list is refilled in place, so the object kept in the shared
				// dictionary stays the same one.
				lpl.Clear();
				lpl.AddRange(data.plb.LastSelectedPrinterList);
			}
			return RC.Ok;
		});
		if (rc != RC.Ok)
		{
			if (!data.plb.ErrorDetails.IsNullOrEmpty())
				log.Error($"Load balancing: can't determine next printer\n{data.plb.ErrorDetails}");
			else
				log.Error($"Load balancing: can't determine next printer");
			return rc;
		}

		ps.PrinterName = printer.Item1;
		// The printer's saved DEVMODE is made its default before printing. Failure here stops the
		// job with SystemApiError.
		if (data.plb.savePrinterSettings && !printer.Item2.IsNullOrEmpty())
		{
			ps.Devmode = printer.Item2;
			if (PrinterWrapper.SetSettingsAsDefault(ps.PrinterName, ps.Devmode, rdata.log, out var reason))
			{
				log.Info("PLB.Set DEVMODE ok");
			}
			else
			{
				log.Error($"PLB.Set DEVMODE failed: \"{reason}\"");
				return RC.SystemApiError;
			}
		}

		if (!data.plb.Details.IsNullOrEmpty())
		{
			// When load balancing has details, they are logged as a trace under the choice record.
			var rec = log.RedirectOutputTo(log.NewRec_Info($"Load balancing choice: \"{printer.Item1}\""));
			log.Trace(data.plb.Details);
			log.RestoreOutput(rec);
		}
		else
		{
			log.Info($"Load balancing choice: \"{printer.Item1}\"");
		}

		return RC.Ok;
	}

	/// <summary>
	/// Waits until the printer queue holds at most jobNumber jobs, where 0 means empty. Returns
	/// false if the queue count fails or the wait fails or is cancelled. IsProcessing must return
	/// true while waiting should go on.
	/// </summary>
	internal bool WaitUntilPrinterQueueIsEmpty(string printer, int jobNumber, Func<bool> IsProcessing)
	{
		string QueueStateMessage(int queueSize, string suffix)
		{
			return (jobNumber == 0 ? "The printer queue is now empty" : $"The printer queue size is now {queueSize}") + suffix;
		}

		log.Info(jobNumber == 0
			? $"Start waiting until the printer \"{printer}\" queue is empty"
			: $"Start waiting until the printer \"{printer}\" queue size is less then or equal to {jobNumber}");

		var wait = PrinterUtils.GetPrinterQueueCount(printer, out var failReason);
		if (wait == null)
		{
			log.Info($"GetPrinterQueueCount() failed: \"{failReason}\"");
			return false;
		}
		// For example, with jobNumber=2 and three jobs queued, the code waits. With two queued, it
		// returns true at once.
		if (wait <= jobNumber)
		{
			log.Info(QueueStateMessage(wait.Value, ".#1"));
			return true;
		}
		else
		{
			var res = PrinterUtils.WaitUntilPrinterQueueSizeIsLessThenOrEqualTo(printer,
				jobNumber,
				out var queueSize,
				IsProcessing,
				() => OnWaitForTL(),
				out failReason);
			if (res == null)
			{
				log.Info($"WaitUntilPrinterQueueSizeIsLessThenOrEqualTo() failed: \"{failReason}\"");
				return false;
			}
			else if (res.Value)
			{
				log.Info(QueueStateMessage(queueSize, ".#2"));
			}
			else
			{
				log.Error($"Waiting the printer queue was cancelled");
			}
			return res.Value;
		}
	}
}

/// <summary>
/// Macro expander for cover pages. It reads the page count and duplex state of the source file
/// lazily, and only when a macro that needs them appears.
/// </summary>
internal class CoverMacros: MacrosWrapper
{
	readonly TP_Printer tpp;
	readonly RunData rdata;

	/// <summary>
	/// These flags make sure each costly lookup runs at most once per instance, even if it fails.
	/// </summary>
	bool pagesWasRead = false;
	bool duplexWasRead = false;

	internal CoverMacros(TP_Printer tpp, RunData rdata, bool demo)
	{
		this.tpp = tpp;
		this.rdata = rdata;
		srcFilepath = rdata.srcDocPath;

		// Fills srcFilePages and hasDuplex before the macros that use them are processed.
		// Returning null leaves the macro's value to the base processing.
		OnCustomProcessMacro = (macro, parameters) =>
		{
			switch (macro)
			{
			case "srcfilepages":
				{
					TryGetPages();
					break;
				}

			case "papersheetsnumber":
				{
					TryGetPages();
					TryGetDuplex();
					break;
				}
			}
			return null;
		};

		AdditionalMacroshandler = (macro, param) =>
		{
			switch (macro.ToLowerInvariant())
			{
			case "textfree":
				// Only the demo cover gets the notice text. Otherwise the macro expands to an
				// empty string.
				return demo ? T._("This document was automatically printed by TorlaRia. Since you are using the free version, a cover page is inserted at the beginning of each document. To turn on or off the addition of this cover page, please consider purchasing the commercial version at torlaria.com/order.") : "";
			}
			return null;
		};
	}

	void TryGetPages()
	{
		if (!pagesWasRead)
		{
			pagesWasRead = true;
			// Reads from the page-count cache without writing to it. On failure srcFilePages keeps
			// its earlier value.
			RC rc = tpp.GetPagesCount(rdata.filepath, null, out var pagesCount, readFromCache: true, setCache: false, srcPwd: tpp.srcPwd);
			if (rc == RC.Ok)
			{
				rdata.log.Info($"Macro \"SrcFilePages\": {pagesCount}");
				srcFilePages = pagesCount;
			}
			else
			{
				rdata.log.Error($"GetPagesCount() failed: {rc.GetDescription()}");
			}
		}
	}

	void TryGetDuplex()
	{
		if (!duplexWasRead)
		{
			duplexWasRead = true;
			if (tpp.ps.duplexMode == DuplexMode.Simplex)
			{
				hasDuplex = false;
			}
			if (tpp.ps.duplexMode == DuplexMode.DuplexShortSide ||
				tpp.ps.duplexMode == DuplexMode.DuplexLongSide)
			{
				rdata.log.Info($"Macro \"PaperSheetsNumber\": duplex: {tpp.ps.duplexMode}");
				hasDuplex = true;
			}
			else if (tpp.ps.duplexMode == DuplexMode.AsInPrinter)
			{
				// "As in printer" reads the saved DEVMODE. If it is missing, hasDuplex is left
				// unchanged.
				var devmode = PrinterWrapper.GetDevmode(tpp.ps.Devmode);
				if (devmode == null)
				{
					rdata.log.Warning($"Macro \"PaperSheetsNumber\": devmode == null");
					return;
				}
				var duplex = devmode.Value.dmDuplex;
				if (duplex != 1/*DUPLEX_SIMPLEX*/)
				{
					rdata.log.Info($"Macro \"PaperSheetsNumber\" duplex: {devmode.Value.dmDuplex}");
					hasDuplex = true;
				}
				else
				{
					hasDuplex = false;
				}
			}
		}
	}
}

} // class
} // namespace

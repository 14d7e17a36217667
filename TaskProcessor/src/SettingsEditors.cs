using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Utils;
using Utils.Controls;
using Utils.Gfx;
using Utils.Localization;

namespace TaskProcessor.Communicator
{
	/// <summary>
	/// The rows of the actions' extended settings view (PropertyItemList) for the settings of the
	/// clients and the Tp_* objects, under the sections and keys the Load*/Get methods read.
	/// </summary>
	public static class Tp_DataStructExtender
	{
		/// <summary>
		/// A row for each value data writes into section (keys prefixed with "name."), with the value of def
		/// (or of a new object of data's type) as default. A disabled object (bool field "enabled") lists
		/// the rows it has when enabled, so they can be set before it is switched on. The type name an
		/// object writes of itself ("Type") is no setting and gets no row.
		/// </summary>
		public static void Set(Tp_Base data, PropertyItemList lst, string group, string section, string name = "", Tp_Base def = null)
		{
			if (def == null && data.GetType().GetConstructor(Type.EmptyTypes) != null)
				def = (Tp_Base)Activator.CreateInstance(data.GetType());
			var defaults = ValuesOf(def, section, name).ToDictionary(v => (v.Item1, v.Item4), v => v.Item2);
			foreach (var v in ValuesOf(data, section, name))
				if (!(v.Item1 == Key(name, "Type") && v.Item2 as string == data.GetType().Name))
				{
					// a further value of a multi-value entry ("Size=w,h") gets a row of its own, saved at its index
					var title = T._(TitleOf(v.Item1)) + (v.Item4 > 0 ? " " + (v.Item4 + 1) : "");
					var item = AddItem(lst, group, section, v.Item1, title, v.Item2, defaults.TryGetValue((v.Item1, v.Item4), out var d) ? d : v.Item2, v.Item3);
					if (item != null && v.Item4 > 0)
						item.SaveIndex = v.Item4;
				}
		}

		static string Key(string name, string key) => name.IsNullOrEmpty() ? key : name + "." + key;

		/// <summary> (key, value, is a secret, index in the entry) of what obj writes; written as when switched on, with its own Enabled. </summary>
		static List<Tuple<string, object, bool, int>> ValuesOf(Tp_Base obj, string section, string name)
		{
			var values = new List<Tuple<string, object, bool, int>>();
			if (obj == null)
				return values;
			var f = obj.GetType().GetField("enabled");
			bool switchOn = f != null && f.FieldType == typeof(bool) && !(bool)f.GetValue(obj);
			var src = obj;
			if (switchOn)
			{
				src = (Tp_Base)typeof(object).GetMethod("MemberwiseClone", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(obj, null);
				f.SetValue(src, true);
			}
			src.EnumValues(section, name, (k, v, secret, index) => values.Add(Tuple.Create(k, switchOn && k == Key(name, "Enabled") ? (object)false : v, secret, index)));
			return values;
		}

		/// <summary> "Rect.HorPages" → "Hor pages". </summary>
		internal static string TitleOf(string key)
		{
			var last = key.Split('.').Last();
			var words = Regex.Replace(last, "(?<=[a-z0-9])(?=[A-Z])", " ").Trim();
			return words.Length == 0 ? key : char.ToUpperInvariant(words[0]) + words.Substring(1).ToLowerInvariant();
		}

		internal static ItemBase AddItem(PropertyItemList lst, string group, string section, string key, string title, object value, object def, bool secret = false)
		{
			switch (value)
			{
			case bool b: return lst.AddBool(group, section, key, title, b, (bool)def);
			case int i: return lst.AddInt(group, section, key, title, i, (int)def);
			case long l: return lst.AddLongUpDown(group, section, key, title, l, (long)def);
			case decimal m: return lst.AddFloatUpDown(group, section, key, title, m, (decimal)def, decimal.MinValue, decimal.MaxValue, 1);
			case Enum e: return lst.AddListBox(group, section, key, title, IntOf(e), IntOf(def), NamesOf(e.GetType()));
			case List<string> list: return lst.AddTextEditorPicker(group, section, key, title, list, string.Join("\n", (List<string>)def), true);
			case string s when secret: return lst.AddPasswordEdit(group, section, key, title, s);
			case string s: return lst.AddString(group, section, key, title, s, (string)def);
			default: return null;
			}
		}

		/// <summary> (name, value) of each value of an enum type. </summary>
		internal static List<Tuple<string, int>> NamesOf(Type enumType)
			=> Enum.GetValues(enumType).Cast<object>().Select(v => Tuple.Create(Enum.GetName(enumType, v), IntOf(v)))
				.GroupBy(t => t.Item2).Select(g => g.First()).ToList();

		/// <summary> The stored int of an enum value (uint-based values such as PixelType as their bits). </summary>
		static int IntOf(object enumValue) => unchecked((int)Convert.ToInt64(enumValue));

		internal static List<Tuple<string, int>> NamesOf<E>() where E : struct, Enum => NamesOf(typeof(E));
	}

	public partial class Communicator
	{
		/// <summary> [FileInfo] FileExtAliases: lines "ext=ext" (an extension read as another one, "prn=pdf"). </summary>
		public void Set_CommunicatorFileExts_PIL(PropertyItemList lst, ref IniFile ini, string group)
		{
			ini = ini ?? new IniFile();
			lst.AddTextEditorPicker(group, Converter.IniSection_FileInfo, "FileExtAliases", T._("File extension aliases"),
				ini.GetStringList(Converter.IniSection_FileInfo, "FileExtAliases", new List<string>()), "", true)
				.HelpTooltip = T._("One alias a line: extension=extension the file is read as (for example: prn=pdf)");
		}
	}

	public partial class TaskInvoker
	{
		/// <summary> [General]: timeouts, engines, callback, page range and source passwords. </summary>
		public void Set_Communicator_PIL(PropertyItemList lst, ref IniFile ini)
		{
			ini = ini ?? new IniFile();
			var g = T._("Task processor");
			var s = IniSection_General;
			lst.AddFloatUpDown(g, s, "Timeout", T._("Response timeout"), ini.GetFloat(s, "Timeout", this.Def_ResponseTimeout_minutes, 0),
				this.Def_ResponseTimeout_minutes, 0, 10000, 1, "{0} " + T._("min")).SaveIndex = 0;
			lst.AddFloatUpDown(g, s, "Timeout", T._("Task processing timeout"), ini.GetFloat(s, "Timeout", this.Def_TaskProcessingTimeout_minutes, 1),
				this.Def_TaskProcessingTimeout_minutes, 0, 10000, 1, "{0} " + T._("min")).SaveIndex = 1;
			lst.AddBool(g, s, "UseInternalEnginesWheneverPossible", T._("Use internal engines whenever possible"),
				ini.GetBool(s, "UseInternalEnginesWheneverPossible", this.Def_UseInternalEnginesWheneverPossible), this.Def_UseInternalEnginesWheneverPossible);
			lst.AddBool(g, s, "KillHangingProcesses", T._("End hanging background processes"), ini.GetBool(s, "KillHangingProcesses", false), false);
			lst.AddBool(g, s, "EnableCallback", T._("Report progress"), ini.GetBool(s, "EnableCallback", true), true);
			lst.AddPageRangePicker(g, s, "PageRange", T._("Page range"), ini.GetString(s, "PageRange", "all"), "all");
			lst.AddPasswordListPicker(T._("Files and folders"), s, "SrcPwd", T._("Password list"), ini.GetEncryptedStringList(s, "SrcPwd"), new List<string>())
				.HelpTooltip = T._("Passwords tried on protected source files, one a line");
		}

		/// <summary> Blank pages: [Convert] RemoveBlankPages and the [FileInfo] threshold a page counts as blank under. </summary>
		public static void Set_BlankPages_PIL(PropertyItemList lst, ref IniFile ini, string group = null)
		{
			ini = ini ?? new IniFile();
			group = group ?? T._("Blank pages");
			lst.AddBool(group, Converter.IniSection_Convert, "RemoveBlankPages", T._("Remove blank pages"),
				ini.GetBool(Converter.IniSection_Convert, "RemoveBlankPages", false), false);
			lst.AddFloatUpDown(group, Converter.IniSection_FileInfo, "BlankPage_PixelThreshold", T._("Blank page threshold"),
				ini.GetFloat(Converter.IniSection_FileInfo, "BlankPage_PixelThreshold", 0.1m), 0.1m, 0, 100, 0.1m, "{0}%")
				.HelpTooltip = T._("A page with fewer non-white pixels (in percent) counts as blank");
		}
	}

	public partial class Converter
	{
		/// <summary> [Convert]: existing files, subfolders, password of the files made, colour, metadata, attachments. </summary>
		public void Set_Convert_PIL(PropertyItemList lst, ref IniFile ini, bool existingFileActions = true, bool restoreSubfolders = true)
		{
			ini = ini ?? new IniFile();
			var files = T._("Files and folders");
			var g = T._("Conversion");
			var s = IniSection_Convert;
			if (existingFileActions)
				lst.AddListBox(files, s, "ExistingFileActions", T._("Existing file action"), ini.GetInt(s, "ExistingFileActions", (int)this.existingFileActions),
					(int)ExistingFileMode.Default, LocalizedEnums.NamesOf<ExistingFileMode>(LocalizedEnums.GetNameOf_ExistingFileMode));
			if (restoreSubfolders)
				lst.AddBool(files, s, "RestoreSubfolders", T._("Restore subfolders"), ini.GetBool(s, "RestoreSubfolders", this.restoreSubfolders), false);
			lst.AddPasswordEdit(files, s, "DstPwd", T._("Password of the output file"), ini.GetEncryptedString(s, "DstPwd", ""));
			lst.AddBool(g, s, "Grayscale", T._("Grayscale"), ini.GetBool(s, "Grayscale", false), false);
			lst.AddBool(g, s, "SaveIccProfile", T._("Keep the ICC profile"), ini.GetBool(s, "SaveIccProfile", true), true);
			lst.AddBool(g, s, "SaveMetadata", T._("Keep the metadata"), ini.GetBool(s, "SaveMetadata", true), true);
			lst.AddBool(g, s, "ConvertAttachments", T._("Convert attachments"), ini.GetBool(s, "ConvertAttachments", false), false);
		}

		/// <summary> [Convert] OcrLanguages: the first language text is recognised in. </summary>
		public void Set_ConvertOCR_PIL(PropertyItemList lst, ref IniFile ini)
		{
			ini = ini ?? new IniFile();
			var langs = ini.GetIntList(IniSection_Convert, "OcrLanguages") ?? new List<int>();
			var def = this.supportedLangs.Count > 0 ? (int)this.supportedLangs[0] : 0;
			lst.AddListBox(T._("Text recognition (OCR)"), IniSection_Convert, "OcrLanguages", T._("Language"), langs.Count > 0 ? langs[0] : def, def,
				this.supportedLangs.Distinct().Select(l => Tuple.Create(l.ToString(), (int)l)).ToList());
		}

		/// <summary>
		/// [Additional]: how the engine loads documents (the engine's loading settings keys). forPrinting adds
		/// the keys that only apply to printing.
		/// </summary>
		public void Set_FormatLoadingSettings_PIL(PropertyItemList lst, ref IniFile ini, bool forPrinting = false, string group = null)
		{
			ini = ini ?? new IniFile();
			group = group ?? T._("Loading settings");
			var s = IniSection_Additional;
			var from = ini;
			void Bool(string key, string title, bool def) => lst.AddBool(group, s, key, title, from.GetBool(s, key, def), def);
			Bool("PDF.DrawAnnotations", T._("PDF: draw annotations"), true);
			lst.AddListBox(group, s, "CAD.PrintModelView", T._("CAD: drawing view"), ini.GetInt(s, "CAD.PrintModelView", (int)CadPrintModelView.kLayout),
				(int)CadPrintModelView.kLayout, new List<Tuple<string, int>>
				{
					Tuple.Create(T._("Layout"), (int)CadPrintModelView.kLayout),
					Tuple.Create(T._("Model"), (int)CadPrintModelView.kModel),
					Tuple.Create(T._("Fit to page"), (int)CadPrintModelView.FitPage),
				});
			Bool("CAD.LoadAsGrayscale", T._("CAD: load as grayscale"), false);
			Bool("CAD.SplitWorksheets", T._("CAD: a file per layout"), false);
			Bool("XLS.SplitWorksheets", T._("Excel: a file per worksheet"), false);
			Bool("XLS.AutoFitColumns", T._("Excel: fit columns to their content"), false);
			Bool("DOC.UpdateFields", T._("Word: update fields"), false);
			Bool("DOC.HideRevisions", T._("Word: hide revisions"), false);
			if (forPrinting)
			{
				Bool("XLS.PrintHeadings", T._("Excel: print headings"), false);
				Bool("XLS.PrintComments", T._("Excel: print comments"), false);
				Bool("XLS.Gridlines", T._("Excel: print gridlines"), false);
			}
		}

		/// <summary> [FileInfo]: the thresholds a page counts as colour above. </summary>
		public void Set_FileInfo_PIL(PropertyItemList lst, ref IniFile ini)
		{
			ini = ini ?? new IniFile();
			var g = T._("File info");
			var s = IniSection_FileInfo;
			lst.AddFloatUpDown(g, s, "ColorPage_PixelThreshold", T._("Min pixels quantity threshold"),
				ini.GetFloat(s, "ColorPage_PixelThreshold", 0.3m), 0.3m, 0, 100, 1, "{0}%");
			lst.AddFloatUpDown(g, s, "ColorPage_ChannelThreshold", T._("Min channels difference threshold"),
				ini.GetFloat(s, "ColorPage_ChannelThreshold", 6), 6, 0, 100, 1, "{0}%");
		}
	}

	public partial class FormatSaveSettings
	{
		/// <summary>
		/// The rows of this format's keys in section (OutFormat_&lt;Name&gt;), with the values ini holds and
		/// the defaults of a new settings object.
		/// </summary>
		public void Set_Format_PIL(PropertyItemList lst, ref IniFile ini, string section, string group = null)
		{
			ini = ini ?? new IniFile();
			var cur = (FormatSaveSettings)MemberwiseClone();
			if (ini.SectionExists(section))
				cur.Get(ini, section);
			cur.AddFormatItems(lst, group ?? T._("Output format") + " " + Name, section, (FormatSaveSettings)Activator.CreateInstance(GetType()));
		}

		protected virtual void AddFormatItems(PropertyItemList lst, string group, string section, FormatSaveSettings def)
		{
			lst.AddListBox(group, section, "PixelType", T._("Colour depth"), (int)(uint)this.PixelType, (int)(uint)def.PixelType, Tp_DataStructExtender.NamesOf<PixelType>());
			lst.AddLongUpDown(group, section, "HorResolution", T._("Horizontal resolution"), this.HorResolution, def.HorResolution, -1, 10000, 1, "{0} dpi")
				.HelpTooltip = T._("-1: as the source");
			lst.AddLongUpDown(group, section, "VerResolution", T._("Vertical resolution"), this.VerResolution, def.VerResolution, -1, 10000, 1, "{0} dpi")
				.HelpTooltip = T._("-1: as the source");
			lst.AddListBox(group, section, "MultipageType", T._("Multipage"), (int)this.MultipageType.GetValueOrDefault(Utils.MultipageType.AsIs),
				(int)Utils.MultipageType.AsIs, Tp_DataStructExtender.NamesOf<MultipageType>());
		}
	}

	public partial class Pdf_SaveSettings
	{
		protected override void AddFormatItems(PropertyItemList lst, string group, string section, FormatSaveSettings def)
		{
			base.AddFormatItems(lst, group, section, def);
			var d = (Pdf_SaveSettings)def;
			lst.AddBool(group, section, "Ocr", T._("Recognise text (OCR)"), this.Ocr.GetValueOrDefault(), false);
			lst.AddListBox(group, section, "SplitMode", T._("Split mode"), (int)this.SplitMode, (int)d.SplitMode, Tp_DataStructExtender.NamesOf<SplitMode>());
			lst.AddInt(group, section, "SplitStep", T._("Pages per file"), this.SplitStep, d.SplitStep);
			lst.AddBool(group, section, "Rasterize", T._("Rasterize"), this.Rasterize, d.Rasterize);
			// The unused objects are removed by the ABCpdf-based helpers only.
			if (useABC)
				lst.AddBool(group, section, "RemoveUnusedObjects", T._("Remove unused objects"), this.RemoveUnusedObjects, d.RemoveUnusedObjects);
		}
	}

	public partial class Tiff_SaveSettings
	{
		protected override void AddFormatItems(PropertyItemList lst, string group, string section, FormatSaveSettings def)
		{
			base.AddFormatItems(lst, group, section, def);
			lst.AddListBox(group, section, "Compression", T._("Compression"), (int)this.Compression, (int)((Tiff_SaveSettings)def).Compression,
				Tp_DataStructExtender.NamesOf<TiffCompression>());
		}
	}

	public partial class Jpeg_SaveSettings
	{
		protected override void AddFormatItems(PropertyItemList lst, string group, string section, FormatSaveSettings def)
		{
			base.AddFormatItems(lst, group, section, def);
			lst.AddLongUpDown(group, section, "Quality", T._("Quality"), this.Quality, ((Jpeg_SaveSettings)def).Quality, 1, 100, 1, "{0}%");
		}
	}

	public partial class Text_SaveSettings
	{
		protected override void AddFormatItems(PropertyItemList lst, string group, string section, FormatSaveSettings def)
		{
			var d = (Text_SaveSettings)def;
			lst.AddListBox(group, section, "CodePage", T._("Encoding"), this.CodePage, d.CodePage, new List<Tuple<string, int>>
			{
				Tuple.Create("UTF-8", 65001),
				Tuple.Create("UTF-16 LE", 1200),
				Tuple.Create("UTF-16 BE", 1201),
				Tuple.Create("Windows-1252", 1252),
				Tuple.Create("ASCII", 20127),
			});
			lst.AddBool(group, section, "WriteBOM", T._("Write byte order mark"), this.WriteBOM, d.WriteBOM);
		}
	}

	public partial class Tp_PrintSettings
	{
		/// <summary> [Print]: copies, duplex, colour, orientation, attachments and how often the list is printed. </summary>
		public void Set_Print_PIL(PropertyItemList lst, ref IniFile ini, string group)
		{
			ini = ini ?? new IniFile();
			group = T._(group);
			var s = Printer.IniSection_Print;
			var def = new Tp_PrintSettings();
			lst.AddLongUpDown(group, s, "Copies", T._("Copies"), ini.GetInt(s, "Copies", this.copies), def.copies, 1, 9999);
			lst.AddLongUpDown(group, s, "PrintListTimes", T._("Print the list times"), ini.GetInt(s, "PrintListTimes", 1), 1, 1, 9999);
			lst.AddListBox(group, s, "DuplexMode", T._("Duplex"), ini.GetInt(s, "DuplexMode", (int)this.duplexMode), (int)def.duplexMode,
				Tp_DataStructExtender.NamesOf<DuplexMode>());
			lst.AddListBox(group, s, "ColorMode", T._("Colour"), ini.GetInt(s, "ColorMode", (int)this.colorMode), (int)def.colorMode,
				Tp_DataStructExtender.NamesOf<PrinterColorMode>());
			lst.AddListBox(group, s, "PageOrientation", T._("Page orientation"), ini.GetInt(s, "PageOrientation", (int)this.pageOrientation), (int)def.pageOrientation,
				LocalizedEnums.NamesOf<PageOrientation>(LocalizedEnums.GetNameOf_PageOrientation));
			lst.AddListBox(group, s, "PrintAttachments", T._("Print attachments"), ini.GetInt(s, "PrintAttachments", (int)this.printAttachments), (int)def.printAttachments,
				LocalizedEnums.NamesOf<PrintAttachments>(LocalizedEnums.GetNameOf_PrintAttachments));
		}

		/// <summary> [Print]: printer, paper, tray and the engine preferred per file type (HelperPreference_n, value 1). </summary>
		public void Set_PrinterAndEnginesSubGrid_PIL(PropertyItemList lst, ref IniFile ini, string group)
		{
			ini = ini ?? new IniFile();
			group = T._(group);
			var s = Printer.IniSection_Print;
			var def = new Tp_PrintSettings();
			lst.AddString(group, s, "PrinterName", T._("Printer"), ini.GetString(s, "PrinterName", this.PrinterName), "");
			var papers = new List<Tuple<string, int>>
			{
				Tuple.Create(T._("As in printer"), (int)PaperSizeId.AsInPrinter),
				Tuple.Create(T._("By page size"), (int)PaperSizeId.PageSizeBased),
			};
			papers.AddRange(this.PaperSizes.Select(p => Tuple.Create(p.Value, p.Key)));
			lst.AddListBox(group, s, "PaperSizeID", T._("Paper size"), ini.GetInt(s, "PaperSizeID", (int)this.paperSizeID), (int)def.paperSizeID, papers);
			lst.AddListBox(group, s, "SourceTrayID", T._("Paper source"), ini.GetInt(s, "SourceTrayID", (int)this.Def_PaperSourceForDocument),
				(int)this.Def_PaperSourceForDocument, Tp_DataStructExtender.NamesOf<SourceTrayId>());
			var helpers = Tp_DataStructExtender.NamesOf<HelperId>();
			for (int i = 0; ini.EntryExists(s, $"HelperPreference_{i}"); i++)
			{
				var key = $"HelperPreference_{i}";
				var ft = (FileType)ini.GetInt(s, key, 0, 0);
				lst.AddListBox(group, s, key, string.Format(T._("Engine for {0}"), ft), ini.GetInt(s, key, -1, 1), null, helpers).SaveIndex = 1;
			}
		}
	}

	public partial class Tp_PagesCollage
	{
		/// <summary>
		/// The collage rows; design is the dialog's layout ([DialogDesign] ForOneDocument: the sheet is
		/// laid out for the pages of one document), which names the rows accordingly.
		/// </summary>
		public void Set(PropertyItemList lst, string group, string section, string name, IniFile design)
		{
			Set(lst, group, section, name);
			if (design != null && design.GetBool("DialogDesign", "ForOneDocument"))
			{
				SetTitle(lst, section, name, "HorPages", T._("Pages of the document across"));
				SetTitle(lst, section, name, "VerPages", T._("Pages of the document down"));
			}
		}

		static void SetTitle(PropertyItemList lst, string section, string name, string key, string title)
		{
			var item = lst.TryGetItem(section, name.IsNullOrEmpty() ? key : name + "." + key);
			if (item != null)
				item.Title = title;
		}
	}
}

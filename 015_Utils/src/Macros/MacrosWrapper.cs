using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Utils.Localization;

namespace Utils
{
	/// <summary>
	/// Expands the file name, date/time, page and e-mail macros of output name templates,
	/// watermark texts, mail subjects and folder templates: {*SrcFileName}, {*Date(yyyy)},
	/// {SrcFilePages} ... (the '*' is optional, names ignore case). A macro is looked up in this
	/// order: OnCustomProcessMacro (lower-case name), the built-in macros, the values given by
	/// FillMacrosFromDict / FillEMailMacrosFromDict, AdditionalMacroshandler (name as written).
	/// A macro nobody knows stays in the text unchanged.
	/// </summary>
	public class MacrosWrapper : MacrosExpander
	{
		public string srcFilepath;
		/// <summary>The path the document came from (srcFilepath may be its working copy): {*SrcFileFolder} and {*SrcFileFolderName} name its folder. Null: srcFilepath's.</summary>
		public string srcDocPath;
		/// <summary>Page count of the source; 0 = unknown ({*SrcFilePages} gives "").</summary>
		public int srcFilePages;
		/// <summary>1-based page number of the current page or output part; 0 = none.</summary>
		public int srcFilePage;
		public string dstFilename;
		public string dstFileExt;
		public string worksheetName;
		public string containerName;
		public string author;
		public string creator;
		/// <summary>Printed on both sides: {*PaperSheetsNumber} is half the page count.</summary>
		public bool hasDuplex;

		public string outFileNameTemplate;
		public string attachmentFileNameTemplate;
		/// <summary>Put between the regex groups of {*SrcFileName("regex")}.</summary>
		public string rexpDelimiterString;

		/// <summary>
		/// Called first with the lower-case macro name; a non-null result is the value. Callers use
		/// it to load data (page count, metadata) into this object before the built-in lookup.
		/// </summary>
		public Func<string, string[], string> OnCustomProcessMacro;
		/// <summary>Called last for macros the wrapper does not know; null = unknown.</summary>
		public Func<string, string[], string> AdditionalMacroshandler;

		Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		DateTime now;

		public MacrosWrapper Clone()
		{
			var mw = (MacrosWrapper)MemberwiseClone();
			mw.values = new Dictionary<string, string>(values, StringComparer.OrdinalIgnoreCase);
			return mw;
		}

		/// <summary>
		/// Adds macros by name (CustomText, Copies, SetNo ...); "CustomText_key" is also reached as
		/// {*CustomText(key)}. A null dictionary adds nothing.
		/// </summary>
		public void FillMacrosFromDict(Dictionary<string, string> dict)
		{
			if (dict == null)
				return;
			foreach (var kv in dict)
				values[kv.Key] = kv.Value;
		}

		/// <summary>
		/// Adds the e-mail metadata ("MSG.FromAddress", "MSG.MessageDeliveryTime" ...) as the
		/// macros MsgFromAddress, MsgDeliveryTime ... A null dictionary adds nothing.
		/// </summary>
		public void FillEMailMacrosFromDict(Dictionary<string, string> dict)
		{
			if (dict == null)
				return;
			foreach (var kv in dict)
			{
				string key = kv.Key;
				if (key.StartsWith("MSG.", StringComparison.OrdinalIgnoreCase))
					key = key.Substring(4);
				if (key.StartsWith("Message", StringComparison.OrdinalIgnoreCase))
					key = key.Substring(7);
				string value = kv.Value;
				// the engine gives the delivery time as DateTime.ToBinary of the UTC time: it becomes the local time
				if (key.Equals("DeliveryTime", StringComparison.OrdinalIgnoreCase) && long.TryParse(value, out long bin))
					value = DateTime.FromBinary(bin).ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
				values["Msg" + key] = value;
			}
		}

		public override string Expand(string template, string defValue = null)
		{
			now = DateTime.Now;
			return base.Expand(template, defValue);
		}

		/// <summary>
		/// Expand for a folder or file path: with pathSafe, characters not allowed in a path
		/// (" &lt; &gt; | * ? and ':' except in a leading "C:\") in macro values become '_'.
		/// </summary>
		public string Expand(string template, string defValue, bool pathSafe)
		{
			now = DateTime.Now;
			return Expand(template, defValue, pathSafe ? MakePathSafe : (Func<string, string>)null);
		}

		static string MakePathSafe(string value)
		{
			var sb = new StringBuilder(value.Length);
			for (int i = 0; i < value.Length; i++)
			{
				char c = value[i];
				bool bad = c < ' ' || c == '"' || c == '<' || c == '>' || c == '|' || c == '*' || c == '?' ||
						   (c == ':' && !(i == 1 && char.IsLetter(value[0]) && value.Length > 2 && (value[2] == '\\' || value[2] == '/')));
				sb.Append(bad ? '_' : c);
			}
			return sb.ToString();
		}

		protected override string GetMacroValue(string name, string[] parameters)
		{
			string value = OnCustomProcessMacro?.Invoke(name.ToLowerInvariant(), parameters);
			if (value != null)
				return value;

			value = GetBuiltInValue(name.ToLowerInvariant(), parameters[0]);
			if (value != null)
				return value;

			value = GetDictValue(name, parameters[0]);
			if (value != null)
				return value;

			return AdditionalMacroshandler?.Invoke(name, parameters);
		}

		string GetBuiltInValue(string name, string param)
		{
			string path = srcFilepath ?? "";
			switch (name)
			{
				case "srcfilename":
					string fileName = LongPath.GetFileNameWithoutExtension(path);
					return param.Length == 0 ? fileName : ApplyRegex(fileName, param);
				case "srcfileext":
					return LongPath.GetExtension(path).TrimStart('.');
				case "srcfiletype":
					return LongPath.GetExtension(path).TrimStart('.').ToUpperInvariant();
				case "srcfilefolder":
					return LongPath.GetDirectoryName(srcDocPath ?? path) ?? "";
				case "srcfilefoldername":
					return LongPath.GetFileName(LongPath.GetDirectoryName(srcDocPath ?? path) ?? "");
				case "srcfilefullpath":
					return param.Length == 0 ? path : PathPart(path, param);
				case "srcfiledate":
					return FileTime(param.Length == 0 ? DefDateFormat : param);
				case "srcfiletime":
					return FileTime(param.Length == 0 ? DefTimeFormat : TimeFormat(param));
				case "srcfilepages":
					return srcFilePages > 0 ? srcFilePages.ToString() : "";
				case "srcfilepageno":
					return srcFilePage > 0 ? srcFilePage.ToString() : "";
				case "srcfilempageno":
					// only a multipage source's pages are numbered
					return srcFilePage > 0 && srcFilePages != 1 ? "-" + srcFilePage : "";
				case "papersheetsnumber":
					if (srcFilePages <= 0)
						return "";
					return (hasDuplex ? (srcFilePages + 1) / 2 : srcFilePages).ToString();
				case "worksheetname":
					return string.IsNullOrEmpty(worksheetName) ? "" : "-" + worksheetName;
				case "containername":
					return containerName ?? "";
				case "dstfileext":
					return (dstFileExt ?? "").TrimStart('.');
				case "dstfilename":
					return dstFilename ?? "";
				case "author":
					return author ?? "";
				case "creator":
					return creator ?? "";
				case "customtext":
					return GetDictValue("CustomText", param) ?? "";
				case "date":
					return now.ToString(param.Length == 0 ? DefDateFormat : param);
				case "time":
					return now.ToString(param.Length == 0 ? DefTimeFormat : TimeFormat(param));
				case "user":
					return Environment.UserName;
				case "computer":
					return Environment.MachineName;
			}
			return null;
		}

		const string DefDateFormat = "yyyy-MM-dd";
		const string DefTimeFormat = "HH-mm-ss";

		/// <summary>"ms" means milliseconds in the macro menus.</summary>
		static string TimeFormat(string param) => param == "ms" ? "fff" : param;

		/// <summary>
		/// Value given by FillMacrosFromDict: name_param first (CustomText_key), else the value of
		/// name, formatted with param when it is a date. Null if there is none.
		/// </summary>
		string GetDictValue(string name, string param)
		{
			string value;
			if (param.Length > 0 && values.TryGetValue(name + "_" + param, out value))
				return value;
			if (!values.TryGetValue(name, out value))
				return null;
			if (param.Length > 0 && DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dt))
				return dt.ToString(param);
			return value;
		}

		string FileTime(string format)
		{
			if (string.IsNullOrEmpty(srcFilepath) || !LongFile.Exists(srcFilepath))
				return "";
			return LongFile.GetLastWriteTime(srcFilepath).ToString(format);
		}

		/// <summary>
		/// Regex groups of the first and later matches, joined with rexpDelimiterString; a regex
		/// without groups gives the matched text. No match gives "".
		/// </summary>
		string ApplyRegex(string text, string pattern)
		{
			var parts = new List<string>();
			foreach (Match m in Regex.Matches(text, pattern))
			{
				if (m.Groups.Count == 1)
				{
					if (m.Value.Length > 0)
						parts.Add(m.Value);
					continue;
				}
				for (int g = 1; g < m.Groups.Count; g++)
				{
					if (m.Groups[g].Success && m.Groups[g].Value.Length > 0)
						parts.Add(m.Groups[g].Value);
				}
			}
			return string.Join(rexpDelimiterString ?? "", parts);
		}

		/// <summary>The n-th (1-based) part of the path, the drive or server being the first.</summary>
		static string PathPart(string path, string param)
		{
			if (string.IsNullOrEmpty(path) || !int.TryParse(param, out int n))
				return "";
			var parts = path.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
			return n >= 1 && n <= parts.Length ? parts[n - 1] : "";
		}

		/// <summary>
		/// Macros for an output file path template, for the macro menus: (menu text, macro) or
		/// (menu text, sub-list); null is a separator. The flags add the e-mail metadata, the page
		/// number and the destination file macros.
		/// </summary>
		public static Tuple<string, object>[] Get_OutFilepathTemplate_MacroList(bool emailMacros = true, bool pageMacros = false, bool dstFileMacros = false)
		{
			var list = Get_FilepathTemplate_MacroList(emailMacros).ToList();
			if (pageMacros)
			{
				list.Add(null);
				list.Add(Item(T._("Source file page number"), "*SrcFilePageNo"));
				list.Add(Item(T._("Page number of a multipage source (\"-1\", \"-2\" ...)"), "*SrcFileMPageNo"));
			}
			if (dstFileMacros)
			{
				list.Add(null);
				list.Add(Item(T._("Destination file extension"), "*DstFileExt"));
			}
			return list.ToArray();
		}

		/// <summary>Source file, date/time and (optionally) e-mail macros for the macro menus.</summary>
		public static Tuple<string, object>[] Get_FilepathTemplate_MacroList(bool emailMacros)
		{
			var list = new List<Tuple<string, object>>
			{
				Item(T._("Filename"), new[]
				{
					Item(T._("Source file name"), "*SrcFileName"),
					Item(T._("Source file extension"), "*SrcFileExt"),
					Item(T._("Source file folder"), "*SrcFileFolder"),
					Item(T._("Source file folder name"), "*SrcFileFolderName"),
					Item(T._("Source file path"), "*SrcFileFullpath"),
					Item(T._("Source file type"), "*SrcFileType"),
				}),
				Item(T._("Source file pages"), "*SrcFilePages"),
				Item(T._("Date/Time"), new[]
				{
					Item(T._("Date (Full format)"), "*Date*LocalDate*"),
					Item(T._("Year"), "*Date(yyyy)"),
					Item(T._("Month"), "*Date(MM)"),
					Item(T._("Day"), "*Date(dd)"),
					null,
					Item(T._("Time (Full format)"), "*Time*LocalTime*"),
					Item(T._("Hour"), "*Time(HH)"),
					Item(T._("Minute"), "*Time(mm)"),
					Item(T._("Second"), "*Time(ss)"),
				}),
			};
			if (emailMacros)
			{
				list.Add(Item(T._("Email metadata"), new[]
				{
					Item(T._("Delivery timestamp"), "*MsgDeliveryTime*LocalDateTime*"),
					Item(T._("Sender address"), "*MsgFromAddress"),
					Item(T._("Sender name"), "*MsgFromName"),
					Item(T._("Recipient address", "Means Email address"), "*MsgToAddress"),
					Item(T._("Recipient name"), "*MsgToName"),
					Item(T._("Subject"), "*MsgSubject"),
				}));
			}
			return list.ToArray();
		}

		static Tuple<string, object> Item(string text, object macro) => new Tuple<string, object>(text, macro);
	}
}

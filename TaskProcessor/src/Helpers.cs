using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Utils;

namespace TaskProcessor.Communicator
{
	/// <summary>
	/// Edit operation sections of a request: "EditOper_&lt;n&gt;_&lt;ProcId&gt;", applied in the order of n.
	/// </summary>
	public static class EditOperationsHelper
	{
		public const string SectionPrefix = "EditOper_";

		/// <summary> "EditOper_&lt;n&gt;_&lt;name of pid&gt;" (the number when pid has no name). </summary>
		public static string MakeSectionName(int n, ProcId pid) => $"{SectionPrefix}{n}_{ProcIdName(pid)}";

		/// <summary> The first declared name of the value (ProcId has aliases). </summary>
		static string ProcIdName(ProcId pid)
		{
			var f = typeof(ProcId).GetFields(BindingFlags.Public | BindingFlags.Static).FirstOrDefault(x => (ProcId)x.GetValue(null) == pid);
			return f?.Name ?? ((int)pid).ToString();
		}

		/// <summary>
		/// Calls callback(pid, section, n, data) for each section whose name starts with prefix, data being the settings
		/// object the section holds (null when the operation has none here); sorted: in the order of n. The callback
		/// returns false to stop.
		/// </summary>
		public static void EnumAllEditOperations(IniFile ini, Func<ProcId, string, int, Tp_Base, bool> callback, bool sorted, string prefix = SectionPrefix)
		{
			var items = new List<Tuple<int, ProcId, string>>();
			foreach (var section in ini.EnumSections())
			{
				if (!section.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
					continue;
				var rest = section.Substring(prefix.Length);
				int us = rest.IndexOf('_');
				if (us <= 0 || !int.TryParse(rest.Substring(0, us), out int n))
					continue;
				var name = rest.Substring(us + 1);
				ProcId pid = ProcId.Undefined;
				if (int.TryParse(name, out int id))
					pid = (ProcId)id;
				else if (!Enum.TryParse(name, true, out pid))
					pid = ProcId.Undefined;
				items.Add(Tuple.Create(n, pid, section));
			}
			if (sorted)
				items = items.OrderBy(x => x.Item1).ToList();
			foreach (var it in items)
			{
				if (!callback(it.Item2, it.Item3, it.Item1, ReadData(ini, it.Item3, it.Item2)))
					break;
			}
		}

		static Tp_Base ReadData(IniFile ini, string section, ProcId pid)
		{
			var w = Tp_WatermarkBase.FromIni(ini, section);
			if (w != null)
				return w;
			Tp_Base data = null;
			switch ((int)pid)
			{
				case (int)ProcId.AddTextWatermark: data = new Tp_TextWatermark(); break;
				case (int)ProcId.AddImageWatermark: data = new Tp_ImageWatermark(); break;
				case (int)ProcId.AddBarcode: data = new Tp_BarcodeWatermark(); break;
				case (int)ProcId.Rotate: data = new Tp_RotatePages(); break;
				case (int)ProcId.InsertBlankPages: data = new Tp_InsertBlankPages(); break;
				case (int)ProcId.PageResize: data = new Tp_Scale(); break;
				case (int)ProcId.PageReplaceColor: data = new Tp_ReplaceColor(); break;
				case (int)ProcId.PageTextRemove: data = new Tp_RemoveText(); break;
				case (int)ProcId.InsertPageFromFile: data = new Tp_InsertPageFromFile(); break;
				case Tp_CropSizeto.GlobalId:
				case Tp_CropMarginsto.GlobalId: data = new Tp_CropSizeto(); break;
				default:
					if (ini.GetString(section, "Type") == nameof(Tp_InsertBlankPages))
						data = new Tp_InsertBlankPages();
					break;
			}
			data?.Get(ini, section);
			return data;
		}
	}

	/// <summary> INI helpers of requests and settings. </summary>
	public static class IniFileHelper
	{
		/// <summary> The numbered custom texts of a section (keys "CustomText_&lt;key&gt;"): key → text; null when none. </summary>
		public static Dictionary<string, string> CustomTextsFromIni(IniFile ini, string section)
		{
			const string prefix = "CustomText_";
			Dictionary<string, string> d = null;
			if (!ini.SectionExists(section))
				return null;
			foreach (var key in ini.EnumNames(section))
			{
				if (key.Length > prefix.Length && key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
					(d ?? (d = new Dictionary<string, string>()))[key.Substring(prefix.Length)] = ini.GetString(section, key, "");
			}
			return d;
		}

		static readonly string[] secretWords = { "password", "pwd", "secret", "token" };

		/// <summary> Removes passwords, secrets and tokens from all sections (a rule exported to be shared). </summary>
		public static void RemoveSecurityInfo(IniFile ini)
		{
			foreach (var section in ini.EnumSections())
				foreach (var key in ini.EnumNames(section).ToList())
					if (secretWords.Any(w => key.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0))
						ini.RemoveEntry(section, key);
		}
	}
}

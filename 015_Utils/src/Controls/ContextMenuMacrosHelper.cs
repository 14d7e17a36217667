using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

namespace Utils.Controls
{
	/// <summary>
	/// Macro menus of the template editors: builds menu items from a macro list (see
	/// MacrosWrapper.Get_OutFilepathTemplate_MacroList: (menu text, macro) or (menu text, sub-list),
	/// null = separator) and turns a chosen macro into the text put into the template.
	/// </summary>
	public static class ContextMenuMacrosHelper
	{
		/// <summary>
		/// Adds the macro list to items: a macro gives a MenuItem whose Tag is the macro string and
		/// whose Click is onClick; a sub-list gives a MenuItem holding its items; null a separator.
		/// </summary>
		public static void AddMacrosToContextMenu(ItemCollection items, Tuple<string, object>[] macroList, RoutedEventHandler onClick)
		{
			if (macroList == null)
				return;
			foreach (var m in macroList)
			{
				if (m == null)
				{
					items.Add(new Separator());
					continue;
				}
				var mi = new MenuItem { Header = m.Item1 };
				if (m.Item2 is Tuple<string, object>[] sub)
					AddMacrosToContextMenu(mi.Items, sub, onClick);
				else
				{
					mi.Tag = m.Item2 as string;
					if (onClick != null)
						mi.Click += onClick;
				}
				items.Add(mi);
			}
		}

		/// <summary>
		/// Passes every macro of the list (sub-lists included) with its menu text to addMacroName,
		/// the macro in the form it is inserted (see ReplaceToLocalPattern).
		/// </summary>
		public static void AddMacroNamesTo(Action<string, string> addMacroName, Tuple<string, object>[] macroList)
		{
			if (macroList == null || addMacroName == null)
				return;
			foreach (var m in macroList)
			{
				if (m?.Item2 is Tuple<string, object>[] sub)
					AddMacroNamesTo(addMacroName, sub);
				else if (m?.Item2 is string macro)
					addMacroName(ReplaceToLocalPattern(macro), m.Item1);
			}
		}

		/// <summary>
		/// The macro with its "*LocalDate*", "*LocalTime*" and "*LocalDateTime*" placeholders
		/// replaced by the current culture's date/time patterns as the macro's parameter, made fit
		/// for a file name ('/', ':' and '\' become '-'): "*Date*LocalDate*" gives e.g.
		/// "*Date(dd.MM.yyyy)", "*Date(M-d-yyyy)". Other macros are returned as they are.
		/// </summary>
		public static string ReplaceToLocalPattern(string macro)
		{
			if (string.IsNullOrEmpty(macro))
				return macro;
			var dtf = CultureInfo.CurrentCulture.DateTimeFormat;
			string Fit(string pattern) => "(" + pattern.Replace('/', '-').Replace(':', '-').Replace('\\', '-') + ")";
			return macro
				.Replace("*LocalDateTime*", Fit(dtf.ShortDatePattern + " " + dtf.LongTimePattern))
				.Replace("*LocalDate*", Fit(dtf.ShortDatePattern))
				.Replace("*LocalTime*", Fit(dtf.LongTimePattern));
		}

		/// <summary>The macro as it stands in a template: in braces ("{*SrcFileName}").</summary>
		internal static string ToTemplateText(string macro)
		{
			if (string.IsNullOrEmpty(macro) || macro.StartsWith("{"))
				return macro;
			return "{" + macro + "}";
		}

		static readonly Regex macroRegex = new Regex(@"\{[^{}]+\}");

		/// <summary>Splits text into plain parts and macros ("{...}"), in order; isMacro tells which.</summary>
		internal static IEnumerable<(string part, bool isMacro)> Split(string text)
		{
			int pos = 0;
			foreach (Match m in macroRegex.Matches(text ?? ""))
			{
				if (m.Index > pos)
					yield return (text.Substring(pos, m.Index - pos), false);
				yield return (m.Value, true);
				pos = m.Index + m.Length;
			}
			if (pos < (text ?? "").Length)
				yield return (text.Substring(pos), false);
		}

		/// <summary>
		/// The menu text of a macro ("{*SrcFileName}") from names (macro without braces → text),
		/// also for a macro whose parameter differs from the listed one; null if unknown.
		/// </summary>
		internal static string Describe(string macro, IDictionary<string, string> names)
		{
			string m = macro.Trim('{', '}');
			if (names.TryGetValue(m, out var text))
				return text;
			int p = m.IndexOf('(');
			if (p > 0)
			{
				string name = m.Substring(0, p);
				foreach (var kv in names)
					if (kv.Key == name || kv.Key.StartsWith(name + "("))
						return kv.Value;
			}
			return null;
		}

		/// <summary>The macros found in text, one per line with their menu text; null if none.</summary>
		internal static string DescribeAll(string text, IDictionary<string, string> names)
		{
			var sb = new StringBuilder();
			foreach (var (part, isMacro) in Split(text))
			{
				if (!isMacro)
					continue;
				var d = Describe(part, names);
				if (d != null)
					sb.AppendLine(part + " - " + d);
			}
			return sb.Length == 0 ? null : sb.ToString().TrimEnd();
		}
	}
}

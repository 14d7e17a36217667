/*
 * Converts settings saved in an older format into the current one. It maps the old multipage
 * setting to a MultipageType, rewrites old output-file-name templates into the current macro
 * names, and parses old and current settings into IniFile objects. Template conversion runs in two
 * passes: a private MacrosExpander subclass rewrites only {rexp(...)} macros, then a table of
 * exact, case-insensitive replacements renames the remaining macros.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Utils;

namespace HotFolders
{
	public static class FMCompatibility
	{
		public static MultipageType GetOldMultipageType(IniFile ini, string section)
		{
			// The old "Multipage" key wins when present; only without it is "MultipageMode" read
			// and cast straight to the enum, defaulting to 2.
			if (ini.EntryExists(section, "Multipage"))
			{
				MultipageType UpgradeMultipage(int old)
				{
					// OLD: 0 – output each page to a separate file; 1 – output pages to a single TIFF file; 2 – output pages to a single PDF file.
					switch (old)
					{
						case 0:
							return MultipageType.MoreFiles;
						case 1:
							return MultipageType.TIFF;
						case 2:
						// Any unrecognised old value falls back to PDF, just like 2.
						default:
							return MultipageType.PDF;
					}
				}
				return UpgradeMultipage(ini.GetInt(section, "Multipage", 2));
			}
			else
			{
				return (MultipageType)ini.GetInt(section, "MultipageMode", 2);
			}
		}


		/// <summary>
		/// Copies a template while handing each top-level {…} macro to OnMacro; a depth counter
		/// lets nested brackets pass, so only the matching right bracket ends a macro.
		/// </summary>
		private class MWOld : MacrosExpander
		{
			public override string Expand(string template, string defValue = null)
			{
				// Nothing to expand gives null rather than the template.
				if (template.IsNullOrEmpty() || OnMacro == null)
				{
					return null;
				}

				StringBuilder sb = new StringBuilder();

				try
				{
					for (int i = 0; i < template.Length; i++)
					{
						if (template[i] == LeftBracket)
						{
							int from = i + 1;
							int depth = 0;
							int j;
							for (j = from; j < template.Length; j++)
							{
								if (template[j] == LeftBracket)
								{
									depth++;
								}
								else if (template[j] == RightBracket)
								{
									if (depth > 0)
									{
										depth--;
									}
									else
									{
										string[] parameters = { "" };

										string macro = template.Substring(from, j - from);
										// For example "rexp(a.b)" gives p = 4, parameters[0] =
										// "a.b" and macro "rexp"; everything inside the
										// parentheses stays one parameter.
										if (macro.Last() == ')')
										{
											int p = macro.IndexOf('(');  // parameter(s)
											if (p != -1)
											{
												parameters[0] = macro.Substring(p + 1, macro.Length - p - 2);  // parameter(s)
												macro = macro.Substring(0, p);
											}
										}

										string value = OnMacro(macro, parameters);
										if (value == null) // not expanded (not macro e.g. {Green} or error :( )
										{
											// Copies the macro back unchanged, both brackets
											// included, hence the length j - from + 2.
											sb.Append(template.Substring(from - 1, j - from + 2));
										}
										else // Expanded
										{
											sb.Append(value);
										}
										// Marks the macro as closed before leaving the inner scan.
										from = -1;

										break;
									}
								}
							}

							// Moves the outer loop to the closing bracket, so scanning resumes
							// just after the macro.
							i = j;

							if (i == (template.Length - 1) && from > 0)
							{
								sb.Append(template.Substring(from));
							}
						}
						else
						{
							sb.Append(template[i]);
						}
					}
				}
				catch (Exception)
				{
					// Any failure returns defValue, or the untouched template when no default is
					// given.
					string value = defValue; if (defValue == null) { value = template; } return value;
				}

				return sb.ToString();
			}

		} // class MWOld

		public static string OldOutputFileTemplate2New(string old)
		{
			if (old.IsNullOrEmpty())
			{
				return old;
			}

			old = new MWOld
			{
				OnMacro = (macro, parameters) =>
				{
					// Only rexp is handled here; every other macro returns null so its text
					// survives for the replacement table below.
					if (macro.ToLowerInvariant() == "rexp")
					{
						if (!(parameters.IsNullOrEmpty() || parameters[0].IsNullOrEmpty()))
						{
							return "{SrcFileName(\"" + parameters[0] + "\")}"; // SrcFileName with the source file name formatted using regular expressions
						}
						return "{SrcFileName}";
					}

					return null; // not expanded
				}
			}.Expand(old);

			// Each pair matches a whole bracketed name case-insensitively, so {title} and {TITLE}
			// both become {SrcFileName}; pairs such as Date and Time only normalise case.
			var pairs = new List<Tuple<string, string>>
			{
				new Tuple<string, string>("SrcPath", "SrcFileFolder"),
				new Tuple<string, string>("Title", "SrcFileName"),
				new Tuple<string, string>("Name", "SrcFileName"),
				new Tuple<string, string>("Ext", "SrcFileExt"),
				new Tuple<string, string>("SrcType", "SrcFileType"),
				new Tuple<string, string>("Pages", "SrcFilePages"),
				new Tuple<string, string>("-Page", "SrcFileMPageNo"),
				new Tuple<string, string>("Page", "SrcFilePages"),
				new Tuple<string, string>("Type", "DstFileExt"),
				new Tuple<string, string>("PrPage", "SrcFilePages"),

				new Tuple<string, string>("Date", "Date"),
				new Tuple<string, string>("Year", "Date(yyyy)"),
				new Tuple<string, string>("Month", "Date(MM)"),
				new Tuple<string, string>("Day", "Date(dd)"),

				new Tuple<string, string>("Time", "Time"),
				new Tuple<string, string>("Hour", "Time(HH)"),
				new Tuple<string, string>("Minute", "Time(mm)"),
				new Tuple<string, string>("Second", "Time(ss)"),
				new Tuple<string, string>("MSec", "Time(ss.fff)"),
			};

			foreach (var pair in pairs)
			{
				old = old.Replace("{" + pair.Item1 + "}", "{" + pair.Item2 + "}", StringComparison.InvariantCultureIgnoreCase);
			}

			return old;
		}

		public static bool TryUnbox(byte[] oldSettings, ActionSettings curSettings, out IniFile old, out IniFile cur)
		{
			// Escaped quotes are swapped for the private-use character U+E022 before parsing.
			old = IniFile.FromString(oldSettings.ToUnicodeString().Replace("\\\"", "\uE022")); // hide escaped quotes, so old IniFile will not give exception
			cur = IniFile.FromString(curSettings.settings);

			// Both out values are assigned even when one parse fails; true means both parsed.
			return (old != null) && (cur != null);
		}
	}
}

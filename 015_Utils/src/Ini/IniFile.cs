using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Utils
{
	/// <summary>
	/// An INI document in memory: "[Section]" headers and "key=value" lines, ';' or '#' comments.
	/// Section and key lookup is case-insensitive; sections and entries keep their order.
	/// An entry can hold several comma-separated values; the int index of the typed Get/Set
	/// members selects one of them (index -1 = the whole value). A value that holds ',', '"',
	/// a line break or outer blanks is written in quotes with \" \\ \n \r escapes.
	/// Files are read as UTF-8 (or as the BOM says) and written as UTF-8.
	/// </summary>
	public partial class IniFile : ICloneable
	{
		private sealed class Entry
		{
			public string Key;
			public string Value;    // raw text after '='
		}

		private sealed class Section
		{
			public string Name;
			public readonly List<Entry> Entries = new List<Entry>();
			public readonly Dictionary<string, Entry> Map = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
		}

		private List<Section> sections = new List<Section>();
		private Dictionary<string, Section> sectionMap = new Dictionary<string, Section>(StringComparer.OrdinalIgnoreCase);

		/// <summary>Why the last LoadFromFile/LoadFromString failed (null after a good load).</summary>
		public string loadErrorDetails;
		/// <summary>Why the last SaveToFile failed (null after a good save).</summary>
		public string saveErrorDetails;

		#region Load and save
		/// <summary>A new IniFile with the file's content, or null if the file can't be read or parsed.</summary>
		public static IniFile FromFile(string filepath)
		{
			var ini = new IniFile();
			return ini.LoadFromFile(filepath) ? ini : null;
		}

		/// <summary>A new IniFile with the text's content, or null for null text or a line that is no section, entry or comment.</summary>
		public static IniFile FromString(string text)
		{
			var ini = new IniFile();
			return ini.LoadFromString(text) ? ini : null;
		}

		/// <summary>
		/// Adds the file's sections and entries to this one (entries of the same name are replaced).
		/// False with loadErrorDetails if the file can't be read or has a bad line.
		/// </summary>
		public bool LoadFromFile(string filepath)
		{
			loadErrorDetails = null;
			try
			{
				using (var stream = new FileStream(filepath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
					return LoadFromStream(stream);
			}
			catch (Exception ex)
			{
				loadErrorDetails = ex.Message;
				return false;
			}
		}

		/// <summary>Reads the stream to its end (UTF-8 unless a BOM says otherwise) and loads the text; the stream stays open.</summary>
		public bool LoadFromStream(Stream stream)
		{
			using (var reader = new StreamReader(stream, new UTF8Encoding(false), true, 4096, true))
				return LoadFromString(reader.ReadToEnd());
		}

		/// <summary>
		/// Adds the text's sections and entries to this one (entries of the same name are replaced).
		/// Entries before the first header go to the section "". False for null text or when a
		/// line is no section, entry or comment (the other lines are still loaded).
		/// </summary>
		public bool LoadFromString(string text)
		{
			loadErrorDetails = null;
			if (text == null)
			{
				loadErrorDetails = "No text";
				return false;
			}
			if (text.Length > 0 && text[0] == '\uFEFF')
				text = text.Substring(1);

			Section section = null;
			string[] lines = text.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None);
			for (int i = 0; i < lines.Length; i++)
			{
				string line = lines[i].Trim();
				if (line.Length == 0 || line[0] == ';' || line[0] == '#')
					continue;
				if (line[0] == '[' && line[line.Length - 1] == ']')
				{
					section = GetSection(line.Substring(1, line.Length - 2).Trim(), true);
					continue;
				}
				int eq = line.IndexOf('=');
				if (eq <= 0)
				{
					if (loadErrorDetails == null)
						loadErrorDetails = string.Format("Line {0}: \"{1}\" is no section, entry or comment", i + 1, line);
					continue;
				}
				if (section == null)
					section = GetSection("", true);
				SetRaw(section, line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim());
			}
			return loadErrorDetails == null;
		}

		/// <summary>Writes the text as UTF-8 (no BOM). False with saveErrorDetails on failure.</summary>
		public bool SaveToFile(string filepath)
		{
			saveErrorDetails = null;
			try
			{
				File.WriteAllText(filepath, ToString(), new UTF8Encoding(false));
				return true;
			}
			catch (Exception ex)
			{
				saveErrorDetails = ex.Message;
				return false;
			}
		}

		/// <summary>The INI text: CRLF line ends, a blank line between sections.</summary>
		public override string ToString()
		{
			var sb = new StringBuilder();
			// Entries without a section ("") go first, before any header.
			foreach (var section in sections.OrderBy(s => s.Name.Length == 0 ? 0 : 1))
			{
				if (section.Name.Length > 0)
				{
					if (sb.Length > 0)
						sb.Append("\r\n");
					sb.Append('[').Append(section.Name).Append("]\r\n");
				}
				foreach (var entry in section.Entries)
					sb.Append(entry.Key).Append('=').Append(entry.Value).Append("\r\n");
			}
			return sb.ToString();
		}

		/// <summary>The INI text, starting with a BOM char if addBom (for text stored as UTF-16 bytes).</summary>
		public string ToString(bool addBom) => addBom ? "\uFEFF" + ToString() : ToString();
		#endregion

		#region Sections and entries
		public void Clear()
		{
			sections.Clear();
			sectionMap.Clear();
		}

		/// <summary>True when no section holds an entry.</summary>
		public bool IsEmpty() => sections.All(s => s.Entries.Count == 0);

		public bool SectionExists(string section) => sectionMap.ContainsKey(section);

		/// <summary>True if the entry exists; with index >= 0, if it also has a value at that index.</summary>
		public bool EntryExists(string section, string key, int index = -1)
		{
			string raw = GetRaw(section, key);
			if (raw == null)
				return false;
			return index < 0 || index < SplitValues(raw).Count;
		}

		/// <summary>
		/// Section names in order: all (mask null), those matching a mask with '*'/'?', or else
		/// those starting with the mask; case-insensitive. Null when none.
		/// </summary>
		public List<string> EnumSections(string mask = null)
		{
			IEnumerable<string> names = sections.Select(s => s.Name);
			if (!string.IsNullOrEmpty(mask))
			{
				if (mask.IndexOfAny(new[] { '*', '?' }) >= 0)
				{
					var re = new Regex("^" + Regex.Escape(mask).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
					names = names.Where(n => re.IsMatch(n));
				}
				else
					names = names.Where(n => n.StartsWith(mask, StringComparison.OrdinalIgnoreCase));
			}
			var list = names.ToList();
			return list.Count > 0 ? list : null;
		}

		/// <summary>The keys of the section in order, or null if there is no such section.</summary>
		public List<string> EnumNames(string section)
		{
			return sectionMap.TryGetValue(section, out var s) ? s.Entries.Select(e => e.Key).ToList() : null;
		}

		public void RemoveSection(string section)
		{
			if (sectionMap.TryGetValue(section, out var s))
			{
				sections.Remove(s);
				sectionMap.Remove(section);
			}
		}

		public void RemoveEntry(string section, string key)
		{
			if (sectionMap.TryGetValue(section, out var s) && s.Map.TryGetValue(key, out var e))
			{
				s.Entries.Remove(e);
				s.Map.Remove(key);
			}
		}

		/// <summary>
		/// Renames a section, keeping its place. If a section newName already exists, it is
		/// replaced when replaceExisting, else nothing changes and false is returned.
		/// </summary>
		public bool RenameSection(string oldName, string newName, bool replaceExisting = true)
		{
			if (!sectionMap.TryGetValue(oldName, out var s))
				return false;
			if (sectionMap.TryGetValue(newName, out var other) && other != s)
			{
				if (!replaceExisting)
					return false;
				RemoveSection(newName);
			}
			sectionMap.Remove(oldName);
			s.Name = newName;
			sectionMap[newName] = s;
			return true;
		}

		/// <summary>Copies an entry as it is stored; nothing changes if the source entry is missing.</summary>
		public void CopyEntryFrom(IniFile from, string fromSection, string fromKey, string toSection, string toKey)
		{
			string raw = from.GetRaw(fromSection, fromKey);
			if (raw != null)
				SetRaw(GetSection(toSection, true), toKey, raw);
		}

		/// <summary>Copies the entry key of fromSection into toSection under the same key.</summary>
		public void CopyEntryFrom(IniFile from, string fromSection, string toSection, string key) => CopyEntryFrom(from, fromSection, key, toSection, key);

		/// <summary>Adds all sections and entries of from; entries that exist here are replaced only if overwrite.</summary>
		public void Add(IniFile from, bool overwrite)
		{
			foreach (var fs in from.sections.ToList())
			{
				var s = GetSection(fs.Name, true);
				foreach (var e in fs.Entries.ToList())
					if (overwrite || !s.Map.ContainsKey(e.Key))
						SetRaw(s, e.Key, e.Value);
			}
		}

		/// <summary>Adds the content of an IniFileEx, replacing entries of the same name.</summary>
		public void FromIniFileEx(IniFileEx from) => Add(from, true);

		/// <summary>A deep copy (of the same class).</summary>
		public object Clone()
		{
			var copy = (IniFile)MemberwiseClone();
			copy.sections = new List<Section>();
			copy.sectionMap = new Dictionary<string, Section>(StringComparer.OrdinalIgnoreCase);
			copy.Add(this, true);
			return copy;
		}

		/// <summary>The entries of this file that other lacks or stores with another text.</summary>
		public IniFile Difference(IniFile other)
		{
			var diff = new IniFile();
			foreach (var s in sections)
				foreach (var e in s.Entries)
					if (other.GetRaw(s.Name, e.Key) != e.Value)
						SetRaw(diff.GetSection(s.Name, true), e.Key, e.Value);
			return diff;
		}
		#endregion

		#region Raw storage
		private Section GetSection(string name, bool create)
		{
			if (sectionMap.TryGetValue(name, out var s) || !create)
				return s;
			s = new Section { Name = name };
			sections.Add(s);
			sectionMap[name] = s;
			return s;
		}

		/// <summary>The stored text of the entry, or null.</summary>
		private string GetRaw(string section, string key)
		{
			return sectionMap.TryGetValue(section, out var s) && s.Map.TryGetValue(key, out var e) ? e.Value : null;
		}

		private static void SetRaw(Section s, string key, string raw)
		{
			if (s.Map.TryGetValue(key, out var e))
				e.Value = raw;
			else
			{
				e = new Entry { Key = key, Value = raw };
				s.Entries.Add(e);
				s.Map[key] = e;
			}
		}

		private void SetRaw(string section, string key, string raw) => SetRaw(GetSection(section, true), key, raw);
		#endregion

		#region Value lists
		/// <summary>Splits stored text into its comma-separated values, unquoting quoted ones. "" gives no values.</summary>
		private static List<string> SplitValues(string raw)
		{
			var list = new List<string>();
			if (raw.Length == 0)
				return list;
			var sb = new StringBuilder();
			int i = 0;
			while (true)
			{
				sb.Clear();
				while (i < raw.Length && (raw[i] == ' ' || raw[i] == '\t'))
					i++;
				if (i < raw.Length && raw[i] == '"')
				{
					for (i++; i < raw.Length && raw[i] != '"'; i++)
					{
						if (raw[i] == '\\' && i + 1 < raw.Length)
						{
							char c = raw[++i];
							switch (c)
							{
								case 'n': sb.Append('\n'); break;
								case 'r': sb.Append('\r'); break;
								case '"':
								case '\\': sb.Append(c); break;
								default: sb.Append('\\').Append(c); break;
							}
						}
						else
							sb.Append(raw[i]);
					}
					i++;    // closing quote
					int comma = i < raw.Length ? raw.IndexOf(',', i) : -1;
					int end = comma < 0 ? raw.Length : comma;
					if (i < end)
						sb.Append(raw.Substring(i, end - i).Trim());
					i = end;
					list.Add(sb.ToString());
				}
				else
				{
					int comma = i < raw.Length ? raw.IndexOf(',', i) : -1;
					int end = comma < 0 ? raw.Length : comma;
					list.Add(i < end ? raw.Substring(i, end - i).Trim() : "");
					i = end;
				}
				if (i >= raw.Length)
					break;
				i++;    // the comma
			}
			return list;
		}

		/// <summary>The value as stored text: quoted and escaped if it holds ',', '"', a line break or outer blanks.</summary>
		private static string QuoteValue(string v)
		{
			if (string.IsNullOrEmpty(v))
				return "";
			bool quote = v.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0 || char.IsWhiteSpace(v[0]) || char.IsWhiteSpace(v[v.Length - 1]);
			if (!quote)
				return v;
			var sb = new StringBuilder("\"");
			foreach (char c in v)
			{
				switch (c)
				{
					case '\\': sb.Append(@"\\"); break;
					case '"': sb.Append("\\\""); break;
					case '\n': sb.Append(@"\n"); break;
					case '\r': sb.Append(@"\r"); break;
					default: sb.Append(c); break;
				}
			}
			return sb.Append('"').ToString();
		}

		private static string JoinValues(IEnumerable<string> values) => string.Join(",", values.Select(QuoteValue));

		/// <summary>
		/// The value at index, or the whole value for index &lt; 0 (unquoted if it is one quoted
		/// value); null if the entry or the index is missing.
		/// </summary>
		private string GetValue(string section, string key, int index)
		{
			string raw = GetRaw(section, key);
			if (raw == null)
				return null;
			if (index < 0)
			{
				if (raw.Length > 0 && raw[0] == '"')
				{
					var values = SplitValues(raw);
					if (values.Count == 1)
						return values[0];
				}
				return raw;
			}
			var list = SplitValues(raw);
			return index < list.Count ? list[index] : null;
		}

		/// <summary>Sets the value at index (missing values before it become empty), or the whole value for index &lt; 0.</summary>
		private void SetValue(string section, string key, string value, int index)
		{
			if (index < 0)
			{
				SetRaw(section, key, QuoteValue(value));
				return;
			}
			string raw = GetRaw(section, key);
			var list = raw == null ? new List<string>() : SplitValues(raw);
			while (list.Count <= index)
				list.Add("");
			list[index] = value ?? "";
			SetRaw(section, key, JoinValues(list));
		}
		#endregion
	}

	public static class IniFileExtensions
	{
		/// <summary>True for null or for an IniFile without entries.</summary>
		public static bool IsNullOrEmpty(this IniFile ini) => ini == null || ini.IsEmpty();
	}
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Utils.Compression;

namespace Utils
{
	/// <summary>
	/// Typed values. Numbers are written with the invariant culture, bools as 1/0, dates in the
	/// round-trip format "o", enums by name; a number written with a hex format gets a "0x" prefix
	/// so that it reads back. A value that can't be parsed reads as the default.
	/// </summary>
	public partial class IniFile
	{
		/// <summary>Key of the GammaEncryption used for the encrypted entries.</summary>
		private const string CipherPassword = "Utils.IniFile";

		#region Parsing
		private static bool TryParseLong(string s, out long v)
		{
			v = 0;
			if (string.IsNullOrEmpty(s))
				return false;
			s = s.Trim();
			if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
			{
				bool ok = ulong.TryParse(s.Substring(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out ulong u);
				v = unchecked((long)u);
				return ok;
			}
			return long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v);
		}

		private static string FormatNumber(IFormattable value, string format)
		{
			if (format == null)
				return value.ToString(null, CultureInfo.InvariantCulture);
			string s = string.Format(CultureInfo.InvariantCulture, format, value);
			bool hex = format.IndexOf(":X", StringComparison.OrdinalIgnoreCase) >= 0;
			return hex && !s.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? "0x" + s : s;
		}
		#endregion

		#region Strings
		/// <summary>The value at index; index -1 (default) reads the whole entry. def if missing.</summary>
		public string GetString(string section, string key, string def = null, int index = -1)
		{
			return GetValue(section, key, index) ?? def;
		}

		/// <summary>Sets the value at index; index -1 (default) sets the whole entry. Null is written as "".</summary>
		public void SetString(string section, string key, string value, int index = -1)
		{
			SetValue(section, key, value, index);
		}

		/// <summary>All values of the entry ("" gives an empty list), or def if the entry is missing.</summary>
		public List<string> GetStringList(string section, string key, List<string> def)
		{
			string raw = GetRaw(section, key);
			return raw == null ? def : SplitValues(raw);
		}

		/// <summary>Writes the list as the values of one entry; null removes the entry.</summary>
		public void SetStringList(string section, string key, List<string> values)
		{
			if (values == null)
				RemoveEntry(section, key);
			else
				SetRaw(section, key, JoinValues(values));
		}

		/// <summary>
		/// The first values of the entries prefix0, prefix1 ... up to the first missing number
		/// (e.g. "F_" gives [Result] F_0, F_1 ...). Empty list if there is none.
		/// </summary>
		public List<string> GetStringEntriesList(string section, string prefix)
		{
			var list = new List<string>();
			for (int i = 0; ; i++)
			{
				string key = prefix + i.ToString(CultureInfo.InvariantCulture);
				if (GetRaw(section, key) == null)
					return list;
				list.Add(GetValue(section, key, 0) ?? "");
			}
		}

		/// <summary>
		/// Reads the entry's values as pairs: string at even index, int after it, e.g.
		/// TrayIdForPages="1-3,5",2,7,1 gives {"1-3,5": 2, "7": 1}. Null if the entry is missing.
		/// </summary>
		public Dictionary<string, int> Get_StringIntPairsDict(string section, string key)
		{
			var values = GetStringList(section, key, null);
			if (values == null)
				return null;
			var dict = new Dictionary<string, int>();
			for (int i = 0; i + 1 < values.Count; i += 2)
				if (TryParseLong(values[i + 1], out long v))
					dict[values[i]] = (int)v;
			return dict;
		}
		#endregion

		#region Numbers
		public int GetInt(string section, string key, int def = 0, int index = 0)
		{
			return TryParseLong(GetValue(section, key, index), out long v) ? unchecked((int)v) : def;
		}

		/// <summary>Same as GetInt.</summary>
		public int GetInteger(string section, string key, int def = 0) => GetInt(section, key, def);

		public void SetInt(string section, string key, int value, int index = 0)
		{
			SetValue(section, key, value.ToString(CultureInfo.InvariantCulture), index);
		}

		public uint GetUInt(string section, string key, uint def = 0, int index = 0)
		{
			return TryParseLong(GetValue(section, key, index), out long v) ? unchecked((uint)v) : def;
		}

		/// <summary>format: a string.Format pattern such as "{0:X8}" (hex is written with "0x").</summary>
		public void SetUInt(string section, string key, uint value, int index = 0, string format = null)
		{
			SetValue(section, key, FormatNumber(value, format), index);
		}

		public long GetLong(string section, string key, long def = 0, int index = 0)
		{
			return TryParseLong(GetValue(section, key, index), out long v) ? v : def;
		}

		/// <summary>format: a string.Format pattern such as "{0:X16}" (hex is written with "0x").</summary>
		public void SetLong(string section, string key, long value, string format = null)
		{
			SetValue(section, key, FormatNumber(value, format), 0);
		}

		public decimal GetFloat(string section, string key, decimal def = 0, int index = 0)
		{
			string s = GetValue(section, key, index);
			return s != null && decimal.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out decimal v) ? v : def;
		}

		public void SetFloat(string section, string key, decimal value, int index = 0)
		{
			SetValue(section, key, value.ToString(CultureInfo.InvariantCulture), index);
		}

		/// <summary>Writes the numbers as the values of one entry (index 0, 1 ...).</summary>
		public void SetFloats(string sec, string key, params decimal[] values)
		{
			SetRaw(sec, key, JoinValues(values.Select(v => v.ToString(CultureInfo.InvariantCulture))));
		}

		/// <summary>Writes the numbers as the values of one entry (index 0, 1 ...).</summary>
		public void SetInts(string section, string key, params int[] values)
		{
			SetRaw(section, key, JoinValues(values.Select(v => v.ToString(CultureInfo.InvariantCulture))));
		}

		/// <summary>The entry's values as ints (unparsable ones left out), or null if the entry is missing.</summary>
		public List<int> GetIntList(string section, string key)
		{
			var values = GetStringList(section, key, null);
			if (values == null)
				return null;
			var list = new List<int>();
			foreach (var s in values)
				if (TryParseLong(s, out long v))
					list.Add((int)v);
			return list;
		}

		/// <summary>Writes the list as the values of one entry; null removes the entry.</summary>
		public void SetIntList(string section, string key, List<int> values)
		{
			SetStringList(section, key, values?.Select(v => v.ToString(CultureInfo.InvariantCulture)).ToList());
		}
		#endregion

		#region Bool, date, enum, file type
		/// <summary>Reads 1/0 (any number: non-zero is true) or true/false.</summary>
		public bool GetBool(string section, string key, bool def = false, int index = 0)
		{
			string s = GetValue(section, key, index);
			if (TryParseLong(s, out long v))
				return v != 0;
			return s != null && bool.TryParse(s.Trim(), out bool b) ? b : def;
		}

		/// <summary>Writes 1 or 0.</summary>
		public void SetBool(string section, string key, bool value, int index = 0)
		{
			SetValue(section, key, value ? "1" : "0", index);
		}

		public DateTime? GetDateTime(string section, string key, DateTime? def = null, int index = 0)
		{
			string s = GetValue(section, key, index);
			return s != null && DateTime.TryParse(s.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime d) ? d : def;
		}

		/// <summary>Writes the date in the round-trip format "o"; null is written as "".</summary>
		public void SetDateTime(string section, string key, DateTime? value, int index = 0)
		{
			SetValue(section, key, value?.ToString("o", CultureInfo.InvariantCulture), index);
		}

		/// <summary>The enum value named (or numbered) at index, or null if missing or no value of T.</summary>
		public T? GetEnum<T>(string section, string key, int index = 0) where T : struct, Enum
		{
			string s = GetValue(section, key, index);
			return s != null && Enum.TryParse(s.Trim(), true, out T v) ? v : (T?)null;
		}

		public T GetEnum<T>(string section, string key, T def, int index = 0) where T : struct, Enum
		{
			return GetEnum<T>(section, key, index) ?? def;
		}

		/// <summary>Writes the enum value's name.</summary>
		public void SetEnum<T>(string section, string key, T value, int index = 0) where T : struct, Enum
		{
			SetValue(section, key, value.ToString(), index);
		}

		/// <summary>
		/// Reads a FileType stored as its number or as a name such as "jpeg" or "tiff" (older
		/// settings); def if missing or unknown. fileInfo: the caller's FilesInfo, not needed here.
		/// </summary>
		public FileType GetFileType(string section, string key, FilesInfo fileInfo, int index, FileType def)
		{
			string s = GetValue(section, key, index);
			if (TryParseLong(s, out long v))
				return (FileType)v;
			return s != null && Enum.TryParse(s.Trim(), true, out FileType ft) ? ft : def;
		}

		public FileType GetFileType(string section, string key, FilesInfo fileInfo, FileType def) => GetFileType(section, key, fileInfo, 0, def);

		/// <summary>Writes the FileType as its number.</summary>
		public void SetFileType(string section, string key, FilesInfo fileInfo, FileType value)
		{
			SetValue(section, key, Convert.ToInt64(value).ToString(CultureInfo.InvariantCulture), 0);
		}
		#endregion

		#region Blobs and encrypted strings
		/// <summary>Stores bytes as FlatedBase64 text (deflated, with size and CRC) in one line; null removes the entry.</summary>
		public void SetBlob(string section, string key, byte[] data)
		{
			if (data == null)
			{
				RemoveEntry(section, key);
				return;
			}
			string text = "";
			if (data.Length > 0)
				FlatedBase64.Encode(data, out text);
			SetRaw(section, key, text.Replace("\r", "").Replace("\n", ""));
		}

		/// <summary>The bytes stored by SetBlob; null if the entry is missing or does not decode.</summary>
		public byte[] GetBlobRef(string section, string key)
		{
			string text = GetRaw(section, key);
			if (text == null)
				return null;
			if (text.Length == 0)
				return new byte[0];
			var ms = new MemoryStream();
			return FlatedBase64.Decode(text, ms) ? ms.ToArray() : null;
		}

		/// <summary>Same as GetBlobRef (each call returns a new array).</summary>
		public byte[] GetBlobVal(string section, string key) => GetBlobRef(section, key);

		private static string Encrypt(string plain)
		{
			byte[] bytes = Encoding.UTF8.GetBytes(plain ?? "");
			new GammaEncryption(CipherPassword).Encrypt(bytes);
			return Convert.ToBase64String(bytes);
		}

		private static string Decrypt(string text)
		{
			byte[] bytes;
			try
			{
				bytes = Convert.FromBase64String(text);
			}
			catch (FormatException)
			{
				return null;
			}
			new GammaEncryption(CipherPassword).Decrypt(bytes);
			return Encoding.UTF8.GetString(bytes);
		}

		/// <summary>Reads a string written by SetEncryptedString; def if missing or not decodable.</summary>
		public string GetEncryptedString(string section, string key, string def = null)
		{
			string text = GetValue(section, key, -1);
			return text == null ? def : Decrypt(text) ?? def;
		}

		/// <summary>Stores the string encrypted (GammaEncryption, Base64).</summary>
		public void SetEncryptedString(string section, string key, string value)
		{
			SetValue(section, key, Encrypt(value), -1);
		}

		/// <summary>Reads a list written by SetEncryptedStringList (undecodable values left out); null if missing.</summary>
		public List<string> GetEncryptedStringList(string section, string key)
		{
			return GetStringList(section, key, null)?.Select(Decrypt).Where(s => s != null).ToList();
		}

		/// <summary>Stores each string encrypted as one value of the entry; null removes the entry.</summary>
		public void SetEncryptedStringList(string section, string key, List<string> values)
		{
			SetStringList(section, key, values?.Select(Encrypt).ToList());
		}
		#endregion
	}
}

using System;
using System.Collections.Generic;
using System.Linq;
using Utils;

namespace TaskProcessor.Communicator
{
	/// <summary>
	/// A settings object read from / written to one INI section. name, when given, prefixes the keys
	/// ("name.Key"), so several objects can share a section.
	/// </summary>
	public abstract class Tp_Base
	{
		public virtual void Get(IniFile ini, string section, string name = "") => Read(new Io(ini, section, name));

		public virtual void Set(IniFile ini, string section, string name = "") => Write(new Io(ini, section, name));

		protected abstract void Read(Io io);
		protected abstract void Write(Io io);

		/// <summary> The settings editor rows of this object's keys (default values from def, or from a new object). </summary>
		public void Set(Utils.Controls.PropertyItemList lst, string group, string section, string name = "", Tp_Base def = null)
			=> Tp_DataStructExtender.Set(this, lst, group, section, name, def);

		/// <summary> Each value Write writes under section/name: (full key, value, is a secret, index in the entry). </summary>
		internal void EnumValues(string section, string name, Action<string, object, bool, int> seen)
			=> Write(new Io(new IniFile(), section, name) { Seen = seen });

		/// <summary> A new object of type T read from the section; the defaults where a key is missing. </summary>
		protected static T FromIni<T>(IniFile ini, string section, string name = "") where T : Tp_Base, new()
		{
			var t = new T();
			t.Get(ini, section, name);
			return t;
		}

		/// <summary> Copies the public fields that type t (and its bases) declares from rhs; lists are copied, not shared. </summary>
		protected void AssignFields(Tp_Base rhs, Type t)
		{
			foreach (var f in t.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
			{
				var v = f.GetValue(rhs);
				if (v is System.Collections.IList && v.GetType().IsGenericType)
					v = Activator.CreateInstance(v.GetType(), v);
				f.SetValue(this, v);
			}
		}

		/// <summary> A member-wise copy. </summary>
		protected T CloneAs<T>() where T : Tp_Base => (T)MemberwiseClone();

		/// <summary> Typed access to the keys of one section with the key prefix. </summary>
		protected class Io
		{
			public readonly IniFile ini;
			public readonly string section;
			readonly string prefix;

			public Io(IniFile ini, string section, string name)
			{
				this.ini = ini;
				this.section = section;
				this.prefix = name.IsNullOrEmpty() ? "" : name + ".";
			}

			/// <summary> Told of each value written (full key, value, is a secret): Tp_DataStructExtender lists them. </summary>
			public Action<string, object, bool, int> Seen;
			void Note(string key, object v, bool secret = false, int index = 0) => this.Seen?.Invoke(K(key), v, secret, index);

			public string K(string key) => this.prefix + key;
			public bool Has(string key) => this.ini.EntryExists(this.section, K(key));

			public string Str(string key, string def) => this.ini.GetString(this.section, K(key), def);
			public void Set(string key, string v) { Note(key, v ?? ""); this.ini.SetString(this.section, K(key), v ?? ""); }
			public int Int(string key, int def) => this.ini.GetInt(this.section, K(key), def);
			public void Set(string key, int v) { Note(key, v); this.ini.SetInt(this.section, K(key), v); }
			public long Long(string key, long def) => this.ini.GetLong(this.section, K(key), def);
			public void Set(string key, long v) { Note(key, v); this.ini.SetLong(this.section, K(key), v); }
			public decimal Dec(string key, decimal def) => this.ini.GetFloat(this.section, K(key), def);
			public void Set(string key, decimal v) { Note(key, v); this.ini.SetFloat(this.section, K(key), v); }
			public decimal Dec(string key, decimal def, int index) => this.ini.GetFloat(this.section, K(key), def, index);
			public void Set(string key, decimal v, int index) { Note(key, v, false, index); this.ini.SetFloat(this.section, K(key), v, index); }
			public bool Bool(string key, bool def) => this.ini.GetBool(this.section, K(key), def);
			public void Set(string key, bool v) { Note(key, v); this.ini.SetBool(this.section, K(key), v); }
			public uint UInt(string key, uint def) => this.ini.GetUInt(this.section, K(key), def);
			public void Set(string key, uint v) => this.ini.SetUInt(this.section, K(key), v, 0, "{0:X8}");
			public T En<T>(string key, T def) where T : struct, Enum => (T)Enum.ToObject(typeof(T), this.ini.GetInt(this.section, K(key), Convert.ToInt32(def)));
			public void SetEn<T>(string key, T v) where T : struct, Enum { Note(key, v); this.ini.SetInt(this.section, K(key), Convert.ToInt32(v)); }
			public List<string> List(string key) => this.ini.GetStringList(this.section, K(key), new List<string>());
			public void Set(string key, List<string> v) { Note(key, v ?? new List<string>()); this.ini.SetStringList(this.section, K(key), v ?? new List<string>()); }
			/// <summary> A secret (password …): stored encrypted. </summary>
			public string Secret(string key, string def) => this.ini.GetEncryptedString(this.section, K(key), def);
			public void SetSecret(string key, string v) { Note(key, v ?? "", true); this.ini.SetEncryptedString(this.section, K(key), v ?? ""); }
		}
	}

	/// <summary> A font of a watermark or signature appearance. </summary>
	public class Tp_Font
	{
		public string family = "Arial";
		public decimal size = 12;
		public Measurement.Unit sizeUnit = Measurement.Unit.Point;
		bool bold;
		public bool italic;
		public bool underline;
		/// <summary> ARGB. </summary>
		public uint color = 0xFF000000;

		public bool IsBold => this.bold;
		public void SetBold(bool bold) => this.bold = bold;

		internal void Read(IniFile ini, string section, string prefix)
		{
			this.family = ini.GetString(section, prefix + "Family", this.family);
			this.size = ini.GetFloat(section, prefix + "Size", this.size);
			this.sizeUnit = (Measurement.Unit)ini.GetInt(section, prefix + "SizeUnit", (int)this.sizeUnit);
			this.bold = ini.GetBool(section, prefix + "Bold", this.bold);
			this.italic = ini.GetBool(section, prefix + "Italic", this.italic);
			this.underline = ini.GetBool(section, prefix + "Underline", this.underline);
			this.color = ini.GetUInt(section, prefix + "Color", this.color);
		}

		internal void Write(IniFile ini, string section, string prefix)
		{
			ini.SetString(section, prefix + "Family", this.family);
			ini.SetFloat(section, prefix + "Size", this.size);
			ini.SetInt(section, prefix + "SizeUnit", (int)this.sizeUnit);
			ini.SetBool(section, prefix + "Bold", this.bold);
			ini.SetBool(section, prefix + "Italic", this.italic);
			ini.SetBool(section, prefix + "Underline", this.underline);
			ini.SetUInt(section, prefix + "Color", this.color, 0, "{0:X8}");
		}

		public Tp_Font Clone() => (Tp_Font)MemberwiseClone();
	}

	/// <summary> Margins (left, top, right, bottom). </summary>
	public class Tp_Margins
	{
		public decimal left, top, right, bottom;

		public void Assign(Tp_Margins rhs)
		{
			this.left = rhs.left;
			this.top = rhs.top;
			this.right = rhs.right;
			this.bottom = rhs.bottom;
		}
	}

	/// <summary> Two lists of a picker: the items offered and those chosen, each (text, user data). </summary>
	public class Tp_Sublist : ISublistData
	{
		public List<Tuple<string, object>> available = new List<Tuple<string, object>>();
		public List<Tuple<string, object>> selected = new List<Tuple<string, object>>();

		/// <summary> Copies the given lists in; a null list leaves that list as it is. </summary>
		public void Assign(List<Tuple<string, object>> available, List<Tuple<string, object>> selected)
		{
			if (available != null)
				this.available = new List<Tuple<string, object>>(available);
			if (selected != null)
				this.selected = new List<Tuple<string, object>>(selected);
		}

		List<Tuple<string, object>> ISublistData.Available => this.available;
		List<Tuple<string, object>> ISublistData.Selected => this.selected;
	}

	/// <summary> A file of a conversion result. </summary>
	public class Tp_ConvertedFile
	{
		public string filepath;
		public FileType fileType;
		public int pagesCount;
	}

	/// <summary> A file uploaded to FTP/SFTP: local path and remote subfolder ('/' separated). </summary>
	public class FtpFileSource
	{
		public string filepath;
		public string subfolder;
	}

	/// <summary> Enumerations of the settings editors. </summary>
	public static class Enums
	{
	}

	/// <summary> Settings that apply to all jobs of a client. </summary>
	public static class SpecialSettings
	{
		/// <summary> Settings page of all special settings. </summary>
		public static class S_All
		{
		}
	}
}

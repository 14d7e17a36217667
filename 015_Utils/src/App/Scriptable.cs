using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Utils
{
	/// <summary>
	/// A set of named, typed parameters with defaults and descriptions (string, int, bool, choice), filled from a
	/// command-line ScriptItem ("key:value" pairs). Derived classes declare their parameters with Add* in the constructor.
	/// </summary>
	public abstract class Scriptable
	{
		enum Kind { String, Int, Bool, Choice }

		class Param
		{
			public string name;
			public Kind kind;
			public object value;
			public string description;
			public List<Tuple<string, int>> choices;
		}

		readonly List<Param> prms = new List<Param>();

		/// <summary>Name of the parameter set (e.g. the action name).</summary>
		public virtual string Name { get; protected set; }

		Param Find(string name) => prms.FirstOrDefault(p => string.Equals(p.name, name, StringComparison.OrdinalIgnoreCase));

		void Add(string name, Kind kind, object def, string description, List<Tuple<string, int>> choices = null)
		{
			prms.RemoveAll(p => string.Equals(p.name, name, StringComparison.OrdinalIgnoreCase));
			prms.Add(new Param { name = name, kind = kind, value = def, description = description, choices = choices });
		}

		public void AddString(string name, string def, string description) => Add(name, Kind.String, def, description);
		public void AddInt(string name, int def, string description) => Add(name, Kind.Int, def, description);
		public void AddBool(string name, bool def, string description) => Add(name, Kind.Bool, def, description);

		/// <summary>A parameter given by one of the choice names; its value is the int paired with the name.</summary>
		public void AddChoice(string name, List<Tuple<string, int>> choices, int def, string description) => Add(name, Kind.Choice, def, description, choices);

		public string GetString(string name) => (string)Find(name).value;
		public int GetInt(string name) => (int)Find(name).value;
		public bool GetBool(string name) => (bool)Find(name).value;

		public bool IsParamsEmpty() => prms.Count == 0;

		/// <summary>One line per parameter: name, value form and description.</summary>
		public string GetUsage()
		{
			var sb = new StringBuilder();
			foreach (var p in prms)
			{
				string form;
				switch (p.kind)
				{
					case Kind.Int: form = "<number>"; break;
					case Kind.Bool: form = "<yes|no>"; break;
					case Kind.Choice: form = "<" + string.Join("|", p.choices.Select(c => c.Item1)) + ">"; break;
					default: form = "<text>"; break;
				}
				sb.Append($"        {p.name}:{form}  {p.description}\n");
			}
			return sb.ToString();
		}

		static bool TryParseBool(string s, out bool b)
		{
			switch (s.Trim().ToLowerInvariant())
			{
				case "yes": case "true": case "1": case "on": b = true; return true;
				case "no": case "false": case "0": case "off": b = false; return true;
				default: b = false; return false;
			}
		}

		/// <summary>
		/// Sets the parameters given in the item. An unknown key is added to warnings and, unless ignoreUnknown,
		/// makes it fail; a value of the wrong form (not a number, not yes/no, not one of the choices) is added to
		/// warnings and makes it fail.
		/// </summary>
		public bool FromScriptItem(ScriptItem item, bool ignoreUnknown, StringBuilder warnings)
		{
			bool ok = true;
			foreach (var kv in item.parameters)
			{
				var p = Find(kv.Item1);
				if (p == null)
				{
					warnings?.Append($"\t{Name}: {kv.Item1}:{kv.Item2}\n");
					ok &= ignoreUnknown;
					continue;
				}
				string v = kv.Item2;
				switch (p.kind)
				{
					case Kind.String:
						p.value = v;
						continue;
					case Kind.Int:
						if (int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i))
						{
							p.value = i;
							continue;
						}
						break;
					case Kind.Bool:
						if (TryParseBool(v, out bool b))
						{
							p.value = b;
							continue;
						}
						break;
					case Kind.Choice:
						var c = p.choices.FirstOrDefault(x => string.Equals(x.Item1, v, StringComparison.OrdinalIgnoreCase));
						if (c != null)
						{
							p.value = c.Item2;
							continue;
						}
						break;
				}
				warnings?.Append($"\t{Name}: {kv.Item1}:{v} (bad value)\n");
				ok = false;
			}
			return ok;
		}
	}
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace Utils
{
	/// <summary>A command line that cannot be parsed.</summary>
	public class CmdLineParameterException : Exception
	{
		public CmdLineParameterException(string message) : base(message)
		{ }
	}

	/// <summary>
	/// Command line as a list of switches with parameters:
	/// <c>-action addemptypage insert_at:2 -options ini:"c:\dir\param.ini" -log:"c:\temp\log.fclog"</c>.
	/// A switch starts with '-' (or '/' on Windows, where it is no path); the arguments after it are its parameters; "-name:value" gives the switch
	/// "name" with the parameter "value". Switches can repeat; handled ones are taken away with DeleteSwitch, so
	/// the rest are the unknown ones.
	/// </summary>
	public class CmdLineWrapper
	{
		public class Item
		{
			public string name;
			public List<string> parameters = new List<string>();
		}

		/// <summary>The switches not yet deleted, in command-line order.</summary>
		public List<Item> Switches { get; } = new List<Item>();

		/// <summary>args without the program name (as Main gets them). A parameter before the first switch is an error.</summary>
		public CmdLineWrapper(string[] args)
		{
			Item cur = null;
			foreach (var arg in args)
			{
				if (arg.Length > 1 && (arg[0] == '-' || (arg[0] == '/' && NativeMethods.IsWindows)))
				{
					var s = arg.Substring(1);
					int colon = s.IndexOf(':');
					cur = new Item { name = colon < 0 ? s : s.Substring(0, colon) };
					if (colon >= 0)
						cur.parameters.Add(s.Substring(colon + 1));
					Switches.Add(cur);
				}
				else if (cur == null)
					throw new CmdLineParameterException($"Parameter \"{arg}\" without a switch");
				else
					cur.parameters.Add(arg);
			}
		}

		public bool HasSwitch(string name) => GetSwitch(name) != null;

		/// <summary>The first switch of that name (case-insensitive), or null.</summary>
		public Item GetSwitch(string name) => Switches.FirstOrDefault(x => string.Equals(x.name, name, StringComparison.OrdinalIgnoreCase));

		/// <summary>The index-th parameter of the first switch of that name, or null.</summary>
		public string GetParams(string name, int index)
		{
			var item = GetSwitch(name);
			return item != null && index >= 0 && index < item.parameters.Count ? item.parameters[index] : null;
		}

		public void DeleteSwitch(Item item) => Switches.Remove(item);

		/// <summary>Deletes the switch the script item was made from.</summary>
		public void DeleteSwitch(ScriptItem item) => Switches.Remove(item.source);
	}

	/// <summary>
	/// The parameters of one command-line switch: an optional leading name ("addemptypage") and "key:value" pairs.
	/// </summary>
	public class ScriptItem
	{
		/// <summary>The first parameter without "key:", or null.</summary>
		public string name;
		/// <summary>key/value pairs in command-line order.</summary>
		public List<Tuple<string, string>> parameters = new List<Tuple<string, string>>();
		internal CmdLineWrapper.Item source;

		/// <summary>Splits the switch's parameters; null for a null switch. Throws CmdLineParameterException for an extra plain parameter or an empty key.</summary>
		public static ScriptItem FromCmdLineItem(CmdLineWrapper.Item item)
		{
			if (item == null)
				return null;
			var si = new ScriptItem { source = item };
			foreach (var p in item.parameters)
			{
				int colon = p.IndexOf(':');
				if (colon < 0)
				{
					if (si.name != null || si.parameters.Count > 0)
						throw new CmdLineParameterException($"-{item.name}: unexpected parameter \"{p}\" (key:value expected)");
					si.name = p;
				}
				else if (colon == 0)
					throw new CmdLineParameterException($"-{item.name}: parameter \"{p}\" has no name");
				else
					si.parameters.Add(Tuple.Create(p.Substring(0, colon), p.Substring(colon + 1)));
			}
			return si;
		}
	}
}

using System;
using System.Collections.Generic;

namespace Utils
{
	/// <summary>
	/// Reads settings written into a file name as "-name=value" ("report -copies=10x2.pdf",
	/// "-recipient='a b@c.com'"). A value ends at a space or '-' unless it is in single quotes;
	/// names are kept in lower case.
	/// </summary>
	public class ArgsFromFileNameHelper
	{
		readonly Dictionary<string, string> args = new Dictionary<string, string>();

		/// <summary>Reads the arguments of the file name (without extension); false if there are none.</summary>
		public bool TryGetFromFilepath(string filepath)
		{
			args.Clear();
			if (string.IsNullOrEmpty(filepath))
				return false;

			string name = LongPath.GetFileNameWithoutExtension(filepath);

			int start = -1;
			for (int i = 0; i < name.Length; i++)
			{
				if (name[i] == '-')
				{
					start = i;
					continue;
				}
				if (name[i] != '=' || start == -1)
					continue;

				int j = i + 1;
				if (i > start + 1 && j < name.Length)
				{
					string key = name.Substring(start + 1, i - start - 1).ToLowerInvariant();
					string val;
					if (name[j] == '\'')
					{
						int close = name.IndexOf('\'', j + 1);
						val = close < 0 ? name.Substring(j + 1) : name.Substring(j + 1, close - j - 1);
						j = close < 0 ? name.Length : close + 1;
					}
					else
					{
						int from = j;
						while (j < name.Length && name[j] != ' ' && name[j] != '-')
							j++;
						val = name.Substring(from, j - from);
					}
					if (val.Length > 0)
						args[key] = val;
					i = j - 1;
				}
				start = -1;
			}
			return args.Count > 0;
		}

		/// <summary>Value of an argument read by TryGetFromFilepath; name in lower case.</summary>
		public bool TryGetNameValue(string name, out string value)
		{
			return args.TryGetValue(name.ToLowerInvariant(), out value);
		}
	}
}

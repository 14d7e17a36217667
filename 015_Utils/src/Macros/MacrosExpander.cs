using System;
using System.Text;

namespace Utils
{
	/// <summary>
	/// Expands macros written as {Name}, {*Name} or {*Name(parameter)} in a template. Every macro
	/// is passed to GetMacroValue (by default to OnMacro); a null value leaves the macro text as
	/// it is, so braces that are not macros (CSS, JSON, "{Green}") survive.
	/// </summary>
	public class MacrosExpander
	{
		public char LeftBracket = '{';
		public char RightBracket = '}';

		/// <summary>
		/// Gets the macro name (without '*') and its parameters; parameters always holds at least
		/// one string ("" when the macro has none). Returns null for a macro it does not know.
		/// </summary>
		public Func<string, string[], string> OnMacro;

		/// <summary>
		/// Returns the template with its macros expanded. An empty template, or an exception
		/// thrown while expanding, gives defValue (or the template itself when defValue is null).
		/// </summary>
		public virtual string Expand(string template, string defValue = null)
		{
			return Expand(template, defValue, (Func<string, string>)null);
		}

		/// <summary>Expand, each macro value being passed through convertValue when it is given.</summary>
		protected string Expand(string template, string defValue, Func<string, string> convertValue)
		{
			if (string.IsNullOrEmpty(template))
				return defValue ?? template;
			try
			{
				return ExpandCore(template, convertValue);
			}
			catch (Exception)
			{
				return defValue ?? template;
			}
		}

		/// <summary>
		/// Value of one macro, or null when the macro is unknown.
		/// </summary>
		protected virtual string GetMacroValue(string name, string[] parameters)
		{
			return OnMacro?.Invoke(name, parameters);
		}

		string ExpandCore(string template, Func<string, string> convertValue)
		{
			var sb = new StringBuilder(template.Length);
			int i = 0;
			while (i < template.Length)
			{
				char c = template[i];
				if (c != LeftBracket)
				{
					sb.Append(c);
					i++;
					continue;
				}

				int end = FindClosingBracket(template, i);
				string value = null;
				if (end > i && TryParseMacro(template.Substring(i + 1, end - i - 1), out string name, out string[] parameters))
					value = GetMacroValue(name, parameters);

				if (value == null)
				{
					// Unclosed, not a macro or not a known one: the opening bracket is kept and
					// scanning goes on after it, so macros inside plain braces still expand.
					sb.Append(c);
					i++;
					continue;
				}

				sb.Append(convertValue == null ? value : convertValue(value));
				i = end + 1;
			}
			return sb.ToString();
		}

		/// <summary>
		/// Index of the bracket that closes the one at start; nested brackets are counted and
		/// brackets inside double quotes are ignored. -1 if there is none.
		/// </summary>
		int FindClosingBracket(string s, int start)
		{
			int depth = 0;
			bool inQuotes = false;
			for (int j = start + 1; j < s.Length; j++)
			{
				char c = s[j];
				if (c == '"')
					inQuotes = !inQuotes;
				else if (inQuotes)
					continue;
				else if (c == LeftBracket)
					depth++;
				else if (c == RightBracket)
				{
					if (depth == 0)
						return j;
					depth--;
				}
			}
			return -1;
		}

		/// <summary>
		/// Splits "*Name(param)" into the name and its one parameter; a parameter in double quotes
		/// loses the quotes. False if the text does not have the form of a macro.
		/// </summary>
		static bool TryParseMacro(string inner, out string name, out string[] parameters)
		{
			name = null;
			parameters = new[] { "" };

			string s = inner.StartsWith("*") ? inner.Substring(1) : inner;
			int p = s.IndexOf('(');
			if (p >= 0)
			{
				if (!s.EndsWith(")"))
					return false;
				string param = s.Substring(p + 1, s.Length - p - 2);
				if (param.Length >= 2 && param[0] == '"' && param[param.Length - 1] == '"')
					param = param.Substring(1, param.Length - 2);
				parameters[0] = param;
				s = s.Substring(0, p);
			}

			if (s.Length == 0 || !(char.IsLetter(s[0]) || s[0] == '_'))
				return false;
			foreach (char c in s)
			{
				if (!(char.IsLetterOrDigit(c) || c == '_'))
					return false;
			}
			name = s;
			return true;
		}
	}
}

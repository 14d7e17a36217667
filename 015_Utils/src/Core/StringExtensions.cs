using System;
using System.Text;
using System.Text.RegularExpressions;

namespace Utils
{
	/// <summary>
	/// Extension methods on string and on the byte arrays that carry text.
	/// </summary>
	public static class StringExtensions
	{
		public static bool IsNullOrEmpty(this string s) => string.IsNullOrEmpty(s);

		public static bool IsNullOrWhiteSpace(this string s) => string.IsNullOrWhiteSpace(s);

		/// <summary>
		/// True for null or "".
		/// </summary>
		public static bool IsEmpty(this string s) => string.IsNullOrEmpty(s);

		/// <summary>
		/// "hello" -> "Hello"; the rest of the string is kept as is.
		/// </summary>
		public static string CapitalizeFirstLetter(this string s)
		{
			if (string.IsNullOrEmpty(s))
				return s;
			return char.ToUpper(s[0]) + s.Substring(1);
		}

		/// <summary>
		/// string.Format with this string as the format.
		/// </summary>
		public static string Fmt(this string format, params object[] args) => string.Format(format, args);

		/// <summary>
		/// The string enclosed in the quote char: "abc".Quotate('"') -> "\"abc\"".
		/// </summary>
		public static string Quotate(this string s, char quote) => quote + s + quote;

		public static bool StartsWith(this string s, char c) => s.Length > 0 && s[0] == c;

		public static bool EndsWith(this string s, char c) => s.Length > 0 && s[s.Length - 1] == c;

		public static bool Contains(this string s, string value, StringComparison comparisonType) => s.IndexOf(value, comparisonType) >= 0;

		/// <summary>
		/// Removes value from the start of s: one time when once is true, otherwise as long as s starts with it.
		/// </summary>
		public static string TrimStart(this string s, string value, bool once = true, StringComparison comparisonType = StringComparison.Ordinal)
		{
			if (string.IsNullOrEmpty(s) || string.IsNullOrEmpty(value))
				return s;
			while (s.StartsWith(value, comparisonType))
			{
				s = s.Substring(value.Length);
				if (once)
					break;
			}
			return s;
		}

		/// <summary>
		/// Removes value from the end of s: one time when once is true, otherwise as long as s ends with it.
		/// </summary>
		public static string TrimEnd(this string s, string value, bool once = true, StringComparison comparisonType = StringComparison.Ordinal)
		{
			if (string.IsNullOrEmpty(s) || string.IsNullOrEmpty(value))
				return s;
			while (s.EndsWith(value, comparisonType))
			{
				s = s.Substring(0, s.Length - value.Length);
				if (once)
					break;
			}
			return s;
		}

		/// <summary>
		/// Replaces every occurrence of oldValue, compared with comparisonType.
		/// </summary>
		public static string Replace(this string s, string oldValue, string newValue, StringComparison comparisonType)
		{
			if (string.IsNullOrEmpty(s) || string.IsNullOrEmpty(oldValue))
				return s;
			var sb = new StringBuilder();
			int pos = 0, i;
			while ((i = s.IndexOf(oldValue, pos, comparisonType)) >= 0)
			{
				sb.Append(s, pos, i - pos).Append(newValue);
				pos = i + oldValue.Length;
			}
			return sb.Append(s, pos, s.Length - pos).ToString();
		}

		/// <summary>
		/// Replaces each part from open to the next close (both included) with replacement:
		/// "a&lt;b&gt;c".ReplaceBetween('&lt;', '&gt;', "") -> "ac". An unclosed part stays.
		/// </summary>
		public static string ReplaceBetween(this string s, char open, char close, string replacement)
		{
			var sb = new StringBuilder();
			int pos = 0;
			while (pos < s.Length)
			{
				int i = s.IndexOf(open, pos);
				int j = i < 0 ? -1 : s.IndexOf(close, i + 1);
				if (j < 0)
					break;
				sb.Append(s, pos, i - pos).Append(replacement);
				pos = j + 1;
			}
			return sb.Append(s, pos, s.Length - pos).ToString();
		}

		/// <summary>
		/// The text between the first left and the next right after it; "" if either is missing.
		/// </summary>
		public static string Between(this string s, string left, string right)
		{
			int i = s.IndexOf(left, StringComparison.Ordinal);
			if (i < 0)
				return "";
			i += left.Length;
			int j = s.IndexOf(right, i, StringComparison.Ordinal);
			return j < 0 ? "" : s.Substring(i, j - i);
		}

		/// <summary>
		/// Escapes &amp;, &lt; and &gt; and drops chars that XML 1.0 does not allow, so the text can be an element's content.
		/// </summary>
		public static string ToSafeXmlElementString(this string s)
		{
			if (string.IsNullOrEmpty(s))
				return s;
			var sb = new StringBuilder(s.Length + 16);
			foreach (char c in s)
			{
				switch (c)
				{
				case '&': sb.Append("&amp;"); break;
				case '<': sb.Append("&lt;"); break;
				case '>': sb.Append("&gt;"); break;
				default:
					if (c == '\t' || c == '\n' || c == '\r' || (c >= 0x20 && c != 0xFFFE && c != 0xFFFF))
						sb.Append(c);
					break;
				}
			}
			return sb.ToString();
		}

		/// <summary>
		/// Whole-name match with '*' (any run of chars) and '?' (one char); "*.*" matches every name.
		/// </summary>
		public static bool IsMatchFilenameWithWildCards(this string filename, string mask, bool caseSensitive = false)
		{
			if (mask == "*.*")
				return true;
			return IsMatchTextWithWildCards(filename, mask, caseSensitive);
		}

		/// <summary>
		/// Whole-text match with '*' (any run of chars, line breaks too) and '?' (one char).
		/// </summary>
		public static bool IsMatchTextWithWildCards(this string text, string pattern, bool caseSensitive = false)
		{
			string rx = "^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
			var opt = RegexOptions.Singleline | RegexOptions.CultureInvariant;
			if (!caseSensitive)
				opt |= RegexOptions.IgnoreCase;
			return Regex.IsMatch(text, rx, opt);
		}

		public static byte[] ToUtf8ByteArray(this string s) => Encoding.UTF8.GetBytes(s);

		public static byte[] ToUtf16ByteArray(this string s) => Encoding.Unicode.GetBytes(s);

		/// <summary>
		/// UTF-8 bytes (a BOM is skipped) to string; null bytes give defValue.
		/// </summary>
		public static string FromUtf8ToUnicodeString(this byte[] bytes, string defValue = null)
		{
			if (bytes == null)
				return defValue;
			int start = bytes.Length >= 3 && bytes[0] == 0xEF && bytes[1] == 0xBB && bytes[2] == 0xBF ? 3 : 0;
			return Encoding.UTF8.GetString(bytes, start, bytes.Length - start);
		}

		/// <summary>
		/// UTF-16 LE bytes (a BOM is skipped) to string; null bytes give defValue.
		/// </summary>
		public static string ToUnicodeString(this byte[] bytes, string defValue = null)
		{
			if (bytes == null)
				return defValue;
			int start = bytes.Length >= 2 && bytes[0] == 0xFF && bytes[1] == 0xFE ? 2 : 0;
			return Encoding.Unicode.GetString(bytes, start, bytes.Length - start);
		}

		/// <summary>
		/// Translation of the text (T._).
		/// </summary>
		public static string _(this string text) => Localization.T._(text);

		/// <summary>
		/// Translation of the text (T._).
		/// </summary>
		public static string T(this string text) => Localization.T._(text);

		/// <summary>
		/// Translation of the text in the given context (T._(text, context)).
		/// </summary>
		public static string Context(this string text, string context) => Localization.T._(text, context);

		/// <summary>Removes value from both ends of s: one occurrence at each end when once, else every repeat.</summary>
		public static string Trim(this string s, string value, bool once, StringComparison comparison = StringComparison.Ordinal)
		{
			if (s == null || string.IsNullOrEmpty(value)) return s;
			do
			{
				bool cut = false;
				if (s.StartsWith(value, comparison)) { s = s.Substring(value.Length); cut = true; }
				if (s.EndsWith(value, comparison)) { s = s.Substring(0, s.Length - value.Length); cut = true; }
				if (!cut) break;
			} while (!once);
			return s;
		}
	}
}

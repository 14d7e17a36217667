using System;

namespace Utils
{
	public static partial class StringExtensions
	{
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

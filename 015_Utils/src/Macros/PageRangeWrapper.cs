using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Utils
{
	/// <summary>
	/// Page ranges such as "1-3,5", "4-", "-2", "7-last", "last", "9-last5", "last1" or "all" (empty = all),
	/// with ',' or ';' between the parts; pages are 1-based. Also Word ranges by section ("p2s1-s3") and
	/// ranges holding macros ("{bookmarks}").
	/// </summary>
	public static class PageRangeWrapper
	{
		/// <summary>
		/// Parses range into (first, last) pairs. False if it is not a valid range or a page lies
		/// outside 1..totalPages.
		/// </summary>
		public static bool FromString(string range, int totalPages, ref List<Tuple<int, int>> ranges)
		{
			if (!TryParse(range, totalPages, true, out var parsed))
				return false;
			ranges = parsed;
			return true;
		}

		/// <summary>True if page (1-based) lies in one of the ranges given by FromString.</summary>
		public static bool InRange(ref List<Tuple<int, int>> ranges, int page)
		{
			return ranges != null && ranges.Any(r => page >= r.Item1 && page <= r.Item2);
		}

		/// <summary>
		/// Zero-based indexes of the pages of range, in the order written and without repeats.
		/// With strict, a page past totalPages makes the range invalid; otherwise such pages are
		/// left out.
		/// </summary>
		public static bool FromStringToIndexes(string range, int totalPages, ref List<int> indexes, bool strict = false)
		{
			if (!TryParse(range, totalPages, strict, out var parsed))
				return false;
			indexes = ToPages(parsed).Select(p => p - 1).ToList();
			return true;
		}

		/// <summary>
		/// Writes range as sorted runs of pages, "1,2,3,5" giving "1-3,5". False if range is invalid.
		/// </summary>
		public static bool ToCompactForm(string range, int totalPages, out string compact)
		{
			compact = null;
			if (!TryParse(range, totalPages, true, out var parsed))
				return false;
			compact = Compact(ToPages(parsed));
			return true;
		}

		/// <summary>
		/// Writes the pages (1-based) as sorted runs, {1,2,3,5} giving "1-3,5"; an empty list
		/// gives "". False if a page lies outside 1..totalPages.
		/// </summary>
		public static bool ToCompactForm(List<int> pages, int totalPages, out string compact)
		{
			compact = null;
			if (pages == null || pages.Any(p => p < 1 || p > totalPages))
				return false;
			compact = Compact(pages);
			return true;
		}

		/// <summary>True if range is valid and takes every page of the document.</summary>
		public static bool IsAllPages(string range, int totalPages)
		{
			if (!TryParse(range, totalPages, true, out var parsed))
				return false;
			return ToPages(parsed).Distinct().Count() == totalPages;
		}

		/// <summary>
		/// Expands the macros of a range such as "{bookmarks}" or "1,{bookmarks(duplex)}" with
		/// onMacro (lower-case name, parameters; it returns a plain range or null), then parses
		/// the result into zero-based indexes. False if range holds no macro, a macro is not
		/// known or the result is not a valid range.
		/// </summary>
		public static bool TryExpandPageRangeMacros(string range, int totalPages, out string expanded, out List<int> indexes, Func<string, string[], string> onMacro)
		{
			expanded = range;
			indexes = null;
			if (string.IsNullOrEmpty(range) || onMacro == null || range.IndexOf('{') < 0)
				return false;

			int found = 0;
			var expander = new MacrosExpander
			{
				OnMacro = (name, parameters) =>
				{
					found++;
					return onMacro(name.ToLowerInvariant(), parameters);
				}
			};
			string result = expander.Expand(range);
			if (found == 0 || result.IndexOf('{') >= 0)
				return false;

			expanded = result;
			if (result.Trim(' ', ',', ';').Length == 0)
			{
				indexes = new List<int>();
				return true;
			}
			return FromStringToIndexes(result, totalPages, ref indexes, false);
		}

		/// <summary>
		/// Converts a Word range by section ("p2s1-p3s2", "s2", "p5s3", plain page numbers) into
		/// absolute page ranges. sectionPages holds the (first, last) page of each section.
		/// </summary>
		public static bool TryParseWordPageRange(string range, List<Tuple<int, int>> sectionPages, out List<Tuple<int, int>> result, out string error)
		{
			result = new List<Tuple<int, int>>();
			error = null;
			int total = sectionPages.Count > 0 ? sectionPages[sectionPages.Count - 1].Item2 : 0;

			foreach (string part in (range ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
			{
				string token = part.Trim().ToLowerInvariant();
				if (token.Length == 0)
					continue;
				string[] ends = token.Split('-');
				if (ends.Length > 2 ||
					!TryWordPage(ends[0], sectionPages, true, out int from) ||
					!TryWordPage(ends[ends.Length - 1], sectionPages, false, out int to))
				{
					error = $"Invalid page range \"{token}\" in \"{range}\"";
					return false;
				}
				if (from < 1 || to > total || from > to)
				{
					error = $"Page range \"{token}\" is outside the document's {total} pages";
					return false;
				}
				result.Add(new Tuple<int, int>(from, to));
			}
			return true;
		}

		/// <summary>
		/// One end of a Word range: "pNsM" = page N of section M, "sM" = first (or last) page of
		/// section M, "pN" or "N" = absolute page N.
		/// </summary>
		static bool TryWordPage(string s, List<Tuple<int, int>> sectionPages, bool isStart, out int page)
		{
			page = 0;
			int sPos = s.IndexOf('s');
			string pagePart = sPos < 0 ? s : s.Substring(0, sPos);
			if (pagePart.StartsWith("p"))
				pagePart = pagePart.Substring(1);

			if (sPos < 0)
				return int.TryParse(pagePart, out page);

			if (!int.TryParse(s.Substring(sPos + 1), out int section) || section < 1 || section > sectionPages.Count)
				return false;
			var sec = sectionPages[section - 1];
			if (pagePart.Length == 0)
			{
				page = isStart ? sec.Item1 : sec.Item2;
				return true;
			}
			if (!int.TryParse(pagePart, out int n) || n < 1 || sec.Item1 + n - 1 > sec.Item2)
				return false;
			page = sec.Item1 + n - 1;
			return true;
		}

		/// <summary>
		/// Parses range into (first, last) pairs. strict: a page past totalPages is an error;
		/// otherwise such pages are dropped.
		/// </summary>
		static bool TryParse(string range, int totalPages, bool strict, out List<Tuple<int, int>> ranges)
		{
			ranges = new List<Tuple<int, int>>();
			string r = (range ?? "").Trim();
			if (r.Length == 0 || r.Equals("all", StringComparison.OrdinalIgnoreCase))
			{
				if (totalPages > 0)
					ranges.Add(new Tuple<int, int>(1, totalPages));
				return true;
			}

			foreach (string part in r.Split(new[] { ',', ';' }))
			{
				string token = part.Trim().ToLowerInvariant();
				if (token.Length == 0)
					continue;

				int first, last;
				int dash = token.IndexOf('-');
				if (dash < 0)
				{
					if (!TryPage(token, totalPages, out first))
						return false;
					last = first;
				}
				else
				{
					string a = token.Substring(0, dash).Trim();
					string b = token.Substring(dash + 1).Trim();
					if (a.Length == 0 && b.Length == 0)
						return false;
					if (a.Length == 0)
						first = 1;
					else if (!TryPage(a, totalPages, out first))
						return false;
					if (b.Length == 0)
						last = Math.Max(totalPages, first);
					else if (!TryPage(b, totalPages, out last))
						return false;
				}

				if (first < 1 || first > last)
					return false;
				if (last > totalPages)
				{
					if (strict)
						return false;
					if (first > totalPages)
						continue;
					last = totalPages;
				}
				ranges.Add(new Tuple<int, int>(first, last));
			}
			return true;
		}

		/// <summary>A page number, "last", or "lastN" for the N-th page before the last ("last1": the penultimate).</summary>
		static bool TryPage(string s, int totalPages, out int page)
		{
			if (s.StartsWith("last") && int.TryParse(s.Length == 4 ? "0" : s.Substring(4), out page))
			{
				page = totalPages - page;
				return true;
			}
			return int.TryParse(s, out page);
		}

		/// <summary>Pages of the ranges, in order, each once.</summary>
		static List<int> ToPages(List<Tuple<int, int>> ranges)
		{
			var seen = new HashSet<int>();
			var pages = new List<int>();
			foreach (var r in ranges)
			{
				for (int p = r.Item1; p <= r.Item2; p++)
				{
					if (seen.Add(p))
						pages.Add(p);
				}
			}
			return pages;
		}

		static string Compact(IEnumerable<int> pages)
		{
			var sorted = pages.Distinct().OrderBy(p => p).ToList();
			var sb = new StringBuilder();
			for (int i = 0; i < sorted.Count; i++)
			{
				int start = sorted[i];
				while (i + 1 < sorted.Count && sorted[i + 1] == sorted[i] + 1)
					i++;
				if (sb.Length > 0)
					sb.Append(',');
				sb.Append(start);
				if (sorted[i] != start)
					sb.Append('-').Append(sorted[i]);
			}
			return sb.ToString();
		}
	}
}

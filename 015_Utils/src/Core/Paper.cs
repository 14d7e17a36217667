using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Utils
{
	/// <summary>
	/// Standard paper formats and their sizes; matching a size to a format.
	/// </summary>
	public static class Paper
	{
		/// <summary>
		/// Paper formats (stored as ints in INI files). Unknown (0) is "not set"; Auto, User, Custom and
		/// keepProportions name no fixed size.
		/// </summary>
		public enum Format
		{
			Unknown = 0,
			Auto,
			User,
			Custom,
			keepProportions,
			A0, A1, A2, A3, A4, A5, A6, A7, A8, A9, A10, A11,
			B0, B1, B2, B3, B4, B5,
			Letter,
			Legal,
			Half_Letter,
		}

		/// <summary>
		/// The format type under its other name (PD.format is compared with PaperFormat.Unknown).
		/// </summary>
		public static class PaperFormat
		{
			public const Format Unknown = Format.Unknown;
		}

		/// <summary>
		/// A paper: its format and size in inches (portrait). The default value is an unknown paper.
		/// </summary>
		public struct PD
		{
			public Format format;
			public decimal inchX;
			public decimal inchY;

			public PD(Format format, decimal inchX, decimal inchY)
			{
				this.format = format;
				this.inchX = inchX;
				this.inchY = inchY;
			}

			/// <summary>
			/// The paper stored in the INI entry (as ToString writes it), or def when the entry is missing.
			/// </summary>
			public static PD FromIni(IniFile ini, string section, string key, string def) => PDFromString(ini.GetString(section, key, def));

			public void SetToIni(IniFile ini, string section, string key) => ini.SetString(section, key, ToString());

			/// <summary>
			/// The format's name ("A4"), or the size for a custom paper ("8.5x11in"); "" for an unknown paper.
			/// </summary>
			public override string ToString()
			{
				if (format == Format.Unknown)
					return "";
				if (format == Format.Custom)
					return inchX.ToString(CultureInfo.InvariantCulture) + "x" + inchY.ToString(CultureInfo.InvariantCulture) + "in";
				return format.ToString();
			}
		}

		private static readonly Dictionary<Format, PD> papers = new Dictionary<Format, PD>
		{
			{ Format.A0, MM(Format.A0, 841, 1189) },
			{ Format.A1, MM(Format.A1, 594, 841) },
			{ Format.A2, MM(Format.A2, 420, 594) },
			{ Format.A3, MM(Format.A3, 297, 420) },
			{ Format.A4, MM(Format.A4, 210, 297) },
			{ Format.A5, MM(Format.A5, 148, 210) },
			{ Format.A6, MM(Format.A6, 105, 148) },
			{ Format.A7, MM(Format.A7, 74, 105) },
			{ Format.A8, MM(Format.A8, 52, 74) },
			{ Format.A9, MM(Format.A9, 37, 52) },
			{ Format.A10, MM(Format.A10, 26, 37) },
			{ Format.A11, MM(Format.A11, 18, 26) },
			{ Format.B0, MM(Format.B0, 1000, 1414) },
			{ Format.B1, MM(Format.B1, 707, 1000) },
			{ Format.B2, MM(Format.B2, 500, 707) },
			{ Format.B3, MM(Format.B3, 353, 500) },
			{ Format.B4, MM(Format.B4, 250, 353) },
			{ Format.B5, MM(Format.B5, 176, 250) },
			{ Format.Letter, new PD(Format.Letter, 8.5m, 11m) },
			{ Format.Legal, new PD(Format.Legal, 8.5m, 14m) },
			{ Format.Half_Letter, new PD(Format.Half_Letter, 5.5m, 8.5m) },
		};

		private static PD MM(Format f, decimal w, decimal h) => new PD(f, w / 25.4m, h / 25.4m);

		/// <summary>
		/// The paper of a format, portrait; a format without a fixed size gives size 0 x 0.
		/// </summary>
		public static PD GetPaperByFormat(Format format) => papers.TryGetValue(format, out var pd) ? pd : new PD(format, 0, 0);

		/// <summary>
		/// The ISO 216 tolerance for a paper of the size (inches): 1.5 mm up to 150 mm, 2 mm up to 600 mm,
		/// 3 mm above, taken for the longer side; in inches.
		/// </summary>
		public static decimal GetISO216ToleranceInch(decimal inchX, decimal inchY)
		{
			decimal mm = Math.Max(inchX, inchY) * 25.4m;
			return (mm <= 150 ? 1.5m : mm <= 600 ? 2m : 3m) / 25.4m;
		}

		/// <summary>
		/// The standard format of a paper of width x height (in unit, at dpi for pixels), portrait or landscape,
		/// within the ISO 216 tolerance; Custom if none fits.
		/// </summary>
		public static Format GetPaperFormatBySize(decimal width, decimal height, Measurement.Unit unit, decimal dpi)
		{
			decimal w = Measurement.Convert(dpi, unit, width, Measurement.Unit.Inch);
			decimal h = Measurement.Convert(dpi, unit, height, Measurement.Unit.Inch);
			decimal tol = GetISO216ToleranceInch(w, h);
			foreach (var pd in papers.Values)
			{
				if ((Math.Abs(w - pd.inchX) <= tol && Math.Abs(h - pd.inchY) <= tol) ||
					(Math.Abs(w - pd.inchY) <= tol && Math.Abs(h - pd.inchX) <= tol))
					return pd.format;
			}
			return Format.Custom;
		}

		/// <summary>
		/// A paper from its text: a format name ("A4", "letter") or a size "W x H unit" with unit mm (the default),
		/// cm, in or pt ("210x297mm"), which is matched to a standard format or else is Custom. Other text gives
		/// an unknown paper.
		/// </summary>
		public static PD PDFromString(string s)
		{
			s = (s ?? "").Trim();
			if (Enum.TryParse(s, true, out Format f) && !char.IsDigit(s[0]) && f != Format.Unknown)
				return GetPaperByFormat(f);
			var m = Regex.Match(s, @"^([0-9]+(?:\.[0-9]+)?)\s*[xX*]\s*([0-9]+(?:\.[0-9]+)?)\s*(mm|cm|in|inch|pt)?$", RegexOptions.IgnoreCase);
			if (!m.Success)
				return new PD();
			Measurement.Unit unit;
			switch (m.Groups[3].Value.ToLowerInvariant())
			{
			case "cm": unit = Measurement.Unit.Centimeter; break;
			case "in":
			case "inch": unit = Measurement.Unit.Inch; break;
			case "pt": unit = Measurement.Unit.Point; break;
			default: unit = Measurement.Unit.Millimeter; break;
			}
			decimal w = decimal.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
			decimal h = decimal.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
			var format = GetPaperFormatBySize(w, h, unit, 0);
			if (format != Format.Custom)
				return GetPaperByFormat(format);
			return new PD(Format.Custom, Measurement.Convert(0, unit, w, Measurement.Unit.Inch), Measurement.Convert(0, unit, h, Measurement.Unit.Inch));
		}
	}
}

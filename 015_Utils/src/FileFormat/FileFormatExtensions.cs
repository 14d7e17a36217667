using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Utils
{
	public static class FileFormatExtensions
	{
		/// <summary>
		/// Plot size of an HP-GL/2 (.plt) file from its PS (plot size) instruction, in decipoints (1/720 inch);
		/// the plotter unit is 0.025 mm. PS gives length then width. mediaName: the PJL MEDIATYPE, if set.
		/// </summary>
		public static bool TryGetPLTFileDimensionInDecipoints(string filepath, out int width, out int height, out string mediaName)
		{
			width = height = 0;
			mediaName = "";
			string text;
			try { text = Encoding.ASCII.GetString(File.ReadAllBytes(filepath)); }
			catch { return false; }
			var media = Regex.Match(text, @"@PJL\s+SET\s+MEDIATYPE\s*=\s*""?([^""\r\n]+)", RegexOptions.IgnoreCase);
			if (media.Success)
				mediaName = media.Groups[1].Value.Trim();
			var ps = Regex.Match(text, @"(?:^|[;\s]|\x1b%-?\d*B)PS\s*(-?[\d.]+)\s*[,\s]\s*(-?[\d.]+)");
			if (!ps.Success)
				return false;
			const double pluToDecipoints = 0.025 / 25.4 * 720;
			height = (int)Math.Round(double.Parse(ps.Groups[1].Value, CultureInfo.InvariantCulture) * pluToDecipoints);
			width = (int)Math.Round(double.Parse(ps.Groups[2].Value, CultureInfo.InvariantCulture) * pluToDecipoints);
			return width > 0 && height > 0;
		}
	}
}

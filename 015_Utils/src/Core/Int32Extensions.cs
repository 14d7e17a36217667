using System;

namespace Utils
{
	/// <summary>
	/// Extension methods on numbers.
	/// </summary>
	public static class Int32Extensions
	{
		/// <summary>
		/// Reverses the byte order: 0x11223344 -> 0x44332211.
		/// </summary>
		public static uint Swab(this uint v) => (v >> 24) | ((v >> 8) & 0xFF00) | ((v << 8) & 0xFF0000) | (v << 24);

		private static readonly string[] sizeUnits = { "B", "KB", "MB", "GB", "TB", "PB", "EB" };

		/// <summary>
		/// A byte count in the largest unit that keeps it at 1 or more: 512 -> "512 B", 1536 -> "1.5 KB".
		/// </summary>
		public static string ByteSize2ShortString(this ulong size)
		{
			double v = size;
			int u = 0;
			while (v >= 1024 && u < sizeUnits.Length - 1)
			{
				v /= 1024;
				u++;
			}
			return (u == 0 ? size.ToString() : v.ToString("0.##")) + " " + sizeUnits[u];
		}

		/// <summary>
		/// As the ulong form; a negative size gives "-" before it.
		/// </summary>
		public static string ByteSize2ShortString(this long size) => size < 0 ? "-" + ((ulong)(-size)).ByteSize2ShortString() : ((ulong)size).ByteSize2ShortString();

		/// <summary>
		/// Degrees to radians.
		/// </summary>
		public static decimal Gradus2Radian(this decimal degrees) => degrees * (decimal)Math.PI / 180m;

		/// <summary>
		/// Inches to PDF points (1/72 inch).
		/// </summary>
		public static decimal Inches2PDF(this decimal inches) => inches * 72m;

		/// <summary>
		/// Millimetres to PDF points (1/72 inch).
		/// </summary>
		public static decimal MM2PDF(this decimal mm) => mm * 72m / 25.4m;

		/// <summary>
		/// Pixels at dpi to PDF points (1/72 inch).
		/// </summary>
		public static decimal Pixels2PDF(this decimal pixels, int dpi) => pixels * 72m / dpi;
	}
}

using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Utils
{
	/// <summary>
	/// Encoding of a text file from its first bytes.
	/// </summary>
	public static class DetectTextEncoding
	{
		/// <summary>
		/// Up to count bytes from the start of the file.
		/// </summary>
		internal static byte[] ReadStart(string filepath, int count)
		{
			using (var fs = LongFile.Open(filepath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			{
				var buf = new byte[Math.Min(count, fs.Length)];
				int n = 0, r;
				while (n < buf.Length && (r = fs.Read(buf, n, buf.Length - n)) > 0) n += r;
				return buf;
			}
		}

		/// <summary>
		/// The encoding its byte order mark names, or null.
		/// </summary>
		internal static Encoding FromBom(byte[] b)
		{
			if (b.Length >= 4 && b[0] == 0xFF && b[1] == 0xFE && b[2] == 0 && b[3] == 0) return Encoding.UTF32;
			if (b.Length >= 4 && b[0] == 0 && b[1] == 0 && b[2] == 0xFE && b[3] == 0xFF) return new UTF32Encoding(true, true);
			if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) return Encoding.UTF8;
			if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE) return Encoding.Unicode;
			if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF) return Encoding.BigEndianUnicode;
			return null;
		}

		/// <summary>
		/// True when the bytes hold non-ASCII characters and all of them form valid UTF-8 (a sequence cut at the end counts as valid).
		/// </summary>
		static bool IsUtf8(byte[] b)
		{
			bool nonAscii = false;
			for (int i = 0; i < b.Length; )
			{
				int n = b[i] < 0x80 ? 0 : b[i] >= 0xC2 && b[i] <= 0xDF ? 1 : b[i] >= 0xE0 && b[i] <= 0xEF ? 2 : b[i] >= 0xF0 && b[i] <= 0xF4 ? 3 : -1;
				if (n < 0) return false;
				if (n > 0) nonAscii = true;
				for (int k = 1; k <= n; k++)
				{
					if (i + k >= b.Length) return nonAscii;
					if ((b[i + k] & 0xC0) != 0x80) return false;
				}
				i += n + 1;
			}
			return nonAscii;
		}

		/// <summary>
		/// From the first bytesToCheck bytes: the byte order mark, else UTF-8 when the bytes are UTF-8 text with
		/// non-ASCII characters, else defaultEncoding (null: the system's ANSI code page).
		/// </summary>
		public static Encoding GetFileEncoding(string filepath, Encoding defaultEncoding = null, int bytesToCheck = 4096)
		{
			byte[] b = ReadStart(filepath, bytesToCheck);
			return FromBom(b) ?? (IsUtf8(b) ? new UTF8Encoding(false) : defaultEncoding ?? Encoding.Default);
		}
	}

	/// <summary>
	/// Encoding of an HTML (or XML) file.
	/// </summary>
	public static class HtmlEncodingDetector
	{
		static readonly Regex charset = new Regex(@"<meta[^>]+charset\s*=\s*[""']?\s*([\w\-:.]+)|<\?xml[^>]+encoding\s*=\s*[""']([\w\-:.]+)", RegexOptions.IgnoreCase);

		/// <summary>
		/// From the first bytesToCheck bytes: the byte order mark, else the charset of a meta tag or the encoding of the
		/// XML declaration; defaultEncoding when neither names a known encoding.
		/// </summary>
		public static Encoding DetectEncoding(string filepath, Encoding defaultEncoding, int bytesToCheck)
		{
			byte[] b = DetectTextEncoding.ReadStart(filepath, bytesToCheck);
			Encoding bom = DetectTextEncoding.FromBom(b);
			if (bom != null) return bom;
			Match m = charset.Match(Encoding.ASCII.GetString(b));
			if (!m.Success) return defaultEncoding;
			try
			{
				return Encoding.GetEncoding(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value);
			}
			catch (ArgumentException)
			{
				return defaultEncoding;
			}
		}
	}
}

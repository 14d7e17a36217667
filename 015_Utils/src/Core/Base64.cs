using System;

namespace Utils
{
	public static class Base64
	{
		/// <summary>
		/// The value's bytes (machine order) as Base64 for URLs and file names: '-' and '_' for '+' and '/', no '=' padding.
		/// </summary>
		public static string ToBase64StringUrlSafe(this long value) => UrlSafe(BitConverter.GetBytes(value));

		/// <summary>
		/// As the long form, from 4 bytes.
		/// </summary>
		public static string ToBase64StringUrlSafe(this uint value) => UrlSafe(BitConverter.GetBytes(value));

		private static string UrlSafe(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
	}
}

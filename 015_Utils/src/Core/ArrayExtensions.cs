namespace Utils
{
	public static class ArrayExtensions
	{
		/// <summary>
		/// True if the bytes at offset are the chars of s (one byte per char); offsets above maxOffset never match.
		/// </summary>
		public static bool IsEquals(this byte[] data, int offset, int maxOffset, string s)
		{
			if (offset < 0 || offset > maxOffset || offset + s.Length > data.Length)
				return false;
			for (int i = 0; i < s.Length; i++)
				if (data[offset + i] != (byte)s[i])
					return false;
			return true;
		}
	}
}

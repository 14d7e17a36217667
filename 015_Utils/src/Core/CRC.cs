namespace Utils.Compression
{
	/// <summary>
	/// CRC-32 (IEEE 802.3, reflected polynomial 0xEDB88320) and Adler-32 checksums.
	/// </summary>
	public static class CRC
	{
		private static readonly uint[] table = MakeTable();

		private static uint[] MakeTable()
		{
			var t = new uint[256];
			for (uint n = 0; n < 256; n++)
			{
				uint c = n;
				for (int k = 0; k < 8; k++)
					c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
				t[n] = c;
			}
			return t;
		}

		/// <summary>
		/// One raw table step of CRC-32 (no pre/post inversion), as the PKZIP key update uses it.
		/// </summary>
		public static uint CRCByte(uint crc, byte b)
		{
			return table[(crc ^ b) & 0xFF] ^ (crc >> 8);
		}

		/// <summary>
		/// Continues a CRC-32 over data, zlib style: CRCUpdate(0, data) is the standard CRC-32 of data.
		/// </summary>
		public static uint CRCUpdate(uint crc, byte[] data)
		{
			return CRCUpdate(crc, data, 0, data.Length);
		}

		public static uint CRCUpdate(uint crc, byte[] data, int offset, int length)
		{
			crc = ~crc;
			for (int i = offset; i < offset + length; i++)
				crc = table[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);
			return ~crc;
		}

		/// <summary>
		/// Continues an Adler-32 over data[offset..offset+length); start with adler = 1.
		/// </summary>
		public static uint Adler32(uint adler, byte[] data, int offset, int length)
		{
			const uint MOD = 65521;
			uint a = adler & 0xFFFF, b = (adler >> 16) & 0xFFFF;
			for (int i = offset; i < offset + length; i++)
			{
				a = (a + data[i]) % MOD;
				b = (b + a) % MOD;
			}
			return (b << 16) | a;
		}
	}
}

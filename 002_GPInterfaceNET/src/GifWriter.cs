using System;
using System.IO;
using Utils.Gfx;

namespace GPInterfaceNET
{
	/// <summary>
	/// Writes an indexed or gray engine page as a GIF frame (GDI+ under Mono cannot add frames). Appending adds the
	/// frame before the trailer of an existing GIF file (its logical screen grows to hold it).
	/// </summary>
	internal static class GifWriter
	{
		public static void Write (String filepath, GPPage page, Boolean append)
		{
			Int32 bits = Math.Max (1, page.Bpp);
			Boolean add = append && File.Exists (filepath) && new FileInfo (filepath).Length > 13;

			using(var fs = new FileStream (filepath, add ? FileMode.Open : FileMode.Create, FileAccess.ReadWrite)) {
				if(add) {
					var hdr = new Byte[10];
					fs.Read (hdr, 0, 10);
					if(hdr[0] != 'G' || hdr[1] != 'I' || hdr[2] != 'F')
						throw new InvalidDataException ("not a GIF file: " + filepath);

					Int32 w = Math.Max (hdr[6] | hdr[7] << 8, page.Width), h = Math.Max (hdr[8] | hdr[9] << 8, page.Height);
					fs.Position = 6;
					fs.Write (new[] { (Byte)w, (Byte)(w >> 8), (Byte)h, (Byte)(h >> 8) }, 0, 4);

					fs.Position = fs.Length - 1;
					if(fs.ReadByte () == 0x3B)
						fs.SetLength (fs.Length - 1);
					fs.Position = fs.Length;
				}
				else {
					var lsd = new Byte[] { (Byte)'G', (Byte)'I', (Byte)'F', (Byte)'8', (Byte)'9', (Byte)'a',
						(Byte)page.Width, (Byte)(page.Width >> 8), (Byte)page.Height, (Byte)(page.Height >> 8), 0, 0, 0 };
					fs.Write (lsd, 0, lsd.Length);
				}

				// image descriptor with the page's palette as local colour table
				var desc = new Byte[] { 0x2C, 0, 0, 0, 0, (Byte)page.Width, (Byte)(page.Width >> 8), (Byte)page.Height, (Byte)(page.Height >> 8),
					(Byte)(0x80 | (bits - 1)) };
				fs.Write (desc, 0, desc.Length);
				for(Int32 i = 0; i < 1 << bits; i++) {
					UInt32 c = i < page.Palette.Length ? page.Palette[i] : 0;
					fs.WriteByte ((Byte)(c >> 16));
					fs.WriteByte ((Byte)(c >> 8));
					fs.WriteByte ((Byte)c);
				}

				Int32 minCode = Math.Max (2, bits);
				fs.WriteByte ((Byte)minCode);
				Byte[] lzw = Lzw (Indices (page), minCode);
				for(Int32 o = 0; o < lzw.Length; o += 255) {
					Int32 n = Math.Min (255, lzw.Length - o);
					fs.WriteByte ((Byte)n);
					fs.Write (lzw, o, n);
				}
				fs.WriteByte (0);
				fs.WriteByte (0x3B);
			}
		}

		static Byte[] Indices (GPPage page)
		{
			var idx = new Byte[(Int64)page.Width * page.Height];
			Int32 bpp = page.Bpp;
			for(Int32 y = 0; y < page.Height; y++) {
				Int32 o = y * page.Stride;
				for(Int32 x = 0; x < page.Width; x++) {
					Int32 v = bpp == 8 ? page.Data[o + x] : bpp == 4 ? (page.Data[o + (x >> 1)] >> ((x & 1) == 0 ? 4 : 0)) & 0xF
						: (page.Data[o + (x >> 3)] >> (7 - (x & 7))) & 1;
					idx[(Int64)y * page.Width + x] = (Byte)v;
				}
			}
			return idx;
		}

		/// <summary>GIF LZW (LSB-first codes), as giflib writes it.</summary>
		static Byte[] Lzw (Byte[] data, Int32 minCode)
		{
			Int32 clear = 1 << minCode, eoi = clear + 1;
			Int32 bits = minCode + 1, max1 = 1 << bits, next = eoi + 1;
			var table = new System.Collections.Generic.Dictionary<Int32, Int32> ();
			var ms = new MemoryStream (data.Length / 2 + 16);
			UInt32 acc = 0;
			Int32 nacc = 0;

			void Put (Int32 code)
			{
				acc |= (UInt32)code << nacc;
				nacc += bits;
				while(nacc >= 8) {
					ms.WriteByte ((Byte)acc);
					acc >>= 8;
					nacc -= 8;
				}
				if(next >= max1 && code <= 4095)
					max1 = 1 << ++bits;
			}

			Put (clear);
			if(data.Length > 0) {
				Int32 cur = data[0];
				for(Int64 i = 1; i < data.Length; i++) {
					Int32 key = cur << 8 | data[i];
					if(table.TryGetValue (key, out Int32 code)) {
						cur = code;
						continue;
					}

					Put (cur);
					cur = data[i];
					if(next >= 4095) {
						Put (clear);
						next = eoi + 1;
						bits = minCode + 1;
						max1 = 1 << bits;
						table.Clear ();
					}
					else {
						table[key] = next++;
					}
				}
				Put (cur);
			}
			Put (eoi);
			if(nacc > 0)
				ms.WriteByte ((Byte)acc);

			return ms.ToArray ();
		}
	}
}

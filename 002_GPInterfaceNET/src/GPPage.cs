using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Utils.Gfx;

namespace GPInterfaceNET
{
	/// <summary>
	/// One page of the imaging engine: rows of pixels in a PixelType, padded to 4 bytes as GDI bitmaps are,
	/// samples in GDI's order (B, G, R[, A]; CMYK as C, M, Y, K; 16-bit samples little-endian). Indexed and gray
	/// types carry a palette of 0xAARRGGBB entries.
	/// </summary>
	internal sealed class GPPage
	{
		public Int32 Width, Height, Stride;
		public PixelType Type;
		public Byte[] Data;
		public uint[] Palette;
		public Single XRes, YRes;
		/// <summary>As in the file the page was read from (TIFF tags); -1 when not known.</summary>
		public Int32 Photometric = -1, BitsPerSample, SamplesPerPixel;

		public GPPage (int width, int height, PixelType pt, uint[] palette = null)
		{
			Width = width;
			Height = height;
			Type = pt;
			Stride = (int)GPInterface.BytesAlign32 (width, (uint)pt.PT_BitsPerPixel ());
			Data = new byte[(long)Stride * height];
			if(IsPaletted (pt))
				Palette = FitPalette (palette ?? DefaultPalette (pt), pt);
		}

		public Int32 Bpp => Type.PT_BitsPerPixel ();

		/// <summary>A copy that shares the pixels (for other resolutions).</summary>
		public GPPage Shallow () => (GPPage)MemberwiseClone ();

		public static Boolean IsPaletted (PixelType pt) => pt == PixelType.PT_1BPP || pt == PixelType.PT_4BPP || pt == PixelType.PT_8BPP_INDEXED
			|| pt == PixelType.PT_1BPP_GRAY || pt == PixelType.PT_8BPP_GRAY;

		public static Boolean IsIndexed (PixelType pt) => pt == PixelType.PT_1BPP || pt == PixelType.PT_4BPP || pt == PixelType.PT_8BPP_INDEXED;

		/// <summary>
		/// The pixel type the engine keeps for any bit-coded type (see PixelType); PT_UNDEF if there is none.
		/// YCbCr is kept as RGB, gray with alpha as RGBA, 32-bit RGB with or without the padding flag as PT_32BPP_RGB.
		/// </summary>
		public static PixelType Norm (PixelType pt)
		{
			UInt32 v = (UInt32)pt;
			Int32 cs = (Int32)((v >> 24) & 0x3F), spp = (Int32)((v >> 8) & 0xFF), bps = (Int32)(v & 0xFF);
			Boolean alpha = (v & 0x80000000) != 0;

			switch(cs) {
				case 1:
					if(alpha) return PixelType.PT_32BPP_RGBA;
					return bps == 1 ? PixelType.PT_1BPP_GRAY : bps == 16 ? PixelType.PT_16BPP_GRAY : PixelType.PT_8BPP_GRAY;
				case 2:
					return bps == 1 ? PixelType.PT_1BPP : bps == 4 ? PixelType.PT_4BPP : PixelType.PT_8BPP_INDEXED;
				case 3:
					if(bps == 16) return alpha ? PixelType.PT_64BPP_RGBA : PixelType.PT_48BPP_RGB;
					if(alpha) return PixelType.PT_32BPP_RGBA;
					return spp == 4 ? PixelType.PT_32BPP_RGB : PixelType.PT_RGB;
				case 4:
				case 5:
					return bps == 16 ? PixelType.CMYK64 : PixelType.PT_32BPP_CMYK;
				case 6:
				case 7:
					return PixelType.PT_RGB;
			}

			return PixelType.PT_UNDEF;
		}

		public static uint[] GrayPalette (Int32 n)
		{
			var pal = new uint[n];
			for(Int32 i = 0; i < n; i++) {
				UInt32 g = (UInt32)(i * 255 / (n - 1));
				pal[i] = 0xFF000000 | (g << 16) | (g << 8) | g;
			}
			return pal;
		}

		static readonly uint[] vga16 = {
			0xFF000000, 0xFF800000, 0xFF008000, 0xFF808000, 0xFF000080, 0xFF800080, 0xFF008080, 0xFFC0C0C0,
			0xFF808080, 0xFFFF0000, 0xFF00FF00, 0xFFFFFF00, 0xFF0000FF, 0xFFFF00FF, 0xFF00FFFF, 0xFFFFFFFF
		};

		/// <summary>Gray ramps for the gray types; black/white, the 16 VGA colours, a 6x6x6 cube plus grays for the indexed ones.</summary>
		public static uint[] DefaultPalette (PixelType pt)
		{
			switch(pt) {
				case PixelType.PT_1BPP:
				case PixelType.PT_1BPP_GRAY: return GrayPalette (2);
				case PixelType.PT_8BPP_GRAY: return GrayPalette (256);
				case PixelType.PT_4BPP: return (uint[])vga16.Clone ();
				case PixelType.PT_8BPP_INDEXED: {
						var pal = new List<uint> (256);
						for(Int32 r = 0; r < 6; r++)
							for(Int32 g = 0; g < 6; g++)
								for(Int32 b = 0; b < 6; b++)
									pal.Add (0xFF000000 | (UInt32)(r * 51) << 16 | (UInt32)(g * 51) << 8 | (UInt32)(b * 51));
						for(Int32 i = 0; i < 40; i++) {
							UInt32 v = (UInt32)((i + 1) * 255 / 41);
							pal.Add (0xFF000000 | v << 16 | v << 8 | v);
						}
						return pal.ToArray ();
					}
			}
			return null;
		}

		/// <summary>A palette of exactly 2^bpp entries (missing ones black); the gray types always get their ramp.</summary>
		static uint[] FitPalette (uint[] pal, PixelType pt)
		{
			if(pt == PixelType.PT_8BPP_GRAY || pt == PixelType.PT_1BPP_GRAY)
				return DefaultPalette (pt);

			var r = new uint[1 << pt.PT_BitsPerPixel ()];
			for(Int32 i = 0; i < r.Length; i++)
				r[i] = i < pal.Length ? pal[i] : 0xFF000000;
			return r;
		}

		static Byte Lum (UInt32 c) => (Byte)((((c >> 16) & 0xFF) * 299 + ((c >> 8) & 0xFF) * 587 + (c & 0xFF) * 114) / 1000);

		/// <summary>All pixels as 0xAARRGGBB, row after row without padding.</summary>
		public uint[] ToArgb ()
		{
			var px = new uint[(long)Width * Height];
			Byte[] d = Data;
			uint[] pal = Palette;

			for(Int32 y = 0; y < Height; y++) {
				Int32 o = y * Stride;
				Int64 i = (Int64)y * Width;

				for(Int32 x = 0; x < Width; x++, i++) {
					UInt32 c;
					switch(Type) {
						case PixelType.PT_1BPP:
						case PixelType.PT_1BPP_GRAY: c = pal[(d[o + (x >> 3)] >> (7 - (x & 7))) & 1]; break;
						case PixelType.PT_4BPP: c = pal[(x & 1) == 0 ? d[o + (x >> 1)] >> 4 : d[o + (x >> 1)] & 0xF]; break;
						case PixelType.PT_8BPP_GRAY:
						case PixelType.PT_8BPP_INDEXED: c = pal[d[o + x]]; break;
						case PixelType.PT_16BPP_GRAY: { UInt32 g = d[o + 2 * x + 1]; c = 0xFF000000 | g << 16 | g << 8 | g; break; }
						case PixelType.PT_RGB: c = 0xFF000000 | (UInt32)d[o + 3 * x + 2] << 16 | (UInt32)d[o + 3 * x + 1] << 8 | d[o + 3 * x]; break;
						case PixelType.PT_32BPP_RGB: c = 0xFF000000 | (UInt32)d[o + 4 * x + 2] << 16 | (UInt32)d[o + 4 * x + 1] << 8 | d[o + 4 * x]; break;
						case PixelType.PT_32BPP_RGBA: c = (UInt32)d[o + 4 * x + 3] << 24 | (UInt32)d[o + 4 * x + 2] << 16 | (UInt32)d[o + 4 * x + 1] << 8 | d[o + 4 * x]; break;
						case PixelType.PT_48BPP_RGB: c = 0xFF000000 | (UInt32)d[o + 6 * x + 5] << 16 | (UInt32)d[o + 6 * x + 3] << 8 | d[o + 6 * x + 1]; break;
						case PixelType.PT_64BPP_RGBA: c = (UInt32)d[o + 8 * x + 7] << 24 | (UInt32)d[o + 8 * x + 5] << 16 | (UInt32)d[o + 8 * x + 3] << 8 | d[o + 8 * x + 1]; break;
						case PixelType.PT_32BPP_CMYK: c = FromCmyk (d[o + 4 * x], d[o + 4 * x + 1], d[o + 4 * x + 2], d[o + 4 * x + 3]); break;
						case PixelType.CMYK64: c = FromCmyk (d[o + 8 * x + 1], d[o + 8 * x + 3], d[o + 8 * x + 5], d[o + 8 * x + 7]); break;
						default: throw new NotSupportedException ("pixel type " + Type);
					}
					px[i] = c;
				}
			}

			return px;
		}

		static UInt32 FromCmyk (Int32 c, Int32 m, Int32 y, Int32 k)
		{
			UInt32 r = (UInt32)((255 - c) * (255 - k) / 255), g = (UInt32)((255 - m) * (255 - k) / 255), b = (UInt32)((255 - y) * (255 - k) / 255);
			return 0xFF000000 | r << 16 | g << 8 | b;
		}

		/// <summary>
		/// A page of type pt from 0xAARRGGBB pixels. Types without alpha get the pixels laid over white. Indexed
		/// types map each colour to the nearest entry of palette (when null: the image's own colours if they are few
		/// enough, else DefaultPalette); 1-bit gray is black below 128 of luminance, white from it.
		/// </summary>
		public static GPPage FromArgb (uint[] px, Int32 width, Int32 height, PixelType pt, uint[] palette = null, Single xres = 0, Single yres = 0)
		{
			if(IsIndexed (pt) && palette == null)
				palette = BuildPalette (px, 1 << pt.PT_BitsPerPixel ()) ?? DefaultPalette (pt);

			var page = new GPPage (width, height, pt, palette) { XRes = xres, YRes = yres };
			Byte[] d = page.Data;
			Boolean hasAlpha = pt.PT_HasAlpha ();
			var cache = IsIndexed (pt) ? new Dictionary<UInt32, Byte> () : null;

			for(Int32 y = 0; y < height; y++) {
				Int32 o = y * page.Stride;
				Int64 i = (Int64)y * width;

				for(Int32 x = 0; x < width; x++, i++) {
					UInt32 c = px[i];
					if(!hasAlpha && (c >> 24) != 0xFF)
						c = OverWhite (c);

					Byte b = (Byte)c, g = (Byte)(c >> 8), r = (Byte)(c >> 16), a = (Byte)(c >> 24);

					switch(pt) {
						case PixelType.PT_1BPP_GRAY:
							if(Lum (c) >= 128) d[o + (x >> 3)] |= (Byte)(0x80 >> (x & 7));
							break;
						case PixelType.PT_1BPP:
							if(Nearest (page.Palette, cache, c) != 0) d[o + (x >> 3)] |= (Byte)(0x80 >> (x & 7));
							break;
						case PixelType.PT_4BPP:
							d[o + (x >> 1)] |= (Byte)((x & 1) == 0 ? Nearest (page.Palette, cache, c) << 4 : Nearest (page.Palette, cache, c));
							break;
						case PixelType.PT_8BPP_INDEXED: d[o + x] = Nearest (page.Palette, cache, c); break;
						case PixelType.PT_8BPP_GRAY: d[o + x] = Lum (c); break;
						case PixelType.PT_16BPP_GRAY: d[o + 2 * x] = d[o + 2 * x + 1] = Lum (c); break;
						case PixelType.PT_RGB: d[o + 3 * x] = b; d[o + 3 * x + 1] = g; d[o + 3 * x + 2] = r; break;
						case PixelType.PT_32BPP_RGB: d[o + 4 * x] = b; d[o + 4 * x + 1] = g; d[o + 4 * x + 2] = r; d[o + 4 * x + 3] = 0xFF; break;
						case PixelType.PT_32BPP_RGBA: d[o + 4 * x] = b; d[o + 4 * x + 1] = g; d[o + 4 * x + 2] = r; d[o + 4 * x + 3] = a; break;
						case PixelType.PT_48BPP_RGB:
							d[o + 6 * x] = d[o + 6 * x + 1] = b; d[o + 6 * x + 2] = d[o + 6 * x + 3] = g; d[o + 6 * x + 4] = d[o + 6 * x + 5] = r;
							break;
						case PixelType.PT_64BPP_RGBA:
							d[o + 8 * x] = d[o + 8 * x + 1] = b; d[o + 8 * x + 2] = d[o + 8 * x + 3] = g;
							d[o + 8 * x + 4] = d[o + 8 * x + 5] = r; d[o + 8 * x + 6] = d[o + 8 * x + 7] = a;
							break;
						case PixelType.PT_32BPP_CMYK:
						case PixelType.CMYK64: {
								Int32 k = 255 - Math.Max (r, Math.Max (g, b));
								Int32 cc = k == 255 ? 0 : (255 - r - k) * 255 / (255 - k), mm = k == 255 ? 0 : (255 - g - k) * 255 / (255 - k),
									yy = k == 255 ? 0 : (255 - b - k) * 255 / (255 - k);
								if(pt == PixelType.PT_32BPP_CMYK) {
									d[o + 4 * x] = (Byte)cc; d[o + 4 * x + 1] = (Byte)mm; d[o + 4 * x + 2] = (Byte)yy; d[o + 4 * x + 3] = (Byte)k;
								}
								else {
									d[o + 8 * x] = d[o + 8 * x + 1] = (Byte)cc; d[o + 8 * x + 2] = d[o + 8 * x + 3] = (Byte)mm;
									d[o + 8 * x + 4] = d[o + 8 * x + 5] = (Byte)yy; d[o + 8 * x + 6] = d[o + 8 * x + 7] = (Byte)k;
								}
								break;
							}
						default: throw new NotSupportedException ("pixel type " + pt);
					}
				}
			}

			return page;
		}

		public static UInt32 OverWhite (UInt32 c)
		{
			UInt32 a = c >> 24, na = 255 - a;
			UInt32 r = (((c >> 16) & 0xFF) * a + 255 * na) / 255, g = (((c >> 8) & 0xFF) * a + 255 * na) / 255, b = ((c & 0xFF) * a + 255 * na) / 255;
			return 0xFF000000 | r << 16 | g << 8 | b;
		}

		static Byte Nearest (uint[] pal, Dictionary<UInt32, Byte> cache, UInt32 c)
		{
			if(cache.TryGetValue (c, out Byte idx))
				return idx;

			Int64 best = Int64.MaxValue;
			for(Int32 i = 0; i < pal.Length; i++) {
				Int64 dr = (Int64)((pal[i] >> 16) & 0xFF) - ((c >> 16) & 0xFF), dg = (Int64)((pal[i] >> 8) & 0xFF) - ((c >> 8) & 0xFF),
					db = (Int64)(pal[i] & 0xFF) - (c & 0xFF), da = (Int64)(pal[i] >> 24) - (c >> 24);
				Int64 dist = dr * dr + dg * dg + db * db + da * da;
				if(dist < best) {
					best = dist;
					idx = (Byte)i;
					if(dist == 0)
						break;
				}
			}

			cache[c] = idx;
			return idx;
		}

		/// <summary>The distinct colours of px when there are at most max of them, else null.</summary>
		static uint[] BuildPalette (uint[] px, Int32 max)
		{
			var set = new HashSet<UInt32> ();
			foreach(UInt32 c in px) {
				UInt32 c0 = (c >> 24) == 0xFF ? c : OverWhite (c);
				if(set.Add (c0) && set.Count > max)
					return null;
			}

			var pal = new List<UInt32> (set);
			pal.Sort ();
			return pal.ToArray ();
		}

		public GPPage ConvertTo (PixelType pt, uint[] palette = null)
		{
			if(pt == Type && (palette == null || !IsIndexed (pt)))
				return this;

			return FromArgb (ToArgb (), Width, Height, pt, palette, XRes, YRes);
		}

		/// <summary>A GDI bitmap with the page's pixels: indexed and gray types as indexed bitmaps, 24/32-bit RGB as they are, all others as 32bppArgb.</summary>
		public Bitmap ToBitmap ()
		{
			PixelFormat pf;
			switch(Type) {
				case PixelType.PT_1BPP:
				case PixelType.PT_1BPP_GRAY: pf = PixelFormat.Format1bppIndexed; break;
				case PixelType.PT_4BPP: pf = PixelFormat.Format4bppIndexed; break;
				case PixelType.PT_8BPP_GRAY:
				case PixelType.PT_8BPP_INDEXED: pf = PixelFormat.Format8bppIndexed; break;
				case PixelType.PT_RGB: pf = PixelFormat.Format24bppRgb; break;
				case PixelType.PT_32BPP_RGB: pf = PixelFormat.Format32bppRgb; break;
				case PixelType.PT_32BPP_RGBA: pf = PixelFormat.Format32bppArgb; break;
				default: return ArgbBitmap (ToArgb (), Width, Height, XRes, YRes);
			}

			var bmp = new Bitmap (Width, Height, pf);
			if(Palette != null) {
				ColorPalette cp = bmp.Palette;
				for(Int32 i = 0; i < cp.Entries.Length && i < Palette.Length; i++)
					cp.Entries[i] = Color.FromArgb (unchecked((Int32)Palette[i]));
				bmp.Palette = cp;
			}

			BitmapData bd = bmp.LockBits (new Rectangle (0, 0, Width, Height), ImageLockMode.WriteOnly, pf);
			try {
				Int32 n = Math.Min (Stride, bd.Stride);
				for(Int32 y = 0; y < Height; y++)
					Marshal.Copy (Data, y * Stride, bd.Scan0 + y * bd.Stride, n);
			}
			finally {
				bmp.UnlockBits (bd);
			}

			SetRes (bmp, XRes, YRes);
			return bmp;
		}

		static void SetRes (Bitmap bmp, Single xres, Single yres)
		{
			if(xres > 0 && yres > 0)
				bmp.SetResolution (xres, yres);
		}

		public static Bitmap ArgbBitmap (uint[] px, Int32 width, Int32 height, Single xres = 0, Single yres = 0)
		{
			var bmp = new Bitmap (width, height, PixelFormat.Format32bppArgb);
			BitmapData bd = bmp.LockBits (new Rectangle (0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
			try {
				var row = new Int32[width];
				for(Int32 y = 0; y < height; y++) {
					Buffer.BlockCopy (px, y * width * 4, row, 0, width * 4);
					Marshal.Copy (row, 0, bd.Scan0 + y * bd.Stride, width);
				}
			}
			finally {
				bmp.UnlockBits (bd);
			}

			SetRes (bmp, xres, yres);
			return bmp;
		}

		public static uint[] BitmapToArgb (Bitmap bmp)
		{
			Int32 w = bmp.Width, h = bmp.Height;
			var px = new uint[(long)w * h];
			BitmapData bd = bmp.LockBits (new Rectangle (0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
			try {
				var row = new Int32[w];
				for(Int32 y = 0; y < h; y++) {
					Marshal.Copy (bd.Scan0 + y * bd.Stride, row, 0, w);
					Buffer.BlockCopy (row, 0, px, y * w * 4, w * 4);
				}
			}
			finally {
				bmp.UnlockBits (bd);
			}
			return px;
		}

		/// <summary>
		/// The page of a GDI bitmap: indexed bitmaps stay indexed (1-bit black/white and 8-bit gray ramps become the gray
		/// types), 24/32-bit RGB(A) stay as they are, any other format becomes RGB or RGBA.
		/// </summary>
		public static GPPage FromBitmap (Bitmap bmp)
		{
			PixelFormat pf = bmp.PixelFormat, lockpf;
			PixelType pt;

			switch(pf) {
				case PixelFormat.Format1bppIndexed: lockpf = pf; pt = PixelType.PT_1BPP; break;
				case PixelFormat.Format4bppIndexed: lockpf = pf; pt = PixelType.PT_4BPP; break;
				case PixelFormat.Format8bppIndexed: lockpf = pf; pt = PixelType.PT_8BPP_INDEXED; break;
				case PixelFormat.Format24bppRgb: lockpf = pf; pt = PixelType.PT_RGB; break;
				case PixelFormat.Format32bppRgb: lockpf = pf; pt = PixelType.PT_32BPP_RGB; break;
				default:
					if(Image.IsAlphaPixelFormat (pf)) { lockpf = PixelFormat.Format32bppArgb; pt = PixelType.PT_32BPP_RGBA; }
					else { lockpf = PixelFormat.Format24bppRgb; pt = PixelType.PT_RGB; }
					break;
			}

			uint[] pal = null;
			if(IsIndexed (pt)) {
				Color[] entries = bmp.Palette.Entries;
				pal = new uint[1 << pt.PT_BitsPerPixel ()];
				for(Int32 i = 0; i < pal.Length; i++)
					pal[i] = i < entries.Length ? (UInt32)entries[i].ToArgb () : 0xFF000000;

				if(pt == PixelType.PT_1BPP && pal[0] == 0xFF000000 && pal[1] == 0xFFFFFFFF)
					pt = PixelType.PT_1BPP_GRAY;
				else if(pt == PixelType.PT_8BPP_INDEXED && SameEntries (pal, GrayPalette (256)))
					pt = PixelType.PT_8BPP_GRAY;
			}

			var page = new GPPage (bmp.Width, bmp.Height, pt, pal) { XRes = bmp.HorizontalResolution, YRes = bmp.VerticalResolution };
			BitmapData bd = bmp.LockBits (new Rectangle (0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, lockpf);
			try {
				Int32 n = Math.Min (page.Stride, bd.Stride);
				for(Int32 y = 0; y < page.Height; y++)
					Marshal.Copy (bd.Scan0 + y * bd.Stride, page.Data, y * page.Stride, n);
			}
			finally {
				bmp.UnlockBits (bd);
			}

			return page;
		}

		static Boolean SameEntries (uint[] a, uint[] b)
		{
			if(a.Length != b.Length) return false;
			for(Int32 i = 0; i < a.Length; i++)
				if(a[i] != b[i]) return false;
			return true;
		}

		/// <summary>Copies height rows of rowBytes from src (stride srcStride) into this page at byte column xByte, row y0; rows outside are skipped.</summary>
		public void PutRows (IntPtr src, Int32 srcStride, Int32 rowBytes, Int32 height, Int32 xByte, Int32 y0)
		{
			Int32 n = Math.Min (rowBytes, Stride - xByte);
			for(Int32 y = 0; y < height; y++) {
				Int32 ty = y0 + y;
				if(ty < 0 || ty >= Height || n <= 0) continue;
				Marshal.Copy (src + y * srcStride, Data, ty * Stride + xByte, n);
			}
		}

		/// <summary>Copies height rows of rowBytes of this page (from byte column xByte, row y0) to dst with stride dstStride.</summary>
		public void GetRows (IntPtr dst, Int32 dstStride, Int32 rowBytes, Int32 height, Int32 xByte, Int32 y0)
		{
			Int32 n = Math.Min (rowBytes, Stride - xByte);
			for(Int32 y = 0; y < height; y++) {
				Int32 sy = y0 + y;
				if(sy < 0 || sy >= Height || n <= 0) continue;
				Marshal.Copy (Data, sy * Stride + xByte, dst + y * dstStride, n);
			}
		}
	}
}

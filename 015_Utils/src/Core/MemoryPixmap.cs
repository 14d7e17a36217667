using System;
using System.Runtime.InteropServices;

namespace Utils.Gfx
{
	/// <summary>
	/// Pixels in memory (rows of Stride bytes from Scan0) with their PixelType, and conversion between the plain
	/// colour spaces: from 24-bit RGB or 32-bit RGB(A) (GDI byte order B, G, R[, A]) to 8-bit gray, black and white
	/// (1 bit, MSB first, 1 = white), 24-bit RGB or 32-bit RGB(A).
	/// </summary>
	public class MemoryPixmap : IDisposable
	{
		public IntPtr Scan0 { get; private set; }
		public PixelType PixelType { get; private set; }
		public uint Width { get; private set; }
		public uint Height { get; private set; }
		public int Stride { get; private set; }
		public RGBA32[] Palette { get; private set; }

		private bool owned; // Scan0 was allocated here (or attached) and is freed here

		public MemoryPixmap()
		{
		}

		/// <summary>
		/// As Set with attach false.
		/// </summary>
		public MemoryPixmap(IntPtr scan0, bool copy, PixelType pt, int width, int height, int stride, RGBA32[] palette)
		{
			Set(scan0, copy, pt, width, height, stride, palette, false);
		}

		/// <summary>
		/// Takes the pixels at scan0: copied into memory of this pixmap if copy, else used where they are. With
		/// attach (and no copy) the pixmap frees them (AllocHGlobal memory) when disposed. A stride below 0 means
		/// rows padded to 4 bytes.
		/// </summary>
		public void Set(IntPtr scan0, bool copy, PixelType pt, int width, int height, int stride, RGBA32[] palette, bool attach = false)
		{
			Clear();
			if (stride < 0)
				stride = (int)GfxExtensions.GetLineBytes(width, pt, true);
			PixelType = pt;
			Width = (uint)width;
			Height = (uint)height;
			Stride = stride;
			Palette = palette;
			if (copy)
			{
				Scan0 = Marshal.AllocHGlobal(stride * height);
				owned = true;
				var row = new byte[stride];
				for (int y = 0; y < height; y++)
				{
					Marshal.Copy(scan0 + y * stride, row, 0, stride);
					Marshal.Copy(row, 0, Scan0 + y * stride, stride);
				}
			}
			else
			{
				Scan0 = scan0;
				owned = attach;
			}
		}

		/// <summary>
		/// Frees owned pixels; the pixmap is empty afterwards.
		/// </summary>
		public void Clear()
		{
			if (owned && Scan0 != IntPtr.Zero)
				Marshal.FreeHGlobal(Scan0);
			owned = false;
			Scan0 = IntPtr.Zero;
			PixelType = PixelType.PT_UNDEF;
			Width = Height = 0;
			Stride = 0;
			Palette = null;
		}

		public void Dispose()
		{
			Clear();
			GC.SuppressFinalize(this);
		}

		~MemoryPixmap()
		{
			Clear();
		}

		/// <summary>
		/// Converts the pixels in place to pt. For black and white, gray levels at or above bwThreshold
		/// (0..65535, 32639 = middle gray) become white; with dithering the error is spread Floyd-Steinberg style.
		/// bitsPerSample, maxColors and the remaining flags are for palette formats, which are not converted here:
		/// they and source types other than 24/32-bit RGB give UnsupportedFeature with the reason in log.
		/// </summary>
		public RC ConvertColorspace(out string log, PixelType pt, int bitsPerSample, int maxColors, int bwThreshold,
			bool optimizePalette, bool dithering, bool reserved1, bool reserved2, bool reserved3)
		{
			log = null;
			if (pt == PixelType)
				return RC.OK;
			int srcBpp = PixelType.PT_BitsPerPixel();
			if ((PixelType.PT_SamplesPerPixel() != 3 && PixelType.PT_SamplesPerPixel() != 4) || PixelType.PT_BitsPerSample() != 8 || ((uint)PixelType >> 24 & 0x3F) != 3)
			{
				log = "Conversion from pixel type 0x" + ((uint)PixelType).ToString("X8") + " is not supported";
				return RC.UnsupportedFeature;
			}
			bool toBW = pt == PixelType.PT_1BPP_GRAY, toGray = pt == PixelType.PT_8BPP_GRAY;
			bool toRgb = ((uint)pt >> 24 & 0x3F) == 3 && pt.PT_BitsPerSample() == 8 && (pt.PT_SamplesPerPixel() == 3 || pt.PT_SamplesPerPixel() == 4);
			if (!toBW && !toGray && !toRgb)
			{
				log = "Conversion to pixel type 0x" + ((uint)pt).ToString("X8") + " is not supported";
				return RC.UnsupportedFeature;
			}

			int w = (int)Width, h = (int)Height, srcPx = srcBpp / 8, dstPx = pt.PT_BitsPerPixel() / 8;
			int dstStride = (int)GfxExtensions.GetLineBytes(w, pt, true);
			var src = new byte[Stride];
			var dst = new byte[dstStride];
			IntPtr outBuf = Marshal.AllocHGlobal(dstStride * h);
			var err = toBW && dithering ? new int[2, w + 2] : null;
			int threshold = bwThreshold * 255 / 65535;
			for (int y = 0; y < h; y++)
			{
				Marshal.Copy(Scan0 + y * Stride, src, 0, Stride);
				Array.Clear(dst, 0, dst.Length);
				if (err != null)
					for (int x = 0; x < w + 2; x++)
					{
						err[0, x] = err[1, x];
						err[1, x] = 0;
					}
				for (int x = 0; x < w; x++)
				{
					int i = x * srcPx;
					byte b = src[i], g = src[i + 1], r = src[i + 2], a = srcPx == 4 && PixelType.PT_HasAlpha() ? src[i + 3] : (byte)255;
					if (toRgb)
					{
						int o = x * dstPx;
						dst[o] = b; dst[o + 1] = g; dst[o + 2] = r;
						if (dstPx == 4)
							dst[o + 3] = a;
						continue;
					}
					int gray = (r * 299 + g * 587 + b * 114) / 1000;
					if (toGray)
					{
						dst[x] = (byte)gray;
						continue;
					}
					int v = gray + (err != null ? err[0, x + 1] / 16 : 0);
					bool white = v >= threshold;
					if (white)
						dst[x >> 3] |= (byte)(0x80 >> (x & 7));
					if (err != null)
					{
						int e = v - (white ? 255 : 0);
						err[0, x + 2] += e * 7;
						err[1, x] += e * 3;
						err[1, x + 1] += e * 5;
						err[1, x + 2] += e;
					}
				}
				Marshal.Copy(dst, 0, outBuf + y * dstStride, dstStride);
			}
			if (owned)
				Marshal.FreeHGlobal(Scan0);
			Scan0 = outBuf;
			owned = true;
			Stride = dstStride;
			PixelType = pt;
			Palette = null;
			return RC.OK;
		}
	}
}

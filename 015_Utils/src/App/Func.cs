using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Utils
{
	/// <summary>General helpers (plain part: bitmaps, structs, colours, build time, file type settings).</summary>
	public static partial class Func
	{
		/// <summary>A bitmap of the given size and pixel format filled from raw rows (row stride = data.Length / height).</summary>
		public static Bitmap CreateBitmap(byte[] data, int width, int height, PixelFormat pf)
		{
			var bmp = new Bitmap(width, height, pf).WithWindowsDpi();
			var bd = bmp.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, pf);
			try
			{
				int srcStride = data.Length / height;
				int n = Math.Min(srcStride, Math.Abs(bd.Stride));
				for (int y = 0; y < height; y++)
					Marshal.Copy(data, y * srcStride, new IntPtr(bd.Scan0.ToInt64() + (long)y * bd.Stride), n);
			}
			finally
			{
				bmp.UnlockBits(bd);
			}
			return bmp;
		}

		/// <summary>Windows gives a new bitmap and a thumbnail the screen's 96 dpi where libgdiplus gives 0: such a bitmap gets 96.</summary>
		public static Bitmap WithWindowsDpi(this Bitmap bmp)
		{
			if (bmp.HorizontalResolution == 0 || bmp.VerticalResolution == 0)
				bmp.SetResolution(96, 96);
			return bmp;
		}

		/// <summary>Copies the struct to newly allocated unmanaged memory (free it with Marshal.FreeHGlobal).</summary>
		public static IntPtr StructToPtr<T>(this T value) where T : struct
		{
			IntPtr p = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(T)));
			Marshal.StructureToPtr(value, p, false);
			return p;
		}

		/// <summary>GDI+ pixel format of an imaging pixel type; Undefined if there is none.</summary>
		public static PixelFormat PixelType2SystemDrawingPixelFormat(Gfx.PixelType pt)
		{
			switch (pt)
			{
				case Gfx.PixelType.PT_RGB: return PixelFormat.Format24bppRgb;
				case Gfx.PixelType.PT_32BPP_RGB: return PixelFormat.Format32bppRgb;
				case Gfx.PixelType.PT_1BPP: return PixelFormat.Format1bppIndexed;
				case Gfx.PixelType.PT_4BPP: return PixelFormat.Format4bppIndexed;
				case Gfx.PixelType.PT_8BPP_INDEXED: return PixelFormat.Format8bppIndexed;
				case Gfx.PixelType.PT_16BPP_GRAY: return PixelFormat.Format16bppGrayScale;
				case Gfx.PixelType.PT_48BPP_RGB: return PixelFormat.Format48bppRgb;
				case Gfx.PixelType.PT_32BPP_RGBA: return PixelFormat.Format32bppArgb;
				case Gfx.PixelType.PT_64BPP_RGBA: return PixelFormat.Format64bppArgb;
				case Gfx.PixelType.PT_32BPP_CMYK: return (PixelFormat)0x200F; // PixelFormat32bppCMYK
				default: return PixelFormat.Undefined;
			}
		}

		/// <summary>Picture format of a raster file type (JPEG, TIFF, PNG, BMP, GIF); TIFF for any other.</summary>
		public static Gfx.PictureFormat ToPictureFormat(this FileType ft)
		{
			switch (ft)
			{
				case FileType.Jpeg: return Gfx.PictureFormat.PF_JPEG;
				case FileType.Png: return Gfx.PictureFormat.PF_PNG;
				case FileType.Bmp: return Gfx.PictureFormat.PF_BMP;
				case FileType.Gif: return Gfx.PictureFormat.PF_GIF;
				default: return Gfx.PictureFormat.PF_TIFF;
			}
		}

		/// <summary>An 0xAARRGGBB value as a System.Drawing colour.</summary>
		public static Color ToSystemDrawingColor(this uint argb) => Color.FromArgb(unchecked((int)argb));

		/// <summary>The output file type stored in the INI (see IniFile.GetFileType); def if missing.</summary>
		public static FileType GetFileType(IniFile ini, string section, string key, FilesInfo fileInfo, int index = 0, FileType def = FileType.Unknown)
			=> ini.GetFileType(section, key, fileInfo, index, def);

		static DateTime BuildTime
		{
			get
			{
				return File.GetLastWriteTime((Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).Location);
			}
		}

		/// <summary>Build time of the program (write time of the entry assembly), by default as "yyyy-MM-dd HH:mm".</summary>
		public static string GetBuildTimeAsString(string format = null) => BuildTime.ToString(format ?? "yyyy-MM-dd HH:mm");

		/// <summary>Build time of the program as a short number string "yyMMddHHmm", e.g. 2506131545.</summary>
		public static string GetBuildNumberAsShortTimestamp() => BuildTime.ToString("yyMMddHHmm");
	}
}

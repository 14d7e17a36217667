using System;
using Utils.Localization;

namespace Utils.Gfx
{
	/// <summary>
	/// Pixel formats, bit-coded as the imaging library (002) and the engine's EPixelType store them:
	/// bit 31 alpha, bit 30 padding sample, bits 24-29 colour space (1 gray, 2 indexed, 3 RGB, 4 CMY, 5 CMYK,
	/// 6 YCbCr, 7 YCbCrK), bits 16-23 sample type (1 integer, 3 float), bits 8-15 samples per pixel, bits 0-7 bits
	/// per sample. E.g. 0x03010308 (50397960) = RGB 3x8 bits, 0x83010408 = RGBA 4x8 bits.
	/// Byte order in memory is GDI's (B, G, R[, A]), so the RGB and BGR names are the same value.
	/// </summary>
	public enum PixelType : uint
	{
		PT_UNDEF = 0,
		UNKNOWN = PT_UNDEF,
		Invalid = PT_UNDEF,

		/// <summary>Alpha flag; set on a type it makes the last sample alpha (premultiplied for Bpp32BGR).</summary>
		PmaAlphaType = 0x80000000,

		PT_1BPP_GRAY = 0x01010101,
		PT_8BPP_GRAY = 0x01010108,
		PT_16BPP_GRAY = 0x01010110,
		PT_1BPP = 0x02010101,
		PT_4BPP = 0x02010104,
		PT_8BPP_INDEXED = 0x02010108,
		PT_RGB = 0x03010308,
		/// <summary>4 samples of 8 bits, the 4th unused.</summary>
		PT_32BPP_RGB = 0x43010408,
		PT_48BPP_RGB = 0x03010310,
		PT_32BPP_RGBA = 0x83010408,
		PT_64BPP_RGBA = 0x83010410,
		PT_32BPP_CMYK = 0x05010408,
		CMYK64 = 0x05010410,
		YCbCr24 = 0x06010308,
		/// <summary>4 samples of 8 bits in B, G, R, A order without the alpha flag; with PmaAlphaType it is RGBA.</summary>
		Bpp32BGR = 0x03010408,

		BW = PT_1BPP_GRAY,
		eMonochrome1bbp = PT_1BPP_GRAY,
		Gray8 = PT_8BPP_GRAY,
		eGrayInterleaved8bbp = PT_8BPP_GRAY,
		RGB24 = PT_RGB,
		BGR24 = PT_RGB,
		Format24bppRgb = PT_RGB,
		eRGBInterleaved24bbpBGR = PT_RGB,
		Format32bppArgb = PT_32BPP_RGBA,
		eRGBInterleaved32bbpBGRA = PT_32BPP_RGBA,
		CMYK32 = PT_32BPP_CMYK,
	}

	/// <summary>
	/// Picture formats of the imaging library. PF_XNG is the PNG family (PNG/MNG/JNG).
	/// </summary>
	public enum PictureFormat
	{
		PF_UNDEF = 0,
		// four-character codes, as the engine compares them ('JPEG')
		PF_BMP = 0x424D5020,
		PF_GIF = 0x47494620,
		PF_JPEG = 0x4A504547,
		PF_XNG = 0x504E4720,
		PF_TIFF = 0x54494646,

		PF_PNG = PF_XNG,
		JPEG = PF_JPEG,
		PNG = PF_XNG,
		TIFF = PF_TIFF,
	}

	/// <summary>
	/// Resampling used when an image is scaled.
	/// </summary>
	public enum ScaleType
	{
		ST_NEARESTNEIGHBOUR = 0,
		ST_LINEAR = 1,
		ST_HERMIT = 2,
	}

	/// <summary>
	/// TIFF compression, as the TIFF Compression tag codes it (1 none, 2 CCITT RLE, 3 Fax3, 4 Fax4, 5 LZW,
	/// 6 old JPEG, 7 JPEG, 8 Deflate); -1: the writer's default.
	/// </summary>
	public enum TiffCompression
	{
		Undefined = -1,
		tcNone = 1,
		Rle = 2,
		tcRLE = Rle,
		Fax3 = 3,
		tcCCITT3 = Fax3,
		Fax4 = 4,
		tcC4 = Fax4,
		LZW = 5,
		JpegOld = 6,
		Jpeg = 7,
		Flate = 8,
	}

	/// <summary>
	/// What is done with an image's embedded colour profile on loading.
	/// </summary>
	public enum ColorProfileAction
	{
		/// <summary>Pixels and profile stay as they are.</summary>
		Nothing = 0,
		DoNotTouch = Nothing,
		/// <summary>The pixels are converted to sRGB.</summary>
		ConvertToSRGB = 1,
		/// <summary>The embedded profile is used if there is one, else sRGB is assumed.</summary>
		UseEmbeddedIfPresentElseSRGB = 2,
		/// <summary>The profile is ignored: the pixels are taken as sRGB.</summary>
		IgnoreProfile = 3,
	}

	/// <summary>
	/// A palette entry: 8-bit red, green, blue and alpha.
	/// </summary>
	public struct RGBA32
	{
		public byte r, g, b, a;
	}

	public static class Rgb
	{
		/// <summary>
		/// A 32-bit colour (4 channels of 8 bits, e.g. 0xAARRGGBB) as 64 bits: each channel widened to 16 bits (v*257) in
		/// the same position, so 0xFF102030 gives 0xFFFF101020203030.
		/// </summary>
		public static ulong RGBA32_2_RGBA64(uint color)
		{
			ulong r = 0;
			for (int i = 0; i < 4; i++)
				r |= (ulong)((color >> (8 * i)) & 0xFF) * 257UL << (16 * i);
			return r;
		}
	}

	public static class GfxExtensions
	{
		public const PixelType BW1 = PixelType.PT_1BPP_GRAY;
		public const PixelType GRAY8 = PixelType.PT_8BPP_GRAY;
		public const PixelType RGB4 = PixelType.PT_4BPP;
		public const PixelType RGB8 = PixelType.PT_8BPP_INDEXED;
		public const PixelType RGB24 = PixelType.PT_RGB;
		public const PixelType ARGB32 = PixelType.PT_32BPP_RGBA;
		public const PixelType CMYK32 = PixelType.PT_32BPP_CMYK;
		public const PixelType YCbCr24 = PixelType.YCbCr24;

		public static int PT_BitsPerSample(this PixelType pt) => (int)((uint)pt & 0xFF);

		public static int PT_SamplesPerPixel(this PixelType pt) => (int)(((uint)pt >> 8) & 0xFF);

		public static int PT_BitsPerPixel(this PixelType pt) => pt.PT_BitsPerSample() * pt.PT_SamplesPerPixel();

		public static bool PT_HasAlpha(this PixelType pt) => ((uint)pt & 0x80000000) != 0;

		/// <summary>
		/// Bytes of one pixel row; with gap the row is padded to a multiple of 4 bytes (as GDI bitmaps are).
		/// </summary>
		public static long GetLineBytes(int width, PixelType pt, bool gap)
		{
			long bytes = ((long)width * pt.PT_BitsPerPixel() + 7) / 8;
			return gap ? (bytes + 3) / 4 * 4 : bytes;
		}

		/// <summary>
		/// Bytes of a whole image (rows as GetLineBytes counts them).
		/// </summary>
		public static long GetBufferSize(int width, int height, PixelType pt, bool gap) => GetLineBytes(width, pt, gap) * height;

		/// <summary>
		/// Brings (width, height) to the largest size with the aspect ratio of srcWidth x srcHeight that fits into
		/// it; int.MaxValue on one side leaves that side unbounded. E.g. box (100, MaxValue) for 400x200 gives 100x50.
		/// </summary>
		public static void MakeProportionalSize(ref int width, ref int height, int srcWidth, int srcHeight)
		{
			double k = Math.Min((double)width / srcWidth, (double)height / srcHeight);
			width = (int)Math.Round(srcWidth * k);
			height = (int)Math.Round(srcHeight * k);
		}

		/// <summary>
		/// Text for a pixel type in the lists of the dialogs, e.g. "Black and white (1 bit)", "RGB 24 bit".
		/// </summary>
		public static string PixelType2String(this PixelType pt)
		{
			switch (pt)
			{
			case PixelType.PT_1BPP_GRAY: return T._("Black and white (1 bit)");
			case PixelType.PT_8BPP_GRAY: return T._("Grayscale (8 bit)");
			case PixelType.PT_16BPP_GRAY: return T._("Grayscale (16 bit)");
			case PixelType.PT_1BPP: return T._("2 colors (1 bit)");
			case PixelType.PT_4BPP: return T._("16 colors (4 bit)");
			case PixelType.PT_8BPP_INDEXED: return T._("256 colors (8 bit)");
			}
			string cs;
			switch (((uint)pt >> 24) & 0x3F)
			{
			case 1: cs = "Gray"; break;
			case 2: cs = "Indexed"; break;
			case 3: cs = pt.PT_HasAlpha() ? "RGBA" : "RGB"; break;
			case 4: cs = "CMY"; break;
			case 5: cs = "CMYK"; break;
			case 6: cs = "YCbCr"; break;
			case 7: cs = "YCbCrK"; break;
			default: return T._("Unknown");
			}
			return cs + " " + pt.PT_BitsPerPixel() + " " + T._("bit");
		}
	}
}

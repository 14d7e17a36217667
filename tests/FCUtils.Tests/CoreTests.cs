/*
 * Checks Utils helpers against fixed known values: unit conversion, paper lookup, FileType aliases
 * and extensions, CRC-32 and Adler-32, zlib output, string extensions, struct reads and writes on
 * streams, and pixmap colour conversion. Each test works in memory and on its own.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using Utils;
using Xunit;

namespace FCUtils.Tests
{
	public class CoreTests
	{
		[Fact]
		public void MeasurementConvertsBetweenUnits()
		{
			// The arguments are dpi, source unit, value, target unit; 300 dpi with 600 pixels
			// gives 2 inches.
			Assert.Equal(25.4m, Measurement.Convert(0, Measurement.Unit.Inch, 1, Measurement.Unit.mm));
			Assert.Equal(2m, Measurement.Convert(300, Measurement.Unit.Pixels, 600, Measurement.Unit.inch));
			Assert.Equal(96m, Measurement.Convert(0, Measurement.Unit.Inch, 1, Measurement.Unit.PX)); // no dpi: 96
			// 2.54 cm is one inch, which is 72 points.
			Assert.Equal(72m, Measurement.Convert(0, Measurement.Unit.Cm, 2.54m, Measurement.Unit.pt));
			Assert.Equal(50m, Measurement.Convert(96, Measurement.Unit.Percent, 50, Measurement.Unit.Inch));
			// 254 mm is 10 inches, which at 100 dpi is 1000 pixels.
			var m = new Measurement { ValueUnit = Measurement.Unit.Millimeter, Value = 254, DPI = 100 };
			Assert.Equal(1000m, m.ConvertTo(Measurement.Unit.Pixel));
			// Unit aliases such as MM, mm and Millimeter share one short name.
			Assert.Equal("mm", Measurement.GetShortName(Measurement.Unit.MM));
		}

		[Fact]
		public void PaperIsFoundByFormatAndBySize()
		{
			// A4 is 210 mm wide; rounding to six places absorbs the error of the inch-to-mm
			// conversion.
			Assert.Equal(210m, Math.Round(Paper.GetPaperByFormat(Paper.Format.A4).inchX * 25.4m, 6));
			// The sizes are given in landscape order, and A4 is still found.
			Assert.Equal(Paper.Format.A4, Paper.GetPaperFormatBySize(297, 210, Measurement.Unit.mm, 96)); // landscape
			// 211.5 is 1.5 mm off and 298 is 1 mm off, both inside the tolerance; 213 is 3 mm off
			// and falls back to Custom.
			Assert.Equal(Paper.Format.A4, Paper.GetPaperFormatBySize(211.5m, 298, Measurement.Unit.mm, 96)); // within 2 mm
			Assert.Equal(Paper.Format.Custom, Paper.GetPaperFormatBySize(213, 297, Measurement.Unit.mm, 96));
			// 816 × 1056 pixels at 96 dpi is 8.5 × 11 inches.
			Assert.Equal(Paper.Format.Letter, Paper.GetPaperFormatBySize(816, 1056, Measurement.Unit.Pixel, 96));

			Assert.Equal(Paper.Format.A3, Paper.PDFromString("a3").format);
			// Sizes in text are matched to a standard format too, here Letter.
			Assert.Equal(Paper.Format.Letter, Paper.PDFromString("216 x 279 mm").format);
			var custom = Paper.PDFromString("4x6in");
			Assert.Equal(Paper.Format.Custom, custom.format);
			Assert.Equal(Paper.PaperFormat.Unknown, Paper.PDFromString("Default").format);
			// ToString gives text that PDFromString parses back to the same height.
			Assert.Equal(custom.inchY, Paper.PDFromString(custom.ToString()).inchY);
		}

		[Fact]
		public void FileTypeNamesShareValuesAndMapToExtensions()
		{
			Assert.Equal(FileType.Pdf, FileType.AdobePDF);
			Assert.Equal(900, (int)FileType.Jpeg);
			Assert.Equal(901, (int)FileType.Tiff);
			Assert.Equal(-1, (int)FileType.Undefined);
			Assert.True(FileType.ft_PNG.IsRaster());
			Assert.False(FileType.Pdf.IsRaster());

			// The leading dot and upper case are both accepted.
			Assert.True(FileTypeExtensions.TryGetFileTypeByExtension(".JPEG", out var ft));
			Assert.Equal(FileType.Jpeg, ft);
			// On failure the out value is set to FileType.Unknown.
			Assert.False(FileTypeExtensions.TryGetFileTypeByExtension("nosuch", out ft));
			Assert.Equal(FileType.Unknown, ft);
			Assert.Equal("tif", FileType.TIFF.GetExtension());
			Assert.Equal("", FileType.SCRIPT_Common_File.GetExtension());
		}

		[Fact]
		public void ChecksumsOfKnownInputs()
		{
			var digits = Encoding.ASCII.GetBytes("123456789");
			// 0xCBF43926 is the standard CRC-32 check value for "123456789".
			Assert.Equal(0xCBF43926u, Utils.Compression.CRC.CRCUpdate(0, digits));
			// Feeding the first 4 bytes and then the last 5 gives the same CRC as one call.
			Assert.Equal(0xCBF43926u, Utils.Compression.CRC.CRCUpdate(Utils.Compression.CRC.CRCUpdate(0, digits, 0, 4), digits, 4, 5)); // continued
			// Adler-32 starts from 1.
			Assert.Equal(0x11E60398u, Utils.Compression.CRC.Adler32(1, Encoding.ASCII.GetBytes("Wikipedia"), 0, 9));
		}

		[Fact]
		public void ZlibStreamAndFlatedBase64RoundTrip()
		{
			var data = Encoding.UTF8.GetBytes(new string('x', 1000) + "tail");
			var ms = new MemoryStream();
			// Zlib framing is a 2-byte header, deflate data and a 4-byte big-endian Adler-32
			// trailer.
			Assert.True(Utils.ZlibHelper.WriteZlibStream(new BinaryStream(ms), data, 0, data.Length));
			var z = ms.ToArray();
			Assert.True(Utils.ZlibHelper.IsZLibHeaderValid(z[0], z[1]));
			uint adler = (uint)(z[z.Length - 4] << 24 | z[z.Length - 3] << 16 | z[z.Length - 2] << 8 | z[z.Length - 1]);
			Assert.Equal(Utils.Compression.CRC.Adler32(1, data, 0, data.Length), adler); // big-endian trailer
			var back = new MemoryStream();
			// Skipping the 2 header bytes and the 4 trailer bytes leaves raw deflate, which
			// DeflateStream expects.
			using (var d = new DeflateStream(new MemoryStream(z, 2, z.Length - 6), CompressionMode.Decompress))
				d.CopyTo(back);
			Assert.Equal(data, back.ToArray());

			Assert.True(Utils.Compression.FlatedBase64.Encode(data, out string text));
			var decoded = new MemoryStream();
			Assert.True(Utils.Compression.FlatedBase64.Decode(text, decoded));
			Assert.Equal(data, decoded.ToArray());
		}

		[Fact]
		public void StringTrimsReplacesAndMatchesWildcards()
		{
			Assert.Equal("Watermark", "Tp_Watermark".TrimStart("tp_", true, StringComparison.OrdinalIgnoreCase));
			// One trailing comma is removed by default, but all of them when the second argument
			// is false.
			Assert.Equal("1,2,", "1,2,,".TrimEnd(","));
			Assert.Equal("1,2", "1,2,,".TrimEnd(",", false));
			// Ordinal comparison is case-sensitive, so "%app%" does not match "%APP%".
			Assert.Equal("x%app%", StringExtensions.Replace("x%app%", "%APP%", "TorlaRia", StringComparison.Ordinal));
			Assert.Equal("xTorlaRia", StringExtensions.Replace("x%app%", "%APP%", "TorlaRia", StringComparison.OrdinalIgnoreCase));
			// The brackets and everything between them are removed.
			Assert.Equal("ab", "<p>a</p><br>b".ReplaceBetween('<', '>', ""));
			Assert.Equal("Rule 1", "x='Rule 1' y".Between("'", "'"));
			// Markup characters are escaped, and the control character is dropped.
			Assert.Equal("a &lt;b&gt; &amp;", "a <b> &\u0001".ToSafeXmlElementString());

			Assert.True("Report.PDF".IsMatchFilenameWithWildCards("*.pdf"));
			// The extra true makes the match case-sensitive.
			Assert.False("Report.PDF".IsMatchFilenameWithWildCards("*.pdf", true));
			Assert.True("noext".IsMatchFilenameWithWildCards("*.*"));
			// The pattern must match up to the end, so the last extension decides.
			Assert.False("a.pdf.txt".IsMatchFilenameWithWildCards("*.pdf"));
			// The text match spans lines, ignores case, and ? stands for exactly one character.
			Assert.True("line1\nfind me\nline3".IsMatchTextWithWildCards("*FIND ?E*"));
		}

		[Fact]
		public void StreamReadsWhatWasWritten()
		{
			var ms = new MemoryStream();
			// Pair takes 8 bytes; "été" is 5 UTF-8 bytes, so the string starts at position 8.
			ms.WriteStruct(new Pair { a = 0x11223344, b = 7 });
			ms.Write(Encoding.UTF8.GetBytes("\u00e9t\u00e9"), 0, 5);
			Assert.True(ms.TrySetPos(0));
			Assert.Equal(7u, ms.ReadStruct<Pair>().b);
			Assert.True(ms.TrySetPos(0));
			uint v = 0;
			Assert.True(ms.ReadUInt32(ref v));
			// v holds field a as written; Swab reverses its byte order.
			Assert.Equal(0x44332211u, v.Swab());
			Assert.True(ms.TrySetPos(8));
			Assert.Equal("\u00e9t\u00e9", ms.ReadUtf8String(5));
			// All 13 bytes have been read, so another UInt32 cannot be read.
			Assert.False(ms.ReadUInt32(ref v)); // at the end
			Assert.False(ms.TrySetPos(ms.Length + 1));
		}

		[Fact]
		public void PixmapConvertsRgbToGrayAndBlackAndWhite()
		{
			var rgb = new byte[] { 255, 255, 255, 0, 0, 0, 0, 0, 255, 0, 0, 0 }; // white, black, red (B,G,R), padding
			// Pinned so the pointer passed to the pixmaps stays valid; it is freed in finally.
			var h = System.Runtime.InteropServices.GCHandle.Alloc(rgb, System.Runtime.InteropServices.GCHandleType.Pinned);
			try
			{
				// Both pixmaps are 3 × 1 RGB24 over the same pinned buffer.
				using (var mp = new Utils.Gfx.MemoryPixmap(h.AddrOfPinnedObject(), true, Utils.Gfx.PixelType.RGB24, 3, 1, -1, null))
				using (var bw = new Utils.Gfx.MemoryPixmap(h.AddrOfPinnedObject(), true, Utils.Gfx.PixelType.RGB24, 3, 1, -1, null))
				{
					Assert.Equal(RC.OK, mp.ConvertColorspace(out _, Utils.Gfx.PixelType.Gray8, 8, 256, 32639, true, false, false, false, false));
					var gray = new byte[3];
					System.Runtime.InteropServices.Marshal.Copy(mp.Scan0, gray, 0, 3);
					// 76 is red's luminance share, about 0.299 × 255.
					Assert.Equal(new byte[] { 255, 0, 76 }, gray);
					Assert.Equal(RC.OK, bw.ConvertColorspace(out _, Utils.Gfx.PixelType.BW, 8, 256, 32639, true, false, false, false, false));
					// BW packs one bit per pixel, starting at the high bit, so 0x80 means only the
					// first pixel is set.
					Assert.Equal(0x80, System.Runtime.InteropServices.Marshal.ReadByte(bw.Scan0)); // only white is set
					// Converting BW back to RGB24 is reported as RC.UnsupportedFeature, with a log
					// message.
					Assert.Equal(RC.UnsupportedFeature, bw.ConvertColorspace(out string log, Utils.Gfx.PixelType.RGB24, 8, 256, 32639, true, false, false, false, false));
					Assert.NotNull(log);
				}
			}
			finally
			{
				h.Free();
			}
		}

		/// <summary>
		/// Two uints, 8 bytes, read and written as one block by WriteStruct and ReadStruct.
		/// </summary>
		private struct Pair
		{
			public uint a;
			public uint b;
		}
	}
}

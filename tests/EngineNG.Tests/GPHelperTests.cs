/*
 * Drives the imaging path of the engine (helperID GPHelper) on TIFF and PNG files the tests write.
 * GetDocInfo gives page counts and sizes, and ConvertFile gives PNG output, sometimes with edit
 * operations. ToPng only builds the exchange struct (split PNG output into a new folder, plus the
 * given edits); each test then calls ConvertFile and opens the files listed in saOutFilesList. The
 * checks cover sizes, pixel colours and page order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using CaldaZa;
using TaskProcessor.Communicator;
using Utils;
using Utils.Gfx;
using Xunit;

namespace CaldaZa.Tests
{
	/// <summary>
	/// The imaging engine (GPInterfaceNET) through CTaskProc and GPHelper, on images the tests make themselves.
	/// </summary>
	public class GPHelperTests : EngineTestBase
	{
		/// <summary>
		/// A minimal uncompressed little-endian RGB TIFF, one page (IFD) per entry, each page filled with its colour.
		/// (System.Drawing under Mono cannot write multi-page TIFF.)
		/// </summary>
		string MakeTiff(string name, params (int w, int h, int dpi, Color c)[] pages)
		{
			string path = Path.Combine(dir, name);
			using (var bw = new BinaryWriter(File.Create(path)))
			{
				// "II" selects little-endian byte order, and 42 is the TIFF magic number.
				bw.Write((byte)'I'); bw.Write((byte)'I'); bw.Write((ushort)42);
				// Remembers where the first-IFD offset is stored, so it can be patched once that
				// IFD's position is known.
				long nextIfdLink = bw.BaseStream.Position;
				bw.Write(0u);
				foreach (var (w, h, dpi, c) in pages)
				{
					// Pixel data comes first; its offset goes into the strip-offset tag.
					uint pixels = (uint)bw.BaseStream.Position;
					for (int i = 0; i < w * h; i++) { bw.Write(c.R); bw.Write(c.G); bw.Write(c.B); }
					// The three BitsPerSample values do not fit in a 4-byte entry, so they are
					// stored here and the tag points to them.
					uint bps = (uint)bw.BaseStream.Position;
					bw.Write((ushort)8); bw.Write((ushort)8); bw.Write((ushort)8);
					// The resolution is a RATIONAL dpi/1; both the X and Y tags point to it.
					uint res = (uint)bw.BaseStream.Position;
					bw.Write((uint)dpi); bw.Write(1u);
					// An IFD must start on a word boundary, so one pad byte is added when the
					// position is odd.
					if (bw.BaseStream.Position % 2 != 0) bw.Write((byte)0);
					uint ifd = (uint)bw.BaseStream.Position;
					// Standard tags in ascending order, as TIFF requires: width, length, bits, no
					// compression, RGB, strip offset, 3 samples, one strip of h rows, strip bytes
					// w·h·3, X and Y resolution, unit inch. Types 3, 4 and 5 are SHORT, LONG and
					// RATIONAL.
					var tags = new (ushort id, ushort type, uint count, uint value)[]
					{
						(256, 4, 1, (uint)w), (257, 4, 1, (uint)h), (258, 3, 3, bps), (259, 3, 1, 1), (262, 3, 1, 2),
						(273, 4, 1, pixels), (277, 3, 1, 3), (278, 4, 1, (uint)h), (279, 4, 1, (uint)(w * h * 3)),
						(282, 5, 1, res), (283, 5, 1, res), (296, 3, 1, 2)
					};
					bw.Write((ushort)tags.Length);
					foreach (var t in tags)
					{
						bw.Write(t.id); bw.Write(t.type); bw.Write(t.count);
						// A single SHORT sits in the first two bytes of the 4-byte value field, so
						// it is padded with a zero ushort.
						if (t.type == 3 && t.count == 1) { bw.Write((ushort)t.value); bw.Write((ushort)0); }
						else bw.Write(t.value);
					}
					// This page's next-IFD slot starts at 0, which ends the chain unless a later
					// page patches it.
					long link = bw.BaseStream.Position;
					bw.Write(0u);
					// Patches the previous link (the header's, for the first page) to point to
					// this IFD, then returns to the end to append the next page.
					bw.Seek((int)nextIfdLink, SeekOrigin.Begin);
					bw.Write(ifd);
					bw.Seek(0, SeekOrigin.End);
					nextIfdLink = link;
				}
			}
			return path;
		}

		/// <summary>A PNG with vertical red, green, blue and white stripes.</summary>
		string MakePng(string name, int w, int h)
		{
			string path = Path.Combine(dir, name);
			using (var bmp = new Bitmap(w, h, PixelFormat.Format24bppRgb))
			{
				using (var g = Graphics.FromImage(bmp))
				{
					var colors = new[] { Color.Red, Color.Green, Color.Blue, Color.White };
					for (int i = 0; i < colors.Length; i++)
						using (var b = new SolidBrush(colors[i]))
							g.FillRectangle(b, i * w / colors.Length, 0, w / colors.Length + 1, h);
				}
				bmp.Save(path, ImageFormat.Png);
			}
			return path;
		}

		ITaskProc.Convert_DataExchange ToPng(string src, string outName, params ITaskProc.CPerPageAction[] edits)
		{
			// Each call gets its own output folder, so the results of separate conversions stay
			// apart.
			string outFolder = Path.Combine(dir, outName);
			Directory.CreateDirectory(outFolder);
			var cd = new ITaskProc.Convert_DataExchange
			{
				sFile = src,
				helperID = ITaskProc.EHelperID.GPHelper,
				SaveSettings = new ITaskProc.CPNGSaveSettings
				{
					sOutFolder = outFolder,
					sPageRange = "all",
					nOverwriteExistingFile = ITaskProc.ExistingFileActions.Overwrite,
					nMultipageMode = ITaskProc.EMultipageMode.Split
				}
			};
			cd.EditOperationsList.AddRange(edits);
			return cd;
		}

		static Size SizeOf(string file)
		{
			// Disposing the image releases its hold on the file before the test folder is removed.
			using (var img = Image.FromFile(file))
			{
				Assert.Equal(ImageFormat.Png.Guid, img.RawFormat.Guid);
				return img.Size;
			}
		}

		[Fact]
		public void ThreePageTiff_GivesPageCountAndSizes_AndConvertsToPngPages()
		{
			// Pixels over dpi give inches: 60 × 40 at 100 dpi is 0.6 × 0.4, and 80 × 80 at 200 dpi
			// is 0.4 × 0.4.
			string tif = MakeTiff("three.tif", (60, 40, 100, Color.Red), (40, 60, 100, Color.Green), (80, 80, 200, Color.Blue));

			var gi = new ITaskProc.GetInfo_DataExchange
			{
				sFile = tif,
				sPageRange = "all",
				helperID = ITaskProc.EHelperID.GPHelper,
				nMode = ITaskProc.EGetInfoMode.GetPages | ITaskProc.EGetInfoMode.GetPageSizes
			};
			Assert.Equal(RC.Success, tp.GetDocInfo(ref gi));
			Assert.Equal(3, gi.nPages);
			Assert.Equal(new[] { 1, 2, 3 }, gi.pageSizesList.Select(p => p.Item1));
			// Inches: pixels over dpi.
			var inches = new[] { new SizeF(0.6f, 0.4f), new SizeF(0.4f, 0.6f), new SizeF(0.4f, 0.4f) };
			for (int i = 0; i < 3; i++)
			{
				Assert.Equal(inches[i].Width, gi.pageSizesList[i].Item2.Width, 3);
				Assert.Equal(inches[i].Height, gi.pageSizesList[i].Item2.Height, 3);
			}

			var cd = ToPng(tif, "pages");
			Assert.Equal(RC.Success, tp.ConvertFile(ref cd));

			var files = cd.saOutFilesList.Select(f => f.m_sFileName).ToList();
			// Three distinct names show that no page overwrote another page's file.
			Assert.Equal(3, files.Distinct().Count());
			var expected = new[] { (new Size(60, 40), Color.Red), (new Size(40, 60), Color.Green), (new Size(80, 80), Color.Blue) };
			for (int i = 0; i < 3; i++)
			{
				// Output files are listed in page order, so file i must have page i's size and
				// colour.
				Assert.Equal(expected[i].Item1, SizeOf(files[i]));
				using (var bmp = new Bitmap(files[i]))
					Assert.Equal(expected[i].Item2.ToArgb(), bmp.GetPixel(10, 10).ToArgb());
			}

			// In reverse order every page still gets its own file, page 1 too.
			cd = ToPng(tif, "reversed");
			((ITaskProc.CSaveSettings)cd.SaveSettings).bReverseOrder = true;
			Assert.Equal(RC.Success, tp.ConvertFile(ref cd));
			// Select is lazy; the bitmaps are opened only when Assert.Equal enumerates them.
			var colors = cd.saOutFilesList.Select(f => { using (var bmp = new Bitmap(f.m_sFileName)) return bmp.GetPixel(10, 10).ToArgb(); });
			Assert.Equal(new[] { Color.Blue, Color.Green, Color.Red }.Select(c => c.ToArgb()), colors);
		}

		[Fact]
		public void Grayscale_GivesEqualRgbChannels()
		{
			string png = MakePng("stripes.png", 80, 20);
			var cd = ToPng(png, "gray", new ITaskProc.CPageGrayscale());
			((ITaskProc.CPNGSaveSettings)cd.SaveSettings).ps.PixelType = PixelType.RGB24;

			Assert.Equal(RC.Success, tp.ConvertFile(ref cd));

			string outFile = Assert.Single(cd.saOutFilesList).m_sFileName;
			// Collects the distinct grey values, to prove the stripes were not flattened into one
			// level.
			var levels = new HashSet<int>();
			using (var bmp = new Bitmap(outFile))
			{
				Assert.Equal(new Size(80, 20), bmp.Size);
				for (int y = 0; y < bmp.Height; y++)
					for (int x = 0; x < bmp.Width; x++)
					{
						Color c = bmp.GetPixel(x, y);
						// A grey pixel has R = G = B; output is forced to RGB24 so there are three
						// channels to compare.
						Assert.True(c.R == c.G && c.G == c.B, $"pixel ({x},{y}) is {c}");
						levels.Add(c.R);
					}
			}
			// Still four stripes of different grey, not one flat colour.
			Assert.True(levels.Count >= 4, "grey levels: " + string.Join(",", levels));
		}

		[Theory]
		[InlineData(FitMode.PRESERVE_ASPECT_FIT, 120, 60)]
		[InlineData(FitMode.PRESERVE_ASPECT_FIT_PAD, 120, 120)]
		[InlineData(FitMode.PRESERVE_ASPECT_DONT_SCALE, 120, 120)]
		// With nozoom an image is still made smaller to fit, and a fill by the width is not enlarged.
		[InlineData(FitMode.PRESERVE_ASPECT_FIT, 200, 100, true)]
		[InlineData(FitMode.PRESERVE_ASPECT_FILL, 300, 150, true)]
		public void Resize_GivesTheAskedSize(FitMode mode, int w, int h, bool nozoom = false)
		{
			// Source 300 × 150. Into 120 × 120, FIT scales by 0.4 to 120 × 60, while FIT_PAD and
			// DONT_SCALE give the full 120 × 120 canvas.
			string png = MakePng("wide.png", 300, 150);
			// Into 400 × 100, FIT scales by min(1.33, 0.67) to 200 × 100; FILL would scale by 1.33
			// up to 400 × 200, but nozoom keeps it at 300 × 150.
			var resize = new ITaskProc.CPageResize
			{
				tpobj = nozoom ? new Tp_Scale { units = Measurement.Unit.Pixel, width = 400, height = 100, fitMode = mode, nozoom = true }
					: new Tp_Scale { units = Measurement.Unit.Pixel, width = 120, height = 120, fitMode = mode }
			};
			var cd = ToPng(png, "resized", resize);

			Assert.Equal(RC.Success, tp.ConvertFile(ref cd));

			Assert.Equal(new Size(w, h), SizeOf(Assert.Single(cd.saOutFilesList).m_sFileName));
		}

		[Fact]
		public void UnreadableFile_GivesImageLoadError()
		{
			string bad = Path.Combine(dir, "broken.png");
			// The bytes begin like a PNG signature and then break off, so loading fails after the
			// format is recognised.
			File.WriteAllBytes(bad, new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 1, 2, 3, 4, 5, 6, 7, 8 });
			var cd = ToPng(bad, "none");

			// The load failure comes back as RC.EC_GPI_IMGLOAD, and no output is listed.
			Assert.Equal(RC.EC_GPI_IMGLOAD, tp.ConvertFile(ref cd));
			Assert.Empty(cd.saOutFilesList);
		}
	}
}

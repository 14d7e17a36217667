using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using TaskProcessor.Communicator;
using Utils;
using Xunit;

namespace TaskLauncher.Tests
{
	/// <summary> Conversions with the output settings the Convert2Any action sends ([Convert], [OutFormat_Pdf]). </summary>
	public class ConvertSettingsTests : TaskLauncherTestBase
	{
		IniFile ConvertToPdf(string pdf)
		{
			RC rc = tp.ConvertFile(new FileSource(pdf), Path.Combine(dir, "out"), FileType.Pdf, out IniFile result);
			Assert.True(rc == RC.Success, result.ToString());
			return result;
		}

		static int Pages(string pdf)
		{
			using (var doc = UglyToad.PdfPig.PdfDocument.Open(pdf))
				return doc.NumberOfPages;
		}

		/// <summary> {*SrcFilePages} of an output name template ("Source file pages") is the source's page count: it was empty for one PDF made, the written pages' count for PNG pages. </summary>
		[Fact]
		public void Convert_NameTemplateGivesSourcePages()
		{
			var pdf = MakePdf("five.pdf", Color.Red, Color.Red, Color.Red, Color.Red, Color.Red);
			var s = new IniFile();
			s.SetString(Converter.IniSection_Convert, "OutFileNameTemplate", "{*SrcFileName} of {*SrcFilePages}{*SrcFileMPageNo}.{*DstFileExt}");
			tp.LoadConvertSetting(s, Converter.IniSection_Convert);
			Assert.Equal("five of 5.pdf", Path.GetFileName(ConvertToPdf(pdf).GetString("Result", "F_0")));
			tp.pageRange = "2-3";
			RC rc = tp.ConvertFile(new FileSource(pdf), Path.Combine(dir, "png"), FileType.Png, out IniFile result);
			Assert.True(rc == RC.Success, result.ToString());
			Assert.Equal("five of 5-3.png", Path.GetFileName(result.GetString("Result", "F_1")));
		}

		/// <summary> A PDF of the objects given (object 1 the catalog), written by hand for what the test PDFs lack (annotations, text without font files). </summary>
		string RawPdf(string name, params string[] objs)
		{
			var pdf = new System.Text.StringBuilder("%PDF-1.4\n");
			var offsets = objs.Select((o, i) => { int at = pdf.Length; pdf.Append($"{i + 1} 0 obj\n{o}\nendobj\n"); return at; }).ToList();
			int xref = pdf.Length;
			pdf.Append($"xref\n0 {objs.Length + 1}\n0000000000 65535 f \n" + string.Concat(offsets.Select(o => $"{o:D10} 00000 n \n")) + $"trailer\n<</Size {objs.Length + 1}/Root 1 0 R>>\nstartxref\n{xref}\n%%EOF\n");
			var path = Path.Combine(dir, name);
			File.WriteAllText(path, pdf.ToString());
			return path;
		}

		/// <summary> The text of a page turned by 90 degrees (Filter by file contents; it came out empty: the page was bounded as shown). </summary>
		[Fact]
		public void Convert_TextOfATurnedPage()
		{
			var pdf = RawPdf("turned.pdf", "<</Type/Catalog/Pages 2 0 R>>", "<</Type/Pages/Kids[3 0 R]/Count 1>>",
				"<</Type/Page/Parent 2 0 R/MediaBox[0 0 595 842]/Rotate 90/Resources<</Font<</F1 5 0 R>>>>/Contents 4 0 R>>",
				"<</Length 43>>\nstream\nBT /F1 24 Tf 50 750 Td (Turned words) Tj ET\nendstream", "<</Type/Font/Subtype/Type1/BaseFont/Helvetica>>");
			Assert.Equal(RC.Success, tp.ConvertFile(new FileSource(pdf), Path.Combine(dir, "txt"), FileType.Text, out IniFile result));
			Assert.Contains("Turned words", File.ReadAllText(result.GetString("Result", "F_0")));
		}

		/// <summary> The loading settings of the dialogs ([Additional], read by no code): "PDF: draw annotations" off leaves a red square annotation out of the page image. </summary>
		[Fact]
		public void Convert_TakesLoadingSettings()
		{
			var path = RawPdf("annot.pdf", "<</Type/Catalog/Pages 2 0 R>>", "<</Type/Pages/Kids[3 0 R]/Count 1>>",
				"<</Type/Page/Parent 2 0 R/MediaBox[0 0 200 200]/Annots[4 0 R]>>",
				"<</Type/Annot/Subtype/Square/Rect[0 0 200 200]/C[1 0 0]/AP<</N 5 0 R>>>>",
				"<</Type/XObject/Subtype/Form/BBox[0 0 200 200]/Length 27>>\nstream\n1 0 0 rg 0 0 200 200 re f\nendstream");
			var cfg = new IniFile();
			cfg.SetBool("Additional", "PDF.DrawAnnotations", false);
			tp.LoadAdditionalSettings(cfg);
			Assert.Equal(RC.Success, tp.ConvertFile(new FileSource(path), Path.Combine(dir, "png"), FileType.Png, out IniFile result));
			using (var bmp = new Bitmap(result.GetString("Result", "F_0")))
				Assert.Equal(255, bmp.GetPixel(bmp.Width / 2, bmp.Height / 2).G);
		}

		/// <summary> 2Pdf's "Grayscale" ([Convert] Grayscale, read by no code): a red page comes out gray. </summary>
		[Fact]
		public void Convert_GrayscalePdf()
		{
			var cfg = new IniFile();
			cfg.SetBool("Convert", "Grayscale", true);
			tp.LoadConvertSetting(cfg, "Convert");
			var gray = ConvertToPdf(MakePdf("red.pdf", Color.Red)).GetString("Result", "F_0");
			tp.LoadConvertSetting(new IniFile(), "Convert");
			Assert.Equal(RC.Success, tp.ConvertFile(new FileSource(gray), Path.Combine(dir, "png"), FileType.Png, out IniFile result));
			using (var bmp = new Bitmap(result.GetString("Result", "F_0")))
			{
				var px = bmp.GetPixel(bmp.Width / 2, bmp.Height / 2);
				Assert.True(px.R == px.G && px.G == px.B && px.R < 200, px.ToString());
			}
		}

		/// <summary> Pages to PNG with "skip existing files": a page whose file is there is skipped, the next ones are written (they were not). </summary>
		[Fact]
		public void Convert_SkipsExistingPageFilesOnly()
		{
			var outFolder = Path.Combine(dir, "png");
			Directory.CreateDirectory(outFolder);
			File.WriteAllText(Path.Combine(outFolder, "two-1.png"), "old");
			tp.existingFileActions = ExistingFileMode.Skip;
			RC rc = tp.ConvertFile(new FileSource(MakePdf("two.pdf", Color.Red, Color.Blue)), outFolder, FileType.Png, out IniFile result);
			Assert.True(rc == RC.Success, result.ToString());
			Assert.Equal("old", File.ReadAllText(Path.Combine(outFolder, "two-1.png")));
			Assert.True(File.Exists(Path.Combine(outFolder, "two-2.png")));
		}

		/// <summary> A page range wholly past the last page is an error (the whole document came out). </summary>
		[Fact]
		public void Convert_RangePastTheEndFails()
		{
			tp.pageRange = "5";
			RC rc = tp.ConvertFile(new FileSource(MakePdf("three.pdf", Color.Red, Color.Red, Color.Red)), Path.Combine(dir, "out"), FileType.Pdf, out IniFile result);
			Assert.Equal(RC.IllegalPageRange, rc);
		}

		/// <summary>
		/// A page range of the helpers that lay out every page: of a text file, as the Filter by file contents sends the pages with its
		/// text, and of a vCard file (with line feeds alone: its pages came out blank): only those pages.
		/// </summary>
		[Fact]
		public void Convert_TextKeepsPageRange()
		{
			var txt = Path.Combine(dir, "lines.txt");
			File.WriteAllLines(txt, Enumerable.Range(1, 100).Select(i => $"line {i}"));
			tp.pageRange = "2";
			using (var doc = UglyToad.PdfPig.PdfDocument.Open(ConvertToPdf(txt).GetString("Result", "F_0")))
			{
				Assert.Equal(1, doc.NumberOfPages);
				Assert.StartsWith("line 67", doc.GetPage(1).Text);
			}
			var vcf = Path.Combine(dir, "cards.vcf");
			File.WriteAllText(vcf, "BEGIN:VCARD\nVERSION:3.0\nFN:Alice Example\nEND:VCARD\nBEGIN:VCARD\nVERSION:3.0\nFN:Bob Example\nEND:VCARD\n");
			using (var doc = UglyToad.PdfPig.PdfDocument.Open(ConvertToPdf(vcf).GetString("Result", "F_0")))
			{
				Assert.Equal(1, doc.NumberOfPages);
				Assert.Contains("Bob", doc.GetPage(1).Text);
			}
		}

		/// <summary> A comic book to PNG (offered, but only TIFF and PDF were written): a file a page of the page range, named as other pages are;
		/// to TIFF, the range's pages (all were written). </summary>
		[Fact]
		public void Convert_ComicBookToPngPages()
		{
			var cbz = Path.Combine(dir, "comic.cbz");
			var colors = new[] { Color.Red, Color.Blue };
			using (var z = ZipFile.Open(cbz, ZipArchiveMode.Create))
				for (int i = 0; i < colors.Length; i++)
					using (var bmp = new Bitmap(40, 60))
					using (var ms = new MemoryStream())
					{
						using (var g = Graphics.FromImage(bmp)) g.Clear(colors[i]);
						bmp.Save(ms, ImageFormat.Png);
						using (var entry = z.CreateEntry($"{i + 1}.png").Open()) ms.WriteTo(entry);
					}
			tp.pageRange = "2";
			RC rc = tp.ConvertFile(new FileSource(cbz), Path.Combine(dir, "png"), FileType.Png, out IniFile result);
			Assert.True(rc == RC.Success, result.ToString());
			Assert.Null(result.GetString("Result", "F_1"));
			Assert.EndsWith("comic-2.png", result.GetString("Result", "F_0"));
			using (var bmp = new Bitmap(result.GetString("Result", "F_0")))
				Assert.Equal(Color.Blue.ToArgb(), bmp.GetPixel(20, 30).ToArgb());
			rc = tp.ConvertFile(new FileSource(cbz), Path.Combine(dir, "tif"), FileType.Tiff, out result);
			Assert.True(rc == RC.Success, result.ToString());
			using (var tif = new Bitmap(result.GetString("Result", "F_0")))
			{
				Assert.Equal(1, tif.GetFrameCount(FrameDimension.Page));
				Assert.Equal(Color.Blue.ToArgb(), tif.GetPixel(20, 30).ToArgb());
			}
		}

		/// <summary> Convert2Any's "Number of pages" split as its action sends it: every SplitStep pages. </summary>
		[Fact]
		public void Convert_SplitsByPageInterval()
		{
			var pdf = MakePdf("seven.pdf", Color.Red, Color.Red, Color.Red, Color.Blue, Color.Blue, Color.Blue, Color.Red);
			tp.S_Pdf.MultipageType = MultipageType.SplittedMultipage;
			tp.S_Pdf.SplitMode = SplitMode.ByPageInterval;
			tp.S_Pdf.SplitStep = 3;
			var result = ConvertToPdf(pdf);
			Assert.Null(result.GetString("Result", "F_3"));
			Assert.Equal(3, Pages(result.GetString("Result", "F_0")));
			Assert.Equal(3, Pages(result.GetString("Result", "F_1")));
			Assert.Equal(1, Pages(result.GetString("Result", "F_2")));
		}

		/// <summary> 2Img's TIFF "split into single pages" (MultipageTIFF2JPG): one TIFF per page. </summary>
		[Fact]
		public void Convert_SplitsTiffIntoSinglePages()
		{
			tp.S_Tiff.MultipageType = MultipageType.MultipageTIFF2JPG;
			RC rc = tp.ConvertFile(new FileSource(MakePdf("two.pdf", Color.Red, Color.Blue)), Path.Combine(dir, "tif"), FileType.Tiff, out IniFile result);
			Assert.True(rc == RC.Success, result.ToString());
			Assert.Null(result.GetString("Result", "F_2"));
			Assert.True(File.Exists(result.GetString("Result", "F_1")), result.ToString());
		}

		/// <summary> 2Img's TIFF "prepend" as Convert2Any sends it: the input to a TIFF of its own, then put before the pages of the TIFF at the target. </summary>
		[Fact]
		public void Convert_PrependsToExistingTiff()
		{
			var outFolder = Path.Combine(dir, "tif");
			tp.ConvertFile(new FileSource(MakePdf("target.pdf", Color.Blue)), outFolder, FileType.Tiff, out IniFile result);
			tp.S_Tiff.MultipageType = MultipageType.CombineToSinglePage;
			tp.S_Tiff.InsertTo = 0;
			tp.ConvertFile(new FileSource(MakePdf("new.pdf", Color.Red, Color.Lime)), Path.Combine(dir, "tmp"), FileType.Tiff, out result);
			tp.S_Tiff.MultipageType = MultipageType.CombineToMultipage;
			tp.S_Tiff.CombineFile = "target.tif";
			RC rc = tp.ConvertFile(new FileSource(result.GetString("Result", "F_0")), outFolder, FileType.Tiff, out result);
			Assert.True(rc == RC.Success, result.ToString());
			using (var tif = new Bitmap(Path.Combine(outFolder, "target.tif")))
			{
				Assert.Equal(3, tif.GetFrameCount(FrameDimension.Page));
				Assert.Equal(Color.Red.ToArgb(), tif.GetPixel(5, 5).ToArgb());
				tif.SelectActiveFrame(FrameDimension.Page, 1);
				Assert.Equal(Color.Lime.ToArgb(), tif.GetPixel(5, 5).ToArgb());
			}
		}

		/// <summary> A two-page PDF to TIFF twice with "overwrite": the second TIFF replaces the first (its pages were appended to it). </summary>
		[Fact]
		public void Convert_TiffOverwritesExistingFile()
		{
			tp.existingFileActions = ExistingFileMode.Overwrite;
			var pdf = MakePdf("two.pdf", Color.Red, Color.Blue);
			IniFile result = null;
			for (int i = 0; i < 2; i++)
				Assert.True(tp.ConvertFile(new FileSource(pdf), Path.Combine(dir, "tif"), FileType.Tiff, out result) == RC.Success, result.ToString());
			using (var tif = new Bitmap(result.GetString("Result", "F_0")))
				Assert.Equal(2, tif.GetFrameCount(FrameDimension.Page));
		}

		/// <summary> Convert2Any's first step of "combine into one multipage PDF": each input to one file of its own. </summary>
		[Fact]
		public void Convert_CombineToSinglePageKeepsPagesTogether()
		{
			tp.S_Pdf.MultipageType = MultipageType.CombineToSinglePage;
			var result = ConvertToPdf(MakePdf("two.pdf", Color.Red, Color.Blue));
			Assert.Null(result.GetString("Result", "F_1"));
			Assert.Equal(2, Pages(result.GetString("Result", "F_0")));
		}

		/// <summary> The 2Img dialog's rasterization resolution ([General] RasterizationResolution): a 200 pt wide page at 72 dpi. </summary>
		[Fact]
		public void Convert_RendersAtRasterizationResolution()
		{
			var cfg = new IniFile();
			cfg.SetInt("General", "RasterizationResolution", 72);
			tp.LoadCommunicatorSetting(cfg, "General", true);
			RC rc = tp.ConvertFile(new FileSource(MakePdf("page.pdf", Color.Red)), Path.Combine(dir, "png"), FileType.Png, out IniFile result);
			Assert.True(rc == RC.Success, result.ToString());
			using (var bmp = new Bitmap(result.GetString("Result", "F_0")))
				Assert.Equal(200, bmp.Width);
			// its "Resize output image" in pixels makes that many pixels (they were taken at 300 dpi: 24 x 36)
			new Tp_Scale { fitMode = FitMode.Stretch, width = 100, height = 150 }.Set(tp.EditOperSettings, "EditOper_100_PageResize");
			Assert.Equal(RC.Success, tp.ConvertFile(new FileSource(MakePdf("small.pdf", Color.Red)), Path.Combine(dir, "resized"), FileType.Png, out result));
			using (var bmp = new Bitmap(result.GetString("Result", "F_0")))
				Assert.Equal((100, 150), (bmp.Width, bmp.Height));
		}

		/// <summary>
		/// PNG and JPEG pages record the render resolution (pHYs, JFIF density); a gray JPEG is gray; so does AsposePDF's TIFF
		/// (PDFium disabled), and a BMP made of the PNG (11811 pixels per metre).
		/// </summary>
		[Fact]
		public void Convert_RasterPagesRecordResolution()
		{
			var pdf = MakePdf("page.pdf", Color.Red);
			tp.S_Jpeg.PixelType = Utils.Gfx.PixelType.Gray8;
			IniFile png = null;
			foreach (var ft in new[] { FileType.Png, FileType.Jpeg, FileType.Tiff })
			{
				if (ft == FileType.Tiff)
					tp.disabledHelpers.Add((HelperId)30);   // PatagamesPdfium
				RC rc = tp.ConvertFile(new FileSource(pdf), Path.Combine(dir, "out"), ft, out IniFile result);
				Assert.True(rc == RC.Success, result.ToString());
				using (var bmp = new Bitmap(result.GetString("Result", "F_0")))
				{
					Assert.Equal(300, bmp.HorizontalResolution, 0);
					Assert.Equal(ft == FileType.Jpeg ? PixelFormat.Format8bppIndexed : PixelFormat.Format24bppRgb, bmp.PixelFormat);
				}
				png = png ?? result;
			}
			tp.ConvertFile(new FileSource(png.GetString("Result", "F_0")), Path.Combine(dir, "bmp"), FileType.Bmp, out IniFile bmpResult);
			Assert.Equal(11811, System.BitConverter.ToInt32(File.ReadAllBytes(bmpResult.GetString("Result", "F_0")), 38));
		}

		[Fact]
		public void Convert_RasterizesPdfPages()
		{
			var pdf = MakePdf("vector.pdf", Color.Red);
			tp.S_Pdf.Rasterize = true;
			using (var doc = UglyToad.PdfPig.PdfDocument.Open(ConvertToPdf(pdf).GetString("Result", "F_0")))
				Assert.NotEmpty(doc.GetPage(1).GetImages());
		}

		/// <summary> The 2Pdf dialog's PDF/A ([OutFormat_Pdf] FileFormat): the file made claims PDF/A-1b in its XMP metadata. </summary>
		[Fact]
		public void Convert_WritesPdfAFileFormat()
		{
			tp.S_Pdf.FileFormat = Utils.FileFormat.PDF.Format.PDF_A_1B;
			var pdf = File.ReadAllText(ConvertToPdf(MakePdf("a.pdf", Color.Red)).GetString("Result", "F_0"), System.Text.Encoding.GetEncoding(28591));
			Assert.Contains("<pdfaid:part>1</pdfaid:part><pdfaid:conformance>B<", pdf);
		}

		/// <summary> convert2Xps (ABCpdf's XPS here): the page's ImageBrush shows the whole page image (Viewbox in the PNG's pixels); it took the page size, which showed the top-left part enlarged. </summary>
		[Fact]
		public void Convert_XpsPageShowsWholePageImage()
		{
			tp.useABC = true;
			RC rc = tp.ConvertFile(new FileSource(MakePdf("page.pdf", Color.Red)), Path.Combine(dir, "xps"), FileType.Xps, out IniFile result);
			Assert.True(rc == RC.Success, result.ToString());
			using (var zip = ZipFile.OpenRead(result.GetString("Result", "F_0")))
			using (var ms = new MemoryStream())
			{
				zip.GetEntry("Documents/1/Resources/Images/1.png").Open().CopyTo(ms);
				using (var png = new Bitmap(ms))
					Assert.Contains($"Viewbox=\"0,0,{png.Width},{png.Height}\"", new StreamReader(zip.GetEntry("Documents/1/Pages/1.fpage").Open()).ReadToEnd());
			}
		}

		/// <summary> The Convert dialogs' "Remove blank pages" ([Convert] RemoveBlankPages): the white page is left out. </summary>
		[Fact]
		public void Convert_RemovesBlankPages()
		{
			var cfg = new IniFile();
			cfg.SetBool("Convert", "RemoveBlankPages", true);
			tp.LoadConvertSetting(cfg, "Convert");
			Assert.Equal(2, Pages(ConvertToPdf(MakePdf("blank.pdf", Color.Red, Color.White, Color.Blue)).GetString("Result", "F_0")));
		}

		[Fact]
		public void Convert_NamesFilesByConvertTemplate()
		{
			var cfg = new IniFile();
			cfg.SetString("Convert", "OutFileNameTemplate", "{*SrcFileName}_converted.{*DstFileExt}");
			tp.LoadConvertSetting(cfg, "Convert");
			var result = ConvertToPdf(MakePdf("doc.pdf", Color.Red));
			Assert.Equal("doc_converted.pdf", Path.GetFileName(result.GetString("Result", "F_0")));
		}

		/// <summary> [FileInfo] FileExtAliases ("dat=csv" of the Convert dialogs): the file converts as the aliased type and keeps its name. </summary>
		[Fact]
		public void Convert_FileExtAliasReadsTheFileAsThatType()
		{
			var dat = Path.Combine(dir, "data.dat");
			File.WriteAllText(dat, "Name;Qty\r\nBolt;12\r\nNut;40\r\n");
			var fileInfo = new IniFile();
			fileInfo.SetStringList("FileInfo", "FileExtAliases", new List<string> { "dat=csv" });
			tp.LoadFileInfoSetting(fileInfo, "FileInfo", null);
			RC rc = tp.ConvertFile(new FileSource(dat), Path.Combine(dir, "out"), FileType.XlsX, out IniFile result);
			Assert.True(rc == RC.Success, result.ToString());
			var xlsx = result.GetString("Result", "F_0");
			Assert.Equal("data.xlsx", Path.GetFileName(xlsx));
			using (var zip = ZipFile.OpenRead(xlsx))
			{
				var xml = string.Concat(zip.Entries.Where(e => e.FullName.StartsWith("xl/")).Select(e => new StreamReader(e.Open()).ReadToEnd()));
				// the CSV helper splits the columns (read as text, "Bolt;12" stays one cell)
				Assert.Contains(">Bolt<", xml);
				Assert.Contains("<v>40</v>", xml);
			}
		}

		/// <summary> Convert2Any's "combine into one file" with an output password: each input is made in a temp folder with DstPwd, then appended to CombineFile (it failed with WrongPassword). </summary>
		[Fact]
		public void Convert_CombinesWithPassword()
		{
			tp.dstPwd = "pw";
			foreach (var n in new[] { "a", "b" })
			{
				tp.S_Pdf.MultipageType = MultipageType.CombineToSinglePage;
				tp.S_Pdf.CombineFile = null;
				RC rc = tp.ConvertFile(new FileSource(MakePdf(n + ".pdf", Color.Red, Color.Blue)), Path.Combine(dir, "tmp"), FileType.Pdf, out IniFile result);
				Assert.True(rc == RC.Success, result.ToString());
				tp.S_Pdf.MultipageType = MultipageType.CombineToMultipage;
				tp.S_Pdf.CombineFile = "all.pdf";
				ConvertToPdf(result.GetString("Result", "F_0"));
			}
			using (var doc = UglyToad.PdfPig.PdfDocument.Open(Path.Combine(dir, "out", "all.pdf"), new UglyToad.PdfPig.ParsingOptions { Password = "pw" }))
				Assert.Equal(4, doc.NumberOfPages);
		}
	}
}

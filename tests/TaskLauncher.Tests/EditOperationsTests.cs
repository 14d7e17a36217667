using System;
using System.Drawing;
using System.IO;
using TaskProcessor.Communicator;
using Utils;
using Xunit;

namespace TaskLauncher.Tests
{
	/// <summary> Conversions with the edit operations the actions send (EditOper_n_… sections, [OutFormat_Pdf] CombineFile). </summary>
	public class EditOperationsTests : TaskLauncherTestBase
	{
		/// <summary> Converts pdf to PDF with the request's edit operations; the pages' sizes of the file made. </summary>
		(double w, double h)[] ConvertPdf(string pdf)
		{
			RC rc = tp.ConvertFile(new FileSource(pdf), Path.Combine(dir, "out"), FileType.Pdf, out IniFile result);
			Assert.True(rc == RC.Success, result.ToString());
			using (var doc = UglyToad.PdfPig.PdfDocument.Open(result.GetString("Result", "F_0")))
			{
				var sizes = new (double, double)[doc.NumberOfPages];
				for (int i = 0; i < sizes.Length; i++)
					sizes[i] = (doc.GetPage(i + 1).Width, doc.GetPage(i + 1).Height);
				return sizes;
			}
		}

		/// <summary> A text watermark on a text file kept as text (Watermark's "keep the format"): its macros are expanded (they came out as written). </summary>
		[Fact]
		public void Convert_TextWatermarkOnTextFile()
		{
			var txt = Path.Combine(dir, "note.txt");
			File.WriteAllText(txt, "body");
			new Tp_TextWatermark { template = "from {*SrcFileName}", pageRange = "all" }.Set(tp.EditOperSettings, EditOperationsHelper.MakeSectionName(0, ProcId.AddTextWatermark));
			RC rc = tp.ConvertFile(new FileSource(txt), Path.Combine(dir, "out"), FileType.SCRIPT_Common_File, out IniFile result);
			Assert.True(rc == RC.Success, result.ToString());
			Assert.StartsWith("from note", File.ReadAllText(result.GetString("Result", "F_0")));
		}

		/// <summary> An image keeps its pixels through an edit (Watermark's "keep the format"; it was rendered at 300 dpi, 3 times as large), and turns by any angle. </summary>
		[Fact]
		public void Convert_ImageKeepsItsPixelsAndTurnsByAnyAngle()
		{
			var png = Path.Combine(dir, "scan.png");
			using (var bmp = new Bitmap(400, 300))
			{
				bmp.SetResolution(100, 100);
				using (var g = Graphics.FromImage(bmp)) g.Clear(Color.White);
				bmp.Save(png, System.Drawing.Imaging.ImageFormat.Png);
			}
			new Tp_TextWatermark { template = "X", pageRange = "all" }.Set(tp.EditOperSettings, EditOperationsHelper.MakeSectionName(0, ProcId.AddTextWatermark));
			RC rc = tp.ConvertFile(new FileSource(png), Path.Combine(dir, "out"), FileType.SCRIPT_Common_Raster, out IniFile result);
			Assert.True(rc == RC.Success, result.ToString());
			using (var img = new Bitmap(result.GetString("Result", "F_0")))
				Assert.Equal((400, 300), (img.Width, img.Height));
			// turned by 30 degrees (Edit's Rotate of an image: it came out unturned): the bounds of the turned image
			tp.EditOperSettings = new IniFile();
			new Tp_RotatePages { angle = 30 }.Set(tp.EditOperSettings, EditOperationsHelper.MakeSectionName(0, ProcId.Rotate));
			Assert.Equal(RC.Success, tp.ConvertFile(new FileSource(png), Path.Combine(dir, "turned"), FileType.SCRIPT_Common_Raster, out result));
			using (var img = new Bitmap(result.GetString("Result", "F_0")))
				Assert.True(Math.Abs(img.Width - 496) <= 1 && Math.Abs(img.Height - 460) <= 1, $"{img.Width}x{img.Height}");
		}

		[Fact]
		public void Convert_CropsMargins()
		{
			var pdf = MakePdf("crop.pdf", Color.Red);
			new Tp_CropSizeto { marginsMode = true, left = 10, top = 20, right = 30, bottom = 40 }
				.Set(tp.EditOperSettings, EditOperationsHelper.MakeSectionName(0, (ProcId)Tp_CropMarginsto.GlobalId));
			Assert.Equal(new[] { (160.0, 240.0) }, ConvertPdf(pdf));
		}

		/// <summary> On a page turned by 90 degrees the margins and the rectangle are those of the page as shown (they were taken on the unturned page: 240 x 160, 50 x 100). </summary>
		[Fact]
		public void Convert_CropsTurnedPagesAsShown()
		{
			new Tp_RotatePages { angle = 90 }.Set(tp.EditOperSettings, EditOperationsHelper.MakeSectionName(0, ProcId.Rotate));
			new Tp_CropSizeto { marginsMode = true, left = 10, top = 20, right = 30, bottom = 40, pageRange = "1" }.Set(tp.EditOperSettings, EditOperationsHelper.MakeSectionName(1, (ProcId)Tp_CropMarginsto.GlobalId));
			new Tp_CropSizeto { left = 0, top = 0, width = 100, height = 50, pageRange = "2" }.Set(tp.EditOperSettings, EditOperationsHelper.MakeSectionName(2, (ProcId)Tp_CropSizeto.GlobalId));
			Assert.Equal(new[] { (260.0, 140.0), (100.0, 50.0) }, System.Linq.Enumerable.Select(ConvertPdf(MakePdf("turned.pdf", Color.Red, Color.Red)), s => (System.Math.Round(s.w), System.Math.Round(s.h))));
		}

		/// <summary> Edit's crop dialog gives the right and bottom margins as width and height (they were dropped: 190 x 280). </summary>
		[Fact]
		public void Convert_CropsMarginsAsTheDialogSets()
		{
			new Tp_CropSizeto { marginsMode = true, left = 10, top = 20, width = 30, height = 40 }.Set(tp.EditOperSettings, EditOperationsHelper.MakeSectionName(0, (ProcId)Tp_CropMarginsto.GlobalId));
			Assert.Equal(new[] { (160.0, 240.0) }, ConvertPdf(MakePdf("margins.pdf", Color.Red)));
		}

		/// <summary> By percent, and in pixels at the dialog's resolution (its Dpi was not sent for pixels), keeping the aspect ratio. </summary>
		[Fact]
		public void Convert_ResizesPages()
		{
			var pdf = MakePdf("resize.pdf", Color.Red, Color.Red);
			new Tp_Scale { units = Measurement.Unit.Percent, width = 50, height = 50, pageRange = "1" }.Set(tp.EditOperSettings, "EditOper_100_PageResize");
			new Tp_Scale { units = Measurement.Unit.Pixel, width = 600, height = 800, dpi = 100, pageRange = "2" }.Set(tp.EditOperSettings, "EditOper_101_PageResize");
			var sizes = ConvertPdf(pdf);
			Assert.Equal(new[] { (100.0, 150.0), (384.0, 576.0) }, System.Linq.Enumerable.Select(sizes, s => (System.Math.Round(s.w), System.Math.Round(s.h))));
		}

		/// <summary> 2Img's "Fit rectangle" keeps the image inside the rectangle (it was padded as "Thumbnail" is): 400 x 200 into 100 x 100. </summary>
		[Fact]
		public void Convert_FitsImageToRectangle()
		{
			var png = Path.Combine(dir, "wide.png");
			using (var bmp = new Bitmap(400, 200))
				bmp.Save(png, System.Drawing.Imaging.ImageFormat.Png);
			new Tp_Scale { units = Measurement.Unit.Pixel, width = 100, height = 100, fitMode = FitMode.FitToRectangle }.Set(tp.EditOperSettings, "EditOper_100_PageResize");
			Assert.Equal(RC.Success, tp.ConvertFile(new FileSource(png), Path.Combine(dir, "out"), FileType.Png, out IniFile result));
			using (var img = new Bitmap(result.GetString("Result", "F_0")))
				Assert.Equal((100, 50), (img.Width, img.Height));
		}

		/// <summary> {*SrcFileFolderName} of a working copy names the folder the document came from ([Query] OriginalFilepath; it named the copy's),
		/// while {*SrcFileDate} reads the copy, a text file's too (its helper read the moved original: no date). </summary>
		[Fact]
		public void Convert_WatermarkNamesTheSourceFolder()
		{
			Directory.CreateDirectory(Path.Combine(dir, "prc", "7"));
			new Tp_TextWatermark { template = "N={*SrcFileFolderName} D={*SrcFileDate}", pageRange = "all" }.Set(tp.EditOperSettings, EditOperationsHelper.MakeSectionName(0, ProcId.AddTextWatermark));
			foreach (var ext in new[] { "pdf", "txt" })
			{
				var copy = ext == "pdf" ? MakePdf(Path.Combine("prc", "7", "doc.pdf"), Color.White) : Path.Combine(dir, "prc", "7", "doc.txt");
				if (ext == "txt")
					File.WriteAllText(copy, "body");
				RC rc = tp.ConvertFile(new FileSource(copy, Path.Combine(dir, "hot", "sub", "doc." + ext)), Path.Combine(dir, ext), FileType.Pdf, out IniFile result);
				Assert.True(rc == RC.Success, result.ToString());
				using (var doc = UglyToad.PdfPig.PdfDocument.Open(result.GetString("Result", "F_0")))
					Assert.Equal("N=subD=" + File.GetLastWriteTime(copy).ToString("yyyy-MM-dd") + (ext == "txt" ? "body" : ""), doc.GetPage(1).Text.Replace(" ", ""));
			}
		}

		/// <summary> Edit's Resize with "Keep aspect ratio" off (fit mode -1) stretches the page's content to the size (it kept the content's size). </summary>
		[Fact]
		public void Convert_ResizeWithoutAspectStretches()
		{
			new Tp_Scale { units = Measurement.Unit.Point, width = 400, height = 300, fitMode = FitMode.None }.Set(tp.EditOperSettings, EditOperationsHelper.MakeSectionName(0, ProcId.fmExec_scale));
			RC rc = tp.ConvertFile(new FileSource(MakePdf("stretch.pdf", Color.Red)), Path.Combine(dir, "png"), FileType.Png, out IniFile result);
			Assert.True(rc == RC.Success, result.ToString());
			using (var bmp = new Bitmap(result.GetString("Result", "F_0")))
				Assert.True(bmp.GetPixel(bmp.Width - 5, 5).R > 200 && bmp.GetPixel(bmp.Width - 5, 5).G < 50);
		}

		/// <summary> The size asked is the size made, as the page is shown: on a portrait page (was turned to its orientation) and on a page rotated to landscape (its rotation was counted twice). </summary>
		[Fact]
		public void Convert_ResizesToOtherOrientation()
		{
			new Tp_RotatePages { angle = 90, pageRange = "2" }.Set(tp.EditOperSettings, EditOperationsHelper.MakeSectionName(0, ProcId.Rotate));
			new Tp_Scale { units = Measurement.Unit.Point, width = 150, height = 100, fitMode = FitMode.Stretch }.Set(tp.EditOperSettings, EditOperationsHelper.MakeSectionName(1, ProcId.PageResize));
			var sizes = ConvertPdf(MakePdf("landscape.pdf", Color.Red, Color.Red));
			Assert.Equal(new[] { (150.0, 100.0), (150.0, 100.0) }, System.Linq.Enumerable.Select(sizes, s => (System.Math.Round(s.w), System.Math.Round(s.h))));
		}

		/// <summary> Rotations add up past 360 (270 + 180 gave an unrotated page); a watermark on even pages leaves the odd ones. </summary>
		[Fact]
		public void Convert_RotatesAndWatermarksEvenPages()
		{
			new Tp_RotatePages { angle = 270 }.Set(tp.EditOperSettings, EditOperationsHelper.MakeSectionName(0, ProcId.Rotate));
			new Tp_RotatePages { angle = 180 }.Set(tp.EditOperSettings, EditOperationsHelper.MakeSectionName(1, ProcId.Rotate));
			new Tp_TextWatermark { template = "EVEN", pageRangeSelection = PageRangeSelection.Even }.Set(tp.EditOperSettings, EditOperationsHelper.MakeSectionName(2, ProcId.AddTextWatermark));
			RC rc = tp.ConvertFile(new FileSource(MakePdf("evenodd.pdf", Color.White, Color.White)), Path.Combine(dir, "out"), FileType.Pdf, out IniFile result);
			Assert.True(rc == RC.Success, result.ToString());
			using (var doc = UglyToad.PdfPig.PdfDocument.Open(result.GetString("Result", "F_0")))
			{
				Assert.Equal(90, doc.GetPage(1).Rotation.Value);
				Assert.Equal("", doc.GetPage(1).Text);
				Assert.Equal("EVEN", doc.GetPage(2).Text);
			}
		}

		/// <summary> An image watermark "as is" (-1) keeps the image's size: 96 pixels at 96 dpi are 72 pt (was the engine's 10 % of the page). </summary>
		[Fact]
		public void Convert_ImageWatermarkAsIs()
		{
			var png = Path.Combine(dir, "logo.png");
			using (var bmp = new Bitmap(96, 48))
			{
				bmp.SetResolution(96, 96);
				bmp.Save(png, System.Drawing.Imaging.ImageFormat.Png);
			}
			new Tp_ImageWatermark { imagePath = png }.Set(tp.EditOperSettings, EditOperationsHelper.MakeSectionName(0, ProcId.AddImageWatermark));
			RC rc = tp.ConvertFile(new FileSource(MakePdf("img.pdf", Color.White)), Path.Combine(dir, "out"), FileType.Pdf, out IniFile result);
			Assert.True(rc == RC.Success, result.ToString());
			using (var doc = UglyToad.PdfPig.PdfDocument.Open(result.GetString("Result", "F_0")))
				Assert.Equal(72, System.Math.Round(System.Linq.Enumerable.Single(doc.GetPage(1).GetImages()).Bounds.Width));
		}

		/// <summary> A file whose helper makes the PDF without the edit operations (HTML: AsposeWords) gets them on the PDF made (they were dropped). </summary>
		[Fact]
		public void Convert_WatermarksHtmlToPdf()
		{
			var html = Path.Combine(dir, "page.html");
			File.WriteAllText(html, "<html><body><p>Body</p></body></html>");
			new Tp_TextWatermark { template = "STAMP" }.Set(tp.EditOperSettings, EditOperationsHelper.MakeSectionName(0, ProcId.AddTextWatermark));
			RC rc = tp.ConvertFile(new FileSource(html), Path.Combine(dir, "out"), FileType.Pdf, out IniFile result);
			Assert.True(rc == RC.Success, result.ToString());
			using (var doc = UglyToad.PdfPig.PdfDocument.Open(result.GetString("Result", "F_0")))
				Assert.Contains("STAMP", doc.GetPage(1).Text);
		}

		/// <summary> A barcode's text in bold (Watermark's barcode dialog) is drawn bold (its font style was not passed). </summary>
		[Fact]
		public void Convert_BarcodeTextBold()
		{
			int Dark(bool bold)
			{
				var b = new Tp_BarcodeWatermark { format = BarcodeFormat.CODE_128, contents = "12345", pureBarcode = false, imageSizePercent = 90 };
				b.font.size = 30;
				b.font.SetBold(bold);
				b.Set(tp.EditOperSettings, EditOperationsHelper.MakeSectionName(0, ProcId.T_AddBarcodeWatermark));
				RC rc = tp.ConvertFile(new FileSource(MakePdf($"bc{bold}.pdf", Color.White)), Path.Combine(dir, $"png{bold}"), FileType.Png, out IniFile result);
				Assert.True(rc == RC.Success, result.ToString());
				int n = 0;
				using (var bmp = new Bitmap(result.GetString("Result", "F_0")))
					for (int y = 0; y < bmp.Height; y++)
						for (int x = 0; x < bmp.Width; x++)
							n += bmp.GetPixel(x, y).R < 128 ? 1 : 0;
				return n;
			}
			Assert.True(Dark(true) > Dark(false));
		}

		[Fact]
		public void Convert_InsertsBlankPages()
		{
			var pdf = MakePdf("blank.pdf", Color.Red, Color.Blue);
			var b = new Tp_InsertBlankPages { insertAfter = true };
			b.pagesToInsert["1"] = new System.Collections.Generic.List<Tp_InsertBlankPages.PageToInsert> { new Tp_InsertBlankPages.PageToInsert(), new Tp_InsertBlankPages.PageToInsert() };
			b.Set(tp.EditOperSettings, EditOperationsHelper.MakeSectionName(0, ProcId.InsertBlankPages));
			Assert.Equal(4, ConvertPdf(pdf).Length);
		}

		[Fact]
		public void Convert_InsertsIntoCombineFile()
		{
			var outFolder = Path.Combine(dir, "out");
			Directory.CreateDirectory(outFolder);
			File.Copy(MakePdf("target.pdf", Color.Red, Color.Red), Path.Combine(outFolder, "target.pdf"));
			var pdf = MakePdf("insert.pdf", Color.Blue);
			tp.S_Pdf.CombineFile = "target.pdf";
			tp.S_Pdf.MultipageType = MultipageType.AppendToSpecifiedPage;
			tp.S_Pdf.InsertTo = 1;
			RC rc = tp.ConvertFile(new FileSource(pdf), outFolder, FileType.Pdf, out IniFile result);
			Assert.True(rc == RC.Success, result.ToString());
			Assert.Equal(Path.Combine(outFolder, "target.pdf"), result.GetString("Result", "F_0"));
			using (var doc = UglyToad.PdfPig.PdfDocument.Open(Path.Combine(outFolder, "target.pdf")))
				Assert.Equal(3, doc.NumberOfPages);
		}
	}
}

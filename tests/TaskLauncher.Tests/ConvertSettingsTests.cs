using System.Drawing;
using System.IO;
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

		[Fact]
		public void Convert_SplitsByPageInterval()
		{
			var pdf = MakePdf("four.pdf", Color.Red, Color.Red, Color.Blue, Color.Blue);
			tp.S_Pdf.MultipageType = MultipageType.SplittedMultipage;
			tp.S_Pdf.SplitMode = SplitMode.ByPageInterval;
			tp.S_Pdf.SplitStep = 2;
			var result = ConvertToPdf(pdf);
			Assert.Null(result.GetString("Result", "F_2"));
			Assert.Equal(2, Pages(result.GetString("Result", "F_0")));
			Assert.Equal(2, Pages(result.GetString("Result", "F_1")));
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

		[Fact]
		public void Convert_NamesFilesByConvertTemplate()
		{
			var cfg = new IniFile();
			cfg.SetString("Convert", "OutFileNameTemplate", "{*SrcFileName}_converted.{*DstFileExt}");
			tp.LoadConvertSetting(cfg, "Convert");
			var result = ConvertToPdf(MakePdf("doc.pdf", Color.Red));
			Assert.Equal("doc_converted.pdf", Path.GetFileName(result.GetString("Result", "F_0")));
		}
	}
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Utils;
using Xunit;

namespace ExtraFeature.Tests
{
	/// <summary>
	/// Each test starts ExtraFeature.exe (beside the tests, with TaskLauncher.exe and the engine) as a rule's
	/// RunCustomApplication action does: the actions on the command line, the param.ini the test writes next to
	/// the document, the exit code as the RC.
	/// </summary>
	public class ExtraFeatureTests : IDisposable
	{
		readonly string dir = Path.Combine(Path.GetTempPath(), "eftest_" + Guid.NewGuid().ToString("N"));
		readonly string paramIni;
		readonly IniFile param = new IniFile();

		public ExtraFeatureTests()
		{
			Directory.CreateDirectory(Path.Combine(dir, "temp"));
			paramIni = Path.Combine(dir, "param.ini");
			param.SetString("General", "Temp", Path.Combine(dir, "temp"));
			param.SetString("General", "Log", Path.Combine(dir, "temp", "log.fclog"));
		}

		public void Dispose()
		{
			try { Directory.Delete(dir, true); } catch { }
		}

		/// <summary> A PDF whose pages each show one line of text (Helvetica: no font file needed). </summary>
		string MakePdf(string name, params string[] pageTexts)
		{
			var objs = new List<string> { "<</Type/Catalog/Pages 2 0 R>>", null, "<</Type/Font/Subtype/Type1/BaseFont/Helvetica>>" };
			var kids = new List<string>();
			foreach (var t in pageTexts)
			{
				var content = $"BT /F1 24 Tf 50 700 Td ({t}) Tj ET";
				objs.Add($"<</Length {content.Length}>>\nstream\n{content}\nendstream");
				objs.Add($"<</Type/Page/Parent 2 0 R/MediaBox[0 0 612 792]/Resources<</Font<</F1 3 0 R>>>>/Contents {objs.Count} 0 R>>");
				kids.Add($"{objs.Count} 0 R");
			}
			objs[1] = $"<</Type/Pages/Kids[{string.Join(" ", kids)}]/Count {kids.Count}>>";
			var sb = new StringBuilder("%PDF-1.4\n");
			var offsets = new List<int>();
			for (int i = 0; i < objs.Count; i++)
			{
				offsets.Add(sb.Length);
				sb.Append($"{i + 1} 0 obj\n{objs[i]}\nendobj\n");
			}
			int xref = sb.Length;
			sb.Append($"xref\n0 {objs.Count + 1}\n0000000000 65535 f \n");
			foreach (var o in offsets)
				sb.Append($"{o:D10} 00000 n \n");
			sb.Append($"trailer\n<</Size {objs.Count + 1}/Root 1 0 R>>\nstartxref\n{xref}\n%%EOF\n");
			var path = Path.Combine(dir, name);
			File.WriteAllText(path, sb.ToString(), Encoding.ASCII);
			return path;
		}

		static string[] PageTexts(string pdf)
		{
			using (var doc = UglyToad.PdfPig.PdfDocument.Open(pdf))
				return doc.GetPages().Select(p => p.Text.Replace(" ", "")).ToArray();
		}

		/// <summary> Writes param.ini for the document and runs ExtraFeature.exe with the actions; its exit code as RC. </summary>
		RC Run(string document, string actions)
		{
			param.SetString("General", "Filepath", document);
			param.SaveToFile(paramIni);
			var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExtraFeature.exe");
			var psi = new ProcessStartInfo(exe, $"{actions} -options ini:\"{paramIni}\" -log:\"{param.GetString("General", "Log")}\"") { UseShellExecute = false };
			using (var p = Process.Start(psi))
			{
				Assert.True(p.WaitForExit(120000), "ExtraFeature did not end");
				return (RC)p.ExitCode;
			}
		}

		/// <summary> An RC as an exit code here: its low byte. </summary>
		static RC Exit(RC rc) => (RC)((int)rc & 0xFF);

		IniFile Result => IniFile.FromFile(paramIni);

		[Fact]
		public void AddEmptyPage_AddsOnePage()
		{
			var pdf = MakePdf("doc.pdf", "one", "two");
			Assert.Equal(RC.Success, Run(pdf, "-action addemptypage"));
			var outFile = Result.GetString("Result", "Filepath");
			Assert.Equal(new[] { "one", "two", "" }, PageTexts(outFile));
		}

		/// <summary> insert_at is an index, as insertfile's: 0 puts the blank page first, 1 after page 1. </summary>
		[Fact]
		public void AddEmptyPage_InsertAtIndex()
		{
			Assert.Equal(RC.Success, Run(MakePdf("doc.pdf", "one", "two", "three"), "-action addemptypage insert_at:0"));
			Assert.Equal(new[] { "", "one", "two", "three" }, PageTexts(Result.GetString("Result", "Filepath")));
			Assert.Equal(RC.Success, Run(MakePdf("doc.pdf", "one", "two", "three"), "-action addemptypage insert_at:1"));
			Assert.Equal(new[] { "one", "", "two", "three" }, PageTexts(Result.GetString("Result", "Filepath")));
		}

		/// <summary> insert_at past the last page adds no blank page after every page: the engine skips it. </summary>
		[Fact]
		public void AddEmptyPage_InsertAtPastLastPage_AddsNoPages()
		{
			Assert.Equal(RC.Success, Run(MakePdf("doc.pdf", "one", "two"), "-action addemptypage insert_at:5"));
			Assert.Equal(new[] { "one", "two" }, PageTexts(Result.GetString("Result", "Filepath")));
		}

		[Fact]
		public void InsertFile_InsertsPagesAtPosition()
		{
			var pdf = MakePdf("doc.pdf", "one", "two");
			var other = MakePdf("other.pdf", "inserted");
			Assert.Equal(RC.Success, Run(pdf, $"-action insertfile file:\"{other}\" insert_at:1"));
			Assert.Equal(new[] { "one", "inserted", "two" }, PageTexts(Result.GetString("Result", "Filepath")));
		}

		[Fact]
		public void SplitByKeyword_WritesOnePdfPerPart()
		{
			var pdf = MakePdf("doc.pdf", "Invoice1", "more", "Invoice2", "end");
			var outFolder = Path.Combine(dir, "parts");
			Assert.Equal(RC.Success, Run(pdf, $"-action splitbykeyword keyword:invoice outfolder:\"{outFolder}\""));
			var parts = Directory.GetFiles(outFolder, "*.pdf").Select(f => string.Join(",", PageTexts(f))).OrderBy(x => x);
			Assert.Equal(new[] { "Invoice1,more", "Invoice2,end" }, parts);
		}

		/// <summary> The next action takes the renamed file; the user's own -options come before RunCustomApplication's ini:. </summary>
		[Fact]
		public void CountNumberOfCopies_RenamesFile()
		{
			var pdf = MakePdf("doc-copies=10x2.pdf", "one");
			Assert.Equal(RC.Success, Run(pdf, "-action countnumberofcopies -action addemptypage -options debug:1"));
			Assert.False(File.Exists(pdf));
			Assert.Equal(Path.Combine(dir, "doc-copies=5.pdf"), Result.GetString("Result", "Filepath"));
			Assert.Equal(new[] { "one", "" }, PageTexts(Path.Combine(dir, "doc-copies=5.pdf")));
		}

		[Fact]
		public void Break_WithQueue_CancelsDocument()
		{
			param.SetBool("General", "HasQueue", true);
			Assert.Equal(RC.Success, Run(MakePdf("doc.pdf", "one"), "-action break subject:job condition:if_queue_exists"));
			Assert.True(Result.GetBool("Result", "CancelCurrentDocument"));
		}

		[Fact]
		public void AppendFile_InDemoMode_IsRefused()
		{
			param.SetString("General", "DemoVersionText", "DEMO");
			var pdf = MakePdf("doc.pdf", "one");
			Assert.Equal(Exit(RC.DemoIssueObtained), Run(pdf, $"-action appendfile file:\"{MakePdf("other.pdf", "two")}\""));
			Assert.Equal(new[] { "one" }, PageTexts(pdf));
		}

		/// <summary> The demo text of param.ini goes on every page, the inserted blank one too (the engine ended the edits at the insert). </summary>
		[Fact]
		public void AddEmptyPage_InDemoMode_PutsDemoTextOnPages()
		{
			param.SetString("General", "DemoVersionText", "DEMO");
			Assert.Equal(RC.Success, Run(MakePdf("doc.pdf", "one"), "-action addemptypage"));
			Assert.Equal(new[] { "oneDEMO", "DEMO" }, PageTexts(Result.GetString("Result", "Filepath")));
		}

		[Fact]
		public void UnknownAction_IsBadCommandLine()
		{
			Assert.Equal(Exit(RC.BadCmdLine), Run(MakePdf("doc.pdf", "one"), "-action nosuchaction"));
		}

		[Fact]
		public void Pdf2Cmyk_WithGhostScript_WritesCmykTiff()
		{
			var pdf = MakePdf("doc.pdf", "one");
			Assert.Equal(RC.Success, Run(pdf, "-action pdf2cmyk ghostscript:1 res:72"));
			var tiff = Result.GetString("Result", "Filepath");
			Assert.Equal(Path.Combine(dir, "doc.tiff"), tiff);
			// TIFF tag 262 (PhotometricInterpretation) of the first IFD is 5: separated (CMYK)
			var b = File.ReadAllBytes(tiff);
			Func<int, int> u16 = o => b[0] == 'I' ? b[o] | b[o + 1] << 8 : b[o] << 8 | b[o + 1];
			int ifd = b[0] == 'I' ? BitConverter.ToInt32(b, 4) : b[4] << 24 | b[5] << 16 | b[6] << 8 | b[7];
			var tags = Enumerable.Range(0, u16(ifd)).Select(i => ifd + 2 + 12 * i);
			Assert.Equal(5, u16(tags.Single(t => u16(t) == 262) + 8));
		}

		/// <summary> The product's page ranges reach Ghostscript as its ascending PageList: "2-last" of three pages, two TIFF pages. </summary>
		[Fact]
		public void Pdf2Cmyk_WithGhostScript_TakesPageRange()
		{
			Assert.Equal(RC.Success, Run(MakePdf("doc.pdf", "one", "two", "three"), "-action pdf2cmyk ghostscript:1 res:72 pages:2-last"));
			var b = File.ReadAllBytes(Result.GetString("Result", "Filepath"));
			int pages = 0;
			for (int ifd = BitConverter.ToInt32(b, 4); ifd != 0; ifd = BitConverter.ToInt32(b, ifd + 2 + 12 * BitConverter.ToUInt16(b, ifd)))
				pages++;
			Assert.Equal(2, pages);
			// a JPEG holds the range's first page only (three JPEG streams went into one file)
			Assert.Equal(RC.Success, Run(MakePdf("doc.pdf", "one", "two", "three"), "-action pdf2cmyk to:jpeg ghostscript:1 res:72 pages:2-last"));
			var jpeg = File.ReadAllBytes(Result.GetString("Result", "Filepath"));
			Assert.Equal(1, Enumerable.Range(0, jpeg.Length - 2).Count(i => jpeg[i] == 0xFF && jpeg[i + 1] == 0xD8 && jpeg[i + 2] == 0xFF));
		}

		/// <summary> The log's footer holds the time the run ended, not the time it started. </summary>
		[Fact]
		public void Log_FooterHoldsEndTime()
		{
			Run(MakePdf("doc.pdf", "one"), "-action break");
			var log = File.ReadAllText(param.GetString("General", "Log"));
			Func<string, DateTime> time = a => DateTime.Parse(System.Text.RegularExpressions.Regex.Match(log, a + "=\"([^\"]+)\"").Groups[1].Value);
			Assert.True(time("LoggingEndTime") > time("LoggingStartTime"));
		}
	}
}

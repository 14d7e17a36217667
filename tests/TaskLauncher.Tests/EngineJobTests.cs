using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography.Pkcs;
using System.Text;
using System.Text.RegularExpressions;
using TaskProcessor.Communicator;
using Utils;
using Xunit;

namespace TaskLauncher.Tests
{
	/// <summary> Engine jobs that need this machine's paths, bitmaps, tesseract or a certificate. </summary>
	public class EngineJobTests : TaskLauncherTestBase
	{
		static void Run(string exe, string args)
		{
			using (var p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardError = true }))
			{
				string err = p.StandardError.ReadToEnd();
				p.WaitForExit();
				Assert.True(p.ExitCode == 0, exe + " " + args + ": " + err);
			}
		}

		/// <summary> A .pfx with a self-signed key (openssl; the older PBE that Mono reads). </summary>
		string MakePfx(string subject, string password)
		{
			string key = Path.Combine(dir, "key.pem"), cert = Path.Combine(dir, "cert.pem"), pfx = Path.Combine(dir, "signer.pfx");
			Run("openssl", $"req -x509 -newkey rsa:2048 -nodes -keyout \"{key}\" -out \"{cert}\" -days 2 -subj \"/CN={subject}\"");
			Run("openssl", $"pkcs12 -export -inkey \"{key}\" -in \"{cert}\" -out \"{pfx}\" -passout pass:{password} -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1");
			return pfx;
		}

		/// <summary> A white page of text at 150 dpi, as a scanner would give it. </summary>
		string MakeScan(string name, string text)
		{
			var path = Path.Combine(dir, name);
			using (var bmp = new Bitmap(1240, 600))
			{
				bmp.SetResolution(150, 150);
				using (var g = Graphics.FromImage(bmp))
				using (var font = new Font(FontFamily.GenericSansSerif, 28, FontStyle.Bold))
				{
					g.Clear(Color.White);
					g.DrawString(text, font, Brushes.Black, 60, 200);
				}
				bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
			}
			return path;
		}

		static string PageText(string pdf, int page = 1, string password = null)
		{
			using (var doc = UglyToad.PdfPig.PdfDocument.Open(pdf, new UglyToad.PdfPig.ParsingOptions { Password = password }))
				return string.Join(" ", doc.GetPage(page).GetWords().Select(w => w.Text));
		}

		[Fact]
		public void Convert_EmlToPdf()
		{
			var eml = Path.Combine(dir, "mail.eml");
			File.WriteAllText(eml, "From: Alice <alice@example.org>\r\nTo: Bob <bob@example.org>\r\nSubject: Quarterly report\r\n" +
				"Date: Sun, 13 Dec 2026 10:00:00 +0000\r\nMIME-Version: 1.0\r\nContent-Type: text/plain; charset=utf-8\r\n\r\nHello Bob\r\n");
			RC rc = tp.ConvertFile(new FileSource(eml), Path.Combine(dir, "eml"), FileType.Pdf, out IniFile result);
			Assert.True(rc == RC.Success, result.ToString());
			Assert.Contains("Quarterly report", PageText(result.GetString("Result", "F_0")));
		}

		/// <summary> HTML, as Print's cover page reaches TaskLauncher's PrintFile, becomes a PDF page with its text. </summary>
		[Fact]
		public void Convert_HtmlToPdfKeepsItsText()
		{
			var html = Path.Combine(dir, "cover.html");
			File.WriteAllText(html, "<html><body><h1>Cover of document.pdf</h1></body></html>");
			RC rc = tp.ConvertFile(new FileSource(html), Path.Combine(dir, "html"), FileType.Pdf, out IniFile result);
			Assert.True(rc == RC.Success, result.ToString());
			Assert.Contains("Cover of document.pdf", PageText(result.GetString("Result", "F_0")));
		}

		[Fact]
		public void Convert_ImageWatermarkLandsOnPage()
		{
			var pdf = MakePdf("plain.pdf", Color.White);
			var png = Path.Combine(dir, "stamp.png");
			using (var bmp = new Bitmap(40, 40))
			{
				using (var g = Graphics.FromImage(bmp)) g.Clear(Color.Red);
				bmp.Save(png, System.Drawing.Imaging.ImageFormat.Png);
			}
			tp.EditOperSettings = new IniFile();
			new Tp_ImageWatermark { imagePath = png, pageRange = "all" }.Set(tp.EditOperSettings, EditOperationsHelper.MakeSectionName(0, ProcId.AddImageWatermark));
			RC rc = tp.ConvertFile(new FileSource(pdf), Path.Combine(dir, "wm"), FileType.Pdf, out IniFile result);
			Assert.True(rc == RC.Success, result.ToString());
			using (var doc = UglyToad.PdfPig.PdfDocument.Open(result.GetString("Result", "F_0")))
				Assert.NotEmpty(doc.GetPage(1).GetImages());
		}

		[Fact]
		public void PngPages_ColourAndBlankChecks()
		{
			var scan = MakeScan("page.png", "NOT BLANK");
			Assert.Equal(RC.Success, tp.GetNotEmptyPages(scan, null, "all", out string notEmpty, out int pages, null));
			Assert.Equal("1", notEmpty);
			var red = Path.Combine(dir, "red.png");
			using (var bmp = new Bitmap(300, 300))
			{
				using (var g = Graphics.FromImage(bmp)) { g.Clear(Color.White); g.FillRectangle(Brushes.Red, 0, 0, 150, 300); }
				bmp.Save(red, System.Drawing.Imaging.ImageFormat.Png);
			}
			Assert.Equal(RC.Success, tp.GetColorInfoPageList(red, null, "all", null, out var colour));
			Assert.Equal(new[] { Tuple.Create(0, true) }, colour);
			// the Filter action's threshold: a page with less colour than it counts as grey
			var fileInfo = new IniFile();
			fileInfo.SetFloat("FileInfo", "ColorPage_PixelThreshold", 60);
			tp.LoadFileInfoSetting(fileInfo, "FileInfo", null);
			Assert.Equal(RC.Success, tp.GetColorInfoPageList(red, null, "all", null, out colour));
			Assert.Equal(new[] { Tuple.Create(0, false) }, colour);
		}

		/// <summary> Page lists as the Filter action (and Crop, Resize) read them: Item1 is the page's 0-based index. </summary>
		[Fact]
		public void PageColoursAndSizes_GiveZeroBasedPageIndexes()
		{
			var pdf = MakePdf("mixed.pdf", Color.White, Color.Red, Color.White);
			tp.useABC = true;
			Assert.Equal(RC.Success, tp.GetColorInfoPageList(pdf, null, "all", null, out var colour));
			Assert.Equal(new[] { Tuple.Create(0, false), Tuple.Create(1, true), Tuple.Create(2, false) }, colour);
			Assert.Equal(RC.Success, tp.GetPageSizes(pdf, null, "2-3", false, null, out var sizes, out _));
			Assert.Equal(new[] { 1, 2 }, sizes.Select(s => s.Item1));
		}

		/// <summary> A searchable PDF with an output password: the OCR pass opens the protected PDF the first step made, and keeps its protection. </summary>
		[Fact]
		public void Convert_OcrWithPasswordGivesTheScansWords()
		{
			var scan = MakeScan("scan.png", "INVOICE NUMBER 4711");
			tp.useOCR = true;
			tp.S_Pdf.Ocr = true;
			tp.dstPwd = "secret";
			RC rc = tp.ConvertFile(new FileSource(scan), Path.Combine(dir, "ocr"), FileType.Pdf, out IniFile result);
			Assert.True(rc == RC.Success, result.ToString());
			Assert.ThrowsAny<Exception>(() => PageText(result.GetString("Result", "F_0")));
			var text = PageText(result.GetString("Result", "F_0"), 1, "secret");
			Assert.Contains("INVOICE", text);
			Assert.Contains("4711", text);
		}

		/// <summary> Convert2Any's combining with OCR: a page put into the combined file has its text from when it was made (each append OCR'd the whole file again). </summary>
		[Fact]
		public void Convert_CombiningKeepsOneTextLayer()
		{
			tp.useOCR = true;
			tp.S_Pdf.Ocr = true;
			Assert.Equal(RC.Success, tp.ConvertFile(new FileSource(MakeScan("scan.png", "INVOICE NUMBER 4711")), Path.Combine(dir, "tmp"), FileType.Pdf, out IniFile made));
			tp.S_Pdf.MultipageType = MultipageType.CombineToMultipage;
			tp.S_Pdf.CombineFile = "all.pdf";
			Assert.Equal(RC.Success, tp.ConvertFile(new FileSource(made.GetString("Result", "F_0")), Path.Combine(dir, "out"), FileType.Pdf, out _));
			Assert.Single(Regex.Matches(PageText(Path.Combine(dir, "out", "all.pdf")), "INVOICE").Cast<Match>());
		}

		/// <summary> A photo's EXIF as Rename's Exif_ macros read it (the engine gave no metadata of images): Make, and the GPS latitude of the GPS IFD. </summary>
		[Fact]
		public void GetFileMetadata_GivesAPhotosExif()
		{
			var tiff = new MemoryStream();
			using (var w = new BinaryWriter(tiff))
			{
				void Entry(ushort tag, ushort type, uint count, uint value) { w.Write(tag); w.Write(type); w.Write(count); w.Write(value); }
				w.Write(Encoding.ASCII.GetBytes("II")); w.Write((ushort)42); w.Write(8u);
				w.Write((ushort)2); Entry(0x010F, 2, 5, 38); Entry(0x8825, 4, 1, 44); w.Write(0u);
				w.Write(Encoding.ASCII.GetBytes("Acme\0\0"));
				w.Write((ushort)2); Entry(1, 2, 2, 'N'); Entry(2, 5, 3, 74); w.Write(0u);
				foreach (var r in new uint[] { 48, 1, 51, 1, 2412, 100 }) w.Write(r);
			}
			var exif = Encoding.ASCII.GetBytes("Exif\0\0").Concat(tiff.ToArray()).ToArray();
			var jpeg = new MemoryStream();
			using (var bmp = new Bitmap(20, 20)) bmp.Save(jpeg, System.Drawing.Imaging.ImageFormat.Jpeg);
			var path = Path.Combine(dir, "photo.jpg");
			File.WriteAllBytes(path, jpeg.ToArray().Take(2).Concat(new byte[] { 0xFF, 0xE1, (byte)((exif.Length + 2) >> 8), (byte)(exif.Length + 2) }).Concat(exif).Concat(jpeg.ToArray().Skip(2)).ToArray());
			Assert.Equal(RC.Success, tp.GetFileMetadata(path, out _, "Exif", out var md));
			Assert.Equal(("Acme", "48 51 24.12 N"), (md["Make"], md["GPSLatitude"]));
		}

		[Fact]
		public void Convert2CMYK_WritesCmykTiffAndJpeg()
		{
			var pdf = MakePdf("red.pdf", Color.Red);
			string tif = Path.Combine(dir, "red.tif"), jpg = Path.Combine(dir, "red.jpg");
			var printer = new Printer();
			Assert.True(printer.Setup(dir, "cmyk_", null, out string message), message);
			RC rc = printer.Convert2CMYK(pdf, tif, "all", 72, false, null, false, null);
			RC rcJpg = printer.Convert2CMYK(pdf, jpg, "all", 72, false, null, false, null);
			printer.Cleanup();
			Assert.Equal(RC.Success, rc);
			Assert.Equal(RC.Success, rcJpg);
			byte[] b = File.ReadAllBytes(tif);
			int ifd = BitConverter.ToInt32(b, 4), count = BitConverter.ToUInt16(b, ifd);
			Func<int, int> tag = t => Enumerable.Range(0, count).Select(i => ifd + 2 + 12 * i).Where(e => BitConverter.ToUInt16(b, e) == t).Select(e => (int)BitConverter.ToUInt16(b, e + 8)).Single();
			Assert.Equal(5, tag(262));   // separated (CMYK)
			Assert.Equal(4, tag(277));
			Assert.Equal(72, BitConverter.ToInt32(b, tag(282)));   // the resolution asked for
			using (var bmp = new Bitmap(tif))
			{
				var px = bmp.GetPixel(bmp.Width / 2, bmp.Height / 2);
				Assert.True(px.R > 200 && px.G < 60 && px.B < 60, px.ToString());
			}
			b = File.ReadAllBytes(jpg);
			int sof = Enumerable.Range(0, b.Length - 10).First(i => b[i] == 0xFF && b[i + 1] == 0xC0);
			Assert.Equal(4, b[sof + 9]);   // components: C, M, Y, K
			Assert.Contains("Adobe", Encoding.ASCII.GetString(b, 0, sof));
		}

		/// <summary> A 3-page TIFF without XResolution/YResolution tags (8x8 gray pages, uncompressed). </summary>
		[Fact]
		public void Convert_TiffWithoutResolutionToPdf()
		{
			var tif = Path.Combine(dir, "nores.tif");
			using (var w = new BinaryWriter(File.Create(tif)))
			{
				w.Write(0x002A4949);
				w.Write(8);
				for (int p = 0, ifd = 8; p < 3; p++, ifd += 178)
				{
					w.Write((short)9);
					// width, height, bits, compression, photometric, strip offset, samples, rows per strip, strip bytes
					foreach (var e in new[] { (256, 8), (257, 8), (258, 8), (259, 1), (262, 1), (273, ifd + 114), (277, 1), (278, 8), (279, 64) })
					{
						w.Write((short)e.Item1);
						w.Write((short)(e.Item1 == 273 || e.Item1 == 279 ? 4 : 3));
						w.Write(1);
						w.Write(e.Item2);
					}
					w.Write(p < 2 ? ifd + 178 : 0);
					w.Write(Enumerable.Repeat((byte)(p * 100), 64).ToArray());
				}
			}
			RC rc = tp.ConvertFile(new FileSource(tif), Path.Combine(dir, "tif"), FileType.Pdf, out IniFile result);
			Assert.True(rc == RC.Success, result.ToString());
			using (var doc = UglyToad.PdfPig.PdfDocument.Open(result.GetString("Result", "F_0")))
				Assert.Equal(3, doc.NumberOfPages);
		}

		[Fact]
		public void UploadFilesToHttp_SendsTheFilesName()
		{
			var file = Path.Combine(dir, "upload.txt");
			File.WriteAllText(file, "uploaded by http");
			var port = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
			port.Start();
			string url = $"http://127.0.0.1:{((System.Net.IPEndPoint)port.LocalEndpoint).Port}/";
			port.Stop();
			using (var listener = new System.Net.HttpListener())
			{
				listener.Prefixes.Add(url);
				listener.Start();
				var received = System.Threading.Tasks.Task.Run(() =>
				{
					var ctx = listener.GetContext();
					string body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
					ctx.Response.Close(Encoding.ASCII.GetBytes("stored"), false);
					return body;
				});
				var http = new Tp_UploadToHttpSettings { url = url };
				http.AddFile("document", "text/plain", file);
				http.AddFile("copy", "text/plain", file);
				Assert.Equal(RC.Success, tp.UploadFilesToHttp(http, out byte[] serverReturn));
				Assert.Equal("stored", Encoding.ASCII.GetString(serverReturn));
				Assert.Contains("name=\"document\"; filename=\"upload.txt\"", received.Result);
				// each file's data ends with a line break before the next boundary
				Assert.Equal(2, System.Text.RegularExpressions.Regex.Matches(received.Result, "uploaded by http\r?\n--").Count);
			}
		}

		[Fact]
		public void SignFile_SignatureVerifies()
		{
			var pdf = MakePdf("tosign.pdf", Color.White, Color.White);
			var outFolder = Path.Combine(dir, "signed");
			var query = new IniFile();
			query.SetString("Query", "Verb", "SignFile");
			query.SetString("Query", "Filepath", pdf);
			query.SetString("Query", "OutFolder", outFolder);
			query.SetString("Query", "tsa_timeStampServerUrl", "");
			new Tp_SignerData { certFilepath = MakePfx("TL Signer", "pw"), password = "pw", pageRange = "2", reason = "approved" }.Set(query, "SigningFileData_0");
			new Tp_SignerCustomAppearance().Set(query, "SigningFileData_0", "Appearance");
			RC rc = tp.SendCommand(query);
			Assert.True(rc == RC.SignFile_OK, query.ToString());

			var signed = Path.Combine(outFolder, "tosign.pdf");
			byte[] file = File.ReadAllBytes(signed);
			string text = Encoding.GetEncoding(28591).GetString(file);
			var range = Regex.Match(text, @"/ByteRange\s*\[\s*(\d+)\s+(\d+)\s+(\d+)\s+(\d+)\s*\]");
			Assert.True(range.Success, "no /ByteRange");
			int[] r = Enumerable.Range(1, 4).Select(i => int.Parse(range.Groups[i].Value)).ToArray();
			byte[] data = file.Skip(r[0]).Take(r[1]).Concat(file.Skip(r[2]).Take(r[3])).ToArray();
			string hex = text.Substring(r[0] + r[1], r[2] - r[0] - r[1]).Trim('<', '>');
			byte[] cms = Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(2 * i, 2), 16)).ToArray();
			var signedCms = new SignedCms(new ContentInfo(data), true);
			signedCms.Decode(cms);
			signedCms.CheckSignature(true);
			Assert.Equal("CN=TL Signer", signedCms.SignerInfos[0].Certificate.Subject);
			using (var doc = UglyToad.PdfPig.PdfDocument.Open(signed))
				Assert.Equal(2, doc.NumberOfPages);
		}
	}
}

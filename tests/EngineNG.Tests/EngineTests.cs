using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using CaldaZa;
using PdfSharp.Drawing;
using PdfSharp.Pdf.IO;
using Utils;
using Xunit;

namespace CaldaZa.Tests
{
	/// <summary>
	/// The engine through CTaskProc, as TaskLauncher calls it, on files the tests make themselves.
	/// </summary>
	public class EngineTests : EngineTestBase
	{
		/// <summary>A PDF with one page per size (in points), each with a black square on it.</summary>
		string MakePdf(string name, params (double w, double h)[] sizes)
		{
			string path = Path.Combine(dir, name);
			using (var doc = new PdfSharp.Pdf.PdfDocument())
			{
				foreach (var (w, h) in sizes)
				{
					var page = doc.AddPage();
					page.Width = XUnit.FromPoint(w);
					page.Height = XUnit.FromPoint(h);
					using (var g = XGraphics.FromPdfPage(page))
						g.DrawRectangle(XBrushes.Black, 20, 20, 100, 100);
				}
				doc.Save(path);
			}
			return path;
		}

		string OutFolder(string name)
		{
			string path = Path.Combine(dir, name);
			Directory.CreateDirectory(path);
			return path;
		}

		[Fact]
		public void GetDocInfo_PdfGivesPageCountAndPageSizes()
		{
			string pdf = MakePdf("three.pdf", (612, 792), (842, 595), (300, 400));
			var gi = new ITaskProc.GetInfo_DataExchange
			{
				sFile = pdf,
				sPageRange = "all",
				nMode = ITaskProc.EGetInfoMode.GetPages | ITaskProc.EGetInfoMode.GetPageSizes
			};

			Assert.Equal(RC.Success, tp.GetDocInfo(ref gi));

			Assert.Equal(3, gi.nPages);
			Assert.Equal(new[] { 1, 2, 3 }, gi.pageSizesList.Select(p => p.Item1));
			// Sizes come in inches.
			var expected = new[] { new SizeF(8.5f, 11f), new SizeF(842 / 72f, 595 / 72f), new SizeF(300 / 72f, 400 / 72f) };
			for (int i = 0; i < 3; i++)
			{
				Assert.Equal(expected[i].Width, gi.pageSizesList[i].Item2.Width, 2);
				Assert.Equal(expected[i].Height, gi.pageSizesList[i].Item2.Height, 2);
			}
		}

		[Fact]
		public void ConvertFile_PdfToPngGivesOneImagePerPage()
		{
			string pdf = MakePdf("pages.pdf", (144, 72), (72, 144));
			string outFolder = OutFolder("png");
			var cd = new ITaskProc.Convert_DataExchange
			{
				sFile = pdf,
				helperID = ITaskProc.EHelperID.PatagamesPdfium,
				SaveSettings = new ITaskProc.CPNGSaveSettings
				{
					sOutFolder = outFolder,
					sPageRange = "all",
					nOverwriteExistingFile = ITaskProc.ExistingFileActions.Overwrite,
					nMultipageMode = ITaskProc.EMultipageMode.Split,
					nResolution = 72
				}
			};

			Assert.Equal(RC.Success, tp.ConvertFile(ref cd));

			var files = cd.saOutFilesList.Select(f => f.m_sFileName).ToList();
			Assert.Equal(2, files.Count);
			var sizes = new List<Size>();
			foreach (var f in files)
			{
				Assert.True(File.Exists(f), f);
				using (var img = Image.FromFile(f))
				{
					Assert.Equal(System.Drawing.Imaging.ImageFormat.Png.Guid, img.RawFormat.Guid);
					sizes.Add(img.Size);
				}
			}
			// 2 x 1 inch and 1 x 2 inches at 72 dpi.
			Assert.Contains(new Size(144, 72), sizes);
			Assert.Contains(new Size(72, 144), sizes);
		}

		[Fact]
		public void ConvertFile_TextFileToPdf()
		{
			string txt = Path.Combine(dir, "notes.txt");
			File.WriteAllLines(txt, Enumerable.Range(1, 5).Select(i => "Line number " + i), Encoding.UTF8);
			string outFolder = OutFolder("txt2pdf");
			var cd = new ITaskProc.Convert_DataExchange
			{
				sFile = txt,
				helperID = ITaskProc.EHelperID.TEXT,
				SaveSettings = new ITaskProc.CPDFSaveSettings
				{
					sOutFolder = outFolder,
					sPageRange = "all",
					nOverwriteExistingFile = ITaskProc.ExistingFileActions.Overwrite
				}
			};

			Assert.Equal(RC.Success, tp.ConvertFile(ref cd));

			string pdf = Assert.Single(cd.saOutFilesList).m_sFileName;
			Assert.Equal(".pdf", Path.GetExtension(pdf).ToLowerInvariant());
			using (var doc = PdfReader.Open(pdf, PdfDocumentOpenMode.Import))
				Assert.True(doc.PageCount >= 1);
			// The text is in the PDF: the engine reads it back out as text.
			var back = new ITaskProc.Convert_DataExchange
			{
				sFile = pdf,
				helperID = ITaskProc.EHelperID.PatagamesPdfium,
				SaveSettings = new ITaskProc.CTEXTSaveSettings
				{
					sOutFolder = OutFolder("pdf2txt"),
					sPageRange = "all",
					nOverwriteExistingFile = ITaskProc.ExistingFileActions.Overwrite
				}
			};
			Assert.Equal(RC.Success, tp.ConvertFile(ref back));
			string text = File.ReadAllText(Assert.Single(back.saOutFilesList).m_sFileName);
			Assert.Contains("Line number 1", text);
			Assert.Contains("Line number 5", text);

			// A file whose last UTF-8 character is cut off is converted too.
			File.WriteAllBytes(txt, Encoding.UTF8.GetBytes("Price 5 ").Concat(new byte[] { 0xE2, 0x82 }).ToArray());
			cd = new ITaskProc.Convert_DataExchange { sFile = txt, helperID = ITaskProc.EHelperID.TEXT, SaveSettings = back.SaveSettings };
			Assert.Equal(RC.Success, tp.ConvertFile(ref cd));

			// The ABCpdf helper keeps the text margins clear: with only a strip of the page left,
			// five lines take more than one page.
			File.WriteAllLines(txt, Enumerable.Range(1, 5).Select(i => "Line number " + i), Encoding.UTF8);
			var abcTp = CaldaZa.EngineNG.Init(new CTaskProc(), new ITaskProc.CGlobalSettings { m_sTempFolderPath = Path.Combine(dir, "temp"), m_bUseABC = true });
			abcTp.LoadingSettings.SetValue("TEXT.PageMargins", new ITaskProc.CPageMargins(0, 400, 0, 400));
			cd = new ITaskProc.Convert_DataExchange { sFile = txt, helperID = ITaskProc.EHelperID.ABCPDF, SaveSettings = new ITaskProc.CPDFSaveSettings { sOutFolder = OutFolder("abc"), sPageRange = "all" } };
			Assert.Equal(RC.Success, abcTp.ConvertFile(ref cd));
			abcTp.Release();
			using (var doc = PdfReader.Open(Assert.Single(cd.saOutFilesList).m_sFileName, PdfDocumentOpenMode.Import))
				Assert.True(doc.PageCount > 1, doc.PageCount + " page(s)");
		}

		[Fact]
		public void ExtractEmbeddedFiles_ZipEntriesAreExtracted()
		{
			string zip = Path.Combine(dir, "bundle.zip");
			using (var za = ZipFile.Open(zip, ZipArchiveMode.Create))
			{
				using (var w = new StreamWriter(za.CreateEntry("a.txt").Open()))
					w.Write("first");
				using (var w = new StreamWriter(za.CreateEntry("sub/b.txt").Open()))
					w.Write("second");
			}
			string outFolder = OutFolder("unzipped");
			var ed = new ITaskProc.Extract_DataExchange
			{
				sFile = zip,
				sOutFolder = outFolder,
				helperID = ITaskProc.EHelperID.SharpCompress
			};

			Assert.Equal(RC.Success, tp.ExtractEmbeddedFiles(ref ed));

			var extracted = ed.saExtractedFilesList.Select(f => f.m_sFileName).ToList();
			Assert.Equal(2, extracted.Count);
			Assert.Equal("first", File.ReadAllText(extracted.Single(f => Path.GetFileName(f) == "a.txt")));
			Assert.Equal("second", File.ReadAllText(extracted.Single(f => Path.GetFileName(f) == "b.txt")));
		}

		[Fact]
		public void ConvertFile_PdfPagesRotated()
		{
			string pdf = MakePdf("portrait.pdf", (200, 300), (200, 300));
			string outFolder = OutFolder("rotated");
			var cd = new ITaskProc.Convert_DataExchange
			{
				sFile = pdf,
				helperID = ITaskProc.EHelperID.PatagamesPdfium,
				SaveSettings = new ITaskProc.CPDFSaveSettings
				{
					sOutFolder = outFolder,
					sPageRange = "all",
					nOverwriteExistingFile = ITaskProc.ExistingFileActions.Overwrite
				},
				EditOperationsList = { new ITaskProc.CPageRotate { angle = 90, sPageRange = "1" } }
			};

			Assert.Equal(RC.Success, tp.ConvertFile(ref cd));

			string outPdf = Assert.Single(cd.saOutFilesList).m_sFileName;
			var gi = new ITaskProc.GetInfo_DataExchange { sFile = outPdf, sPageRange = "all", nMode = ITaskProc.EGetInfoMode.GetPages | ITaskProc.EGetInfoMode.GetPageSizes };
			Assert.Equal(RC.Success, tp.GetDocInfo(ref gi));
			Assert.Equal(2, gi.nPages);
			// Page 1 is turned to landscape, page 2 stays portrait.
			Assert.True(gi.pageSizesList[0].Item2.Width > gi.pageSizesList[0].Item2.Height);
			Assert.True(gi.pageSizesList[1].Item2.Width < gi.pageSizesList[1].Item2.Height);

			// Turns that add up to 450 degrees leave the page at 90.
			cd.helperID = ITaskProc.EHelperID.AsposePDF;
			cd.EditOperationsList = new List<ITaskProc.CPerPageAction> { new ITaskProc.CPageRotate { angle = 270, sPageRange = "1" }, new ITaskProc.CPageRotate { angle = 180, sPageRange = "1" } };
			cd.saOutFilesList.Clear();
			Assert.Equal(RC.Success, tp.ConvertFile(ref cd));
			gi = new ITaskProc.GetInfo_DataExchange { sFile = Assert.Single(cd.saOutFilesList).m_sFileName, sPageRange = "all", nMode = ITaskProc.EGetInfoMode.GetPageSizes };
			Assert.Equal(RC.Success, tp.GetDocInfo(ref gi));
			Assert.True(gi.pageSizesList[0].Item2.Width > gi.pageSizesList[0].Item2.Height);

			// All pages in reverse order: the landscape last page comes first.
			cd.sFile = MakePdf("mixed.pdf", (200, 300), (300, 200));
			cd.helperID = ITaskProc.EHelperID.PatagamesPdfium;
			cd.EditOperationsList.Clear();
			((ITaskProc.CSaveSettings)cd.SaveSettings).bReverseOrder = true;
			cd.saOutFilesList.Clear();
			Assert.Equal(RC.Success, tp.ConvertFile(ref cd));
			gi = new ITaskProc.GetInfo_DataExchange { sFile = Assert.Single(cd.saOutFilesList).m_sFileName, sPageRange = "all", nMode = ITaskProc.EGetInfoMode.GetPageSizes };
			Assert.Equal(RC.Success, tp.GetDocInfo(ref gi));
			Assert.True(gi.pageSizesList[0].Item2.Width > gi.pageSizesList[0].Item2.Height);
		}

		/// <summary>Aspose's resize goes on past a page that already has the size, and sizes a turned page as shown.</summary>
		[Fact]
		public void ConvertFile_AsposeResizesEveryPage()
		{
			var cd = new ITaskProc.Convert_DataExchange
			{
				sFile = MakePdf("sizes.pdf", (200, 300), (100, 100), (300, 150)),
				helperID = ITaskProc.EHelperID.AsposePDF,
				SaveSettings = new ITaskProc.CPDFSaveSettings { sOutFolder = OutFolder("resized"), sPageRange = "all" },
				EditOperationsList =
				{
					new ITaskProc.CPageRotate { angle = 90, sPageRange = "3" },
					new ITaskProc.CPageResize { units = ITaskProc.EUnitMeasure.points72, width = 200, height = 300, nFitMode = Utils.FitMode.Stretch, bConsiderPageOrientation = false, sPageRange = "all" }
				}
			};
			Assert.Equal(RC.Success, tp.ConvertFile(ref cd));
			var gi = new ITaskProc.GetInfo_DataExchange { sFile = Assert.Single(cd.saOutFilesList).m_sFileName, sPageRange = "all", nMode = ITaskProc.EGetInfoMode.GetPageSizes };
			Assert.Equal(RC.Success, tp.GetDocInfo(ref gi));
			Assert.All(gi.pageSizesList, p => Assert.Equal((200, 300), ((int)Math.Round(p.Item2.Width * 72), (int)Math.Round(p.Item2.Height * 72))));
		}

		/// <summary>Aspose's insert of another file's page keeps the edited document's password for {*SrcPwd}.</summary>
		[Fact]
		public void ConvertFile_AsposeInsertKeepsSourcePassword()
		{
			string src = MakePdf("locked.pdf", (200, 300));
			using (var doc = PdfReader.Open(src, PdfDocumentOpenMode.Modify))
			{
				doc.SecuritySettings.UserPassword = "secret";
				doc.Save(src);
			}
			var insert = new TaskProcessor.Communicator.Tp_InsertPageFromFile();
			insert.pagesToInsert.Add(new TaskProcessor.Communicator.Tp_InsertPageFromFile.Item { pageRange = "1", filepath = MakePdf("plain.pdf", (100, 100)) });
			var cd = new ITaskProc.Convert_DataExchange
			{
				sFile = src,
				helperID = ITaskProc.EHelperID.AsposePDF,
				saPassword = { "secret" },
				SaveSettings = new ITaskProc.CPDFSaveSettings { sOutFolder = OutFolder("inserted"), sPageRange = "all", sDstPassword = "{*SrcPwd}" },
				EditOperationsList = { new ITaskProc.CInsertPageFromFile { sPageRange = "1", tpobj = insert } }
			};
			Assert.Equal(RC.Success, tp.ConvertFile(ref cd));
			string outPdf = Assert.Single(cd.saOutFilesList).m_sFileName;
			Assert.ThrowsAny<Exception>(() => PdfReader.Open(outPdf, PdfDocumentOpenMode.Import).Dispose());
			using (var doc = PdfReader.Open(outPdf, "secret", PdfDocumentOpenMode.Import))
				Assert.Equal(2, doc.PageCount);
		}

		/// <summary>PDFium's autocrop of a turned page keeps the page's content (the black square fills the cropped page).</summary>
		[Fact]
		public void ConvertFile_AutocropOfTurnedPagesKeepsTheContent()
		{
			var cd = new ITaskProc.Convert_DataExchange
			{
				sFile = MakePdf("turned.pdf", (200, 300), (200, 300), (200, 300)),
				helperID = ITaskProc.EHelperID.PatagamesPdfium,
				SaveSettings = new ITaskProc.CPDFSaveSettings { sOutFolder = OutFolder("autocrop"), sPageRange = "all" },
				EditOperationsList =
				{
					new ITaskProc.CPageRotate { angle = 90, sPageRange = "1" },
					new ITaskProc.CPageRotate { angle = 180, sPageRange = "2" },
					new ITaskProc.CPageRotate { angle = 270, sPageRange = "3" },
					new ITaskProc.CPageAutoCrop { sPageRange = "all", nPDFPageRenderResolution = 72 }
				}
			};
			Assert.Equal(RC.Success, tp.ConvertFile(ref cd));
			var png = new ITaskProc.Convert_DataExchange
			{
				sFile = Assert.Single(cd.saOutFilesList).m_sFileName,
				helperID = ITaskProc.EHelperID.PatagamesPdfium,
				SaveSettings = new ITaskProc.CPNGSaveSettings { sOutFolder = OutFolder("autocrop-png"), sPageRange = "all" }
			};
			Assert.Equal(RC.Success, tp.ConvertFile(ref png));
			Assert.Equal(3, png.saOutFilesList.Count);
			foreach (var page in png.saOutFilesList)
				using (var bmp = new Bitmap(page.m_sFileName))
					Assert.True(bmp.GetPixel(bmp.Width / 2, bmp.Height / 2).GetBrightness() < 0.2f, page.m_sFileName);
		}

		[Fact]
		public void ConvertFile_MissingInputFileGivesFileNotFound()
		{
			var cd = new ITaskProc.Convert_DataExchange
			{
				sFile = Path.Combine(dir, "does-not-exist.pdf"),
				helperID = ITaskProc.EHelperID.PatagamesPdfium,
				SaveSettings = new ITaskProc.CPDFSaveSettings { sOutFolder = OutFolder("none"), sPageRange = "all" }
			};

			Assert.Equal(RC.FileNotFound, tp.ConvertFile(ref cd));
			Assert.Empty(cd.saOutFilesList);
		}
	}
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Utils;
using Xunit;

namespace FCUtils.Tests
{
	public class MacrosTests
	{
		[Fact]
		public void OutputNameTemplate_ExpandsMacrosForFile()
		{
			var mw = new MacrosWrapper { srcFilepath = @"c:\in\sub\Report 2024.docx", dstFileExt = "pdf", srcFilePage = 3 };
			Assert.Equal("Report 2024-3.pdf", mw.Expand("{*SrcFilename}{*WorksheetName}{*SrcFileMPageNo}.{*DstFileExt}"));
			Assert.Equal("sub|docx|" + DateTime.Now.ToString("yyyy"), mw.Expand("{SrcFileFolderName}|{*SrcFileExt}|{*Date(yyyy)}"));

			// regex groups joined by the delimiter; unknown macros and plain braces stay; handlers in order
			mw.rexpDelimiterString = "_";
			mw.OnCustomProcessMacro = (m, p) => m == "srcfilepages" ? "7" : null;
			mw.AdditionalMacroshandler = (m, p) => m == "DocUID" ? "u" + p[0] : null;
			Assert.Equal("Report_2024 7 u5 {Green} {*Unknown} a{b}",
				mw.Expand("{*SrcFileName(\"^(\\w+) (\\d+)\")} {*SrcFilePages} {*DocUID(5)} {Green} {*Unknown} a{b}"));

			// a clone keeps its own values; e-mail metadata become Msg* macros
			var clone = mw.Clone();
			clone.srcFilepath = "/tmp/x.txt";
			clone.FillEMailMacrosFromDict(new Dictionary<string, string> { { "MSG.FromAddress", "a@b.c" } });
			Assert.Equal("x a@b.c", clone.Expand("{*SrcFileName} {*MsgFromAddress}"));
			Assert.Equal("Report 2024 {*MsgFromAddress}", mw.Expand("{*SrcFileName} {*MsgFromAddress}"));
			Assert.Equal("def", mw.Expand("", "def"));
			// in a path template the values lose the characters a path cannot hold
			var folder = new MacrosWrapper();
			folder.FillMacrosFromDict(new Dictionary<string, string> { { "CustomText", "a:b?" } });
			Assert.Equal(@"c:\out\a_b_", folder.Expand(@"c:\out\{*CustomText}", null, true));
		}

		[Fact]
		public void PageRanges_ParseAndReject()
		{
			List<Tuple<int, int>> ranges = null;
			Assert.True(PageRangeWrapper.FromString("1-3,5", 10, ref ranges));
			Assert.True(PageRangeWrapper.InRange(ref ranges, 2));
			Assert.False(PageRangeWrapper.InRange(ref ranges, 4));
			Assert.True(PageRangeWrapper.InRange(ref ranges, 5));

			List<int> idx = null;
			Assert.True(PageRangeWrapper.FromStringToIndexes("8-, 2", 9, ref idx));
			Assert.Equal(new[] { 7, 8, 1 }, idx);
			Assert.True(PageRangeWrapper.ToCompactForm("5,1,2,3,9-last", 10, out string compact));
			Assert.Equal("1-3,5,9-10", compact);

			// invalid text, reversed range, page past the end (strict) or zero
			Assert.False(PageRangeWrapper.FromString("1-x", 10, ref ranges));
			Assert.False(PageRangeWrapper.FromString("5-3", 10, ref ranges));
			Assert.False(PageRangeWrapper.FromString("1-12", 10, ref ranges));
			Assert.False(PageRangeWrapper.FromString("0", 10, ref ranges));
			Assert.False(PageRangeWrapper.FromStringToIndexes("12", 10, ref idx, true));
			Assert.True(PageRangeWrapper.FromStringToIndexes("9-12", 10, ref idx));
			Assert.Equal(new[] { 8, 9 }, idx);

			// macros in ranges and Word section ranges
			Assert.True(PageRangeWrapper.TryExpandPageRangeMacros("1,{Bookmarks}", 10, out string exp, out idx, (m, p) => m == "bookmarks" ? "4,6" : null));
			Assert.Equal(new[] { 0, 3, 5 }, idx);
			Assert.False(PageRangeWrapper.TryExpandPageRangeMacros("1-2", 10, out exp, out idx, (m, p) => ""));
			var sections = new List<Tuple<int, int>> { Tuple.Create(1, 3), Tuple.Create(4, 5) };
			Assert.True(PageRangeWrapper.TryParseWordPageRange("p2s1-s2", sections, out var word, out string err));
			Assert.Equal(Tuple.Create(2, 5), word[0]);
			Assert.False(PageRangeWrapper.TryParseWordPageRange("p3s2", sections, out word, out err));
		}

		/// <summary> Print's page range help: "last1" is the penultimate page, "9-last5" ends 5 pages before the last (both were rejected). </summary>
		[Fact]
		public void PageRanges_CountBackFromTheLastPage()
		{
			List<int> idx = null;
			Assert.True(PageRangeWrapper.FromStringToIndexes("1,9-last5,last1,last", 20, ref idx));
			Assert.Equal(new[] { 1, 9, 10, 11, 12, 13, 14, 15, 19, 20 }, idx.Select(i => i + 1));
			Assert.True(PageRangeWrapper.ToCompactForm("last2-last", 5, out string compact));
			Assert.Equal("3-5", compact);
		}

		/// <summary> The engine gives an e-mail's MSG.MessageDeliveryTime as DateTime.ToBinary of the UTC time: the menu's macro formats that time. </summary>
		[Fact]
		public void MsgDeliveryTime_FromEngineMetadata()
		{
			var utc = new DateTime(2021, 5, 6, 7, 8, 9, DateTimeKind.Utc);
			var mw = new MacrosWrapper();
			mw.FillEMailMacrosFromDict(new Dictionary<string, string> { { "MSG.MessageDeliveryTime", utc.ToBinary().ToString() } });
			Assert.Equal(utc.ToLocalTime().ToString("dd.MM.yyyy HH-mm"), mw.Expand("{*MsgDeliveryTime(dd.MM.yyyy HH-mm)}"));
		}

		[Fact]
		public void FileType_FromContentDespiteWrongExtension()
		{
			string dir = Path.Combine(Path.GetTempPath(), "MacrosTests_" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			try
			{
				string pdf = Path.Combine(dir, "a.txt"), png = Path.Combine(dir, "b.pdf"), zip = Path.Combine(dir, "c.png"), docx = Path.Combine(dir, "d.docx");
				File.WriteAllText(pdf, "%PDF-1.7\n%...");
				File.WriteAllBytes(png, new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13 });
				File.WriteAllBytes(zip, new byte[] { 0x50, 0x4B, 0x03, 0x04, 20, 0, 0, 0 });
				File.Copy(zip, docx);

				var fi = new FilesInfo();
				FileType ft = FileType.Unknown;
				Assert.Equal(RC.Success, fi.GetFileType(pdf, ref ft));
				Assert.Equal(FileType.Pdf, ft);
				fi.GetFileType(png, ref ft);
				Assert.Equal(FileType.Png, ft);
				fi.GetFileType(zip, ref ft);
				Assert.Equal(FileType.Zip, ft);
				Assert.True(FilesInfo.IsArchive(zip));
				// a zip-based format keeps its extension's type; by extension only the content is not read
				fi.GetFileType(docx, ref ft);
				Assert.Equal(FileType.DocX, ft);
				fi.GetFileType(pdf, ref ft, false);
				Assert.Equal(FileType.Text, ft);
				Assert.NotEqual(RC.Success, fi.GetFileType(Path.Combine(dir, "missing.pdf"), ref ft));
			}
			finally
			{
				Directory.Delete(dir, true);
			}
		}
	}
}

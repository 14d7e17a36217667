/*
 * Client-side tests of Converter against a running engine, in three classes. TaskLauncherTestBase
 * gives each test instance a fresh temp folder and a Converter set up in it, and Dispose removes
 * both, so tests share no files. It also draws plain coloured PDFs with PdfSharp.
 * TaskLauncherTests covers conversions, watermarks, extraction, scripts and error codes on local
 * files. TaskLauncherServerTests changes the test user's home folder and Maildir directly, and
 * puts back what a test takes away.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using TaskProcessor.Communicator;
using Utils;
using Xunit;

namespace TaskLauncher.Tests
{
	/// <summary>
	/// Each test is a client call of TaskProcessor.Communicator: the request goes through a real TaskLauncher.exe
	/// process (beside the tests) and the engine, on files the test makes in its own temp folder.
	/// </summary>
	public abstract class TaskLauncherTestBase : IDisposable
	{
		protected readonly string dir;
		protected readonly Converter tp = new Converter();

		protected TaskLauncherTestBase()
		{
			// xUnit makes a new instance for each test, so every test gets its own folder.
			dir = Path.Combine(Path.GetTempPath(), "tltest_" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			// No call works until Setup succeeds, and its message becomes the failure text.
			Assert.True(tp.Setup(dir, "req_", null, out string message), message);
			tp.SetTimeout(TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(2));
		}

		public void Dispose()
		{
			// The Converter is cleaned up first. Errors deleting the folder are ignored so that a
			// file still held open does not fail a test that passed.
			tp.Cleanup();
			try { Directory.Delete(dir, true); } catch { }
		}

		/// <summary> A PDF of the given pages, each filled with its colour (no text: no fonts needed). </summary>
		protected string MakePdf(string name, params Color[] pageColors)
		{
			var path = Path.Combine(dir, name);
			using (var doc = new PdfDocument())
			{
				foreach (var c in pageColors)
				{
					var page = doc.AddPage();
					// Pages are 200 by 300 points, so every rendering of them is taller than wide.
					page.Width = XUnit.FromPoint(200);
					page.Height = XUnit.FromPoint(300);
					using (var g = XGraphics.FromPdfPage(page))
						g.DrawRectangle(new XSolidBrush(XColor.FromArgb(c.A, c.R, c.G, c.B)), 0, 0, 200, 300);
				}
				doc.Save(path);
			}
			return path;
		}

	}

	public class TaskLauncherTests : TaskLauncherTestBase
	{
		/// <summary>
		/// Each channel may differ by up to 39, so a rendered (230, 20, 20) still counts as Red
		/// (255, 0, 0).
		/// </summary>
		static bool Near(Color a, Color b) => Math.Abs(a.R - b.R) < 40 && Math.Abs(a.G - b.G) < 40 && Math.Abs(a.B - b.B) < 40;

		[Fact]
		public void Convert_PdfToPngPages()
		{
			var pdf = MakePdf("colours.pdf", Color.Red, Color.Blue);
			var outFolder = Path.Combine(dir, "out");
			RC rc = tp.ConvertFile(new FileSource(pdf), outFolder, FileType.Png, out IniFile result);
			Assert.True(rc == RC.Success, result.ToString());
			// Any non-null F_ key among the first ten counts, so two pages must give exactly F_0
			// and F_1.
			var files = Enumerable.Range(0, 10).Select(i => result.GetString("Result", $"F_{i}")).Where(f => f != null).ToList();
			Assert.Equal(2, files.Count);
			var expected = new[] { Color.Red, Color.Blue };
			for (int i = 0; i < 2; i++)
			{
				Assert.True(File.Exists(files[i]), files[i]);
				using (var bmp = new Bitmap(files[i]))
				{
					// Height above width shows the 200 by 300 portrait shape was kept.
					Assert.True(bmp.Width > 50 && bmp.Height > bmp.Width, $"{bmp.Width}x{bmp.Height}");
					var px = bmp.GetPixel(bmp.Width / 2, bmp.Height / 2);
					Assert.True(Near(px, expected[i]), $"page {i + 1}: {px}");
				}
			}
		}

		[Fact]
		public void GetPagesCount_OfPdf()
		{
			var pdf = MakePdf("three.pdf", Color.White, Color.White, Color.White);
			// Three blank pages must count as 3.
			RC rc = tp.GetPagesCount(pdf, null, out int pages, false, false, null);
			Assert.Equal(RC.Success, rc);
			Assert.Equal(3, pages);
		}

		[Fact]
		public void Convert_AddsTextWatermark()
		{
			var pdf = MakePdf("plain.pdf", Color.White);
			tp.EditOperSettings = new IniFile();
			// The watermark is written as edit operation 0.
			new Tp_TextWatermark { template = "CONFIDENTIAL", pageRange = "all" }.Set(tp.EditOperSettings, EditOperationsHelper.MakeSectionName(0, ProcId.AddTextWatermark));
			var outFolder = Path.Combine(dir, "wm");
			RC rc = tp.ConvertFile(new FileSource(pdf), outFolder, FileType.Pdf, out IniFile result);
			Assert.True(rc == RC.Success, result.ToString());
			var outFile = result.GetString("Result", "F_0");
			Assert.True(File.Exists(outFile), outFile);
			// Spaces are removed because text extraction may put spaces between the letters.
			using (var doc = UglyToad.PdfPig.PdfDocument.Open(outFile))
				Assert.Contains("CONFIDENTIAL", doc.GetPage(1).Text.Replace(" ", ""));
		}

		/// <summary> The watermark menu's "Source file author" and "Source file creator" are the source PDF's (they gave nothing). </summary>
		[Fact]
		public void Convert_TextWatermarkWithAuthorAndCreator()
		{
			var pdf = Path.Combine(dir, "authored.pdf");
			// The PDF is built directly so its Info can carry an author and a creator.
			using (var doc = new PdfDocument())
			{
				doc.AddPage();
				doc.Info.Author = "Alice";
				doc.Info.Creator = "Writer";
				doc.Save(pdf);
			}
			tp.EditOperSettings = new IniFile();
			// The macros are filled from the source PDF's Info, so the page must read "by Alice
			// with Writer".
			new Tp_TextWatermark { template = "by {*Author} with {*Creator}", pageRange = "all" }.Set(tp.EditOperSettings, EditOperationsHelper.MakeSectionName(0, ProcId.AddTextWatermark));
			RC rc = tp.ConvertFile(new FileSource(pdf), Path.Combine(dir, "wm"), FileType.Pdf, out IniFile result);
			Assert.True(rc == RC.Success, result.ToString());
			using (var doc = UglyToad.PdfPig.PdfDocument.Open(result.GetString("Result", "F_0")))
				Assert.Contains("byAlicewithWriter", doc.GetPage(1).Text.Replace(" ", ""));
		}

		[Fact]
		public void Convert_TextWatermarkInItalic()
		{
			tp.EditOperSettings = new IniFile();
			var w = new Tp_TextWatermark { template = "X", pageRange = "all" };
			// italic has to be set before Set so that it is written into the section.
			w.font.italic = true;
			w.Set(tp.EditOperSettings, EditOperationsHelper.MakeSectionName(0, ProcId.AddTextWatermark));
			RC rc = tp.ConvertFile(new FileSource(MakePdf("italic.pdf", Color.White)), Path.Combine(dir, "wm"), FileType.Pdf, out IniFile result);
			Assert.True(rc == RC.Success, result.ToString());
			// The first letter's font name must name an italic or oblique face.
			using (var doc = UglyToad.PdfPig.PdfDocument.Open(result.GetString("Result", "F_0")))
				Assert.Matches("Italic|Oblique", doc.GetPage(1).Letters[0].FontName);
		}

		/// <summary> Plain text is laid out on the TEXT helper's A4 paper (its size in millimetres was taken as inches). </summary>
		[Fact]
		public void Convert_TextToA4Pages()
		{
			var txt = Path.Combine(dir, "lines.txt");
			// A hundred lines are more than one page holds, so the layout must break onto a second
			// page.
			File.WriteAllLines(txt, Enumerable.Range(1, 100).Select(i => $"line {i}"));
			RC rc = tp.ConvertFile(new FileSource(txt), Path.Combine(dir, "out"), FileType.Pdf, out IniFile result);
			Assert.True(rc == RC.Success, result.ToString());
			using (var doc = UglyToad.PdfPig.PdfDocument.Open(result.GetString("Result", "F_0")))
			{
				// A4 is 210 by 297 mm, and at 72 points per inch that is 595.3 by 841.9, rounded
				// to 595 and 842.
				Assert.Equal(2, doc.NumberOfPages);
				Assert.Equal((595.0, 842.0), (Math.Round(doc.GetPage(1).Width), Math.Round(doc.GetPage(1).Height)));
			}
		}

		[Fact]
		public void ExtractFiles_PdfAttachment()
		{
			var pdf = Path.Combine(dir, "withattachment.pdf");
			using (var doc = new PdfDocument())
			{
				doc.AddPage();
				doc.AddEmbeddedFile("note.txt", new MemoryStream(System.Text.Encoding.ASCII.GetBytes("attached text")));
				doc.Save(pdf);
			}
			var outFolder = Path.Combine(dir, "att");
			var files = new List<string>();
			RC rc = tp.ExtractFiles(pdf, outFolder, files);
			Assert.Equal(RC.Success, rc);
			// The attachment is matched by the start of its name. SingleOrDefault gives null if
			// none matches and throws if two do.
			var note = files.SingleOrDefault(f => Path.GetFileName(f).StartsWith("note"));
			Assert.NotNull(note);
			// The extracted file must lie under the requested folder.
			Assert.StartsWith(outFolder, note);
			Assert.Equal("attached text", File.ReadAllText(note));
		}

		/// <summary> The attachments of an e-mail, one of them without a name, which the engine leaves (the whole extraction failed). </summary>
		[Fact]
		public void ExtractFiles_EMailAttachmentWithoutAName()
		{
			var eml = Path.Combine(dir, "mail.eml");
			// The message has three parts: a plain body, a named attachment and an attachment
			// without a name.
			File.WriteAllText(eml, "From: a@example.org\r\nTo: b@example.org\r\nSubject: parts\r\nMIME-Version: 1.0\r\nContent-Type: multipart/mixed; boundary=\"b\"\r\n\r\n" +
				"--b\r\nContent-Type: text/plain\r\n\r\nbody\r\n--b\r\nContent-Type: text/plain; name=\"named.txt\"\r\nContent-Disposition: attachment; filename=\"named.txt\"\r\n\r\nnamed\r\n" +
				"--b\r\nContent-Type: application/octet-stream\r\nContent-Disposition: attachment\r\n\r\nnameless\r\n--b--\r\n");
			var files = new List<string>();
			Assert.Equal(RC.Success, tp.ExtractFiles(eml, Path.Combine(dir, "att"), files));
			// The list must hold only the named attachment's content, not the body part and not
			// the nameless attachment.
			Assert.Equal(new[] { "named" }, files.Select(f => File.ReadAllText(f).Trim()).ToArray());
		}

		[Fact]
		public void ExtractFiles_UnpacksZip()
		{
			var zip = Path.Combine(dir, "pack.zip");
			using (var z = ZipFile.Open(zip, ZipArchiveMode.Create))
			{
				using (var w = new StreamWriter(z.CreateEntry("a.txt").Open())) w.Write("first");
				using (var w = new StreamWriter(z.CreateEntry("sub/b.txt").Open())) w.Write("second");
			}
			var outFolder = Path.Combine(dir, "unzip");
			var files = new List<string>();
			RC rc = tp.ExtractFiles(zip, outFolder, files);
			Assert.Equal(RC.Success, rc);
			// The results are sorted by content because extraction order is not fixed. "second"
			// shows the entry in sub/ was unpacked too.
			Assert.Equal(new[] { "first", "second" }, files.Select(File.ReadAllText).OrderBy(s => s).ToArray());
		}

		/// <summary> A zip locked with the second password of the list: each is tried (only the first was, leaving an empty file). </summary>
		[Fact]
		public void ExtractFiles_TriesEachPassword()
		{
			File.WriteAllText(Path.Combine(dir, "a.txt"), "secret");
			// The zip tool encrypts a.txt with the password "second".
			using (var zip = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("zip", "-q -P second locked.zip a.txt") { WorkingDirectory = dir, UseShellExecute = false }))
				zip.WaitForExit();
			var files = new List<string>();
			tp.srcPwd = new List<string> { "first" };
			// With only "first" known, the call asks for a password and writes nothing.
			Assert.Equal(RC.AttachmentPasswordRequired, tp.ExtractFiles(Path.Combine(dir, "locked.zip"), Path.Combine(dir, "none"), files));
			Assert.False(File.Exists(Path.Combine(dir, "none", "a.txt")));
			tp.srcPwd.Add("second");
			// The same files list is reused, so the single "secret" below also shows that the
			// failed call added nothing to it.
			Assert.Equal(RC.Success, tp.ExtractFiles(Path.Combine(dir, "locked.zip"), Path.Combine(dir, "unzip"), files));
			Assert.Equal(new[] { "secret" }, files.Select(File.ReadAllText).ToArray());
		}

		[Fact]
		public void CsScript_RunsAndReturnsVariables()
		{
			var query = new IniFile();
			query.SetString("Query", "Verb", "CsScript");
			// The script goes as a UTF-8 blob and assigns three variables.
			query.SetBlob("Query", "Script", "docFilepath = docFilepath + \".done\"; logText = \"pages: \" + (1 + 2); pauseRule = true;".ToUtf8ByteArray());
			// VarIn gives docFilepath and pauseRule their starting values, and the results are
			// read from VarOut after the call.
			query.SetString("VarIn", "docFilepath", "/x/doc.pdf");
			query.SetString("VarOut", "docFilepath", "/x/doc.pdf");
			query.SetBool("VarIn", "pauseRule", false);
			RC rc = tp.SendCommand(query);
			Assert.True(rc == RC.Success, query.ToString());
			// Appending ".done" to the passed path gives "/x/doc.pdf.done", and 1 + 2 makes
			// "pages: 3".
			Assert.Equal("/x/doc.pdf.done", query.GetString("VarOut", "docFilepath"));
			Assert.Equal("pages: 3", query.GetString("VarOut", "logText"));
			Assert.True(query.GetBool("VarOut", "pauseRule", false));
		}

		[Fact]
		public void SendEMail_WithTheDialogsOAuth20Choice_AsksForAToken()
		{
			// The settings carry no token for the OAuth choice, and the call must answer
			// TPERR_UNAUTHORIZED.
			var mail = new Tp_SMTPServerSettings { server = "127.0.0.1", port = 1, authentication = Authentication.OAuthWeb, fromAddress = "a@example.org", toAddress = "b@example.org" };
			// Passed by ref; null stands for no attachments.
			List<string> attachments = null;
			Assert.Equal(RC.TPERR_UNAUTHORIZED, tp.SendEMail(mail, ref attachments));
		}

		[Fact]
		public void UnknownVerb_GivesItsRcInResult()
		{
			var query = new IniFile();
			query.SetString("Query", "Verb", "NoSuchVerb");
			RC rc = tp.SendCommand(query);
			Assert.Equal(RC.ProgramArgumentError, rc);
			// The code is also written into the query's Result section, and ErrorDetails names the
			// verb.
			Assert.Equal((int)RC.ProgramArgumentError, query.GetInt("Result", "Retcode"));
			Assert.Contains("NoSuchVerb", query.GetString("Result", "ErrorDetails"));
		}

		[Fact]
		public void MissingInputFile_GivesItsRcInResult()
		{
			RC rc = tp.GetPagesCount(Path.Combine(dir, "missing.pdf"), null, out int pages, false, false, null);
			// A path that does not exist gives InputFileNotFound instead of a page count.
			Assert.Equal(RC.InputFileNotFound, rc);
		}
	}
}

namespace TaskLauncher.Tests
{
	/// <summary>
	/// Transfer jobs against the servers that tests/servers/servers.sh starts on 127.0.0.1 (FTP 2121, SFTP 2222,
	/// SMTP 2525, IMAP 1143, POP3 1110; user tluser/tlpass, whose home holds upload/ and the Maildir; the SMTP sink
	/// writes the messages it receives into $TL_SERVERS_STATE/smtp-out, by default /tmp/torlaria-servers).
	/// </summary>
	public class TaskLauncherServerTests : TaskLauncherTestBase
	{
		const string Host = "127.0.0.1", User = "tluser", Pass = "tlpass";
		/// <summary>
		/// The SMTP sink's state folder comes from TL_SERVERS_STATE, or the default path when it is
		/// not set.
		/// </summary>
		static readonly string State = Environment.GetEnvironmentVariable("TL_SERVERS_STATE") ?? "/tmp/torlaria-servers";
		/// <summary>
		/// The sixth field, index 5, of the user's passwd line is the home folder. First throws if
		/// the user is missing, and the file is read on every use.
		/// </summary>
		static string Home => File.ReadAllLines("/etc/passwd").Select(l => l.Split(':')).First(f => f[0] == User)[5];

		string MakeTextFile(string name, string text)
		{
			var path = Path.Combine(dir, name);
			File.WriteAllText(path, text);
			return path;
		}

		/// <summary> Into new subfolders of the start folder (FTP made them under the login folder too). </summary>
		void Upload(Tp_FtpSettings.ProtocolType type, int port)
		{
			var name = $"up_{Guid.NewGuid():N}.txt";
			// The subfolder "new/<name>" puts the file at upload/new/<name>/<name>.
			var files = new List<FtpFileSource> { new FtpFileSource { filepath = MakeTextFile(name, "uploaded " + type), subfolder = "new/" + name } };
			var ftp = new Tp_FtpSettings { type = type, hostName = Host, port = port, userName = User, password = Pass, startFolder = Path.Combine(Home, "upload"), sslMode = SslMode.None };
			Assert.Equal(RC.Success, tp.UploadFilesToFtp(ftp, ref files));
			// The file's content must arrive unchanged at that path.
			Assert.Equal("uploaded " + type, File.ReadAllText(Path.Combine(Home, "upload", "new", name, name)));
			// Home joined with itself, leading slash dropped, is where an absolute start folder
			// would land if taken relative to the login folder. It must not exist.
			Assert.False(Directory.Exists(Path.Combine(Home, Home.TrimStart('/'), "upload", "new", name)));
		}

		[Fact]
		public void Ftp_UploadsFile() => Upload(Tp_FtpSettings.ProtocolType.Tp_Ftp, 2121);

		[Fact]
		public void Sftp_UploadsFile() => Upload(Tp_FtpSettings.ProtocolType.Tp_SFtp, 2222);

		[Theory]
		[InlineData(Tp_FtpSettings.ProtocolType.Tp_Ftp, 2121)]
		[InlineData(Tp_FtpSettings.ProtocolType.Tp_SFtp, 2222)]
		public void FtpAndSftp_DownloadFiles(Tp_FtpSettings.ProtocolType type, int port)
		{
			// The file is written on every run because the download removes it from the server.
			File.WriteAllText(Path.Combine(Home, "download", "hello.txt"), "Hello from the test server.\n"); // the download takes it off the server
			var ftp = new Tp_FtpSettings { type = type, hostName = Host, port = port, userName = User, password = Pass, startFolder = Path.Combine(Home, "download"), sslMode = SslMode.None };
			var outFolder = Path.Combine(dir, "download");
			RC rc = tp.GetFtpFiles(ftp, outFolder, out var files);
			Assert.Equal(RC.Success, rc);
			var hello = files.SingleOrDefault(f => Path.GetFileName(f) == "hello.txt");
			Assert.NotNull(hello);
			Assert.Equal("Hello from the test server.\n", File.ReadAllText(hello));
			// a start folder that is not there is an error (FTP gave no files and Success)
			ftp.startFolder = Path.Combine(Home, "nosuch");
			// A start folder that does not exist must give a code other than Success.
			Assert.NotEqual(RC.Success, tp.GetFtpFiles(ftp, Path.Combine(dir, "none"), out _));
		}

		string MakeSourceFolder(params string[] files)
		{
			// The folder name is random under the user's home, so parallel or repeated runs don't
			// collide.
			var source = Path.Combine(Home, "source_" + Guid.NewGuid().ToString("N"));
			foreach (var f in files)
			{
				Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(source, f)));
				// Each file holds its own relative path as text.
				File.WriteAllText(Path.Combine(source, f), f);
			}
			// chown with an empty group after the colon also gives the user's login group. This
			// lets the server session, logged in as the user, remove files and folders.
			System.Diagnostics.Process.Start("chown", $"-R {User}: {source}").WaitForExit();
			return source;
		}

		/// <summary> A hot folder's FTP source with "recurse subfolders", "delete empty subfolders", include masks (two matching one file,
		/// a blank one) and an exclude mask: the matching files of its subfolders, each once, taken off the server (the others stay). </summary>
		[Theory]
		[InlineData(Tp_FtpSettings.ProtocolType.Tp_Ftp, 2121)]
		[InlineData(Tp_FtpSettings.ProtocolType.Tp_SFtp, 2222)]
		public void FtpAndSftp_DownloadMaskedFilesOfSubfolders(Tp_FtpSettings.ProtocolType type, int port)
		{
			var source = MakeSourceFolder("sub/deep.txt", "sub/other.pdf", "~$deep.txt");
			// The start folder is the bare folder name, taken from the login folder, which is the
			// home folder.
			var ftp = new Tp_FtpSettings { type = type, hostName = Host, port = port, userName = User, password = Pass, startFolder = Path.GetFileName(source), sslMode = SslMode.None,
				recurseSubFolders = true, deleteEmptySubfolders = true, includeMasks = new List<string> { "*.txt", "deep*", " " }, excludeMasks = new List<string> { "~$*.*" }, existingFileMode = ExistingFileMode.AddUnique };
			RC rc = tp.GetFtpFiles(ftp, Path.Combine(dir, "masked"), out var files);
			// The remaining files are listed and the folder deleted before any assertion, so
			// cleanup happens even when a check fails.
			var left = Directory.GetFiles(source, "*", SearchOption.AllDirectories).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal).ToArray();
			Directory.Delete(source, true);
			Assert.Equal(RC.Success, rc);
			// deep.txt matches both "*.txt" and "deep*" but must appear once. sub/other.pdf
			// matches no mask.
			Assert.Equal(new[] { "deep.txt" }, files.Select(Path.GetFileName).ToArray());
			// Ordinal order puts 'o' (0x6F) before '~' (0x7E). ~$deep.txt stays because the
			// exclude mask wins over "*.txt".
			Assert.Equal(new[] { "other.pdf", "~$deep.txt" }, left);
		}

		/// <summary> "Delete empty subfolders" keeps the hot folder (the start folder) when its files are taken. </summary>
		[Theory]
		[InlineData(Tp_FtpSettings.ProtocolType.Tp_Ftp, 2121)]
		[InlineData(Tp_FtpSettings.ProtocolType.Tp_SFtp, 2222)]
		public void FtpAndSftp_DeleteEmptySubfolders_KeepsTheStartFolder(Tp_FtpSettings.ProtocolType type, int port)
		{
			var source = MakeSourceFolder("a.txt", "sub/b.txt");
			var ftp = new Tp_FtpSettings { type = type, hostName = Host, port = port, userName = User, password = Pass, startFolder = Path.GetFileName(source), sslMode = SslMode.None,
				recurseSubFolders = true, deleteEmptySubfolders = true };
			Assert.Equal(RC.Success, tp.GetFtpFiles(ftp, Path.Combine(dir, "hot"), out var files));
			// Both a.txt and sub/b.txt are taken.
			Assert.Equal(2, files.Count);
			Assert.True(Directory.Exists(source));
			// The emptied sub folder was removed, but the start folder itself must remain, now
			// empty.
			Assert.Empty(Directory.GetFileSystemEntries(source));
			// A non-recursive delete, which succeeds only on an empty folder.
			Directory.Delete(source);
		}

		[Fact]
		public void Smtp_SendsMessage()
		{
			// The unique subject finds this message among everything the sink has saved.
			var subject = "TL test " + Guid.NewGuid().ToString("N");
			var mail = new Tp_SMTPServerSettings
			{
				server = Host, port = 2525, sslMode = SslMode.None, authentication = Authentication.Basic, userName = User, password = Pass,
				fromAddress = "sender@example.org", toAddress = $"{User}@example.org; Bob Example <bob@example.org>", subject = subject, body = "Hello from TaskLauncher",
			};
			var attachments = new List<string> { MakeTextFile("attachment.txt", "attachment") };
			RC rc = tp.SendEMail(mail, ref attachments);
			Assert.Equal(RC.Success, rc);
			// Every .eml in the sink's folder is read, and the one containing the subject is
			// taken.
			var sent = Directory.GetFiles(Path.Combine(State, "smtp-out"), "*.eml").Select(File.ReadAllText).FirstOrDefault(t => t.Contains(subject));
			Assert.NotNull(sent);
			Assert.Contains("attachment.txt", sent);
			// a recipient written with its name (it failed with SMTP_UNKNOWN_EXCEPTION)
			Assert.Contains("Bob Example <bob@example.org>", sent);
		}

		/// <summary>
		/// A fresh settings object each call, reading all messages and not only unread ones.
		/// </summary>
		Tp_IncomingEMailSettings Mailbox(Tp_IncomingEMailSettings.ServerType type, int port) => new Tp_IncomingEMailSettings
		{
			serverType = type, server = Host, port = port, sslMode = SslMode.None, authentication = Authentication.Basic,
			userName = User, password = Pass, startFolder = "INBOX", getOnlyUnreadMessages = false,
		};

		[Fact]
		public void Imap_ListsMailbox()
		{
			var query = new IniFile();
			query.SetString("Query", "Verb", "CheckMailBoxSettings");
			// The mailbox settings are written into the IncomingEMail section of the query.
			Mailbox(Tp_IncomingEMailSettings.ServerType.IMAP, 1143).Set(query, "IncomingEMail", "");
			RC rc = tp.SendCommand(query);
			Assert.True(rc == RC.Success, query.ToString());
			// At least two messages and one folder are expected, which the mailbox holds before
			// any test adds mail.
			Assert.True(query.GetInt("Result", "MsgCount") >= 2, query.ToString());
			Assert.True(query.GetInt("Result", "Folders") >= 1, query.ToString());
		}

		[Fact]
		public void Imap_GetsMessagesAndMarksThemRead()
		{
			var mailbox = Mailbox(Tp_IncomingEMailSettings.ServerType.IMAP, 1143);
			RC rc = tp.GetEMailMessages(mailbox, Path.Combine(dir, "imap"), out var files);
			Assert.Equal(RC.Success, rc);
			Assert.True(files.Count >= 2, string.Join("\n", files));
			Assert.Contains(files, f => File.ReadAllText(f.Item1).Contains("Test message 2"));

			// Item2 is each message's uid. Bypass leaves the message in place and only marks it
			// read.
			var actions = files.Select(f => new Tp_EMailPostProcess { uid = f.Item2, action = Tp_IncomingEMailSettings.PostProcessAction.Bypass, markAsRead = true }).ToList();
			Assert.Equal(RC.Success, tp.DoEMailMessagesAction(mailbox, actions));

			// only unread messages: none left
			mailbox.getOnlyUnreadMessages = true;
			Assert.Equal(RC.Success, tp.GetEMailMessages(mailbox, Path.Combine(dir, "imap2"), out var unread));
			Assert.Empty(unread);
		}

		/// <summary> The mailbox source's "delete" of a processed message. </summary>
		[Theory]
		[InlineData(Tp_IncomingEMailSettings.ServerType.IMAP, 1143)]
		[InlineData(Tp_IncomingEMailSettings.ServerType.POP3, 1110)]
		public void Mailbox_DeletesMessage(Tp_IncomingEMailSettings.ServerType type, int port)
		{
			var subject = "Delete me " + Guid.NewGuid().ToString("N");
			// The message is dropped into Maildir/new under its subject, spaces turned into
			// underscores.
			File.WriteAllText(Path.Combine(Home, "Maildir", "new", subject.Replace(' ', '_')), $"From: a@example.org\r\nTo: {User}@example.org\r\nSubject: {subject}\r\n\r\nbody\r\n");
			var mailbox = Mailbox(type, port);
			Assert.Equal(RC.Success, tp.GetEMailMessages(mailbox, Path.Combine(dir, "m1"), out var files));
			// Single requires exactly one fetched message with that subject.
			var delete = new Tp_EMailPostProcess { uid = files.Single(f => File.ReadAllText(f.Item1).Contains(subject)).Item2, action = Tp_IncomingEMailSettings.PostProcessAction.Delete };
			Assert.Equal(RC.Success, tp.DoEMailMessagesAction(mailbox, new List<Tp_EMailPostProcess> { delete }));
			Assert.Equal(RC.Success, tp.GetEMailMessages(mailbox, Path.Combine(dir, "m2"), out files));
			Assert.DoesNotContain(files, f => File.ReadAllText(f.Item1).Contains(subject));
		}

		/// <summary> POP3 with processed messages deleted: the download takes them off the server (the rule sends no later action). </summary>
		[Fact]
		public void Pop3_DeletingProcessed_TakesMessageOnce()
		{
			var maildir = Path.Combine(Home, "Maildir");
			// the mailbox's other messages go too: put back afterwards for the other tests
			var others = new[] { "new", "cur" }.SelectMany(d => Directory.GetFiles(Path.Combine(maildir, d))).ToDictionary(f => Path.GetFileName(f).Split(':')[0], File.ReadAllBytes);
			var subject = "Take me once " + Guid.NewGuid().ToString("N");
			File.WriteAllText(Path.Combine(maildir, "new", subject.Replace(' ', '_')), $"From: a@example.org\r\nSubject: {subject}\r\n\r\nbody\r\n");
			var mailbox = Mailbox(Tp_IncomingEMailSettings.ServerType.POP3, 1110);
			// Delete as the processed-files action means the download itself takes messages off
			// the server.
			mailbox.processedFilesAction = Tp_IncomingEMailSettings.PostProcessAction.Delete;
			try
			{
				Assert.Equal(RC.Success, tp.GetEMailMessages(mailbox, Path.Combine(dir, "m1"), out var files));
				Assert.Contains(files, f => File.ReadAllText(f.Item1).Contains(subject));
				Assert.Equal(RC.Success, tp.GetEMailMessages(mailbox, Path.Combine(dir, "m2"), out files));
				Assert.DoesNotContain(files, f => File.ReadAllText(f.Item1).Contains(subject));
			}
			finally
			{
				// Only messages with no file left in any Maildir folder are put back, into new.
				foreach (var m in others.Where(m => !Directory.GetFiles(maildir, m.Key + "*", SearchOption.AllDirectories).Any()))
					File.WriteAllBytes(Path.Combine(maildir, "new", m.Key), m.Value);
			}
		}

		[Fact]
		public void Pop3_TakesOnlyMessagesArrivedSince()
		{
			var subject = "Old " + Guid.NewGuid().ToString("N");
			// The Date header lies years in the past.
			File.WriteAllText(Path.Combine(Home, "Maildir", "new", subject.Replace(' ', '_')), $"From: a@example.org\r\nSubject: {subject}\r\nDate: Mon, 6 Jan 2020 10:00:00 +0000\r\n\r\nbody\r\n");
			var mailbox = Mailbox(Tp_IncomingEMailSettings.ServerType.POP3, 1110);
			// The window is seven days, given in ticks, which excludes the old message.
			mailbox.arrivedSince = TimeSpan.FromDays(7).Ticks;
			Assert.Equal(RC.Success, tp.GetEMailMessages(mailbox, Path.Combine(dir, "m"), out var files));
			Assert.DoesNotContain(files, f => File.ReadAllText(f.Item1).Contains(subject));
		}

		[Fact]
		public void Pop3_ListsAndGetsMessages()
		{
			var outFolder = Path.Combine(dir, "pop3");
			RC rc = tp.GetEMailMessages(Mailbox(Tp_IncomingEMailSettings.ServerType.POP3, 1110), outFolder, out var files);
			Assert.Equal(RC.Success, rc);
			Assert.True(files.Count >= 2, string.Join("\n", files));
			// Item1 of each entry must be a saved file that exists.
			Assert.All(files, f => Assert.True(File.Exists(f.Item1), f.Item1));
			Assert.Contains(files, f => File.ReadAllText(f.Item1).Contains("Test message 1"));
		}
	}
}

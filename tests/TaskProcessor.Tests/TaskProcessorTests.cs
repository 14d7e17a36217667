/*
 * Tests for the settings objects and for the request transport to TaskLauncher. SettingsTests
 * writes each settings object to an IniFile, reads it into a new instance and writes that again,
 * so a key that is written but never read changes the INI text. It also checks settings-editor
 * rows and a dialog's legacy key. TransportTests drives a Converter subclass against a shell
 * script used as TaskLauncher, in a temp folder made by the constructor and deleted in Dispose.
 * The script receives the request file path as $1 and appends a [Result] section, which the client
 * reads back from that same file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using TaskProcessor.Communicator;
using Utils;
using Xunit;

namespace TaskProcessor.Tests
{
	public class SettingsTests
	{
		/// <summary> Written, read back into a new object and written again: the same INI. </summary>
		static T RoundTrip<T>(T obj) where T : Tp_Base, new()
		{
			var ini1 = new IniFile();
			obj.Set(ini1, "S");
			var back = new T();
			back.Get(ini1, "S");
			// Comparing whole INI texts rather than single fields catches a key that Set writes
			// but Get skips, since the second write would then lack it.
			var ini2 = new IniFile();
			back.Set(ini2, "S");
			Assert.Equal(ini1.ToString(), ini2.ToString());
			return back;
		}

		/// <summary> Print settings of another printer without a DEVMODE (the dialog drops it with the printer) keep none of the old printer's. </summary>
		[Fact]
		public void PrintSettings_OtherPrinterDropsTheOldDevmode()
		{
			var ps = new Tp_PrintSettings();
			var ini = new IniFile();
			ini.SetString("Print", "PrinterName", "A");
			ini.SetBlob("Print", "PrinterRawDevmode", new byte[] { 1, 2 });
			// The first Get loads printer A together with its devmode, so the second Get must
			// clear it rather than keep A's bytes.
			ps.Get(ini, "Print");
			ini.SetString("Print", "PrinterName", "B");
			ini.SetBlob("Print", "PrinterRawDevmode", null);
			ps.Get(ini, "Print");
			Assert.Null(ps.Devmode);
		}

		[Fact]
		public void FtpSettings_FtpAndSftpKeysRoundTrip()
		{
			// The FTP and SFTP variants fill different fields of one class, so each round trip
			// covers its own group of keys.
			var ftp = RoundTrip(new Tp_FtpSettings { type = Tp_FtpSettings.ProtocolType.Tp_Ftp, hostName = "ftp.example.org", port = 2121, sslMode = SslMode.Explicit, userName = "u", password = "p1", includeMasks = { "*.pdf" } });
			Assert.Equal(SslMode.Explicit, ftp.sslMode);
			Assert.Equal("p1", ftp.password);
			Assert.Equal(new List<string> { "*.pdf" }, ftp.includeMasks);

			var sftp = RoundTrip(new Tp_FtpSettings { type = Tp_FtpSettings.ProtocolType.Tp_SFtp, hostName = "h", port = 22, authentication = Tp_FtpSettings.SFtpAuthentication.OnlyPrivateKey, keyFile = "/k/id_rsa", keyFilePassword = "kp" });
			Assert.Equal(Tp_FtpSettings.SFtpAuthentication.OnlyPrivateKey, sftp.authentication);
			Assert.Equal("/k/id_rsa", sftp.keyFile);
			Assert.Equal("kp", sftp.keyFilePassword);

			// Secrets are not stored as plain text.
			var ini = new IniFile();
			sftp.Set(ini, "S");
			// Only checks that the key file password does not appear as a literal "=kp" value; how
			// Set encodes it is not asserted.
			Assert.DoesNotContain("=kp", ini.ToString());
		}

		[Fact]
		public void MailSettings_MoveFoldersAndOAuthKeysRoundTrip()
		{
			var mb = RoundTrip(new Tp_IncomingEMailSettings
			{
				serverType = Tp_IncomingEMailSettings.ServerType.POP3, server = "pop.example.org", port = 995,
				authentication = Authentication.OAuth20, clientId = "cid", clientSecretValue = "sec", tenantId = "tid",
				processedFilesAction = Tp_IncomingEMailSettings.PostProcessAction.Move, processedFolder = "Done",
				failedFilesAction = Tp_IncomingEMailSettings.PostProcessAction.Bypass,
			});
			Assert.Equal(Tp_IncomingEMailSettings.ServerType.POP3, mb.serverType);
			Assert.Equal("Done", mb.processedFolder);
			Assert.Equal("sec", mb.clientSecretValue);
			// The test expects a POP3 box on port 995, with no sslMode given, to resolve to
			// implicit SSL.
			Assert.Equal(SslMode.Implicit, mb.ResolveAutoSsl());

			var smtp = RoundTrip(new Tp_SMTPServerSettings { server = "smtp", fromAddress = "a@b", toAddress = "c@d", subject = "S", body = "B", password = "pw" });
			Assert.Equal("S", smtp.subject);
			Assert.Equal("pw", smtp.password);
		}

		[Fact]
		public void HttpAndSplitAndPostProcessSettingsRoundTrip()
		{
			var http = new Tp_UploadToHttpSettings { url = "https://example.org/up", basicAuthentication = true, userName = "u", password = "p" };
			http.nameValuePairs.Add(Tuple.Create("a", "1"));
			http.AddFile("file", "application/pdf", "/tmp/x.pdf");
			// Equals covers the name/value pairs and the file entry added above as well as the
			// plain fields.
			Assert.True(RoundTrip(http).Equals(http));
			var dlg = new IniFile(); // Upload's HTTP dialog writes the flag as [Settings] Authentication
			dlg.SetBool("S", "Authentication", true);
			var fromDlg = new Tp_UploadToHttpSettings();
			// Reading a section that holds only the dialog's Authentication key must still turn on
			// basicAuthentication.
			fromDlg.Get(dlg, "S");
			Assert.True(fromDlg.basicAuthentication);

			// Barcode ids must come back in the same order, not just as the same set.
			var split = RoundTrip(new Tp_SplitFileByPages { mode = SplitMode.ByBarcode, enabledBarcodeIds = { 16, 2048 } });
			Assert.Equal(new List<int> { 16, 2048 }, split.enabledBarcodeIds);

			var pp = RoundTrip(new Tp_PostProcessCombinedFile { condition = Tp_PostProcessCombinedFile.Condition.ExceedMaxFileSize, maxFileSize = 7, action = Tp_PostProcessCombinedFile.Action.Act_MoveFile, folder = "/big" });
			Assert.Equal(7, pp.maxFileSize);
			Assert.Equal("/big", pp.folder);

			var sd = RoundTrip(new Tp_SignerData { certSource = Tp_SignerData.Tp_CertSourceType.PersonalCertFile, certFilepath = "/c.pfx", password = "x", pageRange = "1-2" });
			Assert.Equal("/c.pfx", sd.certFilepath);
			Assert.Equal("x", sd.password);
		}

		/// <summary> The settings editor rows of an object write back what the object reads, also when it is off. </summary>
		[Fact]
		public void SettingsEditorRows_WriteWhatTheObjectReads()
		{
			var lst = new Utils.Controls.PropertyItemList();
			// Each object adds its editor rows to the list under its own section name, here
			// "PagesCollage", "W" and "EditOper_100_PageResize".
			new Tp_PagesCollage { enabled = false, horPages = 3, pageOrder = Tp_PagesCollage.PageOrder.RightTop }.Set(lst, "g", "PagesCollage");
			new Tp_TextWatermark { template = "T" }.Set(lst, "g", "W", "", null);
			new Tp_Scale { width = 50, height = 70 }.Set(lst, "g", "EditOper_100_PageResize");
			var ini = new IniFile();
			// Every row writes its own key, so the INI holds exactly what the editor would save.
			foreach (var item in lst)
				item.ToIni(ini);
			var back = Tp_PagesCollage.FromIni(ini, "PagesCollage");
			Assert.False(back.enabled);
			Assert.Equal(3, back.horPages);
			Assert.Equal(Tp_PagesCollage.PageOrder.RightTop, back.pageOrder);
			// HorPages was set to 3, so its row is not marked default.
			Assert.False(lst.TryGetItem("PagesCollage", "HorPages").IsDefault);
			// The watermark adds no Type row, yet its template still lands under section W.
			Assert.Null(lst.TryGetItem("W", "Type"));
			Assert.Equal("T", ini.GetString("W", "Template"));
			var scale = Tp_Scale.FromIni(ini, "EditOper_100_PageResize");
			Assert.Equal((50m, 70m), (scale.width, scale.height));
		}
	}

	public class TransportTests : IDisposable
	{
		/// <summary> A client that records the calls TaskInvoker makes while it waits. </summary>
		class Client : Converter
		{
			/// <summary>
			/// waits counts OnWaitForTL calls, cancel is polled through IsCancelling, and abnormal
			/// keeps the last reason given to OnAbnormalExit.
			/// </summary>
			public int waits;
			public Func<bool> cancel = () => false;
			public string abnormal;
			protected override void OnWaitForTL() => this.waits++;
			protected override bool IsCancelling() => this.cancel();
			protected override void OnAbnormalExit(RC rc, string reason) => this.abnormal = reason;
			/// <summary>
			/// A write-only setter that exposes the protected TaskLauncherPath to the tests.
			/// </summary>
			public string LauncherPath { set => this.TaskLauncherPath = value; }
		}

		/// <summary>
		/// xUnit creates a new instance for each test, so every test gets its own empty folder.
		/// </summary>
		readonly string temp = Path.Combine(Path.GetTempPath(), "tp_tests_" + Guid.NewGuid().ToString("N"));

		public TransportTests() => Directory.CreateDirectory(this.temp);

		public void Dispose() => Directory.Delete(this.temp, true);

		Client NewClient(string launcher)
		{
			var c = new Client { LauncherPath = launcher };
			Assert.True(c.Setup(this.temp, "T_", null, out string err, false), err);
			return c;
		}

		/// <summary> A stand-in TaskLauncher: a shell script run with the request path. </summary>
		string Script(string body)
		{
			var path = Path.Combine(this.temp, "tl.sh");
			File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
			// The script must be executable before it is returned, so chmod is awaited.
			Process.Start("chmod", $"+x \"{path}\"").WaitForExit();
			return path;
		}

		[Fact]
		public void MissingTaskLauncher_FailsSetupAndRequest()
		{
			var missing = Path.Combine(this.temp, "none", "TaskLauncher.exe");
			var c = new Client { LauncherPath = missing };
			// Called without the last argument, Setup reports the missing launcher at once.
			Assert.False(c.Setup(this.temp, "T_", null, out string err));
			Assert.Contains("TaskLauncher not found", err);

			// NewClient passes false and asserts success with the same missing path, so here the
			// failure only surfaces when a request is sent.
			c = NewClient(missing);
			RC rc = c.ConvertFile(new FileSource("/tmp/a.doc"), this.temp, FileType.Pdf, out IniFile result);
			Assert.Equal(RC.TPERR_FATAL, rc);
			Assert.Equal((int)RC.TPERR_FATAL, result.GetInt("Result", "Retcode"));
			// The error details name the path that was tried.
			Assert.Contains(missing, result.GetString("Result", "ErrorDetails"));
			Assert.Contains("TaskLauncher not found", c.abnormal);
		}

		[Fact]
		public void HangingTaskLauncher_TimesOutOrIsCancelled()
		{
			var c = NewClient(Script("exec sleep 30"));
			// The script sleeps 30 seconds, far beyond both half-second limits, and the 10-second
			// bound shows the process is not waited out.
			c.SetTimeout(TimeSpan.FromSeconds(0.5), TimeSpan.FromSeconds(0.5));
			var sw = Stopwatch.StartNew();
			RC rc = c.ConvertFile(new FileSource("/tmp/a.doc"), this.temp, FileType.Pdf, out IniFile result);
			Assert.Equal(RC.ActionTimeout, rc);
			Assert.True(sw.Elapsed < TimeSpan.FromSeconds(10));
			Assert.Contains("did not finish", result.GetString("Result", "ErrorDetails"));
			// The client polled OnWaitForTL while it waited.
			Assert.True(c.waits > 0);

			// With both timeouts zero, this run ends only by the cancel check, which turns true
			// once more than three waits are counted.
			c.SetTimeout(TimeSpan.Zero, TimeSpan.Zero);
			c.cancel = () => c.waits > 3;
			var q = new IniFile();
			q.SetString("Query", "Verb", "CsScript");
			Assert.Equal(RC.Cancelled, c.SendCommand(q));
			// The Cancelled code is also written into the query's [Result] section.
			Assert.Equal((int)RC.Cancelled, q.GetInt("Result", "Retcode"));
		}

		[Fact]
		public void Answers_AreReadBackFromTheRequestFile()
		{
			// The stand-in keeps a copy of the request and answers with one file made.
			var c = NewClient(Script("cp \"$1\" \"$1.req\"\nprintf '\\n[Result]\\nRetcode=0\\nF_0=/out/a.pdf\\n' >> \"$1\""));
			c.pageRange = "2-3";
			// The client's pageRange must show up as [General] PageRange in the request.
			RC rc = c.ConvertFile(new FileSource("/in/a.doc"), "/out", FileType.Pdf, out IniFile result);
			Assert.Equal(RC.Success, rc);
			Assert.Equal("/out/a.pdf", result.GetString("Result", "F_0"));
			// The .req copy is the request as written, taken before the script appends its answer.
			var req = IniFile.FromFile(Directory.GetFiles(c.TempFolderPath, "*.req")[0]);
			Assert.Equal("Convert", req.GetString("Query", "Verb"));
			Assert.Equal("/in/a.doc", req.GetString("Query", "Filepath"));
			Assert.Equal("2-3", req.GetString("General", "PageRange"));

			// An error answer gives its RC; a TaskLauncher that ends without [Result] is an abnormal exit.
			c = NewClient(Script($"printf '\\n[Result]\\nRetcode={(int)RC.FileNotFound}\\nErrorDetails=no file\\n' >> \"$1\""));
			// A Retcode written as the number of FileNotFound maps back to that RC.
			Assert.Equal(RC.FileNotFound, c.GetPagesCount("/in/x.pdf", null, out int pages, false, false, null));
			c = NewClient(Script("exit 3"));
			var q = new IniFile();
			q.SetString("Query", "Verb", "CsScript");
			// With no [Result] section, the script's exit code 3 becomes the RC.
			Assert.Equal((RC)3, c.SendCommand(q));
			Assert.Contains("without a result", c.abnormal);
		}
	}
}

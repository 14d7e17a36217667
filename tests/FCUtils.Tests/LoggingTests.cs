/*
 * Exercises the logging classes. AppLogger rolls over at a size limit and keeps a bounded history.
 * XmlLogger writes records, nests redirected records, embeds sub-logs, renews a last record in
 * place and handles an existing file according to DuplicateFilenameMode. The last test compiles
 * and runs a C# script through CSharpScriptingWrapper. Each test instance gets its own temporary
 * folder: the constructor creates it, and Dispose deletes it with everything inside and swallows
 * any failure, so cleanup cannot fail a test. Log files are checked by parsing them back with
 * RewindableXmlReader or XDocument.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.CodeAnalysis.Scripting;
using Utils;
using Utils.Scripting;
using Xunit;

namespace FCUtils.Tests
{
	public class LoggingTests : IDisposable
	{
		readonly string root = Path.Combine(Path.GetTempPath(), "lgt_" + Guid.NewGuid().ToString("N"));

		public LoggingTests() => Directory.CreateDirectory(root);

		public void Dispose()
		{
			try { Directory.Delete(root, true); } catch { }
		}

		/// <summary>
		/// An AppLogger that records every previous log path passed to AfterOpenNextLog and writes
		/// a warning that names it. The rollover test uses both the chain of files and that
		/// warning, which becomes the first record of the new file.
		/// </summary>
		class TestLog : AppLogger
		{
			internal readonly List<string> prevLogs = new List<string>();
			public TestLog() : base("TorlaRia") { }
			protected override void AfterOpenNextLog(string prevLogFilepath)
			{
				prevLogs.Add(prevLogFilepath);
				Warning("This log file is a follow-up to log file \"" + prevLogFilepath + "\"");
			}
		}

		/// <summary>The root elements of a log file: (name, A, own text, T).</summary>
		static List<(string name, string attr, string value, DateTime time)> ReadBack(string path)
		{
			var list = new List<(string, string, string, DateTime)>();
			// FileShare.ReadWrite lets the live log be read while the logger still holds it open.
			// OnRootNode fires once for each top-level element.
			using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				new RewindableXmlReader(fs) { OnRootNode = r => list.Add((r.Name, r.GetAttribute("A"), r.Value, r.GetDateTimeAttribute())) }.Parse();
			return list;
		}

		[Fact]
		public void LogPastSizeLimit_RollsOverKeepsHistoryAndReadsBack()
		{
			var settings = new IniFile();
			settings.SetString("Log", "Folder", root);
			// A 2000-byte limit is small enough that 60 job records force several rollovers, and
			// HistorySize 2 caps how many renamed old logs are kept.
			settings.SetInt("Log", "SizeLimit", 2000);
			settings.SetInt("Log", "HistorySize", 2);
			// A closed log is renamed to the source name plus a timestamp. The regex below allows
			// an optional " (n)" suffix for two rollovers within the same second.
			var log = new TestLog { FilenameTemplate = "TorlaRia-log.xml", RenameAfterClosingTemplate = "{*SrcFileName} {*Date(yyyy-MM-dd HH-mm-ss)}" };
			log.LoadSetting(settings, "Log");
			Assert.True(log.OpenAppLog(out _, out _));
			log.PrintHeader();
			for (int i = 0; i < 60; i++)
			{
				// Each job opens a record, routes the Info line into it, then closes it with a
				// success code. The text contains <, > and &, so XML escaping is exercised on the
				// way out and back.
				var rec = log.RedirectOutputTo(log.NewRec("Hot Folder \"R1\" - \"job " + i + "\"", "?"));
				log.Info("File size: <" + i + "> & more");
				log.RestoreOutput(rec.SetJobRc(RC.Success));
			}

			var live = Path.Combine(root, "TorlaRia-log.xml");
			var history = Directory.GetFiles(root).Where(f => f != live).ToList();
			// More than two rollovers happened, yet only two old files remain, so older ones were
			// removed; the newest closed file must be among those kept.
			Assert.True(log.prevLogs.Count > 2);
			Assert.Equal(2, history.Count);
			Assert.All(history, f => Assert.Matches(@"TorlaRia-log \d{4}-\d\d-\d\d \d\d-\d\d-\d\d( \(\d+\))?\.xml$", f));
			Assert.Contains(log.prevLogs.Last(), history);

			// A closed log ends with its footer; the next one starts with a header and the follow-up line.
			foreach (var f in history)
			{
				var roots = ReadBack(f);
				Assert.Equal("Header", roots.First().name);
				Assert.Equal("Footer", roots.Last().name);
				// The T attribute must decode to a real, recent time.
				Assert.All(roots.Where(r => r.name == "R"), r => Assert.True(r.time > DateTime.Now.AddMinutes(-5)));
			}
			var records = ReadBack(live).Where(r => r.name == "R").ToList();
			// In the live file, the first record is the "w" warning written by AfterOpenNextLog,
			// and the last is the record for job 59.
			Assert.Equal("w", records[0].attr);
			Assert.Equal("This log file is a follow-up to log file \"" + log.prevLogs.Last() + "\"", records[0].value);
			Assert.Equal(("iod", "Hot Folder \"R1\" - \"job 59\""), (records.Last().attr, records.Last().value));
			Assert.True(new FileInfo(live).Length <= 2000);
			log.Close();
		}

		[Fact]
		public void RedirectedRecordsAndSublogs_AreWrittenInsideTheirRecord()
		{
			// In CacheInMem mode nothing goes to disk. GetRawStreamBytes returns null until
			// something has been logged, then the bytes that are embedded as a sub-log below.
			var mem = new XmlLogger { Loc = FileLogger.Location.CacheInMem };
			Assert.True(mem.Open("", out _, out _));
			Assert.Null(mem.GetRawStreamBytes());
			mem.Error("helper failed");

			var damaged = Path.Combine(root, "flog.xml");
			// The second record is cut off without its closing tag. The import must keep the
			// complete record and add a record saying the file is damaged.
			File.WriteAllText(damaged, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<R T=\"AAAAAAAAAAA\" A=\"i\">\nkept</R>\n<R T=\"AAAAAAAAAAA\" A=\"e\">\ncut off");

			var log = new XmlLogger();
			var path = Path.Combine(root, "main.xml");
			Assert.True(log.Open(path, out _, out _));
			var top = log.NewRec("from memory", "e");
			using (var ms = new MemoryStream(mem.GetRawStreamBytes()))
				top.AddSublogXml(ms).Write();
			log.NewRec("Emergency logfile", "ed").AddSublogXml(damaged).Write();
			log.RedirectOutputTo(log.NewRec_Info("outer"));
			log.Info("in outer");
			// Redirections nest: Info goes into "outer" and Warning into "inner". The single
			// RestoreOutput call ends both levels, because "after" lands at the top. As asserted
			// below, both records then carry the attribute "e".
			log.RedirectOutputTo(log.NewRec_Warning("inner"));
			log.Warning("in inner");
			log.RestoreOutput(null, "e");
			log.Info("after");
			log.Close();

			// ReadXmlLogBody returns the records without one common root, so they are wrapped in
			// <Log> before XDocument can parse them.
			var doc = System.Xml.Linq.XDocument.Parse("<Log>" + XmlLoggerBody(path) + "</Log>");
			string Texts(System.Xml.Linq.XElement e) => e.Value.Trim();
			var r = doc.Root.Elements("R").ToList();
			// Four top-level records: the in-memory sub-log, the damaged-file sub-log, "outer" and
			// "after".
			Assert.Equal(4, r.Count);
			Assert.Equal(new[] { "helper failed" }, r[0].Elements("R").Select(Texts));
			Assert.Equal("kept", Texts(r[1].Elements("R").First()));
			Assert.Contains("is damaged", Texts(r[1].Elements("R").Last()));
			Assert.Equal("e", (string)r[2].Attribute("A"));
			var inner = r[2].Elements("R").Last();
			Assert.Equal(("e", "in inner"), ((string)inner.Attribute("A"), Texts(inner.Element("R"))));
			Assert.Equal("after", Texts(r[3]));
		}

		static string XmlLoggerBody(string path)
		{
			// The error text is the assertion message, so a failed read shows its reason.
			Assert.True(XmlLogger.ReadXmlLogBody(path, out var body, out var error), error);
			return body;
		}

		[Fact]
		public void RenewedRecord_ReplacesTheLastOne_UntilTheFileIsCleared()
		{
			var log = new XmlLogger();
			var path = Path.Combine(root, "renew.xml");
			Assert.True(log.Open(path, out _, out _));
			var last = new RenewingLastLogRecord();
			// Each PrintRecord through the same RenewingLastLogRecord replaces the previous record
			// instead of adding one. The counter is incremented before each call, so after three
			// calls the file holds only "3 checks".
			for (int i = 0; i < 3; i++)
				last.PrintRecord(log, "no mail", "no mail; " + ++last.times + " checks", "i");
			Assert.Equal(new[] { "no mail; 3 checks" }, ReadBack(path).Select(r => r.value));

			// After the content is replaced (ClearLog), a stored position must not blank anything.
			log.NewRec("temp", "i.r").Write(out long pos, out long size, out long fileTime, out _);
			// Write reported where the record sits and the file time. Once the creation time is
			// reset, that stored time no longer matches, so TryOverwriteWithSpaces refuses and the
			// record is still readable after Close.
			log.ForceSetFileCreationTime();
			Assert.False(XmlLogger.Rec.TryOverwriteWithSpaces(log, pos, size, fileTime));
			log.Close();
			Assert.Equal("temp", ReadBack(path).Last().value);
		}

		[Fact]
		public void ExistingLogFile_IsHandledByDuplicateFilenameMode()
		{
			var path = Path.Combine(root, "dup.xml");
			// A log with one record already sits at the path, and each mode below meets it.
			File.WriteAllText(path, "<R T=\"AAAAAAAAAAA\" A=\"i\">\nold</R>\n");
			bool OpenWith(FileLogger.DuplicateFilenameMode mode, out XmlLogger log, out string error)
			{
				log = new XmlLogger { DupFilenameMode = mode };
				return log.Open(path, out error, out _);
			}

			// Deny refuses to open and names the existing path in the error.
			Assert.False(OpenWith(FileLogger.DuplicateFilenameMode.Deny, out _, out var error));
			Assert.Contains(path, error);

			Assert.True(OpenWith(FileLogger.DuplicateFilenameMode.AppendIndex, out var indexed, out _));
			// AppendIndex leaves the existing file alone and opens the next free indexed name.
			Assert.Equal(Path.Combine(root, "dup (1).xml"), indexed.Path);
			indexed.Close();

			Assert.True(OpenWith(FileLogger.DuplicateFilenameMode.AddTail, out var tail, out _));
			tail.Info("new");
			tail.Close();
			// AddTail keeps the old record and appends the new one after it.
			Assert.Equal(new[] { "old", "new" }, ReadBack(path).Select(r => r.value));

			Assert.True(OpenWith(FileLogger.DuplicateFilenameMode.Overwrite, out var over, out _));
			over.Info("only");
			over.Close();
			// Overwrite drops the old content completely.
			Assert.Equal(new[] { "only" }, ReadBack(path).Select(r => r.value));
		}

		[Fact]
		public async System.Threading.Tasks.Task CSharpScript_CompiledAndRun_ReturnsItsValue()
		{
			var script = Path.Combine(root, "s.csx");
			// The script reads contextData from the globals object passed to RunAsync. With 20 it
			// evaluates 20 * 2 + 2 = 42; anything that is not an int gives -1.
			File.WriteAllText(script, "contextData is int n ? n * 2 + 2 : -1");
			var wrapper = new CSharpScriptingWrapper();
			// The name "s" registers the compiled script for the later RunAsync, Status and
			// GetErrorDetails calls.
			Assert.True(wrapper.TryCompileScript(script, "s", typeof(ScriptRunDataBase), ScriptOptions.Default));
			Assert.Equal(42, (await wrapper.RunAsync("s", new ScriptRunDataBase(20))).ReturnValue);
			// A script that does not compile is refused at compile time, with its error.
			File.WriteAllText(script, "int x = \"a\"; x");
			Assert.False(wrapper.TryCompileScript(script, "bad", typeof(ScriptRunDataBase), ScriptOptions.Default));
			Assert.Equal(CSharpScriptingWrapper.ScriptStatus.CompilationError, wrapper.Status("bad"));
			// CS0029 is the C# compiler error for a missing implicit conversion, here from string
			// to int.
			Assert.Contains("CS0029", wrapper.GetErrorDetails("bad"));
		}
	}
}

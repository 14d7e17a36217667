/*
 * Tests three Utils pieces: AppSettings persistence through a subclass that implements DoLoad and
 * DoSave, the name ownership of Win32.SingleAppInstance, and command-line parsing into Scriptable
 * parameters through CmdLineWrapper and ScriptItem. The settings test uses a sub folder with a
 * unique name under ApplicationData and deletes it at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Utils;
using Xunit;

namespace FCUtils.Tests
{
	public class AppSettingsTests
	{
		/// <summary>Derived the way the programs derive their settings (FMSettings, SvcSettings ...).</summary>
		class TestSettings : AppSettings
		{
			public bool runAsService;
			public int count;
			public string language;
			public List<string> history = new List<string>();

			/// <summary>
			/// The location fields are set before Setup; the test shows that Setup creates
			/// FolderPath and that FilePath becomes FolderPath/TestApp.settings.
			/// </summary>
			public TestSettings(string subFolder)
			{
				Fid = Environment.SpecialFolder.ApplicationData;
				SubFolderName = subFolder;
				FileName = "TestApp";
				FileExt = "settings";
				Setup();
			}

			/// <summary>
			/// DoLoad runs even when no file was read; each getter then returns its default
			/// argument, such as true and 7.
			/// </summary>
			protected override void DoLoad(bool readenOk)
			{
				runAsService = GetBool("TestApp", "RunAsService", true);
				count = GetInt("TestApp", "Count", 7);
				language = GetString("Interface", "Language", "en");
				history = GetStringEntriesList("Interface", "CmdHistory");
			}

			protected override void DoSave()
			{
				// Clear comes first so that keys from an earlier save cannot survive; the
				// shorter-history check depends on this.
				Clear();
				SetBool("TestApp", "RunAsService", runAsService);
				SetInt("TestApp", "Count", count);
				SetString("Interface", "Language", language);
				SetStringEntriesList(history, "Interface", "CmdHistory");
			}
		}

		[Fact]
		public void SettingsSavedAndLoaded()
		{
			// A GUID in the folder name keeps test runs from reading each other's settings.
			string sub = "FCUtilsTests-" + Guid.NewGuid().ToString("N");
			var s = new TestSettings(sub);
			try
			{
				Assert.True(Directory.Exists(s.FolderPath));
				// No file yet: Load reports it, DoLoad still sets the defaults.
				Assert.False(s.Load());
				Assert.True(s.runAsService);
				Assert.Equal(7, s.count);

				s.runAsService = false;
				s.count = 42;
				s.language = "de";
				s.history = new List<string> { "dir", "status", "quit" };
				Assert.True(s.Save());
				Assert.Equal(Path.Combine(s.FolderPath, "TestApp.settings"), s.FilePath);
				Assert.True(File.Exists(s.FilePath));

				// A new instance reads what s wrote, so the values really went through the file.
				var s2 = new TestSettings(sub);
				Assert.True(s2.Load());
				Assert.False(s2.runAsService);
				Assert.Equal(42, s2.count);
				Assert.Equal("de", s2.language);
				Assert.Equal(new[] { "dir", "status", "quit" }, s2.history);

				// A shorter list replaces the longer one: no stale entry stays behind.
				s2.history = new List<string> { "help" };
				Assert.True(s2.Save());
				var s3 = new TestSettings(sub);
				// The return value is not needed; only the loaded history is checked.
				s3.Load();
				Assert.Equal(new[] { "help" }, s3.history);
			}
			finally
			{
				// Removes the whole unique folder, including the settings file.
				Directory.Delete(s.FolderPath, true);
			}
		}

		[Fact]
		public void SingleAppInstanceOwnsTheName()
		{
			const string name = "FCUtilsTests.SingleAppInstance";
			// The name is checked before any instance exists, so it must not be held yet.
			Assert.False(Win32.SingleAppInstance.IsAlreadyRunning(name));
			var first = new Win32.SingleAppInstance(name);
			var second = new Win32.SingleAppInstance(name);
			// The first instance owns the name; the second opens it but is not the single
			// instance.
			Assert.True(first.Opened && first.IsSingleInstance);
			Assert.True(second.Opened);
			Assert.False(second.IsSingleInstance);
			Assert.True(Win32.SingleAppInstance.IsAlreadyRunning(name));
			second.Dispose();
			first.Dispose();
			// With both earlier instances disposed, a new one owns the name again.
			using (var third = new Win32.SingleAppInstance(name))
				Assert.True(third.IsSingleInstance);
		}

		class ActionParams : Scriptable
		{
			public ActionParams()
			{
				Name = "break";
				AddInt("insert_at", -1, "index");
				AddBool("alpha", false, "alpha");
				// Choice values map "actions_chain" to 0 and "job" to 1; the test passes "JOB" and
				// gets 1, so matching ignores case.
				AddChoice("subject", new List<Tuple<string, int>> { Tuple.Create("actions_chain", 0), Tuple.Create("job", 1) }, 0, "subject");
			}
		}

		[Fact]
		public void CommandLineFillsScriptable()
		{
			// Two -action switches, each followed by key:value items; -log carries its value after
			// the colon.
			var cmd = new CmdLineWrapper(new[] { "-action", "break", "subject:JOB", "alpha:yes", "insert_at:3", "color:red", "-log:out.log", "-action", "break", "insert_at:x" });
			Assert.Equal("out.log", cmd.GetParams("log", 0));

			var item = ScriptItem.FromCmdLineItem(cmd.GetSwitch("action"));
			Assert.Equal("break", item.name);
			var p = new ActionParams();
			var warnings = new StringBuilder();
			// An unknown key is only reported when unknown keys are to be ignored.
			Assert.True(p.FromScriptItem(item, true, warnings));
			Assert.Equal(1, p.GetInt("subject"));
			Assert.True(p.GetBool("alpha"));
			Assert.Equal(3, p.GetInt("insert_at"));
			Assert.Contains("color", warnings.ToString());
			// When unknown keys are not ignored, the "color" item makes parsing fail.
			Assert.False(new ActionParams().FromScriptItem(item, false, new StringBuilder()));

			// Deleting the handled switch moves on to the next one, whose bad number fails.
			cmd.DeleteSwitch(item);
			var next = ScriptItem.FromCmdLineItem(cmd.GetSwitch("action"));
			// "insert_at:x" is not a number, so parsing fails even with unknown keys ignored.
			Assert.False(new ActionParams().FromScriptItem(next, true, new StringBuilder()));
			cmd.DeleteSwitch(next);
			Assert.False(cmd.HasSwitch("action"));

			// A stray word before the first switch, followed by a switch with no items, is
			// rejected with CmdLineParameterException.
			Assert.Throws<CmdLineParameterException>(() => new CmdLineWrapper(new[] { "stray", "-action" }));
		}
	}
}

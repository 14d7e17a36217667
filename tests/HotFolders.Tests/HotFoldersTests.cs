using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Utils;
using Xunit;

namespace HotFolders.Tests
{
	public class HotFoldersTests : IDisposable
	{
		class TestCore : Core
		{
			public List<Rule> Rules => rules;
		}

		readonly string root = Path.Combine(Path.GetTempPath(), "hf-tests-" + Guid.NewGuid().ToString("N"));
		string Dir(string name) => Directory.CreateDirectory(Path.Combine(root, name)).FullName;

		public void Dispose() { try { Directory.Delete(root, true); } catch (Exception) { } }

		/// <summary>Writes the settings file and one rule file "R(…).rule" naming the action, and loads them through Core.LoadSettings.</summary>
		TestCore LoadCore(string actionName, int newFilesTimeout, out RC rc)
		{
			string settings = Dir("settings");
			File.WriteAllText(Path.Combine(settings, "TorlaRia.settings"),
				$"[HotFolders]\nDefaultFolder={Dir("default")}\nProcessingFolder={Path.Combine(root, "prc")}\n" +
				$"UnableToProcessFolder={Path.Combine(root, "utp")}\nNewFilesTimeout={newFilesTimeout}\nLockedFilesTimeout=50\n");
			var entries = new Dictionary<string, string>
			{
				["Content.ini"] = $"[Rule]\nName=Invoices\nId=1234\nActive=1\n[FilesAndFolders]\nSource=0\nHotFolder={Dir("hot")}\nProcessedFolder={Dir("done")}\n",
				["A(1,1)/Action.ini"] = $"[Action]\nName={actionName}\n",
				["A(1,1)/Settings.ini"] = "",
			};
			using (var zip = ZipFile.Open(Path.Combine(settings, "R(test).rule"), ZipArchiveMode.Create))
				foreach (var e in entries)
					using (var w = new StreamWriter(zip.CreateEntry(e.Key).Open(), new UTF8Encoding(false)))
						w.Write(e.Value);

			var log = new XmlLogger();
			log.Open(Path.Combine(root, "log.xml"), out _, out _);
			var core = new TestCore { AppName = "TorlaRia", settingsFolder = settings, settingsFile = Path.Combine(settings, "TorlaRia.settings"), tempFolder = Dir("temp"), log = log, IsTerminating = () => false };
			var ini = new IniFile();
			Assert.True(ini.LoadFromFile(core.settingsFile));
			rc = core.LoadSettings(in ini, out _, out _);
			return core;
		}

		[Fact]
		public void LoadSettings_ReadsTheSettingsFileAndTheRuleWithItsAction()
		{
			var core = LoadCore("testNoop", 0, out RC rc);

			Assert.Equal(RC.OK, rc);
			Assert.Equal(Path.Combine(root, "utp"), core.ss.unableToProcessFolder);
			Assert.True(Directory.Exists(Path.Combine(root, "prc")));
			var rule = Assert.Single(core.Rules);
			Assert.Equal(("Invoices", 1234u, Path.Combine(root, "hot")), (rule.Name, rule.Id, rule.HotFolder));
			Assert.Equal("testNoop", Assert.Single(Assert.Single(rule.actions)).HFA.Name);
		}

		[Fact]
		public void DroppedFile_IsMovedToTheProcessingFolderWithItsFileinfo_ButALockedOneStays()
		{
			var rule = LoadCore("testNoop", 0, out _).Rules[0];
			File.WriteAllText(Path.Combine(rule.HotFolder, "a.txt"), "a");
			string locked = Path.Combine(rule.HotFolder, "b.txt");

			using (new FileStream(locked, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
				Assert.Equal(RC.OK, rule.CheckSource());

			var moved = Directory.GetFiles(Path.Combine(root, "prc"), "*.txt", SearchOption.AllDirectories);
			Assert.Equal("a.txt", Path.GetFileName(Assert.Single(moved)));
			var info = IniFile.FromFile(Assert.Single(Directory.GetFiles(Path.Combine(root, "prc"), "fileinfo.ini", SearchOption.AllDirectories)));
			Assert.True(info.GetBool("File", "AlreadyPlacedInProcessingFolder"));
			Assert.Equal(moved[0], info.GetString("File", "Filepath").Replace('\\', '/'));
			Assert.Equal(new[] { locked }, Directory.GetFiles(rule.HotFolder));
		}

		[Fact]
		public void FileNewerThanTheNewFilesTimeout_StaysInTheHotFolder()
		{
			var rule = LoadCore("testNoop", 3600, out _).Rules[0];
			File.WriteAllText(Path.Combine(rule.HotFolder, "a.txt"), "a");

			Assert.Equal(RC.OK, rule.CheckSource());

			Assert.Single(Directory.GetFiles(rule.HotFolder));
			Assert.False(Directory.Exists(Path.Combine(root, "prc", "R(" + Base64.ToBase64StringUrlSafe(1234u) + ")", "0")));
		}

		[Fact]
		public void RuleNamingAnActionNoPluginProvides_RefusesItsDocument()
		{
			var core = LoadCore("noSuchAction", 0, out RC loaded);
			var rule = core.Rules[0];
			RC? finished = null;
			core.OnRuleFileProcessing = (r, name, docUid, stage, rc, results) => { if (stage == Rule.FileProcessingStage.Finished) finished = rc; };
			File.WriteAllText(Path.Combine(rule.HotFolder, "a.txt"), "a");
			Assert.Equal(RC.OK, rule.CheckSource());

			rule.Run(Directory.GetFiles(Path.Combine(root, "prc"), "a.txt", SearchOption.AllDirectories)[0], 0, false);

			Assert.Equal(RC.OK, loaded);
			Assert.Empty(rule.actions);
			Assert.Equal(RC.IMAGING_ERR_UNEXPECTED, finished);
			Assert.True(File.Exists(Path.Combine(root, "utp", "a.txt")));
		}
	}
}

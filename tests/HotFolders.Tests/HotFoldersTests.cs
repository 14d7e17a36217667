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

		/// <summary>
		/// Writes the settings file and a rule file "R(…).rule" with one root chain per action (name, Settings.ini), and
		/// loads them through Core.LoadSettings.
		/// </summary>
		TestCore LoadCore(out RC rc, string hotFoldersSettings, params (string name, string settings)[] rootChains) => LoadCore(out rc, hotFoldersSettings, "", rootChains);

		TestCore LoadCore(out RC rc, string hotFoldersSettings, string filesAndFolders, params (string name, string settings)[] rootChains)
		{
			string settings = Dir("settings");
			File.WriteAllText(Path.Combine(settings, "TorlaRia.settings"),
				$"[HotFolders]\nDefaultFolder={Dir("default")}\nProcessingFolder={Path.Combine(root, "prc")}\n" +
				$"UnableToProcessFolder={Path.Combine(root, "utp")}\nLockedFilesTimeout=50\nNewFilesTimeout=0\n{hotFoldersSettings}");
			var entries = new Dictionary<string, string>
			{
				["Content.ini"] = $"[Rule]\nName=Invoices\nId=1234\nActive=1\n[FilesAndFolders]\nSource=0\nHotFolder={Dir("hot")}\nProcessedFolder={Dir("done")}\n{filesAndFolders}",
			};
			for (int i = 0; i < rootChains.Length; i++)
			{
				entries[$"A({i + 1},1)/Action.ini"] = $"[Action]\nName={rootChains[i].name}\n";
				entries[$"A({i + 1},1)/Settings.ini"] = rootChains[i].settings;
			}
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

		TestCore LoadCore(string actionName, int newFilesTimeout = 0) => LoadCore(out _, $"NewFilesTimeout={newFilesTimeout}\n", (actionName, ""));

		/// <summary>Drops a file into the rule's hot folder, queues it and runs it; gives the job's result (stage Finished).</summary>
		static RC? DropAndRun(TestCore core, string root)
		{
			var rule = core.Rules[0];
			RC? finished = null;
			core.OnRuleFileProcessing = (r, name, docUid, stage, rc, results) => { if (stage == Rule.FileProcessingStage.Finished) finished = rc; };
			File.WriteAllText(Path.Combine(rule.HotFolder, "a.txt"), "a");
			Assert.Equal(RC.OK, rule.CheckSource());
			rule.Run(Directory.GetFiles(Path.Combine(root, "prc"), "a.txt", SearchOption.AllDirectories)[0], 0, false);
			return finished;
		}

		[Fact]
		public void LoadSettings_ReadsTheSettingsFileAndTheRuleWithItsAction()
		{
			// an exclude list emptied in the rule's settings stays empty (the default masks came back)
			var core = LoadCore(out RC rc, "", "HotFolderExcludeMasks=\n", ("testNoop", ""));

			Assert.Equal(RC.OK, rc);
			Assert.Empty(core.Rules[0].HotFolderExcludeMasks);
			Assert.Equal(Path.Combine(root, "utp"), core.ss.unableToProcessFolder);
			Assert.True(Directory.Exists(Path.Combine(root, "prc")));
			var rule = Assert.Single(core.Rules);
			Assert.Equal(("Invoices", 1234u, Path.Combine(root, "hot")), (rule.Name, rule.Id, rule.HotFolder));
			Assert.Equal("testNoop", Assert.Single(Assert.Single(rule.actions)).HFA.Name);
		}

		/// <summary> At the start, a document left in processing for a rule no longer there goes to "unable to process" (it was deleted with the folder). </summary>
		[Fact]
		public void Start_KeepsTheDocumentsOfARuleNoLongerThere()
		{
			var core = LoadCore("testNoop");
			File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(root, "prc", "R(gone)", "7", "O")).FullName, "left.txt"), "left");
			try { core.Start(); } catch (Exception) { /* the orphaned-TaskLauncher search after it needs Windows */ }
			Assert.True(File.Exists(Path.Combine(root, "utp", "left.txt")));
		}

		[Fact]
		public void DroppedFile_IsMovedToTheProcessingFolderWithItsFileinfo_ButALockedOneStays()
		{
			var rule = LoadCore("testNoop").Rules[0];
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

		/// <summary> An archive that can't be unpacked nor copied to "unable to process" stays in the hot folder (it was deleted). </summary>
		[Fact]
		public void BrokenArchive_ThatCannotBeSetAside_StaysInTheHotFolder()
		{
			var rule = LoadCore("testNoop").Rules[0];
			Directory.Delete(Path.Combine(root, "utp"));
			File.WriteAllText(Path.Combine(root, "utp"), "a file where the folder should be");
			string zip = Path.Combine(rule.HotFolder, "bad.zip");
			File.WriteAllText(zip, "not a zip");

			rule.CheckSource();

			Assert.True(File.Exists(zip));
		}

		[Fact]
		public void FileNewerThanTheNewFilesTimeout_StaysInTheHotFolder()
		{
			var rule = LoadCore("testNoop", 3600).Rules[0];
			File.WriteAllText(Path.Combine(rule.HotFolder, "a.txt"), "a");

			Assert.Equal(RC.OK, rule.CheckSource());

			Assert.Single(Directory.GetFiles(rule.HotFolder));
			Assert.False(Directory.Exists(Path.Combine(root, "prc", "R(" + Base64.ToBase64StringUrlSafe(1234u) + ")", "0")));
		}

		[Fact]
		public void RuleNamingAnActionNoPluginProvides_RefusesItsDocument()
		{
			var core = LoadCore(out RC loaded, "", ("noSuchAction", ""));

			Assert.Equal(RC.IMAGING_ERR_UNEXPECTED, DropAndRun(core, root));

			Assert.Equal(RC.OK, loaded);
			Assert.Empty(core.Rules[0].actions);
			Assert.True(File.Exists(Path.Combine(root, "utp", "a.txt")));
		}

		[Fact]
		public void BreakActionsChainOnError_GoesOnWithTheNextRootChain_AndTellsOfTheFailedOne()
		{
			var core = LoadCore(out _, "ErrorHandlingMode=0\n", ("testNoop", "[Test]\nFail=1\n"), ("testNoop", ""));

			Assert.Equal(RC.HotFolders_ActionsChainCompletedWithErrors, DropAndRun(core, root));

			Assert.True(File.Exists(Path.Combine(root, "done", "a.txt")));
		}
	}
}

/*
 * Inserts either blank pages or the pages of another file into the processed document, producing a
 * PDF. GetSettings and EditSettings wrap Data, which parses the action's INI string into
 * InsertFileData under the "Settings" section and into a TP_Converter that holds the converter
 * options. Run builds its own converter from the job settings and writes the result into a
 * temporary folder. For blank pages it adds an edit operation. For a file it sets PDF combine
 * options and converts the inserted file. The result is copied beside the source, the source is
 * deleted when the name changed, and the temporary data is always cleaned up.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;

using HotFolders;
using HotFolders.Action;
using TaskProcessor.Communicator;
using Utils;
using Utils.Controls;
using Utils.Localization;

namespace HotFolders.Action
{
	// ReplaceTP
	using Communicator = TaskProcessor.Communicator.Communicator;

	public class InsertFile_SubAction : PluginAction_Base
	{
		ResourceDictionary resources;
		public InsertFile_SubAction(ResourceDictionary resources)
		{
			this.resources = resources;
		}
		
		public override string Name => "";
		public override string Description => "";
		public override string MenuGroup => "";
		/// <summary>
		/// Returns null when the resource dictionary has no "InsertFile_img" entry.
		/// </summary>
		public override object Image => resources.Contains("InsertFile_img") ? resources["InsertFile_img"] : null;
		
		public override void GetSettings(ActionSettings settings, out List<string> descriptions)
		{
			Data d = new Data(settings);
			// The list holds the full, short and medium descriptions, in that order.
			descriptions = new List<string>() { d.FullDescription(), d.Description(), d.MediumDescription() };
			settings.canBeLastActionInChain = d.CanBeLastActionInChain();
			d.ToActionSettings(settings);
		}

		public override bool EditSettings(EditSettingsData esdata)
		{
			Data d = new Data(esdata.settings);
			// Without a converter the dialog is not shown and the settings count as unchanged.
			if(d.tpc==null) return false;

			var dlg = new EditSettings_InsertFile_Dialog(this, d, esdata) { Owner = esdata.windowOwner as Window };
			// In debug mode the dialog is handed back unshown, and true is returned.
			if(esdata.getDialogWindowForDebug) { esdata.dlgWindow = dlg; return true; }

			if(dlg.ShowDialog() == true)
			{
				esdata.descriptionString = d.Description();
				esdata.settings.variant = esdata.variant;

				// True is returned only when the serialized settings string differs from the one
				// before the dialog, so re-saving the same values reports no change.
				string oldSettings = esdata.settings.settings;
				d.ToActionSettings(esdata.settings);
				return (oldSettings != esdata.settings.settings);
			}
			return false;
		}

		internal class InsertFileData
		{
			internal enum InsertionObject { File, EmptyPages }
			internal InsertionObject insertionObject;
			internal string filepath, pageRange;
			internal int emptyPagesNumber, insertIdx;
			internal const string en_InsertionObject = "InsertionObject";
			internal const string en_EmptyPagesNumber = "EmptyPagesNumber";
			internal const string en_InsertIdx = "InsertIdx";

			internal void FromIni(IniFile ini)
			{
				// The defaults are: insert a file, empty path, "all" pages, one blank page, index
				// -1 (the end). The enum is stored as its int value.
				insertionObject = (InsertionObject)ini.GetInt("Settings", en_InsertionObject, (int)InsertionObject.File);
				filepath = ini.GetString("Settings", "Filepath", "");
				pageRange = ini.GetString("Settings", "PageRange", "all");
				emptyPagesNumber = ini.GetInt("Settings", en_EmptyPagesNumber, 1);
				insertIdx = ini.GetInt("Settings", en_InsertIdx, -1);
			}
			internal void ToIni(IniFile ini)
			{
				ini.SetInt("Settings", en_InsertionObject, (int)insertionObject);
				ini.SetString("Settings", "Filepath", filepath);
				ini.SetString("Settings", "PageRange", pageRange);
				ini.SetInt("Settings", en_EmptyPagesNumber, emptyPagesNumber);
				ini.SetInt("Settings", en_InsertIdx, insertIdx);
			}
			internal static void SetToPIL(PropertyItemList lst, IniFile from)
			{
				InsertFileData data = new InsertFileData();
				data.FromIni(from);
				string groupName = T._("Insert file");
				
				List<Tuple<string, int>> insertionObject = new List<Tuple<string, int>>();
				// Each enum member becomes a list entry that pairs its name with its int value,
				// matching how FromIni reads the key.
				foreach(InsertionObject e in Enum.GetValues(typeof(InsertionObject)))
					insertionObject.Add(new Tuple<string, int>(e.ToString(), (int)e));
				lst.AddListBox(groupName, "Settings", en_InsertionObject, T._("What to insert"), (int)data.insertionObject, null, insertionObject);
				UpDownItem ud = lst.AddLongUpDown(groupName, "Settings", en_InsertIdx, T._("After page"), data.insertIdx);
				
				lst.AddSeparator(groupName);
				lst.AddFilePicker(groupName, "Settings", "Filepath", T._("File"), data.filepath, null, null);
				lst.AddPageRangePicker(groupName, "Settings", "PageRange", T._("Page range"), data.pageRange, "all");

				lst.AddSeparator(groupName);
				lst.AddLongUpDown(groupName, "Settings", en_EmptyPagesNumber, T._("Number of pages to add"), data.emptyPagesNumber);
			}
		}
		public class Data : PluginAction_SettingsHelper
		{
			internal TP_Converter tpc = null;
			internal InsertFileData data = new InsertFileData();

			internal Data(ActionSettings settings)
			{
				FromActionSettings(settings);
			}

			public override string Description()
			{
				if(data.insertionObject == InsertFileData.InsertionObject.File)
					return string.Format(T._("Insert file \"{0}\""), LongPath.GetFileName(data.filepath));
				else
					return string.Format(T._("Insert empty pages"));
			}

			public override void FromActionSettings(ActionSettings settings)
			{
				// A null parse result becomes an empty INI, so every value falls back to its
				// default.
				IniFile ini = IniFile.FromString(settings.settings) ?? new IniFile();

				Settings_FromIni(this, ini);
				// Width and height share the "Dialog/Size" key at indexes 0 and 1. A value of -1
				// means no saved size.
				this.dialogWidth = (double)ini.GetFloat("Dialog", "Size", -1, 0);
				this.dialogHeight = (double)ini.GetFloat("Dialog", "Size", -1, 1);
				
				tpc = new TP_Converter(settings.ss);
				// The second argument is false for an empty INI. LoadSettings then swaps
				// task-processor defaults for FM defaults.
				tpc.LoadSettings(ini, !ini.IsEmpty());
			}
			public static void Settings_FromIni(Data d, IniFile ini)
			{
				d.data.FromIni(ini);
			}

			override public void ToActionSettings(ActionSettings val)
			{
				IniFile ini = new IniFile();

				Settings_ToIni(this, ini);
				ini.SetFloat("Dialog", "Size", (decimal)this.dialogWidth, 0);
				ini.SetFloat("Dialog", "Size", (decimal)this.dialogHeight, 1);
				// The converter settings are appended to the same INI after the insert data and
				// the dialog size.
				tpc?.SaveSettings(ini);
				val.settings = ini.ToString();
			}
			public static void Settings_ToIni(Data d, IniFile ini)
			{
				d.data.ToIni(ini);
			}
		}

		/// <summary>
		/// An index of 0 means "at the beginning" and -1 means "at the end". Any other value prints
		/// the resolved index, so 5 gives "at the page number 5". The tests use the stored value,
		/// so blank pages with a stored 0 still read "at the beginning".
		/// </summary>
		static string GetInsertPlaceString(ref OperData d)
		{
			if(d.data.insertIdx == 0)						//0 at the beginning
				return "at the beginning";
			else if(d.data.insertIdx == -1)					//-1 at the end
				return "at the end";
			return "at the page number " + d.insertIdx;
		}
		/// <summary>
		/// Pairs the stored settings with the index actually passed to the converter, which may
		/// differ for blank pages.
		/// </summary>
		struct OperData
		{
			public InsertFileData data;
			public int insertIdx;
		}

		public override bool ConvertOldSettings(string variant, byte[] oldSettings, int major, int minor, ActionSettings curSettings) => false;
		
		public class TP_Converter : Converter
		{
			internal RunData rdata;
			private readonly SerializableSettings ss;
			internal TP_Converter(SerializableSettings ss): base()
			{
				this.ss = ss;
				TP_Ctor(this, ss, nameof(TP_Converter));
			}

			/// <summary>
			/// Job termination is checked first, then cancellation of this document by its uid.
			/// </summary>
			protected override bool IsCancelling()
			{
				if(rdata.IsTerminating?.Invoke() == true) return true;
				return rdata.IsDocumentCancelling?.Invoke(rdata.docUid) == true;
			}

			protected override void OnWaitForTL()
			{
				Win32.AppProcessMessages();
			}
			
			protected override void OnAbnormalExit(RC rc, string reason)
			{
				rdata.log.Error("TaskLauncher was closed due to unrecoverable error\n" + reason);
			}

			public RC ConvertFileTo(string filepath, FileType dstf, string outputFolder, out string outFile)
			{
				outFile = null;
				RC rc = ConvertFile(new FileSource(filepath), outputFolder, dstf, out IniFile res);
				if(rc == RC.OK)
				{
					// The output path is the first "F_" entry of the "Result" section. An OK
					// result with no such entry is turned into ConversionFailed.
					List<string> lst = res.GetStringEntriesList("Result", "F_");
					if(lst.IsNullOrEmpty())
					{
						lst = null;
						rc = RC.ConversionFailed;
					}
					else
						outFile = lst[0];
				}
				return rc;
			}

			internal void LoadSettings(IniFile ini, bool readenOk)
			{
				// FM defaults replace the task-processor defaults only when the INI was not read.
				if(!readenOk) ReplaceTPDefaultsToFMDefaults(ini, ss);
				LoadCommunicatorSetting(ini, "General", readenOk);
				LoadConvertSetting(ini, "Convert");
				LoadAdditionalSettings(ini);
				S_Pdf.Get(ini, "OutFormat_" + S_Pdf.Name);
				S_Tiff.Get(ini, "OutFormat_" + S_Tiff.Name);
				AddFMCoreSettings(this, ss);
			}

			internal void SaveSettings(IniFile ini)
			{
				SaveCommunicatorSetting(ini, "General");
				SaveConvertSetting(ini, "Convert");
				SaveAdditionalSettings(ini);
				S_Pdf.Set(ini, "OutFormat_" + S_Pdf.Name);
				S_Tiff.Set(ini, "OutFormat_" + S_Tiff.Name);
			}
		}

		public override RC Run(RunData rdata)
		{
			string fnameFull = LongPath.GetFileName(rdata.filepath);
			XmlLogger.Rec logFin = rdata.log.RedirectOutputTo(rdata.log.NewRec("Action: " + Name.CapitalizeFirstLetter() + rdata.variant, "?"));

			RC rc = RC.Fail;
			TP_Converter tpc = null;
			OperData d = new OperData();
			string tmpFolder = null;

			try
			{
				tpc = new TP_Converter(rdata.ss) { rdata = rdata };
				if(!tpc.Setup(rdata.tempFolder, Name, rdata.log, out string msg))
				{
					rdata.log.Error(msg.IsNullOrEmpty() ? "TaskProc init failed" : msg);
					return RC.TaskProcInitFailed;
				}

				// A fresh INI means only the operations added in this run are applied.
				tpc.EditOperSettings = new IniFile();

				IniFile js = new IniFile();
				// Converter options come from the job settings only when the string parses.
				// Otherwise the converter keeps its constructor state.
				if(js.LoadFromString(rdata.jobSettings.settings))
					tpc.LoadSettings(js, true);
				
				if(rdata.debugDumpScript) { tpc.DbgDumpScript(true); tpc.refreshExecutorSettings = true; }
				
				d.data = new Data(rdata.jobSettings).data;
				tmpFolder = rdata.tempFolder.GetUniqueFolder("iep", true);
				var fi = new FilesInfo();
				FileType ft = default(FileType);
				fi.GetFileType(rdata.filepath, ref ft);

				FileType midFt = FileType.PDF;
				string tmpFile = null;
				// Every branch copies the stored index, so d.insertIdx starts equal to it.
				switch(d.data.insertIdx)
				{
					default: d.insertIdx = d.data.insertIdx; break;
					case -1: d.insertIdx = -1; break;
					case 0: d.insertIdx = 0; break;
				}
				if(d.data.insertionObject == InsertFileData.InsertionObject.EmptyPages)
				{
					// Only index 0 inserts before a page: the key becomes page 1 and insertAfter
					// is false. For example, index 0 with three pages gives key "1" and three
					// entries with existingPageIndex -1. Any other index, including -1, inserts
					// after that position.
					Tp_InsertBlankPages data = new Tp_InsertBlankPages()
					{
						insertAfter = d.data.insertIdx != 0
					};
					if(d.data.insertIdx == 0)
						d.insertIdx = 1;
					else if(d.data.insertIdx == -1)
						d.insertIdx = -1;
					data.pagesToInsert[d.insertIdx.ToString()] = new List<Tp_InsertBlankPages.PageToInsert>();
					for(int i = 0; i < d.data.emptyPagesNumber; i++)
						data.pagesToInsert[d.insertIdx.ToString()].Add(new Tp_InsertBlankPages.PageToInsert() { existingPageIndex = -1 });

					data.Set(tpc.EditOperSettings, EditOperationsHelper.MakeSectionName(0, ProcId.InsertBlankPages));

					rdata.log.Info("Try insert blank page(s)");
					// The source is converted to PDF while the blank-page operation is applied.
					rc = tpc.ConvertFileTo(rdata.filepath, midFt, tmpFolder, out tmpFile);
					if(rc == RC.OK)
						rdata.log.Ok("Blank page(s) inserted");
					else
					{
						rdata.log.Error("Insert blank page(s) failed: \"" + rc.GetDescription() + "\"");
						return rc;
					}
				}
				else
				{
					string srcFile;
					// Both branches leave srcFile inside tmpFolder, because CombineFile below
					// receives only its file name. A PDF source is copied there under its own
					// name, and any other type is converted first.
					if(ft != FileType.PDF)
					{
						rc = tpc.ConvertFileTo(rdata.filepath, midFt, tmpFolder, out tmpFile);
						if(rc != RC.OK)
						{
							rdata.log.Error("Convert to PDF failed: \"" + rc.GetDescription() + "\"");
							return rc;
						}
						rdata.log.Ok("Converted to PDF");
						srcFile = tmpFile;
					}
					else
					{
						srcFile = LongPath.Combine(tmpFolder, fnameFull);
						if(!FSExtensions.CopyFile(rdata.filepath, srcFile))
						{
							rdata.log.Error($"Copy file \"{rdata.filepath}\" to folder \"{tmpFolder}\" failed");
							return RC.File_CopyFailed;
						}
					}

					tpc.S_Pdf.CombineFile = LongPath.GetFileName(srcFile);
					tpc.S_Pdf.MultipageType = MultipageType.AppendToSpecifiedPage;
					tpc.S_Pdf.InsertTo = d.insertIdx;
					// the pages of the inserted file (the settings' "Page range")
					tpc.pageRange = d.data.pageRange;

					if(tpc.S_Pdf.InsertTo == -1)
						rdata.log.Info($"Try append file \"{LongPath.GetFileName(d.data.filepath)}\"");
					else
						rdata.log.Info($"Try insert file \"{LongPath.GetFileName(d.data.filepath)}\" at position: {tpc.S_Pdf.InsertTo}");
					// Here the inserted file is the one converted. Its pages, limited by
					// pageRange, are combined into srcFile at InsertTo.
					rc = tpc.ConvertFileTo(d.data.filepath, midFt, tmpFolder, out tmpFile);
					if(rc == RC.OK)
						rdata.log.Ok("File inserted");
					else
					{
						rdata.log.Error("Insert file failed: \"" + rc.GetDescription() + "\"");
						return rc;
					}
				}

				// The result is copied next to the original under the output's file name.
				// newFilepath is set even when the copy fails.
				string dstFile = LongPath.Combine(LongPath.GetDirectoryName(rdata.filepath), LongPath.GetFileName(tmpFile));
				if(!tmpFile.CopyFile_Logged(dstFile, FSExtensions.CopyFileMode.Overwrite, rdata.log))
					rc = RC.File_CopyFailed;
				rdata.newFilepath = dstFile;

				// The original is deleted only when the output name differs, ignoring case. For
				// example, "a.tif" producing "a.pdf" removes "a.tif", while "a.pdf" was already
				// overwritten.
				if(rc == RC.OK && !LongPath.GetFileName(tmpFile).Equals(fnameFull, StringComparison.InvariantCultureIgnoreCase))
				{
					if(!FSExtensions.DeleteFile(rdata.filepath))
					{
						string err = OsError.GetErrorMessage();
						rdata.log.Error($"Remove file failed ({err}): \"{rdata.filepath}\"");
					}
				}

				if(rc == RC.OK)
				{
					if(d.data.insertionObject == InsertFileData.InsertionObject.EmptyPages)
						rdata.briefDescriptionOfTheWorkDone = $"\"{fnameFull}\": {d.data.emptyPagesNumber} empty pages inserted {GetInsertPlaceString(ref d)}";
					else
						rdata.briefDescriptionOfTheWorkDone = $"\"{fnameFull}\": file \"{LongPath.GetFileName(d.data.filepath)}\" inserted {GetInsertPlaceString(ref d)}";
				}
			}
			catch(Exception ex)
			{
				// rc keeps its last value. It is still Fail when the exception comes before any
				// step sets it.
				rdata.log.Error(ex.ToString());
			}
			finally
			{
				// Runs on every exit, including the early returns: it releases the converter,
				// removes the temporary folder and records the final rc in the job log.
				tpc?.Cleanup();
				tmpFolder.DeleteFolder();
				rdata.log.RestoreOutput(logFin.SetJobRc(rc));
			}
			return rc;
		}
	}
}

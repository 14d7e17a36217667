/*
 * Rotates a document's pages by a configured angle through a task-processor converter, as one
 * action in a hot-folder chain. Settings travel as INI text: Data parses them into the rotate
 * angle (RotateData) and a TP_Converter's communicator, convert and output-format sections, and
 * writes them back with the dialog size. GetSettings and EditSettings round-trip that text and
 * build descriptions. Run loads the job's settings into a fresh converter and adds the rotate
 * operation to its edit-operation settings. It converts in a temporary folder and copies the
 * result next to the input file.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.ComponentModel;
using System.IO;
using Utils;
using Utils.Controls;
using Utils.Localization;
using System;
using Path = System.IO.Path;
using Action = System.Action;
using TP = TaskProcessor;
using TaskProcessor.Communicator;

namespace HotFolders.Action
{
	public class Rotate_SubAction : PluginAction_Base
	{
		ResourceDictionary resources;

		public override string Name => HFLocalizedDescription.Action.Rotate.Name;

		public override string Description => HFLocalizedDescription.Action.Rotate.ShortDescription;

		public override string MenuGroup => HFLocalizedDescription.Action.Rotate.MenuGroup;

		/// <summary>
		/// Yields null when the resource dictionary has no "Rotate_img" entry.
		/// </summary>
		public override object Image => resources.Contains("Rotate_img") ? resources["Rotate_img"] : null;

		public Rotate_SubAction(ResourceDictionary resources) => this.resources = resources;

		public class Data : PluginAction_SettingsHelper
		{
			internal TP_Converter tpc = null;
			internal RotateData data = new RotateData();

			internal Data(ActionSettings settings) => FromActionSettings(settings);
			
			public override string Description() => string.Format(T._("Rotate by {0}°"), data.rotate.angle);

			public override void FromActionSettings(ActionSettings settings)
			{
				// Text that cannot be parsed falls back to an empty IniFile. The empty check below
				// then passes false to LoadSettings, so the converter's defaults are replaced
				// first.
				var ini = IniFile.FromString(settings.settings) ?? new IniFile();

				Settings_FromIni(this, ini);

				// Width and height share one key as indexes 0 and 1, and each defaults to -1 when
				// absent.
				dialogWidth = (double)ini.GetFloat("Dialog", "Size", -1, 0);
				dialogHeight = (double)ini.GetFloat("Dialog", "Size", -1, 1);
				tpc = new TP_Converter(settings.ss);
				tpc.LoadSettings(ini, !ini.IsEmpty());
			}

			public static void Settings_FromIni(Data d, IniFile ini) => d.data.FromIni(ini);

			public override void ToActionSettings(ActionSettings val)
			{
				// With no converter nothing is written, so val.settings keeps its previous text.
				if (tpc != null)
				{
					var ini = new IniFile();

					Settings_ToIni(this, ini);
					ini.SetFloat("Dialog", "Size", (decimal)dialogWidth, 0);
					ini.SetFloat("Dialog", "Size", (decimal)dialogHeight, 1);
					tpc.SaveSettings(ini);
					val.settings = ini.ToString();
				}
			}

			public static void Settings_ToIni(Data d, IniFile ini) => d.data.ToIni(ini);
		}

		internal class RotateData
		{
			internal Tp_RotatePages rotate = new Tp_RotatePages();

			internal void FromIni(IniFile ini) => rotate.Get(ini, "Rotate");
			internal void ToIni(IniFile ini) => rotate.Set(ini, "Rotate");

			internal void SetToPIL(PropertyItemList lst, IniFile from)
			{
				string groupName = T._("Rotate");

				// Rereads the angle from the given INI before filling the property list,
				// overwriting the angle held in this object.
				rotate.Get(from, "Rotate");
				Tp_DataStructExtender.Set(rotate, lst, groupName, "Rotate");
			}
		}

		public override void GetSettings(ActionSettings settings, out List<string> descriptions)
		{
			var d = new Data(settings);

			// The order is full, short, then medium description.
			descriptions = new List<string>(3) { d.FullDescription(), d.Description(), d.MediumDescription() };
			settings.canBeLastActionInChain = d.CanBeLastActionInChain();
			// Writes the parsed settings back, so the stored text is regenerated from the loaded
			// values.
			d.ToActionSettings(settings);
		}

		public override bool EditSettings(EditSettingsData esdata)
		{
			var d = new Data(esdata.settings);

			if (d.tpc == null)
				return false;

			var w = new EditSettings_Rotate_Dialog(this, d, esdata);

			w.Owner = esdata.windowOwner as Window;

			var dlg = w;

			// In debug mode the dialog is handed back unshown, and true is returned without saving
			// anything.
			if (esdata.getDialogWindowForDebug)
			{
				esdata.dlgWindow = dlg;
				return true;
			}

			if (dlg.ShowDialog() == true)
			{
				esdata.descriptionString = d.Description();
				esdata.settings.variant = esdata.variant;
				string otxt = esdata.settings.settings;
				d.ToActionSettings(esdata.settings);
				// Reports a change only when the regenerated text differs from the old text, so
				// pressing OK without edits returns false.
				return otxt != esdata.settings.settings;
			}

			return false;
		}

		public override RC Run(RunData rdata)
		{
			RC rc = RC.UnknownError;
			TP_Converter tp = null;
			string resultFolder = null;
			// Holds the input's file name, which is compared later with the name of the
			// converter's output.
			string outnamenoext = LongPath.GetFileName(rdata.filepath);
			// Log output goes to a new job record until the finally block restores it and stamps
			// it with the final rc.
			var jobrec = rdata.log.RedirectOutputTo(rdata.log.NewRec("Action: " + Name.CapitalizeFirstLetter() + rdata.variant, "?"));

			try
			{
				tp = new TP_Converter(rdata.ss) { rdata = rdata };

				// An early return still runs the finally block, so the converter is cleaned up.
				if (!tp.Setup(rdata.tempFolder, this.Name, rdata.log, out var failedToTLmsg, false))
				{
					rdata.log.Error(failedToTLmsg.IsNullOrEmpty() ? "TaskProc init failed" : failedToTLmsg);
					return RC.TaskProcInitFailed;
				};

				// Starts from empty edit-operation settings, so the rotate section added below is
				// the only operation written here.
				tp.EditOperSettings = new IniFile();

				var settings = new IniFile();
				// If the job text does not parse, the converter keeps its constructor defaults.
				if (settings.LoadFromString(rdata.jobSettings.settings))
				{
					tp.LoadSettings(settings, true);
				}

				if (rdata.debugDumpScript)
				{
					tp.DbgDumpScript(true);

					// Need because renewing the Rotation Item in OperList
					tp.refreshExecutorSettings = true;
				}
				var s = new Data(rdata.jobSettings).data;

				// The rotate operation is written under the section for operation index 0.
				var procName = EditOperationsHelper.MakeSectionName(0, ProcId.Rotate);
                s.rotate.Set(tp.EditOperSettings, procName);

				// This folder is deleted in the finally block after the result has been copied
				// out.
				resultFolder = rdata.tempFolder.GetUniqueFolder("rtz");
                FileType fileType = default;
                var fInfo = new FilesInfo();
                fInfo.GetFileType(rdata.filepath, ref fileType);
				// Raster inputs are written back as JPEG and all others as PDF. For example, a
				// TIFF input yields a JPEG output.
				FileType outTyp = FilesInfo.IsRaster(fileType) ? FileType.Jpeg : FileType.Pdf;
				rc = tp.ConvertFileTo(rdata.filepath, outTyp, resultFolder, out var outFile);
				if (rc == RC.OK)
				{
					rdata.log.Ok("Rotate applied");
				}
				else
				{
					rdata.log.Error($"Rotate failed: \"{rc.GetDescription()}\"");
					return rc;
				}
                
				var tmpcopyfile = LongPath.Combine(LongPath.GetDirectoryName(rdata.filepath), LongPath.GetFileName(outFile));

				// A failed copy only sets rc. newFilepath is still assigned, but the delete step
				// and the work summary below are skipped because rc is no longer OK.
				if (!outFile.CopyFile_Logged(tmpcopyfile, default(FSExtensions.CopyFileMode), rdata.log))
				{
					rc = RC.CantCopyOutFile;
				}

				rdata.newFilepath = tmpcopyfile;

				// The converter may return a file named differently from the input (e.g.
				// "scan.tif" becomes "scan.jpg"); only then is the original deleted, because with
				// an equal name the copy above has already overwritten it in place.
				if (rc == RC.OK && !LongPath.GetFileName(outFile).Equals(outnamenoext, StringComparison.InvariantCultureIgnoreCase))
				{
					if (!rdata.filepath.DeleteFile())
					{
						string err = OsError.GetErrorMessage();

						rdata.log.Error("Remove file failed (" + err + "): \"" + rdata.filepath + "\"");
					}
				}

				if (rc == RC.OK)
				{
					// The summary uses the input's name, not the name of the copied result.
					var name = LongPath.GetFileName(rdata.filepath);
					rdata.briefDescriptionOfTheWorkDone = $"\"{name}\" rotated to {s.rotate.angle}°";
				}
			}
			catch (Exception ex)
			{
				// Any exception ends the action as UnknownError.
				rc = RC.UnknownError;
				rdata.log.Error(ex.ToString());
			}
			finally
			{
				tp?.Cleanup();
				resultFolder.DeleteFolder();
				rdata.log.RestoreOutput(jobrec.SetJobRc(rc));
			}

			return rc;
		}

		public override bool ConvertOldSettings(string variant, byte[] oldSettings, int major, int minor, ActionSettings curSettings) => false;

		public class TP_Converter : Converter
		{
			// Note: not persistent
			internal RunData rdata;
			readonly SerializableSettings ss;

			internal TP_Converter(SerializableSettings ss)
			{
				this.ss = ss;
				TP_Ctor(this, ss, "TP_Converter", false);
			}
			/// <summary>
			/// Cancels when either the termination callback or the per-document callback returns
			/// true; a missing callback counts as not cancelling.
			/// </summary>
			protected override bool IsCancelling() => rdata.IsTerminating?.Invoke() == true || rdata.IsDocumentCancelling?.Invoke(rdata.docUid) == true;

			/// <summary>
			/// Processes pending window messages while waiting for the task launcher.
			/// </summary>
			protected override void OnWaitForTL() => Win32.AppProcessMessages();

			protected override void OnAbnormalExit(RC rc, string reason) => rdata.log.Error($"TaskLauncher was closed due to unrecoverable error\n{reason}");
			
			public RC GetPagesSizes(string filepath, out List<Tuple<int, decimal, decimal>> pageSizes, out Measurement.Unit unit)
			{
				return GetPageSizes(filepath, null, null, true, null, out pageSizes, out unit);
			}

			public RC ConvertFileTo(string filepath, FileType dstf, string outputFolder, out string outFile)
			{
				outFile = null;
				var res = ConvertFile( new FileSource(filepath), outputFolder, dstf, out var data);

				if (res == RC.OK)
				{
					// The converter lists its output files under "Result" with keys prefixed "F_";
					// only the first is used. An empty list becomes ReturnedFileNotFound, with
					// outFile left null.
					var listF = data.GetStringEntriesList("Result", "F_");
					if (listF.IsNullOrEmpty())
					{
						listF = null;
						res = RC.ReturnedFileNotFound;
					}
					else
					{
						outFile = listF[0];
					}
				}
				return res;
			}

			internal void LoadSettings(IniFile ini, bool readenOk)
			{
				// When no settings were read, the defaults are swapped before the sections are
				// loaded.
				if (!readenOk) ReplaceTPDefaultsToFMDefaults(ini, ss);

				LoadCommunicatorSetting(ini, "General", readenOk);
				LoadConvertSetting(ini, "Convert");
				LoadAdditionalSettings(ini);

				S_Pdf.Get(ini, "OutFormat_" + S_Pdf.Name);
				S_Tiff.Get(ini, "OutFormat_" + S_Tiff.Name);
				
				AddFMCoreSettings(this, ss);
			}

			/// <summary>
			/// Writes the same sections that LoadSettings reads, except the core settings added
			/// there from ss.
			/// </summary>
			internal void SaveSettings(IniFile ini)
			{
				SaveCommunicatorSetting(ini, "General");
				SaveConvertSetting(ini, "Convert");
				SaveAdditionalSettings(ini);

				S_Pdf.Set(ini, "OutFormat_" + S_Pdf.Name);
				S_Tiff.Set(ini, "OutFormat_" + S_Tiff.Name);
			}
		}
	}
}

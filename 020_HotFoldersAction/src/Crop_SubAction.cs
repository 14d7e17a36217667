/*
 * Implements a hot-folder action that crops document pages, keeping its settings as INI text
 * inside ActionSettings. Data parses that text into a CropData and a TP_Converter, and it serves
 * both the settings dialog and the summary strings. Run rebuilds the same objects from the job
 * settings and, when the size condition is on, keeps only pages whose size matches the configured
 * paper size in either orientation. It writes one or two crop edit sections into the converter's
 * EditOperSettings and converts the file into a temporary folder. The output is then copied next
 * to the source, and the source is removed when the names differ. Units2Visibility is a WPF
 * converter that shows an element only for pixel units.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Threading;

using Utils;
using HotFolders;
using EO = TaskProcessor.Communicator.EditOperationsHelper;
using T = Utils.Localization.T;
using TaskProcessor.Communicator;

namespace HotFolders.Action
{
	public class Crop_SubAction : PluginAction_Base
	{
        /// <summary>
        /// Crop settings plus the optional page-size condition that limits which pages are cropped.
        /// All of it is read from and written to the "Crop" and "Settings" INI sections.
        /// </summary>
        internal class CropData
        {
            internal bool considerPageOrientation;

            internal bool enableCondition;
            internal FuzzyComparison.Condition condition;

            internal Paper.Format paperFormat;
            internal decimal paperWidth;
            internal decimal paperHeight;
            internal decimal paperDpi;
            internal decimal paperTolerance;
            /// <summary>
            /// Paper formats in a fixed order, starting with Auto and User, followed by A0 to A11
            /// and B5.
            /// </summary>
            internal Paper.Format[] paperFormats = new Paper.Format[] {
            Paper.Format.Auto,
            Paper.Format.User,

            Paper.Format.A0,
            Paper.Format.A1,
            Paper.Format.A2,
            Paper.Format.A3,
            Paper.Format.A4,
            Paper.Format.A5,
            Paper.Format.A6,
            Paper.Format.A7,
            Paper.Format.A8,
            Paper.Format.A9,
            Paper.Format.A10,
            Paper.Format.A11,

            Paper.Format.B5
        };

            internal Measurement.Unit paperUnit;
            /// <summary>
            /// Crop parameters whose default unit is points. Run changes pageRange and swaps right
            /// and bottom on this object before writing it out, so each CropData is loaded once per
            /// run.
            /// </summary>
            internal Tp_CropSizeto crop = new Tp_CropSizeto() { def_units = Measurement.Unit.Point };


            /// <summary>
            /// The "Size" key holds the width at index 0 and the height at index 1. Defaults are
            /// ConsiderPageOrientation on, the condition off, A4, points, 96 dpi, and a tolerance
            /// of -1.
            /// </summary>
            internal void FromIni(IniFile ini)
            {
                crop.Get(ini, "Crop", "");

                considerPageOrientation = ini.GetBool("Settings", "ConsiderPageOrientation", true);

                enableCondition = ini.GetBool("Settings", "EnableCondition", false);

                condition = (FuzzyComparison.Condition)ini.GetInt("Settings", "Condition", 0);

                paperFormat = (Paper.Format)ini.GetInt("Settings", "PaperFormat", (int)Paper.Format.A4);
                paperUnit = (Measurement.Unit)ini.GetInt("Settings", "Units", (int)Measurement.Unit.Point);
                paperWidth = ini.GetFloat("Settings", "Size", -1, 0);
                paperHeight = ini.GetFloat("Settings", "Size", -1, 1);
                // A missing width or height (the -1 default) replaces both with the A4 inch size,
                // converted to the stored unit.
                if(paperWidth == -1 || paperHeight == -1)
                {
                    paperWidth = Measurement.Convert(paperDpi, Measurement.Unit.Inch, Paper.GetPaperByFormat(Paper.Format.A4).inchX, paperUnit);
                    paperHeight = Measurement.Convert(paperDpi, Measurement.Unit.Inch, Paper.GetPaperByFormat(Paper.Format.A4).inchY, paperUnit);
                }
                paperDpi = ini.GetFloat("Settings", "Dpi", 96);
                // -1 is kept as a marker: Run then uses the ISO 216 tolerance instead of a
                // percentage.
                paperTolerance = ini.GetFloat("Settings", "Tolerance", -1, 0);

            }
            /// <summary>
            /// Mirrors FromIni key for key, so a ToIni/FromIni round trip keeps the same values.
            /// </summary>
            internal void ToIni(IniFile ini)
            {
                crop.Set(ini, "Crop", "");

                ini.SetBool("Settings", "ConsiderPageOrientation", considerPageOrientation);

                ini.SetBool("Settings", "EnableCondition", enableCondition);
                ini.SetInt("Settings", "Condition", (int) condition);

                ini.SetInt("Settings", "PaperFormat", (int)paperFormat);
                ini.SetFloat("Settings", "Size", paperWidth);
                ini.SetFloat("Settings", "Size", paperHeight,1);
                ini.SetInt("Settings", "Units", (int)paperUnit);

                ini.SetFloat("Settings", "Dpi", paperDpi);
                ini.SetFloat("Settings", "Tolerance", paperTolerance);
            }

            /// <summary>
            /// Reloads the crop block from the given INI before pushing it into the property list,
            /// so the list shows that INI's values and not the current field values.
            /// </summary>
            internal void SetToPIL(Utils.Controls.PropertyItemList lst, IniFile from)
            {
                crop.Get(from, "Crop", "");
                Tp_DataStructExtender.Set(crop, lst, T._("Crop"), "Crop");
            }
        }

        /// <summary>
        /// Converter subclass that ties the processing session to a RunData for cancellation and
        /// logging. The constructor registers it under the name "TP_Converter".
        /// </summary>
        public class TP_Converter : Converter
        {
            /// <summary>
            /// Set by Run through an object initializer. The overrides below dereference it, so it
            /// must be assigned before any conversion.
            /// </summary>
            internal RunData rdata;

    	    private readonly SerializableSettings ss;
            internal TP_Converter(SerializableSettings ss)
            {
                this.ss = ss;
                TP_Ctor(this, ss, "TP_Converter", false);
            }
		    protected override bool IsCancelling()
		    {
			    // Terminating the whole run wins over per-document cancellation. A null delegate
			    // counts as not cancelling.
			    if (rdata.IsTerminating?.Invoke() ?? false)	return true;

			    return rdata.IsDocumentCancelling?.Invoke(rdata.docUid) ?? false;
		    }
		    protected override void OnWaitForTL()
		    {
			    Win32.AppProcessMessages();
		    }
		    protected override void OnAbnormalExit(RC rc, string reason)
		    {
			    rdata.log.Error("TaskLauncher was closed due to unrecoverable error\n" + reason);
		    }
			/// <summary>
			/// Returns one tuple per page: the page index, then width and height in the unit
			/// reported through unit.
			/// </summary>
			public RC GetPagesSizes(string filepath, out List<Tuple<int, decimal, decimal>> pageSizes, out Measurement.Unit unit)
			{
				return GetPageSizes(filepath, null, null, true, null, out pageSizes, out unit);
			}
            /// <summary>
            /// Conversion success alone is not enough. The "Result" section must list at least one
            /// "F_" entry, and the first one becomes outFile. An empty list turns OK into
            /// EDIT_SUBTASKERROR_NO_SETCURFILE.
            /// </summary>
            public RC ConvertFileTo(string filepath, FileType dstf, string outputFolder, out string outFile)
            {
                outFile = null;
                RC rc;
                IniFile ini;
                rc = ConvertFile(new FileSource(filepath), outputFolder, dstf, out ini);
                if (rc == RC.OK)
                {
                    var aResult = ini.GetStringEntriesList("Result", "F_");
                    if (aResult.IsNullOrEmpty())
                    {
                        aResult = null;
                        rc = RC.EDIT_SUBTASKERROR_NO_SETCURFILE;
                    }
                    else
                    {
                        outFile = aResult[0];
                    }
                }
                return rc;
            }
            /// <summary>
            /// readenOk false means the INI was empty, so the TP defaults are first replaced with
            /// FM defaults. The sections are then read in a fixed order, and AddFMCoreSettings runs
            /// last, after everything is loaded.
            /// </summary>
            internal void LoadSettings(IniFile ini, bool readenOk)
            {
                if (!readenOk)
	                ReplaceTPDefaultsToFMDefaults(ini, ss);

                LoadCommunicatorSetting(ini, "General", readenOk);
                LoadConvertSetting(ini, "Convert");
                LoadAdditionalSettings(ini);
                S_Pdf.Get(ini, "OutFormat_" + S_Pdf.Name);
                S_Tiff.Get(ini, "OutFormat_" + S_Tiff.Name);

                AddFMCoreSettings(this, ss);
            }
            /// <summary>
            /// Writes the same sections as LoadSettings, except the FM core settings, which are not
            /// persisted here.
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
        /// <summary>
        /// Settings wrapper used by GetSettings, EditSettings and Run. Its constructor parses the
        /// settings at once, so a new Data always reflects the current INI text.
        /// </summary>
        public class Data : PluginAction_SettingsHelper
        {
            internal TP_Converter tpc = null;
            internal CropData data = new CropData();

            internal Data(ActionSettings settings)
            {
                FromActionSettings(settings);
            }

            public override string Description()
            {
                // Margins mode prints the four crop values as margins; otherwise it prints them as
                // position (left, top) and size (width x height).
                return (data.crop.marginsMode ?
                                String.Format(T._("Crop margins {0}, {1}, {2}, {3} {4}"), data.crop.left, data.crop.top, data.crop.width, data.crop.height, Measurement.GetShortName(data.crop.units)) :
                                String.Format(T._("Crop to ({0}, {1}) {2} x {3} {4}"), data.crop.left, data.crop.top, data.crop.width, data.crop.height, Measurement.GetShortName(data.crop.units)));
            }

            public override void FromActionSettings(ActionSettings settings)
            {
                // Unparsable or null settings fall back to an empty INI. All defaults then apply,
                // and tpc loads with readenOk false.
                IniFile ini = IniFile.FromString(settings.settings) ?? new IniFile();
                Settings_FromIni(this, ini);

                // -1 marks a dialog size that was never saved.
                dialogWidth = (double)ini.GetFloat("Dialog", "Size", -1, 0);
                dialogHeight = (double)ini.GetFloat("Dialog", "Size", -1, 1);

                tpc = new TP_Converter(settings.ss);
                tpc.LoadSettings(ini, !ini.IsEmpty());
            }
            public static void Settings_FromIni(Data d, IniFile ini)
            {
				d.data.FromIni(ini);
            }

            /// <summary>
            /// Rebuilds the INI from scratch: crop data, then dialog size, then converter sections.
            /// Keys outside these sections are not carried over. Nothing is written while tpc is
            /// null.
            /// </summary>
            public override void ToActionSettings(ActionSettings val)
            {
                if (tpc != null)
                {
                    IniFile ini = new IniFile();
                    Settings_ToIni(this, ini);

                    ini.SetFloat("Dialog", "Size", (decimal)dialogWidth);
                    ini.SetFloat("Dialog", "Size", (decimal)dialogHeight, 1);

                    tpc.SaveSettings(ini);
                    val.settings = ini.ToString();
                }
            }

            public static void Settings_ToIni(Data d, IniFile ini)
            {
				d.data.ToIni(ini);
            }
        }

        /// <summary>
        /// The resource dictionary supplies the menu image under the key "Crop_img".
        /// </summary>
        public Crop_SubAction(ResourceDictionary resources)
        {
            this.resources = resources;
        }
        ResourceDictionary resources;

        public override string Name { get { return "crop"; } }
        public override string Description { get { return T._("Crop document"); } }
        public override string MenuGroup { get { return ""; } }
        /// <summary>
        /// Returns null when the resource is absent instead of throwing.
        /// </summary>
        public override Object Image { get { return resources.Contains("Crop_img") ? resources["Crop_img"] : null; } }

        /// <summary>
        /// The descriptions go in the order full, short, medium. The settings are then written back
        /// in normalized form, so defaults filled in while parsing end up in the stored string.
        /// </summary>
        public override void GetSettings(ActionSettings settings, out List<String> descriptions)
        {
            Data data = new Data(settings);

            descriptions = new List<string>() {
                data.FullDescription(),
				data.Description(),
				data.MediumDescription(),
            };
            settings.canBeLastActionInChain = data.CanBeLastActionInChain();

            data.ToActionSettings(settings);
        }

        /// <summary>
        /// With getDialogWindowForDebug set, the dialog is created and handed back without being
        /// shown. Otherwise the return value is true only when the dialog was confirmed and the
        /// serialized settings string actually changed.
        /// </summary>
        public override bool EditSettings(EditSettingsData esdata)
        {
            Data data = new Data(esdata.settings);
            if(data.tpc == null)
                return false;

            PluginAction_SettingsDialogBase sd;
			sd = new EditSettings_Crop_Dialog(this, data, esdata) { Owner = esdata.windowOwner as Window };
            if (esdata.getDialogWindowForDebug)
            {
                esdata.dlgWindow = sd;
                return true;
            }
            if(sd.ShowDialog().GetValueOrDefault())
		    {
                esdata.descriptionString = data.Description();
			    esdata.settings.variant = esdata.variant;

			    // Snapshot of the settings before they are written back, used to detect a change.
			    string s = esdata.settings.settings;
			    data.ToActionSettings(esdata.settings);

			    return s != esdata.settings.settings;
		    }
		    return false;
        }

        /// <summary>
        /// Run order: set up the converter, load job settings, build the crop edit sections
        /// (filtered by page size if enabled), convert into a unique temp folder, copy the output
        /// beside the source, and delete the source when the names differ. The finally block always
        /// cleans up the converter and temp folder and restores the log with the final rc.
        /// </summary>
        public override RC Run(RunData rdata)
        {
            RC rc = RC.ACTION_FAILED;

            TP_Converter tp = null;

            string errstr=null;
            string tempFolder = null;

            String filename = LongPath.GetFileName(rdata.filepath);

            // Log output goes to a per-action record until the finally block restores it.
            XmlLogger.Rec recFile = rdata.log.RedirectOutputTo(rdata.log.NewRec("Action: " + Name.CapitalizeFirstLetter() + rdata.variant, "?"));

            try
            {
                tp = new TP_Converter(rdata.ss) { rdata=rdata };

                if (!tp.Setup(rdata.tempFolder, Name, rdata.log, out errstr, false))
                {
                    rdata.log.Error(errstr.IsNullOrEmpty() ? "TaskProc init failed" : errstr);
                    return RC.TP_PROCESSINIT_FAILED;
                }

                // A fresh INI that receives only the crop sections written below. The conversion
                // reads its edit operations from here.
                tp.EditOperSettings = new IniFile();

                IniFile ini = new IniFile();

                // Converter settings are loaded only when the job settings parse. Otherwise the
                // converter keeps the state from Setup.
                if (ini.LoadFromString(rdata.jobSettings.settings))
                {
                    tp.LoadSettings(ini, true);
				}
				if (rdata.debugDumpScript)
				{
					tp.DbgDumpScript(true);
					tp.refreshExecutorSettings = true;
				}

				// Parses the job settings a second time, this time for the crop data rather than
				// the converter.
				Data d = new Data(rdata.jobSettings);
                CropData data = d.data;

                if(data.enableCondition)
                {
                    List<Tuple<int, decimal, decimal>> pageSizes;
                    Measurement.Unit sizesunit;
                    
                    rc = tp.GetPagesSizes(rdata.filepath, out pageSizes, out sizesunit);
                    if (rc != RC.OK)
					{
						rdata.log.Error("Get page sizes failed: " + rc.GetDescription());
						return rc;
					}
					if(pageSizes.IsNullOrEmpty())
					{
						rdata.log.Warning("Page sizes list is empty");
						return RC.EDIT_SUBTASKERROR_NO_PAGESIZES;
					}
					List<Tuple<int,int>> pageRange=null;
                    // The crop's own page range is first resolved against the document's page
                    // count. Matching pages outside it are ignored.
                    if (!PageRangeWrapper.FromString(data.crop.pageRange, pageSizes.Count, ref pageRange))
                    {
                        rdata.log.Info("Invalid page range: " + data.crop.pageRange);
                        return RC.EDIT_SUBTASKERROR_INVALID_SETTINGS;
                    }
                    decimal w;
                    decimal h;
                    // The target size is converted into the unit the page sizes came back in,
                    // using the configured dpi.
                    if (data.paperUnit == sizesunit)
                    {
                        w = data.paperWidth;
                        h = data.paperHeight;
                    }
                    else
                    {
                        w = Measurement.Convert(data.paperDpi, data.paperUnit, data.paperWidth, sizesunit);
                        h = Measurement.Convert(data.paperDpi, data.paperUnit, data.paperHeight, sizesunit);
                    }
                    decimal tolerance;
                    // With -1, the ISO 216 tolerance for the target size is computed in inches and
                    // converted to the page unit. Otherwise paperTolerance is a percentage of the
                    // mean side. For example, 595 x 842 pt at 2 gives 2 * (1437 / 2 / 100) = 14.37
                    // pt.
                    if (data.paperTolerance == -1)
                    {
                        tolerance = Paper.GetISO216ToleranceInch(
                            Measurement.Convert(data.paperDpi, data.paperUnit, data.paperWidth, Measurement.Unit.Inch),
                            Measurement.Convert(data.paperDpi, data.paperUnit, data.paperHeight, Measurement.Unit.Inch));
                        if (sizesunit != Measurement.Unit.Inch)
                            tolerance = Measurement.Convert(data.paperDpi, Measurement.Unit.Inch, tolerance, sizesunit);
                    }
                    else
                    {
                        tolerance = data.paperTolerance*((w + h)/2/100);
                    }
                    // lstpages collects pages matching upright; lstpages_r collects pages matching
                    // only when turned 90 degrees. Both hold one-based page numbers.
                    List<int> lstpages = new List<int>();
                    List<int> lstpages_r = new List<int>();
					int index = 0;
                    foreach(var p in pageSizes)
                    {
						// The range check uses the one-based position in the list, while the
						// stored number is Item1 + 1.
						if (!PageRangeWrapper.InRange(ref pageRange, ++index))
							continue;
                        // "Different" is tested as EqualTo and negated below, so near-equal sizes
                        // within tolerance do not count as different.
                        bool different = data.condition == FuzzyComparison.Condition.Different;
                        var condition = different ? FuzzyComparison.Condition.EqualTo : data.condition;
                        bool cond = condition.ConditionIsTrue(p.Item2, w, tolerance)
                              && condition.ConditionIsTrue(p.Item3, h, tolerance);

                        bool cond_r = (data.considerPageOrientation
                             && condition.ConditionIsTrue(p.Item2, h, tolerance)
                              && condition.ConditionIsTrue(p.Item3, w, tolerance));
                        // "different": a page equal to the size neither way, cropped as it stands
                        if (different)
                        {
                            cond = !cond && !cond_r;
                            cond_r = false;
                        }

                        // When a page fits both orientations (for example, a near-square target or
                        // a large tolerance), the orientation whose aspect ratio is closer to the
                        // page wins. A tie goes to the rotated list.
                        if(cond && cond_r)
                        {
                            decimal pr = p.Item2/p.Item3;
                            decimal wr = w/h;
                            decimal hr = h/w;

                            if (Math.Abs(wr - pr) < Math.Abs(hr - pr))
                                cond_r = false;
                            else
                                cond = false;
                        }
                        if (cond)
                            lstpages.Add(p.Item1+1);
                        else if (cond_r)
							lstpages_r.Add(p.Item1 + 1);
                    }

                    // No matching page is not an error: the document is left untouched and the
                    // action reports OK.
                    if (lstpages.IsEmpty() && lstpages_r.IsEmpty())
                    {
                        rdata.Warning2("Resulting page range is empty, crop not applied. Document \"" + filename + "\" skipped");
                        return RC.OK;
                    }

                    string pgrange = null;
                    string compact = null;
                    // Upright pages go into edit section 0 with the page range narrowed to them.
                    // If only rotated pages matched, section 0 is not written.
                    if (PageRangeWrapper.ToCompactForm(lstpages, pageSizes.Count, out compact))
                        pgrange = compact;

                    if (!pgrange.IsNullOrEmpty())
                    {
                        rdata.log.Info("Resulting page range: \"" + pgrange + "\"");
                        data.crop.pageRange = pgrange;
                        data.crop.Set(tp.EditOperSettings, EO.MakeSectionName(0, data.crop.marginsMode ? (ProcId)Tp_CropMarginsto.GlobalId : (ProcId)Tp_CropSizeto.GlobalId));
                    }
                    string rpgrange = null;
                    string rcompact = null;

					if (PageRangeWrapper.ToCompactForm(lstpages_r, pageSizes.Count, out rcompact))
						rpgrange = rcompact;

					// Rotated pages go into section 1 with their own range, and with right and
					// bottom swapped on the shared crop object. This runs after section 0 has been
					// written, so section 0 keeps the unswapped values.
					if (!rpgrange.IsNullOrEmpty())
                    {
                        rdata.log.Info("Resulting rotated page range: \"" + rpgrange + "\"");
                        data.crop.pageRange = rpgrange;
                        Gen.Swap(ref data.crop.right, ref data.crop.bottom);
                        data.crop.Set(tp.EditOperSettings, EO.MakeSectionName(1, data.crop.marginsMode ? (ProcId)Tp_CropMarginsto.GlobalId : (ProcId)Tp_CropSizeto.GlobalId));
                    }
                }
                else
                {
                    // Without the condition, a single section applies the crop to its configured
                    // page range.
                    data.crop.Set(tp.EditOperSettings, EO.MakeSectionName(0, data.crop.marginsMode ? (ProcId)Tp_CropMarginsto.GlobalId : (ProcId)Tp_CropSizeto.GlobalId));
                }


                tempFolder = FSExtensions.GetUniqueFolder(rdata.tempFolder, "rsz");

				FileType srcf = FileType.Unknown;
				FilesInfo inf = new FilesInfo();
				inf.GetFileType(rdata.filepath, ref srcf, false);

                // Raster sources are re-encoded as TIFF; everything else becomes PDF.
                FileType dstf = FilesInfo.IsRaster(srcf) ? FileType.Tiff : FileType.Pdf;

                string outFile;

                rc = tp.ConvertFileTo(rdata.filepath, dstf, tempFolder, out outFile);
                if (rc == RC.OK)
                {
                    rdata.log.Ok("Crop applied");
                }
                else
                {
                    rdata.log.Error("Crop failed: \"" + rc.GetDescription() + "\"");
                    return rc;
                }

                // The output keeps the converter's file name but is placed in the source file's
                // directory.
                string newfile = LongPath.Combine(LongPath.GetDirectoryName(rdata.filepath), LongPath.GetFileName(outFile));

                // A failed copy ends the action before newFilepath is set and before the source is
                // deleted.
                if (!FSExtensions.CopyFile_Logged(outFile, newfile, FSExtensions.CopyFileMode.CreateNewFile, rdata.log))
                {
                    rc = RC.ACTION_FAILED;
                    return rc;
                }
				rdata.newFilepath = newfile;

                // The source is deleted only when the output name differs, ignoring case. A failed
                // delete is logged but leaves rc as OK, and newFilepath still points to the new
                // file.
                if (!LongPath.GetFileName(outFile).Equals(filename, StringComparison.InvariantCultureIgnoreCase))
                {
					if (!rdata.filepath.DeleteFile())
					{
						string osError = OsError.GetErrorMessage();
						rdata.log.Error("Remove file failed (" + osError + "): \"" + rdata.filepath + "\"");
					}
                }

                if (rc == RC.OK)
                {
                    string croppedName = LongPath.GetFileName(rdata.filepath);
                    rdata.briefDescriptionOfTheWorkDone = String.Format("\"{0}\" cropped to ({1}, {2}) {3} x {4} {5}", croppedName, data.crop.left, data.crop.top, data.crop.width, data.crop.height, Measurement.GetShortName(data.crop.units));
                }
            }
            catch (Exception exc)
            {
                // Any exception ends the action as ACTION_FAILED.
                rc = RC.ACTION_FAILED;
                rdata.log.Error(exc.ToString());
            }
            finally
            {
                // tp is null only when the converter constructor threw, so Cleanup runs whenever a
                // converter exists, including after early returns.
                if(tp != null)
                    tp.Cleanup();
                tempFolder.DeleteFolder();
                // Stores the final rc in the record before output is restored.
                rdata.log.RestoreOutput(recFile.SetJobRc(rc));
            }

            return rc;
		}
		/// <summary>
		/// Returns false, so no old-format settings are converted.
		/// </summary>
		public override bool ConvertOldSettings(string variant, byte[] oldSettings, int major, int minor, ActionSettings curSettings)
		{
			return false;
		}
	}
	/// <summary>
	/// WPF value converter for bindings to a Measurement.Unit. It shows the element only for Pixel
	/// and uses Hidden otherwise, so the element keeps its layout space.
	/// </summary>
	public class Units2Visibility : IValueConverter
    {

        public object Convert(object value, Type TargetType, object parameter, CultureInfo culture)
        {
            if(value is Measurement.Unit)
            {
                Measurement.Unit u = (Measurement.Unit)value;
                return u == Measurement.Unit.Pixel ? Visibility.Visible : Visibility.Hidden;
            }
            // Non-unit values return UnsetValue, which lets the binding fall back to its default.
            return DependencyProperty.UnsetValue;
        }

        /// <summary>
        /// Conversion back is not supported, so the binding must be one-way.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
	        throw new NotSupportedException();
        }
    }
}

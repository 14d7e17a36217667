/*
 * Adds text, file (image) or barcode watermarks to a document as a hot-folder plugin action. The
 * settings are kept as one INI string. Data turns that string into a list of watermark objects
 * plus converter settings, and writes them back. GetSettings and EditSettings use that round trip
 * for the UI. Run loads the job settings into a TP_AddWmrk converter and writes each watermark as
 * a numbered EditOper section into a per-job INI. It then converts the input inside a unique temp
 * folder and copies the result next to the input file. ConvertOldSettings maps a legacy
 * single-watermark INI onto an EditOper_1 section of the new layout.
 */
using System;
using System.Collections.Generic;
using System.Windows;

using Utils;
using Utils.Localization;

using TaskProcessor.Communicator;

////////////////////////////////////////////////////////////////////////

namespace HotFolders.Action {
    /// <summary>
    /// Plugin action with three variants. Their variant strings pick the defaults, descriptions and
    /// images, while the watermarks themselves come from the stored settings.
    /// </summary>
    public class Watermark_Action : PluginAction_Base {

        /// <summary>
        /// These variant strings are the entries of the variations list and the switch labels in
        /// this class, and each is the prefix of an image key "&lt;variant&gt;_img".
        /// varTextWatermark is also the section name passed to Tp_TextWatermark.FromIni.
        /// </summary>
        internal const string varTextWatermark    = "TextWatermark";
        internal const string varFileWatermark    = "FileWatermark";
        internal const string varBarcodeWatermark = "BarcodeWatermark";

        ////////////////////////////////////////////////////////////////////////

        public override string Name {
            // Besides identifying the action, this name is passed to tpc.Setup in Run and returned
            // as the variant name by GetVariantDescription.
            get { return "watermark"; }
        }

        public override string Description {
            get { return ""; }
        }

        public override string MenuGroup {
            get { return "MG_2"; }
        }

        public override string MenuSubgroupName {
            get { return T._("Add watermark", ""); }
        }

        public override object Image {
            get { return null; }
        }

        public override object SubgroupImage {
            // Looks the key up first, so a dictionary without "Subgroup_img" yields null instead
            // of an indexer lookup on a missing key.
            get { return resources.Contains("Subgroup_img") ? resources["Subgroup_img"] : null; }
        }

        /// <summary>
        /// Empty until the constructor merges the packaged XAML dictionary into it; every image
        /// lookup in this class reads from it.
        /// </summary>
        private readonly System.Windows.ResourceDictionary resources = new System.Windows.ResourceDictionary();

        ////////////////////////////////////////////////////////////////////////

        public Watermark_Action () { // here are subactions:
            // The capacity of 3 matches the three variant constants listed here.
            variations = new List<string>(3) { varTextWatermark, varFileWatermark, varBarcodeWatermark };

            // Setting Source on the merged dictionary loads the XAML resources from the pack URI,
            // which makes the image keys available to later lookups.
            resources.MergedDictionaries.Add
                (new System.Windows.ResourceDictionary()
            { Source = new System.Uri("pack://application:,,,/Watermark;component/res/resourcedictionary.xaml") });
        }

        /// <summary>
        /// An unknown variant gets description "?", an empty name and a null image, and returns
        /// early. A known variant gets a localized description, the action's Name and the image
        /// stored under variant + "_img", or null if that key is absent.
        /// </summary>
        public override void GetVariantDescription (string variant, out string name, out string description, out object image) {
            switch (variant) {
                case varTextWatermark   : description = T._("Text watermark", "")     ; break;
                case varFileWatermark   : description = T._("File watermark", "")     ; break;
                case varBarcodeWatermark: description = T._("Barcode watermark", "")  ; break;

                default: {
                   description = "?";
                   name = ""; image = null;
                   return;
                }
            }

            name = Name;
            image = resources.Contains(variant + "_img") ? resources[variant + "_img"] : null;
        }

        /// <summary>
        /// Builds Data from the stored settings, so an empty settings string is replaced by the
        /// variant's default watermark. It returns the full, short and medium descriptions in that
        /// order, then writes the settings back so the defaults become the stored settings.
        /// </summary>
        public override void GetSettings (ActionSettings settings, out List<string> descriptions) {
            var data = new Data(settings, settings.variant);
            descriptions = new List<string> {
                data.FullDescription(),
                data.Description(),
                data.MediumDescription(),
            };
            settings.canBeLastActionInChain = data.CanBeLastActionInChain();
            data.ToActionSettings(settings);
        }

        /// <summary>
        /// Returns false without showing a dialog when Data has no converter. In debug mode it
        /// hands back the unshown dialog and returns true.
        /// </summary>
        public override bool EditSettings (EditSettingsData esdata) {
            var data = new Data(esdata.settings, esdata.variant);
            if (data.tpc == null) { return false; }

            var dialog = new EditSettingsDialog(this, data, esdata) { Owner = esdata.windowOwner as Window };

            if (esdata.getDialogWindowForDebug) {
                esdata.dlgWindow = dialog;
                return true;

            } else if (dialog.ShowDialog() == true) {
                esdata.descriptionString = data.Description();
                esdata.settings.variant = esdata.variant;
                // Captures the old settings string before ToActionSettings overwrites it. String
                // != compares content, so accepting the dialog without changing anything returns
                // false.
                var t = esdata.settings.settings;
                data.ToActionSettings(esdata.settings);
                return t != esdata.settings.settings;

            } else return false;
        }

        /// <summary>
        /// Runs one job. It sets up the converter, loads the converter settings, writes the
        /// watermarks as override sections and converts into a temp folder. It then copies the
        /// output beside the input file and reports it through rdata.newFilepath.
        /// </summary>
        public override RC Run (RunData rdata) {
            var rc = RC.E_TASK_PROC;

            TP_AddWmrk tpc = null;
            string tmpFldr = null;

            try {
                tpc = new TP_AddWmrk(rdata.ss) { rdata = rdata };
                // On setup failure it logs the returned error, or a generic message when that is
                // empty, and returns E_INIT_TASKPROC. The finally block still runs Cleanup on the
                // converter.
                if (!tpc.Setup(rdata.tempFolder, Name, rdata.log, out var initError)) {
                    rdata.log.Error(string.IsNullOrEmpty(initError) ? "TaskProc init failed" : initError);
                    return RC.E_INIT_TASKPROC;
                }
                if (rdata.debugDumpScript) {
                    tpc.DbgDumpScript(true);
                    tpc.refreshExecutorSettings = true;
                }

                var ini = new IniFile();
                // The converter settings are loaded only when the job INI parses. readenOk is
                // passed as true, so ReplaceTPDefaultsToFMDefaults is skipped here.
                if (ini.LoadFromString(rdata.jobSettings.settings)) {
                    tpc.LoadSettings(ini, true);
                }

                // The same job settings are parsed a second time, this time into the watermark
                // list that is sent with the conversion.
                var data = new Data(rdata.jobSettings, rdata.variant);

                // override watermarks, that are specified in task profile:
                var osini = new IniFile();
                // Watermarks go into a separate per-job INI, numbered EditOper_1_...,
                // EditOper_2_... in list order, rather than into the loaded job settings.
                data.WmrListToIni(osini);

                FilesInfo fi = new FilesInfo(); FileType inputType = FileType.UNKNOWN;
                fi.GetFileType(rdata.filepath, ref inputType);
                FileType cftype;
                // Raster input uses the raster script type and any other detected type, including
                // UNKNOWN, uses the common file script.
                if (FilesInfo.IsRaster(inputType)) {
                    cftype = FileType.SCRIPT_Common_Raster;
                } else {
                    cftype = FileType.SCRIPT_Common_File;
                }

                // The unique "wm" subfolder keeps this job's output apart, and the finally block
                // deletes it after the result has been copied out.
                tmpFldr = rdata.tempFolder.GetUniqueFolder("wm", true);

                tpc.CloseAfterJob(osini); // close all apps opened by scripts
                // The source document path is passed to the conversion under
                // Query/OriginalFilepath, separately from rdata.filepath, the file being
                // converted.
                osini.SetString("Query", "OriginalFilepath", rdata.srcDocPath);

                string outputFile;
                rc = tpc.ConvertFileTo(rdata.filepath, tmpFldr, osini, cftype, out outputFile);
                if (rc == RC.OK) {
                    var dstFilename = LongPath.GetFileName(outputFile);
                    // The output keeps the converter's file name but is placed in the input file's
                    // directory, for example temp\wm\a.pdf becomes <input dir>\a.pdf.
                    var dstFilepath = LongPath.Combine(LongPath.GetDirectoryName(rdata.filepath),dstFilename);
                    if (FSExtensions.CopyFile_Logged(outputFile, dstFilepath, FSExtensions.CopyFileMode.Default, rdata.log)) {
                        rdata.newFilepath = dstFilepath;
                        // wmrList is never empty here because Data adds a placeholder. With one
                        // watermark the type name loses its "Tp_" prefix, so Tp_TextWatermark
                        // gives "TextWatermark added to "x.pdf"".
                        rdata.briefDescriptionOfTheWorkDone = data.wmrList.Count > 1?
                            "{0} watermarks added to \"{1}\"".Fmt(data.wmrList.Count, dstFilename) :
                            "{0} added to \"{1}\"".Fmt(data.wmrList[0].GetType().Name. TrimStart("Tp_",true), dstFilename);
                    } else {
                        // A failed copy turns a successful conversion into E_TASK_OUTPUT, and
                        // newFilepath stays unset.
                        rc = RC.E_TASK_OUTPUT;
                    }
                }
            } finally {
                // Cleanup runs on early returns and on exceptions alike, since Run has no catch
                // block.
                tpc?.Cleanup();
                tmpFldr.DeleteFolder();
            }

            return rc;
        }

        // Run
        //--------------------------------------------------------------------------

        public override bool ConvertOldSettings(string variant, byte[] oldSettings, int major, int minor, ActionSettings curSettings) {
            // Converts legacy settings, which hold either one file watermark or one text
            // watermark, into a single-item settings INI. It returns false and leaves curSettings
            // untouched when the old data cannot be unboxed.
            IniFile oldini, newini;
            if (!FMCompatibility.TryUnbox(oldSettings, curSettings, out oldini, out newini)) return false;
            newini.SetInt("Settings", "Items", 1);
            // The legacy FileWatermarkMode flag alone selects an image watermark rather than a
            // text watermark.
            var fileWatermarkMode = oldini.GetBool("Settings", "FileWatermarkMode");
            if (fileWatermarkMode) {
                var pi = new Tp_ImageWatermark {
                    enabled = true,
                    forPrinting = false,

                    imagePath = oldini.GetString("Settings", "WatermarkFilepath"),
                    horPos = (Position) oldini.GetInt("Settings", "FileAlignX", -1),
                    verPos = (Position) oldini.GetInt("Settings", "FileAlignY", -1),
                    horOffset = oldini.GetInt("Settings", "FileMarginX"),
                    verOffset = oldini.GetInt("Settings", "FileMarginY"),
                    rotationAngle = oldini.GetInt("Settings", "FileRotation"),
                    pageRange = oldini.GetString("Settings", "FilePageRange"),
                    zOrderForeground = oldini.GetBool("Settings", "ZOrderForeground", true),
                };
                // The image watermark is written into the new INI under section name
                // EditOper_1_AddImageWatermark.
                pi. Set(newini, "EditOper_1_AddImageWatermark");
            } else {
                var pi = new Tp_TextWatermark {
                    enabled = true,
                    forPrinting = false,

                    horPos = (Position) oldini.GetInt("Settings", "TextAlignX", -1),
                    verPos = (Position) oldini.GetInt("Settings", "TextAlignY", -1),
                    horOffset = oldini.GetInt("Settings", "TextMarginX"),
                    verOffset = oldini.GetInt("Settings", "TextMarginY"),
                    rotationAngle = oldini.GetInt("Settings", "TextRotation"),
                    font = new Tp_Font {
                        family = oldini.GetString("Settings", "FontName", "Arial"),
                        size = oldini.GetInt("Settings", "FontSize", 10),
                        sizeUnit = oldini.GetInt("Settings", "FontSizeUnits") == 0? Measurement.Unit.mm : Measurement.Unit.pt,
                        italic = oldini.GetBool("Settings", "Italic"),
                        underline = oldini.GetBool("Settings", "Underline"),
                        color = oldini.GetUInt("Settings", "TextColor", 0xFF000000U),
                    },
                    backgroundColor = oldini.GetUInt("Settings", "BackColor", 0xFFFFFFFFU),
                    pageRange = oldini.GetString("Settings", "TextPageRange"),
                    zOrderForeground = oldini.GetBool("Settings", "ZOrderForeground", true),
                };
                // Bold goes through SetBold instead of the initializer, and both colours get their
                // alpha from separate opacity keys after construction.
                pi.font.SetBold(oldini.GetBool("Settings", "Bold"));
                pi.font.color = WithOpacity(pi.font.color, oldini.GetInt("Settings", "TextOpacity", 100));
                pi.backgroundColor = WithOpacity(pi.backgroundColor, oldini.GetInt("Settings", "BackOpacity"));
                // The legacy template blob is translated into the new template syntax. Without a
                // blob the text defaults to the literal "Watermark".
                var templ = oldini.GetBlobRef("Settings", "WatermarkText");
                if (templ != null) {
                    pi.template = FMCompatibility.OldOutputFileTemplate2New(templ.ToUnicodeString());
                } else {
                    pi.template = "Watermark";
                }
                pi. Set(newini, "EditOper_1_AddTextWatermark");
            }
            // The rebuilt INI replaces the stored settings string only after a successful unbox.
            curSettings.settings = newini.ToString();
            return true;

            // Keeps the RGB bits and replaces alpha with a percentage scaled to 0..255 using
            // integer division. For example, 100 gives 0xFF, 50 gives 50*255/100 = 127 = 0x7F, and
            // 0 gives a fully transparent colour.
            uint WithOpacity(uint color, int opacity) {
                return (color & 0x00FFFFFF) | (uint) (opacity * 255 / 100 << 24);
            }
        }

        /// <summary>
        /// Settings model shared by the UI and Run. The constructor parses immediately, leaving the
        /// watermark list, the dialog size and a converter loaded with the same INI.
        /// </summary>
        public class Data : PluginAction_SettingsHelper {
            internal readonly string variant;
            internal TP_AddWmrk tpc = null;
            internal List<Tp_WatermarkBase> wmrList = new List<Tp_WatermarkBase>();

            internal Data (ActionSettings settings, string variant) {
                this.variant = variant;
                FromActionSettings(settings);
            }

            /// <summary>
            /// Checks the list's first item by type. Any single item that is neither text nor image
            /// is described as a barcode watermark, and two or more are described by their count.
            /// </summary>
            public override string Description () {
                if (wmrList.IsEmpty()) return T._("Add watermark", "");
                else
                switch (wmrList.Count) {
                    case 1: {
                            if (wmrList[0] is Tp_TextWatermark) return T._("Add text watermark", "");
                            else
                            if (wmrList[0] is Tp_ImageWatermark) return T._("Add file watermark", "");
                            else return T._("Add barcode watermark", "");
                        }

                    default: return T._("Add {0} watermarks", "").Fmt(wmrList.Count);
                }
            }

            /// <summary>
            /// Parses settings into the watermark list. An unparsable string becomes an empty INI.
            /// An empty INI gets the variant's default, with unknown variants falling back to text.
            /// A non-empty INI is read either in the single-watermark form keyed by
            /// Settings/IsTextWatermark or as EditOper_ sections.
            /// </summary>
            public override void FromActionSettings (ActionSettings settings) {
                var ini = IniFile.FromString(settings.settings) ?? new IniFile();
                var initIsEmpty = ini.IsEmpty();
                wmrList.Clear();
                
                if (initIsEmpty) switch (variant) {
                    case varFileWatermark   : wmrList.Add(Def_Tp_ImageWatermark()); break;
                    case varBarcodeWatermark: wmrList.Add(Def_Tp_BarcodeWatermark()); break;
                    case varTextWatermark   :
                    default                 : wmrList.Add(Def_Tp_TextWatermark()); break;
                }
                else {
                    if (ini.EntryExists("Settings","IsTextWatermark")) {
                        var isText = ini.GetBool("Settings", "IsTextWatermark", true);
                        Tp_WatermarkBase w;
                        if (isText) w = Tp_TextWatermark.FromIni(ini, varTextWatermark);
                        else        w = Tp_ImageWatermark.FromIni(ini, "ImageWatermark");
                        wmrList.Add(w);
                    } else WmrListFromIni(ini);
                }
                // Guarantees at least one item, so consumers such as Run can index wmrList[0]. The
                // placeholder text makes the empty case visible.
                if (wmrList.IsEmpty()) {
                    var t = Def_Tp_TextWatermark();
                    t.template = "wmrList is empty...";
                    wmrList.Add(t);
                }

                // Width and height share the key Dialog/Size at indexes 0 and 1, and each is -1
                // when missing.
                dialogWidth = (double)ini.GetFloat("Dialog", "Size", -1);
                dialogHeight = (double)ini.GetFloat("Dialog", "Size", -1, 1);

                tpc = new TP_AddWmrk(settings.ss);
                // readenOk is false only for empty settings, which makes LoadSettings replace the
                // converter defaults with the plugin's defaults.
                tpc.LoadSettings(ini, !initIsEmpty);
            }

            /// <summary>
            /// Does nothing when tpc is null, leaving val.settings as it was. Otherwise it rebuilds
            /// the whole INI from scratch: item count, watermark sections, dialog size and
            /// converter settings.
            /// </summary>
            public override void ToActionSettings (ActionSettings val) {
                if (tpc != null) {
                    var ini = new IniFile();
                    ini.SetInt("Settings", "Items", wmrList.Count);
                    WmrListToIni(ini);

                    ini.SetFloat("Dialog", "Size", (decimal)dialogWidth);
                    ini.SetFloat("Dialog", "Size", (decimal)dialogHeight, 1);

                    tpc.SaveSettings(ini);
                    val.settings = ini.ToString();
                }
            }

            /// <summary>
            /// The index advances only for recognized types, so the sections stay numbered without
            /// gaps. For example, [Text, Barcode] gives EditOper_1_T_AddTextWatermark and
            /// EditOper_2_T_AddBarcodeWatermark.
            /// </summary>
            internal void WmrListToIni (IniFile ini) {
                int idx = 1;
                foreach (var e in wmrList) {
                    // -1 marks an unrecognized watermark type, and such an item is not written.
                    ProcId pid = (ProcId)(-1);
                    if (e is Tp_TextWatermark) pid = ProcId.T_AddTextWatermark; else
                    if (e is Tp_ImageWatermark) pid = ProcId.T_AddImageWatermark; else
                    if (e is Tp_BarcodeWatermark) pid = ProcId.T_AddBarcodeWatermark;
                    if (pid != (ProcId)(- 1)) {
                        e.Set(ini, "EditOper_{0}_".Fmt(idx) + pid.ToString());
                        ++idx;
                    }
                }
            }

            /// <summary>
            /// Rebuilds the list from the enumerated EditOper_ sections, keeping only the three
            /// watermark operations whose data is a Tp_WatermarkBase. The callback returns true for
            /// every section.
            /// </summary>
            internal void WmrListFromIni (IniFile ini) {
                wmrList.Clear();
                EditOperationsHelper.EnumAllEditOperations(ini,
                    (pid,sect,idx,data) => {
                        switch (pid) {
                            case ProcId.T_AddTextWatermark:
                            case ProcId.T_AddImageWatermark:
                            case ProcId.T_AddBarcodeWatermark:
                                Tp_WatermarkBase w = data as Tp_WatermarkBase;
                                if (w != null) wmrList.Add(w);
                                break;
                        }
                        return true;
                    }, true, "EditOper_");
            }

            internal static Tp_TextWatermark Def_Tp_TextWatermark () {
                var t = new Tp_TextWatermark();
                t.enabled = true;
                // The default text template is the source page-number placeholder, and the offsets
                // are set to -1.
                t.template = "{*SrcFilePageNo}";
                t.forPrinting = false;
                t.horOffset = -1;
                t.verOffset = -1;
                return t;
            }

            internal static Tp_ImageWatermark Def_Tp_ImageWatermark () {
                var t = new Tp_ImageWatermark();
                t.enabled = true;
                t.forPrinting = false;
                return t;
            }

            internal static Tp_BarcodeWatermark Def_Tp_BarcodeWatermark () {
                var t = new Tp_BarcodeWatermark();
                t.enabled = true;
                t.forPrinting = false;
                return t;
            }
        } // Data

        /// <summary>
        /// Converter used both by Data, which loads and saves its settings, and by Run, which does
        /// the conversion. rdata is assigned only in Run, and the callback overrides below read it.
        /// </summary>
        public class TP_AddWmrk : Converter { // TaskInvoker:
            internal RunData rdata;
            private readonly SerializableSettings ss;

            internal TP_AddWmrk (SerializableSettings ss) {
                this.ss = ss;
                TP_Ctor(this, ss, "TP_AddWmrk");
            }

            protected override bool IsCancelling () {
                // Cancels when either the global terminate check or this document's cancel check
                // returns true. A missing delegate counts as false.
                return (rdata.IsTerminating?.Invoke()??false) || (rdata.IsDocumentCancelling?.Invoke(rdata.docUid)??false);
            }

            protected override void OnWaitForTL () {
                // Pumps Windows messages while waiting, so the UI thread keeps processing
                // messages.
                Win32.AppProcessMessages();
            }

            protected override void OnAbnormalExit (RC rc, string reason) {
                rdata.log.Error("TaskLauncher was closed due to unrecoverable error\n" + reason);
            }

            /// <summary>
            /// target stays null unless the conversion returns OK. On success it is Result/F_0 from
            /// the result INI, or "" when that key is missing.
            /// </summary>
            public RC ConvertFileTo (string filepath, string outputFolder, 
                IniFile wparam,
                FileType ftype
            , out string target) {
                target = null;
                RC rc = ConvertFile(new FileSource(filepath), outputFolder, ftype, out var ini, wparam);
                if (rc == RC.OK) {
                    target = ini.GetString("Result","F_0","");
                }
                return rc;
            }

            internal void LoadSettings (IniFile ini, bool readenOk) {
                // Plugin defaults replace the converter defaults before loading, but only when the
                // settings were empty, so stored values are never overwritten.
                if (!readenOk) ReplaceTPDefaultsToFMDefaults(ini, ss);
                LoadCommunicatorSetting(ini, "General", readenOk);
                LoadConvertSetting(ini, "Convert");
                LoadAdditionalSettings(ini);
                // PDF output options are read from the section named "OutFormat_" followed by
                // S_Pdf.Name.
                S_Pdf.Get(ini, "OutFormat_" + S_Pdf.Name);
                AddFMCoreSettings(this, ss);
            }

            /// <summary>
            /// Writes the same sections LoadSettings reads, except the core settings that
            /// LoadSettings adds itself.
            /// </summary>
            internal void SaveSettings (IniFile ini) {
                SaveCommunicatorSetting(ini, "General");
                SaveConvertSetting(ini, "Convert");
                SaveAdditionalSettings(ini);
                S_Pdf.Set(ini, "OutFormat_" + S_Pdf.Name);
            }
        }
    }
}

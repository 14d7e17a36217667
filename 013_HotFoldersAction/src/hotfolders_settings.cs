/*
 * Holds the per-variant settings classes of the filter action, the Data class that selects and
 * serialises one of them, and the TP_GetFileInfo converter client the Run methods use. Each
 * settings class reads and writes its fields under the INI section "Settings", filling in a
 * default for any missing key, and produces the texts shown in the UI and in the log. Data parses
 * an ActionSettings string once in its constructor and loads only the class for its variant. It
 * also stores the dialog size and loads a TP_GetFileInfo from the same INI. ToActionSettings
 * writes all three back into one fresh INI string.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using Utils;
using Localization = Utils.Localization;

namespace HotFolders.Action
{
    #region Data_ByPageSize
    public partial class Filter_Action
    {
        /// <summary>
        /// Settings for the page-size variant, which also covers orientation. sizeMode picks which
        /// fields are used: orientation in Orientation mode; condition, paper size, unit, DPI and
        /// tolerance in Size mode. pageRange, filterMode and settingsFromName apply to both.
        /// </summary>
        internal class Data_ByPageSize
        {
            internal SizeMode sizeMode                   ;
            internal PageOrientation    orientation      ;
            internal FuzzyComparison.Condition condition ;
            internal Paper.Format paperFormat            ;
            internal decimal      paperWidth             ;
            internal decimal      paperHeight            ;
            internal decimal      paperDpi               ;
            /// <summary>
            /// Either a percentage of the mean of width and height, or -1 to request the ISO 216
            /// tolerance in Run_ByPageSize.
            /// </summary>
            internal decimal      paperTolerance         ;
            internal Measurement.Unit paperUnit          ;
            internal Filter_Action.Data.FilterMode filterMode;
            /// <summary>
            /// Range text parsed per document against its page count. The default "all" also
            /// suppresses the range log line.
            /// </summary>
            internal string pageRange                        ;
            internal bool   settingsFromName                 ;

            public const string en_SettingsFromName = "SettingsFromName";

            /// <summary>
            /// Width and height share the key "Size", with the height at index 1. If either is
            /// missing, both are reset to A4 converted from inches into the configured unit at 96
            /// DPI, e.g. roughly 210 x 297 for millimetres.
            /// </summary>
            internal void FromIni(IniFile ini)
            {
                filterMode   = (Data.FilterMode)ini.GetInt("Settings", "FilterMode", (int)Data.FilterMode.ProcessOnlyDocuments);
                sizeMode     = (SizeMode  )ini.GetInt("Settings", "SizeMode"  , (int)SizeMode.Size);
                orientation  = (PageOrientation)ini.GetInt("Settings", "PageOrientation", (int)PageOrientation.Portrait   );
                condition    = (FuzzyComparison.Condition)ini.GetInt("Settings", "Condition"  , (int)FuzzyComparison.Condition.EqualTo  );
                paperFormat  = (Paper.Format)ini.GetInt("Settings", "PaperFormat", (int)Paper.Format.A4);
                paperUnit    = (Measurement.Unit)ini.GetInt("Settings", "Units", (int)Measurement.Unit.MM);
                paperDpi     =               ini.GetFloat("Settings", "Dpi"     , 96);
                paperWidth   =               ini.GetFloat("Settings", "Size"    , -1m);
                paperHeight  =               ini.GetFloat("Settings", "Size"    , -1m, 1);
                if (paperWidth == -1m || paperHeight == -1m)
                {
                    paperWidth   = Measurement.Convert(96, Measurement.Unit.Inch, Paper.GetPaperByFormat(Paper.Format.A4).inchX, paperUnit);
                    paperHeight  = Measurement.Convert(96, Measurement.Unit.Inch, Paper.GetPaperByFormat(Paper.Format.A4).inchY, paperUnit);
                }
                paperTolerance = ini.GetFloat ("Settings", "Tolerance", -1m);
                pageRange    = ini.GetString("Settings", "PageRange", "all");
                // A missing entry defaults to true, so a filename-supplied page range is honoured
                // unless it was turned off.
                settingsFromName = ini.GetBool  ("Settings", en_SettingsFromName, true);
            }

            /// <summary>
            /// Every field is written whatever the current mode, so values for the unused mode
            /// survive a save and reload.
            /// </summary>
            internal void ToIni(IniFile ini)
            {
                ini.SetInt  ("Settings", "FilterMode"     , (int)filterMode   );
                ini.SetInt  ("Settings", "SizeMode"       , (int)sizeMode     );
                ini.SetInt  ("Settings", "PageOrientation", (int)orientation  );
                ini.SetInt  ("Settings", "Condition"      , (int)condition    );
                ini.SetInt  ("Settings", "PaperFormat"    , (int)paperFormat  );
                ini.SetFloat("Settings", "Dpi"            ,      paperDpi     );
                ini.SetFloat("Settings", "Size"           ,      paperWidth   );
                ini.SetFloat("Settings", "Size"           ,      paperHeight, 1);
                ini.SetInt  ("Settings", "Units"          , (int)paperUnit    );
                ini.SetFloat("Settings", "Tolerance"      ,      paperTolerance);
                ini.SetString("Settings", "PageRange"     ,      pageRange);
                ini.SetBool ("Settings", en_SettingsFromName,    settingsFromName);
            }

            /// <summary>
            /// Produces two lines: the condition, then the filter mode's description text in lower
            /// case. Example: orientation mode gives "If page orientation &lt;name&gt;, then"
            /// followed by a line such as "process only documents".
            /// </summary>
            internal string GetDescription()
            {
                if (sizeMode== SizeMode.Orientation)
                    return string.Format(Localization.T._("If page orientation {0}, then\n{1}"), 
                                        Utils.LocalizedEnums.GetNameOf_PageOrientation(orientation),
                                        filterMode  .GetDescription().ToLowerInvariant());
                else
                    return string.Format(Localization.T._("If page size {0} {1}, then\n{2}"), 
                                        FuzzyComparison.GetShortestConditionText(condition),
                                        paperFormatX(), 
                                        filterMode  .GetDescription().ToLowerInvariant());
            }

            /// <summary>
            /// Unlike GetDescription it is not localised, and it prints the orientation as the raw
            /// enum name.
            /// </summary>
            internal string GetDescriptionForLog()
            {
                if (sizeMode == SizeMode.Orientation)
                    return filterMode.GetDescription() +
                           string.Format(" if page orientation {0}", orientation);
                else
                    return filterMode.GetDescription() + " if page size " + FuzzyComparison.GetShortConditionText(condition) + " \"" + paperFormatS() + "\"";
                           
            }

            internal enum SizeMode
            {
                Size,
                Orientation,
            }
        #region Private Methods
            /// <summary>
            /// A negative format gives "?" and a named format gives its enum name. keepProportions
            /// spells out the stored size, adding the DPI only for pixels, e.g. "100 x 200
            /// &lt;unit&gt; DPI: 96".
            /// </summary>
            private string paperFormatX()
            {
                if (paperFormat >= 0)
                {
                    if (paperFormat != Paper.Format.keepProportions)
                        return paperFormat.ToString();
                    else
                        if (paperUnit == Measurement.Unit.PX)
                            return string.Format("{0} x {1} {2} DPI: {3}", paperWidth, paperHeight, Measurement.GetShortName(paperUnit), paperDpi);
                        else
                            return string.Format("{0} x {1} {2}", paperWidth, paperHeight, Measurement.GetShortName(paperUnit));
                }
                else
                    return "?";
            }

            /// <summary>
            /// Produces the same text as paperFormatX; GetDescriptionForLog calls this one.
            /// </summary>
            private string paperFormatS()
            {
                if (paperFormat >= 0)
                {
                    if (paperFormat != Paper.Format.keepProportions)
                        return paperFormat.ToString();
                    else
                        if (paperUnit == Measurement.Unit.PX)
                            return string.Format("{0} x {1} {2} DPI: {3}", paperWidth, paperHeight, Measurement.GetShortName(paperUnit), paperDpi);
                        else
                            return string.Format("{0} x {1} {2}", paperWidth, paperHeight, Measurement.GetShortName(paperUnit));
                }
                else
                    return "?";
            }
        #endregion
        }
    }
#endregion

#region Data_ByFileContents
public partial class Filter_Action
{
    /// <summary>
    /// Settings for the file-contents variant. The default search text "*" is treated by
    /// Run_ByFileContents like an empty text, so the document is filtered without being read.
    /// </summary>
    internal class Data_ByFileContents
    {
        internal Filter_Action.Data.FilterMode filterMode;
        internal string    searchText; 

        internal void FromIni(IniFile ini)
        {
            filterMode = (Data.FilterMode)ini.GetInt("Settings", "FilterMode", (int)Data.FilterMode.ProcessOnlyDocuments);
            searchText = ini.GetString("Settings", "SearchText", "*");
        }

        internal void ToIni(IniFile ini)
        {
            ini.SetInt("Settings", "FilterMode", (int)filterMode);
            ini.SetString ("Settings", "SearchText", searchText);
        }

        internal string GetDescription()
        {
            return filterMode.GetDescription() + ", if its contents matched with: \"" + searchText + "\"";
        }
    }
}
#endregion

#region Data_ByFilename
public partial class Filter_Action
{
    /// <summary>
    /// Settings for the filename variant. The defaults are include mode with the single mask "*.*",
    /// and FromIni supplies the same list when the key is missing.
    /// </summary>
    internal class Data_ByFilename
    {
        internal bool         includeMode = true;
        internal List<string> masks       = new List<string>() { "*.*" };

        internal void FromIni(IniFile ini)
        {
            includeMode = ini.GetBool("Settings", "IncludeMode", true);
            masks       = ini.GetStringList("Settings", "Masks", new List<string>() { "*.*" } );
        }

        internal void ToIni(IniFile ini)
        {
            ini.SetBool("Settings", "IncludeMode", includeMode);
            ini.SetStringList("Settings", "Masks", masks);
        }
    }
}
#endregion

#region Data_ByNumberOfPages
public partial class Filter_Action
{
    /// <summary>
    /// Settings for the page-count variant. The defaults are the arithmetic condition GT against 0
    /// pages, in include mode.
    /// </summary>
    internal class Data_ByNumberOfPages
    {
        internal NumberOfPagesCondition numberOfPagesCondition = NumberOfPagesCondition.ArithmeticCondition;
        internal FuzzyComparison.Condition arithmeticCondition = FuzzyComparison.Condition.GT;
        internal int pages = 0;
        internal bool includeMode = true;

        internal void FromIni(IniFile ini)
        {
            // The stored value is read straight from its integer, where 0 means
            // ArithmeticCondition, so the enum's numbering must stay fixed.
            numberOfPagesCondition = (NumberOfPagesCondition)ini.GetInt("Settings", "NumberOfPagesCondition", 0);
            arithmeticCondition = (FuzzyComparison.Condition)ini.GetInt("Settings", "ArithmeticCondition", (int)FuzzyComparison.Condition.GT);
            pages = ini.GetInt("Settings", "Pages", 0);
            includeMode = ini.GetBool("Settings", "IncludeMode", true);
        }

        internal void ToIni(IniFile ini)
        {
            ini.SetInt("Settings", "NumberOfPagesCondition", (int)numberOfPagesCondition);
            ini.SetInt("Settings", "ArithmeticCondition"   , (int)arithmeticCondition   );
            ini.SetInt("Settings", "Pages"                 ,      pages);
            ini.SetBool("Settings", "IncludeMode"          ,      includeMode);
        }

        /// <summary>
        /// Returns null for the arithmetic case, which makes Data.Description fall back to its
        /// generic "Filter files by number of pages" text.
        /// </summary>
        internal string GetDescription()
        {
            if (numberOfPagesCondition == NumberOfPagesCondition.ArithmeticCondition)
            {
                return null;
            }
            else
            {
                string str = numberOfPagesCondition == NumberOfPagesCondition.Odd ? "odd" : "even";
                return includeMode ? string.Format(Localization.T._("If the number of pages is {0}"), str)
                                   : string.Format(Localization.T._("If the number of pages isn't {0}"), str);
            }
        }

        /// <summary>
        /// Example: GT, 5 pages, include mode gives "Process only documents with a number of pages
        /// &lt;condition text&gt; 5".
        /// </summary>
        internal string GetDescriptionForLog()
        {
            if (numberOfPagesCondition != NumberOfPagesCondition.ArithmeticCondition)
            {
                string str = numberOfPagesCondition == NumberOfPagesCondition.Odd ? "odd" : "even";
                return includeMode ? "Process only documents with a " + str + " number of pages"
                                   : "Process all documents except those that have a " + str + " number of pages";
            }

            string str2;
            str2 = FuzzyComparison.GetShortestConditionText(arithmeticCondition);
            return (includeMode ? string.Format("Process only documents with a number of pages {0} {1}", str2, pages)
                                : string.Format("Process all documents except those that have a number of pages {0} {1}", str2, pages));
        }

        internal enum NumberOfPagesCondition
        {
            ArithmeticCondition = 0,
            Odd,
            Even
        }

    }
}
#endregion

#region Data_ByPageColor
public partial class Filter_Action
{
    /// <summary>
    /// Settings for the page-colour variant. colorMode true selects colour pages and false selects
    /// grayscale. everyPageMode is read only in the document-level modes of Run_ByPageColor.
    /// </summary>
    internal class Data_ByPageColor
    {
        internal bool colorMode;
        internal string pageRange;
        internal Filter_Action.Data.FilterMode filterMode;
        internal bool everyPageMode = true;

        internal void FromIni(IniFile ini)
        {
            filterMode = (Data.FilterMode)ini.GetInt("Settings", "FilterMode", (int)Data.FilterMode.ProcessOnlyDocuments);
            colorMode = ini.GetBool("Settings", "ColorMode", true   );
            everyPageMode = ini.GetBool("Settings", "EveryPageMode", true);
            pageRange = ini.GetString("Settings", "PageRange", "all");
        }

        internal void ToIni(IniFile ini)
        {
            ini.SetInt("Settings", "FilterMode", (int)filterMode);
            ini.SetBool  ("Settings", "ColorMode", colorMode);
            ini.SetBool  ("Settings", "EveryPageMode", everyPageMode);
            ini.SetString("Settings", "PageRange", pageRange);
        }

        /// <summary>
        /// The text names only the colour and not the filter mode.
        /// </summary>
        internal string GetDescription()
        {
            if (colorMode)
                return string.Format(Localization.T._("If the page is in color"));
            else
                return string.Format(Localization.T._("If the page is grayscale"));
        }


        /// <summary>
        /// A mode value outside the enum falls into the default label, which is shared with
        /// ProcessOnlyDocuments.
        /// </summary>
        internal string GetDescriptionForLog()
        {
            switch (filterMode)
            {
                case Data.FilterMode.ProcessOnlyDocuments:
                default:
                    return colorMode ? "Process only documents with a color pages"
                                     : "Process only documents with a grayscale pages";
                case Data.FilterMode.ProcessOnlyPages:
                    return colorMode ? "Process only color pages"
                                     : "Process only grayscale pages";
                case Data.FilterMode.ProcessAllDocumentsExceptThose:
                    return colorMode ? "Process all documents except those that have a color pages"
                                     : "Process all documents except those that have a grayscale pages";
                case Data.FilterMode.ProcessAllPagesExceptThose:
                    return colorMode ? "Process all pages except color"
                                     : "Process all pages except grayscale";
            }
        }
    }
}
#endregion

#region Data
public partial class Filter_Action
{
    /// <summary>
    /// Parses the settings for one variant. Only the holder matching variant is loaded from the
    /// INI, and the other holders keep their constructor defaults.
    /// </summary>
    public class Data : PluginAction_SettingsHelper
    {
        internal readonly string              variant;
        internal readonly SerializableSettings ss;

        /// <summary>
        /// The numbers are stored in the INI. Values 0 and 2 act on whole documents and 1 and 3 on
        /// pages; 0 and 1 keep the matching pages, while 2 and 3 keep the rest.
        /// </summary>
        internal enum FilterMode
        {
            [Description("Process only documents")] ProcessOnlyDocuments = 0,
            [Description("Process only pages")] ProcessOnlyPages = 1,
            [Description("Process all documents except those")] ProcessAllDocumentsExceptThose = 2,
            [Description("Process all pages except those")] ProcessAllPagesExceptThose = 3,
        }

        /// <summary>
        /// Carries the converter settings stored alongside the filter settings. ToActionSettings
        /// writes nothing while it is null, and EditSettings refuses to open a dialog.
        /// </summary>
        internal TP_GetFileInfo tpc = null;
        internal Data_ByPageSize    data_ByPageSize    = new Data_ByPageSize();
        internal Data_ByFileContents data_ByFileContents = new Data_ByFileContents    ();
        internal Data_ByFilename    data_ByFilename    = new Data_ByFilename();
        internal Data_ByNumberOfPages data_ByNumberOfPages = new Data_ByNumberOfPages();
        internal Data_ByPageColor    data_ByPageColor = new Data_ByPageColor();

        internal Data(ActionSettings settings, string variant)
        {
            this.variant    = variant            ;
            ss              = settings.ss;
            FromActionSettings(settings);
        }

        public override string Description()
        {
            switch (variant)
            {
                case Filter_Action.varByPageSize:
                    return data_ByPageSize.GetDescription() ??
                    Localization.T._("Filter files by page size");
                case Filter_Action.varByFileContents:
                    return Localization.T._("Filter files by specific text");
                case Filter_Action.varByFilename:
                    if (data_ByFilename.masks.IsNullOrEmpty())
                        return Localization.T._("Filter files by filename");
                    string str = data_ByFilename.includeMode ? Localization.T._("Process only") : Localization.T._("Process all except");
                    return str + " " + string.Join(",", data_ByFilename.masks);
                case Filter_Action.varByNumberOfPages:
                    return data_ByNumberOfPages.GetDescription() ??
                    Localization.T._("Filter files by number of pages");
                case Filter_Action.varByPageColor:
                    return data_ByPageColor.GetDescription() ?? Localization.T._("Filter by page color");
            }
            return "?";
        }

        public override void FromActionSettings(ActionSettings settings)
        {
            // Text that cannot be parsed becomes an empty INI, so every field gets its default.
            // The dialog size is -1 when it is absent.
            IniFile ini = IniFile.FromString(settings.settings) ?? new IniFile();
            Data.Settings_FromIni(this, ini);
            dialogWidth  = (double)ini.GetFloat("Dialog", "Size", -1);
            dialogHeight = (double)ini.GetFloat("Dialog", "Size", -1, 1);

            tpc = new TP_GetFileInfo(settings.ss);
            // An empty INI loads the converter with readenOk false, which first replaces its
            // defaults in that INI.
            tpc.LoadSettings(ini, !ini.IsEmpty());
        }

        public static void Settings_FromIni(Filter_Action.Data d, IniFile ini)
        {
            switch (d.variant)
            {
                case Filter_Action.varByPageSize:
                    d.data_ByPageSize.FromIni(ini);
                    break;
                case Filter_Action.varByFileContents:
                    d.data_ByFileContents.FromIni(ini);
                    break;
                case Filter_Action.varByFilename:
                    d.data_ByFilename.FromIni(ini);
                    break;
                case Filter_Action.varByNumberOfPages:
                    d.data_ByNumberOfPages.FromIni(ini);
                    break;
                case Filter_Action.varByPageColor:
                    d.data_ByPageColor.FromIni(ini);
                    break;
            }
        }

        public override void ToActionSettings(ActionSettings val)
        {
            // The INI is built from scratch, so keys belonging to other variants are not carried
            // over. When tpc is null, val.settings is left as it was.
            if (tpc != null)
            {
                IniFile ini = new IniFile();
                Data.Settings_ToIni(this, ini);
                ini.SetFloat("Dialog", "Size", (decimal)dialogWidth);
                ini.SetFloat("Dialog", "Size", (decimal)dialogHeight, 1);
                tpc.SaveSettings(ini);
                val.settings = ini.ToString();
            }
        }

        public static void Settings_ToIni(Filter_Action.Data d, IniFile ini)
        {
            switch (d.variant)
            {
                case Filter_Action.varByPageSize:
                    d.data_ByPageSize.ToIni(ini);
                    break;
                case Filter_Action.varByFileContents:
                    d.data_ByFileContents.ToIni(ini);
                    break;
                case Filter_Action.varByFilename:
                    d.data_ByFilename.ToIni(ini);
                    break;
                case Filter_Action.varByNumberOfPages:
                    d.data_ByNumberOfPages.ToIni(ini);
                    break;
                case Filter_Action.varByPageColor:
                    d.data_ByPageColor.ToIni(ini);
                    break;
            }
        }
    }
}
#endregion

#region TP_GetFileInfo
public partial class Filter_Action
{
    /// <summary>
    /// rdata must be assigned before any run-time call, since the cancellation check and every
    /// wrapper read it. Data creates instances without it only to load and save settings.
    /// </summary>
    public class TP_GetFileInfo : TaskProcessor.Communicator.Converter
    {
        // ignore warning "The field is never assigned to, and will always have its default value null";
#pragma warning disable 0649
        internal RunData         rdata       ;
#pragma warning restore 0649
        private  SerializableSettings   ss          ;
        
        /// <summary>
        /// Cancels when the whole process is terminating or this document has been cancelled. A
        /// delegate that is not set counts as not cancelling.
        /// </summary>
        protected override bool IsCancelling() 
        { if (rdata.IsTerminating?.Invoke() == true) return true;
           return rdata.IsDocumentCancelling?.Invoke(rdata.docUid) == true; }
        /// <summary>
        /// Pumps window messages while the converter waits, so the UI thread is not blocked.
        /// </summary>
        protected override void OnWaitForTL() { Win32.AppProcessMessages(); }
        protected override void OnAbnormalExit(RC rc, string reason)
        { rdata.log.Error("TaskLauncher was closed due to unrecoverable error\n" + reason); 
        }

        internal TP_GetFileInfo(SerializableSettings ss)
        {
            this.ss                 = ss;
            PluginAction_Base.TP_Ctor(this, ss, "TP_GetFileInfo");
        }

        /// <summary>
        /// Delegates to the base GetPageSizes. When debugDumpScript is set, it first enables the
        /// script dump and sets refreshExecutorSettings.
        /// </summary>
        public RC GetPagesSizes(string filepath, out List<Tuple<int, decimal, decimal>> pageSizes, out Measurement.Unit unit)
        {
            if (rdata.debugDumpScript)
            {
                DbgDumpScript(true);
                refreshExecutorSettings = true;
            }

            return GetPageSizes(filepath           , null, null,
                                true               , null, out pageSizes, out unit);
        }

        /// <summary>
        /// Forces Separate multipage output so that each page becomes its own text file, then
        /// restores the previous setting. The page files are the "Result" entries prefixed "F_",
        /// and an empty list is reported as RC.NoGeneratedFiles.
        /// </summary>
        public RC ConvertFileToTextWithSplitPages(string filepath, string outputFolder, IniFile wparam, out List<string> files)
        {
            files           = null;
            if (rdata.debugDumpScript)
            {
                DbgDumpScript(true);
                refreshExecutorSettings = true;
            }
            var saveMultipage = S_Text.MultipageType;
            S_Text.MultipageType = Utils.MultipageType.Separate;
            RC rc = ConvertFile(new FileSource(filepath), 
                                   outputFolder, 
                                   FileType.Text, 
                                   out var ini, wparam);
            S_Text.MultipageType = saveMultipage;
            if (rc == 0)
            {
                files = ini.GetStringEntriesList("Result", "F_");
                if (files.IsNullOrEmpty())
                {
                    files = null;
                    rc = RC.NoGeneratedFiles;
                }
            }
            return rc;
        }

        /// <summary>
        /// Uses the converter's current pageRange. Only the first result file is returned; no
        /// results gives RC.NoGeneratedFiles and a null outFile.
        /// </summary>
        public RC ConvertFileTo(string filepath, FileType dstf, string outputFolder, out string outFile)
        {
            outFile       = null;
            if (rdata.debugDumpScript)
            {
                DbgDumpScript(true);
                refreshExecutorSettings = true;
            }
            RC rc = ConvertFile(new FileSource(filepath), 
                                outputFolder, 
                                dstf, 
                                out var output, 
                                null);
            if (rc == 0)
            {
                var lst = output.GetStringEntriesList("Result", "F_");
                if (lst.IsNullOrEmpty())
                {
                    lst = null;
                    rc = RC.NoGeneratedFiles;
                }
                else
                {
                    outFile = lst[0];
                }
            }
            return rc;
        }

        /// <summary>
        /// When readenOk is false, the defaults in the INI are replaced before loading. The
        /// sections are then read in a fixed order: General, Convert, the additional settings,
        /// FileInfo, and the text output section named after S_Text. Core settings are added last.
        /// </summary>
        internal void LoadSettings(IniFile ini, bool readenOk)
        {
            if (!readenOk)
                PluginAction_Base.ReplaceTPDefaultsToFMDefaults(ini, ss);

            LoadCommunicatorSetting(                 ini, "General"           , readenOk);
            LoadConvertSetting     (                 ini, "Convert"           );
            LoadAdditionalSettings (                 ini);
            LoadFileInfoSetting    (                 ini, "FileInfo", fileInfo);
            S_Text.Get(ini, "OutFormat_" + S_Text.Name);

            PluginAction_Base.AddFMCoreSettings(this, ss);
        }

        /// <summary>
        /// Writes the same sections LoadSettings reads, so a save followed by a load keeps the
        /// converter settings.
        /// </summary>
        internal void SaveSettings(IniFile ini)
        {
            SaveCommunicatorSetting(                 ini, "General" );
            SaveConvertSetting     (                 ini, "Convert" );
            SaveAdditionalSettings (                 ini);
            SaveFileInfoSetting    (                 ini, "FileInfo");
            S_Text.Set(ini, "OutFormat_" + S_Text.Name);
        }
    }
}
#endregion
}

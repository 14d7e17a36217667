/*
 * Implements one hot-folder action with five filter variants: filename masks, file contents, page
 * count, page size or orientation, and page colour. Each variant decides whether a document goes
 * on down the action chain. Settings travel as INI text inside ActionSettings: a Data object
 * parses them for the chosen variant, a dialog edits that object, and ToActionSettings writes it
 * back. At run time Run dispatches on the variant, and a rejection is signalled by setting
 * rdata.breakActionsChain while still returning RC.OK. The page-based variants query a
 * TP_GetFileInfo converter for sizes, colours or per-page text; in page-level modes they rebuild
 * the file from the kept pages and replace the original.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using Utils;
using UnitType = Utils.Measurement.Unit;

namespace HotFolders.Action
{
    public partial class Filter_Action : PluginAction_Base
    {
        /// <summary>
        /// Holds images from the merged resource dictionary. SubgroupImage and
        /// GetVariantDescription look them up by key and yield null when a key is missing, so a
        /// missing image never throws.
        /// </summary>
        readonly ResourceDictionary resources = new ResourceDictionary();

        /// <summary>
        /// Serves as a prefix for variant names, e.g. "filter" + "ByFilename" = "filterByFilename".
        /// Run methods also capitalise it into their log record titles.
        /// </summary>
        public override string Name             { get { return "filter"; } }
        public override string Description      { get { return "";   } }
        public override string MenuGroup        { get { return "MG_1"; } }
        public override string MenuSubgroupName { get { return Utils.Localization.T._("Filter"); } }
        public override object  Image           { get { return null; } }
        public override object  SubgroupImage   { get { return resources.Contains("Subgroup_img") ? resources["Subgroup_img"] : null; } }


        /// <summary>
        /// These strings are the variant keys stored in settings.variant. GetVariantDescription,
        /// EditSettings, Run, ConvertOldSettings and Data's switches all compare against them, so
        /// renaming one makes stored settings for it fall into the default branches.
        /// </summary>
        internal const string varByPageSize      = "ByPageSize";
        internal const string varByFileContents  = "ByFileContents";
        internal const string varByFilename      = "ByFilename";
        internal const string varByNumberOfPages = "ByNumberOfPages";
        internal const string varByPageColor     = "ByPageColor";
        
        public Filter_Action()
        {
            // Registers all five variants with the base class in menu order. The resource
            // dictionary is merged once per instance, so later key lookups in resources see its
            // entries.
            variations = new List<string>() { varByPageSize, varByFileContents, varByFilename, varByNumberOfPages, varByPageColor };
            resources.MergedDictionaries.Add(new ResourceDictionary() { Source = new Uri("pack://application:,,,/Filter;component/res/resourcedictionary.xaml", UriKind.Absolute) });
        }

        /// <summary>
        /// Only the description differs per variant. A known variant falls through to the shared
        /// tail, where name and image are derived from the key, e.g. image key "ByPageSize_img". An
        /// unknown variant returns early with "?", an empty name and no image, because out
        /// parameters must all be set before returning.
        /// </summary>
        public override void GetVariantDescription(string variant, out string name, out string description, out object image)
        {
            switch (variant)
            {
                case Filter_Action.varByPageSize        :
                    description = Utils.Localization.T._("Filter by page size" );
                    break;
                case Filter_Action.varByFileContents    :
                    description = Utils.Localization.T._("Filter by file contents");
                    break;
                case Filter_Action.varByFilename        :
                    description = Utils.Localization.T._("Filter by filename" );
                    break;
                case Filter_Action.varByNumberOfPages   :
                    description = Utils.Localization.T._("Filter by number of pages");
                    break;
                case Filter_Action.varByPageColor       :
                    description = Utils.Localization.T._("Filter by page color" );
                    break;
                default                                 :
                    description = "?";
                    name        = "";
                    image       = null;
                    return;
            }
            name  = Name + variant;
            image = resources.Contains(variant + "_img") ? resources[variant + "_img"] : null;
        }

        /// <summary>
        /// The three descriptions go in the order full, short, medium. The parsed settings are then
        /// written back through ToActionSettings, so any key that was missing comes back filled
        /// with its FromIni default.
        /// </summary>
        public override void GetSettings(ActionSettings settings, out List<string> descriptions)
        {
            Data d = new Data(settings, settings.variant);
            descriptions = new List<string>() { d.FullDescription(), d.Description(), d.MediumDescription() };
            settings.canBeLastActionInChain = d.CanBeLastActionInChain();
            d.ToActionSettings(settings);
        }

        /// <summary>
        /// Returns true only when the dialog is accepted and the serialised settings text actually
        /// changed. In debug mode the unshown dialog is handed back instead and nothing is saved.
        /// </summary>
        public override bool EditSettings(EditSettingsData esdata)
        {
            var d = new Data(esdata.settings, esdata.variant);

            // FromActionSettings always creates tpc, so a null here means the settings could not
            // be loaded, and the edit is refused before any dialog is built.
            if (d.tpc == null)
                return false;

            PluginAction_SettingsDialogBase dlg;
            switch (esdata.variant)
            {
                case varByPageSize      : dlg = new Edit_ByPageSize_SettingsDialog     (this, d, esdata.customizeDialog, esdata.settings); break;
                case varByFileContents  : dlg = new Edit_ByFileContents_SettingsDialog (this, d, esdata.customizeDialog, esdata.settings); break;
                // Unlike the other dialogs, the filename dialog is built without the raw
                // ActionSettings.
                case varByFilename      : dlg = new Edit_ByFilename_SettingsDialog     (this, d, esdata.customizeDialog); break;
                case varByNumberOfPages : dlg = new Edit_ByNumberOfPages_SettingsDialog(this, d, esdata.customizeDialog, esdata.settings); break;
                case varByPageColor     : dlg = new Edit_ByPageColor_SettingsDialog    (this, d, esdata.customizeDialog, esdata.settings); break;
                default: return false;
            }
            dlg.Owner   = esdata.windowOwner as Window;
            // Debug callers receive the constructed dialog in esdata.dlgWindow and a true result
            // without ShowDialog ever running.
            if (esdata.getDialogWindowForDebug)
            {
                esdata.dlgWindow = dlg;
                return true;
            }

            if (dlg.ShowDialog() == true)
            {
                esdata.descriptionString = d.Description();
                esdata.settings.variant  = esdata.variant;
                // The old text is captured before ToActionSettings overwrites it. Pressing OK
                // without changing anything therefore still returns false, because the regenerated
                // INI text compares equal.
                string oldSettings       = esdata.settings.settings;
                d.ToActionSettings(esdata.settings);
                return oldSettings == esdata.settings.settings ? false : true;
            }
            return false;
        }

        /// <summary>
        /// Every variant except filename creates its own converter. An unrecognised variant returns
        /// RC.UnsupportedFunction without touching the chain.
        /// </summary>
        public override RC Run(RunData rdata)
        {      
            switch (rdata.variant)
            {
                case varByFilename     : return Run_ByFilename     (rdata);
                case varByFileContents : return Run_ByFileContents (rdata);
                case varByNumberOfPages: return Run_ByNumberOfPages(rdata);
                case varByPageSize     : return Run_ByPageSize     (rdata);
                case varByPageColor    : return Run_ByPageColor    (rdata);
                default                : return RC.UnsupportedFunction;
            }
        }

        /// <summary>
        /// Needs no converter: only the file name is matched against the wildcard masks. An empty
        /// or null mask list is reported as RC.InvalidParameter before anything is logged about the
        /// filter.
        /// </summary>
        private RC Run_ByFilename(RunData rdata)
        {
            var                    d = new Data(rdata.jobSettings, rdata.variant);
            Data_ByFilename d_bf = d.data_ByFilename;
            if (d_bf.masks.IsNullOrEmpty())
            {
                rdata.log.Error("Masks are empty or invalid");
                return RC.InvalidParameter;
            }
            
            string outbuf = "";
            // The log line shows at most 16 masks. For 20 masks it lists the first 16 separated by
            // commas and then appends "…".
            for (int i = 0; i < Math.Min(16, d_bf.masks.Count); i++)
            {
                if (i > 0) outbuf += ",";
                outbuf += d_bf.masks[i];
            }
            // Strips commas left behind when trailing masks are empty, e.g. masks "*.pdf" and ""
            // give "*.pdf," and then "*.pdf".
            outbuf = outbuf.TrimEnd(',');
            if (d_bf.masks.Count > 16) outbuf += "…";

            string line = d_bf.includeMode ? "Process only documents: " + outbuf
                                           : "Process all documents except those: " + outbuf;
            rdata.log.Info(line);

            string filename = LongPath.GetFileName(rdata.filepath);
            bool is_matched = false;
            // The first mask that matches wins and the loop stops there. Each mask is trimmed, so
            // " *.pdf " behaves like "*.pdf".
            foreach (string m in d_bf.masks)
            {
                string mask = m.Trim();
                if (filename.IsMatchFilenameWithWildCards(mask.Trim(), false))
                {
                    rdata.log.Info("Mask=\"" + mask + "\". ");
                    is_matched = true;
                    break;
                }
            }

            // Each else binds to the nearest if, so the nesting works as indented. Include mode
            // rejects a name that no mask matches, and exclude mode rejects a name that some mask
            // matches. Example: with masks "*.pdf" in exclude mode, "a.pdf" breaks the chain and
            // "a.tif" passes.
            if (d_bf.includeMode)
                if (!is_matched)
                { 
                    rdata.breakActionsChain = true; 
                    rdata.Info2("\"" + filename + "\" rejected by the filter"); 
                }
                else
                    rdata.Info2("\"" + filename + "\" passed through the filter"); 
            else
                if (is_matched)
                { 
                    rdata.breakActionsChain = true; 
                    rdata.Info2("\"" + filename + "\" rejected by the filter"); 
                }
                else
                    rdata.Info2("\"" + filename + "\" passed through the filter"); 

            // Set on both outcomes, since the method returns RC.OK whether the file passed or was
            // rejected.
            rdata.briefDescriptionOfTheWorkDone = "Filter by filename: " + line;
            return RC.OK;
        }

        /// <summary>
        /// Counts the document's pages through the converter and tests the count against the
        /// configured condition. The count is never compared with the page range, and the file
        /// itself is never modified. Log output goes to a dedicated record for the duration of the
        /// call, and the finally block restores it and attaches the final rc.
        /// </summary>
        private RC Run_ByNumberOfPages(RunData rdata)
        {
            RC rc = RC.GeneralError;
            TP_GetFileInfo tpc_GetFileInfo = null;
            Data_ByNumberOfPages d_bnop = null;
            string tempOutputDir = null;
            string filename = LongPath.GetFileName(rdata.filepath);

            // RedirectOutputTo returns the record created here. The finally block passes it
            // through SetJobRc so the record carries this call's result code.
            var tpcrec = rdata.log.RedirectOutputTo(rdata.log.NewRec("Action: " + this.Name.CapitalizeFirstLetter() + rdata.variant, "Program: " + this.Name));
            try
            {
                tpc_GetFileInfo = new TP_GetFileInfo(rdata.ss) { rdata = rdata };

                string err;
                // An early return here still runs the finally block, and Cleanup is called because
                // tpc_GetFileInfo is already assigned.
                if (!tpc_GetFileInfo.Setup(rdata.tempFolder, this.Name, rdata.log, out err, false))
                {
                    rdata.log.Error(err.IsNullOrEmpty() ? "TaskProc init failed" : err);
                    return RC.TLStartFailed;
                }

                IniFile ini = new IniFile();
                // The job's own converter settings are applied only when the settings text parses.
                // Otherwise the converter keeps the defaults it was constructed with.
                if (ini.LoadFromString(rdata.jobSettings.settings))
                {
                    tpc_GetFileInfo.LoadSettings(ini, true);
                }

                int count;
                rc = tpc_GetFileInfo.GetPagesCount(rdata.filepath, null, out count, false, false, null);
                if (rc != RC.OK)
                {
                    rdata.log.Error("Get number of pages failed: " + rc.GetDescription());
                    return rc;
                }

                // The filter settings are parsed only after the page count is known. A failure
                // before this point therefore leaves d_bnop null, and the finally block skips the
                // brief description.
                d_bnop = new Data(rdata.jobSettings, rdata.variant).data_ByNumberOfPages;
                rdata.log.Info(d_bnop.GetDescriptionForLog());

                bool condition_satisfied = false;
                // Odd and even use the remainder of count divided by 2, e.g. 7 pages satisfies
                // Odd. The arithmetic case compares count with the configured pages value using
                // the stored condition.
                switch (d_bnop.numberOfPagesCondition)
                {
                    case Data_ByNumberOfPages.NumberOfPagesCondition.ArithmeticCondition:
                        condition_satisfied = FuzzyComparison.ConditionIsTrue_Exactly(d_bnop.arithmeticCondition, count, d_bnop.pages);
                        break;
                    case Data_ByNumberOfPages.NumberOfPagesCondition.Odd:
                        condition_satisfied = count % 2 == 1;
                        break;
                    case Data_ByNumberOfPages.NumberOfPagesCondition.Even:
                        condition_satisfied = count % 2 == 0;
                        break;
                }

                // The document is rejected exactly when condition_satisfied differs from
                // includeMode. For example, exclude mode with a satisfied condition breaks the
                // chain, while include mode with the same result lets the document pass.
                if (condition_satisfied)
                {
                    if (d_bnop.includeMode)
                    {
                        rdata.Info2(string.Format("\"{0}\" has {1} page(s) and passed through the filter", filename, count));
                    }
                    else
                    {
                        rdata.breakActionsChain = true;
                        rdata.Info2(string.Format("\"{0}\" has {1} page(s) and rejected by the filter", filename, count));
                    }
                }
                else
                {
                    if (d_bnop.includeMode)
                    {
                        rdata.breakActionsChain = true;
                        rdata.Info2(string.Format("\"{0}\" has {1} page(s) and rejected by the filter", filename, count));
                    }
                    else
                    {
                        rdata.Info2(string.Format("\"{0}\" has {1} page(s) and passed through the filter", filename, count));
                    }
                }
                // Reached only when the decision has been made. Exceptions are logged by the catch
                // and not rethrown, so the method always returns an RC.
                rc = RC.OK;
            }
            catch (Exception e) { rdata.log.Error(e.ToString()); }
            finally
            {
                if (tpc_GetFileInfo != null) tpc_GetFileInfo.Cleanup();
                FSExtensions.DeleteFolder(tempOutputDir);
                rdata.log.RestoreOutput(tpcrec.SetJobRc(rc), null);
                // The brief description is written only for a successful run whose settings were
                // parsed.
                if (rc == RC.OK && d_bnop != null)
                {
                    rdata.briefDescriptionOfTheWorkDone = "Filter by number of pages: " + d_bnop.GetDescriptionForLog();
                }
            }
            return rc;
        }

        /// <summary>
        /// Filters on page dimensions. It fetches every page's width and height, narrows them to
        /// the configured page range, converts the target size into the unit the sizes came in, and
        /// marks the pages to keep. Document-level modes only pass or reject the file. Page-level
        /// modes rebuild the file from the kept pages and swap it in for the original.
        /// </summary>
        private RC Run_ByPageSize(RunData rdata)
        {
            var                  d        = new Data(rdata.jobSettings, rdata.variant);
            Data_ByPageSize d_bps    = d.data_ByPageSize;

            // Orientation mode is handed off before any converter or log redirection is set up,
            // because Run_ByPageOrientation creates its own and re-parses the settings.
            if (d_bps.sizeMode == Data_ByPageSize.SizeMode.Orientation) return Run_ByPageOrientation(rdata);

            RC                   rc       = RC.GeneralError;
            TP_GetFileInfo       tpc_GetFileInfo = null;
            string               tempOutputDir = null;
            string               filename = LongPath.GetFileName(rdata.filepath);

            var tpcrec = rdata.log.RedirectOutputTo(rdata.log.NewRec("Action: " + this.Name.CapitalizeFirstLetter() + rdata.variant, "Program: " + this.Name));
            try
            {
                tpc_GetFileInfo = new TP_GetFileInfo(rdata.ss) { rdata = rdata };

                string err;
                if (!tpc_GetFileInfo.Setup(rdata.tempFolder, this.Name, rdata.log, out err, false))
                {
                    rdata.log.Error(err.IsNullOrEmpty() ? "TaskProc init failed" : err);
                    return RC.TLStartFailed;
                }

                IniFile ini = new IniFile();
                if (ini.LoadFromString(rdata.jobSettings.settings))
                {
                    tpc_GetFileInfo.LoadSettings(ini, true);
                }

                // With settingsFromName on, a "pagerange" argument taken from the file path
                // overrides the configured range for this run only. No other argument is read.
                if (d_bps.settingsFromName)
                {
                    Dictionary<string, string> dict;
                    if (base.GetArgsFromFilepath(rdata.filepath, out dict))
                    {
                        string ss = "";
                        if (dict.ContainsKey("pagerange"))
                        {
                            d_bps.pageRange = dict["pagerange"];
                            ss += "pagerange='" + d_bps.pageRange + "' ";
                        }
                        if (!ss.IsNullOrEmpty()) rdata.log.Warning("Found the following parameters from the filename: " + ss);
                    }
                }
                List<Tuple<int, decimal, decimal>> list;
                Measurement.Unit unit;
                // Each tuple holds a page index, a width and a height, all in the returned unit.
                // The index is treated as zero-based: AddPageToRange adds 1 to it to form a page
                // number.
                rc = tpc_GetFileInfo.GetPagesSizes(rdata.filepath, out list, out unit);
                if (rc != RC.OK)
                {
                    rdata.log.Error("Get page sizes failed: " + rc.GetDescription());
                    return rc;
                }
                if (list.IsNullOrEmpty())
                {
                    rdata.log.Error("List of pages is empty");
                    return RC.NothingToProcess;
                }

                if (d_bps.pageRange != "all") rdata.Info2("Page range: \"" + d_bps.pageRange + "\"");


                List<Tuple<int, int>> pages = null;
                // FromString parses the range text against the real page count into pages. A range
                // that does not fit this document stops the run with RC.InvalidPageRange.
                if (!PageRangeWrapper.FromString(d_bps.pageRange, list.Count, ref pages))
                {
                    rdata.log.Error(string.Format("Invalid page range from {0} pages: {1}", list.Count, d_bps.pageRange));
                    return RC.InvalidPageRange;
                }

                decimal paperWidth;
                decimal paperHeight;
                // Both sides of each comparison must be in the same unit. The target dimensions
                // are converted, along with paperDpi, only when the configured unit differs from
                // the one the converter reported.
                if (d_bps.paperUnit == unit)
                {
                    paperWidth  = d_bps.paperWidth;
                    paperHeight = d_bps.paperHeight;
                }
                else
                {
                    paperWidth  = Measurement.Convert(d_bps.paperDpi, d_bps.paperUnit, d_bps.paperWidth , unit);
                    paperHeight = Measurement.Convert(d_bps.paperDpi, d_bps.paperUnit, d_bps.paperHeight, unit);
                }

                decimal tolerance;
                // A tolerance of -1 selects the ISO 216 tolerance. It is computed in inches from
                // the target size and then converted to the document's unit. Any other value is a
                // percentage of the mean side, e.g. 2 with 210 x 297 gives 2 * (507 / 2 / 100) =
                // 5.07 in that unit.
                if (d_bps.paperTolerance == -1m)
                {
                    tolerance = Paper.GetISO216ToleranceInch(Measurement.Convert(d_bps.paperDpi, d_bps.paperUnit, d_bps.paperWidth , Measurement.Unit.Inch),
                                                             Measurement.Convert(d_bps.paperDpi, d_bps.paperUnit, d_bps.paperHeight, Measurement.Unit.Inch));
                    if (unit != Measurement.Unit.Inch)
                        tolerance = Measurement.Convert(d_bps.paperDpi, Measurement.Unit.Inch, tolerance, unit);
                }
                else
                {
                    tolerance = d_bps.paperTolerance * ((paperWidth + paperHeight) / 2 / 100);
                }

                // In the two "process only" modes the matching pages are the ones kept. In the
                // "except" modes the non-matching pages are kept, so matched_count counts kept
                // pages, not pages that match.
                bool is_inputPages = d_bps.filterMode == Data.FilterMode.ProcessOnlyDocuments ||
                                     d_bps.filterMode == Data.FilterMode.ProcessOnlyPages;

                // The converter's pageRange field is reused as the accumulator for the
                // comma-separated kept page numbers. It must start empty so that AddPageToRange
                // does not add a leading comma.
                tpc_GetFileInfo.pageRange = "";
                int pages_passed_page_range_cnt = 0;
                int matched_count               = 0;
                int pages_passed_all_cnt        = 0;
                foreach (Tuple<int, decimal, decimal> ps in list)
                {
                    // The pre-increment turns the counter into the 1-based number of the current
                    // list entry, assuming the list is in page order. Pages outside the range are
                    // skipped and not counted in pages_passed_all_cnt.
                    if (PageRangeWrapper.InRange(ref pages, ++pages_passed_page_range_cnt) == false) continue;
                    pages_passed_all_cnt++;

                    // wa: check portrait & landscape ("different": the page equals the size neither way)
                    bool different = d_bps.condition == FuzzyComparison.Condition.Different;
                    // A page matches when its sides satisfy the condition in either orientation.
                    // Example: target 210 x 297 with EqualTo also matches a 297 x 210 page through
                    // the swapped pair. With Different, that page counts as equal, and the !=
                    // flips it to not matched.
                    var condition = different ? FuzzyComparison.Condition.EqualTo : d_bps.condition;
                    if ((
                            (
                                FuzzyComparison.ConditionIsTrue(condition, ps.Item2, paperWidth , tolerance) &&
                                FuzzyComparison.ConditionIsTrue(condition, ps.Item3, paperHeight, tolerance)
                            ) ||
                            (
                                FuzzyComparison.ConditionIsTrue(condition, ps.Item3, paperWidth , tolerance) &&
                                FuzzyComparison.ConditionIsTrue(condition, ps.Item2, paperHeight, tolerance)
                            )
                       ) != different)
                    {
                        if (is_inputPages) AddPageToRange(ref tpc_GetFileInfo, ref matched_count, ps);
                    }
                    else
                    {
                        if (!is_inputPages) AddPageToRange(ref tpc_GetFileInfo, ref matched_count, ps);
                    }
                }

                // No page was kept, so the whole document is rejected; this is still a successful
                // run. The count shown is the document's total pages, even when the range excluded
                // some of them.
                if (matched_count == 0)
                {
                    rdata.breakActionsChain = true;
                    rdata.Info2(string.Format("All {0} page(s) rejected by the filter", list.Count()));
                    return RC.OK;
                }

                // Document-level modes never alter the file. It passes only if every in-range page
                // was kept. Example: 5 in-range pages with 4 kept logs "1 page(s) rejected" and
                // stops the chain.
                if (d_bps.filterMode == Data.FilterMode.ProcessOnlyDocuments ||
                    d_bps.filterMode == Data.FilterMode.ProcessAllDocumentsExceptThose)
                {
                    if (matched_count == pages_passed_all_cnt)
                    {
                        rdata.Info2(string.Format("All {0} page(s) passed through the filter", list.Count()));
                    }
                    else
                    {
                        rdata.breakActionsChain = true;
                        rdata.Info2(string.Format("{0} page(s) rejected by the filter", pages_passed_all_cnt - matched_count));
                    }

                    return RC.OK;
                }

                // The comma list built by AddPageToRange is rewritten into compact form, measured
                // against the full page count, before the converter uses it.
                string compactPageRange;
                PageRangeWrapper.ToCompactForm(tpc_GetFileInfo.pageRange, list.Count, out compactPageRange);
                tpc_GetFileInfo.pageRange = compactPageRange;
                // The folder is created only when a conversion may follow, and the finally block
                // deletes it in every case.
                tempOutputDir             = FSExtensions.GetUniqueFolder(rdata.tempFolder, "fps", true);


                // When every page of the file is kept, the file is left untouched and no
                // conversion runs. When the range excluded pages but all in-range pages were kept,
                // the file is still rebuilt so the excluded pages are dropped.
                if (matched_count == pages_passed_all_cnt)
                {
                    if (list.Count() == matched_count)
                    {
                        rdata.Info2(string.Format("All {0} page(s) passed through the filter", list.Count()));
                        return RC.OK;
                    }

                    rdata.Info2(string.Format("All {0} page(s) passed through the filter", matched_count));
                }
                else
                {
                    rdata.Info2(string.Format("Only {0} page(s) passed through the filter", matched_count));
                }
                FileType ft = FileType.UNKNOWN;
                new FilesInfo().GetFileType(rdata.filepath, ref ft, false);
                // Raster inputs are rebuilt as TIFF and all others as PDF, so a file's extension
                // may change here.
                FileType dstf = (FilesInfo.IsRaster(ft) ? FileType.TIFF : FileType.PDF);

                rdata.log.Info("Trying to apply page range: " + tpc_GetFileInfo.pageRange.Quotate('\"'));
                string out_file_path1;
                // The conversion reads the compact range stored in tpc_GetFileInfo.pageRange
                // above.
                rc = tpc_GetFileInfo.ConvertFileTo(rdata.filepath, dstf, tempOutputDir, out out_file_path1);
                if (rc == RC.OK)
                {
                    rdata.log.Ok("PageRange applied");
                }
                else
                {
                    rdata.log.Error("Apply PageRange failed: " + rc.GetDescription().Quotate('\"'));
                    return rc;
                }

                // The result is copied next to the original under the converted file's name, and
                // rdata.newFilepath points later actions at it. A failed copy is recorded as
                // RC.IncompleteConvert.
                string out_file_path = LongPath.Combine(LongPath.GetDirectoryName(rdata.filepath), LongPath.GetFileName(out_file_path1));
                if (!FSExtensions.CopyFile_Logged(out_file_path1, out_file_path, FSExtensions.CopyFileMode.Overwrite, rdata.log))
                {
                    rc = RC.IncompleteConvert;
                }
                rdata.newFilepath = out_file_path;
                // The original is deleted only when the new name differs, e.g. a .png rebuilt as
                // .tif. When the names match, the copy has already overwritten it.
                if (!LongPath.GetFileName(out_file_path1).Equals(filename, StringComparison.InvariantCultureIgnoreCase))
                {
                    if (!FSExtensions.DeleteFile(rdata.filepath))
                    {
                        string line = OsError.GetErrorMessage();
                        rdata.log.Error("Remove file failed (" + line + "): \"" + rdata.filepath + "\"");
                    }
                }
            }
            catch (Exception e)
            {
                rdata.log.Error(e.ToString());
            }
            finally
            {
                // Runs for every outcome, including the early returns and exceptions: it releases
                // the converter, removes the temporary folder and restores the log output with the
                // final rc.
                if (tpc_GetFileInfo != null) tpc_GetFileInfo.Cleanup();
                FSExtensions.DeleteFolder(tempOutputDir);
                rdata.log.RestoreOutput(tpcrec.SetJobRc(rc), null);
                if (rc == RC.OK && d_bps != null)
                {
                    rdata.briefDescriptionOfTheWorkDone = "Filter by page size: " + d_bps.GetDescriptionForLog();
                }
            }
            return rc;
        }

        /// <summary>
        /// Same pipeline as Run_ByPageSize, but each in-range page is classed only by orientation
        /// and compared with the configured one. Its log record is titled with "ByPageOrientation"
        /// in place of the variant key.
        /// </summary>
        private RC Run_ByPageOrientation(RunData rdata)
        {
            RC                   rc              = RC.GeneralError;
            TP_GetFileInfo       tpc_GetFileInfo = null;
            Data_ByPageSize      d_bps           = null;
            string               tempOutputDir   = null;
            string               filename        = LongPath.GetFileName(rdata.filepath);

            var tpcrec = rdata.log.RedirectOutputTo(rdata.log.NewRec("Action: " + this.Name.CapitalizeFirstLetter() + "ByPageOrientation", "Program: " + this.Name));
            try
            {
                tpc_GetFileInfo = new TP_GetFileInfo(rdata.ss) { rdata = rdata };

                string err;
                if (!tpc_GetFileInfo.Setup(rdata.tempFolder, this.Name, rdata.log, out err, false))
                {
                    rdata.log.Error(err.IsNullOrEmpty() ? "TaskProc init failed" : err);
                    return RC.TLStartFailed;
                }

                IniFile ini = new IniFile();
                if (ini.LoadFromString(rdata.jobSettings.settings))
                {
                    tpc_GetFileInfo.LoadSettings(ini, true);
                }

                // The settings are parsed again here because the caller's parsed copy is not
                // passed in.
                d_bps = new Data(rdata.jobSettings, rdata.variant).data_ByPageSize;

                if (d_bps.settingsFromName)
                {
                    Dictionary<string, string> dict;
                    if (base.GetArgsFromFilepath(rdata.filepath, out dict))
                    {
                        string ss = "";
                        if (dict.ContainsKey("pagerange"))
                        {
                            d_bps.pageRange = dict["pagerange"];
                            ss += "pagerange='" + d_bps.pageRange + "' ";
                        }
                        if (!ss.IsNullOrEmpty()) rdata.log.Warning("Found the following parameters from the filename: " + ss);
                    }
                }
                List<Tuple<int, decimal, decimal>> list;
                Measurement.Unit unit;
                rc = tpc_GetFileInfo.GetPagesSizes(rdata.filepath, out list, out unit);
                if (rc != RC.OK)
                {
                    rdata.log.Error("Get page sizes failed: " + rc.GetDescription());
                    return rc;
                }
                if (list.IsNullOrEmpty())
                {
                    rdata.log.Error("List of pages is empty");
                    return RC.NothingToProcess;
                }

                if (d_bps.pageRange != "all") rdata.Info2("Page range: \"" + d_bps.pageRange + "\"");


                List<Tuple<int, int>> pages = null;
                if (!PageRangeWrapper.FromString(d_bps.pageRange, list.Count, ref pages))
                {
                    rdata.log.Error(string.Format("Invalid page range from {0} pages: {1}", list.Count, d_bps.pageRange));
                    return RC.InvalidPageRange;
                }


                bool is_inputPages = d_bps.filterMode == Data.FilterMode.ProcessOnlyDocuments ||
                                     d_bps.filterMode == Data.FilterMode.ProcessOnlyPages;

                tpc_GetFileInfo.pageRange = "";
                int pages_passed_page_range_cnt = 0;
                int matched_count               = 0;
                int pages_passed_all_cnt        = 0;
                foreach (Tuple<int, decimal, decimal> ps in list)
                {
                    if (PageRangeWrapper.InRange(ref pages, ++pages_passed_page_range_cnt) == false) continue;
                    pages_passed_all_cnt++;

                    // A page is portrait only when its width is strictly smaller than its height.
                    // A square page, e.g. 300 x 300, counts as landscape.
                    PageOrientation po = ps.Item2 < ps.Item3 ? PageOrientation.Portrait : PageOrientation.Landscape;

                    if (po == d_bps.orientation)
                    {
                        if (is_inputPages) AddPageToRange(ref tpc_GetFileInfo, ref matched_count, ps);
                    }
                    else
                    {
                        if (!is_inputPages) AddPageToRange(ref tpc_GetFileInfo, ref matched_count, ps);
                    }
                }

                // The rejection and pass rules below are the same as in Run_ByPageSize.
                if (matched_count == 0)
                {
                    rdata.breakActionsChain = true;
                    rdata.Info2(string.Format("All {0} page(s) rejected by the filter", list.Count()));
                    return RC.OK;
                }

                if (d_bps.filterMode == Data.FilterMode.ProcessOnlyDocuments ||
                    d_bps.filterMode == Data.FilterMode.ProcessAllDocumentsExceptThose)
                {
                    if (matched_count == pages_passed_all_cnt)
                    {
                        rdata.Info2(string.Format("All {0} page(s) passed through the filter", list.Count()));
                    }
                    else
                    {
                        rdata.breakActionsChain = true;
                        rdata.Info2(string.Format("{0} page(s) rejected by the filter", pages_passed_all_cnt - matched_count));
                    }

                    return RC.OK;
                }

                // From here on, the kept pages are applied by the same rebuild, copy and replace
                // steps as in Run_ByPageSize.
                string compactPageRange;
                PageRangeWrapper.ToCompactForm(tpc_GetFileInfo.pageRange, list.Count, out compactPageRange);
                tpc_GetFileInfo.pageRange = compactPageRange;
                tempOutputDir = FSExtensions.GetUniqueFolder(rdata.tempFolder, "fps", true);


                if (matched_count == pages_passed_all_cnt)
                {
                    if (list.Count() == matched_count)
                    {
                        rdata.Info2(string.Format("All {0} page(s) passed through the filter", list.Count()));
                        return RC.OK;
                    }

                    rdata.Info2(string.Format("All {0} page(s) passed through the filter", matched_count));
                }
                else
                {
                    rdata.Info2(string.Format("Only {0} page(s) passed through the filter", matched_count));
                }
                FileType ft = FileType.UNKNOWN;
                new FilesInfo().GetFileType(rdata.filepath, ref ft, false);
                FileType dstf = (FilesInfo.IsRaster(ft) ? FileType.TIFF : FileType.PDF);

                rdata.log.Info("Trying to apply page range: " + tpc_GetFileInfo.pageRange.Quotate('\"'));
                string out_file_path1;
                rc = tpc_GetFileInfo.ConvertFileTo(rdata.filepath, dstf, tempOutputDir, out out_file_path1);
                if (rc == RC.OK)
                {
                    rdata.log.Ok("PageRange applied");
                }
                else
                {
                    rdata.log.Error("Apply PageRange failed: " + rc.GetDescription().Quotate('\"'));
                    return rc;
                }

                string out_file_path = LongPath.Combine(LongPath.GetDirectoryName(rdata.filepath), LongPath.GetFileName(out_file_path1));
                if (!FSExtensions.CopyFile_Logged(out_file_path1, out_file_path, FSExtensions.CopyFileMode.Overwrite, rdata.log))
                {
                    rc = RC.IncompleteConvert;
                }
                rdata.newFilepath = out_file_path;
                if (!LongPath.GetFileName(out_file_path1).Equals(filename, StringComparison.InvariantCultureIgnoreCase))
                {
                    if (!FSExtensions.DeleteFile(rdata.filepath))
                    {
                        string line = OsError.GetErrorMessage();
                        rdata.log.Error("Remove file failed (" + line + "): \"" + rdata.filepath + "\"");
                    }
                }
            }
            catch (Exception e)
            {
                rdata.log.Error(e.ToString());
            }
            finally
            {
                if (tpc_GetFileInfo != null) tpc_GetFileInfo.Cleanup();
                FSExtensions.DeleteFolder(tempOutputDir);
                rdata.log.RestoreOutput(tpcrec.SetJobRc(rc), null);
                if (rc == RC.OK && d_bps != null)
                {
                    rdata.briefDescriptionOfTheWorkDone = "Filter by page orientation: " + d_bps.GetDescriptionForLog();
                }
            }
            return rc;
        }


        /// <summary>
        /// Appends the 1-based number of the page, e.g. indices 0 and 3 give "1,4". It also counts
        /// the page as kept.
        /// </summary>
        private static void AddPageToRange(ref TP_GetFileInfo tpc, ref int matchedPages, Tuple<int, decimal, decimal> ps) 
        { 
            if (!tpc.pageRange.IsEmpty()) tpc.pageRange += ",";     
            tpc.pageRange += (ps.Item1 + 1).ToString(); 
            matchedPages++;  
        }

        /// <summary>
        /// An empty search text or "*" skips the file entirely: process-only modes pass it and
        /// except modes reject it. Otherwise MatchText does the conversion and any page rebuilding,
        /// and this method turns its flags into a pass or reject. A MatchText failure breaks the
        /// chain and returns that failure code.
        /// </summary>
        private RC Run_ByFileContents(RunData rdata)
        {
            Data d = new Data(rdata.jobSettings, rdata.variant);
            Data_ByFileContents d_fc = d.data_ByFileContents;

            RC btm_res = RC.GeneralError;
            try
            {
                rdata.log.Info(d_fc.GetDescription());
                bool is_inputDocStandardMode = d_fc.filterMode == Data.FilterMode.ProcessOnlyDocuments || d_fc.filterMode == Data.FilterMode.ProcessOnlyPages;

                if (d_fc.searchText.IsNullOrEmpty() || d_fc.searchText == "*")
                {
                    if (is_inputDocStandardMode)
                    {
                        rdata.Warning2("Search text is empty, document passed through the filter"); 

                    }
                    else
                    { 
                        rdata.breakActionsChain = true; 
                        rdata.Warning2("Search text is empty, document rejected by the filter");
                    }
                    return RC.OK;
                }
                bool textFound;
                bool textFoundOnAllPages;
                string pageRange;
                // In page-level modes, when the text was found on only some pages, MatchText has
                // already replaced the file with the kept pages and returned their range in
                // pageRange.
                btm_res = MatchText(rdata, d, out textFound, out textFoundOnAllPages, out pageRange);
                if (btm_res != RC.OK)
                {
                    rdata.log.Error("Match text failed: \"" + btm_res.GetDescription() + "\"");
                    rdata.breakActionsChain = true;
                }
                else
                {
                    string filename = LongPath.GetFileName(rdata.filepath);
                    if (is_inputDocStandardMode)
                    {
                        if (textFound)
                        {
                            // ProcessOnlyDocuments passes on any hit. ProcessOnlyPages passes the
                            // whole file only when every page had the text; otherwise the log
                            // reports the subset that MatchText kept.
                            if (d_fc.filterMode == Data.FilterMode.ProcessOnlyDocuments || textFoundOnAllPages)
                            {
                                rdata.Info2("\"" + filename + "\" passed through the filter"); 
                            }
                            else
                            {
                                rdata.Info2("Only page(s) in range \"" + pageRange + "\" passed through the filter"); 
                            }
                        }
                        else
                        {
                            rdata.breakActionsChain = true;
                            rdata.Info2("\"" + filename + "\" rejected by the filter"); 
                        }
                    }
                    else
                    {
                        if (textFound)
                        {
                            // A hit rejects the file in ProcessAllDocumentsExceptThose, and also
                            // in ProcessAllPagesExceptThose when every page had the text, since no
                            // page would be left. A partial hit leaves the pages without the text.
                            if (d_fc.filterMode == Data.FilterMode.ProcessAllDocumentsExceptThose || textFoundOnAllPages)
                            {
                                rdata.breakActionsChain = true;
                                rdata.Info2("\"" + filename + "\" rejected by the filter"); 
                            }
                            else
                            {
                                rdata.Info2("Only page(s) in range \"" + pageRange + "\" passed through the filter"); 
                            }
                        }
                        else
                        {
                            rdata.Info2("\"" + filename + "\" passed through the filter"); 
                        }
                    }
                }
            }
            finally
            {
                // There is no catch here, so an exception propagates after this block. The brief
                // description is set only when the result was OK.
                if (btm_res == RC.OK)
                {
                    rdata.briefDescriptionOfTheWorkDone = "Filter by file contents: " + d_fc.GetDescription();
                }
            }
            return btm_res;
        }
        
        /// <summary>
        /// Same keep-and-rebuild pipeline as Run_ByPageSize, but each page is judged by a colour
        /// flag from the converter. The debug script dump is enabled here directly, because
        /// GetColorInfoPageList is not one of the wrappers that do it themselves.
        /// </summary>
        private RC Run_ByPageColor(RunData rdata)
        {
            Data_ByPageColor      d_bpc    = null;

            RC                    rc       = RC.GeneralError;
            TP_GetFileInfo        tpc      = null;
            string                tempOutputDir = null;
            string                filename = LongPath.GetFileName(rdata.filepath);

            var tpcrec = rdata.log.RedirectOutputTo(rdata.log.NewRec("Action: " + this.Name.CapitalizeFirstLetter() + rdata.variant, "Program: " + this.Name));
            try
            {
                tpc = new TP_GetFileInfo(rdata.ss) { rdata = rdata };

                string err;
                if (!tpc.Setup(rdata.tempFolder, this.Name, rdata.log, out err, false))
                {
                    rdata.log.Error(err.IsNullOrEmpty() ? "TaskProc init failed" : err);
                    return RC.TLStartFailed;
                }

                IniFile ini = new IniFile();
                if (ini.LoadFromString(rdata.jobSettings.settings))
                {
                    tpc.LoadSettings(ini, true);
                }


                if (rdata.debugDumpScript)
                {
                    tpc.DbgDumpScript(true);
                    tpc.refreshExecutorSettings = true;
                }

                d_bpc = new Data(rdata.jobSettings, rdata.variant).data_ByPageColor;

                List<Tuple<int, bool>> list;
                // The colours of all pages are asked for: the page range is applied below, where
                // the list's position is the page number.
                rc = tpc.GetColorInfoPageList(rdata.filepath, null, null, tpc.srcPwd, out list);
                if (rc != RC.OK)
                {
                    rdata.log.Error("Get page colors failed: " + rc.GetDescription());
                    return rc;
                }
                if (list.IsNullOrEmpty())
                {
                    rdata.log.Error("List of colors is empty");
                    return RC.NothingToProcess;
                }

                if (d_bpc.pageRange != "all") rdata.Info2("Page range: \"" + d_bpc.pageRange + "\"");

                List<Tuple<int, int>> pages = null;
                if (!PageRangeWrapper.FromString(d_bpc.pageRange, list.Count, ref pages))
                {
                    rdata.log.Error(string.Format("Invalid page range from {0} pages: {1}", list.Count, d_bpc.pageRange));
                    return RC.InvalidPageRange;
                }

                bool is_inputPages = d_bpc.filterMode == Data.FilterMode.ProcessOnlyDocuments ||
                                     d_bpc.filterMode == Data.FilterMode.ProcessOnlyPages;

                tpc.pageRange = "";
                int pages_passed_page_range_cnt = 0;
                int matched_count               = 0;
                int pages_passed_all_cnt        = 0;
                foreach (Tuple<int, bool> pageColor in list)
                {
                    if (PageRangeWrapper.InRange(ref pages, ++pages_passed_page_range_cnt) == false) continue;
                    pages_passed_all_cnt++;

                    // A page matches when its flag equals colorMode. Example: with colorMode true,
                    // a page flagged false (grayscale) does not match, so it is kept only in the
                    // except modes.
                    if (d_bpc.colorMode == pageColor.Item2)
                    {
                        if (is_inputPages) AddColorPageToRange(ref tpc, ref matched_count, pageColor);
                    }
                    else
                    {
                        if (!is_inputPages) AddColorPageToRange(ref tpc, ref matched_count, pageColor);
                    }
                }

                if (matched_count == 0)
                {
                    rdata.breakActionsChain = true;
                    rdata.Info2(string.Format("All {0} page(s) rejected by the filter", list.Count()));
                    return RC.OK;
                }

                if (d_bpc.filterMode == Data.FilterMode.ProcessOnlyDocuments ||
                    d_bpc.filterMode == Data.FilterMode.ProcessAllDocumentsExceptThose)
                {
                    if (matched_count == pages_passed_all_cnt)
                    {
                        rdata.Info2(string.Format("All {0} page(s) passed through the filter", list.Count()));
                    }
                    else
                    {
                        // When everyPageMode is off, one kept page is enough for the document to
                        // pass. Example: ProcessOnlyDocuments, colour mode, 3 colour pages out of
                        // 10 passes the file. When it is on, every in-range page must be kept.
                        if ((d_bpc.everyPageMode == false) && (matched_count > 0))
                        {
                            rdata.Info2(string.Format("{0} page(s) of {1} matched. Document passed. Every pages flag: {2}", matched_count, list.Count(), d_bpc.everyPageMode));
                        }
                        else
                        {
                            rdata.breakActionsChain = true;
                            rdata.Info2(string.Format("{0} page(s) rejected by the filter", pages_passed_all_cnt - matched_count));
                        }
                    }

                    return RC.OK;
                }

                string compactPageRange;
                PageRangeWrapper.ToCompactForm(tpc.pageRange, list.Count, out compactPageRange);
                tpc.pageRange = compactPageRange;
                tempOutputDir = FSExtensions.GetUniqueFolder(rdata.tempFolder, "fps", true);

                if (matched_count == pages_passed_all_cnt)
                {
                    if (list.Count() == matched_count)
                    {
                        rdata.Info2(string.Format("All {0} page(s) passed through the filter", list.Count()));
                        return RC.OK;
                    }

                    rdata.Info2(string.Format("All {0} page(s) passed through the filter", matched_count));
                }
                else
                {
                    rdata.Info2(string.Format("Only {0} page(s) passed through the filter", matched_count));
                }

                FileType ft = FileType.UNKNOWN;
                new FilesInfo().GetFileType(rdata.filepath, ref ft, false);
                FileType dstf = (FilesInfo.IsRaster(ft) ? FileType.TIFF : FileType.PDF);

                rdata.log.Info("Trying to apply page range: " + tpc.pageRange.Quotate('\"'));
                string out_file_path1;
                rc = tpc.ConvertFileTo(rdata.filepath, dstf, tempOutputDir, out out_file_path1);
                if (rc == RC.OK)
                {
                    rdata.log.Ok("PageRange applied");
                }
                else
                {
                    rdata.log.Error("Apply PageRange failed: " + rc.GetDescription().Quotate('\"'));
                    return rc;
                }

                string out_file_path = LongPath.Combine(LongPath.GetDirectoryName(rdata.filepath), LongPath.GetFileName(out_file_path1));
                if (!FSExtensions.CopyFile_Logged(out_file_path1, out_file_path, FSExtensions.CopyFileMode.Overwrite, rdata.log))
                {
                    rc = RC.IncompleteConvert;
                }
                rdata.newFilepath = out_file_path;
                if (!LongPath.GetFileName(out_file_path1).Equals(filename, StringComparison.InvariantCultureIgnoreCase))
                {
                    if (!FSExtensions.DeleteFile(rdata.filepath))
                    {
                        string line = OsError.GetErrorMessage();
                        rdata.log.Error("Remove file failed (" + line + "): \"" + rdata.filepath + "\"");
                    }
                }
            }
            catch (Exception e)
            {
                rdata.log.Error(e.ToString());
            }
            finally
            {
                if (tpc != null)  tpc.Cleanup();
                FSExtensions.DeleteFolder(tempOutputDir);
                rdata.log.RestoreOutput(tpcrec.SetJobRc(rc), null);
                if (rc == RC.OK && d_bpc != null)
                {
                    rdata.briefDescriptionOfTheWorkDone = "Filter by page color: " + d_bpc.GetDescriptionForLog();
                }
            }
            return rc;
        }

        /// <summary>
        /// Same as AddPageToRange, but for colour tuples: it appends the 1-based page number and
        /// counts the page as kept.
        /// </summary>
        private static void AddColorPageToRange(ref TP_GetFileInfo tpc, ref int matchedPages, Tuple<int, bool> pageColor) { if (!tpc.pageRange.IsEmpty()) tpc.pageRange += ","; tpc.pageRange += (pageColor.Item1 + 1).ToString(); matchedPages++;  }

        /// <summary>
        /// Converts the document to one text file per page in a temporary "fc" folder and tests
        /// each page against the search pattern. In document-level modes it stops at the first hit.
        /// In page-level modes with a partial hit, it rebuilds the file as PDF from the kept pages
        /// and returns their range. Otherwise pageRange stays "?".
        /// </summary>
        private RC MatchText(RunData rdata, Data d, out bool textFound, out bool textFoundOnAllPages, out string pageRange)
        {
            textFound           = false;
            textFoundOnAllPages = false;
            pageRange           = "?";

            RC rc = RC.GeneralError;
            TP_GetFileInfo tpc = null;
            string tempOutputDir = null;
            Data_ByFileContents d_fc = d.data_ByFileContents;

            try
            {
                tpc = new TP_GetFileInfo(rdata.ss) { rdata = rdata };

                string err;
                if (!tpc.Setup(rdata.tempFolder, this.Name, rdata.log, out err, false))
                {
                    rdata.log.Error(err.IsNullOrEmpty() ? "TaskProc init failed" : err);
                    return RC.TLStartFailed;
                }

                IniFile ini = new IniFile();
                if (ini.LoadFromString(rdata.jobSettings.settings))
                {
                    tpc.LoadSettings(ini, true);
                    // Separate output is set only when the settings parse.
                    // ConvertFileToTextWithSplitPages forces it for its own call in any case.
                    tpc.S_Text.MultipageType = MultipageType.Separate;
                }

                tempOutputDir = FSExtensions.GetUniqueFolder(rdata.tempFolder, "fc", true);
                List<string> outFiles;
                rc = tpc.ConvertFileToTextWithSplitPages(rdata.filepath, tempOutputDir, null, out outFiles);
                if (rc != RC.OK)
                {
                    rdata.log.Error("Split \"" + LongPath.GetFileName(rdata.filepath) + "\" to text pages failed: \"" + rc.GetDescription() + "\"");
                    return rc;
                }

                bool[]  foundTextMarks = new bool[outFiles.Count];
                int     countFoundPages = 0;
                // a text without wildcards (as the extended view saves it) is looked for anywhere in the page's text
                string  pattern = d_fc.searchText.IndexOfAny(new[] { '*', '?' }) < 0 ? "*" + d_fc.searchText + "*" : d_fc.searchText;

                for (int i=0; i<outFiles.Count; i++)
                {
                    // Each page file's encoding is detected on its own, with Encoding.Default as
                    // the fallback.
                    Encoding enc = DetectTextEncoding.GetFileEncoding(outFiles[i], Encoding.Default, 1024);
                    string html = LongFile.ReadAllText(outFiles[i], enc);
                    // Line breaks become spaces so that a phrase can match text split across
                    // lines.
                    html = html.Replace("\r", "").Replace("\n", " ");
                    if (html.IsMatchTextWithWildCards(pattern, false))
                    {
                        textFound = true;
                        countFoundPages++;
                        // The early return leaves textFoundOnAllPages false. That is harmless
                        // because the document-level branches of Run_ByFileContents look only at
                        // textFound.
                        if (d_fc.filterMode == Data.FilterMode.ProcessOnlyDocuments ||
                            d_fc.filterMode == Data.FilterMode.ProcessAllDocumentsExceptThose)
                        {
                            return RC.OK;
                        }
                        else
                        {
                            foundTextMarks[i] = true;
                        }
                    }
                    else
                    {
                        foundTextMarks[i] = false;
                    }
                }

                // Example: text on 3 of 3 pages gives true; text on 2 of 3 gives false, and the
                // method goes on to rebuild.
                textFoundOnAllPages = countFoundPages == outFiles.Count;
                if (!textFound)
                {
                    rdata.log.Info("Text not found");
                    return RC.OK;
                }

                // A single page with a hit needs no rebuilding. Its flags already tell the caller
                // to pass or reject the whole file.
                if (outFiles.Count == 1)
                {
                    rdata.log.Info("Ok, 1 page");
                    return RC.OK;
                }

                if (textFoundOnAllPages)
                {
                    rdata.log.Info("Text found on all pages");
                    return RC.OK;
                }

                //---let's do a repaging---------

                FSExtensions.EmptyFolder(tempOutputDir);
                // Collects the 1-based pages to keep. Example: 5 pages with hits on 2 and 4 keeps
                // [2,4] in ProcessOnlyPages and [1,3,5] in ProcessAllPagesExceptThose.
                bool is_input = d_fc.filterMode == Data.FilterMode.ProcessOnlyDocuments || 
                                d_fc.filterMode == Data.FilterMode.ProcessOnlyPages;
                var collectPages = new List<int>();
                for (int i = 0; i < foundTextMarks.Length; i++)
                {
                    if (is_input ? foundTextMarks[i] : !foundTextMarks[i])
                    {
                        collectPages.Add(i + 1);
                    }
                }
                PageRangeWrapper.ToCompactForm(collectPages, foundTextMarks.Length, out pageRange);
                rdata.log.Trace("Trying to apply page range:\"" + pageRange + "\"");

                tpc.pageRange = pageRange;

                string out_file_path1;
                // Unlike the size and colour filters, this rebuild always produces PDF, whatever
                // the input type.
                rc = tpc.ConvertFileTo(rdata.filepath, FileType.PDF, tempOutputDir, out out_file_path1);
                if (rc == RC.OK)
                {
                    rdata.log.Ok("Repaging Ok");
                }
                else if (rc == RC.NothingToProcess)
                {
                    rdata.log.Warning("\"" + rc.GetDescription() + "\"");
                }
                else
                {
                    rdata.log.Error("Repaging failed: \"" + rc.GetDescription() + "\"");
                    return rc;
                }

                string out_file_path = LongPath.Combine(LongPath.GetDirectoryName(rdata.filepath), LongPath.GetFileName(out_file_path1));
                if (!FSExtensions.CopyFile_Logged(out_file_path1, out_file_path, FSExtensions.CopyFileMode.Overwrite, rdata.log))
                {
                    rc = RC.IncompleteConvert;
                }
                rdata.newFilepath = out_file_path;
                // As in the other rebuilds, the original is deleted only when the output name
                // differs from it.
                if (!LongPath.GetFileName(out_file_path1).Equals(LongPath.GetFileName(rdata.filepath), StringComparison.InvariantCultureIgnoreCase))
                {
                    if (!FSExtensions.DeleteFile(rdata.filepath))
                    {
                        string line = OsError.GetErrorMessage();
                        rdata.log.Error("Remove file failed (" + line + "): \"" + rdata.filepath + "\"");
                    }
                }
            }
            catch (Exception e)
            {
                rdata.log.Error(e.ToString());
                rc = RC.GeneralError; // a failure after the split, which left rc OK, must not read as "text not found"
            }
            finally
            {
                if (tpc != null)  tpc.Cleanup();
                FSExtensions.DeleteFolder(tempOutputDir);
            }
            return rc;
        }

        /// <summary>
        /// Only three variants have converters for old binary settings. Page count, page colour and
        /// unknown variants return false.
        /// </summary>
        public override bool ConvertOldSettings(string variant, byte[] oldSettings, int major, int minor, ActionSettings curSettings)
        {
            switch (variant)
            {
                case Filter_Action.varByPageSize     : return ConvertOldSettings_ByPaperSize(variant, oldSettings, major, minor, curSettings);
                case Filter_Action.varByFileContents : return ConvertOldSettings_ByFileContents(variant, oldSettings, major, minor, curSettings);
                case Filter_Action.varByFilename     : return ConvertOldSettings_ByFilename(variant, oldSettings, major, minor, curSettings);
            }
            return false;
        }

        /// <summary>
        /// Unboxes the old and current INI files, then maps the old settings onto the current ones.
        /// The old IncludeMode flag becomes FilterMode, the unit code is carried over, and the old
        /// width and height, read in inches with A4 as the default, are converted into that unit.
        /// The old PagesRange key is renamed to PageRange.
        /// </summary>
        private bool ConvertOldSettings_ByPaperSize(string variant, byte[] oldSettings, int major, int minor, ActionSettings curSettings)
        {
            IniFile oldSettings_ini, curSettings_ini;
            if (!FMCompatibility.TryUnbox(oldSettings, curSettings, out oldSettings_ini, out curSettings_ini)) return false;           
            
            // A true or missing IncludeMode maps to ProcessOnlyDocuments and false maps to
            // ProcessAllDocumentsExceptThose. The page-level modes are never produced.
            curSettings_ini.SetInt ("Settings", "FilterMode", oldSettings_ini.GetBool("Settings", "IncludeMode", true) ? (int)Data.FilterMode.ProcessOnlyDocuments : (int)Data.FilterMode.ProcessAllDocumentsExceptThose);

            curSettings_ini.CopyEntryFrom(oldSettings_ini, "Settings", "Condition"             , "Settings", "Condition"     );
            curSettings_ini.CopyEntryFrom(oldSettings_ini, "Settings", "PaperFormat"           , "Settings", "PaperFormat"   );
            
            // UnitType aliases Utils.Measurement.Unit, so each case maps a value to itself. Only
            // unrecognised codes change, and they become MM.
            int unitType = oldSettings_ini.GetInt("Settings", "UnitType", (int)UnitType.PX);
            Utils.Measurement.Unit unit;
            switch (unitType)
            {
                case (int)UnitType.MM: unit = Utils.Measurement.Unit.MM; break;
                case (int)UnitType.Inch: unit = Utils.Measurement.Unit.Inch  ;  break;
                case (int)UnitType.PT: unit = Utils.Measurement.Unit.PT  ;  break;
                case (int)UnitType.PX: unit = Utils.Measurement.Unit.PX;  break;
                default:               unit = Utils.Measurement.Unit.MM;  break;
            }
            curSettings_ini.SetInt ("Settings", "Units", (int)unit);
            decimal widthInch  = oldSettings_ini.GetFloat("Settings", "Width" , Paper.GetPaperByFormat(Paper.Format.A4).inchX);
            decimal heightInch = oldSettings_ini.GetFloat("Settings", "Height", Paper.GetPaperByFormat(Paper.Format.A4).inchY);
            if (unit != Measurement.Unit.Inch)
            {
                // The conversion is called with zero as its first argument here, where the
                // run-time code passes paperDpi.
                widthInch  = Measurement.Convert(decimal.Zero, Measurement.Unit.Inch, widthInch , unit);
                heightInch = Measurement.Convert(decimal.Zero, Measurement.Unit.Inch, heightInch, unit);
            }
            // Index 0 of "Size" holds the width and index 1 the height, matching
            // Data_ByPageSize.FromIni.
            curSettings_ini.SetFloat("Settings", "Size", widthInch);
            curSettings_ini.SetFloat("Settings", "Size", heightInch, 1);
            
            curSettings_ini.CopyEntryFrom(oldSettings_ini, "Settings", "PagesRange"      , "Settings", "PageRange");
            curSettings_ini.CopyEntryFrom(oldSettings_ini, "Settings", "SettingsFromName", "Settings", "SettingsFromName");

            curSettings.settings = curSettings_ini.ToString();
            return true;
        }

        /// <summary>
        /// Renames Text to SearchText and combines the two old flags into FilterMode. Include plus
        /// pages gives ProcessOnlyPages, include alone gives ProcessOnlyDocuments, exclude plus
        /// pages gives ProcessAllPagesExceptThose, and exclude alone gives
        /// ProcessAllDocumentsExceptThose.
        /// </summary>
        private bool ConvertOldSettings_ByFileContents(string variant, byte[] oldSettings, int major, int minor, ActionSettings curSettings)
        {
            IniFile oldSettings_ini, curSettings_ini;
            if (!FMCompatibility.TryUnbox(oldSettings, curSettings, out oldSettings_ini, out curSettings_ini)) return false;
            
            curSettings_ini.CopyEntryFrom(oldSettings_ini, "Settings", "Text", "Settings", "SearchText");
            bool includeMode = oldSettings_ini.GetBool("Settings", "IncludeMode", true);
            bool processOnlyPagesContainingSpecificText = oldSettings_ini.GetBool("Settings", "ProcessOnlyPagesContainingSpecificText", false);
            if (includeMode)
            {
                curSettings_ini.SetInt("Settings", "FilterMode", processOnlyPagesContainingSpecificText ? (int)Data.FilterMode.ProcessOnlyPages 
                                                                                                   : (int)Data.FilterMode.ProcessOnlyDocuments);
            }
            else
            {
                curSettings_ini.SetInt("Settings", "FilterMode", processOnlyPagesContainingSpecificText ? (int)Data.FilterMode.ProcessAllPagesExceptThose 
                                                                                                   : (int)Data.FilterMode.ProcessAllDocumentsExceptThose);
            }          

            curSettings.settings = curSettings_ini.ToString();
            return true;
        }

        /// <summary>
        /// The filename variant kept its key names, so both entries are copied unchanged.
        /// </summary>
        private bool ConvertOldSettings_ByFilename(string variant, byte[] oldSettings, int major, int minor, ActionSettings curSettings)
        {
            IniFile oldSettings_ini, curSettings_ini;
            if (!FMCompatibility.TryUnbox(oldSettings, curSettings, out oldSettings_ini, out curSettings_ini)) return false;
            
            curSettings_ini.CopyEntryFrom(oldSettings_ini, "Settings", "IncludeMode", "Settings", "IncludeMode");
            curSettings_ini.CopyEntryFrom(oldSettings_ini, "Settings", "Masks"      , "Settings", "Masks");

            curSettings.settings = curSettings_ini.ToString();
            return true;
        }
    }
}

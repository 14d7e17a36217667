/*
 * Scales document pages in a hot-folder workflow by handing the job to a task-processor converter
 * and replacing the source file with the result. Settings are kept as INI text in ActionSettings;
 * Data parses that text into ResizeData plus a TP_Converter and writes it back, for both
 * GetSettings and EditSettings. Run builds its own converter from the job settings. It either
 * writes one scale section for the configured pages, or measures every page and sorts the pages in
 * range into an as-set list and a swapped-dimensions list, writing one scale section per non-empty
 * list. It then converts raster input to TIFF and anything else to PDF, copies the output beside
 * the source, and cleans up the converter and temp folder in finally.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Controls;

using Utils.Localization;
using Utils;
using TaskProcessor.Communicator;
namespace HotFolders.Action
{
  /// <summary>
  /// Plugin action that resizes a document; settings editing goes through Data and the dialog, and
  /// processing goes through Run.
  /// </summary>
  public class Resize_SubAction : PluginAction_Base
  {
    private ResourceDictionary resources;
    public override String Name { get { return ""; } }
    public override String Description { get { return ""; } }
    public override String MenuGroup { get { return ""; } }
    /// <summary>
    /// Returns null instead of throwing when the resource dictionary has no entry for the image
    /// key.
    /// </summary>
    public override Object Image { get { return resources.Contains(@"Resize_img") ? resources[@"Resize_img"] : null; } }
    public Resize_SubAction(ResourceDictionary resources) { this.resources = resources; }
    /// <summary>
    /// Parses the stored text, reports full, short and medium descriptions, then rewrites the text
    /// from the parsed values, so keys missing from the input come back with their defaults.
    /// </summary>
    public override void GetSettings(ActionSettings settings, out List<string> descriptions)
    {
      Data d = new Data(settings); // working copy
      descriptions = new List<string>() { d.FullDescription(),
                                          d.Description(),
                                          d.MediumDescription()
                                        };
      settings.canBeLastActionInChain = d.CanBeLastActionInChain();
      d.ToActionSettings(settings);
    }
    /// <summary>
    /// Returns true only when a confirmed dialog actually changed the serialized settings text.
    /// </summary>
    public override bool EditSettings(EditSettingsData esdata)
    {
      Data d = new Data(esdata.settings); // working copy
      if (d.tpc == null)
        return false;
      PluginAction_SettingsDialogBase dlgWindow = new EditSettings_Resize_Dialog(this, d, esdata) { Owner = esdata.windowOwner as Window };
      // In debug mode the dialog is handed back to the caller unshown, and the method reports true
      // without touching the settings.
      if (esdata.getDialogWindowForDebug)
      {
        esdata.dlgWindow = dlgWindow;
        return true;
      }
      if (dlgWindow.ShowDialog() == true) // last chance to cancel changes
      {
        esdata.descriptionString = d.Description();
        esdata.settings.variant = esdata.variant;
        String prevVariant_settings = esdata.settings.settings;
        d.ToActionSettings(esdata.settings); // live update
        // Comparing the text before and after the write makes a dialog confirmed without edits
        // return false.
        return prevVariant_settings != esdata.settings.settings;
      }
      return false;
    }
    public override RC Run(RunData rdata)
    {
      // Starts as UNSUCCESSFUL, so a failure before any explicit assignment is reported as such.
      RC rc = RC.JOB_RC_UNSUCCESSFUL;
      TP_Converter tpc = null;
      String outputFolder = null;
      // Holds only the file name; it is used in messages and in the same-name check before
      // deletion.
      String filepath = LongPath.GetFileName(rdata.filepath);
      // Log output goes into a new record until finally restores it.
      var logRec = rdata.log.RedirectOutputTo(rdata.log.NewRec(@"Action: " + this.Name.CapitalizeFirstLetter() + rdata.variant, @"?"));
      try
      {
        tpc = new TP_Converter(rdata.ss) { rdata = rdata };
        if (!tpc.Setup(rdata.tempFolder, this.Name, rdata.log, message: out string TPinitError))
        {
          rdata.log.Error(TPinitError.IsNullOrEmpty() ? "TaskProc init failed" : TPinitError);
          // A converter that cannot start skips the project rather than failing this one file.
          return RC.JOB_RC_SKIPPRJ;
        }
        // Starts empty; the scale sections written below are the only edit operations the
        // converter receives.
        tpc.EditOperSettings = new IniFile();
        IniFile settings = new IniFile();
        // Job settings are loaded only when the text parses, and are then treated as read
        // successfully, so the default replacement in LoadSettings is skipped.
        if (settings.LoadFromString(rdata.jobSettings.settings))
          tpc.LoadSettings(settings, true);
        if (rdata.debugDumpScript)
        {
          tpc.DbgDumpScript(true);
          tpc.refreshExecutorSettings = true;
        }
        // A separate parse of the same settings, so the width and height swap further down never
        // reaches the stored settings.
        ResizeData data = new Data(rdata.jobSettings).data;

        string pageSection0 = EditOperationsHelper.MakeSectionName(0, ProcId.fmExec_scale);
        // With no size condition and orientation ignored, pages are not measured, and the scale is
        // applied with its own configured page range.
        if (!data.enableCondition && !data.considerPageOrientation)
        {
          data.scale.Set(tpc.EditOperSettings, pageSection0);
        }
        else
        {
          // The local function also assigns Run's captured rc, so a failure code here reaches the
          // log record in finally.
          rc = GetInputData(data, out List<Tuple<Int32, decimal, decimal>> pageSizes, out Measurement.Unit unit, out List<Tuple<Int32, Int32>> ranges);
          if (rc != RC.JOB_RC_OK)
            return rc;
          string pageSection1 = EditOperationsHelper.MakeSectionName(1, ProcId.fmExec_scale);
          // Pages go to one of two lists as Item1 plus one: scaled as set, or scaled with width
          // and height swapped.
          List<Int32> processedPagesScaleSetting = new List<int>();
          List<Int32> processedPagesScaleRotateSetting = new List<int>();
          if (data.enableCondition)
          {
            decimal etalonWidth, etalonHeight;
            // The reference paper size is brought into the unit that page sizes came back in,
            // using the paper DPI.
            if (data.paperUnit == unit)
            {
              etalonWidth = data.paperWidth;
              etalonHeight = data.paperHeight;
            }
            else
            {
              etalonWidth = Measurement.Convert(data.paperDpi, data.paperUnit, data.paperWidth, unit);
              etalonHeight = Measurement.Convert(data.paperDpi, data.paperUnit, data.paperHeight, unit);
            }
            decimal etalonToleranceInch;
            // A tolerance of -1 selects the ISO 216 tolerance, computed from the paper size in
            // inches; despite the variable's name, after conversion it is in the page unit.
            if (data.paperTolerance == -1)
            {
              etalonToleranceInch = Paper.GetISO216ToleranceInch(Measurement.Convert(data.paperDpi, data.paperUnit, data.paperWidth, Measurement.Unit.Inch),
                                   Measurement.Convert(data.paperDpi, data.paperUnit, data.paperHeight, Measurement.Unit.Inch));
              if (unit != Measurement.Unit.Inch)
                etalonToleranceInch = Measurement.Convert(data.paperDpi, Measurement.Unit.Inch, etalonToleranceInch, unit);
            }
            else
            {
              // Otherwise the tolerance is a percentage of the mean side. For example, a 210 x 297
              // mm reference with tolerance 1 gives 1 * (507 / 2 / 100) = 2.535 mm.
              etalonToleranceInch = data.paperTolerance * ((etalonWidth + etalonHeight) / 2m / 100m);
            }

            int pageNoInRange = 0;
            foreach (Tuple<Int32, decimal, decimal> ps in pageSizes)
            {
              // pageNoInRange counts every page in list order, skipped ones included, and that
              // position is what gets checked against the parsed ranges.
              if (!PageRangeWrapper.InRange(ref ranges, ++pageNoInRange))
                continue;
              // For Different, one differing side is enough, so the sides are joined with OR;
              // other conditions need both sides to match and use AND.
              if (data.condition == FuzzyComparison.Condition.Different)
              {
                bool cond_straight = FuzzyComparison.ConditionIsTrue(data.condition, ps.Item2, etalonWidth, etalonToleranceInch) || FuzzyComparison.ConditionIsTrue(data.condition, ps.Item3, etalonHeight, etalonToleranceInch);
                bool cond_rotated = FuzzyComparison.ConditionIsTrue(data.condition, ps.Item2, etalonHeight, etalonToleranceInch) || FuzzyComparison.ConditionIsTrue(data.condition, ps.Item3, etalonWidth, etalonToleranceInch);

                // With orientation considered, the page must differ both ways. A 297 x 210 page
                // against a 210 x 297 reference differs as set, but matches when rotated, so it is
                // skipped.
                if (!cond_straight || (data.considerPageOrientation && !cond_rotated))
                {
                  continue;
                }

                // When the page qualifies both ways, this block keeps the layout whose proportions
                // are nearer to the page's own, as the other conditions below do.
                if (cond_straight && data.considerPageOrientation && cond_rotated)
                {
                  decimal etalonProportions = ps.Item2 / ps.Item3;
                  decimal etalonProportions_Straight = etalonWidth / etalonHeight;
                  decimal etalonProportions_Rotated = etalonHeight / etalonWidth;
                  if (Math.Abs(etalonProportions_Straight - etalonProportions) < Math.Abs(etalonProportions_Rotated - etalonProportions))
                    cond_rotated = false;
                  else
                    cond_straight = false;
                }

                if (cond_straight)
                {
                  processedPagesScaleSetting.Add(ps.Item1 + 1);
                }
                else if (data.considerPageOrientation && cond_rotated)
                {
                  processedPagesScaleRotateSetting.Add(ps.Item1 + 1);
                }
              }
              else
              {
                // cond_rotated can be true only when orientation is considered.
                bool cond_straight = FuzzyComparison.ConditionIsTrue(data.condition, ps.Item2, etalonWidth, etalonToleranceInch) &&
                                     FuzzyComparison.ConditionIsTrue(data.condition, ps.Item3, etalonHeight, etalonToleranceInch);
                bool cond_rotated = data.considerPageOrientation &&
                                     (FuzzyComparison.ConditionIsTrue(data.condition, ps.Item2, etalonHeight, etalonToleranceInch) &&
                                     FuzzyComparison.ConditionIsTrue(data.condition, ps.Item3, etalonWidth, etalonToleranceInch));

                // Both can hold for near-square pages or with a wide tolerance. For a 200 x 290
                // page against 210 x 297, the page ratio 0.690 is nearer the straight ratio 0.707
                // than the rotated ratio 1.414, so rotated is dropped.
                if (cond_straight && cond_rotated)
                {
                  decimal etalonProportions = ps.Item2 / ps.Item3;
                  decimal etalonProportions_Straight = etalonWidth / etalonHeight;
                  decimal etalonProportions_Rotated = etalonHeight / etalonWidth;
                  if (Math.Abs(etalonProportions_Straight - etalonProportions) < Math.Abs(etalonProportions_Rotated - etalonProportions))
                    cond_rotated = false;
                  else
                    cond_straight = false;
                }

                if (cond_straight)
                {
                  processedPagesScaleSetting.Add(ps.Item1 + 1);
                }
                else if (cond_rotated)
                {
                  processedPagesScaleRotateSetting.Add(ps.Item1 + 1);
                }
              }
            }
          }
          else // !data.enableCondition
          {
            // Without a condition, only orientation is compared: wgth is true when the target
            // scale is portrait.
            Boolean wgth = data.scale.width < data.scale.height;

            int pageNoInRange = 0;
            foreach (Tuple<Int32, decimal, decimal> ps in pageSizes)
            {
              if (!PageRangeWrapper.InRange(ref ranges, ++pageNoInRange))
                continue;
              // Pages with equal sides count as not portrait. A 300 x 200 page with a 100 x 200
              // target gives prng false against wgth true, so the page goes to the swapped list.
              Boolean prng = ps.Item2 < ps.Item3;
              if (wgth == prng)
                processedPagesScaleSetting.Add(ps.Item1 + 1);
              else
                processedPagesScaleRotateSetting.Add(ps.Item1 + 1);
            }
          }
          // With nothing selected, the document is left as it is and the run reports OK, skipping
          // the conversion.
          if (processedPagesScaleSetting.IsEmpty() && processedPagesScaleRotateSetting.IsEmpty())
          {
            rdata.Warning2(@"Resulting page range is empty, resize not applied. Document """ + filepath + @""" skipped");
            return RC.JOB_RC_OK;
          }
          String pageRangeCompact;
          // A section is written only for a list that yields a non-empty compact range.
          if (PageRangeWrapper.ToCompactForm(processedPagesScaleSetting, pageSizes.Count, out pageRangeCompact) && !pageRangeCompact.IsNullOrEmpty())
          {
            rdata.log.Info(@"Resulting page range: """ + pageRangeCompact + @"""");
            data.scale.pageRange = pageRangeCompact;
            data.scale.Set(tpc.EditOperSettings, pageSection0);
          }

          // This runs after section 0 is written, so overwriting pageRange and swapping width and
          // height affect section 1 only.
          if (PageRangeWrapper.ToCompactForm(processedPagesScaleRotateSetting, pageSizes.Count, out pageRangeCompact) && !pageRangeCompact.IsNullOrEmpty())
          {
            rdata.log.Info(@"Resulting rotated page range: """ + pageRangeCompact + @"""");
            data.scale.pageRange = pageRangeCompact;
            Gen.Swap(ref data.scale.width, ref data.scale.height);
            data.scale.Set(tpc.EditOperSettings, pageSection1);
          }
        }
        // A unique, freshly created folder under the job's temp folder holds the converter output.
        outputFolder = rdata.tempFolder.GetUniqueFolder("rsz", create: true);
        FilesInfo.TryGetFileType(rdata.filepath, out FileType fs);
        // Raster sources are written as TIFF and all other sources as PDF.
        FileType fd = FilesInfo.IsRaster(fs) ? FileType.TIFF : FileType.PDF;
        rc = tpc.ConvertFileTo(rdata.filepath, fd, outputFolder, out String outFile);
        if (rc == RC.JOB_RC_OK)
          rdata.log.Ok("Resize applied");
        else
        {
          rdata.log.Error(@"Resize failed: """ + rc.GetDescription() + @"""");
          return rc;
        }

        // The output keeps the converter's file name but is placed in the source file's directory.
        String outFilepath = LongPath.Combine(LongPath.GetDirectoryName(rdata.filepath), LongPath.GetFileName(outFile));
        // A failed copy yields SKIPFILE, and newFilepath stays unset.
        if (!outFile.CopyFile_Logged(outFilepath, FSExtensions.CopyFileMode.Overwrite, rdata.log))
          rc = RC.JOB_RC_SKIPFILE;
        else
          rdata.newFilepath = outFilepath;
        // The source is deleted only when the copy succeeded and the output name differs, since a
        // same-name copy has already overwritten it.
        if (rc == RC.JOB_RC_OK && !LongPath.GetFileName(outFile).Equals(filepath, StringComparison.InvariantCultureIgnoreCase))
        {
          // A failed delete is logged, but rc stays OK.
          if (!rdata.filepath.DeleteFile())
          {
            String msg = OsError.GetErrorMessage();
            rdata.log.Error(String.Concat(@"Remove file failed (", msg, @"): """, rdata.filepath, @""""));
          }
        }
        if (rc == RC.JOB_RC_OK)
        {
          var fp = LongPath.GetFileName(rdata.filepath);
          rdata.briefDescriptionOfTheWorkDone = String.Format("\"{0}\" resized to {1} x {2} {3}", fp, data.scale.width, data.scale.height, Measurement.GetShortName(data.scale.units));
        }
      }
      catch (Exception ex)
      {
        // Any exception ends the run as UNSUCCESSFUL.
        rc = RC.JOB_RC_UNSUCCESSFUL;
        // Exceptions are logged with their full text, stack included.
        rdata.log.Error(ex.ToString());
      }
      finally
      {
        // tpc is null if its construction threw.
        tpc?.Cleanup();
        outputFolder.DeleteFolder();
        // Restores the log output and stamps the record with the final rc.
        rdata.log.RestoreOutput(logRec.SetJobRc(rc), null);
      }
      return rc;

      // Out parameters are preset so every return path leaves them assigned; -1 serves as an
      // invalid unit until GetPagesSizes sets it. Failures return the converter's code, SKIPFILE
      // when there are no pages, or INVDATA when the page range does not parse against the page
      // count.
      RC GetInputData(ResizeData data, out List<Tuple<Int32, decimal, decimal>> pageSizes, out Measurement.Unit unit, out List<Tuple<Int32, Int32>> ranges)
      {
        pageSizes = null;
        unit = (Measurement.Unit)(-1);
        ranges = null;
        rc = tpc.GetPagesSizes(rdata.filepath, out pageSizes, out unit);
        if (rc != RC.JOB_RC_OK)
        {
          rdata.log.Error(@"Get page sizes failed: " + rc.GetDescription());
          return rc;
        }
        if (pageSizes.IsNullOrEmpty())
        {
          rdata.log.Warning(@"Page sizes list is empty");
          return RC.JOB_RC_SKIPFILE;
        }
        if (!PageRangeWrapper.FromString(data.scale.pageRange, pageSizes.Count, ref ranges))
        {
          rdata.log.Info(@"Invalid page range: " + data.scale.pageRange);
          return RC.JOB_RC_INVDATA;
        }
        return RC.JOB_RC_OK;
      }
    }

    /// <summary>
    /// Leaves curSettings untouched.
    /// </summary>
    public override Boolean ConvertOldSettings(String variant, Byte[] oldSettings, Int32 major, Int32 minor, ActionSettings curSettings)
    {
      return false; // Конвертация старых настроек отключена.
    }

    /// <summary>
    /// Parsed resize settings: the scale to apply plus an optional reference paper size condition.
    /// The scale defaults to percent units and Fit_Both.
    /// </summary>
    internal class ResizeData
    {
      internal Boolean considerPageOrientation;
      internal Boolean enableCondition;
      internal FuzzyComparison.Condition condition;
      internal Paper.Format paperFormat;
      internal decimal paperWidth;
      internal decimal paperHeight;
      internal decimal paperDpi;
      internal decimal paperTolerance;
      internal Measurement.Unit paperUnit;

      internal Tp_Scale scale = new Tp_Scale() { def_units = Measurement.Unit.Percent,
                                                 def_fitMode = FitMode.Fit_Both };
      /// <summary>
      /// Every key except the scale is read from the Settings section. Size holds two values, width
      /// at index 0 and height at index 1.
      /// </summary>
      internal void FromIni(IniFile ini)
      {
        scale.Get(ini, "Scale");
        considerPageOrientation = ini.GetBool("Settings", "ConsiderPageOrientation", true);
        enableCondition = ini.GetBool("Settings", "EnableCondition", false);
        condition = (FuzzyComparison.Condition)ini.GetInt("Settings", "Condition", 0);
        paperFormat = (Paper.Format)ini.GetInt("Settings", "PaperFormat", 4);
        paperUnit = (Measurement.Unit)ini.GetInt("Settings", "Units", 3);
        paperWidth = ini.GetFloat("Settings", "Size", -1);
        paperHeight = ini.GetFloat("Settings", "Size", -1, 1);
        paperDpi = ini.GetFloat("Settings", "Dpi", 96);
        // If either size value is missing, both are replaced by A4 converted into paperUnit at
        // paperDpi.
        if (paperWidth == -1 || paperHeight == -1)
        {
          paperWidth = Measurement.Convert(paperDpi, Measurement.Unit.Inch, Paper.GetPaperByFormat(Paper.Format.A4).inchX, paperUnit);
          paperHeight = Measurement.Convert(paperDpi, Measurement.Unit.Inch, Paper.GetPaperByFormat(Paper.Format.A4).inchY, paperUnit);
        }
        // A missing tolerance stays -1, which Run treats as the ISO 216 rule.
        paperTolerance = ini.GetFloat("Settings", "Tolerance", -1);
      }
      /// <summary>
      /// Writes the same keys that FromIni reads, so a round trip keeps all values.
      /// </summary>
      internal void ToIni(IniFile ini)
      {
        scale.Set(ini, "Scale");
        ini.SetBool("Settings", "ConsiderPageOrientation", considerPageOrientation);
        ini.SetBool("Settings", "EnableCondition", enableCondition);
        ini.SetInt("Settings", "Condition", (int)condition);
        ini.SetInt("Settings", "PaperFormat", (int)paperFormat);
        ini.SetFloat("Settings", "Size", paperWidth);
        ini.SetFloat("Settings", "Size", paperHeight, 1);
        ini.SetInt("Settings", "Units", (int)paperUnit);
        ini.SetFloat("Settings", "Dpi", paperDpi);
        ini.SetFloat("Settings", "Tolerance", paperTolerance);
      }

      /// <summary>
      /// Reloads scale from the given INI before showing it, which overwrites the current scale
      /// field.
      /// </summary>
      internal void SetToPIL(Utils.Controls.PropertyItemList lst, IniFile from)
      {
        scale.Get(from, "Scale");
        Tp_DataStructExtender.Set(scale, lst, T._("Resize"), "Scale");
      }


      internal Paper.Format[] paperFormats = new Paper.Format[]
      {
        Paper.Format.Custom,
        Paper.Format.Half_Letter,
        Paper.Format.A0,
        Paper.Format.A1,
        Paper.Format.A2,
        Paper.Format.A3,
        Paper.Format.A4,
        Paper.Format.A5,
        Paper.Format.B0,
        Paper.Format.B1,
        Paper.Format.B2,
        Paper.Format.B3,
        Paper.Format.B4,
        Paper.Format.B5,
        Paper.Format.Letter,
      };
    }

    /// <summary>
    /// Bridges the stored settings text with ResizeData, the converter settings and the saved
    /// dialog size.
    /// </summary>
    public class Data : PluginAction_SettingsHelper
    {
      internal TP_Converter tpc = null;
      internal ResizeData data = new ResizeData();
      internal Data(ActionSettings settings) { FromActionSettings(settings); }

      public override String Description()
      {
        return String.Format(T._(@"Resize to {0} x {1} {2}"), data.scale.width, data.scale.height, Measurement.GetShortName(data.scale.units));
      }

      public override void FromActionSettings(ActionSettings settings)
      {
        // Unparsable or missing text gives an empty INI, so every value takes its default.
        IniFile ini = IniFile.FromString(settings.settings) ?? new IniFile();
        Settings_FromIni(this, ini);
        // The dialog size is stored as two values under one key; -1 means none saved.
        dialogWidth = (double)ini.GetFloat("Dialog", "Size", -1);
        dialogHeight = (double)ini.GetFloat("Dialog", "Size", -1, 1);
        tpc = new TP_Converter(settings.ss);
        // An empty INI counts as not read, which makes LoadSettings substitute the replacement
        // defaults.
        tpc.LoadSettings(ini, !ini.IsEmpty());
      }
      public static void Settings_FromIni(Data d, IniFile ini)
      {
        d.data.FromIni(ini);
      }
      public override void ToActionSettings(ActionSettings val)
      {
        // With no converter, val is left unchanged; otherwise the text is rebuilt from scratch, so
        // only the keys written here survive.
        if (tpc != null)
        {
          IniFile ini = new IniFile();
          Settings_ToIni(this, ini);
          ini.SetFloat("Dialog", "Size", (decimal)dialogWidth); // decimal!
          ini.SetFloat("Dialog", "Size", (decimal)dialogHeight, 1); // decimal!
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
    /// Converter whose cancel, wait and error hooks read rdata, which Run sets when it creates the
    /// converter.
    /// </summary>
    public class TP_Converter : Converter
    {
      internal RunData rdata;
      private readonly SerializableSettings ss;
      internal TP_Converter(SerializableSettings ss) 
      {
        this.ss = ss;
        TP_Ctor(this, ss, nameof(TP_Converter)); 
      }
      protected override Boolean IsCancelling() 
      { 
        // Cancels when the host is terminating or this document is cancelled; an absent delegate
        // counts as not cancelling.
        return rdata.IsTerminating?.Invoke() == true || 
               rdata.IsDocumentCancelling?.Invoke(rdata.docUid) == true; 
      }
      /// <summary>
      /// Pumps window messages while waiting, so the UI keeps responding.
      /// </summary>
      protected override void OnWaitForTL() { Win32.AppProcessMessages(); }
      protected override void OnAbnormalExit(RC rc, String reason) 
      {
        rdata.log.Error("TaskLauncher was closed due to unrecoverable error\n" + reason);
      }
      public RC GetPagesSizes(String filepath, out List<Tuple<Int32, decimal, decimal>> pageSizes, out Measurement.Unit unit)
      {
        return this.GetPageSizes(filepath, null, null, true, null, out pageSizes, out unit);
      }
      /// <summary>
      /// Output names are the Result section entries with the F_ prefix, and only the first is
      /// used. Success with no entries becomes SKIPPRJ, with outFile left null.
      /// </summary>
      public RC ConvertFileTo(String filepath, FileType dstf, String outputFolder, out String outFile)
      {
        outFile = null;
        RC rc = this.ConvertFile(new FileSource(filepath, null), outputFolder, dstf, out IniFile ret);
        if (rc == RC.JOB_RC_OK)
        {
          List<String> resultingFiles = ret.GetStringEntriesList("Result", "F_");
          if (resultingFiles.IsNullOrEmpty())
          {
            resultingFiles = null; rc = RC.JOB_RC_SKIPPRJ;
          }
          else
            outFile = resultingFiles[0];
        }
        return rc;
      }
      /// <summary>
      /// When the settings were not read, the defaults are substituted first. Communicator,
      /// convert, additional, PDF and TIFF settings are then loaded in that order, and core
      /// settings are added last.
      /// </summary>
      internal void LoadSettings(IniFile ini, Boolean readenOk)
      {
        if (!readenOk)
          PluginAction_Base.ReplaceTPDefaultsToFMDefaults(ini, this.ss);
        this.LoadCommunicatorSetting(ini, "General", readenOk);
        base.LoadConvertSetting(ini, "Convert");
        this.LoadAdditionalSettings(ini);
        S_Pdf.Get(ini, "OutFormat_" + S_Pdf.Name);
        S_Tiff.Get(ini, "OutFormat_" + S_Tiff.Name);
        PluginAction_Base.AddFMCoreSettings(this, this.ss);
      }
      /// <summary>
      /// Writes the same sections LoadSettings reads; core settings are not saved.
      /// </summary>
      internal void SaveSettings(IniFile ini)
      {
        this.SaveCommunicatorSetting(ini, "General");
        base.SaveConvertSetting(ini, "Convert");
        this.SaveAdditionalSettings(ini);
        S_Pdf.Set(ini, "OutFormat_" + S_Pdf.Name);
        S_Tiff.Set(ini, "OutFormat_" + S_Tiff.Name);
      }
    }
  }
}

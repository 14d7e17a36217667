/*
 * Two settings dialogs for filter actions: one filters by text found inside files, the other by
 * file name. Each constructor copies the action data into currentSettings, and the contents dialog
 * also copies its task processor settings from d.tpc. It then builds defaultSettings from freshly
 * created objects and calls FillCurrentView and then On_Ctor_Finished. The regular view and the
 * property-grid extended view each read and write the same ini keys through the overrides. On OK,
 * the callback passed to On_Ok_btn_Clicked loads currentSettings back into d.
 */
using HotFolders.Action;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Utils;
using Utils.Controls;
using Utils.Localization;
using System.Windows.Controls;
using TaskProcessor;
using TaskProcessor.Communicator;

namespace HotFolders.Action
{
  public partial class Edit_ByFileContents_SettingsDialog : PluginAction_SettingsDialogBase
  {
    /// <summary>
    /// Action data being edited; it is read into currentSettings in the constructor and refilled
    /// from currentSettings when OK is accepted.
    /// </summary>
    Filter_Action.Data d;
    public Edit_ByFileContents_SettingsDialog(Filter_Action data, Filter_Action.Data d, Action<object, object, object> customizeDialog, ActionSettings settings)
    {
      this.d = d;
      this.customizeDialog = customizeDialog;

      object o;
      string descr, comment;
      // Only the object out value is used, as the window icon; descr and comment are discarded.
      data.GetVariantDescription(d.variant, out descr, out comment, out o);
      Icon = o as ImageSource;

      InitializeComponent();

      // These assignments hand the base class the data object and the named XAML parts, so they
      // must follow InitializeComponent, which creates those parts.
      psh = d;
      extended_pg = Extended_pg;
      regular_grd = Regular_grd;
      extended_grd = Extended_grd;
      delim = Delim;

      // The stored size is used only when no customizeDialog callback is given and both sides are
      // positive; for example, a stored 0 x 480 keeps the XAML size.
      if (customizeDialog == null && d.dialogWidth > 0 && d.dialogHeight > 0)
      {
        BeginInit();
        Width = d.dialogWidth;
        Height = d.dialogHeight;
        EndInit();
      }

      Extended_pg.ShowSearchPanel = true;

      // Each item's Tag holds its FilterMode value, which RegularViewToIni casts to int and
      // RegularViewFromIni selects by.
      foreach (var item in new Tuple<string, Filter_Action.Data.FilterMode>[]{
        new Tuple<string,Filter_Action.Data.FilterMode>(T._("Process only documents", "Context: Filter by file contents: Process only documents"), Filter_Action.Data.FilterMode.ProcessOnlyDocuments),
        new Tuple<string,Filter_Action.Data.FilterMode>(T._("Process only pages", "Context: Filter by file contents: Process only pages"), Filter_Action.Data.FilterMode.ProcessOnlyPages),
        new Tuple<string,Filter_Action.Data.FilterMode>(T._("Process all documents except those", "Context: Filter by file contents: Process all documents except those"), Filter_Action.Data.FilterMode.ProcessAllDocumentsExceptThose),
        new Tuple<string,Filter_Action.Data.FilterMode>(T._("Process all pages except those", "Context: Filter by file contents: Process all pages except those"), Filter_Action.Data.FilterMode.ProcessAllPagesExceptThose) })
        FilterMode_cbx.Items.Add(new ComboBoxItem { Content = item.Item1, Tag = item.Item2 });

      // currentSettings first gets the task processor settings, then the action data is written on
      // top of it.
      d.tpc.SaveSettings(currentSettings);

      HotFolders.Action.Filter_Action.Data.Settings_ToIni(d, currentSettings);

      // Defaults come from a new TP_GetFileInfo and a new Data_ByFileContents built from d.ss, not
      // from the values being edited.
      var tp_gfi = new Filter_Action.TP_GetFileInfo(d.ss);
      tp_gfi.SaveSettings(defaultSettings);
      // Data settings
      new Filter_Action.Data_ByFileContents().ToIni(defaultSettings);

      // custom. TP.Defaults == FM.Defaults
      PluginAction_Base.ReplaceTPDefaultsToFMDefaults(defaultSettings, d.ss);

      // This runs only after both currentSettings and defaultSettings are filled.
      FillCurrentView();

      On_Ctor_Finished(Grid_grd);
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
      On_Window_Loaded();
    }

    private void Ok_btn_Click(object sender, RoutedEventArgs e)
    {
      // append * to left and right, if no any
      var mask = TextMask_edt.Text;
      // Worked cases: empty gives "*", "abc" gives "*abc*", and "*abc" gives "*abc*"; a mask that
      // already has both stars is left unchanged.
      if (mask.IsNullOrEmpty())
        mask = "*";
      else
      {
        if (!mask.StartsWith('*')) mask = "*" + mask;
        if (!mask.EndsWith('*')) mask += "*";
      }
      // The mask is written back to the box before On_Ok_btn_Clicked runs, so any later read of
      // TextMask_edt sees the wrapped mask.
      TextMask_edt.Text = mask;

      On_Ok_btn_Clicked(() =>
      {
        // This follows the constructor's order: task processor settings first, then action data,
        // both read from currentSettings.
        d.tpc.LoadSettings(currentSettings, true);

        HotFolders.Action.Filter_Action.Data.Settings_FromIni(d, currentSettings);
      }
      );
    }

    protected override void RegularViewToIni(IniFile ini)
    {
      ini.SetString("Settings", "SearchText", TextMask_edt.Text);
      ini.SetInt("Settings", "FilterMode", (int)FilterMode_cbx.SelectedValue);
    }

    protected override void RegularViewFromIni(IniFile ini)
    {
      // if ini not contains seearch text - will be used "*"
      TextMask_edt.Text = ini.GetString("Settings", "SearchText", "*");
      // A missing FilterMode key reads as 0.
      FilterMode_cbx.SelectedValue = (Filter_Action.Data.FilterMode)ini.GetInt("Settings", "FilterMode", 0);
      OnPropertyChanged("");
    }

    protected override void ExtendedViewFromIni(IniFile ini)
    {
      PropertyItemList prl = new PropertyItemList();

      // The three PIL calls run with T.Enabled set to false, and it is set back to true right
      // after them.
      T.Enabled = false;
      d.tpc.Set_Communicator_PIL(prl, ref ini);
      d.tpc.Set_Convert_PIL(prl, ref ini);
      d.tpc.S_Text.Set_Format_PIL(prl, ref ini, "OutFormat_" + d.tpc.S_Text.Name);
      T.Enabled = true;

      var category_settings = T._("Settings");

      prl.AddString(category_settings, "Settings", "SearchText",
        T._("Search text", "Context: Filter by file contents: extended view"),
        ini.GetString("Settings", "SearchText", "*")
        );

      // This view shows the mode as the two flags IncludeMode and ProcessWholeDocument;
      // ExtendedViewToIni folds them back into the FilterMode integer the action reads.
      var mode = (Filter_Action.Data.FilterMode)ini.GetInt("Settings", "FilterMode", 0);
      // IncludeMode is true when the stored mode is numerically below
      // ProcessAllDocumentsExceptThose, which matches the 0 or 2 base that ExtendedViewToIni adds.
      prl.AddBool(
        category_settings,
        "Settings", "IncludeMode",
        T._("Process files containing specific text", "Context: Filter by file contents: extended view"),
        mode < Filter_Action.Data.FilterMode.ProcessAllDocumentsExceptThose, true
        );

      // The low bit marks page-level filtering: a stored 1 or 3 shows false here, and 0 or 2 shows
      // true.
      prl.AddBool(
        category_settings,
        "Settings", "ProcessWholeDocument",
        T._("Process the whole document", "Context: Filter by file contents: extended view"),
        ((int)mode & 1) == 0, true
        );

      Extended_pg.FromList(prl);
    }

    protected override void ExtendedViewToIni(IniFile ini)
    {
      base.ExtendedViewToIni(ini);
      // Both flags default to true when absent, which yields FilterMode 0.
      bool include = ini.GetBool("Settings", "IncludeMode", true), whole = ini.GetBool("Settings", "ProcessWholeDocument", true);
      ini.RemoveEntry("Settings", "IncludeMode");
      ini.RemoveEntry("Settings", "ProcessWholeDocument");
      // Example: include true and whole false give 0 + 1 = 1; include false and whole true give 2.
      // Only FilterMode remains, because the two helper keys were removed above.
      ini.SetInt("Settings", "FilterMode", (include ? 0 : 2) + (whole ? 0 : 1));
    }
  }

  public partial class Edit_ByFilename_SettingsDialog : PluginAction_SettingsDialogBase
  {
    /// <summary>
    /// Action data for the filename filter; unlike the contents dialog, this dialog saves and loads
    /// no d.tpc settings.
    /// </summary>
    Filter_Action.Data d;
    public Edit_ByFilename_SettingsDialog(Filter_Action data, Filter_Action.Data d, Action<object, object, object> customizeDialog)
    {
      this.d = d;
      this.customizeDialog = customizeDialog;

      object o;
      string descr, comment;
      data.GetVariantDescription(d.variant, out descr, out comment, out o);
      Icon = o as ImageSource;

      InitializeComponent();

      psh = d;
      extended_pg = Extended_pg;
      regular_grd = Regular_grd;
      extended_grd = Extended_grd;
      delim = Delim;

      if (customizeDialog == null && d.dialogWidth > 0 && d.dialogHeight > 0)
      {
        BeginInit();
        Width = d.dialogWidth;
        Height = d.dialogHeight;
        EndInit();
      }

      Extended_pg.ShowSearchPanel = true;

      // Tags are plain ints: 0 means include and 1 means exclude, matched against IncludeMode in
      // the regular view.
      int temp_tag = 0;
      foreach (var item in new string[]{
        T._("Process only documents", "Context: Filter by filename: Process only documents"),
        T._("Process all documents except those", "Context: Filter by filename: Process all documents except those") })
        FilterMode_cbx.Items.Add(new ComboBoxItem { Content = item, Tag = temp_tag++ });

      // Only the action data goes into currentSettings; defaults come from a new Data_ByFilename.
      Filter_Action.Data.Settings_ToIni(d, currentSettings);
      // Data settings
      new Filter_Action.Data_ByFilename().ToIni(defaultSettings);

      // custom. TP.Defaults == FM.Defaults
      PluginAction_Base.ReplaceTPDefaultsToFMDefaults(defaultSettings, d.ss);

      FillCurrentView();

      On_Ctor_Finished(Grid_grd);
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
      On_Window_Loaded();

      // Focus is set after the base load handler has run.
      Masks_edt.Focus();
    }

    private void Ok_btn_Click(object sender, RoutedEventArgs e)
    {
      On_Ok_btn_Clicked(() =>
      {
        // Only the action data is reloaded, since this dialog has no task processor settings.
        HotFolders.Action.Filter_Action.Data.Settings_FromIni(d, currentSettings);
      }
      );
    }

    protected override void RegularViewToIni(IniFile ini)
    {
      // The old Masks entry is removed first, so the written list replaces it.
      ini.RemoveEntry("Settings", "Masks");
      // The text is split on commas, empty parts are dropped and nothing is trimmed: "*.pdf,,
      // *.tif" becomes "*.pdf" and " *.tif".
      ini.SetStringList("Settings", "Masks", this.Masks_edt.Text.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList());
      // SelectedValue as int? is null when nothing is selected; null is not equal to 0, so false
      // is stored.
      ini.SetBool("Settings", "IncludeMode", (FilterMode_cbx.SelectedValue as int?) == 0);

    }

    protected override void RegularViewFromIni(IniFile ini)
    {
      // if section not contains list - will be used "*.*"
      Masks_edt.Text = string.Join(",", ini.GetStringList("Settings", "Masks", new List<string> { "*.*" }));
      // Include maps to tag 0 and exclude to tag 1; a missing key means include.
      FilterMode_cbx.SelectedValue = 
        ini.GetBool("Settings", "IncludeMode", true) ? 0 : 1;
      OnPropertyChanged("");
    }

    protected override void ExtendedViewFromIni(IniFile ini)
    {
      PropertyItemList prl = new PropertyItemList();

      var category_settings = T._("Settings");

      // Masks appear as a list editor defaulting to "*.*". This class needs no ExtendedViewToIni
      // fold, because the grid keys Masks and IncludeMode are the stored keys themselves.
      prl.AddTextEditorPicker(category_settings, "Settings", "Masks",
        T._("File masks", "Context: Filter by filename: extended view"),
        ini.GetStringList("Settings", "Masks", new List<string> { "*.*" }),
        "*.*", false );

      prl.AddBool(
        category_settings,
        "Settings", "IncludeMode",
        T._("Process files by mask", "Context: Filter by filename: extended view"),
        ini.GetBool("Settings", "IncludeMode", true), true
        );

      Extended_pg.FromList(prl);
    }
  }
}

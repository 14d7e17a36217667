/*
 * Settings dialog for a filter that selects documents by page count, plus a converter that hides
 * an element when odd or even is chosen. The condition is stored as two keys:
 * NumberOfPagesCondition (1 odd, 2 even, 0 arithmetic) and ArithmeticCondition, which holds a
 * FuzzyComparison.Condition value. Both views show these as a single choice in which odd and even
 * take the values 1000 and 1001, and each view's ini methods translate between the two forms. The
 * constructor, OK path and defaults work as in the file-contents dialog.
 */
using HotFolders.Action;
using System;
using System.Windows;
using System.Windows.Media;
using Utils;
using Utils.Controls;
using Utils.Localization;
using System.Windows.Controls;
using System.Windows.Data;
using TaskProcessor;
using TaskProcessor.Communicator;

namespace HotFolders.Action
{
  /// <summary>
  /// One-way converter: the ints 1000 and 1001 give Collapsed, any other int gives Visible, and a
  /// value that is not an int gives UnsetValue.
  /// </summary>
  public class FBNOP_NOP2Visibility : IValueConverter
  {
    public object Convert(object value, Type TargetType,
    object parameter, System.Globalization.CultureInfo culture)
    {
      if (value is int)
      {
        switch ((int)value)
        {
          case 1000: // odd
          case 1001: // even
            return Visibility.Collapsed;
        }

        // user defined
        return Visibility.Visible;
      }

      return DependencyProperty.UnsetValue;
    }

    public object ConvertBack(object value, Type targetType,
    object parameter, System.Globalization.CultureInfo culture)
    {
      // Because ConvertBack is not supported, any binding through this converter must be one-way.
      throw new NotSupportedException();
    }
  }

  public partial class Edit_ByNumberOfPages_SettingsDialog : PluginAction_SettingsDialogBase
  {
    Filter_Action.Data d;
    public Edit_ByNumberOfPages_SettingsDialog(Filter_Action data, Filter_Action.Data d, Action<object, object, object> customizeDialog, ActionSettings settings)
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

      // The regular combo lists every Condition except EqualToIgnoreCase and Count, each tagged
      // with its int value.
      foreach (FuzzyComparison.Condition item in Enum.GetValues(typeof(FuzzyComparison.Condition)))
      {
        if (item == FuzzyComparison.Condition.EqualToIgnoreCase || item == FuzzyComparison.Condition.Count) continue; // same as EqualTo; no condition
        Condition_cbx.Items.Add(new ComboBoxItem { Content = FuzzyComparison.GetConditionText(item), Tag = (int)item });
      }

      // Odd and even use tags 1000 and 1001, the same pair that the converter and the ini mappings
      // test for.
      Condition_cbx.Items.Add(new ComboBoxItem { Content = T._("odd", "File number: odd"), Tag = 1000 });
      Condition_cbx.Items.Add(new ComboBoxItem { Content = T._("even", "File number: even"), Tag = 1001 });

      Then_txt.Text = T._(", then:", "Context: If... , then: ...");

      int tag = 0;
      foreach (var item in new string[]{
          T._("Process only documents", "Context: Filter by pages number: Process only documents"),
          T._("Process all documents except those", "Context: Filter by pages number: Process all documents except those") })
        FilterMode_cbx.Items.Add(new ComboBoxItem { Content = item, Tag = tag++ });


      Extended_pg.ShowSearchPanel = true;

      // currentSettings gets the task processor settings, then the action data; defaults below
      // come from new TP_GetFileInfo and Data_ByNumberOfPages objects.
      d.tpc.SaveSettings(currentSettings);

      HotFolders.Action.Filter_Action.Data.Settings_ToIni(d, currentSettings);

      var tp_gfi = new Filter_Action.TP_GetFileInfo(d.ss);
      tp_gfi.SaveSettings(defaultSettings);
      // Data settings
      new Filter_Action.Data_ByNumberOfPages().ToIni(defaultSettings);

      // custom. TP.Defaults == FM.Defaults
      PluginAction_Base.ReplaceTPDefaultsToFMDefaults(defaultSettings, d.ss);

      FillCurrentView();

      On_Ctor_Finished(Grid_grd);
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
      On_Window_Loaded();
    }

    private void Ok_btn_Click(object sender, RoutedEventArgs e)
    {
      On_Ok_btn_Clicked(() =>
      {
        d.tpc.LoadSettings(currentSettings, true);

        HotFolders.Action.Filter_Action.Data.Settings_FromIni(d, currentSettings);
      }
      );
    }

    protected override void RegularViewToIni(IniFile ini)
    {
      int page_number;

      // SelectedValue as int? is null when nothing is selected, and null takes the default branch.
      switch (Condition_cbx.SelectedValue as int?)
      {
        case 1000: // odd
          ini.SetInt("Settings", "NumberOfPagesCondition", 1);
          break;
        case 1001: // even
          ini.SetInt("Settings", "NumberOfPagesCondition", 2);
          break;
        default:
          ini.SetInt("Settings", "NumberOfPagesCondition", 0);
          // Left unchanged when the stored condition has no item in the regular view (SelectedValue null).
          if (Condition_cbx.SelectedValue != null)
            ini.SetInt("Settings", "ArithmeticCondition", (int)Condition_cbx.SelectedValue); // FuzzyComparison.Condition
          break;
      }

      // Text that is not a number, such as "ten", stores 0 pages.
      ini.SetInt("Settings", "Pages", int.TryParse(PageNumber_edt.Text, out page_number) ? page_number : 0);
      ini.SetBool("Settings", "IncludeMode", (FilterMode_cbx.SelectedValue as int?) == 0);
    }

    protected override void RegularViewFromIni(IniFile ini)
    {
      // A missing key reads as -1 and, like 0, falls through to ArithmeticCondition, which
      // defaults to EqualTo.
      switch (ini.GetInt("Settings", "NumberOfPagesCondition", -1))
      {
        case 1: // odd
          Condition_cbx.SelectedValue = 1000;
          break;
        case 2: // even
          Condition_cbx.SelectedValue = 1001;
          break;
        default:
          // A stored EqualToIgnoreCase has no item in the regular combo, so nothing ends up
          // selected.
          Condition_cbx.SelectedValue = ini.GetInt("Settings", "ArithmeticCondition", (int)FuzzyComparison.Condition.EqualTo);
          break;
      }
      PageNumber_edt.Text = ini.GetInt("Settings", "Pages", 0).ToString();
      FilterMode_cbx.SelectedValue = ini.GetBool("Settings", "IncludeMode", true) ? 0 : 1;
      OnPropertyChanged(null);
    }

    protected override void ExtendedViewFromIni(IniFile ini)
    {
      PropertyItemList prl = new PropertyItemList();

      d.tpc.Set_Communicator_PIL(prl, ref ini);

      var category_settings = T._("Settings");

      // Unlike the regular combo, this list keeps EqualToIgnoreCase; only Count is skipped.
      var lII = new System.Collections.Generic.List<Tuple<string, int>>();
      foreach (var item in (FuzzyComparison.Condition[])Enum.GetValues(typeof(FuzzyComparison.Condition)))
      {
        if (item == FuzzyComparison.Condition.Count) continue; // the number of conditions, no condition
        lII.Add(new Tuple<string, int>(FuzzyComparison.GetConditionText(item), (int)item));
      }
      lII.Add(new Tuple<string, int>(T._("odd"), 1000));
      lII.Add(new Tuple<string, int>(T._("even"), 1001));

      int i = -1;

      switch (ini.GetInt("Settings", "NumberOfPagesCondition", -1))
      {
        case 1: // odd
          i = 1000;
          break;
        case 2: // even
          i = 1001;
          break;
        default:
          i = ini.GetInt("Settings", "ArithmeticCondition", (int)FuzzyComparison.Condition.EqualTo);
          break;
      }

      // i is -1 only when ArithmeticCondition itself holds -1, and in that case the Condition row
      // is left out of the grid.
      if (i != -1)
        prl.AddListBox(category_settings,
          "Settings", "Condition",
          T._("Condition"),
          i,
          (int)FuzzyComparison.Condition.EqualTo, // this is only for "reset to default"
          lII);

      // The page count row resets to 0.
      prl.AddInt(category_settings,
        "Settings", "Pages",
        T._("Pages", "Context: Filter by number of pages: Pages number"),
        ini.GetInt("Settings", "Pages", 0),
        0 // this is only for "reset to default"
        );

      prl.AddBool(
        category_settings,
        "Settings", "IncludeMode",
        T._("Process files by number of pages", "Context: Filter by number of pages: extended view"),
        ini.GetBool("Settings", "IncludeMode", true), true
        );

      Extended_pg.FromList(prl);
    }

    protected override void ExtendedViewToIni(IniFile ini)
    {
      base.ExtendedViewToIni(ini);
      // The combined "Condition" list (1000 odd, 1001 even) goes back to the keys the action reads.
      int c = ini.GetInt("Settings", "Condition", (int)FuzzyComparison.Condition.EqualTo);
      // Condition exists only for the grid, so it is removed before the real keys are written.
      ini.RemoveEntry("Settings", "Condition");
      // Example: c = 1001 stores NumberOfPagesCondition 2 and leaves ArithmeticCondition
      // unchanged; c = EqualTo stores 0 and sets ArithmeticCondition to EqualTo.
      ini.SetInt("Settings", "NumberOfPagesCondition", c == 1000 ? 1 : c == 1001 ? 2 : 0);
      // Values below 1000 are Condition values; choosing odd or even keeps the previous
      // ArithmeticCondition.
      if (c < 1000)
        ini.SetInt("Settings", "ArithmeticCondition", c);
    }
  }
}

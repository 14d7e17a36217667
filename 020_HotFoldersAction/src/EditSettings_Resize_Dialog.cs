/*
 * Edits the settings of a resize sub-action through a regular form and an extended property grid,
 * both kept in IniFile objects. The constructor fills the combo boxes, serializes the data object
 * into currentSettings, and builds defaultSettings from a fresh data object over the same
 * settings.ss. The regular view reads and writes a "Scale" entry plus the page-condition keys
 * under "Settings". Two parallel control groups, the resize target and the page-size condition,
 * each keep width and height in inches as shared state. Text boxes, unit combos and paper-format
 * combos all sync through those inch fields, and handlers are detached while code writes to a
 * control so the write does not feed back. On OK, currentSettings is loaded back into the
 * communicator and then into the data object.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TaskProcessor.Communicator;
using Utils;
using Utils.Controls;
using Utils.Localization;

namespace HotFolders.Action
{
    public partial class EditSettings_Resize_Dialog : PluginAction_SettingsDialogBase
    {
        /// <summary>
        /// Object being edited; the constructor copies it into currentSettings and the OK handler
        /// writes the result back into it.
        /// </summary>
        Resize_SubAction.Data d;
        
        ActionSettings settings;
        
        public EditSettings_Resize_Dialog(Resize_SubAction data, Resize_SubAction.Data d, HotFolders.EditSettingsData esdata)
        {
            this.d = d;
            this.settings = esdata.settings;
            this.customizeDialog = esdata.customizeDialog;
            Icon = data.Image as ImageSource;
            InitializeComponent();
			if (esdata.additionalResourceDict != null) this.Resources.MergedDictionaries.Add(new ResourceDictionary() { Source = new Uri(esdata.additionalResourceDict, UriKind.Absolute) });
            
            psh = d; extended_pg = Extended_pg; regular_grd = Regular_grd; extended_grd = Extended_grd; delim = Delim;
            // A saved window size is restored only when no customizeDialog is set and both stored
            // dimensions are positive; BeginInit/EndInit groups the two size assignments into one
            // update.
            if (customizeDialog == null && d.dialogWidth > 0 && d.dialogHeight > 0) { BeginInit(); Width = d.dialogWidth; Height = d.dialogHeight; EndInit(); }
            
            // Each Condition value except the Count sentinel gets an item whose Tag holds the enum
            // itself, and the rest of the code reads and writes Condition_cbx.SelectedValue as
            // that enum.
            foreach (FuzzyComparison.Condition condition in Enum.GetValues(typeof(FuzzyComparison.Condition)))
                if (condition != FuzzyComparison.Condition.Count) // the number of conditions, no condition
                Condition_cbx.Items.Add(new ComboBoxItem { Content = FuzzyComparison.GetConditionText(condition), Tag = condition });
            
            // Every format in paperFormats is added to both paper combos in the same order, and a
            // Separator follows the Custom entry in each.
            foreach (Paper.Format paper in d.data.paperFormats)
            {
                Resize_PaperFormat_cbx.Items.Add(new ComboBoxItem
                {
                    Content = paper == Paper.Format.Custom ? T._("Custom", "Context: Paper format") : paper.ToString(),
                    Tag = paper
                });
                
                Condition_PaperFormat_cbx.Items.Add(new ComboBoxItem
                {
                    Content = paper == Paper.Format.Custom ? T._("Custom", "Context: Paper format") : paper.ToString(),
                    Tag = paper
                });
                
                if (paper == Paper.Format.Custom)
                {
                    Resize_PaperFormat_cbx.Items.Add(new Separator());
                    Condition_PaperFormat_cbx.Items.Add(new Separator());
                }
            }
            
            // One list feeds both unit combos, so the resize and condition groups offer the same
            // five units in the same order, each tagged with its Measurement.Unit.
            new List<Tuple<Measurement.Unit, string>>
            {
                new Tuple<Measurement.Unit, string>(Measurement.Unit.px, T._("pixel", "Context: Measurement unit")),
                new Tuple<Measurement.Unit, string>(Measurement.Unit.mm, T._("mm", "Context: Measurement unit")),
                new Tuple<Measurement.Unit, string>(Measurement.Unit.cm, T._("cm", "Context: Measurement unit")),
                new Tuple<Measurement.Unit, string>(Measurement.Unit.inch, T._("inch", "Context: Measurement unit")),
                new Tuple<Measurement.Unit, string>(Measurement.Unit.percent, T._("percent", "Context: Measurement unit"))
            }.ForEach(x =>
            {
                Condition_Unit_cbx.Items.Add(new ComboBoxItem { Content = x.Item2, Tag = x.Item1 });
                Resize_Unit_cbx.Items.Add(new ComboBoxItem { Content = x.Item2, Tag = x.Item1 });
            });
            
            Extended_pg.ShowSearchPanel = true;
            
            // The communicator's settings go into currentSettings first, and the data object's own
            // keys are added on top of them.
            d.tpc.SaveSettings(currentSettings);
            Resize_SubAction.Data.Settings_ToIni(d, currentSettings);
            
            // Defaults are built the same way from a new converter and a fresh data object over
            // settings.ss. Round-tripping d0 through FromIni/ToIni writes the data object's
            // default values into defaultSettings before the defaults are replaced.
            new Resize_SubAction.TP_Converter(settings.ss).SaveSettings(defaultSettings);
            
            Resize_SubAction.Data d0 = new Resize_SubAction.Data(new ActionSettings { ss = settings.ss });
            Resize_SubAction.Data.Settings_FromIni(d0, defaultSettings);
            Resize_SubAction.Data.Settings_ToIni(d0, defaultSettings);
            PluginAction_Base.ReplaceTPDefaultsToFMDefaults(defaultSettings, settings.ss);
            
            FillCurrentView();
            On_Ctor_Finished(Grid_grd);
        }
        
        void Window_Loaded(object sender, RoutedEventArgs e)
        {
            On_Window_Loaded();
        }

        void Ok_btn_Click(object sender, RoutedEventArgs e)
        {
            // Inside the OK callback the order mirrors the constructor: communicator settings are
            // loaded first, then the data object reads its own keys from the same ini.
            On_Ok_btn_Clicked(() =>
            {
                d.tpc.LoadSettings(currentSettings, true);
                Resize_SubAction.Data.Settings_FromIni(d, currentSettings);
            });
        }

        /// <summary>
        /// The resize target and the condition paper size are held in inches no matter which unit
        /// is shown, so switching units or DPI only re-renders them and never changes the stored
        /// size.
        /// </summary>
        decimal resizeWidthInches;
        
        decimal resizeHeightInches;
        
        decimal paperWidthInches;
        
        decimal paperHeightInches;
        
        #region REGULAR
        protected override void RegularViewToIni(IniFile ini)
        {
            Tp_Scale tp_scale = Tp_Scale.FromIni(ini, "Scale");
            // Text that does not parse is saved as 0, and the saved units are whatever the unit
            // combo shows.
            decimal decimal_result; tp_scale.width = decimal.TryParse(Resize_Width_edt.Text, out decimal_result) ? decimal_result : 0;
            decimal decimal_result2; tp_scale.height = decimal.TryParse(Resize_Height_edt.Text, out decimal_result2) ? decimal_result2 : 0;
            tp_scale.dpi = Resize_Dpi_spn.Value;
            // With no unit selected, inches are stored.
            tp_scale.units = (Measurement.Unit?)Resize_Unit_cbx.SelectedValue ?? Measurement.Unit.inch;
            // A fit mode of -1 marks "do not keep aspect ratio". The Tag keeps the fit mode last
            // loaded, so turning the checkbox off and on again restores that mode.
            tp_scale.fitMode = KeepAspectRatio_cbx.IsChecked == true ? (FitMode)KeepAspectRatio_cbx.Tag : (FitMode)(-1);

            // A null radio state counts as "all pages", and a blank page-range text also becomes
            // "all".
            if (AllPages_rbt.IsChecked ?? true) tp_scale.pageRange = "all";
            else tp_scale.pageRange = string.IsNullOrWhiteSpace(PageRange_edt.Text.Trim()) ? "all" : PageRange_edt.Text.Trim();
            
            tp_scale.Set(ini, "Scale", "");
            
            ini.SetBool("Settings", "EnableCondition", PagesCondition_cbx.IsChecked ?? false);
            ini.SetInt("Settings", "Condition", (int)Condition_cbx.SelectedValue);
            ini.SetInt("Settings", "PaperFormat", (int)Condition_PaperFormat_cbx.SelectedValue);
            // Width and height share the key "Size" and are told apart by the index argument: 0
            // for width, 1 for height. The decimal_result variables are reused from the scale
            // parse above.
            ini.SetFloat("Settings", "Size", decimal.TryParse(Condition_PaperWidth_edt.Text, out decimal_result) ? decimal_result : 0, 0);
            ini.SetFloat("Settings", "Size", decimal.TryParse(Condition_PaperHeight_edt.Text, out decimal_result2) ? decimal_result2 : 0, 1);
            ini.SetInt("Settings", "Units", (int)Condition_Unit_cbx.SelectedValue);
            ini.SetFloat("Settings", "Dpi", Condition_PaperDpi_spn.Value);
        }

        protected override void RegularViewFromIni(IniFile ini)
        {
            Tp_Scale tp_scale = Tp_Scale.FromIni(ini, "Scale");
            // The stored width and height are converted from their stored units to inches using
            // the stored DPI, which matters when the units are pixels.
            resizeWidthInches = Measurement.Convert(tp_scale.dpi, tp_scale.units, tp_scale.width, Measurement.Unit.inch);
            resizeHeightInches = Measurement.Convert(tp_scale.dpi, tp_scale.units, tp_scale.height, Measurement.Unit.inch);
            Resize_Dpi_spn.Value = tp_scale.dpi;
            Resize_Unit_cbx.SelectedValue = tp_scale.units;
            // A fit mode of -1 leaves the checkbox unchecked and parks Stretch in the Tag as the
            // mode to use if it is checked later.
            KeepAspectRatio_cbx.IsChecked = (int)tp_scale.fitMode != -1;
            KeepAspectRatio_cbx.Tag = (int)tp_scale.fitMode == -1 ? FitMode.Stretch : tp_scale.fitMode;
            // "all" selects the all-pages radio and clears the range box; any other string selects
            // the range radio and is shown as typed.
            AllPages_rbt.IsChecked = tp_scale.pageRange == "all";
            PageRange_rbt.IsChecked = !AllPages_rbt.IsChecked;
            PageRange_edt.Text = tp_scale.pageRange == "all" ? "" : tp_scale.pageRange;
            PagesCondition_cbx.IsChecked = ini.GetBool("Settings", "EnableCondition", false);
            Condition_cbx.SelectedValue = (FuzzyComparison.Condition)ini.GetInt("Settings", "Condition", 0);
            // With nothing stored, the condition falls back to 96 DPI, unit value 3 and the A4
            // inch dimensions from Paper. The size is still passed through the conversion from the
            // loaded units.
            decimal val = ini.GetFloat("Settings", "Dpi", 96);
            Condition_PaperDpi_spn.Value = val;
            Measurement.Unit val2 = (Measurement.Unit)ini.GetInt("Settings", "Units", 3);
            Condition_Unit_cbx.SelectedValue = val2;
            paperWidthInches = Measurement.Convert(val, val2, ini.GetFloat("Settings", "Size", Paper.GetPaperByFormat(Paper.Format.A4).inchX, 0), Measurement.Unit.inch);
            paperHeightInches = Measurement.Convert(val, val2, ini.GetFloat("Settings", "Size", Paper.GetPaperByFormat(Paper.Format.A4).inchY, 1), Measurement.Unit.inch);
            
            // Each group first renders its inch values into the text boxes in the selected unit,
            // then matches its paper combo to those inches.
            Resize_RedrawSize();
            Resize_RedrawPaper();
            Condition_RedrawSize();
            Condition_RedrawPaper();
            
            // A null property name tells bindings that every property may have changed.
            OnPropertyChanged(null);
        }
        
        protected override void ExtendedViewFromIni(IniFile ini)
        {
            // The property list is filled in layers, first from the data object, then from the
            // communicator and converter items, and the grid is then rebuilt from it.
            PropertyItemList propertyItemList = new PropertyItemList();
            d.data.SetToPIL(propertyItemList, ini);
            d.tpc.Set_Communicator_PIL(propertyItemList, ref ini);
            d.tpc.Set_Convert_PIL(propertyItemList, ref ini, false, false);
            Extended_pg.FromList(propertyItemList);
        }
        
        #region Listeners
		void Resize_PaperFormat_cbx_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Choosing Custom or a non-format item such as the Separator changes nothing, so the
            // current numbers stay as they are. A named format overwrites both inch values and
            // re-renders the text boxes.
            if (Resize_PaperFormat_cbx.SelectedValue is Paper.Format paperFormat && paperFormat != Paper.Format.Custom)
            {
                resizeWidthInches = Paper.GetPaperByFormat(paperFormat).inchX;
                resizeHeightInches = Paper.GetPaperByFormat(paperFormat).inchY;
                Resize_RedrawSize();
            }
        }
        
        /// <summary>
        /// Typing updates the inch values and re-matches the paper combo but does not rewrite the
        /// text, so the caret and the partial input are left alone.
        /// </summary>
        void Resize_Size_TextChanged(object sender, TextChangedEventArgs e)
        {
			Resize_GetSizeValueInches();
			Resize_RedrawPaper();
        }

        /// <summary>
        /// Only the display changes here; the inch values stay the same.
        /// </summary>
        void Resize_Unit_cbx_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Resize_RedrawSize();
        }
        
        /// <summary>
        /// DPI only affects how pixel values are converted, so the boxes are re-rendered only while
        /// pixels are the selected unit.
        /// </summary>
        void Resize_Dpi_spn_Changed(object sender, RoutedEventArgs e)
        {
            if (Resize_Unit_cbx.SelectedValue is Measurement.Unit unit && unit == Measurement.Unit.px)
                Resize_RedrawSize();
        }
        #endregion

        #region Worker
        /// <summary>
        /// The handler is detached while the combo is set in code. Otherwise picking a matching
        /// named format would fire the selection handler and overwrite the inch values with that
        /// format's exact dimensions.
        /// </summary>
        void Resize_RedrawPaper()
        {
            Resize_PaperFormat_cbx.SelectionChanged -= Resize_PaperFormat_cbx_SelectionChanged;
            Func.SafeSet_PaperSizeComboBox_SelectedValue(Resize_PaperFormat_cbx, resizeWidthInches, resizeHeightInches);
            Resize_PaperFormat_cbx.SelectionChanged += Resize_PaperFormat_cbx_SelectionChanged;
        }

        /// <summary>
        /// With no unit selected, nothing is rendered.
        /// </summary>
        void Resize_RedrawSize()
        {
            if (Resize_Unit_cbx.SelectedValue is Measurement.Unit unit)
            {
                // TextChanged is detached around each write so the rounded display text is not
                // parsed back into the inch fields. For example, pixels are shown as whole
                // numbers, and re-parsing them would drop the fraction.
                Resize_Width_edt.TextChanged -= Resize_Size_TextChanged;
                Resize_Width_edt.Text = Dec_GetFineView(unit, new Measurement { ValueUnit = Measurement.Unit.inch, Value = resizeWidthInches, DPI = Resize_Dpi_spn.Value }.ConvertTo(unit));
                Resize_Width_edt.TextChanged += Resize_Size_TextChanged;

                Resize_Height_edt.TextChanged -= Resize_Size_TextChanged;
                Resize_Height_edt.Text = Dec_GetFineView(unit, new Measurement { ValueUnit = Measurement.Unit.inch, Value = resizeHeightInches, DPI = Resize_Dpi_spn.Value }.ConvertTo(unit));
                Resize_Height_edt.TextChanged += Resize_Size_TextChanged;
            }
        }

        /// <summary>
        /// A box whose text does not parse keeps its previous inch value, and nothing is read while
        /// no unit is selected. Each dimension is parsed separately, so one bad box does not block
        /// the other.
        /// </summary>
        void Resize_GetSizeValueInches()
        {
            if (Resize_Unit_cbx.SelectedValue is Measurement.Unit unit)
            {
                decimal decimal_result;
                if (decimal.TryParse(Resize_Width_edt.Text, out decimal_result))
                {
                    resizeWidthInches = decimal_result;
                    // Inches need no conversion; every other unit goes through Measurement using
                    // the current DPI spinner value.
                    if (unit != Measurement.Unit.inch)
                    {
                        resizeWidthInches = new Measurement { ValueUnit = unit, Value = resizeWidthInches, DPI = Resize_Dpi_spn.Value }.ConvertTo(Measurement.Unit.inch);
                    }
                }
                
                decimal decimal_result2;
                if (decimal.TryParse(Resize_Height_edt.Text, out decimal_result2))
                {
                    resizeHeightInches = decimal_result2;
                    if (unit != Measurement.Unit.inch)
                    {
                        resizeHeightInches = new Measurement { ValueUnit = unit, Value = resizeHeightInches, DPI = Resize_Dpi_spn.Value }.ConvertTo(Measurement.Unit.inch);
                    }
                }
            }
        }
        #endregion
        #endregion
        #region CONDITION
        #region Listeners
        void Condition_PaperFormat_cbx_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
			// This mirrors the resize paper handler. Custom, or an item without a Paper.Format
			// tag, leaves the condition size unchanged.
			if (Condition_PaperFormat_cbx.SelectedValue is Paper.Format paperFormat && paperFormat != Paper.Format.Custom)
			{
				paperWidthInches = Paper.GetPaperByFormat(paperFormat).inchX;
				paperHeightInches = Paper.GetPaperByFormat(paperFormat).inchY;
				Condition_RedrawSize();
			}
        }
        
        /// <summary>
        /// Parses the typed condition size into inches and re-matches the condition paper combo,
        /// leaving the typed text untouched.
        /// </summary>
        void Condition_PaperSize_TextChanged(object sender, TextChangedEventArgs e)
        {
			Condition_GetSizeValueInches();
			Condition_RedrawPaper();
        }

        void Condition_Unit_cbx_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Condition_RedrawSize();
        }
        
        void Condition_PaperDpi_spn_Changed(object sender, RoutedEventArgs e)
        {
            // The condition DPI spinner matters only while the condition unit is pixels.
            if (Condition_Unit_cbx.SelectedValue is Measurement.Unit unit && unit == Measurement.Unit.px)
                Condition_RedrawSize();
        }
        #endregion

        #region Worker
        void Condition_RedrawPaper()
        {
            // Detaching the handler keeps this programmatic selection from overwriting
            // paperWidthInches and paperHeightInches.
            Condition_PaperFormat_cbx.SelectionChanged -= Condition_PaperFormat_cbx_SelectionChanged;
            Func.SafeSet_PaperSizeComboBox_SelectedValue(Condition_PaperFormat_cbx, paperWidthInches, paperHeightInches);
            Condition_PaperFormat_cbx.SelectionChanged += Condition_PaperFormat_cbx_SelectionChanged;
        }

        void Condition_RedrawSize()
        {
            if (Condition_Unit_cbx.SelectedValue is Measurement.Unit unit)
            {
                // As in Resize_RedrawSize, detaching stops the rounded text from being parsed back
                // into the inch values.
                Condition_PaperWidth_edt.TextChanged -= Condition_PaperSize_TextChanged;
                Condition_PaperWidth_edt.Text = Dec_GetFineView(unit, new Measurement { ValueUnit = Measurement.Unit.inch, Value = paperWidthInches, DPI = Condition_PaperDpi_spn.Value }.ConvertTo(unit));
                Condition_PaperWidth_edt.TextChanged += Condition_PaperSize_TextChanged;

                Condition_PaperHeight_edt.TextChanged -= Condition_PaperSize_TextChanged;
                Condition_PaperHeight_edt.Text = Dec_GetFineView(unit, new Measurement { ValueUnit = Measurement.Unit.inch, Value = paperHeightInches, DPI = Condition_PaperDpi_spn.Value }.ConvertTo(unit));
                Condition_PaperHeight_edt.TextChanged += Condition_PaperSize_TextChanged;
            }
        }

        /// <summary>
        /// Same parsing rules as the resize group: unparseable text keeps the old inch value, and
        /// conversion uses the condition DPI spinner.
        /// </summary>
        void Condition_GetSizeValueInches()
        {
            if (Condition_Unit_cbx.SelectedValue is Measurement.Unit unit)
            {
                decimal decimal_result;
                if (decimal.TryParse(Condition_PaperWidth_edt.Text, out decimal_result))
                {
                    paperWidthInches = decimal_result;
                    if (unit != Measurement.Unit.inch) 
                    {
                        paperWidthInches = new Measurement { ValueUnit = unit, Value = paperWidthInches, DPI = Condition_PaperDpi_spn.Value }.ConvertTo(Measurement.Unit.inch);
                    }
                }
                
                decimal decimal_result2;
                if (decimal.TryParse(Condition_PaperHeight_edt.Text, out decimal_result2))
                {
                    paperHeightInches = decimal_result2;
                    if (unit != Measurement.Unit.inch)
                    {
                        paperHeightInches = new Measurement { ValueUnit = unit, Value = paperHeightInches, DPI = Condition_PaperDpi_spn.Value }.ConvertTo(Measurement.Unit.inch);
                    }
                }
            }
        }
        #endregion
        #endregion
        
        #region HELPERS
        
        /// <summary>
        /// Formats a converted value for display. Pixels, and any unit without its own case (such
        /// as mm or percent), are rounded half away from zero to an integer, so 2.5 becomes "3" and
        /// 209.6 becomes "210". Centimetres keep at most one decimal, so 2.54 becomes "2.5" and 3.0
        /// becomes "3". Inches keep at most two decimals, so 8.267 becomes "8.27".
        /// </summary>
        string Dec_GetFineView(Measurement.Unit unit, decimal value)
        {
            switch (unit)
            {
                case Measurement.Unit.px: return ((int)Math.Round(value, MidpointRounding.AwayFromZero)).ToString();
                case Measurement.Unit.cm: return value.ToString("0.#");
                case Measurement.Unit.inch: return value.ToString("0.##");
                default: return ((int)Math.Round(value, MidpointRounding.AwayFromZero)).ToString();
            }
        }
        #endregion
    }
}

/*
 * A settings dialog for the crop sub-action. It edits a crop rectangle or margins, a page range
 * and an optional paper-size page condition. The constructor fills the combo boxes, saves the
 * current settings into currentSettings and builds defaults in defaultSettings, then hands over to
 * the base class. The override methods move values between those ini files and the controls. Crop
 * and paper sizes are kept in inch fields that are shared by the redraw methods (inches to text in
 * the selected unit) and the parse methods (text back to inches). OK writes currentSettings back
 * into the converter and the Data object.
 */
using HotFolders.Action;
using System;
using System.Collections.Generic;
using Utils;
using Utils.Controls;
using static Utils.Measurement;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Utils.Localization;
using TaskProcessor.Communicator;

namespace HotFolders.Action
{
    /// <summary>
    /// Interaction logic for EditSetting_Crop.xaml
    /// </summary>
    public partial class EditSettings_Crop_Dialog : PluginAction_SettingsDialogBase
    {
        Crop_SubAction.Data d;
        ActionSettings settings;

        /// <summary>
        /// Label for the third crop value. When the mode combo's value is true (the "Crop margins"
        /// item) it reads "Right:", otherwise "Width:". A null selection counts as rectangle mode.
        /// </summary>
        public string X2 { get => (bool)(Crop_Mode_cbx.SelectedValue ?? false) ? T._("Right:") : T._("Width:"); }
        public string Y2 { get => (bool)(Crop_Mode_cbx.SelectedValue ?? false) ? T._("Bottom:") : T._("Height:"); }

        /// <summary>
        /// The crop rectangle is held in inches whatever unit is shown, so switching units
        /// re-expresses the same physical size instead of reinterpreting the typed numbers.
        /// </summary>
        decimal cropLeftInches;
        decimal cropTopInches;
        decimal cropWidthInches;
        decimal cropHeightInches;

        /// <summary>
        /// Paper size for the page condition, also kept in inches for the same reason.
        /// </summary>
        decimal paperWidthInches;
        decimal paperHeightInches;

        public EditSettings_Crop_Dialog(Crop_SubAction data, Crop_SubAction.Data d, EditSettingsData esdata)
        {
            this.d = d;
            this.settings = esdata.settings;
            this.customizeDialog = esdata.customizeDialog;
            Icon = data.Image as ImageSource;

            InitializeComponent();
            // Merged after InitializeComponent, so these resources are added on top of those the
            // XAML loaded.
            if (esdata.additionalResourceDict != null)
                Resources.MergedDictionaries.Add(new ResourceDictionary() { Source = new Uri(esdata.additionalResourceDict, UriKind.Absolute) });

            // These hand the data object and the extended/regular view controls to base-class
            // fields.
            psh = d;           
            extended_pg = Extended_pg;
            regular_grd = Regular_grd;
            extended_grd = Extended_grd;
            delim = Delim;
            // The handlers are attached in code rather than XAML so that Crop_RedrawRect can
            // detach and reattach them around programmatic text updates.
            Crop_Left_edt.TextChanged += Crop_Size_TextChanged;
            Crop_Top_edt.TextChanged += Crop_Size_TextChanged;
            Crop_Width_edt.TextChanged += Crop_Size_TextChanged;
            Crop_Height_edt.TextChanged += Crop_Size_TextChanged;
            // A saved dialog size is applied only when no customizeDialog is given and both stored
            // dimensions are positive. BeginInit/EndInit batch the two assignments.
            if ((customizeDialog == null) && (d.dialogWidth > 0) && (d.dialogHeight > 0))
            {
                BeginInit();
                Width = d.dialogWidth;
                Height = d.dialogHeight;
                EndInit();
            }

            foreach (FuzzyComparison.Condition con in Enum.GetValues(typeof(FuzzyComparison.Condition)))
            {
                // Count is skipped, so only the other enum values are offered as conditions. Each
                // item's Tag holds its enum value.
                if (con == FuzzyComparison.Condition.Count)
                    continue;
                Condition_cbx.Items.Add(new ComboBoxItem() { Content = FuzzyComparison.GetConditionText((FuzzyComparison.Condition)con), Tag = (FuzzyComparison.Condition)con });
            }

            foreach (Paper.Format pf in d.data.paperFormats)
            {
                // Custom gets a localized label and is followed by a separator; other formats show
                // their enum name.
                Condition_PaperFormat_cbx.Items.Add(new ComboBoxItem() { Content = pf == Paper.Format.Custom ?  T._("Custom", "Context: Paper format") : pf.ToString(), Tag = (Paper.Format)pf });
                if (pf == Paper.Format.Custom)
                    Condition_PaperFormat_cbx.Items.Add(new Separator());
            }

            // Both unit combos get the same four items, with the enum in Tag and the localized
            // unit name as text.
            new List<Tuple<Measurement.Unit, string>>()
            {
                new Tuple<Measurement.Unit, string>(Measurement.Unit.Pixel, T._("pixel", "Context: Measurement unit")),
                new Tuple<Measurement.Unit, string>(Measurement.Unit.Millimeter, T._("mm", "Context: Measurement unit")),
                new Tuple<Measurement.Unit, string>(Measurement.Unit.Centimeter, T._("cm", "Context: Measurement unit")),
                new Tuple<Measurement.Unit, string>(Measurement.Unit.Inch, T._("inch", "Context: Measurement unit")),
            } .ForEach(x =>
            {
                Condition_Unit_cbx.Items.Add(new ComboBoxItem() { Content = x.Item2, Tag = x.Item1 });
                Crop_Unit_cbx.Items.Add(new ComboBoxItem() { Content = x.Item2, Tag = x.Item1 });
            });

            // Tag false means rectangle mode and true means margins mode, matching
            // Tp_CropSizeto.marginsMode.
            Crop_Mode_cbx.Items.Add(new ComboBoxItem() { Content = T._("Crop rectangle", "Context: Crop operation mode"), Tag = false });
            Crop_Mode_cbx.Items.Add(new ComboBoxItem() { Content = T._("Crop margins", "Context: Crop operation mode"), Tag = true });

            Extended_pg.ShowSearchPanel = true;

            // currentSettings first receives the converter's settings, then the Data fields are
            // written on top of them.
            d.tpc.SaveSettings(currentSettings);
            Crop_SubAction.Data.Settings_ToIni(d, currentSettings);
            // Defaults come from a fresh converter and a fresh Data over the same ss. The Data is
            // read from and written back to defaultSettings, so its fields land in the same ini
            // layout as currentSettings.
            new Crop_SubAction.TP_Converter(settings.ss).SaveSettings(defaultSettings);

            Crop_SubAction.Data de = new Crop_SubAction.Data(new ActionSettings() { ss = settings.ss });
            Crop_SubAction.Data.Settings_FromIni(de, defaultSettings);
            Crop_SubAction.Data.Settings_ToIni(de, defaultSettings);

            PluginAction_Base.ReplaceTPDefaultsToFMDefaults(defaultSettings, settings.ss);

            FillCurrentView();
            On_Ctor_Finished(Grid_grd);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            On_Window_Loaded();
        }

        private void Ok_btn_Click(object sender, RoutedEventArgs e)
        {
            // On OK, the edited currentSettings is loaded into the converter first and then into
            // the Data object, reversing the constructor's save order.
            On_Ok_btn_Clicked(() =>
            {
                d.tpc.LoadSettings(currentSettings, true);
                Crop_SubAction.Data.Settings_FromIni(d, currentSettings);
            });
        }

        /// <summary>
        /// Values are stored as typed in the selected unit, together with that unit and the DPI,
        /// not as inches. Unparsable text is stored as 0, and a missing unit selection is stored as
        /// Inch.
        /// </summary>
        protected override void RegularViewToIni(IniFile ini)
        {
            Tp_CropSizeto save = new Tp_CropSizeto()
            {
                marginsMode = (bool)(Crop_Mode_cbx.SelectedValue ?? false),
                left = Decimal.TryParse(Crop_Left_edt.Text, out decimal val_left) ? val_left : 0,
                top = Decimal.TryParse(Crop_Top_edt.Text, out decimal val_top) ? val_top : 0,
                width = Decimal.TryParse(Crop_Width_edt.Text, out decimal val_width) ? val_width : 0,
                height = Decimal.TryParse(Crop_Height_edt.Text, out decimal val_height) ? val_height : 0,
                dpi = Crop_Dpi_spn.Value,
                units = (Unit)(Crop_Unit_cbx.SelectedValue ?? Unit.Inch),
            };
            // The range is "all" when the All radio is checked or unset, or when the range box is
            // blank after trimming.
            if (AllPages_rbt.IsChecked ?? true)
                save.pageRange = "all";
            else
                save.pageRange = String.IsNullOrEmpty(PageRange_edt.Text.Trim()) ? "all" : PageRange_edt.Text.Trim();
            save.Set(ini, "Crop");

            ini.SetBool("Settings", "EnableCondition", PagesCondition_cbx.IsChecked ?? false);
            ini.SetInt("Settings", "Condition", (int)Condition_cbx.SelectedValue);

            ini.SetInt("Settings", "PaperFormat", (int)Condition_PaperFormat_cbx.SelectedValue);
            // Width and height share the "Size" key, as elements 0 and 1.
            ini.SetFloat("Settings", "Size", Decimal.TryParse(Condition_PaperWidth_edt.Text, out decimal paperWidth) ? paperWidth : 0, 0);
            ini.SetFloat("Settings", "Size", Decimal.TryParse(Condition_PaperHeight_edt.Text, out decimal paperHeight) ? paperHeight : 0, 1);
            ini.SetInt("Settings", "Units", (int)Condition_Unit_cbx.SelectedValue);
            ini.SetFloat("Settings", "Dpi", Condition_PaperDpi_spn.Value);
        }

        protected override void RegularViewFromIni(IniFile ini)
        {
            // Reading reverses RegularViewToIni. Stored values are converted to inches using their
            // own DPI and unit before the unit and DPI controls are set.
            Tp_CropSizeto load = Tp_CropSizeto.FromIni(ini, "Crop");

            Crop_Mode_cbx.SelectedValue = load.marginsMode;

            cropLeftInches = Measurement.Convert(load.dpi, load.units, load.left, Unit.Inch);
            cropTopInches = Measurement.Convert(load.dpi, load.units, load.top, Unit.Inch);
            cropWidthInches = Measurement.Convert(load.dpi, load.units, load.width, Unit.Inch);
            cropHeightInches = Measurement.Convert(load.dpi, load.units, load.height, Unit.Inch);

            Crop_Dpi_spn.Value = load.dpi;
            Crop_Unit_cbx.SelectedValue = load.units;

            // The range box is left empty when the range is "all", so switching to the range radio
            // starts blank.
            AllPages_rbt.IsChecked = load.pageRange == "all";
            PageRange_rbt.IsChecked = !AllPages_rbt.IsChecked;
            PageRange_edt.Text = (load.pageRange == "all") ? "" : load.pageRange;

            PagesCondition_cbx.IsChecked = ini.GetBool("Settings", "EnableCondition", false);
            Condition_cbx.SelectedValue = (FuzzyComparison.Condition)ini.GetInt("Settings", "Condition", (int)FuzzyComparison.Condition.EqualTo);

            // When keys are missing, the defaults are 96 DPI, millimetres and the A4 size.
            decimal paperDpi = ini.GetFloat("Settings", "Dpi", 96m);
            Condition_PaperDpi_spn.Value = paperDpi;
            Measurement.Unit paperUnit = (Measurement.Unit)ini.GetInt("Settings", "Units", (int)Measurement.Unit.Millimeter);
            Condition_Unit_cbx.SelectedValue = paperUnit;
            paperWidthInches = Measurement.Convert(paperDpi, paperUnit, ini.GetFloat("Settings", "Size", Paper.GetPaperByFormat(Paper.Format.A4).inchX), Unit.Inch);
            paperHeightInches = Measurement.Convert(paperDpi, paperUnit, ini.GetFloat("Settings", "Size", Paper.GetPaperByFormat(Paper.Format.A4).inchY, 1), Unit.Inch);

            // The text boxes are redrawn from the inch fields. OnPropertyChanged("") then signals
            // all properties, so the X2/Y2 labels follow the loaded mode.
            Crop_RedrawRect();
            Condition_RedrawSize();
            Condition_RedrawPaper();
            OnPropertyChanged("");
        }

        protected override void ExtendedViewFromIni(IniFile ini)
        {
            // The extended property grid is built from the Data, communicator and converter
            // entries. The ini is passed by ref to the last two.
            PropertyItemList save = new PropertyItemList();
            d.data.SetToPIL(save, ini);
            d.tpc.Set_Communicator_PIL(save, ref ini);
            d.tpc.Set_Convert_PIL(save, ref ini);
            Extended_pg.FromList(save);
        }

        private void Crop_Mode_cbx_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null property name refreshes every binding, which updates the X2/Y2 labels for the
            // new mode.
            OnPropertyChanged(null);
        }
        private void Crop_Unit_cbx_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The inch fields are left alone; only their display is converted into the newly
            // selected unit.
            Crop_RedrawRect();
        }

        private void Crop_Size_TextChanged(object sender, TextChangedEventArgs e)
        {
            Crop_GetSizeValueInches();
        }

        private void Crop_Dpi_spn_Changed(object sender, RoutedEventArgs e)
        {
            // DPI only affects the pixel conversion, so other units need no redraw.
            if ((Crop_Unit_cbx.SelectedValue is Unit unit) && (unit == Unit.Pixel))
                Crop_RedrawRect();
        }

        /// <summary>
        /// The handlers are detached while text is set. Otherwise each assignment would run
        /// Crop_GetSizeValueInches, which would re-parse the rounded text and overwrite the exact
        /// inch values. Does nothing when no unit is selected.
        /// </summary>
        private void Crop_RedrawRect()
        {
            if (Crop_Unit_cbx.SelectedValue is Unit unit)
            {
                Crop_Left_edt.TextChanged -= Crop_Size_TextChanged;
                Crop_Top_edt.TextChanged -= Crop_Size_TextChanged;
                Crop_Width_edt.TextChanged -= Crop_Size_TextChanged;
                Crop_Height_edt.TextChanged -= Crop_Size_TextChanged;
                Crop_Left_edt.Text = Dec_GetFineView(unit, new Measurement() { ValueUnit = Unit.Inch, Value = cropLeftInches, DPI = Crop_Dpi_spn.Value }.ConvertTo(unit));
                Crop_Top_edt.Text = Dec_GetFineView(unit, new Measurement() { ValueUnit = Unit.Inch, Value = cropTopInches, DPI = Crop_Dpi_spn.Value }.ConvertTo(unit));
                Crop_Width_edt.Text = Dec_GetFineView(unit, new Measurement() { ValueUnit = Unit.Inch, Value = cropWidthInches, DPI = Crop_Dpi_spn.Value }.ConvertTo(unit));
                Crop_Height_edt.Text = Dec_GetFineView(unit, new Measurement() { ValueUnit = Unit.Inch, Value = cropHeightInches, DPI = Crop_Dpi_spn.Value }.ConvertTo(unit));
                Crop_Left_edt.TextChanged += Crop_Size_TextChanged;
                Crop_Top_edt.TextChanged += Crop_Size_TextChanged;
                Crop_Width_edt.TextChanged += Crop_Size_TextChanged;
                Crop_Height_edt.TextChanged += Crop_Size_TextChanged;
            }
        }

        /// <summary>
        /// Each box is parsed independently. Text that fails to parse leaves that field's previous
        /// inch value unchanged, and inch values are copied without conversion. Does nothing when
        /// no unit is selected.
        /// </summary>
        private void Crop_GetSizeValueInches()
        {
            if (Crop_Unit_cbx.SelectedValue is Unit unit)
            {
                if (Decimal.TryParse(Crop_Left_edt.Text, out decimal left))
                {
                    cropLeftInches = left;
                    if (unit != Unit.Inch)
                    {
                        Measurement val = new Measurement() { ValueUnit = unit, Value = cropLeftInches, DPI = Crop_Dpi_spn.Value };
                        cropLeftInches = val.ConvertTo(Unit.Inch);
                    }
                }
                if (Decimal.TryParse(Crop_Top_edt.Text, out decimal top))
                {
                    cropTopInches = top;
                    if (unit != Unit.Inch)
                    {
                        Measurement val = new Measurement() { ValueUnit = unit, Value = cropTopInches, DPI = Crop_Dpi_spn.Value };
                        cropTopInches = val.ConvertTo(Unit.Inch);
                    }
                }
                if (Decimal.TryParse(Crop_Width_edt.Text, out decimal width))
                {
                    cropWidthInches = width;
                    if (unit != Unit.Inch)
                    {
                        Measurement val = new Measurement() { ValueUnit = unit, Value = cropWidthInches, DPI = Crop_Dpi_spn.Value };
                        cropWidthInches = val.ConvertTo(Unit.Inch);
                    }
                }
                if (Decimal.TryParse(Crop_Height_edt.Text, out decimal height))
                {
                    cropHeightInches = height;
                    if (unit != Unit.Inch)
                    {
                        Measurement val = new Measurement() { ValueUnit = unit, Value = cropHeightInches, DPI = Crop_Dpi_spn.Value };
                        cropHeightInches = val.ConvertTo(Unit.Inch);
                    }
                }
            }
        }

        private void Condition_PaperFormat_cbx_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A standard format replaces the size and redraws the boxes. Custom keeps whatever
            // size is already entered.
            if ((Condition_PaperFormat_cbx.SelectedValue is Paper.Format format) && (format != Paper.Format.Custom))
            {
                paperWidthInches = Paper.GetPaperByFormat(format).inchX;
                paperHeightInches = Paper.GetPaperByFormat(format).inchY;
                Condition_RedrawSize();
            }
        }

        private void Condition_PaperSize_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The typed size is turned into inches first, and then the format combo is resynced to
            // match it.
            Condition_GetSizeValueInches();
            Condition_RedrawPaper();
        }

        private void Condition_Unit_cbx_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Condition_RedrawSize();
        }

        private void Condition_PaperDpi_spn_Changed(object sender, RoutedEventArgs e)
        {
            if ((Condition_Unit_cbx.SelectedValue is Unit unit) && (unit == Unit.Pixel))
                Condition_RedrawSize();
        }

        private void Condition_RedrawPaper()
        {
            Paper.Format format = Paper.GetPaperFormatBySize(paperWidthInches, paperHeightInches, Unit.Inch, 96m);
            // Detaching prevents the programmatic selection from running
            // Condition_PaperFormat_cbx_SelectionChanged and resetting the typed size to the
            // format's exact dimensions.
            Condition_PaperFormat_cbx.SelectionChanged -= Condition_PaperFormat_cbx_SelectionChanged;
            Func.SafeSet_PaperSizeComboBox_SelectedValue(Condition_PaperFormat_cbx, paperWidthInches, paperHeightInches);
            Condition_PaperFormat_cbx.SelectionChanged += Condition_PaperFormat_cbx_SelectionChanged;
        }


        private void Condition_RedrawSize()
        {
            // The same detach/set/reattach pattern as Crop_RedrawRect, done per box.
            if (Condition_Unit_cbx.SelectedValue is Unit unit)
            {
                Condition_PaperWidth_edt.TextChanged -= Condition_PaperSize_TextChanged;
                Condition_PaperWidth_edt.Text = Dec_GetFineView(unit, new Measurement() { ValueUnit = Unit.Inch, Value = paperWidthInches, DPI = Condition_PaperDpi_spn.Value }.ConvertTo(unit));
                Condition_PaperWidth_edt.TextChanged += Condition_PaperSize_TextChanged;
                Condition_PaperHeight_edt.TextChanged -= Condition_PaperSize_TextChanged;
                Condition_PaperHeight_edt.Text = Dec_GetFineView(unit, new Measurement() { ValueUnit = Unit.Inch, Value = paperHeightInches, DPI = Condition_PaperDpi_spn.Value }.ConvertTo(unit));
                Condition_PaperHeight_edt.TextChanged += Condition_PaperSize_TextChanged;
            }
        }

        /// <summary>
        /// Unparsable text keeps the previous inch value, as in Crop_GetSizeValueInches.
        /// </summary>
        private void Condition_GetSizeValueInches()
        {
            if (Condition_Unit_cbx.SelectedValue is Unit unit)
            {
                if (Decimal.TryParse(Condition_PaperWidth_edt.Text, out decimal width))
                {
                    paperWidthInches = width;
                    if (unit != Unit.Inch)
                    {
                        Measurement val = new Measurement() { ValueUnit = unit, Value = paperWidthInches, DPI = Condition_PaperDpi_spn.Value };
                        paperWidthInches = val.ConvertTo(Unit.Inch);
                    }
                }
                if (Decimal.TryParse(Condition_PaperHeight_edt.Text, out decimal height))
                {
                    paperHeightInches = height;
                    if (unit != Unit.Inch)
                    {
                        Measurement val = new Measurement() { ValueUnit = unit, Value = paperHeightInches, DPI = Condition_PaperDpi_spn.Value };
                        paperHeightInches = val.ConvertTo(Unit.Inch);
                    }
                }
            }
        }

        /// <summary>
        /// Formats a value for display in the given unit. Pixels and millimetres (the fallback)
        /// become whole numbers rounded away from zero, so 12.5 gives "13". Centimetres keep one
        /// decimal, so 2.36 gives "2.4". Inches keep two, so 2.345 gives "2.35"; trailing zeros are
        /// dropped.
        /// </summary>
        private string Dec_GetFineView(Measurement.Unit unit, decimal value)
        {
            switch (unit)
            {
                case Measurement.Unit.Pixel:
                    return ((int)Math.Round(value, MidpointRounding.AwayFromZero)).ToString();

                case Measurement.Unit.Centimeter:
                    return value.ToString("0.#");

                case Measurement.Unit.Inch:
                    return value.ToString("0.##");
            }
            return ((int)Math.Round(value, MidpointRounding.AwayFromZero)).ToString();
        }
    }
}

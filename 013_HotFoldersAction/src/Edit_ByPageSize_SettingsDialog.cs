/*
 * Dialog for editing a filter action that matches pages by page size or by orientation. The
 * constructor fills the combo boxes, writes the action's current settings into currentSettings,
 * builds defaultSettings from fresh objects for the same variant, and then fills the view.
 * RegularViewToIni and RegularViewFromIni map the controls to and from keys in the "Settings"
 * section, and ExtendedViewFromIni builds a property grid over the same keys. The target size is
 * kept in inches in widthInches and heightInches, and the edit boxes show it in the chosen unit.
 * Handlers are detached while the code sets controls itself, so size, unit and paper format do not
 * keep rewriting each other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Utils;
using Utils.Controls;
using HotFolders;
using static HotFolders.Action.Filter_Action;
using static HotFolders.Action.Filter_Action.Data;
using Utils.Localization;

namespace HotFolders.Action
{
	public partial class Edit_ByPageSize_SettingsDialog : PluginAction_SettingsDialogBase
	{
		/// <summary>
		/// Action data being edited; the constructor reads it, and the OK handler loads the edited
		/// settings back into it.
		/// </summary>
		private Data d;
		// widthInches and heightInches are the target page size parameters that ARE in inches
		// scale and unit conversion are performed on the UI side after/before visualisation
		private decimal widthInches, heightInches;

		/// <summary>
		/// A null selection or the Orientation mode gives false, which shows the orientation
		/// controls instead of the size controls.
		/// </summary>
		public bool IsSizeMode => SizeMode_cbx.SelectedValue is Data_ByPageSize.SizeMode e && e == Data_ByPageSize.SizeMode.Size;
		public Visibility IsSizeModeVisible => IsSizeMode ? Visibility.Visible : Visibility.Hidden;
		public Visibility IsOrientationModeVisible => IsSizeMode ? Visibility.Hidden : Visibility.Visible;

		private void SizeMode_cbx_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// A null property name asks bindings to refresh every property, so both visibility
			// properties are re-read.
			OnPropertyChanged(null);
		}

		/// <summary>
		/// Sets the order of the paper format lists in both views; Custom comes first and is
		/// followed by a separator.
		/// </summary>
		private Paper.Format[] paperFormats = new Paper.Format[] { Paper.Format.Custom, Paper.Format.Letter, Paper.Format.A0, Paper.Format.A1, Paper.Format.A2, Paper.Format.A3, Paper.Format.A4, Paper.Format.A5, Paper.Format.B0, Paper.Format.B1, Paper.Format.B2, Paper.Format.B3, Paper.Format.B4, Paper.Format.B5, Paper.Format.Legal };

		public Edit_ByPageSize_SettingsDialog(Filter_Action data, Filter_Action.Data d, System.Action<object, object, object> customizeDialog, ActionSettings settings)
		{
			this.d = d;

			this.customizeDialog = customizeDialog;

			// set the icon
			data.GetVariantDescription(d.variant, out var text1, out var text2, out object obj);
			// Uses the icon from the variant description only when it is an ImageSource, and null
			// otherwise.
			Icon = obj as ImageSource;

			InitializeComponent();

			// These assignments must follow InitializeComponent, because the named controls exist
			// only after it runs.
			psh = d;
			extended_pg = Extended_pg;
			regular_grd = Regular_grd;
			extended_grd = Extended_grd;
			delim = Delim;

			// The saved dialog size is applied only when there is no customizeDialog callback and
			// both saved dimensions are positive.
			if (customizeDialog == null && d.dialogWidth > 0 && d.dialogHeight > 0)
			{
				BeginInit(); Width = d.dialogWidth; Height = d.dialogHeight; EndInit();
			}

			SizeMode_cbx.Items.Add(new ComboBoxItem() { Content = T._("page size is"), Tag = Data_ByPageSize.SizeMode.Size });
			SizeMode_cbx.Items.Add(new ComboBoxItem() { Content = T._("page orientation is"), Tag = Data_ByPageSize.SizeMode.Orientation });

			Orientation_cbx.Items.Add(new ComboBoxItem() { Content = LocalizedEnums.GetNameOf_PageOrientation(PageOrientation.Portrait), Tag = PageOrientation.Portrait });
			Orientation_cbx.Items.Add(new ComboBoxItem() { Content = LocalizedEnums.GetNameOf_PageOrientation(PageOrientation.Landscape), Tag = PageOrientation.Landscape });

			// Leaves out IndistinctEqual and the Count marker; the extended view leaves out only
			// Count.
			foreach (FuzzyComparison.Condition e in Enum.GetValues(typeof(FuzzyComparison.Condition)))
				if (e == FuzzyComparison.Condition.IndistinctEqual || e == FuzzyComparison.Condition.Count)
					continue;
				else Condition_cbx.Items.Add(new ComboBoxItem() { Content = FuzzyComparison.GetConditionText(e), Tag = e });

			foreach (Paper.Format e in paperFormats)
			{
				PaperFormat_cbx.Items.Add(new ComboBoxItem() { Content = e == Paper.Format.Custom ? T._("Custom", "Context: Paper format") : e.ToString(), Tag = e });
				if (e == Paper.Format.Custom)
					PaperFormat_cbx.Items.Add(new Separator());
			}

			new List<Tuple<Measurement.Unit, string>>()
			{
				new Tuple<Measurement.Unit, string>(Measurement.Unit.Pixel, T._("pixel", "Context: Measurement unit")),
				new Tuple<Measurement.Unit, string>(Measurement.Unit.Millimeter, T._("mm", "Context: Measurement unit")),
				new Tuple<Measurement.Unit, string>(Measurement.Unit.Centimeter, T._("cm", "Context: Measurement unit")),
				new Tuple<Measurement.Unit, string>(Measurement.Unit.Inch, T._("inch", "Context: Measurement unit"))
			}
			.ForEach(x => PaperUnit_cbx.Items.Add(new ComboBoxItem() { Content = x.Item2, Tag = x.Item1 }));

			Then_txt.Text = T._(", then:", "Context: If... , then: ...");

			foreach (Tuple<string, Filter_Action.Data.FilterMode> e in new Tuple<string, Filter_Action.Data.FilterMode>[]
                {
					new Tuple<string, Filter_Action.Data.FilterMode>(T._("Process only documents"), FilterMode.ProcessOnlyDocuments),
					new Tuple<string, Filter_Action.Data.FilterMode>(T._("Process only pages"), FilterMode.ProcessOnlyPages),
					new Tuple<string, Filter_Action.Data.FilterMode>(T._("Process all documents except those"), FilterMode.ProcessAllDocumentsExceptThose),
					new Tuple<string, Filter_Action.Data.FilterMode>(T._("Process all pages except those"), FilterMode.ProcessAllPagesExceptThose)
				})
				FilterMode_cbx.Items.Add(new ComboBoxItem() { Content = e.Item1, Tag = e.Item2 });

			Extended_pg.ShowSearchPanel = true;


			// Generate the Defaults file
			d.tpc.SaveSettings(currentSettings);
			Filter_Action.Data.Settings_ToIni(d, currentSettings);

			new TP_GetFileInfo(settings.ss).SaveSettings(defaultSettings); // generate TP_GetFileInfo defaults
			// fd is a fresh Data object for the same variant; reading it from defaultSettings and
			// writing it back adds the filter defaults to the TP_GetFileInfo defaults.
			Data fd = new Data(new ActionSettings { ss = settings.ss }, d.variant); // generate Filter action defaults for current action variant
			Filter_Action.Data.Settings_FromIni(fd, defaultSettings); Filter_Action.Data.Settings_ToIni(fd, defaultSettings);
			PluginAction_Base.ReplaceTPDefaultsToFMDefaults(defaultSettings, d.ss);

			FillCurrentView();
			On_Ctor_Finished(Grid_grd);
		}
		private void Window_Loaded(object sender, RoutedEventArgs e) => On_Window_Loaded();
		/// <summary>
		/// The delegate loads the edited currentSettings back into d.tpc and d.
		/// </summary>
		private void Ok_btn_Click(object sender, RoutedEventArgs e) => On_Ok_btn_Clicked(() => { d.tpc.LoadSettings(currentSettings, true); Filter_Action.Data.Settings_FromIni(d, currentSettings); });

		protected override void RegularViewToIni(IniFile ini)
		{
			// The direct casts need a selection in these combo boxes; only Condition is checked
			// for null first.
			ini.SetInt("Settings", "FilterMode", (int)FilterMode_cbx.SelectedValue);
			ini.SetInt("Settings", "SizeMode", (int)SizeMode_cbx.SelectedValue);

			ini.SetInt("Settings", "PageOrientation", (int)Orientation_cbx.SelectedValue);

			if (Condition_cbx.SelectedValue != null)
				ini.SetInt("Settings", "Condition", (int)Condition_cbx.SelectedValue);

			ini.SetInt("Settings", "PaperFormat", (int)PaperFormat_cbx.SelectedValue);

			ini.SetFloat("Settings", "Dpi", PaperDpi_spn.Value);
			// Width and height share the key "Size", with height at index 1. They are stored as
			// typed, in the selected unit, so "Units" and "Dpi" are needed to read them back.
			// Empty or unparsable text is stored as 0.
			ini.SetFloat("Settings", "Size", Width_edt.Text.Length > 0 && decimal.TryParse(Width_edt.Text, out decimal temp) ? temp : Decimal.Zero);
			ini.SetFloat("Settings", "Size", Height_edt.Text.Length > 0 && decimal.TryParse(Height_edt.Text, out temp) ? temp : Decimal.Zero, 1);
			ini.SetInt("Settings", "Units", (int)PaperUnit_cbx.SelectedValue);
		}

		protected override void RegularViewFromIni(IniFile ini)
		{
			SizeMode_cbx.SelectedValue = (Data_ByPageSize.SizeMode)ini.GetInt("Settings", "SizeMode", (int)default(Data_ByPageSize.SizeMode));
			Orientation_cbx.SelectedValue = (PageOrientation)ini.GetInt("Settings", "PageOrientation", (int)PageOrientation.Portrait);

			Measurement.Unit unit = (Measurement.Unit)ini.GetInt("Settings", "Units", (int)Measurement.Unit.Millimeter);
			decimal dpi = ini.GetFloat("Settings", "Dpi", 96m);

			// Stored sizes are converted from the stored unit to inches with the stored DPI. For
			// example, 210 mm becomes about 8.27 inches.
			widthInches = Measurement.Convert(dpi, unit, ini.GetFloat("Settings", "Size", Paper.GetPaperByFormat(Paper.Format.A4).inchX), Measurement.Unit.Inch);
			heightInches = Measurement.Convert(dpi, unit, ini.GetFloat("Settings", "Size", Paper.GetPaperByFormat(Paper.Format.A4).inchY, 1), Measurement.Unit.Inch);

			PaperDpi_spn.Value = dpi;
			PaperUnit_cbx.SelectedValue = unit;
			// Detached so that restoring the saved format does not overwrite the saved size with
			// that format's standard size.
			PaperFormat_cbx.SelectionChanged -= PaperFormat_cbx_SelectionChanged;
			PaperFormat_cbx.SelectedValue = (Paper.Format)ini.GetInt("Settings", "PaperFormat", (int)Paper.Format.A4);
			PaperFormat_cbx.SelectionChanged += PaperFormat_cbx_SelectionChanged;

			FilterMode_cbx.SelectedValue = (FilterMode)ini.GetInt("Settings", "FilterMode", (int)FilterMode.ProcessOnlyDocuments);

			Condition_cbx.SelectedValue = (FuzzyComparison.Condition)ini.GetInt("Settings", "Condition", (int)default(FuzzyComparison.Condition));

			// Fills the edit boxes from the inch values first, then selects the paper format that
			// matches them.
			RedrawSize();
			RedrawPaper();

			OnPropertyChanged("");
		}

		protected override void ExtendedViewFromIni(IniFile ini)
		{
			var t = new PropertyItemList();
			string tabName = T._("Settings");

			t.AddListBox(tabName, "Settings", "FilterMode", T._("Filter action"), ini.GetInt("Settings", "FilterMode", (int)FilterMode.ProcessOnlyDocuments), (int)FilterMode.ProcessOnlyDocuments, new List<Tuple<string, int>>()
			{
				new Tuple<string, int>(T._("Process only documents"), (int)FilterMode.ProcessOnlyDocuments),
				new Tuple<string, int>(T._("Process only pages"), (int)FilterMode.ProcessOnlyPages),
				new Tuple<string, int>(T._("Process all documents except those"), (int)FilterMode.ProcessAllDocumentsExceptThose),
				new Tuple<string, int>(T._("Process all pages except those"), (int)FilterMode.ProcessAllPagesExceptThose)
			});

			var conditions = new List<Tuple<string, int>>();
			foreach (FuzzyComparison.Condition e in Enum.GetValues(typeof(FuzzyComparison.Condition)))
			{
				if (e == FuzzyComparison.Condition.Count) continue; // the number of conditions, no condition
				conditions.Add(new Tuple<string, int>(FuzzyComparison.GetConditionText(e), (int)e));
			}
			t.AddListBox(tabName, "Settings", "Condition", T._("Condition"), ini.GetInt("Settings", "Condition", (int)default(FuzzyComparison.Condition)), (int)default(FuzzyComparison.Condition), conditions);

			var paperFormats2 = new List<Tuple<string, int>>();
			foreach (Paper.Format e in paperFormats)
			{
				paperFormats2.Add(new Tuple<string, int>(e.ToString(), (int)e));
				if (e == Paper.Format.Custom)
					paperFormats2.Add(new Tuple<string, int>("---", 0));
			}
			t.AddListBox(tabName, "Settings", "PaperFormat", T._("Page size"), ini.GetInt("Settings", "PaperFormat", (int)Paper.Format.A4), (int)Paper.Format.A4, paperFormats2);

			t.AddFloat(tabName, "Settings", "Size", T._("Width"), ini.GetFloat("Settings", "Size", Paper.GetPaperByFormat(Paper.Format.A4).inchX));
			// SaveIndex 1 writes height to the second value of "Size", matching the index that the
			// regular view uses.
			t.AddFloat(tabName, "Settings", "Size", T._("Height"), ini.GetFloat("Settings", "Size", Paper.GetPaperByFormat(Paper.Format.A4).inchY, 1)).SaveIndex = 1;

			t.AddListBox(tabName, "Settings", "Units", T._("Units"), ini.GetInt("Settings", "Units", (int)Measurement.Unit.Millimeter), (int)Measurement.Unit.Millimeter, new List<Tuple<string, int>>()
			{
				new Tuple<string, int>(LocalizedEnums.GetNameOf_MeasurementUnit(Measurement.Unit.Pixel), (int)Measurement.Unit.Pixel),
				new Tuple<string, int>(LocalizedEnums.GetNameOf_MeasurementUnit(Measurement.Unit.Millimeter), (int)Measurement.Unit.Millimeter),
				new Tuple<string, int>(LocalizedEnums.GetNameOf_MeasurementUnit(Measurement.Unit.Centimeter), (int)Measurement.Unit.Centimeter),
				new Tuple<string, int>(LocalizedEnums.GetNameOf_MeasurementUnit(Measurement.Unit.Inch), (int)Measurement.Unit.Inch)
			});

			// DPI is limited to 54 to 16384 in steps of 1, with a default of 96.
			var ItemDpi = t.AddFloatUpDown(tabName, "Settings", "Dpi", T._("DPI"), ini.GetFloat("Settings", "Dpi", 96m), 96m, 54, 16384, 1m, "{0} dpi");
			ItemDpi.HelpTooltip = T._("Page size resolution value (DPI, Dots Per Inch). Default value: 96 DPI");

			// The default of -1 means autodetect, as the tooltip states.
			var ItemMeasurementError = t.AddFloat(tabName, "Settings", "Tolerance", T._("Measurement error"), ini.GetFloat("Settings", "Tolerance", -1, -1));
			ItemMeasurementError.HelpTooltip = T._("Measurement error in percent of document dimensions. -1 means autodetect");
			t.AddPageRangePicker(tabName, "Settings", "PageRange", T._("Page range"), ini.GetString("Settings", "PageRange", "all"), "all");
			t.AddBool(tabName, "Settings", "SettingsFromName", T._("Get filter settings from filename"), ini.GetBool("Settings", "SettingsFromName", true), true);
			Extended_pg.FromList(t);
		}

		private void PaperFormat_cbx_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{ // set size
			// Choosing Custom keeps the current size and only lets the user edit it.
			if (PaperFormat_cbx.SelectedValue is Paper.Format f && f != Paper.Format.Custom)
			{
				widthInches = Paper.GetPaperByFormat(f).inchX;
				heightInches = Paper.GetPaperByFormat(f).inchY;

				RedrawSize();
			}
		}
		private void PaperSize_TextChanged(object sender, TextChangedEventArgs e)
		{
			// Parses the typed text into inches, then selects the paper format that matches the
			// new size.
			GetSizeValues();
			RedrawPaper();
		}
		private void PaperUnit_cbx_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{ // convert widthInches/heightInches to current unit and redraw Width_edt and Height_edt
			RedrawSize();
		}
		private void PaperDpi_spn_Changed(object sender, RoutedEventArgs e)
		{
			// Only the pixel display depends on DPI, so for mm, cm and inch the displayed numbers
			// do not change.
			if (PaperUnit_cbx.SelectedValue is Measurement.Unit c && c == Measurement.Unit.Pixel)
			{
				RedrawSize();
			}
		}

		private void RedrawPaper()
		{
			Paper.Format format = Paper.GetPaperFormatBySize(widthInches, heightInches, Measurement.Unit.Inch, 96m);

			// Detached so that selecting the matching format does not set the format's exact size
			// and overwrite what the user is typing.
			PaperFormat_cbx.SelectionChanged -= PaperFormat_cbx_SelectionChanged;
			Func.SafeSet_PaperSizeComboBox_SelectedValue(PaperFormat_cbx, widthInches, heightInches);
			PaperFormat_cbx.SelectionChanged += PaperFormat_cbx_SelectionChanged;
		}

		private void RedrawSize()
		{
			if (PaperUnit_cbx.SelectedValue is Measurement.Unit e)
			{
				// Detached so that the rounded display text is not parsed back into widthInches.
				// For example, A4 width shown as "210" mm would otherwise replace the exact inch
				// value.
				Width_edt.TextChanged -= PaperSize_TextChanged;
				Width_edt.Text = Dec_GetFineView(e, new Measurement { ValueUnit = Measurement.Unit.Inch, Value = widthInches, DPI = PaperDpi_spn.Value }.ConvertTo(e));
				Width_edt.TextChanged += PaperSize_TextChanged;

				Height_edt.TextChanged -= PaperSize_TextChanged;
				Height_edt.Text = Dec_GetFineView(e, new Measurement { ValueUnit = Measurement.Unit.Inch, Value = heightInches, DPI = PaperDpi_spn.Value }.ConvertTo(e));
				Height_edt.TextChanged += PaperSize_TextChanged;
			}
		}

		private void GetSizeValues()
		{
			if (PaperUnit_cbx.SelectedValue is Measurement.Unit e)
			{
				// Text that cannot be parsed leaves the previous inch value unchanged.
				if (decimal.TryParse(Width_edt.Text, out decimal width))
				{
					// Inch input is kept as it is; any other unit is converted with the current
					// DPI, which affects the result only for pixels.
					widthInches = width; if (e != Measurement.Unit.Inch) { var obj = new Measurement { ValueUnit = e, Value = widthInches, DPI = PaperDpi_spn.Value }; widthInches = obj.ConvertTo(Measurement.Unit.Inch); }
				}
				if (decimal.TryParse(Height_edt.Text, out decimal height))
				{
					heightInches = height; if (e != Measurement.Unit.Inch) { var obj = new Measurement { ValueUnit = e, Value = heightInches, DPI = PaperDpi_spn.Value }; heightInches = obj.ConvertTo(Measurement.Unit.Inch); }
				}
			}
		}
		/// <summary>
		/// Pixels and mm are rounded to whole numbers with midpoints away from zero, so 209.5 gives
		/// "210". Cm shows at most one decimal and inches at most two. Any other unit falls back to
		/// a whole number.
		/// </summary>
		private string Dec_GetFineView(Measurement.Unit unit, decimal value)
		{
			switch (unit)
			{
				case Measurement.Unit.Pixel:
					return ((int)Math.Round(value, MidpointRounding.AwayFromZero)).ToString();
				case Measurement.Unit.Millimeter:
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

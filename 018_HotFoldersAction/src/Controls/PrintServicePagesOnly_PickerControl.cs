/*
 * Edits one boolean entry through a single check box. The value is read with GetBool and written
 * with SetBool under the given section and name, and is false when absent. s_enabled holds the
 * value between INTERNAL_TO_DIALOG and DIALOG_TO_INTERNAL.
 */
using System.Windows;
using System.Windows.Controls;
using Utils;
using Utils.Controls;
using Utils.Localization;

namespace HotFolders.Action
{
	/// <summary>
	/// Only the service pages (cover and report pages) are printed, not the documents: [Interface]
	/// PrintServicePagesOnly, as Printer.LoadPrintSetting reads it.
	/// </summary>
	public class PrintServicePagesOnly_PickerControl : CustomDialogPickerBase
	{
		bool enabled, s_enabled;

		readonly CheckBox enabled_cbx = new CheckBox { Content = T._("Print only cover pages and/or report pages, without the documents") };

		public PrintServicePagesOnly_PickerControl()
		{
			Content = enabled_cbx;
		}

		/// <summary>
		/// The caller supplies both the section and the entry name, so nothing here fixes them.
		/// </summary>
		public override void Deserialize(IniFile ini, string section, string name) => enabled = ini.GetBool(section, name, false);

		public override void Serialize(IniFile ini, string section, string name) => ini.SetBool(section, name, enabled);

		public override void UpdateData(ActualData ad)
		{
			switch (ad)
			{
			case ActualData.DataToUi: enabled_cbx.IsChecked = enabled; break;
			case ActualData.INTERNAL_TO_DIALOG: s_enabled = enabled; break;
			case ActualData.DIALOG_TO_INTERNAL: enabled = s_enabled; break;
			// An unset (null) IsChecked is stored as false.
			case ActualData.GUI_TO_DIALOG: enabled = enabled_cbx.IsChecked == true; break;
			}
		}

		/// <summary>
		/// Shows "Yes" in bold when on and "No" in normal weight when off.
		/// </summary>
		public override string Title => enabled ? T._("Yes") : T._("No");

		public override FontWeight TitleFontWeight => enabled ? FontWeights.Bold : FontWeights.Normal;
	}
}

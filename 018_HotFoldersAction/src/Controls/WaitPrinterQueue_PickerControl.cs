/*
 * Edits a Tp_WaitPrinterQueue, an on/off flag with a job limit, through a check box and a number
 * box. Get and Set take only a section, so the name argument plays no part, and the keys inside
 * that section are whatever Tp_WaitPrinterQueue uses. wpq is never replaced, and the saved copy is
 * held as the two scalars s_enabled and s_jobNumber.
 */
using System.Windows;
using System.Windows.Controls;
using TaskProcessor.Communicator;
using Utils;
using Utils.Controls;
using Utils.Localization;

namespace HotFolders.Action
{
	/// <summary>
	/// Printing waits until the printer queue holds at most a number of jobs (Tp_WaitPrinterQueue).
	/// userData names the section the keys are in ("Settings", as the Print action reads them).
	/// </summary>
	public class WaitPrinterQueue_PickerControl : CustomDialogPickerBase
	{
		readonly Tp_WaitPrinterQueue wpq = new Tp_WaitPrinterQueue();
		bool s_enabled;
		int s_jobNumber;

		readonly CheckBox enabled_cbx = new CheckBox { Content = T._("Wait until the printer queue has at most") };
		readonly TextBox jobNumber_edt = new TextBox { MinWidth = 60, Margin = new Thickness(6, 0, 6, 0) };

		public WaitPrinterQueue_PickerControl()
		{
			var pnl = new StackPanel { Orientation = Orientation.Horizontal };
			pnl.Children.Add(enabled_cbx);
			pnl.Children.Add(jobNumber_edt);
			pnl.Children.Add(new TextBlock { Text = T._("job(s)"), VerticalAlignment = VerticalAlignment.Center });
			enabled_cbx.Checked += (s, e) => jobNumber_edt.IsEnabled = true;
			enabled_cbx.Unchecked += (s, e) => jobNumber_edt.IsEnabled = false;
			Content = pnl;
		}

		/// <summary>
		/// A string in userData replaces the section passed in, and anything else keeps that
		/// section.
		/// </summary>
		string SectionOf(string section) => userData as string ?? section;

		public override void Deserialize(IniFile ini, string section, string name) => wpq.Get(ini, SectionOf(section));

		public override void Serialize(IniFile ini, string section, string name) => wpq.Set(ini, SectionOf(section));

		public override void UpdateData(ActualData ad)
		{
			switch (ad)
			{
			case ActualData.DataToUi:
				enabled_cbx.IsChecked = wpq.enabled;
				// Set here as well, because assigning an unchanged IsChecked fires no Checked or
				// Unchecked handler.
				jobNumber_edt.IsEnabled = wpq.enabled;
				jobNumber_edt.Text = wpq.jobNumber.ToString();
				break;
			case ActualData.INTERNAL_TO_DIALOG:
				s_enabled = wpq.enabled;
				s_jobNumber = wpq.jobNumber;
				break;
			case ActualData.DIALOG_TO_INTERNAL:
				wpq.enabled = s_enabled;
				wpq.jobNumber = s_jobNumber;
				break;
			case ActualData.GUI_TO_DIALOG:
				wpq.enabled = enabled_cbx.IsChecked == true;
				// Zero is accepted (at most 0 jobs). Negative or non-numeric text keeps the
				// previous limit.
				if (int.TryParse(jobNumber_edt.Text, out int n) && n >= 0)
					wpq.jobNumber = n;
				break;
			}
		}

		/// <summary>
		/// Example: with the flag on and jobNumber 2, the title is "At most 2 job(s)" in bold.
		/// </summary>
		public override string Title => wpq.enabled ? string.Format(T._("At most {0} job(s)"), wpq.jobNumber) : T._("Do not wait");

		public override FontWeight TitleFontWeight => wpq.enabled ? FontWeights.Bold : FontWeights.Normal;
	}
}

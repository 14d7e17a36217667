/*
 * Edits a Tp_PostProcessCombinedFile through a check box, a folder box, a condition combo and one
 * limit box. ppcf is the working value that Deserialize and Serialize read and write. UpdateData
 * copies it to the controls (DataToUi), reads it back from them (GUI_TO_DIALOG), and keeps a copy
 * in s_ppcf (INTERNAL_TO_DIALOG) that DIALOG_TO_INTERNAL puts back. Title and TitleFontWeight
 * summarize ppcf for the picker.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using TaskProcessor.Communicator;
using Utils;
using Utils.Controls;
using Utils.Localization;

namespace HotFolders.Action
{
	/// <summary>
	/// What is done with a combined PDF ("Multipage: Append to existing PDF file") once it has too many
	/// pages or is too big: nothing, or moved to a folder (section "Settings.PostProcessCombinedFile",
	/// Tp_PostProcessCombinedFile).
	/// </summary>
	public class PostProcessCombinedFile_PickerControl : CustomDialogPickerBase
	{
		Tp_PostProcessCombinedFile ppcf = new Tp_PostProcessCombinedFile();
		Tp_PostProcessCombinedFile s_ppcf;

		readonly CheckBox move_cbx = new CheckBox { Content = T._("Move the combined file to folder") };
		readonly TextBox folder_edt = new TextBox { MinWidth = 260 };
		readonly ComboBox condition_cbx = new ComboBox { MinWidth = 260 };
		readonly TextBox limit_edt = new TextBox { MinWidth = 80 };

		public PostProcessCombinedFile_PickerControl()
		{
			// The item order fixes the mapping used in UpdateData: index 0 is ExceedMaxPages and
			// index 1 is ExceedMaxFileSize.
			condition_cbx.Items.Add(T._("when it has more pages than"));
			condition_cbx.Items.Add(T._("when it is bigger than (MB)"));
			var pnl = new StackPanel();
			pnl.Children.Add(move_cbx);
			folder_edt.Margin = new Thickness(0, 4, 0, 8);
			pnl.Children.Add(folder_edt);
			pnl.Children.Add(condition_cbx);
			pnl.Children.Add(new Border { Height = 4 });
			pnl.Children.Add(limit_edt);
			move_cbx.Checked += (s, e) => EnableFields();
			move_cbx.Unchecked += (s, e) => EnableFields();
			Content = pnl;
		}

		/// <summary>
		/// All three fields follow the check box, and an unset (null) IsChecked counts as
		/// unchecked.
		/// </summary>
		void EnableFields() => folder_edt.IsEnabled = condition_cbx.IsEnabled = limit_edt.IsEnabled = move_cbx.IsChecked == true;

		public override void Deserialize(IniFile ini, string section, string name) => ppcf.Get(ini, section, name);

		public override void Serialize(IniFile ini, string section, string name) => ppcf.Set(ini, section, name);

		public override void UpdateData(ActualData ad)
		{
			switch (ad)
			{
			case ActualData.DataToUi:
				move_cbx.IsChecked = ppcf.action == Tp_PostProcessCombinedFile.Action.Act_MoveFile;
				folder_edt.Text = ppcf.folder ?? "";
				condition_cbx.SelectedIndex = ppcf.condition == Tp_PostProcessCombinedFile.Condition.ExceedMaxFileSize ? 1 : 0;
				// The box shows only the limit of the chosen condition. The other limit stays in
				// ppcf untouched.
				limit_edt.Text = ppcf.condition == Tp_PostProcessCombinedFile.Condition.ExceedMaxFileSize ? ppcf.maxFileSize.ToString() : ppcf.maxPages.ToString();
				// Called directly because setting IsChecked to its current value raises no Checked
				// or Unchecked event.
				EnableFields();
				break;
			case ActualData.INTERNAL_TO_DIALOG:
				// A field-by-field copy, so later edits of ppcf leave this copy as it was.
				s_ppcf = new Tp_PostProcessCombinedFile { action = ppcf.action, condition = ppcf.condition, maxPages = ppcf.maxPages, maxFileSize = ppcf.maxFileSize, folder = ppcf.folder };
				break;
			case ActualData.DIALOG_TO_INTERNAL:
				if (s_ppcf != null)
					ppcf = s_ppcf;
				break;
			case ActualData.GUI_TO_DIALOG:
				ppcf.action = move_cbx.IsChecked == true ? Tp_PostProcessCombinedFile.Action.Act_MoveFile : Tp_PostProcessCombinedFile.Action.Act_None;
				ppcf.folder = folder_edt.Text;
				ppcf.condition = condition_cbx.SelectedIndex == 1 ? Tp_PostProcessCombinedFile.Condition.ExceedMaxFileSize : Tp_PostProcessCombinedFile.Condition.ExceedMaxPages;
				// Text that is not a whole number, or is zero or less, keeps the previous limit.
				// Example: "5000000000" stores int.MaxValue under the page condition, but is kept
				// as a long under the size condition.
				if (long.TryParse(limit_edt.Text, out long limit) && limit > 0)
				{
					if (ppcf.condition == Tp_PostProcessCombinedFile.Condition.ExceedMaxFileSize)
						ppcf.maxFileSize = limit;
					else
						ppcf.maxPages = (int)Math.Min(limit, int.MaxValue);
				}
				break;
			}
		}

		public override string Title
		{
			get
			{
				// Anything other than Act_MoveFile reads as "None", whatever folder or limit is
				// stored.
				if (ppcf.action != Tp_PostProcessCombinedFile.Action.Act_MoveFile)
					return T._("None");
				return ppcf.condition == Tp_PostProcessCombinedFile.Condition.ExceedMaxFileSize
					? string.Format(T._("Move to \"{0}\" when bigger than {1} MB"), ppcf.folder, ppcf.maxFileSize)
					: string.Format(T._("Move to \"{0}\" when more than {1} pages"), ppcf.folder, ppcf.maxPages);
			}
		}

		public override FontWeight TitleFontWeight => ppcf.action == Tp_PostProcessCombinedFile.Action.Act_MoveFile ? FontWeights.Bold : FontWeights.Normal;
	}
}

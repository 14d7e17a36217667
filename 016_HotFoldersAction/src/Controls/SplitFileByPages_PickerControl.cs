/*
 * Edits a Tp_SplitFileByPages through a mode combo, a pages-per-file box and a keyword box, and
 * each box is enabled only for its own mode. When userData holds a Tp_SplitFileByPages,
 * Deserialize makes it the edited object, so the caller sees every change in place. UpdateData
 * loads the controls, stores a copy in s_split, restores that copy field by field, or reads the
 * controls back. Title and TitleFontWeight summarize the current mode.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TaskProcessor.Communicator;
using Utils;
using Utils.Controls;
using Utils.Localization;

namespace HotFolders.Action
{
	/// <summary>
	/// How the PDF is split (section "OutFormat_Pdf.Split", Tp_SplitFileByPages): by page, every n pages,
	/// at a keyword, at a barcode or at blank pages. userData is the Tp_SplitFileByPages edited.
	/// </summary>
	public class SplitFileByPages_PickerControl : CustomDialogPickerBase
	{
		Tp_SplitFileByPages split = new Tp_SplitFileByPages();
		Tp_SplitFileByPages s_split;

		readonly ComboBox mode_cbx = new ComboBox { DisplayMemberPath = "Item1", MinWidth = 220 };
		readonly TextBox step_edt = new TextBox { MinWidth = 80 };
		readonly TextBox keyword_edt = new TextBox { MinWidth = 220 };

		public SplitFileByPages_PickerControl()
		{
			// Each item is a (name, mode) pair. DisplayMemberPath "Item1" shows the name, and
			// SelectedMode reads Item2.
			foreach (var m in new[] { SplitMode.ByPage, SplitMode.ByPageInterval, SplitMode.ByKeyword, SplitMode.ByBarcode, SplitMode.ByBlankPages })
				mode_cbx.Items.Add(Tuple.Create(NameOf(m), m));
			var pnl = new StackPanel();
			pnl.Children.Add(new TextBlock { Text = T._("Split the file by"), Margin = new Thickness(0, 0, 0, 4) });
			pnl.Children.Add(mode_cbx);
			pnl.Children.Add(new TextBlock { Text = T._("Pages per file"), Margin = new Thickness(0, 8, 0, 4) });
			pnl.Children.Add(step_edt);
			pnl.Children.Add(new TextBlock { Text = T._("Keyword"), Margin = new Thickness(0, 8, 0, 4) });
			pnl.Children.Add(keyword_edt);
			mode_cbx.SelectionChanged += (s, e) => EnableFields();
			Content = pnl;
		}

		static string NameOf(SplitMode m)
		{
			switch (m)
			{
			case SplitMode.ByPage: return T._("Each page");
			case SplitMode.ByPageInterval: return T._("Number of pages");
			case SplitMode.ByKeyword: return T._("Keyword");
			case SplitMode.ByBarcode: return T._("Barcode");
			case SplitMode.ByBlankPages: return T._("Blank pages");
			default: return m.ToString();
			}
		}

		/// <summary>
		/// With nothing selected, for example when split.mode matches no item, this falls back to
		/// ByPage.
		/// </summary>
		SplitMode SelectedMode => (mode_cbx.SelectedItem as Tuple<string, SplitMode>)?.Item2 ?? SplitMode.ByPage;

		void EnableFields()
		{
			step_edt.IsEnabled = SelectedMode == SplitMode.ByPageInterval;
			keyword_edt.IsEnabled = SelectedMode == SplitMode.ByKeyword;
		}

		public override void Deserialize(IniFile ini, string section, string name)
		{
			if (userData is Tp_SplitFileByPages s)
				split = s;
			split.Get(ini, section, name);
		}

		public override void Serialize(IniFile ini, string section, string name) => split.Set(ini, section, name);

		public override void UpdateData(ActualData ad)
		{
			switch (ad)
			{
			case ActualData.DataToUi:
				// FirstOrDefault yields null for a mode missing from the list, which clears the
				// selection.
				mode_cbx.SelectedItem = mode_cbx.Items.Cast<Tuple<string, SplitMode>>().FirstOrDefault(t => t.Item2 == split.mode);
				step_edt.Text = split.splitStep.ToString();
				keyword_edt.Text = split.keyword ?? "";
				// Called directly because selecting the item that is already selected raises no
				// SelectionChanged.
				EnableFields();
				break;
			case ActualData.INTERNAL_TO_DIALOG:
				// ToList copies enabledBarcodeIds, so edits to split's list do not reach the copy.
				s_split = new Tp_SplitFileByPages { mode = split.mode, splitStep = split.splitStep, keyword = split.keyword, enabledBarcodeIds = split.enabledBarcodeIds.ToList() };
				break;
			case ActualData.DIALOG_TO_INTERNAL:
				if (s_split != null)
				{
					// Fields are copied instead of split being replaced, so an object taken from
					// userData keeps its identity.
					split.mode = s_split.mode;
					split.splitStep = s_split.splitStep;
					split.keyword = s_split.keyword;
					split.enabledBarcodeIds = s_split.enabledBarcodeIds;
				}
				break;
			case ActualData.GUI_TO_DIALOG:
				split.mode = SelectedMode;
				// A step that is not a positive whole number keeps the previous one. The keyword
				// is taken even while its box is disabled, and enabledBarcodeIds is not changed
				// here.
				if (int.TryParse(step_edt.Text, out int step) && step > 0)
					split.splitStep = step;
				split.keyword = keyword_edt.Text;
				break;
			}
		}

		public override string Title
		{
			get
			{
				switch (split.mode)
				{
				case SplitMode.ByPageInterval: return string.Format(T._("Every {0} pages"), split.splitStep);
				case SplitMode.ByKeyword: return string.Format(T._("Keyword \"{0}\""), split.keyword);
				default: return NameOf(split.mode);
				}
			}
		}

		/// <summary>
		/// Every mode except the plain per-page split is shown in bold.
		/// </summary>
		public override FontWeight TitleFontWeight => split.mode != SplitMode.ByPage ? FontWeights.Bold : FontWeights.Normal;
	}
}

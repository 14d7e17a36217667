/*
 * Edits two timeouts that share one entry, with one spinner for each. All values live in a Data
 * object in userData. D returns that object, creating and storing an empty one when userData holds
 * no Data, so every member works on the same instance. Deserialize reads indexes 0 and 1 of the
 * entry using the Data defaults, Serialize writes them back, and UpdateData moves them between
 * Data, the spinners and the s_t1/s_t2 copy.
 */
using System.Windows;
using System.Windows.Controls;
using Utils;
using Utils.Controls;
using Utils.Localization;

namespace HotFolders.Controls
{
	/// <summary>
	/// The task processor's two timeouts in minutes, one "Timeout" entry: index 0 the response
	/// timeout, index 1 the task processing timeout (SerializableSettings.Get reads them so). The
	/// values and their defaults come in as userData (Data).
	/// </summary>
	public class Timeout_PickerControl : CustomDialogPickerBase
	{
		public class Data
		{
			public decimal t1, t2;
			public decimal def_response, def_task;
		}

		decimal s_t1, s_t2;
		/// <summary>
		/// Both spinners allow 1 to 1440 minutes, which is at most one day.
		/// </summary>
		readonly DecimalUpDown t1_spn = new DecimalUpDown { Minimum = 1, Maximum = 1440, MinWidth = 80 };
		readonly DecimalUpDown t2_spn = new DecimalUpDown { Minimum = 1, Maximum = 1440, MinWidth = 80 };

		/// <summary>
		/// A Data created here has def_response and def_task at 0, and those are the defaults
		/// Deserialize then passes.
		/// </summary>
		Data D => userData as Data ?? (Data)(userData = new Data());

		public Timeout_PickerControl()
		{
			var grd = new Grid();
			grd.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			grd.ColumnDefinitions.Add(new ColumnDefinition());
			// Each call appends one auto-height row, with the label in column 0 and the spinner in
			// column 1.
			void AddRow(string label, DecimalUpDown spn)
			{
				int row = grd.RowDefinitions.Count;
				grd.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
				var txt = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 3, 8, 3) };
				Grid.SetRow(txt, row);
				Grid.SetRow(spn, row);
				Grid.SetColumn(spn, 1);
				grd.Children.Add(txt);
				grd.Children.Add(spn);
			}
			AddRow(T._("Response timeout, minutes"), t1_spn);
			AddRow(T._("Task processing timeout, minutes"), t2_spn);
			Content = grd;
		}

		public override void Deserialize(IniFile ini, string section, string name)
		{
			D.t1 = ini.GetFloat(section, name, D.def_response, 0);
			D.t2 = ini.GetFloat(section, name, D.def_task, 1);
		}

		public override void Serialize(IniFile ini, string section, string name)
		{
			ini.SetFloat(section, name, D.t1, 0);
			ini.SetFloat(section, name, D.t2, 1);
		}

		public override void UpdateData(ActualData ad)
		{
			switch (ad)
			{
			case ActualData.DataToUi:
				t1_spn.Value = D.t1;
				t2_spn.Value = D.t2;
				break;
			case ActualData.INTERNAL_TO_DIALOG:
				s_t1 = D.t1;
				s_t2 = D.t2;
				break;
			case ActualData.DIALOG_TO_INTERNAL:
				D.t1 = s_t1;
				D.t2 = s_t2;
				break;
			case ActualData.GUI_TO_DIALOG:
				D.t1 = t1_spn.Value;
				D.t2 = t2_spn.Value;
				break;
			}
		}

		public override string Title => string.Format(T._("Response {0} min, task {1} min"), D.t1, D.t2);

		/// <summary>
		/// Bold when either timeout differs from its default. Example: with defaults 5 and 60 and
		/// t1 = 10, the title is a bold "Response 10 min, task 60 min".
		/// </summary>
		public override FontWeight TitleFontWeight => D.t1 != D.def_response || D.t2 != D.def_task ? FontWeights.Bold : FontWeights.Normal;
	}
}

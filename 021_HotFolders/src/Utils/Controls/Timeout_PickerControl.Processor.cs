using System.Windows;
using System.Windows.Controls;
using Utils;
using Utils.Controls;
using Utils.Localization;

namespace HotFolders.Controls
{
	/// <summary>
	/// The picker of the "Timeout" entry of the settings editor (SerializableSettings.Get_PIL): the
	/// response timeout (index 0) and the task processing timeout (index 1), in minutes.
	/// </summary>
	public class Timeout_PickerControl : CustomDialogPickerBase
	{
		public class Data
		{
			public decimal t1, t2;
			public int def_response, def_task;
		}

		Data d => userData as Data;
		decimal s_t1, s_t2;

		readonly DecimalUpDown t1_ud = new DecimalUpDown { Minimum = 0, Increment = 0.5m, MinWidth = 80 };
		readonly DecimalUpDown t2_ud = new DecimalUpDown { Minimum = 0, Increment = 0.5m, MinWidth = 80 };

		public Timeout_PickerControl()
		{
			var panel = new StackPanel();
			panel.Children.Add(new TextBlock { Text = T._("Response timeout (minutes)") });
			panel.Children.Add(t1_ud);
			panel.Children.Add(new TextBlock { Text = T._("Task processing timeout (minutes)"), Margin = new Thickness(0, 8, 0, 0) });
			panel.Children.Add(t2_ud);
			Content = panel;
		}

		public override void Deserialize(IniFile ini, string section, string name)
		{
			d.t1 = ini.GetFloat(section, name, d.def_response, 0);
			d.t2 = ini.GetFloat(section, name, d.def_task, 1);
		}

		public override void Serialize(IniFile ini, string section, string name)
		{
			ini.SetFloat(section, name, d.t1, 0);
			ini.SetFloat(section, name, d.t2, 1);
		}

		public override void UpdateData(ActualData ad)
		{
			switch (ad)
			{
				case ActualData.DataToUi:			t1_ud.Value = d.t1; t2_ud.Value = d.t2; break;
				case ActualData.INTERNAL_TO_DIALOG:	s_t1 = d.t1; s_t2 = d.t2; break;
				case ActualData.DIALOG_TO_INTERNAL:	d.t1 = s_t1; d.t2 = s_t2; break;
				case ActualData.GUI_TO_DIALOG:		d.t1 = t1_ud.Value; d.t2 = t2_ud.Value; break;
			}
		}

		public override string Title => $"{d.t1} / {d.t2} " + T._("min");

		public override FontWeight TitleFontWeight => d.t1 != d.def_response || d.t2 != d.def_task ? FontWeights.Bold : FontWeights.Normal;
	}
}

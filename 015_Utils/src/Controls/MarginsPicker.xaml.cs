using System.Windows.Controls;
using Utils.Localization;

namespace Utils.Controls
{
	/// <summary>
	/// Four margins (left, top, right, bottom). RefreshData shows the margins of an object with the
	/// decimal fields left, top, right and bottom (the client's Tp_Margins, which this library does
	/// not know); Data writes the edited values back into that object and returns it.
	/// </summary>
	public partial class MarginsPicker : UserControl
	{
		dynamic data;

		public MarginsPicker()
		{
			InitializeComponent();
			Left_txt.Text = T._("Left:");
			Top_txt.Text = T._("Top:");
			Right_txt.Text = T._("Right:");
			Bottom_txt.Text = T._("Bottom:");
		}

		public void RefreshData(dynamic margins)
		{
			data = margins;
			Left_spn.Value = margins.left;
			Top_spn.Value = margins.top;
			Right_spn.Value = margins.right;
			Bottom_spn.Value = margins.bottom;
		}

		public dynamic Data
		{
			get
			{
				if (data != null)
				{
					data.left = Left_spn.Value;
					data.top = Top_spn.Value;
					data.right = Right_spn.Value;
					data.bottom = Bottom_spn.Value;
				}
				return data;
			}
		}
	}
}

using System.Windows.Controls;

namespace Utils.Controls
{
	/// <summary>
	/// A small flat button; with no content of its own it shows "…" (the "more" button of the
	/// settings dialogs).
	/// </summary>
	public class IconButton : Button
	{
		public IconButton()
		{
			Content = "\u2026";
			MinWidth = 24;
			Padding = new System.Windows.Thickness(4, 0, 4, 0);
		}
	}

	/// <summary>A plain command button of the watermark pages ("Redraw").</summary>
	public class ImageButton : Button
	{
		public ImageButton()
		{
			Padding = new System.Windows.Thickness(6, 2, 6, 2);
		}
	}
}

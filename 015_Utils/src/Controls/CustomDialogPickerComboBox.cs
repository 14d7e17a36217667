using System;
using System.Windows;
using System.Windows.Controls;
using Utils.Localization;

namespace Utils.Controls
{
	/// <summary>
	/// A one-line box that shows the value of a picker dialog (Dialog.Title, in
	/// Dialog.TitleFontWeight) and opens the dialog from its button or a click on the value; OK in
	/// the dialog raises ValueChanged. The dialog is a SublistSelection_PickerControl unless another
	/// is set.
	/// </summary>
	public class CustomDialogPickerComboBox : UserControl
	{
		readonly TextBlock title_txt = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(4, 0, 4, 0) };

		/// <summary>The dialog whose value is shown and edited.</summary>
		public CustomDialogPickerBase Dialog { get; set; } = new SublistSelection_PickerControl();

		/// <summary>The dialog was closed with OK.</summary>
		public event EventHandler ValueChanged;

		public CustomDialogPickerComboBox()
		{
			var pick_btn = new Button { Content = "...", MinWidth = 24, Margin = new Thickness(2, 0, 0, 0) };
			pick_btn.Click += (s, e) => Pick();
			var value_brd = new Border { BorderBrush = SystemColors.ControlDarkBrush, BorderThickness = new Thickness(1), Background = SystemColors.WindowBrush, Child = title_txt, MinHeight = 22 };
			value_brd.MouseLeftButtonUp += (s, e) => Pick();
			var panel = new DockPanel();
			DockPanel.SetDock(pick_btn, Dock.Right);
			panel.Children.Add(pick_btn);
			panel.Children.Add(value_brd);
			Content = panel;
			Loaded += (s, e) => RefreshGUI();
		}

		/// <summary>Shows the dialog's value again.</summary>
		public void RefreshGUI()
		{
			title_txt.Text = Dialog?.Title ?? "";
			title_txt.FontWeight = Dialog?.TitleFontWeight ?? FontWeights.Normal;
		}

		void Pick()
		{
			if (Dialog == null || !Dialog.ShowDialog(Window.GetWindow(this), T._("Select")))
				return;
			RefreshGUI();
			ValueChanged?.Invoke(this, EventArgs.Empty);
		}
	}
}

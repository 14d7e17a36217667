using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Utils.Localization;

namespace Utils.Controls
{
	/// <summary>
	/// Picks a sublist of items: the available ones on the left, the selected ones (in order) on the
	/// right. The lists come from and go back to userData (an ISublistData) through
	/// TryGetFromUserData / TrySetToUserData.
	/// </summary>
	public class SublistSelection_PickerControl : CustomDialogPickerBase
	{
		public List<Tuple<string, object>> available = new List<Tuple<string, object>>();
		public List<Tuple<string, object>> selected = new List<Tuple<string, object>>();

		List<Tuple<string, object>> s_available, s_selected;

		readonly ListBox available_lbx = new ListBox { SelectionMode = SelectionMode.Extended, DisplayMemberPath = "Item1", MinWidth = 200, Height = 220 };
		readonly ListBox selected_lbx = new ListBox { SelectionMode = SelectionMode.Extended, DisplayMemberPath = "Item1", MinWidth = 200, Height = 220 };

		public SublistSelection_PickerControl()
		{
			var grid = new Grid();
			grid.ColumnDefinitions.Add(new ColumnDefinition());
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			grid.ColumnDefinitions.Add(new ColumnDefinition());
			grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			grid.RowDefinitions.Add(new RowDefinition());
			AddAt(grid, new TextBlock { Text = T._("Available"), Margin = new Thickness(0, 0, 0, 4) }, 0, 0);
			AddAt(grid, new TextBlock { Text = T._("Selected"), Margin = new Thickness(0, 0, 0, 4) }, 0, 2);
			AddAt(grid, available_lbx, 1, 0);
			AddAt(grid, selected_lbx, 1, 2);

			var buttons = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0) };
			buttons.Children.Add(NewButton(">", (s, e) => MoveSelected(available_lbx, selected_lbx)));
			buttons.Children.Add(NewButton("<", (s, e) => MoveSelected(selected_lbx, available_lbx)));
			buttons.Children.Add(NewButton(T._("Up"), (s, e) => MoveInSelected(-1)));
			buttons.Children.Add(NewButton(T._("Down"), (s, e) => MoveInSelected(1)));
			AddAt(grid, buttons, 1, 1);
			available_lbx.MouseDoubleClick += (s, e) => MoveSelected(available_lbx, selected_lbx);
			selected_lbx.MouseDoubleClick += (s, e) => MoveSelected(selected_lbx, available_lbx);
			Content = grid;
		}

		static void AddAt(Grid grid, UIElement e, int row, int column)
		{
			Grid.SetRow(e, row);
			Grid.SetColumn(e, column);
			grid.Children.Add(e);
		}

		static Button NewButton(string text, RoutedEventHandler click)
		{
			var b = new Button { Content = text, MinWidth = 60, Margin = new Thickness(0, 2, 0, 2) };
			b.Click += click;
			return b;
		}

		static void MoveSelected(ListBox from, ListBox to)
		{
			foreach (var item in from.SelectedItems.Cast<object>().ToList())
			{
				from.Items.Remove(item);
				to.Items.Add(item);
			}
		}

		void MoveInSelected(int step)
		{
			int i = selected_lbx.SelectedIndex;
			if (i < 0 || i + step < 0 || i + step >= selected_lbx.Items.Count)
				return;
			var item = selected_lbx.Items[i];
			selected_lbx.Items.RemoveAt(i);
			selected_lbx.Items.Insert(i + step, item);
			selected_lbx.SelectedIndex = i + step;
		}

		/// <summary> Copies the lists of userData into the dialog; false when userData holds none. </summary>
		public bool TryGetFromUserData()
		{
			if (!(userData is ISublistData d))
				return false;
			available = new List<Tuple<string, object>>(d.Available);
			selected = new List<Tuple<string, object>>(d.Selected);
			UpdateData(ActualData.DataToUi);
			return true;
		}

		/// <summary> Copies the dialog's lists into those of userData; false when userData holds none. </summary>
		public bool TrySetToUserData()
		{
			if (!(userData is ISublistData d))
				return false;
			d.Available.Clear();
			d.Available.AddRange(available);
			d.Selected.Clear();
			d.Selected.AddRange(selected);
			return true;
		}

		public override void UpdateData(ActualData ad)
		{
			switch (ad)
			{
			case ActualData.DataToUi:
				Fill(available_lbx, available);
				Fill(selected_lbx, selected);
				break;
			case ActualData.INTERNAL_TO_DIALOG:
				s_available = new List<Tuple<string, object>>(available);
				s_selected = new List<Tuple<string, object>>(selected);
				break;
			case ActualData.DIALOG_TO_INTERNAL:
				available = s_available ?? available;
				selected = s_selected ?? selected;
				break;
			case ActualData.GUI_TO_DIALOG:
				available = available_lbx.Items.Cast<Tuple<string, object>>().ToList();
				selected = selected_lbx.Items.Cast<Tuple<string, object>>().ToList();
				break;
			}
		}

		static void Fill(ListBox lbx, List<Tuple<string, object>> items)
		{
			lbx.Items.Clear();
			foreach (var i in items)
				lbx.Items.Add(i);
		}

		public override string Title => selected.Count == 0 ? T._("None") : string.Join(", ", selected.Select(s => s.Item1));

		public override FontWeight TitleFontWeight => selected.Count == 0 ? FontWeights.Normal : FontWeights.Bold;
	}
}

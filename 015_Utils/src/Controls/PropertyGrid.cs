using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Utils.Localization;

namespace Utils.Controls
{
	/// <summary>
	/// The extended settings view of an action: the rows of a PropertyItemList, by group, a title and
	/// an editor each, with a search box over the titles. ToIni writes the edited values back.
	/// </summary>
	public class PropertyGrid : UserControl
	{
		readonly TextBox search_edt = new TextBox { Margin = new Thickness(0, 0, 0, 6) };
		readonly StackPanel groups_pnl = new StackPanel();
		readonly List<Row> rows = new List<Row>();
		PropertyItemList list;

		class Row
		{
			public ItemBase item;
			public FrameworkElement title, editor;
			public Expander group;
		}

		public PropertyGrid()
		{
			var root = new DockPanel();
			var search = new DockPanel();
			search.Children.Add(new TextBlock { Text = T._("Search:"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 6) });
			search.Children.Add(search_edt);
			DockPanel.SetDock(search, Dock.Top);
			root.Children.Add(search);
			Grid.SetIsSharedSizeScope(groups_pnl, true);
			root.Children.Add(new ScrollViewer { Content = groups_pnl, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
			search_edt.TextChanged += (s, e) => ApplySearch();
			Content = root;
		}

		public bool ShowSearchPanel
		{
			get => ((FrameworkElement)search_edt.Parent).Visibility == Visibility.Visible;
			set => ((FrameworkElement)search_edt.Parent).Visibility = value ? Visibility.Visible : Visibility.Collapsed;
		}

		/// <summary> Shows the rows of list (replacing the previous ones). </summary>
		public void FromList(PropertyItemList list)
		{
			this.list = list;
			rows.Clear();
			groups_pnl.Children.Clear();
			var grids = new Dictionary<string, Grid>();
			foreach (var item in list)
			{
				if (!grids.TryGetValue(item.Group, out var grid))
				{
					grid = new Grid { Margin = new Thickness(4, 2, 0, 6) };
					grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, SharedSizeGroup = "Title" });
					grid.ColumnDefinitions.Add(new ColumnDefinition());
					groups_pnl.Children.Add(new Expander
					{
						// Rows added without a group stand under "General".
						Header = new TextBlock { Text = item.Group.Length > 0 ? item.Group : T._("General"), FontWeight = FontWeights.Bold },
						IsExpanded = true,
						Content = grid,
					});
					grids[item.Group] = grid;
				}
				AddRow(grid, item);
			}
			ApplySearch();
		}

		/// <summary> Writes the values of all rows into ini. </summary>
		public void ToIni(IniFile ini)
		{
			if (list == null)
				return;
			foreach (var item in list)
				item.ToIni(ini);
		}

		void AddRow(Grid grid, ItemBase item)
		{
			grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			int r = grid.RowDefinitions.Count - 1;
			var row = new Row { item = item, group = (Expander)grid.Parent };
			if (item is SeparatorItem)
			{
				row.editor = new Separator { Margin = new Thickness(0, 4, 0, 4) };
				Grid.SetColumnSpan(row.editor, 2);
			}
			else
			{
				var title = new TextBlock { Text = item.Title, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 2, 12, 2), TextWrapping = TextWrapping.Wrap, MaxWidth = 320 };
				if (!item.HelpTooltip.IsNullOrEmpty())
					title.ToolTip = item.HelpTooltip;
				row.title = title;
				row.editor = PropertyGridEditors.Create(item, this);
				row.editor.Margin = new Thickness(0, 2, 0, 2);
				Grid.SetColumn(row.editor, 1);
				Grid.SetRow(title, r);
				grid.Children.Add(title);
				void MarkDefault() => title.FontWeight = item.IsDefault ? FontWeights.Normal : FontWeights.Bold;
				item.Changed += MarkDefault;
				MarkDefault();
			}
			Grid.SetRow(row.editor, r);
			grid.Children.Add(row.editor);
			rows.Add(row);
		}

		void ApplySearch()
		{
			var text = search_edt.Text.Trim();
			foreach (var row in rows)
			{
				bool visible = text.Length == 0 || (row.item.Title ?? "").IndexOf(text, StringComparison.CurrentCultureIgnoreCase) >= 0;
				var v = visible ? Visibility.Visible : Visibility.Collapsed;
				if (row.title != null)
					row.title.Visibility = v;
				row.editor.Visibility = v;
			}
			foreach (var group in rows.Select(r => r.group).Distinct())
			{
				group.Visibility = rows.Any(r => r.group == group && r.title != null && r.title.Visibility == Visibility.Visible)
					? Visibility.Visible : Visibility.Collapsed;
			}
		}
	}
}

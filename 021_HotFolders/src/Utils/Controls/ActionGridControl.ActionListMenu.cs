using System;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using Utils.Localization;

namespace Utils.Controls
{
	public partial class ActionGridControl
	{
		/// <summary>
		/// The menu of an arrow or an add-new button: the loaded actions by menu group (actions
		/// with a subgroup name share a submenu while EnableMenuSubgroup is set), then Paste. A
		/// choice inserts at the clicked arrow's position, or before the add-new button (-1).
		/// </summary>
		private void ShowActionListMenu(GridItemBase at)
		{
			int insertAt = at.XPos();
			var menu = new ContextMenu { PlacementTarget = at };
			MenuItem NewItem(string header, object image) =>
				new MenuItem { Header = header, Icon = image is ImageSource src ? new Image { Source = src, Width = 16, Height = 16 } : null };

			foreach (var group in this.hfCore.Actions.GroupBy(a => a.MenuGroup ?? "").OrderBy(g => g.Key, StringComparer.Ordinal))
			{
				if (menu.Items.Count > 0)
					menu.Items.Add(new Separator());
				foreach (var hfa in group)
				{
					var mi = NewItem(hfa.Description, hfa.Image);
					mi.Tag = Tuple.Create(at.Row, hfa, insertAt);
					mi.Click += this.OnContextMenuItemSelected;
					ItemsControl parent = menu;
					if (hfa.EnableMenuSubgroup && !hfa.MenuSubgroupName.IsNullOrEmpty())
					{
						parent = menu.Items.OfType<MenuItem>().FirstOrDefault(x => x.Tag as string == hfa.MenuSubgroupName);
						if (parent == null)
						{
							var sub = NewItem(hfa.MenuSubgroupName, hfa.SubgroupImage);
							sub.Tag = hfa.MenuSubgroupName;
							menu.Items.Add(sub);
							parent = sub;
						}
					}
					parent.Items.Add(mi);
				}
			}
			menu.Items.Add(new Separator());
			var paste = NewItem(T._("Paste"), null);
			paste.Tag = Tuple.Create(at.Row, insertAt);
			paste.IsEnabled = this.CanPaste();
			paste.Click += this.OnContextMenuItemPaste;
			menu.Items.Add(paste);
			menu.IsOpen = true;
		}
	}
}

using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Utils.Controls
{
	/// <summary>
	/// A drop-down list of check boxes, one per entry of ItemsSource (name → value). SelectedItems
	/// holds the checked entries; checking changes that dictionary itself (and updates a binding
	/// of it). The box shows the checked names; Refresh shows SelectedItems again after it was
	/// changed from outside.
	/// </summary>
	public partial class MultiSelectComboBox : UserControl
	{
		public static readonly DependencyProperty SelectedItemsProperty = DependencyProperty.Register(
			nameof(SelectedItems), typeof(Dictionary<string, object>), typeof(MultiSelectComboBox),
			new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
				(d, e) => ((MultiSelectComboBox)d).Refresh()));

		public Dictionary<string, object> SelectedItems
		{
			get => (Dictionary<string, object>)GetValue(SelectedItemsProperty);
			set => SetValue(SelectedItemsProperty, value);
		}

		Dictionary<string, object> itemsSource;

		/// <summary>The entries offered, name → value.</summary>
		public Dictionary<string, object> ItemsSource
		{
			get => itemsSource;
			set
			{
				itemsSource = value;
				Items_pnl.Children.Clear();
				foreach (var kv in value ?? new Dictionary<string, object>())
				{
					var cb = new CheckBox { Content = kv.Key, Tag = kv.Key, Margin = new Thickness(2) };
					cb.Checked += CheckBox_Changed;
					cb.Unchecked += CheckBox_Changed;
					Items_pnl.Children.Add(cb);
				}
				Refresh();
			}
		}

		bool refreshing;

		public MultiSelectComboBox()
		{
			InitializeComponent();
		}

		/// <summary>Checks the boxes of SelectedItems and shows their names.</summary>
		public void Refresh()
		{
			refreshing = true;
			var selected = SelectedItems;
			foreach (var cb in Items_pnl.Children.OfType<CheckBox>())
				cb.IsChecked = selected != null && selected.ContainsKey((string)cb.Tag);
			refreshing = false;
			Selected_txt.Text = selected == null ? "" : string.Join(", ", selected.Keys);
			Drop_btn.ToolTip = Selected_txt.Text.Length == 0 ? null : Selected_txt.Text;
		}

		void CheckBox_Changed(object sender, RoutedEventArgs e)
		{
			if (refreshing)
				return;
			var cb = (CheckBox)sender;
			var key = (string)cb.Tag;
			var selected = SelectedItems;
			if (selected == null)
				SetCurrentValue(SelectedItemsProperty, selected = new Dictionary<string, object>());
			if (cb.IsChecked == true)
				selected[key] = itemsSource[key];
			else
				selected.Remove(key);
			GetBindingExpression(SelectedItemsProperty)?.UpdateSource();
			Refresh();
		}
	}
}

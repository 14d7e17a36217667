/*
 * Shows one swatch item per named WPF colour and keeps SelectedColor and the selected item in step
 * in both directions. Setting SelectedColor selects the item whose Tag holds that colour. Picking
 * an item writes its colour back with SetCurrentValue, so bindings on the property stay in place.
 */
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Utils.Controls
{
	/// <summary>
	/// A drop-down of colour swatches (the named colours of System.Windows.Media.Colors, name as
	/// tooltip); SelectedColor is the chosen colour. A colour that is not in the list is added to it.
	/// </summary>
	public class ColorsPicker : ComboBox
	{
		public static readonly DependencyProperty SelectedColorProperty = DependencyProperty.Register(
			nameof(SelectedColor), typeof(Color), typeof(ColorsPicker),
			new FrameworkPropertyMetadata(Colors.Black, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
				(d, e) => ((ColorsPicker)d).SelectColor((Color)e.NewValue)));

		public Color SelectedColor
		{
			get => (Color)GetValue(SelectedColorProperty);
			set => SetValue(SelectedColorProperty, value);
		}

		public ColorsPicker()
		{
			foreach (var p in typeof(Colors).GetProperties(BindingFlags.Public | BindingFlags.Static))
				Items.Add(Swatch((Color)p.GetValue(null), p.Name));
			// The change callback does not run for the default Black, so the initial selection is
			// made here.
			SelectColor(SelectedColor);
		}

		static ComboBoxItem Swatch(Color c, string name)
		{
			return new ComboBoxItem
			{
				Tag = c,
				ToolTip = name,
				Content = new Rectangle { Fill = new SolidColorBrush(c), Stroke = Brushes.Gray, Height = 14, MinWidth = 24, HorizontalAlignment = HorizontalAlignment.Stretch },
				HorizontalContentAlignment = HorizontalAlignment.Stretch,
			};
		}

		void SelectColor(Color c)
		{
			// When two names share a value, the first matching item is taken. An unknown colour
			// becomes a new item labelled with its hex text, such as #FF123456.
			var item = Items.OfType<ComboBoxItem>().FirstOrDefault(x => (Color)x.Tag == c);
			if (item == null)
				Items.Add(item = Swatch(c, c.ToString()));
			SelectedItem = item;
		}

		protected override void OnSelectionChanged(SelectionChangedEventArgs e)
		{
			base.OnSelectionChanged(e);
			// The inequality check ends the round trip when SelectColor itself changed the
			// selection.
			if (SelectedItem is ComboBoxItem item && (Color)item.Tag != SelectedColor)
				SetCurrentValue(SelectedColorProperty, (Color)item.Tag);
		}
	}
}

using System.Windows;
using System.Windows.Controls;

namespace Utils.Controls
{
	/// <summary>
	/// A running progress bar over a shade that covers the content while IsBusy (the default);
	/// callers also show and hide it through Visibility.
	/// </summary>
	public class BusyIndicator : ContentControl
	{
		public static readonly DependencyProperty IsBusyProperty = DependencyProperty.Register(
			nameof(IsBusy), typeof(bool), typeof(BusyIndicator), new PropertyMetadata(true));

		public bool IsBusy
		{
			get => (bool)GetValue(IsBusyProperty);
			set => SetValue(IsBusyProperty, value);
		}

		public BusyIndicator()
		{
			Template = Templates.Get<ControlTemplate>(nameof(BusyIndicator));
		}
	}
}

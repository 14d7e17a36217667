using System.Windows;
using System.Windows.Controls;

namespace Utils.Controls
{
	/// <summary>
	/// Templates of the controls that are written in code (Templates.xaml), loaded once.
	/// </summary>
	public partial class Templates : ResourceDictionary
	{
		static Templates instance;

		public Templates()
		{
			InitializeComponent();
		}

		internal static T Get<T>(string key) where T : class
		{
			if (instance == null)
				instance = new Templates();
			return instance[key] as T;
		}

		void CloseTab_Click(object sender, RoutedEventArgs e)
		{
			var ti = Func.FindVisualAncestor(sender as DependencyObject, x => x is TabItem) as TabItem;
			if (ti != null && ItemsControl.ItemsControlFromItemContainer(ti) is TabControl tc)
				tc.Items.Remove(ti);
		}
	}
}

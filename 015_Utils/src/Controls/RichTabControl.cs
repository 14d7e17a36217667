using System.Windows;
using System.Windows.Controls;

namespace Utils.Controls
{
	/// <summary>
	/// A tab control whose tabs can be added (the button AddNewItem_btn after the tabs, or
	/// AddNewTab) and closed (the cross in each tab header). The new tab comes from OnFillNewTab;
	/// false (or no tab) adds nothing.
	/// </summary>
	public class RichTabControl : TabControl
	{
		public delegate bool FillNewTab(out TabItem ti);

		/// <summary>Makes the tab to add; false adds none.</summary>
		public FillNewTab OnFillNewTab;

		Button addNewItem_btn;

		public RichTabControl()
		{
			Template = Templates.Get<ControlTemplate>(nameof(RichTabControl));
			var tabStyle = new Style(typeof(TabItem));
			tabStyle.Setters.Add(new Setter(HeaderedContentControl.HeaderTemplateProperty, Templates.Get<DataTemplate>("RichTabControl_Header")));
			Resources.Add(typeof(TabItem), tabStyle);
		}

		/// <summary>The button that adds a tab.</summary>
		public Button AddNewItem_btn
		{
			get
			{
				ApplyTemplate();
				return addNewItem_btn;
			}
		}

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			if (addNewItem_btn != null)
				addNewItem_btn.Click -= AddNewItem_btn_Click;
			addNewItem_btn = GetTemplateChild("AddNewItem_btn") as Button;
			if (addNewItem_btn != null)
				addNewItem_btn.Click += AddNewItem_btn_Click;
		}

		void AddNewItem_btn_Click(object sender, RoutedEventArgs e) => AddNewTab();

		/// <summary>Adds the tab OnFillNewTab makes and selects it.</summary>
		public void AddNewTab()
		{
			if (OnFillNewTab == null || !OnFillNewTab(out var ti) || ti == null)
				return;
			Items.Add(ti);
			SelectedItem = ti;
		}
	}
}

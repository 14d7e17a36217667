using System.Windows;
using System.Windows.Controls;
using Utils.Localization;

namespace Utils.Controls
{
	/// <summary>
	/// A settings value edited in a dialog of its own: the derived control shows and edits the value,
	/// Title tells it in one line (the picker row of a PropertyGrid, CustomDialogPickerComboBox).
	/// </summary>
	public class CustomDialogPickerBase : UserControl
	{
		/// <summary> Direction of UpdateData. </summary>
		public enum ActualData
		{
			/// <summary> Show the values in the controls. </summary>
			DataToUi,
			/// <summary> The dialog opens: keep a copy of the values. </summary>
			INTERNAL_TO_DIALOG,
			/// <summary> The dialog was cancelled: back to the copy. </summary>
			DIALOG_TO_INTERNAL,
			/// <summary> The dialog was confirmed: read the values from the controls. </summary>
			GUI_TO_DIALOG,
		}

		/// <summary> Data the owner hands to the dialog (CustomDialogData's second argument, a Tp_Sublist …). </summary>
		public object userData;

		public virtual void Deserialize(IniFile ini, string section, string name) { }

		public virtual void Serialize(IniFile ini, string section, string name) { }

		public virtual void UpdateData(ActualData ad) { }

		/// <summary> The value in one line. </summary>
		public virtual string Title => "";

		/// <summary> Bold marks a value other than the default. </summary>
		public virtual FontWeight TitleFontWeight => FontWeights.Normal;

		/// <summary>
		/// Shows the control in a modal window with OK and Cancel. OK keeps what the user set (true);
		/// Cancel restores the values the dialog opened with.
		/// </summary>
		public bool ShowDialog(Window owner, string caption)
		{
			UpdateData(ActualData.INTERNAL_TO_DIALOG);
			UpdateData(ActualData.DataToUi);
			var ok_btn = new Button { Content = T._("OK"), IsDefault = true, MinWidth = 80, Margin = new Thickness(0, 0, 8, 0) };
			var cancel_btn = new Button { Content = T._("Cancel"), IsCancel = true, MinWidth = 80 };
			var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
			buttons.Children.Add(ok_btn);
			buttons.Children.Add(cancel_btn);
			var root = new DockPanel { Margin = new Thickness(12) };
			DockPanel.SetDock(buttons, Dock.Bottom);
			root.Children.Add(buttons);
			root.Children.Add(this);
			var w = new Window
			{
				Title = caption ?? "",
				Content = root,
				SizeToContent = SizeToContent.WidthAndHeight,
				ResizeMode = ResizeMode.NoResize,
				ShowInTaskbar = false,
				WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
				Owner = owner,
			};
			ok_btn.Click += (s, e) => w.DialogResult = true;
			bool ok = w.ShowDialog() == true;
			root.Children.Remove(this);
			UpdateData(ok ? ActualData.GUI_TO_DIALOG : ActualData.DIALOG_TO_INTERNAL);
			return ok;
		}
	}

	/// <summary>
	/// The dialog of a picker row and how it is saved: SaveToIni writes Dialog's value into the entry
	/// the row was added for (AddCustomDialogPicker's section and name).
	/// </summary>
	public class CustomDialogData
	{
		public CustomDialogPickerBase Dialog;

		public string Section { get; private set; }
		public string Name { get; private set; }

		/// <summary> Called by PropertyItemList.AddCustomDialogPicker with the row's entry. </summary>
		protected internal virtual void Attach(string section, string name)
		{
			Section = section;
			Name = name;
		}

		public virtual void SaveToIni(IniFile ini) => Dialog?.Serialize(ini, Section, Name);
	}

	/// <summary>
	/// A dialog of type T, read from the INI (when given) once its entry is known; userData goes to
	/// the dialog's userData.
	/// </summary>
	public class CustomDialogData<T> : CustomDialogData where T : CustomDialogPickerBase, new()
	{
		readonly IniFile from;

		public CustomDialogData(IniFile from, object userData = null)
		{
			this.from = from;
			Dialog = new T { userData = userData };
		}

		protected internal override void Attach(string section, string name)
		{
			base.Attach(section, name);
			if (from != null)
				Dialog.Deserialize(from, section, name);
			Dialog.UpdateData(CustomDialogPickerBase.ActualData.DataToUi);
		}
	}
}

using System;
using System.Windows;
using System.Windows.Controls;

namespace Utils.Controls
{
	/// <summary>
	/// A file path box: the editor Inner_edt (bound to Text) and a button that picks the file with
	/// the open-file dialog (title OFD_Description, filter OFD_ComboBoxFilter).
	/// </summary>
	public class FileTextBox : TextBox
	{
		Button button;

		/// <summary>Title of the file dialog.</summary>
		public string OFD_Description { get; set; }

		/// <summary>Filter of the file dialog ("Text file (*.txt)|*.txt|All Files (*.*)|*.*").</summary>
		public string OFD_ComboBoxFilter { get; set; }

		/// <summary>After the file dialog closed: true if a file was chosen (and is in Text).</summary>
		public event Action<bool> OnFileButtonClick_Hook2;

		/// <summary>The path changed.</summary>
		public event EventHandler ValueChanged;

		public FileTextBox()
		{
			// The inner editor takes the focus and the keys; the box itself only holds the Text.
			Focusable = false;
			IsTabStop = false;
			Template = Templates.Get<ControlTemplate>(nameof(FileTextBox));
			TextChanged += (s, e) => ValueChanged?.Invoke(this, EventArgs.Empty);
		}

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			if (button != null)
				button.Click -= File_btn_Click;
			button = GetTemplateChild("File_btn") as Button;
			if (button != null)
				button.Click += File_btn_Click;
		}

		void File_btn_Click(object sender, RoutedEventArgs e)
		{
			var dlg = new Microsoft.Win32.OpenFileDialog
			{
				Title = OFD_Description,
				Filter = OFD_ComboBoxFilter ?? "",
				CheckFileExists = false,
			};
			string path = Text?.Trim();
			if (!string.IsNullOrEmpty(path))
			{
				try
				{
					dlg.InitialDirectory = System.IO.Path.GetDirectoryName(path);
					dlg.FileName = System.IO.Path.GetFileName(path);
				}
				catch (ArgumentException)
				{
				}
			}
			bool accepted = dlg.ShowDialog(Window.GetWindow(this)) == true;
			if (accepted)
				Text = dlg.FileName;
			OnFileButtonClick_Hook2?.Invoke(accepted);
		}
	}
}

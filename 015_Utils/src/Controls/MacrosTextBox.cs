using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Utils.Controls
{
	/// <summary>
	/// A text box for a template with macros ("{*SrcFileName}"): a chosen macro is put in at the
	/// caret (InsertMacroAtSelectionOrCaretPosition), the tooltip names the macros of the text
	/// (AddMacroName), and the button Icon_btn of the template raises IconClick, whose sender is
	/// the box (the macro menu opens there).
	/// </summary>
	public class MacrosTextBox : TextBox
	{
		readonly Dictionary<string, string> macroNames = new Dictionary<string, string>();
		Button button;

		/// <summary>Icon_btn clicked; the sender is the text box.</summary>
		public event RoutedEventHandler IconClick;

		public MacrosTextBox()
		{
			Template = Templates.Get<ControlTemplate>(TemplateKey);
			TextChanged += (s, e) => ToolTip = ContextMenuMacrosHelper.DescribeAll(Text, macroNames);
		}

		protected virtual string TemplateKey => nameof(MacrosTextBox);

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			if (button != null)
				button.Click -= Button_Click;
			button = GetTemplateChild(ButtonName) as Button;
			if (button != null)
				button.Click += Button_Click;
		}

		protected virtual string ButtonName => "Icon_btn";

		protected virtual void Button_Click(object sender, RoutedEventArgs e)
		{
			IconClick?.Invoke(this, e);
		}

		/// <summary>Records the menu text of a macro, shown in the tooltip where the text has it.</summary>
		public void AddMacroName(string macro, string text)
		{
			macroNames[macro] = text;
		}

		/// <summary>Puts the macro (in braces) in place of the selection, or at the caret, and moves the caret after it.</summary>
		public void InsertMacroAtSelectionOrCaretPosition(string macro)
		{
			string text = ContextMenuMacrosHelper.ToTemplateText(macro);
			int start = SelectionStart;
			SelectedText = text;
			CaretIndex = start + text.Length;
			Focus();
		}
	}

	/// <summary>A macro text box for a folder: its button picks the folder.</summary>
	public class FolderTextBoxWithMacros : MacrosTextBox
	{
		protected override string TemplateKey => nameof(FolderTextBoxWithMacros);
		protected override string ButtonName => "Browse_btn";

		protected override void Button_Click(object sender, RoutedEventArgs e)
		{
			using (var dlg = new System.Windows.Forms.FolderBrowserDialog { SelectedPath = Text, ShowNewFolderButton = true })
			{
				if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
				{
					Text = dlg.SelectedPath;
					CaretIndex = Text.Length;
				}
			}
		}
	}
}

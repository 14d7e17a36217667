using System;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace Utils
{
	/// <summary>
	/// A console in a WPF window: coloured text is appended to a read-only RichTextBox, and a
	/// command typed into an editable ComboBox is run with Enter (the last commands stay in the
	/// combo box's list, newest first).
	/// </summary>
	public class WPFConsole : ConsoleBase
	{
		readonly RichTextBox output;
		readonly ComboBox cmd;
		readonly Action<string> runCmd;

		public WPFConsole(RichTextBox output, ComboBox cmd, Action<string> runCmd)
		{
			this.output = output;
			this.cmd = cmd;
			this.runCmd = runCmd;
			// The console colours are made for a dark background.
			output.Background = DefaultBackground.ToSolidColorBrush();
			Cls();
			cmd.KeyDown += Cmd_KeyDown;
		}

		void Cmd_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key != Key.Enter)
				return;
			string line = cmd.Text.Trim();
			if (line.Length == 0)
				return;
			cmd.Items.Remove(line);
			cmd.Items.Insert(0, line);
			cmd.Text = "";
			e.Handled = true;
			runCmd?.Invoke(line);
		}

		public override void Print(string text, uint foreground, uint background)
		{
			var p = output.Document.Blocks.LastBlock as Paragraph;
			if (p == null)
				output.Document.Blocks.Add(p = new Paragraph());
			var run = new Run(text ?? "") { Foreground = foreground.ToSolidColorBrush() };
			if (background != DefaultBackground)
				run.Background = background.ToSolidColorBrush();
			p.Inlines.Add(run);
			output.ScrollToEnd();
		}

		/// <summary>Clears the text.</summary>
		public void Cls()
		{
			output.Document.Blocks.Clear();
			output.Document.Blocks.Add(new Paragraph());
		}
	}
}

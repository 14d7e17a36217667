using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Utils.Controls
{
	/// <summary>
	/// A multi-line template editor whose macros ("{*SrcFileName}") stand out in colour, with their
	/// menu text (AddMacroName) as tooltip. Text / GetText / SetText read and write the plain template.
	/// </summary>
	public class RichTextBoxWithMacros : RichTextBox
	{
		static readonly Brush MacroBrush = Brushes.Blue;
		readonly Dictionary<string, string> macroNames = new Dictionary<string, string>();

		public RichTextBoxWithMacros()
		{
			VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
			Document.PagePadding = new Thickness(0);
			SetText("");
		}

		/// <summary>The template text (lines joined with "\r\n").</summary>
		public string Text
		{
			get => GetText();
			set => SetText(value);
		}

		public string GetText()
		{
			return string.Join("\r\n", Document.Blocks.OfType<Paragraph>()
				.Select(p => new TextRange(p.ContentStart, p.ContentEnd).Text));
		}

		/// <summary>Replaces the document by the text, one paragraph per line, macros coloured.</summary>
		public void SetText(string text)
		{
			Document.Blocks.Clear();
			foreach (var line in (text ?? "").Replace("\r\n", "\n").Split('\n'))
			{
				var p = new Paragraph { Margin = new Thickness(0) };
				foreach (var (part, isMacro) in ContextMenuMacrosHelper.Split(line))
					p.Inlines.Add(isMacro ? MacroRun(part) : new Run(part));
				Document.Blocks.Add(p);
			}
		}

		Run MacroRun(string macro)
		{
			return new Run(macro) { Foreground = MacroBrush, ToolTip = ContextMenuMacrosHelper.Describe(macro, macroNames) };
		}

		/// <summary>Records the menu text of a macro, shown as the tooltip of the macro.</summary>
		public void AddMacroName(string macro, string text)
		{
			macroNames[macro] = text;
		}

		/// <summary>Puts the macro (in braces) in place of the selection, or at the caret, and moves the caret after it.</summary>
		public void InsertMacroAtSelectionOrCaretPosition(string macro)
		{
			string text = ContextMenuMacrosHelper.ToTemplateText(macro);
			var range = new TextRange(Selection.Start, Selection.End) { Text = text };
			range.ApplyPropertyValue(TextElement.ForegroundProperty, MacroBrush);
			CaretPosition = range.End;
			Focus();
		}
	}
}

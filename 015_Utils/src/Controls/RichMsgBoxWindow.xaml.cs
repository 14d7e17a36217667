using System;
using System.Linq;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media.Imaging;
using Utils.Localization;
using Utils.Styles;
using static Utils.Controls.RichMsgBox;

namespace Utils.Controls
{
	/// <summary>The window of RichMsgBox (see there).</summary>
	public partial class RichMsgBoxWindow : Window
	{
		/// <summary>Text of the custom button (ButtonKind.CustomAndOk).</summary>
		public string customButtonText;

		Result result = Result.None, cancelResult = Result.None;

		public RichMsgBoxWindow(Window owner)
		{
			SetWindowStyle?.Invoke(this, WindowChrome_Style.WindowKind.Dialog);
			InitializeComponent();
			owner = owner ?? Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);
			if (owner != null && owner != this && owner.IsVisible)
				Owner = owner;
			else
				WindowStartupLocation = WindowStartupLocation.CenterScreen;
		}

		/// <summary>The text of the box; its Document may still be changed before ShowModal.</summary>
		public RichTextBox TextBox => Text_rtb;

		/// <summary>Fills the box: text, caption, buttons and icon.</summary>
		public void PreShowModal(string text, string caption, ButtonKind buttons, MessageBoxImage icon, Flags flags = Flags.None)
		{
			Title = caption ?? "";
			Text_rtb.Document.Blocks.Clear();
			Text_rtb.Document.Blocks.Add(flags.HasFlag(Flags.TextIsXaml) ? XamlParagraph(text) : new Paragraph(new Run(text ?? "")));

			var sysIcon = SystemIconOf(icon);
			if (sysIcon != null)
				Icon_img.Source = Imaging.CreateBitmapSourceFromHIcon(sysIcon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
			else
				Icon_img.Visibility = Visibility.Collapsed;

			Buttons_pnl.Children.Clear();
			switch (buttons)
			{
				case ButtonKind.OK: AddButton(T._("OK"), Result.OK, true, true); break;
				case ButtonKind.YesNo: AddButton(T._("Yes"), Result.Yes, true, false); AddButton(T._("No"), Result.No, false, true); break;
				case ButtonKind.CustomAndOk: AddButton(customButtonText ?? "", Result.CustomButton, false, false); AddButton(T._("OK"), Result.OK, true, true); break;
			}
		}

		/// <summary>Shows the box modally and returns the button pressed.</summary>
		public Result ShowModal()
		{
			ShowDialog();
			return result;
		}

		static Paragraph XamlParagraph(string text)
		{
			const string ns = "xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"";
			try
			{
				return (Paragraph)XamlReader.Parse("<Paragraph " + ns + " xml:space=\"preserve\">" + text + "</Paragraph>");
			}
			catch (XamlParseException)
			{
				return new Paragraph(new Run(text));
			}
		}

		static Icon SystemIconOf(MessageBoxImage icon)
		{
			switch (icon)
			{
				case MessageBoxImage.Error: return SystemIcons.Error;
				case MessageBoxImage.Question: return SystemIcons.Question;
				case MessageBoxImage.Warning: return SystemIcons.Warning;
				case MessageBoxImage.Information: return SystemIcons.Information;
				default: return null;
			}
		}

		void AddButton(string text, Result r, bool isDefault, bool isCancel)
		{
			var b = new Button { Content = text, MinWidth = 80, Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(6, 0, 0, 0), IsDefault = isDefault };
			if (isCancel)
				cancelResult = r;
			b.Click += (s, e) => { result = r; Close(); };
			Buttons_pnl.Children.Add(b);
		}

		void Window_Loaded(object sender, RoutedEventArgs e)
		{
			SetWindowStyle_WinLoaded?.Invoke(this, WindowChrome_Style.WindowKind.Dialog);
		}

		protected override void OnPreviewKeyDown(KeyEventArgs e)
		{
			base.OnPreviewKeyDown(e);
			if (e.Key == Key.Escape)
			{
				result = cancelResult;
				Close();
			}
		}

		void Text_rtb_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
		{
			System.Diagnostics.Process.Start(e.Uri.AbsoluteUri);
			e.Handled = true;
		}
	}
}

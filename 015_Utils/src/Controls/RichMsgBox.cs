using System;
using System.Windows;
using Utils.Styles;

namespace Utils.Controls
{
	/// <summary>
	/// Message box whose text may be XAML (links, formatting) and that may carry a button of the
	/// caller's own (CustomAndOk). Show shows one and returns the button pressed; Create gives the
	/// window to change before ShowModal. The programs give their window look through
	/// SetWindowStyle (before the window is built) and SetWindowStyle_WinLoaded (once loaded).
	/// </summary>
	public static class RichMsgBox
	{
		public enum ButtonKind
		{
			OK,
			YesNo,
			Yes_No = YesNo,
			/// <summary>The custom button (RichMsgBoxWindow.customButtonText) and OK.</summary>
			CustomAndOk,
		}

		[Flags]
		public enum Flags
		{
			None = 0,
			/// <summary>The text is XAML inline content (Run, Bold, Hyperlink ...) of one paragraph.</summary>
			TextIsXaml = 1,
		}

		/// <summary>The button pressed; None when the box was closed otherwise.</summary>
		public enum Result
		{
			None,
			OK,
			Yes,
			No,
			CustomButton,
		}

		/// <summary>Gives the box the program's window look; called before the window is built.</summary>
		public static Action<Window, WindowChrome_Style.WindowKind> SetWindowStyle;

		/// <summary>Finishes the program's window look; called when the box is loaded.</summary>
		public static Action<Window, WindowChrome_Style.WindowKind> SetWindowStyle_WinLoaded;

		/// <summary>A box owned by owner (or by the active window), to set up with PreShowModal and show with ShowModal.</summary>
		public static RichMsgBoxWindow Create(Window owner = null)
		{
			return new RichMsgBoxWindow(owner);
		}

		/// <summary>Shows the box (on the UI thread, from any thread) and returns the button pressed.</summary>
		public static Result Show(string text, string caption, ButtonKind buttons = ButtonKind.OK,
			MessageBoxImage icon = MessageBoxImage.None, Window owner = null, Flags flags = Flags.None)
		{
			var dispatcher = Application.Current?.Dispatcher;
			if (dispatcher != null && !dispatcher.CheckAccess())
				return (Result)dispatcher.Invoke(new Func<Result>(() => Show(text, caption, buttons, icon, owner, flags)));

			var box = Create(owner);
			box.PreShowModal(text, caption, buttons, icon, flags);
			return box.ShowModal();
		}
	}
}

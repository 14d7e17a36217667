using System;
using System.Windows;
using System.Windows.Interop;

namespace Utils
{
	/// <summary>Window helpers (WPF).</summary>
	public static class WindowExtensions
	{
		/// <summary>The window's handle (made if the window has none yet).</summary>
		public static IntPtr GetWindowHandle(this Window window)
		{
			return new WindowInteropHelper(window).EnsureHandle();
		}

		/// <summary>
		/// Builds and loads the window (its handle and Loaded run) without showing it: shown off
		/// screen, then hidden and put back.
		/// </summary>
		public static void ShowInvisible(this Window window)
		{
			var (location, left, top) = (window.WindowStartupLocation, window.Left, window.Top);
			window.WindowStartupLocation = WindowStartupLocation.Manual;
			window.Left = window.Top = -32000;
			window.Show();
			// WPF raises Loaded through the dispatcher after Show: the operations before this one run first
			window.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Background);
			window.Hide();
			(window.WindowStartupLocation, window.Left, window.Top) = (location, left, top);
		}

		/// <summary>Gives the window the size (at least its minimum size) and centres it on the work area of the primary screen.</summary>
		public static void CenterWindow(this Window window, int width, int height)
		{
			var area = SystemParameters.WorkArea;
			window.Width = Math.Min(Math.Max(width, window.MinWidth), area.Width);
			window.Height = Math.Min(Math.Max(height, window.MinHeight), area.Height);
			window.WindowStartupLocation = WindowStartupLocation.Manual;
			window.Left = area.Left + (area.Width - window.Width) / 2;
			window.Top = area.Top + (area.Height - window.Height) / 2;
		}
	}

	/// <summary>
	/// Text box helpers (WPF). 007 imports it with "using static" and uses none of it yet, so it is
	/// empty.
	/// </summary>
	public static class TextBoxExtensions
	{
	}
}

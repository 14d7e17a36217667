using System;
using System.Runtime.InteropServices;

namespace Utils
{
	/// <summary>
	/// Message output of a program (console window, WPF text box ...).
	/// </summary>
	public interface IConsole
	{
		void Error(string text);
		void Warning(string text);
		void Info(string text);
		void Ok(string text);
	}

	/// <summary>
	/// A console that prints coloured text (colours as 0xAARRGGBB); the kinds of message differ only
	/// in colour. The text is printed as given (callers add the line ends).
	/// </summary>
	public abstract class ConsoleBase : IConsole
	{
		public const uint DefaultForeground = 0xFFC0C0C0, DefaultBackground = 0xFF000000;

		public abstract void Print(string text, uint foreground, uint background);

		public void Print(string text) => Print(text, DefaultForeground, DefaultBackground);
		public void Print(string text, uint foreground) => Print(text, foreground, DefaultBackground);

		public virtual void Error(string text) => Print(text, 0xFFFF0000);
		public virtual void Warning(string text) => Print(text, 0xFFFFFF00);
		public virtual void Info(string text) => Print(text, 0xFFFFFFFF);
		public virtual void Ok(string text) => Print(text, 0xFF00FF00);
		public virtual void Debug(string text) => Print(text, 0xFF808080);
		public virtual void Highlight(string text) => Print(text, 0xFF00FFFF);
	}

	/// <summary>
	/// The process's console (System.Console); colours go to the nearest console colour.
	/// </summary>
	public class SystemConsole : ConsoleBase
	{
		static readonly object sync = new object();

		public override void Print(string text, uint foreground, uint background)
		{
			Print(ToConsoleColor(foreground), ToConsoleColor(background), text);
		}

		public void Print(ConsoleColor foreground, string text)
		{
			Print(foreground, ToConsoleColor(DefaultBackground), text);
		}

		void Print(ConsoleColor foreground, ConsoleColor background, string text)
		{
			lock (sync)
			{
				var (fg, bg) = (Console.ForegroundColor, Console.BackgroundColor);
				Console.ForegroundColor = foreground;
				Console.BackgroundColor = background;
				Console.Write(text);
				Console.ForegroundColor = fg;
				Console.BackgroundColor = bg;
			}
		}

		/// <summary>
		/// The console colour nearest to an 0xAARRGGBB colour.
		/// </summary>
		internal static ConsoleColor ToConsoleColor(uint argb)
		{
			int r = (int)(argb >> 16) & 0xFF, g = (int)(argb >> 8) & 0xFF, b = (int)argb & 0xFF;
			var best = ConsoleColor.Gray;
			int bestDistance = int.MaxValue;
			for (int i = 0; i < Palette.Length; i++)
			{
				uint c = Palette[i];
				int dr = r - (int)((c >> 16) & 0xFF), dg = g - (int)((c >> 8) & 0xFF), db = b - (int)(c & 0xFF);
				int d = dr * dr + dg * dg + db * db;
				if (d < bestDistance)
				{
					bestDistance = d;
					best = (ConsoleColor)i;
				}
			}
			return best;
		}

		/// <summary>RGB of the 16 console colours, in ConsoleColor order.</summary>
		static readonly uint[] Palette = {
			0x000000, 0x000080, 0x008000, 0x008080, 0x800000, 0x800080, 0x808000, 0xC0C0C0,
			0x808080, 0x0000FF, 0x00FF00, 0x00FFFF, 0xFF0000, 0xFF00FF, 0xFFFF00, 0xFFFFFF,
		};

		/// <summary>
		/// True when the process has a console window (Windows); false elsewhere.
		/// </summary>
		public static bool HasConsoleHWND()
		{
			if (Environment.OSVersion.Platform != PlatformID.Win32NT)
				return false;
			try { return GetConsoleWindow() != IntPtr.Zero; }
			catch { return false; }
		}

		[DllImport("kernel32.dll")]
		static extern IntPtr GetConsoleWindow();
	}
}

using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Utils
{
	/// <summary>
	/// General helpers, WPF part: colours, brushes, images, the visual tree, the dispatcher. Kept out
	/// of Func.cs so that the plain part loads where there is no WPF (Mono).
	/// </summary>
	public static partial class Func
	{
		/// <summary>Runs the dispatcher until the work queued so far (rendering and input included) is done.</summary>
		public static void DoEvents()
		{
			var frame = new DispatcherFrame();
			Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background,
				new DispatcherOperationCallback(f => { ((DispatcherFrame)f).Continue = false; return null; }), frame);
			Dispatcher.PushFrame(frame);
		}

		/// <summary>An 0xAARRGGBB value as a WPF colour.</summary>
		public static Color ToColor(this uint argb)
		{
			return Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
		}

		/// <summary>A WPF colour as an 0xAARRGGBB value.</summary>
		public static uint ToUint(this Color c)
		{
			return ((uint)c.A << 24) | ((uint)c.R << 16) | ((uint)c.G << 8) | c.B;
		}

		/// <summary>A frozen brush of an 0xAARRGGBB colour.</summary>
		public static SolidColorBrush ToSolidColorBrush(this uint argb)
		{
			var b = new SolidColorBrush(argb.ToColor());
			b.Freeze();
			return b;
		}

		/// <summary>The element itself or its nearest visual ancestor that matches; null if none.</summary>
		public static DependencyObject FindVisualAncestor(DependencyObject d, Func<DependencyObject, bool> match)
		{
			while (d != null && !match(d))
				d = d is Visual || d is System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
			return d;
		}

		/// <summary>The first visual descendant (breadth first) that matches; null if none.</summary>
		public static DependencyObject FindVisualChild(DependencyObject d, Func<DependencyObject, bool> match)
		{
			if (d == null)
				return null;
			if (d is FrameworkElement fe)
				fe.ApplyTemplate();
			var children = Enumerable.Range(0, VisualTreeHelper.GetChildrenCount(d)).Select(i => VisualTreeHelper.GetChild(d, i)).ToList();
			return children.FirstOrDefault(match) ?? children.Select(c => FindVisualChild(c, match)).FirstOrDefault(c => c != null);
		}

		/// <summary>
		/// Selects in a paper format combo box (items whose Tag is a Paper.Format) the format of
		/// the size (inches, portrait or landscape), or Custom when no listed format fits.
		/// </summary>
		public static void SafeSet_PaperSizeComboBox_SelectedValue(ComboBox cbx, decimal widthInches, decimal heightInches)
		{
			var format = Paper.GetPaperFormatBySize(widthInches, heightInches, Measurement.Unit.Inch, 72);
			var items = cbx.Items.OfType<FrameworkElement>().ToList();
			cbx.SelectedItem = items.FirstOrDefault(x => x.Tag is Paper.Format f && f == format)
				?? items.FirstOrDefault(x => x.Tag is Paper.Format f && f == Paper.Format.Custom);
		}

		/// <summary>The image of a file, read at once (the file is not kept open).</summary>
		public static BitmapImage BitmapImageFromFile(string filepath)
		{
			var bi = new BitmapImage();
			using (var fs = LongFile.Open(filepath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
			{
				bi.BeginInit();
				bi.CacheOption = BitmapCacheOption.OnLoad;
				bi.StreamSource = fs;
				bi.EndInit();
			}
			bi.Freeze();
			return bi;
		}
	}
}

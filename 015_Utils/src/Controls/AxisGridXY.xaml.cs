using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Utils.Controls
{
	/// <summary>
	/// A square with the X and Y axes and a thumb that stands at (X, Y), both 0..1 from the top left
	/// corner (0.5 = centre); clicking or dragging moves the thumb. UpdateThumbPosition places the
	/// thumb for the current size (once the control is laid out).
	/// </summary>
	public partial class AxisGridXY : UserControl
	{
		public static readonly DependencyProperty XProperty = DependencyProperty.Register(
			nameof(X), typeof(double), typeof(AxisGridXY),
			new FrameworkPropertyMetadata(0.5, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnXYChanged, CoerceXY));

		public static readonly DependencyProperty YProperty = DependencyProperty.Register(
			nameof(Y), typeof(double), typeof(AxisGridXY),
			new FrameworkPropertyMetadata(0.5, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnXYChanged, CoerceXY));

		public double X
		{
			get => (double)GetValue(XProperty);
			set => SetValue(XProperty, value);
		}

		public double Y
		{
			get => (double)GetValue(YProperty);
			set => SetValue(YProperty, value);
		}

		public AxisGridXY()
		{
			InitializeComponent();
		}

		static object CoerceXY(DependencyObject d, object v) => Math.Max(0.0, Math.Min(1.0, (double)v));

		static void OnXYChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((AxisGridXY)d).UpdateThumbPosition();

		/// <summary>Draws the axes and puts the thumb at (X, Y) for the current size.</summary>
		public void UpdateThumbPosition()
		{
			double w = Area_cnv.ActualWidth, h = Area_cnv.ActualHeight;
			AxisX_ln.X1 = 0; AxisX_ln.X2 = w; AxisX_ln.Y1 = AxisX_ln.Y2 = h / 2;
			AxisY_ln.Y1 = 0; AxisY_ln.Y2 = h; AxisY_ln.X1 = AxisY_ln.X2 = w / 2;
			Canvas.SetLeft(Thumb_elp, X * w - Thumb_elp.Width / 2);
			Canvas.SetTop(Thumb_elp, Y * h - Thumb_elp.Height / 2);
		}

		void MoveTo(Point p)
		{
			if (Area_cnv.ActualWidth <= 0 || Area_cnv.ActualHeight <= 0)
				return;
			SetCurrentValue(XProperty, p.X / Area_cnv.ActualWidth);
			SetCurrentValue(YProperty, p.Y / Area_cnv.ActualHeight);
		}

		void Area_cnv_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			Area_cnv.CaptureMouse();
			MoveTo(e.GetPosition(Area_cnv));
		}

		void Area_cnv_MouseMove(object sender, MouseEventArgs e)
		{
			if (Area_cnv.IsMouseCaptured)
				MoveTo(e.GetPosition(Area_cnv));
		}

		void Area_cnv_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) => Area_cnv.ReleaseMouseCapture();

		void Area_cnv_SizeChanged(object sender, SizeChangedEventArgs e) => UpdateThumbPosition();
	}
}

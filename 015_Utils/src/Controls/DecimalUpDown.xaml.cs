/*
 * Keeps a decimal Value coerced into Minimum..Maximum and mirrors it in the text box Value_edt.
 * Typed text reaches Value only through TakeText, and Step takes the pending text first, so a step
 * starts from what the user typed.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Utils.Controls
{
	/// <summary>
	/// A decimal number box with up/down buttons (and the Up/Down keys) that step by Increment
	/// within Minimum..Maximum. Typed text is taken when the box loses the focus or on Enter; text
	/// that is no number gives back the last value.
	/// </summary>
	public partial class DecimalUpDown : UserControl
	{
		/// <summary>
		/// The coerce callback Clamp runs on every set; ShowValue runs only when the coerced value
		/// actually changes.
		/// </summary>
		public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
			nameof(Value), typeof(decimal), typeof(DecimalUpDown),
			new FrameworkPropertyMetadata(0m, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
				(d, e) => ((DecimalUpDown)d).ShowValue(), (d, v) => ((DecimalUpDown)d).Clamp((decimal)v)));

		public decimal Value
		{
			get => (decimal)GetValue(ValueProperty);
			set => SetValue(ValueProperty, value);
		}

		decimal minimum = decimal.MinValue, maximum = decimal.MaxValue;

		public decimal Minimum
		{
			get => minimum;
			// Minimum and Maximum are plain fields, so their setters re-coerce Value themselves:
			// setting Maximum to 10 turns a Value of 12 into 10.
			set { minimum = value; CoerceValue(ValueProperty); }
		}

		public decimal Maximum
		{
			get => maximum;
			set { maximum = value; CoerceValue(ValueProperty); }
		}

		public decimal Increment { get; set; } = 1m;

		public DecimalUpDown()
		{
			InitializeComponent();
			ShowValue();
		}

		decimal Clamp(decimal v)
		{
			// When Minimum exceeds Maximum, the result is always Minimum.
			return Math.Max(minimum, Math.Min(maximum, v));
		}

		void ShowValue()
		{
			var v = Value;
			// Shows no trailing zeros: 1.50 is shown as 1.5.
			Value_edt.Text = v.ToString("0.############################", CultureInfo.CurrentCulture);
		}

		void TakeText()
		{
			if (decimal.TryParse(Value_edt.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var v))
				SetCurrentValue(ValueProperty, v);
			// Rewrites the text even when the value did not change, so unparsable text is replaced
			// and clamped input shows its clamped value.
			ShowValue();
		}

		void Step(decimal by)
		{
			TakeText();
			// Typing 3 and pressing Up with Increment 1 gives 4, not the old value plus 1.
			SetCurrentValue(ValueProperty, Value + by);
			Value_edt.CaretIndex = Value_edt.Text.Length;
		}

		void Up_btn_Click(object sender, RoutedEventArgs e) => Step(Increment);

		void Down_btn_Click(object sender, RoutedEventArgs e) => Step(-Increment);

		void Value_edt_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) => TakeText();

		void Value_edt_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			switch (e.Key)
			{
				case Key.Enter: TakeText(); break;
				// Marking Up and Down as handled keeps the text box from moving the caret; Enter
				// is left unhandled.
				case Key.Up: Step(Increment); e.Handled = true; break;
				case Key.Down: Step(-Increment); e.Handled = true; break;
			}
		}
	}
}

namespace Utils
{
	/// <summary>
	/// A length with its unit and the resolution that relates pixels to physical units; unit conversion.
	/// </summary>
	public class Measurement
	{
		/// <summary>
		/// Units of length (numbers as the engine's EUnitMeasure). Percent is relative to a size not known here.
		/// </summary>
		public enum Unit
		{
			Pixel = 0,
			Pixels = Pixel,
			PX = Pixel,
			px = Pixel,
			pixels = Pixel,
			Percent = 1,
			Percents = Percent,
			percent = Percent,
			percents = Percent,
			Inch = 2,
			inch = Inch,
			inches = Inch,
			Millimeter = 3,
			MM = Millimeter,
			mm = Millimeter,
			millimeters = Millimeter,
			Centimeter = 4,
			Cm = Centimeter,
			cm = Centimeter,
			centimeters = Centimeter,
			/// <summary>Typographic point, 1/72 inch.</summary>
			Point = 5,
			Points = Point,
			PT = Point,
			pt = Point,
			point = Point,
			points = Point,
		}

		/// <summary>Screen resolution used for pixels when no DPI is given (0).</summary>
		public const decimal DefaultDpi = 96m;

		public Unit ValueUnit;
		public decimal Value;
		/// <summary>Dots per inch, for conversions from and to pixels.</summary>
		public decimal DPI;

		public decimal ConvertTo(Unit unit) => Convert(DPI, ValueUnit, Value, unit);

		/// <summary>
		/// value in unit from, as unit to; dpi relates pixels to inches (0: 96 dpi). A conversion from or to
		/// Percent returns value unchanged. E.g. Convert(0, Unit.Inch, 1, Unit.Millimeter) = 25.4.
		/// </summary>
		public static decimal Convert(decimal dpi, Unit from, decimal value, Unit to)
		{
			if (from == to || from == Unit.Percent || to == Unit.Percent)
				return value;
			if (dpi <= 0)
				dpi = DefaultDpi;
			return value * UnitsPerInch(to, dpi) / UnitsPerInch(from, dpi);
		}

		private static decimal UnitsPerInch(Unit u, decimal dpi)
		{
			switch (u)
			{
			case Unit.Pixel: return dpi;
			case Unit.Millimeter: return 25.4m;
			case Unit.Centimeter: return 2.54m;
			case Unit.Point: return 72m;
			default: return 1m;
			}
		}

		/// <summary>
		/// The unit's abbreviation: "px", "%", "in", "mm", "cm", "pt".
		/// </summary>
		public static string GetShortName(Unit unit)
		{
			switch (unit)
			{
			case Unit.Pixel: return "px";
			case Unit.Percent: return "%";
			case Unit.Inch: return "in";
			case Unit.Millimeter: return "mm";
			case Unit.Centimeter: return "cm";
			case Unit.Point: return "pt";
			}
			return unit.ToString();
		}
	}
}

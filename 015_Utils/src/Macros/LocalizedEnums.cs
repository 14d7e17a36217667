/*
 * Supplies the settings dialogs with translated display names for enum values, either one at a
 * time through the GetNameOf_ methods or as (name, value) lists. NamesOf pairs each value of an
 * enum with the name that a passed-in function returns. The position lists pair fixed labels with
 * Position values. Any value that a GetNameOf_ method has no case for falls back to its
 * untranslated ToString().
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Utils.Localization;

namespace Utils
{
	/// <summary>What the Print action prints of a document with attachments ([Print] PrintAttachments).</summary>
	public enum PrintAttachments
	{
		/// <summary>
		/// NamesOf passes these numbers on through Convert.ToInt32, so they are the values the
		/// lists carry.
		/// </summary>
		DocumentOnly = 0,
		DocumentAndAttachments = 1,
		AttachmentsOnly = 2,
		All = 3,
	}

	/// <summary>Translated display names of enum values for the settings dialogs.</summary>
	public static class LocalizedEnums
	{
		/// <summary>
		/// (name, value) of every value of T, once per value, for list boxes of the property grid.
		/// </summary>
		public static List<Tuple<string, int>> NamesOf<T>(Func<T, string> nameOf) where T : struct, Enum
		{
			// Values come in Enum.GetValues order, and Distinct drops any name that aliases a
			// number already listed. Example:
			// NamesOf<PrintAttachments>(GetNameOf_PrintAttachments) gives four pairs, with the
			// names for 0 up to 3 paired with those numbers.
			return Enum.GetValues(typeof(T)).Cast<T>().Distinct()
					   .Select(v => new Tuple<string, int>(nameOf(v), Convert.ToInt32(v)))
					   .ToList();
		}

		public static string GetNameOf_ExistingFileMode(ExistingFileMode v)
		{
			if (v == ExistingFileMode.Overwrite) return T._("Overwrite");
			if (v == ExistingFileMode.Skip) return T._("Skip");
			if (v == ExistingFileMode.AddUnique) return T._("Add a unique suffix to the file name");
			if (v == ExistingFileMode.Ask) return T._("Ask");
			// An undefined number, such as (ExistingFileMode)99, yields "99".
			return v.ToString();
		}

		public static string GetNameOf_MeasurementUnit(Measurement.Unit v)
		{
			if (v == Measurement.Unit.Pixel) return T._("Pixels");
			if (v == Measurement.Unit.Millimeter) return T._("Millimeters");
			if (v == Measurement.Unit.Centimeter) return T._("Centimeters");
			if (v == Measurement.Unit.Inch) return T._("Inches");
			if (v == Measurement.Unit.Point) return T._("Points");
			if (v == Measurement.Unit.Percent) return T._("Percent");
			return v.ToString();
		}

		public static string GetNameOf_PageOrientation(PageOrientation v)
		{
			if (v == PageOrientation.Portrait) return T._("Portrait");
			if (v == PageOrientation.Landscape) return T._("Landscape");
			if (v == PageOrientation.AsInPrinter) return T._("As in printer settings");
			if (v == PageOrientation.AsInDocument) return T._("As in document");
			return v.ToString();
		}

		public static string GetNameOf_ScaleMode(ScaleMode v)
		{
			switch (v)
			{
				case ScaleMode.Shrink: return T._("Shrink oversized pages");
				case ScaleMode.Fit: return T._("Fit to page");
				case ScaleMode.AsIs: return T._("Actual size");
				case ScaleMode.Fill: return T._("Fill page");
				case ScaleMode.Booklet: return T._("Booklet");
				case ScaleMode.ZoomLevel: return T._("Zoom");
			}
			// Reached for any value without a case, the same fallback the if-chains above use.
			return v.ToString();
		}

		public static string GetNameOf_PrintAttachments(PrintAttachments v)
		{
			switch (v)
			{
				case PrintAttachments.DocumentOnly: return T._("Do not print attachments");
				case PrintAttachments.DocumentAndAttachments: return T._("Print document and attachments");
				case PrintAttachments.AttachmentsOnly: return T._("Print attachments only");
				case PrintAttachments.All: return T._("Print document and all attachments");
			}
			return v.ToString();
		}

		/// <summary>Left, center, right, for the horizontal alignment lists.</summary>
		public static List<Tuple<string, Position>> GetNamesOf_HorizontalPosition_T()
		{
			// Both position lists share the same Position values. LeftOrTop means left here and
			// top in the vertical list, so one stored value serves either axis.
			return new List<Tuple<string, Position>>
			{
				new Tuple<string, Position>(T._("Left"), Position.LeftOrTop),
				new Tuple<string, Position>(T._("Center"), Position.Middle),
				new Tuple<string, Position>(T._("Right"), Position.RightOrBottom),
			};
		}

		/// <summary>Top, middle, bottom, for the vertical alignment lists.</summary>
		public static List<Tuple<string, Position>> GetNamesOf_VerticalPosition_T()
		{
			return new List<Tuple<string, Position>>
			{
				new Tuple<string, Position>(T._("Top"), Position.LeftOrTop),
				new Tuple<string, Position>(T._("Middle"), Position.Middle),
				new Tuple<string, Position>(T._("Bottom"), Position.RightOrBottom),
			};
		}
	}
}

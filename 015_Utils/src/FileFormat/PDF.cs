/*
 * Maps PDF file versions and PDF output formats to display text and integer codes for choice
 * lists, and sorts formats into families. Each list builder walks the enum values and filters
 * them, keeping versions 1.3 to 2.0, or formats that are not plain version entries and pass
 * IsEnabled. It then sorts the (text, code) tuples and puts fixed entries, such as a "---"
 * separator with code -999, at the top. The family checks compare Format values by range, so they
 * depend on the declaration order of that enum.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.ComponentModel;

namespace Utils.FileFormat
{
	public static class PDF
	{
		/// <summary>
		/// Each integer value is the version number times ten (1.4 is 14); the two negative members
		/// mark choices that are not a concrete version.
		/// </summary>
		public enum FileVersion
		{
			[Description("Version 10")]
			v10 = 10,

			[Description("Version 11")]
			v11 = 11,

			[Description("Version 12")]
			v12 = 12,

			[Description("Version 13")]
			v13 = 13,

			[Description("Version 14")]
			v14 = 14,

			[Description("Version 15")]
			v15 = 15,

			[Description("Version 16")]
			v16 = 16,

			[Description("Version 17")]
			v17 = 17,

			[Description("Version 20")]
			v20 = 20,

			[Description("Keep as is")]
			KeepAsIs = -1,

			[Description("Unknown")]
			Unknown = -2
		}

		/// <summary>
		/// Members from PDF_A_1A on take consecutive values from 0 (PDF_A_3A is 3, PDF_A_2B is 4,
		/// PDF_E_1 is 26). IsPDFA, IsPDFX and IsEnabled test ranges of these values, so inserting
		/// or reordering members changes which formats those checks accept.
		/// </summary>
		public enum Format
		{
			[Description("Regular PDF")]
			PDF_Regular = -10,

			[Description("PDF/A-1a")]
			PDF_A_1A = 0,

			[Description("PDF/A-1b")]
			PDF_A_1B,

			[Description("PDF/A-2a")]
			PDF_A_2A,

			[Description("PDF/A-3a")]
			PDF_A_3A,

			[Description("PDF/A-2b")]
			PDF_A_2B,

			[Description("PDF/A-2u")]
			PDF_A_2U,

			[Description("PDF/A-3b")]
			PDF_A_3B,

			[Description("PDF/A-3u")]
			PDF_A_3U,

			[Description("PDF 1.0")]
			v_1_0,

			[Description("PDF 1.1")]
			v_1_1,

			[Description("PDF 1.2")]
			v_1_2,

			[Description("PDF 1.3")]
			v_1_3,

			[Description("PDF 1.4")]
			v_1_4,

			[Description("PDF 1.5")]
			v_1_5,

			[Description("PDF 1.6")]
			v_1_6,

			[Description("PDF 1.7")]
			v_1_7,
			
			[Description("PDF 2.0")]
			v_2_0,

			[Description("PDF/UA-1")]
			PDF_UA_1,

			[Description("PDF/X-1a:2001")]
			PDF_X_1A_2001,
			
			[Description("PDF/X-1a")]
			PDF_X_1A,
			
			[Description("PDF/X-3")]
			PDF_X_3,
			
			[Description("ZUGFeRD")]
			ZUGFeRD,

			[Description("PDF/A-4")]
			PDF_A_4,

			[Description("PDF/A-4e")]
			PDF_A_4E,

			[Description("PDF/A-4f")]
			PDF_A_4F,

			[Description("PDF/X-4")]
			PDF_X_4,

			[Description("PDF/E-1")]
			PDF_E_1
		}

		public static List<Tuple<string, int>> GetVersionNameTuples()
		{
			var list = new List<Tuple<string, int>>();
			
			foreach (FileVersion op in Enum.GetValues(typeof(FileVersion)))
			{
				// The range compares underlying values 13 to 20, which admits v13 through v17 and
				// v20; v10 to v12 and the negative members are left out.
				if (op >= FileVersion.v13 && op <= FileVersion.v20)
				{
					list.Add(new Tuple<string, int>(op.GetDescription(), (int)op));
				}
			}
			// Tuple sorting compares the description text first and the integer second, so the
			// order follows the text, not the enum value.
			list.Sort();
			
			// Inserting at index 0 twice gives "Keep as is", then the "---" separator, then the
			// sorted versions; -999 matches no enum member.
			list.Insert(0, new Tuple<string, int>("---", -999));
			list.Insert(0, new Tuple<string, int>(FileVersion.KeepAsIs.GetDescription(), (int)FileVersion.KeepAsIs));

			return list;
		}

		public static FileVersion FileVersionFromString(string fileVersionStr)
		{
			// Only the exact strings listed match; any other input, such as null or "1.40", yields
			// Unknown.
			return fileVersionStr switch
			{
				"1.0" => FileVersion.v10,
				"1.1" => FileVersion.v11,
				"1.2" => FileVersion.v12,
				"1.3" => FileVersion.v13,
				"1.4" => FileVersion.v14,
				"1.5" => FileVersion.v15,
				"1.6" => FileVersion.v16,
				"1.7" => FileVersion.v17,
				"2.0" => FileVersion.v20,
				_ => FileVersion.Unknown,
			};
		}

		public static List<Tuple<string, int>> GetFormatNameTuples()
		{
			var list = new List<Tuple<string, int>>();
			
			foreach (Format format in Enum.GetValues(typeof(Format)))
			{
				// Plain version entries and the regular format are never listed from the loop;
				// PDF_Regular is added separately below as the header entry.
				Format[] skip = { Format.PDF_Regular, Format.v_1_0, Format.v_1_1, Format.v_1_2, Format.v_1_3, Format.v_1_4, Format.v_1_5, Format.v_1_6, Format.v_1_7, Format.v_2_0 };
				if (!skip.Contains(format))
				{
					// Of the remaining formats only enabled ones are kept, which drops PDF/A-3a,
					// PDF/A-2u, PDF/A-3u, PDF/UA-1, both PDF/X-1a entries and ZUGFeRD.
					if (IsEnabled(format))
					{
						list.Add(new Tuple<string, int>(format.GetDescription(), (int)format));
					}
				}
			}
			list.Sort();
			
			// The two inserts at index 0 put the regular format first and the separator second,
			// ahead of the sorted entries.
			list.Insert(0, new Tuple<string, int>("---", -999));
			list.Insert(0, new Tuple<string, int>(Format.PDF_Regular.GetDescription(), (int)Format.PDF_Regular));

			return list;
		}

		/// <summary>
		/// Returns the same enabled format entries as GetFormatNameTuples, sorted by text, but
		/// without the regular-format header and separator.
		/// </summary>
		public static List<Tuple<string, int>> GetSpecializedFormatNameTuples()
		{
			var list = new List<Tuple<string, int>>();
			
			foreach (Format format in Enum.GetValues(typeof(Format)))
			{
				
				Format[] skip = { Format.PDF_Regular, Format.v_1_0, Format.v_1_1, Format.v_1_2, Format.v_1_3, Format.v_1_4, Format.v_1_5, Format.v_1_6, Format.v_1_7, Format.v_2_0 };
				
				if (!skip.Contains(format))
				{
					if (IsEnabled(format))
					{
						list.Add(new Tuple<string, int>(format.GetDescription(), (int)format));
					}
				}
			}
			
			list.Sort();

			return list;
		}

		public static List<Tuple<string, int>> GetFormatNameTuples_CLI()
		{
			var list = new List<Tuple<string, int>>();
			
			foreach (Format format in Enum.GetValues(typeof(Format)))
			{
				Format[] skip = { Format.PDF_Regular, Format.v_1_0, Format.v_1_1, Format.v_1_2, Format.v_1_3, Format.v_1_4, Format.v_1_5, Format.v_1_6, Format.v_1_7, Format.v_2_0 };
				if (!skip.Contains(format))
				{
					if (IsEnabled(format))
					{
						// Descriptions are lowered with the invariant culture, so names come out
						// as, for example, "pdf/a-2b".
						list.Add(new Tuple<string, int>(format.GetDescription().ToLowerInvariant(), (int)format));
					}
				}
			}
			list.Sort();
			
			// The regular-format entry is inserted after sorting so it stays first; this list has
			// no separator entry.
			list.Insert(0, new Tuple<string, int>(Format.PDF_Regular.GetDescription().ToLowerInvariant().TrimStart("pdf ", true, StringComparison.OrdinalIgnoreCase), (int)Format.PDF_Regular));

			return list;
		}

		/// <summary>
		/// Only the regular format and PDF/E-1 allow password protection; every PDF/A, PDF/X and
		/// other format returns false.
		/// </summary>
		public static bool PasswordProtectionIsAllowed(this Format format)
		{
			if (format == Format.PDF_Regular || format == Format.PDF_E_1)
			{
				return true;
			}
			return false;
		}

		public static bool IsRegular(this Format format)
		{
			return format == Format.PDF_Regular;
		}

		public static bool IsPDFA(this Format format)
		{
			// && binds tighter than ||, so this accepts values 0 to 7 (PDF/A-1a to PDF/A-3u) and
			// 22 to 24 (PDF/A-4, 4e, 4f); ZUGFeRD at 21 is not counted.
			if (format >= Format.PDF_A_1A && format <= Format.PDF_A_3U || format >= Format.PDF_A_4 && format <= Format.PDF_A_4F)
			{
				return true;
			}
			return false;
		}

		public static bool IsPDFX(this Format format)
		{
			// Values 18 to 20 cover PDF_X_1A_2001, PDF_X_1A and PDF_X_3. PDF_X_4 (25) is checked
			// separately because ZUGFeRD and the PDF/A-4 members lie between.
			if (format >= Format.PDF_X_1A_2001 && format <= Format.PDF_X_3 || format == Format.PDF_X_4)
			{
				return true;
			}
			return false;
		}

		public static bool IsPDFE(this Format format)
		{
			return format == Format.PDF_E_1;
		}

		public static bool IsPDFUA(this Format format)
		{
			return format == Format.PDF_UA_1;
		}

		private static bool IsEnabled(this Format format)
		{
			// The range PDF_A_1A to PDF_A_2B spans values 0 to 4 and includes PDF_A_3A at 3, which
			// is excluded explicitly. PDF_A_3B and PDF_X_3 are single picks. PDF_A_2U, PDF_A_3U,
			// PDF_UA_1, both PDF/X-1a members, ZUGFeRD and the version members fall through to
			// false.
			if (!(format == Format.PDF_Regular || format >= Format.PDF_A_1A && format <= Format.PDF_A_2B && format != Format.PDF_A_3A ||
			    format is Format.PDF_A_3B or Format.PDF_X_3 ||
			    format >= Format.PDF_A_4 && format <= Format.PDF_A_4F || format == Format.PDF_X_4 ||
			    format == Format.PDF_E_1))
			{
				return false;
			}
			return true;
		}
	}
}

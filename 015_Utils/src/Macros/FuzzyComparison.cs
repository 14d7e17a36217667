using System;
using Utils.Localization;

namespace Utils
{
	/// <summary>
	/// Comparison conditions of the filters (page size, number of pages): a value against a
	/// reference, with a tolerance for sizes.
	/// </summary>
	public static class FuzzyComparison
	{
		/// <summary>Stored as int in the settings; 0 (EqualTo) is the default.</summary>
		public enum Condition
		{
			EqualTo = 0,
			EqualToIgnoreCase,
			IndistinctEqual,
			Different,
			GT,
			LT,
			/// <summary>Number of conditions, not a condition.</summary>
			Count,
		}

		/// <summary>
		/// value compared with reference, values closer than tolerance counting as equal:
		/// GT needs value &gt; reference + tolerance, LT value &lt; reference - tolerance.
		/// </summary>
		public static bool ConditionIsTrue(this Condition condition, decimal value, decimal reference, decimal tolerance)
		{
			decimal diff = value - reference;
			tolerance = Math.Abs(tolerance);
			switch (condition)
			{
				case Condition.EqualTo:
				case Condition.EqualToIgnoreCase:
				case Condition.IndistinctEqual:
					return Math.Abs(diff) <= tolerance;
				case Condition.Different:
					return Math.Abs(diff) > tolerance;
				case Condition.GT:
					return diff > tolerance;
				case Condition.LT:
					return diff < -tolerance;
			}
			return false;
		}

		/// <summary>value compared with reference exactly (counts such as a number of pages).</summary>
		public static bool ConditionIsTrue_Exactly(Condition condition, int value, int reference)
		{
			return ConditionIsTrue(condition, value, reference, 0);
		}

		/// <summary>Text of the condition for the dialogs, e.g. "greater than".</summary>
		public static string GetConditionText(Condition condition)
		{
			switch (condition)
			{
				case Condition.EqualTo: return T._("equal to");
				case Condition.EqualToIgnoreCase: return T._("equal to (ignore case)");
				case Condition.IndistinctEqual: return T._("approximately equal to");
				case Condition.Different: return T._("different from");
				case Condition.GT: return T._("greater than");
				case Condition.LT: return T._("less than");
			}
			return condition.ToString();
		}

		/// <summary>English text of the condition for the job log, e.g. "is greater than".</summary>
		public static string GetShortConditionText(Condition condition)
		{
			switch (condition)
			{
				case Condition.EqualTo:
				case Condition.EqualToIgnoreCase: return "is equal to";
				case Condition.IndistinctEqual: return "is about";
				case Condition.Different: return "is not";
				case Condition.GT: return "is greater than";
				case Condition.LT: return "is less than";
			}
			return condition.ToString();
		}

		/// <summary>Sign of the condition: "=", "≈", "≠", "&gt;", "&lt;".</summary>
		public static string GetShortestConditionText(Condition condition)
		{
			switch (condition)
			{
				case Condition.EqualTo:
				case Condition.EqualToIgnoreCase: return "=";
				case Condition.IndistinctEqual: return "≈";
				case Condition.Different: return "≠";
				case Condition.GT: return ">";
				case Condition.LT: return "<";
			}
			return condition.ToString();
		}
	}
}

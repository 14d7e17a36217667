using System.Collections.Generic;
using System.Linq;

namespace Utils
{
	/// <summary>
	/// Extension methods on sequences and collections.
	/// </summary>
	public static class EnumerableExtensions
	{
		/// <summary>
		/// True for null or for a sequence with no element.
		/// </summary>
		public static bool IsNullOrEmpty<T>(this IEnumerable<T> e) => e == null || !e.Any();

		/// <summary>
		/// True for a sequence with no element (the sequence must not be null).
		/// </summary>
		public static bool IsEmpty<T>(this IEnumerable<T> e) => !e.Any();
	}
}

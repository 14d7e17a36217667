using System;
using System.Security.Cryptography;

namespace Utils
{
	/// <summary>
	/// Small generic helpers.
	/// </summary>
	public static class Gen
	{
		public static void Swap<T>(ref T a, ref T b)
		{
			T t = a;
			a = b;
			b = t;
		}

		public static bool IsLittleEndian() => BitConverter.IsLittleEndian;
	}

	public static class GenericExtensions
	{
		private static readonly RandomNumberGenerator rng = RandomNumberGenerator.Create();

		/// <summary>
		/// A random id other than 0.
		/// </summary>
		public static uint CreateUid32()
		{
			var b = new byte[4];
			uint uid;
			do
			{
				lock (rng)
					rng.GetBytes(b);
				uid = BitConverter.ToUInt32(b, 0);
			} while (uid == 0);
			return uid;
		}
	}
}

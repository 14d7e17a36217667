using System;

namespace GPInterfaceNET
{
	/// <summary>
	/// Entry points of the imaging engine as GPInterface calls them in a 64-bit process: an image handle, task ids
	/// with their Data_* structures in unmanaged memory, RC values as int. The engine is managed (GPEngine).
	/// </summary>
	internal static class GP64
	{
		public static IntPtr CreateImage () => GPEngine.CreateImage ();

		public static Int32 ProcessImage (IntPtr image, Int32 taskId, IntPtr data) => GPEngine.ProcessImage (image, taskId, data);

		public static Int32 GetInfoFromFile (String filepath, IntPtr info) => GPEngine.GetInfoFromFile (filepath, info);
	}

	/// <summary>
	/// The same entry points for a 32-bit process.
	/// </summary>
	internal static class GP32
	{
		public static IntPtr CreateImage () => GPEngine.CreateImage ();

		public static Int32 ProcessImage (IntPtr image, Int32 taskId, IntPtr data) => GPEngine.ProcessImage (image, taskId, data);

		public static Int32 GetInfoFromFile (String filepath, IntPtr info) => GPEngine.GetInfoFromFile (filepath, info);
	}
}

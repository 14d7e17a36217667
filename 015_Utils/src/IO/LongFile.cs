using System;
using System.IO;
using System.Text;

namespace Utils
{
	/// <summary>
	/// System.IO.File calls for paths of any length (see LongPathHelpers.ToFs).
	/// </summary>
	public static class LongFile
	{
		static string P(string path) => LongPathHelpers.ToFs(path);

		public static bool Exists(string path) => File.Exists(P(path));

		public static void Delete(string path) => File.Delete(P(path));

		public static FileStream Open(string path, FileMode mode, FileAccess access, FileShare share) => new FileStream(P(path), mode, access, share);

		public static FileStream OpenWrite(string path) => File.OpenWrite(P(path));

		public static string ReadAllText(string path) => File.ReadAllText(P(path));

		public static string ReadAllText(string path, Encoding encoding) => File.ReadAllText(P(path), encoding);

		public static string[] ReadAllLines(string path) => File.ReadAllLines(P(path));

		public static string[] ReadAllLines(string path, Encoding encoding) => File.ReadAllLines(P(path), encoding);

		public static byte[] ReadAllBytes(string path) => File.ReadAllBytes(P(path));

		public static void WriteAllText(string path, string contents, Encoding encoding) => File.WriteAllText(P(path), contents, encoding);

		public static void WriteAllBytes(string path, byte[] bytes) => File.WriteAllBytes(P(path), bytes);

		public static FileAttributes GetAttributes(string path) => File.GetAttributes(P(path));

		public static DateTime GetCreationTime(string path) => File.GetCreationTime(P(path));

		public static DateTime GetLastWriteTime(string path) => File.GetLastWriteTime(P(path));

		public static void SetLastWriteTime(string path, DateTime time) => File.SetLastWriteTime(P(path), time);

		/// <summary>
		/// Creation time of a file or folder; false when it does not exist or cannot be read.
		/// </summary>
		public static bool TryGetCreationTime(string path, out DateTime time)
		{
			time = default;
			try
			{
				string p = P(path);
				if (!File.Exists(p) && !Directory.Exists(p)) return false;
				time = File.GetCreationTime(p);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		public static bool TrySetCreationTime(string path, DateTime time)
		{
			try
			{
				File.SetCreationTime(P(path), time);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		public static bool TrySetLastWriteTime(string path, DateTime time)
		{
			try
			{
				File.SetLastWriteTime(P(path), time);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}
	}

	/// <summary>
	/// Size and times of one file.
	/// </summary>
	public class LongFileInfo
	{
		public long Length { get; private set; }
		public DateTime CreationTime { get; private set; }

		/// <summary>
		/// False when the file cannot be read; info is then an empty record (zero length, default times), so a sort key still exists.
		/// </summary>
		public static bool TryGetFileInfo(string path, out LongFileInfo info)
		{
			info = new LongFileInfo();
			try
			{
				var fi = new FileInfo(LongPathHelpers.ToFs(path));
				info.Length = fi.Length;
				info.CreationTime = fi.CreationTime;
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}
	}
}

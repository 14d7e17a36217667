namespace Utils
{
	/// <summary>
	/// Extension forms of FSExtensions members that are plain static methods there (also imported by 007 with using static).
	/// </summary>
	public static class FileExtensions
	{
		/// <summary>
		/// path.RenameFile(newPath, mode): see FSExtensions.RenameFile.
		/// </summary>
		public static bool RenameFile(this string src, string dst, ExistingFileMode mode) => FSExtensions.RenameFile(src, dst, mode);
	}
}

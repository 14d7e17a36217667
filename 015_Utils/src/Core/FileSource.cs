namespace Utils
{
	/// <summary>
	/// A file handed to a job: its path, the document it stands for, and its index in a list of files.
	/// </summary>
	public class FileSource
	{
		public string filepath;

		/// <summary>
		/// The original document when filepath is a working copy; null: filepath itself.
		/// </summary>
		public string originalFilepath;

		/// <summary>
		/// Index of the file in a list of files; -1 for a single file.
		/// </summary>
		public int index;

		public FileSource(string filepath, string originalFilepath = null, int index = -1)
		{
			this.filepath = filepath;
			this.originalFilepath = originalFilepath;
			this.index = index;
		}
	}
}

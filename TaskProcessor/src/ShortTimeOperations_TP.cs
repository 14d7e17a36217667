using Utils;

namespace TaskProcessor.Communicator
{
	/// <summary>
	/// A converter for short jobs of a settings dialog (previews): opened on demand in a folder of its own
	/// inside tempFolder, closed when done.
	/// </summary>
	public class ShortTimeOperations_TP : Converter
	{
		readonly string tempFolder;

		public ShortTimeOperations_TP(XmlLogger log, string tempFolder)
		{
			this.log = log;
			this.tempFolder = tempFolder;
		}

		/// <summary> Sets the client up (once); checkTaskLauncher: fails when TaskLauncher.exe is missing. </summary>
		public bool Open(bool checkTaskLauncher)
		{
			if (!this.TempFolderPath.IsNullOrEmpty())
				return true;
			if (Setup(this.tempFolder, "sto_", this.log, out string err, checkTaskLauncher))
				return true;
			this.log?.Error(err);
			return false;
		}

		/// <summary> Deletes the folder of the jobs. </summary>
		public void Close()
		{
			Cleanup();
			this.TempFolderPath = null;
		}
	}
}

using Utils;

namespace TaskProcessor.Communicator
{
	/// <summary> What the Upload action's settings dialogs (005) use to test their settings through TaskLauncher. </summary>
	public partial class TaskInvoker
	{
		/// <summary> [Result] ErrorDetails of the last job (null when it succeeded). </summary>
		public string ErrorDetails { get; private set; }

		/// <summary> Connects and logs in to the FTP/SFTP server of the settings; no file is moved. </summary>
		public RC CheckFtpSettings(Tp_FtpSettings ftp)
		{
			var ini = this.NewRequest(Tags.Verb.CheckFtpSettings);
			var check = ftp.Clone();
			check.deleteEmptySubfolders = false;
			check.Set(ini, "Ftp");
			ini.SetString(Tags.Ini.Query, Tags.Ini.OutFolder, this.TempFolderPath);
			return this.Execute(ini);
		}

		/// <summary> Posts the settings' name/value pairs and files to the URL; serverReturn is the response body. </summary>
		public RC CheckHttpConnection(Tp_UploadToHttpSettings http, ref byte[] serverReturn)
			=> this.UploadFilesToHttp(http, out serverReturn);
	}
}

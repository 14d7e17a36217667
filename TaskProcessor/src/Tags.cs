namespace TaskProcessor.Communicator
{
	/// <summary>
	/// Names of the sections, keys and verbs of the request INI that the client and TaskLauncher exchange.
	/// </summary>
	public static class Tags
	{
		public static class Ini
		{
			public const string Query = "Query";
			public const string Result = "Result";
			public const string Verb = "Verb";
			public const string Retcode = "Retcode";
			public const string ErrorDetails = "ErrorDetails";
			public const string Warning = "Warning";
			public const string Filepath = "Filepath";
			public const string OutFolder = "OutFolder";
			public const string OutFormat = "OutFormat";
			public const string OwnerId = "OwnerId";
			public const string MailBox = "MailBox";
			public const string IncomingEMail = "IncomingEMail";
			public const string Token = "Token";
			public const string MsgCount = "MsgCount";
			public const string Folders = "Folders";
			public const string Files = "Files";
			public const string AllPossibleApps = "AllPossibleApps";
		}

		/// <summary>
		/// [Query] Verb values: one per engine job.
		/// </summary>
		public static class Verb
		{
			public const string Convert = "Convert";
			public const string GetConversionsForFormat = "GetConversionsForFormat";
			public const string CheckMailBoxSettings = "CheckMailBoxSettings";
			public const string GenerateOAuth20Token = "GenerateOAuth20Token";
			public const string PrintFile = "PrintFile";
			public const string PrintFileList = "PrintFileList";
			public const string PrintFileListAsCollage = "PrintFileListAsCollage";
			public const string SignFile = "SignFile";
			public const string CsScript = "CsScript";
			public const string GetFileType = "GetFileType";
			public const string GetPagesCount = "GetPagesCount";
			public const string GetPageSizes = "GetPageSizes";
			public const string GetColorInfoPageList = "GetColorInfoPageList";
			public const string GetNotEmptyPages = "GetNotEmptyPages";
			public const string GetPagesWithBarcodes = "GetPagesWithBarcodes";
			public const string GetFileMetadata = "GetFileMetadata";
			public const string ExtractFiles = "ExtractFiles";
			public const string GetFtpFiles = "GetFtpFiles";
			public const string CheckFtpSettings = "CheckFtpSettings";
			public const string GetEMailMessages = "GetEMailMessages";
			public const string DoEMailMessagesAction = "DoEMailMessagesAction";
			public const string UploadFilesToFtp = "UploadFilesToFtp";
			public const string UploadFilesToHttp = "UploadFilesToHttp";
			public const string SendEMail = "SendEMail";
			public const string AppendPDFToPDFViaAcrobat = "AppendPDFToPDFViaAcrobat";
			public const string Convert2CMYK = "Convert2CMYK";
			public const string GetResolvedPrintSettings = "GetResolvedPrintSettings";
			public const string GetPrintFormats = "GetPrintFormats";
		}
	}
}

namespace Utils.ZenbeZoReport
{
	/// <summary>
	/// A support report for NorraLix's SendZenbezoReport verb: what the user wrote, who the user is, the ZIP to attach
	/// (optional) and the application's version and build.
	/// </summary>
	public class DataExchange
	{
		public string subject;
		public string message;
		public string userEmail;
		public string userName;
		public string zipFilePath;
		public string appVersion;
		public string appBuild;

		/// <summary>The report stored in the section; a missing entry gives "".</summary>
		public static DataExchange FromIni(IniFile ini, string section)
		{
			return new DataExchange
			{
				subject = ini.GetString(section, "Subject", ""),
				message = ini.GetString(section, "Message", ""),
				userEmail = ini.GetString(section, "UserEmail", ""),
				userName = ini.GetString(section, "UserName", ""),
				zipFilePath = ini.GetString(section, "ZipFilePath", ""),
				appVersion = ini.GetString(section, "AppVersion", ""),
				appBuild = ini.GetString(section, "AppBuild", ""),
			};
		}
	}
}

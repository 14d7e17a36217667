using System.IO;
using System.Linq;
using TaskProcessor.Communicator;
using Utils;
using Xunit;

namespace TaskLauncher.Tests
{
	/// <summary>
	/// The Upload action's connection test (CheckFtpSettings) against the local FTP and SFTP servers of
	/// tests/servers: it logs in and moves no file; a wrong password comes back with the server's answer.
	/// </summary>
	public class CheckFtpSettingsTests : TaskLauncherTestBase
	{
		[Theory]
		[InlineData(Tp_FtpSettings.ProtocolType.Tp_Ftp, 2121)]
		[InlineData(Tp_FtpSettings.ProtocolType.Tp_SFtp, 2222)]
		public void CheckFtpSettings_LogsInAndDownloadsNothing(Tp_FtpSettings.ProtocolType type, int port)
		{
			var home = File.ReadAllLines("/etc/passwd").Select(l => l.Split(':')).First(f => f[0] == "tluser")[5];
			var ftp = new Tp_FtpSettings { type = type, hostName = "127.0.0.1", port = port, userName = "tluser", password = "tlpass", startFolder = Path.Combine(home, "download"), sslMode = SslMode.None };
			Assert.Equal(RC.Success, tp.CheckFtpSettings(ftp));
			Assert.Empty(Directory.GetFiles(tp.TempFolderPath, "hello.txt", SearchOption.AllDirectories));

			ftp.password = "wrong";
			Assert.NotEqual(RC.Success, tp.CheckFtpSettings(ftp));
			Assert.False(tp.ErrorDetails.IsNullOrEmpty());
		}
	}
}

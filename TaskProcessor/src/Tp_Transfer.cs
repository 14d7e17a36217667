using System;
using System.Collections.Generic;
using System.Linq;
using Utils;

// The plug-ins and HotFolders use SslMode and Authentication with "using Utils" only.
namespace Utils
{
	/// <summary> None, Implicit, Explicit have the numbers of Rebex.Net.SslMode (and the engine's ITaskProc.SslMode). </summary>
	public enum SslMode
	{
		None = 0,
		Implicit = 1,
		Explicit = 2,
		/// <summary> Implicit on the SSL ports (465, 990, 993, 995), else explicit (STARTTLS). </summary>
		Auto = 3,
	}

	public enum Authentication
	{
		None = 0,
		Basic = 1,
		/// <summary>
		/// Exchange Online modern authentication: TaskLauncher gets an access token from norralix.exe (TLCore asks for it
		/// on OAuth20, NorraLix accepts ExchangeOnlineModernAuthentication: one value).
		/// </summary>
		OAuth20 = 2,
		ExchangeOnlineModernAuthentication = OAuth20,
		/// <summary> The OAuth20 choice of the e-mail dialogs (Upload's "Send to Email"): the same token path. </summary>
		OAuthWeb = OAuth20,
	}
}

namespace TaskProcessor.Communicator
{
	/// <summary> A server account and how it authenticates. </summary>
	public abstract class AuthenticationData : Tp_Base
	{
		public Authentication authentication = Authentication.Basic;
		public string server = "";
		public int port;
		public SslMode sslMode = SslMode.Auto;
		public string userName = "";
		public string password = "";
		/// <summary> OAuth application (Exchange Online). </summary>
		public string clientId = "";
		public string clientSecretValue = "";
		public string tenantId = "";

		/// <summary> sslMode with Auto resolved by the port. </summary>
		public SslMode ResolveAutoSsl()
		{
			if (this.sslMode != SslMode.Auto)
				return this.sslMode;
			return this.port == 465 || this.port == 990 || this.port == 993 || this.port == 995 ? SslMode.Implicit : SslMode.Explicit;
		}

		protected override void Read(Io io)
		{
			this.authentication = io.En("Authentication", this.authentication);
			this.server = io.Str("Server", this.server);
			this.port = io.Int("Port", this.port);
			this.sslMode = io.En("SslMode", this.sslMode);
			this.userName = io.Str("UserName", this.userName);
			this.password = io.Secret("Password", this.password);
			this.clientId = io.Str("ClientId", this.clientId);
			this.clientSecretValue = io.Secret("ClientSecretValue", this.clientSecretValue);
			this.tenantId = io.Str("TenantId", this.tenantId);
		}

		protected override void Write(Io io)
		{
			io.SetEn("Authentication", this.authentication);
			io.Set("Server", this.server);
			io.Set("Port", this.port);
			io.SetEn("SslMode", this.sslMode);
			io.Set("UserName", this.userName);
			io.SetSecret("Password", this.password);
			if (this.authentication == Authentication.OAuth20)
			{
				io.Set("ClientId", this.clientId);
				io.SetSecret("ClientSecretValue", this.clientSecretValue);
				io.Set("TenantId", this.tenantId);
			}
		}
	}

	/// <summary> A mailbox a hot folder takes its documents from ([IncomingEMail] of a request). </summary>
	public class Tp_IncomingEMailSettings : AuthenticationData
	{
		public enum ServerType
		{
			IMAP = 0,
			POP3 = 1,
		}

		public enum PostProcessAction
		{
			/// <summary> Left in the mailbox (seen). </summary>
			Bypass = 0,
			Move = 1,
			Delete = 2,
		}

		public ServerType serverType = ServerType.IMAP;
		public string startFolder = "INBOX";
		public bool getOnlyUnreadMessages = true;
		/// <summary> Only messages that arrived within this span (ticks); 0: all. </summary>
		public long arrivedSince;
		public PostProcessAction processedFilesAction = PostProcessAction.Bypass;
		public string processedFolder = "";
		public bool processedMarkAsRead = true;
		public PostProcessAction failedFilesAction = PostProcessAction.Bypass;
		public string failedFolder = "";
		public bool failedMarkAsRead = true;

		public Tp_IncomingEMailSettings()
		{
			this.port = 993;
		}

		public static Tp_IncomingEMailSettings FromIni(IniFile ini, string section) => FromIni<Tp_IncomingEMailSettings>(ini, section);

		public void Assign(Tp_IncomingEMailSettings rhs) => AssignFields(rhs, typeof(Tp_IncomingEMailSettings));

		protected override void Read(Io io)
		{
			base.Read(io);
			this.serverType = io.En("ServerType", this.serverType);
			this.startFolder = io.Str("StartFolder", this.startFolder);
			this.getOnlyUnreadMessages = io.Bool("GetOnlyUnreadMessages", this.getOnlyUnreadMessages);
			this.arrivedSince = io.Long("ArrivedSince", this.arrivedSince);
			this.processedFilesAction = io.En("ProcessedFilesAction", this.processedFilesAction);
			this.processedFolder = io.Str("ProcessedFolder", this.processedFolder);
			this.processedMarkAsRead = io.Bool("ProcessedMarkAsRead", this.processedMarkAsRead);
			this.failedFilesAction = io.En("FailedFilesAction", this.failedFilesAction);
			this.failedFolder = io.Str("FailedFolder", this.failedFolder);
			this.failedMarkAsRead = io.Bool("FailedMarkAsRead", this.failedMarkAsRead);
		}

		protected override void Write(Io io)
		{
			base.Write(io);
			io.SetEn("ServerType", this.serverType);
			io.Set("StartFolder", this.startFolder);
			io.Set("GetOnlyUnreadMessages", this.getOnlyUnreadMessages);
			io.Set("ArrivedSince", this.arrivedSince);
			io.SetEn("ProcessedFilesAction", this.processedFilesAction);
			if (this.processedFilesAction == PostProcessAction.Move)
				io.Set("ProcessedFolder", this.processedFolder);
			io.Set("ProcessedMarkAsRead", this.processedMarkAsRead);
			io.SetEn("FailedFilesAction", this.failedFilesAction);
			if (this.failedFilesAction == PostProcessAction.Move)
				io.Set("FailedFolder", this.failedFolder);
			io.Set("FailedMarkAsRead", this.failedMarkAsRead);
		}
	}

	/// <summary> What is done with one message of a mailbox after its document was processed. </summary>
	public class Tp_EMailPostProcess : Tp_Base
	{
		public string uid;
		public Tp_IncomingEMailSettings.PostProcessAction action;
		public string folder;
		public bool markAsRead;

		/// <summary> Left as it is: not moved, not deleted, not marked. </summary>
		public bool NothingToDo() => this.action == Tp_IncomingEMailSettings.PostProcessAction.Bypass && !this.markAsRead;

		protected override void Read(Io io)
		{
			this.uid = io.Str("Uid", this.uid);
			this.action = io.En("Action", this.action);
			this.folder = io.Str("Folder", this.folder);
			this.markAsRead = io.Bool("MarkAsRead", this.markAsRead);
		}

		protected override void Write(Io io)
		{
			io.Set("Uid", this.uid);
			io.SetEn("Action", this.action);
			if (this.action == Tp_IncomingEMailSettings.PostProcessAction.Move)
				io.Set("Folder", this.folder);
			io.Set("MarkAsRead", this.markAsRead);
		}
	}

	/// <summary> An SMTP server and the mail sent through it. </summary>
	public class Tp_SMTPServerSettings : AuthenticationData
	{
		public virtual string Def_Subject => "{*DocName}";
		public virtual string Def_Body => "";
		public virtual string Def_Person => "";

		public string fromAddress = "";
		public string fromPerson;
		public string toAddress = "";
		public string subject;
		public string body;

		public Tp_SMTPServerSettings()
		{
			this.port = 587;
			this.subject = Def_Subject;
			this.body = Def_Body;
			this.fromPerson = Def_Person;
		}

		public static Tp_SMTPServerSettings FromIni(IniFile ini, string section) => FromIni<Tp_SMTPServerSettings>(ini, section);

		public virtual Tp_SMTPServerSettings Clone()
		{
			var c = (Tp_SMTPServerSettings)Activator.CreateInstance(GetType());
			c.Assign(this);
			return c;
		}

		public virtual void Assign(Tp_SMTPServerSettings rhs) => AssignFields(rhs, typeof(Tp_SMTPServerSettings));

		/// <summary> False with the name of the first missing value. </summary>
		public bool IsDataFilledIn(out string missing)
		{
			missing = this.server.IsNullOrWhiteSpace() ? "server" :
				this.port <= 0 ? "port" :
				this.fromAddress.IsNullOrWhiteSpace() ? "fromAddress" :
				this.toAddress.IsNullOrWhiteSpace() ? "toAddress" :
				this.authentication == Authentication.Basic && this.userName.IsNullOrWhiteSpace() ? "userName" : null;
			return missing == null;
		}

		protected override void Read(Io io)
		{
			base.Read(io);
			this.fromAddress = io.Str("FromAddress", this.fromAddress);
			this.fromPerson = io.Str("FromPerson", Def_Person);
			this.toAddress = io.Str("ToAddress", this.toAddress);
			this.subject = io.Str("Subject", Def_Subject);
			this.body = io.Str("Body", Def_Body);
		}

		protected override void Write(Io io)
		{
			base.Write(io);
			io.Set("FromAddress", this.fromAddress);
			io.Set("FromPerson", this.fromPerson);
			io.Set("ToAddress", this.toAddress);
			io.Set("Subject", this.subject);
			io.Set("Body", this.body);
		}
	}

	/// <summary> An FTP or SFTP server (upload target or hot folder source). </summary>
	public class Tp_FtpSettings : Tp_Base
	{
		public enum ProtocolType
		{
			Tp_Ftp = 0,
			FTP = Tp_Ftp,
			Tp_SFtp = 1,
			SFTP = Tp_SFtp,
		}

		public enum SFtpAuthentication
		{
			Password = 0,
			/// <summary> Key file and password. </summary>
			PrivateKey = 1,
			OnlyPrivateKey = 2,
		}

		public ProtocolType type = ProtocolType.Tp_Ftp;
		public string hostName = "";
		public int port = 21;
		public SslMode sslMode = SslMode.None;
		public string userName = "";
		public string password = "";
		public string startFolder = "/";
		public ExistingFileMode existingFileMode = ExistingFileMode.Overwrite;
		public SFtpAuthentication authentication = SFtpAuthentication.Password;
		public string keyFile = "";
		public string keyFilePassword = "";
		/// <summary> Source: subfolders are read too, their structure kept, emptied ones deleted. </summary>
		public bool recurseSubFolders;
		public bool keepOriginalSubfolders;
		public bool deleteEmptySubfolders;
		public List<string> includeMasks = new List<string>();
		public List<string> excludeMasks = new List<string>();

		public bool IsDataFilled => !this.hostName.IsNullOrWhiteSpace() && this.port > 0;

		public static Tp_FtpSettings FromIni(IniFile ini, string section) => FromIni<Tp_FtpSettings>(ini, section);

		public Tp_FtpSettings Clone()
		{
			var c = new Tp_FtpSettings();
			c.Assign(this);
			return c;
		}

		public void Assign(Tp_FtpSettings rhs) => AssignFields(rhs, typeof(Tp_FtpSettings));

		protected override void Read(Io io)
		{
			this.type = io.En("Type", this.type);
			this.hostName = io.Str("HostName", this.hostName);
			this.port = io.Int("Port", this.port);
			this.sslMode = io.En("SslMode", this.sslMode);
			this.userName = io.Str("UserName", this.userName);
			this.password = io.Secret("Password", this.password);
			this.startFolder = io.Str("StartFolder", this.startFolder);
			this.existingFileMode = io.En("ExistingFileMode", this.existingFileMode);
			this.authentication = io.En("SFtpAuthentication", this.authentication);
			this.keyFile = io.Str("KeyFile", this.keyFile);
			this.keyFilePassword = io.Secret("KeyFilePassword", this.keyFilePassword);
			this.recurseSubFolders = io.Bool("RecurseSubfolders", this.recurseSubFolders);
			this.keepOriginalSubfolders = io.Bool("KeepOriginalSubfolders", this.keepOriginalSubfolders);
			this.deleteEmptySubfolders = io.Bool("DeleteEmptySubfolders", this.deleteEmptySubfolders);
			this.includeMasks = io.List("IncludeMask");
			this.excludeMasks = io.List("ExcludeMask");
		}

		protected override void Write(Io io)
		{
			io.SetEn("Type", this.type);
			io.Set("HostName", this.hostName);
			io.Set("Port", this.port);
			io.Set("UserName", this.userName);
			io.Set("StartFolder", this.startFolder);
			io.SetEn("ExistingFileMode", this.existingFileMode);
			if (this.type == ProtocolType.Tp_Ftp)
			{
				io.SetEn("SslMode", this.sslMode);
				io.SetSecret("Password", this.password);
			}
			else
			{
				io.SetEn("SFtpAuthentication", this.authentication);
				if (this.authentication != SFtpAuthentication.OnlyPrivateKey)
					io.SetSecret("Password", this.password);
				if (this.authentication != SFtpAuthentication.Password)
				{
					io.Set("KeyFile", this.keyFile);
					io.SetSecret("KeyFilePassword", this.keyFilePassword);
				}
			}
			io.Set("RecurseSubfolders", this.recurseSubFolders);
			io.Set("KeepOriginalSubfolders", this.keepOriginalSubfolders);
			io.Set("DeleteEmptySubfolders", this.deleteEmptySubfolders);
			io.Set("IncludeMask", this.includeMasks);
			io.Set("ExcludeMask", this.excludeMasks);
		}
	}

	/// <summary> An HTTP form upload: URL, form fields (name, value) and files (field, MIME type, path). </summary>
	public class Tp_UploadToHttpSettings : Tp_Base
	{
		public string url = "";
		public List<Tuple<string, string>> nameValuePairs = new List<Tuple<string, string>>();
		public List<Tuple<string, string, string>> files = new List<Tuple<string, string, string>>();
		public bool basicAuthentication;
		public string userName = "";
		public string password = "";

		public bool IsDataFilled => Uri.TryCreate(this.url, UriKind.Absolute, out var u) && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps);

		/// <summary> Adds a file sent in the form field name. </summary>
		public void AddFile(string name, string mimeType, string filepath) => this.files.Add(Tuple.Create(name, mimeType, filepath));

		public void Assign(Tp_UploadToHttpSettings rhs) => AssignFields(rhs, typeof(Tp_UploadToHttpSettings));

		public virtual bool Equals(in Tp_UploadToHttpSettings rhs)
		{
			return rhs != null && this.url == rhs.url && this.basicAuthentication == rhs.basicAuthentication &&
				this.userName == rhs.userName && this.password == rhs.password &&
				this.nameValuePairs.SequenceEqual(rhs.nameValuePairs) && this.files.SequenceEqual(rhs.files);
		}

		protected override void Read(Io io)
		{
			this.url = io.Str("Url", this.url);
			this.basicAuthentication = io.Bool("Authentication", this.basicAuthentication);
			this.userName = io.Str("UserName", this.userName);
			this.password = io.Secret("Password", this.password);
			this.nameValuePairs = new List<Tuple<string, string>>();
			for (int i = 0; io.Has($"Pair_{i}"); i++)
				this.nameValuePairs.Add(Tuple.Create(io.ini.GetString(io.section, io.K($"Pair_{i}"), "", 0), io.ini.GetString(io.section, io.K($"Pair_{i}"), "", 1)));
			this.files = new List<Tuple<string, string, string>>();
			for (int i = 0; io.Has($"File_{i}"); i++)
				this.files.Add(Tuple.Create(io.ini.GetString(io.section, io.K($"File_{i}"), "", 0), io.ini.GetString(io.section, io.K($"File_{i}"), "", 1), io.ini.GetString(io.section, io.K($"File_{i}"), "", 2)));
		}

		protected override void Write(Io io)
		{
			io.Set("Url", this.url);
			io.Set("Authentication", this.basicAuthentication);
			if (this.basicAuthentication)
			{
				io.Set("UserName", this.userName);
				io.SetSecret("Password", this.password);
			}
			for (int i = 0; i < this.nameValuePairs.Count; i++)
			{
				io.ini.SetString(io.section, io.K($"Pair_{i}"), this.nameValuePairs[i].Item1, 0);
				io.ini.SetString(io.section, io.K($"Pair_{i}"), this.nameValuePairs[i].Item2, 1);
			}
			for (int i = 0; i < this.files.Count; i++)
			{
				io.ini.SetString(io.section, io.K($"File_{i}"), this.files[i].Item1, 0);
				io.ini.SetString(io.section, io.K($"File_{i}"), this.files[i].Item2, 1);
				io.ini.SetString(io.section, io.K($"File_{i}"), this.files[i].Item3, 2);
			}
		}
	}
}

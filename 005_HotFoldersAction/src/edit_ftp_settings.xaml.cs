/*
 * A WPF dialog edits the FTP, FTPS or SFTP settings of an upload action, and the file also defines
 * an SMTP settings subclass. The constructor loads the action's ftp settings into a working
 * Tp_FtpSettings. Its fields are exposed as bound properties and passed through the "Settings"
 * section of IniFile objects for the base class's regular and extended views. OK writes
 * currentSettings back into the action data. Test checks a copy of the settings on the thread pool
 * and shows the outcome. Tp_TorlaRiaSMTPSettings adds an attach-document flag that goes through
 * Clone, Assign, Get and Set.
 */
using Utils;
using Utils.Controls;
using Utils.Localization;

using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml.Serialization;

namespace HotFolders.Action {
	public partial class Edit_Ftp_SettingsDialog : PluginAction_SettingsDialogBase {

		/// <summary>
		/// Action data being edited; currentSettings is written back into it only from the OK
		/// callback.
		/// </summary>
		private Upload_Action.Data d;

		public bool IsDataFilled => ftpdata.IsDataFilled;

		/// <summary>
		/// Working settings behind every bound property below and behind the Regular view INI
		/// transfer.
		/// </summary>
		readonly TaskProcessor.Communicator.Tp_FtpSettings ftpdata = new TaskProcessor.Communicator.Tp_FtpSettings();
		/// <summary>
		/// An empty property name tells WPF that all properties changed, so dependent values such
		/// as ProtocolType and Port refresh together.
		/// </summary>
		public string HostName { get { return ftpdata.hostName; } set { ftpdata.hostName = value; OnPropertyChanged(""); } }
		public string UserName { get { return ftpdata.userName; } set { ftpdata.userName = value; OnPropertyChanged(""); } }
		public string Password { get { return ftpdata.password; } set { ftpdata.password = value; OnPropertyChanged(""); } }

		public string StartFolder { get { return ftpdata.startFolder; } set { ftpdata.startFolder = value; OnPropertyChanged(""); } }

		public int Port { get { return ftpdata.port; } set { ftpdata.port = value; OnPropertyChanged(""); } }
		public ExistingFileMode ExistingFile { get { return ftpdata.existingFileMode; } set { ftpdata.existingFileMode = value; OnPropertyChanged(""); } }

		/// <summary>
		/// Maps settings to combobox tags: FTP with SslMode.None gives 1, FTP with any other SSL
		/// mode (Explicit, Implicit, Auto) gives 2, and any non-FTP type gives 3.
		/// </summary>
		public int ProtocolType { get {
				if( ftpdata.type == TaskProcessor.Communicator.Tp_FtpSettings.ProtocolType.Tp_Ftp ) {

					return ftpdata.sslMode == SslMode.None ? 1 : 2;

				} else {
					return 3;
				}
			}
			set {
				// Values outside 1 to 3 leave type and sslMode unchanged but still reset Port
				// below; choosing 3 keeps the previous sslMode.
				switch( value ) {
				case 1:
					ftpdata.type = TaskProcessor.Communicator.Tp_FtpSettings.ProtocolType.Tp_Ftp;
					ftpdata.sslMode = SslMode.None;
					break;
				case 2:
					ftpdata.type = TaskProcessor.Communicator.Tp_FtpSettings.ProtocolType.Tp_Ftp;
					ftpdata.sslMode = SslMode.Explicit;
					break;
				case 3:
					ftpdata.type = TaskProcessor.Communicator.Tp_FtpSettings.ProtocolType.Tp_SFtp;
					break;
				}
				// Every protocol change overwrites the port, so a custom port is lost when
				// switching, e.g. FTPS on port 990 becomes SFTP on port 22.
				if( ftpdata.type == TaskProcessor.Communicator.Tp_FtpSettings.ProtocolType.Tp_SFtp ) {
					Port = 22;
				} else {
					Port = 21;
				}
				OnPropertyChanged("");
			}
		}

		private readonly EditSettingsData esdata;


		public Edit_Ftp_SettingsDialog( Upload_Action data,  Upload_Action.Data d, EditSettingsData esdata ) {

			this.d = d;
			this.esdata = esdata;
			customizeDialog = esdata.customizeDialog;

			// Loaded before InitializeComponent so the first binding pass reads the stored values.
			ftpdata.Assign(d.ftp);

			data.GetVariantDescription(d.variant, out string toolTip, out string shellFolderName, out object icon);
			Icon = icon as ImageSource;

			InitializeComponent();

			if( esdata.additionalResourceDict != null ) {
				Resources.MergedDictionaries.Add(  new ResourceDictionary() {
					Source = new Uri(esdata.additionalResourceDict, UriKind.Absolute)
				} );
			}

			// Base-class fields must be set before FillCurrentView and On_Ctor_Finished use them.
			psh = d;
			extended_pg = Extended_pg;
			regular_grd = Regular_grd;
			extended_grd = Extended_grd;
			delim = Delim;


			// The saved size is applied only without a customizeDialog and when both dimensions
			// are positive.
			if( customizeDialog == null && d.dialogWidth > 0 && d.dialogHeight > 0 ) {
				BeginInit();
				Width = d.dialogWidth;
				Height = d.dialogHeight;
				EndInit();
			}

			ProtocolType_cbx.Items.Add( new ComboBoxItem() { Content = "FTP - File Transfer Protocol".T(), Tag = 1 } );
			ProtocolType_cbx.Items.Add( new ComboBoxItem() { Content = "FTPS - FTP with TLS/SSL".T(), Tag = 2 } );
			ProtocolType_cbx.Items.Add( new ComboBoxItem() { Content = "SFTP - SSH File Transfer Protocol".T(), Tag = 3 } );

			// Distinct drops enum members that share a value, so each mode appears once.
			foreach( ExistingFileMode m in Enum.GetValues( typeof( ExistingFileMode ) ).Cast<ExistingFileMode>().Distinct() ) {
				_ = ExistingFileMode_cbx.Items.Add( new ComboBoxItem() { Content = LocalizedEnums.GetNameOf_ExistingFileMode( m ), Tag = m } );
			}

			Extended_pg.ShowSearchPanel = true;

			d.ToIni( currentSettings );
			// Defaults come from a fresh settings object run through Get on a new IniFile, so they
			// are whatever Get yields for that section, stored under "Settings".
			var defSettings = new TaskProcessor.Communicator.Tp_FtpSettings();
			defSettings.Get( new IniFile(), "Dummy");
			defSettings.Set( defaultSettings, "Settings" );

			FillCurrentView();

			On_Ctor_Finished( Grid_grd );
		}


		private void Window_Loaded( object sender, RoutedEventArgs e ) {
			On_Window_Loaded();
		}

		private void Window_Closed( object sender, EventArgs e ) {
			ExitFromTestMode();
		}

		private void Ok_btn_Click( object sender, RoutedEventArgs e ) {
			On_Ok_btn_Clicked( () => d.FromIni( currentSettings ) );
		}

		protected override void RegularViewToIni( IniFile ini ) {

			ftpdata.Set( ini, "Settings" );
		}

		protected override void RegularViewFromIni( IniFile ini ) {
			ftpdata.Get( ini, "Settings" );

			OnPropertyChanged("");
		}

		/// <summary>
		/// Builds the property grid from the INI section and removes four folder-scan keys so the
		/// grid does not show them.
		/// </summary>
		protected override void ExtendedViewFromIni( IniFile ini ) {
			PropertyItemList pl = new PropertyItemList();
			TaskProcessor.Communicator.Tp_DataStructExtender.Set( TaskProcessor.Communicator.Tp_FtpSettings.FromIni( ini, "Settings" ), pl, "FTP".T(), "Settings" );


			pl.RemoveItem( "Settings", "RecurseSubfolders" );
			pl.RemoveItem( "Settings", "MoveFiles" );
			pl.RemoveItem( "Settings", "IncludeMask" );
			pl.RemoveItem( "Settings", "ExcludeMask" );

			Extended_pg.FromList( pl );
		}

		private async void Test_btn_Click( object sender, RoutedEventArgs e ) {
			// A second click while testing acts as cancel; the running check is not stopped, only
			// its result is ignored.
			if( inTPTestingMode ) {
				isCancellingDuringTheTestingOperation = true;
				ExitFromTestMode();

				Result_edt.Foreground = Brushes.Red;
				Result_edt.Text = "Test canceled".T();


				return;
			}


			{
				// Created once and reused on later tests; null means no test can run.
				tpc = tpc ?? DesignTime_TP.Create( this, esdata, "Test_FTP_" );
			}

			if( tpc == null ) {
				return;
			}

			EnterToTestMode();
			// The check runs on the thread pool so the window stays responsive. It works on a copy
			// of ftpdata, so edits made after a cancel do not reach the running check.
			var checkData = new TaskProcessor.Communicator.Tp_FtpSettings();
			checkData.Assign( ftpdata );
			RC rc = await Task.Run( () => tpc.CheckFtpSettings( checkData ) );
			// Set by a cancel during the await; the late result is dropped and the flag is reset
			// for the next test.
			if( isCancellingDuringTheTestingOperation ) {
				isCancellingDuringTheTestingOperation = false;
				return;
			}
			if( rc == RC.OK ) {
				Result_edt.Foreground = Brushes.Green;
				Result_edt.Text = "Connection successful".T();

			} else {
				Result_edt.Foreground = Brushes.Red;

				if( !tpc.ErrorDetails.IsNullOrEmpty() )
					Result_edt.Text = rc.GetDescription() + ":\n\n" + tpc.ErrorDetails;
				else
					Result_edt.Text = "Failed: " + rc.GetDescription();
			}

			// Parameters come from the live ftpdata, which may differ from checkData if edited
			// during the test.
			Result_edt.Text += "\n\n" + ConnectionParams();

			ExitFromTestMode();
			isCancellingDuringTheTestingOperation = false;

		}

		string ConnectionParams() {
			var userSslMode = ftpdata.sslMode;
			// Auto is resolved by port for display: 143 gives Explicit, and every other port, e.g.
			// 21 or 993, gives Implicit.
			if( userSslMode == SslMode.Auto ) {
				switch( ftpdata.port ) {
				case 143:	// imap
					userSslMode = SslMode.Explicit;
					break;
				case 993:
				default:
					userSslMode = SslMode.Implicit;
					break;
				}
			}

			// Any mode not matched below leaves the connection text empty.
			string conn = "";
			switch( userSslMode ) {
			case SslMode.None:
				conn = "None";
				break;
			case SslMode.Implicit:
				conn = "Implicit (Secure to dedicated port (TLS))";
				break;
			case SslMode.Explicit:
				conn = "Explicit (Secure to regular port (STARTTLS))";
				break;
			}


			return
				$"HostName: {ftpdata.hostName}, {ftpdata.type}, Port: {ftpdata.port}\n" +
				"Connection: " + conn + "\n" +
				"Username: " + ftpdata.userName;
		}



		private void EnterToTestMode() {
			Result_edt.Visibility = Visibility.Visible;
			Result_edt.Text = "Trying to connect…".T() + "\n\n" + ConnectionParams();

			Regular_grd.IsEnabled = false;
			Btns_grd.IsEnabled = false;
			BusyIndicator_grd.Visibility = Visibility.Visible;

			inTPTestingMode = true;
		}

		/// <summary>
		/// Leaves Result_edt visible so the last message stays readable; also called on window
		/// close.
		/// </summary>
		private void ExitFromTestMode() {
			Regular_grd.IsEnabled = true;
			Btns_grd.IsEnabled = true;
			BusyIndicator_grd.Visibility = Visibility.Hidden;
			inTPTestingMode = false;
		}

	}


	/// <summary>
	/// SMTP settings with fixed default subject, body and sender text, plus a flag for attaching
	/// the document.
	/// </summary>
	public class Tp_TorlaRiaSMTPSettings : TaskProcessor.Communicator.Tp_SMTPServerSettings {
		public bool attachDocumentToEMail;


		public override string Def_Subject => "\"{*DocName}\" received from TorlaRia";

		public override string Def_Body { get { return "{*Date(dd.MM.yyyy)} {*Time}.\nTorlaRia sent \"{*DocPath}\" to {*ToAddress}"; } }
		public override string Def_Person { get { return "TorlaRia"; } }


		/// <summary>
		/// Creates the subclass so Assign also copies attachDocumentToEMail.
		/// </summary>
		public override TaskProcessor.Communicator.Tp_SMTPServerSettings Clone() {
			var copy = new Tp_TorlaRiaSMTPSettings();
			copy.Assign( this );
			return copy;
		}

		public override void Assign( TaskProcessor.Communicator.Tp_SMTPServerSettings rhs ) {
			base.Assign( rhs );

			// From a plain Tp_SMTPServerSettings the flag keeps its current value.
			if( rhs is Tp_TorlaRiaSMTPSettings p ) {
				attachDocumentToEMail = p.attachDocumentToEMail;
			}
		}

		public override void Get( IniFile ini, string section, string name = "" ) {
			// The base always reads with an empty name, whatever name is passed.
			base.Get( ini, section, "" );

			// A missing key yields true, so attaching is on by default.
			attachDocumentToEMail = ini.GetBool( section, "AttachDocumentToEMail", true );
		}

		public override void Set( IniFile ini, string section, string name = "" ) {
			base.Set( ini, section, "" );

			ini.SetBool( section, "AttachDocumentToEMail", attachDocumentToEMail );
		}
	}
}

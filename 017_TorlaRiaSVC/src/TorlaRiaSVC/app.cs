/*
 * Runs a Windows service that keeps the processor program running. A one-second timer checks the
 * processor's status: while it is Closed the service launches the executable with "-service", and
 * otherwise each tick with no message counts toward declaring it Closed. Messages arriving over
 * the named pipe reset that count and move the status, so the pipe events and the timer callback
 * share the status, counters and current connection. Pausing or stopping halts the timer and asks
 * the processor to quit; repeated start failures or a processor init error stop the service.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.Security.Cryptography;
using System.Threading;
using System.Runtime.ExceptionServices;
using TorlaRia;
using Utils;
using static Utils.Win32;
using NamedPipeWrapper;

using static Utils.Logger;
using Utils.Localization;
using T = Utils.Localization.T;


namespace TorlaRiaSVC {
internal class SvcSettings : AppSettings {
	internal bool setServiceInitialPrerequisites;

	/// <summary>
	/// forAllUsers picks CommonApplicationData or ApplicationData as the base folder of the
	/// TorlaRia.settings file.
	/// </summary>
	public SvcSettings( bool forAllUsers ) {
		Fid = (forAllUsers? Environment.SpecialFolder.CommonApplicationData : Environment.SpecialFolder.ApplicationData);
		SubFolderName = FileName = "TorlaRia";
		FileExt = "settings";
		Setup(null);
	}

	public override bool Load() {
		Clear();
		LoadFromFile(FilePath);
		// A missing file or key leaves this true, so service initials are set by default.
		setServiceInitialPrerequisites = GetBool("TorlaRia", "SetServiceInitialPrerequisites", true);
		return true;
	}
}


/// <summary>
/// The service provides proper protection against terminating the main program's process and starts it if it is terminated
/// </summary>
/// <remarks>
/// It uses IPC-channel to test whether the app still alive, and immediately restore the process if it has gone
/// Also checks for the app has not been launched, and launch one immediately.
/// </remarks>
public partial class Service1 : ServiceBase {
	readonly NamedPipeClient<IpcMessage> client = new NamedPipeClient<IpcMessage>(App.pipeName);
	ProcessorStatus _processorStatus;
	/// <summary>
	/// Logs only real transitions, so repeated Alive messages don't flood the trace log.
	/// </summary>
	internal ProcessorStatus ProcessorStatus { get { return _processorStatus; } set { if (_processorStatus != value) { log.Trace($"ProcessorStatus changed: {_processorStatus} -> {value}"); _processorStatus = value; } } }
	/// <summary>
	/// Counts timer ticks without a message; -1 means a message just arrived.
	/// </summary>
	int linkWithProcessor = -1;
	const int attemptsStartProcessor = 3;
	int attemptStartProcessor;
	Timer linkWithProcessor_Timer;
	volatile NamedPipeConnection <IpcMessage,IpcMessage> connection;
	readonly LogEx log;
	readonly SvcSettings appSettings;
	bool firstStart = true;
	bool ProcessorStarting;		// для блокировки вызова Process.Start несколько раз подряд
	bool ServiceStopped;
	const int linkWithProcessorMax = 4;		// not respond 4 timer intervals in a row - app has crashed
	const int linkWithProcessorInterval = 1;	// every n seconds

	/// <summary>
	/// Log setup comes first so the rest of construction can log; the IPC handlers are attached
	/// before StartWork calls client.Start.
	/// </summary>
	public Service1() {
		InitializeComponent();
		log = new LogEx();
		log.Setup();

		// Overrides the "Service1" set by InitializeComponent.
		ServiceName = App.FMSERVICE_NAME;
		CanStop = true;
		CanPauseAndContinue = true;

		appSettings = new SvcSettings(true);
		appSettings.Load();

		client.ServerMessage += Ipc_OnServerMessage;
		client.Disconnected += Ipc_OnDisconnected;
		client.Error += Ipc_OnError;

		AppDomain.CurrentDomain.UnhandledException += UnhandledException_Handler;
	}

	/// <summary>
	///  любые неперехваченные исключения в приложении
	/// </summary>
	[HandleProcessCorruptedStateExceptions, System.Security.SecurityCritical]
	void UnhandledException_Handler(object sender, UnhandledExceptionEventArgs args) {
		// Everything is wrapped so a failure while logging the crash can't raise a second
		// exception from this handler.
		try {
			if( log == null ) return;
			log.RestoreOutput(null, "e");
			var rec = log.RedirectOutputTo(log.NewRec_Fatal("An unhandled exception occurred. FMService crashed"));
			var ex = args.ExceptionObject as Exception;
			if( ex != null )
				log.Error(ex.ToString());		// (! ex.Message)
			log.RestoreOutput(rec);
			log.Cleanup();
		} catch { }
	}

	protected override void OnShutdown() {
		log.Info("Shutdown");

		StopWork();
		
		log.Info("SVC ended");
		log.Cleanup();
	}

	protected override void OnStart( string[] args ) {
		log.Info("Starting");

		// firstStart keeps SetServiceInitials to one call per process.
		if( firstStart ) {
			firstStart = false;
			if( appSettings.setServiceInitialPrerequisites ) {
				log.Info("First start, try to set service initials");
				ServiceHelper.SetServiceInitials(log);
			} else {
				log.Info("First start, set service initials disabled");
			}
		}

		// Cleared before StartWork so StartProcessor is allowed again after an earlier OnStop.
		ServiceStopped = false;

		StartWork();
		log.Info("Started");
	}

	protected override void OnStop() {
		log.Info("Stopping");
		ServiceStopped = true;
		StopWork();
		log.Info("Stopped");
	}

	protected override void OnPause() {
		log.Info("Pause");
		StopWork();
	}

	protected override void OnContinue() {
		log.Info("Continue");
		StartWork();
	}

	void StartWork() {
		client.Start();
		if( linkWithProcessor_Timer == null )
			linkWithProcessor_Timer = new Timer(LinkWithProcessor_Callback, null, TimeSpan.FromSeconds(0), TimeSpan.FromSeconds(linkWithProcessorInterval));
		else
			linkWithProcessor_Timer.Change(TimeSpan.FromSeconds(0), TimeSpan.FromSeconds(linkWithProcessorInterval));
	}
	
	void StopWork() {
		// The timer is halted first so it can't relaunch the processor while it is being told to
		// quit.
		linkWithProcessor_Timer?.Change(Timeout.Infinite, Timeout.Infinite); // Infinite == -1

		log.Info("StopWork. Connection: " + (connection == null ? "null" : "Present"));
		// Each round sends Quit and waits 2 s; the loop ends early once Ipc_OnDisconnected nulls
		// the connection, so stopping takes at most about 8 s.
		for( int i=0; i < 4 && connection != null; i++ ) { // несколько попыток дать команду FMProcessor'у закрыться,
			PostToProcessor(IpcCmd.All2Pr_Quit);
			Thread.Sleep(TimeSpan.FromSeconds(2));	// и немного подождать
		}
		client.Stop();
	}

	/// <summary>
	/// Any message, whatever its Id, stores the connection used by PostToProcessor and resets the
	/// silence counter.
	/// </summary>
	void Ipc_OnServerMessage( NamedPipeConnection<IpcMessage, IpcMessage> connection, IpcMessage message ) {
		this.connection = connection;
		linkWithProcessor = -1;

		log.Trace($"OnMessage. Id={(IpcCmd)message.Id}");
		switch( (IpcCmd)message.Id ) {
		case IpcCmd.Pr2All_Alive:
			ProcessorStatus = ProcessorStatus.Running;
			attemptStartProcessor = 0;
			break;
		case IpcCmd.Pr2All_Closing:
			// With text "InitFailed:xyz", "xyz" is logged and the service stops; the status still
			// becomes Closed.
			if( !message.Text.IsNullOrEmpty() && message.Text.StartsWith(App.ProcessorInitErrorPrefix) ) {
				log.Warning($"Stop due to FMProcessor error: \"{message.Text.Substring(App.ProcessorInitErrorPrefix.Length)}\"");
				Stop();
			}
			ProcessorStatus = ProcessorStatus.Closed;
			break;
		}
	}

	void Ipc_OnDisconnected( NamedPipeConnection<IpcMessage, IpcMessage> connection ) {
		log.Trace("OnDisconnected");
		this.connection = null;
	}

	void Ipc_OnError( System.Exception e ) {
		log.Error("Ipc_OnError: " + e.ToString());
	}

	// отправить что-то процессору
	void PostToProcessor( TorlaRia.IpcCmd cmd ) {
		// Dropped silently when no connection is stored.
		connection?.PushMessage(new IpcMessage { senderUID = App.SVC_UID, Id = (int)cmd });
	}

	// проверка: запущен ли процесс программы, если нет - запустить
	void LinkWithProcessor_Callback( object state ) {
		// StartProcessor and the attempt counter run on every Closed tick, including ticks where
		// StartProcessor returned early; only a Pr2All_Alive message resets the counter, and the
		// fourth consecutive increment stops the service.
		if( ProcessorStatus == ProcessorStatus.Closed ) {   // закрыт
			StartProcessor();
			if( ++attemptStartProcessor > attemptsStartProcessor ) {
				log.Warning("Stop occurred due to an error related to FMProcessor failing to start 4 times in a row");
				Stop();
			}
		} else if( ++linkWithProcessor >= linkWithProcessorMax ) {
			log.Trace("FMProcessor not responding, disconnect");
			linkWithProcessor = -1;
			ProcessorStatus = ProcessorStatus.Closed;
		}
	}

	void StartProcessor() {
		// Timer callbacks can overlap during the 2 s wait below, so ProcessorStarting keeps a
		// second launch from starting; ServiceStopped blocks launches after OnStop.
		if( ProcessorStarting || ServiceStopped )
			return;
		
		ProcessorStarting = true;
		Process p = null;
		try {
			log.Info("Try to start Processor");
			var mutex = new SingleAppInstance(App.processor_GIUD);
			// The processor is launched only when this instance check reports opened and
			// single-instance; the object is disposed before launch in either case only on this
			// branch.
			if( mutex.Opened && mutex.IsSingleInstance ) {
				mutex.Dispose();
				p = Process.Start( LongPath.Combine(AppContext.BaseDirectory, App.FMPROCESSOR_FILENAME), "-service" );
				log.Info("Processor started");
				Thread.Sleep(TimeSpan.FromSeconds(2));	// и немного подождать, дадим ему время чтобы загрузиться
			} else {
				log.Warning("Another copy of FMProcessor is running, skip starting");
			}
		} catch( Exception e ) {
			log.Error("Process.Start failed: " + e.ToString());
		} finally {
			// Disposing the Process object frees the handle and leaves the started program
			// running.
			p?.Dispose();
			ProcessorStarting = false;
		}
	}
}
} // TorlaRiaSVC

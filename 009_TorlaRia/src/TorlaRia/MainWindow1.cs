/*
 * Builds the window, runs its debug console and drives startup and shutdown. Window_Loaded
 * prepares the core and settings, starts IPC and loads the rules. On success AfterWindowShown is
 * queued to start watching and set up the log file; on failure EmergencyClose is queued. The
 * Closing handler is attached only in AfterWindowShown. On close, watching and IPC are stopped,
 * and if the core is still processing, the close is cancelled and retried from an idle timer until
 * the core is done.
 */
using HotFolders;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Utils;
using Utils.Localization;
using Wpf = System.Windows.Controls;

namespace TorlaRia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Console over Console_txt and Cmd_cbx; lines typed into it are passed to RunCmd.
        /// </summary>
        internal WPFConsole con;
        internal HFCore hfCore;
        internal LogEx dbgLog;
        internal LogEx log = new LogEx("TorlaRia");
        internal FMSettings appSettings = new FMSettings((Application.Current as App).InstallHelper.OneSettingForAllUsers);
        internal PRInstantSettings instantAppSettings = new PRInstantSettings((Application.Current as App).InstallHelper.OneSettingForAllUsers);

        /// <summary>
        /// Set first thing in Window_Closing and read through IsTerminating by the pipe handlers
        /// and the core.
        /// </summary>
        bool isTerminating;
        DispatcherTimer _timerIdle;

        /// <summary>
        /// WindowProc reacts to WM_USER + 10.
        /// </summary>
        const int WM_USER = 0x0400;

        public MainWindow()
        {
            // Computed before anything else so the core can be given it in HotFolders_Setup2; the
            // folder is deleted at the end of Window_Closing.
            TempFolderPath = appSettings.GetFMAppTempFolderPath("PRC", true, true);

            TextOptions.SetTextRenderingMode(this, TextRenderingMode.ClearType);
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);

            InitializeComponent();

            // Must follow InitializeComponent, since the named controls exist only after it.
            con = new WPFConsole(Console_txt, Cmd_cbx, RunCmd);
        }

        #region console
        /// <summary>
        /// Copies the whole text run around the caret into the command box, so double-clicking a
        /// printed command line such as "alist" prepares it for rerun. Exceptions are swallowed,
        /// leaving the box unchanged.
        /// </summary>
        private void Text_txt_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is Wpf.RichTextBox rtb)
            {
                try
                {
                    var pos = rtb.CaretPosition;
                    Cmd_cbx.Text = pos.GetTextInRun(LogicalDirection.Backward) + pos.GetTextInRun(LogicalDirection.Forward);
                }
                catch
                {
                }
            }
        }

        private void Help_btn_Click(object sender, RoutedEventArgs e)
        {
            RunCmd("?");
        }

        private void RepeatLastCmd_btn_Click(object sender, RoutedEventArgs e)
        {
            // Items[0] is treated as the latest command; nothing happens when the history is
            // empty.
            if (Cmd_cbx.Items.Count > 0)
                RunCmd(Cmd_cbx.Items[0] as string);
        }

        private void ShowLog_btn_Click(object sender, RoutedEventArgs e)
        {
        }

        void RunCmd(string cmdLine)
        {
            // Splitting on quotes makes even-index pieces unquoted text, which is split on spaces,
            // and odd-index pieces quoted text, which is kept whole. For example, run "a b" c
            // splits into "run ", "a b" and " c", giving argv run, a b, c.
            var argv = cmdLine.Split('"')
                              .Select((element, index) => index % 2 == 0
                                                          ? element.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                                                          : new[] { element })
                              .SelectMany(element => element)
                              .ToList();

            // A blank or all-space line yields an empty list and runs nothing.
            if (!argv.IsEmpty())
                RunCmd(argv);
        }

        void RunCmd(List<string> argv)
        {
            // Only argv[0] selects the command; any further arguments are ignored.
            switch (argv[0])
            {
                case "?":
                case "help":
                    con.Print("=== Commands: ===\n");
                    con.Print("cls - clear console\n");
                    con.Print("start - start folder watching\n");
                    con.Print("stop - stop folder watching\n");
                    con.Print("alist - print action list\n");
                    con.Print("start_ipc\n");
                    con.Print("\n");
                    break;

                case "cls":
                    con.Cls();
                    con.Print("");
                    break;

                case "stop":
                // Both words toggle the current state instead of forcing one.
                case "start":
                    StartStopWatch();
                    break;

                case "alist":
                    PrintAlist();
                    break;

                case "test":
                    Test();
                    break;

                case "start_ipc":
                    Start_ipc();
                    break;

                default:
                    con.Warning("Illegal: " + argv[0] + "\n");
                    break;
            }
        }

        void PrintAlist()
        {
            con.Print($"{hfCore.Actions.Count} loaded action(s)\n");
            hfCore.Actions.ForEach(a => con.Print("\t" + a.Name + "\n"));
        }

        void Start_ipc()
        {
            con.Print("Try start IPC");
        }

        void Test()
        {
        }
        #endregion

        #region window
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            log.Info("MainWindow loaded");

            // The edition part of the title is derived from the remaining trial days.
            Title = "TorlaRia 6.0 Processor (" + App.GetEditionString(app.InstallHelper.TrialDaysLeft) + ")";

            // The hook lets WindowProc see the shutdown message; the handle is then registered
            // under the same UID that PostToAll uses as sender.
            HwndSource.FromHwnd(this.GetWindowHandle()).AddHook(WindowProc);
            new Win32.SingleAppInstance_HWND(4232393295u).SetSingleInstanceUID(this.GetWindowHandle());

            // Order matters: OCR flag, then instant settings (loaded only when visible), then the
            // core gets the settings paths before appSettings.Load. freeVersion is set so Setup2
            // builds demo data, and IPC starts before Setup2 so Setup2 can broadcast and wait for
            // the CP.
            HotFolders_Setup0();

            instantAppSettings.Setup(null);
            if (app.IsVisible)
                instantAppSettings.Load();

            appSettings.Setup(null);
            HotFolders_Setup1();
            appSettings.Load();

            hfCore.freeVersion = true;

            IpcSetup();

            // appSettings is handed over as the IniFile that Setup2 loads the core settings from.
            IniFile ini = appSettings;
            if (HotFolders_Setup2(in ini, out var errorMsg, out var errorDetails) == RC.Success)
            {
                // Both outcomes are deferred to ContextIdle so the window finishes loading first;
                // the return keeps the emergency close from also being queued.
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    AfterWindowShown();
                }), DispatcherPriority.ContextIdle);
                return;
            }

            Dispatcher.BeginInvoke((Action)(() =>
            {
                EmergencyClose(false, errorMsg, errorDetails);
            }), DispatcherPriority.ContextIdle);
        }

        void AfterWindowShown()
        {
            log.Info("MainWindow shown");

            // Window_Closing runs only for closes after this point; the failure path queued in
            // Window_Loaded closes without it.
            Closing += Window_Closing;

            hfCore.Watching = false;                // Core starts out watching: the toggle below turns watching on
            StartStopWatch();

            log.Info("FMProcessor waiting for work");

            // The start record is built now but written only once a log file is in place.
            var startRec = log.NewRec_Details(string.Format(T._("FMProcessor started (username: \"{0}\", mode: {1})"),
                                                            Environment.UserName,
                                                            app.IsServiceMode
                                                                ? T._("service", "Context: Events log > TorlaRia launched, mode: service")
                                                                : T._("desktop", "Context: Events log > TorlaRia launched, mode: desktop")))
                              .AddSublogXml(log.Path);

            // RemoveAtExit is held true only while the log file is being set up and is cleared
            // once one exists.
            log.RemoveAtExit = true;

            // First tries the configured location, then the default path. If both fail the close
            // is fatal; if only the first fails, the error and the default path are written to the
            // fallback log.
            if (!log.Setup(this, false, out var setupError, out var logPath))
            {
                var msg = string.Format(T._("Can't create {0} log file.\nPlease, check write access for folder: \"{1}\"\n\n"), "TorlaRia", LongPath.GetDirectoryName(logPath));
                if (!setupError.IsNullOrEmpty())
                    msg += setupError;

                if (!log.Setup(this, true, out setupError, out logPath))
                {
                    EmergencyClose(true, "Failed to create the log file", msg);
                    return;
                }

                log.Error(msg);
                log.Warning("Log is located on the default path: \"" + log.Path + "\"");
            }

            log.RemoveAtExit = false;

            startRec.Write();
        }

        void EmergencyClose(bool fatal, string errorMsg, string errorDetails)
        {
            // With no client connected, the UI thread sleeps 4 s before logging and closing.
            if (connections.IsEmpty())
                Thread.Sleep(TimeSpan.FromSeconds(4));

            log.FlushGroup();
            log.TryAppendStartLogToLogIfAbnormalEnd();

            // Output is redirected into one error record holding the details and, in service mode,
            // a stop warning, then restored.
            var rec = log.RedirectOutputTo(log.NewRec(errorMsg, fatal ? "f" : "w"));
            log.Error(errorDetails);
            if (app.IsServiceMode)
                log.Warning("TorlaRia Service will be stopped");
            log.RestoreOutput(rec, null);

            // For example, "Failed to load HFCore settings" with details "Please, reinstall…"
            // gives "InitFailed:Failed to load HFCore settings", a newline and the details.
            var closingText = "InitFailed:" + errorMsg;
            if (!errorDetails.IsNullOrEmpty())
                closingText += "\n" + errorDetails;

            // Broadcasts Closing, gives the queues up to 4 s to drain, then stops the alive timer
            // so no alive message follows.
            PostToAll(IpcCmd.Pr2All_Closing, closingText);
            IpcWaitAllSendingMessages(4);
            IpcStopNotification();

            Close();
        }

        IntPtr WindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // handled is never set and Zero is always returned, so every message still reaches
            // WPF; the close itself is deferred.
            if (msg == WM_USER + 10)
            {
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    log.Info("Processor sent cmd-line-shutdown");
                    Close();
                }), DispatcherPriority.ContextIdle);
            }

            return IntPtr.Zero;
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Set first so IsTerminating is already true during teardown.
            isTerminating = true;

            // Closing can run more than once after a cancelled close; reusing recGroup keeps a
            // single "ended" record.
            if (log.recGroup == null)
                log.recGroup = log.RedirectOutputTo(log.NewRec_Info("FMProcessor ended"));

            hfCore.Watching = false;

            // After IpcCleanup the timer is null, so IPC teardown happens once across repeated
            // closes; it is also null when IpcSetup never ran.
            if (appAliveTimer != null)
            {
                IpcStopNotification();
                PostToAll(IpcCmd.Pr2All_Closing, null);
                IpcCleanup();
            }

            // A busy core cancels this close; OnIdle calls Close again later and this handler
            // reruns with IPC already gone.
            if (hfCore.CoreIsInProcessingMode)
            {
                StartWaitingIdle();
                e.Cancel = true;
                return;
            }

            // Teardown order: core, instant settings (only when visible), log, and temp folder
            // last.
            hfCore.Cleanup();

            if (app.IsVisible)
                instantAppSettings.Save();

            log.Cleanup();

            FSExtensions.DeleteFolder(TempFolderPath);
        }
        #endregion

        #region hot folders
        internal void StartStopWatch()
        {
            hfCore.Watching = !hfCore.Watching;

            if (hfCore.Watching)
                Status_txt.Text = "Watching…";
            else
                Status_txt.Text = "Stopped";
        }

        void StartWaitingIdle()
        {
            // ApplicationIdle priority with a 10-tick interval means the check runs whenever the
            // dispatcher has gone idle.
            _timerIdle = new DispatcherTimer(TimeSpan.FromTicks(10), DispatcherPriority.ApplicationIdle, OnIdle, Application.Current.Dispatcher );
            _timerIdle.Start();
        }

        void OnIdle(object sender, EventArgs e)
        {
            // Restarts while the core is busy; once it is free, the timer stops and Close is
            // retried.
            if (hfCore.CoreIsInProcessingMode)
            {
                _timerIdle.Start();
            }
            else
            {
                _timerIdle.Stop();

                Close();
            }
        }

        internal void LoadSettings()
        {
            // Width and height are entries 0 and 1 of one key, each defaulting to the minimum size
            // rounded, e.g. MinWidth 599.6 gives 600.
            Width = instantAppSettings.GetInt("Processor_Interface", "MainWindow", (int)(MinWidth + 0.5), 0);
            Height = instantAppSettings.GetInt("Processor_Interface", "MainWindow", (int)(MinHeight + 0.5), 1);

            Left = (SystemParameters.FullPrimaryScreenWidth - ActualWidth) / 2;
            Top= (SystemParameters.FullPrimaryScreenHeight - ActualHeight) / 2;

            // A null history list leaves the command box empty.
            instantAppSettings.GetStringEntriesList("Processor_Interface", "CmdHistory")
                ?.ForEach(x => Cmd_cbx.Items.Add(x))
                ;
        }

        internal void SaveSettings()
        {
            var history = new List<string>();

            // Keeps at most the first 16 entries; Items[0] is also the one RepeatLastCmd reruns.
            for (int i = 0; i < Math.Min(16, Cmd_cbx.Items.Count); i++)
                history.Add(Cmd_cbx.Items[i] as string);

            instantAppSettings.SetStringEntriesList(history, "Processor_Interface", "CmdHistory");

            // Adding 0.5 before the cast rounds positive sizes to the nearest integer, e.g. 800.6
            // is saved as 801.
            instantAppSettings.SetInt("Processor_Interface", "MainWindow", (int)(Width + 0.5), 0);
            instantAppSettings.SetInt("Processor_Interface", "MainWindow", (int)(Height + 0.5), 1);
        }
        #endregion
    }
}

/*
 * Runs the named-pipe IPC server for this window. It accepts clients and remembers each connection
 * together with the sender UID from that connection's latest message. Incoming commands are sent
 * on to the window, the core or the log, and replies plus a periodic alive message are broadcast
 * to every connected client. The connections dictionary is the shared state, and in this file it
 * is only touched under dictLock, because pipe and timer callbacks run off the UI thread. IpcSetup
 * must run before any broadcast can reach clients. Shutdown goes IpcStopNotification, then a final
 * broadcast, then IpcCleanup.
 */
using HotFolders;
using NamedPipeWrapper;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Pipes;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using TaskProcessor.Communicator;
using Utils;
using Utils.Localization;
using Wpf = System.Windows.Controls;

namespace TorlaRia
{
    public partial class MainWindow: Window
    {
        internal App app = Application.Current as App;

        #region appControl
               /// <summary>
               /// Maps each live connection to the sender UID of its last message. An entry holds 0
               /// from connect until the client sends something, and it is removed on disconnect.
               /// </summary>
               readonly Dictionary<NamedPipeConnection<IpcMessage, IpcMessage>, UInt32> connections = new Dictionary<NamedPipeConnection<IpcMessage, IpcMessage>, UInt32>(); // senderUID
        private readonly object dictLock = new object();
        private NamedPipeServer<IpcMessage> server;

        /// <summary>
        /// Skips an alive tick while the previous broadcast is still running; volatile so the
        /// timer's pool threads see the latest value.
        /// </summary>
        volatile bool inside;
        Timer appAliveTimer;
        /// <summary>
        /// Holds a pending snapshot request: OnClientMessage stores it and OnHFCoreIdle acts on it
        /// once the core reports idle.
        /// </summary>
        Tuple<IpcCmd,string> ipcMsg;

        private void IpcSetup()
        {
            // Grants the world SID read/write, so clients running under other accounts can open
            // the pipe.
            var ps = new PipeSecurity();

            // Allow Everyone read and write access to the pipe.
            var id = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            var ntAccount = (NTAccount)id.Translate(typeof(NTAccount));
            var pr = new PipeAccessRule(ntAccount, PipeAccessRights.ReadWrite, AccessControlType.Allow);
            ps.AddAccessRule(pr);

            // Clients must connect using this exact pipe name.
            server = new NamedPipeServer<IpcMessage>
                        ("FM_Ipc_pipe", ps);

            // These handlers can run off the UI thread, which is why they print through the
            // Dispatcher-based ConPrint and ConError.
            server.ClientConnected      += OnClientConnected;
            server.ClientDisconnected   += OnClientDisconnected;
            server.ClientMessage        += OnClientMessage;
            server.Error                += OnError;

            server.dbgLog = dbgLog;
            server.Start();

            // The first alive broadcast fires at once and then every 1.5 s, each carrying "s" in
            // service mode and "a" otherwise.
            appAliveTimer = new Timer(AppAliveTimerCallback, null, TimeSpan.FromSeconds(0), TimeSpan.FromSeconds(1.5));
        }

        void IpcStopNotification()
        {
            // Change(-1, -1) stops further callbacks but keeps the timer object, so it is still
            // non-null and IpcCleanup can dispose it later.
            appAliveTimer?.Change(-1, -1);
        }

        /// <summary>
        /// Polls every 10 ms until no connection has queued outgoing messages or the timeout
        /// passes, returning silently either way. For example, a timeout of 4 means at most about
        /// 400 checks.
        /// </summary>
        void IpcWaitAllSendingMessages(int timeoutInSeconds)
        {
            var to = TimeSpan.FromSeconds(timeoutInSeconds);
            var start = System.DateTime.Now;

            while (true)
            {
                bool b = true;
                lock (dictLock)
                {
                    foreach (var x in connections.Keys)
                    {
                        // A single pending write on any connection is enough to keep waiting.
                        if (x.WriteQueueCount > 0)
                        {
                            b = false;
                            break;
                        }
                    }
                }

                if (b) return;

                Thread.Sleep(10);
                if (System.DateTime.Now - start > to) return;
            }
        }

        public string TempFolderPath { get; set; }

        /// <summary>
        /// Returns at once when the named instance is not running. Otherwise it polls every 15 ms
        /// until two clients are known, or the only client has identified itself with the UID the
        /// quit handler logs as the CP, or the timeout passes.
        /// </summary>
        void IpcWaitConnectionWithCP(int timeoutInSeconds)
        {
            if (!Win32.SingleAppInstance.IsAlreadyRunning("Global\\FMControlPanel.app"))
                return;

            var to = TimeSpan.FromSeconds(timeoutInSeconds);
            var start = System.DateTime.Now;

            for ( ; ; )
            {
                lock (dictLock)
                {
                    // A connection still holding 0 has not sent a message yet, so the
                    // single-client test fails for it.
                    if (connections.Count >= 2 || (connections.Count >= 1 && connections.First().Value == 4232393294u))
                    {
                        break;
                    }
                }

                Thread.Sleep(15);

                if (System.DateTime.Now - start > to)
                    break;
            }
        }

        void IpcCleanup()
        {
            // Nulling the timer tells Window_Closing that IPC teardown has already happened.
            appAliveTimer.Dispose();
            appAliveTimer = null;
            server.Stop();
        }

        private void OnClientConnected(NamedPipeConnection<IpcMessage, IpcMessage> connection)
        {
            // Once closing has begun, new connections are not registered and get no alive message.
            if (IsTerminating())
                return;

            lock (dictLock)
            {
                // The check keeps an already recorded UID if the same connection is reported
                // again.
                if (!connections.ContainsKey(connection))
                    connections[connection] = 0;
            }

            ConPrint($"Client {connection.Id} is now connected!\n");
            dbgLog?.Debug($"Client {connection.Id} is now connected!");

            // Every client, including the newcomer, gets an alive message at once instead of
            // waiting for the next timer tick.
            PostToAll(IpcCmd.Pr2All_Alive, app.IsServiceMode? "s": "a");
        }

        private void OnClientDisconnected(NamedPipeConnection<IpcMessage, IpcMessage> connection)
        {
            ConPrint($"Client {connection.Id} disconnected\n");
            dbgLog?.Debug($"Client {connection.Id} disconnected");
            lock (dictLock)
                connections.Remove(connection);
        }

        private void OnError(Exception exception)
        {
            ConError($"ERROR: {exception}\n");
            log.Error($"ERROR: {exception}");
        }

        // data from CP or SVC
        private void OnClientMessage(NamedPipeConnection<IpcMessage, IpcMessage> connection, IpcMessage message)
        {
            // Every message refreshes its connection's UID, adding the entry if it is missing;
            // IpcWaitConnectionWithCP depends on these values.
            lock (dictLock)
            {
                connections[connection] = message.senderUID;
            }

            ConPrint($"Client {connection.Id} \"{App.UIDToName(message.senderUID)}\" says: {message}\n");
            dbgLog?.Debug($"Client {connection.Id} \"{App.UIDToName(message.senderUID)}\" says: {message}");

            // Only the quit command is marshalled to the Dispatcher; the other cases call the log,
            // the core and PostToAll directly on the pipe thread.
            switch ((IpcCmd)(message.Id))
            {
                case IpcCmd.All2Pr_Quit:
                    // Close must run on the UI thread; ContextIdle lets pending UI work finish
                    // first.
                    Dispatcher.BeginInvoke((Action)(() =>
                    {
                        log.Info(message.senderUID == 4232393294u ? "CP sent quit-cmd" : "SVC sent quit-cmd");

                        Close();
                    }), DispatcherPriority.ContextIdle);
                    break;

                case IpcCmd.CP2Pr_Clearlog:
                    // LogCleared is broadcast only when ClearLog reports success.
                    if (log.ClearLog())
                        PostToAll(IpcCmd.Pr2CP_LogCleared, null);
                    break;

                case IpcCmd.CP2Pr_SettingsChanged:
                    // While watching, the reload is deferred by asking the core to wait for idle;
                    // when stopped, settings reload at once.
                    if (hfCore.Watching)
                        hfCore.waitForIdleFor = Core.WaitForIdleFor.SettingsChanged;
                    else
                        OnReloadSettings();
                    break;

                case IpcCmd.All2Pr_LogMessage:
                    {
                        // The message text is INI. Its Log section gives From, Text and Attr, and
                        // the record text is From and Text joined by a dot, e.g. "CP" and "Saved"
                        // give "CP.Saved".
                        var ini = IniFile.FromString(message.Text);
                        log.PrintRecord(ini.GetString("Log", "From") + "." + ini.GetString("Log", "Text"), ini.GetString("Log", "Attr"));
                    }
                    break;

                case IpcCmd.CP2Pr_CancelDocument:
                    {
                        var req = IniFile.FromString(message.Text);
                        var ruleUid = req.GetUInt("Cancel", "RuleUid");
                        var docUid = req.GetUInt("Cancel", "DocUid");
                        hfCore.TryCancelDocument(ruleUid, docUid);
                        break;
                    }

                case IpcCmd.CP2Pr_GiveMeFileList:
                    {
                        // The list is not sent inline: GenerateFileList writes a file and only its
                        // path is broadcast.
                        PostToAll(IpcCmd.Pr2CP_FileList, GenerateFileList());
                    }
                    break;

                case IpcCmd.CP2Pr_Command:
                    // Any text starting with DbgDumpScript turns dumping on except exactly
                    // "DbgDumpScript 0"; "DbgDumpScript 1" and a bare "DbgDumpScript" both enable
                    // it.
                    if (message.Text.StartsWith("DbgDumpScript"))
                        hfCore.debugDumpScript = message.Text != "DbgDumpScript 0";
                    break;

                case IpcCmd.CP2Pr_InfoRequest:
                    GetDbgInfoText();
                    break;

                case IpcCmd.CP2Pr_GetSnapshot:
                case IpcCmd.CP2Pr_SetSnapshot:
                    // When not watching, the request is dropped. When watching, a second request
                    // arriving before idle replaces the first in ipcMsg.
                    if (hfCore.Watching)
                    {
                        ipcMsg = new Tuple<IpcCmd, string>((IpcCmd)(message.Id), message.Text);
                        hfCore.waitForIdleFor = Core.WaitForIdleFor.ExternalRequest;
                    }
                    break;
            }
        }

        #region Service
        /// <summary>
        /// Runs on a thread-pool thread for every tick.
        /// </summary>
        private void AppAliveTimerCallback(object state)
        {
            if (inside) return;
            inside = true;

            PostToAll(IpcCmd.Pr2All_Alive, app.IsServiceMode? "s": "a");

            inside = false;
        }
        #endregion

        #endregion

        private void PostToAll(IpcCmd cmd, string text = null)
        {
            // Every outgoing message carries 4232393295u as sender UID, the same value
            // Window_Loaded registers for this window's single-instance handle.
            var im = new IpcMessage { senderUID = 4232393295u, Id = (int)cmd, Text = text };

            lock (dictLock)
            {
                // Messages are queued per connection with PushMessage and drained later, which is
                // why IpcWaitAllSendingMessages watches WriteQueueCount. Clients still holding UID
                // 0 receive them too.
                foreach (var c in connections.Keys)
                {
                    c.PushMessage(im);
                }
            }
        }

        private void ConPrint(string str)
        {
            // Callable from pipe and timer threads because the console write is posted to the
            // Dispatcher.
            Dispatcher.BeginInvoke((Action)(() =>
            {
                con.Print(str);
            }), DispatcherPriority.ContextIdle);
        }

        private void ConError(string str)
        {
            Dispatcher.BeginInvoke((Action)(() =>
            {
                con.Error(str);
            }), DispatcherPriority.ContextIdle);
        }

        void GetDbgInfoText()
        {
            var s = hfCore.GetDbgInfoText().ToString();
            // The reply is broadcast to all clients, not only to the one that asked.
            PostToAll(IpcCmd.Pr2CP_DbgInfoText, s);
        }

        /// <summary>
        /// Combines the core's file status and every rule's queued files into one INI, saves it as
        /// FileList.ini in the temp folder and returns that path. Each call overwrites the same
        /// file.
        /// </summary>
        string GenerateFileList()
        {
            var ini = new IniFile();

            hfCore.FileStatusToIni(ini);

            foreach (var rule in hfCore.RulesReadOnly)
            {
                rule.EnumAllFilesInQueue(ini);
            }

            var path = appSettings.GetFMTempFolderPath(true);

            path = LongPath.Combine(path, "FileList.ini");
            ini.SaveToFile(path);

            return path;
        }
    }
}

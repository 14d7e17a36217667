// Replacement for NamedPipeWrapper.NamedPipeServer (the library is not served; written from the Processor's calls):
// accepts any number of clients on one pipe name, one NamedPipeConnection each. Events come on the pipe threads.
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Threading;

namespace NamedPipeWrapper
{
    public class NamedPipeServer<TReadWrite> where TReadWrite : class
    {
        public event ConnectionEventHandler<TReadWrite, TReadWrite> ClientConnected;
        public event ConnectionEventHandler<TReadWrite, TReadWrite> ClientDisconnected;
        public event ConnectionMessageEventHandler<TReadWrite, TReadWrite> ClientMessage;
        public event PipeExceptionEventHandler Error;

        /// <summary>The Processor's debug log (its copy of the library has it): connections are traced there.</summary>
        public Utils.XmlLogger dbgLog;

        readonly string pipeName;
        readonly PipeSecurity pipeSecurity;
        readonly List<NamedPipeConnection<TReadWrite, TReadWrite>> connections = new List<NamedPipeConnection<TReadWrite, TReadWrite>>();
        CancellationTokenSource stop;
        int nextId;

        public NamedPipeServer(string pipeName, PipeSecurity pipeSecurity)
        {
            this.pipeName = pipeName;
            this.pipeSecurity = pipeSecurity;
        }

        public void Start()
        {
            stop = new CancellationTokenSource();
            var token = stop.Token;
            new Thread(() => Listen(token)) { IsBackground = true, Name = "NamedPipeServer " + pipeName }.Start();
        }

        /// <summary>Stops listening and closes every connection (each raises ClientDisconnected).</summary>
        public void Stop()
        {
            stop?.Cancel();
            NamedPipeConnection<TReadWrite, TReadWrite>[] all;
            lock (connections)
                all = connections.ToArray();
            foreach (var c in all)
                c.Close();
        }

        void Listen(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                NamedPipeServerStream stream = null;
                try
                {
                    // Mono has no pipe security (the pipe is a Unix socket there): it is passed on Windows only
                    stream = pipeSecurity == null || Environment.OSVersion.Platform != PlatformID.Win32NT
                        ? new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous)
                        : new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, pipeSecurity);
                    // Each client is served on the listened pipe name itself, one server instance
                    // per client, up to MaxAllowedServerInstances. NamedPipeWrapper's own server
                    // first writes a fresh per-connection pipe name to the client over this pipe
                    // and then serves the client on that second pipe, so a client of the library
                    // cannot use this server.
                    stream.WaitForConnectionAsync(token).Wait();
                }
                catch (Exception e)
                {
                    stream?.Dispose();
                    if (!token.IsCancellationRequested)
                    {
                        dbgLog?.Debug($"Pipe {pipeName}: {e}");
                        Error?.Invoke(e is AggregateException ? e.InnerException : e);
                    }
                    return;
                }
                var c = new NamedPipeConnection<TReadWrite, TReadWrite>(nextId++, stream);
                c.ReceiveMessage += (connection, message) => ClientMessage?.Invoke(connection, message);
                c.Error += e => Error?.Invoke(e);
                c.Disconnected += connection =>
                {
                    lock (connections)
                        connections.Remove(connection);
                    dbgLog?.Debug($"Pipe {pipeName}: connection {connection.Id} closed");
                    ClientDisconnected?.Invoke(connection);
                };
                lock (connections)
                    connections.Add(c);
                dbgLog?.Debug($"Pipe {pipeName}: connection {c.Id} opened");
                ClientConnected?.Invoke(c);
                c.Open();
                if (token.IsCancellationRequested)
                    c.Close();
            }
        }
    }
}

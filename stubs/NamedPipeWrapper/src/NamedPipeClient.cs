// Replacement for NamedPipeWrapper.NamedPipeClient (the library is not served; written from the service's calls):
// connects to the server's pipe, and again whenever the server goes away, until Stop. Events come on the pipe threads.
using System;
using System.IO.Pipes;
using System.Threading;

namespace NamedPipeWrapper
{
    public class NamedPipeClient<TReadWrite> where TReadWrite : class
    {
        public event ConnectionMessageEventHandler<TReadWrite, TReadWrite> ServerMessage;
        public event ConnectionEventHandler<TReadWrite, TReadWrite> Disconnected;
        public event PipeExceptionEventHandler Error;

        readonly string pipeName;
        CancellationTokenSource stop;
        volatile NamedPipeConnection<TReadWrite, TReadWrite> connection;

        public NamedPipeClient(string pipeName)
        {
            this.pipeName = pipeName;
        }

        public void Start()
        {
            stop = new CancellationTokenSource();
            var token = stop.Token;
            new Thread(() => Run(token)) { IsBackground = true, Name = "NamedPipeClient " + pipeName }.Start();
        }

        public void Stop()
        {
            stop?.Cancel();
            connection?.Close();
        }

        void Run(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                // Connects straight to the named pipe and uses it for messages. NamedPipeWrapper's
                // own client first reads a second pipe name from the server over this pipe and
                // then connects to that one, so this stub only talks to a server that works the
                // same way.
                var stream = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                try
                {
                    stream.ConnectAsync(token).Wait();
                }
                catch (Exception e)
                {
                    stream.Dispose();
                    if (token.IsCancellationRequested)
                        return;
                    Error?.Invoke(e is AggregateException ? e.InnerException : e);
                    token.WaitHandle.WaitOne(TimeSpan.FromSeconds(1));
                    continue;
                }
                var c = new NamedPipeConnection<TReadWrite, TReadWrite>(0, stream);
                var gone = new ManualResetEvent(false);
                c.ReceiveMessage += (conn, message) => ServerMessage?.Invoke(conn, message);
                c.Error += e => Error?.Invoke(e);
                c.Disconnected += conn => { Disconnected?.Invoke(conn); gone.Set(); };
                connection = c;
                c.Open();
                WaitHandle.WaitAny(new[] { gone, token.WaitHandle });
                c.Close();
            }
        }
    }
}

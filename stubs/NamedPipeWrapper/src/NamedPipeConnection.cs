// Replacement for NamedPipeWrapper.NamedPipeConnection (the library is not served; written from its callers):
// one connected pipe. Messages are serialized with BinaryFormatter and framed by a 4-byte length; one thread reads,
// one writes the queue that PushMessage fills.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;

namespace NamedPipeWrapper
{
    public delegate void ConnectionEventHandler<TRead, TWrite>(NamedPipeConnection<TRead, TWrite> connection)
        where TRead : class where TWrite : class;

    public delegate void ConnectionMessageEventHandler<TRead, TWrite>(NamedPipeConnection<TRead, TWrite> connection, TRead message)
        where TRead : class where TWrite : class;

    public delegate void PipeExceptionEventHandler(Exception exception);

    public class NamedPipeConnection<TRead, TWrite> where TRead : class where TWrite : class
    {
        public readonly int Id;

        internal event ConnectionMessageEventHandler<TRead, TWrite> ReceiveMessage;
        internal event ConnectionEventHandler<TRead, TWrite> Disconnected;
        internal event PipeExceptionEventHandler Error;

        readonly PipeStream stream;
        readonly BlockingCollection<TWrite> writeQueue = new BlockingCollection<TWrite>();
        readonly CancellationTokenSource closing = new CancellationTokenSource();
        readonly BinaryFormatter formatter = new BinaryFormatter();
        int pending, closed;

        internal NamedPipeConnection(int id, PipeStream stream)
        {
            Id = id;
            this.stream = stream;
        }

        /// <summary>Messages pushed and not yet written to the pipe.</summary>
        public int WriteQueueCount => pending;

        /// <summary>Queues a message for the writing thread; after Close it is dropped.</summary>
        public void PushMessage(TWrite message)
        {
            if (closed != 0)
                return;
            Interlocked.Increment(ref pending);
            writeQueue.Add(message);
        }

        internal void Open()
        {
            new Thread(ReadLoop) { IsBackground = true, Name = "NamedPipeConnection read " + Id }.Start();
            new Thread(WriteLoop) { IsBackground = true, Name = "NamedPipeConnection write " + Id }.Start();
        }

        internal void Close()
        {
            if (Interlocked.Exchange(ref closed, 1) != 0)
                return;
            closing.Cancel();
            stream.Dispose();
        }

        void ReadLoop()
        {
            try
            {
                var len = new byte[4];
                while (ReadAll(len))
                {
                    var data = new byte[(len[0] << 24) | (len[1] << 16) | (len[2] << 8) | len[3]];
                    if (!ReadAll(data))
                        break;
                    var message = (TRead)formatter.Deserialize(new MemoryStream(data));
                    ReceiveMessage?.Invoke(this, message);
                }
            }
            catch (Exception e) when (!(e is IOException || e is ObjectDisposedException))
            {
                if (closed == 0)
                    Error?.Invoke(e);
            }
            catch (Exception) { }   // the other side went away or Close disposed the pipe
            Close();
            Disconnected?.Invoke(this);
        }

        bool ReadAll(byte[] buffer)
        {
            for (int n, read = 0; read < buffer.Length; read += n)
                if ((n = stream.Read(buffer, read, buffer.Length - read)) == 0)
                    return false;
            return true;
        }

        void WriteLoop()
        {
            try
            {
                for (;;)
                {
                    var message = writeQueue.Take(closing.Token);
                    var ms = new MemoryStream();
                    ms.Write(new byte[4], 0, 4);
                    formatter.Serialize(ms, message);
                    var frame = ms.ToArray();
                    int len = frame.Length - 4;
                    frame[0] = (byte)(len >> 24); frame[1] = (byte)(len >> 16); frame[2] = (byte)(len >> 8); frame[3] = (byte)len;
                    stream.Write(frame, 0, frame.Length);
                    stream.Flush();
                    Interlocked.Decrement(ref pending);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception e)
            {
                if (closed == 0 && !(e is IOException || e is ObjectDisposedException))
                    Error?.Invoke(e);
                Close();
            }
        }
    }
}

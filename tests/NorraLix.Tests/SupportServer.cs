using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace NorraLix.Tests
{
    /// <summary>
    /// The support server on http://127.0.0.1:&lt;free port&gt;/: answers ?action=getchallenge with a challenge and
    /// ?action=sendticket with the answer the test gives, and keeps the body of each ticket it got.
    /// </summary>
    sealed class SupportServer : IDisposable
    {
        public const string Challenge = "challenge-42";

        readonly HttpListener listener = new HttpListener();
        readonly Thread thread;
        readonly string ticketAnswer;
        /// <summary>
        /// The server thread adds to Tickets under a lock on the list itself. Test code that reads
        /// it while requests may still arrive must take the same lock.
        /// </summary>
        public readonly List<byte[]> Tickets = new List<byte[]>();
        public readonly string Url;

        public SupportServer(string ticketAnswer)
        {
            this.ticketAnswer = ticketAnswer;
            string prefix = "http://127.0.0.1:" + Helpers.FreePort() + "/";
            // Url names the report script, but the listener takes every path under prefix. Serve
            // looks only at the action query value, never at the path.
            Url = prefix + "api/send-report.php";
            listener.Prefixes.Add(prefix);
            // The listener is started before the thread, because GetContext on a listener that is
            // not started throws, and the catch would end the loop without a word.
            listener.Start();
            // A background thread still blocked in GetContext does not keep the test process
            // alive.
            thread = new Thread(Serve) { IsBackground = true };
            thread.Start();
        }

        void Serve()
        {
            try
            {
                while (true)
                {
                    var context = listener.GetContext();
                    string answer;
                    // Every other action, a missing one included, falls into the ticket branch.
                    if (context.Request.QueryString["action"] == "getchallenge")
                        answer = "{\"success\":true,\"challenge\":\"" + Challenge + "\"}";
                    else
                    {
                        var body = new MemoryStream();
                        context.Request.InputStream.CopyTo(body);
                        lock (Tickets)
                            Tickets.Add(body.ToArray());
                        answer = ticketAnswer;
                    }
                    byte[] bytes = Encoding.UTF8.GetBytes(answer);
                    context.Response.ContentType = "application/json";
                    // The length is the UTF-8 byte count rather than the string length, so an
                    // answer with non-ASCII characters is still sent whole.
                    context.Response.ContentLength64 = bytes.Length;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            }
            catch (Exception) { } // the listener was stopped
        }

        public void Dispose()
        {
            // Closing the listener makes the blocked GetContext throw, which ends Serve through
            // its catch. Join then waits at most five seconds for the thread.
            listener.Close();
            thread.Join(5000);
        }
    }
}

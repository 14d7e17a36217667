// Replaces Rebex.Net.Pop3 and Rebex.Net.Smtp with their authentication and message-info types (written
// from the engine's callers, not from the maker's code). Hands on to MailKit 4.18.2 (Pop3Client,
// SmtpClient, SaslMechanismOAuth2); messages are Rebex.Mail.MailMessage over MimeKit.
using System;
using System.Collections.Generic;
using MailKit.Net.Pop3;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using Rebex.Mail;
using Rebex.Mime.Headers;

namespace Rebex.Net
{
    /// <summary>Values by the engine's numbers (ITaskProc.EImapAuthentication: Login = 4, OAuth20 = 10).</summary>
    public enum Pop3Authentication
    {
        Plain = 4,
        XOAuth2 = 10,
    }

    public enum Pop3ListFields
    {
        /// <summary>Unique id, size and the header fields.</summary>
        All,
    }

    public class Pop3MessageInfo
    {
        internal Pop3MessageInfo(string uniqueId, long length, HeaderList headers)
        {
            UniqueId = uniqueId;
            Length = length;
            Subject = headers[HeaderId.Subject];
            From = new MailAddressCollection(InternetAddressList.TryParse(headers[HeaderId.From] ?? "", out InternetAddressList from)
                                             ? from : new InternetAddressList());
            Date = MailDateTime.Parse(headers[HeaderId.Date]);
            string received = headers[HeaderId.Received];
            int semicolon = received?.LastIndexOf(';') ?? -1;
            ReceivedDate = semicolon < 0 ? null : MailDateTime.Parse(received.Substring(semicolon + 1));
        }

        public string UniqueId { get; }
        public long Length { get; }
        public string Subject { get; }
        public MailAddressCollection From { get; }
        public MailDateTime Date { get; }
        /// <summary>From the newest Received header: POP3 keeps no arrival time.</summary>
        public MailDateTime ReceivedDate { get; }
    }

    /// <summary>Sequence numbers here are 1-based, as the callers count them.</summary>
    public class Pop3 : IDisposable
    {
        readonly Pop3Client _client = new Pop3Client();
        IList<string> _uids;

        public void Connect(string serverName, SslMode security) =>
            Connect(serverName, security == SslMode.Implicit ? 995 : 110, security);

        public void Connect(string serverName, int serverPort, SslMode security) =>
            _client.Connect(serverName, serverPort, Imap.Socket(security));

        public void Login(string userName, string password) => _client.Authenticate(userName, password);

        /// <summary>With Pop3Authentication.XOAuth2 the second argument is the access token.</summary>
        public void Login(string userName, string passwordOrToken, Pop3Authentication method)
        {
            if (method == Pop3Authentication.XOAuth2)
                _client.Authenticate(new SaslMechanismOAuth2(userName, passwordOrToken));
            else
                _client.Authenticate(userName, passwordOrToken);
        }

        public int GetMessageCount() => _client.Count;

        public Pop3MessageInfo GetMessageInfo(int sequenceNumber, Pop3ListFields fields) =>
            new Pop3MessageInfo(_client.GetMessageUid(sequenceNumber - 1),
                                _client.GetMessageSize(sequenceNumber - 1),
                                _client.GetMessageHeaders(sequenceNumber - 1));

        /// <summary>The sequence number of the message with this unique id, or null when it is gone.</summary>
        public int? GetMessageSequenceNumber(string uniqueId)
        {
            if (_uids == null)
                _uids = _client.GetMessageUids();
            int i = _uids.IndexOf(uniqueId);
            return i < 0 ? (int?)null : i + 1;
        }

        public MailMessage GetMailMessage(int sequenceNumber) => new MailMessage(_client.GetMessage(sequenceNumber - 1));

        /// <summary>Marks the message; the server deletes it when the session ends with Disconnect.</summary>
        public void Delete(int sequenceNumber) => _client.DeleteMessage(sequenceNumber - 1);

        public void Disconnect()
        {
            if (_client.IsConnected)
                _client.Disconnect(true);
        }

        public void Dispose() => _client.Dispose();
    }

    public enum SmtpAuthentication
    {
        XOAuth2 = 10,
    }

    public class Smtp : IDisposable
    {
        readonly SmtpClient _client = new SmtpClient();

        /// <summary>Milliseconds.</summary>
        public int Timeout
        {
            get => _client.Timeout;
            set => _client.Timeout = value;
        }

        public void Connect(string serverName, int serverPort, SslMode security) =>
            _client.Connect(serverName, serverPort, Imap.Socket(security));

        public void Login(string userName, string password) => _client.Authenticate(userName, password);

        /// <summary>With SmtpAuthentication.XOAuth2 the second argument is the access token.</summary>
        public void Login(string userName, string accessToken, SmtpAuthentication method) =>
            _client.Authenticate(new SaslMechanismOAuth2(userName, accessToken));

        public void Send(MailMessage message) => _client.Send(message.ToMime());

        public void Disconnect()
        {
            if (_client.IsConnected)
                _client.Disconnect(true);
        }

        public void Dispose() => _client.Dispose();
    }
}

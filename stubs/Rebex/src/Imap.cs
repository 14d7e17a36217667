// Replaces Rebex.Net.Imap and its folder, message-info, search and flag types (written from the
// engine's callers, not from the maker's code). Hands on to MailKit 4.18.2 (ImapClient, SearchQuery);
// messages come back as Rebex.Mail.MailMessage over MimeKit.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MailKit.Security;
using MimeKit;
using Rebex.Mail;
using Rebex.Mime.Headers;
using MkFolder = MailKit.IMailFolder;

namespace Rebex.Net
{
    /// <summary>Login methods by the engine's numbers (ITaskProc.EImapAuthentication: Login = 4,
    /// OAuth20 = 10); constants because the engine switches on an int with these as case labels.</summary>
    public static class ImapAuthentication
    {
        public const int ClearText = 4;
        public const int OAuth20 = 10;
    }

    [Flags]
    public enum ImapListFields
    {
        /// <summary>Unique id, flags, size, arrival date.</summary>
        Fast = 1,
        /// <summary>Adds subject, sender, date and whether there are attachments.</summary>
        Envelope = 2,
    }

    public enum ImapFlagAction
    {
        Remove,
        Replace,
    }

    [Flags]
    public enum ImapMessageFlags
    {
        Seen = 1,
    }

    /// <summary>A search condition; null Query means "no condition" (And/Or of nothing).</summary>
    public class ImapSearchParameter
    {
        internal readonly SearchQuery Query;

        ImapSearchParameter(SearchQuery query) { Query = query; }

        static ImapSearchParameter Combine(ImapSearchParameter[] parameters, Func<SearchQuery, SearchQuery, SearchQuery> op)
        {
            SearchQuery[] queries = parameters.Select(p => p.Query).Where(q => q != null).ToArray();
            return new ImapSearchParameter(queries.Length == 0 ? null : queries.Aggregate(op));
        }

        public static ImapSearchParameter And(params ImapSearchParameter[] parameters) => Combine(parameters, SearchQuery.And);
        public static ImapSearchParameter Or(params ImapSearchParameter[] parameters) => Combine(parameters, SearchQuery.Or);

        public static ImapSearchParameter Not(ImapSearchParameter parameter) =>
            new ImapSearchParameter(parameter.Query == null ? null : SearchQuery.Not(parameter.Query));

        /// <summary>Arrived on or after the day of <paramref name="from"/> and on or before the day of
        /// <paramref name="to"/> (IMAP compares arrival dates by day).</summary>
        public static ImapSearchParameter Arrived(DateTime from, DateTime to) =>
            new ImapSearchParameter(SearchQuery.DeliveredAfter(from.Date).And(SearchQuery.DeliveredBefore(to.Date.AddDays(1))));

        public static ImapSearchParameter Body(string text) => new ImapSearchParameter(SearchQuery.BodyContains(text ?? ""));
        public static ImapSearchParameter From(string text) => new ImapSearchParameter(SearchQuery.FromContains(text ?? ""));
        public static ImapSearchParameter Subject(string text) => new ImapSearchParameter(SearchQuery.SubjectContains(text ?? ""));
        public static ImapSearchParameter Unread => new ImapSearchParameter(SearchQuery.NotSeen);

        internal static SearchQuery All(IEnumerable<ImapSearchParameter> parameters)
        {
            SearchQuery[] queries = (parameters ?? Enumerable.Empty<ImapSearchParameter>())
                .Select(p => p.Query).Where(q => q != null).ToArray();
            return queries.Length == 0 ? SearchQuery.All : queries.Aggregate(SearchQuery.And);
        }
    }

    public class ImapFolder
    {
        internal ImapFolder(MkFolder f, int? unread = null)
        {
            Name = f.FullName;
            TotalMessageCount = f.Count;
            RecentMessageCount = f.Recent;
            NotSeenMessageCount = unread ?? f.Unread;
            FirstUnseenMessageNumber = f.FirstUnread < 0 ? 0 : f.FirstUnread + 1;
        }

        public string Name { get; }
        public int TotalMessageCount { get; }
        public int RecentMessageCount { get; }
        public int NotSeenMessageCount { get; }
        /// <summary>1-based sequence number of the first unread message, 0 when none is known.</summary>
        public int FirstUnseenMessageNumber { get; }
    }

    public class ImapFolderCollection : ReadOnlyCollection<ImapFolder>
    {
        internal ImapFolderCollection(IList<ImapFolder> items) : base(items) { }
    }

    public class ImapMessageInfo
    {
        internal ImapMessageInfo(IMessageSummary s)
        {
            UniqueId = s.UniqueId.Id.ToString();
            Length = s.Size ?? 0;
            IsSeen = s.Flags.HasValue && s.Flags.Value.HasFlag(MessageFlags.Seen);
            IsRecent = s.Flags.HasValue && s.Flags.Value.HasFlag(MessageFlags.Recent);
            ReceivedDate = s.InternalDate.HasValue ? new MailDateTime(s.InternalDate.Value) : null;
            Envelope env = s.Envelope;
            Subject = env?.Subject;
            From = new MailAddressCollection(env?.From ?? new InternetAddressList());
            Date = env?.Date != null ? new MailDateTime(env.Date.Value) : null;
            HasAttachment = s.Body != null && s.Attachments.Any();
        }

        public string UniqueId { get; }
        public long Length { get; }
        public bool IsSeen { get; }
        public bool IsRecent { get; }
        public bool HasAttachment { get; }
        public string Subject { get; }
        public MailAddressCollection From { get; }
        public MailDateTime Date { get; }
        public MailDateTime ReceivedDate { get; }
    }

    public class ImapMessageCollection : ReadOnlyCollection<ImapMessageInfo>
    {
        internal ImapMessageCollection(IList<ImapMessageInfo> items) : base(items) { }
    }

    public class Imap : IDisposable
    {
        readonly ImapClient _client = new ImapClient();
        MkFolder _folder;

        internal static SecureSocketOptions Socket(SslMode mode) =>
            mode == SslMode.Implicit ? SecureSocketOptions.SslOnConnect
            : mode == SslMode.Explicit ? SecureSocketOptions.StartTls
            : SecureSocketOptions.None;

        public void Connect(string serverName, int serverPort, SslMode security) =>
            _client.Connect(serverName, serverPort, Socket(security));

        public void Login(string userName, string password) => _client.Authenticate(userName, password);

        /// <summary>With ImapAuthentication.OAuth20 the second argument is the access token (XOAUTH2).</summary>
        public void Login(string userName, string passwordOrToken, int method)
        {
            // Any method other than OAuth20 goes to MailKit's user-name-and-password Authenticate,
            // which picks a mechanism from the server's capabilities. So ClearText here does not
            // force the plain LOGIN command as Rebex does.
            if (method == ImapAuthentication.OAuth20)
                _client.Authenticate(new SaslMechanismOAuth2(userName, passwordOrToken));
            else
                _client.Authenticate(userName, passwordOrToken);
        }

        MkFolder Find(string name)
        {
            try
            {
                return string.IsNullOrEmpty(name) || name == "/"
                    ? _client.GetFolder(_client.PersonalNamespaces[0])
                    : _client.GetFolder(name);
            }
            catch (FolderNotFoundException)
            {
                // A missing folder comes out as an InvalidOperationException here, while Rebex
                // reports IMAP failures with its own ImapException. Callers that catch only that
                // type will not see this error.
                throw new InvalidOperationException("IMAP folder not found: '" + name + "'.");
            }
        }

        public ImapFolder CurrentFolder => _folder == null ? null : new ImapFolder(_folder, _folder.Search(SearchQuery.NotSeen).Count);

        public void SelectFolder(string folderName)
        {
            MkFolder folder = Find(folderName);
            folder.Open(FolderAccess.ReadWrite);
            _folder = folder;
        }

        public ImapFolder GetFolderInfo(string folderName)
        {
            MkFolder folder = Find(folderName);
            if (folder == _folder)
                return CurrentFolder;
            folder.Status(StatusItems.Count | StatusItems.Recent | StatusItems.Unread);
            return new ImapFolder(folder);
        }

        /// <summary>The folders under <paramref name="folderName"/> ("/" for the top); mode is the engine's
        /// ImapFolderListMode (All, Subscribed).</summary>
        public ImapFolderCollection GetFolderList(string folderName, Enum mode, bool recursive)
        {
            bool subscribedOnly = mode != null && mode.ToString() == "Subscribed";
            var list = new List<ImapFolder>();
            void Walk(MkFolder parent)
            {
                foreach (MkFolder f in parent.GetSubfolders(subscribedOnly))
                {
                    list.Add(new ImapFolder(f));
                    if (recursive)
                        Walk(f);
                }
            }
            Walk(Find(folderName));
            return new ImapFolderCollection(list);
        }

        public ImapMessageCollection Search(ImapListFields fields, params ImapSearchParameter[] parameters)
        {
            IList<UniqueId> uids = _folder.Search(ImapSearchParameter.All(parameters));
            MessageSummaryItems items = MessageSummaryItems.UniqueId | MessageSummaryItems.Flags
                                      | MessageSummaryItems.Size | MessageSummaryItems.InternalDate;
            if (fields.HasFlag(ImapListFields.Envelope))
                items |= MessageSummaryItems.Envelope | MessageSummaryItems.BodyStructure;
            IList<IMessageSummary> summaries = uids.Count == 0 ? new List<IMessageSummary>() : _folder.Fetch(uids, items);
            return new ImapMessageCollection(summaries.Select(s => new ImapMessageInfo(s)).ToList());
        }

        static UniqueId Uid(string uniqueId) => new UniqueId(uint.Parse(uniqueId));

        /// <summary>Fetches the message and marks it as seen on the server.</summary>
        public MailMessage GetMailMessage(string uniqueId)
        {
            UniqueId uid = Uid(uniqueId);
            MimeMessage message = _folder.GetMessage(uid);
            IMessageSummary summary = _folder.Fetch(new[] { uid }, MessageSummaryItems.InternalDate).FirstOrDefault();
            _folder.AddFlags(uid, MessageFlags.Seen, true);
            return message == null ? null : new MailMessage(message, summary?.InternalDate);
        }

        public void SetMessageFlags(string uniqueId, ImapFlagAction action, ImapMessageFlags flags)
        {
            MessageFlags f = flags.HasFlag(ImapMessageFlags.Seen) ? MessageFlags.Seen : MessageFlags.None;
            if (action == ImapFlagAction.Remove)
                _folder.RemoveFlags(Uid(uniqueId), f, true);
            else
                _folder.SetFlags(Uid(uniqueId), f, true);
        }

        /// <summary>Marks the message deleted; Purge removes it.</summary>
        public void DeleteMessage(string uniqueId) => _folder.AddFlags(Uid(uniqueId), MessageFlags.Deleted, true);

        public void CopyMessage(string uniqueId, string targetFolder) => _folder.CopyTo(Uid(uniqueId), Find(targetFolder));

        public void Purge() => _folder?.Expunge();

        public void Disconnect()
        {
            if (_client.IsConnected)
                _client.Disconnect(true);
        }

        public void Dispose() => _client.Dispose();
    }
}

// Replaces Rebex.Mime.Headers (written from the engine's callers, not from the maker's code).
// Hands on to MimeKit 4.18.2: addresses live in MimeKit address lists, headers in MimeKit's HeaderList,
// dates are parsed by MimeKit's DateUtils.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MimeKit;
using MimeKit.Utils;

namespace Rebex.Mime.Headers
{
    public class MailAddress
    {
        public MailAddress(string address, string displayName)
        {
            Address = address;
            DisplayName = displayName;
        }

        public string Address { get; }
        public string DisplayName { get; }

        internal MailboxAddress ToMailbox() => new MailboxAddress(DisplayName ?? "", Address ?? "");

        internal static MailAddress From(MailboxAddress m) => new MailAddress(m.Address, m.Name);

        public override string ToString() => ToMailbox().ToString();
    }

    /// <summary>A view over a MimeKit address list: what is added here lands in the message.</summary>
    public class MailAddressCollection : IEnumerable<MailAddress>
    {
        internal readonly InternetAddressList List;

        public MailAddressCollection() : this(new InternetAddressList()) { }

        internal MailAddressCollection(InternetAddressList list) { List = list; }

        // Groups are flattened: callers see mailboxes only.
        IEnumerable<MailAddress> Items => List.Mailboxes.Select(MailAddress.From);

        public int Count => List.Mailboxes.Count();

        public MailAddress this[int index] => Items.ElementAt(index);

        public void Add(MailAddress address) => List.Add(address.ToMailbox());

        public IEnumerator<MailAddress> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public override string ToString() => List.ToString();
    }

    public class MailDateTime
    {
        readonly DateTimeOffset _value;

        internal MailDateTime(DateTimeOffset value) { _value = value; }

        public DateTime LocalTime => _value.LocalDateTime;
        public DateTime UniversalTime => _value.UtcDateTime;

        internal static MailDateTime Parse(string text) =>
            text != null && DateUtils.TryParse(text, out DateTimeOffset d) ? new MailDateTime(d) : null;

        public override string ToString() => DateUtils.FormatDate(_value);
    }

    public class ContentType
    {
        internal ContentType(string mediaType) { MediaType = mediaType; }

        public string MediaType { get; }

        public override string ToString() => MediaType;
    }

    public class MimeHeader
    {
        readonly Header _header;

        internal MimeHeader(Header header) { _header = header; }

        public string Name => _header.Field;

        /// <summary>The header's text as it stands in the message (folded lines joined).</summary>
        public string Raw => Encoding.UTF8.GetString(_header.RawValue).Replace("\r", "").Replace("\n", "").Trim();

        /// <summary>A MailDateTime for the Date header, otherwise the decoded text.</summary>
        public object Value =>
            _header.Id == HeaderId.Date ? (object)MailDateTime.Parse(_header.Value) : _header.Value;

        public override string ToString() => _header.Value;
    }

    public class MimeHeaderCollection : IEnumerable<MimeHeader>
    {
        readonly HeaderList _headers;

        internal MimeHeaderCollection(HeaderList headers) { _headers = headers; }

        public MimeHeader this[string name]
        {
            get
            {
                int i = _headers.IndexOf(name);
                return i < 0 ? null : new MimeHeader(_headers[i]);
            }
        }

        public void Clear() => _headers.Clear();

        public IEnumerator<MimeHeader> GetEnumerator() => _headers.Select(h => new MimeHeader(h)).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

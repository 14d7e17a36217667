// Replaces Rebex.Mail (written from the engine's callers, not from the maker's code).
// Hands on to MimeKit 4.18.2 (parsing, building and writing MIME messages) and to the framework's
// SignedCms / EnvelopedCms (System.Security.dll) for S/MIME signed and encrypted bodies.
// Outlook .msg has no open reader here: a plain stand-in writes the MIME form under the .msg name and
// reads such files back; a real Outlook (OLE compound) .msg file is refused with an exception.
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography.Pkcs;
using System.Text;
using MimeKit;
using MimeKit.Cryptography;
using Rebex.Mime.Headers;

namespace Rebex.Mail
{
    public enum MailFormat
    {
        Mime,
        OutlookMsg,
    }

    public class MailSettings
    {
        /// <summary>Kept for the callers; MIME input has no MSG properties to load.</summary>
        public bool LoadMsgProperties { get; set; }
    }

    /// <summary>
    /// A message: MimeKit's MimeMessage holds the headers; the body is seen as views (text/plain,
    /// text/html ...), linked resources and attachments, and is rebuilt from them once one is changed.
    /// </summary>
    public class MailMessage
    {
        MimeMessage _msg = new MimeMessage();
        MailDateTime _receivedDate;
        AlternateViewCollection _views;
        LinkedResourceCollection _resources;
        AttachmentCollection _attachments;
        bool _dirty;
        byte[] _decrypted;

        public MailMessage() { }

        internal MailMessage(MimeMessage msg, DateTimeOffset? receivedDate = null)
        {
            _msg = msg;
            if (receivedDate.HasValue)
                _receivedDate = new MailDateTime(receivedDate.Value);
        }

        public MailSettings Settings { get; } = new MailSettings();

        public MimeHeaderCollection Headers => new MimeHeaderCollection(_msg.Headers);

        public string Subject
        {
            get => _msg.Subject;
            set => _msg.Subject = value;
        }

        public MailAddressCollection From { get => new MailAddressCollection(_msg.From); set => Copy(value, _msg.From); }
        public MailAddressCollection To { get => new MailAddressCollection(_msg.To); set => Copy(value, _msg.To); }
        public MailAddressCollection CC { get => new MailAddressCollection(_msg.Cc); set => Copy(value, _msg.Cc); }
        public MailAddressCollection Bcc { get => new MailAddressCollection(_msg.Bcc); set => Copy(value, _msg.Bcc); }

        static void Copy(MailAddressCollection from, InternetAddressList to)
        {
            to.Clear();
            if (from != null)
                to.AddRange(from.List.ToList());
        }

        public MailAddress Sender
        {
            get => _msg.Sender == null ? null : new MailAddress(_msg.Sender.Address, _msg.Sender.Name);
            set => _msg.Sender = value?.ToMailbox();
        }

        public MailDateTime Date =>
            _msg.Headers.Contains(HeaderId.Date) ? MailDateTime.Parse(_msg.Headers[HeaderId.Date]) : null;

        /// <summary>The server's arrival time where the message came from one, else the date of the
        /// newest Received header.</summary>
        public MailDateTime ReceivedDate
        {
            get
            {
                if (_receivedDate != null)
                    return _receivedDate;
                string received = _msg.Headers[HeaderId.Received];
                int semicolon = received?.LastIndexOf(';') ?? -1;
                return semicolon < 0 ? null : MailDateTime.Parse(received.Substring(semicolon + 1));
            }
        }

        // ---- body ----

        public AlternateViewCollection AlternateViews { get { Split(); return _views; } }
        public LinkedResourceCollection Resources { get { Split(); return _resources; } }
        public AttachmentCollection Attachments { get { Split(); return _attachments; } }

        TextPart View(string subtype) =>
            AlternateViews.Select(v => v.Part).OfType<TextPart>()
                .FirstOrDefault(p => p.ContentType.IsMimeType("text", subtype));

        public bool HasBodyText => View("plain") != null;
        public bool HasBodyHtml => View("html") != null;

        public string BodyText
        {
            get => View("plain")?.Text;
            set => SetView("plain", value, 0);
        }

        public string BodyHtml
        {
            get => View("html")?.Text;
            set => SetView("html", value, AlternateViews.Count);
        }

        void SetView(string subtype, string text, int insertAt)
        {
            TextPart part = View(subtype);
            if (string.IsNullOrEmpty(text))
            {
                if (part != null)
                    _views.Remove(_views.First(v => v.Part == part));
                return;
            }
            if (part == null)
            {
                part = new TextPart(subtype);
                _views.Insert(insertAt, new AlternateView(part));
            }
            part.SetText(Encoding.UTF8, text);
            _dirty = true;
        }

        /// <summary>Sorts the body parts into views, resources and attachments (once).</summary>
        void Split()
        {
            if (_views != null)
                return;
            _views = new AlternateViewCollection(this);
            _resources = new LinkedResourceCollection(this);
            _attachments = new AttachmentCollection(this);
            if (_msg.Body != null)
                Sort(_msg.Body, null);
        }

        void Sort(MimeEntity entity, Multipart parent)
        {
            switch (entity)
            {
                case MultipartSigned signed:
                    if (signed.Count > 0)
                        Sort(signed[0], signed);
                    return;
                case Multipart multipart:
                    foreach (MimeEntity child in multipart)
                        Sort(child, multipart);
                    return;
                case MessagePart _:
                    _attachments.Items.Add(new Attachment(entity));
                    return;
            }

            var part = (MimePart)entity;
            bool inAlternative = parent != null && parent.ContentType.IsMimeType("multipart", "alternative");
            bool inRelated = parent != null && parent.ContentType.IsMimeType("multipart", "related");
            if (part.IsAttachment)
                _attachments.Items.Add(new Attachment(part));
            else if (part is TextPart && (inAlternative || !_views.Any(v => v.Part.ContentType.MimeType == part.ContentType.MimeType)))
                _views.Items.Add(new AlternateView(part));
            else if (inRelated || part.ContentId != null)
                _resources.Items.Add(new LinkedResource(part));
            else
                _attachments.Items.Add(new Attachment(part));
        }

        internal void Changed() => _dirty = true;

        /// <summary>The MimeMessage with its body rebuilt when views, resources or attachments changed.</summary>
        internal MimeMessage ToMime()
        {
            if (!_dirty)
                return _msg;

            MimeEntity body = _views.Count == 0 ? null
                : _views.Count == 1 ? _views[0].Part
                : Wrap(new Multipart("alternative"), _views.Select(v => v.Part));
            if (_resources.Count > 0)
            {
                var related = new MultipartRelated();
                if (body != null)
                    related.Add(body);
                body = Wrap(related, _resources.Select(r => r.Entity));
            }
            if (_attachments.Count > 0)
            {
                var mixed = new Multipart("mixed");
                if (body != null)
                    mixed.Add(body);
                body = Wrap(mixed, _attachments.Select(a => a.Entity));
            }
            _msg.Body = body ?? new TextPart("plain") { Text = "" };
            _dirty = false;
            return _msg;
        }

        static Multipart Wrap(Multipart multipart, System.Collections.Generic.IEnumerable<MimeEntity> parts)
        {
            foreach (MimeEntity part in parts)
                multipart.Add(part);
            return multipart;
        }

        void Reset(MimeEntity body)
        {
            ToMime();
            _msg.Body = body;
            _views = null;
            _resources = null;
            _attachments = null;
            _decrypted = null;
        }

        // ---- S/MIME ----

        ApplicationPkcs7Mime Pkcs7 => ToMime().Body as ApplicationPkcs7Mime;

        public bool IsSigned => ToMime().Body is MultipartSigned || Pkcs7?.SecureMimeType == SecureMimeType.SignedData;

        public bool IsEncrypted => Pkcs7?.SecureMimeType == SecureMimeType.EnvelopedData;

        static byte[] Content(MimePart part)
        {
            using (var ms = new MemoryStream())
            {
                part.Content.DecodeTo(ms);
                return ms.ToArray();
            }
        }

        public void RemoveSignature()
        {
            MimeEntity body = ToMime().Body;
            if (body is MultipartSigned signed)
                Reset(signed[0]);
            else if (Pkcs7?.SecureMimeType == SecureMimeType.SignedData)
            {
                var cms = new SignedCms();
                cms.Decode(Content(Pkcs7));
                Reset(MimeEntity.Load(new MemoryStream(cms.ContentInfo.Content)));
            }
        }

        /// <summary>True when a certificate with its private key in the user's or machine's store opens
        /// the enveloped body.</summary>
        public bool CanDecrypt
        {
            get
            {
                if (_decrypted == null && IsEncrypted)
                {
                    try
                    {
                        var cms = new EnvelopedCms();
                        cms.Decode(Content(Pkcs7));
                        cms.Decrypt();
                        _decrypted = cms.ContentInfo.Content;
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                }
                return _decrypted != null;
            }
        }

        public void Decrypt()
        {
            if (!CanDecrypt)
                throw new InvalidOperationException("The message is not encrypted, or no certificate in the store can decrypt it.");
            Reset(MimeEntity.Load(new MemoryStream(_decrypted)));
        }

        // ---- load / save ----

        public MailMessage Clone()
        {
            var ms = new MemoryStream();
            ToMime().WriteTo(ms);
            ms.Position = 0;
            var clone = new MailMessage(MimeMessage.Load(ms)) { _receivedDate = _receivedDate };
            clone.Settings.LoadMsgProperties = Settings.LoadMsgProperties;
            return clone;
        }

        public void Load(string path)
        {
            byte[] data = File.ReadAllBytes(path);
            if (data.Length >= 8 && data[0] == 0xD0 && data[1] == 0xCF && data[2] == 0x11 && data[3] == 0xE0)
                throw new NotSupportedException("'" + path + "' is an Outlook .msg (compound) file; there is no reader for that format here.");

            int start = 0, length = data.Length;
            // Apple Mail .emlx: a first line with the message's byte count, then the message, then a plist.
            int eol = Array.IndexOf(data, (byte)'\n');
            if (eol > 0 && eol < 20 && int.TryParse(Encoding.ASCII.GetString(data, 0, eol).Trim(), out int count)
                && count <= data.Length - eol - 1)
            {
                start = eol + 1;
                length = count;
            }

            Reset(null);
            _msg = MimeMessage.Load(new MemoryStream(data, start, length));
            _receivedDate = null;
        }

        public void Save(string path) => Save(path, MailFormat.Mime);

        /// <summary>OutlookMsg is a stand-in: the MIME form is written under the given name.</summary>
        public void Save(string path, MailFormat format)
        {
            using (FileStream stream = File.Create(path))
                ToMime().WriteTo(stream);
        }
    }

    public class AlternateView
    {
        internal readonly MimePart Part;

        internal AlternateView(MimePart part) { Part = part; }

        public Rebex.Mime.Headers.ContentType ContentType => new Rebex.Mime.Headers.ContentType(Part.ContentType.MimeType);
    }

    public class Attachment
    {
        internal readonly MimeEntity Entity;

        internal Attachment(MimeEntity entity) { Entity = entity; }

        /// <summary>An attachment read from a file; the file is read at once.</summary>
        public Attachment(string path)
        {
            Entity = new MimePart(MimeTypes.GetMimeType(path))
            {
                Content = new MimeContent(new MemoryStream(File.ReadAllBytes(path))),
                ContentDisposition = new ContentDisposition(ContentDisposition.Attachment),
                ContentTransferEncoding = ContentEncoding.Base64,
                FileName = Path.GetFileName(path),
            };
        }

        // "" for a part without a name, as the engine expects of a nameless attachment
        public string DisplayName =>
            (Entity is MessagePart mp ? (Entity.ContentDisposition?.FileName ?? Entity.ContentType.Name ?? mp.Message?.Subject)
                                      : ((MimePart)Entity).FileName) ?? "";

        public string MediaType => Entity.ContentType.MimeType;

        public long GetContentLength() => Parts.Length(Entity);

        public void Save(string path) => Parts.Save(Entity, path);
    }

    public class LinkedResource
    {
        internal readonly MimePart Entity;

        internal LinkedResource(MimePart part) { Entity = part; }

        public string FileName => Entity.FileName;

        public string ContentId => Entity.ContentId;

        public string MediaType => Entity.ContentType.MimeType;

        public long GetContentLength() => Parts.Length(Entity);

        public void Save(string path) => Parts.Save(Entity, path);
    }

    static class Parts
    {
        static void Write(MimeEntity entity, Stream stream)
        {
            if (entity is MessagePart mp)
                mp.Message.WriteTo(stream);
            else
                ((MimePart)entity).Content?.DecodeTo(stream);
        }

        internal static long Length(MimeEntity entity)
        {
            using (var ms = new MemoryStream())
            {
                Write(entity, ms);
                return ms.Length;
            }
        }

        internal static void Save(MimeEntity entity, string path)
        {
            using (FileStream stream = File.Create(path))
                Write(entity, stream);
        }
    }

    /// <summary>Base of the body-part lists: a change marks the message for a rebuild.</summary>
    public abstract class MailPartCollection<T> : Collection<T>
    {
        readonly MailMessage _owner;

        internal MailPartCollection(MailMessage owner) { _owner = owner; }

        // Filling from a parsed message goes through Items and marks nothing.
        internal new System.Collections.Generic.IList<T> Items => base.Items;

        protected override void InsertItem(int index, T item) { base.InsertItem(index, item); _owner.Changed(); }
        protected override void RemoveItem(int index) { base.RemoveItem(index); _owner.Changed(); }
        protected override void SetItem(int index, T item) { base.SetItem(index, item); _owner.Changed(); }
        protected override void ClearItems() { base.ClearItems(); _owner.Changed(); }
    }

    public class AlternateViewCollection : MailPartCollection<AlternateView>
    {
        internal AlternateViewCollection(MailMessage owner) : base(owner) { }
    }

    public class LinkedResourceCollection : MailPartCollection<LinkedResource>
    {
        internal LinkedResourceCollection(MailMessage owner) : base(owner) { }
    }

    public class AttachmentCollection : MailPartCollection<Attachment>
    {
        internal AttachmentCollection(MailMessage owner) : base(owner) { }
    }
}

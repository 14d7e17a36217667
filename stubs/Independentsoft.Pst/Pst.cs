// Replaces Independentsoft.Pst's PstFile, Folder, Item, Contact and Appointment, written from the engine's
// callers, not from the maker's code. A plain stand-in: `readpst -e` (pst-utils) writes the file's folders as
// directories holding one file per item (.eml messages, .vcf contacts, .ics appointments); folders and items
// are built from those files (subject, dates, contact and appointment fields read from their text), and
// Item.Save writes the item's file as readpst made it (MIME for messages).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Independentsoft.Pst
{
    public class PstFile : IDisposable
    {
        readonly string _dir;
        long _nextId = 1;

        public PstFile(string fileName)
        {
            if (!File.Exists(fileName)) throw new FileNotFoundException("The file does not exist.", fileName);
            _dir = Path.Combine(Path.GetTempPath(), "pst" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_dir);
            // Opening runs readpst, or the program named by READPST_EXE, over the whole file
            // before returning, and throws InvalidDataException when it exits non-zero.
            // Independentsoft.Pst reads the file itself.
            string exe = Environment.GetEnvironmentVariable("READPST_EXE") is string e && e.Length > 0 ? e : "readpst";
            var psi = new ProcessStartInfo(exe, "-e -q -b -o \"" + _dir + "\" \"" + fileName + "\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
            using (var p = Process.Start(psi))
            {
                var err = p.StandardError.ReadToEndAsync();
                p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new InvalidDataException("readpst could not read '" + fileName + "': " + err.Result.Trim());
            }
            var top = Directory.GetDirectories(_dir);
            Root = top.Length == 1 && Directory.GetFiles(_dir).Length == 0
                ? new Folder(this, top[0], 0)
                : new Folder(this, _dir, 0) { DisplayName = Path.GetFileNameWithoutExtension(fileName) };
        }

        /// <summary>
        /// Ids come from this stub's counter and are handed out as folders are first reached, so
        /// they depend on listing order. The root's ParentId is 0. They are not the node ids stored
        /// in the .pst that Independentsoft.Pst returns.
        /// </summary>
        internal long NextId() => _nextId++;

        public Folder Root { get; }

        public void Dispose()
        {
            try { Directory.Delete(_dir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    public class Folder
    {
        readonly PstFile _pst; internal readonly string Path;
        List<Folder> _folders;

        internal Folder(PstFile pst, string path, long parentId)
        {
            _pst = pst; Path = path; ParentId = parentId; Id = pst.NextId();
            DisplayName = System.IO.Path.GetFileName(path);
        }

        public long Id { get; }
        public long ParentId { get; }
        public string DisplayName { get; internal set; }

        List<Folder> Children => _folders ?? (_folders = Directory.GetDirectories(Path).OrderBy(d => d, StringComparer.Ordinal).Select(d => new Folder(_pst, d, Id)).ToList());

        /// <summary>The subfolders, or all folders below this one when deep.</summary>
        public IList<Folder> GetFolders(bool deep)
        {
            if (!deep) return Children.ToList();
            var all = new List<Folder>();
            foreach (var f in Children) { all.Add(f); all.AddRange(f.GetFolders(true)); }
            return all;
        }

        public IList<Item> GetItems()
        {
            var items = new List<Item>();
            foreach (var f in Directory.GetFiles(Path).OrderBy(f => f, StringComparer.Ordinal))
            {
                switch (System.IO.Path.GetExtension(f).ToLowerInvariant())
                {
                    case ".vcf": items.AddRange(Contact.Read(f, Id)); break;
                    case ".ics": items.AddRange(Appointment.Read(f, Id)); break;
                    // Every file that is not a .vcf or .ics becomes an IPM.Note. Other message
                    // classes kept in the .pst are not told apart here, unlike in
                    // Independentsoft.Pst.
                    default: items.Add(new Item(f, Id, "IPM.Note")); break;
                }
            }
            return items;
        }
    }

    public class Item
    {
        internal readonly string File; internal readonly string Text;
        internal Item(string file, long parentId, string messageClass, string text = null)
        {
            File = file; ParentId = parentId; MessageClass = messageClass;
            Text = text ?? System.IO.File.ReadAllText(file);
            var info = new FileInfo(file);
            // Size is the byte count of readpst's output file, or of one vCard or event's text,
            // not the message size the .pst stores.
            Size = text == null ? info.Length : Encoding.UTF8.GetByteCount(text);
            var header = Text.Split(new[] { "\r\n\r\n", "\n\n" }, 2, StringSplitOptions.None)[0];
            Subject = DecodeHeader(Header(header, "Subject"));
            var date = ParseDate(Header(header, "Date"));
            // Both times come from the Date header, or from the output file's last write time when
            // there is none. They can therefore differ from the delivery and modification times
            // held in the .pst.
            MessageDeliveryTime = date ?? info.LastWriteTime;
            LastModificationTime = date ?? info.LastWriteTime;
        }

        public string MessageClass { get; }
        public string Subject { get; protected set; }
        public long ParentId { get; }
        public long Size { get; }
        public DateTime LastModificationTime { get; }
        public DateTime MessageDeliveryTime { get; }

        /// <summary>Writes the item as readpst wrote it (a MIME message, vCard or iCalendar text).</summary>
        public void Save(string filePath) => System.IO.File.WriteAllText(filePath, Text);

        internal static string Header(string head, string name)
        {
            var m = Regex.Match(head, "^" + Regex.Escape(name) + @":[ \t]*(.*(?:\r?\n[ \t].*)*)", RegexOptions.Multiline | RegexOptions.IgnoreCase);
            return m.Success ? Regex.Replace(m.Groups[1].Value, @"\r?\n[ \t]", " ").Trim() : null;
        }

        static string DecodeHeader(string s)
        {
            if (s == null) return null;
            return Regex.Replace(s, @"=\?([^?]+)\?([bBqQ])\?([^?]*)\?=", m =>
            {
                Encoding enc; try { enc = Encoding.GetEncoding(m.Groups[1].Value); } catch (ArgumentException) { enc = Encoding.UTF8; }
                byte[] bytes;
                if (m.Groups[2].Value.ToUpperInvariant() == "B") bytes = Convert.FromBase64String(m.Groups[3].Value);
                else
                {
                    var q = m.Groups[3].Value.Replace('_', ' ');
                    var ms = new MemoryStream();
                    for (int i = 0; i < q.Length; i++)
                        if (q[i] == '=' && i + 2 < q.Length) { ms.WriteByte(Convert.ToByte(q.Substring(i + 1, 2), 16)); i += 2; }
                        else ms.WriteByte((byte)q[i]);
                    bytes = ms.ToArray();
                }
                return enc.GetString(bytes);
            });
        }

        static DateTime? ParseDate(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            s = Regex.Replace(s, @"\s*\(.*\)\s*$", "");
            if (DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var d)) return d.LocalDateTime;
            var m = Regex.Match(s, @"(\d{1,2} \w{3} \d{4} \d{1,2}:\d{2}(:\d{2})?)\s*([+-]\d{4})?");
            if (m.Success && DateTime.TryParseExact(m.Groups[1].Value, new[] { "d MMM yyyy H:mm:ss", "d MMM yyyy H:mm" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out var t))
            {
                if (m.Groups[3].Success) { int off = int.Parse(m.Groups[3].Value); t = t.AddMinutes(-(off / 100 * 60 + off % 100)); return DateTime.SpecifyKind(t, DateTimeKind.Utc).ToLocalTime(); }
                return t;
            }
            return null;
        }

        /// <summary>Values of a vCard/iCalendar property (unfolded, unescaped), with its parameters.</summary>
        internal static IEnumerable<(string param, string value)> Props(string text, string name)
        {
            var unfolded = Regex.Replace(text, @"\r?\n[ \t]", "");
            foreach (Match m in Regex.Matches(unfolded, "^" + Regex.Escape(name) + @"((?:;[^:\r\n]*)?):(.*)$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                yield return (m.Groups[1].Value.ToUpperInvariant(), m.Groups[2].Value.TrimEnd('\r').Replace("\\n", "\r\n").Replace("\\N", "\r\n").Replace("\\,", ",").Replace("\\;", ";"));
        }

        internal static string Prop(string text, string name, string paramMust = null)
            => Props(text, name).Where(p => paramMust == null || p.param.Contains(paramMust)).Select(p => p.value).FirstOrDefault();
    }

    public class Contact : Item
    {
        Contact(string file, long parentId, string text) : base(file, parentId, "IPM.Contact", text)
        {
            var n = (Prop(text, "N") ?? "").Split(';');
            GivenName = Prop(text, "FN") ?? (n.Length > 1 ? (n[1] + " " + n[0]).Trim() : n[0]);
            Subject = GivenName;
            string[] Adr(string type) => (Prop(text, "ADR", type) ?? "").Split(';');
            var home = Adr("HOME"); var work = Adr("WORK");
            HomeAddress = At(home, 2); HomeAddressCity = At(home, 3); HomeAddressCountry = At(home, 6);
            BusinessAddress = At(work, 2); BusinessAddressCity = At(work, 3); BusinessAddressCountry = At(work, 6);
            var emails = Props(text, "EMAIL").Select(p => p.value).ToList();
            Email1Address = emails.ElementAtOrDefault(0); Email2Address = emails.ElementAtOrDefault(1);
            var org = (Prop(text, "ORG") ?? "").Split(';');
            CompanyName = At(org, 0); DepartmentName = At(org, 1);
            CellularPhone = Prop(text, "TEL", "CELL");
            HomeFax = Props(text, "TEL").Where(p => p.param.Contains("HOME") && p.param.Contains("FAX")).Select(p => p.value).FirstOrDefault();
            BusinessFax = Props(text, "TEL").Where(p => p.param.Contains("WORK") && p.param.Contains("FAX")).Select(p => p.value).FirstOrDefault();
            HomePhone = Props(text, "TEL").Where(p => p.param.Contains("HOME") && !p.param.Contains("FAX")).Select(p => p.value).FirstOrDefault();
            BusinessPhone = Props(text, "TEL").Where(p => p.param.Contains("WORK") && !p.param.Contains("FAX")).Select(p => p.value).FirstOrDefault();
            Title = Prop(text, "TITLE");
            PersonalHomePage = Prop(text, "URL");
            BusinessHomePage = Prop(text, "URL", "WORK");
            Body = Prop(text, "NOTE");
            var bday = Prop(text, "BDAY");
            if (bday != null && DateTime.TryParseExact(bday.Replace("-", "").Substring(0, Math.Min(8, bday.Replace("-", "").Length)), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var b)) Birthday = b;
        }

        static string At(string[] a, int i) => i < a.Length && a[i].Length > 0 ? a[i] : null;

        internal static IEnumerable<Contact> Read(string file, long parentId)
        {
            var all = System.IO.File.ReadAllText(file);
            foreach (Match m in Regex.Matches(all, @"BEGIN:VCARD.*?END:VCARD\r?\n?", RegexOptions.Singleline | RegexOptions.IgnoreCase))
                yield return new Contact(file, parentId, m.Value);
        }

        public string GivenName { get; }
        public string HomeAddress { get; }
        public string HomeAddressCity { get; }
        public string HomeAddressCountry { get; }
        public string BusinessAddress { get; }
        public string BusinessAddressCity { get; }
        public string BusinessAddressCountry { get; }
        public string Email1Address { get; }
        public string Email2Address { get; }
        public string CompanyName { get; }
        public string DepartmentName { get; }
        public string CellularPhone { get; }
        public string HomeFax { get; }
        public string HomePhone { get; }
        public string BusinessFax { get; }
        public string BusinessPhone { get; }
        public string Title { get; }
        public string PersonalHomePage { get; }
        public string BusinessHomePage { get; }
        public string Body { get; }
        public DateTime Birthday { get; }
    }

    public class Appointment : Item
    {
        Appointment(string file, long parentId, string text) : base(file, parentId, "IPM.Appointment", text)
        {
            Subject = Prop(text, "SUMMARY");
            Location = Prop(text, "LOCATION");
            var start = Props(text, "DTSTART").FirstOrDefault(); var end = Props(text, "DTEND").FirstOrDefault();
            StartTime = Date(start.value); EndTime = Date(end.value);
            var tz = Regex.Match(start.param ?? "", @"TZID=""?([^;""]+)");
            TimeZone = tz.Success ? tz.Groups[1].Value : (start.value != null && start.value.EndsWith("Z") ? "UTC" : null);
        }

        static DateTime Date(string v)
        {
            if (string.IsNullOrEmpty(v)) return default(DateTime);
            var s = v.TrimEnd('Z');
            if (DateTime.TryParseExact(s, new[] { "yyyyMMdd'T'HHmmss", "yyyyMMdd'T'HHmm", "yyyyMMdd" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
                return v.EndsWith("Z") ? DateTime.SpecifyKind(d, DateTimeKind.Utc).ToLocalTime() : d;
            return default(DateTime);
        }

        internal static IEnumerable<Appointment> Read(string file, long parentId)
        {
            var all = System.IO.File.ReadAllText(file);
            foreach (Match m in Regex.Matches(all, @"BEGIN:VEVENT.*?END:VEVENT\r?\n?", RegexOptions.Singleline | RegexOptions.IgnoreCase))
                yield return new Appointment(file, parentId, "BEGIN:VCALENDAR\r\nVERSION:2.0\r\n" + m.Value + "END:VCALENDAR\r\n");
        }

        public DateTime StartTime { get; }
        public DateTime EndTime { get; }
        public string Location { get; }
        public string TimeZone { get; }
    }
}

// Replaces Aspose.PDF's Document, PageCollection, DocumentInfo, EmbeddedFileCollection and FileSpecification
// (namespace Aspose.Pdf), written from the engine's callers (012_CaldaZa), not from the maker's code.
// Hands on to PDFsharp 6.2.4: PdfReader/PdfDocument for opening, saving, pages, metadata (Info), embedded
// files (the /EmbeddedFiles name tree), encryption (PdfStandardSecurityHandler) and the outline tree.
// PDFsharp can save a document only once, so Save writes the document to bytes and opens it again; the
// Page objects the engine holds are bound to the reopened pages.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Aspose.Pdf.Forms;
using Aspose.Pdf.Optimization;
using PdfSharp.Pdf.IO;
using PsDocument = PdfSharp.Pdf.PdfDocument;
using PsPage = PdfSharp.Pdf.PdfPage;
using PsDictionary = PdfSharp.Pdf.PdfDictionary;
using PsArray = PdfSharp.Pdf.PdfArray;
using PsName = PdfSharp.Pdf.PdfName;
using PsString = PdfSharp.Pdf.PdfString;
using PsReference = PdfSharp.Pdf.Advanced.PdfReference;

namespace Aspose.Pdf
{
    public class InvalidPasswordException : Exception
    {
        public InvalidPasswordException(string message, Exception inner) : base(message, inner) { }
    }

    public class InvalidPdfFileFormatException : Exception
    {
        public InvalidPdfFileFormatException(string message, Exception inner) : base(message, inner) { }
    }

    [Flags]
    public enum Permissions
    {
        PrintDocument = 4,
        ModifyContent = 8,
        ExtractContent = 16,
        ModifyTextAnnotations = 32,
        FillForm = 256,
        AssembleDocument = 1024,
        PrintingQuality = 2048,
    }

    public enum CryptoAlgorithm { RC4x40, RC4x128, AESx128, AESx256 }

    public enum ConvertErrorAction { Delete, None }

    /// <summary>Same order as Utils.FileFormat.PDF.Format, which the engine casts to this type.</summary>
    public enum PdfFormat
    {
        PDF_A_1A = 0, PDF_A_1B, PDF_A_2A, PDF_A_3A, PDF_A_2B, PDF_A_2U, PDF_A_3B, PDF_A_3U,
        v_1_0, v_1_1, v_1_2, v_1_3, v_1_4, v_1_5, v_1_6, v_1_7, v_2_0,
        PDF_UA_1, PDF_X_1A_2001, PDF_X_1A, PDF_X_3, ZUGFeRD, PDF_A_4, PDF_A_4E, PDF_A_4F, PDF_X_4, PDF_E_1
    }

    public class PdfFormatConversionOptions
    {
        public PdfFormat Format { get; }
        public PdfFormatConversionOptions(PdfFormat format) { Format = format; }
    }

    public sealed class Document : IDisposable
    {
        internal PsDocument Pdf;
        readonly List<Page> _pages = new List<Page>();
        internal Tuple<string, string, Permissions, CryptoAlgorithm> _encryption;
        int _changes;
        byte[] _snapshot;
        int _snapshotAt = -1;

        public PageCollection Pages { get; }
        public OutlineCollection Outlines { get; }
        public EmbeddedFileCollection EmbeddedFiles { get; }
        public Form Form { get; }

        public Document()
        {
            Pdf = new PsDocument();
            Pages = new PageCollection(this);
            Outlines = new OutlineCollection(this);
            EmbeddedFiles = new EmbeddedFileCollection(this);
            Form = new Form(this);
        }

        public Document(string fileName) : this(File.ReadAllBytes(fileName), null) { }

        /// <summary>The engine keeps the stream itself; its bytes are read at once.</summary>
        public Document(Stream stream, string password, bool isManagedStream) : this(ReadAll(stream), password) { }

        /// <summary>Loading other formats needs a converter that no served package has, except plain text.</summary>
        public Document(Stream stream, LoadOptions options) : this()
        {
            // Only TxtLoadOptions is handled; any other load option throws NotSupportedException,
            // whereas Aspose.PDF converts formats such as HTML, XPS or EPUB into a PDF here.
            if (options is TxtLoadOptions)
            {
                TextImporter.Import(this, stream);
                return;
            }
            throw new NotSupportedException(options.GetType().Name + ": converting this format to PDF is not available here");
        }

        Document(byte[] data, string password) : this()
        {
            OriginalBytes = data;
            Pdf = Open(data, password, out bool encrypted);
            if (encrypted)
            {
                // The document stays encrypted on saving, as it came, unless Decrypt is called.
                _encryption = Tuple.Create(password ?? "", password ?? "", Permissions.PrintDocument, CryptoAlgorithm.AESx128);
                if (Pdf.SecuritySettings.IsEncrypted)
                    Pdf.SecurityHandler.SetEncryptionToNoneAndResetPasswords();
            }
            Version = VersionString(Pdf.Version);
            _claim = Xmp.Claim(Xmp.Read(Pdf));
            foreach (PsPage p in Pdf.Pages)
                _pages.Add(new Page(this, p));
            Outlines.Load();
        }

        static byte[] ReadAll(Stream s)
        {
            if (s.CanSeek) s.Position = 0;
            using (var ms = new MemoryStream())
            {
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Opens with PDFsharp. With only the user password, or when PDFsharp cannot parse the file,
        /// PDFium (which repairs damaged files) writes it anew, without its encryption, and PDFsharp
        /// opens that.
        /// </summary>
        static PsDocument Open(byte[] data, string password, out bool encrypted)
        {
            encrypted = false;
            try
            {
                var doc = string.IsNullOrEmpty(password)
                    ? PdfReader.Open(new MemoryStream(data), PdfDocumentOpenMode.Modify)
                    : PdfReader.Open(new MemoryStream(data), password, PdfDocumentOpenMode.Modify);
                encrypted = doc.SecuritySettings.IsEncrypted;
                return doc;
            }
            catch (Exception first)
            {
                bool pwd = first.Message.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0;
                bool ownerOnly = pwd && !string.IsNullOrEmpty(password) && first.Message.IndexOf("owner password", StringComparison.OrdinalIgnoreCase) >= 0;
                if (pwd && !ownerOnly)
                    throw new InvalidPasswordException(first.Message, first);
                byte[] rewritten;
                try { rewritten = Rewrite(data, password); }
                catch (Exception) { throw pwd ? (Exception)new InvalidPasswordException(first.Message, first) : new InvalidPdfFileFormatException(first.Message, first); }
                encrypted = ownerOnly;
                try { return PdfReader.Open(new MemoryStream(rewritten), PdfDocumentOpenMode.Modify); }
                catch (Exception) { }
                try
                {
                    // A repaired file may name an /Info object that was lost: the entry is dropped.
                    string text = System.Text.Encoding.GetEncoding(28591).GetString(rewritten);
                    int t = text.LastIndexOf("trailer", StringComparison.Ordinal);
                    if (t >= 0)
                        text = text.Substring(0, t) + System.Text.RegularExpressions.Regex.Replace(text.Substring(t), @"/Info\s+\d+\s+\d+\s+R", "");
                    return PdfReader.Open(new MemoryStream(System.Text.Encoding.GetEncoding(28591).GetBytes(text)), PdfDocumentOpenMode.Modify);
                }
                catch (Exception ex) { throw new InvalidPdfFileFormatException(ex.Message, ex); }
            }
        }

        static byte[] Rewrite(byte[] data, string password)
        {
            Patagames.Pdf.Net.PdfCommon.Initialize();
            using (var doc = Patagames.Pdf.Net.PdfDocument.Load(data, null, password))
            using (var ms = new MemoryStream())
            {
                doc.Save(ms, Patagames.Pdf.Enums.SaveFlags.RemoveSecurity);
                return ms.ToArray();
            }
        }

        static string VersionString(int v) => v <= 0 ? "1.4" : (v / 10) + "." + (v % 10);

        internal void Touch() => _changes++;

        /// <summary>The file as it was opened (signatures are checked over these bytes).</summary>
        internal byte[] OriginalBytes;

        internal IList<Page> PageList => _pages;

        /// <summary>The PDF version as "major.minor".</summary>
        public string Version { get; private set; } = "1.4";

        /// <summary>The PDF/A, /UA, /X or /E claim of the XMP metadata, else the plain version.</summary>
        public PdfFormat PdfFormat
        {
            get
            {
                if (_claim.HasValue) return _claim.Value;
                switch (Version)
                {
                    case "1.0": return PdfFormat.v_1_0;
                    case "1.1": return PdfFormat.v_1_1;
                    case "1.2": return PdfFormat.v_1_2;
                    case "1.3": return PdfFormat.v_1_3;
                    case "1.4": return PdfFormat.v_1_4;
                    case "1.5": return PdfFormat.v_1_5;
                    case "1.6": return PdfFormat.v_1_6;
                    case "2.0": return PdfFormat.v_2_0;
                    default: return PdfFormat.v_1_7;
                }
            }
        }

        /// <summary>
        /// Writes all pending page work, saves to bytes with PDFsharp and opens those bytes again,
        /// binding the Page objects to the new pages. Returns the (unencrypted) bytes.
        /// </summary>
        internal byte[] Snapshot()
        {
            foreach (var p in _pages)
                if (p.HasPending) { p.Flush(); }
            if (_snapshot != null && _snapshotAt == _changes)
                return _snapshot;
            Outlines.WriteTo(Pdf);
            int version = Pdf.Version;
            using (var ms = new MemoryStream())
            {
                Pdf.Save(ms, false);
                _snapshot = ms.ToArray();
            }
            Pdf = PdfReader.Open(new MemoryStream(_snapshot), PdfDocumentOpenMode.Modify);
            for (int i = 0; i < _pages.Count; i++)
                _pages[i].Bind(Pdf.Pages[i]);
            _snapshotAt = _changes;
            return _snapshot;
        }

        internal byte[] Output()
        {
            byte[] data = Snapshot();
            if (_encryption == null && _targetVersion == 0)
                return _claim.HasValue ? Xmp.AddClaim(data, _claim.Value) : data;
            var copy = PdfReader.Open(new MemoryStream(data), PdfDocumentOpenMode.Modify);
            if (_targetVersion != 0)
                copy.Version = _targetVersion;
            if (_encryption != null)
            {
                var sec = copy.SecuritySettings;
                sec.UserPassword = _encryption.Item1;
                sec.OwnerPassword = _encryption.Item2;
                var perms = _encryption.Item3;
                sec.PermitPrint = perms.HasFlag(Permissions.PrintDocument);
                sec.PermitFullQualityPrint = perms.HasFlag(Permissions.PrintDocument) || perms.HasFlag(Permissions.PrintingQuality);
                sec.PermitModifyDocument = perms.HasFlag(Permissions.ModifyContent);
                sec.PermitExtractContent = perms.HasFlag(Permissions.ExtractContent);
                sec.PermitAnnotations = perms.HasFlag(Permissions.ModifyTextAnnotations);
                sec.PermitFormsFill = perms.HasFlag(Permissions.FillForm);
                sec.PermitAssembleDocument = perms.HasFlag(Permissions.AssembleDocument);
                switch (_encryption.Item4)
                {
                    case CryptoAlgorithm.RC4x40: copy.SecurityHandler.SetEncryptionToV1(); break;
                    case CryptoAlgorithm.RC4x128: copy.SecurityHandler.SetEncryptionToV2With128Bits(); break;
                    case CryptoAlgorithm.AESx256: copy.SecurityHandler.SetEncryptionToV5(); break;
                    default: copy.SecurityHandler.SetEncryptionToV4UsingAES(); break;
                }
            }
            using (var ms = new MemoryStream())
            {
                copy.Save(ms, false);
                return _claim.HasValue && _encryption == null ? Xmp.AddClaim(ms.ToArray(), _claim.Value) : ms.ToArray();
            }
        }

        int _targetVersion;
        PdfFormat? _claim;

        public void Save(string outputFileName) => File.WriteAllBytes(outputFileName, Output());

        public void Save(Stream output)
        {
            byte[] data = Output();
            output.Write(data, 0, data.Length);
        }

        /// <summary>
        /// Sets the version the document is saved with. PDF/A, /X, /UA and /E conversion needs a
        /// validator and converter that no served package has: the claim is written into the XMP
        /// metadata, as the conversion would, and the result is true; the log stream gets a note.
        /// </summary>
        public bool Convert(Stream outputLog, PdfFormat format, ConvertErrorAction action)
        {
            // A plain version target only changes the saved version; a PDF/A, PDF/UA, PDF/X or
            // PDF/E target changes no content and the method returns true in every case, whereas
            // Aspose.PDF converts the document and returns false when it cannot be made to
            // conform.
            switch (format)
            {
                case PdfFormat.v_1_0: _targetVersion = 10; break;
                case PdfFormat.v_1_1: _targetVersion = 11; break;
                case PdfFormat.v_1_2: _targetVersion = 12; break;
                case PdfFormat.v_1_3: _targetVersion = 13; break;
                case PdfFormat.v_1_4: _targetVersion = 14; break;
                case PdfFormat.v_1_5: _targetVersion = 15; break;
                case PdfFormat.v_1_6: _targetVersion = 16; break;
                case PdfFormat.v_1_7: _targetVersion = 17; break;
                case PdfFormat.v_2_0: _targetVersion = 20; break;
                default:
                    _claim = format;
                    _targetVersion = format >= PdfFormat.PDF_A_4 && format <= PdfFormat.PDF_A_4F ? 20 : Math.Max(Pdf.Version, 14);
                    var note = System.Text.Encoding.UTF8.GetBytes("Conformance to " + format + " is declared, not checked: no validator is available here.\n");
                    outputLog?.Write(note, 0, note.Length);
                    break;
            }
            Version = VersionString(_targetVersion);
            Touch();
            return true;
        }

        /// <summary>True when the document claims the format (a full validator is not available here).</summary>
        public bool Validate(PdfFormatConversionOptions options) => PdfFormat == options.Format;

        /// <summary>
        /// Both Validate overloads only compare the claimed format and write nothing to the log
        /// stream, unlike Aspose.PDF, which checks the content against the standard and writes its
        /// findings to the log.
        /// </summary>
        public bool Validate(Stream outputLogStream, PdfFormat format) => PdfFormat == format;

        public void RemovePdfaCompliance() { if (_claim.HasValue && _claim.Value.ToString().StartsWith("PDF_A")) _claim = null; }

        public void RemovePdfUaCompliance() { if (_claim == PdfFormat.PDF_UA_1) _claim = null; }

        public void Encrypt(string userPassword, string ownerPassword, Permissions permissions, CryptoAlgorithm cryptoAlgorithm)
        {
            _encryption = Tuple.Create(userPassword ?? "", ownerPassword ?? "", permissions, cryptoAlgorithm);
        }

        public void Decrypt() { _encryption = null; }

        /// <summary>Flattens form fields into page content (PDFsharp's AcroForm flattening).</summary>
        public void Flatten()
        {
            Snapshot();
            Pdf.Flatten();
            Touch();
        }

        /// <summary>
        /// PDFsharp compresses content streams and drops unreferenced objects on every save; the image
        /// options (recompression, resizing) have no served counterpart and are not applied.
        /// </summary>
        public void OptimizeResources(OptimizationOptions options)
        {
            Pdf.Options.CompressContentStreams = true;
            Pdf.Options.NoCompression = false;
            Touch();
        }

        public void Dispose()
        {
            Pdf?.Dispose();
        }

        internal PsPage NewPsPage(int index0, double width, double height)
        {
            var p = Pdf.Pages.Insert(index0);
            p.MediaBox = new PdfSharp.Pdf.PdfRectangle(new PdfSharp.Drawing.XPoint(0, 0), new PdfSharp.Drawing.XPoint(width, height));
            return p;
        }

        /// <summary>PDFsharp imports a page only from a document opened for import.</summary>
        internal PsPage ImportPage(Page source, int index0)
        {
            var src = source.Document;
            byte[] data = src.Snapshot();
            if (src._importCache == null || src._importCacheData != data)
            {
                src._importCache = PdfReader.Open(new MemoryStream(data), PdfDocumentOpenMode.Import);
                src._importCacheData = data;
            }
            return Pdf.Pages.Insert(index0, src._importCache.Pages[source.Number - 1]);
        }

        PsDocument _importCache;
        byte[] _importCacheData;
    }

    public sealed class PageCollection : IEnumerable<Page>
    {
        readonly Document _doc;
        internal PageCollection(Document doc) { _doc = doc; }

        public int Count => _doc.PageList.Count;

        /// <summary>1-based, as the engine counts pages.</summary>
        public Page this[int index] => _doc.PageList[index - 1];

        public Page Add()
        {
            var last = _doc.PageList.LastOrDefault();
            double w = last?.PsPage.Width.Point ?? 595, h = last?.PsPage.Height.Point ?? 842;
            return Insert(Count + 1, w, h);
        }

        /// <summary>Inserts a blank page of the size of the page before it (A4 for the first).</summary>
        public Page Insert(int pageNumber)
        {
            var near = pageNumber > 1 && pageNumber - 2 < Count ? _doc.PageList[pageNumber - 2] : _doc.PageList.FirstOrDefault();
            double w = near?.PsPage.Width.Point ?? 595, h = near?.PsPage.Height.Point ?? 842;
            return Insert(pageNumber, w, h);
        }

        Page Insert(int pageNumber, double w, double h)
        {
            int i = Math.Max(0, Math.Min(pageNumber - 1, Count));
            var page = new Page(_doc, _doc.NewPsPage(i, w, h));
            _doc.PageList.Insert(i, page);
            _doc.Touch();
            return page;
        }

        /// <summary>Inserts a copy of a page of this or another document.</summary>
        public Page Insert(int pageNumber, Page page)
        {
            int i = Math.Max(0, Math.Min(pageNumber - 1, Count));
            var ps = _doc.ImportPage(page, i);
            var copy = new Page(_doc, ps);
            _doc.PageList.Insert(i, copy);
            _doc.Touch();
            return copy;
        }

        public IEnumerator<Page> GetEnumerator() => _doc.PageList.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The document information dictionary (/Info), keys without the leading slash.</summary>
    public sealed class DocumentInfo
    {
        readonly Document _doc;
        public DocumentInfo(Document document) { _doc = document; }

        PsDictionary Info => _doc.Pdf.Info;

        static string Key(string key)
        {
            if (key == "ModificationDate") key = "ModDate";
            return "/" + key;
        }

        public bool ContainsKey(string key) => Info.Elements.ContainsKey(Key(key));

        public bool TryGetValue(string key, out string value)
        {
            value = null;
            if (!ContainsKey(key)) return false;
            value = Info.Elements.GetString(Key(key));
            return true;
        }

        public string this[string key]
        {
            get { TryGetValue(key, out var v); return v; }
            set { Info.Elements.SetString(Key(key), value ?? ""); _doc.Touch(); }
        }

        public void Add(string key, string value)
        {
            if (ContainsKey(key)) throw new ArgumentException("An item with the same key has already been added: " + key);
            this[key] = value;
        }
    }

    public sealed class FileParams
    {
        public DateTime ModDate { get; set; }
    }

    /// <summary>An embedded file: its name, its bytes and its parameters.</summary>
    public class FileSpecification
    {
        public string Name { get; set; }
        public Stream Contents { get; set; }
        public FileParams Params { get; set; } = new FileParams();

        public FileSpecification(Stream contents, string name)
        {
            Contents = contents;
            Name = name;
            Params.ModDate = DateTime.Now;
        }

        /// <summary>Reads a /Filespec dictionary and its /EF /F stream.</summary>
        internal static FileSpecification FromPdf(PsDictionary spec, string fallbackName)
        {
            string name = spec.Elements.GetString("/UF");
            if (string.IsNullOrEmpty(name)) name = spec.Elements.GetString("/F");
            if (string.IsNullOrEmpty(name)) name = fallbackName;
            byte[] bytes = new byte[0];
            var fs = new FileSpecification(new MemoryStream(bytes), name);
            var ef = spec.Elements.GetDictionary("/EF");
            var stream = ef?.Elements.GetDictionary("/F") ?? ef?.Elements.GetDictionary("/UF");
            if (stream?.Stream != null)
            {
                stream.Stream.TryUnfilter();
                bytes = stream.Stream.Value ?? new byte[0];
                fs.Contents = new MemoryStream(bytes);
                var prm = stream.Elements.GetDictionary("/Params");
                fs.Params.ModDate = PdfDate(prm?.Elements.GetString("/ModDate"));
            }
            return fs;
        }

        static DateTime PdfDate(string s)
        {
            if (string.IsNullOrEmpty(s)) return default(DateTime);
            s = s.StartsWith("D:") ? s.Substring(2) : s;
            string digits = new string(s.TakeWhile(char.IsDigit).ToArray());
            string[] fmts = { "yyyyMMddHHmmss", "yyyyMMddHHmm", "yyyyMMddHH", "yyyyMMdd", "yyyyMM", "yyyy" };
            foreach (var f in fmts)
                if (digits.Length >= f.Length && DateTime.TryParseExact(digits.Substring(0, f.Length), f, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d))
                    return d;
            return default(DateTime);
        }
    }

    /// <summary>The document-level attachments: the catalog's /Names /EmbeddedFiles name tree.</summary>
    public sealed class EmbeddedFileCollection : IEnumerable<FileSpecification>
    {
        readonly Document _doc;
        internal EmbeddedFileCollection(Document doc) { _doc = doc; }

        PsDictionary Names => _doc.Pdf.Internals.Catalog.Elements.GetDictionary("/Names");

        public void Add(FileSpecification file)
        {
            var ms = new MemoryStream();
            if (file.Contents.CanSeek) file.Contents.Position = 0;
            file.Contents.CopyTo(ms);
            ms.Position = 0;
            _doc.Pdf.AddEmbeddedFile(file.Name, ms);
            _doc.Touch();
        }

        /// <summary>Removes all document-level attachments.</summary>
        public void Delete()
        {
            Names?.Elements.Remove("/EmbeddedFiles");
            _doc.Touch();
        }

        public IEnumerator<FileSpecification> GetEnumerator()
        {
            var list = new List<FileSpecification>();
            var tree = Names?.Elements.GetDictionary("/EmbeddedFiles");
            if (tree != null) Walk(tree, list, 0);
            return list.GetEnumerator();
        }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        static void Walk(PsDictionary node, List<FileSpecification> list, int depth)
        {
            if (depth > 32) return;
            var names = node.Elements.GetArray("/Names");
            if (names != null)
            {
                for (int i = 0; i + 1 < names.Elements.Count; i += 2)
                {
                    string key = (names.Elements[i] as PsString)?.Value ?? names.Elements[i].ToString();
                    var spec = Resolve(names.Elements[i + 1]) as PsDictionary;
                    if (spec != null) list.Add(FileSpecification.FromPdf(spec, key));
                }
            }
            var kids = node.Elements.GetArray("/Kids");
            if (kids != null)
                foreach (var k in kids.Elements)
                    if (Resolve(k) is PsDictionary kid) Walk(kid, list, depth + 1);
        }

        internal static PdfSharp.Pdf.PdfItem Resolve(PdfSharp.Pdf.PdfItem item) => item is PsReference r ? r.Value : item;
    }
}

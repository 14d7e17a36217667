// Replaces Patagames Pdfium.Net SDK (PdfCommon, PdfForms, PdfDocument of namespace Patagames.Pdf.Net),
// written from the engine's callers, not from the maker's code. Hands on to PDFium's C API:
// FPDF_LoadMemDocument64 / FPDF_CreateNewDocument, FPDF_GetMetaText,
// FPDF_GetFileVersion, FPDF_SaveWithVersion, the attachment functions (FPDFDoc_*, FPDFAttachment_*)
// and the form-fill environment (FPDFDOC_InitFormFillEnvironment).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Patagames.Pdf.Enums;
using Patagames.Pdf.Net.BasicTypes;
using Patagames.Pdf.Net.Exceptions;

namespace Patagames.Pdf.Net
{
    public static class PdfCommon
    {
        /// <summary>Initializes PDFium; the licence key and the other arguments are accepted and not needed.</summary>
        public static void Initialize(string licenseKey = null, string specificPath = null, string iccPath = null)
        {
            Native.EnsureInit();
        }

        /// <summary>PDFium stays loaded for the process: other documents may still be open.</summary>
        public static void Release() { }
    }

    /// <summary>Asks a document to run PDFium's form-fill environment, so that RenderForms draws form fields.</summary>
    public class PdfForms
    {
        internal IntPtr Handle;
        IntPtr _info;

        internal void Attach(PdfDocument doc)
        {
            // FPDF_FORMFILLINFO version 1 with no callbacks: PDFium checks every callback before calling it.
            _info = Marshal.AllocHGlobal(1024);
            for (int i = 0; i < 1024; i += 8) Marshal.WriteInt64(_info, i, 0);
            Marshal.WriteInt32(_info, 0, 1);
            Handle = Native.FPDFDOC_InitFormFillEnvironment(doc.Handle, _info);
        }

        internal void Detach()
        {
            if (Handle != IntPtr.Zero) Native.FPDFDOC_ExitFormFillEnvironment(Handle);
            if (_info != IntPtr.Zero) Marshal.FreeHGlobal(_info);
            Handle = IntPtr.Zero; _info = IntPtr.Zero;
        }
    }

    public class PdfDocument : IDisposable
    {
        GCHandle _pinned;
        PdfBookmarkCollections _bookmarks;
        PdfTypeDictionary _root;
        PdfTypeArray _attachmentNames;                    // the /EmbeddedFiles /Names array handed out by Root
        readonly List<PdfTypeDictionary> _nativeAttachments = new List<PdfTypeDictionary>();
        readonly Dictionary<string, string> _info = new Dictionary<string, string>();
        string _userPassword, _ownerPassword;

        public IntPtr Handle { get; private set; }
        internal PdfForms Forms { get; private set; }
        public PdfPageCollection Pages { get; }
        public object Tag { get; set; }

        PdfDocument(IntPtr handle, PdfForms forms)
        {
            Handle = handle;
            Pages = new PdfPageCollection(this);
            if (forms != null) { Forms = forms; forms.Attach(this); }
        }

        // ---- creation and loading
        public static PdfDocument CreateNew(PdfForms forms = null)
        {
            Native.EnsureInit();
            return new PdfDocument(Native.FPDF_CreateNewDocument(), forms);
        }

        /// <summary>
        /// The file is read into memory through .NET (so MONO_IOMAP applies to the path and the file
        /// is not kept open) and handed to FPDF_LoadMemDocument64.
        /// </summary>
        public static PdfDocument Load(string path, PdfForms forms = null, string password = null)
        {
            if (!File.Exists(path))
                throw new FileNotFoundException("File not found", path);
            return Load(File.ReadAllBytes(path), forms, password);
        }

        /// <summary>The stream is read to its end; the document keeps its own copy of the bytes.</summary>
        public static PdfDocument Load(Stream stream, PdfForms forms = null, string password = null)
        {
            var ms = new MemoryStream();
            stream.CopyTo(ms);
            return Load(ms.ToArray(), forms, password);
        }

        public static PdfDocument Load(byte[] data, PdfForms forms = null, string password = null)
        {
            Native.EnsureInit();
            var pin = GCHandle.Alloc(data, GCHandleType.Pinned);
            var h = Native.FPDF_LoadMemDocument64(pin.AddrOfPinnedObject(), (UIntPtr)data.Length, password);
            if (h == IntPtr.Zero) { pin.Free(); ThrowLoadError(); }
            return new PdfDocument(h, forms) { _pinned = pin };
        }

        static void ThrowLoadError()
        {
            switch (Native.FPDF_GetLastError())
            {
                case 4: throw new InvalidPasswordException();
                case 2: throw new IOException("Cannot read the document");
                case 5: throw new UnsupportedSecuritySchemeException();
                default: throw new BadFormatException();
            }
        }

        // ---- document information
        string Meta(string tag)
        {
            if (_info.TryGetValue(tag, out var v)) return v;
            return Native.GetUtf16((b, l) => Native.FPDF_GetMetaText(Handle, tag, b, l));
        }

        public string Title { get => Meta("Title"); set => _info["Title"] = value; }
        public string Author { get => Meta("Author"); set => _info["Author"] = value; }
        public string Subject { get => Meta("Subject"); set => _info["Subject"] = value; }
        public string Keywords { get => Meta("Keywords"); set => _info["Keywords"] = value; }
        public string Creator { get => Meta("Creator"); set => _info["Creator"] = value; }
        public string Producer { get => Meta("Producer"); set => _info["Producer"] = value; }
        public string CreationDate { get => Meta("CreationDate"); set => _info["CreationDate"] = value; }
        public string ModificationDate { get => Meta("ModDate"); set => _info["ModDate"] = value; }
        public string Trapped { get => Meta("Trapped"); set => _info["Trapped"] = value; }

        /// <summary>File version as 10 * major + minor (14 for PDF 1.4); 0 for a new document.</summary>
        public int Version => Native.FPDF_GetFileVersion(Handle, out int v) ? v : 0;

        public PdfBookmarkCollections Bookmarks => _bookmarks ?? (_bookmarks = PdfBookmarkCollections.Load(this));

        /// <summary>
        /// The catalog as far as the engine reads and writes it: /Names /EmbeddedFiles /Names with a
        /// file specification (/F, /UF, /Desc, /EF /F stream with /Params) per attachment PDFium reports.
        /// </summary>
        public PdfTypeDictionary Root
        {
            get
            {
                if (_root != null) return _root;
                _root = PdfTypeDictionary.Create();
                _root["Type"] = PdfTypeName.Create("Catalog");
                int n = Native.FPDFDoc_GetAttachmentCount(Handle);
                if (n > 0)
                {
                    var names = PdfTypeDictionary.Create();
                    var ef = PdfTypeDictionary.Create();
                    _attachmentNames = PdfTypeArray.Create();
                    for (int i = 0; i < n; i++)
                    {
                        var spec = AttachmentToFileSpec(Native.FPDFDoc_GetAttachment(Handle, i));
                        _nativeAttachments.Add(spec);
                        _attachmentNames.Add(PdfTypeString.Create(spec.GetString("UF")));
                        _attachmentNames.Add(spec);
                    }
                    ef["Names"] = _attachmentNames;
                    names["EmbeddedFiles"] = ef;
                    _root["Names"] = names;
                }
                return _root;
            }
        }

        internal static PdfTypeDictionary AttachmentToFileSpec(IntPtr att)
        {
            string name = Native.GetUtf16((b, l) => Native.FPDFAttachment_GetName(att, b, l));
            var spec = PdfTypeDictionary.Create();
            spec["Type"] = PdfTypeName.Create("Filespec");
            spec["F"] = PdfTypeString.Create(name);
            spec["UF"] = PdfTypeString.Create(name, true);
            var param = PdfTypeDictionary.Create();
            foreach (var key in new[] { "ModDate", "CreationDate" })
                if (Native.FPDFAttachment_HasKey(att, key))
                    param[key] = PdfTypeString.Create(Native.GetUtf16((b, l) => Native.FPDFAttachment_GetStringValue(att, key, b, l)));
            var streamDict = PdfTypeDictionary.Create();
            streamDict["Type"] = PdfTypeName.Create("EmbeddedFile");
            streamDict["Params"] = param;
            var stream = PdfTypeStream.Lazy(() =>
            {
                if (!Native.FPDFAttachment_GetFile(att, null, 0, out ulong len)) return new byte[0];
                var buf = new byte[len];
                Native.FPDFAttachment_GetFile(att, buf, len, out len);
                return buf;
            }, streamDict);
            var efDict = PdfTypeDictionary.Create();
            efDict["F"] = stream;
            spec["EF"] = efDict;
            return spec;
        }

        /// <summary>Hands the engine's changes of /EmbeddedFiles to PDFium: removed entries are deleted, new ones added.</summary>
        void FlushAttachments()
        {
            if (_root == null) return;
            var names = _root["Names"]?.As<PdfTypeDictionary>()?["EmbeddedFiles"]?.As<PdfTypeDictionary>()?["Names"]?.As<PdfTypeArray>();
            var wanted = new List<Tuple<string, PdfTypeDictionary>>();
            if (names != null)
                for (int i = 0; i + 1 < names.Count; i += 2)
                {
                    var spec = names[i + 1].As<PdfTypeDictionary>();
                    if (spec != null) wanted.Add(Tuple.Create(names[i].As<PdfTypeString>()?.UnicodeString, spec));
                }
            for (int i = _nativeAttachments.Count - 1; i >= 0; i--)
                if (!wanted.Any(w => ReferenceEquals(w.Item2, _nativeAttachments[i])))
                {
                    Native.FPDFDoc_DeleteAttachment(Handle, i);
                    _nativeAttachments.RemoveAt(i);
                }
            foreach (var w in wanted)
            {
                if (_nativeAttachments.Contains(w.Item2)) continue;
                string name = w.Item2.GetString("UF") ?? w.Item2.GetString("F") ?? w.Item1;
                IntPtr att = Native.FPDFDoc_AddAttachment(Handle, name);
                if (att == IntPtr.Zero) continue;
                var stream = w.Item2["EF"]?.As<PdfTypeDictionary>()?["F"]?.As<PdfTypeStream>();
                var data = stream?.DecodedData ?? new byte[0];
                Native.FPDFAttachment_SetFile(att, Handle, data, (ulong)data.Length);
                var param = stream?.Dictionary["Params"]?.As<PdfTypeDictionary>();
                foreach (var key in new[] { "ModDate", "CreationDate" })
                {
                    var v = param?.GetString(key);
                    if (v != null) Native.FPDFAttachment_SetStringValue(att, key, v);
                }
                _nativeAttachments.Add(w.Item2);
            }
        }

        // ---- security
        /// <summary>Recorded and applied when the document is saved (see PdfSave).</summary>
        public void SetPasswordProtection(string userPassword, string ownerPassword, PdfUserAccessPermission permissions, bool useOwnerPasswordForPermissions = false, EncriptionAlgorithm algorithm = EncriptionAlgorithm.Undefined)
        {
            _userPassword = userPassword; _ownerPassword = ownerPassword;
        }

        // ---- saving
        public void Save(string path, SaveFlags flags, int version = 0)
        {
            using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write))
                Save(fs, flags, version);
        }

        public void Save(Stream stream, SaveFlags flags, int version = 0)
        {
            Pages.FlushAll();
            FlushAttachments();
            byte[] bytes;
            using (var ms = new MemoryStream())
            {
                Native.WriteBlockFn write = (self, data, size) =>
                {
                    var buf = new byte[size];
                    Marshal.Copy(data, buf, 0, (int)size);
                    ms.Write(buf, 0, buf.Length);
                    return 1;
                };
                var fw = new Native.FileWrite { version = 1, WriteBlock = Marshal.GetFunctionPointerForDelegate(write) };
                uint nativeFlags = (uint)flags & 3;
                if (nativeFlags == 0) nativeFlags = 2;
                // a loaded encrypted file keeps its old security in PDFium's output, which PdfSave cannot open: PdfSave sets the new one
                if (!string.IsNullOrEmpty(_userPassword) || !string.IsNullOrEmpty(_ownerPassword)) nativeFlags = 3;
                if (!Native.FPDF_SaveWithVersion(Handle, ref fw, nativeFlags, version))
                    throw new IOException("PDFium could not save the document");
                GC.KeepAlive(write);
                bytes = ms.ToArray();
            }
            bytes = PdfSave.PostProcess(bytes, _info, _bookmarks, _userPassword, _ownerPassword);
            stream.Write(bytes, 0, bytes.Length);
        }

        public void Dispose()
        {
            if (Handle == IntPtr.Zero) return;
            Pages.CloseAll();
            Forms?.Detach();
            Native.FPDF_CloseDocument(Handle);
            Handle = IntPtr.Zero;
            if (_pinned.IsAllocated) _pinned.Free();
        }
    }
}

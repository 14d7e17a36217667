// Replaces Patagames Pdfium.Net SDK (namespace Patagames.Pdf.Net.BasicTypes: PDF COS objects), written
// from the engine's callers, not from the maker's code. PDFium's public C API exposes no COS objects,
// so these are managed objects. The dictionaries a document or page hands out (Root, page Dictionary)
// are built from PDFium's API (attachments, annotations) and the changes the engine makes to them are
// handed back to PDFium's API (FPDFDoc_AddAttachment, FPDFPage_CreateAnnot ...) by PdfDocument/PdfPage.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Patagames.Pdf.Net.BasicTypes
{
    public abstract class PdfTypeBase
    {
        IntPtr _handle;

        /// <summary>A process-unique handle that maps back to this object.</summary>
        public IntPtr Handle => _handle != IntPtr.Zero ? _handle : (_handle = HandleTable.Register(this));

        /// <summary>The object as T; an indirect reference is followed first.</summary>
        public T As<T>() where T : PdfTypeBase
        {
            PdfTypeBase o = this;
            while (o is PdfTypeIndirect ind && !(o is T))
                o = ind.Direct;
            return o as T;
        }
    }

    public class PdfTypeBoolean : PdfTypeBase
    {
        public bool Value { get; set; }
        public static PdfTypeBoolean Create(bool value) => new PdfTypeBoolean { Value = value };
    }

    public class PdfTypeNumber : PdfTypeBase
    {
        double _value;
        public static PdfTypeNumber Create(int value) => new PdfTypeNumber { _value = value };
        public static PdfTypeNumber Create(long value) => new PdfTypeNumber { _value = value };
        public static PdfTypeNumber Create(float value) => new PdfTypeNumber { _value = value };
        public int IntValue => (int)_value;
        public float FloatValue => (float)_value;
        public double Value => _value;
    }

    public class PdfTypeString : PdfTypeBase
    {
        public string UnicodeString { get; set; }
        public string AnsiString => UnicodeString;
        public bool IsHex { get; private set; }

        public static PdfTypeString Create(string value, bool isUnicode = false, bool isHex = false)
            => new PdfTypeString { UnicodeString = value ?? "", IsHex = isHex };
    }

    public class PdfTypeName : PdfTypeBase
    {
        public string Value { get; set; }
        public static PdfTypeName Create(string value) => new PdfTypeName { Value = value };
    }

    public class PdfTypeIndirect : PdfTypeBase
    {
        internal PdfIndirectList List;
        public int Number { get; internal set; }
        public PdfTypeBase Direct => List?.Get(Number);
    }

    public class PdfTypeArray : PdfTypeBase, IEnumerable<PdfTypeBase>
    {
        internal readonly List<PdfTypeBase> Items = new List<PdfTypeBase>();

        public static PdfTypeArray Create() => new PdfTypeArray();

        public int Count => Items.Count;
        public PdfTypeBase this[int index]
        {
            get => Items[index];
            set => Items[index] = value;
        }

        public void Add(PdfTypeBase item) => Items.Add(item);

        public void AddIndirect(PdfIndirectList list, int objectNumber)
            => Items.Add(new PdfTypeIndirect { List = list, Number = objectNumber });

        public void AddIndirect(PdfIndirectList list, PdfTypeBase obj)
            => AddIndirect(list, list.NumberOf(obj) ?? list.Add(obj));

        public void RemoveAt(int index) => Items.RemoveAt(index);
        public void Clear() => Items.Clear();

        public IEnumerator<PdfTypeBase> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class PdfTypeDictionary : PdfTypeBase
    {
        internal readonly Dictionary<string, PdfTypeBase> Items = new Dictionary<string, PdfTypeBase>();

        public static PdfTypeDictionary Create() => new PdfTypeDictionary();

        public PdfTypeBase this[string key]
        {
            get => Items.TryGetValue(key, out var v) ? v : null;
            set => Items[key] = value;
        }

        public ICollection<string> Keys => Items.Keys;
        public bool ContainsKey(string key) => Items.ContainsKey(key);
        public void Add(string key, PdfTypeBase value) => Items.Add(key, value);
        public void SetAt(string key, PdfTypeBase value) => Items[key] = value;
        public bool Remove(string key) => Items.Remove(key);

        public void SetIndirectAt(string key, PdfIndirectList list, int objectNumber)
            => Items[key] = new PdfTypeIndirect { List = list, Number = objectNumber };

        public void SetIndirectAt(string key, PdfIndirectList list, PdfTypeBase obj)
            => SetIndirectAt(key, list, list.NumberOf(obj) ?? list.Add(obj));

        public void SetRectAt(string key, FS_RECTF rect)
        {
            var arr = PdfTypeArray.Create();
            arr.Add(PdfTypeNumber.Create(rect.left));
            arr.Add(PdfTypeNumber.Create(rect.bottom));
            arr.Add(PdfTypeNumber.Create(rect.right));
            arr.Add(PdfTypeNumber.Create(rect.top));
            Items[key] = arr;
        }

        internal string GetName(string key) => this[key]?.As<PdfTypeName>()?.Value;
        internal string GetString(string key) => this[key]?.As<PdfTypeString>()?.UnicodeString;
        internal float[] GetNumbers(string key)
            => this[key]?.As<PdfTypeArray>()?.Select(x => x.As<PdfTypeNumber>()?.FloatValue ?? 0f).ToArray();
    }

    public class PdfTypeStream : PdfTypeBase
    {
        Func<byte[]> _loader;
        byte[] _data;

        public PdfTypeDictionary Dictionary { get; private set; } = PdfTypeDictionary.Create();

        /// <summary>Page objects whose appearance this stream stands for (see Pdfium.FPDF_GenerateContentToStream).</summary>
        internal PdfPageObjectsCollection AppearanceObjects;

        public static PdfTypeStream Create() => new PdfTypeStream();

        internal static PdfTypeStream Lazy(Func<byte[]> loader, PdfTypeDictionary dict)
            => new PdfTypeStream { _loader = loader, Dictionary = dict ?? PdfTypeDictionary.Create() };

        public void Init(byte[] data, PdfTypeDictionary dictionary = null)
        {
            _data = data; _loader = null;
            if (dictionary != null) Dictionary = dictionary;
        }

        public void InitEmpty() => Init(new byte[0]);

        /// <summary>Replaces the content; with isEncoded the bytes are stored as they come.</summary>
        public void SetContent(byte[] data, bool isEncoded = false)
        {
            _data = data; _loader = null;
        }

        public byte[] DecodedData
        {
            get
            {
                if (_data == null && _loader != null) { _data = _loader(); _loader = null; }
                return _data ?? new byte[0];
            }
        }
    }
}

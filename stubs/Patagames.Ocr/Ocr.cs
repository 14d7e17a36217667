// Replaces Patagames Tesseract.Net SDK (namespaces Patagames.Ocr and Patagames.Ocr.Enums), written
// from the engine's callers, not from the maker's code. Plain stand-in: the engine never constructs
// its only caller (PatagamesOCRHelper; OCR goes through TesseractOCRHelper), and there is no OCR
// engine here, so objects can be made and set up but recognition throws NotSupportedException.
using System;
using System.Collections.Generic;
using System.Drawing;
using Patagames.Ocr.Enums;

namespace Patagames.Ocr
{
    public class OcrApi : IDisposable
    {
        const string NoEngine = "Patagames.Ocr stand-in: no OCR engine is available";
        readonly List<Languages> _languages = new List<Languages>();

        /// <summary>Accepted and not needed.</summary>
        public static string LicenseKey { get; set; }

        public static OcrApi Create() => new OcrApi();

        public PageSegMode PageSegmentationMode { get; set; } = PageSegMode.AUTO;

        public string InitLanguages => string.Join("+", _languages);

        public void Init(params Languages[] languages)
        {
            _languages.Clear();
            _languages.AddRange(languages ?? new Languages[0]);
        }

        public void Release() => _languages.Clear();

        public void SetImage(Bitmap image) => throw new NotSupportedException(NoEngine);
        public void Recognize() => throw new NotSupportedException(NoEngine);
        public OcrLayout AnalyseLayout() => throw new NotSupportedException(NoEngine);
        public string GetTextFromImage(Bitmap image) => throw new NotSupportedException(NoEngine);
        public bool ProcessPage(OcrPix pix, string filename, int timeout, OcrPdfRenderer renderer) => throw new NotSupportedException(NoEngine);

        public void Dispose() { }
    }

    public class OcrLayout
    {
        public Orientation Orientations { get; internal set; }
    }

    public class OcrPix : IDisposable
    {
        public static OcrPix FromBitmap(Bitmap bitmap) => new OcrPix();
        public void Dispose() { }
    }

    public class OcrPdfRenderer : IDisposable
    {
        public static OcrPdfRenderer Create(string outputBase, string dataPath, bool textOnly = false) => new OcrPdfRenderer();
        public bool BeginDocument(string title) => true;
        public bool EndDocument() => true;
        public void Dispose() { }
    }
}

namespace Patagames.Ocr.Enums
{
    public enum Languages
    {
        English = 0, German, French, Spanish, Italian, Portuguese, Dutch,
        Orientation_and_script_detection = 1000,
    }

    public enum Orientation { PAGE_UP = 0, PAGE_RIGHT = 1, PAGE_DOWN = 2, PAGE_LEFT = 3 }

    public enum PageSegMode { OSD_ONLY = 0, AUTO_OSD = 1, AUTO_ONLY = 2, AUTO = 3, SINGLE_COLUMN = 4, SINGLE_BLOCK_VERT_TEXT = 5, SINGLE_BLOCK = 6 }
}

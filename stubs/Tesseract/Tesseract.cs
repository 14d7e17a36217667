// Replaces the Tesseract .NET wrapper's TesseractEngine, Pix, Page, PageIterator, ResultRenderer and enums,
// written from the engine's callers, not from the maker's code. The work is handed on to the tesseract
// command-line program (Debian's tesseract-ocr): `--psm 0` for the page orientation, and the `pdf` output
// (optionally text only) for the searchable PDF that the renderer writes when its document ends.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Tesseract
{
    public enum EngineMode { TesseractOnly = 0, LstmOnly = 1, TesseractAndLstm = 2, Default = 3 }
    public enum PageSegMode { OsdOnly = 0, AutoOsd = 1, AutoOnly = 2, Auto = 3, SingleColumn = 4, SingleBlockVertText = 5, SingleBlock = 6, SingleLine = 7, SingleWord = 8, CircleWord = 9, SingleChar = 10, SparseText = 11, SparseTextOsd = 12, RawLine = 13 }
    public enum Orientation { PageUp = 0, PageRight = 1, PageDown = 2, PageLeft = 3 }
    public enum RotationMethod { AreaMap = 1, Shear = 2, Sampling = 3 }
    public enum RotationFill { White = 1, Black = 2 }

    internal static class Cli
    {
        static string Exe => Environment.GetEnvironmentVariable("TESSERACT_EXE") is string e && e.Length > 0 ? e : "tesseract";
        static string Quote(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

        /// <summary>Runs tesseract; returns its standard output; throws where it fails.</summary>
        public static string Run(IEnumerable<string> args, string tessdata)
        {
            var psi = new ProcessStartInfo(Exe, string.Join(" ", args.Select(Quote))) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
            if (tessdata != null) psi.EnvironmentVariables["TESSDATA_PREFIX"] = tessdata;
            using (var p = Process.Start(psi))
            {
                var err = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new InvalidOperationException("tesseract failed (" + p.ExitCode + "): " + err.Result.Trim());
                return output;
            }
        }

        /// <summary>The data folder where it holds the languages' .traineddata files; otherwise null (tesseract's own).</summary>
        public static string DataDir(string dir, string langs)
        {
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return null;
            foreach (var d in new[] { dir, Path.Combine(dir, "tessdata") })
                if ((langs ?? "eng").Split('+').All(l => File.Exists(Path.Combine(d, l + ".traineddata")))) return d;
            return null;
        }
    }

    public class TesseractEngine : IDisposable
    {
        internal readonly string DataPath, Language; internal readonly EngineMode Mode;

        /// <summary>
        /// The wrapper throws when it cannot load the language data, but this stub does not: a
        /// missing or incomplete datapath only leaves DataPath null, so tesseract uses its own data
        /// folder.
        /// </summary>
        public TesseractEngine(string datapath, string language, EngineMode engineMode)
        {
            Language = string.IsNullOrEmpty(language) ? "eng" : language;
            DataPath = Cli.DataDir(datapath, Language);
            Mode = engineMode;
        }

        /// <summary>
        /// The wrapper refuses a second Process call while an earlier Page is still undisposed, but
        /// this stub returns a new Page on every call.
        /// </summary>
        public Page Process(Pix image, string inputName, PageSegMode pageSegMode) => new Page(this, image, inputName, pageSegMode);
        public void Dispose() { }
    }

    /// <summary>An image (kept as PNG bytes).</summary>
    public class Pix : IDisposable
    {
        internal readonly byte[] Png;
        Pix(byte[] png) { Png = png; }

        public static Pix LoadFromMemory(byte[] bytes)
        {
            using (var img = Image.FromStream(new MemoryStream(bytes))) return FromImage(img);
        }

        static Pix FromImage(Image img)
        {
            using (var ms = new MemoryStream()) { img.Save(ms, ImageFormat.Png); return new Pix(ms.ToArray()); }
        }

        Bitmap Bitmap() => new Bitmap(new MemoryStream(Png));

        /// <summary>Rotation by an angle in radians (clockwise), the corners filled white or black.</summary>
        public Pix Rotate(float angle, RotationMethod method = RotationMethod.AreaMap, RotationFill fillColor = RotationFill.White, int? width = null, int? height = null)
        {
            using (var src = Bitmap())
            {
                double deg = angle * 180 / Math.PI;
                if (Math.Abs(Math.IEEERemainder(deg, 90)) < 0.01)
                {
                    int q = ((int)Math.Round(deg / 90) % 4 + 4) % 4;
                    src.RotateFlip(q == 1 ? RotateFlipType.Rotate90FlipNone : q == 2 ? RotateFlipType.Rotate180FlipNone : q == 3 ? RotateFlipType.Rotate270FlipNone : RotateFlipType.RotateNoneFlipNone);
                    return FromImage(src);
                }
                using (var dst = new Bitmap(width ?? src.Width, height ?? src.Height, PixelFormat.Format32bppArgb))
                using (var g = Graphics.FromImage(dst))
                {
                    g.Clear(fillColor == RotationFill.White ? Color.White : Color.Black);
                    g.TranslateTransform(dst.Width / 2f, dst.Height / 2f);
                    g.RotateTransform((float)deg);
                    g.DrawImage(src, -src.Width / 2f, -src.Height / 2f, src.Width, src.Height);
                    return FromImage(dst);
                }
            }
        }

        /// <summary>Quarter turn: 1 clockwise, -1 counter-clockwise.</summary>
        public Pix Rotate90(int direction)
        {
            using (var b = Bitmap()) { b.RotateFlip(direction >= 0 ? RotateFlipType.Rotate90FlipNone : RotateFlipType.Rotate270FlipNone); return FromImage(b); }
        }

        /// <summary>
        /// This is empty, unlike the wrapper's Pix, which frees its native image; here the garbage
        /// collector reclaims the PNG bytes.
        /// </summary>
        public void Dispose() { }
    }

    public class Page : IDisposable
    {
        internal readonly TesseractEngine Engine; internal readonly Pix Image; internal readonly string Title; internal readonly PageSegMode Mode;
        internal Page(TesseractEngine engine, Pix image, string title, PageSegMode mode) { Engine = engine; Image = image; Title = title; Mode = mode; }

        public PageIterator AnalyseLayout() => new PageIterator(this);

        public void Dispose() { }
    }

    public class ElementProperties
    {
        internal ElementProperties(Orientation o) { Orientation = o; }
        public Orientation Orientation { get; }
    }

    public class PageIterator : IDisposable
    {
        readonly Page _page;
        internal PageIterator(Page page) { _page = page; }
        public void Begin() { }

        /// <summary>The page orientation found by tesseract's orientation detection (PageUp where it finds none).</summary>
        public ElementProperties GetProperties()
        {
            var tmp = Path.GetTempFileName() + ".png";
            try
            {
                File.WriteAllBytes(tmp, _page.Image.Png);
                string osd;
                try { osd = Cli.Run(new[] { tmp, "stdout", "--psm", "0" }, _page.Engine.DataPath); }
                catch (InvalidOperationException) { return new ElementProperties(Orientation.PageUp); }   // too little text, or no osd data
                var m = Regex.Match(osd, @"Rotate:\s*(\d+)");
                int rotate = m.Success ? int.Parse(m.Groups[1].Value) : 0;   // degrees to turn clockwise to make the text upright
                switch (rotate)
                {
                    case 90: return new ElementProperties(Orientation.PageLeft);
                    case 180: return new ElementProperties(Orientation.PageDown);
                    case 270: return new ElementProperties(Orientation.PageRight);
                    default: return new ElementProperties(Orientation.PageUp);
                }
            }
            finally { File.Delete(tmp); }
        }

        public void Dispose() { }
    }

    public interface IResultRenderer : IDisposable
    {
        IDisposable BeginDocument(string title);
        bool AddPage(Page page);
    }

    public static class ResultRenderer
    {
        /// <summary>A renderer that writes outputbase + ".pdf" (searchable PDF, or text only) when its document ends.</summary>
        public static IResultRenderer CreatePdfRenderer(string outputbase, string fontDirectory, bool textonly) => new PdfRenderer(outputbase, textonly);

        class PdfRenderer : IResultRenderer
        {
            readonly string _out; readonly bool _textOnly;
            readonly List<Page> _pages = new List<Page>();
            /// <summary>
            /// There is no font directory here, because CreatePdfRenderer drops fontDirectory,
            /// which the wrapper passes on to tesseract's PDF renderer.
            /// </summary>
            public PdfRenderer(string outputbase, bool textOnly) { _out = outputbase; _textOnly = textOnly; }

            public IDisposable BeginDocument(string title) { _pages.Clear(); return new End(this); }
            /// <summary>
            /// This always returns true and only queues the page, whereas the wrapper recognises
            /// and renders the page at once and returns false when that fails.
            /// </summary>
            public bool AddPage(Page page) { _pages.Add(page); return true; }

            void Write()
            {
                if (_pages.Count == 0) return;
                var dir = Path.Combine(Path.GetTempPath(), "tess" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(dir);
                try
                {
                    var files = new List<string>();
                    for (int i = 0; i < _pages.Count; i++) { var f = Path.Combine(dir, i + ".png"); File.WriteAllBytes(f, _pages[i].Image.Png); files.Add(f); }
                    string input = files[0];
                    if (files.Count > 1) { input = Path.Combine(dir, "list.txt"); File.WriteAllLines(input, files); }
                    var e = _pages[0].Engine;
                    // Every page is recognised with the first page's language, engine mode and
                    // segmentation mode, whereas the wrapper uses each page's own settings.
                    var args = new List<string> { input, _out, "-l", e.Language, "--oem", ((int)e.Mode).ToString(), "--psm", ((int)_pages[0].Mode).ToString() };
                    if (_textOnly) { args.Add("-c"); args.Add("textonly_pdf=1"); }
                    args.Add("pdf");
                    Cli.Run(args, e.DataPath);
                }
                finally { try { Directory.Delete(dir, true); } catch (IOException) { } }
            }

            class End : IDisposable
            {
                readonly PdfRenderer _r; bool _done;
                public End(PdfRenderer r) { _r = r; }
                public void Dispose() { if (_done) return; _done = true; _r.Write(); }
            }

            public void Dispose() { }
        }
    }
}

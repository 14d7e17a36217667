// Part of the stand-ins for third-party libraries (stubs/): a PDFsharp font resolver over the fonts the
// machine has (Windows Fonts folder, /usr/share/fonts), so that text drawn through PDFsharp 6.2.4 finds a
// TrueType face under Mono on Linux. Written for these stubs, not taken from any library's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PdfSharp.Fonts;

namespace StubSupport
{
    internal sealed class SystemFontResolver : IFontResolver
    {
        static readonly object Gate = new object();
        static Dictionary<string, string> _files;   // lower-case file name without extension -> path

        /// <summary>Installs the resolver as PDFsharp's fallback once per process (another stub may have done it).</summary>
        public static void Install()
        {
            lock (Gate)
            {
                try
                {
                    if (GlobalFontSettings.FontResolver == null && GlobalFontSettings.FallbackFontResolver == null)
                        GlobalFontSettings.FallbackFontResolver = new SystemFontResolver();
                }
                catch (InvalidOperationException) { }
            }
        }

        static Dictionary<string, string> Files
        {
            get
            {
                if (_files != null) return _files;
                var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var dirs = new List<string> { Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "/usr/share/fonts", "/usr/local/share/fonts",
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".fonts") };
                foreach (var dir in dirs.Where(x => !string.IsNullOrEmpty(x) && Directory.Exists(x)))
                    foreach (var f in Directory.EnumerateFiles(dir, "*.*", SearchOption.AllDirectories))
                    {
                        var ext = Path.GetExtension(f).ToLowerInvariant();
                        if (ext != ".ttf" && ext != ".otf") continue;
                        var key = Path.GetFileNameWithoutExtension(f);
                        if (!d.ContainsKey(key)) d[key] = f;
                    }
                return _files = d;
            }
        }

        static string Find(string family, bool bold, bool italic)
        {
            string fam = (family ?? "").Replace(" ", "");
            string style = bold && italic ? "BoldItalic" : bold ? "Bold" : italic ? "Italic" : "";
            string[] styleAlt = bold && italic ? new[] { "BoldItalic", "BoldOblique", "bi", "z" } : bold ? new[] { "Bold", "bd", "b" } : italic ? new[] { "Italic", "Oblique", "i" } : new[] { "", "Regular", "Book" };
            var files = Files;
            foreach (var s in styleAlt)
            {
                if (files.TryGetValue(fam + (s.Length > 2 ? "-" + s : s), out var p)) return p;
                if (files.TryGetValue(fam + s, out p)) return p;
            }
            // Any face of the family, then a common sans face.
            var any = files.Keys.FirstOrDefault(k => k.StartsWith(fam, StringComparison.OrdinalIgnoreCase) && fam.Length > 0);
            if (any != null) return files[any];
            foreach (var fb in new[] { "DejaVuSans" + (style.Length > 0 ? "-" + style.Replace("Italic", "Oblique") : ""), "DejaVuSans", "LiberationSans-Regular", "arial", "NotoSans-Regular" })
                if (files.TryGetValue(fb, out var p)) return p;
            return files.Values.FirstOrDefault();
        }

        public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
        {
            var path = Find(familyName, isBold, isItalic);
            return path == null ? null : new FontResolverInfo(path);
        }

        public byte[] GetFont(string faceName) => File.ReadAllBytes(faceName);
    }
}

using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;

namespace CaldaZa
{
    public partial class EOPdfHelper : CPrintingBase
    {
        /// <summary>A new web view on the thread runner's thread.</summary>
        static dynamic CreateWebView(dynamic threadRunner)
        {
            return threadRunner.CreateWebView();
        }
    }

    /// <summary>
    /// Page size of an SVG file in inches, read from the width and height of its root element
    /// (px at 96 per inch, pt, pc, in, cm, mm) or else from its viewBox (user units as px); the
    /// size is limited to maxWidth x maxHeight.
    /// </summary>
    public class SvgHelpers
    {
        public class SizeInInches
        {
            public decimal inchX, inchY;
        }

        /// <summary>Used when the file gives no size: A4.</summary>
        public SizeInInches @default = new SizeInInches { inchX = 8.27m, inchY = 11.69m };
        public decimal maxWidth = 200;
        public decimal maxHeight = 200;

        /// <summary>
        /// The size of the SVG in inches; false (and the default size) when the file has no
        /// size that can be read.
        /// </summary>
        public bool TryGetDimensionDefaulted(string sFile, out decimal width, out decimal height)
        {
            width = @default.inchX;
            height = @default.inchY;
            try
            {
                var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
                using (var stream = new FileStream(sFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (XmlReader reader = XmlReader.Create(stream, settings))
                {
                    if (!ReadToSvg(reader))
                        return false;
                    decimal w, h;
                    bool bW = TryParseLength(reader.GetAttribute("width"), out w);
                    bool bH = TryParseLength(reader.GetAttribute("height"), out h);
                    decimal vbW = 0, vbH = 0;
                    string[] viewBox = (reader.GetAttribute("viewBox") ?? "").Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
                    bool bViewBox = viewBox.Length == 4 &&
                        decimal.TryParse(viewBox[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out vbW) &&
                        decimal.TryParse(viewBox[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out vbH) &&
                        vbW > 0 && vbH > 0;
                    if (!bW && bViewBox) { w = vbW / 96; bW = true; }
                    if (!bH && bViewBox) { h = vbH / 96; bH = true; }
                    if (!bW || !bH || w <= 0 || h <= 0)
                        return false;
                    width = Math.Min(w, maxWidth);
                    height = Math.Min(h, maxHeight);
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        static bool ReadToSvg(XmlReader reader)
        {
            while (reader.Read())
                if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "svg")
                    return true;
            return false;
        }

        /// <summary>An SVG length in inches; percentages and unknown units are not lengths.</summary>
        static bool TryParseLength(string s, out decimal inches)
        {
            inches = 0;
            if (string.IsNullOrWhiteSpace(s))
                return false;
            Match m = Regex.Match(s.Trim(), @"^([0-9]*\.?[0-9]+(?:[eE][-+]?[0-9]+)?)\s*(px|pt|pc|in|cm|mm)?$");
            if (!m.Success)
                return false;
            decimal value = (decimal)double.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
            switch (m.Groups[2].Value)
            {
                case "pt": inches = value / 72; break;
                case "pc": inches = value / 6; break;
                case "in": inches = value; break;
                case "cm": inches = value / 2.54m; break;
                case "mm": inches = value / 25.4m; break;
                default: inches = value / 96; break;
            }
            return true;
        }
    }
}

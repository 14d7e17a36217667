// Replaces EO.WebBrowser's ThreadRunner, WebView, AfterPrint event, Runtime, DOM Window/Document and the
// EO.WebEngine options, written from the engine's callers, not from the maker's code. A plain stand-in (no
// browser engine): LoadUrlAndWait reads the page (file or http), Print hands its text to the EO.Pdf
// replacement's layout (PDFsharp) and prints the pages through System.Drawing.Printing; AfterPrint reports
// the outcome.
using System;
using System.Drawing.Printing;
using System.IO;
using System.Net;

namespace EO.WebBrowser
{
    /// <summary>The outcome of Print (the engine casts it to its own EPrintResult: OK 0, Canceled 1, Failed 2).</summary>
    public enum PrintResult { OK = 0, Canceled = 1, Failed = 2 }

    public static class Runtime
    {
        public static void AddLicense(string license) { }
    }

    public class AfterPrintEventArgs : EventArgs
    {
        internal AfterPrintEventArgs(PrintResult result) { Result = result; }
        public PrintResult Result { get; }
    }

    public delegate void AfterPrintHandler(object sender, AfterPrintEventArgs e);

    public class ThreadRunner : IDisposable
    {
        public ThreadRunner() { }
        public WebView CreateWebView() => new WebView();
        public void Dispose() { }
    }

    public class WebView : IDisposable
    {
        string _html = "", _url;
        readonly DOM.Window _window = new DOM.Window();

        public event AfterPrintHandler AfterPrint;
        public bool IsReady { get; private set; } = true;

        /// <summary>Reads the page at url (file path, file: or http(s) URL); the title element becomes document.title.</summary>
        public bool LoadUrlAndWait(string url)
        {
            _url = url;
            if (File.Exists(url)) _html = File.ReadAllText(url);
            else if (Uri.TryCreate(url, UriKind.Absolute, out var u) && u.IsFile) _html = File.ReadAllText(u.LocalPath);
            else using (var wc = new WebClient()) { wc.Encoding = System.Text.Encoding.UTF8; _html = wc.DownloadString(url); }
            var m = System.Text.RegularExpressions.Regex.Match(_html, @"<title[^>]*>(.*?)</title>", System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            _window.document.title = m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value.Trim()) : "";
            return true;
        }

        public DOM.Window GetDOMWindow() => _window;

        /// <summary>Prints the page's text on the paper of pageSettings; AfterPrint follows with the result.</summary>
        public void Print(PrinterSettings printerSettings, PageSettings pageSettings)
        {
            PrintResult result;
            try
            {
                var paper = pageSettings?.PaperSize;
                var options = new EO.Pdf.HtmlToPdfOptions();
                if (paper != null && paper.Width > 0 && paper.Height > 0)
                {
                    bool land = pageSettings.Landscape;
                    float w = (land ? paper.Height : paper.Width) / 100f, h = (land ? paper.Width : paper.Height) / 100f;
                    var mg = pageSettings.Margins;
                    options.PageSize = new System.Drawing.SizeF(w, h);
                    options.OutputArea = new System.Drawing.RectangleF(mg.Left / 100f, mg.Top / 100f, Math.Max(1, w - (mg.Left + mg.Right) / 100f), Math.Max(1, h - (mg.Top + mg.Bottom) / 100f));
                }
                var doc = new EO.Pdf.PdfDocument();
                EO.Pdf.HtmlToPdf.ConvertHtml(_html, doc, options);
                var ms = new MemoryStream();
                doc.Save(ms);
                StubSupport.PagePrinter.Print(ms.ToArray(), printerSettings, string.IsNullOrEmpty(_window.document.title) ? _url : _window.document.title);
                result = PrintResult.OK;
            }
            catch (Exception) { result = PrintResult.Failed; }
            AfterPrint?.Invoke(this, new AfterPrintEventArgs(result));
        }

        public void Dispose() { IsReady = false; }
    }
}

namespace EO.WebBrowser.DOM
{
    public class Document
    {
        public string title { get; set; } = "";
    }

    public class Window
    {
        public Document document { get; } = new Document();
    }
}

namespace EO.WebEngine
{
    public enum EngineFeature { Media, WebGL, Plugins }
    public enum EngineFeatureState { Default, Enable, Disable }

    public class EngineOptions
    {
        public static EngineOptions Default { get; } = new EngineOptions();
        public void SetFeatureState(EngineFeature feature, EngineFeatureState state) { }
    }
}

/*
 * Provides two loggers. TPLog is an XML logger opened at TPPath in local app data. Each level
 * override writes to the file and then to the console. Its TryAppend methods copy a helper's
 * transient XML log from HelperLogPath into a new record and then delete that file. DbgLog writes
 * a test log whose header lists installed .NET versions, known applications and printers; its "2"
 * methods mirror entries to the console.
 */
using System.Collections.Generic;
using System.Text;
using System.IO;
using Utils;

namespace TaskLauncher
{
    class TPLog : XmlLogger
    {
        /// <summary>
        /// Assigned from outside after construction; it must be set before any level override runs,
        /// because each of them writes to it.
        /// </summary>
        internal ConsoleBase con;
        readonly TLCore tlc;

        internal TPLog(TLCore tlc)
        { 
            this.tlc = tlc;
            WriteMLFormatHeaders = false;
            Loc = Location.InLocalAppdata;
            DupFilenameMode = DuplicateFilenameMode.AppendIndex;
        }

        /// <summary>
        /// Opens the file named by TPPath, so TPPath has to be assigned first.
        /// </summary>
        internal bool     Setup(out string errorDetails, out string errorFilepath)   { return Open(TPPath, out errorDetails, out errorFilepath); }
        internal void Cleanup()                                                      { Close(); }

        /// <summary> 
        /// Append to current opened log from transient file.
        /// rc != 0 is logged in full, here needs to be checked additional
        /// </summary>
        /// <returns>'true' if succesful append; 'false' otherwise</returns>
        internal bool TryAppendFromTPHelperLog_IfVerbose(RC rc, bool tpLogMustExists)
        {
            // Below Rich verbosity this returns true at once, and the helper log is then neither
            // read nor deleted.
            return VerbosityLevel < IXLogger.Verbosity.Rich || TryAppendFromTPHelperLog(rc, tpLogMustExists);
        }

        internal bool TryAppendFromTPHelperLog(RC rc, bool tpLogMustExists = false, string titleText = null)
        {
            string content;
            string errDetails;
            bool appended = false;
            if (IsOpened)
            {
                if (XmlLogger.ReadXmlLogBody(HelperLogPath, out content, out errDetails))
                {
                    // A null titleText concatenates as empty, so the title then begins with "
                    // From:".
                    string log_contains = titleText + " From: \"" + HelperLogPath.ShortenPathUsingMacros() + "\"";
                    // The record class is "exo" for RC.OK and "exe" for any other code; output
                    // stays redirected into this record until RestoreOutput below.
                    XmlLogger.Rec r = RedirectOutputTo(NewRec(log_contains, rc == RC.OK ? "exo" : "exe"));

                    // At Debug verbosity the helper content is copied as raw text. Otherwise it is
                    // wrapped in a single <Log> root so it can be parsed as one XML document. If
                    // parsing throws, it falls back to raw text.
                    if (VerbosityLevel >= IXLogger.Verbosity.Debug)
                        r.AddRaw(content);
                    else
                    {
                        try
                        {
                            string single_root = "<?xml version=\"1.0\" encoding=\"utf-8\"?><Log>\n" + content + "</Log>";
                            using (MemoryStream ms = new MemoryStream(single_root.ToUtf8ByteArray()))
                                r.AddSublogXml(ms);
                        }
                        catch { r.AddRaw(content); }
                    }

                    appended = true;
                    RestoreOutput(r);
                    // Only a standalone run echoes the helper content to the console, with the
                    // markup between '<' and '>' removed; console failures are swallowed so they
                    // can't undo the append.
                    if (tlc.IsStandalone)
                    {
                        try
                        {
                            content = content.ReplaceBetween('<', '>', "");
                            if (rc == RC.OK) con.Print(content + "\n", 0xFFEEFFEE, 0xFF000000);
                            else             con.Print(content + "\n", 0xFFFFEEEE, 0xFF000000);
                        }
                        catch { }
                    }
                }
                else
                {
                    // An unreadable or missing helper log is silent unless the caller requires it
                    // to exist.
                    if (tpLogMustExists)
                    {
                        Warning(errDetails);
                    }
                }
            }

            // The helper file is deleted in every branch, including when this logger is not open,
            // so its content is lost if no append happened.
            ClearTPHelperLog();
            return appended;
        }

        /// <summary> 
        /// Append to current opened log from transient file.
        /// rc != 0 is logged in full, here needs to be checked additional
        /// </summary>
        /// <returns>'true' if succesful append; 'false' otherwise</returns>
        internal bool TryAppendFromTPHelperLog_IfVerbose_Expandable(RC rc, string titleText, bool tpLogMustExists)
        {
            // Same Rich-verbosity gate as TryAppendFromTPHelperLog_IfVerbose, leading to the
            // expandable record form.
            return VerbosityLevel < IXLogger.Verbosity.Rich || TryAppendFromTPHelperLog_Expandable(rc, tpLogMustExists, titleText);
        }

        internal bool TryAppendFromTPHelperLog_Expandable(RC rc, bool tpLogMustExists, string titleText)
        {
            string content;
            string errDetails;
            bool appended = false;

            if (IsOpened)
            {
                if (XmlLogger.ReadXmlLogBody(HelperLogPath, out content, out errDetails))
                {
                    // Differs from the plain variant: the class gets a ".+" suffix, and the source
                    // path goes into a separate "t" entry instead of the title.
                    XmlLogger.Rec r = RedirectOutputTo(NewRec(titleText, (rc == RC.OK ? "exo" : "exe") + ".+"));
                    r.Add("From: \"" + HelperLogPath.ShortenPathUsingMacros() + "\"", "t");

                    if (VerbosityLevel >= IXLogger.Verbosity.Debug)
                        r.AddRaw(content);
                    else
                    {
                        try
                        {
                            string single_root = "<?xml version=\"1.0\" encoding=\"utf-8\"?><Log>\n" + content + "</Log>";
                            using (MemoryStream ms = new MemoryStream(single_root.ToUtf8ByteArray()))
                                r.AddSublogXml(ms);
                        }
                        catch { r.AddRaw(content); }
                    }

                    appended = true;
                    RestoreOutput(r);
                    if (tlc.IsStandalone)
                    {
                        try
                        {
                            content = content.ReplaceBetween('<', '>', "");
                            if (rc == RC.OK) con.Print(content + "\n", 0xFFEEFFEE, 0xFF000000);
                            else             con.Print(content + "\n", 0xFFFFEEEE, 0xFF000000);
                        }
                        catch { }
                    }
                }
                else
                {
                    if (tpLogMustExists)
                    {
                        Warning(errDetails);
                    }
                }
            }

            ClearTPHelperLog();
            return appended;
        }

        internal void ClearTPHelperLog() { HelperLogPath.DeleteFile(); }

        

        /// <summary>
        /// Each level override writes to the XML log first and then to the console, using LF to
        /// make sure the console text ends with a newline.
        /// </summary>
        public override void Ok(string text)      { base.     Ok(text);   con.      Ok(LF(text)); }
        public override void Warning(string text) { base.Warning(text);   con.Warning(LF(text)); }
        public override void Error(string text)   { base.  Error(text);   con.  Error(LF(text)); }
        public override void Debug(string text)   { base.  Debug(text);   con.  Debug(LF(text)); }
        public override void Info(string text)    { base.   Info(text);   con.   Info(LF(text)); }

        /// <summary>
        /// "abc" becomes "abc\n", while "abc\n" is returned unchanged.
        /// </summary>
        string LF(string txt) { return !txt.EndsWith('\n') ? (txt + "\n") : txt; }

        /// <summary>
        /// Closes the current log before reopening at a fixed shutdown path, with ML-format headers
        /// switched on; open failures are ignored because the out values are discarded.
        /// </summary>
        internal void OpenShutdownLog()
        {
            Cleanup();

            Open(@"c:/out/ShutdownLog.xml", out string errorDetails, out string errorFilepath);
            WriteMLFormatHeaders = true;
            WriteRawHeader();
            Info("TL.Shutdown command recieved");
        }


        internal string TPPath { get; set; }
        internal string HelperLogPath { get; set; }
    }

    /// <summary>
    /// Logger for the integral test run; Setup must succeed before the "2" methods are used, since
    /// they write to the console it assigns.
    /// </summary>
    public class DbgLog : AppLogger
    {
        const char Bullet = '\uE009';

        ConsoleBase con;

        public DbgLog() : base("TaskProc integral test") { }

        public bool Setup(string logFilepath)
        {
            TLCore tlc = TLCore.Instance;
            con = tlc.con;

            // 64 * 1024 * 1024 gives a limit of 67,108,864.
            Def_SizeLimit = 64 * 1024 * 1024;
            Loc = FileLogger.Location.InLocalAppdata;
            DupFilenameMode = DuplicateFilenameMode.DoNotAddToLog;
            RemoveAtExit = false;
            VerbosityLevel = Verbosity.Rich;

            // On failure the reason is printed to the console and no header is written.
            if (!Open(logFilepath, out string errorDetails, out string errorFilepath))
            {
                con.Error("Bad open for \"" + logFilepath + "\":\n" + errorDetails);
                return false;
            }
            
            // The header text uses <<...>> markup for colored and bold spans and the Bullet
            // character for list items.
            StringBuilder si = new StringBuilder();

            string dotnetver = Win32.GetDotNetVersionListAsString();
            if (dotnetver.IsNullOrEmpty()) 
                si.Append("\n<<Span Background=\"Red\" Foreground=\"White\">>Any .NET not installed<</Span>>\n");
            else
                si.Append("\nInstalled .NET version(s):\n" + dotnetver + "\n");

            si.Append("\nInstalled Application(s):" + Bullet + "\n");
            // Walks every AppId value. Only applications reported as OK or Outdated are listed;
            // null results and other statuses are skipped.
            foreach (AppId appId in System.Enum.GetValues(typeof(AppId)))
            {
                AppsInfo.AppItemInfo ii = tlc.appInfo.GetAppInfo(appId);

                if (ii != null)
                {
                    if (ii.status == AppStatus.OK)
                        si.Append(Bullet + " " + ii.fullname + "\n");
                    else if (ii.status == AppStatus.Outdated)
                        si.Append(Bullet + " " + ii.fullname + ". This version is not supported! Please contact support for detail.\n");                    
                }
            }

            List<string> printers = PrinterWrapper.GetInstalledPrinters();
            if (printers == null || printers.Count == 0)
                si.Append("<<Span Background=\"Red\" Foreground=\"White\">>There are no printer(s) installed<</Span>>\n");
            else
            {
                string def_printer = PrinterWrapper.GetDefaultPrinter();

                si.Append(printers.Count + " printer(s) installed:" + Bullet + "\n");
                foreach (string pn in printers)
                {
                    // The default printer is matched by exact name and shown in bold with a
                    // "[default]" tag.
                    if (def_printer == pn)
                        si.Append(Bullet + " <<Bold>>\"" + pn + "\" [default]<</Bold>>\n");
                    else
                        si.Append(Bullet + " \"" + pn + "\"\n");

                }
            }

            PrintHeader(si.ToString());
            return true;
        }

        public void Error2 (string text) { Error(text);   con.Error          (text + "\n"); }
        /// <summary>
        /// Fatal entries go to the console through its Error channel, because the console has no
        /// separate fatal level.
        /// </summary>
        public void Fatal2 (string text) { Fatal(text);   con.Error          (text + "\n"); }
        public void Info2  (string text) { Info(text);    con.Print  (text + "\n", 0xFFFFFFFF); }
        public void Warning2(string text){ Warning(text); con.Warning        (text + "\n"); }

    }
}

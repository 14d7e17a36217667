/*
 * Appends log records to a text file, creating its folder first and swallowing exceptions raised
 * while writing. Each level method wraps the escaped message in an R element: the T attribute
 * holds the local timestamp from DateTime.ToBinary in URL-safe base64, and the A attribute marks
 * the level. The element then goes to TextMsgToLog, which opens the file for each call.
 * MakeLoggingReady treats "no", the value GetOldStyleLogPath returns when no helper folder is
 * given, as logging switched off. CopyOldLog2New moves a whole old log into the new one as a
 * single record.
 */
using System;
using System.Text;
using System.IO;

namespace Utils
{
    public class Logging
    {
        /// <summary>
        /// Writes the message as one line indented by two spaces; every record from TextMsgToLog
        /// goes through here.
        /// </summary>
        public static void _Log(String logMessage, TextWriter w)
        {
            w.WriteLine("  {0}", logMessage);
        }

        public static void MsgToConsole(String msg)
        {
            Console.WriteLine(msg);
        }

        public static void TextMsgToLog(string sLogFilePath, string msg)
        {
            // Without a path, a directory part, or a folder that can be created, the call returns
            // quietly instead of writing.
            if (sLogFilePath.IsNullOrEmpty()) return;
            string sObjectDirectory = FileTools.GetFileDirectory(sLogFilePath);
            if (sObjectDirectory.IsNullOrEmpty()) return;
            if (!sObjectDirectory.CreateFolder()) return;
            try
            {
                // true opens the file in append mode, so earlier records stay; the writer is
                // disposed after each message, releasing the file between calls.
                using (StreamWriter w = new StreamWriter(sLogFilePath, true, Encoding.UTF8))
                {
                    _Log(msg, w);
                }
            }
            catch (Exception)
            {
            }
        }

        public static void LogSpecialExceptions(string sLogFilePath, Exception e, string filepath)
        {
            // Only a non-empty detail string becomes an error record; otherwise nothing is
            // written.
            string s = e.GetSpecialExceptionDetails(filepath);
            if (!s.IsNullOrEmpty()) Logging.ErrorMsgToLog(sLogFilePath, s);
        }

        public static void SpannedMsgToLog(string sLogFilePath, string msg)
        {
            // A is "i" here, while DebugMsgToLog, ErrorMsgToLog, WarningMsgToLog and TraceMsgToLog
            // use "d", "e", "w" and "r"; the message passes through ToSafeXmlElementString before
            // insertion.
            TextMsgToLog(
                sLogFilePath,
                string.Format(
                    "<R T=\"{0}\" A=\"i\">{1}</R>",
                    DateTime.Now.ToLocalTime().ToBinary().ToBase64StringUrlSafe(),
                    msg.ToSafeXmlElementString()
                )
            );
        }

        public static void DebugMsgToLog(string sLogFilePath, string msg)
        {
            TextMsgToLog(
                sLogFilePath,
                string.Format(
                    "<R T=\"{0}\" A=\"d\">{1}</R>",
                    DateTime.Now.ToLocalTime().ToBinary().ToBase64StringUrlSafe(),
                    msg.ToSafeXmlElementString()
                )
            );
        }

        public static void ErrorMsgToLog(string sLogFilePath, string msg)
        {
            TextMsgToLog(
                sLogFilePath,
                string.Format(
                    "<R T=\"{0}\" A=\"e\">{1}</R>",
                    DateTime.Now.ToLocalTime().ToBinary().ToBase64StringUrlSafe(),
                    msg.ToSafeXmlElementString()
                )
            );
        }

        public static void WarningMsgToLog(string sLogFilePath, string msg)
        {
            TextMsgToLog(
                sLogFilePath,
                string.Format(
                    "<R T=\"{0}\" A=\"w\">{1}</R>",
                    DateTime.Now.ToLocalTime().ToBinary().ToBase64StringUrlSafe(),
                    msg.ToSafeXmlElementString()
                )
            );
        }

        public static void TraceMsgToLog(string sLogFilePath, string msg)
        {
            TextMsgToLog(
                sLogFilePath,
                string.Format(
                    "<R T=\"{0}\" A=\"r\">{1}</R>",
                    DateTime.Now.ToLocalTime().ToBinary().ToBase64StringUrlSafe(),
                    msg.ToSafeXmlElementString()
                )
            );
        }

        public static bool MakeLoggingReady(string sLogFilePath, string sLogDir)
        {
            if (sLogFilePath == null) return false;
            // "no" and "*" mark logging as off, so no folder is created and false is returned.
            if (sLogFilePath == "no" || sLogFilePath == "*") return false;
            return sLogDir.CreateFolder();
        }

        public static string GetOldStyleLogPath(string sHelperFolder)
        {
            if (string.IsNullOrEmpty(sHelperFolder))
                    return "no";
            string s1 = FileTools.CombinePath(sHelperFolder, "LogFile.html");
            // The combined path goes by reference, with true and 218, to CreateUnicueFileName,
            // whose return value is handed back.
            return FileTools.CreateUnicueFileName(ref s1, true, 218);
        }

        public static void CopyOldLog2New(string sOldLogPath, string sNewLogPath, bool bError)
        {
            if (string.IsNullOrEmpty(sOldLogPath) || string.IsNullOrEmpty(sNewLogPath))
                return;
            try
            {
                string s = File.ReadAllText(sOldLogPath);
                if (string.IsNullOrEmpty(s))
                    return;
                // Only leading and trailing CR and LF are stripped, e.g. "\r\nabc\n" becomes
                // "abc", before the text is written as one error or info record.
                s = s.Trim('\n', '\r');
                if (bError) Logging.ErrorMsgToLog(sNewLogPath, s);
                else Logging.SpannedMsgToLog(sNewLogPath, s);
            }
            catch (Exception)
            {
            }
        }
    }
}

/*
 * Maps the charset declared inside a text file to a numeric Windows code page. GetFileEncoding
 * finds the first charset value in the file, and EncodingName2ID converts that name to a code page
 * number.
 */
namespace CaldaZa
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Drawing.Printing;
    using System.IO;
    using System.Runtime.Serialization.Formatters.Binary;
    using System.Runtime.Serialization.Json;
    using System.Timers;
    using System.Windows;
    using System.Windows.Threading;
    using System.Xml.Serialization;
    using System.Xml.XPath;
    using System.Xml.Xsl;

    using Rebex.Mime.Headers;
    using Utils;

    public class MHTHelper
    {
        /// <summary>
        /// Matching ignores case, so "UTF-8" and "utf-8" both give 65001. Any name not in the five
        /// listed gives -1.
        /// </summary>
        public static Int32 EncodingName2ID(string sEnc)
        {
            switch(sEnc.ToLower() ?? "") {
            case "utf-8":
                    return 65001;
            case "koi8-r":
                    return 20866;
            case "us-ascii":
                    return 20127;
            case "windows-1251":
                    return 1251;
            case "windows-1252":
                    return 1252;
            default:
                    return -1;
            }
        }

        /// <summary>
        /// Reads the whole file as one string and looks only at the first quoted charset="…"
        /// occurrence. It returns -1 when none is found.
        /// </summary>
        public static Int32 GetFileEncoding(string sFile)
        {
            string sText = File.ReadAllText(sFile);
            char[] charsToTrim = { '\"', };
            char[] charsFind = { '\r', ',', ';', '>', ')', '?' };
            int nTagPos = sText.IndexOf("charset=\"");

            if(nTagPos < 0)
                return -1;

            sText = sText.Substring(nTagPos + "charset=\"".Length);
            // The name ends at the first carriage return, comma, semicolon, '>', ')' or '?', and
            // any quote left at either end is trimmed. For example, charset="koi8-r"\r\n becomes
            // koi8-r", which trims to koi8-r and gives 20866.
            string sTag = sText.Substring(0, sText.IndexOfAny(charsFind)).Trim(charsToTrim);

            return EncodingName2ID(sTag);
        }
    }
}

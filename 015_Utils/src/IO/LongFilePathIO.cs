/*
 * Converts paths to the Win32 long-path form and wraps file checks, copying and deletion around
 * that form. PathExists passes the converted path to FindFirstFile. CopyFile retries a failed copy
 * once, and a second failure becomes an exception that carries an RC code in Data["rc"].
 */
using System;
using System.Linq;
using System.Threading;

namespace Utils
{
    class LongFilePathIO
    {
        /// <summary>
        /// A negative handle value counts as invalid. Zero and positive values pass, and the ref
        /// parameter is only read.
        /// </summary>
        public static bool IsValidHandle(ref IntPtr h)
        {
            return h.ToInt64() >= 0;
        }

        public static string GetLongWin32Path(String sPath)
        {
            if (String.IsNullOrEmpty(sPath))
            {
                return "";
            }

            // Forward slashes become backslashes first, so the prefix checks below see only one
            // kind of separator. Examples: "C:/a/b" gives "\\?\C:\a\b", "\\srv\share\f" gives
            // "\\?\UNC\srv\share\f", and a path that already starts with "\\?\" is returned as is.
            sPath = sPath.Replace('/', '\\');
            if (sPath.StartsWith(@"\\?\"))
            {
                return sPath;
            }

            if (sPath.StartsWith(@"\\"))
            {
                return String.Concat(@"\\?\UNC\", sPath.Substring(2, sPath.Length - 2));
            }

            return String.Concat(@"\\?\", sPath);
        }


        public static bool PathExists(ref String sPath)
        {
            IntPtr f;

            NativeMethods.WIN32_FIND_DATA fd = new NativeMethods.WIN32_FIND_DATA();
            // A match of either a file or a folder makes the result true. The search handle is
            // closed at once because only its validity matters.
            f = NativeMethods.FindFirstFile(GetLongWin32Path(sPath), ref fd);

            if (!IsValidHandle(ref f))
            {
                return false;
            }
            NativeMethods.FindClose(f);

            return true;
        }

        public static void CopyFile(ref String src, ref String dst)
        {
            String sWinPath = GetLongWin32Path(src);
            String dWinPath = GetLongWin32Path(dst);

            bool bCopyed = src.CopyFile(dst, FSExtensions.CopyFileMode.Overwrite);
            if (!bCopyed)
            {
                // создан костыль на случай, если файл можно открыть только
                // на чтение и с каким-то явно большим для Word-а временным интервалом
                Thread.Sleep(200);

                bCopyed = src.CopyFile(dst, FSExtensions.CopyFileMode.Overwrite);
            }

            if (!bCopyed)
            {
                // Read directly after the second failed attempt, before the lock lookups run.
                int nerr = OsError.GetLastError();
                string sErr = "CopyFile() is unable to copy file '" + src + "' to '" + dst + "'. GetLastError() = " + nerr + ".";
                RC rcErr = RC.FCE_UnableToCopyFile;
                // The locking process is looked up only for this error code, and the source is
                // tried first. The destination is tried only when the source yields no name, and
                // the code becomes FCE_UsedByAnotherProcess only when some name is found.
                if (0x00000020 == nerr)
                {
                    string sWhoIsLocking = ProcessExtensions.WhoIsLockingAsString(src);
                    if (!StringExtensions.IsNullOrEmpty(sWhoIsLocking))
                    {
                        rcErr = RC.FCE_UsedByAnotherProcess;
                        sErr += "\r\n" + sWhoIsLocking;
                    }
                    else
                    {
                        sWhoIsLocking = ProcessExtensions.WhoIsLockingAsString(dst);
                        if (!StringExtensions.IsNullOrEmpty(sWhoIsLocking))
                        {
                            rcErr = RC.FCE_UsedByAnotherProcess;
                            sErr += "\r\n" + sWhoIsLocking;
                        }
                    }
                }
                // Callers read the reason from e.Data["rc"], which is FCE_UnableToCopyFile unless
                // a locking process was named.
                Exception e = new Exception(sErr);
                e.Data["rc"] = rcErr;
                throw e;
            }
        }

        public static bool Delete(ref String sPath)
        {
            return sPath.DeleteFile();
        }
    }
}

/*
 * Loads an IniFile from a path and, on failure, builds a readable reason, with extra detail when
 * another process holds the file. The non-blocked pair opens with FileShare.ReadWrite, so a file
 * that another process has open for writing can still be read, and it reports through
 * ini.loadErrorDetails. The other pair opens with the FileStream default of FileShare.Read, and on
 * a sharing violation it sleeps once and retries, reporting through an out string.
 * FromFileNonBlocked and FromFile each create an IniFile, call the matching load, and return null
 * for an empty path or a failed load.
 */
using System;
using System.IO;
using Utils;

namespace HotFolders
{
    public static class FileInfoIniFileExtender
    {
        public static bool LoadFromFileNonBlocked(this IniFile ini, string filepath)
        {
            // Cleared first so that a message from an earlier call on the same instance is not
            // left behind when this load succeeds.
            ini.loadErrorDetails = null;
            try
            {
                // Useful info: catching exceptions relating to file locks
                //https://stackoverflow.com/questions/1304/how-to-check-for-file-lock
                using (FileStream stream = new FileStream(filepath,
                    FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    return ini.LoadFromStream(stream);
                }
            }
            catch (Exception e)
            {
                //https://stackoverflow.com/questions/1304/how-to-check-for-file-lock
                //https://stackoverflow.com/questions/7008510/distinguishing-inner-exceptions-by-hresult-win32-error-code
                ini.loadErrorDetails = e.Message;
                // The low 16 bits of HResult hold the Win32 error code; ERROR_SHARING_VIOLATION
                // means another process holds the file.
                if (e is IOException ioe && (ioe.HResult & 0xFFFF) == ProcessExtensions.ERROR_SHARING_VIOLATION)
                {
                    // The lock owner is looked up only for a sharing violation; a null or empty
                    // result gets a fixed fallback line instead.
                    string locking = ProcessExtensions.WhoIsLockingAsString(filepath);
                    if (!locking.IsNullOrEmpty())
                    {
                        ini.loadErrorDetails += "\n" + locking;
                    }
                    else
                    {
                        ini.loadErrorDetails += "\nСan't get the process that locked the file";
                    }
                }
            }
            // Reached only after an exception, because the try block always returns.
            return false;
        }

        /// <summary>
        /// For a null or empty path this returns null with errorDetails still null, so callers
        /// cannot tell that case from a clean failure by the details alone.
        /// </summary>
        public static IniFile FromFileNonBlocked(string from, out string errorDetails)
        {
            errorDetails = null;
            if (from.IsNullOrEmpty()) return null;
            var ini = new IniFile();
            var ok = ini.LoadFromFileNonBlocked(from);
            // Copied before the ok check so that a caller receiving null still gets the reason.
            errorDetails = ini.loadErrorDetails;
            if (!ok) return null;
            return ini;
        }

        /// <summary>
        /// Unlike the non-blocked variant, default sharing makes the open fail while a writer holds
        /// the file, so a sharing violation gets exactly one retry after delayInMs.
        /// </summary>
        public static bool LoadFromFile(this IniFile ini, string filepath, int delayInMs, out string errorDetails)
        {
            errorDetails = null;
            try
            {
                // Useful info: catching exceptions relating to file locks
                //https://stackoverflow.com/questions/1304/how-to-check-for-file-lock
                using (FileStream stream = new FileStream(filepath,
                    FileMode.Open, FileAccess.Read))
                {
                    return ini.LoadFromStream(stream);
                }
            }
            catch (Exception e)
            {
                //https://stackoverflow.com/questions/1304/how-to-check-for-file-lock
                //https://stackoverflow.com/questions/7008510/distinguishing-inner-exceptions-by-hresult-win32-error-code
                errorDetails = e.ToString();
                // Only sharing violations are retried; every other exception falls through to the
                // type and HResult lines below.
                if (e is IOException ioe && (ioe.HResult & 0xFFFF) == ProcessExtensions.ERROR_SHARING_VIOLATION)
                {
                    string locking = ProcessExtensions.WhoIsLockingAsString(filepath);
                    if (!locking.IsNullOrEmpty())
                        errorDetails += "\n" + locking;
                    else
                        errorDetails += "\nСan't get the process that locked the file";
                    errorDetails += string.Format("\nDelay {0} ms", delayInMs);
                    // Blocks the calling thread for the whole delay.
                    System.Threading.Thread.Sleep(delayInMs);
                    try
                    {
                        using (FileStream stream = new FileStream(filepath,
                            FileMode.Open, FileAccess.Read))
                        {
                            bool isOk = ini.LoadFromStream(stream);
                            // On a successful retry the accumulated text is replaced with a single
                            // note, for example "\"a.ini\" was locked, but released after 500 ms",
                            // so errorDetails can be non-null even when this returns true.
                            if (isOk)
                                errorDetails = string.Format("\"{0}\" was locked, but released after {1} ms",
                                    filepath, delayInMs);
                            else
                                errorDetails += "\n" + ini.loadErrorDetails;
                            return isOk;
                        }
                    }
                    catch (Exception e2)
                    {
                        // The second exception is appended after the first, so both stay visible.
                        errorDetails += "\nException #2: " + e2.ToString();
                        return false;
                    }
                }
                // Reached only when the exception was not a sharing violation.
                errorDetails += "\nException type: \"" + e.GetType().Name + "\"";
                if (e is IOException ioe2)
                {
                    // HResult is written in decimal, unmasked.
                    errorDetails += string.Format("\nHResult: {0}", ioe2.HResult);
                }
            }
            return false;
        }

        /// <summary>
        /// errorDetails may hold the "released after" note even when an IniFile is returned, so
        /// non-null details do not mean failure.
        /// </summary>
        public static IniFile FromFile(string from, int delayInMs, out string errorDetails)
        {
            errorDetails = null;
            if (from.IsNullOrEmpty()) return null;
            var ini = new IniFile();
            //https://stackoverflow.com/questions/1304/how-to-check-for-file-lock
            if (!ini.LoadFromFile(from, delayInMs, out errorDetails))
                return null;
            return ini;
        }
    }
}

/*
 * Tracks files found locked in a hot folder and counts rescans per file, so a caller can tell a
 * newly seen file, a file that is still growing, and a file whose wait has run out. CheckFile
 * creates and advances each file's state. SetFilePermanentError marks a file so that its checks
 * expire at once. DeleteFromList and Optimize drop entries. An extension also shortens paths with
 * a processing-folder macro.
 */
using System.Collections.Generic;
using System.Linq;
using Utils;
using TaskProcessor.Communicator;
using Utils.Localization;
using Utils.Controls;

namespace HotFolders
{
    public static class CoreExtensions
    {
        public static string ShortenPathInPF(this string path, SerializableSettings ss)
        {
            return path.ShortenPathUsingMacros
                (
                    @ss.processingFolder,
                    "%PROCESSING%"
                );
        }
    }

    internal class LockedFilesListWrapper
    {
        /// <summary>
        /// Seconds; the wait is the first multiple of RescanPeriod beyond this.
        /// </summary>
        const int waitBeforeGetError = 10;

        class Item
        {
            /// <summary>
            /// Rescans left before the wait expires, or -1 after SetFilePermanentError.
            /// </summary>
            internal int periods;
            internal long fileSize;
        }

        Dictionary<string, Item> lockedFileList;
        internal LockedFilesListWrapper() { }
        /// <summary>
        /// Example with RescanPeriod 5. The first call stores the file size and 3 periods and
        /// reports firstTime. Each later call where the size has not grown counts down, and the
        /// third such call reports periodExpired and resets the count to 3. A call where the size
        /// grew reports fileGrows and leaves the count unchanged.
        /// </summary>
        internal void CheckFile(Rule rule, string filepath, out bool firstTime, out bool periodExpired, out bool fileGrows)
        {
            firstTime = periodExpired = fileGrows = false;
            if (filepath.IsNullOrEmpty())
                return;

            if (lockedFileList == null)
                lockedFileList = new Dictionary<string, Item>();

            if (lockedFileList.ContainsKey(filepath) == true)
            {
                // Only SetFilePermanentError sets -1, and nothing here changes it back, so every
                // later check reports expiry until the entry is removed.
                if (lockedFileList[filepath].periods == -1) // waiting after error is expired
                {
                    periodExpired = true;
                    return;
                }

                long fileSize = filepath.GetFileLength();
                fileGrows = fileSize > lockedFileList[filepath].fileSize;
                lockedFileList[filepath].fileSize = fileSize;
                if (!fileGrows)
                {
                    if (--lockedFileList[filepath].periods == 0) // waiting after first not locked during limited number of attempts
                    {
                        lockedFileList[filepath].periods = GetIdlePeriods();
                        periodExpired = true;
                    }
                }
            }
            else
            {
                lockedFileList[filepath] = new Item() { periods = GetIdlePeriods(), fileSize = filepath.GetFileLength() };
                firstTime = true;
            }

            // The checks (of RescanPeriod seconds) in the smallest multiple of RescanPeriod above 10 seconds:
            // period 3 gives 4 (12 s), period 5 gives 3 (15 s). RescanPeriod must be positive for this loop to end.
            int GetIdlePeriods()
            {
                int n = 0;
                do
                {
                    n += rule.RescanPeriod;
                } while (n <= waitBeforeGetError);
                return n / rule.RescanPeriod;
            }
        }
        internal void SetFilePermanentError(string filepath)
        {
            if (filepath.IsNullOrEmpty() == false)
            {
                if (lockedFileList?.ContainsKey(filepath) == true)
                    lockedFileList[filepath].periods = -1;
            }
        }
        internal bool DeleteFromList(string filepath)
        {
            // False when the list was never created, the path is empty, or the path was not
            // tracked.
            return lockedFileList != null &&  ((filepath.IsNullOrEmpty() == false) &&  lockedFileList.Remove(filepath));
        }
        internal void Optimize() // if files no longer exist remove them from the list
        {
            if (lockedFileList != null)
            {
                List<string> nonexistentFilesToBeDeleted = new List<string>();
                foreach (string filepath in lockedFileList.Keys)
                    if (filepath.FileExists() == false)
                        nonexistentFilesToBeDeleted.Add(filepath);

                // Removal runs after the scan because a Dictionary cannot be changed while its
                // keys are being enumerated.
                for (int i = 0; i < nonexistentFilesToBeDeleted.Count; i++)
                    lockedFileList.Remove(nonexistentFilesToBeDeleted[i]);
            }
        }
    }
}

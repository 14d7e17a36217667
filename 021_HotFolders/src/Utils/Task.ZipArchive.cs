/*
 * Adds files, folders and byte arrays to a ZipArchive and extracts entries back out, reporting RC
 * codes instead of throwing. Adding from a directory walks it recursively through the
 * LongDirectory, LongPath and LongFile helpers. It places each file under a path relative to the
 * folder and adds "/"-terminated entries for folders that hold no files directly. File entries are
 * copied in 8 KB chunks and keep the source's last-write time. Extraction can read one entry into
 * a byte array, or write every entry under a folder. In the folder case, an optional callback may
 * skip or re-route each entry, and each target path is checked to stay inside the folder before
 * anything is written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using static Utils.StringExtensions;

namespace Utils
{
    public static class ZipArchiveExtensions
    {
        /// <summary>
        /// Any exception, including a null entryData, becomes E_Fail.
        /// </summary>
        public static RC AddEntryFromByteArray(this ZipArchive archive, string entryPath, byte[] entryData)
        {
            RC ret = RC.S_Fail;
            try
            {
                using (var fe = archive.CreateEntry(entryPath, CompressionLevel.Optimal).Open())
                {
                    fe.Write(entryData, 0, entryData.Length);
                }
                ret = RC.S_OK;
            }
            catch
            {
                ret = RC.E_Fail;
            }
            return ret;
        }

        public static RC AddAllEntriesFromDirectory(this ZipArchive archive, string folderPath,
            string startDirectory = "")
        {
            RC ret = RC.S_Fail;
            try
            {
                // A path that is not a directory adds nothing and still returns S_OK.
                if (LongFile.GetAttributes(folderPath).HasFlag(FileAttributes.Directory))
                {
                    var dirs = new System.Collections.Generic.HashSet<string>();
                    // Normalised so that the prefix stripped from each file's directory matches
                    // the form used when listing.
                    folderPath = folderPath.NormalizePath();

                    foreach (var file in LongDirectory.GetFiles(folderPath, "*.*", SearchOption.AllDirectories))
                    {
                        // Example: folderPath C:\data and file C:\data\a\b\x.txt give the
                        // directory C:\data\a\b, which trims to "a\b", so the entry is
                        // startDirectory\a\b\x.txt.
                        string relativePath = LongPath.GetDirectoryName(file)
                            .TrimStart(folderPath, true, StringComparison.OrdinalIgnoreCase)
                            .Trim(new char[] { '\\', '/' });
                        // The result of each file is discarded, so an unreadable file is skipped
                        // and the method still returns S_OK.
                        AddEntryFromFile(archive, file,
                            LongPath.Combine(startDirectory, relativePath),
                            CompressionLevel.Optimal, out string _);
                        // Only directories that directly hold a file are recorded. A folder whose
                        // only content is subfolders, such as C:\data\a holding only b, also gets
                        // an explicit "a/" entry below.
                        dirs.Add(LongPath.GetDirectoryName(file));
                    }

                    // add possibly empty directories
                    foreach (var _ in LongDirectory.GetDirectories(folderPath, "*.*", SearchOption.AllDirectories)
                        .ToList().Except(dirs.ToList()).ToList())
                    {
                        string relativePath = _.TrimStart(folderPath, true, StringComparison.OrdinalIgnoreCase)
                            .Trim(new char[] { '\\', '/' });
                        // The trailing "/" marks a directory entry, which IsDirectory relies on.
                        archive.CreateEntry(LongPath.Combine(startDirectory, relativePath) + "/");
                    }
                }
                ret = RC.S_OK;
            }
            catch
            {
                ret = RC.E_Fail;
            }
            return ret;
        }

        /// <summary>
        /// Item1 is the source file and Item2 is the entry folder. AddEntryFromFile catches its own
        /// errors, so the loop keeps going. errorDetails is overwritten on each call and ends with
        /// only the last file's outcome, while the result stays S_OK.
        /// </summary>
        public static RC AddEntriesFromList(this ZipArchive archive, in List<Tuple<string, string>> files, out string errorDetails)
        {
            errorDetails = null;
            RC ret = RC.S_Fail;
            try
            {
                foreach (var tuple in files)
                {
                    AddEntryFromFile(archive, tuple.Item1, tuple.Item2, CompressionLevel.Optimal,
                        out errorDetails);
                }
                ret = RC.S_OK;
            }
            catch (Exception ex)
            {
                ret = RC.E_Fail;
                errorDetails = ex.ToString();
            }
            return ret;
        }

        public static RC AddEntryFromFile(this ZipArchive archive, string filepath, string entryPath, CompressionLevel compressionLevel,
            out string errorDetails)
        {
            errorDetails = null;
            RC ret = RC.S_Fail;
            try
            {
                // FileShare.ReadWrite lets files that other processes are writing still be added.
                using (var stream = LongFile.Open(filepath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    var buffer = new byte[8192];
                    // The entry name is the entry folder joined with the file's own name; a null
                    // entryPath puts the file at the archive root.
                    var curEntry = archive.CreateEntry(
                        LongPath.Combine(entryPath ?? "", LongPath.GetFileName(filepath)), compressionLevel);
                    curEntry.LastWriteTime = LongFile.GetLastWriteTime(filepath);
                    using (var fe = curEntry.Open())
                    {
                        while (true)
                        {
                            int uiCBRead = stream.Read(buffer, 0, buffer.Length);
                            // A read of zero bytes marks the end of the source.
                            if (uiCBRead == 0) break;
                            fe.Write(buffer, 0, uiCBRead);
                        }
                    }
                }
                ret = RC.S_OK;
            }
            catch (Exception ex)
            {
                ret = RC.E_Fail;
                errorDetails = ex.ToString();
            }

            return ret;
        }

        public static RC ExtractEntryToByteArray(this ZipArchive archive, string entryPath, out byte[] entryData)
        {
            entryData = null;
            RC ret = RC.S_Fail;
            try
            {
                // Takes the first entry whose FullName matches exactly and case-sensitively.
                var entry = archive.Entries.FirstOrDefault(x => x.FullName == entryPath);
                if (entry != null)
                {
                    // The buffer is sized to the uncompressed length. The read loop is needed
                    // because a single Read may return fewer bytes than asked.
                    entryData = new byte[entry.Length];
                    using (var fe = entry.Open())
                    {
                        int total = 0, read;
                        while (total < entryData.Length &&
                            (read = fe.Read(entryData, total, entryData.Length - total)) > 0)
                            total += read;
                    }
                    ret = RC.S_OK;
                }
                else
                {
                    ret = RC.E_FileNotFound;
                }
            }
            catch
            {
                ret = RC.E_Fail;
            }
            return ret;
        }

        /// <summary>
        /// Returning false skips the entry. outSubFolder is the relative target path under the
        /// extraction folder.
        /// </summary>
        public delegate bool OnExtractEntry(ZipArchiveEntry entry, out string outSubFolder);
        public static RC ExtractEntriesToFolder(this ZipArchive archive, string folderPath,
            OnExtractEntry OnExtract = null)
        {
            // The target folder is created up front; if that fails, nothing is extracted.
            if (!FSExtensions.CreateFolder(folderPath)) return RC.E_FilePathNotFound;

            RC ret = RC.S_Fail;
            try
            {
                foreach (var entry in archive.Entries)
                {
                    string outSubFolder = entry.FullName;
                    if (OnExtract == null || OnExtract(entry, out outSubFolder))
                    {
                        // The first entry whose path could leave the folder aborts with E_Fail;
                        // entries already written stay on disk.
                        if (!IsRelativeInsideFolder(outSubFolder))
                        {
                            return RC.E_Fail;
                        }

                        if (entry.IsDirectory())
                        {
                            // Trailing separators are removed so that the folder path is built
                            // without an empty last part.
                            if (!FSExtensions.CreateFolder(LongPath.Combine(folderPath, outSubFolder.TrimEnd(new char[] { '/', '\\' }))))
                            {
                                return RC.E_FilePathNotFound;
                            }
                            continue;
                        }

                        var extactedFilePath = LongPath.Combine(folderPath, outSubFolder);
                        if (!FSExtensions.CreateFolder(LongPath.GetDirectoryName(extactedFilePath)))
                        {
                            return RC.E_FilePathNotFound;
                        }
                        // Existing files are overwritten.
                        entry.ExtractToFile(extactedFilePath, true);
                        LongFile.SetLastWriteTime(extactedFilePath, entry.LastWriteTime.DateTime);
                    }
                }
                ret = RC.S_OK;
            }
            catch
            {
                ret = RC.E_Fail;
            }
            return ret;
        }

        /// <summary>
        /// Rejects a null path, a leading slash or backslash, any ':', and any segment made of only
        /// dots and spaces with at least two dots. For example "a/../b" and "a/ .. /b" fail, while
        /// "a/./b" and "a//b" pass.
        /// </summary>
        private static bool IsRelativeInsideFolder(string relativePath)
        {
            if (relativePath == null) return false;
            if (relativePath.StartsWith("/") || relativePath.StartsWith("\\") || relativePath.IndexOf(':') >= 0)
                return false;
            return !relativePath.Split('/', '\\')
                .Any(s => s.Trim(' ', '.').Length == 0 && s.Count(c => c == '.') >= 2);
        }

        /// <summary>
        /// An entry counts as a directory only when its full name ends in a separator and its Name
        /// part is empty.
        /// </summary>
        public static bool IsDirectory(this ZipArchiveEntry entry) =>
            (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\')) && entry.Name.IsNullOrEmpty();
    }
}

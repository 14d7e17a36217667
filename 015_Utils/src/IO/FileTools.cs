/*
 * Static path and file helpers for preparing documents for processing: string-based path splitting
 * into folder, name and extension, unique-name generation, and copy, move and delete wrappers.
 * GetProcessableDocumentFile ties them together: it keeps the input file when it can be opened
 * with the requested access and its path fits m_nMaxPathLen, and otherwise copies it under a
 * unique name into a helper folder made by GetProcessableFolder. The path splitters
 * GetFileDirectory, GetFileExt and GetFileName feed IsFileNameTooLong and CreateUnicueFileName,
 * which share the m_nMaxPathLen limit.
 */
using System;
using System.Linq;
using System.IO;


namespace Utils
{
    public static class FileTools
    {
        /// <summary>
        /// Default upper bound on full path length, used by ValidatePathLength, IsFileNameTooLong
        /// and as the default limit of CreateUnicueFileName.
        /// </summary>
        public const int m_nMaxPathLen = 218;
        /// <summary>
        /// Backslash is always a separator; the platform separator is added so paths split on it
        /// too, and on Windows both entries are the backslash.
        /// </summary>
        static readonly char[] Separators = { '\\', System.IO.Path.DirectorySeparatorChar };

        /// <summary>
        /// Returns null when either part is null or when Path.Combine throws.
        /// </summary>
        public static string CombinePath(string sPath1, string sPath2)
        {
            if ((sPath1 == null) || (sPath2 == null))
            {
                return null;
            }
            if (sPath1.Any())
            {
                sPath1 = sPath1.AppendTrailingSlash();
            }
            // Leading slashes are trimmed because Path.Combine returns a rooted second part alone
            // and drops the first; with this, "\a.txt" joins under sPath1 instead of replacing it.
            if (sPath2.Any())
            {
                sPath2 = sPath2.TrimStart(new char[] { '\\', '/' });
            }

            string sCombined;
            try
            {
                sCombined = System.IO.Path.Combine(sPath1, sPath2);
            }
            catch (Exception)
            {
                return null;
            }

            return sCombined;
        }

        /// <summary>
        /// Replaces each control character (code 31 or below) and each listed punctuation mark with
        /// a space, so "a:b?.txt" becomes "a b .txt" before the final Trim extension call.
        /// </summary>
        public static string ClearFileName(string sSrcPath)
        {
            string sDstPath = "";
            foreach (char ch in sSrcPath)
            {
                if (31 < ch)
                {
                    switch (ch)
                    {
                        case '!':
                        case '"':
                        case '*':
                        case ',':
                        case '/':
                        case ':':
                        case '<':
                        case '>':
                        case '?':
                        case '\\':
                        case '|':
                        case '~':
                            sDstPath += " ";
                            break;
                        default:
                            sDstPath += ch;
                            break;
                    }
                }
                else
                {
                    sDstPath += " ";
                }
            }
            return sDstPath.Trim(" ", true, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns null for a null temp dir; otherwise a newly created folder named sHelperID, a
        /// dash and a random file name, such as "id-" plus an 8.3 random name.
        /// </summary>
        public static string GetProcessableFolder(string sTmpDir, string sHelperID)
        {
            string sHelperFolder = null;

            if (sTmpDir == null)
            {
                return null;
            }

            // Retries with a new random name until FolderExists reports no existing folder at that
            // path, so an existing folder is not reused.
            do
            {
                sHelperFolder = CombinePath(sTmpDir, sHelperID + '-' + System.IO.Path.GetRandomFileName());
            }
            while (sHelperFolder.FolderExists());

            // Throws if the folder cannot be created, so callers get a folder that was made here.
            CreateFolder(sHelperFolder);
            return sHelperFolder;
        }

        /// <summary>
        /// Turns the boolean result of the CreateFolder string extension into an exception on
        /// failure.
        /// </summary>
        public static void CreateFolder(string sFolderPath)
        {
            if (sFolderPath.CreateFolder())
            {
                return;
            }
            throw new Exception("CreateFolder() is unable to create folder '" + sFolderPath + "'");
        }

        /// <summary>
        /// Пытаемся удалить папку module.
        /// </summary>
        /// <param name="sFolderPath">Путь к папкет.</param>
        public static void RemoveFolder(ref string sFolderPath)
        {
            if (System.IO.Directory.Exists(sFolderPath))
            {
                try
                {
                    System.IO.Directory.Delete(sFolderPath, true);
                }
                catch (Exception)
                {
                }
            }
            if (System.IO.Directory.Exists(sFolderPath))
            {
                return;
            }
        }

        /// <summary>
        /// Чтение длины файла.
        /// </summary>
        /// <param name="sFilePath">Путь к файлу.</param>
        /// <returns></returns>
        public static long GetFileLength(string sFilePath)
        {
            return sFilePath.GetFileLength();
        }

        /// <summary>
        /// Проверка на существование файла.
        /// </summary>
        /// <param name="outputFileName">Путь для проверки.</param>
        /// <returns>Существует ли файл?</returns>
        public static bool IsFileExists(string sSrcPath)
        {
            return (sSrcPath.FileExists());
        }

        /// <summary>
        /// Проверка файла на доступ
        /// </summary>
        /// <param name="sSrcPath">Путь к файлу</param>
        /// <param name="nAccess">Флаги доступа</param>
        /// <returns>true - если доступен, false - иначе</returns>
        public static bool CanOpenFile(string sSrcPath, int nAccess)
        {
            if (!IsFileExists(sSrcPath))
            {
                return false;
            }

            FileStream fileStream = null;
            try
            {
                switch (nAccess)
                {
                    case 1: fileStream = System.IO.File.OpenRead(sSrcPath);
                        break;
                    case 2:
                    case 3: fileStream = System.IO.File.OpenWrite(sSrcPath);
                        break;
                    default: break;
                }

                fileStream.Close();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Inclusive limit: a path of exactly 218 characters passes.
        /// </summary>
        public static bool ValidatePathLength(string sFile)
        {
            return sFile.Length <= m_nMaxPathLen;
        }


        
        /// <summary>
        /// Получить имя файла с растирением.
        /// </summary>
        /// <param name="sSrcPath">Путь.</param>
        /// <returns>Имя файла с растирением или null.</returns>
        public static string GetFileNameExt(string sSrcPath)
        {
            if (String.IsNullOrEmpty(sSrcPath))
            {
                return null;
            }
            return sSrcPath.Substring(sSrcPath.LastIndexOfAny(Separators) + 1);
        }

        /// <summary>
        /// Дирректория файла.
        /// </summary>
        /// <param name="sSrcPath">Путь.</param>
        /// <returns>Путь к файлу.</returns>
        public static string GetFileDirectory(string sSrcPath)
        {
            if (String.IsNullOrEmpty(sSrcPath))
            {
                return "";
            }
            int nFinalSlashItemLocation = (sSrcPath.LastIndexOfAny(Separators));
            if (0 > nFinalSlashItemLocation)
            {
                return "";
            }
            return sSrcPath.Substring(0, nFinalSlashItemLocation);
        }

        /// <summary>
        /// Получить расширение файла.
        /// </summary>
        /// <param name="sSrcPath">Путь к файлу.</param>
        /// <returns>Расширение файла или пустая строка</returns>
        public static string GetFileExt(string sSrcPath)
        {
            if (String.IsNullOrEmpty(sSrcPath))
            {
                return "";
            }
            int nFinalSlashItemLocation = (sSrcPath.LastIndexOfAny(Separators));
            if ((0 <= nFinalSlashItemLocation))
            {
                sSrcPath = sSrcPath.Substring(nFinalSlashItemLocation + 1);
            }
            int nPointLocation = sSrcPath.LastIndexOf(".");
            if (0 > nPointLocation)
            {
                return "";
            }
            return sSrcPath.Substring(nPointLocation);
        }

        /// <summary>
        /// Strips only the last extension: "a.b.txt" gives "a.b", and ".gitignore" gives "" because
        /// its only dot is at index 0.
        /// </summary>
        public static string GetFileName(string sSrcPath)
        {
            string sFileNameExt = GetFileNameExt(sSrcPath);
            if (String.IsNullOrEmpty(sFileNameExt))
            {
                return "";
            }
            int nPointLocation = sFileNameExt.LastIndexOf(".");
            if (0 > nPointLocation)
            {
                return sFileNameExt;
            }
            return sFileNameExt.Substring(0, nPointLocation);
        }

        /// <summary>
        /// The name's budget is the limit minus the folder, one separator and the extension. With a
        /// 200-character folder and ".txt" it is 218 - (200 + 1 + 4) = 13 characters.
        /// </summary>
        public static bool IsFileNameTooLong(string sSrcPath)
        {
            if(sSrcPath.Length > m_nMaxPathLen) 
            {
                return true;
            }

            string sFolder = GetFileDirectory(sSrcPath);
            string sFileExt = GetFileExt(sSrcPath);
            string sFileName = GetFileName(sSrcPath);


            int nMaxFileNameLen = m_nMaxPathLen - (sFolder.Length + 1 + sFileExt.Length);
            return sFileName.Length > nMaxFileNameLen;

        }

        /// <summary>
        /// Builds a free file path in the folder of sSrcPath, shortening the name to fit
        /// nMaxPathLen and adding " (1)", " (2)" and so on while a file already exists. sSrcPath is
        /// rewritten in place with alternate separators turned into primary ones.
        /// </summary>
        public static string CreateUnicueFileName(ref string sSrcPath, bool bCreateFile = true, int nMaxPathLen = m_nMaxPathLen)
        {
            sSrcPath = sSrcPath.Replace(System.IO.Path.AltDirectorySeparatorChar, System.IO.Path.DirectorySeparatorChar);
            string sFolder = FileTools.GetFileDirectory(sSrcPath);
            string sFileExt = FileTools.GetFileExt(sSrcPath);
            string sFileName = FileTools.GetFileName(sSrcPath);
            if (String.IsNullOrEmpty(sFileName))
            {
                // An empty name, as from ".txt" or a path ending in a separator, falls back to
                // "noname".
                sFileName = "noname";
            }
            // The target folder is created first and an exception is thrown if that fails, so the
            // existence checks below run against a real folder.
            CreateFolder(sFolder);
            int nMaxFileNameLen = nMaxPathLen - (sFolder.Length + 1 + sFileExt.Length);
            // A budget below one means even a one-character name plus extension would exceed the
            // limit.
            if(nMaxFileNameLen < 1) 
            {
                throw new Exception("CreateUnicueFileName() is unable to create file in folder '" + sFolder + "'. Full path length is more than 259 characters!");
            }
            string sOut = FileTools.CombinePath(sFolder, sFileName.Substring(0, Math.Min(sFileName.Length, nMaxFileNameLen)) + sFileExt);
            int j = 1;
            while (FileTools.IsFileExists(sOut))
            {
                string sCopyInfo = " (" + (j).ToString() + ")";
                // The budget is recomputed for each suffix because " (10)" is one character longer
                // than " (9)", so the base name is cut further to keep the total within the limit.
                nMaxFileNameLen = nMaxPathLen - (sFolder.Length + 1 + sCopyInfo.Length + sFileExt.Length);
                sOut = FileTools.CombinePath(sFolder, sFileName.Substring(0, Math.Min(sFileName.Length, nMaxFileNameLen)) + sCopyInfo + sFileExt);
                j++;
            }

            // Creating an empty file reserves the chosen name; GetProcessableDocumentFile then
            // copies onto this placeholder.
            if (bCreateFile)
            {
                System.IO.File.Create(sOut).Close();
            }
            return sOut;
        }

        public static System.IO.FileAttributes RemoveAttribute(System.IO.FileAttributes attributes, System.IO.FileAttributes attributesToRemove)
        {
            // Clears only the given flags: ReadOnly | Archive with ReadOnly removed leaves
            // Archive.
            return attributes & ~attributesToRemove;
        }

        /// <summary>
        /// Возвращает готовый для обработки документ, ранее скопировав документ sFile в хелпер-директорию
        /// </summary>
        /// <param name="sFile">Входной документ; фолбэкнется на копию при проблемах</param>
        /// <param name="sHelperFolder">Хелпер-директория, в которую будет сделан фолбэк</param>
        /// <returns>Путь к готовому для обработки файлу</returns>
        public static string GetProcessableDocumentFile(string sFile, string sHelperFolder, int nAccess = 1)
        {
            try
            {
                if (!IsFileExists(sFile))
                {
                    throw new Exception("'" + sFile + "' not found.");
                }

                // The original file is used as is only when both the access probe and the length
                // check pass; otherwise a copy is made.
                if (CanOpenFile(sFile, nAccess) && ValidatePathLength(sFile))
                {
                    return sFile;
                }

                if (sHelperFolder == null)
                {
                    throw new Exception("GetProcessableDocumentFile() failed: invalid helper folder path");
                }


                string docFileNameExt = GetFileNameExt(sFile);
                string sNewFilePath = CombinePath(sHelperFolder, docFileNameExt);

                sNewFilePath = CreateUnicueFileName(ref sNewFilePath, true, m_nMaxPathLen);

                LongFilePathIO.CopyFile(ref sFile, ref sNewFilePath);

                // ReadOnly and Archive are cleared one after the other on the same attributes
                // value, so the second SetAttributes keeps ReadOnly removed.
                FileAttributes attributes = System.IO.File.GetAttributes(sNewFilePath);
                if ((attributes & System.IO.FileAttributes.ReadOnly) == System.IO.FileAttributes.ReadOnly)
                {
                    attributes = RemoveAttribute(attributes, System.IO.FileAttributes.ReadOnly);
                    System.IO.File.SetAttributes(sNewFilePath, attributes);
                }
                if ((attributes & System.IO.FileAttributes.Archive) == System.IO.FileAttributes.Archive)
                {
                    attributes = RemoveAttribute(attributes, System.IO.FileAttributes.Archive);
                    System.IO.File.SetAttributes(sNewFilePath, attributes);
                }


                {
                    System.Security.Permissions.FileIOPermissionAccess writeAccess = System.Security.Permissions.FileIOPermissionAccess.Read | System.Security.Permissions.FileIOPermissionAccess.Write;
                    System.Security.Permissions.FileIOPermission p = new System.Security.Permissions.FileIOPermission(writeAccess, sNewFilePath);
                    try
                    {
                        p.Demand();
                    }
                    catch (System.Security.SecurityException)
                    {
                        // У нас полномочий не хватает даже создать файл.
                    }
                }

                return sNewFilePath;
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Проверяет, пуста ли папка.
        /// </summary>
        static public bool IsFolderEmpty(string sPath)
        {
            return !Directory.EnumerateFileSystemEntries(sPath).Any();
        }

        /// <summary>
        /// Очищает папку.
        /// </summary>
        /// <param name="sPath"></param>
        static public void ClearFolder(string sPath)
        {
            if (!IsFileExists(sPath))
            {
                return;
            }

            // Each entry, file or subfolder, is passed to the DeleteFile string extension.
            foreach (string fileToDelete in Directory.EnumerateFileSystemEntries(sPath))
            {
                fileToDelete.DeleteFile();
            }
        }

        /// <summary>
        /// An absent file counts as removed, so this returns true; otherwise the result of
        /// LongFilePathIO.Delete is returned.
        /// </summary>
        static public bool RemoveFile(ref string sFile)
        {
            if (IsFileExists(sFile))
            {
                return LongFilePathIO.Delete(ref sFile);
            }
            return true;
        }

        /// <summary>
        /// Copies file
        /// </summary>
        /// <param name="sSrc">source</param>
        /// <param name="sDst">destination</param>
        public static bool CopyFile(ref string sSrc, ref string sDst)
        {
            if (!IsFileExists(sSrc))
            {
                return false;
            }

            // A case-insensitive match of source and destination counts as success with no copy,
            // since deleting the destination below would delete the source.
            if (String.Compare(sSrc, sDst, true) == 0)
            {
                return true;
            }

            // The destination is removed first, and a failed removal stops the copy with false.
            if (!RemoveFile(ref sDst))
            {
                return false;
            }

            LongFilePathIO.CopyFile(ref sSrc, ref sDst);
            return true;
        }

        /// <summary>
        /// Moves file
        /// </summary>
        /// <param name="sSrc">source</param>
        /// <param name="sDst">destination</param>
        public static bool MoveFile(ref string sSrc, ref string sDst)
        {
            // Implemented as copy then delete, not as a rename.
            if (CopyFile(ref sSrc, ref sDst))
            {
                // When both paths are the same file, the source is kept, since it is the only
                // copy.
                if (String.Compare(sSrc, sDst, true) == 0)
                {
                    return true;
                }
                return RemoveFile(ref sSrc);
            }
            return false;
        }
    }
}

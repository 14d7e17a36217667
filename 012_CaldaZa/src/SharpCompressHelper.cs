/*
 * Lists or extracts the entries of archive files with SharpCompress. ProcessFile opens the file
 * once, then for each candidate password rewinds the stream, opens a reader through OpenArcReader,
 * and hands it to the listing or extraction routine. A password error moves on to the next
 * password; any other result ends the loop. 7z files are read through an archive object, other
 * extensions through a forward-only reader, and zip entry names are decoded with code page 866.
 * Extraction filters entries by masks, keeps output inside the output folder, and deletes partly
 * written or password-failed output.
 */
using System;
using System.IO;
using System.Text;
using Rebex.IO;
using Rebex.Net;
using SharpCompress.Archives;
using SharpCompress.Archives.Rar;
using SharpCompress.Archives.SevenZip;
using SharpCompress.Archives.Tar;
using SharpCompress.Common;
using SharpCompress.Compressors.BZip2;
using SharpCompress.Readers;
using Utils;
using ArchiveEncoding = SharpCompress.Common.ArchiveEncoding;
using static CaldaZa.ITaskProc;
using System.Collections.Generic;

namespace CaldaZa
{
    /// <summary>
    /// Хелпер, реализующий подсистему работы с 7z-архивами
    /// </summary>
    internal class SharpCompressHelper : CHelperCallbackBase
    {
        /// <summary>
        /// My constructor
        /// </summary>
        public SharpCompressHelper(string helperFolder, CGlobalSettings gs, CPrintersAbilities pa)
        {
            InitHelperBase(GetType().Name, helperFolder, gs, pa);
            // gs is dereferenced directly here, so it must not be null.
            m_Callback = gs.Callback;
        }

        /// <summary>
        /// Диспоузинг
        /// </summary>
        public override void Dispose() { }

        /// <summary>
        /// Открывает удобоваримый SharpCompress архив
        /// </summary>
        /// <param name="fStrm">файл-с-потоком</param>
        /// <param name="sPassword">пароль</param>
        /// <param name="zArchive">Архив</param>
        /// <param name="zReader">Читальщика</param>
        /// <returns></returns>
        private RC OpenArcReader(FileStream fStrm, string sPassword, ref IArchive zArchive, ref IReader zReader)
        {
            RC ret = RC.UnknownError;

            // Lowercased, so ".ZIP" and ".zip" choose the same branch.
            string sExtension = FileTools.GetFileExt(fStrm.Name).ToLower();

            // Both outputs are cleared before opening, so a failure never leaves an object from an
            // earlier password try in them.
            zReader = null;
            zArchive = null;
            var zro = new ReaderOptions() { Password = sPassword };


            if (".zip" == sExtension)
            {
                // Вскрытие русскоязычных ZIP-архивов
                zro.ArchiveEncoding = new ArchiveEncoding()
                {
                    Forced = Encoding.GetEncoding(866),
                };
            }

            try
            {
                switch (sExtension)
                {
                    case ".7z":
                        // 7z goes through an archive object, and ExtractAllEntries supplies a
                        // forward reader over it. Both are returned so ProcessFile can dispose
                        // them.
                        zArchive = ArchiveFactory.Open(fStrm, zro);
                        zReader = zArchive.ExtractAllEntries();
                        ret = RC.Ok;
                        break;
                    default:
                        // Every other extension, .rar, .tar and .gz included, is streamed and its
                        // format detected from the data. An unrecognised format throws and becomes
                        // InOutResourceNotLoaded.
                        zReader = ReaderFactory.Open(fStrm, zro);
                        ret = RC.Ok;
                        break;
                }
            }
            catch (Exception ex)
            {
                LogException(ex, fStrm.Name);
                ret = RC.InOutResourceNotLoaded;
            }
            return ret;
        }

        /// <summary>
        /// Коллекционирует из SharpCompress архива внедрённые файлы с характеристиками
        /// </summary>
        /// <param name="zReader"></param>
        /// <param name="dataExchange"></param>
        private RC GetEmbeddedFilesListInternal(IReader zReader, GetInfo_DataExchange dataExchange)
        {
            // Every exception below maps to InOutResourceNotLoaded rather than
            // AttachmentPasswordRequired, so listing never goes on to try another password.
            dataExchange.saEmbeddedFilesList.Clear();
            try
            {
                while (zReader.MoveToNextEntry())
                {
                    if (!zReader.Entry.IsDirectory)
                    {
                        // Each file entry is recorded with its path inside the archive, its size
                        // and its own clone of mw; directory entries are skipped.
                        dataExchange.saEmbeddedFilesList.Add(
                            new CFileData(
                                zReader.Entry.Key,
                                zReader.Entry.Size,
                                mw: dataExchange.mw.Clone()));
                    }
                }
                return RC.Ok;
            }
            catch (Exception ex)
            {
                LogException(ex, dataExchange.sFile);
            }
            return RC.InOutResourceNotLoaded;
        }

        /// <summary>
        /// Экстрактит внедрённые файлы из SharpCompress архива
        /// </summary>
        /// <param name="zReader"></param>
        /// <param name="dataExchange"></param>
        private RC ExtractEmbeddedFilesInternal(IReader zReader, Extract_DataExchange dataExchange)
        {
            // the file being written, removed when its entry cannot be read; after a password error
            // the files of this try go too (the next password writes them again)
            string sWriting = null;
            // Marks where this try's entries begin, since the caller's list may already hold
            // earlier items.
            int nFirst = dataExchange.saExtractedFilesList.Count;
            try
            {
                while (zReader.MoveToNextEntry())
                {
                    if (!zReader.Entry.IsDirectory)
                    {
                        if (Common.CheckFileByMasks(zReader.Entry.Key, dataExchange.saAttachmentFilesIncludeMasks, dataExchange.saAttachmentFilesExcludeMasks))
                        {
                            // 26.09.2018 - Формирование имени файла на выходе: по тегу (при наличии) и по шаблону имени (при наличии)
                            string out_file = Common.СreateTheNameOfExtractedFile(dataExchange, zReader.Entry.Key);
                            // Поиграем с именем файла
                            string sDestFileName = FileTools.CombinePath(dataExchange.sOutFolder, out_file);
                            // Skips entries that resolve outside the output folder. With folder
                            // C:\out, the entry "../x.txt" resolves to C:\x.txt, which does not
                            // start with "C:\out\".
                            if (!IsPathInsideFolder(dataExchange.sOutFolder, sDestFileName))
                            {
                                WarningLog($"Archive entry '{zReader.Entry.Key}' points outside of the output folder and is skipped");
                                continue;
                            }

                            // The unique-name step may change the path to avoid an existing file,
                            // so the result is checked again.
                            string sCreatedFile = FileTools.CreateUnicueFileName(ref sDestFileName);
                            if (!IsPathInsideFolder(dataExchange.sOutFolder, sCreatedFile))
                            {
                                WarningLog($"Archive entry '{zReader.Entry.Key}' points outside of the output folder and is skipped");
                                continue;
                            }
                            // Set before writing so that a failure mid-entry lets the catch delete
                            // the partial file; cleared once the entry is fully written.
                            sWriting = sCreatedFile;
                            using (var fileStream = File.Create(sCreatedFile))
                            {
                                zReader.WriteEntryTo(fileStream);
                                sWriting = null;
                                // Добавили характеристики в список файлов
                                dataExchange.saExtractedFilesList.Add(new 
                                    CFileData(
                                        sCreatedFile, 
                                        zReader.Entry.Size,
                                        mw: dataExchange.mw.Clone()));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                RC rc1 = RC.ExtractionFailed;
                // An exact type match, so only this exception type counts as a password error.
                if (ex.GetType() == typeof(CryptographicException))
                {
                    rc1 = RC.AttachmentPasswordRequired;
                    // Deletes the files written by this try and removes them from the list, so the
                    // next password starts again from nFirst.
                    dataExchange.saExtractedFilesList.GetRange(nFirst, dataExchange.saExtractedFilesList.Count - nFirst).ForEach(f => f.m_sFileName.DeleteFile());
                    dataExchange.saExtractedFilesList.RemoveRange(nFirst, dataExchange.saExtractedFilesList.Count - nFirst);
                }
                // For other errors, files extracted before the failure stay on disk and in the
                // list.
                sWriting?.DeleteFile();
                LogException(ex, dataExchange.sFile);
                return rc1;
            }

            return RC.Ok;
        }

        /// <summary>
        /// Both paths are made absolute and the base gets a trailing separator, so "C:\out2\a" is
        /// not taken as inside "C:\out". The comparison ignores case, and an empty folder means the
        /// current directory.
        /// </summary>
        private static bool IsPathInsideFolder(string sFolder, string sPath)
        {
            string sBase = Path.GetFullPath(string.IsNullOrEmpty(sFolder) ? "." : sFolder);
            if (!sBase.EndsWith(Path.DirectorySeparatorChar.ToString()))
            { sBase += Path.DirectorySeparatorChar; }
            return Path.GetFullPath(sPath).StartsWith(sBase, StringComparison.OrdinalIgnoreCase);
        }

        private RC ProcessFile(CDataExchange dataExchange, Func<IReader, CDataExchange, RC> fpf)
        {
            // Returned as is if opening the file throws before any password is tried.
            RC ret = RC.UnknownError;
            IArchive zFile = null;
            IReader zReader = null;
            try
            {
                m_cbData = new CDataCallback();
                m_cbData.grains.Add(   // Подсчёт прогресса определяем здесь, с последующим учётом в рамках цикла foreach
                        new CDataCallback.CGrain
                        {
                            pid = EProcID.ExtractEmbeddedFiles,
                            duration = 1.0m
                        });

                using (FileStream fStrm = File.OpenRead(dataExchange.sFile))
                {
                    // Opening checks no password: each one is tried by reading the archive from its
                    // start, and the first result that is not a password error ends the loop.
                    foreach (var arcpwd in dataExchange.saPassword.IsNullOrEmpty() ? new HashSet<string> { "" } : dataExchange.saPassword)
                    {
                        // Disposes the previous try's objects, and the stream is rewound so every
                        // password reads from the archive's start.
                        zReader?.Dispose();
                        zFile?.Dispose();
                        fStrm.Position = 0;
                        ret = OpenArcReader(fStrm, arcpwd, ref zFile, ref zReader);
                        if (RC.Ok != ret)
                        {
                            return ret;
                        }
                        ret = fpf(zReader, dataExchange);
                        // If every password ends in a password error, that code is what the method
                        // returns.
                        if ((RC.AttachmentPasswordRequired) != ret)
                        {
                            break;
                        }
                        // ret == RC.AttachmentPasswordRequired случается, в частности, при перебоько паролей на дырявых рарках
                    }
                }
            }
            catch (Exception ex)
            {
                LogException(ex, dataExchange.sFile);
            }
            finally
            {
                // Runs on every return, including the early one after a failed open.
                zFile?.Dispose();
                zReader?.Dispose();
            }

            return ret;
        }

        /// <summary>
        /// Коллекционирует внедрённые в архив файлы с характеристиками
        /// </summary>
        /// <param name="dataExchange"></param>
        public override RC GetEmbeddedFilesList(ref GetInfo_DataExchange dataExchange, CLoadingSettings ls)
        {
            loadingSettings = ls;
            // The cast matches the routine to its data type; the ref argument itself is never
            // reassigned.
            return ProcessFile(dataExchange, (a, b)=>this.GetEmbeddedFilesListInternal(a, (GetInfo_DataExchange)b));
        }

        /// <summary>
        /// Экстрактит внедрённые в архив файлы
        /// </summary>
        /// <param name="dataExchange"></param>
        public override RC ExtractEmbeddedFiles(ref Extract_DataExchange dataExchange, CLoadingSettings ls)
        {
            loadingSettings = ls;
            return ProcessFile(dataExchange, (a, b) => this.ExtractEmbeddedFilesInternal(a, (Extract_DataExchange)b));
        }

        /// <summary>
        /// Заполняет CHelperInfo списком поддерживаемых типов файлов и режимов получения информации
        /// </summary>
        /// <param name="appInfo"></param>
        /// <param name="dataExchange"></param>
        /// <param name="ls"></param>
        /// <returns></returns>
        public override RC FillHelperInfo(AppsInfo appInfo, CHelperInfo dataExchange, CLoadingSettings ls)
        {
            // Only None and ExtractEmbeddedFiles are answered, with five archive types and the
            // list mode; every other procedure gets ArgumentIsNotInitialized.
            switch (dataExchange.procedureID)
            {
                case EProcID.None:
                case EProcID.ExtractEmbeddedFiles:
                    dataExchange.srcFilesList = new List<EFileType>() { EFileType.SevenZip, EFileType.Rar, EFileType.Zip, EFileType.Tar , EFileType.GZip };                    
                    dataExchange.getInfoMode = new List<EGetInfoMode>() { EGetInfoMode.GetEmbeddedFilesList };
                    return RC.Ok;
                default:
                    return RC.ArgumentIsNotInitialized;
            }
        }
    }
}

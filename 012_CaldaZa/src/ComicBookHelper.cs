/*
 * Handles one comic-book archive per ConvertFile call. ProcessFile extracts the archive into a
 * fresh temporary folder, runs ConvertFileInternal over the extracted files, then deletes the
 * folder. The folder path lives in tempFolder, which OpenFile, ConvertFileInternal, CloseDoc and
 * Dispose share, so the conversion must run between OpenFile and CloseDoc. ConvertFileInternal
 * picks the output branch by the exact runtime type of the save settings and adds each written
 * file to the exchange's output list.
 */
using System;
using System.IO;
using Utils;

using static CaldaZa.ITaskProc;
using GPInterfaceNET;
using TaskProcessor.Communicator;
using System.Linq;

namespace CaldaZa
{
    /// <summary>
    /// Converts CBR/CBZ archives by extracting them to a temporary folder and joining every raster
    /// image, in sorted path order, into one TIFF or PDF, or writing one PNG or JPEG file a page.
    /// </summary>
    class ComicBookHelper : CHelperBase
    {
        /// <summary>
        /// Path of the current extraction folder. It is null before the first conversion and after
        /// CloseDoc or Dispose.
        /// </summary>
        private string tempFolder;
        bool m_bInitialized;

        private void SetPdfiumLicense()
        {
            LogMethodEntry();
            PDFiumCommon.SetLicense(m_logFilepath);
        }

        public ComicBookHelper(string helperFolder, CGlobalSettings gs, CPrintersAbilities pa)
        {
            InitHelperBase(GetType().Name, helperFolder, gs, pa);
        }

        public override void Dispose()
        {
            // Also deletes a folder left behind when ProcessFile returned early after a failed
            // extraction, since that path skips CloseDoc.
            FSExtensions.DeleteFolder(tempFolder);
            tempFolder = null;
        }

        private RC ConvertFileInternal(Convert_DataExchange dataExchange)
        {
            LogMethodEntry();

            RC rc = RC.WriteToFileFailed;

            string sOutExt = dataExchange.SaveSettings.GetFileExt();

            if (sOutExt == null)
            {
                return RC.CannotDefineExtensionByFileFormat;
            }

            CSaveSettings settings = (CSaveSettings)dataExchange.SaveSettings;

            PathGeneratorInfo i = new PathGeneratorInfo(settings.nOverwriteExistingFile, dataExchange.sFile, sOutExt, 0, settings.sOutFolder);

            // PNG and JPEG files are named a page each (below): this name is the TIFF's or the PDF's
            bool bFilePerPage = settings is CPNGSaveSettings || settings is CJPEGSaveSettings;
            string sOutFilepath = null;
            // For TIFF and PDF, one output path is made up front. When GenerateFilePath returns
            // false, that path is listed with length 0 and nothing is converted. Per-page formats
            // skip this step and make a path for each page instead.
            if (!bFilePerPage && !Common.GenerateFilePath(i, m_logFilepath, dataExchange.mw, ref sOutFilepath))
            {
                dataExchange.saOutFilesList.Add(new CFileData(sOutFilepath, 0, new DateTime(), dataExchange.mw.Clone()));
                return RC.Ok;
            }

            try
            {
                var files =
                    LongDirectory.GetFiles(tempFolder, "*.*", SearchOption.AllDirectories, null,
                        filepath =>
                        {
                            FileType ft = default;
                            // Only entries whose detected type is raster are kept, so other files
                            // in the archive are ignored. A file whose type cannot be detected is
                            // dropped.
                            if (m_FileInfo.GetFileType(filepath, ref ft) == RC.Ok && ft.IsRaster())
                                return true;
                            return false;
                        });
                if (files.IsNullOrEmpty())
                {
                    ErrorLog("No raster files found in: \"" + dataExchange.sFile + "\"");
                    return RC.NothingToConvert;
                }

                // Ordering compares full path strings, so page order follows the text order of
                // folder and file names, for example p01.jpg before p02.jpg.
                files.Sort();

                Type exchType = dataExchange.SaveSettings.GetType();
                // The pages of the page range, for the TIFF and the per-page images (TaskLauncher applies it to a PDF)
                var pages = Common.GetPagesListFromRanges(files.Count, settings.sPageRange, settings.bReverseOrder, settings.nPageRangeSelection);

                if (exchType == typeof(CTIFFSaveSettings))
                {
                    if (pages.IsNullOrEmpty())
                        return RC.IllegalPageRange;
                    // Page numbers are 1-based. With sorted files a.jpg, b.png and c.jpg, page 2
                    // reads files[1], which is b.png.
                    foreach (string sFilename in pages.Select(nPage => files[nPage - 1]))
                    {
                        using var gimg = new GPImageWrapper();
                        gimg.Create();

                        rc = gimg.LoadFromFile(sFilename);
                        if (rc != RC.Ok)
                        {
                            ErrorLog("Read page \"" + sFilename + "\" failed: " + rc.GetDescription());
                            return rc;
                        }

                        FileType ft = default;
                        m_FileInfo.GetFileType(sFilename, ref ft);

                        IniFile iniFile = new IniFile();
                        iniFile.SetString("Image", "OutFilepath", sOutFilepath);
                        iniFile.SetInt("Image", "PictureFormat", (int)Utils.FileType.Tiff);
                        iniFile.SetInt("Image", "PixelType", (int)Utils.Gfx.PixelType.PT_RGB);
                        // JPEG sources keep JPEG compression inside the TIFF, and every other
                        // raster type is stored with Flate.
                        if (ft == FileType.JPEG)
                            iniFile.SetInt("Image", "TiffCompression", (int)Utils.Gfx.TiffCompression.Jpeg);
                        else
                            iniFile.SetInt("Image", "TiffCompression", (int)Utils.Gfx.TiffCompression.Flate);
                        // Appending makes each page a new frame of the same TIFF file instead of
                        // replacing it.
                        iniFile.SetBool("Image", "Append", true);
                        rc = gimg.SaveToFile(iniFile);
                        if (rc != RC.Ok)
                        {
                            ErrorLog("Save to \"" + sOutFilepath + "\" failed: " + rc.GetDescription());
                            return rc;
                        }
                    }

                    dataExchange.saOutFilesList.Add(new CFileData(sOutFilepath, FileTools.GetFileLength(sOutFilepath), new DateTime(), dataExchange.mw.Clone()));
                    rc = RC.Ok;
                }
                else if (exchType == typeof(CPDFSaveSettings))
                {
                    SetPdfiumLicense();
                    using (var pdfDoc = Patagames.Pdf.Net.PdfDocument.CreateNew(new Patagames.Pdf.Net.PdfForms()))
                    {
                        // JPEG quality from the loading settings, which is passed only to the JPEG
                        // conversion.
                        int quality = (int)loadingSettings.GetValue("PDF.LoadImageAsJPEGQuality");
                        CPDFSaveSettings settings2 = (CPDFSaveSettings)settings;
                        string password = settings2.sDstPassword;
                        foreach (string sFilename in files)
                        {
                            Patagames.Pdf.Net.PdfDocument imageDoc = null;
                            FileType ft = default;
                            m_FileInfo.GetFileType(sFilename, ref ft);
                            // JPEG files and other raster files go through different converters,
                            // and each one produces a separate temporary PdfDocument in imageDoc.
                            if (ft == FileType.JPEG)
                                rc = PDFiumImageHelper.Image2PDF(sFilename, ref imageDoc,
                                    Utils.FileFormat.PDF.FileVersion.v17, m_helperFolder, m_logFilepath,
                                    dataExchange.mw.Clone(), null, quality);
                            else
                                rc = PDFiumHelper.ImageToPDF(sFilename, true, loadingSettings, FileTools.GetFileExt(sFilename).ToLower(), ref imageDoc, null,
                                    m_logFilepath, null, null, m_helperFolder, dataExchange.mw.Clone());
                            // A page that fails to convert is not imported. Inserting at
                            // Pages.Count appends after the pages already added, which keeps the
                            // sorted order.
                            if (rc == RC.Ok)
                                pdfDoc.Pages.ImportPages(imageDoc, null, pdfDoc.Pages.Count);
                            imageDoc?.Dispose();
                        }
                        // The save result becomes the method's result, and the file is listed only
                        // when the save returns Ok.
                        rc = PDFiumHelper.SavePDFFile(pdfDoc, sOutFilepath, settings2, m_helperFolder, password, m_logFilepath);
                        if (rc == RC.Ok)
                            dataExchange.saOutFilesList.Add(new CFileData(sOutFilepath,
                                FileTools.GetFileLength(sOutFilepath), new DateTime(), dataExchange.mw.Clone()));
                    }
                }
                else if (bFilePerPage)
                {
                    // One image file a page of the page range, named as the other per-page image outputs.
                    if (pages.IsNullOrEmpty())
                        return RC.IllegalPageRange;
                    // PNG settings carry their format options in ps and JPEG settings carry them
                    // in js. Both are read through FormatSaveSettings.
                    FormatSaveSettings fs = settings is CPNGSaveSettings png ? png.ps : ((CJPEGSaveSettings)settings).js;
                    foreach (int nPage in pages)
                    {
                        string sPageFilepath = null;
                        // Each page gets its own path from its page number and the total file
                        // count. When GenerateFilePath returns false, that path is listed with
                        // length 0 and the page is skipped.
                        if (!Common.GenerateFilePath(new PathGeneratorInfo(settings.nOverwriteExistingFile, dataExchange.sFile, sOutExt, nPage, settings.sOutFolder, files.Count),
                            m_logFilepath, dataExchange.mw, ref sPageFilepath))
                        {
                            dataExchange.saOutFilesList.Add(new CFileData(sPageFilepath, 0, new DateTime(), dataExchange.mw.Clone()));
                            continue;
                        }
                        using var gimg = new GPImageWrapper();
                        gimg.Create();
                        rc = gimg.LoadFromFile(files[nPage - 1]);
                        if (rc == RC.Ok)
                        {
                            IniFile iniFile = new IniFile();
                            iniFile.SetString("Image", "OutFilepath", sPageFilepath);
                            iniFile.SetInt("Image", "PictureFormat", exchType == typeof(CPNGSaveSettings) ? (int)Utils.FileType.Png : (int)Utils.FileType.Jpeg);
                            iniFile.SetInt("Image", "PixelType", (int)fs.PixelType);
                            // Quality is set only for JPEG options, so PNG output uses just the
                            // format and pixel type.
                            if (fs is Jpeg_SaveSettings js)
                                iniFile.SetInt("Image", "JpegQuality", js.Quality);
                            rc = gimg.SaveToFile(iniFile);
                        }
                        // The first page that fails to load or save ends the call with its code,
                        // and files already written stay in the output list.
                        if (rc != RC.Ok)
                        {
                            ErrorLog("Page \"" + files[nPage - 1] + "\" to \"" + sPageFilepath + "\" failed: " + rc.GetDescription());
                            return rc;
                        }
                        dataExchange.saOutFilesList.Add(new CFileData(sPageFilepath, FileTools.GetFileLength(sPageFilepath), new DateTime(), dataExchange.mw.Clone()));
                    }
                }
                else
                {
                    return RC.ToolCannotProcessFilesOfSuchFormat;
                }
            }
            catch (Exception e)
            {
                LogException(e, dataExchange.sFile);
                return RC.UnknownError;
            }

            return rc;
        }

        private RC OpenFile(string sFile)
        {
            RC rc;

            try
            {
                // Each call gets a new unique folder under the configured temporary path.
                tempFolder = FSExtensions.GetUniqueFolder(CTaskProc.taskProc.m_DIHelper.m_gs.m_sTempFolderPath, "CBZ");
                rc = Archive.ExtractAll(sFile, tempFolder, out string err);
                if (rc != RC.Ok)
                    ErrorLog(err);
            }
            catch (Exception ex)
            {
                LogException(ex, sFile);
                // Any exception during folder creation or extraction is reported as
                // DecompressionError. A non-Ok result from ExtractAll is logged and returned as
                // is.
                return RC.DecompressionError;
            }

            return rc;
        }

        private void CloseDoc()
        {
            FSExtensions.DeleteFolder(tempFolder);
            tempFolder = null;
        }

        private RC ProcessFile(CDataExchange dataExchange, Func<CDataExchange, RC> fpf)
        {

            RC rc = RC.WriteToFileFailed;

            // When extraction fails, the folder is not deleted here; Dispose removes it later.
            rc = OpenFile(dataExchange.sFile);
            if (rc != RC.Ok)
            {
                return rc;
            }

            rc = fpf(dataExchange);

            // Deletes the extracted files whatever result the conversion returned.
            CloseDoc();

            return rc;

        }

        public override RC ConvertFile(ref Convert_DataExchange dataExchange, CLoadingSettings ls)
        {

            loadingSettings = ls;

            // The lambda casts back to Convert_DataExchange because ProcessFile works on the base
            // CDataExchange type.
            return ProcessFile(dataExchange, a => ConvertFileInternal((Convert_DataExchange)a));
        }

        public override RC FillHelperInfo(AppsInfo appInfo, CHelperInfo dataExchange, CLoadingSettings ls)
        {
            switch (dataExchange.procedureID)
            {
                case EProcID.ConvertFile:
                    dataExchange.srcFilesList = new System.Collections.Generic.List<EFileType>(2) { EFileType.Cbr, EFileType.Cbz };
                    dataExchange.dstFilesList =
                        new System.Collections.Generic.List<EFileType>(4) { EFileType.Jpeg, EFileType.Png, EFileType.Tiff, EFileType.Pdf };
                    return RC.Ok;
            }
            // Any procedure ID other than ConvertFile is reported as not provided.
            return RC.ToolDoesNotProvideThisProcedure;
        }
    }
}

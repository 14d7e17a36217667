/*
 * Lists, extracts, removes and adds PDF file attachments held by a CAsposePDFDOCHolder. Listing
 * and extraction both walk the document-level embedded files first and then every file attachment
 * annotation page by page, so both see attachments in the same order. Extraction writes each
 * accepted attachment to a unique path in the output folder through SaveToFile and records it in
 * saExtractedFilesList. EditExistingAttachments and AttachFiles only touch the document-level
 * EmbeddedFiles collection.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Utils;
using static CaldaZa.ITaskProc;
using TaskProcessor.Communicator;

namespace CaldaZa
{
    class AsposePDFAttachments
    {
        public static RC GetEmbeddedFilesListInternal(CAsposePDFDOCHolder myDoc, GetInfo_DataExchange dataExchange)
        {
            // The list is replaced on each call, and both loops share one counter. Two
            // document-level files and one annotation file get indexes 1, 2 and 3.
            dataExchange.saEmbeddedFilesList = new List<CFileData>();
            int index = 0;

            // 1. Retrieve files attached at the document-level catalog (Portfolio mode)
            foreach (var efm in myDoc.m_PdfDoc.EmbeddedFiles)
            {
                index++;
                dataExchange.saEmbeddedFilesList.Add(new CFileData(
                    efm.Name,
                    efm.Contents.Length,
                    efm.Params.ModDate,
                    dataExchange.mw.Clone(),
                    index
                ));
            }

            // 2. Traverse pages to locate inline annotation-level file attachments
            foreach (var pg in myDoc.m_PdfDoc.Pages)
            {
                foreach (var annot in pg.Annotations)
                {
                    if (annot is Aspose.Pdf.Annotations.FileAttachmentAnnotation fa)
                    {
                        index++;
                        var efm = fa.File;
                        dataExchange.saEmbeddedFilesList.Add(new CFileData(
                            efm.Name,
                            efm.Contents.Length,
                            efm.Params.ModDate,
                            dataExchange.mw.Clone(),
                            index
                        ));
                    }
                }
            }

            return RC.eSuccess;
        }

        private static void SaveToFile(Aspose.Pdf.FileSpecification fs, Extract_DataExchange dataExchange, int nFileIndex)
        {
            // Specifications without a name are skipped silently, and so are names rejected by the
            // include and exclude masks below.
            if (fs == null || fs.Name.IsNullOrEmpty())
            {
                return;
            }

            // Apply extraction masks filtering using system common utilities
            if (!Common.CheckFileByMasks(fs.Name, dataExchange.saAttachmentFilesIncludeMasks, dataExchange.saAttachmentFilesExcludeMasks))
            {
                return;
            }

            string sName = FileTools.GetFileName(fs.Name);
            string sExt = FileTools.GetFileExt(fs.Name);
            if (sExt == null)
            {
                sExt = "";
            }

            // The extracted name is built from the attachment name and extension using the data
            // exchange settings. It is then made unique in sOutFolder so that existing files are
            // not overwritten.
            string sNewName = Common.СreateTheNameOfExtractedFile((CDataExchange)dataExchange, sName + sExt);
            string sFilePath = FileTools.CombinePath(dataExchange.sOutFolder, sNewName);
            string uniqueFilePath = FileTools.CreateUnicueFileName(ref sFilePath);

            // Extract stream buffer explicitly to byte arrays
            byte[] contents = new byte[fs.Contents.Length];
            // Read is repeated until the buffer is full or the stream ends.
            int nRead = 0;
            while (nRead < contents.Length)
            {
                int n = fs.Contents.Read(contents, nRead, contents.Length - nRead);
                if (n <= 0)
                {
                    break;
                }
                nRead += n;
            }

            File.WriteAllBytes(uniqueFilePath, contents);

            // The recorded size is the stream length, and the macros wrapper is cloned so each
            // record keeps its own copy.
            dataExchange.saExtractedFilesList.Add(new CFileData(
                uniqueFilePath,
                fs.Contents.Length,
                fs.Params.ModDate,
                dataExchange.mw.Clone(),
                nFileIndex
            ));
        }

        public static RC ExtractEmbeddedFilesInternal(CAsposePDFDOCHolder myDoc, Extract_DataExchange dataExchange, CLoadingSettings ls)
        {
            // The setting is lowercased, so "Index" and "INDEX" also turn on numbering.
            string sSort = (string)ls.GetValue("PDF.PortfolioFilesSorting");
            if (!sSort.IsNullOrEmpty())
            {
                sSort = sSort.ToLower();
            }

            // With sorting "index", saved files are numbered 1, 2, 3 in walk order. With any other
            // value, or no setting, every file gets index 0.
            int index = 0; // Current global index counter for macros

            // 1. Collect and save files attached at the document-level catalog (Portfolio mode)
            foreach (var efm in myDoc.m_PdfDoc.EmbeddedFiles)
            {
                if (sSort == "index")
                {
                    ++index;
                }

                SaveToFile(efm, dataExchange, index);
            }

            // 2. Traverse pages to locate inline annotation-level file attachments
            foreach (var pg in myDoc.m_PdfDoc.Pages)
            {
                foreach (var annot in pg.Annotations)
                {
                    if (annot is Aspose.Pdf.Annotations.FileAttachmentAnnotation fa)
                    {
                        if (sSort == "index")
                        {
                            ++index;
                        }

                        SaveToFile(fa.File, dataExchange, index);
                    }
                }
            }

            return RC.eSuccess;
        }

        public static RC EditExistingAttachments(CAsposePDFDOCHolder myDoc, Tp_WhatToDoWithExistingAttachments whatToDoWithExistingAttachments, string sLogFilePath)
        {
            Logging.SpannedMsgToLog(sLogFilePath, "AsposePDFAttachments.EditExistingAttachments() entry");

            // A null document or action gives eFail, and a document without an embedded files
            // collection gives eNoAttachedFile.
            if (myDoc == null || myDoc.m_PdfDoc == null || whatToDoWithExistingAttachments == null)
            {
                return RC.eFail;
            }

            if (myDoc.m_PdfDoc.EmbeddedFiles == null)
            {
                return RC.eNoAttachedFile;
            }

            if (whatToDoWithExistingAttachments.action == Tp_WhatToDoWithExistingAttachments.Action.keep)
            {
                return RC.eSuccess;
            }

            // Delete clears only the document-level collection; attachment annotations on pages
            // are left in place. Any action other than keep or remove returns eSuccess without
            // changes.
            if (whatToDoWithExistingAttachments.action == Tp_WhatToDoWithExistingAttachments.Action.remove)
            {
                myDoc.m_PdfDoc.EmbeddedFiles.Delete();
                return RC.eSuccess;
            }

            return RC.eSuccess;
        }

        public static RC AttachFiles(CAsposePDFDOCHolder myDoc, List<Tp_FileForAttachmentData> filesDataList, string sLogFilePath)
        {
            Logging.SpannedMsgToLog(sLogFilePath, "AsposePDFAttachments.AttachFiles() entry");

            if (myDoc == null || myDoc.m_PdfDoc == null || myDoc.m_PdfDoc.EmbeddedFiles == null || filesDataList == null)
            {
                return RC.eFail;
            }

            // An empty list is reported with its own code, separate from the eFail given for a
            // null one.
            if (filesDataList.Count == 0)
            {
                return RC.eNoFilesToAttach;
            }

            foreach (Tp_FileForAttachmentData fileData in filesDataList)
            {
                // Paths that are empty or do not exist are skipped, so the method still returns
                // eSuccess when none of the files could be attached.
                if (!string.IsNullOrEmpty(fileData.filePath) && File.Exists(fileData.filePath))
                {
                    FileInfo fileInfo = new FileInfo(fileData.filePath);
                    string fileName = FileTools.GetFileNameExt(fileData.filePath);
                    byte[] fileBytes = File.ReadAllBytes(fileData.filePath);

                    // Create a memory stream from the file bytes
                    MemoryStream stream = new MemoryStream(fileBytes);

                    // Create a FileSpecification object and attach it to the EmbeddedFiles collection
                    myDoc.m_PdfDoc.EmbeddedFiles.Add(new Aspose.Pdf.FileSpecification(stream, fileName));
                }
            }

            return RC.eSuccess;
        }
    }
}

/*
 * Embeds files from disk into a PDF document as attachments, and can empty its list of existing
 * attachments, by editing the PDF object tree through Pdfium dictionary, array and indirect-object
 * types. AttachFiles walks from the document root to Names, then EmbeddedFiles, then its Names
 * array, creating any missing level. For each readable file it appends a name string and an
 * indirect file specification. EditExistingAttachments follows the same path without creating
 * anything and clears that array when the requested action is complete removal. Both private
 * helpers return null for a null parent, so a missing level carries through the whole lookup
 * chain.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Patagames.Pdf.Net;
using Patagames.Pdf.Net.BasicTypes;
using TaskProcessor;
using TaskProcessor.Communicator;
using Utils;


namespace CaldaZa
{
    public class PdfiumAttachment
    {
        /// <summary>
        /// Returns null when the parent is null, or when the key is absent and creation is not
        /// requested. A created dictionary is registered as an indirect object of the document and
        /// stored in the parent by reference. It is then read back through the parent, so the
        /// caller gets the entry the parent actually holds.
        /// </summary>
        private static PdfTypeDictionary GetDict(PdfDocument pdfiumDoc, PdfTypeDictionary parendDict, string sKey, bool bCreateIfNotExist)
        {
            if (parendDict == null)
            {
                return null;
            }

            if (parendDict.ContainsKey(sKey))
            {
                return parendDict[sKey].As<PdfTypeDictionary>();
            }
            else
            {
                if (false == bCreateIfNotExist)
                {
                    return null;
                }
                else
                {
                    PdfIndirectList pdfIndirList = PdfIndirectList.FromPdfDocument(pdfiumDoc);

                    PdfTypeDictionary oNewDict = PdfTypeDictionary.Create();
                    pdfIndirList.Add(oNewDict);
                    parendDict.SetIndirectAt(sKey, pdfIndirList, oNewDict);
                    return parendDict[sKey].As<PdfTypeDictionary>();
                }
            }
        }

        /// <summary>
        /// The parent is dynamic and only needs ContainsKey, an indexer and Add; callers here pass
        /// a PdfTypeDictionary or null. Unlike GetDict, a created array is stored directly inside
        /// the parent rather than as an indirect object.
        /// </summary>
        private static PdfTypeArray GetArray(dynamic parent, string sKey, bool bCreateIfNotExist)
        {
            if (null == parent)
                return null;

            if (parent.ContainsKey(sKey))
            {
                return parent[sKey].As<PdfTypeArray>();
            }
            else
            {
                if (false == bCreateIfNotExist)
                {
                    return null;
                }
                else
                {
                    parent.Add(sKey, PdfTypeArray.Create());
                    return parent[sKey].As<PdfTypeArray>();
                }
            }
        }

        /// <summary>
        /// Returns false only for a null document or list, and an empty list succeeds without
        /// touching the document. Files with an empty path or that don't exist are skipped
        /// silently, so true does not mean every file was attached.
        /// </summary>
        public static bool AttachFiles(
            PdfDocument pdfiumDoc,
            List<Tp_FileForAttachmentData> filesDataList,
            string sLogFilePath)
        {
            Logging.SpannedMsgToLog(sLogFilePath, "PdfiumAttachment.AttachFiles() entry");

            if (null == pdfiumDoc || null == filesDataList)
                return false;

            if (0 == filesDataList.Count)
                return true;

            PdfTypeDictionary names = GetDict(pdfiumDoc, pdfiumDoc.Root, "Names", true);

            // Because creation is requested at every level, a document without attachments gets
            // the Names, EmbeddedFiles and Names chain built here before any file is read.
            PdfTypeArray oEmbeddedFilesNames = GetArray(GetDict(pdfiumDoc, names, "EmbeddedFiles", true), "Names", true);

            foreach (Tp_FileForAttachmentData oFileData in filesDataList)
            {
                if (true == string.IsNullOrEmpty(oFileData.filePath) ||
                    false == File.Exists(oFileData.filePath))
                    continue;

                FileInfo oFileInfo = new FileInfo(oFileData.filePath);
                string sFileNameExt = FileTools.GetFileNameExt(oFileData.filePath);

                byte[] oAttachmentData = File.ReadAllBytes(oFileData.filePath);

                PdfTypeDictionary oEmbeddFileStreamDict = PdfTypeDictionary.Create();
                // Size is the byte length of the data as read; for example, a 2048-byte file gives
                // Size 2048.
                oEmbeddFileStreamDict.Add("Size", PdfTypeNumber.Create(oAttachmentData.Length));

                string sTimeStamp = null;
                string sCreationTimeStamp = null;

                // Both timestamps come from LastWriteTime, so ModDate and CreationDate always
                // carry the same value.
                PDFHelper.TryConvertDateTime2PdfDateTime(oFileInfo.LastWriteTime, out sTimeStamp);
                PDFHelper.TryConvertDateTime2PdfDateTime(oFileInfo.LastWriteTime, out sCreationTimeStamp);

                oEmbeddFileStreamDict.Add("ModDate", PdfTypeString.Create(sTimeStamp, false, false));
                oEmbeddFileStreamDict.Add("CreationDate", PdfTypeString.Create(sCreationTimeStamp, false, false));

                PdfTypeDictionary oEmbeddFileStreamParamDict = PdfTypeDictionary.Create();
                oEmbeddFileStreamParamDict.Add("Params", oEmbeddFileStreamDict);
                // The Params dictionary together with Type EmbeddedFile becomes the stream's own
                // dictionary, and Init pairs it with the raw file bytes.
                oEmbeddFileStreamParamDict.Add("Type", PdfTypeName.Create("EmbeddedFile"));

                PdfTypeStream oEmbeddFileStream = PdfTypeStream.Create();
                oEmbeddFileStream.Init(oAttachmentData, oEmbeddFileStreamParamDict);

                PdfIndirectList pdfIndirList = PdfIndirectList.FromPdfDocument(pdfiumDoc);
                // The stream is added as an indirect object so the EF dictionary can refer to it
                // by this index under key F.
                int iStreamIndex = pdfIndirList.Add(oEmbeddFileStream);

                PdfTypeDictionary oStreamDict = PdfTypeDictionary.Create();
                oStreamDict.SetIndirectAt("F", pdfIndirList, iStreamIndex);

                PdfTypeDictionary oAttachmentFileProps = PdfTypeDictionary.Create();

                if (false == string.IsNullOrEmpty(oFileData.fileDescription))
                    oAttachmentFileProps.Add("Desc", PdfTypeString.Create(oFileData.fileDescription, false, false));

                if (false == string.IsNullOrEmpty(oFileData.AFRelationship))
                    oAttachmentFileProps.Add("AFRelationship", PdfTypeName.Create(oFileData.AFRelationship));

                oAttachmentFileProps.Add("EF", oStreamDict);
                oAttachmentFileProps.Add("F", PdfTypeString.Create(sFileNameExt, false, false));
                oAttachmentFileProps.Add("Type", PdfTypeName.Create("Filespec"));
                oAttachmentFileProps.Add("UF", PdfTypeString.Create(sFileNameExt, true, false));

                PdfIndirectList oPdfIndirList = PdfIndirectList.FromPdfDocument(pdfiumDoc);
                int iPdfIndirectListIndex = oPdfIndirList.Add(oAttachmentFileProps);

                // The name tree array alternates a name string with a file specification
                // reference, so each attachment adds exactly two entries in that order. A file
                // name that is already listed is appended again without any check.
                oEmbeddedFilesNames.Add(PdfTypeString.Create(sFileNameExt, false, false));
                oEmbeddedFilesNames.AddIndirect(oPdfIndirList, iPdfIndirectListIndex);
            }

            return true;
        }

        /// <summary>
        /// Looks up the attachment array without creating any level, so a document with no
        /// attachments is left unchanged and reported as success. Returns false only for null
        /// arguments.
        /// </summary>
        public static bool EditExistingAttachments(
            PdfDocument pdfiumDoc,
            Tp_WhatToDoWithExistingAttachments whatToDoWithExistingAttachments,
            string sLogFilePath)
        {
            Logging.SpannedMsgToLog(sLogFilePath, 
                "PdfiumAttachment.EditExistingAttachments() entry");

            if (null == pdfiumDoc ||
                 null == whatToDoWithExistingAttachments)
            {
                return false;
            }

            PdfTypeDictionary names = GetDict(pdfiumDoc, pdfiumDoc.Root, "Names", false);

            PdfTypeArray oEmbeddedFilesNames = GetArray(GetDict(pdfiumDoc, names, "EmbeddedFiles", false), "Names", false);

            if (null == oEmbeddedFilesNames)
            {
                /* not existing attachmennts, nothing to do */
                return true;
            }

            if (Tp_WhatToDoWithExistingAttachments.Action.Leave == whatToDoWithExistingAttachments.action)
            {
                /* no action required */
                return true;
            }
            else if (Tp_WhatToDoWithExistingAttachments.Action.CompletlyRemove == whatToDoWithExistingAttachments.action)
            {
                // This removes only the name-to-filespec entries from the array; this method does
                // not delete the file specification or stream objects themselves.
                oEmbeddedFilesNames.Clear();

                return true;
            }
            else
            {
                // Any other action value is accepted and returns true without changing the
                // document.
                return true;
            }
        }

    }
}

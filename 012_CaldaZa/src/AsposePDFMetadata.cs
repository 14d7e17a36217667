/*
 * Reads and writes the standard PDF document-information entries through Aspose.Pdf's
 * DocumentInfo. GetFileMetadataInternal copies nine known entries into a single FileMetadataPdf
 * dictionary, keyed by their "PDF."-prefixed names. ChangeMetadata applies key/value pairs from
 * the save settings. Both pass keys through TrimStart with "PDF." so the same names serve reading
 * and writing.
 */
using System;
using System.Collections.Generic;
using Utils;


using Aspose.Pdf;
using Aspose.Pdf.Text;

namespace CaldaZa
{
    class AsposePDFMetadata
    {
        /// <summary>
        /// Returns false when docInfo is null or any exception is thrown, true otherwise; an
        /// existing entry is overwritten, a missing one is added.
        /// </summary>
        private static bool TrySetProperty(DocumentInfo docInfo, string key, string value)
        {
            if (docInfo == null)
                return false;

            try
            {
                var optimizedKey = key.TrimStart(@"PDF.", true, StringComparison.OrdinalIgnoreCase);
                if (docInfo.ContainsKey(optimizedKey))
                {
                    docInfo[optimizedKey] = value;
                }
                else
                {
                    docInfo.Add(optimizedKey, value);
                }

                return true;
            }
            catch
            {
                
            }

            return false;
        }

        public static Utils.RC GetFileMetadataInternal(CAsposePDFDOCHolder myDoc, ITaskProc.GetInfo_DataExchange dataExchange)
        {
            DocumentInfo docInfo = new DocumentInfo(myDoc.m_PdfDoc);

            List<string> enabledProperties = new List<string>(9);
            enabledProperties.AddRange(new string[]
            {
                "PDF.Author",
                "PDF.CreationDate",
                "PDF.Creator",
                "PDF.Keywords",
                "PDF.ModificationDate",
                "PDF.Producer",
                "PDF.Subject",
                "PDF.Title",
                "PDF.Trapped",
            });

            // Replaces any earlier metadataList with exactly one element, which the loop below
            // casts and fills at index 0.
            dataExchange.metadataList = new List<ITaskProc.FileMetadataBase>()
            {
                new ITaskProc.FileMetadataPdf()
                {
                    info = new Dictionary<string, string>()
                }
            };

            foreach (var key in enabledProperties)
            {
                var optimizedKey = key.TrimStart(@"PDF.", true, StringComparison.OrdinalIgnoreCase);
                if (docInfo.ContainsKey(optimizedKey))
                {
                    string value = "";
                    // Output keys keep the original prefixed name, such as "PDF.Title"; entries
                    // absent from the document are simply skipped.
                    if (docInfo.TryGetValue(optimizedKey, out value))
                        ((ITaskProc.FileMetadataPdf)dataExchange.metadataList[0]).info.Add(key, value);
                }
            }

            return RC.RC_NO_ERROR;
        }

        public static Utils.RC ChangeMetadata(Aspose.Pdf.Document pdfDoc, ITaskProc.CPDFSaveSettings ss)
        {
            // With no settings or an empty metadata list the document is left untouched and
            // success is still reported.
            if(ss.ps == null || ss.ps.Metadata.IsNullOrEmpty())
                return RC.RC_NO_ERROR;

            DocumentInfo docInfo = new DocumentInfo(pdfDoc);

            foreach (var item in ss.ps.Metadata)
            {
                // The result of each TrySetProperty call is ignored, so one failing pair neither
                // stops the loop nor changes the returned code.
                AsposePDFMetadata.TrySetProperty(docInfo, item.Item1, item.Item2);
            }

            return Utils.RC.RC_NO_ERROR;
        }
    }
}

// Replaces Patagames Pdfium.Net SDK (the parts of PdfDocument.Save that PDFium's C API cannot do),
// written from the engine's callers, not from the maker's code. After PDFium has written the file,
// document information set by the engine, bookmarks it inserted and password protection are
// applied with the served package PDFsharp.
using System;
using System.Collections.Generic;
using System.IO;
using PdfSharp.Pdf.IO;
using SharpDoc = PdfSharp.Pdf.PdfDocument;
using SharpOutlines = PdfSharp.Pdf.PdfOutlineCollection;

namespace Patagames.Pdf.Net
{
    internal static class PdfSave
    {
        internal static byte[] PostProcess(byte[] pdf, Dictionary<string, string> info, PdfBookmarkCollections bookmarks,
            string userPassword, string ownerPassword)
        {
            bool newBookmarks = bookmarks != null && bookmarks.HasNew();
            bool secure = !string.IsNullOrEmpty(userPassword) || !string.IsNullOrEmpty(ownerPassword);
            if (info.Count == 0 && !newBookmarks && !secure)
                return pdf;

            SharpDoc doc;
            using (var input = new MemoryStream(pdf))
                doc = PdfReader.Open(input, PdfDocumentOpenMode.Modify);
            using (doc)
            {
                foreach (var kv in info)
                {
                    if (kv.Value == null) doc.Info.Elements.Remove("/" + kv.Key);
                    else doc.Info.Elements.SetString("/" + kv.Key, kv.Value);
                }
                if (newBookmarks)
                    AddNew(doc, doc.Outlines, bookmarks);
                if (secure)
                {
                    doc.SecuritySettings.UserPassword = userPassword ?? "";
                    doc.SecuritySettings.OwnerPassword = string.IsNullOrEmpty(ownerPassword) ? userPassword : ownerPassword;
                }
                using (var output = new MemoryStream())
                {
                    doc.Save(output, false);
                    return output.ToArray();
                }
            }
        }

        /// <summary>Outlines PDFium already wrote are matched by position; the others are added.</summary>
        static void AddNew(SharpDoc doc, SharpOutlines target, PdfBookmarkCollections source)
        {
            int nativeIndex = 0;
            foreach (var b in source)
            {
                PdfSharp.Pdf.PdfOutline outline;
                if (b.IsNative)
                {
                    if (nativeIndex >= target.Count) continue;
                    outline = target[nativeIndex++];
                }
                else
                {
                    int page = b.Destination?.PageIndex ?? -1;
                    if (page < 0 || page >= doc.PageCount) page = 0;
                    if (doc.PageCount == 0) continue;
                    outline = target.Add(b.Title ?? "", doc.Pages[page], false);
                }
                if (b.Childs.HasNew())
                    AddNew(doc, outline.Outlines, b.Childs);
            }
        }
    }
}

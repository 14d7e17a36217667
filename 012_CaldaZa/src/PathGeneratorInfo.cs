/*
 * Holds the values Common.GenerateFilePath uses to build an output path, with the extension and
 * the folder separators normalized once in the constructor.
 */
using System;
using Utils;

using static CaldaZa.ITaskProc;
using System.IO;

namespace CaldaZa
{
    public class PathGeneratorInfo
    {
        public PathGeneratorInfo(ExistingFileActions nOverwriteExistingFile = ExistingFileActions.CreateNewFile,
        string sSrcFilePath = "", string sDstFileExt = "", int nSrcPageNumber = 0, string sOutFolderPath = "", int nSrcPagesQty = 0, string sWorksheetName = "", string sBookmarkName = "")
        {
            this.m_nOverwriteExistingFile = nOverwriteExistingFile;
            this.m_sSrcFilePath = sSrcFilePath;
            // Leading dots are removed, so ".pdf" and "pdf" are both stored as "pdf".
            this.m_sDstFileExt = sDstFileExt.TrimStart(new char[] { '.' });
            // ComicBookHelper passes 0 for a whole-document output and the 1-based page number for
            // per-page outputs.
            this.m_nSrcPageNumber = nSrcPageNumber;
            // Forward slashes become the platform separator, so C:/out/x becomes C:\out\x on
            // Windows. A null folder stays null.
            this.m_sOutFolderPath = sOutFolderPath?.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
            this.m_nSrcPagesQty = nSrcPagesQty;
            this.m_sWorksheetName = sWorksheetName;
            this.m_sBookmarkName = sBookmarkName;
        }

        public ExistingFileActions m_nOverwriteExistingFile;
        public string m_sSrcFilePath = "";
        public string m_sDstFileExt = "";
        public int m_nSrcPageNumber = 0;
        public string m_sOutFolderPath = "";
        public int m_nSrcPagesQty = 0;
        public string m_sWorksheetName = "";
        public string m_sBookmarkName = "";
    }
}

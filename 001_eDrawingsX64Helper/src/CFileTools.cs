/*
 * Path and file helpers built on string slicing and System.IO. They split a path into directory,
 * name and extension, build a non-colliding output name of bounded length, and copy, move or
 * delete files while turning exceptions into a false result. CreateUnicueFileName chains the three
 * splitters, and MoveFile is CopyFile followed by DeleteFile.
 */
using System;
using System.Linq;
using System.IO;

class CFileTools
{
    /// <summary>
    /// Cap on the full length of a name built by CreateUnicueFileName, counting directory,
    /// separator, name, copy suffix and extension.
    /// </summary>
    const int m_nMaxPathLen = 218;
    char[] m_czReservedCharacters = @"\/:*?<>|""".ToCharArray();
    // -----------------------
    public string ClearFileName(string sSrcPath)
    {
        // Each reserved character becomes '_', so "a/b:c" gives "a_b_c"; backslash is in the set,
        // so a full path collapses into a single name.
        string sRet = sSrcPath;
        foreach (char c in m_czReservedCharacters)
            sRet = sRet.Replace(c, '_');
        return sRet;
    }
    // -----------------------
    public string GetFileExt(string sSrcPath)
    {
        // The result keeps the dot, so "x.tar.gz" gives ".gz"; with no dot LastIndexOf returns -1
        // and Substring throws.
        return sSrcPath.Substring(sSrcPath.LastIndexOf("."));
    }
    public string GetFileNameExt(string sSrcPath)
    {
        // Only backslash counts as a separator here; with none, LastIndexOf gives -1 and the whole
        // string is returned.
        return sSrcPath.Substring(sSrcPath.LastIndexOf(@"\") + 1);
    }
    // -----------------------
    public string GetFileName(string sSrcPath)
    {
        string sFileNameExt = GetFileNameExt(sSrcPath);
        return sFileNameExt.Substring(0, sFileNameExt.LastIndexOf("."));
    }
    // -----------------------
    public string GetFileDirectory(string sSrcPath)
    {
        string sPath = sSrcPath.ToLower();
        if (sPath.Length > "file:///".Length)
            if ("file:///" == sPath.Substring(0, "file:///".Length))
                sPath = sSrcPath.Substring("file:///".Length);
        sPath = sPath.Replace("/", @"\");
        int nLastSlashIdx = sPath.LastIndexOf(@"\");
        if (nLastSlashIdx <= 0) //-1 or 0 (unix paths)
            return sPath;
        return sPath.Substring(0, nLastSlashIdx);
    }
    // -----------------------
    public bool IsFileExists(string sSrcPath)
    {
        return File.Exists(sSrcPath);
    }
    // -----------------------
    public string CreateUnicueFileName(string sSrcPath)
    {
        string sPath = GetFileDirectory(sSrcPath);
        string sExt = GetFileExt(sSrcPath);
        string sName = GetFileName(sSrcPath);

        // Room left for the name: with directory "C:\out" (6 chars) and ".pdf" (4), 218 - (6 + 1 +
        // 4) = 207 characters; no room gives an empty string.
        int i_Available_Chars = m_nMaxPathLen - (sPath.Length + 1 + sExt.Length);
        if (i_Available_Chars <= 0)
            return "";

        string sRetFileName = System.IO.Path.Combine(sPath, sName.Substring(0, Math.Min(sName.Length, i_Available_Chars)) + sExt);
        int i_name_copy_index = 1;
        // Tries " (1)", " (2)" and so on, shortening the name to leave room for the suffix, until
        // no file by that name exists.
        while (IsFileExists(sRetFileName))
        {
            string sCopyStr = " (" + i_name_copy_index.ToString() + ")";
            i_Available_Chars = m_nMaxPathLen - (sPath.Length + 1 + sCopyStr.Length + sExt.Length);
            sRetFileName = System.IO.Path.Combine(sPath, sName.Substring(0, Math.Min(sName.Length, i_Available_Chars)) + sCopyStr + sExt);
            i_name_copy_index++;
        }

        return sRetFileName;
    }
    // -----------------------
    public bool DeleteFile(string sPath)
    {
        // A missing file counts as deleted; any exception from File.Delete becomes false.
        if (!IsFileExists(sPath))
            return true;
        try
        {
            File.Delete(sPath);
            return true;
        }
        catch { }
        return false;
    }
    // -----------------------
    public bool CopyFile(string sSrcPath, string sDstPath)
    {
        if (!IsFileExists(sSrcPath))
            return false;
        // The same file after full-path resolution counts as copied, and the source is not
        // touched.
        if (IsSamePath(sSrcPath, sDstPath))
            return true;
        // File.Copy here does not overwrite, so an existing destination is removed first; if it
        // cannot be removed, the copy is abandoned.
        if (!DeleteFile(sDstPath))
            return false;
        try
        {
            File.Copy(sSrcPath, sDstPath);
            return true;
        }
        catch { }
        return false;
    }
    // -----------------------
    public bool MoveFile(string sSrcPath, string sDstPath)
    {
        if (IsSamePath(sSrcPath, sDstPath))
            return IsFileExists(sSrcPath);
        // The source is deleted only after the copy succeeds, since && skips DeleteFile when
        // CopyFile returns false.
        return CopyFile(sSrcPath, sDstPath) && DeleteFile(sSrcPath);
    }
    // -----------------------
    private bool IsSamePath(string sPathA, string sPathB)
    {
        try
        {
            // Compares resolved absolute paths ignoring case; paths that GetFullPath rejects count
            // as different.
            return string.Equals(Path.GetFullPath(sPathA), Path.GetFullPath(sPathB), StringComparison.OrdinalIgnoreCase);
        }
        catch { }
        return false;
    }
}

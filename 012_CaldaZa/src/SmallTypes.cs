using System;
using Utils;

namespace CaldaZa
{
    /// <summary>
    /// Character sets of a font (the Windows LOGFONT lfCharSet values).
    /// </summary>
    public enum ECharSet : int
    {
        ANSI_CHARSET = 0,
        DEFAULT_CHARSET = 1,
        SYMBOL_CHARSET = 2,
        MAC_CHARSET = 77,
        SHIFTJIS_CHARSET = 128,
        HANGUL_CHARSET = 129,
        JOHAB_CHARSET = 130,
        GB2312_CHARSET = 134,
        CHINESEBIG5_CHARSET = 136,
        GREEK_CHARSET = 161,
        TURKISH_CHARSET = 162,
        VIETNAMESE_CHARSET = 163,
        HEBREW_CHARSET = 177,
        ARABIC_CHARSET = 178,
        BALTIC_CHARSET = 186,
        RUSSIAN_CHARSET = 204,
        THAI_CHARSET = 222,
        EASTEUROPE_CHARSET = 238,
        OEM_CHARSET = 255
    }

    /// <summary>
    /// Font weights (the Windows LOGFONT lfWeight values).
    /// </summary>
    public enum EFontWeights : int
    {
        FW_DONTCARE = 0,
        FW_THIN = 100,
        FW_EXTRALIGHT = 200,
        FW_LIGHT = 300,
        FW_NORMAL = 400,
        FW_MEDIUM = 500,
        FW_SEMIBOLD = 600,
        FW_BOLD = 700,
        FW_EXTRABOLD = 800,
        FW_HEAVY = 900
    }

    /// <summary>
    /// A font as the settings keep it: face name (or the font file's bytes in content), PDF font
    /// descriptor flags, weight, character set and writing direction.
    /// </summary>
    public class CLogFont
    {
        [Flags]
        public enum FontFlags : int
        {
            None = 0,
            PDFFONT_FIXEDPITCH = 1,
            PDFFONT_SERIF = 2,
            PDFFONT_SYMBOLIC = 4,
            PDFFONT_SCRIPT = 8,
            PDFFONT_NONSYMBOLIC = 32,
            PDFFONT_ITALIC = 64,
            PDFFONT_ALLCAP = 0x10000,
            PDFFONT_SMALLCAP = 0x20000,
            PDFFONT_FORCEBOLD = 0x40000
        }

        public enum FontWeight : int
        {
            FW_DONTCARE = 0,
            FW_THIN = 100,
            FW_EXTRALIGHT = 200,
            FW_LIGHT = 300,
            FW_NORMAL = 400,
            FW_MEDIUM = 500,
            FW_SEMIBOLD = 600,
            FW_BOLD = 700,
            FW_EXTRABOLD = 800,
            FW_HEAVY = 900
        }

        public String sFaceName;
        public Byte[] content;
        public FontFlags nFlags = FontFlags.None;
        public FontWeight nWeight = FontWeight.FW_NORMAL;
        public ECharSet nCharSet = ECharSet.ANSI_CHARSET;
        public Boolean bVertical;

        public CLogFont Clone()
        {
            return (CLogFont)MemberwiseClone();
        }
    }

    /// <summary>
    /// A pair of strings: a name (Item1) and its value (item2), which can be set later.
    /// </summary>
    public class C2Strings
    {
        public String Item1;
        public String item2;

        public C2Strings(String s1, String s2)
        {
            Item1 = s1;
            item2 = s2;
        }
    }

    /// <summary>Return codes of the Excel export and list helpers.</summary>
    public static class FCConst
    {
        public const RC RC_OK = RC.Ok;
        public const RC PE_PRINTING_ERROR = RC.PRINTING_ERROR;
        public const RC PE_PARAMS_INVALID = RC.InvalidParameter;
        public const RC PE_CANNOT_SAVE_FILE = RC.SAVE_FILE_ERROR;
    }

    /// <summary>Return codes of the Word printing.</summary>
    public static class FCErrors
    {
        public const RC E_INVALIDARG = RC.E_INVALIDARG;
        public const RC FC_W_InvalidValue = RC.InvalidValue;
        public const RC FC_W_FileIsBusy = RC.IOPROCTERR_FILE_LOCKED_TRUSTED;
    }

    /// <summary>
    /// Results of the Aspose PDF helper, each the RC of the same meaning (cast to RC).
    /// </summary>
    public enum RCe : int
    {
        Ok = (int)RC.Ok,
        Cancel = (int)RC.Cancel,
        AccessDenied = (int)RC.IOPROCTERR_FILE_LOCKED_TRUSTED,
        FileSplitInvalidOption = (int)RC.InvalidSaveSettings,
        FileSplitNoOutput = (int)RC.kPluginOutputDataNotFound,
        InternalError = (int)RC.InternalError,
        InvalidPageRange = (int)RC.InvalidPageRange,
        InvalidParameter = (int)RC.InvalidParameter,
        NoActionRequired = (int)RC.eNoEffect,
        NoDataFound = (int)RC.eNotFound,
        NotImplemented = (int)RC.NotImplemented,
        PrintingFailed = (int)RC.PrintFile_Failed,
        UnexpectedError = (int)RC.UnexpectedError,
        UnsupportedFileFormat = (int)RC.UnsupportedFileFormat,
        UnsupportedPrinter = (int)RC.eTheRequestedPrinterIsNotInstalled,
        UnsupportedSaveSettings = (int)RC.InvalidSaveSettings,
        WrongPageSetFormat = (int)RC.IllegalPageRange
    }

    /// <summary>
    /// Results of the Aspose common routines, each the RC of the same meaning (cast to RC).
    /// </summary>
    public enum RCInner : uint
    {
        Ok = (uint)RC.Ok,
        Failure = (uint)RC.Failure,
        Cancel = (uint)RC.Cancel,
        Corrupt = (uint)RC.eCorruptedFile
    }

    /// <summary>
    /// NOLOG stands where the OCR helper passes no log option: it is the path length limit of
    /// GenerateFilePath (too short to shorten a name, so names stay whole) and the first page
    /// number (1) of the page lists.
    /// </summary>
    public static class SLog
    {
        public const int NOLOG = 1;
    }

    /// <summary>PDF helpers shared by the PDFium routines.</summary>
    public static class PDFHelper
    {
        /// <summary>The time as a PDF date string: D:YYYYMMDDHHmmSS+HH'mm'.</summary>
        public static bool TryConvertDateTime2PdfDateTime(DateTime dt, out string sPdfDateTime)
        {
            sPdfDateTime = null;
            try
            {
                TimeSpan offset = dt.Kind == DateTimeKind.Utc ? TimeSpan.Zero : TimeZoneInfo.Local.GetUtcOffset(dt);
                string sign = offset < TimeSpan.Zero ? "-" : "+";
                offset = offset.Duration();
                sPdfDateTime = "D:" + dt.ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture) +
                    sign + offset.Hours.ToString("00") + "'" + offset.Minutes.ToString("00") + "'";
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}

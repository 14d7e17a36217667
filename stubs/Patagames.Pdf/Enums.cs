// Replaces Patagames Pdfium.Net SDK (namespace Patagames.Pdf.Enums), written from the engine's
// callers, not from the maker's code. Where PDFium's C API has the same notion, the values are
// PDFium's (render flags, save flags, rotation, object types, fill modes).
using System;

namespace Patagames.Pdf.Enums
{
    [Flags]
    public enum RenderFlags
    {
        None = 0,
        FPDF_ANNOT = 0x01,
        FPDF_LCD_TEXT = 0x02,
        FPDF_GRAYSCALE = 0x08,
        FPDF_RENDER_FORCEHALFTONE = 0x400,
        FPDF_PRINTING = 0x800,
        FPDF_RENDER_NO_SMOOTHTEXT = 0x1000,
        FPDF_RENDER_NO_SMOOTHIMAGE = 0x2000,
        FPDF_RENDER_NO_SMOOTHPATH = 0x4000,
    }

    public enum PageRotate { Normal = 0, Rotate90 = 1, Rotate180 = 2, Rotate270 = 3 }

    public static class PageRotateExtensions
    {
        /// <summary>The rotation in degrees (0, 90, 180, 270); the engine calls it as page.Rotation.Enum2RotAngle().</summary>
        public static int Enum2RotAngle(this PageRotate rotate) => (int)rotate * 90;
    }

    /// <summary>Low bits are PDFium's save flags (1 incremental, 2 not incremental, 3 remove security).</summary>
    [Flags]
    public enum SaveFlags
    {
        Incremental = 1,
        NoIncremental = 2,
        RemoveSecurity = 3,
        RemoveUnusedObjects = 0x100,
    }

    public enum BitmapFormats
    {
        FXDIB_Invalid = 0,
        FXDIB_1bppMask = 0x101,
        FXDIB_1bppRgb = 0x001,
        FXDIB_1bppCmyk = 0x401,
        FXDIB_8bppMask = 0x108,
        FXDIB_8bppRgb = 0x008,
        FXDIB_8bppRgba = 0x208,
        FXDIB_8bppCmyk = 0x408,
        FXDIB_8bppCmyka = 0x608,
        FXDIB_Rgb = 0x018,
        FXDIB_Rgba = 0x218,
        FXDIB_Cmyk = 0x420,
        FXDIB_Cmyka = 0x620,
        FXDIB_Rgb32 = 0x020,
        FXDIB_Argb = 0x220,
    }

    public enum FontStockNames
    {
        Courier, CourierBold, CourierBoldOblique, CourierOblique,
        Helvetica, HelveticaBold, HelveticaBoldOblique, HelveticaOblique,
        TimesRoman, TimesBold, TimesBoldItalic, TimesItalic,
        Symbol, ZapfDingbats,
        Arial, ArialBold, ArialBoldItalic, ArialItalic,
    }

    [Flags]
    public enum AnnotationFlags
    {
        None = 0, Invisible = 1, Hidden = 2, Print = 4, NoZoom = 8, NoRotate = 16, NoView = 32, ReadOnly = 64, Locked = 128, ToggleNoView = 256, LockedContents = 512,
    }

    public enum AppearanceStreamModes
    {
        FXCIT_APPEARANCEMODE_Normal = 0,
        FXCIT_APPEARANCEMODE_Rollover = 1,
        FXCIT_APPEARANCEMODE_Down = 2,
    }

    public enum FillModes { None = 0, Alternate = 1, Winding = 2 }

    public enum OverprintModes { OPM_0 = 0, OPM_1 = 1 }

    public enum PageObjectTypes
    {
        Unknown = 0, Text = 1, Path = 2, Image = 3, Shading = 4, Form = 5,
        FPDF_PAGEOBJ_UNKNOWN = 0, FPDF_PAGEOBJ_TEXT = 1, FPDF_PAGEOBJ_PATH = 2, FPDF_PAGEOBJ_IMAGE = 3, FPDF_PAGEOBJ_SHADING = 4, FPDF_PAGEOBJ_FORM = 5,
    }

    [Flags]
    public enum PathPointFlags
    {
        FXPT_CLOSEFIGURE = 1,
        FXPT_LINETO = 2,
        FXPT_BEZIERTO = 4,
        FXPT_MOVETO = 6,
    }

    [Flags]
    public enum PdfUserAccessPermission : uint
    {
        PermitPrint = 1 << 2, PermitModifyDocument = 1 << 3, PermitExtractContent = 1 << 4, PermitAnnotations = 1 << 5,
        PermitFillForms = 1 << 8, PermitExtractForAccessibility = 1 << 9, PermitAssembleDocument = 1 << 10, PermitFullQualityPrint = 1 << 11,
        PermitAll = 0xFFFFFFFC,
    }

    public enum EncriptionAlgorithm { Undefined = 0, RC4 = 1, AES128 = 2, AES256 = 3 }

    public enum DestinationTypes { Unknown = 0, XYZ = 1, Fit = 2, FitH = 3, FitV = 4, FitR = 5, FitB = 6, FitBH = 7, FitBV = 8 }
}

/*
 * Holds the data contracts passed between a task caller and the helpers that do the work, all
 * nested inside ITaskProc. A caller fills one of the *_DataExchange objects with the source file,
 * passwords, macros and per-operation options, and the helper writes results back into the same
 * object, usually as CFileData entries in an output list. Format choices travel as one of the
 * C*SaveSettings classes stored in an Object-typed SaveSettings field, and page edits travel as
 * CPerPageAction subclasses. Copy constructors chain base-first and rebuild lists and
 * dictionaries, so a copy can be changed without touching its source's collections.
 * CLoadingSettings keeps string-keyed helper defaults with typed, exception-free getters, and the
 * enums fix the numeric IDs these objects exchange.
 */
using static CaldaZa.AsposePDFSigner;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using TaskProcessor.Communicator;
using Utils;
using static Utils.FileFormat.PDF;
using Utils.Gfx;

namespace CaldaZa
{
    /// <summary>
    /// ITaskProc is a plain class here, not an interface: it has one private property and is
    /// otherwise an enclosing scope, so outside code reaches the nested types as
    /// ITaskProc.CPrintSettings, ITaskProc.EHelperID and so on.
    /// </summary>
    public class ITaskProc
    {
        /// <summary>
        /// Private auto-property with no initializer, so it stays null until code inside ITaskProc
        /// assigns a CLoadingSettings instance to it.
        /// </summary>
        CLoadingSettings LoadingSettings { get; set; }

        /// <summary>
        /// Progress record handed to a TPCallback by reference: the worker sets the stage, appends
        /// grains and moves nActualGrain, and the callback reads them. Because the delegate takes
        /// it by ref, the callback may also replace the whole instance.
        /// </summary>
        public class CDataCallback :
            IDisposable
        {
            /// <summary>
            /// Stages a progress report can be in; a new CDataCallback starts at BeginDoc, and
            /// Alive carries no grain data of its own in this type.
            /// </summary>
            public enum EProcStage
            {
                BeginDoc,
                EndDoc,
                StartGrain,
                InProcess,
                Alive
            }

            /// <summary>
            /// nTotal starts at -1, so a reader can tell "total not known yet" apart from a real
            /// count of zero before computing nActual against it.
            /// </summary>
            public class CGrain // по окончании каждой командной детали печати (по сути это сегмент общей работы - например, одна распечатанная страницы из n ее страниц)
            {
                public EProcID pid;
                public Decimal duration;
                /// <summary>
                /// nActual starts at 0 and nTotal at -1; a percentage such as nActual * 100 /
                /// nTotal is only meaningful once nTotal has been set to a positive value.
                /// </summary>
                public Int32 nActual, nTotal = -1;
                /// <summary>
                /// Typed as Object and boxed true by default, so a reader must test its runtime
                /// type before casting; a cast to Boolean fails if another kind of value was
                /// stored.
                /// </summary>
                public Object bProgressIsValid = true; // or Boolean or "...", etc
            }

            /// <summary>
            /// A fresh callback record reports BeginDoc until the worker moves it on.
            /// </summary>
            public EProcStage ps = EProcStage.BeginDoc;
            public List<CGrain> grains = new List<CGrain>{};
            /// <summary>
            /// -1 means no grain is current yet, since 0 would already index the first entry of
            /// grains.
            /// </summary>
            public Int32 nActualGrain = -1;

            /// <summary>
            /// Releases nothing; it only lets a CDataCallback sit in a using block or be passed
            /// where IDisposable is expected.
            /// </summary>
            public void Dispose () { }
        }

        // The delegate must have the same signature as the method
        // it will call asynchronously.
        public delegate Boolean TPCallback (
            ref CDataCallback cbData
        );

        /// <summary>
        /// Root of the save-settings hierarchy: every output format derives from it, so the output
        /// folder, overwrite rule, page range and metadata list are read the same way whatever
        /// format the SaveSettings object holds.
        /// </summary>
        public abstract class CSaveSettings
        {
            /// <summary>
            /// Null by default, so a consumer has to supply or compute a folder when this is not
            /// set.
            /// </summary>
            public String			sOutFolder				=											null;
            public ExistingFileActions	nOverwriteExistingFile;
            public String			sPageRange;
            /// <summary>
            /// Works together with sPageRange: All keeps every page of the range, Even and Odd keep
            /// only that parity.
            /// </summary>
            public EPageRangeSelection	nPageRangeSelection		= EPageRangeSelection.All;
            public Boolean			bReverseOrder;

            /// <summary>
            /// Null until a caller supplies metadata; the FileMetadata* subclasses below are the
            /// entries it can hold.
            /// </summary>
            public List<FileMetadataBase>		metadataList			=									null;
        }
        /// <summary>
        /// Adds splitting and merging options for formats that can hold many pages; the raster
        /// formats build on it too.
        /// </summary>
        public abstract class CMultipageSaveSettings : CSaveSettings
        {
            /// <summary>
            /// AsIs shares its value with Single and OneFilePerPageRange in EMultipageMode, so all
            /// three names select the same mode.
            /// </summary>
            public EMultipageMode		nMultipageMode			= EMultipageMode.AsIs;
            /// <summary>
            /// insertTo starts at -1 and splitStep at 1, so by default no insert position is set
            /// and a split step covers one page.
            /// </summary>
            public Int32				insertTo				= -1;
            public Int32				splitStep				= 1;
            /// <summary>
            /// Both page-creation sizes default to -1, a value no real pixel size takes, so -1
            /// marks the size as not given.
            /// </summary>
            public Decimal				pageCreationWidth		= -1; // pixels
            public Decimal				pageCreationHeight		= -1; // pixels

            /// <summary>
            /// With ByBookmarks the split follows the titles in bookmarkForSplit, which stays null
            /// until set.
            /// </summary>
            public ESplitMode			splitMode		= ESplitMode.ByPages;
            public List<String>			bookmarkForSplit;
        }
        /// <summary>
        /// Options shared by every format whose output can be a bitmap: rasterizing, grayscale,
        /// antialiasing, resolution and JPEG quality.
        /// </summary>
        public abstract class CRasterSaveSettings : CMultipageSaveSettings
        {
            public Boolean bRasterize = false;
            public Boolean bGrayScale = false;
            public Boolean bUseAntialiasing = true;
            /// <summary>
            /// Defaults of 300 for resolution and 75 for JPEG quality; the same 75 appears as the
            /// default in other JPEG settings in this file.
            /// </summary>
            public Int32 nResolution = 300;
            public Int32 nJPEGQuality = 75;
        }
        /// <summary>
        /// DXF derives straight from CSaveSettings, so it has no multipage or raster options; its
        /// format options live in ds, created with the object.
        /// </summary>
        public class CDXFSaveSettings : CSaveSettings
        {
            public Dxf_SaveSettings		ds				= new Dxf_SaveSettings				();
        }
        /// <summary>
        /// The richest settings type: it inherits raster and multipage options and adds PDF
        /// version, text-to-curves, bookmarks, password and attachment handling.
        /// </summary>
        public class CPDFSaveSettings : CRasterSaveSettings
        {
            /// <summary>
            /// The version is held twice, once as pdfFormat (default v_1_4) and once as
            /// nPDFFileVersion (default v15); the two fields are independent and neither is set
            /// from the other.
            /// </summary>
            public Utils.FileFormat.PDF.Format pdfFormat = Utils.FileFormat.PDF.Format.v_1_4;
            public Boolean cnv2PDFA_InsidePatagamesPDFium;

            /// <summary>
            /// Defaults to true, unlike most Boolean options here, which default to false.
            /// </summary>
            public Boolean bKeepBookmarks = true;

            public Boolean bText2Curves;
            public Utils.FileFormat.PDF.FileVersion nPDFFileVersion = Utils.FileFormat.PDF.FileVersion.v15;

            public Boolean bMinimumFileSize;

            // Bookmarks titles template for new PDFs
            public String sNewFileBookmarksTitleTemplate;

            /// <summary>
            /// Null by default; a consumer can use null to mean the output gets no password.
            /// </summary>
            public String sDstPassword;
            /// <summary>
            /// Created with the object, so it is non-null unless replaced.
            /// </summary>
            public Pdf_SaveSettings ps = new Pdf_SaveSettings();

            /// <summary>
            /// Paired with filesForAttaching, which stays null until a caller supplies files to
            /// attach.
            /// </summary>
            public Tp_WhatToDoWithExistingAttachments whatToDoWithExistingAttachments;
            public List<Tp_FileForAttachmentData> filesForAttaching;
        }
        /// <summary>
        /// XPS supports multiple pages but not the raster options; its own options object xs is
        /// created up front.
        /// </summary>
        public class CXPSSaveSettings : CMultipageSaveSettings
        {
            public Boolean			bText2Curves;
            public Boolean			bMinSize;
            public Xps_SaveSettings		xs				= new Xps_SaveSettings				();
        }
        /// <summary>
        /// The raster formats below (JPEG, BMP, PNG, GIF, TIFF) each add only one format-specific
        /// options object, created with the instance, on top of CRasterSaveSettings.
        /// </summary>
        public class CJPEGSaveSettings : CRasterSaveSettings
        {
            public Jpeg_SaveSettings	js				= new Jpeg_SaveSettings				();
        }
        public class CBMPSaveSettings : CRasterSaveSettings
        {
            public Bmp_SaveSettings		bs				= new Bmp_SaveSettings				();
        }
        public class CPNGSaveSettings : CRasterSaveSettings
        {
            public Png_SaveSettings		ps				= new Png_SaveSettings				();
        }
        public class CGIFSaveSettings : CRasterSaveSettings
        {
            public Gif_SaveSettings		gs				= new Gif_SaveSettings				();
        }
        public class CTIFFSaveSettings : CRasterSaveSettings
        {
            public Tiff_SaveSettings	ts				= new Tiff_SaveSettings				();
        }
        /// <summary>
        /// DOCX, ODS and XLSX share the multipage options and each hold one eagerly created format
        /// object; note the XLSX field is named ds, like the DOCX one.
        /// </summary>
        public class CDOCXSaveSettings : CMultipageSaveSettings
        {
            public DocX_SaveSettings	ds				= new DocX_SaveSettings 			();
        }
        public class CODSSaveSettings : CMultipageSaveSettings
        {
            public Ods_SaveSettings		os				= new Ods_SaveSettings 				();
        }
        public class CXLSXSaveSettings : CMultipageSaveSettings
        {
            public XlsX_SaveSettings	ds				= new XlsX_SaveSettings 			();
        }
        /// <summary>
        /// Text output: ts carries the code page and BOM flag that GetEncoding turns into an
        /// Encoding.
        /// </summary>
        public class CTEXTSaveSettings : CMultipageSaveSettings
        {
            /// <summary>
            /// Created with the instance; GetEncoding reads its CodePage and WriteBOM.
            /// </summary>
            public Text_SaveSettings ts = new Text_SaveSettings();

            /// <summary>
            /// Determine encoding that will be used.
            /// </summary>
            public Encoding GetEncoding(Encoding def = null)
            {
                // Maps ts.CodePage to an Encoding; any exception, such as an unsupported code
                // page, returns def, or UTF-8 when def is null, so the method never throws.
                try {
                    // The listed code pages are built by hand so the WriteBOM flag and byte order
                    // can be honoured; Encoding.GetEncoding alone would give fixed preamble
                    // behaviour.
                    switch (ts.CodePage)
                    {
                        // -1 is the "not set" value (TEXT_CodePage also defaults to -1 in
                        // CLoadingSettings) and yields the platform default encoding.
                        case -1: return Encoding.Default;
                        // 1200 is UTF-16 little-endian and 1201 big-endian; the Boolean passed
                        // first is bigEndian and the second controls the byte-order mark.
                        case 1200: return new UnicodeEncoding(false, ts.WriteBOM);
                        case 1201: return new UnicodeEncoding(true, ts.WriteBOM);
                        // 65000 is UTF-7; the argument allows optional direct characters, and
                        // WriteBOM is not consulted.
                        case 65000: return new UTF7Encoding(true);
                        // 65001 is UTF-8, with a preamble only when WriteBOM is true.
                        case 65001: return new UTF8Encoding(ts.WriteBOM);
                        // 12000 and 12001 are UTF-32 little- and big-endian, again with WriteBOM
                        // deciding the byte-order mark.
                        case 12000: return new UTF32Encoding(false, ts.WriteBOM);
                        case 12001: return new UTF32Encoding(true, ts.WriteBOM);
                        // Any other number goes to Encoding.GetEncoding, which throws for unknown
                        // code pages; for example 99999 throws and the catch below returns the
                        // fallback.
                        default: return Encoding.GetEncoding(ts.CodePage);
                    }
                }
                catch {
                    // Example: CodePage 99999 with def null returns Encoding.UTF8; with def set to
                    // an ASCII encoding that encoding is returned instead.
                    return def ?? Encoding.UTF8;
                }
            }
        }
        /// <summary>
        /// MSG, PPTX, RTF and XML add no fields; the type itself is the format choice read from an
        /// Object-typed SaveSettings.
        /// </summary>
        public class CMSGSaveSettings : CMultipageSaveSettings
        {
        }
        public class CPPTXSaveSettings : CMultipageSaveSettings
        {
        }
        public class CRTFSaveSettings : CMultipageSaveSettings
        {
        }
        public class CXMLSaveSettings : CMultipageSaveSettings
        {
        }
        /// <summary>
        /// HTML, CSV and SVG sit directly under CSaveSettings, so they carry no multipage or raster
        /// options; the type alone selects the format.
        /// </summary>
        public class CHTMLSaveSettings : CSaveSettings
        {
        }
        public class CCSVSaveSettings : CSaveSettings
        {
        }
        public class CSVGSaveSettings : CSaveSettings
        {
        }

        /// <summary>
        /// Four Decimal margins with no unit attached; the unit comes from wherever the margins are
        /// used.
        /// </summary>
        public class CPageMargins
        {
            public Decimal left, top, right, bottom;
            /// <summary>
            /// Arguments go in left, top, right, bottom order, so new CPageMargins(0,0,0,0) as used
            /// in the defaults sets all four to zero.
            /// </summary>
            public CPageMargins (Decimal l, Decimal t, Decimal r, Decimal b) { left = l; top = t; right = r; bottom = b; }
        }

        /// <summary>
        /// Inputs for drawing one barcode: contents, symbology, size, caption font and colours.
        /// </summary>
        public class CBarcodeGenData
        {
            public String sContents;
            public EBarcodeFormat fmt = EBarcodeFormat.CODE_128;
            public Decimal width, height;
            public Decimal margin;
            public Decimal fontSize = 12;
            public FontStyle fontStyle;
            public String sFontName = "Arial";
            public Boolean bPureBarcode, bGS1Format;
            public Color clrBackground = Color.White, clrForeground = Color.Black;

            /// <summary>
            /// Copy constructor with an optional source: null leaves the field defaults (CODE_128,
            /// size 12 Arial, black on white); otherwise every field is copied, and Color and
            /// FontStyle are value types, so the copy shares no colour state.
            /// </summary>
            public CBarcodeGenData (CBarcodeGenData x = null)
            {
                if (null==x) return;

                sContents                   	=				x.sContents;
                fmt                 	        =               x.fmt;

                width                        	=				x.width;
                height                        	=				x.height;
                margin                        	=				x.margin;
                bPureBarcode                    =               x.bPureBarcode;
                bGS1Format                      =               x.bGS1Format;
                fontSize                        =               x.fontSize;
                fontStyle                       =               x.fontStyle;
                sFontName                       =               x.sFontName;

                clrBackground	                =				x.clrBackground;
                clrForeground	                =				x.clrForeground;
            }
        }

        /// <summary>
        /// Base of every per-page edit: a page range with parity filter, an error-tolerance flag
        /// and an optional content transform applied before the action.
        /// </summary>
        public abstract class CPerPageAction
        {
            /// <summary>
            /// Defaults select every page, "all" combined with All; a subclass constructed without
            /// a source keeps these.
            /// </summary>
            public String           sPageRange                  =   "all";
            public EPageRangeSelection nPageRangeSelection      =   EPageRangeSelection.All;
            public Boolean          bIgnoreAnyError             =   false; // игнорировать ошибки конвертации, если таковые случатся
            /// <summary>
            /// Null by default, so no pre-transform runs unless a caller sets one.
            /// </summary>
            public Tp_Base          tpobj = null; // предварительная трансформация содержимого страниц, выделенных пользователем

            /// <summary>
            /// Copies only the range, parity and error flag; the same null-check pattern repeats in
            /// every derived copy constructor, which first calls this one.
            /// </summary>
            public CPerPageAction (CPerPageAction x = null)
            {
                if (null==x) return;
                sPageRange                             	=				x.sPageRange;
                nPageRangeSelection                   	=				x.nPageRangeSelection;
                bIgnoreAnyError                         =               x.bIgnoreAnyError;
            }
        }
        /// <summary>
        /// Placement data shared by text, image and barcode watermarks: z-order, rotation, size,
        /// alignment with offsets, border and link.
        /// </summary>
        public abstract class CPerPageWatermark :
            CPerPageAction
        {
            public Boolean          bIgnoreHardMarginsOnPage    =   false;

            public Color            StrokingColor               =   Color.Black;
            public Boolean          bDrawRectangleBorder        =   false;

            public Boolean          bZOrderForeground           =   true;

            /// <summary>
            /// Angle in whole degrees, paired with rotDirection; 0 with either direction means no
            /// rotation.
            /// </summary>
            public Int32            nRotAngleGrad               =   0;
            public ERotationDirection
                                    rotDirection                =   ERotationDirection.Clockwise;
            /// <summary>
            /// Unit for horOffset, verOffset, width and height, defaulting to points100 from
            /// EUnitMeasure.
            /// </summary>
            public EUnitMeasure     offsetSizeUnit              =   EUnitMeasure.points100;
            /// <summary>
            /// width and height default to -1, a value no real size takes, marking the size as not
            /// given.
            /// </summary>
            public Decimal          width                       =   -1;
            public Decimal          height                      =   -1;
            /// <summary>
            /// Default anchor is the bottom-right corner, Right with Bottom, shifted by horOffset
            /// and verOffset.
            /// </summary>
            public EHAlign          nHorPosition                =   EHAlign.Right;
            public Decimal          horOffset                   =	0;
            public EVAlign          nVertPosition               =   EVAlign.Bottom;
            public Decimal          verOffset                   =   0;

            public String           sURL                        =   null;

            /// <summary>
            /// Chains to CPerPageAction for range and flags, then copies every placement field; a
            /// null source leaves all defaults in place at both levels.
            /// </summary>
            public CPerPageWatermark (CPerPageWatermark x = null) : base((CPerPageAction)x)
            {
                if (null==x) return;
                bIgnoreHardMarginsOnPage                    =   x.bIgnoreHardMarginsOnPage;
                bZOrderForeground                           =   x.bZOrderForeground;

                nRotAngleGrad                               =   x.nRotAngleGrad;
                rotDirection                                =   x.rotDirection;
                offsetSizeUnit                              =   x.offsetSizeUnit;
                horOffset                                   =   x.horOffset;
                verOffset                               	=	x.verOffset;
                width                                   	=	x.width;
                height                                  	=	x.height;
                nVertPosition                               =   x.nVertPosition;
                nHorPosition                                =   x.nHorPosition;
                sURL                                        =   x.sURL;
                bDrawRectangleBorder                    	=   x.bDrawRectangleBorder;
                StrokingColor                               =   x.StrokingColor;
            }
        }
        /// <summary>
        /// Adds opacity and relative size to the watermark placement for any image-based mark.
        /// </summary>
        public abstract class CImageOnPageWatermarkBase :
            CPerPageWatermark
        {
            public Boolean          setOpacity                  =   false;
            /// <summary>
            /// opacity is read on a 0 to 100 scale by default (100), but setOpacity defaults to
            /// false, so a consumer can ignore it until that flag is set.
            /// </summary>
            public Int32            opacity                     =   100;
            /// <summary>
            /// Image size as a percent of page size, 10 by default.
            /// </summary>
            public Decimal          imageSizePercentOfPageSize  =   10;

            /// <summary>
            /// Copies the opacity fields after the base chain has copied placement and range data.
            /// </summary>
            public CImageOnPageWatermarkBase (CImageOnPageWatermarkBase x = null) : base((CPerPageWatermark)x)
            {
                if (null==x) return;
                setOpacity                                  =   x.setOpacity;
                opacity                                     =   x.opacity;
                imageSizePercentOfPageSize                  =   x.imageSizePercentOfPageSize;
            }
        }
        /// <summary>
        /// Concrete image-file watermark; it adds nothing to CImageFileOnPageWatermarkBase and its
        /// constructor only forwards the source.
        /// </summary>
        public class CImageFileOnPageWatermark : CImageFileOnPageWatermarkBase
        {
            public CImageFileOnPageWatermark (CImageFileOnPageWatermark x = null) : base(x)
            {
            }
        }
        /// <summary>
        /// Watermark whose image is a generated barcode described by bcGenData.
        /// </summary>
        public class CBarcodeOnPageWatermark :
            CImageOnPageWatermarkBase
        {
            public CBarcodeGenData          bcGenData;

            public CBarcodeOnPageWatermark (CBarcodeOnPageWatermark x = null) :
                base(x)
            {
                if (null==x) return;

                // A source with a null bcGenData yields a new default CBarcodeGenData here, not
                // null, because that copy constructor treats null as "use defaults".
                bcGenData                                   =   new CBarcodeGenData(x.bcGenData);
            }
        }
        /// <summary>
        /// Text-based marks: a template string, font, size with its unit, colours, spacing, margins
        /// and wrapping.
        /// </summary>
        public abstract class CTextOnPageWatermarkBase : CPerPageWatermark
        {
            public String           sTemplate;
            public String         	sFontName                       =       "Arial";
            public CLogFont         lFont;
            public Decimal  	    fontSize;
            public EUnitMeasure     fontSizeUnit                    =       EUnitMeasure.points72;
            /// <summary>
            /// Colours are typed Object, so a consumer must check the runtime type; the defaults
            /// are boxed Color values, black text on white.
            /// </summary>
            public Object           fontColor                       =       Color.Black;
            public Object           backColor                       =       Color.White;
            /// <summary>
            /// Line spacing 3 and font size unit points72 by default; fontSize itself defaults to
            /// 0.
            /// </summary>
            public Decimal          lineSpacing                     =       3;
            public Boolean          underline;
            /// <summary>
            /// Each instance owns its own Tp_Margins, and the copy constructor fills it through
            /// Assign rather than sharing the source's object.
            /// </summary>
            public Tp_Margins       margins                         =       new Tp_Margins();
            public Boolean          textWrap                        =       true;

            public CTextOnPageWatermarkBase (CTextOnPageWatermarkBase x = null) : base((CPerPageWatermark)x)
            {
                if (null==x) return;
                sTemplate                                   =   x.sTemplate;
                lFont                                       =   x.lFont;
                sFontName                                   =   x.sFontName;
                fontSize                                    =   x.fontSize;
                fontSizeUnit                                =   x.fontSizeUnit;
                fontColor                                   =   x.fontColor;
                backColor                                   =   x.backColor;
                lineSpacing                                 =   x.lineSpacing;
                underline	                                =	x.underline;
                // Assign writes into this instance's existing margins object, so a later change to
                // the source's margins does not reach the copy.
                margins.Assign						        (	x.margins);
                textWrap                                    =   x.textWrap;
            }
        }
        /// <summary>
        /// CTextOnPageWatermark and CTextOnPageAnnotation add no fields; the distinct types let a
        /// consumer tell a watermark from an annotation with the same data.
        /// </summary>
        public class CTextOnPageWatermark : CTextOnPageWatermarkBase
        {
            public CTextOnPageWatermark(CTextOnPageWatermark x = null) : base(x)
            {
            }
        }
        public class CTextOnPageAnnotation : CTextOnPageWatermarkBase
        {
            public CTextOnPageAnnotation (CTextOnPageAnnotation x = null) :
                base(x)
            {
            }
        }

        /// <summary>
        /// Image watermark read from a file path or from embedded bytes, with an optional callback
        /// that can prepare the mark using a MacrosWrapper before use.
        /// </summary>
        public class CImageFileOnPageWatermarkBase :
            CImageOnPageWatermarkBase
        {
            public String           sImageFilePath;
            
            /// <summary>
            /// embedImage pairs with embeddedImageData, which is null until filled.
            /// </summary>
            public Boolean          embedImage;
            
            public Byte[]           embeddedImageData;

            /// <summary>
            /// Delegate taking this watermark and a MacrosWrapper and returning a Boolean; it is
            /// null unless a caller assigns one.
            /// </summary>
            public Func<CImageFileOnPageWatermarkBase, MacrosWrapper, Boolean> PrepareWatermark;

            /// <summary>
            /// After the base chain copies opacity, placement and range data, this level copies
            /// sImageFilePath from the source.
            /// </summary>
            public CImageFileOnPageWatermarkBase (CImageFileOnPageWatermarkBase x = null) : base(x)
            {
                if (null==x) return;
                sImageFilePath                              =   x.sImageFilePath;
            }
        }
        /// <summary>
        /// Image annotation with the same data as an image-file watermark; only the type differs.
        /// </summary>
        public class CImageOnPageAnnotation : CImageFileOnPageWatermarkBase
        {
            public CImageOnPageAnnotation (CImageOnPageAnnotation x = null) :
                base(x)
            {
            }
        }

        /// <summary>
        /// Auto-rotation per page: orientation target AsInDocument and clockwise turning by
        /// default.
        /// </summary>
        public class CPageAutoRotate : CPerPageAction
	    {
            public Boolean   bClockwiseRotation = true;
            public EPageOrientation nOrientation = EPageOrientation.AsInDocument;
        }
        /// <summary>
        /// Free rotation by angle, default 0, with interpolation on and a background colour held as
        /// a UInt64 with a MaxValue default.
        /// </summary>
        public class CPageRotate : CPerPageAction
	    {
        	public Boolean				interpolate				=    true;
	        public UInt64				backgroundColor			=	UInt64.MaxValue;
	        public Decimal				angle					=	0;
            public Boolean              bClockwiseRotation      =   true;
	    }
        /// <summary>
        /// Splits each selected page into a grid; both part counts default to 0 and have to be set
        /// by the caller.
        /// </summary>
        public class CPageSplit : CPerPageAction
        {
            public Int32 nHorParts, nVertParts;
        }
        /// <summary>
        /// Drawing command on a page: cmd selects the shape, geometry in percents by default, pen
        /// and brush as packed ARGB values.
        /// </summary>
        public class CPagePainter : CPerPageAction
        {
            public EUnitMeasure units = EUnitMeasure.percents;
            public Int32 cmd;
            public Decimal x, y, width, height;
            public Decimal roundRadius;
            public Decimal penWidth = 1;
            /// <summary>
            /// ToArgb returns a signed Int32 and the cast reinterprets it: black, -16777216,
            /// becomes 0xFF000000 (4278190080), and white becomes 0xFFFFFFFF.
            /// </summary>
            public UInt32 penColor = (UInt32)Color.Black.ToArgb();
            public UInt32 brushColor = (UInt32)Color.White.ToArgb();
            public Boolean bZOrderForeground = true;
        }
        public class CPageReplaceColor : CPerPageAction
        {
        }
        /// <summary>
        /// Page resize: target size in percents by default, a fit mode, GDI+ interpolation
        /// (HighQualityBicubic), 300 resolution, and an option to respect page orientation.
        /// </summary>
        public class CPageResize : CPerPageAction
        {
            public EUnitMeasure units = EUnitMeasure.percents;
            public Decimal width;
            public Decimal height;
            public FitMode nFitMode;
            public InterpolationMode nScaleMethod = InterpolationMode.HighQualityBicubic;
            public Boolean bUseAntialiasing = true;
            public Int32 nResolution = 300;
            public Boolean bConsiderPageOrientation = true;
        }
        /// <summary>
        /// Margins to crop from each page, in percents by default; all four start at 0, so by
        /// default nothing is removed.
        /// </summary>
        public class CPageCropMargins : CPerPageAction
        {
            public EUnitMeasure units = EUnitMeasure.percents;
            public Decimal left;
            public Decimal top;
            public Decimal right;
            public Decimal bottom;
        }
        /// <summary>
        /// A canvas rectangle in percents by default; rect is a value type, so it starts as all
        /// zeros.
        /// </summary>
        public class CPageCanvasRectangle : CPerPageAction
        {
            public EUnitMeasure units = EUnitMeasure.percents;
            public RectangleF rect;
        }
        /// <summary>
        /// Auto-crop compares pixels to backgroundColor within tolerance (0 by default); PDF pages
        /// are rendered at 100 for this.
        /// </summary>
        public class CPageAutoCrop : CPerPageAction
        {
            public UInt64 backgroundColor = UInt64.MaxValue;
            public decimal tolerance = 0.0m;
            public Int32 nPDFPageRenderResolution = 100;
        }
        /// <summary>
        /// flip defaults to 1; the meaning of each value is decided by the consumer.
        /// </summary>
        public class CPageMirror : CPerPageAction
        {
            public Int32 flip = 1;
        }
        /// <summary>
        /// Rasterize, grayscale and black-and-white actions share one pattern: render at 72 by
        /// default, store as JPEG at quality 75, and drop alpha unless bKeepAlpha is set.
        /// </summary>
        public class CPageRasterize : CPerPageAction
        {
            public Boolean      bKeepAlpha = false;
            public Int32        nResolution = 72;
            public Int32        nJPEGQuality = 75;
            public Boolean      bUseAntialiasing = true;
            public EFileType    imgType = EFileType.Jpeg;
        }
        public class CPageGrayscale : CPerPageAction
        {
            /// <summary>
            /// Grayscale only rasterizes when bRasterizePage is true, which is false by default,
            /// unlike the other two actions.
            /// </summary>
            public Boolean      bRasterizePage;
            public Boolean      bKeepAlpha = false;
            public Int32        nResolution = 72;
            public Int32        nJPEGQuality = 75;
            public Boolean      bUseAntialiasing = true;
            public EFileType    imgType = EFileType.Jpeg;
        }
        public class CPageBlackAndWhite : CPerPageAction
        {
            public Boolean      bKeepAlpha = false;
            public Int32        nResolution = 72;
            public Int32        nJPEGQuality = 75;
            /// <summary>
            /// Dithering is on by default for black-and-white output.
            /// </summary>
            public Boolean      dithering = true;
            public Boolean      bUseAntialiasing = true;
            public EFileType    imgType = EFileType.Jpeg;
        }
        /// <summary>
        /// Sharpen parameters with defaults radius 5, amount 100, threshold 3.
        /// </summary>
        public class CPageSharpen : CPerPageAction
        {
            public Double       radius = 5;
            public Int32        amount = 100;
            public Int32        threshold = 3;
        }
        /// <summary>
        /// Levels and colour replacement add no fields; only the page range and flags from the base
        /// apply.
        /// </summary>
        public class CPageLevels : CPerPageAction
        {
        }
        /// <summary>
        /// Contrast defaults to automatic, so percent (0 by default) only matters once autoContrast
        /// is turned off.
        /// </summary>
        public class CPageContrast : CPerPageAction
        {
            public Double       percent;
            public Boolean      autoContrast = true;
        }
        /// <summary>
        /// Gamma and brightness default to percent 1; whether 1 means unchanged is up to the
        /// consumer.
        /// </summary>
        public class CPageGamma : CPerPageAction
        {
            public Double       percent = 1;
        }
        public class CPageBrightness : CPerPageAction
        {
            public Double       percent = 1;
        }
        public class CPageSmoothingNoise : CPerPageAction
        {
            public Int32        type;
        }
        /// <summary>
        /// Byte limits the threshold to 0..255; the default 127 sits just under the midpoint.
        /// </summary>
        public class CPageBinaryThreshold : CPerPageAction
        {
            public Byte         threshold = 127;
        }

        /// <summary>
        /// Size for a blank page: either copy the size of page nExistingPageIndex or use
        /// userDefined, chosen by bUseExistingPageSize.
        /// </summary>
        public class CPageSizeToInsert
        {
            public Boolean bUseExistingPageSize;
            public Int32 nExistingPageIndex;
            public SizeF userDefined;
        }

        public class CInsertBlankPages : CPerPageAction
        {
            /// <summary>
            /// Maps a string key to the list of page sizes to insert there; inserAfter, true by
            /// default, puts new pages after the matched page rather than before.
            /// </summary>
            public Dictionary<String, List<CPageSizeToInsert>> pagesToInsert;
            public Boolean inserAfter = true;
        }

        public class CInsertPageFromFile : CPerPageAction
        {
            /// <summary>
            /// Callback that builds a cover PDF for a bookmark name and returns an RC code, with
            /// the output path and error text as out values.
            /// </summary>
            public delegate RC CreateCoverWithBookmarkNameFunc(String filepath, String coverFilepath, String bookmarkName, out String coverPdfFilepath, out String errorDetails);
            public CreateCoverWithBookmarkNameFunc CreateCoverPage;
        }

        /// <summary>
        /// Removes text matching sTextTemplate from the selected pages.
        /// </summary>
        public class CPageTextRemove: CPerPageAction
        {
            public String sTextTemplate;
        }

        /// <summary>
        /// Lays several pages on one sheet: a grid of 1 by 1 by default with 0.5 spacing, a black
        /// frame, optional watermarks, a page order and an optional transform object.
        /// </summary>
        public class CPagesCollage
        {
            public Int32 nHorPagesOnTheSheet = 1;
            public Int32 nVerPagesOnTheSheet = 1;
            public Decimal horSpace = 0.5m;
            public Decimal verSpace = 0.5m;
            public Boolean bDrawFrameRect = true;
            /// <summary>
            /// Defaults to the shared black brush from Brushes; copies get their own SolidBrush
            /// instead.
            /// </summary>
            public SolidBrush sbFrameRectBrush = (SolidBrush)Brushes.Black;
            public List<CPerPageWatermark> printInWatermarks;

            public Tp_PagesCollage.PageOrder pageOrder;

            public Tp_PagesCollage tp;

            /// <summary>
            /// Copy constructor; a null source leaves defaults.
            /// </summary>
            public CPagesCollage(CPagesCollage rhs = null)
            {
                if (rhs == null || rhs == this) return;

                nHorPagesOnTheSheet = rhs.nHorPagesOnTheSheet;
                nVerPagesOnTheSheet = rhs.nVerPagesOnTheSheet;
                horSpace = rhs.horSpace;
                verSpace = rhs.verSpace;
                bDrawFrameRect = rhs.bDrawFrameRect;
                // A new brush with the same colour keeps the copy independent of the source
                // brush's lifetime.
                sbFrameRectBrush = new SolidBrush(rhs.sbFrameRectBrush.Color);
                // The list is rebuilt, but the watermark objects in it are the same instances as
                // in the source; editing one watermark shows up in both settings.
                if (rhs.printInWatermarks != null)
                {
                    printInWatermarks = new List<CPerPageWatermark>();
                    foreach (var pageWatermark in rhs.printInWatermarks)
                        printInWatermarks.Add((CPerPageWatermark)pageWatermark);
                }
                pageOrder = rhs.pageOrder;
                // tp is cloned when present, so the copy can change its transform without touching
                // the source.
                tp = rhs.tp != null ? rhs.tp.Clone() : null;
            }
        }
        /// <summary>
        /// All options of one print run: printer, colour, page range and order, copies, duplex,
        /// paper and tray, scaling, watermarks, collage, stapling, per-page overrides and
        /// print-to-file.
        /// </summary>
        public class CPrintSettings
        {
            public String                           sPrinterName;
            public EPrinterColorMode                nColorMode = EPrinterColorMode.AsInPrinter;
            public Boolean                          bPrintAsImage;
            public Int32                            rasterizationResolution = 300;

            public Boolean                          bVectorizeText;

            public String                           sPageRange;
            public EPageRangeSelection              nPageRangeSelection;
            public EPrintOrder                      nReverseOrder;
            public ECollationMode                   nCollate = ECollationMode.ByDocuments;
            public Int32                            nCopies = 1;
            public EPageOrientation                 nPageOrientation = EPageOrientation.AsInDocument;
            public EDuplexMode                      nDuplexMode = EDuplexMode.AsInPrinter;
            /// <summary>
            /// Paper and tray default to PageSizeBased, the -2 sentinel from their enums, while
            /// resolution defaults to AsInPrinter at -999; these Int32 fields hold either such a
            /// sentinel or an ID.
            /// </summary>
            public Int32                            nPaperSizeID = (Int32)EPaperSizeId.PageSizeBased;
            public Int32                            nSourceTrayID = (Int32)ESourceTrayId.PageSizeBased;

            /// <summary>
            /// Per-page overrides are keyed by string; the dictionaries are created with the
            /// object, so they are never null on a fresh instance.
            /// </summary>
            public Dictionary<String, Int32>        TrayIDForPages = new Dictionary<String, Int32>();

            public Int32                            nResolutionID = (Int32)EPrinterResolution.AsInPrinter;
            public EAutoRotation                    nAutoRotate = EAutoRotation.Clockwise;

            public EVAlign                          nVerAlign;
            public EHAlign                          nHorAlign;
            public EScaleMode                       nScaleMode;
            public Int32                            nZoomPercent = 100;
            public Int32                            nHorOffset;
            public Int32                            nVerOffset;
            public List<CPerPageWatermark>          printInWatermarks;
            public Boolean                          bDisplayPrintArea;
            public Boolean                          bPrintCutMarks;
            public Int32                            nCutMarksOffset;
            /// <summary>
            /// A fresh settings object gets its own default collage, a 1 by 1 grid.
            /// </summary>
            public CPagesCollage                    PagesCollage = new CPagesCollage();

            public Boolean                          bOverprint;

            public EStapling                        m_nStaplingMode = EStapling.AsInPrinter;
            public EPageMediaType                   m_nPageMediaType = EPageMediaType.AsInPrinter;

            public Dictionary<String, EPrinterColorMode> ColorModeForPages = new Dictionary<String, EPrinterColorMode>();

            /// <summary>
            /// Pages per print job defaults to 0, and booklet mode is off by default.
            /// </summary>
            public Int32            m_nPagesPerPrintJob;
            public Boolean          bBookletMode;
            public EBookletBinding  bookletBinding;

            public Boolean          bIgnoreHardMargins = false;

            public String sPrintingColorProfile;
            public decimal minColorPixelsQtyPercentThreshold;
            public decimal minColorChannelsDifferencePercentThreshold;
            /// <summary>
            /// Per-page alignment as a tuple of horizontal and vertical alignment.
            /// </summary>
            public Dictionary<String, Tuple<EHAlign, EVAlign>> AlignForPages = new Dictionary<String, Tuple<EHAlign, EVAlign>>();

            public Boolean          bAllowCustomPaperSizeCreation;

            public Boolean          bUseAntialiasing = true;
            public Boolean          bPrintToFile = false;
            public String           sPrintoutFilePath = "";

            /// <summary>
            /// Copy constructor; a null source keeps every default, including the empty
            /// dictionaries.
            /// </summary>
            public CPrintSettings (CPrintSettings ps = null)
            {
                if (null==ps) return;

                sPrinterName					                =                               ps.sPrinterName;
                nColorMode                                      =                               ps.nColorMode;
                bPrintAsImage					                =                               ps.bPrintAsImage;
                rasterizationResolution					        =                               ps.rasterizationResolution;
                bVectorizeText					                =				                ps.bVectorizeText;

                sPageRange						                =								ps.sPageRange;
                nPageRangeSelection				                =								ps.nPageRangeSelection;
                nReverseOrder					                =								ps.nReverseOrder;
                nCollate                                        =                               ps.nCollate;
                nCopies						                    =								ps.nCopies;
                nPageOrientation				                =								ps.nPageOrientation;
                nDuplexMode						                =								ps.nDuplexMode;
                nPaperSizeID					                =                               ps.nPaperSizeID;
                nSourceTrayID					                =                               ps.nSourceTrayID;

                // Entries are added into the empty dictionary from the field initializer, so the
                // copy has its own dictionary while the values, plain integers here, are copied.
                if (ps.TrayIDForPages != null)
                    foreach (var pair in ps.TrayIDForPages)
                        TrayIDForPages.Add(pair.Key, pair.Value);

                nResolutionID					                =                               ps.nResolutionID;
                nAutoRotate						                =								ps.nAutoRotate;

                nVerAlign						                =								ps.nVerAlign;
                nHorAlign						                =								ps.nHorAlign;
                nScaleMode                                      =                               ps.nScaleMode;
                nZoomPercent                                    =                               ps.nZoomPercent;
                nHorOffset                                      =                               ps.nHorOffset;
                nVerOffset                                      =                               ps.nVerOffset;

                // As in CPagesCollage, the list is new but the watermark objects are shared with
                // the source.
                if (ps.printInWatermarks != null)
                {
                    printInWatermarks = new List<CPerPageWatermark>();
                    foreach (var pageWatermark in ps.printInWatermarks)
                        printInWatermarks.Add((CPerPageWatermark)pageWatermark);
                }
                bDisplayPrintArea				                =								ps.bDisplayPrintArea;
                bPrintCutMarks					                =								ps.bPrintCutMarks;
                nCutMarksOffset					                =								ps.nCutMarksOffset;

                bOverprint						                =								ps.bOverprint;

                // Deep-copies the collage; a source with a null collage gives the copy a default
                // one, because the CPagesCollage copy constructor treats null as "keep defaults".
                PagesCollage                                    =                               new CPagesCollage(ps.PagesCollage);

                m_nStaplingMode                                 =                               ps.m_nStaplingMode;
                m_nPageMediaType                                =                               ps.m_nPageMediaType;

                if (ps.ColorModeForPages!=null)
                    foreach (var pair in ps.ColorModeForPages)
                        ColorModeForPages.Add(pair.Key, pair.Value);

                m_nPagesPerPrintJob                             =                               ps.m_nPagesPerPrintJob;
                bBookletMode                                    =                               ps.bBookletMode;
                bookletBinding                                  =                               ps.bookletBinding;
                bIgnoreHardMargins                              =                               ps.bIgnoreHardMargins;
                sPrintingColorProfile                           =                               ps.sPrintingColorProfile;

                minColorPixelsQtyPercentThreshold               =                               ps.minColorPixelsQtyPercentThreshold;
                minColorChannelsDifferencePercentThreshold      =                               ps.minColorChannelsDifferencePercentThreshold;

                // Tuples are immutable, so copying the references here is enough to keep copies
                // independent.
                if (ps.AlignForPages != null)
                    foreach (var pair in ps.AlignForPages)
                        AlignForPages.Add(pair.Key, pair.Value);

                bAllowCustomPaperSizeCreation = ps.bAllowCustomPaperSizeCreation;
                bUseAntialiasing                   =                    ps.bUseAntialiasing;
                bPrintToFile = ps.bPrintToFile;
                sPrintoutFilePath = ps.sPrintoutFilePath;
            }
        }

        /// <summary>
        /// Common input for most operations: source file, job INI, passwords to try, macros and a
        /// few session flags.
        /// </summary>
        public class CDataExchange
        {
            public String sFile;
            public IniFile jobIniFile;

            /// <summary>
            /// A set, so repeating a password when adding collapses to one entry.
            /// </summary>
            public HashSet<String> saPassword = new HashSet<String>();
            /// <summary>
            /// Each instance starts with its own MacrosWrapper.
            /// </summary>
            public MacrosWrapper mw = new MacrosWrapper();

            public Boolean bStartNewPrintSession = false;

            public Boolean processFilesLocallyOnly = false;

            public Boolean bCanTryAnotherHelper = true;

            /// <summary>
            /// Copy constructor: copies the file name, adds every password into this instance's own
            /// set, clones the macros and copies the session flag.
            /// </summary>
            public CDataExchange(CDataExchange dataExchange = null)
            {
                if (null==dataExchange) return;

                sFile				=							dataExchange.sFile;
                foreach (var password in dataExchange.saPassword)
                    saPassword		.Add						(	password);
                // Cloning keeps macro changes in the copy from reaching the source's
                // MacrosWrapper.
                mw					=							dataExchange.mw.Clone();
                bStartNewPrintSession                           =                           dataExchange.bStartNewPrintSession;
            }
        }
        /// <summary>
        /// Input for listing files; it has no constructor of its own, so the implicit one calls
        /// CDataExchange with a null source and gets default fields.
        /// </summary>
        public class GetList_DataExchange : CDataExchange
        {
            public HashSet<String> headers;
            public string sINIFilePath;
            public EHelperID helperID = EHelperID.Unknown;
        }
        /// <summary>
        /// Request and result for document inspection: nMode picks what to gather and the count,
        /// size, barcode, metadata and bookmark fields receive the answers.
        /// </summary>
        public class GetInfo_DataExchange : CDataExchange
        {
            public EGetInfoMode nMode;
            public Int32        nPages;
            public Int32        nColorPages;
            public Int32        nGrayPages;
            /// <summary>
            /// sNotEmptyPages and sPageRange are strings, so page sets travel as range text rather
            /// than lists.
            /// </summary>
            public String       sNotEmptyPages;
            public String       sPageRange;

            public List<FileMetadataBase> metadataList;

            public Decimal minColorPixelsQtyPercentThreshold;
            public Decimal minColorChannelsDifferencePercentThreshold;
            public Decimal minEmptyPagePixelsQtyPercentThreshold;

            public Int32 nPaperSheets;
            public EDuplexMode      nDuplexMode = EDuplexMode.AsInPrinter;

            public String sPrinterName = null;

            /// <summary>
            /// Each tuple pairs a page number or index with a size; the unit is given by
            /// getPageSizeUnits, inches by default.
            /// </summary>
            public List<Tuple<Int32, SizeF>> pageSizesList;
            public List<Tuple<Int32, List<String>>> saPagesWithBarcodes;
            public List<Int32> naAcceptableBarcodeFormats;

            public List<Tuple<Int32, Boolean>> colorInfoPageList;

            public List<String> bookmarkList;

            public EHelperID helperID = EHelperID.Unknown;

            public List<CFileData> saEmbeddedFilesList = new List<CFileData>();
            public Utils.FileType nFileType = Utils.FileType.Unknown;

            public EUnitMeasure getPageSizeUnits = EUnitMeasure.inches;

            /// <summary>
            /// Copy constructor: after the base copy it copies counts, thresholds, printer and
            /// duplex data and rebuilds the embedded file, page size and colour lists.
            /// </summary>
            public GetInfo_DataExchange(GetInfo_DataExchange dataExchange = null) : base(dataExchange)
            {
                if (null==dataExchange) return;

                nMode				 = dataExchange.nMode;
                nPages		         = dataExchange.nPages;
                nColorPages		     = dataExchange.nColorPages;
                nGrayPages		     = dataExchange.nGrayPages;
                sPageRange				                  =				dataExchange.sPageRange               ;
                nFileType				                  =				dataExchange.nFileType;

                minColorPixelsQtyPercentThreshold	    =	dataExchange.minColorPixelsQtyPercentThreshold;
                minColorChannelsDifferencePercentThreshold = dataExchange.minColorChannelsDifferencePercentThreshold;
                nPaperSheets				 = dataExchange.nPaperSheets;
                nDuplexMode = dataExchange.nDuplexMode;
                sPrinterName                            = dataExchange.sPrinterName;
                // Each embedded file entry is copied through the CFileData copy constructor, so
                // the copies do not share entry objects.
                foreach (var fd in dataExchange.saEmbeddedFilesList) saEmbeddedFilesList.Add(new CFileData(fd));
                // Lists that are null in the source stay null here; each non-null one is rebuilt
                // tuple by tuple.
                if (dataExchange.pageSizesList!=null)
                {
                    pageSizesList = new List<Tuple<Int32, SizeF>>{};
                    foreach (var item in dataExchange.pageSizesList)
                        pageSizesList.Add(new Tuple<Int32, SizeF>(item.Item1, new SizeF(item.Item2)));
                }
                if (dataExchange.colorInfoPageList != null)
                {
                    colorInfoPageList = new List<Tuple<Int32, Boolean>>{};
                    foreach (var item in dataExchange.colorInfoPageList)
                        colorInfoPageList.Add(new Tuple<Int32, Boolean>(item.Item1, item.Item2));
                }
            }
        }
        /// <summary>
        /// Counts for what would be printed, with the mode selecting which counts to fill.
        /// </summary>
        public class GetToBePrintedInfo_DataExchange : CDataExchange
        {
            public EGetInfoMode nMode;
            public Int32        nPages;
            public Int32        nColorPages;
            public Int32        nGrayPages;
        }

        /// <summary>
        /// Conversion request and result: helper choice, save settings, page edits to apply, and
        /// the output files produced.
        /// </summary>
        public class Convert_DataExchange : CDataExchange
        {
            public EHelperID				helperID						=			EHelperID.							Unknown;
            public List<CFileData>			saOutFilesList					=						new List<CFileData>			(									);
            public List<CPerPageAction> EditOperationsList = new List<CPerPageAction>();
            /// <summary>
            /// Holds one of the C*SaveSettings types as Object, so the consumer picks the target
            /// format by testing its runtime type.
            /// </summary>
            public Object					SaveSettings;
            public String					_sMessageHeader = null;
            public String lastError = null;

            /// <summary>
            /// Parameterless form passes null to the base, leaving all base defaults.
            /// </summary>
            public Convert_DataExchange()
                :
                base(null)
            {
            }
            /// <summary>
            /// Copies save settings, helper and header; SaveSettings is the same object as in the
            /// source, not a copy, while the output list gets new CFileData entries.
            /// </summary>
            public Convert_DataExchange(Convert_DataExchange dataExchange)
                :
                base(dataExchange)
            {
                SaveSettings					=							dataExchange.SaveSettings				;
                helperID						=							dataExchange.helperID					;
                _sMessageHeader = dataExchange._sMessageHeader;
                foreach (var file in dataExchange.saOutFilesList)
                    saOutFilesList				.Add						(	new CFileData(file));
            }
            /// <summary>
            /// Builds a conversion request from an OCR request, taking over its save settings,
            /// helper ID and output file list.
            /// </summary>
            public Convert_DataExchange(OCR_DataExchange dataExchange)
                :
                base(dataExchange)
            {
                SaveSettings					=							dataExchange.SaveSettings				;
                helperID						=							dataExchange.helperID					;
                foreach (var file in dataExchange.saOutFilesList)
                    saOutFilesList				.Add						(	new CFileData(file));
            }
        }

        /// <summary>
        /// Signing request: per-page signer lists, timestamp server and credentials, with lastError
        /// for the result.
        /// </summary>
        public class Sign_DataExchange : CDataExchange
        {
	        public EHelperID		                helperID			=			    EHelperID.	                            Unknown;
	        public List<CFileData>	                saOutFilesList		= 						new List<CFileData>		        ();
	        public Object		                    SaveSettings;
            /// <summary>
            /// Each tuple pairs a page with the signers to apply there.
            /// </summary>
            public List<Tuple<Int32, List<CSignerData>>> lstPagesToSign;
            /// <summary>
            /// Invoked with an Int32 on the first signing; it is null unless a caller assigns it.
            /// </summary>
            public Action<Int32>	                OnFirstSigning;
            public String	                        sTimeStampServerUrl = string.Empty;
            public String lastError = null;
            public String	                        sBasicAuthCredentials = String.Empty;

            public Sign_DataExchange()
                :
                base((CDataExchange)null)
            {
            }
        }
        /// <summary>
        /// Print request: settings in, printed page count out.
        /// </summary>
        public class Print_DataExchange : CDataExchange
        {
	        public EHelperID						helperID			=			EHelperID.			Unknown;
            public CPrintSettings			        PrintSettings;
            public Int32					        nPrintedPages;
            public Print_DataExchange () : base((CDataExchange)null) {}
        }
        /// <summary>
        /// OCR request with defaults of page range "all", resolution 300, up to 10 tasks, the fast
        /// mode and SIMD on, and noise removal off.
        /// </summary>
        public class OCR_DataExchange : CDataExchange
        {
	        public String							sPageRange			=			"all";
	        public Int32							nOCRResolution		=			300;
	        public Int32							nOCRTaskNumberLimit	=			10;
            public HashSet<OCRLanguage> OCRLanguages;
            public Boolean		                    fast				=			true;

            public Boolean		                    simdEnabled			=			true;
	        public Boolean		                    removeNoise			=			false;

	        public List<CFileData>				    saOutFilesList		= 						new List<CFileData>		();
	        public Object		                    SaveSettings;
	        public EHelperID                        helperID;

	        /// <summary>
	        /// Copy constructor; after the base copy it rebuilds the language set and output list
	        /// and copies the remaining options.
	        /// </summary>
	        public OCR_DataExchange(OCR_DataExchange dataExchange = null) : base(dataExchange)
	        {
	            if (null==dataExchange) return;

	            nOCRResolution      =   dataExchange.nOCRResolution;
	            nOCRTaskNumberLimit =   dataExchange.nOCRTaskNumberLimit;
	            OCRLanguages = new HashSet<OCRLanguage>();
	            // Languages are copied into a new set, so adding a language to the copy leaves the
	            // source unchanged.
	            foreach (OCRLanguage item in dataExchange.OCRLanguages)
                    OCRLanguages.Add(item);
	            fast                =   dataExchange.fast;
	            removeNoise         =   dataExchange.removeNoise;
	            SaveSettings        =   dataExchange.SaveSettings;
	            helperID            =   dataExchange.helperID;

                foreach (var file in dataExchange.saOutFilesList)
                    saOutFilesList				.Add						(	new CFileData(file));
            }
        }
        /// <summary>
        /// Extraction of embedded files, with include and exclude masks and the extracted file list
        /// as result.
        /// </summary>
        public class Extract_DataExchange : CDataExchange
        {
	        public String						sOutFolder			=null			;
	        public HashSet<String>				saAttachmentFilesIncludeMasks;
	        public HashSet<String>				saAttachmentFilesExcludeMasks;
	        public Int32						nFileDuplicateNo;

	        public List<CFileData>				saExtractedFilesList			= new List<CFileData>			();
	        public EHelperID		helperID;

            /// <summary>
            /// Accepts any CDataExchange as source and copies only the base fields.
            /// </summary>
            public Extract_DataExchange(CDataExchange dataExchange = null) : base(dataExchange)
            {
            }
        }

        /// <summary>
        /// Combines several input files; each InputFileInfo pairs a path with its page count.
        /// </summary>
        public class Combine_DataExchange : CDataExchange
        {
            public List<InputFileInfo> saFilesList;
	        public Object		SaveSettings;
	        public EHelperID	helperID									=					EHelperID.		Unknown;
	        public List<CFileData>	saOutFilesList 		= new List<CFileData>();
            public Combine_DataExchange()
                :
                base((CDataExchange)null)
            {
            }
            public class InputFileInfo
            {
                public String filepath;
                public Int32 pages;
            }
        }
        /// <summary>
        /// Collage request over an array of file paths with save settings and output list.
        /// </summary>
        public class Collage_DataExchange : CDataExchange
        {
            public String[] saFilesList;
            public Object SaveSettings;
            public EHelperID helperID = EHelperID.Unknown;
            public List<CFileData> saOutFilesList = new List<CFileData>();

            public Collage_DataExchange()
                :
                base((CDataExchange)null)
            {
            }
        }

        /// <summary>
        /// One entry of a print list: source index (-1 if none), path, its own print settings,
        /// result code and per-file macros.
        /// </summary>
        public class CListItemData
	    {
            public Int32						nSrcListItemIndex					=			-1					;
            public String						sFilePath							=			null				;
            public CPrintSettings				PrintSettings						=			null				;
            public Int32						nPrintedPages						=			0					;
            /// <summary>
            /// Starts as RC.ePrintPreExec, so an entry that was never printed keeps that code.
            /// </summary>
            public RC							printRetcode						=			RC.ePrintPreExec		;
            public Dictionary<String, String>   fileMacros;
            public Boolean bStartPrintingOnFrontSide;

	        /// <summary>
	        /// Copy constructor; a null source leaves the defaults, including null PrintSettings.
	        /// </summary>
	        public CListItemData(CListItemData item = null)
	        {
	            if (null==item) return;

                sFilePath                                       =                               item.sFilePath;
	            // A source with null PrintSettings gives the copy a default CPrintSettings rather
	            // than null, since that constructor treats null as "keep defaults".
	            PrintSettings			                        =	    new CPrintSettings          (item.PrintSettings);
	            nPrintedPages			=			item.nPrintedPages;
	            nSrcListItemIndex = item.nSrcListItemIndex;
	            printRetcode = item.printRetcode;
	            // Macros are copied into a new dictionary, so per-file macro changes stay with the
	            // copy.
	            if (item.fileMacros != null)
	            {
	                fileMacros = new Dictionary<String, String>();
	                foreach (var pair in item.fileMacros)
	                    fileMacros.Add(pair.Key, pair.Value);
                }
                bStartPrintingOnFrontSide                   = item.bStartPrintingOnFrontSide;
            }
	    }
        /// <summary>
        /// Print-list request, not derived from CDataExchange: common settings, the item list, its
        /// own macros and passwords, and printed page and file counts as results.
        /// </summary>
        public class PrintList_DataExchange
        {
            public EHelperID            helperID    =  EHelperID.Unknown;
            public CPrintSettings       CommonPrintSettings;
	        public Boolean              bPrintExtraEmptyEvenPageInDuplex;
            public Boolean              bStartNewPrintSession = false;
            public String               sPrintJobName = "Solid print job";
            public List<CListItemData>  itemsList;
            public MacrosWrapper        mw = new MacrosWrapper();
            public HashSet<String>      saPasswords;
            public Int32				nPrintedPages;
            public Int32				nPrintedFiles;
        }
        /// <summary>
        /// Like PrintList_DataExchange but with one PrintSettings for the combined output and
        /// without macros or the extra-empty-page flag.
        /// </summary>
        public class CombineAndPrintList_DataExchange
        {
            public EHelperID helperID = EHelperID.Unknown;
            public CPrintSettings       PrintSettings;
            public Boolean bStartNewPrintSession = false;
            public String sPrintJobName = "Solid print job";
            public List<CListItemData> itemsList;
            public HashSet<String>      saPasswords;
            public Int32                nPrintedPages;
            public Int32                nPrintedFiles;
        }
        /// <summary>
        /// PDF signing with certificate data; the helper defaults to ABCPDF rather than Unknown.
        /// </summary>
        public class PDFSign_DataExchange : CDataExchange
        {
            public String sOutFolder;
            public ExistingFileActions nOverwriteExistingFile;
            public String sDstPassword;
            public CCertData signData;
            
            public EHelperID helperID = EHelperID.   ABCPDF;
            /// <summary>
            /// readonly only fixes the reference: the list can still be filled, but cannot be
            /// replaced.
            /// </summary>
            public readonly List<CFileData> saOutFilesList = new List<CFileData>();

            public PDFSign_DataExchange () : base((CDataExchange)null) {}
        }
        /// <summary>
        /// IMAP connection data; port -1 marks "not specified", and errorDetails with
        /// connectionWarning receive results.
        /// </summary>
        public class IMAP_DataExchange
        {
            public EHelperID helperID = EHelperID.   imapHelper;
            public String sUserName;
            public String sPassword;
            public EImapAuthentication authentication = EImapAuthentication.Login;
            public String sImapSrv;
            public Int32 nServerPort = -1;
            public String sImapStartFolder;
            public SslMode ssl;
            public String errorDetails, connectionWarning;
            public String sAccessToken;
        }

        /// <summary>
        /// POP3 connection data, with the same -1 port default and Login authentication.
        /// </summary>
        public class POP3_DataExchange
        {
            public EHelperID helperID = EHelperID.pop3Helper;
            public String sUserName;
            public String sPassword;
            public EImapAuthentication authentication = EImapAuthentication.Login;
            public String sHostName;
            public Int32 nServerPort = -1;
            public SslMode ssl;
            public String errorDetails;
            public String sAccessToken;
        }
        /// <summary>
        /// Request for print profile names; the helper defaults to Acrobat.
        /// </summary>
        public class PrintProfilesList_DataExchange
        {
            public EHelperID helperID = EHelperID.Acrobat;
            public List<String> profList;
        }
        /// <summary>
        /// Folder name and message counts as returned for an IMAP folder.
        /// </summary>
        public class CIMAPFolder
        {
            public String sName;

            public Int32 nNotSeenMessages;
            public Int32 nRecentMessages;
            public Int32 nTotalMessages;
        }
        /// <summary>
        /// Summary of one mail message, found by sUniqueID; sizes use Int64.
        /// </summary>
        public class CMessageData
        {
            public String sUniqueID;
            public String sSubject;
            public String sFrom;

            public Boolean bHasAttachment;
            public Boolean bIsRecent;
            public Boolean bIsSeen;

            public Int64 nLength;

            public DateTime msgDate;
            public DateTime msgReceivedDate;
        }
        /// <summary>
        /// The folder list is readonly and created up front, so helpers add to it rather than
        /// replace it.
        /// </summary>
        public class IMAP_FoldersList_DataExchange : IMAP_DataExchange
        {
            public readonly List<CIMAPFolder> foldersList = new List<CIMAPFolder>();
            public ImapFolderListMode folderListMode;
            public bool bRecursive = true;
        }
        /// <summary>
        /// Extends the folder listing with mailbox counters and incoming-mail settings for a
        /// connection check.
        /// </summary>
        public class IMAP_CheckConnection_DataExchange : IMAP_FoldersList_DataExchange
        {
            public Int32 messageCount, totalMessageCount, recentMessageCount, firstUnseenMessageNumber, notSeenMessageCount;
            public Tp_IncomingEMailSettings ims;
        }

        /// <summary>
        /// Decides whether every string in a CSearchParameter must match (eAnd) or any one of them
        /// (eOr).
        /// </summary>
        public enum EConcatenationMode
        {
            eAnd,
            eOr
        }
        /// <summary>
        /// A word list with its combining rule; eOr is the default.
        /// </summary>
        public class CSearchParameter
        {
            public List<String> saStrings;
            public EConcatenationMode nConcatenationMode = EConcatenationMode.eOr;
        }

        /// <summary>
        /// Search filters for listing IMAP messages; the found messages are added to messagesList.
        /// </summary>
        public class IMAP_MessagesList_DataExchange : IMAP_DataExchange
        {
            public Boolean bOnlyUnreadMessages;
            public DateTime arrivedSince;
            public DateTime arrivedBefore;
            public String sFromContains;
            public String sSubjectContains;
            public CSearchParameter saBodyContains;
            public CSearchParameter saBodyNotContains;

            public List<CMessageData> messagesList = new List<CMessageData>();
        }
        /// <summary>
        /// Download request; saMessageUniqueIDs maps each wanted message ID to its summary, and
        /// downloaded files are added to saOutFilesList.
        /// </summary>
        public class IMAP_Messages_DataExchange : IMAP_DataExchange
        {
            public String           sOutFolder;
            public ExistingFileActions nOverwriteExistingFile;
            public Boolean          bKeepMessageUnread;
            public MacrosWrapper mw = new MacrosWrapper();
            public readonly Dictionary<String, CMessageData> saMessageUniqueIDs = new Dictionary<String, CMessageData>();

            public readonly List<CMessageFileData> saOutFilesList = new List<CMessageFileData>();
            public Func<String, String, bool> CheckMailBody;    // @param1 - content filepath, param2 - fileextension
        }
        /// <summary>
        /// Actions per message: acts maps each EMessageAction to a string argument.
        /// </summary>
        public class CMessageAction
        {
            /// <summary>
            /// 0.ToString() gives "0", the default ID before a real one is set.
            /// </summary>
            public String sUniqueID = 0.ToString();
            public Dictionary<EMessageAction, String> acts;
        }
        public class IMAP_MessagesActions_DataExchange : IMAP_DataExchange
        {
            public List<CMessageAction> msgsActions = new List<CMessageAction>();
        }
        
        public class MailInputFilters    // fields with Null value must not affect on messages filtering
        {
            /// <summary>
            /// Nullable types let each filter be absent; hasAttachment null means "either way".
            /// </summary>
            public DateTime? arrivedSince, arrivedBefore;
            public String from, subject;
            public List<String> hasTheWords, doesntHaveWords;
            public Boolean? hasAttachment;
        }
        /// <summary>
        /// POP3 message listing; filters null means no filtering.
        /// </summary>
        public class POP3_MessageInfoList_DataExchange : POP3_DataExchange
        {
            public MailInputFilters filters = null;
            public List<CMessageData> messageInfoList = new List<CMessageData>();
        }
        public class POP3_CheckMailBoxSettings_DataExchange : POP3_DataExchange
        {
            public Int32 totalMessageCount;
        }
        /// <summary>
        /// POP3 download with optional filters; the wanted IDs form a set, so duplicate IDs
        /// collapse.
        /// </summary>
        public class POP3_Messages_DataExchange : POP3_DataExchange
        {
            public MailInputFilters filters = null;
            public String sOutFolder;
            public ExistingFileActions nOverwriteExistingFile;
            public MacrosWrapper mw = new MacrosWrapper();

            public HashSet<String> saMessageUniqueIDs = new HashSet<String>();

            public List<CMessageFileData> saOutFilesList = new List<CMessageFileData>();
        }
        /// <summary>
        /// IDs of POP3 messages to delete.
        /// </summary>
        public class POP3_MessagesDelete_DataExchange : POP3_DataExchange
        {
            public HashSet<string> saMessageUniqueIDs = new HashSet<string>();
        }
        /// <summary>
        /// FTP connection data: port 21 by default, Stream transfer, and acceptance of all
        /// certificates turned on by default.
        /// </summary>
        public class FTP_DataExchange
        {
            public EHelperID helperID = EHelperID.ftpHelper;
            public String sUserName;
            public String sPassword;
            public String sHostName;
            public Int32 nServerPort = 21;
            public String loginErrorDetails;
            public SslMode ssl;
            public Boolean bSslAcceptAllCertificates = true;
            public EFtpTransferMode nTransferMode = EFtpTransferMode.Stream;
            public EMoveMode nMoveMode;
        }
        /// <summary>
        /// An FTP listing entry; subitemsList can hold nested entries for folders.
        /// </summary>
        public class CFTPItemData
        {
            public String sName;
            public EFTPItemType nType = EFTPItemType.Unknown;
            public Int64 nLength;
            public DateTime dt;
            public List<CFTPItemData> subitemsList;
        }
        /// <summary>
        /// FTP listing request with optional recursion; results are added to itemsList.
        /// </summary>
        public class FTP_ItemsList_DataExchange : FTP_DataExchange
        {
            public Boolean bRecurseSubFolders;
            public String sActualDir;
            public List<CFTPItemData> itemsList = new List<CFTPItemData>();
        }
        /// <summary>
        /// One download rule: a mask, how deep to search, target folder, copy or move, and
        /// overwrite rule.
        /// </summary>
        public class CFTPItem
        {
            public String sMaskToFindItems;
            public ETraversalMode nTraversalMode = ETraversalMode.NonRecursive;
            public String sOutFolder;
            public ETransferMethod nTransferMethod;
            public ExistingFileActions nOverwriteExistingFile;
        }
        /// <summary>
        /// FTP download of several rules; deleteEmptySubfolders is false unless set.
        /// </summary>
        public class FTP_Items_DataExchange : FTP_DataExchange
        {
            public String sOutFolder;
            public List<CFTPItem> itemsList;
            public Boolean deleteEmptySubfolders;

            public List<CFileData> saOutFilesList = new List<CFileData>();
        }

        /// <summary>
        /// One upload rule mirroring CFTPItem, with a server directory instead of a local folder.
        /// </summary>
        public class CFTPUploadItem
        {
            public String sMaskToFindLocalItems;
            public ETraversalMode nTraversalMode = ETraversalMode.NonRecursive;
            public String sDirOnServer;
            public ETransferMethod nTransferMethod;
            public ExistingFileActions nOverwriteExistingFile;
        }
        /// <summary>
        /// FTP upload request; uploaded files are added to saOutFilesList.
        /// </summary>
        public class FTP_UploadItems_DataExchange : FTP_DataExchange
        {
            public List<CFTPUploadItem> itemsList;

            public List<CFileData> saOutFilesList = new List<CFileData>();
        }
        /// <summary>
        /// SFTP connection data; extra options come through the fts settings object.
        /// </summary>
        public class SFTP_DataExchange
        {
            public EHelperID helperID = EHelperID.sftpHelper;
            public String sUserName;
            public String sPassword;
            public String sHostName;
            public Int32 nServerPort = -1;   //not specified
            public String loginErrorDetails;
            public Tp_FtpSettings fts;
            public EMoveMode nMoveMode;
        }
        /// <summary>
        /// SFTP download, listing and upload requests mirror the FTP ones but build on
        /// SFTP_DataExchange.
        /// </summary>
        public class SFTP_Items_DataExchange : SFTP_DataExchange
        {
            public String sOutFolder;
            public List<CFTPItem> itemsList;

            public List<CFileData> saOutFilesList = new List<CFileData>();
        }
        public class SFTP_ItemsList_DataExchange : SFTP_DataExchange
        {
            public Boolean bRecurseSubFolders;
            public String sActualDir;
            public List<CFTPItemData> itemsList = new List<CFTPItemData>();
        }

        public class SFTP_UploadItems_DataExchange : SFTP_DataExchange
        {
            public List<CFTPUploadItem> itemsList;

            public List<CFileData> saOutFilesList = new List<CFileData>();
        }

        /// <summary>
        /// An address with display name.
        /// </summary>
        public class CMailMSGAddress
        {
            public String sEmail;
            public String sPersonName;
        }
        /// <summary>
        /// One outgoing message; the body comes from sMessageBody or a file path, as text by
        /// default.
        /// </summary>
        public class CMSGItemData
        {
            public List<CMailMSGAddress> targets;
            public List<CMailMSGAddress> cc;
            public List<CMailMSGAddress> bcc;
            public String sSubject;
            public String sMessageBody;
            public String sMessageBodyFilePath;
            public Boolean bodyInTextFormat = true;
            public List<String> saAttachments;
        }
        /// <summary>
        /// SMTP send request: port 587 with Explicit SSL and Login authentication by default.
        /// </summary>
        public class SMTP_SendMessages_DataExchange
        {
            public EHelperID helperID = EHelperID.smtpHelper;
            public String sServerName;
            public Int32 nServerPort = 587;
            public SslMode ssl = SslMode.Explicit;
            /// <summary>
            /// Decimal timeout with default 1; its unit is decided by the consumer.
            /// </summary>
            public decimal timeout = 1;
            public ESmtpAuthentication authentication = ESmtpAuthentication.Login;
            public String sUserName;
            public String sPassword;
            public String sAccessToken;
            public String loginErrorDetails;

            public List<CMSGItemData> messagesList;
            public CMailMSGAddress from;
        }

        /// <summary>
        /// Items of a form upload: CStringTobeUploaded sends a named value, CFileTobeUploaded a
        /// named file with content type.
        /// </summary>
        public class CItemTobeUploaded
        {
            public String sName;
        }
        public class CStringTobeUploaded : CItemTobeUploaded
        {
            public String sValue;
        }
        public class CFileTobeUploaded : CItemTobeUploaded
        {
            public String sContentType;
            public String sFilePath;
        }
        /// <summary>
        /// HTTP upload with optional basic authentication; the server's response bytes are returned
        /// in serverReturn.
        /// </summary>
        public class HTTP_Upload_DataExchange
        {
            public EHelperID helperID = EHelperID.httpHelper;
            public String sURL;
            public Boolean basicAuthentication;
            public String userName, password;
            public List<CItemTobeUploaded> itemsList;
            public Byte[] serverReturn;
            public String errorDetails;
        }

        /// <summary>
        /// Metadata entries carry raw bytes; the PDF, MSG and DOCX kinds add a string dictionary
        /// keyed by the constants below.
        /// </summary>
        public abstract class FileMetadataBase
        {
            public Byte[] binaryData;
        }
        public class FileMetadataPdf : FileMetadataBase
        {
            public Dictionary<String, String> info;

            /// <summary>
            /// Keys for the info dictionary use a "PDF." prefix, so they cannot collide with the
            /// "MSG." keys.
            /// </summary>
            public const String PDF_Author                 = "PDF.Author";
            public const String PDF_CreationDate           = "PDF.CreationDate";
            public const String PDF_Creator                = "PDF.Creator";
            public const String PDF_Keywords               = "PDF.Keywords";
            public const String PDF_ModificationDate       = "PDF.ModificationDate";
            public const String PDF_Producer               = "PDF.Producer";
            public const String PDF_Subject                = "PDF.Subject";
            public const String PDF_Title                  = "PDF.Title";
            public const String PDF_Trapped                = "PDF.Trapped";
            public const String PDF_Version                = "PDF.Version";
        }
        public class FileMetadataExif : FileMetadataBase
        {
        }
        public class FileMetadataIptc : FileMetadataBase
        {
        }
        public class FileMetadataIcc : FileMetadataBase
        {
        }
        public class FileMetadataXmp : FileMetadataBase
        {
        }
        /// <summary>
        /// Message metadata keys, used the same way as the PDF ones.
        /// </summary>
        public class FileMetadataMSG : FileMetadataBase
        {
            public Dictionary<String, String> info;

            public const String MSG_MessageDeliveryTime = "MSG.MessageDeliveryTime";
            public const String MSG_FromAddress        = "MSG.FromAddress";
            public const String MSG_FromName           = "MSG.FromName";
            public const String MSG_ToAddress          = "MSG.ToAddress";
            public const String MSG_CcAddress          = "MSG.CcAddress";
            public const String MSG_BccAddress         = "MSG.BccAddress";
            public const String MSG_ToName             = "MSG.ToName";
            public const String MSG_Subject            = "MSG.Subject";
        }

        /// <summary>
        /// DOCX metadata with a single key constant, which has no prefix.
        /// </summary>
        public class FileMetadataDocX : FileMetadataBase
        {
            public Dictionary<String, String> info;

            public const String SharePointID = "SharePointID";
        }

        /// <summary>
        /// Signing input: certificate with password, timestamp service, page number, rectangle and
        /// a lock flag; the image and text subclasses add the visible signature content.
        /// </summary>
        public class CCertData
        {
            public X509Certificate2 xCert;
            public String sPassword;
            public String sTimestampServiceUrl;
            public Int32 nPagesNo;
            public Rectangle rc;
            public Boolean bLockPDF;
        }
        public class CImageSignatureData : CCertData
        {
            public String sImagePath;
        }
        public class CTextSignatureData : CCertData
        {
            public String sReason;
            public String sLocation;
        }
        /// <summary>
        /// Process-wide options: timeout, PDF print API, log and temp paths, the progress callback
        /// and helper toggles.
        /// </summary>
        public class CGlobalSettings
	    {
	        /// <summary>
	        /// 10 * 60 * 1000 = 600000 milliseconds, a ten-minute default.
	        /// </summary>
	        public Int32				nTimeoutInMilliseconds			=									10 * 60 * 1000;
	        public EPDFPrintAPI		    m_nPDFPrintMode							    =			EPDFPrintAPI.			ePrintDocument		;
	        public String				m_sLogFilePath;
	        public String				m_sTempFolderPath;
	        /// <summary>
	        /// Receives CDataCallback progress records by reference; null unless a caller assigns
	        /// one.
	        /// </summary>
	        public TPCallback			Callback;
	        public Boolean				m_bUseABC;
	        public Boolean				m_bUseTesseract;
	        public Boolean				m_bUseCopyOfTheSourceFile;
	        public Boolean				m_bTryUseActiveComInstance;
            public XmlLogger log;
        }
        /// <summary>
        /// -1 for width and height marks a size that was not given.
        /// </summary>
        public class CPageSize
        {
            public Decimal width = -1, height = -1;
        }
	    /// <summary>
	    /// String-keyed settings for loading sources, each key a constant below; values are boxed,
	    /// so a value's stored type decides which typed getter can read it.
	    /// </summary>
	    public class CLoadingSettings
        {
            public const String PDF_DrawAnnotations              =    "PDF.DrawAnnotations";        // Boolean type
            public const String PDF_PortfolioFilesSorting        =    "PDF.PortfolioFilesSorting";  // String[] type. Mask template to sort files. Example "*.pdf, *.eml, *.*"
            public const String PDF_FromHtmlPageSize             =    "PDF.FromHtmlPageSize";       // m_nPageWidth, m_nPageHeight are set in inches
            public const String PDF_FromMailPageSize             =    "PDF.FromMailPageSize";       // m_nPageWidth, m_nPageHeight are set in inches
            public const String PDF_UpdateCertificateIcon        =    "PDF.UpdateCertificateIcon";  // Boolean type
            public const String PDF_LoadImageAsJPEG              =    "PDF.LoadImageAsJPEG";
            public const String PDF_LoadImageAsJPEGQuality       =    "PDF.LoadImageAsJPEGQuality";
            public const String PDF_ExtractAttachmentsHelperId   =    "PDF.ExtractAttachmentsHelperId";
            public const String PDF_PdfPageResizeHelperId        =    "PDF.PdfPageResizeHelperId";
            public const String PDF_Pdf2PdfEditingHelperId       =    "PDF_Pdf2PdfEditingHelperId";
            public const String PDF_PdfAInsidePDFiumHelperId     =    "PDF.PdfAInsidePDFiumHelperId";
            public const String PDF_ConsiderTransparencyDuringRendering = "PDF.ConsiderTransparencyDuringRendering";

            public const String PDF_DocumentToCollageRasterisationResolution = "PDF_DocumentToCollageRasterisationResolution";

            public const String CAD_PaperSizeLimit               =    "CAD.PaperSizeLimit";
            public const String CAD_FontsFolders                 =    "CAD.FontsFolders";
            public const String CAD_WorksheetName                =    "CAD.WorksheetName";
            public const String CAD_SplitWorksheets              =    "CAD.SplitWorksheets";
            public const String CAD_eDrawingsHelperPath          =    "CAD.eDrawingsHelperPath";
            public const String CAD_DefaultLineWeight            =    "CAD.DefaultLineWeight";
            public const String CAD_IVHelperPath                 =    "CAD.IVHelperPath";
            public const String CAD_PrintModelView               =    "CAD.PrintModelView";
            public const String CAD_PageMargins                  =    "CAD.PageMargins";
            public const String CAD_DRHelperPath                 =    "CAD.DRHelperPath";
            public const String CAD_DisplayLineWeight            =    "CAD.DisplayLineWeight";
            public const String CAD_FontsToBold                  =    "CAD.FontsToBold";
            public const String CAD_SkipLayersWithoutPlotEnabledFlag = "CAD.SkipLayersWithoutPlotEnabledFlag";
            public const String CAD_LoadAsGrayscale              =    "CAD.LoadAsGrayscale";
            public const String CAD_CTBFilepath                  =    "CAD.CTBFilepath";

            public const String XLS_WorksheetNames	             =    "XLS.WorksheetNames";
            public const String XLS_SplitWorksheets	             =    "XLS.SplitWorksheets";
            public const String XLS_HideMainWnd	                 =    "XLS.HideMainWnd";
            public const String XLS_ExportScaleMode	             =    "XLS.ExportScaleMode";
            public const String XLS_ExportZoomPercent            =    "XLS.ExportZoomPercent";
            public const String XLS_ExportPageOrientation        =    "XLS.ExportPageOrientation";
            public const String XLS_PrintHeadings                =    "XLS.PrintHeadings";
            public const String XLS_PrintComments                =    "XLS.PrintComments";
            public const String XLS_Gridlines                    =    "XLS.Gridlines";
            public const String XLS_AutoFitColumns               =    "XLS.AutoFitColumns";

            public const String DOC_UpdateFields	             =    "DOC.UpdateFields";
            public const String DOC_MarkupMode	                 =    "DOC.MarkupMode";
            public const String DOC_SkipComments                 =    "DOC.SkipComments";
            public const String DOC_HideRevisions	             =    "DOC.HideRevisions";
            public const String DOC_ExportCreateBookmarks        =    "DOC.ExportCreateBookmarks";
            public const String DOC_EnableMacros                 =    "DOC.EnableMacros";
            public const String DOC_MailMerge                    =    "DOC.MailMerge";
            public const String DOC_MailMergeDataSource          =    "DOC.MailMergeDataSource";
            public const String DOC_DownscaleShapesToPageSize    =    "DOC.DownscaleShapesToPageSize";

            public const String ZPL_dpmm                         =    "ZPL.dpmm";
            public const String ZPL_AutoSize                     =    "ZPL.AutoSize";
            public const String ZPL_Width                        =    "ZPL.Width";
            public const String ZPL_Height                       =    "ZPL.Height";
            public const String ZPL_ProxyHost                    =    "ZPL.ProxyHost";
            public const String ZPL_ProxyPort                    =    "ZPL.ProxyPort";
            public const String ZPL_MaxLabelsPerRequest          =    "ZPL.MaxLabelsPerRequest";
            public const String ZPL_NextRequestTimeout           =    "ZPL.NextRequestTimeout";

            public const String PCL_LinesPerPage                 =    "PCL.LinesPerPage";
            public const String PCL_GhostPCLPath                 =    "PCL.GhostPCLPath";
            public const String PCL_DetectPLTFileDimension       =    "PCL.DetectPLTFileDimension";

            public const String XPS_GhostXPSPath                 =    "XPS.GhostXPSPath";

            public const String TEXT_PaperSize                   =    "TEXT.PaperSize";
            public const String TEXT_PageMargins                 =    "TEXT.PageMargins";
            public const String TEXT_FontSize                    =    "TEXT.FontSize";
            public const String TEXT_LogFont                     =    "TEXT.LogFont";
            public const String TEXT_Color                       =    "TEXT.Color";
            public const String TEXT_CodePage                    =    "TEXT.CodePage";
            public const String TEXT_LineSpacing                 =    "TEXT.LineSpacing";

            public const String HTML_PageMargins                 =    "HTML.PageMargins";
            public const String HTML_ZoomLevel                   =    "HTML.ZoomLevel";
            public const String HTML_WBHelperPath                =    "HTML.WBHelperPath";
            public const String HTML_AutoFitX                    =    "HTML.AutoFitX";
            public const String HTML_AutoFitY                    =    "HTML.AutoFitY";
            public const String HTML_CodePage                    =    "HTML.CodePage";
            public const String HTML_AllowProprietaryMediaFormats = "HTML.AllowProprietaryMediaFormats";

            public const String KOMPAS_ExecutablePath            =     "KOMPAS.ExecutablePath";

            public const String MSG_DateCulture                  =    "MSG.DateCulture";
            public const String MSG_HeaderFontName               =    "MSG.HeaderFontName";
            public const String MSG_PageBreakAfterMessageHeader  =    "MSG.PageBreakAfterMessageHeader";
            public const String MsgExtractAttachmentsHelperId    =    "MsgExtractAttachmentsHelperId";
            public const String FileList2IniHelperId             =    "FileList2IniHelperId";
            public const String OcrHelperId                      =    "OcrHelperId";
            public const String PrintFileListHelperId            =    "PrintFileListHelperId";
            public const String MSG_KeepHeader                   =    "MSG.KeepHeader";
            public const String MSG_PageMargins                  =    "MSG.PageMargins";
            public const String MSG_IgnoreIndents                =    "MSG.IgnoreIndents";
            public const String MSG_FixTextRowsWidth             =    "MSG.FixTextRowsWidth";

            public const String Visio_PauseAfterLoadingFile      =    "Visio.PauseAfterLoadingFile";

            public const String eDrawings_ScaleMode              =    "eDrawings.ScaleMode";

            public const String RasterImageHelperId              =    "RasterImageHelperId";

            public const String ImageRaster_ColorProfileAction = "ImageRaster.ColorProfileAction";
            public const String RebexMHT2PDFHelperId           =    "RebexMHT2PDFHelperId";

            public const String SkipRepeatedPages = "SkipRepeatedPages";

            public const String CorruptFileAction = "CorruptFileAction";

            public const String SharePointIDReaderHelper = "SharePointIDReaderHelper";

            public const String PPT_PrintNotes                   =    "PPT.PrintNotes";
            public const String PPT_PrintOutputType              =    "PPT.PrintOutputType";

            public const String Aspose_RenderPageLayoutCallback  =    "Aspose.RenderPageLayoutCallback";

            public const String CSV_Separator                    =    "CSV.Separator";
            public const String CSV_AutoFitColumns               =    "CSV.AutoFitColumns";

            public const String SolidWorks_AppClose              =    "SolidWorks.AppClose";
            public const String AcrobatWord2PDFHelperId          =    "AcrobatWord2PDFHelperId";
            public const String BarcoderPDF2BitmapResolution     =    "Barcoder.PDF2BitmapResolution";

            public const String xRechnung_XslFolder              =     "xRechnung.XslFolder";
            public const String xRechnung_Xsl2XRFile             =     "xRechnung.Xsl2XRFile";
            public const String xRechnung_Xsl2HTMLFile           =     "xRechnung.Xsl2HTMLFile";

            public const String ABCPDF_PrintUsingPatagames       =     "ABCPDF.PrintUsingPatagames";
            public const String EO_RenderHTMLAsForPrinting       =     "EO.RenderHTMLAsForPrinting";

            /// <summary>
            /// Each CLoadingSettings gets its own dictionary and its own default objects, such as
            /// margins and page sizes. The initializer calls Add, so a repeated key would throw
            /// when the object is built. Keys with no entry here, for example HTML_WBHelperPath or
            /// OcrHelperId, read as null or as the caller's default until SetValue stores them. The
            /// CAD paper-size entry builds a PaperSize, whose width and height are hundredths of an
            /// inch, with a new Guid as its name.
            /// </summary>
            public Dictionary<String, Object>
                                m_HelperSettingsDict = new Dictionary<String, Object>()
            {
                { PDF_DrawAnnotations                       ,   true                                            },
                { PDF_FromHtmlPageSize                      ,   new CPageSize()                                 },
                { PDF_FromMailPageSize                      ,   new CPageSize()                                 },
                { PDF_PortfolioFilesSorting                 ,   null                                            },
                { PDF_UpdateCertificateIcon                 ,   false                                           },
                { PDF_LoadImageAsJPEG,                          false                                           },
                { PDF_LoadImageAsJPEGQuality,                   75                                              },
                { PDF_ExtractAttachmentsHelperId,               EHelperID.AsposePDF                              },
                { PDF_PdfAInsidePDFiumHelperId,                 EHelperID.AsposePDF                              },
                { PDF_ConsiderTransparencyDuringRendering,      false                                           },
                { PDF_DocumentToCollageRasterisationResolution, 200                                          },

                { CAD_PaperSizeLimit                        ,   new PaperSize(
                                                                    Guid.NewGuid().ToString(),
                                                                    (Int32)Math.Round(Common.MM2Inch(297)*100),     // width and height in hundredths of an inch
                                                                    (Int32)Math.Round(Common.MM2Inch(420)*100)
                                                                )                                                   },
                { CAD_FontsFolders                          ,   null                                            },
                { CAD_WorksheetName                         ,   "*all*"                                         },
                { CAD_SplitWorksheets                       ,   false                                           },
                { CAD_eDrawingsHelperPath                   ,   null                                            },
                { CAD_DefaultLineWeight                     ,   -1 /*in millimetres; -1 means default value*/  },
                { CAD_IVHelperPath                          ,   null                                            },
                { CAD_PrintModelView                        ,   TaskInvoker.CadPrintModelView.FitPage           },
                { CAD_PageMargins                           ,   new CPageMargins(0,0,0,0)                       },
                { CAD_DisplayLineWeight                     ,   EDisplayLineWeight.AsInDocument                 },
                { CAD_FontsToBold                           ,   false                                           },
                { CAD_SkipLayersWithoutPlotEnabledFlag      ,   false },
                { CAD_LoadAsGrayscale                       ,   false },
                { XLS_WorksheetNames	                    ,   new List<String>{"*all*"}                       },
                { XLS_SplitWorksheets	                    ,   false                                           },
                { XLS_HideMainWnd		                    ,   true                                            },
                { XLS_ExportScaleMode	                    ,   EScaleMode.AsIs                                 },      // now valid values are only AsIs or ZoomLevel
                { XLS_ExportZoomPercent                     ,   100                                             },
                { XLS_PrintHeadings                         ,   false                                           },
                { XLS_PrintComments                         ,   Constants.XlPrintLocation.xlAsInDocument        },
                { XLS_ExportPageOrientation                 ,   EPageOrientation.AsInDocument                   },
                { XLS_Gridlines                             ,   false                                           },
                { XLS_AutoFitColumns                        ,   false                                           },

                { DOC_UpdateFields	                        ,   false                                           },
                { DOC_MarkupMode	                        ,   EDOCMarkupMode.AsIs                             },
                { DOC_SkipComments                          ,   false                                           },
                { DOC_HideRevisions	                        ,   false                                           },
                { DOC_ExportCreateBookmarks                 ,   EDOCExportCreateBookmarks.wdExportCreateWordBookmarks},
                { DOC_EnableMacros                          ,   false                                           },
                { DOC_MailMerge                             ,   false                                           },
                { DOC_MailMergeDataSource                   ,   ""                                              },
                { DOC_DownscaleShapesToPageSize             ,   false                                           },

                { ZPL_dpmm                                  ,   8                                               },
                { ZPL_AutoSize                              ,   false                                           },
                { ZPL_Width                                 ,   Common.Inch2MM(4)                                 },
                { ZPL_Height                                ,   Common.Inch2MM(6)                                 },
                { ZPL_ProxyHost                             ,   null                                            },
                { ZPL_ProxyPort                             ,   0                                               },
                { ZPL_MaxLabelsPerRequest                   ,   30                                              },
                { ZPL_NextRequestTimeout,                       1000                                            },
                { PCL_LinesPerPage                          ,   -1                                              },
                { PCL_GhostPCLPath                          ,   null /*means autodetect needed*/                },
                { PCL_DetectPLTFileDimension,                   true                                            },

                { XPS_GhostXPSPath                          ,   null /*means autodetect needed*/                },

                { TEXT_PaperSize	                        ,   new CPageSize                                   {   width   =       Common.Inch2MM(8.27m),
                                                                                                                    height  =       Common.Inch2MM(11.69m)           }       },
                { TEXT_PageMargins	                        ,   new CPageMargins(0,0,0,0)                       },
                { TEXT_FontSize		                        ,   11d                                             },
                { TEXT_LogFont                              ,   new CLogFont                                    {   sFaceName = "Consolas"                                }   },
                { TEXT_Color                                ,   Color.Black                                     },
                { TEXT_CodePage                             ,   -1                                              },
                { TEXT_LineSpacing                          ,   0.15 /*dpm*/                                    },
                { HTML_PageMargins                          ,   new CPageMargins(0,0,0,0)                       },
                { HTML_ZoomLevel                            ,   0d                                              },
                { HTML_AutoFitX                             ,   EHtmlToPdfAutoFitMode.ShrinkToFit               },
                { HTML_AutoFitY                             ,   EHtmlToPdfAutoFitMode.None                      },
                { HTML_CodePage                             ,   -1                                              },
                { HTML_AllowProprietaryMediaFormats         ,   true                                            },
                { KOMPAS_ExecutablePath                     ,   null                                            },
                { CAD_DRHelperPath                          ,   null                                            },
                { MSG_DateCulture                           ,   null                                            },
                { MSG_HeaderFontName                        ,   "Arial"                                         },
                { MSG_PageBreakAfterMessageHeader           ,   false                                           },
                { MsgExtractAttachmentsHelperId,                EHelperID.Rebex                                 },
                { MSG_KeepHeader                            ,   true                                            }, // Aspose.PDF specific
                { MSG_PageMargins                           ,   new CPageMargins(0,0,0,0)                       },
                { MSG_IgnoreIndents,                            false                                           },
                { MSG_FixTextRowsWidth,                         false                                           },
                { Visio_PauseAfterLoadingFile,                  3000                                            },
                { eDrawings_ScaleMode,                          EScaleMode.Shrink                               },
                { RasterImageHelperId,                          Utils.RasterImageHelperId.GDI                   },
                { ImageRaster_ColorProfileAction,               ColorProfileAction.Nothing                      },
                { RebexMHT2PDFHelperId,                         EHelperID.AsposeWords                           },
                { SkipRepeatedPages,                            false                                           },
                { CorruptFileAction,                            Utils.CorruptFileAction.ReturnAsIs              },
                { SharePointIDReaderHelper,                     EHelperID.AsposeWords                           },
                { PPT_PrintNotes,                               EPPTNotesMode.AsIs                              },
                { PPT_PrintOutputType,                          Constants.PpPrintOutputType.ppPrintOutputSlides },
                { Aspose_RenderPageLayoutCallback,              true                                            },
                { CSV_Separator,                                ";"                                             },
                { CSV_AutoFitColumns,                           true                                            },
                { SolidWorks_AppClose,                          false                                           },
                { AcrobatWord2PDFHelperId,                      EHelperID.AsposeWords                           },
                { BarcoderPDF2BitmapResolution,                 200                                             },
                { xRechnung_XslFolder,                          null                                            },
                { xRechnung_Xsl2XRFile,                         null                                            },
                { xRechnung_Xsl2HTMLFile,                       null                                            },
                { ABCPDF_PrintUsingPatagames,                   false                                           },
                { EO_RenderHTMLAsForPrinting,                   false                                           }
            };
            /// <summary>
            /// Returns the stored value, or null if the key is missing or null; a stored null, such
            /// as PDF_PortfolioFilesSorting's default, looks the same as a missing key.
            /// </summary>
            public Object GetValue(string key)
            {
                // The indexer throws for a missing or null key, and the catch turns that into
                // null.
                try { return m_HelperSettingsDict[key]; } catch (Exception) { return null; }
            }
            /// <summary>
            /// Returns the value only if it is a boxed Boolean; a missing key or any other type
            /// gives defValue.
            /// </summary>
            public Boolean GetBoolDefaulted (String key, Boolean defValue)
            {
                Object o;

                // Example: GetBoolDefaulted(PDF_DrawAnnotations, false) returns true from the
                // defaults, while a key holding the string "true" returns false.
                return m_HelperSettingsDict.TryGetValue(key, out o) && o is Boolean ? (Boolean)o : defValue;
            }
            /// <summary>
            /// Matches only a boxed Int32: ZPL_MaxLabelsPerRequest returns 30, but TEXT_FontSize,
            /// stored as the Double 11, returns defValue.
            /// </summary>
            public Int32 GetIntDefaulted (String key, Int32 defValue)
            {
                Object o;

                return m_HelperSettingsDict.TryGetValue(key, out o) && o is Int32 ? (Int32)o : defValue;
            }
            /// <summary>
            /// Matches only a boxed Decimal. None of the defaults above is written as a decimal
            /// literal, so TEXT_LineSpacing (a Double 0.15) returns defValue here;
            /// TryGetNumericValue converts such values.
            /// </summary>
            public Decimal GetDecimalDefaulted (String key, Decimal defValue)
            {
                Object o;

                return m_HelperSettingsDict.TryGetValue(key, out o) && o is Decimal ? (Decimal)o : defValue;
            }
            /// <summary>
            /// Returns the value only if it is a string; CSV_Separator yields ";" and a null entry
            /// yields defValue.
            /// </summary>
            public String GetStringDefaulted (String key, String defValue = null)
            {
                Object o;
                
                return m_HelperSettingsDict.TryGetValue(key, out o) && o is String ? (String)o : defValue;
            }
            /// <summary>
            /// Generic form: the boxed value must be T itself, or a type T accepts, so an enum
            /// entry needs its exact enum type and a null entry returns defValue.
            /// </summary>
            public T GetValueDefaulted<T> (String key, T defValue = default)
            {
                Object o;

                return m_HelperSettingsDict.TryGetValue(key, out o) && o is T ? (T)o : defValue;
            }
            /// <summary>
            /// Reads any stored numeric type and widens it to Decimal; returns false, with value
            /// -1, for a missing key, a null value, a non-numeric type or a value Decimal cannot
            /// hold.
            /// </summary>
            public Boolean TryGetNumericValue (String key, out Decimal value)
            {
                // Set before any check so every false return leaves -1 in value.
                value = -1;

			    try
			    {
				    // ContainsKey throws for a null key; the outer catch turns that into false.
				    if (m_HelperSettingsDict.ContainsKey(key))
				    {
					    var o = m_HelperSettingsDict[key];

					    // A stored null makes GetType throw, which is caught; types such as
					    // Boolean, String or objects fall through the switch to false.
					    switch (Type.GetTypeCode(o.GetType()))
					    {
					        case TypeCode.Char	:	value = (Decimal)(Char   )o;	return true;
						    case TypeCode.SByte	:   value = (Decimal)(SByte  )o;	return true;
						    case TypeCode.Byte	:   value = (Decimal)(Byte   )o;	return true;
						    case TypeCode.Int16	:   value = (Decimal)(Int16  )o;	return true;
						    case TypeCode.UInt16:   value = (Decimal)(UInt16 )o;	return true;
						    case TypeCode.Int32	:   value = (Decimal)(Int32  )o;	return true;
						    case TypeCode.UInt32:   value = (Decimal)(UInt32 )o;	return true;
						    case TypeCode.Int64	:   value = (Decimal)(Int64  )o;	return true;
						    case TypeCode.UInt64:   value = (Decimal)(UInt64 )o;	return true;
						    case TypeCode.Single:   value = (Decimal)(Single )o;	return true;
						    case TypeCode.Double:   value = (Decimal)(Double )o;	return true;
						    // Examples: CAD_DefaultLineWeight (Int32 -1) gives -1 and true;
						    // TEXT_LineSpacing (Double 0.15) gives 0.15 and true; a Double NaN
						    // throws during conversion and returns false with -1.
						    case TypeCode.Decimal:  value = (Decimal)(Decimal)o;    return true;
					    }
				    }
			    }
			    catch (Exception) {}

                // Reached for missing keys, unsupported types and caught exceptions.
                return false;
            }
            /// <summary>
            /// Adds the key or overwrites its value; a null key throws inside and is ignored, so
            /// nothing is stored.
            /// </summary>
            public void SetValue(string key, object val)
            {
                try { m_HelperSettingsDict[key] = val; } catch (Exception) { }
            }
        }

        /// <summary>
        /// One produced or found file with size, time, macros, portfolio index, message time and a
        /// duplicate index (-1 when none).
        /// </summary>
        public class CFileData
        {
            public String m_sFileName;
            public Int64 m_nFileSize;
            public DateTime m_nLastModifiedTime;
            public MacrosWrapper m_MacrosWrapper;
            public Int32 m_nPortfolioIndex;
            public DateTime m_MessageDeliveryTime;
            public Int32 duplicateIndex = -1;
            public String srcFileName;

            /// <summary>
            /// Builds an entry from a path plus optional details. A call with a bare null is
            /// ambiguous with the copy constructor and does not compile, while new CFileData()
            /// picks the copy constructor.
            /// </summary>
            public CFileData (String sFile, Int64 nSize = 0, DateTime nLastModifiedTime = default(DateTime), MacrosWrapper mw = null, Int32 nPortfolioIndex = 0, DateTime MessageDeliveryTime = default(DateTime), Int32 di = -1)
            {
                m_sFileName = sFile;
                m_nFileSize = nSize;
                m_nLastModifiedTime = nLastModifiedTime;
                m_MacrosWrapper = mw;
                m_nPortfolioIndex = nPortfolioIndex;
                m_MessageDeliveryTime = MessageDeliveryTime;
                duplicateIndex = di;
            }
            /// <summary>
            /// Copy constructor: a null source gives an empty name, zeros and -1; otherwise fields
            /// are copied and the MacrosWrapper reference is shared, not cloned.
            /// </summary>
            public CFileData(CFileData data = null)
            {
                if (data == null)
                {
                    m_sFileName = "";
                    m_nFileSize = 0;
                    m_nLastModifiedTime = default(DateTime);
                    m_MacrosWrapper = null;
                    m_nPortfolioIndex = 0;
                    m_MessageDeliveryTime = default(DateTime);
                    duplicateIndex = -1;
                }
                else
                {
                    m_sFileName = data.m_sFileName;
                    m_nFileSize = data.m_nFileSize;
                    m_nLastModifiedTime = data.m_nLastModifiedTime;
                    m_MacrosWrapper = data.m_MacrosWrapper;
                    m_nPortfolioIndex = data.m_nPortfolioIndex;
                    m_MessageDeliveryTime = data.m_MessageDeliveryTime;
                    duplicateIndex = data.duplicateIndex;
                }
            }
        }
        /// <summary>
        /// A downloaded mail file remembers its message ID; duplicateIndex is always passed as -1.
        /// </summary>
        public class CMessageFileData : CFileData
        {
            public String m_sMessageUniqueID;
            public CMessageFileData (String sFile, Int64 nSize, DateTime nLastModifiedTime, MacrosWrapper mw, Int32 nPortfolioIndex = 0, DateTime MessageDeliveryTime = default(DateTime), String sMessageUniqueID = null) : base(sFile, nSize, nLastModifiedTime, mw, nPortfolioIndex, MessageDeliveryTime, -1)
            {
                m_sMessageUniqueID = sMessageUniqueID;
            }
        }

        /// <summary>
        /// Describes what a helper offers: procedure, info modes, needed external apps, and source
        /// and target file types.
        /// </summary>
        public class CHelperInfo
        {
	        public EProcID procedureID = EProcID.Undefined;
	        public List<EGetInfoMode> getInfoMode;
	        public List<EAppID> externalAppsIDs;
	        public List<EFileType> srcFilesList;
	        public List<EFileType> dstFilesList;
            public Boolean checkInstalledApps = true;
	        public Boolean uploadingFileToInternet = false;
        }

        /// <summary>
        /// Numeric helper IDs grouped by range: small numbers for office and CAD applications, 23
        /// to 69 for internal helpers, 100 and up for library-based ones, 1000 and up for list
        /// printing, 1100 and up for network helpers.
        /// </summary>
        public enum EHelperID
        {
            /// <summary>
            /// -1 marks no helper chosen; most exchange objects default to it.
            /// </summary>
            Unknown         = -1,

            // Office/CAD helpers
            Word            = 0,
            Excel           = 1,
            PowerPoint      = 2,
            Visio           = 3,
            Outlook         = 4,
            Publisher	    = 5,
            Project         = 6,
            OpenOffice      = 20,
            SolidEdge       = 21,
            SolidWorks      = 22,

            // Internal helpers
            GDIImage        = 23,
            PatagamesPdfium = 30,
            ABCPDF          = 31,
            Rebex           = 32,
            TesseractOCR    = 33,
            SharpCompress   = 34,
            ZebraHelper     = 35,
            CorelDraw       = 36,
            Acrobat         = 37,
            GhostScript     = 38,
            GPHelper        = 39,
            ChromeHelper    = 40,
            CCadLibHelper   = 41,
            ABCImageHelper  = 42,
            GhostPCL        = 43,
            XPSHelper       = 44,
            EDrawingsHelper = 45,
            MCad            = 47,
            XML             = 48,
            TEXT            = 49,
            Notepad         = 50,
            PST             = 51,
            InventorViewHelper = 52,
            Wordpad         = 53,
            P7M             = 54,
            EOPdf           = 55,
            DirectPrintHelper = 56,
            PdfSharpHelper  = 57,
            InDesign        = 59,
            KOMPAS          = 60,
            DesignReviewHelper = 61,
            VCardHelper = 62,
            VCalHelper = 63,
            InventorHelper = 64,
            ImageMagickHelper = 65,
            ComicBookHelper = 66,
            GhostXPS = 67,
	        ZplHelper = 68,
            CADHelper = 69,

	        AsposeWords = 100,
            AsposeCells = 101,
            AsposePDF   = 102,
            
        	PatagamesPdfiumList = 1000,
        	PatagamesPdfiumCombineAndPrintList  = 1001,
            AsposePDFList                       = 1002,
            AsposePDFCombineAndPrintList = 1003,

	        imapHelper = 1100,
	        pop3Helper = 1101,
	        ftpHelper = 1110,
	        sftpHelper = 1111,
	        smtpHelper = 1112,
	        httpHelper = 1113,

            /// <summary>
            /// 1120 stands alone between the network helpers and the alternate names.
            /// </summary>
            xRechnung   = 1120,

            // other spellings used by callers
            FCTP_UNDEFINED_HELPER = Unknown,
            /// <summary>
            /// These names share values with earlier members, so a switch cannot list both a name
            /// and its synonym as cases, and Enum.ToString on a shared value may return either
            /// name.
            /// </summary>
            PPTHelper       = PowerPoint,
            GDIImageHelper  = GDIImage,
            GhostscriptPlugin = GhostScript,
            GPInterfaceHelper = GPHelper,
            MsgExtractAttachments = Rebex,
            MiscBased_fume_ExtractEMbedded = Rebex,
            EML_Retriever   = Rebex,
            mutoolToText    = PatagamesPdfium,
            Helper_SaveFiles = AsposePDF,
            ehFlooProc      = PatagamesPdfiumList,
            TlPrintFilesHelper = PatagamesPdfiumCombineAndPrintList,
            TlPrintFilesHelperSimple = PatagamesPdfiumCombineAndPrintList,
            /// <summary>
            /// Unlike the synonyms around it, this member has its own value, 1130, not taken by any
            /// other member.
            /// </summary>
            TagLibMp3_ExtractCoverArt_AndMuDeobfusc = 1130
        }

        /// <summary>
        /// Procedure IDs: 0 to 13 for whole-document operations, 100 and up for page edits, 200 and
        /// up for print features, 1000 and up for list operations.
        /// </summary>
        public enum EProcID : int
        {
            Undefined                       = -1,

            GetDocInfo                      = 0,
            ConvertFile                     = 1,
            ExtractEmbeddedFiles            = 2,
            OCR                             = 3,
            Print                           = 4,
            CopyFile                        = 5,
            CombineList                     = 6,
            MovingTextObjects               = 7,
            RemovingUnusedPages             = 8,
            FindingPagesToOCR               = 9,
            SignFile                        = 10,   // sign file
            BasePreview                     = 11,
            ViewFile                        = 12,
            FillFormFields                  = 13,
            /// <summary>
            /// Synonyms: None is -1, the GetInfo names are 0, the Convert names are 1 and PrintFile
            /// is 4.
            /// </summary>
            None                            = Undefined,
            GetInfo                         = GetDocInfo,
            eGetInfo                        = GetDocInfo,
            GetInfo_GetPageCount            = GetDocInfo,
            CalculateTotalPagesQuantity     = GetDocInfo,
            Convert                         = ConvertFile,
            eConvert                        = ConvertFile,
            FCTP_CONVERTFILE                = ConvertFile,
            PrintFile                       = Print,

	        /// <summary>
	        /// Page-edit IDs run from 100 to 128, with 107 and 111 left unassigned.
	        /// </summary>
	        PageAutoRotate                  = 100,
	        PageSplit                       = 101,
            AddTextWatermark                = 102,
	        AddImageWatermark               = 103,
	        AddTextAnnotation               = 104,
	        PageResize                      = 105,
	        PageRotate                      = 106,
	        PageGrayscale                   = 108,
	        PageBinaryThreshold             = 109,
	        PagePainter                     = 110,
	        PageAutoCrop                    = 112,
	        PageMirror                      = 113,
	        PageSharpen                     = 114,
	        PageLevels                      = 115,
	        PageContrast                    = 116,
	        PageGamma                       = 117,
	        PageBrightness                  = 118,
	        PageSmoothingNoise              = 119,
	        AddBarcode                      = 120,
	        PageCropMargins                 = 121,
	        PageCanvasRectangle             = 122,
            InsertBlankPages                = 123,
            PageRasterize                   = 124,
            PageReplaceColor                = 125,
            PageTextRemove		            = 126,
            InsertPageFromFile              = 127,
            PageBlackAndWhite               = 128,

	        /// <summary>
	        /// Print feature IDs run from 200 to 211.
	        /// </summary>
	        PrintAsImage                    = 200,
	        PrintDuplex                     = 201,
            PrintSelectSrcTray              = 202,
	        PrintSelectSrcTrayByPaperSize   = 203,
            PrintInGrayscale                = 204,
            PrintAsCollage                  = 205,
            PrintPaperSizeID                = 206,

            PrintOnSeveralSrcTrays          = 207,
            PrintZoomLevel                  = 208,
	        PrintInColor                    = 209,
	        PrintDifferentPagesInDifferentColorMode = 210,

            CanPrintWatermark = 211,

	        /// <summary>
	        /// List-level operations use values above 1000.
	        /// </summary>
	        GetFilesList       = 1001,
	        PrintList          = 1101,
            PrintToFile        = 1102,
	        FilesList2INI      = 1201,
        }

        public enum ERotationDirection
        {
            Clockwise           = 1,
            CounterClockwise    = 2
        }

        /// <summary>
        /// External application IDs: 100s for office tools, 200s for CAD, PDF and rendering tools;
        /// 220 is unassigned.
        /// </summary>
        public enum EAppID
        {
            Unknown             = -1,

            // Office/CAD applications IDs
            Word                = 100,
            Excel               = 101,
            Visio               = 102,
            Outlook             = 103,
            PowerPoint          = 104,
            Publisher	        = 105,
            OneNote             = 106,
            MsProject           = 107,
            IExplorer           = 108,
            WordPad             = 109,
            Notepad             = 110,

            AutoCad             = 200,
            AcrobatReader       = 201,
            Acrobat             = 202,
            AutodeskInventor    = 203,
            AutodeskInventorView= 204,
            CorelDRAW           = 205,
            DesignReview        = 206,
            EDrawings           = 207,
            NuancePDF           = 208,
            OpenOffice          = 209,
            GhostScript         = 210,
            SnapShotViewer      = 211,
            MathCAD             = 212,
            MathCADPrime        = 213,
            SolidEdge           = 214,
            SolidWorks          = 215,
            Chrome              = 216,
            Autodesk_TrueView   = 217,
            GhostPCL            = 218,
            QT                  = 219,
            InDesign            = 221,
            KOMPAS              = 222,
            ImageMagick         = 223,
            GhostXPS            = 224,
            /// <summary>
            /// Html2Pdf shares QT's value and WBPrint shares IExplorer's.
            /// </summary>
            Html2Pdf            = QT,
            WBPrint             = IExplorer,
        }

        public enum ETransferMethod
        {
            Copy, Move
        }

        /// <summary>
        /// NonRecursive is the default in the FTP item classes.
        /// </summary>
        public enum ETraversalMode
        {
            Recursive, NonRecursive, MatchFilesShallow, MatchFilesDeep
        }

        public enum EScaleCondition
        {
            Always,
            Downscale,
            Upscale
        }

        /// <summary>
        /// File type IDs grouped by hundreds per family, with archives from 32768; -1 marks an
        /// unknown type.
        /// </summary>
        public enum EFileType : int
        {
            unknown             = -1,

		    Doc                 = 100, // *.DOC
		    Xls                 = 101, // *.XLS
		    Ppt                 = 102, // *.PPT
		    Pub                 = 103, // *.PUB
		    Vsd                 = 104, // *.VSD
		    Msg                 = 105, // *.MSG
		    Eml                 = 106, // *.EML
		    One                 = 107, // *.ONE
		    Mpp                 = 108, // *.MPP
		    Wps                 = 109, // *.WPS
		    Xps                 = 110, // *.XPS
		    OXps                = 111, // *.OXPS
		    Ics                 = 112, // *.ICS iCalendar

		    DocX                = 200, // *.DOCX
		    XlsX                = 201, // *.XLSX
		    PptX                = 202, // *.PPTX
		    VsdX                = 203, // *.VSDX
		    EmlX                = 230, // *.EMLX

		    Odt                 = 300, // *.ODT
		    Ods                 = 301, // *.ODS
		    Odp                 = 302, // *.ODP
		    Odg                 = 303, // *.ODG
		    Odf                 = 304, // *.ODF
		    Pages               = 310, // *.PAGES

		    Ofd                 = 320,
		    Pdf                 = 401, // *.PDF
		    /// <summary>
		    /// PDF is a synonym of Pdf and HTM of Html, so both names compare equal.
		    /// </summary>
		    PDF                 = Pdf,

		    Html                = 402, // *.HTM or *.HTML
		    HTM                 = Html,
		    Xml                 = 403, // *.XML
		    Mht                 = 404, // *.MHT
		    Rtf                 = 405, // *.RTF
		    Wpd                 = 406, // *.WPD
		    Text                = 407, // *.TXT
		    Csv                 = 408, // *.CSV or *.TSV
		    Epub                = 409, // *.EPUB
            DjVu                = 410, // *.DJVU

	        Dwg                 = 500, // DWG family
	        Dxf                 = 501, // *.DXF
            Eprt                = 600,
            Eprtx               = 601,
            Easm                = 602,
            Easmx               = 603,

            Edrw               = 604,
            Edrwx              = 605,

            Sldprt             = 606,
            Sldasm             = 607,
            Slddrw             = 608,
            Prtdot             = 609,
            Asmdot             = 610,
            Drwdot             = 611,
            threeDxml          = 612,
            Stl                 = 613,
            Cals                = 614,
            Prt                 = 615,
            Xpr                 = 616,
            Asm                 = 617,
            Xas                 = 618,
            Stp                 = 619,

            Idw                = 700,
            Ipt                = 701,
            Iam                = 702,
            Ipn                = 703,

            Svg                 = 800,
            Svgz                = 801,

            Wmf                 = 802,
            Cgm                 = 803,
            Ps                  = 804,
            Snp                 = 805,

		    Pcl                 = 806,
		    Prn                 = 807,
		    RPrinter            = 808,

		    Jpeg                = 900, // *.JPG *.JPEG
		    Tiff                = 901, // *.TIF *.TIFF
		    Png                 = 902, // *.PNG
		    Gif                 = 903, // *.GIF
		    Bmp                 = 904, // *.BMP
		    Dcx                 = 905, // *.DCX paged TIFF
		    Pcx                 = 906, // *.PCX
		    Tga                 = 907, // Targa
		    Psd                 = 908, // Adobe PhotoShop
		    J2k                 = 909, // Jpeg2000
		    Jbig                = 910, // JBIG
		    Jbig2               = 911, // JBIG2
		    Dicom               = 912, // *.DCM
		    CalsRaster          = 913, // *.CAL
		    Heif                = 914, // *.HEIF
		    WebP                = 915,
		    Xcf                 = 916, // GIMP
		    Fpx                 = 917, // Kodak Flash Pix

		    Dwf                 = 1000, // *.DWF
		    Dwfx                = 1001, // *.DWFX

		    Cdr                 = 1002, // *.CDR, *.CDRX

		    Swf                 = 1003, // Flash

            Hpgl                = 1004, // HP Plotter Language: *.PLOT, *.HPL etc.

            Zpl                 = 1005, // Zebra Printer Language
            Epl                 = 1006, // Eltron Printer Language

            Mcdx                = 1007, // *.MCDX
            Xmcd                = 1008, // *.XMCD
            Dft                 = 1009, // *.DFT
            Mctx                = 1010, // *.MCTX

            iNdd                = 1011, // *.INDD

            Lwp                 = 1012, // Lotus WordPro

            vcf                 = 1020, // *.vcf vCard

            Numbers             = 1030, // *.NUMBERS

            Md                  = 1040,

            Pst                 = 1100,
            Ost                 = 1101,

            Cdw                 = 1200,
            Spw                 = 1201,
            Kdw                 = 1202,

            // Archives
		    Zip                 = 32768,
		    /// <summary>
		    /// Archive and container types start at 32768, far above the document families.
		    /// </summary>
		    Rar                 = 32769,
		    SevenZip            = 32770,
            Tar                 = 32771,
            GZip                = 32772,
		    p7m                 = 32773, // Cryptography file

            Cbr                 = 32880,
		    Cbz                 = 32881
        }

        /// <summary>
        /// Each format is a single bit, so several formats can be combined with bitwise OR; the
        /// enum has no Flags attribute, so a combined value prints as a number.
        /// </summary>
        public enum EBarcodeFormat
        {
            AZTEC = 1,
            CODABAR = 2,
            CODE_39 = 4,
            CODE_93 = 8,
            CODE_128 = 16,
            DATA_MATRIX = 32,
            EAN_8 = 64,
            EAN_13 = 128,
            ITF = 256,
            MAXICODE = 512,
            PDF_417 = 1024,
            QR_CODE = 2048,
            RSS_14 = 4096,
            RSS_EXPANDED = 8192,
            UPC_A = 16384,
            UPC_E = 32768,
            /// <summary>
            /// 61918 is the OR of UPC_E, UPC_A, RSS_EXPANDED, RSS_14, ITF, EAN_13, EAN_8, CODE_128,
            /// CODE_93, CODE_39 and CODABAR (32768+16384+8192+4096+256+128+64+16+8+4+2); AZTEC,
            /// DATA_MATRIX, MAXICODE, PDF_417 and QR_CODE are left out.
            /// </summary>
            All_1D = 61918,
            UPC_EAN_EXTENSION = 65536,
            MSI = 131072,
            PLESSEY = 262144,
            IMB = 524288,
            PHARMA_CODE = 1048576
        }

        public enum EBookletBinding : int
        {
            Left    = 0,
            Right   = 1,
            Top     = 2
        }

        public enum EDOCExportCreateBookmarks : int
        {
            wdExportCreateNoBookmarks       = 0,
            wdExportCreateHeadingBookmarks  = 1,
            wdExportCreateWordBookmarks     = 2
        }

        public enum EDOCMarkupMode : int
        {
            AsIs                = -1,
            wdBalloonRevisions  = 0,
            wdInLineRevisions   = 1,
            wdMixedRevisions    = 2
        }

        public enum EDOCRevisionsView : int
        {
            wdRevisionsViewFinal    = 0,
            wdRevisionsViewOriginal = 1
        }

        public enum EDisplayLineWeight : int
        {
            Yes             = 0,
            No              = 1,
            AsInDocument    = -1
        }

        public enum EPPTNotesMode : int
        {
            AsIs            = -1,
            pptPrintNotes   = 0,
            pptSkipNotes    = 1
        }

        /// <summary>
        /// Bit values for POP3 listing fields; the composite members are unions of the lower bits.
        /// </summary>
        public enum EPop3ListFields : int
        {
            SequenceNumber  = 1,
            UniqueId        = 2,
            Length          = 4,
            /// <summary>
            /// Fast is 7 = 1|2|4, sequence number with unique ID and length; FullHeaders is 15,
            /// which adds bit 8, a bit no member names alone.
            /// </summary>
            Fast            = 7,
            FullHeaders     = 15
        }

	    /// <summary>
	    /// Power-of-two modes so a request can OR several together; GetPages|GetColorPages, for
	    /// example, is 3, and Undefined is 0.
	    /// </summary>
	    public enum EGetInfoMode : int
	    {
		    Undefined               = 0,

		    GetPages                = 1,
		    GetColorPages           = 2,
		    GetPageSizes            = 4,
		    GetNotEmptyPages        = 8,
		    GetBarcodes             = 16,
		    GetEmbeddedFilesList    = 32,
		    GetFileTypeByExt        = 64,
		    GetFileTypeBySignature  = 128,
            GetFileMetadata         = 256,
            GetDocumentIdMetadata   = 512,
            GetColorInfoPageList        = 1024,
            GetBookmarkList             = 2048,
            GetNormalizedPageRange      = 4096
	    }

        public enum EPDFPrintAPI : int
        {
            ePrintDocument      =   1, // Default mode
            eRichFramework      =   2,
        }
        /// <summary>
        /// Negative sentinel values, with AsInPrinter at -999, stored in
        /// CPrintSettings.nResolutionID.
        /// </summary>
        public enum EPrinterResolution
        {
            Draft       =   -1,
            Low         =   -2,
            Medium      =   -3,
            High        =   -4,
            AsInPrinter = -999,
        }
        /// <summary>
        /// Negative values are modes; only 1 and 2 pick a colour setting directly.
        /// </summary>
        public enum EPrinterColorMode : int
        {
            Grayscale   =   1,
            Color       =   2,
            AsInPrinter =   -1,
            AsInDocument =  -2,
            Unknown     =   -10,
        }
        /// <summary>
        /// ByPages is 0 and ByDocuments 1; the other names are synonyms for them.
        /// </summary>
        public enum ECollationMode : int
        {
            ByPages         =   0,
            ByDocuments     =   1,
            AsInPrinter     =   -1,
            BySheets        =   ByPages,
            Uncollated      =   ByPages,
            NoCollation     =   ByPages,
            Off             =   ByPages,
            Collated        =   ByDocuments,
            niCollate       =   ByDocuments
        }
        public enum EPrintOrder
        {
            Direct                  =   0,
            Reverse                 =   1,
            ReverseDuplexSpecial    =   2,
        }
        /// <summary>
        /// never is a synonym of Simplex and FromPrinterSettings of AsInPrinter.
        /// </summary>
        public enum EDuplexMode
        {
            AsInPrinter =   -1,
            Simplex     =   1,
            Vertical    =   2,
            Horizontal  =   3,
            FromPrinterSettings = AsInPrinter,
            never       =   Simplex,
        }
        /// <summary>
        /// Upper- and lower-case synonyms map to Portrait and Landscape, so any spelling gives the
        /// same value.
        /// </summary>
        public enum EPageOrientation
        {
            Portrait            =   1,
            Landscape           =   2,
            AsInDocument        =   3,
            AsInPrinter         =   -1,
            PORTRAIT = Portrait, portrait = Portrait,
            LANDSCAPE = Landscape, landscape = Landscape
        }
        public enum EPageMediaType
        {
            Unknown             =   0,
            AutoSelect          =   1,
            Archival            =   2,
            BackPrintFilm       =   3,
            Bond                =   4,
            CardStock           =   5,
            Continuous          =   6,
            EnvelopePlain       =   7,
            EnvelopeWindow      =   8,
            Fabric              =   9,
            HighResolution      =   10,
            Label               =   11,
            MultiLayerForm      =   12,
            MultiPartForm       =   13,
            Photographic        =   14,
            PhotographicFilm    =   15,
            PhotographicGlossy  =   16,
            PhotographicHighGloss=  17,
            PhotographicMatte   =   18,
            PhotographicSatin   =   19,
            PhotographicSemiGloss=  20,
            Plain               =   21,
            Screen              =   22,
            ScreenPaged         =   23,
            Stationery          =   24,
            TabStockFull        =   25,
            TabStockPreCut      =   26,
            Transparency        =   27,
            TShirtTransfer      =   28,
            None                =   29,
            AsInPrinter         =   -1
        }
        /// <summary>
        /// Both sentinels are negative; every synonym collapses onto -1 or -2.
        /// </summary>
        public enum EPaperSizeId : int
        {
            AsInPrinter     = -1,
            PageSizeBased   = -2,
            DRIVER = AsInPrinter, PaperSize_NoPageSpecialHandling = AsInPrinter,
            RAW = PageSizeBased, AsInDocument = PageSizeBased, PaperSize_BySourceDocument = PageSizeBased
        }
        /// <summary>
        /// Unlike EPaperSizeId, AsInDocument here is its own value, -3, with DefaultFromSettings as
        /// its synonym.
        /// </summary>
        public enum ESourceTrayId : int
        {
            AsInPrinter     = -1,
            PageSizeBased   = -2,
            AsInDocument    = -3,
            DefaultFromSettings = AsInDocument,
        }
        public enum EAutoRotation : int
        {
            None                =   0,
            Clockwise           =   1,
            CounterClockwise    =   2
        }
        /// <summary>
        /// Parity filter used together with a page range string.
        /// </summary>
        public enum EPageRangeSelection : int
        {
            All     =   0,
            Even    =   1,
            Odd     =   2
        }

        /// <summary>
        /// Values are not contiguous: 4 to 6 are unused between Fill and Booklet.
        /// </summary>
        public enum EScaleMode : int
        {
            Shrink      =    0,
            Fit         =    1,
            AsIs        =    2,
            Fill        =    3,
            Booklet     =    7,
            ZoomLevel   =    8
        }

        public enum EStapling : int
        {
            Unknown             = 0,
            SaddleStitch        = 1,
            StapleBottomLeft    = 2,
            StapleBottomRight   = 3,
            StapleDualLeft      = 4,
            StapleDualRight     = 5,
            StapleDualTop       = 6,
            StapleDualBottom    = 7,
            StapleTopLeft       = 8,
            StapleTopRight      = 9,
            None                = 10,
            AsInPrinter = -1
        }

        public enum ESplitMode
        {
            ByPages,
            ByBookmarks
        }

        /// <summary>
        /// Three real modes; the other six names are synonyms for them.
        /// </summary>
        public enum EMultipageMode : int
        {
            Split   =   1,
            AsIs    =   2,
            Append  =   3,
            Single  =   AsIs,
            Merge   =   Append,
            OneFilePerDoc       = Split,
            OneFilePerPageRange = AsIs,
            OneFilePerAllDocs   = Append
        }

        /// <summary>
        /// Value 6 is not assigned; points72 is 5 and points100 is 7.
        /// </summary>
        public enum EUnitMeasure : int
        {
            pixels      = 0,
            percents    = 1,
            inches      = 2,
            millimeters = 3,
            centimeter  = 4,
            points72    = 5,
            points100   = 7
        }

        /// <summary>
        /// Ordered from left through center to right as -1, 0 and 1; EVAlign uses the same numbers
        /// from top to bottom.
        /// </summary>
        public enum EHAlign : int
        {
            Left    = -1,
            Center  = 0,
            Right   = 1
        }

        public enum EVAlign : int
        {
            Top     = -1,
            Center  = 0,
            Bottom  = 1
        }

        public enum SslMode : int // in comply with Rebex.Net.SslMode Fields
        {
            None,
            Implicit,
            Explicit
        }

        public enum EImapAuthentication : int   // in comply with AuthenticationMethods Fields
        {
            Login   =    4,
            OAuth20 =   10,
            None    =    -1
        }

        public enum EMessageAction : int
        {
            eMarkAsRead,
            eMarkAsUnread,
            eRemove,
            eMoveToServersFolder
        }

        public enum ESmtpAuthentication : int   // in comply with AuthenticationMethods Fields
        {
            Login   =    4,
            OAuth20 =   10,
            None    =    -1
        }

        public enum EFTPItemType : int // in comply with Rebex.Net.FtpItemType Fields
        {
            isDirectory = 0,    // actual only for SFTP server
            isFile      = 1,
            isLink      = 2,    // actual only for SFTP server
            Unknown     = -1
        }

        public enum EFtpTransferMode : int
        {
            Stream      =   1,
            Zlib        =   2,
            Block       =   3
        }

        public enum EHtmlToPdfAutoFitMode : int
        {
            None        = 0,
            ShrinkToFit = 1, // by default for HTML-to-image idea
            ScaleToFit  = 2  // by default for HTML-to-printer idea
        }
        public enum ImapFolderListMode : int
        {
            All         =   0,
            Subscribed  =   1
        }
        /// <summary>
        /// CreateNewFile is 0, so a field of this type left at its default, as in the settings
        /// classes above, creates a new file.
        /// </summary>
        public enum ExistingFileActions : int
        {
            CreateNewFile   =   0,
            Overwrite       =   1,
            Skip            =   2
        }
        public enum EMoveMode : int
        {
        	All					=					0,
        	FilesOnly			=					1
        }
        public enum EPixelType
        {
            PT_INDEXED_1                = 33620225,
            PT_INDEXED_2                = 33620226,
            PT_INDEXED_3                = 33620227,
            PT_INDEXED_4                = 33620228,
            PT_INDEXED_5                = 33620229,
            PT_INDEXED_6                = 33620230,
            PT_INDEXED_7                = 33620231,
            PT_INDEXED_8                = 33620232,
            PT_MONO                     = 16843009,
            PT_GRAY_2                   = 16843010,
            PT_GRAY_3                   = 16843011,
            PT_GRAY_4                   = 16843012,
            PT_GRAY_5                   = 16843013,
            PT_GRAY_6                   = 16843014,
            PT_GRAY_7                   = 16843015,
            PT_GRAY_8                   = 16843016,
            PT_GRAYA_16                 = -2130640376,
            PT_GRAY_12                  = 16843020,
            PT_GRAY_16                  = 16843024,
            PT_GRAYA_32                 = -2130640368,
            PT_GRAY_32F                 = 16974112,
            PT_GRAYA_64F                = -2130509280,
            PT_YCbCr_24                 = 100729608,
            PT_YCbCr_36                 = 100729612,
            PT_YCbCrK_32                = 117507080,
            PT_YCbCrA_32                = -2046753784,
            PT_YCbCrK_48                = 117507084,
            PT_YCbCr_96F                = 100860704,
            PT_YCbCrA_128F              = -2046622688,
            PT_RGB_24                   = 50397960,
            PT_RGBX_32                  = 1124140040,
            PT_RGB_36                   = 50397964,
            PT_RGB_48                   = 50397968,
            PT_RGBA_16                  = -2097085436,
            PT_RGBA_32                  = -2097085432,
            PT_RGBA_48                  = -2097085428,
            PT_RGBA_64                  = -2097085424,
            PT_RGB_48H                  = 50529040,
            PT_RGBA_64H                 = -2096954352,
            PT_RGB_96F                  = 50529056,
            PT_RGBA_128F                = -2096954336,
            PT_CMY_24                   = 67175176,
            PT_CMYA_32                  = -2080308216,
            PT_CMY_48                   = 67175184,
            PT_CMYA_64                  = -2080308208,
            PT_CMYK_32                  = 83952648,
            PT_CMYKA_40                 = -2063530744,
            PT_CMYK_64                  = 83952656,
            PT_CMYKA_80                 = -2063530736,
            PT_Unknown                  = 1073676288,
        }
    }
}

// Stand-in for the absent Autodesk Inventor Apprentice server (COM interop, namespace Inventor), written from its
// caller 006 CIVProcessor, not from the maker's code, with only the members that caller uses (the interop's
// interfaces become classes). A document is a plain text file (sheets separated by form feeds, see TextDrawing.cs);
// its type comes from the extension (.idw/.dwg drawing, .ipt part, .iam assembly, .ipn presentation). SubmitPrint
// sends one job through System.Drawing.Printing to the named printer: all sheets, or the range set by SetSheetRange.
using System;
using System.IO;
using CadStandIn;

namespace Inventor
{
    /// <summary>Values as in the Inventor type library.</summary>
    public enum DocumentTypeEnum
    {
        kUnknownDocumentObject = 12289,
        kPartDocumentObject = 12290,
        kAssemblyDocumentObject = 12291,
        kDrawingDocumentObject = 12292,
        kPresentationDocumentObject = 12293,
        kNoDocument = 12297,
    }

    public enum PrintColorModeEnum { kPrintColorPalette, kPrintGrayScalePalette }
    public enum PrintOrientationEnum { kPortraitOrientation, kLandscapeOrientation }
    public enum PrintRangeEnum { kPrintAllSheets, kPrintSheetRange }
    public enum PrintScaleModeEnum { kPrintFullScale }

    public class ApprenticeServerComponent
    {
        /// <summary>The folder of this assembly, ending in a separator (Inventor's install folder, which holds Bin).</summary>
        public string InstallPath
        {
            get { return Path.GetDirectoryName(typeof(ApprenticeServerComponent).Assembly.Location) + Path.DirectorySeparatorChar; }
        }

        /// <summary>Opens the file; throws when it is missing, unreadable or of a type Inventor does not open.</summary>
        public ApprenticeServerDocument Open(string FullDocumentName)
        {
            DocumentTypeEnum type;
            switch (Path.GetExtension(FullDocumentName).ToLowerInvariant())
            {
                case ".idw": case ".dwg": type = DocumentTypeEnum.kDrawingDocumentObject; break;
                case ".ipt": type = DocumentTypeEnum.kPartDocumentObject; break;
                case ".iam": type = DocumentTypeEnum.kAssemblyDocumentObject; break;
                case ".ipn": type = DocumentTypeEnum.kPresentationDocumentObject; break;
                default: throw new ArgumentException("Inventor cannot open '" + FullDocumentName + "'.");
            }
            TextDrawing text = TextDrawing.Load(FullDocumentName);
            if (type == DocumentTypeEnum.kDrawingDocumentObject)
                return new ApprenticeServerDrawingDocument(text);
            return new ApprenticeServerDocument(type, new ApprenticePrintManager(text));
        }
    }

    public class ApprenticeServerDocument
    {
        internal ApprenticeServerDocument(DocumentTypeEnum type, ApprenticePrintManager printManager)
        {
            DocumentType = type;
            PrintManager = printManager;
        }

        public DocumentTypeEnum DocumentType { get; private set; }

        /// <summary>For a drawing this is an <see cref="ApprenticeDrawingPrintManager"/>.</summary>
        public ApprenticePrintManager PrintManager { get; private set; }
    }

    public class ApprenticeServerDrawingDocument : ApprenticeServerDocument
    {
        internal ApprenticeServerDrawingDocument(TextDrawing text)
            : base(DocumentTypeEnum.kDrawingDocumentObject, new ApprenticeDrawingPrintManager(text))
        {
            Sheets = new Sheets(text);
        }

        public Sheets Sheets { get; private set; }
    }

    /// <summary>The drawing's sheets, indexed from 1.</summary>
    public class Sheets
    {
        readonly TextDrawing text;
        internal Sheets(TextDrawing text) { this.text = text; }

        public Sheet this[int Index]
        {
            get
            {
                if (Index < 1 || Index > text.Sheets.Count) throw new ArgumentOutOfRangeException("Index");
                return new Sheet(text.SheetWidth(Index) * 2.54 / 72, text.SheetHeight(Index) * 2.54 / 72);
            }
        }
    }

    /// <summary>Sheet size in centimetres, Inventor's unit.</summary>
    public class Sheet
    {
        internal Sheet(double width, double height) { Width = width; Height = height; }
        public double Width { get; private set; }
        public double Height { get; private set; }
    }

    /// <summary>Prints a whole document, sized to the page, in portrait.</summary>
    public class ApprenticePrintManager
    {
        internal readonly TextDrawing text;
        internal ApprenticePrintManager(TextDrawing text) { this.text = text; NumberOfCopies = 1; }

        public string Printer { get; set; }
        public PrintColorModeEnum ColorMode { get; set; }
        public int NumberOfCopies { get; set; }

        public virtual void SubmitPrint()
        {
            text.Print(Printer, Path.GetFileName(text.Path), 1, text.Sheets.Count, NumberOfCopies, false,
                ColorMode != PrintColorModeEnum.kPrintGrayScalePalette, true, 0);
        }
    }

    /// <summary>Prints a drawing's sheets at full size, all of them or the range last set by SetSheetRange.</summary>
    public class ApprenticeDrawingPrintManager : ApprenticePrintManager
    {
        int fromSheet = 1, toSheet = int.MaxValue;
        internal ApprenticeDrawingPrintManager(TextDrawing text) : base(text) { }

        public PrintOrientationEnum Orientation { get; set; }
        public PrintRangeEnum PrintRange { get; set; }
        public PrintScaleModeEnum ScaleMode { get; set; }

        public void SetSheetRange(int FromSheet, int ToSheet)
        {
            fromSheet = FromSheet;
            toSheet = ToSheet;
        }

        public override void SubmitPrint()
        {
            bool all = PrintRange == PrintRangeEnum.kPrintAllSheets;
            text.Print(Printer, Path.GetFileName(text.Path), all ? 1 : fromSheet, all ? text.Sheets.Count : toSheet, NumberOfCopies,
                Orientation == PrintOrientationEnum.kLandscapeOrientation, ColorMode != PrintColorModeEnum.kPrintGrayScalePalette,
                ScaleMode != PrintScaleModeEnum.kPrintFullScale, 0);
        }
    }
}

/*
 * Managed declarations for the eModelView COM control. They cover a bit-flag enum of switchable
 * features and the IEModelViewControl interface, whose members open and close a document, report
 * sheet size, set page options and print. They also cover delegates matching the control's load,
 * print and save events, and enums for print orientation and scaling. The TypeIdentifier
 * attributes mark each type for type equivalence, so these local copies are matched to the
 * control's type library by identity rather than by assembly. Form1 uses the interface in a set
 * order: after the document has loaded, it reads the sheet size, applies page setup, then calls
 * Print5.
 */
namespace EModelView {
    using System.Runtime.InteropServices;
    
    
    /// <summary>
    /// Each member is a single bit, so features combine with bitwise OR; for example eMVReadOnly |
    /// eMVSuppressTabs is 64 + 2097152 = 2097216. The last member is bit 31 (0x80000000), which in
    /// a signed int is -2147483648. No bits between 0x400000 and that one are defined.
    /// </summary>
    [TypeIdentifierAttribute("CC1C4C4F-DDA5-4BD8-9DBA-64F586F42C9E", "EModelView.EMVEnableFeatures")]
    public enum EMVEnableFeatures {
        
        /// <summary>
        ///eMVTriad = &amp;H1
        ///</summary>
        eMVTriad = 1,
        
        /// <summary>
        ///eMVSuppressSavePrompt = &amp;H2
        ///</summary>
        eMVSuppressSavePrompt = 2,
        
        /// <summary>
        ///eMVSuppressMarkupFileOpen = &amp;H4
        ///</summary>
        eMVSuppressMarkupFileOpen = 4,
        
        /// <summary>
        ///eMVDisableMenuSave = &amp;H8
        ///</summary>
        eMVDisableMenuSave = 8,
        
        /// <summary>
        ///eMVFullUI = &amp;H10
        ///</summary>
        eMVFullUI = 16,
        
        /// <summary>
        ///eMVSimplifiedUI = &amp;H20
        ///</summary>
        eMVSimplifiedUI = 32,
        
        /// <summary>
        ///eMVReadOnly = &amp;H40
        ///</summary>
        eMVReadOnly = 64,
        
        /// <summary>
        ///eMVSeparateMarkup = &amp;H80
        ///</summary>
        eMVSeparateMarkup = 128,
        
        /// <summary>
        ///eMVHLR = &amp;H100
        ///</summary>
        eMVHLR = 256,
        
        /// <summary>
        ///eMVSuppressMarkupOpenMenu = &amp;H200
        ///</summary>
        eMVSuppressMarkupOpenMenu = 512,
        
        /// <summary>
        ///eMVSuppressRMBMenu = &amp;H400
        ///</summary>
        eMVSuppressRMBMenu = 1024,
        
        /// <summary>
        ///eMVSmallToolbarButtons = &amp;H800
        ///</summary>
        eMVSmallToolbarButtons = 2048,
        
        /// <summary>
        ///eMVSupressMenuBar = &amp;H1000
        ///</summary>
        eMVSupressMenuBar = 4096,
        
        /// <summary>
        ///eMVDisableSNLCheckout = &amp;H2000
        ///</summary>
        eMVDisableSNLCheckout = 8192,
        
        /// <summary>
        ///eMVEnableSilentMode = &amp;H4000
        ///</summary>
        eMVEnableSilentMode = 16384,
        
        /// <summary>
        ///eMVDisableMeasure = &amp;H8000
        ///</summary>
        eMVDisableMeasure = 32768,
        
        /// <summary>
        ///eMVDisableGradientBackground = &amp;H10000
        ///</summary>
        eMVDisableGradientBackground = 65536,
        
        /// <summary>
        ///eMVUseDocumentBackground = &amp;H20000
        ///</summary>
        eMVUseDocumentBackground = 131072,
        
        /// <summary>
        ///eMVPreviewMode = &amp;H40000
        ///</summary>
        eMVPreviewMode = 262144,
        
        /// <summary>
        ///eMVSuppressToolbars = &amp;H80000
        ///</summary>
        eMVSuppressToolbars = 524288,
        
        /// <summary>
        ///eMVSuppressStatusBar = &amp;H100000
        ///</summary>
        eMVSuppressStatusBar = 1048576,
        
        /// <summary>
        ///eMVSuppressTabs = &amp;H200000
        ///</summary>
        eMVSuppressTabs = 2097152,
        
        /// <summary>
        ///eMVEnableUICommands = &amp;H400000
        ///</summary>
        eMVEnableUICommands = 4194304,
        
        /// <summary>
        ///eMVZoomInFunctionality = &amp;H80000000
        ///</summary>
        eMVZoomInFunctionality = -2147483648,
    }
    /// <summary>
    /// ComImport with this Guid binds the interface to the control's COM interface, and the empty
    /// TypeIdentifier takes its identity from that Guid. Each member is pinned to the control's
    /// dispatch ID.
    /// </summary>
    [global::System.Runtime.InteropServices.ComImportAttribute()]
    [global::System.Runtime.InteropServices.GuidAttribute("F741B0AC-F532-40C6-BD20-BFF29231FD33")]
    [global::System.Runtime.InteropServices.TypeIdentifierAttribute()]
    public interface IEModelViewControl {
        
        /// <summary>
        /// Opens FileName in the control. Both strings are marshalled as BSTR, and the three flags
        /// are passed by value.
        /// </summary>
        [global::System.Runtime.InteropServices.DispIdAttribute(16)]
        void OpenDoc([global::System.Runtime.InteropServices.InAttribute()] [global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.BStr)] string FileName, [global::System.Runtime.InteropServices.InAttribute()] bool IsTemp, [global::System.Runtime.InteropServices.InAttribute()] bool PromptToSave, [global::System.Runtime.InteropServices.InAttribute()] bool ReadOnly, [global::System.Runtime.InteropServices.InAttribute()] [global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.BStr)] string CommandString);
        
        /// <summary>
        /// IndexerName exposes this indexer as EnableFeature. It reads or writes one
        /// EMVEnableFeatures flag, and the getter and setter share dispatch ID 23.
        /// </summary>
        [global::System.Runtime.CompilerServices.IndexerNameAttribute("EnableFeature")]
        bool this[[global::System.Runtime.InteropServices.InAttribute()] EMVEnableFeatures feature] {
            [global::System.Runtime.InteropServices.DispIdAttribute(23)]
            get;
            [global::System.Runtime.InteropServices.DispIdAttribute(23)]
            [param: global::System.Runtime.InteropServices.InAttribute()]
            set;
        }
        
        /// <summary>
        /// Read-only sheet size of the active document; Form1 compares width with height to choose
        /// landscape or portrait.
        /// </summary>
        double SheetWidth {
            [global::System.Runtime.InteropServices.DispIdAttribute(47)]
            get;
        }
        
        double SheetHeight {
            [global::System.Runtime.InteropServices.DispIdAttribute(48)]
            get;
        }
        
        /// <summary>
        /// Eleven page settings in a fixed order. Form1 passes the PaperKind code as PaperSize and
        /// the paper dimensions (or zeros) as PaperLength and PaperWidth. It also passes one copy,
        /// the paper source code, the printer name and four zero margins.
        /// </summary>
        [global::System.Runtime.InteropServices.DispIdAttribute(50)]
        void SetPageSetupOptions([global::System.Runtime.InteropServices.InAttribute()] EMVPrintOrientation Orientation, [global::System.Runtime.InteropServices.InAttribute()] int PaperSize, [global::System.Runtime.InteropServices.InAttribute()] int PaperLength, [global::System.Runtime.InteropServices.InAttribute()] int PaperWidth, [global::System.Runtime.InteropServices.InAttribute()] int Copies, [global::System.Runtime.InteropServices.InAttribute()] int Source, [global::System.Runtime.InteropServices.InAttribute()] [global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.BStr)] string Printer, [global::System.Runtime.InteropServices.InAttribute()] int TopMargin, [global::System.Runtime.InteropServices.InAttribute()] int BottomMargin, [global::System.Runtime.InteropServices.InAttribute()] int LeftMargin, [global::System.Runtime.InteropServices.InAttribute()] int RightMargin);
        
        /// <summary>
        /// Form1 passes an empty command string here whenever it closes the document before
        /// exiting.
        /// </summary>
        [global::System.Runtime.InteropServices.DispIdAttribute(53)]
        void CloseActiveDoc([global::System.Runtime.InteropServices.InAttribute()] [global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.BStr)] string CommandString);
        
        /// <summary>
        /// Form1 passes printAll true with pages 0 and 0 for a whole document, or false with one
        /// page range per call. PrintToFileName is empty when printing and the output path when
        /// converting. Form1 always passes 0 for scale and both center offsets.
        /// </summary>
        [global::System.Runtime.InteropServices.DispIdAttribute(94)]
        void Print5([global::System.Runtime.InteropServices.InAttribute()] bool ShowDialog, [global::System.Runtime.InteropServices.InAttribute()] [global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.BStr)] string FileNameInPrintQueue, [global::System.Runtime.InteropServices.InAttribute()] bool Shaded, [global::System.Runtime.InteropServices.InAttribute()] bool DraftQuality, [global::System.Runtime.InteropServices.InAttribute()] bool Color, [global::System.Runtime.InteropServices.InAttribute()] EMVPrintType printType, [global::System.Runtime.InteropServices.InAttribute()] double scale, [global::System.Runtime.InteropServices.InAttribute()] int centerOffsetX, [global::System.Runtime.InteropServices.InAttribute()] int centerOffsetY, [global::System.Runtime.InteropServices.InAttribute()] bool printAll, [global::System.Runtime.InteropServices.InAttribute()] int pageFirst, [global::System.Runtime.InteropServices.InAttribute()] int pageLast, [global::System.Runtime.InteropServices.InAttribute()] [global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.BStr)] string PrintToFileName);
    }
    /// <summary>
    /// Load-failure event signature, carrying the file name and the control's error code and text.
    /// </summary>
    [TypeIdentifierAttribute("CC1C4C4F-DDA5-4BD8-9DBA-64F586F42C9E", "EModelView._IEModelViewControlEvents_OnFailedLoadingDocumentEventHandler")]
    public delegate void _IEModelViewControlEvents_OnFailedLoadingDocumentEventHandler([global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.BStr)] string FileName, int ErrorCode, [global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.BStr)] string ErrorString);
    
    /// <summary>
    /// Print-failure event signature; only the print job name is reported.
    /// </summary>
    [TypeIdentifierAttribute("CC1C4C4F-DDA5-4BD8-9DBA-64F586F42C9E", "EModelView._IEModelViewControlEvents_OnFailedPrintingDocumentEventHandler")]
    public delegate void _IEModelViewControlEvents_OnFailedPrintingDocumentEventHandler([global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.BStr)] string PrintJobName);
    
    /// <summary>
    /// Save-failure event signature, with the same shape as the load-failure one.
    /// </summary>
    [TypeIdentifierAttribute("CC1C4C4F-DDA5-4BD8-9DBA-64F586F42C9E", "EModelView._IEModelViewControlEvents_OnFailedSavingDocumentEventHandler")]
    public delegate void _IEModelViewControlEvents_OnFailedSavingDocumentEventHandler([global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.BStr)] string FileName, int ErrorCode, [global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.BStr)] string ErrorString);
    
    /// <summary>
    /// Load-success event signature; Form1's handler for it dispatches to printing or converting.
    /// </summary>
    [TypeIdentifierAttribute("CC1C4C4F-DDA5-4BD8-9DBA-64F586F42C9E", "EModelView._IEModelViewControlEvents_OnFinishedLoadingDocumentEventHandler")]
    public delegate void _IEModelViewControlEvents_OnFinishedLoadingDocumentEventHandler([global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.BStr)] string FileName);
    
    /// <summary>
    /// Print-success event signature; Form1 counts copies on it.
    /// </summary>
    [TypeIdentifierAttribute("CC1C4C4F-DDA5-4BD8-9DBA-64F586F42C9E", "EModelView._IEModelViewControlEvents_OnFinishedPrintingDocumentEventHandler")]
    public delegate void _IEModelViewControlEvents_OnFinishedPrintingDocumentEventHandler([global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.BStr)] string PrintJobName);
    
    /// <summary>
    /// The save-success event carries no arguments.
    /// </summary>
    [TypeIdentifierAttribute("CC1C4C4F-DDA5-4BD8-9DBA-64F586F42C9E", "EModelView._IEModelViewControlEvents_OnFinishedSavingDocumentEventHandler")]
    public delegate void _IEModelViewControlEvents_OnFinishedSavingDocumentEventHandler();
    
    /// <summary>
    /// Portrait is 1 and landscape 2, the same numbers as Form1's EPageOrientation, though Form1
    /// converts between them with a switch rather than a cast.
    /// </summary>
    [TypeIdentifierAttribute("CC1C4C4F-DDA5-4BD8-9DBA-64F586F42C9E", "EModelView.EMVPrintOrientation")]
    public enum EMVPrintOrientation {
        
        /// <summary>
        ///ePortrait = 1
        ///</summary>
        ePortrait = 1,
        
        /// <summary>
        ///eLandscape = 2
        ///</summary>
        eLandscape = 2,
    }
    /// <summary>
    /// Values 0 to 4 match Form1's MEMVPrintType member for member, which is what lets Form1
    /// convert with a plain cast.
    /// </summary>
    [TypeIdentifierAttribute("CC1C4C4F-DDA5-4BD8-9DBA-64F586F42C9E", "EModelView.EMVPrintType")]
    public enum EMVPrintType {
        
        /// <summary>
        ///eWYSIWYG = 0
        ///</summary>
        eWYSIWYG = 0,
        
        /// <summary>
        ///eScaleToFit = 1
        ///</summary>
        eScaleToFit = 1,
        
        /// <summary>
        ///eOneToOne = 2
        ///</summary>
        eOneToOne = 2,
        
        /// <summary>
        ///ePrintSelection = 3
        ///</summary>
        ePrintSelection = 3,
        
        /// <summary>
        ///eScaled = 4
        ///</summary>
        eScaled = 4,
    }
}

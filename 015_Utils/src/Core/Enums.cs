using System.ComponentModel;

namespace Utils
{
	/// <summary>
	/// How the pages of a converted document are laid out in files (INI "MultipageType"). The values follow the
	/// engine's EMultipageMode: 1 split, 2 as is (one multipage file), 3 append.
	/// </summary>
	public enum MultipageType
	{
		/// <summary>Each page to a file of its own.</summary>
		Separate = 1,
		PerPage = Separate,
		MoreFiles = Separate,
		/// <summary>A multipage input split into several outputs (by pages, keyword, barcode...).</summary>
		SplittedMultipage = Separate,
		/// <summary>All pages of a file into one multipage file.</summary>
		AsIs = 2,
		Multipage_PDF = AsIs,
		OnePDF = AsIs,
		PDF = AsIs,
		TIFF = AsIs,
		/// <summary>The pages are inserted into or appended to an existing file.</summary>
		InsertOrAppendPages = 3,
		AppendToSpecifiedPage = InsertOrAppendPages,
		/// <summary>Several input files combined into one multipage file.</summary>
		CombineToMultipage = 4,
		Combine_files_into_1_multipage_PDF = CombineToMultipage,
		/// <summary>Each input file to a single file, the files are combined afterwards.</summary>
		CombineToSinglePage = 5,
		/// <summary>A multipage TIFF is written as one JPEG per page.</summary>
		MultipageTIFF2JPG = 6,
	}

	/// <summary>
	/// What to do when the output file exists (INI "ExistingFileActions"; engine's ExistingFileActions: 0 new name,
	/// 1 overwrite, 2 skip).
	/// </summary>
	public enum ExistingFileMode
	{
		/// <summary>Write under a new, unique name.</summary>
		AddUnique = 0,
		Increment_filename = AddUnique,
		AutoRename = AddUnique,
		User = AddUnique,
		Default = AddUnique,
		Overwrite = 1,
		File = Overwrite,
		ReplaceOld = Overwrite,
		Skip = 2,
		/// <summary>The choice is made per file (the dialogs show all options).</summary>
		Ask = 3,
		Ask_user = Ask,
		Add = Ask,
	}

	/// <summary>
	/// Applications the engine can use (engine's EAppID numbers).
	/// </summary>
	public enum AppId
	{
		Unknown = -1,
		Word = 100,
		Excel = 101,
		Visio = 102,
		Outlook = 103,
		PowerPoint = 104,
		Publisher = 105,
		OneNote = 106,
		MsProject = 107,
		IE = 108,
		WordPad = 109,
		Notepad = 110,
		/// <summary>Microsoft Office as a whole.</summary>
		MSOffice = 199,
		AutoCad = 200,
		AcrobatReader = 201,
		Acrobat202 = 202,
		AutodeskInventor = 203,
		AutodeskInventorView = 204,
		appCorelDraw = 205,
		DesignReview = 206,
		EDrawings = 207,
		NuancePDF = 208,
		OpenOffice = 209,
		GhostScript = 210,
		SnapShotViewer = 211,
		MathCAD = 212,
		MathCADPrime = 213,
		SolidEdge = 214,
		SolidWorks = 215,
		Chrome = 216,
		Autodesk_TrueView = 217,
		GhostPCL = 218,
		QT = 219,
		InDesign = 221,
		KOMPAS = 222,
		ImageMagick = 223,
		GhostXPS = 224,

		MicrosoftOfficeWord = Word,
		MicrosoftOfficeExcel = Excel,
		MicrosoftOfficePowerPoint = PowerPoint,
		LibreOffice = OpenOffice,
	}

	/// <summary>
	/// State of an application on this machine.
	/// </summary>
	public enum AppStatus
	{
		NotInstalled = 0,
		/// <summary>Installed and usable.</summary>
		Installed = 1,
		INSTALLED = Installed,
		OK = Installed,
		Ok = Installed,
		Ready = Installed,
		Found = Installed,
		Healthy = Installed,
		Registered = Installed,
		eConsist = Installed,
		/// <summary>Installed in a version older than the one needed.</summary>
		Outdated = 2,
		OutdatedVersion = Outdated,
	}

	/// <summary>
	/// Engine helpers a job can prefer (engine's EHelperID numbers).
	/// </summary>
	public enum HelperId
	{
		Unknown = -1,
		OpenOffice = 20,
		LibreOffice = OpenOffice,
		TesseractOCR = 33,
	}

	/// <summary>
	/// Edit operations, named in the "EditOper_&lt;n&gt;_&lt;ProcId&gt;" sections (engine's EProcID numbers).
	/// </summary>
	public enum ProcId
	{
		Undefined = -1,
		/// <summary>Operation given by its section only.</summary>
		Arbitrary = -2,
		Rotate = 106,
		AddTextWatermark = 102,
		AddImageWatermark = 103,
		AddBarcode = 120,
		InsertBlankPages = 123,
		PageResize = 105,
		PageReplaceColor = 125,
		PageTextRemove = 126,
		InsertPageFromFile = 127,

		fmExec_scale = PageResize,
		wmrTxt = AddTextWatermark,
		T_AddTextWatermark = AddTextWatermark,
		wmrImg = AddImageWatermark,
		T_AddImageWatermark = AddImageWatermark,
		addWmrBcd = AddBarcode,
		T_AddBarcodeWatermark = AddBarcode,
		Watermark = AddBarcode,
	}

	public enum RasterImageHelperId
	{
		GDI = 0,
		GDIPlus = 1,
	}

	/// <summary>
	/// Image fitting into a target size. The PRESERVE_ASPECT_* names are those of the imaging library (002), the
	/// others are the dialogs' names for the same modes.
	/// </summary>
	public enum FitMode
	{
		/// <summary>No resizing.</summary>
		None = -1,
		DoNotResize = None,
		/// <summary>Fit inside the rectangle, keeping the aspect ratio.</summary>
		PRESERVE_ASPECT_FIT = 0,
		FitToRectangle = PRESERVE_ASPECT_FIT,
		LongerSideAndMaintainAspect = PRESERVE_ASPECT_FIT,
		Fit_Both = PRESERVE_ASPECT_FIT,
		/// <summary>Exactly the rectangle's size; the aspect ratio may change.</summary>
		PRESERVE_ASPECT_DONT_SCALE = 1,
		Stretch = PRESERVE_ASPECT_DONT_SCALE,
		StretchToFit = PRESERVE_ASPECT_DONT_SCALE,
		/// <summary>Fit inside, then pad to the rectangle with the fill colour.</summary>
		PRESERVE_ASPECT_FIT_PAD = 2,
		FillToRectangleAndFill = PRESERVE_ASPECT_FIT_PAD,
		/// <summary>Cover the rectangle, then crop what hangs over.</summary>
		PRESERVE_ASPECT_CROP = 3,
		/// <summary>Fit to the rectangle's width.</summary>
		PRESERVE_ASPECT_FILL = 4,
		FitToRectangleWidth = PRESERVE_ASPECT_FILL,
		/// <summary>Fit to the rectangle's height.</summary>
		PRESERVE_ASPECT_CROP_BY_HEIGHT = 5,
		FitToRectangleHeight = PRESERVE_ASPECT_CROP_BY_HEIGHT,
		/// <summary>The longer side is brought to the size.</summary>
		LongerSideOnly = 6,
		/// <summary>The shorter side is brought to the size.</summary>
		ShorterSideOnly = 7,
	}

	/// <summary>
	/// Alignment on one axis (engine's EHAlign/EVAlign: -1 left/top, 0 centre, 1 right/bottom).
	/// </summary>
	public enum Position
	{
		LeftOrTop = -1,
		TopEdge = LeftOrTop,
		Middle = 0,
		Center = Middle,
		Default = Middle,
		RightOrBottom = 1,
		RightEdge = RightOrBottom,
	}

	/// <summary>
	/// Engine's EPageOrientation numbers.
	/// </summary>
	public enum PageOrientation
	{
		AsInPrinter = -1,
		Portrait = 1,
		Landscape = 2,
		AsInDocument = 3,
	}

	/// <summary>
	/// How a PDF is split; the page-based modes (up to ByPage) come first, the content-based ones (from ByKeyword on) last.
	/// </summary>
	public enum SplitMode
	{
		ByPageInterval = 0,
		ByPage = 1,
		ByKeyword = 2,
		ByBarcode = 3,
		ByBlankPages = 4,
	}

	public enum PageRangeSelection
	{
		All = 0,
		Even = 1,
		Odd = 2,
	}

	/// <summary>
	/// Barcode symbologies. The bit values are those of ZXing.BarcodeFormat (and the engine's EBarcodeFormat), so a
	/// value can be cast to the ZXing type; the formats ZXing has not get bits above them.
	/// </summary>
	public enum BarcodeFormat
	{
		Unknown = 0,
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
		UPC_EAN_EXTENSION = 65536,
		MSI = 131072,
		PLESSEY = 262144,
		IMB = 524288,
		PHARMA_CODE = 1048576,
		CODE_44 = 1 << 21,
		OPTICON = 1 << 22,
		PLANET = 1 << 23,
		POSTNET = 1 << 24,
		RM4SCC = 1 << 25,
		DATAMATRIX = 1 << 26,
	}

	public enum PdfFileFormat
	{
		Pdf = 0,
		PdfA = 1,
	}

	/// <summary>
	/// Engine's ECollationMode numbers.
	/// </summary>
	public enum CollationMode
	{
		AsInPrinter = -1,
		ByPages = 0,
		ByDocuments = 1,
	}

	/// <summary>
	/// Engine's EDuplexMode numbers.
	/// </summary>
	public enum DuplexMode
	{
		AsInPrinter = -1,
		Simplex = 1,
		DuplexLongSide = 2,
		DuplexShortSide = 3,
	}

	/// <summary>
	/// Engine's EPrinterColorMode numbers.
	/// </summary>
	public enum PrinterColorMode
	{
		Unknown = -10,
		AsInDocument = -2,
		AsInPrinter = -1,
		Grayscale = 1,
		Color = 2,
	}

	/// <summary>
	/// Engine's EPaperSizeId special values; other values are printer paper ids.
	/// </summary>
	public enum PaperSizeId
	{
		PageSizeBased = -2,
		AsInPrinter = -1,
	}

	/// <summary>
	/// Engine's ESourceTrayId special values; other values are printer tray ids.
	/// </summary>
	public enum SourceTrayId
	{
		AsInDocument = -3,
		PageSizeBased = -2,
		AsInPrinter = -1,
		None = AsInPrinter,
	}

	/// <summary>
	/// Engine's EScaleMode numbers.
	/// </summary>
	public enum ScaleMode
	{
		Shrink = 0,
		Fit = 1,
		AsIs = 2,
		Fill = 3,
		Booklet = 7,
		ZoomLevel = 8,
	}

	public enum StdPriority
	{
		Low = 0,
		Normal = 1,
		High = 2,
	}

	/// <summary>
	/// What happens to a file that cannot be read as its format.
	/// </summary>
	public enum CorruptFileAction
	{
		/// <summary>The file is passed on unchanged.</summary>
		ReturnAsIs = 0,
	}

	/// <summary>
	/// OCR languages; the description is the Tesseract language code.
	/// </summary>
	public enum OCRLanguage
	{
		[Description("eng")] English = 0,
		[Description("deu")] German,
		[Description("fra")] French,
		[Description("spa")] Spanish,
		[Description("ita")] Italian,
		[Description("por")] Portuguese,
		[Description("nld")] Dutch,
		[Description("swe")] Swedish,
		[Description("dan")] Danish,
		[Description("nor")] Norwegian,
		[Description("fin")] Finnish,
		[Description("pol")] Polish,
		[Description("ces")] Czech,
		[Description("hun")] Hungarian,
		[Description("rus")] Russian,
		[Description("ukr")] Ukrainian,
		[Description("tur")] Turkish,
		[Description("ell")] Greek,
		[Description("heb")] Hebrew,
		[Description("ara")] Arabic,
		[Description("jpn")] Japanese,
		[Description("kor")] Korean,
		[Description("chi_tra")] Chinese,
		[Description("chi_sim")] Chinese_Simplified,
	}
}

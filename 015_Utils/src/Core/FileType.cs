using System;
using System.Collections.Generic;

namespace Utils
{
	/// <summary>
	/// File formats. The numbers are those of the engine's ITaskProc.EFileType (families by hundreds, rasters 900+,
	/// archives from 32768); they travel as ints in INI files (e.g. [Image] PictureFormat 900 = JPEG, 901 = TIFF,
	/// 902 = PNG). The parts use several naming schemes for one format (Pdf/PDF/AdobePDF/FileTypePDF/eFileTypePDF/
	/// DAT_PDF/ftype_adobe_acrobat): those are aliases of one value. Names that share a switch in the callers have
	/// values of their own.
	/// </summary>
	public enum FileType : int
	{
		Unknown = -1,
		Undefined = Unknown,
		UNKNOWN = Unknown,
		unknown = Unknown,

		Doc = 100,
		Xls = 101,
		Ppt = 102,
		Pub = 103,
		Vsd = 104,
		Msg = 105,
		Eml = 106,
		One = 107,
		Mpp = 108,
		Wps = 109,
		Xps = 110,
		OXps = 111,
		Ics = 112,
		/// <summary>Word mail message object.</summary>
		ftype_wordmail_message_object = 113,
		/// <summary>Outlook template (*.oft).</summary>
		ftype_pocket_outlook_message = 114,
		/// <summary>MIME v2 message as Outlook saves it.</summary>
		ftype_outlook_eml_mime_v2 = 115,
		/// <summary>TNEF (winmail.dat).</summary>
		_TNEF = 116,

		DocX = 200,
		XlsX = 201,
		PptX = 202,
		VsdX = 203,
		EmlX = 230,

		Odt = 300,
		Ods = 301,
		Odp = 302,
		Odg = 303,
		Odf = 304,
		Pages = 310,

		Ofd = 320,
		Pdf = 401,
		Html = 402,
		Xml = 403,
		Mht = 404,
		Rtf = 405,
		Wpd = 406,
		Text = 407,
		Csv = 408,
		Epub = 409,
		DjVu = 410,
		/// <summary>A PDF whose structure is damaged.</summary>
		PDF_bad = 411,

		Dwg = 500,
		Dxf = 501,
		Eprt = 600,
		Eprtx = 601,
		Easm = 602,
		Easmx = 603,
		Edrw = 604,
		Edrwx = 605,
		Sldprt = 606,
		Sldasm = 607,
		Slddrw = 608,
		Prtdot = 609,
		Asmdot = 610,
		Drwdot = 611,
		threeDxml = 612,
		Stl = 613,
		Cals = 614,
		Prt = 615,
		Xpr = 616,
		Asm = 617,
		Xas = 618,
		Stp = 619,

		Idw = 700,
		Ipt = 701,
		Iam = 702,
		Ipn = 703,

		Svg = 800,
		Svgz = 801,
		Wmf = 802,
		Cgm = 803,
		Ps = 804,
		Snp = 805,
		Pcl = 806,
		Prn = 807,
		/// <summary>Encapsulated PostScript.</summary>
		eFileTypeEPS = 809,

		Jpeg = 900,
		Tiff = 901,
		Png = 902,
		Gif = 903,
		Bmp = 904,
		Dcx = 905,
		Pcx = 906,
		Tga = 907,
		Psd = 908,
		J2k = 909,
		Jbig = 910,
		Jbig2 = 911,
		Dicom = 912,
		CalsRaster = 913,
		Heif = 914,
		WebP = 915,
		Xcf = 916,
		Fpx = 917,
		/// <summary>Enhanced metafile (*.emf).</summary>
		MetaEMF = 919,
		/// <summary>JPEG 2000 (*.jp2).</summary>
		eFileTypeJP2 = 920,
		/// <summary>JPEG 2000 extended (*.jpx).</summary>
		eFileTypeJPX = 921,
		/// <summary>Device-independent bitmap (*.dib).</summary>
		eFileTypeDIB = 922,
		/// <summary>Windows icon (*.ico).</summary>
		ICON = 923,
		/// <summary>PNG rendered from SVG.</summary>
		DAT_SVGPNG = 950,
		/// <summary>PNG rendered from a metafile.</summary>
		DAT_METAPNG = 951,
		/// <summary>Icon embedded in a PDF.</summary>
		DAT_ICONPDF = 952,

		Dwf = 1000,
		Dwfx = 1001,
		Cdr = 1002,
		Swf = 1003,
		Hpgl = 1004,
		Zpl = 1005,
		Epl = 1006,
		Mcdx = 1007,
		Xmcd = 1008,
		Dft = 1009,
		Mctx = 1010,
		iNdd = 1011,
		Lwp = 1012,
		vcf = 1020,
		Numbers = 1030,
		Md = 1040,
		Pst = 1100,
		Ost = 1101,
		Cdw = 1200,
		Spw = 1201,
		Kdw = 1202,
		ftype_mp3 = 1300,

		Zip = 32768,
		Rar = 32769,
		SevenZip = 32770,
		Tar = 32771,
		GZip = 32772,
		p7m = 32773,
		Cbr = 32880,
		Cbz = 32881,

		/// <summary>Target of a script job on a non-raster file: the output keeps the input's format.</summary>
		SCRIPT_Common_File = 60000,
		/// <summary>Target of a script job on a raster file: the output keeps the input's format.</summary>
		SCRIPT_Common_Raster = 60001,

		// other spellings of the formats above
		PDF = Pdf,
		AdobePDF = Pdf,
		FileTypePDF = Pdf,
		eFileTypePDF = Pdf,
		DAT_PDF = Pdf,
		ftype_adobe_acrobat = Pdf,
		TIFF = Tiff,
		ft_TIFF = Tiff,
		eFileTypeTIF = Tiff,
		DAT_IMAGETIFF = Tiff,
		PNG = Png,
		ft_PNG = Png,
		eFileTypePNG = Png,
		DAT_PNG = Png,
		JPEG = Jpeg,
		ft_JFIF = Jpeg,
		eFileTypeJPG = Jpeg,
		DAT_IMAGENJPEG2000 = Jpeg,
		GIF = Gif,
		eFileTypeGIF = Gif,
		BMP = Bmp,
		eFileTypeBMP = Bmp,
		eFileTypeDCX = Dcx,
		eFileTypePCX = Pcx,
		eFileTypeTGA = Tga,
		eFileTypeJ2K = J2k,
		eFileTypeJBG = Jbig,
		eFileTypeWMF = Wmf,
		eFileTypeEMF = MetaEMF,
		eFileTypeDOCX = DocX,
		Xlsx = XlsX,
		Txt = Text,
		TextFile = Text,
		DAT_TEXT = Text,
		ftype_outlook_unicode = Msg,
		ftype_email_eml = Eml,
		_EML = Eml,
		DAT_HTML = Html,
		DAT_XML = Xml,
		DAT_XPSDOC = Xps,
		DAT_XPS2DOC = OXps,
		DAT_IMAGEDJVU = DjVu,
		DAT_EPUB = Epub,
		DAT_MARKDOWN = Md,
		DAT_MHTDOC = Mht,
		DAT_OFD = Ofd,
		DAT_PCLXLDOC = Pcl,
		DAT_PSDOC = Ps,
		DAT_RTFDOC = Rtf,
		DAT_SVG = Svg,
		DAT_CORELDRAW_X8 = Cdr,
		DAT_CGM = Cgm,
	}

	public static class FileTypeExtensions
	{
		/// <summary>
		/// True for raster image formats (JPEG, TIFF, PNG, GIF, BMP, ... : the 900-949 range).
		/// </summary>
		public static bool IsRaster(this FileType ft) => (int)ft >= 900 && (int)ft < 950;

		// the usual extension of each format, first one is the default
		private static readonly Dictionary<FileType, string[]> extensions = new Dictionary<FileType, string[]>
		{
			{ FileType.Doc, new[] { "doc", "dot" } },
			{ FileType.Xls, new[] { "xls", "xlt" } },
			{ FileType.Ppt, new[] { "ppt", "pps", "pot" } },
			{ FileType.Pub, new[] { "pub" } },
			{ FileType.Vsd, new[] { "vsd" } },
			{ FileType.Msg, new[] { "msg" } },
			{ FileType.Eml, new[] { "eml" } },
			{ FileType.One, new[] { "one" } },
			{ FileType.Mpp, new[] { "mpp" } },
			{ FileType.Wps, new[] { "wps" } },
			{ FileType.Xps, new[] { "xps" } },
			{ FileType.OXps, new[] { "oxps" } },
			{ FileType.Ics, new[] { "ics" } },
			{ FileType.ftype_pocket_outlook_message, new[] { "oft" } },
			{ FileType.DocX, new[] { "docx", "docm", "dotx", "dotm" } },
			{ FileType.XlsX, new[] { "xlsx", "xlsm", "xltx", "xltm" } },
			{ FileType.PptX, new[] { "pptx", "pptm", "ppsx", "potx" } },
			{ FileType.VsdX, new[] { "vsdx" } },
			{ FileType.EmlX, new[] { "emlx" } },
			{ FileType.Odt, new[] { "odt" } },
			{ FileType.Ods, new[] { "ods" } },
			{ FileType.Odp, new[] { "odp" } },
			{ FileType.Odg, new[] { "odg" } },
			{ FileType.Odf, new[] { "odf" } },
			{ FileType.Pages, new[] { "pages" } },
			{ FileType.Ofd, new[] { "ofd" } },
			{ FileType.Pdf, new[] { "pdf" } },
			{ FileType.Html, new[] { "html", "htm" } },
			{ FileType.Xml, new[] { "xml" } },
			{ FileType.Mht, new[] { "mht", "mhtml" } },
			{ FileType.Rtf, new[] { "rtf" } },
			{ FileType.Wpd, new[] { "wpd" } },
			{ FileType.Text, new[] { "txt" } },
			{ FileType.Csv, new[] { "csv", "tsv" } },
			{ FileType.Epub, new[] { "epub" } },
			{ FileType.DjVu, new[] { "djvu", "djv" } },
			{ FileType.Dwg, new[] { "dwg" } },
			{ FileType.Dxf, new[] { "dxf" } },
			{ FileType.Eprt, new[] { "eprt" } },
			{ FileType.Eprtx, new[] { "eprtx" } },
			{ FileType.Easm, new[] { "easm" } },
			{ FileType.Easmx, new[] { "easmx" } },
			{ FileType.Edrw, new[] { "edrw" } },
			{ FileType.Edrwx, new[] { "edrwx" } },
			{ FileType.Sldprt, new[] { "sldprt" } },
			{ FileType.Sldasm, new[] { "sldasm" } },
			{ FileType.Slddrw, new[] { "slddrw" } },
			{ FileType.Prtdot, new[] { "prtdot" } },
			{ FileType.Asmdot, new[] { "asmdot" } },
			{ FileType.Drwdot, new[] { "drwdot" } },
			{ FileType.threeDxml, new[] { "3dxml" } },
			{ FileType.Stl, new[] { "stl" } },
			{ FileType.Prt, new[] { "prt" } },
			{ FileType.Xpr, new[] { "xpr" } },
			{ FileType.Asm, new[] { "asm" } },
			{ FileType.Xas, new[] { "xas" } },
			{ FileType.Stp, new[] { "stp", "step" } },
			{ FileType.Idw, new[] { "idw" } },
			{ FileType.Ipt, new[] { "ipt" } },
			{ FileType.Iam, new[] { "iam" } },
			{ FileType.Ipn, new[] { "ipn" } },
			{ FileType.Svg, new[] { "svg" } },
			{ FileType.Svgz, new[] { "svgz" } },
			{ FileType.Wmf, new[] { "wmf" } },
			{ FileType.Cgm, new[] { "cgm" } },
			{ FileType.Ps, new[] { "ps" } },
			{ FileType.Snp, new[] { "snp" } },
			{ FileType.Pcl, new[] { "pcl" } },
			{ FileType.Prn, new[] { "prn" } },
			{ FileType.eFileTypeEPS, new[] { "eps" } },
			{ FileType.Jpeg, new[] { "jpg", "jpeg", "jpe", "jfif" } },
			{ FileType.Tiff, new[] { "tif", "tiff" } },
			{ FileType.Png, new[] { "png" } },
			{ FileType.Gif, new[] { "gif" } },
			{ FileType.Bmp, new[] { "bmp" } },
			{ FileType.Dcx, new[] { "dcx" } },
			{ FileType.Pcx, new[] { "pcx" } },
			{ FileType.Tga, new[] { "tga" } },
			{ FileType.Psd, new[] { "psd" } },
			{ FileType.J2k, new[] { "j2k", "j2c" } },
			{ FileType.Jbig, new[] { "jbg", "jbig" } },
			{ FileType.Jbig2, new[] { "jb2", "jbig2" } },
			{ FileType.Dicom, new[] { "dcm" } },
			{ FileType.CalsRaster, new[] { "cal" } },
			{ FileType.Heif, new[] { "heif", "heic" } },
			{ FileType.WebP, new[] { "webp" } },
			{ FileType.Xcf, new[] { "xcf" } },
			{ FileType.Fpx, new[] { "fpx" } },
			{ FileType.MetaEMF, new[] { "emf" } },
			{ FileType.eFileTypeJP2, new[] { "jp2" } },
			{ FileType.eFileTypeJPX, new[] { "jpx" } },
			{ FileType.eFileTypeDIB, new[] { "dib" } },
			{ FileType.ICON, new[] { "ico" } },
			{ FileType.Dwf, new[] { "dwf" } },
			{ FileType.Dwfx, new[] { "dwfx" } },
			{ FileType.Cdr, new[] { "cdr", "cdrx" } },
			{ FileType.Swf, new[] { "swf" } },
			{ FileType.Hpgl, new[] { "plt", "hpgl", "hpl" } },
			{ FileType.Zpl, new[] { "zpl" } },
			{ FileType.Epl, new[] { "epl" } },
			{ FileType.Mcdx, new[] { "mcdx" } },
			{ FileType.Xmcd, new[] { "xmcd" } },
			{ FileType.Dft, new[] { "dft" } },
			{ FileType.Mctx, new[] { "mctx" } },
			{ FileType.iNdd, new[] { "indd" } },
			{ FileType.Lwp, new[] { "lwp" } },
			{ FileType.vcf, new[] { "vcf" } },
			{ FileType.Numbers, new[] { "numbers" } },
			{ FileType.Md, new[] { "md", "markdown" } },
			{ FileType.Pst, new[] { "pst" } },
			{ FileType.Ost, new[] { "ost" } },
			{ FileType.Cdw, new[] { "cdw" } },
			{ FileType.Spw, new[] { "spw" } },
			{ FileType.Kdw, new[] { "kdw" } },
			{ FileType.ftype_mp3, new[] { "mp3" } },
			{ FileType.Zip, new[] { "zip" } },
			{ FileType.Rar, new[] { "rar" } },
			{ FileType.SevenZip, new[] { "7z" } },
			{ FileType.Tar, new[] { "tar" } },
			{ FileType.GZip, new[] { "gz", "tgz" } },
			{ FileType.p7m, new[] { "p7m" } },
			{ FileType.Cbr, new[] { "cbr" } },
			{ FileType.Cbz, new[] { "cbz" } },
		};

		private static readonly Dictionary<string, FileType> byExtension = MakeByExtension();

		private static Dictionary<string, FileType> MakeByExtension()
		{
			var d = new Dictionary<string, FileType>(StringComparer.OrdinalIgnoreCase);
			foreach (var kv in extensions)
				foreach (var ext in kv.Value)
					if (!d.ContainsKey(ext))
						d.Add(ext, kv.Key);
			return d;
		}

		/// <summary>
		/// The usual extension of the format, lower case without the dot ("pdf", "jpg"); "" for a format without one.
		/// </summary>
		public static string GetExtension(this FileType ft) => extensions.TryGetValue(ft, out var e) ? e[0] : "";

		/// <summary>
		/// The format an extension stands for ("pdf", ".PDF", "jpeg" ...); false and Unknown for an unknown one.
		/// </summary>
		public static bool TryGetFileTypeByExtension(string ext, out FileType ft)
		{
			ft = FileType.Unknown;
			if (string.IsNullOrEmpty(ext) || !byExtension.TryGetValue(ext.TrimStart('.'), out var t))
				return false;
			ft = t;
			return true;
		}
	}
}

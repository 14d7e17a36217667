using System;
using System.Collections.Generic;
using Utils;
using Utils.Gfx;

namespace TaskProcessor.Communicator
{
	/// <summary>
	/// Output format settings: the [OutFormat_&lt;Name&gt;] section of a request (Converter.S_Pdf, S_Tiff …) and
	/// the engine's save settings of that format.
	/// </summary>
	public partial class FormatSaveSettings
	{
		/// <summary> The engine may use ABCpdf-based helpers. </summary>
		public static bool useABC;

		/// <summary> Format name of the section: "OutFormat_" + Name. </summary>
		public virtual string Name => GetType().Name.Replace("_SaveSettings", "");

		public PixelType PixelType = PixelType.RGB24;
		public bool? Dithering = false;   // the engine reads it as set (PDFium's TIFF saver takes its Value)
		public int HorResolution = -1;
		public int VerResolution = -1;
		/// <summary> null: as the job decides. </summary>
		public MultipageType? MultipageType;
		/// <summary> Name of the file the pages are combined into (appended to, or inserted into at InsertTo). </summary>
		public string CombineFile;
		/// <summary> Page index the pages are inserted at in CombineFile; -1: appended. </summary>
		public int InsertTo = -1;

		public virtual void Get(IniFile ini, string section)
		{
			this.PixelType = (PixelType)(uint)ini.GetInt(section, "PixelType", (int)(uint)this.PixelType);
			if (ini.EntryExists(section, "Dithering"))
				this.Dithering = ini.GetBool(section, "Dithering");
			this.HorResolution = ini.GetInt(section, "HorResolution", this.HorResolution);
			this.VerResolution = ini.GetInt(section, "VerResolution", this.VerResolution);
			if (ini.EntryExists(section, "MultipageType"))
				this.MultipageType = (MultipageType)ini.GetInt(section, "MultipageType");
			this.CombineFile = ini.GetString(section, "CombineFile", this.CombineFile);
			this.InsertTo = ini.GetInt(section, "InsertTo", this.InsertTo);
		}

		public virtual void Set(IniFile ini, string section)
		{
			ini.SetInt(section, "PixelType", (int)(uint)this.PixelType);
			if (this.Dithering.HasValue)
				ini.SetBool(section, "Dithering", this.Dithering.Value);
			ini.SetInt(section, "HorResolution", this.HorResolution);
			ini.SetInt(section, "VerResolution", this.VerResolution);
			if (this.MultipageType.HasValue)
				ini.SetInt(section, "MultipageType", (int)this.MultipageType.Value);
			if (!this.CombineFile.IsNullOrEmpty())
				ini.SetString(section, "CombineFile", this.CombineFile);
			if (this.InsertTo != -1)
				ini.SetInt(section, "InsertTo", this.InsertTo);
		}
	}

	public partial class Pdf_SaveSettings : FormatSaveSettings
	{
		/// <summary> Text recognition of raster pages. </summary>
		public bool? Ocr;
		public SplitMode SplitMode = SplitMode.ByPage;
		public int SplitStep = 1;
		public bool Rasterize;
		public bool RemoveUnusedObjects = true;
		public int? FlateCompressionLevel;
		public int ImageQuality = 75;
		public int MaxResolution = 300;
		/// <summary> Raster image encoding of the PDF saver (engine value). </summary>
		public int RasterImageEncoding;
		/// <summary> Document properties written into the PDF (name, value). </summary>
		public List<Tuple<string, string>> Metadata = new List<Tuple<string, string>>();
		/// <summary> PDF/A, PDF/E, PDF/X… of the file made; null: the engine's default. </summary>
		public Utils.FileFormat.PDF.Format? FileFormat;
		public bool Text2Curves;
		public bool MinSize;
		/// <summary> Title template of the bookmarks of a new PDF. </summary>
		public string NewFileBookmarksTitleTemplate;

		public override void Get(IniFile ini, string section)
		{
			base.Get(ini, section);
			if (ini.EntryExists(section, "Ocr"))
				this.Ocr = ini.GetBool(section, "Ocr");
			this.SplitMode = (SplitMode)ini.GetInt(section, "SplitMode", (int)this.SplitMode);
			this.SplitStep = ini.GetInt(section, "SplitStep", this.SplitStep);
			this.Rasterize = ini.GetBool(section, "Rasterize", this.Rasterize);
			this.RemoveUnusedObjects = ini.GetBool(section, "RemoveUnusedObjects", this.RemoveUnusedObjects);
			if (ini.EntryExists(section, "FileFormat"))
				this.FileFormat = (Utils.FileFormat.PDF.Format)ini.GetInt(section, "FileFormat");
			this.Text2Curves = ini.GetBool(section, "Text2Curves", this.Text2Curves);
			this.MinSize = ini.GetBool(section, "MinSize", this.MinSize);
			this.NewFileBookmarksTitleTemplate = ini.GetString(section, "NewFileBookmarksTitleTemplate", this.NewFileBookmarksTitleTemplate);
		}

		public override void Set(IniFile ini, string section)
		{
			base.Set(ini, section);
			if (this.Ocr.HasValue)
				ini.SetBool(section, "Ocr", this.Ocr.Value);
			ini.SetInt(section, "SplitMode", (int)this.SplitMode);
			ini.SetInt(section, "SplitStep", this.SplitStep);
			ini.SetBool(section, "Rasterize", this.Rasterize);
			ini.SetBool(section, "RemoveUnusedObjects", this.RemoveUnusedObjects);
			if (this.FileFormat.HasValue)
				ini.SetInt(section, "FileFormat", (int)this.FileFormat.Value);
			ini.SetBool(section, "Text2Curves", this.Text2Curves);
			ini.SetBool(section, "MinSize", this.MinSize);
			if (!this.NewFileBookmarksTitleTemplate.IsNullOrEmpty())
				ini.SetString(section, "NewFileBookmarksTitleTemplate", this.NewFileBookmarksTitleTemplate);
		}
	}

	public partial class Tiff_SaveSettings : FormatSaveSettings
	{
		public TiffCompression Compression = TiffCompression.LZW;
		public int? FlateCompressionLevel;
		public int FillOrder = 1;
		public bool IsBigTIFF;
		public int JpegQuality = 75;
		public int JpegSampling;
		public bool Littleendian = true;
		public bool LZW_Flate_Predictor;
		public bool LeaveSrcColorspaceAsIs;
		public bool MultiStrip;
		public int PhotometricMono;
		public bool Tiled;
		/// <summary> T4Options of CCITT fax compression. </summary>
		public int T4Options;

		public override void Get(IniFile ini, string section)
		{
			base.Get(ini, section);
			this.Compression = (TiffCompression)ini.GetInt(section, "Compression", (int)this.Compression);
		}

		public override void Set(IniFile ini, string section)
		{
			base.Set(ini, section);
			ini.SetInt(section, "Compression", (int)this.Compression);
		}
	}

	public partial class Jpeg_SaveSettings : FormatSaveSettings
	{
		public int Quality = 75;
		public int Mode;
		public int Sampling;
		public bool Interleaved;
		public bool Opthuff;
		public bool? CreateThumbnail;

		public override void Get(IniFile ini, string section)
		{
			base.Get(ini, section);
			this.Quality = ini.GetInt(section, "Quality", this.Quality);
		}

		public override void Set(IniFile ini, string section)
		{
			base.Set(ini, section);
			ini.SetInt(section, "Quality", this.Quality);
		}
	}

	public class Png_SaveSettings : FormatSaveSettings
	{
		public int? FlateCompressionLevel;
	}

	public class Bmp_SaveSettings : FormatSaveSettings { }

	public class Gif_SaveSettings : FormatSaveSettings
	{
		public int Colors = 256;
		public bool CreateGlobalPalette;
		public bool Interlace;
		public bool NearbyFramesInterpolation;
	}

	public partial class Text_SaveSettings : FormatSaveSettings
	{
		/// <summary> 1200 UTF-16 LE, 65001 UTF-8 … </summary>
		public int CodePage = 65001;
		public bool WriteBOM = true;

		public override void Get(IniFile ini, string section)
		{
			base.Get(ini, section);
			this.CodePage = ini.GetInt(section, "CodePage", this.CodePage);
			this.WriteBOM = ini.GetBool(section, "WriteBOM", this.WriteBOM);
		}

		public override void Set(IniFile ini, string section)
		{
			base.Set(ini, section);
			ini.SetInt(section, "CodePage", this.CodePage);
			ini.SetBool(section, "WriteBOM", this.WriteBOM);
		}
	}

	public class Xps_SaveSettings : FormatSaveSettings { }
	public class Dxf_SaveSettings : FormatSaveSettings { }
	public class DocX_SaveSettings : FormatSaveSettings { }
	public class Ods_SaveSettings : FormatSaveSettings { }
	public class XlsX_SaveSettings : FormatSaveSettings { }
}

using System;
using System.Collections.Generic;
using Utils;

namespace TaskProcessor.Communicator
{
	/// <summary>
	/// A watermark of an edit operation section (EditOper_&lt;n&gt;_&lt;ProcId&gt;): where and on which pages.
	/// </summary>
	public abstract class Tp_WatermarkBase : Tp_Base
	{
		public bool enabled = true;
		/// <summary> Printed only, not put into the file. </summary>
		public bool forPrinting;
		public string pageRange = "all";
		public PageRangeSelection pageRangeSelection = PageRangeSelection.All;
		public Position horPos = Position.Middle;
		public Position verPos = Position.Middle;
		public decimal horOffset;
		public decimal verOffset;
		public int rotationAngle;
		public bool zOrderForeground = true;

		/// <summary> The watermark of the type the section holds ("Type" key), read from it; null when unknown. </summary>
		public static Tp_WatermarkBase FromIni(IniFile ini, string section)
		{
			switch (ini.GetString(section, "Type"))
			{
				case nameof(Tp_TextWatermark): return FromIni<Tp_TextWatermark>(ini, section);
				case nameof(Tp_ImageWatermark): return FromIni<Tp_ImageWatermark>(ini, section);
				case nameof(Tp_BarcodeWatermark): return FromIni<Tp_BarcodeWatermark>(ini, section);
			}
			return null;
		}

		protected override void Read(Io io)
		{
			this.enabled = io.Bool("Enabled", this.enabled);
			this.forPrinting = io.Bool("ForPrinting", this.forPrinting);
			this.pageRange = io.Str("PageRange", this.pageRange);
			this.pageRangeSelection = io.En("PageRangeSelection", this.pageRangeSelection);
			this.horPos = io.En("HorPos", this.horPos);
			this.verPos = io.En("VerPos", this.verPos);
			this.horOffset = io.Dec("HorOffset", this.horOffset);
			this.verOffset = io.Dec("VerOffset", this.verOffset);
			this.rotationAngle = io.Int("RotationAngle", this.rotationAngle);
			this.zOrderForeground = io.Bool("ZOrderForeground", this.zOrderForeground);
		}

		protected override void Write(Io io)
		{
			io.Set("Type", GetType().Name);
			io.Set("Enabled", this.enabled);
			io.Set("ForPrinting", this.forPrinting);
			io.Set("PageRange", this.pageRange);
			io.SetEn("PageRangeSelection", this.pageRangeSelection);
			io.SetEn("HorPos", this.horPos);
			io.SetEn("VerPos", this.verPos);
			io.Set("HorOffset", this.horOffset);
			io.Set("VerOffset", this.verOffset);
			io.Set("RotationAngle", this.rotationAngle);
			io.Set("ZOrderForeground", this.zOrderForeground);
		}
	}

	/// <summary> A text watermark; template may hold macros ({*SrcFilePageNo} …). </summary>
	public class Tp_TextWatermark : Tp_WatermarkBase
	{
		public string template = "";
		public Tp_Font font = new Tp_Font();
		/// <summary> ARGB; alpha 0: none. </summary>
		public uint backgroundColor;
		public Tp_Margins margins = new Tp_Margins();
		public bool embedFont;
		/// <summary> Link put on the text. </summary>
		public string url = "";

		public new static Tp_TextWatermark FromIni(IniFile ini, string section) => FromIni<Tp_TextWatermark>(ini, section);

		protected override void Read(Io io)
		{
			base.Read(io);
			this.template = io.Str("Template", this.template);
			this.font.Read(io.ini, io.section, io.K("Font."));
			this.backgroundColor = io.UInt("BackgroundColor", this.backgroundColor);
			this.margins.left = io.Dec("Margins.Left", this.margins.left);
			this.margins.top = io.Dec("Margins.Top", this.margins.top);
			this.margins.right = io.Dec("Margins.Right", this.margins.right);
			this.margins.bottom = io.Dec("Margins.Bottom", this.margins.bottom);
			this.embedFont = io.Bool("EmbedFont", this.embedFont);
			this.url = io.Str("Url", this.url);
		}

		protected override void Write(Io io)
		{
			base.Write(io);
			io.Set("Template", this.template);
			this.font.Write(io.ini, io.section, io.K("Font."));
			io.Set("BackgroundColor", this.backgroundColor);
			io.Set("Margins.Left", this.margins.left);
			io.Set("Margins.Top", this.margins.top);
			io.Set("Margins.Right", this.margins.right);
			io.Set("Margins.Bottom", this.margins.bottom);
			io.Set("EmbedFont", this.embedFont);
			if (!this.url.IsNullOrEmpty())
				io.Set("Url", this.url);
		}
	}

	/// <summary> An image watermark: a file, or its data embedded in the settings. </summary>
	public class Tp_ImageWatermark : Tp_WatermarkBase
	{
		public string imagePath = "";
		public bool embedImage;
		public byte[] embeddedImageData;
		/// <summary> Size in percent of the page; -1: as is. </summary>
		public decimal imageSizePercent = -1;
		public bool setOpacity;
		public int opacity = 100;

		public new static Tp_ImageWatermark FromIni(IniFile ini, string section) => FromIni<Tp_ImageWatermark>(ini, section);

		protected override void Read(Io io)
		{
			base.Read(io);
			this.imagePath = io.Str("ImagePath", this.imagePath);
			this.embedImage = io.Bool("EmbedImage", this.embedImage);
			this.embeddedImageData = this.embedImage ? io.ini.GetBlobRef(io.section, io.K("EmbeddedImageData")) : null;
			this.imageSizePercent = io.Dec("ImageSizePercent", this.imageSizePercent);
			this.setOpacity = io.Bool("SetOpacity", this.setOpacity);
			this.opacity = io.Int("Opacity", this.opacity);
		}

		protected override void Write(Io io)
		{
			base.Write(io);
			io.Set("ImagePath", this.imagePath);
			io.Set("EmbedImage", this.embedImage);
			if (this.embedImage && this.embeddedImageData != null)
				io.ini.SetBlob(io.section, io.K("EmbeddedImageData"), this.embeddedImageData);
			io.Set("ImageSizePercent", this.imageSizePercent);
			io.Set("SetOpacity", this.setOpacity);
			if (this.setOpacity)
				io.Set("Opacity", this.opacity);
		}
	}

	/// <summary> A barcode watermark. </summary>
	public class Tp_BarcodeWatermark : Tp_WatermarkBase
	{
		public BarcodeFormat format = BarcodeFormat.QR_CODE;
		public string contents = "";
		public bool GS1Format;
		/// <summary> Barcode image size in pixels. </summary>
		public int width = 200;
		public int height = 200;
		public decimal margin;
		public decimal imageSizePercent = 100;
		/// <summary> Without the human-readable text. </summary>
		public bool pureBarcode = true;
		public Tp_Font font = new Tp_Font();
		/// <summary> ARGB. </summary>
		public uint backgroundColor = 0xFFFFFFFF;

		public new static Tp_BarcodeWatermark FromIni(IniFile ini, string section) => FromIni<Tp_BarcodeWatermark>(ini, section);

		public Tp_BarcodeWatermark Clone()
		{
			var c = CloneAs<Tp_BarcodeWatermark>();
			c.font = this.font.Clone();
			return c;
		}

		protected override void Read(Io io)
		{
			base.Read(io);
			this.format = io.En("Format", this.format);
			this.contents = io.Str("Contents", this.contents);
			this.GS1Format = io.Bool("GS1Format", this.GS1Format);
			this.width = io.Int("Width", this.width);
			this.height = io.Int("Height", this.height);
			this.margin = io.Dec("Margin", this.margin);
			this.imageSizePercent = io.Dec("ImageSizePercent", this.imageSizePercent);
			this.pureBarcode = io.Bool("PureBarcode", this.pureBarcode);
			this.font.Read(io.ini, io.section, io.K("Font."));
			this.backgroundColor = io.UInt("BackgroundColor", this.backgroundColor);
		}

		protected override void Write(Io io)
		{
			base.Write(io);
			io.SetEn("Format", this.format);
			io.Set("Contents", this.contents);
			io.Set("GS1Format", this.GS1Format);
			io.Set("Width", this.width);
			io.Set("Height", this.height);
			io.Set("Margin", this.margin);
			io.Set("ImageSizePercent", this.imageSizePercent);
			io.Set("PureBarcode", this.pureBarcode);
			if (!this.pureBarcode)
				this.font.Write(io.ini, io.section, io.K("Font."));
			io.Set("BackgroundColor", this.backgroundColor);
		}
	}

	/// <summary> A list of watermarks: keys "W_&lt;i&gt;." of one section. </summary>
	public class Tp_WatermarkList : Tp_Base
	{
		public List<Tp_WatermarkBase> list = new List<Tp_WatermarkBase>();

		protected override void Read(Io io)
		{
			this.list = new List<Tp_WatermarkBase>();
			for (int i = 0; ; i++)
			{
				var w = ReadItem(io.ini, io.section, io.K($"W_{i}"));
				if (w == null)
					break;
				this.list.Add(w);
			}
		}

		static Tp_WatermarkBase ReadItem(IniFile ini, string section, string name)
		{
			switch (ini.GetString(section, name + ".Type"))
			{
				case nameof(Tp_TextWatermark): return FromIni<Tp_TextWatermark>(ini, section, name);
				case nameof(Tp_ImageWatermark): return FromIni<Tp_ImageWatermark>(ini, section, name);
				case nameof(Tp_BarcodeWatermark): return FromIni<Tp_BarcodeWatermark>(ini, section, name);
			}
			return null;
		}

		protected override void Write(Io io)
		{
			for (int i = 0; i < this.list.Count; i++)
				this.list[i].Set(io.ini, io.section, io.K($"W_{i}"));
		}
	}
}

using System;
using System.Collections.Generic;
using System.Linq;
using Utils;
using Utils.Gfx;

namespace TaskProcessor.Communicator
{
	/// <summary> Page resize (EditOper_n_PageResize / fmExec_scale, the imaging library's resize). </summary>
	public class Tp_Scale : Tp_Base
	{
		/// <summary> Default of units (and units itself until set otherwise). </summary>
		public Measurement.Unit def_units { get => this._def_units; set => this.units = this._def_units = value; }
		/// <summary> Default of fitMode (and fitMode itself until set otherwise). </summary>
		public FitMode def_fitMode { get => this._def_fitMode; set => this.fitMode = this._def_fitMode = value; }
		Measurement.Unit _def_units = Measurement.Unit.Pixel;
		FitMode _def_fitMode = FitMode.PRESERVE_ASPECT_FIT;
		public Measurement.Unit units = Measurement.Unit.Pixel;
		public FitMode fitMode = FitMode.PRESERVE_ASPECT_FIT;
		/// <summary> 0 and 0: the size is kept. </summary>
		public decimal width;
		public decimal height;
		public decimal dpi = 300;
		public string pageRange = "all";
		/// <summary> RGBA of the area a fitted page does not cover. </summary>
		public uint fillColor = 0xFFFFFFFF;
		public Position fitAlign = Position.Middle;
		/// <summary> Pages smaller than the size are not enlarged. </summary>
		public bool nozoom;
		public ScaleType scaleType;

		public static Tp_Scale FromIni(IniFile ini, string section) => FromIni<Tp_Scale>(ini, section);

		protected override void Read(Io io)
		{
			this.units = io.En("Units", this.def_units);
			this.fitMode = io.En("FitMode", this.def_fitMode);
			// width and height share the "Size" entry, at index 0 and 1 (as Convert2Any writes an old rule's resize)
			this.width = io.Dec("Size", this.width);
			this.height = io.Dec("Size", this.height, 1);
			this.dpi = io.Dec("Dpi", this.dpi);
			this.pageRange = io.Str("PageRange", this.pageRange);
			this.fillColor = io.UInt("FillColor", this.fillColor);
			this.fitAlign = io.En("FitAlign", this.fitAlign);
			this.nozoom = io.Bool("NoZoom", this.nozoom);
			this.scaleType = io.En("ScaleType", this.scaleType);
		}

		protected override void Write(Io io)
		{
			io.SetEn("Units", this.units);
			io.SetEn("FitMode", this.fitMode);
			io.Set("Size", this.width);
			io.Set("Size", this.height, 1);
			io.Set("Dpi", this.dpi);
			io.Set("PageRange", this.pageRange);
			io.Set("FillColor", this.fillColor);
			io.SetEn("FitAlign", this.fitAlign);
			io.Set("NoZoom", this.nozoom);
			io.SetEn("ScaleType", this.scaleType);
		}
	}

	/// <summary> Crop to a rectangle (left, top, width, height), or by margins (left, top, right, bottom) when marginsMode. </summary>
	public class Tp_CropSizeto : Tp_Base
	{
		/// <summary> Engine's EProcID.PageCanvasRectangle. </summary>
		public const int GlobalId = 122;

		/// <summary> Default of units (and units itself until set otherwise). </summary>
		public Measurement.Unit def_units { get => this._def_units; set => this.units = this._def_units = value; }
		Measurement.Unit _def_units = Measurement.Unit.Point;
		public Measurement.Unit units = Measurement.Unit.Point;
		public bool marginsMode;
		public decimal left, top, right, bottom;
		/// <summary> The rectangle's width and height are right and bottom (the Edit's crop dialog gives the margins as width and height). </summary>
		public decimal width { get => this.right; set => this.right = value; }
		public decimal height { get => this.bottom; set => this.bottom = value; }
		public decimal dpi = 300;
		public string pageRange = "all";
		/// <summary> ARGB of the area outside the page. </summary>
		public uint backgroundColor = 0xFFFFFFFF;
		public decimal tolerance;

		public static Tp_CropSizeto FromIni(IniFile ini, string section) => FromIni<Tp_CropSizeto>(ini, section);

		protected override void Read(Io io)
		{
			this.units = io.En("Units", this.def_units);
			this.marginsMode = io.Bool("MarginsMode", this.marginsMode);
			this.left = io.Dec("Left", this.left);
			this.top = io.Dec("Top", this.top);
			this.width = io.Dec("Width", this.width);
			this.height = io.Dec("Height", this.height);
			this.right = io.Dec("Right", this.right);
			this.bottom = io.Dec("Bottom", this.bottom);
			this.dpi = io.Dec("Dpi", this.dpi);
			this.pageRange = io.Str("PageRange", this.pageRange);
			this.backgroundColor = io.UInt("BackgroundColor", this.backgroundColor);
			this.tolerance = io.Dec("Tolerance", this.tolerance);
		}

		protected override void Write(Io io)
		{
			io.SetEn("Units", this.units);
			io.Set("MarginsMode", this.marginsMode);
			io.Set("Left", this.left);
			io.Set("Top", this.top);
			if (this.marginsMode)
			{
				io.Set("Right", this.right);
				io.Set("Bottom", this.bottom);
			}
			else
			{
				io.Set("Width", this.width);
				io.Set("Height", this.height);
			}
			io.Set("Dpi", this.dpi);
			io.Set("PageRange", this.pageRange);
			io.Set("BackgroundColor", this.backgroundColor);
			io.Set("Tolerance", this.tolerance);
		}
	}

	/// <summary> Crop by margins: the section id of Tp_CropSizeto with marginsMode. </summary>
	public static class Tp_CropMarginsto
	{
		/// <summary> Engine's EProcID.PageCropMargins. </summary>
		public const int GlobalId = 121;
	}

	/// <summary> Rotation of pages. </summary>
	public class Tp_RotatePages : Tp_Base
	{
		public int angle = 90;
		public bool rotationClockwise = true;
		public string pageRange = "all";

		public static Tp_RotatePages FromIni(IniFile ini, string section) => FromIni<Tp_RotatePages>(ini, section);

		protected override void Read(Io io)
		{
			this.angle = io.Int("Angle", this.angle);
			this.rotationClockwise = io.Bool("RotationClockwise", this.rotationClockwise);
			this.pageRange = io.Str("PageRange", this.pageRange);
		}

		protected override void Write(Io io)
		{
			io.Set("Angle", this.angle);
			io.Set("RotationClockwise", this.rotationClockwise);
			io.Set("PageRange", this.pageRange);
		}
	}

	/// <summary> Blank (or copied) pages inserted at positions: key = page number as text ("-1": at the end). </summary>
	public class Tp_InsertBlankPages : Tp_Base
	{
		public class PageToInsert
		{
			/// <summary> -1: a blank page; else the index of the page copied. </summary>
			public int existingPageIndex = -1;
		}

		/// <summary> Inserted after the page of the key, else before it; by default after, so the key is an index ("0": first). </summary>
		public bool insertAfter = true;
		public Dictionary<string, List<PageToInsert>> pagesToInsert = new Dictionary<string, List<PageToInsert>>();

		protected override void Read(Io io)
		{
			this.insertAfter = io.Bool("InsertAfter", this.insertAfter);
			this.pagesToInsert = new Dictionary<string, List<PageToInsert>>();
			foreach (var at in io.List("At"))
				this.pagesToInsert[at] = io.ini.GetIntList(io.section, io.K("At_" + at)).Select(i => new PageToInsert { existingPageIndex = i }).ToList();
		}

		protected override void Write(Io io)
		{
			io.Set("Type", nameof(Tp_InsertBlankPages));
			io.Set("InsertAfter", this.insertAfter);
			io.Set("At", this.pagesToInsert.Keys.ToList());
			foreach (var p in this.pagesToInsert)
				io.ini.SetIntList(io.section, io.K("At_" + p.Key), p.Value.Select(x => x.existingPageIndex).ToList());
		}
	}

	/// <summary> Pages of other files inserted at the pages of a range. </summary>
	public class Tp_InsertPageFromFile : Tp_Base
	{
		public class Item
		{
			public string pageRange;
			public string filepath;
		}

		public bool insertAfter;
		public List<Item> pagesToInsert = new List<Item>();

		protected override void Read(Io io)
		{
			this.insertAfter = io.Bool("InsertAfter", this.insertAfter);
			this.pagesToInsert = new List<Item>();
			for (int i = 0; io.Has($"Item_{i}"); i++)
				this.pagesToInsert.Add(new Item { pageRange = io.ini.GetString(io.section, io.K($"Item_{i}"), "", 0), filepath = io.ini.GetString(io.section, io.K($"Item_{i}"), "", 1) });
		}

		protected override void Write(Io io)
		{
			io.Set("InsertAfter", this.insertAfter);
			for (int i = 0; i < this.pagesToInsert.Count; i++)
			{
				io.ini.SetString(io.section, io.K($"Item_{i}"), this.pagesToInsert[i].pageRange, 0);
				io.ini.SetString(io.section, io.K($"Item_{i}"), this.pagesToInsert[i].filepath, 1);
			}
		}
	}

	/// <summary> Text removed from PDF pages. </summary>
	public class Tp_RemoveText : Tp_Base
	{
		public enum Mode
		{
			StartsWith = 0,
			Contains = 1,
			/// <summary> Regular expression. </summary>
			Match = 2,
		}

		public string text = "";
		public Mode mode = Mode.Contains;
		public bool caseSensitive;

		protected override void Read(Io io)
		{
			this.text = io.Str("Text", this.text);
			this.mode = io.En("Mode", this.mode);
			this.caseSensitive = io.Bool("CaseSensitive", this.caseSensitive);
		}

		protected override void Write(Io io)
		{
			io.Set("Text", this.text);
			io.SetEn("Mode", this.mode);
			io.Set("CaseSensitive", this.caseSensitive);
		}
	}

	/// <summary> A colour replaced by another (or made transparent). Colours RGBA 16 bits per channel. </summary>
	public class Tp_ReplaceColor : Tp_Base
	{
		public ulong srcColor;
		public ulong targetColor;
		public decimal tolerance;
		public bool asTransparent;
		public bool exactReplace;

		protected override void Read(Io io)
		{
			this.srcColor = (ulong)io.Long("SrcColor", (long)this.srcColor);
			this.targetColor = (ulong)io.Long("TargetColor", (long)this.targetColor);
			this.tolerance = io.Dec("Tolerance", this.tolerance);
			this.asTransparent = io.Bool("AsTransparent", this.asTransparent);
			this.exactReplace = io.Bool("ExactReplace", this.exactReplace);
		}

		protected override void Write(Io io)
		{
			io.Set("SrcColor", (long)this.srcColor);
			if (!this.asTransparent)
				io.Set("TargetColor", (long)this.targetColor);
			io.Set("Tolerance", this.tolerance);
			io.Set("AsTransparent", this.asTransparent);
			io.Set("ExactReplace", this.exactReplace);
		}
	}

	/// <summary> What is done with the attachments a PDF already has. </summary>
	public class Tp_WhatToDoWithExistingAttachments : Tp_Base
	{
		public enum Action
		{
			keep = 0,
			Leave = keep,
			remove = 1,
			CompletlyRemove = remove,
		}

		public Action action = Action.keep;

		protected override void Read(Io io) => this.action = io.En("Action", this.action);
		protected override void Write(Io io) => io.SetEn("Action", this.action);
	}

	/// <summary> A file attached to a PDF. </summary>
	public class Tp_FileForAttachmentData : Tp_Base
	{
		public string filePath = "";
		public string fileDescription = "";
		/// <summary> PDF/A-3 AFRelationship (Source, Data, Alternative, Supplement, Unspecified). </summary>
		public string AFRelationship = "Unspecified";

		protected override void Read(Io io)
		{
			this.filePath = io.Str("FilePath", this.filePath);
			this.fileDescription = io.Str("FileDescription", this.fileDescription);
			this.AFRelationship = io.Str("AFRelationship", this.AFRelationship);
		}

		protected override void Write(Io io)
		{
			io.Set("FilePath", this.filePath);
			io.Set("FileDescription", this.fileDescription);
			io.Set("AFRelationship", this.AFRelationship);
		}
	}

	/// <summary> How a PDF is split (016 "OutFormat_Pdf.Split"). </summary>
	public class Tp_SplitFileByPages : Tp_Base
	{
		public SplitMode mode = SplitMode.ByPage;
		/// <summary> Pages per file (ByPageInterval). </summary>
		public int splitStep = 1;
		public string keyword = "";
		/// <summary> BarcodeFormat values that split (ByBarcode); empty: all. </summary>
		public List<int> enabledBarcodeIds = new List<int>();

		protected override void Read(Io io)
		{
			this.mode = io.En("Mode", this.mode);
			this.splitStep = io.Int("SplitStep", this.splitStep);
			this.keyword = io.Str("Keyword", this.keyword);
			this.enabledBarcodeIds = io.ini.GetIntList(io.section, io.K("EnabledBarcodeIds")) ?? new List<int>();
		}

		protected override void Write(Io io)
		{
			io.SetEn("Mode", this.mode);
			if (this.mode == SplitMode.ByPageInterval)
				io.Set("SplitStep", this.splitStep);
			if (this.mode == SplitMode.ByKeyword)
				io.Set("Keyword", this.keyword);
			if (this.mode == SplitMode.ByBarcode)
				io.ini.SetIntList(io.section, io.K("EnabledBarcodeIds"), this.enabledBarcodeIds);
		}
	}

	/// <summary> The combined PDF is moved away when it gets too big. </summary>
	public class Tp_PostProcessCombinedFile : Tp_Base
	{
		public enum Condition
		{
			ExceedMaxPages = 0,
			/// <summary> maxFileSize in MiB. </summary>
			ExceedMaxFileSize = 1,
		}

		public enum Action
		{
			Act_None = 0,
			Act_MoveFile = 1,
		}

		public Condition condition = Condition.ExceedMaxPages;
		public Action action = Action.Act_None;
		public int maxPages = 100;
		public long maxFileSize = 100;
		public string folder = "";

		public static Tp_PostProcessCombinedFile FromIni(IniFile ini, string section) => FromIni<Tp_PostProcessCombinedFile>(ini, section);

		protected override void Read(Io io)
		{
			this.condition = io.En("Condition", this.condition);
			this.action = io.En("Action", this.action);
			this.maxPages = io.Int("MaxPages", this.maxPages);
			this.maxFileSize = io.Long("MaxFileSize", this.maxFileSize);
			this.folder = io.Str("Folder", this.folder);
		}

		protected override void Write(Io io)
		{
			io.SetEn("Condition", this.condition);
			io.SetEn("Action", this.action);
			if (this.condition == Condition.ExceedMaxPages)
				io.Set("MaxPages", this.maxPages);
			else
				io.Set("MaxFileSize", this.maxFileSize);
			if (this.action == Action.Act_MoveFile)
				io.Set("Folder", this.folder);
		}
	}
}

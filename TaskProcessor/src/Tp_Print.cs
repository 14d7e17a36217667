using System;
using System.Collections.Generic;
using Utils;

namespace TaskProcessor.Communicator
{
	/// <summary> Several pages printed on one sheet (section "&lt;item&gt;.PagesCollage" of a print list). </summary>
	public partial class Tp_PagesCollage : Tp_Base
	{
		public enum PageOrder
		{
			/// <summary> Rows from the top, left to right. </summary>
			TopLeft = 0,
			LTR_ATR = TopLeft,
			/// <summary> Rows from the top, right to left. </summary>
			TopRight = 1,
			RTL_ATR = TopRight,
			/// <summary> Columns from the left, top to bottom. </summary>
			LeftTop = 2,
			LTR_ABR = LeftTop,
			/// <summary> Columns from the right, top to bottom. </summary>
			RightTop = 3,
			RTL_ABR = RightTop,
		}

		public bool enabled;
		public int horPages = 2;
		public int verPages = 1;
		public decimal horSpace = 0.5m;
		public decimal verSpace = 0.5m;
		public bool drawFrame = true;
		public PageOrder pageOrder = PageOrder.TopLeft;

		public static Tp_PagesCollage FromIni(IniFile ini, string section) => FromIni<Tp_PagesCollage>(ini, section);

		public Tp_PagesCollage Clone() => CloneAs<Tp_PagesCollage>();

		protected override void Read(Io io)
		{
			this.enabled = io.Bool("Enabled", this.enabled);
			this.horPages = io.Int("HorPages", this.horPages);
			this.verPages = io.Int("VerPages", this.verPages);
			this.horSpace = io.Dec("HorSpace", this.horSpace);
			this.verSpace = io.Dec("VerSpace", this.verSpace);
			this.drawFrame = io.Bool("DrawFrame", this.drawFrame);
			this.pageOrder = io.En("PageOrder", this.pageOrder);
		}

		protected override void Write(Io io)
		{
			io.Set("Enabled", this.enabled);
			if (!this.enabled)
				return;
			io.Set("HorPages", this.horPages);
			io.Set("VerPages", this.verPages);
			io.Set("HorSpace", this.horSpace);
			io.Set("VerSpace", this.verSpace);
			io.Set("DrawFrame", this.drawFrame);
			io.SetEn("PageOrder", this.pageOrder);
		}
	}

	/// <summary> Page numbers printed on the pages of a print list item (macros ConsecutivePageNo, TotalPages). </summary>
	public class Tp_PrintPageNumbering : Tp_Base
	{
		public int startNumber = 1;
		public int totalPages;

		/// <summary> Keys "PrintPageNumbering.*" of the item section. </summary>
		public static Tp_PrintPageNumbering FromIni(IniFile ini, string section)
		{
			var p = new Tp_PrintPageNumbering();
			p.startNumber = ini.GetInt(section, "PrintPageNumbering", p.startNumber, 0);
			p.totalPages = ini.GetInt(section, "PrintPageNumbering", p.totalPages, 1);
			return p;
		}

		protected override void Read(Io io)
		{
			this.startNumber = io.ini.GetInt(io.section, io.K("PrintPageNumbering"), this.startNumber, 0);
			this.totalPages = io.ini.GetInt(io.section, io.K("PrintPageNumbering"), this.totalPages, 1);
		}

		protected override void Write(Io io)
		{
			io.ini.SetInt(io.section, io.K("PrintPageNumbering"), this.startNumber, 0);
			io.ini.SetInt(io.section, io.K("PrintPageNumbering"), this.totalPages, 1);
		}
	}

	/// <summary> Printing into files of a folder instead of the printer ([PrintToFile]). </summary>
	public class Tp_PrintToFile : Tp_Base
	{
		public bool enabled;
		public string folder = "";

		public static Tp_PrintToFile FromIni(IniFile ini, string section) => FromIni<Tp_PrintToFile>(ini, section);

		protected override void Read(Io io)
		{
			this.enabled = io.Bool("Enabled", this.enabled);
			this.folder = io.Str("Folder", this.folder);
		}

		protected override void Write(Io io)
		{
			io.Set("Enabled", this.enabled);
			if (this.enabled)
				io.Set("Folder", this.folder);
		}
	}

	/// <summary> Jobs spread over several printers. </summary>
	public class Tp_PrinterLoadBalancing : Tp_Base
	{
		public bool enabled;
		public List<string> printers = new List<string>();

		public static Tp_PrinterLoadBalancing FromIni(IniFile ini, string section) => FromIni<Tp_PrinterLoadBalancing>(ini, section);

		protected override void Read(Io io)
		{
			this.enabled = io.Bool("Enabled", this.enabled);
			this.printers = io.List("Printers");
		}

		protected override void Write(Io io)
		{
			io.Set("Enabled", this.enabled);
			io.Set("Printers", this.printers);
		}
	}

	/// <summary> Printing waits until the printer queue has at most jobNumber jobs. </summary>
	public class Tp_WaitPrinterQueue : Tp_Base
	{
		public bool enabled;
		public int jobNumber;

		protected override void Read(Io io)
		{
			this.enabled = io.Bool("WaitPrinterQueue", this.enabled);
			this.jobNumber = io.Int("WaitPrinterQueue.JobNumber", this.jobNumber);
		}

		protected override void Write(Io io)
		{
			io.Set("WaitPrinterQueue", this.enabled);
			if (this.enabled)
				io.Set("WaitPrinterQueue.JobNumber", this.jobNumber);
		}
	}
}

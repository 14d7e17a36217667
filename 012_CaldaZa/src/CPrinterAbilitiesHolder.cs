/*
 * Base class that wraps a System.Drawing PrintDocument for one named printer and answers
 * paper-size questions for subclasses and callers. CreatePrintDocument builds that document lazily
 * and rechecks its validity on each call. FillPaperSizeIDsDict reads the printer's paper sizes
 * into a dictionary keyed by RawKind the first time they are needed. GetPageSize and FindPageSize
 * both fill that dictionary before reading it. FindPageSize then matches an arbitrary size to the
 * nearest printer format through DeterminatePageFormat, which caches some answers by area.
 * Defaults, trays, resolutions and printing are left to subclasses through the abstract members.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Printing;
using System.Linq;

using Utils;

namespace CaldaZa
{
	public abstract class CPrinterAbilitiesHolder : IDisposable
	{
		/// <summary>
		/// Cache for DeterminatePageFormat, keyed by the requested width times height, so sizes
		/// with the same area, such as 200x300 and 300x200, share one entry.
		/// </summary>
		private Dictionary<Decimal, PaperSize> m_DeterminatedPageFormatDictionary = new Dictionary<Decimal, PaperSize>();

		/// <summary>
		/// Session document, created on demand by CreatePrintDocument and released by
		/// DeletePrintDocument; code that reads it directly expects CreatePrintDocument to have
		/// succeeded.
		/// </summary>
		protected PrintDocument m_PrintDocument;

		// Paper size(kind_id->paper_size)
		protected Dictionary<int, PaperSize> m_PaperSizeIDsDict = new Dictionary<int, PaperSize>();

		/// <summary>
		/// Copied into the document only when CreatePrintDocument creates it, so a changed name
		/// takes effect only after DeletePrintDocument.
		/// </summary>
		protected string m_sPrinterName;
		protected string m_sLogFilePath;

		public abstract void Dispose();
		public abstract PageMediaSize FindPageMediaSize(SizeF size);
		public abstract PaperSource GetPaperSource(ITaskProc.ESourceTrayId nSourceTrayID);
		public abstract bool GetLandscape(ITaskProc.EPageOrientation nPageOrientation);
		public abstract Duplex GetDuplex(ITaskProc.EDuplexMode nDuplexMode);
		public abstract PrinterResolution GetResolution(int nResolutionID);
		public abstract CPageSettingsStorage GetPageSettingsStorage(PageSettings ps);
		public abstract CPageSettingsStorage GetPageSettingsStorage(PaperSize pageSize);
		public abstract void ReleaseSession();
		public abstract void ChangePrinterSettings(ITaskProc.CPrintSettings prnSettings, string sPrintJobName, SetPageSourceDelegate setPageSourceHandlers);
		public abstract RC Print(QueryPageSettingsEventHandler qpsHanhler, PrintPageEventHandler ppeHanhler);
		public abstract RC Print(string sPrintJobName, string sTempXpsFile);
		public abstract PrintTicket GetPrintTicket();
		public abstract PrintCapabilities GetPrintCapabilities();

		public abstract System.Drawing.Printing.PaperSize GetDefaultPaperSize();
		public abstract System.Drawing.Printing.PaperSource GetDefaultPaperSource();
		public abstract System.Drawing.Printing.PaperSize GetSelectedPaperSize();
		public abstract System.Drawing.Printing.PaperSource GetSelectedPaperSource();

		//
		public System.Drawing.Printing.PaperSize FindPageSize(SizeF size)
		{
			// DeterminatePageFormat does not fill the paper-size dictionary itself, so this call
			// must come first; with an empty dictionary the search can only return the printer
			// default.
			FillPaperSizeIDsDict();
			return DeterminatePageFormat(size);
		}

		/// <summary>
		/// Returns the printer default for AsInPrinter and the printer paper size whose RawKind
		/// equals a non-negative ID. Other negative IDs give null, and so does an ID the printer
		/// does not report, because the failed lookup throws and is swallowed.
		/// </summary>
		public System.Drawing.Printing.PaperSize GetPageSize(ITaskProc.EPaperSizeId sizeID)
		{
			switch (sizeID)
			{
				case ITaskProc.EPaperSizeId.AsInPrinter:
					{
						return GetDefaultPaperSize();
					}

				default:
					if ((int)sizeID >= 0)
					{
						try
						{
							FillPaperSizeIDsDict();
							return m_PaperSizeIDsDict[(int)sizeID];
						}
						catch (Exception) { }
					}
					break;
			} // switch

			return null;
		}

		public bool ValidatePrinter()
		{
			// Builds the session document if needed and reports whether its printer settings are
			// valid.
			return CreatePrintDocument();
		}



		//////////////////////////////////////////////////////////////////////////////////
		//////////////// End of public methods

		private bool IsValid()
		{
			Logging.DebugMsgToLog(m_sLogFilePath, "PrintAbilitiesHolder->IsValid() entry point");
			// A missing document or settings object counts as invalid without logging an error.
			if (m_PrintDocument == null || m_PrintDocument.PrinterSettings == null)
				return false;

			try
			{
				if (m_PrintDocument.PrinterSettings.IsValid)
					return true;

				Logging.ErrorMsgToLog(m_sLogFilePath, "CPrinterAbilitiesHolder::IsValid() failed.");
			}
			catch (Exception ex)
			{
				Logging.ErrorMsgToLog(m_sLogFilePath, "CPrinterAbilitiesHolder::IsValid() failed. Exception message = " + ex.Message);
			}

			return false;
		}

		/// <summary>
		/// Creates the document only on the first call or after DeletePrintDocument; later calls
		/// reuse it and just rerun IsValid. Fails at once when no printer name is set.
		/// </summary>
		protected bool CreatePrintDocument()
		{
			Logging.DebugMsgToLog(m_sLogFilePath, "PrintAbilitiesHolder->CreatePrintDocument() entry point");
			if (String.IsNullOrEmpty(m_sPrinterName))
			{
				Logging.ErrorMsgToLog(m_sLogFilePath, "PrinterAbilitiesHolder::CreatePrintDocument() failed. Invalid printer name.");
				return false;
			}

			try
			{
				if (m_PrintDocument == null)
				{
					m_PrintDocument = new PrintDocument();
					m_PrintDocument.PrinterSettings.PrinterName = m_sPrinterName;
					m_PrintDocument.PrintController = new StandardPrintController();
				}
				return IsValid();
			}
			catch (Exception ex)
			{
				Logging.ErrorMsgToLog(m_sLogFilePath, "PrinterAbilitiesHolder::CreatePrintDocument() failed. Exception message = " + ex.Message);
			}

			return false;
		}

		protected void DeletePrintDocument()
		{
			try
			{
				if (m_PrintDocument != null)
				{
					m_PrintDocument.Dispose();
					m_PrintDocument = null;
				}
			}
			catch (Exception) { }
		}

		protected bool FillPaperSizeIDsDict()
		{
			// Fills only once: a non-empty dictionary is returned as is. It is not cleared by
			// DeletePrintDocument, so sizes read from the first document stay in use for later
			// sessions.
			if (m_PaperSizeIDsDict.Any())
				return true;

			if (!CreatePrintDocument())
				return false;

			try
			{
				foreach (System.Drawing.Printing.PaperSize ps in m_PrintDocument.PrinterSettings.PaperSizes)
				{
					// A repeated RawKind keeps the first size reported for it.
					if (!m_PaperSizeIDsDict.ContainsKey(ps.RawKind))
						m_PaperSizeIDsDict.Add(ps.RawKind, ps);
				} // foreach

				return true;
			}
			catch (Exception) { }

			return false;
		}

		/// <summary>
		/// Expects FillPaperSizeIDsDict to have run, as FindPageSize does; it searches only what
		/// the dictionary already holds.
		/// </summary>
		public System.Drawing.Printing.PaperSize DeterminatePageFormat(SizeF size)
		{
			try
			{ // Lookup into the dictionary
				// A size not yet cached makes the indexer throw, and the catch moves on to the
				// search.
				return m_DeterminatedPageFormatDictionary[(Decimal)(size.Width*size.Height)];
			}
			catch (Exception) { }


			// The request and every printer format are put in portrait form, shorter side first,
			// so orientation never affects the match; 300x200 becomes width 200, height 300.
			float width = Math.Min(size.Width, size.Height);
			float height = Math.Max(size.Width, size.Height);

			PaperSize paperSize = GetDefaultPaperSize();
			// The tolerance is used only in the second pass below.
			int tolerance = Common.GetPageFormatTolerance(new SizeF(width, height));

			int w = Math.Min(paperSize.Width, paperSize.Height);
			int h = Math.Max(paperSize.Width, paperSize.Height);
			// The printer default is the starting candidate, and its Euclidean distance to the
			// request is the bar other formats must beat. For a 200x300 request and a 210x297
			// default this is sqrt(100+9), about 10.44.
			Decimal minDiffSqrt = (Decimal)Math.Sqrt((double)((w-width)*(w-width) + (h-height)*(h-height)));

			bool bNotReallaTheBest = false;

			foreach (KeyValuePair<int, System.Drawing.Printing.PaperSize> c in m_PaperSizeIDsDict)
			{
				w = Math.Min(c.Value.Width, c.Value.Height);
				h = Math.Max(c.Value.Width, c.Value.Height);

				double diffSqrt = Math.Sqrt((double)((w-width)*(w-width) + (h-height)*(h-height)));

				// The first format strictly larger on both sides, in dictionary order, is taken at
				// once and starts the second pass; it need not be the closest larger format.
				if (w > width && h > height)
				{ // Grand-parents rule: ignore good page size if page is less then printer format
					paperSize = c.Value;
					minDiffSqrt = (Decimal)diffSqrt;
					bNotReallaTheBest = true;
					break;
				}

				// Until such a format appears, the closest format so far is kept, whether it is
				// smaller or larger.
				if (diffSqrt < (double)minDiffSqrt)
				{ // Well enough location
					paperSize = c.Value;
					minDiffSqrt = (Decimal)diffSqrt;
				}
			}

			// With no format strictly larger than the request, the closest one is returned without
			// being cached, so the search runs again on the next call.
			if (!bNotReallaTheBest)
				return paperSize;

			// Scans all formats again from the start. It takes the first one within tolerance on
			// both sides, or else the closest one that is no more than the tolerance smaller on
			// each side. With tolerance 5 and a 200x300 request, 210x297 is 10 wider and so not
			// within tolerance. It still passes because 210+5>200 and 297+5>300, and its distance
			// of about 10.44 beats about 154.3 for 297x420.
			foreach (KeyValuePair<int, System.Drawing.Printing.PaperSize> c in m_PaperSizeIDsDict)
			{
				w = Math.Min(c.Value.Width, c.Value.Height);
				h = Math.Max(c.Value.Width, c.Value.Height);

				if (Math.Abs(width - w) <= tolerance && Math.Abs(height - h) <= tolerance)
				{ // equal +/- tolerance page size found
					paperSize = c.Value;
					break;
				}

				Decimal diffSqrt = (Decimal)Math.Sqrt((double)((w-width)*(w-width) + (h-height)*(h-height)));

				bool bCondition = (w + tolerance > width) && (h + tolerance > height);
				if (diffSqrt < minDiffSqrt && bCondition)
				{ // Well enough location
					paperSize = c.Value;
					minDiffSqrt = diffSqrt;
				}
			}

			// Only second-pass results reach the cache; the key cannot already exist here because
			// the lookup above failed for it.
			m_DeterminatedPageFormatDictionary.Add((Decimal) (size.Width*size.Height), paperSize);

			return paperSize;
		}
	}
}

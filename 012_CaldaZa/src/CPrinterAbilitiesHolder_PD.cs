/*
 * Implements the printer holder on a System.Drawing PrintDocument for one named printer. The
 * session document built by the base class is read lazily into caches of trays, resolutions and
 * page-settings measurements. Printer defaults come from a snapshot of a separate document.
 * ChangePrinterSettings maps the task's enums and IDs onto the session document through
 * GetPageSize, GetDuplex, GetPaperSource, GetLandscape and GetResolution, and the handler-based
 * Print then runs that document, so settings must be applied before printing. ReleaseSession and
 * Dispose drop the document and the defaults snapshot, while the other caches remain.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Printing;
using System.Windows.Xps;
using System.Linq;

using Utils;

namespace CaldaZa
{
	internal class CPrinterAbilitiesHolder_PD : CPrinterAbilitiesHolder
	{
		/// <summary>
		/// Built on first use by any Default getter and cleared by ReleaseSession and Dispose.
		/// </summary>
		private CPrinterDefaults m_Defaults;

		// Printer trays
		private Dictionary<int, PaperSource> m_TraysDictionary = new Dictionary<int, PaperSource>();

		// Printer ressolutions list
		private List<PrinterResolution> m_ResolutionsList = new List<PrinterResolution>();

		/// <summary>
		/// Keyed by the text of a PaperSize and shared by both GetPageSettingsStorage overloads, so
		/// a size measured by one is returned by the other.
		/// </summary>
		private Dictionary<string, CPageSettingsStorage>       m_PageSettingsStorageDictionary = new Dictionary<string, CPageSettingsStorage>();

		/////////////////////////

		private bool FillTraysDictionary()
		{
			// Filled once from the session document's PaperSources, keyed by RawKind; later calls
			// return true without rereading. Add throws on a repeated RawKind, and the catch then
			// returns false while keeping the trays added before it.
			if (m_TraysDictionary.Any())
				return true;

			if (!CreatePrintDocument())
				return false;

			try
			{
				foreach (System.Drawing.Printing.PaperSource ps in m_PrintDocument.PrinterSettings.PaperSources)
				{
					m_TraysDictionary.Add(ps.RawKind, ps);
				} // foreach

				return true;
			}
			catch (Exception) { }

			return false;
		}

		/// <summary>
		/// Copies the printer's resolutions into the list once; GetResolution ignores the returned
		/// flag and just searches whatever the list holds.
		/// </summary>
		private bool FillResolutionsList()
		{
			if (m_ResolutionsList.Any())
				return true;

			if (!CreatePrintDocument())
				return false;

			try
			{
				foreach (PrinterResolution r in m_PrintDocument.PrinterSettings.PrinterResolutions)
				{
					m_ResolutionsList.Add(r);
				} // foreach
			}
			catch (System.Exception) {}

			return false;
		}

		/// <summary>
		/// Returns null when the session document can't be created.
		/// </summary>
		CPrinterDefaults GetPrinterDefaults()
		{
			Logging.DebugMsgToLog(m_sLogFilePath, "PrintAbilitiesHolder_PD->GetDefaultDuplex() entry point");

			if (!CreatePrintDocument())
				return null;

			// Defaults are taken from a fresh document for the same printer, so changes made to
			// the session document are not seen as defaults.
			using (PrintDocument pd = new PrintDocument())
			{
				pd.PrinterSettings.PrinterName = m_PrintDocument.PrinterSettings.PrinterName;
				// The snapshot is taken while the temporary document is alive, and the using block
				// disposes that document once the return value is built.
				return new CPrinterDefaults(pd);
			}
		}

		public override PaperSize GetDefaultPaperSize()
		{
			// Each Default getter follows this pattern and serves the cached snapshot until it is
			// cleared.
			if (m_Defaults == null)
				m_Defaults = GetPrinterDefaults();

			return m_Defaults.GetPaperSize();
		}

		public override PaperSource GetDefaultPaperSource()
		{
			if (m_Defaults == null)
				m_Defaults = GetPrinterDefaults();

			return m_Defaults.GetPaperSource();
		}

		private bool GetDefaultLandscape()
		{
			if (m_Defaults == null)
				m_Defaults = GetPrinterDefaults();

			return m_Defaults.GetLandscape();
		}

		private Duplex GetDefaultDuplex()
		{
			Logging.DebugMsgToLog(m_sLogFilePath, "PrintAbilitiesHolder_PD->GetDefaultDuplex() entry point");

			if (m_Defaults == null)
				m_Defaults = GetPrinterDefaults();

			return m_Defaults.GetDuplex();
		}

		private PrinterResolution GetDefaultResolution()
		{
			if (m_Defaults == null)
				m_Defaults = GetPrinterDefaults();

			return m_Defaults.GetResolution();
		}

		////////////////////////////

		public CPrinterAbilitiesHolder_PD(string sPrinterName, string sLogFilePath)
		{
			// Only stores the name and log path; the document is built lazily on first use.
			m_sPrinterName = sPrinterName;
			m_sLogFilePath = sLogFilePath;
		}

		/// <summary>
		/// Unlike ReleaseSession, also clears the printer name, so CreatePrintDocument fails
		/// afterwards and no new session can start.
		/// </summary>
		public override void Dispose()
		{
			DeletePrintDocument();
			m_Defaults = null;
			m_sPrinterName = null;
		}

		public override PaperSource GetPaperSource(ITaskProc.ESourceTrayId nSourceTrayID)
		{
			switch (nSourceTrayID)
			{
				// Looks up raw tray kind 7, then 15, and falls through to null if the printer
				// reports neither.
				case ITaskProc.ESourceTrayId.PageSizeBased:
				{
					try
					{
						FillTraysDictionary();

						if (m_TraysDictionary.ContainsKey(7))
							return m_TraysDictionary[7];

						if (m_TraysDictionary.ContainsKey(15))
							return m_TraysDictionary[15];
					}
					catch (Exception) { }
					break;
				}

				case ITaskProc.ESourceTrayId.AsInPrinter:
				{
					return GetDefaultPaperSource();
				}

				default:
				{
					// Other non-negative IDs are raw tray kinds. An unknown kind throws in the
					// indexer and gives null, as does any other negative ID.
					if ((int)nSourceTrayID >= 0)
					{
						try
						{
							FillTraysDictionary();

							return m_TraysDictionary[(int)nSourceTrayID];
						}
						catch (Exception) { }
					}
					break;
				}

			} // switch

			return null;
		}

		/// <summary>
		/// Any orientation other than Portrait or Landscape falls back to the printer's default
		/// orientation.
		/// </summary>
		public override bool GetLandscape(ITaskProc.EPageOrientation nPageOrientation)
		{
			switch (nPageOrientation)
			{
				case ITaskProc.EPageOrientation.Portrait:
					return false;

				case ITaskProc.EPageOrientation.Landscape:
					return true;

				default:
					break;
			} // switch

			return GetDefaultLandscape();
		}

		/// <summary>
		/// Modes other than the three explicit ones use the defaults snapshot, which holds
		/// Duplex.Default when the printer reports it cannot duplex.
		/// </summary>
		public override Duplex GetDuplex(ITaskProc.EDuplexMode nDuplexMode)
		{
			Logging.DebugMsgToLog(m_sLogFilePath, "PrintAbilitiesHolder_PD->GetDuplex(" + nDuplexMode.ToString() + ") entry point");

			switch (nDuplexMode)
			{
				case ITaskProc.EDuplexMode.Horizontal:
						return Duplex.Horizontal;

				case ITaskProc.EDuplexMode.Vertical:
						return Duplex.Vertical;

				case ITaskProc.EDuplexMode.Simplex:
						return Duplex.Simplex;
				default:
					break;
			} // switch

			return GetDefaultDuplex();
		}

		/// <summary>
		/// -999 asks for the printer default. A positive ID is a horizontal dpi, so 600 returns the
		/// first resolution with X of 600. Zero and other negative IDs match the
		/// PrinterResolutionKind value, so -4 finds the High entry. No match gives null.
		/// </summary>
		public override PrinterResolution GetResolution(int nResolutionID)
		{
			if (nResolutionID == -999)
				return GetDefaultResolution();

			if (0 < nResolutionID)
			{ // Search by 'X' member
				FillResolutionsList();

				foreach (PrinterResolution r in m_ResolutionsList)
				{
					if (r.X == nResolutionID)
						return r;
				} // foreach
			}
			else
			{ // Search by 'Kind' member
				FillResolutionsList();

				foreach (PrinterResolution r in m_ResolutionsList)
				{
					if ((int) r.Kind == nResolutionID)
						return r;
				} // foreach
			}

			return null;
		}

		public override PaperSource GetSelectedPaperSource()
		{
			// Both Selected getters read the session document directly, so CreatePrintDocument
			// must have run first.
			return m_PrintDocument.DefaultPageSettings.PaperSource;
		}

		public override PaperSize GetSelectedPaperSize()
		{
			return m_PrintDocument.DefaultPageSettings.PaperSize;
		}

		/// <summary>
		/// Stores the margins and printable area of the given page settings under the text of their
		/// paper size. The first entry stored for a key wins, and the cache survives
		/// ReleaseSession.
		/// </summary>
		public override CPageSettingsStorage GetPageSettingsStorage(PageSettings ps)
		{
			string sKey = ps?.PaperSize?.ToString();
			if (sKey == null)
				return null;

			if (m_PageSettingsStorageDictionary.ContainsKey(sKey))
				return m_PageSettingsStorageDictionary[sKey];

			CPageSettingsStorage pss = new CPageSettingsStorage() {HardMarginX = ps.HardMarginX, 
																   HardMarginY = ps.HardMarginY, 
																   PrintableArea = ps.PrintableArea,
																   PaperSize = new Size(ps.PaperSize.Width, ps.PaperSize.Height)
																  };
			m_PageSettingsStorageDictionary.Add(sKey, pss);

			return pss;
		}

		/// <summary>
		/// Measures a paper size by setting it on the session document for a moment, so
		/// PageSettings recomputes hard margins and printable area for it, then puts the previous
		/// size back. Requires the session document to exist.
		/// </summary>
		public override CPageSettingsStorage GetPageSettingsStorage(System.Drawing.Printing.PaperSize pageSize)
		{
			if (pageSize == null)
				return null;

			string sKey = pageSize.ToString();
			CPageSettingsStorage pss = null;
			if (m_PageSettingsStorageDictionary.ContainsKey(sKey))
				return m_PageSettingsStorageDictionary[sKey];

			PaperSize ps = m_PrintDocument.DefaultPageSettings.PaperSize;

			m_PrintDocument.DefaultPageSettings.PaperSize = pageSize;
			pss = new CPageSettingsStorage() {HardMarginX = m_PrintDocument.DefaultPageSettings.HardMarginX, 
											  HardMarginY = m_PrintDocument.DefaultPageSettings.HardMarginY, 
											  PrintableArea = m_PrintDocument.DefaultPageSettings.PrintableArea,
											  PaperSize = new Size(pageSize.Width, pageSize.Height)
											 };
			m_PageSettingsStorageDictionary.Add(sKey, pss);

			// Restoring keeps the paper size chosen for the session in place for Print.
			m_PrintDocument.DefaultPageSettings.PaperSize = ps;

			return pss;
		}

		/// <summary>
		/// Drops the document and the defaults snapshot but keeps the printer name and the
		/// paper-size, tray, resolution and page-settings caches, so the next call starts a new
		/// session for the same printer.
		/// </summary>
		public override void ReleaseSession()
		{
			DeletePrintDocument();
			m_Defaults = null;
		}

		/// <summary>
		/// Both this and GetPrintCapabilities return null in this holder.
		/// </summary>
		public override PrintTicket GetPrintTicket()
		{
			return null;
		}

		public override PrintCapabilities GetPrintCapabilities()
		{
			return null;
		}

		/// <summary>
		/// Applies task settings to the session document one group at a time. Each group has its
		/// own try, so a failing setting is logged and the rest are still applied. Nothing is
		/// applied if the document can't be created.
		/// </summary>
		public override void ChangePrinterSettings(ITaskProc.CPrintSettings prnSettings, string sPrintJobName, SetPageSourceDelegate setPageSourceHandlers)
		{
			Logging.SpannedMsgToLog(m_sLogFilePath, "CPrinterAbilitiesHolder_PD.ChangePrinterSettings() entry");
			if (!CreatePrintDocument())
			{
				Logging.ErrorMsgToLog(m_sLogFilePath, "CreatePrintDocument() failed");
				return;
			}
			try
			{
				int nPaperSizeID = prnSettings.nPaperSizeID;
				// IDs of -1 and above go through GetPageSize. Other negative IDs, and sizes the
				// printer does not report, leave the current paper size.
				if (nPaperSizeID == -1 || 0 <= nPaperSizeID)
				{ // Set requested page size
                    PaperSize paperSize = GetPageSize((ITaskProc.EPaperSizeId)prnSettings.nPaperSizeID);
					if (paperSize != null)
						m_PrintDocument.DefaultPageSettings.PaperSize = paperSize;
				}
			}
			catch (Exception ex)
			{
				Logging.ErrorMsgToLog(m_sLogFilePath, "ChangePrinterSettings() failed in changing of m_PrintDocument.DefaultPageSettings.PaperSize value attempt. Error message: " + ex.Message);
			}

			try
			{	// Printer settings: copies, filename
				m_PrintDocument.DocumentName = sPrintJobName;
				m_PrintDocument.PrinterSettings.Copies = (short) prnSettings.nCopies;
                // Reset on each call so a file setting from an earlier job does not carry over; it
                // is turned on only when a path is also given.
                m_PrintDocument.PrinterSettings.PrintToFile = false;

				if (prnSettings.bPrintToFile)
					if (!String.IsNullOrEmpty(prnSettings.sPrintoutFilePath))
					{
						m_PrintDocument.PrinterSettings.PrintToFile = prnSettings.bPrintToFile;
						m_PrintDocument.PrinterSettings.PrintFileName = prnSettings.sPrintoutFilePath;
					}

                if (prnSettings.nCollate != ITaskProc.ECollationMode.AsInPrinter)
				{
					// Any collation mode other than AsInPrinter is applied, with a non-zero value
					// meaning collated.
					m_PrintDocument.PrinterSettings.Collate = ((uint) prnSettings.nCollate != (uint) 0);
				}
			}
			catch (Exception ex)
			{
				Logging.ErrorMsgToLog(m_sLogFilePath, "ChangePrinterSettings() failed in changing of m_PrintDocument.PrinterSettings values attempt. Error message: " + ex.Message);
			}

			try
			{	// Printer settings: duplex
				Logging.SpannedMsgToLog(m_sLogFilePath, "m_PrintDocument.PrinterSettings.Duplex = " + m_PrintDocument.PrinterSettings.Duplex.ToString());
				Logging.SpannedMsgToLog(m_sLogFilePath, "prnSettings.nDuplexMode = " + prnSettings.nDuplexMode.ToString());
				// Duplex is always written; modes without an explicit value get the printer
				// default from the snapshot.
				Duplex dup = GetDuplex(prnSettings.nDuplexMode);
				Logging.SpannedMsgToLog(m_sLogFilePath, "dup = " + dup.ToString());
				m_PrintDocument.PrinterSettings.Duplex = dup;
				Logging.SpannedMsgToLog(m_sLogFilePath, "m_PrintDocument.PrinterSettings.Duplex = " + m_PrintDocument.PrinterSettings.Duplex.ToString());
			}
			catch (Exception ex)
			{
				Logging.ErrorMsgToLog(m_sLogFilePath, "ChangePrinterSettings() failed in changing of m_PrintDocument.PrinterSettings.Duplex value attempt. Error message: " + ex.Message);
			}

			try
			{	// Printer settings: paper source
				PaperSource ps = m_PrintDocument.DefaultPageSettings.PaperSource;
				if(ps.Kind == (PaperSourceKind)0)
					Logging.WarningMsgToLog(m_sLogFilePath, "Actual 'm_PrintDocument.DefaultPageSettings.PaperSource.Kind' = 0");
				else
					Logging.SpannedMsgToLog(m_sLogFilePath, "Actual 'm_PrintDocument.DefaultPageSettings.PaperSource' value is: " + ps.ToString());

				PaperSource paperSource = GetPaperSource((ITaskProc.ESourceTrayId)prnSettings.nSourceTrayID);
				if (paperSource == null)
					Logging.WarningMsgToLog(m_sLogFilePath, "paperSource = null");
				else if(paperSource.Kind == (PaperSourceKind)0)
					Logging.WarningMsgToLog(m_sLogFilePath, "paperSource.Kind = 0");
				else
					Logging.SpannedMsgToLog(m_sLogFilePath, "paperSource value is: " + paperSource.ToString());
                
                // A null source or one whose Kind is 0 is not applied, so the document keeps its
                // current paper source.
                if (paperSource == null || paperSource.Kind == (PaperSourceKind)0)
					Logging.WarningMsgToLog(m_sLogFilePath, "Invalid paperSource value. Unable to apply it.");
				else
				{
					Logging.SpannedMsgToLog(m_sLogFilePath, "Try change 'm_PrintDocument.DefaultPageSettings.PaperSource' value to: " + paperSource.ToString());
					m_PrintDocument.DefaultPageSettings.PaperSource = paperSource;
					Logging.SpannedMsgToLog(m_sLogFilePath, "New 'm_PrintDocument.DefaultPageSettings.PaperSource' value is:  " + m_PrintDocument.DefaultPageSettings.PaperSource.ToString());
				}
			}
			catch (Exception ex)
			{
				Logging.ErrorMsgToLog(m_sLogFilePath, "ChangePrinterSettings() failed in changing of m_PrintDocument.DefaultPageSettings.PaperSource value attempt. Error message: " + ex.Message);
			}

			try
			{	// Printer settings: page orientation
				// AsInDocument leaves orientation untouched; other values go through GetLandscape.
				if (ITaskProc.EPageOrientation.AsInDocument != prnSettings.nPageOrientation)
					m_PrintDocument.DefaultPageSettings.Landscape = GetLandscape(prnSettings.nPageOrientation);
			}
			catch (Exception ex)
			{
				Logging.ErrorMsgToLog(m_sLogFilePath, "ChangePrinterSettings() failed in changing of m_PrintDocument.DefaultPageSettings.Landscape value attempt. Error message: " + ex.Message);
			}

			try
			{	// Printer settings: page resolution
				// -999 keeps the current resolution instead of reapplying the default, and an ID
				// with no match also leaves it unchanged.
				if (-999 != prnSettings.nResolutionID)
				{
                    PrinterResolution printerResolution = GetResolution(prnSettings.nResolutionID);
					if (printerResolution != null)
						m_PrintDocument.DefaultPageSettings.PrinterResolution = printerResolution;
				}
			}
			catch (Exception ex)
			{
				Logging.ErrorMsgToLog(m_sLogFilePath, "ChangePrinterSettings() failed in changing of m_PrintDocument.DefaultPageSettings.PrinterResolution value attempt. Error message: " + ex.Message);
			}

			try
			{	// Printer settings: printing in color
				switch (prnSettings.nColorMode)
				{
					case ITaskProc.EPrinterColorMode.Color:
						m_PrintDocument.DefaultPageSettings.Color = true;
						break;

					case ITaskProc.EPrinterColorMode.Grayscale:
						m_PrintDocument.DefaultPageSettings.Color = false;
						break;

					case ITaskProc.EPrinterColorMode.AsInPrinter:
						// AsInPrinter copies back the color default held by the document's
						// PrinterSettings.
						if (m_PrintDocument.DefaultPageSettings.Color != m_PrintDocument.DefaultPageSettings.PrinterSettings.DefaultPageSettings.Color)
							m_PrintDocument.DefaultPageSettings.Color = m_PrintDocument.DefaultPageSettings.PrinterSettings.DefaultPageSettings.Color;
						break;
					
					default:
						break;
				} // switch
			}
			catch (Exception ex)
			{
				Logging.ErrorMsgToLog(m_sLogFilePath, "ChangePrinterSettings() failed in changing of m_PrintDocument.DefaultPageSettings.Color value attempt. Error message: " + ex.Message);
			}
		}

		/// <summary>
		/// Fixed snapshot of a document's default paper size, source, orientation, duplex and
		/// resolution; duplex stays Default for printers that cannot duplex.
		/// </summary>
		private class CPrinterDefaults
		{
			private PaperSize           m_PaperSize;
			private PaperSource         m_PaperSource;
			private bool                m_bLandscape;
			private Duplex              m_Duplex = Duplex.Default;
			private PrinterResolution 	m_Resolution;

			public CPrinterDefaults(PrintDocument pd)
			{
				m_PaperSize = pd.DefaultPageSettings.PaperSize;
				m_PaperSource = pd.DefaultPageSettings.PaperSource;
				m_bLandscape = pd.DefaultPageSettings.Landscape;

				if (pd.PrinterSettings.CanDuplex)
					m_Duplex = pd.PrinterSettings.Duplex;

				m_Resolution = pd.DefaultPageSettings.PrinterResolution;
			}

			public PaperSize GetPaperSize()
			{
				return m_PaperSize;
			}

			public PaperSource GetPaperSource()
			{
				return m_PaperSource;
			}

			public bool GetLandscape()
			{
				return m_bLandscape;
			}

			public Duplex GetDuplex()
			{
				return m_Duplex;
			}

			public PrinterResolution GetResolution()
			{
				return m_Resolution;
			}
		}

		/// <summary>
		/// Runs the session document with the caller's handlers. It never creates the document, so
		/// ChangePrinterSettings or another CreatePrintDocument caller must run first; otherwise
		/// the preset non-zero code is returned.
		/// </summary>
		public override RC Print(QueryPageSettingsEventHandler qpsHanhler, PrintPageEventHandler ppeHanhler)
		{
			Logging.SpannedMsgToLog(m_sLogFilePath, "CPrinterAbilitiesHolder_PD.Print() entry");

            RC rc = (RC) 1349666162u;
			if(m_PrintDocument == null)
			{
				Logging.ErrorMsgToLog(m_sLogFilePath, "m_PrintDocument = Nothing");
				return rc;
			}

			// Attach page handlers
			try
			{
				Logging.TextMsgToLog(m_sLogFilePath, "Print()->Point 01");

                m_PrintDocument.QueryPageSettings += qpsHanhler;
                m_PrintDocument.PrintPage += ppeHanhler;
			}
			catch (Exception ex)
			{
				Logging.ErrorMsgToLog(m_sLogFilePath, "CPrinterAbilitiesHolder_PD.Print() failed in changing of m_PrintDocument delegates attempt. Error message: " + ex.Message);
				return rc;
			}

			// Print page(s)
			try
			{
                Logging.TextMsgToLog(m_sLogFilePath, "Print()->Point 02");
				m_PrintDocument.Print();

                // Success is recorded only once Print returns; an exception keeps the non-zero
                // code and is logged.
                rc = 0;
			}
			catch (Exception ex)
			{
				Logging.ErrorMsgToLog(m_sLogFilePath, "CPrinterAbilitiesHolder_PD.Print() failed in m_PrintDocument.Print() call attempt. Error message: " + ex.Message);
				Logging.LogSpecialExceptions(m_sLogFilePath, ex, null);
			}

			try
			{
				Logging.TextMsgToLog(m_sLogFilePath, "Print()->Point 03");
                // Handlers are detached even after a failed print, so a later call does not fire
                // them twice; a failed detach sets the non-zero code again.
                m_PrintDocument.QueryPageSettings -= qpsHanhler;
                m_PrintDocument.PrintPage -= ppeHanhler;
			}
			catch (Exception ex)
			{
				Logging.ErrorMsgToLog(m_sLogFilePath, "CPrinterAbilitiesHolder_PD.Print() failed in restoring of m_PrintDocument delegates attempt. Error message: " + ex.Message);
                rc = (RC) 1349666162u;
			}

			return rc;
		}

		public override RC Print(string sPrintJobName, string sTempXpsFile)
		{
			// Ignores its arguments and always returns a fixed non-zero code.
			return (RC) 1433301830u;
		}

        #region **UNUSED**
		/// <summary>
		/// Returns null in this holder.
		/// </summary>
		public override PageMediaSize FindPageMediaSize(SizeF size)
		{
			return null;
		}
        #endregion /**UNUSED**/
	}
}

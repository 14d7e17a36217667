using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using System.Printing;
using System.Windows.Controls;

namespace CaldaZa
{
    /// <summary>Holds information about printer and manages printer settings.</summary>
    /// <remarks>Rendering/Printing implementation!</remarks>
    internal class CPrinterAbilitiesHolder_RF : CPrinterAbilitiesHolder
    {

        #region Inner definitions
        /// <summary>Holds default values of a printer device</summary>
        private class CPrinterDefaults
        {
            private System.Drawing.Printing.PaperSize m_PaperSize;
            private System.Printing.InputBin m_PaperSource;
            private System.Printing.PageOrientation m_PageOrientation;
            private System.Printing.Duplexing m_Duplex;
            private System.Printing.PageResolution m_Resolution;
            private System.Printing.Stapling m_Stapling;
            private System.Printing.PageMediaType m_PageMediaType;

            /// <summary>
            /// Each setting is copied from the ticket only when the printer reports at least one
            /// option for it; otherwise the field keeps its enum default (zero).
            /// </summary>
            public CPrinterDefaults(System.Printing.PrintTicket prnTicket, System.Printing.PrintCapabilities prnCap, CPrinterAbilitiesHolder pah)
            {
                if (prnCap.PageMediaSizeCapability.Any())
                {
                    PageMediaSize pms = prnTicket.PageMediaSize;
                    // The ticket stores media size in its own units; both sides are converted to
                    // points before the nearest paper format is looked up.
                    m_PaperSize = pah.DeterminatePageFormat(new SizeF((float)Common.RF2Points((decimal)pms.Width), (float)Common.RF2Points((decimal)pms.Height)));
                }
                if (prnCap.InputBinCapability.Any())
                    m_PaperSource = (System.Printing.InputBin)prnTicket.InputBin;
                if (prnCap.PageOrientationCapability.Any())
                    m_PageOrientation = (System.Printing.PageOrientation)prnTicket.PageOrientation;
                if (prnCap.DuplexingCapability.Any())
                    m_Duplex = (System.Printing.Duplexing)prnTicket.Duplexing;
                if (prnCap.PageResolutionCapability.Any())
                    m_Resolution = (System.Printing.PageResolution)prnTicket.PageResolution;
                if (prnCap.StaplingCapability.Any())
                    m_Stapling = (System.Printing.Stapling)prnTicket.Stapling;
                if (prnCap.PageMediaTypeCapability.Any())
                    m_PageMediaType = (System.Printing.PageMediaType)prnTicket.PageMediaType;
            }
            public System.Drawing.Printing.PaperSize GetPaperSize()
            {
                return m_PaperSize;
            }
            public System.Printing.InputBin GetPaperSource()
            {
                return m_PaperSource;
            }
        }
        #endregion //Inner definitions

        /// <summary>Holds information for non-standard paper dimensions</summary>
        /// <remarks>Key value is PageMediaSize.Width * PageMediaSize.Height</remarks>
        protected Dictionary<decimal, PageMediaSize> m_PageMediaSizesDict = new Dictionary<decimal, PageMediaSize>();

        /// <summary>Holds values of default printer device settings</summary>
        private CPrinterDefaults m_Defaults;

        private PrintServer m_PrintServer;
        private PrintQueue m_PrintQueue;
        private PrintTicket m_prnTicket;
        private PrintCapabilities m_prnCap;

        /// <summary>Creates printer abilities holder.</summary>
        /// <param name="sPrinterName">Name of printer or name of configuration file</param>
        /// <param name="sLogFilePath">Full path to log file</param>
        public CPrinterAbilitiesHolder_RF(string sPrinterName, string sLogFilePath)
        {
            m_sPrinterName = sPrinterName;
            m_sLogFilePath = sLogFilePath;
        }

        /// <summary>Connects to specified printer.</summary>
        /// <returns>False in the case of failure.</returns>
        private bool ConnectToPrinter()
        {
            // Every public entry point calls this first, so it must stay cheap on repeat calls:
            // the queue, ticket and capabilities are created once and then reused until
            // DeletePrintTicket clears them.
            if (string.IsNullOrEmpty((string)m_sPrinterName))
            {
                Logging.ErrorMsgToLog(m_sLogFilePath, @"CPrinterAbilitiesHolder_RF.GetPrintQueue() failed. Invalid printer name.");
                return false;
            }
            #region PrinterQueue
            try
            {
                if (m_PrintQueue == null)
                {
                    string sQueryString = null;
                    string sServerName = "";
                    char[] chSep = { '\\', '/' };
                    // A name such as "\\server\printer" is split at its last slash or backslash.
                    // nIndex > 0 means only a name with something before that slash gets a server
                    // part; "printer" alone, or one whose only slash is at position 0, uses the
                    // local print server.
                    int nIndex = m_sPrinterName.LastIndexOfAny(chSep);
                    if (nIndex > 0)
                    {
                        sQueryString = m_sPrinterName.Substring(nIndex);
                        sServerName = m_sPrinterName.Substring(0, m_sPrinterName.Length - sQueryString.Length);
                        sQueryString = sQueryString.Trim(chSep);
                        sServerName = sServerName.TrimEnd(chSep);
                    }
                    if (String.IsNullOrEmpty(sServerName))
                        m_PrintServer = new LocalPrintServer();

                    else
                        m_PrintServer = new PrintServer(sServerName);

                    // The trimmed queue name is passed to GetPrintQueue when a server part was
                    // split off; otherwise the full name is used.
                    m_PrintQueue = m_PrintServer.GetPrintQueue(sQueryString ?? m_sPrinterName);

                    if (m_PrintQueue == null)
                        return false;
                }
            }
            catch (Exception ex)
            {
                Logging.ErrorMsgToLog(m_sLogFilePath, @"CPrinterAbilitiesHolder_RF.GetPrintTicket() failed. Exception message = " + ex.Message);
                return false;
            }
            #endregion //PrinterQueue

            #region PrintTicket
            try
            {
                if (m_prnTicket == null)
                {
                    // Prefer the queue's current job settings. If reading them throws, fall back
                    // to the queue's default ticket; the null check below catches the case where
                    // both fail.
                    m_prnTicket = m_PrintQueue.CurrentJobSettings.CurrentPrintTicket;
                }
            }
            catch (Exception exc)
            {
                Logging.ErrorMsgToLog(m_sLogFilePath, @"CPrinterAbilitiesHolder_RF.GetPrintTicket(): CurrentPrintTicket call failed. Exception message: " + exc.Message);
                try
                {
                    m_prnTicket = m_PrintQueue.DefaultPrintTicket;
                }
                catch (Exception ex)
                {
                    Logging.ErrorMsgToLog(m_sLogFilePath, @"CPrinterAbilitiesHolder_RF.GetPrintTicket(): m_PrintQueue.DefaultPrintTicket' failed. Exception message: " + ex.Message);
                }
            }
            // Check that ticket is not 'null'
            if (m_prnTicket == null)
            {
                Logging.ErrorMsgToLog(m_sLogFilePath, @"CPrinterAbilitiesHolder_RF.GetPrintTicket(): CurrentPrintTicket call returned Nothing");
                return false;
            }

            // Retrieving the capabilities of the printer
            try
            {
                if (m_prnCap == null)
                    m_prnCap = m_PrintQueue.GetPrintCapabilities(m_prnTicket);
            }
            catch (Exception ex)
            {
                Logging.ErrorMsgToLog(m_sLogFilePath, @"CPrinterAbilitiesHolder_RF.GetPrintTicket(): GetPrintCapabilities call failed. Exception: " + ex.Message);
                return false;
            }
            // Check that capabilities is not 'null'
            if (m_prnCap == null)
            {
                Logging.ErrorMsgToLog(m_sLogFilePath, @"CPrinterAbilitiesHolder_RF.GetPrintTicket(): GetPrintCapabilities call returned Nothing");
                return false;
            }
            #endregion //PrintTicket
            return true;
        }

        /// <summary>
        /// Disposes the server and queue and drops the ticket and capabilities, so the next
        /// ConnectToPrinter call rebuilds all four from the printer name.
        /// </summary>
        private void DeletePrintTicket()
        {
            if (m_PrintServer != null)
            {
                m_PrintServer.Dispose();
                m_PrintServer = null;
            }
            if (m_PrintQueue != null)
            {
                m_PrintQueue.Dispose();
                m_PrintQueue = null;
            }
            m_prnTicket = null;
            m_prnCap = null;
        }

        /// <summary>Gets various settings of the default printer.</summary>
        /// <returns>Null in the case of failure.</returns>
        /// <remarks>Only paper size is correct while other settings are default.</remarks>
        private CPrinterDefaults GetPrinterDefaults()
        {
            if (!ConnectToPrinter())
                return null;

            return new CPrinterDefaults(m_prnTicket, m_prnCap, this);

        }


        /// <summary>Determines default printer paper format.</summary>
        /// <returns>Default printer paper format</returns>
        /// <remarks>This method might return the first paper format in a list 
        /// of acceptable paper formats for a printer. This paper format might 
        /// differ from the preferred default format as given by the printer.</remarks>
        private PageMediaSize GetDefaultPageMediaSize()
        {
            // This is only the first entry in the capability list, which may not be the printer's
            // own preferred default.
            if (m_prnCap.PageMediaSizeCapability.Any())
                return m_prnCap.PageMediaSizeCapability[0];
            return null;
        }

        /// <summary>Determines the best matching paper size</summary>
        /// <remarks>Paper format is acceptable if its dimensions are equal or greater 
        /// than specified dimensions (to prevent cutting of pages). </remarks>
        /// <param name="size">Paper Dimensions (in Microsoft points)</param>
        /// <returns></returns>
        private PageMediaSize DeterminatePageMediaSize(SizeF size)
        {
            #region Fast Search
            PageMediaSize pmsResult;
            try
            {
                // The key is width times height in points. Two different sizes with the same area
                // share one entry, e.g. 100x400 and 200x200 both give 40000.
                pmsResult = m_PageMediaSizesDict[(decimal)(size.Width * size.Height)];
                return pmsResult;
            }
            catch (Exception ) {/* access to dictionary with unexisted key */ }
            #endregion //Fast Search

            #region Consider format tolerance
            //sort out side of a page
            float width = Math.Min(size.Width, size.Height);
            // Width and height are reordered so width is the short side. For example, 842x595
            // becomes width 595 and height 842.
            float height = Math.Max(size.Width, size.Height);

            //i. formatTolerance = Max(1, Min(15, ProgressionConst(PageArea, 1, 0.027, 15, A4Area)))
            int nformatTolerance = Common.GetPageFormatTolerance(new SizeF(width, height));
            #endregion //Consider format tolerance

            // The nearest-size search starts from the first capability format, with its distance
            // as the bound to beat. This throws if the printer lists no sizes, because
            // GetDefaultPageMediaSize then returns null.
            pmsResult = GetDefaultPageMediaSize();

            decimal wDefault = Math.Min(Common.RF2Points((decimal)pmsResult.Width), Common.RF2Points((decimal)pmsResult.Height));
            decimal hDefault = Math.Max(Common.RF2Points((decimal)pmsResult.Width), Common.RF2Points((decimal)pmsResult.Height));

            // Calculate Distance between source and sample dimensions
            decimal dDist = (decimal)Math.Sqrt(((float)wDefault - width) * ((float)wDefault - width) + ((float)hDefault - height) * ((float)hDefault - height));

            bool bSourceIsLarge = false;
            foreach (var item in m_PageMediaSizesDict)
            {
                // Sort out side of a page
                decimal width1 = Math.Min(Common.RF2Points((decimal)item.Value.Width), Common.RF2Points((decimal)item.Value.Height));
                decimal height1 = Math.Max(Common.RF2Points((decimal)item.Value.Width), Common.RF2Points((decimal)item.Value.Height));
                double dist = Math.Sqrt(((float)width1 - width) * ((float)width1 - width) + ((float)height1 - height) * ((float)height1 - height));

                // The first format strictly larger on both sides ends this pass. Dictionary order
                // decides which one is taken, not closeness, so the second pass refines it.
                if ((float)width1 > width && (float)height1 > height)
                {
                    // distination paper size is larger than source
                    pmsResult = item.Value;
                    dDist = (decimal)dist;
                    bSourceIsLarge = true;
                    break;
                }
                else if (dist < (double)dDist)
                {
                    pmsResult = item.Value;
                    dDist = (decimal)dist;
                }
            }
            // When no listed format is larger, the closest format by Euclidean distance is
            // returned. That result is not added to the cache.
            if (!bSourceIsLarge)
                return pmsResult;

            // Try to find an more sutable paer format
            foreach (var item in m_PageMediaSizesDict)
            {
                // Sort out side of a page
                decimal width1 = Math.Min(Common.RF2Points((decimal)item.Value.Width), Common.RF2Points((decimal)item.Value.Height));
                decimal height1 = Math.Max(Common.RF2Points((decimal)item.Value.Width), Common.RF2Points((decimal)item.Value.Height));

                // Paper format matches within the tolerance
                if (Math.Abs(width - (float)width1) <= nformatTolerance && Math.Abs(height - (float)height1) <= nformatTolerance)
                {
                    pmsResult = item.Value;
                    break;
                }

                decimal dist1 = (decimal)Math.Sqrt(((float)width1 - width) * ((float)width1 - width) + ((float)height1 - height) * ((float)height1 - height));
                // A closer format is accepted only if it is larger than the page once the
                // tolerance is added to each side, so a clearly smaller sheet is never chosen
                // here.
                bool bIsLarger = (float)(width1 + nformatTolerance) > width && (float)(height1 + nformatTolerance) > height;
                // Set new page size
                if (dist1 < dDist && bIsLarger)
                {
                    pmsResult = item.Value;
                    dDist = dist1;
                }
            }
            // Save results in dictionary for fast access in future
            m_PageMediaSizesDict.Add((decimal)(size.Width * size.Height), pmsResult);

            return pmsResult;
        }

        /// <summary>Creates non-standard pages definitions dictionary if it has not been created yet.</summary>
        /// <returns>Completion status</returns>
        protected bool FillDeterminatePageMediaSizesDict()
        {
            // A non-empty dictionary counts as filled. Any entry cached by
            // DeterminatePageMediaSize also makes this return true.
            if (m_PageMediaSizesDict.Any())
                return true;

            if (!ConnectToPrinter())
                return false;

            try
            {
                //fill the dictionary
                foreach (PageMediaSize pms in m_prnCap.PageMediaSizeCapability)
                    if (!m_PageMediaSizesDict.ContainsKey((decimal)(pms.Width * pms.Height)))
                        m_PageMediaSizesDict.Add((decimal)(pms.Width * pms.Height), pms);
                return true;
            }
            catch (Exception)
            {
                //catches dictionary update exception if the key is not unique
            }
            return false;
        }
        #region Implementation of interface
        /// <summary>This method must be implemented in a derived class
        /// because typical MC printers have different structure.</summary>
        /// <returns>Structure with default data for selected printer</returns>
        public override System.Drawing.Printing.PaperSize GetDefaultPaperSize()
        {
            if (m_Defaults == null)
                m_Defaults = GetPrinterDefaults();
            return m_Defaults != null ? m_Defaults.GetPaperSize() : null;
        }

        /// <summary>This method is not applicabe to RenderForFacilities version
        /// because PaperSource description has been deleted.</summary>
        /// <returns>Structure with default data for selected printer</returns>
        public override System.Drawing.Printing.PaperSource GetDefaultPaperSource()
        {
            return null;
        }

        public override PaperSource GetSelectedPaperSource()
            { return null; }

        public override PaperSize GetSelectedPaperSize()
            { return null; }




        /// <summary>Clears local resources of the printer.</summary> 
        public override void Dispose()
        {
            // The document is released before the print objects, and the printer name is cleared,
            // so ConnectToPrinter fails until a new name is set.
            DeletePrintDocument();
            DeletePrintTicket();
            m_Defaults = null;
            m_sPrinterName = null;
        }
        #endregion

        #region Public methods specific for derived classes

        /// <remarks>Searchs for a paper format with size equal or greater than <b>size</b>.</remarks>
        /// <param name="size">Page size (paper format) in Miscrosoft points</param>
        /// <returns>Paper Size (MS points) or <b>null</b> if an error occures</returns>
        public override PageMediaSize FindPageMediaSize(SizeF size)
        {
            // Without a connected printer or any listed size there is nothing to search.
            if (!FillDeterminatePageMediaSizesDict() || !ConnectToPrinter() || GetDefaultPageMediaSize() == null)
                return null;
            return DeterminatePageMediaSize(size);
        }
        /// <summary>This method is not applicabe to RenderForFacilities version
        /// because PaperSource description has been deleted.</summary>
        /// <returns>The specified paper source</returns>
        public override System.Drawing.Printing.PaperSource GetPaperSource(ITaskProc.ESourceTrayId nSourceTrayID)
        {
            return null;
        }
        /// <summary>This method is not applicabe to RenderForFacilities version.</summary>
        /// <remarks>This method returns always <b>false</b></remarks>
        /// <returns><b>true</b> if the specified page orientation is landscape or <b>false</b> if specified page orintation is portrait</returns>
        public override bool GetLandscape(ITaskProc.EPageOrientation nPageOrientation)
        {
            return false;
        }

        /// <summary>This method returns the Duplex parameter for the specifed duplex mode.</summary>
        /// <param name="nDuplexMode">Duplex mode</param>
        /// <returns>Dupex</returns>
        public override System.Drawing.Printing.Duplex GetDuplex(ITaskProc.EDuplexMode nDuplexMode)
        {
            return default(System.Drawing.Printing.Duplex);
        }
        /// <summary>This method does nothing in the case of RenderForFacilities version
        /// because printer resolution is incapacitated.</summary>
        /// <returns>Specified printer resolution</returns>
        public override System.Drawing.Printing.PrinterResolution GetResolution(int nResolutionID)
        {
            return null;
        }
        /// <summary>This method sets nothing in the case of RenderForFacilities version.</summary>
        /// <returns>Page settings storage</returns>
        public override CPageSettingsStorage GetPageSettingsStorage(System.Drawing.Printing.PageSettings ev)
        {
            return null;
        }
        /// <summary>This method sets nothing in the case of RenderForFacilities version.</summary>
        /// <returns>Page settings storage</returns>
        public override CPageSettingsStorage GetPageSettingsStorage(System.Drawing.Printing.PaperSize pageSize)
        {
            return null;
        }
        /// <summary>This method does nothing in the case of RenderForFacilities version.</summary>
        /// <returns>Nothing</returns>
        public override void ReleaseSession()
        {
        }

        /// <summary>Creates a print ticket by System.Printing.PrintTicket class.</summary>
        /// <returns>An intance of System.Printing.PrintTicket</returns> 
        public override PrintTicket GetPrintTicket()
        {
            if (!ConnectToPrinter()) return null;

            return m_prnTicket;
        }

        /// <summary>Creates a print capabilities object by Systenm.Printing.PrintCapabilities class.</summary>
        /// <returns>An intance of System.Printing.PrintCapabilities</returns>
        public override PrintCapabilities GetPrintCapabilities()
        {
            if (!ConnectToPrinter()) return null;
            
            return m_prnCap;
        }
        /// <summary>This method can not be used in the case of rendering for facilities</summary>
        public override Utils.RC Print(QueryPageSettingsEventHandler qpsHanhler, PrintPageEventHandler ppeHanhler)
        {
            return Utils.RC.CTP_eUnsupportedFunction;
        }
        public override void ChangePrinterSettings(ITaskProc.CPrintSettings prnSettings, string sPrintJobName, SetPageSourceDelegate setPageSourceHandlers)
        {
            Logging.SpannedMsgToLog(m_sLogFilePath, "PrinterAbilitiesHolder_RF.ChangePrinterSettings() entry");
            if (!ConnectToPrinter())
                return;
            // The copy count is applied only when the current count is below the printer's
            // maximum; the requested nCopies itself is not checked against MaxCopyCount.
            if (m_prnCap.MaxCopyCount > m_prnTicket.CopyCount)
                m_prnTicket.CopyCount = prnSettings.nCopies;

            // Collation matters only for several copies. It is read from the ticket after the copy
            // count above, so the value just set is what counts.
            if (m_prnTicket.CopyCount > 1) //if single page no collation is required 
            {
                switch (prnSettings.nCollate)
                {
                    case ITaskProc.ECollationMode.ByPages:
                        {
                            if (m_prnCap.CollationCapability.Contains(Collation.Uncollated))
                                m_prnTicket.Collation = Collation.Uncollated;
                            break;
                        }
                    case ITaskProc.ECollationMode.ByDocuments:
                        {
                            if (m_prnCap.CollationCapability.Contains(Collation.Collated))
                                m_prnTicket.Collation = Collation.Collated;
                            break;
                        }
                }
            }
            // Every option below is written only when the printer's capabilities list it.
            // Unsupported or unlisted values leave the ticket as it was.
            switch (prnSettings.nDuplexMode)
            {
                case ITaskProc.EDuplexMode.Simplex:
                    {
                        if (m_prnCap.DuplexingCapability.Contains(Duplexing.OneSided))
                            m_prnTicket.Duplexing = Duplexing.OneSided;
                        break;
                    }
                case ITaskProc.EDuplexMode.Horizontal:
                    {
                        if (m_prnCap.DuplexingCapability.Contains(Duplexing.TwoSidedLongEdge))
                            m_prnTicket.Duplexing = Duplexing.TwoSidedLongEdge;
                        break;
                    }
                case ITaskProc.EDuplexMode.Vertical:
                    {
                        if (m_prnCap.DuplexingCapability.Contains(Duplexing.TwoSidedShortEdge))
                            m_prnTicket.Duplexing = Duplexing.TwoSidedShortEdge;
                        break;
                    }
            }
            switch (prnSettings.nPageOrientation)
            {
                case ITaskProc.EPageOrientation.Portrait:
                    {
                        if (m_prnCap.PageOrientationCapability.Contains(System.Printing.PageOrientation.Portrait))
                            m_prnTicket.PageOrientation = System.Printing.PageOrientation.Portrait;
                        break;
                    }
                case ITaskProc.EPageOrientation.Landscape:
                    {
                        if (m_prnCap.PageOrientationCapability.Contains(System.Printing.PageOrientation.Landscape))
                            m_prnTicket.PageOrientation = System.Printing.PageOrientation.Landscape;
                        break;
                    }
            }
            // AsInPrinter leaves the ticket's own stapling unchanged. The stapling and media-type
            // values are used directly as System.Printing values.
            if (ITaskProc.EStapling.AsInPrinter != prnSettings.m_nStaplingMode
                && m_prnCap.StaplingCapability.Contains((Stapling)prnSettings.m_nStaplingMode))
                m_prnTicket.Stapling = (Stapling)prnSettings.m_nStaplingMode;

            if (ITaskProc.EPageMediaType.AsInPrinter != prnSettings.m_nPageMediaType
                && m_prnCap.PageMediaTypeCapability.Contains((PageMediaType)prnSettings.m_nPageMediaType))
                m_prnTicket.PageMediaType = (PageMediaType)prnSettings.m_nPageMediaType;

            switch (prnSettings.nColorMode)
            {
                case ITaskProc.EPrinterColorMode.Grayscale:
                    {
                        if (m_prnCap.OutputColorCapability.Contains(OutputColor.Grayscale))
                            m_prnTicket.OutputColor = OutputColor.Grayscale;
                        break;
                    }
                case ITaskProc.EPrinterColorMode.Color:
                    {
                        if (m_prnCap.OutputColorCapability.Contains(OutputColor.Color))
                            m_prnTicket.OutputColor = OutputColor.Color;
                        break;
                    }
            }
            // The handler gets the ticket and capabilities by ref and may replace them, so the
            // fields hold whatever it leaves. It runs last so that its paper-source choice sees
            // all the settings above.
            setPageSourceHandlers?.Invoke(ref m_prnTicket, ref m_prnCap, m_PrintQueue);

        }

        /// <summary>Prints the specified documents using xps-based printer driver.</summary>
        /// <param name="sPrintJobName">Name of the Print Job initiated by the Application</param>
        /// <param name="sTempXpsFile">File name of temporal xps-document to print.</param>
        /// <remarks>sTempXpsFile must contain fixed xps document!</remarks>
        /// <returns>Success code or error code in the case of failure.</returns>
        public override Utils.RC Print(string sPrintJobName, string sTempXpsFile)
        {
            if (String.IsNullOrEmpty((string)sPrintJobName) || String.IsNullOrEmpty((string)sTempXpsFile))
                return Utils.RC.CTP_eInvalidJobData;

            if (!FileTools.IsFileExists((string)sTempXpsFile))
                return Utils.RC.CTP_eTemporalFileNA;

            // Needs a connected queue. Only XPS-driver queues can take the file as is.
            if (!ConnectToPrinter())
                return Utils.RC.CTP_eInvalidJobData;
            if (!m_PrintQueue.IsXpsDevice)
            {
                Logging.ErrorMsgToLog(m_sLogFilePath, @"PrinterAbilitiesHolder_RF.Print() failed. This method can be used to print on XPS-based printer driver only!");
                return Utils.RC.CTP_eInvalidJobData;
            }
            // false submits the file as a complete job rather than fast-copy spooling; the call
            // returns once the job is added, not once it has printed.
            PrintSystemJobInfo psji = m_PrintQueue.AddJob(sPrintJobName, sTempXpsFile, false);
            if (psji == null)
                return Utils.RC.CTP_eInvalidJobData;

            return Utils.RC.CTP_Ok;
        }

        #endregion //Public methods
    }
}

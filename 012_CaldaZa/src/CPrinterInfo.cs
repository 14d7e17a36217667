/*
 * Reports printer details and paper settings through System.Drawing.Printing and the Windows
 * spooler API, while temporarily switching the system default printer. The constructor saves the
 * current default printer name and, when a printer name is given, makes that printer the default;
 * Dispose switches back to the saved name. The paper queries share one PrinterSettings instance,
 * which each call points at the requested printer. GetPrinterInfo reads spooler data through a
 * printer handle that it opens and closes itself.
 */
using System;
using System.Collections.Specialized;
using System.Drawing.Printing;
using System.ComponentModel;
using System.Runtime.InteropServices;

using Utils;

namespace CaldaZa
{
    /// <summary>Provides the necessary information concerning a selected printer and a paper format</summary>
    /// <remarks>Must be disposed after use!</remarks>
    public class CPrinterInfo : IDisposable
    {
        [DllImport("winspool.drv", EntryPoint = "GetPrinterW")]
        public static extern Int32 GetPrinter(IntPtr hPrinter, Int32 Level, IntPtr pPrinter, Int32 cbBuf, ref Int32 pcbNeeded);

        /// <summary>
        /// OpenPrinter fills phPrinter with a handle, which GetPrinterInfo passes to GetPrinter and
        /// then releases with ClosePrinter.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "OpenPrinterA", ExactSpelling = true, SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        private static extern bool OpenPrinter(string pPrinterName, ref IntPtr phPrinter, IntPtr pDefault);
        [DllImport("winspool.drv", EntryPoint = "ClosePrinter", ExactSpelling = true, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool ClosePrinter(Int32 hPrinter);
        [DllImport("winspool.drv", EntryPoint = "ClosePrinter", ExactSpelling = true, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool ClosePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "SetDefaultPrinterA")]
        private static extern bool winspool_SetDefaultPrinter(string pszPrinter);

        /// <summary>
        /// The field order and types follow the native PRINTER_INFO_2 layout that GetPrinter fills
        /// at level 2, so PtrToStructure can read it; reordering or retyping any field would shift
        /// every field after it.
        /// </summary>
        private struct PRINTER_INFO_2
        {
            [MarshalAs(UnmanagedType.LPTStr)] public string pServerName;
            [MarshalAs(UnmanagedType.LPTStr)] public string pPrinterName;
            [MarshalAs(UnmanagedType.LPTStr)] public string pShareName;
            [MarshalAs(UnmanagedType.LPTStr)] public string pPortName;
            [MarshalAs(UnmanagedType.LPTStr)] public string pDriverName;
            [MarshalAs(UnmanagedType.LPTStr)] public string pComment;
            [MarshalAs(UnmanagedType.LPTStr)] public string pLocation;
            public IntPtr pDevMode;
            [MarshalAs(UnmanagedType.LPTStr)] public string pSepFile;
            [MarshalAs(UnmanagedType.LPTStr)] public string pPrintProcessor;
            [MarshalAs(UnmanagedType.LPTStr)] public string pDatatype;
            [MarshalAs(UnmanagedType.LPTStr)] public string pParameters;
            public IntPtr pSecurityDescriptor;
            public Int32 Attributes;
            public Int32 Priority;
            public Int32 DefaultPriority;
            public Int32 StartTime;
            public Int32 UntilTime;
            public Int32 Status;
            public Int32 cJobs;
            public Int32 AveragePPM;
        }

        public CPrinterInfo(string sPrinter = null)
        {
            m_PS = new System.Drawing.Printing.PrinterSettings();
            // The previous default is saved before any change so Dispose can restore it. If no
            // valid default exists it stays null, and Dispose then leaves the default printer
            // unchanged, because SetDefaultPrinter returns false on a null name.
            m_sOldDefaultPrinter = GetDefaultPrinterName();
            if( !String.IsNullOrEmpty( sPrinter) )
                SetDefaultPrinter(ref sPrinter);
        }
        public void Dispose()
        {
            // Restores the default printer saved by the constructor. m_PS is cleared afterwards,
            // so the paper-setting methods must not be called on a disposed instance.
            SetDefaultPrinter(ref m_sOldDefaultPrinter);
            m_PS = null;
        }
        /// <param name="sPrinterName">Name of a printing device</param>
        /// <returns>Structure describing the printer</returns>
        private PRINTER_INFO_2 GetPrinterInfo(ref string sPrinterName)
        {
            IntPtr pInfo;
            int cbNeeded = 0;
            int cByteNeeded = 0;
            IntPtr pcwProcessed = IntPtr.Zero;
            // The handle is kept pointer-sized throughout, and ClosePrinter receives it as IntPtr.
            IntPtr hPrinter = pcwProcessed;
            bool bSuccess = OpenPrinter(sPrinterName, ref hPrinter, (IntPtr)0);
            pcwProcessed = hPrinter;
            if (!bSuccess)
            {
                throw new Win32Exception(OsError.GetLastError());
            }

            // The first call passes no buffer and only learns the required byte count in cbNeeded.
            // The second call fills a buffer of that size, and a zero result there becomes a
            // Win32Exception.
            GetPrinter((IntPtr)pcwProcessed, 2, IntPtr.Zero, 0, ref cbNeeded);
            pInfo = Marshal.AllocHGlobal(cbNeeded);

            if (GetPrinter((IntPtr)pcwProcessed, 2, pInfo, cbNeeded, ref cByteNeeded) == 0)
            {
                throw new Win32Exception(OsError.GetLastError());
            }
            // PtrToStructure copies the string fields into managed strings, which lets the
            // unmanaged buffer be freed before the struct is returned.
            PRINTER_INFO_2 info = (PRINTER_INFO_2)Marshal.PtrToStructure(pInfo, typeof(PRINTER_INFO_2));
            Marshal.FreeHGlobal(pInfo);
            ClosePrinter(pcwProcessed);
            return info;
        }

        public string GetPrinterPortName(ref string sPrinterName)
        {
            PRINTER_INFO_2 info = GetPrinterInfo(ref sPrinterName);
            return info.pPortName;
        }
        public string GetPrinterDriverName(ref string sPrinterName)
        {
            PRINTER_INFO_2 info = GetPrinterInfo(ref sPrinterName);
            return info.pDriverName;
        }

        /// <summary>Returns paper size of a selected printer</summary>
        /// <returns>Paper size</returns>
        public PageSettings GetPageSettings(ref string sPrinterName)
        {
            // Assigning PrinterName points the shared PrinterSettings at that printer, so
            // DefaultPageSettings then shows that printer's defaults, and the last requested
            // printer stays selected for later calls.
            m_PS.PrinterName = sPrinterName;
            return m_PS.DefaultPageSettings;
        }
        public decimal GetSelectedPaperWidth(ref string sPrinterName)
        {
            // PaperSize dimensions are in hundredths of an inch, so dividing by 100 gives inches:
            // a width of 850 gives 8.5.
            return (decimal)(GetPageSettings(ref sPrinterName).PaperSize.Width / 100.0);
        }
        public decimal GetSelectedPaperHeight(ref string sPrinterName)
        { return (decimal)(GetPageSettings(ref sPrinterName).PaperSize.Height / 100.0); }

        public int InchesToTwips(decimal inches)
        {
            // 72 points per inch times 20 twips per point gives 1440 twips per inch; for example,
            // 8.5 inches becomes 12240 twips.
            return (int)Math.Round(inches * 72 * 20);
        }
        public enum PageOrientation { Portright, Landscape }
        public CPrinterInfo.PageOrientation GetPaperOrientation(ref string sPrinterName)
        {
            if (GetPageSettings(ref sPrinterName).Landscape)
                return PageOrientation.Landscape;
            return PageOrientation.Portright;
        }
        public string GetDefaultPrinterName()
        {
            // A new PrintDocument starts out bound to the system default printer, so its settings
            // name that printer; invalid settings and an empty name both return null.
            PrintDocument pd = new PrintDocument();
            String sDefaultPrinter = null;
            if (pd.PrinterSettings.IsValid)
            {
                sDefaultPrinter = pd.PrinterSettings.PrinterName;
            }
            if (sDefaultPrinter == null)
				return null;
            if (sDefaultPrinter.Length == 0)
				return null;
            else
				return sDefaultPrinter;
        }
        public bool SetDefaultPrinter(ref string sPrinter)
        {
            if( String.IsNullOrEmpty( sPrinter) )
                return false;

            string sDefaultPrinter = GetDefaultPrinterName();
            // Uses an exact, case-sensitive string comparison; on a match nothing is changed and
            // true is returned.
            if( sDefaultPrinter == sPrinter)
                return true;

            try
            {
                // The WScript.Network COM object is tried first, and any failure while creating or
                // calling it is ignored. The spooler call below then runs in every case, and its
                // result alone is returned.
                dynamic WshNetwork = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Network", true));

                if (WshNetwork != null)
                {
                    WshNetwork.SetDefaultPrinter(sPrinter);
                }
            }
            catch( Exception )
            {
            }
            return winspool_SetDefaultPrinter(sPrinter);
        }

        /// <summary>Returns a list of installed printer names</summary>
        /// <returns>StringCollection of installed printer names</returns>
        public StringCollection GetInstalledPrinters()
        {
            var nameList = new StringCollection();
            // Copies the names from InstalledPrinters into a new collection, so the caller gets a
            // plain StringCollection.
            foreach (string sPrinter in PrinterSettings.InstalledPrinters)
                nameList.Add(sPrinter);
            return nameList;
        }

        // private data
        private System.Drawing.Printing.PrinterSettings m_PS;
        private string m_sOldDefaultPrinter;

    }
}

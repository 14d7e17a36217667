/*
 * A Windows Forms host for the eDrawing control that opens a drawing and, once the control reports
 * it loaded, either prints it on a chosen printer or prints it to an output file. It then closes
 * the document and ends the application with a success or failure code. The verb field picks the
 * path in the load-finished handler. The print handlers keep shared state, the copy count and the
 * scale mode, between repeated PrintDrawing calls. The run ends through CloseApp, which logs the
 * reason and calls Program.ExitApplication.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Runtime.InteropServices;
using System.Drawing.Printing;

namespace eDrawingsX64Helper
{
    public partial class Form1 : Form
    {
        [DllImport("kernel32.dll")]
        static extern void ExitProcess(uint uExitCode);

        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Host for the viewer; every document call in this form goes through its
        /// eDrawingControlWrapper.
        /// </summary>
        private eDrawingHostControl.eDrawingControl eDrawingControl1;
        /// <summary>
        /// Selects the action after loading and is compared case-sensitively with "print" and
        /// "convert".
        /// </summary>
        private string m_sVerb;
        private string m_sDocumentFile;
        /// <summary>
        /// Scale mode passed to Print5. A failed print in any other mode downgrades it to eWYSIWYG
        /// and retries.
        /// </summary>
        private MEMVPrintType m_PrintinScaleMode;
        private string m_sPrinterName;
        private bool m_bBWMode;
        /// <summary>
        /// Count of finished print jobs, compared with m_nCopyesToPrint to decide between
        /// reprinting and exiting.
        /// </summary>
        private int m_nPrintedCopyes;
        private int m_nCopyesToPrint;
        /// <summary>
        /// Output file for conversion; it must not exist yet.
        /// </summary>
        private string m_sDstFilePath;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Places the viewer at (1,1) with EnableFeatures set to 32, the eMVSimplifiedUI bit.
        /// </summary>
        private void InitializeComponent()
        {
            this.eDrawingControl1 = new eDrawingHostControl.eDrawingControl();
            this.SuspendLayout();
            // 
            // eDrawingControl1
            // 
            this.eDrawingControl1.BackColor = System.Drawing.Color.White;
            this.eDrawingControl1.EnableFeatures = 32;
            this.eDrawingControl1.Location = new System.Drawing.Point(1, 1);
            this.eDrawingControl1.Name = "eDrawingControl1";
            this.eDrawingControl1.Size = new System.Drawing.Size(802, 551);
            this.eDrawingControl1.TabIndex = 0;
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(804, 555);
            this.Controls.Add(this.eDrawingControl1);
            this.Name = "Form1";
            this.Text = "Form1";
            this.Load += new System.EventHandler(this.Form1_Load);
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Writes one line wrapped in a span element, appending when the file exists and creating
        /// it otherwise; write errors are ignored.
        /// </summary>
        void MsgToLog(string msg)
        {
            // "*" and "no" turn logging off; since the field starts as "no", nothing is written
            // unless the path is replaced.
            if (sLogFilePath == "*" || sLogFilePath == "no")
                return;

            bool bAppend = File.Exists(sLogFilePath);

            try {
                using (StreamWriter log_file = new StreamWriter(sLogFilePath, bAppend, System.Text.Encoding.UTF8))
                {
                    log_file.WriteLine("<span>{0}</span>", msg);
                }
            }
            catch { }
        }
        /// <summary>
        /// uExitCode 1 means success and becomes process exit code 0; any other value becomes 1.
        /// Application.Exit returns to its caller, so a caller that must stop has to return itself,
        /// as ConvertDrawing does.
        /// </summary>
        void CloseApp(uint uExitCode, string sErr)
        {
            MsgToLog("CloseApp(" + sErr + ")");
            if (uExitCode == 1)
                Program.ExitApplication(0);
            else
                Program.ExitApplication(1);
        }

        private string sLogFilePath = "no";
        
        public enum MEMVPrintType: int // Реальное значение MIDL = [public] typedef [v1_enum] enum MEMVPrintType
        {
            eWYSIWYG = 0,
            eScaleToFit = 1,
            eOneToOne = 2,
            ePrintSelection = 3,
            eScaled = 4,
        }
        /// <summary>
        /// Verb values matched exactly by the switch in the load-finished handler.
        /// </summary>
        const string m_cCONVERT = "convert";
        const string m_cPRINT = "print";
        const MEMVPrintType glDefaultSCALEMODE = MEMVPrintType.eWYSIWYG;

        /// <summary>
        /// Parsed page selection: either all pages, or a list of inclusive first-to-last ranges.
        /// </summary>
        public class PagesRangeType
        {
            public class RangeItemType
            {
                public int nPageFirst;
                public int nPageLast;
                public RangeItemType() { nPageFirst = nPageLast = 0; }
            };

            /// <summary>
            /// Starts true, so an object that was never loaded means print everything.
            /// </summary>
            public bool bPrintAll;
            public System.Collections.Generic.List<RangeItemType> ranges = new System.Collections.Generic.List<RangeItemType>();
            public PagesRangeType() { bPrintAll = true; }

            /// <summary>
            /// Parses one piece: "5" becomes 5-5 and "2-4" becomes 2-4. Convert.ToInt32 accepts
            /// surrounding spaces. An empty side such as "3-", or any non-number, throws; the piece
            /// is then dropped and false is returned.
            /// </summary>
            private bool AppendRange(string substr)
            {
                if (substr.Length <= 0)
                    return false;
                RangeItemType item = new RangeItemType();
                int posDash = substr.IndexOf('-');
                try
                {
                    if (posDash < 0)
                    {
                        item.nPageFirst = item.nPageLast = Convert.ToInt32(substr);
                    }
                    else
                    {
                        item.nPageFirst = Convert.ToInt32(substr.Substring(0, posDash));
                        item.nPageLast = Convert.ToInt32(substr.Substring(posDash + 1));
                    }
                    this.ranges.Add(item);
                }
                catch { return false; }
                return true;
            }
            /// <summary>
            /// Input is lower-cased, so "ALL" also means every page. Otherwise pieces split at
            /// commas go to AppendRange, bad pieces are skipped, and the result is true only if at
            /// least one range parsed. Trace for "1-3,5": the comma at index 3 yields "1-3", pos1
            /// moves to 4, and at the end "5" is added.
            /// </summary>
            public bool LoadFromString(string str)
            {
                str = str.ToLower();
                if (str == "all")
                {
                    this.bPrintAll = true;
                    return true;
                }
                // Set before parsing, so a failed parse leaves bPrintAll false with an empty list,
                // and PrintDrawing then ends the run.
                this.bPrintAll = false;
                int pos1 = 0;
                // Runs one past the end so that the last piece, which has no trailing comma, is
                // flushed.
                for (int pos2 = 0; pos2 <= str.Length; pos2++)
                {
                    if (pos2 == str.Length)
                    {
                        AppendRange(str.Substring(pos1, pos2 - pos1));
                        break;
                    }
                    if (str[pos2] == ',')
                    {
                        AppendRange(str.Substring(pos1, pos2 - pos1));
                        // Together with the loop increment, pos2 moves two places, so the
                        // character right after a comma becomes the start of the next piece
                        // without being tested.
                        pos2++;
                        pos1 = pos2;
                    }
                }
                return this.ranges.Count > 0;
            }
        };
        /// <summary>
        /// Portrait and Landscape force the orientation; Autorotate, the default, picks it from the
        /// sheet's proportions.
        /// </summary>
        public enum EPageOrientation: int { Portrait = 1, Landscape = 2, Autorotate = -1 }

        PagesRangeType m_PagesRange = new PagesRangeType();
        EPageOrientation n_PageOrientation = EPageOrientation.Autorotate;

        public Form1()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Closes whatever document the control has open.
        /// </summary>
        void CloseDrawing()
        {
            eDrawingControl1.eDrawingControlWrapper.CloseActiveDoc("");
        }

        /// <summary>
        /// Works out orientation, sends page setup for the chosen printer, then starts one print
        /// for the whole document or one per page range. The print-finished and print-failed
        /// handlers call this again for another copy or a retry.
        /// </summary>
        void PrintDrawing(string sFileName)
        {
            // ------------ Ориентация и Размер страницы ------------
            EModelView.EMVPrintOrientation PageOrientation = EModelView.EMVPrintOrientation.ePortrait;
            System.Drawing.Printing.PrintDocument doc = new System.Drawing.Printing.PrintDocument();
            try
            {
                doc.PrinterSettings.PrinterName = m_sPrinterName;
                // The printer's default orientation is only a starting value; the switch below
                // overwrites it unless reading the sheet size throws.
                if (doc.PrinterSettings.DefaultPageSettings.Landscape)
                    PageOrientation = EModelView.EMVPrintOrientation.eLandscape;
            }
            catch { CloseApp(0, "Exception 1 in PrintDrawing()"); }
            try
            {
                switch (n_PageOrientation)
                {
                    case EPageOrientation.Landscape: PageOrientation = EModelView.EMVPrintOrientation.eLandscape; break;
                    case EPageOrientation.Portrait: PageOrientation = EModelView.EMVPrintOrientation.ePortrait; break;
                    default:
                        {
                            // Autorotate: a sheet wider than it is tall prints landscape; equal
                            // sides print portrait.
                            if (eDrawingControl1.eDrawingControlWrapper.SheetWidth > eDrawingControl1.eDrawingControlWrapper.SheetHeight)
                                PageOrientation = EModelView.EMVPrintOrientation.eLandscape;
                            else
                                PageOrientation = EModelView.EMVPrintOrientation.ePortrait;
                        } break;
                }
            }
            catch { }

            // ------------ Установка размера страницы ------------

            try
            {

                System.Drawing.Printing.PaperSize pkSize = doc.PrinterSettings.DefaultPageSettings.PaperSize;
                System.Drawing.Printing.PaperKind pkKind = pkSize.Kind;
                // PaperSize is in hundredths of an inch, so Letter's 850 x 1100 becomes 8500 and
                // 11000 here.
                int nPaperSizeWidth = pkSize.Width * 10;
                int nPaperSizeHeight = pkSize.Height * 10;
                System.Drawing.Printing.PaperSourceKind pkSrc = System.Drawing.Printing.PaperSourceKind.AutomaticFeed;

                // --------- Proverka: if Custom
                if (pkKind == 0)
                {
                    // PaperKind 0 is Custom; the run continues after this note is logged.
                    MsgToLog("There is a problem in eDrawings API in printing drawings with custom papersize. For more info please look at: https://forum.solidworks.com/thread/46218");
                }
                // ---------
                eDrawingControl1.eDrawingControlWrapper.SetPageSetupOptions(PageOrientation, (int)pkKind, nPaperSizeHeight, nPaperSizeWidth, 1, (int)pkSrc, m_sPrinterName, 0, 0, 0, 0);

                // The whole document goes in one call; Color is the inverse of the black-and-white
                // flag.
                if (m_PagesRange.bPrintAll)
                {
                    eDrawingControl1.eDrawingControlWrapper.Print5(false, sFileName, false, false, !m_bBWMode, (EModelView.EMVPrintType)m_PrintinScaleMode, 0, 0, 0, true, 0, 0, "");

                }
                else
                {
                    // Guard for a page selection that parsed to nothing.
                    if (m_PagesRange.ranges.Count == 0)
                        CloseApp(0, "PagesRange.ranges.Count = 0");
                    // Each range gets its own Print5 call with printAll false; for example "1-3,5"
                    // sends pages 1-3 and then 5-5.
                    for (int i = 0; i < m_PagesRange.ranges.Count; i++)
                        eDrawingControl1.eDrawingControlWrapper.Print5(false, sFileName, false, false, !m_bBWMode, (EModelView.EMVPrintType)m_PrintinScaleMode, 0, 0, 0, false, m_PagesRange.ranges[i].nPageFirst, m_PagesRange.ranges[i].nPageLast, "");
                }
            }
            catch { CloseApp(0, "Exception 3 in PrintDrawing()"); }
        }

        /// <summary>
        /// Prints the whole document to m_sDstFilePath instead of to paper. It uses A3, takes the
        /// orientation from the sheet, and passes zero paper dimensions and one copy.
        /// </summary>
        void ConvertDrawing(string sFileName)
        {
            // The explicit return is needed because CloseApp does not stop this method.
            if (File.Exists(m_sDstFilePath))
            {
                CloseApp(0, "Error in ConvertDrawing! Output file '" + m_sDstFilePath + "' already exists!");
                return;
            }

            // ------------ Ориентация страницы ------------
            try
            {
                EModelView.EMVPrintOrientation PageOrientation = EModelView.EMVPrintOrientation.ePortrait;
                if (eDrawingControl1.eDrawingControlWrapper.SheetWidth > eDrawingControl1.eDrawingControlWrapper.SheetHeight)
                    PageOrientation = EModelView.EMVPrintOrientation.eLandscape;
                else
                    PageOrientation = EModelView.EMVPrintOrientation.ePortrait;


                eDrawingControl1.eDrawingControlWrapper.SetPageSetupOptions(PageOrientation, (int)System.Drawing.Printing.PaperKind.A3, 0, 0, 1, (int)System.Drawing.Printing.PaperSourceKind.AutomaticFeed, m_sPrinterName, 0, 0, 0, 0);
                // The non-empty last argument is what sets this call apart from PrintDrawing's
                // Print5 calls.
                eDrawingControl1.eDrawingControlWrapper.Print5(false, sFileName, false, false, !m_bBWMode, (EModelView.EMVPrintType)m_PrintinScaleMode, 0, 0, 0, true, 0, 0, m_sDstFilePath);
            }
            catch { CloseApp(0, "Exception in ConvertDrawing()"); }
        }

        /// <summary>
        /// Work starts here once the document has loaded: it dispatches on the verb, and any other
        /// verb ends the run with failure.
        /// </summary>
        void eDrawingsControl_OnFinishedLoadingDocument(string sFileName)
        {
            switch(m_sVerb)
            {
                case m_cPRINT: PrintDrawing(sFileName); break;
                case m_cCONVERT: ConvertDrawing(sFileName); break;
                default: CloseApp(0, "eDrawingsControl_OnFinishedLoadingDocument(" + sFileName + ") failed. Wrong verb value = " + m_sVerb); break;
            }
        }

        /// <summary>
        /// Ends the run with failure without calling CloseDrawing.
        /// </summary>
        void eDrawingsControl_OnFailedLoadingDocument(string FileName, int ErrorCode, string ErrorString)
        {
            CloseApp(0, "eDrawingsControl_OnFailedLoadingDocument(" + FileName + ")");
        }
        /// <summary>
        /// One retry: a failure in any scale mode other than eWYSIWYG switches to eWYSIWYG and
        /// prints again, while a failure in eWYSIWYG closes and exits with failure. Example:
        /// eScaleToFit fails, the retry runs as eWYSIWYG, and a second failure exits.
        /// </summary>
        void eDrawingsControl_OnFailedPrintingDocument(string PrintJobName) 
        {
            if (m_PrintinScaleMode == MEMVPrintType.eWYSIWYG)
            {
                CloseDrawing();
                CloseApp(0, "eDrawingsControl_OnFailedPrintingDocument(" + PrintJobName + ")");
                return;
            }
            m_PrintinScaleMode = MEMVPrintType.eWYSIWYG;
            PrintDrawing(m_sDocumentFile);
        }
        /// <summary>
        /// Counts a finished job and reprints until m_nCopyesToPrint is reached. With 3 copies,
        /// jobs 1 and 2 trigger reprints, and job 3 closes the document and exits with success.
        /// </summary>
        void eDrawingsControl_OnFinishedPrintingDocument(string PrintJobName) 
        {
            m_nPrintedCopyes++;
            if (m_nPrintedCopyes < m_nCopyesToPrint)
            {
                PrintDrawing(m_sDocumentFile);
            }
            else
            {
                CloseDrawing();
                CloseApp(1, "eDrawingsControl_OnFinishedPrintingDocument(" + PrintJobName + ")");
            }
        }
        /// <summary>
        /// Both save handlers close the document; finished maps to success and failed to failure
        /// through CloseApp's code 1 versus 0.
        /// </summary>
        void eDrawingsControl_OnFinishedSavingDocument() 
        {
            CloseDrawing();
            CloseApp(1, "eDrawingsControl_OnFinishedSavingDocument()");
        }
        void eDrawingsControl_OnFailedSavingDocument(string FileName, int ErrorCode, string ErrorString) 
        {
            CloseDrawing();
            CloseApp(0, "eDrawingsControl_OnFailedSavingDocument(" + FileName + ")");
        }
    }
}

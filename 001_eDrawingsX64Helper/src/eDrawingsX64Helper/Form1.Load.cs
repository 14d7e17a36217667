using System;

namespace eDrawingsX64Helper
{
    public partial class Form1
    {
        /// <summary>
        /// Reads the job from the command line that 012 EDrawingsHelper builds, wires the viewer's events and opens the
        /// document; the job itself runs from eDrawingsControl_OnFinishedLoadingDocument.
        ///   print "&lt;file&gt;" "&lt;printer&gt;" &lt;copies&gt; &lt;gray 0|1&gt; "&lt;all|1-3,5&gt;" "&lt;log|no|*&gt;" &lt;orient -1|1|2&gt; &lt;scale 0|1|2&gt;
        ///   convert "&lt;file&gt;" "&lt;out.pdf&gt;" &lt;gray 0|1&gt; "&lt;log|no|*&gt;" "&lt;base printer&gt;" &lt;scale 0|1|2&gt;
        /// CloseApp returns here (it only stops the message loop), so every failure is followed by return.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            string[] args = Environment.GetCommandLineArgs();
            if (args.Length < 2)
            {
                CloseApp(0, "No verb given");
                return;
            }
            m_sVerb = args[1].ToLower();
            if (m_sVerb == m_cPRINT)
            {
                // exe, verb, file, printer, copies, gray, range, log; orientation and scale may follow.
                if (args.Length < 8)
                {
                    CloseApp(0, "print needs at least 6 parameters, got " + (args.Length - 2));
                    return;
                }
                m_sDocumentFile = args[2];
                m_sPrinterName = args[3];
                m_nCopyesToPrint = ToInt(args[4], 0);
                m_bBWMode = ToInt(args[5], 0) != 0;
                m_PagesRange.LoadFromString(args[6]);
                sLogFilePath = args[7];
                switch (args.Length > 8 ? ToInt(args[8], -1) : -1)
                {
                    case 1: n_PageOrientation = EPageOrientation.Portrait; break;
                    case 2: n_PageOrientation = EPageOrientation.Landscape; break;
                    default: n_PageOrientation = EPageOrientation.Autorotate; break;
                }
                m_PrintinScaleMode = ToScaleMode(args.Length > 9 ? args[9] : "");
                if (m_nCopyesToPrint <= 0)
                {
                    CloseApp(0, "nCopyesToPrint <= 0");
                    return;
                }
                if (!m_PagesRange.bPrintAll && m_PagesRange.ranges.Count == 0)
                {
                    CloseApp(0, "!PagesRange.bPrintAll && (PagesRange.ranges.Count == 0)");
                    return;
                }
            }
            else if (m_sVerb == m_cCONVERT)
            {
                // exe, verb, file, output, gray, log, base printer, scale.
                if (args.Length < 8)
                {
                    CloseApp(0, "convert needs 6 parameters, got " + (args.Length - 2));
                    return;
                }
                m_sDocumentFile = args[2];
                m_sDstFilePath = args[3];
                m_bBWMode = ToInt(args[4], 0) != 0;
                sLogFilePath = args[5];
                m_sPrinterName = args[6];
                m_PrintinScaleMode = ToScaleMode(args[7]);
            }
            else
            {
                CloseApp(0, "Wrong verb value: args[1].ToLower() = '" + m_sVerb + "'");
                return;
            }
            MsgToLog("Form1_Load(" + m_sVerb + " '" + m_sDocumentFile + "')");

            var viewer = eDrawingControl1.eDrawingControlWrapper;
            viewer.OnFinishedLoadingDocument += eDrawingsControl_OnFinishedLoadingDocument;
            viewer.OnFailedLoadingDocument += eDrawingsControl_OnFailedLoadingDocument;
            viewer.OnFinishedPrintingDocument += eDrawingsControl_OnFinishedPrintingDocument;
            viewer.OnFailedPrintingDocument += eDrawingsControl_OnFailedPrintingDocument;
            viewer.OnFinishedSavingDocument += eDrawingsControl_OnFinishedSavingDocument;
            viewer.OnFailedSavingDocument += eDrawingsControl_OnFailedSavingDocument;
            try
            {
                viewer.OpenDoc(m_sDocumentFile, false, false, true, "");
            }
            catch (Exception ex)
            {
                CloseApp(0, "OpenDoc(" + m_sDocumentFile + ") failed: " + ex.Message);
            }
        }

        static int ToInt(string s, int fallback)
        {
            int n;
            return int.TryParse(s, out n) ? n : fallback;
        }

        /// <summary>1 is Fit (eScaleToFit), 2 is AsIs (eOneToOne), anything else the default eWYSIWYG.</summary>
        static MEMVPrintType ToScaleMode(string s)
        {
            switch (ToInt(s, 0))
            {
                case 1: return MEMVPrintType.eScaleToFit;
                case 2: return MEMVPrintType.eOneToOne;
                default: return glDefaultSCALEMODE;
            }
        }
    }
}

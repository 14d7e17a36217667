// Stand-in for the absent CAD viewer host eDrawingHostControl.eDrawingControl (a WinForms wrapper around the eDrawings
// ActiveX control), written from its caller 001 eDrawingsX64Helper, not from the maker's code, with only the members
// that caller uses. It opens a plain text "drawing" (sheets separated by form feeds, see TextDrawing.cs), prints sheet
// ranges through System.Drawing.Printing to the printer named in SetPageSetupOptions, one job per Print5 call, and for
// a Print5 with PrintToFileName writes the sheets as a PDF there. Like the real control it reports the outcome through
// its events after the call has returned (posted to the caller's message loop). Printing to a file is printing, so it
// ends with the printing events; the saving events are there for the caller to attach to, and nothing here saves.
using System;
using System.Threading;
using System.Windows.Forms;
using CadStandIn;

namespace eDrawingHostControl
{
    public delegate void _IEModelViewControlEvents_OnFinishedLoadingDocumentEventHandler(string FileName);
    public delegate void _IEModelViewControlEvents_OnFailedLoadingDocumentEventHandler(string FileName, int ErrorCode, string ErrorString);
    public delegate void _IEModelViewControlEvents_OnFinishedPrintingDocumentEventHandler(string PrintJobName);
    public delegate void _IEModelViewControlEvents_OnFailedPrintingDocumentEventHandler(string PrintJobName);
    public delegate void _IEModelViewControlEvents_OnFinishedSavingDocumentEventHandler();
    public delegate void _IEModelViewControlEvents_OnFailedSavingDocumentEventHandler(string FileName, int ErrorCode, string ErrorString);

    /// <summary>The host control placed on the form; the viewer itself is <see cref="eDrawingControlWrapper"/>.</summary>
    public class eDrawingControl : UserControl
    {
        readonly EModelViewControl viewer = new EModelViewControl();

        /// <summary>EMVEnableFeatures flags; kept, nothing in the stand-in depends on them.</summary>
        public int EnableFeatures { get; set; }

        public EModelViewControl eDrawingControlWrapper { get { return viewer; } }
    }

    /// <summary>
    /// The viewer. Orientation and printType are the caller's EModelView enums (EMVPrintOrientation: 1 portrait,
    /// 2 landscape; EMVPrintType: 1 scale to fit, others full size), taken here as System.Enum because the interop
    /// types live in the caller's source.
    /// </summary>
    public class EModelViewControl
    {
        public event _IEModelViewControlEvents_OnFinishedLoadingDocumentEventHandler OnFinishedLoadingDocument;
        public event _IEModelViewControlEvents_OnFailedLoadingDocumentEventHandler OnFailedLoadingDocument;
        public event _IEModelViewControlEvents_OnFinishedPrintingDocumentEventHandler OnFinishedPrintingDocument;
        public event _IEModelViewControlEvents_OnFailedPrintingDocumentEventHandler OnFailedPrintingDocument;
        public event _IEModelViewControlEvents_OnFinishedSavingDocumentEventHandler OnFinishedSavingDocument;
        public event _IEModelViewControlEvents_OnFailedSavingDocumentEventHandler OnFailedSavingDocument;

        TextDrawing drawing;
        bool landscape;
        int paperKind, paperLength, paperWidth, copies = 1;
        string printer;

        /// <summary>Loads the file and then raises OnFinishedLoadingDocument, or OnFailedLoadingDocument when it cannot be read.</summary>
        public void OpenDoc(string FileName, bool IsTemp, bool PromptToSave, bool ReadOnly, string CommandString)
        {
            try
            {
                drawing = TextDrawing.Load(FileName);
                Raise(() => OnFinishedLoadingDocument?.Invoke(FileName));
            }
            catch (Exception ex)
            {
                drawing = null;
                Raise(() => OnFailedLoadingDocument?.Invoke(FileName, ex.HResult, ex.Message));
            }
        }

        public void CloseActiveDoc(string CommandString) { drawing = null; }

        /// <summary>Width of the first sheet (points); 0 with no document open.</summary>
        public double SheetWidth { get { return drawing == null ? 0 : drawing.SheetWidth(1); } }

        public double SheetHeight { get { return drawing == null ? 0 : drawing.SheetHeight(1); } }

        /// <summary>Page setup for the next Print5 calls. PaperLength and PaperWidth are thousandths of an inch; margins are not used.</summary>
        public void SetPageSetupOptions(Enum Orientation, int PaperSize, int PaperLength, int PaperWidth, int Copies, int Source, string Printer, int TopMargin, int BottomMargin, int LeftMargin, int RightMargin)
        {
            landscape = Convert.ToInt32(Orientation) == 2;
            paperKind = PaperSize;
            paperLength = PaperLength;
            paperWidth = PaperWidth;
            copies = Copies;
            printer = Printer;
        }

        /// <summary>
        /// Prints all sheets, or pageFirst..pageLast, as one job named FileNameInPrintQueue to the page setup's printer;
        /// with a PrintToFileName the job goes to that file as PDF instead. Then raises OnFinishedPrintingDocument, or
        /// OnFailedPrintingDocument when nothing is open or the job could not be made.
        /// </summary>
        public void Print5(bool ShowDialog, string FileNameInPrintQueue, bool Shaded, bool DraftQuality, bool Color, Enum printType, double scale, int centerOffsetX, int centerOffsetY, bool printAll, int pageFirst, int pageLast, string PrintToFileName)
        {
            try
            {
                if (drawing == null)
                    throw new InvalidOperationException("No document is open.");
                int first = printAll ? 1 : pageFirst;
                int last = printAll ? drawing.Sheets.Count : pageLast;
                bool fit = Convert.ToInt32(printType) == 1;
                if (string.IsNullOrEmpty(PrintToFileName))
                    drawing.Print(printer, FileNameInPrintQueue, first, last, copies, landscape, Color, fit, paperKind);
                else
                {
                    double width, height;
                    PaperPoints(out width, out height);
                    drawing.WritePdf(PrintToFileName, first, last, width, height, landscape, fit);
                }
                Raise(() => OnFinishedPrintingDocument?.Invoke(FileNameInPrintQueue));
            }
            catch (Exception)
            {
                Raise(() => OnFailedPrintingDocument?.Invoke(FileNameInPrintQueue));
            }
        }

        /// <summary>The page size for a PDF: A3, A4 or Letter by PaperKind, else the given length and width, else A4.</summary>
        void PaperPoints(out double width, out double height)
        {
            switch (paperKind)
            {
                case 8: width = 842; height = 1191; return;   // A3
                case 9: width = 595; height = 842; return;    // A4
                case 1: width = 612; height = 792; return;    // Letter
            }
            if (paperLength > 0 && paperWidth > 0) { width = paperWidth * 0.072; height = paperLength * 0.072; return; }
            width = 595; height = 842;
        }

        /// <summary>Runs the event on the caller's message loop after the current call returns, as the ActiveX control does.</summary>
        static void Raise(Action raise)
        {
            SynchronizationContext context = SynchronizationContext.Current;
            if (context == null) raise();
            else context.Post(_ => raise(), null);
        }
    }
}

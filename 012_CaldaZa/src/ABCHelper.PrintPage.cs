/*
 * Prints one page per print-page event. It sets how the PDF page is rendered, gets the printable
 * and total areas and an optional transform from GetPagePrintingGeometry, then draws the rendered
 * page into the printer graphics between two watermark passes. Area frames and cut marks can be
 * drawn on top. Each call advances the position in the list of pages to print, which tells the
 * print loop whether another page follows.
 */
using System;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Drawing.Drawing2D;
using WebSupergoo.ABCpdf10;
using WebSupergoo.ABCpdf10.Objects;
using Utils;
using static CaldaZa.ITaskProc;
using System.Drawing.Text;

namespace CaldaZa
{
    partial class ABCHelper : CPrintingBase
    {
        protected void PrintPage(object sender, System.Drawing.Printing.PrintPageEventArgs ev)
        {
            LogMethodEntry();

            m_PRN_abcDoc.Rendering.AutoRotate = false;

            m_PRN_abcDoc.Rendering.BitsPerChannel = 8;
            // Uses the finer of the printer's two resolutions, never below 72; a 600×300 dpi
            // printer gives 600.
            m_PRN_abcDoc.Rendering.DotsPerInch = Math.Max(72f, Math.Max(ev.Graphics.DpiX, ev.Graphics.DpiY));
            m_PRN_abcDoc.Rendering.DrawAnnotations = (bool)loadingSettings.GetValue("PDF.DrawAnnotations");
            m_PRN_abcDoc.Rendering.ColorSpace = (m_PrintSettings.nColorMode == EPrinterColorMode.Grayscale && m_PrintSettings.bPrintAsImage) ? XRendering.ColorSpaceType.Gray : XRendering.ColorSpaceType.Rgb;
            // The page settings' Color flag sets the final color space, replacing the choice made
            // on the line above.
            if (ev.PageSettings.Color)
                m_PRN_abcDoc.Rendering.ColorSpace = XRendering.ColorSpaceType.Rgb;
            else
                m_PRN_abcDoc.Rendering.ColorSpace = XRendering.ColorSpaceType.Gray;

            InfoLog("Overprint = " + m_PrintSettings.bOverprint.ToString());
            m_PRN_abcDoc.Rendering.Overprint = m_PrintSettings.bOverprint;

            // docPageTotal holds the current page's Rotate entry, not a page count. It is the
            // first input to GetPagePrintingGeometry.
            int docPageTotal = (int)m_PRN_abcDoc.GetInfoInt(m_PRN_abcDoc.Page, "Rotate");
            Matrix localMatrix = null;
            RectangleF printableArea = new RectangleF(), totalArea = new RectangleF();
            int pageActualRotation = 0;
            // When hard margins are ignored, zero margins replace the stored printer margins for
            // both the geometry and the watermarks.
            CPageMargins hardMargins = m_PrintSettings.bIgnoreHardMargins
                ? new CPageMargins(0, 0, 0, 0)
                : new CPageMargins(m_fHardMarginXLeft, m_fHardMarginYTop, m_fHardMarginXRight, m_fHardMarginYBottom);

            InfoLog("bIgnoreHardMargins = " + m_PrintSettings.bIgnoreHardMargins.ToString()
                + ". hardMargins(l;t;r;b) = (" + hardMargins.left.ToString()
                + "; " + hardMargins.top.ToString()
                + "; " + hardMargins.right.ToString()
                + "; " + hardMargins.bottom.ToString() + ")");

            // Fills printableArea, totalArea, pageActualRotation and, when a transform is needed,
            // localMatrix. The paper alignment depends on the current page number.
            GetPagePrintingGeometry(docPageTotal,
                                    ref printableArea,
                                    ref localMatrix,
                                    ref totalArea,
                                    ref pageActualRotation,
                                    this.m_PrintSettings,
                                    this,
                                    m_PrintersAbilities,
                                    hardMargins,
                                    GetPaperAlign(m_PRN_nActualPageNum));

            Graphics gr = ev.Graphics;

            gr.PageUnit = GraphicsUnit.Display;
            Matrix previousGrahicsTransform = null;
            // The old transform is kept so it can be restored after the page is drawn. The local
            // matrix can be disposed once its values are multiplied in.
            if (localMatrix != null)
            {
                previousGrahicsTransform = gr.Transform;
                gr.MultiplyTransform(localMatrix);

                localMatrix.Dispose();
                localMatrix = null;
            }

            // The first watermark pass runs before clipping, so it can reach totalArea. The second
            // pass, with true, comes after the page content.
            DrawInPrintWatermarks(gr, m_PRN_nActualPageNum, m_PRN_abcDoc.PageCount, m_sSrcFilePath, m_PrintSettings.printInWatermarks, totalArea, m_MacrosWrapper0, hardMargins, false, m_logFilepath);
            gr.SetClip(printableArea);

            // Print-as-image renders a PNG bitmap; otherwise an EMF keeps vector content. Either
            // image is stretched to printableArea. A null stream leaves the page blank, but the
            // page is still counted.
            using (MemoryStream stream = DOCPage2GDIStream(m_PrintSettings.bPrintAsImage ? "png" : "emf"))
            {
                if (stream != null)
                {
                    if (m_PrintSettings.bPrintAsImage)   // for bAndW and Color
                    {
                        CBitmapObject bmpObj = new CBitmapObject(stream);
                        if (bmpObj != null)
                        {
                            using (Bitmap bmp = bmpObj.GetImage())
                            {
                                if (bmp != null)
                                    gr.DrawImage(bmp, printableArea);
                            }
                            bmpObj.Dispose();
                            bmpObj = null;
                        }
                    }
                    else    // for "color as metafile"
                    {// only for Metafile
                        CMetaFileObject emfObj = new CMetaFileObject(stream);
                        if (emfObj != null)
                        {
                            using (Metafile emf = emfObj.GetImage())
                            {
                                if (emf != null)
                                    gr.DrawImage(emf, printableArea);
                            }
                            emfObj.Dispose();
                            emfObj = null;
                        }
                    }
                }
            }
            gr.ResetClip();
            DrawInPrintWatermarks(gr, m_PRN_nActualPageNum, m_PRN_abcDoc.PageCount, m_sSrcFilePath, m_PrintSettings.printInWatermarks, totalArea, m_MacrosWrapper0, hardMargins, true, m_logFilepath);

            // Blue frames the printable area and red frames the total area.
            if (m_PrintSettings.bDisplayPrintArea)
            {
                gr.DrawRectangle(new Pen(Color.Blue), printableArea.X, printableArea.Y, printableArea.Width, printableArea.Height);
                gr.DrawRectangle(new Pen(Color.Red), totalArea.X, totalArea.Y, totalArea.Width, totalArea.Height);
            }

            if (m_PrintSettings.bPrintCutMarks)
            {
                DrawCutMarks(gr, new Pen(Color.Black), printableArea, m_PrintSettings.nCutMarksOffset);
            }

            // Restores the Graphics to its state before this page's local matrix.
            if (previousGrahicsTransform != null)
            {
                gr.Transform = previousGrahicsTransform;
                previousGrahicsTransform.Dispose();
                previousGrahicsTransform = null;
            }
            // Progress counts every copy, so three pages with nCopies 2 end at 6.
            m_PRN_nProcessedPagesCounter += m_PrintSettings.nCopies; // increase PRN progress counter according to number of copies
            m_PRN_nActualPagesListPos++;
            // With three pages in the list, the third call moves the position to 3 and printing
            // ends.
            ev.HasMorePages = m_PRN_nActualPagesListPos < m_PRNpagesList.Count;

            // Resets the default page color flag to the saved value after every page.
            ev.PageSettings.PrinterSettings.DefaultPageSettings.Color = m_DefaultPageSettingsColor;
        }
    }
}

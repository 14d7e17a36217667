/*
 * Shrinks the inline shapes of a Word document, reached through a late-bound dynamic object, so
 * each fits inside the page's printable area with its aspect ratio kept; failures are logged and
 * reported as false.
 */
using System;
using System.Windows;
using System.Drawing;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.ServiceProcess;
using System.Xml.Serialization;
using System.Windows.Controls;
using EO.Pdf;
using Microsoft.Win32;

namespace CaldaZa {
    partial class WordHelper : CPrintingBase {
      
        private bool DownscaleShapesToPageSize(dynamic wordDoc)
        {
            LogMethodEntry();
            try
            {
                // Printable area is the page size minus both margins on each axis, in the
                // document's own units.
                SizeF printArea = new SizeF(wordDoc.PageSetup.PageWidth - wordDoc.PageSetup.LeftMargin - wordDoc.PageSetup.RightMargin,
                                            wordDoc.PageSetup.PageHeight - wordDoc.PageSetup.TopMargin - wordDoc.PageSetup.BottomMargin);
                foreach (dynamic shape in wordDoc.InlineShapes)
                {
                    // A scale of 0 means the shape already fits and is left untouched.
                    double dScale = 0;
                    double dNewWidth = 0;
                    double dNewHeight = 0;
                    // scale factor needed to fit width
                    if (shape.Width > printArea.Width)
                    {
                        dScale = shape.Width / printArea.Width;
                    }
                    // scale factor needed to fit height, the larger factor wins
                    if (shape.Height > printArea.Height)
                    {
                        // Example: with a 450 by 650 area, a 900 by 1950 shape needs 2 for width
                        // and 3 for height, so 3 wins and it becomes 300 by 650.
                        dScale = Math.Max(dScale, shape.Height / printArea.Height);
                    }
                    // shrink both sides by the same factor to preserve image aspect
                    if (dScale > 1)
                    {
                        dNewWidth = shape.Width / dScale;
                        dNewHeight = shape.Height / dScale;
                        shape.Width = dNewWidth;
                        shape.Height = dNewHeight;
                    }

                } // foreach (dynamic shape in wordDoc.InlineShapes)
                return true;
            } catch (Exception ex)
            {
                // An exception stops the loop, so shapes before the failing one stay resized even
                // though false is returned.
                LogException(ex);
            }
            return false;
        }
    }
}

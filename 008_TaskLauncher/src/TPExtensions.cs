using System;
using System.Collections.Generic;
using System.Drawing;

using CaldaZa;
using TaskProcessor.Communicator;
using Utils;

namespace TaskLauncher
{
    /// <summary> The client's settings (Tp_*) turned into the engine's data (ITaskProc.C*). </summary>
    internal static class TPExtensions
    {
        /// <summary>
        /// The engine's watermark of a client watermark; prepare is called by the engine for an image watermark before
        /// it is put on the page.
        /// </summary>
        internal static ITaskProc.CPerPageWatermark To_CPerPageWatermark(this Tp_WatermarkBase w, Func<ITaskProc.CImageFileOnPageWatermarkBase, MacrosWrapper, bool> prepare)
        {
            ITaskProc.CPerPageWatermark pw;
            switch (w)
            {
                case Tp_TextWatermark t:
                    pw = new ITaskProc.CTextOnPageWatermark
                    {
                        sTemplate = t.template,
                        sFontName = t.font.family,
                        lFont = new CLogFont { sFaceName = t.font.family, nWeight = t.font.IsBold ? CLogFont.FontWeight.FW_BOLD : CLogFont.FontWeight.FW_NORMAL, nFlags = t.font.italic ? CLogFont.FontFlags.PDFFONT_ITALIC : CLogFont.FontFlags.None },
                        fontSize = t.font.size,
                        fontSizeUnit = (ITaskProc.EUnitMeasure)(int)t.font.sizeUnit,
                        fontColor = t.font.color.ToSystemDrawingColor(),
                        backColor = t.backgroundColor.ToSystemDrawingColor(),
                        underline = t.font.underline,
                        sURL = t.url.IsNullOrEmpty() ? null : t.url,
                    };
                    ((ITaskProc.CTextOnPageWatermark)pw).margins.Assign(t.margins);
                    break;
                case Tp_ImageWatermark i:
                    var iw = new ITaskProc.CImageFileOnPageWatermark
                    {
                        sImageFilePath = i.imagePath,
                        embedImage = i.embedImage,
                        embeddedImageData = i.embeddedImageData,
                        setOpacity = i.setOpacity,
                        opacity = i.opacity,
                        PrepareWatermark = prepare,
                    };
                    if (i.imageSizePercent > 0 || i.imageSizePercent == -1)   // -1: as is (the engine's default: 10 % of the page)
                        iw.imageSizePercentOfPageSize = i.imageSizePercent;
                    pw = iw;
                    break;
                case Tp_BarcodeWatermark b:
                    pw = new ITaskProc.CBarcodeOnPageWatermark
                    {
                        imageSizePercentOfPageSize = b.imageSizePercent,
                        bcGenData = new ITaskProc.CBarcodeGenData
                        {
                            sContents = b.contents,
                            fmt = (ITaskProc.EBarcodeFormat)(int)b.format,
                            width = b.width,
                            height = b.height,
                            margin = b.margin,
                            bPureBarcode = b.pureBarcode,
                            bGS1Format = b.GS1Format,
                            fontSize = b.font.size,
                            sFontName = b.font.family,
                            fontStyle = (b.font.IsBold ? FontStyle.Bold : 0) | (b.font.italic ? FontStyle.Italic : 0) | (b.font.underline ? FontStyle.Underline : 0),
                            clrForeground = b.font.color.ToSystemDrawingColor(),
                            clrBackground = b.backgroundColor.ToSystemDrawingColor(),
                        },
                    };
                    break;
                default:
                    throw new NotSupportedException(w.GetType().Name);
            }
            pw.sPageRange = w.pageRange;
            pw.nPageRangeSelection = (ITaskProc.EPageRangeSelection)(int)w.pageRangeSelection;
            pw.nHorPosition = (ITaskProc.EHAlign)(int)w.horPos;
            pw.nVertPosition = (ITaskProc.EVAlign)(int)w.verPos;
            pw.horOffset = w.horOffset;
            pw.verOffset = w.verOffset;
            pw.nRotAngleGrad = w.rotationAngle;
            pw.bZOrderForeground = w.zOrderForeground;
            return pw;
        }

        /// <summary> The engine's crop of a client crop: by margins, or to a rectangle; lengths in points unless in percent. </summary>
        internal static ITaskProc.CPerPageAction To_CPageCrop(this Tp_CropSizeto c)
        {
            var units = c.units == Measurement.Unit.Percent ? c.units : Measurement.Unit.Point;
            decimal U(decimal v) => Measurement.Convert(c.dpi, c.units, v, units);
            ITaskProc.CPerPageAction a = c.marginsMode
                ? (ITaskProc.CPerPageAction)new ITaskProc.CPageCropMargins { units = (ITaskProc.EUnitMeasure)(int)units, left = U(c.left), top = U(c.top), right = U(c.right), bottom = U(c.bottom) }
                : new ITaskProc.CPageCanvasRectangle { units = (ITaskProc.EUnitMeasure)(int)units, rect = new RectangleF((float)U(c.left), (float)U(c.top), (float)U(c.width), (float)U(c.height)) };
            a.sPageRange = c.pageRange;
            a.tpobj = c;
            return a;
        }

        /// <summary> Puts the sheet layout of the client into ps.PagesCollage. </summary>
        internal static void To_CPagesCollage(this Tp_PagesCollage pc, ITaskProc.CPrintSettings ps)
        {
            ps.PagesCollage.nHorPagesOnTheSheet = pc.horPages;
            ps.PagesCollage.nVerPagesOnTheSheet = pc.verPages;
            ps.PagesCollage.horSpace = pc.horSpace;
            ps.PagesCollage.verSpace = pc.verSpace;
            ps.PagesCollage.bDrawFrameRect = pc.drawFrame;
            ps.PagesCollage.pageOrder = pc.pageOrder;
            ps.PagesCollage.tp = pc;
        }

        /// <summary> Authentication of the client's mailbox settings as the engine's IMAP/POP3 helpers take it. </summary>
        internal static ITaskProc.EImapAuthentication ToImapAuth(this Authentication a)
        {
            return a == Authentication.None ? ITaskProc.EImapAuthentication.None
                : a == Authentication.OAuth20 ? ITaskProc.EImapAuthentication.OAuth20 : ITaskProc.EImapAuthentication.Login;
        }

        /// <summary> Authentication of the client's SMTP settings as the engine's SMTP helper takes it. </summary>
        internal static ITaskProc.ESmtpAuthentication ToSmtpAuth(this Authentication a)
        {
            return a == Authentication.None ? ITaskProc.ESmtpAuthentication.None
                : a == Authentication.OAuth20 ? ITaskProc.ESmtpAuthentication.OAuth20 : ITaskProc.ESmtpAuthentication.Login;
        }

        /// <summary> The list as a set; an empty set for null. </summary>
        internal static HashSet<string> ToHashSetDefaulted(this List<string> list)
        {
            return list == null ? new HashSet<string>() : new HashSet<string>(list);
        }

        /// <summary> Adds the items to the set; a null list adds nothing. </summary>
        internal static void UnionWithCheckNull(this HashSet<string> set, IEnumerable<string> items)
        {
            if (items != null)
                set.UnionWith(items);
        }
    }
}

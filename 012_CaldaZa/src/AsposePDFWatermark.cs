/*
 * Places text, image or barcode watermarks on one Aspose PDF page. DoPageWatermark first converts
 * the action's width and offsets into PDF points for the page's rotation. It then asks
 * CreateTextObjects or CreateImageObjects for a list of CPageObject wrappers; a barcode is saved
 * as a temporary PNG and sent down the image path. It stacks the objects as lines, rotates each
 * one, and shifts the group so no box lies at negative coordinates. Finally it measures the
 * group's bounding box and aligns it on the rotated page. Text goes onto the page through one
 * shared TextBuilder, while image stamps are added only in the final pass.
 * AddTextFragmentWatermarkForCollage is a separate helper that returns one positioned fragment
 * without placing it on a page.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Aspose.Pdf;
using Aspose.Pdf.Annotations;
using Aspose.Pdf.Text;
using static CaldaZa.ITaskProc;
using GPInterfaceNET;
using Utils;
using Color = System.Drawing.Color;
using Font = System.Drawing.Font;
using Rectangle = Aspose.Pdf.Rectangle;
using Position = Aspose.Pdf.Text.Position;

namespace CaldaZa
{
    /// <summary>
    /// All members are static apart from the nested wrapper, so no state survives between calls.
    /// </summary>
    class AsposePDFWatermark
    {
        /// <summary>
        /// Wraps a TextFragment or an ImageStamp together with its page. Each constructor sets only
        /// one of the two, and every accessor checks the text first, then the image.
        /// </summary>
        public class CPageObject
        {
            
            public CPageObject(TextFragment tf, Aspose.Pdf.Page pg)
            {
                m_TextFragment = tf;
                m_pdfPage = pg;
            }

            /// <summary>
            /// For a stamp, both boxes start equal to its indent plus its size. The unrotated box
            /// is the source that SetRotation transforms, and the rotated box is what GetRectangle
            /// and GetPosition report.
            /// </summary>
            public CPageObject(ImageStamp stmp, Aspose.Pdf.Page pg)
            {
                m_ImageStamp = stmp;
                m_pdfPage = pg;
                rctRotated_ImageStamnp = new Rectangle(m_ImageStamp.XIndent, m_ImageStamp.YIndent, m_ImageStamp.XIndent + m_ImageStamp.Width, m_ImageStamp.YIndent + m_ImageStamp.Height, true);
                rctWORotation_ImageStamnp = new Rectangle(m_ImageStamp.XIndent, m_ImageStamp.YIndent, m_ImageStamp.XIndent + m_ImageStamp.Width, m_ImageStamp.YIndent + m_ImageStamp.Height, true);
            }

            /// <summary>
            /// Callers tell the two kinds apart by casting the result with "as".
            /// </summary>
            public object GetObject()
            {
                if (m_TextFragment != null) return m_TextFragment;
                if (m_ImageStamp != null) return m_ImageStamp;
                return null;
            }

            public Aspose.Pdf.Page GetPage()
            {
                return m_pdfPage;
            }

            /// <summary>
            /// Reports the angle in the opposite sense to Aspose's; a fragment rotated 30 reports
            /// 330. An empty wrapper reports 360, which SetRotation treats as no rotation.
            /// </summary>
            public double GetRotation()
            {
                if (m_TextFragment != null) return 360 - m_TextFragment.TextState.Rotation;
                if (m_ImageStamp != null) return 360 - m_ImageStamp.RotateAngle;
                return 360;
            }

            /// <summary>
            /// Returns the plain rotation matrix [cos, sin, -sin, cos] with no translation. The
            /// angle passes through decimal because Gradus2Radian takes one.
            /// </summary>
            Matrix GetRotationMatrix(double angleGrad)
            {
                double radian = (double)Common.Gradus2Radian((decimal)angleGrad);

                double cosAngle = Math.Cos(radian);
                double sinAngle = Math.Sin(radian);
                return new Matrix(cosAngle, sinAngle, -sinAngle, cosAngle, 0, 0);
            }


            /// <summary>
            /// Takes the angle in the same sense as GetRotation, so SetRotation(90) stores 270 in
            /// Aspose. For a stamp, the unrotated box is rotated about the origin. The new box can
            /// therefore reach negative coordinates, which DoPageWatermark later shifts away.
            /// </summary>
            public void SetRotation(double rot)
            {                
                // 0 and 360 leave the object and both boxes as they were.
                if (rot == 0 || rot == 360) return;

                rot =  360 - rot;
                if (m_TextFragment != null) m_TextFragment.TextState.Rotation = rot;
                if (m_ImageStamp != null)
                {
                    m_ImageStamp.RotateAngle = rot;
                    var matrix = GetRotationMatrix(m_ImageStamp.RotateAngle);
                    rctRotated_ImageStamnp = matrix.Transform(rctWORotation_ImageStamnp);
                }

            }

            /// <summary>
            /// A fragment whose Page is set, or a call with no builder, returns the fragment's own
            /// Rectangle. Otherwise the fragment is measured by appending a transparent clone
            /// through tb, so each such call adds another invisible fragment to the page.
            /// </summary>
            public Rectangle GetRectangle(TextBuilder tb)
            {
                if (m_TextFragment != null)
                {
                    if (m_TextFragment.Page != null || tb == null) return m_TextFragment.Rectangle;

                    TextFragment tfMeasure = (TextFragment)m_TextFragment.CloneWithSegments();
                    tfMeasure.TextState.ForegroundColor = Aspose.Pdf.Color.Transparent;
                    tfMeasure.TextState.BackgroundColor = Aspose.Pdf.Color.Transparent;

                    double Xsave = tfMeasure.Position.XIndent;
                    // Moves the clone left by its own width; the original X is kept to put back
                    // into the result.
                    tfMeasure.Position.XIndent = -tfMeasure.Rectangle.Width;

                    tb.AppendText(tfMeasure);

                    var rctRet = tfMeasure.Rectangle;
                    // Only LLX is restored, so the box has the clone's measured size but starts at
                    // the fragment's own X.
                    rctRet.LLX = Xsave;

                    return rctRet;
                }
                if (m_ImageStamp != null) return rctRotated_ImageStamnp;
                return null;
            }

            /// <summary>
            /// For a stamp, returns the lower-left corner of the rotated box rather than the
            /// stamp's indent, so position values round-trip through SetPosition.
            /// </summary>
            public Position GetPosition()
            {
                if (m_TextFragment != null) return m_TextFragment.Position;
                if (m_ImageStamp != null)
                {
                    return new Position(rctRotated_ImageStamnp.LLX, rctRotated_ImageStamnp.LLY);
                }
                return null;
            }
            /// <summary>
            /// Text simply takes the new Position. A stamp gets its indent set to the point, and
            /// its unrotated box is rebuilt there. Its rotated box keeps its current width and
            /// height but moves its lower-left corner to the same point. Afterwards GetPosition
            /// returns posRotated exactly.
            /// </summary>
            public void SetPosition(Position posRotated)
            {
                if (m_TextFragment != null) m_TextFragment.Position = posRotated;
                if (m_ImageStamp != null)
                {
                    var xIndent = posRotated.XIndent;
                    var yIndent = posRotated.YIndent;

                    m_ImageStamp.XIndent = posRotated.XIndent;
                    m_ImageStamp.YIndent = posRotated.YIndent;

                    rctWORotation_ImageStamnp.LLX = m_ImageStamp.XIndent;
                    rctWORotation_ImageStamnp.LLY = m_ImageStamp.YIndent;
                    rctWORotation_ImageStamnp.URX = rctWORotation_ImageStamnp.LLX + m_ImageStamp.Width;
                    rctWORotation_ImageStamnp.URY = rctWORotation_ImageStamnp.LLY + m_ImageStamp.Height;

                    // Size is read before the corner moves so that the move does not change the
                    // box's extent.
                    double width = rctRotated_ImageStamnp.Width;
                    double height = rctRotated_ImageStamnp.Height;

                    rctRotated_ImageStamnp.LLX = xIndent;
                    rctRotated_ImageStamnp.LLY = yIndent;
                    rctRotated_ImageStamnp.URX = rctRotated_ImageStamnp.LLX + width;
                    rctRotated_ImageStamnp.URY = rctRotated_ImageStamnp.LLY + height;
                    
                }
            }
            
            /// <summary>
            /// Stamp box after rotation; the stacking, shifting and alignment steps in
            /// DoPageWatermark all work on this box.
            /// </summary>
            Rectangle rctRotated_ImageStamnp;
            /// <summary>
            /// Stamp box at its indent with its plain width and height.
            /// </summary>
            Rectangle rctWORotation_ImageStamnp;
            Aspose.Pdf.Page m_pdfPage = null;
            TextFragment m_TextFragment = null;
            ImageStamp m_ImageStamp = null;
        }




        /// <summary>
        /// Returns null when no font fits the thumbnail area or the rendered template is empty. The
        /// fragment is aligned inside rect but not added to any page. Example: with rect.Left 10,
        /// Width 200 and text 50 wide, Center gives X 85. Right with border 2 gives 10 + 150 - 4 =
        /// 156. An alignment value not matched by the switches leaves that coordinate at 0.
        /// </summary>
        static public TextFragment AddTextFragmentWatermarkForCollage(CTextOnPageWatermarkBase printTextWatermark, float leftMargin, float topMargin, float thmbPageWidth, float thmbPageHeight,
                int nSrcFilePageNumber, int nPDFPagesCount, Utils.MacrosWrapper mw,
                Color fontColor, int borderWeight, RectangleF rect,
                string sSrcFilePath, string sOutFileExt)
        {
            Font font = Common.GetPNFont(printTextWatermark, new RectangleF(leftMargin, topMargin, thmbPageWidth, thmbPageHeight));
            if (null == font) return null;

            PathGeneratorInfo pgi = new PathGeneratorInfo(ExistingFileActions.Overwrite, sSrcFilePath, sOutFileExt, nSrcFilePageNumber, "", nPDFPagesCount, "", "");
            string text = Common.RenderWatermarkString(printTextWatermark.sTemplate, pgi, null, mw);
            if (string.IsNullOrEmpty(text)) return null;

            TextFragment tf = new TextFragment(text);

            tf.Position = new Position(0, 0);
            tf.TextState.FontSize = font.Size;
            tf.TextState.Font = FontRepository.FindFont(font.Name);
            tf.TextState.ForegroundColor = Aspose.Pdf.Color.FromRgb(fontColor);

            // Size is read after the font and size are set, so alignment uses the final text
            // extent.
            double width = tf.Rectangle.Width;
            double height = tf.Rectangle.Height;

            double Xcoord = 0;
            double Ycoord = 0;
            switch (printTextWatermark.nHorPosition)
            {
                case EHAlign.Left: Xcoord = rect.Left + borderWeight; break;
                case EHAlign.Center: Xcoord = rect.Left + (rect.Width - width) / 2; break;
                case EHAlign.Right: Xcoord = rect.Left + (rect.Width - width) - 2 * borderWeight; break;
            }
            switch (printTextWatermark.nVertPosition)
            {
                // Top subtracts both text height and border from the rect's upper edge, while
                // Bottom sits directly on rect.Y.
                case EVAlign.Top: Ycoord = rect.Y + rect.Height - height - borderWeight; break;
                case EVAlign.Center: Ycoord = rect.Y + (rect.Height - height) / 2; break;
                case EVAlign.Bottom: Ycoord = rect.Y; break;
            }

            tf.Position = new Position(Xcoord, Ycoord);
            return tf;
        }
        /// <summary>
        /// A null page or action gives InvalidParameter. Failures of the object builders return
        /// their code unless they are ignored below. An empty object list returns Success and
        /// changes nothing.
        /// </summary>
        static public Utils.RC DoPageWatermark(Aspose.Pdf.Page pdfPage, CPerPageWatermark action, CDataCallback cbData, Utils.MacrosWrapper mw, int nActualPage,
                                                string sLogFilePath, string sSrcFilePath, string sOutFileExt, int nSrcPagesQty, string sHelperFolder)
        {
            Logging.SpannedMsgToLog(sLogFilePath, "AsposePDFWatermark.DoPageWatermark() entry point");
            if (pdfPage == null || action == null)
            {
                Logging.SpannedMsgToLog(sLogFilePath, "AsposePDFWatermark.DoPageWatermark() failed");
                return Utils.RC.InvalidParameter;
            }


            PathGeneratorInfo pgi = new PathGeneratorInfo(ExistingFileActions.Overwrite, sSrcFilePath, sOutFileExt, nActualPage, "", nSrcPagesQty, "", "");
            decimal pgWidth = AsposeCommon.GetPageWidth(pdfPage);
            decimal pgHeight = AsposeCommon.GetPageHeight(pdfPage);
            // Only a positive width overrides the page width. Percents scale it, so 50 on a
            // 600-point page gives 300. Length units replace it outright, and the height is never
            // changed.
            if (action.width > 0)
            {
                switch (action.offsetSizeUnit)
                {
                    case EUnitMeasure.percents: pgWidth = pgWidth * action.width / 100; break;
                    case EUnitMeasure.centimeter: pgWidth = Common.CM2PDF(action.width); break;
                    case EUnitMeasure.millimeters: pgWidth = Common.MM2PDF(action.width); break;
                    case EUnitMeasure.inches: pgWidth = Common.Inches2PDF(action.width); break;
                }
            }
            // StampAlignCalculator maps the requested alignment into the frame of the rotated
            // page; its hor and vert are used for the final alignment.
            float rot = AsposeCommon.Enum2RotAngle(pdfPage.Rotate);
            decimal rad = Common.Gradus2Radian((decimal)rot);
            StampAlignCalculator sac = new StampAlignCalculator(action.nHorPosition, action.nVertPosition, (int)Math.Round(rot));

            // Clockwise keeps the angle, and the other direction uses 360 minus it; the page
            // rotation is then subtracted and the result normalised. Counter-clockwise 30 on a
            // page rotated 90 gives 330 - 90 = 240.
            int rotAngleGradInTotal = Common.AngleTo360((action.rotDirection == ERotationDirection.Clockwise ? action.nRotAngleGrad : (360 - action.nRotAngleGrad)) - (int)Math.Round(rot));
            AsposeCommon.GetRotationMatrix(rotAngleGradInTotal);

            // Page size as seen after rotation. At 0 it is unchanged, and at 90 cos is 0 and sin
            // is 1, so the width becomes pgHeight and the height becomes pgWidth.
            decimal pgWidthRotated = (decimal)Math.Abs((double)pgWidth * Math.Cos((double)rad) + (double)pgHeight * Math.Sin((double)rad));
            decimal pgHeightRotated = (decimal)Math.Abs((double)pgWidth * Math.Sin((double)rad) + (double)pgHeight * Math.Cos((double)rad));

            // Page origin, added to every final position.
            PointF leftUpPhysCoordOfPage = AsposeCommon.GetPagePosition(pdfPage);
            decimal dxRotated = 0;
            decimal dyRotated = 0;
            // Swaps and negates the user's offsets so they follow the page as viewed. Rotation 0,
            // or any unlisted angle, uses the horizontal offset as given and negates the vertical
            // one.
            switch ((int)rot)
            {
                case 90: { dxRotated = +action.verOffset; dyRotated = action.horOffset; } break;
                case 180: { dxRotated = -action.horOffset; dyRotated = action.verOffset; } break;
                case 270: { dxRotated = -action.verOffset; dyRotated = -action.horOffset; } break;
                default: { dxRotated = +action.horOffset; dyRotated = -action.verOffset; } break;
            }
            decimal dxRotatedPDFPoints = dxRotated;
            decimal dyRotatedPDFPoints = dyRotated;

            // Percent offsets are relative to the rotated page size, so 10 horizontally on a
            // 600-wide view is 60 points. Units not listed are taken as points already.
            switch (action.offsetSizeUnit)
            {
                case EUnitMeasure.percents:
                    {
                        dxRotatedPDFPoints = pgWidthRotated * dxRotated / 100;
                        dyRotatedPDFPoints = pgHeightRotated * dyRotated / 100;
                    }
                    break;
                case EUnitMeasure.centimeter:
                    {
                        dxRotatedPDFPoints = Common.CM2PDF(dxRotated);
                        dyRotatedPDFPoints = Common.CM2PDF(dyRotated);
                    }
                    break;
                case EUnitMeasure.millimeters:
                    {
                        dxRotatedPDFPoints = Common.MM2PDF(dxRotated);
                        dyRotatedPDFPoints = Common.MM2PDF(dyRotated);
                    }
                    break;
                case EUnitMeasure.inches:
                    {
                        dxRotatedPDFPoints = Common.Inches2PDF(dxRotated);
                        dyRotatedPDFPoints = Common.Inches2PDF(dyRotated);
                    }
                    break;
            }
            RC rc = RC.Success;
            List<CPageObject> newObjects = null;
            // An unknown action type yields InternalProgramError.
            if (action is CTextOnPageWatermark)
            {
                rc = CreateTextObjects(pdfPage, (CTextOnPageWatermark)action, mw, pgi, pgWidth, pgHeight, out newObjects, rotAngleGradInTotal, sLogFilePath);
            }
            else if (action is CImageFileOnPageWatermark)
            {
                rc = CreateImageObjects(pdfPage, (CImageFileOnPageWatermark)action, mw, pgi, pgWidth, pgHeight, out newObjects, rotAngleGradInTotal, sLogFilePath);
            }
            else if (action is CBarcodeOnPageWatermark)
            {
                // The barcode bitmap is saved as a PNG under a unique name in the helper folder.
                // An image action copying its range, size, opacity, alignment, offsets, rotation
                // and z-order is then built, so it is placed exactly like an image file.
                Bitmap bmp = null;
                rc = Barcoder.Encode(((CBarcodeOnPageWatermark)action).bcGenData, sLogFilePath, ref bmp, pgWidth, pgHeight,
                    ((CBarcodeOnPageWatermark)action).imageSizePercentOfPageSize, mw, pgi, EUnitMeasure.points72);
                if (RC.Success == rc)
                {
                    string tmpFilePath = sHelperFolder.GetUniqueFilepath("barcode", "png");
                    bmp.Save(tmpFilePath, ImageFormat.Png);
                    CImageFileOnPageWatermark action2 = new CImageFileOnPageWatermark(null)
                    {
                        sImageFilePath = tmpFilePath,

                        sPageRange = ((CBarcodeOnPageWatermark)action).sPageRange,
                        nPageRangeSelection = ((CBarcodeOnPageWatermark)action).nPageRangeSelection,

                        imageSizePercentOfPageSize = ((CBarcodeOnPageWatermark)action).imageSizePercentOfPageSize,

                        setOpacity = ((CBarcodeOnPageWatermark)action).setOpacity,
                        opacity = ((CBarcodeOnPageWatermark)action).opacity,

                        nHorPosition = ((CBarcodeOnPageWatermark)action).nHorPosition,
                        nVertPosition = ((CBarcodeOnPageWatermark)action).nVertPosition,

                        verOffset = ((CBarcodeOnPageWatermark)action).verOffset,
                        horOffset = ((CBarcodeOnPageWatermark)action).horOffset,
                        offsetSizeUnit = ((CBarcodeOnPageWatermark)action).offsetSizeUnit,

                        nRotAngleGrad = ((CBarcodeOnPageWatermark)action).nRotAngleGrad,
                        rotDirection = ((CBarcodeOnPageWatermark)action).rotDirection,

                        bZOrderForeground = ((CBarcodeOnPageWatermark)action).bZOrderForeground
                    };
                    rc = CreateImageObjects(pdfPage, action2, mw, pgi, pgWidth, pgHeight, out newObjects, rotAngleGradInTotal, sLogFilePath);
                }
            }
            else rc = RC.InternalProgramError;
            // BarcodeTooLargeForTheGiven_PointSize counts as success with nothing placed. When
            // bIgnoreAnyError is set, any other failure is logged as a warning and also becomes
            // success.
            if (RC.Success != rc)
            {
                if (RC.BarcodeTooLargeForTheGiven_PointSize == rc)
                {
                    return Utils.RC.Success;
                }
                if (action.bIgnoreAnyError)
                {
                    Logging.WarningMsgToLog(sLogFilePath, "Watermark error was ignored");
                    return Utils.RC.Success;
                }
                return rc;
            }
            if (null == newObjects || newObjects.Count == 0) return RC.Success;

            // Line height starts at the action's font size and grows to the tallest object.
            // Measuring text here appends measuring copies through tb.
            decimal fontSizePoints = Common.GetFontSize(action, pgWidth, pgHeight);

            int newObjectsCount = newObjects.Count;
            TextBuilder tb = new TextBuilder(pdfPage);

            foreach (CPageObject obj in newObjects)
            {
                var rect = obj?.GetRectangle(tb);
                fontSizePoints = Math.Max(fontSizePoints, (decimal)rect?.Height);
            }

            // Spacing applies only to text-based actions, as a percentage of line height: 12
            // points at 50 gives 6.
            decimal lineSpacingPoints = 0;
            {
                CTextOnPageWatermarkBase action_PageTextStampExt = action as CTextOnPageWatermarkBase;
                if (action_PageTextStampExt != null) lineSpacingPoints = fontSizePoints * action_PageTextStampExt.lineSpacing / 100;
            }

            // Height of the whole stack; three lines at 12 plus 6 give 54.
            decimal TextBlockHeight = ((fontSizePoints + lineSpacingPoints) * newObjectsCount);

            // The index is 1-based, so with 18-point lines and a 54-point block the first object
            // gets Y 36 and the last gets 0. The first object therefore ends up on top.
            for (int i = 1; i <= newObjectsCount; ++i)
            {
                CPageObject obj = newObjects[i - 1];
                if (obj != null)
                {
                    double width_ = 0;
                    object o = obj.GetObject();
                    var tf = o as TextFragment;
                    if (tf != null)
                    {
                        width_ = tf.TextState.Font.MeasureString(tf.Text, tf.TextState.FontSize);
                    }
                    else if (o is ImageStamp) width_ = obj.GetRectangle(tb).Width;

                    Rectangle rctText = new Rectangle(0, 0, width_, (double)fontSizePoints, true);

                    decimal Ycoord = (fontSizePoints + lineSpacingPoints) * i;
                    Position tp = new Position(-rctText.LLX, (double)TextBlockHeight - (double)Ycoord);

                    // Rotation comes before positioning, so a stamp's rotated box lands with its
                    // lower-left corner at tp. Text is appended now, stamps wait for the final
                    // loop, and any other object kind aborts with InternalProgramError.
                    obj.SetRotation(rotAngleGradInTotal);
                    obj.SetPosition(tp);
                    
                    o = (object)obj.GetObject();
                    TextFragment tfToAppend = o as TextFragment;
                    if (tfToAppend != null)
                    {
                        tb.AppendText(tfToAppend);
                        continue;
                    }
                    if (o is ImageStamp) continue;
                    return RC.InternalProgramError;
                }
            }
            // Finds how far rotated boxes reach below or left of the origin, then shifts every
            // object by that amount. A box at LLX -40 moves all objects 40 to the right, so the
            // group starts at non-negative coordinates.
            double xMin = 0, yMin = 0;
            foreach (CPageObject obj in newObjects)
            {
                Rectangle rct1 = obj.GetRectangle(tb);
                if (rct1.LLX < 0) xMin = Math.Min(xMin, rct1.LLX);
                if (rct1.LLY < 0) yMin = Math.Min(yMin, rct1.LLY);
            }
            foreach (CPageObject obj in newObjects)
            {
                var pos = obj.GetPosition();
                obj.SetPosition(new Position(pos.XIndent - xMin, pos.YIndent - yMin));
            }
            // Bounding box of the whole group, seeded from the first object and widened by the
            // rest; its size drives alignment.
            Rectangle rct = newObjects[0].GetRectangle(tb);
            decimal xMinTotal = (decimal)rct.LLX;
            decimal xMaxTotal = (decimal)(rct.LLX + rct.Width);
            decimal yMinTotal = (decimal)rct.LLY;
            decimal yMaxTotal = (decimal)(rct.LLY + rct.Height);

            for (int i = 1; i < newObjects.Count; ++i)
            {
                Rectangle rct1 = newObjects[i].GetRectangle(tb);
                xMinTotal = Math.Min(xMinTotal, (decimal)rct1.LLX);
                xMaxTotal = Math.Max(xMaxTotal, (decimal)(rct1.LLX + rct1.Width));
                yMinTotal = Math.Min(yMinTotal, (decimal)rct1.LLY);
                yMaxTotal = Math.Max(yMaxTotal, (decimal)(rct1.LLY + rct1.Height));
            }

            decimal stampWidth = xMaxTotal - xMinTotal;
            decimal stampHeight = yMaxTotal - yMinTotal;

            double xOffsetPhys = 0;
            double yOffsetPhys = 0;

            // Aligns against the rotated page size, and Bottom and Left keep 0. An 842-high view
            // with a 100-high stamp gives 742 for Top and 371 for Center.
            switch (sac.vert)
            {
                case EVAlign.Center: yOffsetPhys = (double)(pgHeightRotated - stampHeight) / 2; break;
                case EVAlign.Top: yOffsetPhys = (double)(pgHeightRotated - stampHeight); break;
            }
            switch (sac.hor)
            {
                case EHAlign.Center: xOffsetPhys = (double)(pgWidthRotated - stampWidth) / 2; break;
                case EHAlign.Right: xOffsetPhys = (double)(pgWidthRotated - stampWidth); break;
            }
            // Each object is moved by the alignment, the converted offset and the page origin.
            for (int i = 0; i < newObjectsCount; ++i)
            {
                CPageObject obj = newObjects[i];
                Position pos = obj.GetPosition();

                double pdfX = xOffsetPhys + (double)dxRotatedPDFPoints + leftUpPhysCoordOfPage.X;
                double pdfY = yOffsetPhys + (double)dyRotatedPDFPoints + leftUpPhysCoordOfPage.Y;

                obj.SetPosition(new Position(pos.XIndent + pdfX, pos.YIndent + pdfY));

                ImageStamp imageStamp;
                object o = obj.GetObject();
                imageStamp = o as ImageStamp;
                if (imageStamp != null)
                {
                    // Stamps reach the page only here, after all moves. An optional border is
                    // drawn around the rotated box, and a URL link annotation covers the same box.
                    obj?.GetPage()?.AddStamp(imageStamp);
                    
                    // For a stamp, the builder argument is ignored and both calls return the
                    // rotated box.
                    var rct_ = obj.GetRectangle(null);

                    if (action.bDrawRectangleBorder) AsposeCommon.DrawRectangle(pdfPage.Contents, action.StrokingColor, 1, rct_.ToRect(), true, 0, Color.Transparent);

                    if (!string.IsNullOrEmpty(action.sURL))
                    {
                        LinkAnnotation link = new LinkAnnotation(obj.GetPage(), obj.GetRectangle(tb))
                        {
                            Action = new GoToURIAction(action.sURL)
                        };
                        obj.GetPage()?.Annotations?.Add(link);
                    }
                    continue;
                }

                var tf = o as TextFragment;
                if (tf != null)
                {
                    // Text is already on the page through the builder, so only the hyperlink is
                    // attached.
                    if (!string.IsNullOrEmpty(action.sURL))
                    {
                        tf.Hyperlink = new WebHyperlink(action.sURL);
                    }
                    continue;
                }
            }

            return rc;
        }


        /// <summary>
        /// Accepts only CTextOnPageWatermark; other types give InternalProgramError, and an empty
        /// template gives WatermarkIsNotSet. The rendered text is wrapped to lineWidth, and each
        /// line becomes a fragment at the origin with shared font, size and colours. Positions are
        /// left for the caller to set.
        /// </summary>
        static public RC CreateTextObjects(Aspose.Pdf.Page pdfPage, CPerPageWatermark action, Utils.MacrosWrapper mw, PathGeneratorInfo pgi,
            decimal pgWidth, decimal pgHeight,
            out List<CPageObject> newObjects, int rotAngleGradInTotal, string sLogFilePath)
        {
            // The out list must be assigned, so every early return leaves it null.
            newObjects = null;
            if (pdfPage == null || action == null) return RC.BAD_ARGS;
            string sTemplate = null;
            string sFontName = null;
            decimal fontSizePoints = 0;
            Color fontColor = Color.Black;
            Color backColor = Color.Transparent;

            if (action is CTextOnPageWatermark)
            {
                CTextOnPageWatermark ctptsi = (CTextOnPageWatermark)action;
                sTemplate = ctptsi.sTemplate;
                sFontName = ctptsi.sFontName;

                fontSizePoints = Common.GetFontSize(action, pgWidth, pgHeight);

                fontColor = (Color)ctptsi.fontColor;
                backColor = (Color)ctptsi.backColor;
            }
            else return RC.InternalProgramError;
            if (sTemplate.IsNullOrEmpty()) return RC.WatermarkIsNotSet;
            // Font sizes below 1 are clamped to 1 with a warning rather than rejected.
            if (fontSizePoints < 1)
            {
                fontSizePoints = 1;
                Logging.WarningMsgToLog(sLogFilePath, "fontSize value is less than 1. We changed it to 1.");
            }

            string sCurWatermarkText = Common.RenderWatermarkString(sTemplate, pgi, sLogFilePath, mw);

            Aspose.Pdf.Text.Font font = FontRepository.FindFont(sFontName);

            // Wrap width blends page width and height by the rotation: 0 gives the width, 90 the
            // height, and 45 on a 600x800 page gives 700.
            decimal rad = Common.Gradus2Radian((decimal)rotAngleGradInTotal);
            decimal lineWidth = (decimal)(
                    (double)pgWidth * Math.Cos((double)rad) * Math.Cos((double)rad)
                    + (double)pgHeight * Math.Sin((double)rad) * Math.Sin((double)rad)
                );
            List<string> watermarkLines = TEXTHelper.Text2List(sCurWatermarkText, lineWidth, true, font, fontSizePoints);
            // A null result from the wrapper aborts with InternalError7.
            if (null == watermarkLines) return RC.InternalError7;

            newObjects = new List<CPageObject>();
            TextState textState = new TextState()
            {
                Font = font,
                FontSize = (float)fontSizePoints,
                FontStyle = FontStyles.Regular,
                ForegroundColor = Aspose.Pdf.Color.FromRgb(fontColor),
                BackgroundColor = Aspose.Pdf.Color.FromRgb(backColor)
            };

            foreach (string line in watermarkLines)
            {
                TextFragment tf;
                {
                    CTextOnPageWatermark action_ = action as CTextOnPageWatermark;
                    if (action_ != null)
                    {
                        tf = new TextFragment(line)
                        {
                            Position = new Position(0, 0) //init
                        };
                        // Only background watermarks force ZIndex 0; foreground ones keep the
                        // default.
                        if (!action_.bZOrderForeground) tf.ZIndex = 0;

                        tf.TextState.Font = textState.Font;
                        tf.TextState.FontSize = textState.FontSize;
                        tf.TextState.ForegroundColor = textState.ForegroundColor;
                        tf.TextState.BackgroundColor = textState.BackgroundColor;
                        tf.TextState.DrawTextRectangleBorder = action_.bDrawRectangleBorder;
                        tf.TextState.StrokingColor = Aspose.Pdf.Color.FromRgb(action_.StrokingColor);
                    }
                    else return RC.InternalProgramError;
                }
                newObjects.Add(new CPageObject(tf, pdfPage));
            }
            return RC.Success;
        }

        /// <summary>
        /// Accepts only CImageFileOnPageWatermark. A PrepareWatermark callback that returns false
        /// gives WtrmkImageFileIsNotSet. Embedded data is used when embedImage is set and data
        /// exists; otherwise a trimmed, non-empty path is required or InvalidPath is returned.
        /// </summary>
        static public RC CreateImageObjects(Aspose.Pdf.Page pdfPage, CPerPageWatermark action, Utils.MacrosWrapper mw, PathGeneratorInfo pgi,
            decimal pgWidth, decimal pgHeight,
            out List<CPageObject> newObjects, int rotAngleGradInTotal, string sLogFilePath)
        {
            newObjects = null;
            if (pdfPage == null || action == null) return RC.BAD_ARGS;
            newObjects = new List<CPageObject>();

            if (action is CImageFileOnPageWatermark)
            {
                CImageFileOnPageWatermark ctwd = (CImageFileOnPageWatermark)action;
                if (ctwd.PrepareWatermark != null && !(ctwd.PrepareWatermark(ctwd, mw)))
                {
                    return RC.WtrmkImageFileIsNotSet;
                }
                bool bEmbed = ctwd.embedImage && (null != ctwd.embeddedImageData);
                string sImagePath = bEmbed ? null : ctwd.sImageFilePath.Trim(" ", true, StringComparison.OrdinalIgnoreCase);
                if (((!bEmbed) && string.IsNullOrEmpty(sImagePath)))
                {
                    return RC.InvalidPath;
                }

                Bitmap bitmap;
                // Opacity settings go to the loader, and the stamp itself is left at full opacity
                // below. A load failure is logged and its code is returned.
                RC rc = GPInterface.LoadImageViaGP(out bitmap, sImagePath, ctwd.embeddedImageData, ctwd.setOpacity, ctwd.opacity);
                if (RC.Success != rc)
                {
                    Logging.WarningMsgToLog(sLogFilePath, string.Format("LoadImageViaGP failed, {0}", rc.GetDescription()));
                    return rc;
                }
                using (bitmap)
                {
                    // Size in points comes from pixels and resolution. -1 keeps the natural size;
                    // any other percentage fits the image inside that share of the page without
                    // changing its aspect ratio. On a 600x800 page at 50, a 200x100 image gets
                    // min(1.5, 4) = 1.5, giving 300x150.
                    decimal width = Common.Pixels2PDF(bitmap.Width, bitmap.HorizontalResolution);
                    decimal height = Common.Pixels2PDF(bitmap.Height, bitmap.VerticalResolution);
                    decimal scale = 1.0m;
                    if (decimal.MinusOne != ctwd.imageSizePercentOfPageSize)
                    {
                        SizeF pgSize = new SizeF((float)(pgWidth * ctwd.imageSizePercentOfPageSize / 100),
                            (float)(pgHeight * ctwd.imageSizePercentOfPageSize / 100));
                        scale = (decimal)Math.Min(pgSize.Width / (float)width, pgSize.Height / (float)height);
                    }
                    // The bitmap is re-encoded as PNG into memory and rewound, so the stamp holds
                    // its own bytes after the using block disposes the bitmap.
                    var ms = new System.IO.MemoryStream();
                    bitmap.Save(ms, ImageFormat.Png);
                    ms.Position = 0;
                    ImageStamp imageStamp = new ImageStamp(ms)
                    {
                        Background = ctwd.bZOrderForeground ? false : true,
                        Width = (double)(width * scale),
                        Height = (double)(height * scale),
                        Opacity = 1d,
                        RotateAngle = 0
                    };
                    newObjects.Add(new CPageObject(imageStamp, pdfPage));
                }
                return RC.Success;
            }

            // Any other action type is rejected.
            return RC.InternalProgramError;
        }
    }
}

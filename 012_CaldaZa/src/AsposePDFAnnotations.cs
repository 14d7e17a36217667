/*
 * Removes page rotation from PDF pages by building it into the page content and the annotation
 * coordinates, and strips annotations that are not flagged for printing. FlattenPageRotation reads
 * the media box first and rotates the content stream with a matrix. It moves every annotation
 * rectangle and point list with the matching point and rectangle transforms, swaps the media box
 * sides for quarter turns, and clears the Rotate property. The page then looks the same but
 * reports no rotation. FlattenPagesRotation applies this to chosen pages, and
 * RemoveNonPrintedAnnotations works on its own.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Drawing;
using Utils;
using static CaldaZa.ITaskProc;

namespace CaldaZa
{
    class AsposePDFAnnotations
    {
        /// <summary>
        /// Maps a point into the unrotated page for the given quarter turn, using the original
        /// width and height with the origin at zero. For on90 with width 612, (100, 200) becomes
        /// (200, 512). Any other rotation value returns the point unchanged.
        /// </summary>
        private static Aspose.Pdf.Point TransformPoint(Aspose.Pdf.Point point, Aspose.Pdf.Rotation rotation, double width, double height)
        {
            switch (rotation)
            {
                case Aspose.Pdf.Rotation.on90:  return new Aspose.Pdf.Point(point.Y, width - point.X);
                case Aspose.Pdf.Rotation.on180: return new Aspose.Pdf.Point(width - point.X, height - point.Y);
                case Aspose.Pdf.Rotation.on270: return new Aspose.Pdf.Point(height - point.Y, point.X);
                default:                        return point;
            }
        }

        /// <summary>
        /// Applies the same mapping as TransformPoint to both corners, choosing which corner feeds
        /// each new bound so that lower-left stays below and left of upper-right. For on90 with
        /// width 612, (10, 20, 110, 220) becomes (20, 502, 220, 602).
        /// </summary>
        private static Aspose.Pdf.Rectangle TransformRectangle(Aspose.Pdf.Rectangle rect, Aspose.Pdf.Rotation rotation, double width, double height)
        {
            double newLLX = 0, newLLY = 0, newURX = 0, newURY = 0;

            switch (rotation)
            {
                case Aspose.Pdf.Rotation.on90:
                    newLLX = rect.LLY; newURX = rect.URY;
                    newLLY = width - rect.URX; newURY = width - rect.LLX;
                    break;
                case Aspose.Pdf.Rotation.on180:
                    newLLX = width - rect.URX; newURX = width - rect.LLX;
                    newLLY = height - rect.URY; newURY = height - rect.LLY;
                    break;
                case Aspose.Pdf.Rotation.on270:
                    newLLX = height - rect.URY; newURX = height - rect.LLY;
                    newLLY = rect.LLX; newURY = rect.URX;
                    break;
                default:
                    return rect;
            }

            return new Aspose.Pdf.Rectangle(newLLX, newLLY, newURX, newURY, true);
        }

        private static void FlattenContentRotation(Aspose.Pdf.Page pg, Aspose.Pdf.Rectangle currentMediaBox)
        {
            if ((pg != null && pg.Rotate == Aspose.Pdf.Rotation.None) || currentMediaBox == null)
            {
                return;
            }

            double width = currentMediaBox.Width;
            double height = currentMediaBox.Height;

            // The matrix is the identity by default, and each case matches TransformPoint. For
            // on90, (0, -1, 1, 0, 0, width) maps (x, y) to x' = y and y' = width - x.
            Aspose.Pdf.Matrix rotateMatrix = new Aspose.Pdf.Matrix(1, 0, 0, 1, 0, 0);
            switch (pg.Rotate)
            {
                case Aspose.Pdf.Rotation.on90: rotateMatrix = new Aspose.Pdf.Matrix(0, -1, 1, 0, 0, width); break;
                case Aspose.Pdf.Rotation.on180: rotateMatrix = new Aspose.Pdf.Matrix(-1, 0, 0, -1, width, height); break;
                case Aspose.Pdf.Rotation.on270: rotateMatrix = new Aspose.Pdf.Matrix(0, 1, -1, 0, height, 0); break;
            }

            pg.Contents.SuppressUpdate(); // prevent spawning endless SaveState() method
            // The save and the matrix go ahead of the existing operators and the restore is
            // appended after them. The rotation therefore wraps all existing drawing and does not
            // carry over to anything added later.
            pg.Contents.Insert(1, new Aspose.Pdf.Operators.GSave());
            pg.Contents.Insert(2, new Aspose.Pdf.Operators.ConcatenateMatrix(rotateMatrix));
            pg.Contents.Add(new Aspose.Pdf.Operators.GRestore());
            pg.Contents.ResumeUpdate();
        }

        private static void FlattenAnnotationsRotation(Aspose.Pdf.Page pg, Aspose.Pdf.Rectangle currentMediaBox, string sLogFilePath)
        {
            if ((pg != null && pg.Rotate == Aspose.Pdf.Rotation.None) || currentMediaBox == null || pg.Annotations == null)
            {
                return;
            }

            double width = currentMediaBox.Width;
            double height = currentMediaBox.Height;
            Aspose.Pdf.Rotation r = pg.Rotate;

            // Each annotation is handled in its own try block, so a failed one is logged by name
            // and the rest are still moved.
            foreach (Aspose.Pdf.Annotations.Annotation a in pg.Annotations)
            {
                try
                {
                    // Normalize Rect (Required for all annotations)
                    a.Rect = TransformRectangle(a.Rect, r, width, height);

                    // Normalize vertices arrays based on specific type
                    switch (a)
                    {
                        case Aspose.Pdf.Annotations.PolygonAnnotation pol when pol.Vertices != null:
                            Aspose.Pdf.Point[] newPol = new Aspose.Pdf.Point[pol.Vertices.Length];
                            for (int i = 0; i < pol.Vertices.Length; i++)
                            {
                                newPol[i] = TransformPoint(pol.Vertices[i], r, width, height);
                            }
                            pol.Vertices = newPol;
                            break;

                        case Aspose.Pdf.Annotations.PolylineAnnotation pl when pl.Vertices != null:
                            Aspose.Pdf.Point[] newPl = new Aspose.Pdf.Point[pl.Vertices.Length];
                            for (int i = 0; i < pl.Vertices.Length; i++)
                            {
                                newPl[i] = TransformPoint(pl.Vertices[i], r, width, height);
                            }
                            pl.Vertices = newPl;
                            break;

                        case Aspose.Pdf.Annotations.TextMarkupAnnotation tm when tm.QuadPoints != null:
                            Aspose.Pdf.Point[] newQp = new Aspose.Pdf.Point[tm.QuadPoints.Length];
                            for (int i = 0; i < tm.QuadPoints.Length; i++)
                            {
                                newQp[i] = TransformPoint(tm.QuadPoints[i], r, width, height);
                            }
                            tm.QuadPoints = newQp;
                            break;

                        // Null strokes are dropped, so the new ink list can be shorter than the
                        // old one.
                        case Aspose.Pdf.Annotations.InkAnnotation ink when ink.InkList != null:
                            List<Aspose.Pdf.Point[]> newStrokes = new List<Aspose.Pdf.Point[]>();
                            for (int i = 0; i < ink.InkList.Count; i++)
                            {
                                if (ink.InkList[i] != null)
                                {
                                    Aspose.Pdf.Point[] stroke = ink.InkList[i];
                                    Aspose.Pdf.Point[] newStroke = new Aspose.Pdf.Point[stroke.Length];
                                    for (int j = 0; j < stroke.Length; j++)
                                    {
                                        newStroke[j] = TransformPoint(stroke[j], r, width, height);
                                    }
                                    newStrokes.Add(newStroke);
                                }
                            }
                            ink.InkList = newStrokes;
                            break;

                        // Line annotations have no null guard here; a failure is caught and logged
                        // by the surrounding handler.
                        case Aspose.Pdf.Annotations.LineAnnotation ln:
                            ln.Starting = TransformPoint(ln.Starting, r, width, height);
                            ln.Ending = TransformPoint(ln.Ending, r, width, height);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Logging.ErrorMsgToLog(sLogFilePath, $"FlattenAnnotationsRotation(...) failed to normalize annotation {a.Name}: {ex.Message}");
                }
            }
        }

        public static void FlattenPageRotation(Aspose.Pdf.Page pg, string sLogFilePath)
        {
            if (pg.Rotate == Aspose.Pdf.Rotation.None)
            {
                return;
            }

            // The media box is read before anything changes, so both helpers and the swap below
            // work from the unrotated size.
            Aspose.Pdf.Rectangle originalMediaBox = pg.MediaBox;
            double width = originalMediaBox.Width;
            double height = originalMediaBox.Height;

            FlattenContentRotation(pg, originalMediaBox);
            FlattenAnnotationsRotation(pg, originalMediaBox, sLogFilePath);

            // Only quarter turns swap width and height; with on180 the box keeps its size. A 612
            // by 792 box at origin 0 with on90 becomes 792 wide and 612 high, and the crop box is
            // set to match.
            if (pg.Rotate == Aspose.Pdf.Rotation.on90 || pg.Rotate == Aspose.Pdf.Rotation.on270)
            {
                pg.MediaBox = new Aspose.Pdf.Rectangle(originalMediaBox.LLX, originalMediaBox.LLY, originalMediaBox.LLX + height, originalMediaBox.LLY + width, true);
                pg.CropBox = pg.MediaBox;
            }

            // Finalize the flatten rotation logic by nullifying the page property
            pg.Rotate = Aspose.Pdf.Rotation.None;
        }

        /// <summary>
        /// Each entry in pagesList is used directly as an index into pdfDoc.Pages, so it must
        /// follow that collection's numbering.
        /// </summary>
        public static void FlattenPagesRotation(Aspose.Pdf.Document pdfDoc, List<int> pagesList, string sLogFilePath)
        {
            foreach (int num in pagesList)
            {
                FlattenPageRotation(pdfDoc.Pages[num], sLogFilePath);
            }
        }

        public static void RemoveNonPrintedAnnotations(Aspose.Pdf.Page pdfPage, string sLogFilePath = null)
        {
            // Entry is logged even when the page turns out to be null.
            Logging.SpannedMsgToLog(sLogFilePath, "AsposePDFAnnotations::RemoveNonPrintedAnnotations() entry");

            if (pdfPage == null || pdfPage.Annotations == null)
            {
                return;
            }

            int annCounter = 0;

            try
            {
                Aspose.Pdf.Annotations.AnnotationCollection annList = pdfPage.Annotations;
                List<Aspose.Pdf.Annotations.Annotation> annToRemove = new List<Aspose.Pdf.Annotations.Annotation>();

                // Step 1: Collect items to remove to avoid modifying the collection during enumeration
                foreach (Aspose.Pdf.Annotations.Annotation ann in annList)
                {
                    // An annotation without the Print flag is not printed -> remove it.
                    if ((ann.Flags & Aspose.Pdf.Annotations.AnnotationFlags.Print) == 0)
                    {
                        annToRemove.Add(ann);
                    }
                }

                // Step 2: Iterate over the safe secondary list and remove from the collection
                foreach (Aspose.Pdf.Annotations.Annotation ann in annToRemove)
                {
                    annList.Remove(ann);
                ++annCounter;
                }

                // The count picks the log wording: 0 gives "No annotations", 1 gives "One
                // annotation", and any other value gives the number.
                switch (annCounter)
                {
                    case 0:
                        Logging.SpannedMsgToLog(sLogFilePath, "No annotations are removed.");
                        break;
                    case 1:
                        Logging.SpannedMsgToLog(sLogFilePath, "One annotation is removed.");
                        break;
                    default:
                        Logging.SpannedMsgToLog(sLogFilePath, $"{annCounter.ToString()} annotations are removed.");
                        break;
                }
            }
            catch (Exception ex)
            {
                // An exception stops any further removals and is only logged; annotations removed
                // before it stay removed.
                Logging.ErrorMsgToLog(sLogFilePath, "AsposePDFAnnotations::RemoveNonPrintedAnnotations() failed. Exception message: " + ex.Message);
            }
        }
    }
}

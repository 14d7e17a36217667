/*
 * Lays many images out on a single raster sheet. Build reads the file list, output path and layout
 * from [Collage] and loads every image. Each grid cell is sized to the largest width and height
 * among the images. Each image is drawn scaled to fit and centred in its cell, in the chosen page
 * order. The sheet is saved in a format picked by extension, and the loaded images are disposed in
 * every case.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using TaskProcessor.Communicator;
using Utils;

namespace CaldaZa
{
    /// <summary>
    /// Lays the images of a job out on one raster sheet: [Collage] F_0, F_1... are the images, the grid, gaps
    /// (cm at 96 dpi), frames and page order are a Tp_PagesCollage in the same section, OutFile is the
    /// result, whose extension gives its format.
    /// </summary>
    internal class CollageMaker
    {
        public RC Build(IniFile ini)
        {
            List<string> files = ini.GetStringEntriesList("Collage", "F_");
            string outFile = ini.GetString("Collage", "OutFile", "");
            var layout = Tp_PagesCollage.FromIni(ini, "Collage") ?? new Tp_PagesCollage();
            // Nothing is drawn without images, an output path and at least one column and one row.
            if (files.Count == 0 || outFile.Length == 0 || layout.horPages < 1 || layout.verPages < 1)
                return RC.InvalidParameter;

            var images = new List<Image>();
            try
            {
                foreach (string f in files)
                    images.Add(Image.FromFile(f));
                // Every cell gets the largest width and the largest height of all the images, so
                // 800x600 and 400x900 give 800x900 cells.
                int cellW = 0, cellH = 0;
                foreach (Image img in images)
                {
                    cellW = Math.Max(cellW, img.Width);
                    cellH = Math.Max(cellH, img.Height);
                }
                // Gaps in cm become pixels at 96 dpi, truncated: 0.5 cm gives 18 px.
                int gapX = (int)(layout.horSpace / 2.54m * 96), gapY = (int)(layout.verSpace / 2.54m * 96);
                int cols = layout.horPages, rows = layout.verPages;
                // Example: 3 columns of 800 px with 18 px gaps make a sheet 3*800+2*18 = 2436 px
                // wide.
                using (var sheet = new Bitmap(cols * cellW + (cols - 1) * gapX, rows * cellH + (rows - 1) * gapY))
                using (Graphics g = Graphics.FromImage(sheet))
                {
                    g.Clear(Color.White);
                    // Images beyond cols*rows are not drawn.
                    for (int i = 0; i < images.Count && i < cols * rows; i++)
                    {
                        bool byColumns = layout.pageOrder == Tp_PagesCollage.PageOrder.LeftTop || layout.pageOrder == Tp_PagesCollage.PageOrder.RightTop;
                        // Column-first orders fill down each column, so with 2 rows and 3 columns
                        // image 3 goes to column 1, row 1; row-first orders put it at column 0,
                        // row 1.
                        int col = byColumns ? i / rows : i % cols, row = byColumns ? i % rows : i / cols;
                        // The orders that start on the right mirror the column.
                        if (layout.pageOrder == Tp_PagesCollage.PageOrder.TopRight || layout.pageOrder == Tp_PagesCollage.PageOrder.RightTop)
                            col = cols - 1 - col;
                        var cell = new Rectangle(col * (cellW + gapX), row * (cellH + gapY), cellW, cellH);
                        // Uniform scaling keeps the aspect ratio: a 400x600 image in an 800x900
                        // cell scales by 1.5 to 600x900 and is shifted 100 px right to centre it.
                        float scale = Math.Min((float)cellW / images[i].Width, (float)cellH / images[i].Height);
                        int w = (int)(images[i].Width * scale), h = (int)(images[i].Height * scale);
                        g.DrawImage(images[i], cell.X + (cellW - w) / 2, cell.Y + (cellH - h) / 2, w, h);
                        // The frame is drawn one pixel inside the cell's right and bottom edges so
                        // that it stays within the cell.
                        if (layout.drawFrame)
                            g.DrawRectangle(Pens.Black, cell.X, cell.Y, cell.Width - 1, cell.Height - 1);
                    }
                    string ext = Path.GetExtension(outFile).ToLowerInvariant();
                    // Any extension not listed is saved as JPEG.
                    sheet.Save(outFile, ext == ".png" ? ImageFormat.Png : ext == ".bmp" ? ImageFormat.Bmp : ext == ".gif" ? ImageFormat.Gif
                        : ext == ".tif" || ext == ".tiff" ? ImageFormat.Tiff : ImageFormat.Jpeg);
                }
                return RC.S_OK;
            }
            catch (Exception)
            {
                // Any failure, such as an unreadable image or a failed save, becomes
                // FileConversionFailed.
                return RC.FileConversionFailed;
            }
            finally
            {
                // Runs on success and on failure alike, freeing the images loaded so far.
                foreach (Image img in images)
                    img.Dispose();
            }
        }
    }
}

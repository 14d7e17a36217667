/*
 * Builds watermark and annotation content on a PDFium page from a per-page action: wrapped text
 * lines, a loaded image, or an encoded barcode. DoPageWatermark is the entry point. It works out
 * the layout width, rotation angle and offsets, then calls CreateWatermarkObjects, which picks a
 * branch by the action's exact runtime type and returns page objects placed at the origin, plus a
 * background colour through a ref parameter. Text objects come from CreateTextObjects, which uses
 * CreateFont. DoPageWatermark then moves the objects through stacking, rotation, normalisation and
 * alignment passes, with optional background rectangles kept in a list parallel to the objects.
 * Finally it inserts them as page content or annotations and adds link annotations when a URL is
 * set.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using GPInterfaceNET;
using static CaldaZa.ITaskProc;
using Patagames.Pdf;
using Patagames.Pdf.Enums;
using Patagames.Pdf.Net;
using TaskProcessor.Communicator;
using Color = System.Drawing.Color;

namespace CaldaZa
{
   /// <summary>
   /// Stateless helpers; every member is static and works only on the page and action passed in.
   /// </summary>
   public class PDFiumWatermark
   {
      /// <summary>
      /// Returns null when the page or font is missing, or when the font has neither a face name
      /// nor embedded content. Otherwise it prefers embedded font bytes, then a named system font.
      /// </summary>
      public static PdfFont CreateFont(PdfPage page, CLogFont lFont)
      {
         if (page == null || lFont == null)
            return null;

         if (String.IsNullOrEmpty(lFont.sFaceName) && lFont.content == null)
            return null;

         if (lFont.content == null)
         {
            // For ANSI fonts the style goes into the font name, and flags and weight are passed as
            // zero. Other charsets pass flags, weight and vertical mode through unchanged.
            if (lFont.nCharSet == ECharSet.ANSI_CHARSET)
            {
               string sFontName = lFont.sFaceName;
               // Bold only when the weight is strictly above FW_MEDIUM; italic comes from the
               // PDFFONT_ITALIC flag bit.
               bool isBold = (int)lFont.nWeight > (int)EFontWeights.FW_MEDIUM,
                  isItalic = (0 != (lFont.nFlags & CLogFont.FontFlags.PDFFONT_ITALIC));
               // The comma appears only when some style applies: face "X" bold and italic becomes
               // "X,BoldItalic", bold only becomes "X,Bold", and plain stays "X".
               sFontName += (isBold || isItalic) ? "," : "";
               sFontName += isBold ? "Bold" : "";
               sFontName += isItalic ? "Italic" : "";
               return PdfFont.CreateFont(page.Document, sFontName, true, 0, 0, 0, lFont.nCharSet, false);
            }
            return PdfFont.CreateFont(page.Document, lFont.sFaceName, true, lFont.nFlags, lFont.nWeight, 0,
               lFont.nCharSet, lFont.bVertical);
         }
         // Embedded content wins even when a face name is also set.
         return PdfFont.CreateEmbeddedFont(page.Document, lFont.content, lFont.nCharSet, lFont.bVertical);
      }

      /// <summary>
      /// Produces one text object per wrapped line, all at the origin with the same font, size and
      /// fill colour; positioning is left to DoPageWatermark.
      /// </summary>
      public static Utils.RC CreateTextObjects(PdfPage pdfiumPage, CPerPageWatermark action, Utils.MacrosWrapper mw,
         PathGeneratorInfo pgi, decimal pgWidth, decimal pgHeight, out List<PdfPageObject> textObjectsList,
         int rotAngleGradInTotal, string sLogFilePath)
      {
         // The out list stays null on every return before the objects are built.
         textObjectsList = null;
         if (pdfiumPage == null || action == null)

            return Utils.RC.Failed;
         string sTemplate = null; // String to render the text, sTemplate
         CLogFont lFont = null; // Font in double[] values
         string sFontName = null;
         decimal fontSize = 0; // Size of the font, fontSize
         Color fontColor = new Color(); // Color of the font, fontColor

         //Getting parameters from action.
         var type = action.GetType();
         // Exact type comparison, so a subclass of either text action type takes neither branch,
         // leaves sTemplate null and reaches the empty-template check.
         if (type == typeof(CTextOnPageWatermark))
         {
            var textAction = (CTextOnPageWatermark)action;
            sTemplate = textAction.sTemplate;
            lFont = textAction.lFont;
            sFontName = textAction.sFontName;
            fontSize = Common.GetFontSize(action, pgWidth, pgHeight);
            fontColor = (Color)textAction.fontColor;
         }
         else if (type == typeof(CTextOnPageAnnotation))
         {
            var textAction = (CTextOnPageAnnotation)action;
            sTemplate = textAction.sTemplate;
            lFont = textAction.lFont;
            sFontName = textAction.sFontName;
            fontSize = Common.GetFontSize(action, pgWidth, pgHeight);
            fontColor = (Color)textAction.fontColor;
         }
         // DoPageWatermark treats NullOrEmpty as success with nothing drawn.
         if (sTemplate.IsNullOrEmpty())
            return Utils.RC.NullOrEmpty; // Template is empty, so we should just exit the function
         // Clamps small sizes, e.g. a computed 0.4 becomes 1 and a warning is logged.
         if (fontSize < 1)
         {
            fontSize = 1;
            Logging.WarningMsgToLog(sLogFilePath, "fontSize value is less than 1. We changed it to 1.");
         }
         // Macros are expanded before the font is chosen because the adopted font is picked for
         // the rendered text, not the template.
         var sText = Common.RenderWatermarkString(sTemplate, pgi, sLogFilePath, mw); // String to show
         var stockFont = PDFiumCommon.FontNameToPdfiumID(sFontName);
         // Without a logical font a stock font is looked up by name; otherwise the logical font is
         // adapted to the text and built by CreateFont, which may return null.
         var pFont = lFont == null
            ? PdfFont.CreateStock(pdfiumPage.Document, stockFont)
            : CreateFont(pdfiumPage, Common.GetAdoptedFont(lFont, sText));
         var fillColor = PDFiumCommon.Color2FSColor(fontColor);
         if (pFont == null)
            return Utils.RC.Failed; // Font was not created

         //With no rotation textWidth2PageWidthRel = pgWidth
         var radRotAngle = Common.Gradus2Radian(rotAngleGradInTotal);
         // Wrap width blends page width and height by the squared cosine and sine of the total
         // angle. At 0° it is pgWidth, at 90° pgHeight, and at 45° on a 600x800 page it is
         // 600*0.5+800*0.5 = 700.
         var textWidth2PageWidthRel = (decimal) ((double) pgWidth*Math.Cos((double) radRotAngle)*Math.Cos((double) radRotAngle) +
                                                 (double) pgHeight*Math.Sin((double) radRotAngle)*Math.Sin((double) radRotAngle));
         // Splits the text into lines that fit the wrap width at this font and size; null signals
         // a formatting failure.
         var textList = TEXTHelper.Text2List(sText, textWidth2PageWidthRel, true, pFont, fontSize);
         if (textList == null)
            return Utils.RC.FormattingTextError;

         textObjectsList = new List<PdfPageObject>();
         foreach (var text in textList)
         {
            // Every line is created at (0,0); DoPageWatermark later stacks them vertically.
            var textObj = PdfTextObject.Create(text, 0, 0, pFont, (float) fontSize);
            textObj.FillColor = fillColor;
            textObjectsList.Add(textObj);
         }
         return Utils.RC.SUCCESS;
      }

      /// <summary>
      /// Dispatches on the action's exact type. Only the two text types set bgColor, so image and
      /// barcode actions keep the caller's value. An unmatched type returns UnknownError with no
      /// objects.
      /// </summary>
      public static Utils.RC CreateWatermarkObjects(PdfPage pdfiumPage, CPerPageWatermark action,
         Utils.MacrosWrapper mw, ref FS_COLOR bgColor, PathGeneratorInfo pgi,
         decimal pgWidth, decimal pgHeight, out List<PdfPageObject> newObjects,
         int rotAngleGradInTotal, string sLogFilePath)
      {
         Logging.SpannedMsgToLog(sLogFilePath, "PDFiumWatermark.CreateWatermarkObjects() entry");
         newObjects = null;
         var rc = Utils.RC.UnknownError;
         var type = action.GetType();
         if (type == typeof(CTextOnPageWatermark))
         {
            var textAction = (CTextOnPageWatermark)action;
            rc = CreateTextObjects(pdfiumPage, action, mw, pgi, pgWidth, pgHeight,
               out newObjects, rotAngleGradInTotal, sLogFilePath);
            // The background colour is converted even when text creation failed; the caller
            // ignores it on failure.
            bgColor = PDFiumCommon.Color2FSColor((Color)textAction.backColor);
         }
         else if (type == typeof(CTextOnPageAnnotation))
         {
            var textAction = (CTextOnPageAnnotation)action;
            rc = CreateTextObjects(pdfiumPage, action, mw, pgi, pgWidth, pgHeight,
               out newObjects, rotAngleGradInTotal, sLogFilePath);
            bgColor = PDFiumCommon.Color2FSColor((Color)textAction.backColor);
         }
         else if (type == typeof(CImageFileOnPageWatermark))
         {
            var imgAction = (CImageFileOnPageWatermark)action;
            //if watermark is created by proc plugin, we should call event function
            if (imgAction.PrepareWatermark != null)
            {
               // A plugin callback may veto the watermark; false ends the call as CanceledByUser.
               if (!imgAction.PrepareWatermark(imgAction, mw))
                  return Utils.RC.CanceledByUser;
            }

            // Embedded bytes are used only when embedding is on and data is present; otherwise a
            // path is required and must be non-empty after trimming spaces.
            var noFileNameSpecified = imgAction.embedImage && imgAction.embeddedImageData != null;
            var imgPath = noFileNameSpecified ? null : imgAction.sImageFilePath.Trim(" ", true);
            if (!noFileNameSpecified && String.IsNullOrEmpty(imgPath))
               return Utils.RC.InvalidPath;
            Bitmap bmpOrigAfterProc;
            rc = GPInterface.LoadImageViaGP(out bmpOrigAfterProc, imgPath,
               imgAction.embeddedImageData, imgAction.setOpacity, imgAction.opacity);
            if (rc != Utils.RC.SUCCESS)
            {
               Logging.WarningMsgToLog(sLogFilePath, "LoadImageViaGP failed, " + rc.GetDescription());
               return rc;
            }
            // Both bitmaps are disposed when the block ends, after the image object has been
            // created from the PDFium copy.
            using(var bmpOrigAfterProcObj = bmpOrigAfterProc)
            using (var bmpWatermark = PDFiumCommon.CreateBitmap(bmpOrigAfterProc))
            {
               // Native size in PDF units from pixel count and resolution.
               var pWidInch = Common.Pixels2PDF(bmpOrigAfterProc.Width, bmpOrigAfterProc.HorizontalResolution);
               var pHeightInch = Common.Pixels2PDF(bmpOrigAfterProc.Height, bmpOrigAfterProc.VerticalResolution);
               var ipKoef = (decimal) 1.0;
               // The value -1 means keep the native size. Otherwise the image is fitted inside a
               // box that is that percent of both page sides, keeping its aspect ratio. E.g. a
               // 600x800 page at 50% gives a 300x400 box, and a 600x400 image gets min(0.5, 1.0) =
               // 0.5, so it is drawn at 300x200.
               if (imgAction.imageSizePercentOfPageSize != (decimal) (-1))
               {
                  var maxSize = new SizeF((float) (pgWidth*imgAction.imageSizePercentOfPageSize/new decimal(100)),
                     (float) (pgHeight*imgAction.imageSizePercentOfPageSize/new decimal(100)));
                  ipKoef = (decimal) Math.Min(maxSize.Width/(float) pWidInch, maxSize.Height/(float) pHeightInch);
               }
               var imgObj = PdfImageObject.Create(pdfiumPage.Document, bmpWatermark, 0, 0);
               // The matrix is reset to identity first so the following scale sets the final size
               // rather than composing with an earlier matrix.
               imgObj.Matrix = new FS_MATRIX(1, 0, 0, 1, 0, 0);
               imgObj.Transform((float) (pWidInch*ipKoef), 0, 0, (float) (pHeightInch*ipKoef), 0, 0);

               var objects = new List<PdfPageObject>();
               objects.Add(imgObj);
               newObjects = objects;
            }
         }
         else if (type == typeof(CBarcodeOnPageWatermark))
         {
            var bcAction = (CBarcodeOnPageWatermark)action;
            Bitmap bmp = null;
            // The barcode bitmap is produced in 72-per-inch points from the page size and percent,
            // then sized below with the same fit rule as images.
            rc = Barcoder.Encode(bcAction.bcGenData, sLogFilePath, ref bmp, pgWidth, pgHeight,
               bcAction.imageSizePercentOfPageSize, mw, pgi, EUnitMeasure.points72);
            if (rc != Utils.RC.SUCCESS)
               return rc;

            using(var bmpObj = bmp)
            using (var bmp1 = PDFiumCommon.CreateBitmap(bmp))
            {
               var pWidInch = Common.Pixels2PDF(bmp.Width, bmp.HorizontalResolution);
               var pHeightInch = Common.Pixels2PDF(bmp.Height, bmp.VerticalResolution);
               decimal ipKoef = new decimal(1.0);
               if (bcAction.imageSizePercentOfPageSize != (decimal) (-1))
               {
                  var maxSize =
                     new SizeF((float) (pgWidth*bcAction.imageSizePercentOfPageSize/new decimal(100)),
                        (float) (pgHeight*bcAction.imageSizePercentOfPageSize/new decimal(100)));
                  ipKoef = (decimal)
                           Math.Min(maxSize.Width/(float) pWidInch, maxSize.Height/(float) pHeightInch);
               }
               var imgObj = PdfImageObject.Create(pdfiumPage.Document, bmp1, 0, 0);
               imgObj.Matrix = new FS_MATRIX(1, 0, 0, 1, 0, 0);
               imgObj.Transform((float) (pWidInch*ipKoef), 0, 0, (float) (pHeightInch*ipKoef), 0, 0);

               var objects = new List<PdfPageObject>();
               objects.Add(imgObj);
               newObjects = objects;
            }
         }
         else if(type == typeof(CImageOnPageAnnotation))
         {
            // Same sequence as the image-file watermark branch; only the later insertion step
            // differs for annotation types.
            var imgAction = (CImageOnPageAnnotation) action;
            //if annotation is created by proc plugin, we should call event function
            if (imgAction.PrepareWatermark != null)
            {
               if (!imgAction.PrepareWatermark(imgAction, mw))
                  return Utils.RC.CanceledByUser;
            }

            var noFileNameSpecified = imgAction.embedImage && imgAction.embeddedImageData != null;
            var imgPath = noFileNameSpecified ? null : imgAction.sImageFilePath.Trim(" ", true);
            if (!noFileNameSpecified && String.IsNullOrEmpty(imgPath))
               return Utils.RC.InvalidPath;
            Bitmap bmpOrigAfterProc;
            rc = GPInterface.LoadImageViaGP(out bmpOrigAfterProc, imgPath,
               imgAction.embeddedImageData, imgAction.setOpacity, imgAction.opacity);
            if (rc != Utils.RC.SUCCESS)
            {
               Logging.WarningMsgToLog(sLogFilePath, "LoadImageViaGP failed, " + rc.GetDescription());
               return rc;
            }
            using (var bmpOrigAfterProcObj = bmpOrigAfterProc)
            using (var bmpWatermark = PDFiumCommon.CreateBitmap(bmpOrigAfterProc))
            {
               var pWidInch = Common.Pixels2PDF(bmpOrigAfterProc.Width, bmpOrigAfterProc.HorizontalResolution);
               var pHeightInch = Common.Pixels2PDF(bmpOrigAfterProc.Height, bmpOrigAfterProc.VerticalResolution);
               var ipKoef = (decimal)1.0;
               if (imgAction.imageSizePercentOfPageSize != (decimal)(-1))
               {
                  var maxSize = new SizeF((float)(pgWidth * imgAction.imageSizePercentOfPageSize / new decimal(100)),
                     (float)(pgHeight * imgAction.imageSizePercentOfPageSize / new decimal(100)));
                  ipKoef = (decimal)Math.Min(maxSize.Width / (float)pWidInch, maxSize.Height / (float)pHeightInch);
               }
               var imgObj = PdfImageObject.Create(pdfiumPage.Document, bmpWatermark, 0, 0);
               imgObj.Matrix = new FS_MATRIX(1, 0, 0, 1, 0, 0);
               imgObj.Transform((float)(pWidInch * ipKoef), 0, 0, (float)(pHeightInch * ipKoef), 0, 0);

               var objects = new List<PdfPageObject>();
               objects.Add(imgObj);
               newObjects = objects;
            }
         }

         // A success that produced no list is reported as Failed, so callers can rely on a
         // non-null list whenever SUCCESS comes back.
         return rc == Utils.RC.SUCCESS && newObjects == null ?
            Utils.RC.Failed : rc;
      }

      /// <summary>
      /// Applies one action to one page. It returns SUCCESS for an empty template or for an error
      /// ignored by bIgnoreAnyError, and the creation error code otherwise.
      /// </summary>
      public static Utils.RC DoPageWatermark(PdfPage pdfiumPage, CPerPageWatermark action, CDataCallback cbData,
         Utils.MacrosWrapper mw, int nActualPage, string sLogFilePath, string sSrcFilePath, string sOutFileExt)
      {
         if (pdfiumPage == null || action == null)
         {
            Logging.SpannedMsgToLog(sLogFilePath, "PDFiumWatermark.DoPageWatermark() failed");
            return Utils.RC.InvalidParameters;
         }
         var nPageCount = pdfiumPage.Document.Pages.Count;
         // Page number is made 1-based for macro rendering, e.g. nActualPage 0 renders as page 1.
         var pgi = new PathGeneratorInfo(ExistingFileActions.Overwrite, sSrcFilePath,
            sOutFileExt, nActualPage + 1, "", nPageCount, "", "");
         // Stays transparent unless a text action supplies a background colour; transparent means
         // no background rectangles are drawn.
         FS_COLOR bgColor = FS_COLOR.Transparent;

         var pgWidth = PDFiumCommon.GetPageWidth(pdfiumPage);
         var pgHeight = PDFiumCommon.GetPageHeight(pdfiumPage);
         // A positive action width overrides the layout width used for wrapping, sizing and
         // percent margins. Percents scale the page width, e.g. 600 at 50% gives 300. Absolute
         // units are converted to PDF units, other units leave it unchanged, and pgHeight is never
         // changed here.
         if (action.width > 0)
         {
            switch (action.offsetSizeUnit)
            {
               case EUnitMeasure.percents:
                  pgWidth = pgWidth*action.width/new decimal(100);
                  break;
               case EUnitMeasure.centimeter:
                  pgWidth = Common.CM2PDF(action.width);
                  break;
               case EUnitMeasure.millimeters:
                  pgWidth = Common.MM2PDF(action.width);
                  break;
               case EUnitMeasure.inches:
                  pgWidth = Common.Inches2PDF(action.width);
                  break;
            }
         }
         var pagePosition = PDFiumCommon.GetPagePosition(pdfiumPage);
         // Page rotation is a quarter-turn count, so 1 becomes 90 degrees.
         var pageRotation = (int) pdfiumPage.Rotation;
         var pageRotationInGrad = pageRotation*90;
         var radPageRotation = Common.Gradus2Radian(pageRotationInGrad);
         var vhAlign = new StampAlignCalculator(action.nHorPosition, action.nVertPosition, pageRotationInGrad);

         // A counter-clockwise angle is turned into its clockwise equivalent, and the page
         // rotation is subtracted so the angle holds relative to the displayed page. E.g.
         // counter-clockwise 45 on an unrotated page gives 315.
         int actualAngle =
            Common.AngleTo360((action.rotDirection == ERotationDirection.Clockwise
               ? action.nRotAngleGrad
               : 360 - action.nRotAngleGrad) - pageRotationInGrad);
         var watermarkMatrix = PDFiumCommon.GetRotationMatrix(actualAngle);
         //we should know the shape after rotation to set offset correctly
         decimal rotatedWidth =
            (decimal) Math.Abs((double) pgWidth*Math.Cos((double) radPageRotation) + (double) pgHeight*Math.Sin((double) radPageRotation));
         // For quarter-turn page rotations these pick the displayed size. At 0° and 180° it is
         // (pgWidth, pgHeight), at 90° and 270° the two swap, and Abs removes the sign that 180°
         // and 270° introduce.
         decimal rotatedHeight =
            (decimal) Math.Abs((double) pgWidth*Math.Sin((double) radPageRotation) + (double) pgHeight*Math.Cos((double) radPageRotation));
         //offset
         decimal verOffset = new decimal();
         decimal horOffset = new decimal();
         // Maps the action offsets into page axes for each quarter-turn rotation. The local
         // verOffset is later added to X and horOffset to Y, so at 0° action.horOffset moves right
         // and action.verOffset moves down. A rotation outside these four values leaves both
         // offsets zero.
         switch (pageRotationInGrad)
         {
            case 0:
               verOffset = action.horOffset;
               horOffset = -action.verOffset;
               break;
            case 90:
               verOffset = action.verOffset;
               horOffset = action.horOffset;
               break;
            case 180:
               verOffset = -action.horOffset;
               horOffset = action.verOffset;
               break;
            case 270:
               verOffset = -action.verOffset;
               horOffset = -action.horOffset;
               break;
         }

         // Percent offsets are taken of the displayed size, e.g. 10% with rotatedWidth 600 gives
         // an X shift of 60. Other units are converted to PDF units, and unlisted units pass
         // through unchanged.
         switch (action.offsetSizeUnit)
         {
            case EUnitMeasure.percents:
               verOffset = rotatedWidth*verOffset/new decimal(100);
               horOffset = rotatedHeight*horOffset/new decimal(100);
               break;
            case EUnitMeasure.centimeter:
               verOffset = Common.CM2PDF(verOffset);
               horOffset = Common.CM2PDF(horOffset);
               break;
            case EUnitMeasure.millimeters:
               verOffset = Common.MM2PDF(verOffset);
               horOffset = Common.MM2PDF(horOffset);
               break;
            case EUnitMeasure.inches:
               verOffset = Common.Inches2PDF(verOffset);
               horOffset = Common.Inches2PDF(horOffset);
               break;
         }
         var backgroundRects = new List<PdfPathObject>();
         List<PdfPageObject> objList; // New object list
         // Create a set of page objects for watermark
         Utils.RC rc = CreateWatermarkObjects(pdfiumPage, action, mw, ref bgColor, pgi, pgWidth, pgHeight,
            out objList, actualAngle, sLogFilePath);
         // An empty template is not an error; the page is left untouched.
         if (rc == Utils.RC.NullOrEmpty)
            return Utils.RC.SUCCESS;// Template is empty, so we should just exit the function
         if (rc != Utils.RC.SUCCESS)
         {
            // With bIgnoreAnyError any creation failure is logged and reported as success.
            if (action.bIgnoreAnyError)
            {
               Logging.WarningMsgToLog(sLogFilePath, "Watermark error was ignored");
               return Utils.RC.SUCCESS;
            }
            return rc;
         }
         // Line pitch uses the larger of the computed font size and the tallest object's box
         // height, so for images it is at least the image height.
         var functionFontSize = Common.GetFontSize(action, pgWidth, pgHeight);
         var nObjCount = objList.Count();//We may have multiple objects if Text spans over multiple lines
         foreach (var obj in objList)
            functionFontSize = Math.Max(functionFontSize, (decimal)(double)obj.BoundingBox.Height);
         decimal linespacing = 0;
         Tp_Margins margins = null;
         var fontSizeUnit = EUnitMeasure.points100;
         var w = action as CTextOnPageWatermarkBase;
         if (w != null)
         {
            // Only text-based actions carry line spacing and margins. Spacing is a percent of the
            // pitch, e.g. 20 at 50% adds 10.
            linespacing = functionFontSize*w.lineSpacing/new decimal(100);
            margins = w.margins;
            fontSizeUnit = w.fontSizeUnit;
         }
         else
            margins = new Tp_Margins();
         //Make rotation and alignment
         var h = (functionFontSize + linespacing)*nObjCount;
         // Stacks objects top-down: object i sits at h - i*(pitch+spacing). E.g. three lines with
         // pitch 20 and spacing 10 give h = 90 and y values 60, 30, 0, so the last line rests on y
         // = 0.
         for (int i = 1; i <= nObjCount; ++i)
         {
            PdfPageObject obj = objList[i - 1];
            PdfPathObject rect = null;
            //shift to the top when rotating taking into account line spacing
            var pos = (functionFontSize + linespacing)*i;
            //adapt to text which is spanning over multiple lines
            decimal tX = -(decimal)obj.BoundingBox.left;
            // tX cancels each object's left edge so every line starts at x = 0 before rotation.
            decimal tY = (decimal)(double)(h - pos);
            FS_MATRIX textMarginsMatrix = PDFiumCommon.GetTranslationMatrix((float)tX, (float)tY);
            obj.Transform(textMarginsMatrix);
            // A background rectangle is added for every object or for none, which keeps
            // backgroundRects either empty or index-aligned with objList.
            if (bgColor != FS_COLOR.Transparent)
            {
               var marginLeft = margins.left;
               var marginTop = margins.top;
               var marginRight = margins.right;
               var marginBottom = margins.bottom;
               // Margins are read as page percents when the font size unit is percents and
               // converted using the layout page size.
               if (fontSizeUnit == EUnitMeasure.percents)
               {
                  marginLeft = Common.GetSizeFromPercentOfPageSize(marginLeft, pgWidth, pgHeight);
                  marginTop = Common.GetSizeFromPercentOfPageSize(marginTop, pgWidth, pgHeight);
                  marginRight = Common.GetSizeFromPercentOfPageSize(marginRight, pgWidth, pgHeight);
                  marginBottom = Common.GetSizeFromPercentOfPageSize(marginBottom, pgWidth, pgHeight);
               }
               // The rectangle top is the object's bottom plus the line pitch rather than its box
               // top, so all rectangles share one height. It is built after the stacking shift so
               // it rotates together with its line.
               rect = PDFiumCommon.InsertRect(pdfiumPage, obj.BoundingBox.left - (float)marginLeft,
                  obj.BoundingBox.bottom + (float)functionFontSize + (float)marginTop,
                  obj.BoundingBox.right + (float)marginRight,
                  obj.BoundingBox.bottom - (float)marginBottom, bgColor);
               backgroundRects.Add(rect);
               rect.Transform(watermarkMatrix);
            }
            // Rotation comes after stacking, so the whole block turns around the origin as one
            // unit.
            obj.Transform(watermarkMatrix);
         }
         // Finds how far the rotated objects reach below zero in X or Y; rectangles are not
         // measured but are moved by the same amount.
         decimal minX = (decimal)0;
         decimal minY = (decimal)0;
         foreach (var obj in objList)
         {
            if (obj.BoundingBox.left < 0)
               minX = Math.Min(minX, (decimal)obj.BoundingBox.left);
            if (obj.BoundingBox.bottom < 0)
               minY = Math.Min(minY, (decimal)obj.BoundingBox.bottom);
         }
         // Offsets are rounded to whole units, e.g. a left edge at -12.6 shifts everything by 13.
         FS_MATRIX trans = PDFiumCommon.GetTranslationMatrix((int)Math.Round(-minX), (int)Math.Round(-minY));
         for (int i = 1; i <= nObjCount; ++i)
         {
            PdfPageObject obj = objList[i - 1];
            // backgroundRects is either empty or parallel to objList, so index i-1 matches the
            // object.
            PdfPathObject rect = backgroundRects.Any() ? backgroundRects[i - 1] : null;
            obj.Transform(trans);
            if (rect == null)
               continue;
            rect.Transform(trans);
         }
         decimal widAfterRot = 0;
         decimal heightAfterRot = 0;
         // Seeds the bounding box with the first object, then widens it to the union of all
         // objects to get the rotated block size.
         decimal objMinX = (decimal)objList[0].BoundingBox.left;
         decimal objMaxX = (decimal)objList[0].BoundingBox.right;
         decimal objMinY = (decimal)objList[0].BoundingBox.bottom;
         decimal objMaxY = (decimal)objList[0].BoundingBox.top;
         foreach (var obj in objList)
         {
            objMinX = Math.Min(objMinX, (decimal)obj.BoundingBox.left);
            objMaxX = Math.Max(objMaxX, (decimal)obj.BoundingBox.right);
            objMinY = Math.Min(objMinY, (decimal)obj.BoundingBox.bottom);
            objMaxY = Math.Max(objMaxY, (decimal)obj.BoundingBox.top);
         }
         widAfterRot = objMaxX - objMinX;
         heightAfterRot = objMaxY - objMinY;
         minX = 0;
         minY = 0;
         // Aligns the block inside the displayed page size. E.g. rotatedHeight 800 and block
         // height 100 give 350 for Center and 700 for Top, and Bottom or Left keep 0.
         switch (vhAlign.vert)
         {
            case EVAlign.Center:
               minY = (rotatedHeight - heightAfterRot)/new decimal(2);
               break;
            case EVAlign.Top:
               minY = (rotatedHeight - heightAfterRot);
               break;
            case EVAlign.Bottom:
               break;
         }
         switch (vhAlign.hor)
         {
            case EHAlign.Center:
               minX = (rotatedWidth - widAfterRot)/new decimal(2);
               break;
            case EHAlign.Right:
               minX = (rotatedWidth - widAfterRot);
               break;
            case EHAlign.Left:
               break;
         }

         //----apply shifts inside page and with offset from the web interface with ne matrix
         FS_MATRIX shift = PDFiumCommon.GetTranslationMatrix(
            (int)Math.Round(minX + verOffset + (decimal)pagePosition.X),
            (int)Math.Round(minY + horOffset + (decimal)pagePosition.Y));
         // The final shift combines alignment, the converted action offsets and the page box
         // position, rounded to whole units; rectangles move with their objects.
         for (int i = 1; i <= nObjCount; ++i)
         {
            PdfPageObject obj = objList[i - 1];
            PdfPathObject rect = backgroundRects.Any() ? backgroundRects[i - 1] : null;
            obj.Transform(shift);
            if (rect == null)
               continue;
            rect.Transform(shift);
         }


         //Add objects to page
         for (int i = 1; i <= nObjCount; ++i)
         {
            PdfPageObject obj = objList[i - 1];
            PdfPathObject rect = backgroundRects.Any() ? backgroundRects[i - 1] : null;
            var type = action.GetType();
            // Plain watermark types become page content. Foreground appends after existing
            // objects, while background inserts at index 0 so the object is drawn first.
            if (type == typeof (CTextOnPageWatermark) || type == typeof(CImageFileOnPageWatermark) || type == typeof(CBarcodeOnPageWatermark))
            {
               if (action.bZOrderForeground)
                  pdfiumPage.PageObjects.Add(obj);
               else
                  pdfiumPage.PageObjects.Insert(0, obj);

               // Regenerates the content stream after each insertion so the page content includes
               // the new object.
               pdfiumPage.GenerateContent();
            }
            else if (type == typeof (CTextOnPageAnnotation))
            {
               // The text annotation wraps the background rectangle, if any, together with its
               // object, using the object's final box.
               var isNotEmpty = !String.IsNullOrEmpty(((CTextOnPageAnnotation)action).sTemplate);
               if(isNotEmpty)
                  PDFiumCommon.AddPdfPageObjectAnnotation(pdfiumPage, new List<PdfPageObject>{ rect, obj},
                     new FS_RECTF(obj.BoundingBox.left, obj.BoundingBox.top,
                     obj.BoundingBox.right, obj.BoundingBox.bottom));
            }
            else if (type == typeof (CImageOnPageAnnotation))
            {
               // Image annotations are added without the template check text annotations use.
               PDFiumCommon.AddPdfPageObjectAnnotation(pdfiumPage, new List<PdfPageObject> { rect, obj},
                     new FS_RECTF(obj.BoundingBox.left, obj.BoundingBox.top,
                     obj.BoundingBox.right, obj.BoundingBox.bottom));
            }
         }
         // When a URL is set, each object gets its own link annotation covering its final box.
         foreach (var obj in objList)
         {
            if (!String.IsNullOrEmpty(action.sURL))
               PDFiumCommon.AddLinkAnnotation(pdfiumPage,
                  new FS_RECTF(){left = obj.BoundingBox.left, top = obj.BoundingBox.top, right = obj.BoundingBox.right, bottom = obj.BoundingBox.bottom}, action.sURL);
         }
         return Utils.RC.SUCCESS;
      }
   }
}

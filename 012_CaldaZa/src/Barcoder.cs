/*
 * Renders barcode bitmaps with ZXing at a size taken from a percentage of the page, crops bitmaps,
 * and reads barcodes back from a page image. Encode uses ConvertToPixels to turn the page-relative
 * size into pixels at a fixed 300 DPI. It then scales the requested barcode proportions to fit
 * that box and pads or truncates the contents to the length each format requires before rendering.
 * CropImage clamps a requested rectangle to the bitmap and returns a 24-bit copy of that region.
 * GetBarcodes decodes every barcode it finds and returns unique "format;text[;orientation]"
 * strings. All members are static and share no state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Text;
using static CaldaZa.ITaskProc;
using Utils;
using ZXing;
using ZXing.Common;
using ZXing.Datamatrix.Encoder;
using ZXing.QrCode;
using ZXing.QrCode.Internal;
using ZXing.Rendering;
using BarcodeFormat = ZXing.BarcodeFormat;

namespace CaldaZa {
    public class Barcoder {

        /// <summary>
        /// Converts a length in the given unit to whole pixels at dpi, rounding to the nearest
        /// integer. pgWidth and pgHeight are used only for the percents unit. Any unit not listed
        /// in the switch yields 0.
        /// </summary>
        public static int ConvertToPixels(decimal x, int dpi, EUnitMeasure sizeUnit, 
                                          decimal pgWidth, decimal pgHeight) {
            switch(sizeUnit) {
                case EUnitMeasure.pixels: 
                    return (int)Math.Round(x);
                case EUnitMeasure.points72: 
                    return (int)Math.Round(Common.PDF2Pixels(x, dpi));
                case EUnitMeasure.points100:
                    return (int)Math.Round(Common.Points2Pixels(x, dpi));
                case EUnitMeasure.millimeters: 
                    return (int)Math.Round(Common.MM2Pixels(x, dpi));
                case EUnitMeasure.inches: 
                    return (int)Math.Round(Common.Inches2Pixels(x, dpi));
                case EUnitMeasure.centimeter: 
                    return (int)Math.Round(Common.CM2Pixels(x, dpi));
                case EUnitMeasure.percents: 
                    return (int)Math.Round(Common.GetSizeFromPercentOfPageSize(x, pgWidth, pgHeight));
            }
            return 0;
        }
        
        public static RC Encode(CBarcodeGenData data, string sLogFilePath, ref Bitmap gdiImgBarcode, 
                                decimal pgWidth, decimal pgHeight, decimal imageSizePercentOfPageSize, 
                                MacrosWrapper mw, PathGeneratorInfo pgi, EUnitMeasure pageSizeUnit){
            
            Logging.SpannedMsgToLog(sLogFilePath, "Barcoder::Encode() entry");
            // The null-conditional makes a null data object return InvalidData here, the same as
            // null or empty contents.
            if (String.IsNullOrEmpty(data?.sContents))
                return RC.InvalidData;
            if (imageSizePercentOfPageSize <= 0m)
                return RC.BadArguments;
            if (data == null)
                return RC.BadArguments;
            // width and height only set the barcode's proportions. They must be positive because
            // both are used as divisors when computing scale.
            if ((data.width <= 0) || (data.height <= 0))
                return RC.BadArguments;

            // The barcode is always rendered for 300 DPI, and that resolution is stamped on the
            // bitmap after a successful write.
            int expectedDPI = 300;
            int expectedW = ConvertToPixels(pgWidth*imageSizePercentOfPageSize/100, expectedDPI, pageSizeUnit, 
                                            pgWidth, pgWidth);
            int expectedH = ConvertToPixels(pgHeight*imageSizePercentOfPageSize/100, expectedDPI, pageSizeUnit, 
                                            pgHeight, pgHeight);

            // The smaller ratio keeps the barcode's proportions while fitting inside the target
            // box. For example, expectedW 1240, expectedH 1754, width 2 and height 1 give scale
            // min(620, 1754) = 620, so the barcode is 1240x620 pixels.
            decimal scale = Math.Min(expectedW/data.width, expectedH/data.height);
            decimal cxBarcode = data.width*scale;
            decimal cyBarcode = data.height*scale;
            // The margin is a percentage of the barcode width. The font size is a percentage of
            // the barcode height, and the Font constructor used here reads it in points.
            decimal margin = data.margin*cxBarcode/100;
            float fontSize = (float) (data.fontSize*cyBarcode/100);

            // data.fmt is cast numerically to ZXing's BarcodeFormat, so the two enums must share
            // numeric values for every format that reaches the writer.
            BarcodeWriter writer = new BarcodeWriter {
                Format = (BarcodeFormat)data.fmt,
                Options = new EncodingOptions {
                    Width = (int)Math.Round(cxBarcode),
                    Height = (int)Math.Round(cyBarcode),
                    Margin = (int)Math.Round(margin),
                    PureBarcode = data.bPureBarcode,
                    GS1Format = data.bGS1Format
                },
                Renderer = new BitmapRenderer {
                    TextFont = new Font(data.sFontName, fontSize, data.fontStyle),
                    Background = data.clrBackground,
                    Foreground = data.clrForeground
                }
            };
            // Macros are expanded before the length rules below, so padding and truncation apply
            // to the expanded text. That text can be empty even though the raw contents were not.
            string sContents = Common.RenderWatermarkString(data.sContents, pgi, sLogFilePath, mw);

            Logging.SpannedMsgToLog(sLogFilePath, "Barcode format = " + data.fmt.ToString() + ", sContents = " + sContents);
            // These defaults mean no padding and, in practice, no truncation for formats the
            // switch leaves alone.
            int minSize = 0;
            int maxSize = 99999;
            switch(data.fmt){
                // These formats have no encoder in this path and fail with ProcedureFailed before
                // anything is rendered.
                case EBarcodeFormat.MAXICODE:
                case EBarcodeFormat.RSS_14:
                case EBarcodeFormat.RSS_EXPANDED:
                case EBarcodeFormat.All_1D:
                case EBarcodeFormat.UPC_EAN_EXTENSION:
                case EBarcodeFormat.IMB:
                case EBarcodeFormat.PHARMA_CODE:
                    Logging.ErrorMsgToLog(sLogFilePath, "Barcoder::Encode() has no encoder for: '" +
                                          data.fmt.ToString() + "' barcode");
                    return RC.ProcedureFailed;
                // A fixed length is set by making minSize equal maxSize. Shorter contents get
                // leading zeros and longer contents are cut to the first characters.
                case EBarcodeFormat.EAN_8:
                    minSize = 7;
                    maxSize = 7;
                    break;
                case EBarcodeFormat.EAN_13:
                case EBarcodeFormat.UPC_A:
                    minSize = 12;
                    maxSize = 12;
                    break;
                // ITF needs an even number of characters, so odd-length contents get one leading
                // zero. For example, "12345" becomes "012345".
                case EBarcodeFormat.ITF:
                    int remainder = Common.DivRemainder(sContents.Length, 2);
                    if(remainder!=0)
                        minSize = sContents.Length+1;
                    break;
                // With a minimum of 1, contents left empty after macro expansion become "0".
                case EBarcodeFormat.CODE_128:
                    minSize = 1;
                    break;
                case EBarcodeFormat.UPC_E:
                    minSize = 7;
                    maxSize = 7;
                    break;
                // Forces a square Data Matrix symbol rather than a rectangular one.
                case EBarcodeFormat.DATA_MATRIX:
                    writer.Options.Hints.Add(EncodeHintType.DATA_MATRIX_SHAPE, SymbolShapeHint.FORCE_SQUARE);
                    break;
            }

            // Padding goes on the left. For example, EAN_13 contents "12345" (len 5, minSize 12)
            // become "0000000" + "12345" = "000000012345". Lengths here count UTF-16 characters,
            // not encoded bytes.
            int len = sContents.Length;
            if(len < minSize) {
                sContents = new string('0', minSize - len) + sContents;
                len = sContents.Length;
            }
            if(len > maxSize)
                sContents = sContents.Substring(0, maxSize);

            try {
                // The UTF-8 bytes are reinterpreted one byte per character as ISO-8859-1.
                // Non-ASCII text therefore reaches the writer as its UTF-8 byte sequence, so "é"
                // becomes two characters.
                string sDataToGenerate = Encoding.GetEncoding("ISO-8859-1").GetString(Encoding.UTF8.GetBytes(sContents));
                gdiImgBarcode = writer.Write(sDataToGenerate);
                // A null bitmap from the writer and any exception both end in ProcedureFailed;
                // only the exception is logged.
                if(gdiImgBarcode != null){
                    gdiImgBarcode.SetResolution(expectedDPI, expectedDPI);
                    return RC.Success;
                }
            } catch(Exception e) {
                Logging.ErrorMsgToLog(sLogFilePath, "Barcoder::Encode() throws an exception: '" + e.Message + "'");
            }
            return RC.ProcedureFailed;
        }

        /// <summary>
        /// Returns the requested region as a new 24bpp bitmap, or null when bmp is null or the
        /// origin lies past the right or bottom edge. A negative width or height means "to the
        /// edge", and oversize values are clamped. For example, a 100-pixel-wide bitmap with left
        /// 30 and width -1 gives width 70.
        /// </summary>
        public static Bitmap CropImage(Bitmap bmp, int rcLeft, int rcTop, int rcWidth, int rcHeight) {
            if(bmp == null)
                return null;
            Size szCropped = new Size(rcWidth, rcHeight);
            if(rcLeft > bmp.Width)
                return null;
            if(rcTop > bmp.Height)
                return null;
            // A negative origin is moved to 0 without shrinking the requested size; the size is
            // clamped to the bitmap afterwards.
            if(rcLeft < 0)
                rcLeft = 0;
            if(rcTop < 0)
                rcTop = 0;

            if(szCropped.Width < 0)
                szCropped.Width = bmp.Width - rcLeft;
            if(szCropped.Width > (bmp.Width - rcLeft))
                szCropped.Width = bmp.Width - rcLeft;

            if(szCropped.Height < 0)
                szCropped.Height = bmp.Height - rcTop;
            if(szCropped.Height > (bmp.Height - rcTop))
                szCropped.Height = bmp.Height - rcTop;

            Rectangle cropArea = new Rectangle(new Point(rcLeft, rcTop), szCropped);
            // The page is first copied into a temporary bitmap, and the clone is taken from that
            // copy. The returned bitmap is the caller's to dispose.
            using(Bitmap bitMap = new Bitmap(bmp))
                return bitMap.Clone(cropArea, PixelFormat.Format24bppRgb);
        }

        /// <summary>
        /// Returns an empty list when nothing decodes, and null only when bmpPage is null. Each
        /// integer in naAcceptableBarcodeFormats is cast directly to ZXing's BarcodeFormat.
        /// </summary>
        public static List<string> GetBarcodes(Bitmap bmpPage, List<int> naAcceptableBarcodeFormats) {
            if (bmpPage == null)
                return null;

            // AutoRotate, TryInverted and TryHarder widen the search to rotated and light-on-dark
            // barcodes, at the cost of decoding time.
            BarcodeReader barcodeReader = new BarcodeReader {
                AutoRotate = true
            };
            barcodeReader.Options.TryInverted = true;
            barcodeReader.Options.TryHarder = true;
            // When no format list is given, the search is limited to five common formats.
            if (naAcceptableBarcodeFormats == null) {
                barcodeReader.Options.PossibleFormats = new List<BarcodeFormat>() {
                    BarcodeFormat.CODE_39,
                    BarcodeFormat.CODE_128,
                    BarcodeFormat.QR_CODE,
                    BarcodeFormat.DATA_MATRIX,
                    BarcodeFormat.PDF_417
                };
            } else {
                barcodeReader.Options.PossibleFormats = new List<BarcodeFormat>();
                foreach (int fmt in naAcceptableBarcodeFormats)
                    barcodeReader.Options.PossibleFormats.Add((BarcodeFormat)fmt);
            }
            
            Rectangle rc = new Rectangle(new Point(0, 0), new Size(bmpPage.Width, bmpPage.Height));

            // The set removes results that match on format, text and orientation, so one barcode
            // found twice counts once. The order of the returned list is not defined.
            HashSet<string> lsDecodedValues = new HashSet<string>();
            Result[] results = barcodeReader.DecodeMultiple(bmpPage);
            if (results != null) {
                foreach (Result result in results) {
                    // The result has the form "FORMAT;text", with ";orientation" appended when
                    // ZXing reports one, for example "QR_CODE;hello;90".
                    string sDecodedValue = result.BarcodeFormat.ToString() + ";" + result.Text;
                    foreach (KeyValuePair<ResultMetadataType, object> metaItem in result.ResultMetadata) {
                        if (metaItem.Key == ResultMetadataType.ORIENTATION) {
                            sDecodedValue += ";" + metaItem.Value.ToString();
                            break;
                        }
                    }
                    lsDecodedValues.Add(sDecodedValue);
                }
            }
            return lsDecodedValues.ToList();
        }
    }       
}

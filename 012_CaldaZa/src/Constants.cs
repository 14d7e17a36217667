using System;

namespace CaldaZa
{
    /// <summary>
    /// Office values the helpers pass to Excel and PowerPoint (copies of the interop enums, so
    /// that no interop assembly is needed), and the A4 size.
    /// </summary>
    public static class Constants
    {
        /// <summary>Where Excel prints cell comments; xlAsInDocument keeps the sheet's setting.</summary>
        public enum XlPrintLocation : int
        {
            xlAsInDocument = 0,
            xlPrintSheetEnd = 1,
            xlPrintInPlace = 16,
            xlPrintNoComments = -4142
        }

        public enum PpPrintOutputType : int
        {
            ppPrintOutputSlides = 1,
            ppPrintOutputTwoSlideHandouts = 2,
            ppPrintOutputThreeSlideHandouts = 3,
            ppPrintOutputSixSlideHandouts = 4,
            ppPrintOutputNotesPages = 5,
            ppPrintOutputOutline = 6,
            ppPrintOutputBuildSlides = 7,
            ppPrintOutputFourSlideHandouts = 8,
            ppPrintOutputNineSlideHandouts = 9,
            ppPrintOutputOneSlideHandouts = 10
        }

        public enum PpPrintColorType : int
        {
            ppPrintColor = 1,
            ppPrintBlackAndWhite = 2,
            ppPrintPureBlackAndWhite = 3
        }

        /// <summary>A4 in inches.</summary>
        public static readonly ITaskProc.CPageSize a4PageSize = new ITaskProc.CPageSize { width = 8.27m, height = 11.69m };
    }
}

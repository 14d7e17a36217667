using System.Drawing;
using Aspose.Words;

namespace CaldaZa
{
    /// <summary>
    /// Gives every run of the document the font, size, style and colour set here (the text
    /// settings of a plain-text source).
    /// </summary>
    class FontChanger : DocumentVisitor
    {
        public string mNewFont;
        public double mSize;
        public bool mBold;
        public bool mItalic;
        public bool mUnderline;
        public Color mColor;

        public override VisitorAction VisitRun(Run run)
        {
            Aspose.Words.Font font = run.Font;
            if (!string.IsNullOrEmpty(mNewFont))
                font.Name = mNewFont;
            if (mSize > 0)
                font.Size = mSize;
            font.Bold = mBold;
            font.Italic = mItalic;
            font.Underline = mUnderline;
            font.Color = mColor;
            return VisitorAction.Continue;
        }
    }
}

/*
 * Holds a page's rotation angle together with its document and page rectangles, copied from the
 * constructor arguments.
 */
using System.Drawing;


namespace CaldaZa
{
    public class CPageMetrix
    {
		public int      m_RotAngle;
		public RectangleF m_docRect;
		public RectangleF m_pageRect;

		//
		public CPageMetrix(int rot, RectangleF rcDoc, RectangleF rcPage)
		{
			m_RotAngle = rot;
			m_docRect = new RectangleF( rcDoc.X, rcDoc.Y, rcDoc.Width, rcDoc.Height );
			m_pageRect = new RectangleF( rcPage.X, rcPage.Y, rcPage.Width, rcPage.Height );
		}
	};
}

/*
 * Plain record of one paper size's hard margins, printable area and dimensions.
 */
using System.Drawing;

namespace CaldaZa
{
	public class CPageSettingsStorage
	{
		public float HardMarginX;
		public float HardMarginY;
		public RectangleF PrintableArea;
		public Size PaperSize;
	}
}

/*
 * Picks the collation illustration for a WPF binding by reading the static dialog's collation
 * combo box and returning the matching DrawingImage resource.
 */
using System;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Utils;

namespace HotFolders.Action
{
	public class ImageSourceConverter : IValueConverter
	{
		/// <summary>
		/// Must be set before the binding evaluates; while it is null, Convert returns no image.
		/// </summary>
		public static EditSettingsDialog dlg;

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (dlg == null)
				return null;

			// With no selection or an untagged item, this falls back to ByDocuments.
			var mode = (CollationMode)((dlg.Collation_cbx.SelectedItem as ComboBoxItem)?.Tag ?? CollationMode.ByDocuments);
			switch (mode)
			{
				case CollationMode.ByPages:
					return dlg.Resources["ByPages_img"] as DrawingImage;
				case CollationMode.ByDocuments:
					return dlg.Resources["ByDocuments_img"] as DrawingImage;
				default:
					return null;
			}
		}

        /// <summary>
        /// One-way only.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
	}

}

/*
 * WPF value converter whose name points to a toggle button's background. Both Convert and
 * ConvertBack return null for any value, target type, parameter or culture.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace TorlaRia
{
    public class ToggleButtonBackground_Converter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, System.Type targetType,
           object parameter, CultureInfo culture)
        {
            return null;
        }

        public object ConvertBack(object value, System.Type targetType,
           object parameter, CultureInfo culture)
        {
            return null;
        }

        #endregion // IValueConverter Members
    }
}

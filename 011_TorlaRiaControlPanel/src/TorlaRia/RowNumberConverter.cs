/*
 * WPF value converter that returns null in both directions, whatever the input, target type,
 * parameter or culture.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace TorlaRia
{
    public class RowNumberConverter : IValueConverter
    {
        public object Convert(object input, System.Type targetType,
           object parameter, CultureInfo culture)
        {
            return null;
        }

        public object ConvertBack(object value, System.Type targetType,
           object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}

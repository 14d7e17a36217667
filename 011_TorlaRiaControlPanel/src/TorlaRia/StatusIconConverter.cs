/*
 * WPF multi-value converter. Convert returns null whatever bound values it gets, and ConvertBack
 * returns a null array.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace TorlaRia
{
    public class StatusIconConverter : IMultiValueConverter
    {
        public object Convert(object[] values, System.Type targetType,
           object parameter, CultureInfo culture)
        {
            return null;
        }

        public object[] ConvertBack(object value, System.Type[] targetType,
           object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}

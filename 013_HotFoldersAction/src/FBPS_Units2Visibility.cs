/*
 * Converts a measurement unit to WPF visibility for a binding. Centimeter gives Visible, any other
 * Unit gives Collapsed, and null or a non-Unit value gives DependencyProperty.UnsetValue.
 * Conversion works in one direction only.
 */
using System;
using System.Windows.Controls;
using System.Windows.Data;
using HotFolders.Controls;

using Utils;
using Utils.Controls;
using Utils.Localization;
using static Utils.Measurement;

namespace HotFolders.Action
{
    public class FBPS_Units2Visibility : IValueConverter
    {
        public object Convert( object value, Type TargetType, object parameter, System.Globalization.CultureInfo culture )
        {
            // The as Unit? conversion yields null both for null and for a boxed value of another
            // type.
            Unit? u = value as Unit?;
            if ( u != null )
                return u == Unit.Centimeter ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            else
                return System.Windows.DependencyProperty.UnsetValue;
        }
        public object ConvertBack( object value, Type targetType, object parameter, System.Globalization.CultureInfo culture )
        {
            throw new NotImplementedException();
        }
    }
}

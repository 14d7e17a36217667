/*
 * Lets XAML bindings enable password entry only for PDF standard choices that permit a password,
 * by delegating to the settings dialog's PasswordProtectionAllowed check; converting back throws
 * NotSupportedException.
 */
using System;
using System.Windows.Data;
using System.Globalization;

namespace HotFolders.Action
{
  public class C2PDF_PswProtectedEnabled : System.Windows.Data.IValueConverter
  {
    public object Convert(object value, Type TargetType, object parameter, System.Globalization.CultureInfo culture)
    {
        return Edit_2Pdf_SettingsDialog.PasswordProtectionAllowed(value);
    }
    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        throw new System.NotSupportedException();
    }
  }
}

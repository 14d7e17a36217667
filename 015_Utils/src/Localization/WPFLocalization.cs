using System;
using System.Windows.Controls;

namespace Utils.Localization
{
  public static class WPFLocalization
  {
    /// <summary>
    /// Установить язык для вывода строковых констант (где используется gettext)
    /// </summary>
    /// <param name="lid">Двухбуквенный код (напр. en), либо код с регионом (напр. en-GB)
    /// </param>
    /// <param name="localizationSubfolder">имя подкаталога с переводами, без завершающегося знака path-separator</param>
    /// <returns>установлен ли язык (наличие .mo файла для требуемого языка либо lid == en)</returns>
    public static bool SetLanguage(string lid, string localizationSubfolder = @"Localization")
    {
      try
      {
        if (T.SetLanguage(lid, localizationSubfolder))
        {
          // Raising the culture change makes every loaded LocExtension binding reread its text.
          TranslationSource.Instance.CurrentCulture = System.Threading.Thread.CurrentThread.CurrentUICulture;
          return true;
        }
      }
      catch
      {
      }
      return false;
    }

    public static bool FillCombobox(ComboBox cbx, string selectedLang)
    {
      try
      {
        var items = T.GetLanguages();
        cbx.Items.Clear();
        foreach (var item in items)
        {
          int pos = cbx.Items.Add(new ComboBoxItem { Content = item.Item3, Tag = item.Item1 });
          // The item whose code matches selectedLang, ignoring case, becomes selected; exceptions
          // are swallowed.
          if (selectedLang.Equals(item.Item1, StringComparison.InvariantCultureIgnoreCase))
            cbx.SelectedIndex = pos;
        }
      }
      catch
      {
      }

      // Always returns false, even after the box has been filled.
      return false;
    }
  }
}

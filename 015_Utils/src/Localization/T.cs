using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;

namespace Utils.Localization
{
  public class T
  {
    private static readonly Localization loc = new Localization();
    /// <summary>
    /// When false, all lookups return the source text unchanged.
    /// </summary>
    public static bool Enabled { get; set; } = true;

    /// <summary>
    /// Метод получения списка доступных языков для заполнения вкладки "Языки программы" в опциях
    /// </summary>
    /// <returns>список доступных языков: код языка, название языка на английском, название языка на самом языке</returns>
    public static List<Tuple<string, string, string>> GetLanguages(string localizationSubfolder = @"Localization")
    {
      var result = new List<Tuple<string, string, string>>();
      var files = LongDirectory.GetFiles(LongPath.Combine(AppContext.BaseDirectory, localizationSubfolder), "*.mo");

      foreach (string file in files)
      {
        try
        {
          string culture = LongPath.GetFileNameWithoutExtension(file);
          // A five-character name such as "sv_se" becomes "sv-SE"; only two- or five-character
          // names are listed.
          if (culture.Length == 5)
          {
            culture = culture.Substring(0, 2).ToLowerInvariant() + '-' + culture.Substring(3, 2).ToUpperInvariant();
          }
          else if (culture.Length != 2)
          {
            continue;
          }

          var ci = new CultureInfo(culture);
          result.Add(new Tuple<string, string, string>(culture, ci.EnglishName, ci.NativeName.CapitalizeFirstLetter()));
        }
        catch { }
      }

      // English is always offered, even without a file, because it is the source language.
      if (!result.Exists(x => x.Item1.Equals("en", StringComparison.InvariantCultureIgnoreCase)))
        result.Add(new Tuple<string, string, string>("en", "English", "English"));

      result.Sort();
      return result;
    }

    public static bool SetLanguage(string lid /* language identifier */, string localizationSubfolder = @"Localization")
    {
      string fname = ""; // lid_lid.mo или lid.mo

      string GetFilePath()
      {
        return LongPath.Combine(AppContext.BaseDirectory, localizationSubfolder, fname + ".mo");
      }

      try
      {
        string hyphematedLid;

        if (lid.Length == 5)
        {
          hyphematedLid = lid;
          fname = lid.Substring(0, 2).ToLowerInvariant() + '_' + lid.Substring(3, 2).ToUpperInvariant();
          // Without "xx_YY.mo" the lookup falls back to "xx.mo" while keeping the regional
          // culture.
          if (!GetFilePath().FileExists())
            fname = lid.Substring(0, 2);
        }
        else if (lid.Length == 2)
        {
          hyphematedLid = lid.ToLowerInvariant();
          fname = lid;
        }
        else
        {
          return false;
        }

        // An "en" culture is accepted without a file, since the untranslated text is already
        // English.
        if (!loc.ImportFrom_MO(GetFilePath()) && !hyphematedLid.StartsWith("en", StringComparison.InvariantCultureIgnoreCase))
          return false;

        var cultinfo = new CultureInfo(hyphematedLid);
        // The culture is changed only after loading succeeds; on failure the thread keeps its old
        // culture.
        Thread.CurrentThread.CurrentCulture = cultinfo;
        Thread.CurrentThread.CurrentUICulture = cultinfo;

        return true;
      }
      catch
      {
      }

      return false;
    }

    /// <summary>
    /// Пометка текста строковой константой (методом gettext) для дальнейшей ее замены на соответствующую строку в выбранный язык
    /// </summary>
    /// <param name="text">Текст, подлежащий переводу</param>
    /// <param name="context">Контекст, служащий для определения правильного перевода для одного и того же текста</param>
    /// <returns>Перевод затребованного текста. Если в текущем языке все еще не хватает перевода - будет выведен оригинальный text</returns>
    public static string _(string text, string context = "")
    {
      if (!Enabled)
        return text;

      return loc.GetString(text, context);
    }

    public static string _XAML(string text)
    {
      if (!Enabled)
        return text;

      // XAML keys use "text|context"; text after a second '|' is ignored.
      string[] parts = text.Split('|');
      if (parts.Length > 1)
        return loc.GetString(parts[0], parts[1]);

      return loc.GetString(text, "");
    }
  }
}

using System.Windows.Data;

namespace Utils.Localization
{
  public class LocExtension : Binding
  {
    /// <summary>
    /// Перевод текстового идентификатора в XAML
    /// </summary>
    /// <param name="name">идентификатор текста</param>
    public LocExtension(string name)
      : base("[" + EscapeSpecChars(name) + "]")
    {
      // OneWay, because the bindings only read from the source, and they update when
      // CurrentCulture raises the change event.
      Mode = BindingMode.OneWay;
      Source = TranslationSource.Instance;
    }

    /// <summary>
    /// Перевод текстового идентификатора в XAML
    /// </summary>
    /// <param name="name">идентификатор текста</param>
    /// <param name="context">контекст, используется (в gettext) для получения перевода нужного смысла для одного и того же текста</param>
    public LocExtension(string name, string context)
      : base(context.IsNullOrEmpty()
        ? "[" + EscapeSpecChars(name) + "]"
        : "[" + EscapeSpecChars(name) + "|" + EscapeSpecChars(context) + "]")
    {
      Mode = BindingMode.OneWay;
      Source = TranslationSource.Instance;
    }

    /// <summary>
    /// ',' has to be escaped in the binding path: ',' becomes '^,'
    /// </summary>
    private static string EscapeSpecChars(string name)
    {
      return name
        .Replace(",", "^,");
    }
  }
}

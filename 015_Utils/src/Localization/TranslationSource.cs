/*
 * Supplies localized text to XAML bindings and makes them refresh whenever a different culture is
 * assigned.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows.Controls;

namespace Utils.Localization
{
  public class TranslationSource : INotifyPropertyChanged
  {
    private static readonly TranslationSource instance = new TranslationSource();
    public static TranslationSource Instance
    {
      get { return instance; }
    }

    /// <summary>
    /// The key is either the text or "text|context"; T._XAML splits it on '|' into text and context
    /// for the lookup.
    /// </summary>
    public string this[string key]
    {
      get { return T._XAML(key); }
    }

    private CultureInfo currentCulture;
    public CultureInfo CurrentCulture
    {
      get { return this.currentCulture; }
      set
      {
        if (this.currentCulture != value)
        {
          this.currentCulture = value;
          var @event = this.PropertyChanged;
          if (@event != null)
          {
            // An empty property name tells bindings that every property changed, so each indexer
            // binding reads its text again.
            @event.Invoke(this, new PropertyChangedEventArgs(""));
          }
        }
      }
    }

    public event PropertyChangedEventHandler PropertyChanged;
  }
}

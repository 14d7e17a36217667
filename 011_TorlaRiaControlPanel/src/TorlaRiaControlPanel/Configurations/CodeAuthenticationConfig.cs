using System.Windows;
using System.ComponentModel;
using Utils;

namespace TorlaRiaControlPanel.Configurations
{
  /// <summary>
  /// Interaction logic for CodeAuthenticationConfig.xaml
  /// </summary>
  public partial class CodeAuthenticationConfig : Window
  {
        private bool _TaskWrapper;
        private bool _CollectionWrapper;
        private TorlaRia.MainWindow itemWrapper;

        public CodeAuthenticationConfig()
        {
            InitializeComponent();
        }

        private void StopRecord(object config, RoutedEventArgs cont)
        {
        }

        /// <summary>
        /// OK has IsDefault set, so Enter in the password box raises this handler.
        /// </summary>
        private void RemoveRecord(object res, RoutedEventArgs visitor)
        {
        }

        /// <summary>
        /// Cancel has IsCancel set, so Escape also raises this handler.
        /// </summary>
        private void ConnectRecord(object sender, RoutedEventArgs col)
        {
        }

        /// <summary>
        /// Wired to Closing; setting Cancel on the event args would keep the window open.
        /// </summary>
        private void DefineRecord(object ident, CancelEventArgs attr)
        {
        }
    }
}

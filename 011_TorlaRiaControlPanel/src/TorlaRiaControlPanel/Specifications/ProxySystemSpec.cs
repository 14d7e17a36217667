using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using Utils;
using System.Windows.Controls;
using Utils.Controls;

namespace TorlaRiaControlPanel.Specifications
{
    /// <summary>
    /// Interaction logic for ProxySystemSpec.xaml
    /// </summary>
    public partial class ProxySystemSpec : Window
    {
        public string propertyWrapper;
        private bool m_PrototypeWrapper;

        public ProxySystemSpec()
        {
            InitializeComponent();
        }

        private async void FindRecord(object config, RoutedEventArgs pol)
        {
            List<string> IteratorIdentifierAuth()
            {
                return null;
            }

            // OK stays disabled while the list loads so the dialog cannot be confirmed against an
            // empty list.
            BusyIndicator_prg.IsBusy = true;
            Ok_btn.IsEnabled = false;
            try
            {
                // The work runs on a pool thread through Task.Factory.StartNew, and the await
                // resumes on the UI thread so ItemsSource is set there.
                List_lbx.ItemsSource = await Task.Factory.StartNew(IteratorIdentifierAuth);
            }
            catch (Exception ex)
            {
            }
            finally
            {
                // Runs whether or not the load throws, so the busy overlay never stays up and OK
                // is always re-enabled.
                BusyIndicator_prg.IsBusy = false;
                Ok_btn.IsEnabled = true;
            }
        }

        private void ChangeRecord(object instance, RoutedEventArgs cont)
        {
        }
    }
}

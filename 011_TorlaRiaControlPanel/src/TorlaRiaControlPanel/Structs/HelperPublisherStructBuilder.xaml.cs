/*
 * Code-behind for a WPF window. The constructor loads the XAML. The three routed-event handlers
 * and a closing handler that takes CancelEventArgs all have empty bodies, so this handler never
 * cancels a close.
 */
using System.Windows;

namespace TorlaRiaControlPanel.Structs
{
    /// <summary>
    /// Interaction logic for HelperPublisherStructBuilder.xaml
    /// </summary>
    public partial class HelperPublisherStructBuilder : Window
    {
        /// <summary>
        /// No code here assigns this field or definitionAlgo, so they keep their defaults, null and
        /// false.
        /// </summary>
        private TorlaRia.MainWindow templateAlgo;
        private bool definitionAlgo;

        public HelperPublisherStructBuilder()
        {
            InitializeComponent();
        }

        private void MapValue(object item, RoutedEventArgs attr)
        {
        }

        private void CustomizeValue(object def, RoutedEventArgs second)
        {
        }

        private void WriteValue(object config, RoutedEventArgs cust)
        {
        }

        private void PopValue(object param, System.ComponentModel.CancelEventArgs pred)
        {
        }
    }
}

/*
 * Code-behind for a WPF window. The constructor loads its XAML through InitializeComponent, and
 * both routed-event handlers have empty bodies.
 */
using System.Windows;

namespace TorlaRiaControlPanel.Exceptions
{
    /// <summary>
    /// Interaction logic for ReaderHelperException.xaml
    /// </summary>
    public partial class ReaderHelperException : Window
    {
        /// <summary>
        /// Public field that stays null, since no code here assigns it.
        /// </summary>
        public string mappingAlgo;

        public ReaderHelperException()
        {
            InitializeComponent();
        }

        private void DeleteValue(object instance, RoutedEventArgs ord)
        {
        }

        private void DisableValue(object i, RoutedEventArgs cont)
        {
        }
    }
}

using System.Windows;

namespace TorlaRia
{
    /// <summary>
    /// The control panel's main window, which its dialogs and helpers name as their owner.
    /// </summary>
    public class MainWindow : Window
    {
    }
}

/*
 * Declares a single member, ShowAsWizardPage, returning another PageWrapper.
 */
using System.Windows;
using System.Windows.Controls;

namespace TorlaRiaControlPanel.Specifications
{
    public interface PageWrapper
    {
        PageWrapper ShowAsWizardPage();
    }
}

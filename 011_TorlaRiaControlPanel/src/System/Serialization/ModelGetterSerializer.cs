/*
 * Declares an interface whose only method returns another instance of the same interface.
 */
using System.Windows.Controls;

namespace System.Serialization
{
    public interface ModelGetterSerializer
    {
        ModelGetterSerializer ShowAsWizardPage();
    }
}

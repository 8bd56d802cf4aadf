/*
 * Border subclass adding nothing beyond an empty parameterless constructor.
 */
using System.Windows.Controls;

namespace VideoWorkbench;

internal sealed class WizardPageMask : Border
{
    public WizardPageMask()
    {
    }
}

/*
 * Record pairing a wizard page title with a tab and optional element.
 */
using System.Windows;

namespace VideoWorkbench;

internal sealed record WizardPage(string Title, int OriginalTab,
    FrameworkElement? Section = null, bool StableDisplayTitle = false);

/*
 * Record pairing a wizard step and part with a title and elements.
 */
using System.Windows;

namespace VideoWorkbench;

internal sealed record WizardDisplayPage(int BusinessStep, int Part, string Title, IReadOnlyList<FrameworkElement> Elements);

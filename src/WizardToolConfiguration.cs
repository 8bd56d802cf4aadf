/*
 * Holds the wizard's tabs, pages, configuration element and review panel together.
 */
using System.Windows.Controls;
using System.Windows;

namespace VideoWorkbench;

internal sealed record WizardToolConfiguration(TabControl Tabs, IReadOnlyList<WizardPage> Pages, FrameworkElement Configuration, StackPanel Review);

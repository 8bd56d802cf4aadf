using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace VideoWorkbench;

/// <summary>
/// Shows a studio dialog one business step at a time, with 上一步/下一步 in its command row. The
/// steps point into the dialog's tabs; a tool dialog that configures nothing itself gets its body
/// turned into steps when it loads.
/// </summary>
internal static class StudioWizard
{
    private static readonly ConditionalWeakTable<Window, WizardState> states = new();
    private static readonly ConditionalWeakTable<Button, StepRange> commandSteps = new();
    private static ResourceDictionary? surface;

    private sealed record StepRange(int First, int Last);

    internal static ResourceDictionary Surface
    {
        get
        {
            Register();
            return surface!;
        }
    }

    /// <summary>
    /// Loads the wizard surface once and hooks tool dialogs, so each UtilityDialog that has not
    /// configured its own steps becomes a wizard when it loads. Later calls do nothing.
    /// </summary>
    internal static void Register()
    {
        if (surface is not null) return;
        surface = new ResourceDictionary { Source = new Uri("WizardSurface.xaml", UriKind.Relative) };
        EventManager.RegisterClassHandler(typeof(UtilityDialog), FrameworkElement.LoadedEvent, new RoutedEventHandler(ToolLoaded));
    }

    /// <summary>
    /// The validator receives the current and the target business step for every move and throws
    /// to refuse it; next runs when a forward move leaves the current tab, and is expected to move
    /// the tab control itself.
    /// </summary>
    internal static void Configure(StudioDialog dialog, TabControl pages, IReadOnlyList<WizardPage> steps,
        Func<Task>? next = null, Func<int, int, Task>? validateForward = null)
    {
        ArgumentNullException.ThrowIfNull(dialog);
        ArgumentNullException.ThrowIfNull(pages);
        ArgumentNullException.ThrowIfNull(steps);
        if (steps.Count == 0) throw new ArgumentException("向导至少需要一个步骤。", nameof(steps));
        if (states.TryGetValue(dialog, out _)) throw new InvalidOperationException("这个窗口已经设置了步骤。");
        states.Add(dialog, new WizardState(dialog, pages, steps, next, validateForward, Surface));
    }

    /// <summary>Shows command only on business step step, or on step through lastStep.</summary>
    internal static void CommandSteps(Button command, int step, int? lastStep = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        commandSteps.AddOrUpdate(command, new StepRange(step, lastStep ?? step));
        // A button registered before the wizard exists follows step 0, where every wizard starts.
        DependencyObject? current = command;
        while (current is not null and not Window) current = Parent(current);
        ShowCommand(command, current is Window window && State(window) is { } state ? state.Step : 0);
    }

    internal static void ShowCommand(Button command, int step)
    {
        if (commandSteps.TryGetValue(command, out var range))
            command.Visibility = step >= range.First && step <= range.Last ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The element's container as the dialog built it: masks the wizard wrapped around elements
    /// are skipped, so hiding the result hides the whole field.
    /// </summary>
    internal static DependencyObject? BusinessParent(DependencyObject element)
    {
        ArgumentNullException.ThrowIfNull(element);
        var parent = Parent(element);
        while (parent is WizardPageMask) parent = Parent(parent);
        return parent;
    }

    internal static WizardState? State(Window dialog) => states.TryGetValue(dialog, out var state) ? state : null;

    /// <summary>A tab host without tab headers or chrome; the wizard switches its pages.</summary>
    internal static TabControl CreatePages() => new()
    {
        Template = (ControlTemplate)Surface["WizardPagesTemplate"],
        Background = Brushes.Transparent,
        BorderThickness = new Thickness(0),
        Padding = new Thickness(0)
    };

    /// <summary>
    /// The root first, then its logical descendants in document order. The logical tree also
    /// reaches the content of tabs that are not selected.
    /// </summary>
    internal static IEnumerable<DependencyObject> Descendants(DependencyObject root)
    {
        ArgumentNullException.ThrowIfNull(root);
        var pending = new Stack<DependencyObject>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            var item = pending.Pop();
            yield return item;
            var children = LogicalTreeHelper.GetChildren(item).OfType<DependencyObject>().ToArray();
            for (var index = children.Length - 1; index >= 0; index--) pending.Push(children[index]);
        }
    }

    private static DependencyObject? Parent(DependencyObject element)
        => LogicalTreeHelper.GetParent(element) ?? (element is Visual ? VisualTreeHelper.GetParent(element) : null);

    private static void ToolLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not UtilityDialog dialog || states.TryGetValue(dialog, out _)) return;
        WizardToolConfiguration tool;
        // A body that holds only its header has nothing to step through and stays as it is.
        try { tool = StudioWizardToolPages.Build(dialog.Body); }
        catch (ArgumentException) { return; }
        tool.Review.Children.Add(new TextBlock
        {
            Text = "核对前面各步的设置，确认无误后使用下方按钮开始处理。",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 4)
        });
        Configure(dialog, tool.Tabs, tool.Pages);
    }
}

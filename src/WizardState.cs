using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace VideoWorkbench;

/// <summary>
/// One configured wizard: the business steps, the display pages the pager cut them into so each
/// fits the visible area, and the page shown now.
/// </summary>
internal sealed class WizardState
{
    private readonly StudioDialog dialog;
    private readonly TabControl pages;
    private readonly IReadOnlyList<WizardPage> steps;
    private readonly Func<Task>? next;
    private readonly Func<int, int, Task>? validate;
    private readonly ScrollViewer viewport;
    private readonly WizardViewportPager pager;
    private readonly TextBlock heading = new() { FontSize = 15, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 8) };
    private readonly Button previous = new() { Content = "上一步", Margin = new Thickness(8, 8, 0, 0), Padding = new Thickness(14, 10, 14, 10), MinHeight = 40 };
    private readonly Button forward = new() { Content = "下一步", Margin = new Thickness(8, 8, 0, 0), Padding = new Thickness(14, 10, 14, 10), MinHeight = 40 };
    private int display, step;
    private bool built, navigating, selecting, rebuildQueued;
    private Size builtSize;

    /// <summary>The business step shown now.</summary>
    internal int Step => step;

    internal WizardState(StudioDialog dialog, TabControl pages, IReadOnlyList<WizardPage> steps, Func<Task>? next, Func<int, int, Task>? validate, ResourceDictionary surface)
    {
        this.dialog = dialog;
        this.pages = pages;
        this.steps = steps;
        this.next = next;
        this.validate = validate;
        viewport = LogicalTreeHelper.GetParent(dialog.Body) as ScrollViewer
            ?? throw new InvalidOperationException("向导需要窗口的滚动内容区。");
        pager = new WizardViewportPager(dialog.Body, viewport, (ControlTemplate)surface["WizardExpanderTemplate"]);
        // The pager paints the viewport white, so text that would inherit a dark dialog's light
        // foreground gets the surface text colour instead.
        viewport.Foreground = (Brush)surface["WizardSurfaceText"];
        // Tab headers would let the user skip the validator, so only the selected content shows.
        pages.Template = (ControlTemplate)surface["WizardPagesTemplate"];
        dialog.Body.Children.Insert(dialog.Body.Children.OfType<FeatureHeader>().Select(header => dialog.Body.Children.IndexOf(header) + 1).DefaultIfEmpty(0).Max(), heading);
        dialog.Commands.Children.Insert(0, previous);
        dialog.Commands.Children.Insert(1, forward);
        previous.Click += async (_, _) => await MoveAsync(display - 1);
        forward.Click += async (_, _) => await MoveAsync(display + 1);
        // A tab chosen by the dialog itself (a restored task, its own next action) moves the
        // wizard to the first step on that tab.
        pages.SelectionChanged += (_, e) => { if (ReferenceEquals(e.Source, pages)) FollowTab(); };
        // Pages are cut to the viewport, so they are built once it has a size and again when the
        // size changes.
        viewport.SizeChanged += (_, e) =>
        {
            if (!built || Math.Abs(e.NewSize.Height - builtSize.Height) > 1 || Math.Abs(e.NewSize.Width - builtSize.Width) > 1) QueueRebuild();
        };
        dialog.Loaded += (_, _) => QueueRebuild();
        QueueRebuild();
        SelectTab(steps[0].OriginalTab);
        Refresh();
    }

    /// <summary>Shows the first display page of a business step, without the validator.</summary>
    internal void ShowBusinessStep(int step)
    {
        if (step < 0 || step >= steps.Count) throw new ArgumentOutOfRangeException(nameof(step));
        if (!built)
        {
            this.step = step;
            SelectTab(steps[step].OriginalTab);
            Refresh();
            return;
        }
        Show(IndexOf(step, 0));
    }

    private void QueueRebuild()
    {
        if (rebuildQueued) return;
        rebuildQueued = true;
        dialog.Dispatcher.InvokeAsync(Rebuild, DispatcherPriority.Loaded);
    }

    private void Rebuild()
    {
        rebuildQueued = false;
        if (viewport.ActualHeight <= 0) return;
        var (target, part) = built && display < pager.Pages.Count ? (pager.Pages[display].BusinessStep, pager.Pages[display].Part) : (step, 0);
        pager.Restore();
        pager.Build(steps, Roots);
        built = true;
        builtSize = new Size(viewport.ActualWidth, viewport.ActualHeight);
        Show(IndexOf(target, part));
    }

    private IReadOnlyList<FrameworkElement> Roots(int index)
    {
        if (steps[index].Section is { } section) return [section];
        var tab = steps[index].OriginalTab;
        if (tab < 0 || tab >= pages.Items.Count) return [];
        return pages.Items[tab] switch
        {
            TabItem { Content: FrameworkElement content } => [content],
            FrameworkElement element => [element],
            _ => []
        };
    }

    /// <summary>
    /// The display page for a business step and part; a part beyond the step's pages gives its
    /// last page, a step without pages the next step that has one.
    /// </summary>
    private int IndexOf(int step, int part)
    {
        var found = -1;
        for (var index = 0; index < pager.Pages.Count; index++)
        {
            var page = pager.Pages[index];
            if (page.BusinessStep == step && (found < 0 || page.Part <= part)) found = index;
            else if (page.BusinessStep > step && found < 0) return index;
        }
        return found < 0 ? pager.Pages.Count - 1 : found;
    }

    private void Show(int index)
    {
        if (pager.Pages.Count == 0) return;
        index = Math.Clamp(index, 0, pager.Pages.Count - 1);
        display = index;
        step = pager.Pages[index].BusinessStep;
        SelectTab(steps[step].OriginalTab);
        pager.Show(index);
        Refresh();
    }

    private async Task MoveAsync(int target)
    {
        if (navigating || !built || target < 0 || target >= pager.Pages.Count) return;
        var destination = pager.Pages[target];
        var from = step;
        navigating = true;
        Refresh();
        try
        {
            if (destination.BusinessStep != from)
            {
                if (validate is not null) await validate(from, destination.BusinessStep);
                if (next is not null && destination.BusinessStep > from && steps[destination.BusinessStep].OriginalTab != steps[from].OriginalTab) await next();
            }
            // The pages may have been rebuilt while the checks ran, so the target is found again.
            Show(IndexOf(destination.BusinessStep, destination.Part));
        }
        catch (Exception error)
        {
            dialog.Message.Text = StudioUserText.Reason(error);
        }
        finally
        {
            navigating = false;
            Refresh();
        }
    }

    private void FollowTab()
    {
        if (selecting || navigating || pages.SelectedIndex < 0 || steps[step].OriginalTab == pages.SelectedIndex) return;
        for (var index = 0; index < steps.Count; index++)
        {
            if (steps[index].OriginalTab != pages.SelectedIndex) continue;
            ShowBusinessStep(index);
            return;
        }
    }

    private void SelectTab(int tab)
    {
        if (tab < 0 || tab >= pages.Items.Count || pages.SelectedIndex == tab) return;
        selecting = true;
        try { pages.SelectedIndex = tab; }
        finally { selecting = false; }
    }

    private void Refresh()
    {
        var title = built && display < pager.Pages.Count ? pager.Pages[display].Title : steps[step].Title;
        heading.Text = $"第 {step + 1}/{steps.Count} 步 · {title}";
        var last = built ? display >= pager.Pages.Count - 1 : step >= steps.Count - 1;
        previous.IsEnabled = !navigating && (built ? display > 0 : step > 0);
        forward.IsEnabled = !navigating;
        forward.Visibility = last ? Visibility.Collapsed : Visibility.Visible;
        foreach (var command in StudioWizard.Descendants(dialog.Commands).OfType<Button>()) StudioWizard.ShowCommand(command, step);
    }
}

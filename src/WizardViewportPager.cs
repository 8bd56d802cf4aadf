/*
 * Splits each wizard page's content into display pages that fit the height of a scroll viewport,
 * and shows one display page at a time. Build measures each root at the viewport's inner width.
 * Collect breaks tall containers down into units that are not split further, each with a height
 * and a short label, and Build packs those units greedily into pages. Show collapses the elements
 * that are not on the chosen page, wrapping them in a WizardPageMask where the parent allows it,
 * and also collapses containers and grid rows left empty. Original visibilities, size limits and
 * row heights are kept in the dictionaries so that Show and Restore can put them back.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace VideoWorkbench;

internal sealed class WizardViewportPager
{
    /// <summary>
    /// Panel that holds the wizard content, and the upper bound for the ancestor walks in Overhead
    /// and IsMasked.
    /// </summary>
    private readonly StackPanel body;
    internal ScrollViewer Viewport => viewport;
    private readonly ScrollViewer viewport;
    /// <summary>
    /// Visibility that each collapsed target had before Hide collapsed it. TryAdd keeps the first
    /// recorded value.
    /// </summary>
    private readonly Dictionary<FrameworkElement, Visibility> hidden = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Height, MinHeight and MaxHeight that an element had before Limit first clamped it. Restore
    /// writes them back.
    /// </summary>
    private readonly Dictionary<FrameworkElement, (double Height, double Minimum, double Maximum)> dimensions = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Elements that Collect descended through instead of treating them as units. They are added
    /// before their children, so nested containers come later in the list.
    /// </summary>
    private readonly List<FrameworkElement> containers = [];
    /// <summary>
    /// Original heights of grid rows that Show set to zero.
    /// </summary>
    private readonly Dictionary<RowDefinition, GridLength> rows = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Elements that Collect placed into units. Show uses them to decide whether a container has
    /// anything left visible.
    /// </summary>
    private readonly HashSet<FrameworkElement> atoms = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Maps a wrapped element to the WizardPageMask that now sits in its place in the parent.
    /// </summary>
    private readonly Dictionary<FrameworkElement, WizardPageMask> masks = new(ReferenceEqualityComparer.Instance);
    private readonly ControlTemplate expanderTemplate;

    internal IReadOnlyList<WizardDisplayPage> Pages { get; private set; } = [];
    /// <summary>
    /// True only once the viewport has a real height and the body is no taller than it. The extra 1
    /// absorbs rounding in layout sizes.
    /// </summary>
    internal bool Fits => viewport.ViewportHeight > 0 && body.ActualHeight <= viewport.ViewportHeight + 1;

    internal WizardViewportPager(StackPanel body, ScrollViewer viewport, ControlTemplate expanderTemplate)
    {
        this.body = body;
        this.viewport = viewport;
        this.expanderTemplate = expanderTemplate;
        // Content is paged rather than scrolled by the user, so the vertical bar is hidden.
        // Disabling horizontal scrolling makes content measure to the viewport width.
        viewport.VerticalScrollBarVisibility = ScrollBarVisibility.Hidden;
        viewport.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        viewport.CanContentScroll = false;
        viewport.Background = ProductVisuals.Brush("#FFFFFF");
        viewport.Padding = new(14, 10, 14, 10);
    }

    /// <summary>
    /// Undoes what Show and Limit did and empties the per-build lists. Masks stay in the tree but
    /// are made visible again.
    /// </summary>
    internal void Restore()
    {
        foreach (var (element, visibility) in hidden) element.SetCurrentValue(UIElement.VisibilityProperty, visibility);
        foreach (var mask in masks.Values) mask.Visibility = Visibility.Visible;
        hidden.Clear();
        foreach (var (element, original) in dimensions)
        {
            // Clears the clamps first so each recorded value is written against unclamped bounds.
            element.MinHeight = 0;
            element.MaxHeight = double.PositiveInfinity;
            element.Height = original.Height;
            element.MinHeight = original.Minimum;
            element.MaxHeight = original.Maximum;
        }
        dimensions.Clear();
        foreach (var (row, height) in rows) row.Height = height;
        rows.Clear();
        containers.Clear();
        atoms.Clear();
    }

    /// <summary>
    /// Makes each mask follow its wrapped element: a collapsed element collapses its mask, and any
    /// other state shows the mask.
    /// </summary>
    internal void SyncMasks()
    {
        foreach (var pair in masks) pair.Value.Visibility = pair.Key.Visibility == Visibility.Collapsed ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// roots(index) supplies the top-level elements of business page index. Each business page
    /// becomes one or more WizardDisplayPage entries in order.
    /// </summary>
    internal void Build(IReadOnlyList<WizardPage> businessPages, Func<int, IReadOnlyList<FrameworkElement>> roots)
    {
        ReleaseDetachedMasks();
        // Inner size of the viewport, with floors of 100 and 72 so that a viewport not yet laid
        // out still yields a usable target. The height also keeps 12 units of slack.
        var targetWidth = Math.Max(100, viewport.ActualWidth - viewport.Padding.Left - viewport.Padding.Right);
        var targetHeight = Math.Max(72, viewport.ActualHeight - viewport.Padding.Top - viewport.Padding.Bottom - 12);
        var physical = new List<WizardDisplayPage>();
        for (var index = 0; index < businessPages.Count; index++)
        {
            var units = new List<(IReadOnlyList<FrameworkElement> Elements, double Height, string Label)>();
            foreach (var element in roots(index))
            {
                TuneChrome(element);
                Measure(element, targetWidth);
                Collect(element, targetWidth, targetHeight, units, true);
            }
            var groups = new List<List<FrameworkElement>>();
            var labels = new List<string>();
            var current = new List<FrameworkElement>();
            double currentHeight = 0;
            var label = "";
            foreach (var unit in units)
            {
                // A unit starts a new group only when the current group is non-empty, so a single
                // unit taller than targetHeight still gets a page of its own. Example with a
                // target of 300 and units of 120, 150 and 80: 120+150=270 fits, 270+80=350 does
                // not, giving pages [120,150] and [80].
                if (current.Count > 0 && currentHeight + unit.Height > targetHeight)
                {
                    groups.Add(current);
                    labels.Add(label);
                    current = [];
                    currentHeight = 0;
                    label = "";
                }
                current.AddRange(unit.Elements);
                currentHeight += unit.Height;
                // A group takes its label from the first unit in it that has a non-empty label.
                if (label.Length == 0 && unit.Label.Length > 0) label = unit.Label;
            }
            if (current.Count > 0) { groups.Add(current); labels.Add(label); }
            // A business page with no units still produces one empty display page, so every
            // business page appears in Pages.
            if (groups.Count == 0) { groups.Add([]); labels.Add(""); }
            for (var page = 0; page < groups.Count; page++)
            {
                // One group keeps the business title. When StableDisplayTitle is set, groups are
                // numbered from 1. Otherwise a group uses its unit label and falls back to a
                // numbered title if that label is empty.
                var title = groups.Count == 1 ? businessPages[index].Title : businessPages[index].StableDisplayTitle ? businessPages[index].Title + " · " + (page + 1) : !string.IsNullOrEmpty(labels[page]) ? labels[page] : businessPages[index].Title + " · " + (page + 1);
                physical.Add(new WizardDisplayPage(index, page, title, groups[page]));
            }
        }
        Pages = physical;
    }

    /// <summary>
    /// Drops masks that are no longer usable. A mask that still wraps its source but has left the
    /// body is unwrapped, and the source gets its margin back from the mask. A mask that no longer
    /// wraps its source is only forgotten.
    /// </summary>
    private void ReleaseDetachedMasks()
    {
        var grids = StudioWizard.Descendants(body).ToHashSet(ReferenceEqualityComparer.Instance);
        foreach (var pair in masks.ToArray())
        {
            var source = pair.Key;
            var mask = pair.Value;
            if (grids.Contains(mask) && ReferenceEquals(mask.Child, source)) continue;
            masks.Remove(source);
            if (!ReferenceEquals(mask.Child, source)) continue;
            mask.Child = null;
            source.Margin = mask.Margin;
        }
    }

    /// <summary>
    /// Recursively turns an element into units. A tall container is split into its children, while
    /// a control paired with its caption, a preview or a leaf becomes one unit. root lets a
    /// collapsed top-level element or unwrapped content still be collected.
    /// </summary>
    private void Collect(FrameworkElement element, double width, double height,
        List<(IReadOnlyList<FrameworkElement> Elements, double Height, string Label)> units, bool root = false)
    {
        if (!root && element.Visibility == Visibility.Collapsed) return;
        if (element is FeatureHeader) return;
        // Looks through a mask to the element it wraps, keeping the same root flag.
        if (element is WizardPageMask mask && mask.Child is FrameworkElement masked) { Collect(masked, width, height, units, root); return; }
        if (element is ScrollViewer scroll && scroll.Content is FrameworkElement scrollContent)
        {
            containers.Add(scroll);
            scroll.VerticalScrollBarVisibility = ScrollBarVisibility.Hidden;
            Collect(scrollContent, width, height, units, true);
            return;
        }
        if (element is TabControl tabs && tabs.SelectedContent is FrameworkElement selected)
        {
            containers.Add(tabs);
            Collect(selected, width, height, units, true);
            return;
        }
        var size = element.DesiredSize;
        // Height left for the element once the chrome of its ancestors is taken off, never below
        // 48. The size checks below split a container only when its measured height exceeds this.
        var work = Math.Max(48, height - Overhead(element));
        if (element is MixPreviewPlayback preview)
        {
            Limit(preview.Media, work);
            Measure(preview, width);
            atoms.Add(preview);
            // A preview is kept whole with a fixed label, after its media has been limited to the
            // space left.
            units.Add(([preview], preview.DesiredSize.Height + Overhead(preview), "画面预览"));
            return;
        }
        if (element is StackPanel inline && inline.Orientation == Orientation.Vertical
            && inline.Children.Count == 2 && inline.Children[0] is TextBlock label && inline.Children[1] is Control input)
        {
            // Caption plus control in a two-child vertical stack stays together as one unit. The
            // control gets the space left after the caption and 16 units of spacing, never less
            // than 40.
            Limit(input, Math.Max(40, work - label.DesiredSize.Height - 16));
            Measure(inline, width);
            atoms.Add(inline);
            units.Add(([inline], inline.DesiredSize.Height + Overhead(inline), Label(inline)));
            return;
        }
        if (element is Border border && border.Child is FrameworkElement card && size.Height > work)
        {
            containers.Add(border);
            // The card inside the border is collected at the width that remains after the border's
            // horizontal padding.
            Collect(card, Math.Max(80, width - border.Padding.Left - border.Padding.Right), height, units, true);
            return;
        }
        if (element is Expander expander && expander.IsExpanded && expander.Content is FrameworkElement expanded && size.Height > work)
        {
            containers.Add(expander);
            Collect(expanded, Math.Max(80, width - 16), height, units, true);
            return;
        }
        if (element is StackPanel panel && panel.Orientation == Orientation.Vertical && size.Height > work && panel.Children.Count > 1)
        {
            containers.Add(panel);
            for (var index = 0; index < panel.Children.Count; index++)
            {
                if (panel.Children[index] is not FrameworkElement child || child.Visibility == Visibility.Collapsed) continue;
                // Inside a split stack, a caption followed by a visible text box, combo box or
                // slider becomes one unit. index++ then skips the control, which was already
                // placed.
                if (child is TextBlock && index + 1 < panel.Children.Count
                    && panel.Children[index + 1] is FrameworkElement next && next.Visibility != Visibility.Collapsed
                    && next is TextBox or ComboBox or Slider)
                {
                    Limit(next, Math.Max(40, work - child.DesiredSize.Height - 8));
                    Measure(next, width);
                    atoms.Add(child);
                    atoms.Add(next);
                    // Unit height is both desired heights plus the larger of the two overheads,
                    // since they share one parent.
                    units.Add(([child, next], child.DesiredSize.Height + next.DesiredSize.Height + Math.Max(Overhead(child), Overhead(next)), Label(child)));
                    index++;
                    continue;
                }
                Collect(child, width, height, units);
            }
            return;
        }
        if (element is WrapPanel wrap && size.Height > work && wrap.Children.Count > 1)
        {
            containers.Add(wrap);
            foreach (var child in wrap.Children.OfType<FrameworkElement>().ToArray()) Collect(child, width, height, units);
            return;
        }
        // Grids are split only when no child spans rows, so that ordering children by row keeps
        // the visual order. UniformGrid children are measured at the width of a single column.
        if (element is Panel grid && size.Height > work && grid.Children.Count > 1
            && (grid is UniformGrid || grid is Grid && grid.Children.OfType<FrameworkElement>().All(item => Grid.GetRowSpan(item) == 1)))
        {
            containers.Add(grid);
            foreach (var child in grid.Children.OfType<FrameworkElement>().OrderBy(item => grid is Grid ? Grid.GetRow(item) : 0))
                Collect(child, grid is UniformGrid columns && columns.Columns > 1 ? width / columns.Columns : width, height, units);
            return;
        }
        if (element is StackPanel single && single.Orientation == Orientation.Vertical
            && single.Children.Count == 1 && single.Children[0] is FrameworkElement formLayout && size.Height > work)
        {
            containers.Add(single);
            Collect(formLayout, width, height, units, true);
            return;
        }
        if (element is DataGrid or ListBox or TextBox)
            Limit(element, Math.Max(48, work - 8));
        if (size.Height > work && element is MediaElement or Image)
            Limit(element, work);
        Measure(element, width);
        atoms.Add(element);
        // Leaf unit. A height of at least 1 lets elements that measure as zero still count when
        // pages are packed.
        units.Add(([element], Math.Max(1, element.DesiredSize.Height) + Overhead(element), Label(element)));
    }

    /// <summary>
    /// Adds up the vertical chrome between an element and the body: each ancestor's margins, border
    /// padding and thickness, tab padding, and an expander header. The header counts as 40 with the
    /// pager's own template, and otherwise as the expander's height minus its content and margins,
    /// at least 40.
    /// </summary>
    private double Overhead(FrameworkElement element)
    {
        double space = 0;
        DependencyObject? parent = LogicalTreeHelper.GetParent(element);
        while (parent is FrameworkElement framework && framework != body && framework != viewport)
        {
            space += framework.Margin.Top + framework.Margin.Bottom;
            if (framework is Border border) space += border.Padding.Top + border.Padding.Bottom + border.BorderThickness.Top + border.BorderThickness.Bottom;
            else if (framework is Expander expander) space += ReferenceEquals(expander.Template, expanderTemplate) ? 40 : Math.Max(40, expander.DesiredSize.Height - ((expander.Content as FrameworkElement)?.DesiredSize.Height ?? 0) - framework.Margin.Top - framework.Margin.Bottom);
            else if (framework is TabControl tabs) space += tabs.Padding.Top + tabs.Padding.Bottom;
            // Falls back to the visual parent when there is no logical one, for example inside
            // templates.
            parent = LogicalTreeHelper.GetParent(framework) ?? VisualTreeHelper.GetParent(framework);
        }
        return space;
    }

    /// <summary>
    /// Caps an element's height at maximum. The original values are recorded only on the first
    /// clamp, so a second call cannot overwrite them with values that are already clamped.
    /// </summary>
    private void Limit(FrameworkElement element, double maximum)
    {
        if (element.DesiredSize.Height <= maximum && element.MinHeight <= maximum) return;
        if (!dimensions.ContainsKey(element))
            dimensions.Add(element, (element.Height, element.MinHeight, element.MaxHeight));
        element.MinHeight = Math.Min(element.MinHeight, maximum);
        element.MaxHeight = Math.Min(element.MaxHeight, maximum);
        if (!double.IsNaN(element.Height)) element.Height = Math.Min(element.Height, maximum);
        // A multi-line text box that has been shortened can still reach all its text through a
        // scroll bar.
        if (element is TextBox box && box.AcceptsReturn) box.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
    }

    /// <summary>
    /// Tightens spacing before measuring: borders that hold panels get padding capped at 16 and 6
    /// and vertical margins capped at 3, and expanders get vertical margins capped at 2 and the
    /// pager's template. Masks are left alone.
    /// </summary>
    private void TuneChrome(FrameworkElement root)
    {
        foreach (var element in StudioWizard.Descendants(root).OfType<FrameworkElement>())
        {
            if (element is Border border && border.Child is Panel && element is not WizardPageMask)
            {
                var p = border.Padding;
                border.Padding = new(Math.Min(16, p.Left), Math.Min(6, p.Top), Math.Min(16, p.Right), Math.Min(6, p.Bottom));
                var m = border.Margin;
                border.Margin = new(m.Left, Math.Min(3, m.Top), m.Right, Math.Min(3, m.Bottom));
            }
            if (element is Expander expander)
            {
                if (expanderTemplate is not null) expander.Template = expanderTemplate;
                var m = expander.Margin;
                expander.Margin = new(m.Left, Math.Min(2, m.Top), m.Right, Math.Min(2, m.Bottom));
            }
        }
    }

    private static void Measure(FrameworkElement element, double width)
    {
        if (element.Visibility == Visibility.Collapsed) return;
        // Invalidates every descendant so sizes changed by Limit are measured again instead of
        // read from a cache. Infinite height makes DesiredSize the natural height.
        foreach (var item in StudioWizard.Descendants(element).OfType<FrameworkElement>()) item.InvalidateMeasure();
        element.Measure(new(Math.Max(40, width), double.PositiveInfinity));
    }

    /// <summary>
    /// Starts from the state left by the previous call. An index outside Pages stops after that
    /// undo step, which leaves everything visible.
    /// </summary>
    internal void Show(int displayIndex)
    {
        foreach (var (element, visibility) in hidden) element.SetCurrentValue(UIElement.VisibilityProperty, visibility);
        SyncMasks();
        hidden.Clear();
        foreach (var (row, height) in rows) row.Height = height;
        rows.Clear();
        if (displayIndex < 0 || displayIndex >= Pages.Count) return;
        // Everything inside the chosen page stays visible.
        var keep = Pages[displayIndex].Elements.SelectMany(StudioWizard.Descendants).OfType<FrameworkElement>().ToHashSet(ReferenceEqualityComparer.Instance);
        foreach (var element in Pages.SelectMany(page => page.Elements).Distinct(ReferenceEqualityComparer.Instance).OfType<FrameworkElement>().ToArray())
        {
            // An element that contains kept content is an ancestor of the page, so it must stay
            // visible as well.
            if (keep.Contains(element) || StudioWizard.Descendants(element).OfType<FrameworkElement>().Any(keep.Contains)) continue;
            Hide(element);
        }
        // Reversed order handles inner containers first, so an outer container sees that they are
        // already collapsed.
        foreach (var container in containers.AsEnumerable().Reverse().Distinct(ReferenceEqualityComparer.Instance).OfType<FrameworkElement>())
        {
            var members = StudioWizard.Descendants(container).OfType<FrameworkElement>().Where(atoms.Contains).ToArray();
            // A container whose collected units are all hidden is collapsed as a whole, so its own
            // chrome takes no space.
            if (members.Length > 0 && members.All(IsMasked)) Hide(container);
            if (container is not Grid grid) continue;
            for (var row = 0; row < grid.RowDefinitions.Count; row++)
            {
                // A row whose children are all hidden gets zero height. A row with no children
                // counts as all hidden too.
                if (!grid.Children.OfType<FrameworkElement>().Where(item => Grid.GetRow(item) == row).All(IsMasked)) continue;
                rows.TryAdd(grid.RowDefinitions[row], grid.RowDefinitions[row].Height);
                grid.RowDefinitions[row].Height = new(0);
            }
        }
        // Every page opens at the top. The invalidated body then lays out the newly visible set.
        viewport.ScrollToTop();
        body.InvalidateMeasure();
    }

    /// <summary>
    /// Collapses the mask around an element, or the element itself when it cannot be wrapped. An
    /// element that is already collapsed is left untouched, so no visibility is recorded for it.
    /// </summary>
    private void Hide(FrameworkElement element)
    {
        if (element.Visibility == Visibility.Collapsed) return;
        var target = Mask(element);
        hidden.TryAdd(target, target.Visibility);
        target.SetCurrentValue(UIElement.VisibilityProperty, Visibility.Collapsed);
    }

    /// <summary>
    /// True when the element or any ancestor up to the body is collapsed, whether the pager or the
    /// application collapsed it.
    /// </summary>
    private bool IsMasked(FrameworkElement element)
    {
        DependencyObject? current = element;
        while (current is FrameworkElement framework)
        {
            if (framework.Visibility == Visibility.Collapsed) return true;
            if (framework == body) break;
            current = LogicalTreeHelper.GetParent(framework) ?? VisualTreeHelper.GetParent(framework);
        }
        return false;
    }

    /// <summary>
    /// Returns the element to collapse for a given element. A new mask takes the element's margin,
    /// grid cell, dock side and z-index, so it fills the same layout slot while the element's own
    /// Visibility stays under the application's control.
    /// </summary>
    private FrameworkElement Mask(FrameworkElement element)
    {
        if (element is WizardPageMask existing) return existing;
        if (masks.TryGetValue(element, out var mask)) return mask;
        var parent = LogicalTreeHelper.GetParent(element);
        // Other parents cannot have a child swapped in place, so the element is collapsed
        // directly.
        if (parent is not Panel and not Decorator and not Expander) return element;
        mask = new WizardPageMask
        {
            HorizontalAlignment = element.HorizontalAlignment,
            VerticalAlignment = element.VerticalAlignment,
            Margin = element.Margin
        };
        element.Margin = new(0);
        Grid.SetRow(mask, Grid.GetRow(element));
        Grid.SetColumn(mask, Grid.GetColumn(element));
        Grid.SetRowSpan(mask, Grid.GetRowSpan(element));
        Grid.SetColumnSpan(mask, Grid.GetColumnSpan(element));
        DockPanel.SetDock(mask, DockPanel.GetDock(element));
        Panel.SetZIndex(mask, Panel.GetZIndex(element));
        if (parent is Panel panel)
        {
            var index = panel.Children.IndexOf(element);
            panel.Children.RemoveAt(index);
            mask.Child = element;
            panel.Children.Insert(index, mask);
        }
        else if (parent is Decorator decorator)
        {
            // The old parent is cleared first because an element can have only one logical parent
            // at a time. The same applies to the expander branch.
            decorator.Child = null;
            mask.Child = element;
            decorator.Child = mask;
        }
        else if (parent is Expander expander)
        {
            expander.Content = null;
            mask.Child = element;
            expander.Content = mask;
        }
        masks.Add(element, mask);
        return mask;
    }

    /// <summary>
    /// Short page label for a unit. A leading two-digit number followed by a space is removed, so
    /// "03 Audio" becomes "Audio". Labels that are empty, longer than 26 characters or span more
    /// than one line return "".
    /// </summary>
    private static string Label(FrameworkElement element)
    {
        var result = element switch
        {
            TextBlock text => text.Text,
            Expander expander => expander.Header as string ?? "",
            DataGrid => "素材与列表",
            ListBox => "选择素材",
            _ => StudioWizard.Descendants(element).OfType<TextBlock>()
                .FirstOrDefault(text => text.Visibility != Visibility.Collapsed && !string.IsNullOrWhiteSpace(text.Text))?.Text ?? ""
        };
        result = result.Trim();
        if (result.Length > 2 && char.IsDigit(result[0]) && char.IsDigit(result[1]) && char.IsWhiteSpace(result[2]))
            result = result[2..].TrimStart();
        return result.Length is > 0 and <= 26 && !result.Contains('\n') ? result : "";
    }
}

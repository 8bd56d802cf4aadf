/*
 * Handles the main window's home page and tool browser: mouse clicks on the preview and the media
 * library, layout passes that resize the home page to the scroll viewer's width, search filtering
 * of the grouped tool buttons, and opening tool cards. Most actions are passed to SafeAsync as
 * delegates rather than awaited directly. The layout and filter helpers are static and take every
 * element they change as a parameter.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace VideoWorkbench;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Walks up the visual tree from the clicked element. A click anywhere inside a Button returns
    /// unhandled so that button can process it. Any other click adds the selected library job to
    /// the track.
    /// </summary>
    private async void Preview_MouseDown(object sender, MouseButtonEventArgs e)
    {
        DependencyObject? source = e.OriginalSource as DependencyObject;
        while (source != null)
        {
            if (source is Button)
            {
                return;
            }
            source = VisualTreeHelper.GetParent(source);
        }

        if (mediaLibrary.SelectedItem is TranscodeJob job)
        {
            // Set before the await, because routing of the event carries on once the handler
            // yields.
            e.Handled = true;
            await SafeAsync(() => AddToTrackAsync([job]));
        }
    }

    private async void Library_MouseDown(object? sender, MouseButtonEventArgs e)
    {
        // Only a middle-button click acts, and only when a TranscodeJob is selected.
        if (e.ChangedButton != MouseButton.Middle || mediaLibrary.SelectedItem is not TranscodeJob job)
            return;
        e.Handled = true;
        await SafeAsync(() => RemoveLibraryAsync([job], true));
    }

    /// <summary>
    /// True only when the track is locked and at least one clip's Source is in paths. An empty set
    /// always gives false.
    /// </summary>
    private static bool IsLockedTrackUsing(CompositionTrack track, HashSet<string> paths)
        => track.Locked && track.Clips.Any(clip => paths.Contains(clip.Source));

    private async Task SelectCanvasRatioAsync(Popup popup, string value)
    {
        // The popup is closed first, so it does not stay open while the ratio is applied.
        popup.IsOpen = false;
        await SafeAsync(() =>
        {
            SetCanvasRatio(value);
            return Task.CompletedTask;
        });
    }

    private Task ShowProductEditorAsync()
    {
        ShowProductEditor();
        return Task.CompletedTask;
    }

    private async Task EditHomeCardsSafelyAsync()
    {
        await SafeAsync(EditHomeCardsAsync);
    }

    private static void ShowHomeCards(UniformGrid cards, FrameworkElement allTools)
    {
        cards.Visibility = Visibility.Visible;
        allTools.Visibility = Visibility.Collapsed;
    }

    private static void ShowAllHomeTools(UniformGrid cards, FrameworkElement allTools)
    {
        cards.Visibility = Visibility.Collapsed;
        allTools.Visibility = Visibility.Visible;
    }

    private static void LayoutHomePage(ScrollViewer scroll, StackPanel body, StackPanel introduction, Grid hero, UniformGrid cards, StackPanel switches)
    {
        // The body width is the viewer width minus 96, clamped to 250–1580. For example, 1000
        // gives 904, and 300 gives 204, which is raised to 250.
        var width = Math.Min(1580d, Math.Max(250d, scroll.ActualWidth - 96d));
        body.Width = width;
        // First() throws if the introduction has no TextBlock child.
        introduction.Children.OfType<TextBlock>().First().FontSize = width < 850d ? 25 : 29;
        // Rows are added only on the first pass, so repeated layout calls do not keep adding rows.
        if (hero.RowDefinitions.Count == 0)
        {
            hero.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            hero.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }
        // Below 940 the switches move to row 1, column 0, spanning two columns under the hero.
        // With width 904 the layout is stacked, and the cards also take the smaller sizes used
        // below 1100.
        var stacked = width < 940d;
        cards.Resources["ProductCardIconSize"] = width < 1100d ? 38d : 48d;
        foreach (var card in cards.Children.OfType<Button>())
        {
            card.Padding = width < 1100d ? new Thickness(16, 18, 16, 18) : new Thickness(22, 20, 22, 20);
            card.FontSize = width < 1100d ? 15 : 18;
        }
        Grid.SetRow(switches, stacked ? 1 : 0);
        Grid.SetColumn(switches, stacked ? 0 : 1);
        Grid.SetColumnSpan(switches, stacked ? 2 : 1);
        switches.HorizontalAlignment = HorizontalAlignment.Right;
        switches.Margin = stacked ? new Thickness(0, 20, 0, 0) : new Thickness(24, 0, 0, 0);
    }

    private async Task OpenHomeCardSafelyAsync(WorkflowToolSpec spec)
    {
        await SafeAsync(() => OpenHomeCardAsync(spec));
    }

    private static bool IsToolIncluded(KeyValuePair<string, GuidedTool> pair, HashSet<string> excluded)
        => !excluded.Contains(FeatureNames.Display(pair.Key));

    private static bool IsInToolCategory(KeyValuePair<string, GuidedTool> pair, string title)
        => ProductToolCategory(FeatureNames.Display(pair.Key)) == title;

    private static void FilterTools(TextBox search, TextBlock placeholder, List<(FrameworkElement Section, UniformGrid Grid, List<(Button Button, string Name)> Tools)> groups, TextBlock count)
    {
        // An empty trimmed query matches every tool and shows the placeholder. Otherwise a tool
        // matches when its search text contains the query, ignoring case.
        var query = search.Text.Trim();
        var total = 0;
        placeholder.Visibility = query.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        foreach (var group in groups)
        {
            var visible = 0;
            foreach (var (button, name) in group.Tools)
            {
                var match = query.Length == 0 || ToolSearchText(name).Contains(query, StringComparison.OrdinalIgnoreCase);
                button.Visibility = match ? Visibility.Visible : Visibility.Collapsed;
                if (match)
                    visible++;
            }
            // A section whose tools all fail to match is hidden as a whole.
            group.Section.Visibility = visible > 0 ? Visibility.Visible : Visibility.Collapsed;
            total += visible;
        }
        count.Text = total == 0 ? "没有找到相关工具，请换个关键词。" : $"{total} 项工具 · 编辑类工具使用当前工作区素材";
    }

    private static void LayoutToolGroups(StackPanel root, List<(FrameworkElement Section, UniformGrid Grid, List<(Button Button, string Name)> Tools)> groups)
    {
        // Uses three columns when the root is narrower than 1120, otherwise four.
        foreach (var group in groups)
            group.Grid.Columns = root.ActualWidth < 1120d ? 3 : 4;
    }

    private async Task OpenProductToolCardAsync(GuidedTool tool, string name)
    {
        await SafeAsync(async () =>
        {
            ShowProductEditor();
            UpdateToolDetails();
            // A disabled tool is not opened. Instead, the 全部 category is checked and the search
            // box is filled with the tool's display name. The status line then shows the tool's
            // tooltip, or a fallback hint if it has none.
            if (!tool.Original.IsEnabled)
            {
                toolCategories["全部"].IsChecked = true;
                toolSearch.Text = FeatureNames.Display(name);
                status.Text = FeatureNames.Display(name) + "：" + (tool.Original.ToolTip?.ToString() ?? "请先导入素材并选择要处理的片段。");
                return;
            }
            await tool.Open();
        });
    }

    private async Task RunBeginnerToolAsync(string name)
    {
        await BeginnerActionAsync(() => RunGuidedToolAsync(name));
    }
}

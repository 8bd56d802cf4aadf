/*
 * Turns a feature's body panel into wizard pages. Every child except the header moves into a new
 * configuration panel, and an empty actions panel is appended. If exactly one outermost tab
 * control can be reused, each of its tabs becomes a page and its header strip is hidden. Otherwise
 * the whole configuration becomes one page inside a new single-item tab control. In both cases a
 * final review page showing the actions panel comes last.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace VideoWorkbench;

internal static class StudioWizardToolPages
{
    internal static WizardToolConfiguration Build(StackPanel body)
    {
        ArgumentNullException.ThrowIfNull(body);
        // The header stays in the body. ToArray takes a snapshot because the loop below changes
        // body.Children.
        var content = body.Children.OfType<UIElement>()
            .Where(child => child is not FeatureHeader)
            .ToArray();
        if (content.Length == 0)
            throw new ArgumentException("这个功能没有可转换的操作内容。", nameof(body));
        var configuration = new StackPanel { HorizontalAlignment = HorizontalAlignment.Stretch };
        foreach (var child in content)
        {
            // An element can have only one parent, so it must leave the body before being added to
            // the new panel.
            body.Children.Remove(child);
            configuration.Children.Add(child);
        }
        var actions = new StackPanel { Margin = new Thickness(0, 12, 0, 8) };
        body.Children.Add(configuration);
        body.Children.Add(actions);
        // Tab controls nested inside another tab control are skipped; they stay inside their outer
        // tab's page.
        var independentTabs = FindOutermostTabs(configuration).ToArray();
        // The original tabs are reused only when there is exactly one outermost tab control and
        // every item is a TabItem with FrameworkElement content. Otherwise the fallback below
        // runs.
        if (independentTabs.Length == 1 && CanUseOriginalTabs(independentTabs[0]))
        {
            var tabs = independentTabs[0];
            var pages = tabs.Items.Cast<TabItem>()
                .Select((tab, index) => new WizardPage(PageTitle(tab, index), index, (FrameworkElement)tab.Content, false))
                .ToList();
            // The review page uses the last tab index, so the tab control stays on its last tab
            // while the actions are shown.
            pages.Add(new WizardPage("核对并执行", tabs.Items.Count - 1, actions, false));
            HideTabHeaders(tabs);
            return new WizardToolConfiguration(tabs, pages, configuration, actions);
        }
        // The fallback tab control has one empty item, so both pages use index 0 and show their
        // own panels.
        var created = new TabControl();
        created.Items.Add(new TabItem());
        created.SelectedIndex = 0;
        return new WizardToolConfiguration(
            created,
            [new WizardPage("选择与设置", 0, configuration, false), new WizardPage("核对并执行", 0, actions, false)],
            configuration,
            actions);
    }

    private static IEnumerable<TabControl> FindOutermostTabs(FrameworkElement configuration)
    {
        foreach (var candidate in StudioWizard.Descendants(configuration).OfType<TabControl>())
        {
            var nested = false;
            // The walk stops at the configuration panel, so tab controls above it never mark a
            // candidate as nested.
            for (var ancestor = Parent(candidate); ancestor is not null && !ReferenceEquals(ancestor, configuration); ancestor = Parent(ancestor))
            {
                if (ancestor is TabControl)
                {
                    nested = true;
                    break;
                }
            }
            if (!nested)
                yield return candidate;
        }
    }

    /// <summary>
    /// The logical parent is tried first. The visual parent covers template-generated elements, but
    /// VisualTreeHelper.GetParent accepts only Visual or Visual3D.
    /// </summary>
    private static DependencyObject? Parent(DependencyObject element)
        => LogicalTreeHelper.GetParent(element) ?? (element is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(element) : null);

    private static bool CanUseOriginalTabs(TabControl tabs)
        => tabs.Items.Count > 0
           && tabs.Items.OfType<TabItem>().Count() == tabs.Items.Count
           && tabs.Items.Cast<TabItem>().All(tab => tab.Content is FrameworkElement);

    private static string PageTitle(TabItem tab, int index)
    {
        // For a composite header, every non-blank TextBlock text is joined with spaces. For
        // example, "1" and "输入" become "1 输入".
        var header = tab.Header switch
        {
            string text => text,
            TextBlock text => text.Text,
            FrameworkElement element => string.Join(" ", StudioWizard.Descendants(element).OfType<TextBlock>().Select(text => text.Text).Where(text => !string.IsNullOrWhiteSpace(text))),
            _ => tab.Header?.ToString() ?? ""
        };
        if (string.IsNullOrWhiteSpace(header))
            header = AutomationProperties.GetName(tab);
        // Strips a leading one- or two-digit number and its separators, so "1 输入" or "02、输出" lose
        // their numbering.
        header = System.Text.RegularExpressions.Regex.Replace(header.Trim(), @"^\d{1,2}[\s.、:：\-]+", "").Trim();
        // An empty title falls back to a numbered one; index 0 gives "功能设置 1".
        return header.Length == 0 ? $"功能设置 {index + 1}" : header;
    }

    private static void HideTabHeaders(TabControl tabs)
    {
        // The new template keeps only a border around the selected content. The header strip
        // disappears, but changing SelectedIndex still switches the shown page.
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Stretch);
        presenter.SetBinding(ContentPresenter.ContentProperty, TemplatedBinding("SelectedContent"));
        presenter.SetBinding(ContentPresenter.ContentTemplateProperty, TemplatedBinding("SelectedContentTemplate"));
        presenter.SetBinding(ContentPresenter.ContentTemplateSelectorProperty, TemplatedBinding("SelectedContentTemplateSelector"));
        presenter.SetBinding(ContentPresenter.ContentStringFormatProperty, TemplatedBinding("SelectedContentStringFormat"));
        var root = new FrameworkElementFactory(typeof(Border));
        root.SetBinding(Border.BackgroundProperty, TemplatedBinding("Background"));
        root.SetBinding(Border.BorderBrushProperty, TemplatedBinding("BorderBrush"));
        root.SetBinding(Border.BorderThicknessProperty, TemplatedBinding("BorderThickness"));
        root.SetBinding(Border.PaddingProperty, TemplatedBinding("Padding"));
        root.AppendChild(presenter);
        tabs.Template = new ControlTemplate(typeof(TabControl)) { VisualTree = root };
    }

    /// <summary>
    /// Binds to the templated TabControl's property, like a TemplateBinding.
    /// </summary>
    private static Binding TemplatedBinding(string property) => new(property) { RelativeSource = RelativeSource.TemplatedParent };
}

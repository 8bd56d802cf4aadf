/*
 * Builds a section header panel that stacks a short teal accent bar, a semibold 24-point title and
 * a 12-point grey description from top to bottom. The panel's automation name is the title plus a
 * fixed suffix, so screen readers announce the title.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace VideoWorkbench;

internal sealed class FeatureHeader : StackPanel
{
    internal FeatureHeader(string title, string description)
    {
        Description = description;
        Margin = new Thickness(0, 0, 0, 26);
        HorizontalAlignment = HorizontalAlignment.Stretch;
        Children.Add(new Border
        {
            Width = 26,
            Height = 3,
            CornerRadius = new CornerRadius(1.5),
            Background = Paint("#42D7CE"),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, 14)
        });
        var heading = UiSpacing.Copy(title, 24, Paint("#F3F3F3"), new Thickness(0, 0, 0, 16));
        heading.FontWeight = FontWeights.SemiBold;
        Children.Add(heading);
        var text = UiSpacing.Copy(description, 12, Paint("#BEBEBE"), null);
        text.LineHeight = 22;
        Children.Add(text);
        AutomationProperties.SetName(this, title + " · 功能说明");
    }

    /// <summary>
    /// Kept so callers can read the description back without searching the child text blocks.
    /// </summary>
    internal string Description { get; }

    private static SolidColorBrush Paint(string value) => ProductPalette.Paint(value);
}

using System.Windows;
using System.Windows.Controls;

namespace VideoWorkbench;

/// <summary>
/// Text styling shared by the creation-mode pages: wrapped copy in a given size and colour.
/// </summary>
internal static class StartupModeDialog
{
    internal static TextBlock Copy(string text, double size, string color) => new()
    {
        Text = text,
        FontSize = size,
        Foreground = ProductPalette.Paint(color),
        TextWrapping = TextWrapping.Wrap
    };
}

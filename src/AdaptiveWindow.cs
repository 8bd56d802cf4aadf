using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace VideoWorkbench;

/// <summary>
/// Fits a window laid out for a design size to the screen: the window opens at its preferred or
/// remembered size within the work area, and the content shrinks when the window is smaller than
/// the design.
/// </summary>
internal static class AdaptiveWindow
{
    /// <summary>
    /// The content is wrapped in a Border that becomes the window's Content and is given a
    /// ScaleTransform as its LayoutTransform (V5WindowLayout relies on both). designHeightSource,
    /// when given, replaces designHeight for content whose height changes. width and height default
    /// to the window's own size; a saved size at preferencePath takes their place, and the size at
    /// closing is saved there.
    /// </summary>
    internal static void Apply(Window window, FrameworkElement content, double designWidth, double designHeight,
        bool scaleContent = true, bool fitScreen = true, string? preferencePath = null, Func<double>? designHeightSource = null,
        double? width = null, double? height = null, bool center = true, double minimumWidth = 440, double minimumHeight = 320)
    {
        var saved = preferencePath is null ? null : WindowPreferences.Load(preferencePath);
        var area = SystemParameters.WorkArea;
        // On a small screen the minimum gives way to the work area, so the window always fits.
        window.MinWidth = fitScreen ? Math.Min(minimumWidth, area.Width) : minimumWidth;
        window.MinHeight = fitScreen ? Math.Min(minimumHeight, area.Height) : minimumHeight;
        var preferredWidth = saved?.Width ?? width ?? (double.IsNaN(window.Width) ? designWidth : window.Width);
        var preferredHeight = saved?.Height ?? height ?? (double.IsNaN(window.Height) ? designHeight : window.Height);
        window.Width = Math.Max(window.MinWidth, fitScreen ? Math.Min(preferredWidth, area.Width) : preferredWidth);
        window.Height = Math.Max(window.MinHeight, fitScreen ? Math.Min(preferredHeight, area.Height) : preferredHeight);
        if (saved is { Maximized: true }) window.WindowState = WindowState.Maximized;
        if (center) window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        if (ReferenceEquals(window.Content, content)) window.Content = null;
        var scale = new ScaleTransform(1, 1);
        content.LayoutTransform = scale;
        var viewport = new Border { Child = content };
        window.Content = viewport;
        if (scaleContent)
            // Capped at 1 so content only shrinks; changes under 0.001 are ignored so that setting
            // the scale cannot start another resize.
            viewport.SizeChanged += (_, _) =>
            {
                if (viewport.ActualWidth <= 0 || viewport.ActualHeight <= 0) return;
                var next = Math.Min(1, Math.Min(viewport.ActualWidth / designWidth,
                    viewport.ActualHeight / Math.Max(1, designHeightSource?.Invoke() ?? designHeight)));
                if (Math.Abs(scale.ScaleX - next) >= 0.001) scale.ScaleX = scale.ScaleY = next;
            };
        if (preferencePath is not null)
            // A maximized window keeps its normal size for the next start.
            window.Closing += (_, _) =>
            {
                var bounds = window.WindowState == WindowState.Normal ? new Rect(0, 0, window.ActualWidth, window.ActualHeight) : window.RestoreBounds;
                if (bounds.IsEmpty) return;
                new WindowPreferences(bounds.Width, bounds.Height, window.WindowState == WindowState.Maximized).Save(preferencePath);
            };
    }
}

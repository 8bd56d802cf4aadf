/*
 * Shrinks a window's content to fit when the window is smaller than its design size, and never
 * enlarges it past its natural size. After AdaptiveWindow.Apply sets up the window, Attach hooks
 * viewport resizing, window load and DPI changes to a shared scale update. FixedDialog treats the
 * window's starting size as its design size.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace VideoWorkbench;

internal static class V5WindowLayout
{
    internal static void Attach(Window window, FrameworkElement content, double minimumDesignWidth, double minimumDesignHeight, double minimumWidth = 440, double minimumHeight = 320, Func<double>? designHeight = null)
    {
        AdaptiveWindow.Apply(window, content, minimumDesignWidth, minimumDesignHeight, width: window.Width, height: window.Height, minimumWidth: minimumWidth, minimumHeight: minimumHeight);
        // The casts expect Apply to have left a Border as the window content and a ScaleTransform
        // as the layout transform, and they throw otherwise.
        var viewport = (Border)window.Content;
        var scale = (ScaleTransform)content.LayoutTransform;

        void Update()
        {
            // Before layout the sizes are zero, which would give a scale of zero.
            if (viewport.ActualWidth <= 0 || viewport.ActualHeight <= 0) return;

            var chromeWidth = Math.Max(0, window.ActualWidth - viewport.ActualWidth);
            var chromeHeight = Math.Max(0, window.ActualHeight - viewport.ActualHeight);
            // The chrome is subtracted so the design size is compared with the client area alone.
            var availableDesignWidth = Math.Max(1, minimumDesignWidth - chromeWidth);
            var availableDesignHeight = Math.Max(1, (designHeight?.Invoke() ?? minimumDesignHeight) - chromeHeight);
            // For example, a design width of 800 with 16 of chrome leaves 784, so a 392-wide
            // viewport gives 0.5. The result is capped at 1.
            var nextScale = Math.Min(1.0, Math.Min(viewport.ActualWidth / availableDesignWidth, viewport.ActualHeight / availableDesignHeight));
            // Changes below 0.001 are skipped, so setting the scale does not keep triggering more
            // layout passes.
            if (Math.Abs(scale.ScaleX - nextScale) < 0.001) return;
            scale.ScaleX = scale.ScaleY = nextScale;
        }

        viewport.SizeChanged += (_, _) => Update();
        window.Loaded += (_, _) => Update();
        // The update is queued so it runs after the window has been re-laid out at the new DPI.
        window.DpiChanged += (_, _) => window.Dispatcher.InvokeAsync(Update);
    }

    internal static void FixedDialog(Window window, FrameworkElement content, Func<double>? designHeight = null)
        => Attach(window, content, window.Width, window.Height, designHeight: designHeight);
}

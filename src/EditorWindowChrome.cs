using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace VideoWorkbench;

/// <summary>
/// Gives every window the editor title bar: the caption takes the window's own background and
/// text colours through the desktop window manager, so the frame matches the surface below it.
/// </summary>
internal static class EditorWindowChrome
{
    private const int UseImmersiveDarkMode = 20;
    private const int BorderColor = 34;
    private const int CaptionColor = 35;
    private const int TextColor = 36;
    private static bool registered;

    /// <summary>
    /// Once per process, after the Application exists: every window gets the chrome when it loads,
    /// including windows that do not call Apply themselves. Later calls do nothing.
    /// </summary>
    internal static void Register()
    {
        if (registered) return;
        registered = true;
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) => { if (sender is Window window) Apply(window); }));
    }

    /// <summary>
    /// Needs the window handle, so it is called from SourceInitialized or later. A window that has
    /// no handle yet, or a system that does not know an attribute, keeps its default frame.
    /// </summary>
    internal static void Apply(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        var handle = new WindowInteropHelper(window).Handle;
        if (handle == IntPtr.Zero) return;
        var background = (window.Background as SolidColorBrush)?.Color ?? Color.FromRgb(0xE9, 0xEC, 0xF5);
        var text = (window.Foreground as SolidColorBrush)?.Color ?? Color.FromRgb(0x34, 0x3B, 0x54);
        // Perceived brightness decides the dark frame, so caption buttons stay readable on dark
        // editor surfaces such as #17191D.
        var dark = (background.R * 299 + background.G * 587 + background.B * 114) / 1000 < 128 ? 1 : 0;
        Set(handle, UseImmersiveDarkMode, dark);
        Set(handle, CaptionColor, ColorRef(background));
        Set(handle, BorderColor, ColorRef(background));
        Set(handle, TextColor, ColorRef(text));
    }

    private static int ColorRef(Color color) => color.R | color.G << 8 | color.B << 16;

    private static void Set(IntPtr handle, int attribute, int value)
    {
        // The HRESULT is ignored: older Windows versions reject the caption attributes and keep
        // their own frame, which is the intended fallback.
        try { DwmSetWindowAttribute(handle, attribute, ref value, sizeof(int)); }
        catch (DllNotFoundException) { }
        catch (EntryPointNotFoundException) { }
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);
}

using System.IO;
using System.Windows;

namespace VideoWorkbench;

/// <summary>
/// Single-instance ownership of the V5 studio for the current logon session. The first launch owns
/// the mutex and listens for activation; a later launch only signals the owner, which brings its
/// login or main window forward.
/// </summary>
internal sealed class DesktopLifetime : IDisposable
{
    /// <summary>
    /// The Local\ prefix limits both names to the current logon session. They differ from the V4
    /// start's names, so the two programs keep separate ownership.
    /// </summary>
    private const string MutexName = @"Local\MashangBaoliang-V5-Desktop";
    private const string ActivationName = @"Local\MashangBaoliang-V5-Desktop.Activate";
    private readonly Mutex mutex;
    /// <summary>
    /// Created with the mutex, so a launch that signals before the application exists is not lost:
    /// the auto-reset event stays set until the listener starts.
    /// </summary>
    private readonly EventWaitHandle? reserved;
    private V5Activation? activation;
    private Window? target;

    internal DesktopLifetime()
    {
        mutex = new Mutex(true, MutexName, out var created);
        IsOwner = created;
        if (IsOwner) reserved = new EventWaitHandle(false, EventResetMode.AutoReset, ActivationName);
    }

    internal bool IsOwner { get; }

    /// <summary>
    /// Signals the owning instance. The owner may still be between taking the mutex and creating
    /// its event, so the signal is retried for about two seconds before failing.
    /// </summary>
    internal async Task ActivateExistingAsync()
    {
        for (var attempt = 0; attempt < 10; attempt++)
        {
            if (V5Activation.TryActivate(ActivationName)) return;
            await Task.Delay(200);
        }
        throw new IOException("无法唤起已在运行的马上爆量。");
    }

    /// <summary>The window a second launch brings forward, e.g. the login window.</summary>
    internal void SetActivationWindow(Window window)
    {
        target = window;
        Listen();
    }

    internal void Attach(MainWindow window)
    {
        target = window;
        Listen();
    }

    /// <summary>Unbinds the closing main window during logout; activation falls back to any visible window.</summary>
    internal void Detach() => target = null;

    /// <summary>
    /// The listener needs the application's dispatcher, so it starts with the first window rather
    /// than in the constructor.
    /// </summary>
    private void Listen()
    {
        if (IsOwner && activation is null && Application.Current is { } app)
            activation = new V5Activation(app, Activate, ActivationName);
    }

    /// <summary>Runs on the dispatcher: shows, restores and activates the current window.</summary>
    private void Activate()
    {
        var window = target is { IsLoaded: true } ? target
            : Application.Current.Windows.OfType<Window>().LastOrDefault(item => item.IsVisible);
        if (window is null) return;
        if (!window.IsVisible) window.Show();
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Activate();
    }

    public void Dispose()
    {
        activation?.Dispose();
        reserved?.Dispose();
        if (IsOwner) mutex.ReleaseMutex();
        mutex.Dispose();
    }
}

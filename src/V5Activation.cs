/*
 * Lets a second launch ask an already running instance to show itself, using a named auto-reset
 * kernel event. The running instance creates the event and registers a thread-pool wait. On each
 * signal, the wait moves to the app dispatcher and calls the supplied callback, restores the main
 * window from the tray, or activates the last visible window. TryActivate opens the existing event
 * and sets it.
 */
namespace VideoWorkbench;

/// <summary>以内核事件实现的进程间“请显示已在运行的 V5 实例”协议。</summary>
internal sealed class V5Activation : IDisposable
{
    private const string Name = @"Local\MashangBaoliang-V5.Activate";
    private readonly EventWaitHandle signal;
    private readonly RegisteredWaitHandle listener;

    internal V5Activation(System.Windows.Application app, Action? activate = null, string name = Name)
    {
        // Auto-reset means each Set releases one wait and the event resets itself.
        signal = new EventWaitHandle(false, EventResetMode.AutoReset, name);
        // A timeout of -1 with executeOnlyOnce false keeps waiting forever and fires again on
        // every signal.
        listener = ThreadPool.RegisterWaitForSingleObject(signal, (_, _) =>
        {
            if ((((System.Windows.Threading.DispatcherObject)app).Dispatcher).HasShutdownStarted) return;
            ((System.Windows.Threading.DispatcherObject)app).Dispatcher.InvokeAsync(() =>
            {
                // Shutdown is checked again because it may begin between queuing this work and
                // running it.
                if ((((System.Windows.Threading.DispatcherObject)app).Dispatcher).HasShutdownStarted) return;
                if (activate != null)
                {
                    activate();
                    return;
                }
                if (app.MainWindow is V4AutoMixWindow v5)
                {
                    v5.RestoreFromTray();
                    return;
                }
                var window = app.Windows.OfType<System.Windows.Window>().LastOrDefault(window => window.IsVisible);
                if (window == null) return;
                if (window.WindowState == System.Windows.WindowState.Minimized) window.WindowState = System.Windows.WindowState.Normal;
                window.Activate();
            });
        }, null, -1, false);
    }

    /// <summary>
    /// Returns true only when the event exists and Set succeeds. It returns false when nothing has
    /// the event open or access is denied, so the caller starts normally.
    /// </summary>
    internal static bool TryActivate(string name = Name)
    {
        try
        {
            using var active = EventWaitHandle.OpenExisting(name);
            return active.Set();
        }
        catch (Exception ex) when (ex is System.Threading.WaitHandleCannotBeOpenedException or UnauthorizedAccessException)
        {
            // 竞态下另一个实例刚释放名称是正常目标，返回 false 让它继续启动；
            // 不应让单实例辅助逻辑影响正常生产流程。
            return false;
        }
    }

    /// <summary>
    /// The wait is unregistered before the event it listens on is disposed.
    /// </summary>
    public void Dispose() { listener.Unregister(null); signal.Dispose(); }
}

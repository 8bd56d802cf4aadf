using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace VideoWorkbench;

/// <summary>
/// A small progress window owned by the window that runs an operation: stage text, a bar or a
/// count, the elapsed time and one button that asks the operation to pause. The operation ends it
/// with Complete, Paused or Fail and then disposes it; a failure stays on screen until the user
/// closes it, so the reason is not lost.
/// </summary>
internal sealed class OperationProgressSession : IDisposable
{
    private const string Running = "进行中";
    private const string Done = "已完成";
    private const string Stopped = "已暂停";
    private const string Failed = "未完成";
    private static readonly List<OperationProgressSession> open = [];

    private readonly Window window;
    private readonly Window? owner;
    private readonly Action cancel;
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private readonly DispatcherTimer timer;
    private readonly TextBlock stage = new() { TextWrapping = TextWrapping.Wrap, MinHeight = 38, Margin = new Thickness(0, 10, 0, 10) };
    private readonly ProgressBar bar = new() { Height = 6, Minimum = 0, Maximum = 1 };
    private readonly TextBlock detail = new() { FontSize = 12, Foreground = ProductPalette.Paint("#6C7690"), Margin = new Thickness(0, 8, 0, 0) };
    private readonly Button pause = new() { Content = "暂停", MinWidth = 88 };
    private readonly Button accept = new() { Content = "应用结果", MinWidth = 88, Visibility = Visibility.Collapsed };
    private readonly Button decline = new() { Content = "暂不应用", MinWidth = 88, Visibility = Visibility.Collapsed };
    private readonly Button close = new() { Content = "关闭", MinWidth = 88, Visibility = Visibility.Collapsed };
    private readonly object gate = new();
    private OperationProgressSnapshot snapshot;
    private string cancelLabel = "暂停";
    private bool disposed, closing, closed, renderQueued;
    private TaskCompletionSource<bool>? acknowledgement;

    private OperationProgressSession(Window? owner, string title, Action cancel)
    {
        this.owner = owner;
        this.cancel = cancel;
        snapshot = new OperationProgressSnapshot(Running, "正在准备", null, null, null, TimeSpan.Zero, false);
        window = new Window
        {
            Title = title,
            Width = 440,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            FontFamily = new FontFamily("Microsoft YaHei UI"),
            FontSize = 13,
            Background = ProductPalette.Paint("#F7F8FC"),
            Foreground = ProductPalette.Paint("#343B54"),
            WindowStartupLocation = WindowStartupLocation.CenterScreen
        };
        // Only a window that already has a handle can own another one; an owner that was never
        // shown (an embedded workspace) leaves the progress window on its own.
        if (owner is not null && new WindowInteropHelper(owner).Handle != IntPtr.Zero)
        {
            window.Owner = owner;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        var panel = new StackPanel { Margin = new Thickness(22, 18, 22, 18) };
        panel.Children.Add(new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(stage);
        panel.Children.Add(bar);
        panel.Children.Add(detail);
        var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
        foreach (var button in new[] { pause, decline, accept, close })
        {
            button.Padding = new Thickness(14, 6, 14, 6);
            button.Margin = new Thickness(8, 0, 0, 0);
            buttons.Children.Add(button);
        }
        panel.Children.Add(buttons);
        window.Content = panel;
        pause.Click += (_, _) => RequestPause();
        accept.Click += (_, _) => acknowledgement?.TrySetResult(true);
        decline.Click += (_, _) => acknowledgement?.TrySetResult(false);
        close.Click += (_, _) => window.Close();
        window.SourceInitialized += (_, _) => EditorWindowChrome.Apply(window);
        // Closing the window while the operation runs counts as a pause request; the window stays
        // until the operation reports how it ended.
        window.Closing += (_, e) =>
        {
            if (closing) return;
            if (acknowledgement is { Task.IsCompleted: false }) { acknowledgement.TrySetResult(false); return; }
            if (State != Running) return;
            e.Cancel = true;
            RequestPause();
        };
        window.Closed += (_, _) => { closed = true; timer.Stop(); open.Remove(this); acknowledgement?.TrySetResult(false); };
        timer = new DispatcherTimer(DispatcherPriority.Background, window.Dispatcher) { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (_, _) => Render();
    }

    private string State { get { lock (gate) return snapshot.State; } }

    /// <summary>Opens the progress window for owner; cancel runs when the user asks to pause.</summary>
    internal static OperationProgressSession Start(Window owner, string title, Action cancel)
    {
        ArgumentNullException.ThrowIfNull(cancel);
        // A failure left open by an earlier run of the same owner gives way to the new run.
        foreach (var earlier in open.Where(item => item.disposed && ReferenceEquals(item.owner, owner)).ToArray())
            earlier.CloseWindow();
        var session = new OperationProgressSession(owner, title, cancel);
        open.Add(session);
        session.Render();
        session.window.Show();
        session.timer.Start();
        return session;
    }

    /// <summary>True while a progress window for owner is open, including a failure still shown.</summary>
    internal static bool IsOwnerBusy(Window owner) => open.Any(item => ReferenceEquals(item.owner, owner));

    /// <summary>
    /// May be called from any thread. A fraction takes precedence over the count for the bar;
    /// without either the bar runs indeterminate. Reports after the end are ignored.
    /// </summary>
    internal void Report(string stage, double? fraction = null, int? completed = null, int? total = null)
    {
        lock (gate)
        {
            if (disposed || snapshot.State != Running) return;
            snapshot = snapshot with
            {
                Stage = stage,
                Fraction = fraction is { } value && double.IsFinite(value) ? Math.Clamp(value, 0, 1) : null,
                Completed = completed,
                Total = total,
                Elapsed = clock.Elapsed
            };
        }
        Queue();
    }

    /// <summary>A count of finished items out of total, without a separate fraction.</summary>
    internal void Report(string stage, int current, int total) => Report(stage, null, current, total);

    internal void SetCancelLabel(string label)
    {
        cancelLabel = label;
        OnUi(() => pause.Content = label);
    }

    internal void Complete(string message) => Finish(Done, message);

    internal void Paused(string message) => Finish(Stopped, message);

    internal void Fail(Exception error) => Finish(Failed, StudioUserText.Reason(error));

    /// <summary>
    /// After Complete, asks whether to apply the result: true for 应用结果, false for 暂不应用,
    /// for closing the window, or when the token is cancelled. Nothing to apply gives false.
    /// </summary>
    internal async Task<bool> WaitForAcknowledgementAsync(CancellationToken token)
    {
        if (disposed || closed || State != Done || token.IsCancellationRequested) return false;
        var answer = acknowledgement = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        close.Visibility = Visibility.Collapsed;
        accept.Visibility = decline.Visibility = Visibility.Visible;
        accept.IsDefault = true;
        window.Activate();
        using var registration = token.Register(() => answer.TrySetResult(false));
        var result = await answer.Task;
        OnUi(() =>
        {
            accept.Visibility = decline.Visibility = Visibility.Collapsed;
            close.Visibility = Visibility.Visible;
        });
        return result;
    }

    /// <summary>
    /// Closes the window, except after a failure: that one stays until the user closes it.
    /// </summary>
    public void Dispose()
    {
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
            snapshot = snapshot with { Elapsed = clock.Elapsed };
        }
        clock.Stop();
        OnUi(() =>
        {
            timer.Stop();
            acknowledgement?.TrySetResult(false);
            if (State == Failed && !closed) { Render(); return; }
            CloseWindow();
        });
    }

    private void RequestPause()
    {
        lock (gate)
        {
            if (disposed || snapshot.State != Running || snapshot.PauseRequested) return;
            snapshot = snapshot with { PauseRequested = true };
        }
        pause.IsEnabled = false;
        Render();
        // The operation may already have released its cancellation source.
        try { cancel(); }
        catch (ObjectDisposedException) { }
    }

    private void Finish(string state, string message)
    {
        lock (gate)
        {
            if (disposed) return;
            snapshot = snapshot with
            {
                State = state,
                Stage = message,
                Fraction = state == Done ? 1 : snapshot.Fraction,
                Completed = state == Done && snapshot.Total is { } total ? total : snapshot.Completed,
                Elapsed = clock.Elapsed
            };
        }
        clock.Stop();
        Queue();
    }

    private void Queue()
    {
        if (window.Dispatcher.CheckAccess()) { Render(); return; }
        lock (gate)
        {
            if (renderQueued) return;
            renderQueued = true;
        }
        window.Dispatcher.InvokeAsync(() =>
        {
            lock (gate) renderQueued = false;
            Render();
        });
    }

    private void Render()
    {
        OperationProgressSnapshot current;
        lock (gate) current = snapshot with { Elapsed = snapshot.State == Running && !disposed ? clock.Elapsed : snapshot.Elapsed };
        var ended = current.State != Running;
        stage.Text = ended ? current.Stage : StudioUserText.Stage(current.Stage);
        stage.Foreground = current.State == Failed ? ProductPalette.Paint("#C43D4B") : window.Foreground;
        var fraction = current.Fraction ?? (current is { Completed: { } done, Total: > 0 and var all } ? (double?)Math.Clamp((double)done / all, 0, 1) : null);
        bar.IsIndeterminate = fraction is null && !ended;
        bar.Value = fraction ?? 0;
        var parts = new List<string>();
        if (current is { Completed: { } count, Total: { } sum }) parts.Add($"{count} / {sum}");
        else if (fraction is { } part) parts.Add($"{part:P0}");
        parts.Add("已用时 " + current.Elapsed.ToString(current.Elapsed.TotalHours >= 1 ? @"h\:mm\:ss" : @"mm\:ss"));
        if (ended) parts.Add(current.State);
        else if (current.PauseRequested) parts.Add("正在" + cancelLabel + "，请稍候");
        detail.Text = string.Join(" · ", parts);
        pause.Visibility = ended ? Visibility.Collapsed : Visibility.Visible;
        if (ended && acknowledgement is not { Task.IsCompleted: false }) close.Visibility = Visibility.Visible;
    }

    private void CloseWindow()
    {
        closing = true;
        timer.Stop();
        open.Remove(this);
        if (!closed) window.Close();
    }

    private void OnUi(Action action)
    {
        if (window.Dispatcher.CheckAccess()) action();
        else window.Dispatcher.InvokeAsync(action);
    }
}

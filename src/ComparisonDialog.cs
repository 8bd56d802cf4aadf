/*
 * Dialog that renders two short previews, one of a saved history version and one of the current
 * edit, and plays them side by side. WindowLoaded fills the version list, and Prepare starts
 * PrepareAsync, which renders or reuses both files and loads them into the two players. Ready
 * counts opened players and unlocks playback once both are open. During playback a timer treats
 * the right player as the clock, keeps the left one within 0.15 seconds of it and drives the
 * slider. Closing cancels a running preparation through the shared lifetime token.
 */
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace VideoWorkbench;

internal sealed class ComparisonDialog : StudioDialog
{
    /// <summary>
    /// after holds the Clone result taken at construction. before stays unset until PrepareAsync
    /// loads a version.
    /// </summary>
    private readonly CompositionDocument after; private CompositionDocument before = null!;
    private readonly ComboBox versions; private readonly TextBox start;
    private readonly MediaElement left; private readonly MediaElement right; private readonly Slider seek;
    private readonly DispatcherTimer timer; private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// opened counts players that raised MediaOpened since the last preparation, and seconds is the
    /// preview length. updating marks slider changes made by Tick so that Seek ignores them.
    /// </summary>
    private CancellationTokenSource? operation; private OperationProgressSession? operationProgress; private bool playing, updating; private double seconds; private int opened;

    /// <summary>
    /// The task of the latest preparation, kept so it can be awaited.
    /// </summary>
    internal Task Completion { get; private set; } = Task.CompletedTask;

    internal ComparisonDialog(CompositionDocument document)
        : base("前后对比", "选择一个历史版本和起点，准备不超过30秒的两份预览，左右同步播放修改前和当前编辑，可切换听哪一边的声音。原工程不会改变。")
    {
        after = document.Clone();
        Width = 1180; Height = 820; MinWidth = 720;
        versions = new ComboBox { MinWidth = 320 };
        start = new TextBox { Text = "0", Width = 90 };
        left = new MediaElement { LoadedBehavior = MediaState.Manual, UnloadedBehavior = MediaState.Manual, Stretch = System.Windows.Media.Stretch.Uniform, Height = 320 };
        right = new MediaElement { LoadedBehavior = MediaState.Manual, UnloadedBehavior = MediaState.Manual, Stretch = System.Windows.Media.Stretch.Uniform, Height = 320, Volume = 0 };
        seek = new Slider { Minimum = 0, Maximum = 1, Margin = new Thickness(0, 12, 0, 8) };
        timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        Field(Body, "历史版本", versions);
        Field(Body, "预览起点（秒）", start);
        System.Windows.Controls.Grid pictures = new();
        pictures.ColumnDefinitions.Add(new ColumnDefinition());
        pictures.ColumnDefinitions.Add(new ColumnDefinition());
        // Builds one column: a title, a black-framed player and a button that routes the sound to
        // that side.
        StackPanel Side(string title, MediaElement media, RoutedEventHandler audio)
        {
            StackPanel panel = new() { Margin = new Thickness(6, 8, 6, 0) };
            panel.Children.Add(Text(title));
            panel.Children.Add(new Border { Background = System.Windows.Media.Brushes.Black, Child = media });
            Button listen = new() { Content = "听这一边", Margin = new Thickness(0, 8, 0, 0), Padding = new Thickness(12, 6, 12, 6), HorizontalAlignment = HorizontalAlignment.Left };
            listen.Click += audio;
            panel.Children.Add(listen);
            return panel;
        }
        StackPanel before = Side("修改前", left, LeftAudio), current = Side("当前编辑", right, RightAudio);
        System.Windows.Controls.Grid.SetColumn(current, 1);
        pictures.Children.Add(before); pictures.Children.Add(current);
        Body.Children.Add(pictures);
        Body.Children.Add(seek);
        left.MediaOpened += Opened; right.MediaOpened += MediaReady;
        left.MediaFailed += LeftFailed; right.MediaFailed += RightFailed;
        // Either player ending pauses both, so one side does not keep playing alone.
        left.MediaEnded += Paused; right.MediaEnded += Pause;
        seek.ValueChanged += Seek;
        timer.Tick += Tick;
        // The right side plays the current edit's sound first; the buttons switch sides.
        left.Volume = 0; right.Volume = 1;
        Command("准备", Prepare, true);
        Command("播放/暂停", Play);
        Command("取消", CancelPreparation);
        Command("关闭", CloseDialog);
        Loaded += WindowLoaded;
        Closing += WindowClosing;
    }

    /// <summary>
    /// Runs for each opened player and pauses both. When the second player opens, both rewind to
    /// zero, which enables Play and Seek.
    /// </summary>
    private void Ready()
    {
        opened++; left.Pause(); right.Pause();
        if (opened >= 2) { left.Position = right.Position = TimeSpan.Zero; Message.Text = "对比预览已准备好，点击播放查看。"; }
    }
    private void Pause() { playing = false; left.Pause(); right.Pause(); timer.Stop(); }

    /// <summary>
    /// Renders both previews over the same window and loads them into the players. The linked token
    /// lets the cancel command, the progress notice or closing the dialog stop it.
    /// </summary>
    private async Task PrepareAsync()
    {
        using CancellationTokenSource active = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        operation = active;
        // The players are closed and the counter reset so that Ready waits for the new files.
        Body.IsEnabled = false; Pause(); left.Close(); right.Close(); opened = 0;
        using UiLatestProgress<string> updates = new(text => Message.Text = text);
        try
        {
            before = await StudioStorage.ReadAsync<CompositionDocument>((versions.SelectedItem as HistoryVersion
                ?? throw new IOException("还没有可对比的历史版本，请先编辑并保存版本。")).File, () => new());
            before.Validate();
            // The start must be a finite, non-negative number before the end of the shorter
            // version.
            if (!double.TryParse(start.Text, out double from) || !double.IsFinite(from) || from < 0
                || from >= Math.Min(before.Project.Duration, after.Project.Duration))
                throw new IOException("预览起点必须在两个版本的画面时间内。");
            // The window is at most 30 seconds and ends with the shorter version: durations of 50
            // and 40 with start 25 give 15 seconds.
            seconds = Math.Min(30, Math.Min(before.Project.Duration, after.Project.Duration) - from);
            seek.Maximum = seconds; seek.Value = 0;
            OperationProgressSession notice = OperationProgressSession.Start(
                DialogOwner, "准备前后对比", () => active.Cancel());
            operationProgress = notice;
            notice.Report("正在准备两个版本的对比画面", current: 0, total: 2);
            string folder = Path.Combine(StudioStorage.Root, "comparison"); Directory.CreateDirectory(folder);
            async Task<string> Render(CompositionDocument value, string label)
            {
                // The file name is a hash of the project, aspect ratio and window. An unchanged
                // version therefore reuses its earlier file, and only missing previews are
                // rendered at 360.
                string hash = await Task.Run(() => DubbingProject.Hash(JsonSerializer.Serialize(
                    new { project = value.Project, shape = value.AspectRatio, from, seconds }, JsonStore.Options)), active.Token);
                string file = Path.Combine(folder, hash + ".mp4");
                if (!File.Exists(file)) await CompositionRenderer.RenderAsync(value.Project,
                    CreationPipeline.PreviewPlan(value.Project, value.AspectRatio, 360), file, (s, fraction) =>
                { updates.Report(label + " · " + s); notice.Report(label + " · " + s, fraction); },
                    active.Token, true, from, seconds);
                return file;
            }
            string old = await Render(before, ""); notice.Report("修改前画面已准备，正在准备当前画面", current: 1, total: 2);
            string current = await Render(after, ""); notice.Report("两份对比画面已准备", current: 2, total: 2);
            // Checked again so that a cancel arriving after rendering does not load the players.
            active.Token.ThrowIfCancellationRequested();
            updates.Clear(); left.Source = new Uri(old); right.Source = new Uri(current);
            // Play followed by Pause makes the manual-mode players open their files; MediaOpened
            // then reaches Ready.
            left.Play(); right.Play(); left.Pause(); right.Pause();
            notice.Complete("两份对比画面已准备好，确认后可同步播放和切换声音。");
        }
        catch (OperationCanceledException) { updates.Clear(); operationProgress?.Paused("已取消准备，已完成的预览文件保留。"); Message.Text = "已取消准备。"; }
        catch (Exception ex) { updates.Clear(); operationProgress?.Fail(ex); Message.Text = StudioUserText.Reason(ex); }
        finally { updates.Clear(); operationProgress?.Dispose(); operationProgress = null; Body.IsEnabled = true; operation = null; }
    }

    private void LeftAudio(object sender, RoutedEventArgs e) { left.Volume = 1; right.Volume = 0; }
    private void RightAudio(object sender, RoutedEventArgs e) { left.Volume = 0; right.Volume = 1; }
    private void Opened(object sender, RoutedEventArgs e) => Ready();
    private void MediaReady(object sender, RoutedEventArgs e) => Ready();
    private void Pause(object sender, RoutedEventArgs e) => Pause();
    private void Paused(object sender, RoutedEventArgs e) => Pause();
    private void LeftFailed(object sender, ExceptionRoutedEventArgs e) => Message.Text = "修改前的画面无法播放，请重新准备预览。";
    private void RightFailed(object sender, ExceptionRoutedEventArgs e) => Message.Text = "当前编辑无法播放，请重新准备预览。";
    private void Seek(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Ignored while Tick moves the slider, which would otherwise re-seek both players on every
        // tick, and until both files are open.
        if (updating || opened < 2) return;
        TimeSpan target = TimeSpan.FromSeconds(seek.Value);
        left.Position = target; right.Position = target;
    }

    /// <summary>
    /// Runs every 100 ms during playback. It stops at the end of the window, resyncs the left
    /// player if it drifts more than 0.15 seconds from the right, and mirrors the position in the
    /// slider and message.
    /// </summary>
    private void Tick(object? sender, EventArgs e)
    {
        if (!playing) return;
        double current = right.Position.TotalSeconds;
        if (current >= seconds - .02) { Pause(); return; }
        if (Math.Abs(left.Position.TotalSeconds - current) > .15) left.Position = right.Position;
        updating = true; seek.Value = current; updating = false;
        Message.Text = $"对比播放 {current:0.0}/{seconds:0.0}秒";
    }

    private Task Prepare()
    {
        // A preparation that is already running is not started a second time.
        if (operation == null) Completion = PrepareAsync();
        return Task.CompletedTask;
    }

    private Task Play()
    {
        if (opened < 2) throw new IOException("请先准备对比预览。");
        if (playing) Pause();
        else
        {
            // Starting from the end of the window, within 0.05 seconds, rewinds both players
            // first.
            if (seek.Value >= seconds - .05) { seek.Value = 0; left.Position = right.Position = TimeSpan.Zero; }
            left.Play(); right.Play(); playing = true; timer.Start();
        }
        return Task.CompletedTask;
    }

    private Task CancelPreparation() { operation?.Cancel(); return Task.CompletedTask; }
    private Task CloseDialog() { Close(); return Task.CompletedTask; }

    private async void WindowLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // The current edit's hash is compared with each version's Hash, so the default
            // selection is a different version when one exists. Versions with zero duration are
            // hidden.
            string hash = await Task.Run(() => DubbingProject.Hash(JsonSerializer.Serialize(
                new { after.Project, after.Library, after.AspectRatio }, JsonStore.Options)), lifetime.Token);
            List<HistoryVersion> items = (await ProjectHistory.AllAsync()).Where(v => v.Duration > 0).ToList();
            // Stops if the dialog closed while the list was loading.
            if (lifetime.IsCancellationRequested) return;
            versions.ItemsSource = items;
            versions.SelectedItem = items.FirstOrDefault(v => v.Hash != hash) ?? items.FirstOrDefault();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Message.Text = StudioUserText.Reason(ex); }
    }

    /// <summary>
    /// Cancelling lifetime also cancels a running preparation through its linked source.
    /// </summary>
    private void WindowClosing(object? sender, CancelEventArgs e) { lifetime.Cancel(); Pause(); left.Close(); right.Close(); }
}

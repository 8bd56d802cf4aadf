/*
 * Plays a local tutorial video in its own window, with pause and resume, a seek slider, a time
 * readout, replay, and a hand-off to the system's default player. The constructor checks the file
 * and makes its path absolute, builds the layout and wires all handlers. Loading starts only on
 * Loaded. Shared flags keep the handlers in step: PlaybackReady blocks every control until
 * MediaOpened reports a positive duration, and ended makes the next play start from zero. A 200 ms
 * timer keeps the slider and readout current, and MediaFailed or Closed stops it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

namespace VideoWorkbench;

internal sealed class FeatureTutorialPlayer : Window
{
    private readonly MediaElement media;
    private readonly Slider position;
    private readonly TextBlock time;
    private readonly TextBlock message;
    private readonly Button play;
    private readonly DispatcherTimer timer;
    /// <summary>
    /// True whenever playback is halted, whether by the user or by reaching the end. The play
    /// button label follows this flag.
    /// </summary>
    private bool paused;
    /// <summary>
    /// Set only while RefreshTime writes the slider, so that ValueChanged can tell its own updates
    /// apart from user input.
    /// </summary>
    private bool moving;
    private bool dragging;
    private bool ended;
    private readonly string filename;
    /// <summary>
    /// Becomes true only in MediaOpened when the duration is positive. MediaFailed and Closed set
    /// it back to false.
    /// </summary>
    internal bool PlaybackReady { get; private set; }
    /// <summary>
    /// After a failed open this holds the user-facing reason, and PlaybackFailure holds the
    /// exception. A zero-length video sets only this property.
    /// </summary>
    internal string? PlaybackError { get; private set; }
    internal Exception? PlaybackFailure { get; private set; }
    /// <summary>
    /// Zero until the media reports a time span, for example before MediaOpened.
    /// </summary>
    internal TimeSpan TutorialDuration => media.NaturalDuration.HasTimeSpan ? media.NaturalDuration.TimeSpan : TimeSpan.Zero;
    internal TimeSpan PlaybackPosition => media.Position;

    internal FeatureTutorialPlayer(EntryGuide guide, string filename)
    {
        // With manual behaviours nothing plays until Play is called, which Loaded does after
        // setting the source. Scrubbing shows frames while seeking.
        media = new MediaElement
        {
            LoadedBehavior = MediaState.Manual,
            UnloadedBehavior = MediaState.Manual,
            Stretch = Stretch.Uniform,
            ScrubbingEnabled = true
        };
        // The maximum of 1 and the disabled state are placeholders until MediaOpened sets Maximum
        // to the duration in seconds.
        position = new Slider
        {
            Minimum = 0,
            Maximum = 1,
            IsEnabled = false,
            VerticalAlignment = VerticalAlignment.Center
        };
        time = new TextBlock
        {
            Text = "00:00 / 00:00",
            Foreground = ProductVisuals.Muted,
            MinWidth = 110,
            VerticalAlignment = VerticalAlignment.Center
        };
        message = new TextBlock { Text = "正在载入本地操作视频", Foreground = ProductVisuals.Muted, TextWrapping = TextWrapping.Wrap };
        play = new Button { Content = "暂停", MinWidth = 74 };
        timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        // A missing file makes the constructor throw before the title, layout or handlers are set
        // up.
        if (!File.Exists(filename)) throw new FileNotFoundException("操作视频文件不存在。", filename);
        // Stored as an absolute path because new Uri(string) in the Loaded handler rejects
        // relative paths. The system-player button uses the same path.
        this.filename = Path.GetFullPath(filename);
        Title = guide.Title + " · 操作视频";
        Width = 1120; Height = 760; MinWidth = 720; MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = ProductVisuals.Background;
        FontFamily = new FontFamily("Microsoft YaHei UI");
        FontSize = 13;
        Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("EditorTheme.xaml", UriKind.Relative) });
        var root = new Grid { Margin = new Thickness(22) };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var head = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
        head.Children.Add(new TextBlock { Text = guide.Title + "操作演示", Foreground = ProductVisuals.Text, FontSize = 22, FontWeight = FontWeights.SemiBold });
        head.Children.Add(new TextBlock { Text = "真实软件界面与示例素材 · 可暂停、拖动进度和重复观看", Foreground = ProductVisuals.Muted, Margin = new Thickness(0, 6, 0, 0) });
        root.Children.Add(head);
        var viewport = new Border { Background = Brushes.Black, CornerRadius = new CornerRadius(12), ClipToBounds = true, Child = media };
        Grid.SetRow(viewport, 1);
        root.Children.Add(viewport);
        var controls = new StackPanel { Margin = new Thickness(0, 14, 0, 0) };
        var slider = new DockPanel();
        DockPanel.SetDock(time, Dock.Right);
        time.Margin = new Thickness(16, 0, 0, 0);
        slider.Children.Add(time);
        slider.Children.Add(position);
        controls.Children.Add(slider);
        var buttons = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        DockPanel.SetDock(actions, Dock.Right);
        actions.Children.Add(play);
        var replay = new Button { Content = "重新观看", Margin = new Thickness(8, 0, 0, 0) };
        actions.Children.Add(replay);
        var external = new Button { Content = "系统播放器", Margin = new Thickness(8, 0, 0, 0) };
        actions.Children.Add(external);
        buttons.Children.Add(actions);
        message.Margin = new Thickness(0, 0, 14, 0);
        message.VerticalAlignment = VerticalAlignment.Center;
        buttons.Children.Add(message);
        controls.Children.Add(buttons);
        Grid.SetRow(controls, 2);
        root.Children.Add(controls);
        Content = root;
        AutomationProperties.SetName(media, "操作教程视频");
        AutomationProperties.SetName(play, "暂停或播放教程");
        AutomationProperties.SetName(position, "教程播放进度");
        play.Click += (_, _) =>
        {
            if (!PlaybackReady) return;
            paused = !paused;
            // Resuming after the end rewinds to zero first; otherwise playback continues from the
            // current position.
            if (paused) media.Pause(); else { if (ended) media.Position = TimeSpan.Zero; ended = false; media.Play(); }
            play.Content = paused ? "播放" : "暂停";
        };
        replay.Click += (_, _) =>
        {
            if (!PlaybackReady) return;
            media.Position = TimeSpan.Zero;
            media.Play();
            paused = false;
            ended = false;
            play.Content = "暂停";
        };
        external.Click += (_, _) =>
        {
            // Shell execution opens the file with the application the system associates with its
            // type. Any failure is shown in the message line instead of being thrown.
            try { Process.Start(new ProcessStartInfo(this.filename) { UseShellExecute = true }); }
            catch (Exception ex) { message.Text = "系统播放器未能打开：" + StudioUserText.Reason(ex); }
        };
        position.AddHandler(Thumb.DragStartedEvent, new DragStartedEventHandler((_, _) => dragging = true));
        // The seek is applied once, when the thumb is released, using the thumb's final value.
        position.AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler((_, _) => { dragging = false; Seek(position.Value); }));
        // Clicks and keyboard changes seek at once. Writes made by RefreshTime are skipped because
        // moving is true while they happen.
        position.ValueChanged += (_, _) => { if (!moving && PlaybackReady) Seek(position.Value); };
        media.MediaOpened += (_, _) =>
        {
            // A missing or zero duration leaves PlaybackReady false, so play, replay and seek do
            // nothing and the slider stays disabled.
            if (!media.NaturalDuration.HasTimeSpan || media.NaturalDuration.TimeSpan.TotalSeconds <= 0)
            {
                PlaybackError = "教程没有可播放时长"; message.Text = PlaybackError; return;
            }
            PlaybackReady = true;
            position.Maximum = media.NaturalDuration.TimeSpan.TotalSeconds;
            position.IsEnabled = true;
            message.Text = "按视频字幕操作，实际任务仍需核对自己的素材与选择。";
            timer.Start();
            RefreshTime();
        };
        // Pauses on the last frame instead of stopping, marks ended so the next play rewinds, and
        // relabels the button.
        media.MediaEnded += (_, _) => { paused = true; ended = true; media.Pause(); play.Content = "重新播放"; };
        // Disables seek, replay and play and stops the timer, leaving the system-player button as
        // the way to watch.
        media.MediaFailed += (_, e) => { PlaybackFailure = e.ErrorException; PlaybackError = StudioUserText.Reason(e.ErrorException); message.Text = "本机播放器无法读取，可点击“系统播放器”观看。"; PlaybackReady = false; position.IsEnabled = false; replay.IsEnabled = false; Trace.TraceWarning("操作教程播放：{0}", e.ErrorException); timer.Stop(); play.IsEnabled = false; };
        timer.Tick += (_, _) => RefreshTime();
        Loaded += (_, _) => { media.Source = new Uri(this.filename); media.Play(); };
        Closed += (_, _) => { PlaybackReady = false; timer.Stop(); media.Stop(); media.Close(); };
        SourceInitialized += (_, _) => EditorWindowChrome.Apply(this);
    }
    private void Seek(double seconds)
    {
        if (!PlaybackReady || !double.IsFinite(seconds)) return;
        // For example, with a 90 s video, seeking to 90 sets ended so that the next play restarts
        // at 0, while seeking to 30 clears it.
        ended = seconds >= position.Maximum;
        media.Position = TimeSpan.FromSeconds(Math.Clamp(seconds, 0, position.Maximum));
        RefreshTime();
    }
    private void RefreshTime()
    {
        if (!PlaybackReady) return;
        moving = true;
        try
        {
            // While the thumb is being dragged only the text updates, so the timer does not pull
            // the thumb away from the user.
            if (!dragging) position.Value = Math.Clamp(media.Position.TotalSeconds, 0, position.Maximum);
            time.Text = Format(media.Position) + " / " + Format(TutorialDuration);
        }
        finally { moving = false; }
    }

    /// <summary>
    /// For example, 75 s is shown as 01:15 and 3725 s as 01:02:05.
    /// </summary>
    private static string Format(TimeSpan value) => value.TotalHours >= 1 ? value.ToString("hh\\:mm\\:ss") : value.ToString("mm\\:ss");
}

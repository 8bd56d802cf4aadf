/*
 * Holds the state, draft choices and controls of the short-drama auto-mix window, and builds its
 * whole frame in the constructor. The frame is a header with toolbar buttons, a navigation bar,
 * one grid cell that stacks the import, processing and report pages, and a footer with task and
 * step buttons. The constructor sends the input controls' change events to *Edited handlers, then
 * binds the job options and refreshes before the window loads; InitializeAsync waits for the first
 * Loaded event. Outside diagnostic runs a tray icon is created, so the window can hide while work
 * goes on. The Closed handler stops the clock, cancels the lifetime token, closes the player and
 * removes the tray icon.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;

namespace VideoWorkbench;

internal sealed partial class V4AutoMixWindow : Window
{
    // ===== Task and window state =====
    private readonly bool diagnostic;
    /// <summary>The --open video, imported once the window has loaded.</summary>
    private readonly string? initialVideo;
    /// <summary>
    /// The task being edited. It is null until one is created or opened, and while it is null
    /// RefreshTrayStatus shows a fixed label in place of its stage.
    /// </summary>
    private V4AutoMixJob? job;
    /// <summary>
    /// Checked by the Loaded handler, so InitializeAsync is not started again once this is set.
    /// </summary>
    private bool initialized;
    /// <summary>Set while code writes the controls, so the *Edited handlers ignore those changes.</summary>
    private bool binding;
    /// <summary>True when the controls differ from the saved job's options.</summary>
    private bool draftChanged;
    /// <summary>
    /// Close-path flags. The application's SessionEnding event sets sessionEnding, the tray's
    /// save-and-exit item sets trayExitRequested, and saving also makes Busy true.
    /// </summary>
    private bool closeRequested, closingAfterSave, saving, sessionEnding, trayExitRequested;
    /// <summary>The cloud and dialogue switches as they were before AI narration forced them on.</summary>
    private bool originalCloudChoice, originalDialogueChoice;
    /// <summary>
    /// Index into pages of the page shown. The previous button goes to pageIndex - 1, held at 0 by
    /// Math.Max.
    /// </summary>
    private int pageIndex;
    /// <summary>
    /// Cancellation source of the step now running; while it is non-null, Busy is true.
    /// </summary>
    private CancellationTokenSource? running;
    /// <summary>
    /// Starts as an already completed task, so awaiting it before any operation has run returns at
    /// once.
    /// </summary>
    private Task operation = Task.CompletedTask;
    /// <summary>
    /// Cancelled in the Closed handler, so any work given this token sees cancellation when the
    /// window closes.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly Stopwatch clock = new();
    /// <summary>
    /// Each tick, once a second, writes the stopwatch's time into the elapsed text as hh:mm:ss; for
    /// example 3,725 seconds shows as 01:02:05.
    /// </summary>
    private readonly DispatcherTimer clockTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private string loadedCandidate = "";
    private string reportReceipt = "";
    private string lastDiagnosticId = "";
    private readonly Dictionary<string, string> recognitionDiagnosticIds = [];
    /// <summary>
    /// Null in diagnostic runs and after the window has closed; HideToTray, NotifyTray and
    /// RefreshTrayStatus all treat null as having no tray.
    /// </summary>
    private WinForms.NotifyIcon? trayIcon;

    /// <summary>True while a step runs or the window is saving before it closes.</summary>
    private bool Busy => running is not null || saving;

    // ===== Draft selections not held by a single control =====
    private V4AutoMixMusicOptions? selectedMusic;
    private V4OriginalSoundOptions? selectedOriginalSound;
    private V5NarrationOptions? selectedNarrationOptions;
    private string? selectedMixStrategy, selectedTransitionMode, selectedSpeechProvider;
    private bool? selectedEpisodesConfirmed;
    private V5AudioFinishOptions? selectedAudioFinish;
    private V5DeliveryOptions? selectedDelivery;
    private V5MixOptions? selectedEnhancements;

    // ===== Controls =====
    private readonly List<FrameworkElement> pages = [];
    private readonly List<Button> stepButtons = [];
    /// <summary>Buttons that are enabled only while no step runs.</summary>
    private readonly List<Button> idleButtons = [];
    private readonly TextBox targetSeconds = new() { MaxLength = 10 };
    private readonly ComboBox aspect = new() { ItemsSource = new[] { "原比例", "9:16 竖屏", "16:9 横屏", "1:1 方形" }, SelectedIndex = 0 };
    // The item lists follow AudioModeIds, VisualModeIds and MixStrategyIds index for index.
    private readonly ComboBox audioMode = new() { ItemsSource = new[] { "按制作方案", "AI 剧情解说", "保留原声" }, SelectedIndex = 0 };
    private readonly ComboBox visualMode = new() { ItemsSource = new[] { "按制作方案", "真实动态原片", "剧情图说", "事件时间线", "剧情漫绘" }, SelectedIndex = 0 };
    private readonly ComboBox mixStrategy = new() { ItemsSource = new[] { "高光混剪", "随机混剪" }, SelectedIndex = 0, MinWidth = 160 };
    private readonly CheckBox episodesConfirmed = new() { Content = "这些分集属于同一部短剧，已按列表核对集序", Margin = new Thickness(0, 6, 0, 8) };
    private readonly CheckBox transition = new() { Content = "镜头转场 · 按内容淡入淡出", Margin = new Thickness(0, 6, 0, 8) };
    private readonly CheckBox aiNarration = new() { Content = "AI 剧情解说与配音", Margin = new Thickness(0, 6, 0, 6) };
    private readonly CheckBox musicEnabled = new() { Content = "加入背景音乐", Margin = new Thickness(0, 6, 0, 6) };
    private readonly CheckBox originalSound = new() { Content = "保留原声，解说时自动降低", Margin = new Thickness(0, 6, 0, 6) };
    private readonly CheckBox normalizeAudio = new() { Content = "成片响度统一", IsChecked = true, Margin = new Thickness(0, 6, 0, 6) };
    private readonly CheckBox useCloud = new() { Margin = new Thickness(0, 6, 0, 6) };
    private readonly CheckBox recognizeDialogue = new() { Margin = new Thickness(0, 6, 0, 6) };
    private readonly CheckBox reportConfirmed = new() { Margin = new Thickness(0, 10, 0, 4) };
    private readonly TextBlock costNotice = Copy("", 12, "#40548A");
    private readonly TextBlock importSummary = Copy("", 12, "#687794");
    private readonly TextBlock mixStrategyHint = Copy("", 11, "#687794");
    private readonly TextBlock visualModeTitle = Copy("", 12, "#53648B", true);
    private readonly TextBlock visualModeHint = Copy("", 11, "#687794");
    private readonly TextBlock audioModeHint = Copy("", 11, "#687794");
    private readonly TextBlock musicSummary = Copy("", 11, "#687794");
    private readonly TextBlock currentTask = Copy("短剧混剪工作台", 23, "#263452", true);
    private readonly TextBlock currentProgress = Copy("等待开始", 15, "#40548A", true);
    private readonly TextBlock progressHint = Copy("", 12, "#687794");
    private readonly TextBlock elapsed = Copy("", 12, "#8893AA");
    private readonly TextBlock footerNotice = Copy("先导入视频；开始制作前会显示费用并要求确认。", 12, "#687794");
    private readonly TextBlock playbackNotice = Copy("", 12, "#687794");
    private readonly TextBlock exportedPath = Copy("", 11, "#687794");
    private readonly TextBlock reportSummary = Copy("", 15, "#263452", true);
    private readonly TextBlock reportConclusion = Copy("", 11, "#52617D");
    private readonly TextBlock reportScope = Copy("", 11, "#7E889E");
    private readonly DataGrid sourceGrid = new();
    private readonly Border emptySources = V5StudioVisuals.EmptySources();
    /// <summary>
    /// Hidden rather than Collapsed, so the bar keeps its layout space while it is not shown.
    /// </summary>
    private readonly ProgressBar progressBar = new() { Height = 6, Margin = new Thickness(0, 10, 0, 6), Visibility = Visibility.Hidden };
    private readonly ListBox progressLog = List();
    /// <summary>
    /// Manual loading means playback starts only through explicit calls, and Close on unload
    /// releases the media. The Closed handler also closes the player.
    /// </summary>
    private readonly MediaElement player = new() { LoadedBehavior = MediaState.Manual, UnloadedBehavior = MediaState.Close, Stretch = Stretch.Uniform };
    /// <summary>
    /// Collapsed until a candidate poster is shown, so it takes no space before then.
    /// </summary>
    private readonly Image candidatePoster = new() { Stretch = Stretch.Uniform, Visibility = Visibility.Collapsed };
    private readonly TabControl reportTabs = new() { Margin = new Thickness(0, 6, 0, 0) };
    // Created by the page that shows them.
    private Button? musicButton, narrationSettings, desktopExport;
    /// <summary>
    /// All four are assigned in the constructor: pause, previous and primary go into the footer,
    /// and volcSettings goes into the toolbar.
    /// </summary>
    private readonly Button pause, previous, primary, volcSettings;

    /// <summary>
    /// diagnostic turns off the tray and the spending setup. openVideo is only stored here; it is
    /// imported once the window has loaded.
    /// </summary>
    internal V4AutoMixWindow(bool diagnostic, string? openVideo)
    {
        this.diagnostic = diagnostic;
        initialVideo = openVideo;
        durationPreset = new ComboBox();
        durationHint = Copy("", 11, "#7B86A2");
        Title = Brand.FullName + " · 短剧一键混剪";
        Width = 1_440; Height = 900; MinWidth = 1_100; MinHeight = 720;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        FontFamily = new FontFamily("Microsoft YaHei UI");
        FontSize = 13;
        Background = Paint("#E9EDF8");
        Foreground = Paint("#34425F");
        UseLayoutRounding = true;
        Icon = new BitmapImage(Brand.IconUri);
        // The two dictionaries are merged in this order, so a key defined in both takes its value
        // from WizardSurface.xaml.
        Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("EditorTheme.xaml", UriKind.Relative) });
        Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("WizardSurface.xaml", UriKind.Relative) });

        // Four rows: header, navigation, pages and footer. The header, navigation and footer size
        // to their content, and the page row takes all the remaining height.
        Grid root = new() { Margin = new Thickness(20, 16, 20, 14), RowDefinitions = { new RowDefinition { Height = GridLength.Auto }, new RowDefinition { Height = GridLength.Auto }, new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }, new RowDefinition { Height = GridLength.Auto } } };
        DockPanel header = new() { Margin = new Thickness(0, 0, 0, 15) };
        StackPanel tools = Row();
        tools.Children.Add(ToolbarButton("设置", "settings", SettingsAsync));
        tools.Children.Add(ToolbarButton("高级编排", "enhance", AdvancedAsync));
        tools.Children.Add(ToolbarButton("检查更新", "update", UpdateAsync));
        // Shown only for illustrated tasks, which draw their pictures through Volcano Ark.
        volcSettings = ToolbarButton("火山方舟设置", "cloud", VolcSettingsAsync);
        volcSettings.Visibility = Visibility.Collapsed;
        tools.Children.Add(volcSettings);
        tools.Children.Add(BuildProfile());
        DockPanel.SetDock(tools, Dock.Right); header.Children.Add(tools);
        StackPanel brand = Row();
        brand.Children.Add(Brand.CreateLogo(38));
        brand.Children.Add(new TextBlock { Text = Brand.Name, FontSize = 21, FontWeight = FontWeights.Bold, Margin = new Thickness(11, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center });
        header.Children.Add(brand);
        root.Children.Add(header);
        FrameworkElement navigation = BuildNavigation(); Grid.SetRow(navigation, 1); root.Children.Add(navigation);
        Grid pageHost = new();
        // The add order sets the page indexes: 0 import, 1 processing, 2 report. All three sit in
        // the same grid cell, one on top of another.
        pages.Add(BuildImportPage()); pages.Add(BuildProcessingPage()); pages.Add(BuildReportPage());
        foreach (FrameworkElement page in pages) pageHost.Children.Add(page);
        Grid.SetRow(pageHost, 2); root.Children.Add(pageHost);

        // Pause stays usable while a step runs; previous and primary follow RefreshChrome's rules.
        DockPanel footer = new() { Margin = new Thickness(0, 12, 0, 0) };
        StackPanel actions = Row();
        pause = Button("暂停处理", PauseAsync);
        // Math.Max keeps the target at page 0 when the first page is already shown.
        previous = Button("← 上一步", () => NavigateToAsync(Math.Max(0, pageIndex - 1)));
        primary = Button("查看费用并开始 →", PrimaryAsync, true);
        primary.MinWidth = 165; primary.MinHeight = 43;
        actions.Children.Add(pause); actions.Children.Add(previous); actions.Children.Add(primary);
        DockPanel.SetDock(actions, Dock.Right); footer.Children.Add(actions);
        StackPanel status = new();
        StackPanel tasks = Row();
        tasks.Children.Add(BuildDiagnosticsEntry());
        tasks.Children.Add(IdleButton("新建", NewAsync));
        tasks.Children.Add(IdleButton("打开任务", PickTaskAsync));
        tasks.Children.Add(IdleButton("保存", SaveCurrentAsync));
        status.Children.Add(tasks);
        // The notice is capped at a height of 39 and trimmed with an ellipsis. Its tooltip is
        // bound to its own Text, so the whole message stays readable.
        footerNotice.MaxHeight = 39; footerNotice.TextTrimming = TextTrimming.CharacterEllipsis;
        footerNotice.SetBinding(ToolTipProperty, new Binding("Text") { Source = footerNotice });
        status.Children.Add(footerNotice); footer.Children.Add(status);
        Grid.SetRow(footer, 3); root.Children.Add(footer);
        Content = root;

        targetSeconds.TextChanged += (_, _) => TargetDurationEdited();
        aspect.SelectionChanged += (_, _) => DraftEdited();
        audioMode.SelectionChanged += (_, _) => AudioModeEdited();
        visualMode.SelectionChanged += (_, _) => VisualModeEdited();
        mixStrategy.SelectionChanged += (_, _) => MixStrategyEdited();
        // Toggled sends both Checked and Unchecked to one handler, so each handler has to read the
        // box's current state itself.
        Toggled(episodesConfirmed, EpisodesConfirmationEdited);
        Toggled(transition, TransitionEdited);
        Toggled(aiNarration, NarrationChoiceEdited);
        Toggled(originalSound, OriginalSoundEdited);
        Toggled(musicEnabled, DraftEdited);
        Toggled(normalizeAudio, DraftEdited);
        Toggled(useCloud, DraftEdited);
        Toggled(recognizeDialogue, DraftEdited);
        // The report confirmation leaves the draft untouched; it only refreshes the buttons
        // through RefreshChrome.
        Toggled(reportConfirmed, RefreshChrome);
        clockTimer.Tick += (_, _) => elapsed.Text = "本次已用时 " + clock.Elapsed.ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture);

        // InitializeAsync runs through GuardAsync, and only while initialized is still false.
        Loaded += async (_, _) => { if (!initialized) await GuardAsync(InitializeAsync); };
        Closing += HandleClosing;
        // A session end closes the window without the tray or the save-on-close path.
        if (Application.Current is { } application)
        {
            // Only sets a flag; the close paths read it later. The handler is removed on Closed,
            // so the application no longer refers to this window.
            SessionEndingCancelEventHandler ending = (_, _) => sessionEnding = true;
            application.SessionEnding += ending;
            Closed += (_, _) => application.SessionEnding -= ending;
        }
        Closed += (_, _) =>
        {
            // Runs in this order: stop the clock, cancel the cost preview, cancel lifetime so
            // running work stops, close the player, then hide and dispose the tray icon so it does
            // not stay in the notification area.
            clockTimer.Stop();
            CancelCostPreview();
            lifetime.Cancel();
            player.Close();
            if (trayIcon is null) return;
            trayIcon.Visible = false;
            trayIcon.Dispose();
            trayIcon = null;
        };
        // Diagnostic runs have no tray, so closing them saves and closes at once.
        if (!diagnostic)
        {
            // The tray icon and the spending setup exist only outside diagnostic runs.
            CreateTray();
            V4App.ConfigureSpending();
        }
        // BindOptions runs before Refresh, so the first refresh sees the bound controls.
        BindOptions();
        Refresh();

        static void Toggled(CheckBox box, Action edited)
        {
            box.Checked += (_, _) => edited();
            box.Unchecked += (_, _) => edited();
        }
    }

    // ===== Tray =====
    private void CreateTray()
    {
        var menu = new WinForms.ContextMenuStrip();
        menu.Items.Add("打开一键混剪", null, (_, _) => RestoreFromTray());
        // Exit from the tray shows the window again, so the final save and any failure stay visible.
        menu.Items.Add("保存并退出", null, (_, _) =>
        {
            trayExitRequested = true;
            RestoreFromTray();
            Close();
        });
        // The icon is visible from creation. A double-click and a click on a balloon both restore
        // the window.
        trayIcon = new WinForms.NotifyIcon { Icon = TrayImage(), ContextMenuStrip = menu, Visible = true };
        trayIcon.DoubleClick += (_, _) => RestoreFromTray();
        trayIcon.BalloonTipClicked += (_, _) => RestoreFromTray();
    }

    private static System.Drawing.Icon TrayImage()
    {
        // The packed program icon is used; the system icon stands in only if it cannot be read.
        try
        {
            // A missing resource gives a null stream, which falls through to the system icon. An
            // IOException while reading does the same.
            using var stream = Application.GetResourceStream(Brand.IconUri)?.Stream;
            if (stream is not null) return new System.Drawing.Icon(stream);
        }
        catch (IOException) { }
        return System.Drawing.SystemIcons.Application;
    }

    /// <summary>
    /// Hides the window and keeps work running; false when there is no tray (diagnostic runs).
    /// </summary>
    private bool HideToTray()
    {
        if (trayIcon is null) return false;
        // Pauses playback before hiding, so no sound keeps playing from a hidden window.
        player.Pause();
        Hide();
        // The balloon text depends on Busy: a running step gets the keeps-going message, and an
        // idle window gets the restore and exit instructions.
        NotifyTray("一键混剪仍在后台", Busy
            ? "当前处理继续进行，完成后会在这里提醒。"
            : "双击托盘图标恢复窗口；在托盘菜单选择“保存并退出”关闭程序。");
        return true;
    }

    private void NotifyTray(string title, string text)
    {
        // A balloon needs text, so an empty message repeats the title.
        trayIcon?.ShowBalloonTip(8_000, title, string.IsNullOrWhiteSpace(text) ? title : text, WinForms.ToolTipIcon.Info);
    }

    private void RefreshTrayStatus()
    {
        if (trayIcon is null) return;
        // Priority is saving, then a running step with the current progress text, then the job's
        // stage, then a fixed label. A 70-character result keeps only its first 63 characters.
        var text = Brand.Name + " · " + (saving ? "正在保存任务" : Busy ? "处理中：" + currentProgress.Text : job?.Stage ?? "短剧混剪");
        // The tray tooltip holds at most 63 characters.
        trayIcon.Text = text.Length > 63 ? text[..63] : text;
    }

    /// <summary>Shows the window again, from the tray or when the program is launched a second time.</summary>
    internal void RestoreFromTray()
    {
        // Show runs before the state change and Activate, so a hidden or minimized window comes
        // back normal and in front.
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    // ===== Row types =====
    private sealed record SourceRow(V4ShortDramaSource Value)
    {
        public int Number => Value.Number;
        public string Name => Value.Name;
        /// <summary>
        /// Whole seconds as hh:mm:ss; a duration of 95.4 seconds shows as 00:01:35.
        /// </summary>
        public string Duration => TimeSpan.FromSeconds(Value.Info.Duration).ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture);
        /// <summary>
        /// Width × height; for example 1080×1920.
        /// </summary>
        public string Size => Value.Info.Width.ToString(CultureInfo.InvariantCulture) + "×" + Value.Info.Height.ToString(CultureInfo.InvariantCulture);
    }

    private sealed record ReplacementChoice(Guid Id, string Label);
}

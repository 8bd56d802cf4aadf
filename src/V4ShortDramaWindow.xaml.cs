/*
 * Runs a five-step short-drama remix wizard in WPF: import episodes, define shots from scenes,
 * subtitles or manual ranges, arrange a plan, preview and check it, and export. The constructor
 * builds every page in code, and each button goes through Action and GuardAsync. Most actions run
 * inside RunBusyAsync, often through MutateAsync. RunBusyAsync allows one operation at a time,
 * links a pause token to the window lifetime, saves the open V4ShortDramaSession and refreshes the
 * controls. SyncDraft copies controls into the session before a save, and BindOptions and Refresh
 * copy the session back while the binding flag silences handlers. A debounce timer auto-saves
 * edits, closing is held until the task is saved, and a nested modal dialog edits a detached copy
 * of the visual treatment settings.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;

namespace VideoWorkbench;

/// <summary>A five-step short-drama remix workflow.</summary>
internal sealed partial class V4ShortDramaWindow : Window
{
    /// <summary>
    /// When true, this window skips reopening the recent task, writing the recent file, account
    /// checks, spending setup, confirmation prompts and warning message boxes.
    /// </summary>
    private readonly bool diagnostic;
    /// <summary>
    /// Imported once, after initialization has finished; when it is set, the recent task is not
    /// reopened, so the video goes into a new task.
    /// </summary>
    private readonly string? initialVideo;
    /// <summary>
    /// Holds pageHost. Refresh disables the whole workspace while an operation runs, which blocks
    /// every page control at once.
    /// </summary>
    private readonly Grid workspace = new();
    private readonly Grid pageHost = new();
    /// <summary>
    /// Index-aligned with session.Step and with StepNames (0 to 4); Refresh makes only the page at
    /// the current step visible.
    /// </summary>
    private readonly List<FrameworkElement> pages = [];
    /// <summary>
    /// Navigation buttons, one per step in StepNames order; Refresh colours the current one and
    /// disables all of them while busy.
    /// </summary>
    private readonly List<Button> steps = [];
    private readonly TextBlock taskName = Copy("新的短剧混剪", 23, "#263452", true), stepHint = Copy("先导入素材，按步骤完成混剪。", 12, "#687794"), notice = Copy("组合处理与前后检测 · 云端 AI 按需 · CPU 转码", 12, "#687794"), taskPath = Copy("正在准备任务", 10, "#7B86A2");
    private readonly Button previous, next, pause, save, open, create;
    /// <summary>
    /// Debounce for auto-save: ScheduleSave restarts this timer on every edit, so one save runs 650
    /// ms after the last change and not once per keystroke.
    /// </summary>
    private readonly DispatcherTimer saveTimer = new() { Interval = TimeSpan.FromMilliseconds(650) };
    /// <summary>
    /// Polls every 80 ms while a shot is played back so the player can be paused once it reaches
    /// clipEnd.
    /// </summary>
    private readonly DispatcherTimer clipTimer = new() { Interval = TimeSpan.FromMilliseconds(80) };
    /// <summary>
    /// Cancelled when the window closes; every operation token is linked to it, so closing also
    /// cancels a running operation.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Non-null only while RunBusyAsync is executing; the pause button and HandleClosing cancel it,
    /// and Busy is derived from it.
    /// </summary>
    private CancellationTokenSource? running;
    private V4ShortDramaSession? session;
    /// <summary>
    /// Task of the action currently or last started by RunBusyAsync, exposed as Completion so
    /// callers can await it.
    /// </summary>
    private Task operation = Task.CompletedTask;
    /// <summary>
    /// Set while code writes into controls (BindOptions, Refresh, reverting a selection); selection
    /// and check handlers and ScheduleSave ignore events raised during that time.
    /// </summary>
    private bool binding;
    private bool initialized;
    /// <summary>
    /// Close protocol: closeRequested marks a pending close, saving covers the save before closing,
    /// and closingAfterSave lets the final Close pass through HandleClosing.
    /// </summary>
    private bool closeRequested, closingAfterSave, saving;
    /// <summary>
    /// Together with boundShotId and boundSourceId, lets Refresh rewrite the shot editor text boxes
    /// only when the edited shot or source changes, so a routine refresh keeps text the user is
    /// typing.
    /// </summary>
    private bool editorBound;
    private Guid? boundShotId, boundSourceId;
    private V4ShortDramaShot? editingShot;
    private V4ShortDramaSource? editingSource;
    /// <summary>
    /// Position in seconds at which clipTimer pauses shotPlayer; taken from the shot's End when
    /// playback starts.
    /// </summary>
    private double clipEnd;
    private readonly TextBlock treatmentSummary = Copy("使用组合处理，所有参数都会进入预览。", 11, "#58678F");
    private readonly TextBlock detectionSummary = Copy("还没有本次检测。普通指纹比较支持最多 10 份参考、合计 30 分钟，成片最多 5 分钟；不查全网和平台。", 11, "#687794");
    /// <summary>
    /// Last detection per task opened in this window, keyed by session Id, with the plan
    /// fingerprint at the time of the check so a later change can be shown as stale.
    /// </summary>
    private readonly Dictionary<Guid, InspectionState> inspections = [];
    private Button? inspectionReportButton;
    /// <summary>
    /// Path of the report behind inspectionReportButton; an empty string means there is no report
    /// to open.
    /// </summary>
    private string lastInspection = "";

    /// <summary>
    /// StepNames gives the wizard length (5). AspectIds and OutputSides are index-aligned with the
    /// items of the aspect and shortSide combo boxes, and 0 in OutputSides means the source size is
    /// kept.
    /// </summary>
    private static readonly string[] StepNames = ["素材基线", "镜头对白", "去重编排", "检测核对", "转码导出"];
    private static readonly string[] AspectIds = ["source", "9:16", "16:9", "1:1"];
    private static readonly int[] OutputSides = [0, 160, 360, 540, 720, 1080, 1440, 2160];
    private readonly DataGrid sourceGrid = Table();
    private readonly DataGrid shotGrid = Table();
    private readonly DataGrid cueGrid = Table();
    private readonly DataGrid candidateGrid = Table();
    private readonly DataGrid planGrid = Table();
    /// <summary>
    /// Refresh gives this combo box the same SourceRow array as sourceGrid, so choosing a source
    /// here and ordering in the import grid show the same rows.
    /// </summary>
    private readonly ComboBox sourceChoice = new() { DisplayMemberPath = nameof(SourceRow.Name), MinWidth = 160, MaxWidth = 350 };
    private readonly ComboBox mode = new() { ItemsSource = new[] { "剧情精剪", "画面高光" }, SelectedIndex = 0 };
    private readonly TextBox targetSeconds = new() { Text = "30", MaxLength = 6 }, requirements = Multiline(45, 2000);
    private readonly TextBox shotStart = new() { MaxLength = 12 }, shotFinish = new() { MaxLength = 12 }, shotTitle = new() { MaxLength = 100 }, shotDescription = Multiline(44, 2000);
    private readonly TextBlock importSummary = Copy("添加同一部剧的分集，核对顺序后继续。", 12, "#687794");
    private readonly TextBlock sourceSummary = Copy("请选择一集。", 12, "#687794");
    private readonly TextBlock shotSummary = Copy("还没有片段。可以检测场景、导入字幕或手动添加范围。", 12, "#687794");
    private readonly TextBlock planSummary = Copy("先选片段，再组成一份作品。", 12, "#687794");
    private readonly TextBlock aiSummary = Copy("AI 推荐是可选步骤。选择片段后，可以直接按原顺序编排。", 12, "#687794"), previewSummary = Copy("点击“制作预览”，检查开头、衔接与声音。", 12, "#687794"), exportSummary = Copy("设置画幅并确认成品保存位置。", 12, "#687794");
    private readonly Image sourcePoster = new() { Stretch = Stretch.Uniform };
    private readonly MediaElement shotPlayer = Player(), reviewPlayer = Player(), exportPlayer = Player();
    private readonly CheckBox reviewConfirmed = new() { Content = "我已播放预览，并核对片段衔接、画面和声音", Margin = new Thickness(0, 10, 0, 5), FontWeight = FontWeights.SemiBold };
    private readonly CheckBox exportConfirmed = new() { Content = "我已核对此设置下的预览", Margin = new Thickness(0, 12, 0, 4) };
    private readonly ComboBox aspect = new() { ItemsSource = new[] { "原比例", "9:16 竖屏", "16:9 横屏", "1:1 方形" }, SelectedIndex = 0 };
    private readonly ComboBox shortSide = new() { ItemsSource = new[] { "跟随原片", "160p", "360p", "540p", "720p", "1080p", "1440p", "2160p" }, SelectedIndex = 0 };
    private readonly ComboBox frameRate = new() { ItemsSource = new[] { "跟随原帧率", "24", "25", "30", "29.97", "60" }, SelectedIndex = 3 };
    private readonly CheckBox burnCaptions = new() { Content = "烧录已校对的字幕", Margin = new Thickness(0, 6, 0, 8) };
    private readonly ComboBox captionStyle = new() { ItemsSource = new[] { "清晰白字", "横幅字幕", "逐字高亮", "角色标识" }, SelectedIndex = 0 };
    private readonly TextBox outputDirectory = new() { IsReadOnly = true };
    private Button? adoptRecommendation;
    /// <summary>
    /// Separate from binding because the sourceChoice handler checks both flags; set while a failed
    /// source switch puts the previous selection back, so that revert does not start
    /// ChangeSourceAsync again.
    /// </summary>
    private bool changingSource;

    /// <summary>The task that is currently open.</summary>
    internal V4ShortDramaSession? Session => session;
    /// <summary>True while an operation runs or the window is saving before it closes.</summary>
    internal bool Busy => running is not null || saving;
    /// <summary>
    /// Awaitable task of the current or most recent operation started through RunBusyAsync.
    /// </summary>
    internal Task Completion => operation;

    /// <summary>
    /// Builds the whole window in code; the session is created or loaded later in InitializeAsync,
    /// when the window has loaded.
    /// </summary>
    internal V4ShortDramaWindow(bool diagnostic = false, string? initialVideo = null)
    {
        this.diagnostic = diagnostic;
        this.initialVideo = initialVideo;
        Title = "evralix V5 · 短剧混剪 · 去重工作流";
        Width = 1_480; Height = 920; MinWidth = 1_120; MinHeight = 760;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        FontFamily = new FontFamily("Microsoft YaHei UI");
        FontSize = 13;
        Background = Paint("#E9EDF8");
        Foreground = Paint("#34425F");
        UseLayoutRounding = true;
        Icon = new BitmapImage(Brand.IconUri);
        Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("EditorTheme.xaml", UriKind.Relative) });
        Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("WizardSurface.xaml", UriKind.Relative) });

        // Four rows: header, step navigation, the workspace card that takes the remaining height,
        // and the footer with actions and status.
        Grid root = new() { Margin = new Thickness(20, 16, 20, 14), RowDefinitions = { new RowDefinition { Height = GridLength.Auto }, new RowDefinition { Height = GridLength.Auto }, new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }, new RowDefinition { Height = GridLength.Auto } } };
        root.Children.Add(BuildHeader());
        FrameworkElement nav = BuildNavigation(); Grid.SetRow(nav, 1); root.Children.Add(nav);
        workspace.Children.Add(pageHost);
        Border card = Card(workspace, 17); card.BorderBrush = Paint("#C5CEEF"); card.BorderThickness = new Thickness(1); Grid.SetRow(card, 2); root.Children.Add(card);
        DockPanel footer = new() { Margin = new Thickness(0, 12, 0, 0) };
        // Pause cancels the running token and sits outside the workspace, so it stays clickable
        // while the workspace is disabled. Previous goes one step back, clamped at 0, and Next
        // calls NextAsync.
        StackPanel actions = Row(); pause = Action("暂停处理", () => { running?.Cancel(); return Task.CompletedTask; }, false); previous = Action("← 上一步", () => NavigateAsync(Math.Max(0, (session?.Step ?? 0) - 1)), false); next = Action("下一步 →", NextAsync, true); next.MinWidth = 165; next.MinHeight = 43; actions.Children.Add(pause); actions.Children.Add(previous); actions.Children.Add(next); DockPanel.SetDock(actions, Dock.Right); footer.Children.Add(actions);
        StackPanel left = Row(); create = Action("新建任务", NewTaskAsync, false); open = Action("打开任务", PickTaskAsync, false); save = Action("保存任务", SaveTaskAsync, false); left.Children.Add(create); left.Children.Add(open); left.Children.Add(save);
        StackPanel status = new(); status.Children.Add(left);
        // The notice is cut to two lines with an ellipsis; binding its tooltip to its own Text
        // keeps the full message readable.
        notice.MaxHeight = 39; notice.TextTrimming = TextTrimming.CharacterEllipsis; notice.SetBinding(ToolTipProperty, new Binding("Text") { Source = notice });
        status.Children.Add(notice); footer.Children.Add(status);
        Grid.SetRow(footer, 3); root.Children.Add(footer);
        Content = root;

        // The order added here is the step order, so it must match StepNames and the indices
        // NavigateAsync accepts.
        pages.Add(BuildImportPage()); pages.Add(BuildShotsPage()); pages.Add(BuildPlanPage()); pages.Add(BuildReviewPage()); pages.Add(BuildExportPage());
        foreach (FrameworkElement page in pages) { page.Visibility = Visibility.Collapsed; pageHost.Children.Add(page); }

        // The tick stops the timer first, so each debounce yields at most one save. A tick during
        // an operation, before initialization or while closing is dropped, and cancellation or
        // failure only updates the notice, with no dialog.
        saveTimer.Tick += async (_, _) => { saveTimer.Stop(); if (Busy || !initialized || closeRequested) return; try { await AutoSaveAsync(); } catch (OperationCanceledException) { notice.Text = "自动保存已暂停，当前输入仍保留。"; } catch (Exception ex) { notice.Text = "尚未自动保存：" + StudioUserText.Reason(ex); } };
        clipTimer.Tick += (_, _) =>
        {
            // Only acts while a source is loaded; it pauses once the playback position reaches the
            // end of the selected shot and then stops polling.
            if (shotPlayer.Source is not null && shotPlayer.Position.TotalSeconds >= clipEnd)
            {
                shotPlayer.Pause();
                clipTimer.Stop();
            }
        };
        // Loaded can fire more than once for a window; the initialized check keeps initialization
        // to a single run.
        Loaded += async (_, _) => { if (!initialized) await GuardAsync(InitializeAsync); };
        Closing += HandleClosing;
        Closed += (_, _) =>
        {
            saveTimer.Stop();
            clipTimer.Stop();
            StopPlayers();
            // Cancelling lifetime also cancels any linked operation token; it is disposed
            // afterwards because the window cannot be reused.
            lifetime.Cancel();
            lifetime.Dispose();
        };
        SourceInitialized += (_, _) => EditorWindowChrome.Apply(this);

        if (!diagnostic)
            V4App.ConfigureSpending();
        // Runs before a session exists, so every step button, the workspace and the task buttons
        // start disabled.
        Refresh();
    }

    #region Layout and shared controls

    private FrameworkElement BuildHeader()
    {
        DockPanel header = new() { Margin = new Thickness(0, 0, 0, 15) };
        StackPanel right = Row();
        right.Children.Add(Action("人物四步工作台", OpenPeopleWorkspaceAsync, false));
        right.Children.Add(Action("AI 服务设置", SettingsAsync, false)); right.Children.Add(Action("账号与余额", AccountAsync, false));
        DockPanel.SetDock(right, Dock.Right); header.Children.Add(right);

        StackPanel left = Row();
        left.Children.Add(Brand.CreateLogo(38));
        left.Children.Add(new TextBlock { Text = "evralix V4", FontSize = 21, FontWeight = FontWeights.Bold, Margin = new Thickness(11, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center });
        left.Children.Add(new Border { Background = Paint("#DCE3FB"), CornerRadius = new CornerRadius(7), Padding = new Thickness(10, 5, 10, 5), VerticalAlignment = VerticalAlignment.Center, Child = Copy("短剧去重", 12, "#5663AD", true) });
        header.Children.Add(left);
        return header;
    }

    private FrameworkElement BuildNavigation()
    {
        Grid grid = new() { Margin = new Thickness(0, 0, 0, 13), ColumnDefinitions = { new() { Width = new GridLength(1, GridUnitType.Star) }, new() { Width = new GridLength(640) } } };
        StackPanel title = new() { Margin = new Thickness(3, 0, 12, 0) };
        taskName.TextTrimming = TextTrimming.CharacterEllipsis;
        taskName.TextWrapping = TextWrapping.NoWrap;
        title.Children.Add(taskName); title.Children.Add(stepHint); grid.Children.Add(title);

        UniformGrid stepPanel = new() { Columns = StepNames.Length, VerticalAlignment = VerticalAlignment.Center };
        for (int index = 0; index < StepNames.Length; index++)
        {
            int target = index;
            Button step = Action($"{index + 1:00}  {StepNames[index]}", () => NavigateAsync(target), false);
            step.Margin = new Thickness(3, 0, 0, 0);
            step.Padding = new Thickness(8, 10, 8, 10);
            step.MinHeight = 42;
            steps.Add(step);
            stepPanel.Children.Add(step);
        }

        Grid.SetColumn(stepPanel, 1);
        grid.Children.Add(stepPanel);
        return grid;
    }

    /// <summary>
    /// Every button handler runs through GuardAsync, so exceptions from a callback become notice
    /// text or a warning box and are not raised on the dispatcher; primary buttons get the accent
    /// colours.
    /// </summary>
    private Button Action(string text, Func<Task> callback, bool primary = false)
    {
        Button button = new() { Content = text, Margin = new Thickness(0, 0, 7, 0), Padding = new Thickness(11, 7, 11, 7), MinHeight = 34, Cursor = Cursors.Hand };
        if (primary)
        {
            button.Background = Paint("#626AC4"); button.Foreground = Brushes.White; button.BorderBrush = Paint("#626AC4"); button.FontWeight = FontWeights.SemiBold;
        }
        // Gives assistive tools the same label that is shown on the button.
        System.Windows.Automation.AutomationProperties.SetName(button, text);
        button.Click += async (_, _) => await GuardAsync(callback);
        return button;
    }

    /// <summary>
    /// Shared text-block factory: wrapping is on by default, and bold means SemiBold.
    /// </summary>
    private static TextBlock Copy(string text, double size = 12, string color = "#687794", bool bold = false) =>
        new() { Text = text, FontSize = size, Foreground = Paint(color), FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 4) };

    private static SolidColorBrush Paint(string value) => ProductVisuals.Brush(value);
    private static StackPanel Row() => new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
    private static Border Card(UIElement child, double padding = 14) => new() { Child = child, Background = Brushes.White, CornerRadius = new CornerRadius(14), Padding = new Thickness(padding), BorderBrush = Paint("#DFE5F5"), BorderThickness = new Thickness(1) };
    /// <summary>
    /// Three columns with a fixed 16-pixel gutter in the middle; callers put the left content in
    /// column 0, and Right places content in column 2.
    /// </summary>
    private static Grid Split(double left = 1.25, double right = 1)
    {
        Grid grid = new(); grid.ColumnDefinitions.Add(new() { Width = new GridLength(left, GridUnitType.Star) }); grid.ColumnDefinitions.Add(new() { Width = new GridLength(16) }); grid.ColumnDefinitions.Add(new() { Width = new GridLength(right, GridUnitType.Star) }); return grid;
    }
    private static void Right(Grid parent, UIElement child) { Grid.SetColumn(child, 2); parent.Children.Add(child); }
    /// <summary>
    /// Caption above the input; the input's margin is overwritten so stacked fields have the same
    /// spacing.
    /// </summary>
    private static void Field(Panel parent, string caption, FrameworkElement input)
    {
        parent.Children.Add(Copy(caption, 11, "#64738E")); input.Margin = new Thickness(0, 0, 0, 8); parent.Children.Add(input);
    }
    /// <summary>
    /// Lays out the fields as equal-width columns, with an 8-pixel left gap on every column except
    /// the first.
    /// </summary>
    private static Grid FormRow(params (string Caption, FrameworkElement Input)[] fields)
    {
        Grid grid = new();
        for (int index = 0; index < fields.Length; index++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            StackPanel stack = new() { Margin = new Thickness(index == 0 ? 0 : 8, 0, 0, 0) };
            Field(stack, fields[index].Caption, fields[index].Input);
            Grid.SetColumn(stack, index);
            grid.Children.Add(stack);
        }
        return grid;
    }
    /// <summary>
    /// Columns are added explicitly; Column makes them read-only, and editable columns (cue text,
    /// shot selection) are added directly. Extended selection allows several plan rows to be
    /// removed at once.
    /// </summary>
    private static DataGrid Table()
    {
        DataGrid grid = new()
        {
            AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false,
            HeadersVisibility = DataGridHeadersVisibility.Column, GridLinesVisibility = DataGridGridLinesVisibility.None,
            RowHeaderWidth = 0, RowHeight = 38, ColumnHeaderHeight = 33,
            Background = Brushes.White, BorderBrush = Paint("#DAE2F3"), BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 8, 0, 0), EnableRowVirtualization = true, EnableColumnVirtualization = true,
            SelectionMode = DataGridSelectionMode.Extended, SelectionUnit = DataGridSelectionUnit.FullRow
        };
        ScrollViewer.SetHorizontalScrollBarVisibility(grid, ScrollBarVisibility.Auto);
        ScrollViewer.SetVerticalScrollBarVisibility(grid, ScrollBarVisibility.Auto);
        return grid;
    }
    private static void Column(DataGrid grid, string text, string property, double width = 1, string? format = null) =>
        grid.Columns.Add(new DataGridTextColumn { Header = text, IsReadOnly = true, Binding = new Binding(property) { StringFormat = format }, Width = new DataGridLength(width, DataGridLengthUnitType.Star) });
    /// <summary>
    /// Returns a DockPanel with a title header docked on top and hands back the toolbar row inside
    /// that header, so callers can add buttons and then fill the remaining space.
    /// </summary>
    private static DockPanel Panel(string title, string subtitle, out StackPanel toolbar)
    {
        DockPanel panel = new(); StackPanel header = new();
        header.Children.Add(Copy(title, 18, "#33425E", true)); header.Children.Add(Copy(subtitle));
        toolbar = Row(); toolbar.Margin = new Thickness(0, 8, 0, 3); header.Children.Add(toolbar);
        DockPanel.SetDock(header, Dock.Top); panel.Children.Add(header); return panel;
    }
    private static TextBox Multiline(double height, int maxLength) => new()
    {
        AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = height, MaxLength = maxLength,
        VerticalContentAlignment = VerticalAlignment.Top, VerticalScrollBarVisibility = ScrollBarVisibility.Auto
    };

    /// <summary>
    /// Ignores edits made by code, edits before the session is ready, and edits during an operation
    /// or a close. Stop followed by Start restarts the 650 ms countdown.
    /// </summary>
    private void ScheduleSave()
    {
        if (binding || !initialized || Busy || closeRequested)
            return;
        saveTimer.Stop();
        saveTimer.Start();
    }

    /// <summary>Prevents overlapping operations.</summary>
    private void RequireIdle()
    {
        // Throws IOException so GuardAsync shows these messages as ordinary user errors.
        if (Busy) throw new IOException("当前操作尚未结束，请等待或点击“暂停处理”。");
        if (!initialized || session is null) throw new IOException("任务正在准备，请稍候。");
    }

    /// <summary>
    /// Cancellation ends as a paused notice with no dialog. Other failures also show a warning box,
    /// except in diagnostic mode, during a close, or while a progress window owned by this window
    /// reports itself busy.
    /// </summary>
    private async Task GuardAsync(Func<Task> callback)
    {
        try { await callback(); }
        catch (OperationCanceledException) { notice.Text = "已暂停，已经保存的片段、方案和结果保留。"; }
        catch (Exception ex)
        {
            notice.Text = StudioUserText.Reason(ex);
            if (!diagnostic && !closeRequested && !OperationProgressSession.IsOwnerBusy(this))
                MessageBox.Show(this, notice.Text, "操作未完成", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Returns null for empty, missing, unreadable or unsupported files. OnLoad decodes the whole
    /// image during EndInit so the file is not kept open, and Freeze makes the bitmap read-only.
    /// </summary>
    private static BitmapImage? ImageFile(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return null;
        try
        {
            BitmapImage image = new();
            image.BeginInit();
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.UriSource = new Uri(Path.GetFullPath(path));
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or FileFormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Summary strip on the plan page; the text block is limited to about two lines and the button
    /// opens TreatmentDialog.
    /// </summary>
    private FrameworkElement BuildTreatmentBar()
    {
        DockPanel panel = new();
        Button configure = Action("滤镜 · 翻转 · 调色 · 贴纸", ConfigureTreatmentAsync, false);
        DockPanel.SetDock(configure, Dock.Right); panel.Children.Add(configure);
        StackPanel text = new();
        text.Children.Add(Copy("画面处理组合", 13, "#34425F", true));
        treatmentSummary.MaxHeight = 32;
        text.Children.Add(treatmentSummary);
        panel.Children.Add(text);
        Border host = new()
        {
            Child = panel, Padding = new Thickness(11, 7, 9, 7), CornerRadius = new CornerRadius(10),
            Background = Paint("#EEF2FD"), BorderBrush = Paint("#D1D9F4"), BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 0, 11)
        };
        return host;
    }

    /// <summary>
    /// Builds the summary from the session's Dedup options. For example, enabled with preset
    /// "light", filter F and mirroring gives the light preset name, then F, then the flip label,
    /// then the CPU note.
    /// </summary>
    private void BindTreatment()
    {
        if (session is null)
            return;
        V4ShortDramaDedupOptions dedup = session.Dedup;
        treatmentSummary.Text = !dedup.Enabled
            ? "本次保持原画面；镜头编排仍生效。"
            : PresetName(dedup.Preset) + " · " + dedup.Filter + (dedup.Mirrored ? " · 左右翻转" : "") + (dedup.DynamicZoom ? " · 轻微运镜" : "") + (dedup.StickerEnabled ? " · " + dedup.StickerKind + "贴纸" : "") + " · CPU 处理";
        treatmentSummary.ToolTip = treatmentSummary.Text;
    }

    /// <summary>
    /// Any id not listed, including "balanced", falls through to the balanced label.
    /// </summary>
    private static string PresetName(string id) => id switch { "off" => "保持原画", "light" => "轻度处理", "strong" => "明显处理", _ => "均衡处理" };

    /// <summary>The processing combination is saved to the task before preview/export.</summary>
    private async Task ConfigureTreatmentAsync()
    {
        // The dialog runs inside the busy operation, so nothing else can start while it is open.
        // The draft is saved first so the file matches the controls, and only a confirmed Result
        // replaces session.Dedup, which is then saved again.
        RequireIdle();
        await RunBusyAsync("配置画面处理组合", async (_, token) =>
        {
            SyncDraft();
            await session!.SaveAsync(token);
            TreatmentDialog dialog = new(session.Dedup) { Owner = this };
            if (dialog.ShowDialog() is true && dialog.Result is not null)
            {
                session.Dedup = dialog.Result;
                await session.SaveAsync(token);
                BindTreatment();
            }
        }, "画面处理设置已保存。请在预览里核对真实效果，组合处理不保证平台通过。", false);
    }

    /// <summary>
    /// Same check as the export check, but against the preview file and its fingerprint.
    /// </summary>
    private Task CheckPreviewAsync() => CheckCurrentAsync(false);
    private Task CheckExportAsync() => CheckCurrentAsync(true);

    /// <summary>
    /// Checks the current preview or export, provided it was made with the current settings.
    /// </summary>
    private async Task CheckCurrentAsync(bool fullExport)
    {
        // Both checks need an existing file whose stored fingerprint equals the fingerprint of the
        // current plan, so a file made with older settings is rejected before any comparison runs.
        RequireIdle();
        await RunBusyAsync(fullExport ? "检测完整成片" : "检测当前预览", async (progress, token) =>
        {
            SyncDraft();
            string path = fullExport ? session!.ExportPath : session!.PreviewPath;
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                throw new IOException(fullExport ? "请先导出完整成片，再检测。" : "请先制作预览，再检测。");
            string fingerprint = V4ShortDramaProduction.PlanFingerprint(session);
            if ((fullExport ? session.ExportFingerprint : session.PreviewFingerprint) != fingerprint)
                throw new IOException("当前文件对应旧设置，请先按新设置重新制作，再检测。");
            V4ShortDramaDedupReport report = await V4ShortDramaDedup.CheckAsync(session, path, progress, token);
            lastInspection = report.FilePath;
            detectionSummary.Text = (fullExport ? "完整成片检测\n" : "开头预览检测（最多 15 秒）\n") + report.Summary;
            // Stores the fingerprint with the summary so RefreshInspection can later tell whether
            // this result still matches the plan.
            inspections[session.Id] = new(fingerprint, report.FilePath, detectionSummary.Text);
            detectionSummary.TextTrimming = TextTrimming.CharacterEllipsis;
            detectionSummary.MaxHeight = 100;
            detectionSummary.ToolTip = detectionSummary.Text;
            await session.SaveAsync(token);
        }, "检测完成。结果是本次素材与输出的比较，不是平台审核承诺。", true);
    }

    /// <summary>
    /// Recomputes the plan fingerprint only when the plan has items; a failure to compute it counts
    /// as "no current fingerprint", so any saved report is shown as outdated and not as an error.
    /// </summary>
    private void RefreshInspection()
    {
        if (session is null || inspectionReportButton is null)
            return;
        string current = "";
        try
        {
            if (session.Plan.Count > 0)
                current = V4ShortDramaProduction.PlanFingerprint(session);
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or InvalidOperationException)
        {
            current = "";
        }
        bool hasReport = inspections.TryGetValue(session.Id, out InspectionState state);
        lastInspection = hasReport ? state.Path : "";
        // A report is current only if one exists, the current fingerprint is not empty, and both
        // fingerprints are equal. An empty plan therefore always shows the last report as
        // outdated.
        bool currentReport = hasReport && current.Length > 0 && state.PlanFingerprint == current;
        detectionSummary.Text = !hasReport
            ? "还没有本次检测。普通指纹比较支持最多 10 份参考、合计 30 分钟，成片最多 5 分钟；不查全网和平台。"
            : currentReport ? state.Summary : "上次检测：片段或设置已变化，请重新检测。\n" + state.Summary;
        detectionSummary.TextTrimming = TextTrimming.CharacterEllipsis;
        detectionSummary.MaxHeight = 100;
        detectionSummary.ToolTip = detectionSummary.Text;
        inspectionReportButton.Content = currentReport || !hasReport ? "查看完整检测报告" : "查看上次检测报告";
        // The button is enabled only when idle and when the report file still exists on disk.
        inspectionReportButton.IsEnabled = !Busy && !string.IsNullOrEmpty(lastInspection) && File.Exists(lastInspection);
    }

    private Task OpenInspectionAsync()
    {
        RequireIdle();
        if (string.IsNullOrEmpty(lastInspection) || !File.Exists(lastInspection))
            throw new IOException("请先完成本次检测。");
        // Shell execution opens the report with whatever program the system links to its file
        // type.
        Process.Start(new ProcessStartInfo(lastInspection) { UseShellExecute = true });
        return Task.CompletedTask;
    }

    #endregion

    #region Session and shared operations

    /// <summary>
    /// Holds the last task file path as a JSON string; RememberAsync writes it and InitializeAsync
    /// reads it.
    /// </summary>
    private string RecentFile => Path.Combine(V4Session.Root, "short-drama-recent.json");

    /// <summary>
    /// Restores the recent task only outside diagnostic mode and only when no video was passed in;
    /// otherwise, or if that fails, a new task is created. initialized is set inside the operation
    /// so the Refresh in RunBusyAsync's finally enables the UI.
    /// </summary>
    private async Task InitializeAsync()
    {
        if (initialized || Busy)
            return;

        await RunBusyAsync("准备短剧任务", async (_, token) =>
        {
            if (!diagnostic && initialVideo is null && File.Exists(RecentFile))
            {
                try
                {
                    // Reading errors of the listed kinds only set a notice, and the code falls
                    // through to creating a new task, so a damaged recent file does not block
                    // startup.
                    string? recent = JsonSerializer.Deserialize<string>(await File.ReadAllTextAsync(RecentFile, token), JsonStore.Options);
                    if (!string.IsNullOrWhiteSpace(recent) && File.Exists(recent))
                        session = await V4ShortDramaProduction.LoadAsync(recent);
                }
                catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException or ArgumentException)
                {
                    notice.Text = "上次任务未能自动打开，原任务保留，可用“打开任务”选择。";
                }
            }

            if (session is null)
                session = await V4ShortDramaProduction.CreateAsync();
            initialized = true;
            await RememberAsync(token);
            BindOptions();
        }, "任务已准备，可以开始添加分集。", false);

        // Runs after the busy operation has ended, because ImportAsync calls RequireIdle and would
        // fail while the preparation is still marked busy.
        if (initialVideo is not null)
            await ImportAsync(initialVideo);
    }

    /// <summary>
    /// Single-path overload used for the video passed to the constructor.
    /// </summary>
    internal Task ImportAsync(string path) => ImportAsync(new[] { path });

    /// <summary>
    /// Paths are made absolute and duplicates are removed case-insensitively, so "a.mp4" and
    /// "A.MP4" in the same folder are imported once. An empty list returns without starting an
    /// operation.
    /// </summary>
    internal async Task ImportAsync(IEnumerable<string> paths)
    {
        RequireIdle();
        string[] values = paths.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (values.Length == 0)
            return;
        await RunBusyAsync("读取分集素材", async (progress, token) =>
        {
            await V4ShortDramaProduction.ImportAsync(session!, values, progress, token);
            await session!.SaveAsync(token);
            await RememberAsync(token);
        }, "分集已导入，先核对原片与顺序。");
    }

    /// <summary>Any previous source remains in its own task file.</summary>
    internal async Task LoadTaskAsync(string file)
    {
        // The current task is saved before the other file is loaded, so a save failure stops the
        // switch. Clearing the editing fields and editorBound makes Refresh rebind the shot editor
        // for the loaded task.
        RequireIdle();
        await RunBusyAsync("打开短剧任务", async (_, token) =>
        {
            SyncDraft();
            await session!.SaveAsync(token);
            session = await V4ShortDramaProduction.LoadAsync(file);
            editingShot = null; editingSource = null; editorBound = false;
            BindOptions();
            await RememberAsync(token);
        }, "任务已打开，原片、手动选择和已完成结果继续保留。");
    }

    /// <summary>Adding sources is a separate user step and never stitches anything.</summary>
    private async Task PickVideosAsync()
    {
        // Multiselect hands every chosen file to ImportAsync in one operation.
        RequireIdle();
        OpenFileDialog picker = new() { Title = "添加短剧分集", Filter = "视频|*.mp4;*.mov;*.mkv;*.avi;*.webm;*.ts;*.m4v|所有文件|*.*", Multiselect = true };
        if (picker.ShowDialog(this) is true)
            await ImportAsync(picker.FileNames);
    }

    private async Task PickFolderAsync()
    {
        RequireIdle();
        // Several folders may be chosen; they are scanned inside one operation.
        OpenFolderDialog picker = new() { Title = "添加分集目录", Multiselect = true };
        if (picker.ShowDialog(this) is not true)
            return;

        await RunBusyAsync("读取素材目录", async (progress, token) =>
        {
            // Extensions match case-insensitively. Only the top level of each folder is listed and
            // reparse points are skipped; IgnoreInaccessible is false, so an unreadable entry
            // fails the whole operation.
            HashSet<string> extensions = new([".mp4", ".mov", ".mkv", ".avi", ".webm", ".ts", ".m4v"], StringComparer.OrdinalIgnoreCase);
            // The directory walk runs on a pool thread so the window stays responsive during large
            // scans.
            string[] files = await Task.Run(() => picker.FolderNames
                .SelectMany(folder => Directory.EnumerateFiles(folder, "*", new EnumerationOptions { RecurseSubdirectories = false, IgnoreInaccessible = false, AttributesToSkip = FileAttributes.ReparsePoint }))
                .Where(path => extensions.Contains(Path.GetExtension(path)))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray(), token);
            if (files.Length == 0)
                throw new IOException("所选目录中没有支持的视频文件。");
            await V4ShortDramaProduction.ImportAsync(session!, files, progress, token);
            await session!.SaveAsync(token);
            await RememberAsync(token);
        }, "目录已读取，请核对集序。子目录不会自动加入。");
    }

    private async Task PickTaskAsync()
    {
        RequireIdle();
        // Task files use the .v4drama extension; LoadTaskAsync does the actual loading.
        OpenFileDialog picker = new() { Title = "打开短剧混剪任务", Filter = "短剧任务|*.v4drama|所有文件|*.*" };
        if (picker.ShowDialog(this) is true)
            await LoadTaskAsync(picker.FileName);
    }

    private async Task NewTaskAsync()
    {
        // The current task is saved first, so a validation or save error keeps it open and no new
        // task is created.
        RequireIdle();
        await RunBusyAsync("新建短剧任务", async (_, token) =>
        {
            SyncDraft();
            await session!.SaveAsync(token);
            session = await V4ShortDramaProduction.CreateAsync();
            editingShot = null; editingSource = null;
            BindOptions();
            await RememberAsync(token);
        }, "新任务已建立，上一份任务和成片保留。", false);
    }

    private Task SaveTaskAsync()
    {
        RequireIdle();
        return RunBusyAsync("保存短剧任务", async (_, token) =>
        {
            SyncDraft();
            await session!.SaveAsync(token);
            await RememberAsync(token);
        }, "任务已保存，片段、顺序、台词和输出设置已保留。");
    }

    /// <summary>
    /// Passes no completion text and hides the progress window, so a successful auto-save leaves
    /// the notice unchanged.
    /// </summary>
    private async Task AutoSaveAsync()
    {
        RequireIdle();
        await RunBusyAsync("自动保存", async (_, token) =>
        {
            SyncDraft();
            await session!.SaveAsync(token);
            await RememberAsync(token);
        }, null, false);
    }

    /// <summary>
    /// Does nothing in diagnostic mode or without a session; otherwise it makes sure the settings
    /// root exists and records the task file as the one to reopen next time.
    /// </summary>
    private async Task RememberAsync(CancellationToken token)
    {
        if (diagnostic || session is null)
            return;
        Directory.CreateDirectory(V4Session.Root);
        await JsonStore.SaveAsync(RecentFile, session.FileName, token);
    }

    private async Task MoveSourceAsync(int direction)
    {
        // Moves by removing and inserting, then renumbers from 1. With sources A, B, C, moving C
        // up (-1) takes index 2 to 1 and gives A, C, B numbered 1, 2, 3. A move past either end
        // changes nothing but still saves.
        RequireIdle();
        if ((sourceGrid.SelectedItem as SourceRow)?.Value is not { } selected)
            throw new IOException("请选择要调整顺序的分集。");
        await MutateAsync(() =>
        {
            int index = session!.Sources.FindIndex(value => value.Id == selected.Id);
            int target = index + direction;
            if (target < 0 || target >= session.Sources.Count)
                return;
            session.Sources.RemoveAt(index);
            session.Sources.Insert(target, selected);
            for (int i = 0; i < session.Sources.Count; i++)
                session.Sources[i].Number = i + 1;
        }, "集序已调整。已有方案顺序保持，可在编排页重新按原剧情排列。", rebindOptions: false);
        // Refresh has rebuilt the rows, so the moved source is selected again by Id, keeping
        // repeated moves possible.
        sourceGrid.SelectedItem = sourceGrid.Items.Cast<SourceRow>().FirstOrDefault(value => value.Value.Id == selected.Id);
    }

    private async Task RemoveSourceAsync()
    {
        // Deletion runs in dependency order: plan entries for the source's shots, then the shots,
        // then the source, followed by renumbering.
        RequireIdle();
        if ((sourceGrid.SelectedItem as SourceRow)?.Value is not { } selected)
            throw new IOException("请选择要移除的分集。");
        if (!diagnostic && MessageBox.Show(this, "从本任务移除该分集及其候选片段、方案引用。原视频和已导出文件保留。", "移除分集", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        await MutateAsync(() =>
        {
            HashSet<Guid> removed = session!.Shots.Where(shot => shot.SourceId == selected.Id).Select(shot => shot.Id).ToHashSet();
            session.Plan.RemoveAll(removed.Contains);
            session.Shots.RemoveAll(shot => shot.SourceId == selected.Id);
            session.Sources.RemoveAll(source => source.Id == selected.Id);
            for (int i = 0; i < session.Sources.Count; i++)
                session.Sources[i].Number = i + 1;
            // Editing fields that point at removed items are cleared, because FlushShot looks the
            // source up with Single and would throw on a missing one.
            if (editingSource?.Id == selected.Id)
                editingSource = null;
            if (editingShot is not null && removed.Contains(editingShot.Id))
                editingShot = null;
        }, "已从当前任务移除，原文件和旧成片保留。", rebindOptions: false);
    }

    /// <summary>
    /// An active editing source wins over the combo selection; with neither, the user gets an
    /// IOException message.
    /// </summary>
    private V4ShortDramaSource CurrentSource() =>
        editingSource ?? (sourceChoice.SelectedItem as SourceRow)?.Value ?? throw new IOException("请选择要整理的分集。");

    private async Task ChangeSourceAsync()
    {
        // flushShot is true, so edits to the current shot are validated and saved before
        // switching. If that fails, the combo returns to the previous source and the error goes on
        // to GuardAsync.
        RequireIdle();
        V4ShortDramaSource? selected = (sourceChoice.SelectedItem as SourceRow)?.Value;
        if (selected is null || selected.Id == editingSource?.Id) return;
        V4ShortDramaSource? previousSource = editingSource;
        try
        {
            await MutateAsync(() => { StopPlayers(); editingSource = selected; editingShot = null; }, null, flushShot: true, rebindOptions: false);
        }
        catch
        {
            changingSource = true;
            try { sourceChoice.SelectedItem = sourceChoice.Items.Cast<SourceRow>().FirstOrDefault(value => value.Value.Id == previousSource?.Id); }
            finally { changingSource = false; }
            throw;
        }
    }

    private async Task ChangeShotAsync()
    {
        // Same flow as ChangeSourceAsync, but the grid handler checks only binding, so binding is
        // the flag set while the previous row is selected again.
        RequireIdle();
        V4ShortDramaShot? selected = (shotGrid.SelectedItem as ShotRow)?.Value;
        if (selected is null || selected.Id == editingShot?.Id) return;
        V4ShortDramaShot? prior = editingShot;
        try
        {
            await MutateAsync(() => { StopPlayers(); editingShot = selected; }, null, flushShot: true, rebindOptions: false);
        }
        catch
        {
            binding = true;
            try { shotGrid.SelectedItem = shotGrid.Items.Cast<ShotRow>().FirstOrDefault(value => value.Value.Id == prior?.Id); }
            finally { binding = false; }
            throw;
        }
    }

    private async Task DetectScenesAsync()
    {
        // The source is resolved before the operation starts, so the result goes to the episode
        // chosen when the button was pressed.
        RequireIdle();
        V4ShortDramaSource source = CurrentSource();
        await RunBusyAsync("检测画面场景", async (progress, token) =>
        {
            SyncDraft();
            await V4ShortDramaProduction.DetectScenesAsync(session!, source.Id, progress, token);
            await session!.SaveAsync(token);
        }, "场景候选已整理。检测只做镜头分段，请补充内容说明或导入字幕。");
    }

    private async Task RecognizeSpeechAsync()
    {
        // Outside diagnostic mode the account is validated before the cloud request, so a
        // validation failure stops the work before any recognition call.
        RequireIdle();
        V4ShortDramaSource source = CurrentSource();
        await RunBusyAsync("按需识别对白", async (progress, token) =>
        {
            SyncDraft();
            if (!diagnostic) await AccountClient.ValidateAsync(token);
            await V4ShortDramaCloud.RecognizeAsync(session!, source.Id, progress, token);
            await session!.SaveAsync(token);
        }, "本次对白处理结束。没有清晰对白时可继续用真实画面分段，不会补造台词。");
    }

    /// <summary>Only the reply already written for this exact audio and provider is reused; no cloud request is made.</summary>
    private async Task RecoverSpeechAsync()
    {
        // Like RecognizeSpeechAsync but without account validation, because this path reads a
        // saved reply.
        RequireIdle();
        V4ShortDramaSource source = CurrentSource();
        await RunBusyAsync("恢复已保存对白答复", async (progress, token) =>
        {
            SyncDraft();
            await V4ShortDramaCloud.RecoverRecognitionAsync(session!, source.Id, progress, token);
            await session!.SaveAsync(token);
        }, "已核对本机保存的对白答复，没有重新请求云端识别。");
    }

    private async Task ImportSrtAsync()
    {
        // The source is fixed before the file picker opens; cancelling the picker ends without an
        // operation.
        RequireIdle();
        V4ShortDramaSource source = CurrentSource();
        OpenFileDialog picker = new() { Title = "导入这集原片时间轴字幕", Filter = "字幕文件|*.srt" };
        if (picker.ShowDialog(this) is not true)
            return;

        await RunBusyAsync("导入原片字幕", async (_, token) =>
        {
            SyncDraft();
            List<CaptionCue> cues = await VideoMixDialog.ReadSubtitlesAsync(picker.FileName, token);
            // A 0.05 s tolerance past the duration allows for rounding in subtitle end times; such
            // ends are clamped to the duration, which is all saving allows. Any negative start is rejected.
            if (cues.Any(cue => cue.Start < 0 || cue.End > source.Info.Duration + 0.05))
                throw new IOException("字幕时间超出这集视频。请导入与原片时间对应的字幕。");
            // Example: a 60 s episode accepts a cue ending at 60.03 and stores its end as 60; a
            // cue ending at 60.06 has already been rejected above.
            cues.ForEach(cue => cue.End = Math.Min(cue.End, source.Info.Duration));
            // Existing cues are backed up under the task folder with the source Id and a
            // millisecond timestamp in the name, so repeated imports do not overwrite one
            // another's backups.
            if (source.Cues.Count > 0)
                await JsonStore.SaveAsync(Path.Combine(session!.Folder, "字幕备份", source.Id.ToString("N") + "_" + DateTime.Now.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture) + ".json"), source.Cues, token);
            // Explicit transcript timing supersedes later automatic recognition for this source.
            source.Cues = cues;
            // Clearing the recognized segments and the pending flag makes the imported cues the
            // only dialogue data for this source.
            source.DialogueSegments = [];
            source.SpeechState = "用户提供";
            source.SpeechPending = false;
            await session!.SaveAsync(token);
        }, "字幕已导入，可双击修改台词。点击“按字幕生成片段”后再选择编排。");
    }

    /// <summary>
    /// Creates one shot per cue unless the source already has a shot whose start and end are both
    /// within 1 ms of the cue, so running it again on unchanged cues adds nothing.
    /// </summary>
    private async Task MakeDialogueShotsAsync()
    {
        RequireIdle();
        V4ShortDramaSource source = CurrentSource();
        await MutateAsync(() =>
        {
            if (source.Cues.Count == 0)
                throw new IOException("这一集没有可用字幕，请先导入字幕或按需识别对白。");
            foreach (CaptionCue cue in source.Cues)
            {
                bool exists = session!.Shots.Any(shot => shot.SourceId == source.Id && Math.Abs(shot.Start - cue.Start) < .001 && Math.Abs(shot.End - cue.End) < .001);
                if (!exists)
                {
                    // The title is cut to 45 characters while the description keeps the full line;
                    // Origin "dialogue" makes the row show as a dialogue shot.
                    V4ShortDramaShot shot = V4ShortDramaProduction.AddShot(session!, source.Id, cue.Start, cue.End, cue.Text.Length > 45 ? cue.Text[..45] : cue.Text);
                    shot.Description = cue.Text; shot.Origin = "dialogue";
                }
            }
        }, "已按字幕添加候选片段，原手动片段和方案保持。请回看片段边界。", flushShot: true, rebindOptions: false);
    }

    private async Task AddManualShotAsync()
    {
        // flushShot is false because the editor fields are read as a new shot instead of being
        // written into the current one; the new shot becomes the one being edited.
        RequireIdle();
        V4ShortDramaSource source = CurrentSource();
        await MutateAsync(() =>
        {
            // Both values must lie between 0 and the source duration; Number rejects anything
            // outside that range.
            double start = Number(shotStart.Text, "开始时间", 0, source.Info.Duration);
            double end = Number(shotFinish.Text, "结束时间", 0, source.Info.Duration);
            editingShot = V4ShortDramaProduction.AddShot(session!, source.Id, start, end, string.IsNullOrWhiteSpace(shotTitle.Text) ? "手动片段" : shotTitle.Text.Trim());
            editingShot.Description = shotDescription.Text.Trim();
        }, "手动片段已保存，下一步可以选择并编排。", flushShot: false, rebindOptions: false);
    }

    private Task SaveShotAsync()
    {
        // The action is empty; MutateAsync's flush validates the editor fields and writes them
        // into editingShot before saving.
        RequireIdle();
        if (editingShot is null) throw new IOException("请先选择一个片段，或使用“添加手动范围”。");
        return MutateAsync(() => { }, "片段修改已保存，旧预览和成片保留；请重新预览当前方案。", flushShot: true, rebindOptions: false);
    }

    /// <summary>
    /// Changes the selection flag on every shot in the task, not only on the shots of the current
    /// episode.
    /// </summary>
    private Task SelectCandidatesAsync(bool selected) => MutateAsync(() =>
    {
        foreach (V4ShortDramaShot shot in session!.Shots)
            shot.Selected = selected;
    }, selected ? "已勾选全部候选，可按原顺序编排。" : "已清空候选勾选。现有方案保持，除非重新编排。", rebindOptions: false);

    /// <summary>
    /// Ordering follows the summary text: by episode, then by time in the source.
    /// </summary>
    private Task UseSelectedAsync() => MutateAsync(() => V4ShortDramaProduction.UseSelected(session!), "已按分集和原片时间排列勾选片段。请核对衔接。", rebindOptions: false);

    private Task MovePlanAsync(int direction)
    {
        // The plan holds shot Ids; moving works like MoveSourceAsync, and a move past either end
        // keeps the order unchanged.
        RequireIdle();
        if (planGrid.SelectedItem is not PlanRow row) throw new IOException("请选择方案里要移动的片段。");
        return MutateAsync(() =>
        {
            int i = session!.Plan.IndexOf(row.Value.Id);
            int target = i + direction;
            if (target < 0 || target >= session.Plan.Count) return;
            session.Plan.RemoveAt(i);
            session.Plan.Insert(target, row.Value.Id);
        }, "方案顺序已调整，请重新预览核对。", rebindOptions: false);
    }

    private Task RemovePlanAsync()
    {
        RequireIdle();
        // Uses every selected row, so several plan entries can go in one save; the shots
        // themselves remain candidates.
        HashSet<Guid> selected = planGrid.SelectedItems.Cast<PlanRow>().Select(value => value.Value.Id).ToHashSet();
        if (selected.Count == 0) throw new IOException("请选择方案中要移除的片段。");
        return MutateAsync(() => session!.Plan.RemoveAll(selected.Contains), "已移除当前方案引用，原素材和候选片段保留。", rebindOptions: false);
    }

    private async Task AnalyzeAsync()
    {
        // The recommendation is only saved; the plan changes only when AdoptRecommendationAsync is
        // run.
        RequireIdle();
        await RunBusyAsync("可选 AI 推荐", async (progress, token) =>
        {
            SyncDraft();
            if (!diagnostic) await AccountClient.ValidateAsync(token);
            await V4ShortDramaCloud.AnalyzeAsync(session!, progress, token);
            await session!.SaveAsync(token);
        }, "推荐已保存。查看说明后主动点击“采用推荐”，当前方案不会被自动覆盖。");
    }

    /// <summary>
    /// Refresh enables the adopt button only when there are recommended shots and the analysis is
    /// reported as current for the session.
    /// </summary>
    private Task AdoptRecommendationAsync() => MutateAsync(() => V4ShortDramaProduction.ApplyRecommendation(session!), "已采用这次推荐，请回看真实片段并核对顺序。没有平台通过保证。", rebindOptions: false);

    /// <summary>Paid analysis is not retried. A complete reply for this request is validated from disk.</summary>
    private async Task RecoverAnalysisAsync()
    {
        // Reads the reply saved on disk and does not repeat the cloud request, so it needs no
        // account check.
        RequireIdle();
        await RunBusyAsync("核对已保存的分析答复", async (progress, token) =>
        {
            SyncDraft();
            await V4ShortDramaCloud.RecoverAnalysisAsync(session!, progress, token);
            await session!.SaveAsync(token);
        }, "已核对本机保存的答复，没有重新提交 AI。");
    }

    private Task ShowAnalysisAsync()
    {
        RequireIdle();
        // Shows the hidden aiSummary text that Refresh writes, or a fallback when it is blank.
        string text = aiSummary.Text;
        if (string.IsNullOrWhiteSpace(text))
            text = "AI 推荐是按需操作。没有推荐时，也可以按原剧情顺序编排，不发生 AI 费用。";
        MessageBox.Show(this, text, "当前分析说明", MessageBoxButton.OK, MessageBoxImage.Information);
        return Task.CompletedTask;
    }

    private async Task MakePreviewAsync()
    {
        // Closes every player before rendering, which releases the media files they have open,
        // then saves the task with the new preview.
        RequireIdle();
        await RunBusyAsync("制作方案预览", async (progress, token) =>
        {
            SyncDraft();
            StopPlayers();
            await V4ShortDramaProduction.PreviewAsync(session!, progress, token);
            await session!.SaveAsync(token);
        }, "预览已保存，请点击播放并明确核对。预览最多为开头 15 秒。");
    }

    /// <summary>
    /// NavigateAsync compares the stored review fingerprint with the current plan fingerprint, so
    /// this confirmation unlocks the export step only for the settings in place now.
    /// </summary>
    private Task ConfirmReviewAsync() => MutateAsync(() => V4ShortDramaProduction.ConfirmReview(session!), "已记录本次设置的预览核对，可继续导出。", rebindOptions: false);

    /// <summary>
    /// An empty fingerprint never matches a computed one, so the export step is locked again.
    /// </summary>
    private Task UnconfirmReviewAsync() => MutateAsync(() => session!.ReviewFingerprint = "", "已取消本次核对标记，已有预览和成片保留。", rebindOptions: false);

    private async Task ExportAsync()
    {
        // Players are closed before encoding, as for the preview, and the task is recorded as
        // recent once the export is saved.
        RequireIdle();
        await RunBusyAsync("转码导出完整成片", async (progress, token) =>
        {
            SyncDraft();
            StopPlayers();
            await V4ShortDramaProduction.ExportAsync(session!, progress, token);
            await session!.SaveAsync(token);
            await RememberAsync(token);
        }, "完整成片已保存。请打开视频检查全片，检测结果不能保证平台审核通过。");
    }

    private async Task PickOutputDirectoryAsync()
    {
        RequireIdle();
        OpenFolderDialog picker = new() { Title = "选择成品保存目录" };
        if (picker.ShowDialog(this) is not true) return;
        // rebindOptions is true so the read-only path box shows the folder just chosen.
        await MutateAsync(() => session!.OutputDirectory = picker.FolderName, "保存位置已更新。", rebindOptions: true);
    }

    private Task OpenExportAsync()
    {
        RequireIdle();
        // Opens only an existing export, through the system's default handler.
        string path = session!.ExportPath;
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            throw new IOException("还没有导出的成片，请先完成预览核对并导出。");
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        return Task.CompletedTask;
    }

    private Task PlayShotAsync()
    {
        // The editor is flushed first so playback uses the range that was just typed; invalid
        // values stop playback with a message.
        RequireIdle();
        FlushShot();
        V4ShortDramaShot selected = editingShot ?? throw new IOException("请先选择一个片段。");
        V4ShortDramaSource source = session!.Sources.Single(value => value.Id == selected.SourceId);
        StopPlayers();
        shotPlayer.Source = new Uri(Path.GetFullPath(source.Info.Path));
        clipEnd = selected.End;
        // A position can be set only after the media has opened, so ShotOpened seeks to Start.
        // Removing before adding keeps a single handler after repeated plays, and clipTimer pauses
        // at End.
        shotPlayer.MediaOpened -= ShotOpened; shotPlayer.MediaOpened += ShotOpened; shotPlayer.Play(); clipTimer.Start();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Reads editingShot when the media opens, so the seek uses the shot selected at that moment.
    /// </summary>
    private void ShotOpened(object? sender, RoutedEventArgs args)
    {
        if (editingShot is not null)
            shotPlayer.Position = TimeSpan.FromSeconds(editingShot.Start);
    }

    /// <summary>
    /// Plays the saved preview in the review page's player.
    /// </summary>
    private Task PlayPreviewAsync()
    {
        RequireIdle();
        PlayFile(reviewPlayer, session!.PreviewPath);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The export page also plays the preview file and not the exported file.
    /// </summary>
    private Task PlayExportPreviewAsync()
    {
        RequireIdle();
        PlayFile(exportPlayer, session!.PreviewPath);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Fails when no preview exists; otherwise it stops every other player so only one file plays
    /// at a time.
    /// </summary>
    private void PlayFile(MediaElement player, string file)
    {
        if (string.IsNullOrEmpty(file) || !File.Exists(file))
            throw new IOException("请先制作当前方案的预览。");
        StopPlayers(); player.Source = new Uri(Path.GetFullPath(file)); player.Play();
    }

    /// <summary>
    /// Close releases the open media, and clearing Source makes each player count as unloaded;
    /// clipTimer stops so it does not pause a later clip.
    /// </summary>
    private void StopPlayers()
    {
        clipTimer.Stop();
        foreach (MediaElement player in new[] { shotPlayer, reviewPlayer, exportPlayer })
        { player.Close(); player.Source = null; }
    }

    /// <summary>Moves between steps; moving forward requires the earlier steps to be complete, moving back keeps every selection.</summary>
    internal async Task NavigateAsync(int step)
    {
        // Only forward moves are checked, and the checks add up: going from step 0 to step 3 needs
        // sources, shots and a plan. Step 4 also needs a review fingerprint matching the current
        // plan. Moving back is always allowed.
        RequireIdle();
        if (step is < 0 or > 4) throw new ArgumentOutOfRangeException(nameof(step));
        await MutateAsync(() =>
        {
            if (step > session!.Step)
            {
                if (session.Sources.Count == 0) throw new IOException("请先添加视频或分集目录。");
                if (step >= 2 && session.Shots.Count == 0) throw new IOException("请先检测场景、按字幕生成片段或添加手动范围。");
                if (step >= 3 && session.Plan.Count == 0) throw new IOException("先在编排页勾选片段并点击“按原顺序编排”，或明确采用推荐。");
                if (step >= 4 && session.ReviewFingerprint != V4ShortDramaProduction.PlanFingerprint(session)) throw new IOException("请先制作并播放预览，再勾选已核对。");
            }
            StopPlayers();
            session.Step = step;
        }, null);
    }

    /// <summary>
    /// On the last step the Next button exports; elsewhere it moves one step forward, capped at 4.
    /// </summary>
    private Task NextAsync() => session?.Step == 4 ? ExportAsync() : NavigateAsync(Math.Min(4, (session?.Step ?? 0) + 1));

    /// <summary>
    /// Shared pattern for synchronous edits: read the controls, apply the change, save, remember
    /// the task and rebind options if asked. A failure in SyncDraft or in the action means nothing
    /// is saved.
    /// </summary>
    private async Task MutateAsync(Action action, string? completed, bool flushShot = true, bool rebindOptions = false)
    {
        RequireIdle();
        await RunBusyAsync("保存当前选择", async (_, token) =>
        {
            SyncDraft(flushShot);
            action();
            await session!.SaveAsync(token);
            await RememberAsync(token);
            if (rebindOptions) BindOptions();
        }, completed, showProgress: false);
    }

    /// <summary>Runs one operation at a time; pause cancels its linked token.</summary>
    private async Task RunBusyAsync(string name, Func<Action<string>, CancellationToken, Task> action, string? completed, bool showProgress = true)
    {
        // Busy is checked again because RunBusyAsync is also called directly. A pending auto-save
        // is dropped, since the operation saves on its own.
        if (Busy) throw new IOException("当前操作尚未结束，请等待或暂停。");
        saveTimer.Stop();
        using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        // Setting running before Refresh(false) disables the controls at once; Refresh(false)
        // updates only enablement and labels, not the data grids.
        running = linked;
        Refresh(false);
        using OperationProgressSession? progress = showProgress ? OperationProgressSession.Start(this, name, linked.Cancel) : null;
        using UiLatestProgress<string> messages = new(message => { notice.Text = message; progress?.Report(message); });
        try
        {
            // UiLatestProgress forwards report messages to the notice and to the progress window;
            // it is cleared on every path so no late message can overwrite the final text.
            operation = action(messages.Report, linked.Token);
            await operation;
            messages.Clear();
            if (completed is not null) notice.Text = completed;
            progress?.Complete(completed ?? "当前操作已保存。");
        }
        catch (OperationCanceledException)
        {
            messages.Clear();
            notice.Text = "已暂停，完成的片段、方案和结果保留。";
            progress?.Paused(notice.Text);
            throw;
        }
        catch (Exception ex)
        {
            messages.Clear();
            notice.Text = StudioUserText.Reason(ex);
            progress?.Fail(ex);
            throw;
        }
        finally
        {
            messages.Clear();
            running = null;
            // After a save-then-close the window is being closed, so it is not refreshed. A close
            // requested during the operation is queued again, so HandleClosing can now save while
            // idle.
            if (!closingAfterSave) Refresh();
            if (closeRequested && !closingAfterSave) Dispatcher.BeginInvoke(new Action(Close));
        }
    }

    private void SyncDraft(bool flushShot = true)
    {
        // Pending grid edits are committed first, so the session holds the typed cue text and
        // checkbox states before anything is saved or exported.
        if (session is null) return;
        // Fulfil WPF two-phase grid editing before save, auto-save or export.
        cueGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        cueGrid.CommitEdit(DataGridEditingUnit.Row, true);
        candidateGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        candidateGrid.CommitEdit(DataGridEditingUnit.Row, true);
        // flushShot is false only when the caller reads the editor for a new shot
        // (AddManualShotAsync).
        if (flushShot) FlushShot();
        session.Mode = mode.SelectedItem as string ?? "剧情精剪";
        // The target length must lie between 1 and 7200 seconds; an invalid value throws and
        // blocks the save.
        session.TargetSeconds = Number(targetSeconds.Text, "目标时长", 1, 7_200);
        session.Requirements = requirements.Text.Trim();
        SyncOutput();
        foreach (V4ShortDramaSource source in session.Sources)
        {
            // Word timings are kept only while their concatenated text still equals the cue text.
            // For example, words "你" and "好" under a cue edited to "你们好" are dropped and the
            // timing is marked estimated.
            foreach (CaptionCue cue in source.Cues.Where(cue => cue.Words.Count > 0 && string.Concat(cue.Words.Select(word => word.Text)) != cue.Text))
            {
                // Editing a subtitle's words is not trusted as native timing.
                cue.Words.Clear(); cue.TimingSource = "estimated";
            }
            // Applies the same 0.05 s end tolerance as the SRT import, and additionally rejects
            // blank text, non-finite times and ends not after starts.
            if (source.Cues.Any(cue => string.IsNullOrWhiteSpace(cue.Text) || !double.IsFinite(cue.Start) || !double.IsFinite(cue.End) || cue.Start < 0 || cue.End <= cue.Start || cue.End > source.Info.Duration + .05))
                throw new IOException("字幕中有空白台词或超出视频的时间，请先修改。");
        }
    }

    private void SyncOutput()
    {
        if (session is null) return;
        // Indices are clamped, so a combo with no selection (-1) maps to the first id. For
        // example, index 1 gives "9:16" and index 4 in shortSide gives 720.
        session.OutputAspect = AspectIds[Math.Clamp(aspect.SelectedIndex, 0, AspectIds.Length - 1)];
        session.OutputShortSide = OutputSides[Math.Clamp(shortSide.SelectedIndex, 0, OutputSides.Length - 1)];
        // "29.97" is stored as the exact ratio 30000/1001, a missing selection falls back to 30,
        // and other items are stored as shown.
        session.OutputRate = (frameRate.SelectedItem as string) switch { "跟随原帧率" => "source", "29.97" => "30000/1001", null => "30", var value => value! };
        session.BurnCaptions = burnCaptions.IsChecked == true;
        session.CaptionStyle = captionStyle.SelectedIndex switch { 1 => "banner", 2 => "karaoke", 3 => "speaker", _ => "clean" };
    }

    private void FlushShot()
    {
        // Needs both a shot and a session; the shot's source must appear exactly once, otherwise
        // Single throws.
        if (editingShot is null || session is null) return;
        V4ShortDramaSource source = session.Sources.Single(value => value.Id == editingShot.SourceId);
        double start = Number(shotStart.Text, "片段开始", 0, source.Info.Duration);
        double end = Number(shotFinish.Text, "片段结束", 0, source.Info.Duration);
        // Enforces at least 0.04 s: start 10 with end 10.03 is rejected, while end 10.04 passes if
        // the floating-point difference reaches 0.04.
        if (end <= start || end - start < .04) throw new IOException("片段结束时间需要大于开始时间，且至少保留一帧。");
        string title = shotTitle.Text.Trim(); if (title.Length == 0) throw new IOException("请填写片段名称。");
        editingShot.Start = start; editingShot.End = end; editingShot.Title = title; editingShot.Description = shotDescription.Text.Trim();
    }

    /// <summary>
    /// Tries the invariant culture first, then the current one. With a comma-decimal locale, "1,5"
    /// fails the first parse (Float has no thousands flag) and reads as 1.5 on the second. Bounds
    /// are inclusive, and NaN or infinity throws.
    /// </summary>
    private static double Number(string value, string name, double minimum, double maximum)
    {
        if ((!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double result) &&
             !double.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out result)) ||
            !double.IsFinite(result) || result < minimum || result > maximum)
            throw new IOException($"{name}需要在 {minimum:0.##} 至 {maximum:0.##} 之间。");
        return result;
    }

    /// <summary>Copies the task's plan and output options into the controls.</summary>
    private void BindOptions()
    {
        // Reverse of SyncDraft and SyncOutput for the plan and output settings. binding keeps the
        // resulting selection and text events from scheduling saves or confirmations.
        if (session is null) return;
        binding = true;
        try
        {
            mode.SelectedItem = session.Mode;
            targetSeconds.Text = session.TargetSeconds.ToString("0.##", CultureInfo.InvariantCulture);
            requirements.Text = session.Requirements;
            // IndexOf returns -1 for an unknown stored value, and Math.Max turns that into the
            // first item.
            aspect.SelectedIndex = Math.Max(0, Array.IndexOf(AspectIds, session.OutputAspect));
            shortSide.SelectedIndex = Math.Max(0, Array.IndexOf(OutputSides, session.OutputShortSide));
            frameRate.SelectedItem = session.OutputRate switch { "source" => "跟随原帧率", "30000/1001" => "29.97", var value => value };
            burnCaptions.IsChecked = session.BurnCaptions;
            captionStyle.SelectedIndex = session.CaptionStyle switch { "banner" => 1, "karaoke" => 2, "speaker" => 3, _ => 0 };
            outputDirectory.Text = session.OutputDirectory;
            BindTreatment();
        }
        finally { binding = false; }
    }

    /// <summary>
    /// The window chrome is always updated. Grids and summaries are rebuilt only when refreshData
    /// is true and a session exists, and selections are found again by Id because every refresh
    /// creates new row objects.
    /// </summary>
    internal void Refresh(bool refreshData = true)
    {
        binding = true;
        try
        {
            int step = session?.Step ?? 0;
            for (int i = 0; i < pages.Count; i++) pages[i].Visibility = i == step ? Visibility.Visible : Visibility.Collapsed;
            // Step buttons can be clicked in any order; NavigateAsync decides whether a forward
            // jump is allowed.
            for (int i = 0; i < steps.Count; i++) { steps[i].IsEnabled = initialized && !Busy; steps[i].Background = Paint(i == step ? "#626AC4" : "#E3E9FA"); steps[i].Foreground = i == step ? Brushes.White : Paint("#66759A"); }
            workspace.IsEnabled = initialized && !Busy;
            previous.IsEnabled = initialized && !Busy && step > 0; next.IsEnabled = initialized && !Busy; pause.IsEnabled = running is not null;
            open.IsEnabled = save.IsEnabled = create.IsEnabled = initialized && !Busy;
            next.Content = step == 4 ? "转码并导出 →" : "下一步 →";
            taskName.Text = session?.Name ?? "新的短剧混剪";
            stepHint.Text = $"第 {step + 1} / 5 步 · {StepNames[step]} · 返回会保留选择";
            if (session is null || !refreshData) return;

            Guid? selectedSourceId = (sourceGrid.SelectedItem as SourceRow)?.Value.Id;
            // The source being edited is kept, falling back to the first source, so a new or
            // emptied task still has a source to work on.
            Guid? sourceId = editingSource?.Id ?? session.Sources.FirstOrDefault()?.Id;
            SourceRow[] sourceRows = session.Sources.Select(source => new SourceRow(source)).ToArray();
            sourceGrid.ItemsSource = sourceRows;
            sourceGrid.SelectedItem = sourceRows.FirstOrDefault(row => row.Value.Id == selectedSourceId) ?? sourceRows.FirstOrDefault();
            sourceChoice.ItemsSource = sourceRows;
            sourceChoice.SelectedItem = sourceRows.FirstOrDefault(row => row.Value.Id == sourceId) ?? sourceRows.FirstOrDefault();
            // Reads the source back from the combo so editingSource is always one of the displayed
            // rows, or null when there are no sources.
            editingSource = (sourceChoice.SelectedItem as SourceRow)?.Value;

            // All task shots feed the candidate grid, and ScheduleSave is passed in so ticking a
            // candidate triggers an auto-save.
            ShotRow[] shotRows = session.Shots.Select(shot => new ShotRow(session, shot, ScheduleSave)).ToArray();
            candidateGrid.ItemsSource = shotRows;
            shotGrid.ItemsSource = shotRows.Where(row => row.Value.SourceId == editingSource?.Id).ToArray();
            // The edited shot survives only if it still exists and belongs to the current source;
            // otherwise the editor falls back to no shot.
            editingShot = session.Shots.FirstOrDefault(shot => shot.Id == editingShot?.Id && shot.SourceId == editingSource?.Id);
            shotGrid.SelectedItem = shotGrid.Items.Cast<ShotRow>().FirstOrDefault(row => row.Value.Id == editingShot?.Id);
            cueGrid.ItemsSource = editingSource?.Cues;

            Guid? selectedPlanId = (planGrid.SelectedItem as PlanRow)?.Value.Id;
            Dictionary<Guid, V4ShortDramaShot> byId = session.Shots.ToDictionary(shot => shot.Id);
            // Plan Ids without a shot are skipped and numbering happens after that filter, so a
            // plan a, missing, b shows as 1 a and 2 b.
            PlanRow[] planRows = session.Plan.Where(byId.ContainsKey).Select((id, index) => new PlanRow(index + 1, session, byId[id])).ToArray();
            planGrid.ItemsSource = planRows;
            planGrid.SelectedItem = planRows.FirstOrDefault(row => row.Value.Id == selectedPlanId);
            // Sums the plan's clip lengths for the duration-against-target text in planSummary.
            double planSeconds = planRows.Sum(row => row.Value.End - row.Value.Start);
            importSummary.Text = $"{session.Sources.Count} 集 · 原素材总长 {session.Sources.Sum(source => source.Info.Duration):0.##} 秒。请核对集序。";
            shotSummary.Text = $"当前集 {shotGrid.Items.Count} 个候选 · 全任务 {session.Shots.Count} 个。字幕优先使用已有内容；云端识别按需调用。";
            planSummary.Text = $"{planRows.Length} 个片段 · {planSeconds:0.##} / {session.TargetSeconds:0.##} 秒 · AI：{session.Analysis.State}";
            planSummary.ToolTip = planSummary.Text + "。原声音随片段保留，完整分析可点“说明”。";
            V4ShortDramaAnalysis analysis = session.Analysis;
            aiSummary.Text = "分析状态：" + analysis.State + "\n" + (string.IsNullOrEmpty(analysis.Summary) ? "AI 推荐可选，只主动调用一次并保存。返回步骤不会重新提交。" : analysis.Summary);
            if (analysis.Warnings.Count > 0) aiSummary.Text += "\n" + string.Join("；", analysis.Warnings);
            aiSummary.MaxHeight = 90; aiSummary.TextTrimming = TextTrimming.CharacterEllipsis;
            aiSummary.ToolTip = aiSummary.Text;
            // The adopt button is created while the plan page is built in the constructor, before
            // Refresh fills data, so it is set here.
            adoptRecommendation!.IsEnabled = !Busy && analysis.RecommendedShotIds.Count > 0 && V4ShortDramaCloud.IsAnalysisCurrent(session);
            taskPath.Text = session.FileName;
            taskPath.ToolTip = session.FileName; taskPath.TextWrapping = TextWrapping.NoWrap; taskPath.TextTrimming = TextTrimming.CharacterEllipsis;
            outputDirectory.Text = session.OutputDirectory;
            // The editor is rewritten only when the shot or source changed, so text being typed in
            // the editor is not overwritten.
            if (!editorBound || boundShotId != editingShot?.Id || boundSourceId != editingSource?.Id)
            {
                BindShotEditor();
                boundShotId = editingShot?.Id;
                boundSourceId = editingSource?.Id;
                editorBound = true;
            }
            ShowSourcePoster();
        }
        finally { binding = false; }
        // Runs after binding is cleared, outside the try block.
        UpdateReviewState();
    }

    private void BindShotEditor()
    {
        // With no shot selected the editor offers a new range from 0 to 5 seconds, shortened to
        // the source length; a 3 s source shows "3" as the end.
        shotStart.Text = editingShot?.Start.ToString("0.###", CultureInfo.InvariantCulture) ?? "0";
        shotFinish.Text = editingShot?.End.ToString("0.###", CultureInfo.InvariantCulture) ?? Math.Min(5, editingSource?.Info.Duration ?? 5).ToString("0.###", CultureInfo.InvariantCulture);
        shotTitle.Text = editingShot?.Title ?? "手动片段";
        shotDescription.Text = editingShot?.Description ?? "";
    }

    private void ShowSourcePoster()
    {
        // Uses the import grid selection, not editingSource, so the poster follows the row picked
        // on the first page.
        V4ShortDramaSource? source = (sourceGrid.SelectedItem as SourceRow)?.Value;
        sourcePoster.Source = ImageFile(source?.Poster ?? "");
        sourceSummary.Text = source is null ? "请选择一集。" : $"{source.Name}\n{source.Info.Width} × {source.Info.Height} · {source.Info.Duration:0.##} 秒\n{source.Info.Path}";
    }

    private async Task SettingsAsync()
    {
        // The settings dialog is modal inside a busy operation, and the task is saved before it
        // opens.
        RequireIdle();
        await RunBusyAsync("AI 服务设置", async (_, token) =>
        {
            SyncDraft();
            await session!.SaveAsync(token);
            new TornerexSettingsDialog(initialService: AiService.None) { Owner = this }.ShowDialog();
        }, "服务设置已关闭，原片与任务保留。", false);
    }

    private async Task AccountAsync()
    {
        // A logout sets closeRequested, and RunBusyAsync's finally then queues Close, which saves
        // the task through HandleClosing.
        RequireIdle();
        await RunBusyAsync("账号与余额", async (_, token) =>
        {
            SyncDraft();
            await session!.SaveAsync(token);
            V4AccountDialog dialog = new(diagnostic, identityOnly: true) { Owner = this };
            dialog.ShowDialog();
            await dialog.Completion;
            if (dialog.LogoutRequested && !diagnostic)
            {
                await AccountClient.LogoutAsync();
                closeRequested = true;
            }
        }, null, false);
    }

    private async Task OpenPeopleWorkspaceAsync()
    {
        // The other workspace opens as a modal child; spending is configured again afterwards,
        // outside diagnostic mode.
        RequireIdle();
        await RunBusyAsync("人物四步工作台", async (_, token) =>
        {
            SyncDraft();
            await session!.SaveAsync(token);
            StopPlayers();
            new V4Window(diagnostic) { Owner = this }.ShowDialog();
            if (!diagnostic) V4App.ConfigureSpending();
            // Returning preserves the short-drama task instead of creating a new one.
        }, "已返回短剧工作流，分集和方案保留。", false);
    }

    /// <summary>
    /// The first close request is always cancelled. While busy, the operation is cancelled and
    /// RunBusyAsync closes again when it ends; when idle, the task is saved without a cancellation
    /// token and closingAfterSave lets the second Close through.
    /// </summary>
    private async void HandleClosing(object? sender, System.ComponentModel.CancelEventArgs args)
    {
        if (closingAfterSave) return;
        args.Cancel = true; closeRequested = true; saveTimer.Stop(); StopPlayers();
        if (Busy)
        {
            running?.Cancel();
            notice.Text = "正在停止并保存，请等待当前操作结束。";
            return;
        }
        saving = true; Refresh();
        try
        {
            SyncDraft();
            if (session is not null) { await session.SaveAsync(CancellationToken.None); await RememberAsync(CancellationToken.None); }
            closingAfterSave = true; saving = false; Close();
        }
        catch (Exception ex)
        {
            // On failure the flags are reset so the window stays usable and the user can fix the
            // input and close again.
            closeRequested = false; saving = false; Refresh();
            notice.Text = "关闭前尚未保存：" + StudioUserText.Reason(ex);
            if (!diagnostic) MessageBox.Show(this, notice.Text + "\n请修正当前输入后再关闭。", "任务未保存", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Manual behaviour means playback starts only through Play calls, and unloading closes the
    /// media.
    /// </summary>
    private static MediaElement Player() => new()
    {
        LoadedBehavior = MediaState.Manual, UnloadedBehavior = MediaState.Close,
        Stretch = Stretch.Uniform, ScrubbingEnabled = true
    };

    /// <summary>
    /// Import page: an ordered episode table with move and remove buttons on the left, and a poster
    /// with details of the selected episode on the right.
    /// </summary>
    private FrameworkElement BuildImportPage()
    {
        Grid grid = Split(1.35, 1);
        DockPanel table = Panel("导入素材，建立检测基线", "支持视频或分集目录。先记录原片，处理后比较变化，原素材始终保留。", out StackPanel toolbar);
        toolbar.Children.Add(Action("＋ 添加视频", PickVideosAsync, true));
        toolbar.Children.Add(Action("添加目录", PickFolderAsync, false));
        toolbar.Children.Add(Action("上移", () => MoveSourceAsync(-1), false));
        toolbar.Children.Add(Action("下移", () => MoveSourceAsync(1), false));
        toolbar.Children.Add(Action("移除", RemoveSourceAsync, false));
        StackPanel footer = new() { Margin = new Thickness(0, 10, 0, 0) };
        footer.Children.Add(importSummary); footer.Children.Add(taskPath);
        DockPanel.SetDock(footer, Dock.Bottom); table.Children.Add(footer);
        Column(sourceGrid, "顺序", nameof(SourceRow.Number), 0.35);
        Column(sourceGrid, "分集", nameof(SourceRow.Name), 2);
        Column(sourceGrid, "时长", nameof(SourceRow.Duration), 0.7);
        Column(sourceGrid, "对白", nameof(SourceRow.Speech), 1.1);
        // Selecting a row only updates the poster and summary; order changes happen through the
        // toolbar buttons.
        sourceGrid.SelectionChanged += (_, _) => { if (!binding) ShowSourcePoster(); };
        table.Children.Add(sourceGrid); Grid.SetColumn(table, 0); grid.Children.Add(table);

        DockPanel info = new();
        StackPanel text = new() { Margin = new Thickness(0, 10, 0, 0) };
        text.Children.Add(Copy("先确认这些", 15, "#33425E", true));
        text.Children.Add(Copy("分集是否完整、顺序是否正确。之后每一步都可以返回修改，已经选好的片段不会因为切换步骤丢失。"));
        text.Children.Add(sourceSummary);
        DockPanel.SetDock(text, Dock.Bottom); info.Children.Add(text);
        info.Children.Add(new Border { Background = Paint("#E9EDF8"), CornerRadius = new CornerRadius(10), Padding = new Thickness(8), Child = sourcePoster, ClipToBounds = true });
        Right(grid, info);
        return grid;
    }

    /// <summary>
    /// Shot page: the source picker and shot list on the left, and a clip player over tabs for
    /// range editing and subtitle correction on the right.
    /// </summary>
    private FrameworkElement BuildShotsPage()
    {
        Grid grid = Split(1.35, 1);
        DockPanel shots = Panel("整理镜头与对白", "场景检测只做画面分段；台词来自你导入的字幕或云端识别。", out StackPanel toolbar);
        toolbar.Children.Add(sourceChoice);
        sourceChoice.Margin = new Thickness(0, 0, 7, 0);
        // Checks both flags so neither Refresh nor the revert after a failed switch starts a new
        // source change.
        sourceChoice.SelectionChanged += async (_, _) => { if (!binding && !changingSource) await GuardAsync(ChangeSourceAsync); };
        toolbar.Children.Add(Action("检测场景", DetectScenesAsync, false));
        toolbar.Children.Add(Action("云端识别（按需）", RecognizeSpeechAsync, false));
        StackPanel importLine = Row(); importLine.Margin = new Thickness(0, 6, 0, 0);
        importLine.Children.Add(Action("导入 SRT", ImportSrtAsync, false));
        importLine.Children.Add(Action("恢复已存对白", RecoverSpeechAsync, false));
        importLine.Children.Add(Action("按字幕生成片段", MakeDialogueShotsAsync, false));
        importLine.Children.Add(Action("添加手动范围", AddManualShotAsync, false));
        StackPanel footer = new(); footer.Children.Add(importLine); footer.Children.Add(shotSummary);
        DockPanel.SetDock(footer, Dock.Bottom); shots.Children.Add(footer);
        Column(shotGrid, "来源", nameof(ShotRow.Kind), 0.45);
        Column(shotGrid, "范围 / 秒", nameof(ShotRow.Range), 0.9);
        Column(shotGrid, "片段", nameof(ShotRow.Title), 1.3);
        Column(shotGrid, "内容说明", nameof(ShotRow.Description), 1.5);
        shotGrid.SelectionChanged += async (_, _) => { if (!binding) await GuardAsync(ChangeShotAsync); };
        shots.Children.Add(shotGrid); Grid.SetColumn(shots, 0); grid.Children.Add(shots);

        Grid detail = new();
        detail.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = 205 });
        detail.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        DockPanel videoPanel = new();
        StackPanel playerActions = Row(); playerActions.Margin = new Thickness(0, 7, 0, 2);
        playerActions.Children.Add(Action("回看所选片段", PlayShotAsync, false));
        playerActions.Children.Add(Action("暂停", () => { shotPlayer.Pause(); clipTimer.Stop(); return Task.CompletedTask; }, false));
        DockPanel.SetDock(playerActions, Dock.Bottom); videoPanel.Children.Add(playerActions);
        FrameworkElement video = PlayerSurface(shotPlayer); video.MinHeight = 160;
        videoPanel.Children.Add(video);
        detail.Children.Add(videoPanel);
        StackPanel editPanel = new() { Margin = new Thickness(0, 3, 0, 0) };
        Grid time = new(); time.ColumnDefinitions.Add(new ColumnDefinition()); time.ColumnDefinitions.Add(new ColumnDefinition());
        StackPanel start = new() { Margin = new Thickness(0, 0, 7, 0) }; Compact(start, "开始 / 秒", shotStart); time.Children.Add(start);
        StackPanel end = new(); Compact(end, "结束 / 秒", shotFinish); Grid.SetColumn(end, 1); time.Children.Add(end);
        editPanel.Children.Add(time); Compact(editPanel, "片段名称", shotTitle); Compact(editPanel, "内容说明（可修改，不会伪造原台词）", shotDescription, 38);
        Button saveShot = Action("保存片段修改", SaveShotAsync, false); saveShot.MinHeight = 30; saveShot.Padding = new Thickness(8, 4, 8, 4); editPanel.Children.Add(saveShot);
        Column(cueGrid, "开始", nameof(CaptionCue.Start), 0.45, "0.##");
        Column(cueGrid, "结束", nameof(CaptionCue.End), 0.45, "0.##");
        // The only editable cue column; the start and end columns are read-only, and edits update
        // the cue as the text changes.
        cueGrid.Columns.Add(new DataGridTextColumn { Header = "台词（双击修改）", Binding = new Binding(nameof(CaptionCue.Text)) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }, Width = new DataGridLength(2, DataGridLengthUnitType.Star) });
        // Finishing a cell edit schedules an auto-save, whose SyncDraft commits the edit and
        // validates the cues.
        cueGrid.CellEditEnding += (_, _) => ScheduleSave(); cueGrid.Height = 185;
        TabControl detailTabs = new() { Margin = new Thickness(0, 6, 0, 0) };
        detailTabs.Items.Add(new TabItem { Header = "片段范围", Content = editPanel });
        detailTabs.Items.Add(new TabItem { Header = "台词校对", Content = cueGrid });
        Grid.SetRow(detailTabs, 1); detail.Children.Add(detailTabs);
        Right(grid, detail);
        // Typing in the editor schedules an auto-save, which also flushes the shot; invalid values
        // in these boxes make the auto-save fail and only set the notice.
        foreach (TextBox box in new[] { shotStart, shotFinish, shotTitle, shotDescription }) box.TextChanged += (_, _) => ScheduleSave();
        return grid;
    }

    private FrameworkElement BuildPlanPage()
    {
        // Rows hold the plan inputs, the treatment strip, and the candidate and plan tables side
        // by side.
        Grid root = new(); root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid controls = new();
        controls.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
        controls.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
        controls.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The local variable mode hides the field here, so the combo box is reached as this.mode.
        StackPanel mode = new() { Margin = new Thickness(0, 0, 12, 0) }; Field(mode, "制作方向", this.mode); controls.Children.Add(mode);
        StackPanel seconds = new() { Margin = new Thickness(0, 0, 12, 0) }; Field(seconds, "目标时长 / 秒", targetSeconds); Grid.SetColumn(seconds, 1); controls.Children.Add(seconds);
        StackPanel req = new(); Field(req, "你希望保留什么（可选）", requirements); Grid.SetColumn(req, 2); controls.Children.Add(req);
        root.Children.Add(controls);
        this.mode.SelectionChanged += (_, _) => ScheduleSave();
        targetSeconds.TextChanged += (_, _) => ScheduleSave();
        requirements.TextChanged += (_, _) => ScheduleSave();
        FrameworkElement treatmentBar = BuildTreatmentBar();
        Grid.SetRow(treatmentBar, 1);
        root.Children.Add(treatmentBar);
        Grid grid = Split(1.15, 1); Grid.SetRow(grid, 2); root.Children.Add(grid);

        DockPanel candidates = Panel("可用片段", "勾选素材后，直接按原顺序编排，或让 AI 提供推荐。", out StackPanel toolbar);
        toolbar.Children.Add(Action("全选", () => SelectCandidatesAsync(true), false));
        toolbar.Children.Add(Action("清空勾选", () => SelectCandidatesAsync(false), false));
        toolbar.Children.Add(Action("按原顺序编排", UseSelectedAsync, true));
        // Two-way binding to ShotRow.Selected writes the flag straight into the shot and schedules
        // a save, with no busy operation.
        candidateGrid.Columns.Add(new DataGridCheckBoxColumn { Header = "选用", Binding = new Binding(nameof(ShotRow.Selected)) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }, Width = new DataGridLength(45) });
        Column(candidateGrid, "分集", nameof(ShotRow.Source), 1.1);
        Column(candidateGrid, "范围 / 秒", nameof(ShotRow.Range), 0.8);
        Column(candidateGrid, "片段", nameof(ShotRow.Title), 1.4);
        candidates.Children.Add(candidateGrid); Grid.SetColumn(candidates, 0); grid.Children.Add(candidates);

        DockPanel plan = Panel("本次去重编排", "保留剧情关系，减少连续原片复用。", out toolbar);
        toolbar.Children.Add(Action("上移", () => MovePlanAsync(-1), false));
        toolbar.Children.Add(Action("下移", () => MovePlanAsync(1), false));
        toolbar.Children.Add(Action("移除片段", RemovePlanAsync, false));
        StackPanel bottom = new() { Margin = new Thickness(0, 9, 0, 0) };
        StackPanel actions = Row(); actions.Children.Add(Action("AI 推荐", AnalyzeAsync, false)); adoptRecommendation = Action("采用推荐", AdoptRecommendationAsync, false); actions.Children.Add(adoptRecommendation); actions.Children.Add(Action("核对已有答复", RecoverAnalysisAsync, false)); actions.Children.Add(Action("说明", ShowAnalysisAsync, false));
        // The AI summary is hidden; its text is still kept up to date for ShowAnalysisAsync.
        aiSummary.Visibility = Visibility.Collapsed;
        planSummary.TextWrapping = TextWrapping.NoWrap;
        planSummary.TextTrimming = TextTrimming.CharacterEllipsis;
        planSummary.MaxHeight = 19;
        bottom.Children.Add(actions); bottom.Children.Add(aiSummary); bottom.Children.Add(planSummary);
        DockPanel.SetDock(bottom, Dock.Bottom); plan.Children.Add(bottom);
        planGrid.RowHeight = 30; planGrid.ColumnHeaderHeight = 30; planGrid.MinHeight = 120;
        Column(planGrid, "顺序", nameof(PlanRow.Number), 0.35);
        Column(planGrid, "分集", nameof(PlanRow.Source), 1);
        Column(planGrid, "片段", nameof(PlanRow.Title), 1.3);
        Column(planGrid, "秒", nameof(PlanRow.Seconds), 0.4);
        plan.Children.Add(planGrid); Right(grid, plan);
        return root;
    }

    /// <summary>
    /// Review page: the preview player and check button on the left, and the checklist, detection
    /// summary, report button and confirmation box on the right.
    /// </summary>
    private FrameworkElement BuildReviewPage()
    {
        Grid grid = Split(1.75, 1);
        DockPanel video = new();
        StackPanel player = Row(); player.Margin = new Thickness(0, 10, 0, 3);
        player.Children.Add(Action("制作预览", MakePreviewAsync, true));
        player.Children.Add(Action("播放预览", PlayPreviewAsync, false));
        player.Children.Add(Action("前后检测", CheckPreviewAsync, false));
        player.Children.Add(Action("暂停", () => { reviewPlayer.Pause(); return Task.CompletedTask; }, false));
        DockPanel.SetDock(player, Dock.Bottom); video.Children.Add(player);
        video.Children.Add(PlayerSurface(reviewPlayer)); Grid.SetColumn(video, 0); grid.Children.Add(video);

        StackPanel text = new(); text.Children.Add(Copy("先看一遍，再导出", 21, "#33425E", true)); text.Children.Add(Copy("预览最多展示开头 15 秒。先看组合处理效果，再比较前后指纹与连续复用。检测结果不代表平台审核结论。", 13));
        text.Children.Add(Information("01", "片段顺序", "故事是否衔接，人物和对白对象是否对应。"));
        text.Children.Add(Information("02", "画面与声音", "比例是否合适，有没有黑屏、静音或意外截断。"));
        text.Children.Add(Information("03", "字幕", "如果导出字幕，请确认文字与来源时间一致。"));
        text.Children.Add(previewSummary);
        text.Children.Add(detectionSummary);
        inspectionReportButton = Action("查看完整检测报告", OpenInspectionAsync, false);
        text.Children.Add(inspectionReportButton);
        text.Children.Add(reviewConfirmed);
        // The review and export pages each have a confirmation box, and both call the same confirm
        // and unconfirm actions.
        reviewConfirmed.Checked += async (_, _) => { if (!binding) await GuardAsync(ConfirmReviewAsync); };
        reviewConfirmed.Unchecked += async (_, _) => { if (!binding) await GuardAsync(UnconfirmReviewAsync); };
        Right(grid, text);
        return grid;
    }

    /// <summary>
    /// Export page: the preview player on the left, and the output format, subtitle and folder
    /// settings with open and check buttons on the right.
    /// </summary>
    private FrameworkElement BuildExportPage()
    {
        Grid grid = Split(1.6, 1);
        DockPanel video = new();
        StackPanel player = Row(); player.Margin = new Thickness(0, 10, 0, 3);
        player.Children.Add(Action("按新设置制作预览", MakePreviewAsync, false));
        player.Children.Add(Action("播放预览", PlayExportPreviewAsync, false));
        player.Children.Add(Action("暂停", () => { exportPlayer.Pause(); return Task.CompletedTask; }, false));
        DockPanel.SetDock(player, Dock.Bottom); video.Children.Add(player);
        video.Children.Add(PlayerSurface(exportPlayer)); Grid.SetColumn(video, 0); grid.Children.Add(video);
        DockPanel side = new();
        StackPanel footer = new() { Margin = new Thickness(0, 8, 0, 0) };
        exportSummary.MaxHeight = 38; exportSummary.TextTrimming = TextTrimming.CharacterEllipsis;
        footer.Children.Add(exportSummary); footer.Children.Add(exportConfirmed);
        StackPanel bottom = Row(); bottom.Children.Add(Action("打开成片", OpenExportAsync, false)); bottom.Children.Add(Action("检测完整成片", CheckExportAsync, false)); footer.Children.Add(bottom);
        TextBlock reminder = Copy("修改画幅或字幕后，先重做预览再核对。旧文件保留。", 11, "#687794"); reminder.MaxHeight = 32; footer.Children.Add(reminder);
        DockPanel.SetDock(footer, Dock.Bottom); side.Children.Add(footer);
        StackPanel cfg = new(); cfg.Children.Add(Copy("保存你的作品", 21, "#33425E", true)); cfg.Children.Add(Copy("MP4 · H.264 / AAC · CPU 编码", 12, "#687794"));
        cfg.Children.Add(FormRow(("视频比例", aspect), ("输出清晰度", shortSide)));
        cfg.Children.Add(FormRow(("帧率", frameRate), ("字幕样式", captionStyle)));
        cfg.Children.Add(burnCaptions);
        cfg.Children.Add(Copy("保存位置", 11, "#687794"));
        DockPanel output = new(); Button pick = Action("选择", PickOutputDirectoryAsync, false); pick.Margin = new Thickness(7, 0, 0, 0); DockPanel.SetDock(pick, Dock.Right); output.Children.Add(pick);
        output.Children.Add(outputDirectory); cfg.Children.Add(output);
        side.Children.Add(cfg);
        // Changing an output option schedules a save and updates the review state, since these
        // settings may no longer match the confirmed preview.
        foreach (ComboBox box in new[] { aspect, shortSide, frameRate, captionStyle }) box.SelectionChanged += (_, _) => { if (!binding) { ScheduleSave(); UpdateReviewState(); } };
        burnCaptions.Checked += (_, _) => { ScheduleSave(); UpdateReviewState(); };
        burnCaptions.Unchecked += (_, _) => { ScheduleSave(); UpdateReviewState(); };
        exportConfirmed.Checked += async (_, _) => { if (!binding) await GuardAsync(ConfirmReviewAsync); };
        exportConfirmed.Unchecked += async (_, _) => { if (!binding) await GuardAsync(UnconfirmReviewAsync); };
        Right(grid, side);
        return grid;
    }

    /// <summary>
    /// The hint text sits behind the player in the same grid cell, so it shows while nothing is
    /// loaded; a playback failure is kept in the player's tooltip.
    /// </summary>
    private static FrameworkElement PlayerSurface(MediaElement player)
    {
        Grid stack = new() { Background = Paint("#131A2A"), ClipToBounds = true };
        stack.Children.Add(Copy("制作预览后，点击播放检查", 14, "#8F9BB6")); if (stack.Children[0] is FrameworkElement hint) { hint.HorizontalAlignment = HorizontalAlignment.Center; hint.VerticalAlignment = VerticalAlignment.Center; }
        stack.Children.Add(player);
        player.MediaFailed += (_, args) => player.ToolTip = "窗口播放未完成，可以打开视频检查：" + args.ErrorException.Message;
        Border shell = new() { Background = Paint("#131A2A"), CornerRadius = new CornerRadius(11), Child = stack, ClipToBounds = true };
        return shell;
    }

    private static FrameworkElement Information(string number, string title, string text)
    {
        DockPanel panel = new() { Margin = new Thickness(0, 10, 0, 8) };
        Border badge = new() { Background = Paint("#E8EDFC"), CornerRadius = new CornerRadius(8), Padding = new Thickness(8), Margin = new Thickness(0, 0, 10, 0), Child = Copy(number, 13, "#626AC4", true), VerticalAlignment = VerticalAlignment.Top };
        DockPanel.SetDock(badge, Dock.Left); panel.Children.Add(badge);
        StackPanel stack = new();
        stack.Children.Add(Copy(title, 14, "#34425F", true)); stack.Children.Add(Copy(text));
        panel.Children.Add(stack);
        return panel;
    }

    /// <summary>
    /// Shared helper for compact labelled text boxes: caption above, with a fixed height that can
    /// be given per field.
    /// </summary>
    internal static void Compact(Panel parent, string label, TextBox input, double height = 30)
    {
        TextBlock caption = Copy(label, 11, "#64738E");
        caption.Margin = new Thickness(0, 2, 0, 3);
        parent.Children.Add(caption);
        input.MinHeight = 28;
        input.Height = height;
        input.Padding = new Thickness(8, 4, 8, 4);
        input.Margin = new Thickness(0, 0, 0, 4);
        parent.Children.Add(input);
    }
    #endregion

    #region Row models and strict production-plan helpers

    /// <summary>
    /// Display wrapper for the import grid and source picker. Number is padded to two digits, and
    /// Duration formats seconds as hh:mm:ss, so 3725 s shows as "01:02:05".
    /// </summary>
    private sealed record SourceRow(V4ShortDramaSource Value)
    {
        public string Number => Value.Number.ToString("00", CultureInfo.InvariantCulture);
        public string Name => Value.Name;
        public string Duration => TimeSpan.FromSeconds(Value.Info.Duration).ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture);
        public string Speech => string.IsNullOrEmpty(Value.SpeechState) ? "未识别对白" : Value.SpeechState;
        public string Path => Value.Info.Path;
    }

    /// <summary>
    /// Wraps a shot for the shot and candidate grids. Only Selected raises change notifications;
    /// setting the same value does nothing, and otherwise it writes the shot, notifies, then calls
    /// the edit callback.
    /// </summary>
    private sealed class ShotRow(V4ShortDramaSession owner, V4ShortDramaShot value, Action edited) : INotifyPropertyChanged
    {
        private readonly V4ShortDramaShot shot = value;
        internal V4ShortDramaShot Value => shot;
        public bool Selected
        {
            get => shot.Selected;
            set { if (shot.Selected == value) return; shot.Selected = value; Changed(); edited(); }
        }
        /// <summary>
        /// Looks the source name up in the session each time it is read, and falls back to a fixed
        /// label when the source is gone.
        /// </summary>
        public string Source => owner.Sources.FirstOrDefault(source => source.Id == shot.SourceId)?.Name ?? "来源已移除";
        public string Range => $"{shot.Start:0.##} — {shot.End:0.##}";
        public string Title => shot.Title;
        public string Description => shot.Description;
        public string Kind => shot.Origin == "dialogue" ? "对白" : shot.Origin == "scene" ? "场景" : "手动";
        public event PropertyChangedEventHandler? PropertyChanged;
        private void Changed([CallerMemberName] string? property = null) => PropertyChanged?.Invoke(this, new(property));
    }

    /// <summary>
    /// Numbered row for the plan grid; Seconds is the clip length rounded to two decimals.
    /// </summary>
    private sealed record PlanRow(int Number, V4ShortDramaSession Owner, V4ShortDramaShot Value)
    {
        public string Source => Owner.Sources.FirstOrDefault(source => source.Id == Value.SourceId)?.Name ?? "来源已移除";
        public string Range => $"{Value.Start:0.##} — {Value.End:0.##}";
        public string Title => Value.Title;
        public double Seconds => Math.Round(Value.End - Value.Start, 2);
    }

    /// <summary>
    /// Detection result kept per task in inspections: the plan fingerprint when checked, the report
    /// path and the summary text.
    /// </summary>
    private sealed record InspectionState(string PlanFingerprint, string Path, string Summary);

    /// <summary>All effect parameters are edited only in this modal draft until Save passes validation.</summary>
    private sealed class TreatmentDialog : Window
    {
        /// <summary>
        /// Detached copy of the options; controls write into it, and it becomes Result only after
        /// validation.
        /// </summary>
        private readonly V4ShortDramaDedupOptions draft;
        private readonly ComboBox preset = new() { ItemsSource = new[] { "保持原画", "轻度处理", "均衡处理", "明显处理" } };
        private readonly ComboBox filter = new() { ItemsSource = V4ShortDramaDedup.Filters };
        private readonly ComboBox corner = new() { ItemsSource = V4ShortDramaDedup.Corners };
        private readonly ComboBox stickerKind = new() { ItemsSource = new[] { "文字", "图片" } };
        private readonly CheckBox enabled = new() { Content = "启用本次画面组合处理", Margin = new Thickness(0, 5, 0, 12), FontWeight = FontWeights.SemiBold };
        private readonly CheckBox mirror = new() { Content = "左右翻转", Margin = new Thickness(0, 6, 0, 8) };
        private readonly CheckBox movement = new() { Content = "轻微动态缩放", Margin = new Thickness(0, 6, 0, 8) };
        private readonly CheckBox sticker = new() { Content = "添加贴纸", Margin = new Thickness(0, 6, 0, 8) };
        private readonly TextBox brightness = new(), contrast = new(), saturation = new(), warmth = new(), crop = new(),
            opacity = new(), stickerWidth = new(), stickerText = new() { MaxLength = 60 }, image = new() { IsReadOnly = true };
        private readonly TextBlock status = Copy("翻转会影响原片中的文字方向；请在预览中核对。", 11, "#687794");
        private bool binding;
        // Sticker settings as they were when the dialog opened.
        private readonly string preparedDependency;

        internal V4ShortDramaDedupOptions? Result { get; private set; }
        /// <summary>Edits a detached copy; the loaded task is untouched until Save.</summary>
        internal TreatmentDialog(V4ShortDramaDedupOptions original)
        {
            // A deep copy avoids mutating the loaded job while the user is filling out this dialog.
            draft = JsonSerializer.Deserialize<V4ShortDramaDedupOptions>(JsonSerializer.Serialize(original, JsonStore.Options), JsonStore.Options) ?? throw new IOException("画面处理设置为空。");
            // Snapshot of the sticker settings as the dialog opened, compared in Save to decide
            // whether prepared sticker data still applies.
            preparedDependency = PreparedDependency(draft);
            Title = "画面处理组合"; Width = 800; Height = 740; MinWidth = 760; MinHeight = 710;
            WindowStartupLocation = WindowStartupLocation.CenterOwner; ShowInTaskbar = false;
            Background = V4ShortDramaWindow.Paint("#EDF1FB"); Foreground = V4ShortDramaWindow.Paint("#34425F");
            FontFamily = new FontFamily("Microsoft YaHei UI"); FontSize = 12; UseLayoutRounding = true;
            Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("EditorTheme.xaml", UriKind.Relative) });
            Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("WizardSurface.xaml", UriKind.Relative) });
            // Derives local styles from the theme styles so text boxes and combo boxes in this
            // dialog are smaller than in the main window.
            foreach (Type type in new[] { typeof(TextBox), typeof(ComboBox) })
            {
                Style style = new(type, (Style)FindResource(type));
                style.Setters.Add(new Setter(MinHeightProperty, 28d));
                style.Setters.Add(new Setter(PaddingProperty, new Thickness(8, 3, 8, 3)));
                style.Setters.Add(new Setter(FontSizeProperty, 11d));
                Resources[type] = style;
            }
            DockPanel root = new() { Margin = new Thickness(22) }; Content = root;
            StackPanel header = new(); header.Children.Add(V4ShortDramaWindow.Copy("组合处理，先看效果再导出", 21, "#33425E", true));
            header.Children.Add(V4ShortDramaWindow.Copy("这些处理在 CPU 上完成，不调用 AI。参数会保存到当前任务，没有平台通过保证。", 12, "#687794"));
            header.Children.Add(enabled); DockPanel.SetDock(header, Dock.Top); root.Children.Add(header);
            StackPanel footer = new(); footer.Children.Add(status);
            StackPanel actions = V4ShortDramaWindow.Row(); actions.HorizontalAlignment = HorizontalAlignment.Right;
            Button cancel = new() { Content = "取消", Padding = new Thickness(18, 8, 18, 8), Margin = new Thickness(0, 5, 10, 0) }; cancel.Click += (_, _) => DialogResult = false;
            Button ok = new() { Content = "保存组合", Padding = new Thickness(18, 8, 18, 8), Margin = new Thickness(0, 5, 0, 0), Background = V4ShortDramaWindow.Paint("#626AC4"), Foreground = Brushes.White };
            ok.Click += (_, _) => Save(); actions.Children.Add(cancel); actions.Children.Add(ok); footer.Children.Add(actions);
            DockPanel.SetDock(footer, Dock.Bottom); root.Children.Add(footer);
            StackPanel content = new();
            content.Children.Add(V4ShortDramaWindow.FormRow(("处理强度", preset), ("滤镜", filter)));
            StackPanel flips = V4ShortDramaWindow.Row(); flips.Children.Add(mirror); flips.Children.Add(new Border { Width = 25 }); flips.Children.Add(movement); content.Children.Add(flips);
            content.Children.Add(V4ShortDramaWindow.FormRow(("亮度（-0.1 至 0.1）", brightness), ("对比（0.85 至 1.25）", contrast), ("饱和（0.8 至 1.25）", saturation)));
            content.Children.Add(V4ShortDramaWindow.FormRow(("冷暖（-0.3 至 0.3）", warmth), ("边缘裁切（0 至 0.08）", crop)));
            content.Children.Add(sticker);
            content.Children.Add(V4ShortDramaWindow.FormRow(("贴纸类型", stickerKind), ("放置位置", corner)));
            V4ShortDramaWindow.Field(content, "贴纸文字", stickerText);
            DockPanel imagePick = new(); Button browse = new() { Content = "选择图片", Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(7, 0, 0, 0) };
            // Choosing an image also switches the sticker type to image and turns the sticker on,
            // so the picked file is used without further clicks.
            browse.Click += (_, _) => { OpenFileDialog dialog = new() { Title = "选择贴纸图片", Filter = "图片|*.png;*.jpg;*.jpeg;*.webp;*.bmp" }; if (dialog.ShowDialog(this) is true) { image.Text = dialog.FileName; stickerKind.SelectedItem = "图片"; sticker.IsChecked = true; } };
            DockPanel.SetDock(browse, Dock.Right); imagePick.Children.Add(browse); imagePick.Children.Add(image); content.Children.Add(imagePick);
            content.Children.Add(V4ShortDramaWindow.FormRow(("贴纸透明度（0.15 至 1）", opacity), ("贴纸宽度 / %（3 至 30）", stickerWidth)));
            root.Children.Add(V4ShortDramaWindow.Card(content));
            Bind();
            // A preset change first reads the sticker fields, then applies the preset to the draft
            // and rebinds every control. Index 2 and anything unlisted map to "balanced", and
            // errors only set the status line.
            preset.SelectionChanged += (_, _) => { if (binding) return; try { ReadSticker(); V4ShortDramaDedup.ApplyPreset(draft, preset.SelectedIndex switch { 0 => "off", 1 => "light", 3 => "strong", _ => "balanced" }); Bind(); } catch (Exception ex) when (ex is IOException or ArgumentException) { status.Text = StudioUserText.Reason(ex); } };
            SourceInitialized += (_, _) => EditorWindowChrome.Apply(this);
        }

        /// <summary>Shows the draft's values in the controls.</summary>
        private void Bind()
        {
            // binding keeps the preset handler from running while the draft is written into the
            // controls.
            binding = true;
            try
            {
                preset.SelectedIndex = draft.Preset switch { "off" => 0, "light" => 1, "strong" => 3, _ => 2 };
                enabled.IsChecked = draft.Enabled; filter.SelectedItem = draft.Filter; mirror.IsChecked = draft.Mirrored; movement.IsChecked = draft.DynamicZoom;
                brightness.Text = N(draft.Brightness); contrast.Text = N(draft.Contrast); saturation.Text = N(draft.Saturation); warmth.Text = N(draft.Warmth); crop.Text = N(draft.CropPercent);
                sticker.IsChecked = draft.StickerEnabled; stickerKind.SelectedItem = draft.StickerKind; corner.SelectedItem = draft.StickerCorner; stickerText.Text = draft.StickerText;
                image.Text = draft.StickerImagePath; opacity.Text = N(draft.StickerOpacity); stickerWidth.Text = N(draft.StickerWidthPercent);
            }
            finally { binding = false; }
        }

        /// <summary>
        /// Invariant formatting with up to three decimals, so Number can read the value back in any
        /// culture.
        /// </summary>
        private static string N(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

        /// <summary>Validates all effect values and exposes only the confirmed copy.</summary>
        private void Save()
        {
            // The range checks match the captions, and the first out-of-range value throws. The
            // sticker file and text are required only when processing and the sticker are both on;
            // errors stay in the status line with the dialog open.
            try
            {
                draft.Enabled = enabled.IsChecked == true;
                draft.Filter = filter.SelectedItem as string ?? "原画";
                draft.Mirrored = mirror.IsChecked == true;
                draft.DynamicZoom = movement.IsChecked == true;
                draft.Brightness = V4ShortDramaWindow.Number(brightness.Text, "亮度", -.1, .1);
                draft.Contrast = V4ShortDramaWindow.Number(contrast.Text, "对比", .85, 1.25);
                draft.Saturation = V4ShortDramaWindow.Number(saturation.Text, "饱和", .8, 1.25);
                draft.Warmth = V4ShortDramaWindow.Number(warmth.Text, "冷暖", -.3, .3);
                draft.CropPercent = V4ShortDramaWindow.Number(crop.Text, "边缘裁切", 0, .08);
                ReadSticker();
                if (draft.Enabled && draft.StickerEnabled && draft.StickerKind == "图片" && !File.Exists(draft.StickerImagePath)) throw new IOException("请选择存在的贴纸图片。");
                if (draft.Enabled && draft.StickerEnabled && draft.StickerKind == "文字" && string.IsNullOrWhiteSpace(draft.StickerText)) throw new IOException("请输入贴纸文字。");
                // Old handles do not describe the newly clicked/edited image or text.
                if (PreparedDependency(draft) != preparedDependency)
                {
                    draft.StickerPreparedPath = "";
                    draft.StickerPreparedHash = "";
                    draft.StickerPreparedInfo = null;
                }
                V4ShortDramaDedup.Validate(draft);
                // Setting DialogResult closes the dialog, and ShowDialog then returns true to
                // ConfigureTreatmentAsync.
                Result = draft; DialogResult = true;
            }
            catch (Exception ex) when (ex is IOException or ArgumentException) { status.Text = StudioUserText.Reason(ex); }
        }

        /// <summary>
        /// Shared by Save and the preset handler; opacity must lie between 0.15 and 1 and width
        /// between 3 and 30 percent, inclusive.
        /// </summary>
        private void ReadSticker()
        {
            draft.StickerEnabled = sticker.IsChecked == true;
            draft.StickerKind = stickerKind.SelectedItem as string ?? "文字";
            draft.StickerCorner = corner.SelectedItem as string ?? "右上";
            draft.StickerText = stickerText.Text.Trim();
            draft.StickerImagePath = image.Text.Trim();
            draft.StickerOpacity = V4ShortDramaWindow.Number(opacity.Text, "贴纸透明度", .15, 1);
            draft.StickerWidthPercent = V4ShortDramaWindow.Number(stickerWidth.Text, "贴纸宽度", 3, 30);
        }

        /// <summary>
        /// Serializes only the sticker fields, so any change to them produces a different string.
        /// For example, opacity 0.8 changed to 0.6 no longer matches the snapshot, and Save clears
        /// the prepared path, hash and info.
        /// </summary>
        private static string PreparedDependency(V4ShortDramaDedupOptions value) => JsonSerializer.Serialize(new
        {
            value.StickerKind, value.StickerText, value.StickerImagePath, value.StickerCorner,
            value.StickerOpacity, value.StickerWidthPercent
        }, JsonStore.Options);
    }
    #endregion
}

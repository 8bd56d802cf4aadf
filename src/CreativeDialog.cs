/*
 * Hosts the workflow that adapts source clips into a new video by adding AI-generated shots and
 * narration, from reading options to handing back the finished file. Analysis reads the options
 * into the project and runs the pipeline's check and analysis steps, then binds the resulting
 * storyboard to the grid for editing. Generation checks that the options still match those used in
 * analysis, saves the project and runs the pipeline to produce the output path. Every long step
 * goes through Begin and RunAsync, which allow one operation at a time and link its token to a
 * window-lifetime source that closing cancels. The started flag locks options once generation has
 * been submitted or a restored task shows submitted shots.
 */
using Microsoft.Win32;
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
namespace VideoWorkbench;
sealed class CreativeDialog : Window
{
    /// <summary>
    /// Path taken from the main window's pending restore; RestoreAsync consumes it once and sets it
    /// to null, so later restore clicks show the file picker.
    /// </summary>
    string? studioRestore;
    /// <summary>
    /// Replaced wholesale by RestoreAsync, so code must read this field each time rather than
    /// caching the object.
    /// </summary>
    CreativeProject project = CreativeProject.Create(AccountClient.DefaultAccountId, 9);
    /// <summary>
    /// Working folder for the project file, clip files and shot records; empty until RunAsync,
    /// AnalyzeAsync or a restore assigns one.
    /// </summary>
    string folder = "";
    readonly TextBox viewpoint = new() { Height = 42 };
    readonly TextBox account = new() { Height = 42 };
    readonly TornerexModelPicker models = new();
    readonly ComboBox ratio = new();
    readonly ComboBox edge = new();
    readonly ComboBox bar = new();
    readonly ComboBox speed = new();
    readonly ComboBox target = new();
    readonly ComboBox intro = new();
    readonly ComboBox introStyle = new();
    readonly CheckBox highQuality = new() { Content = "发布画质（生成与最终输出更清晰，耗时更久）", Margin = new Thickness(0, 8, 0, 14) };
    readonly ComboBox frame = new();
    readonly ComboBox interval = new();
    readonly DataGrid shots = new() { AutoGenerateColumns = false, HeadersVisibility = DataGridHeadersVisibility.Column, Background = Brushes.Transparent, RowBackground = Brushes.Transparent, AlternatingRowBackground = Brushes.Transparent, GridLinesVisibility = DataGridGridLinesVisibility.Horizontal, CanUserAddRows = false, CanUserDeleteRows = false, CanUserReorderColumns = false, CanUserResizeRows = false, HorizontalGridLinesBrush = Brushes.Transparent, Foreground = Brushes.White, SelectionMode = DataGridSelectionMode.Extended, SelectionUnit = DataGridSelectionUnit.Cell, ClipboardCopyMode = DataGridClipboardCopyMode.IncludeHeader, ColumnHeaderHeight = UiSpacing.TableHeaderHeight, RowHeaderWidth = 0 };
    readonly TextBox keywords = new() { Height = UiSpacing.ControlHeight };
    readonly TextBlock message = UiSpacing.Copy("文案完成后可检查并修改；单项重做会保留旧记录。", 13, Paint("#A7A7A7"));
    readonly TextBlock estimate = UiSpacing.Copy("预估时间会随分析方式和镜头数量更新", 12, Paint("#A7A7A7"));
    readonly Button analyze;
    readonly Button generate;
    readonly Button apply;
    readonly Button cancel;
    readonly Button restore;
    readonly Button redo;
    readonly Button quickRun;
    readonly RadioButton quickMode;
    readonly RadioButton customMode;
    readonly List<UIElement> customControls = [];
    readonly ICreativePipeline pipeline;
    /// <summary>
    /// Deferred source builder; PrepareInputAsync clears it after one successful use, and a restore
    /// clears it too, so timeline preparation runs at most once.
    /// </summary>
    Func<Action<string>, CancellationToken, Task<List<TrackSegment>>>? prepareInput;
    /// <summary>
    /// Stands in for the summed source durations in the estimate while prepareInput is still
    /// pending.
    /// </summary>
    double? pendingInputSeconds;
    /// <summary>
    /// Cancelled when the window closes; each operation's token is linked to it. It is disposed in
    /// WindowClosed if idle, otherwise in RunAsync's finally block.
    /// </summary>
    readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Non-null only while an operation runs; Begin uses it to refuse a second concurrent
    /// operation.
    /// </summary>
    CancellationTokenSource? operation;
    OperationProgressSession? operationProgress;
    /// <summary>
    /// Set only by QuickAsync; RunAsync then accepts the dialog with the result once the run ends.
    /// </summary>
    bool applyWhenCompleted;
    bool closed, started;
    /// <summary>
    /// Internal output path; Result is only published when the dialog is accepted or a quick run
    /// ends.
    /// </summary>
    string result = "";
    /// <summary>
    /// Log reports into this and it delivers text to ApplyProgress; it is cleared whenever an
    /// operation ends so stale text does not overwrite the final message.
    /// </summary>
    readonly UiLatestProgress<string> updates;
    /// <summary>
    /// Task of the most recently started operation; it stays completed until Begin runs first.
    /// </summary>
    internal Task Completion { get; private set; } = Task.CompletedTask;
    internal string Result { get; private set; } = "";
    static SolidColorBrush Paint(string color) => ProductPalette.Paint(color);
    /// <summary>
    /// Starts a new task on the given sources, or, with prepareInput, prepares the sources from
    /// the timeline when analysis starts (seconds is then the expected length for the estimate).
    /// A pending task-center restore is loaded when the window opens.
    /// </summary>
    internal CreativeDialog(IEnumerable<TrackSegment>? sources = null, Func<Action<string>, CancellationToken, Task<List<TrackSegment>>>? prepareInput = null, double? seconds = null)
    {
        // Only read here; the load waits for WindowLoaded because RestoreAsync updates the
        // controls and shows dialogs owned by this window.
        studioRestore = MainWindow.PendingStudioRestore;
        this.prepareInput = prepareInput;
        // The seconds argument is ignored unless a deferred builder is supplied.
        pendingInputSeconds = prepareInput is null ? null : seconds;
        if (sources is not null) project.Sources = [.. sources];
        pipeline = new CreativePipeline();
        updates = new UiLatestProgress<string>(ApplyProgress);
        Title = "画面改编"; Width = 1120; Height = 920; MinWidth = 780; MinHeight = 560; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Paint("#17191D"); Foreground = Paint("#E6E8EE"); FontFamily = new FontFamily("Microsoft YaHei UI"); FontSize = 12; UseLayoutRounding = true;
        Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("EditorTheme.xaml", UriKind.Relative) });
        var options = project.Options;
        // SelectedItem only takes effect when the option value is in the list; otherwise the box
        // stays empty.
        ratio.ItemsSource = new[] { "8.5:16", "9.5:16", "9:16", "16:9", "1:1" }; ratio.SelectedItem = options.Ratio;
        edge.ItemsSource = new[] { 30, 40, 50 }; edge.SelectedItem = options.EdgePixels;
        bar.ItemsSource = new[] { 10, 15, 20 }; bar.SelectedItem = options.BarPixels;
        // The order must match the speed table in ReadOptions.
        speed.ItemsSource = new[] { "0.97 倍", "1.03 倍", "1.05 倍", "1.08 倍", "1.10 倍" }; speed.SelectedIndex = Array.IndexOf(new[] { .97, 1.03, 1.05, 1.08, 1.10 }, options.Speed);
        // Any target other than exactly .7 shows the 30% entry.
        target.ItemsSource = new[] { "原创画面至少30%", "原创画面至少70%" }; target.SelectedIndex = options.OriginalTarget == .7 ? 1 : 0;
        intro.ItemsSource = new[] { 3, 7 }; intro.SelectedItem = options.IntroSeconds;
        introStyle.ItemsSource = new[] { "自然引入", "动物开场", "特效开场" }; introStyle.SelectedItem = options.IntroStyle;
        frame.ItemsSource = new[] { "不插入画面", "定时插入画面" }; frame.SelectedIndex = options.InsertFrame ? 1 : 0;
        interval.ItemsSource = new[] { 20, 25, 30 }; interval.SelectedItem = options.FrameInterval;
        highQuality.IsChecked = options.HighQuality;
        account.Text = options.AccountId; viewpoint.Text = options.Viewpoint;
        // Column positions matter: SetBusy addresses columns 2, 3 and the last by index, and
        // ShotsBeginningEdit compares against the last, so adding or reordering columns shifts
        // those rules.
        shots.Columns.Add(new DataGridTextColumn { Header = "段落", Binding = new System.Windows.Data.Binding(nameof(CreativeShot.Role)), IsReadOnly = true, Width = 80 });
        shots.Columns.Add(new DataGridTextColumn { Header = "秒数", Binding = new System.Windows.Data.Binding(nameof(CreativeShot.Seconds)), IsReadOnly = true, Width = 60 });
        shots.Columns.Add(new DataGridTextColumn { Header = "口播", Binding = new System.Windows.Data.Binding(nameof(CreativeShot.Narration)), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        shots.Columns.Add(new DataGridTextColumn { Header = "画面描述", Binding = new System.Windows.Data.Binding(nameof(CreativeShot.Visual)), Width = new DataGridLength(1.4, DataGridLengthUnitType.Star) });
        shots.Columns.Add(new DataGridTextColumn { Header = "画面", Binding = new System.Windows.Data.Binding(nameof(CreativeShot.State)), IsReadOnly = true, Width = 80 });
        shots.Columns.Add(new DataGridTextColumn { Header = "口播状态", Binding = new System.Windows.Data.Binding(nameof(CreativeShot.SpeechState)), IsReadOnly = true, Width = 80 });
        // The task id stays editable, so a submission whose result was not confirmed can be
        // continued with the id from the service console.
        shots.Columns.Add(new DataGridTextColumn { Header = "典名任务编号", Binding = new System.Windows.Data.Binding(nameof(CreativeShot.TaskId)), Width = 150 });
        shots.Height = 280;
        analyze = new Button { Content = "分析素材并生成文案", Margin = new Thickness(0, 0, 8, 8) };
        generate = new Button { Content = "生成画面与口播", Margin = new Thickness(0, 0, 8, 8) };
        apply = new Button { Content = "加入主轨道", Margin = new Thickness(0, 0, 8, 8) };
        cancel = new Button { Content = "暂停", Margin = new Thickness(0, 0, 8, 8) };
        restore = new Button { Content = "恢复任务", Margin = new Thickness(0, 0, 8, 8) };
        redo = new Button { Content = "重做所选分镜", Margin = new Thickness(0, 0, 8, 8) };
        quickRun = new Button { Content = "一键制作", Margin = new Thickness(0, 0, 8, 8) };
        quickMode = new RadioButton { Content = "快速：一键分析并制作", GroupName = "CreativeMode", IsChecked = options.QuickMode, Margin = new Thickness(0, 0, 16, 10) };
        customMode = new RadioButton { Content = "自定义：检查文案后再生成", GroupName = "CreativeMode", IsChecked = !options.QuickMode, Margin = new Thickness(0, 0, 16, 10) };
        // Footer and message are docked at the bottom before the scroll viewer is added, so the
        // body, as the last child, fills the remaining space.
        var root = new DockPanel { Margin = new Thickness(24) }; Content = root;
        var footer = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) }; DockPanel.SetDock(footer, Dock.Bottom); root.Children.Add(footer);
        DockPanel.SetDock(message, Dock.Bottom); message.TextWrapping = TextWrapping.Wrap; root.Children.Add(message);
        var body = new StackPanel(); root.Children.Add(new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        body.Children.Add(Text("加入AI原创画面与口播，把原素材改编为新的成片。先分析素材生成分镜文案，检查修改后再生成；画面与口播按典名账户计费。", 12));
        var modes = new WrapPanel(); modes.Children.Add(quickMode); modes.Children.Add(customMode); body.Children.Add(modes);
        AddField(body, "顶部观点（最多100字）", viewpoint);
        AddField(body, "账号 ID（最多40字）", account);
        AddField(body, "成品画幅", ratio);
        // These eight fields share one wrap panel, and quick mode hides the whole panel through
        // customControls.
        var custom = new WrapPanel();
        foreach (var (title, input) in new (string, Control)[] { ("两侧裁边（像素）", edge), ("上下边条（像素）", bar), ("原片速度", speed), ("原创占比", target), ("开场秒数", intro), ("开场方式", introStyle), ("插入画面", frame), ("插入间隔（秒）", interval) })
        {
            var field = new StackPanel { Width = 200, Margin = new Thickness(0, 0, 12, 0) }; AddField(field, title, input); custom.Children.Add(field);
        }
        body.Children.Add(custom); customControls.Add(custom);
        body.Children.Add(highQuality); customControls.Add(highQuality);
        body.Children.Add(models); customControls.Add(models);
        body.Children.Add(estimate);
        body.Children.Add(shots);
        AddField(body, "关键词（用 | 分隔）", keywords);
        foreach (var button in new[] { restore, redo, analyze, generate, quickRun, cancel, apply }) footer.Children.Add(button);
        quickMode.Checked += QuickModeChecked; customMode.Checked += CustomModeChecked;
        // Only selection changes in these four boxes recompute the estimate.
        foreach (var box in new[] { ratio, speed, target, intro }) box.SelectionChanged += OptionChanged;
        analyze.Click += AnalyzeClick; generate.Click += GenerateClick; restore.Click += RestoreClick; cancel.Click += CancelClick;
        apply.Click += ApplyClick; redo.Click += RedoClick; quickRun.Click += QuickRunClick;
        shots.BeginningEdit += ShotsBeginningEdit;
        Closed += WindowClosed; Loaded += WindowLoaded; SourceInitialized += WindowSourceInitialized;
        UpdateMode(); UpdateEstimate(); SetBusy(false);
    }

    static TextBlock Text(string value, double size) => UiSpacing.Copy(value, size, Paint(size < 12 ? "#A7A7A7" : "#E6E8EE"), new Thickness(0, 8, 0, 14));
    static void AddField(Panel body, string title, Control input) => UiSpacing.Field(body, title, input, Paint("#C2C2C2"));
    /// <summary>
    /// Writes the mode straight into the current project's options and hides the custom controls
    /// and quick-run button by mode.
    /// </summary>
    void UpdateMode()
    {
        project.Options.QuickMode = quickMode.IsChecked == true;
        foreach (UIElement control in customControls) control.Visibility = quickMode.IsChecked == true ? Visibility.Collapsed : Visibility.Visible;
        quickRun.Visibility = quickMode.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }
    /// <summary>
    /// Chains analysis and generation, skipping analysis when a storyboard exists and generation
    /// when a result already exists. A restored finished task therefore goes straight to
    /// acceptance, which RunAsync performs because applyWhenCompleted is set.
    /// </summary>
    async Task QuickAsync(CancellationToken token)
    {
        if (project.Storyboard is null) await AnalyzeAsync(token);
        if (result.Length == 0) await GenerateAsync(token);
        token.ThrowIfCancellationRequested();
        Result = result;
        applyWhenCompleted = true;
    }
    /// <summary>
    /// Builds options from the controls. A box left without a selection makes a cast or the speed
    /// lookup throw.
    /// </summary>
    CreativeOptions ReadOptions() => new()
    {
        QuickMode = quickMode.IsChecked == true,
        AccountId = account.Text.Trim(), Viewpoint = viewpoint.Text.Trim(),
        EdgePixels = (int)edge.SelectedItem, BarPixels = (int)bar.SelectedItem, Ratio = (string)ratio.SelectedItem!,
        Speed = new[] { .97, 1.03, 1.05, 1.08, 1.10 }[speed.SelectedIndex],
        InsertFrame = frame.SelectedIndex == 1, FrameInterval = (int)interval.SelectedItem!,
        OriginalTarget = target.SelectedIndex == 1 ? .7 : .3,
        IntroSeconds = (int)intro.SelectedItem!, IntroStyle = (string)introStyle.SelectedItem!, HighQuality = highQuality.IsChecked == true
    };
    /// <summary>
    /// Returns once a storyboard exists because BindStoryboard then owns the estimate text.
    /// Example: 105 s of source at speed 1.05 gives 100 s; if Durations returns parts summing to 50
    /// s, the share shown is 50 / (50 + 100) = 33.3%.
    /// </summary>
    void UpdateEstimate()
    {
        if (project.Storyboard is not null) return;
        // Sums all source durations; the Max below keeps the length passed to Durations positive
        // when there are no sources.
        double originalSeconds = pendingInputSeconds ?? project.Sources.Sum(s => s.Duration);
        int[] durations = CreativeProject.Durations(Math.Max(.1, originalSeconds / ReadOptions().Speed),
            ReadOptions().OriginalTarget, ReadOptions().IntroSeconds);
        int ai = durations.Sum();
        estimate.Text = $"原素材 {originalSeconds:0.#} 秒 · 计划生成 {durations.Length} 段原创画面与口播 · 原创 {ai} 秒 · 预估占比 {ai / (ai + originalSeconds / ReadOptions().Speed):P1}";
    }
    /// <summary>
    /// A click while an operation runs is ignored; the linked token lets both the pause button and
    /// window close cancel the work.
    /// </summary>
    void Begin(Func<CancellationToken, Task> action)
    {
        if (operation is not null) return;
        applyWhenCompleted = false;
        operation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        SetBusy(true);
        Completion = RunAsync(action, operation);
    }
    async Task RunAsync(Func<CancellationToken, Task> action, CancellationTokenSource source)
    {
        try
        {
            // In interactive mode a queue folder is created and the project saved into it before
            // the first run, so the task file path passed below lies in that folder.
            if (Spending.Interactive && folder.Length == 0)
            {
                folder = StudioQueue.New("画面改编", "creative").Folder;
                await project.SaveAsync(folder);
            }
            // Clearing updates after success keeps queued progress text from replacing the
            // completion message.
            await StudioTasks.ManualAsync("画面改编", "creative", Path.Combine(folder, "画面改编任务.json"), source, async token => { await action(token); updates.Clear(); });
            // Falls back to a generic completion text when the message is empty.
            operationProgress?.Complete(message.Text.Length == 0 ? "当前处理已完成，工作文件已保留。" : message.Text);
            // Accepts the dialog after a quick run while the window is open: immediately when
            // there is no progress session, or once the session's acknowledgement returns true.
            if (applyWhenCompleted && !closed && operationProgress is null || (applyWhenCompleted && !closed && await operationProgress!.WaitForAcknowledgementAsync(source.Token)))
            {
                Result = result;
                DialogResult = true;
            }
        }
        catch (OperationCanceledException)
        {
            updates.Clear();
            operationProgress?.Paused("已暂停。已保存文案与典名任务编号，可继续当前任务。");
            if (!closed) message.Text = "已暂停。已保存文案与典名任务编号，可继续当前任务。";
        }
        catch (Exception error)
        {
            updates.Clear();
            operationProgress?.Fail(error);
            if (!closed)
            {
                message.Foreground = Paint("#FF9EAA");
                message.Text = "未完成：" + StudioUserText.Reason(error);
                message.BringIntoView();
            }
        }
        finally
        {
            updates.Clear();
            operationProgress?.Dispose();
            operationProgress = null;
            source.Dispose();
            operation = null;
            if (closed) lifetime.Dispose(); else SetBusy(false);
        }
    }
    /// <summary>
    /// Options and analysis stay enabled only while idle and not started; generate needs a
    /// storyboard on an unfinished project; apply needs a result. The task id column stays editable
    /// whenever idle, even after start.
    /// </summary>
    void SetBusy(bool busy)
    {
        models.IsEnabled = !busy && !started;
        quickMode.IsEnabled = customMode.IsEnabled = !busy;
        quickRun.IsEnabled = !busy;
        foreach (Control control in new Control[] { viewpoint, account, ratio, edge, bar, speed, frame, interval, target, intro, introStyle, highQuality })
            control.IsEnabled = !busy && !started;
        analyze.IsEnabled = !busy && !started; restore.IsEnabled = !busy;
        generate.IsEnabled = !busy && project.Storyboard is not null && !project.Finished;
        cancel.IsEnabled = busy; apply.IsEnabled = !busy && result.Length > 0; shots.IsReadOnly = busy;
        keywords.IsEnabled = !busy && !started;
        // Columns 2 and 3 are the narration and visual text the user may edit.
        shots.Columns[2].IsReadOnly = shots.Columns[3].IsReadOnly = busy;
        shots.Columns[^1].IsReadOnly = busy;
        redo.IsEnabled = !busy && project.Storyboard is not null;
    }
    /// <summary>
    /// Order matters: account check (skipped in diagnostic mode), options and models read and
    /// validated, inputs prepared, project validated without a storyboard, models saved, pipeline
    /// check, folder chosen, then analysis.
    /// </summary>
    async Task AnalyzeAsync(CancellationToken token)
    {
        if (!AppIsDiagnostic()) await AccountClient.ValidateAsync(token);
        project.Options = ReadOptions(); project.Models = models.Read();
        project.Options.Validate(); project.Models.Validate();
        await PrepareInputAsync(token);
        project.Validate(false); await project.Models.SaveAsync(token);
        message.Foreground = Paint("#42D7CE");
        message.Text = "检查素材、画面尺寸及 AI 配置";
        await pipeline.CheckAsync(project, token);
        // The default folder under My Videos combines a timestamp with six characters of a new
        // GUID, so two tasks started in the same second get different folders.
        if (folder.Length == 0) folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "短剧剪辑助手", "画面改编_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + Guid.NewGuid().ToString("N")[..6]);
        ReportOperationProgress("正在分析素材并准备文案");
        await pipeline.AnalyzeAsync(project, folder, Log, token);
        // The window may have closed during analysis; controls are only touched while it is open.
        if (!closed)
        {
            BindStoryboard();
            message.Text = "文案已生成。修改分镜与关键词，检查后点击生成画面与口播。";
        }
    }
    /// <summary>
    /// Before generation starts, the current options must serialize to the same JSON as those used
    /// in analysis, so any changed control rejects the run. Once started, the checks are skipped so
    /// a resumed task keeps its saved settings.
    /// </summary>
    async Task GenerateAsync(CancellationToken token)
    {
        if (!started && JsonSerializer.Serialize(ReadOptions()) != JsonSerializer.Serialize(project.Options)) throw new ArgumentException("制作参数已变化，请重新分析素材，再生成画面与口播。");
        if (!started)
        {
            var chosenModels = models.Read(); if (chosenModels.AnalysisModel != project.Models.AnalysisModel) throw new ArgumentException("素材分析模型已变化，请重新分析素材，再生成画面与口播。");
            project.Models = chosenModels; await chosenModels.SaveAsync(token);
        }
        // Commits an open cell and row edit so typed text reaches the shot objects before
        // validation and saving.
        shots.CommitEdit(DataGridEditingUnit.Cell, true);
        shots.CommitEdit(DataGridEditingUnit.Row, true);
        // Example: "a | b ||c" splits into a, b and c, trimming blanks and dropping the empty
        // entry.
        if (!started) project.Storyboard!.Keywords = keywords.Text.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        project.Validate(true);
        if (!AppIsDiagnostic()) await AccountClient.ValidateAsync(token);
        // started is set after the check succeeds but before saving and generating, so a later
        // pause or failure still leaves options locked.
        await pipeline.CheckAsync(project, token); started = true;
        await project.SaveAsync(folder, token);
        ReportOperationProgress("正在生成画面与口播");
        result = await pipeline.GenerateAsync(project, folder, Log, token);
        if (!closed)
        {
            message.Text = "制作完成。点击加入主轨道预览，原素材与旧轨道可通过撤销恢复。";
            shots.Items.Refresh();
        }
    }
    /// <summary>
    /// Runs the deferred builder with Log for progress; the result replaces the sources and the
    /// estimate is recomputed from them.
    /// </summary>
    async Task PrepareInputAsync(CancellationToken token)
    {
        if (prepareInput is null) return;
        message.Foreground = Paint("#42D7CE");
        Log("正在准备多轨道素材，可点击暂停");
        var prepared = await prepareInput(Log, token);
        // Stops here even when the builder returned normally after a cancel request.
        token.ThrowIfCancellationRequested();
        project.Sources = prepared;
        prepareInput = null;
        pendingInputSeconds = null;
        UpdateEstimate();
    }
    /// <summary>
    /// Uses the pending path without showing a picker; otherwise cancelling the picker returns
    /// without changes.
    /// </summary>
    async Task RestoreAsync(CancellationToken token)
    {
        var picker = new OpenFileDialog { Filter = "画面改编任务|画面改编任务.json" };
        if (studioRestore is not null) { picker.FileName = studioRestore; studioRestore = null; }
        else if (picker.ShowDialog(this) != true) return;
        var loaded = await CreativeProject.LoadAsync(picker.FileName, token);
        // The folder becomes the directory of the loaded file, so later saves go beside it.
        project = loaded; prepareInput = null; pendingInputSeconds = null; folder = Path.GetDirectoryName(picker.FileName)!;
        // A restored task counts as started when any shot's picture or speech state has left 未提交.
        started = loaded.Storyboard?.Shots.Any(s => s.State != "未提交" || s.SpeechState != "未提交") == true;
        quickMode.IsChecked = loaded.Options.QuickMode; customMode.IsChecked = !loaded.Options.QuickMode; UpdateMode();
        models.Populate(loaded.Models); account.Text = loaded.Options.AccountId; viewpoint.Text = loaded.Options.Viewpoint;
        ratio.SelectedItem = loaded.Options.Ratio; edge.SelectedItem = loaded.Options.EdgePixels; bar.SelectedItem = loaded.Options.BarPixels;
        speed.SelectedIndex = Array.IndexOf(new[] { .97, 1.03, 1.05, 1.08, 1.10 }, loaded.Options.Speed);
        frame.SelectedIndex = loaded.Options.InsertFrame == true ? 1 : 0; interval.SelectedItem = loaded.Options.FrameInterval;
        target.SelectedIndex = loaded.Options.OriginalTarget == .7 ? 1 : 0; intro.SelectedItem = loaded.Options.IntroSeconds;
        introStyle.SelectedItem = loaded.Options.IntroStyle; highQuality.IsChecked = loaded.Options.HighQuality;
        // A speech submission marked unconfirmed is treated as downloaded when its file exists;
        // for shot 4 that is speech-004.wav.
        foreach (var (shot, index) in (loaded.Storyboard?.Shots ?? []).Select((shot, index) => (shot, index))) if (shot.SpeechState == "提交未确认" && File.Exists(Path.Combine(folder, $"speech-{index:D3}.wav"))) shot.SpeechState = "已下载";
        result = "";
        // A result is only restored for a finished project whose output file still exists.
        if (loaded.Finished && File.Exists(Path.Combine(folder, "画面改编成品.mp4")))
        {
            result = Path.Combine(folder, "画面改编成品.mp4");
        }
        if (loaded.Storyboard is not null) BindStoryboard();
        message.Text = "已恢复制作任务；继续生成会复用已完成文件与任务编号。";
    }
    bool AppIsDiagnostic() => (Owner as MainWindow)?.IsCreativeDiagnostic == true;
    /// <summary>
    /// Takes the shot from the first selected cell, or the selected row when no cell is selected.
    /// </summary>
    async Task RedoShotAsync(CancellationToken token)
    {
        if ((shots.SelectedCells.Count > 0 ? shots.SelectedCells[0].Item : shots.SelectedItem) is not CreativeShot shot) throw new ArgumentException("请先选择要重做的分镜。");
        if (MessageBox.Show(this, "重做会保留旧任务记录，并重新调用典名生成所选段落。下一次生成会产生新的计费请求；结果未确认的旧任务请先在典名控制台核对。继续重做？", "重做分镜", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // The index names the files; index 7 gives ai-007.mp4 and speech-007.wav.
        int index = project.Storyboard!.Shots.IndexOf(shot);
        // The old shot record is saved under a GUID-suffixed name, so repeated redos never
        // overwrite earlier records.
        await JsonStore.SaveAsync(Path.Combine(folder, $"分镜记录-{index:D3}-{Guid.NewGuid():N}.json"), shot, token);
        foreach (string name in new[] { $"ai-{index:D3}.mp4", $"speech-{index:D3}.wav" })
        {
            string old = Path.Combine(folder, name);
            // Old clips are renamed rather than deleted, so they are kept but no longer found
            // under the expected names.
            if (File.Exists(old)) File.Move(old, old + "." + Guid.NewGuid().ToString("N") + ".old");
        }
        shot.State = shot.SpeechState = "未提交";
        shot.TaskId = "";
        // Clearing Finished and the result re-enables generate and disables apply after SetBusy.
        project.Finished = false; result = "";
        await project.SaveAsync(folder, token);
        shots.Items.Refresh();
        message.Text = "所选分镜已重置。修改其口播或画面描述，再继续生成。";
    }
    /// <summary>
    /// Binds the shot list itself, so grid edits write into the storyboard; keywords are joined
    /// with " | " to match the split in GenerateAsync.
    /// </summary>
    void BindStoryboard()
    {
        shots.ItemsSource = project.Storyboard!.Shots;
        keywords.Text = string.Join(" | ", project.Storyboard.Keywords);
        estimate.Text = $"文案：{project.Storyboard.Title} · {project.Storyboard.Shots.Count} 段原创画面 · {project.Storyboard.Shots.Sum(s => s.Seconds)} 秒 · 模型：{project.Models.VideoModel}";
    }
    void Log(string value) => updates.Report(value);
    /// <summary>
    /// Does nothing outside an operation; the session is created on first use, and cancelling it
    /// cancels whichever operation is current.
    /// </summary>
    void ReportOperationProgress(string stage)
    {
        if (operation is null || closed) return;
        operationProgress ??= OperationProgressSession.Start(this, "画面改编", () => operation?.Cancel());
        operationProgress.Report(stage);
    }
    /// <summary>
    /// Refreshes the grid as well, since shot states change while the pipeline runs.
    /// </summary>
    void ApplyProgress(string value)
    {
        if (closed) return;
        message.Text = value;
        shots.Items.Refresh();
        ReportOperationProgress(value);
    }
    void QuickModeChecked(object sender, RoutedEventArgs e) => UpdateMode();
    void CustomModeChecked(object sender, RoutedEventArgs e) => UpdateMode();
    void OptionChanged(object sender, SelectionChangedEventArgs e) => UpdateEstimate();
    void AnalyzeClick(object sender, RoutedEventArgs e) => Begin(AnalyzeAsync);
    void GenerateClick(object sender, RoutedEventArgs e) => Begin(GenerateAsync);
    void RestoreClick(object sender, RoutedEventArgs e) => Begin(RestoreAsync);
    /// <summary>
    /// The cancellation surfaces in RunAsync as OperationCanceledException and becomes a pause.
    /// </summary>
    void CancelClick(object sender, RoutedEventArgs e) => operation?.Cancel();
    void ApplyClick(object sender, RoutedEventArgs e)
    {
        Result = result;
        DialogResult = true;
    }
    void RedoClick(object sender, RoutedEventArgs e) => Begin(RedoShotAsync);
    void QuickRunClick(object sender, RoutedEventArgs e) => Begin(QuickAsync);
    /// <summary>
    /// After start, shots already past 未提交 allow only the task id column to be edited; unsubmitted
    /// shots stay fully editable.
    /// </summary>
    void ShotsBeginningEdit(object? sender, DataGridBeginningEditEventArgs e)
    {
        if (started && e.Column != shots.Columns[^1] && e.Row.Item is CreativeShot shot && (shot.State != "未提交" || shot.SpeechState != "未提交"))
            e.Cancel = true;
    }
    /// <summary>
    /// Cancels any running operation; disposal of lifetime is left to RunAsync while one is still
    /// running.
    /// </summary>
    void WindowClosed(object? sender, EventArgs e)
    {
        closed = true;
        lifetime.Cancel();
        updates.Dispose();
        if (operation is null) lifetime.Dispose();
    }
    /// <summary>
    /// Runs outside Begin, so it takes no operation slot and cannot be paused; errors are shown
    /// instead of escaping the async void handler.
    /// </summary>
    async void WindowLoaded(object sender, RoutedEventArgs e)
    {
        if (studioRestore is null) return;
        try
        {
            await RestoreAsync(CancellationToken.None);
        }
        catch (Exception error)
        {
            MessageBox.Show(this, error.Message, "恢复任务未完成");
        }
    }
    /// <summary>
    /// Caps the size to the owner's screen working area in device-independent units. Example: a
    /// 1040-pixel-high area at 150% scale gives 1040 / 1.5 - 24 ≈ 669, so the 920 height becomes
    /// about 669.
    /// </summary>
    void WindowSourceInitialized(object? sender, EventArgs e)
    {
        EditorWindowChrome.Apply(this);
        var area = System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(Owner ?? this).Handle).WorkingArea;
        DpiScale dpi = VisualTreeHelper.GetDpi(Owner ?? this);
        MaxWidth = Math.Max(MinWidth, area.Width / dpi.DpiScaleX - 24);
        MaxHeight = Math.Max(MinHeight, area.Height / dpi.DpiScaleY - 24);
        Width = Math.Min(Width, MaxWidth);
        Height = Math.Min(Height, MaxHeight);
    }
}

/*
 * Builds, in code, a window that turns a copy of a composition project into a reworked narration.
 * The window first analyses the narration into a plan of parts, lets the user edit that plan in a
 * grid, and then generates dubbed speech, returning a new CompositionProject through Result. Every
 * long action goes through Start, which allows one operation at a time, disables the inputs and
 * runs the action under StudioTasks.ManualAsync. That action's token is linked to the window's
 * lifetime. Sync copies the control values into the shared SemanticProject before analysing,
 * generating or saving. Closing the window cancels the lifetime source, and a running operation's
 * finally block then disposes it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Win32;
using System.Text.Json;
using System.IO;

namespace VideoWorkbench;

internal sealed class SemanticDialog : Window
{
    /// <summary>
    /// Replaced by each Start call with the task of the newest operation. It starts out completed,
    /// so awaiting it before any action returns at once.
    /// </summary>
    internal Task Completion { get; private set; } = Task.CompletedTask;
    /// <summary>
    /// Set only by a successful GenerateAsync while the window is open. RunAsync then sets
    /// DialogResult to true once the user acknowledges.
    /// </summary>
    internal CompositionProject? Result { get; private set; }
    /// <summary>
    /// Consumed by the first RestoreAsync, which clears it. Later restores therefore show the file
    /// picker.
    /// </summary>
    private string? studioRestore;
    /// <summary>
    /// Replaced wholesale by RestoreAsync. Sync writes control values into whichever instance is
    /// current.
    /// </summary>
    private SemanticProject project;
    private readonly IDubbingScript recognizer;
    private readonly ISemanticAnalysis analysis;
    private readonly IDubbingSpeech speech;
    private readonly ComboBox voice, model, analysisModel, speed; private readonly TextBox supplement, original;
    private readonly RadioButton quick, custom; private readonly DataGrid parts;
    private readonly TextBlock status, metrics; private readonly Button run, analyze, pause;
    /// <summary>
    /// Disabled during an operation and re-enabled afterwards. The run and pause buttons are not in
    /// this list and are toggled by hand in RunAsync.
    /// </summary>
    private readonly List<Control> controls;
    /// <summary>
    /// Parent of every operation token. Cancelling it on close stops any running action.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Non-null exactly while an action runs. It is the busy flag for Start and the target of the
    /// pause button.
    /// </summary>
    private CancellationTokenSource? operation;
    /// <summary>
    /// Created lazily by the first progress report of an operation, and disposed and cleared in
    /// RunAsync's finally block.
    /// </summary>
    private OperationProgressSession? operationProgress;
    /// <summary>
    /// Reset by every Start and set only by a finished GenerateAsync. It chooses the completion
    /// message and whether the dialog closes with a result.
    /// </summary>
    private bool applyWhenCompleted;
    /// <summary>
    /// Set by OnClosing. Code that resumes after an await checks it so it does not write to
    /// controls of a closed window.
    /// </summary>
    private bool closed;

    private static SolidColorBrush Paint(string value) => ProductPalette.Paint(value);
    /// <summary>
    /// A pending task-center restore is read once here and loaded when the window opens; otherwise
    /// a new task starts in its own queue folder.
    /// </summary>
    internal SemanticDialog(CompositionProject originalProject, string aspectRatio)
    {
        studioRestore = MainWindow.PendingStudioRestore;
        recognizer = new DubbingScript();
        analysis = new SemanticAnalysis();
        speech = new DubbingSpeech();
        var settings = TornerexSettings.Load();
        // An aspect ratio not found in CanvasRatios.Values falls back to "source". Each dialog
        // gets a fresh queue folder for its files.
        project = new SemanticProject
        {
            Original = originalProject.Clone(), AspectRatio = CanvasRatios.Values.Contains(aspectRatio) ? aspectRatio : "source",
            Folder = StudioQueue.New("语义改编", "semantic").Folder, AnalysisModel = settings.AnalysisModel
        };
        controls = [];
        Title = "语义改编"; Width = 1080; Height = 900; MinWidth = 760; MinHeight = 560; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Paint("#17191D"); Foreground = Paint("#E6E8EE"); FontFamily = new FontFamily("Microsoft YaHei UI"); FontSize = 12; UseLayoutRounding = true;
        Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("EditorTheme.xaml", UriKind.Relative) });
        voice = new ComboBox { MinHeight = 36, Width = 220 };
        model = new ComboBox { MinHeight = 36, Width = 220, DisplayMemberPath = nameof(TornerexModel.Name) };
        var analysisModels = settings.Models.Where(m => m.Purpose == "analysis").ToArray();
        // Prefers the saved analysis model id, then the first analysis-purpose model. The
        // selection is null when settings hold none.
        analysisModel = new ComboBox { MinHeight = 36, Width = 220, DisplayMemberPath = nameof(TornerexModel.Name), ItemsSource = analysisModels, SelectedItem = analysisModels.FirstOrDefault(m => m.Id == project.AnalysisModel) ?? analysisModels.FirstOrDefault() };
        speed = new ComboBox { MinHeight = 36, Width = 120, ItemsSource = new[] { 1.15, 1.25, 1.4, 1.6 }, SelectedItem = 1.15 };
        supplement = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 80, MaxLength = 8000, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        original = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 80, MaxLength = 24000, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        quick = new RadioButton { Content = "快速：一键分析并生成配音", IsChecked = true, Margin = new Thickness(0, 0, 16, 10) };
        custom = new RadioButton { Content = "自定义：先生成方案，核对修改后再生成", Margin = new Thickness(0, 0, 16, 10) };
        parts = new DataGrid { AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false, RowHeaderWidth = 0, Height = 260, Margin = new Thickness(0, 8, 0, 12) };
        // A width of -1 marks the star-sized narration column. Cells commit on LostFocus, which is
        // why Sync forces CommitEdit before reading the plan.
        foreach (var (header, property, readOnly, width) in new[] { ("段落", nameof(SemanticPart.RoleLabel), true, 90d), ("类型", nameof(SemanticPart.KindLabel), true, 80d), ("开始（秒）", nameof(SemanticPart.Start), false, 80d), ("结束（秒）", nameof(SemanticPart.End), false, 80d), ("补充秒数", nameof(SemanticPart.Seconds), false, 80d), ("标题", nameof(SemanticPart.Title), false, 150d), ("配音文字", nameof(SemanticPart.Narration), false, -1d), ("依据", nameof(SemanticPart.Evidence), false, 180d) })
            parts.Columns.Add(new DataGridTextColumn { Header = header, IsReadOnly = readOnly, Binding = new System.Windows.Data.Binding(property) { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.LostFocus }, Width = width < 0 ? new DataGridLength(1, DataGridLengthUnitType.Star) : new DataGridLength(width) });
        status = Text("先生成叙事方案，核对事实与时间后再生成配音。", 12);
        metrics = Text("", 11);
        var root = new DockPanel { Margin = new Thickness(24) }; Content = root;
        var footer = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) }; DockPanel.SetDock(footer, Dock.Bottom); root.Children.Add(footer);
        DockPanel.SetDock(status, Dock.Bottom); status.TextWrapping = TextWrapping.Wrap; root.Children.Add(status);
        var body = new StackPanel(); root.Children.Add(new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        body.Children.Add(Text("重排原片叙事、删去冗余，加入有依据的独立观点，生成新配音并加入多轨道。补充观点只使用你提供的资料或明确标注的推理；生成后请核对事实。", 12));
        var modes = new WrapPanel(); modes.Children.Add(quick); modes.Children.Add(custom); body.Children.Add(modes);
        var row = new WrapPanel(); body.Children.Add(row);
        Field(row, "配音声音", voice); Field(row, "配音模型", model); Field(row, "语速", speed); Field(row, "分析模型", analysisModel);
        Field(body, "补充资料（可选，新增事实只能来自这里）", supplement);
        Field(body, "原文（留空时自动识别）", original);
        body.Children.Add(metrics);
        body.Children.Add(parts);
        controls.AddRange([voice, model, speed, analysisModel, supplement, original, quick, custom, parts]);
        analyze = new Button { Content = "生成叙事方案", Margin = new Thickness(0, 0, 8, 10) }; controls.Add(analyze);
        run = new Button { Content = "生成配音并加入轨道", Margin = new Thickness(0, 0, 8, 10) };
        pause = new Button { Content = "暂停", IsEnabled = false, Margin = new Thickness(0, 0, 8, 10) };
        footer.Children.Add(Action("恢复任务", RestoreAsync));
        footer.Children.Add(Action("保存任务", Save));
        footer.Children.Add(Action("克隆声音", CloneAsync));
        footer.Children.Add(analyze); footer.Children.Add(pause); footer.Children.Add(run);
        // Voices are filled before models because RefreshModels picks its model list from the
        // selected voice's Official flag.
        RefreshVoices(project.Voice.Voice.Id); RefreshModels();
        analyze.Click += AnalyzeClick; run.Click += RunClick; pause.Click += PauseClick;
        voice.SelectionChanged += VoiceChanged;
        // Loaded only restores when a pending restore path was captured.
        Loaded += Restore; Closed += OnClosing; SourceInitialized += FitScreen;
    }

    /// <summary>
    /// Sizes below 12 get the dimmer grey, which is used for field labels and the metrics line.
    /// </summary>
    private static TextBlock Text(string value, double size) => UiSpacing.Copy(value, size, Paint(size < 12 ? "#A7A7A7" : "#E6E8EE"), new Thickness(0, 0, 0, 14));

    private void Field(Panel panel, string label, Control control)
    {
        var box = new StackPanel { Margin = new(0, 0, 12, 12) };
        box.Children.Add(Text(label, 11)); box.Children.Add(control); panel.Children.Add(box);
    }

    /// <summary>
    /// Routing the button through Start makes it share the busy flag, control disabling and error
    /// reporting with analyse and generate.
    /// </summary>
    private Button Action(string label, Func<CancellationToken, Task> action)
    {
        var button = new Button { Content = label, Margin = new(0, 0, 8, 10) }; controls.Add(button);
        button.Click += (_, _) => Start(action); return button;
    }

    /// <summary>
    /// Catalog voices are marked official. Cloned voices are added only when their State equals the
    /// listed value. Selection falls back to the first item, so an empty list throws at items[0].
    /// </summary>
    private void RefreshVoices(string? selected = null)
    {
        var items = TornerexCatalog.Voices.Select(v => new DubbingVoice(v.Id, v.Name, false))
            .Concat(ClonedVoice.Load().Where(v => v.State == "可用").Select(v => new DubbingVoice(v.Id, v.Name + " · 克隆", true))).ToArray();
        voice.ItemsSource = items; voice.SelectedItem = items.FirstOrDefault(v => v.Id == selected) ?? items[0];
    }

    /// <summary>
    /// Keeps the previously chosen model id when the new list still contains it. Official voices
    /// draw from the built-in catalog, others from saved settings, and both are filtered to speech
    /// models.
    /// </summary>
    private void RefreshModels()
    {
        var previous = (model.SelectedItem as TornerexModel)?.Id ?? project.Voice.Model;
        var source = voice.SelectedItem is DubbingVoice chosen && chosen.Official ? TornerexCatalog.BuiltIn : TornerexSettings.Load().Models.ToArray();
        var models = source.Where(m => m.Purpose == "speech").ToArray(); model.ItemsSource = models;
        model.SelectedItem = models.FirstOrDefault(m => m.Id == previous) ?? models.FirstOrDefault();
    }

    /// <summary>
    /// Commits the cell edit and then the row edit so typed grid values reach the plan. A missing
    /// voice throws ArgumentException, and the cast of speed needs a selected value.
    /// </summary>
    private void Sync()
    {
        parts.CommitEdit(); parts.CommitEdit(DataGridEditingUnit.Row, true); project.Supplement = supplement.Text.Trim(); project.OriginalText = original.Text.Trim();
        project.AnalysisModel = (analysisModel.SelectedItem as TornerexModel)?.Id ?? ""; project.Voice = new()
        {
            Model = (model.SelectedItem as TornerexModel)?.Id ?? "",
            Voice = voice.SelectedItem as DubbingVoice ?? throw new ArgumentException("请选择声音。"),
            Speed = (double)speed.SelectedItem,
        };
    }
    /// <summary>
    /// A second click while an operation runs is ignored rather than queued.
    /// </summary>
    private void Start(Func<CancellationToken, Task> action)
    {
        if (operation is not null) return;
        applyWhenCompleted = false;
        operation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        Completion = RunAsync(action, operation);
    }
    private async Task RunAsync(Func<CancellationToken, Task> action, CancellationTokenSource cancellation)
    {
        foreach (var control in controls) control.IsEnabled = false; run.IsEnabled = false; pause.IsEnabled = true;
        status.Foreground = Paint("#42D7CE");
        try
        {
            // Saving comes before the action, so a failed save is reported through the same catch
            // blocks.
            if (Spending.Interactive) await SaveAsync();
            await StudioTasks.ManualAsync("语义改编", "semantic", Path.Combine(project.Folder, "语义改编任务.json"), cancellation, action);
            operationProgress?.Complete(applyWhenCompleted ? "叙事方案与配音已完成并保存，请确认后加入轨道。" : "叙事方案已准备好，请核对事实与时间安排。");
            // The window closes only after a generation, while still open, and only once the
            // progress session, if one was started, has been acknowledged.
            if (applyWhenCompleted && !closed
                && (operationProgress is null || await operationProgress.WaitForAcknowledgementAsync(cancellation.Token))) DialogResult = true;
        }
        catch (OperationCanceledException)
        {
            operationProgress?.Paused("已暂停，任务和已生成配音保留，可以继续。");
            if (!closed) status.Text = "已暂停，任务和已生成配音保留，可以继续。";
        }
        catch (Exception error)
        {
            operationProgress?.Fail(error);
            if (!closed) { status.Foreground = Paint("#FF9EAA"); status.Text = StudioUserText.Reason(error); status.BringIntoView(); }
        }
        finally
        {
            operationProgress?.Dispose();
            operationProgress = null;
            cancellation.Dispose();
            operation = null;
            // OnClosing skips disposing lifetime while an operation runs, so it is disposed here
            // instead.
            if (closed)
            {
                lifetime.Dispose();
            }
            else
            {
                foreach (var control in controls) control.IsEnabled = true; run.IsEnabled = true; pause.IsEnabled = false;
            }
        }
    }
    /// <summary>
    /// Validate(false) checks inputs without requiring a plan. Speech recognition, and so its
    /// account, is needed only when no original text was entered.
    /// </summary>
    private async Task AnalyzeAsync(CancellationToken token)
    {
        Sync(); project.Validate(false);
        if (analysis is SemanticAnalysis) AiAccountSetup.Ensure(AiService.Tornerex, token);
        if (recognizer is DubbingScript && project.OriginalText.Length == 0) AiAccountSetup.Ensure(AiService.MiniMax, token);
        ReportOperationProgress("正在识别原文并分析叙事方案");
        await SemanticProduction.AnalyzeAsync(project, recognizer, analysis, ReportOperationProgress, token);
        // After a close the controls are not touched, though the project already holds the plan.
        if (closed) return;
        original.Text = project.OriginalText; parts.ItemsSource = project.Plan!.Parts;
        // P1 prints ratios as percentages with one decimal, for example 0.234 as about 23.4 %.
        metrics.Text = $"原片删减 {project.RemovedRatio:P1} · 独立补充段落 {project.AddedRatio:P1}\n核心观点：{project.Plan!.CoreViewpoint}\n删减依据：{project.Plan.RemovedReason}";
    }
    private async Task GenerateAsync(CancellationToken token)
    {
        // In quick mode a missing plan triggers analysis first. Custom mode demands a reviewed
        // plan.
        if (project.Plan is null)
        {
            if (quick.IsChecked != true) throw new ArgumentException("请先生成叙事方案。"); await AnalyzeAsync(token);
        }
        // Sync runs again because analysis may just have replaced the plan. The project is saved
        // before any paid generation starts.
        Sync(); project.Validate(true); await project.SaveAsync(token);
        // The analysis account is checked only when no audit exists or the plan changed since the
        // last audit hash.
        if (analysis is SemanticAnalysis && (project.Audit is null || project.AuditFingerprint != project.AuditHash())) AiAccountSetup.Ensure(AiService.Tornerex, token);
        if (speech is DubbingSpeech)
        {
            var original = new DubbingProject { Original = project.Original, Options = project.Voice, Folder = project.Folder };
            // This pass only decides which accounts are needed. Each existing sentence is copied
            // through a JSON round trip so setting Text leaves the stored sentence unchanged.
            foreach (var part in project.Plan!.Parts)
            {
                var existingSentence = project.Sentences.SingleOrDefault(s => s.Id == part.Id);
                var sentence = existingSentence is null ? new() { Id = part.Id } : JsonSerializer.Deserialize<DubbingSentence>(JsonSerializer.Serialize(existingSentence, JsonStore.Options), JsonStore.Options)!;
                sentence.Text = part.Narration;
                var fingerprint = DubbingProduction.Fingerprint(original, sentence);
                var cache = Path.Combine(project.Folder, "句_" + sentence.Id.ToString("N") + "_" + fingerprint[..12] + ".wav");
                // An account is needed only when there is no recording, no cached wav named by
                // sentence id and the first 12 fingerprint characters, and the sentence is not
                // already submitted with the same fingerprint in the listed state.
                if (sentence.Recording.Length == 0 && !File.Exists(cache) && (sentence.Fingerprint != fingerprint || sentence.State != "提交未确认"))
                    AiAccountSetup.Ensure(DubbingProduction.OptionsFor(original, sentence).Voice.Official ? AiService.MiniMax : AiService.Tornerex, token);
            }
        }
        ReportOperationProgress("正在生成配音并整理叙事结果");
        var result = await SemanticProduction.GenerateAsync(project, speech, ReportOperationProgress, token, analysis);
        // A pause that arrives after generation returns is still treated as a pause, and Result
        // stays unset.
        token.ThrowIfCancellationRequested();
        if (!closed) { Result = result; applyWhenCompleted = true; }
    }
    /// <summary>
    /// The status text is always updated. The progress session starts only while an operation
    /// exists and the window is open, and its cancel callback pauses the current operation.
    /// </summary>
    private void ReportOperationProgress(string stage)
    {
        status.Text = StudioUserText.Stage(stage);
        if (operation is null || closed) return;
        operationProgress ??= OperationProgressSession.Start(this, "语义改编", () => operation?.Cancel());
        operationProgress.Report(stage);
    }
    /// <summary>
    /// The clone dialog's own Completion is awaited before the voice list refreshes, so a new clone
    /// can be selected.
    /// </summary>
    private async Task CloneAsync(CancellationToken token)
    {
        var dialog = new VoiceCloneDialog() { Owner = this };
        var chosen = dialog.ShowDialog();
        await dialog.Completion;
        token.ThrowIfCancellationRequested();
        if (chosen == true) RefreshVoices(dialog.Result!.Id);
    }
    private Task SaveAsync()
    {
        Sync(); project.Validate(false); status.Text = "任务保存在：" + project.Folder;
        return project.SaveAsync();
    }
    /// <summary>
    /// A pending restore path is used without showing the picker and is cleared, so it is used only
    /// once.
    /// </summary>
    private async Task RestoreAsync(CancellationToken token)
    {
        var dialog = new OpenFileDialog { Filter = "语义改编任务|语义改编任务.json" };
        if (studioRestore is not null)
        {
            dialog.FileName = studioRestore;
            studioRestore = null;
        }
        else if (dialog.ShowDialog(this) != true) return;
        project = await SemanticProject.LoadAsync(dialog.FileName, token); original.Text = project.OriginalText; supplement.Text = project.Supplement; RefreshVoices(project.Voice.Voice.Id); RefreshModels();
        // Set again explicitly because RefreshModels may keep the earlier selection. An id no
        // longer present leaves the selection null.
        model.SelectedItem = ((TornerexModel[])model.ItemsSource).FirstOrDefault(m => m.Id == project.Voice.Model);
        analysisModel.SelectedItem = ((TornerexModel[])analysisModel.ItemsSource).FirstOrDefault(m => m.Id == project.AnalysisModel);
        // The saved speed joins the fixed list. A saved 1.3 gives 1.15, 1.25, 1.3, 1.4, 1.6, while
        // a speed already listed is not duplicated.
        speed.ItemsSource = new[] { 1.15, 1.25, 1.4, 1.6, project.Voice.Speed }.Distinct().Order().ToArray(); speed.SelectedItem = project.Voice.Speed;
        // Without a saved plan the grid is empty, and custom mode then requires analysis before
        // generation.
        parts.ItemsSource = project.Plan?.Parts; custom.IsChecked = true; status.Text = "任务已恢复，原方案、来源和已生成音频保留。";
    }

    private Task Save(CancellationToken _) => SaveAsync();

    private void VoiceChanged(object _, SelectionChangedEventArgs e) => RefreshModels();

    private void AnalyzeClick(object _, RoutedEventArgs e) => Start(AnalyzeAsync);

    private void RunClick(object _, RoutedEventArgs e) => Start(GenerateAsync);

    private void PauseClick(object _, RoutedEventArgs e) => operation?.Cancel();

    /// <summary>
    /// Runs outside Start, so no controls are disabled. Failures are shown in a message box because
    /// an async void handler cannot pass them on.
    /// </summary>
    private async void Restore(object _, RoutedEventArgs e)
    {
        if (studioRestore is null) return;
        try { await RestoreAsync(CancellationToken.None); }
        catch (Exception error) { MessageBox.Show(this, error.Message, "恢复任务未完成"); }
    }

    /// <summary>
    /// Lifetime is disposed here only when idle. Otherwise RunAsync disposes it after the cancelled
    /// action unwinds.
    /// </summary>
    private void OnClosing(object? _, EventArgs _1)
    {
        closed = true;
        lifetime.Cancel();
        if (operation is null) lifetime.Dispose();
    }

    /// <summary>
    /// Caps the window to the working area of the owner's screen, converted from pixels to
    /// device-independent units, minus 24, but never below the minimum size. A 1920-pixel area at
    /// scale 1.5 gives 1280 − 24 = 1256, so a width of 1080 stays.
    /// </summary>
    private void FitScreen(object? _, EventArgs _1)
    {
        EditorWindowChrome.Apply(this);
        var area = System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(Owner ?? this).Handle).WorkingArea;
        var dpi = VisualTreeHelper.GetDpi(Owner ?? this);
        MaxWidth = Math.Max(MinWidth, area.Width / dpi.DpiScaleX - 24);
        MaxHeight = Math.Max(MinHeight, area.Height / dpi.DpiScaleY - 24);
        Width = Math.Min(Width, MaxWidth);
        Height = Math.Min(Height, MaxHeight);
    }
}

/// <summary>
/// Each call builds a new client with the current analysis key and uses the project's analysis
/// model. Audits send no images.
/// </summary>
internal sealed class SemanticAnalysis : ISemanticAnalysis
{
    public Task<SemanticPlan> AnalyzeAsync(SemanticProject project, IReadOnlyList<string> images, string prompt, CancellationToken token)
        => new TornerexClient(AiAccountSetup.Key(AiService.Tornerex)).AnalyzeAsync<SemanticPlan>(project.AnalysisModel, prompt, images.ToList(), token);
    public Task<SemanticAudit> AuditAsync(SemanticProject project, string prompt, CancellationToken token)
        => new TornerexClient(AiAccountSetup.Key(AiService.Tornerex)).AnalyzeAsync<SemanticAudit>(project.AnalysisModel, prompt, Array.Empty<string>(), token);
}

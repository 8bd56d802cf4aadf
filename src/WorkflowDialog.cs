/*
 * Edits a cloned composition project for one clip on tabbed pages: captions, shots, keyword
 * annotations, overlays, translation, templates, batch versions and analysis suggestions. Each
 * action button goes through Begin and RunAsync, which run one operation at a time, disable the
 * action controls, link a cancellation source to the window's lifetime, and save the task file
 * when progress was shown. The grid rows are the editable copy of the captions: Sync folds them
 * and the style fields into a new validated project, and Bind rebuilds the rows from the project,
 * so most actions call Sync before changing the project and Bind after. Commit stores a clone as
 * Result and closes the dialog; during an operation the close waits until RunAsync succeeds and
 * the progress session is acknowledged.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace VideoWorkbench;

internal sealed class WorkflowDialog : Window
{
    /// <summary>
    /// Path of a saved task file to restore once the window loads; RestoreAsync clears it after its
    /// first use, so later restores show a file picker.
    /// </summary>
    private string? studioRestore;
    /// <summary>
    /// Working copy that most actions replace with a new instance (Sync, cuts, undo, restore,
    /// translation), while some actions change its caption lists in place.
    /// </summary>
    private CompositionProject project;
    /// <summary>
    /// Id of the clip that detection and splitting act on; a restored task can change it.
    /// </summary>
    private Guid clipId;
    /// <summary>
    /// Working folder for task, preview and speech files: the restored file's directory, so saves
    /// overwrite that task, or a new jobs subfolder named by a fresh Guid. It is created only when
    /// something is written.
    /// </summary>
    private readonly string folder;
    /// <summary>
    /// Shared with the caller; batch export, template load and restore write its AspectRatio.
    /// </summary>
    private readonly TranscodeOptions options;
    private readonly IDubbingScript recognizer;
    /// <summary>
    /// Editable caption rows bound to both the grid and annotationSentence; edits live only here
    /// until Sync copies them into the project.
    /// </summary>
    private readonly ObservableCollection<CaptionEditRow> rows;
    private readonly DataGrid grid;
    /// <summary>
    /// Controls disabled while an operation runs: the apply button plus every button made by
    /// Button.
    /// </summary>
    private readonly List<Control> actions;
    /// <summary>
    /// Cancelled when the window closes; each operation's token source is linked to it, so closing
    /// also stops a running action.
    /// </summary>
    private readonly CancellationTokenSource lifetime;
    /// <summary>
    /// Passes progress text to ShowUpdate; RunAsync clears it after the action and again in its
    /// finally block, so a late queued message cannot overwrite the final status.
    /// </summary>
    private readonly UiLatestProgress<string> updates;
    /// <summary>
    /// Non-null only between Begin and the end of RunAsync. Commit, ReportWorkflow and OnClosing
    /// use it to tell whether an operation is running.
    /// </summary>
    private CancellationTokenSource? operation;
    /// <summary>
    /// Created lazily by the first ReportWorkflow call of an operation. If it exists, RunAsync
    /// saves the task and reports failure, pause or completion through it.
    /// </summary>
    private OperationProgressSession? operationProgress;
    /// <summary>
    /// Set by Commit when it is called during an operation; RunAsync closes the dialog only if this
    /// is still set after success and acknowledgement.
    /// </summary>
    private bool pendingCommit;
    /// <summary>
    /// Lets OnClosing allow the close that the dialog starts itself by setting DialogResult while
    /// an operation is still marked as running.
    /// </summary>
    private bool finishingClose;
    /// <summary>
    /// Current operation's task. Begin ignores clicks until it completes, and it is exposed as
    /// Completion.
    /// </summary>
    private Task active;
    private readonly TextBlock message;
    private readonly TextBlock summary;
    private readonly ListBox shots;
    private readonly ComboBox style;
    private readonly ComboBox speechEngine;
    private readonly ComboBox localModel;
    private readonly ComboBox speechLanguage;
    private readonly TextBox annotationKeyword;
    private readonly TextBox annotationText;
    private readonly TextBox annotationSeconds;
    private readonly TextBox annotationOffset;
    private readonly ComboBox annotationKind;
    private readonly ComboBox annotationPosition;
    private readonly ListBox annotations;
    private readonly ComboBox annotationSentence;
    /// <summary>
    /// Project snapshots taken before each sentence cut on this page; popped by undo and cleared on
    /// restore.
    /// </summary>
    private readonly Stack<CompositionProject> sentenceUndo;
    /// <summary>
    /// Caption text from before the last translation, one cue per line; given to PrepareVoice and
    /// saved with the task.
    /// </summary>
    private string? translationSource;
    private readonly ComboBox motion;
    private readonly ComboBox font;
    private readonly ComboBox ratio;
    private readonly ComboBox model;
    private readonly TextBox size;
    private readonly TextBox margin;
    private readonly TextBox sensitivity;
    private readonly TextBox request;
    private readonly TextBox hooks;
    private readonly TextBox notes;
    private readonly CheckBox recognize;
    private readonly CheckBox visible;
    private readonly TextBox overlayAt;
    private readonly TextBox overlayDuration;
    private readonly TextBox overlayScale;
    private readonly TextBox eventKeyword;
    private readonly ComboBox translationLanguage;
    private readonly ComboBox translationModel;
    private readonly Button pause;
    private readonly Button apply;
    private readonly TabControl sections;
    private readonly Dictionary<WorkflowEntry, TabItem> pages;
    internal CompositionProject? Result { get; private set; }
    internal string? NextTool { get; private set; }
    /// <summary>
    /// Falls back to "source" when no ratio is selected.
    /// </summary>
    internal string Ratio => ratio.SelectedItem as string ?? "source";
    internal Task Completion => active;

    /// <summary>
    /// Works on a copy of the project with the selected clip; studioRestore is a saved
    /// 编排任务.json to reopen. Every entry has its own page and the one asked for is shown first.
    /// </summary>
    internal WorkflowDialog(CompositionProject project, Guid clip, TranscodeOptions options, IDubbingScript? recognizer = null,
        string? studioRestore = null, WorkflowEntry entry = WorkflowEntry.Overview)
    {
        // Edits go to a clone, so the caller's project changes only if it takes Result after the
        // dialog closes.
        this.project = project.Clone();
        clipId = clip;
        this.options = options;
        this.recognizer = recognizer ?? new DubbingScript();
        this.studioRestore = studioRestore;
        // A restored task keeps writing to its own directory; otherwise each dialog gets a new
        // unique jobs folder.
        folder = studioRestore is not null ? Path.GetDirectoryName(Path.GetFullPath(studioRestore))!
            : Path.Combine(StudioStorage.Root, "jobs", Guid.NewGuid().ToString("N"));
        rows = [];
        actions = [];
        lifetime = new CancellationTokenSource();
        sentenceUndo = new Stack<CompositionProject>();
        pages = [];
        active = Task.CompletedTask;
        Title = WorkflowEntries.Name(entry);
        Width = 1180; Height = 860; MinWidth = 720; MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; ShowInTaskbar = false;
        Background = Paint("#17191D"); Foreground = Paint("#E6E8EE"); FontFamily = new FontFamily("Microsoft YaHei UI"); FontSize = 12;
        Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("EditorTheme.xaml", UriKind.Relative) });
        message = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 4), Foreground = Paint("#62E5DA") };
        summary = Label("", 11);
        updates = new UiLatestProgress<string>(ShowUpdate);
        grid = new DataGrid { AutoGenerateColumns = false, CanUserAddRows = false, Height = 300, ItemsSource = rows, SelectionMode = DataGridSelectionMode.Extended, Margin = new Thickness(0, 8, 0, 12) };
        grid.Columns.Add(Column("开始（秒）", nameof(CaptionEditRow.Start), 90));
        grid.Columns.Add(Column("结束（秒）", nameof(CaptionEditRow.End), 90));
        grid.Columns.Add(Column("字幕", nameof(CaptionEditRow.Text), 420));
        grid.Columns.Add(Column("说话人", nameof(CaptionEditRow.Speaker), 100));
        grid.Columns.Add(Column("关键词", nameof(CaptionEditRow.Keywords), 140));
        shots = new ListBox { Height = 150, Margin = new Thickness(0, 8, 0, 12) };
        style = new ComboBox { ItemsSource = new[] { "简洁", "卡拉OK", "说话人", "横幅" } };
        speechEngine = new ComboBox { ItemsSource = new[] { "在线识别", "本机识别（含词时间）" }, SelectedIndex = 0 };
        localModel = new ComboBox { ItemsSource = LocalSpeech.Models, DisplayMemberPath = nameof(LocalSpeechModel.Name), SelectedIndex = 0 };
        speechLanguage = new ComboBox { ItemsSource = new[] { "中文", "英语", "日语", "西班牙语", "法语", "德语", "自动判断" }, SelectedIndex = 0 };
        annotationKeyword = new TextBox(); annotationText = new TextBox(); annotationSeconds = new TextBox { Text = "2" }; annotationOffset = new TextBox { Text = "0" };
        annotationKind = new ComboBox { ItemsSource = new[] { "观点卡", "高亮条", "箭头" }, SelectedIndex = 0 };
        annotationPosition = new ComboBox { ItemsSource = new[] { "上方", "左侧", "右侧", "下方" }, SelectedIndex = 0 };
        annotations = new ListBox { Height = 120, DisplayMemberPath = nameof(CaptionEvent.Keyword), Margin = new Thickness(0, 8, 0, 12) };
        annotationSentence = new ComboBox { ItemsSource = rows, DisplayMemberPath = nameof(CaptionEditRow.Text) };
        motion = new ComboBox { ItemsSource = new[] { "无动效", "淡入淡出", "滑入", "平移" }, SelectedIndex = 0 };
        font = new ComboBox { ItemsSource = CoverProduction.FontChoices };
        // The ratio from the options is used only if it appears in CanvasRatios.Values; any other
        // value shows as "source".
        ratio = new ComboBox { ItemsSource = CanvasRatios.Values, SelectedItem = CanvasRatios.Values.Contains(options.AspectRatio) ? options.AspectRatio : "source" };
        TornerexSettings settings = TornerexSettings.Load();
        // The same filtered list feeds both the story model and the translation model boxes.
        TornerexModel[] analysis = settings.Models.Where(item => item.Purpose == "analysis").ToArray();
        model = new ComboBox { ItemsSource = analysis, DisplayMemberPath = nameof(TornerexModel.Name) };
        size = new TextBox(); margin = new TextBox();
        sensitivity = new TextBox { Text = 0.35.ToString(CultureInfo.CurrentCulture) };
        request = new TextBox { AcceptsReturn = true, Height = 80, TextWrapping = TextWrapping.Wrap };
        hooks = new TextBox { AcceptsReturn = true, Height = 120, TextWrapping = TextWrapping.Wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        notes = new TextBox { AcceptsReturn = true, Height = 160, TextWrapping = TextWrapping.Wrap, IsReadOnly = true, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        recognize = new CheckBox { Content = "没有字幕时先识别字幕", IsChecked = true, Margin = new Thickness(0, 4, 0, 10) };
        visible = new CheckBox { Content = "显示字幕", IsChecked = true, Margin = new Thickness(0, 4, 0, 10) };
        overlayAt = new TextBox { Text = "0" }; overlayDuration = new TextBox { Text = "3" }; overlayScale = new TextBox { Text = "0.35" };
        eventKeyword = new TextBox();
        translationLanguage = new ComboBox { ItemsSource = new[] { "英语", "日语", "韩语", "西班牙语", "法语", "德语", "中文" }, SelectedIndex = 0 };
        translationModel = new ComboBox { ItemsSource = analysis, DisplayMemberPath = nameof(TornerexModel.Name) };
        // Preselects the configured analysis model, or the first analysis model if that id is
        // missing; the story model box is filled later by Bind.
        translationModel.SelectedItem = analysis.FirstOrDefault(item => item.Id == settings.AnalysisModel) ?? analysis.FirstOrDefault();
        pause = new Button { Content = "暂停", IsEnabled = false, Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(14, 8, 14, 8) };
        apply = new Button { Content = "应用到轨道", Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(14, 8, 14, 8) };
        pause.Click += PauseClick;
        apply.Click += ApplyClick;
        actions.Add(apply);
        // Must exist before the first Page call, because Page adds each tab to it.
        sections = new TabControl();

        StackPanel overview = Page(WorkflowEntry.Overview, "智能编排");
        overview.Children.Add(Label(WorkflowEntries.Help(WorkflowEntry.Overview), 12));
        overview.Children.Add(recognize);
        Field(overview, "画面动效", motion, 220);
        Field(overview, "画面比例", ratio, 220);
        overview.Children.Add(Button("一键编排", QuickAsync));

        StackPanel captions = Page(WorkflowEntry.Captions, "字幕编辑");
        captions.Children.Add(Label(WorkflowEntries.Help(WorkflowEntry.Captions), 12));
        Field(captions, "识别方式", speechEngine, 260); Field(captions, "本机模型", localModel, 260); Field(captions, "语音语言", speechLanguage, 260);
        WrapPanel captionActions = new();
        // Each title and handler pair goes through Button, so the button joins actions and runs
        // through Begin like every other action.
        foreach ((string title, Func<CancellationToken, Task> run) in new (string, Func<CancellationToken, Task>)[]
        {
            ("识别字幕", RecognizeAsync), ("导入字幕", ImportAsync), ("采用配音句子", FromDubbingAsync), ("导出SRT", ExportSrtAsync),
            ("新增字幕", AddCaptionAsync), ("删除所选", RemoveCaptionsAsync), ("校对词时间", EditWordTimesAsync),
            ("导出词时间", ExportEvidenceAsync), ("导入词时间", ImportEvidenceAsync)
        }) captionActions.Children.Add(Button(title, run));
        captions.Children.Add(captionActions);
        captions.Children.Add(grid);
        WrapPanel cutActions = new();
        cutActions.Children.Add(Button("预览剪掉所选台词", PreviewSentenceCutAsync));
        cutActions.Children.Add(Button("剪掉所选台词", CutSentencesAsync));
        cutActions.Children.Add(Button("撤销台词剪辑", UndoSentenceCutAsync));
        captions.Children.Add(cutActions);
        Field(captions, "字幕样式", style, 220); Field(captions, "字体", font, 220); Field(captions, "字号（24至100）", size, 120); Field(captions, "距底部（20至800）", margin, 120);
        captions.Children.Add(visible);

        StackPanel shotPage = Page(WorkflowEntry.Shots, "镜头分段");
        shotPage.Children.Add(Label(WorkflowEntries.Help(WorkflowEntry.Shots), 12));
        Field(shotPage, "镜头敏感度（0.1至0.8）", sensitivity, 120);
        shotPage.Children.Add(Button("检测镜头", DetectAsync));
        shotPage.Children.Add(shots);
        shotPage.Children.Add(Button("按镜头分段", SplitAsync));
        shotPage.Children.Add(Button("设置画面动效", MotionAsync));

        StackPanel keyword = Page(WorkflowEntry.Keyword, "关键词批注");
        keyword.Children.Add(Label(WorkflowEntries.Help(WorkflowEntry.Keyword), 12));
        Field(keyword, "对应字幕", annotationSentence, 420); Field(keyword, "关键词", annotationKeyword, 220); Field(keyword, "批注文字", annotationText, 320);
        Field(keyword, "样式", annotationKind, 160); Field(keyword, "位置", annotationPosition, 160);
        Field(keyword, "显示秒数（0.1至10）", annotationSeconds, 120); Field(keyword, "提前或延后秒数（-10至10）", annotationOffset, 120);
        keyword.Children.Add(Button("添加批注", AddAnnotationAsync));
        keyword.Children.Add(annotations);
        keyword.Children.Add(Button("删除所选批注", RemoveAnnotationAsync));
        // Picking a sentence here also selects that row in the grid, because AddAnnotationAsync
        // reads the grid selection.
        annotationSentence.SelectionChanged += AnnotationSentenceChanged;

        StackPanel overlay = Page(WorkflowEntry.Overlay, "补充素材");
        overlay.Children.Add(Label(WorkflowEntries.Help(WorkflowEntry.Overlay), 12));
        Field(overlay, "跟随关键词（可选）", eventKeyword, 220); Field(overlay, "出现位置（秒）", overlayAt, 120);
        Field(overlay, "时长（秒）", overlayDuration, 120); Field(overlay, "缩放（0.1至3）", overlayScale, 120);
        overlay.Children.Add(Button("选择并添加补充素材", OverlayAsync));

        StackPanel translation = Page(WorkflowEntry.Translation, "字幕翻译");
        translation.Children.Add(Label(WorkflowEntries.Help(WorkflowEntry.Translation), 12));
        Field(translation, "目标语言", translationLanguage, 220); Field(translation, "翻译模型", translationModel, 320);
        translation.Children.Add(Button("翻译字幕", TranslateAsync));
        translation.Children.Add(Button("用当前字幕替换配音", PrepareVoiceAsync));

        StackPanel templates = Page(WorkflowEntry.Templates, "编排模板");
        templates.Children.Add(Label(WorkflowEntries.Help(WorkflowEntry.Templates), 12));
        WrapPanel templateActions = new();
        templateActions.Children.Add(Button("保存模板", SaveTemplateAsync)); templateActions.Children.Add(Button("载入模板", LoadTemplateAsync));
        templateActions.Children.Add(Button("保存任务", SaveAsync)); templateActions.Children.Add(Button("恢复任务", RestoreAsync));
        templates.Children.Add(templateActions);

        StackPanel batch = Page(WorkflowEntry.Batch, "批量版本");
        batch.Children.Add(Label(WorkflowEntries.Help(WorkflowEntry.Batch), 12));
        batch.Children.Add(Label("新开头，每行一条", 11));
        batch.Children.Add(hooks);
        WrapPanel batchActions = new();
        batchActions.Children.Add(Button("预览10秒", PreviewAsync)); batchActions.Children.Add(Button("生成批量版本", BatchAsync)); batchActions.Children.Add(Button("恢复批量导出", ResumeBatchAsync));
        batch.Children.Add(batchActions);

        StackPanel story = Page(WorkflowEntry.Story, "AI编排建议");
        story.Children.Add(Label(WorkflowEntries.Help(WorkflowEntry.Story), 12));
        Field(story, "分析模型", model, 320);
        story.Children.Add(Label("内容要点", 11)); story.Children.Add(request);
        story.Children.Add(Button("分析编排建议", StoryAsync));
        story.Children.Add(Label("建议", 11)); story.Children.Add(notes);

        // The dictionary indexer throws for an entry that no Page call above registered, so entry
        // must be one of those pages.
        sections.SelectedItem = pages[entry];
        DockPanel root = new() { Margin = new Thickness(20) };
        StackPanel footer = new();
        footer.Children.Add(message); footer.Children.Add(summary);
        StackPanel buttons = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        buttons.Children.Add(pause); buttons.Children.Add(apply);
        footer.Children.Add(buttons);
        // The footer is docked and added before sections, so sections, as the last child, fills
        // the rest of the DockPanel.
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        root.Children.Add(sections);
        Content = root;
        // Fills rows and the style fields from the project before the summary counts rows.
        Bind();
        summary.Text = $"{this.project.Duration:0.##}秒 · {this.project.Clips.Count()}个片段 · {rows.Count}条字幕 · 工作文件：{folder}";
        Loaded += OnLoaded;
        Closing += OnClosing;
        Closed += OnClosed;
        SourceInitialized += FitWorkArea;
    }

    private static System.Windows.Media.SolidColorBrush Paint(string hex) => ProductPalette.Paint(hex);
    /// <summary>
    /// Text smaller than 12 gets the dimmer colour; this is used for sub-labels such as hints above
    /// text boxes.
    /// </summary>
    private static TextBlock Label(string text, double size) => UiSpacing.Copy(text, size, Paint(size < 12 ? "#B2B2B2" : "#EBEBEB"), new Thickness(0, 0, 0, 14));
    /// <summary>
    /// The binding updates on every keystroke, so a row's values change while the cell is still
    /// being edited.
    /// </summary>
    private static DataGridTextColumn Column(string title, string property, double width) =>
        new() { Header = title, Binding = new System.Windows.Data.Binding(property) { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged }, Width = width };
    private static void Field(Panel parent, string label, Control input, double width) => UiSpacing.Field(parent, label, input, Paint("#C2C2C2"), width);
    /// <summary>
    /// Wraps an async action as a button that is disabled during operations and started through
    /// Begin.
    /// </summary>
    private Button Button(string title, Func<CancellationToken, Task> action)
    {
        Button button = new() { Content = title, Margin = new Thickness(0, 0, 8, 8) };
        actions.Add(button);
        button.Click += (_, _) => Begin(action);
        return button;
    }
    private void Begin(Func<CancellationToken, Task> action)
    {
        // A click while an operation is unfinished is dropped, not queued.
        if (!active.IsCompleted) return;
        // Linking to lifetime makes a window close cancel this operation as well as the pause
        // button.
        operation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        foreach (Control control in actions) control.IsEnabled = false;
        grid.IsEnabled = false;
        pause.IsEnabled = true;
        message.Foreground = Paint("#62E5DA");
        // Not awaited here; RunAsync re-enables the controls and clears operation when the action
        // ends.
        active = RunAsync(action, operation);
    }

    private async Task RunAsync(Func<CancellationToken, Task> action, CancellationTokenSource cancel)
    {
        Exception? failure = null;
        bool paused = false;
        bool applyResult = true;
        string? pauseReason = null;
        // Cleared for each run, so only a Commit made during this operation can close the dialog.
        pendingCommit = false;
        try
        {
            try
            {
                // When Spending.Interactive is true, the task is saved before the action starts.
                if (Spending.Interactive) await SaveAsync(CancellationToken.None);
                // The action runs inside StudioTasks.ManualAsync with the task file path and the
                // linked cancellation source.
                await StudioTasks.ManualAsync("字幕与编排", "workflow", Path.Combine(folder, "编排任务.json"), cancel, async token =>
                {
                    await action(token);
                    // Drops queued progress text before the final save message.
                    updates.Clear();
                    // The save is repeated only when the action opened a progress session, that
                    // is, when it reported progress.
                    if (operationProgress is not null)
                    {
                        ReportWorkflow("正在保存编排任务");
                        await SaveAsync(token);
                    }
                });
            }
            catch (OperationCanceledException)
            {
                // Cancellation from the pause button, the progress session or a window close
                // counts as a pause, not a failure.
                paused = true;
            }
            catch (BudgetNotSubmittedException exception)
            {
                // A budget that was not submitted also counts as a pause, with its own reason
                // shown to the user.
                paused = true;
                pauseReason = StudioUserText.Reason(exception);
            }
            catch (Exception exception)
            {
                failure = exception;
            }
        }
        finally
        {
            updates.Clear();
            if (operationProgress is not null)
            {
                // The task is saved again without a token so a pause or failure still leaves the
                // task file on disk. If this save fails, its IOException replaces any earlier
                // failure.
                try { await SaveAsync(CancellationToken.None); }
                catch (Exception exception) { failure = new IOException("编排任务未能保存，请保留当前窗口并检查工作目录。", exception); }
                if (failure is not null) operationProgress.Fail(failure);
                else if (paused) operationProgress.Paused(pauseReason ?? "已暂停，编排任务及已生成工作文件保留，原轨道保持不变。");
                else operationProgress.Complete("编排处理已完成，当前任务及工作文件已保存。");
                // The acknowledgement is awaited only for a successful run that called Commit; a
                // false answer keeps the dialog open.
                if (failure is null && !paused && applyResult && pendingCommit) applyResult = await operationProgress.WaitForAcknowledgementAsync(cancel.Token);
                operationProgress.Dispose();
                operationProgress = null;
            }
            if (failure is not null)
            {
                message.Foreground = Paint("#FFABB2");
                message.Text = "未完成：" + StudioUserText.Reason(failure);
            }
            else if (paused) message.Text = pauseReason ?? "已暂停，原轨道保持不变，已生成工作文件保留。";
            // Controls are restored on every outcome, including failure and pause.
            foreach (Control control in actions) control.IsEnabled = true;
            grid.IsEnabled = true;
            pause.IsEnabled = false;
            operation = null;
            // The source is disposed only after operation is cleared, so PauseClick and OnClosing
            // cannot reach the disposed source.
            cancel.Dispose();
            summary.Text = $"{project.Duration:0.##}秒 · {project.Clips.Count()}个片段 · {rows.Count}条字幕 · 工作文件：{folder}";
        }
        // Closing happens after the finally block, so controls and summary are already reset when
        // DialogResult is set.
        if (failure is null && !paused && applyResult && pendingCommit)
        {
            finishingClose = true;
            DialogResult = true;
        }
    }
    /// <summary>
    /// Does nothing outside an operation. The first call in an operation opens a progress session
    /// whose cancel callback cancels the current operation.
    /// </summary>
    private void ReportWorkflow(string value, double? fraction = null, int? completed = null, int? total = null)
    {
        if (operation is null) return;
        operationProgress ??= OperationProgressSession.Start(this, "字幕与编排", () => operation?.Cancel());
        operationProgress.Report(value, fraction, completed, total);
    }
    /// <summary>
    /// Parses with the current culture and rejects NaN, infinity and values outside min to max.
    /// With min 0.1 and max 0.8, "0.35" returns 0.35, while "0.9" or empty text throws an
    /// ArgumentException naming the field.
    /// </summary>
    private static double Read(TextBox input, string name, double min, double max)
    {
        if (!double.TryParse(input.Text, out double value) || !double.IsFinite(value) || value < min || value > max)
            throw new ArgumentException($"{name}应为{min}至{max}。");
        return value;
    }
    /// <summary>
    /// An index of -1 (nothing selected) maps to the first motion.
    /// </summary>
    private string Motion => WorkflowProduction.Motions[Math.Max(0, motion.SelectedIndex)];
    /// <summary>
    /// Pending cell and row edits are committed first, so text still being typed reaches the rows.
    /// The result is built on a clone and assigned only after Validate, so a bad field, such as a
    /// size of 120, throws and leaves project unchanged.
    /// </summary>
    private void Sync()
    {
        grid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Cell, true);
        grid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);
        CompositionProject next = project.Clone();
        // The order must match the style box items and the array used by Bind to map back.
        next.Captions.Style = new[] { "clean", "karaoke", "speaker", "banner" }[Math.Max(0, style.SelectedIndex)];
        next.Captions.Font = (font.SelectedItem as CoverFont)?.Id ?? "Microsoft YaHei UI";
        next.Captions.Size = Read(size, "字号", 24, 100);
        next.Captions.Bottom = Read(margin, "底部距离", 20, 800);
        next.Captions.Visible = visible.IsChecked == true;
        next.Captions.Cues = rows.Select(r =>
        {
            // Rows that came from Bind carry their cue as Evidence, so word timing is kept through
            // CaptionEvidence.Edit. Rows added by AddCaptionAsync have no evidence and become
            // plain cues.
            CaptionCue cue = r.Evidence is null
                ? new CaptionCue { Id = r.Id, Start = r.Start, End = r.End, Text = r.Text.Trim() }
                : CaptionEvidence.Edit(r.Evidence, r.Start, r.End, r.Text.Trim());
            // Row values are written back onto the cue and ClipId is cleared before
            // WorkflowProduction.Anchor receives it.
            cue.Id = r.Id; cue.ClipId = Guid.Empty;
            cue.Speaker = r.Speaker.Trim(); cue.Keywords = r.Keywords.Trim(); cue.Placement = r.Placement;
            return WorkflowProduction.Anchor(next, cue);
        }).ToList();
        // Drops annotations whose cue was deleted or no longer contains the keyword at the stored
        // occurrence.
        next.Captions.Events.RemoveAll(e => !next.Captions.Cues.Any(c => c.Id == e.CueId && CaptionEvidence.HasKeyword(c, e.Keyword, e.Occurrence)));
        CaptionBindings.Resolve(next);
        next.Validate();
        project = next;
    }
    /// <summary>
    /// Rebuilds every row from the project in projected timeline order and resets the style fields.
    /// Unsynced grid edits are lost, so callers Sync first or change the project on purpose.
    /// </summary>
    private void Bind()
    {
        rows.Clear();
        foreach (ProjectedCaption projected in CaptionTiming.Project(project).OrderBy(c => c.Start))
        {
            CaptionCue cue = projected.Cue.Clone();
            cue.ClipId = Guid.Empty;
            if (project.Clips.Any(clip => clip.Id == projected.Cue.ClipId && clip.Reversed))
            {
                // Playback direction has changed since these local timings were
                // recorded; keep the readable text but clear invalid timings.
                cue.Words.Clear();
                cue.TimingSource = "estimated";
            }
            // Moves the cue's evidence from its own timing to timeline timing. For example, a cue
            // starting at 2.0 that is projected at 12.5 is shifted by 10.5.
            CaptionEvidence.Shift(cue, projected.Start - cue.Start);
            cue.End = projected.End;
            // Start and end are rounded to milliseconds for display; evidence keeps the shifted
            // values.
            rows.Add(new CaptionEditRow { Id = projected.Cue.Id, Evidence = cue, Start = Math.Round(projected.Start, 3), End = Math.Round(projected.End, 3),
                Text = projected.Cue.Text, Speaker = projected.Cue.Speaker, Keywords = projected.Cue.Keywords,
                Placement = projected.Cue.Placement });
        }
        BindEvents();
        // Selecting the first row also gives AddAnnotationAsync and EditWordTimesAsync a default
        // row.
        if (rows.Count > 0) { grid.SelectedItem = rows[0]; annotationSentence.SelectedItem = rows[0]; }
        // An unknown style id gives index -1, which shows no selection; Sync then reads it as
        // index 0.
        style.SelectedIndex = Array.IndexOf(new[] { "clean", "karaoke", "speaker", "banner" }, project.Captions.Style);
        font.SelectedItem = CoverProduction.FontChoices.FirstOrDefault(f => f.Id == project.Captions.Font);
        size.Text = project.Captions.Size.ToString(CultureInfo.CurrentCulture);
        margin.Text = project.Captions.Bottom.ToString(CultureInfo.CurrentCulture);
        visible.IsChecked = project.Captions.Visible;
        // Only fills the story model if nothing is selected, so user choices survive later Bind
        // calls.
        model.SelectedItem ??= model.Items.Cast<TornerexModel>().FirstOrDefault(m => m.Id == TornerexSettings.Load().AnalysisModel) ?? model.Items.Cast<object>().FirstOrDefault();
    }
    /// <summary>
    /// The selected ids are read before Sync, and the plan is built from the synced project. Sync
    /// can throw on invalid fields.
    /// </summary>
    private CaptionCutPlan SelectedSentenceCut()
    {
        Guid[] selected = grid.SelectedItems.Cast<CaptionEditRow>().Select(row => row.Id).ToArray();
        Sync();
        return CaptionCut.Create(project, selected);
    }
    /// <summary>
    /// A snapshot is pushed before project is replaced, so UndoSentenceCutAsync can restore audio,
    /// video and captions together.
    /// </summary>
    private void ApplySentenceCut()
    {
        CaptionCutPlan plan = SelectedSentenceCut();
        sentenceUndo.Push(project.Clone());
        project = plan.Project;
        Bind();
        message.Text = $"已剪掉{plan.Sentences}句及对应多轨道时间，缩短约{plan.RemovedSeconds:0.##}秒。可撤销本页剪辑；点击应用后主时间轴可一次撤销。";
    }
    /// <summary>
    /// Throws if the clip id is missing from the project or does not belong to a video clip.
    /// </summary>
    private CompositionClip Selected() => project.Clips.FirstOrDefault(c => c.Id == clipId && c.Info.Kind == MediaKind.Video) ?? throw new ArgumentException("请在主时间轴选中一个视频片段，再打开智能编排。");
    /// <summary>
    /// Called by production code that may run off the UI thread; text goes to updates directly,
    /// while the progress session is reached only on the dispatcher.
    /// </summary>
    private void Log(string value)
    {
        updates.Report(value);
        if (Dispatcher.CheckAccess()) ReportWorkflow(value);
        else Dispatcher.BeginInvoke(() => ReportWorkflow(value));
    }
    private async Task DetectAsync(CancellationToken token)
    {
        Sync();
        ReportWorkflow("正在检测所选视频镜头");
        // Sensitivity is checked against 0.1 to 0.8 before detection; the detected ranges are
        // shown in the shot list for review.
        shots.ItemsSource = await WorkflowProduction.DetectAsync(Selected(), Read(sensitivity, "敏感度", .1, .8), Log, token, 80);
        message.Text = $"检测到{shots.Items.Count}个镜头，可检查后应用。";
    }
    /// <summary>
    /// Splits the selected clip at the listed shot ranges and then clears the list; shots restored
    /// from a task can be split without detecting again.
    /// </summary>
    private Task SplitAsync(CancellationToken token) { token.ThrowIfCancellationRequested(); Sync(); project = WorkflowProduction.Split(project, clipId, shots.Items.Cast<ShotRange>().ToArray()); Bind(); shots.ItemsSource = null; message.Text = "镜头已分段；字幕范围随片段拆分，原文件保持不变。"; return Task.CompletedTask; }
    private async Task RecognizeAsync(CancellationToken token)
    {
        Sync();
        List<CaptionCue> cues;
        // Index 1 is the local engine, which yields word timings; any other index uses the
        // recognizer given to the constructor.
        if (speechEngine.SelectedIndex == 1)
        {
            if (localModel.SelectedItem is not LocalSpeechModel selectedModel) throw new ArgumentException("请选择本机模型。");
            // Codes follow the order of the speechLanguage items, so both lists must change
            // together.
            string[] languageCodes = ["zh", "en", "ja", "es", "fr", "de", "auto"];
            cues = await LocalSpeech.RecognizeAsync(project, folder, selectedModel,
                languageCodes[Math.Max(0, speechLanguage.SelectedIndex)], Log, token);
        }
        else
        {
            // The account check runs only for the default recognizer type, not for one passed in
            // by the caller.
            if (recognizer is DubbingScript) AiAccountSetup.Ensure(AiService.MiniMax, token);
            cues = await WorkflowProduction.RecognizeAsync(project, folder, recognizer, Log, token);
        }
        // New cues replace the old ones, and annotations are cleared because they point at old cue
        // ids.
        project.Captions.Cues = cues; project.Captions.Events.Clear();
        CaptionBindings.Resolve(project); Bind();
        await SaveAsync(token);
        message.Text = speechEngine.SelectedIndex == 1 ? "已识别本机语音时间；请试听校对。重新识别已清除原关键词批注。" : "字幕已识别；请校对文字与估算时间，重新识别已清除原关键词批注。";
    }
    /// <summary>
    /// One-click flow: recognize when there are no captions and the box is ticked, then detect and
    /// split (video clips only), apply motion, save, and commit with no next tool.
    /// </summary>
    private async Task QuickAsync(CancellationToken token)
    {
        Sync();
        CompositionClip? selected = project.Clips.FirstOrDefault(c => c.Id == clipId);
        // A locked video track is checked before recognition, so nothing is sent for speech
        // recognition when the flow cannot finish.
        if (selected?.Info.Kind == MediaKind.Video && project.Tracks.Any(t => t.Locked && t.Clips.Any(c => c.Id == clipId)))
            throw new ArgumentException("所选视频轨道已锁定，请先解锁再一键编排。尚未提交语音识别。");
        // rows.Count is checked after Sync, so rows added but not yet applied count as existing
        // captions.
        if (recognize.IsChecked == true && rows.Count == 0) await RecognizeAsync(token);
        if (selected?.Info.Kind == MediaKind.Video) { await DetectAsync(token); await SplitAsync(token); }
        // The commit happens inside the operation, so Commit only sets pendingCommit and RunAsync
        // closes after acknowledgement.
        await MotionAsync(token); await SaveAsync(token); token.ThrowIfCancellationRequested(); Commit("");
    }
    private Task MotionAsync(CancellationToken token)
    {
        token.ThrowIfCancellationRequested(); Sync();
        // Motion is set on every clip of each unlocked non-audio track, not only on the selected
        // clip.
        foreach (CompositionTrack track in project.Tracks.Where(t => !t.AudioOnly && !t.Locked))
            track.Clips = track.Clips.Select(c => c with { Motion = Motion }).ToList();
        project.Validate();
        message.Text = "画面动效已设置，可预览或应用。";
        return Task.CompletedTask;
    }
    private async Task ImportAsync(CancellationToken token)
    {
        OpenFileDialog picker = new() { Filter = "字幕|*.srt;*.vtt" };
        if (picker.ShowDialog(this) != true) return;
        // The file size is checked before reading; anything over 1,000,000 bytes is refused.
        if (new FileInfo(picker.FileName).Length > 1000000) throw new IOException("字幕文件超过1MB。");
        Sync();
        project.Captions.Events.Clear();
        // Imported times are kept as given and each cue goes through WorkflowProduction.Anchor;
        // old annotations were cleared above.
        project.Captions.Cues = CaptionRenderer.Import(await File.ReadAllTextAsync(picker.FileName, token), project.Duration).Select(c => WorkflowProduction.Anchor(project, c)).ToList();
        Bind();
        message.Text = "字幕已导入，保留给定时间，可编辑后应用。";
    }

    private async Task FromDubbingAsync(CancellationToken token)
    {
        Sync();
        // Requires a dubbing task path stored on the project, such as the one PrepareVoiceAsync
        // sets.
        if (string.IsNullOrWhiteSpace(project.DubbingTask))
            throw new ArgumentException("此项目没有可恢复的新配音任务；可先替换配音或导入SRT。");
        DubbingProject dubbing = await DubbingProject.LoadAsync(project.DubbingTask);
        token.ThrowIfCancellationRequested();
        List<CaptionCue> cues = WorkflowProduction.FromSentences(project, dubbing.Sentences);
        if (cues.Count == 0) throw new ArgumentException("配音任务尚没有已生成的句子。");
        project.Captions.Cues = cues; project.Captions.Events.Clear();
        CaptionBindings.Resolve(project);
        project.Validate();
        Bind();
        message.Text = "已采用实际配音句子时长生成字幕。";
    }
    private async Task ExportSrtAsync(CancellationToken token)
    {
        Sync();
        SaveFileDialog dialog = new() { Filter = "字幕|*.srt", FileName = "字幕.srt" };
        if (dialog.ShowDialog(this) == true) await File.WriteAllTextAsync(dialog.FileName, CaptionRenderer.Srt(project), token);
    }
    /// <summary>
    /// Places an overlay either at a typed time or at the time of a caption keyword. With a
    /// keyword, the clip also gets a binding to the first caption in timeline order that contains
    /// it.
    /// </summary>
    private async Task OverlayAsync(CancellationToken token)
    {
        Sync();
        // A typed position may be at most the project duration minus 0.034 seconds, the same
        // minimum length checked below.
        double at = string.IsNullOrWhiteSpace(eventKeyword.Text) ? Read(overlayAt, "位置", 0, Math.Max(0, project.Duration - .034))
            : WorkflowProduction.KeywordTime(project, eventKeyword.Text.Trim());
        double duration = Read(overlayDuration, "时长", .1, 600), scale = Read(overlayScale, "缩放", .1, 3);
        OpenFileDialog picker = new() { Filter = "视频 / 图片 / 音频|*.mp4;*.mov;*.mkv;*.png;*.jpg;*.jpeg;*.webp;*.mp3;*.m4a;*.wav" };
        if (picker.ShowDialog(this) != true) return;
        VideoInfo info = await new Transcoder().ProbeAsync(picker.FileName, token);
        // Length is capped by the time left after at, and for video or audio by the media length.
        // For example, a 20-second project with at 18, a 5-second video and duration 3 gives
        // min(2, min(3, 5)) = 2. An image uses the typed duration.
        double length = Math.Min(project.Duration - at, info.Kind == MediaKind.Image ? duration : Math.Min(duration, info.Duration));
        if (length < .034) throw new ArgumentException("补充素材长度不足一帧。");
        CompositionProject next = project.Clone();
        CompositionTrack track = new() { Name = info.Kind == MediaKind.Audio ? "补充音效" : "补充画面", AudioOnly = info.Kind == MediaKind.Audio };
        string keyword = eventKeyword.Text.Trim();
        // First throws if no projected caption contains the keyword at occurrence 1.
        CaptionBinding? binding = keyword.Length == 0 ? null : new CaptionBinding(CaptionTiming.Project(next)
            .OrderBy(c => c.Start).First(c => CaptionEvidence.HasKeyword(c.Cue, keyword, 1)).Cue.Id, keyword, 1, 0);
        // Audio gets no frame adjustment, zero position values and motion "none"; images and video
        // use the scale, fixed offsets 0.55 and -0.4, and the current motion.
        track.Clips.Add(new CompositionClip(Guid.NewGuid(), info.Path, info, at, 0, length, false,
            info.Kind == MediaKind.Audio ? null : new FrameAdjustment(scale, false, 0, 0, 0, 0, 0), false, 1,
            info.Kind == MediaKind.Audio ? 0 : .55, info.Kind == MediaKind.Audio ? 0 : -.4, 1,
            info.Kind == MediaKind.Audio ? "none" : Motion, binding));
        // The new track goes to index 0, the first track in the list.
        next.Tracks.Insert(0, track);
        CaptionBindings.Resolve(next);
        next.Validate();
        project = next;
        message.Text = binding is null ? "补充素材已加入上层轨道，应用后可拖动位置和调整大小。" : "补充素材已跟随关键词；手动拖动位置会解除跟随，锁定轨道时冻结位置。";
    }
    private async Task StoryAsync(CancellationToken token)
    {
        Sync();
        // A model must be selected before the account check and the analysis call.
        if (model.SelectedItem is not TornerexModel selected) throw new ArgumentException("请选择分析模型。");
        AiAccountSetup.Ensure(AiService.Tornerex, token);
        ReportWorkflow("典名分析4张低分辨率样本与现有字幕");
        WorkflowStory story = await WorkflowProduction.StoryAsync(project, selected.Id, folder, request.Text, token);
        notes.Text = story.Summary + "\n\n补充画面建议：\n" + string.Join('\n', story.BrollIdeas);
        // Repeated hooks are removed before they fill the batch hook box.
        hooks.Text = string.Join('\n', story.Hooks.Distinct());
        await SaveAsync(token);
    }
    private async Task TranslateAsync(CancellationToken token)
    {
        Sync();
        if (translationModel.SelectedItem is not TornerexModel selected || translationLanguage.SelectedItem is not string language)
            throw new ArgumentException("请选择字幕翻译模型和语言。");
        AiAccountSetup.Ensure(AiService.Tornerex, token);
        ReportWorkflow("典名正在逐句翻译，保留镜头与字幕时间");
        // The pre-translation text is captured now but stored only after translation succeeds, so
        // a failure keeps the previous source.
        string originalText = string.Join('\n', project.Captions.Cues.Select(c => c.Text));
        CompositionProject translated = await WorkflowProduction.TranslateAsync(project, selected.Id, language, token);
        translationSource = originalText;
        project = translated;
        Bind(); await SaveAsync(token);
        message.Text = "字幕已翻译；旧词时间与关键词批注已清除。可点击“用当前字幕替换配音”，选择声音后生成。";
    }
    /// <summary>
    /// Reassigns a fresh array so the list shows changes, and keeps the selected annotation by id.
    /// </summary>
    private void BindEvents()
    {
        Guid? selected = (annotations.SelectedItem as CaptionEvent)?.Id;
        annotations.ItemsSource = project.Captions.Events.ToArray();
        annotations.SelectedItem = project.Captions.Events.FirstOrDefault(e => e.Id == selected);
    }

    private Task AddAnnotationAsync(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // The grid row is read before Sync, and its id is then used to find the synced cue.
        CaptionEditRow selected = grid.SelectedItem as CaptionEditRow ?? throw new ArgumentException("请先在字幕页选中一行字幕。");
        Sync();
        CaptionCue cue = project.Captions.Cues.First(c => c.Id == selected.Id);
        (double x, double y)[] slots = [(.5, .20), (.27, .42), (.73, .42), (.5, .72)];
        (double X, double Y) = slots[Math.Max(0, annotationPosition.SelectedIndex)];
        CaptionEvent annotation = new()
        {
            CueId = cue.Id, Keyword = annotationKeyword.Text.Trim(), Text = annotationText.Text.Trim(),
            Kind = new[] { "card", "badge", "arrow" }[Math.Max(0, annotationKind.SelectedIndex)],
            X = X, Y = Y, Duration = Read(annotationSeconds, "批注时长", .1, 10), Offset = Read(annotationOffset, "批注偏移", -10, 10)
        };
        // The annotation is tried on a clone. If it fails validation or does not resolve to a
        // timed event, an exception leaves project unchanged.
        CompositionProject candidate = project.Clone();
        candidate.Captions.Events.Add(annotation);
        candidate.Validate();
        TimedEvent resolved = CaptionEvidence.Events(candidate).FirstOrDefault(a => a.Event.Id == annotation.Id)
            ?? throw new ArgumentException("批注开始时间已超出成品，请减小偏移或选择更早的关键词。");
        project = candidate;
        BindEvents();
        message.Text = $"批注已绑定“{annotation.Keyword}” · {resolved.Start:0.###}秒 · {(resolved.Acoustic ? "词时间证据，需试听校对" : "估算时间，需校对")}";
        return Task.CompletedTask;
    }

    private async Task ExportEvidenceAsync(CancellationToken token)
    {
        Sync();
        SaveFileDialog dialog = new() { Filter = "字幕词时间|*.caption.json", FileName = "字幕.caption.json" };
        if (dialog.ShowDialog(this) == true) await CaptionEvidence.ExportAsync(project, dialog.FileName, token);
    }

    /// <summary>
    /// Opens the word timing editor for the selected row with the cue shifted to timeline time, in
    /// the same way as Bind.
    /// </summary>
    private Task EditWordTimesAsync(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        CaptionEditRow row = grid.SelectedItem as CaptionEditRow ?? throw new ArgumentException("请先选中字幕行。");
        Sync();
        ProjectedCaption projected = CaptionTiming.Project(project).First(c => c.Cue.Id == row.Id);
        CaptionCue cue = projected.Cue.Clone(); cue.ClipId = Guid.Empty;
        CaptionEvidence.Shift(cue, projected.Start - cue.Start); cue.End = projected.End;
        // Needs word timings, and refuses cues whose clip plays reversed, because Bind clears
        // those timings.
        if (cue.Words.Count == 0 || project.Clips.Any(c => c.Id == projected.Cue.ClipId && c.Reversed))
            throw new ArgumentException("这句没有可校对的正向词时间，请先选择本机识别。");
        WordTimingDialog dialog = new(cue) { Owner = this };
        if (dialog.ShowDialog() == true && dialog.Result is not null)
        {
            int index = project.Captions.Cues.FindIndex(c => c.Id == row.Id);
            // The edited cue replaces the original at the same index and goes through
            // WorkflowProduction.Anchor again.
            project.Captions.Cues[index] = WorkflowProduction.Anchor(project, dialog.Result);
            project.Validate(); Bind();
            message.Text = "词时间已校对，关键词批注按更新后的时间显示。";
        }
        return Task.CompletedTask;
    }

    private async Task ImportEvidenceAsync(CancellationToken token)
    {
        Sync();
        OpenFileDialog picker = new() { Filter = "字幕词时间|*.caption.json" };
        if (picker.ShowDialog(this) != true) return;
        // Imported cues replace all captions; annotations are cleared because their cue ids may no
        // longer exist.
        List<CaptionCue> imported = await CaptionEvidence.ImportAsync(picker.FileName, project, token);
        project.Captions.Cues = imported;
        project.Captions.Events.Clear();
        CaptionBindings.Resolve(project);
        Bind();
        message.Text = "词时间证据已导入；请检查与当前音轨是否一致。";
    }

    private async Task PrepareVoiceAsync(CancellationToken token)
    {
        Sync();
        // Builds a dubbing draft from the current captions, with the pre-translation text when
        // there is one, in a subfolder of the working folder.
        DubbingProject draft = WorkflowProduction.PrepareVoice(project, translationSource, Path.Combine(folder, "字幕配音"));
        await draft.SaveAsync();
        token.ThrowIfCancellationRequested();
        project.DubbingTask = draft.FileName;
        // Commits with "dubbing" as NextTool for the caller; during an operation the close waits
        // in RunAsync.
        Commit("dubbing");
    }
    /// <summary>
    /// Drops carriage returns, splits on newlines, and trims and drops empty lines. For example,
    /// "A\r\n\r\n B " gives ["A", "B"].
    /// </summary>
    private string[] Hooks() => hooks.Text.Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    private async Task BatchAsync(CancellationToken token)
    {
        Sync();
        OpenFolderDialog dialog = new() { Title = "选择批量成品保存目录" };
        if (dialog.ShowDialog(this) != true) return;
        ReportWorkflow("准备生成批量版本");
        // The subfolder name joins a local timestamp and six hex characters from a new Guid, so
        // repeated runs do not collide.
        string batchFolder = Path.Combine(dialog.FolderName, "编排版本_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + Guid.NewGuid().ToString("N")[..6]);
        // The chosen ratio is written into the shared options before batch rendering.
        options.AspectRatio = Ratio;
        await WorkflowProduction.BatchAsync(project, Hooks(), project.Captions.Style, Motion, options, batchFolder, Log, token);
        message.Text = "批量成品已生成：" + batchFolder;
    }
    private async Task ResumeBatchAsync(CancellationToken token)
    {
        OpenFileDialog picker = new() { Filter = "批量导出任务|转码任务.json" };
        if (picker.ShowDialog(this) != true) return;
        ReportWorkflow("正在读取批量导出任务");
        TranscodeBatch batch = await TranscodeBatch.LoadAsync(picker.FileName, token);
        // The callback may run off the UI thread, so the progress session is updated through the
        // dispatcher.
        await new Transcoder().RunBatchAsync(batch, picker.FileName, (job, value) =>
        {
            int done = batch.Jobs.Count(item => item.Status == "已完成");
            // Completed jobs plus the running job's fraction. With 4 jobs, 1 done and the current
            // one at 0.5, the value is (1 + 0.5) / 4 = 0.375, clamped to 0 to 1.
            double fraction = Math.Clamp((done + (job.Status == "已完成" ? 0 : value)) / batch.Jobs.Count, 0, 1);
            Dispatcher.BeginInvoke(() => ReportWorkflow($"{job.DisplayName} · {job.Status}", fraction, done, batch.Jobs.Count));
            updates.Report(job.DisplayName + " · " + job.Status);
        }, token);
        WorkflowProduction.CheckBatchCompleted(batch);
        message.Text = "批量任务已恢复完成。";
    }
    /// <summary>
    /// Caption settings come from a clone with cues and events removed, so a template carries style
    /// and parameters but no caption text.
    /// </summary>
    private WorkflowTemplate ReadTemplate()
    {
        Sync();
        CaptionSettings emptyText = project.Clone().Captions;
        emptyText.Cues.Clear(); emptyText.Events.Clear();
        // Reading sensitivity can throw, so a template with an out-of-range value is not created.
        return new WorkflowTemplate { Captions = emptyText, Motion = Motion, Ratio = Ratio, SceneSensitivity = Read(sensitivity, "敏感度", .1, .8), Hooks = Hooks().ToList() };
    }
    private async Task SaveTemplateAsync(CancellationToken token)
    {
        WorkflowTemplate template = ReadTemplate();
        SaveFileDialog dialog = new() { Filter = "编排模板|*.vwbtemplate", FileName = "短剧编排.vwbtemplate" };
        if (dialog.ShowDialog(this) == true) { await template.SaveAsync(dialog.FileName, token); message.Text = "模板已保存，只含样式和参数；载入其他素材可复用。"; }
    }
    private async Task LoadTemplateAsync(CancellationToken token)
    {
        OpenFileDialog picker = new() { Filter = "编排模板|*.vwbtemplate" };
        if (picker.ShowDialog(this) != true) return;
        WorkflowTemplate template = await WorkflowTemplate.LoadAsync(picker.FileName, token);
        // Sync runs after the file loads; the current cues and events are then kept while the
        // template replaces the other caption settings.
        Sync();
        List<CaptionCue> text = project.Captions.Cues; List<CaptionEvent> events = project.Captions.Events;
        project.Captions = template.Captions; project.Captions.Cues = text; project.Captions.Events = events;
        options.AspectRatio = template.Ratio; ratio.SelectedItem = template.Ratio;
        // The motion index is set after Bind; a motion name not in WorkflowProduction.Motions
        // gives -1, which Motion reads as the first entry.
        Bind(); motion.SelectedIndex = Array.IndexOf(WorkflowProduction.Motions, template.Motion);
        sensitivity.Text = template.SceneSensitivity.ToString(CultureInfo.CurrentCulture); hooks.Text = string.Join('\n', template.Hooks);
        message.Text = "模板已载入，保留本项目素材和字幕正文。";
    }
    /// <summary>
    /// Sync runs first, so the saved task matches the grid. Invalid fields throw before anything is
    /// written.
    /// </summary>
    private async Task SaveAsync(CancellationToken token)
    {
        Sync();
        Directory.CreateDirectory(folder);
        await JsonStore.SaveAsync(Path.Combine(folder, "编排任务.json"), new WorkflowTask { Project = project, SelectedClip = clipId, Ratio = Ratio,
            Motion = Motion, Sensitivity = Read(sensitivity, "敏感度", .1, .8), SpeechEngine = speechEngine.SelectedIndex,
            LocalModel = (localModel.SelectedItem as LocalSpeechModel)?.Id ?? "base",
            SpeechLanguage = speechLanguage.SelectedIndex, TranslationSource = translationSource,
            Shots = shots.Items.Cast<ShotRange>().ToList(), Hooks = hooks.Text, Notes = notes.Text }, token);
        message.Text = "任务已保存：" + folder;
    }
    private async Task RestoreAsync(CancellationToken token)
    {
        OpenFileDialog picker = new() { Filter = "编排任务|编排任务.json" };
        // A startup restore path is used once and then cleared; later restores ask for a file.
        if (studioRestore is not null) { picker.FileName = studioRestore; studioRestore = null; }
        else if (picker.ShowDialog(this) != true) return;
        // Files over 10,000,000 bytes are refused before reading.
        if (new FileInfo(picker.FileName).Length > 10_000_000) throw new IOException("任务文件超过10MB。");
        string text = await File.ReadAllTextAsync(picker.FileName, token);
        WorkflowTask task = JsonSerializer.Deserialize<WorkflowTask>(text, JsonStore.Options) ?? throw new IOException("任务为空。");
        // The task is validated before any field of the dialog is changed.
        task.Validate();
        project = task.Project; sentenceUndo.Clear(); clipId = task.SelectedClip;
        speechEngine.SelectedIndex = task.SpeechEngine; localModel.SelectedItem = LocalSpeech.Models.First(m => m.Id == task.LocalModel);
        speechLanguage.SelectedIndex = task.SpeechLanguage; translationSource = task.TranslationSource;
        options.AspectRatio = task.Ratio; ratio.SelectedItem = task.Ratio;
        motion.SelectedIndex = Array.IndexOf(WorkflowProduction.Motions, task.Motion);
        // Bind runs after project and clipId are replaced, and sensitivity and shots are filled
        // after it.
        Bind();
        sensitivity.Text = task.Sensitivity.ToString(CultureInfo.CurrentCulture);
        shots.ItemsSource = task.Shots; hooks.Text = task.Hooks; notes.Text = task.Notes;
        message.Text = "编排任务已恢复，应用后返回主轨道。";
    }
    private async Task PreviewAsync(CancellationToken token)
    {
        Sync();
        ReportWorkflow("正在渲染10秒预览");
        Directory.CreateDirectory(folder);
        // Size is based on the first non-audio clip, or the first clip when all are audio.
        VideoInfo first = (project.Clips.FirstOrDefault(c => c.Info.Kind != MediaKind.Audio)
            ?? project.Clips.First()).Info;
        double aspect = CanvasRatios.Aspect(Ratio, first.DisplayAspect);
        // The long side is 640 and the other side is rounded to an even number. For 16:9, height =
        // round(640 / 1.778 / 2) * 2 = 360; for 9:16, width = round(640 * 0.5625 / 2) * 2 = 360
        // and height is 640.
        int width = aspect >= 1 ? 640 : (int)Math.Round(640 * aspect / 2) * 2;
        int height = aspect >= 1 ? (int)Math.Round(640 / aspect / 2) * 2 : 640;
        string file = Path.Combine(folder, "预览_" + Guid.NewGuid().ToString("N")[..6] + ".mp4");
        await CompositionRenderer.RenderAsync(project, new TranscodePlan(width, height, "25", 2, 2), file, (stage, value) =>
        {
            updates.Report(stage);
            Dispatcher.BeginInvoke(() => ReportWorkflow(stage, Math.Clamp(value, 0, 1)));
        }, token, true, 0, Math.Min(10, project.Duration));
        // The finished file is opened with the shell's default player.
        Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
        message.Text = "预览已生成，可在播放器中检查字幕和动效。";
    }
    /// <summary>
    /// Stores a clone of the synced project as Result. During an operation the close is deferred to
    /// RunAsync; otherwise the dialog closes at once. A Sync error is shown instead of closing.
    /// </summary>
    private void Commit(string tool)
    {
        try
        {
            Sync();
            Result = project.Clone(); NextTool = tool;
            if (operation is not null) pendingCommit = true;
            else
            {
                finishingClose = true;
                DialogResult = true;
            }
        }
        catch (Exception exception) { message.Text = exception.Message; message.Foreground = Paint("#FFABB2"); }
    }
    private void ShowUpdate(string text) => message.Text = text;
    private void PauseClick(object sender, RoutedEventArgs e) => operation?.Cancel();
    private void ApplyClick(object sender, RoutedEventArgs e) => Commit("");
    /// <summary>
    /// Registers the tab under its entry; adding the same entry twice makes Dictionary.Add throw.
    /// </summary>
    private StackPanel Page(WorkflowEntry page, string title)
    {
        StackPanel panel = new() { Margin = new Thickness(12) };
        TabItem tab = new() { Header = title, Content = panel };
        pages.Add(page, tab);
        sections.Items.Add(tab);
        return panel;
    }
    private Task AddCaptionAsync(CancellationToken token)
    {
        // A new row spans 0 to 3 seconds, or up to the project duration if that is shorter, and
        // has no evidence.
        rows.Add(new CaptionEditRow { End = Math.Min(3, project.Duration), Text = "新字幕" });
        return Task.CompletedTask;
    }
    private Task RemoveCaptionsAsync(CancellationToken token)
    {
        // The selection is copied first, because removing rows changes SelectedItems during the
        // loop.
        foreach (CaptionEditRow row in grid.SelectedItems.Cast<CaptionEditRow>().ToArray()) rows.Remove(row);
        return Task.CompletedTask;
    }
    /// <summary>
    /// Shows the plan's sentence count and removed seconds without changing the project; Sync still
    /// runs and can throw on invalid fields.
    /// </summary>
    private Task PreviewSentenceCutAsync(CancellationToken token)
    {
        CaptionCutPlan plan = SelectedSentenceCut();
        message.Text = $"将剪掉{plan.Sentences}句及对应多轨道时间段，成品缩短约{plan.RemovedSeconds:0.##}秒。后续内容向前衔接，不足一帧的碎片不保留。请先确认字幕时间准确，再点击剪掉。";
        return Task.CompletedTask;
    }
    private Task CutSentencesAsync(CancellationToken token)
    {
        ApplySentenceCut();
        return Task.CompletedTask;
    }
    private Task UndoSentenceCutAsync(CancellationToken token)
    {
        // Only cuts made since the dialog opened or since the last restore can be undone.
        if (sentenceUndo.Count == 0) throw new ArgumentException("本页没有可撤销的台词剪辑。");
        project = sentenceUndo.Pop();
        Bind();
        message.Text = "已恢复上一次台词剪辑前的画面、音频与字幕。";
        return Task.CompletedTask;
    }
    private void AnnotationSentenceChanged(object sender, SelectionChangedEventArgs e)
    {
        if (annotationSentence.SelectedItem is CaptionEditRow row) grid.SelectedItem = row;
    }
    private Task RemoveAnnotationAsync(CancellationToken token)
    {
        // With no annotation selected, the list is only refreshed.
        if (annotations.SelectedItem is CaptionEvent selected) project.Captions.Events.RemoveAll(e => e.Id == selected.Id);
        BindEvents();
        return Task.CompletedTask;
    }
    private bool IsSelectedClip(CompositionClip clip) => clip.Id == clipId;
    private void OnClosing(object? sender, CancelEventArgs args)
    {
        // While an operation runs, the close is cancelled and the operation is paused; the user
        // closes again after RunAsync saves. Closes that the dialog starts itself pass through.
        if (operation is not null && !finishingClose)
        {
            args.Cancel = true;
            operation.Cancel();
            message.Text = "正在暂停并保存编排任务，请确认结果后再关闭。";
        }
    }
    private void OnClosed(object? sender, EventArgs e)
    {
        // Cancels anything still linked to the lifetime and stops further progress updates.
        lifetime.Cancel();
        operation?.Cancel();
        updates.Dispose();
    }
    /// <summary>
    /// Runs the startup restore. async void, so every exception is caught here and shown instead of
    /// escaping.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (studioRestore is null) return;
        try { await RestoreAsync(CancellationToken.None); }
        catch (Exception exception) { MessageBox.Show(this, exception.Message, "恢复任务未完成"); }
    }
    private void FitWorkArea(object? sender, EventArgs e)
    {
        Rect area = SystemParameters.WorkArea;
        // The work area is already in device-independent units; a 24-unit margin is left, and the
        // limits are never made smaller than the minimum size.
        MaxWidth = Math.Max(MinWidth, area.Width - 24);
        MaxHeight = Math.Max(MinHeight, area.Height - 24);
        // The current size shrinks to the new limits; a window that already fits keeps its size.
        Width = Math.Min(Width, MaxWidth);
        Height = Math.Min(Height, MaxHeight);
    }
}

/*
 * Runs a modal caption-review window over a working copy of caption state, with three tabs: cue
 * text and timing, the region of burned-in captions to clean, and caption style. Cues are edited
 * in place through grid and text-box bindings, and the grid shows one page of six at a time.
 * CommitEdits flushes pending edits and drops word timing from any cue whose text or times
 * changed. Every slow step (import, export, recognition, audio preview, frame rendering) goes
 * through RunBusyAsync, which marks the dialog busy, disables editing and links cancellation to
 * the window's lifetime. The `loading` flag keeps handlers from treating values the code writes as
 * user edits. ApplyChanges decides whether the copy counts as confirmed, validates it and hands it
 * back as Result.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;

namespace VideoWorkbench;

internal sealed class V4CaptionsDialog : Window
{
    /// <summary>
    /// Cues shown per grid page; PageCount, VisibleCues and AddCue all divide by this value.
    /// </summary>
    private const int PageSize = 6;
    private readonly V4Session session;
    private readonly bool diagnostic;
    /// <summary>
    /// Optional recognizer. It receives a clone of the draft, a progress-text callback and a token,
    /// and returns a state whose cues replace the draft's. When it is null, no recognition button
    /// is built.
    /// </summary>
    private readonly Func<V4CaptionState, Action<string>, CancellationToken, Task<V4CaptionState>>? recognize;
    /// <summary>
    /// Working copy. Import and recognition replace it wholesale; otherwise grid and editor
    /// bindings change its CaptionCue objects in place.
    /// </summary>
    private V4CaptionState draft;
    private readonly TabControl tabs;
    private readonly CheckBox enabled, removeOriginal, removalConfirmed;
    private readonly PictureSelection removalSelection;
    private readonly DataGrid cues;
    private readonly TextBox completeText;
    private readonly TextBlock pageLabel, notice, recognitionHelp, previewHelp, timingHelp;
    private readonly CheckBox sourceReviewed;
    private readonly Image preview;
    private readonly MediaPlayer player = new();
    private readonly ComboBox style, font, textColor, outlineColor, accent;
    private readonly TextBox size, bottom, outlineSize;
    private readonly Button previous, next, apply, recognizeButton, audioPreview, audioStop;
    /// <summary>
    /// Maps each cue Id to its last seen "text|start|end" snapshot. A cue with no entry is only
    /// recorded, so cues that were just imported or recognized keep their word timing on the first
    /// pass.
    /// </summary>
    private readonly Dictionary<Guid, string> cueVersions = [];
    /// <summary>
    /// Cancelled when the window closes. Every busy operation's token is linked to it. It is
    /// disposed in DialogClosed, or by RunBusyAsync if an operation is still running then.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Non-null exactly while RunBusyAsync runs an action; Busy and RequireIdle read it.
    /// </summary>
    private CancellationTokenSource? operation;
    /// <summary>
    /// `loading` is true while code writes control values, so change handlers skip them. `closed`
    /// tells a still-running operation not to touch the UI and to dispose `lifetime` itself.
    /// </summary>
    private bool loading, closed;
    /// <summary>
    /// Zero-based page index. ShowPage always clamps it into 0..PageCount-1.
    /// </summary>
    private int page;
    /// <summary>
    /// Stays null unless ApplyChanges gets through validation.
    /// </summary>
    internal V4CaptionState? Result { get; private set; }
    internal V4CaptionState EditingState => draft;
    internal bool Busy => operation is not null;

    /// <summary>
    /// 字幕核对: three tabs (字幕内容, 清理原字幕, 字幕样式) over a copy of the session's captions;
    /// recognize, when given, fills the copy from the current sound. Apply returns the checked copy
    /// as Result; the session changes only through the caller.
    /// </summary>
    internal V4CaptionsDialog(V4Session session, bool diagnostic = false,
        Func<V4CaptionState, Action<string>, CancellationToken, Task<V4CaptionState>>? recognize = null)
    {
        this.session = session;
        this.diagnostic = diagnostic;
        this.recognize = recognize;
        // Cloning keeps grid edits off the session's own captions; a session without captions
        // starts from an empty state.
        draft = session.Captions?.Clone() ?? new V4CaptionState();
        Title = "字幕核对";
        Width = 1_080; Height = 760; MinWidth = 900; MinHeight = 620;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = new FontFamily("Microsoft YaHei UI");
        Background = Paint("#F3F5FC");
        enabled = new CheckBox { Content = "添加新字幕", Margin = new Thickness(0, 4, 0, 4) };
        removeOriginal = new CheckBox { Content = "清理原片烧录字幕", Margin = new Thickness(0, 4, 0, 4) };
        removalConfirmed = new CheckBox { Content = "我已核对清理范围", Margin = new Thickness(0, 4, 0, 4) };
        sourceReviewed = new CheckBox { Content = "我已按当前声音逐句核对这些字幕", Margin = new Thickness(0, 4, 0, 4) };
        removalSelection = new PictureSelection { MinHeight = 320 };
        cues = new DataGrid { AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false, HeadersVisibility = DataGridHeadersVisibility.Column, SelectionMode = DataGridSelectionMode.Single, RowHeight = 36 };
        completeText = new TextBox { AcceptsReturn = false, TextWrapping = TextWrapping.Wrap, MaxLength = 160, MinHeight = 54 };
        pageLabel = Copy("", 12, "#687794");
        notice = Copy("", 12, "#A44545");
        recognitionHelp = Copy("", 11, "#8793AC");
        previewHelp = Copy("", 11, "#8793AC");
        timingHelp = Copy("逐字高亮没有词时间时按字数估算，请试听核对。", 11, "#8793AC");
        preview = new Image { Stretch = Stretch.Uniform };
        style = new ComboBox { MinHeight = 34 };
        // If the draft's font is missing from the standard list it is appended, so PopulateStyle
        // can select it by value.
        font = new ComboBox { MinHeight = 34, ItemsSource = CoverProduction.Fonts.Contains(draft.Settings.Font) ? CoverProduction.Fonts : [.. CoverProduction.Fonts, draft.Settings.Font] };
        textColor = ColorChoice(); outlineColor = ColorChoice(); accent = ColorChoice();
        size = new TextBox { MinHeight = 34 }; bottom = new TextBox { MinHeight = 34 }; outlineSize = new TextBox { MinHeight = 34 };
        ConfigureCueColumns();
        // The buttons come back through out parameters because readonly fields can only be
        // assigned in the constructor.
        var content = BuildContentPage(out var recognition, out var previousPage, out var nextPage, out var audioPreviewButton, out var audioStopButton);
        // `recognition` is null when no recognizer was given; Populate checks recognizeButton for
        // null before using it.
        recognizeButton = recognition!; previous = previousPage; next = nextPage; audioPreview = audioPreviewButton; audioStop = audioStopButton;
        tabs = new TabControl();
        tabs.Items.Add(new TabItem { Header = "字幕内容", Content = content });
        tabs.Items.Add(new TabItem { Header = "清理原字幕", Content = BuildRemovalPage() });
        tabs.Items.Add(new TabItem { Header = "字幕样式", Content = BuildStylePage() });
        // `apply` must exist before Populate and ShowPage run below, because both update its
        // label.
        apply = Command("确认字幕并继续", ApplyChanges, true);
        var close = Command("关闭", Close);
        var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        buttons.Children.Add(close); buttons.Children.Add(apply);
        var footer = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        // In a DockPanel the docked children go in first and the last child fills the rest. Here
        // the buttons sit at the right and notice takes the remaining footer width.
        DockPanel.SetDock(buttons, Dock.Right);
        footer.Children.Add(buttons);
        footer.Children.Add(notice);
        var root = new DockPanel { Margin = new Thickness(18) };
        // The footer is docked to the bottom, so the tab control added after it fills the window.
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        root.Children.Add(tabs);
        Content = root;
        // Handlers are attached before Populate, which sets `loading` so its own writes to these
        // controls are ignored.
        enabled.Checked += EnabledChecked; enabled.Unchecked += EnabledUnchecked;
        removeOriginal.Checked += RemoveOriginalChecked; removeOriginal.Unchecked += RemoveOriginalUnchecked;
        removalConfirmed.Checked += RemovalConfirmedChecked; removalConfirmed.Unchecked += RemovalConfirmedUnchecked;
        removalSelection.SelectionChanged += RemovalBoxChanged;
        cues.SelectionChanged += CueSelectionChanged;
        cues.CellEditEnding += CueCellEditEnding;
        completeText.TextChanged += CompleteTextChanged;
        sourceReviewed.Checked += SourceReviewedChecked; sourceReviewed.Unchecked += SourceReviewedUnchecked;
        style.SelectionChanged += StyleSelectionChanged;
        font.SelectionChanged += FontSelectionChanged;
        size.TextChanged += StyleTextChanged; bottom.TextChanged += StyleTextChanged; outlineSize.TextChanged += StyleTextChanged;
        // Typing in an editable ComboBox raises TextBoxBase.TextChanged from its inner
        // PART_EditableTextBox. That event bubbles, so registering it on each combo catches color
        // edits.
        foreach (var color in new[] { textColor, outlineColor, accent }) color.AddHandler(System.Windows.Controls.Primitives.TextBoxBase.TextChangedEvent, new TextChangedEventHandler(StyleColorTextChanged));
        tabs.SelectionChanged += TabSelectionChanged;
        Closing += DialogClosing;
        Closed += DialogClosed;
        SourceInitialized += DialogSourceInitialized;
        // Populate fills checkboxes and style fields. ShowPage then binds the first page and,
        // through CommitEdits, records every cue's baseline version.
        Populate();
        ShowPage(0);
    }

    private FrameworkElement BuildContentPage(out Button? recognition, out Button previousPage, out Button nextPage,
        out Button audioPreviewButton, out Button audioStopButton)
    {
        var page = new DockPanel { Margin = new Thickness(18) };
        var top = new StackPanel();
        top.Children.Add(enabled);
        var actions = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        // The recognition button exists only when a recognizer was supplied.
        recognition = recognize is null ? null : AsyncCommand("识别字幕", RecognizeAsync);
        if (recognition is not null) actions.Children.Add(recognition);
        actions.Children.Add(AsyncCommand("导入 SRT / VTT", PickImportAsync));
        actions.Children.Add(AsyncCommand("导出 SRT", PickExportAsync));
        actions.Children.Add(Command("添加一句", AddCue));
        actions.Children.Add(Command("删除所选句", RemoveSelectedCue));
        top.Children.Add(actions);
        top.Children.Add(recognitionHelp);
        top.Children.Add(sourceReviewed);
        AutomationProperties.SetName(sourceReviewed, "按当前声音核对字幕");
        DockPanel.SetDock(top, Dock.Top);
        page.Children.Add(top);
        var editor = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        editor.Children.Add(Copy("所选字幕完整文字 · 每句最多 160 字", 11, "#8793AC"));
        editor.Children.Add(completeText);
        var lowerRow = new DockPanel();
        var audioActions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        audioPreviewButton = AsyncCommand("试听当前句", PreviewSelectedAudioAsync);
        // Stopping playback bypasses the busy guard so it works at any time.
        audioStopButton = Command("停止试听", () => player.Stop());
        audioActions.Children.Add(audioPreviewButton);
        audioActions.Children.Add(audioStopButton);
        DockPanel.SetDock(audioActions, Dock.Left);
        lowerRow.Children.Add(audioActions);
        var pager = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        // `this.page` is needed because the local `page` panel shadows the field.
        previousPage = Command("上一页", () => ShowPage(this.page - 1));
        nextPage = Command("下一页", () => ShowPage(this.page + 1));
        pager.Children.Add(previousPage);
        pager.Children.Add(pageLabel);
        pager.Children.Add(nextPage);
        lowerRow.Children.Add(pager);
        editor.Children.Add(lowerRow);
        // The editor is docked to the bottom before the grid is added, so the grid fills the
        // middle.
        DockPanel.SetDock(editor, Dock.Bottom);
        page.Children.Add(editor);
        // With at most six 36-pixel rows per page, scrolling is turned off and paging is the only
        // way to move. Turning virtualization off keeps every row of the page realized.
        ScrollViewer.SetVerticalScrollBarVisibility(cues, ScrollBarVisibility.Disabled);
        ScrollViewer.SetHorizontalScrollBarVisibility(cues, ScrollBarVisibility.Disabled);
        VirtualizingPanel.SetIsVirtualizing(cues, false);
        AutomationProperties.SetName(cues, "字幕分页列表");
        AutomationProperties.SetName(completeText, "所选字幕完整文字");
        page.Children.Add(cues);
        return page;
    }

    private FrameworkElement BuildRemovalPage()
    {
        var page = new DockPanel { Margin = new Thickness(18) };
        var help = new StackPanel();
        help.Children.Add(removeOriginal);
        help.Children.Add(Copy("关闭“添加新字幕”不会移除原片烧录字幕。需要清理时，在真实原片画面上框选字幕所在区域。", 12, "#7E8BA5"));
        help.Children.Add(Copy("典名 AI 会在开始处理时修复该区域，可能产生费用；这里仅取帧与确认范围，不提交云端清理。范围可能覆盖人物或细节，请仔细核对。", 11, "#8B96AE"));
        // Re-renders the current frame for framing. The same load also runs when the removal tab
        // is selected.
        help.Children.Add(AsyncCommand("刷新原片画面", LoadRemovalFrameAsync));
        DockPanel.SetDock(help, Dock.Top);
        page.Children.Add(help);
        var bottom = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        bottom.Children.Add(removalConfirmed);
        DockPanel.SetDock(bottom, Dock.Bottom);
        page.Children.Add(bottom);
        // Added last, so the selection surface fills the space between the help text and the
        // confirmation box.
        page.Children.Add(new Border
        {
            Child = removalSelection,
            Background = Paint("#19243D"),
            CornerRadius = new CornerRadius(12),
            ClipToBounds = true,
        });
        return page;
    }

    private FrameworkElement BuildStylePage()
    {
        var grid = new Grid { Margin = new Thickness(18) };
        // Layout is a fixed 268-pixel control column, an 18-pixel gutter and a star column for the
        // preview image.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(268) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        var controls = new StackPanel();
        // These ids must cover every Style value the draft can hold: PopulateStyle selects with
        // First, which throws when no id matches.
        style.ItemsSource = new[]
        {
            new StyleChoice("clean", "简洁字幕"), new StyleChoice("karaoke", "逐字高亮"),
            new StyleChoice("speaker", "角色标识"), new StyleChoice("banner", "横条字幕"),
        };
        Field(controls, "字幕样式", style);
        Field(controls, "字体", font);
        var grid1 = new UniformGrid { Columns = 2 };
        // The ranges in these labels are not enforced here; SyncStyle only checks that the text
        // parses as a number.
        Field(grid1, "字号 24–100", size);
        Field(grid1, "底部距离 20–800", bottom);
        controls.Children.Add(grid1);
        var grid2 = new UniformGrid { Columns = 2 };
        Field(grid2, "文字颜色", textColor);
        Field(grid2, "描边颜色", outlineColor);
        controls.Children.Add(grid2);
        var grid3 = new UniformGrid { Columns = 2 };
        Field(grid3, "描边 0–10", outlineSize);
        Field(grid3, "高亮颜色", accent);
        controls.Children.Add(grid3);
        controls.Children.Add(timingHelp);
        controls.Children.Add(AsyncCommand("更新真实画面预览", RenderPreviewAsync));
        grid.Children.Add(controls);
        var previewPanel = new DockPanel();
        previewHelp.Text = "使用当前素材实际渲染一帧，字幕内容和样式以这份任务为准。";
        DockPanel.SetDock(previewHelp, Dock.Bottom);
        previewPanel.Children.Add(previewHelp);
        previewPanel.Children.Add(new Border
        {
            Child = preview,
            Background = Paint("#1A253F"),
            CornerRadius = new CornerRadius(12),
            ClipToBounds = true,
        });
        Grid.SetColumn(previewPanel, 2);
        grid.Children.Add(previewPanel);
        return grid;
    }

    private void ConfigureCueColumns()
    {
        // The "0.###" format shows up to three decimals. TwoWay with PropertyChanged writes each
        // keystroke to the cue. ValidatesOnExceptions turns unparsable input into a validation
        // error, which leaves the cell unable to commit in CommitEdits.
        cues.Columns.Add(new DataGridTextColumn
        {
            Header = "开始秒",
            Width = new DataGridLength(80),
            Binding = new Binding(nameof(CaptionCue.Start))
                { Mode = BindingMode.TwoWay, StringFormat = "0.###", UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged, ValidatesOnExceptions = true },
        });
        cues.Columns.Add(new DataGridTextColumn
        {
            Header = "结束秒",
            Width = new DataGridLength(80),
            Binding = new Binding(nameof(CaptionCue.End))
                { Mode = BindingMode.TwoWay, StringFormat = "0.###", UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged, ValidatesOnExceptions = true },
        });
        // The text column takes whatever width the three fixed columns leave.
        cues.Columns.Add(new DataGridTextColumn
        {
            Header = "字幕文字 · 双击编辑",
            Width = new DataGridLength(1, DataGridLengthUnitType.Star),
            Binding = new Binding(nameof(CaptionCue.Text))
                { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged },
        });
        cues.Columns.Add(new DataGridTextColumn
        {
            Header = "角色（可选）",
            Width = new DataGridLength(120),
            Binding = new Binding(nameof(CaptionCue.Speaker))
                { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged },
        });
    }

    internal int PageIndex => page;
    /// <summary>
    /// Ceiling division with a floor of one page: 13 cues give (13+5)/6 = 3 pages, and 0 cues give
    /// 0, raised to 1.
    /// </summary>
    internal int PageCount => Math.Max(1, (draft.Settings.Cues.Count + PageSize - 1) / PageSize);
    /// <summary>
    /// A snapshot array of the same cue objects. Edits reach the draft, but added or removed cues
    /// appear only after ShowPage rebinds. Page 2 skips 12 cues and shows cues 13 to 18.
    /// </summary>
    internal IReadOnlyList<CaptionCue> VisibleCues =>
        draft.Settings.Cues.Skip(page * PageSize).Take(PageSize).ToArray();
    /// <summary>
    /// Task of the last action started from an async button or the removal tab, exposed so it can
    /// be awaited.
    /// </summary>
    internal Task? Completion { get; private set; }
    /// <summary>
    /// Set only after a preview frame has been written successfully.
    /// </summary>
    internal string? LastPreviewPath { get; private set; }
    /// <summary>
    /// Set only after a segment passes its duration check.
    /// </summary>
    internal string? LastAudioPreviewPath { get; private set; }

    internal void ShowPage(int index)
    {
        // Pending cell edits are committed before ItemsSource is swapped, so a half-typed value
        // still reaches its cue.
        RequireIdle(); CommitEdits();
        // Clamping turns -1 into 0 and an index past the end into the last page, e.g. after the
        // last cue on the final page is removed.
        page = Math.Clamp(index, 0, PageCount - 1);
        loading = true;
        try
        {
            // The binding is dropped before the box is blanked, so the empty text is not written
            // into the previously selected cue.
            BindingOperations.ClearBinding(completeText, TextBox.TextProperty);
            completeText.Text = "";
            cues.ItemsSource = VisibleCues;
            cues.SelectedIndex = VisibleCues.Count > 0 ? 0 : -1;
            pageLabel.Text = $"  {page + 1} / {PageCount} 页 · {draft.Settings.Cues.Count} 句  ";
            previous.IsEnabled = page > 0;
            next.IsEnabled = page + 1 < PageCount;
        }
        finally { loading = false; }
        // Runs after `loading` is cleared and attaches the editor to whatever row the selection
        // ended on.
        BindSelectedCue();
        UpdateApplyLabel();
    }

    internal void AddCue()
    {
        RequireIdle(); CommitEdits();
        // Hard cap of 1500 cues per task.
        if (draft.Settings.Cues.Count >= 1500)
            throw new IOException("每个任务最多 1500 条字幕，请先整理现有内容。");
        var duration = session.Original.Project.Duration;
        // Walks the cues in start order, looking for the first gap of at least 0.1 s. `cursor` is
        // the latest end seen so far, so overlapping cues do not shrink it. For cues 0–3, 3.05–5
        // and 8–9, the 0.05 s gap is skipped and the cue at 8 gives the slot 5 to min(8, 7) = 7.
        double cursor = 0, end = 0;
        foreach (var existing in draft.Settings.Cues.OrderBy(cue => cue.Start))
        {
            if (!double.IsFinite(existing.Start) || !double.IsFinite(existing.End))
                throw new IOException("请先修正现有字幕的起止时间。");
            if (existing.Start - cursor >= .1)
            {
                end = Math.Min(existing.Start, cursor + 2);
                break;
            }
            cursor = Math.Max(cursor, existing.End);
        }
        // If no inner gap was found, the new cue goes after the last end when at least 0.1 s of
        // the video remains: last end 58.5 in a 60 s video gives 58.5–60.
        if (end <= cursor && duration - cursor >= .1) end = Math.Min(duration, cursor + 2);
        // A slot shorter than 0.034 s is refused, the same minimum length
        // PreviewSelectedAudioAsync requires. This also catches the case where no room remains and
        // `end` is still 0.
        if (end - cursor < 0.034)
            throw new IOException("没有可用的字幕时间，请先缩短或调整现有字幕，再添加新句。");
        var cue = new CaptionCue { Start = cursor, End = end, Text = "请填写字幕文字", TimingSource = "provided" };
        draft.Settings.Cues.Add(cue);
        // `loading` wraps the checkbox write so ChangeEnabled does not run; the draft is already
        // set directly.
        draft.Enabled = true; draft.Confirmed = false; loading = true;
        enabled.IsChecked = true; loading = false;
        // Cues are appended to the list, not inserted by time, so the new cue is on the last page.
        // After ShowPage selects the first row, the new cue is selected explicitly.
        ShowPage((draft.Settings.Cues.Count - 1) / PageSize);
        cues.SelectedItem = cue;
    }

    internal void RemoveSelectedCue()
    {
        RequireIdle(); CommitEdits();
        if (cues.SelectedItem is not CaptionCue cue)
            throw new IOException("请先选中需要删除的一句字幕。");
        draft.Settings.Cues.Remove(cue);
        // Events refer to cues by Id, so the removed cue's events and version entry go with it.
        draft.Settings.Events.RemoveAll(item => item.CueId == cue.Id);
        cueVersions.Remove(cue.Id);
        draft.Confirmed = false;
        // Rebinding the same page refreshes the snapshot and clamps back a page if this one is now
        // empty.
        ShowPage(page);
    }

    internal async Task ImportAsync(string path)
    {
        // SyncStyle runs first so bad style numbers fail before the file is read, and the clone
        // below carries the current style.
        RequireIdle(); CommitEdits(); SyncStyle();
        const long SubtitleFileLimit = 1_000_000;
        // Checked outside RunBusyAsync, so a missing or oversized file throws straight to the
        // caller. FileInfo.Length throws for a missing file.
        if (new FileInfo(path).Length > SubtitleFileLimit)
            throw new IOException("字幕文件超过 1MB，请先拆分。");
        bool loaded = false;
        await RunBusyAsync("导入字幕", async token =>
        {
            var text = await File.ReadAllTextAsync(path, token);
            // double.MaxValue is passed here; ValidateForStorage below is the call that receives
            // the real project duration.
            var parsed = CaptionRenderer.Import(text, double.MaxValue);
            // Counts raw timing lines (optional hours, mm:ss, comma or dot, milliseconds, then an
            // arrow). If the parser returned a different number of cues, e.g. 9 cues for 10 timing
            // lines, the import is refused and the draft is left as it was.
            var timingRows = Regex.Matches(text,
                @"(?m)^\s*(?:\d{1,2}:)?\d{2}:\d{2}[,.]\d{3}\s*-->.*$").Count;
            if (parsed.Count != timingRows)
                throw new IOException("有字幕时间过短或格式无法完整读取，未替换当前内容。请检查文件后重新导入。");
            // The new state is built on a clone and assigned only after validation and the
            // cancellation check, so any failure keeps the old draft.
            var next = draft.Clone();
            next.Settings.Cues = parsed;
            next.Settings.Events.Clear();
            next.Enabled = true;
            next.Confirmed = false;
            // An empty fingerprint makes SourceHasChanged false, so imported cues are not flagged
            // as belonging to older sound until they are confirmed again.
            next.SourceFingerprint = "";
            next.RecognitionSource = session.EnableVoice ? "current" : "original";
            next.RecognitionPending = false;
            next.ValidateForStorage(session.Original.Project.Duration, session.OriginalHash);
            token.ThrowIfCancellationRequested();
            draft = next;
            // Clearing cueVersions makes the next InvalidateChangedCues record the imported cues
            // as a baseline instead of treating them as edited.
            sourceReviewed.IsChecked = false;
            cueVersions.Clear();
            // The awaits resume on the dispatcher thread, so the controls can be refreshed from
            // inside the action.
            Populate();
            loaded = true;
            notice.Text = "字幕已完整导入，请按当前声音逐句核对文字和时间，再点击确认。";
        });
        // ShowPage calls RequireIdle, so it can only run after RunBusyAsync has cleared
        // `operation`. The flag is needed because RunBusyAsync reports failures instead of
        // throwing them.
        if (loaded) ShowPage(0);
    }

    internal async Task ExportAsync(string path)
    {
        RequireIdle(); CommitEdits(); SyncStyle();
        // The project is built before going busy, so its validation errors reach the caller
        // directly.
        var project = PreviewProject();
        await RunBusyAsync("保存字幕文件", async token =>
        {
            // UTF8Encoding(true) writes a byte-order mark at the start of the file.
            await File.WriteAllTextAsync(
                path, CaptionRenderer.Srt(project), new UTF8Encoding(true), token);
            notice.Text = "SRT 字幕已保存。";
        });
    }

    private async Task PickImportAsync()
    {
        RequireIdle();
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = "导入字幕", Filter = "字幕|*.srt;*.vtt" };
        if (dialog.ShowDialog(this) != true) return;
        // A replacement warning is shown only when there are cues to lose.
        if (draft.Settings.Cues.Count > 0 &&
            MessageBox.Show(this, "导入会替换当前窗口中的字幕句子，样式仍保留。是否继续？", "导入字幕",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        await ImportAsync(dialog.FileName);
    }

    private async Task PickExportAsync()
    {
        RequireIdle();
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "导出字幕",
            Filter = "SRT 字幕|*.srt",
            FileName = session.Name + ".srt",
        };
        if (dialog.ShowDialog(this) == true) await ExportAsync(dialog.FileName);
    }

    private async Task RecognizeAsync()
    {
        RequireIdle(); CommitEdits(); SyncStyle();
        // CanRequestRecognition needs audible current sound and a duration of at most 500 s.
        if (recognize is null || !CanRequestRecognition())
            throw new IOException("自动识别需要已准备的声音，且当前视频不超过 500 秒；也可导入 SRT / VTT 或手动添加字幕。");
        var replaceNote = draft.Settings.Cues.Count > 0
            ? $"重新识别会替换当前 {draft.Settings.Cues.Count} 句字幕，请先确认已保存需要保留的人工文字。识别结果会保存，关闭后仍可继续核对。是否开始？"
            : "识别字幕可能产生服务费用。识别结果会保存，关闭后仍可继续核对。是否开始？";
        // Diagnostic mode skips the confirmation box.
        if (!diagnostic && MessageBox.Show(this, replaceNote, "识别字幕", MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        await RunBusyAsync("识别字幕", async token =>
        {
            // `previous` is captured before the await and the recognizer gets a separate clone, so
            // nothing it does can change `previous`. Progress text is marshalled to the UI with
            // BeginInvoke, whatever thread reports it.
            var previous = draft.Clone();
            var next = await recognize(previous.Clone(), value => Dispatcher.BeginInvoke(() => notice.Text = value), token);
            token.ThrowIfCancellationRequested();
            // Runtime options may move while provider I/O is in flight; keep recognized text and timing,
            // but always retain the manual visibility/style/removal choices captured with this request.
            var settings = previous.Settings.Clone();
            // Cues are deep-cloned into the kept settings. Events point at cues by Id, so they are
            // cleared along with the old cues.
            settings.Cues = next.Settings.Cues.Select(cue => cue.Clone()).ToList();
            settings.Events.Clear();
            // Fields other than settings and removal choices, such as fingerprint and source, come
            // from the recognizer's result.
            draft = next.Clone();
            draft.Settings = settings;
            draft.RemoveOriginal = previous.RemoveOriginal;
            draft.RemovalConfirmed = previous.RemovalConfirmed;
            draft.RemovalBox = previous.RemovalBox.ToArray();
            draft.Enabled = true;
            draft.Confirmed = false;
            sourceReviewed.IsChecked = false;
            cueVersions.Clear();
            Populate();
            notice.Text = "识别结果已保留，人工样式和清理范围不变。请逐句核对后确认。";
        });
        // Runs whether recognition succeeded, failed or was paused, because RunBusyAsync swallows
        // those outcomes; at worst it redraws the current page.
        ShowPage(0);
    }

    internal async Task PreviewSelectedAudioAsync()
    {
        RequireIdle(); CommitEdits();
        if (!HasCurrentAudio())
            throw new IOException("当前任务没有已准备的声音，不能试听这句字幕。");
        if (cues.SelectedItem is not CaptionCue cue)
            throw new IOException("请先选中需要试听的一句字幕。");
        // The cue must be finite, start at or after 0, last at least 0.034 s and end within the
        // original duration plus a 1 ms tolerance.
        if (!double.IsFinite(cue.Start) || !double.IsFinite(cue.End)
                || cue.Start < 0 || cue.End - cue.Start < .034
                || cue.End > session.Original.Project.Duration + 0.001)
            throw new IOException("请先修正这句字幕的起止时间，再试听。");
        await RunBusyAsync("准备当前句声音", async token =>
        {
            var current = session.Current;
            // Every library file is probed again and compared with its stored info; any difference
            // stops the preview.
            foreach (var info in current.Library)
                if (await new Transcoder().ProbeAsync(info.Path, token) != info)
                    throw new IOException("当前声音素材已经变化，请先重新检查任务。");
            // A snapshot is used so clearing AudioRole below does not touch the session's project.
            var projectSnapshot = current.Project.Clone();
            // The folder name is a hash of the caption fingerprint, tracks and duration. The same
            // inputs reuse the cached recognition audio and segments.
            var fingerprint = DubbingProject.Hash(JsonSerializer.Serialize(
                new { V = V4Captions.Fingerprint(session), projectSnapshot.Tracks, projectSnapshot.Duration },
                JsonStore.Options));
            var folder = Path.Combine(session.Folder, "字幕声音核对", fingerprint);
            Directory.CreateDirectory(folder);
            var audio = Path.Combine(folder, "识别输入.mp3");
            // The cached mp3 is reused if present. Otherwise the path returned by
            // RecognitionAudioAsync replaces `audio`.
            if (!File.Exists(audio))
            {
                foreach (var track in projectSnapshot.Tracks) track.AudioRole = "";
                audio = await DubbingProduction.RecognitionAudioAsync(new DubbingProject
                {
                    Original = projectSnapshot,
                    Folder = folder,
                }, token);
            }
            // Segment names hash the N-formatted times, e.g. "1.5|3.25", and keep 16 characters,
            // so the same span reuses its file.
            var segment = Path.Combine(folder,
                "句段_" + DubbingProject.Hash(N(cue.Start) + "|" + N(cue.End))[..16] + ".wav");
            if (!File.Exists(segment))
            {
                // ffmpeg writes to a partial file that must probe cleanly before it is moved into
                // place. The finally removes leftovers on failure or cancellation.
                var temporary = segment + ".partial.wav";
                try
                {
                    // -ss and -t come after -i, so ffmpeg trims the decoded input. The output is
                    // the first audio stream as 16 kHz mono 16-bit PCM.
                    await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, ["-v", "error", "-nostdin", "-y",
                        "-i", audio, "-ss", N(cue.Start), "-t", N(cue.End - cue.Start), "-map", "0:a:0",
                        "-ar", "16000", "-ac", "1", "-c:a", "pcm_s16le", temporary], folder, token);
                    await new Transcoder().ProbeAsync(temporary, token);
                    token.ThrowIfCancellationRequested();
                    File.Move(temporary, segment, true);
                }
                finally { if (File.Exists(temporary)) File.Delete(temporary); }
            }
            var probed = await new Transcoder().ProbeAsync(segment, token);
            // The segment must have exactly one audio track and lie within 80 ms of the cue
            // length: a 1.5–3.25 cue expects 1.75 s and accepts 1.67 to 1.83.
            if (probed.AudioTracks != 1 || Math.Abs(probed.Duration - (cue.End - cue.Start)) > 0.080)
                throw new IOException("试听句段时长不一致，请保留任务后检查声音素材。");
            token.ThrowIfCancellationRequested();
            LastAudioPreviewPath = segment;
            // Diagnostic mode only produces the file and does not play it.
            if (!diagnostic)
            {
                // MediaPlayer is given an absolute file Uri.
                player.Open(new Uri(Path.GetFullPath(segment)));
                player.Play();
            }
            notice.Text = diagnostic ? "当前声音句段已生成，可检查 WAV 文件。"
                : "正在试听当前任务的这句声音，请核对字幕时间和内容。";
        });
    }

    internal async Task RenderPreviewAsync()
    {
        RequireIdle(); CommitEdits(); SyncStyle();
        await RunBusyAsync("渲染字幕预览", async token =>
        {
            var project = PreviewProject();
            // Uses the selected cue, or the draft's first cue when nothing is selected.
            var cue = cues.SelectedItem as CaptionCue ?? draft.Settings.Cues.FirstOrDefault();
            // Midpoint of the cue, clamped to 0..duration−0.04. A 10–12 cue in an 11 s video gives
            // 11, clamped to 10.96.
            var seconds = cue is null ? 0 : (cue.Start + cue.End) / 2;
            seconds = Math.Clamp(seconds, 0, Math.Max(0, project.Duration - .04));
            // Each render writes to a new folder, so earlier preview files are left untouched.
            var folder = Path.Combine(session.Folder, "字幕预览", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var file = Path.Combine(folder, "字幕画面.png");
            await CompositionRenderer.RenderStillAsync(project, PreviewPlan(), file, seconds, token);
            token.ThrowIfCancellationRequested();
            LastPreviewPath = file;
            preview.Source = CreatorControls.Picture(file);
            previewHelp.Text = draft.RemoveOriginal
                ? "这是当前素材的真实字幕预览；尚未提交云端原字幕清理。"
                : "当前素材真实渲染 · 字幕位置、颜色与样式已应用。";
            notice.Text = "字幕预览已更新，原素材保持不变。";
        });
    }

    private async Task LoadRemovalFrameAsync()
    {
        // Returns quietly instead of throwing, because tab switches also call it.
        if (Busy) return;
        await RunBusyAsync("读取原片画面", async token =>
        {
            var project = session.Current.Project.Clone();
            // The new captions are hidden on this clone, so the frame shows only what is burned
            // into the source.
            project.Captions.Visible = false;
            var folder = Path.Combine(session.Folder, "原字幕框选", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var file = Path.Combine(folder, "原片画面.png");
            var cue = cues.SelectedItem as CaptionCue;
            var seconds = Math.Clamp(cue is null ? 0 : (cue.Start + cue.End) / 2, 0,
                Math.Max(0, project.Duration - .04));
            await CompositionRenderer.RenderStillAsync(project, PreviewPlan(), file, seconds, token);
            token.ThrowIfCancellationRequested();
            // The saved box is restored onto the surface before the new frame is shown.
            removalSelection.Box = draft.RemovalBox.ToArray();
            removalSelection.Show(file);
            notice.Text = "原片帧已显示，框选范围不会自动提交云端。";
        });
    }

    internal void ApplyChanges()
    {
        RequireIdle(); CommitEdits(); SyncStyle();
        var next = draft.Clone();
        // Checkbox states are read directly, so the Result matches what the user sees.
        next.Enabled = enabled.IsChecked == true;
        next.RemoveOriginal = removeOriginal.IsChecked == true;
        next.RemovalConfirmed = removalConfirmed.IsChecked == true;
        next.RemovalBox = removalSelection.Box.ToArray();
        // The same condition that UpdateApplyLabel uses, so the button label shows in advance
        // whether applying confirms or only saves.
        next.Confirmed = next.Enabled && next.Settings.Cues.Count > 0 && V4Captions.CanRecognize(session)
            && (!SourceHasChanged() || sourceReviewed.IsChecked == true);
        // Confirmed states are stamped with the current fingerprint and use the stricter Validate;
        // others only get ValidateForStorage.
        if (next.Confirmed)
        {
            next.SourceFingerprint = V4Captions.Fingerprint(session);
            next.RecognitionSource = session.EnableVoice ? "current" : "original";
            next.Validate(session.Original.Project.Duration, session.OriginalHash);
        }
        else next.ValidateForStorage(session.Original.Project.Duration, session.OriginalHash);
        // A throw here leaves Result unset and the dialog open; Command shows the message in the
        // notice line.
        if (next.RemoveOriginal && !next.RemovalConfirmed)
            throw new IOException("请在“清理原字幕”中框选区域并勾选确认，或关闭原字幕清理。");
        Result = next;
        // Setting DialogResult closes a window opened with ShowDialog.
        DialogResult = true;
    }

    private CompositionProject PreviewProject()
    {
        var project = session.Current.Project.Clone();
        // The current project carries the draft's captions. Visibility follows Enabled, overriding
        // the true value SyncStyle writes.
        project.Captions = draft.Settings.Clone();
        project.Captions.Visible = draft.Enabled;
        project.Validate(false);
        return project;
    }

    private TranscodePlan PreviewPlan()
    {
        // First throws if the current project has no video clip.
        var source = session.Current.Project.Clips.First(clip => clip.Info.Kind == MediaKind.Video).Info;
        int Even(double value) => Math.Max(2, (int)Math.Round(value / 2) * 2);
        // The longer side is scaled down to at most 1280 and never scaled up. Even rounds to an
        // even value of at least 2: 1920×1080 becomes 1280×720, and width 853 at scale 1 rounds
        // 426.5 to 426, giving 852.
        double scale = Math.Min(1, 1280.0 / Math.Max(source.Width, source.Height));
        return new TranscodePlan(Even(source.Width * scale), Even(source.Height * scale), "25", 6, 0);
    }

    private async Task RunBusyAsync(string title, Func<CancellationToken, Task> action)
    {
        RequireIdle();
        // The token is cancelled either by the progress session's cancel action or by `lifetime`
        // when the window closes.
        var cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        try
        {
            operation = cancellation;
            // Editing and apply stay disabled for the whole action, and any playback is stopped.
            tabs.IsEnabled = false; apply.IsEnabled = false;
            player.Stop();
            using var progress = OperationProgressSession.Start(this, title, cancellation.Cancel);
            try
            {
                progress.Report(title, null, null, null);
                await action(cancellation.Token);
                progress.Complete("当前操作已完成，字幕和设置仍可继续核对。");
            }
            catch (OperationCanceledException)
            {
                progress.Paused("已暂停，已保存的识别结果保留。");
                if (!closed) notice.Text = "已暂停，当前字幕编辑仍保留。";
            }
            catch (Exception failure)
            {
                progress.Fail(failure);
                if (!closed) notice.Text = StudioUserText.Reason(failure);
            }
            finally
            {
                // `operation` is cleared before callers continue, so ShowPage after the await
                // passes RequireIdle. If the window closed meanwhile, DialogClosed skipped
                // disposing `lifetime`, so it is disposed here.
                operation = null;
                if (closed) lifetime.Dispose();
                else { tabs.IsEnabled = true; apply.IsEnabled = true; }
            }
        }
        finally { cancellation.Dispose(); }
    }

    private void Populate()
    {
        // `loading` keeps these checkbox writes from running ChangeEnabled or ChangeRemoval.
        loading = true;
        try
        {
            enabled.IsChecked = draft.Enabled;
            removeOriginal.IsChecked = draft.RemoveOriginal;
            removalConfirmed.IsChecked = draft.RemovalConfirmed;
            removalSelection.Box = draft.RemovalBox.ToArray();
            PopulateStyle();
        }
        finally { loading = false; }
        if (recognizeButton is not null)
            recognizeButton.Visibility = CanRequestRecognition() ? Visibility.Visible : Visibility.Collapsed;
        audioPreview.Visibility = HasCurrentAudio() ? Visibility.Visible : Visibility.Collapsed;
        audioStop.Visibility = audioPreview.Visibility;
        sourceReviewed.Visibility = SourceHasChanged() ? Visibility.Visible : Visibility.Collapsed;
        // The first matching case wins: voice still pending, no audible sound, over 500 s, then
        // the normal review hint.
        var help = session.EnableVoice && !V4Captions.CanRecognize(session)
                ? "开始处理后先生成新配音，再自动进入字幕核对。"
            : !HasCurrentAudio() ? "当前素材没有可试听或识别的声音。可导入 SRT / VTT 或手动添加字幕。"
            : session.Current.Project.Duration > 500
                ? "自动识别支持 500 秒以内的视频；当前可导入 SRT / VTT 或手动添加字幕，并试听核对。"
            : "请逐句核对文字与时间，再点击“确认字幕并继续”。识别结果会保存，关闭后仍可继续核对。";
        // When the sound changed since the last confirmation, a warning is prefixed and shown in a
        // warmer color.
        recognitionHelp.Text = SourceHasChanged()
            ? "当前声音已改变：旧字幕完整保留。请重新识别，或按当前声音逐句核对后勾选确认，才能采用这些时间。 " + help
            : help;
        recognitionHelp.Foreground = Paint(SourceHasChanged() ? "#97593D" : "#8793AC");
        UpdateApplyLabel();
    }

    private void PopulateStyle()
    {
        // The previous value is restored rather than cleared, because Populate calls this while
        // already loading.
        var previousLoading = loading;
        loading = true;
        try
        {
            // First throws if the draft's Style is not one of the four choices.
            style.SelectedItem = ((IEnumerable<StyleChoice>)style.ItemsSource)
                .First(item => item.Id == draft.Settings.Style);
            font.SelectedItem = draft.Settings.Font;
            size.Text = N(draft.Settings.Size);
            bottom.Text = N(draft.Settings.Bottom);
            outlineSize.Text = N(draft.Settings.OutlineSize);
            textColor.Text = draft.Settings.TextColor;
            outlineColor.Text = draft.Settings.OutlineColor;
            accent.Text = draft.Settings.Accent;
            timingHelp.Visibility = draft.Settings.Style == "karaoke"
                ? Visibility.Visible : Visibility.Collapsed;
        }
        finally { loading = previousLoading; }
    }

    private void SyncStyle()
    {
        // Parsing uses the invariant culture without thousands separators, so "36.5" parses but
        // "36,5" fails. Nothing is written unless all three parse.
        if (!double.TryParse(size.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
                || !double.TryParse(bottom.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var bottomValue)
                || !double.TryParse(outlineSize.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var outline))
            throw new IOException("请填写有效的字号、底距和描边数字。");
        // The font is kept when nothing is selected.
        draft.Settings.Font = font.SelectedItem as string ?? draft.Settings.Font;
        draft.Settings.Size = value;
        draft.Settings.Bottom = bottomValue;
        draft.Settings.OutlineSize = outline;
        draft.Settings.TextColor = textColor.Text.Trim();
        draft.Settings.OutlineColor = outlineColor.Text.Trim();
        draft.Settings.Accent = accent.Text.Trim();
        // Settings stay visible; whether captions show at all is decided by Enabled, as in
        // PreviewProject.
        draft.Settings.Visible = true;
    }

    private void ChangeEnabled()
    {
        if (loading) return;
        draft.Enabled = enabled.IsChecked == true;
        UpdateApplyLabel();
    }

    private void ChangeRemoval()
    {
        if (loading) return;
        draft.RemoveOriginal = removeOriginal.IsChecked == true;
        // Turning removal off also clears the confirmation, so turning it back on needs a fresh
        // check.
        if (!draft.RemoveOriginal)
        {
            draft.RemovalConfirmed = false;
            removalConfirmed.IsChecked = false;
        }
    }

    /// <summary>
    /// True only when there are cues, a fingerprint was stamped by an earlier confirmation, and
    /// V4Captions.IsCurrent rejects the draft for this session.
    /// </summary>
    private bool SourceHasChanged() => draft.Settings.Cues.Count > 0 && draft.SourceFingerprint.Length > 0
        && V4Captions.CanRecognize(session) && !V4Captions.IsCurrent(session, draft);

    /// <summary>
    /// Needs at least one unmuted track with volume above 0 holding an unmuted clip with volume
    /// above 0 and at least one audio track.
    /// </summary>
    private bool HasCurrentAudio() =>
        V4Captions.CanRecognize(session) && session.Current.Project.Tracks.Any(track => !track.Muted
            && track.Volume > 0 && track.Clips.Any(clip => !clip.Muted && clip.Volume > 0
                && clip.Info.AudioTracks > 0));

    private bool CanRequestRecognition() =>
        HasCurrentAudio() && session.Current.Project.Duration <= 500;

    private void UpdateApplyLabel()
    {
        // Mirrors the Confirmed rule in ApplyChanges.
        string label = draft.Enabled && draft.Settings.Cues.Count > 0
            && V4Captions.CanRecognize(session)
            && (!SourceHasChanged() || sourceReviewed.IsChecked == true)
                ? "确认字幕并继续" : "保存字幕设置";
        apply.Content = label;
        AutomationProperties.SetName(apply, label);
    }

    private void StyleChanged()
    {
        if (loading) return;
        previewHelp.Text = "设置已改变，点击“更新真实画面预览”查看当前素材效果。";
    }

    private void BindSelectedCue()
    {
        // The old binding is removed first, so the editor never writes into two cues.
        BindingOperations.ClearBinding(completeText, TextBox.TextProperty);
        if (cues.SelectedItem is CaptionCue cue)
            completeText.SetBinding(TextBox.TextProperty, new Binding(nameof(CaptionCue.Text)) { Source = cue,
                Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        else completeText.Text = "";
    }

    private void CommitEdits()
    {
        // Pushes the editor's text to its cue, then commits the grid cell and its row. If the cell
        // commit fails, the row commit is skipped and the throw stops the caller before it changes
        // anything.
        BindingExpression? completeTextBinding = completeText.GetBindingExpression(TextBox.TextProperty);
        completeTextBinding?.UpdateSource();
        if (!cues.CommitEdit(DataGridEditingUnit.Cell, true) || !cues.CommitEdit(DataGridEditingUnit.Row, true))
            throw new IOException("当前字幕单元格还没有填写正确，请检查起止秒数与文字。");
        InvalidateChangedCues();
    }

    private void InvalidateChangedCues()
    {
        foreach (var cue in draft.Settings.Cues)
        {
            // A cue counts as edited when its snapshot differs, e.g. "Hello|1|2" becoming
            // "Hello|1.2|2". Its word timings are cleared, its timing is marked estimated, and
            // events whose keyword no longer occurs in the cue are dropped.
            var version = cue.Text + "|" + N(cue.Start) + "|" + N(cue.End);
            if (cueVersions.TryGetValue(cue.Id, out var old) && old != version)
            {
                cue.Words.Clear();
                cue.TimingSource = "estimated";
                draft.Settings.Events.RemoveAll(item => item.CueId == cue.Id
                    && !CaptionEvidence.HasKeyword(cue, item.Keyword, item.Occurrence));
            }
            cueVersions[cue.Id] = version;
        }
    }

    private void RequireIdle()
    {
        if (Busy) throw new IOException("当前字幕操作尚未结束，请暂停并等待保存完成。");
    }

    private Button AsyncCommand(string title, Func<Task> action)
    {
        // The base click action does nothing; the real work runs in the async handler attached
        // below.
        var button = Command(title, () => { });
        button.Click += async (_, _) =>
        {
            // Busy clicks are ignored. Failures, including those thrown by RequireIdle inside the
            // action, become notice text instead of reaching the dispatcher.
            if (Busy) return;
            Completion = action();
            try { await Completion; }
            catch (Exception failure) { notice.Text = StudioUserText.Reason(failure); }
        };
        return button;
    }

    private Button Command(string title, Action action, bool primary = false)
    {
        var button = new Button
        {
            Content = title, MinHeight = 36, Padding = new Thickness(12, 7, 12, 7), Margin = new Thickness(0, 3, 8, 3),
            Background = Paint(primary ? "#626DC5" : "#F5F7FC"),
            Foreground = Paint(primary ? "#FFFFFF" : "#65718E"), BorderBrush = Paint("#D9E1F2"),
            BorderThickness = new Thickness(1),
        };
        AutomationProperties.SetName(button, title);
        // Exceptions from synchronous actions, such as the IOException messages thrown throughout
        // this dialog, are shown through StudioUserText.Reason.
        button.Click += (_, _) =>
        {
            try { action(); }
            catch (Exception failure) { notice.Text = StudioUserText.Reason(failure); }
        };
        return button;
    }

    private static ComboBox ColorChoice()
    {
        var selector = new ComboBox
        {
            IsEditable = true, IsTextSearchEnabled = false, StaysOpenOnEdit = true, MinHeight = 34,
            MaxDropDownHeight = 240,
            Background = Paint("#F5F7FC"), Foreground = Paint("#45516D"),
            BorderBrush = Paint("#D6DBEB"), BorderThickness = new Thickness(1), FontSize = 11,
            ItemsSource = new[] { "#FFFFFF", "#111111", "#B8CAFF", "#F6D787", "#BFE8CF", "#EBC6E0" },
        };
        // Tag follows the typed text through the converter and feeds the swatch in the template.
        selector.SetBinding(FrameworkElement.TagProperty, new Binding(nameof(ComboBox.Text))
        {
            Source = selector, Converter = new ColorSwatchConverter()
        });
        // PART_EditableTextBox and PART_Popup are the part names ComboBox looks up for its edit
        // box and drop-down. MaxLength 7 fits a #RRGGBB value.
        selector.Template = (ControlTemplate)XamlReader.Parse("""
<ControlTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation" xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml" TargetType="ComboBox">
    <Grid>
        <Border x:Name="ColorShell" Background="{TemplateBinding Background}" BorderBrush="{TemplateBinding BorderBrush}" BorderThickness="{TemplateBinding BorderThickness}" CornerRadius="9">
            <Grid>
                <Grid.ColumnDefinitions><ColumnDefinition Width="26"/><ColumnDefinition Width="*"/><ColumnDefinition Width="24"/></Grid.ColumnDefinitions>
                <Border x:Name="ColorSwatch" Width="13" Height="13" Margin="8,0,3,0" Background="{TemplateBinding Tag}" BorderBrush="#B8C2D8" BorderThickness="1" CornerRadius="3" VerticalAlignment="Center"/>
                <TextBox x:Name="PART_EditableTextBox" Grid.Column="1" Style="{x:Null}" Text="{Binding Text, RelativeSource={RelativeSource TemplatedParent}, Mode=TwoWay, UpdateSourceTrigger=PropertyChanged}" IsReadOnly="{TemplateBinding IsReadOnly}" Background="Transparent" Foreground="{TemplateBinding Foreground}" BorderThickness="0" Padding="0" Margin="1,0,0,0" FontFamily="Consolas" FontSize="11" MaxLength="7" VerticalContentAlignment="Center" HorizontalScrollBarVisibility="Hidden" VerticalScrollBarVisibility="Hidden" SelectionBrush="#D8DEF7"/>
                <ToggleButton Grid.Column="2" Focusable="False" IsChecked="{Binding IsDropDownOpen, RelativeSource={RelativeSource TemplatedParent}, Mode=TwoWay}" ClickMode="Press" Background="Transparent">
                    <ToggleButton.Template><ControlTemplate TargetType="ToggleButton"><Border Background="Transparent"><Path Data="M0,0 L4,4 L8,0" Stroke="#6C7690" StrokeThickness="1.2" HorizontalAlignment="Center" VerticalAlignment="Center"/></Border></ControlTemplate></ToggleButton.Template>
                </ToggleButton>
            </Grid>
        </Border>
        <Popup x:Name="PART_Popup" Placement="Bottom" IsOpen="{TemplateBinding IsDropDownOpen}" AllowsTransparency="True" Focusable="False">
            <Border Background="#F5F7FC" BorderBrush="#D6DBEB" BorderThickness="1" CornerRadius="9" Padding="4" Margin="0,4,0,0" MinWidth="{Binding ActualWidth, RelativeSource={RelativeSource TemplatedParent}}" MaxHeight="{TemplateBinding MaxDropDownHeight}">
                <ScrollViewer CanContentScroll="True"><ItemsPresenter KeyboardNavigation.DirectionalNavigation="Contained"/></ScrollViewer>
            </Border>
        </Popup>
    </Grid>
    <ControlTemplate.Triggers>
        <Trigger Property="IsMouseOver" Value="True"><Setter TargetName="ColorShell" Property="BorderBrush" Value="#949DB6"/></Trigger>
        <Trigger Property="IsKeyboardFocusWithin" Value="True"><Setter TargetName="ColorShell" Property="BorderBrush" Value="#626DC5"/></Trigger>
        <Trigger Property="IsEnabled" Value="False"><Setter Property="Opacity" Value="0.45"/></Trigger>
    </ControlTemplate.Triggers>
</ControlTemplate>
""");
        // Each drop-down item shows its hex string beside a swatch whose Background is bound to
        // that same string.
        selector.ItemTemplate = (DataTemplate)XamlReader.Parse("""
<DataTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation">
    <DockPanel LastChildFill="True"><Border DockPanel.Dock="Left" Width="13" Height="13" Margin="0,0,8,0" Background="{Binding}" BorderBrush="#B8C2D8" BorderThickness="1" CornerRadius="3" VerticalAlignment="Center"/><TextBlock Text="{Binding}" Foreground="#45516D" FontFamily="Consolas" FontSize="11" VerticalAlignment="Center"/></DockPanel>
</DataTemplate>
""");
        return selector;
    }

    private static void Field(Panel parent, string title, System.Windows.Controls.Control input)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 4, 8, 0) };
        panel.Children.Add(Copy(title, 11, "#7D8AA5"));
        panel.Children.Add(input);
        parent.Children.Add(panel);
        // Screen readers get the visible label as the input's name.
        AutomationProperties.SetName(input, title);
    }

    /// <summary>
    /// Invariant text with up to three decimals: 1.23456 becomes "1.235" and 2 becomes "2". It
    /// feeds ffmpeg arguments, cache names and cue versions, so these do not depend on the system
    /// culture.
    /// </summary>
    private static string N(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);
    private static SolidColorBrush Paint(string color) => ProductVisuals.Brush(color);
    private static TextBlock Copy(string text, double size = 13, string color = "#45516D", bool bold = false) =>
        new() { Text = text, FontSize = size, Foreground = Paint(color),
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 3, 0, 3), LineHeight = size * 1.45 };

    private void EnabledChecked(object sender, RoutedEventArgs e) => ChangeEnabled();
    private void EnabledUnchecked(object sender, RoutedEventArgs e) => ChangeEnabled();
    private void RemoveOriginalChecked(object sender, RoutedEventArgs e) => ChangeRemoval();
    private void RemoveOriginalUnchecked(object sender, RoutedEventArgs e) => ChangeRemoval();

    private void RemovalConfirmedChecked(object sender, RoutedEventArgs e)
    {
        // Writes made during loading are ignored so Populate does not echo the draft back into
        // itself.
        if (!loading) draft.RemovalConfirmed = true;
    }

    private void RemovalConfirmedUnchecked(object sender, RoutedEventArgs e)
    {
        if (!loading) draft.RemovalConfirmed = false;
    }

    /// <summary>
    /// Any new box makes the earlier confirmation void, in both the draft and the checkbox.
    /// </summary>
    private void RemovalBoxChanged()
    {
        if (loading) return;
        draft.RemovalBox = removalSelection.Box.ToArray();
        draft.RemovalConfirmed = false;
        removalConfirmed.IsChecked = false;
        notice.Text = "清理范围已改变，请重新勾选确认。";
    }

    private void CueSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Changing rows stops playback of the previous cue and points the editor at the new row.
        player.Stop();
        BindSelectedCue();
    }

    private void CueCellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        // Deferred so it runs after the grid has finished the edit; the cue is then rechecked and
        // confirmation is cleared.
        Dispatcher.BeginInvoke(() =>
        {
            if (!loading)
            {
                InvalidateChangedCues();
                draft.Confirmed = false;
            }
        });
    }

    private void CompleteTextChanged(object sender, TextChangedEventArgs e)
    {
        // Any user edit in the full-text box clears confirmation.
        if (!loading) draft.Confirmed = false;
    }

    private void SourceReviewedChecked(object sender, RoutedEventArgs e) => UpdateApplyLabel();
    private void SourceReviewedUnchecked(object sender, RoutedEventArgs e) => UpdateApplyLabel();

    private void StyleSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The chosen id is passed to V4Captions.StyleApply on the draft, then every style field is
        // reloaded from the draft. Errors go to the notice because this is an event handler.
        if (loading || style.SelectedItem is not StyleChoice choice) return;
        try
        {
            CommitEdits();
            V4Captions.StyleApply(draft, choice.Id);
            PopulateStyle();
            StyleChanged();
        }
        catch (Exception failure) { notice.Text = StudioUserText.Reason(failure); }
    }

    private void FontSelectionChanged(object sender, SelectionChangedEventArgs e) => StyleChanged();
    private void StyleTextChanged(object sender, TextChangedEventArgs e) => StyleChanged();
    private void StyleColorTextChanged(object sender, TextChangedEventArgs e) => StyleChanged();

    private async void TabSelectionChanged(object sender, SelectionChangedEventArgs args)
    {
        // SelectionChanged bubbles up from the grid and combo boxes inside the tabs, so only the
        // tab control's own change to index 1, the removal tab, loads a frame.
        if (!ReferenceEquals(args.Source, tabs) || loading || Busy || tabs.SelectedIndex != 1) return;
        Completion = LoadRemovalFrameAsync();
        await Completion;
    }

    private void DialogClosing(object? sender, System.ComponentModel.CancelEventArgs args)
    {
        // While busy, the close is refused and the running operation is cancelled; the user closes
        // again once it stops.
        if (!Busy) return;
        args.Cancel = true;
        operation?.Cancel();
        notice.Text = "正在暂停并保留已完成的处理记录，请等待片刻再关闭。";
    }

    private void DialogClosed(object? sender, EventArgs e)
    {
        // Releases playback and cancels any operation. `lifetime` is disposed here only when idle;
        // otherwise RunBusyAsync disposes it.
        closed = true;
        player.Stop();
        player.Close();
        lifetime.Cancel();
        if (!Busy) lifetime.Dispose();
    }

    /// <summary>
    /// Applied once the window has its native handle.
    /// </summary>
    private void DialogSourceInitialized(object? sender, EventArgs e) => EditorWindowChrome.Apply(this);

    private sealed record StyleChoice(string Id, string Name)
    {
        /// <summary>
        /// The combo box shows Name while Id is what goes into the settings.
        /// </summary>
        public override string ToString() => Name;
    }

    private sealed class ColorSwatchConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only an exact #RRGGBB string gives a brush; "#FFF" or half-typed text shows as
            // transparent.
            return value is string color && Regex.IsMatch(color, "^#[0-9A-Fa-f]{6}$")
                ? Paint(color) : System.Windows.Media.Brushes.Transparent;
        }
        /// <summary>
        /// The binding is one-way in effect; DoNothing leaves the source Text unchanged.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => System.Windows.Data.Binding.DoNothing;
    }
}

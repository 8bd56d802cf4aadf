/*
 * Runs a three-page workflow inside one window. On the first page the user adds source videos and
 * gets their sentences by recognition or by imported subtitles. On the second the user ticks
 * sentences and arranges them into plans. On the third the user prepares, previews, produces and
 * exports those plans. The session, restored from the task folder, holds sources, plans and
 * recommendations. The options object holds output defaults and the ordered list of ticked
 * sentence ids, and ReadOptions rebuilds it from the controls. Long work goes through
 * RunOperationAsync, which flushes pending edits, saves, runs the action through Begin and then
 * reloads the session from disk. The holding, operating, joining and loadingResult flags block
 * re-entry through RequireWindowIdle and decide which buttons UpdateStatus enables.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace VideoWorkbench;

/// <summary>
/// 引导式选句、组合、预览与输出窗口；选句可跨视频组合，修改字幕不改变原声。
/// </summary>
internal sealed class ContentExtractDialog : UtilityDialog
{
    /// <summary>
    /// Current defaults plus the ticked sentence ids. ReadOptions replaces it only after a fully
    /// parsed clone passes Validate, so a bad field leaves the previous object in place.
    /// ReloadAsync may replace it from the restored session.
    /// </summary>
    ContentExtractOptions options;
    /// <summary>
    /// Replaced by every ReloadAsync and by the finally block of each background action. Fields
    /// such as editingSource and editingPlan point into one particular instance, so after a reload
    /// they are found again by id rather than reused.
    /// </summary>
    ContentExtractSession session = new();
    /// <summary>
    /// Pairs a stored value with a display label. ToString returns the label, so a combo box shows
    /// the label while SelectedValuePath "Value" reads and writes the stored value.
    /// </summary>
    sealed record Choice<T>(T Value, string Name) { public override string ToString() => Name; }
    /// <summary>
    /// Read-only row for the source grid. Thumbnail is null while loading is unfinished or after it
    /// failed. Duration formats whole hours, minutes and seconds, so 3725.4 seconds shows as
    /// 01:02:05.
    /// </summary>
    sealed record SourceRow(ContentExtractSource Source, BitmapSource? Thumbnail)
    {
        public string Name => Source.Name;
        public string State => Source.Skipped ? "已跳过识别" : Source.State;
        public string Duration => TimeSpan.FromSeconds(Source.Info.Duration).ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture);
        /// <summary>
        /// Any source reporting zero or fewer audio tracks gets the "no sound, subtitles can be
        /// imported" label.
        /// </summary>
        public string Speech => Source.Info.AudioTracks <= 0 ? "无声，可导入字幕" : "有原声";
        public int Sentences => Source.Sentences.Count;
        public override string ToString() => Name + " · " + State;
    }
    readonly ObservableCollection<SourceRow> sources = [];
    /// <summary>
    /// Read-only projection of one plan pick for the pick grid. At is the value picks are sorted
    /// by, both in BindPlan and in MovePickAsync. Start and End are shown as the range in the
    /// source video.
    /// </summary>
    sealed record PickRow(ContentExtractPick Pick)
    {
        public string Source => Pick.SourceName;
        public string Text => Pick.Text;
        public double Start => Pick.Start;
        public double End => Pick.End;
        public double At => Pick.At;
        public double Seconds => Pick.Seconds;
    }
    /// <summary>
    /// Holds only the rows of editingSource and is refilled by BindSentences whenever the source
    /// changes.
    /// </summary>
    readonly ObservableCollection<ContentExtractSentenceRow> sentences = [];
    /// <summary>
    /// Row buffers keyed by sentence id that outlive source switches. Subtitle text typed for one
    /// source therefore stays pending until SaveSentenceEditsAsync compares it with the sentence
    /// and writes the differences. ReloadAsync and SelectSourceAsync clear it.
    /// </summary>
    readonly Dictionary<Guid, ContentExtractSentenceRow> sentenceBuffers = [];
    /// <summary>
    /// Thumbnail cache keyed by source id. A failed load stores null, so ContainsKey stays true and
    /// LoadThumbnailsAsync does not retry it. A cancelled load stores nothing, so it is retried on
    /// the next load.
    /// </summary>
    readonly Dictionary<Guid, BitmapSource> thumbnails = [];
    readonly DataGrid sourceGrid = StudioDialog.Table(190);
    readonly DataGrid sentenceGrid = StudioDialog.Table(280);
    readonly DataGrid planGrid = StudioDialog.Table(160);
    readonly DataGrid pickGrid = StudioDialog.Table(180);
    readonly DataGrid resultGrid = StudioDialog.Table(180);
    readonly DataGrid captionGrid = StudioDialog.Table(170);
    readonly TabControl pages = new();
    readonly StackPanel sourcePage = new();
    readonly StackPanel sentencePage = new();
    readonly StackPanel outputPage = new();
    readonly StackPanel defaults = new();
    readonly StackPanel customRequirement = new();
    readonly StackPanel captionSettings = new();
    readonly TextBlock sourceHint = new();
    readonly TextBlock selectionHint = new();
    readonly TextBlock sentenceHint = new();
    readonly TextBlock planHint = new();
    readonly TextBlock resultHint = new();
    readonly TextBlock selectedHint = new();
    readonly TextBlock defaultHint = new();
    readonly TextBox originalSentence = LongBox(75, 160);
    readonly TextBox editedSentence = LongBox(75, 160);
    readonly TextBox planName = new() { MaxLength = 100 };
    readonly TextBox selectedPlanName = new() { MaxLength = 100 };
    readonly TextBox requirements = LongBox(110, 2000);
    readonly TextBox textColor = new() { MaxLength = 7 };
    readonly TextBox outlineColor = new() { MaxLength = 7 };
    /// <summary>
    /// Numeric text boxes keyed by short names such as "target" or "scale". BindOptions,
    /// ReadOptions and Put look them up by key, so every key must be registered through NumberBox
    /// before BindOptions runs. Their tooltips double as field names in Number's error text.
    /// </summary>
    readonly Dictionary<string, TextBox> numbers = [];
    /// <summary>
    /// Read-only path boxes keyed "music", "output" and "draft". They are filled by the pick
    /// buttons and read back by ReadOptions.
    /// </summary>
    readonly Dictionary<string, TextBox> paths = [];
    readonly ComboBox requirementMode = new() { ItemsSource = new[] { "通用", "自定义" } };
    /// <summary>
    /// Holds the integers 1 to 5. ReadOptions stores 0 when nothing is selected.
    /// </summary>
    readonly ComboBox recommendationCount = new() { ItemsSource = Enumerable.Range(1, 5).ToArray() };
    /// <summary>
    /// SelectedValue is the model's Id string, which is what options.Model stores.
    /// </summary>
    readonly ComboBox model = new() { SelectedValuePath = "Id" };
    readonly ComboBox font = new() { ItemsSource = CoverProduction.Fonts };
    readonly ComboBox sourceSelector = new() { DisplayMemberPath = "Name" };
    readonly ComboBox outputMode = new() { ItemsSource = new[] { "视频", "草稿", "同时两种" } };
    /// <summary>
    /// Labels and values come from CanvasRatios paired by position, so both lists must stay the
    /// same length and order. The first entry's label is replaced with "follow source".
    /// </summary>
    readonly ComboBox ratio = new()
    {
        ItemsSource = CanvasRatios.Labels.Select((name, index) => new Choice<string>(CanvasRatios.Values[index], index == 0 ? "跟随来源" : name)).ToArray(),
        SelectedValuePath = "Value"
    };
    /// <summary>
    /// Values are degrees. ReadOptions writes -1 when no entry is selected.
    /// </summary>
    readonly ComboBox rotation = new()
    {
        ItemsSource = new Choice<int>[] { new(0, "不旋转"), new(90, "右转 90°"), new(180, "旋转 180°"), new(270, "左转 90°") },
        SelectedValuePath = "Value"
    };
    readonly CheckBox subtitles = new() { Content = "显示字幕", Margin = new Thickness(0, 4, 0, 14) };
    readonly CheckBox fill = new() { Content = "铺满画面", Margin = new Thickness(0, 4, 0, 14) };
    readonly CheckBox effects = new() { Content = "开启画面调整", Margin = new Thickness(0, 4, 0, 14) };
    readonly CheckBox mirrored = new() { Content = "左右镜像", Margin = new Thickness(0, 4, 0, 14) };
    readonly MixPreviewPlayback sentencePlayback = new();
    readonly MixPreviewPlayback resultPlayback = new();
    readonly ProgressBar progress = new() { Minimum = 0, Maximum = 100, Height = 5, Margin = new Thickness(0, 10, 0, 12) };
    /// <summary>
    /// Its Report method is passed to the production calls, and values arrive at ApplyProgress.
    /// RunOperationAsync clears it after each operation, and Closed disposes it.
    /// </summary>
    readonly UiLatestProgress<ContentExtractProgress> progressUpdates;
    readonly Button join;
    readonly Button next;
    /// <summary>
    /// Cancelled in Closed. Each continuation checks it before touching controls so that work
    /// finishing after the window closes leaves the UI alone.
    /// </summary>
    readonly CancellationTokenSource uiLifetime = new();
    ContentExtractSource? editingSource;
    ContentExtractPlan? editingPlan;
    /// <summary>
    /// The plan whose prepared document is held in selectedDocument. It can differ from editingPlan
    /// while a load is running, and join and review saving both require the two to match.
    /// </summary>
    ContentExtractPlan? loadedPlan;
    CompositionDocument? selectedDocument;
    /// <summary>
    /// JSON form of selectedDocument as last loaded or saved. SaveLoadedReviewAsync compares it
    /// with a fresh serialization and skips the write when the caption review has not changed.
    /// </summary>
    string reviewFingerprint = "";
    /// <summary>
    /// binding mutes selection and text handlers while code refills controls. ready becomes true
    /// after the first successful reload. holding, operating, joining and loadingResult mark the
    /// four kinds of pending work. closingSaved lets Closing pass. windowSelectionLoaded limits
    /// reading the window selection file to the first reload. productionProgress switches the
    /// progress bar to counting finished items.
    /// </summary>
    bool binding, ready, holding, operating, loadingResult, joining, closingSaved, windowSelectionLoaded, productionProgress;
    /// <summary>
    /// Incremented on every LoadSelectedDocumentAsync call. A read that finishes after a newer call
    /// started sees a mismatch and drops its result.
    /// </summary>
    int selectionVersion;

    internal ContentExtractDialog(CompositionDocument document, string? folder = null) : base(
        "内容提炼", "从视频中选出有价值的讲话片段，回看原画面，再组合成多个方案。识别时间和分段可能不准，请回看并补选；目标与实际时长分别显示，原视频和原句保留。", "contentextract", document, folder)
    {
        Width = 1180; Height = 900; MinWidth = 720; FontSize = 13;
        Resources.MergedDictionaries.Add(new() { Source = new("ContentExtractTheme.xaml", UriKind.Relative) });
        options = LoadOptions(() => new ContentExtractOptions());
        progressUpdates = new(ApplyProgress);
        AutomationProperties.SetName(this, "内容提炼窗口");
        // The build order matters. BuildDefaults registers the numbers and paths entries that
        // BindOptions reads two lines later, and a missing key would throw.
        BuildSources(); BuildSentences(); BuildRecommendations(); BuildPlans(); BuildDefaults(); BuildResults();
        pages.Items.Add(new TabItem { Header = "1  添加视频", Content = sourcePage });
        pages.Items.Add(new TabItem { Header = "2  句子与方案", Content = sentencePage });
        pages.Items.Add(new TabItem { Header = "3  检查输出", Content = outputPage });
        Body.Children.Add(pages);
        Command("保存任务", SaveTaskAsync, false);
        // The next and join buttons are kept so that UpdateStatus can enable or disable them as
        // flags change.
        next = Command("下一步", NextAsync, false);
        Command("开始制作", StartAsync);
        join = Command("加入轨道", JoinAsync, false);
        join.IsEnabled = false;
        BindOptions();
        // The body stays disabled until Loaded finishes the first reload. This way no button can
        // act on the empty session created by the field initializer.
        Body.IsEnabled = false;
        pages.SelectionChanged += (_, e) =>
        {
            // SelectionChanged is a bubbling routed event, so changes in the grids and combo boxes
            // inside the tabs also reach this handler. Only a change raised by the tab control
            // itself stops playback on the pages being left.
            if (!ReferenceEquals(e.Source, pages)) return;
            if (pages.SelectedIndex != 1) sentencePlayback.Stop();
            if (pages.SelectedIndex != 2) resultPlayback.Stop();
            UpdateStatus();
        };
        // If the first reload throws, ready stays false and the body stays disabled. Closing then
        // lets the window close without trying to save.
        Loaded += async (_, _) => { try { await ReloadAsync(); if (!uiLifetime.IsCancellationRequested) { ready = true; Body.IsEnabled = true; UpdateStatus(); } } catch (Exception caught) { Message.Text = StudioUserText.Reason(caught); } };
        // An async handler returns to WPF at its first await, so e.Cancel must be set before
        // awaiting the save. Once the save succeeds, closingSaved is set and Close re-enters this
        // handler, which then lets the close through. If the base reports Busy, the window closes
        // without this save. If the save fails, the window stays open with a message.
        Closing += async (_, e) =>
        {
            if (closingSaved || Busy) return;
            if (!ready) { closingSaved = true; return; }
            e.Cancel = true;
            if (holding || operating || joining || loadingResult) { Message.Text = "正在保存或读取当前方案，请稍候再关闭。"; return; }
            try { await SaveTaskAsync(); closingSaved = true; Close(); }
            catch (Exception caught) { Message.Text = "任务还没有保存，请检查填写内容和保存位置后重试。"; Trace.TraceWarning("内容提炼关闭保存：{0}", caught); }
        };
        // Cancelling uiLifetime here makes every pending continuation that checks it stop updating
        // controls.
        Closed += (_, _) => { uiLifetime.Cancel(); progressUpdates.Dispose(); sentencePlayback.Stop(); resultPlayback.Stop(); };
        sentencePlayback.Failed += PlaybackFailed;
        resultPlayback.Failed += PlaybackFailed;
    }
    void PlaybackFailed(Exception error) { Message.Text = "这段画面暂时无法在窗口播放，可以打开成品检查或重新预览。"; Trace.TraceWarning("内容提炼播放：{0}", error); }
    static TextBox LongBox(double height, int length) { TextBox box = new() { Height = height, MaxLength = length, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, VerticalContentAlignment = VerticalAlignment.Top, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }; return box; }
    TextBlock Help(string text) => new() { Text = text, Style = (Style)Resources["ContentExtractHelp"] };
    StackPanel Section(string title, string text)
    {
        StackPanel panel = new();
        panel.Children.Add(new TextBlock { Text = title, Style = (Style)Resources["ContentExtractTitle"] });
        if (text.Length > 0) panel.Children.Add(Help(text));
        return panel;
    }
    Border Card(UIElement content, bool primary = false) => new() { Child = content, Style = (Style)Resources[primary ? "ContentExtractPrimaryCard" : "ContentExtractCard"] };
    /// <summary>
    /// Adds the window's own flags to the base RequireIdle check. The thrown IOException text ends
    /// up in Message through the caller's catch.
    /// </summary>
    void RequireWindowIdle()
    {
        RequireIdle();
        if (!ready) throw new IOException("正在恢复任务，请稍候。");
        if (holding || operating || joining || loadingResult) throw new IOException("正在保存或读取当前方案，请稍候。");
    }
    /// <summary>
    /// Wraps a button action with the idle check and error display. With hold true it takes the
    /// holding flag and disables the body for the whole action. Playback buttons pass false, yet
    /// they are still refused while other work runs. The local held ensures that only the handler
    /// that set holding clears it. OperationCanceledException is reported as a pause.
    /// </summary>
    Button Action(string text, Func<Task> action, bool hold = true)
    {
        Button button = new() { Content = text, Style = (Style)Resources["ContentExtractAction"] };
        AutomationProperties.SetName(button, text);
        button.Click += async (_, _) =>
        {
            bool held = false;
            try
            {
                RequireWindowIdle();
                if (hold) { held = holding = true; Body.IsEnabled = false; UpdateStatus(); }
                await action();
            }
            catch (OperationCanceledException) { Message.Text = "已暂停，完成的句子、方案和成品保留。"; }
            catch (Exception caught) { Message.Text = StudioUserText.Reason(caught); }
            finally { if (held) { holding = false; if (!uiLifetime.IsCancellationRequested) { Body.IsEnabled = true; UpdateStatus(); } } }
        };
        return button;
    }
    /// <summary>
    /// Lays label-and-control pairs into one column below 650 pixels of width and two columns at or
    /// above it. Children keep their field order, so child index i goes to row i / columns and
    /// column i % columns. For example, with seven fields at 700 pixels, field 5 lands at row 2,
    /// column 1.
    /// </summary>
    Grid Fields(params (string Label, FrameworkElement Control)[] fields)
    {
        Grid grid = new();
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        void Layout()
        {
            int columns = grid.ActualWidth >= 650 ? 2 : 1;
            grid.ColumnDefinitions[1].Width = columns == 1 ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
            while (grid.RowDefinitions.Count < (fields.Length + columns - 1) / columns) grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
            for (int index = 0; index < grid.Children.Count; index++)
            {
                FrameworkElement element = (FrameworkElement)grid.Children[index];
                Grid.SetRow(element, index / columns);
                Grid.SetColumn(element, index % columns);
                // In two-column mode the left column gets a 10-pixel right margin and the right
                // column a 10-pixel left margin, giving a 20-pixel gap. Every field keeps a
                // 16-pixel bottom gap.
                element.Margin = new(index % columns == 1 ? 10 : 0, 0, columns == 2 && index % columns == 0 ? 10 : 0, 16);
            }
        }
        foreach ((string label, FrameworkElement control) in fields)
        {
            StackPanel panel = new();
            panel.Children.Add(new TextBlock { Text = label, Foreground = DubbingDialog.Paint("#BDC7CD"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 7) });
            if (control is TextBox box) box.Style = (Style)Resources["ContentExtractBox"];
            if (control is ComboBox choice) choice.Style = (Style)Resources["ContentExtractChoice"];
            control.HorizontalAlignment = HorizontalAlignment.Stretch;
            panel.Children.Add(control);
            grid.Children.Add(panel);
        }
        grid.SizeChanged += (_, _) => Layout();
        // The first Layout runs before the grid is measured, when ActualWidth is 0, so it starts
        // in one column until SizeChanged reports the real width.
        Layout();
        return grid;
    }
    TextBox NumberBox(string key)
    {
        TextBox box = new();
        numbers.Add(key, box);
        return box;
    }
    /// <summary>
    /// Writes with up to three decimals using the invariant culture. For example, 80 shows as "80"
    /// and 12.5 as "12.5". Fractions stored in options are multiplied by 100 by the caller before
    /// this call.
    /// </summary>
    void Put(string key, double value) => numbers[key].Text = value.ToString("0.###", CultureInfo.InvariantCulture);
    /// <summary>
    /// Parses with the invariant culture and float style, which has no thousands separator. A comma
    /// decimal such as "1,5" is therefore rejected, and so are the parsable "NaN" and "Infinity".
    /// The error names the field by the tooltip that BuildDefaults assigns.
    /// </summary>
    double Number(string key)
    {
        if (!double.TryParse(numbers[key].Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) || !double.IsFinite(value)) throw new ArgumentException("请检查“" + numbers[key].ToolTip + "”的数值。");
        return value;
    }
    /// <summary>
    /// The path box is read-only, so a path can only change through the pick action or the optional
    /// clear action. Registering it under key lets BindOptions and ReadOptions find it.
    /// </summary>
    UIElement PathPicker(string key, string choose, Func<Task> pick, Action? clear = null)
    {
        StackPanel panel = new();
        TextBox box = new() { IsReadOnly = true, Style = (Style)Resources["ContentExtractBox"], HorizontalScrollBarVisibility = ScrollBarVisibility.Auto };
        paths.Add(key, box); panel.Children.Add(box);
        WrapPanel row = new();
        row.Children.Add(Action(choose, pick));
        if (clear != null) row.Children.Add(Action("清除选择", () => { clear(); return Task.CompletedTask; }));
        panel.Children.Add(row);
        return panel;
    }
    void AddDefaultGroup(string title, string text, UIElement content)
    {
        StackPanel panel = new();
        panel.Children.Add(Help(text));
        panel.Children.Add(content);
        defaults.Children.Add(new Expander { Header = title, Content = Card(panel), Style = (Style)Resources["ContentExtractExpander"] });
    }
    /// <summary>
    /// Read-only numeric column with at most two decimals, so 3.5 shows as "3.5" and 12 as "12".
    /// </summary>
    static void TimeColumn(DataGrid grid, string title, string property) => grid.Columns.Add(new DataGridTextColumn { Header = title, Binding = new Binding(property) { StringFormat = "0.##" }, IsReadOnly = true, Width = new DataGridLength(82) });
    void BuildSources()
    {
        StackPanel panel = Section("01  添加视频", "可添加多个视频或文件夹，每任务最多20份视频、5000句。先识别讲话，再选句组合；无声或人声不清时，可以导入对应字幕或跳过识别。");
        WrapPanel row = new();
        row.Children.Add(Action("添加视频", AddFilesAsync));
        row.Children.Add(Action("添加目录", AddFolderAsync));
        row.Children.Add(Action("移除视频", RemoveSourceAsync));
        row.Children.Add(Action("识别句子", () => RecognizeAsync(false)));
        row.Children.Add(Action("批量识别", () => RecognizeAsync(true)));
        row.Children.Add(Action("导入字幕", ImportSubtitlesAsync));
        row.Children.Add(Action("跳过识别", () => SkipAsync(true)));
        row.Children.Add(Action("恢复识别", () => SkipAsync(false)));
        panel.Children.Add(row);
        // A factory-built Image template binds each cell to SourceRow.Thumbnail. A null thumbnail
        // leaves the cell blank.
        FrameworkElementFactory image = new(typeof(Image));
        image.SetValue(WidthProperty, 82.0);
        image.SetValue(HeightProperty, 48.0);
        image.SetValue(Image.StretchProperty, Stretch.Uniform);
        image.SetBinding(Image.SourceProperty, new Binding(nameof(SourceRow.Thumbnail)));
        sourceGrid.Columns.Add(new DataGridTemplateColumn { Header = "画面", Width = 92, CellTemplate = new DataTemplate { VisualTree = image } });
        StudioDialog.Column(sourceGrid, "视频", nameof(SourceRow.Name), true, 3);
        StudioDialog.Column(sourceGrid, "时长", nameof(SourceRow.Duration), true, 1);
        StudioDialog.Column(sourceGrid, "声音", nameof(SourceRow.Speech), true, 2);
        StudioDialog.Column(sourceGrid, "状态", nameof(SourceRow.State), true, 1);
        StudioDialog.Column(sourceGrid, "句子", nameof(SourceRow.Sentences), true, 1);
        sourceGrid.ItemsSource = sources;
        panel.Children.Add(sourceGrid);
        sourceHint.Style = (Style)Resources["ContentExtractHelp"];
        panel.Children.Add(sourceHint);
        sourcePage.Children.Add(Card(panel));
        sourcePage.Children.Add(Action("查看句子", () => { pages.SelectedIndex = 1; BindSentences(); return Task.CompletedTask; }));
        // Before the sentence list switches to another source, pending subtitle edits are saved.
        // This catches invalid text while its row is still the one in view. If the save or the
        // idle check fails, the selection is put back on editingSource, with binding set so this
        // handler does not run again.
        sourceGrid.SelectionChanged += async (_, _) =>
        {
            if (binding) return;
            SourceRow? next = sourceGrid.SelectedItem as SourceRow;
            bool held = false;
            try
            {
                RequireWindowIdle();
                held = holding = true;
                Body.IsEnabled = false;
                await SaveSentenceEditsAsync();
                sentencePlayback.Stop();
                editingSource = next?.Source;
                BindSentences();
                UpdateStatus();
            }
            catch (Exception caught)
            {
                binding = true;
                sourceGrid.SelectedItem = sources.FirstOrDefault(row => row.Source.Id == editingSource?.Id);
                binding = false;
                Message.Text = StudioUserText.Reason(caught);
            }
            finally { if (held) holding = false; if (!uiLifetime.IsCancellationRequested && !holding && !operating) { Body.IsEnabled = true; UpdateStatus(); } }
        };
    }
    void BuildSentences()
    {
        StackPanel panel = Section("02  原句与识别分段", "起止时间对应原视频的识别范围，时间和分段可能不准，请回看并补选相邻片段。修改文字只修改字幕，不改变原声；选句可跨视频组合，原句与原画面保留。");
        panel.Children.Add(Fields(("查看来源", sourceSelector)));
        sourceSelector.ItemsSource = sources;
        // Choosing a source in the combo box selects the same row in the source grid, which then
        // runs the grid's saving handler.
        sourceSelector.SelectionChanged += (_, _) => { if (!binding) sourceGrid.SelectedItem = sourceSelector.SelectedItem; };
        sentenceGrid.Style = (Style)Resources["ContentExtractSentenceGrid"];
        // The two-way binding updates on PropertyChanged, so each tick reaches the row at once
        // rather than when the cell loses focus.
        sentenceGrid.Columns.Add(new DataGridCheckBoxColumn { Header = "选用", Binding = new Binding("Selected") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }, Width = 48 });
        TimeColumn(sentenceGrid, "开始（秒）", nameof(ContentExtractSentenceRow.Start));
        TimeColumn(sentenceGrid, "结束（秒）", nameof(ContentExtractSentenceRow.End));
        StudioDialog.Column(sentenceGrid, "原句", nameof(ContentExtractSentenceRow.OriginalText), true, 3);
        StudioDialog.Column(sentenceGrid, "字幕文字", nameof(ContentExtractSentenceRow.EditedText), false, 3);
        sentenceGrid.ItemsSource = sentences;
        panel.Children.Add(sentenceGrid);
        originalSentence.IsReadOnly = true;
        panel.Children.Add(Fields(("选中原句（保留不改）", originalSentence), ("字幕文字（最多160字）", editedSentence)));
        sentenceHint.Style = (Style)Resources["ContentExtractHelp"];
        panel.Children.Add(sentenceHint);
        WrapPanel row = new();
        row.Children.Add(Action("回看句子", PreviewSentenceAsync));
        row.Children.Add(Action("播放暂停", () => sentencePlayback.ToggleAsync(uiLifetime.Token), false));
        row.Children.Add(Action("停止播放", () => { sentencePlayback.Stop(); return Task.CompletedTask; }, false));
        row.Children.Add(Action("选中本源", () => SelectSourceAsync(true)));
        row.Children.Add(Action("清除本源", () => SelectSourceAsync(false)));
        // Writes the buffered subtitle text and then the task. Existing plans keep their captions
        // until "update subtitles" is used on each one.
        row.Children.Add(Action("保存句子", async () => { await SaveSentenceEditsAsync(); await SaveTaskCoreAsync(); Message.Text = "字幕文字已保存。已有方案保持原字幕；需要更新时，可选中方案点击更新字幕。"; }));
        panel.Children.Add(row);
        panel.Children.Add(sentencePlayback);
        selectionHint.Style = (Style)Resources["ContentExtractHelp"];
        panel.Children.Add(selectionHint);
        sentencePage.Children.Add(Card(panel));
        sentenceGrid.SelectionChanged += (_, _) => { if (!binding) BindSentenceDetail(); };
        // Typing edits only the row buffer, not the sentence. The sentence changes when
        // SaveSentenceEditsAsync runs. Refresh redraws the grid cell that shows the same text.
        editedSentence.TextChanged += (_, _) => { if (!binding && sentenceGrid.SelectedItem is ContentExtractSentenceRow row) { row.EditedText = editedSentence.Text; sentenceGrid.Items.Refresh(); } };
    }
    void BuildRecommendations()
    {
        StackPanel panel = Section("03  建立方案", "勾选句子后可手动建立多个方案。自动推荐只引用已有来源句子，需回看核对；目标时长用于建议，实际长度由所选范围决定。");
        panel.Children.Add(Fields(("方案名称", planName), ("目标时长（1至7200秒）", NumberBox("target")), ("推荐方式", requirementMode), ("推荐方案数量（1至5份）", recommendationCount)));
        requirements.Style = (Style)Resources["ContentExtractBox"];
        customRequirement.Children.Add(Help("自定义要求（最多2000字），例如突出关键观点、保留问答或整理完整步骤。"));
        customRequirement.Children.Add(requirements);
        panel.Children.Add(customRequirement);
        WrapPanel row = new();
        row.Children.Add(Action("新建方案", CreatePlanAsync));
        row.Children.Add(Action("自动推荐", RecommendAsync));
        row.Children.Add(Action("核对提交", ConfirmSubmissionsAsync));
        panel.Children.Add(row);
        panel.Children.Add(Help("有勾选时，自动推荐只使用这些句子；没有勾选时，使用全部未跳过且已识别的句子。手动方案需要先选句。"));
        StackPanel service = new();
        service.Children.Add(Fields(("文字分析服务", model)));
        service.Children.Add(Action("服务设置", () => {
            // ReadOptions runs first so the current control values are kept, and so any invalid
            // field stops the action before the settings dialog opens. Afterwards BindModels
            // reloads the model list, which the dialog may have changed.
            ReadOptions();
            new TornerexSettingsDialog(null, null, false, AiService.None) { Owner = DialogOwner }.ShowDialog();
            BindModels();
            return Task.CompletedTask;
        }));
        panel.Children.Add(new Expander { Header = "更多设置", Content = service, Style = (Style)Resources["ContentExtractExpander"] });
        sentencePage.Children.Add(Card(panel, true));
        // The custom requirement box shows only for the custom mode. Setting SelectedItem in
        // BindOptions raises this handler, so the initial visibility follows the saved mode.
        requirementMode.SelectionChanged += (_, _) => customRequirement.Visibility = requirementMode.SelectedItem as string == "自定义" ? Visibility.Visible : Visibility.Collapsed;
    }
    void BuildPlans()
    {
        StackPanel panel = Section("04  调整方案", "每个方案保留独立的句子顺序、字幕与输出设置。补入句子、调整顺序或更新字幕后需重新制作；原成品保留供比较。");
        StudioDialog.Column(planGrid, "方案", nameof(ContentExtractPlan.Name), true, 3);
        TimeColumn(planGrid, "目标（秒）", nameof(ContentExtractPlan.TargetSeconds));
        TimeColumn(planGrid, "实际（秒）", nameof(ContentExtractPlan.Seconds));
        StudioDialog.Column(planGrid, "来源", nameof(ContentExtractPlan.Origin), true, 2);
        panel.Children.Add(planGrid);
        planHint.Style = (Style)Resources["ContentExtractHelp"];
        panel.Children.Add(planHint);
        panel.Children.Add(Fields(("当前方案名称", selectedPlanName)));
        TimeColumn(pickGrid, "成片位置", nameof(ContentExtractDialog.PickRow.At));
        StudioDialog.Column(pickGrid, "来源视频", nameof(ContentExtractDialog.PickRow.Source), true, 2);
        TimeColumn(pickGrid, "原片开始", nameof(ContentExtractDialog.PickRow.Start));
        TimeColumn(pickGrid, "原片结束", nameof(ContentExtractDialog.PickRow.End));
        StudioDialog.Column(pickGrid, "所选字幕", nameof(ContentExtractDialog.PickRow.Text), true, 4);
        panel.Children.Add(pickGrid);
        WrapPanel row = new();
        row.Children.Add(Action("方案改名", RenamePlanAsync));
        row.Children.Add(Action("补入选句", AppendSelectionAsync));
        row.Children.Add(Action("移除片段", RemovePickAsync));
        row.Children.Add(Action("上移片段", () => MovePickAsync(-1)));
        row.Children.Add(Action("下移片段", () => MovePickAsync(1)));
        row.Children.Add(Action("更新字幕", ApplySentenceEditsAsync));
        row.Children.Add(Action("删除方案", RemovePlanAsync));
        row.Children.Add(Action("检查方案", PrepareAsync));
        panel.Children.Add(row);
        sentencePage.Children.Add(Card(panel));
        // Plan selection runs SelectPlanAsync, which saves the previous plan's caption review
        // before the switch.
        planGrid.SelectionChanged += async (_, _) => { if (!binding) await SelectPlanAsync(planGrid.SelectedItem as ContentExtractPlan); };
    }
    void BuildDefaults()
    {
        StackPanel introduction = Section("05  新方案的输出设置", "以下默认设置用于之后新建的方案。已有方案保留原设置；要更改当前方案，请主动点击应用设置，并重新制作。原声按照所选画面保留，不会重新配音。");
        introduction.Children.Add(defaults);
        StackPanel audio = new();
        audio.Children.Add(Fields(("原声音量（0至200%）", NumberBox("originalVolume")), ("音乐音量（0至200%）", NumberBox("musicVolume"))));
        // Clearing the music also clears its hash, so options no longer carry a hash for a file
        // that is no longer set.
        audio.Children.Add(PathPicker("music", "选择音乐", PickMusicAsync, () => { options.Output.Music = null; options.Output.MusicHash = ""; paths["music"].Text = ""; }));
        AddDefaultGroup("原声与音乐", "可调低原声或添加背景音乐，生成前先预览确认。", audio);
        captionSettings.Children.Add(subtitles);
        captionSettings.Children.Add(Fields(("字幕字体", font), ("字号（24至100）", NumberBox("fontSize")), ("底部距离（20至800）", NumberBox("captionBottom")), ("文字颜色", textColor), ("描边颜色", outlineColor), ("描边宽度（0至10）", NumberBox("outline")), ("透明度（0至100%）", NumberBox("opacity"))));
        AddDefaultGroup("字幕样式", "修改后的字幕文字仍需核对，原声不随字幕文字改变。草稿样式支持范围会在导出时说明。", captionSettings);
        StackPanel framing = new();
        framing.Children.Add(Fields(("输出画幅", ratio), ("画面缩放（10至300%）", NumberBox("scale")), ("左侧裁剪（0至90%）", NumberBox("left")), ("右侧裁剪（0至90%）", NumberBox("right")), ("顶部裁剪（0至90%）", NumberBox("top")), ("底部裁剪（0至90%）", NumberBox("bottom")), ("旋转方向", rotation)));
        framing.Children.Add(fill);
        framing.Children.Add(effects);
        framing.Children.Add(mirrored);
        AddDefaultGroup("画幅与裁剪", "选择画幅并调整画面范围，画面调整需要开启后才会用于输出。左右或上下裁剪之和不能超过90%。", framing);
        StackPanel output = new();
        output.Children.Add(Fields(("输出方式", outputMode)));
        output.Children.Add(PathPicker("output", "视频位置", () => PickFolderAsync("output", "选择视频保存位置")));
        output.Children.Add(PathPicker("draft", "草稿位置", () => PickFolderAsync("draft", "选择剪映草稿保存位置")));
        AddDefaultGroup("保存位置", "视频与草稿可独立生成。软件自身视频不需要剪映；草稿供已安装剪映的用户继续编辑，原文件不覆盖。", output);
        defaultHint.Style = (Style)Resources["ContentExtractHelp"];
        introduction.Children.Add(defaultHint);
        introduction.Children.Add(Action("应用设置", ApplyOutputAsync));
        outputPage.Children.Add(Card(introduction));
        // Tooltips give each number box the readable name that Number puts into its error message.
        // Any key without a case keeps the raw key as its tooltip.
        foreach ((string key, TextBox box) in numbers) box.ToolTip = key switch
        {
            "target" => "目标时长",
            "originalVolume" => "原声音量",
            "musicVolume" => "音乐音量",
            "fontSize" => "字号",
            "captionBottom" => "字幕底部距离",
            "outline" => "描边宽度",
            "opacity" => "透明度",
            "scale" => "画面缩放",
            "left" => "左侧裁剪",
            "right" => "右侧裁剪",
            "top" => "顶部裁剪",
            "bottom" => "底部裁剪",
            _ => key
        };
    }
    void BuildResults()
    {
        StackPanel panel = Section("06  检查与输出", "先准备方案并逐份回看来源、声音与字幕，再制作视频或草稿。已保存的方案可加入主轨道继续编辑，暂停后成功成品会复用。");
        progress.Style = (Style)Resources["ContentExtractProgress"];
        panel.Children.Add(progress);
        resultHint.Style = (Style)Resources["ContentExtractHelp"];
        panel.Children.Add(resultHint);
        StudioDialog.Column(resultGrid, "方案", nameof(ContentExtractPlan.Name), true, 3);
        StudioDialog.Column(resultGrid, "状态", nameof(ContentExtractPlan.State), true, 1);
        StudioDialog.Column(resultGrid, "视频", nameof(ContentExtractPlan.VideoState), true, 1);
        StudioDialog.Column(resultGrid, "草稿", nameof(ContentExtractPlan.DraftState), true, 1);
        TimeColumn(resultGrid, "实际（秒）", nameof(ContentExtractPlan.Seconds));
        panel.Children.Add(resultGrid);
        selectedHint.Style = (Style)Resources["ContentExtractHelp"];
        panel.Children.Add(selectedHint);
        panel.Children.Add(resultPlayback);
        WrapPanel row = new();
        row.Children.Add(Action("预览方案", PreviewResultAsync));
        // The hold is false here, yet RequireWindowIdle still runs. SelectedPlan throws when no
        // plan is selected, and the Action wrapper shows that message.
        row.Children.Add(Action("播放成品", () => resultPlayback.ShowAsync(SelectedPlan().Video, uiLifetime.Token), false));
        row.Children.Add(Action("暂停播放", () => resultPlayback.ToggleAsync(uiLifetime.Token), false));
        row.Children.Add(Action("停止成品", () => { resultPlayback.Stop(); return Task.CompletedTask; }, false));
        row.Children.Add(Action("打开成品", () => OpenAsync(SelectedPlan().Video)));
        row.Children.Add(Action("导出草稿", ExportDraftAsync));
        row.Children.Add(Action("打开草稿", () => OpenAsync(SelectedPlan().Draft)));
        panel.Children.Add(row);
        StackPanel review = new();
        review.Children.Add(Help("对照显示的时间校对字幕文字。这里保留原句范围，保存修改后需重新制作，原成片会保留；更多时间调整可加入主轨道继续编辑。"));
        StudioDialog.Column(captionGrid, "开始", nameof(SmartMixCaptionRow.Start), true, 1);
        StudioDialog.Column(captionGrid, "结束", nameof(SmartMixCaptionRow.End), true, 1);
        StudioDialog.Column(captionGrid, "字幕文字", nameof(SmartMixCaptionRow.Text), false, 5);
        review.Children.Add(captionGrid);
        review.Children.Add(Action("保存校对", SaveReviewAsync));
        panel.Children.Add(new Expander { Header = "校对字幕", Content = review, Style = (Style)Resources["ContentExtractExpander"] });
        outputPage.Children.Add(Card(panel));
        resultGrid.SelectionChanged += async (_, _) => { if (!binding) await SelectPlanAsync(resultGrid.SelectedItem as ContentExtractPlan); };
    }
    /// <summary>
    /// Copies options into the controls, with binding set so grid and text handlers stay quiet.
    /// Stored fractions are shown as percentages, so an OriginalVolume of 1.0 displays 100. The
    /// proposed plan name is filled only when empty, using the next plan number.
    /// </summary>
    void BindOptions()
    {
        binding = true;
        ContentExtractOutput output = options.Output;
        Put("target", options.TargetSeconds);
        requirementMode.SelectedItem = options.RequirementMode;
        recommendationCount.SelectedItem = options.RecommendationCount;
        requirements.Text = options.Requirements;
        BindModels();
        Put("originalVolume", output.OriginalVolume * 100);
        Put("musicVolume", output.MusicVolume * 100);
        paths["music"].Text = output.Music?.Path ?? "";
        paths["output"].Text = output.OutputFolder;
        paths["draft"].Text = output.DraftFolder;
        subtitles.IsChecked = output.Subtitles;
        font.SelectedItem = output.Captions.Font;
        Put("fontSize", output.Captions.Size);
        Put("captionBottom", output.Captions.Bottom);
        textColor.Text = output.Captions.TextColor;
        outlineColor.Text = output.Captions.OutlineColor;
        Put("outline", output.Captions.OutlineSize);
        Put("opacity", output.Captions.Opacity * 100);
        ratio.SelectedValue = output.Ratio;
        fill.IsChecked = output.Fill;
        outputMode.SelectedItem = output.OutputMode;
        FrameAdjustment frame = output.VisualEffects.Frame;
        effects.IsChecked = output.VisualEffects.Enabled;
        mirrored.IsChecked = frame.Mirrored;
        rotation.SelectedValue = frame.Rotation;
        Put("scale", frame.Scale * 100);
        Put("left", frame.Left * 100);
        Put("right", frame.Right * 100);
        Put("top", frame.Top * 100);
        Put("bottom", frame.Bottom * 100);
        if (planName.Text.Length == 0) planName.Text = "方案 " + (session.Plans.Count + 1);
        binding = false;
    }
    /// <summary>
    /// The old binding value is saved and restored because BindOptions calls this while binding is
    /// already true. A saved model missing from the analysis list is appended, so SelectedValue
    /// still finds it instead of showing nothing.
    /// </summary>
    void BindModels()
    {
        bool old = binding; binding = true;
        List<TornerexModel> choices = TornerexSettings.Load().Models.Where(value => value.Purpose == "analysis").ToList();
        TornerexModel? saved = TornerexCatalog.Resolve(options.Model);
        if (saved != null && choices.All(value => value.Id != saved.Id)) choices.Add(saved);
        model.ItemsSource = choices;
        model.SelectedValue = options.Model;
        binding = old;
    }
    /// <summary>
    /// Builds the new options on a clone. Every number parse and Validate must succeed before the
    /// swap, so one bad field leaves options unchanged. Percent fields are divided by 100, so 80
    /// becomes 0.8. Music and SelectedSentenceIds are not read from controls and come across
    /// unchanged through the clone.
    /// </summary>
    void ReadOptions()
    {
        ContentExtractOptions next = options.Clone();
        next.TargetSeconds = Number("target");
        next.RequirementMode = requirementMode.SelectedItem as string ?? "";
        next.RecommendationCount = recommendationCount.SelectedItem is int count ? count : 0;
        next.Requirements = requirements.Text;
        next.Model = model.SelectedValue as string ?? options.Model;
        ContentExtractOutput output = next.Output;
        output.OriginalVolume = Number("originalVolume") / 100;
        output.MusicVolume = Number("musicVolume") / 100;
        output.Subtitles = subtitles.IsChecked == true;
        output.Captions.Font = font.SelectedItem as string ?? "";
        output.Captions.Size = Number("fontSize");
        output.Captions.Bottom = Number("captionBottom");
        output.Captions.TextColor = textColor.Text.Trim();
        output.Captions.OutlineColor = outlineColor.Text.Trim();
        output.Captions.OutlineSize = Number("outline");
        output.Captions.Opacity = Number("opacity") / 100;
        output.Ratio = ratio.SelectedValue as string ?? "";
        output.Fill = fill.IsChecked == true;
        output.OutputMode = outputMode.SelectedItem as string ?? "";
        output.OutputFolder = paths["output"].Text.Trim();
        output.DraftFolder = paths["draft"].Text.Trim();
        output.VisualEffects.Enabled = effects.IsChecked == true;
        // The with expression copies the frame before the crop fields change, so the frame still
        // inside options.Output is left untouched until the swap.
        FrameAdjustment frame = output.VisualEffects.Frame with { Scale = Number("scale") / 100, Mirrored = mirrored.IsChecked == true, Rotation = rotation.SelectedValue is int value ? value : -1 };
        frame.Left = Number("left") / 100; frame.Right = Number("right") / 100; frame.Top = Number("top") / 100; frame.Bottom = Number("bottom") / 100;
        output.VisualEffects.Frame = frame;
        next.Validate();
        options = next;
    }
    /// <summary>
    /// Rebuilds the source rows and keeps the selection by id. If that source is gone, it falls
    /// back to the first source, or to none.
    /// </summary>
    void BindSources()
    {
        Guid? selected = editingSource?.Id;
        binding = true;
        sources.Clear();
        foreach (ContentExtractSource source in session.Sources) sources.Add(new(source, thumbnails.GetValueOrDefault(source.Id)));
        editingSource = session.Sources.FirstOrDefault(source => source.Id == selected) ?? session.Sources.FirstOrDefault();
        sourceGrid.SelectedItem = sources.FirstOrDefault(row => row.Source.Id == editingSource?.Id);
        sourceSelector.SelectedItem = sourceGrid.SelectedItem;
        binding = false;
        BindSentences();
    }
    /// <summary>
    /// Tick callback handed to each sentence row. Returning false refuses a tick once 5000 ids are
    /// selected. Re-ticking an id already present changes nothing. New ids append to the end, and
    /// that order is the order a manual plan uses.
    /// </summary>
    bool SelectSentence(Guid id, bool selected)
    {
        if (selected && !options.SelectedSentenceIds.Contains(id))
        {
            if (options.SelectedSentenceIds.Count >= 5000) { Message.Text = "每批最多选择5000句，请分组建立任务。"; return false; }
            options.SelectedSentenceIds.Add(id);
        }
        else if (!selected)
            options.SelectedSentenceIds.Remove(id);
        UpdateSelection();
        return true;
    }
    /// <summary>
    /// Shows the sentences of editingSource. A buffered row is reused only while it still wraps the
    /// very same sentence object. After a reload swaps the objects, a fresh row is built from the
    /// new sentence and the current tick state.
    /// </summary>
    void BindSentences()
    {
        Guid? selected = (sentenceGrid.SelectedItem as ContentExtractSentenceRow)?.Id;
        binding = true;
        sentences.Clear();
        HashSet<Guid> chosen = options.SelectedSentenceIds.ToHashSet();
        if (editingSource != null) foreach (ContentExtractSentence sentence in editingSource.Sentences)
            {
                if (!sentenceBuffers.TryGetValue(sentence.Id, out ContentExtractSentenceRow? row) || !ReferenceEquals(row.Sentence, sentence))
                    sentenceBuffers[sentence.Id] = row = new(sentence, chosen.Contains(sentence.Id), SelectSentence);
                sentences.Add(row);
            }
        sentenceGrid.SelectedItem = sentences.FirstOrDefault(row => row.Id == selected) ?? sentences.FirstOrDefault();
        sourceSelector.SelectedItem = sources.FirstOrDefault(row => row.Source.Id == editingSource?.Id);
        binding = false;
        BindSentenceDetail();
        UpdateSelection();
    }
    /// <summary>
    /// Fills the detail boxes with binding set, so the TextChanged handler does not write the
    /// loaded text back into the row.
    /// </summary>
    void BindSentenceDetail()
    {
        ContentExtractSentenceRow? row = sentenceGrid.SelectedItem as ContentExtractSentenceRow;
        binding = true;
        originalSentence.Text = row?.OriginalText ?? "";
        editedSentence.Text = row?.EditedText ?? "";
        editedSentence.IsEnabled = row != null;
        binding = false;
        sentenceHint.Text = row == null ? "识别或导入字幕后，可选句并回看原画面。" : $"原片 {row.Start:0.##}—{row.End:0.##} 秒 · 原句保持不变 · 当前字幕 {row.EditedText.Length}/160字。";
    }
    /// <summary>
    /// Ticked ids that match no sentence, such as those of a removed source, are left out of the
    /// count and the total. ToDictionary requires sentence ids to be unique across all sources,
    /// since it throws on duplicates.
    /// </summary>
    void UpdateSelection()
    {
        Dictionary<Guid, ContentExtractSentence> known = session.Sources.SelectMany(source => source.Sentences).ToDictionary(sentence => sentence.Id);
        ContentExtractSentence[] selected = options.SelectedSentenceIds.Where(known.ContainsKey).Select(id => known[id]).ToArray();
        selectionHint.Text = $"已勾选 {selected.Length} 段，所选范围合计 {selected.Sum(sentence => sentence.Seconds):0.##} 秒。手动建立方案按勾选顺序组合，之后可重新排列。";
        sourceHint.Text = $"共 {session.Sources.Count} 份视频、{session.Sources.Sum(source => source.Sentences.Count)} 句。" +
            (editingSource == null ? "添加视频后开始识别。" : "\n" + editingSource.Name + " · " + (editingSource.Skipped ? "已跳过识别" : editingSource.State) + (editingSource.Error.Length == 0 ? "" : "\n" + editingSource.Error));
    }
    /// <summary>
    /// Both grids get their own list copies, so later changes to session.Plans appear only after
    /// the next rebind. The selection is kept by id and falls back to the first plan.
    /// </summary>
    void BindPlans()
    {
        Guid? selected = editingPlan?.Id;
        bool old = binding; binding = true;
        planGrid.ItemsSource = session.Plans.ToList();
        resultGrid.ItemsSource = session.Plans.ToList();
        editingPlan = session.Plans.FirstOrDefault(plan => plan.Id == selected) ?? session.Plans.FirstOrDefault();
        planGrid.SelectedItem = resultGrid.SelectedItem = editingPlan;
        binding = old;
        BindPlan();
    }
    /// <summary>
    /// Picks are listed by ascending At, matching the order MovePickAsync uses when it rebuilds the
    /// sentence list.
    /// </summary>
    void BindPlan()
    {
        bool old = binding; binding = true;
        planGrid.SelectedItem = resultGrid.SelectedItem = editingPlan;
        selectedPlanName.Text = editingPlan?.Name ?? "";
        selectedPlanName.IsEnabled = editingPlan != null;
        pickGrid.ItemsSource = editingPlan?.Picks.OrderBy(pick => pick.At).Select(pick => new PickRow(pick)).ToList();
        binding = old;
        planHint.Text = editingPlan == null ? "勾选完整句子后，手动建立方案或自动推荐。" : $"{editingPlan.Name} · 目标 {editingPlan.TargetSeconds:0.##} 秒 · 实际 {editingPlan.Seconds:0.##} 秒 · {editingPlan.Picks.Count} 句\n{editingPlan.Reason}";
        UpdateStatus();
    }
    void UpdateStatus()
    {
        int done = session.Plans.Count(plan => plan.State == "已完成");
        resultHint.Text = $"共 {session.Plans.Count} 个方案 · 已完成 {done} 份 · 待处理 {session.Plans.Count - done} 份";
        selectedHint.Text = editingPlan == null ? "先建立方案，再准备和检查输出。" : $"{editingPlan.Name} · 目标 {editingPlan.TargetSeconds:0.##} 秒 · 实际 {editingPlan.Seconds:0.##} 秒" +
            (editingPlan.Error.Length == 0 ? "" : "\n" + editingPlan.Error) + (editingPlan.DraftError.Length == 0 ? "" : "\n" + editingPlan.DraftError) +
            (editingPlan.Result.Warnings.Count == 0 ? "" : "\n" + string.Join('\n', editingPlan.Result.Warnings));
        defaultHint.Text = editingPlan == null ? "这些设置用于新方案。" : "当前方案已保存：" + editingPlan.Output.OutputMode + (editingPlan.Output.Subtitles ? " · 显示字幕" : " · 关闭字幕") + "。默认设置不会自动覆盖它。";
        // Next works only on the first two pages and only when no work is pending.
        next.IsEnabled = ready && !Busy && !holding && !operating && !joining && !loadingResult && pages.SelectedIndex < 2;
        // Join also requires that the document loaded for review belongs to the plan currently
        // selected.
        join.IsEnabled = ready && !Busy && !holding && !operating && !joining && !loadingResult && selectedDocument != null && loadedPlan?.Id == editingPlan?.Id;
        sourceGrid.Items.Refresh();
        planGrid.Items.Refresh();
        resultGrid.Items.Refresh();
    }
    /// <summary>
    /// Loads the session from the task folder and rebinds every view. Unsaved buffered subtitle
    /// text is discarded here, which is why the callers save first.
    /// </summary>
    async Task ReloadAsync()
    {
        Guid? sourceId = editingSource?.Id, planId = editingPlan?.Id;
        WindowSelection? saved = null;
        // The window selection file is read only on the first reload. Its source, plan, proposed
        // name and page override the in-memory choice once, and later reloads keep whatever the
        // user has selected.
        if (!windowSelectionLoaded)
        {
            string file = Path.Combine(Folder, "窗口选择.json");
            if (File.Exists(file)) saved = await StudioStorage.ReadAsync(file, () => new WindowSelection(default, default, "", 0));
            windowSelectionLoaded = true;
            sourceId = saved?.SourceId ?? sourceId;
            planId = saved?.PlanId ?? planId;
        }
        session = await ContentExtractProduction.RestoreAsync(Folder, uiLifetime.Token, "内容提炼");
        if (uiLifetime.IsCancellationRequested) return;
        // If the task folder already has its options file, the session's saved options take over.
        // Otherwise the session adopts the defaults the dialog loaded.
        if (File.Exists(Path.Combine(Folder, "内容提炼.json"))) options = session.Options.Clone();
        else session.Options = options.Clone();
        sentenceBuffers.Clear();
        editingSource = session.Sources.FirstOrDefault(source => source.Id == sourceId);
        editingPlan = session.Plans.FirstOrDefault(plan => plan.Id == planId);
        BindOptions();
        BindSources();
        BindPlans();
        if (saved is not null)
        {
            // A stored name over 100 characters, the box's MaxLength, is ignored rather than cut.
            if (saved.ProposedName.Length <= 100) planName.Text = saved.ProposedName;
            // The page is clamped to the three tabs, so a corrupt value such as 7 opens the last
            // page.
            pages.SelectedIndex = Math.Clamp(saved.Page, 0, 2);
        }
        await LoadThumbnailsAsync();
        await LoadSelectedDocumentAsync();
    }
    /// <summary>
    /// Saves the caption review of the plan currently loaded, then switches and loads the new
    /// plan's document. On any failure the previous plan is selected again so the views still match
    /// what was saved.
    /// </summary>
    async Task SelectPlanAsync(ContentExtractPlan? next)
    {
        ContentExtractPlan? previous = editingPlan;
        bool held = false;
        try
        {
            RequireWindowIdle();
            held = holding = true;
            Body.IsEnabled = false;
            await SaveLoadedReviewAsync();
            resultPlayback.Stop();
            editingPlan = next;
            BindPlan();
            await LoadSelectedDocumentAsync();
        }
        catch (Exception caught)
        {
            editingPlan = previous;
            BindPlan();
            Message.Text = StudioUserText.Reason(caught);
        }
        finally { if (held) holding = false; if (!uiLifetime.IsCancellationRequested) { Body.IsEnabled = true; UpdateStatus(); } }
    }
    /// <summary>
    /// Loads missing thumbnails, at most two at a time, and rebinds the source rows once all have
    /// finished.
    /// </summary>
    async Task LoadThumbnailsAsync()
    {
        using var gate = new SemaphoreSlim(2);
        try
        {
            await Task.WhenAll(session.Sources.Where(source => !thumbnails.ContainsKey(source.Id)).Select(async source =>
            {
                await gate.WaitAsync(uiLifetime.Token);
                try { thumbnails[source.Id] = await MediaAssets.ThumbnailAsync(source.Info, uiLifetime.Token); }
                catch (OperationCanceledException) { }
                catch (Exception caught) { thumbnails[source.Id] = null; Trace.TraceWarning("内容提炼缩略图：{0}", caught); }
                finally { gate.Release(); }
            }));
            if (!uiLifetime.IsCancellationRequested) BindSources();
        }
        finally { gate.Dispose(); }
    }
    /// <summary>
    /// Commits any open cell and row edit first, so text still being typed in the grid reaches the
    /// buffers. Every dirty row is checked before any is written, so one empty row or a row over
    /// 160 characters blocks the whole save.
    /// </summary>
    async Task SaveSentenceEditsAsync()
    {
        sentenceGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        sentenceGrid.CommitEdit(DataGridEditingUnit.Row, true);
        ContentExtractSentenceRow[] dirty = sentenceBuffers.Values.Where(row => row.EditedText != row.Sentence.EditedText).ToArray();
        foreach (ContentExtractSentenceRow row in dirty)
            if (string.IsNullOrWhiteSpace(row.EditedText) || row.EditedText.Length > 160) throw new ArgumentException("每句字幕需有完整文字，最多160字，请先修正当前修改。");
        foreach (ContentExtractSentenceRow row in dirty)
            await ContentExtractProduction.SaveSentenceEditAsync(session, row.Id, row.EditedText, Folder, uiLifetime.Token);
    }
    /// <summary>
    /// Writes the review only when a document is loaded and its serialized form differs from the
    /// fingerprint. A clone is saved, so later grid edits do not touch the stored copy.
    /// </summary>
    async Task SaveLoadedReviewAsync()
    {
        captionGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        captionGrid.CommitEdit(DataGridEditingUnit.Row, true);
        CompositionDocument? document = selectedDocument;
        ContentExtractPlan? plan = loadedPlan;
        if (document == null || plan == null || JsonSerializer.Serialize(document, JsonStore.Options) == reviewFingerprint) return;
        await ContentExtractProduction.SaveReviewAsync(session, plan, document.Clone(), Folder, uiLifetime.Token);
        // The fingerprint is updated only if the same document is still loaded. Another plan may
        // have been loaded during the await, and its fingerprint must not be overwritten.
        if (ReferenceEquals(document, selectedDocument)) reviewFingerprint = JsonSerializer.Serialize(document, JsonStore.Options);
        UpdateStatus();
    }
    /// <summary>
    /// With full set, the whole session is saved; otherwise only its options. Then the window
    /// selection and the task list entry are written. The entry is matched by its request path and
    /// created when missing. A task with 3 plans and 2 done is marked paused, and one with no plans
    /// is also marked paused.
    /// </summary>
    async Task SaveTaskCoreAsync(bool full = false)
    {
        session.Options = options.Clone();
        if (full) await session.SaveAsync(Folder); else await session.SaveOptionsAsync(Folder);
        await PersistOptionsAsync(options);
        await JsonStore.SaveAsync(Path.Combine(Folder, "窗口选择.json"), new WindowSelection(editingSource?.Id, editingPlan?.Id, planName.Text, pages.SelectedIndex));
        string request = Path.Combine(Folder, "制作任务.json");
        StudioTask saved = (await StudioTasks.ListAsync()).FirstOrDefault(value => value.Request == request) ?? new() { Name = "内容提炼", Kind = "utility", Folder = Folder, Request = request };
        int done = session.Plans.Count(plan => plan.State == "已完成");
        saved.State = session.Plans.Count > 0 && done == session.Plans.Count ? "已完成" : "已暂停";
        saved.Stage = $"已保存 {session.Sources.Sum(source => source.Sentences.Count)} 句、{session.Plans.Count} 个方案，完成 {done} 份";
        await StudioTasks.SaveAsync(saved);
    }
    /// <summary>
    /// Takes the holding flag directly rather than through Action's hold, so it also covers the
    /// save started from Closing.
    /// </summary>
    async Task SaveTaskAsync()
    {
        RequireWindowIdle();
        holding = true; Body.IsEnabled = false;
        try { ReadOptions(); await SaveSentenceEditsAsync(); await SaveLoadedReviewAsync(); await SaveTaskCoreAsync(); Message.Text = "原句、修改字幕、选句顺序、方案和手动设置已保存。"; }
        finally { holding = false; if (!uiLifetime.IsCancellationRequested) { Body.IsEnabled = true; UpdateStatus(); } }
    }
    /// <summary>
    /// Refuses to start while other work is pending. It then reads and validates options and
    /// flushes sentence and caption edits to disk before the action runs. The action gets an
    /// options snapshot through Begin.
    /// </summary>
    async Task RunOperationAsync(Func<CancellationToken, Task> action, bool production = false)
    {
        if (Busy || operating || joining || loadingResult) throw new IOException("请先暂停或等待当前处理。");
        operating = true; productionProgress = production; progress.Value = 0; Body.IsEnabled = false;
        sentencePlayback.Stop(); resultPlayback.Stop();
        UpdateStatus();
        try
        {
            ReadOptions(); await SaveSentenceEditsAsync(); await SaveLoadedReviewAsync(); await SaveTaskCoreAsync();
            ContentExtractOptions snapshot = options.Clone();
            Begin(snapshot, async token =>
            {
                try { await action(token); }
                finally { session = await ContentExtractProduction.RestoreAsync(Folder, CancellationToken.None, "内容提炼"); }
            });
            await Completion;
            if (uiLifetime.IsCancellationRequested) return;
            // The body is disabled again so it stays locked through the reload and the final save.
            Body.IsEnabled = false;
            progressUpdates.Clear();
            await ReloadAsync();
            await SaveTaskCoreAsync();
        }
        finally { operating = false; productionProgress = false; if (!uiLifetime.IsCancellationRequested) { Body.IsEnabled = true; UpdateStatus(); } }
    }
    /// <summary>
    /// In production mode with a known total, the bar shows finished items, so 3 of 8 gives 37.5.
    /// Otherwise it shows the stage fraction times 100, clamped to 0 to 100. The tooltip always
    /// shows the stage fraction.
    /// </summary>
    void ApplyProgress(ContentExtractProgress value)
    {
        Message.Text = value.Stage + (productionProgress && value.Total > 0 ? $" · 本轮完成 {value.Completed}/{value.Total}" : "") + (value.Unconfirmed > 0 ? $" · 需核对提交 {value.Unconfirmed}" : "");
        progress.Value = productionProgress && value.Total > 0
            ? Math.Clamp(value.Completed * 100d / value.Total, 0, 100)
            : Math.Clamp(value.Fraction * 100, 0, 100);
        progress.ToolTip = $"当前阶段进度 {value.Fraction * 100:0}%";
        sourceGrid.Items.Refresh();
        planGrid.Items.Refresh();
        resultGrid.Items.Refresh();
    }
    /// <summary>
    /// Moving on needs at least one source from the first page and at least one plan from the
    /// second.
    /// </summary>
    Task NextAsync()
    {
        RequireWindowIdle();
        if (pages.SelectedIndex == 0 && session.Sources.Count == 0) throw new IOException("先添加一份视频。");
        if (pages.SelectedIndex == 1 && session.Plans.Count == 0) throw new IOException("先选句建立方案，或自动推荐后查看结果。");
        pages.SelectedIndex = Math.Min(2, pages.SelectedIndex + 1);
        return Task.CompletedTask;
    }
    async Task AddFilesAsync()
    {
        Microsoft.Win32.OpenFileDialog dialog = new()
        {
            Title = "添加内容提炼视频", Multiselect = true,
            Filter = "视频文件|" + string.Join(';', MediaFileTypes.Visual.Except(MediaFileTypes.Images).Select(extension => "*" + extension))
        };
        if (dialog.ShowDialog(DialogOwner) == true) await ImportAsync(dialog.FileNames);
    }
    /// <summary>
    /// Looks only at top-level files, skips reparse points, matches video extensions
    /// case-insensitively and leaves out images. IgnoreInaccessible is false, so an unreadable
    /// folder throws and its message is shown. Taking 21 files is enough to tell whether the
    /// 20-source limit would be passed without listing whole folders.
    /// </summary>
    async Task AddFolderAsync()
    {
        Microsoft.Win32.OpenFolderDialog dialog = new() { Title = "添加视频目录", Multiselect = true };
        if (dialog.ShowDialog(DialogOwner) != true) return;
        string[] folders = dialog.FolderNames;
        string[] files = await Task.Run(() => folders.
            SelectMany(path => Directory.EnumerateFiles(path, "*", new EnumerationOptions
            {
                RecurseSubdirectories = false,
                IgnoreInaccessible = false,
                AttributesToSkip = FileAttributes.ReparsePoint
            })).Where(file => MediaFileTypes.Visual.Contains(Path.GetExtension(file).ToLowerInvariant()) && !MediaFileTypes.Images.Contains(Path.GetExtension(file).ToLowerInvariant())).
            Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(path => path, StringComparer.OrdinalIgnoreCase).Take(21).ToArray(), uiLifetime.Token);
        if (files.Length == 0) throw new IOException("所选目录第一层没有可添加的视频，请选择包含视频的目录。");
        // With an empty task, 25 videos are cut to 21, and 21 is over 20, so the add is refused.
        // With 3 existing sources, 18 new files also give 21 and are refused.
        if (files.Length + session.Sources.Count > 20) throw new IOException("每任务最多20份视频，目录中的视频超过本任务剩余名额，请分目录或选择具体文件。");
        await ImportAsync(files);
    }
    async Task ImportAsync(IEnumerable<string> paths)
    {
        ContentExtractImportResult? imported = null;
        await RunOperationAsync(async token => imported = await ContentExtractProduction.ImportAsync(session, paths, Folder, progressUpdates.Report, token));
        // imported stays null if the action did not finish, in which case no summary is written.
        // Each issue is listed on its own line with its source name.
        if (imported != null) Message.Text = $"已添加 {imported.Sources.Count} 份视频。" + (imported.Issues.Count == 0 ? "可以识别句子或导入字幕。" : "\n" + string.Join('\n', imported.Issues.Select(issue => issue.Source + "：" + issue.Reason)));
    }
    /// <summary>
    /// A source still referenced by a plan pick or a recommendation candidate cannot be removed.
    /// Its sentence ids also leave the tick list, and the whole session is saved. This path does
    /// not reload the session.
    /// </summary>
    async Task RemoveSourceAsync()
    {
        ReadOptions();
        ContentExtractSource source = editingSource ?? throw new IOException("请选择视频。");
        if (session.Plans.Any(plan => plan.Picks.Any(pick => pick.SourceId == source.Id)) ||
            session.Recommendations.Any(job => job.Candidates.Any(candidate => candidate.SourceId == source.Id)))
            throw new IOException("这份视频已用于方案或推荐，需保留来源依据；可跳过识别，或在新任务中整理素材。");
        HashSet<Guid> ids = source.Sentences.Select(sentence => sentence.Id).ToHashSet();
        session.Sources.Remove(source);
        options.SelectedSentenceIds.RemoveAll(ids.Contains);
        session.Options = options.Clone();
        await SaveTaskCoreAsync(true);
        editingSource = null; BindSources(); Message.Text = "已从当前任务移除视频，原文件保持不变。";
    }
    /// <summary>
    /// Batch recognition covers only sources not marked skipped. A single run uses the selected
    /// source whatever its skip flag.
    /// </summary>
    async Task RecognizeAsync(bool all)
    {
        Guid[] ids = all ? session.Sources.Where(source => !source.Skipped).Select(source => source.Id).ToArray()
            : [(editingSource ?? throw new IOException("请选择视频。")).Id];
        if (ids.Length == 0) throw new IOException("先添加视频或恢复需要识别的来源。");
        await RunOperationAsync(async token => await ContentExtractProduction.RecognizeAsync(session, ids, Folder, progressUpdates.Report, token));
        pages.SelectedIndex = 1;
    }
    async Task ImportSubtitlesAsync()
    {
        // The source id is captured before the file dialog, so the subtitles go to the source
        // selected when the button was pressed.
        Guid sourceId = (editingSource ?? throw new IOException("请选择字幕对应的视频。")).Id;
        string? path = null;
        Microsoft.Win32.OpenFileDialog dialog;
        if (path == null)
        {
            dialog = new()
            {
                Title = "导入对应原视频时间的字幕", Filter = "字幕文件|*.srt"
            };
            if (dialog.ShowDialog(DialogOwner) != true) return;
            path = dialog.FileName;
        }
        // The cues are read before the operation starts, so an unreadable file fails without
        // saving or reloading anything.
        List<CaptionCue> cues = await VideoMixDialog.ReadSubtitlesAsync(path, uiLifetime.Token);
        await RunOperationAsync(token => ContentExtractProduction.ImportSubtitlesAsync(session, sourceId, cues, Folder, token));
        pages.SelectedIndex = 1;
        Message.Text = "已导入对应视频的字幕，请回看原画面和句子范围后组合。";
    }
    async Task SkipAsync(bool skip)
    {
        Guid id = (editingSource ?? throw new IOException("请选择视频。")).Id;
        await RunOperationAsync(token => ContentExtractProduction.SkipSourceAsync(session, id, skip, Folder, token));
        Message.Text = skip ? "已跳过这份视频的识别，已有句子与方案保留。" : "已恢复这份视频，可以继续识别或导入字幕。";
    }
    /// <summary>
    /// Selecting appends the source's sentence ids after those already ticked. Distinct keeps the
    /// first occurrence, so [a, b] plus a source of [b, c] gives [a, b, c]. The 5000 limit is
    /// checked before anything changes. Buffers are cleared after saving so rows are rebuilt with
    /// the new tick state.
    /// </summary>
    async Task SelectSourceAsync(bool selected)
    {
        Guid[] ids = editingSource?.Sentences.Select(sentence => sentence.Id).ToArray() ?? throw new IOException("请选择来源视频。");
        List<Guid> next = selected ? options.SelectedSentenceIds.Concat(ids).Distinct().ToList() : options.SelectedSentenceIds.Except(ids).ToList();
        if (next.Count > 5000) throw new IOException("每批最多5000句，请分组选择。");
        await SaveSentenceEditsAsync();
        options.SelectedSentenceIds = next;
        sentenceBuffers.Clear();
        BindSentences();
    }
    async Task PreviewSentenceAsync()
    {
        Guid id = (sentenceGrid.SelectedItem as ContentExtractSentenceRow ?? throw new IOException("请选择要回看的句子。")).Id;
        string? file = null;
        await RunOperationAsync(async token =>
        {
            file = await ContentExtractProduction.PreviewSentenceAsync(session, id, Folder, progressUpdates.Report, token);
        });
        if (file != null && !uiLifetime.IsCancellationRequested)
        {
            pages.SelectedIndex = 1;
            await sentencePlayback.ShowAsync(file, uiLifetime.Token);
            Message.Text = "正在回看所选范围的原画面与原声，请核对分段并按需补选。";
        }
    }
    /// <summary>
    /// The name and the sentence selection are checked before any work starts. The ids keep tick
    /// order, which becomes the plan's initial order.
    /// </summary>
    async Task CreatePlanAsync()
    {
        ReadOptions();
        string name = planName.Text.Trim();
        if (name.Length is < 1 or > 100) throw new ArgumentException("方案名称需为1至100字。");
        Guid[] ids = options.SelectedSentenceIds.ToArray();
        ContentExtractSelection check = ContentExtractProduction.CheckSelection(session, ids);
        if (!check.CanCreate) throw new IOException("请先选择有效的完整句子：" + string.Join("；", check.Issues.Select(issue => issue.Reason)));
        ContentExtractPlan? created = null;
        await RunOperationAsync(async token => created = await ContentExtractProduction.CreateManualPlanAsync(session, name, ids, Folder, token));
        if (created != null)
        {
            // The created plan is looked up again in the reloaded session, since the object the
            // action returned belongs to the session that the reload replaced.
            editingPlan = session.Plans.Single(plan => plan.Id == created.Id);
            BindPlans();
            Message.Text = $"已建立方案：目标 {created.TargetSeconds:0.##} 秒，实际 {created.Seconds:0.##} 秒。可继续补选或调整顺序。";
        }
    }
    async Task RecommendAsync()
    {
        ContentExtractRecommendationJob? recommended = null;
        await RunOperationAsync(async token =>
            recommended = await ContentExtractProduction.RecommendAsync(session, Folder, progressUpdates.Report, token));
        if (recommended != null)
        {
            pages.SelectedIndex = 1;
            Message.Text = recommended.PlanIds.Count > 0 ? $"已保存 {recommended.PlanIds.Count} 个来源方案，请逐份回看和检查实际时长。" : "推荐尚未建立可用方案，请检查来源与提交状态。";
        }
    }
    ContentExtractPlan SelectedPlan() => editingPlan ?? throw new IOException("请选择方案。");
    /// <summary>
    /// Only the id is captured. The plan is looked up inside the action against the session in
    /// place at that moment.
    /// </summary>
    async Task RenamePlanAsync()
    {
        Guid id = SelectedPlan().Id; string name = selectedPlanName.Text.Trim();
        await RunOperationAsync(token => ContentExtractProduction.RenamePlanAsync(session, session.Plans.Single(plan => plan.Id == id), name, Folder, token));
        Message.Text = "方案名称已保存，选句、原声、设置和已完成成品保持。";
    }
    async Task AppendSelectionAsync()
    {
        Guid planId = SelectedPlan().Id;
        // The plan's current sentences come first, in Picks list order, followed by the ticked
        // ones. Distinct drops ticked sentences already in the plan, so only new ones are
        // appended.
        Guid[] ids = SelectedPlan().Picks.Select(pick => pick.SentenceId).Concat(options.SelectedSentenceIds).Distinct().ToArray();
        await RunOperationAsync(token => ContentExtractProduction.UpdatePlanSelectionAsync(
            session, session.Plans.Single(plan => plan.Id == planId), ids, Folder, token));
        Message.Text = "所选句子已补入方案，原句仍保留；请检查新的顺序与实际时长。";
    }
    async Task RemovePickAsync()
    {
        ContentExtractDialog owner = this;
        Guid planId = SelectedPlan().Id;
        // Every pick with the selected sentence id is left out of the new list. A plan reduced to
        // nothing is refused.
        Guid selected = (pickGrid.SelectedItem as PickRow ?? throw new IOException("请选择方案片段。")).Pick.SentenceId;
        Guid[] ids = SelectedPlan().Picks.Where(pick => pick.SentenceId != selected).Select(pick => pick.SentenceId).ToArray();
        if (ids.Length == 0) throw new IOException("方案至少保留一句，或直接删除这个方案。");
        await RunOperationAsync(token => ContentExtractProduction.UpdatePlanSelectionAsync(
            owner.session, owner.session.Plans.Single(plan => plan.Id == planId), ids, owner.Folder, token));
    }
    async Task MovePickAsync(int delta)
    {
        ContentExtractDialog owner = this;
        Guid planId = SelectedPlan().Id;
        if (pickGrid.SelectedItem is not PickRow row) throw new IOException("请选择方案片段。");
        // Moves the chosen sentence one step in At order. For example, moving b up in [a, b, c]
        // gives [b, a, c]. A move past either end only shows a message.
        List<Guid> ids = SelectedPlan().Picks.OrderBy(pick => pick.At).Select(pick => pick.SentenceId).ToList();
        int old = ids.IndexOf(row.Pick.SentenceId); int next = old + delta;
        if (next < 0 || next >= ids.Count) { Message.Text = "该片段已在方案边界。"; return; }
        Guid id = ids[old]; ids.RemoveAt(old); ids.Insert(next, id);
        await RunOperationAsync(token => ContentExtractProduction.UpdatePlanSelectionAsync(
            owner.session, owner.session.Plans.Single(plan => plan.Id == planId), ids, owner.Folder, token));
        // After the reload rebuilds the pick rows, the moved sentence is found again by id and
        // selected, so repeated moves continue from it.
        pickGrid.SelectedItem = pickGrid.Items.Cast<PickRow>().First(pick => pick.Pick.SentenceId == id);
    }
    async Task ApplySentenceEditsAsync()
    {
        Guid id = SelectedPlan().Id;
        await RunOperationAsync(token => ContentExtractProduction.ApplySentenceEditsAsync(
            session, session.Plans.Single(plan => plan.Id == id), Folder, token));
        Message.Text = "当前方案已使用最新字幕文字，原声和句子范围保持；需重新制作，旧成片保留。";
    }
    async Task RemovePlanAsync()
    {
        Guid id = SelectedPlan().Id;
        // The change goes ahead only when the dialog's "confirm delete" command sets DialogResult
        // to true. Closing the dialog any other way keeps the plan.
        StudioDialog confirmation = new("删除方案", "只从方案列表移除这份方案，原视频、原句、视频、草稿和成功分析文件都保留。再次主动推荐相同内容时，可以复用成功分析补回方案。") { Owner = DialogOwner, Width = 640, Height = 350 };
        confirmation.Command("保留方案", () => { confirmation.DialogResult = false; return Task.CompletedTask; }, false);
        confirmation.Command("确认删除", () => { confirmation.DialogResult = true; return Task.CompletedTask; });
        if (confirmation.ShowDialog() != true) return;
        await RunOperationAsync(token => ContentExtractProduction.DeletePlanAsync(session, session.Plans.Single(plan => plan.Id == id), Folder, token));
        Message.Text = "已从方案列表移除，原文件、成品和成功分析保留；再次推荐相同内容可以复用分析补回。";
    }
    async Task ApplyOutputAsync()
    {
        ReadOptions();
        Guid id = SelectedPlan().Id;
        // The defaults are cloned before the confirmation box, so the snapshot holds the values
        // read when the button was pressed.
        ContentExtractOutput snapshot = options.Output.Clone();
        if (MessageBox.Show(DialogOwner, "把新方案默认设置中的原声、音乐、字幕、画幅、画面调整和保存方式应用到当前方案。句子与顺序会保留，旧成片保留供比较。是否应用？",
            "应用设置", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        await RunOperationAsync(token => ContentExtractProduction.ApplyOutputAsync(session, session.Plans.Single(plan => plan.Id == id), snapshot, Folder, token));
        Message.Text = "当前方案输出设置已更新，其他方案保留原选择。请重新准备并预览。";
    }
    async Task PickMusicAsync()
    {
        Microsoft.Win32.OpenFileDialog dialog = new()
        {
            Title = "选择背景音乐", Filter = "声音文件|" + string.Join(';', MediaFileTypes.Audio.Select(extension => "*" + extension))
        };
        if (dialog.ShowDialog(DialogOwner) != true) return;
        // The file is probed before it is accepted. A file with no audio track or a duration of
        // zero or less is refused.
        VideoInfo info = await new Transcoder().ProbeAsync(dialog.FileName, uiLifetime.Token);
        if (info.AudioTracks < 1 || info.Duration <= 0) throw new IOException("请选择有声音的音乐文件。");
        // Music is written straight into options rather than through ReadOptions, together with a
        // hash of the chosen file. The next ReadOptions clone carries both along.
        options.Output.Music = info; options.Output.MusicHash = await ProjectTransport.HashAsync(info.Path, uiLifetime.Token);
        paths["music"].Text = info.Path;
    }
    Task PickFolderAsync(string key, string title)
    {
        Microsoft.Win32.OpenFolderDialog dialog = new() { Title = title };
        // Only the path box changes here. The folder reaches options at the next ReadOptions.
        if (dialog.ShowDialog(DialogOwner) == true) paths[key].Text = dialog.FolderName;
        return Task.CompletedTask;
    }
    async Task PrepareAsync()
    {
        Guid id = SelectedPlan().Id;
        await RunOperationAsync(async token => await ContentExtractProduction.PrepareAsync(session, [id], Folder, progressUpdates.Report, token));
        pages.SelectedIndex = 2;
        ContentExtractPlan saved = session.Plans.Single(value => value.Id == id);
        ContentExtractPlan? loaded = loadedPlan;
        // Success is reported only when the project file exists and the document reloaded
        // afterwards belongs to this plan. Otherwise any saved error is shown.
        if (File.Exists(saved.ProjectFile) && selectedDocument != null && loaded?.Id == id) Message.Text = "方案已准备，可预览、校对字幕、独立导出草稿或加入轨道。";
        else if (saved.Error.Length > 0) Message.Text = "方案尚未准备完成：" + saved.Error;
    }
    async Task StartAsync()
    {
        RequireWindowIdle();
        // Every plan is included. Each is prepared and then run in the same action, with
        // production progress counting finished items.
        Guid[] ids = session.Plans.Select(plan => plan.Id).ToArray();
        if (ids.Length == 0) throw new IOException("先建立方案。");
        bool ended = false;
        await RunOperationAsync(async token =>
        {
            await ContentExtractProduction.PrepareAsync(session, ids, Folder, progressUpdates.Report, token);
            await ContentExtractProduction.RunAsync(session, ids, Folder, progressUpdates.Report, token);
            // ended is set only when both stages return, so the summary is skipped after a failure
            // or a pause. In that case the Action wrapper's message stands.
            ended = true;
        }, true);
        pages.SelectedIndex = 2;
        int done = session.Plans.Count(plan => plan.State == "已完成");
        if (ended) Message.Text = done == session.Plans.Count ? $"已完成 {done} 份，请播放检查画面、原声与字幕。" : $"已完成 {done} 份，{session.Plans.Count - done} 份尚未完成，请查看各项原因。";
    }
    /// <summary>
    /// Clears the loaded document first, so join and review saving are unavailable while the read
    /// runs. Only the newest call may publish its document or clear loadingResult. A plan without a
    /// project file simply leaves nothing loaded.
    /// </summary>
    async Task LoadSelectedDocumentAsync()
    {
        int version = ++selectionVersion;
        ContentExtractPlan? plan = editingPlan;
        selectedDocument = null; loadedPlan = null; reviewFingerprint = "";
        captionGrid.ItemsSource = null;
        if (plan == null || !File.Exists(plan.ProjectFile) || uiLifetime.IsCancellationRequested) { loadingResult = false; UpdateStatus(); return; }
        loadingResult = true; UpdateStatus();
        try
        {
            CompositionDocument document = await ContentExtractProduction.ReadResultAsync(session, plan, uiLifetime.Token);
            if (version != selectionVersion || uiLifetime.IsCancellationRequested) return;
            selectedDocument = document; loadedPlan = plan;
            reviewFingerprint = JsonSerializer.Serialize(document, JsonStore.Options);
            // Each caption cue is wrapped in a row, so edits in the caption grid change the loaded
            // document's cues. Those changes are what SaveLoadedReviewAsync then finds through the
            // fingerprint.
            captionGrid.ItemsSource = document.Project.Captions.Cues.Select(cue => new SmartMixCaptionRow { Cue = cue }).ToList();
        }
        catch (OperationCanceledException) { }
        catch (Exception caught) { if (version == selectionVersion) Message.Text = StudioUserText.Reason(caught); }
        finally { if (version == selectionVersion) { loadingResult = false; UpdateStatus(); } }
    }
    async Task PreviewResultAsync()
    {
        Guid id = SelectedPlan().Id; string? file = null;
        await RunOperationAsync(async token =>
        {
            ContentExtractPlan plan = session.Plans.Single(value => value.Id == id);
            await ContentExtractProduction.PrepareAsync(session, [id], Folder, progressUpdates.Report, token);
            // The preview covers at most the first five seconds. A 3.2-second plan previews whole,
            // and a 12-second plan previews 0 to 5.
            file = await ContentExtractProduction.PreviewJobAsync(session, plan, Folder, 0, Math.Min(5d, plan.Seconds), progressUpdates.Report, token);
        });
        if (file != null && !uiLifetime.IsCancellationRequested)
        {
            pages.SelectedIndex = 2;
            await resultPlayback.ShowAsync(file, uiLifetime.Token);
            Message.Text = "正在预览当前方案，请检查完整句子、原声与字幕。";
        }
    }
    async Task SaveReviewAsync()
    {
        // The review can be saved only while the loaded document belongs to the selected plan.
        if (selectedDocument == null || loadedPlan?.Id != editingPlan?.Id) throw new IOException("先准备并选择一个方案。");
        await SaveLoadedReviewAsync();
        await SaveTaskCoreAsync();
        Message.Text = "该方案字幕校对已保存。需重新制作，旧视频和草稿保留。";
    }
    async Task ExportDraftAsync()
    {
        Guid id = SelectedPlan().Id;
        string? folder = null;
        await RunOperationAsync(async token =>
        {
            // The plan is prepared first and then looked up by id for the export, so a draft can
            // be made without producing the video.
            await ContentExtractProduction.PrepareAsync(session, [id], Folder, progressUpdates.Report, token);
            ContentExtractPlan plan = session.Plans.Single(value => value.Id == id);
            folder = await ContentExtractProduction.ExportDraftAsync(session, plan, Folder, progressUpdates.Report, token);
        });
        if (folder != null) Message.Text = "草稿已保存，可以打开草稿位置，再到剪映继续编辑。无需先制作视频。";
    }
    /// <summary>
    /// Flushes all pending edits and saves, then reads the plan's document from disk again rather
    /// than using the review copy. A clone becomes Result. Setting closingSaved before DialogResult
    /// lets the closing that follows skip a second save.
    /// </summary>
    async Task JoinAsync()
    {
        RequireWindowIdle(); Guid id = SelectedPlan().Id; joining = true; Body.IsEnabled = false; UpdateStatus();
        try
        {
            ReadOptions(); await SaveSentenceEditsAsync(); await SaveLoadedReviewAsync(); await SaveTaskCoreAsync();
            ContentExtractPlan plan = session.Plans.Single(value => value.Id == id);
            if (!File.Exists(plan.ProjectFile)) throw new IOException("先准备所选方案，再加入轨道。");
            CompositionDocument document = await ContentExtractProduction.ReadResultAsync(session, plan, uiLifetime.Token);
            Result = document.Clone(); closingSaved = true; DialogResult = true;
        }
        finally { joining = false; if (!uiLifetime.IsCancellationRequested) { Body.IsEnabled = true; UpdateStatus(); } }
    }
    /// <summary>
    /// Collects recommendation stages left in the three states that need checking. One stage at a
    /// time can be released for retry, and only after the user ticks the confirmation box.
    /// Cancelling or closing the dialog changes nothing.
    /// </summary>
    async Task ConfirmSubmissionsAsync()
    {
        await SaveSentenceEditsAsync(); await SaveTaskCoreAsync();
        PendingStage[] pending = session.Recommendations.SelectMany(job => job.Stages.Where(stage =>
            stage.State is "待核对提交" or "提交中" or "需核对结果").Select(stage =>
            new PendingStage(job.Id, stage.Id, job.Options.RequirementMode + "推荐 · " + stage.Request.Stage, stage.Error))).ToArray();
        if (pending.Length == 0) { Message.Text = "没有需要核对的分析提交。"; return; }
        StudioDialog dialog = new("核对提交", "中断或无法采用的分析可能已经处理或计费。请先在服务平台核对结果与费用，再决定是否重新分析所选部分。成功分析和已有方案会保留。") { Owner = DialogOwner, Width = 720, Height = 560 };
        ListBox list = new() { ItemsSource = pending, DisplayMemberPath = nameof(PendingStage.Name), Height = 150, SelectedIndex = 0 };
        TextBlock detail = Help(pending[0].Error);
        list.SelectionChanged += (_, _) => detail.Text = (list.SelectedItem as PendingStage)?.Error ?? "";
        CheckBox confirmed = new() { Content = "已在服务平台核对，知道重新分析可能计费", Margin = new Thickness(0, 14, 0, 14) };
        dialog.Body.Children.Add(list); dialog.Body.Children.Add(detail); dialog.Body.Children.Add(confirmed);
        PendingStage? selected = null;
        dialog.Command("取消", () => { dialog.DialogResult = false; return Task.CompletedTask; }, false);
        dialog.Command("允许重试", () =>
        {
            if (confirmed.IsChecked != true || list.SelectedItem is not PendingStage stage) throw new IOException("先在服务平台核对，并勾选本次确认。");
            selected = stage; dialog.DialogResult = true; return Task.CompletedTask;
        });
        if (dialog.ShowDialog() == true && selected != null)
        {
            await ContentExtractProduction.ResumeUnconfirmedAsync(session, selected.RecommendationId, selected.StageId, Folder, uiLifetime.Token);
            Message.Text = "所选分析已允许重试。其余提交仍需核对，成功方案不会重做。";
        }
    }
    /// <summary>
    /// Display record for one stage waiting for confirmation. It carries the ids needed to resume
    /// it and the error shown as detail.
    /// </summary>
    sealed record PendingStage(Guid RecommendationId, Guid StageId, string Name, string Error);
    Task OpenAsync(string? file)
    {
        // Accepts an existing file or folder and hands it to the shell, so a draft folder opens in
        // the file browser.
        if (string.IsNullOrWhiteSpace(file) || !File.Exists(file) && !Directory.Exists(file)) throw new IOException("这份结果还没有保存，请先制作或导出。");
        Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
        return Task.CompletedTask;
    }
    /// <summary>
    /// Persisted to the window selection file by SaveTaskCoreAsync and read back once by
    /// ReloadAsync. It restores the selected source, selected plan, proposed plan name and page.
    /// </summary>
    sealed record WindowSelection(Guid? SourceId, Guid? PlanId, string ProposedName, int Page);
}

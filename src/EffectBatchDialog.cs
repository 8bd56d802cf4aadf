/*
 * Hosts the effect batch dialog: the constructor creates every control, builds the layout through
 * the Build methods, sets up the wizard pages and commands, and then binds the saved options.
 * Window events handle the lifetime: Loaded reloads saved results and thumbnails; Closing cancels
 * the first close to save the task; Closed cancels uiLifetime and stops the player. The helpers
 * create styled elements, register number and path boxes by key for later lookup, and wrap every
 * action button in the same idle check and error reporting.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace VideoWorkbench;

internal sealed partial class EffectBatchDialog : UtilityDialog
{
    private EffectBatchOptions options;
    private EffectBatchSession session;
    private readonly ObservableCollection<EffectSourceRow> sources = [];
    private readonly ObservableCollection<EffectOverlayRow> overlays = [];
    private readonly ObservableCollection<EffectWatermarkRow> watermarks = [];
    /// <summary>
    /// Key-to-box map filled by NumberBox during building; Put, Number and SavedNumber look boxes
    /// up by these keys.
    /// </summary>
    private readonly Dictionary<string, TextBox> numbers = [];
    /// <summary>
    /// Read-only path boxes keyed like the numbers; the pickers write chosen paths into them.
    /// </summary>
    private readonly Dictionary<string, TextBox> paths = [];
    private readonly TabControl pages;
    private readonly DataGrid sourceGrid, resultGrid, issueGrid;
    private readonly StackPanel setup, review, wizardSources, wizardRecipe, wizardEffects;
    private readonly TextBlock sourceHint, resultHint, selectedHint, planHint;
    private readonly ProgressBar taskProgress;
    private readonly MediaElement player;
    private readonly Image coverImage;
    private readonly ComboBox split, copies, ratio, size, frameRate, container, quality, motion, rotation, frameStep,
        blend;
    private readonly CheckBox bySource, variations, fill, muted, normalize, denoise, mirrored, exportCover;
    private readonly ListBox overlayList, watermarkList;
    private readonly ComboBox overlayKind, watermarkKind, watermarkColor;
    private readonly TextBox watermarkText;
    private readonly CheckBox loopOverlay, mixOverlayAudio;
    private readonly StackPanel overlayEditor, watermarkEditor;
    /// <summary>
    /// Buttons that UpdateSelectedResult enables only for a successful selected job.
    /// </summary>
    private readonly List<Button> outputButtons = [];
    /// <summary>
    /// Cancelled in Closed; asynchronous paths check it after awaits before touching the UI.
    /// </summary>
    private readonly CancellationTokenSource uiLifetime = new();
    private readonly UiLatestProgress<EffectBatchProgress> progressUpdates;
    /// <summary>
    /// The row shown in the overlay editor. During the selection handler it still points to the
    /// previous row until the save succeeds.
    /// </summary>
    private EffectOverlayRow editingOverlay;
    private EffectWatermarkRow editingWatermark;
    private CompositionDocument selectedDocument;
    private EffectBatchJob loadedJob;
    private VideoInfo musicSource, blendSource;
    /// <summary>
    /// binding suppresses editor saves and selection handlers during bulk binding or a selection
    /// reset. closingSaved lets the window close. joining blocks actions while a result is read.
    /// </summary>
    private bool binding, closingSaved, playing, joining = false;
    /// <summary>
    /// Incremented on every result selection change so late asynchronous work can detect that it is
    /// out of date.
    /// </summary>
    private int resultSelectionVersion;
    /// <summary>
    /// The last job, stage and completed count seen by ApplyProgress, used to limit grid refreshes.
    /// </summary>
    private Guid? lastProgressJob;
    private string lastProgressStage;
    private int lastProgressCompleted;

    internal EffectBatchDialog(CompositionDocument document, string? folder = null)
        : base("效果处理", "批量处理视频：按需切分，设置画面、声音、叠加与水印效果，先预览再输出新的视频文件；原素材不会改变。暂停后可从任务中心继续，已完成的结果会保留。",
            "effects", document, folder)
    {
        Width = 1180; Height = 900; MinWidth = 720; FontSize = 13;
        Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("EffectBatchTheme.xaml", UriKind.Relative) });
        AutomationProperties.SetName(this, "效果处理窗口");
        pages = new TabControl();
        // The order of the constructor matters: every control is created before the Build methods
        // use it, and those methods fill numbers and paths before BindOptions calls Put.
        sourceGrid = StudioDialog.Table(200); resultGrid = StudioDialog.Table(200); issueGrid = StudioDialog.Table(120);
        setup = new StackPanel(); review = new StackPanel();
        wizardSources = new StackPanel(); wizardRecipe = new StackPanel(); wizardEffects = new StackPanel();
        sourceHint = new TextBlock(); resultHint = new TextBlock(); selectedHint = new TextBlock(); planHint = new TextBlock();
        taskProgress = new ProgressBar { Minimum = 0, Maximum = 100, Height = 5, Margin = new Thickness(0, 10, 0, 8) };
        player = new MediaElement { Height = 260, LoadedBehavior = MediaState.Manual, UnloadedBehavior = MediaState.Manual, Stretch = Stretch.Uniform };
        coverImage = new Image { Height = 260, Stretch = Stretch.Uniform, Visibility = Visibility.Collapsed };
        split = new ComboBox { ItemsSource = new[] { "不切分", "按镜头", "固定间隔" } };
        copies = new ComboBox { ItemsSource = Enumerable.Range(1, 5).ToArray() };
        // Each ratio value is paired with the label at the same index.
        ratio = new ComboBox { ItemsSource = CanvasRatios.Values.Select((value, index) => new Choice<string>(value, CanvasRatios.Labels[index])).ToArray(), SelectedValuePath = "Value" };
        size = new ComboBox { ItemsSource = new[] { new Choice<int>(0, "跟随原片"), new Choice<int>(720, "720P"), new Choice<int>(1080, "1080P"), new Choice<int>(1440, "2K") }, SelectedValuePath = "Value" };
        frameRate = new ComboBox { ItemsSource = new[] { "原帧率", "24", "25", "30", "50", "60" } };
        container = new ComboBox { ItemsSource = new[] { "MP4", "MKV" } };
        quality = new ComboBox { SelectedValuePath = "Value" };
        motion = new ComboBox { ItemsSource = new[] { new Choice<string>("none", "无入场"), new Choice<string>("fade", "淡入"), new Choice<string>("slide", "滑入"), new Choice<string>("pan", "平移") }, SelectedValuePath = "Value" };
        rotation = new ComboBox { ItemsSource = new[] { new Choice<int>(0, "不旋转"), new Choice<int>(90, "右转 90°"), new Choice<int>(180, "旋转 180°"), new Choice<int>(270, "左转 90°") }, SelectedValuePath = "Value" };
        frameStep = new ComboBox { ItemsSource = Enumerable.Range(1, 5).Select(step => new Choice<int>(step, step == 1 ? "保留每一帧" : $"每 {step} 帧保留 1 帧")).ToArray(), SelectedValuePath = "Value" };
        blend = new ComboBox { ItemsSource = new[] { "无", "相邻帧", "正片叠底", "滤色" } };
        bySource = new CheckBox { Content = "按原视频分别建立保存目录", Margin = new Thickness(0, 4, 0, 10) };
        variations = new CheckBox { Content = "多份结果使用不同的画面变化", Margin = new Thickness(0, 4, 0, 14) };
        fill = new CheckBox { Content = "铺满画面" };
        muted = new CheckBox { Content = "关闭原声", Margin = new Thickness(0, 4, 0, 8) };
        normalize = new CheckBox { Content = "统一响度", Margin = new Thickness(0, 4, 0, 12) };
        denoise = new CheckBox { Content = "画面降噪", Margin = new Thickness(0, 4, 0, 8) };
        mirrored = new CheckBox { Content = "左右镜像", Margin = new Thickness(0, 4, 0, 12) };
        exportCover = new CheckBox { Content = "另存发布封面", Margin = new Thickness(0, 4, 0, 12) };
        overlayList = new ListBox { Height = 110 }; watermarkList = new ListBox { Height = 110 };
        overlayKind = new ComboBox { ItemsSource = new[] { "画中画", "贴画", "视频水印" } };
        watermarkKind = new ComboBox { ItemsSource = new[] { "文字", "图片" } };
        watermarkColor = new ComboBox { ItemsSource = new[] { new Choice<string>("#FFFFFF", "白色"), new Choice<string>("#111827", "深色"), new Choice<string>("#A6B4FF", "淡紫"), new Choice<string>("#FFD166", "暖黄") }, SelectedValuePath = "Value" };
        watermarkText = new TextBox { MaxLength = 80 };
        loopOverlay = new CheckBox { Content = "视频较短时循环播放", Margin = new Thickness(0, 4, 0, 8) };
        mixOverlayAudio = new CheckBox { Content = "混入叠加视频的声音", Margin = new Thickness(0, 4, 0, 12) };
        overlayEditor = new StackPanel(); watermarkEditor = new StackPanel();
        taskProgress.Style = (Style)Resources["EffectProgress"];
        overlayList.ItemContainerStyle = watermarkList.ItemContainerStyle = (Style)Resources["EffectListItem"];
        progressUpdates = new UiLatestProgress<EffectBatchProgress>(ApplyProgress);
        // The saved options are loaded, and the factory supplies a fresh EffectBatchOptions as the
        // default.
        options = LoadOptions(() => new EffectBatchOptions());
        session = new EffectBatchSession();
        BuildSources();
        BuildBasic();
        BuildAdvanced();
        BuildResults();
        pages.Items.Add(new TabItem { Header = "1  添加与设置", Content = setup });
        pages.Items.Add(new TabItem { Header = "2  检查与成品", Content = review });
        Body.Children.Add(pages);
        StudioWizard.Configure(this, pages, [new WizardPage("添加视频", 0, wizardSources, false), new WizardPage("处理方案", 0, wizardRecipe, false),
            new WizardPage("更多效果", 0, wizardEffects, false), new WizardPage("检查与成品", 1)], validateForward: ValidateWizardNavigationAsync);
        Command("保存任务", SaveTaskAsync);
        Command("检查方案", CheckPlanAsync);
        Command("开始处理", StartProcessingAsync, true);
        OutputCommand("加入轨道", JoinAsync);
        foreach (Button command in Commands.Children.OfType<Button>().Where(button => (button.Content as string) is "检查方案" or "开始处理" or "加入轨道"))
            StudioWizard.CommandSteps(command, 3);
        BindOptions();
        // SelectionChanged is a routed event that also bubbles up from inner lists and combo
        // boxes. Checking e.Source limits this to real tab changes, and leaving the review tab
        // stops playback.
        pages.SelectionChanged += (_, e) => { if (Equals(e.Source, pages) && pages.SelectedIndex != 1) StopPlayer(); };
        player.MediaEnded += (_, _) => playing = false;
        player.MediaFailed += (_, _) => Message.Text = "这个文件暂时无法在窗口内播放，可以点击打开成品检查。";
        Loaded += async (_, _) =>
        {
            try { await ReloadResultsAsync(); await LoadThumbnailsAsync(); }
            catch (Exception error) { Message.Text = StudioUserText.Reason(error); }
        };
        // The save is asynchronous, so closing is cancelled once and repeated after the save.
        Closing += async (_, e) =>
        {
            // Nothing is held back once the save is done or while an operation is running.
            if (closingSaved || Busy) return;
            e.Cancel = true;
            if (joining) { Message.Text = "正在加入轨道，请稍候再关闭。"; return; }
            // After a successful save, Close raises Closing again, and closingSaved now lets it
            // through.
            try { await SaveTaskAsync(); closingSaved = true; Close(); }
            catch (Exception error) { Message.Text = "任务保存未完成，请检查填写内容和保存位置后重试。"; System.Diagnostics.Trace.TraceWarning("效果处理关闭保存：{0}", error); }
        };
        Closed += (_, _) => { uiLifetime.Cancel(); progressUpdates.Dispose(); StopPlayer(); };
    }

    private TextBlock TitleText(string value) => new() { Text = value, Style = (Style)Resources["EffectSectionTitle"] };

    private TextBlock Help(string value) => new() { Text = value, Style = (Style)Resources["EffectHelpText"] };

    private Border Card(UIElement content, bool primary = false) => new()
    {
        Child = content,
        Style = (Style)Resources[primary ? "EffectPrimaryCard" : "EffectCard"]
    };

    private StackPanel Section(string title, string help)
    {
        StackPanel panel = new();
        panel.Children.Add(TitleText(title));
        if (help.Length > 0) panel.Children.Add(Help(help));
        return panel;
    }

    /// <summary>
    /// Every action button runs RequireWindowIdle and then its action. Cancellation and any other
    /// exception become message text, so handlers report user errors by throwing.
    /// </summary>
    private Button Action(string name, Func<Task> action)
    {
        Button button = new() { Content = name, Style = (Style)Resources["EffectActionButton"] };
        AutomationProperties.SetName(button, name);
        button.Click += async (_, _) =>
        {
            try { RequireWindowIdle(); await action(); }
            catch (OperationCanceledException) { Message.Text = "已停止，完成的内容保留。"; }
            catch (Exception e) { Message.Text = StudioUserText.Reason(e); }
        };
        return button;
    }

    /// <summary>
    /// Starts disabled, with its tooltip still shown while disabled; UpdateSelectedResult enables
    /// it later.
    /// </summary>
    private Button OutputCommand(string name, Func<Task> action)
    {
        Button button = Command(name, action, false);
        outputButtons.Add(button);
        button.IsEnabled = false;
        ToolTipService.SetShowOnDisabled(button, true);
        button.ToolTip = "先完成处理，再选择结果加入轨道。";
        return button;
    }

    private void RequireWindowIdle()
    {
        RequireIdle();
        if (joining) throw new IOException("正在加入轨道，请稍候。");
    }

    /// <summary>
    /// Going back is always allowed. Going forward reads the options, requires at least one source,
    /// and then runs full validation.
    /// </summary>
    private Task ValidateWizardNavigationAsync(int from, int to)
    {
        RequireWindowIdle();
        if (to <= from) return Task.CompletedTask;
        ReadOptions(false);
        if (sources.Count == 0) throw new IOException("请先添加视频，再继续下一步。");
        options.Validate(true);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Places label–control pairs in a grid with two columns when it is at least 650 wide and one
    /// otherwise, and rearranges them on every resize.
    /// </summary>
    private Grid Fields(params (string Label, FrameworkElement Control)[] fields)
    {
        Grid grid = new()
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
            }
        };
        foreach ((string label, FrameworkElement control) in fields)
        {
            StackPanel field = new();
            field.Children.Add(new TextBlock
            {
                Text = label,
                TextWrapping = TextWrapping.Wrap,
                Foreground = DubbingDialog.Paint("#BDC7CD"),
                Margin = new Thickness(0, 0, 0, 7)
            });
            if (control is TextBox text) text.Style = (Style)Resources["EffectOptionBox"];
            if (control is ComboBox choice) choice.Style = (Style)Resources["EffectOptionChoice"];
            control.HorizontalAlignment = HorizontalAlignment.Stretch;
            field.Children.Add(control);
            grid.Children.Add(field);
        }
        void Layout()
        {
            int columns = grid.ActualWidth >= 650 ? 2 : 1;
            grid.ColumnDefinitions[1].Width = columns == 1
                ? new GridLength(0)
                : new GridLength(1, GridUnitType.Star);
            // Ceiling division: 6 fields in 2 columns give 3 rows, and field 3 lands in row 1,
            // column 1. Rows are only ever added, so after the grid narrows, unused auto-height
            // rows stay empty.
            int rows = (fields.Length + columns - 1) / columns;
            while (grid.RowDefinitions.Count < rows) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (int i = 0; i < grid.Children.Count; i++)
            {
                FrameworkElement child = (FrameworkElement)grid.Children[i];
                Grid.SetRow(child, i / columns);
                Grid.SetColumn(child, i % columns);
                // In two columns, the left cell gets a right margin of 10 and the right cell a
                // left margin of 10.
                child.Margin = new Thickness(i % columns == 1 ? 10 : 0, 0, columns == 2 && i % columns == 0 ? 10 : 0, 16);
            }
        }
        grid.SizeChanged += (_, _) => Layout();
        Layout();
        return grid;
    }

    /// <summary>
    /// Lists the visual extensions that aren't image extensions, each as "*" plus the extension,
    /// joined with ";".
    /// </summary>
    private static string VideoFilter => "视频文件|" + string.Join(';',
        MediaFileTypes.Visual.Where(extension => !MediaFileTypes.Images.Contains(extension)).Select(extension => "*" + extension));

    private TextBox NumberBox(string key, string purpose)
    {
        TextBox box = new() { ToolTip = purpose };
        AutomationProperties.SetName(box, purpose);
        numbers.Add(key, box);
        return box;
    }

    private TextBox PathBox(string key)
    {
        TextBox box = new() { IsReadOnly = true, TextWrapping = TextWrapping.NoWrap, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, Style = (Style)Resources["EffectOptionBox"] };
        paths.Add(key, box);
        return box;
    }

    /// <summary>
    /// A path box with a choose button below it, plus a "清除选择" button only when a clear callback is
    /// given.
    /// </summary>
    private UIElement FilePicker(string key, string choose, Func<Task> pick, Action clear = null)
    {
        StackPanel outer = new() { Children = { PathBox(key) } };
        WrapPanel row = new();
        row.Children.Add(Action(choose, pick));
        if (clear != null) row.Children.Add(Action("清除选择", () => { clear(); return Task.CompletedTask; }));
        outer.Children.Add(row);
        return outer;
    }

    private void AdvancedSection(string title, string help, UIElement content)
    {
        StackPanel stack = new();
        stack.Children.Add(Help(help));
        stack.Children.Add(content);
        wizardEffects.Children.Add(new Expander
        {
            Header = title,
            IsExpanded = false,
            Content = Card(stack),
            Style = (Style)Resources["EffectGroupExpander"]
        });
    }

    /// <summary>
    /// ToString returns Name for display, and Value is what SelectedValuePath="Value" reads.
    /// </summary>
    private sealed record Choice<T>(T Value, string Name)
    {
        public override string ToString() => Name;
    }
}

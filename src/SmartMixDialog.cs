/*
 * A wizard dialog gathers narration inputs (typed scripts or existing audio files) and visual
 * material, stores them as a resumable task, and lets the user review and patch the generated
 * results. The Build* methods each add one section to Body. ArrangePages then regroups those
 * sections into two wizard tabs, and ValidateWizardNavigationAsync blocks moving forward until the
 * current step is complete. The editors write into the shared `options` only when ReadOptions
 * runs. SaveTaskAsync flushes review edits first, then saves the options, the session and the
 * task-list entry. The `binding`, `importing` and `previewing` flags, together with the
 * `selectionVersion` counter, stop handlers from firing while code is filling controls and make
 * async work drop its result once the selection has moved on.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;

namespace VideoWorkbench;

internal sealed partial class SmartMixDialog : UtilityDialog
{
    /// <summary>
    /// Sentinel item placed first in the voice list. Choosing it stores null in the input's Voice,
    /// so the task-level voice applies. Items are matched by Id and Official, not by reference.
    /// </summary>
    private static readonly DubbingVoice FollowVoice = new("__follow_task__", "跟随任务设置", false);
    /// <summary>
    /// Working copy of the task settings. Editors reach it only through ReadOptions, so it can lag
    /// behind the UI until that runs.
    /// </summary>
    private SmartMixOptions options;
    /// <summary>
    /// Filled by ReloadResultsAsync from the task folder when the window loads. The members that
    /// dereference it with `!` rely on that load having finished.
    /// </summary>
    private SmartMixSession? session;
    /// <summary>
    /// Set together with loadedJob by LoadSelectedAsync and replaced by ReplaceClipAsync.
    /// SaveReviewAsync writes this document back to the job's project file.
    /// </summary>
    private CompositionDocument? selectedDocument;
    private SmartMixJob? loadedJob;
    /// <summary>
    /// Incremented by each LoadSelectedAsync. Async work captures it beforehand and drops its
    /// result if the value has changed by the time it resumes.
    /// </summary>
    private int selectionVersion;
    /// <summary>
    /// Source of the input list box. ReadOptions and ModeChanged copy it into options.Inputs, and
    /// ModeChanged swaps its whole contents when the mode changes.
    /// </summary>
    private readonly ObservableCollection<SmartMixInput> inputs = [];
    /// <summary>
    /// Rows wrap MediaInfo values, and ReadOptions projects them back into options.Materials.
    /// Thumbnails are filled in later and stay null until then.
    /// </summary>
    private readonly ObservableCollection<SmartMixMaterialRow> materials = [];
    private readonly ListBox inputList = new() { DisplayMemberPath = nameof(SmartMixInput.Name), Height = 126 };
    private readonly TextBox script = new() { AcceptsReturn = true, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Height = 128, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock inputHint = Dim("");
    private readonly TextBlock materialHint = Dim("");
    private readonly TextBlock reviewHint = Dim("添加素材并完成制作后，可检查镜头安排和字幕。");
    private readonly ComboBox voices = new() { DisplayMemberPath = nameof(DubbingVoice.Display) };
    private readonly ComboBox ratio = new() { Width = 130 };
    private readonly ComboBox copies = new() { Width = 90 };
    private readonly ComboBox fonts = new() { Width = 180 };
    private readonly CheckBox audioMode = Check("已有声音（视频保留原声）");
    private readonly CheckBox random = Check("为每份文案随机选择一种声音", true);
    private readonly CheckBox repeat = Check("允许同一份成片复用相同画面片段");
    private readonly CheckBox fill = Check("充满画面，居中裁切（推荐）", true);
    private readonly CheckBox captions = Check("添加字幕", true);
    private readonly TextBox speed = new() { Width = 90 };
    private readonly TextBox originalVolume = new() { Width = 90 };
    private readonly TextBox voiceVolume = new() { Width = 90 };
    private readonly TextBox musicVolume = new() { Width = 90 };
    private readonly TextBox fontSize = new() { Width = 90 };
    private readonly TextBox bottom = new() { Width = 90 };
    private readonly TextBox textColor = new() { Width = 120 };
    private readonly TextBox outlineColor = new() { Width = 120 };
    private readonly TextBox outlineSize = new() { Width = 90 };
    private readonly TextBox opacity = new() { Width = 90 };
    private readonly TextBox output = new() { IsReadOnly = true };
    private readonly TextBox music = new() { IsReadOnly = true };
    private readonly DataGrid materialGrid = Table();
    private readonly DataGrid resultGrid = Table();
    private readonly DataGrid clipGrid = Table();
    private readonly DataGrid captionGrid = Table();
    private readonly MediaElement player = new() { Height = 220, LoadedBehavior = MediaState.Manual, Stretch = Stretch.Uniform, Margin = new(0, 0, 0, 10) };
    /// <summary>
    /// Cancelled when the window closes. Every long operation links its own token source to this
    /// one, so closing stops imports, previews and saves.
    /// </summary>
    private readonly CancellationTokenSource uiLifetime = new();
    /// <summary>
    /// Allows one preview at a time. PreviewClipAsync tries it with a zero timeout, so a second
    /// request fails at once instead of queuing.
    /// </summary>
    private readonly SemaphoreSlim previewGate = new(1, 1);
    /// <summary>
    /// Serialises the compare-and-write of a job's project file, so overlapping SaveReviewAsync
    /// calls cannot interleave.
    /// </summary>
    private readonly SemaphoreSlim reviewSaveGate = new(1, 1);
    private readonly TabControl pages = StudioWizard.CreatePages();
    /// <summary>
    /// Holds the footer output buttons. LoadSelectedAsync enables them only when a result document
    /// has been loaded.
    /// </summary>
    private readonly List<Button> outputCommands = [];
    /// <summary>
    /// `binding` silences change handlers while code fills the controls. `importing` and
    /// `previewing` block closing and step changes. `closingSaved` lets the second Close go
    /// through. `modeReady` and `activeAudioMode` record the mode last applied, so the lists are
    /// swapped only on a real change.
    /// </summary>
    private bool binding, importing, previewing, closingSaved, playing, modeReady, activeAudioMode;
    /// <summary>
    /// The input that the script box and the voice box write into. It is null while lists are being
    /// swapped.
    /// </summary>
    private SmartMixInput? editing;
    /// <summary>
    /// Lets the base dialog return the currently reviewed result document.
    /// </summary>
    protected override CompositionDocument? StoredResult => selectedDocument;
    /// <summary>
    /// Footer buttons are matched by exact caption text, and each matched button gets the step
    /// numbers it belongs to. A button whose caption is not listed here keeps no step binding, so
    /// renaming a caption changes which steps show it.
    /// </summary>
    private void ConfigureWizardCommands()
    {
        foreach (var button in Commands.Children.OfType<Button>())
            switch (button.Content as string)
            {
                case "核对后重新分析":
                case "使用本机CPU继续":
                    StudioWizard.CommandSteps(button, 1, 3);
                    break;
                case "匹配画面":
                    StudioWizard.CommandSteps(button, 2, 3);
                    break;
                case "加入轨道":
                case "生成视频":
                case "导出草稿":
                    StudioWizard.CommandSteps(button, 3);
                    break;
            }
    }
    /// <summary>
    /// Joins the provider label, a limits sentence that depends on whether the provider is
    /// "tornerex", and a closing note that is always appended.
    /// </summary>
    private string VisualMatchingHint()
    {
        return TornerexVisualSearch.ProviderLabel(options.VisualMatchProvider)
            + (options.VisualMatchProvider == "tornerex"
                ? " · 只分析代表帧，最多96帧、256句。排序判断分不是相似度或重复度，需播放检查整段；稀疏抽样会记录实际范围。"
                : " · 在CPU上处理，首次需准备CLIP组件。")
            + " 已保存任务使用原方式，设置默认用于新任务。";
    }

    /// <summary>
    /// Options load first, with a new task as the fallback. Build must create the controls before
    /// BindOptions pushes values into them. The status line shows a count only for a task that
    /// already has materials.
    /// </summary>
    public SmartMixDialog(CompositionDocument document, string? folder = null) : base("智能混剪", HelpText, "smartmix", document, folder)
    {
        options = LoadOptions(() => SmartMixOptions.NewTask());
        Build();
        BindOptions();
        Progress(options.Materials.Count == 0 ? "准备素材并制作多份成片。" : $"已保存的任务，{options.Inputs.Count} 个文案，{options.Materials.Count} 份素材。");
        // The first close is cancelled, the task is saved, and Close is called again. By then
        // closingSaved is true, so that second close passes. If the save fails, the window stays
        // open with a message.
        Closing += async (_, e) =>
        {
            if (closingSaved || Busy) return;
            e.Cancel = true;
            // Saving during an import or preview could record half-read state, so closing is
            // refused and the user is told to pause or wait.
            if (importing || previewing)
            {
                Message.Text = "当前素材仍在读取或准备预览，请在进度窗口暂停或等待完成后再关闭。";
                return;
            }
            try { await SaveTaskAsync(); closingSaved = true; Close(); } catch (Exception exn) { Message.Text = "任务保存未完成，请检查保存位置后重试。"; Trace.TraceWarning("智能混剪关闭保存失败：{0}", exn); }
        };
        // Cancelling here ends any outstanding import, preview or save, and the player releases
        // its media file.
        Closed += (_, _) => { uiLifetime.Cancel(); StopPlayer(); };
        player.MediaFailed += (_, _) => Message.Text = "预览暂时无法播放，可打开成片或加入轨道继续检查。";
        // Resetting the flag makes the next Play / Pause press start playback again rather than
        // call Pause.
        player.MediaEnded += (_, _) => playing = false;
        // Results load before thumbnails. The session comes from ReloadResultsAsync, so later
        // saves depend on this step finishing.
        Loaded += async (_, _) =>
        {
            try { await ReloadResultsAsync(); await LoadThumbnailsAsync(); }
            catch (Exception exn) { Message.Text = StudioUserText.Reason(exn); }
        };
    }

    /// <summary>
    /// Relies on Body.Children positions 1 to 4 holding the input, material, settings and review
    /// sections in that order. The sections are removed by reference and moved into two tabs. The
    /// settings expander is opened because it now sits inside a tab.
    /// </summary>
    private void ArrangePages()
    {
        // Preserve the existing editors and event handlers; only regroup them.
        var add = Body.Children[1];
        var visuals = Body.Children[2];
        var settings = Body.Children[3];
        var review = Body.Children[4];
        Body.Children.Remove(add); Body.Children.Remove(visuals); Body.Children.Remove(settings); Body.Children.Remove(review);
        var prepare = new StackPanel();
        prepare.Children.Add(add); prepare.Children.Add(visuals);
        prepare.Children.Add(settings);
        if (settings is Expander settingsTools) settingsTools.IsExpanded = true;
        pages.Items.Add(new TabItem { Header = "1  添加与设置", Content = prepare });
        pages.Items.Add(new TabItem { Header = "2  检查与输出", Content = review });
        Body.Children.Add(pages);
        StudioWizard.Configure(this, pages, [
            new("文案与声音", 0, (FrameworkElement)add),
            new("画面素材", 0, (FrameworkElement)visuals),
            new("声音与输出设置", 0, (FrameworkElement)settings),
            new("匹配校对与制作", 1)],
            validateForward: ValidateWizardNavigationAsync);
    }

    /// <summary>
    /// Moving backward only needs the dialog idle and no import or preview running. Moving forward
    /// reads the options, so a bad number throws here. Leaving step 0 needs text, or audio in audio
    /// mode, for every input. Reaching step 2 needs at least one material, and step 3 runs the full
    /// option validation. For example, going from 0 to 2 with no materials throws.
    /// </summary>
    private Task ValidateWizardNavigationAsync(int from, int to)
    {
        RequireIdle();
        if (importing || previewing) throw new IOException("素材还在读取或准备预览，请等待完成后再切换步骤。");
        if (to <= from) return Task.CompletedTask;
        ReadOptions();
        if (inputs.Any(input => options.AudioMode ? string.IsNullOrWhiteSpace(input.Audio) : string.IsNullOrWhiteSpace(input.Text)))
            throw new IOException(options.AudioMode ? "请为每份内容选择声音文件，再继续下一步。" : "请为每份内容填写文案，再继续下一步。");
        if (to >= 2 && materials.Count == 0) throw new IOException("请先添加视频或图片作为画面素材，再继续下一步。");
        if (to >= 3) options.Validate(true);
        return Task.CompletedTask;
    }

    private void BuildInputs()
    {
        var panel = new StackPanel();
        panel.Children.Add(StudioDialog.Text("01  文案与声音"));
        panel.Children.Add(audioMode);
        audioMode.Checked += (_, _) => ModeChanged();
        audioMode.Unchecked += (_, _) => ModeChanged();
        var actions = new WrapPanel();
        // Unchecking audio mode first can swap the list back to the scripts. A single blank input
        // is reused instead of adding a second one. The cap of 20 matches ImportAudioAsync.
        actions.Children.Add(Action("添加文案", () => { audioMode.IsChecked = false; if (inputs.Count == 1 && inputs[0].Text.Length == 0 && inputs[0].Audio.Length == 0) inputList.SelectedIndex = 0; else if (inputs.Count >= 20) throw new IOException("每批最多20份内容。"); else { var input = new SmartMixInput { Name = $"文案 {inputs.Count + 1}" }; inputs.Add(input); inputList.SelectedItem = input; } return Task.CompletedTask; }));
        actions.Children.Add(Action("添加声音", AddAudioAsync));
        // One empty input is always kept, so `editing` and the editors always have a target after
        // a removal.
        actions.Children.Add(Action("移除所选", () => { if (inputList.SelectedItem is SmartMixInput input) { inputs.Remove(input); editing = null; if (inputs.Count == 0) inputs.Add(new()); inputList.SelectedIndex = 0; } return Task.CompletedTask; }));
        panel.Children.Add(actions);
        inputList.ItemsSource = inputs;
        inputList.SelectionChanged += (_, _) => SelectInput();
        panel.Children.Add(inputList);
        panel.Children.Add(inputHint);
        panel.Children.Add(script);
        // Writes straight into the selected input. The binding check stops SelectInput from
        // copying one input's text into another while it switches the selection.
        script.TextChanged += (_, _) => { if (!binding && editing is not null) editing.Text = script.Text; };
        StudioDialog.Field(panel, "这份文案的声音", voices);
        voices.SelectionChanged += (_, _) =>
        {
            // Choosing the sentinel stores null, and any other choice stores the catalogue item
            // itself.
            if (!binding && editing is not null && voices.SelectedItem is DubbingVoice selected) editing.Voice = selected.Id == FollowVoice.Id ? null : selected;
        };
        panel.Children.Add(random);
        Body.Children.Add(Card(panel));
    }

    private void BuildMaterials()
    {
        var panel = new StackPanel();
        panel.Children.Add(StudioDialog.Text("02  画面素材"));
        var actions = new WrapPanel();
        actions.Children.Add(Action("添加文件夹", async () =>
        {
            var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "选择画面素材文件夹" };
            if (dialog.ShowDialog(DialogOwner) != true) return;
            // The scan runs on the thread pool, skips reparse points and inaccessible folders, and
            // matches by extension only. Taking 501 rather than 500 lets ImportAsync's 500 limit
            // reject an oversized folder instead of silently truncating it. The token only stops
            // the scan from starting after the window has closed.
            var files = await Task.Run(() => Directory.EnumerateFiles(dialog.FolderName, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint })
                .Where(p => MediaFileTypes.Visual.Contains(Path.GetExtension(p)))
                .Take(501).ToArray(), uiLifetime.Token);
            await ImportAsync(files);
        }));
        actions.Children.Add(Action("添加视频 / 图片", async () =>
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = MediaFileTypes.VisualFilter, Multiselect = true };
            if (dialog.ShowDialog(DialogOwner) == true) await ImportAsync(dialog.FileNames);
        }));
        // The selection is copied with ToArray first, because removing rows changes SelectedItems
        // while it is being enumerated.
        actions.Children.Add(Action("移除画面", () => { foreach (var row in materialGrid.SelectedItems.Cast<SmartMixMaterialRow>().ToArray()) materials.Remove(row); UpdateMaterialHint(); return Task.CompletedTask; }));
        panel.Children.Add(actions);
        // The thumbnail column is built in code and binds to Thumbnail, which stays null until
        // LoadThumbnailsAsync fills it.
        var templateFactory = new FrameworkElementFactory(typeof(Image));
        templateFactory.SetValue(FrameworkElement.HeightProperty, 44.0d);
        templateFactory.SetValue(FrameworkElement.WidthProperty, 72.0d);
        templateFactory.SetValue(Image.StretchProperty, Stretch.Uniform);
        templateFactory.SetBinding(Image.SourceProperty, new Binding(nameof(SmartMixMaterialRow.Thumbnail)));
        var template = new DataTemplate { VisualTree = templateFactory };
        materialGrid.Columns.Add(new DataGridTemplateColumn { Header = "画面", CellTemplate = template, Width = 90 });
        StudioDialog.Column(materialGrid, "素材", nameof(SmartMixMaterialRow.Name), true, 3);
        StudioDialog.Column(materialGrid, "分类目录", nameof(SmartMixMaterialRow.Folder));
        StudioDialog.Column(materialGrid, "时长", nameof(SmartMixMaterialRow.Duration));
        materialGrid.ItemsSource = materials;
        materialGrid.SelectionMode = DataGridSelectionMode.Extended;
        panel.Children.Add(materialGrid);
        panel.Children.Add(materialHint);
        panel.Children.Add(repeat);
        panel.Children.Add(StudioDialog.Text("含文案关键词的分类目录会优先匹配。本批各版本不复用同一段画面时，请关闭允许重复片段。"));
        Body.Children.Add(Card(panel));
    }

    private void BuildSettings()
    {
        var panel = new StackPanel();
        panel.Children.Add(StudioDialog.Text("03  制作设置"));
        var grid = new UniformGrid { Columns = 3 };
        StudioDialog.Field(grid, "每份内容制作几个版本", copies);
        StudioDialog.Field(grid, "画幅", ratio);
        StudioDialog.Field(grid, "配音语速", speed);
        panel.Children.Add(grid);
        panel.Children.Add(fill);
        var volumeGrid = new UniformGrid { Columns = 3 };
        StudioDialog.Field(volumeGrid, "原声音量（0–200%）", originalVolume);
        StudioDialog.Field(volumeGrid, "旁白音量（0–200%）", voiceVolume);
        StudioDialog.Field(volumeGrid, "音乐音量（0–200%）", musicVolume);
        panel.Children.Add(volumeGrid);
        var musicPanel = new StackPanel();
        // Picking a new file clears MusicInfo so that stale probe data for the old file is not
        // reused. ReadOptions also clears it when the typed path differs.
        musicPanel.Children.Add(Action("选择背景音乐", () => { var d = new Microsoft.Win32.OpenFileDialog { Filter = "视频、图片与音频|*.mp4;*.mov;*.mkv;*.avi;*.webm;*.m4v;*.ts;*.wmv;*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.mp3;*.wav;*.m4a;*.flac;*.aac;*.ogg;*.wma" }; if (d.ShowDialog(DialogOwner) == true) { options.MusicInfo = null; music.Text = d.FileName; } return Task.CompletedTask; }));
        StudioDialog.Field(musicPanel, "背景音乐（留空则不添加）", music);
        panel.Children.Add(musicPanel);
        panel.Children.Add(captions);
        var captionGrid = new UniformGrid { Columns = 3 };
        StudioDialog.Field(captionGrid, "字幕字体", fonts);
        StudioDialog.Field(captionGrid, "字幕大小（24–100）", fontSize);
        StudioDialog.Field(captionGrid, "距底部位置（20–800）", bottom);
        StudioDialog.Field(captionGrid, "文字颜色", textColor);
        StudioDialog.Field(captionGrid, "描边颜色", outlineColor);
        StudioDialog.Field(captionGrid, "描边宽度（0–10）", outlineSize);
        StudioDialog.Field(captionGrid, "不透明度（0–100%）", opacity);
        panel.Children.Add(captionGrid);
        panel.Children.Add(Action("选择保存位置", () => { var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "选择成片保存位置" }; if (dialog.ShowDialog(DialogOwner) == true) output.Text = dialog.FolderName; return Task.CompletedTask; }));
        StudioDialog.Field(panel, "保存位置", output);
        // Collapsed here. ArrangePages opens it once it has been moved into the first tab.
        var expander = new Expander { Header = "画幅、声音、字幕与保存位置", IsExpanded = false, Content = panel, Margin = new(0, 8, 0, 12) };
        Body.Children.Add(expander);
    }

    private void BuildReview()
    {
        var panel = new StackPanel();
        panel.Children.Add(StudioDialog.Text("04  检查结果"));
        StudioDialog.Column(resultGrid, "结果", nameof(SmartMixJob.Name), true, 2);
        StudioDialog.Column(resultGrid, "状态", nameof(SmartMixJob.State));
        // Format "0.##" shows 12 as "12" and 12.5 as "12.5".
        resultGrid.Columns.Add(new DataGridTextColumn { Header = "时长（秒）", Binding = new Binding(nameof(SmartMixJob.Seconds)) { StringFormat = "0.##" }, IsReadOnly = true, Width = new(1, DataGridLengthUnitType.Star) });
        StudioDialog.Column(resultGrid, "使用声音", nameof(SmartMixJob.Voice));
        // ReloadResultsAsync sets the selection while binding is set and then loads the result
        // itself, so the guard stops a second load.
        resultGrid.SelectionChanged += async (_, _) => { if (!binding) try { await LoadSelectedAsync(); } catch (Exception exn) { Message.Text = StudioUserText.Reason(exn); } };
        panel.Children.Add(resultGrid);
        panel.Children.Add(reviewHint);
        panel.Children.Add(new Border { Background = Brushes.Black, CornerRadius = new(10), Child = player });
        var actions = new WrapPanel();
        actions.Children.Add(Action("查看所选画面", PreviewClipAsync));
        // Plays the rendered file for the selected job, which exists only after a video has been
        // generated.
        actions.Children.Add(Action("查看成片", () => { var job = SelectedJob(); if (!File.Exists(job.Video)) throw new IOException("请先生成视频。"); StopPlayer(); player.Source = new Uri(job.Video); player.Play(); playing = true; return Task.CompletedTask; }));
        // MediaElement in manual mode reports no play state here, so `playing` mirrors the last
        // call and is flipped on each toggle.
        actions.Children.Add(Action("播放 / 暂停", () => { if (player.Source is not null) { if (playing) player.Pause(); else player.Play(); playing = !playing; } return Task.CompletedTask; }));
        actions.Children.Add(Action("停止播放", () => { StopPlayer(); return Task.CompletedTask; }));
        actions.Children.Add(Action("替换所选画面", ReplaceClipAsync));
        actions.Children.Add(Action("保存检查修改", SaveReviewAsync));
        panel.Children.Add(actions);
        StudioDialog.Column(clipGrid, "成片位置", nameof(SmartMixClipRow.At));
        StudioDialog.Column(clipGrid, "画面来源", nameof(SmartMixClipRow.Name), true, 3);
        StudioDialog.Column(clipGrid, "来源起点", nameof(SmartMixClipRow.Start));
        StudioDialog.Column(clipGrid, "秒数", nameof(SmartMixClipRow.Seconds));
        panel.Children.Add(clipGrid);
        StudioDialog.Column(captionGrid, "开始秒", nameof(SmartMixCaptionRow.Start));
        StudioDialog.Column(captionGrid, "结束秒", nameof(SmartMixCaptionRow.End));
        // Edits made in this column are committed and written by SaveReviewAsync.
        StudioDialog.Column(captionGrid, "字幕（双击校对）", nameof(SmartMixCaptionRow.Text), false, 4);
        panel.Children.Add(captionGrid);
        // Only after the user confirms, this works on a freshly loaded copy of the session. Pieces
        // in the "提交未确认" state whose file is missing go back to "未生成", so the next matching run
        // generates them again.
        panel.Children.Add(Action("继续未完成声音", async () =>
        {
            if (MessageBox.Show(DialogOwner, "请先到所选服务平台核对，上次声音提交已结束且需要重新生成。再次生成可能产生费用。", "核对声音生成", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            var latest = await SmartMixSession.LoadAsync(Folder);
            foreach (var narration in latest.Narrations)
                foreach (var piece in narration.Pieces.Where(p => p.State == "提交未确认" && !File.Exists(p.File))) piece.State = "未生成";
            await latest.SaveAsync(Folder);
            Message.Text = "已允许继续未完成声音，点击匹配画面接着制作。";
        }));
        Body.Children.Add(Card(panel));
    }

    /// <summary>
    /// `binding` stays set while the controls are filled, so every change handler skips.
    /// SelectInput and ModeChanged run after the finally because both return early while `binding`
    /// is set.
    /// </summary>
    private void BindOptions()
    {
        binding = true;
        try
        {
            foreach (var input in options.Inputs) inputs.Add(input);
            inputList.SelectedIndex = 0;
            foreach (var item in options.Materials) materials.Add(new SmartMixMaterialRow { Info = item });
            // The voice catalogue is built from the built-in voices, then the cloned voices marked
            // "可用", then saved voices missing from both, and finally the sentinel at the top.
            var catalog = TornerexCatalog.Voices.Select(v => new DubbingVoice(v.Item1, v.Item2, false)).ToList();
            // Failing to read cloned voices only loses those entries. The dialog still opens with
            // the rest.
            try { catalog.AddRange(ClonedVoice.Load().Where(v => v.State == "可用").Select(v => new DubbingVoice(v.Id, v.Name + " · 我的声音", true))); }
            catch (Exception exn) { Trace.TraceWarning("读取已保存声音：{0}", exn); }
            // A saved voice that no longer exists in the catalogue is appended, so SelectInput can
            // still show it for inputs that use it.
            foreach (var saved in options.Inputs.Select(i => i.Voice).Append(options.Speech.Voice).Where(v => v is not null))
                if (!catalog.Any(v => v.Id == saved!.Id && v.Official == saved.Official)) catalog.Add(saved!);
            catalog.Insert(0, FollowVoice);
            voices.ItemsSource = catalog;
            audioMode.IsChecked = options.AudioMode;
            random.IsChecked = options.RandomVoices;
            repeat.IsChecked = options.AllowRepeat;
            // If the stored value is not among the combo box items, nothing is selected and
            // ReadOptions falls back to 1.
            copies.SelectedItem = options.Copies;
            ratio.SelectedItem = options.Ratio;
            fill.IsChecked = options.Fill;
            speed.Text = options.Speech.Speed.ToString(CultureInfo.CurrentCulture);
            // Volumes are stored as fractions and shown as percentages. For example, 0.8 shows as
            // "80".
            originalVolume.Text = (options.OriginalVolume * 100).ToString(CultureInfo.CurrentCulture);
            voiceVolume.Text = (options.VoiceVolume * 100).ToString(CultureInfo.CurrentCulture);
            musicVolume.Text = (options.MusicVolume * 100).ToString(CultureInfo.CurrentCulture);
            music.Text = options.Music;
            output.Text = options.Output;
            captions.IsChecked = options.Captions.Visible;
            fonts.SelectedItem = options.Captions.Font;
            fontSize.Text = options.Captions.Size.ToString(CultureInfo.CurrentCulture);
            bottom.Text = options.Captions.Bottom.ToString(CultureInfo.CurrentCulture);
            textColor.Text = options.Captions.TextColor;
            outlineColor.Text = options.Captions.OutlineColor;
            outlineSize.Text = options.Captions.OutlineSize.ToString(CultureInfo.CurrentCulture);
            opacity.Text = (options.Captions.Opacity * 100).ToString(CultureInfo.CurrentCulture);
        }
        finally { binding = false; }
        SelectInput();
        // On this first call modeReady is false, so ModeChanged only records the mode and sets
        // control visibility. It does not swap any lists.
        ModeChanged();
        UpdateMaterialHint();
    }

    /// <summary>
    /// Reentry is blocked because setting voices.SelectedItem would otherwise write the old voice
    /// into the new input through its change handler.
    /// </summary>
    private void SelectInput()
    {
        if (binding) return;
        binding = true;
        try
        {
            editing = inputList.SelectedItem as SmartMixInput;
            script.Text = editing?.Text ?? "";
            var selectedVoice = editing?.Voice ?? FollowVoice;
            // The input's voice may be a different instance from the catalogue item, so it is
            // matched by Id and Official. An unknown voice falls back to the sentinel.
            voices.SelectedItem = voices.Items.Cast<DubbingVoice>().FirstOrDefault(v => v.Id == selectedVoice.Id && v.Official == selectedVoice.Official) ?? FollowVoice;
            // The tooltip names the task voice, and also the random voice stored for this input
            // when there is one.
            voices.ToolTip = "跟随任务设置时，未开启随机会使用" + options.Speech.Voice.Name + "。" + (editing?.RandomVoice is { } rv ? "此份已保存的随机声音：" + rv.Name : "");
            inputHint.Text = editing?.Audio.Length > 0 ? $"已有声音：{Path.GetFileName(editing.Audio)}" : "选择内容后填写文案，或添加已有声音。";
        }
        finally { binding = false; }
    }

    /// <summary>
    /// On a real switch, the current list is saved into the slot for the old mode and the other
    /// mode's list is restored. For example, with two scripts shown, checking audio stores them in
    /// SavedScriptInputs and shows the saved audio inputs, or a placeholder named "声音 1" if there
    /// are none.
    /// </summary>
    private void ModeChanged()
    {
        if (binding) return;
        var enabled = audioMode.IsChecked == true;
        if (modeReady && enabled != activeAudioMode)
        {
            // The story and the voice list are independent. Retain both and restore
            // the chosen list, so enabling audio does not destroy unfinished copy.
            if (activeAudioMode) options.SavedAudioInputs = [.. inputs];
            else options.SavedScriptInputs = [.. inputs];
            var stored = enabled ? options.SavedAudioInputs : options.SavedScriptInputs;
            binding = true;
            try
            {
                editing = null;
                inputs.Clear();
                foreach (var input in stored) inputs.Add(input);
                if (inputs.Count == 0) inputs.Add(new() { Name = enabled ? "声音 1" : "文案 1" });
                inputList.SelectedIndex = 0;
            }
            finally { binding = false; }
            // options.Inputs and AudioMode are updated right away, so a save made before the next
            // ReadOptions still matches the list on screen.
            options.Inputs = [.. inputs];
            options.AudioMode = enabled;
            SelectInput();
            Message.Text = enabled ? "已切换到已有声音，原文案保留；关闭此选项可返回文案。" : "已返回文案，添加过的声音保留，可随时切换。";
        }
        // Records the applied mode even when nothing was swapped, so the next call compares
        // against it.
        activeAudioMode = enabled;
        modeReady = true;
        script.Visibility = enabled ? Visibility.Collapsed : Visibility.Visible;
        // Voice, speed and random voice do not apply to existing audio, so they are disabled in
        // audio mode.
        random.IsEnabled = voices.IsEnabled = speed.IsEnabled = !enabled;
        random.Visibility = enabled ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Copies every editor into options in order. A bad number throws ArgumentException, and the
    /// fields before it are already updated by then. Saves pass allowImport so they can run while
    /// an import is in progress.
    /// </summary>
    private void ReadOptions(bool allowImport = false)
    {
        if (importing && !allowImport) throw new IOException("素材还在读取，请等读取完成再开始。");
        // Compares the old path with the new one before Music is overwritten, so probe data is
        // dropped only when the file actually changed.
        if (options.Music != music.Text.Trim()) options.MusicInfo = null;
        options.Inputs = [.. inputs];
        options.Materials = [.. materials.Select(r => r.Info)];
        options.AudioMode = audioMode.IsChecked == true;
        options.RandomVoices = random.IsChecked == true;
        options.AllowRepeat = repeat.IsChecked == true;
        // Falls back to 1 copy and "9:16" when nothing is selected.
        options.Copies = copies.SelectedItem is int count ? count : 1;
        options.Ratio = ratio.SelectedItem as string ?? "9:16";
        options.Fill = fill.IsChecked == true;
        // The speed box is disabled in audio mode, so it is not parsed there and the stored speed
        // is kept.
        if (!options.AudioMode) options.Speech.Speed = Number(speed, "语速");
        // Percentages become fractions, so "150" is stored as 1.5. Ranges are not checked here.
        // options.Validate checks them on the way to step 3.
        options.OriginalVolume = Number(originalVolume, "原声音量") / 100;
        options.VoiceVolume = Number(voiceVolume, "旁白音量") / 100;
        options.MusicVolume = Number(musicVolume, "音乐音量") / 100;
        options.Music = music.Text.Trim();
        options.Output = output.Text.Trim();
        options.Captions.Visible = captions.IsChecked == true;
        options.Captions.Font = fonts.SelectedItem as string ?? CoverProduction.Fonts[0];
        options.Captions.Size = Number(fontSize, "字幕大小");
        options.Captions.Bottom = Number(bottom, "字幕位置");
        options.Captions.TextColor = textColor.Text.Trim();
        options.Captions.OutlineColor = outlineColor.Text.Trim();
        options.Captions.OutlineSize = Number(outlineSize, "描边宽度");
        options.Captions.Opacity = Number(opacity, "不透明度") / 100;
    }

    /// <summary>
    /// Parses in the current culture, so "1,5" is 1.5 in a comma-decimal locale. NaN and infinity
    /// pass TryParse with NumberStyles.Float and are rejected separately.
    /// </summary>
    private static double Number(TextBox box, string label)
    {
        if (!double.TryParse(box.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var value) || !double.IsFinite(value))
            throw new ArgumentException($"请填写有效的{label}。");
        return value;
    }
    /// <summary>
    /// Output buttons start disabled and stay that way until LoadSelectedAsync loads a document.
    /// The tooltip still shows on the disabled button to explain why.
    /// </summary>
    private void OutputCommand(string name, Func<Task> action, bool accent = false)
    {
        var button = Command(name, action, accent);
        button.IsEnabled = false;
        button.ToolTip = "先匹配画面并检查结果，再选择输出方式。";
        ToolTipService.SetShowOnDisabled(button, true);
        outputCommands.Add(button);
    }
    /// <summary>
    /// The click handler checks that the dialog is idle, then runs the action. Cancellation becomes
    /// a "stopped" message, and any other exception becomes user text, so no exception escapes the
    /// async handler.
    /// </summary>
    private Button Action(string name, Func<Task> action)
    {
        var button = new Button { Content = name, Margin = new(0, 4, 8, 4), Padding = new(12, 8, 12, 8) };
        AutomationProperties.SetName(button, name);
        button.Click += async (_, _) => { try { RequireIdle(); await action(); } catch (OperationCanceledException) { Message.Text = "已停止，准备好的内容保留。"; } catch (Exception exn) { Message.Text = StudioUserText.Reason(exn); } };
        return button;
    }
    private static Border Card(UIElement child) => new() { Background = DubbingDialog.Paint("#202224"), BorderBrush = DubbingDialog.Paint("#34373B"), BorderThickness = new(1), CornerRadius = new(12), Padding = new(16), Margin = new(0, 8, 0, 10), Child = child };

    /// <summary>
    /// Loads thumbnails for rows that lack one, two at a time. Without a caller token it uses the
    /// window lifetime. A cancellation caused by anything other than the caller's token is
    /// swallowed per row, and other failures are only traced. Progress reports the number of
    /// finished rows out of the rows that started without a thumbnail.
    /// </summary>
    private async Task LoadThumbnailsAsync(CancellationToken token = default, Action<int, int>? progress = null)
    {
        using var gate = new SemaphoreSlim(2);
        var rows = materials.Where(r => r.Thumbnail is null).ToArray();
        var effectiveToken = token.CanBeCanceled ? token : uiLifetime.Token;
        var completed = 0;
        await Task.WhenAll(rows.Select(async row =>
        {
            await gate.WaitAsync(effectiveToken);
            try { row.Thumbnail = await MediaAssets.ThumbnailAsync(row.Info, effectiveToken); }
            catch (OperationCanceledException) when (!token.IsCancellationRequested) { }
            catch (Exception exn) { Trace.TraceWarning("智能混剪缩略图：{0}", exn); }
            finally { gate.Release(); progress?.Invoke(Interlocked.Increment(ref completed), rows.Length); }
        }));
    }

    private async Task AddAudioAsync()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = "添加已有声音，可从视频保留原声", Filter = "视频、图片与音频|*.mp4;*.mov;*.mkv;*.avi;*.webm;*.m4v;*.ts;*.wmv;*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.mp3;*.wav;*.m4a;*.flac;*.aac;*.ogg;*.wma", Multiselect = true };
        if (dialog.ShowDialog(DialogOwner) != true) return;
        await ImportAudioAsync(dialog.FileNames);
    }

    /// <summary>
    /// Each file is probed, and one without an audio track throws, which stops the loop. Files read
    /// before it stay in the list and are saved by the catch block. Checking audio mode can swap
    /// the list first. A lone blank input is then dropped, and the list is capped at 20.
    /// </summary>
    private async Task ImportAudioAsync(IEnumerable<string> paths)
    {
        if (importing) throw new IOException("请等待当前素材读取完成。");
        var files = paths.ToArray();
        if (files.Length == 0) return;
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(uiLifetime.Token);
        using var progress = OperationProgressSession.Start(DialogOwner, "智能混剪 · 读取声音", cancellation.Cancel);
        var wasEnabled = Body.IsEnabled;
        importing = true;
        Body.IsEnabled = false;
        try
        {
            for (var index = 0; index < files.Length; index++)
            {
                var path = files[index];
                cancellation.Token.ThrowIfCancellationRequested();
                progress.Report("读取声音：" + Path.GetFileName(path), null, index, files.Length);
                var information = await new Transcoder().ProbeAsync(path, cancellation.Token);
                if (information.AudioTracks == 0) throw new IOException("所选文件没有声音：" + Path.GetFileName(path));
                audioMode.IsChecked = true;
                if (inputs.Count == 1 && inputs[0].Text.Length == 0 && inputs[0].Audio.Length == 0) inputs.Clear();
                if (inputs.Count >= 20) throw new IOException("每批最多20份内容。");
                // Keep the stem immediately recognisable in narrow lists while capping long names safely.
                var name = Path.GetFileNameWithoutExtension(path);
                // Cuts names to 80 UTF-16 units. If unit 80 would leave a high surrogate at index
                // 79 without its pair, the cut falls back to 79 units.
                if (name.Length > 80) name = name[..(char.IsHighSurrogate(name[79]) ? 79 : 80)];
                var input = new SmartMixInput { Name = name, Audio = path, AudioInfo = information };
                inputs.Add(input); inputList.SelectedItem = input;
                progress.Report("已读取声音：" + Path.GetFileName(path), (index + 1d) / files.Length, index + 1, files.Length);
            }
            progress.Report("保存声音与当前选择");
            await SaveTaskAsync();
            Message.Text = "声音已添加，任务与当前选择已保存。"; progress.Complete(Message.Text);
        }
        catch (OperationCanceledException)
        {
            // Pausing still tries to save what was read, and the message tells whether that save
            // worked.
            progress.Paused(await PreserveImportedChoicesAsync() ? "已暂停。已读取的声音和当前选择已保存，可继续添加。" : "已暂停。已读取的声音保留在当前窗口，请手动保存任务。"); throw;
        }
        catch (Exception exn)
        {
            await PreserveImportedChoicesAsync();
            progress.Fail(exn); throw;
        }
        finally
        {
            importing = false;
            // Once the window is closing, Body is left alone, because the dialog is being torn
            // down.
            if (!uiLifetime.IsCancellationRequested) Body.IsEnabled = wasEnabled;
        }
    }

    /// <summary>
    /// Paths are made absolute, duplicates are removed case-insensitively, and materials already
    /// present are skipped. The 500 limit counts existing rows. For example, 480 existing plus 30
    /// new throws before anything is probed.
    /// </summary>
    private async Task ImportAsync(string[] paths)
    {
        if (importing) throw new IOException("请等待当前素材读取完成。");
        paths = paths.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).Where(path => !materials.Any(row => row.Info.Path.Equals(path, StringComparison.OrdinalIgnoreCase))).ToArray();
        if (paths.Length + materials.Count > 500) throw new IOException("每批最多500份画面素材，请分批添加。");
        if (paths.Length == 0) return;
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(uiLifetime.Token);
        using var progress = OperationProgressSession.Start(DialogOwner, "智能混剪 · 读取画面素材", cancellation.Cancel);
        var wasEnabled = Body.IsEnabled;
        importing = true;
        Body.IsEnabled = false;
        try
        {
            var failed = 0;
            var completed = 0;
            foreach (var path in paths)
            {
                cancellation.Token.ThrowIfCancellationRequested();
                progress.Report("读取画面：" + Path.GetFileName(path), completed: completed, total: paths.Length);
                if (!materials.Any(r => r.Info.Path.Equals(Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase)))
                {
                    try
                    {
                        var information = await new Transcoder().ProbeAsync(path, cancellation.Token);
                        // Audio-only and HDR files are counted as failures instead of being added.
                        if (information.Kind != MediaKind.Audio && !information.Hdr) materials.Add(new SmartMixMaterialRow { Info = information });
                        else failed++;
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception exn) { failed++; Trace.TraceWarning("智能混剪素材读取失败：{0}", exn); }
                    completed++;
                    UpdateMaterialHint();
                    progress.Report("已检查画面：" + Path.GetFileName(path), completed / (double)paths.Length, completed, paths.Length);
                }
            }
            progress.Report("准备素材缩略图");
            // Thumbnails use the import's token here, so pausing stops them and reaches the pause
            // handler.
            await LoadThumbnailsAsync(cancellation.Token, (done, total) => progress.Report("准备素材缩略图", null, done, total));
            cancellation.Token.ThrowIfCancellationRequested();
            progress.Report("保存素材与当前选择");
            await SaveTaskAsync();
            Message.Text = failed == 0 ? "画面素材已添加，任务与当前选择已保存。" : $"已添加可用素材并保存，{failed} 份未读取，请检查文件后重试。";
            // The materials that were read are saved either way. A partial failure is still
            // reported through Fail, so the progress window shows the count of unread files.
            if (failed == 0) progress.Complete(Message.Text); else progress.Fail(new IOException(Message.Text));
        }
        catch (OperationCanceledException)
        {
            progress.Paused(await PreserveImportedChoicesAsync() ? "已暂停。已读取的素材和当前选择已保存，可继续添加。" : "已暂停。已读取的素材保留在当前窗口，请手动保存任务。"); throw;
        }
        catch (Exception exn)
        {
            await PreserveImportedChoicesAsync();
            progress.Fail(exn); throw;
        }
        finally
        {
            importing = false;
            if (!uiLifetime.IsCancellationRequested) Body.IsEnabled = wasEnabled;
        }
    }

    /// <summary>
    /// Used from catch blocks. It never throws and returns whether the save succeeded.
    /// </summary>
    private async Task<bool> PreserveImportedChoicesAsync()
    {
        try { await SaveTaskAsync(); return true; }
        catch (Exception exn) { Trace.TraceWarning("智能混剪已读取素材保存失败：{0}", exn); return false; }
    }

    private void UpdateMaterialHint() => materialHint.Text = $"已添加 {materials.Count} 份画面 · 视频 {materials.Count(m => m.Info.Kind == MediaKind.Video)} 份 · 图片 {materials.Count(m => m.Info.Kind == MediaKind.Image)} 份";

    /// <summary>
    /// The order matters: read the editors, flush pending review edits, make sure the folder
    /// exists, store the options, then the session, and finally the task-list entry. The entry is
    /// matched by its request file path, and a new one is created if none matches. A task that is
    /// not "进行中" is marked paused.
    /// </summary>
    private async Task SaveTaskAsync()
    {
        RequireIdle();
        ReadOptions(true);
        await SaveReviewAsync();
        Directory.CreateDirectory(Folder);
        await PersistOptionsAsync(options);
        session!.Options = options;
        await session.SaveAsync(Folder);
        var request = Path.Combine(Folder, "制作任务.json");
        var task = (await StudioTasks.ListAsync()).FirstOrDefault(t => t.Request == request) ?? new() { Name = "智能混剪", Kind = "utility", Folder = Folder, Request = request };
        if (task.State != "进行中") { task.State = "已暂停"; task.Stage = "已保存，可继续制作"; }
        await StudioTasks.SaveAsync(task);
        Message.Text = "任务和当前选择已保存。";
    }

    /// <summary>
    /// Data derived on disk is merged into the live inputs without overwriting it. A stored random
    /// voice fills only an empty slot, and audio probe data is reused only when the audio path is
    /// unchanged. The same rule applies to the background music.
    /// </summary>
    private async Task ReloadResultsAsync()
    {
        session = await SmartMixSession.LoadAsync(Folder);
        var selected = (resultGrid.SelectedItem as SmartMixJob)?.Id;
        foreach (var input in options.Inputs)
        {
            var stored = session.Options.Inputs.FirstOrDefault(i => i.Id == input.Id);
            if (stored is not null)
            {
                input.RandomVoice ??= stored.RandomVoice;
                if (input.Audio == stored.Audio) input.AudioInfo ??= stored.AudioInfo;
            }
        }
        if (options.Music == session.Options.Music) options.MusicInfo ??= session.Options.MusicInfo;
        binding = true;
        try
        {
            // Only jobs from the session's current batch are listed. The previous selection is
            // kept by Id, otherwise the first job is selected.
            var batch = session.Jobs.Where(j => j.Batch == session.Batch).ToList();
            resultGrid.ItemsSource = batch;
            resultGrid.SelectedItem = batch.FirstOrDefault(j => j.Id == selected) ?? batch.FirstOrDefault();
        }
        finally { binding = false; }
        await LoadSelectedAsync();
    }

    private SmartMixJob SelectedJob() => resultGrid.SelectedItem as SmartMixJob ?? throw new IOException("请选择一份匹配结果。");

    /// <summary>
    /// The fingerprint covers the creation inputs. If it differs from the one recorded at the last
    /// matching run, the clips no longer belong to the current content, so editing is refused.
    /// </summary>
    private void EnsurePreparedInputs()
    {
        if (options.CreationFingerprint() != session!.PreparedCreationFingerprint) throw new IOException("制作内容或声音设置已改变，请先点击匹配画面。已生成的相同声音会复用。");
    }

    /// <summary>
    /// The version is bumped first, so an earlier load still in flight drops its result. Pending
    /// edits to the previous job are saved while loadedJob still points at it. Clips come from the
    /// non-audio tracks only.
    /// </summary>
    private async Task LoadSelectedAsync()
    {
        // `unchecked` lets the counter wrap instead of throwing. Only equality is ever compared.
        var version = unchecked(++selectionVersion);
        await SaveReviewAsync();
        StopPlayer();
        var job = resultGrid.SelectedItem as SmartMixJob;
        CompositionDocument? document = null;
        if (job is not null && File.Exists(job.ProjectFile)) document = await SmartMixProduction.ReadDocumentAsync(job, uiLifetime.Token);
        if (version != selectionVersion) return;
        selectedDocument = document;
        loadedJob = job;
        foreach (var button in outputCommands) button.IsEnabled = document is not null;
        clipGrid.ItemsSource = document?.Project.Tracks.Where(t => !t.AudioOnly).SelectMany(t => t.Clips).Select(c => new SmartMixClipRow { Clip = c }).ToList();
        captionGrid.ItemsSource = document?.Project.Captions.Cues.Select(c => new SmartMixCaptionRow { Cue = c }).ToList();
        // Shows the job's error if it has one. Otherwise it shows the name and seconds, followed
        // by one line per warning.
        reviewHint.Text = job is null ? "先匹配画面，再检查字幕和片段。" : (job.Error.Length > 0 ? job.Error : $"{job.Name} · {job.Seconds:0.##} 秒" + (job.Warnings.Count > 0 ? "\n" + string.Join("\n", job.Warnings) : ""));
    }

    /// <summary>
    /// Pending cell and row edits are committed first, so edits in progress are included. The
    /// presentation options are applied and the document is validated. The stored and edited
    /// versions are compared by hashing their serialised forms on the thread pool, and the file is
    /// written only when they differ. For example, correcting a caption changes the hash, which
    /// clears that job's video and draft and marks it "待生成".
    /// </summary>
    private async Task SaveReviewAsync()
    {
        captionGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        captionGrid.CommitEdit(DataGridEditingUnit.Row, true);
        if (selectedDocument is null || loadedJob is null) return;
        // Prefers the session's own job instance, so the state change below is saved with the
        // session.
        var job = session!.Jobs.FirstOrDefault(j => j.Id == loadedJob.Id) ?? loadedJob;
        // While the base dialog is busy, the options are left as they are instead of being re-read
        // from the editors.
        if (!Busy) ReadOptions(true);
        SmartMixProduction.ApplyPresentation(selectedDocument, options);
        selectedDocument.Validate();
        var snapshot = selectedDocument.Clone();
        await reviewSaveGate.WaitAsync(uiLifetime.Token);
        try
        {
            if (await Task.Run(async () =>
            {
                var differs = DubbingProject.Hash(JsonSerializer.Serialize(await SmartMixProduction.ReadDocumentAsync(job, uiLifetime.Token), JsonStore.Options))
                    != DubbingProject.Hash(JsonSerializer.Serialize(snapshot, JsonStore.Options));
                if (differs) await JsonStore.SaveAsync(job.ProjectFile, snapshot, uiLifetime.Token);
                return differs;
            }, uiLifetime.Token))
            {
                job = session.Jobs.FirstOrDefault(j => j.Id == job.Id) ?? job;
                job.Video = "";
                job.Draft = "";
                job.State = "待生成";
                job.Error = "";
                await session.SaveAsync(Folder, uiLifetime.Token);
            }
        }
        finally { reviewSaveGate.Release(); }
    }

    /// <summary>
    /// The preview is cached under a hash of source, stamp, start and end. A cached file that is
    /// not a video, or is shorter than min(10, clip length) minus 0.15 s, is renamed aside. A new
    /// preview is rendered into a temporary name, probed, and only then moved to the key name, so a
    /// half-written file never takes that name.
    /// </summary>
    private async Task PreviewClipAsync()
    {
        var row = clipGrid.SelectedItem as SmartMixClipRow ?? throw new IOException("请选择要查看的画面。");
        var clip = row.Clip;
        var version = selectionVersion;
        StopPlayer();
        // WaitAsync with zero timeout returns false at once when another preview holds the gate.
        if (!await previewGate.WaitAsync(0, uiLifetime.Token)) throw new IOException("画面正在准备，请稍候。");
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(uiLifetime.Token);
        using var progress = OperationProgressSession.Start(DialogOwner, "智能混剪 · 准备画面预览", cancellation.Cancel);
        var wasEnabled = Body.IsEnabled;
        previewing = true;
        Body.IsEnabled = false;
        try
        {
            var cache = Path.Combine(Folder, "查看画面");
            Directory.CreateDirectory(cache);
            var key = DubbingProject.Hash(clip.Source + clip.Info.Stamp + clip.Start + clip.End);
            var file = Path.Combine(cache, key + ".mp4");
            if (File.Exists(file))
            {
                progress.Report("检查已保存的预览文件");
                try
                {
                    var existing = await new Transcoder().ProbeAsync(file, cancellation.Token);
                    if (existing.Kind != MediaKind.Video || existing.Duration < Math.Min(10, clip.Duration) - 0.15) File.Move(file, file + ".损坏_" + Guid.NewGuid().ToString("N"));
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception) { File.Move(file, file + ".损坏_" + Guid.NewGuid().ToString("N")); }
            }
            if (!File.Exists(file))
            {
                Message.Text = "正在准备查看画面，请稍候。";
                var partial = Path.Combine(cache, ".准备_" + Guid.NewGuid().ToString("N") + ".mp4");
                try
                {
                    var length = Math.Min(10, clip.Duration);
                    progress.Report("正在生成所选画面预览");
                    var arguments = new List<string> { "-v", "error", "-nostdin", "-y", "-threads", "2", "-progress", "pipe:1", "-nostats" };
                    // Images are looped into a video stream. For videos, `-ss` is placed before
                    // `-i` so the input is seeked to the clip start.
                    if (clip.Info.Kind == MediaKind.Image) arguments.AddRange(["-loop", "1"]);
                    else arguments.AddRange(["-ss", clip.Start.ToString(CultureInfo.InvariantCulture)]);
                    arguments.AddRange(["-i", clip.Source, "-t", length.ToString(CultureInfo.InvariantCulture), "-vf", "scale=640:640:force_original_aspect_ratio=decrease,setsar=1", "-c:v", "libx264", "-preset", "ultrafast", "-pix_fmt", "yuv420p", "-c:a", "aac", "-threads", "2", "-movflags", "+faststart", partial]);
                    // Progress is the reported out_time_us divided by the preview length. For
                    // example, out_time_us=5000000 with a 10 s length gives 0.5, and the value is
                    // clamped to 0–1.
                    await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, arguments, cache, cancellation.Token, line => { if (line.StartsWith("out_time_us=", StringComparison.Ordinal) && double.TryParse(line.AsSpan(12), NumberStyles.Float, CultureInfo.InvariantCulture, out var microseconds)) progress.Report("正在生成所选画面预览", Math.Clamp(microseconds / 1_000_000 / length, 0, 1)); });
                    progress.Report("检查预览文件");
                    await new Transcoder().ProbeAsync(partial, cancellation.Token);
                    cancellation.Token.ThrowIfCancellationRequested();
                    File.Move(partial, file);
                }
                finally { if (File.Exists(partial)) File.Delete(partial); }
            }
            cancellation.Token.ThrowIfCancellationRequested();
            // The file stays in the cache, but it is not played if the user has meanwhile selected
            // a different result.
            if (version != selectionVersion) { progress.Paused("预览文件已准备并保留，当前结果已切换，请重新选择画面。"); return; }
            player.Source = new Uri(file);
            player.Play();
            playing = true;
            Message.Text = "正在查看所选来源画面。";
            progress.Complete("画面预览已准备，可以在播放器中检查来源。");
        }
        catch (OperationCanceledException) { progress.Paused("预览准备已暂停。原声音、字幕、镜头和已完成的预览文件保留。"); throw; }
        catch (Exception exn) { progress.Fail(exn); throw; }
        finally
        {
            previewing = false;
            if (!uiLifetime.IsCancellationRequested) Body.IsEnabled = wasEnabled;
            previewGate.Release();
        }
    }

    /// <summary>
    /// Options and the fingerprint are checked first, so the clips still match the content. A
    /// replacement must not be audio-only or HDR. A video must also cover the clip length within 1
    /// ms; a 4.1995 s video passes for a 4.2 s clip. The selection version and job are checked
    /// again after each await.
    /// </summary>
    private async Task ReplaceClipAsync()
    {
        ReadOptions();
        EnsurePreparedInputs();
        var row = clipGrid.SelectedItem as SmartMixClipRow ?? throw new IOException("请选择要替换的画面。");
        var document = selectedDocument ?? throw new IOException("请先选择结果。");
        var version = selectionVersion;
        var job = loadedJob ?? throw new IOException("请先选择结果。");
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = "选择替换画面，保留原有时长和声音", Filter = "视频、图片与音频|*.mp4;*.mov;*.mkv;*.avi;*.webm;*.m4v;*.ts;*.wmv;*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.mp3;*.wav;*.m4a;*.flac;*.aac;*.ogg;*.wma" };
        if (dialog.ShowDialog(DialogOwner) != true) return;
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(uiLifetime.Token);
        using var progress = OperationProgressSession.Start(DialogOwner, "智能混剪 · 替换所选画面", cancellation.Cancel);
        var wasEnabled = Body.IsEnabled;
        previewing = true;
        Body.IsEnabled = false;
        try
        {
            progress.Report("读取替换画面：" + Path.GetFileName(dialog.FileName));
            var information = await new Transcoder().ProbeAsync(dialog.FileName, cancellation.Token);
            if (information.Kind == MediaKind.Audio || information.Hdr || information.Kind != MediaKind.Image && information.Duration < row.Clip.Duration - .001) throw new IOException("替换画面需要覆盖当前片段时长，请选择更长的视频或图片。");
            if (version != selectionVersion || loadedJob?.Id != job.Id) throw new IOException("当前结果已切换，请回到需要替换的结果重新选择画面。");
            progress.Report("核对替换画面的重复与避让范围");
            // Unless repeats are allowed, the replacement is checked against reuse rules before
            // anything changes.
            if (!options.AllowRepeat) await SmartMixProduction.CheckReplacementAsync(session!, job, row.Clip.Id, information, row.Clip.Duration, cancellation.Token);
            if (options.ExcludedRanges.Count > 0)
            {
                var replacementHash = await ProjectTransport.HashAsync(information.Path, cancellation.Token);
                // Excluded ranges are matched by content hash, so a renamed copy is still caught.
                // The replacement starts at 0, so any range overlapping [0, clip length) rejects
                // it. For example, a range of 3–8 s rejects a 4.2 s clip.
                if (options.ExcludedRanges.Any(range => range.SourceHash.Equals(replacementHash, StringComparison.OrdinalIgnoreCase) && range.Start < row.Clip.Duration && range.End > 0))
                    throw new IOException("替换画面的前段包含已确认避开的文件内容，改名副本也需要避开；请换一个来源。原声音与字幕保留。");
            }
            cancellation.Token.ThrowIfCancellationRequested();
            if (version != selectionVersion || loadedJob?.Id != job.Id) throw new IOException("当前结果已切换，请回到需要替换的结果重新选择画面。");
            progress.Report("保存替换画面与原声音字幕");
            // All edits go to a clone, so a failure leaves the shown document untouched. The
            // replacement keeps the clip's Id and duration, starts at 0, and is framed to the
            // aspect the original clip had on this canvas.
            var clone = document.Clone();
            var clipTrack = clone.Project.Tracks.First(t => t.Clips.Any(c => c.Id == row.Clip.Id));
            var index = clipTrack.Clips.FindIndex(c => c.Id == row.Clip.Id);
            var desired = CanvasRatios.Aspect(document.AspectRatio, row.Clip.Info.DisplayAspect);
            clipTrack.Clips[index] = row.Clip with { Source = information.Path, Info = information, Start = 0, End = row.Clip.Duration, Frame = CanvasFit.Apply(new(), information.DisplayAspect, desired, options.Fill) };
            // Runs after the swap. It drops any old entry for the new path, plus every entry no
            // longer used by a clip, so the old source disappears if this was its only clip.
            clone.Library.RemoveAll(i => i.Path.Equals(information.Path, StringComparison.OrdinalIgnoreCase) || !clone.Project.Tracks.SelectMany(t => t.Clips).Any(c => c.Source.Equals(i.Path, StringComparison.OrdinalIgnoreCase)));
            clone.Library.Add(information);
            clone.Validate();
            // The clone now differs from the stored file, so SaveReviewAsync writes it and resets
            // the job to pending. LoadSelectedAsync then rebuilds the grids from disk.
            selectedDocument = clone;
            await SaveReviewAsync();
            await LoadSelectedAsync();
            Message.Text = "画面已替换，声音与字幕时序保留。";
            progress.Complete("画面已替换并保存，原声音、字幕与时序保留。");
        }
        catch (OperationCanceledException) { progress.Paused("替换准备已暂停，原画面、声音与字幕保留。"); throw; }
        catch (Exception exn) { progress.Fail(exn); throw; }
        finally
        {
            previewing = false;
            if (!uiLifetime.IsCancellationRequested) Body.IsEnabled = wasEnabled;
        }
    }

    /// <summary>
    /// Close releases the media file, and clearing Source leaves nothing for the Play / Pause
    /// toggle to resume.
    /// </summary>
    private void StopPlayer()
    {
        playing = false;
        player.Stop();
        player.Close();
        player.Source = null;
    }
}

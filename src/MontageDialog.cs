/*
 * A dialog that builds montage videos from the normal-speed video clips already on the project's
 * track, in one of three modes: story, beat-synced or batch. One shared MontageOptions object is
 * loaded from saved preferences, filled in from the controls by Read, checked against the
 * document, and passed to MontageProduction.RunAsync inside Begin. The finished run is kept in
 * generated; its results fill the list that drives playback, applying to the track and
 * StoredResult. When the window loads, it restores a run from an earlier session if a completion
 * record exists inside the task folder.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Path = System.IO.Path;

namespace VideoWorkbench;

/// <summary>规则混剪：选择视频片段，按剧情、节奏或批量方式生成混剪视频，可播放检查或应用到轨道。</summary>
internal sealed class MontageDialog : UtilityDialog
{
    /// <summary>
    /// A single instance that Read, UpdateMode and the reshuffle button all change in place; the
    /// same object is handed to the production run.
    /// </summary>
    readonly MontageOptions options;
    readonly ComboBox reading = new() { ItemsSource = new ReadingChoice[] { new("qwen3.5-plus", "综合解读（推荐）"), new("qwen3.6-plus", "深入解读"), new("qwen3-vl-32b-instruct", "画面解读一"), new("qwen3-vl-30b-a3b-instruct", "画面解读二") }, SelectedValuePath = "Id", MinHeight = 40 };
    readonly StackPanel storyFields = new();
    readonly TextBox musicVolume = new();
    readonly ComboBox mode = new() { ItemsSource = new[] { "剧情混剪", "节奏卡点", "批量混剪" }, MinHeight = 40 };
    /// <summary>
    /// One role picker per clip, keyed by clip id; they are shown only in batch mode, and Read
    /// keeps only the entries for checked clips.
    /// </summary>
    readonly Dictionary<Guid, ComboBox> roles = new();
    /// <summary>
    /// Stays empty until the first UpdateMode call, which lets UpdateMode tell the initial setup
    /// apart from a later switch.
    /// </summary>
    string activeMode = "";
    readonly TextBox batchCount = new();
    readonly TextBox segment = new();
    readonly StackPanel batchFields = new();
    readonly TextBox target = new(), music = new(), bpm = new(), offset = new();
    readonly ComboBox beatCount = new() { ItemsSource = new[] { 1, 2, 4, 8 }, MinHeight = 40 };
    readonly StackPanel beatFields = new();
    /// <summary>
    /// Index 0 has its label replaced but keeps its position, so a selected index still maps
    /// directly into CanvasRatios.Values in Read.
    /// </summary>
    readonly ComboBox ratio = new() { ItemsSource = CanvasRatios.Labels.Select((label, index) => index == 0 ? "跟随当前画面" : label).ToArray(), MinHeight = 40 };
    readonly CheckBox original = new() { Content = "保留素材原声" };
    readonly ComboBox results = new() { MinHeight = 40 };
    readonly TextBlock explanation = StudioDialog.Text(""), summary = StudioDialog.Text("");
    readonly Dictionary<Guid, CheckBox> sources = new();
    readonly Button play, apply;
    /// <summary>
    /// Null until a run finishes or a saved run is restored; GenerateAsync clears it before
    /// starting a new run.
    /// </summary>
    MontageRun? generated;

    protected override CompositionDocument? StoredResult => SelectedResult()?.Document;

    internal MontageDialog(CompositionDocument document, Guid selected, string? folder = null)
        : base("规则混剪", "选择视频并确定制作方式，自动整理镜头、生成混剪视频。完成后可播放检查，也能应用到轨道继续调整。", "montage", document, folder)
    {
        Width = 1080; Height = 800;
        MinWidth = 720;
        MinHeight = 580;
        options = LoadOptions<MontageOptions>(LoadPreferences);
        // Only video clips that are not reversed and last at least half a second are offered,
        // ordered by their position on the track.
        var all = Document.Project.Clips.Where(c => c.Info.Kind == MediaKind.Video && !c.Reversed && c.Duration >= .5)
            .OrderBy(c => c.At).ToArray();
        if (all.Length == 0) throw new IOException("请先把正常播放的视频加入轨道，再打开规则混剪。");
        // With no saved clip list, the clip passed in is preselected if it qualifies; otherwise
        // the first 30 qualifying clips are checked.
        if (options.Clips.Count == 0)
            options.Clips = selected != Guid.Empty && all.Any(c => c.Id == selected) ? [selected] : all.Take(30).Select(c => c.Id).ToList();
        // If the saved mode is not one of the three entries, nothing is selected, and UpdateMode
        // falls back to story mode.
        mode.SelectedItem = options.Mode;
        StudioDialog.Field(Body, "混剪方式", mode);
        Body.Children.Add(explanation);
        var pool = new WrapPanel { Margin = new(0, 8, 0, 16) };
        foreach (var clip in all)
        {
            var check = new CheckBox { IsChecked = options.Clips.Contains(clip.Id), Content = new TextBlock { Text = $"{Path.GetFileName(clip.Source)} · {clip.Duration:0.#}秒", TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 260 }, ToolTip = $"{clip.Source}\n所选范围：{clip.Start:0.##}至{clip.End:0.##}秒", VerticalAlignment = VerticalAlignment.Center, Margin = new(10) };
            // A clip with no saved role starts on "自动".
            var cut = new ComboBox { ItemsSource = MontageProduction.BatchRoles, SelectedItem = options.Roles.GetValueOrDefault(clip.Id, "自动"), MinHeight = 36, Margin = new(10, 0, 10, 10) };
            roles.Add(clip.Id, cut);
            var item = new StackPanel(); item.Children.Add(check); item.Children.Add(cut);
            sources.Add(clip.Id, check);
            pool.Children.Add(new Border { Child = item, Width = 310, MinHeight = 52, Margin = new(0, 0, 10, 10), CornerRadius = new(10), Background = DubbingDialog.Paint("#24282B") });
        }
        Body.Children.Add(StudioDialog.Text("勾选要使用的视频片段（最多30个）"));
        Body.Children.Add(pool);
        reading.SelectedValue = options.Model;
        StudioDialog.Field(storyFields, "剧情解读方式", reading);
        Body.Children.Add(storyFields);
        var timing = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2 };
        target.Text = options.TargetSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // A saved ratio that is not in CanvasRatios.Values gives index -1, which leaves nothing
        // selected; Read then stores "source".
        ratio.SelectedIndex = Array.IndexOf(CanvasRatios.Values, options.Ratio);
        StudioDialog.Field(timing, "目标时长（秒）", target);
        StudioDialog.Field(timing, "画面比例", ratio);
        Body.Children.Add(timing);
        var background = new DockPanel();
        var choose = new Button { Content = "选择音乐", Padding = new(14, 9, 14, 9), Margin = new(10, 0, 0, 0) };
        DockPanel.SetDock(choose, Dock.Right);
        background.Children.Add(choose);
        music.Text = options.Music;
        music.MinHeight = 40;
        background.Children.Add(music);
        Body.Children.Add(StudioDialog.Text("背景音乐（可留空）"));
        Body.Children.Add(background);
        choose.Click += (_, _) =>
        {
            var open = new OpenFileDialog { Filter = "声音文件|*.mp3;*.wav;*.m4a;*.aac;*.flac;*.ogg", Title = "选择背景音乐" };
            if (open.ShowDialog(DialogOwner) == true) music.Text = open.FileName;
        };
        // Volume is stored as a fraction but edited as a percentage, so a stored 0.35 shows as
        // "35".
        musicVolume.Text = (options.MusicVolume * 100).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
        StudioDialog.Field(Body, "音乐音量（0至100）", musicVolume);
        var beatOptions = new System.Windows.Controls.Primitives.UniformGrid { Columns = 3 };
        bpm.Text = options.Bpm.ToString(System.Globalization.CultureInfo.InvariantCulture);
        offset.Text = options.BeatOffset.ToString(System.Globalization.CultureInfo.InvariantCulture);
        beatCount.SelectedItem = options.BeatsPerShot;
        StudioDialog.Field(beatOptions, "每分钟拍数（0为自动）", bpm);
        StudioDialog.Field(beatOptions, "第一拍位置（秒）", offset);
        StudioDialog.Field(beatOptions, "每几拍切换画面", beatCount);
        beatFields.Children.Add(beatOptions);
        beatFields.Margin = new(0, 16, 0, 0);
        Body.Children.Add(beatFields);
        var batchOptions = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2 };
        batchCount.Text = options.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
        segment.Text = options.SegmentSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture);
        StudioDialog.Field(batchOptions, "生成份数（1至20）", batchCount);
        StudioDialog.Field(batchOptions, "单个镜头长度（秒）", segment);
        batchFields.Children.Add(batchOptions);
        var regenerate = new Button { Content = "换一组编排", HorizontalAlignment = HorizontalAlignment.Left, Padding = new(14, 9, 14, 9), Margin = new(0, 8, 0, 0) };
        // The new seed only changes options and takes effect on the next generation; GetInt32(1,
        // int.MaxValue) keeps it positive.
        regenerate.Click += (_, _) => { options.Seed = System.Security.Cryptography.RandomNumberGenerator.GetInt32(1, int.MaxValue); Message.Text = "已更换编排，点击生成混剪制作新的一组。"; };
        batchFields.Children.Add(regenerate);
        Body.Children.Add(batchFields);
        original.IsChecked = options.OriginalSound;
        original.Margin = new(0, 18, 0, 18);
        Body.Children.Add(original);
        Body.Children.Add(new Border { Background = DubbingDialog.Paint("#202725"), CornerRadius = new(12), Padding = new(18), Child = summary });
        StudioDialog.Field(Body, "已完成的视频", results);

        Command("生成混剪", GenerateAsync, true);
        // The video path is opened through the shell, so the system's default player handles it.
        play = Command("播放成品", () => { RequireIdle(); Process.Start(new ProcessStartInfo((SelectedResult() ?? throw new IOException("请先生成混剪视频。")).Video) { UseShellExecute = true }); return Task.CompletedTask; }, false);
        // Closing with DialogResult true hands the selected result's document back as Result.
        apply = Command("应用到轨道", () => { RequireIdle(); Result = (SelectedResult() ?? throw new IOException("请先生成混剪视频。")).Document; DialogResult = true; return Task.CompletedTask; }, false);
        Command("打开文件夹", () => { RequireIdle(); if (generated == null) throw new IOException("请先完成混剪。"); Process.Start(new ProcessStartInfo(generated.Folder) { UseShellExecute = true }); return Task.CompletedTask; }, false);
        mode.SelectionChanged += (_, _) => UpdateMode();
        results.SelectionChanged += (_, _) => UpdateResult();
        // Both calls run before the window is shown, so the mode panels, sound checkbox and
        // summary start out consistent.
        UpdateMode();
        UpdateResult();
        Loaded += async (_, _) =>
        {
            try
            {
                if (options.ResultFolder.Length > 0)
                {
                    // A separator is appended so that a sibling folder with the same prefix is
                    // rejected: for a task folder "D:\a", the path "D:\ab\x" fails while "D:\a\x"
                    // passes.
                    string root = Path.GetFullPath(Folder) + Path.DirectorySeparatorChar;
                    if (!Path.GetFullPath(options.ResultFolder).StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new IOException("任务结果位置无效。");
                    string record = Path.Combine(options.ResultFolder, "完成记录.json");
                    if (File.Exists(record))
                    {
                        // The fallback throws because the file was just checked to exist; any read
                        // or validation error lands in the catch below.
                        generated = await StudioStorage.ReadAsync<MontageRun>(record, static () => throw new IOException("完成记录缺失。"));
                        await MontageProduction.ValidateSavedAsync(generated, CancellationToken.None);
                        PopulateResults();
                    }
                }
            }
            catch (Exception error) { Message.Text = StudioUserText.Reason(error); }
        };
    }

    /// <summary>
    /// Returns null when there is no run or the list index is out of range, for example -1 after
    /// the list is cleared.
    /// </summary>
    MontageResult? SelectedResult() => generated == null || results.SelectedIndex < 0 || results.SelectedIndex >= generated.Results.Count
        ? null : generated.Results[results.SelectedIndex];

    void UpdateMode()
    {
        // Saves the sound choice of the mode being left, so each mode remembers its own checkbox
        // state.
        if (activeMode.Length > 0) options.OriginalSoundChoices[activeMode] = original.IsChecked == true;
        string next = mode.SelectedItem as string ?? "剧情混剪";
        // On the first call for the saved mode, the saved OriginalSound value is used; otherwise
        // the per-mode choice is used, and when there is none, original sound defaults to on only
        // in story mode.
        original.IsChecked = next == options.Mode && activeMode.Length == 0
            ? options.OriginalSound
            : options.OriginalSoundChoices.GetValueOrDefault(next, next == "剧情混剪");
        activeMode = next;
        storyFields.Visibility = next == "剧情混剪" ? Visibility.Visible : Visibility.Collapsed;
        beatFields.Visibility = next == "节奏卡点" ? Visibility.Visible : Visibility.Collapsed;
        batchFields.Visibility = next == "批量混剪" ? Visibility.Visible : Visibility.Collapsed;
        foreach (var cut in roles.Values) cut.Visibility = next == "批量混剪" ? Visibility.Visible : Visibility.Collapsed;
        explanation.Text = next switch
        {
            "节奏卡点" => "根据音乐节拍切换画面。请选择至少与目标时长一样长的音乐；若节拍不清楚，可手动填写每分钟拍数。对白较多的视频建议关闭原声。",
            "批量混剪" => "按开头、中段、结尾组合素材，一次生成多个不同镜头编排的版本。分组可保持自动；份数超过可用组合时会说明原因。可选择成品继续编辑。",
            _ => "按关键情节整理所选视频，保持先后关系并保留完整对白。目标时长为参考，优先保证剧情连贯。需要先设置剧情解读服务。"
        };
    }

    void PopulateResults()
    {
        // A null run sets ItemsSource to null, which empties the list.
        results.ItemsSource = generated?.Results.Select((r, i) => $"{i + 1}. {r.Title} · {r.Document.Project.Duration:0.#}秒").ToList();
        // With a null run, the lifted comparison is false, so the selection becomes -1.
        results.SelectedIndex = generated?.Results.Count > 0 ? 0 : -1;
        UpdateResult();
    }

    void UpdateResult()
    {
        var selected = SelectedResult();
        // Play and apply are enabled only while a valid result is selected.
        if (play != null) play.IsEnabled = selected != null;
        if (apply != null) apply.IsEnabled = selected != null;
        summary.Text = selected == null
            ? "生成后可播放成品，确认镜头、声音和字幕，再应用到轨道继续编辑。"
            : $"{generated?.Mode} · {selected.Title}\n{selected.Shots.Count}个镜头 · {selected.Document.Project.Duration:0.#}秒 · 可继续编辑";
    }

    /// <summary>
    /// Copies the controls into the shared options and returns that same instance. Numbers are
    /// parsed with the invariant culture, so "12.5" is accepted and "12,5" is rejected. Fields that
    /// belong to another mode are not read, so their earlier values stay in options. Bad input
    /// throws an IOException with a message for the user, after which Validate checks the whole set
    /// against the document.
    /// </summary>
    MontageOptions Read()
    {
        if (!double.TryParse(target.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double duration))
            throw new IOException("目标时长请输入秒数。");
        if (!double.TryParse(musicVolume.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double volume) || volume < 0 || volume > 100)
            throw new IOException("音乐音量请输入0至100。");
        options.MusicVolume = volume / 100;
        options.Clips = sources.Where(p => p.Value.IsChecked == true).Select(p => p.Key).ToList();
        options.TargetSeconds = duration;
        options.Mode = mode.SelectedItem as string ?? "";
        // Index -1 (no ratio selected) falls back to "source".
        options.Ratio = ratio.SelectedIndex >= 0 ? CanvasRatios.Values[ratio.SelectedIndex] : "source";
        options.Music = music.Text.Trim();
        options.OriginalSound = original.IsChecked == true;
        options.OriginalSoundChoices[options.Mode] = options.OriginalSound;
        if (options.Mode == "剧情混剪") options.Model = reading.SelectedValue as string ?? "";
        if (options.Mode == "节奏卡点")
        {
            if (!double.TryParse(bpm.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double bpmValue) || !double.TryParse(offset.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double offsetValue))
                throw new IOException("请填写有效的节奏与第一拍位置。");
            options.Bpm = bpmValue;
            options.BeatOffset = offsetValue;
            // If no entry is selected, four beats per shot is used.
            options.BeatsPerShot = beatCount.SelectedItem as int? ?? 4;
        }
        if (options.Mode == "批量混剪")
        {
            if (!int.TryParse(batchCount.Text, out int count) || !double.TryParse(segment.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double length))
                throw new IOException("请填写有效的生成份数与镜头长度。");
            options.Count = count;
            options.SegmentSeconds = length;
            // Roles are kept only for checked clips, and any missing selection becomes "自动".
            options.Roles = roles.Where(p => options.Clips.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value.SelectedItem as string ?? "自动");
        }
        options.Validate(Document);
        return options;
    }

    Task GenerateAsync()
    {
        RequireIdle();
        Read();
        // Clearing the old run first disables play and apply, so a stale result cannot be used
        // while the new one is being built.
        generated = null;
        PopulateResults();
        Begin(options, async token =>
        {
            if (options.Mode == "剧情混剪") AiAccountSetup.Ensure(AiService.Tornerex, token);
            // The options are round-tripped through JSON to get a separate copy, so clearing
            // fields below does not touch the options used for the run.
            var remembered = JsonSerializer.Deserialize<MontageOptions>(JsonSerializer.Serialize(options, JsonStore.Options), JsonStore.Options)!;
            // The clip ids, roles and result folder belong to this document and run, so they are
            // left out of the saved preferences.
            remembered.Clips = []; remembered.Roles = []; remembered.ResultFolder = "";
            await JsonStore.SaveAsync(Preferences, remembered, token);
            generated = await MontageProduction.RunAsync(Document, options, Folder, Progress, token);
            PopulateResults();
            Message.Text = "混剪已完成，请播放核对画面、剧情与声音；满意后可应用到轨道。";
        });
        // Returns at once; the work itself runs inside Begin with its cancellation token.
        return Task.CompletedTask;
    }

    static string Preferences => Path.Combine(StudioStorage.Root, "混剪偏好.json");
    /// <summary>
    /// A missing file, or JSON that deserializes to null, gives default options.
    /// </summary>
    static MontageOptions LoadPreferences() => File.Exists(Preferences)
        ? JsonSerializer.Deserialize<MontageOptions>(File.ReadAllText(Preferences), JsonStore.Options) ?? new() : new();
    /// <summary>
    /// ToString supplies the display name in the combo box, while SelectedValuePath reads Id as the
    /// stored model value.
    /// </summary>
    sealed record ReadingChoice(string Id, string Name)
    {
        public override string ToString() => Name;
    }
}

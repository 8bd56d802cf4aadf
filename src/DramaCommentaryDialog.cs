/*
 * Builds a window that turns one video clip from the composition into a narrated commentary video,
 * and can hand the resulting composition back to the caller. The constructor loads preferences
 * into a shared options object and builds the controls. On load, it redraws the clip preview and
 * tries to restore a finished result from the saved result folder. Read copies control values back
 * into options before GenerateAsync starts the job through Begin. UpdateResult keeps the play and
 * apply buttons and the summary text matched to the generated field.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows.Controls;

namespace VideoWorkbench;

sealed class DramaCommentaryDialog : UtilityDialog
{
    readonly ComboBox clips, voice, length, style, ratio, reading;
    readonly TextBox start, end;
    readonly CheckBox music, cover;
    readonly Image poster;
    readonly TextBlock sourceText, summary, steps;
    readonly Button generate, play, apply;
    /// <summary>
    /// Null until a job finishes or a saved result passes the load-time checks; the play, apply and
    /// open-folder buttons all depend on it.
    /// </summary>
    DramaCommentaryResult? generated;
    /// <summary>
    /// Shared by the controls, Read, the background job and the preference saver; Read overwrites
    /// it from the controls before each run.
    /// </summary>
    DramaCommentaryOptions options;
    static string Preferences => Path.Combine(StudioStorage.Root, "drama-commentary.json");

    /// <summary>
    /// Returns the generated composition when one exists, otherwise falls back to Result.
    /// </summary>
    protected override CompositionDocument StoredResult => generated?.Document ?? Result;

    internal DramaCommentaryDialog(CompositionDocument document, Guid selected = default, string? folder = null)
        : base("短剧解说", "选择短剧片段和解说声音，一键整理剧情、编写解说并生成视频。完成后可播放，也能回到轨道调整。人物关系或对白不清晰时，请核对解说内容。", "drama", document, folder)
    {
        voice = new();
        // Items are doubles so that the saved TargetSeconds, read back as a double in Read,
        // matches an item by equality when selected below.
        length = new() { ItemsSource = new double[] { 30, 60, 90, 120, 180 } };
        style = new() { ItemsSource = new[] { "悬念解说", "客观讲述", "轻松点评" } };
        ratio = new() { ItemsSource = CanvasRatios.Values };
        start = new() { };
        end = new() { };
        // SelectedValuePath makes SelectedValue the Id string, which is what options.Model stores;
        // the list shows Name through ReadingChoice.ToString.
        reading = new()
        {
            ItemsSource = new[]
            {
                new ReadingChoice("qwen3.5-plus", "综合解读（推荐）"),
                new ReadingChoice("qwen3.6-plus", "深入解读"),
                new ReadingChoice("qwen3-vl-32b-instruct", "画面解读一"),
                new ReadingChoice("qwen3-vl-30b-a3b-instruct", "画面解读二")
            },
            SelectedValuePath = nameof(ReadingChoice.Id)
        };
        music = new() { Content = "添加轻背景音乐" };
        cover = new() { Content = "制作新封面" };
        poster = new() { Width = 160, Height = 100, Stretch = System.Windows.Media.Stretch.Uniform, Margin = new(0, 0, 18, 0) };
        sourceText = StudioDialog.Text("");
        summary = StudioDialog.Text("生成后可查看解说文案、播放视频，或应用到轨道继续调整。");
        steps = StudioDialog.Text("整理剧情  →  编写解说  →  匹配画面  →  配音与字幕  →  导出视频");
        Width = 1060; Height = 780; MinWidth = 720;
        options = LoadOptions(LoadPreferences);
        // A clip id saved in options takes priority over the caller's selected id.
        var configured = options.ClipId != Guid.Empty ? options.ClipId : selected;
        // Only video clips that are not reversed and last at least 3 seconds are offered.
        clips = CreatorControls.Clips(Document, clip => clip.Info.Kind == MediaKind.Video && !clip.Reversed && clip.Duration >= 3, configured);
        StudioDialog.Field(Body, "要解说的素材", clips);
        var preview = new DockPanel { Margin = new(0, 12, 0, 18) };
        DockPanel.SetDock(poster, Dock.Left);
        preview.Children.Add(poster);
        preview.Children.Add(sourceText);
        Body.Children.Add(preview);
        steps.Foreground = DubbingDialog.Paint("#80E5DE");
        Body.Children.Add(steps);
        RefreshVoices(options.Voice.Voice.Id);
        length.SelectedItem = options.TargetSeconds;
        // A saved length that is not one of the five listed values leaves nothing selected, so 60
        // seconds is used instead.
        if (length.SelectedIndex < 0) length.SelectedItem = 60d;
        style.SelectedItem = options.Style;
        ratio.SelectedItem = options.Ratio;
        music.IsChecked = options.Music;
        cover.IsChecked = options.Cover;
        reading.SelectedValue = options.Model;
        var settings = new Grid { Margin = new(0, 8, 0, 8) };
        settings.ColumnDefinitions.Add(new()); settings.ColumnDefinitions.Add(new());
        var voiceColumn = new StackPanel { Margin = new(0, 0, 12, 0) };
        var lengthColumn = new StackPanel { Margin = new(12, 0, 0, 0) };
        Grid.SetColumn(lengthColumn, 1);
        settings.Children.Add(voiceColumn); settings.Children.Add(lengthColumn);
        StudioDialog.Field(voiceColumn, "解说声音", voice);
        StudioDialog.Field(lengthColumn, "目标时长（秒）", length);
        StudioDialog.Field(voiceColumn, "解说风格", style);
        StudioDialog.Field(lengthColumn, "画面比例", ratio);
        Body.Children.Add(settings);
        var cloneVoice = new Button { Content = "+ 克隆声音", Padding = new(16, 9, 16, 9), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Background = DubbingDialog.Paint("#42D7CE"), Foreground = DubbingDialog.Paint("#082B29"), Margin = new(0, 0, 0, 16) };
        // Awaits the dialog's Completion even after ShowDialog returns, then reloads the voice
        // list. The cloned voice is selected only when the dialog was accepted; otherwise the
        // previous selection is kept by id.
        cloneVoice.Click += async (_, _) =>
        {
            try
            {
                RequireIdle();
                var dialog = new VoiceCloneDialog { Owner = DialogOwner };
                var accepted = dialog.ShowDialog() == true;
                await dialog.Completion;
                RefreshVoices(accepted ? dialog.Result?.Id : (voice.SelectedItem as DubbingVoice)?.Id);
            }
            catch (Exception ex) { Message.Text = StudioUserText.Reason(ex); }
        };
        Body.Children.Add(cloneVoice);
        var advanced = new Expander { Header = "处理范围与包装", Margin = new(0, 0, 0, 18), IsExpanded = false };
        var advancedBody = new StackPanel { Margin = new(14) };
        var range = new Grid(); range.ColumnDefinitions.Add(new()); range.ColumnDefinitions.Add(new());
        var startColumn = new StackPanel { Margin = new(0, 0, 12, 0) };
        var endColumn = new StackPanel { Margin = new(12, 0, 0, 0) };
        Grid.SetColumn(endColumn, 1);
        range.Children.Add(startColumn); range.Children.Add(endColumn);
        StudioDialog.Field(startColumn, "从第几秒开始（片段内）", start);
        StudioDialog.Field(endColumn, "到第几秒结束（片段内）", end);
        advancedBody.Children.Add(range);
        StudioDialog.Field(advancedBody, "剧情解读", reading);
        music.Margin = new(0, 12, 0, 10);
        cover.Margin = new(0, 8, 0, 8);
        advancedBody.Children.Add(music);
        advancedBody.Children.Add(cover);
        advanced.Content = advancedBody;
        Body.Children.Add(advanced);
        Body.Children.Add(new Border { Background = DubbingDialog.Paint("#202725"), CornerRadius = new(12), Padding = new(18), Child = summary });
        generate = Command("一键生成解说视频", GenerateAsync, true);
        // Opens the finished video with the shell's default handler, and throws if nothing has
        // been generated yet.
        play = Command("播放成品", () => { RequireIdle(); Process.Start(new ProcessStartInfo((generated ?? throw new IOException("请先生成解说视频。")).Video) { UseShellExecute = true }); return Task.CompletedTask; }, false);
        // Hands the generated composition back through Result, and setting DialogResult closes the
        // window.
        apply = Command("应用到轨道", () => { RequireIdle(); var next = generated?.Document ?? throw new IOException("请先生成解说视频。"); Result = next; DialogResult = true; return Task.CompletedTask; }, false);
        Command("打开结果文件夹", () => { RequireIdle(); if (generated is null) throw new IOException("请先生成解说视频。"); Process.Start(new ProcessStartInfo(Path.GetDirectoryName(generated.Video)!) { UseShellExecute = true }); return Task.CompletedTask; }, false);
        // A new clip invalidates everything tied to the old one. Clearing ResultFolder stops the
        // saved result from being reused, and the range resets to the whole clip before the poster
        // reloads. If RequireIdle throws, only the message is shown.
        clips.SelectionChanged += async (_, _) =>
        {
            try
            {
                RequireIdle();
                options.ResultFolder = "";
                generated = null;
                ResetRange();
                UpdateResult();
                await UpdateSourceAsync();
            }
            catch (Exception ex) { Message.Text = StudioUserText.Reason(ex); }
        };
        // Passing true restores the saved range, but only when it belongs to this clip.
        ResetRange(true);
        UpdateResult();
        Loaded += async (_, _) =>
        {
            try
            {
                await UpdateSourceAsync();
                if (!string.IsNullOrWhiteSpace(options.ResultFolder))
                {
                    // Appending the separator makes the prefix check accept only paths inside
                    // Folder; without it, a sibling folder such as "out2" would pass a check
                    // against "out".
                    var root = Path.GetFullPath(Folder) + Path.DirectorySeparatorChar;
                    var candidate = Path.GetFullPath(options.ResultFolder);
                    if (!candidate.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new IOException("任务结果位置无效。");
                    var record = Path.Combine(candidate, "完成记录.json");
                    // A missing record is not an error; the dialog simply starts with no result.
                    if (!File.Exists(record)) return;
                    var saved = await StudioStorage.ReadAsync<DramaCommentaryResult>(record, () => throw new IOException("完成记录缺失。"));
                    generated = saved; generated.Document.Validate();
                    // The saved video must still exist and match its recorded MD5, so a replaced
                    // or edited file is never offered for play or apply.
                    if (!File.Exists(generated.Video) || await Transcoder.Md5Async(generated.Video, CancellationToken.None) != generated.Md5) throw new IOException("保存的成品已丢失或被修改。");
                    UpdateResult();
                }
            }
            catch (Exception ex) { generated = null; UpdateResult(); Message.Text = StudioUserText.Reason(ex); }
        };
    }

    /// <summary>
    /// Selects the voice whose Id matches, or else the first voice; First throws if the list is
    /// empty.
    /// </summary>
    void RefreshVoices(string? id)
    {
        var voices = MultiRoleProduction.Voices();
        voice.ItemsSource = voices;
        voice.SelectedItem = voices.FirstOrDefault(v => v.Id == id) ?? voices.First();
    }

    /// <summary>
    /// Clears the previous result first so that play and apply are disabled during the run. Read
    /// throws on bad input before Begin is reached. The returned task completes at once, while the
    /// job itself runs inside Begin.
    /// </summary>
    Task GenerateAsync()
    {
        RequireIdle();
        generated = null;
        UpdateResult();
        Read();
        Begin(options, async token =>
        {
            // An official voice needs AiService.Both; any other voice needs only
            // AiService.Tornerex.
            AiAccountSetup.Ensure(options.Voice.Voice.Official ? AiService.Both : AiService.Tornerex, token);
            // Preferences are saved before the run, so the choices survive even if generation
            // fails.
            await SavePreferencesAsync(options, token);
            generated = await DramaCommentary.RunAsync(Document, options, Folder, Progress, token);
            UpdateResult();
            Message.Text = "解说视频已完成，请播放核对人物、剧情和画面；也可继续编辑。";
        });
        return Task.CompletedTask;
    }

    /// <summary>
    /// Converts the absolute range in options to seconds within the clip. For example, clip.Start
    /// 10 with saved Start 14.5 and End 40 gives "4.5" and "30". Without a usable saved range, the
    /// boxes show 0 and the clip duration.
    /// </summary>
    void ResetRange(bool restore = false)
    {
        var clip = CreatorControls.Clip(Document, clips);
        var hasSaved = restore && options.ClipId == clip.Id && options.End > options.Start;
        // The "0.###" format with invariant culture keeps at most three decimals and a dot
        // separator, matching how Read parses the text.
        start.Text = ((hasSaved ? options.Start - clip.Start : 0)).ToString("0.###", CultureInfo.InvariantCulture);
        end.Text = ((hasSaved ? options.End - clip.Start : clip.Duration)).ToString("0.###", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The poster is produced asynchronously, so the selection is checked again afterwards. This
    /// stops a slower poster for an earlier clip from replacing the current one.
    /// </summary>
    async Task UpdateSourceAsync()
    {
        var clip = CreatorControls.Clip(Document, clips);
        sourceText.Text = $"{Path.GetFileName(clip.Source)}\n已选择 · {clip.Duration:0.##} 秒\n目标时长为参考，成片会完整保留解说。";
        var selected = clip.Id;
        var path = await CreatorControls.PosterAsync(clip.Source, Path.Combine(Folder, "素材预览"), CancellationToken.None);
        if (clips.SelectedValue is Guid currentId && currentId == selected)
            poster.Source = CreatorControls.Picture(path);
    }

    /// <summary>
    /// Turns clip-local seconds back into absolute ones. For example, clip.Start 10 with boxes "2"
    /// and "32" gives Start 12 and End 42. Range limits are left to options.Validate.
    /// </summary>
    void Read()
    {
        var clip = CreatorControls.Clip(Document, clips);
        if (!double.TryParse(start.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var localStart) ||
            !double.TryParse(end.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var localEnd))
            throw new IOException("处理范围请输入秒数。");
        options.ClipId = clip.Id;
        options.Start = clip.Start + localStart;
        options.End = clip.Start + localEnd;
        options.TargetSeconds = (double?)length.SelectedItem ?? 60;
        options.Style = (style.SelectedItem as string) ?? "";
        options.Ratio = (ratio.SelectedItem as string) ?? "";
        options.Music = music.IsChecked == true;
        options.Cover = cover.IsChecked == true;
        options.Model = (reading.SelectedValue as string) ?? "";
        // A missing voice throws here, before Validate runs.
        options.Voice.Voice = (voice.SelectedItem as DubbingVoice) ?? throw new IOException("请选择解说声音。");
        options.Validate(Document);
    }

    void UpdateResult()
    {
        if (play is not null) play.IsEnabled = generated is not null;
        if (apply is not null) apply.IsEnabled = generated is not null;
        // Shows the script title, a blank line, then each line numbered from 1, such as "1. text",
        // separated by blank lines.
        summary.Text = generated is null
            ? "生成后可查看解说文案、播放视频，或应用到轨道继续调整。"
            : $"{generated.Script.Title}\n\n{string.Join("\n\n", generated.Script.Lines.Select((line, index) => $"{index + 1}. {line.Text}"))}";
    }

    /// <summary>
    /// Without a file, the voice comes from BrandStyles.PreferredVoice, or else from the configured
    /// voice and speech model in TornerexSettings. With a file, a null deserialization falls back
    /// to fresh options. The clip, range and result folder are always cleared.
    /// </summary>
    static DramaCommentaryOptions LoadPreferences()
    {
        if (!File.Exists(Preferences))
            return new DramaCommentaryOptions
            {
                Voice = new DubbingOptions
                {
                    Voice = BrandStyles.PreferredVoice() ?? new DubbingVoice(TornerexSettings.Load().Voice, "解说声音", false),
                    Model = TornerexSettings.Load().SpeechModel
                }
            };
        var value = JsonSerializer.Deserialize<DramaCommentaryOptions>(File.ReadAllText(Preferences), JsonStore.Options)
            ?? new DramaCommentaryOptions();
        value.ClipId = Guid.Empty;
        value.Start = value.End = 0;
        value.ResultFolder = "";
        return value;
    }

    static async Task SavePreferencesAsync(DramaCommentaryOptions options, CancellationToken token)
    {
        // The serialize-then-deserialize round trip makes a separate copy, so clearing the
        // clip-specific fields does not touch the options the running job is using.
        var copy = JsonSerializer.Deserialize<DramaCommentaryOptions>(JsonSerializer.Serialize(options, JsonStore.Options), JsonStore.Options)!;
        copy.ClipId = Guid.Empty;
        copy.Start = copy.End = 0;
        copy.ResultFolder = "";
        await JsonStore.SaveAsync(Preferences, copy, token);
    }

    sealed record ReadingChoice(string Id, string Name) { public override string ToString() => Name; }
}

using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Path = System.IO.Path;

namespace VideoWorkbench;

/// <summary>在原始画面拖出矩形，供视频分析与处理共用。</summary>
sealed class PictureSelection : Canvas
{
    /// <summary>
    /// The image ignores hit testing, so presses over it reach the canvas handlers that start a
    /// drag. Draw sets its size and position to the fitted frame instead of leaving Stretch to lay
    /// it out.
    /// </summary>
    readonly Image picture = new() { IsHitTestVisible = false, Stretch = Stretch.Uniform };
    /// <summary>
    /// The outline also ignores hit testing, so starting a new drag on top of the current selection
    /// still reaches the canvas.
    /// </summary>
    readonly Rectangle outline = new()
    {
        Stroke = CreatorControls.Brush(255, 255, 255), StrokeThickness = 2,
        Fill = CreatorControls.Brush(255, 255, 255, 24), IsHitTestVisible = false
    };
    /// <summary>
    /// Canvas point where the active drag began. It is null when no drag is running, and Drag then
    /// ignores mouse moves.
    /// </summary>
    Point? origin;
    /// <summary>归一化选区，索引为 X、Y、宽度和高度。</summary>
    internal double[] Box { get; set; } = [0.25, 0.1, 0.5, 0.8];

    /// <summary>
    /// Raised only from Drag after a move is accepted. Assigning Box from outside does not raise
    /// it.
    /// </summary>
    internal event Action? SelectionChanged;

    internal PictureSelection()
    {
        Height = 300;
        Background = Brushes.Black;
        ClipToBounds = true;
        Margin = new Thickness(0, 0, 0, 12);
        Children.Add(picture);
        Children.Add(outline);
        // Box holds fractions of the picture frame rather than canvas pixels, so redrawing on
        // every size change keeps the outline over the same part of the image.
        SizeChanged += Resized;
        MouseLeftButtonDown += Start;
        MouseMove += Drag;
        MouseLeftButtonUp += Finish;
        // This ends the drag if capture is lost without a button release. Finish also triggers it
        // through ReleaseMouseCapture, which is harmless because origin is already null.
        LostMouseCapture += Cancel;
    }

    /// <summary>
    /// Draw does nothing until the source is a BitmapSource and the canvas has been laid out. The
    /// Resized handler repeats the drawing later.
    /// </summary>
    internal void Show(string path)
    {
        picture.Source = CreatorControls.Picture(path);
        Draw();
    }

    /// <summary>
    /// Returns the letterboxed area of a uniformly scaled picture. For example, a 600x300 canvas
    /// and a 1920x1080 image give scale = min(0.3125, 0.278) = 0.278, so the area is 533.3x300 at
    /// (33.3, 0). The result is Rect.Empty when there is no bitmap or no width yet.
    /// </summary>
    Rect Bounds()
    {
        if (picture.Source is not BitmapSource image || ActualWidth <= 0) return Rect.Empty;
        var scale = Math.Min(ActualWidth / image.PixelWidth, ActualHeight / image.PixelHeight);
        var width = image.PixelWidth * scale;
        var height = image.PixelHeight * scale;
        return new((ActualWidth - width) / 2, (ActualHeight - height) / 2, width, height);
    }

    void Draw()
    {
        var frame = Bounds();
        if (frame.IsEmpty) return;
        picture.Width = frame.Width;
        picture.Height = frame.Height;
        SetLeft(picture, frame.X);
        SetTop(picture, frame.Y);
        // Converts fractions back to pixels. With the frame above and the default box [0.25, 0.1,
        // 0.5, 0.8], the outline sits at (166.7, 30) and is 266.7x240.
        SetLeft(outline, frame.X + Box[0] * frame.Width);
        SetTop(outline, frame.Y + Box[1] * frame.Height);
        outline.Width = Box[2] * frame.Width;
        outline.Height = Box[3] * frame.Height;
    }

    void Resized(object sender, SizeChangedEventArgs e) => Draw();

    void Start(object sender, MouseButtonEventArgs e)
    {
        var frame = Bounds();
        var point = e.GetPosition(this);
        // Presses on the black bars outside the picture are ignored. Capturing the mouse keeps
        // move events arriving while the pointer leaves the canvas.
        if (!frame.Contains(point)) return;
        origin = point;
        CaptureMouse();
        e.Handled = true;
    }

    void Drag(object sender, MouseEventArgs e)
    {
        // Moves are skipped when no drag started here, or when the button is no longer down.
        if (origin is null || e.LeftButton != MouseButtonState.Pressed) return;
        var frame = Bounds();
        var point = e.GetPosition(this);
        // Clamping keeps the dragged corner on the picture, so every Box value stays within 0..1.
        // Rect(origin, point) normalizes drags made in any direction.
        point = new(Math.Clamp(point.X, frame.Left, frame.Right), Math.Clamp(point.Y, frame.Top, frame.Bottom));
        var area = new Rect(origin.Value, point);
        // If the drag is under 8 pixels in either direction, the previous Box stays. A click or a
        // tiny drag therefore never collapses the selection.
        if (area.Width < 8 || area.Height < 8) return;
        // For example, a drag from (100,50) to (300,250) on the 533.3x300 frame at (33.3,0) gives
        // about [0.125, 0.167, 0.375, 0.667].
        Box = [(area.Left - frame.Left) / frame.Width, (area.Top - frame.Top) / frame.Height,
            area.Width / frame.Width, area.Height / frame.Height];
        Draw();
        SelectionChanged?.Invoke();
    }

    void Finish(object sender, MouseButtonEventArgs e) { origin = null; ReleaseMouseCapture(); }
    void Cancel(object sender, MouseEventArgs e) => origin = null;
}

/// <summary>从硬字幕提取文字，校对后生成可编辑内置字幕。</summary>
sealed class ExtractCaptionsDialog : UtilityDialog
{
    readonly ComboBox clips;
    readonly ExtensionOptions options;
    readonly PictureSelection selection = new();
    /// <summary>
    /// The grid displays the options.Captions list itself. Committed edits therefore land in the
    /// list that the export and apply commands read.
    /// </summary>
    readonly DataGrid rows = StudioDialog.Table(200);

    internal ExtractCaptionsDialog(CompositionDocument document, Guid selected, string? folder = null)
        : base("从画面提取字幕", "框选视频中已有的字幕区域，提取成可编辑文字。先校对文字和时间，再应用到字幕轨道；不会删除原画面中的字幕，可随后使用字幕清除。",
            "ocr", document, folder)
    {
        Height = 840;
        // Options saved earlier are restored, or a new instance is made. A saved clip id is
        // preferred over the passed selection unless it is Guid.Empty.
        options = LoadOptions(() => new ExtensionOptions());
        clips = CreatorControls.Clips(Document, static clip => clip.Info.Kind == MediaKind.Video,
            options.ClipId == Guid.Empty ? selected : options.ClipId);
        StudioDialog.Field(Body, "选择视频", clips);
        // The saved box is set before any picture arrives. Draw places it once the poster is
        // shown.
        selection.Box = options.Box;
        Body.Children.Add(StudioDialog.Text("在下面画面中拖动框选字幕，尽量避开标题和其他文字。"));
        Body.Children.Add(selection);
        StudioDialog.Column(rows, "开始秒", nameof(ExtractedCaption.Start), false, 1);
        StudioDialog.Column(rows, "结束秒", nameof(ExtractedCaption.End), false, 1);
        StudioDialog.Column(rows, "文字 · 双击修改", nameof(ExtractedCaption.Text), false, 5);
        rows.ItemsSource = options.Captions;
        Body.Children.Add(rows);
        // Captions read from one clip's picture do not belong to another clip, so they are
        // cleared. Items.Refresh is needed because the grid still holds the same list object.
        clips.SelectionChanged += (_, _) => { options.Captions.Clear(); rows.Items.Refresh(); };
        Command("刷新画面", Refresh, false);
        Command("提取字幕", () =>
        {
            // Sync runs first so the analysis receives the current clip and box.
            RequireIdle();
            Sync();
            Begin(options, async token =>
            {
                var result = await ExtensionProduction.AnalyzeAsync("ocr", CreatorControls.Clip(Document, clips),
                    options, Folder, Progress, token);
                // The "cues" property becomes a new list, or an empty list on null. ItemsSource is
                // reassigned because the grid was bound to the old list object.
                options.Captions = JsonSerializer.Deserialize<List<ExtractedCaption>>(
                    result.GetProperty("cues"), AdvancedRuntime.Json) ?? [];
                rows.ItemsSource = options.Captions;
                Message.Text = $"提取到 {options.Captions.Count} 句，请校对后应用。";
            });
            return Task.CompletedTask;
        }, false);
        Command("导出字幕文件", () =>
        {
            RequireIdle();
            Sync();
            // The project with captions applied is built before the save dialog opens, from the
            // captions as committed by Sync. The SRT text is rendered from that project, not from
            // the grid.
            var project = ExtensionProduction.ApplyCaptions(Document.Project, options.ClipId, options.Captions);
            var save = new Microsoft.Win32.SaveFileDialog { Filter = "字幕文件|*.srt", FileName = "画面字幕.srt" };
            // No work starts if the user cancels the save dialog.
            if (save.ShowDialog(DialogOwner) == true)
                Begin(options, async token =>
                {
                    await File.WriteAllTextAsync(save.FileName, CaptionRenderer.Srt(project), token);
                    Message.Text = "字幕文件已保存。";
                });
            return Task.CompletedTask;
        }, false);
        Command("应用到字幕轨道", () =>
        {
            RequireIdle();
            Sync();
            Begin(options, token =>
            {
                token.ThrowIfCancellationRequested();
                // The new document keeps the current aspect ratio, cursor and library. Only the
                // project changes, through ApplyCaptions.
                Result = StudioStorage.Document(ExtensionProduction.ApplyCaptions(Document.Project, options.ClipId,
                    options.Captions), Document.AspectRatio, Document.Cursor, Document.Library);
                return Task.CompletedTask;
            });
            return Task.CompletedTask;
        }, true);
        // Failures while loading the first picture are shown in the message line. They do not
        // escape the async event handler.
        Loaded += async (_, _) =>
        {
            try { await Refresh(); }
            catch (Exception error) { Message.Text = StudioUserText.Reason(error); }
        };
    }

    /// <summary>
    /// The first CommitEdit ends a pending cell edit and the second commits the row. Together they
    /// put text still being typed into the list before the commands read it.
    /// </summary>
    void Sync()
    {
        rows.CommitEdit();
        rows.CommitEdit(DataGridEditingUnit.Row, true);
        options.ClipId = CreatorControls.Clip(Document, clips).Id;
        options.Box = selection.Box;
    }

    /// <summary>
    /// Returns as soon as the work has been handed to Begin, without waiting for it. The poster is
    /// prepared in a folder keyed by the clip and then shown in the selection.
    /// </summary>
    Task Refresh()
    {
        RequireIdle();
        Sync();
        Begin(options, async token =>
        {
            var clip = CreatorControls.Clip(Document, clips);
            var work = Path.Combine(Folder, "选区", CreatorProduction.Key(clip));
            var source = await ExtensionProduction.PrepareAsync(clip, work, true, 0, token);
            selection.Show(await CreatorControls.PosterAsync(source, work, token));
        });
        return Task.CompletedTask;
    }
}

/// <summary>场景目标及其短段预览共用的配置窗口。</summary>
sealed class VideoEffectDialog : UtilityDialog
{
    readonly ComboBox clips;
    readonly ComboBox mode;
    readonly TextBox position;
    readonly TextBox background;
    readonly TextBox audio;
    readonly PictureSelection selection;
    readonly MediaElement playback;
    /// <summary>
    /// The feature key. It decides which fields are shown, how the mode index is mapped in Sync,
    /// and how the finished file is put into the project.
    /// </summary>
    readonly string action;
    readonly ExtensionOptions options;
    (string Original, string Processed)? prepared;

    internal VideoEffectDialog(CompositionDocument document, string entry, Guid selected = default, string? folder = null)
        : base(FeatureName(entry), Help(entry), entry, document, folder)
    {
        action = entry;
        Height = 900;
        options = LoadOptions(() => new ExtensionOptions());
        clips = CreatorControls.Clips(Document, static clip => clip.Info.Kind == MediaKind.Video,
            options.ClipId == Guid.Empty ? selected : options.ClipId);
        // The mode list means something different per feature; Sync maps the index back.
        (string Label, string[] Items, int Index) choice = action switch
        {
            "privacy" => ("遮挡方式", ["模糊", "马赛克", "突出显示"], options.Mode == "mosaic" ? 1 : options.Mode == "highlight" ? 2 : 0),
            "cutout" => ("背景处理", ["虚化背景", "替换背景图片"], options.Mode == "cutout" ? 1 : 0),
            "stabilize" => ("防抖强度", ["标准", "加强"], options.Strength == 30 ? 1 : 0),
            "slow" => ("播放速度", ["半速", "四分之三速度"], options.Speed == .75 ? 1 : 0),
            _ => ("", [], 0)
        };
        // Features without a list, such as lipsync, get index -1 and no visible combo. Sync then
        // falls back to "blur", strength 15 and speed .5. For example, slow with a saved Speed of
        // .75 selects index 1.
        mode = new ComboBox { ItemsSource = choice.Items, SelectedIndex = choice.Items.Length == 0 ? -1 : choice.Index, MinHeight = 36 };
        // The value is shown with at most two decimals, so 2.5 shows as "2.5" and 3 as "3".
        position = new TextBox { Text = options.PreviewAt.ToString("0.##") };
        // This field and the audio field are read-only, so only Pick can set their paths.
        background = new TextBox { Text = options.Background, IsReadOnly = true };
        audio = new TextBox { Text = options.Audio, IsReadOnly = true };
        selection = new PictureSelection { Box = options.Box };
        // Manual loading means nothing plays until Play is called.
        playback = new MediaElement { Height = 220, LoadedBehavior = MediaState.Manual, UnloadedBehavior = MediaState.Close, Stretch = Stretch.Uniform };
        StudioDialog.Field(Body, "选择视频", clips);
        if (choice.Items.Length > 0) StudioDialog.Field(Body, choice.Label, mode);
        StudioDialog.Field(Body, "预览位置（片段内秒数）", position);
        if (action == "cutout")
        {
            StudioDialog.Field(Body, "替换背景图片", background);
            Body.Children.Add(StudioDialog.Buttons(StudioDialog.Button("选择图片", () => Pick(background, "图片|*.png;*.jpg;*.jpeg;*.bmp"))));
        }
        if (action == "lipsync")
        {
            StudioDialog.Field(Body, "新配音（与片段等长）", audio);
            Body.Children.Add(StudioDialog.Buttons(StudioDialog.Button("选择配音", () => Pick(audio, "声音|*.wav;*.mp3;*.m4a;*.aac"))));
        }
        // Stabilizing and slowing work on the whole picture, so only the other features need a box.
        if (action is "privacy" or "cutout" or "lipsync")
        {
            Body.Children.Add(StudioDialog.Text(action == "lipsync" ? "在下面画面中框选正面人物的脸部。" : "在下面画面中拖动框选目标。"));
            // The selection is only shown for these features, but Sync still copies its Box into
            // the options for every feature.
            Body.Children.Add(selection);
        }
        Body.Children.Add(playback);
        // A preview belongs to one clip and one set of choices; changing them discards it.
        clips.SelectionChanged += (_, _) => prepared = null;
        mode.SelectionChanged += (_, _) => prepared = null;
        selection.SelectionChanged += () => prepared = null;
        // Closing the dialog releases the open media file.
        Closed += (_, _) => playback.Close();
        Command("刷新画面", Refresh, false);
        Command("生成短段预览", () =>
        {
            RequireIdle();
            Sync();
            // The clip is resolved before Begin, so the work uses the clip that was selected when
            // the command was clicked.
            var clip = CreatorControls.Clip(Document, clips);
            Begin(options, async token =>
            {
                var result = await ExtensionProduction.ProcessAsync(action, clip, options, true, Folder, Progress, token);
                // The source and processed paths are kept for Play. Changes to the clip, the mode,
                // the box or a picked file set this back to null.
                prepared = (result.Input, result.Output);
                Message.Text = "短段预览已准备好，可以播放处理前后的效果。";
            });
            return Task.CompletedTask;
        }, false);
        Command("播放原片段", () => Play(false), false);
        Command("播放处理后", () => Play(true), false);
        Command("应用到完整片段", () =>
        {
            RequireIdle();
            Sync();
            var clip = CreatorControls.Clip(Document, clips);
            Begin(options, async token =>
            {
                var result = await ExtensionProduction.ProcessAsync(action, clip, options, false, Folder, Progress, token);
                // Slowing changes the clip's length, so the output is probed and the project is
                // rebuilt by Slowed. The other features replace the clip's video through
                // ReplaceVideoAsync.
                var project = action == "slow"
                    ? Slowed(Document.Project, clip, await new Transcoder().ProbeAsync(result.Output, token))
                    : await AdvancedProduction.ReplaceVideoAsync(Document.Project, clip.Id, result.Output, false, token);
                Result = StudioStorage.Document(project, Document.AspectRatio, Document.Cursor, Document.Library);
            });
            return Task.CompletedTask;
        }, true);
        Loaded += async (_, _) =>
        {
            try { await Refresh(); }
            catch (Exception error) { Message.Text = StudioUserText.Reason(error); }
        };
    }

    Task Pick(TextBox target, string filter)
    {
        var picker = new Microsoft.Win32.OpenFileDialog { Filter = filter };
        // A newly picked file invalidates the preview. Cancelling the picker keeps the old text
        // and the preview.
        if (picker.ShowDialog(DialogOwner) == true) { target.Text = picker.FileName; prepared = null; }
        return Task.CompletedTask;
    }

    /// <summary>
    /// The slowed file takes the clip's place and is longer, so everything after the clip moves
    /// later by the difference. Captions of the clip stretch with it and lose their word times.
    /// </summary>
    static CompositionProject Slowed(CompositionProject project, CompositionClip clip, VideoInfo info)
    {
        // Opens a gap at the clip's end equal to the added length. For example, a 4 s clip slowed
        // to an 8 s file inserts 4 s. Single throws unless exactly one track holds the clip.
        var result = FreezeReview.Insert(project, clip.TimelineEnd, info.Duration - clip.Duration);
        var track = result.Tracks.Single(t => t.Clips.Any(c => c.Id == clip.Id));
        var index = track.Clips.FindIndex(c => c.Id == clip.Id);
        // Reversed is cleared and the clip spans the whole new file, from 0 to its duration.
        track.Clips[index] = track.Clips[index] with { Source = info.Path, Info = info, Start = 0, End = info.Duration, Reversed = false };
        // For the example above, the scale is 8 / 4 = 2.
        double scale = info.Duration / clip.Duration;
        foreach (var cue in result.Captions.Cues.Where(c => c.ClipId == clip.Id))
        {
            // Maps cue times to times within the played clip. With Start 10 and End 14, a cue at
            // 11–12 gives 1–2, or 2–3 if reversed. With scale 2 these become 2–4 or 4–6, clamped
            // to the file's duration.
            double start = clip.Reversed ? clip.End - cue.End : cue.Start - clip.Start, end = clip.Reversed ? clip.End - cue.Start : cue.End - clip.Start;
            cue.Words = [];
            // The cue is marked as estimated because its times are now derived from the scale.
            cue.TimingSource = "estimated";
            CaptionEvidence.Trim(cue, Math.Max(0, start * scale), Math.Min(info.Duration, end * scale));
        }
        // Cues left shorter than 0.034 s by the clamping are removed.
        result.Captions.Cues.RemoveAll(c => c.ClipId == clip.Id && c.End - c.Start < .034);
        result.Validate(false);
        return result;
    }

    /// <summary>
    /// Unknown entries throw. Because the constructor's base call uses this, a bad entry fails
    /// before any control is built.
    /// </summary>
    internal static string FeatureName(string entry) => entry switch
    {
        "privacy" => "跟随遮挡",
        "cutout" => "人物抠像",
        "stabilize" => "画面防抖",
        "slow" => "流畅慢动作",
        "lipsync" => "配音口型调整",
        _ => throw new ArgumentException("功能入口无效。")
    };

    static string Help(string entry) => entry switch
    {
        "privacy" => "框选需要遮挡或突出显示的目标，让效果随目标移动。先检查短段预览，再应用到完整片段；目标离开画面时会提示重新选择。",
        "cutout" => "框选要保留的人物，虚化背景或换成自己的图片。先查看人物边缘与短段效果，满意后应用；遮挡和复杂背景可能影响效果。",
        "stabilize" => "减轻手持拍摄的画面晃动。先对比短段效果，再稳定完整片段；为了保持边缘完整，画面可能会略微放大。",
        "slow" => "让所选视频以更慢、更流畅的节奏播放，先看短段效果再应用。画面、声音与字幕同步调整，后续片段自动接上；字幕会合并到画面中，建议先完成文字编辑。",
        "lipsync" => "选择等长的新配音，框选正面人物的脸部，让口型跟随配音。先确认短段效果，再应用完整片段。侧脸、遮挡或镜头切换可能影响效果。",
        _ => throw new ArgumentException("功能入口无效。")
    };

    void Sync()
    {
        // Only finite, non-negative values pass here. Refresh also checks the value against the
        // clip's length. Parsing uses the current culture.
        if (!double.TryParse(position.Text, out var at) || !double.IsFinite(at) || at < 0)
            throw new IOException("请填写有效预览位置。");
        options.ClipId = CreatorControls.Clip(Document, clips).Id;
        options.PreviewAt = at;
        options.Box = selection.Box;
        options.Background = background.Text;
        options.Audio = audio.Text;
        // The same index drives Mode, Strength and Speed whatever the feature. For stabilize,
        // index 1 also sets Mode to "mosaic" and Speed to .75. For cutout, index 1 means replacing
        // the background.
        options.Mode = action == "cutout"
            ? (mode.SelectedIndex == 1 ? "cutout" : "background")
            : (mode.SelectedIndex == 1 ? "mosaic" : mode.SelectedIndex == 2 ? "highlight" : "blur");
        options.Strength = mode.SelectedIndex == 1 ? 30 : 15;
        options.Speed = mode.SelectedIndex == 1 ? .75 : .5;
        // This check runs after the fields are copied, so the options already hold the new values
        // when it throws.
        if (action == "cutout" && mode.SelectedIndex == 1 && !File.Exists(options.Background))
            throw new IOException("请先选择替换背景图片。");
    }

    /// <summary>
    /// Unlike Sync, only the clip and position are copied here. For a 5 s clip, "5" is rejected and
    /// "4.99" is accepted. The work folder key combines clip and time, so each position gets its
    /// own poster.
    /// </summary>
    Task Refresh()
    {
        RequireIdle();
        var clip = CreatorControls.Clip(Document, clips);
        if (!double.TryParse(position.Text, out var at) || !double.IsFinite(at) || at < 0 || at >= clip.Duration)
            throw new IOException("请填写片段范围内的有效预览位置。");
        options.ClipId = clip.Id;
        options.PreviewAt = at;
        Begin(options, async token =>
        {
            var work = Path.Combine(Folder, "框选", CreatorProduction.Key(new { clip, at }));
            var source = await ExtensionProduction.PrepareAsync(clip, work, true, at, token);
            selection.Show(await CreatorControls.PosterAsync(source, work, token));
        });
        return Task.CompletedTask;
    }

    Task Play(bool processed)
    {
        RequireIdle();
        if (prepared is null) throw new IOException("请先生成短段预览。");
        // Stopping before the source swap makes switching between the original and processed
        // preview start from the beginning.
        playback.Stop();
        playback.Source = new(processed ? prepared.Value.Processed : prepared.Value.Original);
        playback.Play();
        return Task.CompletedTask;
    }
}

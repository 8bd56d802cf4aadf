/*
 * Converts a composition document into OpenTimelineIO-style JSON and exports it with three
 * companion files. The export stages every file in a temporary folder, backs up any files it
 * replaces, and rolls them back if a step fails. A dialog collects the target path and hands the
 * export to the base dialog's Begin. A WPF element paints a clip's poster or filmstrip frames,
 * redrawing only the cells that are visible. A service wraps the cloud client and relay uploads
 * for short-segment repaint jobs, and two mutable records hold that job's state, with a validator
 * for its range and mode.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace VideoWorkbench;

internal static class TimelineExchange
{
    /// <summary>
    /// ToDictionary throws on a duplicate key, and Add throws if a caller already passed
    /// "OTIO_SCHEMA", so every key must be unique.
    /// </summary>
    private static Dictionary<string, object?> Node(string schema, params (string Key, object? Value)[] values)
    {
        var node = values.ToDictionary(v => v.Key, v => v.Value);
        node.Add("OTIO_SCHEMA", schema);
        return node;
    }

    /// <summary>
    /// Time is stored at a fixed rate of 30 without rounding: 2.5 s becomes value 75, and 0.05 s
    /// becomes the fractional value 1.5.
    /// </summary>
    private static object Time(double seconds) => Node("RationalTime.1", ("value", seconds * 30), ("rate", 30));
    private static object Range(double from, double duration) => Node("TimeRange.1", ("start_time", Time(from)), ("duration", Time(duration)));

    /// <summary>
    /// Builds one half of a track: the audio half keeps non-image clips with audio streams, and the
    /// video half keeps everything except audio-only media. Clips are ordered by At and gaps fill
    /// the holes, so clips at 0–1 and 3–5 give clip, 2 s gap, clip, then a trailing gap up to the
    /// project duration.
    /// </summary>
    private static object Track(CompositionTrack track, bool audio, double duration)
    {
        var children = new List<object?>();
        double cursor = 0;
        foreach (var clip in track.Clips.Where(clip => audio ? clip.Info.Kind != MediaKind.Image && clip.Info.AudioTracks > 0 : clip.Info.Kind != MediaKind.Audio).OrderBy(clip => clip.At))
        {
            // A 1 ms tolerance keeps float noise from creating tiny gaps, and overlapping clips
            // produce no gap at all.
            if (clip.At > cursor + .001) children.Add(Gap(clip.At - cursor));
            var reference = Node("ExternalReference.1",
                ("target_url", new Uri(Path.GetFullPath(clip.Source)).AbsoluteUri),
                ("available_range", Range(0, clip.Info.Kind == MediaKind.Image ? Math.Max(clip.Info.Duration, clip.End) : clip.Info.Duration)),
                ("metadata", new { }));
            children.Add(Node("Clip.2",
                ("name", Path.GetFileName(clip.Source)),
                ("source_range", Range(clip.Start, clip.Duration)),
                ("media_references", new Dictionary<string, object?> { ["DEFAULT_MEDIA"] = reference }),
                ("active_media_reference_key", "DEFAULT_MEDIA"),
                ("effects", Array.Empty<object>()),
                ("markers", Array.Empty<object>()),
                ("enabled", !audio || (!clip.Muted && clip.Volume > 0)),
                ("metadata", new { clip })));
            // The cursor advances to TimelineEnd rather than At plus Duration, so the next gap is
            // measured from where the clip ends on the timeline.
            cursor = clip.TimelineEnd;
        }
        if (duration > cursor + .001) children.Add(Gap(duration - cursor));
        return Node("Track.1",
            ("name", track.Name + (audio && !track.AudioOnly ? " · 声音" : "")),
            ("kind", audio ? "Audio" : "Video"),
            ("children", children),
            ("effects", Array.Empty<object>()),
            ("markers", Array.Empty<object>()),
            ("enabled", audio ? !track.Muted && track.Volume > 0 : track.Visible),
            ("source_range", null),
            ("metadata", new { track.Visible, track.Muted, track.Volume, track.Id }));
    }

    private static object Gap(double length) => Node("Gap.1", ("name", "空白"), ("source_range", Range(0, length)), ("effects", Array.Empty<object>()), ("markers", Array.Empty<object>()), ("enabled", true), ("metadata", new { }));

    /// <summary>
    /// Both validations run first, so an invalid document throws before any JSON is built.
    /// </summary>
    internal static string Serialize(CompositionDocument document)
    {
        document.Validate();
        document.Project.Validate(false);
        var tracks = new List<object?>();
        // Tracks are walked in reverse, so the first track in Project.Tracks comes last in the
        // stack. A mixed track with audio-bearing clips adds its audio half before its video half,
        // and an audio-only track adds only audio.
        foreach (var track in document.Project.Tracks.AsEnumerable().Reverse())
        {
            if (track.AudioOnly || track.Clips.Any(clip => clip.Info.Kind != MediaKind.Image && clip.Info.AudioTracks > 0)) tracks.Add(Track(track, true, document.Project.Duration));
            if (!track.AudioOnly) tracks.Add(Track(track, false, document.Project.Duration));
        }
        var timeline = Node("Timeline.1", ("name", "马上爆量剪辑工程"), ("global_start_time", Time(0)), ("tracks", Node("Stack.1", ("name", "多轨道"), ("children", tracks), ("source_range", null), ("effects", Array.Empty<object>()), ("markers", Array.Empty<object>()), ("metadata", new { }))), ("metadata", new { document.AspectRatio, crafttrackV5 = "evralix" }));
        return JsonSerializer.Serialize(timeline, new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Writes the timeline, subtitles, a copy of the project and an instruction text next to each
    /// other. All contents are written to a staging folder before any target is touched; the
    /// targets are then replaced one by one, each with a backup kept.
    /// </summary>
    internal static async Task ExportAsync(CompositionDocument document, string path, CancellationToken token)
    {
        var file = Path.GetFullPath(path);
        var folder = Path.GetDirectoryName(file)!; Directory.CreateDirectory(folder);
        // The order of this array must match contents below, because index i pairs each target
        // with its text.
        var associated = new[] { file, Path.ChangeExtension(file, ".srt"), Path.ChangeExtension(file, ".vwbproject"), Path.Combine(folder, Path.GetFileNameWithoutExtension(file) + "-使用说明.txt") };
        // Paths are compared case-insensitively; export stops if any output path would overwrite a
        // library or clip source file.
        var protectedSources = document.Library.Concat(document.Project.Clips.Select(clip => clip.Info)).Select(info => Path.GetFullPath(info.Path)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (associated.Any(protectedSources.Contains)) throw new IOException("导出位置不能覆盖原素材。");
        // All content is produced before the staging folder exists, so a validation error in
        // Serialize leaves nothing behind.
        var contents = new[] { Serialize(document), CaptionRenderer.Srt(document.Project), JsonSerializer.Serialize(document, JsonStore.Options), "导出的剪辑工程保留画面叠放顺序、片段顺序、声音轨道、静音状态、源素材位置与裁剪范围。\r\n请使用兼容编辑器打开，并保留源素材。字幕单独保存在同名字幕文件中。\r\n调色、裁剪、动画、倒放、音量、水印和其他效果需要在目标编辑器核对或重新设置。\r\n需要完整保留最终效果时，请同时导出成品视频。原项目文件可在马上爆量继续编辑。" };
        var stage = Path.Combine(folder, ".工程导出_" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(stage);
        var applied = new List<(string Target, string Backup, bool HadOriginal)>();
        bool retainRecovery = false;
        try
        {
            // Every staged file is complete before the first target changes, so a failure or
            // cancellation here leaves the targets untouched.
            for (int index = 0; index < associated.Length; index++) await File.WriteAllTextAsync(Path.Combine(stage, "new-" + index), contents[index], token);
            for (int index = 0; index < associated.Length; index++)
            {
                // Cancellation is honoured only between files; a move already started runs to
                // completion.
                token.ThrowIfCancellationRequested();
                string target = associated[index], staged = Path.Combine(stage, "new-" + index), backup = Path.Combine(stage, "backup-" + index);
                bool hadOriginal = File.Exists(target);
                // Copying rather than moving leaves the original in place if the Move below fails.
                if (hadOriginal) File.Copy(target, backup);
                File.Move(staged, target, true);
                // An entry is recorded only after its Move succeeds, so rollback touches only
                // targets that were actually replaced.
                applied.Add((target, backup, hadOriginal));
            }
        }
        catch (Exception ex)
        {
            var rollbackFailures = new List<Exception>();
            // Undoing in reverse order restores the earlier state. Targets that did not exist
            // before are deleted instead of restored.
            foreach (var item in applied.AsEnumerable().Reverse())
            {
                try { if (item.HadOriginal) File.Copy(item.Backup, item.Target, true); else File.Delete(item.Target); }
                catch (Exception rollbackEx) { rollbackFailures.Add(rollbackEx); }
            }
            // If any restore fails, the staging folder with its backups is kept and its path is
            // reported, with the original error first in the aggregate.
            if (rollbackFailures.Count > 0) { retainRecovery = true; throw new IOException("导出未完成，旧内容的恢复副本保留在：" + stage, new AggregateException(rollbackFailures.Prepend(ex))); }
            throw;
        }
        finally
        {
            // Staging holds only flat files, so deleting its top-level files empties the folder
            // before it is removed.
            if (!retainRecovery)
            {
                foreach (var f in Directory.EnumerateFiles(stage)) File.Delete(f);
                Directory.Delete(stage);
            }
        }
    }
}

internal sealed class TimelineExchangeDialog : UtilityDialog
{
    internal TimelineExchangeDialog(CompositionDocument document, string? folder = null)
        : base("剪辑工程导出", "导出可以在其他兼容编辑器继续编排的剪辑工程，并附带字幕和原项目。导出前请保留源素材；不同编辑器对效果的支持不同，导入后需要核对画面、声音和字幕。", "exchange", document, folder)
    {
        Body.Children.Add(StudioDialog.Text($"当前项目：{Document.Project.Tracks.Count} 条轨道 · {Document.Project.Clips.Count()} 个片段 · {Document.Project.Duration:0.##} 秒"));
        Body.Children.Add(StudioDialog.Text("片段顺序和裁剪范围会写入剪辑工程。画面效果、倒放、动画、音量与水印需要在目标编辑器核对；要完整保留这些效果，请同时导出成品视频。"));
        Command("导出剪辑工程", () => {
            // RequireIdle runs before the save dialog opens, so no path is asked for while other
            // work is running.
            RequireIdle();
            var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "剪辑交换工程|*.otio", DefaultExt = ".otio", FileName = "剪辑工程.otio" };
            bool selected = dialog.ShowDialog(DialogOwner) == true;
            if (!selected) return Task.CompletedTask;
            string? path = dialog.FileName;
            if (string.IsNullOrWhiteSpace(path)) return Task.CompletedTask;
            // The command returns at once; the export runs inside Begin with its token, and the
            // success text is set only after ExportAsync finishes without throwing.
            Begin(new { path }, async token => { await TimelineExchange.ExportAsync(Document, path, token); Message.Text = "剪辑工程、字幕、原项目和使用说明已保存。"; });
            return Task.CompletedTask;
        }, true);
    }
}

/// <summary>
/// Fills its width with 16:9 cells, each showing either the poster or the filmstrip frame for the
/// source time under the cell's centre. It hooks the nearest ancestor ScrollViewer so that only
/// cells near the viewport are drawn, and drawing repeats on every scroll.
/// </summary>
internal sealed class TimelinePictures : FrameworkElement
{
    private readonly ImageSource? poster;
    private readonly System.Windows.Media.Imaging.BitmapSource? strip;
    private readonly double duration, start, end;
    private readonly bool reversed;
    private ScrollViewer? scroll;
    internal TimelinePictures(ImageSource? thumbnail, ImageSource? filmstrip, VideoInfo info, double from, double to, bool reverse)
    {
        poster = thumbnail;
        // The filmstrip is used only for video media; other kinds fall back to the poster.
        strip = info.Kind == MediaKind.Video ? filmstrip as System.Windows.Media.Imaging.BitmapSource : null;
        duration = info.Duration;
        // With hit testing off, mouse input passes through to the elements underneath.
        start = from; end = to; reversed = reverse; IsHitTestVisible = false;
        ClipToBounds = true;
        // The visual parent exists only after Loaded, so the ScrollViewer search happens here
        // rather than in the constructor.
        Loaded += (_, _) => {
            System.Windows.DependencyObject? parent = this;
            while (parent is not null and not ScrollViewer) parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
            scroll = parent as ScrollViewer;
            if (scroll is not null) scroll.ScrollChanged += ScrollChanged;
            InvalidateVisual();
        };
        // Unsubscribing on Unloaded stops the scroll viewer from keeping this element alive and
        // triggering redraws.
        Unloaded += (_, _) => { if (scroll is not null) scroll.ScrollChanged -= ScrollChanged; scroll = null; };
    }

    private void ScrollChanged(object sender, ScrollChangedEventArgs e) => InvalidateVisual();
    /// <summary>
    /// Example: time 2.5, duration 10 and 8 frames give floor(2) = 2. A time at or past the
    /// duration clamps to the last frame, and a zero duration gives 0.
    /// </summary>
    internal static int FrameIndex(double time, double duration, int count) => duration <= 0 ? 0 : Math.Clamp((int)Math.Floor(time / duration * count), 0, count - 1);
    protected override void OnRender(DrawingContext drawing)
    {
        if (ActualWidth <= 0 || ActualHeight <= 0 || (poster is null && strip is null)) return;
        double frameWidth = ActualHeight * 16.0 / 9;
        // lastPastEnd is exclusive: width 300 with 96-wide cells gives 4 cells, 0 to 3.
        int firstVisible = 0, lastPastEnd = (int)Math.Ceiling(ActualWidth / frameWidth);
        if (scroll is not null)
        {
            var relative = TransformToAncestor(scroll).Transform(new System.Windows.Point(0, 0));
            // With X at -500 and cells 96 wide, floor(404 / 96) = 4, so drawing starts one cell
            // before the viewport's left edge.
            firstVisible = Math.Max(0, (int)Math.Floor((-relative.X - frameWidth) / frameWidth));
            // With viewport 800 and X at -500, ceil(1396 / 96) = 15 bounds the range to one cell
            // past the right edge.
            lastPastEnd = Math.Min(lastPastEnd, (int)Math.Ceiling((scroll.ViewportWidth - relative.X + frameWidth) / frameWidth));
        }
        // The strip is accepted only if it is exactly 54 px tall with a width that is a multiple
        // of 96; each 96×54 tile is one frame.
        int frames = strip is not null && strip.PixelHeight == 54 && strip.PixelWidth % 96 == 0 ? strip.PixelWidth / 96 : 0;
        for (int index = firstVisible; index < lastPastEnd; index++)
        {
            var rect = new System.Windows.Rect(index * frameWidth, 0, frameWidth, ActualHeight);
            double fraction = Math.Clamp((index * frameWidth + frameWidth / 2) / ActualWidth, 0, 1);
            // With start 2 and end 6, fraction 0.25 maps to time 3, or to 5 when the clip is
            // reversed.
            double time = reversed ? end - fraction * (end - start) : start + fraction * (end - start);
            ImageSource? source = poster;
            if (frames > 0) { int frame = FrameIndex(time, duration, frames); var cropped = new System.Windows.Media.Imaging.CroppedBitmap(strip!, new System.Windows.Int32Rect(frame * 96, 0, 96, 54)); cropped.Freeze(); source = cropped; }
            if (source is null || source.Width <= 0 || source.Height <= 0) continue;
            // The image is scaled uniformly to fit the cell and centred, so it is letterboxed
            // rather than stretched.
            double scale = Math.Min(rect.Width / source.Width, rect.Height / source.Height), width = source.Width * scale, height = source.Height * scale;
            drawing.DrawImage(source, new System.Windows.Rect(rect.X + (rect.Width - width) / 2, (rect.Height - height) / 2, width, height));
        }
    }
}

internal sealed class TornerexTimelineRepaintService : ITimelineRepaintService
{
    private TornerexClient? client;
    public TornerexTimelineRepaintService(TornerexClient? supplied = null) => client = supplied;
    /// <summary>
    /// This must run before SubmitAsync or DownloadAsync, which throw InvalidOperationException
    /// while no client exists. A supplied client is kept; otherwise one is built from the stored
    /// account key. The caller must be logged in, or a restored session must succeed.
    /// </summary>
    public async Task PrepareAsync(CancellationToken token)
    {
        AiAccountSetup.Ensure(AiService.Tornerex, token);
        client ??= new TornerexClient(AiAccountSetup.Key(AiService.Tornerex, default), null, null);
        if (AccountClient.User == null && !await AccountClient.RestoreAsync(token)) throw new IOException("请先登录软件再传送短段视频。");
    }
    public Task<(string Id, string Url)> UploadAsync(string path, CancellationToken token) => AccountClient.RelayVideoAsync(path, token);
    public async Task<string> SubmitAsync(object payload, double seconds, CancellationToken token)
    {
        // The spending quote is based on the input segment's seconds, not on the output length.
        var quote = new SpendingQuote("时段改绘", "tornerex:doubao-seedance-2-5-260628:video", (decimal)seconds, null, "按实际输入段时长核对预算；服务账单为准。输出自适应时长，不按参数-1估算。");
        var result = await (client ?? throw new InvalidOperationException("服务未准备。")).RequestAsync("video/generation", payload, token, false, quote);
        var id = result.GetProperty("data").GetProperty("task_id").GetString();
        // An empty id, or one longer than 300 characters, is rejected without resubmitting the
        // job.
        if (string.IsNullOrWhiteSpace(id) || id.Length > 300) throw new IOException("服务未返回有效任务编号，请到典名核对；没有自动再次提交。");
        return id;
    }
    public Task DownloadAsync(string taskId, string output, Action<string> progress, CancellationToken token) => (client ?? throw new InvalidOperationException("服务未准备。")).DownloadVideoAsync(taskId, output, progress, token);
    /// <summary>
    /// An empty id is a no-op. Removal gets its own 8-second timeout; only IO, HTTP and
    /// cancellation failures are traced and swallowed, and any other error propagates.
    /// </summary>
    public async Task RemoveUploadAsync(string id)
    {
        if (id.Length == 0) return;
        try { using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8)); await AccountClient.RemoveRelayAsync(id, timeout.Token); }
        catch (Exception e) when (e is IOException or HttpRequestException or OperationCanceledException) { System.Diagnostics.Trace.TraceWarning("改绘临时素材清理待继续：{0}", e.GetType().Name); }
    }
}

/// <summary>
/// Progress record for one repaint job. Strings default to empty, Version and AlignmentFactor
/// default to 1, and the class enforces no rules of its own.
/// </summary>
internal sealed class TimelineRepaintState
{
    public bool SubmissionPending { get; set; }
    public double InputSeconds { get; set; }
    public double OutputSeconds { get; set; }
    public int Version { get; set; } = 1;
    public string Identity { get; set; } = "";
    public string InputHash { get; set; } = "";
    public string UploadId { get; set; } = "";
    public string UploadUrl { get; set; } = "";
    public string TaskId { get; set; } = "";
    public string RawHash { get; set; } = "";
    public string OutputHash { get; set; } = "";
    public double AlignmentFactor { get; set; } = 1;
}

internal sealed class TimelineRepaintSession
{
    public int Version { get; set; } = 1;
    public CompositionDocument Original { get; set; } = new();
    public Dictionary<string, string> SourceHashes { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public double Start { get; set; }
    public double End { get; set; } = 4;
    public string Prompt { get; set; } = "";
    public string Mode { get; set; } = "repaint";
    public string TargetRatio { get; set; } = "9:16";
    public List<RepaintFrame> Frames { get; set; } = new();
    public string StateFolder { get; set; } = "";
    public string Generated { get; set; } = "";
    public string GeneratedHash { get; set; } = "";
    public string ProjectFile { get; set; } = "";
    public string Video { get; set; } = "";
    public bool AlignDuration { get; set; }
    public int Attempt { get; set; }
    public bool Reviewed { get; set; }

    /// <summary>
    /// Structural checks always run; require adds the range rules. With require set, repaint needs
    /// 4–30 s and other modes 2–30 s. Both ends must land on a 1/30 s grid: 1.1 gives 33 and
    /// passes, while 1.05 gives 31.5 and is rejected. Bridge also needs whole seconds, so 5 passes
    /// and 4.5 fails.
    /// </summary>
    public void Validate(bool require = true)
    {
        if (Version != 1 || Original is null || SourceHashes is null || SourceHashes.Count > 2000 || Attempt is < 0 or > 100 || !double.IsFinite(Start) || !double.IsFinite(End) || Start < 0 || End < Start || Prompt is null || Prompt.Length > 500) throw new IOException("时段改绘任务记录不完整。");
        if (Mode is not ("repaint" or "keyframe" or "angle" or "bridge" or "assetshot" or "reframe") || Frames is null || Frames.Count > 5) throw new IOException("云端编辑方式或关键帧记录无效。");
        // The project is validated with the inverse of require.
        Original.Project.Validate(!require);
        // TargetRatio is checked only in reframe mode; other modes ignore it.
        if (Mode == "reframe" && !new[] { "9:16", "16:9", "1:1", "4:3", "3:4", "21:9", "9:21" }.Contains(TargetRatio)) throw new IOException("请选择有效的扩景目标画幅。");
        // End may exceed the project duration by at most 1 ms of float tolerance.
        if (require && (End - Start < (Mode != "repaint" ? 2 : 4) || End - Start > 30 || End > Original.Project.Duration + .001 || string.IsNullOrWhiteSpace(Prompt))) throw new IOException("请填写原工程内有效短段范围及修改要求：典名4至30秒，官方关键帧与重拍2至30秒。");
        if (require && (Math.Abs(Start * 30 - Math.Round(Start * 30)) > .001 || Math.Abs(End * 30 - Math.Round(End * 30)) > .001)) throw new IOException("改绘范围需要对齐30帧时间轴；可使用0.1秒的倍数，或1/30秒的准确位置。");
        if (require && Mode == "bridge" && (End - Start < 4 || Math.Abs(End - Start - Math.Round(End - Start)) > .001)) throw new IOException("首尾续镜需要4至30秒的整秒生成时长。");
    }
}

/*
 * Renders the current timeline into one MP4 that the standalone tools take as their only input,
 * and caches the result in a folder named by a hash of the project, its settings and every source
 * file's content. PrepareAsync reuses that video while a receipt holding the video's hash still
 * matches; otherwise it renders again, then returns a new document with one full-length clip of
 * it. SeedAsync places that document's videos into the chosen tool's folder, and
 * TimelineInputDialog runs PrepareAsync when it loads, showing progress and allowing cancellation.
 */
using System.IO;
using System.Text.Json;

namespace VideoWorkbench;

/// <summary>Renders the current timeline into a single video for the standalone video tools.</summary>
internal static class StandaloneTimelineInput
{
    /// <summary>
    /// Tools in this list need the timeline rendered first; other entries can use the document as
    /// it is.
    /// </summary>
    internal static bool Needed(string entry) => entry is "smartmix" or "videomix" or "dramamix" or "effects" or "categorymix" or "contentextract" or "character" or "watermarkremove";

    internal static async Task<CompositionDocument> PrepareAsync(CompositionDocument original, Action<string> progress, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Works on a validated clone so the editor's document is never changed.
        var snapshot = original.Clone(); snapshot.Validate(); snapshot.Project.Validate(false);
        if (!snapshot.Project.Clips.Any(c => c.Info.Kind != MediaKind.Audio))
            throw new IOException("当前时间轴没有画面，请先加入视频或图片。");
        var engine = new Transcoder(); var identities = new List<object>();
        // Each source file is checked once, case-insensitively; a probe that differs from the
        // stored info means the file changed since import.
        foreach (var source in snapshot.Project.Clips.Select(c => c.Info).DistinctBy(i => i.Path, StringComparer.OrdinalIgnoreCase))
        {
            progress("检查当前时间轴素材：" + Path.GetFileName(source.Path));
            if (await engine.ProbeAsync(source.Path, token) != source) throw new IOException("素材已变化，请重新导入：" + Path.GetFileName(source.Path));
            // Include both path and content; identical files in differently keyed projects occupy
            // separate cache folders.
            identities.Add(new { path = source.Path, hash = await ProjectTransport.HashAsync(source.Path, token) });
        }
        // Any change to clips, aspect, export options or source content gives a different hash and
        // so a fresh cache folder.
        var hash = DubbingProject.Hash(JsonSerializer.Serialize(
            new { version = 1, project = snapshot.Project, aspect = snapshot.AspectRatio, export = snapshot.ExportOptions, identities },
            JsonStore.Options));
        var folder = Path.Combine(StudioStorage.Root, "tool-inputs", hash); Directory.CreateDirectory(folder);
        var video = Path.Combine(folder, "当前编辑视频.mp4"); var receipt = Path.Combine(folder, "完成记录.json");
        var record = await StudioStorage.ReadAsync(receipt, () => "");
        // Renders again when the video is missing, the receipt is empty, or the file no longer
        // matches the recorded hash, for example after an interrupted write.
        if (!File.Exists(video) || record.Length == 0 || await ProjectTransport.HashAsync(video, token) != record)
        {
            await JsonStore.SaveAsync(Path.Combine(folder, "原始可编辑项目.vwbproject"), snapshot, token);
            // Renders under a random name so a partial file never sits at the cached path; the
            // finally block removes it on failure or cancel.
            var temp = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".mp4");
            try
            {
                var firstMedia = snapshot.Project.Clips.First(c => c.Info.Kind != MediaKind.Audio).Info;
                var export = snapshot.ExportOptions?.Clone() ?? new TranscodeOptions();
                export.AspectRatio = snapshot.AspectRatio;
                // Without an export size, the first visual clip's shorter side is used, at least
                // 128: 1920×1080 gives 1080, 100×80 gives 128.
                var shortSide = export.ShortSide == 0 ? Math.Max(128, Math.Min(firstMedia.Width, firstMedia.Height)) : export.ShortSide;
                var plan = CreationPipeline.PreviewPlan(snapshot.Project, snapshot.AspectRatio, shortSide) with
                {
                    Rate = export.FrameRate == "auto" ? Math.Clamp(firstMedia.Fps, 1, 120).ToString("0.###",
                        System.Globalization.CultureInfo.InvariantCulture) : export.FrameRate,
                    BitrateMbps = export.BitrateMbps == 0 ? 10 : export.BitrateMbps
                };
                await CompositionRenderer.RenderAsync(snapshot.Project, plan, temp,
                    (stage, _) => progress($"准备当前编辑视频 · {_:P0} · {stage}"), token, false, 0, null);
                // The receipt is written last, so a crash after the move leaves a mismatch and
                // forces a re-render next time.
                token.ThrowIfCancellationRequested(); File.Move(temp, video, true); await JsonStore.SaveAsync(receipt, await ProjectTransport.HashAsync(video, token), token);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        else progress("复用当前编辑视频，剪切、字幕和声音均已保留。");
        var info = await engine.ProbeAsync(video, token);
        var app = new CompositionProject();
        // One clip on the first track covering the rendered video from start to full duration.
        app.Tracks[0].Clips.Add(new CompositionClip(Guid.NewGuid(), video, info, 0, 0, info.Duration, false, null, false, 1, 0, 0, 1, "none", null, Guid.Empty, 0, 0, Guid.Empty, null, null));
        var next = StudioStorage.Document(app, snapshot.AspectRatio, 0, [info]);
        next.ExportOptions = snapshot.ExportOptions?.Clone(); return next;
    }

    /// <summary>
    /// Only the video mix and category mix entries get a task file; drama mix and content extract
    /// import directly; any other entry only gets the folder.
    /// </summary>
    internal static async Task SeedAsync(string entry, CompositionDocument source, string folder, CancellationToken token)
    {
        Directory.CreateDirectory(folder);
        var sources = source.Library.Where(i => i.Kind == MediaKind.Video).ToList(); object options = new();
        if (entry == "videomix") options = new VideoMixOptions { Directories = [new() { Name = "当前编辑视频", Sources = sources }] };
        if (entry == "categorymix") options = new CategoryMixOptions { Categories = [new() { Name = "当前编辑视频", Sources = sources }] };
        if (entry == "dramamix")
        {
            var drama = await DramaMixProduction.ImportAsync(new(), sources.Select(i => i.Path), folder, _ => { }, token);
            // Every source must become an episode, or the tool would open with part of the
            // timeline missing.
            if (drama.Episodes.Count != sources.Count)
                throw new IOException("当前编辑视频未能完整载入短剧混剪。");
        }
        if (entry == "contentextract")
        {
            var extract = await ContentExtractProduction.ImportAsync(new(),
                sources.Select(i => i.Path), folder, _ => { }, token);
            if (extract.Sources.Count != sources.Count)
                throw new IOException("当前编辑视频未能完整载入内容提炼。");
        }
        if (entry is "videomix" or "categorymix")
            await JsonStore.SaveAsync(Path.Combine(folder, "制作任务.json"),
                new UtilityRequest { Entry = entry, Document = source.Clone(), Options = JsonSerializer.Serialize(options, JsonStore.Options) }, token);
    }
}

/// <summary>Blocks tool navigation while a standalone timeline is being staged.</summary>
internal sealed class TimelineInputDialog : StudioDialog
{
    internal CompositionDocument? Result { get; private set; }
    /// <summary>
    /// Set when the dialog loads, so callers can await staging even after the window closes.
    /// </summary>
    internal Task Completion { get; private set; } = Task.CompletedTask;
    private readonly CancellationTokenSource cancellation = new();

    internal TimelineInputDialog(CompositionDocument source) : base("载入当前编辑视频", "正在准备时间轴的完整编辑结果，包含剪切、画面、字幕及配音。原工程保留，完成后自动打开工具。")
    {
        Width = 620; Height = 360; MinHeight = 320;
        Command("取消载入", () => { cancellation.Cancel(); Close(); return Task.CompletedTask; }, false);
        var progress = new UiLatestProgress<string>(value => Message.Text = value);
        // Closing by any route cancels the render, not only the cancel button.
        Closed += (_, _) => cancellation.Cancel();
        Loaded += async (_, _) =>
        {
            Completion = PrepareAsync(source, progress);
            await Completion;
        };
    }

    private async Task PrepareAsync(CompositionDocument source, UiLatestProgress<string> progress)
    {
        try
        {
            Result = await StandaloneTimelineInput.PrepareAsync(source, progress.Report, cancellation.Token);
            // A cancel that arrives after rendering finishes still leaves the dialog result unset.
            if (!cancellation.IsCancellationRequested) DialogResult = true;
        }
        catch (OperationCanceledException) { if (IsVisible) Close(); }
        catch (Exception exception) { if (IsVisible) Message.Text = "载入未完成：" + StudioUserText.Reason(exception); }
        finally { progress.Dispose(); }
    }
}

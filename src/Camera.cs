/*
 * Turns a single video clip into a cached working input, runs analysis or effects on it through
 * ffmpeg or AdvancedRuntime, and merges the results back into a project. PrepareAsync writes the
 * input into a keyed work folder, and AnalyzeAsync and ProcessAsync both call it first. Outputs go
 * to a partial file that is probed and renamed only after its checks pass. A JSON stamp written
 * last makes later calls return the cached files. ApplyCaptions and RemoveDuplicate edit clones
 * and return new objects, and ExternalCloudKeys loads a stored service key or asks for one on the
 * UI thread.
 */
using System.Security.Cryptography;
using System.Text.Json;
namespace VideoWorkbench;

/// <summary>
/// Settings for analysis and effect runs. Box is passed unchanged to the runtime requests and is
/// part of AnalyzeAsync's folder key.
/// </summary>
internal sealed class ExtensionOptions
{
    public Guid ClipId { get; set; }
    public double PreviewAt { get; set; }
    public double[] Box { get; set; } = [0, .65, 1, .35];
    public string Mode { get; set; } = "blur";
    public string Background { get; set; } = "";
    public string Audio { get; set; } = "";
    public int Strength { get; set; } = 15;
    public double Speed { get; set; } = .5;
    public List<ExtractedCaption> Captions { get; set; } = [];
}

/// <summary>
/// Start and End are seconds relative to the clip, not the timeline; ApplyCaptions maps them into
/// source time.
/// </summary>
internal sealed class ExtractedCaption
{
    public double Start { get; set; }
    public double End { get; set; }
    public string Text { get; set; } = "";
    public double Confidence { get; set; }
}

/// <summary>
/// Exact selects the label in Kind. Score renders Similarity as a whole percent in the current
/// culture, so 0.934 shows as about 93%.
/// </summary>
internal sealed class DuplicatePair
{
    public string First { get; set; } = "";
    public string Second { get; set; } = "";
    public double Similarity { get; set; }
    public bool Exact { get; set; }
    public string FirstName => Path.GetFileName(First);
    public string SecondName => Path.GetFileName(Second);
    public string Kind => Exact ? "相同文件" : "画面相近 · 请核对";
    public string Score => Similarity.ToString("P0", System.Globalization.CultureInfo.CurrentCulture);
}

/// <summary>
/// Filled by DuplicatesAsync from the runtime's JSON result using AdvancedRuntime.Json options.
/// </summary>
internal sealed class DuplicateReport
{
    public int Checked { get; set; }
    public List<DuplicatePair> Pairs { get; set; } = [];
    public List<string> Warnings { get; set; } = [];
    public List<string> CheckedFiles { get; set; } = [];
    public List<DuplicateIssue> Issues { get; set; } = [];
}
internal sealed class DuplicateIssue
{
    public string Path { get; set; } = "";
    public string Reason { get; set; } = "";
}

internal static class ExtensionProduction
{
    /// <summary>
    /// Formats with invariant culture and up to eight decimals without trailing zeros, so 0.75
    /// gives "0.75" and 2.0 gives "2". Keeping ffmpeg arguments culture-neutral stops a
    /// comma-decimal locale from breaking filter strings.
    /// </summary>
    internal static string N(double value) => value.ToString("0.########", System.Globalization.CultureInfo.InvariantCulture);

    internal static async Task<string> PrepareAsync(CompositionClip clip, string folder, bool preview, double at, CancellationToken token)
    {
        // Accepts only video clips of at most 600 seconds, with the preview offset finite and
        // inside [0, Duration).
        if (clip.Info.Kind != MediaKind.Video || clip.Duration > 600 || !double.IsFinite(at) || at < 0 || at >= clip.Duration) throw new IOException("请选择十分钟以内的视频，并填写片段内的有效预览位置。");
        Directory.CreateDirectory(folder);
        var output = Path.Combine(folder, "输入.mp4");
        var marker = Path.Combine(folder, "输入完成.json");
        // The marker is saved only after the rename, so both files existing means an earlier run
        // completed.
        if (File.Exists(output) && File.Exists(marker)) return output;
        ProjectHistoryAware.EnsureWorkingAssetPreparationAllowed();
        // A preview takes up to 2 s starting at `at` in playback order. A reversed clip plays from
        // End backward, so its window is mirrored. Example: Start 10, End 30, at 5 gives 15–17
        // forward and 23–25 reversed, each clamped to the clip.
        var working = preview
            ? clip with { Start = clip.Reversed ? Math.Max(clip.Start, clip.End - at - 2) : clip.Start + at, End = clip.Reversed ? clip.End - at : Math.Min(clip.End, clip.Start + at + 2) }
            : clip;
        var source = await AdvancedProduction.VideoAsync(working, Path.Combine(folder, "工作副本"), token).ConfigureAwait(false);
        var temporary = output + ".partial.mp4";
        try
        {
            // The preview is scaled to fit inside 360×640 and then rounded down to even
            // dimensions, which libx264's usual 4:2:0 output needs. Audio is copied as is.
            if (preview) await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, ["-v", "error", "-nostdin", "-y", "-i", source, "-vf", "scale=360:640:force_original_aspect_ratio=decrease,scale=trunc(iw/2)*2:trunc(ih/2)*2", "-c:v", "libx264", "-preset", "veryfast", "-c:a", "copy", temporary], folder, token).ConfigureAwait(false);
            else File.Copy(source, temporary, true);
            // The partial file is probed before it takes the final name, and cancellation is
            // checked again so a cancelled run is not published.
            await new Transcoder().ProbeAsync(temporary, token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            File.Move(temporary, output, true);
            await JsonStore.SaveAsync(marker, new { source = clip.Id, preview, at }, token).ConfigureAwait(false);
            return output;
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    internal static async Task<JsonElement> AnalyzeAsync(string action, CompositionClip clip, ExtensionOptions options, string folder, Action<string> progress, CancellationToken token)
    {
        // Analysis always prepares the full clip (preview false, offset 0) in a folder keyed by
        // action, clip and box.
        var work = Path.Combine(folder, CreatorProduction.Key((action, clip, options.Box)));
        var video = await PrepareAsync(clip, work, false, 0, token);
        return await AdvancedRuntime.ExecuteAsync(new Dictionary<string, object?>(StringComparer.Ordinal)
        { ["action"] = action, ["video"] = video, ["box"] = options.Box, ["duration"] = clip.Duration }, work, progress, token);
    }

    /// <summary>
    /// Works on a clone, so the caller's project is untouched if validation throws. Single throws
    /// unless exactly one clip has the id.
    /// </summary>
    internal static CompositionProject ApplyCaptions(CompositionProject original, Guid clipId, IEnumerable<ExtractedCaption> rows)
    {
        var project = original.Clone();
        var clip = project.Clips.Single(c => c.Id == clipId);
        var checkedRows = rows.ToArray();
        // Rows must number 1 to 1500 and have finite times inside the clip, with 50 ms tolerance
        // at the end. Each must last at least 34 ms and have non-blank text of at most 160
        // characters.
        if (checkedRows.Length == 0 || checkedRows.Length > 1500 || checkedRows.Any(c => !double.IsFinite(c.Start) || !double.IsFinite(c.End) || c.Start < 0 || c.End > clip.Duration + .05 || c.End - c.Start < .034 || string.IsNullOrWhiteSpace(c.Text) || c.Text.Length > 160)) throw new IOException("请检查字幕文字与起止时间，范围应位于所选片段内。");
        // Sorted neighbours may touch but not overlap by more than 1 ms: 1.0–2.0 followed by
        // 1.9–3.0 is rejected, while a next start of 1.9995 passes.
        if (checkedRows.OrderBy(c => c.Start).Zip(checkedRows.OrderBy(c => c.Start).Skip(1)).Any(p => p.First.End > p.Second.Start + .001)) throw new IOException("字幕时间有重叠，请先调整。");
        // Because && binds tighter than ||, this takes every cue bound to the clip plus unbound
        // cues that intersect the clip's timeline span.
        var overlapping = project.Captions.Cues.Where(c => c.ClipId == clipId || c.ClipId == Guid.Empty && c.Start < clip.TimelineEnd && c.End > clip.At).ToArray();
        var survivors = new List<CaptionCue>();
        foreach (var overlap in overlapping.Where(c => c.ClipId == Guid.Empty))
        {
            // Unbound cues keep any part outside the clip's span of at least 34 ms, as new cues
            // with fresh ids. Example: a cue 8–14 over a clip at 10–12 leaves 8–10 and 12–14.
            if (clip.At - overlap.Start >= .034) { var before = overlap.Clone(); before.Id = Guid.NewGuid(); CaptionEvidence.Trim(before, overlap.Start, clip.At); survivors.Add(before); }
            if (overlap.End - clip.TimelineEnd >= .034) { var after = overlap.Clone(); after.Id = Guid.NewGuid(); CaptionEvidence.Trim(after, clip.TimelineEnd, overlap.End); survivors.Add(after); }
        }
        var removed = overlapping.Select(c => c.Id).ToHashSet();
        // Events of the removed cues go with them, and survivors are added only after removal, so
        // their new ids are not caught by the removal.
        project.Captions.Cues.RemoveAll(c => removed.Contains(c.Id)); project.Captions.Events.RemoveAll(e => removed.Contains(e.CueId));
        project.Captions.Cues.AddRange(survivors);
        foreach (var row in checkedRows)
        {
            // Maps clip-relative times to source time, mirroring across End for reversed clips.
            // With Start 10 and End 30, row 1–3 becomes 11–13 forward and 27–29 reversed. End is
            // then clamped to clip.End.
            var start = clip.Reversed ? clip.End - row.End : clip.Start + row.Start;
            var end = clip.Reversed ? clip.End - row.Start : clip.Start + row.End;
            project.Captions.Cues.Add(new() { Id = Guid.NewGuid(), ClipId = clipId, Start = start, End = Math.Min(clip.End, end), Text = row.Text.Trim(), TimingSource = "estimated" });
        }
        project.Captions.Visible = true; CaptionBindings.Resolve(project); project.Validate(false);
        return project;
    }

    private static async Task DeleteTemporaryAsync(string path)
    {
        // Retries up to 40 times, 75 ms apart (about 3 s), while the file may still be held by
        // another process. The `when` filter lets the final failure propagate.
        for (var attempt = 0; attempt < 40; attempt++) try { File.Delete(path); break; } catch (IOException) when (attempt < 39) { await Task.Delay(75); }
    }

    internal static async Task<DuplicateReport> DuplicatesAsync(CompositionDocument document, string folder, Action<string> progress, CancellationToken token, IMediaComparisonEngine? engine = null)
    {
        // Library items and clip media are merged and deduplicated by path, ignoring case, and
        // audio is dropped. Only path and duration reach the request.
        var files = document.Library.Concat(document.Project.Clips.Select(c => c.Info)).DistinctBy(i => i.Path, StringComparer.OrdinalIgnoreCase).Where(i => i.Kind != MediaKind.Audio).Select(i => new { path = i.Path, duration = i.Duration }).ToArray();
        var request = new Dictionary<string, object?>(StringComparer.Ordinal) { ["action"] = "duplicates", ["files"] = files, ["cache"] = Path.Combine(AdvancedRuntime.Root, "素材检查缓存.json") };
        // An injected engine replaces AdvancedRuntime, and both get the same request and cache
        // path.
        var value = engine is null ? await AdvancedRuntime.ExecuteAsync(request, folder, progress, token) : await engine.ExecuteAsync(request, folder, progress, token);
        return JsonSerializer.Deserialize<DuplicateReport>(value, AdvancedRuntime.Json) ?? throw new IOException("素材检查结果缺失。");
    }

    internal static CompositionDocument RemoveDuplicate(CompositionDocument document, string source)
    {
        // The source must still be in the library, compared without regard to case.
        if (!document.Library.Any(i => i.Path.Equals(source, StringComparison.OrdinalIgnoreCase))) throw new IOException("请选择仍在素材库中的素材。");
        var project = document.Project.Clone();
        var references = project.Clips.Where(c => c.Source.Equals(source, StringComparison.OrdinalIgnoreCase)).Select(c => c.Id).ToHashSet();
        // Checked before any removal, so one locked track leaves the project fully unchanged
        // rather than partly edited.
        if (project.Tracks.Any(t => t.Locked && t.Clips.Any(c => references.Contains(c.Id)))) throw new IOException("素材所在轨道已锁定，请先解锁。");
        foreach (var clipTrack in project.Tracks) clipTrack.Clips.RemoveAll(c => references.Contains(c.Id));
        var removedCues = project.Captions.Cues.Where(c => references.Contains(c.ClipId)).Select(c => c.Id).ToHashSet();
        project.Captions.Cues.RemoveAll(c => removedCues.Contains(c.Id)); project.Captions.Events.RemoveAll(e => removedCues.Contains(e.CueId));
        CaptionBindings.Resolve(project); project.Validate(true);
        // The cursor is clamped to the shortened duration, and the source is left out of the
        // returned library.
        return StudioStorage.Document(project, document.AspectRatio, Math.Min(document.Cursor, project.Duration), document.Library.Where(i => !i.Path.Equals(source, StringComparison.OrdinalIgnoreCase)));
    }

    internal static async Task<(string Input, string Output)> ProcessAsync(string action, CompositionClip clip, ExtensionOptions options, bool preview, string folder, Action<string> progress, CancellationToken token)
    {
        string? audioIdentity = null;
        // Lipsync audio is checked first and hashed by content, so replacing the file at the same
        // path changes the cache key.
        if (action == "lipsync")
        {
            if (!File.Exists(options.Audio)) throw new IOException("请先选择新配音文件。");
            var info = await new Transcoder().ProbeAsync(options.Audio, token);
            if (info.AudioTracks != 1) throw new IOException("请选择含有声音的配音文件。");
            // Tolerance is the larger of 0.12 s and two frames: at 25 fps two frames are 0.08 s,
            // so 0.12 applies; at 10 fps it becomes 0.2 s.
            if (Math.Abs(info.Duration - clip.Duration) > Math.Max(.12, 2 / clip.Info.Fps)) throw new IOException($"配音为 {info.Duration:0.##} 秒，画面为 {clip.Duration:0.##} 秒。请先调整配音时长，再进行口型调整。");
            await using var audioStream = File.OpenRead(options.Audio);
            var bytes = await SHA256.HashDataAsync(audioStream, token);
            audioIdentity = Convert.ToHexString(bytes);
        }
        var work = Path.Combine(folder, CreatorProduction.Key((action == "lipsync" ? 6 : action == "slow" ? 3 : 2, action, clip, options, preview, audioIdentity)));
        Directory.CreateDirectory(work);
        // The input is prepared inside the same keyed folder, so input and result are cached
        // together.
        var input = await PrepareAsync(clip, work, preview, preview ? options.PreviewAt : 0, token);
        // A preview lasts up to 2 s, shortened near the end: duration 10 with PreviewAt 9 gives 1
        // s.
        var selectedDuration = preview ? Math.Min(2, clip.Duration - options.PreviewAt) : clip.Duration;
        var output = Path.Combine(work, "结果.mp4");
        var stamp = Path.Combine(work, "完成.json");
        if (File.Exists(output) && File.Exists(stamp)) return (input, output);
        var temporary = Path.Combine(work, "结果.partial.mp4");
        // Clears a leftover partial from an interrupted run; deleting a missing file does not
        // throw.
        File.Delete(temporary);
        try
        {
            if (action is "stabilize" or "slow")
            {
                var filter = "";
                if (action == "stabilize")
                {
                    // Strength must be 5–60 and becomes the transform's smoothing value.
                    if (options.Strength is < 5 or > 60) throw new IOException("请使用有效的防抖强度。");
                    progress("正在检查画面抖动");
                    // Two passes: detection writes motion.trf in the work folder, which is
                    // ffmpeg's working directory, and the transform pass reads it from there.
                    await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, ["-v", "error", "-nostdin", "-y", "-i", input, "-vf", "vidstabdetect=shakiness=7:accuracy=12:result=motion.trf", "-an", "-f", "null", "-"], work, token);
                    filter = $"vidstabtransform=input=motion.trf:smoothing={options.Strength}:optzoom=1:interpol=bilinear";
                }
                else
                {
                    // Speed must be finite and between 0.5 and 1.
                    if (options.Speed is < .5 or > 1 || !double.IsFinite(options.Speed)) throw new IOException("请选择半速或四分之三速度。");
                    // setpts divides timestamps by Speed, so 0.5 doubles the length. tpad clones
                    // trailing frames, and minterpolate synthesizes frames to reach 30 fps.
                    filter = "tpad=stop_mode=clone:stop=3,setpts=(PTS-STARTPTS)/" + N(options.Speed) + ",minterpolate=fps=30:mi_mode=mci:mc_mode=aobmc:me_mode=bidir:vsbmc=1";
                }
                progress(action == "slow" ? "正在生成流畅慢动作" : "正在稳定画面");
                // "0:a?" maps audio only if it exists, so silent clips still encode.
                var audio = new List<string> { "-v", "error", "-nostdin", "-y", "-i", input, "-vf", filter, "-map", "0:v:0", "-map", "0:a?" };
                // atempo slows the audio to match, apad pads it, and -t trims both streams. A 2 s
                // preview at 0.5 yields 4 s.
                if (action == "slow") audio.AddRange(["-af", "asetpts=PTS-STARTPTS,atempo=" + N(options.Speed) + ",apad", "-t", N(selectedDuration / options.Speed), "-r", "30", "-fps_mode", "cfr"]);
                audio.AddRange(["-c:v", "libx264", "-preset", "veryfast", "-crf", "18", "-pix_fmt", "yuv420p", "-c:a", "aac", temporary]);
                await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, audio, work, token);
            }
            else
            {
                // Other actions run through AdvancedRuntime. For lipsync the dub is first cut from
                // the same offset as the preview, padded to the selected length and converted to
                // 16 kHz mono PCM.
                var lipInput = options.Audio;
                if (action == "lipsync")
                {
                    progress("正在准备新配音");
                    lipInput = Path.Combine(work, "新配音.wav");
                    await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, ["-v", "error", "-nostdin", "-y", "-ss", N(preview ? options.PreviewAt : 0), "-i", options.Audio, "-af", "apad", "-t", N(selectedDuration), "-ar", "16000", "-ac", "1", "-c:a", "pcm_s16le", lipInput], work, token);
                }
                await AdvancedRuntime.ExecuteAsync(new Dictionary<string, object?>(StringComparer.Ordinal) { ["action"] = action, ["video"] = input, ["output"] = temporary, ["ffmpeg"] = new Transcoder().Ffmpeg, ["box"] = options.Box, ["mode"] = options.Mode, ["background"] = options.Background, ["audio"] = lipInput }, work, progress, token);
            }
            // The result must be video of the expected length within the same tolerance and have
            // the input's dimensions. Its audio track count must match the input's, except
            // lipsync, which needs exactly one. The check record is saved before the test, so
            // failed runs leave it behind.
            var changed = await new Transcoder().ProbeAsync(temporary, token);
            var original = await new Transcoder().ProbeAsync(input, token);
            var expected = action == "slow" ? selectedDuration / options.Speed : original.Duration;
            await JsonStore.SaveAsync(Path.Combine(work, "检查记录.json"), new { action, expectedDuration = expected, original, changed }, token);
            if (changed.Kind != MediaKind.Video || Math.Abs(changed.Duration - expected) > Math.Max(.12, 2 / original.Fps) || changed.Width != original.Width || changed.Height != original.Height || changed.AudioTracks != (action == "lipsync" ? 1 : original.AudioTracks))
                throw new IOException("结果未通过画面与时长检查，原片段已保留。");
            token.ThrowIfCancellationRequested();
            File.Move(temporary, output, true);
            await JsonStore.SaveAsync(stamp, new { output = changed, duration = expected }, token);
            return (input, output);
        }
        finally { await DeleteTemporaryAsync(temporary); }
    }
}

internal static class ExternalCloudKeys
{
    /// <summary>
    /// Returns a stored key if present. Otherwise it needs interactive mode and a running
    /// application, and shows the dialog on the dispatcher thread. It reloads the key from the
    /// credential store after a successful save.
    /// </summary>
    internal static string EnsureRunway(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var existing = CredentialStore.Load("DramaCutAssistant/Runway/ApiKey");
        if (!string.IsNullOrWhiteSpace(existing)) return existing;
        var app = System.Windows.Application.Current;
        if (!AiAccountSetup.Interactive || app is null) throw new IOException("请设置Runway官方API Key；典名Key不能用于此独立服务。");
        var saved = app.Dispatcher.Invoke(() =>
        {
            var dialog = new ExternalCloudKeyDialog("Runway", "https://dev.runwayml.com/", "DramaCutAssistant/Runway/ApiKey");
            // The owner is the last active visible window, falling back to the main window, and is
            // set only if visible.
            var owner = app.Windows.OfType<System.Windows.Window>().LastOrDefault(window => window.IsActive && window.IsVisible) ?? app.MainWindow;
            if (owner?.IsVisible == true) dialog.Owner = owner;
            // Cancelling the token closes the dialog asynchronously on the dispatcher, which ends
            // ShowDialog; the token is checked again right after.
            using var cancelation = token.Register(() => app.Dispatcher.BeginInvoke(() => dialog.Close()));
            return dialog.ShowDialog() == true;
        });
        token.ThrowIfCancellationRequested();
        // A dismissed dialog surfaces as cancellation rather than an error.
        if (!saved) throw new OperationCanceledException("尚未设置服务Key，当前工程和选择保留。", token);
        return CredentialStore.Load("DramaCutAssistant/Runway/ApiKey");
    }
}

internal sealed class ExternalCloudKeyDialog : StudioDialog
{
    /// <summary>
    /// The key is entered in a PasswordBox. Saving trims it and requires 8–1200 characters with no
    /// inner whitespace, then stores it under the given credential target. Setting DialogResult
    /// closes the dialog with true.
    /// </summary>
    internal ExternalCloudKeyDialog(string name, string url, string target) : base("连接" + name, "此功能使用独立的云端服务。填写自己的API Key，保存后继续当前操作。Key保存在Windows凭据中。")
    {
        Width = 610; Height = 390;
        var input = new System.Windows.Controls.PasswordBox { MaxLength = 1200, MinHeight = 38 };
        Body.Children.Add(input);
        Command("打开服务官网", () => { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true }); return Task.CompletedTask; }, false);
        Command("保存并继续", () =>
        {
            var key = input.Password.Trim();
            if (key.Length is < 8 or > 1200 || key.Any(char.IsWhiteSpace)) throw new IOException("请填写完整API Key。");
            CredentialStore.Save(key, target);
            DialogResult = true;
            return Task.CompletedTask;
        }, true);
    }
}

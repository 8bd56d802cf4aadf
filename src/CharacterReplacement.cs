/*
 * Prepares and checks single-person replacement jobs on a video clip. Validate guards the clip and
 * the options, and Payload builds the request body for the remote video-edit model. Identity
 * hashes the inputs into a folder key under "人物替换", and CompletedAsync reuses a result in that
 * folder only when its 完成.json marker still matches the video on disk. ComposeAsync merges a
 * generated video back onto the original through an external runtime step and checks the output
 * before replacing anything. The remaining helpers serialise work with a lock file and clean up
 * uploads and partial files.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace VideoWorkbench;

internal sealed class CharacterOptions
{
    public string Photo { get; set; } = "";
    public Guid ClipId { get; set; }
    /// <summary>
    /// Fractions of the frame as left, top, width and height. Validate requires each size to be
    /// over 0.02 and each edge to stay within the frame, so the default covers x 0.2–0.8 and y
    /// 0.08–0.63.
    /// </summary>
    public double[] Box { get; set; } = [0.2, 0.08, 0.6, 0.55];
    public double PreviewAt { get; set; }
    public bool FaceOnly { get; set; } = true;
    public string TargetId { get; set; } = "";
    /// <summary>
    /// When set, the target is chosen by identity rather than by box alone, which changes the
    /// prompt, the cache key and the expected compose revision.
    /// </summary>
    public double[][]? TargetEmbeddings { get; set; }
    public V4CloudTarget? CloudTarget { get; set; }
}

internal static partial class CharacterReplacement
{
    internal const string Model = "wan2.7-videoedit";
    internal const int ComposeRevision = 6;
    const int MergeRevision = 2;

    /// <summary>
    /// Gives 7 only when identity vectors are present and whole-body replacement is chosen; every
    /// other case gives 6. This mirrors the revision check in ComposeAsync.
    /// </summary>
    internal static int CompositionRevision(CharacterOptions options) =>
        options is { TargetEmbeddings: null } or { FaceOnly: true } ? ComposeRevision : ComposeRevision + 1;

    /// <summary>
    /// Throws an IOException carrying a user-facing message for the first failing check, so the
    /// order of the checks decides which message appears.
    /// </summary>
    internal static void Validate(CompositionClip clip, CharacterOptions options)
    {
        if (clip.Info.Kind != MediaKind.Video || !double.IsFinite(clip.Duration) || clip.Duration is < 2 or > 120)
            throw new IOException("请选择2秒至2分钟的视频片段，更长内容请先分段。");
        if (!File.Exists(clip.Source))
            throw new IOException("原视频已移动或无法读取，请重新导入素材。");
        // The identity rules apply only when vectors are present: a non-blank TargetId of at most
        // 100 characters, and 1 to 32 vectors of exactly 128 finite values. Each vector's squared
        // length must be at least 0.001, which rejects near-zero vectors.
        if (options.TargetEmbeddings is not null
            && (string.IsNullOrWhiteSpace(options.TargetId) || options.TargetId.Length > 100
                || options.TargetEmbeddings.Length is <= 0 or > 32
                || options.TargetEmbeddings.Any(vector => vector is not { Length: 128 }
                    || vector.Any(value => !double.IsFinite(value))
                    || vector.Sum(value => value * value) < 0.001)))
            throw new IOException("所选人物身份不完整，请重新识别和选择。");
        if (clip.Info.AudioTracks > 1)
            throw new IOException("这段素材包含多条声音，请先重新转码后处理。");
        if (!double.IsFinite(options.PreviewAt) || options.PreviewAt < 0 || options.PreviewAt >= clip.Duration)
            throw new IOException("请填写片段内的有效预览位置。");
        var box = options.Box;
        if (box is not { Length: 4 } || box.Any(v => !double.IsFinite(v)) || box[0] < 0 || box[1] < 0
            || box[2] <= 0.02 || box[3] <= 0.02 || box[0] + box[2] > 1 || box[1] + box[3] > 1)
            throw new IOException("请在画面上框选人物，范围需要覆盖人物在整段中的位置。");
        if (string.IsNullOrWhiteSpace(options.Photo))
            throw new IOException("请先选择清晰的单人照片。");
        var photo = new FileInfo(options.Photo);
        // Accepts photos from 1 byte up to 20 MiB.
        if (!photo.Exists || photo.Length is < 1 or > 20 * 1024 * 1024)
            throw new IOException("请选择20MB以内的清晰单人照片。");
    }

    /// <summary>
    /// Requires the video URL to be absolute HTTPS with a host that is neither loopback nor an IP
    /// literal. The photo must be a JPEG data URL or an HTTPS URL meeting the same rule, at most
    /// 8,000,000 characters, and the seed must not be negative.
    /// </summary>
    internal static object Payload(string videoUrl, string photoData, CharacterOptions options, int seed = 0)
    {
        var isDataUrl = photoData.StartsWith("data:image/jpeg;base64,", StringComparison.Ordinal);
        var isHttpsUrl = Uri.TryCreate(photoData, UriKind.Absolute, out var photoUri)
            && photoUri.Scheme == Uri.UriSchemeHttps && !photoUri.IsLoopback && !IPAddress.TryParse(photoUri.Host, out _);
        if (!Uri.TryCreate(videoUrl, UriKind.Absolute, out var video) || video.Scheme != Uri.UriSchemeHttps
            || video.IsLoopback || IPAddress.TryParse(video.Host, out _) || (!isDataUrl && !isHttpsUrl)
            || photoData.Length > 8_000_000 || seed < 0)
            throw new IOException("人物照片或视频尚未准备完成。");
        var box = options.Box;
        // Box fractions are multiplied by 100 before formatting, so 0.2 is written as 20%.
        var percent = new Func<double, string>(AdvancedProduction.N);
        var regions = options.FaceOnly ? "头部与脸部外貌" : "外貌与服装";
        var preservation = options.FaceOnly ? "原有服装和身体保持不变。" : "沿用原人物的身体位置与动作。";
        // With identity vectors, the prompt names the person inside the box at PreviewAt seconds
        // and asks the model to keep following that person.
        var target = options.TargetEmbeddings is null ? "视频1中指定范围内人物"
            : $"视频1在第{percent(options.PreviewAt)}秒时位于指定范围内的这个人物，随后继续跟随同一个人物";
        var instruction = $"定向人物替换。将{target}的{regions}替换为参考图1中人物的形象。{preservation}目标范围左上角为画面宽度{percent(box[0] * 100)}%、高度{percent(box[1] * 100)}%，宽{percent(box[2] * 100)}%、高{percent(box[3] * 100)}%。必须沿用视频1的原始背景、光照、构图、镜头运动、人物位置、动作、表情和说话口型，保持帧顺序和时长。其他人物保持原样；目标人物不在场时保持原画面。只借用照片的人物形象，不借用照片背景、构图或姿势。面部清晰、自然、稳定，不改变原视频文字，不添加物体、人物或文字。";
        return new { model = Model,
            input = new
            {
                prompt = instruction,
                negative_prompt = "模糊人脸，重复五官，重影，变形嘴部，人物闪烁，改变背景，增加人物，改变文字",
                media = new[]
                {
                    new { type = "video", url = videoUrl },
                    new { type = "reference_image", url = photoData },
                }
            }, parameters = new { resolution = "720P", duration = 0, audio_setting = "origin", watermark = false, prompt_extend = false, seed }
        };
    }

    /// <summary>
    /// A preview covers at most 3 seconds starting at PreviewAt, pulled back so the window still
    /// ends inside the clip. For example, duration 10 and PreviewAt 8.5 give duration 3 and offset
    /// min(8.5, 7) = 7. A full run covers the whole clip from offset 0.
    /// </summary>
    static (double duration, double offset) Range(CompositionClip clip, CharacterOptions options, bool preview) =>
        (preview ? Math.Min(3, clip.Duration) : clip.Duration, preview
            ? Math.Min(options.PreviewAt, clip.Duration - (preview ? Math.Min(3, clip.Duration) : clip.Duration))
            : 0);

    /// <summary>
    /// Builds one of three key shapes: version 3 for whole-body identity, version 2 for face-only
    /// identity, and version 1 for box targets. Only version 1 includes the box. For clips of 3
    /// seconds or less, preview and full produce the same range and therefore the same key.
    /// </summary>
    static string Identity(CompositionClip clip, CharacterOptions options, bool preview,
        string sourceHash, string photoHash)
    {
        var timing = Range(clip, options, preview);
        if (options.TargetEmbeddings is not null && !options.FaceOnly)
            return CreatorProduction.Key(new { Version = 3, Kind = "identity-body", sourceHash, photoHash,
                clip.Start, clip.End, clip.Reversed,
                options.TargetId, options.TargetEmbeddings, options.FaceOnly,
                Offset = timing.offset, Duration = timing.duration, Model });
        return options.TargetEmbeddings is not null
            ? CreatorProduction.Key(new { Version = 2, sourceHash, photoHash, clip.Start,
                clip.End, clip.Reversed, options.TargetId, options.TargetEmbeddings,
                options.FaceOnly, Offset = timing.offset, Duration = timing.duration, Model })
            : CreatorProduction.Key(new { Version = 1, sourceHash, photoHash, clip.Start,
                clip.End, clip.Reversed, options.Box, options.FaceOnly,
                Offset = timing.offset, Duration = timing.duration, Model });
    }

    /// <summary>
    /// Returns null when there is no marker. It throws instead when a marker exists but the video
    /// is missing or its hash differs. The non-short-circuit &amp; evaluates both sides, so a
    /// marker without Duration throws. Results longer than 8 seconds also need MergeRevision 2.
    /// </summary>
    static async Task<string?> CompletedAsync(string folder, CancellationToken token, int composeRevision = ComposeRevision)
    {
        var marker = Path.Combine(folder, "完成.json");
        var video = Path.Combine(folder, "换人结果.mp4");
        if (!File.Exists(marker)) return null;
        using var saved = JsonDocument.Parse(await File.ReadAllTextAsync(marker, token));
        if (!File.Exists(video) ||
            await ProjectTransport.HashAsync(video, token) != saved.RootElement.GetProperty("Hash").GetString())
            throw new IOException("已完成结果发生变化，请新建处理任务，原片段保留。");
        return (saved.RootElement.TryGetProperty("ComposeRevision", out var revision)
            && revision.GetInt32() == composeRevision)
            & (saved.RootElement.GetProperty("Duration").GetDouble() <= 8
                || saved.RootElement.TryGetProperty("MergeRevision", out var merge)
                && merge.GetInt32() == MergeRevision) ? video : null;
    }

    /// <summary>
    /// Returns (null, null) without validating when no photo is set or the file is gone. Otherwise
    /// Validate may throw, and each path is null unless CompletedAsync accepts it.
    /// </summary>
    internal static async Task<(string? Preview, string? Full)> RestoreAsync(
        CompositionClip clip, CharacterOptions options, string root, CancellationToken token)
    {
        if (string.IsNullOrWhiteSpace(options.Photo) || !File.Exists(options.Photo))
            return (null, null);
        Validate(clip, options);
        var sourceHash = await ProjectTransport.HashAsync(clip.Source, token);
        var photoHash = await ProjectTransport.HashAsync(options.Photo, token);
        var preview = await CompletedAsync(Path.Combine(root, "人物替换", Identity(clip, options, true, sourceHash, photoHash)), token, CompositionRevision(options));
        var full = await CompletedAsync(Path.Combine(root, "人物替换", Identity(clip, options, false, sourceHash, photoHash)), token, CompositionRevision(options));
        return (preview, full);
    }

    /// <summary>
    /// The (?i) flag makes the match on the exception message case-insensitive.
    /// </summary>
    static bool ServiceRejected(Exception exception) =>
        Regex.IsMatch(exception.Message,
            "(?i)(Green net check|inappropriate content|DataInspectionFailed|ContentPolicyViolation|任务未完成：failed|任务未完成：cancelled|任务未完成：canceled|任务未完成：expired)");

    internal static string ServiceReason(Exception exception)
    {
        if (exception.Message.Contains("任务未完成：expired", StringComparison.OrdinalIgnoreCase))
            return "这次生成结果已过期，请新建处理任务。原片段保留。";
        // Matching "cancel" covers both the "cancelled" and the "canceled" statuses.
        if (exception.Message.Contains("任务未完成：cancel", StringComparison.OrdinalIgnoreCase))
            return "生成服务已取消这次处理，请新建任务后重试。原片段保留。";
        if (exception.Message.Contains("任务未完成：failed", StringComparison.OrdinalIgnoreCase))
            return "生成服务未完成这次人物替换，请更换清晰照片或缩短片段后新建任务。原片段保留。";
        return StudioUserText.Reason(exception);
    }

    /// <summary>
    /// Appending a separator to the "检查" root stops a sibling such as "检查2" from passing the prefix
    /// test. The comparison ignores case, and the unexpanded string is returned.
    /// </summary>
    static string OriginalMaskCache(JsonElement inspection, string part)
    {
        var cache = inspection.TryGetProperty("originalMaskCache", out var value) ? value.GetString() : null;
        var inspectionRoot = Path.GetFullPath(Path.Combine(part, "检查")).TrimEnd(Path.DirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        if (string.IsNullOrWhiteSpace(cache)
            || !Path.GetFullPath(cache).StartsWith(inspectionRoot, StringComparison.OrdinalIgnoreCase)
            || !Directory.Exists(cache))
            throw new IOException("所选人物的身体检查记录不完整，请恢复原检查目录，生成记录保留。");
        return cache;
    }

    /// <summary>
    /// Output is replaced only after the inputs agree, the runtime reports the expected revision
    /// and the merged file matches the original. Work happens in output + ".partial.mp4", which is
    /// cleared before and after.
    /// </summary>
    internal static async Task ComposeAsync(string original, string changed, double[] box, string output,
        CancellationToken token, Action<string>? progress = null, bool faceOnly = true,
        double[][]? targetEmbeddings = null, string? originalMaskCache = null)
    {
        var engine = new Transcoder();
        var info = await engine.ProbeAsync(original, token);
        var changedInfo = await engine.ProbeAsync(changed, token);
        // Allows 0.15 s of duration drift and 0.03 of aspect difference: 1920×1080 against
        // 1280×720 gives 0, while portrait against landscape fails.
        if (Math.Abs(info.Duration - changedInfo.Duration) > 0.15
            || Math.Abs((double)info.Width / info.Height - (double)changedInfo.Width / changedInfo.Height) > 0.03)
            throw new IOException("生成画面的时长或比例与原片不一致，请查看结果后重新调整，原片段保留。");
        var temporary = output + ".partial.mp4";
        try
        {
            await RemoveTemporaryAsync(temporary);
            var request = new Dictionary<string, object>
            {
                ["action"] = "character-compose",
                ["video"] = original,
                ["changed"] = changed,
                ["box"] = box,
                ["faceOnly"] = faceOnly,
                ["targetEmbeddings"] = targetEmbeddings!,
                ["originalMaskCache"] = originalMaskCache!,
                ["output"] = temporary,
                ["ffmpeg"] = engine.Ffmpeg,
            };
            var result = await AdvancedRuntime.ExecuteAsync(request,
                Path.Combine(Path.GetDirectoryName(output)!, "人物边缘"), progress ?? (_ => { }), token);
            // Same rule as CompositionRevision: 7 for whole-body identity, otherwise 6.
            if (result.GetProperty("revision").GetInt32()
                != (targetEmbeddings is not null && !faceOnly ? ComposeRevision + 1 : ComposeRevision))
                throw new IOException("功能文件版本不一致，请通过检查更新修复。");
            var composed = await engine.ProbeAsync(temporary, token);
            if (Math.Abs(composed.Duration - info.Duration) > 0.12 || composed.AudioTracks != info.AudioTracks
                || composed.Width != info.Width || composed.Height != info.Height)
                throw new IOException("人物替换结果未通过检查，原片段保留。");
            File.Move(temporary, output, true);
        }
        finally
        {
            // After a successful move, the partial path no longer exists, and File.Delete on a
            // missing file does not throw.
            await RemoveTemporaryAsync(temporary);
        }
    }

    /// <summary>
    /// Opening .processing with FileShare.None gives the caller an exclusive handle until it
    /// disposes the stream. Failed opens are retried every second for 10 minutes; after that the
    /// filter is false and the IOException propagates.
    /// </summary>
    static async Task<FileStream> LockAsync(string folder, Action<string> progress, CancellationToken token)
    {
        var deadline = DateTime.UtcNow.AddMinutes(10);
        while (true)
        {
            token.ThrowIfCancellationRequested();
            try
            {
                return new FileStream(Path.Combine(folder, ".processing"), FileMode.OpenOrCreate,
                    FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException) when (DateTime.UtcNow < deadline)
            {
                progress("当前结果正在处理，请稍候；可以暂停后稍后继续。");
                await Task.Delay(1000, token);
            }
        }
    }

    /// <summary>
    /// An empty id is skipped. IO, HTTP and cancellation errors, including the 8-second timeout,
    /// are only traced by type name, and other exceptions propagate.
    /// </summary>
    static async Task RemoveUploadAsync(string id)
    {
        if (id.Length == 0) return;
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            await AccountClient.RemoveRelayAsync(id, timeout.Token);
        }
        catch (Exception exception) when (exception is IOException or HttpRequestException or OperationCanceledException)
        {
            Trace.TraceWarning("Character temporary upload removal deferred: {0}", exception.GetType().Name);
        }
    }

    /// <summary>
    /// Makes up to 40 attempts 75 ms apart, waiting about 2.9 s at most. On the last attempt the
    /// filter fails and the IOException propagates, while other exception types propagate at once.
    /// </summary>
    static async Task RemoveTemporaryAsync(string path)
    {
        for (var attempt = 0; attempt < 40; attempt++)
        {
            try { File.Delete(path); return; }
            catch (IOException) when (attempt < 39) { await Task.Delay(75); }
        }
    }
}

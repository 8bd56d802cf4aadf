/*
 * Runs a short-drama mixing task from import to export. It loads, validates and saves the task
 * record as JSON, and it adds source videos with posters. It splits each video into scene shots or
 * manual ranges and fixes the play order. It then renders a low-resolution preview, an internal
 * full-length candidate and the final export. Each mutating async entry point first takes a
 * per-folder lease, then checks that the record on disk still matches PersistedHash before it
 * writes. A plan fingerprint covers everything that shapes the output; previews, review
 * confirmation and exports are bound to it, and each render is checked again against the sources
 * and the fingerprint before the session records the result.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace VideoWorkbench;

internal static class V4ShortDramaProduction
{
    /// <summary>
    /// One semaphore per normalized task folder, keyed without regard to case. Every session object
    /// in this process that points at the same folder shares a gate. Entries are only ever added
    /// with GetOrAdd, never removed.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, SemaphoreSlim> Gates = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Holds the in-process gate and the exclusive lock-file handle together. Disposal closes the
    /// file before releasing the gate, so the next waiter in this process finds the lock file free
    /// when it wakes.
    /// </summary>
    private sealed class TaskLease : IAsyncDisposable
    {
        private readonly SemaphoreSlim gate;
        private readonly FileStream file;
        public TaskLease(SemaphoreSlim gate, FileStream file) { this.gate = gate; this.file = file; }
        public ValueTask DisposeAsync() { file.Dispose(); gate.Release(); return ValueTask.CompletedTask; }
    }

    /// <summary>
    /// Renders the full-length candidate into the task's own folder rather than the user's export
    /// directory. The order matters: lease, then the persisted-record check, ready audio, dedup
    /// preparation, then the fingerprint. The fingerprint is taken after the session-level
    /// preparation, so it describes the session as rendering will see it.
    /// </summary>
    internal static async Task<string> PrepareCandidateAsync(
        V4ShortDramaSession session, Action<string> progress, CancellationToken token)
    {
        await using TaskLease lease = await LeaseAsync(session, token);
        await CheckPersistedAsync(session, token);
        V4LowCostSourceEdit.RequireReadyAudio(session);
        await V4ShortDramaDedup.PrepareAsync(session, token);
        string fingerprint = PlanFingerprint(session);
        CompositionDocument document = BuildDocument(session);
        TranscodePlan plan = OutputPlan(session, document);
        await CheckPlanSourcesAsync(session, token);
        string directory = Path.Combine(session.Folder, "内部待检成片");
        Directory.CreateDirectory(directory);
        // The name is the first 24 hex characters of the fingerprint, so an unchanged plan maps to
        // the same candidate file name.
        string target = Path.Combine(directory, fingerprint[..24] + ".mp4");
        // Reuse needs all of these: the same fingerprint, a full 64-character recorded hash, an
        // existing file, a path inside this candidate folder, and a fresh hash that still matches.
        // The trailing separator stops a sibling folder whose name merely starts with the same
        // text from passing the prefix test.
        if (session.ExportFingerprint == fingerprint && session.ExportHash.Length == 64 && File.Exists(session.ExportPath) &&
            Path.GetFullPath(session.ExportPath).StartsWith(Path.GetFullPath(directory) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(await FileHashAsync(session.ExportPath, token), session.ExportHash, StringComparison.OrdinalIgnoreCase))
        {
            target = session.ExportPath;
            progress("复用完整待检成片，没有重新转码");
        }
        else
        {
            // An unregistered file already sits at the plain name, so a random 8-hex suffix gives
            // a fresh name and leaves that file untouched.
            if (File.Exists(target)) target = Path.Combine(directory, fingerprint[..24] + "_" + Guid.NewGuid().ToString("N")[..8] + ".mp4");
            await CompositionRenderer.RenderAsync(document.Project, plan, target,
                (stage, fraction) => progress($"生成完整待检成片 · {stage} · {fraction:P0}"), token);
        }
        // Reused files are verified too, so a recorded file that no longer matches the plan
        // dimensions or duration is rejected.
        await VerifyVideoAsync(target, plan, document.Project.Duration, token);
        // The session object can change while rendering runs. Sources are hashed again and the
        // fingerprint is recomputed, and on a mismatch the rendered file stays on disk but is not
        // recorded.
        await CheckPlanSourcesAsync(session, token);
        if (PlanFingerprint(session) != fingerprint)
            throw new IOException("处理期间编排发生变化，已生成文件保留，请重新核对任务。");
        session.ExportPath = target;
        session.ExportFingerprint = fingerprint;
        session.ExportHash = await FileHashAsync(target, token);
        session.Notice = "完整待检成片已生成，尚未确认或复制到用户导出目录。下一步检查并展示报告。";
        // SaveCoreAsync is called directly because the lease taken above is still held.
        await SaveCoreAsync(session, token);
        return target;
    }

    /// <summary>
    /// Waits on the in-process gate, then opens the lock file with FileShare.None. A handle held by
    /// another process makes the open fail with IOException, which becomes the "in use in another
    /// window" message. The gate is released on every failure so it cannot stay taken. The lock
    /// file itself is left on disk after disposal.
    /// </summary>
    private static async Task<TaskLease> LeaseAsync(V4ShortDramaSession session, CancellationToken token)
    {
        if (string.IsNullOrWhiteSpace(session.Folder))
            throw new IOException("短剧任务保存位置缺失，请重新打开任务。");
        string directory = Path.GetFullPath(session.Folder);
        // GetFullPath normalizes the folder, so relative and absolute spellings of the same folder
        // share one gate.
        SemaphoreSlim gate = Gates.GetOrAdd(directory, _ => new SemaphoreSlim(1, 1));
        // If cancellation fires here, the gate was never acquired, so nothing needs releasing.
        await gate.WaitAsync(token);
        try
        {
            Directory.CreateDirectory(directory);
            return new TaskLease(gate, new FileStream(Path.Combine(directory, "短剧混剪.lock"),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None));
        }
        catch (IOException exception)
        {
            gate.Release();
            throw new IOException("这份短剧任务正在其它窗口使用，请先暂停原任务。", exception);
        }
        catch
        {
            gate.Release();
            throw;
        }
    }

    /// <summary>
    /// The folder is Root (or the given root)/tasks/&lt;Id as 32 hex digits&gt;. SaveAsync creates
    /// it through the lease and writes the first record. With no file yet and an empty
    /// PersistedHash, the persisted-record check lets this first write through.
    /// </summary>
    internal static async Task<V4ShortDramaSession> CreateAsync(string? root = null)
    {
        // A new task works on the Volcengine services (speech, Ark analysis); tasks saved before
        // keep their own provider.
        var session = new V4ShortDramaSession { SpeechProvider = "volcengine" };
        session.Folder = Path.Combine(Path.GetFullPath(root ?? Root), "tasks", session.Id.ToString("N"));
        await SaveAsync(session);
        return session;
    }

    internal static async Task<V4ShortDramaSession> LoadAsync(string file)
    {
        // Files over 256,000,000 bytes are refused before anything is read.
        string path = Path.GetFullPath(file);
        if (!File.Exists(path) || new FileInfo(path).Length > 256_000_000)
            throw new IOException("短剧任务不存在或超过256 MB，请选择完整的原任务。");
        string text = await File.ReadAllTextAsync(path);
        var session = JsonSerializer.Deserialize<V4ShortDramaSession>(text, JsonStore.Options)
            ?? throw new IOException("短剧任务内容为空。");
        // Folder comes from where the chosen file actually lives, and FileName is compared only
        // after that. A record opened under any path other than the session's own FileName is
        // therefore refused.
        session.Folder = Path.GetDirectoryName(path)!;
        if (!string.Equals(session.FileName, path, StringComparison.OrdinalIgnoreCase))
            throw new IOException("请选择短剧混剪.v4drama 主任务文件，原记录不会被覆盖。");
        // The hash is taken from the text exactly as read, so the next CheckPersistedAsync can
        // detect any later write by another window.
        session.PersistedHash = HashText(text);
        Validate(session);
        // Speech and analysis requests marked as in progress cannot still be running after a load.
        // They are moved to review states instead of being resubmitted. An analysis with a stored
        // raw response goes to result review, one without goes to submit review. These changes
        // stay in memory until the next save.
        foreach (V4ShortDramaSource source in session.Sources.Where(source =>
                     source.SpeechPending || source.SpeechState == "识别中"))
            source.SpeechState = "待核对提交";
        if (session.Analysis.State == "提交中")
            session.Analysis.State = session.Analysis.RawResponse.Length == 0
                ? "待核对提交"
                : "需核对结果";
        return session;
    }

    /// <summary>
    /// The general save path: lease first, then the conflict check, then the write.
    /// </summary>
    internal static async Task SaveAsync(V4ShortDramaSession session, CancellationToken token = default)
    {
        await using TaskLease lease = await LeaseAsync(session, token);
        await CheckPersistedAsync(session, token);
        await SaveCoreAsync(session, token);
    }

    /// <summary>
    /// Four cases. No file and no hash means a new task, which passes. No file but a hash means the
    /// record was moved or lost. A file with an empty hash means this session never read that file.
    /// An oversized file or a different text hash means another window wrote it. The last three all
    /// throw.
    /// </summary>
    private static async Task CheckPersistedAsync(V4ShortDramaSession session, CancellationToken token)
    {
        if (!File.Exists(session.FileName)) { if (session.PersistedHash.Length > 0) throw new IOException("原任务文件已移动或丢失，请找回原记录；不会覆盖为新任务。"); return; }
        if (session.PersistedHash.Length == 0 || new FileInfo(session.FileName).Length > 256_000_000 ||
            HashText(await File.ReadAllTextAsync(session.FileName, token)) != session.PersistedHash)
            throw new IOException("短剧任务已在其它窗口更新，请重新打开，避免覆盖最新选择或已完成结果。");
    }

    /// <summary>
    /// Callers must already hold the lease. Validation runs first, so a session that breaks any
    /// rule is never written.
    /// </summary>
    private static async Task SaveCoreAsync(V4ShortDramaSession session, CancellationToken token)
    {
        Validate(session);
        // UpdatedAt is set before serializing, so it is part of both the saved text and
        // PersistedHash.
        session.UpdatedAt = DateTimeOffset.UtcNow;
        string text = JsonSerializer.Serialize(session, JsonStore.Options);
        // The 240,000,000-byte cap on the UTF-8 text leaves room under the 256,000,000-byte limit
        // that LoadAsync enforces, so a record saved here can be opened again.
        if (Encoding.UTF8.GetByteCount(text) > 240_000_000)
            throw new IOException("短剧任务记录超过保存上限，请另建任务；已有视频、分析和任务保留。");
        await JsonStore.SaveAsync(session.FileName, session, token);
        // The hash is taken from the text serialized here with JsonStore.Options;
        // CheckPersistedAsync later compares it with the text read back from FileName.
        session.PersistedHash = HashText(text);
    }

    /// <summary>
    /// Null never passes. An empty string passes only when emptyAllowed is true. Anything else must
    /// be exactly 64 hex digits in either case, for example a SHA-256 hex string.
    /// </summary>
    private static bool IsHash(string? value, bool emptyAllowed = true)
        => value is not null && (emptyAllowed && value.Length == 0 || value.Length == 64 && value.All(Uri.IsHexDigit));

    /// <summary>
    /// Null fails, so optional text fields must hold an empty string rather than null to pass.
    /// </summary>
    private static bool Text(string? value, int maximum) => value is not null && value.Length <= maximum;

    /// <summary>
    /// Throws IOException at the first broken rule group. It runs when a task is loaded, before
    /// every save, and at the start of most operations, so every record written to disk meets these
    /// rules. Module-specific checks are delegated to the V4 and V5 helpers.
    /// </summary>
    internal static void Validate(V4ShortDramaSession session)
    {
        if (session.ContentLanguage is not (null or "en" or "zh"))
            throw new IOException("保存的成片语言无效。");
        ArgumentNullException.ThrowIfNull(session);
        V5MixEnhancements.ValidatePlan(session); V4DynamicNarrativeEdit.ValidatePolicy(session);
        // Step covers the five wizard steps, 0 to 4, and Mode must be one of the two named editing
        // modes.
        if (session.Version != 1 || session.Id == Guid.Empty || string.IsNullOrWhiteSpace(session.Name) || session.Name.Length > 200 ||
            session.Step is < 0 or > 4 || session.Mode is not ("剧情精剪" or "画面高光") ||
            !V5DurationPolicy.Valid(session.TargetSeconds) ||
            !Text(session.Requirements, 2_000) || !Text(session.Notice, 4_000))
            throw new IOException("短剧任务信息无效，请检查五步向导、目标时长和制作要求。");
        // Source Ids must be unique, and so must video paths, compared without regard to case. Two
        // sources with a null Info would share a null path and fail here; the per-source loop
        // rejects a null Info in any case.
        if (session.Sources is null || session.Sources.Count > 100 || session.Sources.Any(source => source is null) ||
            session.Sources.Select(source => source.Id).Distinct().Count() != session.Sources.Count ||
            session.Sources.Select(source => source.Info?.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() != session.Sources.Count)
            throw new IOException("每任务支持最多100个不同视频，请分组制作。");
        foreach (V4ShortDramaSource source in session.Sources)
        {
            VideoInfo? info = source.Info;
            // SpeechAttemptId must not be null. It is either empty or a Guid written in the
            // 32-digit "N" format.
            if (source.SpeechAttemptId is null || source.SpeechAttemptId.Length > 0 && !Guid.TryParseExact(source.SpeechAttemptId, "N", out _))
                throw new IOException("对白识别重试编号无效，请保留原任务和识别凭据核对。");
            source.SpeechFailure?.Validate();
            // Each dialogue segment must be at least 0.034 s long, start at or after 0 and end no
            // more than 2 ms past the video duration. TimingSource must be "speech" or "provided",
            // and segment Ids must be unique. A missing Info fails here only when segments exist;
            // otherwise the next check catches it.
            if (source.DialogueSegments is null || source.DialogueSegments.Count > 100_000 ||
                source.DialogueSegments.Any(segment => segment is null || segment.Id == Guid.Empty ||
                    !double.IsFinite(segment.Start) || !double.IsFinite(segment.End) || segment.Start < 0 || info is null ||
                    segment.End > info.Duration + 0.002 || segment.End - segment.Start < 0.034 ||
                    string.IsNullOrWhiteSpace(segment.Text) || segment.Text.Length > 4_000 ||
                    !Text(segment.Speaker, 100) || segment.TimingSource is not ("speech" or "provided")) ||
                source.DialogueSegments.Select(segment => segment.Id).Distinct().Count() != source.DialogueSegments.Count)
                throw new IOException("对白分析段的文字或原始时间证据无效，请保留原始答复核对。");
            // A source must be an SDR video of at least 2×2 pixels with display aspect 0.1–10,
            // positive fps and 0–16 audio tracks. It needs a full 64-digit content hash and a cue
            // list of at most 100,000 entries with unique Ids.
            if (source.Id == Guid.Empty || source.Number is < 1 or > 9999 ||
                string.IsNullOrWhiteSpace(source.Name) || source.Name.Length > 200 ||
                info is null || info.Kind != MediaKind.Video || info.Hdr ||
                info.Width < 2 || info.Height < 2 || !V5DurationPolicy.Valid(info.Duration) ||
                !double.IsFinite(info.DisplayAspect) || info.DisplayAspect is < 0.1 or > 10 ||
                !double.IsFinite(info.Fps) || info.Fps <= 0 || info.AudioTracks is < 0 or > 16 ||
                !IsHash(source.Hash, false) || !Text(source.Poster, 4096) ||
                !Text(source.SpeechState, 100) || !Text(source.SpeechRaw, 64_000_000) ||
                !Text(source.SpeechTraceId, 300) || !IsHash(source.SpeechFingerprint) ||
                source.Cues is null || source.Cues.Count > 100_000 ||
                source.Cues.Any(cue => cue is null) ||
                source.Cues.Select(cue => cue.Id).Distinct().Count() != source.Cues.Count)
                throw new IOException("视频来源或字幕记录不完整；需要有效的 SDR 视频和可追溯字幕时间。");
            foreach (CaptionCue cue in source.Cues)
            {
                // CaptionEvidence checks each cue's own evidence first; the range rules below use
                // Info, which the block above has already proven non-null.
                CaptionEvidence.Validate(cue);
                if (cue.Id == Guid.Empty || string.IsNullOrWhiteSpace(cue.Text) || cue.Text.Length > 160 ||
                    cue.Start < 0 || cue.End > info.Duration + 0.002 || cue.End - cue.Start < 0.034 || cue.Words is null)
                    throw new IOException("导入或识别字幕超出原视频范围，请核对字幕文字与时间。");
            }
        }
        if (session.Shots is null || session.Shots.Count > 2000 ||
            session.Shots.Any(shot => shot is null) ||
            session.Shots.Select(shot => shot.Id).Distinct().Count() != session.Shots.Count)
            throw new IOException("每任务最多2000个真实片段，片段编号不能重复。");
        // Source Ids are unique by now, so SingleOrDefault only returns null for a shot whose
        // source is missing. The minimum shot length and the 1 ms end tolerance are the same ones
        // AddShot applies.
        foreach (V4ShortDramaShot shot in session.Shots)
        {
            V4ShortDramaSource? source = session.Sources.SingleOrDefault(source => source.Id == shot.SourceId);
            if (shot.Id == Guid.Empty || source is null || !double.IsFinite(shot.Start) || !double.IsFinite(shot.End) ||
                shot.Start < 0 || shot.End > source.Info.Duration + 0.001 || shot.End - shot.Start < 0.03233333333333333 ||
                string.IsNullOrWhiteSpace(shot.Title) || shot.Title.Length > 200 || !Text(shot.Description, 2_000) ||
                shot.Origin is not ("manual" or "scene" or "dialogue"))
                throw new IOException("片段必须来自已导入视频的有效真实范围，不能超出原片。");
        }
        // An empty plan is allowed here; CheckPlan requires at least one shot when a plan is used.
        if (session.Plan is null || session.Plan.Count > 200 ||
            session.Plan.Distinct().Count() != session.Plan.Count ||
            session.Plan.Any(id => session.Shots.All(shot => shot.Id != id)))
            throw new IOException("每个成片支持最多200段，不允许丢失来源或重复同一片段。");
        V4ShortDramaAnalysis analysis = session.Analysis;
        if (analysis is null || !IsHash(analysis.Fingerprint) || !Text(analysis.State, 100) ||
            !Text(analysis.RawResponse, 2_000_000) || !Text(analysis.RequestId, 300) ||
            !Text(analysis.Summary, 12_000) || analysis.RecommendedShotIds is null ||
            analysis.RecommendedShotIds.Count > 200 || analysis.RecommendedShotIds.Any(id => id == Guid.Empty) ||
            analysis.RecommendedShotIds.Distinct().Count() != analysis.RecommendedShotIds.Count ||
            analysis.Warnings is null || analysis.Warnings.Count > 100 ||
            analysis.Warnings.Any(warning => !Text(warning, 2_000)))
            throw new IOException("剧情分析记录不完整，请保留原答复，不会自动重新提交。");
        // OutputShortSide 0 means the first planned source's short side (see OutputPlan). Every
        // fingerprint and hash field may be empty or a full 64-digit hex value.
        if (session.OutputAspect is not ("source" or "9:16" or "16:9" or "1:1") ||
            session.OutputShortSide is not (0 or 160 or 360 or 540 or 720 or 1080 or 1440 or 2160) ||
            session.OutputRate is not ("source" or "24" or "25" or "30" or "30000/1001" or "60") ||
            session.CaptionStyle is not ("clean" or "karaoke" or "speaker" or "banner") ||
            string.IsNullOrWhiteSpace(session.OutputDirectory) || session.OutputDirectory.Length > 4096 ||
            !IsHash(session.ReviewFingerprint) || !IsHash(session.PreviewFingerprint) || !IsHash(session.PreviewHash) ||
            !IsHash(session.ExportFingerprint) || !IsHash(session.ExportHash) ||
            !Text(session.PreviewPath, 4096) || !Text(session.ExportPath, 4096))
            throw new IOException("请检查输出比例、尺寸、帧率、字幕样式与保存位置。");
        if (session.Dedup is null)
            throw new IOException("组合处理设置缺失，请恢复完整的短剧任务。");
        V4ShortDramaDedup.Validate(session.Dedup);
        V4LowCostSourceEdit.ValidatePolicy(session);
        V4MixTransitions.Validate(session.TransitionMode);
        V4AutoMixMusic.Validate(session.Music);
        V4OriginalSound.Validate(session.OriginalSound, session.NarrationRequested);
        // When both a rebuilt mix and a music choice exist, the mix must record the current music
        // selection fingerprint. Changing the music therefore makes the saved mix invalid until it
        // is prepared again.
        if (session.AudioRebuild is not null && session.Music is not null &&
            session.AudioRebuild.Music?.SelectionFingerprint != V4AutoMixMusic.SelectionFingerprint(session.Music))
            throw new IOException("新混音的配乐与当前选择不一致，请重新准备配乐；已生成语音保留。");
        if (session.MixStrategy is not (null or "highlight" or "random"))
            throw new IOException("混剪方案无效，请恢复原任务。");
        V4AutoMixNarrationResult? audio = session.AudioRebuild;
        // A rebuilt audio record must be in the completed state with full hashes and an audio-only
        // mix at MixedPath. The mix length must be within 0.15 s of the summed Seconds of the
        // planned shots. For example, shots of 4.0, 5.5 and 2.5 s sum to 12.0, so a 12.1 s mix
        // passes and a 12.2 s mix fails.
        if (audio is not null && (
            audio.State != "已完成" || string.IsNullOrWhiteSpace(audio.Script) || audio.Script.Length > V5ContentLanguage.ScriptMaximum(session) ||
            !IsHash(audio.Fingerprint, false) || !IsHash(audio.VoiceHash, false) || !IsHash(audio.MusicHash, false) || !IsHash(audio.MixedHash, false) ||
            !Text(audio.VoicePath, 4096) || !Text(audio.MusicPath, 4096) || !Text(audio.MixedPath, 4096) ||
            audio.MixedInfo is null || audio.MixedInfo.Path != audio.MixedPath || audio.MixedInfo.Kind != MediaKind.Audio ||
            audio.MixedInfo.AudioTracks < 1 || !double.IsFinite(audio.MixedInfo.Duration) ||
            Math.Abs(audio.MixedInfo.Duration - session.Plan.Sum(id => session.Shots.Single(shot => shot.Id == id).Seconds)) > .15 ||
            audio.Warnings is null || audio.Warnings.Count > 100 ||
            audio.Warnings.Any(warning => !Text(warning, 2_000))))
            throw new IOException("新解说与配乐的完成记录不完整，请恢复原任务和已生成音频。");
    }

    /// <summary>
    /// Produces uppercase hex of the UTF-8 SHA-256, so comparisons between values made here can use
    /// exact string equality.
    /// </summary>
    private static string HashText(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    /// <summary>
    /// Serializes with CompactJson, so the hash depends on the property names and order of the
    /// object passed in. Renaming or reordering a member changes every fingerprint built from it.
    /// </summary>
    private static string Hash<T>(T value)
        => HashText(JsonSerializer.Serialize(value, CompactJson));
    /// <summary>
    /// Streams the file through an 80 KB buffer with sequential-scan hints and returns uppercase
    /// SHA-256 hex.
    /// </summary>
    private static async Task<string> FileHashAsync(string file, CancellationToken token)
    {
        await using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 81_920, FileOptions.Asynchronous | FileOptions.SequentialScan);
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, token));
    }
    /// <summary>
    /// A source counts as unchanged only when a fresh probe compares equal to the stored VideoInfo
    /// and the content hash matches, ignoring case.
    /// </summary>
    private static async Task CheckSourceAsync(V4ShortDramaSource source, CancellationToken token)
    {
        if (await new Transcoder().ProbeAsync(source.Info.Path, token) != source.Info ||
            !string.Equals(await FileHashAsync(source.Info.Path, token), source.Hash, StringComparison.OrdinalIgnoreCase))
            throw new IOException("原视频已变化：" + source.Name + "。请重新添加新素材；旧范围、字幕和成品保留。");
    }

    /// <summary>
    /// Each distinct source used by the plan is checked once; sources outside the plan are not
    /// read. The rebuilt mix, if any, must still exist, hash the same and probe equal to the stored
    /// MixedInfo.
    /// </summary>
    private static async Task CheckPlanSourcesAsync(V4ShortDramaSession session, CancellationToken token)
    {
        foreach (Guid id in session.Plan.Select(id => session.Shots.Single(shot => shot.Id == id).SourceId).Distinct())
            await CheckSourceAsync(session.Sources.Single(source => source.Id == id), token);
        V4AutoMixNarrationResult? audio = session.AudioRebuild;
        if (audio is not null && (!File.Exists(audio.MixedPath) ||
                await FileHashAsync(audio.MixedPath, token) != audio.MixedHash ||
                await new Transcoder().ProbeAsync(audio.MixedPath, token) != audio.MixedInfo))
            throw new IOException("新解说混音已变化或移走，请恢复已生成音频；不会使用被替换的混音制作或导出。");
    }

    /// <summary>
    /// Adds videos one at a time and saves after each. If a later file fails, the earlier ones stay
    /// in the record.
    /// </summary>
    internal static async Task ImportAsync(V4ShortDramaSession session, IEnumerable<string> paths,
        Action<string> progress, CancellationToken token)
    {
        await using TaskLease lease = await LeaseAsync(session, token);
        await CheckPersistedAsync(session, token);
        Validate(session);
        // Paths are normalized and de-duplicated without regard to case. The 100-source limit
        // counts every chosen path, including those already imported.
        string[] files = paths.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (files.Length == 0 || files.Length + session.Sources.Count > 100)
            throw new ArgumentException("请选择视频，每任务最多100个；原素材不会被移动。");
        var engine = new Transcoder();
        foreach (string file in files)
        {
            token.ThrowIfCancellationRequested();
            // Files already present as a source are skipped without probing again.
            if (session.Sources.Any(source => string.Equals(source.Info.Path, file, StringComparison.OrdinalIgnoreCase))) continue;
            progress("检查视频 · " + Path.GetFileName(file));
            VideoInfo info = await engine.ProbeAsync(file, token);
            if (info.Kind != MediaKind.Video || info.Hdr || !V5DurationPolicy.Valid(info.Duration))
                throw new IOException("请添加有效的 SDR 视频，不能把图片或音频当成短剧片段。");
            // The number is one past the highest existing number, capped at 9999. Existing numbers
            // 3 and 7 give 8; an empty task starts at 1.
            var source = new V4ShortDramaSource
            {
                Number = session.Sources.Count == 0 ? 1 : Math.Min(9999, session.Sources.Max(item => item.Number) + 1),
                Name = Path.GetFileNameWithoutExtension(file), Info = info, Hash = await FileHashAsync(file, token)
            };
            if (source.Name.Length > 200) source.Name = source.Name[..200];
            string posterDirectory = Path.Combine(session.Folder, "素材预览");
            Directory.CreateDirectory(posterDirectory);
            string poster = Path.Combine(posterDirectory, source.Id.ToString("N") + ".jpg");
            // Takes one frame at 0.25 s, or at half the duration for clips shorter than 0.5 s (a
            // 0.3 s clip seeks to 0.15). The frame is scaled to fit within 320×320 with its aspect
            // kept. The invariant culture keeps the decimal point a dot.
            await ProcessRunner.RunAsync(engine.Ffmpeg, ["-v", "error", "-nostdin", "-threads", "1",
                "-ss", Math.Min(.25, info.Duration / 2).ToString("0.########", CultureInfo.InvariantCulture), "-i", file,
                "-frames:v", "1", "-vf", "scale=320:320:force_original_aspect_ratio=decrease", "-threads", "1", poster],
                session.Folder, token);
            if (!File.Exists(poster) || new FileInfo(poster).Length == 0)
                throw new IOException("素材预览未生成，请检查视频能否正常解码。");
            source.Poster = poster;
            // Probing and hashing again right after the poster catches a file that changed during
            // import, before it is added.
            await CheckSourceAsync(source, token);
            session.Sources.Add(source);
            session.Notice = "视频已添加。按镜头分段或手动标记真实范围后，再决定成片顺序。";
            await SaveCoreAsync(session, token);
        }
    }

    /// <summary>
    /// Replaces one source's scene shots with a fresh detection run. Manual and dialogue shots,
    /// scene shots already in the plan, and every other source's shots are kept.
    /// </summary>
    internal static async Task DetectScenesAsync(V4ShortDramaSession session, Guid sourceId,
        Action<string> progress, CancellationToken token, double sensitivity = .32, int maximumShots = 80)
    {
        await using TaskLease lease = await LeaseAsync(session, token);
        await CheckPersistedAsync(session, token);
        Validate(session);
        V4ShortDramaSource source = session.Sources.SingleOrDefault(source => source.Id == sourceId)
            ?? throw new IOException("请先选择已导入的视频。");
        await CheckSourceAsync(source, token);
        // The clip covers the whole source from 0 to its duration, so detection scans the full
        // video.
        List<ShotRange> ranges = await WorkflowProduction.DetectAsync(new CompositionClip(Guid.NewGuid(),
            source.Info.Path, source.Info, 0, 0, source.Info.Duration, false, null), sensitivity,
            progress, token, maximumShots);
        V4ShortDramaShot[] oldSceneShots = session.Shots.Where(shot => shot.SourceId == sourceId).ToArray();
        List<V4ShortDramaShot> retained = session.Shots.Where(shot => shot.SourceId != sourceId ||
            shot.Origin != "scene" || session.Plan.Contains(shot.Id)).ToList();
        foreach (ShotRange range in ranges)
        {
            // A detected range within 1 ms of a kept shot of this source, of any origin, is not
            // added again.
            if (retained.Any(shot => shot.SourceId == sourceId && Math.Abs(shot.Start - range.Start) < .001 &&
                Math.Abs(shot.End - range.End) < .001)) continue;
            // A previous scene shot with the same range is reused, so its Id and other saved state
            // survive a repeat detection.
            V4ShortDramaShot? old = oldSceneShots.FirstOrDefault(shot => shot.Origin == "scene" &&
                Math.Abs(shot.Start - range.Start) < .001 && Math.Abs(shot.End - range.End) < .001);
            retained.Add(old ?? new V4ShortDramaShot
            {
                SourceId = sourceId, Start = range.Start, End = range.End,
                Title = "镜头 " + (retained.Count(shot => shot.SourceId == sourceId && shot.Origin == "scene") + 1).ToString(CultureInfo.InvariantCulture),
                Origin = "scene", Description = "按画面变化检测的候选镜头，不代表 AI 已判断剧情。"
            });
        }
        if (retained.Count > 2000) throw new IOException("分镜后超过2000个片段，请分组；手动范围和当前编排保持。");
        // The source is checked again after detection, before the shot list is replaced and saved.
        await CheckSourceAsync(source, token);
        session.Shots = retained;
        session.Notice = $"检测到{ranges.Count}个画面镜头。手动范围和当前编排保留，请选择需要的片段。";
        await SaveCoreAsync(session, token);
    }

    /// <summary>
    /// Works only in memory, with no lease and no save. Repeating an identical manual range within
    /// 1 µs reselects the existing shot instead of adding a duplicate.
    /// </summary>
    internal static V4ShortDramaShot AddShot(V4ShortDramaSession session, Guid sourceId, double start, double end, string title)
    {
        Validate(session);
        V4ShortDramaSource source = session.Sources.SingleOrDefault(source => source.Id == sourceId)
            ?? throw new IOException("请选择已导入的视频。");
        if (!double.IsFinite(start) || !double.IsFinite(end) || start < 0 || end > source.Info.Duration + .001 ||
            end - start < 0.03233333333333333 || string.IsNullOrWhiteSpace(title) || title.Trim().Length > 200)
            throw new ArgumentException("请填写原视频范围内的起止秒数和片段名称，结束时间必须晚于开始时间。");
        V4ShortDramaShot? existing = session.Shots.FirstOrDefault(shot => shot.SourceId == sourceId &&
            shot.Origin == "manual" && Math.Abs(shot.Start - start) < .000001 && Math.Abs(shot.End - end) < .000001);
        if (existing != null) { existing.Selected = true; return existing; }
        if (session.Shots.Count >= 2000) throw new IOException("每任务最多2000个片段，请分组。");
        var shot = new V4ShortDramaShot { SourceId = sourceId, Start = start, End = end, Title = title.Trim(), Origin = "manual", Description = "用户手动标记的真实视频范围。" };
        session.Shots.Add(shot);
        return shot;
    }

    /// <summary>
    /// Stricter than Validate: it needs 1 to 200 distinct, existing shot Ids, then runs the
    /// narrative and source-edit plan rules.
    /// </summary>
    private static void CheckPlan(IReadOnlyList<Guid> ids, V4ShortDramaSession session)
    {
        if (ids.Count is < 1 or > 200 || ids.Distinct().Count() != ids.Count || ids.Any(id => session.Shots.All(shot => shot.Id != id)))
            throw new IOException("请选择1至200个不同片段，片段必须有完整来源。");
        V4DynamicNarrativeEdit.ValidatePlan(session, ids);
        V4LowCostSourceEdit.ValidatePlan(session, ids);
    }

    /// <summary>
    /// Orders selected shots by the import position of their source, then by start, then by end.
    /// Shots from the first source at 12 s and 3 s, plus one from the second source at 0 s, give
    /// the order 3 s, 12 s, then the second source's shot.
    /// </summary>
    internal static void UseSelected(V4ShortDramaSession session)
    {
        Validate(session);
        Dictionary<Guid, int> positions = session.Sources.Select((source, index) => (source.Id, index)).ToDictionary(item => item.Id, item => item.index);
        var ordered = session.Shots.Where(shot => shot.Selected)
            .OrderBy(shot => positions[shot.SourceId]).ThenBy(shot => shot.Start).ThenBy(shot => shot.End).Select(shot => shot.Id).ToList();
        CheckPlan(ordered, session);
        session.Plan = ordered;
        session.Notice = "已按分集顺序采用勾选范围。可以上移、下移或移除片段，AI 不会覆盖这份编排。";
    }

    /// <summary>
    /// Only a completed analysis that V4ShortDramaCloud still considers current for the present
    /// material may replace the plan.
    /// </summary>
    internal static void ApplyRecommendation(V4ShortDramaSession session)
    {
        Validate(session);
        if (session.Analysis.State != "已完成" || !V4ShortDramaCloud.IsAnalysisCurrent(session))
            throw new IOException("没有与当前素材和要求相符的完整 AI 建议，请先核对分析；手动编排保持。");
        CheckPlan(session.Analysis.RecommendedShotIds, session);
        session.Plan = session.Analysis.RecommendedShotIds.ToList();
        session.Notice = "已明确采用 AI 建议。请回看原声、对白对象和镜头衔接；分析建议不等于剧情事实核验。";
    }

    /// <summary>
    /// Summarizes everything that shapes the rendered output into one hash. Each planned shot
    /// contributes its range, source hash and probe info, plus its source's cues when captions are
    /// burned. Output settings, dedup and the rebuilt audio identity are added next. Later settings
    /// wrap the previous hash one at a time, so the order of these steps is part of the value.
    /// </summary>
    internal static string PlanFingerprint(V4ShortDramaSession session)
    {
        Validate(session);
        CheckPlan(session.Plan, session);
        var sources = session.Sources.ToDictionary(source => source.Id);
        var shots = session.Shots.ToDictionary(shot => shot.Id);
        int version = 1;
        Guid id = session.Id;
        var basePlan = session.Plan.Select(id =>
        {
            V4ShortDramaShot shot = shots[id]; V4ShortDramaSource source = sources[shot.SourceId];
            return new { shot.Id, shot.SourceId, shot.Start, shot.End, source.Hash, source.Info, Captions = session.BurnCaptions ? source.Cues : new List<CaptionCue>() };
        });
        string output = session.OutputAspect;
        int short_ = session.OutputShortSide;
        string rate = session.OutputRate;
        bool burn = session.BurnCaptions;
        string captionStyle = session.CaptionStyle;
        V4ShortDramaDedupOptions dedup = session.Dedup;
        V4AutoMixNarrationResult? audio = session.AudioRebuild;
        string fingerprint = Hash(new
        {
            version, id, basePlan, output, short_, rate, burn, captionStyle, dedup,
            audio = audio is null ? null : new { audio.Script, audio.VoiceHash, audio.MusicHash, audio.MixedHash, audio.MixedInfo }
        });
        // 可选字段只在设置后才并入指纹；未设置时保持原有指纹不变。
        if (session.NarrativeEditStrategy is not null)
            fingerprint = Hash(new { fingerprint, session.NarrativeEditStrategy, version = 1 });
        if (session.SourceEditStrategy is not null)
            fingerprint = Hash(new { fingerprint, session.SourceEditStrategy, version = 1 });
        if (session.EpisodesConfirmed == true)
            fingerprint = Hash(new { fingerprint, session.EpisodesConfirmed, version = 1 });
        if (session.TransitionMode is not null)
            fingerprint = Hash(new { fingerprint, session.TransitionMode, version = 1 });
        if (session.MixStrategy is not null)
            fingerprint = Hash(new { fingerprint, session.MixStrategy, version = 1 });
        // The music selection, when set, is hashed in before V4OriginalSound adds the
        // original-sound settings.
        fingerprint = V4OriginalSound.PlanFingerprint(
            session.Music is null ? fingerprint : Hash(new { fingerprint, Music = V4AutoMixMusic.SelectionFingerprint(session.Music), version = 1 }),
            session.OriginalSound);
        if (session.Editorial is not null) fingerprint = Hash(new { fingerprint, session.Editorial });
        if (session.ContentLanguage is not null) fingerprint = Hash(new { fingerprint, session.ContentLanguage });
        if (session.NarrationOptions is not null || session.SpeechProvider is not null)
            fingerprint = Hash(new { fingerprint, session.NarrationOptions, session.SpeechProvider });
        return fingerprint;
    }

    /// <summary>
    /// Takes the first 16 bytes of the SHA-256 of the text, so the same text always yields the same
    /// Guid. Track, clip and cue Ids stay the same across rebuilds of the same plan.
    /// </summary>
    private static Guid StableId(string value)
        => new(SHA256.HashData(Encoding.UTF8.GetBytes(value)).AsSpan(0, 16));

    /// <summary>
    /// Lays the planned shots end to end on one picture track, with captions cut to each shot. It
    /// adds the rebuilt narration and optional ducking control tracks, then applies the dedup,
    /// framing, picture and transition passes in that order before validating.
    /// </summary>
    internal static CompositionDocument BuildDocument(V4ShortDramaSession session)
    {
        Validate(session);
        CheckPlan(session.Plan, session);
        var sources = session.Sources.ToDictionary(source => source.Id);
        var shots = session.Shots.ToDictionary(shot => shot.Id);
        // The first planned shot's source supplies the aspect used when OutputAspect is "source".
        VideoInfo first = sources[shots[session.Plan[0]].SourceId].Info;
        double aspect = CanvasRatios.Aspect(session.OutputAspect, first.DisplayAspect);
        var track = new CompositionTrack { Id = StableId(session.Id + ".picture"), Name = "短剧片段与原声" };
        var captions = new CaptionSettings { Visible = session.BurnCaptions, Style = session.CaptionStyle, Accent = "#6669C8" };
        // start is the running timeline position: each clip is placed at it, then it advances by
        // the shot's Seconds.
        double start = 0;
        foreach (Guid id in session.Plan)
        {
            V4ShortDramaShot shot = shots[id];
            V4ShortDramaSource source = sources[shot.SourceId];
            Guid clipId = StableId(session.Id + "." + shot.Id);
            track.Clips.Add(new CompositionClip(clipId, source.Info.Path, source.Info, start, shot.Start, shot.End,
                false, CanvasFit.Apply(new FrameAdjustment(), source.Info.DisplayAspect, aspect, false)));
            if (session.BurnCaptions)
            {
                // Only cues that overlap the shot are copied, trimmed to the overlap. A cue from
                // 9.8 to 11.0 s against a shot from 10.0 to 10.02 s leaves 0.02 s and is skipped.
                foreach (CaptionCue cue in source.Cues.Where(cue => cue.End > shot.Start && cue.Start < shot.End))
                {
                    double cueStart = Math.Max(cue.Start, shot.Start), cueEnd = Math.Min(cue.End, shot.End);
                    if (cueEnd - cueStart < 0.034) continue;
                    CaptionCue output = cue.Clone();
                    // The Id mixes session, shot and cue, so the same cue used in two shots gives
                    // two distinct caption Ids.
                    output.Id = StableId(session.Id + "." + shot.Id + "." + cue.Id);
                    output.ClipId = clipId; output.GroupId = Guid.Empty;
                    CaptionEvidence.Trim(output, cueStart, cueEnd);
                    captions.Cues.Add(output);
                }
            }
            start += shot.Seconds;
        }
        if (captions.Cues.Count > 100000)
            throw new IOException("成片字幕超过100000条，请拆为多个方案；不会截掉字幕。");
        // Burning captions with no cue left after trimming is refused rather than producing a
        // video without subtitles.
        if (session.BurnCaptions && captions.Cues.Count == 0) throw new IOException("当前片段没有真实字幕，请先识别或导入字幕，或者关闭字幕输出。");
        var document = new CompositionDocument { AspectRatio = session.OutputAspect };
        document.Library = track.Clips.Select(clip => clip.Info).DistinctBy(info => info.Path, StringComparer.OrdinalIgnoreCase).ToList();
        document.Project = new CompositionProject { Engaged = true, Tracks = [track], Captions = captions };
        if (session.AudioRebuild is { } audio)
        {
            // After the loop, start equals the timeline length; the mix must cover it to within
            // 0.15 s.
            if (audio.MixedInfo is null || audio.MixedHash.Length != 64 || audio.MixedInfo.AudioTracks < 1 ||
                Math.Abs(audio.MixedInfo.Duration - start) > .15)
                throw new IOException("新解说混音没有覆盖完整编排，请恢复声音处理。");
            for (int index = 0; index < track.Clips.Count; index++)
                track.Clips[index] = V4OriginalSound.ApplyToSourceClip(track.Clips[index], session.NarrationRequested, session.OriginalSound);
            // Without transition narration, a positive lead with an audible first clip unmutes
            // that clip at 0.7 volume.
            if (!V5TransitionNarration.Enabled(session) && V5MixEnhancements.Lead(session) > 0 &&
                track.Clips[0].Info.AudioTracks > 0) track.Clips[0] = track.Clips[0] with { Muted = false, Volume = .7 };
            var audioTrack = new CompositionTrack { Id = StableId(session.Id + ".narration"), Name = "新解说与独立配乐", AudioOnly = true };
            // The narration clip starts at timeline 0 and is cut to the shorter of the timeline
            // and the mix.
            audioTrack.Clips.Add(new CompositionClip(StableId(session.Id + ".narration.clip"), audio.MixedInfo.Path,
                audio.MixedInfo, 0, 0, Math.Min(start, audio.MixedInfo.Duration)));
            document.Project.Tracks.Add(audioTrack);
            document.Library.Add(audio.MixedInfo);
            // Ducking adds the voice as a muted control track that is never played. The ducking
            // setting links the picture track to it, with word activity taken from the transition
            // narration when one exists.
            if (session.OriginalSound?.Ducking is "voice-v1" or "voice-v2")
            {
                VideoInfo voice = audio.VoiceInfo ?? throw new IOException("解说压低需要真实配音音轨。");
                var control = new CompositionTrack { Id = StableId(session.Id + ".duck.control"), Name = "解说压低参考（不直接播放）", AudioOnly = true, Muted = true };
                control.Clips.Add(new CompositionClip(StableId(session.Id + ".duck.control.clip"), voice.Path, voice, 0, 0, Math.Min(start, voice.Duration)));
                document.Project.Tracks.Add(control);
                if (!document.Library.Any(info => info.Path.Equals(voice.Path, StringComparison.OrdinalIgnoreCase))) document.Library.Add(voice);
                document.Project.VoiceDucking = new CompositionVoiceDucking(track.Id, control.Id, audio.Transition == null ? null : V5NarrationDucking.Activities(audio.Transition.Words));
            }
        }
        document = V4ShortDramaDedup.ApplyDocument(session, document);
        V5MixEnhancements.ApplyFraming(session, document, track.Id);
        V5Picture.Apply(session, document, track.Id);
        // 全局高级画面动画开启时由智能选择器覆盖既有衔接；否则完全保持旧行为。
        V4MixTransitions.Apply(document, track.Id, session.TransitionMode, session.Editorial?.Options.Picture?.SmartTransitions == true ? session : null);
        document.Validate();
        return document;
    }

    /// <summary>
    /// Binds the confirmation to the current fingerprint and to the preview's content hash. No
    /// lease is taken and nothing is saved here; the caller keeps the updated session.
    /// </summary>
    internal static void ConfirmReview(V4ShortDramaSession session)
    {
        string fingerprint = PlanFingerprint(session);
        if (session.PreviewFingerprint != fingerprint || string.IsNullOrWhiteSpace(session.PreviewPath) ||
            !File.Exists(session.PreviewPath))
            throw new IOException("当前片段或输出设置已变化，请重新生成预览并检查，再确认导出。");
        using (FileStream stream = File.OpenRead(session.PreviewPath))
        {
            if (session.PreviewHash.Length == 0 ||
                !string.Equals(Convert.ToHexString(SHA256.HashData(stream)), session.PreviewHash, StringComparison.OrdinalIgnoreCase))
                throw new IOException("预览文件内容已变化，请重新生成并核对，不能确认被替换的预览。");
        }
        session.ReviewFingerprint = fingerprint;
        session.Notice = "当前设置的预览已核对，可以导出；超过15秒的方案仍需检查完整成片。";
    }

    /// <summary>
    /// The short side comes from the setting, or from the first source when it is 0; the long side
    /// follows the aspect, both rounded to even. With 9:16 and 1080, width is 1080 and height is
    /// Even(1920) = 1920. Sizes whose long side passes 8192 are refused.
    /// </summary>
    private static TranscodePlan OutputPlan(V4ShortDramaSession session, CompositionDocument document)
    {
        V4ShortDramaShot firstShot = session.Shots.Single(shot => shot.Id == session.Plan[0]);
        VideoInfo first = session.Sources.Single(source => source.Id == firstShot.SourceId).Info;
        // Rounds to the nearest even value, at least 2: 1919.99 halves to 959.99, which rounds to
        // 960 and gives 1920.
        static int Even(double value) => Math.Max(2, (int)Math.Round(value / 2, MidpointRounding.AwayFromZero) * 2);
        double aspect = CanvasRatios.Aspect(session.OutputAspect, first.DisplayAspect);
        int short_ = session.OutputShortSide == 0 ? Math.Max(2, Math.Min(first.Width, first.Height)) : session.OutputShortSide;
        int width = aspect >= 1 ? Even(short_ * aspect) : Even(short_), height = aspect >= 1 ? Even(short_) : Even(short_ / aspect);
        if (Math.Max(width, height) > 8192) throw new IOException("输出比例和尺寸超出支持范围，请降低分辨率。");
        string rate = session.OutputRate == "source" ? FrameRate(first.Fps) : session.OutputRate;
        return new TranscodePlan(width, height, rate, 8, 0);
    }

    /// <summary>
    /// Turns fps into an exact rational string by scaling by 1,000,000 and dividing both parts by
    /// their GCD. 25 gives "25", 29.97 gives 29,970,000/1,000,000 with GCD 10,000, so "2997/100".
    /// 23.976 gives "2997/125".
    /// </summary>
    internal static string FrameRate(double fps)
    {
        if (!double.IsFinite(fps) || fps is < 1 or > 120)
            throw new IOException("原帧率不在1至120帧支持范围，请明确选择30帧输出。");
        long scaled = (long)Math.Round(fps * 1_000_000, MidpointRounding.AwayFromZero);
        long divisor = scaled;
        // Euclid's algorithm: on exit, divisor holds the GCD of the scaled value and 1,000,000.
        for (long next = 1_000_000; next != 0;)
        {
            long remainder = divisor % next;
            divisor = next;
            next = remainder;
        }
        long denominator = 1_000_000 / divisor;
        scaled /= divisor;
        return denominator == 1 ? scaled.ToString(CultureInfo.InvariantCulture) : scaled.ToString(CultureInfo.InvariantCulture) + "/" + denominator.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Requires the planned size, exactly one audio track, h264 and a frame rate within 0.003. The
    /// expected duration is rounded up to whole frames, with 0.15 s plus two frames of slack. For
    /// example, 12.01 s at 30 fps expects 361/30 ≈ 12.033 s, give or take about 0.217 s.
    /// </summary>
    private static async Task VerifyVideoAsync(string file, TranscodePlan plan, double seconds, CancellationToken token)
    {
        VideoInfo info = await new Transcoder().ProbeAsync(file, token);
        if (info.Kind != MediaKind.Video || info.Width != plan.Width || info.Height != plan.Height || info.AudioTracks != 1 ||
            info.Codec != "h264" || Math.Abs(info.Fps - plan.Fps) > .003 ||
            Math.Abs(info.Duration - Math.Ceiling(seconds * plan.Fps) / plan.Fps) > .15 + 2 / plan.Fps)
            throw new IOException("已有视频的尺寸、帧率、声音或时长不正确，请找回原成品；不会覆盖已有文件。");
    }

    /// <summary>
    /// Renders a 30 fps preview with a 360-pixel short side covering at most the first 15 s, then
    /// records it against the fingerprint. At 16:9 the size is 640×360; at 9:16 it is 360×640.
    /// </summary>
    internal static async Task<string> PreviewAsync(
        V4ShortDramaSession session, Action<string> progress, CancellationToken token)
    {
        await using TaskLease lease = await LeaseAsync(session, token);
        await CheckPersistedAsync(session, token);
        V4LowCostSourceEdit.RequireReadyAudio(session);
        await V4ShortDramaDedup.PrepareAsync(session, token);
        string fingerprint = PlanFingerprint(session);
        CompositionDocument document = BuildDocument(session);
        await CheckPlanSourcesAsync(session, token);
        V4ShortDramaShot firstShot = session.Shots.Single(shot => shot.Id == session.Plan[0]);
        VideoInfo first = session.Sources.Single(source => source.Id == firstShot.SourceId).Info;
        double aspect = CanvasRatios.Aspect(session.OutputAspect, first.DisplayAspect);
        var plan = new TranscodePlan(aspect >= 1 ? EvenDimension(360 * aspect) : 360,
            aspect >= 1 ? 360 : EvenDimension(360 / aspect), "30", 2, 0);
        double seconds = Math.Min(15, document.Project.Duration);
        string directory = Path.Combine(session.Folder, "预览");
        Directory.CreateDirectory(directory);
        string target = Path.Combine(directory, fingerprint[..24] + ".mp4");
        // Reuse needs the same fingerprint, a non-empty recorded hash, an existing file inside the
        // preview folder and a matching fresh hash. An unregistered file at the plain name makes
        // the code pick a suffixed name instead.
        if (session.PreviewFingerprint == fingerprint && session.PreviewHash.Length > 0 && File.Exists(session.PreviewPath) &&
            Path.GetFullPath(session.PreviewPath).StartsWith(Path.GetFullPath(directory) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(await FileHashAsync(session.PreviewPath, token), session.PreviewHash, StringComparison.OrdinalIgnoreCase))
            target = session.PreviewPath;
        else if (File.Exists(target)) target = Path.Combine(directory, fingerprint[..24] + "_" + Guid.NewGuid().ToString("N")[..8] + ".mp4");
        // Rendering is skipped only when the recorded preview is being reused.
        if (!File.Exists(target))
            await CompositionRenderer.RenderAsync(document.Project, plan, target,
                (stage, fraction) => progress($"预览 · {stage} · {fraction:P0}"), token, true, 0, seconds);
        // The capped length, not the full project duration, is what the rendered preview must
        // match.
        await VerifyVideoAsync(target, plan, seconds, token);
        await CheckPlanSourcesAsync(session, token);
        if (PlanFingerprint(session) != fingerprint)
            throw new IOException("预览期间片段或设置发生变化，本次预览保留但不应用，请检查当前选择。");
        session.PreviewPath = target; session.PreviewFingerprint = fingerprint; session.PreviewHash = await FileHashAsync(target, token);
        session.Notice = document.Project.Duration > 15 ? "已生成当前方案前15秒的低清预览，请检查顺序、原声、画幅和字幕；完整内容以成片为准。" : "低清预览已生成，请检查顺序、原声、画幅和字幕，再点击确认核对。";
        await SaveCoreAsync(session, token);
        return target;
    }

    /// <summary>
    /// Runs only after the preview for the current fingerprint has been confirmed and is unchanged
    /// on disk. It writes to the user's output directory under a name built from the task name, the
    /// Id and the fingerprint. An existing file is reused only if it is this task's recorded export
    /// for the same plan.
    /// </summary>
    internal static async Task<string> ExportAsync(
        V4ShortDramaSession session, Action<string> progress, CancellationToken token)
    {
        await using TaskLease lease = await LeaseAsync(session, token);
        await CheckPersistedAsync(session, token);
        V4LowCostSourceEdit.RequireReadyAudio(session);
        await V4ShortDramaDedup.PrepareAsync(session, token);
        string fingerprint = PlanFingerprint(session);
        if (session.ReviewFingerprint != fingerprint)
            throw new IOException("请先生成当前设置的预览并确认核对，再导出。");
        if (session.PreviewFingerprint != fingerprint || !File.Exists(session.PreviewPath) || session.PreviewHash.Length == 0 || !string.Equals(await FileHashAsync(session.PreviewPath, token), session.PreviewHash, StringComparison.OrdinalIgnoreCase))
            throw new IOException("核对过的预览已丢失或发生变化，请重新生成并确认。");
        CompositionDocument document = BuildDocument(session);
        TranscodePlan plan = OutputPlan(session, document);
        await CheckPlanSourcesAsync(session, token);
        string folder = Path.GetFullPath(session.OutputDirectory);
        Directory.CreateDirectory(folder);
        // Invalid file-name characters and control characters become '_'. The name is cut to 60
        // characters and stripped of leading and trailing spaces and dots; an empty result falls
        // back to the default name.
        string topic = new string(session.Name
            .Select(character => Path.GetInvalidFileNameChars().Contains(character) || char.IsControl(character) ? '_' : character)
            .Take(60).ToArray()).Trim(' ', '.');
        if (topic.Length == 0) topic = "短剧混剪";
        string target = Path.Combine(folder, topic + "_" + session.Id.ToString("N")[..8] + "_" + fingerprint[..16] + ".mp4");
        // Refuses any target that resolves to one of the source videos.
        if (session.Sources.Any(source => string.Equals(Path.GetFullPath(source.Info.Path), target, StringComparison.OrdinalIgnoreCase)))
            throw new IOException("导出文件不能覆盖原视频。");
        // A file at the target is accepted only if it is the recorded export of this same
        // fingerprint, still verifies and hashes the same. Otherwise it is left untouched and an
        // error is raised.
        if (File.Exists(target))
        {
            if (!string.Equals(session.ExportPath, target, StringComparison.OrdinalIgnoreCase) || session.ExportFingerprint != fingerprint || session.ExportHash.Length == 0)
                throw new IOException("这个成片位置已有未登记文件，请更换保存位置；不会覆盖原有文件。");
            await VerifyVideoAsync(target, plan, document.Project.Duration, token);
            if (!string.Equals(await FileHashAsync(target, token), session.ExportHash, StringComparison.OrdinalIgnoreCase))
                throw new IOException("原成片内容已被修改，请找回原文件或选择新位置。");
            progress("复用已完成成片，不重复转码");
        }
        else
        {
            // The composition is saved beside the task under the fingerprint prefix before
            // rendering, so the exact document used for this render stays on disk.
            await JsonStore.SaveAsync(Path.Combine(session.Folder, "编排_" + fingerprint[..16] + ".vwbproject"), document, token);
            await CompositionRenderer.RenderAsync(document.Project, plan, target,
                (stage, fraction) => progress($"导出 · {stage} · {fraction:P0}"), token);
            await VerifyVideoAsync(target, plan, document.Project.Duration, token);
        }
        await CheckPlanSourcesAsync(session, token);
        if (PlanFingerprint(session) != fingerprint)
            throw new IOException("导出期间片段或设置发生变化，本次文件保留但不记作当前成品，请检查当前选择。");
        session.ExportPath = target; session.ExportFingerprint = fingerprint; session.ExportHash = await FileHashAsync(target, token);
        session.Notice = "成片已导出并通过尺寸、时长、帧率、音轨及完整解码检查。原视频保持不变。";
        await SaveCoreAsync(session, token);
        return target;
    }
    /// <summary>
    /// Default parent of new task folders when CreateAsync gets no root, placed under the user's
    /// local application data.
    /// </summary>
    internal static string Root { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MashangBaoliang", "V4ShortDrama");
    /// <summary>
    /// Only case-insensitive reading is changed, so serialization uses default naming without
    /// indentation; Hash relies on that output.
    /// </summary>
    private static readonly JsonSerializerOptions CompactJson = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Same even rounding as OutputPlan: 639 halves to 319.5, which rounds away from zero to 320
    /// and gives 640. Tiny values such as 1 give 2.
    /// </summary>
    internal static int EvenDimension(double value) => Math.Max(2, (int)Math.Round(value / 2, MidpointRounding.AwayFromZero) * 2);
}

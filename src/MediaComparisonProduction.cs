/*
 * Manages a visual comparison of two images or two videos that is stored in a task folder. It
 * imports the two sources, checks the chosen ranges, runs a comparison engine, keeps and
 * re-verifies results, cuts preview clips and exports an HTML report. The operations that write to
 * the folder first take an exclusive lock file through Lease, and CheckPersistedAsync confirms
 * that the saved session still matches the one in memory. Jobs are keyed by a fingerprint of both
 * sources plus the effective options, so a finished job with the same fingerprint is reused
 * instead of recomputed. Source files are rehashed before results are trusted or delivered, and
 * result files and sample pictures are rehashed on each read.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;

namespace VideoWorkbench;

internal static class MediaComparisonProduction
{
    /// <summary>
    /// Stored results whose AnalysisVersion differs from this value are kept, but CompareAsync will
    /// not reuse them and builds a new job instead.
    /// </summary>
    internal const int AnalysisVersion = 3;
    /// <summary>
    /// When set, this replaces the per-user local application data folder as the cache root; Cache
    /// adds a per-task subfolder under whichever root applies.
    /// </summary>
    internal static string? TestCacheRoot { get; set; }
    /// <summary>
    /// Hashes the JSON form of a value using JsonStore options, so two values hash equal only if
    /// they serialize identically; the anonymous objects passed in here act as composite keys.
    /// </summary>
    static string Hash<T>(T value) => DubbingProject.Hash(JsonSerializer.Serialize(value, JsonStore.Options));
    /// <summary>
    /// Opens the lock file with FileShare.None, so a second holder fails with IOException, which is
    /// rewrapped as a message that the task is in use. Callers keep the returned stream in an await
    /// using for the whole operation, and disposing it releases the lock. The folder is created
    /// first so the lock can be opened in a new task folder.
    /// </summary>
    internal static FileStream Lease(string folder)
    {
        Directory.CreateDirectory(folder);
        try { return new FileStream(Path.Combine(folder, "两片对比.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException exception) { throw new IOException("这份两片对比任务正在使用，请先暂停原任务。", exception); }
    }
    /// <summary>
    /// Hashes the sources, the active job and the job history. session.Options is not included, so
    /// an options edit alone does not make CheckPersistedAsync fail.
    /// </summary>
    static string Snapshot(MediaComparisonSession session) => Hash(
        new { session.Id, session.First, session.Second, session.ActiveJobId, session.Jobs });
    /// <summary>
    /// Prevents overwriting a newer save: if a saved session exists and its snapshot differs from
    /// the one in memory, it throws before anything is written. A missing session file means
    /// nothing has been saved yet, so the check passes.
    /// </summary>
    internal static async Task CheckPersistedAsync(MediaComparisonSession session, string folder)
    {
        session.Validate();
        if (!File.Exists(Path.Combine(folder, "两片对比.json"))) return;
        if (Snapshot(await MediaComparisonSession.LoadAsync(folder)) != Snapshot(session)) throw new IOException("比较来源或结果记录已变化，请重新打开任务后操作，避免覆盖最新结果。");
    }
    /// <summary>
    /// Builds the cache folder for one task. The full folder path is upper-cased before it is
    /// hashed with the session Id, so differently cased spellings of one folder share a cache. The
    /// hash is cut to 24 characters to keep paths short.
    /// </summary>
    static string Cache(MediaComparisonSession session, string folder) => Path.Combine(TestCacheRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DramaCutAssistant", "v1", "mc"),
        Hash($"{Path.GetFullPath(folder).ToUpperInvariant()}{session.Id}")[..24]);
    /// <summary>
    /// Builds the source description sent to the engine; thumbnail and compare requests use the
    /// same shape.
    /// </summary>
    static Dictionary<string, object?> SourceRequest(MediaComparisonSource source) => new()
    {
        ["path"] = source.Info.Path,
        ["kind"] = source.Kind.ToString(),
        ["sha256"] = source.Sha256,
        ["width"] = source.Info.Width,
        ["height"] = source.Info.Height,
        ["duration"] = source.Info.Duration,
        ["fps"] = source.Info.Fps
    };

    /// <summary>
    /// Works on a validated clone, so session.Options is never changed here. For images, all ranges
    /// are zeroed, speed detection is off and samples are capped at 240. For videos, an end of 0
    /// means the full duration: FirstEnd 0 on a 95.2-second source becomes 95.2. If either source
    /// is missing, the clone comes back without these adjustments.
    /// </summary>
    static MediaComparisonOptions Effective(MediaComparisonSession session)
    {
        var result = session.Options.Clone();
        result.Validate();
        if (session.First is null || session.Second is null) return result;
        if (session.First.Kind == MediaKind.Image)
        {
            result.FirstStart = result.FirstEnd = result.SecondStart = result.SecondEnd = 0;
            result.DetectSpeed = false;
            result.MaxSamples = 240;
        }
        else
        {
            if (result.FirstEnd == 0) result.FirstEnd = session.First.Info.Duration;
            if (result.SecondEnd == 0) result.SecondEnd = session.Second.Info.Duration;
        }
        return result;
    }

    /// <summary>
    /// Identifies a comparison by each source's path, hash and kind plus the effective options. It
    /// is empty while a source is missing. Because Effective fills in zero ends, an end left at 0
    /// and an end set to the full duration give the same fingerprint.
    /// </summary>
    internal static string Fingerprint(MediaComparisonSession session) => session.First is null || session.Second is null ? "" : Hash(
        new
        {
            first = new { path = session.First.Info.Path, hash = session.First.Sha256, kind = session.First.Kind },
            second = new { path = session.Second.Info.Path, hash = session.Second.Sha256, kind = session.Second.Kind },
            options = Effective(session)
        });

    /// <summary>
    /// Takes the last matching job, so a later job with the same fingerprint hides earlier ones.
    /// </summary>
    internal static MediaComparisonJob? CurrentJob(MediaComparisonSession session) => session.Jobs.LastOrDefault(job => job.Fingerprint == Fingerprint(session));

    /// <summary>
    /// Returns readiness, a kind label, both range lengths and user messages, and touches no files.
    /// Invalid options throw from Validate rather than showing up as a warning.
    /// </summary>
    internal static MediaComparisonInspection Inspect(MediaComparisonSession session)
    {
        session.Options.Validate();
        var warnings = new List<string>();
        if (session.First is null || session.Second is null) return new(false, "", 0, 0, ["请先选择两张图片或两段视频。"]);
        // Mixed kinds stop here. Two audio sources also stop, because only the first kind needs to
        // be checked once the kinds are equal.
        if (session.First.Kind != session.Second.Kind || session.First.Kind == MediaKind.Audio)
            return new(false, "", 0, 0, ["两份素材需要同为图片或同为视频，声音文件不参与本次画面比较。"]);
        var options = Effective(session);
        // Images have no time range, so their range length is reported as 0.
        double firstRange = session.First.Kind == MediaKind.Image ? 0 : options.FirstEnd - options.FirstStart;
        double secondRange = session.Second.Kind == MediaKind.Image ? 0 : options.SecondEnd - options.SecondStart;
        // Video range rules: each end may exceed the source duration by at most 0.001 s, and each
        // range must run from 0.5 s to 43200 s (12 hours). For example, start 10 and end 10.3
        // gives 0.3, which fails.
        if (session.First.Kind == MediaKind.Video && (options.FirstEnd > session.First.Info.Duration + .001 || options.SecondEnd > session.Second.Info.Duration + .001 ||
            firstRange < .5 || secondRange < .5 || firstRange > 43200 || secondRange > 43200))
            warnings.Add("比较范围需在素材实际时长内，每段至少半秒、最多12小时；请调整开始和结束时间。");
        // Readiness is taken before the note below is appended, so that note never blocks a
        // comparison.
        bool ready = warnings.Count == 0;
        warnings.Add(session.First.Kind == MediaKind.Image ? "保持比例与可见透明效果，差异框以所选区域的预览为参照，细小文字请再放大核对。" : $"每边最多取样{options.MaxSamples}帧，覆盖所选范围首尾；短于取样间隔的共同画面可能遗漏。本次不比较声音。");
        return new(ready, session.First.Kind == MediaKind.Image ? "图片" : "视频", firstRange, secondRange, warnings);
    }

    /// <summary>
    /// Reopens a task under the lock and marks jobs left in "处理中" as paused, because CompareAsync
    /// holds this same lock while it runs. The session is saved right away so the paused state
    /// persists.
    /// </summary>
    internal static Task<MediaComparisonSession> RestoreAsync(string folder, CancellationToken token = default) => Task.Run<MediaComparisonSession>(async () =>
    {
        await using var lease = Lease(folder);
        var session = await MediaComparisonSession.LoadAsync(folder);
        foreach (var job in session.Jobs.Where(job => job.State == "处理中"))
        {
            job.State = "已暂停";
            job.Error = "上次比较已暂停，已读取的画面保留，可以继续。";
        }
        await session.SaveCoreAsync(folder, token);
        return session;
    }, token);

    /// <summary>
    /// Probes, hashes and thumbnails both paths under the lock, then stores them as the session's
    /// sources. A fresh source gets a new GUID; a reused source keeps its old Id, which is how a
    /// changed side is detected below. The warnings list is returned empty.
    /// </summary>
    internal static Task<MediaComparisonImportResult> ImportAsync(MediaComparisonSession session, string firstPath,
        string secondPath, string folder, Action<MediaComparisonProgress> progress, CancellationToken token, IMediaComparisonEngine? engine = null) => Task.Run(async () =>
    {
        await using var lease = Lease(folder);
        await CheckPersistedAsync(session, folder);
        engine ??= new LocalMediaComparisonEngine();
        var warnings = new List<string>();
        // Reads one side. Side 1 reports progress from 0.05 and side 2 from 0.40, so the two reads
        // split the progress bar.
        async Task<MediaComparisonSource> read(string path, int side)
        {
            progress(new($"正在读取第{side}份素材", .05 + .35 * (side - 1), 0, 0));
            var info = await new Transcoder().ProbeAsync(path, token);
            if (info.Kind == MediaKind.Audio) throw new IOException("请选择图片或含画面的视频，声音文件不能进行画面对比。");
            // The width is cast to long so that multiplying large dimensions cannot overflow int
            // before the 24,000,000-pixel limit is checked.
            if ((long)info.Width * info.Height > 24_000_000) throw new IOException("图片或视频画面过大，请选择不超过2400万像素的素材；没有更改原文件。");
            var hash = await ProjectTransport.HashAsync(info.Path, token);
            var source = new MediaComparisonSource(Guid.NewGuid(), info, hash, "");
            var cache = Cache(session, folder);
            // Thumbnails are named by content hash, so the same content shares one thumbnail
            // whichever side it is imported on.
            string thumbnail = Path.Combine(cache, "thumb", $"{hash[..24]}.png");
            var existing = side == 1 ? session.First : session.Second;
            // Returns the existing record, Id included, when path (ignoring case), hash and kind
            // match and its thumbnail still exists. That keeps firstChanged or secondChanged
            // false, so the ranges and regions survive a re-import.
            if (existing is not null && existing.Info.Path.Equals(info.Path, StringComparison.OrdinalIgnoreCase) && existing.Sha256 == hash && existing.Kind == info.Kind && File.Exists(existing.Thumbnail))
                return existing;
            // A thumbnail that already exists is accepted by its name alone, and the engine is not
            // called.
            if (!File.Exists(thumbnail))
            {
                string sideFolder = Path.Combine(cache, "import" + side);
                var result = await engine.ExecuteAsync(new()
                {
                    ["action"] = "media-thumbnail",
                    ["source"] = SourceRequest(source),
                    ["output"] = thumbnail
                }, sideFolder, text => progress(new(StudioUserText.Stage(text), .15 + .35 * (side - 1), 0, 0)), token);
                string? reported = result.TryGetProperty("thumbnail", out var item) ? item.GetString() : null;
                // The path the engine reports must exist and hash the same as the expected output
                // file; a missing or mismatching file fails the import.
                if (string.IsNullOrWhiteSpace(reported) || !File.Exists(thumbnail) || !File.Exists(reported) || await ProjectTransport.HashAsync(thumbnail, token) != await ProjectTransport.HashAsync(reported, token))
                    throw new IOException("素材预览未能完整保存，请重新选择可读取的素材。");
            }
            // Rehashes after thumbnailing, so a file that changed during the import is rejected
            // instead of being recorded with an outdated hash.
            await VerifySourceAsync(source, token);
            return source with { Thumbnail = thumbnail };
        }
        var first = await read(firstPath, 1);
        var second = await read(secondPath, 2);
        // Kinds are compared only after both reads, so thumbnails may already exist when this
        // throws, but the session itself is still unchanged.
        if (first.Kind != second.Kind) throw new IOException("请选择两张图片或两段视频，不能将图片与视频混在一次比较中。");
        // A side counts as changed when its Id differs, meaning the record was not reused; a null
        // existing source always counts as changed.
        bool firstChanged = session.First?.Id != first.Id;
        bool secondChanged = session.Second?.Id != second.Id;
        session.First = first;
        session.Second = second;
        // A new source resets its time range to 0 (the full duration in Effective) and its region
        // to the whole frame.
        if (firstChanged)
        {
            session.Options.FirstStart = session.Options.FirstEnd = 0;
            session.Options.FirstRegion = new(0, 0, 1, 1);
        }
        if (secondChanged)
        {
            session.Options.SecondStart = session.Options.SecondEnd = 0;
            session.Options.SecondRegion = new(0, 0, 1, 1);
        }
        // Clearing the active job hides the old result for the new selection; the jobs stay in
        // history.
        if (firstChanged || secondChanged) session.ActiveJobId = Guid.Empty;
        await session.SaveCoreAsync(folder, token);
        progress(new(firstChanged || secondChanged ? "两份素材已添加，请检查比较范围" : "已核对原素材，保留已有范围和比较选择", 1, 0, 0));
        return new MediaComparisonImportResult(first, second, warnings);
    }, token);

    /// <summary>
    /// Throws when the source file is gone or its content hash no longer equals the recorded value;
    /// this runs before any result is trusted, reused or delivered.
    /// </summary>
    static async Task VerifySourceAsync(MediaComparisonSource source, CancellationToken token)
    {
        if (!File.Exists(source.Info.Path)) throw new IOException("原素材已移动或找不到，请找回原文件；历史比较结果保留。");
        if (await ProjectTransport.HashAsync(source.Info.Path, token) != source.Sha256) throw new IOException("原素材内容已变化，请重新选择后比较；历史结果仍对应原来的素材，不会当作当前结果。");
    }

    /// <summary>
    /// Checks that the job belongs to this session by reference and still matches the current
    /// selection, then rehashes both of its sources. Because the check uses reference identity, an
    /// equal job from another loaded copy of the session fails.
    /// </summary>
    internal static Task ValidateCurrentAsync(MediaComparisonSession session, MediaComparisonJob job, CancellationToken token) => Task.Run(async () =>
    {
        if (!session.Jobs.Any(item => ReferenceEquals(item, job)) || job.Fingerprint != Fingerprint(session))
            throw new IOException("这份是此前素材或范围的历史比较，请按当前选择重新比较；历史结果保留。");
        await VerifySourceAsync(job.First, token);
        await VerifySourceAsync(job.Second, token);
    }, token);
    /// <summary>
    /// Checks one side only and skips the fingerprint test, so sources of historical jobs can still
    /// be verified.
    /// </summary>
    internal static Task ValidateSourceAsync(MediaComparisonSession session, MediaComparisonJob job, bool first, CancellationToken token) => Task.Run(async () =>
    {
        if (!session.Jobs.Any(item => ReferenceEquals(item, job))) throw new IOException("请选择本任务保存的比较结果。");
        await VerifySourceAsync(first ? job.First : job.Second, token);
    }, token);

    /// <summary>
    /// Runs or reuses a comparison under the lock. It inspects the selection, then reuses a
    /// finished matching job whose stored result reads back at the current AnalysisVersion.
    /// Otherwise it verifies the sources, creates or resumes a job, runs the engine, validates and
    /// stores the result, and records the outcome on the job.
    /// </summary>
    internal static Task<MediaComparisonJob> CompareAsync(MediaComparisonSession session, string folder,
        Action<MediaComparisonProgress> progress, CancellationToken token, IMediaComparisonEngine? engine = null) => Task.Run(async () =>
    {
        await using var lease = Lease(folder);
        await CheckPersistedAsync(session, folder);
        var inspection = Inspect(session);
        if (!inspection.CanCompare) throw new IOException(string.Join("；", inspection.Warnings));
        var job = CurrentJob(session);
        // Only finished jobs can be reused; a paused or failed matching job falls through and is
        // rerun in place, keeping the same Id and work folder.
        if (job is not null && job.State is "已完成" or "不可比较")
        {
            await ValidateCurrentAsync(session, job, token);
            // ReadResultAsync throws if the stored file or any picture is missing or changed,
            // which ends the call instead of recomputing silently.
            job.Result = await ReadResultAsync(session, job, token);
            if (job.Result.AnalysisVersion == AnalysisVersion)
            {
                session.ActiveJobId = job.Id;
                await session.SaveCoreAsync(folder, token);
                progress(new("已复用保存的比较结果", 1, 0, 0));
                return job;
            }
            // The older-version result stays on its job. Setting job to null forces a new job,
            // which counts toward the 50-job limit.
            progress(new("已保留升级前的结果，按当前选择新建检查", 0, 0, 0));
            job = null;
        }
        // The null-forgiving operators rely on Inspect having already rejected a missing source.
        await VerifySourceAsync(session.First!, token);
        await VerifySourceAsync(session.Second!, token);
        if (job is null)
        {
            // At 50 jobs a new comparison is refused, but resuming an existing matching job is
            // still allowed.
            if (session.Jobs.Count >= 50) throw new IOException("这份任务已保存50次比较，请另建任务；旧结果保留。");
            // The job stores the effective options, so its ranges are concrete even when the
            // session uses 0 to mean the full duration.
            job = new MediaComparisonJob { Fingerprint = Fingerprint(session), First = session.First!, Second = session.Second!, Options = Effective(session) };
            session.Jobs.Add(job);
        }
        session.ActiveJobId = job.Id;
        // The job is saved as in progress before the engine starts, so an interrupted run leaves a
        // job that RestoreAsync will mark as paused.
        job.State = "处理中"; job.Error = "";
        await session.SaveCoreAsync(folder, token);
        string cache = Cache(session, folder);
        // The work folder name comes from the job Id, so resuming the same job reuses its folder;
        // the frames folder under the task cache is passed to the engine for every job.
        string work = Path.Combine(cache, "jobs", job.Id.ToString("N")[..16]);
        engine ??= new LocalMediaComparisonEngine();
        try
        {
            progress(new("正在比较所选素材", .02, 0, 0));
            var result = await engine.ExecuteAsync(new()
            {
                ["action"] = "media-compare",
                ["first"] = SourceRequest(job.First),
                ["second"] = SourceRequest(job.Second),
                ["options"] = job.Options,
                ["cache"] = Path.Combine(cache, "frames"),
                ["output"] = Path.Combine(work, "pictures")
            }, work, text =>
            {
                string readable = StudioUserText.Stage(text);
                // Text of the form "done / wanted" becomes a fraction. The first side spans
                // 0.05–0.40, and text containing "第二段" moves it to 0.40–0.75. For example, "第二段
                // 30/120" gives 0.05 + 0.35 + 0.35 × 0.25 = 0.4875. Text without counts maps to
                // 0.8 if it contains "对应", otherwise to 0.03.
                var match = System.Text.RegularExpressions.Regex.Match(text, @"(\d+)\s*/\s*(\d+)");
                if (match.Success && int.TryParse(match.Groups[1].Value, out int done) && int.TryParse(match.Groups[2].Value, out int wanted) && wanted > 0)
                    progress(new(readable, .05 + (text.Contains("第二段", StringComparison.Ordinal) ? .35 : 0) + .35 * Math.Clamp((double)done / wanted, 0, 1), done, wanted));
                else progress(new(readable, text.Contains("对应", StringComparison.Ordinal) ? .8 : .03, 0, 0));
            }, token);
            // A missing result is treated as an error, so a failed read is never reported as the
            // media being different.
            var parsed = result.Deserialize<MediaComparisonResult>(AdvancedRuntime.Json) ?? throw new IOException("没有收到完整比较结果，不会把读取失败解释为素材不同。");
            parsed.Validate();
            // The result must match the job's kind and whether the two hashes are equal, and every
            // range and sample time must lie inside the job's options within 0.1 s.
            ValidateRanges(job, parsed);
            // Sources are checked again after the engine finishes, so a file changed during the
            // run cannot be attached to this result.
            await VerifySourceAsync(job.First, token);
            await VerifySourceAsync(job.Second, token);
            string file = Path.Combine(work, "已保存结果.json");
            await JsonStore.SaveAsync(file, parsed, token);
            // The result file's hash is recorded so ReadResultAsync can detect any later change to
            // it.
            job.ResultFile = file; job.ResultHash = await ProjectTransport.HashAsync(file, token); job.Result = parsed;
            job.State = parsed.Comparable ? "已完成" : "不可比较";
            // Saved with the default token, so a cancellation arriving now cannot stop the
            // finished state from being written.
            await session.SaveCoreAsync(folder, default);
            progress(new(parsed.Summary, 1, parsed.FirstSampleCount + parsed.SecondSampleCount, parsed.FirstSampleCount + parsed.SecondSampleCount));
            return job;
        }
        catch (OperationCanceledException)
        {
            // If the job had already finished with a stored result and a 64-character hash before
            // cancellation arrived, the finished job is returned instead of being marked paused.
            if (job.State is "已完成" or "不可比较" && job.Result is not null && job.ResultHash.Length == 64) return job;
            job.State = "已暂停";
            job.Error = "比较已暂停，已经读取的画面保留。继续时会核对原素材并复用这些画面。";
            await session.SaveCoreAsync(folder, default);
            throw;
        }
        catch (Exception exception)
        {
            // Any other failure marks the job as unfinished with a readable reason, saves the
            // session and rethrows.
            job.State = "未完成";
            job.Error = StudioUserText.Reason(exception);
            await session.SaveCoreAsync(folder, default);
            throw;
        }
    }, token);

    /// <summary>
    /// Used for both fresh and stored results. Sample times are checked only for video jobs; common
    /// ranges are checked for every kind.
    /// </summary>
    static void ValidateRanges(MediaComparisonJob job, MediaComparisonResult result)
    {
        if (result.Kind != (job.First.Kind == MediaKind.Image ? "图片" : "视频") || result.Exact != (job.First.Sha256 == job.Second.Sha256))
            throw new IOException("比较结果的素材类型或来源不一致，请重新打开任务。");
        foreach (var range in result.CommonRanges)
            if (range.FirstStart < job.Options.FirstStart - .1 || range.FirstEnd > job.Options.FirstEnd + .1 ||
                range.SecondStart < job.Options.SecondStart - .1 || range.SecondEnd > job.Options.SecondEnd + .1)
                throw new IOException("共同片段超出实际比较范围，结果尚未交付。");
        foreach (var sample in result.Samples)
            if (job.First.Kind == MediaKind.Video && (sample.FirstAt < job.Options.FirstStart - .1 || sample.FirstAt > job.Options.FirstEnd + .1 ||
                sample.SecondAt < job.Options.SecondStart - .1 || sample.SecondAt > job.Options.SecondEnd + .1))
                throw new IOException("对照画面位置超出所选范围，结果尚未交付。");
    }

    /// <summary>
    /// Accepts only a finished job of this session whose result file exists, is at most 8,000,000
    /// bytes and hashes to the recorded value. It then revalidates the content and checks every
    /// sample picture.
    /// </summary>
    internal static Task<MediaComparisonResult> ReadResultAsync(MediaComparisonSession session, MediaComparisonJob job, CancellationToken token = default) => Task.Run(async () =>
    {
        if (!session.Jobs.Any(item => ReferenceEquals(item, job)) || job.State is not ("已完成" or "不可比较") || !File.Exists(job.ResultFile) || new FileInfo(job.ResultFile).Length > 8_000_000 ||
            await ProjectTransport.HashAsync(job.ResultFile, token) != job.ResultHash)
            throw new IOException("这份已保存的比较结果缺失或已变化，请找回结果文件；不会默认重新处理成功项。");
        string raw = await File.ReadAllTextAsync(job.ResultFile, token);
        var result = JsonSerializer.Deserialize<MediaComparisonResult>(raw, JsonStore.Options) ?? throw new IOException("比较结果记录不完整。");
        result.Validate();
        ValidateRanges(job, result);
        // Each sample adds three pictures. Each one must exist, be at most 20,000,000 bytes, have
        // a .png extension and match its recorded hash, ignoring case.
        foreach (var image in result.Samples.SelectMany(sample => new[] { (sample.FirstImage, sample.FirstImageHash), (sample.SecondImage, sample.SecondImageHash), (sample.DifferenceImage, sample.DifferenceImageHash) }))
            if (!File.Exists(image.Item1) || new FileInfo(image.Item1).Length > 20_000_000 || !Path.GetExtension(image.Item1).Equals(".png", StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(await ProjectTransport.HashAsync(image.Item1, token), image.Item2, StringComparison.OrdinalIgnoreCase))
                throw new IOException("对照图片已移动或变化，请找回比较结果文件；原素材和其他历史结果保留。");
        return result;
    }, token);

    /// <summary>
    /// Produces a short clip of one source from a given time so it can be reviewed, cached under
    /// the source hash, start time and length.
    /// </summary>
    internal static Task<string> PreviewSourceAsync(MediaComparisonSession session, MediaComparisonJob job, bool first,
        double at, double seconds, string folder, Action<MediaComparisonProgress> progress, CancellationToken token) => Task.Run(async () =>
    {
        await using var lease = Lease(folder);
        await CheckPersistedAsync(session, folder);
        if (!session.Jobs.Any(item => ReferenceEquals(item, job))) throw new IOException("请选择本任务保存的比较结果。");
        var source = first ? job.First : job.Second;
        await VerifySourceAsync(source, token);
        // Images have no clip, so their thumbnail is returned instead.
        if (source.Kind == MediaKind.Image) return source.Thumbnail;
        double low = first ? job.Options.FirstStart : job.Options.SecondStart, high = first ? job.Options.FirstEnd : job.Options.SecondEnd;
        // at must lie within [low, high) of the job's range and seconds within 0.1–30; NaN and
        // infinite values fail these checks.
        if (!double.IsFinite(at) || at < low || at >= high || !double.IsFinite(seconds) || seconds is < .1 or > 30)
            throw new ArgumentException("回看位置需在本次范围内，每次回看0.1至30秒。");
        // The clip is shortened so it never passes the end of the range: at 118 with high 120 and
        // seconds 5 gives 2.
        double duration = Math.Min(seconds, high - at);
        // The same source, start and length map to the same file, so a finished preview is
        // returned without encoding it again.
        string path = Path.Combine(Cache(session, folder), "previews", Hash(new { source.Sha256, at, duration })[..24] + ".mp4");
        if (File.Exists(path)) return path;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Encoding writes to a unique temporary name and moves the file into place only after the
        // checks, so the cached path only ever holds a checked clip. The finally block deletes the
        // temporary file on failure or cancellation.
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".mp4";
        try
        {
            progress(new("正在准备对应位置的回看画面", 0, 0, 0));
            // Seeks before the input, keeps the first video stream and any audio, and scales to
            // fit 640×640 with even dimensions before encoding H.264/AAC with faststart. Invariant
            // culture keeps a dot as the decimal separator in the times.
            await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, [
                "-hide_banner", "-nostdin", "-v", "error", "-y", "-ss", at.ToString("0.########", CultureInfo.InvariantCulture), "-i", source.Info.Path,
                "-t", duration.ToString("0.########", CultureInfo.InvariantCulture), "-map", "0:V:0", "-map", "0:a?",
                "-vf", "scale=640:640:force_original_aspect_ratio=decrease:force_divisible_by=2,setsar=1",
                "-filter_threads", "2", "-c:v", "libx264", "-preset", "ultrafast", "-crf", "25", "-pix_fmt", "yuv420p", "-c:a", "aac", "-threads", "2",
                "-movflags", "+faststart", temp
            ], token: token);
            var info = await new Transcoder().ProbeAsync(temp, token);
            // The encoded clip must probe as video and be within 0.3 s of the requested length.
            if (info.Kind != MediaKind.Video || Math.Abs(info.Duration - duration) > .3)
                throw new IOException("回看片段未完整保存，请重试；原素材保留。");
            // The source is rehashed just before publishing, so the clip matches the recorded
            // content; File.Move here does not overwrite.
            await VerifySourceAsync(source, token);
            token.ThrowIfCancellationRequested();
            File.Move(temp, path);
            return path;
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }, token);

    /// <summary>
    /// Writes a standalone HTML report for a stored result after ReadResultAsync has rechecked
    /// every file. Pictures are embedded as base64 data, so the report does not depend on the cache
    /// folder.
    /// </summary>
    internal static Task<string> ExportReportAsync(MediaComparisonSession session, MediaComparisonJob job, string outputHtml, CancellationToken token) => Task.Run(async () =>
    {
        var result = await ReadResultAsync(session, job, token);
        outputHtml = Path.GetFullPath(outputHtml);
        var protectedPaths = session.Jobs.SelectMany(item => new[] { item.First.Info.Path, item.Second.Info.Path, item.ResultFile, item.First.Thumbnail, item.Second.Thumbnail }).Where(path => !string.IsNullOrWhiteSpace(path));
        // The output must be a new .html file that is not any source, result file or thumbnail
        // recorded by any job in the session; full paths are compared ignoring case.
        if (!Path.GetExtension(outputHtml).Equals(".html", StringComparison.OrdinalIgnoreCase) || File.Exists(outputHtml) || protectedPaths.Any(path => Path.GetFullPath(path).Equals(outputHtml, StringComparison.OrdinalIgnoreCase)))
            throw new IOException("请选择新的HTML报告文件名；不能覆盖原素材或已经保存的结果。");
        var html = new StringBuilder("<!doctype html><html lang='zh-CN'><meta charset='utf-8'><meta name='viewport' content='width=device-width'><title>两片对比报告</title><style>body{font:16px/1.7 system-ui,sans-serif;max-width:1100px;margin:40px auto;padding:0 24px;color:#232832}h1{font-size:30px}table{border-collapse:collapse;width:100%;margin:18px 0}td,th{border-bottom:1px solid #ddd;text-align:left;padding:10px}figure{margin:24px 0}.images{display:flex;gap:12px}.images img{width:32%;object-fit:contain;background:#eee}small{color:#596172}</style><h1>两片对比报告</h1>");
        // All text taken from sources and results is passed through HtmlText before it is written.
        html.Append("<p>").Append(HtmlText(job.First.Name)).Append(" ↔ ").Append(HtmlText(job.Second.Name)).Append("</p><p>")
            .Append(HtmlText(result.Summary)).Append("</p><p>比较建立于 ").Append(HtmlText(job.Created.ToLocalTime().ToString("yyyy-MM-dd HH:mm"))).Append("，本报告描述当时保存的素材与范围。</p>");
        if (result.Kind == "视频") html.Append($"<p>第一段范围 {job.Options.FirstStart:0.###}–{job.Options.FirstEnd:0.###} 秒；第二段范围 {job.Options.SecondStart:0.###}–{job.Options.SecondEnd:0.###} 秒。取样 {result.FirstSampleCount}/{result.SecondSampleCount} 帧，间隔约 {result.FirstInterval:0.###}/{result.SecondInterval:0.###} 秒。</p>");
        if (result.Comparable)
        {
            html.Append($"<p>画面参考相似程度：{result.Scores.Overall:0.##}%；整体分数不能代替局部文字、数字和画面核对。</p>");
            if (result.CommonRanges.Count > 0)
            {
                html.Append("<table><tr><th>第一段位置（秒）</th><th>第二段位置（秒）</th><th>取样相近</th><th>说明</th></tr>");
                foreach (var range in result.CommonRanges) html.Append($"<tr><td>{range.FirstStart:0.###}–{range.FirstEnd:0.###}</td><td>{range.SecondStart:0.###}–{range.SecondEnd:0.###}</td><td>{range.Similarity:0.##}%</td><td>{HtmlText(range.Note)}</td></tr>");
                html.Append("</table>");
            }
        }
        html.Append(DuplicateScoreGuide.Html());
        html.Append("<p>").Append(HtmlText(MediaComparisonPresentation.Summary(job, result)).Replace("\n", "<br>")).Append("</p>");
        if (result.LocalRegions.Count > 0)
        {
            html.Append("<details><summary>共同区域位置（").Append(result.LocalRegions.Count).Append("处）</summary><table><tr><th>第一份位置</th><th>第二份位置</th><th>局部参考</th></tr>");
            foreach (var region in result.LocalRegions) html.Append("<tr><td>").Append(HtmlText(MediaComparisonPresentation.Position(region.First))).Append("</td><td>").Append(HtmlText(MediaComparisonPresentation.Position(region.Second)))
                .Append($"</td><td>{region.Similarity:0.##}%</td></tr>");
            html.Append("</table></details>");
        }
        if (result.Differences.Count > 0)
        {
            html.Append("<details><summary>差异图位置（").Append(result.Differences.Count).Append("处）</summary><p>位置以差异图的方形预览为参照，差异参考分数不是改变像素的比例。</p><table><tr><th>位置与范围</th><th>差异参考</th><th>说明</th></tr>");
            foreach (var difference in result.Differences) html.Append("<tr><td>").Append(HtmlText(MediaComparisonPresentation.Position(difference.Region))).Append($"</td><td>{difference.Difference:0.##}%</td><td>").Append(HtmlText(difference.Note)).Append("</td></tr>");
            html.Append("</table></details>");
        }
        foreach (var sample in result.Samples)
        {
            html.Append($"<figure><figcaption>对应画面：第一份 {sample.FirstAt:0.###} 秒，第二份 {sample.SecondAt:0.###} 秒。依次为第一份共同区域、第二份共同区域、差异图；青色框外未包含部分仍须核对。</figcaption><div class='images'>");
            var pictures = new[] { sample.FirstImage, sample.SecondImage, sample.DifferenceImage };
            for (int index = 0; index < pictures.Length; index++)
            {
                // Each picture sits in a 1000×1000 SVG, so normalized region coordinates are
                // scaled by 1000. preserveAspectRatio letterboxes the picture inside that square.
                var svg = html.Append("<svg viewBox='0 0 1000 1000' style='width:32%;height:auto;background:#eee' role='img' aria-label='")
                    .Append(index == 0 ? "第一份共同区域" : index == 1 ? "第二份共同区域" : "差异图").Append("'><image width='1000' height='1000' preserveAspectRatio='xMidYMid meet' href='data:image/png;base64,");
                svg.Append(Convert.ToBase64String(await File.ReadAllBytesAsync(pictures[index], token))).Append("'/>");
                // Region boxes are drawn only on the two source pictures, not on the difference
                // image.
                if (index < 2) foreach (var region in result.LocalRegions)
                {
                    var area = index == 0 ? region.First : region.Second;
                    // Invariant formatting keeps a dot as the decimal separator inside the SVG
                    // attributes.
                    html.Append(FormattableString.Invariant($"<rect x='{area.X * 1000:0.###}' y='{area.Y * 1000:0.###}' width='{area.Width * 1000:0.###}' height='{area.Height * 1000:0.###}' fill='#50dfca' fill-opacity='.05' stroke='#1da891' stroke-width='3'/>"));
                }
                html.Append("</svg>");
            }
            html.Append("</div></figure>");
        }
        html.Append("<ul>");
        foreach (var warning in result.Warnings) html.Append("<li>").Append(HtmlText(warning)).Append("</li>");
        html.Append("</ul><small>原文件未修改。本机对比不能查询或证明任何平台审核、原创或推荐结果。</small></html>");
        // A report larger than 40,000,000 UTF-8 bytes is refused before anything is written.
        if (Encoding.UTF8.GetByteCount(html.ToString()) > 40_000_000) throw new IOException("报告图片较多，请选择较少对照画面后另存报告；已有结果保留。");
        Directory.CreateDirectory(Path.GetDirectoryName(outputHtml)!);
        // The report is written to a unique temporary file and moved without overwrite, so a
        // half-written report never appears under the chosen name. The finally block removes the
        // temporary file on failure or cancellation.
        string temp = outputHtml + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { await File.WriteAllTextAsync(temp, html.ToString(), new UTF8Encoding(false), token); token.ThrowIfCancellationRequested(); File.Move(temp, outputHtml, false); return outputHtml; }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }, token);
    /// <summary>
    /// Encodes text for HTML element content and quoted attribute values.
    /// </summary>
    internal static string HtmlText(string text) => System.Net.WebUtility.HtmlEncode(text);
}

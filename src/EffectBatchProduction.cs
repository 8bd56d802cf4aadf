/*
 * Turns video files into batches of effect-processed clips in three steps: ImportAsync probes the
 * chosen files, PrepareAsync plans one job per source, segment and copy, and RunAsync renders and
 * verifies each job. The plan lives in an EffectBatchSession saved in the task folder, and jobs
 * are tied to a batch by the options fingerprint, so only jobs whose Batch matches the session's
 * current batch are run, previewed or read. PrepareAsync and RunAsync both hold an exclusive lock
 * file in the folder for their whole run, so two of them cannot work on the same folder at once.
 * RunAsync must follow a PrepareAsync made with the same options, and ValidatePrepared enforces
 * this. Finished outputs are checked against their recorded probe info and MD5 before they are
 * reused or handed out.
 */
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace VideoWorkbench;

internal static partial class EffectBatchProduction
{
    /// <summary>
    /// Cap on jobs in one batch. It is checked in advance in RangesAsync, while jobs are added in
    /// PrepareAsync, and again in ValidatePrepared.
    /// </summary>
    private const int MaximumResults = 300;

    /// <summary>
    /// Separate type so PrepareAsync can tell a batch-size overflow from a per-source failure: its
    /// catch rethrows this one and aborts the whole preparation, while other errors only become
    /// issues for that source.
    /// </summary>
    private sealed class EffectLimitException(string message) : IOException(message);

    /// <summary>
    /// Invariant-culture number text with up to eight decimals and no trailing zeros, for ffmpeg
    /// arguments and frame rates, e.g. 2.5 gives "2.5" and 30 gives "30".
    /// </summary>
    private static string N(double value) => value.ToString("0.########", CultureInfo.InvariantCulture);
    /// <summary>
    /// Rounds half the value with Math.Round's default to-even rule, then doubles it, so the result
    /// is even and at least 2: 7.2 gives 8, 3 gives 4 (1.5 rounds to 2), and 1 gives 2 (0.5 rounds
    /// to 0, so the minimum applies).
    /// </summary>
    private static int Even(double value) => Math.Max(2, (int)Math.Round(value / 2) * 2);
    /// <summary>
    /// Equal values serialise to the same JSON and so hash to the same key. Callers use a prefix of
    /// the key to name per-source folders and cached watermark images.
    /// </summary>
    private static string Key(object value) => DubbingProject.Hash(System.Text.Json.JsonSerializer.Serialize(value, JsonStore.Options));

    /// <summary>
    /// Opens the lock file with FileShare.None. The lock lasts only as long as the returned stream
    /// is open, which is why callers hold it with await using. The file itself is left on disk.
    /// </summary>
    private static FileStream Lease(string folder)
    {
        Directory.CreateDirectory(folder);
        try
        {
            return new(Path.Combine(folder, "效果处理.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException exception)
        {
            // Every IOException from opening the lock becomes this message, whatever its real
            // cause was.
            throw new IOException("这份效果任务正在处理，请暂停原任务后再打开。", exception);
        }
    }

    // 导入只读取元数据，不改动素材。
    internal static Task<EffectBatchImportResult> ImportAsync(IEnumerable<string> paths, Action<string> progress, CancellationToken token)
    {
        // The work runs on the thread pool so that enumeration and probing do not block the
        // caller.
        return Task.Run(async () =>
        {
            // Case-insensitive set, so a file reached both through its folder and directly is only
            // counted once toward the limit.
            HashSet<string> files = new(StringComparer.OrdinalIgnoreCase);
            List<EffectBatchIssue> issues = [];
            foreach (string raw in paths)
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    // GetFullPath throws ArgumentException on a malformed path, and the filtered
                    // catch below records that as an issue for the raw entry.
                    string full = Path.GetFullPath(raw);
                    // Reparse points are skipped so links do not lead enumeration back into
                    // folders. With IgnoreInaccessible off, a denied subfolder throws during
                    // enumeration instead of being passed over silently.
                    IEnumerable<string> candidates = Directory.Exists(full)
                        // 选择文件夹会自动读取里面的视频；被操作系统阻止时明确报出文件夹名。
                        ? Directory.EnumerateFiles(full, "*",
                            new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint, IgnoreInaccessible = false })
                        : [full];
                    foreach (string file in candidates)
                    {
                        token.ThrowIfCancellationRequested();
                        // Keeps only extensions that are visual media but not images, which leaves
                        // the video extensions.
                        if (MediaFileTypes.Visual.Contains(Path.GetExtension(file)) &&
                            !MediaFileTypes.Images.Contains(Path.GetExtension(file)))
                        {
                            files.Add(Path.GetFullPath(file));
                            // The check runs after each add, so the 101st distinct video throws.
                            // The filter at the matching catch rethrows this message, so the whole
                            // import fails instead of recording an issue.
                            if (files.Count > 100) throw new ArgumentException("每批最多100个视频，请拆分文件夹或分批导入。");
                        }
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (ArgumentException exception) when (exception.Message.StartsWith("每批最多", StringComparison.Ordinal)) { throw; }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
                {
                    // A bad entry becomes an issue and the loop moves on to the next path. Files
                    // already collected from a folder before its enumeration failed are kept.
                    issues.Add(new EffectBatchIssue(raw, StudioUserText.Reason(exception)));
                }
            }
            List<VideoInfo> sources = [];
            Transcoder engine = new();
            int index = 0;
            // Probing in a sorted order gives the same progress order and the same source list for
            // the same selection.
            foreach (string file in files.Order(StringComparer.OrdinalIgnoreCase))
            {
                token.ThrowIfCancellationRequested();
                progress($"读取素材 · {++index}/{files.Count} · {Path.GetFileName(file)}");
                try
                {
                    VideoInfo info = await engine.ProbeAsync(file, token);
                    // Rejects anything that does not probe as a video, is shorter than 0.034 s or
                    // longer than 7200 s, or has a frame rate outside (0, 120]. The IOException
                    // thrown here is caught just below and becomes an issue for this file.
                    if (info.Kind != MediaKind.Video ||
                        info.Duration is < 0.034 or > 7200 ||
                        info.Fps is <= 0 or > 120)
                        throw new IOException("请添加时长不超过2小时、帧率不超过120的视频。");
                    sources.Add(info);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception exception) { issues.Add(new EffectBatchIssue(file, StudioUserText.Reason(exception))); }
            }
            return new EffectBatchImportResult(sources, issues);
        }, token);
    }

    // 切分会先按实际画面变化、段落边界确定；不足时长在输出前忽略。
    internal static Task<EffectBatchSession> PrepareAsync(EffectBatchOptions options, string folder, Action<EffectBatchProgress> progress, CancellationToken token)
    {
        return Task.Run(async () =>
        {
            // Validates before cloning, and the clone is what gets stored in the session, so later
            // changes the caller makes to its own options cannot alter the saved plan.
            options.Validate(requireSources: true);
            options = options.Clone();
            folder = Path.GetFullPath(folder);
            // The lock is held until after the session is saved, so RunAsync cannot start on a
            // half-written plan.
            await using FileStream lease = Lease(folder);
            EffectBatchSession session = await EffectBatchSession.LoadAsync(folder);
            // Jobs are grouped by this fingerprint. Preparing again with identical options reuses
            // the earlier jobs, with their ids and states, instead of planning new ones.
            string fingerprint = options.Fingerprint();
            // Computed once from the base style. Variation changes only colour values, so these
            // same dependencies hold for every copy.
            List<VideoInfo> dependencies = await DependenciesAsync(options.Style, token);
            EffectBatchJob[] existing = [.. session.Jobs.Where(job => job.Batch == fingerprint)];
            List<EffectBatchJob> planned = [];
            List<EffectBatchIssue> issues = [];
            Transcoder engine = new();
            for (int sourceIndex = 0; sourceIndex < options.Sources.Count; sourceIndex++)
            {
                token.ThrowIfCancellationRequested();
                VideoInfo source = options.Sources[sourceIndex];
                // The fraction is the share of sources already checked, e.g. 2 of 8 gives 0.25.
                // Issues are counted separately as not skipped and skipped.
                progress(new(null, "检查素材 · " + Path.GetFileName(source.Path), (double)sourceIndex / options.Sources.Count, 0, issues.Count(issue => !issue.Skipped), issues.Count(issue => issue.Skipped), 0));
                try
                {
                    // If the source has changed since import, its completed jobs from the earlier
                    // plan are still kept so their finished outputs stay recorded. The rethrow
                    // then records the change as an issue for this source.
                    try { await CheckSourceAsync(source, token); }
                    catch (IOException)
                    {
                        planned.AddRange(existing.Where(job => job.Source == source && job.State == "已完成"));
                        throw;
                    }
                    // Trimmed range in source time, e.g. a 60 s source with TrimHead 2 and
                    // TrimTail 3 gives 2 to 57.
                    double head = options.TrimHead, tail = source.Duration - options.TrimTail;
                    if (tail - head < 0.034)
                    {
                        // The true flag marks the issue as a skipped item rather than a failure,
                        // which affects the skipped counts in progress reports.
                        issues.Add(new(source.Path, "裁头尾后没有足够内容，已忽略这份短片。", true));
                        continue;
                    }
                    // When this fingerprint already has jobs for the source, the whole earlier
                    // plan for it is reused in segment and copy order. Scene detection is not run
                    // again, and the segment list is not rebuilt.
                    EffectBatchJob[] kept = [.. existing.Where(job => job.Source == source).OrderBy(job => job.Segment).ThenBy(job => job.Copy)];
                    if (kept.Length > 0)
                    {
                        planned.AddRange(kept);
                        if (planned.Count > MaximumResults)
                            throw new EffectLimitException("当前方案超过300个结果，请减少份数、增大切分间隔或拆分批次。");
                        continue;
                    }
                    List<ShotRange> ranges = await RangesAsync(source, head, tail, options, progress, token);
                    int shortSegments = 0, segment = 0;
                    foreach (ShotRange range in ranges)
                    {
                        bool produced = false;
                        for (int copy = 0; copy < options.Copies; copy++)
                        {
                            EffectBatchStyle style = Variation(options.Style, copy, options.VaryVersions, options.VariationStrength);
                            // Output length after the speed change, e.g. a 10 s range at speed 2
                            // gives 5 s.
                            double seconds = (range.End - range.Start) / style.Speed;
                            // 仅剩数学舍入余量时也不保存为完成结果。
                            if (seconds < options.MinimumSeconds - 0.000001) continue;
                            if (seconds > 7200) throw new IOException("变速后片段超过2小时，请提高速度或先切分这份视频。");
                            ValidateTimeline(style, seconds);
                            // Checked before adding, so the plan can never grow past
                            // MaximumResults from this loop.
                            if (planned.Count >= MaximumResults)
                                throw new EffectLimitException("切分与变化版本合计超过300个结果，请减少份数、增大切分间隔或拆分批次；尚未输出新视频。");
                            EffectBatchJob planJob = new()
                            {
                                Batch = fingerprint,
                                Source = source,
                                Segment = segment,
                                Copy = copy,
                                Start = range.Start,
                                End = range.End,
                                Seconds = seconds,
                                EffectiveStyle = style,
                                EffectiveOutput = options.Output.Clone(),
                                Dependencies = [.. dependencies]
                            };
                            // Full-size plan (preview side 0). Building it also throws if the
                            // output frame would be too large.
                            TranscodePlan plan = Plan(planJob, 0);
                            // Output length rounded up to whole frames, e.g. 5.01 s at 30 fps
                            // gives ceil(150.3) = 151 frames, which is about 5.0333 s.
                            double output = Math.Ceiling(seconds * plan.Fps) / plan.Fps;
                            if (output > 7200)
                                throw new IOException("按所选帧率输出后超过2小时，请少量裁去结尾或先切分；不会自动截去声音。");
                            if (source.AudioTracks > 1) planJob.Warnings.Add("原视频有多条声音，本方案使用第一条声音。");
                            if (style.FrameStep > 1) planJob.Warnings.Add("间隔保留视频帧后补足输出帧率，快速运动可能不连贯。");
                            if (style.PixelBlend.Mode != "无") planJob.Warnings.Add("画面混合会实际改变像素颜色，请查看效果预览。");
                            // An overlay or watermark whose start time is at or after the clip's
                            // end would never appear, so the job records a warning instead of
                            // failing.
                            if (style.Overlays.Any(overlay => overlay.Start >= seconds) ||
                                style.Watermarks.Any(watermark => watermark.Start >= seconds)) planJob.Warnings.Add("有叠加或水印的开始时间在当前短片范围外，该项不显示。");
                            planned.Add(planJob);
                            produced = true;
                        }
                        if (!produced) shortSegments++;
                        // Segment numbers follow the range's position even when its copies are
                        // dropped, so output names can skip numbers.
                        segment++;
                    }
                    if (shortSegments > 0) issues.Add(new(source.Path, $"{shortSegments}个片段处理后不足 {options.MinimumSeconds:0.##} 秒，已忽略。", true));
                }
                catch (OperationCanceledException) { throw; }
                catch (EffectLimitException) { throw; }
                catch (Exception exception) { issues.Add(new(source.Path, StudioUserText.Reason(exception))); }
            }
            // Jobs from other fingerprints stay in the session. The 1200 cap covers them and the
            // new plan together.
            int otherBatches = session.Jobs.Count(job => job.Batch != fingerprint);
            if (otherBatches + planned.Count > 1200)
                throw new IOException("这份任务保存的方案过多，请新建批次；之前的成片已保留。");
            // Replaces only this fingerprint's jobs. Batch and PreparedFingerprint are both set to
            // the fingerprint, and ValidatePrepared requires that they match.
            session.Jobs.RemoveAll(job => job.Batch == fingerprint);
            session.Jobs.AddRange(planned);
            session.Options = options;
            session.Batch = fingerprint;
            session.PreparedFingerprint = fingerprint;
            session.Issues = issues;
            await session.SaveAsync(folder, token);
            Report(session, null, "方案已检查 · " + planned.Count + "个结果", 1, progress);
            return session;
        }, token);
    }

    // 运行必须使用同一份准备记录；中途改动参数后请重新检查。
    internal static void ValidatePrepared(EffectBatchSession session)
    {
        // The fingerprint is recomputed from the current options, so any edit to session.Options
        // after preparation makes the check fail. An empty Batch means the session was never
        // prepared.
        session.Options.Validate(requireSources: true);
        if (session.Batch.Length == 0 || session.PreparedFingerprint != session.Options.Fingerprint() ||
            session.Batch != session.PreparedFingerprint)
            throw new IOException("处理方案已修改，请重新检查方案后继续；之前的成片保留。");
        if (session.Jobs.Count(job => job.Batch == session.Batch) > MaximumResults)
            throw new IOException("每批最多300个结果，请重新检查方案。");
    }

    internal static Task RunAsync(EffectBatchSession session, string folder, Action<EffectBatchProgress> progress, CancellationToken token)
    {
        return Task.Run(async () =>
        {
            // Validation happens before the lock is taken, so an invalid session fails without
            // touching the folder.
            ValidatePrepared(session);
            if (!session.Jobs.Any(item => item.Batch == session.Batch))
                throw new IOException("没有可处理的片段，请检查素材提示，调整裁头尾、最短时长或切分方案后再检查。");
            folder = Path.GetFullPath(folder);
            await using FileStream lease = Lease(folder);
            // Jobs are processed in their stored order. A failure in one job is recorded on it,
            // and the loop goes on to the next job.
            foreach (EffectBatchJob job in session.Jobs.Where(item => item.Batch == session.Batch))
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    // A completed job is verified but never rendered again. If verification fails,
                    // the catch below marks it incomplete and leaves its files in place.
                    if (job.State == "已完成")
                    {
                        await ValidateResultAsync(job, token);
                        Report(session, job, "复用已完成 · " + job.Name, 1, progress);
                        continue;
                    }
                    // Sources and dependencies are re-probed before work starts, so a job is never
                    // rendered from material that changed after planning.
                    await CheckJobSourcesAsync(job, token);
                    job.State = "正在处理";
                    job.Error = "";
                    // The processing state is saved before rendering, so an interruption leaves a
                    // record showing where the work stopped.
                    await session.SaveAsync(folder, token);
                    Report(session, job, "开始处理 · " + job.Name, 0, progress);
                    string jobFolder = Path.Combine(folder, "结果", job.Id.ToString("N"));
                    Directory.CreateDirectory(jobFolder);
                    string outputFolder = Path.GetFullPath(job.EffectiveOutput.Folder);
                    if (session.Options.BySourceFolder)
                        outputFolder = Path.Combine(outputFolder, SafeName(Path.GetFileNameWithoutExtension(job.Source.Path)) + "_" + Key(new { job.Source.Path })[..8]);
                    Directory.CreateDirectory(outputFolder);
                    string extension = job.EffectiveOutput.Container == "MKV" ? ".mkv" : ".mp4";
                    // Segment and copy are shown 1-based with zero padding, e.g. segment 0 copy 1
                    // gives "片段_001_版本_02_" followed by the job id and the extension.
                    string target = Path.Combine(outputFolder, $"片段_{(job.Segment + 1):D3}_版本_{(job.Copy + 1):D2}_{job.Id:N}{extension}");
                    if (File.Exists(target))
                    {
                        // An existing target is only accepted when this job already recorded it as
                        // its own video. Any other file at that path is left untouched.
                        if (!job.Video.Equals(target, StringComparison.OrdinalIgnoreCase))
                            throw new IOException("目标文件已经存在，已保留该文件；请新建任务或恢复已完成记录。");
                        // A fully recorded output must still match both its probe info and its
                        // MD5.
                        if (job.OutputInfo is not null && job.OutputHash.Length > 0)
                        {
                            bool changed = await new Transcoder().ProbeAsync(target, token) != job.OutputInfo;
                            if (!changed) changed = await Transcoder.Md5Async(target, token) != job.OutputHash;
                            if (changed) throw new IOException("已输出的视频发生变化，请找回原文件或新建处理任务。");
                        }
                        else
                        {
                            // No hash was recorded, meaning the run stopped after the move but
                            // before the save. The file is rechecked for frame size, h264, exactly
                            // one audio track, frame rate within 0.005, and duration within 0.1 s
                            // plus two frames (about 0.167 s at 30 fps). Its container is checked
                            // and it is fully decoded before it is adopted.
                            VideoInfo recovered = await new Transcoder().ProbeAsync(target, token);
                            TranscodePlan expected = Plan(job, 0);
                            if (recovered.Width != expected.Width || recovered.Height != expected.Height ||
                                recovered.Codec != "h264" || recovered.AudioTracks != 1 ||
                                Math.Abs(recovered.Fps - expected.Fps) > 0.005 ||
                                Math.Abs(recovered.Duration - job.Seconds) > 0.1 + 2 / expected.Fps)
                                throw new IOException("中断前的视频未通过完整检查，已保留文件，请新建处理任务。");
                            await CheckContainerAsync(target, job.EffectiveOutput.Container, token);
                            await DecodeAsync(target, token);
                            job.OutputInfo = recovered;
                            job.OutputHash = await Transcoder.Md5Async(target, token);
                        }
                        Report(session, job, "继续保存已输出的视频", 0.96, progress);
                    }
                    else
                    {
                        // The target is saved as the job's video before rendering starts, so a
                        // later run recognises a file found there as this job's own output.
                        job.Video = target;
                        await session.SaveAsync(folder, token);
                        // Renders the whole clip, from 0 for job.Seconds, at full size into the
                        // job's working folder. The returned file is moved into place afterwards.
                        string rendered = await RenderAsync(job, jobFolder, 0, job.Seconds, 0, false,
                            message => Report(session, job, message.Stage, message.Fraction, progress), token);
                        token.ThrowIfCancellationRequested();
                        // Sources are checked again after rendering, so output made while a source
                        // was changing is not accepted.
                        await CheckJobSourcesAsync(job, token);
                        // overwrite is false, so a file that appeared at the target in the
                        // meantime makes the move fail instead of being replaced.
                        File.Move(rendered, target, overwrite: false);
                        job.OutputInfo = await new Transcoder().ProbeAsync(target, token);
                        job.OutputHash = await Transcoder.Md5Async(target, token);
                    }
                    await session.SaveAsync(folder, token);
                    // Wraps the output in a one-track project with a single clip covering its full
                    // probed duration. This is the document that ReadResultAsync returns later.
                    CompositionDocument document = StudioStorage.Document(new()
                    {
                        Engaged = true,
                        Tracks = [new()
                        {
                            Name = "处理画面",
                            Clips = [new(Guid.NewGuid(), target, job.OutputInfo, 0, 0, job.OutputInfo.Duration, false, null, false,
                                1, 0, 0, 1, "none", null, Guid.Empty, 0, 0, Guid.Empty, null, null)]
                        }]
                    }, "source");
                    job.ProjectFile = Path.Combine(jobFolder, "处理项目.vwbproject");
                    // An existing project is not overwritten. It must still read, validate and
                    // contain a clip whose info equals this output's info.
                    if (!File.Exists(job.ProjectFile)) await JsonStore.SaveAsync(job.ProjectFile, document, token);
                    else
                    {
                        CompositionDocument existingDocument = await StudioStorage.ReadAsync<CompositionDocument>(job.ProjectFile,
                            () => throw new IOException("已有处理工程无法读取。"));
                        existingDocument.Validate();
                        if (!existingDocument.Project.Clips.Any(clip => clip.Info == job.OutputInfo))
                            throw new IOException("已有工程不再引用这份处理视频，请保留工程并新建任务。");
                    }
                    if (job.EffectiveStyle.ExportCover)
                    {
                        // 封面也使用同一组效果；时间点不超过成片最后一帧。
                        double at = Math.Min(job.EffectiveStyle.CoverAt, Math.Max(0, job.Seconds - 1 / Plan(job, 0).Fps));
                        // For "x.mp4" this gives "x.封面.png", next to the output video.
                        string cover = Path.ChangeExtension(target, ".封面.png");
                        if (File.Exists(cover))
                        {
                            VideoInfo image = await new Transcoder().ProbeAsync(cover, token);
                            TranscodePlan plan = Plan(job, 0);
                            // An existing cover is only accepted if it probes as an image with the
                            // plan's width and height.
                            if (image.Kind != MediaKind.Image || image.Width != plan.Width || image.Height != plan.Height)
                                throw new IOException("已输出封面发生变化，请找回原封面或新建任务。");
                            job.Cover = cover;
                        }
                        else
                        {
                            // Renders one frame's length as a still, then moves it beside the
                            // video. The move does not overwrite, so a file created there
                            // meanwhile makes it fail.
                            job.Cover = await RenderAsync(job, jobFolder, at, 1 / Plan(job, 0).Fps, 0, true, _ => { }, token);
                            File.Move(job.Cover, cover);
                            job.Cover = cover;
                        }
                    }
                    // A JSON report is saved beside the video with the settings that produced it
                    // and the recorded output checks.
                    await JsonStore.SaveAsync(target + ".处理报告.json",
                        new { Version = 1, job.Source, job.Start, job.End, job.Seconds, job.EffectiveStyle, job.EffectiveOutput, job.Dependencies, job.OutputInfo, job.OutputHash, job.Cover, job.Warnings, Status = "已按保存的效果方案输出新视频。发布封面为独立PNG，发布时另行选择；画面处理不保证平台审核结果。" }, token);
                    // The job is marked completed only after the video, project, cover and report
                    // are all in place.
                    job.State = "已完成";
                    await session.SaveAsync(folder, token);
                    Report(session, job, "已完成 · " + job.Name, 1, progress);
                }
                catch (OperationCanceledException)
                {
                    job.State = "已暂停";
                    // The save is called without the token so that it is not cancelled as well.
                    // The rethrow then stops the whole run.
                    await session.SaveAsync(folder);
                    throw;
                }
                catch (Exception exception)
                {
                    // Any other failure marks only this job as incomplete and stores the reason,
                    // and the run continues with the next job.
                    job.State = "未完成";
                    job.Error = StudioUserText.Reason(exception);
                    await session.SaveAsync(folder);
                    Report(session, job, "未完成 · " + job.Name + " · " + job.Error, 0, progress);
                }
            }
            Report(session, null, "批次处理结束，已完成结果保留", 1, progress);
        }, token);
    }

    internal static Task<string> PreviewAsync(EffectBatchOptions options, VideoInfo source, string folder, double at, double seconds, Action<EffectBatchProgress> progress, CancellationToken token)
    {
        return Task.Run(async () =>
        {
            // Previews skip the source-list check and are never saved into a session. They use
            // copy 0's style, which is just a clone of the base style.
            options.Validate(requireSources: false);
            await CheckSourceAsync(source, token);
            double start = options.TrimHead, end = source.Duration - options.TrimTail;
            if (end - start < 0.034) throw new IOException("裁头尾后内容过短，请先调整方案。");
            EffectBatchStyle style = Variation(options.Style, 0, options.VaryVersions, options.VariationStrength);
            // The preview covers the whole trimmed range with no splitting, e.g. 2 to 57 at speed
            // 1.1 gives 50 s.
            double final = (end - start) / style.Speed;
            if (final > 7200) throw new IOException("变速后超过2小时，请先切分或提高速度。");
            ValidateTimeline(style, final);
            EffectBatchJob job = new()
            {
                Source = source,
                Start = start,
                End = end,
                Seconds = final,
                EffectiveStyle = style,
                EffectiveOutput = options.Output.Clone(),
                Dependencies = await DependenciesAsync(style, token)
            };
            // The preview is rendered at a 360 short side into the preview folder. Progress
            // reports it as one job with no counts.
            return await RenderAsync(job, Path.Combine(folder, "方案预览"), at, seconds, 360, false,
                message => progress(new(job.Id, message.Stage, message.Fraction, 0, 0, 0, 1)), token);
        }, token);
    }

    internal static Task<string> PreviewJobAsync(EffectBatchSession session, EffectBatchJob job, string folder, double at, double seconds, Action<EffectBatchProgress> progress, CancellationToken token)
    {
        return Task.Run(async () =>
        {
            // Only a job from the current prepared batch can be previewed.
            ValidatePrepared(session);
            RequireCurrentJob(session, job);
            return await RenderAsync(job, Path.Combine(folder, "方案预览"), at, seconds, 360, false,
                message => progress(new(job.Id, message.Stage, message.Fraction, 0, 0, 0, 1)), token);
        }, token);
    }

    // 选择到项目底部轨道只允许已完成、已复核的结果，不复制也不改动成片。
    internal static Task<CompositionDocument> ReadResultAsync(EffectBatchSession session, EffectBatchJob job,
        CancellationToken token = default)
    {
        return Task.Run(async () =>
        {
            ValidatePrepared(session);
            RequireCurrentJob(session, job);
            // Results are handed out only for completed jobs that pass the full result check. The
            // project document is read, not copied.
            if (job.State != "已完成")
                throw new IOException("请先完成这份视频处理，再加入轨道。");
            await ValidateResultAsync(job, token);
            CompositionDocument document = await StudioStorage.ReadAsync<CompositionDocument>(job.ProjectFile,
                () => throw new IOException("处理工程缺失，请从已有成片重新导入。"));
            document.Validate();
            return document;
        }, token);
    }

    private static void RequireCurrentJob(EffectBatchSession session, EffectBatchJob job)
    {
        // Matching the batch alone is not enough: the session must still hold a job with this id
        // in that batch.
        if (job.Batch != session.Batch ||
            !session.Jobs.Any(item => item.Id == job.Id && item.Batch == job.Batch))
            throw new IOException("这是之前方案的结果，请选择当前方案，或恢复原任务查看。");
    }

    private static void Report(EffectBatchSession session, EffectBatchJob? job, string stage, double fraction, Action<EffectBatchProgress> progress)
    {
        // Counts cover only the current batch. The total passed along is that batch's job count,
        // and the fraction is clamped to 0..1.
        EffectBatchJob[] jobs = [.. session.Jobs.Where(item => item.Batch == session.Batch)];
        progress(new(job?.Id, stage, Math.Clamp(fraction, 0, 1),
            jobs.Count(item => item.State == "已完成"),
            jobs.Count(item => item.State == "未完成"),
            session.Issues.Count(issue => issue.Skipped), jobs.Length));
    }

    private static string SafeName(string name)
    {
        // Characters that are invalid in file names become underscores, then spaces and dots are
        // trimmed from the ends, e.g. "a:b. " becomes "a_b". An empty result falls back to a fixed
        // name, and the name is capped at 60 characters.
        string safe = new([.. name.Select(character => Path.GetInvalidFileNameChars().Contains(character) ? '_' : character)]);
        safe = safe.Trim(' ', '.');
        return safe.Length == 0 ? "视频" : safe[..Math.Min(60, safe.Length)];
    }

    private static async Task<List<ShotRange>> RangesAsync(VideoInfo source, double start, double end, EffectBatchOptions options, Action<EffectBatchProgress> progress, CancellationToken token)
    {
        // Three modes: no split gives one range, fixed interval steps through the range, and any
        // other mode detects scene changes with ffmpeg.
        if (options.SplitMode == "不切分") return [new(start, end)];
        if (options.SplitMode == "固定间隔")
        {
            // Estimates the range count × copies up front, e.g. 2 to 57 with a 10 s interval gives
            // ceil(55 / 10) = 6 ranges. The estimate is skipped when a full interval after the
            // speed change would be shorter than the minimum length.
            if (options.IntervalSeconds / options.Style.Speed >= options.MinimumSeconds &&
                Math.Ceiling((end - start) / options.IntervalSeconds) * options.Copies > MaximumResults)
                throw new EffectLimitException("固定间隔与份数预计超过300个结果，请增大间隔或拆分批次。");
            List<ShotRange> ranges = [];
            // The last range is cut off at the end, e.g. 52 to 57. The small epsilon stops a
            // near-zero tail range caused by floating-point drift.
            for (double cursor = start; cursor < end - 0.000001; cursor += options.IntervalSeconds)
                ranges.Add(new(cursor, Math.Min(end, cursor + options.IntervalSeconds)));
            return ranges;
        }
        // The range ends are seeded as cuts. The sorted set keeps cuts ordered and drops
        // duplicates.
        SortedSet<double> cuts = [start, end];
        Transcoder engine = new();
        object sync = new();
        progress(new(null, "按实际画面检测镜头 · " + Path.GetFileName(source.Path), 0, 0, 0, 0, 0));
        // Seeks to the range, drops audio, scales to 160 wide, keeps only frames whose scene score
        // is above the sensitivity, and has showinfo print each kept frame's pts_time. Output is
        // discarded.
        await ProcessRunner.RunAsync(engine.Ffmpeg,
            ["-hide_banner", "-nostdin", "-v", "info", "-ss", N(start), "-t", N(end - start), "-i", source.Path,
                "-an", "-vf", "scale=160:-2,select='gt(scene," + N(options.SceneSensitivity) + ")',showinfo",
                "-fps_mode", "vfr", "-f", "null", "-"], token: token, onLine: line =>
        {
            Match match = Regex.Match(line, @"pts_time:(\d+(?:\.\d+)?)");
            if (!match.Success) return;
            // The reported time is treated as relative to the seek point, so start is added to
            // turn it back into source time.
            double value = start + double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
            // Cuts within 0.034 s of either end are ignored, so no tiny edge range is created.
            if (value <= start + 0.034 || value >= end - 0.034) return;
            // The callback is guarded by a lock, so concurrent line callbacks cannot corrupt the
            // set.
            lock (sync) cuts.Add(value);
        });
        // Pairs neighbouring cuts, e.g. {2, 10.5, 30, 57} gives 2–10.5, 10.5–30 and 30–57.
        List<ShotRange> result = [.. cuts.Zip(cuts.Skip(1), (left, right) => new ShotRange(left, right))];
        // Only ranges that stay long enough after the speed change count toward the limit.
        if (result.Count(shot => shot.Seconds / options.Style.Speed >= options.MinimumSeconds) * options.Copies > MaximumResults)
            throw new EffectLimitException("镜头切分与份数超过300个结果，请调高镜头敏感度、减少份数或拆分批次。");
        return result;
    }

    private static EffectBatchStyle Variation(EffectBatchStyle original, int copy, bool enabled, double strength)
    {
        EffectBatchStyle result = original.Clone();
        // Copy 0, or variation switched off, returns an unchanged clone of the style.
        if (!enabled || copy == 0) return result;
        // Each value moves by copy × strength × its own factor, in a direction set by its current
        // side. E.g. strength 1 and copy 2 give amount 2: brightness 0.1 drops by 0.07 to 0.03,
        // while contrast 1 rises by 0.09 to 1.09. Saturation is clamped to 0..2.
        double amount = copy * strength;
        // 版本轮换固定由序号决定，绝不使用随机数；每版都保存实际数值。
        result.Color = original.Color with
        {
            Brightness = original.Color.Brightness + (original.Color.Brightness > 0 ? -1 : 1) * amount * 0.035,
            Contrast = original.Color.Contrast + (original.Color.Contrast > 1 ? -1 : 1) * amount * 0.045,
            Saturation = Math.Clamp(original.Color.Saturation + (original.Color.Saturation > 1 ? -1 : 1) * amount * 0.055, 0, 2),
            Warmth = original.Color.Warmth + (original.Color.Warmth > 0 ? -1 : 1) * amount * 0.08
        };
        result.Validate();
        return result;
    }

    private static void ValidateTimeline(EffectBatchStyle style, double seconds)
    {
        style.Validate();
        style.Animation.Validate(seconds);
        // A positive curve duration ties the animation to one clip length, and it must match this
        // clip within 1 ms.
        if (style.Animation.CurveDuration > 0 &&
            Math.Abs(style.Animation.CurveDuration - seconds) > 0.001)
            throw new ArgumentException("此动画保存了其他片段的时长，请重新选择批次动画。");
    }

    private static async Task CheckSourceAsync(VideoInfo info, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Re-probes the file and compares the result with the stored info, so any difference in
        // what the probe reports counts as a changed source.
        if (await new Transcoder().ProbeAsync(info.Path, token) != info) throw new IOException("素材自添加后发生变化，请移除后重新添加：" + Path.GetFileName(info.Path));
    }

    private static async Task<List<VideoInfo>> DependenciesAsync(
        EffectBatchStyle style, CancellationToken token)
    {
        List<VideoInfo> result = [];
        VideoInfo? music = style.Music;
        string pixelMode = style.PixelBlend.Mode;
        // The pixel-blend source only counts as a dependency for the two listed blend modes.
        VideoInfo?[] everyDependency = [music,
            pixelMode is "正片叠底" or "滤色" ? style.PixelBlend.Source : null];
        // Music, the blend source and overlay sources are deduplicated by path, ignoring case, and
        // each one must be unchanged since it was added.
        foreach (VideoInfo info in everyDependency.Where(info => info is not null).Cast<VideoInfo>()
            .Concat(style.Overlays.Select(overlay => overlay.Source))
            .DistinctBy(info => info.Path, StringComparer.OrdinalIgnoreCase))
        {
            await CheckSourceAsync(info, token);
            result.Add(info);
        }
        // Image watermarks have no stored info, so they are probed now. The result must be an
        // image, and a path already listed is skipped.
        foreach (WatermarkOptions watermark in style.Watermarks.Where(watermark => watermark.Kind == "图片"))
        {
            if (result.Any(info => info.Path.Equals(Path.GetFullPath(watermark.Image), StringComparison.OrdinalIgnoreCase))) continue;
            VideoInfo info = await new Transcoder().ProbeAsync(watermark.Image, token);
            if (info.Kind != MediaKind.Image) throw new IOException("图片水印需要实际图片文件。");
            result.Add(info);
        }

        return result;
    }

    private static async Task CheckJobSourcesAsync(EffectBatchJob job, CancellationToken token)
    {
        await CheckSourceAsync(job.Source, token);
        // Uses the dependency infos saved on the job, including watermark images, so changes made
        // after planning are caught.
        foreach (VideoInfo dependency in job.Dependencies) await CheckSourceAsync(dependency, token);
    }

    private static TranscodePlan Plan(EffectBatchJob job, int previewSide)
    {
        FrameAdjustment frame = job.EffectiveStyle.Frame;
        EffectBatchOutput output = job.EffectiveOutput;
        // The display aspect comes from the output ratio, with the frame's aspect of the source as
        // the other argument.
        double displayAspect = CanvasRatios.Aspect(output.Ratio, frame.Aspect(job.Source.DisplayAspect));
        // The source size is based on its height and display aspect, minus the cropped fractions
        // on each side, and is swapped for 90 and 270 degree rotation.
        double width = job.Source.Height * job.Source.DisplayAspect * (1 - frame.Left - frame.Right);
        double height = job.Source.Height * (1 - frame.Top - frame.Bottom);
        if (frame.Rotation is 90 or 270) (width, height) = (height, width);
        int shortSide = output.ShortSide > 0 ? output.ShortSide : Even(Math.Min(width, height));
        if (previewSide > 0) shortSide = Math.Min(shortSide, previewSide);
        string rate = output.FrameRate == "原帧率" ? N(job.Source.Fps) : output.FrameRate;
        // The short side sits on whichever side the display aspect makes shorter. E.g. a short
        // side of 1080 at 16:9 gives 1920×1080, at 9:16 gives 1080×1920, and a 360 preview at 16:9
        // gives 640×360.
        TranscodePlan plan = new(displayAspect >= 1 ? Even(shortSide * displayAspect) : shortSide,
            displayAspect >= 1 ? shortSide : Even(shortSide / displayAspect), rate, output.BitrateMbps, 0);
        // Rejects either side above 8192 or a total above 40 million pixels. The cast to long
        // keeps the product from overflowing.
        if (plan.Width > 8192 || plan.Height > 8192 ||
            (long)plan.Width * plan.Height > 40_000_000L)
            throw new IOException("输出画面尺寸过大，请选择较小尺寸或常用画幅。");
        return plan;
    }

    /// <summary>
    /// Carries a stage label and a fraction from rendering into Report.
    /// </summary>
    private sealed record RenderProgress(string Stage, double Fraction);

    private static async Task<string> WatermarkAsync(WatermarkOptions watermark, TranscodePlan plan, IReadOnlyList<VideoInfo> dependencies, string folder, CancellationToken token)
    {
        watermark.Validate();
        Directory.CreateDirectory(folder);
        // Single requires exactly one dependency with the logo's full path. The dependency list is
        // deduplicated by path when it is built.
        VideoInfo? logo = watermark.Kind == "图片"
            ? dependencies.Single(info => info.Path.Equals(Path.GetFullPath(watermark.Image), StringComparison.OrdinalIgnoreCase))
            : null;
        // The cache name is keyed on the watermark settings, the logo info and the frame size, so
        // any change to these produces a new file.
        string output = Path.Combine(folder, "水印_" + Key(new { Version = 1, watermark, logo, plan.Width, plan.Height })[..20] + ".png");
        if (File.Exists(output))
        {
            VideoInfo existing = await new Transcoder().ProbeAsync(output, token);
            // A cached file is reused only if it probes as an image of the plan's size.
            if (existing.Kind == MediaKind.Image && existing.Width == plan.Width && existing.Height == plan.Height) return output;
        }
        System.Windows.Media.Imaging.BitmapSource source = await OnDrawingThreadAsync(() =>
            WatermarkProduction.Draw(watermark, plan.Width, plan.Height, out _), token);
        // The image is written to a unique temporary name and then moved over the cached name. The
        // finally block removes the temporary file if the move did not happen.
        string temporary = output + "." + Guid.NewGuid().ToString("N") + ".png";
        try
        {
            CoverProduction.SavePng(source, temporary);
            token.ThrowIfCancellationRequested();
            File.Move(temporary, output, overwrite: true);
            return output;
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    private static Task<System.Windows.Media.Imaging.BitmapSource> OnDrawingThreadAsync(Func<System.Windows.Media.Imaging.BitmapSource> draw, CancellationToken token)
    {
        // Continuations run asynchronously, so the awaiting code does not run on the drawing
        // thread.
        TaskCompletionSource<System.Windows.Media.Imaging.BitmapSource> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        Thread thread = new(() =>
        {
            try
            {
                token.ThrowIfCancellationRequested();
                System.Windows.Media.Imaging.BitmapSource value = draw();
                // Freezing makes the WPF bitmap readable from threads other than the one that drew
                // it.
                value.Freeze();
                // Cancellation is only checked before and after drawing and does not interrupt the
                // drawing itself.
                token.ThrowIfCancellationRequested();
                completion.TrySetResult(value);
            }
            catch (OperationCanceledException) { completion.TrySetCanceled(token); }
            catch (Exception exception) { completion.TrySetException(exception); }
        }) { IsBackground = true, Name = "效果水印绘制" };
        // WPF drawing needs an STA thread, which pool threads are not, so a dedicated background
        // thread is created.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return completion.Task;
    }

    private static Task DecodeAsync(string file, CancellationToken token)
    {
        Transcoder engine = new();
        // Fully decodes the first video and first audio stream and discards the output. -xerror
        // makes ffmpeg stop at the first decoding error.
        return ProcessRunner.RunAsync(engine.Ffmpeg, ["-v", "error", "-xerror", "-nostdin", "-i", file,
            "-map", "0:v:0", "-map", "0:a:0", "-f", "null", "-"], Path.GetDirectoryName(file), token);
    }

    private static async Task CheckContainerAsync(string file, string container, CancellationToken token)
    {
        using var document = JsonDocument.Parse(await ProcessRunner.RunAsync(ProcessRunner.Locate("ffprobe"), ["-v", "error", "-show_entries", "format=format_name", "-of", "json", file], token: token));
        string name = document.RootElement.GetProperty("format").GetProperty("format_name").GetString() ?? "";
        // format_name is a comma-separated list of names, so the code looks for "matroska" or
        // "mp4" among its parts.
        if (!name.Split(',').Contains(container == "MKV" ? "matroska" : "mp4")) throw new IOException("成片文件类型与选择不一致，请重新检查输出方案。");
    }

    private static async Task ValidateResultAsync(EffectBatchJob job, CancellationToken token)
    {
        // Checks run from cheapest to most expensive: file and record present, probe info, MD5,
        // container, project file, cover.
        bool changed = !File.Exists(job.Video) || job.OutputInfo is null || job.OutputHash.Length == 0;
        if (!changed) changed = await new Transcoder().ProbeAsync(job.Video, token) != job.OutputInfo;
        if (!changed) changed = await Transcoder.Md5Async(job.Video, token) != job.OutputHash;
        if (changed) throw new IOException("已完成成片已移动或发生变化，原记录保留；请找回原文件，或新建一份处理任务。");
        await CheckContainerAsync(job.Video, job.EffectiveOutput.Container, token);
        if (!File.Exists(job.ProjectFile)) throw new IOException("已完成视频的工程缺失，请找回工程或将成片重新导入。");
        if (job.EffectiveStyle.ExportCover && !File.Exists(job.Cover)) throw new IOException("发布封面已移动或找不到，请找回封面，或从已有视频重新选择封面。");
    }
}

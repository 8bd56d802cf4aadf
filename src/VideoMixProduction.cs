/*
 * Builds batches of mixed videos from folders of source clips. It imports and probes source
 * folders, checks capacity, and prepares one composition document per directory, input and copy,
 * then renders videos, exports drafts, previews results and saves review edits. State lives in a
 * VideoMixSession that is loaded from and saved to a task folder, while spoken audio for text and
 * audio modes comes from the SmartMix pipeline in a per-directory voice folder. Most entry points
 * that write to the task folder hold an exclusive lock file for their whole run. Output, preview
 * and review steps refuse to run unless the session's options still match the fingerprint of the
 * prepared batch.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace VideoWorkbench;

internal static class VideoMixProduction
{
    /// <summary>
    /// Hashes the JSON form of any value with the shared serializer options, so values with the
    /// same serialized content get the same key; callers slice a fixed-length prefix of it for
    /// fingerprints and cache file names.
    /// </summary>
    private static string Key(object value)
        => DubbingProject.Hash(JsonSerializer.Serialize(value, JsonStore.Options));
    /// <summary>
    /// Recipe fingerprint of a directory over its id, seed, source list and settings. Jobs count as
    /// earlier work for a directory only when their stored DirectoryFingerprint equals this, so
    /// editing any setting or source makes planning start fresh while the old jobs stay in the
    /// session.
    /// </summary>
    private static string DirectoryKey(VideoMixDirectory directory)
        => Key(new { directory.Id, directory.Seed, directory.Sources, directory.Settings });

    /// <summary>
    /// Picks where one directory's spoken audio lives: the task-local folder when it already holds
    /// a 智能混剪.json session, otherwise a folder under local application data named by the first 24
    /// characters of a key over the normalized task path and the directory id.
    /// </summary>
    internal static string VoiceFolder(string folder, Guid directoryId)
    {
        var current = Path.Combine(folder, "声音", directoryId.ToString("N"));
        if (File.Exists(Path.Combine(current, "智能混剪.json")))
            return current;
        // The full path loses any trailing separator and is upper-cased, so spellings of one task
        // folder that differ only in letter case or a trailing separator map to the same fallback
        // folder.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)).ToUpperInvariant();
        return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DramaCutAssistant", "v1", "vm"), Key(new { Folder = root, DirectoryId = directoryId })[..24]);
    }
    /// <summary>
    /// Creates the folder if needed and opens a lock file in it with no sharing. Callers hold the
    /// returned stream with await using for their whole operation, and disposing it releases the
    /// lock while the file itself stays on disk.
    /// </summary>
    private static FileStream Lease(string folder)
    {
        Directory.CreateDirectory(folder);
        try
        {
            // FileShare.None makes a second open of the same lock file fail with IOException while
            // the first stream is alive, and that failure is reported to the user as a task
            // already being processed.
            return new FileStream(Path.Combine(folder, "视频混剪.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException exception)
        {
            throw new IOException("这份视频混剪任务正在处理，请先暂停原任务。", exception);
        }
    }
    /// <summary>
    /// Turns dropped paths into source directories on a worker thread. Each distinct full path is
    /// grouped under itself if it is a directory, or under its parent folder otherwise, and each
    /// group's videos are probed into one VideoMixDirectory. Per-file and per-directory failures
    /// become non-blocking issues, while limit violations thrown as ArgumentException and
    /// cancellation abort the whole import.
    /// </summary>
    internal static Task<VideoMixImportResult> ImportDirectoriesAsync(
        IEnumerable<string> paths,
        Action<VideoMixProgress> progress,
        CancellationToken token) => Task.Run(async () =>
        {
            var directories = new List<VideoMixDirectory>();
            var issues = new List<VideoMixIssue>();
            // Paths are deduplicated ignoring case before grouping, so two files dropped from the
            // same folder become one directory holding just those two files.
            foreach (var group in paths.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase)
                .GroupBy(path => Directory.Exists(path) ? path : Path.GetDirectoryName(path)!, StringComparer.OrdinalIgnoreCase))
            {
                token.ThrowIfCancellationRequested();
                // This check runs before the next group is built, so a 21st usable directory fails
                // the batch; groups that produced no usable video do not count, because only
                // accepted directories are added to the list.
                if (directories.Count == 20)
                    throw new ArgumentException("每批最多20个素材目录，请分批导入。");
                var directory = new VideoMixDirectory
                {
                    Path = group.Key,
                    Name = Path.GetFileName(group.Key.TrimEnd(Path.DirectorySeparatorChar)),
                    Settings = new VideoMixSettings { SubtitleMode = "关闭" }
                };
                // A drive root has no file name after trimming, so it gets the default name; long
                // names are cut to 80 characters.
                if (directory.Name.Length == 0) directory.Name = "素材目录";
                if (directory.Name.Length > 80) directory.Name = directory.Name[..80];
                try
                {
                    // If any member of the group is itself a directory, the whole tree under the
                    // group key is scanned and reparse points are skipped; with IgnoreInaccessible
                    // off, an unreadable subfolder throws and becomes a directory issue. Otherwise
                    // only the dropped files themselves are used.
                    var list = group.Any(Directory.Exists)
                        ? Directory.EnumerateFiles(group.Key, "*", new EnumerationOptions
                        {
                            RecurseSubdirectories = true,
                            AttributesToSkip = FileAttributes.ReparsePoint,
                            IgnoreInaccessible = false
                        })
                        : group;
                    // Keeps visual extensions that are not still images, sorted ignoring case for
                    // a stable order. Taking 501 is enough to detect the 500-per-directory limit
                    // without materializing a huge folder.
                    var files = list.Where(m => MediaFileTypes.Visual.Contains(
                        Path.GetExtension(m)) && !MediaFileTypes.Images.Contains(
                        Path.GetExtension(m)))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .Order(StringComparer.OrdinalIgnoreCase).Take(501).ToArray();
                    // The batch limit counts sources already accepted plus the candidate files of
                    // this directory. For example, 700 accepted plus 400 candidates gives 1100 and
                    // aborts, even if some of the 400 would later fail probing.
                    if (files.Length > 500 || directories.Sum(item => item.Sources.Count) + files.Length > 1000)
                        throw new ArgumentException("每目录最多500份视频，每批最多1000份，请拆分目录后导入。");
                    foreach (var file in files)
                    {
                        token.ThrowIfCancellationRequested();
                        // The fraction is accepted sources so far over candidate files, so it can
                        // stay below 1 when files are rejected.
                        progress(new VideoMixProgress(directory.Id, null, "读取素材 · " + Path.GetFileName(file),
                            directory.Sources.Count / (double)Math.Max(1, files.Length), 0, 0, 0));
                        try
                        {
                            var info = await new Transcoder().ProbeAsync(file, token);
                            // An accepted source must be a video, last between 0.034 s (just over
                            // one 30 fps frame) and two hours, and not be HDR; any other file is
                            // rejected through the catch below.
                            if (info.Kind != MediaKind.Video || info.Duration < 0.034 || info.Duration > 7200 || info.Hdr)
                                throw new IOException("请添加不超过2小时的普通视频，高亮度画面请先完成素材兼容处理。");
                            directory.Sources.Add(info);
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception exception)
                        {
                            // A single bad file only records an issue tied to this directory, and
                            // the loop continues with the next file.
                            issues.Add(new VideoMixIssue(directory.Id, file, StudioUserText.Reason(exception), false));
                        }
                    }
                    // A directory with no accepted source is reported instead of being added, so
                    // later steps never receive an empty source list from this import.
                    if (directory.Sources.Count == 0)
                        issues.Add(new VideoMixIssue(directory.Id, directory.Path, "这个目录没有可用视频，请检查文件后再添加。", false));
                    else directories.Add(directory);
                }
                catch (OperationCanceledException) { throw; }
                catch (ArgumentException) { throw; }
                catch (Exception exception)
                {
                    // Enumeration errors such as access denied land here; ArgumentException is
                    // rethrown above, so batch limits still stop the import.
                    issues.Add(new VideoMixIssue(directory.Id, directory.Path, StudioUserText.Reason(exception), false));
                }
            }
            return new VideoMixImportResult(directories, issues);
        }, token);

    /// <summary>
    /// Validates the options, takes the folder lock, loads the saved session and runs the capacity
    /// check on a worker thread. The session itself is not saved here, so hashes computed during
    /// inspection persist only through the identity cache file.
    /// </summary>
    internal static Task<VideoMixInspection> InspectAsync(
        VideoMixOptions options,
        string folder,
        Action<VideoMixProgress> progress,
        CancellationToken token) => Task.Run(async () =>
        {
            options.Validate(requireSources: true);
            await using var lease = Lease(folder);
            var session = await VideoMixSession.LoadAsync(folder);
            return await InspectCoreAsync(options, session, folder, progress, token);
        }, token);

    /// <summary>
    /// For each directory, computes the distinct usable sources, the picks the requested outputs
    /// need and whether those outputs can be planned, by running the same Plan used for preparation
    /// against a scratch used-set. Prior jobs with the same recipe are counted as they stand
    /// instead of being re-planned, so a resumed batch is checked against the material it already
    /// consumed.
    /// </summary>
    private static async Task<VideoMixInspection> InspectCoreAsync(
        VideoMixOptions options,
        VideoMixSession session,
        string folder,
        Action<VideoMixProgress> progress,
        CancellationToken token)
    {
        // This also refreshes the session's identity list, which PrepareAsync relies on when it
        // maps sources to content hashes.
        var identities = await IdentitiesAsync(options, folder, progress, token);
        session.Identities = identities;
        var capacities = new List<VideoMixCapacity>();
        var issues = new List<VideoMixIssue>();
        foreach (var directory in options.Directories)
        {
            token.ThrowIfCancellationRequested();
            var settings = directory.Settings;
            // Single requires each source to have exactly one identity entry; duplicates by
            // content hash are then collapsed, so a renamed copy of a file counts once.
            var unique = directory.Sources.Select(source =>
                identities.Single(identity => identity.Info == source)).DistinctBy(identity => identity.Identity).ToList();
            // Custom mode needs each pool source to be at least MinSeconds long, while other modes
            // accept anything of at least 0.034 s. The 0.000001 tolerance keeps a source whose
            // duration equals the minimum from being dropped by floating-point error.
            var minimum = settings.Mode == "自定义" ? settings.MinSeconds : .034;
            var pool = unique.Where(identity => identity.Info.Duration + .000001 >= minimum).ToList();
            // The user is choosing versions/inputs rather than giving an artificial sample count; register no fictitious baseline.
            var count = settings.Mode == "自定义" ? settings.Videos : settings.Inputs.Count * settings.Copies;
            // Duplicate content is reported as a non-blocking note; for example, 12 sources with
            // 10 distinct hashes reports 2.
            if (unique.Count < directory.Sources.Count)
                issues.Add(new VideoMixIssue(directory.Id, directory.Path,
                    $"有{directory.Sources.Count - unique.Count}份改名或复制的相同素材，容量按相同文件内容合并计算。", false));
            // With no usable material the directory is infeasible and nothing else is checked, not
            // even the music.
            if (pool.Count == 0)
            {
                capacities.Add(new VideoMixCapacity(directory.Id, unique.Count, 0, 0, 0, count, false,
                    "没有达到最短片段时长的素材，请缩短最短时长或补充视频。"));
            }
            else
            {
                // Background music must still probe identical to what was added.
                if (settings.Music != null) await CheckSourceAsync(settings.Music, token);
                var targets = new List<(VideoMixInput? input, int copy, double seconds)>();
                // Without repeats, a custom-mode directory can make the pool size divided by
                // materials per video; for example, 25 sources at 3 per video allows 8 outputs.
                // With repeats the figure shown is a fixed 300.
                var sets = settings.AllowRepeat ? 300 : pool.Count / settings.MaterialsPerVideo;
                if (settings.Mode == "自定义")
                {
                    for (var copy = 0; copy < settings.Videos; copy++)
                        targets.Add((null, copy, 0));
                }
                else
                {
                    foreach (var input in settings.Inputs)
                    {
                        double seconds;
                        if (settings.Mode == "文案")
                        {
                            // Text mode estimates the voice length from the text and speed, plus
                            // 0.3 s for each gap between sentences; for example, five sentences
                            // add 1.2 s.
                            var sentenceCount = SmartMixProduction.Sentences(input.Text).Count;
                            if (sentenceCount > 1500) throw new ArgumentException("这份文案分句超过1500条，请拆分后继续。");
                            seconds = DubbingPreflight.EstimateSeconds(input.Text, settings.Speech.Speed)
                                + Math.Max(0, sentenceCount - 1) * .3;
                            // Provided cues in text mode are checked against two hours, because
                            // the real voice length is not known until synthesis.
                            if (settings.SubtitleMode == "提供字幕") ValidateCues(input.ProvidedCues, 7200);
                        }
                        else
                        {
                            // Audio mode re-probes the input audio. It must still have an audio
                            // track, match any recorded AudioInfo and last at least 0.034 s, and
                            // its exact duration becomes the target.
                            var info = await new Transcoder().ProbeAsync(input.Audio, token);
                            if (info.AudioTracks == 0 || input.AudioInfo != null && input.AudioInfo != info)
                                throw new IOException("原声音已改变或没有可用声音，请重新添加：" + input.Name);
                            if (info.Duration < .034) throw new IOException("原声音过短，请添加至少一帧的完整声音：" + input.Name);
                            seconds = info.Duration;
                            if (settings.SubtitleMode == "提供字幕") ValidateCues(input.ProvidedCues, seconds);
                        }
                        // The second test rounds up to whole 30 fps frames; for example, 7199.99 s
                        // becomes 216000 frames, exactly 7200 s, and still passes.
                        if (seconds > 7200 || Math.Ceiling(seconds * 30) / 30 > 7200)
                            throw new ArgumentException("声音预计超过2小时，请拆分内容后继续。");
                        if (Math.Ceiling(seconds / 6) > 2000)
                            throw new ArgumentException("完整声音所需镜头超过2000个，请拆分声音。");
                        // Each copy of an input is a separate target with the same duration,
                        // planned later with its own random seed.
                        for (var copy = 0; copy < settings.Copies; copy++)
                            targets.Add((input, copy, seconds));
                    }
                    // In text and audio modes the shown set count is the pool size, since without
                    // repeats a source yields at most one shot per output.
                    sets = settings.AllowRepeat ? 300 : pool.Count;
                }
                var available = pool.Count;
                var needed = 0;
                var feasible = true;
                var reason = "";
                // Only prior jobs with this exact recipe and existing picks carry their
                // consumption over into this check.
                var recipe = DirectoryKey(directory);
                var priorJobs = session.Jobs.Where(job => job.DirectoryId == directory.Id &&
                    job.DirectoryFingerprint == recipe && job.Picks.Count > 0).ToArray();
                var used = new HashSet<string>(StringComparer.Ordinal);
                // Without repeats, every identity already picked by those jobs is unavailable to
                // new targets.
                if (!settings.AllowRepeat)
                    foreach (var prior in priorJobs.SelectMany(job => job.Picks)) used.Add(prior.Identity);
                foreach (var target in targets)
                {
                    // Reuse prior material IDs so the preflight can exactly model actual usage,
                    // including previously planned outputs remaining during a later resume.
                    var existing = priorJobs.FirstOrDefault(job =>
                        job.InputId == (target.input?.Id ?? Guid.Empty) && job.Copy == target.copy);
                    // A target already covered by a prior job adds its recorded pick count and is
                    // not planned again.
                    if (existing is not null) { needed += existing.Picks.Count; continue; }
                    try
                    {
                        // Targets are planned in order and each one's picks are reserved at once,
                        // so later copies see the sources taken by earlier ones, the same way
                        // PrepareAsync consumes them.
                        var picks = Plan(directory, pool, target.seconds, target.copy,
                            target.input?.Id ?? Guid.Empty, used);
                        needed += picks.Count;
                        if (!settings.AllowRepeat)
                            foreach (var pick in picks) used.Add(pick.Identity);
                    }
                    catch (IOException exception)
                    {
                        // On the first failure the directory is marked infeasible and planning
                        // stops. Needed then adds a rough figure for the failing target:
                        // MaterialsPerVideo in custom mode, otherwise one shot per started 6 s of
                        // audio, so 20 s adds 4.
                        feasible = false;
                        needed += settings.Mode == "自定义"
                            ? settings.MaterialsPerVideo : (int)Math.Ceiling(target.seconds / 6);
                        reason = settings.Mode == "自定义" ? exception.Message :
                            $"当前目录有{available}份有效素材，完整声音至少需要{needed}份。每份素材最多使用一个6秒镜头，请补充视频、先切分长素材，或允许素材重复；不会截去声音。";
                        break;
                    }
                }
                // Custom mode without repeats is also capped by the set count, and this
                // count-based reason replaces any reason set above.
                if (!settings.AllowRepeat && settings.Mode == "自定义" &&
                    settings.Videos > sets)
                {
                    feasible = false;
                    reason = $"当前目录有{available}份有效素材，每条使用{settings.MaterialsPerVideo}份且不重复，最多制作{sets}条。请减少成片数量或补充素材。";
                }
                // The capacity record carries distinct sources, usable pool, needed picks, set
                // count, requested outputs and the verdict with a user-facing reason.
                capacities.Add(new VideoMixCapacity(directory.Id, unique.Count, available, needed, sets, count, feasible,
                    feasible ? settings.Mode == "自定义"
                        ? $"可制作{count}条；素材重复只在当前目录本轮计算。"
                        : $"按完整声音预检{count}条结果，实际镜头数会随声音长度确定。" : reason));
            }
        }
        return new VideoMixInspection(capacities, issues);
    }

    /// <summary>
    /// Maps every distinct source path to a content identity. It reuses cached MD5 hashes from
    /// 素材身份.json when the stored VideoInfo still equals the source and hashes the file otherwise.
    /// The cache is saved after each new hash, so a cancelled run keeps the work already done.
    /// </summary>
    internal static async Task<List<VideoMixIdentity>> IdentitiesAsync(
        VideoMixOptions options,
        string folder,
        Action<VideoMixProgress> progress,
        CancellationToken token)
    {
        Directory.CreateDirectory(folder);
        var file = Path.Combine(folder, "素材身份.json");
        var saved = await StudioStorage.ReadAsync(file, () => new List<VideoMixIdentity>());
        // The cache is capped at 4000 entries; at the cap a new entry is refused instead of
        // dropping older ones.
        if (saved.Count > 4000) throw new IOException("素材身份记录过多，请新建任务。");
        var current = new List<VideoMixIdentity>();
        var index = 0;
        // Sources shared by several directories are hashed once, matched by path ignoring case.
        var sources = options.Directories.SelectMany(directory => directory.Sources)
            .DistinctBy(source => source.Path, StringComparer.OrdinalIgnoreCase).ToArray();
        foreach (var source in sources)
        {
            token.ThrowIfCancellationRequested();
            // Probing both before and after hashing makes a file that changes while it is being
            // read fail, instead of caching a hash for content the stored info no longer
            // describes.
            await CheckSourceAsync(source, token);
            progress(new VideoMixProgress(null, null, "核对素材身份 · " + (++index) + "/" + sources.Length,
                index / (double)sources.Length, 0, 0, 0));
            // Only 32-character identities, the length of an MD5 hex string, are reused; any other
            // stored entry is hashed again.
            var old = saved.FirstOrDefault(item => item.Info == source && item.Identity.Length == 32);
            var identity = old ?? new VideoMixIdentity(source, await Transcoder.Md5Async(source.Path, token));
            await CheckSourceAsync(source, token);
            current.Add(identity);
            if (old is null)
            {
                // Entries for the same path with older info are removed first, so each path keeps
                // one cached identity.
                saved.RemoveAll(item => item.Info.Path.Equals(source.Path, StringComparison.OrdinalIgnoreCase));
                if (saved.Count == 4000) throw new IOException("此任务的素材身份记录已满，请新建任务；已有内容保留。");
                saved.Add(identity);
                await JsonStore.SaveAsync(file, saved, token);
            }
        }
        return current;
    }

    /// <summary>
    /// Re-probes a source and throws when the result differs from the recorded VideoInfo. Steps
    /// that later read media call this first to catch files that changed since they were added.
    /// </summary>
    internal static async Task CheckSourceAsync(VideoInfo info, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (await new Transcoder().ProbeAsync(info.Path, token) != info)
            throw new IOException("素材自添加后发生变化，请重新添加：" + Path.GetFileName(info.Path));
    }

    /// <summary>
    /// Chooses the source segments for one output. Custom mode takes MaterialsPerVideo clips of
    /// random length between MinSeconds and MaxSeconds. Other modes fill the target seconds with
    /// shots of at most 6 s, taking each available source once unless repeats are allowed, in which
    /// case the list is cycled.
    /// </summary>
    private static List<VideoMixPick> Plan(
        VideoMixDirectory directory,
        IReadOnlyList<VideoMixIdentity> all,
        double target,
        int copy,
        Guid input,
        IReadOnlySet<string> used)
    {
        var settings = directory.Settings;
        // The seed mixes the directory seed, the copy number and the first four bytes of the input
        // id, so the same directory, input and copy reproduce the same shuffle and lengths while
        // different copies differ.
        var random = new Random(directory.Seed ^ (copy * 7919) ^ BitConverter.ToInt32(input.ToByteArray(), 0));
        // Without repeats, identities in used are removed up front; used is only read here, and
        // the caller adds the returned picks to it.
        var available = all.Where(identity => settings.AllowRepeat || !used.Contains(identity.Identity)).ToList();
        // Leaves room under the 2000-clip project limit for the voice clip outside custom mode and
        // for a music clip when music is set; for example, text mode with music allows 1998 picks.
        var maxPicks = 2000 - (settings.Mode == "自定义" ? 0 : 1) - (settings.Music == null ? 0 : 1);
        // Fisher–Yates shuffle driven by the seeded generator; ordered mode keeps the identity
        // list's order.
        if (settings.Order == "随机")
            for (var i = available.Count - 1; i > 0; i--)
            {
                var j = random.Next(i + 1);
                (available[i], available[j]) = (available[j], available[i]);
            }
        if (available.Count == 0)
            throw new IOException("当前目录本轮剩余素材不足，请减少成片数量或补充素材；不会重新使用已消耗的文件。");
        var picks = new List<VideoMixPick>();
        var total = 0d;
        var cursor = 0;
        // Custom mode stops on pick count. Other modes stop once the picked seconds reach the
        // target, with a 0.000001 s tolerance against accumulated rounding.
        while (settings.Mode == "自定义" ? picks.Count < settings.MaterialsPerVideo : total < target - .000001)
        {
            if (picks.Count == maxPicks)
                throw new IOException("完整声音所需镜头与声音轨合计超过2000个，请补充较长素材或拆分声音。");
            // Running past the end of the list fails without repeats and starts again from the
            // first source with repeats.
            if (cursor == available.Count)
            {
                if (!settings.AllowRepeat)
                    throw new IOException("剩余素材无法覆盖完整声音，请补充视频、增大镜头时长，或开启允许重复；不会截去声音。");
                cursor = 0;
            }
            var identity = available[cursor++];
            // Outside custom mode a shot is the smallest of 6 s, the source length and what
            // remains; for example, a 14 s target over three 10 s sources gives shots of 6, 6 and
            // 2 s.
            var upper = settings.Mode == "自定义" ? settings.MaxSeconds : 6;
            var sourceMax = Math.Min(upper, identity.Info.Duration);
            // A custom-mode length is MinSeconds plus a random fraction of the span up to the
            // smaller of MaxSeconds and the source length.
            var seconds = settings.Mode == "自定义"
                ? settings.MinSeconds + random.NextDouble() * (sourceMax - settings.MinSeconds)
                : Math.Min(sourceMax, target - total);
            // A remaining tail below 0.034 s cannot be a shot of its own. It is first added to the
            // previous shot if the source and the length cap allow; otherwise the previous shot
            // gives up time so the new shot is exactly 0.034 s. For example, a 12.02 s target
            // after two 6 s shots: 6.02 exceeds the cap, so the last shot shrinks by 0.014 to
            // 5.986 s and a 0.034 s shot follows.
            if (seconds < .034)
            {
                if (picks.Count == 0)
                    throw new IOException("声音过短，请添加至少一帧的完整声音。");
                var previous = picks[^1];
                var lengthening = target - total;
                if (previous.End + lengthening <= previous.Source.Duration &&
                    previous.Seconds + lengthening <= upper + .000001)
                {
                    picks[^1] = previous with { End = previous.End + lengthening };
                    total = target;
                    break;
                }
                // The reduction is what the previous shot must lose so the new 0.034 s shot still
                // ends exactly at the target; this fails if the previous shot would fall below
                // 0.034 s or the current source is too short.
                var reduction = .034 - lengthening;
                if (previous.Seconds - reduction < .034 || sourceMax < .034)
                    throw new IOException("声音尾段过短，请调整镜头范围后继续；原声音保留。");
                picks[^1] = previous with { End = previous.End - reduction };
                total -= reduction;
                seconds = .034;
            }
            // Shuffled mode starts at a random offset that keeps the whole shot inside the source,
            // and ordered mode starts at 0. The last argument records where the shot sits on the
            // output timeline.
            var start = settings.Order == "随机" ? random.NextDouble() * Math.Max(0, identity.Info.Duration - seconds) : 0;
            picks.Add(new VideoMixPick(identity.Info, identity.Identity, start, start + seconds, total));
            total += seconds;
        }
        // The finished length is checked again in 30 fps frames, because custom mode has no target
        // to bound it.
        if (total > 7200 || Math.Ceiling(total * 30) / 30 > 7200)
            throw new IOException("结果超过2小时，请减少使用素材数量或拆分声音。");
        return picks;
    }
    /// <summary>
    /// Checks a provided subtitle set against an output length. It needs 1 to 1500 cues, each
    /// non-blank and at most 160 characters, with finite times, a start at or after 0, an end no
    /// later than the length plus 0.001, at least 0.034 s of duration and no clip binding.
    /// </summary>
    internal static void ValidateCues(IReadOnlyList<CaptionCue> cues, double seconds)
    {
        if (cues.Count is < 1 or > 1500 || cues.Any(cue => cue == null || string.IsNullOrWhiteSpace(cue.Text) ||
            cue.Text.Length > 160 || !double.IsFinite(cue.Start) || !double.IsFinite(cue.End) || cue.Start < 0 ||
            cue.End > seconds + .001 || cue.End - cue.Start < .034 || cue.ClipId != Guid.Empty))
            throw new ArgumentException("提供字幕需包含1至1500条有效文字，时间不得超过完整成片；请重新导入成品时间字幕。");
        // Cue ids must be unique; each cue then goes through CaptionEvidence.Validate.
        if (cues.Select(cue => cue.Id).Distinct().Count() != cues.Count)
            throw new ArgumentException("提供字幕的编号重复，请重新导入。");
        foreach (var cue in cues)
            CaptionEvidence.Validate(cue);
    }

    /// <summary>
    /// Before preparation, makes sure text-mode voices that earlier runs already produced can still
    /// be reused, so a resume does not synthesize a second voice. It rebuilds each input's voice
    /// fingerprint and looks for a narration with it in the voice session and in earlier jobs. It
    /// throws if only the jobs remember the narration or if its audio files are gone.
    /// </summary>
    internal static async Task CheckSuccessfulVoicesAsync(
        VideoMixOptions options,
        VideoMixSession session,
        string folder,
        CancellationToken token)
    {
        foreach (var directory in options.Directories.Where(directory => directory.Settings.Mode == "文案"))
        {
            var settings = directory.Settings;
            var voices = await SmartMixSession.LoadAsync(VoiceFolder(folder, directory.Id));
            foreach (var input in settings.Inputs)
            {
                token.ThrowIfCancellationRequested();
                // The voice is chosen in this order: the input's own voice, then its stored random
                // voice when random voices are on, then the directory default. PrepareAsync
                // assigns random voices before calling this, so the fingerprint covers the same
                // choice.
                var voice = input.Voice ?? (settings.RandomVoices ? input.RandomVoice : null) ?? settings.Speech.Voice;
                VideoInfo? audio = null;
                // The fingerprint covers text, voice, model and speed, so changing any of them
                // points to a different narration.
                var fingerprint = DubbingProject.Hash(JsonSerializer.Serialize(new
                {
                    Text = input.Text,
                    Generated = false,
                    AudioPath = audio?.Path,
                    AudioStamp = audio?.Stamp,
                    Voice = voice,
                    Model = settings.Speech.Model,
                    Speed = settings.Speech.Speed
                }));
                var current = voices.Narrations.FirstOrDefault(narration =>
                    narration.InputId == input.Id && narration.Fingerprint == fingerprint);
                var prior = session.Jobs.Where(job => job.DirectoryId == directory.Id &&
                    job.InputId == input.Id && job.Narration?.Fingerprint == fingerprint)
                    .Select(job => job.Narration).FirstOrDefault();
                // The checks below apply only when a narration with this fingerprint is known; an
                // input never voiced before passes.
                if ((current ?? prior) is { } generated)
                {
                    // A narration remembered by a job but absent from the voice session means the
                    // voice record is gone.
                    if (current is null)
                        throw new IOException("上次已生成声音的任务记录找不到。请找回原任务记录，或重新建立制作任务；不会自动再次配音，已有工程、字幕和成片保留。");
                    // Throws when the combined audio file is missing and at least one piece marked
                    // 已生成 also lacks its file.
                    if (!File.Exists(generated.Audio) && generated.Pieces.Any(piece => piece.State == "已生成" && !File.Exists(piece.File)))
                        throw new IOException("上次已生成的声音文件缺失，无法用保留声音继续制作。请找回声音文件，或重新建立制作任务；不会自动再次配音，已有工程、字幕和成片保留。");
                }
            }
        }
    }

    /// <summary>
    /// Prepares the batch. It fixes random voices, checks earlier voices, counts new jobs against
    /// the 1200-job cap, re-runs the capacity check and saves the session with a new batch
    /// fingerprint. Then, for every directory, input and copy, it generates or reuses the voice,
    /// plans picks, and builds and saves a project document. A voice failure marks every copy of
    /// that input 未完成, while a job failure marks only that job and the loop goes on.
    /// </summary>
    internal static Task<VideoMixSession> PrepareAsync(
        VideoMixOptions options,
        string folder,
        Action<VideoMixProgress> progress,
        CancellationToken token,
        IDubbingSpeech? speech = null) => Task.Run(async () =>
    {
        options.Validate(true);
        // Work continues on the result of Clone, and the session later stores that object as its
        // options.
        options = options.Clone();
        // The folder is made absolute, so VoiceFolder's fallback key and the saved paths do not
        // depend on the current directory.
        folder = Path.GetFullPath(folder);
        await using var lease = Lease(folder);
        var session = await VideoMixSession.LoadAsync(folder);
        foreach (var directory in options.Directories)
        foreach (var input in directory.Settings.Inputs)
        {
            // A random voice already remembered for this directory and input in the saved session
            // is carried over.
            input.RandomVoice ??= session.Options.Directories
                .FirstOrDefault(saved => saved.Id == directory.Id)?.Settings.Inputs
                .FirstOrDefault(saved => saved.Id == input.Id)?.RandomVoice;
            if (directory.Settings.Mode == "文案" && directory.Settings.RandomVoices && input.RandomVoice is null)
            {
                // Resume/recovery must retain this input's voice; first prepare gets one.
                var voice = TornerexCatalog.Voices[Random.Shared.Next(TornerexCatalog.Voices.Length)];
                input.RandomVoice = new DubbingVoice(voice.Item1, voice.Item2, false);
            }
        }
        // This runs after random voices are settled, so its fingerprints use the voices the
        // narration step will use.
        await CheckSuccessfulVoicesAsync(options, session, folder, token);
        // Counts the directory, input and copy combinations that have no job under the current
        // recipe; for example, 2 inputs times 3 copies with one already prepared gives 5. Existing
        // jobs plus these must stay within 1200.
        var newJobs = 0;
        foreach (var directory in options.Directories)
        {
            var recipe = DirectoryKey(directory);
            var inputs = directory.Settings.Mode == "自定义"
                ? new[] { Guid.Empty }
                : directory.Settings.Inputs.Select(input => input.Id).ToArray();
            var versions = directory.Settings.Mode == "自定义"
                ? directory.Settings.Videos : directory.Settings.Copies;
            foreach (var input in inputs)
                for (var copy = 0; copy < versions; copy++)
                    if (!session.Jobs.Any(job => job.DirectoryId == directory.Id &&
                        job.DirectoryFingerprint == recipe && job.InputId == input && job.Copy == copy))
                        newJobs++;
        }
        if (session.Jobs.Count + newJobs > 1200)
            throw new IOException("此任务保存的结果已达到容量，请新建任务；尚未提交声音，已有内容保留。");
        // Inspection runs inside the lock on this same session, so it counts the same prior jobs
        // that the planning below uses.
        var inspection = await InspectCoreAsync(options, session, folder, progress, token);
        // Any infeasible directory or blocking issue stops preparation before any voice work, and
        // all the reasons are joined into one message.
        if (!inspection.CanCreate)
            throw new IOException("制作前检查未通过，尚未提交声音：" + string.Join("；",
                inspection.Capacities.Where(capacity => !capacity.CanCreate).Select(capacity => capacity.Reason)
                    .Concat(inspection.Issues.Where(issue => issue.Blocking).Select(issue => issue.Reason))));
        // Batch and PreparedFingerprint are set to the options fingerprint and saved before voices
        // start, so the jobs tagged below match what ValidatePrepared later compares.
        var batch = options.Fingerprint();
        session.Options = options;
        session.Batch = batch;
        session.PreparedFingerprint = batch;
        session.Issues = inspection.Issues.ToList();
        await session.SaveAsync(folder, token);
        foreach (var directory in options.Directories)
        {
            token.ThrowIfCancellationRequested();
            var settings = directory.Settings;
            var recipe = DirectoryKey(directory);
            // Custom mode has one input slot holding null, meaning no voice; other modes iterate
            // the real inputs.
            VideoMixInput?[] inputs = settings.Mode == "自定义"
                ? new VideoMixInput?[1] : settings.Inputs.ToArray();
            double minimum = settings.Mode == "自定义" ? settings.MinSeconds : .034;
            // The pool is rebuilt from the identities that inspection stored on the session,
            // distinct by content and long enough for the mode.
            var all = directory.Sources.Select(source => session.Identities.Single(item => item.Info == source))
                .DistinctBy(item => item.Identity).Where(item => item.Info.Duration >= minimum).ToArray();
            // Seeds the used set with everything picked by this recipe's existing jobs, the same
            // way inspection did.
            var used = session.Jobs.Where(job => job.DirectoryId == directory.Id &&
                job.DirectoryFingerprint == recipe && job.Picks.Count > 0)
                .SelectMany(job => job.Picks).Select(pick => pick.Identity).ToHashSet(StringComparer.Ordinal);
            foreach (var source in inputs)
            {
                SmartMixNarration? narration = null;
                Exception? failure = null;
                // Voice preparation runs once per input and is shared by all its copies; a failure
                // is kept and applied to each copy's job below.
                if (source is not null)
                try
                {
                    // Only the shared 声音任务 result may enter 智能混剪. Its audio/text/subtitles
                    // are copied into every 视频混剪 copy; no second TTS or recognition is run here.
                    var voiceInput = new SmartMixInput
                    {
                        Id = source.Id,
                        Name = source.Name,
                        Text = source.Text,
                        Audio = source.Audio,
                        AudioInfo = source.AudioInfo,
                        Voice = source.Voice,
                        RandomVoice = source.RandomVoice
                    };
                    // The narration is prepared in the directory's voice folder, with automatic
                    // subtitles only when SubtitleMode is 自动.
                    var voiceOptions = VoiceOptions(settings);
                    voiceOptions.AudioMode = settings.Mode == "音频";
                    narration = await SmartMixProduction.PrepareNarrationAsync(
                        voiceOptions, voiceInput, VoiceFolder(folder, directory.Id),
                        message => progress(new VideoMixProgress(directory.Id, null, StudioUserText.Stage(message), 0, 0, 0, 0)), token, speech,
                        settings.SubtitleMode == "自动");
                    // The voice step may choose a random voice, which is written back so the saved
                    // options keep it.
                    source.RandomVoice = voiceInput.RandomVoice;
                    if (settings.SubtitleMode == "提供字幕")
                    {
                        // Provided cues are checked against the real narration length and then
                        // replace the recognized cues on a JSON copy, so the shared narration
                        // record keeps its own cues.
                        ValidateCues(source.ProvidedCues, narration.Info.Duration);
                        // Keep corrected voice/text. Only the requested subtitle set is substituted.
                        narration = CloneNarration(narration);
                        narration.Cues = source.ProvidedCues.Select(cue => cue.Clone()).ToList();
                    }
                    // Rejects a narration with more than 1500 cues or longer than two hours once
                    // rounded up to 30 fps frames.
                    if (narration.Cues.Count > 1500 || Math.Ceiling(narration.Info.Duration * 30) / 30 > 7200)
                        throw new IOException("声音长度或字幕数量超过本次范围，请拆分制作；已成功声音保留。");
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception exception) { failure = exception; }
                var versions = settings.Mode == "自定义" ? settings.Videos : settings.Copies;
                for (var copy = 0; copy < versions; copy++)
                {
                    token.ThrowIfCancellationRequested();
                    // Jobs are keyed by directory, recipe, input id (empty in custom mode) and
                    // copy, which is how a resume finds the job from an earlier run.
                    var job = session.Jobs.FirstOrDefault(item => item.DirectoryId == directory.Id &&
                        item.DirectoryFingerprint == recipe && item.InputId == (source?.Id ?? Guid.Empty) && item.Copy == copy);
                    if (job is null)
                    {
                        // Enforces the 1200-job cap again at the moment each job is added.
                        if (session.Jobs.Count == 1200) throw new IOException("此任务保存的结果过多，请新建任务；已有内容保留。");
                        job = new VideoMixJob
                        {
                            DirectoryId = directory.Id,
                            InputId = source?.Id ?? Guid.Empty,
                            Copy = copy,
                            DirectoryFingerprint = recipe,
                            EffectiveSettings = settings.Clone(),
                            Name = directory.Name + " · " + (source?.Name ?? "素材组合") + " · 版本 " + (copy + 1)
                        };
                        session.Jobs.Add(job);
                    }
                    // Every job touched here joins the new batch, including reused and failed
                    // ones, so Report and RunAsync see them.
                    job.Batch = batch;
                    // A failed voice leaves the copy 未完成 with the voice error, and the session is
                    // saved so the failure still shows after a restart.
                    if (failure is not null)
                    {
                        job.State = "未完成";
                        job.Error = StudioUserText.Reason(failure);
                        await session.SaveAsync(folder, token);
                        Report(session, job, "声音未完成 · " + job.Error, 0, progress);
                        continue;
                    }
                    try
                    {
                        // Preserve an already prepared result. The shared voice artifact
                        // is refreshed only from verified input and remains owned by 声音任务.
                        if (job.ProjectFile.Length > 0 && File.Exists(job.ProjectFile))
                        {
                            // An existing project is kept as saved, and only its voice clip
                            // metadata is refreshed from the verified narration.
                            if (narration is not null) await RefreshVoiceAsync(job, narration, folder, token);
                            await session.SaveAsync(folder, token);
                            Report(session, job, "复用已准备方案 · " + job.Name, 1, progress);
                            continue;
                        }
                        // Picks are planned only once per job and saved right away, so a later
                        // resume builds from the same picks even if the document build fails.
                        if (job.Picks.Count == 0)
                        {
                            // Custom mode passes 0 seconds because it plans by pick count;
                            // otherwise the narration length is the target.
                            job.Picks = Plan(directory, all, narration?.Info.Duration ?? 0, copy, source?.Id ?? Guid.Empty, used);
                            if (!settings.AllowRepeat)
                                foreach (var pick in job.Picks) used.Add(pick.Identity);
                            // The job length is the narration length when there is one, else the
                            // sum of the pick lengths.
                            job.Seconds = narration?.Info.Duration ?? job.Picks.Sum(pick => pick.Seconds);
                            job.Narration = narration;
                            await session.SaveAsync(folder, token);
                        }
                        // Set again because a job that already had picks may still carry the
                        // narration from an earlier attempt.
                        job.Narration = narration;
                        var document = await BuildAsync(job,
                            VoiceFolder(folder, directory.Id), token);
                        // Custom-mode jobs have no voice, so automatic subtitles come from speech
                        // recognition over the built project's audio, in a folder per job under
                        // 字幕. The document is validated again after its cues change.
                        if (source is null && settings.SubtitleMode == "自动")
                        {
                            var recognitionFolder = Path.Combine(folder, "字幕", job.Id.ToString("N"));
                            var recognitionAudio = await DubbingProduction.RecognitionAudioAsync(new DubbingProject
                            {
                                Original = document.Project.Clone(),
                                Folder = recognitionFolder
                            }, token);
                            var info = await new Transcoder().ProbeAsync(recognitionAudio, token);
                            var captions = document.Project.Captions;
                            captions.Cues = await SmartMixAudio.RecognizeAsync(info, recognitionFolder,
                                message => progress(new VideoMixProgress(directory.Id, job.Id,
                                    StudioUserText.Stage(message), 0, 0, 0, 0)), token);
                            document.Validate();
                        }
                        // Each prepared document goes to 结果/<job id>/视频混剪项目.vwbproject, and the
                        // job becomes 待检查.
                        var jobFolder = Path.Combine(folder, "结果", job.Id.ToString("N"));
                        Directory.CreateDirectory(jobFolder);
                        job.ProjectFile = Path.Combine(jobFolder, "视频混剪项目.vwbproject");
                        await JsonStore.SaveAsync(job.ProjectFile, document, token);
                        job.State = "待检查";
                        job.Error = "";
                        await session.SaveAsync(folder, token);
                        Report(session, job, "方案已准备 · " + job.Name, 1, progress);
                    }
                    catch (OperationCanceledException)
                    {
                        // The pause is saved with CancellationToken.None so it is stored even
                        // though the token has already fired, and the cancellation is then
                        // rethrown.
                        job.State = "已暂停";
                        await session.SaveAsync(folder, CancellationToken.None);
                        throw;
                    }
                    catch (Exception exception)
                    {
                        // Other failures mark only this job, and the loop continues with the next
                        // copy.
                        job.State = "未完成";
                        job.Error = StudioUserText.Reason(exception);
                        await session.SaveAsync(folder, CancellationToken.None);
                        Report(session, job, "方案未完成 · " + job.Error, 0, progress);
                    }
                }
            }
        }
        // The final save and summary report cover every job tagged with this batch.
        await session.SaveAsync(folder, token);
        // This step only prepares inspectable documents. No video/draft or expensive audio
        // transcoders run here; those start only from explicit Output actions.
        Report(session, null, "方案已准备，请逐项检查后输出", 1, progress);
        return session;
    }, token);

    /// <summary>
    /// Translates directory settings into the SmartMix options used for voice preparation and
    /// layout. Speech is copied through a JSON round trip, so changes the voice pipeline makes to
    /// it do not reach the directory settings.
    /// </summary>
    internal static SmartMixOptions VoiceOptions(VideoMixSettings settings) => new()
    {
        AudioMode = settings.Mode == "音频",
        RandomVoices = settings.RandomVoices,
        Speech = JsonSerializer.Deserialize<DubbingOptions>(
            JsonSerializer.Serialize(settings.Speech, JsonStore.Options), JsonStore.Options)!,
        Captions = settings.Captions.Clone(),
        Ratio = settings.Ratio,
        Fill = settings.Fill,
        OriginalVolume = settings.OriginalVolume,
        VoiceVolume = settings.VoiceVolume,
        MusicVolume = settings.MusicVolume,
        Music = settings.Music?.Path ?? "",
        MusicInfo = settings.Music,
        Output = settings.OutputFolder
    };
    /// <summary>
    /// Deep copy by JSON round trip; a null result throws instead of being returned.
    /// </summary>
    private static SmartMixNarration CloneNarration(SmartMixNarration narration)
        => JsonSerializer.Deserialize<SmartMixNarration>(JsonSerializer.Serialize(narration, JsonStore.Options), JsonStore.Options) ??
            throw new IOException("声音记录复制失败。");
    /// <summary>
    /// Builds the composition document for one job. With a narration, the SmartMix layout builds it
    /// from the picks. Without one, it builds a visual track from the picks, plus optional provided
    /// subtitles and a music track cut to the job length. Both paths then set subtitle visibility,
    /// apply the directory's visual effects to every visual clip and set fixed export defaults
    /// before validating.
    /// </summary>
    internal static async Task<CompositionDocument> BuildAsync(
        VideoMixJob job,
        string folder,
        CancellationToken token)
    {
        var settings = job.EffectiveSettings;
        CompositionDocument document;
        // Each pick becomes a planned piece named by its index, keeping its source range and
        // timeline position, and the document is laid out with the job's length and the narration.
        if (job.Narration is not null)
        {
            // For a narration whose source is not plain audio, a folder named by its fingerprint
            // is created under 声音 before the SmartMix build.
            if (job.Narration.Info?.Kind != MediaKind.Audio)
                Directory.CreateDirectory(Path.Combine(folder, "声音", job.Narration.Fingerprint));
            // Reuse the exact smart-mix layout. Its original voice/text/cues are designated
            // as the owning 声音任务 artifact; this distribution consumes that copied audio.
            document = await SmartMixProduction.BuildAsync(new SmartMixVisualPlan(
                job.Picks.Select((pick, index) => new SmartMixPlannedPiece(index.ToString(CultureInfo.InvariantCulture), pick.Source,
                    pick.Start, pick.End, pick.At, 0, null, false)).ToArray(),
                [], job.Seconds, []), job.Narration, VoiceOptions(settings), folder, token);
        }
        else
        {
            // Without narration the project has one visual track whose clips are muted when
            // OriginalVolume is 0.
            var project = new CompositionProject
            {
                Engaged = true,
                Tracks = new List<CompositionTrack>
                {
                    new()
                    {
                        Name = "规则组合画面",
                        Volume = settings.OriginalVolume,
                        Clips = job.Picks.Select(pick => new CompositionClip(Guid.NewGuid(), pick.Source.Path, pick.Source,
                            pick.At, pick.Start, pick.End, settings.OriginalVolume == 0)).ToList()
                    }
                },
                Captions = settings.Captions.Clone()
            };
            // Provided cues are checked against the job length and copied in; every other subtitle
            // mode starts with no cues.
            if (settings.SubtitleMode == "提供字幕")
            {
                ValidateCues(settings.ProvidedCues, job.Seconds);
                project.Captions.Cues = settings.ProvidedCues.Select(cue => cue.Clone()).ToList();
            }
            else project.Captions.Cues = [];
            if (settings.Music is not null)
            {
                await CheckSourceAsync(settings.Music, token);
                Directory.CreateDirectory(folder);
                // Music is resampled to 48 kHz into a WAV cached by the music info and the job
                // length, so jobs of the same length share one file and a different length makes a
                // new one.
                var music = Path.Combine(folder, "音乐_" + Key(new { settings.Music, Length = job.Seconds })[..20] + ".wav");
                if (!File.Exists(music))
                    await DubbingProduction.FilterAsync(settings.Music.Path, music, "aresample=48000", token, job.Seconds, true);
                // The music clip lasts the shorter of the job length and the resampled file.
                var probed = await new Transcoder().ProbeAsync(music, token);
                project.Tracks.Add(new CompositionTrack
                {
                    Name = "背景音乐",
                    AudioOnly = true,
                    AudioRole = "background",
                    Volume = settings.MusicVolume,
                    Clips = new List<CompositionClip>
                    {
                        new(Guid.NewGuid(), music, probed, 0, 0, Math.Min(job.Seconds, probed.Duration), false)
                    }
                });
            }
            // Wraps the project into a document for the directory's aspect ratio setting.
            document = StudioStorage.Document(project, settings.Ratio);
        }
        // Subtitles show only when the mode is not 关闭 and the caption style itself is visible.
        document.Project.Captions.Visible = settings.SubtitleMode != "关闭" && settings.Captions.Visible;
        // The canvas aspect comes from the ratio setting, with the first pick's display aspect
        // used to resolve it, so a job needs at least one pick.
        var aspect = CanvasRatios.Aspect(settings.Ratio, job.Picks[0].Source.DisplayAspect);
        foreach (var track in document.Project.Tracks.Where(track => !track.AudioOnly))
        {
            track.Clips = track.Clips.Select(clip =>
            {
                // With effects off, clips are left exactly as built.
                var visual = settings.VisualEffects;
                if (!visual.Enabled)
                    return clip;
                var original = visual.Frame;
                // Crop and scale are kept from the manual frame; only the fit to the cell is recomputed.
                var frame = CanvasFit.Apply(original, clip.Info.DisplayAspect, aspect, settings.Fill) with { Scale = original.Scale };
                // Curve duration and offset are zeroed; for example, a 0.9 s clip with 0.5 s fades
                // gets 0.3 s fades.
                var animation = visual.Animation with
                {
                    // Fades are limited to a third of the clip so short clips keep both entry and exit.
                    FadeIn = Math.Min(visual.Animation.FadeIn, clip.Duration / 3),
                    FadeOut = Math.Min(visual.Animation.FadeOut, clip.Duration / 3),
                    CurveDuration = 0,
                    Offset = 0
                };
                // Every visual clip takes the same color and motion from the visual effects.
                return clip with { Frame = frame, Color = visual.Color, Animation = animation, Motion = visual.Motion };
            }).ToList();
        }
        // Output defaults are part of every prepared document, making resumed/export-only jobs
        // deterministic even if their original input metadata was only the durable project file.
        document.ExportOptions = new TranscodeOptions
        {
            AspectRatio = settings.Ratio,
            ShortSide = 1080,
            FrameRate = "30",
            BitrateMbps = 8,
            Output = settings.OutputFolder
        };
        // Validate runs on the finished document before it is returned for saving or rendering.
        document.Validate();
        return document;
    }

    /// <summary>
    /// Brings an existing project's voice clips up to date with a verified narration whose file
    /// metadata changed, while keeping every other edit. Only voice-role clips pointing at the
    /// narration path are touched, and only when the new info equals the old one apart from
    /// ModifiedTicks.
    /// </summary>
    internal static async Task RefreshVoiceAsync(
        VideoMixJob job,
        SmartMixNarration narration,
        string folder,
        CancellationToken token)
    {
        // Unsaved pick edits are retained. Only the originally designated voice clips are
        // replaced; original voice may be intentionally muted but is never removed or trimmed.
        var document = await StudioStorage.ReadAsync<CompositionDocument>(job.ProjectFile, () => throw new IOException("已保存工程缺失。"));
        document.Validate();
        var info = narration.Info;
        // When the narration is not plain audio, its sound is extracted once to 原声音频.wav at 48 kHz
        // in the voice folder under its fingerprint, and that file's info is what the voice clips
        // are compared with.
        if (info.Kind != MediaKind.Audio)
        {
            var temporary = Path.Combine(VoiceFolder(folder, job.DirectoryId), "声音", narration.Fingerprint);
            Directory.CreateDirectory(temporary);
            var audio = Path.Combine(temporary, "原声音频.wav");
            if (!File.Exists(audio))
                await DubbingProduction.FilterAsync(info.Path, audio, "aresample=48000", token, null, false);
            info = await new Transcoder().ProbeAsync(audio, token);
        }
        var changed = false;
        foreach (var track in document.Project.Tracks.Where(track => track.AudioRole == "voice"))
            for (var index = 0; index < track.Clips.Count; index++)
            {
                var clip = track.Clips[index];
                // A clip needs updating when its path matches ignoring case and its recorded info
                // differs.
                if (clip.Source.Equals(info.Path, StringComparison.OrdinalIgnoreCase) && clip.Info != info)
                {
                    // A difference in anything other than ModifiedTicks means different audio, so
                    // the step fails and the project file is left unchanged.
                    if (info with { ModifiedTicks = clip.Info.ModifiedTicks } != clip.Info)
                        throw new IOException("恢复后的声音与已有工程不一致，镜头与校对字幕保留，请先检查声音。");
                    track.Clips[index] = clip with { Info = info };
                    changed = true;
                }
            }
        if (changed)
        {
            // Library entries for the same path are updated too, and the document is saved only
            // when a clip changed.
            document.Library = document.Library.Select(source => source.Path == info.Path ? info : source).ToList();
            document.Validate();
            await JsonStore.SaveAsync(job.ProjectFile, document, token);
        }
        // The job takes the new narration even when nothing in the project changed.
        job.Narration = narration;
    }

    /// <summary>
    /// Sends progress with completed, failed and total counts over the jobs of the current batch,
    /// with the fraction clamped to 0..1.
    /// </summary>
    private static void Report(VideoMixSession session, VideoMixJob? job, string stage, double fraction,
        Action<VideoMixProgress> progress)
    {
        var current = session.Jobs.Where(item => item.Batch == session.Batch).ToArray();
        progress(new VideoMixProgress(job?.DirectoryId, job?.Id, stage, Math.Clamp(fraction, 0, 1),
            current.Count(item => item.State == "已完成"), current.Count(item => item.State == "未完成"), current.Length));
    }

    // No-UI tests and asynchronous callers may be briefly stale. Stop before a missing
    // document, identity or source configuration can crash a worker or create partial output.
    internal static void ValidatePrepared(VideoMixSession session)
    {
        // Rejects a session whose options are invalid, whose batch was never prepared, or whose
        // options changed since preparation, compared by fingerprint.
        session.Options.Validate(true);
        // PreparedFingerprint distinguishes a valid zero-ready prepare (including duplicate
        // materials sharing every requested first pick), so empty jobs alone are ambiguous.
        if (string.IsNullOrEmpty(session.Batch) || session.PreparedFingerprint != session.Batch ||
            session.Options.Fingerprint() != session.PreparedFingerprint)
            throw new IOException("方案或输入已改变，请先重新检查并准备；之前的工程和成品已保留。");
        // A matching batch must also own at least one job.
        if (!session.Jobs.Any(job => job.Batch == session.Batch))
            throw new IOException("没有已准备的结果，请先检查目录和制作方案。");
    }
    private static void RequireCurrent(VideoMixSession session, VideoMixJob job)
    {
        ValidatePrepared(session);
        // The job must belong to the current batch and be present in the session, either as the
        // same object or by id with the same batch.
        if (job.Batch != session.Batch || !session.Jobs.Any(item => ReferenceEquals(item, job) || item.Id == job.Id && item.Batch == job.Batch))
            throw new IOException("这是之前方案的结果，请选择本轮结果，或从任务中心恢复原方案。");
    }

    /// <summary>
    /// Loads a job's saved project after checking that the job belongs to the current batch, and
    /// enforces the 2000-clip and two-hour limits. It then re-probes the audio-mode narration, the
    /// music and every distinct clip source, so a changed file fails before rendering or export.
    /// </summary>
    private static async Task<CompositionDocument> ReadDocumentCoreAsync(
        VideoMixSession session,
        VideoMixJob job,
        CancellationToken token)
    {
        RequireCurrent(session, job);
        token.ThrowIfCancellationRequested();
        if (job.ProjectFile.Length == 0 || !File.Exists(job.ProjectFile))
            throw new IOException("这个结果尚未准备完整工程，请先继续准备；已成功声音保留。");
        var document = await StudioStorage.ReadAsync<CompositionDocument>(job.ProjectFile, () => throw new IOException("这个结果的工程文件缺失，请继续准备或恢复原文件。"));
        document.Validate();
        // The duration is rounded up to whole 30 fps frames before the two-hour comparison.
        if (document.Project.Clips.Count() > 2000 || Math.Ceiling(document.Project.Duration * 30) / 30 > 7200)
            throw new IOException("这个工程超过本次制作范围，请拆分后继续。");
        if (job.EffectiveSettings.Mode == "音频" && job.Narration?.Info is not null)
            await CheckSourceAsync(job.Narration.Info, token);
        if (job.EffectiveSettings.Music is not null)
            await CheckSourceAsync(job.EffectiveSettings.Music, token);
        foreach (var source in document.Project.Clips.Select(clip => clip.Info)
            .DistinctBy(info => info.Path, StringComparer.OrdinalIgnoreCase))
            await CheckSourceAsync(source, token);
        return document;
    }

    /// <summary>
    /// Worker-thread wrapper that does not take the folder lock.
    /// </summary>
    internal static Task<CompositionDocument> ReadResultAsync(VideoMixSession session, VideoMixJob job, CancellationToken token = default)
        => Task.Run(() => ReadDocumentCoreAsync(session, job, token), token);

    /// <summary>
    /// Output size comes from the canvas aspect and a short side of 1080 by default, or
    /// previewSide, which must be 64 to 2160. The long side is made even; for example, 16:9 at 1080
    /// gives 1920 by 1080, and 9:16 gives 1080 by 1920.
    /// </summary>
    private static TranscodePlan OutputPlan(CompositionDocument document, int previewSide)
    {
        // The first clip of the first visual track resolves the aspect, so a document without
        // visual clips throws here.
        var source = document.Project.Tracks.First(track => !track.AudioOnly).Clips.First().Info;
        // Halves the value, rounds and doubles it, never going below 2. Math.Round uses banker's
        // rounding, so both 1079 and 1081 give 1080.
        int Even(double value) => Math.Max(2, (int)Math.Round(value / 2) * 2);
        var aspect = CanvasRatios.Aspect(document.AspectRatio, source.DisplayAspect);
        var side = previewSide > 0 ? previewSide : 1080;
        if (side is < 64 or > 2160) throw new ArgumentException("预览尺寸无效。");
        return new TranscodePlan(aspect >= 1 ? Even(side * aspect) : side,
            aspect >= 1 ? side : Even(side / aspect), "30", 8, 2);
    }

    /// <summary>
    /// Makes a file-name-safe label. Invalid file name characters and control characters become
    /// underscores, and leading and trailing spaces and dots are trimmed. An empty result falls
    /// back to 视频混剪, and the rest is cut to 55 characters.
    /// </summary>
    internal static string SafeName(string value)
    {
        var text = new string(value.Select(character =>
            Path.GetInvalidFileNameChars().Contains(character) || char.IsControl(character) ? '_' : character).ToArray()).Trim(' ', '.');
        return (text.Length == 0 ? "视频混剪" : text[..Math.Min(55, text.Length)]);
    }

    // After explicit export, source metadata observes its own new edit. Preview/export drift
    // checks that confirmed content, while a new first export gets a fresh content identity.
    internal static CompositionDocument ContentDocument(CompositionDocument document)
    {
        // Every library entry and clip info gets ModifiedTicks 0 on a clone, so a file whose
        // timestamp changed while its other info matches yields the same fingerprint.
        var clone = document.Clone();
        clone.Library = clone.Library.Select(info => info with { ModifiedTicks = 0 }).ToList();
        foreach (var track in clone.Project.Tracks)
            track.Clips = track.Clips.Select(clip => clip with { Info = clip.Info with { ModifiedTicks = 0 } }).ToList();
        return clone;
    }
    /// <summary>
    /// Output file names include this, so a changed document or output size leads to a new file
    /// instead of reusing an old one.
    /// </summary>
    private static string OutputFingerprint(CompositionDocument document, TranscodePlan plan)
        => Key(new { Document = ContentDocument(document), Plan = plan });

    /// <summary>
    /// Renders and exports every job of the current batch one after another under the folder lock.
    /// Each job records its own outcome, so one failed job does not stop the rest, while
    /// cancellation stops the loop.
    /// </summary>
    internal static Task RunAsync(VideoMixSession session, string folder, Action<VideoMixProgress> progress,
        CancellationToken token, int previewSide = 0) => Task.Run(async () =>
    {
        ValidatePrepared(session);
        await using var lease = Lease(folder);
        var jobs = session.Jobs.Where(job => job.Batch == session.Batch).ToArray();
        for (var index = 0; index < jobs.Length; index++)
        {
            var job = jobs[index];
            token.ThrowIfCancellationRequested();
            // Reading goes through ReadDocumentCoreAsync for the batch checks and source
            // re-probes, and saving writes the whole session.
            await RunJobAsync(job, previewSide, cancel => ReadDocumentCoreAsync(session, job, cancel),
                cancel => session.SaveAsync(folder, cancel), (stage, fraction) => Report(session, job, stage, fraction, progress), token);
        }
        await session.SaveAsync(folder, token);
        Report(session, null, "本轮处理结束，请查看各项结果", 1, progress);
    }, token);

    /// <summary>
    /// Writes one result of the current batch: its video and/or draft as its output mode asks, then
    /// records the outcome on the job. Video mix and category mix both run their results this way.
    /// </summary>
    internal static async Task RunJobAsync(VideoMixJob job, int previewSide, Func<CancellationToken, Task<CompositionDocument>> read,
        Func<CancellationToken, Task> save, Action<string, double> report, CancellationToken token)
    {
        try
        {
            var document = await read(token);
            var settings = job.EffectiveSettings;
            if (settings.OutputMode is "视频" or "同时两种")
            {
                var plan = OutputPlan(document, previewSide);
                var fingerprint = OutputFingerprint(document, plan);
                // The video lands at <safe name>_<first 10 of job id>_<first 12 of
                // fingerprint>.mp4, and an existing file with that name is verified instead of
                // rendered again.
                var target = Path.Combine(settings.OutputFolder,
                    $"{SafeName(job.Name)}_{job.Id.ToString("N")[..10]}_{fingerprint[..12]}.mp4");
                Directory.CreateDirectory(settings.OutputFolder);
                // The job is saved as 正在生成 before rendering, so an interruption shows which output
                // was in progress.
                if (!File.Exists(target))
                {
                    job.VideoState = "正在生成";
                    job.State = "正在生成";
                    job.Error = "";
                    await save(token);
                    report("生成成片 · " + job.Name, 0);
                    await CompositionRenderer.RenderAsync(document.Project, plan, target,
                        (stage, fraction) => report(StudioUserText.Stage(stage), fraction), token);
                }
                var info = await new Transcoder().ProbeAsync(target, token);
                // The file must be a video with audio, have the planned size, and last the
                // document length rounded up to whole frames within 0.15 s; for example, 12.01 s
                // at 30 fps expects 361 frames, about 12.033 s.
                if (info.Kind != MediaKind.Video || info.AudioTracks < 1 || info.Width != plan.Width || info.Height != plan.Height ||
                    Math.Abs(info.Duration - Math.Ceiling(document.Project.Duration * plan.Fps) / plan.Fps) > .15)
                    throw new IOException("已有成片不完整，请恢复原成片或选择新方案；原文件保留。");
                var hash = await Transcoder.Md5Async(target, token);
                // When the job already recorded this same file with a hash, a different hash now
                // means the file was changed after output.
                if (job.Video.Equals(target, StringComparison.OrdinalIgnoreCase) && job.OutputHash.Length > 0 && job.OutputHash != hash)
                    throw new IOException("已有成片被修改，请核对后重新导入；不会覆盖已有文件。");
                job.Video = target;
                job.OutputInfo = info;
                job.OutputHash = hash;
                job.VideoState = "已完成";
                await save(token);
            }
            // Draft export follows the video when the mode asks for both, and the job becomes 已完成
            // only after every requested output is done.
            if (settings.OutputMode is "草稿" or "同时两种")
                await ExportDraftCoreAsync(job, document, save, report, token);
            job.State = "已完成";
            job.Error = "";
            await save(token);
            report("结果已完成 · " + job.Name, 1);
        }
        catch (OperationCanceledException)
        {
            // On cancel, in-progress outputs become 已暂停. The job counts as 已完成 only if each
            // requested output was already finished and its file or folder still exists.
            if (job.VideoState == "正在生成") job.VideoState = "已暂停";
            if (job.DraftState == "正在生成") job.DraftState = "已暂停";
            var wantsVideo = job.EffectiveSettings.OutputMode != "草稿";
            var wantsDraft = job.EffectiveSettings.OutputMode != "视频";
            // A previously ready selected output remains ready while another selected output is paused.
            var videoDone = job.VideoState == "已完成" && File.Exists(job.Video);
            var draftDone = job.DraftState == "已完成" && Directory.Exists(job.Draft);
            job.State = (!wantsVideo || videoDone) && (!wantsDraft || draftDone) ? "已完成" : "已暂停";
            await save(CancellationToken.None);
            throw;
        }
        catch (Exception exception)
        {
            // Other errors mark the job 未完成 and are not rethrown, so RunAsync moves on to the next
            // job.
            job.State = "未完成";
            job.Error = StudioUserText.Reason(exception);
            if (job.VideoState == "正在生成") job.VideoState = "未完成";
            if (job.DraftState == "正在生成") { job.DraftState = "未完成"; job.DraftError = job.Error; }
            await save(CancellationToken.None);
            report("此项未完成 · " + job.Error, 0);
        }
    }

    /// <summary>
    /// Writes the draft into a folder named by the safe job name, the first 10 characters of the
    /// job id and the first 12 of the content fingerprint, under DraftFolder or under 剪映草稿 inside
    /// the output folder. An existing folder is accepted only if it holds draft_content.json and
    /// draft_meta_info.json. Otherwise a new export runs, and its warnings are merged into the job
    /// without duplicates.
    /// </summary>
    private static async Task<string> ExportDraftCoreAsync(
        VideoMixJob job,
        CompositionDocument document,
        Func<CancellationToken, Task> save,
        Action<string, double> report,
        CancellationToken token)
    {
        // Built from ContentDocument, so timestamp-only changes reuse the same draft folder.
        var fingerprint = Key(ContentDocument(document));
        // Default drafts live beside selected exports.
        var baseFolder = string.IsNullOrWhiteSpace(job.EffectiveSettings.DraftFolder)
            ? Path.Combine(job.EffectiveSettings.OutputFolder, "剪映草稿")
            : job.EffectiveSettings.DraftFolder;
        var target = Path.Combine(baseFolder,
            $"{SafeName(job.Name)}_{job.Id.ToString("N")[..10]}_{fingerprint[..12]}");
        if (Directory.Exists(target))
        {
            if (!File.Exists(Path.Combine(target, "draft_content.json")) || !File.Exists(Path.Combine(target, "draft_meta_info.json")))
                throw new IOException("已有草稿记录不完整，请选择新的草稿位置；原文件保留。");
        }
        else
        {
            // The state is saved as 正在生成 before export, so an interruption remains visible.
            job.DraftState = "正在生成";
            job.DraftError = "";
            await save(token);
            var result = await JianyingDraft.ExportAsync(document, target, new JianyingDraftOptions { Name = SafeName(job.Name) },
                (stage, fraction) => report(StudioUserText.Stage(stage), fraction ?? 0), token);
            job.Warnings = job.Warnings.Concat(result.Warnings).Distinct().ToList();
        }
        job.Draft = target;
        job.DraftState = "已完成";
        await save(token);
        return target;
    }

    /// <summary>
    /// Exports one job's draft under the folder lock, reading the document through the batch checks
    /// first.
    /// </summary>
    internal static Task<string> ExportDraftAsync(VideoMixSession session, VideoMixJob job, string folder,
        Action<VideoMixProgress> progress, CancellationToken token) => Task.Run(async () =>
    {
        await using var lease = Lease(folder);
        var document = await ReadDocumentCoreAsync(session, job, token);
        return await ExportDraftJobAsync(job, document, cancel => session.SaveAsync(folder, cancel),
            (stage, fraction) => Report(session, job, stage, fraction, progress), token);
    }, token);

    /// <summary>
    /// Exports the job's draft on its own and records the outcome on the job; video mix and
    /// category mix both export drafts this way.
    /// </summary>
    internal static async Task<string> ExportDraftJobAsync(VideoMixJob job, CompositionDocument document,
        Func<CancellationToken, Task> save, Action<string, double> report, CancellationToken token)
    {
        try
        {
            var result = await ExportDraftCoreAsync(job, document, save, report, token);
            // The job becomes 已完成 only in draft-only mode, or in both-outputs mode when the video
            // is already done; any other job keeps its state.
            if (job.EffectiveSettings.OutputMode == "草稿" || job.EffectiveSettings.OutputMode == "同时两种" && job.VideoState == "已完成")
                job.State = "已完成";
            await save(token);
            return result;
        }
        catch (OperationCanceledException)
        {
            if (job.DraftState == "正在生成") job.DraftState = "已暂停";
            await save(CancellationToken.None);
            throw;
        }
        catch (Exception exception)
        {
            // Unlike RunJobAsync, this records the failure on the draft state and then rethrows it
            // to the caller.
            job.DraftState = "未完成";
            job.DraftError = StudioUserText.Reason(exception);
            await save(CancellationToken.None);
            throw;
        }
    }

    /// <summary>
    /// Renders a short preview of a document range at a 360 short side into 方案预览, cached by a key
    /// of the document, start and length, so repeating the same request reuses the file.
    /// </summary>
    internal static async Task<string> PreviewCoreAsync(CompositionDocument document, string folder, double at, double seconds,
        Action<string, double> progress, CancellationToken token)
    {
        // The start must lie inside the document and the length must be at least 0.034 s. The
        // length is then cut to what remains; for example, a start of 58 s in a 60 s document with
        // 10 s requested renders 2 s.
        if (!double.IsFinite(at) || !double.IsFinite(seconds) || at < 0 || seconds < .034 || at >= document.Project.Duration)
            throw new ArgumentException("请选择结果范围内的预览起点和时长。");
        seconds = Math.Min(seconds, document.Project.Duration - at);
        var target = Path.Combine(folder, "方案预览", Key(new { Document = document, At = at, Seconds = seconds })[..24] + ".mp4");
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        if (!File.Exists(target))
            await CompositionRenderer.RenderAsync(document.Project, OutputPlan(document, 360), target, progress, token,
                true, at, seconds);
        return target;
    }

    /// <summary>
    /// Previews one source of a directory after validating its settings without requiring sources;
    /// the source must be one of the directory's recorded sources.
    /// </summary>
    internal static Task<string> PreviewSourceAsync(VideoMixDirectory directory, VideoInfo source,
        string folder, double at, double seconds, Action<VideoMixProgress> progress, CancellationToken token) => Task.Run(async () =>
    {
        directory.Settings.Validate(false);
        if (!directory.Sources.Contains(source)) throw new IOException("请先从当前目录选择素材。");
        return await PreviewSourceCoreAsync(directory.Id, directory.Settings, source, folder, at, seconds,
            (stage, fraction) => progress(new VideoMixProgress(directory.Id, null,
                StudioUserText.Stage(stage), fraction, 0, 0, 0)), token);
    }, token);

    /// <summary>
    /// Renders a stretch of one source as a one-pick job outside the session, with subtitles off;
    /// video mix and category mix preview their sources this way.
    /// </summary>
    internal static async Task<string> PreviewSourceCoreAsync(Guid directoryId, VideoMixSettings settings, VideoInfo source,
        string folder, double at, double seconds, Action<string, double> progress, CancellationToken token)
    {
        // The source is re-probed first, so the preview matches what was added.
        await CheckSourceAsync(source, token);
        if (!double.IsFinite(at) || at < 0 || at >= source.Duration || !double.IsFinite(seconds) || seconds < .034)
            throw new ArgumentException("请选择素材范围内的预览时长。");
        // The one-pick job has no narration and a placeholder identity, so BuildAsync takes the
        // plain path and adds music when set. Its length is whatever remains of the source after
        // the start, up to the requested seconds.
        var job = new VideoMixJob
        {
            DirectoryId = directoryId,
            EffectiveSettings = settings.Clone(),
            Seconds = Math.Min(seconds, source.Duration - at),
            Picks = [new VideoMixPick(source, "preview", at, Math.Min(source.Duration, at + seconds), 0)]
        };
        // Subtitles are turned off on the settings copy, which hides captions and skips the
        // provided-cue check against this short job.
        job.EffectiveSettings.SubtitleMode = "关闭";
        // Music for previews is cached under 预览声音 instead of the voice folder.
        var document = await BuildAsync(job, Path.Combine(folder, "预览声音"), token);
        return await PreviewCoreAsync(document, folder, 0, job.Seconds, progress, token);
    }
    /// <summary>
    /// Previews a prepared job under the folder lock, after the batch and source checks.
    /// </summary>
    internal static Task<string> PreviewJobAsync(VideoMixSession session, VideoMixJob job, string folder,
        double at, double seconds, Action<VideoMixProgress> progress, CancellationToken token) => Task.Run(async () =>
    {
        await using var lease = Lease(folder);
        var document = await ReadDocumentCoreAsync(session, job, token);
        return await PreviewCoreAsync(document, folder, at, seconds,
            (stage, fraction) => Report(session, job, StudioUserText.Stage(stage), fraction, progress), token);
    }, token);

    /// <summary>
    /// Saves a reviewed document for a job after several checks: the same total length within 0.05
    /// s, unchanged voice clips, sources unchanged since added, every visual clip traceable to a
    /// known identity and, without repeats, no material reused within the job or by other jobs of
    /// the same directory recipe. The project file is overwritten and outputs reset only if the
    /// content key changed.
    /// </summary>
    internal static Task SaveReviewAsync(VideoMixSession session, VideoMixJob job, CompositionDocument document,
        string folder, CancellationToken token) => Task.Run(async () =>
    {
        await using var lease = Lease(folder);
        RequireCurrent(session, job);
        // The checks and the save use a clone of the caller's document.
        var replacement = document.Clone();
        replacement.Validate();
        // Review can change pick selection and subtitles, never truncate the complete finished estimate.
        if (Math.Abs(replacement.Project.Duration - job.Seconds) > .05)
            throw new IOException("检查修改不能截去完整结果，请保持原成片时长。");
        if (job.Narration is not null)
        {
            // The voice clips of the saved document are compared position by position with the
            // edited ones.
            var edited = (await ReadDocumentCoreAsync(session, job, token)).Project.Tracks
                .Where(track => track.AudioRole == "voice").SelectMany(track => track.Clips).ToArray();
            var original = replacement.Project.Tracks.Where(track => track.AudioRole == "voice")
                .SelectMany(track => track.Clips).ToArray();
            // Voice clips must keep identical timing and source, not only the same count.
            if (original.Length != edited.Length || original.Where((clip, index) => clip.Source != edited[index].Source ||
                clip.Start != edited[index].Start || clip.End != edited[index].End || clip.At != edited[index].At).Any())
                throw new IOException("检查修改须保留完整文案或原声音，不能移除或截去声音。");
        }
        foreach (var source in replacement.Project.Clips.Select(clip => clip.Info).DistinctBy(info => info.Path, StringComparer.OrdinalIgnoreCase))
            await CheckSourceAsync(source, token);
        var picks = new List<VideoMixPick>();
        foreach (var clip in replacement.Project.Tracks.Where(track => !track.AudioOnly).SelectMany(track => track.Clips))
        {
            // Identities are looked up by full info equality, so a clip whose source info no
            // longer matches the recorded one is rejected.
            var identity = session.Identities.FirstOrDefault(item => item.Info == clip.Info) ??
                throw new IOException("检查画面须来自本任务的已添加素材，请先添加素材并重新准备。");
            picks.Add(new VideoMixPick(clip.Info, identity.Identity, clip.Start, clip.End, clip.At));
        }
        if (!job.EffectiveSettings.AllowRepeat)
        {
            // Other jobs with the same directory and recipe count as used, whatever batch they
            // belong to.
            var priorPicks = session.Jobs.Where(item => item.Id != job.Id && item.DirectoryId == job.DirectoryId &&
                item.DirectoryFingerprint == job.DirectoryFingerprint)
                .SelectMany(item => item.Picks).Select(pick => pick.Identity);
            var used = priorPicks.ToHashSet(StringComparer.Ordinal);
            if (picks.Select(pick => pick.Identity).Distinct().Count() != picks.Count || picks.Any(pick => used.Contains(pick.Identity)))
                throw new IOException("当前目录本轮禁止重复素材，这次修改会重复使用已选视频，请换用未使用素材。");
        }
        // Only replace generated outputs when the document actually changed.
        var current = await ReadDocumentCoreAsync(session, job, token);
        // Comparing content keys avoids resetting finished outputs when the review changed
        // nothing. After a change, the job returns to 待检查, both outputs return to 待生成, and the new
        // picks become the job's consumption.
        if (Key(current) != Key(replacement))
        {
            await JsonStore.SaveAsync(job.ProjectFile, replacement, token);
            job.Picks = picks;
            job.State = "待检查";
            job.VideoState = "待生成";
            job.DraftState = "待生成";
            job.Error = "";
            job.DraftError = "";
            await session.SaveAsync(folder, token);
        }
    }, token);

    /// <summary>
    /// Lists, per directory input, how many voice pieces are 提交未确认 with no file on disk, reading
    /// each directory's voice session without taking the folder lock.
    /// </summary>
    internal static Task<IReadOnlyList<VideoMixSubmission>> PendingSubmissionsAsync(
        VideoMixSession session,
        string folder,
        CancellationToken token) => Task.Run<IReadOnlyList<VideoMixSubmission>>(async () =>
    {
        var result = new List<VideoMixSubmission>();
        foreach (var directory in session.Options.Directories)
        {
            token.ThrowIfCancellationRequested();
            var voices = await SmartMixSession.LoadAsync(VoiceFolder(folder, directory.Id));
            foreach (var input in directory.Settings.Inputs)
            {
                var count = voices.Narrations.Where(narration => narration.InputId == input.Id)
                    .SelectMany(narration => narration.Pieces).Count(piece => piece.State == "提交未确认" && !File.Exists(piece.File));
                if (count > 0) result.Add(new VideoMixSubmission(directory.Id, input.Id, input.Name, count));
            }
        }
        return result;
    }, token);
    /// <summary>
    /// Under the folder lock, turns this input's 提交未确认 pieces that have no file back into 未生成 and
    /// saves the voice session. Single throws if the directory id is not in the session options.
    /// </summary>
    internal static Task ResumeUnconfirmedAsync(VideoMixSession session, Guid directoryId, Guid inputId,
        string folder, CancellationToken token) => Task.Run(async () =>
    {
        await using var lease = Lease(folder);
        if (!session.Options.Directories.Single(item => item.Id == directoryId).Settings.Inputs.Any(input => input.Id == inputId))
            throw new IOException("请先选择需要核对的声音任务。");
        var voiceFolder = VoiceFolder(folder, directoryId);
        var voices = await SmartMixSession.LoadAsync(voiceFolder);
        foreach (var piece in voices.Narrations.Where(narration => narration.InputId == inputId)
            .SelectMany(narration => narration.Pieces).Where(piece => piece.State == "提交未确认" && !File.Exists(piece.File)))
            piece.State = "未生成";
        await voices.SaveAsync(voiceFolder, token);
    }, token);
}

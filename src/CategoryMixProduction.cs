using System.IO;
using System.Text.Json;

namespace VideoWorkbench;

/// <summary>
/// Category mix: every result takes the required shots of each category in the saved order. The
/// voice, layout, output and draft steps are the same as the video mix, whose building blocks are
/// reused; only the draw across categories is specific here.
/// </summary>
internal static class CategoryMixProduction
{
    /// <summary>
    /// Two values share a key exactly when they serialize to the same JSON under the shared
    /// options, so property order and names are part of the key.
    /// </summary>
    private static string Key(object value)
        => DubbingProject.Hash(JsonSerializer.Serialize(value, JsonStore.Options));
    /// <summary>
    /// The recipe covers the batch id, every category in order with its seed, sources and rule, and
    /// the global settings, so a saved job is reused only for the same draw.
    /// </summary>
    private static string RecipeKey(CategoryMixOptions options)
        => Key(new
        {
            options.Id,
            Categories = options.Categories.Select(category => new { category.Id, category.Seed, category.Sources, category.Rule }),
            options.Settings
        });
    private static string VoiceFolder(string folder, CategoryMixOptions options)
        => VideoMixProduction.VoiceFolder(folder, options.Id);

    /// <summary>
    /// Holding this handle with FileShare.None is the per-folder lock: a second open, from this or
    /// another process, fails until the stream is disposed. Callers take it with await using so it
    /// is released on every exit path.
    /// </summary>
    private static FileStream Lease(string folder)
    {
        Directory.CreateDirectory(folder);
        try
        {
            // The lock file is left on disk; only the open handle blocks other users.
            return new FileStream(Path.Combine(folder, "分类混剪.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException exception)
        {
            throw new IOException("这份分类混剪任务正在处理，请先暂停原任务。", exception);
        }
    }

    internal static Task<CategoryMixImportResult> ImportCategoriesAsync(
        IEnumerable<string> files,
        Action<CategoryMixProgress> progress,
        CancellationToken token) => Task.Run(async () =>
        {
            // Folders become categories in the selected order; loose files join a category named
            // after their folder. Probing and the per-folder and batch limits are the video mix's.
            var imported = await VideoMixProduction.ImportDirectoriesAsync(files,
                value => progress(new CategoryMixProgress(value.DirectoryId, null, value.Stage, value.Fraction, 0, 0, 0)), token);
            var categories = imported.Directories.Select(directory => new CategoryMixCategory
            {
                Id = directory.Id,
                Name = directory.Name,
                Path = directory.Path,
                Seed = directory.Seed,
                Sources = directory.Sources.ToList()
            }).ToList();
            return new CategoryMixImportResult(categories,
                imported.Issues.Select(issue => new CategoryMixIssue(issue.DirectoryId, issue.Source, issue.Reason, issue.Blocking)).ToList());
        }, token);

    /// <summary>
    /// A cloned configuration has no Sources (they are not serialized), so each empty category is
    /// rescanned from its folder before it is validated with requireSources.
    /// </summary>
    internal static async Task RescanAsync(IEnumerable<CategoryMixCategory> categories, Action<CategoryMixProgress> progress, CancellationToken token)
    {
        // Only categories with no sources and a known folder are scanned; categories without a
        // path are left for Validate to reject.
        foreach (var category in categories.Where(category => category.Sources.Count == 0 && category.Path.Length > 0))
        {
            token.ThrowIfCancellationRequested();
            if (!Directory.Exists(category.Path))
                throw new IOException("分类目录已不存在，请重新添加：" + category.Name);
            var scanned = await VideoMixProduction.ImportDirectoriesAsync([category.Path],
                value => progress(new CategoryMixProgress(category.Id, null, value.Stage, value.Fraction, 0, 0, 0)), token);
            // Everything the scan returns for this one path is merged into this category.
            category.Sources = scanned.Directories.SelectMany(directory => directory.Sources).ToList();
        }
    }

    /// <summary>A deep copy that keeps the scanned Sources of every category.</summary>
    private static CategoryMixOptions Copy(CategoryMixOptions options)
    {
        var copy = options.Clone();
        foreach (var category in copy.Categories)
            category.Sources = options.Categories.Single(item => item.Id == category.Id).Sources.ToList();
        return copy;
    }

    /// <summary>The video-mix form of the batch, for the shared identity and voice checks.</summary>
    private static VideoMixOptions Directories(CategoryMixOptions options) => new()
    {
        Directories = options.Categories.Select(category => new VideoMixDirectory
        {
            Id = category.Id, Path = category.Path, Name = category.Name, Seed = category.Seed,
            Sources = category.Sources, Settings = options.Settings
        }).ToList()
    };

    internal static void ValidatePrepared(CategoryMixSession session)
    {
        // Sources of a loaded session are not stored; the documents' own clips are checked when
        // they are read.
        session.Options.Validate(false);
        // All three must agree: a batch exists, it is the prepared one, and the options still
        // produce that fingerprint. Any change to the options after preparation blocks running.
        if (string.IsNullOrEmpty(session.Batch) || session.PreparedFingerprint != session.Batch ||
            session.Options.Fingerprint() != session.PreparedFingerprint)
            throw new IOException("方案或输入已改变，请先重新检查并准备；之前的工程和成品已保留。");
        if (!session.Jobs.Any(job => job.Batch == session.Batch))
            throw new IOException("没有已准备的结果，请先检查分类和制作方案。");
    }

    private static void RequireCurrent(CategoryMixSession session, CategoryMixJob job)
    {
        ValidatePrepared(session);
        // A job counts as current if it is the same object or has the same id and batch, so a
        // reloaded copy of the job is accepted.
        if (job.Batch != session.Batch || !session.Jobs.Any(item => ReferenceEquals(item, job) || item.Id == job.Id && item.Batch == job.Batch))
            throw new IOException("这是之前方案的结果，请选择本轮结果，或从任务中心恢复原方案。");
    }

    private static void Report(CategoryMixSession session, CategoryMixJob? job, string stage, double fraction,
        Action<CategoryMixProgress> progress)
    {
        // The done, failed and total counts cover only jobs of the current batch.
        var current = session.Jobs.Where(item => item.Batch == session.Batch).ToArray();
        progress(new CategoryMixProgress(null, job?.Id, stage, Math.Clamp(fraction, 0, 1),
            current.Count(item => item.State == "已完成"), current.Count(item => item.State == "未完成"), current.Length));
    }

    /// <summary>
    /// Shot lengths of one result in output order. Custom mode draws each length from the
    /// category's own range (null here); narration modes split the full voice evenly over every
    /// required shot, the last one taking the rounding rest, so the voice is never cut.
    /// </summary>
    private static double[]? ShotLengths(CategoryMixOptions options, double target)
    {
        if (options.Settings.Mode == "自定义") return null;
        var count = options.Categories.Sum(category => category.Rule.MaterialsPerVideo);
        // Example: 10 s of voice over 3 shots gives 3.333… s each, and the last becomes 10 -
        // 6.666… so the shots add up to exactly 10 s.
        var each = target / count;
        // .034 s is about one frame at 30 fps; shorter shots are refused.
        if (each < .034)
            throw new IOException($"完整声音约{target:0.##}秒，放不下全部分类的{count}个必要镜头，请减少各类使用数量或使用更长的声音。");
        var lengths = Enumerable.Repeat(each, count).ToArray();
        lengths[^1] = target - each * (count - 1);
        return lengths;
    }

    /// <summary>
    /// Draws one category's shots. The seed mixes the category seed, the copy and the input, so
    /// preparing the same recipe again repeats the same draw.
    /// </summary>
    private static List<CategoryMixPick> PlanCategory(CategoryMixCategory category, IReadOnlyList<VideoMixIdentity> pool,
        double[]? lengths, int offset, double at, int copy, Guid input, IReadOnlySet<string> used)
    {
        var rule = category.Rule;
        // Guid.Empty gives 0 for the input part, so custom-mode copies differ only by the copy
        // number times 7919.
        var random = new Random(category.Seed ^ (copy * 7919) ^ BitConverter.ToInt32(input.ToByteArray(), 0));
        // With repeats allowed, the used set is ignored and the whole pool is available.
        var available = pool.Where(identity => rule.AllowRepeat || !used.Contains(identity.Identity)).ToList();
        // Fisher–Yates shuffle driven by the seeded generator, so the order repeats for the same
        // seed.
        if (rule.Order == "随机")
            for (var i = available.Count - 1; i > 0; i--)
            {
                var j = random.Next(i + 1);
                (available[i], available[j]) = (available[j], available[i]);
            }
        var picks = new List<CategoryMixPick>();
        var cursor = 0;
        var wrapped = false;
        while (picks.Count < rule.MaterialsPerVideo)
        {
            // Lengths are indexed across all categories, so offset is the number of shots placed
            // by earlier categories.
            var wanted = lengths?[offset + picks.Count];
            // wrapped is cleared after every successful pick, so the order may restart many times,
            // but a full pass that fits nothing fails instead of looping.
            if (cursor == available.Count)
            {
                // Without repeats a category that runs out fails; with repeats the same order
                // starts again, once.
                if (!rule.AllowRepeat || wrapped || available.Count == 0)
                    throw new IOException(wanted is null
                        ? $"分类“{category.Name}”本轮剩余素材不足，请减少成片数量、减少本类使用数量或补充素材；不会重新使用已消耗的文件。"
                        : $"分类“{category.Name}”没有足够长度达到{wanted:0.##}秒的剩余素材，请补充较长视频、减少本类使用数量或允许重复；不会截去声音。");
                cursor = 0;
                wrapped = true;
            }
            var identity = available[cursor++];
            double seconds;
            if (wanted is { } length)
            {
                // Clips shorter than the wanted length are skipped but still used up for this
                // pass. The 1e-6 tolerance absorbs floating-point error in durations.
                if (identity.Info.Duration + .000001 < length) continue;
                seconds = Math.Min(length, identity.Info.Duration);
            }
            else
            {
                if (identity.Info.Duration + .000001 < rule.MinSeconds) continue;
                var upper = Math.Min(rule.MaxSeconds, identity.Info.Duration);
                // Example: min 2, max 5, clip 4 s gives a length in [2, 4). A clip within 1e-6
                // below the minimum gets exactly the minimum.
                seconds = rule.MinSeconds + random.NextDouble() * Math.Max(0, upper - rule.MinSeconds);
            }
            wrapped = false;
            // In random order the shot starts anywhere it still fits inside the clip; otherwise it
            // starts at 0.
            var start = rule.Order == "随机" ? random.NextDouble() * Math.Max(0, identity.Info.Duration - seconds) : 0;
            picks.Add(new CategoryMixPick(category.Id, category.Name, identity.Info, identity.Identity, start, start + seconds, at));
            // at is the timeline position, so each shot follows the previous one with no gap.
            at += seconds;
        }
        return picks;
    }

    private static List<CategoryMixPick> Plan(CategoryMixOptions options, IReadOnlyDictionary<Guid, List<VideoMixIdentity>> pools,
        double target, int copy, Guid input, IReadOnlyDictionary<Guid, HashSet<string>> used)
    {
        var lengths = ShotLengths(options, target);
        var picks = new List<CategoryMixPick>();
        foreach (var category in options.Categories)
            picks.AddRange(PlanCategory(category, pools[category.Id], lengths, picks.Count, picks.Sum(pick => pick.Seconds), copy, input, used[category.Id]));
        var total = picks.Sum(pick => pick.Seconds);
        // The length is also rounded up to the 30 fps frame grid: 7199.99 s becomes exactly 7200
        // and passes, 7200.01 does not.
        if (total > 7200 || Math.Ceiling(total * 30) / 30 > 7200)
            throw new IOException("结果超过2小时，请减少使用素材数量或拆分声音。");
        return picks;
    }

    /// <summary>
    /// Every source must have an identity, or First throws. Pools merge identical content and drop
    /// clips below the minimum length: MinSeconds in custom mode, one frame otherwise.
    /// </summary>
    private static Dictionary<Guid, List<VideoMixIdentity>> Pools(CategoryMixOptions options, IReadOnlyList<VideoMixIdentity> identities)
        => options.Categories.ToDictionary(category => category.Id, category => category.Sources
            .Select(source => identities.First(identity => identity.Info == source))
            .DistinctBy(identity => identity.Identity)
            .Where(identity => identity.Info.Duration + .000001 >= (options.Settings.Mode == "自定义" ? category.Rule.MinSeconds : .034))
            .ToList());

    /// <summary>Identities already taken by saved jobs of the same recipe, per category.</summary>
    private static Dictionary<Guid, HashSet<string>> Used(CategoryMixOptions options, CategoryMixSession session, string recipe)
    {
        // Picks of every saved job with the same recipe count, whatever batch they belong to.
        var prior = session.Jobs.Where(job => job.Result.DirectoryFingerprint == recipe).SelectMany(job => job.Picks).ToArray();
        return options.Categories.ToDictionary(category => category.Id, category => category.Rule.AllowRepeat
            ? new HashSet<string>(StringComparer.Ordinal)
            : prior.Where(pick => pick.CategoryId == category.Id).Select(pick => pick.Identity).ToHashSet(StringComparer.Ordinal));
    }

    internal static Task<CategoryMixInspection> InspectAsync(
        CategoryMixOptions options,
        string folder,
        Action<CategoryMixProgress> progress,
        CancellationToken token) => Task.Run(async () =>
        {
            await RescanAsync(options.Categories, progress, token);
            options.Validate(true);
            await using var lease = Lease(folder);
            var session = await CategoryMixSession.LoadAsync(folder);
            return await InspectCoreAsync(options, session, folder, progress, token);
        }, token);

    private static async Task<CategoryMixInspection> InspectCoreAsync(
        CategoryMixOptions options,
        CategoryMixSession session,
        string folder,
        Action<CategoryMixProgress> progress,
        CancellationToken token)
    {
        var settings = options.Settings;
        var identities = await VideoMixProduction.IdentitiesAsync(Directories(options), folder,
            value => progress(new CategoryMixProgress(null, null, value.Stage, value.Fraction, 0, 0, 0)), token);
        session.Identities = identities;
        var issues = new List<CategoryMixIssue>();
        var pools = Pools(options, identities);
        foreach (var category in options.Categories)
        {
            var unique = category.Sources.Select(source => identities.First(identity => identity.Info == source))
                .DistinctBy(identity => identity.Identity).Count();
            if (unique < category.Sources.Count)
                issues.Add(new CategoryMixIssue(category.Id, category.Path,
                    $"有{category.Sources.Count - unique}份改名或复制的相同素材，容量按相同文件内容合并计算。", false));
        }
        // Repeats are counted per category, so the same content in two categories is only shown.
        foreach (var shared in options.Categories.SelectMany(category => pools[category.Id].Select(identity => (category, identity)))
            .GroupBy(item => item.identity.Identity).Where(group => group.Select(item => item.category.Id).Distinct().Count() > 1))
            issues.Add(new CategoryMixIssue(shared.First().category.Id, shared.First().identity.Info.Path,
                "相同内容出现在" + string.Join("、", shared.Select(item => item.category.Name).Distinct()) + "，不同分类分别计算重复，整片可能出现相同画面。", false));
        if (settings.Music != null) await VideoMixProduction.CheckSourceAsync(settings.Music, token);
        // Custom mode makes Videos targets without input and length; other modes make Copies
        // targets for each input.
        var targets = new List<(VideoMixInput? input, int copy, double seconds)>();
        if (settings.Mode == "自定义")
            for (var copy = 0; copy < settings.Videos; copy++) targets.Add((null, copy, 0));
        else
            foreach (var input in settings.Inputs)
            {
                token.ThrowIfCancellationRequested();
                double seconds;
                if (settings.Mode == "文案")
                {
                    var sentences = SmartMixProduction.Sentences(input.Text).Count;
                    if (sentences > 1500) throw new ArgumentException("这份文案分句超过1500条，请拆分后继续。");
                    // 0.3 s of pause is added between sentences; 10 sentences add 2.7 s.
                    seconds = DubbingPreflight.EstimateSeconds(input.Text, settings.Speech.Speed) + Math.Max(0, sentences - 1) * .3;
                    if (settings.SubtitleMode == "提供字幕") VideoMixProduction.ValidateCues(input.ProvidedCues, 7200);
                }
                else
                {
                    var info = await new Transcoder().ProbeAsync(input.Audio, token);
                    // A recorded probe that differs from the current file means the audio changed
                    // since it was added.
                    if (info.AudioTracks == 0 || input.AudioInfo != null && input.AudioInfo != info)
                        throw new IOException("原声音已改变或没有可用声音，请重新添加：" + input.Name);
                    if (info.Duration < .034) throw new IOException("原声音过短，请添加至少一帧的完整声音：" + input.Name);
                    seconds = info.Duration;
                    if (settings.SubtitleMode == "提供字幕") VideoMixProduction.ValidateCues(input.ProvidedCues, seconds);
                }
                if (seconds > 7200 || Math.Ceiling(seconds * 30) / 30 > 7200)
                    throw new ArgumentException("声音预计超过2小时，请拆分内容后继续。");
                for (var copy = 0; copy < settings.Copies; copy++) targets.Add((input, copy, seconds));
            }
        var requested = targets.Count;
        var recipe = RecipeKey(options);
        var used = Used(options, session, recipe);
        var needed = options.Categories.ToDictionary(category => category.Id, _ => 0);
        var failures = new Dictionary<Guid, string>();
        var general = "";
        // This dry run mirrors PrepareAsync: saved jobs with picks are counted but not redrawn,
        // and each simulated draw is added to the used set so later targets see it.
        foreach (var target in targets)
        {
            token.ThrowIfCancellationRequested();
            var existing = session.Jobs.FirstOrDefault(job => job.Result.DirectoryFingerprint == recipe &&
                job.InputId == (target.input?.Id ?? Guid.Empty) && job.Copy == target.copy && job.Picks.Count > 0);
            if (existing is not null)
            {
                foreach (var pick in existing.Picks) needed[pick.CategoryId]++;
                continue;
            }
            double[]? lengths;
            // A length failure affects every category, so the dry run stops at the first one.
            try { lengths = ShotLengths(options, target.seconds); }
            catch (IOException exception) { general = exception.Message; break; }
            var offset = 0;
            var at = 0d;
            foreach (var category in options.Categories)
            {
                // After a category fails once it is not drawn again, but its shots still count
                // toward the need.
                if (failures.ContainsKey(category.Id)) { offset += category.Rule.MaterialsPerVideo; continue; }
                try
                {
                    var picks = PlanCategory(category, pools[category.Id], lengths, offset, at, target.copy,
                        target.input?.Id ?? Guid.Empty, used[category.Id]);
                    needed[category.Id] += picks.Count;
                    at += picks.Sum(pick => pick.Seconds);
                    if (!category.Rule.AllowRepeat)
                        foreach (var pick in picks) used[category.Id].Add(pick.Identity);
                }
                catch (IOException exception)
                {
                    needed[category.Id] += category.Rule.MaterialsPerVideo;
                    failures[category.Id] = exception.Message;
                }
                offset += category.Rule.MaterialsPerVideo;
            }
        }
        var capacities = options.Categories.Select(category =>
        {
            var pool = pools[category.Id];
            var unique = category.Sources.Select(source => identities.First(identity => identity.Info == source))
                .DistinctBy(identity => identity.Identity).Count();
            // Without repeats this is whole results only: 7 clips at 3 per result gives 2. With
            // repeats it is capped at 300.
            var maximum = category.Rule.AllowRepeat ? 300 : pool.Count / category.Rule.MaterialsPerVideo;
            var feasible = pool.Count > 0 && general.Length == 0 && !failures.ContainsKey(category.Id);
            var reason = pool.Count == 0
                ? "没有达到最短片段时长的素材，请缩短最短时长或补充视频。"
                : general.Length > 0 ? general
                : failures.TryGetValue(category.Id, out var failure) ? failure
                : $"可制作{requested}份；本类每份使用{category.Rule.MaterialsPerVideo}个镜头，重复只在本分类本轮计算。";
            return new CategoryMixCapacity(category.Id, unique, pool.Count, needed[category.Id], maximum, requested,
                pool.Sum(identity => identity.Info.Duration), feasible, reason);
        }).ToList();
        var longest = targets.Count == 0 ? 0 : targets.Max(target => target.seconds);
        // The category with the smallest capacity limits the whole batch.
        var possible = capacities.Count == 0 ? 0 : capacities.Min(capacity => capacity.MaximumVideos);
        var summary = capacities.All(capacity => capacity.CanCreate)
            ? $"全部{capacities.Count}个分类可制作{requested}份结果。"
            : "有分类素材不足：" + string.Join("；", capacities.Where(capacity => !capacity.CanCreate).Select(capacity =>
                options.Categories.First(category => category.Id == capacity.CategoryId).Name + " · " + capacity.Reason).Distinct());
        return new CategoryMixInspection(capacities, issues, requested, possible, longest, summary);
    }

    internal static Task<CategoryMixSession> PrepareAsync(
        CategoryMixOptions options,
        string folder,
        Action<CategoryMixProgress> progress,
        CancellationToken token,
        IDubbingSpeech? speech = null) => Task.Run(async () =>
    {
        await RescanAsync(options.Categories, progress, token);
        options.Validate(true);
        // Later steps run on a copy, so random voices and other changes do not reach the caller's
        // options; the rescan above does change the caller's categories.
        options = Copy(options);
        // The folder is made absolute before the lock is taken and paths are saved.
        folder = Path.GetFullPath(folder);
        await using var lease = Lease(folder);
        var session = await CategoryMixSession.LoadAsync(folder);
        var settings = options.Settings;
        foreach (var input in settings.Inputs)
        {
            // A voice drawn in an earlier preparation is kept by input id, so preparing again does
            // not change it.
            input.RandomVoice ??= session.Options.Settings.Inputs.FirstOrDefault(saved => saved.Id == input.Id)?.RandomVoice;
            if (settings.Mode == "文案" && settings.RandomVoices && input.RandomVoice is null)
            {
                var voice = TornerexCatalog.Voices[Random.Shared.Next(TornerexCatalog.Voices.Length)];
                input.RandomVoice = new DubbingVoice(voice.Id, voice.Name, false);
            }
        }
        var voiceFolder = VoiceFolder(folder, options);
        // Lost voices stop here before anything is planned, exactly as in the video mix.
        await VideoMixProduction.CheckSuccessfulVoicesAsync(
            new VideoMixOptions { Directories = [new VideoMixDirectory { Id = options.Id, Settings = settings }] },
            new VideoMixSession { Jobs = session.Jobs.Select(job => job.Result).ToList() }, folder, token);
        var recipe = RecipeKey(options);
        // Custom mode runs the loop once with a null input and makes Videos versions.
        VideoMixInput?[] inputs = settings.Mode == "自定义" ? new VideoMixInput?[1] : settings.Inputs.ToArray();
        var versions = settings.Mode == "自定义" ? settings.Videos : settings.Copies;
        // New results are counted and checked against the 1200 limit before any voice is
        // submitted.
        var newJobs = inputs.Sum(input => Enumerable.Range(0, versions).Count(copy => !session.Jobs.Any(job =>
            job.Result.DirectoryFingerprint == recipe && job.InputId == (input?.Id ?? Guid.Empty) && job.Copy == copy)));
        if (session.Jobs.Count + newJobs > 1200)
            throw new IOException("此任务保存的结果已达到容量，请新建任务；尚未提交声音，已有内容保留。");
        var inspection = await InspectCoreAsync(options, session, folder, progress, token);
        if (!inspection.CanCreate)
            throw new IOException("制作前检查未通过，尚未提交声音：" + inspection.Reason);
        // The batch is saved as prepared before any result is built; from here on ValidatePrepared
        // accepts this session.
        var batch = options.Fingerprint();
        session.Options = options;
        session.Batch = batch;
        session.PreparedFingerprint = batch;
        session.Issues = inspection.Issues.ToList();
        await session.SaveAsync(folder, token);
        var pools = Pools(options, session.Identities);
        // A fresh used set is needed because the inspection's dry run filled its own.
        var used = Used(options, session, recipe);
        // Each new job keeps this list of category rules; SaveReviewAsync checks repeats against
        // it.
        var snapshots = options.Categories.Select(category => new CategoryMixSnapshot(category.Id, category.Name, category.Rule.Clone())).ToList();
        foreach (var source in inputs)
        {
            token.ThrowIfCancellationRequested();
            SmartMixNarration? narration = null;
            Exception? failure = null;
            // A failed voice is not thrown: every copy of this input is marked unfinished and the
            // other inputs go on.
            if (source is not null)
                try
                {
                    // The voice step is the shared smart-mix one; every copy of this input uses it.
                    var voiceInput = new SmartMixInput
                    {
                        Id = source.Id, Name = source.Name, Text = source.Text, Audio = source.Audio,
                        AudioInfo = source.AudioInfo, Voice = source.Voice, RandomVoice = source.RandomVoice
                    };
                    var voiceOptions = VideoMixProduction.VoiceOptions(settings);
                    narration = await SmartMixProduction.PrepareNarrationAsync(voiceOptions, voiceInput, voiceFolder,
                        message => progress(new CategoryMixProgress(null, null, StudioUserText.Stage(message), 0, 0, 0, 0)), token, speech,
                        settings.SubtitleMode == "自动");
                    source.RandomVoice = voiceInput.RandomVoice;
                    if (settings.SubtitleMode == "提供字幕")
                    {
                        VideoMixProduction.ValidateCues(source.ProvidedCues, narration.Info.Duration);
                        // Replacing the cues on a JSON round-trip copy leaves the narration
                        // returned by the voice step unchanged.
                        narration = JsonSerializer.Deserialize<SmartMixNarration>(JsonSerializer.Serialize(narration, JsonStore.Options), JsonStore.Options)
                            ?? throw new IOException("声音记录复制失败。");
                        narration.Cues = source.ProvidedCues.Select(cue => cue.Clone()).ToList();
                    }
                    if (narration.Cues.Count > 1500 || Math.Ceiling(narration.Info.Duration * 30) / 30 > 7200)
                        throw new IOException("声音长度或字幕数量超过本次范围，请拆分制作；已成功声音保留。");
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception exception) { failure = exception; }
            for (var copy = 0; copy < versions; copy++)
            {
                token.ThrowIfCancellationRequested();
                var inputId = source?.Id ?? Guid.Empty;
                var job = session.Jobs.FirstOrDefault(item => item.Result.DirectoryFingerprint == recipe &&
                    item.InputId == inputId && item.Copy == copy);
                if (job is null)
                {
                    // Checked again here, after the count above, as jobs are added one by one.
                    if (session.Jobs.Count == 1200) throw new IOException("此任务保存的结果过多，请新建任务；已有内容保留。");
                    job = new CategoryMixJob { InputId = inputId, Copy = copy, Categories = snapshots.ToList() };
                    job.Result = new VideoMixJob
                    {
                        Id = job.Id,
                        DirectoryId = options.Id,
                        InputId = inputId,
                        Copy = copy,
                        DirectoryFingerprint = recipe,
                        EffectiveSettings = settings.Clone(),
                        Name = "分类混剪 · " + (source?.Name ?? "分类组合") + " · 版本 " + (copy + 1)
                    };
                    session.Jobs.Add(job);
                }
                // Results reused from earlier preparations are moved into the new batch.
                job.Batch = batch;
                job.Result.Batch = batch;
                if (failure is not null)
                {
                    job.Result.State = "未完成";
                    job.Result.Error = StudioUserText.Reason(failure);
                    await session.SaveAsync(folder, token);
                    Report(session, job, "声音未完成 · " + job.Error, 0, progress);
                    continue;
                }
                try
                {
                    // A result whose project already exists is not redrawn; only its voice is
                    // refreshed.
                    if (job.ProjectFile.Length > 0 && File.Exists(job.ProjectFile))
                    {
                        if (narration is not null) await VideoMixProduction.RefreshVoiceAsync(job.Result, narration, folder, token);
                        await session.SaveAsync(folder, token);
                        Report(session, job, "复用已准备方案 · " + job.Name, 1, progress);
                        continue;
                    }
                    // The draw is saved before the document is built, so a later failure retries
                    // with the same shots and consumes no new materials.
                    if (job.Picks.Count == 0)
                    {
                        job.Picks = Plan(options, pools, narration?.Info.Duration ?? 0, copy, inputId, used);
                        foreach (var pick in job.Picks.Where(pick => !options.Categories.Single(category => category.Id == pick.CategoryId).Rule.AllowRepeat))
                            used[pick.CategoryId].Add(pick.Identity);
                        // Without a narration, as in custom mode, the result is as long as its
                        // shots.
                        job.Result.Seconds = narration?.Info.Duration ?? job.Picks.Sum(pick => pick.Seconds);
                        job.Result.Narration = narration;
                        await session.SaveAsync(folder, token);
                    }
                    job.Result.Picks = job.Picks.Select(pick => pick.Visual()).ToList();
                    job.Result.Narration = narration;
                    var document = await VideoMixProduction.BuildAsync(job.Result, voiceFolder, token);
                    // Custom mode has no narration, so automatic subtitles come from recognizing
                    // the built document's own audio.
                    if (source is null && settings.SubtitleMode == "自动")
                    {
                        var recognitionFolder = Path.Combine(folder, "字幕", job.Id.ToString("N"));
                        var recognitionAudio = await DubbingProduction.RecognitionAudioAsync(new DubbingProject
                        {
                            Original = document.Project.Clone(),
                            Folder = recognitionFolder
                        }, token);
                        var info = await new Transcoder().ProbeAsync(recognitionAudio, token);
                        document.Project.Captions.Cues = await SmartMixAudio.RecognizeAsync(info, recognitionFolder,
                            message => progress(new CategoryMixProgress(null, job.Id, StudioUserText.Stage(message), 0, 0, 0, 0)), token);
                        document.Validate();
                    }
                    var jobFolder = Path.Combine(folder, "结果", job.Id.ToString("N"));
                    Directory.CreateDirectory(jobFolder);
                    job.Result.ProjectFile = Path.Combine(jobFolder, "分类混剪项目.vwbproject");
                    await JsonStore.SaveAsync(job.ProjectFile, document, token);
                    job.Result.State = "待检查";
                    job.Result.Error = "";
                    await session.SaveAsync(folder, token);
                    Report(session, job, "方案已准备 · " + job.Name, 1, progress);
                }
                catch (OperationCanceledException)
                {
                    // The paused state is saved with CancellationToken.None because the token is
                    // already cancelled.
                    job.Result.State = "已暂停";
                    await session.SaveAsync(folder, CancellationToken.None);
                    throw;
                }
                catch (Exception exception)
                {
                    job.Result.State = "未完成";
                    job.Result.Error = StudioUserText.Reason(exception);
                    await session.SaveAsync(folder, CancellationToken.None);
                    Report(session, job, "方案未完成 · " + job.Error, 0, progress);
                }
            }
        }
        await session.SaveAsync(folder, token);
        Report(session, null, "方案已准备，请逐项检查后输出", 1, progress);
        return session;
    }, token);

    private static async Task<CompositionDocument> ReadDocumentCoreAsync(CategoryMixSession session, CategoryMixJob job, CancellationToken token)
    {
        RequireCurrent(session, job);
        token.ThrowIfCancellationRequested();
        if (job.ProjectFile.Length == 0 || !File.Exists(job.ProjectFile))
            throw new IOException("这个结果尚未准备完整工程，请先继续准备；已成功声音保留。");
        var document = await StudioStorage.ReadAsync<CompositionDocument>(job.ProjectFile,
            () => throw new IOException("这个结果的工程文件缺失，请继续准备或恢复原文件。"));
        document.Validate();
        // Results with more than 2000 clips or over 2 hours on the frame grid are refused.
        if (document.Project.Clips.Count() > 2000 || Math.Ceiling(document.Project.Duration * 30) / 30 > 7200)
            throw new IOException("这个工程超过本次制作范围，请拆分后继续。");
        var settings = job.Result.EffectiveSettings;
        if (settings.Mode == "音频" && job.Narration?.Info is not null)
            await VideoMixProduction.CheckSourceAsync(job.Narration.Info, token);
        if (settings.Music is not null)
            await VideoMixProduction.CheckSourceAsync(settings.Music, token);
        // Each source path is checked once, ignoring case.
        foreach (var source in document.Project.Clips.Select(clip => clip.Info).DistinctBy(info => info.Path, StringComparer.OrdinalIgnoreCase))
            await VideoMixProduction.CheckSourceAsync(source, token);
        return document;
    }

    internal static Task<CompositionDocument> ReadResultAsync(CategoryMixSession session, CategoryMixJob job, CancellationToken token = default)
        => Task.Run(() => ReadDocumentCoreAsync(session, job, token), token);

    internal static Task RunAsync(CategoryMixSession session, string folder, Action<CategoryMixProgress> progress,
        CancellationToken token, int previewSide = 0) => Task.Run(async () =>
    {
        ValidatePrepared(session);
        await using var lease = Lease(folder);
        // Only jobs of the current batch run, in saved order.
        foreach (var job in session.Jobs.Where(job => job.Batch == session.Batch).ToArray())
        {
            token.ThrowIfCancellationRequested();
            await VideoMixProduction.RunJobAsync(job.Result, previewSide, cancel => ReadDocumentCoreAsync(session, job, cancel),
                cancel => session.SaveAsync(folder, cancel), (stage, fraction) => Report(session, job, stage, fraction, progress), token);
        }
        await session.SaveAsync(folder, token);
        Report(session, null, "本轮处理结束，请查看各项结果", 1, progress);
    }, token);

    internal static Task<string> ExportDraftAsync(CategoryMixSession session, CategoryMixJob job, string folder,
        Action<CategoryMixProgress> progress, CancellationToken token) => Task.Run(async () =>
    {
        await using var lease = Lease(folder);
        var document = await ReadDocumentCoreAsync(session, job, token);
        return await VideoMixProduction.ExportDraftJobAsync(job.Result, document, cancel => session.SaveAsync(folder, cancel),
            (stage, fraction) => Report(session, job, stage, fraction, progress), token);
    }, token);

    internal static Task<string> PreviewSourceAsync(CategoryMixOptions options, CategoryMixCategory category, VideoInfo source,
        string folder, double at, double seconds, Action<CategoryMixProgress> progress, CancellationToken token) => Task.Run(async () =>
    {
        // A one-shot job outside the session, with subtitles off and the current global settings.
        options.Settings.Validate(false);
        await RescanAsync([category], progress, token);
        if (!category.Sources.Contains(source)) throw new IOException("请先从当前分类选择素材。");
        return await VideoMixProduction.PreviewSourceCoreAsync(options.Id, options.Settings, source, folder, at, seconds,
            (stage, fraction) => progress(new CategoryMixProgress(category.Id, null, StudioUserText.Stage(stage), fraction, 0, 0, 0)), token);
    }, token);

    internal static Task<string> PreviewJobAsync(CategoryMixSession session, CategoryMixJob job, string folder,
        double at, double seconds, Action<CategoryMixProgress> progress, CancellationToken token) => Task.Run(async () =>
    {
        await using var lease = Lease(folder);
        var document = await ReadDocumentCoreAsync(session, job, token);
        return await VideoMixProduction.PreviewCoreAsync(document, folder, at, seconds,
            (stage, fraction) => Report(session, job, StudioUserText.Stage(stage), fraction, progress), token);
    }, token);

    internal static Task SaveReviewAsync(CategoryMixSession session, CategoryMixJob job, CompositionDocument document,
        string folder, CancellationToken token) => Task.Run(async () =>
    {
        await using var lease = Lease(folder);
        RequireCurrent(session, job);
        var replacement = document.Clone();
        replacement.Validate();
        // The edited length may differ from the result's length by at most 0.05 s.
        if (Math.Abs(replacement.Project.Duration - job.Seconds) > .05)
            throw new IOException("检查修改不能截去完整结果，请保持原成片时长。");
        var current = await ReadDocumentCoreAsync(session, job, token);
        if (job.Narration is not null)
        {
            var saved = current.Project.Tracks.Where(track => track.AudioRole == "voice").SelectMany(track => track.Clips).ToArray();
            var edited = replacement.Project.Tracks.Where(track => track.AudioRole == "voice").SelectMany(track => track.Clips).ToArray();
            // Voice clips must match pair by pair in source, start, end and position; any removal,
            // trim or move is refused.
            if (saved.Length != edited.Length || edited.Where((clip, index) => clip.Source != saved[index].Source ||
                clip.Start != saved[index].Start || clip.End != saved[index].End || clip.At != saved[index].At).Any())
                throw new IOException("检查修改须保留完整文案或原声音，不能移除或截去声音。");
        }
        foreach (var source in replacement.Project.Clips.Select(clip => clip.Info).DistinctBy(info => info.Path, StringComparer.OrdinalIgnoreCase))
            await VideoMixProduction.CheckSourceAsync(source, token);
        // Every shot keeps its category slot: the n-th visual clip stays in the n-th pick's category.
        var clips = replacement.Project.Tracks.Where(track => !track.AudioOnly).SelectMany(track => track.Clips).OrderBy(clip => clip.At).ToArray();
        if (clips.Length != job.Picks.Count)
            throw new IOException("检查修改须保留每个分类的必要镜头，请不要增删镜头。");
        var picks = clips.Select((clip, index) =>
        {
            var identity = session.Identities.FirstOrDefault(item => item.Info == clip.Info) ??
                throw new IOException("检查画面须来自本任务的已添加素材，请先添加素材并重新准备。");
            var slot = job.Picks[index];
            return new CategoryMixPick(slot.CategoryId, slot.CategoryName, clip.Info, identity.Identity, clip.Start, clip.End, clip.At);
        }).ToList();
        foreach (var group in picks.GroupBy(pick => pick.CategoryId))
        {
            var rule = job.Categories.FirstOrDefault(category => category.Id == group.Key)?.Rule;
            if (rule is null || rule.AllowRepeat) continue;
            // Other jobs of the same recipe count as used; this job's own earlier picks do not.
            var used = session.Jobs.Where(item => item.Id != job.Id && item.Result.DirectoryFingerprint == job.Result.DirectoryFingerprint)
                .SelectMany(item => item.Picks).Where(pick => pick.CategoryId == group.Key).Select(pick => pick.Identity).ToHashSet(StringComparer.Ordinal);
            if (group.Select(pick => pick.Identity).Distinct().Count() != group.Count() || group.Any(pick => used.Contains(pick.Identity)))
                throw new IOException("分类“" + group.First().CategoryName + "”本轮禁止重复素材，这次修改会重复使用已选视频，请换用未使用素材。");
        }
        // Nothing is written and no state is reset unless the serialized document actually
        // changed.
        if (Key(current) != Key(replacement))
        {
            await JsonStore.SaveAsync(job.ProjectFile, replacement, token);
            job.Picks = picks;
            job.Result.Picks = picks.Select(pick => pick.Visual()).ToList();
            job.Result.State = "待检查";
            // A changed document makes the video and draft outputs of this result stale.
            job.Result.VideoState = "待生成";
            job.Result.DraftState = "待生成";
            job.Result.Error = "";
            job.Result.DraftError = "";
            await session.SaveAsync(folder, token);
        }
    }, token);

    internal static Task<IReadOnlyList<CategoryMixSubmission>> PendingSubmissionsAsync(CategoryMixSession session, string folder,
        CancellationToken token) => Task.Run<IReadOnlyList<CategoryMixSubmission>>(async () =>
    {
        token.ThrowIfCancellationRequested();
        var voices = await SmartMixSession.LoadAsync(VoiceFolder(folder, session.Options));
        var result = new List<CategoryMixSubmission>();
        foreach (var input in session.Options.Settings.Inputs)
        {
            var count = voices.Narrations.Where(narration => narration.InputId == input.Id)
                .SelectMany(narration => narration.Pieces).Count(piece => piece.State == "提交未确认" && !File.Exists(piece.File));
            if (count > 0) result.Add(new CategoryMixSubmission(input.Id, input.Name, count));
        }
        return result;
    }, token);

    internal static Task ResumeUnconfirmedAsync(CategoryMixSession session, Guid inputId, string folder, CancellationToken token)
        => Task.Run(async () =>
    {
        await using var lease = Lease(folder);
        if (!session.Options.Settings.Inputs.Any(input => input.Id == inputId))
            throw new IOException("请先选择需要核对的声音任务。");
        var voiceFolder = VoiceFolder(folder, session.Options);
        var voices = await SmartMixSession.LoadAsync(voiceFolder);
        foreach (var piece in voices.Narrations.Where(narration => narration.InputId == inputId)
            .SelectMany(narration => narration.Pieces).Where(piece => piece.State == "提交未确认" && !File.Exists(piece.File)))
            piece.State = "未生成";
        await voices.SaveAsync(voiceFolder, token);
    }, token);
}

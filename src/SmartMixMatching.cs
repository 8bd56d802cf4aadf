/*
 * Matches text queries to stretches of imported video and image material, then lays those
 * stretches end to end so that each request's length in seconds is covered. SearchAsync validates
 * the queries and sources and re-probes every source. It then either hands the work to
 * TornerexVisualSearch or runs a local search through AdvancedRuntime, whose JSON answer and
 * binary score file ReadResultAsync checks and turns into per-query ranked candidate lists.
 * CheckCapacity and Plan consume that result: for each request, Plan repeatedly asks Choose for a
 * free range, and Free and Merge subtract the ranges already taken. Source paths pass through
 * Canonical and are compared case-insensitively throughout.
 */
using System.IO;
using System.Text.Json;

namespace VideoWorkbench;

internal static class SmartMixMatching
{
    /// <summary>
    /// Because of this comparer, two imports whose full paths differ only in letter case count as
    /// one source when grouping, looking up or blocking ranges.
    /// </summary>
    private static readonly StringComparer SourceComparer = StringComparer.OrdinalIgnoreCase;

    /// <summary>
    /// Runs the whole search on a thread-pool task. It validates in order: interval, queries,
    /// sources, provider limits, then each source's probe. Any failure throws IOException before a
    /// search starts.
    /// </summary>
    internal static Task<SmartMixSearchResult> SearchAsync(
        IReadOnlyList<VideoInfo> media,
        IReadOnlyList<SmartMixQuery> queries,
        int interval,
        string folder,
        Action<string> progress,
        CancellationToken token,
        TornerexSettings? settings = null,
        IVisualSearchAnalysis? analysis = null
    ) => Task.Run(
        async () =>
        {
            token.ThrowIfCancellationRequested();
            // Only the three levels 3, 6 and 12 are accepted. The value is passed unchanged to
            // either search path.
            if (interval is not (3 or 6 or 12))
            {
                throw new IOException("请选择查找细致程度。");
            }

            int queryCount = queries.Count;
            // Requires 1 to 1500 queries, each with a non-blank Id of at most 160 characters and
            // non-blank text of at most 1000 characters after trimming. Ids must be unique under
            // an ordinal, case-sensitive comparison, unlike source paths.
            if (
                queryCount < 1
                || queryCount > 1500
                || queries.Any(query =>
                    string.IsNullOrWhiteSpace(query.Id)
                    || query.Id.Length > 160
                    || string.IsNullOrWhiteSpace(query.Text)
                    || query.Text.Trim().Length > 1000
                )
                || queries.Select(query => query.Id).Distinct(StringComparer.Ordinal).Count()
                    != queries.Count
            )
            {
                throw new IOException(
                    "画面描述为空、重复或过长，请重新检查文案；单次最多处理1500句。"
                );
            }
            // One frame at 30 per second, about 0.0333 s, is the shortest video accepted.
            const double Frame = 1.0 / 30.0;
            // Keeps only videos and images and collapses duplicates by canonical path. The first
            // occurrence of each path wins, so import order is kept.
            VideoInfo[] sources = media.Where(a => a.Kind is MediaKind.Video or MediaKind.Image)
                .GroupBy(f => Canonical(f.Path), SourceComparer)
                .Select(group => group.First())
                .ToArray();
            if (sources.Length is < 1 or > 500)
            {
                throw new IOException("请导入视频或图片，单次最多使用500份素材。");
            }
            VisualSearchSelection selection = await TornerexVisualSearch
                .SelectAsync(folder, token, settings)
                .ConfigureAwait(false);
            // The extra source and query limits apply only to the "tornerex" provider.
            if (selection.Provider == "tornerex")
            {
                TornerexVisualSearch.CheckLimits(sources, queries, interval);
            }
            progress(
                TornerexVisualSearch.ProviderLabel(selection.Provider) + " · 已保存任务会继续使用原方式"
            );
            // The same Transcoder probes the sources, and its Ffmpeg path is later handed to the
            // local runtime.
            Transcoder engine = new();
            for (int index = 0; index < sources.Length; index++)
            {
                token.ThrowIfCancellationRequested();
                progress($"正在检查素材 · {index + 1}/{sources.Length}");
                VideoInfo info = sources[index];
                // Video durations must be finite and lie between one frame and 7200 seconds.
                // Images skip this check.
                if (
                    info.Kind == MediaKind.Video
                    && (
                        !double.IsFinite(info.Duration)
                        || info.Duration < Frame
                        || info.Duration > 7200
                    )
                )
                {
                    throw new IOException("请使用两小时以内、可以正常播放的视频。");
                }

                // The fresh probe must equal the stored info. Any difference, including a missing
                // file, aborts before any searching.
                if (
                    await engine.ProbeAsync(info.Path, token).ConfigureAwait(false)
                    != info
                )
                {
                    throw new IOException("有素材已经改变或缺失，请重新导入后再制作。");
                }
            }

            // Text is trimmed here, so both search paths receive the same text that was
            // length-checked above. The preferred folder is resolved once per query.
            SmartMixQuery[] preparedQueries = queries
                .Select(query => query with
                {
                    Text = query.Text.Trim(),
                    PreferredFolder = ResolveFolder(query, sources),
                })
                .ToArray();
            if (selection.Provider == "tornerex")
            {
                return await TornerexVisualSearch.SearchAsync(
                    sources,
                    preparedQueries,
                    interval,
                    folder,
                    selection,
                    progress,
                    token,
                    analysis
                ).ConfigureAwait(false);
            }
            // Images are sent with a fixed 5-second duration. The same length bounds image
            // segments in ReadResultAsync, AvailableSeconds and Free.
            JsonElement result = await AdvancedRuntime.ExecuteAsync(
                    new()
                    {
                        ["action"] = "search",
                        ["interval"] = interval,
                        ["ffmpeg"] = engine.Ffmpeg,
                        ["items"] = sources.Select(g => new
                            {
                                path = Canonical(g.Path),
                                duration = g.Kind == MediaKind.Image ? 5 : g.Duration,
                                image = g.Kind == MediaKind.Image,
                            })
                            .ToArray(),
                        ["queries"] = preparedQueries.Select(query => new
                            {
                                id = query.Id,
                                text = query.Text,
                                folder = query.PreferredFolder,
                            })
                            .ToArray(),
                    },
                    folder,
                    progress,
                    token
                )
                .ConfigureAwait(false);
            return await ReadResultAsync(result, sources, preparedQueries, folder, token).ConfigureAwait(false);
        },
        token
    );

    private static async Task<SmartMixSearchResult> ReadResultAsync(
        JsonElement result,
        IReadOnlyList<VideoInfo> sources,
        IReadOnlyList<SmartMixQuery> queries,
        string folder,
        CancellationToken token
    )
    {
        // The keys are unique because SearchAsync already collapsed sources by canonical path.
        Dictionary<string, VideoInfo> byPath = sources.ToDictionary(
            info => Canonical(info.Path),
            SourceComparer
        );
        List<SmartMixCandidate> pool = [];
        foreach (JsonElement item in result.GetProperty("segments").EnumerateArray())
        {
            token.ThrowIfCancellationRequested();
            // The returned path is canonicalized before lookup, so a differently spelled form of
            // an imported path still matches.
            string source = Canonical(item.GetProperty("source").GetString() ?? "");
            if (!byPath.TryGetValue(source, out VideoInfo? info))
            {
                throw new IOException("画面匹配包含未知素材，尚未应用，请重试。");
            }
            double start = item.GetProperty("start").GetDouble();
            double end = item.GetProperty("end").GetDouble();
            // A segment must be finite and non-empty, start at zero or later, and end within the
            // source length plus 0.00001. Images count as 5 seconds long.
            if (
                !double.IsFinite(start)
                || !double.IsFinite(end)
                || start < 0
                || end <= start
                || end
                    > (info.Kind == MediaKind.Image ? 5 : info.Duration)
                        + 0.00001
            )
            {
                throw new IOException("画面匹配的来源范围无效，请重新查找。");
            }
            string picture = item.GetProperty("picture").GetString() ?? "";
            if (!File.Exists(picture))
            {
                throw new IOException("画面预览缺失，请重新查找。");
            }
            // Score and preference start as 0 and false. RankedCandidates fills in the real values
            // per query.
            pool.Add(new(info, start, end, picture, 0, false));
        }
        // Between 1 and 4096 segments are allowed, and the runtime's "indexed" count must equal
        // what was read.
        if (pool.Count is < 1 or > 4096
            || result.GetProperty("indexed").GetInt32() != pool.Count)
        {
            throw new IOException("素材画面准备不完整，请重新查找。");
        }
        // The query ids must come back in exactly the submitted order, because the score file's
        // rows are read in that order.
        if (
            !result
                .GetProperty("queries")
                .EnumerateArray()
                .Select(query => query.GetProperty("id").GetString())
                .SequenceEqual(
                    queries.Select(query => query.Id),
                    StringComparer.Ordinal
                )
        )
        {
            throw new IOException("文案和画面匹配没有正确对应，请重试。");
        }
        // The score file must sit directly in the working folder. Its name is the 17-character
        // prefix, 64 hex digits and the 4-character ".bin", totalling 85. Its size must be queries
        // × segments × 4 bytes; for example, 3 queries and 100 segments need 1200 bytes.
        string source0 = Canonical(result.GetProperty("scores").GetString() ?? "");
        string temporary = Path.TrimEndingDirectorySeparator(Canonical(folder));
        string name = Path.GetFileName(source0);
        if (
            !SourceComparer.Equals(Path.GetDirectoryName(source0), temporary)
            || name.Length != 85
            || !name.StartsWith("search-scores-v2-", StringComparison.Ordinal)
            || !name.EndsWith(".bin", StringComparison.Ordinal)
            || name[17..^4].Any(character => !char.IsAsciiHexDigit(character))
            || !File.Exists(source0)
            || new FileInfo(source0).Length != queries.Count * pool.Count * sizeof(float)
        )
        {
            throw new IOException("画面匹配结果未完整保存，请重试。");
        }
        List<SmartMixQueryMatches> matches = new(queries.Count);
        await using FileStream stream = new(
            source0,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            65536,
            FileOptions.SequentialScan | FileOptions.Asynchronous
        );
        // One buffer holds one row of pool.Count floats and is reused for every query. Rows are
        // read sequentially, one per query.
        byte[] bytes = new byte[pool.Count * sizeof(float)];
        foreach (SmartMixQuery query in queries)
        {
            token.ThrowIfCancellationRequested();
            await stream.ReadExactlyAsync(bytes, token).ConfigureAwait(false);
            float[] scores = new float[pool.Count];
            // BlockCopy reinterprets the raw bytes as floats in the machine's byte order.
            Buffer.BlockCopy(bytes, 0, scores, 0, bytes.Length);
            // A single non-finite score, or one outside −1 to 1 with a 0.0001 margin, rejects the
            // whole result.
            if (scores.Any(score => !float.IsFinite(score) || score < -1.0001 || score > 1.0001))
            {
                throw new IOException("画面匹配分值无效，请重新查找。");
            }
            // Every query shares the same pool list and keeps only its own score row, so the
            // segments are not copied per query.
            RankedCandidates ranked = new(
                pool,
                scores,
                query.PreferredFolder
            );
            matches.Add(
                new(
                    query.Id,
                    query.Text,
                    query.PreferredFolder,
                    query.PreferredFolder is not null
                        && pool.Any(segment => InFolder(segment.Source, query.PreferredFolder)),
                    ranked
                )
            );
        }
        // Segments keeps the full pool so that Pool can measure capacity over every indexed
        // segment, not just one query's list.
        return new(
            pool.Count,
            result.GetProperty("newlyIndexed").GetInt32(),
            result.GetProperty("samplingAdjusted").GetBoolean(),
            matches
        )
        {
            Segments = pool,
        };
    }

    /// <summary>
    /// Returns the seconds that can be covered, or throws. Ranges in usedRanges and excludedRanges
    /// both count as taken when measuring capacity.
    /// </summary>
    internal static double CheckCapacity(
        SmartMixSearchResult result,
        double requiredSeconds,
        bool allowRepeat,
        IReadOnlyList<SmartMixUsedRange>? usedRanges = null,
        IReadOnlyList<SmartMixUsedRange>? excludedRanges = null
    )
    {
        if (!double.IsFinite(requiredSeconds) || requiredSeconds < 0)
        {
            throw new IOException("所需画面时长无效，请检查文案或音频。");
        }
        // For "tornerex", every sentence needs at least one candidate. No other source is used in
        // its place.
        if (result.Method == "tornerex"
            && result.Queries.Any(query => query.Candidates.Count == 0))
        {
            throw new IOException("有文案没有明确的在线画面候选。请调整描述或补充素材；没有自动使用不相关画面或转到本机。原声音与已选镜头保留。");
        }
        List<SmartMixUsedRange> used = ValidateUsed(usedRanges);
        List<SmartMixUsedRange> excluded = ValidateUsed(excludedRanges);
        IReadOnlyList<SmartMixCandidate> pool = Pool(result);
        // Capacity subtracts both used and excluded ranges. The repeat test below subtracts only
        // the excluded ones.
        double capacity = AvailableSeconds(pool, [.. used, .. excluded]);
        // With repeats allowed and at least one frame free outside the excluded ranges, no
        // shortage error is raised. For example, capacity 10 and required 25 returns 25.
        if (allowRepeat && AvailableSeconds(pool, excluded) >= (1.0 / 30.0))
        {
            return Math.Max(requiredSeconds, capacity);
        }
        // Without repeats, a shortfall beyond 0.00001 throws. For example, capacity 10 and
        // required 25 throws, while capacity 25 returns 25.
        if (capacity + 0.00001 < requiredSeconds)
        {
            throw new IOException(
                $"可用画面约 {capacity:0.##} 秒，当前需要 {requiredSeconds:0.##} 秒。请补充素材、减少生成份数，或允许重复片段。"
            );
        }

        return capacity;
    }

    /// <summary>
    /// Builds the timeline in request order, placing each piece at the running total of seconds
    /// planned so far. It returns the pieces, every range now taken, the total length and the
    /// collected notes.
    /// </summary>
    internal static SmartMixVisualPlan Plan(
        IReadOnlyList<SmartMixVisualRequest> requests,
        SmartMixSearchResult result,
        bool allowRepeat,
        IReadOnlyList<SmartMixUsedRange>? usedRanges = null,
        int variant = 0,
        double maximumShotSeconds = 6,
        CancellationToken token = default,
        IReadOnlyList<SmartMixUsedRange>? excludedRanges = null
    )
    {
        const double Frame = 1.0 / 30.0;
        int count = requests.Count;
        // Requires 1 to 1500 requests with unique non-blank ids and lengths between one frame and
        // 7200 seconds.
        if (
            count is < 1 or > 1500
            || requests
                .Select(request => request.Id)
                .Distinct(StringComparer.Ordinal)
                .Count()
                != count
            || requests.Any(request =>
                string.IsNullOrWhiteSpace(request.Id)
                || !double.IsFinite(request.Seconds)
                || request.Seconds < Frame
                || request.Seconds > 7200
            )
        )
        {
            throw new IOException("有句子的声音长度或画面对应信息无效，请重新检查。");
        }
        // The shot cap must lie between 0.5 and 30 seconds, and the variant must not be negative.
        if (
            !double.IsFinite(maximumShotSeconds)
            || maximumShotSeconds is < 0.5 or > 30
            || variant < 0
        )
        {
            throw new IOException("画面片段长度或版本选择无效，请重新检查。");
        }
        Dictionary<string, SmartMixQueryMatches> queries = result.Queries.ToDictionary(
            query => query.Id,
            StringComparer.Ordinal
        );
        if (requests.Any(request => !queries.ContainsKey(request.Id)))
        {
            throw new IOException("有句子没有对应的画面匹配结果，请先完成查找。");
        }
        // local starts with the earlier used ranges and grows with every pick. session holds only
        // this call's picks. Only local is returned.
        List<SmartMixUsedRange> used = ValidateUsed(usedRanges);
        List<SmartMixUsedRange> local = [.. used];
        List<SmartMixUsedRange> session = [];
        List<SmartMixUsedRange> excluded = ValidateUsed(excludedRanges);
        // Called only for its exception. The total of all request lengths must fit before any
        // piece is chosen.
        CheckCapacity(
            result,
            requests.Sum(request => request.Seconds),
            allowRepeat,
            used,
            excluded
        );
        List<SmartMixPlannedPiece> pieces = [];
        HashSet<string> notes = new(result.Notes, StringComparer.Ordinal);
        if (result.SamplingAdjusted && result.Method == "local")
        {
            notes.Add("这批素材较多，已按完整时长查找。需要更细的选片时，可先切分素材再制作。");
        }

        double planned = 0;
        foreach (SmartMixVisualRequest request in requests)
        {
            token.ThrowIfCancellationRequested();
            SmartMixQueryMatches query = queries[request.Id];
            double remaining = request.Seconds;
            bool selectedAny = false;
            // Despite its name, this keeps every candidate that is an image or has positive
            // Seconds.
            SmartMixCandidate[] images =
            [
                .. query.Candidates.Where(candidate =>
                    candidate.Info.Kind == MediaKind.Image || candidate.Seconds > 0
                ),
            ];
            // Keeps picking pieces until less than 0.000001 s of this request is left.
            while (remaining > 0.000001)
            {
                token.ThrowIfCancellationRequested();
                // The 10000-piece cap counts pieces across all requests of this plan.
                if (pieces.Count >= 10000)
                {
                    throw new IOException(
                        "这条视频的画面片段过多，请缩短内容或选择较长的片段。"
                    );
                }
                // Without repeats, earlier and current picks are both blocked. With repeats, only
                // this call's picks are blocked, so ranges from earlier runs can be chosen again
                // without being flagged.
                List<SmartMixUsedRange> mutable = allowRepeat ? session : local;
                (SmartMixCandidate Info, double Start, double End)? choice = Choose(
                    images,
                    [.. mutable, .. excluded],
                    query,
                    selectedAny ? 0 : variant
                );
                bool reusedPrevious = false;
                // This fallback blocks only excluded ranges, so a range already used in this plan
                // may be picked again. The reuse is flagged in the notes.
                if (choice is null && allowRepeat)
                {
                    choice = Choose(images, excluded, query, selectedAny ? 0 : variant);
                    reusedPrevious = true;
                }
                if (choice is null)
                {
                    throw new IOException(
                        "当前文案没有足够的可用画面。请补充素材、调整目录，或允许重复片段；尚未截短声音。"
                    );
                }
                (
                    SmartMixCandidate info,
                    double originalStart,
                    double originalEnd
                ) = choice.Value;
                bool image = info.Info.Kind == MediaKind.Image;
                // With repeats allowed, an image is not limited by its 5 free seconds and can fill
                // up to the shot cap.
                double availableLength = image && allowRepeat
                    ? Math.Max(maximumShotSeconds, remaining)
                    : originalEnd - originalStart;
                // Each piece is capped by what remains, the free length and the shot cap. For
                // example, 14 s remaining with a 6 s cap yields 6, 6, then 2 when enough free
                // video exists.
                double selected = Math.Min(
                    remaining,
                    Math.Min(availableLength, maximumShotSeconds)
                );
                // This avoids leaving a tail shorter than one frame. For example, with 6.02
                // remaining and a 6 s cap, the piece becomes 6.02 − 0.0333 ≈ 5.987, and the next
                // piece takes the final 0.0333.
                if (remaining - selected > 0.000001 && remaining - selected < Frame)
                {
                    selected = remaining - Frame;
                }
                // Reached when the chosen free range is itself shorter than a frame.
                if (selected < Frame - 0.000001)
                {
                    throw new IOException(
                        "可用画面被分成过短的片段，请补充素材或允许重复片段；尚未截短声音。"
                    );
                }
                double start = originalStart;
                // For "tornerex" video, the piece is centred on the sampled time inside the free
                // range. For example, range 10–20, sample 18 and length 4 give 16, clamped to
                // 10–16, so the piece runs 16–20.
                if (
                    result.Method == "tornerex"
                    && !image
                    && info.SampleAt is { } sampled
                    && sampled >= start
                    && sampled <= originalEnd
                )
                {
                    start = Math.Clamp(
                        sampled - selected / 2,
                        start,
                        Math.Max(start, originalEnd - selected)
                    );
                }
                // The query named a folder, but the chosen candidate lies outside it.
                bool considered = query.PreferredFolder is not null && !info.Preferred;
                if (considered)
                {
                    notes.Add($"“{query.Text}”的优先目录没有可用片段，已从其他素材中选择，请检查画面。");
                }
                // The low-score threshold is 0.5 for "tornerex" and 0.12 otherwise, because the
                // two methods score on different scales.
                if (
                    info.Score
                    < (result.Method == "tornerex" ? 0.5 : 0.12)
                )
                {
                    notes.Add(
                        result.Method == "tornerex"
                            ? "有在线候选判断分较低，请播放核对整段，不代表实际相似度。"
                            : "有画面与文案的对应度较低，建议先检查选片再导出。"
                    );
                }
                if (reusedPrevious)
                {
                    notes.Add("本条视频使用了重复片段，请在预览中检查节奏。");
                }
                SmartMixPlannedPiece current =
                    new(
                        request.Id,
                        info.Info,
                        start,
                        start + selected,
                        planned,
                        info.Score,
                        query.PreferredFolder,
                        considered
                    );
                // Consecutive image pieces for the same query and source are merged when the
                // previous piece ends on the timeline where this one starts. The previous piece is
                // lengthened instead of a new one being added.
                if (
                    image
                    && pieces.LastOrDefault() is { } previous
                    && previous.QueryId == current.QueryId
                    && SourceComparer.Equals(
                        Canonical(previous.Source),
                        Canonical(current.Source)
                    )
                    && Math.Abs(previous.At + previous.Seconds - current.At) < 0.00001
                )
                {
                    pieces[^1] = previous with { End = previous.End + selected };
                }
                else
                {
                    pieces.Add(current);
                }
                // The consumed range goes into both lists with a canonical path. For an image,
                // Free treats any range on that source as blocking the whole image.
                SmartMixUsedRange consumed = new(
                    Canonical(info.Source),
                    start,
                    start + selected,
                    image
                );
                local.Add(consumed);
                session.Add(consumed);
                planned += selected;
                // Clamped at zero so floating-point rounding cannot push the remaining time below
                // zero.
                remaining = Math.Max(0, remaining - selected);
                selectedAny = true;
            }
        }
        // The total planned length must equal the total requested length within 0.00001.
        if (
            Math.Abs(planned - requests.Sum(request => request.Seconds))
            > 0.00001
        )
        {
            throw new IOException("画面未覆盖整段声音，尚未完成，请重试。");
        }

        return new(
            pieces,
            local,
            planned,
            [.. notes]
        );
    }

    /// <summary>
    /// Returns one free range for the query, or null. Preferred-folder candidates are tried first,
    /// then all others. Within each group, a first pass keeps candidates within their own ends and
    /// a second pass lets a video candidate's end extend.
    /// </summary>
    private static (
        SmartMixCandidate Info,
        double Start,
        double End
    )? Choose(
        IReadOnlyList<SmartMixCandidate> candidates,
        IReadOnlyList<SmartMixUsedRange> blocked,
        SmartMixQueryMatches query,
        int variation
    )
    {
        List<(SmartMixCandidate Info, double Start, double End)> ranked = [];
        foreach (bool preferred in query.PreferredFolder is null
            ? new[] { false }
            : new[] { true, false })
        {
            // The second pass lets a video candidate's end run up to one frame into a later
            // candidate of the same source that overlaps it. For example, 4–6 beside 5–9 becomes
            // 4–6.0333.
            foreach (bool allowHeld in new[] { false, true })
            {
                ranked.Clear();
                foreach (
                    SmartMixCandidate candidate in candidates
                )
                {
                    if (
                        query.PreferredFolder is not null
                        && candidate.Preferred != preferred
                    )
                    {
                        continue;
                    }
                    double maximumEnd =
                        allowHeld && candidate.Info.Kind == MediaKind.Video
                            ? candidates
                                .Where(next => SourceComparer.Equals(next.Source, candidate.Source))
                                .Where(next => next.Start <= candidate.End + 0.000001 && next.End > candidate.End)
                                .Select(next => Math.Min(next.End, candidate.End + 1.0 / 30.0))
                                .DefaultIfEmpty(candidate.End)
                                .Max()
                            : candidate.End;
                    // The end is clamped to the video's duration. Images are clamped to 7200 s,
                    // but Free ignores those bounds for images and yields 0–5 when the image is
                    // unused.
                    IEnumerable<(double Start, double End)> free = Free(
                        candidate with
                        {
                            End = Math.Min(
                                candidate.Info.Kind == MediaKind.Image
                                    ? 2 * 3600
                                    : candidate.Info.Duration,
                                maximumEnd
                            ),
                        },
                        blocked
                    );
                    (double Start, double End) choice = free.FirstOrDefault(range =>
                        range.End - range.Start >= (1.0 / 30.0) - 0.000001
                    );
                    if (choice.End - choice.Start < (1.0 / 30.0) - 0.000001)
                    {
                        continue;
                    }
                    // At most 8 alternatives are collected.
                    if (
                        ranked.Count > 0 && ranked.Count >= 8
                    )
                    {
                        break;
                    }
                    // The scan stops at the first free candidate scoring more than 0.04 below the
                    // first one kept. For example, a best score of 0.30 stops the scan at 0.25.
                    // Lower candidates are reachable only if the list is ordered best first.
                    if (
                        ranked.Count > 0
                        && ranked[0].Info.Score - candidate.Score > 0.04
                    )
                    {
                        break;
                    }
                    ranked.Add((candidate, choice.Start, choice.End));
                }
                if (ranked.Count > 0)
                {
                    // The variation wraps around the list. For example, variant 5 with 3
                    // alternatives picks index 2.
                    return ranked[variation % ranked.Count];
                }
            }
        }
        return null;
    }

    /// <summary>
    /// For "tornerex", the pool is the union of every query's candidates, de-duplicated by source
    /// and range. Otherwise it is the stored segment list, falling back to the first query's
    /// candidates.
    /// </summary>
    private static IReadOnlyList<SmartMixCandidate> Pool(SmartMixSearchResult result)
    {
        if (result.Method == "tornerex")
        {
            return [
                .. result.Queries
                    .SelectMany(query => query.Candidates)
                    .DistinctBy(candidate => (Canonical(candidate.Source), candidate.Start, candidate.End)),
            ];
        }
        if (result.Segments.Count > 0)
        {
            return result.Segments;
        }
        return result.Queries.FirstOrDefault()?.Candidates ?? [];
    }

    /// <summary>
    /// Copies the ranges, treating null as empty. Any blank source, non-finite value, negative
    /// start or empty range throws. Sources are returned canonicalized.
    /// </summary>
    private static List<SmartMixUsedRange> ValidateUsed(
        IReadOnlyList<SmartMixUsedRange>? ranges
    )
    {
        List<SmartMixUsedRange> values = [.. ranges ?? []];
        if (
            values.Any(range =>
                string.IsNullOrWhiteSpace(range.Source)
                || !double.IsFinite(range.Start)
                || !double.IsFinite(range.End)
                || range.Start < 0
                || range.End <= range.Start
            )
        )
        {
            throw new IOException("已有选片记录无效，请重新检查任务。");
        }

        return [.. values.Select(range => range with { Source = Canonical(range.Source) })];
    }

    /// <summary>
    /// Sums the free seconds per source. An image counts 5 s only if no taken range names it. For
    /// video, overlapping candidate ranges are merged first. For example, ranges 0–4 and 3–8 with
    /// 2–5 taken leave 0–2 and 5–8, which is 5 s.
    /// </summary>
    private static double AvailableSeconds(
        IReadOnlyList<SmartMixCandidate> pool,
        IReadOnlyList<SmartMixUsedRange> used
    )
    {
        const double Frame = 1.0 / 30.0;
        double available = 0;
        foreach (IGrouping<string, SmartMixCandidate> group in pool.GroupBy(
                     candidate => Canonical(candidate.Source),
                     SourceComparer
                 ))
        {
            if (group.First().Info.Kind == MediaKind.Image)
            {
                if (
                    !used.Any(range =>
                        SourceComparer.Equals(Canonical(range.Source), group.Key)
                    )
                )
                {
                    available += 5;
                }

                continue;
            }
            foreach ((double start, double end) in Merge(
                         group.Select(candidate => (candidate.Start, candidate.End))
                     ))
            {
                SmartMixCandidate current = group.First() with
                {
                    Start = start,
                    End = end,
                };
                // Gaps shorter than a frame are not counted, matching the gaps Choose is willing
                // to pick.
                available += Free(current, used)
                    .Where(free => free.End - free.Start >= Frame - 0.000001)
                    .Sum(free => free.End - free.Start);
            }
        }

        return available;
    }

    /// <summary>
    /// Yields the parts of the candidate's range that no blocked range on the same source covers,
    /// in ascending order. For example, candidate 0–10 with 2–3 and 6–12 blocked yields 0–2 and
    /// 3–6.
    /// </summary>
    private static IEnumerable<(double Start, double End)> Free(
        SmartMixCandidate candidate,
        IReadOnlyList<SmartMixUsedRange> blocked
    )
    {
        string source = Canonical(candidate.Source);
        SmartMixUsedRange[] conflicts = [
            .. blocked.Where(range => SourceComparer.Equals(range.Source, source)),
        ];
        // An image is free as a whole (0–5) or not at all.
        if (candidate.Info.Kind == MediaKind.Image)
        {
            if (conflicts.Length == 0)
            {
                yield return (0, 5);
            }
            yield break;
        }

        // cursor marks the start of the next gap that could still be free. Merged conflicts are
        // walked in start order.
        double cursor = candidate.Start;
        foreach ((double start, double end) in Merge(
                     conflicts.Select(range => (range.Start, range.End))
                 ))
        {
            if (end <= cursor || start >= candidate.End)
            {
                continue;
            }
            if (start > cursor)
            {
                yield return (cursor, Math.Min(start, candidate.End));
            }
            cursor = Math.Min(candidate.End, Math.Max(cursor, end));
            if (cursor >= candidate.End)
            {
                yield break;
            }
        }

        if (cursor < candidate.End)
        {
            yield return (cursor, candidate.End);
        }
    }

    /// <summary>
    /// Sorts ranges by start, then end, and joins any range that begins within 0.000001 of the
    /// previous end. For example, (5,7), (0,3) and (3,4) become (0,4) and (5,7).
    /// </summary>
    private static List<(double Start, double End)> Merge(
        IEnumerable<(double Start, double End)> input
    )
    {
        List<(double Start, double End)> merged = [];
        foreach ((double start, double end) in input.OrderBy(range => range.Start)
                     .ThenBy(range => range.End))
        {
            if (merged.Count == 0 || start > merged[^1].End + 0.000001)
            {
                merged.Add((start, end));
            }
            else
            {
                merged[^1] = (merged[^1].Start, Math.Max(merged[^1].End, end));
            }
        }

        return merged;
    }

    /// <summary>
    /// GetFullPath resolves relative paths against the process's current directory and normalizes
    /// separators.
    /// </summary>
    private static string Canonical(string source) => Path.GetFullPath(source);

    internal static bool IsInFolder(string source, string folder) =>
        InFolder(source, folder);

    /// <summary>
    /// An absolute folder matches the source's own directory or anything beneath it. Any other
    /// folder text matches when any directory name in the path equals it, ignoring case and
    /// surrounding spaces. For example, "beach" matches a file in C:\clips\Beach.
    /// </summary>
    private static bool InFolder(string source, string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder))
        {
            return false;
        }
        string directory = Path.GetDirectoryName(Canonical(source)) ?? "";
        if (Path.IsPathFullyQualified(folder))
        {
            string root = Path.TrimEndingDirectorySeparator(Canonical(folder));
            return SourceComparer.Equals(directory, root)
                || directory.StartsWith(
                    root + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase
                );
        }

        return directory.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            .Any(name => SourceComparer.Equals(name, folder.Trim()));
    }

    /// <summary>
    /// An explicit folder is returned trimmed. Otherwise, the source directory whose final name, at
    /// least 2 characters long, appears in the query text is chosen, and the longest such name
    /// wins. For example, "sea view" beats "sea". Ties go to the first path in order.
    /// </summary>
    private static string? ResolveFolder(
        SmartMixQuery query,
        IReadOnlyList<VideoInfo> sources
    )
    {
        if (!string.IsNullOrWhiteSpace(query.PreferredFolder))
        {
            return query.PreferredFolder.Trim();
        }
        return sources
            .Select(source => Path.GetDirectoryName(Canonical(source.Path)))
            .Where(folder => folder is not null)
            .Cast<string>()
            .Distinct(SourceComparer)
            .Where(folder =>
                Path.GetFileName(folder).Length >= 2
                && query.Text.Contains(Path.GetFileName(folder), StringComparison.OrdinalIgnoreCase)
            )
            .OrderByDescending(folder => Path.GetFileName(folder).Length)
            .ThenBy(folder => folder, SourceComparer)
            .FirstOrDefault();
    }

    /// <summary>
    /// A read-only, per-query view over the shared pool. Items are ordered preferred-folder first,
    /// then by descending score, then by original index.
    /// </summary>
    private sealed class RankedCandidates : IReadOnlyList<SmartMixCandidate>
    {
        private readonly IReadOnlyList<SmartMixCandidate> pool;
        private readonly float[] scores;
        private readonly bool[] preferred;
        private readonly int[] order;

        internal RankedCandidates(
            IReadOnlyList<SmartMixCandidate> segments,
            float[] similarity,
            string? folder
        )
        {
            pool = segments;
            scores = similarity;
            // Folder membership is computed once per segment, not on each access.
            preferred = segments.Select(segment => InFolder(segment.Source, folder)).ToArray();
            order = Enumerable.Range(0, segments.Count)
                .OrderByDescending(index => preferred[index])
                .ThenByDescending(index => scores[index])
                .ThenBy(index => index)
                .ToArray();
        }

        public int Count => pool.Count;

        public SmartMixCandidate this[int index]
        {
            get
            {
                int source = order[index];
                // Each access returns a copy carrying this query's score and preference, so the
                // shared pool entries stay unchanged.
                return pool[source] with
                {
                    Score = scores[source],
                    Preferred = preferred[source],
                };
            }
        }

        public IEnumerator<SmartMixCandidate> GetEnumerator()
        {
            for (int index = 0; index < Count; index++)
            {
                yield return this[index];
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() =>
            GetEnumerator();
    }
}

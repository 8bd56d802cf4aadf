/*
 * Validates 128-value person feature vectors and picks distinct views among them, and picks whole
 * shots for a random mix. Normalize checks each vector and scales it to unit length. Union drops
 * exact repeats, and Select keeps views that are not near-duplicates using greedy farthest-first
 * picking, with Cosine as the similarity. The mix planner validates a session and its candidate
 * shots, then ranks usable shots by a per-session SHA-256 hash. It gives each source one shot when
 * the target allows, then fills toward the target under a hard cap without overlapping ranges.
 * Invalid input throws instead of being repaired.
 */
namespace VideoWorkbench;

using System.Globalization;
using System.Security.Cryptography;
using System.Text;

/// <summary>Evidence and multi-view math for saved person references.</summary>
internal static class V4PeopleReferences
{
    /// <summary>
    /// Select accepts at most this many vectors after exact de-duplication.
    /// </summary>
    internal const int MaximumEvidence = 512;
    internal const int MaximumReportEvidence = 4096;
    /// <summary>
    /// Upper bound on the number of views Select may return.
    /// </summary>
    internal const int MaximumActive = 32;
    /// <summary>
    /// Select's near-duplicate filter treats two views whose cosine is at least this as the same
    /// view.
    /// </summary>
    internal const double NearDuplicateCosine = 0.995;

    internal static double[] Normalize(double[] value)
    {
        // A null array, any length other than 128, or any non-finite component or one above 1.001
        // in magnitude is rejected.
        if (value is not { Length: 128 }
            || value.Any(number => !double.IsFinite(number) || Math.Abs(number) > 1.001))
        {
            throw new IOException("人物视角特征无效，请保留任务后重新检查。");
        }
        var norm = Math.Sqrt(value.Sum(number => number * number));
        // A zero or near-zero vector has no direction, so it is rejected rather than divided.
        if (!double.IsFinite(norm) || norm < 1e-6)
        {
            throw new IOException("人物视角特征为空，未修改已保存人物。");
        }
        // Both branches return a new array. A vector already of unit length within 1e-12 is copied
        // unscaled.
        return Math.Abs(norm - 1) < 1e-12 ? value.ToArray() : value.Select(number => number / norm).ToArray();
    }

    /// <summary>
    /// Keeps first-then-second order and the first copy of each vector. Any invalid vector throws
    /// and aborts the whole union.
    /// </summary>
    internal static double[][] Union(IEnumerable<double[]> first, IEnumerable<double[]> second)
    {
        var result = new List<double[]>();
        var exact = new HashSet<string>(StringComparer.Ordinal);
        foreach (var value in first.Concat(second))
        {
            var normalized = Normalize(value);
            // The key is built after normalizing with round-trip formatting, so vectors differing
            // only in scale collapse to one entry, while unit vectors that differ by one bit stay
            // separate.
            var key = string.Join(',', normalized.Select(number => number.ToString("R", CultureInfo.InvariantCulture)));
            if (!exact.Add(key)) continue;
            result.Add(normalized);
        }
        return [.. result];
    }

    /// <summary>
    /// Reference evidence is unioned first, so its copy is the one kept when an embedding repeats
    /// it.
    /// </summary>
    internal static double[][] Evidence(V4Person person) => Union(person.ReferenceEvidence, person.Embeddings);

    /// <summary>Greedily keeps distinct views so moving/wide and upper/lower poses both reach a bounded report.</summary>
    internal static double[][] Select(IEnumerable<double[]> evidence, int maximum, double[]? anchor = null)
    {
        if (maximum is < 1 or > MaximumActive) throw new ArgumentOutOfRangeException(nameof(maximum));
        // The anchor is unioned first, so it becomes candidates[0] and is always the first
        // selected view.
        var limited = Union(anchor is null ? [] : [anchor], evidence);
        // The count limit is applied after exact de-duplication but before the near-duplicate
        // filter.
        if (limited.Length == 0 || limited.Length > MaximumEvidence)
        {
            throw new IOException("人物视角证据数量无效，未覆盖已确认的参考。");
        }
        var candidates = new List<double[]>();
        foreach (var value in limited)
        {
            // Each vector is compared only with candidates already kept, so earlier vectors win.
            // The first vector always survives, which keeps candidates non-empty.
            if (!candidates.Any(existing => Cosine(existing, value) >= NearDuplicateCosine)) candidates.Add(value);
        }
        var selected = new List<double[]> { candidates[0] };
        candidates.RemoveAt(0);
        // Each round adds the candidate whose most similar selected view is least similar. Example
        // with maximum 2: after A, a candidate B at cosine 0.9 to A and a candidate C at 0.2 yield
        // C.
        while (selected.Count < maximum && candidates.Count > 0)
        {
            var bestCandidate = 0;
            var bestScore = double.PositiveInfinity;
            for (var index = 0; index < candidates.Count; index++)
            {
                var score = selected.Max(existing => Cosine(existing, candidates[index]));
                // Only an improvement beyond 1e-12 replaces the best, so on ties the earlier
                // candidate keeps the slot.
                if (score < bestScore - 1e-12)
                {
                    bestScore = score;
                    bestCandidate = index;
                }
            }
            selected.Add(candidates[bestCandidate]);
            candidates.RemoveAt(bestCandidate);
        }
        return selected.Select(value => value.ToArray()).ToArray();
    }

    internal static double Cosine(double[] first, double[] second)
    {
        double sum = 0;
        // The dot product equals the cosine only because callers pass 128-long unit vectors.
        // Clamping removes rounding just past ±1.
        for (var index = 0; index < 128; index++) sum += first[index] * second[index];
        return Math.Clamp(sum, -1, 1);
    }
}

/// <summary>Centralises exact-shot random mixing selection and deterministic stable tie-breaking.</summary>
internal static class V4RandomMixPlan
{
    private sealed record Ranked(V4ShortDramaShot Shot, string Rank);

    /// <summary>
    /// The same session and source range always give the same hash, so the order repeats within a
    /// session but differs between sessions. The shot Id is not part of the hash.
    /// </summary>
    private static string Rank(Guid sessionId, V4ShortDramaShot shot) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('|',
        sessionId.ToString("D"), shot.SourceId.ToString("D"), shot.Start.ToString("R", CultureInfo.InvariantCulture), shot.End.ToString("R", CultureInfo.InvariantCulture)))));

    /// <summary>
    /// Ranges must share more than 1 ms to count as overlapping. Example: 0–5 and 4.9995–8 on one
    /// source do not overlap, because 4.9995 is not below 4.999.
    /// </summary>
    private static bool Overlaps(V4ShortDramaShot left, V4ShortDramaShot right) =>
        left.SourceId == right.SourceId && left.Start < right.End - .001 && right.Start < left.End - .001;

    /// <summary>
    /// Because &amp;&amp; binds before ||, the dialogue check is skipped when narration is
    /// requested and transition narration is off. Otherwise a shot fails if any cue overlaps it by
    /// more than 40 ms while also running more than 40 ms past one of its edges. Example: a shot at
    /// 10–20 s with a cue at 19–22 s cuts that line.
    /// </summary>
    private static bool CompleteDialogue(V4ShortDramaSession session, V4ShortDramaShot shot, V4ShortDramaSource source) =>
        session.NarrationRequested && !V5TransitionNarration.Enabled(session) || !V4ShortDramaCloud.Dialogue(source).Any(cue =>
            cue.Start < shot.End - .04 && cue.End > shot.Start + .04 && (cue.Start < shot.Start - .04 || cue.End > shot.End + .04));

    /// <summary>Selects whole cached shots under a target/hard cap. Never synthesises or overlaps a range.</summary>
    internal static List<Guid> Select(
        V4ShortDramaSession session,
        IReadOnlyList<V4ShortDramaShot> candidates,
        double targetSeconds,
        double maxSeconds)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(candidates);
        if (session.Id == Guid.Empty || !double.IsFinite(targetSeconds) || !double.IsFinite(maxSeconds)
            || targetSeconds <= 0 || maxSeconds <= 0 || maxSeconds > 300
            || targetSeconds > maxSeconds)
            throw new IOException("随机混剪需要有效任务和不超过300秒的目标、硬时长容量。");
        // Source numbers must be exactly 1..N in some order, and ids must be unique.
        if (session.Sources is not { Count: >= 1 and <= 10 } || session.Sources.Any(source =>
                source == null || source.Id == Guid.Empty || source.Info == null || !double.IsFinite(source.Info.Duration) || source.Info.Duration <= 0)
            || session.Sources.Select(source => source.Id).Distinct().Count() != session.Sources.Count
            || !session.Sources.Select(source => source.Number).Order().SequenceEqual(Enumerable.Range(1, session.Sources.Count)))
            throw new IOException("随机混剪需要1至10个有效来源，集号必须唯一且按1至N排列。");
        if (session.Sources.Count > 1 && session.EpisodesConfirmed != true)
            throw new IOException("随机多集混剪需要用户先确认同剧及集序，不能猜测分集关联。");
        if (candidates.Count > 2000 || candidates.Any(shot => shot == null || shot.Id == Guid.Empty)
            || candidates.Select(shot => shot.Id).Distinct().Count() != candidates.Count)
            throw new IOException("随机混剪候选编号无效或重复，每次最多2000个候选。");
        var sources = session.Sources.ToDictionary(source => source.Id);
        foreach (var shot in candidates)
        {
            // A shot outside its source's duration, or shorter than the fixed minimum, fails the
            // whole call instead of being skipped.
            if (!sources.TryGetValue(shot.SourceId, out var source)
                || !double.IsFinite(shot.Start) || !double.IsFinite(shot.End)
                || shot.Start < 0 || shot.End > source.Info.Duration + .001
                || shot.Seconds < 0.03233333333333333)
                throw new IOException("随机候选没有对应来源或范围越界，不会猜测、裁切或替换原范围。");
        }

        // Shots longer than the hard cap, or that cut dialogue, are dropped without error. The
        // rest are ordered by hash, with Id breaking equal hashes.
        var ranked = candidates.Where(shot => shot.Seconds <= maxSeconds && CompleteDialogue(session, shot, sources[shot.SourceId]))
            .Select(shot => new Ranked(shot, Rank(session.Id, shot))).OrderBy(item => item.Rank, StringComparer.Ordinal)
            .ThenBy(item => item.Shot.Id).ToArray();
        var chosen = new List<V4ShortDramaShot>();
        var used = new HashSet<Guid>();
        var seconds = 0d;
        // Eligible reads the running total, so its cap shrinks as shots are added.
        bool Eligible(V4ShortDramaShot shot) => !used.Contains(shot.Id) && shot.Seconds <= maxSeconds - seconds
            && chosen.All(previous => !Overlaps(previous, shot));
        void Add(V4ShortDramaShot shot)
        {
            chosen.Add(shot);
            used.Add(shot.Id);
            seconds += shot.Seconds;
        }
        // Groups follow source Number, and each minimum comes from the already filtered shots.
        var groups = ranked.GroupBy(item => item.Shot.SourceId).OrderBy(group => sources[group.Key].Number)
            .Select(group => group.ToArray()).ToArray();
        var minimums = groups.Select(group => group.Min(item => item.Shot.Seconds)).ToArray();
        // When every source's shortest shot fits the target, each source is first represented by its
        // highest-ranked eligible shot, in source order, while reserving room for the remaining sources.
        if (groups.Length > 1 && groups.Length <= 24 && minimums.Sum() <= targetSeconds)
        {
            var remainingReserve = minimums.Sum();
            for (var groupIndex = 0; groupIndex < groups.Length; groupIndex++)
            {
                remainingReserve -= minimums[groupIndex];
                // Because targetSeconds never exceeds maxSeconds, this reduces to the target.
                // Example: target 60 with minimums 5, 8 and 10 gives the first source an allowance
                // of 60−18=42. If it takes 30 s, the second source gets 60−30−10=20.
                var allowance = Math.Min(targetSeconds, maxSeconds) - seconds - remainingReserve;
                var cut = groups[groupIndex].FirstOrDefault(item => Eligible(item.Shot) && item.Shot.Seconds <= allowance + 1e-9);
                // A source with no fitting shot is left out here, but the fill pass may still add
                // one from it.
                if (cut != null) Add(cut.Shot);
            }
        }
        // Stops at 24 shots, when the target is reached, or when nothing stays eligible.
        while (chosen.Count < 24 && seconds < targetSeconds - 1e-9)
        {
            var remaining = targetSeconds - seconds;
            var eligible = ranked.Where(item => Eligible(item.Shot)).ToArray();
            if (eligible.Length == 0) break;
            // Prefer the best complete shot that still fits the remaining target; overshoot only when no
            // smaller candidate fits, taking the shortest one within the hard cap.
            var cut = eligible.FirstOrDefault(item => item.Shot.Seconds <= remaining + 1e-9)
                ?? eligible.OrderBy(item => item.Shot.Seconds).ThenBy(item => item.Rank, StringComparer.Ordinal).ThenBy(item => item.Shot.Id).First();
            // An overshooting shot is longer than the remaining target, so the loop ends after it.
            // Example: with a target of 30, 26 s chosen, only 6 s and 9 s shots eligible and a cap
            // of 40, the 6 s shot is added for 32 s.
            Add(cut.Shot);
        }
        // Only the silent path is reordered by source and range; with narration the ranking order is kept.
        if (!session.NarrationRequested)
            chosen = [.. chosen.OrderBy(shot => sources[shot.SourceId].Number).ThenBy(shot => shot.Start).ThenBy(shot => shot.End).ThenBy(shot => shot.Id)];
        // Returns an empty list when no candidate survives the filters.
        return [.. chosen.Select(shot => shot.Id)];
    }
}

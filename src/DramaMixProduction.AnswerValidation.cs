/*
 * Checks and normalises planner answers for drama-mix analysis stages before they are stored. An
 * episode-analysis stage must return one to six beats, each tied to allowed sentences that no
 * other beat reuses and that follow confirmed episode and time order. Every other stage must
 * return storyline plans built only from the request's beats, bounded in size and duration, and
 * unique by clip signature, with causal links quoting both ends. The file also maps errors to user
 * messages, rechecks sources and the analysis fingerprint, freezes music, and routes analysis
 * between the flow-1 resume path and the current flow.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace VideoWorkbench;

internal static partial class DramaMixProduction
{
    /// <summary>
    /// Splits on the stage name. Analysis stages return beats with no plans, and plan stages return
    /// plans with no beats. Any failed rule throws IOException rather than trimming or reordering
    /// the answer.
    /// </summary>
    static DramaMixRecommendation ValidateAnswer(DramaMixAnalysis analysis, DramaMixStage stage, DramaMixRecommendation answer)
    {
        if (answer?.Beats == null || answer.Plans == null) throw new IOException("剧情分析未返回完整内容，请核对提交结果。");
        // ToDictionary throws if two candidates share an Id, so the pool must have unique ids.
        var candidates = Pool(analysis).ToDictionary(candidate => candidate.Id);
        var order = analysis.Episodes.ToDictionary(episode => episode.Id, episode => episode.Position);
        if (stage.Request.Stage == "分集分析")
        {
            if (answer.Beats.Count is < 1 or > 6 || answer.Plans.Count > 0) throw new IOException("分集分析应返回1至6个有真实原句依据的事件，请核对结果。");
            // The used set spans all beats of one answer, so a sentence already claimed by an
            // earlier beat fails Add and rejects the whole answer.
            var allowed = stage.Request.Candidates.Select(candidate => candidate.Id).ToHashSet(); var used = new HashSet<Guid>();
            var beats = new List<DramaMixBeat>();
            for (var index = 0; index < answer.Beats.Count; index++)
            {
                var beat = answer.Beats[index];
                if (beat == null || string.IsNullOrWhiteSpace(beat.Title) || beat.Title.Length > 80 || string.IsNullOrWhiteSpace(beat.Summary) || beat.Summary.Length > 800 || beat.SentenceIds == null || beat.SentenceIds.Count is < 1 or > 150 || beat.SentenceIds.Any(id => !allowed.Contains(id) || !used.Add(id)) || beat.Quotes == null || beat.Quotes.Count is < 1 or > 6 || beat.Quotes.Any(quote => quote == null || !beat.SentenceIds.Contains(quote.SentenceId))) throw new IOException("事件来源、次序或引用不完整，不能重复句子凑剧情，请先核对结果。");
                // Each quote is aligned verbatim to its own sentence before storage; only whitespace
                // may be realigned.
                var quotes = beat.Quotes.Select(quote => Quote(quote, candidates)).ToList();
                // Consecutive sentences may not go back to an earlier episode, and within one
                // episode may not start earlier by more than 0.02 seconds. For example, starts of
                // 10.01 then 10.00 pass, while 10.05 then 10.00 fail.
                if (beat.SentenceIds.Zip(beat.SentenceIds.Skip(1)).Any(pair => order[candidates[pair.First].EpisodeId] > order[candidates[pair.Second].EpisodeId] || candidates[pair.First].EpisodeId == candidates[pair.Second].EpisodeId && candidates[pair.First].Start > candidates[pair.Second].Start + .02)) throw new IOException("事件倒置了已确认集序或原句时间，请核对剧情分析结果。");
                // The beat Id comes from hashing the stage id and the beat index, with the first
                // 32 characters parsed as a hyphen-free Guid. The same stage and position
                // therefore always produce the same Id.
                beats.Add(beat with { Id = Guid.ParseExact(DubbingProject.Hash(stage.Id + "." + index).Substring(0, 32), "N"), Quotes = quotes });
            }
            return new(beats, []);
        }
        // A versioned stage (VersionNumber above zero) must return exactly one plan. Otherwise the
        // count must equal the configured number of versions.
        if (answer.Beats.Count > 0 || answer.Plans.Count != (stage.VersionNumber > 0 ? 1 : analysis.Options.Versions)) throw new IOException("剧情方案数量与要求不同，请核对结果，不能复制同一方案凑份数。");
        var available = stage.Request.Beats.ToDictionary(beat => beat.Id);
        var unique = new HashSet<string>(); var plans = new List<DramaMixSuggestedPlan>();
        foreach (var plan in answer.Plans)
        {
            // Beat ids must be distinct within a plan and must all come from this stage's request.
            // Links are optional, up to 100.
            if (plan == null || string.IsNullOrWhiteSpace(plan.Name) || plan.Name.Length > 100 || string.IsNullOrWhiteSpace(plan.Storyline) || plan.Storyline.Length > 2000 || plan.BeatIds == null || plan.BeatIds.Count is < 1 or > 600 || plan.BeatIds.Distinct().Count() != plan.BeatIds.Count || plan.BeatIds.Any(id => !available.ContainsKey(id)) || plan.Links == null || plan.Links.Count > 100) throw new IOException("剧情线引用了不存在或重复的事件，请先核对分析结果。");
            // Sentences are flattened in the plan's beat order, so the ordering check below also
            // covers the joins between beats.
            var selectedIds = plan.BeatIds.SelectMany(id => available[id].SentenceIds).ToList();
            // The limits are 1500 sentences and 7200 seconds of summed duration. A sentence shared
            // by two chosen beats counts as a duplicate and fails.
            if (selectedIds.Count > 1500 || selectedIds.Distinct().Count() != selectedIds.Count || selectedIds.Sum(id => candidates[id].End - candidates[id].Start) > 7200 || selectedIds.Zip(selectedIds.Skip(1)).Any(pair => order[candidates[pair.First].EpisodeId] > order[candidates[pair.Second].EpisodeId] || candidates[pair.First].EpisodeId == candidates[pair.Second].EpisodeId && candidates[pair.First].Start > candidates[pair.Second].Start + .02)) throw new IOException("方案超出1500句或2小时，或倒置了集序和对白，请核对，不会截掉句子或自动改排。");
            var byEpisode = analysis.Episodes.ToDictionary(episode => episode.Id);
            // The signature uses episode content hash and clip times rather than beat or sentence
            // ids. Two plans picking the same clips in the same order collide even with different
            // names.
            var signature = Hash(selectedIds.Select(id => new { byEpisode[candidates[id].EpisodeId].Sha256, candidates[id].Start, candidates[id].End }));
            if (!unique.Add(signature)) throw new IOException("两份选段相同，请核对结果；不能仅改标题当独立剧情方案。");
            var selected = selectedIds.ToHashSet();
            var links = new List<DramaMixCausalLink>();
            foreach (var link in plan.Links)
            {
                // The source beat must appear before the target beat in the plan's BeatIds. A link
                // also needs two to six non-null quotes.
                if (link == null || !plan.BeatIds.Contains(link.FromBeatId) || !plan.BeatIds.Contains(link.ToBeatId) || plan.BeatIds.IndexOf(link.FromBeatId) >= plan.BeatIds.IndexOf(link.ToBeatId) || string.IsNullOrWhiteSpace(link.Explanation) || link.Explanation.Length > 500 || link.Quotes == null || link.Quotes.Count is < 2 or > 6 || link.Quotes.Any(quote => quote == null)) throw new IOException("因果说明没有对应的先后事件和引用，请核对，未确定的关系不能当作已验证事实。");
                var from = available[link.FromBeatId].SentenceIds.ToHashSet(); var to = available[link.ToBeatId].SentenceIds.ToHashSet();
                // Every quote must come from one of the two linked beats, and each beat must
                // supply at least one quote.
                if (link.Quotes.Any(quote => !from.Contains(quote.SentenceId) && !to.Contains(quote.SentenceId)) || !link.Quotes.Any(quote => from.Contains(quote.SentenceId)) || !link.Quotes.Any(quote => to.Contains(quote.SentenceId))) throw new IOException("引用不对应前后事件，请回看核对；不会把其它片段的引用当成因果依据。");
                // The explanation is passed through VisibleText with the same 500 limit checked
                // above, and the quotes are realigned like beat quotes.
                links.Add(link with { Explanation = StudioUserText.VisibleText(link.Explanation, 500), Quotes = link.Quotes.Select(quote => Quote(quote, candidates)).ToList() });
            }
            plans.Add(plan with { Name = StudioUserText.VisibleText(plan.Name, 100), Storyline = StudioUserText.VisibleText(plan.Storyline, 2000), Links = links });
        }
        return new([], plans);
    }
    static string Reason(Exception exception)
    {
        // The type pattern applies first. Only HttpRequestException or IOException whose message
        // names a missing model, in any case, gets the service-switch guidance.
        if (exception is HttpRequestException or IOException && (exception.Message.Contains("model_not_found", StringComparison.OrdinalIgnoreCase) || exception.Message.Contains("Model not exist", StringComparison.OrdinalIgnoreCase))) return "所选剧情分析服务暂不可用，请到剧情与方案页，展开更多设置，选择可用的文字分析服务；已成功分析保留，需要重新提交的部分请先核对提交。";
        return StudioUserText.Reason(exception);
    }
    static async Task CheckAnalysisSourcesAsync(DramaMixSession session, DramaMixAnalysis analysis, CancellationToken token)
    {
        // Only episodes that supply at least one pooled candidate have their source files checked.
        var pool = Pool(analysis); var used = pool.Select(candidate => candidate.EpisodeId).ToHashSet();
        foreach (var episode in analysis.Episodes.Where(episode => used.Contains(episode.Id))) await ContentExtractProduction.CheckSourceAsync(episode.Info, episode.Sha256, token);
        // The order must still be confirmed, and options, snapshots and candidates must reproduce
        // the stored fingerprint. Otherwise resuming would mix answers from different inputs.
        if (!OrderConfirmed(session) || Fingerprint(session.Options, Snapshots(session), Candidates(session)) != analysis.Fingerprint) throw new IOException("当前剧集、选择、对白或分析设置与这份记录不同。请恢复这份分析原来的用途、目标、要求和服务后继续，或主动建立新分析；当前选择、已成功分析和方案保留，不会自动重提。");
    }
    static async Task SyncDefaultsAsync(DramaMixSession session, string folder, CancellationToken token)
    {
        // Output settings are copied through Clone before saving, so the content options do not
        // hold the session's own instance.
        session.Content.Options.Output = session.Options.Output.Clone();
        session.Content.Options.TargetSeconds = session.Options.TargetSeconds;
        await session.Content.SaveOptionsAsync(DramaMixSession.ContentFolder(folder), token);
    }
    static async Task FreezeOutputAsync(ContentExtractOutput output, CancellationToken token)
    {
        output.Validate();
        // Without music the hash is cleared so a stale value does not outlive the removed track.
        if (output.Music == null) { output.MusicHash = ""; return; }
        await VideoMixProduction.CheckSourceAsync(output.Music, token);
        var hash = await ProjectTransport.HashAsync(output.Music.Path, token);
        // An empty stored hash means the first freeze, which records the current hash. A non-empty
        // one must match, or the run stops before anything is submitted.
        if (output.MusicHash.Length > 0 && output.MusicHash != hash) throw new IOException("背景音乐内容已变化，请重新选择音乐后再分析；原方案和成片保留，本次尚未提交新的分析。");
        output.MusicHash = hash;
    }
    internal static Task<DramaMixAnalysis> AnalyzeAsync(DramaMixSession session, string folder, Action<DramaMixProgress> progress, CancellationToken token, IDramaMixPlanner? planner = null) => AnalyzeEntryAsync(session, folder, progress, token, planner, false);
    internal static Task<DramaMixAnalysis> StartVersionedAnalysisAsync(DramaMixSession session, string folder, Action<DramaMixProgress> progress, CancellationToken token, IDramaMixPlanner? planner = null) => AnalyzeEntryAsync(session, folder, progress, token, planner, true);
    /// <summary>
    /// The work runs on the thread pool with the caller's token. The fingerprint is computed from
    /// the live session before any route is chosen.
    /// </summary>
    static Task<DramaMixAnalysis> AnalyzeEntryAsync(DramaMixSession session, string folder, Action<DramaMixProgress> progress, CancellationToken token, IDramaMixPlanner? planner, bool explicitVersioned) => Task.Run(async () =>
    {
        var fingerprint = Fingerprint(session.Options, Snapshots(session), Candidates(session));
        // The flow-1 path is taken only for a non-versioned call when no flow-2 record matches the
        // current fingerprint but a flow-1 record does.
        if (!explicitVersioned && !session.Analyses.Any(analysis => analysis.FlowVersion == 2 && analysis.Fingerprint == fingerprint) && session.Analyses.Any(analysis => analysis.FlowVersion == 1 && analysis.Fingerprint == fingerprint)) return await AnalyzeLegacyAsync(session, folder, progress, token, planner);
        return await AnalyzeAsync(folder, session, token, planner, progress);
    }, token);

    /// <summary>
    /// Resumes a flow-1 analysis (one combination stage for all versions) without resubmitting
    /// stages that already answered.
    /// </summary>
    static Task<DramaMixAnalysis> AnalyzeLegacyAsync(DramaMixSession session, string folder, Action<DramaMixProgress> progress, CancellationToken token, IDramaMixPlanner? planner)
        => Task.Run(() => new AnalyzeWork { folder = folder, session = session, token = token, progress = progress, planner = planner ?? new TornerexDramaMixPlanner() }.AnalyzeAsync(), token);
    /// <summary>
    /// A stored evidence fingerprint is preferred, and an empty one is recomputed from options,
    /// episodes and pool.
    /// </summary>
    static string EvidenceKey(DramaMixAnalysis analysis) => analysis.EvidenceFingerprint.Length > 0 ? analysis.EvidenceFingerprint : EvidenceFingerprint(analysis.Options, analysis.Episodes, Pool(analysis));
    /// <summary>
    /// This builds the same shape of anonymous objects as SelectionSignature, so saved picks and a
    /// fresh selection hash comparably.
    /// </summary>
    static string PickSignature(IEnumerable<ContentExtractPick> picks) => Hash(picks.Select(pick => new { pick.Sha256, pick.Start, pick.End }));
    static string SelectionSignature(DramaMixAnalysis analysis, IEnumerable<Guid> ids)
    {
        var pool = Pool(analysis).ToDictionary(candidate => candidate.Id);
        var episodes = analysis.Episodes.ToDictionary(episode => episode.Id);
        return Hash(ids.Select(id => new { episodes[pool[id].EpisodeId].Sha256, pool[id].Start, pool[id].End }));
    }
    static IReadOnlyList<DramaMixPlan> ScopedPlans(DramaMixSession session, DramaMixAnalysis analysis)
    {
        var key = EvidenceKey(analysis);
        var allowed = Pool(analysis).Select(candidate => candidate.Id).ToHashSet();
        // Analyses sharing the evidence key are read in reverse stored order, skipping empty plan
        // ids and repeats. Single throws if a listed plan is absent or stored twice. Plans with
        // any pick outside this pool are dropped.
        return [.. session.Analyses.Where(item => EvidenceKey(item) == key).Reverse().SelectMany(item => item.PlanIds).Where(id => id != Guid.Empty).Distinct().Select(id => session.Plans.Single(plan => plan.Id == id)).Where(plan => plan.Picks.All(pick => allowed.Contains(pick.SentenceId)))];
    }
    static DramaMixRecommendation ValidateVersionAnswer(DramaMixSession session, DramaMixAnalysis analysis, DramaMixStage stage, DramaMixRecommendation answer)
    {
        // Non-versioned stages need no cross-plan check beyond ValidateAnswer.
        var recommendation = ValidateAnswer(analysis, stage, answer); if (stage.VersionNumber == 0) return recommendation;
        var beats = stage.Request.Beats.ToDictionary(beat => beat.Id);
        var signature = SelectionSignature(analysis, recommendation.Plans[0].BeatIds.SelectMany(id => beats[id].SentenceIds));
        // The stage's own slot is excluded, so re-validating a version does not clash with its
        // earlier successful plan.
        var own = analysis.PlanIds[stage.VersionNumber - 1];
        if (ScopedPlans(session, analysis).Any(plan => plan.Id != own && PickSignature(plan.Picks) == signature)) throw new IOException("两份选段相同：这一份与已成功方案使用了同一序列，请核对答复；成功份保留，不能只改标题凑数量。");
        return recommendation;
    }
}

/*
 * Runs the work behind drama mix production: recognizing episodes, removing an episode, and
 * analysing a session into saved plans. Each of the three work classes has its inputs set as
 * fields and then takes a lease on the task folder. It calls CheckPersistedAsync, changes the
 * session and saves it. Analysis reuses or creates an analysis keyed by a fingerprint and runs its
 * stages in order through AnalyzeScope.RunStageAsync. When every stage is per-episode it adds one
 * combining stage, then turns the last stage's answer into plans. The small helper classes hold
 * sets or dictionaries and expose predicates and a comparer for use as delegates.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using WpfApplication = System.Windows.Application;
using WpfButton = System.Windows.Controls.Button;
using WpfColor = System.Windows.Media.Color;
using WpfCursors = System.Windows.Input.Cursors;
using WpfMouse = System.Windows.Input.Mouse;
using WpfMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;


namespace VideoWorkbench;

internal static partial class DramaMixProduction
{
    private sealed partial class AnalysisChecks
    {
        /// <summary>
        /// True only when the request's Stage is exactly "分集分析", the per-episode stage AnalyzeAsync
        /// builds for each part; the combining stage uses "剧情组合".
        /// </summary>
        internal bool IsEpisodeStage(DramaMixStage stage)
        {
            return stage.Request.Stage == "分集分析";
        }

        /// <summary>
        /// Guid.Empty marks an unfilled slot, as in an analysis's PlanIds list.
        /// </summary>
        internal bool IsAssigned(Guid id)
        {
            return id != Guid.Empty;
        }
    }

    /// <summary>
    /// The caller fills every field before calling RecognizeEpisodesAsync; the null! fields have no
    /// defaults.
    /// </summary>
    private sealed class RecognizeWork
    {
        public string folder = null!;
        public DramaMixSession session = null!;
        public IEnumerable<Guid> episodeIds = null!;
        public Action<DramaMixProgress>? progress;
        public CancellationToken token;
        public IContentExtractRecognizer recognizer = null!;

        internal async Task RecognizeEpisodesAsync()
        {
            // The lease is held by await using until the method exits, so it also covers the save
            // in the finally block.
            await using FileStream lease = Lease(folder);
            await CheckPersistedAsync(session, folder);
            // Duplicates are removed first, so {a, a, b} sends [a, b] to recognition once each.
            Guid[] ids = episodeIds.Distinct().ToArray();
            // Every id is looked up through Episode before recognition starts, so anything it
            // raises comes before content is touched.
            foreach (Guid id in ids)
            {
                Episode(session, id);
            }

            try
            {
                await ContentExtractProduction.RecognizeAsync(session.Content, ids, DramaMixSession.ContentFolder(folder), Progress(session, progress), token, recognizer);
            }
            finally
            {
                // Runs whether recognition finishes, fails or is cancelled, so partial results are
                // reconciled and persisted. The save takes no token, so cancellation cannot skip
                // it.
                Reconcile(session);
                await session.SaveCoreAsync(folder);
            }
        }
    }

    private sealed class RemoveEpisodeWork
    {
        public string folder = null!;
        public DramaMixSession session = null!;
        public Guid episodeId;
        public CancellationToken token;
        internal async Task RemoveEpisodeAsync()
        {
            await using FileStream lease = Lease(folder);
            await CheckPersistedAsync(session, folder);
            DramaMixEpisode episode = Episode(session, episodeId);

            // Refuses removal when any content plan picks from this episode or any analysis
            // snapshot lists it. The check comes before any change, so a refusal leaves the
            // session untouched.
            if (session.Content.Plans.Any(delegate(ContentExtractPlan plan) { return plan.Picks.Any(delegate(ContentExtractPick pick) { return pick.SourceId == episodeId; }); }) || session.Analyses.Any(delegate(DramaMixAnalysis analysis) { return analysis.Episodes.Any((DramaMixEpisodeSnapshot item) => item.Id == episodeId); }))
            {
                throw new IOException("这集已经被方案或分析引用，请使用跳过或另建任务；已有剧情依据和成片保留。");
            }

            // The removed-id history is capped: once it holds 1000 ids no further episode can be
            // removed from this task.
            if (session.RemovedEpisodeIds.Count >= 1000)
            {
                throw new IOException("这份任务的历史修改较多，请另建任务；原文件保留。");
            }

            session.Episodes.Remove(episode);
            session.RemovedEpisodeIds.Add(episodeId);
            // The confirmed episode order no longer matches after a removal, so its hash is
            // cleared.
            session.ConfirmedOrderHash = "";
            // Selected sentence ids that belong to the removed episode's source are dropped from
            // the options.
            HashSet<Guid> ids = episode.Source.Sentences.Select((ContentExtractSentence sentence) => sentence.Id).ToHashSet();
            session.Options.SelectedSentenceIds.RemoveAll(ids.Contains);
            // Order of persistence: the index first, then the content source is removed, then the
            // core session is saved.
            await session.SaveIndexAsync(folder, token);
            await ContentExtractProduction.RemoveSourceAsync(session.Content, episodeId, DramaMixSession.ContentFolder(folder), token);
            await session.SaveCoreAsync(folder, token);
        }
    }

    /// <summary>
    /// Sorts candidates by their episode's position, then by start time. Example: A in the episode
    /// at position 2 starting at 5.0 and B at position 1 starting at 40.0 gives B before A.
    /// </summary>
    private sealed class CandidateOrder
    {
        /// <summary>
        /// Lookups in these dictionaries throw KeyNotFoundException for ids they do not hold.
        /// </summary>
        public Dictionary<Guid, DramaMixCandidate> candidates = null!;
        public Dictionary<Guid, int> episodeOrder = null!;
        public Dictionary<Guid, DramaMixBeat> available = null!;
        public Func<DramaMixQuote, DramaMixQuote>? quoteMap;
        public Func<(Guid, Guid), bool>? outOfOrder;
        public Func<Guid, bool>? unavailable;
        public Func<Guid, IEnumerable<Guid>>? sentencesOf;
        public Func<Guid, double>? durationOf;
        public Func<(Guid, Guid), bool>? linkReversed;
        public Func<DramaMixQuote, DramaMixQuote>? quoteRemap;
        internal int Compare(Guid left, Guid right)
        {
            DramaMixCandidate first = candidates[left];
            DramaMixCandidate second = candidates[right];
            int order = episodeOrder[first.EpisodeId].CompareTo(episodeOrder[second.EpisodeId]);
            if (order != 0)
            {
                return order;
            }

            return first.Start.CompareTo(second.Start);
        }

        internal DramaMixQuote MapQuote(DramaMixQuote quote)
        {
            return Quote(quote, candidates);
        }

        internal bool IsOutOfOrder((Guid, Guid) pair)
        {
            // True only when the first id sorts strictly after the second; two candidates with the
            // same episode and start are not out of order.
            return Compare(pair.Item1, pair.Item2) > 0;
        }

        internal bool IsUnavailable(Guid id)
        {
            return !available.ContainsKey(id);
        }

        internal IEnumerable<Guid> SentencesOf(Guid id)
        {
            return available[id].SentenceIds;
        }

        internal double DurationOf(Guid id)
        {
            // Length in the units of Start and End, e.g. End 12.5 and Start 10.0 give 2.5.
            return candidates[id].End - candidates[id].Start;
        }

        internal bool IsLinkReversed((Guid, Guid) pair)
        {
            return Compare(pair.Item1, pair.Item2) > 0;
        }

        internal DramaMixQuote RemapQuote(DramaMixQuote quote)
        {
            return Quote(quote, candidates);
        }
    }

    /// <summary>
    /// IsRejected has a side effect: it records each accepted id in used. With allowed {x}, x gives
    /// false, a second x gives true, and y gives true. A disallowed id short-circuits before used
    /// is touched.
    /// </summary>
    private sealed class AllowedSentences
    {
        public HashSet<Guid> allowed = null!;
        public HashSet<Guid> used = null!;
        public Func<Guid, bool>? rejected;
        internal bool IsRejected(Guid id)
        {
            return !allowed.Contains(id) || !used.Add(id);
        }
    }

    private sealed class BeatQuotes
    {
        public DramaMixBeat beat = null!;
        internal bool IsOutsideBeat(DramaMixQuote quote)
        {
            // A null quote counts as outside the beat.
            return quote == null || !beat.SentenceIds.Contains(quote.SentenceId);
        }
    }

    private sealed class SelectionQuotes
    {
        public Dictionary<Guid, DramaMixEpisodeSnapshot> byEpisode = null!;
        public HashSet<Guid> selected = null!;
        public CandidateOrder order = null!;
        public Func<DramaMixQuote, bool>? unselected;
        /// <summary>
        /// Identifies a clip by its episode's Sha256 plus its start and end. Two candidates from
        /// the same file with the same span give equal keys even when their Guids differ.
        /// </summary>
        internal (string Sha256, double Start, double End) Key(Guid id)
        {
            return (byEpisode[order.candidates[id].EpisodeId].Sha256, order.candidates[id].Start, order.candidates[id].End);
        }

        internal bool IsUnselected(DramaMixQuote quote)
        {
            // A null quote counts as unselected.
            return quote == null || !selected.Contains(quote.SentenceId);
        }
    }

    private sealed class LinkQuotes
    {
        public HashSet<Guid> from = null!;
        public HashSet<Guid> to = null!;
        internal bool IsUnrelated(DramaMixQuote quote)
        {
            return !from.Contains(quote.SentenceId) && !to.Contains(quote.SentenceId);
        }

        internal bool IsFrom(DramaMixQuote quote)
        {
            return from.Contains(quote.SentenceId);
        }

        internal bool IsTo(DramaMixQuote quote)
        {
            return to.Contains(quote.SentenceId);
        }
    }

    /// <summary>
    /// The caller fills these fields before AnalyzeAsync; the returned analysis is the one stored
    /// in the session.
    /// </summary>
    private sealed class AnalyzeWork
    {
        public string folder = null!;
        public DramaMixSession session = null!;
        public CancellationToken token;
        public Action<DramaMixProgress>? progress;
        public IDramaMixPlanner planner = null!;
        internal async Task<DramaMixAnalysis> AnalyzeAsync()
        {
            // The scope is created first so its predicates and RunStageAsync can reach this work's
            // session, folder, token and planner.
            AnalyzeScope scope = new AnalyzeScope();
            scope.work = this;
            await using FileStream lease = Lease(folder);
            session.Options.Validate();
            await CheckPersistedAsync(session, folder);
            DramaMixInspection check = Inspect(session);
            if (!check.CanAnalyze)
            {
                // Only blocking issues stop analysis, and their reasons are joined with "；" into
                // one message.
                throw new IOException(string.Join("；", check.Issues.Where((DramaMixIssue issue) => issue.Blocking).Select((DramaMixIssue issue) => issue.Reason)));
            }

            List<DramaMixCandidate> available = Candidates(session);
            List<DramaMixEpisodeSnapshot> episodes = Snapshots(session);
            // The fingerprint covers the options, the episode snapshots and the candidates. Any
            // change to these yields a new analysis instead of reusing a stored one.
            scope.fingerprint = Fingerprint(session.Options, episodes, available);
            // SingleOrDefault throws if two stored analyses match the same fingerprint.
            scope.analysis = session.Analyses.SingleOrDefault(scope.MatchesFingerprint);
            // Unless a finished analysis with every plan slot filled can be reused, the output is
            // frozen through FreezeOutputAsync before any work.
            if (scope.analysis == null || scope.analysis.State != "已完成" || scope.analysis.PlanIds.Count != scope.analysis.Options.Versions || scope.analysis.PlanIds.Any((Guid id) => id == Guid.Empty))
            {
                await FreezeOutputAsync(session.Options.Output, token);
            }

            if (scope.analysis == null)
            {
                // Caps history at 100 analyses and 100 plans. For example, 98 plans plus 3
                // requested versions makes 101, so the request is refused.
                if (session.Analyses.Count >= 100 || session.Plans.Count + session.Options.Versions > 100)
                {
                    throw new IOException("此任务的历史分析或方案已达100份，请另建任务，尚未提交新的分析。");
                }

                // The stored options are a clone with the sentence selection emptied, so later
                // edits to the live options do not change this analysis.
                DramaMixOptions options = session.Options.Clone();
                options.SelectedSentenceIds = new List<Guid>();
                scope.analysis = new DramaMixAnalysis
                {
                    Fingerprint = scope.fingerprint,
                    Options = options,
                    Episodes = episodes
                };

                // One per-episode stage per part. Payload is built and its maps discarded so a
                // request that cannot be encoded fails before the stage is stored.
                foreach (List<DramaMixCandidate> part in Parts(available, options, Contexts(episodes)))
                {
                    DramaMixRequest request = new DramaMixRequest("分集分析", options.Purpose, options.Model, options.TargetSeconds, options.Versions, options.RequirementMode, options.Requirements, Contexts(episodes), part, new List<DramaMixBeat>());
                    ValidateRequest(request);
                    TornerexDramaMixPlanner.Payload(request, out Dictionary<string, Guid> _, out Dictionary<string, Guid> _);
                    scope.analysis.Stages.Add(new DramaMixStage
                    {
                        Request = request
                    });
                }

                // The analysis and all its pending stages are saved before any planner call.
                session.Analyses.Add(scope.analysis);
                await session.SaveCoreAsync(folder, token);
            }

            await CheckAnalysisSourcesAsync(session, scope.analysis, token);
            session.ActiveAnalysisId = scope.analysis.Id;
            await session.SaveCoreAsync(folder, token);
            // Same completeness test as above; a match returns the stored analysis without calling
            // the planner.
            if (scope.analysis.State == "已完成" && scope.analysis.PlanIds.Count == scope.analysis.Options.Versions && scope.analysis.PlanIds.All((Guid id) => id != Guid.Empty))
            {
                Report(session, "复用已保存剧情方案，请逐段回看人物与衔接", 1.0, progress);
                return scope.analysis;
            }

            // If any stage is in an uncertain submitted state, the run stops and nothing is
            // resubmitted.
            if (scope.analysis.Stages.Any(delegate(DramaMixStage stage)
            {
                string state = stage.State;
                return state == "提交中" || state == "待核对提交" || state == "需核对结果";
            }))
            {
                scope.analysis.State = "待核对提交";
                scope.analysis.Error = "部分剧情分析尚未确认，请核对提交后再决定是否重试；成功分析保留。";
                await session.SaveCoreAsync(folder, token);
                return scope.analysis;
            }

            // Stages run in order, and the first one that does not complete ends this run with the
            // analysis returned as is.
            for (int index = 0; index < scope.analysis.Stages.Count; index++)
            {
                if (!await scope.RunStageAsync(scope.analysis.Stages[index], index))
                {
                    return scope.analysis;
                }
            }

            // Only true on the first pass. Once the "剧情组合" stage exists it is the last stage, and
            // the loop above runs it on later calls.
            if (scope.analysis.Stages.All((DramaMixStage stage) => stage.Request.Stage == "分集分析"))
            {
                List<DramaMixBeat> globalBeats = scope.analysis.Stages.SelectMany((DramaMixStage stage) => stage.Result.Beats).ToList();
                Dictionary<Guid, int> order = scope.analysis.Episodes.ToDictionary((DramaMixEpisodeSnapshot episode) => episode.Id, (DramaMixEpisodeSnapshot episode) => episode.Position);
                Dictionary<Guid, DramaMixCandidate> pool = Pool(scope.analysis).ToDictionary((DramaMixCandidate candidate) => candidate.Id);
                // Beats are ordered by their first sentence's episode position and then its start
                // time, which relies on each beat having at least one sentence id.
                globalBeats = globalBeats.OrderBy((DramaMixBeat beat) => order[pool[beat.SentenceIds[0]].EpisodeId]).ThenBy((DramaMixBeat beat) => pool[beat.SentenceIds[0]].Start).ToList();
                // The combining request gets only candidates used by some beat, with text and
                // context blanked, so it carries ids and timing without the text.
                List<DramaMixCandidate> just = (from candidate in pool.Values
                                                where globalBeats.Any((DramaMixBeat beat) => beat.SentenceIds.Contains(candidate.Id))
                                                select candidate with
                                                {
                                                    Text = "",
                                                    ContextBefore = "",
                                                    ContextAfter = ""
                                                }).ToList();
                DramaMixRequest request = new DramaMixRequest("剧情组合", scope.analysis.Options.Purpose, scope.analysis.Options.Model, scope.analysis.Options.TargetSeconds, scope.analysis.Options.Versions, scope.analysis.Options.RequirementMode, scope.analysis.Options.Requirements, Contexts(scope.analysis.Episodes), just, globalBeats);
                ValidateRequest(request);
                TornerexDramaMixPlanner.Payload(request, out Dictionary<string, Guid> _, out Dictionary<string, Guid> _);
                scope.analysis.Stages.Add(new DramaMixStage
                {
                    Request = request
                });
                await session.SaveCoreAsync(folder, token);
                if (!await scope.RunStageAsync(scope.analysis.Stages[^1], scope.analysis.Stages.Count - 1))
                {
                    return scope.analysis;
                }
            }

            // Plans come from the last stage's answer, which after the branch above is the
            // combining stage.
            DramaMixRecommendation result = ValidateAnswer(scope.analysis, scope.analysis.Stages[^1], scope.analysis.Stages[^1].Result);
            scope.beatById = scope.analysis.Stages[^1].Request.Beats.ToDictionary((DramaMixBeat beat) => beat.Id);
            await SyncDefaultsAsync(session, folder, token);
            // Slots that already hold a plan id are skipped, so a rerun after an interruption only
            // fills the missing ones.
            for (int index = 0; index < result.Plans.Count; index++)
            {
                if (scope.analysis.PlanIds.Count <= index || !(scope.analysis.PlanIds[index] != Guid.Empty))
                {
                    DramaMixSuggestedPlan proposed = result.Plans[index];
                    List<DramaMixBeat> beats = proposed.BeatIds.Select(scope.BeatOf).ToList();
                    List<Guid> ids = beats.SelectMany((DramaMixBeat beat) => beat.SentenceIds).ToList();
                    // A recovered unlinked plan with the same name and the same sequence of picked
                    // sentences is reused instead of creating a new content plan.
                    DramaMixPlan? recovered = session.Plans.FirstOrDefault((DramaMixPlan plan) => plan.RecoveredUnlinked && plan.Content.Name == proposed.Name && plan.Picks.Select((ContentExtractPick pick) => pick.SentenceId).SequenceEqual(ids));
                    ContentExtractPlan content = ((recovered != null) ? recovered.Content : (await ContentExtractProduction.CreateManualPlanAsync(session.Content, proposed.Name, ids, DramaMixSession.ContentFolder(folder), token)));
                    DramaMixPlan item = recovered ?? new DramaMixPlan
                    {
                        Id = content.Id,
                        Content = content
                    };
                    item.AnalysisId = scope.analysis.Id;
                    item.Purpose = scope.analysis.Options.Purpose;
                    item.Storyline = proposed.Storyline;
                    item.Episodes = scope.analysis.Episodes.ToList();
                    item.Beats = beats;
                    item.Links = proposed.Links;
                    item.RecoveredUnlinked = false;
                    if (recovered == null)
                    {
                        session.Plans.Add(item);
                    }

                    // Fills an existing empty slot at this index or appends a new one.
                    if (scope.analysis.PlanIds.Count > index)
                    {
                        scope.analysis.PlanIds[index] = item.Id;
                    }
                    else
                    {
                        scope.analysis.PlanIds.Add(item.Id);
                    }

                    // Saved after each plan so an interruption keeps the plans already created.
                    await session.SaveCoreAsync(folder, token);
                }
            }

            scope.analysis.State = "已完成";
            scope.analysis.Error = "";
            await session.SaveCoreAsync(folder, token);
            Report(session, "独立剧情方案已保存，请回看真实人物与因果衔接", 1.0, progress);
            return scope.analysis;
        }
    }

    private sealed partial class AnalyzeScope
    {
        public string fingerprint = null!;
        public DramaMixAnalysis analysis = null!;
        public Dictionary<Guid, DramaMixBeat> beatById = null!;
        public AnalyzeWork work = null!;

        internal bool MatchesFingerprint(DramaMixAnalysis item)
        {
            // Only analyses of flow version 1 with an equal fingerprint are reused.
            return item.FlowVersion == 1 && item.Fingerprint == fingerprint;
        }

        /// <summary>
        /// Runs one flow-1 stage under the same contract as the per-version flow: "提交中" and the
        /// count are saved before the call, the raw reply is saved the moment it arrives, and a
        /// stage that may have been billed is left for checking, never resubmitted here.
        /// </summary>
        internal async Task<bool> RunStageAsync(DramaMixStage stage, int index)
        {
            // A finished stage returns true without calling the planner.
            if (stage.State == "已完成") return true;
            var (session, folder, token) = (work.session, work.folder, work.token);
            ValidateRequest(stage.Request);
            TornerexDramaMixPlanner.Payload(stage.Request, out _, out _);
            // Each stage allows at most 100 submissions.
            if (stage.Submissions >= 100) throw new IOException("这部分剧情分析重试次数过多，请核对记录或另建任务。");
            token.ThrowIfCancellationRequested();
            // The previous submit time is kept so an attempt that was never sent can be undone
            // exactly.
            var previousTime = stage.SubmittedAt;
            stage.Submissions++; stage.SubmittedAt = DateTimeOffset.UtcNow; stage.State = "提交中"; stage.Error = "";
            var started = false;
            try
            {
                // started becomes true only after this save and the progress report. A failure
                // before that point means nothing was sent.
                await session.SaveCoreAsync(folder, token);
                token.ThrowIfCancellationRequested();
                // Progress is index over stage count; index 1 of 4 stages gives 0.25, and Math.Max
                // keeps the divisor at least 1.
                Report(session, stage.Request.Stage == "分集分析" ? $"整理真实剧情依据 · 第{index + 1}段" : "组合独立剧情方案", (double)index / Math.Max(1, analysis.Stages.Count), work.progress!);
                started = true;
                // The planner gets a copy, so nothing it does to the request changes the stored
                // stage request.
                var request = ContentExtractSession.Copy(stage.Request);
                // A capturing planner hands over the raw reply as soon as it arrives. It is saved
                // with CancellationToken.None, so cancellation cannot drop it.
                var recommendation = work.planner is IDramaMixResponseCapturePlanner captured
                    ? await captured.AnalyzeAsync(request, async raw => { stage.RawResponse = DramaMixResponse.Safe(raw); await session.SaveCoreAsync(folder, CancellationToken.None); }, token)
                    : await work.planner.AnalyzeAsync(request, token);
                // Rejects an empty answer or one whose serialized JSON exceeds 1,000,000
                // characters.
                if (recommendation is null || JsonSerializer.Serialize(recommendation, JsonStore.Options).Length > 1000000) throw new IOException("剧情分析返回为空或内容过多，请核对提交结果。");
                // Stored before validation, so a rejected answer is classified for checking.
                stage.Result = recommendation;
                stage.Result = ValidateAnswer(analysis, stage, recommendation);
                stage.State = "已完成";
                // Saved without the token so a completed stage is recorded even if cancellation
                // was requested.
                await session.SaveCoreAsync(folder);
                return true;
            }
            catch (BudgetNotSubmittedException error)
            {
                // The budget exception means nothing was submitted, so the count and time are
                // restored, the stage is pending again, and the exception propagates.
                stage.State = "待处理"; stage.Submissions--; stage.SubmittedAt = previousTime; stage.Error = Reason(error);
                await session.SaveCoreAsync(folder);
                throw;
            }
            catch (Exception error)
            {
                // Not sent: pending again and the submission undone. Sent with no result and no
                // reply: the submission is unconfirmed. Otherwise there is output to check.
                stage.State = !started ? "待处理" : stage.Result is null && stage.RawResponse.Length == 0 ? "待核对提交" : "需核对结果";
                // Example: a failure while saving before the call leaves "待处理" with the count
                // restored. A failure after the call with no result and no raw reply gives
                // "待核对提交". Anything else gives "需核对结果".
                if (!started) { stage.Submissions--; stage.SubmittedAt = previousTime; }
                var canceled = error is OperationCanceledException;
                stage.Error = !canceled ? Reason(error) : !started ? "已暂停，尚未提交分析。" : "剧情分析提交后已暂停，请核对结果再决定是否重新提交。";
                analysis.State = stage.State;
                analysis.Error = stage.Error;
                await session.SaveCoreAsync(folder);
                // Cancellation propagates after the state is saved; other errors are reported and
                // return false so the caller stops.
                if (canceled) throw;
                Report(session, "此部分需要核对 · " + stage.Error, 0, work.progress!);
                return false;
            }
        }

        /// <summary>
        /// Throws KeyNotFoundException for a beat id not in beatById, which holds the last stage's
        /// request beats.
        /// </summary>
        internal DramaMixBeat BeatOf(Guid id) => beatById[id];
    }
}

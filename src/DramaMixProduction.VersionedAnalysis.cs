/*
 * Builds or resumes a versioned drama-mix analysis for a session while holding a lease on the
 * folder, then runs its stages in order. An analysis with the same fingerprint is reused as is.
 * Otherwise a new one is created: it either copies the finished "分集分析" stages and distinct plans
 * from an earlier analysis with the same evidence key, or it builds fresh per-part requests. All
 * "分集分析" stages run first, then one "剧情组合" stage for each version slot that has no plan yet. The
 * session is saved after nearly every state change, so an interrupted run can resume.
 */
using System.IO;
using System.Text.Json;

namespace VideoWorkbench;

internal static partial class DramaMixProduction
{
    public static async Task<DramaMixAnalysis> AnalyzeAsync(string folder, DramaMixSession session,
        CancellationToken token = default,
        IDramaMixPlanner? planner = null,
        Action<DramaMixProgress>? progress = null)
    {
        // The lease lives for the whole method, early returns included, and is disposed
        // asynchronously on exit.
        await using var lease = Lease(folder);
        session.Options.Validate();
        await CheckPersistedAsync(session, folder);
        var inspection = Inspect(session);
        // The message joins only the reasons of blocking issues, separated by "；".
        if (!inspection.CanAnalyze)
            throw new IOException(string.Join("；", inspection.Issues.Where(issue => issue.Blocking).Select(issue => issue.Reason)));
        var candidates = Candidates(session);
        var episodes = Snapshots(session);
        // Two keys are computed: the fingerprint finds an exact matching analysis to resume, and
        // the evidence key finds an earlier analysis whose episode stages can be copied.
        var fingerprint = Fingerprint(session.Options, episodes, candidates);
        var key = EvidenceFingerprint(session.Options, episodes, candidates);
        // SingleOrDefault throws if two flow-version-2 analyses share a fingerprint.
        var analysis = session.Analyses.SingleOrDefault(item =>
            item.FlowVersion == 2 && item.Fingerprint == fingerprint);
        if (analysis is null)
        {
            // Both caps are checked before anything is added. For example, 95 saved plans plus 6
            // requested versions gives 101, which is rejected.
            if (session.Analyses.Count >= 100 || session.Plans.Count + session.Options.Versions > 100)
                throw new IOException("这份任务的历史方案较多，请另建任务；本次尚未提交新的分析。");

            // The clone keeps its own frozen options; clearing SelectedSentenceIds affects only
            // the copy.
            var stageOptions = session.Options.Clone();
            await FreezeOutputAsync(stageOptions.Output, token);
            stageOptions.SelectedSentenceIds = [];
            analysis = new DramaMixAnalysis
            {
                FlowVersion = 2, Fingerprint = fingerprint, EvidenceFingerprint = key,
                Options = stageOptions, Episodes = episodes,
                PlanIds = Enumerable.Repeat(Guid.Empty, stageOptions.Versions).ToList()
            };
            // The source is the latest analysis with the same evidence key that has "分集分析" stages,
            // all of them completed with a result; a single pending stage disqualifies it.
            var old = session.Analyses.LastOrDefault(item => EvidenceKey(item) == key &&
                    item.Stages.Any(stage => stage.Request.Stage == "分集分析") &&
                    item.Stages.Where(stage => stage.Request.Stage == "分集分析")
                                .All(stage => stage.State == "已完成" && stage.Result is not null));
            if (old is not null)
            {
                // Requests and results are copied so the two analyses share no objects, and the
                // ReusedFrom ids record where each stage came from.
                foreach (var stage in old.Stages.Where(stage => stage.Request.Stage == "分集分析"))
                    analysis.Stages.Add(new DramaMixStage { State = "已完成",
                        Request = ContentExtractSession.Copy(stage.Request),
                        Result = ContentExtractSession.Copy(stage.Result!),
                        RawResponse = stage.RawResponse, ReusedFromAnalysisId = old.Id,
                        ReusedFromStageId = stage.Id });
            }
            else
            {
                var contexts = Contexts(episodes);
                foreach (var part in Parts(candidates, stageOptions, contexts))
                {
                    var request = new DramaMixRequest("分集分析", stageOptions.Purpose, stageOptions.Model,
                        stageOptions.TargetSeconds, 1, stageOptions.RequirementMode,
                        stageOptions.Requirements, Contexts(episodes), part,
                        [], null, 0);
                    // Validating and building the payload now, with its outputs discarded, means a
                    // bad request throws before it is added or saved.
                    ValidateRequest(request);
                    TornerexDramaMixPlanner.Payload(request, out _, out _);
                    analysis.Stages.Add(new DramaMixStage { Request = request });
                }
            }
            session.Analyses.Add(analysis);

            if (old is not null)
            {
                // HashSet.Add returns false for a repeated pick signature, so only the first plan
                // per signature is kept, up to Versions. With 3 versions and five scoped plans
                // where two share picks, the first three distinct plans are taken.
                var signatures = new HashSet<string>();
                var plans = ScopedPlans(session, analysis)
                    .Where(plan => signatures.Add(PickSignature(plan.Picks)))
                    .Take(stageOptions.Versions).ToArray();
                for (var ordinal = 0; ordinal < plans.Length; ordinal++)
                {
                    var plan = plans[ordinal];
                    var origin = session.Analyses.Single(item => item.Id == plan.AnalysisId);
                    var position = origin.PlanIds.IndexOf(plan.Id);
                    // A flow-version-1 origin keeps all of its plans in one "剧情组合" stage, indexed
                    // by position. A version-2 origin has one stage per version with VersionNumber
                    // equal to position + 1, and its plan sits at index 0. For example, position 2
                    // in version 2 gives stage 3, Plans[0].
                    var result = origin.Stages.Last(item => item.Request.Stage == "剧情组合" &&
                        (origin.FlowVersion == 1 || item.VersionNumber == position + 1));
                    analysis.PlanIds[ordinal] = plan.Id;
                    var oldPlan = result.Result?.Plans[origin.FlowVersion == 1 ? position : 0];
                    // A missing original plan stops the run instead of silently regenerating it.
                    if (oldPlan is null)
                        throw new IOException("已成功方案的原始答复记录缺失，请找回原任务；不会默认重新生成。");
                    analysis.Stages.Add(new DramaMixStage { VersionNumber = ordinal + 1, State = "已完成",
                        Request = ContentExtractSession.Copy(result.Request),
                        Result = new DramaMixRecommendation([], [ContentExtractSession.Copy(oldPlan)]),
                        RawResponse = result.RawResponse, ReusedFromAnalysisId = origin.Id,
                        ReusedFromStageId = result.Id, ReusedPlanId = plan.Id });
                }
            }
            session.ActiveAnalysisId = analysis.Id;
            await session.SaveCoreAsync(folder, token);
        }
        // This is set again because an analysis found by fingerprint may not be the active one.
        session.ActiveAnalysisId = analysis.Id;
        await CheckAnalysisSourcesAsync(session, analysis, token);
        await session.SaveCoreAsync(folder, token);

        var stop = false;
        foreach (var stage in analysis.Stages.Where(stage => stage.Request.Stage == "分集分析").ToArray())
        {
            // The first stage that fails ends the run. State is saved with a default token so the
            // save cannot be cancelled, and the partial analysis is returned.
            if (!await RunStageAsync(stage)) { UpdateAnalysisState(analysis); await session.SaveCoreAsync(folder, default); return analysis; }
        }

        for (var number = 1; number <= analysis.Options.Versions; number++)
        {
            token.ThrowIfCancellationRequested();
            // Slots already holding a plan id, including reused ones, are skipped.
            if (analysis.PlanIds[number - 1] != Guid.Empty) continue;
            var stage = analysis.Stages.SingleOrDefault(item => item.Request.Stage == "剧情组合" && item.VersionNumber == number);
            // A stage left by an earlier run is resumed. A new one is saved before it is
            // submitted, so its request is on disk.
            if (stage is null)
            {
                var request = VersionRequest(session, analysis, number);
                ValidateRequest(request); TornerexDramaMixPlanner.Payload(request, out _, out _);
                stage = new DramaMixStage { VersionNumber = number, Request = request };
                analysis.Stages.Add(stage);
                await session.SaveCoreAsync(folder, token);
            }
            if (await RunStageAsync(stage))
            {
                // If saving the plan is cancelled, state is persisted and the cancellation is
                // rethrown. Any other error marks only this stage for checking, and the loop moves
                // on to the next version.
                try
                {
                    await SaveVersionPlanAsync(session, analysis, stage, folder, token);
                }
                catch (OperationCanceledException)
                {
                    UpdateAnalysisState(analysis);
                    await session.SaveCoreAsync(folder, default);
                    throw;
                }
                catch (Exception error)
                {
                    stage.State = "需核对结果";
                    stage.Error = Reason(error);
                }
            }
            UpdateAnalysisState(analysis);
            await session.SaveCoreAsync(folder, default);
            // Progress is number / Versions; for example, version 2 of 4 reports 0.5.
            Report(session, $"已保存{analysis.PlanIds.Count(id => id != Guid.Empty)}/{analysis.Options.Versions}份，成功份可先检查制作",
                (double)number / analysis.Options.Versions, progress);
            if (stop) break;
        }

        UpdateAnalysisState(analysis);
        await session.SaveCoreAsync(folder, default);
        return analysis;

        async Task<bool> RunStageAsync(DramaMixStage stage)
        {
            // Completed stages, including copied ones, are never resubmitted.
            if (stage.State == "已完成") return true;
            ValidateRequest(stage.Request);
            TornerexDramaMixPlanner.Payload(stage.Request, out _, out _);
            // Each stage may be submitted at most 100 times.
            if (stage.Submissions >= 100)
                throw new IOException("这部分剧情分析重试次数过多，请核对记录或另建任务。");
            // The default planner is created only once and captured for all later stages.
            planner ??= new TornerexDramaMixPlanner();
            token.ThrowIfCancellationRequested();
            var previousTime = stage.SubmittedAt;
            stage.Submissions++;
            stage.SubmittedAt = DateTimeOffset.UtcNow;
            stage.State = "提交中";
            stage.Error = "";
            var started = false;
            try
            {
                // The stage is saved as "提交中" before the planner is called, so an interrupted run
                // still shows that an attempt was made.
                await session.SaveCoreAsync(folder, token);
                token.ThrowIfCancellationRequested();
                var index = analysis.Stages.IndexOf(stage);
                // Math.Max guards the division when there are no stages.
                Report(session, stage.Request.Stage == "分集分析"
                    ? $"整理真实剧情依据 · 第{index + 1}段"
                    : "组合独立剧情方案",
                    (double)index / Math.Max(1, analysis.Stages.Count), progress);
                // From this point the request may have reached the planner, and the catch blocks
                // rely on this flag.
                started = true;
                var request = ContentExtractSession.Copy(stage.Request);
                DramaMixRecommendation recommendation;
                if (planner is IDramaMixResponseCapturePlanner captured)
                {
                    recommendation = await captured.AnalyzeAsync(
                        request,
                        async raw =>
                        {
                            // The raw response is stored and saved with CancellationToken.None
                            // before parsing, so it survives a cancellation.
                            stage.RawResponse = DramaMixResponse.Safe(raw);
                            await session.SaveCoreAsync(folder, CancellationToken.None);
                        }, token);
                }
                else recommendation = await planner.AnalyzeAsync(request, token);
                // A null answer, or one whose JSON is longer than 1,000,000 characters, is
                // rejected.
                if (recommendation is null || JsonSerializer.Serialize(recommendation, JsonStore.Options).Length > 1000000)
                    throw new IOException("剧情分析返回为空或内容过多，请核对提交结果。");
                // The unvalidated answer is stored first. If ValidateAnswer throws, Result is
                // non-null and the catch marks the stage "需核对结果".
                stage.Result = recommendation;
                stage.Result = ValidateAnswer(analysis, stage, recommendation);
                stage.State = "已完成";
                await session.SaveCoreAsync(folder);
                return true;
            }
            catch (BudgetNotSubmittedException error)
            {
                // Nothing was submitted, so the count and the timestamp are rolled back before
                // rethrowing.
                stage.State = "待处理"; stage.Submissions--;
                stage.SubmittedAt = previousTime; stage.Error = Reason(error);
                await session.SaveCoreAsync(folder);
                throw;
            }
            catch (OperationCanceledException)
            {
                // Not started means pending and a rollback. Started with neither a result nor a
                // raw response means "待核对提交". Anything else means "需核对结果".
                stage.State = !started ? "待处理" : stage.Result is null && stage.RawResponse.Length == 0 ? "待核对提交" : "需核对结果";
                if (!started) { stage.Submissions--; stage.SubmittedAt = previousTime; }
                stage.Error = !started ? "已暂停，尚未提交分析。" : "剧情分析提交后已暂停，请核对结果再决定是否重新提交。";
                analysis.State = stage.State;
                await session.SaveCoreAsync(folder);
                throw;
            }
            catch (Exception error)
            {
                // This uses the same classification as on cancellation, but it returns false so
                // the caller stops, and it also records the error on the analysis.
                stage.State = !started ? "待处理" : stage.Result is null && stage.RawResponse.Length == 0 ? "待核对提交" : "需核对结果";
                if (!started) { stage.Submissions--; stage.SubmittedAt = previousTime; }
                stage.Error = Reason(error);
                analysis.State = stage.State;
                analysis.Error = stage.Error;
                await session.SaveCoreAsync(folder);
                Report(session, "此部分需要核对 · " + stage.Error, 0, progress);
                return false;
            }
        }
    }
}

/*
 * Builds plan requests for each version of a drama-mix analysis, turns validated replies into
 * stored plans, and passes plan edits, previews, rendering and export through to
 * ContentExtractProduction. VersionRequest collects the episode-analysis beats and up to four
 * other plans into one request. SaveVersionPlanAsync turns a validated version reply into a plan
 * and fills that version's PlanIds slot. UpdateAnalysisState recomputes the analysis state and
 * error text after every slot or stage change. Most entry points run on the thread pool under a
 * folder lease after CheckPersistedAsync and work in the content subfolder; those that change data
 * save the session core afterwards.
 */
using System.IO;
using System.Text.Json;

namespace VideoWorkbench;

internal static partial class DramaMixProduction
{
    /// <summary>
    /// number is the 1-based version, so PlanIds[number - 1] is this version's slot. The request
    /// carries only beats, trimmed candidates and summaries of earlier plans, not full context
    /// text.
    /// </summary>
    private static DramaMixRequest VersionRequest(DramaMixSession session, DramaMixAnalysis analysis, int number)
    {
        var pool = Pool(analysis);
        var candidates = pool.ToDictionary(candidate => candidate.Id);
        var order = analysis.Episodes.ToDictionary(episode => episode.Id, episode => episode.Position);
        // Beats come from every stage whose Stage is 分集分析. They are ordered by the episode
        // position of their first sentence, then by that sentence's Start. For example, a beat at
        // 50s in the position-1 episode sorts before one at 10s in the position-2 episode. A first
        // sentence missing from the pool, or an episode id missing from Episodes, makes the
        // dictionary lookup throw.
        var beats = analysis.Stages.Where(stage => stage.Request.Stage == "分集分析").SelectMany(stage => stage.Result!.Beats).OrderBy(beat => order[candidates[beat.SentenceIds[0]].EpisodeId]).ThenBy(beat => candidates[beat.SentenceIds[0]].Start).ToList();
        var available = beats.Select(beat => beat.Id).ToHashSet();
        // Other scoped plans are included, skipping the plan already in this version's slot, and
        // at most four are taken. For each one, a beat is kept only if it is still available and
        // all of its sentences appear among that plan's picks. The plan's full pick order is
        // passed along as well.
        var prior = ScopedPlans(session, analysis).Where(plan => plan.Id != analysis.PlanIds[number - 1]).Take(4).Select(plan => { var used = plan.Picks.Select(pick => pick.SentenceId).ToHashSet(); return new DramaMixPriorPlan(plan.Name, plan.Beats.Where(beat => available.Contains(beat.Id) && beat.SentenceIds.All(used.Contains)).Select(beat => beat.Id).ToList(), plan.Picks.Select(pick => pick.SentenceId).ToList()); }).ToList();
        // Only sentences used by a beat or by an earlier plan's picks are sent. The `with` copies
        // clear both context fields and leave the pool records unchanged.
        var wanted = beats.SelectMany(beat => beat.SentenceIds).Concat(prior.SelectMany(plan => plan.SentenceIds)).ToHashSet();
        var hidden = pool.Where(candidate => wanted.Contains(candidate.Id)).Select(candidate => candidate with { ContextBefore = "", ContextAfter = "" }).ToList();
        return new DramaMixRequest("剧情组合", analysis.Options.Purpose, analysis.Options.Model, analysis.Options.TargetSeconds, 1, analysis.Options.RequirementMode, analysis.Options.Requirements, Contexts(analysis.Episodes), hidden, beats, prior, number);
    }
    private static async Task SaveVersionPlanAsync(DramaMixSession session, DramaMixAnalysis analysis, DramaMixStage stage, string folder, CancellationToken token)
    {
        // VersionNumber is 1-based; version 2 uses PlanIds[1].
        var slot = stage.VersionNumber - 1;
        // A filled slot means this version's plan already exists, so repeated calls do nothing.
        if (analysis.PlanIds[slot] != Guid.Empty) return;
        // A missing Result throws instead of submitting again.
        var validated = ValidateVersionAnswer(session, analysis, stage, stage.Result ?? throw new IOException("这份方案的成功答复缺失，请找回记录；不会重新提交。"));
        // Only the first plan in the validated answer is used.
        var suggested = validated.Plans[0];
        var byId = stage.Request.Beats.ToDictionary(beat => beat.Id);
        // Beat ids map back to the request's beats in the suggested order. Their sentence ids,
        // flattened in that order, become the pick list.
        var beats = suggested.BeatIds.Select(id => byId[id]).ToList();
        var ids = beats.SelectMany(beat => beat.SentenceIds).ToList();
        // A plan marked RecoveredUnlinked with the same name and exactly the same sentence
        // sequence is reused instead of creating a duplicate.
        var recovered = session.Plans.FirstOrDefault(plan => plan.RecoveredUnlinked && plan.Name == suggested.Name && plan.Picks.Select(pick => pick.SentenceId).SequenceEqual(ids));
        // The analysis output settings and target length are copied into the content options and
        // saved before any plan is created. Clone keeps the analysis's output object separate from
        // the content options.
        session.Content.Options.Output = analysis.Options.Output.Clone();
        session.Content.Options.TargetSeconds = analysis.Options.TargetSeconds;
        await session.Content.SaveOptionsAsync(DramaMixSession.ContentFolder(folder), token);
        var plan = recovered?.Content ?? await ContentExtractProduction.CreateManualPlanAsync(session.Content, suggested.Name, ids, DramaMixSession.ContentFolder(folder), token);
        var value = recovered ?? new DramaMixPlan { Id = plan.Id, Content = plan };
        value.AnalysisId = analysis.Id;
        value.Purpose = analysis.Options.Purpose;
        value.Storyline = suggested.Storyline;
        value.Episodes = analysis.Episodes.ToList();
        value.Beats = beats;
        value.Links = suggested.Links;
        value.RecoveredUnlinked = false;
        // A recovered plan is already in session.Plans, so only a newly created plan is added.
        if (recovered is null) session.Plans.Add(value);
        // The slot and the result are set before the core save, so a later call stops at the
        // filled-slot check.
        analysis.PlanIds[slot] = value.Id;
        stage.Result = validated;
        await session.SaveCoreAsync(folder, token);
    }
    private static void UpdateAnalysisState(DramaMixAnalysis analysis)
    {
        // A full count of filled slots gives 已完成, and some filled slots give 部分完成. With no slots
        // filled, any stage still in an unconfirmed state gives 待核对提交; otherwise the state is 待处理.
        // For example, with Versions = 3 and two slots filled, the state is 部分完成.
        var completed = analysis.PlanIds.Count(id => id != Guid.Empty); analysis.State = completed == analysis.Options.Versions ? "已完成" : completed > 0 ? "部分完成" : analysis.Stages.Any(stage => stage.State is "提交中" or "待核对提交" or "需核对结果") ? "待核对提交" : "待处理";
        // Lists every version stage that is not 已完成, showing its own Error or a not-finished
        // placeholder, joined with the full-width semicolon. The text is empty once all versions
        // are done.
        analysis.Error = completed == analysis.Options.Versions ? "" : string.Join("；", analysis.Stages.Where(stage => stage.VersionNumber > 0 && stage.State != "已完成").Select(stage => $"第{stage.VersionNumber}份：{(stage.Error.Length > 0 ? stage.Error : "尚未完成")}"));
    }
    internal static async Task ResumeUnconfirmedAsync(DramaMixSession session, Guid analysisId, Guid stageId, string folder, CancellationToken token)
    {
        await Task.Run(async () =>
        {
            using var lease = Lease(folder);
            await CheckPersistedAsync(session, folder);
            // A missing analysis or stage throws an IOException and changes nothing.
            var analysis = session.Analyses.FirstOrDefault(item => item.Id == analysisId) ?? throw new IOException("剧情分析记录已不存在，不能恢复");
            var stage = analysis.Stages.FirstOrDefault(item => item.Id == stageId) ?? throw new IOException("这份方案记录已不存在，不能恢复");
            // Only unconfirmed stages can be reset; finished results are kept.
            if (stage.State is not "提交中" and not "待核对提交" and not "需核对结果") throw new IOException("这部分剧情分析不需要重新提交，已成功结果会保留。");
            // Clearing the result and the saved reply allows a fresh, possibly billed, submission.
            stage.State = "待处理"; stage.Result = null; stage.RawResponse = ""; stage.Error = "用户已核对并允许重新分析，再次提交可能计费。";
            // Recomputing the state lets the analysis stop reporting a pending submission if no
            // other stage is unconfirmed.
            UpdateAnalysisState(analysis);
            await session.SaveCoreAsync(folder, token);
        }, token);
    }
    internal static async Task RecoverCapturedResponseAsync(DramaMixSession session, Guid analysisId, Guid stageId, string folder, CancellationToken token)
    {
        await Task.Run(async () =>
        {
            using var lease = Lease(folder);
            await CheckPersistedAsync(session, folder);
            var analysis = session.Analyses.FirstOrDefault(item => item.Id == analysisId) ?? throw new IOException("剧情分析记录已不存在，不能接回已保存的答复");
            var stage = analysis.Stages.FirstOrDefault(item => item.Id == stageId) ?? throw new IOException("这份方案记录已不存在，不能接回已保存的答复");
            // Only the reply saved on this machine is parsed again; nothing is resubmitted.
            if (string.IsNullOrWhiteSpace(stage.RawResponse)) throw new IOException("没有已保存的运行中答复可以接回");
            // A failed parse leaves RawResponse in place, so the same saved reply can be tried
            // again later.
            var raw = stage.RawResponse;
            try
            {
                // Both parsing and validation can throw; either one sends control to the catch
                // block.
                stage.Result = ValidateVersionAnswer(session, analysis, stage, TornerexDramaMixPlanner.ParseResponse(stage.Request, raw));
                stage.State = "已完成"; stage.Error = "";
                // A version stage gets its plan now. Episode parts and a flow-1 combination keep
                // their result for the next 分析剧情, which continues without resubmitting them.
                if (stage.VersionNumber > 0) await SaveVersionPlanAsync(session, analysis, stage, folder, token);
                UpdateAnalysisState(analysis);
                await session.SaveCoreAsync(folder, token);
            }
            catch (Exception error)
            {
                // A reply that fails is marked 需核对结果 and saved before the error is rethrown, so
                // the failure survives a restart.
                stage.State = "需核对结果"; stage.Error = $"已保存的运行中答复未通过现有验证：{Reason(error)}";
                UpdateAnalysisState(analysis);
                // This save is not passed the cancellation token.
                await session.SaveCoreAsync(folder);
                // The original exception is kept as the inner exception of the IOException.
                throw new IOException($"已从这份方案保存的运行中答复恢复原文，但它仍未通过现有验证：{Reason(error)}", error);
            }
        }, token);
    }
    /// <summary>
    /// Checks the chosen sentence ids against the shared content session, without a lease or any
    /// saving.
    /// </summary>
    internal static ContentExtractSelection CheckSelection(DramaMixSession session, IReadOnlyList<Guid> ids) => ContentExtractProduction.CheckSelection(session.Content, ids);
    /// <summary>
    /// Defaults are synced before the content plan is created. The new plan gets no AnalysisId or
    /// beats, only an episode snapshot and fixed purpose and storyline text, and is saved at once.
    /// </summary>
    internal static Task<DramaMixPlan> CreateManualPlanAsync(DramaMixSession session, string name, IReadOnlyList<Guid> ids, string folder, CancellationToken token)
        => Task.Run(async () => { await using var lease = Lease(folder); await CheckPersistedAsync(session, folder); await SyncDefaultsAsync(session, folder, token); var plan = await ContentExtractProduction.CreateManualPlanAsync(session.Content, name, ids, DramaMixSession.ContentFolder(folder), token); var result = new DramaMixPlan { Id = plan.Id, Content = plan, Episodes = Snapshots(session), Purpose = "手动选段", Storyline = "用户选段与排序，未进行自动剧情分析；请回看人物对象与上下文。" }; session.Plans.Add(result); await session.SaveCoreAsync(folder, token); return result; }, token);
    /// <summary>
    /// The shared wrapper for edits: take the lease, check persisted state, run the change, then
    /// save the core. A change that throws skips the save.
    /// </summary>
    private static Task ChangeAsync(DramaMixSession session, string folder, CancellationToken token, Func<Task> change)
        => Task.Run(async () => { await using var lease = Lease(folder); await CheckPersistedAsync(session, folder); await change(); await session.SaveCoreAsync(folder, token); }, token);
    internal static Task SaveSentenceEditAsync(DramaMixSession session, Guid sentenceId, string text, string folder, CancellationToken token) => ChangeAsync(session, folder, token, () => ContentExtractProduction.SaveSentenceEditAsync(session.Content, sentenceId, text, DramaMixSession.ContentFolder(folder), token));
    /// <summary>
    /// The content plan used here and below is the one on the DramaMixPlan that Plan returns for
    /// session and plan.
    /// </summary>
    internal static Task UpdatePlanSelectionAsync(DramaMixSession session, DramaMixPlan plan, IReadOnlyList<Guid> ids, string folder, CancellationToken token) => ChangeAsync(session, folder, token, () => ContentExtractProduction.UpdatePlanSelectionAsync(session.Content, Plan(session, plan).Content, ids, DramaMixSession.ContentFolder(folder), token));
    internal static Task ApplySentenceEditsAsync(DramaMixSession session, DramaMixPlan plan, string folder, CancellationToken token) => ChangeAsync(session, folder, token, () => ContentExtractProduction.ApplySentenceEditsAsync(session.Content, Plan(session, plan).Content, DramaMixSession.ContentFolder(folder), token));
    internal static Task ApplyOutputAsync(DramaMixSession session, DramaMixPlan plan, ContentExtractOutput output, string folder, CancellationToken token) => ChangeAsync(session, folder, token, () => ContentExtractProduction.ApplyOutputAsync(session.Content, Plan(session, plan).Content, output, DramaMixSession.ContentFolder(folder), token));
    internal static Task RenamePlanAsync(DramaMixSession session, DramaMixPlan plan, string name, string folder, CancellationToken token) => ChangeAsync(session, folder, token, () => ContentExtractProduction.RenamePlanAsync(session.Content, Plan(session, plan).Content, name, DramaMixSession.ContentFolder(folder), token));
    /// <summary>
    /// The index drops the plan and records its removal before the content plan is deleted, so an
    /// interruption is replayed on restore rather than lost. PlanIds slots that pointed at this plan
    /// are reset to empty.
    /// </summary>
    internal static Task DeletePlanAsync(DramaMixSession session, DramaMixPlan plan, string folder, CancellationToken token)
        => Task.Run(async () => { using var lease = Lease(folder); await CheckPersistedAsync(session, folder); var value = Plan(session, plan); session.RemovedPlanIds.Add(value.Id); session.Plans.Remove(value); foreach (var owner in session.Analyses.Where(owner => owner.PlanIds.Contains(value.Id))) { owner.PlanIds = owner.PlanIds.Select(id => id == value.Id ? Guid.Empty : id).ToList(); UpdateAnalysisState(owner); } await session.SaveIndexAsync(folder, token); await ContentExtractProduction.DeletePlanAsync(session.Content, value.Content, DramaMixSession.ContentFolder(folder), token); await session.SaveCoreAsync(folder, token); }, token);
    /// <summary>
    /// The core save in finally runs even when preparing fails or is cancelled, and it is not given
    /// the token.
    /// </summary>
    internal static Task PrepareAsync(DramaMixSession session, IEnumerable<Guid> planIds, string folder, Action<DramaMixProgress> progress, CancellationToken token) => Task.Run(async () => { await using var lease = Lease(folder); await CheckPersistedAsync(session, folder); try { await ContentExtractProduction.PrepareAsync(session.Content, planIds, DramaMixSession.ContentFolder(folder), Progress(session, progress), token); } finally { await session.SaveCoreAsync(folder); } }, token);
    /// <summary>
    /// The run follows the same lease, check and always-save pattern as PrepareAsync; previewSide,
    /// 0 by default, is passed through.
    /// </summary>
    internal static Task RunAsync(DramaMixSession session, IEnumerable<Guid> planIds, string folder, Action<DramaMixProgress> progress, CancellationToken token, int previewSide = 0) => Task.Run(async () => { await using var lease = Lease(folder); await CheckPersistedAsync(session, folder); try { await ContentExtractProduction.RunAsync(session.Content, planIds, DramaMixSession.ContentFolder(folder), Progress(session, progress), token, previewSide); } finally { await session.SaveCoreAsync(folder); } }, token);
    /// <summary>
    /// Reads the result without a lease or persisted-state check.
    /// </summary>
    internal static Task<CompositionDocument> ReadResultAsync(DramaMixSession session, DramaMixPlan plan, CancellationToken token = default) => ContentExtractProduction.ReadResultAsync(session.Content, Plan(session, plan).Content, token);
    internal static Task SaveReviewAsync(DramaMixSession session, DramaMixPlan plan, CompositionDocument document, string folder, CancellationToken token) => ChangeAsync(session, folder, token, () => ContentExtractProduction.SaveReviewAsync(session.Content, Plan(session, plan).Content, document, DramaMixSession.ContentFolder(folder), token));
    /// <summary>
    /// Creates a preview only; the session is not saved afterwards.
    /// </summary>
    internal static Task<string> PreviewSentenceAsync(DramaMixSession session, Guid sentenceId, string folder, Action<DramaMixProgress> progress, CancellationToken token) => Task.Run(async () => { await using var lease = Lease(folder); await CheckPersistedAsync(session, folder); return await ContentExtractProduction.PreviewSentenceAsync(session.Content, sentenceId, DramaMixSession.ContentFolder(folder), Progress(session, progress), token); }, token);
    /// <summary>
    /// Throws when the plan is gone or no longer holds the pick's sentence; a missing plan yields
    /// null, which also fails the `!= true` test. Progress reports are discarded.
    /// </summary>
    internal static Task<string> ExportPreviewAsync(DramaMixSession session, Guid planId, ContentExtractPick pick, string folder, CancellationToken token) => Task.Run(async () => { await using var lease = Lease(folder); await CheckPersistedAsync(session, folder); if (session.Plans.SingleOrDefault(plan => plan.Id == planId)?.Picks.Any(item => item.SentenceId == pick.SentenceId) != true) throw new IOException("此片段已经不在当前方案，请重新选择。"); return await ContentExtractProduction.PreviewPickAsync(session.Content, pick, DramaMixSession.ContentFolder(folder), _ => { }, token); }, token);
    /// <summary>
    /// at and seconds are passed through unchanged to pick the preview window.
    /// </summary>
    internal static Task<string> PreviewJobAsync(DramaMixSession session, DramaMixPlan plan, string folder, double at, double seconds, Action<DramaMixProgress> progress, CancellationToken token) => Task.Run(async () => { await using var lease = Lease(folder); await CheckPersistedAsync(session, folder); return await ContentExtractProduction.PreviewJobAsync(session.Content, Plan(session, plan).Content, DramaMixSession.ContentFolder(folder), at, seconds, Progress(session, progress), token); }, token);
    /// <summary>
    /// The core save in finally runs whether the export succeeds, fails or is cancelled.
    /// </summary>
    internal static Task<string> ExportDraftAsync(DramaMixSession session, DramaMixPlan plan, string folder, Action<DramaMixProgress> progress, CancellationToken token) => Task.Run(async () => { await using var lease = Lease(folder); await CheckPersistedAsync(session, folder); try { return await ContentExtractProduction.ExportDraftAsync(session.Content, Plan(session, plan).Content, DramaMixSession.ContentFolder(folder), Progress(session, progress), token); } finally { await session.SaveCoreAsync(folder); } }, token);
}

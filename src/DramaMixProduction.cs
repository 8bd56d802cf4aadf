/*
 * Runs a drama-mix task kept in one folder: episodes and plans sit on top of a content-extraction
 * session stored in a subfolder. Most mutating operations run on a background task and hold the
 * folder's lock file. They check that the in-memory session still matches the saved record,
 * delegate source work to ContentExtractProduction, reconcile episodes and plans with the content
 * record, then save the core record. Episode order counts as confirmed while a stored hash of the
 * episode list still matches, so every edit to ids, numbers, names, skip flags or list order
 * clears it. RestoreAsync reloads the task, completes recorded removals, and marks interrupted
 * submissions for manual checking instead of resubmitting them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace VideoWorkbench;

internal static partial class DramaMixProduction
{
    /// <summary>
    /// Two values hash equal only when their JSON text under the shared options is identical, so
    /// sequence order and the shape of anonymous types both affect the result.
    /// </summary>
    private static string Hash<T>(T value) => DubbingProject.Hash(JsonSerializer.Serialize(value, JsonStore.Options));
    internal static FileStream Lease(string folder)
    {
        Directory.CreateDirectory(folder);
        // FileShare.None makes the returned stream the lease, so a second open from any process
        // fails until it is disposed. Callers hold it with await using for the whole operation.
        try { return new FileStream(Path.Combine(folder, "短剧混剪.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException e) { throw new IOException("这份短剧任务正在使用，请先暂停原任务。", e); }
    }
    /// <summary>
    /// The serialized sequence keeps list order, so moving an episode changes the hash even when
    /// every number and name stays the same.
    /// </summary>
    private static string OrderHash(DramaMixSession session) => Hash(session.Episodes.Select(e => new { e.Id, e.Number, e.Name, e.Source.Skipped }));
    /// <summary>
    /// All three conditions must hold. For example, two episodes both numbered 3 give false even if
    /// the stored hash matches.
    /// </summary>
    internal static bool OrderConfirmed(DramaMixSession session) => session.Episodes.Count > 0
        && session.ConfirmedOrderHash == OrderHash(session)
        && session.Episodes.Select(e => e.Number).Distinct().Count() == session.Episodes.Count;
    /// <summary>
    /// The list index is frozen as Position, recording the story order at the moment a plan is
    /// built; Warnings later compares it with the current list.
    /// </summary>
    private static List<DramaMixEpisodeSnapshot> Snapshots(DramaMixSession session) => session.Episodes.Select((e, i) =>
        new DramaMixEpisodeSnapshot(e.Id, e.Number, i, e.Name, e.Source.Info, e.Source.Sha256)).ToList();
    /// <summary>
    /// The fraction is clamped to 0..1. Completed plans and stages in the pending or uncertain
    /// submission states are recounted on every report.
    /// </summary>
    private static void Report(DramaMixSession session, string stage, double fraction, Action<DramaMixProgress> progress, Guid? episode = null, Guid? plan = null) =>
        progress(new DramaMixProgress(episode, plan, stage, Math.Clamp(fraction, 0, 1), session.Plans.Count(item => item.State == "已完成"), session.Plans.Count,
            session.Analyses.SelectMany(analysis => analysis.Stages).Count(item => item.State is "提交中" or "待核对提交" or "需核对结果")));
    /// <summary>
    /// Adapts content-extraction progress, carrying its SourceId as the episode id and its PlanId
    /// as the plan id.
    /// </summary>
    private static Action<ContentExtractProgress> Progress(DramaMixSession session, Action<DramaMixProgress> progress) =>
        value => Report(session, value.Stage, value.Fraction, progress, value.SourceId, value.PlanId);

    internal static void Reconcile(DramaMixSession session)
    {
        // Sources listed as removed are skipped, so a removal that has not yet been carried out in
        // the content record does not bring the episode back.
        foreach (var source in session.Content.Sources.Where(source => !session.RemovedEpisodeIds.Contains(source.Id)))
        {
            // SingleOrDefault throws if two episodes share an id.
            var episode = session.Episodes.SingleOrDefault(item => item.Id == source.Id);
            if (episode is null)
            {
                var used = session.Episodes.Select(e => e.Number).ToHashSet();
                // The next number is the highest used plus one; past 9999 the lowest free number
                // is taken instead. For example, used {1, 2, 9999} gives 10000, then 3. If all
                // 9999 are taken, First throws.
                var free = used.Count == 0 ? 1 : used.Max() + 1;
                if (free > 9999) free = Enumerable.Range(1, 9999).First(number => !used.Contains(number));
                episode = new DramaMixEpisode { Id = source.Id, Name = source.Name, Number = free };
                session.Episodes.Add(episode);
                // A newly added episode changes the order hash, so confirmation is cleared
                // explicitly.
                session.ConfirmedOrderHash = "";
            }
            // Rebinding on every pass makes each episode point at the latest loaded source object.
            episode.Source = source;
        }
        // Content plans with no matching drama plan that were not removed are recovered as
        // unlinked placeholders, using snapshots of the current episode list.
        foreach (var plan in session.Content.Plans.Where(item => !session.RemovedPlanIds.Contains(item.Id)
            && session.Plans.All(existing => existing.Id != item.Id)))
            session.Plans.Add(new DramaMixPlan
            {
                Id = plan.Id, Content = plan, Episodes = Snapshots(session),
                Purpose = "手动选段", Storyline = "上次建立方案中断，原句与工程已保留；剧情关联尚未完成，请回看或继续原分析。",
                RecoveredUnlinked = true
            });
        // Every plan, including the ones just recovered, is rebound to its content record. A
        // missing record throws rather than dropping the plan.
        foreach (DramaMixPlan plan in session.Plans)
            plan.Content = session.Content.Plans.SingleOrDefault(source => source.Id == plan.Id)
                ?? throw new IOException("这份短剧方案的原句工程记录缺失，请找回原任务；不会重新分析。");
    }
    internal static async Task CheckPersistedAsync(DramaMixSession session, string folder)
    {
        var path = Path.Combine(folder, "短剧混剪.json");
        if (!File.Exists(path))
        {
            // Without the main record, an existing content record means the task is incomplete;
            // otherwise this is the legitimate first save.
            if (File.Exists(Path.Combine(DramaMixSession.ContentFolder(folder), "内容提炼.json")))
                throw new IOException("短剧任务的主记录缺失，请找回完整任务；已有原句工程保留，不会覆盖或重新分析。");
            return;
        }
        var persisted = await DramaMixSession.LoadAsync(folder);
        // The task id, content id and every persisted collection must match exactly; any
        // difference means another save happened after this session was loaded.
        var same = persisted.Id == session.Id && persisted.Content.Id == session.Content.Id
            && Hash(new { persisted.Episodes, persisted.Plans, persisted.Analyses, persisted.RemovedEpisodeIds, persisted.RemovedPlanIds, persisted.ConfirmedOrderHash })
            == Hash(new { session.Episodes, session.Plans, session.Analyses, session.RemovedEpisodeIds, session.RemovedPlanIds, session.ConfirmedOrderHash });
        if (!same) throw new IOException("剧集、方案或提交记录已经变化，请重新打开任务，避免覆盖最新结果。");
        // Each stage's request, result and raw response are then compared in order. Single throws
        // if an analysis id is absent from the saved copy.
        foreach (var analysis in session.Analyses)
        {
            var other = persisted.Analyses.Single(item => item.Id == analysis.Id).Stages.Select(stage =>
                new DramaMixStageDetails(stage.Request, stage.Result, stage.RawResponse));
            var current = analysis.Stages.Select(stage => new DramaMixStageDetails(stage.Request, stage.Result, stage.RawResponse));
            if (Hash(other) != Hash(current)) throw new IOException("剧情分析结果已变化，请恢复任务后继续，不会重复提交。");
        }
    }

    internal static async Task<DramaMixSession> RestoreAsync(string folder, CancellationToken token = default) => await Task.Run(async () =>
    {
        await using var lease = Lease(folder);
        var session = await DramaMixSession.LoadAsync(folder);
        // The content session is reloaded from its subfolder only when a main record exists.
        if (File.Exists(Path.Combine(folder, "短剧混剪.json")))
            session.Content = await ContentExtractProduction.RestoreAsync(DramaMixSession.ContentFolder(folder), token, "短剧混剪");
        Reconcile(session);
        // Removals recorded in an earlier run are carried out now; ToArray iterates a copy so the
        // delegated calls cannot disturb the loop.
        foreach (var id in session.RemovedPlanIds.ToArray())
        {
            var plan = session.Content.Plans.SingleOrDefault(item => item.Id == id);
            if (plan is not null) await ContentExtractProduction.DeletePlanAsync(session.Content, plan, DramaMixSession.ContentFolder(folder), token);
        }
        foreach (var id in session.RemovedEpisodeIds.ToArray())
            if (session.Content.Sources.Any(source => source.Id == id))
                await ContentExtractProduction.RemoveSourceAsync(session.Content, id, DramaMixSession.ContentFolder(folder), token);
        // Stages left in "提交中" were interrupted mid-submission. A saved raw response moves them to
        // "需核对结果", otherwise to "待核对提交"; neither state resubmits automatically.
        foreach (var stage in session.Analyses.SelectMany(analysis => analysis.Stages).Where(stage => stage.State == "提交中"))
        {
            stage.State = stage.RawResponse.Length > 0 ? "需核对结果" : "待核对提交";
            stage.Error = stage.RawResponse.Length > 0
                ? "已保存服务答复，请先核对答复；不会自动重新提交。"
                : "剧情分析提交后结果尚未确认，请先核对提交；不会自动重提。";
        }
        await session.SaveCoreAsync(folder, token);
        return session;
    }, token);
    internal static async Task<DramaMixImportResult> ImportAsync(DramaMixSession session, IEnumerable<string> paths, string folder, Action<DramaMixProgress> progress, CancellationToken token)
        => await Task.Run(async () =>
        {
            await using var lease = Lease(folder);
            await CheckPersistedAsync(session, folder);
            // This is the first save, which CheckPersistedAsync allows only when no content record
            // exists yet.
            if (!File.Exists(Path.Combine(folder, "短剧混剪.json"))) await session.SaveCoreAsync(folder, token);
            // Ids present before the import let the result list only the episodes it added.
            var before = session.Episodes.Select(episode => episode.Id).ToHashSet();
            ContentExtractImportResult? result = null;
            try { result = await ContentExtractProduction.ImportAsync(session.Content, paths, DramaMixSession.ContentFolder(folder), Progress(session, progress), token); }
            finally
            {
                // The content is reloaded from disk whether or not the import threw, because a
                // partial import may already have written files.
                session.Content = await ContentExtractSession.LoadAsync(DramaMixSession.ContentFolder(folder));
                Reconcile(session);
                session.ConfirmedOrderHash = "";
                // Issues are appended to the session here and also returned to the caller below.
                if (result is not null) session.Issues.AddRange(result.Issues.Select(issue => new DramaMixIssue(issue.Source, issue.Reason, issue.Blocking)));
                // A completed side-effect must not be attributed to its later post-join cancellation.
                // Persistence is the non-cancellable half of this method.
                await session.SaveCoreAsync(folder);
            }
            // This line runs only when the import returned, so result is non-null; a thrown import
            // propagates after the finally block saves.
            return new DramaMixImportResult(session.Episodes.Where(episode => !before.Contains(episode.Id)).ToArray(),
                result!.Issues.Select(issue => new DramaMixIssue(issue.Source, issue.Reason, issue.Blocking)).ToArray());
        }, token);

    /// <summary>
    /// Also serves as a membership guard; several callers discard the returned episode.
    /// </summary>
    private static DramaMixEpisode Episode(DramaMixSession session, Guid id)
        => session.Episodes.SingleOrDefault(episode => episode.Id == id) ?? throw new IOException("请选择当前任务中的分集。");
    /// <summary>
    /// Membership is checked by reference, so an equal but separate plan instance is rejected.
    /// </summary>
    private static DramaMixPlan Plan(DramaMixSession session, DramaMixPlan plan)
        => session.Plans.Any(item => ReferenceEquals(item, plan)) ? plan : throw new IOException("请选择当前短剧任务中的方案。");
    internal static Task RecognizeAsync(DramaMixSession session, IEnumerable<Guid> episodeIds, string folder,
        Action<DramaMixProgress> progress, CancellationToken token, IContentExtractRecognizer? recognizer = null)
        => Task.Run(async () =>
        {
            await using var lease = Lease(folder);
            await CheckPersistedAsync(session, folder);
            try { await ContentExtractProduction.RecognizeAsync(session.Content, episodeIds, DramaMixSession.ContentFolder(folder),
                Progress(session, progress), token, recognizer); }
            finally
            {
                // As with import, the content is reloaded and reconciled even when recognition
                // fails or is cancelled.
                session.Content = await ContentExtractSession.LoadAsync(DramaMixSession.ContentFolder(folder));
                Reconcile(session);
                session.ConfirmedOrderHash = "";
                // Recognition can have side effects on files before this background method reaches the
                // end. Keep durable state non-cancellable once any such side effect has happened.
                await session.SaveCoreAsync(folder);
            }
        }, token);
    internal static Task ImportSubtitlesAsync(DramaMixSession session, Guid episodeId, IReadOnlyList<CaptionCue> cues, string folder, CancellationToken token)
        => Task.Run(async () =>
        {
            await using var lease = Lease(folder);
            await CheckPersistedAsync(session, folder);
            Episode(session, episodeId);
            // Unlike import and recognition, there is no finally block here, so a failure skips
            // the reconcile and the save.
            await ContentExtractProduction.ImportSubtitlesAsync(session.Content, episodeId, cues, DramaMixSession.ContentFolder(folder), token);
            Reconcile(session);
            await session.SaveCoreAsync(folder, token);
        }, token);
    internal static Task SkipEpisodeAsync(DramaMixSession session, Guid episodeId, bool skipped, string folder, CancellationToken token)
        => Task.Run(async () =>
        {
            await using var lease = Lease(folder);
            await CheckPersistedAsync(session, folder);
            Episode(session, episodeId);
            // The skip flag is part of the order hash, so toggling it clears confirmation.
            await ContentExtractProduction.SkipSourceAsync(session.Content, episodeId, skipped, DramaMixSession.ContentFolder(folder), token);
            session.ConfirmedOrderHash = "";
            await session.SaveCoreAsync(folder, token);
        }, token);
    internal static Task SetEpisodeAsync(DramaMixSession session, Guid episodeId, int number, string name, string folder, CancellationToken token)
        => Task.Run(async () =>
        {
            // Validation runs before the lease is taken. A whitespace-only name fails here, but
            // the length limit is checked before trimming.
            if (number is < 1 or > 9999 || string.IsNullOrWhiteSpace(name) || name.Length > 100 || name.Any(char.IsControl))
                throw new ArgumentException("集号需为1至9999，集名1至100字；集号不自动决定故事顺序。");
            await using var lease = Lease(folder);
            await CheckPersistedAsync(session, folder);
            var episode = Episode(session, episodeId);
            // An unchanged number and name return early without clearing confirmation or saving.
            if (episode.Number == number && episode.Name == name.Trim()) return;
            episode.Number = number; episode.Name = name.Trim(); session.ConfirmedOrderHash = "";
            await session.SaveCoreAsync(folder, token);
        }, token);
    internal static Task MoveEpisodeAsync(DramaMixSession session, Guid episodeId, int position, string folder, CancellationToken token)
        => Task.Run(async () =>
        {
            await using var lease = Lease(folder);
            await CheckPersistedAsync(session, folder);
            // The bounds use the current count, which keeps the remove-then-insert valid. With 3
            // episodes, position 2 moves the episode to the end.
            if (position < 0 || position >= session.Episodes.Count) throw new ArgumentException("请选择列表范围内的剧集位置。");
            var episode = Episode(session, episodeId); session.Episodes.Remove(episode); session.Episodes.Insert(position, episode); session.ConfirmedOrderHash = "";
            await session.SaveCoreAsync(folder, token);
        }, token);
    internal static Task ConfirmOrderAsync(DramaMixSession session, string folder, CancellationToken token)
        => Task.Run(async () =>
        {
            await using var lease = Lease(folder);
            await CheckPersistedAsync(session, folder);
            // Duplicate numbers block confirmation, although list position, not number, sets the
            // story order.
            if (session.Episodes.Count == 0 || session.Episodes.Select(episode => episode.Number).Distinct().Count() != session.Episodes.Count)
                throw new IOException("请先添加剧集并核对集号，集号不能重复；列表位置才是分析使用的故事顺序。");
            session.ConfirmedOrderHash = OrderHash(session);
            await session.SaveCoreAsync(folder, token);
        }, token);
    internal static Task RemoveEpisodeAsync(DramaMixSession session, Guid episodeId, string folder, CancellationToken token)
        => Task.Run(async () =>
        {
            // Any plan snapshot that references the episode blocks removal; this check runs before
            // the removal work takes the lease.
            if (session.Plans.Any(plan => plan.Episodes.Any(item => item.Id == episodeId)))
                throw new IOException("这部视频出现在已生成方案中，请先删除相关方案，再移除来源；不会删除源文件或改写混剪。");
            await new RemoveEpisodeWork { session = session, episodeId = episodeId, folder = folder, token = token }.RemoveEpisodeAsync();
        }, token);
    internal static IReadOnlyList<string> Usage(DramaMixSession session, Guid sentenceId)
        => session.Plans.Where(plan => plan.Picks.Any(pick => pick.SentenceId == sentenceId)).Select(plan => plan.Name).ToArray();
    internal static IReadOnlyList<string> Warnings(DramaMixSession session, DramaMixPlan plan)
    {
        // This general caution is always first, so the list is never empty.
        var warnings = new List<string> { "剧情说明是分析建议，识别分段可能不完整；请回看人物对象、对白和无对白画面，不代表未提供的关系或结局已核实。" };
        // ToDictionary throws if a plan holds two snapshots with the same id.
        var positions = plan.Episodes.ToDictionary(episode => episode.Id, episode => episode.Position);
        var previous = (Position: -1, Start: -1d);
        foreach (var pick in plan.Picks)
        {
            // A pick whose source is not in the snapshots gets position -1. For example, picks at
            // (position 1, 30 s) then (position 0, 5 s) go backwards, so one warning is added and
            // the loop stops.
            var current = (Position: positions.GetValueOrDefault(pick.SourceId, -1), pick.Start);
            if (current.Position < previous.Position || (current.Position == previous.Position && current.Start < previous.Start))
            {
                warnings.Add("当前片段顺序不同于建立方案时的剧集次序，请回看衔接，避免结果提前或对白失去对象。");
                break;
            }
            previous = current;
        }
        var selected = plan.Picks.Select(pick => pick.SentenceId).ToHashSet();
        // Warns when any beat refers to a sentence that no pick still uses.
        if (plan.Beats.Any(beat => beat.SentenceIds.Any(id => !selected.Contains(id))))
            warnings.Add("方案删去了部分原事件的句子，请核对铺垫、因果和上下文，未自动补回被删片段。");
        if (plan.Beats.SelectMany(beat => beat.Quotes).Concat(plan.Links.SelectMany(link => link.Quotes)).Any(quote => quote.LayoutAdjusted))
            warnings.Add("部分引述仅归位了服务答复中的多余空白，显示为原句的真实文字；数字、标点和对白没有改写，仍需回看核对。");
        // The snapshot is stale if its episode is gone, or if the current number, name or list
        // index differs from what was recorded when the plan was built.
        if (plan.Episodes.Any(snapshot =>
            session.Episodes.FirstOrDefault(episode => episode.Id == snapshot.Id) is not { } current
            || current.Number != snapshot.Number || current.Name != snapshot.Name
            || session.Episodes.IndexOf(current) != snapshot.Position))
            warnings.Add("剧集信息后来有调整，此方案保留建立时的集号与顺序；旧方案不会自动改排。");
        return warnings;
    }
}

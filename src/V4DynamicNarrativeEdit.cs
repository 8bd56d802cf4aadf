/*
 * Checks whether a short-drama session may use the conflict-first narrative edit, and whether a
 * proposed list of shot identifiers forms a valid plan for it. ValidatePlan first runs
 * ValidatePolicy and returns early when the strategy is off. When it is on, the plan must use 1 to
 * 24 distinct shots that exist in the session. Those shots must share one source unless confirmed
 * episodes and the low-cost source edit are both on. Their ranges must stay inside their source
 * and must not overlap, and at least one must overlap a dialogue cue.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace VideoWorkbench;

internal static class V4DynamicNarrativeEdit
{
    internal const string ConflictFirst = "conflict-first";
    internal const int Revision = 1;
    internal const string Instruction = "仅在同一视频来源内选择真实动态镜头，按冲突钩子、交代起因、升级与反应收尾组织，允许叙述重排但不能编造因果、跨来源混人、重复来源范围或延长镜头凑时长。";
    internal static bool Enabled(V4ShortDramaSession session) => session.NarrativeEditStrategy == ConflictFirst;
    internal static string InstructionFor(V4ShortDramaSession session) => session.EpisodesConfirmed == true && V4LowCostSourceEdit.Enabled(session)
        ? "只在用户明确确认同一短剧并按集序排列的分集组内选择真实动态镜头，按冲突钩子、交代起因、升级与反应收尾组织；回溯必须说明，不编造人物关系或因果，不重叠来源范围、不延长镜头凑时长。"
        : Instruction;

    internal static void ValidatePolicy(V4ShortDramaSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        // Rejects any strategy value other than null or conflict-first. A non-null strategy is
        // also rejected unless narration was requested and the mode is the narrated cut. A null
        // strategy always passes.
        if (session.NarrativeEditStrategy is not (null or ConflictFirst) || session.NarrativeEditStrategy is not null && (!session.NarrationRequested || session.Mode != "剧情精剪"))
        {
            throw new IOException("动态剧情编排只支持有对白依据的新解说模式；原声模式继续保留来源顺序和完整对白。");
        }
    }

    internal static void ValidatePlan(V4ShortDramaSession session, IReadOnlyList<Guid> identifiers)
    {
        ValidatePolicy(session);
        if (!Enabled(session)) return;
        V4LowCostSourceEdit.ValidatePolicy(session);
        // A repeated identifier fails the distinct-count test: [a, a] has a count of 2 but only 1
        // distinct value, so the plan is rejected.
        if (identifiers.Count is < 1 or > 24 || identifiers.Distinct().Count() != identifiers.Count)
        {
            throw new IOException("动态剧情必须采用1至24个不同的真实镜头，不会重复镜头凑时长。");
        }
        // SingleOrDefault also throws if two session shots share an identifier. A missing
        // identifier throws the IOException instead.
        var selected = identifiers.Select(id => session.Shots.SingleOrDefault(shot => shot.Id == id) ?? throw new IOException("动态剧情引用了不存在的镜头，原始答复保留且不会重新提交。")).ToArray();
        if (selected.Select(shot => shot.SourceId).Distinct().Count() != 1 && (!V4LowCostSourceEdit.Enabled(session) || session.EpisodesConfirmed != true))
            throw new IOException("当前没有经过确认的跨视频剧集关联；动态剧情只能从同一来源选择镜头，避免混合不相关人物和故事。答复保留，不会自动重新分析。");
        var sources = session.Sources.ToDictionary(source => source.Id);
        if (selected.Any(shot => !sources.ContainsKey(shot.SourceId))) throw new IOException("动态剧情的分集来源不存在。");
        // Sorting by episode number, then start, then end puts shots from the same source next to
        // each other in time. This lets the loop below find overlaps by comparing only
        // neighbouring shots.
        var ordered = selected.OrderBy(shot => sources[shot.SourceId].Number).ThenBy(shot => shot.Start).ThenBy(shot => shot.End).ToArray();
        for (var index = 0; index < ordered.Length; index++)
        {
            var shot = ordered[index];
            var source = sources[shot.SourceId];
            // A shot may end up to .001 past the source duration. Shots shorter than the fixed
            // minimum in Seconds are rejected.
            if (!double.IsFinite(shot.Start) || !double.IsFinite(shot.End) || shot.Start < 0 || shot.End > source.Info.Duration + .001 || shot.Seconds < 0.03233333333333333)
            {
                throw new IOException("动态剧情的来源范围无效，不会生成虚构或越界镜头。");
            }
            // The check allows a .001 tolerance: if the previous shot ends at 5.0, a start of
            // 4.9995 passes but 4.99 is rejected.
            if (index > 0 && shot.SourceId == ordered[index - 1].SourceId && shot.Start < ordered[index - 1].End - .001)
            {
                throw new IOException("动态剧情的来源时间重复或重叠，不能通过不同镜头编号重复使用同一画面凑时长。");
            }
        }
        // A cue counts when it strictly overlaps a shot range, so a cue that only touches the
        // shot's end does not count.
        if (!selected.Any(shot => V4ShortDramaCloud.Dialogue(sources[shot.SourceId]).Any(cue => cue.Start < shot.End && cue.End > shot.Start))) throw new IOException("动态剧情缺少已识别或用户提供的对白依据，不能凭空生成剧情解说。");
    }
}

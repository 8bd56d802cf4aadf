/*
 * Cuts time ranges out of a composition project. Create turns selected caption rows into merged
 * windows and passes them to Remove. Remove validates and merges the windows, splits each clip
 * into pieces that fall in the kept spans, and shifts those pieces left by the removed time.
 * Captions, keyword events and clip bindings are then remapped onto the pieces through per-id
 * maps. Chapters and review notes are cut with the same windows before the result is validated.
 */
namespace VideoWorkbench;

internal sealed record CaptionCutPlan(CompositionProject Project, double RemovedSeconds, int Sentences);

internal static class CaptionCut
{
    internal sealed record Window(double Start, double End);

    /// <summary>把选中的字幕行转换为移除窗口，再从项目中剪掉。</summary>
    internal static CaptionCutPlan Create(CompositionProject original, IEnumerable<Guid> selected)
    {
        original.Validate(false);
        var ids = selected.ToHashSet();
        // Sorting by start lets the merge below compare each row only with the last window.
        var rows = CaptionTiming.Project(original).Where(c => ids.Contains(c.Cue.Id)).OrderBy(c => c.Start).ToArray();
        // A selected id with no matching row makes the counts differ, so the whole selection is
        // rejected.
        if (rows.Length == 0 || rows.Length != ids.Count)
            throw new ArgumentException("请先选择有效字幕行，再剪掉对应台词。");
        var windows = new List<Window>();
        foreach (var row in rows)
        {
            var start = Math.Max(0, row.Start);
            var end = Math.Min(original.Duration, row.End);
            // Rows that overlap or touch within 1 ms extend the previous window; for example, rows
            // 2–4 s and 4.0005–6 s become one 2–6 s window.
            if (windows.Count > 0 && start <= windows[^1].End + .001)
                windows[^1] = windows[^1] with { End = Math.Max(windows[^1].End, end) };
            else windows.Add(new(start, end));
        }
        // Passing the ids makes Remove drop those cues outright instead of trimming them.
        return Remove(original, windows, ids, rows.Length);
    }

    /// <summary>按给定窗口剪掉时间段，后续素材、字幕、章节和批注随之前移。</summary>
    internal static CaptionCutPlan Remove(CompositionProject original, IEnumerable<Window> windows,
                                          HashSet<Guid>? removedCues = null, int sentences = 0)
    {
        original.Validate(false);
        var ids = removedCues ?? []; var cuts = new List<Window>();
        foreach (var w in windows.OrderBy(w => w.Start))
        {
            // Each window must be finite, start at 0 or later, end within the duration plus 1 ms,
            // and span at least one 1/30 s frame.
            if (!double.IsFinite(w.Start) || !double.IsFinite(w.End) || w.Start < 0
                || w.End > original.Duration + .001 || w.End - w.Start < 1.0 / 30)
                throw new ArgumentException("停顿起止时间必须在项目内，并至少保留一个画面的长度。");
            if (cuts.Count > 0 && w.Start <= cuts[^1].End + .001)
                cuts[^1] = cuts[^1] with { End = Math.Max(cuts[^1].End, w.End) };
            else cuts.Add(w);
        }
        if (cuts.Count == 0) throw new ArgumentException("请先选择需要去掉的停顿。");
        // 锁定轨道上位于首个剪切点之后的素材不能移动。
        if (original.Tracks.Any(t => t.Locked && t.Clips.Any(c => c.TimelineEnd > cuts[0].Start)))
            throw new ArgumentException("剪掉台词会改变后续多轨道位置，请先解锁受影响的轨道；尚未修改项目。");

        // Subtracts the part of every cut that lies before the time. With cuts 2–4 and 6–7, time 8
        // maps to 5, and time 3 maps to 2, which is the cut start.
        double NewTime(double time) =>
            Math.Max(0, time - cuts.Sum(c => Math.Max(0, Math.Min(time, c.End) - c.Start)));

        // removedWindows is filled with the spans between cuts; with duration 10 and cuts 2–4 and
        // 6–7 it gets 0–2, 4–6 and 7–10.
        var removedWindows = new List<Window>(); var cursor = 0.0;
        foreach (var cut in cuts)
        {
            if (cut.Start > cursor) removedWindows.Add(new(cursor, cut.Start));
            cursor = cut.End;
        }
        if (cursor < original.Duration) removedWindows.Add(new(cursor, original.Duration));

        var updated = original.Clone();
        var clipMap = new Dictionary<Guid, List<CompositionClip>>();
        foreach (var track in updated.Tracks)
        {
            var next = new List<CompositionClip>();
            foreach (var clip in track.Clips)
            {
                var parts = new List<CompositionClip>();
                foreach (var keep in removedWindows)
                {
                    var start = Math.Max(clip.At, keep.Start); var end = Math.Min(clip.TimelineEnd, keep.End);
                    // Pieces shorter than 1/30 s are discarded.
                    if (end - start < 1.0 / 30) continue;
                    // A reversed clip reads its source backwards from End. For a clip with At 10,
                    // Start 0 and End 5, a piece at 11–12 maps to source 3–4.
                    var sourceStart = clip.Reversed ? clip.End - (end - clip.At) : clip.Start + start - clip.At;
                    var sourceEnd = clip.Reversed ? clip.End - (start - clip.At) : clip.Start + end - clip.At;
                    // Only the first piece keeps the original Id and Binding. Later pieces get new
                    // ids and no binding. Animation is sliced at the piece's offset into the clip.
                    parts.Add(SelectionGroups.ClampFades(clip with
                    {
                        Id = parts.Count == 0 ? clip.Id : Guid.NewGuid(),
                        At = NewTime(start), Start = sourceStart, End = sourceEnd,
                        Binding = parts.Count == 0 ? clip.Binding : null,
                        Animation = clip.Animation?.Slice(start - clip.At, clip.Duration)
                    }));
                }
                // clipMap records each original clip's pieces, including an empty list, so
                // clip-attached cues can be split below.
                clipMap.Add(clip.Id, parts); next.AddRange(parts);
            }
            track.Clips = next;
        }
        if (!updated.Clips.Any()) throw new ArgumentException("所选台词覆盖了全部素材。请减少选择；要清空项目可在主时间轴删除片段。");

        var cueMap = new Dictionary<Guid, List<CaptionCue>>();
        // Selected cues get no entry in cueMap, so they vanish, and so do their events and
        // bindings.
        foreach (var cue in original.Captions.Cues.Where(c => !ids.Contains(c.Id)))
        {
            var parts = new List<CaptionCue>(); cueMap.Add(cue.Id, parts);
            // A cue with an empty ClipId lives on the timeline, so it is trimmed to each kept span
            // and shifted by NewTime.
            if (cue.ClipId == Guid.Empty)
            {
                foreach (var keep in removedWindows)
                {
                    var start = Math.Max(cue.Start, keep.Start); var end = Math.Min(cue.End, keep.End);
                    if (end - start < .034) continue;
                    var copy = cue.Clone(); CaptionEvidence.Trim(copy, start, end);
                    CaptionEvidence.Shift(copy, NewTime(start) - start);
                    // The first part keeps the original id so lookups by that id still resolve.
                    if (parts.Count > 0) copy.Id = Guid.NewGuid();
                    parts.Add(copy);
                }
            }
            else foreach (var clip in clipMap[cue.ClipId])
            {
                // A clip-attached cue is trimmed to each piece's source range and re-pointed to
                // that piece, without any shift.
                var start = Math.Max(cue.Start, clip.Start); var end = Math.Min(cue.End, clip.End);
                if (end - start < .034) continue;
                var copy = cue.Clone(); CaptionEvidence.Trim(copy, start, end); copy.ClipId = clip.Id;
                if (parts.Count > 0) copy.Id = Guid.NewGuid();
                parts.Add(copy);
            }
        }
        updated.Captions.Cues = cueMap.Values.SelectMany(c => c).ToList();
        updated.Captions.Events = original.Captions.Events.SelectMany(e =>
        {
            // Events are copied onto every part that still holds their keyword. Only copies on a
            // part with a different id get a new event id.
            if (!cueMap.TryGetValue(e.CueId, out var parts)) return Array.Empty<CaptionEvent>();
            return parts.Where(c => CaptionEvidence.HasKeyword(c, e.Keyword, e.Occurrence)).Select(c =>
            { var x = e.Clone(); x.CueId = c.Id; if (c.Id != e.CueId) x.Id = Guid.NewGuid(); return x; });
        }).ToList();
        foreach (var track in updated.Tracks)
            for (var i = 0; i < track.Clips.Count; i++)
        {
            var clip = track.Clips[i]; var binding = clip.Binding;
            if (binding is null) continue;
            // The binding moves to the first part holding the keyword. The offset is recomputed
            // from the clip's new position, and the binding is dropped if it leaves the ±10 s
            // range that Validate enforces.
            var cue = cueMap.TryGetValue(binding.CueId, out var parts) ? parts.FirstOrDefault(
                c => CaptionEvidence.HasKeyword(c, binding.Keyword, binding.Occurrence)) : null;
            if (cue is null) track.Clips[i] = clip with { Binding = null };
            else
            {
                var offset = clip.At - CaptionEvidence.Keyword(updated, cue, binding.Keyword, binding.Occurrence, out _);
                track.Clips[i] = clip with
                {
                    Binding = offset is >= -10 and <= 10 ? binding with { CueId = cue.Id, Offset = offset } : null
                };
            }
        }
        // Chapters and review notes are cut with the same merged windows so they stay aligned with
        // the clips.
        TimelineChapters.Cut(original, updated, cuts);
        ReviewNotes.Cut(original, updated, cuts);
        updated.DubbingTask = "";
        updated.Validate(false);
        // RemovedSeconds is the drop in duration; for example, a 10 s project cut to 7 s reports
        // 3.
        return new(updated, original.Duration - updated.Duration, sentences);
    }
}

/*
 * Maps caption cues onto the output timeline and keeps cues and their keyword events in step with
 * clip edits. Project turns each cue's time range into timeline time through the clip it belongs
 * to. Reconcile compares the clips before and after an edit, then clips, copies or drops cues and
 * rewrites events to follow the copies. It then passes the old-to-new cue mapping on to bindings
 * and reconciles chapters and notes. Reconcile changes `after` in place and needs the project as
 * it was before the edit.
 */
namespace VideoWorkbench;

internal sealed record ProjectedCaption(CaptionCue Cue, double Start, double End);

internal static class CaptionTiming
{
    internal static IEnumerable<ProjectedCaption> Project(CompositionProject project)
    {
        foreach (var cue in project.Captions.Cues)
        {
            // A cue with an empty ClipId is already in timeline time and passes through unchanged.
            // A cue whose clip is gone is skipped.
            if (cue.ClipId == Guid.Empty) { yield return new(cue, cue.Start, cue.End); continue; }
            var clip = project.Clips.FirstOrDefault(c => c.Id == cue.ClipId);
            if (clip is null) continue;
            // A reversed clip mirrors the cue inside it. For clip 10–20 placed at 5, cue 12–14
            // maps to 11–13 when reversed and to 7–9 when not.
            yield return new(cue,
                clip.At + (clip.Reversed ? clip.End - cue.End : cue.Start - clip.Start),
                clip.At + (clip.Reversed ? clip.End - cue.Start : cue.End - clip.Start));
        }
    }
    internal static void Reconcile(CompositionProject before, CompositionProject after)
    {
        var old = before.Clips.ToDictionary(c => c.Id);
        var previousIds = old.Keys.ToHashSet();
        var result = new List<CaptionCue>();
        var mapping = new Dictionary<Guid, List<CaptionCue>>();
        foreach (var cue in after.Captions.Cues)
        {
            if (cue.ClipId == Guid.Empty)
            {
                // An unbound cue survives only if it starts at least .034 s before the new end,
                // and its copy is cut at that end.
                if (cue.Start < after.Duration - .034) { var fit = cue.Clone(); CaptionEvidence.Trim(fit, fit.Start, Math.Min(fit.End, after.Duration)); result.Add(fit); }
                continue;
            }
            if (!old.TryGetValue(cue.ClipId, out var oldClip))
            {
                // The clip is new in this edit, so the cue keeps its times as long as the clip
                // still exists.
                if (after.Clips.Any(c => c.Id == cue.ClipId)) result.Add(cue);
                continue;
            }
            // The candidates are the cue's own clip plus clips created by this edit from the same
            // source in the same direction, unless one is marked as taking captions from another
            // clip. This is how splits and duplicates inherit cues.
            foreach (var clip in after.Clips.Where(c =>
                c.Id == cue.ClipId ||
                (!previousIds.Contains(c.Id) && c.Source == oldClip.Source && c.Reversed == oldClip.Reversed &&
                    (c.CaptionSourceId == Guid.Empty || c.CaptionSourceId == cue.ClipId))))
            {
                // The cue is cut to the clip's source range. For example, cue 12–18 on a split
                // clip 15–25 becomes 15–18, and an overlap under .034 s is dropped.
                double start = Math.Max(cue.Start, clip.Start), end = Math.Min(cue.End, clip.End);
                if (end - start < .034) continue;
                var subtitle = cue.Clone();
                subtitle.ClipId = clip.Id;
                subtitle.GroupId = clip.GroupId;
                CaptionEvidence.Trim(subtitle, start, end);
                // A copy on a different clip gets a new id so that cue ids stay unique, which
                // Validate requires.
                if (clip.Id != cue.ClipId) subtitle.Id = Guid.NewGuid();
                result.Add(subtitle);
                if (!mapping.TryGetValue(cue.Id, out var copies)) mapping[cue.Id] = copies = [];
                copies.Add(subtitle);
            }
        }
        after.Captions.Cues = result;
        after.Captions.Events = [.. after.Captions.Events.SelectMany(e =>
        {
            // An event whose cue was not remapped stays only if that cue survived and still holds
            // the keyword occurrence. A remapped event is repeated once for each copy that
            // contains it.
            if (!mapping.TryGetValue(e.CueId, out var copies)) return result.Any(c => c.Id == e.CueId && CaptionEvidence.HasKeyword(c, e.Keyword, e.Occurrence)) ? [e] : [];
            return copies.Where(c => CaptionEvidence.HasKeyword(c, e.Keyword, e.Occurrence)).Select(c => { var copy = e.Clone(); copy.CueId = c.Id; if (c.Id != e.CueId) copy.Id = Guid.NewGuid(); return copy; });
        })];
        // Cues and events must be final before bindings consume the mapping.
        CaptionBindings.Reconcile(before, after, mapping);
        TimelineChapters.Reconcile(before, after);
        ReviewNotes.Reconcile(before, after);
    }
}

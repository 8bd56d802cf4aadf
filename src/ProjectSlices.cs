/*
 * Cuts a time range out of a project and joins projects end to end. Slice clones the project and
 * trims every clip, caption cue, chapter and review note to the range, shifting them so the range
 * starts at zero. Join clones the first project as an emptied template, then appends each input at
 * a running offset and gives every copied item fresh ids. Both validate their inputs and their
 * result, and both drop the cover and the dubbing data.
 */
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace VideoWorkbench;

internal static class ProjectSlices
{
    internal static CompositionProject Slice(
        CompositionProject original, double from, double end)
    {
        original.Validate();
        // Rejects NaN or infinite bounds, a negative start, an end more than 1 ms past the
        // duration, and ranges shorter than 0.034 s. For example, 2.0 to 2.03 throws.
        if (!double.IsFinite(from) || !double.IsFinite(end) || from < 0 ||
            end > original.Duration + .001 || end - from < 0.034)
            throw new ArgumentException("请在项目内选择有效起止时间。");
        var result = original.Clone();
        result.Cover = null;
        result.DubbingTask = "";
        result.DubbingTracks = [];
        foreach (var track in result.Tracks)
        {
            track.Locked = false;
            // Each clip's span [At, TimelineEnd] is intersected with [from, end], and pieces
            // shorter than about 0.0323 s are dropped. Example: a clip with At 5, Start 10, End 20
            // cut to 6..12 becomes At 0, Start 11, End 17. If the clip is reversed, the same cut
            // gives Start 13, End 19 instead.
            track.Clips = track.Clips.Select(c => (clip: c,
                    from: Math.Max(from, c.At), end: Math.Min(end, c.TimelineEnd)))
                .Where(p => p.end - p.from >= 0.03233333333333333)
                .Select(p => SelectionGroups.ClampFades(
                    p.clip with
                    {
                        At = p.from - from,
                        Start = p.clip.Reversed
                            ? p.clip.End - (p.end - p.clip.At)
                            : p.clip.Start + p.from - p.clip.At,
                        End = p.clip.Reversed
                            ? p.clip.End - (p.from - p.clip.At)
                            : p.clip.Start + p.end - p.clip.At,
                        Binding = null,
                        Animation = p.clip.Animation?.Slice(
                            p.from - p.clip.At, p.clip.Duration)
                    })).ToList();
        }
        var cues = new List<CaptionCue>();
        foreach (var source in original.Captions.Cues)
        {
            var cue = source.Clone();
            // Slice keeps clip ids, so a cue bound to a clip finds its trimmed copy here.
            var clip = result.Clips.FirstOrDefault(c => c.Id == source.ClipId);
            // A cue bound to a clip is clamped to that clip's Start/End and is not shifted, while
            // a free cue is clamped to the range. If the bound clip was dropped, start and stop
            // are both 0, so the cue is skipped below.
            double start = source.ClipId == Guid.Empty
                ? Math.Max(from, source.Start) : clip is null
                    ? 0 : Math.Max(clip.Start, source.Start);
            double stop = source.ClipId == Guid.Empty
                ? Math.Min(end, source.End) : clip is null
                    ? 0 : Math.Min(clip.End, source.End);
            if (stop - start < 0.034)
                continue;
            CaptionEvidence.Trim(cue, start, stop);
            if (cue.ClipId == Guid.Empty)
                CaptionEvidence.Shift(cue, -from);
            cues.Add(cue);
        }
        result.Captions.Cues = cues;
        // An event survives only if its cue survived and still contains the event's keyword at the
        // same occurrence after trimming.
        result.Captions.Events.RemoveAll(e => !cues.Any(
            c => c.Id == e.CueId && CaptionEvidence.HasKeyword(c, e.Keyword, e.Occurrence)));
        // A chapter is kept only if it lies in [from, end), its shifted time is within the new
        // duration, and any clip it names survived. The kept copy is moved back by from.
        result.Chapters = original.Chapters.Where(c => c.Time >= from && c.Time < end
                && c.Time - from <= result.Duration
                && (c.ClipId == Guid.Empty
                    || result.Clips.Any(clip => clip.Id == c.ClipId)))
            .Select(c =>
            {
                var moved = c.Clone(); moved.Time -= from; return moved;
            })
            .ToList();
        // Review notes follow the same rule as chapters, applied to their anchor time and anchor
        // clip.
        result.Reviews = original.Reviews.Where(note => note.Anchor.Time >= from
                && note.Anchor.Time < end
                && note.Anchor.Time - from <= result.Duration
                && (note.Anchor.ClipId == Guid.Empty
                    || result.Clips.Any(clip => clip.Id == note.Anchor.ClipId)))
            .Select(note =>
            {
                var item = note.Clone();
                item.Anchor.Time -= from;
                return item;
            }).ToList();
        result.Validate();
        return result;
    }
    internal static CompositionProject Join(IEnumerable<CompositionProject> projects)
    {
        // Materialised once so the sequence is not enumerated again for the length check and the
        // loop.
        CompositionProject[] values = projects.ToArray();
        if (values.Length == 0) throw new ArgumentException("请先选择候选片段。");
        // The first project supplies the tracks and all settings. Its clips, captions, chapters,
        // reviews, cover and dubbing data are cleared before anything is appended.
        var result = values[0].Clone();
        foreach (var track in result.Tracks) track.Clips.Clear();
        result.Captions.Cues.Clear();
        result.Captions.Events.Clear();
        result.Chapters.Clear();
        result.Reviews.Clear();
        result.Cover = null;
        result.DubbingTask = "";
        result.DubbingTracks = [];
        double at = 0;
        foreach (var source in values)
        {
            source.Validate();
            // Fresh ids keep projects that were sliced from the same source from colliding. Group
            // ids are passed through Distinct first, because many clips can share one group.
            var clipIds = source.Clips.ToDictionary(c => c.Id, _ => Guid.NewGuid());
            var groups = source.Clips.Where(c => c.GroupId != Guid.Empty).Select(c => c.GroupId)
                .Distinct().ToDictionary(g => g, _ => Guid.NewGuid());
            var cueIds = source.Captions.Cues.ToDictionary(c => c.Id, _ => Guid.NewGuid());
            foreach (var track in source.Tracks)
            {
                // Tracks are matched by id, so a source with a track missing from the first
                // project throws.
                var destination = result.Tracks.FirstOrDefault(t => t.Id == track.Id)
                    ?? throw new ArgumentException("所选片段来自不同项目，请分别制作。");
                destination.Clips.AddRange(track.Clips.Select(c =>
                    c with
                    {
                        Id = clipIds[c.Id], At = c.At + at,
                        GroupId = groups.GetValueOrDefault(c.GroupId), Binding = null
                    }));
            }
            foreach (var cue in source.Captions.Cues)
            {
                var moved = cue.Clone();
                moved.Id = cueIds[cue.Id];
                moved.GroupId = groups.GetValueOrDefault(cue.GroupId);
                // Only free cues move by the offset. Clip-bound cues keep their clip-relative
                // times and just take the clip's new id.
                if (moved.ClipId == Guid.Empty)
                    CaptionEvidence.Shift(moved, at);
                else moved.ClipId = clipIds[moved.ClipId];
                result.Captions.Cues.Add(moved);
            }
            result.Captions.Events.AddRange(source.Captions.Events.Select(e =>
            {
                CaptionEvent copy = e.Clone(); copy.Id = Guid.NewGuid(); copy.CueId = cueIds[e.CueId];
                return copy;
            }));
            result.Chapters.AddRange(source.Chapters.Select(c =>
            {
                var copy = c.Clone(); copy.Id = Guid.NewGuid(); copy.Time += at;
                if (copy.ClipId != Guid.Empty) copy.ClipId = clipIds[copy.ClipId];
                return copy;
            }));
            result.Reviews.AddRange(source.Reviews.Select(note =>
            {
                var copy = note.Clone();
                copy.Id = Guid.NewGuid(); copy.Anchor.Id = Guid.NewGuid();
                copy.Anchor.Time += at;
                if (copy.Anchor.ClipId != Guid.Empty)
                    copy.Anchor.ClipId = clipIds[copy.Anchor.ClipId];
                return copy;
            }));
            // Each input begins where the previous one ended; for durations 10 and 4, the second
            // starts at 10 and the joined timeline runs to 14.
            at += source.Duration;
        }
        result.Validate();
        return result;
    }
}

/*
 * Edits the clip list of the job being edited: split at the playhead, trim one side, delete, mute,
 * and undo or redo. The split, trim, mute and multi-clip delete pass a lambda to ApplyEdit that
 * changes the list, sets selectedClip and returns the list. Undo and redo move whole clip lists
 * between per-job stacks.
 */
using System.Windows;

namespace VideoWorkbench;

public sealed partial class MainWindow : Window
{
    private void SplitSourceClip() => ApplyEdit(clips =>
    {
        var (index, cursor) = ClipEditing.At(EditingJob, editCursor);
        var clip = clips[index];
        // One frame's length; at 25 fps this is 0.04 s.
        var minimum = 1 / EditingJob.Info.Fps;
        // Both halves must keep at least one frame, so a split at a clip edge is rejected.
        if (cursor - clip.Start < minimum || clip.End - cursor < minimum) throw new ArgumentException("请将播放头移到片段内部，分割两侧至少保留一帧。");
        clips[index] = clip with { End = cursor };
        clips.Insert(index + 1, clip with { Start = cursor });
        selectedClip = index + 1;
        return clips;
    });

    private void TrimSourceClip(bool keepRight) => ApplyEdit(clips =>
    {
        var (index, cursor) = ClipEditing.At(EditingJob, editCursor);
        var clip = clips[index];
        var minimum = 1 / EditingJob.Info.Fps;
        // Clamping keeps one frame; a 2–5 s clip at 25 fps with the cursor at 5 s gets Start 4.96.
        if (keepRight) clips[index] = clip with { Start = Math.Min(cursor, clip.End - minimum) };
        else clips[index] = clip with { End = Math.Max(cursor, clip.Start + minimum) };
        selectedClip = index;
        return clips;
    });

    private void DeleteSourceClip()
    {
        var job = EditingJob;
        if (job?.Info == null || !EditUnlocked) return;
        var clips = ClipEditing.Ranges(job);
        if (clips.Count > 1)
        {
            ApplyEdit(values => { values.RemoveAt(selectedClip); return values; });
        }
        else
        {
            // With one clip left, it becomes a track segment and the track workspace takes over
            // instead of leaving an empty list.
            var clip = clips[0];
            trackSegments.Add(new TrackSegment(job.Source, job.Info, clip.Start, clip.End, clip.Muted, clip.Frame, clip.Reversed));
            trackWorkspaceActive = true;
            selectedClip = 0;
            ApplyTrackEdit(_ => new List<TrackSegment>());
        }
    }

    private void ToggleSourceClipMute() => ApplyEdit(clips =>
    {
        clips[selectedClip] = clips[selectedClip] with { Muted = !clips[selectedClip].Muted };
        return clips;
    });

    private void RestoreSourceEdit(bool redo)
    {
        var job = EditingJob;
        if (job == null || !EditUnlocked) return;
        var source = redo ? redoEdits : undoEdits;
        var target = redo ? undoEdits : redoEdits;
        if (!source.TryGetValue(job, out var sourceStack) || sourceStack.Count == 0) return;
        // The current list goes onto the opposite stack, so this step can be reversed.
        if (!target.TryGetValue(job, out var targetStack)) target[job] = targetStack = new Stack<List<ClipRange>>();
        targetStack.Push(job.Clips?.ToList());
        job.Clips = sourceStack.Pop();
        EditsChanged(job);
    }
}

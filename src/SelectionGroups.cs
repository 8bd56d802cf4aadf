/*
 * Edits selected timeline clips of a CompositionProject as a unit: expanding a selection to whole
 * groups, grouping or ungrouping, moving, copying and deleting. Group, Move, Copy and Delete first
 * call Check, which throws IOException for an empty selection, unknown ids or clips on locked
 * tracks. Caption cues with an empty ClipId follow clips through a shared GroupId: Group stamps
 * that id on them, and the later edits find them by it. Move, Copy and Delete clear DubbingTask
 * after changing clips.
 */
namespace VideoWorkbench;

internal static class SelectionGroups {
  /// <summary>
  /// Adds every clip sharing a non-empty GroupId with any selected clip, so picking one clip of a
  /// three-clip group returns all three.
  /// </summary>
  internal static HashSet<Guid> Expand(CompositionProject project, IEnumerable<Guid> selected) {
    var ids = selected.ToHashSet();
    var groups = project.Clips.Where(c => ids.Contains(c.Id) && c.GroupId != Guid.Empty)
      .Select(c => c.GroupId).ToHashSet();
    ids.UnionWith(project.Clips.Where(c => groups.Contains(c.GroupId)).Select(c => c.Id));
    return ids;
  }

  static void Check(CompositionProject project, ISet<Guid> ids) {
    // The count comparison rejects the set if any id has no matching clip.
    if (ids.Count == 0 || project.Clips.Count(c => ids.Contains(c.Id)) != ids.Count)
      throw new IOException("请先选择有效片段。");
    if (project.Tracks.Any(t => t.Locked && t.Clips.Any(c => ids.Contains(c.Id))))
      throw new IOException("所选内容包含锁定轨道，请先解锁。");
  }

  internal static void Group(CompositionProject project, ISet<Guid> ids, bool remove) {
    Check(project, ids);
    // Ungrouping accepts a single clip and writes Guid.Empty.
    if (!remove && ids.Count < 2) throw new IOException("至少选择两个片段才能编组。");
    var group = remove ? Guid.Empty : Guid.NewGuid();
    var intervals = project.Clips.Where(c => ids.Contains(c.Id))
      .Select(c => (c.At, c.TimelineEnd)).ToArray();
    // A cue joins if its ClipId is selected, or if it is unlinked and lies within a selected
    // clip's span with 0.001 tolerance. For example, a cue at 10.0005–14.9995 fits a clip at
    // 10–15.
    foreach (var cue in CaptionTiming.Project(project)) {
      if (ids.Contains(cue.Cue.ClipId) ||
          cue.Cue.ClipId == Guid.Empty && intervals.Any(i => cue.Start >= i.At - 0.001 &&
                                                             cue.End <= i.TimelineEnd + 0.001))
        cue.Cue.GroupId = group;
    }
    foreach (var track in project.Tracks)
      for (var i = 0; i < track.Clips.Count; i++)
        if (ids.Contains(track.Clips[i].Id)) track.Clips[i] = track.Clips[i] with { GroupId = group };
  }

  internal static void Move(CompositionProject project, ISet<Guid> ids, double delta) {
    Check(project, ids);
    // The 0.001 slack lets a start land slightly below zero, and the Math.Max below then clamps it
    // to 0.
    if (!double.IsFinite(delta) || project.Clips.Any(c => ids.Contains(c.Id) &&
        (c.At + delta < -0.001 || c.TimelineEnd + delta > 7200)))
      throw new IOException("所选片段移动后会超出项目范围。");
    var groups = project.Clips.Where(c => ids.Contains(c.Id)).Select(c => c.GroupId)
      .Where(g => g != Guid.Empty).ToHashSet();
    // Only unlinked cues in the moved clips' groups are shifted here.
    foreach (var cue in project.Captions.Cues.Where(c => c.ClipId == Guid.Empty && groups.Contains(c.GroupId)))
      CaptionEvidence.Shift(cue, delta);
    foreach (var track in project.Tracks)
      for (var i = 0; i < track.Clips.Count; i++)
        if (ids.Contains(track.Clips[i].Id))
          track.Clips[i] = track.Clips[i] with { At = Math.Max(0, track.Clips[i].At + delta) };
    project.DubbingTask = "";
  }

  internal static HashSet<Guid> Copy(CompositionProject project, ISet<Guid> ids) {
    Check(project, ids);
    var copies = project.Clips.Where(c => ids.Contains(c.Id)).ToArray();
    if (project.Clips.Count() + copies.Length > 200)
      throw new IOException("复制后超过200个片段，请减少选择。");
    // Starts with the selection's full span, so clips at 5–8 and 10–12 give 7 and the copies land
    // right after the originals.
    var delta = copies.Max(c => c.TimelineEnd) - copies.Min(c => c.At);
    var collision = true;
    // Each overlap between a shifted copy and a clip on its track raises delta so the copy starts
    // at that clip's end, and the scan repeats until a pass finds no overlap or 201 passes have
    // run.
    for (var pass = 0; collision && pass <= 200; pass++) {
      collision = false;
      foreach (var track in project.Tracks) {
        foreach (var moving in track.Clips.Where(c => ids.Contains(c.Id)))
          foreach (var existing in track.Clips)
            if (moving.At + delta < existing.TimelineEnd - .001 &&
               moving.TimelineEnd + delta > existing.At + .001) {
              delta = Math.Max(delta, existing.TimelineEnd - moving.At); collision = true;
            }
      }
    }
    // Both failures throw before anything is added.
    if (collision || copies.Any(c => c.TimelineEnd + delta > 7200))
      throw new IOException("找不到足够的复制空间，请减少选择或调整项目长度。");
    var created = new HashSet<Guid>();
    // Each source group maps to a fresh id, so the copies form their own groups.
    var groups = copies.Where(c => c.GroupId != Guid.Empty).Select(c => c.GroupId)
      .Distinct().ToDictionary(g => g, g => Guid.NewGuid());
    var cues = project.Captions.Cues.Where(c => c.ClipId == Guid.Empty && groups.ContainsKey(c.GroupId)).ToArray();
    foreach (var cue in cues) {
      // Unlinked group cues are cloned and shifted, and their Events are cloned onto the new cue
      // id.
      var copy = cue.Clone(); copy.Id = Guid.NewGuid(); copy.GroupId = groups[cue.GroupId];
      CaptionEvidence.Shift(copy, delta);
      project.Captions.Cues.Add(copy);
      foreach (var evidence in project.Captions.Events.Where(e => e.CueId == cue.Id).ToArray()) {
        var copiedEvidence = evidence.Clone(); copiedEvidence.Id = Guid.NewGuid();
        copiedEvidence.CueId = copy.Id;
        project.Captions.Events.Add(copiedEvidence);
      }
    }
    foreach (var track in project.Tracks)
      foreach (var source in track.Clips.Where(c => ids.Contains(c.Id)).ToArray()) {
        var copy = source with { Id = Guid.NewGuid(), At = source.At + delta,
          GroupId = groups.GetValueOrDefault(source.GroupId), Binding = null, CaptionSourceId = source.Id };
        track.Clips.Add(copy);
        created.Add(copy.Id);
      }
    project.DubbingTask = "";
    return created;
  }

  internal static void Delete(CompositionProject project, ISet<Guid> ids) {
    Check(project, ids);
    var groups = project.Clips.Where(c => ids.Contains(c.Id) && c.GroupId != Guid.Empty)
      .Select(c => c.GroupId).ToHashSet();
    // Source-linked and unlinked group cues are both removed; unrelated new cues remain.
    project.Captions.Cues.RemoveAll(c => ids.Contains(c.ClipId) ||
      c.ClipId == Guid.Empty && groups.Contains(c.GroupId));
    foreach (var track in project.Tracks)
      track.Clips.RemoveAll(c => ids.Contains(c.Id));
    project.DubbingTask = "";
  }

  internal static CompositionClip ClampFades(CompositionClip clip) {
    var total = clip.FadeIn + clip.FadeOut;
    // When the fades sum past Duration, both are scaled to fill it: fades of 3 and 1 on a 2-second
    // clip become 1.5 and 0.5. The negated comparisons return the clip unchanged if total is NaN.
    return !(total > clip.Duration) || !(total > 0) ? clip : clip with {
      FadeIn = clip.FadeIn * clip.Duration / total,
      FadeOut = clip.FadeOut * clip.Duration / total
    };
  }
}

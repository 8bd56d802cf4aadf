/*
 * Keeps clips that follow a caption keyword consistent with the captions. Validate rejects bad or
 * chained bindings. Resolve moves each bound clip on an unlocked track to the keyword time plus
 * its offset. Reconcile carries bindings across an edit by remapping split cues and dropping
 * bindings on clips that were moved by hand, then calls Resolve on the edited project.
 */
namespace VideoWorkbench;
internal static class CaptionBindings
{
    internal static void Validate(CompositionProject project)
    {
        foreach (var clip in project.Clips.Where(c => c.Binding is not null))
        {
            var binding = clip.Binding!;
            var cue = project.Captions.Cues.FirstOrDefault(c => c.Id == binding.CueId);
            // A binding fails if any of these hold: its cue is missing or belongs to this same
            // clip, the keyword is blank or over 40 characters, the occurrence is outside 1–20,
            // the offset is not finite or lies outside ±10 seconds, or the cue no longer holds
            // that occurrence.
            if (cue is null || cue.ClipId == clip.Id || string.IsNullOrWhiteSpace(binding.Keyword)
                || binding.Keyword.Length > 40 || binding.Occurrence is < 1 or > 20
                || !double.IsFinite(binding.Offset) || binding.Offset is < -10 or > 10
                || !CaptionEvidence.HasKeyword(cue, binding.Keyword, binding.Occurrence))
                throw new IOException("补充素材的关键词绑定无效，请重新绑定或解除跟随。");
            // The clip that owns the cue must itself be unbound, so following never chains.
            if (project.Clips.FirstOrDefault(c => c.Id == cue.ClipId)?.Binding is not null)
                throw new IOException("关键词不能绑定到另一个跟随素材，避免循环时间引用。");
        }
    }

    /// <summary>素材只在未锁定轨道上随关键词词级证据移动；时长和轨道不变。</summary>
    internal static void Resolve(CompositionProject project)
    {
        foreach (var track in project.Tracks)
            for (var i = 0; i < track.Clips.Count; i++)
        {
            var clip = track.Clips[i];
            if (clip.Binding is null) continue;
            var cue = project.Captions.Cues.FirstOrDefault(c => c.Id == clip.Binding.CueId
                && CaptionEvidence.HasKeyword(c, clip.Binding.Keyword, clip.Binding.Occurrence));
            // A lost cue or keyword clears the binding even on a locked track, because this runs
            // before the lock check.
            if (cue is null) { track.Clips[i] = clip with { Binding = null }; continue; }
            if (track.Locked) continue;
            // For example, a keyword at 12.4 s with offset -0.5 gives At 11.9; a negative result
            // is clamped to 0.
            var at = Math.Max(0, CaptionEvidence.Keyword(project, cue, clip.Binding.Keyword, clip.Binding.Occurrence, out _) + clip.Binding.Offset);
            track.Clips[i] = clip with { At = at };
        }
    }

    internal static void Reconcile(CompositionProject before, CompositionProject after,
                                   IReadOnlyDictionary<Guid, List<CaptionCue>> mapping)
    {
        foreach (var track in after.Tracks)
            for (var i = 0; i < track.Clips.Count; i++)
        {
            var clip = track.Clips[i];
            var binding = clip.Binding;
            if (binding is null) continue;
            // 独立片段改过位置则断开跟随；字幕的正常编辑会更新绑定。
            var b = before.Clips.FirstOrDefault(c => c.Id == clip.Id);
            // The .001 s tolerance ignores rounding noise in the position.
            if (b is not null && Math.Abs(b.At - clip.At) > .001) { track.Clips[i] = clip with { Binding = null }; continue; }
            // Bindings whose cue is not in the mapping are kept unchanged.
            if (!mapping.TryGetValue(binding.CueId, out var parts)) continue;
            // 同一旧字幕被拆分时，优先保留原编号且仍含关键词的片段，否则取第一个仍含关键词的片段。
            var cue = parts.FirstOrDefault(c => c.Id == binding.CueId && CaptionEvidence.HasKeyword(c, binding.Keyword, binding.Occurrence))
                      ?? parts.FirstOrDefault(c => CaptionEvidence.HasKeyword(c, binding.Keyword, binding.Occurrence));
            track.Clips[i] = cue is null ? clip with { Binding = null }
                : clip with { Binding = binding with { CueId = cue.Id } };
        }
        Resolve(after);
    }
}

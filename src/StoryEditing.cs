/*
 * Turns an ordered list of story cards into one project. A card with no Source slices the current
 * timeline; a card with a Source becomes a one-clip project made from a copy of the current
 * project with clips, captions, dubbing and cover removed. The pieces are handed to
 * ProjectSlices.Join in card order, and every rejected input raises an IOException with a
 * user-facing message.
 */
namespace VideoWorkbench;

    internal sealed record StoryMediaChoice(string Path) { public override string ToString() => System.IO.Path.GetFileName(Path); }
    internal sealed class StoryCard { public Guid Id { get; set; } = Guid.NewGuid(); public string Source { get; set; } = ""; public double Start { get; set; } public double End { get; set; } public string Text { get; set; } = ""; public string Origin => string.IsNullOrEmpty(Source) ? "当前时间轴" : Path.GetFileName(Source); public double Seconds => End - Start; }
    internal sealed class StoryOptions { public List<StoryCard> Cards { get; set; } = new(); }

// 纯函数层，独立于窗口把内容卡片编排成项目。
internal static class StoryEditing {
    internal static CompositionProject Build(CompositionDocument document, IReadOnlyList<StoryCard> cards) {
        // Each card must last at least 0.034 s: Start 1.00 with End 1.03 is rejected, End 1.04
        // passes.
        if (cards.Count is < 1 or > 200 || cards.Any(c => !double.IsFinite(c.Start) || !double.IsFinite(c.End) || c.Start < 0 || c.End - c.Start < 0.034)) throw new IOException("请选择1至200张内容卡片，检查起止时间。");
        // Editing spans several tracks, so any locked track that holds clips stops the whole
        // build.
        if (document.Project.Tracks.Any(t => t.Locked && t.Clips.Count > 0)) throw new IOException("编排会调整多个轨道，请先解锁轨道。");
        var pieces = new List<CompositionProject>();
        foreach (var card in cards)
            if (string.IsNullOrEmpty(card.Source)) pieces.Add(ProjectSlices.Slice(document.Project, card.Start, card.End));
            else {
                var source = document.Library.SingleOrDefault(i => i.Path.Equals(card.Source, StringComparison.OrdinalIgnoreCase)) ?? throw new IOException("卡片引用的素材已移除，请重新添加。");
                // Audio sources are rejected; images may run up to 7,200 s, and video only to its
                // duration plus 0.001 s, so with a 10 s video End 10.0005 passes and 10.002 fails.
                if (source.Kind == MediaKind.Audio || card.End > (source.Kind == MediaKind.Image ? 2 * 60 * 60 : source.Duration) + .001) throw new IOException("素材卡片范围无效。");
                var project = document.Project.Clone();
                // Clearing clips while keeping the tracks preserves the project's track layout for
                // the new piece.
                foreach (var each in project.Tracks) { each.Clips.Clear(); each.Locked = false; }
                project.Captions.Cues.Clear(); project.Captions.Events.Clear(); project.DubbingTask = ""; project.DubbingTracks.Clear();
                project.Cover = null;
                var track = project.Tracks.FirstOrDefault(t => !t.AudioOnly) ?? throw new IOException("请先添加视频轨道。");
                track.Clips.Add(new CompositionClip(Guid.NewGuid(), source.Path, source, 0, card.Start, card.End, false, null, false, 1, 0, 0, 1, "none", null, default));
                project.Validate(false); pieces.Add(project);
            }
        return ProjectSlices.Join(pieces);
    }
}

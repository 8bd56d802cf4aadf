/*
 * Inserts a freeze-frame commentary into a composition. Insert opens a gap of a given length at a
 * timeline point. It splits the clips that cross that point, moves later material back, and
 * carries captions, keyword events, clip bindings, chapters and review anchors across the cut.
 * BuildAsync runs the whole flow: it checks the source media against hashes kept in the session,
 * produces the narration, and renders or re-checks a still frame. It then calls Insert with the
 * narration length, places the still and the voice in the gap, and saves the new document under a
 * folder keyed by its inputs.
 */
using System.IO;
namespace VideoWorkbench;

internal static class FreezeReview
{
    internal static CompositionProject Insert(CompositionProject original, double at, double seconds)
    {
        original.Validate(false);
        // An at equal to Duration is accepted and appends the gap at the end. The gap must be at
        // least one 30 fps frame, and the lengthened project may not exceed 7200 seconds.
        if (!double.IsFinite(at) || !double.IsFinite(seconds) || at < 0 || at > original.Duration || seconds < 1d / 30 || original.Duration + seconds > 7200) throw new IOException("定格位置或解说时长超出工程范围。");
        // Any clip ending after at would be split or moved, so one such clip on a locked track
        // rejects the whole insert before anything is cloned.
        if (original.Tracks.Any(track => track.Locked && track.Clips.Any(clip => clip.TimelineEnd > at))) throw new IOException("插入解说会移动后续轨道，请先解锁受影响的轨道。");
        var result = original.Clone();
        var clipMap = new Dictionary<Guid, List<CompositionClip>>();
        foreach (var track in result.Tracks)
        {
            var clips = new List<CompositionClip>();
            foreach (var clip in track.Clips)
            {
                var pieces = new List<CompositionClip>();
                // A clip crossing at yields two pieces, and a clip lying wholly on one side yields
                // one piece, which keeps the original Id.
                foreach (var range in new[] { new CaptionCut.Window(0, at), new CaptionCut.Window(at, original.Duration) })
                {
                    var start = Math.Max(clip.At, range.Start);
                    var end = Math.Min(clip.TimelineEnd, range.End);
                    // Slivers shorter than one frame, with a 1 ms tolerance, are dropped, so
                    // source time inside them is lost.
                    if (end - start < 1d / 30 - 0.001) continue;
                    bool after = range.Start == at;
                    // Example: a clip at 10 with source 2..8, cut at 12 with a 3-second gap,
                    // becomes At 10 with source 2..4 and At 15 with source 4..8. If reversed, the
                    // pieces take source 6..8 and 2..6.
                    pieces.Add(SelectionGroups.ClampFades(clip with
                    {
                        Id = pieces.Count == 0 ? clip.Id : Guid.NewGuid(), At = start + (after ? seconds : 0), Start = clip.Reversed ? clip.End - (end - clip.At) : clip.Start + start - clip.At,
                        End = clip.Reversed ? clip.End - (start - clip.At) : clip.Start + end - clip.At, Animation = clip.Animation?.Slice(start - clip.At, clip.Duration),
                        CaptionSourceId = clip.CaptionSourceId == Guid.Empty ? clip.Id : clip.CaptionSourceId
                    }));
                }
                // Each original clip id maps to its surviving pieces for the cue, binding and
                // anchor passes below; a duplicate clip id makes Add throw.
                clipMap.Add(clip.Id, pieces);
                clips.AddRange(pieces);
            }
            track.Clips = clips;
        }
        var cueMap = new Dictionary<Guid, List<CaptionCue>>();
        foreach (var cue in original.Captions.Cues)
        {
            var pieces = new List<CaptionCue>();
            cueMap.Add(cue.Id, pieces);
            // Unbound cues are in timeline time and are split on the same two windows, with a
            // 0.034-second minimum; only the later part is shifted.
            if (cue.ClipId == Guid.Empty)
            {
                foreach (var range in new[] { new CaptionCut.Window(0, at), new CaptionCut.Window(at, original.Duration) })
                {
                    var start = Math.Max(cue.Start, range.Start);
                    var end = Math.Min(cue.End, range.End);
                    if (end - start < 0.034) continue;
                    var piece = cue.Clone(); CaptionEvidence.Trim(piece, start, end);
                    if (range.Start == at) CaptionEvidence.Shift(piece, seconds);
                    if (pieces.Count > 0) piece.Id = Guid.NewGuid();
                    pieces.Add(piece);
                }
                continue;
            }
            // Bound cues are cut against each piece's source range, not the timeline, and
            // re-pointed to that piece; the piece's own At carries any shift.
            foreach (var clip in clipMap[cue.ClipId])
            {
                var start = Math.Max(cue.Start, clip.Start);
                var end = Math.Min(cue.End, clip.End);
                if (end - start < 0.034) continue;
                var piece = cue.Clone(); CaptionEvidence.Trim(piece, start, end); piece.ClipId = clip.Id;
                if (pieces.Count > 0) piece.Id = Guid.NewGuid();
                pieces.Add(piece);
            }
        }
        result.Captions.Cues = cueMap.Values.SelectMany(cues => cues).ToList();
        // Each keyword event is copied once for every cue piece that still holds its keyword
        // occurrence and is dropped if none does.
        result.Captions.Events = original.Captions.Events.SelectMany(item =>
            cueMap[item.CueId].Where(cue => CaptionEvidence.HasKeyword(cue, item.Keyword, item.Occurrence))
            .Select(cue => { var copy = item.Clone(); copy.CueId = cue.Id; if (cue.Id != item.CueId) copy.Id = Guid.NewGuid(); return copy; })).ToList();
        foreach (var track in result.Tracks) for (int index = 0; index < track.Clips.Count; index++)
        {
            var clip = track.Clips[index]; var binding = clip.Binding; if (binding is null) continue;
            // Among the pieces of the bound cue, the one whose keyword lands closest to the clip
            // is chosen. The offset is kept only within ±10 seconds; a missing cue gives NaN,
            // which fails the pattern and clears the binding.
            var cue = cueMap.GetValueOrDefault(binding.CueId, []).Where(cue => CaptionEvidence.HasKeyword(cue, binding.Keyword, binding.Occurrence)).OrderBy(cue => Math.Abs(clip.At - CaptionEvidence.Keyword(result, cue, binding.Keyword, binding.Occurrence, out _))).FirstOrDefault();
            double delta = cue is null ? double.NaN : clip.At - CaptionEvidence.Keyword(result, cue, binding.Keyword, binding.Occurrence, out _);
            track.Clips[index] = clip with { Binding = delta is >= -10 and <= 10 ? binding with { CueId = cue!.Id, Offset = delta } : null };
        }
        // Shifting before AnchorTime lets its closeness test pick the piece on the same side of
        // the cut, since a source time at the cut boundary matches both pieces.
        foreach (var chapter in result.Chapters) if (chapter.Time >= at) chapter.Time += seconds;
        foreach (var chapter in result.Chapters) AnchorTime(chapter);
        foreach (var note in result.Reviews) if (note.Anchor.Time >= at) note.Anchor.Time += seconds;
        foreach (var note in result.Reviews) AnchorTime(note.Anchor);
        // The cover, packaging and dubbing task are reset rather than carried into the new
        // timeline.
        result.Cover = null; result.Packaging = null; result.DubbingTask = "";
        return result;

        // Recomputes a clip-anchored time from its source time; for example, source 5 in a piece
        // at 15 with source 4..8 gives 16, or 18 if reversed.
        void AnchorTime(TimelineChapter anchor)
        {
            if (anchor.ClipId == Guid.Empty) return;
            var match = clipMap.GetValueOrDefault(anchor.ClipId, []).Where(piece => anchor.SourceTime >= piece.Start - .001 && anchor.SourceTime <= piece.End + .001)
                .OrderBy(piece => Math.Abs(anchor.Time - (piece.At + (piece.Reversed ? piece.End - anchor.SourceTime : anchor.SourceTime - piece.Start))))
                .FirstOrDefault();
            // A source time that fell into a dropped sliver has no piece and aborts the insert.
            if (match is null) throw new IOException("原画面标记无法映射到拆分片段。");
            anchor.ClipId = match.Id; anchor.Time = match.At + (match.Reversed ? match.End - anchor.SourceTime : anchor.SourceTime - match.Start);
        }
    }

    internal static async Task<CompositionDocument> BuildAsync(FreezeReviewSession session, string folder,
        Action<string> progress, CancellationToken token, IDubbingSpeech? speech = null)
    {
        session.Original.Validate();
        // The user must have confirmed, and the text must be non-blank and at most 1000
        // characters.
        if (!session.Confirmed || string.IsNullOrWhiteSpace(session.Text) || session.Text.Length > 1000 || !double.IsFinite(session.At) || session.At < 0 || session.At > session.Original.Project.Duration)
            throw new IOException("请核对定格位置和解读文字后确认。文字最多1000字。");
        // Each distinct path, compared case-insensitively, must probe identically. The first run
        // records its hash, and later runs of the same session must match it.
        foreach (var info in session.Original.Project.Clips.Select(clip => clip.Info).DistinctBy(info => info.Path, StringComparer.OrdinalIgnoreCase))
        {
            if (await new Transcoder().ProbeAsync(info.Path, token) != info)
                throw new IOException("原工程素材已变化。");
            var hash = await ProjectTransport.HashAsync(info.Path, token);
            if (session.SourceHashes.TryGetValue(info.Path, out var old) && old != hash) throw new IOException("原素材内容已变化，请恢复后继续。");
            session.SourceHashes[info.Path] = hash;
        }
        // The same inputs give the same folder, so the still image and its receipt are reused
        // across runs.
        var key = CreatorProduction.Key(new { session.Original, session.At, session.Text, session.SourceHashes });
        string root = Path.Combine(folder, "定格拆评", key[..24]);
        Directory.CreateDirectory(root);
        var settings = TornerexSettings.Load();
        // A voice missing from the catalog yields the default tuple, whose null items fall back to
        // the literal voice below.
        var voice = TornerexCatalog.Voices.FirstOrDefault(item => item.Item1 == settings.Voice);
        var options = SmartMixOptions.NewTask(settings);
        options.Speech = new DubbingOptions { Model = settings.SpeechModel, Voice = new(voice.Item1 ?? "male-qn-qingse", voice.Item2 ?? "清澈男声", false), RequireRewrite = false, Denoise = false, Reverb = false, Speed = 1 };
        // The input id and the narration folder both come from the text hash, so identical text
        // reuses the same narration.
        var input = new SmartMixInput { Id = Guid.ParseExact(DubbingProject.Hash(session.Text)[..32], "N"), Name = "定格解读", Text = session.Text };
        options.Inputs = [input];
        var narration = await SmartMixProduction.PrepareNarrationAsync(options, input,
            Path.Combine(folder, "解读声音", DubbingProject.Hash(session.Text)), progress, token, speech, true);
        var audio = narration.Info ?? throw new IOException("解说未完成。");
        string image = Path.Combine(root, "定格.png"), receipt = Path.Combine(root, "画面校验.json");
        // The receipt stores the still's hash; a missing or changed image throws instead of being
        // re-rendered.
        if (File.Exists(receipt))
        {
            string saved = await StudioStorage.ReadAsync(receipt, () => ""); bool exists = !File.Exists(image) || await ProjectTransport.HashAsync(image, token) != saved;
            if (exists) throw new IOException("定格画面发生变化，请恢复原结果。");
        }
        else
        {
            var stillProject = session.Original.Project.Clone(); stillProject.Captions.Visible = false;
            // Captions are hidden, and the time is clamped one frame before the end so that an At
            // equal to the duration still samples inside the timeline.
            await CompositionRenderer.RenderStillAsync(stillProject, CreationPipeline.PreviewPlan(stillProject, session.Original.AspectRatio, 720),
                image, Math.Min(session.At, stillProject.Duration - 1d / 30), token);
            await JsonStore.SaveAsync(receipt, await ProjectTransport.HashAsync(image, token), token);
        }
        var project = Insert(session.Original.Project, session.At, audio.Duration);
        // The still goes on a new top track, added after Insert so it is neither split nor
        // shifted, and it exactly fills the gap.
        project.Tracks.Insert(0, new CompositionTrack { Name = "定格拆评", Clips = [new CompositionClip(Guid.NewGuid(), image, await new Transcoder().ProbeAsync(image, token), session.At, 0, audio.Duration, true)] });
        project.Tracks.Add(new CompositionTrack { Name = "定格解读", AudioOnly = true, AudioRole = "voice", Clips = [new CompositionClip(Guid.NewGuid(), narration.Audio!, audio, session.At, 0, audio.Duration, false)] });
        foreach (var old in narration.Cues)
        {
            // Narration cues become unbound and are shifted from narration time into the gap.
            var cue = old.Clone(); cue.Id = Guid.NewGuid(); cue.ClipId = Guid.Empty; CaptionEvidence.Shift(cue, session.At); project.Captions.Cues.Add(cue);
        }
        project.Validate(false);
        var document = session.Original.Clone(); document.Project = project;
        // The library gains the still and narration media, deduplicated by path
        // case-insensitively.
        document.Library = [.. document.Library.Concat(project.Clips.Select(clip => clip.Info)).DistinctBy(info => info.Path, StringComparer.OrdinalIgnoreCase)];
        if (document.Cursor >= session.At) document.Cursor += audio.Duration;
        document.Validate();
        // The time map records that material before At keeps its time, while material after it
        // starts at At plus the narration length.
        await JsonStore.SaveAsync(Path.Combine(root, "时间映射.json"), new { Original = session.Original.Project.Duration, session.At, Added = audio.Duration, Before = new { Start = 0, End = session.At, Offset = 0 }, After = new { Start = session.At, End = session.Original.Project.Duration, Offset = session.At + audio.Duration }, session.Text }, token);
        // Every run writes a new, uniquely named project file and records its path in the session.
        session.ProjectFile = Path.Combine(root, $"定格工程_{Guid.NewGuid():N}.vwbproject");
        await JsonStore.SaveAsync(session.ProjectFile, document, token);
        return document;
    }
}

/*
 * Finds short highlight windows in a composition project by scoring caption text, and cuts a
 * chosen window out as its own project. AnalyzeAsync validates the options, checks that the
 * sources still probe the same, and returns a saved analysis when its fingerprint matches.
 * Otherwise it uses the project's captions or runs local speech recognition chunk by chunk, ranks
 * windows with Candidates and saves the result. Extract then slices one candidate and, if the
 * project had no captions, carries the analysed cues across, shifted so the candidate starts at
 * zero.
 */
using System.IO;
using System.Text.Json;

namespace VideoWorkbench;

internal static class HighlightTools
{
    internal static void Validate(CompositionProject project, HighlightOptions options)
    {
        project.Validate(false);
        // The length must be finite and within 5–120 seconds and the count 1–20, and the model id
        // must match one listed local speech model.
        if (!double.IsFinite(options.Seconds) || options.Seconds is < 5 or > 120 || options.Count is < 1 or > 20 || !LocalSpeech.Models.Any(m => m.Id == options.Model))
            throw new ArgumentException("片段长度请选择5至120秒，候选数量1至20个。");
        if (!project.Tracks.Any(t => t.Visible && !t.AudioOnly && t.Clips.Count > 0))
            throw new ArgumentException("请先加入可见画面。");
    }
    internal static List<HighlightCandidate> Candidates(IReadOnlyList<CaptionCue> cues, double duration, HighlightOptions options)
    {
        var list = new List<HighlightCandidate>();
        var sorted = cues.OrderBy(c => c.Start).ToArray();
        string[] words = ["为什么", "真相", "竟然", "没想到", "结果", "原来", "但是", "不对", "关键", "注意", "告诉", "别", "证据", "秘密", "难道", "怎么办"];
        for (var i = 0; i < sorted.Length; i++)
        {
            // One window per cue: it starts one second before the cue (never before 0) and is
            // clipped to the timeline end.
            var from = Math.Max(0, sorted[i].Start - 1);
            var end = Math.Min(duration, from + options.Seconds);
            // Drops short windows at the end of the timeline, e.g. duration 100 and a cue at 98
            // give 97–100, which is under 5 s.
            if (end - from < Math.Min(5, options.Seconds)) continue;
            // The previous cue is included when it runs into the window; TakeWhile relies on the
            // start-time sort.
            var start = i > 0 && sorted[i - 1].End > from ? i - 1 : i;
            var selected = sorted.Skip(start).TakeWhile(c => c.Start < end).Where(c => c.End > from).ToArray();
            var text = string.Join(" ", selected.Select(c => c.Text));
            // Each keyword scores 2 per cue containing it, each ASCII or full-width ! or ? adds 1,
            // and text density adds characters per second / 3, capped at 3 (90 characters in 30 s
            // adds 1).
            var score = words.Sum(w => selected.Count(c => c.Text.Contains(w, StringComparison.Ordinal))) * 2
                + text.Count(c => c is '!' or '?' or '！' or '？') + Math.Min(3, text.Length / Math.Max(1, end - from) / 3.0);
            list.Add(new() { Start = Math.Round(from, 3), End = Math.Round(end, 3), Summary = text.Length > 100 ? text[..100] : text, Score = score });
        }
        var chosen = new List<HighlightCandidate>();
        // Greedy pick by score, ties going to the earlier window; a window overlapping an already
        // chosen one by more than a quarter of the length (7.5 s for 30 s) is skipped.
        foreach (var candidate in list.OrderByDescending(c => c.Score).ThenBy(c => c.Start))
        {
            if (chosen.Any(c => Math.Min(c.End, candidate.End) - Math.Max(c.Start, candidate.Start) > options.Seconds * .25)) continue;
            chosen.Add(candidate);
            if (chosen.Count == options.Count) break;
        }
        // Returned in timeline order, possibly fewer than the requested count.
        return chosen.OrderBy(c => c.Start).ToList();
    }
    internal static async Task<HighlightAnalysis> AnalyzeAsync(CompositionDocument document, HighlightOptions options, string folder, Action<string> progress, CancellationToken token, double chunkSeconds = 300)
    {
        Validate(document.Project, options);
        if (!double.IsFinite(chunkSeconds) || chunkSeconds is < 5 or > 300) throw new ArgumentException("分段长度无效。");
        Directory.CreateDirectory(folder);
        var fingerprint = Fingerprint(document, options);
        var cache = Path.Combine(folder, $"候选片段_{fingerprint}.json");
        // Each distinct source path is probed again, and a result differing from the stored info
        // stops the analysis.
        foreach (var info in document.Project.Clips.Select(c => c.Info).DistinctBy(i => i.Path))
        {
            var latest = await new Transcoder().ProbeAsync(info.Path, token);
            if (latest != info) throw new IOException("素材已移动或更改，请先找回素材。");
        }
        if (File.Exists(cache))
        {
            var cached = await StudioStorage.ReadAsync(cache, () => new HighlightAnalysis());
            if (cached.Fingerprint == fingerprint) return cached;
        }
        var result = new HighlightAnalysis { Fingerprint = fingerprint };
        if (document.Project.Captions.Cues.Count > 0)
            result.Cues = CaptionTiming.Project(document.Project).Select(p => new CaptionCue { Id = p.Cue.Id, Start = p.Start, End = p.End, Text = p.Cue.Text, Speaker = p.Cue.Speaker }).ToList();
        else
        {
            if (!document.Project.Tracks.Any(t => t is { Muted: false, Volume: > 0 } && t.Clips.Any(c => c is { Muted: false, Volume: > 0, Info.AudioTracks: > 0 })))
                throw new IOException("没有可分析的人声，请先添加字幕或带人声的素材。");
            // Stopping 0.034 s short of the end avoids a near-empty last chunk: 600.02 s with 300
            // s chunks gives chunks at 0 and 300 only.
            for (var from = 0.0; from < document.Project.Duration - 0.034; from += chunkSeconds)
            {
                token.ThrowIfCancellationRequested();
                var to = Math.Min(document.Project.Duration, from + chunkSeconds);
                // Chunks with no audible clip overlapping them by at least 0.034 s are skipped.
                if (document.Project.Tracks.Any(t => t is { Muted: false, Volume: > 0 } && t.Clips.Any(c => c is { Muted: false, Volume: > 0, Info.AudioTracks: > 0 } && Math.Min(to, c.TimelineEnd) - Math.Max(from, c.At) >= 0.034)))
                {
                    var slice = ProjectSlices.Slice(document.Project, from, to);
                    // The recognition cache folder is keyed by a hash of the serialized slice, so
                    // an unchanged slice reuses its results.
                    var cacheFolder = Path.Combine(folder, $"分段_{DubbingProject.Hash(JsonSerializer.Serialize(slice, JsonStore.Options))}");
                    progress($"分析内容 {from:0}/{document.Project.Duration:0}秒");
                    slice.Captions.Cues = await LocalSpeech.RecognizeAsync(slice, cacheFolder, LocalSpeech.Models.Single(m => m.Id == options.Model), "zh", progress, token);
                    // Slice-relative times are shifted by the chunk start back to timeline time.
                    result.Cues.AddRange(CaptionTiming.Project(slice).Select(p => new CaptionCue { Start = p.Start + from, End = p.End + from, Text = p.Cue.Text, Speaker = p.Cue.Speaker }));
                }
            }
        }
        result.Candidates = await Task.Run(() => Candidates(result.Cues, document.Project.Duration, options), token);
        if (result.Candidates.Count == 0) throw new IOException("没有找到适合的对白片段，请先检查字幕或人声，并尝试调整片段长度。");
        await JsonStore.SaveAsync(cache, result, token);
        return result;
    }
    /// <summary>
    /// The whole project is hashed, so any project edit, or a change of length, count or model,
    /// invalidates the saved analysis.
    /// </summary>
    internal static string Fingerprint(CompositionDocument document, HighlightOptions options) =>
        DubbingProject.Hash(JsonSerializer.Serialize(new { document.Project, options.Seconds, options.Count, options.Model }, JsonStore.Options));
    internal static CompositionProject Extract(CompositionProject project, HighlightAnalysis analysis, HighlightCandidate candidate)
    {
        var result = ProjectSlices.Slice(project, candidate.Start, candidate.End);
        if (project.Captions.Cues.Count == 0)
            foreach (var caption in analysis.Cues.Where(c => c.Start < candidate.End && c.End > candidate.Start))
            {
                // Cues are clipped to the candidate, pieces under 0.034 s dropped, and times
                // shifted so the candidate start becomes zero.
                var start = Math.Max(caption.Start, candidate.Start);
                var end = Math.Min(caption.End, candidate.End);
                if (end - start >= 0.034)
                    result.Captions.Cues.Add(new() { Start = start - candidate.Start, End = end - candidate.Start, Text = caption.Text, Speaker = caption.Speaker });
            }
        result.Validate(false);
        return result;
    }
}

/*
 * Checks word-level caption timing and turns caption keywords into timeline moments. Validate and
 * ValidateEvents enforce the limits on cues and on annotations bound to keywords. Find, Keyword
 * and Events locate the n-th keyword in a cue, use the matching word's recorded time over a linear
 * estimate when there is one, and map that time through the cue's clip onto the timeline. Shift,
 * Trim and Edit change cue timing and either keep or drop the words, so the word texts still join
 * to the cue text. Karaoke emits ASS karaoke tags, and ExportAsync and ImportAsync carry
 * timeline-projected cues through a JSON package.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace VideoWorkbench;

internal sealed class CaptionPackage
{
    /// <summary>
    /// ImportAsync rejects any package whose version is not 1.
    /// </summary>
    public int Version { get; set; } = 1;
    public List<CaptionCue> Captions { get; set; } = [];
}

internal static class CaptionEvidence
{
    /// <summary>
    /// Rejects a cue whose words are out of order, fall outside the cue, or no longer spell its
    /// text.
    /// </summary>
    internal static void Validate(CaptionCue cue)
    {
        if (cue.TimingSource is not ("estimated" or "provided" or "speech" or "whisper" or "whisperx")
            || cue.Words is null || cue.Words.Count > 200)
            throw new IOException("字幕时间证据无效。");
        // Each word may start up to 1 ms before the previous word's end, so touching or rounded
        // boundaries still pass.
        var previous = cue.Start;
        foreach (var word in cue.Words)
        {
            if (word is null || string.IsNullOrEmpty(word.Text) || word.Text.Length > 80
                || !double.IsFinite(word.Start) || !double.IsFinite(word.End)
                || !double.IsFinite(word.Confidence)
                || word.Confidence is < 0 or > 1
                || word.Start < previous - 0.001 || word.End <= word.Start
                || word.Start < cue.Start - 0.001 || word.End > cue.End + 0.001)
                throw new IOException("词时间必须按顺序位于对应字幕范围内。");
            previous = word.End;
        }
        // The words are joined with no separator, so character positions in the cue text line up
        // with word positions; Keyword depends on this.
        if (cue.Words.Count > 0 && string.Concat(cue.Words.Select(w => w.Text)) != cue.Text)
            throw new IOException("字幕已改字，原词时间不能继续使用，请重新识别或清除词时间。");
    }

    /// <summary>
    /// Checks every keyword annotation against the cues in the same settings; any bad entry throws,
    /// even when only one is wrong.
    /// </summary>
    internal static void ValidateEvents(CaptionSettings settings)
    {
        if (settings.Events is null || settings.Events.Count > 300
            || settings.Events.Any(e => e is null)
            || settings.Events.Select(e => e.Id).Distinct().Count() != settings.Events.Count)
            throw new IOException("批注最多300条，编号不能重复。");
        foreach (var annotation in settings.Events)
        {
            var cue = settings.Cues.FirstOrDefault(c => c.Id == annotation.CueId);
            if (annotation.Id == Guid.Empty || cue is null
                || annotation.Kind is not ("card" or "badge" or "arrow")
                || annotation.Text is null || annotation.Text.Length is < 1 or > 80
                || annotation.Keyword is null || annotation.Keyword.Length is < 1 or > 40
                || annotation.Occurrence is < 1 or > 20
                || !double.IsFinite(annotation.Offset) || annotation.Offset is < -10 or > 10
                || !double.IsFinite(annotation.Duration) || annotation.Duration is < .1 or > 10
                || !double.IsFinite(annotation.X) || annotation.X is < .1 or > .9
                || !double.IsFinite(annotation.Y) || annotation.Y is < .1 or > .9
                || !Regex.IsMatch(annotation.Color ?? "", "^#[0-9A-Fa-f]{6}$")
                || !HasKeyword(cue!, annotation.Keyword, annotation.Occurrence))
                throw new IOException("批注需绑定有效字幕关键词，时长0.1至10秒，文字最多80字。");
        }
    }

    /// <summary>
    /// Finds the start index of the n-th non-overlapping ordinal match, or -1. For "abab" with "ab"
    /// and occurrence 2, the first search from 0 finds 0 and the second from 2 finds 2.
    /// </summary>
    internal static int Find(string text, string keyword, int occurrence)
    {
        // Starting at minus the keyword length makes the first search begin at index 0. With an
        // occurrence below 1 the loop never runs, and this negative value comes back as "not
        // found".
        var start = -keyword.Length;
        for (var i = 0; i < occurrence; i++)
        {
            start = text.IndexOf(keyword, start + keyword.Length, StringComparison.Ordinal);
            if (start < 0) return -1;
        }
        return start;
    }

    /// <summary>
    /// An empty keyword is rejected here and never reaches Find.
    /// </summary>
    internal static bool HasKeyword(CaptionCue cue, string keyword, int occurrence = 1)
        => !string.IsNullOrEmpty(keyword) && Find(cue.Text, keyword, occurrence) >= 0;

    /// <summary>
    /// Returns the timeline time of the keyword and reports through acoustic whether a recorded
    /// word time, not an estimate, was used. It throws if the occurrence is missing, or if the
    /// cue's clip is not in the project.
    /// </summary>
    internal static double Keyword(CompositionProject project, CaptionCue cue, string keyword,
        int occurrence, out bool acoustic)
    {
        var index = Find(cue.Text, keyword, occurrence);
        if (index < 0) throw new ArgumentException("字幕中没有指定次数的关键词。");
        // Linear estimate over characters: a cue from 10 s to 14 s with 8 characters puts index 4
        // at 12 s.
        var source = cue.Start + (cue.End - cue.Start) * index / cue.Text.Length;
        acoustic = false;
        if (cue.Words.Count > 0)
        {
            var charIndex = 0;
            foreach (var word in cue.Words)
            {
                // This is the word whose character span contains the keyword's first character.
                if (charIndex + word.Text.Length > index)
                {
                    // In a reversed clip a word's end plays first, so the end is taken as the
                    // moment the keyword is heard.
                    source = project.Clips.Any(c => c.Id == cue.ClipId && c.Reversed)
                        ? word.End : word.Start;
                    acoustic = true;
                    break;
                }
                charIndex += word.Text.Length;
            }
        }
        // A cue with no clip already holds timeline time.
        if (cue.ClipId == Guid.Empty) return source;
        var clip = project.Clips.First(c => c.Id == cue.ClipId);
        // Maps source time to the timeline. With At 5, Start 2, End 8 and source 3, the result is
        // 6; if the clip is reversed it is 5 + (8 - 3) = 10.
        return clip.At + (clip.Reversed ? clip.End - source : source - clip.Start);
    }

    /// <summary>
    /// Lazily yields annotations that can still be placed and skips any whose cue or keyword has
    /// gone. For a keyword at 2 s, offset -0.5, duration 3 and project length 4, the result is 1.5
    /// to 4.
    /// </summary>
    internal static IEnumerable<TimedEvent> Events(CompositionProject project)
    {
        foreach (var annotation in project.Captions.Events)
        {
            var cue = project.Captions.Cues.FirstOrDefault(c => c.Id == annotation.CueId);
            if (cue is null || !HasKeyword(cue, annotation.Keyword, annotation.Occurrence)) continue;
            var start = Math.Max(0, Keyword(project, cue, annotation.Keyword,
                annotation.Occurrence, out var acoustic) + annotation.Offset);
            var end = Math.Min(project.Duration, start + annotation.Duration);
            // Events that clamping shrinks below 10 ms are dropped.
            if (end - start >= .01) yield return new TimedEvent(annotation, start, end, acoustic);
        }
    }

    /// <summary>
    /// Moves the cue and every word by the same delta, replacing each word record with a shifted
    /// copy.
    /// </summary>
    internal static void Shift(CaptionCue cue, double delta)
    {
        cue.Start += delta;
        cue.End += delta;
        cue.Words = [.. cue.Words.Select(w => w with { Start = w.Start + delta, End = w.End + delta })];
    }

    /// <summary>
    /// Words that only touch the new range are dropped, and the rest are clamped into it.
    /// </summary>
    internal static void Trim(CaptionCue cue, double start, double end)
    {
        cue.Start = start;
        cue.End = end;
        if (cue.Words.Count == 0) return;
        cue.Words = [.. cue.Words.Where(w => w.End > start && w.Start < end)
            .Select(w => w with { Start = Math.Max(start, w.Start), End = Math.Min(end, w.End) })];
        // With no words left the cue falls back to estimated timing and keeps its text; otherwise
        // the text is rebuilt from the kept words so Validate's spelling check still holds.
        if (cue.Words.Count == 0) { cue.Words.Clear(); cue.TimingSource = "estimated"; }
        else cue.Text = string.Concat(cue.Words.Select(w => w.Text));
    }

    /// <summary>
    /// Returns an edited clone and leaves previous untouched.
    /// </summary>
    internal static CaptionCue Edit(CaptionCue previous, double start, double end, string text)
    {
        var result = previous.Clone();
        var shift = start - result.Start;
        // Changed text, or a duration change over 2 ms, makes the old word times meaningless, so
        // they are dropped. A pure move keeps them and shifts them along.
        if (text != result.Text || Math.Abs(end - start - (result.End - result.Start)) > .002)
        {
            result.Words.Clear();
            result.TimingSource = "estimated";
        }
        else Shift(result, shift);
        result.Text = text; result.Start = start; result.End = end;
        return result;
    }

    /// <summary>
    /// Builds karaoke tags for the part of a projected caption shown between start and end, in
    /// centiseconds. Reversed clips and cues without words get an empty string, so no sweep runs
    /// backwards.
    /// </summary>
    internal static string Karaoke(CompositionProject project, ProjectedCaption item,
        double start, double end, Func<string, string> safe)
    {
        var cue = item.Cue;
        var reversed = project.Clips.FirstOrDefault(c => c.Id == cue.ClipId)?.Reversed ?? false;
        if (cue.Words.Count == 0 || reversed) return "";
        var result = new System.Text.StringBuilder();
        var cursor = start;
        foreach (var word in cue.Words)
        {
            // Word times are taken relative to the cue and placed from the projected start. With
            // item 10, cue 2 and word 2.5 to 3.0, this gives 10.5 to 11.0.
            var relativeStart = item.Start + word.Start - cue.Start;
            var relativeEnd = item.Start + word.End - cue.Start;
            var wordStart = Math.Clamp(relativeStart, start, end);
            var wordEnd = Math.Clamp(relativeEnd, start, end);
            var gap = Math.Max(0, wordStart - cursor);
            // Silence before a word becomes a plain \k wait, so the \kf sweep starts when the word
            // is spoken; gaps of 5 ms or less are ignored.
            if (gap > .005) result.Append("{\\k").Append((int)Math.Round(gap * 100)).Append('}');
            result.Append("{\\kf").Append((int)Math.Round(Math.Max(0, wordEnd - wordStart) * 100))
                .Append('}').Append(safe(word.Text));
            cursor = Math.Max(cursor, wordEnd);
        }
        return result.ToString();
    }

    /// <summary>
    /// Writes captions in timeline time, with no clip binding, so ImportAsync can read them back.
    /// </summary>
    internal static async Task ExportAsync(CompositionProject project, string path, CancellationToken token)
    {
        project.Validate(false);
        await JsonStore.SaveAsync(path, new CaptionPackage
        {
            Captions = CaptionTiming.Project(project).Select(p =>
            {
                var result = p.Cue.Clone(); result.ClipId = Guid.Empty;
                // The words move with the cue to its projected start, and the end is then taken
                // from the projection.
                Shift(result, p.Start - result.Start);
                result.End = p.End;
                // Word times from a reversed clip run backwards in timeline terms, so those cues
                // are exported with estimated timing.
                if (project.Clips.Any(c => c.Id == p.Cue.ClipId && c.Reversed))
                { result.Words.Clear(); result.TimingSource = "estimated"; }
                return result;
            }).ToList()
        }, token);
    }

    internal static async Task<List<CaptionCue>> ImportAsync(string path, CompositionProject project,
        CancellationToken token)
    {
        // The size limit is 4,000,000 bytes, checked before the file is read.
        if (new FileInfo(path).Length > 4_000_000) throw new IOException("词时间文件超过4MB。");
        var package = JsonSerializer.Deserialize<CaptionPackage>(
            await File.ReadAllTextAsync(path, token), JsonStore.Options)
            ?? throw new IOException("词时间文件为空。");
        // Only clip-free cues are accepted, matching what ExportAsync writes.
        if (package.Version != 1 || package.Captions is null || package.Captions.Count is < 1 or > 1_500
            || package.Captions.Any(c => c is null || c.ClipId != Guid.Empty))
            throw new IOException("词时间文件格式无效。");
        // Validation runs on a clone holding the imported cues. Its events are cleared because
        // they refer to the project's existing cue ids.
        var copy = project.Clone(); copy.Captions.Cues = package.Captions; copy.Captions.Events.Clear();
        CaptionBindings.Resolve(copy); copy.Validate(false);
        return package.Captions.Select(c => WorkflowProduction.Anchor(project, c)).ToList();
    }
}

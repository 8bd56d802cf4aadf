namespace VideoWorkbench;

/// <summary>
/// Lowers the original sound while the new narration speaks, from the recorded speech spans
/// instead of a sidechain on the narration track.
/// </summary>
internal static class V5NarrationDucking
{
    /// <summary>Gain of the originals during speech, about -10 dB.</summary>
    private const double Level = .3;

    /// <summary>
    /// Speech spans from the narration's word timings: each word gets a short margin on both sides,
    /// and words closer than 0.3 s join into one span, so the originals do not pump between words.
    /// The spans come out ordered and without overlap.
    /// </summary>
    internal static IReadOnlyList<CompositionSpeechActivity> Activities(IReadOnlyList<V5NarrationWord> words)
    {
        const double margin = .08, join = .3;
        var spans = new List<CompositionSpeechActivity>();
        foreach (var word in words.Where(word => double.IsFinite(word.Start) && double.IsFinite(word.End) && word.End > word.Start).OrderBy(word => word.Start))
        {
            double start = Math.Max(0, word.Start - margin), end = word.End + margin;
            if (spans.Count > 0 && start <= spans[^1].End + join) spans[^1] = spans[^1] with { End = Math.Max(spans[^1].End, end) };
            else spans.Add(new(start, end));
        }
        return spans;
    }

    /// <summary>
    /// An audio filter chain (no pad labels) for one render slice: spans are moved into the
    /// slice's own clock, which starts at 0, and only those that touch the slice are kept.
    /// </summary>
    internal static string Filter(IReadOnlyList<CompositionSpeechActivity> spans, double sliceStart, double sliceDuration)
    {
        var local = spans.Where(span => span.End > sliceStart && span.Start < sliceStart + sliceDuration)
            .Select(span => $"between(t,{FrameAdjustment.Number(Math.Max(0, span.Start - sliceStart))},{FrameAdjustment.Number(Math.Min(sliceDuration, span.End - sliceStart))})")
            .ToArray();
        return local.Length == 0 ? "anull" : $"volume='if(gt({string.Join('+', local)},0),{FrameAdjustment.Number(Level)},1)':eval=frame";
    }
}

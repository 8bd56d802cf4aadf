namespace VideoWorkbench;

/// <summary>
/// Start and End are source times in seconds. A reversed range still has Start &lt; End and plays
/// from End back to Start.
/// </summary>
public sealed record ClipRange(double Start, double End, bool Muted = false, FrameAdjustment? Frame = null,
    bool Reversed = false)
{
    public double Duration => End - Start;
}

public static class ClipEditing
{
    /// <summary>
    /// With no explicit ranges, the whole source is one range. With no info, that is a zero-length
    /// range.
    /// </summary>
    public static List<ClipRange> Ranges(TranscodeJob job) =>
        job.Clips ?? [new(0, job.Info?.Duration ?? 0)];

    /// <summary>
    /// A composition takes precedence, then track segments, then the plain ranges.
    /// </summary>
    public static double Duration(TranscodeJob job) => job.Composition is { } c ? c.Duration :
        job.Segments is { } s ? s.Sum(x => x.Duration) : Ranges(job).Sum(c => c.Duration);

    public static void Validate(TranscodeJob job)
    {
        if (job.Composition is { } composition)
        {
            composition.Validate(false);
            return;
        }
        if (job.Segments is not null)
        {
            TrackEditing.Validate(job);
            return;
        }
        var info = job.Info ?? throw new IOException("素材尚未读取。");
        var all = Ranges(job);
        // The range check allows .001 s of tolerance. Each range must be at least one frame long;
        // at 25 fps that is 0.04 s, less the tolerance.
        if (all.Count is < 1 or > 200) throw new IOException("每条素材保留 1 至 200 个片段。");
        foreach (var range in all)
        {
            range.Frame?.Validate();
            if (!double.IsFinite(range.Start) ||
                !double.IsFinite(range.End) || range.Start < 0 ||
                range.End > info.Duration + .001 || range.Duration < 1 / info.Fps - .001)
                throw new IOException("片段范围无效，至少保留一帧且不能超出原片。");
        }
        // Reordering belongs to the main-track editor, where identical source
        // spans map to distinct timeline clips. Keeping ranges monotonic here
        // avoids impossible source→export lookups for duplicate/overlaps.
        for (int i = 1; i < all.Count; i++)
            if (all[i].Start < all[i - 1].End - .001)
                throw new IOException("独立素材片段必须按原片顺序排列，复制和调整顺序请先加入主轨道。");
    }

    // Both directions must use identical boundaries. Starting exactly at a
    // boundary belongs to the next segment, never to the end of the previous.
    public static (int Segment, double Source) At(TranscodeJob job, double time)
    {
        var all = Ranges(job);
        double cursor = 0;
        for (int i = 0; i < all.Count; i++)
        {
            // The last range also takes any time past the end, and the clamp pins it to that
            // range's end.
            if (time < cursor + all[i].Duration || i == all.Count - 1)
            {
                double within = Math.Clamp(time - cursor, 0, all[i].Duration);
                // Reversed ranges count down from End. For range 2–5 reversed, 1 s in maps to
                // source time 4.
                return (i, all[i].Reversed ? all[i].End - within : all[i].Start + within);
            }
            cursor += all[i].Duration;
        }
        return (0, 0);
    }

    // Inverse of At: map a source timestamp to its position on the edited
    // export timeline. Times between kept ranges land on the next range's
    // start; times past the last range map to the end of the timeline.
    public static double TimelineTime(TranscodeJob job, double sourceTime)
    {
        double cursor = 0;
        foreach (var range in Ranges(job))
        {
            // A time inside a reversed range is mapped back the same way At maps it forward,
            // counting from End.
            if (sourceTime <= range.End)
                return cursor + Math.Clamp(range.Reversed ? range.End - sourceTime : sourceTime - range.Start,
                    0, range.Duration);
            cursor += range.Duration;
        }
        return cursor;
    }
}

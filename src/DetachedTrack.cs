/*
 * Describes a track as an ordered list of segments cut from source files, with checks and time
 * lookups over that list. RenderDuration rounds each segment to whole frames, at least one each.
 * Validate rejects jobs with bad segment lists. At maps a timeline time to a segment by adding up
 * durations in list order.
 */
namespace VideoWorkbench;

/// <summary>轨道片段。</summary>
/// <param name="Source">片段源文件路径。</param>
/// <param name="Info">源文件的视频元信息。</param>
/// <param name="Start">源文件内起始时间（秒，含）。</param>
/// <param name="End">源文件内结束时间（秒，不含）。</param>
/// <param name="Muted">是否静音。</param>
/// <param name="Frame">片段的画面编辑，空则不编辑。</param>
/// <param name="Reversed">是否倒放。</param>
public sealed record TrackSegment(string Source, VideoInfo Info, double Start, double End, bool Muted = false, FrameAdjustment? Frame = null, bool Reversed = false)
{
    /// <summary>片段时长（秒）。</summary>
    public double Duration => End - Start;
}

/// <summary>轨道的数据对象操作：合法性校验、总时长计算、按时间寻址。</summary>
public static class TrackEditing
{
    /// <summary>分割、裁剪后每一侧至少保留的时长（秒）。</summary>
    public const double MinimumDuration = .1;
    /// <summary>按帧栅格对齐后所有片段的总时长。</summary>
    public static double RenderDuration(IEnumerable<TrackSegment> segments, double fps) => segments.Sum(s => Math.Max(1, Math.Round(s.Duration * fps)) / fps);

    /// <summary>校验轨道任务：至少一段、≤200段、首段与任务素材一致、素材信息与片段范围有效、不覆盖原素材、同一素材元信息一致。</summary>
    public static void Validate(TranscodeJob job)
    {
        var segments = job.Segments ?? throw new IOException("主轨道内容不完整。");
        if (segments.Count is < 1 or > 200) throw new IOException("主轨道支持 1 至 200 个片段。");
        // A track job must not also carry Clips, and its own Source and Info must match segment 0.
        if (job.Clips != null || job.Info != segments[0].Info || job.Source != segments[0].Source) throw new IOException("主轨道首段与任务素材不一致。");
        foreach (var s in segments)
        {
            s.Frame?.Validate();
            // End may pass the source duration by 0.001 s, and each segment must span about one
            // frame: at 25 fps, at least 0.039 s.
            if (s.Info is null || s.Source != s.Info.Path || s.Info.Hdr || s.Info.AudioTracks is < 0 or > 16 || s.Info.Width < 2 || s.Info.Height < 2 || !double.IsFinite(s.Info.Fps) || s.Info.Fps <= 0 || !double.IsFinite(s.Info.Duration) || s.Info.Duration <= 0 || !double.IsFinite(s.Info.DisplayAspect) || s.Info.DisplayAspect <= 0 || !double.IsFinite(s.Start) || !double.IsFinite(s.End) || s.Start < 0 || s.End > s.Info.Duration + 0.001 || s.Duration < 1 / s.Info.Fps - 0.001)
                throw new IOException("轨道片段范围或素材信息无效；请使用 SDR 素材，每段至少保留一帧。");
            if (job.Output.Length > 0 && string.Equals(Path.GetFullPath(s.Source), Path.GetFullPath(job.Output), StringComparison.OrdinalIgnoreCase)) throw new IOException("成品不能覆盖轨道原素材。");
        }
        // Paths that differ only in letter case count as one source, so their Info must agree.
        foreach (var group in segments.GroupBy(s => s.Source, StringComparer.OrdinalIgnoreCase))
            if (group.Any(s => s.Info != group.First().Info)) throw new IOException("同一轨道素材的元信息不一致，请重新导入。");
    }

    /// <summary>把时间线时间解析为 (片段下标, 该片段源文件内的时间)。</summary>
    public static (int Index, double Local) At(IReadOnlyList<TrackSegment> segments, double time)
    {
        double start = 0;
        for (int i = 0; i < segments.Count; i++)
        {
            var s = segments[i];
            // The last segment also takes times past the end, and the clamp keeps the result
            // inside the segment. With durations 2 and 3, time 2.5 gives (1, Start+0.5), or
            // End−0.5 if reversed.
            if (time < start + s.Duration || i == segments.Count - 1) return (i, s.Reversed ? s.End - Math.Clamp(time - start, 0, s.Duration) : s.Start + Math.Clamp(time - start, 0, s.Duration));
            start += s.Duration;
        }
        // Reached only when the list is empty.
        throw new ArgumentException("请先加入主轨道。");
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VideoWorkbench;

/// <summary>A speech span in the composition timeline.</summary>
public sealed record CompositionSpeechActivity(double Start, double End);

/// <summary>A timed source range placed on a composition track.</summary>
public sealed record CompositionClip(Guid Id, string Source, VideoInfo Info, double At, double Start, double End,
    bool Muted = false, FrameAdjustment Frame = null, bool Reversed = false, double Volume = 1,
    double X = 0, double Y = 0, double Opacity = 1, string Motion = "none",
    CaptionBinding Binding = null, Guid GroupId = default, double FadeIn = 0, double FadeOut = 0,
    Guid CaptionSourceId = default, ColorTreatment Color = null, VisualAnimation Animation = null)
{
    /// <summary>
    /// Source range length, e.g. Start 2, End 5 gives 3 seconds.
    /// </summary>
    public double Duration => End - Start;
    /// <summary>
    /// End on the timeline: At 10 with Duration 3 gives 13.
    /// </summary>
    public double TimelineEnd => At + Duration;
}

/// <summary>A lane of timed clips.</summary>
public sealed class CompositionTrack
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "视频轨道";
    public string AudioRole { get; set; } = "";
    public bool AudioOnly { get; set; }
    public bool Visible { get; set; } = true;
    public bool Muted { get; set; }
    public bool Locked { get; set; }
    public double Volume { get; set; } = 1;
    public List<CompositionClip> Clips { get; set; } = new();
    public WatermarkOptions Watermark { get; set; }
    public override string ToString() => Name;

    /// <summary>
    /// The copy gets its own clip list, so adding or removing clips does not affect the original;
    /// the clip records themselves are shared, and Watermark is cloned when present.
    /// </summary>
    public CompositionTrack Clone()
    {
        var copy = (CompositionTrack)MemberwiseClone();
        copy.Clips = Clips.ToList();
        copy.Watermark = Watermark?.Clone();
        return copy;
    }
}

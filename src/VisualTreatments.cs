/*
 * Builds filter-chain text fragments for a clip's color grading and motion, each starting with a
 * comma so it can be appended to an existing chain. Out-of-range settings are rejected with an
 * IOException. Filter validates its own values; the animation builders don't, so callers must run
 * Validate(duration) on an animation first. VisualTreatments supplies named color treatments and
 * builds animation presets from a name and the clip length.
 */
using System.IO;

namespace VideoWorkbench;

public sealed record ColorTreatment(double Brightness = 0, double Contrast = 1,
    double Saturation = 1, double Warmth = 0)
{
    public void Validate()
    {
        if (new[] { Brightness, Contrast, Saturation, Warmth }.Any(V => !double.IsFinite(V))
            || Brightness is < -0.3 or > 0.3 || Contrast is < 0.5 or > 1.5
            || Saturation is < 0 or > 2 || Warmth is < -1 or > 1)
        {
            throw new IOException("调色数值超出范围，请重新调整。");
        }
    }

    internal string Filter()
    {
        Validate();
        Func<double, string> F = FrameAdjustment.Number;
        // Warmth tilts red against blue, with stronger weight on the shadows than the midtones;
        // e.g. Warmth .65 gives rs=0.052, bs=-0.052, rm=0.0325, bm=-0.0325.
        return $",eq=brightness={F(Brightness)}:contrast={F(Contrast)}:saturation={F(Saturation)}," +
               $"colorbalance=rs={F(Warmth * .08)}:bs={F(-Warmth * .08)}:rm={F(Warmth * .05)}:bm={F(-Warmth * .05)}";
    }
}

public sealed record VisualAnimation(
    double StartX = 0, double EndX = 0, double StartY = 0, double EndY = 0,
    double StartScale = 1, double EndScale = 1, double FadeIn = .3,
    double FadeOut = .3, bool Smooth = true, double CurveDuration = 0, double Offset = 0)
{
    public void Validate(double duration)
    {
        // Both fades together must fit inside the curve length when one is set, otherwise inside
        // the clip; the .001 slack lets .35+.35 pass on a .7-second clip despite rounding.
        if (new[] { StartX, EndX, StartY, EndY, StartScale, EndScale,
                FadeIn, FadeOut, CurveDuration, Offset }.Any(V => !double.IsFinite(V))
            || new[] { StartX, EndX, StartY, EndY }.Any(V => V is < -1 or > 1)
            || StartScale is < 1 or > 1.5 || EndScale is < 1 or > 1.5
            || FadeIn < 0 || FadeOut < 0 ||
            FadeIn + FadeOut > (CurveDuration > 0 ? CurveDuration : duration) + .001
            || CurveDuration is < 0 or > 7200 || Offset is < -7200 or > 7200)
        {
            throw new IOException("动画参数无效，首尾过渡不能超过片段时长。");
        }
    }

    internal double Position(double time, double duration)
    {
        // Time plus Offset is normalized over the curve length and clamped to 0..1, with a
        // .034-second floor so a zero length can't divide by zero; Smooth applies smoothstep, e.g.
        // .25 becomes .15625.
        var value = Math.Clamp((time + Offset) /
            Math.Max(.034, CurveDuration > 0 ? CurveDuration : duration), 0, 1);
        return Smooth ? value * value * (3 - 2 * value) : value;
    }

    internal string PositionExpression(double offset, double duration, string clock)
    {
        Func<double, string> F = FrameAdjustment.Number;
        // Mirrors Position as text evaluated per frame, so the two must stay in step; raw is
        // repeated three times because the expression has no variables.
        var raw = $"min(1,max(0,({clock}+{F(offset + Offset)})/{F(Math.Max(.034,
            CurveDuration > 0 ? CurveDuration : duration))}))";
        return Smooth ? $"({raw})*({raw})*(3-2*({raw}))" : raw;
    }

    internal double Scale(double time, double duration) =>
        StartScale + (EndScale - StartScale) * Position(time, duration);

    internal string ZoomFilter(double offset, double duration, int width,
        int height, double fps)
    {
        Func<double, string> F = FrameAdjustment.Number;
        // The clock is the output frame index divided by fps, giving seconds; the x and y
        // expressions keep the zoom centered.
        var position = PositionExpression(offset, duration, "on/" + F(fps));
        var zoom = $"{F(StartScale)}+{F(EndScale - StartScale)}*({position})";
        return $",zoompan=z='{zoom}':x='iw/2-iw/zoom/2':y='ih/2-ih/zoom/2':" +
            $"d=1:s={width}x{height}:fps={F(fps)}";
    }

    internal string FadeFilter(double offset, double duration)
    {
        Func<double, string> F = FrameAdjustment.Number;
        var filter = "";
        var animatedStart = offset + Offset;
        var animatedDuration = CurveDuration > 0 ? CurveDuration : duration;
        if (FadeIn > 0 || FadeOut > 0)
        {
            // Timestamps are shifted forward so fade times are measured on the animation's own
            // timeline, then shifted back afterwards; e.g. curve length 2 with FadeOut .3 starts
            // the fade-out at 1.7.
            filter += ",setpts=PTS+" + F(animatedStart) + "/TB";
            if (FadeIn > 0)
            {
                filter += ",fade=t=in:st=0:d=" + F(FadeIn) + ":alpha=1";
            }
            if (FadeOut > 0)
            {
                filter += $",fade=t=out:st={F(animatedDuration - FadeOut)}:d={F(FadeOut)}:alpha=1";
            }
            filter += ",setpts=PTS-" + F(animatedStart) + "/TB";
        }
        return filter;
    }

    /// <summary>
    /// Freezes the curve length at the original duration and advances Offset, so a piece cut from 2
    /// s into a 5 s clip resumes at position 2/5 instead of restarting.
    /// </summary>
    internal VisualAnimation Slice(double from, double originalDuration) =>
        this with { CurveDuration = CurveDuration > 0 ? CurveDuration : originalDuration,
            Offset = Offset + from };
}

internal static class VisualTreatments
{
    internal static readonly Dictionary<string, ColorTreatment> Colors = new()
    {
        ["原色"] = new ColorTreatment(),
        ["自然明亮"] = new ColorTreatment(.035, 1.06, 1.06),
        ["温暖柔和"] = new ColorTreatment(.02, .94, .93, .65),
        ["清冷通透"] = new ColorTreatment(.025, 1.08, .92, -.65),
        ["黑白"] = new ColorTreatment(0, 1.08, 0),
    };

    /// <summary>
    /// The fade preset caps each fade at a third of the clip, e.g. .2 for a .6-second clip; unknown
    /// names throw.
    /// </summary>
    internal static VisualAnimation Preset(string name, double duration) => name switch
    {
        "淡入淡出" => new(FadeIn: Math.Min(.35, duration / 3),
            FadeOut: Math.Min(.35, duration / 3)),
        "轻推近" => new(EndScale: 1.12, FadeIn: 0, FadeOut: 0),
        "轻拉远" => new(StartScale: 1.12, FadeIn: 0, FadeOut: 0),
        "横向移动" => new(StartX: -.12, EndX: .12, FadeIn: .2, FadeOut: .2),
        "无动画" => new(FadeIn: 0, FadeOut: 0),
        _ => throw new IOException("请选择动画样式。"),
    };
}

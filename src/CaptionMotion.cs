/*
 * Builds the ASS override tags that animate one caption's entrance and fade-out for the segment
 * being rendered. Tags first checks the settings, then sets anchor and position (optionally a
 * rise), optional pop scaling, and alpha transitions. These are all computed from how far into the
 * cue the segment starts, so a caption split across segments continues its animation.
 */
using System.Globalization;
namespace VideoWorkbench;

public sealed record CaptionMotion(string Style = "fade", double Seconds = .08, double Amount = .15)
{
    public void Validate()
    {
        if (Style is not ("none" or "fade" or "rise" or "pop")
            || !double.IsFinite(Seconds) || Seconds is < .05 or > 1
            || !double.IsFinite(Amount) || Amount is < .05 or > .3)
            throw new IOException("字幕动效设置无效，请重新选择效果与速度。");
    }

    /// <summary>
    /// The position uses a fixed x of 540. The entrance is capped at half the cue, so short cues
    /// still reach their resting state.
    /// </summary>
    internal string Tags(ProjectedCaption cue, double start, double end, int height, double bottom, double opacity)
    {
        Validate();
        var offset = Math.Max(0, start - cue.Start);
        var span = Math.Min(Seconds, (cue.End - cue.Start) / 2);
        // Milliseconds of entrance left at the segment start: with Seconds 0.08, a 2 s cue and
        // offset 0, this is 80 ms.
        var tStart = Math.Max(0, span - offset) * 1000;
        var result = new System.Text.StringBuilder();
        string N(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);
        // Top captions sit at y 45. Bottom captions sit above a margin that is capped at 35% of
        // the height.
        var baseline = cue.Cue.Placement == "top" ? 45d : height - Math.Min(bottom, height * .35);
        result.Append(cue.Cue.Placement == "top" ? "\\an8" : "\\an2");
        if (Style == "rise" && tStart > .01)
        {
            // The rise is at most 45 px and shrinks as the entrance proceeds: height 1920 with
            // Amount 0.15 gives 43.2 px from the start.
            var rise = Math.Min(45d, height * Amount * .15) * Math.Clamp(1 - offset / span, 0, 1);
            result.Append("\\move(540,").Append(N(baseline + rise)).Append(",540,").Append(N(baseline))
                .Append(",0,").Append(N(tStart)).Append(')');
        }
        else result.Append("\\pos(540,").Append(N(baseline)).Append(')');
        if (Style == "none") return "{" + result + "}";
        if (Style == "pop")
        {
            var peakAt = span * .75;
            // Scale grows from 100(1-Amount) to 100(1+Amount/4) at three quarters of the entrance,
            // then settles at 100. With Amount 0.15 this runs 85, 103.75, 100.
            double Scale(double offset) => offset >= span ? 100
                : offset < peakAt ? 100 * (1 - Amount + Amount * 1.25 * offset / peakAt)
                : 100 * (1 + Amount * .25 * (span - offset) / (span - peakAt));
            result.Append("\\fscx").Append(N(Scale(offset))).Append("\\fscy").Append(N(Scale(offset)));
            if (offset < peakAt)
            {
                var peakMs = (peakAt - offset) * 1000;
                result.Append("\\t(0,").Append(N(peakMs)).Append(",\\fscx")
                    .Append(N(100 + Amount * 25)).Append("\\fscy").Append(N(100 + Amount * 25)).Append(')');
            }
            if (offset < span) result.Append("\\t(").Append(N(Math.Max(0, peakAt - offset) * 1000)).Append(',')
                .Append(N(tStart)).Append(",\\fscx100\\fscy100)");
        }
        var fade = Math.Min(.08, (cue.End - cue.Start) / 2);
        var fadeOut = cue.End - fade;
        // Alpha 255 is fully transparent: fading in during the entrance, fading out during the
        // final up to 80 ms, otherwise at the caption's opacity (0.8 gives alpha 33).
        var alpha = offset < span ? 255 * (1 - offset / span)
            : start > fadeOut ? 255 * ((start - fadeOut) / fade) : 0d;
        result.Append("\\alpha&H").Append(((int)Math.Round(Math.Clamp(255 - (255 - alpha) * opacity, 0, 255)))
            .ToString("X2", CultureInfo.InvariantCulture)).Append('&');
        // Fades to the resting alpha over the rest of the entrance.
        if (tStart > .01) result.Append("\\t(0,").Append(N(tStart)).Append(",\\alpha&H").Append(((int)Math.Round((1 - opacity) * 255)).ToString("X2", CultureInfo.InvariantCulture)).Append("&)");
        // When the segment ends inside the fade-out, alpha moves toward the value reached at the
        // segment's end.
        if (end > fadeOut)
        {
            var value = (int)Math.Round(255 - 255 * (1 - Math.Clamp((end - fadeOut) / fade, 0, 1)) * opacity);
            result.Append("\\t(").Append(N(Math.Max(0, fadeOut - start) * 1000)).Append(',').Append(N((end - start) * 1000))
                .Append(",\\alpha&H").Append(value.ToString("X2", CultureInfo.InvariantCulture)).Append("&)");
        }
        return "{" + result + "}";
    }
}

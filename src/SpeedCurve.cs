/*
 * Describes a speed curve as points from 0% to 100% of a clip, with speed varying linearly between
 * neighbours. SpeedAt samples the speed, Map integrates one over speed to turn input time into
 * output time, and Expression writes the same integral as an ffmpeg expression in T, so frames
 * retimed by a filter agree with Map.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;

namespace VideoWorkbench;

internal sealed class SpeedCurve
{
    internal static readonly string[] Names = { "匀速", "逐渐加快", "逐渐放慢", "重点慢放", "先快后慢" };

    /// <summary>
    /// Set on curves built from other curves; allows up to 32 points and position gaps down to 1e-6
    /// instead of 8 and 0.05.
    /// </summary>
    internal bool Derived { get; set; }
    public List<SpeedPoint> Points { get; set; }

    internal void Validate()
    {
        // Requires positions running from exactly 0 to 100 with a minimum gap, and finite speeds
        // in 0.5–2; the gap keeps Map's segment span above zero.
        if (Points == null || Points.Count < 2 || Points.Count > (Derived ? 32 : 8) ||
            Points[0].Position != 0 || Points[^1].Position != 100 || Points.Any(p =>
            p == null || !double.IsFinite(p.Position) || !double.IsFinite(p.Speed) ||
            p.Position is < 0 or > 100 || p.Speed is < .5 or > 2) ||
            Points.Zip(Points.Skip(1)).Any(pair => pair.Second.Position - pair.First.Position <
                (Derived ? 1e-6 : .05)))
            throw new IOException("速度点需按0%至100%排列，最多8个；速度为0.5至2倍，位置不能重复。");
    }

    /// <summary>
    /// Interpolates linearly between the points around the clamped percentage; points (0,1) and
    /// (100,2) at time 2.5 of 10 give position 25 and speed 1.25.
    /// </summary>
    internal double SpeedAt(double time, double duration)
    {
        var position = Math.Clamp(time / duration * 100, 0, 100);
        for (var i = 1; i < Points.Count; i++)
            if (position <= Points[i].Position)
            {
                var a = Points[i - 1];
                var b = Points[i];
                return a.Speed + (b.Speed - a.Speed) * (position - a.Position) /
                    (b.Position - a.Position);
            }
        return Points[^1].Speed;
    }

    /// <summary>
    /// Sums, per segment, the integral of dt/(a+delta·t) over the part already passed, which is
    /// ln((a+delta·p)/a)/delta; speed 0.75 rising to 2 over 10 s gives ln(2/0.75)/0.125 ≈ 7.85 s.
    /// </summary>
    internal double Map(double time, double duration)
    {
        Validate();
        time = Math.Clamp(time, 0, duration);
        var output = 0.0;
        for (var i = 1; i < Points.Count; i++)
        {
            var a = Points[i - 1];
            var b = Points[i];
            var start = duration * a.Position / 100;
            var span = duration * (b.Position - a.Position) / 100;
            var progress = Math.Clamp(time - start, 0, span);
            var delta = (b.Speed - a.Speed) / span;
            // A near-constant segment uses p/a, avoiding division by a vanishing delta.
            output += Math.Abs(delta) < 1e-10 ? progress / a.Speed :
                Math.Log((a.Speed + delta * progress) / a.Speed) / delta;
        }
        return output;
    }

    internal string Expression(double duration)
    {
        Validate();
        Func<double, string> Number = FrameAdjustment.Number;
        var expression = Number(Map(duration, duration));
        // Built from the last segment backwards so the outermost if tests the first segment; each
        // level adds its segment's mapped start to the local integral, and times past the end fall
        // through to the full mapped length.
        for (var i = Points.Count - 1; i > 0; i--)
        {
            var a = Points[i - 1];
            var b = Points[i];
            var start = duration * a.Position / 100;
            var end = duration * b.Position / 100;
            var delta = (b.Speed - a.Speed) / (end - start);
            var progress = "max(0,T-" + Number(start) + ")";
            var local = Math.Abs(delta) < 1e-10
                ? "(" + progress + ")/" + Number(a.Speed)
                : "log((" + Number(a.Speed) + "+" + Number(delta) + "*(" + progress +
                    "))/" + Number(a.Speed) + ")/" + Number(delta);
            expression = "if(lt(T," + Number(end) + ")," + Number(Map(start, duration)) +
                "+(" + local + ")," + expression + ")";
        }

        return expression;
    }

    /// <summary>
    /// Indices 1 to 4 build distinct curves; any other index gives the two-point default.
    /// </summary>
    internal static SpeedCurve Preset(int index) => new()
    {
        Points = index switch
        {
            1 => new() { new() { Position = 0, Speed = .75 }, new() { Position = 100, Speed = 2 } },
            2 => new() { new() { Position = 0, Speed = 2 }, new() { Position = 100, Speed = .75 } },
            3 => new() { new() { Position = 0 }, new() { Position = 30 },
                new() { Position = 50, Speed = .5 }, new() { Position = 70 },
                new() { Position = 100 } },
            4 => new() { new() { Position = 0 }, new() { Position = 40, Speed = 2 },
                new() { Position = 75, Speed = .5 }, new() { Position = 100 } },
            _ => new() { new() { Position = 0 }, new() { Position = 100 } }
        }
    };
}

internal sealed class SpeedCurveOptions
{
    public Guid ClipId { get; set; }
    public SpeedCurve Curve { get; set; } = SpeedCurve.Preset(3);
}

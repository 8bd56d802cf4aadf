using System.Globalization;
using System.IO;

namespace VideoWorkbench;

/// <summary>
/// How a clip's picture is framed. Left, Top, Right and Bottom are the fractions cropped from each
/// side of the source; the crop comes first, then the left-right mirror, then the clockwise
/// rotation, as in the preview. Scale sizes the fitted picture on the canvas.
/// </summary>
public sealed record FrameAdjustment(double Scale = 1, bool Mirrored = false, int Rotation = 0,
    double Left = 0, double Top = 0, double Right = 0, double Bottom = 0)
{
    // Settable, because the option dialogs copy the frame with `with` and then set the edges one
    // by one.
    public double Scale { get; set; } = Scale;
    public bool Mirrored { get; set; } = Mirrored;
    public int Rotation { get; set; } = Rotation;
    public double Left { get; set; } = Left;
    public double Top { get; set; } = Top;
    public double Right { get; set; } = Right;
    public double Bottom { get; set; } = Bottom;

    /// <summary>
    /// Scale is 10% to 300%, Rotation a quarter turn (the dialogs use −1 for no selection), and
    /// the crops must leave part of the picture in each direction.
    /// </summary>
    public void Validate()
    {
        if (new[] { Scale, Left, Top, Right, Bottom }.Any(value => !double.IsFinite(value))
            || Scale is < .1 or > 3 || Rotation is not (0 or 90 or 180 or 270)
            || new[] { Left, Top, Right, Bottom }.Any(value => value < 0)
            || Left + Right >= 1 || Top + Bottom >= 1)
        {
            throw new IOException("画面缩放需为10%至300%，旋转请选择0、90、180或270度，裁剪不能为负，左右或上下合计需小于100%。");
        }
    }

    /// <summary>
    /// Width over height of the picture after the crop and the turn. Example: 16:9 with 0.1 cut
    /// from left and right gives 1.778 × 0.8 = 1.422, and 0.703 when turned 90 degrees.
    /// </summary>
    public double Aspect(double sourceAspect)
    {
        var aspect = sourceAspect * (1 - Left - Right) / (1 - Top - Bottom);
        return Rotation is 90 or 270 ? 1 / aspect : aspect;
    }

    /// <summary>
    /// The filters placed straight before the fitting "scale=", each followed by a comma, or "" when
    /// the frame changes nothing. Example: 0.1 off left and right, mirrored and turned 90 degrees
    /// gives "crop=iw*0.8:ih:iw*0.1:0,hflip,transpose=clock,".
    /// </summary>
    public string FilterBeforeFit()
    {
        var filter = "";
        if (Left > 0 || Top > 0 || Right > 0 || Bottom > 0)
        {
            string Part(string side, double fraction) => fraction == 1 ? side : fraction == 0 ? "0" : side + "*" + Number(fraction);
            filter += $"crop={Part("iw", 1 - Left - Right)}:{Part("ih", 1 - Top - Bottom)}:{Part("iw", Left)}:{Part("ih", Top)},";
        }
        // A mirror followed by a half turn is the same as flipping upside down.
        filter += (Mirrored, Rotation) switch
        {
            (true, 180) => "vflip,",
            (false, 180) => "hflip,vflip,",
            (true, _) => "hflip,",
            _ => ""
        };
        if (Rotation == 90) filter += "transpose=clock,";
        else if (Rotation == 270) filter += "transpose=cclock,";
        return filter;
    }

    /// <summary>Invariant text without trailing zeros, as ffmpeg arguments need: 0.5, 2, -1.25.</summary>
    public static string Number(double value) => value.ToString("0.########", CultureInfo.InvariantCulture);
}

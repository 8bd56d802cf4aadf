/*
 * Maps each canvas choice to a width-over-height number, with Labels index-aligned to Values;
 * "source" keeps the clip's own aspect.
 */
using System.Globalization;

namespace VideoWorkbench;

public static class CanvasRatios
{
    public static readonly string[] Values = ["source", "16:9", "9:16", "1:1", "4:3", "3:4", "21:9"];
    public static readonly string[] Labels = ["跟随原片", "16:9 横屏", "9:16 竖屏", "1:1 方形", "4:3", "3:4", "21:9 宽屏"];

    public static double Aspect(string value, double original)
    {
        if (value == "source") return original;
        string[] parts = value.Split(':');
        // "9:16" gives 9 / 16 = 0.5625.
        return double.Parse(parts[0], CultureInfo.InvariantCulture) /
               double.Parse(parts[1], CultureInfo.InvariantCulture);
    }
}

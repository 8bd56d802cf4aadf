/*
 * A time span from Start to End, with its display text and duration.
 */
using System.Runtime.CompilerServices;

namespace VideoWorkbench;

public sealed record ShotRange(double Start, double End)
{
    public string Range => $"{Start:0.00} — {End:0.00}";
    public double Seconds => End - Start;
}

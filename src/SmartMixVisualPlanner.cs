/*
 * Immutable records describe a visual mix plan: a list of pieces, each spanning Start to End of a
 * source video, plus used ranges, a Seconds value and warnings.
 */
using System.Collections.Generic;

namespace VideoWorkbench;

internal sealed record SmartMixPlannedPiece(
    string QueryId,
    VideoInfo Info,
    double Start,
    double End,
    double At,
    double Score,
    string? PreferredFolder = null,
    bool Fallback = false)
{
    public string Source => Info.Path;
    /// <summary>
    /// Derived from the bounds on each read: Start 3 and End 7.5 give 4.5.
    /// </summary>
    public double Seconds => End - Start;
}

internal sealed record SmartMixVisualPlan(
    IReadOnlyList<SmartMixPlannedPiece> Pieces,
    IReadOnlyList<SmartMixUsedRange> UsedRanges,
    double Seconds,
    IReadOnlyList<string> Warnings);

/*
 * Immutable records that hold the results of comparing two media items: whether they can be
 * compared, with their durations and warnings; per-aspect scores; differing regions; local region
 * matches; and matched time ranges.
 */
using System.Collections.Generic;

namespace VideoWorkbench;

internal sealed record MediaComparisonInspection(
    bool CanCompare,
    string Kind,
    double FirstSeconds,
    double SecondSeconds,
    IReadOnlyList<string> Warnings);

internal sealed record MediaComparisonScores(
    double Overall,
    double Structure,
    double Color,
    double Detail,
    double Pixel);

internal sealed record MediaComparisonDifference(
    MediaComparisonRect Region,
    double Difference,
    string Note);

internal sealed record MediaComparisonLocal(
    MediaComparisonRect First,
    MediaComparisonRect Second,
    double Similarity,
    string Note);

internal sealed record MediaComparisonRange(
    double FirstStart,
    double FirstEnd,
    double SecondStart,
    double SecondEnd,
    double SpeedRatio,
    double Similarity,
    int MatchedSamples,
    bool Static,
    string Note)
{
    /// <summary>
    /// Left out of JSON output. A static range gets a fixed placeholder label; otherwise SpeedRatio
    /// is formatted with up to three decimals in invariant culture, so 1.23456 becomes "1.235" and
    /// 2.0 becomes "2".
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string SpanRatioLabel => Static
        ? "未确定"
        : SpeedRatio.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
}

/*
 * Holds the settings and records for comparing two media sources: normalized regions, time ranges,
 * a sample count and a match threshold. There are also records for the sources, progress and
 * import results. Each Validate method throws ArgumentException when a value is out of range.
 */
using System.IO;
using System.Text.Json.Serialization;

namespace VideoWorkbench;

internal sealed record MediaComparisonRect(double X = 0, double Y = 0, double Width = 1, double Height = 1)
{
    /// <summary>
    /// Coordinates are fractions of the frame from 0 to 1, with a tolerance for rounding. X=.5 with
    /// Width=.5 passes, while X=.6 with Width=.5 throws.
    /// </summary>
    internal void Validate(double minimum = .000001)
    {
        if (!double.IsFinite(X) || !double.IsFinite(Y) || !double.IsFinite(Width) || !double.IsFinite(Height)
            || X < 0 || Y < 0 || Width < minimum || Height < minimum || X + Width > 1.000001 || Y + Height > 1.000001)
            throw new ArgumentException("比较区域需在画面内，宽和高需为有效范围。");
    }
}

internal sealed class MediaComparisonOptions
{
    public MediaComparisonRect FirstRegion { get; set; } = new();
    public MediaComparisonRect SecondRegion { get; set; } = new();
    public double FirstStart { get; set; }
    public double FirstEnd { get; set; }
    public double SecondStart { get; set; }
    public double SecondEnd { get; set; }
    public int MaxSamples { get; set; } = 240;
    public double MatchThreshold { get; set; } = .88;
    public bool DetectSpeed { get; set; } = true;
    public bool FindLocal { get; set; } = true;

    internal MediaComparisonOptions Clone() => ContentExtractSession.Copy(this);
    internal void Validate()
    {
        // Times are seconds up to 43200, which is 12 hours. An end of 0 means the end of the
        // source, so ordering is checked only when the end is above 0. Null regions are rejected
        // here before the Validate calls below.
        if (new[] { FirstStart, FirstEnd, SecondStart, SecondEnd }.Any(value => !double.IsFinite(value) || value < 0 || value > 43200)
            || (FirstEnd > 0 && FirstEnd <= FirstStart) || (SecondEnd > 0 && SecondEnd <= SecondStart)
            || MaxSamples is < 48 or > 480 || !double.IsFinite(MatchThreshold) || MatchThreshold is < .75 or > .98
            || FirstRegion is null || SecondRegion is null)
            throw new ArgumentException("每段比较范围最多12小时，结束需晚于开始；画面取样数量48至480，相近阈值75%至98%。结束为0时比较到素材结尾。");
        // Each region must cover at least 5% of the frame in both width and height.
        FirstRegion.Validate(.05);
        SecondRegion.Validate(.05);
    }
}

internal sealed record MediaComparisonSource(Guid Id, VideoInfo Info, string Sha256, string Thumbnail)
{
    /// <summary>
    /// Derived from Info and left out of JSON, so only the record's stored fields are serialized.
    /// </summary>
    [JsonIgnore]
    public string Name => Path.GetFileName(Info.Path);
    [JsonIgnore]
    public MediaKind Kind => Info.Kind;
    public override string ToString() => Name;
}
internal sealed record MediaComparisonProgress(string Stage, double Fraction = 0, int Completed = 0, int Total = 0);
internal sealed record MediaComparisonImportResult(MediaComparisonSource First, MediaComparisonSource Second, IReadOnlyList<string> Warnings);

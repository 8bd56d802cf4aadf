/*
 * Immutable records describe a category mix: category snapshots, submissions, chosen clips with
 * source range and timeline position, and per-category capacities rolled up into an inspection.
 */
using System.Text.Json.Serialization;

namespace VideoWorkbench;

internal sealed record CategoryMixSnapshot(Guid Id, string Name, CategoryMixRule Rule);

internal sealed record CategoryMixSubmission(Guid InputId, string Name, int UnconfirmedPieces);

internal sealed record CategoryMixPick(Guid CategoryId, string CategoryName, VideoInfo Source,
    string Identity, double Start, double End, double At)
{
    /// <summary>
    /// Start 4 and End 10 give 6; At does not affect it.
    /// </summary>
    public double Seconds => End - Start;

    internal VideoMixPick Visual()
    {
        return new(Source, Identity, Start, End, At);
    }
}

internal sealed record CategoryMixCapacity(Guid CategoryId, int UniqueFiles, int EligibleFiles,
    int NeededFiles, int MaximumVideos, int RequestedVideos, double AvailableSeconds,
    bool CanCreate, string Reason);

internal sealed record CategoryMixInspection(IReadOnlyList<CategoryMixCapacity> Capacities,
    IReadOnlyList<CategoryMixIssue> Issues, int RequestedVideos, int MaximumVideos,
    double LongestSoundSeconds, string Reason)
{
    /// <summary>
    /// An empty capacity list yields false, as does any non-creatable capacity or blocking issue.
    /// </summary>
    public bool CanCreate => Capacities.Count > 0 && Capacities.All(capacity => capacity.CanCreate)
        && !Issues.Any(issue => issue.Blocking);
}

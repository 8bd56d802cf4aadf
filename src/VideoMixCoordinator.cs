using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace VideoWorkbench;

internal sealed record VideoMixProgress(
    Guid? DirectoryId,
    Guid? JobId,
    string Stage,
    double Fraction,
    int Completed,
    int Failed,
    int Total);

internal sealed record VideoMixCapacity(
    Guid DirectoryId,
    int UniqueFiles,
    int EligibleFiles,
    int NeededFiles,
    int MaximumVideos,
    int RequestedVideos,
    bool CanCreate,
    string Reason);

internal sealed record VideoMixInspection(
    IReadOnlyList<VideoMixCapacity> Capacities,
    IReadOnlyList<VideoMixIssue> Issues)
{
    /// <summary>
    /// True only when at least one capacity exists, every capacity allows creation and no issue is
    /// blocking, so an empty capacity list yields false even with no issues.
    /// </summary>
    public bool CanCreate => Capacities.Count > 0
        && Capacities.All(capacity => capacity.CanCreate)
        && !Issues.Any(issue => issue.Blocking);
}

internal sealed record VideoMixIdentity(VideoInfo Info, string Identity);

internal sealed record VideoMixSubmission(Guid DirectoryId, Guid InputId, string Name, int UnconfirmedPieces);

/// <summary>
/// Start and End bound the span taken from Source.
/// </summary>
internal sealed record VideoMixPick(VideoInfo Source, string Identity, double Start, double End, double At)
{
    /// <summary>
    /// Computed from the bounds on each read rather than stored; Start 2.5 and End 7.5 give 5
    /// seconds.
    /// </summary>
    public double Seconds => End - Start;
}

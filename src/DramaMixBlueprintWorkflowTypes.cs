/*
 * Immutable records that carry drama-mix data: quotes tied to a beat and sentence, recommended
 * beats with plans, import results with their issues, and request parameters.
 */
namespace VideoWorkbench;

internal sealed record DramaMixBoundQuote(string Id, Guid BeatId, Guid SentenceId, string Quote);

internal sealed record DramaMixRecommendation(
    List<DramaMixBeat> Beats,
    List<DramaMixSuggestedPlan> Plans);

/// <summary>
/// An issue is blocking unless the caller passes false for Blocking.
/// </summary>
internal sealed record DramaMixIssue(string Source, string Reason, bool Blocking = true);

internal sealed record DramaMixImportResult(
    IReadOnlyList<DramaMixEpisode> Episodes,
    IReadOnlyList<DramaMixIssue> Issues);

/// <summary>
/// Callers may omit PreviousPlans and VersionNumber, which then stay null and zero.
/// </summary>
internal sealed record DramaMixRequest(
    string Stage,
    string Purpose,
    string Model,
    double TargetSeconds,
    int Versions,
    string RequirementMode,
    string Requirements,
    List<DramaMixEpisodeContext> Episodes,
    List<DramaMixCandidate> Candidates,
    List<DramaMixBeat> Beats,
    List<DramaMixPriorPlan>? PreviousPlans = null,
    int VersionNumber = 0);

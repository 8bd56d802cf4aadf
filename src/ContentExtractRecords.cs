/*
 * Immutable records carry content-extraction data: progress reports, a selection summary with its
 * issues, timed candidate sentences with surrounding context, groups that reference sentences by
 * id, and a source stamp pairing video info with a hash string.
 */
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace VideoWorkbench;

internal sealed record ContentExtractProgress(
    Guid? SourceId,
    Guid? PlanId,
    string Stage,
    double Fraction,
    int Completed,
    int Total,
    int Unconfirmed = 0);

internal sealed record ContentExtractSelection(
    int Sentences,
    double Seconds,
    IReadOnlyList<ContentExtractIssue> Issues)
{
    /// <summary>
    /// Needs at least one sentence and no blocking issue, so 3 sentences with one blocking issue
    /// gives false.
    /// </summary>
    public bool CanCreate => Sentences > 0 && !Issues.Any(issue => issue.Blocking);
}

internal sealed record ContentExtractCandidate(
    Guid Id,
    Guid SourceId,
    string SourceName,
    double Start,
    double End,
    string Text,
    string ContextBefore = "",
    string ContextAfter = "");

/// <summary>
/// Record equality compares SentenceIds by list reference, not by its contents.
/// </summary>
internal sealed record ContentExtractCandidateGroup(
    Guid Id,
    string Summary,
    double Seconds,
    List<Guid> SentenceIds);

internal sealed record ContentExtractSourceStamp(
    Guid Id,
    VideoInfo Info,
    string Sha256);

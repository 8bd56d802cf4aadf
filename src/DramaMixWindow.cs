/*
 * Records describing a drama mix: timed candidate sentences with surrounding context, quotes,
 * beats, causal links between beats, and plans ordering beats. They refer to one another through
 * Guid fields such as SentenceId and FromBeatId, not object references.
 */
using System;
using System.Collections.Generic;

namespace VideoWorkbench;

internal sealed record DramaMixCandidate(
    Guid Id,
    Guid EpisodeId,
    double Start,
    double End,
    string Text,
    string ContextBefore = "",
    string ContextAfter = "");

internal sealed record DramaMixQuote(
    Guid SentenceId,
    string Quote,
    bool LayoutAdjusted = false);

internal sealed record DramaMixBeat(
    Guid Id,
    string Title,
    string Summary,
    List<Guid> SentenceIds,
    List<DramaMixQuote> Quotes);

internal sealed record DramaMixCausalLink(
    Guid FromBeatId,
    Guid ToBeatId,
    string Explanation,
    List<DramaMixQuote> Quotes);

internal sealed record DramaMixSuggestedPlan(
    string Name,
    string Storyline,
    List<Guid> BeatIds,
    List<DramaMixCausalLink> Links);

/// <summary>
/// Unlike DramaMixSuggestedPlan, this keeps sentence IDs alongside beat IDs but carries no
/// storyline or causal links.
/// </summary>
internal sealed record DramaMixPriorPlan(
    string Name,
    List<Guid> BeatIds,
    List<Guid> SentenceIds);

/*
 * Immutable records that carry a smart-mix search: text queries with an optional preferred folder,
 * visual requests by duration, used time ranges, scored candidate ranges within videos, the
 * candidates matched per query, and an overall result with index counts, chosen segments, a method
 * label and notes.
 */
using System;
using System.Collections.Generic;

namespace VideoWorkbench
{
    internal sealed record SmartMixQuery(string Id, string Text, string? PreferredFolder = null);

    internal sealed record SmartMixVisualRequest(string Id, double Seconds);

    internal sealed record SmartMixUsedRange(
        string Source,
        double Start,
        double End,
        bool Image = false);

    internal sealed record SmartMixCandidate(
        VideoInfo Info,
        double Start,
        double End,
        string Picture,
        double Score,
        bool Preferred)
    {
        public string Source => Info.Path;
        /// <summary>
        /// Derived from the range, so Start 4.5 and End 10 give 5.5.
        /// </summary>
        public double Seconds => End - Start;
        internal double? SampleAt { get; init; }
    }

    internal sealed record SmartMixQueryMatches(
        string Id,
        string Text,
        string? PreferredFolder,
        bool PreferredFolderAvailable,
        IReadOnlyList<SmartMixCandidate> Candidates);

    internal sealed record SmartMixSearchResult(
        int Indexed,
        int NewlyIndexed,
        bool SamplingAdjusted,
        IReadOnlyList<SmartMixQueryMatches> Queries)
    {
        /// <summary>
        /// Unset collections default to empty arrays rather than null, and Method defaults to
        /// "local".
        /// </summary>
        internal IReadOnlyList<SmartMixCandidate> Segments { get; init; } = Array.Empty<SmartMixCandidate>();
        internal string Method { get; init; } = "local";
        internal IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();
    }
}

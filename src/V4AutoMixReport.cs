namespace VideoWorkbench;

/// <summary>
/// The export report of one complete candidate. It is written to 导出报告.json and kept in the job;
/// exporting requires the two to serialize to the same text, so every field round-trips.
/// </summary>
internal sealed class V4AutoMixReport
{
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public string? NarrativeEditStrategy { get; set; }
    public string Fingerprint { get; set; } = "";
    public string CandidatePath { get; set; } = "";
    public string CandidateHash { get; set; } = "";
    public string CandidateMd5 { get; set; } = "";
    /// <summary>Empty until the poster frame is written; then its SHA-256 is checked on export.</summary>
    public string CandidatePoster { get; set; } = "";
    public string CandidatePosterHash { get; set; } = "";
    public double ComparedSeconds { get; set; }
    public double SourceSeconds { get; set; }
    public string VisualReportPath { get; set; } = "";
    public string AudioReportPath { get; set; } = "";
    public string Summary { get; set; } = "";
    public string Conclusion { get; set; } = "";
    public List<V4AutoMixFinding> Findings { get; set; } = [];
    public List<string> CompletedActions { get; set; } = [];
    public List<string> Warnings { get; set; } = [];
    public List<string> Limitations { get; set; } = [];
    public List<V4AutoMixMapping> Mapping { get; set; } = [];
    public List<V4AutoMixFileFingerprint> FileFingerprints { get; set; } = [];
}

/// <summary>One checked dimension of the report: what was found, on what evidence, and what to review.</summary>
internal sealed class V4AutoMixFinding
{
    public string Dimension { get; set; } = "";
    public string Status { get; set; } = "";
    public string Evidence { get; set; } = "";
    public string Suggestion { get; set; } = "";
}

/// <summary>
/// Where one source range lands in the output. EpisodeNumber is set only when the user confirmed
/// the episode order.
/// </summary>
internal sealed class V4AutoMixMapping
{
    public int? EpisodeNumber { get; set; }
    public string Source { get; set; } = "";
    public string SourceHash { get; set; } = "";
    public double SourceStart { get; set; }
    public double SourceEnd { get; set; }
    public double OutputStart { get; set; }
    public double OutputEnd { get; set; }
}

/// <summary>The byte fingerprints of one input file, compared with the candidate's.</summary>
internal sealed class V4AutoMixFileFingerprint
{
    public string SourcePath { get; set; } = "";
    public string SourceSha256 { get; set; } = "";
    public string SourceMd5 { get; set; } = "";
    public bool BytesDiffer { get; set; }
}

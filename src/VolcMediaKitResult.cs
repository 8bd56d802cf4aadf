namespace VideoWorkbench;

/// <summary>
/// One finished MediaKit job: the downloaded video with its SHA-256 and probe, the SHA-256 of the
/// input it was made from, and the task receipt. TechnicalValidationPassed means the file was
/// probed and fully decoded; the two quality flags stay false until a person confirms them.
/// </summary>
internal sealed class VolcMediaKitResult
{
    public string Path { get; set; } = "";
    public string Hash { get; set; } = "";
    public string SourceHash { get; set; } = "";
    public VideoInfo? Info { get; set; }
    public string ToolName { get; set; } = "";
    public string TaskId { get; set; } = "";
    public string ReceiptPath { get; set; } = "";
    public string ReceiptHash { get; set; } = "";
    public bool TechnicalValidationPassed { get; set; }
    public bool QualityAccepted { get; set; }
    public bool SubtitlesRemovedVerified { get; set; }
    public string FeeState { get; set; } = "";
}

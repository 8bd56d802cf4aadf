namespace VideoWorkbench;

/// <summary>The last AI arrangement advice, kept with its raw answer so it can be checked again.</summary>
internal sealed class V4ShortDramaAnalysis
{
    /// <summary>"" or the 64-hex fingerprint of the request the answer belongs to.</summary>
    public string Fingerprint { get; set; } = "";
    public string State { get; set; } = "未提交";
    public string RawResponse { get; set; } = "";
    public string RequestId { get; set; } = "";
    public string Summary { get; set; } = "";
    public List<Guid> RecommendedShotIds { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
    public DateTimeOffset SubmittedAt { get; set; }
}

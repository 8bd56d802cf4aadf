namespace VideoWorkbench;

/// <summary>A story-coherence reminder tied to a shot and to a verbatim line of real dialogue.</summary>
internal sealed class V5StoryIssue
{
    public string Shot { get; set; } = "";
    /// <summary>review or error.</summary>
    public string Severity { get; set; } = "";
    public string Reason { get; set; } = "";
    public string Evidence { get; set; } = "";
}

namespace VideoWorkbench;

/// <summary>
/// The model's combined editorial answer as it arrives; every part may be missing, and
/// V5MixEnhancements.NormalizeEvidence fills and checks it before it is used.
/// </summary>
internal sealed class V5EditorialReply
{
    public List<string>? Order { get; set; }
    public List<V5ShotAdvice>? Shots { get; set; }
    public List<V5StoryIssue>? Issues { get; set; }
    public List<string>? Titles { get; set; }
    public List<string>? Tags { get; set; }
    public string? Description { get; set; }
}

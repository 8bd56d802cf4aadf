namespace VideoWorkbench;

/// <summary>
/// Links a local revision to the task it came from: the parent job file, the narration script to
/// use (null keeps the generated one) and the parent's verified music, reused instead of being
/// generated and paid for again.
/// </summary>
internal sealed class V5RevisionRequest
{
    public string ParentFile { get; set; } = "";
    public string? Script { get; set; }
    public V4AutoMixMusicResult? ReusedMusic { get; set; }
}

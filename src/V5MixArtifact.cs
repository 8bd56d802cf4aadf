namespace VideoWorkbench;

/// <summary>One extra file of a mix (opening preview, publish copy, cover) with its SHA-256.</summary>
internal sealed class V5MixArtifact
{
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public string Hash { get; set; } = "";
    /// <summary>Set for opening previews, the shot they show.</summary>
    public Guid? ShotId { get; set; }
}

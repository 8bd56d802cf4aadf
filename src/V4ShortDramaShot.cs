namespace VideoWorkbench;

/// <summary>A real source range that can be placed in the plan.</summary>
internal sealed class V4ShortDramaShot
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid SourceId { get; set; }
    public double Start { get; set; }
    public double End { get; set; }
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    /// <summary>"manual", "scene" or "dialogue".</summary>
    public string Origin { get; set; } = "manual";
    public bool Selected { get; set; }

    public double Seconds => End - Start;
}

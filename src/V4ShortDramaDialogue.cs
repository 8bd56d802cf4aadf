namespace VideoWorkbench;

/// <summary>One dialogue span in source time, as recognised ("speech") or supplied ("provided").</summary>
internal sealed class V4ShortDramaDialogue
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public double Start { get; set; }
    public double End { get; set; }
    public string Text { get; set; } = "";
    public string Speaker { get; set; } = "";
    public string TimingSource { get; set; } = "speech";
}

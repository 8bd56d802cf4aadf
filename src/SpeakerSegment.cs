namespace VideoWorkbench;

/// <summary>
/// One range of the project's timeline in which one speaker talks, as the helper's "segments"
/// return it. The user may change the times and the name; Confidence is shown for reference.
/// </summary>
internal sealed class SpeakerSegment
{
    public double Start { get; set; }
    public double End { get; set; }
    public string Speaker { get; set; } = "";
    public double Confidence { get; set; }
}

namespace VideoWorkbench;

/// <summary>
/// A whole sentence the text model found to repeat an earlier one without new information, with
/// its timeline range and the model's reason. It is only a suggestion; the user listens first.
/// </summary>
internal sealed class SemanticTrimSuggestion
{
    public double Start { get; set; }
    public double End { get; set; }
    public string Text { get; set; } = "";
    public string Reason { get; set; } = "";
}

namespace VideoWorkbench;

/// <summary>
/// A caption shown for checking after alignment: its timeline range, its editable text and how its
/// timing was found.
/// </summary>
internal sealed class AlignmentRow
{
    public Guid Id { get; set; }
    public double Start { get; set; }
    public double End { get; set; }
    public string Text { get; set; } = "";
    public string Evidence { get; set; } = "";
}

namespace VideoWorkbench;

/// <summary>A video clip offered in the clip list; the list shows its label.</summary>
internal sealed record AdvancedClipChoice(Guid Id, string Label)
{
    public override string ToString() => Label;
}

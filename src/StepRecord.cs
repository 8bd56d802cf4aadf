namespace VideoWorkbench;

/// <summary>A step of the guided production that the user asked to edit, by its index in BeginnerStages.All.</summary>
internal sealed record StepRecord(int Step);

namespace VideoWorkbench;

/// <summary>
/// A planner that hands over the raw reply before parsing it, so a paid reply is saved even when it
/// later fails to parse or validate.
/// </summary>
internal interface IDramaMixResponseCapturePlanner
{
    Task<DramaMixRecommendation> AnalyzeAsync(DramaMixRequest request, Func<string, Task> captureResponse, CancellationToken token);
}

namespace VideoWorkbench;

/// <summary>
/// Sends one analysis stage to the story service and returns its parsed answer; the production
/// validates the answer against the request before using it.
/// </summary>
internal interface IDramaMixPlanner
{
    Task<DramaMixRecommendation> AnalyzeAsync(DramaMixRequest request, CancellationToken token);
}

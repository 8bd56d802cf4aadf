namespace VideoWorkbench;

/// <summary>
/// Sends one recommendation stage of a content extract task and returns its parsed answer.
/// </summary>
internal interface IContentExtractPlanner
{
    Task<ContentExtractRecommendation> RecommendAsync(ContentExtractRequest request, CancellationToken token);
}

namespace VideoWorkbench;

/// <summary>
/// Asks an analysis model about a prompt and optional frame images and reads its JSON answer as T.
/// </summary>
internal interface IDramaUnderstanding
{
    Task<T> AnalyzeAsync<T>(string model, string prompt, IReadOnlyList<string> images, CancellationToken token);
}

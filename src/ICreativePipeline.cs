namespace VideoWorkbench;

/// <summary>
/// The steps of the creative (AI shot) pipeline the dialog runs: check the sources and account,
/// analyse the material into a storyboard, and generate the finished video, returning its path.
/// </summary>
internal interface ICreativePipeline
{
    Task CheckAsync(CreativeProject project, CancellationToken token);
    Task AnalyzeAsync(CreativeProject project, string folder, Action<string> log, CancellationToken token);
    Task<string> GenerateAsync(CreativeProject project, string folder, Action<string> log, CancellationToken token);
}

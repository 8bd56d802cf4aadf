/*
 * Adapts CreativeProduction to the creative pipeline interface. CheckAsync validates the project,
 * makes sure an account is set up and checks the sources, while analysis and generation each get a
 * new client built from the stored key.
 */
namespace VideoWorkbench;

/// <summary>
/// This wraps CreativeProduction. Every call builds a new TornerexClient from the stored account
/// key.
/// </summary>
internal sealed class CreativePipeline : ICreativePipeline
{
    public async Task CheckAsync(CreativeProject project, CancellationToken token)
    {
        project.Validate(false);
        // The account service checked is chosen by IntroSeconds: 7 requires the manga-animation
        // service, and any other value requires the reference service.
        AiAccountSetup.Ensure(project.Options.IntroSeconds == 7 ? AiService.EditingMangaAnimate : AiService.EditingReference, token);
        await CreativeProduction.CheckSourcesAsync(project, token);
    }

    public Task AnalyzeAsync(CreativeProject project, string folder, Action<string> log, CancellationToken token)
    { return CreativeProduction.AnalyzeAsync(project, folder,
        new TornerexClient(AiAccountSetup.Key(AiService.Tornerex), null, null), log, token); }

    public Task<string> GenerateAsync(CreativeProject project, string folder, Action<string> log, CancellationToken token)
    {
        var tornerex = new TornerexClient(AiAccountSetup.Key(AiService.Tornerex), null, null);
        return CreativeProduction.GenerateAsync(project, folder, tornerex, log, token);
    }
}

namespace VideoWorkbench;

/// <summary>
/// Recognition goes to the MiniMax speech-to-text service and rewriting to the Tornerex text
/// model, each built with its own saved key. A supplied client is used for rewriting instead.
/// </summary>
internal sealed class DubbingScript(TornerexClient? client = null) : IDubbingScript
{
    public Task<string> RecognizeAsync(string audio, CancellationToken token)
        => new MiniMaxAudioClient(AiAccountSetup.Key(AiService.MiniMax)).TranscribeAsync(audio, token);

    public Task<DubbingDraft> RewriteAsync(string prompt, CancellationToken token)
        => (client ?? new TornerexClient(AiAccountSetup.Key(AiService.Tornerex)))
            .AnalyzeAsync<DubbingDraft>(TornerexSettings.Load().TextModel, prompt, [], token);
}

namespace VideoWorkbench;

/// <summary>
/// Synthesizes one sentence of dubbing into a WAV file at output. DubbingSpeech is the real
/// provider; tests and headless runners may supply their own.
/// </summary>
internal interface IDubbingSpeech
{
    Task SpeakAsync(DubbingOptions options, string text, string output, CancellationToken token);
}

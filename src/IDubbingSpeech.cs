namespace VideoWorkbench;

/// <summary>
/// Synthesizes one sentence of dubbing into a WAV file at output. DubbingSpeech, which sends
/// official voices to MiniMax and the others to 典名, is the one the program speaks through.
/// </summary>
internal interface IDubbingSpeech
{
    Task SpeakAsync(DubbingOptions options, string text, string output, CancellationToken token);
}

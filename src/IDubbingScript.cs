namespace VideoWorkbench;

/// <summary>
/// The script side of dubbing: recognizes the original speech of an audio file, and rewrites a
/// script from a prompt into sentences.
/// </summary>
internal interface IDubbingScript
{
    Task<string> RecognizeAsync(string audio, CancellationToken token);
    Task<DubbingDraft> RewriteAsync(string prompt, CancellationToken token);
}

/// <summary>
/// A rewritten script as the text model returns it: {"sentences":[...]}.
/// </summary>
internal sealed class DubbingDraft
{
    public List<string> Sentences { get; set; } = new();
}

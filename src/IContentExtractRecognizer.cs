namespace VideoWorkbench;

/// <summary>
/// Turns the speech of one source video into timed cues; cacheFolder keeps the recognition blocks
/// of that source.
/// </summary>
internal interface IContentExtractRecognizer
{
    Task<List<CaptionCue>> RecognizeAsync(VideoInfo source, string cacheFolder, Action<string> progress, CancellationToken token);
}

namespace VideoWorkbench;

/// <summary>
/// Recognizes who speaks which line in one original audio. AccountHash identifies the paying
/// account, so a pending submission is only ever resolved against the same account.
/// </summary>
internal interface ISpeakerRecognizer
{
    string AccountHash { get; }
    Task<V4RoleVoiceState> RecognizeAsync(string audio, string originalHash, double duration, CancellationToken token);
}

namespace VideoWorkbench;

/// <summary>One imported episode with its probe, hash, poster, captions and recognition record.</summary>
internal sealed class V4ShortDramaSource
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>1-based episode order, 1 to 9999.</summary>
    public int Number { get; set; } = 1;
    public string Name { get; set; } = "";
    public VideoInfo Info { get; set; } = null!;
    /// <summary>SHA-256 of the file in upper-case hex.</summary>
    public string Hash { get; set; } = "";
    public string Poster { get; set; } = "";
    public List<CaptionCue> Cues { get; set; } = new();
    /// <summary>Complete recognised or provided dialogue, including answers too long for a caption.</summary>
    public List<V4ShortDramaDialogue> DialogueSegments { get; set; } = new();
    public string SpeechState { get; set; } = "未提交";
    public bool SpeechPending { get; set; }
    public string SpeechRaw { get; set; } = "";
    public string SpeechTraceId { get; set; } = "";
    public string SpeechFingerprint { get; set; } = "";
    /// <summary>"" or a Guid in "N" form that names the current recognition attempt.</summary>
    public string SpeechAttemptId { get; set; } = "";
    public VolcSpeechRecognitionFailure? SpeechFailure { get; set; }
    /// <summary>Status text of the last recognition step, shown beside the episode.</summary>
    public string Review { get; set; } = "";
}

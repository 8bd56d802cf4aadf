namespace VideoWorkbench;

/// <summary>
/// The user's choices for one auto-mix task. A job stores a copy and the SHA-256 of its JSON form,
/// so any later edit of a saved job is refused; every field therefore has a fixed default and
/// round-trips through JsonStore.Options unchanged.
/// </summary>
internal sealed class V4AutoMixOptions
{
    /// <summary>
    /// Only used when UseServerDefaults is off; otherwise the recipe's DefaultTargetSeconds
    /// replaces it when the job is created.
    /// </summary>
    public double TargetSeconds { get; set; } = 30;
    public bool UseServerDefaults { get; set; } = true;
    /// <summary>"source", "9:16", "16:9" or "1:1".</summary>
    public string OutputAspect { get; set; } = "source";
    /// <summary>"server" follows the recipe's AudioStrategy; otherwise "narration" or "original".</summary>
    public string AudioMode { get; set; } = "server";
    /// <summary>Null follows the recipe; otherwise "source", "cards", "timeline" or "illustrated".</summary>
    public string? VisualMode { get; set; }
    /// <summary>"fade" or "none"; null keeps the direct cuts of older tasks.</summary>
    public string? TransitionMode { get; set; }
    /// <summary>Null or "highlight" selects highlights; "random" draws a fixed-seed mix.</summary>
    public string? MixStrategy { get; set; }
    /// <summary>The user's confirmation that several files are episodes of one drama, in list order.</summary>
    public bool? EpisodesConfirmed { get; set; }
    public bool UseCloudAnalysis { get; set; }
    public bool RecognizeDialogue { get; set; }
    public V4AutoMixMusicOptions? Music { get; set; }
    public V4OriginalSoundOptions? OriginalSound { get; set; }
    public V5NarrationOptions? NarrationOptions { get; set; }
    /// <summary>Null or "volcengine".</summary>
    public string? SpeechProvider { get; set; }
    public V5AudioFinishOptions? AudioFinish { get; set; }
    public V5DeliveryOptions? Delivery { get; set; }
    public V5MixOptions? Enhancements { get; set; }
}

/// <summary>
/// The final loudness step. Normalize on calibrates the finished video to the loudness target;
/// off only measures it.
/// </summary>
internal sealed class V5AudioFinishOptions
{
    public bool Normalize { get; set; } = true;
}

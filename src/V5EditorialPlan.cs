using System.Text.Json.Serialization;

namespace VideoWorkbench;

/// <summary>
/// The applied result of the combined editorial analysis, stored in the session. InputHash and
/// RawHash tie it to the receipt it was built from; References maps "S01".. to shot ids.
/// </summary>
internal sealed class V5EditorialPlan
{
    public int Revision { get; set; } = 1;
    public V5MixOptions Options { get; set; } = new();
    public string InputHash { get; set; } = "";
    public string RawHash { get; set; } = "";
    public List<Guid> OriginalOrder { get; set; } = [];
    public List<Guid> AppliedOrder { get; set; } = [];
    public Dictionary<string, Guid> References { get; set; } = [];
    public List<V5ShotAdvice> Shots { get; set; } = [];
    public List<V5StoryIssue> Issues { get; set; } = [];
    public List<string> Titles { get; set; } = [];
    public string Description { get; set; } = "";
    public List<string> Tags { get; set; } = [];
    public List<string> Notes { get; set; } = [];
    /// <summary>Length of the opening shot kept with its original sound, 0 when none.</summary>
    public double LeadDialogueSeconds { get; set; }
    public string LeadQuote { get; set; } = "";
    /// <summary>The user's narration script of a revision; null keeps the generated one.</summary>
    public string? ManualScript { get; set; }
    /// <summary>The job file a revision came from.</summary>
    public string ParentJob { get; set; } = "";
    public V4AutoMixMusicResult? ReusedMusic { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<V5PictureSample>? PictureSamples { get; set; }
    /// <summary>Narration windows locked by a script revision; null plans them anew.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<V5NarrationScriptWindow>? TransitionNarrationWindows { get; set; }
}

using System.Text.Json;
using System.Text.Json.Serialization;

namespace VideoWorkbench;

/// <summary>
/// The mix-enhancement switches (混剪增强), each one an opt-in choice of the task. KeyDialogue,
/// Coherence, HookVariants, SafeFraming and PublishKit, and the picture items that need visual
/// advice, are answered by one combined cloud analysis; Rhythm, LocalRevision and
/// HistoryComparison run on this machine.
/// </summary>
internal sealed class V5MixOptions
{
    public bool KeyDialogue { get; set; }
    public bool Coherence { get; set; }
    public bool LocalRevision { get; set; }
    public bool HookVariants { get; set; }
    public bool Rhythm { get; set; }
    public bool SafeFraming { get; set; }
    public bool PublishKit { get; set; }
    public bool HistoryComparison { get; set; }
    /// <summary>
    /// Null keeps the earlier two-frame framing path; left out of the JSON then, so the hashes of
    /// tasks without picture options do not change.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public V5PictureOptions? Picture { get; set; }

    /// <summary>True when a switch is on whose result only the cloud analysis can give.</summary>
    [JsonIgnore]
    public bool NeedsSemantic => KeyDialogue || Coherence || HookVariants || SafeFraming || PublishKit || Picture?.NeedsVision == true;

    /// <summary>A deep copy through the stored JSON form, so editing the copy never changes a saved task.</summary>
    internal static V5MixOptions? Clone(V5MixOptions? value) => value == null ? null
        : JsonSerializer.Deserialize<V5MixOptions>(JsonSerializer.Serialize(value, JsonStore.Options), JsonStore.Options);
}

/*
 * Holds the stored state of a delivery run. It records a revision, the base and output paths with
 * their hashes, optional restored shots, a cleaned-media result, speech-recognition reply state
 * and timed caption lines. A null Restored list is left out of written JSON.
 */
using System.Text.Json.Serialization;

namespace VideoWorkbench;

internal sealed class V5DeliveryResult
{
    public int Revision { get; set; } = 1;
    public string Identity { get; set; } = "";
    public string BasePath { get; set; } = "";
    public string BaseHash { get; set; } = "";
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<V5RestoredShot>? Restored { get; set; }
    public VolcMediaKitResult? Cleaned { get; set; }
    public string AsrReplyHash { get; set; } = "";
    public bool AsrPending { get; set; }
    public List<V5CaptionLine> Captions { get; set; } = [];
    public string OutputPath { get; set; } = "";
    public VideoInfo? OutputInfo { get; set; }
    public string OutputHash { get; set; } = "";
}

/// <summary>
/// One timed caption entry, as kept in V5DeliveryResult.Captions.
/// </summary>
internal sealed class V5CaptionLine
{
    public double Start { get; set; }
    public double End { get; set; }
    public string Text { get; set; } = "";
}

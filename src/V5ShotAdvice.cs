using System.Text.Json.Serialization;

namespace VideoWorkbench;

/// <summary>
/// The model's advice for one selected shot ("S01".."S24"). Boxes are [left, top, right, bottom]
/// normalised to 0..1.
/// </summary>
internal sealed class V5ShotAdvice
{
    public string Shot { get; set; } = "";
    public string Summary { get; set; } = "";
    /// <summary>0 to 100, an editing suggestion rather than a hit probability.</summary>
    public double HookScore { get; set; }
    /// <summary>conflict, suspense or context.</summary>
    public string HookKind { get; set; } = "context";
    public string Quote { get; set; } = "";
    public double Confidence { get; set; }
    public double[]? ProtectedBox { get; set; }
    /// <summary>top or bottom.</summary>
    public string CaptionZone { get; set; } = "bottom";
    /// <summary>
    /// The converter sits on the property, not on the type: its Write serialises the value with the
    /// same options and would otherwise call itself.
    /// </summary>
    [JsonConverter(typeof(V5PictureAdviceConverter))]
    public V5PictureAdvice? Visual { get; set; }
}

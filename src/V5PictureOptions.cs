using System.Text.Json.Serialization;

namespace VideoWorkbench;

/// <summary>
/// Per-shot picture enhancement (逐镜头画面增强). Shot language, colour match, gentle motion,
/// detail insets and smart transitions act on the cloud's visual advice; the look, caption
/// emphasis and quality checks are local; CloudRestore sends weak shots to the MediaKit.
/// </summary>
internal sealed class V5PictureOptions
{
    public bool ShotLanguage { get; set; }
    public bool MatchColor { get; set; }
    public bool GentleMotion { get; set; }
    public bool DetailInset { get; set; }
    public bool CaptionEmphasis { get; set; }
    public bool QualityChecks { get; set; }
    public bool CloudRestore { get; set; }
    public bool SmartTransitions { get; set; }
    /// <summary>natural, warm, cool or cinema.</summary>
    public string Look { get; set; } = "natural";

    /// <summary>True when an item needs the three-frame samples and the model's visual advice.</summary>
    [JsonIgnore]
    public bool NeedsVision => ShotLanguage || MatchColor || GentleMotion || DetailInset || SmartTransitions;

    internal void Validate()
    {
        if (Look is not ("natural" or "warm" or "cool" or "cinema"))
            throw new IOException("画面色彩风格只能选择自然、暖色、冷色或电影感。");
    }
}

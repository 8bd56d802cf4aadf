/*
 * Holds the saved settings for the highlight task and the cached per-source analysis. Defaults are
 * a 30-second length, 6 candidates and the "base" model.
 */
namespace VideoWorkbench;

/// <summary>AI精彩候选任务的保存选项。</summary>
internal sealed class HighlightOptions
{
    public double Seconds { get; set; } = 30;

    public int Count { get; set; } = 6;

    public string Model { get; set; } = "base";

    public List<HighlightCandidate> Choices { get; set; } = [];
}

/// <summary>区间清单中的一个精彩候选。</summary>
internal sealed class HighlightCandidate
{
    public bool Selected { get; set; }

    public double Start { get; set; }

    public double End { get; set; }

    public double Score { get; set; }

    public string Summary { get; set; } = "";
}

/// <summary>同一素材的语音与候选分析结果。</summary>
internal sealed class HighlightAnalysis
{
    /// <summary>
    /// The speech cues and candidates are stored together with this value, so the analysis stays
    /// tied to one source.
    /// </summary>
    public string Fingerprint { get; set; } = "";

    public List<CaptionCue> Cues { get; set; } = [];

    public List<HighlightCandidate> Candidates { get; set; } = [];
}

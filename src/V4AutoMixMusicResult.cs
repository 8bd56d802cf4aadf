namespace VideoWorkbench;

/// <summary>
/// The prepared background music of one plan length, kept in 音乐处理.json. SourcePath/SourceHash
/// hold the obtained source (AI output, local copy or silence) once it exists; Path/Hash hold the
/// final looped or trimmed track. An empty hash means that step has not finished yet.
/// </summary>
internal sealed class V4AutoMixMusicResult
{
    public string Fingerprint { get; set; } = "";
    public string SelectionFingerprint { get; set; } = "";
    public string Source { get; set; } = "";
    public double PlanSeconds { get; set; }
    public string SourcePath { get; set; } = "";
    public string SourceHash { get; set; } = "";
    public VideoInfo? SourceInfo { get; set; }
    /// <summary>The user's own file for local music; empty for AI music and silence.</summary>
    public string OriginalPath { get; set; } = "";
    public string Provider { get; set; } = "";
    public string Method { get; set; } = "";
    public string Model { get; set; } = "";
    public string RequestId { get; set; } = "";
    public string TaskId { get; set; } = "";
    public string ProviderReceiptPath { get; set; } = "";
    public string ProviderReceiptHash { get; set; } = "";
    /// <summary>The budget reserved for AI music, not the provider's bill.</summary>
    public decimal EstimatedReservation { get; set; }
    public string FeeState { get; set; } = "";
    public int LoopCount { get; set; }
    public bool Trimmed { get; set; }
    public string Path { get; set; } = "";
    public string Hash { get; set; } = "";
    public VideoInfo Info { get; set; } = null!;
    public List<string> Warnings { get; set; } = [];
}

/// <summary>One verified AI music output with the receipt that proves which task produced it.</summary>
internal sealed class V4AutoMixAiMusicGenerated
{
    public string Path { get; set; } = "";
    public string Hash { get; set; } = "";
    public string Provider { get; set; } = "";
    public string Model { get; set; } = "";
    public string RequestId { get; set; } = "";
    public string TaskId { get; set; } = "";
    public string ReceiptPath { get; set; } = "";
    public string ReceiptHash { get; set; } = "";
    public string FeeState { get; set; } = "";
    public VideoInfo Info { get; set; } = null!;
    public decimal EstimatedReservation { get; set; }
}

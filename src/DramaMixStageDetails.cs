namespace VideoWorkbench;

/// <summary>
/// The part of a DramaMixStage kept in its own content-addressed file under 分析/&lt;stageId&gt;/.
/// </summary>
internal sealed record DramaMixStageDetails(
    DramaMixRequest Request,
    DramaMixRecommendation? Result,
    string? RawResponse);

using System.Text.Json.Serialization;

namespace VideoWorkbench;

/// <summary>
/// One paid request of an analysis: an episode part (分集分析) or a combination (剧情组合).
/// VersionNumber is 0 for an episode part or a combination of all versions, else 1 to 5.
/// Request, Result and RawResponse travel in a DramaMixStageDetails file named by DetailsFile.
/// </summary>
internal sealed class DramaMixStage
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public int VersionNumber { get; set; }
    /// <summary>
    /// State values are Chinese display strings compared as text elsewhere: 待处理, 提交中, 待核对提交,
    /// 需核对结果, 已完成.
    /// </summary>
    public string State { get; set; } = "待处理";
    public string Error { get; set; } = "";
    public int Submissions { get; set; }
    public DateTimeOffset? SubmittedAt { get; set; }
    public string DetailsFile { get; set; } = "";
    public Guid ReusedFromAnalysisId { get; set; }
    public Guid ReusedFromStageId { get; set; }
    public Guid ReusedPlanId { get; set; }
    [JsonIgnore] public DramaMixRequest Request { get; set; } = null!;
    [JsonIgnore] public DramaMixRecommendation? Result { get; set; }
    [JsonIgnore] public string RawResponse { get; set; } = "";
}

using System.Text.Json.Serialization;

namespace VideoWorkbench;

/// <summary>
/// One auto-mix task, saved as 一键任务.v4auto beside its session file 短剧混剪.v4drama. The session
/// is stored in its own file and reloaded from SessionPath, so it is not part of this record.
/// </summary>
internal sealed class V4AutoMixJob
{
    public int Version { get; set; } = 1;
    /// <summary>Equal to the session's Id.</summary>
    public Guid Id { get; set; }
    [JsonIgnore]
    public V4ShortDramaSession Session { get; set; } = null!;
    public string SessionPath { get; set; } = "";
    /// <summary>The job file sits in the session's folder under a fixed name.</summary>
    [JsonIgnore]
    public string FileName => Path.Combine(Path.GetDirectoryName(Path.GetFullPath(SessionPath))!, "一键任务.v4auto");
    /// <summary>SHA-256 of the text last read or written, for the optimistic save check.</summary>
    [JsonIgnore]
    public string PersistedHash { get; set; } = "";
    public V4AutoMixOptions Options { get; set; } = new();
    public string OptionsFingerprint { get; set; } = "";
    public V4AutoMixRecipeSnapshot RecipeSnapshot { get; set; } = new();
    public string? SourceEditStrategy { get; set; }
    public bool CandidatesPrepared { get; set; }
    public int CandidateCount { get; set; }
    public int AnalyzedCandidateCount { get; set; }
    public bool PlanPrepared { get; set; }
    public int SelectionRevisions { get; set; }
    public bool ContextExpanded { get; set; }
    public List<string> PreparationWarnings { get; set; } = [];
    public string Stage { get; set; } = "待开始";
    public string LastError { get; set; } = "";
    public V4AutoMixVisualResult? VisualRebuild { get; set; }
    public V5AudioFinishResult? AudioFinish { get; set; }
    public V5DeliveryResult? Delivery { get; set; }
    public V5PictureQualityResult? PictureQuality { get; set; }
    public V5MixExtrasResult? Extras { get; set; }
    public string CandidatePath { get; set; } = "";
    public string CandidateHash { get; set; } = "";
    public string PlanFingerprint { get; set; } = "";
    public V4AutoMixReport? Report { get; set; }
    public string ReportPath { get; set; } = "";
    public string ReportHash { get; set; } = "";
    public string ReportJsonHash { get; set; } = "";
    public string ExportPath { get; set; } = "";
    public V4AutoMixCostEstimateResult? CostEstimate { get; set; }
    public V4AutoMixCostApproval? CostApproval { get; set; }
    public V5RevisionRequest? RevisionRequest { get; set; }
}

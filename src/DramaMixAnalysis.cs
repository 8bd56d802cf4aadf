namespace VideoWorkbench;

/// <summary>
/// One analysis run of a drama mix task. FlowVersion 1 ran one combination stage for all versions;
/// FlowVersion 2 runs one combination stage per version. PlanIds holds one slot per version, and
/// Guid.Empty marks a slot with no plan yet. Stages keep their request, result and reply in their
/// own details files, so the index stays small.
/// </summary>
internal sealed class DramaMixAnalysis
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public int FlowVersion { get; set; } = 1;
    public string Fingerprint { get; set; } = "";
    /// <summary>
    /// Empty for flow 1; flow 2 keys reusable episode evidence by it.
    /// </summary>
    public string EvidenceFingerprint { get; set; } = "";
    public DramaMixOptions Options { get; set; } = new();
    public List<DramaMixEpisodeSnapshot> Episodes { get; set; } = [];
    public List<DramaMixStage> Stages { get; set; } = [];
    public List<Guid> PlanIds { get; set; } = [];
    /// <summary>
    /// 待处理 / 部分完成 / 已完成 / 待核对提交, or the state of the stage that stopped the run.
    /// </summary>
    public string State { get; set; } = "待处理";
    public string Error { get; set; } = "";
}

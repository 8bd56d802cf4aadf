using System.Text.Json.Serialization;

namespace VideoWorkbench;

/// <summary>
/// A drama mix plan is a content extract plan with the same Id plus the story evidence it was
/// built from. Content is relinked on load; the episodes, beats and links come from the
/// DramaMixPlanDetails file named by DetailsFile. The picks, output and result are read through
/// Content, so they are never stored twice.
/// </summary>
internal sealed class DramaMixPlan
{
    public Guid Id { get; set; }
    /// <summary>
    /// 剧情精剪 / 高光提取 from an analysis, or 手动选段.
    /// </summary>
    public string Purpose { get; set; } = "";
    public string Storyline { get; set; } = "";
    public Guid AnalysisId { get; set; }
    public bool RecoveredUnlinked { get; set; }
    public string DetailsFile { get; set; } = "";

    [JsonIgnore] public ContentExtractPlan Content { get; set; } = null!;
    [JsonIgnore] public List<DramaMixEpisodeSnapshot> Episodes { get; set; } = [];
    [JsonIgnore] public List<DramaMixBeat> Beats { get; set; } = [];
    [JsonIgnore] public List<DramaMixCausalLink> Links { get; set; } = [];

    [JsonIgnore] public string Name => Content.Name;
    [JsonIgnore] public List<ContentExtractPick> Picks => Content.Picks;
    [JsonIgnore] public double TargetSeconds => Content.TargetSeconds;
    [JsonIgnore] public double Seconds => Content.Seconds;
    [JsonIgnore] public ContentExtractOutput Output => Content.Output;
    [JsonIgnore] public string State => Content.State;
    [JsonIgnore] public string Error => Content.Error;
    [JsonIgnore] public string VideoState => Content.VideoState;
    [JsonIgnore] public string DraftState => Content.DraftState;
    [JsonIgnore] public string DraftError => Content.DraftError;
    [JsonIgnore] public string Video => Content.Video;
    [JsonIgnore] public string Draft => Content.Draft;
    [JsonIgnore] public string ProjectFile => Content.ProjectFile;
}

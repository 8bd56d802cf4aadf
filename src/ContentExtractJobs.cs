/*
 * Defines the records and classes that describe content-extraction recommendation jobs, their
 * per-stage requests and results, and the extraction plans built from them. Jobs and plans keep a
 * small set of JSON-serialized fields, including a DetailsFile path string. Their bulky lists and
 * objects are marked JsonIgnore. Those ignored members are regrouped field for field in the
 * matching Details records.
 */
#nullable enable
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VideoWorkbench;

internal sealed record ContentExtractRequest(
    string Stage,
    string Model,
    double TargetSeconds,
    int Count,
    string RequirementMode,
    string Requirements,
    List<ContentExtractCandidate> Candidates,
    List<ContentExtractCandidateGroup> Groups);

/// <summary>
/// GroupIds defaults to null, so a suggested plan may carry only SentenceIds.
/// </summary>
internal sealed record ContentExtractSuggestedPlan(
    string Name,
    string Reason,
    List<Guid> SentenceIds,
    List<Guid>? GroupIds = null);

internal sealed record ContentExtractRecommendation(List<ContentExtractSuggestedPlan> Plans);

internal sealed class ContentExtractStage
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string State { get; set; } = "待处理";
    public int Submissions { get; set; }
    /// <summary>
    /// SubmittedAt and Result stay null until assigned, while Error starts as an empty string.
    /// </summary>
    public DateTimeOffset? SubmittedAt { get; set; }
    public string Error { get; set; } = "";
    public ContentExtractRequest? Request { get; set; }
    public ContentExtractRecommendation? Result { get; set; }
}

internal sealed class ContentExtractRecommendationJob
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Fingerprint { get; set; } = "";
    public string State { get; set; } = "待处理";
    public string Error { get; set; } = "";
    public List<Guid> PlanIds { get; set; } = [];
    public ContentExtractOptions Options { get; set; } = new();
    public string DetailsFile { get; set; } = "";
    /// <summary>
    /// System.Text.Json skips these three lists when serializing, and they line up exactly with
    /// ContentExtractRecommendationDetails.
    /// </summary>
    [JsonIgnore] public List<ContentExtractCandidate> Candidates { get; set; } = [];
    [JsonIgnore] public List<ContentExtractSourceStamp> Sources { get; set; } = [];
    [JsonIgnore] public List<ContentExtractStage> Stages { get; set; } = [];
}

internal sealed record ContentExtractRecommendationDetails(
    List<ContentExtractCandidate> Candidates,
    List<ContentExtractSourceStamp> Sources,
    List<ContentExtractStage> Stages);

internal sealed class ContentExtractPlan
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "提炼方案";
    public string Origin { get; set; } = "手动选句";
    public string Reason { get; set; } = "";
    public double TargetSeconds { get; set; }
    public string DetailsFile { get; set; } = "";
    public int Revision { get; set; }
    /// <summary>
    /// Seconds is recomputed on every read by summing pick durations: an empty Picks list gives 0,
    /// and picks of 3.5 and 2 seconds give 5.5.
    /// </summary>
    [JsonIgnore] public double Seconds => Picks.Sum(pick => pick.Seconds);
    [JsonIgnore] public List<ContentExtractPick> Picks { get; set; } = [];
    [JsonIgnore] public ContentExtractOutput Output { get; set; } = new();
    [JsonIgnore] public VideoMixJob Result { get; set; } = new();
    /// <summary>
    /// These read-only properties delegate to Result, so assigning a new Result changes all of them
    /// at once. Result starts as a new VideoMixJob, so reading them does not hit a null Result.
    /// </summary>
    [JsonIgnore] public string State => Result.State;
    [JsonIgnore] public string Error => Result.Error;
    [JsonIgnore] public string ProjectFile => Result.ProjectFile;
    [JsonIgnore] public string Video => Result.Video;
    [JsonIgnore] public string Draft => Result.Draft;
    [JsonIgnore] public string VideoState => Result.VideoState;
    [JsonIgnore] public string DraftState => Result.DraftState;
    [JsonIgnore] public string DraftError => Result.DraftError;
    [JsonIgnore] public VideoInfo? OutputInfo => Result.OutputInfo;
    public override string ToString() => Name + " · " + State;
}

/// <summary>
/// Holds exactly the three stored JsonIgnore members of ContentExtractPlan.
/// </summary>
internal sealed record ContentExtractPlanDetails(
    List<ContentExtractPick> Picks,
    ContentExtractOutput Output,
    VideoMixJob Result);

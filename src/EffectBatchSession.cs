/*
 * Describes a batch of effect-processing jobs and stores it as one JSON file inside a folder. Each
 * job cuts a time range from a source video, applies its own style and output settings, and
 * records where its results went and what state it reached. The session holds the jobs together
 * with shared options, a fingerprint string and a list of issues. Loading checks the whole
 * structure before anything uses it.
 */
namespace VideoWorkbench;

internal sealed record EffectBatchProgress(
    Guid? JobId,
    string Stage,
    double Fraction,
    int Completed,
    int Failed,
    int Skipped,
    int Total);

internal sealed class EffectBatchJob
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public VideoInfo Source { get; set; } = null!;
    public string Batch { get; set; } = "";
    public int Segment { get; set; }
    public int Copy { get; set; }
    public double Start { get; set; }
    public double End { get; set; }
    public double Seconds { get; set; }
    public EffectBatchStyle EffectiveStyle { get; set; } = new();
    public EffectBatchOutput EffectiveOutput { get; set; } = new();
    public VideoInfo OutputInfo { get; set; } = null!;
    /// <summary>
    /// Segment and Copy are zero-based but shown one-based, so source "/v/clip.mp4" with Segment 0
    /// and Copy 1 gives "clip · 片段 1 · 版本 2".
    /// </summary>
    public string Name => Path.GetFileNameWithoutExtension(Source.Path) +
        " · 片段 " + (Segment + 1) + " · 版本 " + (Copy + 1);
    public string State { get; set; } = "待处理";
    public string Error { get; set; } = "";
    public string ProjectFile { get; set; } = "";
    public string Video { get; set; } = "";
    public string Cover { get; set; } = "";
    public string OutputHash { get; set; } = "";
    public List<VideoInfo> Dependencies { get; set; } = [];
    public List<string> Warnings { get; set; } = [];
}

internal sealed class EffectBatchSession
{
    public int Version { get; set; } = 1;
    public EffectBatchOptions Options { get; set; } = new();
    public string Batch { get; set; } = "";
    public string PreparedFingerprint { get; set; } = "";
    public List<EffectBatchJob> Jobs { get; set; } = [];
    public List<EffectBatchIssue> Issues { get; set; } = [];

    /// <summary>
    /// SaveAsync and LoadAsync must use the same file name, or a saved session is never found
    /// again.
    /// </summary>
    internal Task SaveAsync(string folder, CancellationToken token = default) =>
        JsonStore.SaveAsync(Path.Combine(folder, "效果处理.json"), this, token);

    internal static async Task<EffectBatchSession> LoadAsync(string folder)
    {
        EffectBatchSession value = await StudioStorage.ReadAsync(
            Path.Combine(folder, "效果处理.json"), () => new EffectBatchSession());
        // Rejects the whole file if any check fails: version not 1, a null list, more than 1200
        // jobs or 2000 issues, a null job or source, an empty Id, or a repeated Id.
        if (value.Version != 1 || value.Options is null || value.Jobs is null ||
            value.Jobs.Count > 1200 ||
            value.Jobs.Any(job => job is null || job.Source is null || job.Id == Guid.Empty) ||
            value.Jobs.Select(job => job.Id).Distinct().Count() != value.Jobs.Count ||
            value.Issues is null || value.Issues.Count > 2000)
            throw new IOException("效果任务记录不完整，请从任务中心恢复之前的任务。");
        // Runs after the null check on Options above, so it cannot meet a null.
        value.Options.Validate(false);
        return value;
    }
}

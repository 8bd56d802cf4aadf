/*
 * Persists a category-mix session as one small index file plus one details file per job, and
 * reloads it with strict checks. Each job's heavy data (result, picks and category snapshots) is
 * left out of the index and written separately, in a subfolder named by the job's Id. SaveAsync
 * writes every job's details before the index. A details write is skipped when the serialized text
 * hashes the same as last time. LoadAsync rebuilds those hashes, so saving straight after loading
 * rewrites no unchanged job.
 */
using System.IO;
using System.Linq;
using System.Text.Json;

namespace VideoWorkbench;

internal sealed class CategoryMixSession
{
    public int Version { get; set; } = 1;
    public CategoryMixOptions Options { get; set; } = new();
    public string Batch { get; set; } = "";
    public string PreparedFingerprint { get; set; } = "";
    public List<CategoryMixJob> Jobs { get; set; } = [];
    public List<VideoMixIdentity> Identities { get; set; } = [];
    public List<CategoryMixIssue> Issues { get; set; } = [];
    /// <summary>
    /// Maps each job Id to the hash of its last written or loaded details text. It is not
    /// serialized, so a new session starts empty and writes every job once.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    private readonly Dictionary<Guid, string> detailHashes = [];

    /// <summary>
    /// Details go first, so the index is written only after every job's file has been saved. An
    /// exception in any job stops the index write.
    /// </summary>
    internal Task SaveAsync(string folder, CancellationToken token = default) => Task.Run(async () =>
    {
        foreach (var job in Jobs) await SaveJobAsync(job, folder, token);
        await SaveIndexAsync(folder, token);
    }, token);

    internal async Task SaveJobAsync(CategoryMixJob job, string folder, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        // A mismatched Result would be saved under the wrong job's folder, and LoadAsync would
        // later reject it through its Id check.
        if (job.Result.Id != job.Id) throw new IOException("分类结果的身份记录不一致。");
        var file = Path.Combine(folder, "结果", job.Id.ToString("N"), "分类方案.json");
        var detail = new CategoryMixDetails(job.Result, job.Picks, job.Categories, job.Batch);
        var text = JsonSerializer.Serialize(detail, JsonStore.Options);
        var hash = DubbingProject.Hash(text);
        // The file is written when the recorded path differs (for example, on a save into another
        // folder), the file is gone, no hash is known, or the content changed. Otherwise the
        // existing file is kept.
        if (job.DetailsFile != file || !File.Exists(file) || !detailHashes.TryGetValue(job.Id, out var old) || old != hash)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            await JsonStore.SaveAsync(file, detail, token);
            // The hash is recorded only after the save completes, so a failed write keeps the old
            // hash or none, and the next save tries again.
            detailHashes[job.Id] = hash;
        }
        // The next SaveJobAsync compares its target path against this stored path.
        job.DetailsFile = file;
    }

    internal Task SaveIndexAsync(string folder, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        Directory.CreateDirectory(folder);
        return JsonStore.SaveAsync(Path.Combine(folder, "分类混剪.json"), this, token);
    }

    internal static Task<CategoryMixSession> LoadAsync(string folder) => Task.Run(async () =>
    {
        var session = await StudioStorage.ReadAsync(
            Path.Combine(folder, "分类混剪.json"),
            () => new CategoryMixSession());
        // Rejects the index when: the version isn't 1; a required list is null; there are more
        // than 1200 jobs; any job is null or has an empty Id; Ids repeat (three jobs with two
        // distinct Ids fail); or there are more than 4000 identities.
        if (session.Version != 1 || session.Options is null || session.Jobs is null
            || session.Jobs.Count > 1200
            || session.Jobs.Any(job => job is null || job.Id == Guid.Empty)
            || session.Jobs.Select(job => job.Id).Distinct().Count() != session.Jobs.Count
            || session.Identities is null || session.Identities.Count > 4000 || session.Issues is null)
            throw new IOException("分类混剪任务记录不完整，请从任务中心恢复。");
        session.Options.Validate(false);
        foreach (var job in session.Jobs)
        {
            // Read where SaveJobAsync writes under this folder, so a moved or copied task reads its own copy.
            var detail = await StudioStorage.ReadAsync<CategoryMixDetails>(
                Path.Combine(folder, "结果", job.Id.ToString("N"), "分类方案.json"),
                () => throw new IOException("分类结果的选取记录缺失，请找回任务文件；不会自动重新抽取或配音。"));
            // The details must belong to this job and batch. They may hold at most 2000 picks and
            // need between 1 and 20 category snapshots, so 0 or 21 categories fail.
            if (detail.Result is null || detail.Result.Id != job.Id || detail.Batch != job.Batch
                || detail.Picks is null || detail.Picks.Count > 2000
                || detail.Categories is null || detail.Categories.Count is < 1 or > 20)
                throw new IOException("分类结果记录不完整，请找回任务文件。");
            job.Result = detail.Result;
            job.Picks = detail.Picks;
            job.Categories = detail.Categories;
            // The hash is computed the same way as in SaveJobAsync, so the next save skips this
            // job unless its content or path changes.
            session.detailHashes[job.Id] = DubbingProject.Hash(JsonSerializer.Serialize(
                detail,
                JsonStore.Options));
        }
        return session;
    }, CancellationToken.None);
}

/// <summary>作る一本と、どのカテゴリから何度抽出したか。</summary>
internal sealed class CategoryMixJob
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Batch { get; set; } = "";
    public Guid InputId { get; set; }
    public int Copy { get; set; }
    public string DetailsFile { get; set; } = "";

    // 永続データは一本ずつのID範囲で結果一覧の大きさに比例させない。
    [System.Text.Json.Serialization.JsonIgnore]
    public VideoMixJob Result { get; set; } = new();
    [System.Text.Json.Serialization.JsonIgnore]
    public List<CategoryMixPick> Picks { get; set; } = [];
    [System.Text.Json.Serialization.JsonIgnore]
    public List<CategoryMixSnapshot> Categories { get; set; } = [];
    /// <summary>
    /// These read-only pass-throughs to Result are excluded from the index, so the values are
    /// stored only in the details file.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Name => Result.Name;
    [System.Text.Json.Serialization.JsonIgnore]
    public string State => Result.State;
    [System.Text.Json.Serialization.JsonIgnore]
    public string Error => Result.Error;
    [System.Text.Json.Serialization.JsonIgnore]
    public string ProjectFile => Result.ProjectFile;
    [System.Text.Json.Serialization.JsonIgnore]
    public string Video => Result.Video;
    [System.Text.Json.Serialization.JsonIgnore]
    public string VideoState => Result.VideoState;
    [System.Text.Json.Serialization.JsonIgnore]
    public string Draft => Result.Draft;
    [System.Text.Json.Serialization.JsonIgnore]
    public string DraftState => Result.DraftState;
    [System.Text.Json.Serialization.JsonIgnore]
    public string DraftError => Result.DraftError;
    [System.Text.Json.Serialization.JsonIgnore]
    public VideoInfo? OutputInfo => Result.OutputInfo;
    [System.Text.Json.Serialization.JsonIgnore]
    public string OutputHash => Result.OutputHash;
    [System.Text.Json.Serialization.JsonIgnore]
    public SmartMixNarration? Narration => Result.Narration;
    [System.Text.Json.Serialization.JsonIgnore]
    public double Seconds => Result.Seconds;
    [System.Text.Json.Serialization.JsonIgnore]
    public VideoMixSettings? EffectiveSettings => Result.EffectiveSettings;
    [System.Text.Json.Serialization.JsonIgnore]
    public List<string> Warnings => Result.Warnings;
    public override string ToString() => $"{Name} · {State}";
}

/// <summary>結果一覧で一本ずつ読み込む大きな記録。</summary>
internal sealed record CategoryMixDetails(
    VideoMixJob Result,
    List<CategoryMixPick> Picks,
    List<CategoryMixSnapshot> Categories,
    string Batch);

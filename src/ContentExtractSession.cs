/*
 * Saves and restores a content extraction task as one JSON index plus per-item detail files, each
 * named after a hash of its JSON text. Saving writes three kinds of detail file, one for each
 * source's sentences, each plan's picks, output and result, and each recommendation's candidates,
 * sources and stages. It records each file path on its item, then validates the session and writes
 * the index. Loading reads the index, reads each detail file back after checking its hash,
 * converts the older recommendation layout, and validates the whole session. Both save entry
 * points hold a lease from ContentExtractProduction while they write. The recognizer class at the
 * end hands recognition straight to SmartMixAudio.
 */
using System.Collections.Generic;
using Microsoft.Win32;
using System.IO;
using System.IO.Compression;
using System.Linq;
using WinForms = System.Windows.Forms;
using Forms = System.Windows.Forms;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace VideoWorkbench;

internal sealed class ContentExtractSession
{
    /// <summary>
    /// The 短剧混剪 workflow allows 100 sources; any other workflow allows 20. Validate and LoadAsync
    /// both use this limit.
    /// </summary>
    [JsonIgnore]
    internal int MaxSources => Workflow == "短剧混剪" ? 100 : 20;
    [JsonIgnore]
    internal int MaxSentences => Workflow == "短剧混剪" ? 10000 : 5000;
    /// <summary>
    /// Makes a deep copy by serializing and deserializing with the store's options, so members
    /// marked JsonIgnore are not carried over. A null result throws.
    /// </summary>
    internal static T Copy<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value, JsonStore.Options), JsonStore.Options) ?? throw new IOException("方案复制失败。");
    /// <summary>
    /// Runs on the thread pool under the folder lease. When an index already exists,
    /// CheckPersistedAsync is awaited before anything is written.
    /// </summary>
    internal Task SaveAsync(string folder, CancellationToken token = default) => Task.Run(async () => {
        await using var lease = ContentExtractProduction.Lease(folder);
        if (File.Exists(Path.Combine(folder, "内容提炼.json"))) await ContentExtractProduction.CheckPersistedAsync(this, folder);
        await SaveCoreAsync(folder, token);
    }, token);
    // Do not serialize over a newer full session: read the latest
    // same-identity session and commit only the saved options under the
    // production lease.
    internal Task SaveOptionsAsync(string folder, CancellationToken token = default) => Task.Run(async () => {
        await using var lease = ContentExtractProduction.Lease(folder);
        // Options are validated before any file is touched, so invalid options fail without
        // writing anything.
        Options.Validate();
        // If there is no index yet, there is nothing newer to merge into, so this session is saved
        // in full.
        if (!File.Exists(Path.Combine(folder, "内容提炼.json"))) { await SaveCoreAsync(folder, token); return; }
        var latest = await LoadAsync(folder);
        if (latest.Id != Id) throw new IOException("任务身份已变化，请重新打开任务。");
        // Clone keeps later edits to this session's options from reaching the committed copy.
        latest.Options = Options.Clone();
        // Writes the latest session's details and index. Unchanged content hashes to existing file
        // names, which WriteAsync does not rewrite.
        await latest.SaveCoreAsync(folder, token);
        // After the commit, an in-memory item takes the saved DetailsFile only if its content
        // serializes exactly like the saved one. Items whose content differs keep their current
        // path.
        foreach (var source in Sources)
        {
            var saved = latest.Sources.SingleOrDefault(item => item.Id == source.Id);
            if (saved is not null && JsonSame(source.Sentences, saved.Sentences)) source.DetailsFile = saved.DetailsFile;
        }
        foreach (var plan in Plans)
        {
            var saved = latest.Plans.SingleOrDefault(item => item.Id == plan.Id);
            if (saved is not null && JsonSame(new ContentExtractPlanDetails(plan.Picks, plan.Output, plan.Result), new ContentExtractPlanDetails(saved.Picks, saved.Output, saved.Result))) plan.DetailsFile = saved.DetailsFile;
        }
        foreach (var job in Recommendations)
        {
            var saved = latest.Recommendations.SingleOrDefault(item => item.Id == job.Id);
            if (saved is not null && JsonSame(new ContentExtractRecommendationDetails(job.Candidates, job.Sources, job.Stages), new ContentExtractRecommendationDetails(saved.Candidates, saved.Sources, saved.Stages))) job.DetailsFile = saved.DetailsFile;
        }
    }, token);
    /// <summary>
    /// Detail files are written before the index. If a write fails part way, the old index still
    /// points at the old files, which stay on disk because changed content goes to a new file name.
    /// </summary>
    internal async Task SaveCoreAsync(string folder, CancellationToken token = default)
    {
        foreach (var source in Sources) source.DetailsFile = await WriteAsync(folder, "来源", source.Id, source.Sentences, token);
        foreach (var plan in Plans) plan.DetailsFile = await WriteAsync(folder, "方案", plan.Id, new ContentExtractPlanDetails(plan.Picks, plan.Output, plan.Result), token);
        foreach (var job in Recommendations) job.DetailsFile = await WriteAsync(folder, "推荐", job.Id, new ContentExtractRecommendationDetails(job.Candidates, job.Sources, job.Stages), token);
        await SaveIndexAsync(folder, token);
    }
    /// <summary>
    /// The whole session is validated first. The index must then serialize to at most 18,000,000
    /// UTF-8 bytes.
    /// </summary>
    internal Task SaveIndexAsync(string folder, CancellationToken token = default)
        { Validate(); if (Encoding.UTF8.GetByteCount(JsonSerializer.Serialize(this, JsonStore.Options)) > 18_000_000) throw new IOException("本任务历史记录过多，请另建任务；已有记录保留，本次尚未提交新的分析。"); Directory.CreateDirectory(folder); return JsonStore.SaveAsync(Path.Combine(folder, "内容提炼.json"), this, token); }
    /// <summary>
    /// Writes the value to folder/kind/id(32 hex digits)/first 24 characters of the hash of its
    /// JSON.json, under the full folder path, and returns that path. Identical content gives the
    /// same path and is not written again. Loading recomputes this hash over the file text, so it
    /// depends on JsonStore.SaveAsync writing the same text as raw.
    /// </summary>
    private static async Task<string> WriteAsync<T>(string folder, string kind, Guid id, T value, CancellationToken token)
    {
        var raw = JsonSerializer.Serialize(value, JsonStore.Options);
        if (Encoding.UTF8.GetByteCount(raw) > 18_000_000) throw new IOException("保存的句子或方案信息过多，请分段建立任务；已有记录保留，不会截掉内容。");
        var file = Path.Combine(Path.GetFullPath(folder), kind, id.ToString("N"), DubbingProject.Hash(raw)[..24] + ".json");
        if (!File.Exists(file)) { Directory.CreateDirectory(Path.GetDirectoryName(file)!); await JsonStore.SaveAsync(file, value, token); }
        return file;
    }
    /// <summary>
    /// A single combined check covers the version, workflow, counts, nulls and unique ids. Sentence
    /// ids must be unique across all sources: for example, two sources of 3 sentences each need 6
    /// distinct ids.
    /// </summary>
    internal void Validate()
    {
        if (Version != 1 || Workflow is not "内容提炼" and not "短剧混剪" || Id == Guid.Empty || Options is null || Sources is null || Sources.Count > MaxSources || Sources.Any(source => source is null || source.Sentences is null) || Sources.Select(source => source.Id).Distinct().Count() != Sources.Count || Sources.Sum(source => source.Sentences.Count) > MaxSentences || Sources.SelectMany(source => source.Sentences).Select(sentence => sentence.Id).Distinct().Count() != Sources.Sum(source => source.Sentences.Count) || Plans is null || Plans.Count > 100 || Plans.Any(plan => plan is null) || Plans.Select(plan => plan.Id).Distinct().Count() != Plans.Count || Recommendations is null || Recommendations.Count > 100 || Recommendations.Any(job => job is null || job.Stages is null || job.Stages.Count > 40 || job.Candidates is null || job.Candidates.Count > 5000))
            throw new IOException($"{Workflow}记录不完整；每任务最多{MaxSources}份视频、{MaxSentences}句、100个方案和100次推荐，请分组建立任务。");
        Options.Validate();
        foreach (var source in Sources) source.Validate();
        foreach (var plan in Plans)
        {
            if (plan.Id == Guid.Empty || string.IsNullOrWhiteSpace(plan.Name)
                || plan.Name.Length > 100 || plan.Reason is null || plan.Reason.Length > 2000
                || plan.Origin is null || plan.Origin.Length > 80 || plan.Picks is null
                || plan.Picks.Count is < 1 or > 1500
                || plan.Picks.Any(pick => pick is null) || plan.Picks.Select(pick => pick.SentenceId).Distinct().Count() != plan.Picks.Count
                || !double.IsFinite(plan.Seconds) || plan.Seconds > 7200
                || plan.Result is null || plan.Result.Id != plan.Id || plan.Result.Narration is not null
                || plan.Output is null || plan.Revision < 0) throw new IOException("剪辑方案记录不完整；每方案最多1500句、2小时，不能重复选同一句。");
            plan.Output.Validate();
            // at is the running total of the earlier picks' Seconds. Each pick's At must match it
            // within 0.000001. For picks lasting 2.5 s and 3 s, the first At is 0, the second is
            // 2.5 and a third would be 5.5.
            double at = 0;
            foreach (var pick in plan.Picks)
            {
                if (pick.Source?.Kind != MediaKind.Video || pick.Sha256?.Length != 64 || pick.SentenceId == Guid.Empty || pick.SourceId == Guid.Empty
                    || !double.IsFinite(pick.At) || Math.Abs(pick.At - at) > .000001)
                    throw new IOException("方案来源或句子顺序记录不完整，请恢复原任务。");
                // Rebuilds a sentence from the pick's fields so that the sentence rules are
                // checked against the pick's own source.
                new ContentExtractSentence { Id = pick.SentenceId, SourceId = pick.SourceId, Start = pick.Start, End = pick.End, OriginalText = pick.OriginalText, EditedText = pick.Text, Words = pick.Words, TimingSource = pick.TimingSource, }.Validate(pick.Source);
                at += pick.Seconds;
            }
        }
        foreach (var job in Recommendations)
        {
            // PlanIds may contain Guid.Empty. Any other id must name a plan in this session.
            if (job.Id == Guid.Empty || job.Fingerprint?.Length != 64 || job.Options is null || job.Sources is null
                || job.Sources.Count is < 1 or > 20
                || job.Sources.Any(source => source.Id == Guid.Empty || source.Info is null || source.Sha256.Length != 64)
                || job.Candidates is null || job.Candidates.Count is < 1 or > 5000 || job.Stages is null || job.Stages.Count is < 1 or > 40
                || job.PlanIds is null || job.PlanIds.Count > 5 || job.PlanIds.Any(id => id != Guid.Empty && Plans.All(plan => plan.Id != id)))
                throw new IOException("分析来源或提交记录不完整，请恢复原任务；不会自动重新提交。");
            job.Options.Validate();
            foreach (var stage in job.Stages)
            {
                // A stage must be in one of the five listed states and have at most 100
                // submissions. It needs a non-null Error of at most 2000 characters, and a Result
                // once it is 已完成.
                if (stage is null || stage.Id == Guid.Empty || stage.State is not ("待处理" or "提交中" or "待核对提交" or "需核对结果" or "已完成") || stage.Submissions is < 0 or > 100 || (stage.State == "已完成" && stage.Result is null) || stage.Error is null || stage.Error.Length > 2000)
                    throw new IOException("已提交分析的记录缺失，请找回原任务；不会自动重复分析。");
                ContentExtractProduction.ValidateRequest(stage.Request);
            }
        }
    }
    /// <summary>
    /// Checks the index shape and counts before reading any detail file, which limits how many
    /// files a bad index can cause to be read.
    /// </summary>
    internal static Task<ContentExtractSession> LoadAsync(string folder) => Task.Run(async () =>
    {
        var session = await StudioStorage.ReadAsync(Path.Combine(folder, "内容提炼.json"), () => new ContentExtractSession());
        if (session.Workflow is not ("内容提炼" or "短剧混剪") || session.Sources is null || session.Sources.Count > session.MaxSources
            || session.Plans is null || session.Plans.Count > 100
            || session.Recommendations is null || session.Recommendations.Count > 100)
            throw new IOException("原句任务索引不完整。");
        foreach (var source in session.Sources)
            source.Sentences = await ReadDetailAsync<List<ContentExtractSentence>>(folder, source.DetailsFile);
        foreach (var plan in session.Plans)
        {
            var details = await ReadDetailAsync<ContentExtractPlanDetails>(folder, plan.DetailsFile);
            plan.Picks = details.Picks;
            plan.Output = details.Output;
            plan.Result = details.Result;
        }
        // The root index is parsed at most once, and only if some recommendation uses the older
        // array layout.
        JsonElement? legacyIndex = null;
        foreach (var job in session.Recommendations)
        {
            var details = await ReadDetailAsync<JsonElement>(folder, job.DetailsFile);
            if (details.ValueKind == JsonValueKind.Array)
            {
                // Older files kept only the stages in the detail file; the
                // candidates and sources come from the root session, which is
                // read once for all such recommendations.
                var index = legacyIndex ??= JsonSerializer.Deserialize<JsonElement>(await File.ReadAllTextAsync(Path.Combine(folder, "内容提炼.json")), JsonStore.Options);
                // Single throws unless the root index holds exactly one recommendation with this
                // Id.
                var oldJob = index.GetProperty("Recommendations").EnumerateArray().Single(item => item.GetProperty("Id").GetGuid() == job.Id);
                job.Candidates = JsonSerializer.Deserialize<List<ContentExtractCandidate>>(oldJob.GetProperty("Candidates"), JsonStore.Options) ?? throw new IOException("旧推荐的句子资料缺失，请找回原任务；不会重新分析。");
                job.Sources = JsonSerializer.Deserialize<List<ContentExtractSourceStamp>>(oldJob.GetProperty("Sources"), JsonStore.Options) ?? throw new IOException("旧推荐的来源记录缺失，请找回原任务；不会重新分析。");
                job.Stages = JsonSerializer.Deserialize<List<ContentExtractStage>>(details, JsonStore.Options) ?? throw new IOException("旧分析记录不完整，请找回原任务。");
            }
            else
            {
                var full = JsonSerializer.Deserialize<ContentExtractRecommendationDetails>(details, JsonStore.Options) ?? throw new IOException("推荐的句子或提交资料缺失，请找回原任务；不会重新分析。");
                job.Candidates = full.Candidates;
                job.Sources = full.Sources;
                job.Stages = full.Stages;
            }
        }
        // Validation runs only after every detail has been merged into the session, because most
        // rules look at detail content.
        session.Validate();
        return session;
    });
    private static async Task<T> ReadDetailAsync<T>(string folder, string file)
    {
        // The trailing separator stops a sibling folder with the same prefix, such as task2 next
        // to task, from counting as inside the root.
        var root = Path.GetFullPath(folder) + Path.DirectorySeparatorChar;
        // A moved or copied task keeps its old absolute paths; those are looked up by their
        // kind/id/name tail under the current folder.
        if (!string.IsNullOrEmpty(file) && !Path.GetFullPath(file).StartsWith(root, StringComparison.OrdinalIgnoreCase))
            file = Path.Combine(root, Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(file))) ?? "", Path.GetFileName(Path.GetDirectoryName(file)) ?? "", Path.GetFileName(file));
        // After any remapping, the path must still be non-empty and lie under the root folder.
        if (string.IsNullOrEmpty(file) || !Path.GetFullPath(file).StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new IOException("任务详情路径不完整，请找回原任务记录。");
        if (!File.Exists(file)) throw new IOException("内容提炼的原句、方案或提交记录缺失，请找回完整任务；不会自动重新分析。");
        // The 20,000,000-byte limit is checked on the file length before the text is read.
        if (new FileInfo(file).Length > 20_000_000) throw new IOException("任务详情文件过大，请分段建立任务。");
        var raw = await File.ReadAllTextAsync(file);
        // The file name must equal the first 24 characters of the hash of the text read, so any
        // edit to the file, or swapping in another file, is rejected.
        if (Path.GetFileNameWithoutExtension(file) != DubbingProject.Hash(raw)[..24]) throw new IOException("任务详情内容已损坏或变化，请找回原任务记录；不会自动重新分析。");
        return JsonSerializer.Deserialize<T>(raw, JsonStore.Options) ?? throw new IOException("任务详情内容不完整，请找回完整任务。");
    }
    /// <summary>
    /// Validate accepts only version 1.
    /// </summary>
    public int Version { get; set; } = 1;
    public string Workflow { get; set; } = "内容提炼";
    public Guid Id { get; set; } = Guid.NewGuid();
    public ContentExtractOptions Options { get; set; } = new ContentExtractOptions();
    public List<ContentExtractSource> Sources { get; set; } = new List<ContentExtractSource>();
    public List<ContentExtractPlan> Plans { get; set; } = new List<ContentExtractPlan>();
    public List<ContentExtractRecommendationJob> Recommendations { get; set; } = new List<ContentExtractRecommendationJob>();
    /// <summary>
    /// Compares items by their serialized text with the store's options, so the result depends on
    /// that serialization, including property order.
    /// </summary>
    internal static bool JsonSame<T>(T current, T saved) => JsonSerializer.Serialize(current, JsonStore.Options) == JsonSerializer.Serialize(saved, JsonStore.Options);
}
/// <summary>
/// Hands recognition to SmartMixAudio.RecognizeAsync with the same arguments and returns its task.
/// </summary>
internal sealed class SmartMixContentExtractRecognizer : IContentExtractRecognizer
{
    public Task<List<CaptionCue>> RecognizeAsync(VideoInfo source, string cacheFolder, Action<string> progress, CancellationToken token) => SmartMixAudio.RecognizeAsync(source, cacheFolder, progress, token);
}

/*
 * Saves a drama-mix task as one JSON index plus detail files named by content hash, and loads it
 * back with integrity checks. Saving first writes the linked content-extract session to its own
 * subfolder. It then writes each analysis stage's request, result and raw reply, and each plan's
 * episodes, beats and links, to their own files and records those paths on the objects. Last, it
 * validates and writes the index. Loading reverses this: it reads the index and the content
 * session, relinks episodes and plans by Id, hash-checks every detail file, reconciles and
 * validates. DramaMixResponse caps raw service replies in size and masks sensitive-looking values
 * before they are stored.
 */
#nullable enable

using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VideoWorkbench;

/// <summary>
/// The serialized index of a task. The heavy parts of stages and plans live in detail files, and
/// the content session lives in its own folder.
/// </summary>
internal sealed class DramaMixSession
{
    public int Version { get; set; } = 1;
    public Guid Id { get; set; } = Guid.NewGuid();
    public string ContentId { get; set; } = "";
    public DramaMixOptions Options { get; set; } = new();
    public List<DramaMixEpisode> Episodes { get; set; } = [];
    /// <summary>
    /// Validate accepts only an empty string or exactly 64 characters here.
    /// </summary>
    public string ConfirmedOrderHash { get; set; } = "";
    public List<DramaMixAnalysis> Analyses { get; set; } = [];
    /// <summary>
    /// Guid.Empty means no active analysis; any other value must match an entry in Analyses.
    /// </summary>
    public Guid ActiveAnalysisId { get; set; }
    public List<DramaMixPlan> Plans { get; set; } = [];
    public List<DramaMixIssue> Issues { get; set; } = [];
    /// <summary>
    /// These are ids of Content sources excluded from the task; Validate requires Episodes to cover
    /// exactly the sources not listed here.
    /// </summary>
    public List<Guid> RemovedEpisodeIds { get; set; } = [];
    public List<Guid> RemovedPlanIds { get; set; } = [];

    /// <summary>
    /// Excluded from the index because SaveCoreAsync writes it under ContentFolder and LoadAsync
    /// reloads it from there; the index keeps only ContentId.
    /// </summary>
    [JsonIgnore]
    public ContentExtractSession Content { get; set; } = new() { Workflow = "短剧混剪" };

    /// <summary>
    /// The full path is resolved against the current directory at call time, so relative and
    /// absolute task folders lead to the same place.
    /// </summary>
    internal static string ContentFolder(string folder) => Path.Combine(Path.GetFullPath(folder), "原句工程");

    /// <summary>
    /// The lease is held until SaveCoreAsync finishes, because await using disposes it at the end
    /// of the lambda; if CheckPersistedAsync throws, nothing is written.
    /// </summary>
    internal Task SaveAsync(string folder, CancellationToken token = default) => Task.Run(async () =>
    {
        await using var lease = DramaMixProduction.Lease(folder);
        await DramaMixProduction.CheckPersistedAsync(this, folder);
        await SaveCoreAsync(folder, token);
    }, token);

    /// <summary>
    /// Once an index exists, only the options change: the stored task is loaded, its Options
    /// replaced with a copy, and just the index rewritten. In-memory stages and plans are neither
    /// saved nor merged.
    /// </summary>
    internal Task SaveOptionsAsync(string folder, CancellationToken token = default) => Task.Run(async () =>
    {
        await using var lease = DramaMixProduction.Lease(folder);
        Options.Validate();
        if (!File.Exists(Path.Combine(folder, "短剧混剪.json")))
        {
            await DramaMixProduction.CheckPersistedAsync(this, folder);
            await SaveCoreAsync(folder, token);
            return;
        }
        var current = await LoadAsync(folder);
        // A task with a different Id in this folder is refused rather than overwritten.
        if (current.Id != Id) throw new IOException("短剧任务身份已变化，请重新打开任务。");
        current.Options = Options.Clone();
        await current.SaveIndexAsync(folder, token);
    }, token);

    /// <summary>
    /// Step order matters. The content is saved first so ContentId matches Content.Id when
    /// SaveIndexAsync validates, and detail files are written before the index so its paths point
    /// at existing files. No lease is taken here; the callers hold one.
    /// </summary>
    internal async Task SaveCoreAsync(string folder, CancellationToken token = default)
    {
        await Content.SaveAsync(ContentFolder(folder), token);
        ContentId = Content.Id.ToString("N");
        foreach (var analysis in Analyses)
        {
            foreach (var stage in analysis.Stages)
            {
                // The reply is replaced in memory by its masked form, so the detail file and its
                // hash name both reflect masked text; Safe throws when the reply exceeds
                // MaximumBytes.
                if (stage.RawResponse.Length > 0) stage.RawResponse = DramaMixResponse.Safe(stage.RawResponse);
                stage.DetailsFile = await WriteAsync(folder, "分析", stage.Id, new DramaMixStageDetails(stage.Request, stage.Result, stage.RawResponse), token);
            }
        }
        foreach (var plan in Plans) plan.DetailsFile = await WriteAsync(folder, "方案", plan.Id, new DramaMixPlanDetails(plan.Episodes, plan.Beats, plan.Links), token);
        await SaveIndexAsync(folder, token);
    }

    internal Task SaveIndexAsync(string folder, CancellationToken token = default)
    {
        Validate();
        // This serialization only measures the 18,000,000-byte limit before anything is written;
        // JsonStore.SaveAsync serializes again.
        var text = JsonSerializer.Serialize(this, JsonStore.Options);
        if (System.Text.Encoding.UTF8.GetByteCount(text) > 18_000_000)
            throw new IOException("短剧任务历史记录过多，请另建任务；已完成内容保留，不会重复分析。");
        Directory.CreateDirectory(folder);
        return JsonStore.SaveAsync(Path.Combine(folder, "短剧混剪.json"), this, token);
    }

    /// <summary>
    /// The path is folder/kind/id in "N" format/first 24 hash characters.json. Identical content
    /// yields the same name, so an unchanged stage or plan reuses its existing file, and ReadAsync
    /// later checks this prefix against the file text.
    /// </summary>
    private static async Task<string> WriteAsync<T>(string folder, string kind, Guid id, T value, CancellationToken token)
    {
        var json = JsonSerializer.Serialize(value, JsonStore.Options);
        if (System.Text.Encoding.UTF8.GetByteCount(json) > 18_000_000)
            throw new IOException("这份剧情资料过大，请分组处理；不会截掉已保存的剧情依据。");
        var file = Path.Combine(Path.GetFullPath(folder), kind, id.ToString("N"), DubbingProject.Hash(json)[..24] + ".json");
        if (!File.Exists(file))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            await JsonStore.SaveAsync(file, value, token);
        }
        return file;
    }

    /// <summary>
    /// Throws IOException at the first broken rule, checking counts, unique ids and
    /// cross-references among the index, Content, plans and analyses.
    /// </summary>
    internal void Validate()
    {
        // ContentId may be empty before the first save, but otherwise it must equal Content.Id in
        // "N" format; each episode must match a Content source by Id.
        if (Version != 1 || Id == Guid.Empty || Content == null || Content.Workflow != "短剧混剪" || (ContentId.Length > 0 && ContentId != Content.Id.ToString("N")) ||
            RemovedEpisodeIds == null || RemovedEpisodeIds.Count > 1000 || RemovedPlanIds == null || RemovedPlanIds.Count > 1000 ||
            Episodes == null || Episodes.Count > 100 || Episodes.Any(episode => episode == null || episode.Id == Guid.Empty || episode.Number is < 1 or > 9999 ||
                string.IsNullOrWhiteSpace(episode.Name) || episode.Name.Length > 100 || !Content.Sources.Any(source => source.Id == episode.Id))) throw new IOException("短剧任务记录不完整；每任务最多100集、10000条分段和100套方案，超限请分组，不会漏掉已导入剧集。");
        // For example, with 5 Content sources and 2 of them in RemovedEpisodeIds, Episodes must
        // hold exactly 3 distinct ids.
        if (Episodes.Select(episode => episode.Id).Distinct().Count() != Episodes.Count ||
            Episodes.Count != Content.Sources.Count(source => !RemovedEpisodeIds.Contains(source.Id)) ||
            Options == null || Analyses == null || Analyses.Count > 100 || Plans == null || Plans.Count > 100 || Plans.Select(plan => plan.Id).Distinct().Count() != Plans.Count ||
            Issues == null || Issues.Count > 1000 || ConfirmedOrderHash == null || ConfirmedOrderHash.Length is not (0 or 64))
            throw new IOException("短剧任务记录不完整；每任务最多100集、10000条分段和100套方案，超限请分组，不会漏掉已导入剧集。");
        Content.Validate();
        Options.Validate();
        foreach (var plan in Plans)
        {
            // Each plan must share its Id with its Content entry, and that entry must be found in
            // Content.Plans.
            if (plan.Id == Guid.Empty || plan.Content == null || plan.Content.Id != plan.Id || !Content.Plans.Contains(plan.Content) ||
                plan.Episodes == null || plan.Episodes.Count is < 1 or > 100 || plan.Beats == null || plan.Beats.Count > 600 ||
                plan.Links == null || plan.Links.Count > 100 || plan.Storyline == null || plan.Storyline.Length > 2000 ||
                plan.Purpose is not ("剧情精剪" or "高光提取" or "手动选段"))
                throw new IOException("短剧方案的来源与剧情依据不完整，请找回原任务；不会自动重新分析。");
        }
        foreach (var analysis in Analyses)
        {
            // Flow version 1 allows an empty evidence fingerprint. Version 2 needs a 64-character
            // one and exactly Options.Versions plan ids, and a nonempty plan id must exist in
            // Plans.
            if (analysis.Id == Guid.Empty || analysis.FlowVersion is not (1 or 2) || analysis.Fingerprint.Length != 64 ||
                analysis.EvidenceFingerprint == null || analysis.EvidenceFingerprint.Length is not (0 or 64) ||
                analysis.FlowVersion == 2 && analysis.EvidenceFingerprint.Length != 64 || analysis.Options == null ||
                analysis.Episodes.Count is < 1 or > 100 || analysis.Stages.Count is < 1 or > 105 || analysis.PlanIds.Count > 5 ||
                analysis.FlowVersion == 2 && analysis.PlanIds.Count != analysis.Options.Versions ||
                analysis.PlanIds.Any(id => id != Guid.Empty && Plans.All(plan => plan.Id != id)))
                throw new IOException("短剧分析的提交记录不完整，请恢复原任务；不会自动重提。");
            analysis.Options.Validate();
            foreach (var stage in analysis.Stages)
            {
                // A completed stage needs a Result unless it reuses a plan; a reused plan must
                // exist and VersionNumber must be at least 1.
                if (stage.Id == Guid.Empty || stage.VersionNumber is < 0 or > 5 ||
                    stage.State is not ("待处理" or "提交中" or "待核对提交" or "需核对结果" or "已完成") ||
                    stage.Submissions is < 0 or > 100 ||
                    stage.State == "已完成" && stage.Result == null && stage.ReusedPlanId == Guid.Empty ||
                    stage.ReusedPlanId != Guid.Empty && (Plans.All(plan => plan.Id != stage.ReusedPlanId) || stage.VersionNumber < 1) ||
                    stage.RawResponse == null || System.Text.Encoding.UTF8.GetByteCount(stage.RawResponse) > DramaMixResponse.MaximumBytes)
                    throw new IOException("已提交剧情分析的结果记录缺失或答复过大，不会默认重新提交。");
                DramaMixProduction.ValidateRequest(stage.Request);
            }
        }
        if (ActiveAnalysisId != Guid.Empty && Analyses.All(analysis => analysis.Id != ActiveAnalysisId))
            throw new IOException("当前分析记录缺失，请找回完整任务；历史提交不会自动重提。");
    }

    /// <summary>
    /// With no index, a fresh session is returned unless a content project already sits in the
    /// folder, in which case loading fails instead of handing back an empty task over existing
    /// data.
    /// </summary>
    internal static Task<DramaMixSession> LoadAsync(string folder) => Task.Run(async () =>
    {
        var file = Path.Combine(folder, "短剧混剪.json");
        var session = await StudioStorage.ReadAsync(file, () => new DramaMixSession());
        if (!File.Exists(file))
        {
            if (File.Exists(Path.Combine(ContentFolder(folder), "内容提炼.json")))
                throw new IOException("短剧任务的主记录缺失，原句工程仍保留。请找回完整任务记录，避免覆盖已有剧集、分析和成片；不会自动重新分析。");
            return session;
        }
        session.Content = await ContentExtractSession.LoadAsync(ContentFolder(folder));
        // These counts are checked before relinking, ahead of the full Validate at the end.
        if (session.Episodes == null || session.Episodes.Count > 100 || session.Plans == null || session.Plans.Count > 100 || session.Analyses == null || session.Analyses.Count > 100) throw new IOException("短剧任务索引不完整，请找回原任务。");
        // SingleOrDefault throws InvalidOperationException if two sources share an Id, so
        // duplicates fail here too.
        foreach (var episode in session.Episodes) episode.Source = session.Content.Sources.SingleOrDefault(source => source.Id == episode.Id) ?? throw new IOException("剧集来源记录缺失，请找回原任务。");
        foreach (var plan in session.Plans)
        {
            plan.Content = session.Content.Plans.SingleOrDefault(item => item.Id == plan.Id) ?? throw new IOException("短剧工程的原句记录缺失，请找回原任务。");
            var details = await ReadAsync<DramaMixPlanDetails>(folder, plan.DetailsFile);
            plan.Episodes = details.Episodes; plan.Beats = details.Beats; plan.Links = details.Links;
        }
        foreach (var analysis in session.Analyses) foreach (var stage in analysis.Stages)
        {
            var details = await ReadAsync<DramaMixStageDetails>(folder, stage.DetailsFile);
            // A missing raw reply becomes "", which keeps Validate's null check from failing.
            stage.Request = details.Request; stage.Result = details.Result; stage.RawResponse = details.RawResponse ?? "";
        }
        // Reconcile runs before Validate, so Validate judges the reconciled state.
        DramaMixProduction.Reconcile(session);
        session.Validate();
        return session;
    });

    private static async Task<T> ReadAsync<T>(string folder, string file)
    {
        // The file must lie strictly inside the task folder. The separator is appended so that a
        // sibling folder whose name merely begins with the same prefix does not pass, and the
        // comparison ignores case to match Windows paths.
        // A moved or copied task keeps its old absolute paths; those are looked up by their
        // kind/id/name tail under the current folder.
        if (!string.IsNullOrEmpty(file) && !Path.GetFullPath(file).StartsWith(Path.GetFullPath(folder) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            file = Path.Combine(Path.GetFullPath(folder), Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(file))) ?? "", Path.GetFileName(Path.GetDirectoryName(file)) ?? "", Path.GetFileName(file));
        // The rebuilt path is checked again. For example, D:\old\task\分析\<id>\<name>.json read
        // from E:\new\task becomes E:\new\task\分析\<id>\<name>.json.
        if (string.IsNullOrEmpty(file) || !Path.GetFullPath(file).StartsWith(Path.GetFullPath(folder) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !File.Exists(file))
            throw new IOException("剧情依据或提交记录缺失，请找回完整任务；不会自动重新分析。");
        // The length is checked before the text is read, so oversized files are never loaded into
        // memory.
        if (new FileInfo(file).Length > 20_000_000L) throw new IOException("剧情保存记录过大，请分组处理。");
        var text = await File.ReadAllTextAsync(file);
        // The file name must equal the first 24 hash characters of the text, so a file edited
        // after saving is rejected.
        if (Path.GetFileNameWithoutExtension(file) != DubbingProject.Hash(text)[..24]) throw new IOException("剧情依据文件内容已变化，请找回原记录；不会重新提交分析。");
        return JsonSerializer.Deserialize<T>(text, JsonStore.Options) ?? throw new IOException("剧情依据内容不完整。");
    }
}

internal static class DramaMixResponse
{
    /// <summary>
    /// A limit in UTF-8 bytes, applied to Safe's input and output and to every stored RawResponse
    /// in Validate.
    /// </summary>
    internal const int MaximumBytes = 2_000_000;
    internal static void CheckSize(string? response)
    {
        if (response == null || System.Text.Encoding.UTF8.GetByteCount(response) > MaximumBytes)
            throw new IOException("收到的剧情答复过大，不能完整保存，请核对服务结果；不会截断答复或自动重新提交。");
    }

    /// <summary>
    /// Three regex passes, each with a two-second timeout; a timeout raises
    /// RegexMatchTimeoutException, which Safe does not catch. For example, api_key="abc123xyz"
    /// becomes api_key="[已隐藏]" because group 1 keeps the name, separator and opening quote.
    /// </summary>
    private static string HideSecrets(string text)
    {
        text = System.Text.RegularExpressions.Regex.Replace(text, @"(?i)\bsk[-_][A-Za-z0-9_-]{12,}\b", "[已隐藏]", System.Text.RegularExpressions.RegexOptions.CultureInvariant, TimeSpan.FromSeconds(2));
        text = System.Text.RegularExpressions.Regex.Replace(text, @"(?i)\bBearer\s+[A-Za-z0-9._~+/=-]{6,}", "认证信息已隐藏", System.Text.RegularExpressions.RegexOptions.CultureInvariant, TimeSpan.FromSeconds(2));
        return System.Text.RegularExpressions.Regex.Replace(text, @"(?i)(\b(?:api[_-]?key|access[_-]?token|refresh[_-]?token|authorization|password|secret)[""']?\s*[:=]\s*[""']?)[A-Za-z0-9._~+/=-]{6,}",
            "$1[已隐藏]", System.Text.RegularExpressions.RegexOptions.CultureInvariant, TimeSpan.FromSeconds(2));
    }

    private static bool PrivateField(string name)
    {
        // Underscores and hyphens are removed and case is lowered, so "X-Api-Key" becomes
        // "xapikey" and matches the apikey suffix test.
        var key = name.Replace("_", "", StringComparison.Ordinal).Replace("-", "", StringComparison.Ordinal).ToLowerInvariant();
        return key is "authorization" or "apikey" or "secret" or "cookie" or "accesskey" or "setcookie"
                   or "accesstoken" or "refreshtoken" or "password" or "headers" or "requestheaders"
               || key.EndsWith("apikey", StringComparison.Ordinal)
               || key.EndsWith("accesstoken", StringComparison.Ordinal);
    }

    /// <summary>
    /// JSON replies are rewritten field by field with masking; text that does not parse falls back
    /// to regex masking of the whole string.
    /// </summary>
    internal static string Safe(string response)
    {
        CheckSize(response);
        try
        {
            using var document = JsonDocument.Parse(response);
            using var stream = new MemoryStream();
            using var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
            Write(document.RootElement, writer);
            writer.Flush();
            var text = System.Text.Encoding.UTF8.GetString(stream.ToArray());
            // The output is checked again because rewriting and masking can change its length;
            // this IOException is not caught below.
            CheckSize(text);
            return text;
        }
        catch (JsonException)
        {
            // Only parse failures fall back; size errors from CheckSize propagate.
            return HideSecrets(response);
        }
    }

    /// <summary>
    /// Copies the element recursively, keeping property order and any duplicate names.
    /// </summary>
    private static void Write(JsonElement value, Utf8JsonWriter writer)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.Object:
                writer.WriteStartObject();
                foreach (var property in value.EnumerateObject())
                {
                    writer.WritePropertyName(property.Name);
                    // A private field's whole value is replaced by a string, even when it is an
                    // object or array.
                    if (PrivateField(property.Name)) writer.WriteStringValue("[已隐藏]");
                    else Write(property.Value, writer);
                }
                writer.WriteEndObject();
                break;
            case JsonValueKind.Array:
                writer.WriteStartArray();
                foreach (var item in value.EnumerateArray()) Write(item, writer);
                writer.WriteEndArray();
                break;
            case JsonValueKind.String:
                writer.WriteStringValue(HideSecrets(value.GetString() ?? ""));
                break;
            default:
                // Numbers, booleans and null are copied unchanged.
                value.WriteTo(writer);
                break;
        }
    }
}

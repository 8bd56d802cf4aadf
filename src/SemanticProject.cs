using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VideoWorkbench;

/// <summary>
/// A semantic re-narration task as saved in 语义改编任务.json: the original project and text, the
/// voice, the plan with its audit, the voiced sentences and the result.
/// </summary>
internal sealed class SemanticProject
{
    public int Version { get; set; } = 1;
    public CompositionProject Original { get; set; } = new();
    public string OriginalText { get; set; } = "";
    public string Supplement { get; set; } = "";
    /// <summary>How the narration opens: 结果引入 (the default), 痛点引入, 结论引入 or 细节引入.</summary>
    public string Structure { get; set; } = "结果引入";
    public string AnalysisModel { get; set; } = "";
    public string AspectRatio { get; set; } = "source";
    public DubbingOptions Voice { get; set; } = new();
    public SemanticPlan? Plan { get; set; }
    public SemanticAudit? Audit { get; set; }
    /// <summary>AuditHash() of the plan the stored audit judged.</summary>
    public string AuditFingerprint { get; set; } = "";
    public List<DubbingSentence> Sentences { get; set; } = [];
    public CompositionProject? Result { get; set; }
    public string Folder { get; set; } = "";

    /// <summary>
    /// The six part roles in the order the structure tells: 结果引入 asks the question first, gives
    /// three lines of reasoning, looks back at the cause and ends with the conclusion; the other
    /// structures open with the cause, the conclusion or the first detail instead.
    /// </summary>
    [JsonIgnore] public IEnumerable<string> Roles => Structure switch
    {
        "痛点引入" => ["cause", "result", "logic1", "logic2", "logic3", "conclusion"],
        "结论引入" => ["conclusion", "result", "logic1", "logic2", "logic3", "cause"],
        "细节引入" => ["logic1", "result", "logic2", "logic3", "cause", "conclusion"],
        _ => ["result", "logic1", "logic2", "logic3", "cause", "conclusion"]
    };

    /// <summary>Share of the original's length the quoted parts leave out; 0 without a plan.</summary>
    [JsonIgnore] public double RemovedRatio => Plan is null || Original.Duration <= 0 ? 0
        : Math.Max(0, 1 - Plan.Parts.Where(p => p.Kind == "source").Sum(p => p.Duration) / Original.Duration);

    /// <summary>Share of the result's length taken by the added viewpoint parts; 0 without a plan.</summary>
    [JsonIgnore] public double AddedRatio => Plan is null || Plan.Parts.Sum(p => p.Duration) <= 0 ? 0
        : Plan.Parts.Where(p => p.Kind == "addition").Sum(p => p.Duration) / Plan.Parts.Sum(p => p.Duration);

    [JsonIgnore] public string FileName => Path.Combine(Folder, "语义改编任务.json");

    /// <summary>Fingerprint of what an audit judges: the original text, the supplement and the plan.</summary>
    public string AuditHash() => DubbingProject.Hash(JsonSerializer.Serialize(new { OriginalText, Supplement, Plan }, JsonStore.Options));

    /// <summary>
    /// The audit must find the core viewpoint expressed anew, and every added part must bring new
    /// reasoning with support; otherwise nothing is voiced.
    /// </summary>
    public void CheckAudit()
    {
        if (Plan is null || Audit is null || Audit.Additions is null) throw new IOException("尚未完成独立内容审核，请重新分析。");
        if (!Audit.CoreExpressionChanged) throw new IOException("审核认为核心观点没有重新表达，请补充资料或重新分析。");
        foreach (var part in Plan.Parts.Where(p => p.Kind == "addition"))
        {
            var assessment = Audit.Additions.FirstOrDefault(a => a.PartId == part.Id);
            if (assessment is null || !assessment.NewReasoning || !assessment.Supported)
                throw new IOException($"补充段落“{part.Title}”未通过独立内容审核：{(assessment is null || string.IsNullOrWhiteSpace(assessment.Reason) ? "没有审核结论" : assessment.Reason)}");
        }
    }

    /// <summary>
    /// The narration must rewrite at least 30% of the original text's letters and digits; with no
    /// original text there is nothing to compare.
    /// </summary>
    public void CheckNarrationChange(CancellationToken token)
    {
        if (Plan is null) throw new ArgumentException("请先生成叙事方案。");
        var ratio = new DubbingProject { OriginalText = OriginalText, Sentences = [.. Plan.Parts.Select(p => new DubbingSentence { Text = p.Narration })] }.RewriteRatio(token);
        if (double.IsFinite(ratio) && ratio < .3) throw new IOException($"叙事配音只改写了原文的{ratio:P0}，至少需要30%，请重新分析或修改文案。");
    }

    /// <summary>
    /// Checks the inputs; with requirePlan also the plan: six parts in the structure's role order,
    /// at least two quoted ranges inside the original that do not overlap and are not in
    /// original order, at most 90% of the original quoted, added parts at least 20% of the result,
    /// narration shorter than its picture allows, and provided evidence taken word for word from
    /// the supplement.
    /// </summary>
    public void Validate(bool requirePlan)
    {
        if (Version != 1 || Original is null || string.IsNullOrWhiteSpace(Folder) || Voice is null || Sentences is null
            || OriginalText is null || OriginalText.Length > 24000 || Supplement is null || Supplement.Length > 8000 || !CanvasRatios.Values.Contains(AspectRatio))
            throw new ArgumentException("语义改编任务无效：原文最多24000字，补充资料最多8000字。");
        Original.Validate(false);
        if (!Original.Clips.Any(c => c.Info.Kind != MediaKind.Audio) || Original.Duration > 1800)
            throw new ArgumentException("语义改编需要30分钟内、含画面的项目。");
        if (!requirePlan) return;
        Voice.Validate();
        var parts = Plan?.Parts ?? throw new ArgumentException("请先生成叙事方案。");
        if (parts.Count != 6 || !parts.Select(p => p.Role).SequenceEqual(Roles) || parts.Select(p => p.Id).Distinct().Count() != 6 || parts.Any(p => p.Id == Guid.Empty))
            throw new ArgumentException("叙事方案需为六段，顺序为：" + string.Join('、', Roles.Select(r => new SemanticPart { Role = r }.RoleLabel)) + "。");
        foreach (var part in parts)
        {
            if (part.Kind is not ("source" or "addition") || string.IsNullOrWhiteSpace(part.Title) || string.IsNullOrWhiteSpace(part.Narration))
                throw new ArgumentException("每段需有类型、标题和配音文字。");
            if (part.Kind == "source" && (!double.IsFinite(part.Start) || !double.IsFinite(part.End) || part.Start < 0 || part.End > Original.Duration + .001 || part.End <= part.Start))
                throw new ArgumentException($"“{part.Title}”的原片范围需位于项目时长内。");
            if (part.Kind == "addition" && (!double.IsFinite(part.Seconds) || part.Seconds <= 0 || part.EvidenceKind is not ("reasoning" or "provided") || string.IsNullOrWhiteSpace(part.Evidence)))
                throw new ArgumentException($"补充段落“{part.Title}”需有时长，并写明推理或资料依据。");
            if (part.Kind == "addition" && part.EvidenceKind == "provided" && !Supplement.Contains(part.Evidence.Trim(), StringComparison.Ordinal))
                throw new ArgumentException($"补充段落“{part.Title}”引用的资料不在补充资料中。");
            // The same limit the plan was asked for: characters < seconds × 4 × speed × 0.8.
            if (DubbingProject.Characters(part.Narration) >= part.Duration * 4 * Voice.Speed * .8)
                throw new ArgumentException($"“{part.Title}”的配音文字过长，请缩短到画面能容纳的字数。");
        }
        var sources = parts.Where(p => p.Kind == "source").ToArray();
        if (sources.Length < 2) throw new ArgumentException("叙事方案至少需要两段原片引用。");
        if (sources.Zip(sources.Skip(1)).All(pair => pair.First.Start <= pair.Second.Start))
            throw new ArgumentException("原片引用需倒置原有顺序，请重新分析。");
        var ordered = sources.OrderBy(p => p.Start).ToArray();
        if (ordered.Zip(ordered.Skip(1)).Any(pair => pair.First.End > pair.Second.Start + .001))
            throw new ArgumentException("原片引用范围不能重叠。");
        if (RemovedRatio < .1 - 1e-9) throw new ArgumentException("原片引用合计不能超过原项目的90%，请删去更多冗余。");
        if (AddedRatio < .2 - 1e-9) throw new ArgumentException("独立补充段落需至少占成片时长的20%。");
    }

    public Task SaveAsync(CancellationToken token = default)
    {
        Directory.CreateDirectory(Folder);
        return JsonStore.SaveAsync(FileName, this, token);
    }

    /// <summary>
    /// Reads a saved task; its folder is where the file is, so a moved task finds its own files.
    /// </summary>
    public static async Task<SemanticProject> LoadAsync(string path, CancellationToken token)
    {
        if (new FileInfo(path).Length > 20_000_000) throw new IOException("语义改编任务超过20MB。");
        SemanticProject project;
        try { project = JsonSerializer.Deserialize<SemanticProject>(await File.ReadAllTextAsync(path, token), JsonStore.Options) ?? throw new IOException("语义改编任务为空。"); }
        catch (JsonException) { throw new IOException("语义改编任务无法读取。"); }
        project.Folder = Path.GetDirectoryName(Path.GetFullPath(path))!;
        project.Validate(false);
        return project;
    }
}

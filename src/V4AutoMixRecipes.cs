/*
 * Defines a server-supplied production recipe for automatic short-drama mixing, a snapshot that
 * ties a fetched recipe to its endpoint and content hash, and the step that can replace the
 * exported picture with newly drawn visuals. A recipe is usable only after Validate passes every
 * range check and every check that a feature is allowed for the declared minimum client version.
 * The snapshot check then hashes the recipe again, so any edit made after the recipe was fetched
 * is rejected. V4AutoMixVisual takes the picture strategy from the job options or the recipe, then
 * renders illustrations or cards. It records hashes and probe data, which ValidateAsync later
 * re-checks against the files on disk. Fingerprint chains the plan, audio finish, delivery and
 * visual results into one hash.
 */
namespace VideoWorkbench;

/// <summary>
/// Property defaults fill fields that the JSON omits, but Validate still rejects the defaults of
/// Revision ("" does not parse as a version) and UpdatedAt (default), so every accepted recipe must
/// set both.
/// </summary>
sealed class V4AutoMixRecipe
{
    public int SchemaVersion { get; set; } = 1;
    public string Id { get; set; } = "short-drama-auto";
    public string Revision { get; set; } = "";
    public string MinimumClientVersion { get; set; } = "4.0.7";
    public DateTimeOffset UpdatedAt { get; set; }
    public string Name { get; set; } = "一键画面精选";
    public int MaxSources { get; set; } = 10;
    public double MaxSourceSeconds { get; set; } = 1_800;
    public double MaxOutputSeconds { get; set; } = 300;
    public int MaxCandidateShots { get; set; } = 24;
    public int MaxVisualImages { get; set; } = 8;
    public double MaxShotSeconds { get; set; } = 4;
    public double SceneThreshold { get; set; } = .32;
    public double DefaultTargetSeconds { get; set; } = 30;
    public string PreferredAnalysisModel { get; set; } = "";
    public string Instruction { get; set; } = "";
    public string HighlightInstruction { get; set; } = "优先选择动作或表情有实际差异的画面，形成开头吸引、主体发展和自然收尾；不重复镜头，不编造剧情，不为凑时长保留无关镜头。";
    public string DialogueInstruction { get; set; } = "保留真实对白的必要上下文和句子边界，按原时间顺序组织片段，避免截断句子、张冠李戴和编造故事。";
    public string VisualPreset { get; set; } = "light";
    public string AudioStrategy { get; set; } = "original";
    public string NarrationInstruction { get; set; } = "依据真实对白提炼冲突、选择与观点，用简洁自然的中文讲述，不添加素材没有支持的人物关系、动机或结局。";
    /// <summary>
    /// These optional fields are left out of the serialized JSON when null, so a recipe that does
    /// not use them produces no such keys, and its hash does not include them.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? NewVisualStrategy { get; set; }
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public int? MaxIllustrationImages { get; set; }
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? NarrativeEditStrategy { get; set; }
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? SourceEditStrategy { get; set; }
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? EnhancementInstruction { get; set; }
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? DurationStrategy { get; set; }
    public double WarningAlignedVideoScore { get; set; } = 85;
    public double WarningAudioReuseScore { get; set; } = 85;
    public double MinimumOutputRatio { get; set; } = .65;
    public int MaximumSelectionRevisions { get; set; } = 1;

    /// <summary>
    /// Any failing clause throws the same IOException, so callers cannot tell which bound failed.
    /// </summary>
    internal void Validate()
    {
        // The clauses rely on short-circuit evaluation: minimum is only compared after both
        // TryParse calls have succeeded. Several optional features need a minimum client version.
        // NewVisualStrategy and MaxIllustrationImages need 4.0.8, NarrativeEditStrategy needs
        // 4.0.9, SourceEditStrategy needs 4.0.10, EnhancementInstruction needs 5.1.0 and
        // DurationStrategy needs 5.4.0. For example, MinimumClientVersion "4.0.8" with
        // SourceEditStrategy set fails, because 4.0.8 is below 4.0.10. A minimum above 5.5.1
        // always fails. The 5–180 second and MaxOutputSeconds limits on DefaultTargetSeconds apply
        // only when DurationStrategy is null; with segmented-v1, only V5DurationPolicy.Valid is
        // applied.
        bool invalid = SchemaVersion != 1 || Id != "short-drama-auto" || !Version.TryParse(Revision, out Version? revision)
                       || !Version.TryParse(MinimumClientVersion, out Version? minimum) || minimum > new Version("5.5.1")
                       || string.IsNullOrWhiteSpace(Name) || Name.Length > 100 || UpdatedAt == default
                       || UpdatedAt > DateTimeOffset.UtcNow.AddMinutes(15) || (DurationStrategy is not null and not "segmented-v1")
                       || (DurationStrategy is not null && minimum < new Version(5, 4, 0)) || MaxSources is < 1 or > 10
                       || MaxSourceSeconds is < 1 or > 1_800 || MaxOutputSeconds is < 1 or > 300
                       || MaxCandidateShots is < 1 or > 24 || MaxVisualImages is < 1 or > 8
                       || !double.IsFinite(MaxShotSeconds) || MaxShotSeconds is < 1 or > 12
                       || !double.IsFinite(SceneThreshold) || SceneThreshold is < .1 or > .8
                       || !V5DurationPolicy.Valid(DefaultTargetSeconds)
                       || (DurationStrategy is null && (DefaultTargetSeconds is < 5 or > 180 || DefaultTargetSeconds > MaxOutputSeconds))
                       || !double.IsFinite(WarningAlignedVideoScore) || WarningAlignedVideoScore is < 50 or > 100
                       || !double.IsFinite(WarningAudioReuseScore) || WarningAudioReuseScore is < 50 or > 100
                       || !double.IsFinite(MinimumOutputRatio) || MinimumOutputRatio is < .3 or > 1
                       || MaximumSelectionRevisions is < 0 or > 1
                       || !V4ShortDramaDedup.Presets.Contains(VisualPreset)
                       || AudioStrategy is not ("original" or "narration")
                       || !SafeText(NarrationInstruction) || !SafeText(Instruction) || !SafeText(HighlightInstruction) || !SafeText(DialogueInstruction)
                       || (NewVisualStrategy is not (null or "source" or "cards" or "timeline" or "illustrated"))
                       || (NewVisualStrategy is not null && minimum < new Version(4, 0, 8))
                       || ((NewVisualStrategy is "cards" or "timeline" or "illustrated") && AudioStrategy != "narration")
                       || (MaxIllustrationImages is not null && (MaxIllustrationImages is < 1 or > 6 || minimum < new Version(4, 0, 8)))
                       || NarrativeEditStrategy is not (null or "conflict-first")
                       || (NarrativeEditStrategy is not null && (minimum < new Version(4, 0, 9) || (AudioStrategy != "narration" && SourceEditStrategy != "source-story-v1")
                            || NewVisualStrategy is not (null or "source")))
                       || SourceEditStrategy is not (null or "source-story-v1")
                       || (SourceEditStrategy is not null && (minimum < new Version(4, 0, 10) || NewVisualStrategy is not (null or "source")))
                       || (EnhancementInstruction is not null && (!SafeText(EnhancementInstruction) || minimum < new Version(5, 1, 0)))
                       || (PreferredAnalysisModel is null || PreferredAnalysisModel.Length > 100
                           || (PreferredAnalysisModel.Length > 0 && TornerexCatalog.Resolve(PreferredAnalysisModel)?.Purpose != "analysis"));
        if (invalid) throw new IOException("制作方案超出当前执行器支持范围，请调整方案或升级客户端；尚未提交 AI 或开始处理。");
    }

    /// <summary>
    /// Rejects null and text longer than 2,000 characters, plus any control character except
    /// carriage return, line feed and tab.
    /// </summary>
    private static bool SafeText(string? value) => value is not null && value.Length <= 2_000
        && !value.Any(c => char.IsControl(c) && c is not ('\r' or '\n' or '\t'));
}

/// <summary>
/// A fetched recipe together with where and when it was fetched and the hash recorded for it.
/// V4AutoMixRecipes.Validate checks all of these together.
/// </summary>
sealed class V4AutoMixRecipeSnapshot
{
    public string Url { get; set; } = V4AutoMixRecipes.Endpoint;
    public DateTimeOffset FetchedAt { get; set; }
    /// <summary>
    /// Must equal V4AutoMixRecipes.Hash(Recipe) at validation time, or the snapshot is refused.
    /// </summary>
    public string Hash { get; set; } = "";
    public bool FromCache { get; set; }
    public V4AutoMixRecipe Recipe { get; set; } = new();
}

static partial class V4AutoMixRecipes
{
    /// <summary>The recipe host; VIDEOWORKBENCH_CONFIG_BASE names another (for example a server on this machine).</summary>
    private static readonly string Base = Environment.GetEnvironmentVariable("VIDEOWORKBENCH_CONFIG_BASE") is { Length: > 0 } address ? address.TrimEnd('/') + "/" : "https://config.example/";
    internal static readonly string Endpoint = Base + "assets/workflow-v5.4.json";
    /// <summary>
    /// A snapshot may name any of the three endpoints, the current, previous or legacy path under
    /// the same Base.
    /// </summary>
    internal static readonly string PreviousEndpoint = Base + "assets/workflow-v5.json", LegacyEndpoint = Base + "workflows/v4/automix.json";
    /// <summary>
    /// One shared client that does not follow redirects, limits connecting to 8 seconds and limits
    /// a whole request to 15 seconds.
    /// </summary>
    private static readonly System.Net.Http.HttpClient Client = new(new System.Net.Http.SocketsHttpHandler { AllowAutoRedirect = false, ConnectTimeout = TimeSpan.FromSeconds(8) }) { Timeout = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// Single-permit semaphore: only one holder at a time.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    /// <summary>
    /// The cache file sits under the production root, in a fixed subfolder and file name.
    /// </summary>
    private static string CacheFile => Path.Combine(V4ShortDramaProduction.Root, "服务器方案", "已验证方案-v5.4.json");

    /// <summary>
    /// Produces SHA-256 over the UTF-8 JSON written with JsonStore.Options, as 64 uppercase hex
    /// characters. The result therefore depends on those serializer options as well as on the field
    /// values.
    /// </summary>
    internal static string Hash(V4AutoMixRecipe recipe) => Convert.ToHexString(System.Security.Cryptography.SHA256
        .HashData(System.Text.Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(recipe, JsonStore.Options))));

    internal static void Validate(V4AutoMixRecipeSnapshot snapshot)
    {
        // FetchedAt must be set and may be at most 15 minutes in the future, which allows for
        // clock skew.
        if (snapshot.Recipe is null || (snapshot.Url != Endpoint && snapshot.Url != PreviousEndpoint && snapshot.Url != LegacyEndpoint) || snapshot.FetchedAt == default || snapshot.FetchedAt > DateTimeOffset.UtcNow.AddMinutes(15))
            throw new IOException("任务缺少可信制作方案快照。");
        // The recipe's own bounds are checked before the hash comparison, so a recipe that is out
        // of range fails with the range message even if its hash matches.
        snapshot.Recipe.Validate();
        if (snapshot.Hash != Hash(snapshot.Recipe)) throw new IOException("方案快照已变化，请恢复原任务；不会按未确认配置执行。");
    }
}

/// <summary>
/// Records a rebuilt picture: the base video it was drawn over, the generated output, and the
/// hashes and probe data that ValidateAsync re-checks.
/// </summary>
sealed class V4AutoMixVisualResult
{
    public int Revision { get; set; } = 1;
    public string Strategy { get; set; } = "";
    public string Fingerprint { get; set; } = "";
    public string BaseVideoPath { get; set; } = "";
    public string BaseVideoHash { get; set; } = "";
    public string OutputPath { get; set; } = "";
    public string OutputHash { get; set; } = "";
    public VideoInfo? OutputInfo { get; set; }
    /// <summary>
    /// Set to 0 when the result is created and required to be 0 on validation.
    /// </summary>
    public double DirectOriginalSeconds { get; set; }
    public List<string> Warnings { get; set; } = [];
}

/// <summary>统一解析画面策略与有界校验；绝不把旧音访回退伪装成已经重建的新画面。</summary>
static class V4AutoMixVisual
{
    /// <summary>
    /// A visual mode set on the job overrides the recipe; when both are null, the original footage
    /// is kept ("source").
    /// </summary>
    internal static string Strategy(V4AutoMixJob job) => job.Options.VisualMode ?? job.RecipeSnapshot.Recipe.NewVisualStrategy ?? "source";

    static string Hash(string text) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text)));
    /// <summary>
    /// Each stage that is present wraps the previous value in a new hash: plan, then audio finish,
    /// then delivery, then visual rebuild. A change at any earlier stage therefore changes the
    /// final fingerprint.
    /// </summary>
    internal static string Fingerprint(V4AutoMixJob job)
    {
        string value = V4ShortDramaProduction.PlanFingerprint(job.Session);
        if (job.AudioFinish is { } finish) value = Hash(System.Text.Json.JsonSerializer.Serialize(
            new { Base = value, finish.Identity, finish.OutputHash, info = finish.OutputInfo }, JsonStore.Options));
        if (job.Delivery is { } delivery) value = Hash(System.Text.Json.JsonSerializer.Serialize(
            new { Base = value, delivery.Identity, delivery.OutputHash, info = delivery.OutputInfo }, JsonStore.Options));
        return job.VisualRebuild is null ? value : Hash(System.Text.Json.JsonSerializer.Serialize(new
        {
            Base = value, job.VisualRebuild.Fingerprint, Strategy = job.VisualRebuild.Strategy,
            job.VisualRebuild.BaseVideoHash, job.VisualRebuild.OutputHash, info = job.VisualRebuild.OutputInfo
        }, JsonStore.Options));
    }

    /// <summary>
    /// Runs the picture quality, audio finish and delivery checks first; the visual checks run only
    /// when a rebuild exists.
    /// </summary>
    internal static async Task ValidateAsync(V4AutoMixJob job, CancellationToken token)
    {
        await V5PictureQuality.ValidateAsync(job, token);
        await V5AudioFinish.ValidateAsync(job, token);
        await V5Delivery.ValidateResultAsync(job, token);
        V4AutoMixVisualResult? visual = job.VisualRebuild;
        if (visual is null) return;
        bool strategy = visual.Revision == 1 && visual.Strategy is "cards" or "timeline" or "illustrated";
        // Both files are hashed again and the output is probed again. The fresh probe must compare
        // equal to the stored OutputInfo, and the base video must still be the session's current
        // export.
        if (!strategy || visual.Strategy != Strategy(job) || visual.BaseVideoPath != job.Session.ExportPath
            || visual.BaseVideoHash != job.Session.ExportHash || visual.BaseVideoHash.Length != 64 || visual.Fingerprint.Length != 64 || visual.OutputHash.Length != 64 || visual.OutputInfo is null
            || visual.OutputInfo.Path != visual.OutputPath || visual.OutputInfo.Kind != MediaKind.Video || visual.DirectOriginalSeconds != 0
            || visual.Warnings is null || visual.Warnings.Count > 100 || !File.Exists(visual.BaseVideoPath)
            || await ProjectTransport.HashAsync(visual.BaseVideoPath, token) != visual.BaseVideoHash
            || !File.Exists(visual.OutputPath) || await ProjectTransport.HashAsync(visual.OutputPath, token) != visual.OutputHash
            || await new Transcoder().ProbeAsync(visual.OutputPath, token) != visual.OutputInfo)
            throw new IOException("新画面依据、生成文件或当前策略已变化，请恢复原任务；不会使用旧画面报告导出。");
    }

    /// <summary>
    /// Returns null when the original footage is kept. Otherwise it reuses a matching rebuild that
    /// has already been validated, or renders a new one. The returned result is not attached to the
    /// job here.
    /// </summary>
    internal static async Task<V4AutoMixVisualResult?> PrepareAsync(V4AutoMixJob job, string sourceVideo,
        Action<string> progress, CancellationToken token)
    {
        string strategy = Strategy(job);
        if (strategy == "source")
        {
            if (job.VisualRebuild is not null) throw new IOException("已生成的新画面与当前保留原片策略不一致，请新建任务；原结果保留。");
            return null;
        }
        // Rebuilt pictures are drawn over narration, so a completed audio rebuild is required
        // first.
        if (strategy is not ("cards" or "timeline" or "illustrated") || job.Session.AudioRebuild is not { State: "已完成" } audio)
            throw new IOException("新画面需要先完成有对白依据的解说与新混音，请选择新解说策略。");
        string sourceHash = await ProjectTransport.HashAsync(sourceVideo, token);
        // Identity covers the source hash, the narration script and the mixed audio. For
        // illustrated output it also covers the image cap (6 when the recipe leaves it unset) and
        // the image model, so changing MaxIllustrationImages gives a new identity and a new
        // folder.
        string identity = strategy == "illustrated"
            ? Hash(System.Text.Json.JsonSerializer.Serialize(new { Revision = 1, strategy, sourceHash, audio.Script, audio.MixedHash,
                MaxImages = job.RecipeSnapshot.Recipe.MaxIllustrationImages ?? 6, Model = "doubao-seedream-5-0-pro-260628" }, JsonStore.Options))
            : Hash(System.Text.Json.JsonSerializer.Serialize(new { Revision = 1, strategy, sourceHash, audio.Script, audio.MixedHash }, JsonStore.Options));
        if (job.VisualRebuild is not null)
        {
            // A rebuild that no longer matches is kept and raises an error; it is never replaced
            // silently.
            if (job.VisualRebuild.Fingerprint != identity) throw new IOException("新画面对应的解说或基础视频已经变化，原结果保留，请新建任务。");
            await ValidateAsync(job, token); return job.VisualRebuild;
        }
        // The work folder is named after the first 24 hex characters of the identity, so each
        // distinct input set gets its own folder.
        string folder = Path.Combine(job.Session.Folder, "画面重构", identity[..24]);
        Directory.CreateDirectory(folder);
        // Illustrated rendering gets a key lookup and a check that runs
        // V4AutoMix.VerifyPersistedAsync on the job before images are generated.
        string output = strategy == "illustrated"
            ? await V4AutoMixIllustrated.RenderAsync(job.Session, sourceVideo, folder, progress, token, client: null, keyAsync: c => Task.FromResult(AiAccountSetup.Key(AiService.VolcArk, c)), maxImages: job.RecipeSnapshot.Recipe.MaxIllustrationImages ?? 6, preGenerationCheckAsync: c => V4AutoMix.VerifyPersistedAsync(job, c))
            : await V4AutoMixVisualCards.RenderAsync(job.Session, sourceVideo, strategy, folder, progress, token);
        VideoInfo info = await new Transcoder().ProbeAsync(output, token);
        var source = await new Transcoder().ProbeAsync(sourceVideo, token);
        // The output must be video with at least one audio track, the same width and height as the
        // base, and a duration within 0.15 s of it. For example, a 30.00 s base accepts 30.12 s
        // but rejects 30.20 s.
        if (info.Kind != MediaKind.Video || info.AudioTracks < 1 || info.Width != source.Width || info.Height != source.Height
            || Math.Abs(info.Duration - source.Duration) > .15)
            throw new IOException("新画面的尺寸、时长或音轨与基础成片不匹配，原结果保留但不生成导出报告。");
        // The source is hashed again after rendering, to catch changes made while the output was
        // being generated.
        if (await ProjectTransport.HashAsync(sourceVideo, token) != sourceHash) throw new IOException("生成新画面期间基础视频发生变化，请恢复原文件。");
        V4AutoMixVisualResult result = new()
        {
            Strategy = strategy, Fingerprint = identity, BaseVideoPath = sourceVideo, BaseVideoHash = sourceHash,
            OutputPath = output, OutputHash = await ProjectTransport.HashAsync(output, token), OutputInfo = info,
            DirectOriginalSeconds = 0, Warnings = strategy != "illustrated"
                ? [
                "画面重新绘制，不含原片截图；剧情与解说仍依据原素材，不能等同于原创或平台审核认证。",
                "图说页面按口播内容平均分配显示时间，不是逐字强制对齐，也没有声称角色口型同步。",
                strategy == "timeline" ? "事件线表示解说的叙述顺序，不是已独立核实的剧情发生时间。" : "图说中的摘引来自识别对白，识别文字及解说仍需核对。"
            ]
                : [
                    "画面是参考原片生成的静态插画，使用普通平移与慢推镜展示，没有生成连续人物肢体动作，也没有口型同步。",
                    "人物特征、年龄、服装、姿势和背景存在生成误差，请完整审看并核对剧情对应。",
                    "剧情与构图参考仍来自原素材，画面重绘不等同于原创认证或平台审核通过。"
                ]
        };
        return result;
    }

    /// <summary>
    /// Returns the session as it is when nothing replaced the export. Otherwise it returns a deep
    /// copy made by a JSON round trip, with the export pointing at the candidate file, so later
    /// changes to the copy do not touch job.Session.
    /// </summary>
    internal static V4ShortDramaSession ComparisonSession(V4AutoMixJob job)
    {
        if (job.VisualRebuild is null && job.Delivery is null) return job.Session;
        var clone = System.Text.Json.JsonSerializer.Deserialize<V4ShortDramaSession>(
            System.Text.Json.JsonSerializer.Serialize(job.Session, JsonStore.Options), JsonStore.Options)!;
        // Folder is copied from the original, so the clone resolves paths against the same job
        // folder whatever the serializer does with that property.
        clone.Folder = job.Session.Folder;
        clone.ExportPath = job.CandidatePath;
        clone.ExportHash = job.CandidateHash;
        // The fingerprint is recomputed from the clone, so it reflects the candidate export path
        // and hash rather than the original ones.
        clone.ExportFingerprint = V4ShortDramaProduction.PlanFingerprint(clone);
        return clone;
    }
}

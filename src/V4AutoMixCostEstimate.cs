/*
 * Builds a cost estimate for a short-drama automix job, binds it to the job's inputs with SHA-256
 * fingerprints, records the user's approval, and checks that approval again before each cloud
 * call. PreviewAsync works from raw files and EstimateAsync works from an existing job; each
 * gathers evidence for every source and passes a context to Calculate. Calculate validates the
 * input, emits one priced line per billable item through Add, then sums and fingerprints the
 * result. Confirm stores a deep copy of the estimate together with an approval record, and
 * ValidateApproval and IsApprovalCurrent later re-derive the same hashes from the live job.
 * Enforce pushes an Enforcement onto an AsyncLocal chain that BeforeReserveAsync reads, and
 * CheckReservation compares the job's ledger total plus the next amount against the approved cap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace VideoWorkbench;

/// <summary>
/// Binding, prompt-free estimate and enforcement of the one-click short-drama workflow.
/// Estimates deliberately retain the remaining maximum cost of any unsubmitted phase
/// and never submit, cancel or restart an upload.
/// A per-call approval context can only constrain an AI request further.
/// </summary>
static class V4AutoMixCostEstimate {
    /// <summary>
    /// Folded into the input binding and compared against the stored estimate and approval
    /// revisions, so raising it invalidates every saved approval.
    /// </summary>
    private const int Revision = 1;
    /// <summary>
    /// Price keys look up user overrides in BudgetSettings.UnitPrices; when no override exists, the
    /// default price passed to Add applies.
    /// </summary>
    private const string SpeechKey = "minimax:speech-2.8-hd:speech";
    private const string MusicKey = "volcengine:GenBGMForTime:v5.0:second";
    /// <summary>
    /// Each asynchronous flow sees its own enforcement chain: a value set by Enforce flows into
    /// work started afterwards, and the chain is undone by Scope.Dispose.
    /// </summary>
    private static readonly AsyncLocal<Enforcement?> Active = new();

    /// <summary>An approved item scope is in effect for an external AI request.</summary>
    internal static bool HasActiveScope => Active.Value is not null;

    /// <summary>
    /// Serializes with the shared JSON options, encodes as UTF-8 and returns 64 uppercase hex
    /// characters; all fingerprints here depend on those options staying the same.
    /// </summary>
    private static string Hash<T>(T value) => Convert.ToHexString(SHA256.HashData(
        Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value, JsonStore.Options))));

    /// <summary>Four-decimal CNY estimate; never persisted or submitted.</summary>
    private static decimal Round(decimal value) =>
        Math.Ceiling(value * 10000m) / 10000m;

    /// <summary>
    /// Sorts keys ordinally so dictionary enumeration order cannot change the hash; any change to a
    /// unit price changes PriceFingerprint and therefore the estimate fingerprint.
    /// </summary>
    private static string PriceHash(BudgetSettings settings) => Hash(settings.UnitPrices
        .OrderBy(item => item.Key, StringComparer.Ordinal).ToArray());

    /// <summary>
    /// The volcengine provider always pins one fixed model; otherwise a non-empty preferred model
    /// from the recipe wins, else the saved setting is loaded on every call, so editing that
    /// setting changes later bindings.
    /// </summary>
    private static string CurrentModel(V4AutoMixRecipeSnapshot? snapshot, V4AutoMixOptions options) =>
        options.SpeechProvider == "volcengine"
            ? "doubao-seed-2-1-pro-260915"
            : snapshot?.Recipe.PreferredAnalysisModel is { Length: > 0 } preferred
                ? preferred
                : TornerexSettings.Load().AnalysisModel;

    /// <summary>
    /// Hashes the revision, job id, full options, recipe hash, model and each source's path, hash,
    /// number and probe info; reuse state and cache evidence are left out, which lets
    /// CurrentBinding pass empty strings.
    /// </summary>
    private static string Binding(
        Guid id,
        V4AutoMixOptions options,
        V4AutoMixRecipeSnapshot? snapshot,
        string model,
        IReadOnlyList<V4AutoMixCostSource> sources) {
        var binding = Hash(new {
            revision = Revision,
            id,
            options,
            recipe = snapshot?.Hash,
            model,
            sources = sources.Select(source => new { source.Path, source.Hash, source.Number, source.Info }).ToArray()
        });
        // When no source carries a speech attempt id the base hash is returned unchanged;
        // otherwise it is rehashed with the attempt ids, so starting a new recognition attempt
        // invalidates an earlier approval.
        return sources.All(source => source.AttemptId.Length == 0)
            ? binding
            : Hash(new {
                binding,
                sources = sources.Select(source => new {
                    source.Number,
                    source.Hash,
                    source.AttemptId
                }).ToArray()
            });
    }

    /// <summary>
    /// Estimates the known spend of a candidate job without prompts, provider upload
    /// or persistence of new state. Re-check again before <see cref="Confirm"/>.
    /// </summary>
    internal static async Task<V4AutoMixCostEstimateResult> PreviewAsync(
        IReadOnlyList<string> files,
        V4AutoMixOptions options,
        V4AutoMixRecipeSnapshot? snapshot,
        CancellationToken token = default) {
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(options);
        var sources = new List<V4AutoMixCostSource>();
        var engine = new Transcoder();
        // Requires 1 to 10 files whose full paths are distinct under case-insensitive comparison,
        // so "a.mp4" and "A.MP4" in the same folder count as a duplicate.
        if (files.Count is < 1 or > 10 ||
            files.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).Count() != files.Count) {
            throw new IOException("费用预估需要1至10份不同的真实视频。");
        }
        foreach (var file in files) {
            token.ThrowIfCancellationRequested();
            var path = Path.GetFullPath(file);
            // Probing and hashing happen before validation, so an unreadable file fails with the
            // transcoder's or hasher's own error rather than the message below.
            var info = await engine.ProbeAsync(path, token);
            var hash = await ProjectTransport.HashAsync(path, token);
            if (info.Kind != MediaKind.Video || !double.IsFinite(info.Duration) || info.Duration <= 0) {
                throw new IOException("费用预估素材不是有效视频。");
            }
            // Sources are numbered from 1 in input order; any file with audio is marked "new",
            // which prices a worst-case fresh recognition.
            sources.Add(new V4AutoMixCostSource(path, hash, sources.Count + 1, info,
                info.AudioTracks == 0 ? "no-audio" : "new",
                "尚未核查同任务对白或共享缓存，保留新识别的最坏费用。"));
        }
        var settings = await Spending.SettingsAsync();
        settings.Validate();
        var model = CurrentModel(snapshot, options);
        // No JobId is set, so it stays Guid.Empty and Calculate always sets CanConfirm to false;
        // the options are cloned so later edits by the caller cannot change this result.
        return Calculate(new V4AutoMixCostContext {
            Options = Clone(options),
            Snapshot = snapshot,
            AnalysisModel = model,
            Sources = sources,
            Settings = settings
        });
    }

    /// <summary>Derives the semantic estimate that <see cref="Confirm"/> later requires from a real active job.</summary>
    internal static async Task<V4AutoMixCostEstimateResult> EstimateAsync(
        V4AutoMixJob job,
        V4AutoMixOptions? proposedOptions = null,
        CancellationToken token = default) {
        ArgumentNullException.ThrowIfNull(job);
        ArgumentNullException.ThrowIfNull(job.Session);
        // unchangedOptions compares JSON hashes; when proposed options differ from the job's,
        // every reuse flag below that depends on the existing plan is forced to false.
        var options = Clone(proposedOptions ?? job.Options);
        var unchangedOptions = Hash(options) == Hash(job.Options);
        var sources = new List<V4AutoMixCostSource>();
        var warnings = new List<string>();
        foreach (var source in job.Session.Sources) {
            token.ThrowIfCancellationRequested();
            // Each source is re-hashed from disk, and a missing or altered file throws instead of
            // reusing an estimate built on the old content.
            if (!File.Exists(source.Info.Path) ||
                !string.Equals(await ProjectTransport.HashAsync(source.Info.Path, token), source.Hash, StringComparison.OrdinalIgnoreCase)) {
                throw new IOException("原视频已变化或移走，不能沿用旧费用预估。");
            }
            var dialogue = V4ShortDramaCloud.Dialogue(source);
            // Dialogue is trusted only if every cue is finite, starts at or after 0, ends after it
            // starts, has non-blank text and ends no more than 0.25 s past the source duration;
            // for a 60 s source, an end of 60.2 passes and 60.3 fails.
            var valid = dialogue.Count > 0 && dialogue.All(cue =>
                double.IsFinite(cue.Start) && double.IsFinite(cue.End) &&
                cue.Start >= 0 && cue.End > cue.Start &&
                cue.End <= source.Info.Duration + 0.25 && !string.IsNullOrWhiteSpace(cue.Text));
            // The order sets precedence: valid local dialogue beats no audio, which beats a
            // retryable failure, then a pending submission, then a recorded no-dialogue state;
            // anything else is priced as new.
            var reuse = valid ? "verified-local" :
                source.Info.AudioTracks == 0 ? "no-audio" :
                source.SpeechFailure is { CanRetry: true } ? "failed" :
                source.SpeechPending ? "pending" :
                source.SpeechState == "无清晰对白" ? "no-dialogue" : "new";
            if (reuse == "pending") {
                warnings.Add($"第{source.Number}集存在待核对识别提交；不会把它当成未收费新任务，也不会自动重发，需先恢复或核对。");
            }
            if (reuse == "failed") {
                warnings.Add($"第{source.Number}集对白识别已失败；请打开识别问题，按提示修正后选择重新识别，再确认新费用。");
            }
            sources.Add(new V4AutoMixCostSource(
                source.Info.Path,
                source.Hash,
                source.Number,
                source.Info,
                reuse,
                valid ? Hash(new { source.Hash, cues = dialogue }) : source.SpeechFingerprint) {
                AttemptId = source.SpeechAttemptId
            });
        }
        var settings = await Spending.SettingsAsync();
        settings.Validate();
        var entries = await Spending.EntriesAsync();
        var model = CurrentModel(job.RecipeSnapshot, options);
        var complete = false;
        // A finished job counts as reusable only with unchanged options, a report whose candidate
        // hash and plan fingerprint match the job, a 64-character candidate hash, and a candidate
        // file on disk that still hashes to it.
        if (unchangedOptions && job.Report is not null && job.CandidateHash.Length == 64 &&
            job.Report.CandidateHash == job.CandidateHash &&
            job.Report.Fingerprint == job.PlanFingerprint) {
            complete = await MatchesFileAsync(job.CandidatePath, job.CandidateHash, token);
        }
        // Planned seconds are used only for a prepared plan under unchanged options; PlanSeconds
        // throws if the plan names a shot that does not exist.
        var planned = unchangedOptions && job.PlanPrepared ? PlanSeconds(job.Session) : null;
        V4AutoMixMusicResult? existing = null;
        // Takes the first music result found in the audio rebuild, then the audio finish, then the
        // revision request.
        var existingMusic = job.Session.AudioRebuild?.Music ?? job.AudioFinish?.Music ?? job.RevisionRequest?.ReusedMusic;
        if (unchangedOptions && existingMusic is not null)
            existing = existingMusic;
        // A music result made under a different music selection is discarded, so changed music
        // options always price a new generation.
        if (existing is not null &&
            existing.SelectionFingerprint != V4AutoMixMusic.SelectionFingerprint(options.Music))
            existing = null;
        // Music is reusable only when the receipt hash has 64 characters and both the receipt file
        // and the music source file still match their hashes.
        var musicReusable = existing is { ProviderReceiptHash.Length: 64 } &&
            await MatchesFileAsync(existing.ProviderReceiptPath, existing.ProviderReceiptHash, token) &&
            await MatchesFileAsync(existing.SourcePath, existing.SourceHash, token);
        if (job.Session.AudioRebuild is not null && !complete) {
            warnings.Add("已有解说或语音产物仅作为缓存候选；本预估未重演私有文案/配音指纹校验，保留最坏费用。原执行器核验成功时不会重复收费；未知提交仍禁止重发。");
        }
        var narrationWindows = Array.Empty<double>();
        var narrationPlanUnavailable = false;
        // Narration windows are planned only for the volcengine provider with narration options,
        // unchanged options, a prepared plan and narration requested.
        if (options.SpeechProvider == "volcengine" &&
            options.NarrationOptions is not null && unchangedOptions && job.PlanPrepared &&
            job.Session.NarrationRequested) {
            try {
                narrationWindows = V5TransitionNarration.PlanWindows(job.Session)
                    .Select(window => window.Seconds).ToArray();
            } catch (IOException error) {
                narrationPlanUnavailable = true;
                warnings.Add($"当前编排尚不能安全安排短解说：{error.Message}");
            }
        }
        // Setting JobId to the real job id is what allows CanConfirm to become true in Calculate.
        return Calculate(new V4AutoMixCostContext {
            JobId = job.Id,
            Options = options,
            Snapshot = job.RecipeSnapshot,
            AnalysisModel = model,
            Sources = sources,
            Settings = settings,
            Entries = entries,
            PlanPrepared = unchangedOptions && job.PlanPrepared,
            PlannedSeconds = planned,
            AnalysisReusable = unchangedOptions && AnalysisMatchesModel(job.Session, model),
            CompletedJobReusable = complete,
            MusicReusable = musicReusable,
            MusicEvidence = musicReusable
                ? Hash(new { existingMusic!.SourceHash, existingMusic.ProviderReceiptHash, existingMusic.SelectionFingerprint })
                : "",
            EditorialReusable = unchangedOptions && job.Session.Editorial is not null,
            ManualScript = unchangedOptions && (job.RevisionRequest?.Script is not null ||
                options.SpeechProvider == "volcengine" && job.Session.Editorial?.ManualScript is not null),
            NarrationWindowSeconds = narrationWindows,
            ContentLanguage = job.Session.ContentLanguage,
            NarrationPlanUnavailable = narrationPlanUnavailable,
            Warnings = warnings
        });
    }

    /// <summary>
    /// Makes a deep copy through a JSON round trip, so only serializable members survive and the
    /// copy shares no references with the original.
    /// </summary>
    private static V4AutoMixOptions Clone(V4AutoMixOptions options) =>
        JsonSerializer.Deserialize<V4AutoMixOptions>(JsonSerializer.Serialize(options, JsonStore.Options),
            JsonStore.Options)!;

    /// <summary>
    /// Returns null for an empty plan and otherwise sums each planned shot's seconds; an id that
    /// appears twice in the plan is counted twice.
    /// </summary>
    private static double? PlanSeconds(V4ShortDramaSession session) {
        if (session.Plan.Count == 0) {
            return null;
        }
        var shots = session.Shots.ToDictionary(shot => shot.Id);
        if (session.Plan.Any(id => !shots.ContainsKey(id))) {
            throw new IOException("编排缺少真实镜头，无法按实际时长估价。");
        }
        return session.Plan.Sum(id => shots[id].Seconds);
    }

    /// <summary>
    /// Short-circuits: a hash whose length is not 64 or a missing file returns false without
    /// reading the file, and the hex comparison ignores case.
    /// </summary>
    private static async Task<bool> MatchesFileAsync(string path, string hash, CancellationToken token) =>
        hash.Length == 64 && File.Exists(path) &&
        string.Equals(await ProjectTransport.HashAsync(path, token), hash, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns false unless the analysis is current and the saved request file for that fingerprint
    /// names exactly this model; read, parse or permission failures also give false, which prices a
    /// fresh analysis.
    /// </summary>
    private static bool AnalysisMatchesModel(V4ShortDramaSession session, string model) {
        if (!V4ShortDramaCloud.IsAnalysisCurrent(session)) {
            return false;
        }
        try {
            using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(session.Folder, "云端分析",
                $"请求_{session.Analysis.Fingerprint}.json")));
            return document.RootElement.TryGetProperty("Model", out var saved) &&
                   saved.GetString() == model;
        } catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException) {
            return false;
        }
    }

    /// <summary>Pure estimate function for deterministic tests; never touches providers or user data.</summary>
    internal static V4AutoMixCostEstimateResult Calculate(V4AutoMixCostContext input) {
        // Settings are validated again because tests call this method directly with a hand-built
        // context.
        input.Settings.Validate();
        var options = input.Options;
        var snapshot = input.Snapshot;
        var recipe = snapshot?.Recipe;
        // Only null or "volcengine" is accepted; null selects the other provider's price keys and
        // character rules below.
        if (options.SpeechProvider is not (null or "volcengine")) {
            throw new IOException("当前混剪只支持火山语音服务，不能确认其它供应商的新增用量。");
        }
        var volcEstimate = options.SpeechProvider == "volcengine";
        if (volcEstimate) {
            V5TransitionNarration.ValidateOptions(options.NarrationOptions);
        }
        var estimatedModel = volcEstimate
            ? "doubao-seed-2-1-pro-260915"
            : input.AnalysisModel;
        var flexible = V5DurationPolicy.Flexible(recipe);
        // With UseServerDefaults and a recipe, the recipe's default target replaces the user's
        // target, but both values are still validated.
        var target = options.UseServerDefaults && recipe != null
            ? recipe.DefaultTargetSeconds
            : options.TargetSeconds;
        // Non-flexible recipes limit both targets to 5–180 s; each source needs a 64-character
        // hash, a finite positive duration, and an attempt id that is either empty or a 32-digit
        // "N" format Guid.
        if (!V5DurationPolicy.Valid(options.TargetSeconds) || !V5DurationPolicy.Valid(target) ||
            (!flexible && (options.TargetSeconds is < 5 or > 180 || target is < 5 or > 180)) ||
            input.Sources.Count is < 1 or > 10 ||
            input.Sources.Any(source => source.Hash.Length != 64 ||
                !double.IsFinite(source.Info.Duration) || source.Info.Duration <= 0 ||
                source.AttemptId is null ||
                source.AttemptId.Length > 0 && !Guid.TryParseExact(source.AttemptId, "N", out _))) {
            throw new IOException("请填写有效目标时长并导入1至10份有效视频；旧任务按原方案恢复，长素材需使用新版分段方案。");
        }
        var hasRecipe = snapshot is not null;
        if (snapshot != null) {
            V4AutoMixRecipes.Validate(snapshot);
        }
        // "server" resolves to the recipe's audio strategy, or to "unknown" when there is no
        // recipe; "unknown" is accepted here but blocks confirmation later.
        var mode = options.AudioMode == "server" ? recipe?.AudioStrategy ?? "unknown" : options.AudioMode;
        if (mode is not ("original" or "narration" or "unknown")) {
            throw new IOException("声音方案无效，不能预估。");
        }
        // The output upper bound comes from the duration policy over the source durations when
        // flexible, otherwise from the recipe's maximum output, or 300 s without a recipe.
        var input0 = flexible
            ? V5DurationPolicy.InputSeconds(input.Sources.Select(source => source.Info.Duration))
            : recipe?.MaxOutputSeconds ?? 300d;
        // Planned seconds may exceed the upper bound by at most 0.001 s to absorb floating-point
        // summation error.
        if ((!flexible && target > input0) ||
            input.PlannedSeconds is { } actualPlannedSeconds &&
            (!double.IsFinite(actualPlannedSeconds) ||
             actualPlannedSeconds < 0 || actualPlannedSeconds > input0 + 0.001d)) {
            throw new IOException("目标或实际编排超过方案的成片容量。");
        }
        // CanConfirm starts true only with a recipe snapshot and a real job id; the checks below
        // can only switch it off.
        var result = new V4AutoMixCostEstimateResult {
            JobId = input.JobId,
            InputFingerprint = Binding(input.JobId, options, snapshot, estimatedModel, input.Sources),
            PriceFingerprint = PriceHash(input.Settings),
            RecipeHash = snapshot?.Hash ?? "",
            AnalysisModel = estimatedModel,
            InputSeconds = input.Sources.Sum(source => source.Info.Duration),
            RequestedOutputSeconds = target,
            PlannedOutputSeconds = input.PlannedSeconds,
            OutputUpperBoundSeconds = input0,
            MaximumCandidateShots = recipe?.MaxCandidateShots ?? 24,
            EffectiveAudioMode = mode,
            CanConfirm = hasRecipe && input.JobId != Guid.Empty,
            Warnings = input.Warnings.ToList()
        };
        result.AlreadyReservedCny = Reserved(input.Entries, input.JobId);
        var narration = mode == "narration";
        // Recognition is needed when the user asked for it or when narration is on, because
        // narration is written from real dialogue.
        var inputDialogue = options.RecognizeDialogue || narration;
        if (volcEstimate && narration && options.NarrationOptions == null) {
            result.CanConfirm = false;
            result.Warnings.Add("火山短解说需要先选择解说比例与音色，不能沿用旧版完整旁白执行器。");
        }
        if (narration && input0 < 5) {
            result.CanConfirm = false;
            result.Warnings.Add("当前素材不足5秒，不能安排自然转场解说。请关闭AI解说或补充素材；尚未新增云请求。");
        }
        // No warning is added here because EstimateAsync already recorded the planner's error
        // message.
        if (volcEstimate && narration && input.NarrationPlanUnavailable) {
            result.CanConfirm = false;
        }
        if (input.Sources.Count > (recipe?.MaxSources ?? 10)) {
            result.CanConfirm = false;
            result.Warnings.Add("输入分集数量超过锁定制作方案的上限，请先分组。");
        }
        if (!flexible && result.InputSeconds > (recipe?.MaxSourceSeconds ?? 1800)) {
            result.CanConfirm = false;
            result.Warnings.Add("输入素材总时长超过锁定制作方案的容量，请先分组；不按较短目标时长掩盖输入容量。");
        }
        if (input.Sources.Count > 1 && options.EpisodesConfirmed != true) {
            result.CanConfirm = false;
            result.Warnings.Add("多集尚未确认属于同一短剧并核对集序，不能确认执行费用。");
        }
        if (input.Sources.Any(source => source.Info.Hdr || source.Info.Kind != MediaKind.Video)) {
            result.CanConfirm = false;
            result.Warnings.Add("当前执行器需要SDR视频，HDR或非视频素材不能作为可执行报价。");
        }
        if (narration && !options.UseCloudAnalysis) {
            result.CanConfirm = false;
            result.Warnings.Add("AI剧情解说需要启用云端分析，不能确认一个实际执行器会拒绝的声音方案。");
        }
        if (narration && input.Sources.All(source => source.Info.AudioTracks == 0 &&
                source.ReuseState != "verified-local")) {
            result.CanConfirm = false;
            result.Warnings.Add("全部素材无音轨且没有已核验的用户对白，无法依据真实对白生成剧情解说；不会先支付选段分析再编造故事。");
        }
        foreach (var source in input.Sources) {
            // A reusable finished job suppresses new recognition for every source, whatever each
            // source's own state is.
            var reusedDialogue = source.ReuseState is "verified-local" or "no-audio" or "no-dialogue" ||
                input.CompletedJobReusable;
            var pending = inputDialogue && source.ReuseState == "pending";
            var failed = inputDialogue && source.ReuseState == "failed";
            // Pending or failed recognition blocks confirmation only when dialogue is actually
            // needed, and its units are then priced as zero rather than resubmitted.
            if (pending || failed) {
                result.CanConfirm = false;
            }
            if (!flexible && inputDialogue && source.Info.Duration > 500) {
                result.CanConfirm = false;
                result.Warnings.Add($"第{source.Number}集超过当前一键入口启用对白识别时的500秒单份输入上限，请先分段；无音轨或已有字幕不放宽新建入口合同。");
            }
            // Volcengine units are duration plus 0.25 s per started 360 s segment when flexible,
            // in hours: 700 s gives 700.5 s, 0.19458 h, times 0.8 = 0.155666, which Add rounds up
            // to 0.1557. The other provider caps the duration plus 0.25 s at 500 s.
            Add(result, input.Settings, $"asr-{source.Number}", $"第{source.Number}集对白识别",
                volcEstimate ? "volcengine:seedasr.auc:hour" : "minimax:asr",
                0m,
                inputDialogue && !reusedDialogue && !pending && !failed
                    ? (decimal)(volcEstimate ? source.Info.Duration + 0.25d * (flexible ? Math.Ceiling(source.Info.Duration / 360d) : 1d)
                        : Math.Min(500d, source.Info.Duration + 0.25d)) / 3600m
                    : 0m,
                "小时（输入整段音轨）", volcEstimate ? 0.8m : 2.5m,
                !inputDialogue ? "未选择" : failed ? "识别已失败，需处理" :
                pending ? "待核对提交，禁止重发" : reusedDialogue ? "已有本地证据或无需识别" : "可能需要新识别",
                volcEstimate
                    ? "火山录音文件识别2.0按完整输入音轨预留0.8元/小时；额外0.25秒覆盖MP3编码尾差。复用成功对白和时间戳，未知受理不重发，不按成片秒数代替输入时长。"
                    : "MiniMax现有执行器按完整输入音轨小时预留2.5元/小时；为覆盖MP3提取的允许编码时差，上限额外保留0.25秒但不超过500秒。共享缓存尚未核验时按最坏新识别估算，不按成片秒数计费。",
                source.Evidence);
        }
        var analysisKey = volcEstimate
            ? "volcengine:ark:doubao-seed-2-1-pro:analysis"
            : "tornerex:" + estimatedModel + ":analysis";
        // A new selection analysis is skipped for a reusable finished job, a prepared plan, the
        // random strategy, or when cloud analysis is off.
        var needsSelection = !input.CompletedJobReusable && !input.PlanPrepared &&
                             options.MixStrategy != "random" && options.UseCloudAnalysis;
        // Revision calls are reserved only for narration when the recipe has no narrative edit
        // strategy; with no recipe at all this yields 1.
        var events = narration && recipe?.NarrativeEditStrategy == null
            ? recipe?.MaximumSelectionRevisions ?? 1
            : 0;
        // For example, fresh narration without a recipe and without a reusable analysis gives 1 +
        // 1 = 2 calls.
        var selectionCalls = needsSelection
            ? (input.AnalysisReusable ? 0 : 1) + events
            : 0;
        // The default price is null, so these calls count as unknown unless the user saved a price
        // for the key.
        Add(result, input.Settings, "selection", "高光/镜头分析", analysisKey, 0,
            selectionCalls, "次完整请求", null,
            selectionCalls == 0 ? "本次不需新分析" : "单价待确认或采用用户预算单价",
            $"最多{recipe?.MaxCandidateShots ?? 24}个实际候选、{recipe?.MaxVisualImages ?? 8}张视觉抽样；当前{(volcEstimate ? "火山方舟" : "典名")}预算合同每次Units=1，真实token用量与供应商账单未确定；最多包含{events}次有凭据的选段修订。",
            input.AnalysisReusable ? "IsAnalysisCurrent已核验当前请求合同和输入指纹" : "");
        // Flexible recipes reserve one script per 8 windows, or per 100 s of capacity when no
        // windows exist: 20 windows give 3, and 250 s gives 3; non-flexible recipes always reserve
        // 1.
        var scripts = flexible ? Math.Max(
            1, input.NarrationWindowSeconds.Count > 0
                ? (int)Math.Ceiling(input.NarrationWindowSeconds.Count / 8d)
                : (int)Math.Ceiling(input0 / 100d)) : 1;
        // Each script is doubled to cover a draft and one revision; a manual script or a reusable
        // finished job reserves nothing.
        var scriptCalls = narration && !input.CompletedJobReusable && !input.ManualScript ? scripts * 2 : 0;
        Add(result, input.Settings, "script", "剧情解说文案", analysisKey, 0, scriptCalls, "次完整请求",
            null, narration
                ? volcEstimate
                    ? input.ManualScript ? "采用用户逐桥文案，不提交新写稿请求" : "火山短解说初稿及一次已知超长局部修订，未知受理不重发"
                    : "最多初稿及一次已知错误修订"
                : "已跳过解说", volcEstimate
                ? input.ManualScript
                    ? "逐字采用用户确认的各段短解说，不调用方舟重写文案；配音仍按当前转场窗口字符容量单独预留。文案格式或长度不符合窗口时会停止，不擅自改写或再次收费。"
                    : "火山方舟按真实对白生成桥接文案；预留初稿1次及已知超长段落的局部修订最多1次。简短完整句不因字数不足重写；不合格的语义或证据不会自动修订。未知受理不重发，修订也受用户确认的总预算约束。Token单价未在本合同中确认，需明确确认预算或保存单次预算价，不能当作免费。"
                : "真实对白文案初稿1次，仅完整成功答复存在已知字数/依据问题时最多修订1次；未知提交不重试。默认单价未知，不能套用其它供应商token价。");
        // At most one merged semantic call is reserved, and none if the finished job or the
        // existing editorial result can be reused.
        Add(result, input.Settings, "enhancements", "混剪增强合并分析", analysisKey, 0,
            options.Enhancements?.NeedsSemantic == true && !input.CompletedJobReusable && !input.EditorialReusable ? 1 : 0,
            "次完整请求", null,
            options.Enhancements?.NeedsSemantic == true ? "一次合并语义与构图建议，未知提交不重发" : "增强AI项已跳过",
            $"关键台词、剧情检查、开头方案、构图和发布文案共用一次{(volcEstimate ? "火山方舟" : "典名")}分析；新画面方案最多24个已选镜头、每镜头三帧合成一张图，最长边384像素；旧任务仍按原抽样合同。单价沿用当前分析模型预算设置；本地节奏、修改、历史比较不调用额外分析。");
        // The actual planned length is used when known, otherwise the full upper bound, so
        // unplanned jobs are priced at maximum capacity.
        var seconds = input.PlannedSeconds ?? input0;
        var outputLanguage = options.Delivery?.OutputLanguage;
        // English capacity applies for "en" or "auto", or when delivery is set without a language;
        // 120 s gives min(3000, 2700) = 2700 characters, versus min(1000, 504) = 504 otherwise.
        var englishCapacity = outputLanguage is "en" or "auto" ||
                              outputLanguage == null && options.Delivery != null;
        var narrationCharacters = Math.Min(englishCapacity ? 3000 : 1000,
            (int)Math.Ceiling(seconds * (englishCapacity ? 22.5 : 4.2)));
        if (volcEstimate) {
            // The content language is used when it is zh or en; otherwise zh is chosen only when
            // the output language is zh, and en in every other case.
            var capacityLanguage = input.ContentLanguage is "zh" or "en"
                ? input.ContentLanguage
                : outputLanguage == "zh" ? "zh" : "en";
            // Windows must be finite and positive, at most 8 of them for non-flexible recipes, and
            // together no more than about 64% of the priced seconds.
            if (input.NarrationWindowSeconds.Count > (flexible ? 100000 : 8) ||
                input.NarrationWindowSeconds.Any(value => !double.IsFinite(value) || value <= 0) ||
                input.NarrationWindowSeconds.Sum() > seconds * 0.64001) {
                throw new IOException("短解说计费时段不符合安全窗口合同。");
            }
            // Without narration options the ratio is 0.4; for 100 s the windows may then total at
            // most 44.0001 s, and more throws rather than under-pricing.
            var ratio = options.NarrationOptions?.Ratio ?? 0.4;
            if (input.NarrationWindowSeconds.Sum() > seconds * Math.Min(0.640001, ratio + 0.040001)) {
                throw new IOException("短解说窗口超过所选占比及4个百分点的安全余量，不能确认低估的费用。");
            }
            // The budget drops the tiny tolerance used in the check above and is only used when no
            // windows are locked.
            var budgetSeconds = seconds * Math.Min(0.64, ratio + 0.04);
            // Locked windows are priced one by one at the executor's hard cap; otherwise the
            // budget capacity gets padding of max(8, ceil(s/10)) segments when flexible, else 8,
            // at 2 characters each for English and 3 for Chinese, so 300 s in English adds 60.
            var characters = input.NarrationWindowSeconds.Count > 0
                ? input.NarrationWindowSeconds.Sum(window =>
                    V5TransitionNarration.MaximumBillableCharacters(capacityLanguage, window))
                : V5TransitionNarration.MaximumBillableCharacters(capacityLanguage, budgetSeconds) +
                  (flexible ? Math.Max(8, (int)Math.Ceiling(seconds / 10d)) : 8) * (capacityLanguage == "en" ? 2 : 3);
            Add(result, input.Settings, "speech", "火山自然短解说配音",
                "volcengine:seed-tts-2.0:character", 0,
                narration && !input.CompletedJobReusable ? characters : 0,
                "Unicode字符（含标点，每字一次）", 0.0003m,
                narration ? "按转场窗口与真实文案字符预留" : "已跳过配音",
                $"豆包语音合成2.0按0.0003元/Unicode字符预留，不把汉字重复算两次。目标占比{ratio:P0}；" +
                (input.NarrationWindowSeconds.Count <= 0
                    ? $"未锁计划时按{seconds:0.###}秒完整容量、目标占比加4个百分点（最多64%）及最多8段的最小字符余量预留。"
                    : $"已锁定{input.NarrationWindowSeconds.Count}段、共{input.NarrationWindowSeconds.Sum():0.###}秒，逐段应用与执行器相同的字符硬上限。") +
                $"当前按{(capacityLanguage == "en" ? "英文或语言未定" : "中文")}容量最多{characters}字符；最终按完整文案计费，未知提交不重发。");
        } else {
            // Units are twice the body characters because the worst case assumes every character
            // bills as 2: 504 characters give 1008 units × 0.00035 = 0.3528.
            Add(result, input.Settings, "speech", "MiniMax解说配音", SpeechKey, 0,
                narration && !input.CompletedJobReusable ? narrationCharacters * 2 : 0,
                "计费字符（汉字2，其它Rune1）", 0.00035m,
                narration ? "实际文案完成后按字符精算" : "已跳过配音",
                $"speech-2.8-hd，现有默认3.5元/万计费字符；尚无最终脚本时按{seconds:0.###}秒完整编排容量、最多{narrationCharacters}个正文字符，以全部为汉字的双字符计费规则保留最坏上限；英文实际按ASCII字符计费，锁定文案后收窄。目标时长不等于实际成片时长。");
        }
        var picture = options.Enhancements?.Picture;
        // Restore minutes are the policy's maximum repair seconds for the output plus 0.3 s,
        // divided by 60; a reusable finished job reserves nothing.
        if (picture is { CloudRestore: true }) {
            Add(result, input.Settings, "picture-restore", "火山弱画质片段修复 · 极速1080p30",
                "volcengine:mediakit:enhance-video-fast:1080p30:minute", 0,
                input.CompletedJobReusable ? 0m : (decimal)(V5PictureRestore.MaximumSeconds(seconds) + 0.3d) / 60m,
                "处理片段分钟", 0.4m, "只处理符合保守条件的较弱片段",
                "官方1080p、30fps基准0.4元/分钟；最多3段，累计不超过20秒或成片30%，额外0.3秒覆盖编码误差。未选中任何片段不提交，实际账单待核对。",
                "https://docs.volcengine.com/docs/Intelligentprocessing/video-tool-billing?lang=zh");
        }
        // AI music is priced only for the ai source when narration or an audio finish is
        // requested; without a plan 60 s is reserved, otherwise the service's requested duration
        // for the planned length.
        var aiMusic = options.Music?.Source == "ai" && (narration || options.AudioFinish != null);
        var aiMusicSeconds = input.PlannedSeconds is { } plannedMusicSeconds
            ? VolcAutoMixAiMusicService.RequestedDuration(plannedMusicSeconds)
            : 60;
        // Non-AI music passes an empty key and zero units, so its line costs 0 and never counts as
        // unknown.
        Add(result, input.Settings, "music", aiMusic ? "火山AI纯音乐" :
                options.Music?.Source == "local" ? "用户本地音乐" : "历史DSP/保留原混音",
            aiMusic ? MusicKey : "", 0,
            aiMusic && !input.CompletedJobReusable && !input.MusicReusable ? aiMusicSeconds : 0,
            aiMusic ? "成功生成秒（整次30或60秒）" : "本地处理",
            aiMusic ? 0.002m : 0m,
            input.MusicReusable ? "已核验现有来源文件与回执" : aiMusic ? "按整次生成预留" : "无云音乐生成费",
            aiMusic
                ? $"GenBGMForTime v5.0，每次固定30或60秒，本预估保留{aiMusicSeconds}秒；超过60秒仍按原执行器普通循环，不会声称生成整条新音乐。0.002元/成功生成秒，实扣待账单。"
                : "普通CPU选曲、循环/裁切、淡入淡出、讲话压低不调用音乐生成API；DSP不是AI音乐。",
            input.MusicEvidence);
        var delivery = options.Delivery;
        if (delivery != null) {
            // Delivery options are validated before any delivery line is added, so invalid
            // delivery settings throw instead of producing lines.
            V5Delivery.ValidateOptions(options);
            // Erase minutes add 0.15 s per started 300 s: 620 s gives 3 × 0.15, 620.45 / 60 =
            // 10.340833, which rounds up to 10.3409 at 1 per minute.
            Add(result, input.Settings, "subtitle-erase", "火山原字幕精细擦除",
                "volcengine:mediakit:erase-video-subtitle-pro:minute", 0,
                delivery.EraseOriginalSubtitles && !input.CompletedJobReusable
                    ? (decimal)(seconds + 0.15 * Math.Max(1d, Math.Ceiling(seconds / 300d))) / 60m
                    : 0m,
                "成片分钟", 1m, "按完整候选时长预留，最终账单待核对",
                "仅上传本轮剪出的候选，不上传三集全部内容擦除；失败或未知受理不自动重发。");
            // Volcengine narration captions reuse the synthesis word timings and reserve zero
            // units; the other provider re-recognizes the narration track in hours.
            Add(result, input.Settings, "narration-captions",
                volcEstimate ? "火山语音原生字幕时间" : "新解说字幕时间识别",
                volcEstimate ? "volcengine:tts-native-words" : "minimax:asr", 0,
                !volcEstimate && narration && delivery.NarrationCaptions && !input.CompletedJobReusable
                    ? (decimal)(seconds + 0.25) / 3600m
                    : 0m,
                volcEstimate ? "已有TTS词时间" : "小时（新解说音轨）",
                volcEstimate ? 0m : 2.5m,
                "实际时间戳，不按文字均分",
                volcEstimate
                    ? "使用本次火山合成已返回的全部句子与词时间，不再次上传解说做ASR；字幕排版是普通CPU处理，无额外语音识别费。"
                    : "只识别已经生成的解说音轨，未知提交不重发；识别文字仍需校对。");
        }
        // The visual mode falls back from options to the recipe to "source"; illustration reserves
        // at most 6 images at 0.6 each, and any mode not handled here blocks confirmation.
        var visual = options.VisualMode ?? recipe?.NewVisualStrategy ?? "source";
        if (visual == "illustrated") {
            var images = Math.Min(6, recipe?.MaxIllustrationImages ?? 6);
            Add(result, input.Settings, "illustration", "历史静态剧情漫绘",
                "volcengine:doubao-seedream-5-0-pro-260628:image", 0,
                input.CompletedJobReusable ? 0 : images, "张", 0.6m,
                "历史可执行策略，不是连续动作转绘",
                "固定已验证Pro单图2K尺寸档0.6元/张预算基准；未核验逐图成功缓存时保留全部上限，不能当作动态重绘能力。");
        } else if (visual is not ("source" or "cards" or "timeline")) {
            result.CanConfirm = false;
            result.Warnings.Add("当前画面策略未接入正式一键执行器，不能按已执行能力报价。");
        }
        // A zero-cost line that records local processing in the breakdown and adds nothing to the
        // totals.
        Add(result, input.Settings, "cpu", "场景切分、混剪、转场、转码与本地检测", "", 0, 0, "普通CPU", 0m,
            "无云生成费",
            "普通FFmpeg/OpenCV处理，不运行本地神经模型或GPU。勾选的原字幕擦除和新解说字幕按独立项目计费；未接入的抠像与生成式背景替换不计入此流程。");
        if (!hasRecipe) {
            result.Warnings.Add("尚未锁定可信制作方案，这只是本地预览；开始前必须为实际任务重估并确认。");
        }
        if (mode == "unknown") {
            result.CanConfirm = false;
            result.Warnings.Add("默认声音方案尚未锁定，不能确认完整费用范围。");
        }
        if (flexible && target > input0) {
            result.Warnings.Add($"目标{target:0.##}秒超过现有素材{input0:0.##}秒，实际只使用有依据的不同片段，不循环或补造画面。");
        }
        if (!input.PlanPrepared) {
            result.Warnings.Add($"输入共{result.InputSeconds:0.###}秒；目标{target:0.###}秒。为保留完整句子和镜头，实际编排可能超出目标但不超过{input0:0.###}秒；" +
                (volcEstimate ? "短解说配音按该容量及所选占比保守估计，锁定实际转场窗口后收窄。" : "配音上限按该完整容量估计，计划锁定后可收窄。"));
        }
        // An item is unknown only when it reserves units but has no price; in that case both
        // totals become null instead of treating the item as free.
        result.HasUnknownPrices = result.Lines.Any(line => line.UnitsMax > 0 && !line.MaximumCny.HasValue);
        result.KnownMinimumCny = result.Lines.Sum(line => line.MinimumCny ?? 0);
        result.KnownMaximumCny = result.Lines.Sum(line => line.MaximumCny ?? 0);
        result.TotalMinimumCny = result.HasUnknownPrices ? null : result.AlreadyReservedCny + result.KnownMinimumCny;
        result.TotalMaximumCny = result.HasUnknownPrices ? null : result.AlreadyReservedCny + result.KnownMaximumCny;
        if (result.HasUnknownPrices) {
            result.Warnings.Add("已知小计不是完整总价；未知项不按0元处理。可明确确认总预算上限后逐项确认，超过上限会在下一云调用前停止，可能无法完成整片。");
        }
        // This warning is added before fingerprinting so that the stored warnings are covered by
        // the hash.
        result.Warnings.Add("所有金额是预算预留估算，不是实扣账单；已发生/待确认预留另列且不会在恢复或重新确认时清零。");
        result.Fingerprint = EstimateHash(result);
        return result;
    }

    /// <summary>
    /// A saved user price overrides the default; a zero maximum forces both amounts to 0, so
    /// unpriced items that are skipped never count as unknown.
    /// </summary>
    private static void Add(
        V4AutoMixCostEstimateResult result, BudgetSettings settings, string id, string name,
        string key, decimal minimum, decimal maximum, string unit, decimal? defaultPrice,
        string state, string basis, string evidence = "") {
        var price = settings.UnitPrices.TryGetValue(key, out var userPrice) ? userPrice : defaultPrice;
        // Per-request and per-image prices are rounded up before multiplying (0.12345 × 3 gives
        // 0.1235 × 3 = 0.3705); all other units multiply first and then round up.
        result.Lines.Add(new V4AutoMixCostLine {
            Id = id, Name = name, PriceKey = key, UnitsMin = minimum, UnitsMax = maximum,
            Unit = unit, UnitPrice = price,
            MinimumCny = maximum == 0 ? 0m : price.HasValue ? Round(minimum * price.Value) : null,
            MaximumCny = maximum == 0 ? 0m : price.HasValue
                ? (unit is "次完整请求" or "张" ? Round(price.Value) * maximum : Round(price.Value * maximum)) : null,
            State = state,
            Basis = basis + (settings.UnitPrices.ContainsKey(key) ? " 当前使用用户保存的预算单价覆盖默认价。" : ""),
            CacheEvidence = evidence
        });
    }

    /// <summary>
    /// Covers every result field except Fingerprint itself, including lines and warnings, so any
    /// edit to a stored estimate makes the recomputed hash differ.
    /// </summary>
    private static string EstimateHash(V4AutoMixCostEstimateResult result) => Hash(new {
        result.Revision, result.JobId, result.InputFingerprint, result.PriceFingerprint,
        result.RecipeHash, result.AnalysisModel, result.InputSeconds, result.RequestedOutputSeconds,
        result.PlannedOutputSeconds,
        result.OutputUpperBoundSeconds, result.MaximumCandidateShots, result.EffectiveAudioMode,
        result.AlreadyReservedCny, result.KnownMinimumCny, result.KnownMaximumCny,
        result.TotalMinimumCny, result.TotalMaximumCny, result.HasUnknownPrices, result.CanConfirm,
        result.Lines,
        result.Warnings
    });

    /// <summary>
    /// Excludes Fingerprint, which is assigned from this value and later rechecked against it.
    /// </summary>
    private static string ApprovalHash(V4AutoMixCostApproval approval) => Hash(new {
        approval.Revision, approval.JobId, approval.EstimateFingerprint, approval.InputFingerprint,
        approval.MaximumCny, approval.AlreadyReservedAtConfirmation, approval.UnknownPricesAcknowledged,
        approval.ApprovedAt
    });

    /// <summary>Records the exact semantic estimate and whole-job cap shown to the user.</summary>
    internal static void Confirm(
        V4AutoMixJob job,
        V4AutoMixCostEstimateResult estimate,
        decimal userMaximumCny,
        bool acknowledgeUnknownPrices = false) {
        // A zero cap is allowed only when all prices are known and the total maximum is 0; the cap
        // must cover what is already reserved, and unknown prices require explicit
        // acknowledgement.
        if (!estimate.CanConfirm || estimate.JobId != job.Id || estimate.Fingerprint != EstimateHash(estimate) ||
            estimate.InputFingerprint != CurrentBinding(job) ||
            userMaximumCny is < 0 or > 100_000m ||
            userMaximumCny == 0m && (estimate.HasUnknownPrices || estimate.TotalMaximumCny != 0m) ||
            userMaximumCny < estimate.AlreadyReservedCny ||
            (estimate.HasUnknownPrices && !acknowledgeUnknownPrices)) {
            throw new BudgetNotSubmittedException("请重新核对当前费用预估、未知项目和包含既有预留的总预算上限；尚未提交AI。");
        }
        var approval = new V4AutoMixCostApproval {
            JobId = job.Id,
            EstimateFingerprint = estimate.Fingerprint,
            InputFingerprint = estimate.InputFingerprint,
            MaximumCny = userMaximumCny,
            AlreadyReservedAtConfirmation = estimate.AlreadyReservedCny,
            UnknownPricesAcknowledged = acknowledgeUnknownPrices,
            ApprovedAt = DateTimeOffset.UtcNow
        };
        approval.Fingerprint = ApprovalHash(approval);
        // The estimate is stored as a JSON deep copy, so later changes to the caller's object
        // cannot alter what was approved.
        job.CostEstimate = JsonSerializer.Deserialize<V4AutoMixCostEstimateResult>(
            JsonSerializer.Serialize(estimate, JsonStore.Options), JsonStore.Options)!;
        job.CostApproval = approval;
    }

    /// <summary>Fail-closed check used before any global AI or packaging submission.</summary>
    internal static bool IsApprovalCurrent(V4AutoMixJob job, V4AutoMixCostEstimateResult estimate) {
        // Besides validating the stored approval, it requires that the estimate passed in is the
        // one approved and still matches the current binding; IOException, ArgumentException and
        // InvalidOperationException are turned into false.
        try {
            ValidateApproval(job);
            return estimate.Fingerprint == EstimateHash(estimate) &&
                   job.CostApproval!.EstimateFingerprint == estimate.Fingerprint &&
                   estimate.InputFingerprint == CurrentBinding(job);
        } catch (Exception error) when (error is IOException or ArgumentException or InvalidOperationException) {
            return false;
        }
    }

    /// <summary>
    /// Recomputes the binding from the job's own options and session sources; empty reuse and
    /// evidence strings are enough because Binding ignores them.
    /// </summary>
    private static string CurrentBinding(V4AutoMixJob job) =>
        Binding(job.Id, job.Options, job.RecipeSnapshot,
            CurrentModel(job.RecipeSnapshot, job.Options),
            job.Session.Sources.Select(source => new V4AutoMixCostSource(
                source.Info.Path, source.Hash, source.Number, source.Info, "", "") {
                AttemptId = source.SpeechAttemptId
            }).ToArray());

    /// <summary>
    /// Re-derives every hash from the stored data; an approval dated more than 5 minutes in the
    /// future is rejected, but an older one never expires here.
    /// </summary>
    private static void ValidateApproval(V4AutoMixJob job) {
        var approval = job.CostApproval;
        var estimate = job.CostEstimate;
        if (approval is null || estimate is null || approval.Revision != Revision || estimate.Revision != Revision ||
            approval.JobId != job.Id || estimate.JobId != job.Id ||
            approval.MaximumCny is < 0 or > 100_000m ||
            approval.MaximumCny == 0m && (estimate.HasUnknownPrices || estimate.TotalMaximumCny != 0m) ||
            approval.AlreadyReservedAtConfirmation < 0 || approval.MaximumCny < approval.AlreadyReservedAtConfirmation ||
            approval.ApprovedAt == default ||
            approval.ApprovedAt > DateTimeOffset.UtcNow.AddMinutes(5) ||
            approval.Fingerprint != ApprovalHash(approval) ||
            estimate.Fingerprint != EstimateHash(estimate) ||
            approval.EstimateFingerprint != estimate.Fingerprint ||
            approval.InputFingerprint != CurrentBinding(job) ||
            estimate.InputFingerprint != approval.InputFingerprint ||
            (estimate.HasUnknownPrices && !approval.UnknownPricesAcknowledged)) {
            throw new BudgetNotSubmittedException("本次费用确认缺失或时长、素材顺序、方案、模型已经变化。请按当前任务重新估价并确认；尚未提交下一次AI。");
        }
    }

    /// <summary>Starts an asynchronous whole-job scope through all retries for the same item.</summary>
    internal static IDisposable Enforce(V4AutoMixJob job) {
        ArgumentNullException.ThrowIfNull(job);
        var approval = job.CostApproval;
        // A job without an approval still gets a scope, with an empty fingerprint and a cap of 0,
        // which BeforeReserveAsync later rejects; the current value is kept as Parent so scopes
        // can nest.
        var scope = new Enforcement(job, approval?.Fingerprint ?? "", approval?.MaximumCny ?? 0m,
            approval?.InputFingerprint ?? "", Active.Value);
        Active.Value = scope;
        return new Scope(scope);
    }

    /// <summary>Pair the exact selected cloud operation and its deterministic estimate, cap and reservation ledger.</summary>
    internal static async Task BeforeReserveAsync(
        Guid taskId, SpendingQuote quote, decimal estimate, IReadOnlyList<SpendingEntry> entries,
        CancellationToken token) {
        // Without an active scope, no checks run at all; HasActiveScope lets callers detect this
        // case.
        var enforcement = Active.Value;
        if (enforcement is null) {
            return;
        }
        token.ThrowIfCancellationRequested();
        var job = enforcement.Job;
        ValidateApproval(job);
        // The approval must be the same one captured by Enforce, so confirming again while a scope
        // is active stops further calls until a new scope is started.
        if (taskId != job.Id || job.CostApproval!.Fingerprint != enforcement.ApprovalFingerprint ||
            enforcement.InputFingerprint != CurrentBinding(job)) {
            throw new BudgetNotSubmittedException("费用确认上下文或任务已经变化，尚未提交下一次AI。");
        }
        // The budget check runs before the persisted-state check and the re-hashing of sources;
        // any failure throws before the reservation is made.
        CheckReservation(job.CostEstimate!, enforcement.MaximumCny, taskId, quote, estimate, entries);
        await V4AutoMix.VerifyPersistedAsync(job, token);
        foreach (var source in job.Session.Sources) {
            if (!await MatchesFileAsync(source.Info.Path, source.Hash, token)) {
                throw new BudgetNotSubmittedException("原视频已变化或移走，费用确认失效；尚未提交下一次AI。");
            }
        }
    }

    /// <summary>Current reserved, partial, unknown-settlement or confirmed-spend amount for this job.</summary>
    internal static decimal Reserved(IReadOnlyList<SpendingEntry> entries, Guid taskId) {
        // Every entry for the task counts except those marked as confirmed not charged; one
        // negative entry throws instead of letting it offset real spend.
        var active = entries.Where(entry => entry.TaskId == taskId && entry.State != "确认未扣费").ToArray();
        if (active.Any(entry => entry.Estimated < 0)) {
            throw new BudgetNotSubmittedException("预算账本存在负预留，不能忽略已发生费用继续提交。");
        }
        return active.Sum(entry => entry.Estimated);
    }

    /// <summary>Verifies quote and adds a global task cap over all reservation states.</summary>
    internal static void CheckReservation(
        V4AutoMixCostEstimateResult estimate, decimal limit, Guid taskId, SpendingQuote quote,
        decimal amount, IReadOnlyList<SpendingEntry> entries) {
        // A cap of 0 passes ValidateApproval but fails here, and a quote whose price key matches
        // no line with positive units is refused, so items estimated at zero cannot be reserved.
        if (estimate.JobId != taskId || amount <= 0 || limit is <= 0 or > 100_000m ||
            quote.Units <= 0 || !estimate.Lines.Any(line => line.PriceKey == quote.PriceKey && line.UnitsMax > 0)) {
            throw new BudgetNotSubmittedException("下一项调用不在已确认的费用方案内，尚未提交。");
        }
        var reserved = Reserved(entries, taskId);
        // For example, 3.2 already reserved plus 1.0 next against a cap of 4 gives 4.2 and throws;
        // reaching the cap exactly is allowed.
        if (reserved + amount > limit) {
            throw new BudgetNotSubmittedException($"本任务已预留{reserved:0.####}元，下一项预计{amount:0.####}元，超过用户确认的总上限{limit:0.####}元；尚未提交，不会自动追加预算。此前已生成内容与预留保留。");
        }
    }

    /// <summary>
    /// Snapshot of the approval fingerprint, cap and binding taken when the scope started, plus the
    /// scope it replaced.
    /// </summary>
    private sealed record Enforcement(
        V4AutoMixJob Job,
        string ApprovalFingerprint,
        decimal MaximumCny,
        string InputFingerprint,
        Enforcement? Parent);

    /// <summary>
    /// Dispose is idempotent and restores the parent only while this scope is still the current
    /// value, so disposing an outer scope first leaves the inner one in place.
    /// </summary>
    private sealed class Scope(Enforcement current) : IDisposable {
        private bool disposed;

        public void Dispose() {
            if (disposed) {
                return;
            }
            disposed = true;
            if (ReferenceEquals(Active.Value, current)) {
                Active.Value = current.Parent;
            }
        }
    }
}

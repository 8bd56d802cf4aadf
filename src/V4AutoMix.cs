/*
 * Runs a one-click short-drama mix job from options to exported file. Options are checked and
 * normalised, the sources are probed and imported into a production session, and candidate clips
 * are derived from them. A plan is then chosen by random selection, cloud analysis or rules, and a
 * candidate video is rendered, measured, written up in a hashed report and copied out after
 * re-verification. The job JSON and its session file are guarded by a per-file in-process
 * semaphore plus an exclusive lock file. Mutating entry points take that lease and save through
 * SaveCoreAsync, which refuses to write if the file on disk no longer hashes to PersistedHash.
 * Stage names, the CandidatesPrepared and PlanPrepared flags and errors are saved as work
 * advances, so a resumed run skips the preparation and planning steps it already finished.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace VideoWorkbench;

internal static class V4AutoMix
{
    /// <summary>
    /// Printed in the HTML report header next to the report's creation time.
    /// </summary>
    internal const string Version = "5.5.1";
    /// <summary>
    /// One semaphore per job file name, compared case-insensitively, so two operations in this
    /// process on the same job file contend for the same gate. The shown code only adds entries; it
    /// never removes them.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds both halves of the job lock: the in-process semaphore slot and the open lock-file
    /// handle. DisposeAsync closes the file before releasing the semaphore, so the next in-process
    /// caller can open the lock file again.
    /// </summary>
    private sealed class Lease : IAsyncDisposable
    {
        private SemaphoreSlim gate;
        private FileStream file;
        public Lease(SemaphoreSlim gate, FileStream file) => (this.gate, this.file) = (gate, file);
        public ValueTask DisposeAsync()
        {
            file.Dispose();
            gate.Release();
            return ValueTask.CompletedTask;
        }
    }
    /// <summary>
    /// Tries the semaphore with a zero timeout, so a second concurrent operation on the same job
    /// fails at once with an IOException instead of queueing. It then opens the lock file with
    /// FileShare.None, which makes another process holding that file fail here too. If opening the
    /// file throws, the semaphore is released before rethrowing, so a failed attempt never leaves
    /// the gate held.
    /// </summary>
    private static async Task<Lease> LockAsync(V4AutoMixJob job, CancellationToken token)
    {
        var gate = Gates.GetOrAdd(job.FileName, _ => new SemaphoreSlim(1, 1));
        if (!await gate.WaitAsync(0, token)) throw new IOException("这个一键任务正在执行，请等待或暂停后再操作。");
        try
        {
            return new(gate, new FileStream(Path.Combine(job.Session.Folder, "一键执行.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None));
        }
        catch { gate.Release(); throw; }
    }
    /// <summary>
    /// Uppercase hex SHA-256 of the UTF-8 bytes. It is used both for option fingerprints and for
    /// comparing saved file text with PersistedHash.
    /// </summary>
    private static string HashText(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    /// <summary>
    /// The fingerprint depends on the serializer settings in JsonStore.Options, so any change to
    /// any serialized option property changes the hash that Validate compares.
    /// </summary>
    private static string OptionsHash(V4AutoMixOptions options) => HashText(JsonSerializer.Serialize(options, JsonStore.Options));
    /// <summary>
    /// Rejects null options first, then checks each enumerated string against a fixed set: aspect,
    /// audio mode and visual mode (null allowed). After that it delegates to the delivery,
    /// narration, enhancement, transition, music and original-sound validators. All failures
    /// surface as IOException.
    /// </summary>
    private static void ValidateOptions(V4AutoMixOptions options)
    {
        if (options is null || !V5DurationPolicy.Valid(options.TargetSeconds) ||
            options.OutputAspect is not ("source" or "9:16" or "16:9" or "1:1") ||
            options.AudioMode is not ("server" or "original" or "narration") ||
            options.VisualMode is not (null or "source" or "cards" or "timeline" or "illustrated"))
            throw new IOException("请检查目标时长、画面比例和声画策略。");
        V5Delivery.ValidateOptions(options);
        if (options.SpeechProvider is not (null or "volcengine")) throw new IOException("当前混剪只支持火山语音服务。");
        if (options.NarrationOptions is not null) V5TransitionNarration.ValidateOptions(options.NarrationOptions);
        V5MixEnhancements.ValidateOptions(options);
        V4MixTransitions.Validate(options.TransitionMode);
        V4AutoMixMusic.Validate(options.Music);
        // Original-audio jobs may only carry music when an AudioFinish block is present.
        if (options.AudioMode == "original" && options.Music is not null && options.AudioFinish is null) throw new IOException("无解说配乐需要新版声音整理流程，请新建常用方案任务。");
        // The flag passed here is true for any mode other than "original", so an unresolved
        // "server" mode counts as true. Validate and CreateAsync later call this again with the
        // resolved mode compared against "narration".
        V4OriginalSound.Validate(options.OriginalSound, options.AudioMode != "original");
        if (options.MixStrategy is not (null or "highlight" or "random")) throw new IOException("请选择高光混剪或随机混剪。");
    }
    /// <summary>
    /// Consistency check run before every save, run, load and readiness check. It ties the job to
    /// its session by version 1, a non-empty Id equal to the session Id, and a SessionPath that
    /// resolves to the same full path as the session file. It then requires each audio, music,
    /// strategy and confirmation choice stored in the session to equal the job's options. A
    /// mismatch in any one of them stops the job rather than quietly adopting the session's value.
    /// </summary>
    private static void Validate(V4AutoMixJob job)
    {
        if (job.Version != 1 || job.Session is null || job.Id == Guid.Empty || job.Id != job.Session.Id ||
            Path.GetFullPath(job.SessionPath) != Path.GetFullPath(job.Session.FileName))
            throw new IOException("一键任务与原编排不匹配，请打开完整主任务。");
        ValidateOptions(job.Options);
        V4AutoMixRecipes.Validate(job.RecipeSnapshot);
        job.Session.Validate();
        // OptionsFingerprint is taken when the job is created or its music is updated. Any later
        // edit to Options that does not also refresh the fingerprint is rejected here.
        if (job.OptionsFingerprint != OptionsHash(job.Options)) throw new IOException("本任务的处理选择已经变化，请新建一键任务，已有分析、编排和成片保留。");
        var linkedGate = job.Session.Editorial;
        // Only checked when an editorial plan exists. Its enhancement options must hash the same
        // as the job's current enhancement options.
        if (linkedGate is not null && V5MixEnhancements.Hash(linkedGate.Options) != V5MixEnhancements.Hash(job.Options.Enhancements))
            throw new IOException("增强选项与保存的任务不同，请恢复原选择。");
        var validatedRecipe = job.RecipeSnapshot.Recipe;
        // Resolves the effective audio mode: "server" defers to the recipe's AudioStrategy, and
        // every comparison below uses this resolved value. Example: AudioMode "server" with recipe
        // AudioStrategy "narration" gives "narration".
        var validatedAudio = job.Options.AudioMode == "server" ? validatedRecipe.AudioStrategy : job.Options.AudioMode;
        if (job.Session.SpeechProvider != job.Options.SpeechProvider || V5TransitionNarration.OptionsHash(job.Session.NarrationOptions) != V5TransitionNarration.OptionsHash(job.Options.NarrationOptions))
            throw new IOException("火山服务或解说设置与保存的任务不同，请新建修订任务；原结果保留。");
        V4OriginalSound.Validate(job.Options.OriginalSound, validatedAudio == "narration");
        if (V4OriginalSound.SelectionFingerprint(job.Options.OriginalSound) != V4OriginalSound.SelectionFingerprint(job.Session.OriginalSound))
            throw new IOException("同期原声选择与保存任务不一致，请恢复原任务；不会沿用旧混音。");
        if (V4AutoMixMusic.SelectionFingerprint(job.Options.Music) != V4AutoMixMusic.SelectionFingerprint(job.Session.Music))
            throw new IOException("背景音乐选择与保存的任务不一致，请恢复原任务。");
        if (job.Session.MixStrategy != job.Options.MixStrategy)
            throw new IOException("混剪方案与用户保存的选择不一致，请恢复原任务。");
        if (job.Session.EpisodesConfirmed != job.Options.EpisodesConfirmed)
            throw new IOException("分集关联确认与用户保存的选择不一致，请核对集序和原任务。");
        if (job.Session.TransitionMode != job.Options.TransitionMode)
            throw new IOException("镜头转场与用户保存的选择不一致，请恢复原任务。");
        // A session that did not request narration must not carry a narration audio rebuild.
        if (!job.Session.NarrationRequested && job.Session.AudioRebuild is not null)
            throw new IOException("已跳过解说的任务不能使用新解说混音，请恢复原来的声音选择。");
        if (job.Session.NarrationRequested != (validatedAudio == "narration"))
            throw new IOException("任务的AI剧情解说状态与用户保存的选择不一致；不会擅自生成文案或配音，请恢复原任务。");
        // Mirrors the value CreateAsync writes into the session. The recipe's narrative strategy
        // applies only to narration jobs that are not random mixes. Example: resolved "narration"
        // with MixStrategy "random" gives null, and with "highlight" it gives
        // recipe.NarrativeEditStrategy.
        var expectedNarrative = validatedAudio == "narration" && job.Options.MixStrategy != "random"
            ? validatedRecipe.NarrativeEditStrategy : null;
        // The job value must be null or "source-story-v1", and the session value must equal it.
        // When the recipe names a source strategy, the session must hold that name if dialogue is
        // recognised and null otherwise. Because CreateAsync writes the literal "source-story-v1",
        // a recipe with a different name makes dialogue-recognising jobs fail this check.
        if (job.SourceEditStrategy is not null and not "source-story-v1" ||
            job.Session.SourceEditStrategy != job.SourceEditStrategy ||
            validatedRecipe.SourceEditStrategy is not null &&
              job.Session.SourceEditStrategy != (job.Options.RecognizeDialogue ? validatedRecipe.SourceEditStrategy : null))
            throw new IOException("真实镜头策略与锁定的制作方案不一致，请恢复原任务。");
        // A non-null narrative strategy also requires narration and a "source" visual strategy,
        // which matches the CreateAsync rule that dynamic narrative uses real footage.
        if (job.Session.NarrativeEditStrategy != expectedNarrative ||
            expectedNarrative is not null && (!job.Session.NarrationRequested || V4AutoMixVisual.Strategy(job) != "source"))
            throw new IOException("动态剧情策略与锁定的制作方案或声音模式不一致，请恢复原任务；已有结果保留。");
        // Plan checks run only after planning; before that the plan is not yet meaningful.
        if (job.PlanPrepared) V4DynamicNarrativeEdit.ValidatePlan(job.Session, job.Session.Plan);
        if (job.PlanPrepared) V4LowCostSourceEdit.ValidatePlan(job.Session, job.Session.Plan);
        // Between one source and the recipe's MaxSources. Excess sources are rejected, never
        // trimmed.
        if (job.Session.Sources.Count < 1 || job.Session.Sources.Count > validatedRecipe.MaxSources)
            throw new IOException("素材超出制作方案的处理容量，请分组后新建任务；不会截掉后半段。");
        V5DurationPolicy.ValidateInput(validatedRecipe, job.Session.Sources.Select(source => source.Info.Duration).ToArray(), job.Options.TargetSeconds);
    }
    /// <summary>
    /// Performs no locking, so callers must already hold the lease. Writes use optimistic
    /// concurrency. If the file exists, it must be at most 2,000,000 bytes and hash to
    /// PersistedHash; an empty PersistedHash while the file exists means it was never loaded here
    /// and is refused. If the file is missing but PersistedHash is set, the file was moved, and the
    /// write is refused as well. A first save needs both a missing file and an empty hash.
    /// </summary>
    private static async Task SaveCoreAsync(V4AutoMixJob job, CancellationToken token)
    {
        Validate(job);
        if (File.Exists(job.FileName))
        {
            if (new FileInfo(job.FileName).Length > 2_000_000 || job.PersistedHash.Length == 0 ||
                HashText(await File.ReadAllTextAsync(job.FileName, token)) != job.PersistedHash)
                throw new IOException("一键任务已被另一窗口更新，请重新打开，避免覆盖已完成工作。");
        }
        else if (job.PersistedHash.Length > 0) throw new IOException("一键任务文件已移动，原记录不会被覆盖。");
        var json = JsonSerializer.Serialize(job, JsonStore.Options);
        // The 1,800,000-byte cap sits below the 2,000,000-byte read limit used by LoadAsync and
        // VerifyPersistedAsync, so anything saved can be read back.
        if (Encoding.UTF8.GetByteCount(json) > 1_800_000)
            throw new IOException("一键任务记录超过保存容量，原成片保留。");
        await JsonStore.SaveAsync(job.FileName, job, token);
        // Set only after a successful write. The next save compares the file's text with this
        // hash, so the check holds only if JsonStore.SaveAsync writes exactly this serialized
        // text.
        job.PersistedHash = HashText(json);
    }
    /// <summary>
    /// Public save path: takes the lease, then runs the validated conditional save.
    /// </summary>
    internal static async Task SaveAsync(V4AutoMixJob job, CancellationToken token = default)
    {
        await using var lease = await LockAsync(job, token);
        await SaveCoreAsync(job, token);
    }
    /// <summary>
    /// Builds a new job. It validates the raw options, takes the recipe snapshot (fetched when not
    /// supplied), deep-copies and normalises the options, and enforces the cross-field audio and
    /// visual rules. It then checks the file list, probes each file, checks the total duration, and
    /// imports the files into a new session. Session fields are copied from the options so that
    /// Validate's comparisons hold, and the session is saved before the job that points at it.
    /// Every throw before the import happens before any session is created.
    /// </summary>
    internal static async Task<V4AutoMixJob> CreateAsync(IReadOnlyList<string> files, V4AutoMixOptions options, Action<string> progress, CancellationToken token, string? root = null, V4AutoMixRecipeSnapshot? recipeSnapshot = null)
    {
        ValidateOptions(options);
        var snapshot = recipeSnapshot ?? await V4AutoMixRecipes.FetchAsync(progress, token);
        V4AutoMixRecipes.Validate(snapshot);
        var recipe = snapshot.Recipe;
        // A JSON round trip makes a deep copy, so setting TargetSeconds and RecognizeDialogue
        // below never changes the caller's object.
        options = JsonSerializer.Deserialize<V4AutoMixOptions>(JsonSerializer.Serialize(options, JsonStore.Options), JsonStore.Options)!;
        // The recipe default replaces the user's target. The second ValidateOptions call below
        // re-checks the new value.
        if (options.UseServerDefaults) options.TargetSeconds = recipe.DefaultTargetSeconds;
        var audioModeBeforeSource = options.AudioMode == "server" ? recipe.AudioStrategy : options.AudioMode;
        V4OriginalSound.Validate(options.OriginalSound, audioModeBeforeSource == "narration");
        if (options.Delivery?.NarrationCaptions == true && audioModeBeforeSource != "narration")
            throw new IOException("新解说字幕需要启用AI解说，尚未提交任何请求。");
        // The visual preference is the explicit VisualMode first, then the recipe's
        // NewVisualStrategy, then "source".
        var visualPreference = options.VisualMode ?? recipe.NewVisualStrategy ?? "source";
        if (options.Music is not null && audioModeBeforeSource != "narration" && options.AudioFinish is null)
            throw new IOException("替换背景音乐需要新解说模式；原声模式没有独立声源分离，尚未提交任何请求。");
        if (recipe.NarrativeEditStrategy is not null && audioModeBeforeSource == "narration" && visualPreference != "source")
            throw new IOException("动态剧情使用真实视频镜头，请选择保留原片画面；本轮不使用静态图说或漫绘代替人物动作。");
        if (visualPreference != "source" && audioModeBeforeSource != "narration")
            throw new IOException("剧情图说、事件线和剧情漫绘需要有对白依据的新解说，请选择新解说声画策略；尚未提交任何请求。");
        if (audioModeBeforeSource == "narration")
        {
            if (!options.UseCloudAnalysis) throw new IOException("新解说重构需要云端对白与分析，请启用云端AI；尚未提交任何请求。");
            // Narration always turns on dialogue recognition. The session's Mode and
            // SourceEditStrategy below depend on this flag.
            options.RecognizeDialogue = true;
        }
        ValidateOptions(options);
        // Allows at most min(10, MaxSources) files, and duplicates are detected
        // case-insensitively. Example: MaxSources 4 with 5 files fails, and the message asks for 1
        // to 4.
        if (files.Count < 1 || files.Count > recipe.MaxSources ||
            files.Count > 10 || files.Distinct(StringComparer.OrdinalIgnoreCase).Count() != files.Count)
            throw new IOException($"请导入1至{Math.Min(10, recipe.MaxSources)}份不同的短剧分集。");
        // EpisodesConfirmed is nullable, and only an explicit true allows several episodes.
        if (files.Count > 1 && options.EpisodesConfirmed != true)
            throw new IOException("请先确认这些视频属于同一部短剧，并核对列表集序；不会擅自把不同剧情混在一起。");
        var engine = new Transcoder();
        var seconds = 0d;
        foreach (var file in files)
        {
            token.ThrowIfCancellationRequested();
            var info = await engine.ProbeAsync(file, token);
            // Every file must be a non-HDR video with a positive duration. The first file that
            // fails aborts the whole import.
            if (info.Kind != MediaKind.Video || info.Hdr || info.Duration <= 0) throw new IOException("一键基础版需要 SDR 视频，请检查：" + Path.GetFileName(file));
            // Recipes that are not flexible cap each recognised file at 500 seconds.
            if (!V5DurationPolicy.Flexible(recipe) && options.RecognizeDialogue && info.Duration > 500)
                throw new IOException("旧制作方案的识别入口仅支持500秒。请新建分段处理任务，已有结果保留。");
            seconds += info.Duration;
        }
        // Passes the summed duration as a one-element array, whereas Validate passes one duration
        // per source.
        V5DurationPolicy.ValidateInput(recipe, [seconds], options.TargetSeconds);
        var session = await V4ShortDramaProduction.CreateAsync(root);
        await V4ShortDramaProduction.ImportAsync(session, files, progress, token);
        // The default name uses the local time as month-day_hour-minute.
        session.Name = "一键精选_" + DateTimeOffset.Now.ToString("MMdd_HHmm", CultureInfo.InvariantCulture);
        session.Mode = options.RecognizeDialogue ? "剧情精剪" : "画面高光";
        session.NarrationRequested = audioModeBeforeSource == "narration";
        session.SpeechProvider = options.SpeechProvider;
        session.NarrationOptions = audioModeBeforeSource == "narration" ? V5TransitionNarration.Clone(options.NarrationOptions) : null;
        // Must stay in step with expectedNarrative in Validate: the value is set only for
        // narration jobs that are not random mixes.
        session.NarrativeEditStrategy = session.NarrationRequested && options.MixStrategy != "random" ? recipe.NarrativeEditStrategy : null;
        // This literal is what Validate compares against the job and the recipe.
        session.SourceEditStrategy = options.RecognizeDialogue ? "source-story-v1" : null;
        session.TransitionMode = options.TransitionMode;
        session.EpisodesConfirmed = options.EpisodesConfirmed;
        session.MixStrategy = options.MixStrategy;
        session.Music = V4AutoMixMusic.Clone(options.Music);
        session.OriginalSound = V4OriginalSound.Clone(options.OriginalSound);
        session.TargetSeconds = options.TargetSeconds;
        session.OutputAspect = options.OutputAspect;
        // The output frame rate is fixed at "30".
        session.OutputRate = "30";
        V4ShortDramaDedup.ApplyPreset(session.Dedup, recipe.VisualPreset);
        // Chooses the analysis directive: the dynamic narrative instruction when that edit is
        // enabled, otherwise the recipe's dialogue or highlight instruction, depending on
        // recognition.
        var directive = V4DynamicNarrativeEdit.Enabled(session) ? V4DynamicNarrativeEdit.InstructionFor(session) :
            options.RecognizeDialogue ? recipe.DialogueInstruction : recipe.HighlightInstruction;
        // Joins the recipe instruction, the directive and a fixed real-footage constraint (only
        // when a source strategy is set) with newlines. Empty parts are dropped, so no blank lines
        // appear.
        session.Requirements = string.Join("\n", new[]
        {
            recipe.Instruction, directive,
            session.SourceEditStrategy is not null
              ? "只使用当前视频或用户明确确认为同一短剧的分集组内的真实动态镜头，不混合未经确认的剧集。保留原声时按分集列表顺序和原时间选择完整对白及必要上下文；启用新解说后才允许有说明的叙述重排。目标时长是参考，不机械删除已经选定的起因、回应或结尾来凑时长。"
              : ""
        }.Where(value => value.Length > 0));
        // The same 2000-character ceiling bounds the revision notes RunAsync appends later.
        if (session.Requirements.Length > 2000) throw new IOException("方案的合并选段要求超过2000字，请缩短方案提示词。");
        // The session is saved first so that SessionPath and the session's PersistedHash exist
        // before the job refers to them.
        await session.SaveAsync(token);
        var job = new V4AutoMixJob
        {
            Id = session.Id,
            Session = session,
            SessionPath = session.FileName,
            Options = JsonSerializer.Deserialize<V4AutoMixOptions>(JsonSerializer.Serialize(options, JsonStore.Options), JsonStore.Options)!,
            RecipeSnapshot = snapshot,
            SourceEditStrategy = session.SourceEditStrategy
        };
        // The fingerprint is taken from the stored copy, which Validate recomputes on every later
        // save.
        job.OptionsFingerprint = OptionsHash(job.Options);
        // This first save succeeds because the job file does not exist yet and PersistedHash is
        // still empty.
        await SaveAsync(job, token);
        return job;
    }
    /// <summary>
    /// Only accepts a job file literally named "一键任务.v4auto" whose recorded session path is the
    /// fixed session file in the same directory. The session is loaded from that expected path, not
    /// from the stored one. PersistedHash is taken from the exact text read, so the first save
    /// detects later outside edits. A job that already has a report must also pass full readiness
    /// checks before it is returned.
    /// </summary>
    internal static async Task<V4AutoMixJob> LoadAsync(string file, CancellationToken token = default)
    {
        file = Path.GetFullPath(file);
        if (!File.Exists(file) || new FileInfo(file).Length > 2_000_000) throw new IOException("一键任务不存在或记录过大。");
        var text = await File.ReadAllTextAsync(file, token);
        var job = JsonSerializer.Deserialize<V4AutoMixJob>(text, JsonStore.Options) ?? throw new IOException("一键任务为空。");
        var expectedSession = Path.Combine(Path.GetDirectoryName(file)!, "短剧混剪.v4drama");
        // The stored path is normalised and compared ordinally, including case, with a path built
        // from the job file's own directory.
        if (Path.GetFileName(file) != "一键任务.v4auto" || Path.GetFullPath(job.SessionPath) != expectedSession)
            throw new IOException("请选择原始完整一键任务，不接受跨目录替换的编排。");
        job.Session = await V4ShortDramaProduction.LoadAsync(expectedSession);
        job.PersistedHash = HashText(text);
        Validate(job);
        if (job.Report is not null) await VerifyReadyAsync(job, token);
        return job;
    }
    /// <summary>
    /// Every source must still exist, hash to its recorded Hash and probe to a value equal to its
    /// stored Info. The first mismatch aborts before any report is reused or any cloud step runs.
    /// </summary>
    private static async Task VerifySourcesAsync(V4AutoMixJob job, CancellationToken token)
    {
        foreach (var source in job.Session.Sources)
        {
            if (!File.Exists(source.Info.Path) ||
                await ProjectTransport.HashAsync(source.Info.Path, token) != source.Hash ||
                await new Transcoder().ProbeAsync(source.Info.Path, token) != source.Info)
                throw new IOException("原视频已变化或移走，请恢复原片；不会使用旧报告或再次提交 AI。");
        }
    }
    /// <summary>
    /// Checks that both saved files still hash to what this process last wrote or read: the session
    /// file (cap 20,000,000 bytes) and the job file (cap 2,000,000 bytes). It is called before each
    /// cloud stage to catch edits made from another window in the meantime.
    /// </summary>
    internal static async Task VerifyPersistedAsync(V4AutoMixJob job, CancellationToken token)
    {
        if (!File.Exists(job.Session.FileName) || new FileInfo(job.Session.FileName).Length > 20_000_000 ||
            HashText(await File.ReadAllTextAsync(job.Session.FileName, token)) != job.Session.PersistedHash ||
            !File.Exists(job.FileName) || new FileInfo(job.FileName).Length > 2_000_000 ||
            HashText(await File.ReadAllTextAsync(job.FileName, token)) != job.PersistedHash)
            throw new IOException("任务已在其它窗口更改，请重新打开；不会基于旧编排提交 AI 或导出旧报告。");
    }
    /// <summary>
    /// Picks evenly spaced items and always includes the first and last when maximum is at least 2.
    /// Example: 10 values with maximum 4 gives indices round(k*9/3) = 0, 3, 6, 9. Maximum 1 takes
    /// the middle item (index 5 of 10), and maximum 0 yields nothing. Lists no longer than maximum
    /// are returned as they are.
    /// </summary>
    private static IEnumerable<T> EvenSample<T>(IReadOnlyList<T> values, int maximum)
    {
        if (values.Count <= maximum) return values;
        if (maximum == 1) return [values[values.Count / 2]];
        return Enumerable.Range(0, maximum).Select(index =>
            values[(int)Math.Round(index * (values.Count - 1d) / (maximum - 1))]);
    }
    /// <summary>
    /// Spreads the sample across sources. With fewer than two sources, or more sources than slots,
    /// it falls back to EvenSample. Otherwise each source gets maximum / groups slots (integer
    /// division), and the leftover slots are filled by an even sample of the unpicked shots.
    /// Example: maximum 10 with 3 sources gives 3 each, then 1 more from the rest. The result keeps
    /// the input order.
    /// </summary>
    private static List<V4ShortDramaShot> EpisodeSample(IReadOnlyList<V4ShortDramaShot> values, int maximum)
    {
        var groups = values.GroupBy(shot => shot.SourceId).ToArray();
        if (groups.Length < 2 || groups.Length > maximum) return EvenSample(values, maximum).ToList();
        var quota = maximum / groups.Length;
        var selected = groups.SelectMany(group => EvenSample(group.ToArray(), quota)).ToHashSet();
        foreach (var shot in EvenSample(values.Where(shot => !selected.Contains(shot)).ToArray(), Math.Max(0, maximum - selected.Count))) selected.Add(shot);
        return values.Where(selected.Contains).ToList();
    }
    /// <summary>
    /// Returns at once if candidates were already prepared. Otherwise it runs recognition, language
    /// preparation and scene detection per source, then builds candidates from merged dialogue cues
    /// or from split scene shots. It sets aside candidates longer than the output capacity, gives
    /// the rest deterministic Ids, chooses a subset, and merges it into the session's shots. The
    /// session is saved before the job flag, so an interruption in between reruns this method, and
    /// the Id-based dedupe stops it adding the same shots twice.
    /// </summary>
    private static async Task PrepareCandidatesAsync(V4AutoMixJob job, Action<string> progress, CancellationToken token)
    {
        if (job.CandidatesPrepared) return;
        var session = job.Session;
        var recipe = job.RecipeSnapshot.Recipe;
        if (job.Options.RecognizeDialogue)
        {
            // A source with a saved raw reply still pending and no cues or segments is recovered
            // from that reply instead of being recognised again.
            foreach (var source in session.Sources)
                if (source.Cues.Count == 0 && source.DialogueSegments.Count == 0 && source.SpeechRaw.Length > 0 && source.SpeechPending)
                    await V4ShortDramaCloud.RecoverRecognitionAsync(session, source.Id, progress, token);
                else await V4ShortDramaCloud.RecognizeAsync(session, source.Id, progress, token);
        }
        await V5ContentLanguage.PrepareAsync(job, progress, token);
        foreach (var source in session.Sources)
            await V4ShortDramaProduction.DetectScenesAsync(session, source.Id, progress, token, recipe.SceneThreshold, 1000);
        var candidates = new List<V4ShortDramaShot>();
        // Sets the longest span merged dialogue may reach. Flexible recipes use max(12,
        // min(target, capacity) / slots * 1.25); other recipes use max(12, MaxShotSeconds).
        // Example: target 600, capacity 600, recognition on and 40 candidate slots gives
        // 600/40*1.25 = 18.75 s, while target 120 gives 3.75, which is raised to 12.
        var cueMergeGap = V5DurationPolicy.Flexible(recipe)
            ? Math.Max(12d, Math.Min(job.Options.TargetSeconds, V5DurationPolicy.OutputCapacity(session, recipe)) /
                (job.Options.RecognizeDialogue ? recipe.MaxCandidateShots : Math.Min(recipe.MaxCandidateShots, recipe.MaxVisualImages)) * 1.25)
            : Math.Max(12, recipe.MaxShotSeconds);
        foreach (var source in session.Sources)
        {
            // Dialogue candidates are used when dialogue is recognised, the source has dialogue,
            // and either narration is off or transition narration is on. Otherwise the source
            // falls through to scene candidates.
            if (job.Options.RecognizeDialogue && (!session.NarrationRequested || V5TransitionNarration.Enabled(session)) && V4ShortDramaCloud.Dialogue(source).Count > 0)
            {
                foreach (var cue in V4ShortDramaCloud.Dialogue(source).OrderBy(cue => cue.Start).ToArray())
                {
                    // The last candidate overall, which may belong to another source, so the merge
                    // test checks SourceId.
                    var previous = candidates.LastOrDefault();
                    // Merges a cue into the previous candidate when the two are from the same
                    // source and the cue starts within 0.15 s of the previous end, or the recipe
                    // is flexible with a target above 180 s. The cue must also overlap the
                    // candidate, or the merged span must stay within cueMergeGap. Example:
                    // previous 10.0–14.0 and cue 14.1–16.0 with a gap of 12 gives 14.0 ≥ 13.95 and
                    // a span of 6, so the candidate becomes 10.0–16.0.
                    if (previous is not null && previous.SourceId == source.Id &&
                        (previous.End >= cue.Start - 0.15 ||
                         (V5DurationPolicy.Flexible(recipe) && job.Options.TargetSeconds > 180)) &&
                        (cue.Start < previous.End || cue.End - previous.Start <= cueMergeGap))
                    {
                        // Max keeps the end from shrinking when a cue lies inside the previous
                        // span.
                        previous.End = Math.Max(previous.End, cue.End);
                        continue;
                    }
                    candidates.Add(new()
                    {
                        SourceId = source.Id,
                        Start = cue.Start,
                        End = cue.End,
                        Title = "对白段 " + (candidates.Count + 1),
                        Origin = "dialogue",
                        Description = "依据真实句子边界，保留原声；对白识别仍需试听核对。"
                    });
                }
                // A source that produced dialogue candidates gets no scene candidates.
                continue;
            }
            foreach (var shot in session.Shots.Where(shot => shot.SourceId == source.Id && shot.Origin == "scene").OrderBy(shot => shot.Start))
            {
                // Splits each scene shot into equal parts no longer than the limit. Flexible
                // recipes use the larger of MaxShotSeconds and cueMergeGap. Example: a 25 s shot
                // with limit 10 gives 3 parts of about 8.33 s. Parts shorter than 0.75 s are
                // dropped.
                var parts = (int)Math.Ceiling(shot.Seconds / (V5DurationPolicy.Flexible(recipe) ? Math.Max(recipe.MaxShotSeconds, cueMergeGap) : recipe.MaxShotSeconds));
                for (var i = 0; i < parts; i++)
                {
                    var start = shot.Start + shot.Seconds * i / parts;
                    var end = shot.Start + shot.Seconds * (i + 1) / parts;
                    if (end - start >= 0.75) candidates.Add(new()
                    {
                        SourceId = source.Id,
                        Start = start,
                        End = end,
                        Title = "画面候选 " + (candidates.Count + 1),
                        Origin = "scene",
                        Description = "画面切换与长度约束产生的候选，未证明完整动作或剧情。"
                    });
                }
            }
        }
        // Stops before any selection or save when no candidate exists.
        if (candidates.Count == 0) throw new IOException("未找到可用片段，原视频与任务保留，请检查素材。");
        job.CandidateCount = candidates.Count;
        // A single merged group longer than the output capacity cannot be placed without cutting
        // sentences, so it is kept out of selection. It still counts in CandidateCount and
        // produces a warning.
        var singleCueGroups = candidates.Where(shot => shot.Seconds > V5DurationPolicy.OutputCapacity(session, recipe)).ToArray();
        if (singleCueGroups.Length != 0)
            job.PreparationWarnings.Add($"{singleCueGroups.Length}个重叠对白段整体超过成片容量，没有截断句子，也未送入本轮建议。请在高级编排中人工处理。");
        var eligibleCandidates = candidates.Except(singleCueGroups).ToList();
        if (eligibleCandidates.Count == 0) throw new IOException("完整对白段超出当前方案时长容量，请人工分组，不会截断句子提交分析。");
        // Scene-driven sessions, or any source without dialogue, also limit the sample to the
        // recipe's MaxVisualImages.
        var needsVisualBudget = session.Mode != "剧情精剪" || session.Sources.Any(source => V4ShortDramaCloud.Dialogue(source).Count == 0);
        var maxCandidates = Math.Min(recipe.MaxCandidateShots, needsVisualBudget ? recipe.MaxVisualImages : recipe.MaxCandidateShots);
        // Id = the first 16 bytes of a SHA-256 over the job id, source id, round-trip start and
        // end, origin and recipe snapshot hash. A rerun with the same inputs therefore produces
        // the same Ids, which the dedupe against session.Shots below relies on.
        foreach (var shot in candidates)
            shot.Id = new(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("|",
                job.Id, shot.SourceId, shot.Start.ToString("R", CultureInfo.InvariantCulture),
                shot.End.ToString("R", CultureInfo.InvariantCulture), shot.Origin, job.RecipeSnapshot.Hash))).AsSpan(0, 16));
        var random = job.Options.MixStrategy == "random";
        // The random path maps the returned Ids back to candidates, and Single throws if any Id is
        // not among the eligible ones. Otherwise the sample is spread per episode when episodes
        // are confirmed, and taken evenly otherwise.
        var selected = random ? V4RandomMixPlan.Select(session, eligibleCandidates, job.Options.TargetSeconds, V5DurationPolicy.OutputCapacity(session, recipe)).Select(id => eligibleCandidates.Single(shot => shot.Id == id)).ToList()
            : session.EpisodesConfirmed == true ? EpisodeSample(eligibleCandidates, maxCandidates) : EvenSample(eligibleCandidates, maxCandidates).ToList();
        var selectedIds = selected.Select(shot => shot.Id).ToHashSet();
        // Flexible recipes store only the chosen candidates; other recipes store every candidate,
        // including oversize ones. Shots whose Id already exists are skipped.
        var addition = (V5DurationPolicy.Flexible(recipe) ? selected : candidates).Where(shot => session.Shots.All(existing => existing.Id != shot.Id)).ToList();
        // The session is capped at 2000 shots; the addition is refused rather than cut.
        if (addition.Count + session.Shots.Count > 2000)
            throw new IOException("候选片段过多，请分组处理；不会截断保存。");
        session.Shots.AddRange(addition);
        // Resets Selected on every session shot, including detected scene shots, so only this
        // selection is marked.
        foreach (var shot in session.Shots) shot.Selected = selectedIds.Contains(shot.Id);
        // A random mix sends nothing to analysis, so the analysed count is 0.
        job.AnalyzedCandidateCount = random ? 0 : selected.Count;
        await session.SaveAsync(token);
        job.CandidatesPrepared = true;
        await SaveCoreAsync(job, token);
        progress(random ? $"全范围产生{candidates.Count}个候选，按当前任务固定种子抽取{selected.Count}段，无高光模型调用，恢复时不会重新随机" : $"全范围产生{candidates.Count}个候选，本次抽取{selected.Count}个用于建议，不代表全片语义审查");
    }
    /// <summary>
    /// Main pipeline. Under the lease it validates the job, opens spending and cost scopes keyed to
    /// the job, re-checks the saved files and sources, and returns an existing report after
    /// verifying it. Otherwise it prepares candidates and a plan (each only once), renders and
    /// rebuilds the candidate, checks picture and audio over the full length, builds and writes the
    /// report and verifies it. Stage is saved before each phase. Any failure is recorded as paused
    /// (cancellation) or pending and then rethrown.
    /// </summary>
    internal static async Task<V4AutoMixReport> RunAsync(V4AutoMixJob job, Action<string> progress, CancellationToken token, IV4ShortDramaAnalysisService? service = null)
    {
        await using var lease = await LockAsync(job, token);
        Validate(job);
        // Spending entries recorded in this scope are later filtered by TaskId == job.Id for the
        // cost finding.
        using var spendingScope = Spending.Scope(job.Id);
        using var costScope = V4AutoMixCostEstimate.Enforce(job);
        try
        {
            await VerifyPersistedAsync(job, token);
            await VerifySourcesAsync(job, token);
            if (job.Report is not null)
            {
                await VerifyReadyAsync(job, token);
                progress("已恢复当前完整成片和报告，没有重复 AI 或检测");
                return job.Report;
            }
            // The workspace check runs before planning and again before rendering.
            V5DurationPolicy.CheckWorkspace(job);
            await V4AutoMixMusic.PreflightAsync(job.Session.Music, token);
            job.Stage = "分析素材";
            job.LastError = "";
            await SaveCoreAsync(job, token);
            progress("1/5 · 分析素材与场景边界");
            await PrepareCandidatesAsync(job, progress, token);
            await V5ContentLanguage.PrepareAsync(job, progress, token);
            // Once PlanPrepared is saved, resumed runs skip planning and every analysis request in
            // it.
            if (!job.PlanPrepared)
            {
                if (job.Options.MixStrategy == "random")
                {
                    job.Stage = "随机编排";
                    await SaveCoreAsync(job, token);
                    progress("2/5 · 按任务固定种子组合真实片段，不重复、不截句、不调用高光分析");
                    // Builds the plan with the same random selector used during candidate
                    // preparation, applied only to shots still marked Selected.
                    job.Session.Plan = V4RandomMixPlan.Select(job.Session, job.Session.Shots.Where(shot => shot.Selected).ToArray(), job.Options.TargetSeconds, V5DurationPolicy.OutputCapacity(job.Session, job.RecipeSnapshot.Recipe));
                }
                else if (job.Options.UseCloudAnalysis)
                {
                    await VerifyPersistedAsync(job, token);
                    job.Stage = "云端选段";
                    await SaveCoreAsync(job, token);
                    progress("2/5 · 云端分析真实抽样并选择高光，不使用本地 AI");
                    // If a reply was saved but still needs checking, it is recovered from the
                    // stored raw response instead of sending a new analysis request.
                    if (job.Session.Analysis.State == "需核对结果" && job.Session.Analysis.RawResponse.Length > 0)
                        await V4ShortDramaCloud.RecoverAnalysisAsync(job.Session, progress, token);
                    else
                        await V4ShortDramaCloud.AnalyzeAsync(job.Session, progress, token, service, job.RecipeSnapshot.Recipe.PreferredAnalysisModel.Length == 0 ? null : job.RecipeSnapshot.Recipe.PreferredAnalysisModel);
                    var recipe = job.RecipeSnapshot.Recipe;
                    // minimumSeconds = min(min(target, capacity) * MinimumOutputRatio, total
                    // selected seconds), so the goal never exceeds the footage offered. Example:
                    // target 120, capacity 200 and ratio 0.6 give 72, but only 60 s of selected
                    // shots lowers it to 60.
                    var minimumSeconds = Math.Min(Math.Min(job.Options.TargetSeconds, V5DurationPolicy.OutputCapacity(job.Session, recipe)) * recipe.MinimumOutputRatio,
                        job.Session.Shots.Where(shot => shot.Selected).Sum(shot => shot.Seconds));
                    var firstSeconds = job.Session.Analysis.RecommendedShotIds.Sum(id => job.Session.Shots.Single(shot => shot.Id == id).Seconds);
                    // Requests a revised selection only for narration without dynamic narrative.
                    // The recommendation must fall short of the minimum and contain few shots
                    // (count*10 below the minimum, e.g. 5 shots → 50 < 72). The revision count
                    // must also be under the recipe maximum. SelectionRevisions is saved before
                    // each request, so resumed runs never exceed that maximum.
                    while (job.Session.NarrationRequested && !V4DynamicNarrativeEdit.Enabled(job.Session) && firstSeconds + 0.001 < minimumSeconds &&
                           job.Session.Analysis.RecommendedShotIds.Count * 10 < minimumSeconds && job.SelectionRevisions < recipe.MaximumSelectionRevisions)
                    {
                        job.SelectionRevisions++;
                        var note = $"\n选段质量修订{job.SelectionRevisions}：上一建议实际仅{firstSeconds:0.##}秒，未满足目标。请精确累加Seconds，在现有真实且不重复的镜头中重新选择约{minimumSeconds:0.##}至{job.Options.TargetSeconds:0.##}秒，保留可理解的冲突发展与收尾。素材不支持时不要虚构或重复，warnings如实说明。";
                        // Each note is appended to Requirements, and the 2000-character cap set in
                        // CreateAsync applies to the combined text.
                        if (job.Session.Requirements.Length + note.Length > 2000) throw new IOException("方案修订提示超过容量，请调整制作提示词；已有答复保留。");
                        job.Session.Requirements += note;
                        await job.Session.SaveAsync(token);
                        await SaveCoreAsync(job, token);
                        progress("首轮建议时长不足，进行一次已记录的选段修订；未知提交不重复请求");
                        await V4ShortDramaCloud.AnalyzeAsync(job.Session, progress, token, service, recipe.PreferredAnalysisModel.Length == 0 ? null : recipe.PreferredAnalysisModel);
                        firstSeconds = job.Session.Analysis.RecommendedShotIds.Sum(id => job.Session.Shots.Single(shot => shot.Id == id).Seconds);
                    }
                    V4ShortDramaProduction.ApplyRecommendation(job.Session);
                }
                else V4ShortDramaProduction.UseSelected(job.Session);
                // Trims or extends the plan before it is saved and flagged as prepared, so a
                // failure here leaves PlanPrepared false and planning runs again on the next
                // attempt.
                FinalizePlan(job);
                await job.Session.SaveAsync(token);
                job.PlanPrepared = true;
                await SaveCoreAsync(job, token);
            }
            V5DurationPolicy.CheckWorkspace(job);
            await V5MixEnhancements.PrepareAsync(job, progress, token);
            await SaveCoreAsync(job, token);
            job.Stage = "制作待检成片";
            await SaveCoreAsync(job, token);
            progress("3/5 · 生成完整候选，保留原素材与已成功分析");
            V4AutoMixNarrationResult? narration = null;
            // Narration audio is built only when requested, and the result is stored on the
            // session, where Validate checks that narration was requested.
            if (job.Session.NarrationRequested)
            {
                await VerifyPersistedAsync(job, token);
                progress("生成有事实依据的新解说和独立配乐，同期声按当前选择处理");
                job.Session.AudioRebuild = narration = await V4AutoMixNarration.PrepareAsync(job.Session, job.RecipeSnapshot.Recipe, progress, token);
                await job.Session.SaveAsync(token);
            }
            // Each later stage takes the newest output as input: base candidate, then the optional
            // visual rebuild, the optional audio finish and the optional delivery. A stage
            // returning null is simply skipped in the chains below.
            var originalCandidate = await V4ShortDramaProduction.PrepareCandidateAsync(job.Session, progress, token);
            await VerifyPersistedAsync(job, token);
            job.VisualRebuild = await V4AutoMixVisual.PrepareAsync(job, originalCandidate, progress, token);
            job.AudioFinish = await V5AudioFinish.PrepareAsync(job, job.VisualRebuild?.OutputPath ?? originalCandidate, progress, token);
            await SaveCoreAsync(job, token);
            job.Delivery = await V5Delivery.PrepareAsync(job, job.AudioFinish?.OutputPath ?? job.VisualRebuild?.OutputPath ?? originalCandidate, progress, token, new VolcMediaKitClient());
            job.CandidatePath = job.Delivery?.OutputPath ?? job.AudioFinish?.OutputPath ?? job.VisualRebuild?.OutputPath ?? originalCandidate;
            // The hash chain has the same order as the path chain and falls back to the session
            // ExportHash for the base candidate. VerifyReadyAsync recomputes this same chain.
            job.CandidateHash = job.Delivery?.OutputHash ?? job.AudioFinish?.OutputHash ?? job.VisualRebuild?.OutputHash ?? job.Session.ExportHash;
            // Taken after all outputs are fixed. It names the audio-check folder and must still
            // match when the checks finish and whenever the report is verified.
            job.PlanFingerprint = V4AutoMixVisual.Fingerprint(job);
            await SaveCoreAsync(job, token);
            job.Stage = "完整检测";
            await SaveCoreAsync(job, token);
            progress("4/5 · 检测完整候选的画面与整条音轨");
            var visual = await V4ShortDramaDedup.CheckAsync(V4AutoMixVisual.ComparisonSession(job), job.CandidatePath, progress, token, generatedVisualCandidate: job.VisualRebuild is not null);
            // The report is only built when the check covers the whole plan: not a preview, and
            // within 0.15 s of the planned length.
            if (visual.IsPreview || Math.Abs(visual.ComparedSeconds - visual.FullPlanSeconds) > 0.15)
                throw new IOException("本次检测未覆盖完整成片，不生成可导出的完整报告。");
            var audio = await V4AudioReuse.CompareAsync(
                visual.BaselinePath, job.CandidatePath,
                Path.Combine(job.Session.Folder, "音轨检测", job.PlanFingerprint[..20]), progress, token);
            // Both checks must name the same candidate and baseline, the candidate file must still
            // hash to CandidateHash, and the plan fingerprint must be unchanged. Otherwise the two
            // results cannot be merged into one report.
            if (visual.CandidateHash != job.CandidateHash || audio.CandidateHash != job.CandidateHash ||
                visual.BaselineHash != audio.BaselineHash ||
                await ProjectTransport.HashAsync(job.CandidatePath, token) != job.CandidateHash || job.PlanFingerprint != V4AutoMixVisual.Fingerprint(job))
                throw new IOException("画面与音轨检测的证据不一致，不能合并为导出报告；已有结果保留。");
            await V5PictureQuality.PrepareAsync(job, progress, token);
            var report = BuildReport(job, visual, audio);
            V5AudioFinish.AddReport(job, report);
            V5PictureQuality.AddReport(job, report);
            var actualSpend = (await Spending.EntriesAsync()).Where(entry => entry.TaskId == job.Id).ToArray();
            report.Findings.Add(new()
            {
                Dimension = "本任务AI费用",
                Status = "预算预留，实际账单待核对",
                Evidence = actualSpend.Length == 0 ? "本任务没有新增AI预算记录；复用已有对白或分析不代表其历史费用为零。" :
                    string.Join("；", actualSpend.Select(entry => $"{entry.Name}：{entry.Estimated:0.####}元（{entry.State}）")) + $"。合计预留{actualSpend.Sum(entry => entry.Estimated):0.####}元。",
                Suggestion = "这里记录本任务的预算预留，不是上游实扣或用户售价；共享识别缓存的历史费用未重复计入。"
            });
            report.CandidateMd5 = await Transcoder.Md5Async(job.CandidatePath, token);
            foreach (var source in job.Session.Sources) report.FileFingerprints.Add(new()
            {
                SourcePath = source.Info.Path,
                SourceSha256 = source.Hash,
                SourceMd5 = await Transcoder.Md5Async(source.Info.Path, token),
                BytesDiffer = source.Hash != job.CandidateHash
            });
            // Any source whose SHA-256 equals the candidate's means the output bytes were not
            // rebuilt, and the run stops before writing a report.
            if (report.FileFingerprints.Any(item => !item.BytesDiffer)) throw new IOException("成片与原文件的SHA256没有变化，文件重建未达要求，请核对任务。");
            var rebuildDescription = job.VisualRebuild?.Strategy == "illustrated" ? "画面编码为H.264，已有AAC新混音原样复制，MP4重新封装" : "经过H.264/AAC重新编码、MP4重新封装";
            report.Findings.Add(new()
            {
                Dimension = "文件指纹", Status = "已重建并验证变化",
                Evidence = $"成片{rebuildDescription}，清除继承的元数据与章节；与{report.FileFingerprints.Count}个输入文件的SHA256均不同。成片MD5：{report.CandidateMd5}；SHA256：{job.CandidateHash}。",
                Suggestion = "字节指纹变化只说明文件不同，不能代替画面、声音和内容的相似度判断。"
            });
            report.CompletedActions.Add((job.VisualRebuild?.Strategy == "illustrated" ? "编码新画面，原样复制已成功的新混音" : "重新编码音视频") + "、清理继承的容器元数据与章节，并记录输入/输出SHA256及MD5指纹");
            var poster = Path.Combine(Path.GetDirectoryName(job.CandidatePath)!, Path.GetFileNameWithoutExtension(job.CandidatePath) + "_poster.jpg");
            // Seeks 0.6 s in, or half the length for very short outputs. Example: a 1.0 s
            // candidate uses 0.5 s.
            var offset = Math.Min(0.6, visual.FullPlanSeconds / 2);
            // Extracts one frame scaled to fit inside 640×640 while keeping the aspect ratio,
            // overwriting any earlier poster.
            await ProcessRunner.RunAsync(new Transcoder().Ffmpeg,
                ["-v", "error", "-nostdin", "-y", "-ss", offset.ToString("0.######", CultureInfo.InvariantCulture), "-i",
                    job.CandidatePath, "-frames:v", "1", "-vf", "scale=640:640:force_original_aspect_ratio=decrease", poster],
                job.Session.Folder, token);
            if (!File.Exists(poster) || new FileInfo(poster).Length == 0) throw new IOException("完整成片封面未生成，请恢复任务继续；成片保留。");
            report.CandidatePoster = poster;
            report.CandidatePosterHash = await ProjectTransport.HashAsync(poster, token);
            await V5MixEnhancements.PrepareExtrasAsync(job, report, progress, token);
            progress("5/5 · 生成导出报告，未替用户确认效果或导出");
            // The report is written and attached, then verified against every file it cites,
            // before the stage becomes ready for viewing.
            await WriteReportAsync(job, report, token);
            job.Report = report;
            await VerifyReadyAsync(job, token);
            job.Stage = "待查看报告";
            await SaveCoreAsync(job, token);
            return report;
        }
        catch (Exception ex)
        {
            // Cancellation is shown as paused; every other error leaves the job pending with a
            // user-facing reason.
            job.Stage = ex is OperationCanceledException ? "已暂停" : "待处理";
            job.LastError = DramaMixResponse.Safe(StudioUserText.Reason(ex));
            // Saves with CancellationToken.None so the error state is written even after
            // cancellation. An IOException from that save is ignored so the original exception is
            // the one rethrown.
            try { await SaveCoreAsync(job, CancellationToken.None); }
            catch (IOException) { }
            throw;
        }
    }
    /// <summary>
    /// Builds the report in a fixed order: header fields, delivery additions, picture, source,
    /// sound, background, structure, technical, narration and transition findings, then actions,
    /// warnings and limitations. Visual-rebuild findings replace or remove entries added earlier,
    /// and a source-to-output time mapping comes last. The method only reads job, session and check
    /// results; it writes no files.
    /// </summary>
    private static V4AutoMixReport BuildReport(V4AutoMixJob job, V4ShortDramaDedupReport visual, V4AudioReuseReport audio)
    {
        var session = job.Session;
        var recipe = job.RecipeSnapshot.Recipe;
        var report = new V4AutoMixReport
        {
            NarrativeEditStrategy = session.NarrativeEditStrategy,
            Fingerprint = job.PlanFingerprint,
            CandidatePath = job.CandidatePath,
            CandidateHash = job.CandidateHash,
            ComparedSeconds = visual.ComparedSeconds,
            SourceSeconds = session.Sources.Sum(source => source.Info.Duration),
            VisualReportPath = visual.FilePath,
            AudioReportPath = audio.FilePath
        };
        V5Delivery.AddReport(job, report);
        // The picture is known to come directly from source shots when no visual rebuild happened
        // and the plan is non-empty.
        var directPicture = job.VisualRebuild is null && session.Plan.Count > 0;
        var directPictureEvidence = $"与同编排未处理基线的粗描述符参考分：视频 {Score(visual.AlignedVideoScore)}，图像采样 {Score(visual.AlignedImageScore)}；参考视频提示线 {recipe.WarningAlignedVideoScore:0.##}/100。视频分数按画面40%、运动45%、时长15%加权，使用有限采样、全局色彩和运动统计，不同内容也可能得到高分。分数不是相同像素的比例，不是人物身份或剧情语义匹配结果，也不是平台重复概率。";
        report.Summary = $"{session.Sources.Count}份视频 → {session.Plan.Count}个片段 → {visual.FullPlanSeconds:0.##}秒完整候选；制作方案 {recipe.Revision}。";
        report.Conclusion = directPicture
            ? "已知剪辑来源表明成片仍直接使用原片镜头，这一事实独立于相似分数。技术检查完成，尚不能确认平台重复概率或去重达标，请播放成片后决定导出。"
            : job.VisualRebuild is not null
                ? "新画面已生成，剧情依据仍来自原素材。直接原帧覆盖记录与相似分数分别解释；技术检查完成，尚不能确认平台重复概率或去重达标，请播放成片后决定导出。"
                : "完整候选与报告已生成，当前来源记录不足以判断直接原帧覆盖情况。技术检查完成，尚不能确认平台重复概率或去重达标，请播放成片后决定导出。";
        // Replaces the conclusion when the checked length is below min(target, capacity) *
        // MinimumOutputRatio. Example: target 120, capacity 100 and ratio 0.5 flag anything under
        // 50 s.
        if (visual.FullPlanSeconds < Math.Min(job.Options.TargetSeconds, V5DurationPolicy.OutputCapacity(job.Session, recipe)) * recipe.MinimumOutputRatio)
            report.Conclusion = $"本轮时长仅{visual.FullPlanSeconds:0.##}秒，未达到目标内容容量，请先改善编排。检测完成不代表内容质量达标。";
        report.Findings.Add(new()
        {
            Dimension = "画面",
            Status = visual.AlignedVideoScore >= recipe.WarningAlignedVideoScore ? "参考分达到提示线，需回看" :
                     visual.AlignedVideoScore is null ? "参考分无法测量，需回看" : "参考分未达提示线，仍需回看",
            Evidence = directPictureEvidence,
            Suggestion = "高分不能单独证明内容相同，低分也不能证明复用已消除；请结合已知来源和实际画面判断，不以镜像、调色或裁剪后的分数作为去重达标依据。"
        });
        report.Findings.Add(new()
        {
            Dimension = "画面来源",
            Status = directPicture ? "已知直接使用原片镜头" : job.VisualRebuild is not null ? "画面重新绘制，剧情仍有来源" : "直接原帧来源记录不足",
            Evidence = "本任务保存" + session.Plan.Count + "个选段的源文件SHA256、原片起止时间与成片起止时间，详见下方来源映射；来源覆盖记录 " +
                       $"{visual.OriginalPicturePercent:0.##}%，最长连续来源范围 {visual.LongestSourceRunSeconds:0.##} 秒。" +
                       (directPicture ? "已知使用原镜头的事实来自剪辑记录，不依赖算法分数。" : job.VisualRebuild is not null ? "本执行路径重新绘制整片，下方映射表示剧情资料依据，不能当作新画面与原片逐帧对齐的证据。" : "未据此推断成片没有使用原片。"),
            Suggestion = "来源覆盖记录按源文件与剪辑时间范围统计，不表示保留了多少原画面像素或画面面积，也不判断人物身份、剧情相同程度或平台审核结果。"
        });
        // The original sound counts as kept only when narration audio exists and either an
        // original-sound selection or a positive enhancement lead is set.
        var keepsOriginalSound = session.AudioRebuild is not null &&
            (session.OriginalSound is not null || V5MixEnhancements.Lead(session) > 0);
        report.Findings.Add(new()
        {
            Dimension = "声音",
            Status = audio.SimilarityPercent >= recipe.WarningAudioReuseScore ? "原混音复用明显" : audio.SimilarityPercent is null ? "无法出分" : "已比较整条混音",
            Evidence = audio.Summary,
            Suggestion = session.AudioRebuild is not null
                ? keepsOriginalSound ? "本轮新解说为主，低音量保留同期人声与环境混音；请核对重叠对白和主次响度。混音相似度不等于声纹识别。" : "本轮使用有对白依据的新解说，并关闭整条原混音；请试听内容准确性、声音自然度和响度。混音相似度不等于声纹识别。"
                : "本轮保留原片混音，没有执行角色换声；混音比较不等于声纹识别。需要新解说时应另行生成并试听。"
        });
        report.Findings.Add(new()
        {
            Dimension = "背景音",
            Status = job.AudioFinish?.Music is not null ? "原声与新配乐混合，旧配乐未分离" :
                     keepsOriginalSound ? (session.OriginalSound?.Ducking == "voice-v2" ? "同期原声正常保留，解说时压低，结束恢复" : "低音量保留同期混音，可能残留原配乐") :
                     session.AudioRebuild is not null ? "旧混音关闭，换成独立新配乐" : "未单独判断与替换",
            Evidence = job.AudioFinish?.Music is not null ? "保留原混音并添加新配乐；对白较响时自动压低新音乐，旧配乐可能仍存在。" :
                       keepsOriginalSound ? V4OriginalSound.Evidence(session) :
                       session.AudioRebuild is not null ?
                           "新解说与独立配乐混音，原对白、原音乐、原环境音与音效全部关闭。" :
                           "对白、音乐和环境音没有拆分；当前执行器未接入经验证的云端分轨，因此不能分别报告背景音乐复用率。",
            Suggestion = "没有实现只移除原音乐并保留对白和环境音的云端分轨；不能据此单独报告原背景音乐的相似分数。"
        });
        var randomMix = job.Options.MixStrategy == "random";
        report.Findings.Add(new()
        {
            Dimension = "混剪方案与结构",
            Status = randomMix ? "随机混剪，未做高光判断" : job.Options.UseCloudAnalysis ? "高光混剪 · 云端抽样建议，需回看" : "规则选段，未做语义判断",
            Evidence = randomMix ? $"从{job.CandidateCount}个真实候选按当前任务ID固定种子抽取{session.Plan.Count}段，不放回、不截句，最长连续来源{visual.LongestSourceRunSeconds:0.##}秒。没有调用高光分析；恢复当前任务不会重新随机，另建任务才更换组合。" : $"共{job.CandidateCount}个候选，选取{job.AnalyzedCandidateCount}个作为建议输入，采用{session.Plan.Count}段。最长连续使用同一源片 {visual.LongestSourceRunSeconds:0.##} 秒。" + (job.Options.UseCloudAnalysis ? session.Analysis.Summary : "没有调用云端分析，不能宣称已识别剧情高光。"),
            Suggestion = "播放完整候选检查开头、动作完整性与衔接；随机组合和抽样建议都不能证明剧情完整或平台去重达标。"
        });
        report.Findings.Add(new()
        {
            Dimension = "技术检查", Status = "完整成片检查完成",
            Evidence = $"{visual.FullPlanSeconds:0.##}秒完整候选经过渲染、H.264/AAC输出校验和完整解码；候选SHA256：{job.CandidateHash}。",
            Suggestion = "技术可播放与内容创作质量分开判断，查看报告后才复制导出同一份文件。"
        });
        report.Findings.Add(new()
        {
            Dimension = "AI剧情解说",
            Status = session.NarrationRequested ? "已开启" : "已跳过，保留原对白",
            Evidence = session.AudioRebuild is null
                ? job.AudioFinish?.Music is not null ? "用户跳过剧情解说，保留原对白并加入所选新配乐；旧音乐没有单独分离。" : "用户选择跳过剧情解说，没有生成解说文案、配音或独立配乐。所选片段保留原混音，包括原对白、音乐和环境音。"
                : $"文案分析模型：{session.AudioRebuild.AnalysisModel}；语音服务：{(session.AudioRebuild.Transition is null ? "历史MiniMax成功缓存" : "火山豆包语音2.0")}。使用新解说及{MusicDescription(session.AudioRebuild)}。" + (keepsOriginalSound ? V4OriginalSound.Evidence(session) : "原对白、旧配乐与环境音整体关闭。"),
            Suggestion = "AI剧情解说为独立选项；跳过不影响编排、转码、完整检查和导出报告。"
        });
        // The count is only shown when TransitionMode is "fade"; any other mode reports the step
        // as skipped.
        var transitionCount = V4MixTransitions.Count(session);
        report.Findings.Add(new()
        {
            Dimension = "镜头转场",
            Status = session.TransitionMode == "fade" ? (transitionCount > 0 ? $"已加入{transitionCount}处" : "已开启，本次没有需要处理的跳切") : "已跳过",
            Evidence = session.TransitionMode == "fade" ? "在不连续片段的接点前后各作约0.10秒短淡出淡入；同源连续画面及过短片段不额外过黑。不重叠、不缩短总时长，不淡出对白或改变音轨时序。" : "使用原来的直接切换，没有加入额外转场。",
            Suggestion = "本轮使用普通CPU淡出淡入，不是跨片叠化或AI生成转场；可在新任务中关闭。"
        });
        if (V4LowCostSourceEdit.Enabled(session))
        {
            report.CompletedActions.Add("采用已锁定的真实镜头工作流；保留完整建议和对白边界，不用静态截图替代动态画面，不机械截去建议中的因果或结尾");
            report.Limitations.Add(session.Sources.Count <= 1
                ? "本轮使用一份视频；多集混剪需要确认同剧及集序。普通剪辑、配乐合成和检测使用CPU，剧情分析与可选配音使用第三方云端模型。"
                : $"用户确认{session.Sources.Count}集属于同一短剧，并以列表顺序作为集序；此确认不等于AI验证了同一演员、人物身份或全片因果。普通剪辑、合成和检测使用CPU，分析与可选配音使用第三方云端模型。");
        }
        report.CompletedActions.AddRange(["校验原视频哈希，原文件未覆盖", $"执行制作方案 {recipe.Id} / {recipe.Revision}，快照SHA256 {job.RecipeSnapshot.Hash}", $"画面切换检测与候选范围整理，共{job.CandidateCount}个候选", job.Options.UseCloudAnalysis ? "基于可追溯云端答复自动采用选段；成功答复缓存，未知提交不自动重试" : "依据时间范围进行规则选段，没有调用AI", "采用" + recipe.VisualPreset + "画面预设，未自动添加翻转或贴纸来追求降分", "生成完整内部成片、画面比较与整条混音诊断"]);
        if (V4DynamicNarrativeEdit.Enabled(session))
        {
            report.CompletedActions.Add("按锁定的conflict-first动态剧情策略采用真实视频镜头顺序，保留来源范围，未使用静态插画替代动作，也未延长或重复镜头凑目标时长");
            report.Warnings.Add("本轮允许冲突钩子、交代起因、升级与反应收尾的叙述重排；输出顺序不等于事件发生顺序，请结合新解说完整审看。");
            report.Limitations.Add(session.EpisodesConfirmed == true && session.Sources.Count > 1 ? "本轮在用户确认同剧的分集组内编排；抽样模型没有验证演员身份或完整动作，仍需按集数和来源时间回看。" : "本轮只在同一输入视频内编排以降低跨剧混人风险；同源不证明人物、故事关联或动作完整性，抽样建议仍需回看原片。");
        }
        if (job.VisualRebuild is not null) report.CompletedActions.Add("识别对白用于编排和新解说；最终重绘画面没有烧录字幕，需用字幕步骤另行排版");
        else if (session.BurnCaptions) report.CompletedActions.Add("依据真实识别字幕烧录，识别文本仍需试听校对");
        else if (job.Options.RecognizeDialogue) report.CompletedActions.Add("识别的对白用于选段依据；为避免覆盖原片已有字幕，本轮没有自动重复烧录新字幕");
        report.Warnings.AddRange(job.PreparationWarnings);
        report.Warnings.AddRange(visual.Warnings);
        report.Warnings.AddRange(audio.Warnings);
        if (job.Options.UseCloudAnalysis && !randomMix) report.Warnings.AddRange(session.Analysis.Warnings);
        if (randomMix) report.CompletedActions.Add("使用任务ID绑定的确定性随机方案，不放回选择真实候选；跳过云端高光分析，解说与转场按用户的独立选择执行");
        if (job.RecipeSnapshot.FromCache) report.Warnings.Add("本任务启用暂时无法连接方案服务时的已验证缓存方案，获取时间 " + job.RecipeSnapshot.FetchedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
        // Warns when the checked length differs from the target by more than 2 s.
        if (Math.Abs(visual.FullPlanSeconds - job.Options.TargetSeconds) > 2) report.Warnings.Add($"实际成片{visual.FullPlanSeconds:0.##}秒，与目标{job.Options.TargetSeconds:0.##}秒不同；没有复制片段或截断对白凑时长。");
        report.Limitations.AddRange(["没有查询短视频平台内部指纹库或全网视频，不提供平台通过率或重复概率", session.AudioRebuild is not null ? "本轮新解说与新配乐不代表画面重新拍摄；成片仍使用原片镜头；字幕擦除与新字幕状态见本报告的交付处理记录" : job.AudioFinish?.Music is not null ? "视频仍使用原片镜头；新增配乐没有分离或移除原片的旧音乐" : "视频仍然使用原片内容；本轮没有生成新配音、新背景音乐或新画面", "云端仅依据实际发送的抽样图片或已有字幕，不等于逐帧审片", "声音检测比较整条混音；对白、背景音乐、环境音的独立判断暂不支持", "同源图像占比按已知源文件与剪辑时间范围统计，不是原画面像素保留比例；粗描述符参考分不是人物身份、剧情语义、版权、原创性或平台审核结论", "粗视频参考分包含全局运动及片长统计，不同内容也可能取得高分；超过参考提示线只触发回看提示，不能单独推断原镜头复用，低分也不能证明没有复用"]);
        if (session.AudioRebuild is not null)
        {
            report.CompletedActions.Add(session.AudioRebuild.Transition is { } transition ? V5TransitionNarration.Summary(transition, keepsOriginalSound) : "复用历史成功解说与配乐，按原任务选择混合同期原声");
            // When the original sound is kept, the rebuild warning about removing the whole
            // original mix does not apply and is filtered out.
            report.Warnings.AddRange(session.AudioRebuild.Warnings.Where(value => !keepsOriginalSound || !value.Contains("原对白、旧音乐、环境音和原声效果整体移除", StringComparison.Ordinal)));
            if (keepsOriginalSound) report.Limitations.Add("保留的是同期完整混音，包含原人声、环境音及可能残留的原配乐；没有声源分离，也不声称已经去除旧背景音乐。固定低增益会衰减整条同期声，不保证每个瞬间的主观响度关系，仍需试听核对重叠对白。");
            report.Findings.Add(new()
            {
                Dimension = "配乐来源与费用",
                Status = MusicDescription(session.AudioRebuild),
                Evidence = MusicEvidence(session.AudioRebuild),
                Suggestion = "试听循环衔接、音乐风格与讲话压低；AI预留估算不等于服务账单，用户本地选曲需具备使用权。"
            });
            report.Findings.Add(new()
            {
                Dimension = "新解说文案",
                Status = "依据真实对白生成，需人工核对",
                Evidence = session.AudioRebuild.Script + $"\n实际新解说 {session.AudioRebuild.VoiceInfo?.Duration:0.##} 秒，覆盖画面 {session.AudioRebuild.NarrationCoverageRatio:P0}。",
                Suggestion = "核对文案事实、选段对应关系与叙述语气；生成式建议不能替代最终审片。"
            });
        }
        if (job.VisualRebuild is { } rebuild)
        {
            var illustrated = rebuild.Strategy == "illustrated";
            var modeName = illustrated ? "剧情漫绘" : rebuild.Strategy == "timeline" ? "事件时间线" : "剧情图说";
            // Overwrites Findings[0], which holds the picture finding when nothing was added to
            // Findings before it.
            report.Findings[0] = new()
            {
                Dimension = "画面", Status = "重新绘制，未直接使用原片画面",
                Evidence = $"采用{modeName}，重新绘制{rebuild.OutputInfo.Duration:0.##}秒画面，" + (illustrated ? "使用原片代表帧作为参考，经火山方舟重绘为静态插画，再制作普通镜头运动。" : "不读取原片截图。") + $"{directPictureEvidence}剧情资料仍由原片对白归纳；这不是平台检测。",
                Suggestion = illustrated ? "逐页核对人物、服装、姿势、场景和剧情对应；插画加运镜没有生成连续人物动作，也没有平台通过保证。" : "核对文字、事件和叙述是否准确，并检查页面节奏；新绘图不等于新的实拍，也不提供平台通过保证。"
            };
            report.CompletedActions.Add("采用" + modeName + "重新绘制整片，直接原片帧覆盖0秒；复用已成功的新解说和新配乐" + (illustrated ? "，云端仅生成代表插画，本机执行普通运镜与编码" : "，没有新增图像或视频生成AI调用"));
            report.Warnings.AddRange(rebuild.Warnings);
            // Removes the limitation about reused camera footage by its fixed prefix, because the
            // picture was redrawn.
            report.Limitations.RemoveAll(value => value.StartsWith("本轮新解说与新配乐不代表画面重新拍摄", StringComparison.Ordinal));
            report.Limitations.Add(illustrated ? "本轮是云端静态插画配旁白及普通镜头运动，不是连续肢体动作重绘或实景重拍。原剧情和参考构图仍有来源，不能以没有直接复用原帧推导平台一定不判重。" : "图说和事件线是依据原素材重新绘制的解释画面，不是实景重拍；原剧情的语义来源仍保留，不能以没有原片像素推导平台一定不判重。");
            report.Warnings.Add("下方来源时间映射表示解释内容的素材依据，不表示新画面逐字、逐帧对齐这些原片镜头或直接复用了对应原帧。");
            if (illustrated)
            {
                // Estimates the image count as min(plan count, MaxIllustrationImages, or 6 when
                // unset) at 0.60 per image. Example: 9 plan entries with no cap give 6 images and
                // 3.60.
                var imageCount = Math.Min(session.Plan.Count, recipe.MaxIllustrationImages ?? 6);
                report.Findings.Add(new()
                {
                    Dimension = "重绘素材预算", Status = "公开价估算，实际账单待核对",
                    Evidence = $"本片采用{imageCount}张火山方舟 Pro 插画，按0.60元/张估算素材预算{imageCount * 0.60m:0.00}元；已缓存的成功插画不会重复生成。这不包含分析和配音费用，也不代表本次实际扣款或免费额度已抵扣。",
                    Suggestion = "在火山方舟账单核对实际消耗；可在方案中降低本片插画数量上限。"
                });
            }
        }
        if (job.ContextExpanded)
        {
            report.CompletedActions.Add("以AI选定镜头为锚点，按确定时间规则保留同一原片的前后上下文；单段不超过10秒、范围不重叠、不越界");
            report.Warnings.Add("上下文延展区域不是新增AI逐帧审阅范围；请完整回看动作、人物和叙事衔接。" + (keepsOriginalSound ? "本轮保留低音量同期声，延展边界未作逐字强制对齐，须核对是否截断背景对白。" : "新解说模式已关闭原混音，因此不会把延展边界当作原对白精准句切。"));
        }
        // Output times accumulate in plan order. Example: shots of 4 s and 6 s map to 0–4 and
        // 4–10.
        var output = 0d;
        foreach (var id in session.Plan)
        {
            var shot = session.Shots.Single(item => item.Id == id);
            var source = session.Sources.Single(item => item.Id == shot.SourceId);
            report.Mapping.Add(new()
            {
                EpisodeNumber = V4LowCostSourceEdit.Enabled(session) ? source.Number : null,
                Source = source.Name, SourceHash = source.Hash, SourceStart = shot.Start, SourceEnd = shot.End,
                OutputStart = output, OutputEnd = output + shot.Seconds
            });
            output += shot.Seconds;
        }
        return report;
    }
    private static string Score(double? value) => value is null ? "无法测量" : value.Value.ToString("0.00", CultureInfo.InvariantCulture) + "/100";
    /// <summary>
    /// Turns the recommended plan into the final one. Low-cost source edits and dynamic narrative
    /// keep the plan unchanged but require 5 s up to capacity (+1 ms). Otherwise a short narration
    /// plan is first extended with context, then greedily trimmed to the target and capacity, and
    /// extended again if it fell below min(5, target). Caption burning is turned off on every path
    /// that returns normally.
    /// </summary>
    internal static void FinalizePlan(V4AutoMixJob job)
    {
        var session = job.Session;
        var dynamic = V4DynamicNarrativeEdit.Enabled(session);
        V4DynamicNarrativeEdit.ValidatePolicy(session);
        if (V4LowCostSourceEdit.Enabled(session))
        {
            V4LowCostSourceEdit.ValidatePlan(session, session.Plan);
            var total = session.Plan.Sum(id => session.Shots.Single(shot => shot.Id == id).Seconds);
            if (total > V5DurationPolicy.OutputCapacity(job.Session, job.RecipeSnapshot.Recipe) + 0.001 || total < 5)
                throw new IOException($"完整剧情建议共{total:0.##}秒，不在5秒至方案容量范围；原答复保留，不删关键句或重复镜头凑时长。");
            session.BurnCaptions = false;
            return;
        }
        if (dynamic)
        {
            V4DynamicNarrativeEdit.ValidatePlan(session, session.Plan);
            var total = session.Plan.Sum(id => session.Shots.Single(shot => shot.Id == id).Seconds);
            if (total > V5DurationPolicy.OutputCapacity(job.Session, job.RecipeSnapshot.Recipe) + 0.001)
                throw new IOException($"动态剧情完整建议共{total:0.##}秒，超过方案硬容量{V5DurationPolicy.OutputCapacity(job.Session, job.RecipeSnapshot.Recipe):0.##}秒；完整答复保留，不会机械丢弃开头、结尾或关键因果镜头。");
            if (total < 5) throw new IOException($"动态剧情只有{total:0.##}秒真实镜头，不足新解说的5秒下限；原答复保留，不会延长或重复来源凑时长。");
            session.BurnCaptions = false;
            return;
        }
        if (session.NarrationRequested && session.Plan.Sum(id => session.Shots.Single(shot => shot.Id == id).Seconds) < job.Options.TargetSeconds)
            ExpandContext(job);
        var eligible = new List<Guid>();
        var seconds = 0d;
        foreach (var id in session.Plan)
        {
            var shot = session.Shots.Single(item => item.Id == id);
            // Greedy trim that keeps plan order. The first shot is exempt from the target limit
            // but not from capacity. Later shots that would overshoot are skipped, while shorter
            // ones after them can still fit. Example: target 30 with shots 20, 15, 8 keeps 20 and
            // 8 (28 s).
            if (eligible.Count > 0 && seconds + shot.Seconds > job.Options.TargetSeconds + 1e-3) continue;
            if (seconds + shot.Seconds > V5DurationPolicy.OutputCapacity(job.Session, job.RecipeSnapshot.Recipe)) continue;
            eligible.Add(id);
            seconds += shot.Seconds;
        }
        // Nothing fits when even the first shot exceeds capacity; shots are never cut to fit.
        if (eligible.Count == 0) throw new IOException("建议片段超过方案时长容量，请新建任务调整目标；不会拆断对白或重复镜头。");
        session.Plan = eligible;
        // A second extension is needed because trimming can leave a narration plan shorter than
        // the 5 s floor, or the target when that is lower.
        if (session.NarrationRequested && seconds < Math.Min(5, job.Options.TargetSeconds)) ExpandContext(job);
        session.BurnCaptions = false;
    }
    /// <summary>
    /// Tracks one plan shot being widened: Start/End move outward from the anchor, but never past
    /// Lower/Upper.
    /// </summary>
    private sealed class ContextWindow(V4ShortDramaShot anchor)
    {
        public V4ShortDramaShot Anchor { get; } = anchor;
        public double Start { get; set; } = anchor.Start;
        public double End { get; set; } = anchor.End;
        public double Lower { get; set; }
        public double Upper { get; set; }
    }
    /// <summary>
    /// Widens each plan shot with surrounding footage from the same source until the plan reaches
    /// the target. Each window's limits lie at the midpoints to its neighbours, or at 0 and the
    /// source duration at the ends, so windows never overlap. A window grows to at most 10 s.
    /// Example: anchors 10–14 and 20–25 in a 60 s source with target 30 become 7–17 and 17.5–27.5
    /// in the first round, and both are then full.
    /// </summary>
    internal static void ExpandContext(V4AutoMixJob job)
    {
        if (V4DynamicNarrativeEdit.Enabled(job.Session)) throw new IOException("动态剧情不自动延长镜头凑时长，请保留完整推荐或调整来源后新建任务。");
        var session = job.Session;
        var windows = session.Plan.Select(id => new ContextWindow(session.Shots.Single(shot => shot.Id == id))).ToArray();
        foreach (var group in windows.GroupBy(window => window.Anchor.SourceId))
        {
            var ordered = group.OrderBy(window => window.Start).ToArray();
            var source = session.Sources.Single(item => item.Id == group.Key);
            for (var index = 0; index < ordered.Length; index++)
            {
                var window = ordered[index];
                if (index > 0 && window.Start < ordered[index - 1].End - 1e-3) throw new IOException("AI锚点原时间范围重叠，不能自动延展上下文。");
                // Midpoint limits split the gap between neighbours evenly; overlapping anchors
                // were rejected just above, so the limits are always ordered.
                window.Lower = index == 0 ? 0 : (ordered[index - 1].End + window.Start) / 2;
                window.Upper = index == ordered.Length - 1 ? source.Info.Duration : (window.End + ordered[index + 1].Start) / 2;
            }
        }
        // Runs at most windows+2 rounds. Each round shares the remaining target equally among
        // windows still under 10 s with room left, and stops when nothing is left or nothing can
        // grow.
        for (var round = 0; round < windows.Length + 2; round++)
        {
            var remainOutput = job.Options.TargetSeconds - windows.Sum(window => window.End - window.Start);
            if (remainOutput <= 1e-3) break;
            var expandable = windows.Where(window => window.End - window.Start < 10 - 1e-3 && window.Upper - window.Lower > window.End - window.Start + 1e-3).ToArray();
            if (expandable.Length == 0) break;
            var perWindow = remainOutput / expandable.Length;
            foreach (var window in expandable)
            {
                var target = Math.Min(perWindow, 10 - (window.End - window.Start));
                // Takes up to half of the share before the shot and the rest after it. When the
                // upper limit cuts the after part short, the shortfall is moved to the before
                // side, as far as the lower limit allows.
                var before = Math.Min(target / 2, window.Start - window.Lower);
                var after = Math.Min(target - before, window.Upper - window.End);
                before += Math.Min(target - before - after, window.Start - window.Lower - before);
                window.Start -= before;
                window.End += after;
            }
        }
        var newPlan = new List<Guid>();
        foreach (var window in windows)
        {
            // A window that did not move keeps the anchor's own Id.
            if (Math.Abs(window.Start - window.Anchor.Start) < 1e-3 && Math.Abs(window.End - window.Anchor.End) < 1e-3)
            {
                newPlan.Add(window.Anchor.Id);
                continue;
            }
            // The Id is derived from "context-1", the anchor Id and the round-trip bounds, so the
            // same widening reuses an existing shot instead of adding a duplicate.
            var id = new Guid(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("|", "context-1", window.Anchor.Id,
                window.Start.ToString("R", CultureInfo.InvariantCulture), window.End.ToString("R", CultureInfo.InvariantCulture)))).AsSpan(0, 16));
            if (session.Shots.All(shot => shot.Id != id))
                session.Shots.Add(new()
                {
                    Id = id, SourceId = window.Anchor.SourceId, Start = window.Start, End = window.End,
                    Title = window.Anchor.Title + " · 上下文", Origin = "scene", Selected = false,
                    Description = "由AI选定锚点 " + window.Anchor.Id + " 确定性保留前后上下文；新增范围未作逐帧AI事实判断。"
                });
            newPlan.Add(id);
            job.ContextExpanded = true;
        }
        // The new plan keeps the original plan order, because windows was built in that order.
        session.Plan = newPlan;
    }
    /// <summary>
    /// Writes JSON and HTML into a new GUID-named folder each time, so earlier reports are never
    /// overwritten. Every value taken from the report is HTML-encoded; only fixed headings are
    /// inserted as they are. Warnings are deduplicated only in the HTML. Both file hashes are
    /// stored on the job, and VerifyReadyAsync checks them.
    /// </summary>
    private static async Task WriteReportAsync(V4AutoMixJob job, V4AutoMixReport report, CancellationToken token)
    {
        var directory = Path.Combine(job.Session.Folder, "导出报告", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        var json = Path.Combine(directory, "导出报告.json");
        job.ReportPath = Path.Combine(directory, "导出报告.html");
        await JsonStore.SaveAsync(json, report, token);
        var html = new StringBuilder("<!doctype html><html lang=zh-CN><meta charset=utf-8><meta name=viewport content='width=device-width,initial-scale=1'><title>一键混剪 · 导出报告</title><style>body{background:#edf0fb;color:#293750;font:15px/1.8 'Microsoft YaHei UI',sans-serif;margin:0}main{max-width:1050px;margin:30px auto;background:white;padding:32px;border-radius:20px}h1{margin:0}h2{margin-top:30px}article{border:1px solid #d5def5;border-radius:13px;padding:17px;margin:12px 0}.warning{padding:17px;background:#fff2d9;border-radius:12px}small{color:#697794}table{border-collapse:collapse;width:100%}td,th{padding:8px;border-bottom:1px solid #dde4f5;text-align:left}code{overflow-wrap:anywhere}a{color:#5561b7}@media(max-width:700px){main{margin:8px;padding:18px}}</style><main><small>evralix V5 · ").Append(Version).Append(" · ").Append(Encode(report.CreatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture))).Append("</small><h1>完整成片导出报告</h1><p>").Append(Encode(report.Summary)).Append("</p><p class=warning>").Append(Encode(report.Conclusion)).Append("</p>");
        foreach (var finding in report.Findings) html.Append("<article><h2>").Append(Encode(finding.Dimension)).Append(" · ").Append(Encode(finding.Status)).Append("</h2><p>").Append(Encode(finding.Evidence)).Append("</p><p>").Append(Encode(finding.Suggestion)).Append("</p></article>");
        foreach (var block in new[] { ("实际完成的处理", report.CompletedActions), ("需要回看的事项", report.Warnings.Distinct().ToList()), ("未完成与不能判断的项目", report.Limitations) })
        {
            html.Append("<h2>").Append(block.Item1).Append("</h2><ul>");
            foreach (var line in block.Item2) html.Append("<li>").Append(Encode(line)).Append("</li>");
            html.Append("</ul>");
        }
        html.Append("<h2>原片与成片时间映射</h2><table><tr><th>原片</th><th>来源秒数</th><th>成片秒数</th></tr>");
        // Formats with the invariant culture so the decimal separator does not follow the
        // machine's locale.
        foreach (var map in report.Mapping) html.Append(CultureInfo.InvariantCulture, $"<tr><td>{Encode(map.Source)}</td><td>{map.SourceStart:0.###}–{map.SourceEnd:0.###}</td><td>{map.OutputStart:0.###}–{map.OutputEnd:0.###}</td></tr>");
        html.Append("</table><h2>文件指纹变化</h2><p>完整候选 MD5：<code>").Append(Encode(report.CandidateMd5)).Append("</code></p><p>完整候选 SHA256：<code>").Append(Encode(report.CandidateHash)).Append("</code></p>");
        foreach (var fingerprint in report.FileFingerprints) html.Append("<article><b>").Append(Encode(Path.GetFileName(fingerprint.SourcePath))).Append("</b><p>原文件MD5：<code>").Append(Encode(fingerprint.SourceMd5)).Append("</code><br>原文件SHA256：<code>").Append(Encode(fingerprint.SourceSha256)).Append("</code></p><p>").Append(fingerprint.BytesDiffer ? "与成片字节指纹不同" : "指纹未改变").Append("</p></article>");
        html.Append("<h2>校验凭据</h2><p>方案指纹：<code>").Append(Encode(report.Fingerprint)).Append("</code></p><p>平台审核结果未知。导出动作复制本报告所对应的候选，不会生成另一份未检测的视频。</p></main></html>");
        await File.WriteAllTextAsync(job.ReportPath, html.ToString(), token);
        job.ReportHash = await ProjectTransport.HashAsync(job.ReportPath, token);
        job.ReportJsonHash = await ProjectTransport.HashAsync(json, token);
    }
    /// <summary>
    /// Full readiness check before a report is reused or a file exported. It covers extras, job
    /// consistency, sources, saved files, the visual rebuild and the narration mix hash. The stored
    /// fingerprints must match, the candidate hash chain must still lead to CandidateHash, and the
    /// candidate, HTML, JSON and poster files must all hash as recorded. Finally, re-serializing
    /// the report must equal the JSON file text exactly.
    /// </summary>
    private static async Task VerifyReadyAsync(V4AutoMixJob job, CancellationToken token)
    {
        await V5MixEnhancements.ValidateExtrasAsync(job, token);
        Validate(job);
        await VerifySourcesAsync(job, token);
        await VerifyPersistedAsync(job, token);
        await V4AutoMixVisual.ValidateAsync(job, token);
        var audio = job.Session.AudioRebuild;
        if (audio is not null && (!File.Exists(audio.MixedPath) || await ProjectTransport.HashAsync(audio.MixedPath, token) != audio.MixedHash))
            throw new IOException("本任务的新解说混音已经变化，请恢复原音频，旧报告不能继续导出。");
        var report = job.Report ?? throw new IOException("请先完成处理并展示导出报告。");
        // The JSON report sits next to the HTML report, in the folder WriteReportAsync created.
        var reportJsonPath = Path.Combine(Path.GetDirectoryName(job.ReportPath)!, "导出报告.json");
        if (job.PlanFingerprint != V4AutoMixVisual.Fingerprint(job) ||
            report.Fingerprint != job.PlanFingerprint || report.CandidateHash != job.CandidateHash ||
            (job.Delivery?.OutputHash ?? job.AudioFinish?.OutputHash ?? job.VisualRebuild?.OutputHash ?? job.Session.ExportHash) != job.CandidateHash ||
            !File.Exists(job.CandidatePath) || await ProjectTransport.HashAsync(job.CandidatePath, token) != job.CandidateHash ||
            !File.Exists(job.ReportPath) || await ProjectTransport.HashAsync(job.ReportPath, token) != job.ReportHash ||
            !File.Exists(reportJsonPath) || await ProjectTransport.HashAsync(reportJsonPath, token) != job.ReportJsonHash ||
            (report.CandidatePoster.Length > 0 && (!File.Exists(report.CandidatePoster) || await ProjectTransport.HashAsync(report.CandidatePoster, token) != report.CandidatePosterHash)) ||
            JsonSerializer.Serialize(report, JsonStore.Options) != await File.ReadAllTextAsync(reportJsonPath, token))
            throw new IOException("原编排、成片或报告已变化，旧报告不能用于导出；请恢复原文件或新建任务。");
    }
    /// <summary>
    /// Copies the verified candidate and its report into the directory. The file stem combines 8
    /// characters of the job Id and 12 of the candidate hash, so exporting the same candidate to
    /// the same folder always targets the same name. An intent file in the session folder records
    /// the target and hashes before copying. A rerun after an interrupted export can then accept an
    /// existing target whose hash matches, even if ExportPath was never saved.
    /// </summary>
    internal static async Task<string> ExportAsync(V4AutoMixJob job, string directory, Action<string> progress, CancellationToken token)
    {
        await using var lease = await LockAsync(job, token);
        await VerifyReadyAsync(job, token);
        directory = Path.GetFullPath(directory);
        Directory.CreateDirectory(directory);
        var stem = "一键精选_" + job.Id.ToString("N")[..8] + "_" + job.CandidateHash[..12];
        var target = Path.Combine(directory, stem + ".mp4");
        var reportTarget = Path.Combine(directory, stem + "_导出报告.html");
        // An existing report with the target name but different content blocks the export before
        // any video is copied.
        if (File.Exists(reportTarget) && await ProjectTransport.HashAsync(reportTarget, token) != job.ReportHash)
            throw new IOException("报告同名文件存在，请选择新导出目录；不会覆盖报告或先复制成片。");
        var intentDirectory = Path.Combine(job.Session.Folder, "导出凭据");
        Directory.CreateDirectory(intentDirectory);
        // Named from 24 hex characters of the target path's hash, so each target has one intent
        // file.
        var intentFile = Path.Combine(intentDirectory, HashText(target)[..24] + ".json");
        var intent = JsonSerializer.Serialize(new { target, job.CandidateHash, job.ReportHash, job.PlanFingerprint }, JsonStore.Options);
        var hasIntent = File.Exists(intentFile) && new FileInfo(intentFile).Length < 10_000 &&
            await File.ReadAllTextAsync(intentFile, token) == intent;
        // The target may be neither a source file nor the internal candidate; paths are compared
        // case-insensitively.
        if (job.Session.Sources.Any(source => Path.GetFullPath(source.Info.Path).Equals(target, StringComparison.OrdinalIgnoreCase)) ||
            Path.GetFullPath(job.CandidatePath).Equals(target, StringComparison.OrdinalIgnoreCase)) throw new IOException("导出位置不能覆盖原片或内部候选。");
        if (File.Exists(target))
        {
            // An existing target is accepted only if it is the recorded export or covered by a
            // matching intent, and only if its bytes hash to CandidateHash.
            if ((!target.Equals(job.ExportPath, StringComparison.OrdinalIgnoreCase) && !hasIntent) ||
                await ProjectTransport.HashAsync(target, token) != job.CandidateHash)
                throw new IOException("这个导出位置已有文件，请选择其它文件夹，不会覆盖已有文件。");
        }
        else
        {
            if (!hasIntent) await File.WriteAllTextAsync(intentFile, intent, token);
            progress("报告已确认，正在复制同一份完整候选");
            // Copies into a hidden, uniquely named .partial file first, so a half-written copy
            // never carries the final name.
            var temporary = Path.Combine(directory, "." + stem + "." + Guid.NewGuid().ToString("N") + ".partial");
            try
            {
                await using (var source = new FileStream(job.CandidatePath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true))
                await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true))
                {
                    await source.CopyToAsync(output, token);
                    await output.FlushAsync(token);
                }
                // The copy is hashed, and readiness is re-verified, before the move; the move does
                // not overwrite, so a file appearing at the target meanwhile makes it throw.
                if (await ProjectTransport.HashAsync(temporary, token) != job.CandidateHash) throw new IOException("导出副本校验失败，内部成片保留。");
                await VerifyReadyAsync(job, token);
                File.Move(temporary, target, false);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        // Copied only if absent; an existing file must still pass the hash check that follows.
        if (!File.Exists(reportTarget)) File.Copy(job.ReportPath, reportTarget, false);
        if (await ProjectTransport.HashAsync(reportTarget, token) != job.ReportHash)
            throw new IOException("导出报告副本校验未通过，已检成片保留，请恢复后继续。");
        await V5MixEnhancements.ExportExtrasAsync(job, target, token);
        await V5PublishCopy.ExportAlongsideAsync(job, target, token);
        job.ExportPath = target;
        job.Stage = "已导出";
        await SaveCoreAsync(job, token);
        progress("导出完成，文件哈希与导出报告一致");
        return target;
    }

    /// <summary>
    /// Changes only the music choice of a narration job. The job options and the session are
    /// updated together, because Validate compares their music fingerprints on the save below. All
    /// downstream outputs and the report are cleared while CandidatesPrepared and PlanPrepared stay
    /// set, so the next RunAsync skips analysis and rebuilds from narration onward.
    /// </summary>
    internal static async Task UpdateMusicAsync(V4AutoMixJob job, V4AutoMixMusicOptions? music, Action<string> progress, CancellationToken token)
    {
        await using var lease = await LockAsync(job, token);
        Validate(job);
        await VerifyPersistedAsync(job, token);
        if (!job.Session.NarrationRequested)
            throw new IOException("保留原对白的任务没有独立音乐分离，不能单独替换旧背景音乐。");
        V4AutoMixMusic.Validate(music);
        // Choosing the same music as now changes nothing and saves nothing.
        if (V4AutoMixMusic.SelectionFingerprint(music) == V4AutoMixMusic.SelectionFingerprint(job.Options.Music)) return;
        await V4AutoMixMusic.PreflightAsync(music, token);
        // The options are deep-copied so the job's previous options object is not modified in
        // place.
        var options = JsonSerializer.Deserialize<V4AutoMixOptions>(JsonSerializer.Serialize(job.Options, JsonStore.Options), JsonStore.Options)!;
        options.Music = V4AutoMixMusic.Clone(music);
        job.Options = options;
        job.OptionsFingerprint = OptionsHash(options);
        // Music changes selected delivery behavior, not analysis/material facts.
        // Reuse paid speech and preparation, but rebuild mix, previews, candidate and report.
        job.Session.Music = V4AutoMixMusic.Clone(music);
        job.Session.AudioRebuild = null;
        job.Session.ReviewFingerprint = job.Session.PreviewPath = job.Session.PreviewHash =
            job.Session.PreviewFingerprint = job.Session.ExportPath = job.Session.ExportHash = job.Session.ExportFingerprint = "";
        job.CandidatePath = job.CandidateHash = job.PlanFingerprint = "";
        job.Report = null;
        job.ReportPath = job.ReportHash = job.ReportJsonHash = job.ExportPath = "";
        job.VisualRebuild = null;
        job.AudioFinish = null;
        job.Delivery = null; job.Extras = null;
        job.Stage = "背景音乐已更改，待重新混音";
        // The session is saved before the job, following the same order used elsewhere.
        await job.Session.SaveAsync(token);
        await SaveCoreAsync(job, token);
        progress("已保存新的背景音乐选择；原文案、ASR、已付费配音和旧文件保留，仅重做配乐、混音、候选和报告。");
    }
    internal static string Encode(string value) => WebUtility.HtmlEncode(value);
    /// <summary>
    /// A null music result means a historical task with plain DSP music; otherwise the label
    /// follows the music source.
    /// </summary>
    private static string MusicDescription(V4AutoMixNarrationResult audio)
    {
        var music = audio.Music;
        if (music is null) return "历史任务普通DSP合成配乐（不是AI作曲）";
        return music.Source switch
        {
            "local" => "用户选择的本地音乐",
            "none" => "不新增配乐",
            _ => music.Provider + "云端纯器乐"
        };
    }
    private static string MusicEvidence(V4AutoMixNarrationResult audio)
    {
        // Without a music result, the stored method text is returned as it is.
        if (audio.Music is not { } music) return audio.MusicMethod;
        if (music.Source == "none") return "用户选择不新增配乐；未提交AI音乐生成，原声是否保留以当前同期声选择为准。";
        return $"{music.Method}\n来源：{(music.OriginalPath == "" ? music.Provider : music.OriginalPath)}；来源SHA256 {music.SourceHash}；成片配乐SHA256 {music.Hash}；循环 {music.LoopCount} 次。" + (music.Source == "ai"
              ? $"\n模型 {music.Model}，任务 {music.TaskId}，请求 {music.RequestId}；预留估算 {music.EstimatedReservation:0.####} 元（不是实扣账单）；{music.FeeState}；完整回执 {music.ProviderReceiptPath}，SHA256 {music.ProviderReceiptHash}。"
              : "\n选曲与普通CPU混音不调用云端音乐生成，无音乐生成费用。") +
            "\n讲话时按真实新解说波形压低音乐，循环/裁切并不产生新的作曲；音乐权利和效果仍需用户核对。";
    }
    /// <summary>
    /// True for sources whose recognition is pending with no cues or segments, and which either
    /// have a saved raw reply or belong to the recognition service checked by
    /// V5VolcRecognition.IsSource.
    /// </summary>
    internal static bool NeedsSavedSpeechRecovery(V4ShortDramaSource source) => source.SpeechPending && source.Cues.Count == 0 &&
        source.DialogueSegments.Count == 0 && (source.SpeechRaw.Length > 0 || V5VolcRecognition.IsSource(source));
    /// <summary>
    /// Finishes pending recognition from saved replies or existing service tasks without submitting
    /// new ones. It returns early when neither recognition nor narration applies. A retryable
    /// failure with no results raises before any lock is taken. The lease is taken only when some
    /// source needs recovery. A recognition failure is saved as LastError and rethrown; IO or JSON
    /// errors become a BudgetNotSubmittedException naming the episode. LastError is cleared only
    /// after every source recovers.
    /// </summary>
    internal static async Task RecoverSavedSpeechAsync(V4AutoMixJob job, Action<string> progress, CancellationToken token)
    {
        var audio = job.Options.AudioMode == "server" ? job.RecipeSnapshot.Recipe.AudioStrategy : job.Options.AudioMode;
        if (!job.Options.RecognizeDialogue && audio != "narration") return;
        var failed = job.Session.Sources.FirstOrDefault(source => source.SpeechFailure is { CanRetry: true } && source.Cues.Count == 0 && source.DialogueSegments.Count == 0);
        if (failed?.SpeechFailure is { } failure) throw new V5SourceRecognitionFailureException(failed.Id, failed.Number, failure);
        var pending = job.Session.Sources.Where(NeedsSavedSpeechRecovery).ToArray();
        if (pending.Length == 0) return;
        await using var lease = await LockAsync(job, token);
        await VerifyPersistedAsync(job, token);
        foreach (var source in pending)
        {
            var volc = V5VolcRecognition.IsSource(source);
            progress(volc ? $"查询第{source.Number}集原火山任务或恢复已保存答复，不重新提交收费任务" : $"恢复第{source.Number}集已保存的完整识别答复，不重新调用AI");
            try { await V4ShortDramaCloud.RecoverRecognitionAsync(job.Session, source.Id, progress, token); }
            catch (V5SourceRecognitionFailureException recognitionFailure)
            {
                job.LastError = recognitionFailure.Message;
                // Saved with CancellationToken.None so the failure message persists even when the
                // caller's token is cancelled.
                await SaveCoreAsync(job, CancellationToken.None);
                throw;
            }
            catch (Exception ex) when (ex is IOException or JsonException)
            {
                throw new BudgetNotSubmittedException($"第{source.Number}集的原识别答复仍需核对：{StudioUserText.Reason(ex)}。已有答复保留。{(volc ? "本次恢复不会重新提交识别收费任务。" : "本次未新增AI请求。")}");
            }
        }
        job.LastError = "";
        await SaveCoreAsync(job, token);
    }
    /// <summary>
    /// Prepares a new recognition attempt for one source whose previous attempt definitely failed.
    /// It first writes an attempt record, then clears and saves the job's cost approval and
    /// estimate, and only then resets the source's speech state. An interruption after the first
    /// job save therefore leaves no approval that could cover the new attempt. Nothing is submitted
    /// here, so the next run needs a fresh cost confirmation.
    /// </summary>
    internal static async Task PrepareFailedRecognitionRetryAsync(V4AutoMixJob job, Guid sourceId, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(job);
        await using var lease = await LockAsync(job, token);
        await VerifyPersistedAsync(job, token);
        await VerifySourcesAsync(job, token);
        var source = job.Session.Sources.SingleOrDefault(value => value.Id == sourceId) ?? throw new IOException("识别失败的原素材已不在当前任务中，请重新核对。");
        var failure = source.SpeechFailure ?? throw new IOException("没有可核验的失败记录；请先查询原任务，不能直接新建识别。");
        // The failure must be retryable, not pending, with no cues or segments. The source
        // fingerprint must still match the current source, and the trace id must equal the
        // failure's request id.
        if (!failure.CanRetry || source.SpeechPending || source.Cues.Count > 0 || source.DialogueSegments.Count > 0 ||
            source.SpeechFingerprint != V5VolcRecognition.Fingerprint(source) || source.SpeechTraceId != failure.RequestId)
            throw new IOException("只有已确认失败且没有人工对白或成功结果的本次识别，才可在修正后重新识别。状态未知的任务仍查询原编号。");
        // Refused once a plan, candidate, report or narration mix exists, so later outputs are
        // never based on different recognition.
        if (job.PlanPrepared || job.Report is not null || job.CandidateHash.Length > 0 || job.Session.AudioRebuild is not null)
            throw new IOException("当前任务已有后续编排或成片，不能覆盖。请保留成片并新建修订任务；已成功的同源对白会继续复用。");
        await VolcSpeechClient.ValidateFailedRetryAsync(failure, token);
        var attempt = Guid.NewGuid().ToString("N");
        var folder = Path.Combine(job.Session.Folder, "火山识别重试记录");
        Directory.CreateDirectory(folder);
        await JsonStore.SaveAsync(Path.Combine(folder, attempt + ".json"), new
        {
            Version = 1, JobId = job.Id, SourceId = source.Id, SourceNumber = source.Number, source.Hash,
            PreviousAttempt = source.SpeechAttemptId, source.SpeechFingerprint, PreviousFailure = failure,
            NewAttempt = attempt, CreatedAt = DateTimeOffset.UtcNow, Submitted = false,
            Note = "用户选择修正后重新识别；仅准备新编号并清除旧费用批准，没有提交或预留新费用，下一次开始必须重新确认费用。"
        }, token);
        job.CostApproval = null;
        job.CostEstimate = null;
        await SaveCoreAsync(job, CancellationToken.None);
        source.SpeechAttemptId = attempt;
        source.SpeechFailure = null;
        source.SpeechPending = false;
        // The fingerprint is recomputed after the reset, so the new attempt is tied to the source
        // as it is now.
        source.SpeechFingerprint = V5VolcRecognition.Fingerprint(source);
        source.SpeechTraceId = source.SpeechRaw = "";
        source.SpeechState = "未提交";
        await job.Session.SaveAsync(CancellationToken.None);
        job.LastError = "";
        job.Stage = "等待确认重新识别费用";
        await SaveCoreAsync(job, CancellationToken.None);
    }
    /// <summary>
    /// Creates a new revision job from a verified parent and leaves the parent's files untouched.
    /// Only one kind of change is accepted per revision: a shot replacement, a new opening shot, or
    /// a narration script. The parent session is deep-copied under a new identity with analysis,
    /// audio and preview/export state cleared. The new job is marked as already prepared, so
    /// RunAsync goes straight to rendering. If the parent job file, session file or candidate
    /// changed while this ran, the method throws after saving the new job.
    /// </summary>
    internal static async Task<V4AutoMixJob> ReviseAsync(V4AutoMixJob parent, Guid? replace, Guid? replacement, Guid? opening, string? script, CancellationToken token)
    {
        await using var lease = await LockAsync(parent, token);
        await VerifyReadyAsync(parent, token);
        if (parent.Options.Enhancements?.LocalRevision != true) throw new IOException("当前任务没有启用局部修改，请在新任务中勾选。");
        var transitionScript = V5TransitionNarration.Enabled(parent.Session);
        // Replace and replacement must come together and exclude an opening change. A script needs
        // narration and at most ScriptMaximum characters; in transition mode it must not be blank,
        // otherwise it needs at least 8 characters after trimming. Example: replace set without
        // replacement is rejected.
        if ((replace.HasValue != replacement.HasValue) || (replace.HasValue && opening.HasValue) ||
            (script is not null && ((transitionScript ? string.IsNullOrWhiteSpace(script) : script.Trim().Length < 8) ||
                script.Length > V5ContentLanguage.ScriptMaximum(parent.Session) || !parent.Session.NarrationRequested)))
            throw new IOException("请选择一个镜头替换、一个开头或有效长度的解说修订（中文最多1000字，英文最多3000字符）。");
        V5TransitionNarrationResult? transition = null;
        if (transitionScript && script is not null)
        {
            if (replace.HasValue || opening.HasValue) throw new IOException("逐桥改文案时保留原镜头和窗口；请先单独完成本次文案修订。");
            transition = parent.Session.AudioRebuild?.Transition ?? throw new IOException("请先完成当前转场解说，再按原窗口修改文字。");
            // Parses the script against the existing narration windows before anything else is
            // created.
            V5TransitionNarration.ParseManualScript(parent.Session, script, transition.Windows);
            if (parent.Session.Editorial is null) throw new IOException("本任务缺少原增强编排记录，不能在修改文案时重新分析或移动镜头。");
        }
        if (!replace.HasValue && !opening.HasValue && script is null) throw new IOException("没有需要修订的内容。");
        var originalHashes = new[]
        {
            await ProjectTransport.HashAsync(parent.FileName, token),
            await ProjectTransport.HashAsync(parent.Session.FileName, token),
            parent.CandidateHash
        };
        // The new session is created in the grandparent directory of the parent's session folder.
        var root = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetFullPath(parent.Session.Folder)))
            ?? throw new IOException("原任务根目录无效。");
        var next = await V4ShortDramaProduction.CreateAsync(root);
        // A JSON round trip copies the parent session; identity, folder and persisted hash are
        // then taken from the freshly created session.
        var session = JsonSerializer.Deserialize<V4ShortDramaSession>(
            JsonSerializer.Serialize(parent.Session, JsonStore.Options), JsonStore.Options)!;
        session.Id = next.Id;
        session.Folder = next.Folder;
        session.PersistedHash = next.PersistedHash;
        session.Name += "_修订";
        session.Editorial = null;
        session.AudioRebuild = null;
        session.Analysis = new() { State = "用户修订编排，不复用旧选段建议" };
        session.ReviewFingerprint = session.PreviewPath = session.PreviewHash = session.PreviewFingerprint =
            session.ExportPath = session.ExportHash = session.ExportFingerprint = "";
        if (replace is { } id)
        {
            var index = session.Plan.IndexOf(id);
            var candidate = session.Shots.SingleOrDefault(value => value.Id == replacement);
            // The replacement must be an unused shot from the same source as the shot it replaces,
            // and it takes that shot's position in the plan.
            if (index < 0 || candidate is null || session.Plan.Contains(candidate.Id) ||
                candidate.SourceId != session.Shots.Single(value => value.Id == id).SourceId)
                throw new IOException("替换镜头必须是同一分集中尚未采用的真实候选。");
            session.Plan[index] = candidate.Id;
        }
        if (opening is { } first)
        {
            // Moves an already planned shot to the front; only narration jobs may reorder.
            if (!session.NarrationRequested || !session.Plan.Contains(first)) throw new IOException("改变开头需要已选择的真实镜头和AI解说模式；原声模式不能重排事件。");
            session.Plan.Remove(first);
            session.Plan.Insert(0, first);
        }
        V4LowCostSourceEdit.ValidatePlan(session, session.Plan);
        V4DynamicNarrativeEdit.ValidatePlan(session, session.Plan);
        var seconds = session.Plan.Sum(value => session.Shots.Single(shot => shot.Id == value).Seconds);
        // The revised plan must last between 5 s and the parent's capacity.
        if (seconds < 5 || seconds > V5DurationPolicy.OutputCapacity(parent.Session, parent.RecipeSnapshot.Recipe))
            throw new IOException("修订后的完整镜头超过方案容量，未覆盖原任务。");
        var options = JsonSerializer.Deserialize<V4AutoMixOptions>(JsonSerializer.Serialize(parent.Options, JsonStore.Options), JsonStore.Options)!;
        var music = parent.Session.AudioRebuild?.Music;
        // Reused music must still be on disk with its recorded hash.
        if (music is not null && (!File.Exists(music.SourcePath) ||
            await ProjectTransport.HashAsync(music.SourcePath, token) != music.SourceHash))
            throw new IOException("上版音乐缓存已变化，请恢复后修订，避免再次生成。");
        var revision = new V5RevisionRequest
        {
            ParentFile = parent.FileName,
            Script = transitionScript ? script : script?.Trim() ?? parent.Session.AudioRebuild?.Script,
            ReusedMusic = music
        };
        // Only script-only revisions with a parent editorial plan carry that plan over; every
        // other revision starts with Editorial cleared, as set above.
        if (!replace.HasValue && !opening.HasValue && script is not null && parent.Session.Editorial is { } editorial)
        {
            if (transitionScript)
            {
                ApplyTransitionScriptRevision(parent.Session, session, script!, parent.FileName, music);
            }
            else
            {
                session.Editorial = JsonSerializer.Deserialize<V5EditorialPlan>(JsonSerializer.Serialize(editorial, JsonStore.Options), JsonStore.Options);
                session.Editorial!.ManualScript = revision.Script;
                session.Editorial.ParentJob = parent.FileName;
                session.Editorial.ReusedMusic = music;
                session.Editorial.Notes.Add("本修订只修改解说，保留上版镜头建议，不重新提交画面语义分析；用户修改的文字需自行核对剧情依据。");
            }
        }
        await session.SaveAsync(token);
        // CandidatesPrepared and PlanPrepared are true, so RunAsync skips candidate preparation
        // and planning for this revision.
        var job = new V4AutoMixJob
        {
            Id = session.Id, Session = session, SessionPath = session.FileName, Options = options,
            OptionsFingerprint = OptionsHash(options), RecipeSnapshot = parent.RecipeSnapshot,
            SourceEditStrategy = parent.SourceEditStrategy,
            CandidatesPrepared = true,
            CandidateCount = parent.CandidateCount,
            AnalyzedCandidateCount = parent.AnalyzedCandidateCount, PlanPrepared = true, RevisionRequest = revision,
            Stage = "局部修订待确认费用"
        };
        await SaveAsync(job, token);
        // The parent candidate's current hash is compared with the parent's recorded
        // CandidateHash.
        if (await ProjectTransport.HashAsync(parent.FileName, token) != originalHashes[0] ||
            await ProjectTransport.HashAsync(parent.Session.FileName, token) != originalHashes[1] ||
            await ProjectTransport.HashAsync(parent.CandidatePath, token) != originalHashes[2])
            throw new IOException("原任务在修订期间变化，停止采用新任务。");
        return job;
    }
    /// <summary>
    /// Copies the parent's editorial plan into the target for a per-transition script change.
    /// Transition narration must be enabled, and the plan order and every planned shot's source and
    /// time range must be identical, so only the words change. The copy takes the script, parent
    /// file, reused music and locked narration windows before the windows are planned again on the
    /// target.
    /// </summary>
    internal static void ApplyTransitionScriptRevision(V4ShortDramaSession parent, V4ShortDramaSession target, string script, string parentFile, V4AutoMixMusicResult? music)
    {
        var editorial = parent.Editorial ?? throw new IOException("缺少上版增强编排记录，不能重新分析后覆盖用户文案。");
        var transition = parent.AudioRebuild?.Transition ?? throw new IOException("缺少已完成的逐桥解说窗口。");
        if (!V5TransitionNarration.Enabled(parent) || !parent.Plan.SequenceEqual(target.Plan))
            throw new IOException("逐桥文案修订需保留上版镜头顺序。");
        foreach (var id in parent.Plan)
        {
            var original = parent.Shots.Single(shot => shot.Id == id);
            var changed = target.Shots.Single(shot => shot.Id == id);
            if (original.SourceId != changed.SourceId || original.Start != changed.Start || original.End != changed.End)
                throw new IOException("逐桥文案修订不能同时移动或更换画面。");
        }
        V5TransitionNarration.ParseManualScript(parent, script, transition.Windows);
        target.Editorial = JsonSerializer.Deserialize<V5EditorialPlan>(
            JsonSerializer.Serialize(editorial, JsonStore.Options), JsonStore.Options)!;
        target.Editorial.ManualScript = script;
        target.Editorial.ParentJob = parentFile;
        target.Editorial.ReusedMusic = music;
        target.Editorial.TransitionNarrationWindows = V5TransitionNarration.LockWindows(transition.Windows);
        target.Editorial.Notes.Add("用户逐桥修改文案，保留原镜头、桥编号和时段；不再调用AI文案，未变文字复用成功语音，最终混音与字幕重新核对。");
        V5TransitionNarration.PlanWindows(target);
    }
}

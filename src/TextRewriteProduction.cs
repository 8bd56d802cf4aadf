/*
 * Moves a batch of text rewrite jobs through preparation, generation, manual editing, confirmation
 * and hand-off, and saves every state change to a job folder. Each operation that changes the
 * folder first takes an exclusive lock file through Lease, checks the in-memory session against
 * the persisted one, then changes jobs and saves the job record before the index. Job ids are
 * derived from the batch fingerprint, input id and version index, so preparing the same
 * requirements again reuses existing jobs. Before the generator is called, a job is saved as
 * submitting, and any failure after the call leaves it waiting for manual checking instead of
 * being retried. CanSend admits a job only once it is confirmed, its confirmation hash still
 * matches its source and text, and it has no blocking warnings; smart-mix hand-off requires this,
 * and exports label their status by it.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.RegularExpressions;

namespace VideoWorkbench;

internal static class TextRewriteProduction
{
    /// <summary>
    /// Opens the lock file with FileShare.None, so a second Lease on the same folder fails with
    /// IOException while the returned stream is open. Callers hold the stream with await using for
    /// the whole operation, which serialises all work on one folder.
    /// </summary>
    internal static FileStream Lease(string folder)
    {
        Directory.CreateDirectory(folder);
        try { return new FileStream(Path.Combine(folder, "文案改写.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException exception) { throw new IOException("这份文案任务正在使用，请先暂停原任务。", exception); }
    }
    /// <summary>
    /// The same batch, input id and version always give the same Guid. PrepareAsync uses this to
    /// skip jobs that already exist, and ValidatePrepared uses it to recompute the exact set it
    /// expects. The hash must yield at least 32 hex characters, or ParseExact throws.
    /// </summary>
    private static Guid JobId(string batch, Guid inputId, int version) => Guid.ParseExact(DubbingProject.Hash($"{batch}.{inputId}.{version}")[..32], "N");
    /// <summary>
    /// HTTP or IO errors whose message names an unavailable model get a specific message that tells
    /// the user to pick another service; everything else goes to the shared reason text.
    /// </summary>
    private static string UserReason(Exception exception)
    {
        if ((exception is HttpRequestException or IOException) && (exception.Message.Contains("model_not_found", StringComparison.OrdinalIgnoreCase) || exception.Message.Contains("Model not exist", StringComparison.OrdinalIgnoreCase)))
            return "所选文字服务目前不可用。请回到原文与要求，展开更多设置，选择可用的文字分析服务；已生成文字会保留，需要重新提交的版本请先核对提交。软件不会自动重复生成。";
        return StudioUserText.Reason(exception);
    }
    /// <summary>
    /// Hashes the source id, source text, protected terms and current result text together. If any
    /// of these changes after confirmation, the stored hash no longer matches and CanSend returns
    /// false until the job is confirmed again.
    /// </summary>
    private static string Confirmation(TextRewriteJob job) => DubbingProject.Hash(System.Text.Json.JsonSerializer.Serialize(new { job.Source.Id, job.Source.Text, job.Source.ProtectedTerms, Result = job.Text }, JsonStore.Options));
    /// <summary>
    /// Both alternatives capture into the same group, "number". Arabic numbers may carry a sign,
    /// thousands commas, decimals and a percent or magnitude suffix. Chinese numeral runs are
    /// counted only when a listed unit follows, and the unit stays outside the captured group, so
    /// "三十岁" yields "三十". Matching uses NonBacktracking with a two-second timeout.
    /// </summary>
    private static readonly Regex NumericTokens = new(@"(?<number>[+-]?\d+(?:,\d{3})*(?:\.\d+)?(?:%|万|亿)?)|(?<number>[零〇一二三四五六七八九十百千万亿两]+(?:点[零〇一二三四五六七八九]+)?)(?:元|岁|年|月|日|天|小时|分钟|秒|人|件|个|台|本|套|次|倍|折|斤|克|米|升|成|页|集|期|周|号|种|项)", RegexOptions.NonBacktracking | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(2));
    /// <summary>
    /// NFKC folds full-width digits into ASCII, and commas are stripped, so "3,000" and "3000"
    /// share one key. The result is a multiset: for "3,000 then 3000" it returns {"3000": 2}.
    /// </summary>
    private static Dictionary<string, int> Numbers(string text)
    {
        text = text.Normalize(NormalizationForm.FormKC);
        var result = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (Match match in NumericTokens.Matches(text))
        {
            var key = match.Groups["number"].Value.Replace(",", "", StringComparison.Ordinal);
            result[key] = result.GetValueOrDefault(key) + 1;
        }
        return result;
    }
    /// <summary>
    /// Compares the number multisets key by key. If the original has {"12": 2} and the rewrite
    /// {"12": 1}, then "12" is missing; if the rewrite has {"12": 3}, it is added. Every check
    /// except the final manual-review note is blocking.
    /// </summary>
    internal static List<TextRewriteWarning> Check(TextRewriteJob job)
    {
        var warnings = new List<TextRewriteWarning>();
        if (string.IsNullOrWhiteSpace(job.Text)) warnings.Add(new("文字为空", "这版没有可用文字，请补全后再核对。", true));
        // The limit is counted in UTF-16 characters of the unnormalised text.
        if (job.Text.Length > job.Recipe.MaxCharacters) warnings.Add(new("超过长度", $"这版有{job.Text.Length}个字符，超过所选上限{job.Recipe.MaxCharacters}，请缩短后再核对。", true));
        var original = Numbers(job.Source.Text); var rewritten = Numbers(job.Text);
        var missing = original.Where(pair => rewritten.GetValueOrDefault(pair.Key) < pair.Value).Select(pair => pair.Key).ToArray();
        var added = rewritten.Where(pair => original.GetValueOrDefault(pair.Key) < pair.Value).Select(pair => pair.Key).ToArray();
        // Keys longer than 40 characters are cut for display. The messages list at most six keys,
        // while the count covers all of them.
        string Show(string value) => value.Length > 40 ? value[..40] + "（长数字）" : value;
        if (missing.Length != 0) warnings.Add(new("数字缺失", $"原文数字被删除或出现次数减少，共{missing.Length}种，包含：" + string.Join("、", missing.Take(6).Select(Show)) + "。请保持原文数字并核对其含义。", true));
        if (added.Length != 0) warnings.Add(new("新增数字", $"出现原文没有的数字或更多次出现，共{added.Length}种，包含：" + string.Join("、", added.Take(6).Select(Show)) + "。请核对并修正，不能直接送入制作。", true));
        // Protected terms need an exact ordinal substring match with no normalisation, unlike
        // numbers, so a full-width or re-spaced variant counts as missing.
        foreach (var term in job.Source.ProtectedTerms)
            if (!job.Text.Contains(term, StringComparison.Ordinal)) warnings.Add(new("保护内容缺失", $"未保留保护内容“{term}”，请修正人名、商品或事实短句。", true));
        warnings.Add(new("人工核对", "数字和保护内容检查不能判断全部事实，请对照原文核实人物、商品、含义与承诺后确认。", false));
        return warnings;
    }
    /// <summary>
    /// Drops whitespace and format-category characters such as zero-width marks, so texts that
    /// differ only in those compare equal.
    /// </summary>
    internal static string StripInvisible(string text) => string.Concat(text.Where(character => !char.IsWhiteSpace(character) && char.GetUnicodeCategory(character) != UnicodeCategory.Format));
    /// <summary>
    /// Runs after every generation or edit. It recomputes the warnings and adds a non-blocking
    /// duplicate note when another version of the same batch and input has identical visible text.
    /// It also sets the state and clears any confirmation, so every change needs a fresh
    /// confirmation.
    /// </summary>
    private static void Evaluate(TextRewriteJob job, IEnumerable<TextRewriteJob> others)
    {
        job.Warnings = Check(job);
        var visible = StripInvisible(job.Text);
        if (others.Any(other => other.Id != job.Id && other.Batch == job.Batch && other.InputId == job.InputId && other.HasResult && string.Equals(StripInvisible(other.Text), visible, StringComparison.Ordinal)))
            job.Warnings.Add(new("版本相同", "这版与同一原文的另一版正文相同，仅空格、换行等不同；各版已分别请求生成，如需不同表达请手动调整。", false));
        job.State = job.Warnings.Any(warning => warning.Blocking) ? "需修改" : "已生成";
        job.ConfirmationHash = ""; job.ConfirmedAt = null; job.Error = "";
    }
    /// <summary>
    /// The batch must be a 64-character fingerprint equal to both the prepared fingerprint and the
    /// current options' fingerprint. The current batch's jobs must then match the expected id set
    /// exactly: for example, 2 inputs × 3 versions means exactly 6 specific ids.
    /// </summary>
    internal static void ValidatePrepared(TextRewriteSession session)
    {
        session.Options.Validate(true);
        if (session.Batch.Length != 64 || session.PreparedFingerprint != session.Batch || session.Options.Fingerprint() != session.PreparedFingerprint)
            throw new IOException("原文、保护内容或改写要求已改变，请重新准备；原版本仍保留。");
        var expected = session.Options.Inputs.SelectMany(input => Enumerable.Range(0, session.Options.Versions).Select(version => JobId(session.Batch, input.Id, version))).ToHashSet();
        var current = session.Jobs.Where(job => job.Batch == session.Batch).ToArray();
        if (current.Length != expected.Count || current.Any(job => !expected.Contains(job.Id)))
            throw new IOException("这组文案版本尚未完整准备，请继续准备后再生成；已有原文和版本保留。");
    }
    /// <summary>
    /// Beyond a valid prepared batch, the job must belong to that batch and still be present in the
    /// session list.
    /// </summary>
    private static void RequireCurrent(TextRewriteSession session, TextRewriteJob job)
    {
        ValidatePrepared(session);
        if (job.Batch != session.Batch || !session.Jobs.Any(item => item.Id == job.Id && item.Batch == job.Batch)) throw new IOException("请选择当前原文和要求生成的版本，旧版本仍可对照和保存。");
    }
    /// <summary>
    /// Converts validation failures into false, so callers can use it as a plain query.
    /// </summary>
    internal static bool CanSend(TextRewriteSession session, TextRewriteJob job)
    {
        try
        { RequireCurrent(session, job); return job.HasResult && job.State == "已确认" && job.ConfirmedAt is not null && job.ConfirmationHash == Confirmation(job) && !Check(job).Any(warning => warning.Blocking); }
        catch (Exception exception) when (exception is IOException or ArgumentException) { return false; }
    }
    /// <summary>
    /// The job record is written before the index, so the index never refers to an unsaved job
    /// state.
    /// </summary>
    private static async Task SaveAsync(TextRewriteSession session, TextRewriteJob job, string folder, CancellationToken token = default) { await session.SaveJobAsync(job, folder, token); await session.SaveIndexAsync(folder, token); }
    /// <summary>
    /// Counts only the current batch: jobs with results, the total, and jobs that are submitting or
    /// awaiting a submission check.
    /// </summary>
    private static void Progress(TextRewriteSession session, TextRewriteJob? job, string stage, Action<TextRewriteProgress> progress)
    {
        var jobs = session.Jobs.Where(item => item.Batch == session.Batch).ToArray();
        progress(new(job?.Id, stage, jobs.Count(item => item.HasResult), jobs.Length, jobs.Count(item => item.State is "提交中" or "待核对提交")));
    }
    /// <summary>
    /// Reloads the folder and compares the full JSON of the saved job with the in-memory one. Any
    /// difference means another operation changed it, and writing would overwrite newer data. It
    /// also rejects a folder that has since moved to another batch.
    /// </summary>
    private static async Task CheckPersistedAsync(TextRewriteSession session, TextRewriteJob job, string folder)
    {
        var persisted = await TextRewriteSession.LoadAsync(folder);
        var saved = persisted.Jobs.SingleOrDefault(item => item.Id == job.Id) ?? throw new IOException("找不到这个文案版本，请恢复任务后再操作。");
        if (System.Text.Json.JsonSerializer.Serialize(saved, JsonStore.Options) != System.Text.Json.JsonSerializer.Serialize(job, JsonStore.Options)) throw new IOException("文案版本已变化，请重新打开任务，避免覆盖最新结果。");
        if (persisted.PreparedFingerprint != session.PreparedFingerprint || persisted.Batch != session.Batch) throw new IOException("文案任务已切换到另一组要求，请重新打开任务。");
    }
    /// <summary>
    /// Validation runs before the lock is taken. The required length is the larger of the longest
    /// protected term and the total length of all number occurrences: "100" twice and "5" once
    /// gives 7, so a 10-character term makes it 10, and a limit of 8 is rejected.
    /// </summary>
    internal static Task<TextRewriteSession> PrepareAsync(TextRewriteOptions options, string folder, CancellationToken token)
        => Task.Run(async () =>
        {
            options.Validate(true);
            options = options.Clone();
            foreach (var input in options.Inputs)
            {
                var protectedLength = Math.Max(input.ProtectedTerms.Select(term => term.Length).DefaultIfEmpty(0).Max(),
                    Numbers(input.Text).Sum(pair => pair.Key.Length * pair.Value));
                if (protectedLength > options.MaxCharacters)
                    throw new ArgumentException($"“{input.Name}”的数字或保护内容至少需要{protectedLength}字，超过所选结果上限{options.MaxCharacters}。请提高上限；尚未提交生成。");
            }
            folder = Path.GetFullPath(folder);
            await using var lease = Lease(folder);
            var session = await TextRewriteSession.LoadAsync(folder);
            var batch = options.Fingerprint();
            var targets = options.Inputs.SelectMany(input => Enumerable.Range(0, options.Versions).Select(version => (Input: input, Version: version))).ToArray();
            // The 1000 cap counts jobs from all batches already in the session plus the ones this
            // batch would add.
            var newCount = targets.Count(target => !session.Jobs.Any(job => job.Id == JobId(batch, target.Input.Id, target.Version)));
            if (session.Jobs.Count + newCount > 1000) throw new IOException("此任务已有1000个历史版本，请建立新任务；原文和版本保留，尚未提交新的生成。");
            // The index switches to the new batch before its jobs exist. If preparation stops
            // partway, ValidatePrepared reports the batch as incomplete until PrepareAsync runs
            // again and fills in the rest.
            session.Options = options; session.Batch = session.PreparedFingerprint = batch;
            await session.SaveIndexAsync(folder, token);
            foreach (var target in targets)
            {
                token.ThrowIfCancellationRequested();
                var id = JobId(batch, target.Input.Id, target.Version);
                if (session.Jobs.Any(job => job.Id == id)) continue;
                var storedFile = Path.Combine(folder, "版本", id.ToString("N"), "文案版本.json");
                TextRewriteJob job;
                // A job file can exist on disk without an index entry. It is reused only if it is
                // at most 1,000,000 bytes, passes Validate and matches the id, batch and input.
                if (File.Exists(storedFile))
                {
                    if (new FileInfo(storedFile).Length > 1000000) throw new IOException("文案版本记录过大。");
                    job = await StudioStorage.ReadAsync<TextRewriteJob>(storedFile, () => throw new IOException("文案版本记录缺失。"));
                    job.Validate(); if (job.Id != id || job.Batch != batch || job.InputId != target.Input.Id) throw new IOException("已有文案版本与本次要求不一致，请找回完整记录。");
                    job.ResultFile = storedFile;
                }
                else job = new()
                {
                    Id = id, Batch = batch, InputId = target.Input.Id, Version = target.Version,
                    Name = target.Input.Name + " · 版本 " + (target.Version + 1),
                    Source = target.Input.Clone(), Recipe = options.Recipe()
                };
                // Saving after each job lets an interrupted preparation keep its progress.
                session.Jobs.Add(job); await session.SaveJobAsync(job, folder, token); await session.SaveIndexAsync(folder, token);
            }
            await session.SaveIndexAsync(folder, token);
            return session;
        }, token);
    /// <summary>
    /// Runs across every batch. A job left in the submitting state cannot be told apart from one
    /// that was billed, so it moves to awaiting check and is never resubmitted automatically.
    /// </summary>
    internal static Task<TextRewriteSession> RestoreAsync(string folder, CancellationToken token = default) => Task.Run(async () =>
    {
        token.ThrowIfCancellationRequested();
        await using var lease = Lease(folder);
        var session = await TextRewriteSession.LoadAsync(folder);
        foreach (var job in session.Jobs.Where(job => job.State == "提交中"))
        { job.State = "待核对提交"; job.Error = "上次生成已提交但结果未保存，请先在服务平台核对；软件不会自动重复生成。"; await SaveAsync(session, job, folder, token); }
        return session;
    }, token);
    internal static Task RunAsync(TextRewriteSession session, string folder, Action<TextRewriteProgress> progress, CancellationToken token, ITextRewriteGenerator? generator = null)
        => Task.Run(async () =>
        {
            ValidatePrepared(session);
            await using var lease = Lease(folder);
            var persisted = await TextRewriteSession.LoadAsync(folder);
            // The persisted batch and fingerprints must match, and the job list is then taken from
            // disk, so a stale in-memory list cannot overwrite newer results.
            if (persisted.Batch != session.Batch || persisted.PreparedFingerprint != session.PreparedFingerprint || persisted.Options.Fingerprint() != session.Options.Fingerprint())
                throw new IOException("文案任务或原文已变化，请恢复任务后继续。");
            session.Jobs = persisted.Jobs;
            var targets = session.Jobs.Where(job => job.Batch == session.Batch).ToArray();
            // The default generator is created only when some job actually needs generating.
            if (targets.Any(job => !job.HasResult && job.State == "待处理")) generator ??= new TornerexTextRewriteGenerator();
            foreach (var job in targets)
            {
                token.ThrowIfCancellationRequested();
                if (job.HasResult) { Progress(session, job, "复用已保存版本 · " + job.Name, progress); continue; }
                if (job.State is "提交中" or "待核对提交")
                {
                    if (job.State == "提交中") { job.State = "待核对提交"; job.Error = "结果尚未确认，请核对服务记录后明确允许重试。"; await SaveAsync(session, job, folder, token); }
                    Progress(session, job, "等待核对提交 · " + job.Name, progress);
                    continue;
                }
                // Only pending jobs can be generated; any other unresolved state stops the run.
                if (job.State != "待处理") throw new IOException("没有可继续的文案生成状态，请恢复任务核对。");
                if (job.Submissions >= 100) throw new IOException("这个版本的重试次数过多，请核对服务记录或建立新任务。");
                token.ThrowIfCancellationRequested();
                var previousSubmission = job.SubmittedAt;
                // The submitting state is saved before the generator is called. If the process
                // dies after the call, RestoreAsync finds it and asks for a check instead of
                // paying twice.
                job.State = "提交中"; job.Error = ""; job.Submissions++; job.SubmittedAt = DateTimeOffset.UtcNow;
                try { await SaveAsync(session, job, folder, token); token.ThrowIfCancellationRequested(); }
                catch (Exception exception)
                {
                    job.State = "待处理"; job.Submissions--; job.SubmittedAt = previousSubmission;
                    job.Error = "尚未调用生成服务，原文和版本保留。";
                    await SaveAsync(session, job, folder, default); ExceptionDispatchInfo.Capture(exception).Throw();
                }
                // Set just before the call. Every later catch uses it to decide whether the
                // service may already have been billed.
                var generationAttempted = false;
                try
                {
                    Progress(session, job, "正在生成 · " + job.Name, progress); token.ThrowIfCancellationRequested();
                    // Up to four other versions of the same input are passed as examples, but only
                    // those that have a result, are at most 6000 characters and have no blocking
                    // warnings.
                    var examples = targets.Where(item => item.InputId == job.InputId && item.Id != job.Id && item.HasResult && item.Text.Length <= 6000 && !Check(item).Any(warning => warning.Blocking)).Select(item => item.Text).Take(4).ToArray();
                    generationAttempted = true;
                    var text = await generator!.GenerateAsync(new TextRewriteRequest(job.Source.Clone(), job.Recipe.Clone(), job.Version, examples), token);
                    // This throw goes to the general catch after generationAttempted is set, so
                    // the job ends up awaiting check rather than pending.
                    if (text is null || text.Length > 12000) throw new IOException("服务返回的文字为空或超过保存范围，请核对服务记录；不会自动重复生成。");
                    // The result is saved with the default token so that a late cancellation
                    // cannot lose text that was already paid for.
                    job.Text = job.GeneratedText = text.Trim(); job.HasResult = true; Evaluate(job, targets); await SaveAsync(session, job, folder, default);
                    Progress(session, job, job.State == "需修改" ? "请对照修正 · " + job.Name : "生成完成，请对照确认 · " + job.Name, progress);
                }
                catch (BudgetNotSubmittedException exception)
                {
                    job.State = "待处理"; job.Submissions--; job.SubmittedAt = previousSubmission;
                    job.Error = StudioUserText.Reason(exception); await SaveAsync(session, job, folder, default); throw;
                }
                catch (OperationCanceledException)
                {
                    // If the result was already stored, nothing is rolled back; otherwise the
                    // state depends on whether the call had started.
                    if (!job.HasResult)
                    {
                        job.State = generationAttempted ? "待核对提交" : "待处理";
                        if (!generationAttempted) { job.Submissions--; job.SubmittedAt = previousSubmission; }
                        job.Error = generationAttempted ? "生成提交后已暂停，结果尚未确认，请在服务平台核对后决定是否重试。" : "已暂停，尚未调用生成服务。";
                        await SaveAsync(session, job, folder, default);
                    }
                    throw;
                }
                catch (Exception exception)
                {
                    // Without a result, the error is recorded, cut to 1800 characters, and the
                    // loop moves to the next job, so one failed version does not stop the batch.
                    // Failures after a result was stored are rethrown.
                    if (!job.HasResult)
                    {
                        job.State = generationAttempted ? "待核对提交" : "待处理";
                        if (!generationAttempted) { job.Submissions--; job.SubmittedAt = previousSubmission; }
                        job.Error = UserReason(exception);
                        if (job.Error.Length > 1800) job.Error = job.Error[..1800];
                        await SaveAsync(session, job, folder, default);
                        Progress(session, job, "此版等待核对 · " + job.Name, progress);
                        continue;
                    }
                    ExceptionDispatchInfo.Capture(exception).Throw();
                }
            }
            Progress(session, null, "本轮生成结束，请逐版对照原文", progress);
        }, token);
    internal static Task SaveEditAsync(TextRewriteSession session, TextRewriteJob job, string text, string folder, CancellationToken token)
        => Task.Run(async () =>
        {
            // An unchanged text is a no-op and keeps the confirmation; a changed text is
            // re-evaluated, which clears the confirmation.
            if (text is null || text.Length > 6000) throw new ArgumentException("编辑文字最多6000字。");
            await using var lease = Lease(folder);
            await CheckPersistedAsync(session, job, folder);
            if (!job.HasResult) throw new IOException("请先取得这一版的生成结果；未确认的提交需要先核对。");
            if (job.Text != text) { job.Text = text; Evaluate(job, session.Jobs); await SaveAsync(session, job, folder, token); }
        }, token);
    internal static Task ConfirmAsync(TextRewriteSession session, TextRewriteJob job, string folder, CancellationToken token)
        => Task.Run(async () =>
        {
            // Checks that the job is current and matches the persisted copy before blocking
            // warnings are recomputed on its present text.
            await using var lease = Lease(folder); RequireCurrent(session, job); await CheckPersistedAsync(session, job, folder);
            if (!job.HasResult) throw new IOException("这版没有可核对的生成结果。");
            var warnings = Check(job);
            if (warnings.Any(warning => warning.Blocking)) throw new IOException("请先修正数字、保护内容或长度问题，再对照确认：" + string.Join("；", warnings.Where(warning => warning.Blocking).Select(warning => warning.Message)));
            // Stores the hash of the confirmed source and text, which CanSend compares later.
            job.Warnings = warnings; job.ConfirmationHash = Confirmation(job); job.ConfirmedAt = DateTimeOffset.UtcNow; job.State = "已确认"; job.Error = "";
            await SaveAsync(session, job, folder, token);
        }, token);
    /// <summary>
    /// The only path that returns an unresolved submission to pending, and it needs an explicit
    /// user action. Submissions is not reset, so the cap of 100 counts every attempt.
    /// </summary>
    internal static Task ResumeUnconfirmedAsync(TextRewriteSession session, Guid jobId, string folder, CancellationToken token) => Task.Run(async () =>
    {
        await using var lease = Lease(folder);
        var job = session.Jobs.SingleOrDefault(item => item.Id == jobId) ?? throw new IOException("请选择需要核对的文案版本。");
        RequireCurrent(session, job);
        await CheckPersistedAsync(session, job, folder);
        if (job.HasResult || job.State is not ("提交中" or "待核对提交")) throw new IOException("这个版本不需要重新提交，请保留现有结果。");
        job.State = "待处理"; job.Error = "已由用户核对并允许重新生成，再次生成可能计费。";
        await SaveAsync(session, job, folder, token);
    }, token);
    internal static Task<IReadOnlyList<SmartMixInput>> ToSmartMixAsync(TextRewriteSession session, IEnumerable<Guid> jobIds, string folder, CancellationToken token)
        => Task.Run(async Task<IReadOnlyList<SmartMixInput>> () =>
        {
            await using var lease = Lease(folder);
            // Duplicate ids are merged before the 1–20 range check.
            var ids = jobIds.Distinct().ToArray();
            if (ids.Length is < 1 or > 20) throw new ArgumentException("请选1至20个已核对版本送入智能混剪。");
            var inputs = new List<SmartMixInput>();
            foreach (var id in ids)
            {
                token.ThrowIfCancellationRequested();
                var job = session.Jobs.SingleOrDefault(item => item.Id == id) ?? throw new IOException("选中的版本不在这个任务中。");
                await CheckPersistedAsync(session, job, folder);
                // One unsendable or changed version rejects the whole selection, so no partial
                // list is returned.
                if (!CanSend(session, job)) throw new IOException("每个版本都需先修正提示并对照确认；原文或文字变动后必须重新确认。");
                inputs.Add(new() { Id = job.Id, Name = job.Name, Text = job.Text });
            }
            return inputs;
        }, token);
    internal static Task<string> ExportTextAsync(TextRewriteSession session, TextRewriteJob job, string output, bool includeOriginal, CancellationToken token)
        => Task.Run(async () =>
        {
            // Only membership and the presence of a result are required; confirmation only affects
            // the status line.
            if (!session.Jobs.Any(item => item.Id == job.Id && item.Batch == job.Batch) || !job.HasResult) throw new IOException("请选择有生成结果的版本。");
            output = Path.GetFullPath(output);
            if (!string.Equals(Path.GetExtension(output), ".txt", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("请保存为TXT文字文件。");
            if (File.Exists(output)) throw new IOException("所选文件已存在，请换一个名称，原文件保留。");
            var confirmed = CanSend(session, job) ? "已人工对照确认" : "待人工核对，不能直接用于制作";
            var warnings = string.Join(Environment.NewLine, Check(job).Select(item => "- " + item.Message));
            var content = job.Name + Environment.NewLine + "状态：" + confirmed + Environment.NewLine + "模式：" + job.Recipe.Mode + "；目的：" + job.Recipe.Purpose + Environment.NewLine + "核对说明：" + Environment.NewLine + warnings + Environment.NewLine + Environment.NewLine;
            if (includeOriginal) content += "原文：" + Environment.NewLine + job.Source.Text + Environment.NewLine + Environment.NewLine;
            content += "改写文字：" + Environment.NewLine + job.Text + Environment.NewLine;
            Directory.CreateDirectory(Path.GetDirectoryName(output)!);
            // The content is written to a unique temporary file, then moved into place; File.Move
            // fails if the target already exists. The finally block removes the temporary file
            // whenever the move did not happen. The text is UTF-8 with a byte-order mark.
            var temporary = output + ".partial-" + Guid.NewGuid().ToString("N");
            try { await File.WriteAllTextAsync(temporary, content, new UTF8Encoding(true), token); File.Move(temporary, output); }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
            return output;
        }, token);
}

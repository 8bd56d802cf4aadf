/*
 * Runs a content-extraction workflow kept in a task folder. Source videos are imported and hashed,
 * recognized captions or user captions are merged into sentences, and chosen sentences become
 * plans, either picked by hand or proposed by staged remote analysis. Plans are then turned into
 * composition projects that can be rendered, previewed, proofread and exported. Most operations
 * run on the thread pool, hold an exclusive lock file for the folder, and compare the in-memory
 * session with the saved file before changing anything. Each meaningful step is saved with
 * SaveCoreAsync, so a pause or failure leaves state that can be resumed. Rendering is handed to
 * VideoMixProduction through a one-job session built by RenderContext.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace VideoWorkbench;

/// <summary>
/// Stateless: every piece of state lives in the ContentExtractSession passed in and in files under
/// the task folder or the per-user cache.
/// </summary>
internal static class ContentExtractProduction
{
    /// <summary>
    /// Compares structures by value: the object is serialized with the shared JSON options and the
    /// text is hashed. Two values match only when their serialized form is identical, so property
    /// order and serializer options take part in every comparison made with this helper.
    /// </summary>
    private static string Hash<T>(T value) => DubbingProject.Hash(JsonSerializer.Serialize(value, JsonStore.Options));
    /// <summary>
    /// Opens the lock file with FileShare.None, so a second open in this process or another one
    /// fails with IOException. That error is rethrown with a user message. Callers keep the stream
    /// alive with await using, and disposing it releases the lock. The folder is created first so
    /// that a brand-new task folder can be locked.
    /// </summary>
    internal static FileStream Lease(string folder)
    {
        Directory.CreateDirectory(folder);
        try { return new FileStream(Path.Combine(folder, "内容提炼.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException exception) { throw new IOException("这份内容提炼任务正在使用，请先暂停原任务。", exception); }
    }
    /// <summary>
    /// The cache key is the project hash of the upper-cased full folder path, the id and an
    /// identity string, cut to 24 characters. Upper-casing makes folder paths that differ only in
    /// letter case share one cache. Different identities, such as "plan", "preview" or a content
    /// hash, keep separate folders for the same id.
    /// </summary>
    private static string Cache(string folder, Guid id, string identity) => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DramaCutAssistant", "v1", "ce", DubbingProject.Hash(Path.GetFullPath(folder).ToUpperInvariant() + "." + id + "." + identity)[..24]);
    /// <summary>
    /// Keyed only on the plan Id, so every revision of a plan shares one folder. Project files
    /// inside it are told apart by the revision number in their names.
    /// </summary>
    private static string PlanFolder(string folder, ContentExtractPlan plan) => Cache(folder, plan.Id, "plan");
    /// <summary>
    /// Counts the analysis stages still being submitted or awaiting confirmation across all jobs,
    /// plus finished and total plans. The fraction is clamped, so 1.3 is reported as 1 and -0.2 as
    /// 0.
    /// </summary>
    private static void Report(ContentExtractSession session, string stage, double fraction, Action<ContentExtractProgress> progress, Guid? source = null, Guid? plan = null)
    {
        var recommendations = session.Recommendations.SelectMany(job => job.Stages).Count(item => item.State is "提交中" or "待核对提交");
        progress(new(source, plan, stage, Math.Clamp(fraction, 0, 1), session.Plans.Count(item => item.State == "已完成"), session.Plans.Count, recommendations));
    }
    /// <summary>
    /// Reads the whole file sequentially with a 1 MiB buffer. Convert.ToHexString returns 64
    /// upper-case hex characters for a SHA-256 digest, so stored hashes are compared ignoring case.
    /// </summary>
    private static async Task<string> FileHashAsync(string path, CancellationToken token)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
        var hash = await SHA256.HashDataAsync(stream, token);
        return Convert.ToHexString(hash);
    }
    /// <summary>
    /// The video-mix metadata check runs first. The stored hash must then be exactly 64 characters
    /// and equal to a fresh hash of the file. Because of the short-circuit, an empty or malformed
    /// stored hash fails without the file being read. Every call reads the full file, so repeated
    /// checks cost one full read each.
    /// </summary>
    internal static async Task CheckSourceAsync(VideoInfo info, string hash, CancellationToken token)
    {
        await VideoMixProduction.CheckSourceAsync(info, token);
        if (hash.Length != 64 || !string.Equals(await FileHashAsync(info.Path, token), hash, StringComparison.OrdinalIgnoreCase)) throw new IOException("来源视频内容已变化，请找回原文件或另建来源；已经保存的句子、方案和成片仍保留。");
    }
    /// <summary>
    /// The optional verified set is shared by RunAsync across plans, so each pair of source info
    /// and hash is hashed at most once per run. The key covers the whole VideoInfo, so the same
    /// path with different recorded info is checked again.
    /// </summary>
    private static async Task CheckPlanSourcesAsync(ContentExtractPlan plan, CancellationToken token, HashSet<string>? verified = null)
    {
        async Task Check(VideoInfo info, string hash)
        {
            string key = Hash(new { info, hash });
            if (verified?.Contains(key) == true) return;
            await CheckSourceAsync(info, hash, token);
            verified?.Add(key);
        }
        // Picks are deduplicated by path, ignoring case, so only the first pick's recorded hash
        // for each path is checked.
        foreach (var pick in plan.Picks.DistinctBy(item => item.Source.Path, StringComparer.OrdinalIgnoreCase)) await Check(pick.Source, pick.Sha256);
        if (plan.Output.Music != null) await Check(plan.Output.Music, plan.Output.MusicHash);
    }
    /// <summary>
    /// Pins background music to its current content. With no music the hash is cleared. If a hash
    /// was already pinned and the file now differs, it throws instead of pinning again. The output
    /// passed in is changed in place, which is why callers hand it a clone.
    /// </summary>
    private static async Task FreezeMusicAsync(ContentExtractOutput output, CancellationToken token)
    {
        output.Validate();
        if (output.Music == null) { output.MusicHash = ""; return; }
        await VideoMixProduction.CheckSourceAsync(output.Music, token);
        var actual = await FileHashAsync(output.Music.Path, token);
        if (output.MusicHash.Length > 0 && output.MusicHash != actual) throw new IOException("背景音乐内容已变化，请重新选择音乐；原方案和成片仍保留。");
        output.MusicHash = actual;
    }
    /// <summary>
    /// Uses reference equality, so a plan object taken from a reloaded or copied session is
    /// rejected even when its Id matches.
    /// </summary>
    private static void RequirePlan(ContentExtractSession session, ContentExtractPlan plan)
    {
        if (!session.Plans.Any(item => ReferenceEquals(item, plan))) throw new IOException("请选择当前任务保存的方案，或重新打开任务。");
    }
    /// <summary>
    /// Optimistic concurrency check. The session file is reloaded, and its Id, workflow and the
    /// hash of sources, plans and recommendations must equal the in-memory session. If another
    /// window or process saved first, this throws instead of letting a later save overwrite that
    /// work.
    /// </summary>
    internal static async Task CheckPersistedAsync(ContentExtractSession session, string folder, ContentExtractPlan? plan = null)
    {
        var saved = await ContentExtractSession.LoadAsync(folder);
        if (saved.Id != session.Id || saved.Workflow != session.Workflow || Hash(new { saved.Sources, saved.Plans, saved.Recommendations }) != Hash(new { session.Sources, session.Plans, session.Recommendations })) throw new IOException("来源、方案或提交记录已变化，请重新打开任务后操作，避免覆盖最新结果。");
        // For a single plan, its DetailsFile and the hash of its picks, output and result, wrapped
        // in ContentExtractPlanDetails, are also compared with the saved copy. A missing plan
        // fails too.
        if (plan != null)
        {
            var current = saved.Plans.SingleOrDefault(item => item.Id == plan.Id);
            if (current == null || current.DetailsFile != plan.DetailsFile || Hash(new ContentExtractPlanDetails(current.Picks, current.Output, current.Result)) != Hash(new ContentExtractPlanDetails(plan.Picks, plan.Output, plan.Result))) throw new IOException("剪辑方案已变化，请重新打开任务后继续，避免覆盖最新结果。");
        }
    }
    /// <summary>
    /// Loading point for a task, so there is nothing in memory to compare against and
    /// CheckPersistedAsync is not called. The token is checked before the lock is taken, so a
    /// cancelled restore never touches the folder.
    /// </summary>
    internal static Task<ContentExtractSession> RestoreAsync(string folder, CancellationToken token = default, string expectedWorkflow = "内容提炼") => Task.Run(async() =>
    {
        token.ThrowIfCancellationRequested();
        await using var lease = Lease(folder);
        var session = await ContentExtractSession.LoadAsync(folder);
        if (session.Workflow != expectedWorkflow) throw new IOException("这份任务属于其他制作方式，请从对应入口恢复。");
        // A source still marked "识别中" was interrupted mid-recognition. It becomes "未完成" with a
        // message that resuming reuses recognized parts.
        foreach (var source in session.Sources.Where(item => item.State == "识别中")) { source.State = "未完成"; source.Error = "识别已暂停，继续时会复用已经识别的部分。"; }
        // A stage still "提交中" may or may not have reached the service. It becomes "待核对提交", and
        // RecommendAsync refuses to go on until ResumeUnconfirmedAsync clears it. This stops a
        // possibly billed request from being sent twice silently.
        foreach (var stage in session.Recommendations.SelectMany(job => job.Stages).Where(item => item.State == "提交中")) { stage.State = "待核对提交"; stage.Error = "分析结果尚未确认，请先核对提交，再决定是否重试；已完成的分析保留。"; }
        await session.SaveCoreAsync(folder, token); return session;
    }, token);
    internal static Task<ContentExtractImportResult> ImportAsync(ContentExtractSession session, IEnumerable<string> paths, string folder, Action<ContentExtractProgress> progress, CancellationToken token) => Task.Run(async() =>
    {
        await using var lease = Lease(folder);
        // Paths are made absolute and deduplicated ignoring case. The limit counts only paths not
        // already in the session. For example, with MaxSources 20, 18 sources present and 3 inputs
        // of which one is already added, 2 + 18 = 20 passes. An empty input list is rejected with
        // the same error.
        var inputs = paths.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (inputs.Length == 0 || inputs.Count(path => !session.Sources.Any(source => source.Info.Path.Equals(path, StringComparison.OrdinalIgnoreCase))) + session.Sources.Count > session.MaxSources) throw new ArgumentException($"每任务最多{session.MaxSources}份视频，请分组添加。");
        // A brand-new folder has no session file yet, so the stale-session comparison runs only
        // when one exists.
        if (File.Exists(Path.Combine(folder, "内容提炼.json"))) await CheckPersistedAsync(session, folder);
        var sources = new List<ContentExtractSource>();
        var issues = new List<ContentExtractIssue>();
        foreach (var path in inputs)
        {
            token.ThrowIfCancellationRequested();
            try
            {
                // An already-added path is reported with the flag false, unlike real failures
                // below, which pass true.
                if (session.Sources.Any(source => source.Info.Path.Equals(path, StringComparison.OrdinalIgnoreCase))) { issues.Add(new(null, path, "这份视频已经添加。", false)); continue; }
                // The fraction advances only for sources actually added. Skipped or failed paths
                // do not move it.
                Report(session, "检查来源视频", sources.Count / (double)inputs.Length, progress);
                var info = await new Transcoder().ProbeAsync(path, token);
                // Rejects non-video media, HDR, and durations below .034 s or above 7200 s, which
                // is two hours.
                if (info.Kind != MediaKind.Video || info.Hdr || info.Duration < .034 || info.Duration > 7200) throw new IOException("请添加2小时以内的视频；高亮度画面请先完成兼容处理。");
                var source = new ContentExtractSource { Info = info, Sha256 = await FileHashAsync(path, token), Name = Path.GetFileNameWithoutExtension(path) };
                // The display name is cut to 100 characters. The cache folder is keyed by the new
                // source Id and its content hash.
                source.Name = source.Name[..Math.Min(100, source.Name.Length)]; source.CacheFolder = Cache(folder, source.Id, source.Sha256);
                // A silent video is still added, but marked as needing user captions, because
                // recognition has nothing to work on.
                if (info.AudioTracks == 0) { source.State = "需提供字幕"; source.Error = "这份视频没有声音，请导入对应字幕或跳过；不会编造句子。"; }
                // Saving after each source means a cancel or crash keeps every video already
                // added.
                session.Sources.Add(source); sources.Add(source); await session.SaveCoreAsync(folder, token);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception exception) { issues.Add(new(null, path, StudioUserText.Reason(exception), true)); }
        }
        // Saves once more so the session file exists even when every path failed or was a
        // duplicate.
        await session.SaveCoreAsync(folder, token);
        return new ContentExtractImportResult(sources, issues);
    }, token);
    /// <summary>
    /// Merges timed caption cues into sentences. Cues are sorted by start time and validated. A gap
    /// over 0.8 s closes the pending sentence as "pause". Exceeding 120 characters or a 20 s span
    /// closes it as "recognition". A cue ending in sentence punctuation closes it as "punctuation".
    /// For example, cues 0–1.2 "Hello" and 1.5–2.0 "world." have a 0.3 s gap, so both are kept and
    /// the period closes one sentence from 0 to 2.0 reading "Helloworld.". Cue texts are joined
    /// with no separator. Any bad cue fails the whole list, so no partial result is kept.
    /// </summary>
    private static List<ContentExtractSentence> Sentences(ContentExtractSource source, IReadOnlyList<CaptionCue> cues, bool provided)
    {
        // Matches text ending in one of the listed stop marks, optionally followed by closing
        // quotes or brackets. The 1 s timeout makes a pathological input throw
        // RegexMatchTimeoutException instead of hanging.
        static bool Finished(string text) => Regex.IsMatch(text.TrimEnd(), "[。！？.!?…][\"'”’）)]*$", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
        if (cues.Count > 1500) throw new IOException("每视频最多1500条识别或导入字幕，请将视频分段添加；不会截掉后文。");
        // last holds the previous cue's end, so the order check can allow overlap of up to 10 ms.
        var result = new List<ContentExtractSentence>(); var pending = new List<CaptionCue>(); double last = -1;
        // The boundary kind records why a sentence was closed. The default covers the length and
        // span limits and the final flush.
        void Flush(string boundary = "recognition")
        {
            if (pending.Count == 0) return;
            // End is the latest end among pending cues rather than the last cue's end, because
            // cues may overlap slightly.
            var text = string.Concat(pending.Select(cue => cue.Text)); var start = pending[0].Start; var end = pending.Max(cue => cue.End);
            if (text.Length > 160) throw new IOException($"原视频{TimeSpan.FromSeconds(start):hh\\:mm\\:ss}附近的一句话超过160字，请导入经过分句的对应字幕或分段处理；不会截掉文字。");
            // Word timings are kept only when every cue has words that join exactly to its text.
            // Otherwise the list is empty, so a sentence never carries timing for only part of its
            // words.
            var words = pending.All(cue => cue.Words.Count > 0 && string.Concat(cue.Words.Select(word => word.Text)) == cue.Text) ? pending.SelectMany(cue => cue.Words).ToList() : [];
            // The Id is derived from the source id, content hash, start and end in round-trip
            // invariant format, and text. Re-recognizing identical content gives identical ids, so
            // selections and plans that point at them still resolve. Any change to text or timing
            // yields a new id. User captions mark both timing and boundary as "provided".
            var sentence = new ContentExtractSentence { Id = Guid.ParseExact(DubbingProject.Hash(source.Id + "." + source.Sha256 + "." + start.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "." + end.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "." + text)[..32], "N"), SourceId = source.Id, Start = start, End = end, OriginalText = text, EditedText = text, Words = words, TimingSource = provided ? "provided" : pending[0].TimingSource, BoundaryKind = provided ? "provided" : boundary };
            sentence.Validate(source.Info); result.Add(sentence); pending.Clear();
        }
        foreach (var cue in cues.OrderBy(cue => cue.Start))
        {
            // A cue is rejected if it is blank, over 160 characters, non-finite, starts before
            // zero, ends more than 2 ms past the video, is shorter than the minimum span, or
            // starts more than 10 ms before the previous end.
            if (cue == null || string.IsNullOrWhiteSpace(cue.Text) || cue.Text.Length > 160 || !double.IsFinite(cue.Start) || !double.IsFinite(cue.End) || cue.Start < 0 || cue.End > source.Info.Duration + .002 || cue.End - cue.Start < 0.03233333333333333 || cue.Start < last - .01 || cue.Words == null) throw new IOException("字幕时间、长度或顺序不完整，请核对对应视频；每条最多160字，不能超出视频。");
            // The pause break is tested before the length break, so a long gap is recorded as
            // "pause" even when the length limit would also apply.
            if (pending.Count > 0 && cue.Start - pending[^1].End > .8) Flush("pause");
            if (pending.Count > 0 && pending.Sum(part => part.Text.Length) + cue.Text.Length > 120 || pending.Count > 0 && cue.End - pending[0].Start > 20) Flush();
            pending.Add(cue); last = cue.End; if (Finished(cue.Text)) Flush("punctuation");
        }
        // Trailing cues with no closing punctuation still become a final sentence of kind
        // "recognition".
        Flush();
        if (result.Count > 1500) throw new IOException("每视频最多1500句，请分段添加视频；原识别缓存保留。");
        return result;
    }
    /// <summary>
    /// All ids are validated before any work, so one unknown id fails the call with nothing
    /// changed. Each source is then handled on its own: skipped sources are ignored, recognized
    /// ones are reused, and failures are recorded on that source while the loop moves on.
    /// Cancellation resets the current source and stops.
    /// </summary>
    internal static Task RecognizeAsync(ContentExtractSession session, IEnumerable<Guid> sourceIds, string folder, Action<ContentExtractProgress> progress, CancellationToken token, IContentExtractRecognizer? recognizer = null) => Task.Run(async() =>
    {
        await using var lease = Lease(folder);
        await CheckPersistedAsync(session, folder);
        recognizer ??= new SmartMixContentExtractRecognizer();
        var ids = sourceIds.Distinct().ToArray();
        // Distinct ids are checked against existing sources. An empty selection gets the same
        // error.
        if (ids.Length == 0 || ids.Any(id => !session.Sources.Any(source => source.Id == id))) throw new ArgumentException("请选择已添加的视频。");
        foreach (var id in ids)
        {
            token.ThrowIfCancellationRequested(); var source = session.Sources.Single(item => item.Id == id);
            if (source.Skipped) continue;
            try
            {
                // The source is hashed again even when it will be reused, so a video replaced on
                // disk is caught here.
                await CheckSourceAsync(source.Info, source.Sha256, token);
                if (source.State == "已识别") { Report(session, "复用已保存原句 · " + source.Name, 1, progress, source.Id); continue; }
                if (source.Info.AudioTracks == 0) { source.State = "需提供字幕"; source.Error = "视频没有声音，请导入对应字幕或跳过。"; await session.SaveCoreAsync(folder, token); continue; }
                // The running state is saved before the recognizer starts, so a crash during
                // recognition is seen by RestoreAsync and reset.
                source.State = "识别中"; source.Error = ""; await session.SaveCoreAsync(folder, token);
                // The recognizer receives the source's cache folder and reports named stages.
                // Those are mapped to user text at a fixed 0.5 fraction.
                var cues = await recognizer.RecognizeAsync(source.Info, source.CacheFolder, stage => Report(session, StudioUserText.Stage(stage), .5, progress, source.Id), token);
                var sentences = Sentences(source, cues, false);
                // Counts sentences of all other sources plus the new ones against MaxSentences.
                // The source's own old sentences are left out because they are about to be
                // replaced.
                if (session.Sources.Where(item => item.Id != source.Id).Sum(item => item.Sentences.Count) + sentences.Count > session.MaxSentences) throw new IOException($"本任务的总句数超过{session.MaxSentences}，请分组处理；已完成的识别缓存保留。");
                // An empty result is not an error: the source is marked as needing captions so the
                // user can import them or skip it.
                source.Sentences = sentences; source.State = sentences.Count > 0 ? "已识别" : "需提供字幕"; source.Error = sentences.Count > 0 ? "识别文字可能有误，分段可能不是完整语法句；请点回看校对，并补选必要的前后文。" : "没有识别到可用句子，可能是静音或音乐，请导入对应字幕或跳过。";
                await session.SaveCoreAsync(folder, token); Report(session, source.State + " · " + source.Name, 1, progress, source.Id);
            }
            catch (OperationCanceledException) { source.State = "未完成"; source.Error = "已暂停，继续时复用已识别部分。"; await session.SaveCoreAsync(folder, CancellationToken.None); throw; }
            catch (Exception exception) { source.State = "未完成"; source.Error = StudioUserText.Reason(exception); await session.SaveCoreAsync(folder, CancellationToken.None); Report(session, "此来源未完成 · " + source.Error, 0, progress, source.Id); }
        }
    }, token);
    /// <summary>
    /// Replaces the source's sentences with ones built from user captions, which are marked
    /// "provided". Zero usable sentences or exceeding the task's sentence cap rejects the import
    /// and leaves existing sentences untouched.
    /// </summary>
    internal static Task ImportSubtitlesAsync(ContentExtractSession session, Guid sourceId, IReadOnlyList<CaptionCue> cues, string folder, CancellationToken token) => Task.Run(async() =>
    {
        await using var lease = Lease(folder); await CheckPersistedAsync(session, folder);
        var source = session.Sources.Single(item => item.Id == sourceId); await CheckSourceAsync(source.Info, source.Sha256, token);
        var sentences = Sentences(source, cues, true); if (sentences.Count == 0 || session.Sources.Where(item => item.Id != sourceId).Sum(item => item.Sentences.Count) + sentences.Count > session.MaxSentences) throw new IOException($"字幕没有可用句子或总句数超过{session.MaxSentences}，请检查对应字幕或分组添加。");
        source.Sentences = sentences; source.State = "已识别"; source.Error = "字幕由用户提供，请回看原视频核对对应时间和文字。"; await session.SaveCoreAsync(folder, token);
    }, token);
    /// <summary>
    /// Only flips the flag. Selection and recommendation ignore sentences of skipped sources, but
    /// existing plans keep their picks.
    /// </summary>
    internal static Task SkipSourceAsync(ContentExtractSession session, Guid sourceId, bool skipped, string folder, CancellationToken token) => Task.Run(async() =>
    {
        await using var lease = Lease(folder); await CheckPersistedAsync(session, folder);
        session.Sources.Single(source => source.Id == sourceId).Skipped = skipped; await session.SaveCoreAsync(folder, token);
    }, token);
    /// <summary>
    /// An unknown id returns silently. A source referenced by any plan pick or recommendation job
    /// cannot be removed, because those records need its identity. Skipping is offered instead.
    /// </summary>
    internal static Task RemoveSourceAsync(ContentExtractSession session, Guid sourceId, string folder, CancellationToken token) => Task.Run(async() =>
    {
        await using var lease = Lease(folder); await CheckPersistedAsync(session, folder);
        var source = session.Sources.SingleOrDefault(item => item.Id == sourceId); if (source == null) return;
        if (session.Plans.Any(plan => plan.Picks.Any(pick => pick.SourceId == sourceId)) || session.Recommendations.Any(job => job.Sources.Any(stamp => stamp.Id == sourceId))) throw new IOException("这份来源已经被方案或分析引用，请使用跳过，或另建任务；已有原句和结果保留。");
        var ids = source.Sentences.Select(sentence => sentence.Id).ToHashSet();
        // Drops the removed sentences from the stored selection so it never lists sentences that
        // no longer exist.
        session.Options.SelectedSentenceIds.RemoveAll(ids.Contains); session.Sources.Remove(source); await session.SaveCoreAsync(folder, token);
    }, token);
    /// <summary>
    /// Text is validated before the lock is taken, so bad input fails without touching the folder.
    /// Only EditedText changes. The sentence Id, which depends on the recognized text, stays the
    /// same. Plans pick up the edit only through ApplySentenceEditsAsync. Single throws if the id
    /// is unknown.
    /// </summary>
    internal static Task SaveSentenceEditAsync(ContentExtractSession session, Guid sentenceId, string text, string folder, CancellationToken token) => Task.Run(async() =>
    {
        if (string.IsNullOrWhiteSpace(text) || text.Length > 160) throw new ArgumentException("校对后的每句话需为1至160字；请保持原意并回看来源。");
        await using var lease = Lease(folder); await CheckPersistedAsync(session, folder);
        session.Sources.SelectMany(source => source.Sentences).Single(item => item.Id == sentenceId).EditedText = text; await session.SaveCoreAsync(folder, token);
    }, token);
    /// <summary>
    /// Resolves ids to sentences, keeping the caller's order, which becomes plan order. The lookup
    /// holds only sentences of non-skipped sources in the "已识别" state, so a sentence from a skipped
    /// or unrecognized source throws. Between 1 and 5000 distinct ids are allowed.
    /// </summary>
    private static List<(ContentExtractSource Source, ContentExtractSentence Sentence)> Selection(ContentExtractSession session, IReadOnlyList<Guid> ids)
    {
        if (ids.Count is < 1 or > 5000 || ids.Distinct().Count() != ids.Count) throw new ArgumentException("请选取1至5000句，每句话只能选一次。");
        var available = session.Sources.Where(source => !source.Skipped && source.State == "已识别").SelectMany(source => source.Sentences.Select(sentence => (Source: source, Sentence: sentence))).ToDictionary(pair => pair.Sentence.Id);
        return ids.Select(id => available.TryGetValue(id, out var pair) ? pair : throw new IOException("选句来自已跳过、未识别或更换的来源，请重新选择；旧方案仍保留。")).ToList();
    }
    /// <summary>
    /// Turns problems into issues instead of exceptions so the interface can show them. More than
    /// 1500 sentences or more than 7200 s in total is a blocking issue. A lookup failure becomes a
    /// single blocking issue with zero counts.
    /// </summary>
    internal static ContentExtractSelection CheckSelection(ContentExtractSession session, IReadOnlyList<Guid> ids)
    {
        try
        {
            var selected = Selection(session, ids); double seconds = selected.Sum(pair => pair.Sentence.Seconds);
            var issues = new List<ContentExtractIssue>();
            if (selected.Count > 1500) issues.Add(new(null, "选句", "每个成片最多1500句，请分成多个方案。", true));
            if (seconds > 7200) issues.Add(new(null, "选句", "选句总时长超过2小时，请分成多个方案。", true));
            return new(selected.Count, seconds, issues);
        }
        catch (Exception exception) when (exception is IOException or ArgumentException) { return new(0, 0, [new(null, "选句", exception.Message, true)]); }
    }
    /// <summary>
    /// Lays sentences end to end on the timeline: each At is the sum of earlier durations.
    /// Sentences of 2.0 s, 3.5 s and 1.2 s get At 0, 2.0 and 5.5. Word lists are copied so later
    /// edits to a sentence do not change the pick.
    /// </summary>
    private static List<ContentExtractPick> Picks(List<(ContentExtractSource Source, ContentExtractSentence Sentence)> selected) { double at = 0; var picks = new List<ContentExtractPick>(); foreach (var (source, sentence) in selected) { picks.Add(new(sentence.Id, source.Id, source.Name, source.Info, source.Sha256, sentence.Start, sentence.End, at, sentence.OriginalText, sentence.EditedText, sentence.Words.ToList(), sentence.TimingSource)); at += sentence.Seconds; } return picks; }
    /// <summary>
    /// Builds and appends a plan but does not save it. Callers save afterwards. Sources are hashed
    /// again, and music is pinned on a clone of the output, so the session's output settings are
    /// left unchanged.
    /// </summary>
    private static async Task<ContentExtractPlan> NewPlanAsync(ContentExtractSession session, string name, IReadOnlyList<Guid> ids, ContentExtractOutput output, string origin, string reason, double target, CancellationToken token)
    {
        // At most 100 plans per task, checked after the selection rules.
        var selection = CheckSelection(session, ids); if (!selection.CanCreate) throw new IOException(string.Join("；", selection.Issues.Select(issue => issue.Reason))); if (session.Plans.Count >= 100) throw new IOException("每任务最多100个方案，请建立新任务；已有方案保留。");
        if (string.IsNullOrWhiteSpace(name) || name.Length > 100 || reason.Length > 2000) throw new ArgumentException("方案名最多100字，理由最多2000字。");
        var selected = Selection(session, ids);
        foreach (var source in selected.Select(pair => pair.Source).DistinctBy(source => source.Id)) await CheckSourceAsync(source.Info, source.Sha256, token);
        output = output.Clone(); await FreezeMusicAsync(output, token);
        var plan = new ContentExtractPlan { Name = name, Origin = origin, Reason = reason, TargetSeconds = target, Picks = Picks(selected), Output = output }; Reset(plan); session.Plans.Add(plan); return plan;
    }
    /// <summary>
    /// Rebuilds Result from the plan's current picks and output, with state "待准备". Rendered video,
    /// draft, output info and output hash are carried over from the old result. ProjectFile is not,
    /// so the update methods set it again themselves after calling this.
    /// </summary>
    private static void Reset(ContentExtractPlan plan)
    { var previous = plan.Result; plan.Result = new() { Id = plan.Id, DirectoryId = plan.Id, Name = plan.Name, State = "待准备", Seconds = plan.Seconds, EffectiveSettings = plan.Output.Settings(), Picks = plan.Picks.Select(pick => new VideoMixPick(pick.Source, pick.Sha256, pick.Start, pick.End, pick.At)).ToList(), Video = previous.Video, Draft = previous.Draft, OutputInfo = previous.OutputInfo, OutputHash = previous.OutputHash }; }
    /// <summary>
    /// Uses the session's current output settings and target length, with a fixed manual origin and
    /// reason.
    /// </summary>
    internal static Task<ContentExtractPlan> CreateManualPlanAsync(ContentExtractSession session, string name, IReadOnlyList<Guid> ids, string folder, CancellationToken token) => Task.Run(async() =>
    {
        await using var lease = Lease(folder); await CheckPersistedAsync(session, folder);
        var plan = await NewPlanAsync(session, name, ids, session.Options.Output, "手动选句", "用户选择并排列原句，请回看确认上下文。", session.Options.TargetSeconds, token); await session.SaveCoreAsync(folder, token); return plan;
    }, token);
    /// <summary>
    /// Rearranges a plan's sentences while keeping manual work. Picks whose sentence, source, hash
    /// and range are unchanged keep their old record, including edited text, with only At moved. If
    /// nothing differs, it returns. If a project already exists, a fresh document is built and each
    /// unchanged clip is carried over from the old document along with its captions.
    /// </summary>
    internal static Task UpdatePlanSelectionAsync(ContentExtractSession session, ContentExtractPlan plan, IReadOnlyList<Guid> ids, string folder, CancellationToken token) => Task.Run(async() =>
    {
        // Lock, membership and stale checks come before any work. The plan-level check also covers
        // the plan's picks and output.
        await using var lease = Lease(folder); RequirePlan(session, plan); await CheckPersistedAsync(session, folder, plan);
        var selection = CheckSelection(session, ids); if (!selection.CanCreate) throw new IOException(string.Join("；", selection.Issues.Select(issue => issue.Reason)));
        var selected = Selection(session, ids);
        foreach (var source in selected.Select(pair => pair.Source).DistinctBy(source => source.Id)) await CheckSourceAsync(source.Info, source.Sha256, token);
        var previous = plan.Picks.ToDictionary(pick => pick.SentenceId);
        var picks = Picks(selected).Select(pick => previous.TryGetValue(pick.SentenceId, out var old) && old.Source == pick.Source && old.Sha256 == pick.Sha256 && old.Start == pick.Start && old.End == pick.End ? old with { At = pick.At } : pick).ToList();
        // Returning early here means a reorder that changes nothing neither bumps the revision nor
        // resets the result.
        if (Hash(picks) == Hash(plan.Picks)) return;
        // The old document must be read before plan.Picks changes, because RenderContext and
        // CheckStructure use the current picks. CheckStructure guarantees the old clips line up
        // one-to-one with previousPicks by index.
        CompositionDocument? original = null; List<ContentExtractPick> previousPicks = [.. plan.Picks];
        if (!string.IsNullOrWhiteSpace(plan.ProjectFile)) { await CheckPlanSourcesAsync(plan, token); var old = RenderContext(plan); original = await VideoMixProduction.ReadResultAsync(old, old.Jobs[0], token); CheckStructure(plan, original); }
        plan.Picks = picks; plan.Revision++; Reset(plan);
        if (original != null)
        {
            var document = await BuildDocumentAsync(plan, folder, token); var previousClips = original.Project.Tracks.Where(track => !track.AudioOnly).SelectMany(track => track.Clips).OrderBy(clip => clip.At).ToArray();
            // Maps each old sentence id to its clip by position. That is valid only because
            // CheckStructure confirmed the clip order matches the old picks.
            var previousByPick = previousPicks.Select((pick, index) => KeyValuePair.Create(pick.SentenceId, previousClips[index])).ToDictionary();
            var track = document.Project.Tracks.First(item => !item.AudioOnly); var cues = document.Project.Captions.Cues; var migrated = new List<CaptionCue>();
            // New clips are fitted to the old document's canvas aspect, measured against the first
            // pick's display aspect.
            double ratio = CanvasRatios.Aspect(original.AspectRatio, plan.Picks[0].Source.DisplayAspect);
            for (int index = 0; index < picks.Count; index++)
            {
                var pick = picks[index]; var clip = track.Clips[index];
                if (previousByPick.TryGetValue(pick.SentenceId, out var old) && old.Source == pick.Source.Path && old.Info == pick.Source && old.Start == pick.Start && old.End == pick.End)
                {
                    // 已校对的原画面、音量、时间和字幕整体移入新位置。
                    track.Clips[index] = old with { At = pick.At };
                    // Captions of a carried-over clip are cloned from the old document. Their
                    // ClipId still matches because the old clip and its Id are reused.
                    migrated.AddRange(original.Project.Captions.Cues.Where(cue => cue.ClipId == old.Id).Select(cue => cue.Clone()));
                }
                else
                {
                    // 只有明确换掉的句子才按当前版式设置初始定位（原画面可能已被手动微调过）
                    track.Clips[index] = clip with { Frame = CanvasFit.Apply(clip.Frame ?? new(1, false, 0, 0, 0, 0, 0), clip.Info.DisplayAspect, ratio, plan.Output.Fill) };
                    migrated.AddRange(cues.Where(cue => cue.ClipId == clip.Id));
                }
            }
            // The main track volume and caption style come from the old document. Only the cue
            // list is replaced, and caption events whose cue no longer exists are dropped so none
            // point at missing cues.
            track.Volume = original.Project.Tracks.First(item => !item.AudioOnly).Volume;
            document.Project.Captions = original.Project.Captions.Clone(); document.Project.Captions.Cues = migrated;
            var cueIds = migrated.Select(cue => cue.Id).ToHashSet(); document.Project.Captions.Events.RemoveAll(item => !cueIds.Contains(item.CueId));
            document.AspectRatio = original.AspectRatio; document.ExportOptions = original.ExportOptions?.Clone();
            // Audio-only tracks are matched to the old document by role, and their volumes are
            // restored. A role absent from the old document keeps its default.
            foreach (var audioTrack in document.Project.Tracks.Where(x => x.AudioOnly)) { var previousTrack = original.Project.Tracks.FirstOrDefault(item => item.AudioOnly && item.AudioRole == audioTrack.AudioRole); if (previousTrack != null) audioTrack.Volume = previousTrack.Volume; }
            document.Validate(); CheckStructure(plan, document);
            // The file name carries the new revision, so the previous project file is not
            // overwritten.
            var file = Path.Combine(PlanFolder(folder, plan), "工程_" + plan.Revision + ".vwbproject"); Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            await JsonStore.SaveAsync(file, document, token); plan.Result.ProjectFile = file; plan.Result.State = "待检查";
        }
        await session.SaveCoreAsync(folder, token);
    }, token);
    /// <summary>
    /// Copies each pick's sentence EditedText into the plan. A sentence whose range or recognized
    /// text no longer matches the pick throws, because the edited text would no longer belong to
    /// that clip. If the plan has a project, the existing document is edited in place instead of
    /// being rebuilt.
    /// </summary>
    internal static Task ApplySentenceEditsAsync(ContentExtractSession session, ContentExtractPlan plan, string folder, CancellationToken token) => Task.Run(async() =>
    {
        await using var lease = Lease(folder); RequirePlan(session, plan); await CheckPersistedAsync(session, folder, plan);
        var sentences = session.Sources.SelectMany(source => source.Sentences).ToDictionary(sentence => sentence.Id);
        var picks = plan.Picks.Select(pick => { if (!sentences.TryGetValue(pick.SentenceId, out var sentence) || sentence.Start != pick.Start || sentence.End != pick.End || sentence.OriginalText != pick.OriginalText) throw new IOException("原句范围已经变化，不能直接应用文字，请重新选句。"); return pick with { Text = sentence.EditedText }; }).ToList();
        if (Hash(picks) == Hash(plan.Picks)) return;
        CompositionDocument? original = null;
        if (!string.IsNullOrWhiteSpace(plan.ProjectFile)) { await CheckPlanSourcesAsync(plan, token); var old = RenderContext(plan); original = await VideoMixProduction.ReadResultAsync(old, old.Jobs[0], token); CheckStructure(plan, original); }
        // previous keeps the old pick list so the loop below can tell which texts changed.
        var previous = plan.Picks; plan.Picks = picks; plan.Revision++; Reset(plan);
        if (original != null)
        {
            var clips = original.Project.Tracks.Where(track => !track.AudioOnly).SelectMany(track => track.Clips).OrderBy(clip => clip.At).ToArray();
            // Only clips whose text changed are touched. Each of their cues gets the new text,
            // loses word timings and becomes "estimated", since the old timings no longer match
            // the words. Index alignment of clips and picks was confirmed by CheckStructure.
            for (int index = 0; index < picks.Count; index++) if (previous[index].Text != picks[index].Text) foreach (var cue in original.Project.Captions.Cues.Where(cue => cue.ClipId == clips[index].Id)) { cue.Text = picks[index].Text; cue.Words = []; cue.TimingSource = "estimated"; }
            original.Validate(); var file = Path.Combine(PlanFolder(folder, plan), "工程_" + plan.Revision + ".vwbproject"); Directory.CreateDirectory(Path.GetDirectoryName(file)!); await JsonStore.SaveAsync(file, original, token); plan.Result.ProjectFile = file; plan.Result.State = "待检查";
        }
        await session.SaveCoreAsync(folder, token);
    }, token);
    /// <summary>
    /// Names with control characters are rejected. The length check uses the untrimmed text, and
    /// the trimmed name is what gets stored.
    /// </summary>
    internal static Task RenamePlanAsync(ContentExtractSession session, ContentExtractPlan plan, string name, string folder, CancellationToken token) => Task.Run(async() =>
    {
        if (string.IsNullOrWhiteSpace(name) || name.Length > 100 || name.Any(char.IsControl)) throw new ArgumentException("方案名称需为1至100字。");
        await using var lease = Lease(folder); RequirePlan(session, plan); await CheckPersistedAsync(session, folder, plan); plan.Name = name.Trim(); await session.SaveCoreAsync(folder, token);
    }, token);
    /// <summary>
    /// Removes a plan but keeps the recommendation job that produced it. The job's slot becomes
    /// Guid.Empty and the job is marked for refilling. RecommendAsync refills empty slots from the
    /// saved analysis without sending it again.
    /// </summary>
    internal static Task DeletePlanAsync(ContentExtractSession session, ContentExtractPlan plan, string folder, CancellationToken token) => Task.Run(async() =>
    {
        await using var lease = Lease(folder); RequirePlan(session, plan); await CheckPersistedAsync(session, folder, plan); session.Plans.Remove(plan);
        foreach (var job in session.Recommendations) for (int index = 0; index < job.PlanIds.Count; index++) if (job.PlanIds[index] == plan.Id) { job.PlanIds[index] = Guid.Empty; job.State = "方案待补充"; job.Error = "方案已从列表移除，已成功分析保留。再次主动推荐相同内容时可复用分析补回方案，不会重新提交分析。"; }
        await session.SaveCoreAsync(folder, token);
    }, token);
    /// <summary>
    /// The comparison is made after music is pinned, so a changed music file is caught even when
    /// the settings look the same. Only a real change bumps the revision and resets the result.
    /// </summary>
    internal static Task ApplyOutputAsync(ContentExtractSession session, ContentExtractPlan plan, ContentExtractOutput output, string folder, CancellationToken token) => Task.Run(async() =>
    {
        await using var lease = Lease(folder); RequirePlan(session, plan); await CheckPersistedAsync(session, folder, plan);
        output = output.Clone(); await FreezeMusicAsync(output, token);
        if (Hash(output) != Hash(plan.Output)) { plan.Output = output; plan.Revision++; Reset(plan); await session.SaveCoreAsync(folder, token); }
    }, token);
    /// <summary>
    /// Guards what is sent to the analysis service. It checks the stage name, a model whose catalog
    /// purpose is analysis, a target of 1–7200 s, 1–5 plans, limits on candidates and groups, and
    /// their text and time ranges. A combining stage must have groups and no candidates, and the
    /// other stages the reverse. Total characters, contexts included, must stay within 24000.
    /// </summary>
    internal static void ValidateRequest(ContentExtractRequest request)
    {
        if (request == null || request.Stage is not ("推荐" or "筛选" or "组合") || TornerexCatalog.Resolve(request.Model)?.Purpose != "analysis" || !double.IsFinite(request.TargetSeconds) || request.TargetSeconds < 1 || request.TargetSeconds > 7200 || request.Count is < 1 or > 5 || request.RequirementMode is not ("通用" or "自定义") || request.Requirements == null || request.Requirements.Length > 2000 || request.Candidates == null || request.Candidates.Count > 150 || request.Groups == null || request.Groups.Count > 195 || request.Candidates.Select(candidate => candidate.Id).Distinct().Count() != request.Candidates.Count || request.Candidates.Any(candidate => candidate.Id == Guid.Empty || candidate.SourceId == Guid.Empty || string.IsNullOrWhiteSpace(candidate.Text) || candidate.Text.Length > 160 || candidate.ContextBefore == null || candidate.ContextAfter == null || candidate.ContextBefore.Length > 160 || candidate.ContextAfter.Length > 160 || candidate.SourceName.Length > 100 || !double.IsFinite(candidate.Start) || !double.IsFinite(candidate.End) || candidate.Start < 0 || candidate.End - candidate.Start < 0.03233333333333333) || request.Groups.Sum(group => group.SentenceIds.Count) > 25000 || request.Groups.Any(group => group.Id == Guid.Empty || string.IsNullOrWhiteSpace(group.Summary) || group.Summary.Length > 400 || !double.IsFinite(group.Seconds) || group.Seconds <= 0 || group.SentenceIds.Count is < 1 or > 1500 || group.SentenceIds.Distinct().Count() != group.SentenceIds.Count) || request.Stage == "组合" && (request.Candidates.Count != 0 || request.Groups.Count == 0) || request.Stage != "组合" && (request.Candidates.Count == 0 || request.Groups.Count != 0)) throw new ArgumentException("推荐资料超出范围，请分组选择句子；本次尚未提交分析。");
        if (RequestCharacters(request) > 24000) throw new ArgumentException("本段文字和相邻内容超过推荐范围，请分组选择；本次尚未提交分析。");
    }
    /// <summary>
    /// Counts each candidate's text plus its before and after context as the planner's Context
    /// helper renders them for this request.
    /// </summary>
    private static int RequestCharacters(ContentExtractRequest request) => request.Candidates.Sum(candidate => candidate.Text.Length + TornerexContentExtractPlanner.Context(request, candidate, candidate.ContextBefore).Length + TornerexContentExtractPlanner.Context(request, candidate, candidate.ContextAfter).Length);
    /// <summary>
    /// Greedily packs candidates, ordered by source and start, so that neighboring sentences stay
    /// together. The current chunk closes when adding the next one would exceed 150 candidates or
    /// 24000 characters, and that candidate starts a new chunk. For example, 320 short sentences
    /// give chunks of 150, 150 and 20. The 39-chunk limit times at most 5 plans per chunk is 195,
    /// which matches the group limit of the combining request.
    /// </summary>
    private static List<List<ContentExtractCandidate>> ChunkCandidates(List<ContentExtractCandidate> candidates, ContentExtractOptions options)
    {
        var chunks = new List<List<ContentExtractCandidate>>(); var current = new List<ContentExtractCandidate>();
        foreach (var candidate in candidates.OrderBy(candidate => candidate.SourceId).ThenBy(candidate => candidate.Start))
        {
            var trial = current.Append(candidate).ToList();
            var request = new ContentExtractRequest("筛选", options.Model, options.TargetSeconds, options.RecommendationCount, options.RequirementMode, options.Requirements, trial, []);
            if (current.Count > 0 && (trial.Count > 150 || RequestCharacters(request) > 24000)) { chunks.Add(current); current = []; }
            current.Add(candidate);
        }
        if (current.Count > 0) chunks.Add(current);
        if (chunks.Count > 39) throw new ArgumentException("选择的句子较多或前后文较分散，请分组推荐；本次尚未提交分析。");
        return chunks;
    }
    /// <summary>
    /// Context is the edited text of the neighboring sentences within the same source. The first
    /// and last sentences get an empty string.
    /// </summary>
    private static List<ContentExtractCandidate> Candidates(ContentExtractSession session, IReadOnlyList<Guid> ids) => Selection(session, ids).Select(pair => { int index = pair.Source.Sentences.IndexOf(pair.Sentence); return new ContentExtractCandidate(pair.Sentence.Id, pair.Source.Id, pair.Source.Name, pair.Sentence.Start, pair.Sentence.End, pair.Sentence.EditedText, index > 0 ? pair.Source.Sentences[index - 1].EditedText : "", index + 1 < pair.Source.Sentences.Count ? pair.Source.Sentences[index + 1].EditedText : ""); }).ToList();
    /// <summary>
    /// Identifies a recommendation by its inputs. Requirements count only in custom mode, so
    /// editing the text in general mode reuses the job. Output settings and the selection list are
    /// not part of it.
    /// </summary>
    private static string RecommendationFingerprint(ContentExtractOptions options, IReadOnlyList<ContentExtractCandidate> candidates, IReadOnlyList<ContentExtractSourceStamp> sources) => Hash(new { candidates, sources, options.TargetSeconds, options.RecommendationCount, options.RequirementMode, Requirements = options.RequirementMode == "自定义" ? options.Requirements : "", options.Model });
    private static string Reason(Exception exception)
    {
        // Applies only to HttpRequestException or IOException whose message contains a
        // model-missing marker. Everything else uses the general user message.
        if (exception is HttpRequestException or IOException && (exception.Message.Contains("model_not_found", StringComparison.OrdinalIgnoreCase) || exception.Message.Contains("Model not exist", StringComparison.OrdinalIgnoreCase))) return "所选文字服务目前不可用，请在推荐设置选择可用的文字分析服务；已完成的分析保留，需要重新提交的部分请先核对提交。";
        return StudioUserText.Reason(exception);
    }
    /// <summary>
    /// Checks a service answer against the request. The plan count must equal the request's count.
    /// A combining plan may use only known, distinct group ids, which are expanded into their
    /// sentences, so groups [a,b] and [b,c] give [a,b,c]. Other plans may use only distinct ids
    /// from the request's candidates. Each plan is capped at 1500 sentences and 7200 s, measured on
    /// the job's candidates. The returned plans carry no group ids.
    /// </summary>
    private static ContentExtractRecommendation ValidateAnswer(ContentExtractRequest request, ContentExtractRecommendation? answer, IReadOnlyList<ContentExtractCandidate> all)
    {
        if (answer?.Plans == null || answer.Plans.Count != request.Count) throw new IOException("推荐方案数量与要求不一致，请核对分析结果；不会自动重复提交。");
        var candidateIds = request.Candidates.Select(candidate => candidate.Id).ToHashSet(); var groups = request.Groups.ToDictionary(group => group.Id); var available = all.ToDictionary(candidate => candidate.Id); var result = new List<ContentExtractSuggestedPlan>();
        foreach (var plan in answer.Plans)
        {
            if (plan == null || string.IsNullOrWhiteSpace(plan.Name) || plan.Name.Length > 100 || string.IsNullOrWhiteSpace(plan.Reason) || plan.Reason.Length > 2000 || plan.SentenceIds == null || plan.GroupIds?.Count > 195) throw new IOException("推荐没有返回完整标题、理由或选句，请先核对分析结果。");
            List<Guid> ids;
            if (request.Stage == "组合")
            {
                if (plan.SentenceIds.Count > 0 || plan.GroupIds == null || plan.GroupIds.Count == 0 || plan.GroupIds.Distinct().Count() != plan.GroupIds.Count || plan.GroupIds.Any(id => !groups.ContainsKey(id))) throw new IOException("组合推荐引用了未提供的内容，请先核对分析结果。");
                ids = plan.GroupIds.SelectMany(id => groups[id].SentenceIds).Distinct().ToList();
            }
            else
            {
                if (plan.GroupIds?.Count > 0 || plan.SentenceIds.Count == 0 || plan.SentenceIds.Distinct().Count() != plan.SentenceIds.Count || plan.SentenceIds.Any(id => !candidateIds.Contains(id))) throw new IOException("推荐引用了未提供或重复的句子，请先核对分析结果。");
                ids = [.. plan.SentenceIds];
            }
            if (ids.Count > 1500 || ids.Any(id => !available.ContainsKey(id)) || ids.Sum(id => available[id].End - available[id].Start) > 7200) throw new IOException("推荐结果超过1500句或2小时，请分组选择；不会截掉声音和后文。");
            result.Add(new(plan.Name, plan.Reason, ids, null));
        }
        return new(result);
    }
    /// <summary>
    /// Hashes the source files again, then rebuilds candidates from the current session and
    /// compares them with the stored ones. Editing a sentence or one of its neighbors, or skipping
    /// its source, changes the candidates and stops reuse of the job.
    /// </summary>
    private static async Task CheckRecommendationSourcesAsync(ContentExtractSession session, ContentExtractRecommendationJob job, CancellationToken token)
    {
        foreach (var source in job.Sources) await CheckSourceAsync(source.Info, source.Sha256, token);
        if (Hash(Candidates(session, job.Candidates.Select(candidate => candidate.Id).ToArray())) != Hash(job.Candidates)) throw new IOException("推荐所依据的句子已经校对或更换，请建立新推荐；已经完成的分析和方案保留。");
    }
    /// <summary>
    /// Runs or resumes a staged analysis. The job is found by fingerprint or created and saved
    /// before any request goes out. Its stages run in order. Several screening stages are followed
    /// by one combining stage over their results. The final answer is turned into plans in the
    /// job's empty slots.
    /// </summary>
    internal static Task<ContentExtractRecommendationJob> RecommendAsync(ContentExtractSession session, string folder, Action<ContentExtractProgress> progress, CancellationToken token, IContentExtractPlanner? planner = null) => Task.Run(async() =>
    {
        await using var lease = Lease(folder);
        session.Options.Validate(); await CheckPersistedAsync(session, folder);
        // With no stored selection, every sentence of non-skipped recognized sources is used.
        var ids = session.Options.SelectedSentenceIds.Count > 0 ? session.Options.SelectedSentenceIds.ToArray() : session.Sources.Where(source => !source.Skipped && source.State == "已识别").SelectMany(source => source.Sentences).Select(sentence => sentence.Id).ToArray();
        var candidates = Candidates(session, ids); var sources = Selection(session, ids).Select(pair => pair.Source).DistinctBy(source => source.Id).Select(source => new ContentExtractSourceStamp(source.Id, source.Info, source.Sha256)).ToList();
        foreach (var source in sources) await CheckSourceAsync(source.Info, source.Sha256, token);
        string fingerprint = RecommendationFingerprint(session.Options, candidates, sources);
        var job = session.Recommendations.SingleOrDefault(item => item.Fingerprint == fingerprint);
        if (job == null)
        {
            // A new job needs room for its plans, so existing plans plus the requested count must
            // stay within 100.
            if (session.Recommendations.Count >= 100 || session.Plans.Count + session.Options.RecommendationCount > 100) throw new IOException("本任务的历史推荐或方案已达100份，请建立新任务；本次尚未提交分析。");
            // The job keeps its own copy of the options, without the selection list and with music
            // pinned, so later changes to the session do not alter a saved job.
            var options = session.Options.Clone(); options.SelectedSentenceIds = []; await FreezeMusicAsync(options.Output, token);
            job = new ContentExtractRecommendationJob { Options = options, Fingerprint = fingerprint, Candidates = candidates, Sources = sources };
            var chunks = ChunkCandidates(candidates, options); double totalSeconds = candidates.Sum(candidate => candidate.End - candidate.Start);
            // A single chunk asks directly for the full target. With several chunks each stage
            // screens for a share in proportion to its duration, with at least 1 s. For a 60 s
            // target over 600 s of candidates, a 150 s chunk asks for 15 s.
            foreach (var chunk in chunks) job.Stages.Add(new ContentExtractStage { Request = new ContentExtractRequest(chunks.Count == 1 ? "推荐" : "筛选", options.Model, chunks.Count == 1 ? options.TargetSeconds : Math.Max(1, options.TargetSeconds * chunk.Sum(candidate => candidate.End - candidate.Start) / totalSeconds), options.RecommendationCount, options.RequirementMode, options.Requirements, chunk, []) });
            session.Recommendations.Add(job); await session.SaveCoreAsync(folder, token);
        }
        await CheckRecommendationSourcesAsync(session, job, token);
        // A finished job with every slot filled is returned without any new call.
        if (job.State == "已完成" && job.PlanIds.Count == job.Options.RecommendationCount && job.PlanIds.All(id => id != Guid.Empty)) { Report(session, "复用已保存推荐，请逐句回看方案", 1, progress); return job; }
        // The in-memory stages must match the saved ones. Otherwise a stale copy could send a
        // stage that another run already sent.
        if (Hash((await ContentExtractSession.LoadAsync(folder)).Recommendations.Single(item => item.Id == job.Id).Stages) != Hash(job.Stages)) throw new IOException("分析提交记录已经变化，请恢复任务后继续，避免重复提交。");
        // Any stage in an unconfirmed state blocks the whole job until the user confirms it with
        // ResumeUnconfirmedAsync.
        if (job.Stages.Any(stage => stage.State is "提交中" or "待核对提交" or "需核对结果")) { job.State = "待核对提交"; job.Error = "部分分析尚未确认，请先核对提交；已完成的分析保留。"; await session.SaveCoreAsync(folder, token); return job; }
        // The submission count and time are saved before the network call, so a crash leaves a
        // visible "提交中" stage. started is set only after that save and the progress report. A
        // failure before it rolls the counter and time back and marks the stage "待处理". After it,
        // the stage becomes "待核对提交" with no answer, or "需核对结果" if an answer was stored but failed
        // checks.
        async Task<bool> Execute(ContentExtractStage stage, int index)
        {
            if (stage.State == "已完成") return true;
            ValidateRequest(stage.Request); if (stage.Submissions >= 100) throw new IOException("这部分分析的重试次数过多，请核对服务记录或建立新任务。");
            planner ??= new TornerexContentExtractPlanner(null); token.ThrowIfCancellationRequested(); stage.State = "提交中"; stage.Error = ""; stage.Submissions++; DateTimeOffset? previousTime = stage.SubmittedAt; stage.SubmittedAt = DateTimeOffset.UtcNow; bool started = false;
            try
            {
                await session.SaveCoreAsync(folder, token); token.ThrowIfCancellationRequested();
                Report(session, stage.Request.Stage == "组合" ? "整理推荐方案" : $"分析内容 · 第{index + 1}段", index / (double)Math.Max(1, job.Stages.Count), progress); started = true;
                // The planner receives a copy, so it cannot change the stored request.
                var answer = await planner.RecommendAsync(ContentExtractSession.Copy(stage.Request), token);
                // The raw answer is stored before validation, so an answer that fails the checks
                // stays for the user to inspect. Screening stages then replace it with the
                // normalized result, while the combining stage keeps the raw answer and is
                // expanded later.
                if (answer == null || JsonSerializer.Serialize(answer, JsonStore.Options).Length > 500000) throw new IOException("分析返回内容为空或超过范围，请核对提交结果。"); stage.Result = answer;
                var checkedResult = ValidateAnswer(stage.Request, answer, job.Candidates); if (stage.Request.Stage != "组合") stage.Result = checkedResult; stage.State = "已完成";
                // Saved with no token so a cancel arriving now cannot lose a completed, possibly
                // billed, answer.
                await session.SaveCoreAsync(folder, CancellationToken.None); return true;
            }
            catch (BudgetNotSubmittedException exception) { stage.State = "待处理"; stage.Submissions--; stage.SubmittedAt = previousTime; stage.Error = Reason(exception); await session.SaveCoreAsync(folder, CancellationToken.None); throw; }
            catch (OperationCanceledException) { stage.State = started ? stage.Result == null ? "待核对提交" : "需核对结果" : "待处理"; if (!started) { stage.Submissions--; stage.SubmittedAt = previousTime; } stage.Error = started ? "分析提交后已暂停，请核对结果后再决定是否重试。" : "已暂停，尚未提交分析。"; job.State = stage.State; await session.SaveCoreAsync(folder, CancellationToken.None); throw; }
            catch (Exception exception) { stage.State = started ? stage.Result == null ? "待核对提交" : "需核对结果" : "待处理"; if (!started) { stage.Submissions--; stage.SubmittedAt = previousTime; } stage.Error = Reason(exception); job.State = stage.State; job.Error = stage.Error; await session.SaveCoreAsync(folder, CancellationToken.None); Report(session, "此部分需要核对 · " + stage.Error, 0, progress); return false; }
        }
        // Stops at the first stage that fails, leaving later stages untouched.
        for (int index = 0; index < job.Stages.Count; index++) if (!await Execute(job.Stages[index], index)) return job;
        // Added only while no combining stage exists, so a retry after a failed combining stage
        // does not add a second one.
        if (job.Stages.Count > 1 && job.Stages.All(stage => stage.Request.Stage != "组合"))
        {
            // Each screening plan becomes a group. Its id is derived from the stage id and the
            // plan's index, so it is the same on every run. Its summary is "name：reason" cut to
            // 150 characters, and its seconds are the summed spans of its sentences.
            var groups = job.Stages.SelectMany(stage => stage.Result!.Plans.Select((plan, index) => { var summary = plan.Name + "：" + plan.Reason; return new ContentExtractCandidateGroup(Guid.ParseExact(DubbingProject.Hash(stage.Id + "." + index)[..32], "N"), summary[..Math.Min(150, summary.Length)], plan.SentenceIds.Sum(id => job.Candidates.Single(candidate => candidate.Id == id).End - job.Candidates.Single(candidate => candidate.Id == id).Start), [.. plan.SentenceIds]); })).ToList();
            var group = new ContentExtractRequest("组合", job.Options.Model, job.Options.TargetSeconds, job.Options.RecommendationCount, job.Options.RequirementMode, job.Options.Requirements, [], groups); ValidateRequest(group);
            // The payload is built and thrown away, so any error it raises happens before the
            // stage is recorded and saved.
            TornerexContentExtractPlanner.Payload(group, out _, out _); job.Stages.Add(new() { Request = group }); await session.SaveCoreAsync(folder, token);
            if (!await Execute(job.Stages[^1], job.Stages.Count - 1)) return job;
        }
        // The last stage's answer is validated again. For a combining stage this is where group
        // ids become sentence ids.
        var final = ValidateAnswer(job.Stages[^1].Request, job.Stages[^1].Result, job.Candidates);
        // Only missing or emptied slots are filled, and each new plan is saved at once. A failure
        // part way keeps the plans already made, and the job stays unfinished. Plans use the
        // session's current output settings.
        for (int index = 0; index < final.Plans.Count; index++) if (job.PlanIds.Count <= index || job.PlanIds[index] == Guid.Empty) { var plan = final.Plans[index]; var saved = await NewPlanAsync(session, plan.Name, plan.SentenceIds, session.Options.Output, "语义推荐", plan.Reason, job.Options.TargetSeconds, token); if (job.PlanIds.Count > index) job.PlanIds[index] = saved.Id; else job.PlanIds.Add(saved.Id); await session.SaveCoreAsync(folder, token); }
        job.State = "已完成"; job.Error = ""; await session.SaveCoreAsync(folder, token); Report(session, "推荐已保存，请回看原句并调整方案", 1, progress); return job;
    }, token);
    /// <summary>
    /// Used after the user confirms that an unconfirmed stage should be sent again. The stored
    /// answer is cleared and the stage goes back to "待处理", so the next RecommendAsync sends it
    /// again. Stages in any other state are refused.
    /// </summary>
    internal static Task ResumeUnconfirmedAsync(ContentExtractSession session, Guid recommendationId, Guid stageId, string folder, CancellationToken token) => Task.Run(async() =>
    {
        await using var lease = Lease(folder); await CheckPersistedAsync(session, folder);
        var job = session.Recommendations.Single(item => item.Id == recommendationId); await CheckRecommendationSourcesAsync(session, job, token);
        var stage = job.Stages.Single(item => item.Id == stageId);
        if (Hash((await ContentExtractSession.LoadAsync(folder)).Recommendations.Single(item => item.Id == job.Id).Stages) != Hash(job.Stages)) throw new IOException("分析提交记录已变化，请重新打开任务。");
        if (stage.State is not "提交中" and not "待核对提交" and not "需核对结果") throw new IOException("这部分分析不需要重新提交，已成功结果会保留。");
        stage.State = "待处理"; stage.Result = null; stage.Error = "用户已核对并允许重新分析，再次提交可能计费。"; job.State = "待处理"; job.Error = "";
        await session.SaveCoreAsync(folder, token);
    }, token);
    /// <summary>
    /// Wraps a plan as a one-directory video-mix session: seed 0, the plan's distinct sources and
    /// identities, and its output settings. The job is a copy of plan.Result, so callers that need
    /// the updated state copy context.Jobs[0] back into the plan. Batch and PreparedFingerprint
    /// both take the options fingerprint, and the job gets the same Batch.
    /// </summary>
    private static VideoMixSession RenderContext(ContentExtractPlan plan)
    {
        var settings = plan.Output.Settings(); var result = ContentExtractSession.Copy(plan.Result);
        var context = new VideoMixSession { Options = new() { Directories = [new() { Id = plan.Id, Seed = 0, Name = "内容提炼", Sources = plan.Picks.Select(pick => pick.Source).DistinctBy(source => source.Path, StringComparer.OrdinalIgnoreCase).ToList(), Settings = settings }] }, Jobs = [result], Identities = plan.Picks.Select(pick => new VideoMixIdentity(pick.Source, pick.Sha256)).DistinctBy(identity => identity.Info.Path, StringComparer.OrdinalIgnoreCase).ToList() };
        context.Batch = context.PreparedFingerprint = context.Options.Fingerprint(); result.Batch = context.Batch;
        return context;
    }
    /// <summary>
    /// Caption text and style may change, but the picture structure may not. Clips on non-audio
    /// tracks, ordered by At, must match the picks one-to-one in source info, path, start, end and
    /// position within 1e-6 s. The project duration must be within 2 ms of the plan length.
    /// </summary>
    private static void CheckStructure(ContentExtractPlan plan, CompositionDocument document)
    {
        document.Validate(); var clips = document.Project.Tracks.Where(track => !track.AudioOnly).SelectMany(track => track.Clips).OrderBy(clip => clip.At).ToArray();
        if (clips.Length != plan.Picks.Count || Math.Abs(document.Project.Duration - plan.Seconds) > .002) throw new IOException("工程没有完整保留选句，请从方案页调整句子并重新准备；不能直接截去原句。");
        for (int index = 0; index < clips.Length; index++) { var clip = clips[index]; var pick = plan.Picks[index]; if (clip.Info != pick.Source || clip.Source != pick.Source.Path || Math.Abs(clip.Start - pick.Start) > 1e-6 || Math.Abs(clip.End - pick.End) > 1e-6 || Math.Abs(clip.At - pick.At) > 1e-6) throw new IOException("工程画面来源、句子边界或次序已经变化，请在方案页修改选句；检查页可校对字幕和样式。"); }
    }
    /// <summary>
    /// Between 1 and 100 distinct ids are allowed. Any id not in the session throws, so a run never
    /// silently drops a plan.
    /// </summary>
    private static List<ContentExtractPlan> SelectedPlans(ContentExtractSession session, IEnumerable<Guid> ids)
    {
        var values = ids.Distinct().ToArray(); if (values.Length is < 1 or > 100) throw new ArgumentException("请选择1至100个方案。");
        return values.Select(id => session.Plans.SingleOrDefault(plan => plan.Id == id) ?? throw new IOException("方案已变化，请重新打开任务。")).ToList();
    }
    /// <summary>
    /// Builds the base document from the plan's result, then adds one caption per pick, matched to
    /// clips by index. Cue ids come from the plan id, revision and sentence id, so each revision
    /// gets fresh ids. Cue start and end are the sentence's range in the source video. Captions are
    /// visible only if the output enables subtitles and the caption style is visible.
    /// </summary>
    private static async Task<CompositionDocument> BuildDocumentAsync(ContentExtractPlan plan, string folder, CancellationToken token)
    {
        var document = await VideoMixProduction.BuildAsync(plan.Result, PlanFolder(folder, plan), token);
        document.Project.Tracks.First(track => !track.AudioOnly).Name = "原句画面与原声";
        var clips = document.Project.Tracks.First(track => !track.AudioOnly).Clips; var cues = new List<CaptionCue>();
        for (int index = 0; index < plan.Picks.Count; index++)
        {
            // Word timings belong to the recognized text, so they are dropped once the pick's text
            // has been edited.
            var pick = plan.Picks[index]; var words = pick.Text == pick.OriginalText ? pick.Words.ToList() : [];
            // Without words the timing is "provided" for user captions and "estimated" otherwise.
            // An edited sentence from user captions stays "provided".
            cues.Add(new CaptionCue { Id = Guid.ParseExact(DubbingProject.Hash(plan.Id + "." + plan.Revision + "." + pick.SentenceId)[..32], "N"), ClipId = clips[index].Id, Start = pick.Start, End = pick.End, Text = pick.Text, Words = words, TimingSource = words.Count > 0 ? pick.TimingSource : pick.TimingSource == "provided" ? "provided" : "estimated" });
        }
        document.Project.Captions = plan.Output.Captions.Clone(); document.Project.Captions.Visible = plan.Output.Subtitles && plan.Output.Captions.Visible; document.Project.Captions.Cues = cues;
        document.Validate(); CheckStructure(plan, document); return document;
    }
    /// <summary>
    /// Creates project files for the chosen plans. A plan that already has a project is checked and
    /// reused, and moved to "待检查" if it was unfinished, paused or waiting. Otherwise a document is
    /// built and saved under the current revision. Each plan's failure is recorded and the loop
    /// continues. A cancel marks the current plan paused unless it is finished, saves, and stops.
    /// </summary>
    internal static Task PrepareAsync(ContentExtractSession session, IEnumerable<Guid> planIds, string folder, Action<ContentExtractProgress> progress, CancellationToken token) => Task.Run(async() =>
    {
        await using var lease = Lease(folder); await CheckPersistedAsync(session, folder);
        foreach (var plan in SelectedPlans(session, planIds))
        {
            token.ThrowIfCancellationRequested();
            try
            {
                await CheckPersistedAsync(session, folder, plan); await CheckPlanSourcesAsync(plan, token);
                if (!string.IsNullOrWhiteSpace(plan.ProjectFile)) { var old = RenderContext(plan); var existing = await VideoMixProduction.ReadResultAsync(old, old.Jobs[0], token); CheckStructure(plan, existing); if (plan.State is "未完成" or "已暂停" or "待准备") { plan.Result.State = "待检查"; plan.Result.Error = ""; await session.SaveCoreAsync(folder, token); } Report(session, "复用已保存工程 · " + plan.Name, 1, progress, plan: plan.Id); continue; }
                var document = await BuildDocumentAsync(plan, folder, token);
                var file = Path.Combine(PlanFolder(folder, plan), "工程_" + plan.Revision + ".vwbproject"); Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                await JsonStore.SaveAsync(file, document, token); plan.Result.ProjectFile = file; plan.Result.State = "待检查"; plan.Result.Error = "";
                await session.SaveCoreAsync(folder, token); Report(session, "工程已准备，请预览检查 · " + plan.Name, 1, progress, plan: plan.Id);
            }
            catch (OperationCanceledException) { if (plan.State != "已完成") plan.Result.State = "已暂停"; await session.SaveCoreAsync(folder, CancellationToken.None); throw; }
            catch (Exception exception) { plan.Result.State = "未完成"; plan.Result.Error = Reason(exception); await session.SaveCoreAsync(folder, CancellationToken.None); Report(session, "此方案未完成 · " + plan.Error, 0, progress, plan: plan.Id); }
        }
    }, token);
    /// <summary>
    /// Read-only, so it takes no folder lock and skips the saved-session comparison. It still needs
    /// plan membership, source hashes and the structure check.
    /// </summary>
    internal static Task<CompositionDocument> ReadResultAsync(ContentExtractSession session, ContentExtractPlan plan, CancellationToken token = default) => Task.Run(async() =>
    {
        RequirePlan(session, plan);
        await CheckPlanSourcesAsync(plan, token); var context = RenderContext(plan); var result = await VideoMixProduction.ReadResultAsync(context, context.Jobs[0], token); CheckStructure(plan, result); return result;
    }, token);
    /// <summary>
    /// The shared verified set lets sources used by several plans be hashed once per run.
    /// previewSide is passed straight to the renderer.
    /// </summary>
    internal static Task RunAsync(ContentExtractSession session, IEnumerable<Guid> planIds, string folder, Action<ContentExtractProgress> progress, CancellationToken token, int previewSide = 0) => Task.Run(async() =>
    {
        await using var lease = Lease(folder); await CheckPersistedAsync(session, folder);
        var plans = SelectedPlans(session, planIds); var verified = new HashSet<string>(StringComparer.Ordinal);
        foreach (var plan in plans)
        {
            token.ThrowIfCancellationRequested();
            try
            {
                await CheckPersistedAsync(session, folder, plan); Report(session, "检查方案来源 · " + plan.Name, 0, progress, plan: plan.Id); await CheckPlanSourcesAsync(plan, token, verified);
                var context = RenderContext(plan); var document = await VideoMixProduction.ReadResultAsync(context, context.Jobs[0], token); CheckStructure(plan, document);
                try { await VideoMixProduction.RunAsync(context, PlanFolder(folder, plan), value => Report(session, value.Stage, value.Fraction, progress, plan: plan.Id), token, previewSide); }
                finally { plan.Result = context.Jobs[0]; }
                await session.SaveCoreAsync(folder, token);
            }
            catch (OperationCanceledException) { if (plan.State != "已完成") plan.Result.State = "已暂停"; await session.SaveCoreAsync(folder, CancellationToken.None); throw; }
            catch (Exception exception) { plan.Result.State = "未完成"; plan.Result.Error = Reason(exception); await session.SaveCoreAsync(folder, CancellationToken.None); Report(session, "此方案未完成 · " + plan.Error, 0, progress, plan: plan.Id); }
        }
        Report(session, "本轮处理结束，请查看各个方案结果", 1, progress, plan: null);
    }, token);
    /// <summary>
    /// Saves an edited document for a plan. Changed caption texts lose word timings and become
    /// "estimated", and the picture structure must be unchanged. If nothing differs from the
    /// current project it returns. Otherwise the current document is copied to a new uniquely named
    /// file and set as the job's project file. Then the edited snapshot goes to the video-mix save
    /// step, and the updated job is copied back.
    /// </summary>
    internal static Task SaveReviewAsync(ContentExtractSession session, ContentExtractPlan plan, CompositionDocument document, string folder, CancellationToken token) => Task.Run(async() =>
    {
        await using var lease = Lease(folder); RequirePlan(session, plan); await CheckPersistedAsync(session, folder, plan); await CheckPlanSourcesAsync(plan, token);
        // Works on a clone so the caller's document is never changed by the adjustments below.
        var snapshot = document.Clone();
        var original = RenderContext(plan); var current = await VideoMixProduction.ReadResultAsync(original, original.Jobs[0], token);
        var byId = current.Project.Captions.Cues.ToDictionary(cue => cue.Id);
        foreach (var cue in snapshot.Project.Captions.Cues) if (byId.TryGetValue(cue.Id, out var old) && cue.Text != old.Text) { cue.Words = []; cue.TimingSource = "estimated"; }
        CheckStructure(plan, snapshot);
        if (Hash(current) == Hash(snapshot)) return;
        var reviewedFile = Path.Combine(PlanFolder(folder, plan), "校对_" + Guid.NewGuid().ToString("N") + ".vwbproject"); Directory.CreateDirectory(Path.GetDirectoryName(reviewedFile)!);
        await JsonStore.SaveAsync(reviewedFile, current, token); original.Jobs[0].ProjectFile = reviewedFile;
        await VideoMixProduction.SaveReviewAsync(original, original.Jobs[0], snapshot, PlanFolder(folder, plan), token); plan.Result = original.Jobs[0]; await session.SaveCoreAsync(folder, token);
    }, token);
    /// <summary>
    /// Plays one selectable sentence from its source with music removed, original volume at 1,
    /// effects off, source ratio and no fill. It does not change the session, so no stale check is
    /// needed, but the lock is still held.
    /// </summary>
    internal static Task<string> PreviewSentenceAsync(ContentExtractSession session, Guid sentenceId, string folder, Action<ContentExtractProgress> progress, CancellationToken token) => Task.Run(async() =>
    {
        await using var lease = Lease(folder); var pair = Selection(session, [sentenceId])[0]; await CheckSourceAsync(pair.Source.Info, pair.Source.Sha256, token);
        var context = new VideoMixDirectory { Id = pair.Source.Id, Name = pair.Source.Name, Sources = [pair.Source.Info], Settings = session.Options.Output.Settings() };
        context.Settings.Music = null; context.Settings.OriginalVolume = 1; context.Settings.VisualEffects.Enabled = false; context.Settings.Ratio = "source"; context.Settings.Fill = false;
        return await VideoMixProduction.PreviewSourceAsync(context, pair.Source.Info, Cache(folder, pair.Source.Id, "preview"), pair.Sentence.Start, pair.Sentence.Seconds, value => Report(session, value.Stage, value.Fraction, progress, pair.Source.Id), token);
    }, token);
    /// <summary>
    /// Previews a plan pick's own recorded range from its source, the same way as a sentence.
    /// </summary>
    internal static Task<string> PreviewPickAsync(ContentExtractSession session, ContentExtractPick pick, string folder, Action<ContentExtractProgress> progress, CancellationToken token) => Task.Run(async() =>
    {
        // Uses the pick's own recorded source info and hash rather than the session's sentences.
        // It therefore works even after the source was skipped or its sentences replaced.
        await using var lease = Lease(folder); await CheckSourceAsync(pick.Source, pick.Sha256, token);
        var context = new VideoMixDirectory { Id = pick.SourceId, Name = pick.SourceName, Sources = [pick.Source], Settings = session.Options.Output.Settings() };
        context.Settings.Music = null; context.Settings.OriginalVolume = 1; context.Settings.VisualEffects.Enabled = false; context.Settings.Ratio = "source"; context.Settings.Fill = false;
        return await VideoMixProduction.PreviewSourceAsync(context, pick.Source, Cache(folder, pick.SourceId, "preview"), pick.Start, pick.Seconds, value => Report(session, value.Stage, value.Fraction, progress, pick.SourceId), token);
    }, token);
    /// <summary>
    /// Renders a preview of the prepared project from at for the given seconds, after the same
    /// membership, stale, source and structure checks used before rendering.
    /// </summary>
    internal static Task<string> PreviewJobAsync(ContentExtractSession session, ContentExtractPlan plan, string folder, double at, double seconds, Action<ContentExtractProgress> progress, CancellationToken token) => Task.Run(async() =>
    {
        await using var lease = Lease(folder); RequirePlan(session, plan); await CheckPersistedAsync(session, folder, plan); await CheckPlanSourcesAsync(plan, token);
        var context = RenderContext(plan); var document = await VideoMixProduction.ReadResultAsync(context, context.Jobs[0], token); CheckStructure(plan, document);
        return await VideoMixProduction.PreviewJobAsync(context, context.Jobs[0], PlanFolder(folder, plan), at, seconds, value => Report(session, value.Stage, value.Fraction, progress, plan: plan.Id), token);
    }, token);
    /// <summary>
    /// The finally block copies the job back and saves with no token, so the export state is
    /// recorded even after a failure or cancel.
    /// </summary>
    internal static Task<string> ExportDraftAsync(ContentExtractSession session, ContentExtractPlan plan, string folder, Action<ContentExtractProgress> progress, CancellationToken token) => Task.Run(async() =>
    {
        await using var lease = Lease(folder); RequirePlan(session, plan); await CheckPersistedAsync(session, folder, plan); await CheckPlanSourcesAsync(plan, token);
        var context = RenderContext(plan); var document = await VideoMixProduction.ReadResultAsync(context, context.Jobs[0], token); CheckStructure(plan, document);
        try { return await VideoMixProduction.ExportDraftAsync(context, context.Jobs[0], PlanFolder(folder, plan), value => Report(session, value.Stage, value.Fraction, progress, plan: plan.Id), token); }
        finally { plan.Result = context.Jobs[0]; await session.SaveCoreAsync(folder, CancellationToken.None); }
    }, token);
}

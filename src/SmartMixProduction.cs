/*
 * Turns a batch of scripts or recorded audio into composition projects that pair a narration with
 * matched footage, one project per input and copy, and later renders those projects to video.
 * CheckSourcesAsync confirms that avoidance sources, materials, music and recorded audio are
 * unchanged and within the size limits. PrepareAsync loads the session saved in the working
 * folder, produces or reuses a narration for each input, matches sentences to materials, and
 * writes a project file for every pending job. Session state is saved to the folder between steps,
 * and narrations and jobs are found again by fingerprint or by input, copy and batch, so an
 * interrupted run resumes instead of starting over. ExportVideoAsync reapplies presentation
 * options, then renders to a file name derived from a hash of the document, so a matching finished
 * file is reused.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace VideoWorkbench;

static class SmartMixProduction
{
    /// <summary>
    /// Formats with the invariant culture, up to eight decimals and no trailing zeros, so filter
    /// arguments and hash inputs use '.' whatever the locale; 12.5 gives "12.5" and 3.0 gives "3".
    /// </summary>
    static string N(double value) => value.ToString("0.########", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Splits text into the sentence units used for speech and matching: each part from
    /// DubbingProject.Split is emitted as is, or chopped into chunks of at most 60 characters when
    /// it is longer. Empty or whitespace-only remainders add nothing.
    /// </summary>
    internal static List<string> Sentences(string text)
    {
        var result = new List<string>();
        foreach (var part in DubbingProject.Split(text))
        {
            var rest = part.Text;
            while (rest.Length > 60)
            {
                // Searches backwards from index 59 over 45 characters, so it only finds a comma,
                // enumeration comma or space at indices 15 to 59; the cut falls just after it.
                int cut = rest.LastIndexOfAny(['，', ',', '、', ' '], 59, 45);
                // With no delimiter in that window the result is -1, and the chunk is hard-cut at
                // 60 characters. For example, a 100-character part with a comma at index 40 yields
                // a 41-character chunk, and the remaining 59 characters are trimmed and emitted
                // whole.
                cut = cut < 15 ? 60 : cut + 1;
                // Steps back one character when the cut would separate a high surrogate from its
                // low surrogate, so no chunk ends in half a character.
                if (cut < rest.Length && char.IsHighSurrogate(rest[cut - 1])) cut--;
                result.Add(rest[..cut]);
                rest = rest[cut..].Trim();
            }
            if (rest.Length > 0) result.Add(rest);
        }
        return result;
    }
    /// <summary>
    /// Throws at the first changed source or exceeded limit. On success it also records MusicInfo
    /// and each input's AudioInfo, which later calls compare against.
    /// </summary>
    internal static async Task CheckSourcesAsync(SmartMixOptions options, CancellationToken token)
    {
        options.Validate(true);
        foreach (var group in options.ExcludedRanges.GroupBy(range => range.Source, StringComparer.OrdinalIgnoreCase))
        {
            // If the ranges recorded for one source disagree on its hash, the source counts as
            // changed without being read. Otherwise the file is hashed once and compared with the
            // shared value.
            bool changed = group.Select(range => range.SourceHash).Distinct(StringComparer.OrdinalIgnoreCase).Count() != 1;
            if (!changed) changed = await ProjectTransport.HashAsync(group.Key, token) != group.First().SourceHash;
            if (changed) throw new IOException("避让来源已经变化，请返回复用避让重新检查；已有声音与成片保留。");
        }
        foreach (var reference in options.ReuseReferences) await ReuseAvoid.VerifyAsync(reference, token);
        foreach (var material in options.Materials)
        {
            token.ThrowIfCancellationRequested();
            var file = new FileInfo(material.Path);
            // A material counts as changed when it is missing, or when its byte size or UTC
            // last-write ticks differ from those recorded when it was added.
            if (!file.Exists || file.Length != material.Bytes || file.LastWriteTimeUtc.Ticks != material.ModifiedTicks)
                throw new IOException($"画面素材已变化，请移除后重新添加：{Path.GetFileName(material.Path)}");
        }
        if (!options.AudioMode && options.Inputs.Sum(i => Sentences(i.Text).Count) > 1500) throw new ArgumentException("这批文案分句超过1500条，请分成多批制作。");
        // The estimate adds 0.3 s for each gap between sentences, the same pause NarrationAsync
        // inserts. For example, 10 sentences add 2.7 s to the spoken estimate, and a total above
        // 7200 s is rejected.
        if (!options.AudioMode) foreach (var input in options.Inputs)
            if (DubbingPreflight.EstimateSeconds(input.Text, options.Speech.Speed) + Math.Max(0, Sentences(input.Text).Count - 1) * 0.3 > 7200)
                throw new ArgumentException(input.Name + "预计声音超过2小时，请分成多份内容或提高语速后继续。");
        // Music is probed each time. A previously recorded probe must equal the new one, so any
        // change in the file's probed details stops the run. An empty music path clears the
        // record.
        if (options.Music.Length > 0)
        {
            var music = await new Transcoder().ProbeAsync(options.Music, token);
            if (music.AudioTracks == 0) throw new ArgumentException("所选背景音乐没有声音，请重新选择。");
            if (options.MusicInfo is not null && options.MusicInfo != music) throw new IOException("背景音乐已变化，请重新选择后继续。");
            options.MusicInfo = music;
        }
        else options.MusicInfo = null;
        // In audio mode every input file is probed. A file with no audio track, or one longer than
        // two hours, is rejected, and a stored probe that no longer matches means the file was
        // replaced.
        if (options.AudioMode) foreach (var input in options.Inputs)
        {
            var info = await new Transcoder().ProbeAsync(input.Audio, token);
            if (info.AudioTracks == 0 || info.Duration > 7200) throw new ArgumentException("请添加有声音且不超过2小时的文件。");
            if (input.AudioInfo is not null && input.AudioInfo != info) throw new IOException("已有声音文件发生变化，请重新添加后继续：" + input.Name);
            input.AudioInfo = info;
        }
        // Without repeats, every second of footage can be used only once. Each image counts as 5
        // seconds and each video counts its full duration, while the need is every input's
        // duration times the copy count. For example, two 60 s inputs with 3 copies need 360 s,
        // with 0.01 s tolerance.
        if (!options.AllowRepeat)
        {
            double available = options.Materials.Sum(m => m.Kind == MediaKind.Image ? 5 : m.Duration), need = 0;
            foreach (var input in options.Inputs)
                need += (options.AudioMode ? (await new Transcoder().ProbeAsync(input.Audio, token)).Duration : DubbingPreflight.EstimateSeconds(input.Text, options.Speech.Speed)) * options.Copies;
            if (need > available + .01)
                throw new ArgumentException($"不重复画面的素材约有 {available:0.#} 秒，当前任务预计需要 {need:0.#} 秒。请补充素材、减少版本，或开启允许重复片段。");
        }
    }
    /// <summary>
    /// Runs the whole preparation for a batch. Speech and matching are only done for input/copy
    /// pairs whose project file does not yet exist, and per-input failures are collected and
    /// reported together at the end.
    /// </summary>
    internal static async Task<SmartMixSession> PrepareAsync(SmartMixOptions options, string
        folder, Action<string> progress, CancellationToken token, IDubbingSpeech? speech = null)
    {
        Directory.CreateDirectory(folder);
        await CheckSourcesAsync(options, token);
        speech ??= new DubbingSpeech();
        var session = await SmartMixSession.LoadAsync(folder);
        // Carries over a randomly chosen voice from the saved options by input Id, so rerunning
        // the batch keeps each input's voice instead of drawing a new one.
        foreach (var input in options.Inputs)
            if (input.RandomVoice is null)
                input.RandomVoice = session.Options.Inputs?.FirstOrDefault(saved => saved.Id == input.Id)?.RandomVoice;
        session.Options = options;
        if (options.RandomVoices && !options.AudioMode) foreach (var input in options.Inputs.Where(a => a.RandomVoice is null))
        {
            var v = TornerexCatalog.Voices[Random.Shared.Next(TornerexCatalog.Voices.Length)];
            input.RandomVoice = new DubbingVoice(v.Id, v.Name, false);
        }
        // The batch fingerprint tags every job created below. The lookups that follow only
        // consider jobs carrying this tag, so jobs from other option sets are left as they are.
        session.Batch = options.Fingerprint();
        session.PreparedCreationFingerprint = options.CreationFingerprint();
        await session.SaveAsync(folder, token);
        var used = new List<SmartMixUsedRange>();
        var exclusions = await ReuseAvoid.ExpandBlockedAsync(options, token);
        // Seeds the used ranges with every visual clip already placed in this batch's projects, so
        // new copies avoid footage that earlier copies consumed.
        if (!options.AllowRepeat) foreach (var old in session.Jobs.Where(j => j.Batch == session.Batch && File.Exists(j.ProjectFile)))
        {
            var document = await ReadDocumentAsync(old, token);
            used.AddRange(document.Project.Tracks.Where(t => !t.AudioOnly)
                .SelectMany(t => t.Clips).Select(c => new SmartMixUsedRange(c.Source, c.Start, c.End, c.Info.Kind == MediaKind.Image)));
        }
        SmartMixSearchResult? matches = null;
        // True when at least one input still has a copy without a project file.
        bool prematch = options.Inputs.Any(input => Enumerable.Range(0, options.Copies).Any(copy =>
            !session.Jobs.Any(job => job.InputId == input.Id && job.Copy == copy && job.Batch == session.Batch && File.Exists(job.ProjectFile))));
        var visualSettings = TornerexVisualSearch.SettingsFor(options.VisualMatchProvider, options.VisualMatchModel);
        // For the online visual provider, limits are checked early against the text sentences. In
        // audio mode no sentences exist yet, so the check gets an empty query list.
        if (prematch && options.VisualMatchProvider == "tornerex")
        {
            var early = options.AudioMode ? Array.Empty<SmartMixQuery>() :
                options.Inputs.Where(input => Enumerable.Range(0, options.Copies).Any(copy => !session.Jobs.Any(job => job.InputId == input.Id && job.Copy == copy && job.Batch == session.Batch && File.Exists(job.ProjectFile))))
                    .SelectMany(input => Sentences(input.Text).Select((text, index) => new SmartMixQuery(QueryId(input.Id, index), text)))
                    .ToArray();
            TornerexVisualSearch.CheckLimits(options.Materials, early, options.Sampling);
        }
        // In text mode, matching runs before any speech is generated, using sentence text and
        // estimated durations, so a shortage of footage surfaces before synthesis starts.
        if (!options.AudioMode)
        {
            // Maps each input Id to the number of its copies that still lack a project file.
            var pendingCopies = options.Inputs.ToDictionary(i => i.Id, i => Enumerable.Range(0, options.Copies)
                .Count(copy => !session.Jobs.Any(j => j.InputId == i.Id && j.Copy == copy && j.Batch == session.Batch && File.Exists(j.ProjectFile))));
            if (pendingCopies.Values.Any(count => count > 0))
            {
                progress("先检查素材并匹配文案画面");
                var early = options.Inputs.Where(input => pendingCopies[input.Id] > 0)
                    .SelectMany(i => Sentences(i.Text).Select((text, index) => new SmartMixQuery(QueryId(i.Id, index), text))).ToArray();
                matches = await SmartMixMatching.SearchAsync(options.Materials, early, options.Sampling,
                    Path.Combine(folder, "素材匹配"), progress, token, visualSettings);
                double need = options.Inputs.Sum(i => DubbingPreflight.EstimateSeconds(i.Text, options.Speech.Speed) * pendingCopies[i.Id]);
                SmartMixMatching.CheckCapacity(matches, need, options.AllowRepeat, used, exclusions);
                // Dry-runs the plan for every pending copy with estimated sentence lengths,
                // passing each plan's used ranges into the next. These trial ranges are discarded
                // afterwards; the real plans below use measured durations.
                if (matches.Method == "tornerex" || exclusions.Count > 0)
                {
                    var trial = used.ToList();
                    foreach (var input in options.Inputs.Where(input => pendingCopies[input.Id] > 0))
                    {
                        // Each estimated sentence length is floored at 1/30 s.
                        var all = Sentences(input.Text).Select((text, index) => new SmartMixVisualRequest(QueryId(input.Id, index), Math.Max(1.0 / 30, DubbingPreflight.EstimateSeconds(text, options.Speech.Speed)))).ToArray();
                        for (int copy = 0; copy < options.Copies; copy++)
                            if (!session.Jobs.Any(job => job.InputId == input.Id && job.Copy == copy && job.Batch == session.Batch && File.Exists(job.ProjectFile)))
                                trial = SmartMixMatching.Plan(all, matches, options.AllowRepeat, trial, copy, 6, token, exclusions).UsedRanges.ToList();
                    }
                    progress("在线候选按每句预计声音长度预排通过，再准备配音；实际声音生成后仍检查完整范围。");
                }
            }
        }
        // A failure on one input is recorded and the loop moves on; only cancellation escapes
        // immediately.
        var failures = new List<string>();
        var narrations = new Dictionary<Guid, SmartMixNarration>();
        foreach (var input in options.Inputs)
        {
            token.ThrowIfCancellationRequested();
            progress($"准备声音 · {options.Inputs.IndexOf(input) + 1}/{options.Inputs.Count} · {input.Name}");
            try
            {
                var narration = await NarrationAsync(session, input, folder, progress, speech, token);
                await RefreshNarrationSourcesAsync(session, narration, progress, token);
                narrations[input.Id] = narration;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception exception) { failures.Add(input.Name + "：" + StudioUserText.Reason(exception)); }
        }
        // Stops only when no input produced a narration, listing every failure.
        if (narrations.Count == 0) throw new IOException(string.Join("\n", failures));
        if (narrations.Values.Sum(n => n.Cues.Count) > 1500) throw new IOException("这批声音识别超过1500句，请分成多批制作；已准备的声音保留。");
        // Builds the queries from cues ordered by start, for inputs with a pending copy. The index
        // here must equal the one used when requests are built later, because QueryId ties each
        // request to its matches.
        var queryList = narrations.Values.Where(n => options.Inputs.Any(input => input.Id == n.InputId && Enumerable.Range(0, options.Copies).Any(copy =>
                !session.Jobs.Any(job => job.InputId == input.Id && job.Copy == copy && job.Batch == session.Batch && File.Exists(job.ProjectFile)))))
            .SelectMany(n => n.Cues.OrderBy(c => c.Start).Select((c, index) => new SmartMixQuery(QueryId(n.InputId, index), c.Text))).ToArray();
        var pending = new List<(SmartMixInput Input, SmartMixNarration N, SmartMixJob Job)>();
        foreach (var input in options.Inputs.Where(i => narrations.ContainsKey(i.Id)))
        for (int copy = 0; copy < options.Copies; copy++)
        {
            // Jobs are identified by input, copy and batch. A missing job is created and appended,
            // and the session may hold at most 600 jobs across all batches.
            var job = session.Jobs.FirstOrDefault(j => j.InputId == input.Id && j.Copy == copy && j.Batch == session.Batch);
            if (job is null)
            {
                if (session.Jobs.Count >= 600) throw new IOException("此任务保存的版本过多，请新建一批任务。已有结果保留。");
                job = new SmartMixJob { InputId = input.Id, Copy = copy, Batch = session.Batch,
                    Name = input.Name + " · 版本 " + (copy + 1), Voice = narrations[input.Id].Voice?.Name ?? "原声音频" };
                session.Jobs.Add(job);
            }
            // An existing job is redone only when its project file is not set or has disappeared.
            if (job.ProjectFile.Length == 0 || !File.Exists(job.ProjectFile))
                pending.Add((input, narrations[input.Id], job));
        }
        // Saves the new jobs before the long matching step, so they survive a pause.
        await session.SaveAsync(folder, token);
        if (pending.Count > 0)
        {
            progress("正在整理素材并匹配画面");
            // Text mode reuses the early search. Audio mode searches only now, because its queries
            // come from the recognized cues.
            matches ??= await SmartMixMatching.SearchAsync(options.Materials, queryList,
                options.Sampling, Path.Combine(folder, "素材匹配"), progress, token, visualSettings);
            // Checks capacity against the real narration durations rather than the estimates.
            SmartMixMatching.CheckCapacity(matches, pending.Sum(item => item.N.Info!.Duration), options.AllowRepeat, used, exclusions);
            foreach (var item in pending)
            {
                token.ThrowIfCancellationRequested();
                var job = item.Job;
                try
                {
                    job.State = "正在匹配"; job.Error = ""; await session.SaveAsync(folder, token);
                    progress("正在匹配 · " + job.Name);
                    CaptionCue[] cues = item.N.Cues.OrderBy(c => c.Start).ToArray();
                    // Each sentence's visual span runs from its cue start (0 for the first) to the
                    // next cue's start, or to the end of the audio for the last, so pauses are
                    // covered by footage. For example, cues at 0, 2.4 and 5.0 in 7.3 s of audio
                    // give 2.4, 2.6 and 2.3 s.
                    var requests = cues.Select((c, i) => new SmartMixVisualRequest(QueryId(item.Input.Id, i),
                        (i + 1 < cues.Length ? cues[i + 1].Start : item.N.Info!.Duration) - (i == 0 ? 0 : c.Start))).ToArray();
                    // Rejects any span shorter than one frame at 30 fps.
                    if (requests.Any(r => r.Seconds < 1.0 / 30)) throw new IOException("声音分句过密，请校对声音后继续；原声音保留。");
                    // The sixth argument is the narration length divided by 180, clamped to 6–30.
                    // For example, 600 s gives 6 because 3.33 is clamped up, and 3600 s gives 20.
                    var prelimPlan = SmartMixMatching.Plan(requests, matches!, options.AllowRepeat, used, job.Copy,
                        Math.Clamp(item.N.Info!.Duration / 180, 6, 30), token, exclusions);
                    var document = await BuildAsync(prelimPlan, item.N, options, folder, token);
                    // Each job writes to its own folder named by its Id, so copies never overwrite
                    // each other.
                    string output = Path.Combine(folder, "结果", job.Id.ToString("N"));
                    Directory.CreateDirectory(output); job.ProjectFile = Path.Combine(output, "混剪项目.vwbproject");
                    await JsonStore.SaveAsync(job.ProjectFile, document, token);
                    job.Seconds = document.Project.Duration; job.Clips = prelimPlan.Pieces.Count;
                    job.Warnings = prelimPlan.Warnings.ToList(); job.State = "待检查";
                    // Used ranges advance only after a job's project is saved, so a job that fails
                    // does not hold footage away from later jobs.
                    used = prelimPlan.UsedRanges.ToList(); await session.SaveAsync(folder, token);
                }
                catch (OperationCanceledException) { job.State = "已暂停"; await session.SaveAsync(folder); throw; }
                catch (Exception exception) { job.State = "未完成"; job.Error = StudioUserText.Reason(exception); failures.Add(job.Name + "：" + job.Error); await session.SaveAsync(folder); }
            }
        }
        if (failures.Count > 0) throw new IOException($"{failures.Count} 项未完成，其他结果已保留。" + "\n" + string.Join("\n", failures));
        progress("画面已匹配，请检查后生成视频或加入轨道");
        return session;
    }
    /// <summary>
    /// Pairs the input Id (32 hex digits, no dashes) with the sentence index, e.g. the Id followed
    /// by ".3" for the fourth sentence; the index is formatted with the invariant culture.
    /// </summary>
    static string QueryId(Guid input, int index) => input.ToString("N") + "." + index.ToString(System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Prepares the narration for a single input on a worker thread. It replaces options.Inputs
    /// with just this input, saves those options as the session's, and then either records plain
    /// audio or runs the full narration path.
    /// </summary>
    internal static Task<SmartMixNarration> PrepareNarrationAsync(SmartMixOptions options, SmartMixInput input, string folder,
        Action<string> progress, CancellationToken token, IDubbingSpeech? speech = null, bool recognizeAudio = true) => Task.Run(async () =>
    {
        Directory.CreateDirectory(folder);
        var session = await SmartMixSession.LoadAsync(folder);
        input.RandomVoice ??= session.Options.Inputs?.FirstOrDefault(saved => saved.Id == input.Id)?.RandomVoice;
        if (options.RandomVoices && !options.AudioMode && input.RandomVoice is null)
        {
            var voice = TornerexCatalog.Voices[Random.Shared.Next(TornerexCatalog.Voices.Length)];
            input.RandomVoice = new DubbingVoice(voice.Id, voice.Name, false);
        }
        options.Inputs = [input];
        session.Options = options;
        await session.SaveAsync(folder, token);
        // When recognition is skipped, the audio is recorded as a narration with no cues. Its
        // fingerprint covers only the probed path and stamp, under a mode tag of its own, so it
        // never collides with a recognized narration.
        if (options.AudioMode && !recognizeAudio)
        {
            var info = await new Transcoder().ProbeAsync(input.Audio, token);
            if (info.AudioTracks == 0 || info.Duration > 7200 || input.AudioInfo is not null && input.AudioInfo != info)
                throw new IOException("原声音已变化或没有可用声音，请重新添加后继续。");
            string hash = DubbingProject.Hash(JsonSerializer.Serialize(new { mode = "plain-audio-v1", info.Path, info.Stamp }));
            var narration = session.Narrations.FirstOrDefault(n => n.InputId == input.Id && n.Fingerprint == hash);
            if (narration is null)
            {
                if (session.Narrations.Count >= 200) throw new IOException("此任务保存的声音版本过多，请新建任务；已有声音保留。");
                narration = new() { InputId = input.Id, Fingerprint = hash, Audio = info.Path, Info = info };
                session.Narrations.Add(narration);
            }
            else if (narration.Info != info) throw new IOException("原声音记录发生变化，请重新添加后继续。");
            await session.SaveAsync(folder, token);
            return narration;
        }
        return await NarrationAsync(session, input, folder, progress, speech ?? new DubbingSpeech(), token);
    }, token);
    /// <summary>
    /// Returns a narration with audio, probe info and cues for one input, reusing a complete saved
    /// one when its fingerprint matches. In text mode, each sentence is synthesized separately and
    /// the pieces are joined with 0.3 s pauses.
    /// </summary>
    static async Task<SmartMixNarration> NarrationAsync(SmartMixSession session, SmartMixInput input,
        string folder, Action<string> progress, IDubbingSpeech speech, CancellationToken token)
    {
        var options = session.Options;
        // Voice precedence: the input's own voice first, then its random voice only when random
        // voices are on, then the default speech voice. Audio mode has no voice.
        var voice = options.AudioMode ? null : input.Voice ?? (options.RandomVoices ? input.RandomVoice : null)
            ?? options.Speech.Voice;
        VideoInfo? audio = null;
        if (options.AudioMode)
        {
            audio = await new Transcoder().ProbeAsync(input.Audio, token);
            if (audio.AudioTracks == 0 || audio.Duration > 7200) throw new ArgumentException("请添加有声音且不超过2小时的文件。");
        }
        // Any change to text, mode, audio path or stamp, voice, model or speed gives a new
        // fingerprint, and so a new narration record with its own work folder.
        string hash = DubbingProject.Hash(JsonSerializer.Serialize(new { input.Text, options.AudioMode, audio?.Path,
            audio?.Stamp, voice, options.Speech.Model, options.Speech.Speed }));
        var existing = session.Narrations.FirstOrDefault(n => n.InputId == input.Id && n.Fingerprint == hash);
        if (existing is null)
        {
            if (session.Narrations.Count >= 200) throw new IOException("此任务保存的声音版本过多，请新建任务；已有内容保留。");
            existing = new() { InputId = input.Id, Fingerprint = hash, Voice = voice };
            session.Narrations.Add(existing);
            await session.SaveAsync(folder, token);
        }
        // A narration is complete when it has probe info, an existing audio file and cues. It is
        // reused only if re-probing the file still gives the recorded info.
        if (existing.Info is not null && File.Exists(existing.Audio) && existing.Cues.Count > 0)
        {
            if (await new Transcoder().ProbeAsync(existing.Audio, token) != existing.Info) throw new IOException("已准备的声音发生变化，请重新添加或恢复原文件。");
            return existing;
        }
        string work = Path.Combine(folder, "声音", hash);
        Directory.CreateDirectory(work);
        if (options.AudioMode)
        {
            existing.Cues = await SmartMixAudio.RecognizeAsync(audio!, work, progress, token);
            existing.Audio = input.Audio; existing.Info = audio;
        }
        else
        {
            var texts = Sentences(input.Text);
            if (texts.Count == 0) throw new ArgumentException("请填写文案。");
            // Deep-copies the speech options through a JSON round trip, so setting the voice below
            // does not change the options stored in the session.
            var speechOptions = JsonSerializer.Deserialize<DubbingOptions>(
                JsonSerializer.Serialize(options.Speech, JsonStore.Options), JsonStore.Options)!;
            speechOptions.Voice = voice; speechOptions.Validate();
            bool accountChecked = false;
            foreach (string text in texts)
            {
                // Sentences with identical text, voice, model and speed share one piece and one
                // generated file.
                string fingerprint = DubbingProject.Hash(JsonSerializer.Serialize(new { text, voice, speechOptions.Model, speechOptions.Speed }));
                var piece = existing.Pieces.FirstOrDefault(p => p.Fingerprint == fingerprint);
                if (piece is null) existing.Pieces.Add(piece = new()
                {
                    Fingerprint = fingerprint, Text = text, File = Path.Combine(work, fingerprint + ".wav")});
                if (!File.Exists(piece.File))
                {
                    // The marker is saved before each request. If it is still set while the file
                    // is missing, an earlier submission never confirmed a result, so this refuses
                    // to submit the same text again.
                    if (piece.State == "提交未确认") throw new IOException("上次声音生成结果未确认，请先在服务平台核对，再选择“继续未完成声音”；不会自动重复提交。");
                    // The account check runs at most once per call, and only for the default
                    // speech implementation; injected implementations skip it.
                    if (speech is DubbingSpeech && !accountChecked)
                    {
                        AiAccountSetup.Ensure(voice!.Official ? AiService.MiniMax : AiService.Tornerex, token);
                        accountChecked = true;
                    }
                    piece.State = "提交未确认";
                    await session.SaveAsync(folder, token);
                    progress($"正在生成声音 · {input.Name} · {texts.IndexOf(text) + 1}/{texts.Count}");
                    try { await speech.SpeakAsync(speechOptions, text, piece.File, token); }
                    catch (BudgetNotSubmittedException) { piece.State = "未生成"; await session.SaveAsync(folder); throw; }
                }
                var probe = await new Transcoder().ProbeAsync(piece.File, token);
                // A file with no audio track, or shorter than 0.034 s, is treated as an incomplete
                // generation.
                if (probe.AudioTracks == 0 || probe.Duration < .034)
                    throw new IOException("生成的声音不完整，请检查后重新生成。");
                piece.Seconds = probe.Duration; piece.State = "已生成"; await session.SaveAsync(folder, token);
            }
            // Rebuilds cue timing from the measured piece lengths plus the 0.3 s pauses. For
            // example, pieces of 2.0 and 3.1 s give cues [0, 2.0] and [2.3, 5.4], for 5.4 s in
            // total.
            double at = 0; var rebuiltCues = new List<CaptionCue>(); var files = new List<string>();
            string silence = Path.Combine(work, "停顿.wav");
            // The shared pause is 0.3 s of 48 kHz stereo 16-bit silence from ffmpeg's anullsrc. It
            // is created only when there is more than one sentence, and only once per work folder.
            if (texts.Count > 1 && !File.Exists(silence)) await ProcessRunner.RunAsync(new Transcoder().Ffmpeg,
                ["-v", "error", "-nostdin", "-y", "-f", "lavfi", "-i", "anullsrc=r=48000:cl=stereo", "-t", "0.3", "-c:a", "pcm_s16le", silence], work, token, null);
            for (int i = 0; i < texts.Count; i++)
            {
                // Looks the piece up by text, which is safe because every piece in this work
                // folder was synthesized with the same voice, model and speed.
                var piece = existing.Pieces.First(p => p.Text == texts[i]);
                files.Add(piece.File); rebuiltCues.Add(new() { Text = piece.Text, Start = at, End = at + piece.Seconds, TimingSource = "speech" });
                at += piece.Seconds;
                if (i + 1 < texts.Count) { files.Add(silence); at += .3; }
            }
            if (at > 7200) throw new IOException("当前文案声音超过2小时，请分批制作；已生成声音保留。");
            existing.Audio = Path.Combine(work, "完整旁白.wav");
            if (!File.Exists(existing.Audio)) await ConcatAudioAsync(files, existing.Audio, work, token);
            var info = await new Transcoder().ProbeAsync(existing.Audio, token);
            // The joined file must last as long as the cue timeline, within 0.15 s.
            if (Math.Abs(info.Duration - at) > 0.15) throw new IOException("声音拼接时长不一致，已停止制作，请检查声音后继续。");
            // A reused joined file must match the earlier probe in everything except path and
            // modification time.
            if (existing.Info is not null && !SameNarrationContent(existing.Info, info))
                throw new IOException("恢复的完整旁白与之前记录不一致，已保留已有工程和成片，请检查声音后继续。");
            existing.Info = info;
            // Cues are replaced only when their count, text, or start and end times (to 1 ms)
            // differ from the rebuilt ones; otherwise the existing list is kept.
            if (existing.Cues.Count != rebuiltCues.Count || existing.Cues.Where((cue, index) =>
                    cue.Text != rebuiltCues[index].Text || Math.Abs(cue.Start - rebuiltCues[index].Start) > .001
                    || Math.Abs(cue.End - rebuiltCues[index].End) > .001).Any())
                existing.Cues = rebuiltCues;
        }
        await session.SaveAsync(folder, token);
        return existing;
    }
    /// <summary>
    /// Copies the recorded path and modification ticks onto the current probe, then compares the
    /// records. A file restored elsewhere, or rewritten with identical content, therefore counts as
    /// the same.
    /// </summary>
    static bool SameNarrationContent(VideoInfo recorded, VideoInfo current) =>
        current with { Path = recorded.Path, ModifiedTicks = recorded.ModifiedTicks } == recorded;
    /// <summary>
    /// After a narration is restored, updates every saved project of this batch and input whose
    /// voice clips or library entries point at the narration audio with stale info. Other edits in
    /// those projects are kept, and a document is rewritten only when something changed.
    /// </summary>
    static async Task RefreshNarrationSourcesAsync(SmartMixSession session, SmartMixNarration narration,
        Action<string> progress, CancellationToken token)
    {
        var info = narration.Info ?? throw new IOException("声音尚未准备完成。");
        bool refreshed = false;
        foreach (var job in session.Jobs.Where(job => job.Batch == session.Batch && job.InputId == narration.InputId && File.Exists(job.ProjectFile)))
        {
            token.ThrowIfCancellationRequested();
            var document = await ReadDocumentAsync(job, token);
            bool changed = false;
            foreach (var track in document.Project.Tracks.Where(track => track.AudioOnly && track.AudioRole == "voice"))
            for (int index = 0; index < track.Clips.Count; index++)
            {
                var clip = track.Clips[index];
                // Paths are compared without case. A clip whose info already equals the new probe
                // needs no update.
                if (!clip.Source.Equals(narration.Audio, StringComparison.OrdinalIgnoreCase) || clip.Info == info) continue;
                if (!SameNarrationContent(clip.Info, info))
                    throw new IOException(job.Name + "的旁白与恢复的声音不一致，已有镜头、字幕与成片保留，请检查后继续。");
                track.Clips[index] = clip with { Info = info }; changed = true;
            }
            for (int index = 0; index < document.Library.Count; index++)
            {
                var item = document.Library[index];
                if (!item.Path.Equals(narration.Audio, StringComparison.OrdinalIgnoreCase) || item == info) continue;
                if (!SameNarrationContent(item, info))
                    throw new IOException(job.Name + "的旁白记录不一致，已有工程保留，请检查后继续。");
                document.Library[index] = info; changed = true;
            }
            if (!changed) continue;
            document.Validate();
            await JsonStore.SaveAsync(job.ProjectFile, document, token);
            refreshed = true;
        }
        if (refreshed) progress("已恢复完整旁白，镜头与字幕修改保留");
    }
    /// <summary>
    /// Joins audio files in order into output. Each file is first resampled to 48 kHz so the ffmpeg
    /// concat demuxer receives uniform inputs.
    /// </summary>
    static async Task ConcatAudioAsync(List<string> files, string output, string folder, CancellationToken token)
    {
        var normalized = new List<string>();
        for (int index = 0; index < files.Count; index++)
        {
            // Files can be regenerated between runs; their size and timestamp must
            // invalidate cached normal segments so the concat list stays current.
            string key = DubbingProject.Hash(files[index] + new FileInfo(files[index]).Length + new FileInfo(files[index]).LastWriteTimeUtc.Ticks);
            // The cache name uses the first 16 characters of the hash of path, size and write
            // time.
            string path = Path.Combine(folder, "规范_" + key[..16] + ".wav");
            if (!File.Exists(path)) await DubbingProduction.FilterAsync(files[index], path, "aresample=48000", token);
            normalized.Add(path);
        }
        string list = Path.Combine(folder, "声音清单.txt");
        // Writes the list in concat demuxer syntax: forward slashes, and each single quote
        // replaced by '\'' so quoted paths stay intact. The file is UTF-8 without a byte-order
        // mark.
        await File.WriteAllTextAsync(list, string.Join('\n', normalized.Select(p => "file '" +
            Path.GetFullPath(p).Replace('\\', '/').Replace("'", "'\\''") + "'")), new UTF8Encoding(false), token);
        // Renders to a partial file, probes it, and only then moves it into place without
        // overwriting. The finally block removes the partial file on any failure or cancellation.
        string temp = output + ".partial.wav";
        try
        {
            await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, ["-v", "error", "-nostdin", "-y", "-f",
                "concat", "-safe", "0", "-i", list, "-c:a", "pcm_s16le", temp], folder, token, null);
            await new Transcoder().ProbeAsync(temp, token); token.ThrowIfCancellationRequested();
            File.Move(temp, output, false);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    /// <summary>
    /// Assembles the composition: a visual track from the plan's pieces, a voice track, and
    /// optionally a faded background-music track, with captions copied from the narration cues. It
    /// throws unless the plan covers the full narration within 0.02 s.
    /// </summary>
    internal static async Task<CompositionDocument> BuildAsync(SmartMixVisualPlan plan, SmartMixNarration narration,
        SmartMixOptions options, string folder, CancellationToken token)
    {
        var audio = narration.Info ?? throw new IOException("声音尚未准备完成。");
        var project = new CompositionProject
        { Engaged = true, Tracks = [], Captions = options.Captions.Clone() };
        project.Captions.Cues = narration.Cues.Select(c => c.Clone()).ToList();
        var visual = new CompositionTrack { Name = "匹配画面", Volume = options.OriginalVolume };
        foreach (var piece in plan.Pieces)
        {
            // The target aspect is taken from the first piece, so every clip is fitted to one
            // canvas shape.
            double targetAspect = CanvasRatios.Aspect(options.Ratio, plan.Pieces[0].Info.DisplayAspect);
            // Clips are muted when the original volume is zero.
            visual.Clips.Add(new(Guid.NewGuid(), piece.Source, piece.Info, piece.At, piece.Start, piece.End,
                options.OriginalVolume == 0, CanvasFit.Apply(new(), piece.Info.DisplayAspect, targetAspect, options.Fill)));
        }
        project.Tracks.Add(visual);
        var voiceInfo = audio; string voiceFile = narration.Audio;
        // Narration that is not a plain audio file is extracted to a 48 kHz WAV in the narration's
        // fingerprint folder, and the track uses that copy.
        if (audio.Kind != MediaKind.Audio)
        {
            voiceFile = Path.Combine(folder, "声音", narration.Fingerprint, "原声音频.wav");
            if (!File.Exists(voiceFile)) await DubbingProduction.FilterAsync(audio.Path, voiceFile, "aresample=48000", token);
            voiceInfo = await new Transcoder().ProbeAsync(voiceFile, token);
        }
        project.Tracks.Add(new() { Name = "旁白", AudioOnly = true, AudioRole = "voice", Volume = options.VoiceVolume,
            Clips = [new(Guid.NewGuid(), voiceFile, voiceInfo, 0, 0, Math.Min(audio.Duration, voiceInfo.Duration), false)] });
        if (options.Music.Length > 0)
        {
            var music = await new Transcoder().ProbeAsync(options.Music, token);
            if (music.AudioTracks == 0) throw new IOException("背景音乐没有可用声音。");
            // The faded music is cached under a name hashed from the music path, its stamp and the
            // narration length, so a different narration length produces a new file.
            string mix = Path.Combine(folder, "音乐_" + DubbingProject.Hash(music.Path + music.Stamp + N(audio.Duration))[..18] + ".wav");
            // Fades in over 0.2 s and fades out over the last 0.5 s of the narration. For example,
            // 60 s of narration starts the fade-out at 59.5 s, and anything under 0.5 s starts it
            // at 0.
            if (!File.Exists(mix)) await DubbingProduction.FilterAsync(music.Path, mix,
                "afade=t=in:d=0.2,afade=t=out:st=" + N(Math.Max(0, audio.Duration - .5)) + ":d=0.5", token, audio.Duration, true);
            var info = await new Transcoder().ProbeAsync(mix, token);
            project.Tracks.Add(new() { Name = "背景音乐", AudioOnly = true, AudioRole = "background",
                Volume = options.MusicVolume, Clips = [new(Guid.NewGuid(), mix, info, 0, 0, Math.Min(audio.Duration, info.Duration), false)] });
        }
        if (visual.Clips.Count == 0 || Math.Abs(plan.Seconds - audio.Duration) > .02) throw new IOException("画面未能覆盖完整声音，请补充素材后继续。");
        project.Validate(); return StudioStorage.Document(project, options.Ratio);
    }
    /// <summary>
    /// A missing project file raises the message asking the user to run matching first. The loaded
    /// document is validated before it is returned.
    /// </summary>
    internal static async Task<CompositionDocument> ReadDocumentAsync(SmartMixJob job, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        var document = await StudioStorage.ReadAsync<CompositionDocument>(job.ProjectFile, () => throw new IOException("请先匹配画面。"));
        document.Validate(); return document;
    }
    /// <summary>
    /// Used when one clip is replaced while repeats are off: images may cover at most 5 seconds,
    /// and the new source must not already be used anywhere in this batch.
    /// </summary>
    internal static async Task CheckReplacementAsync(SmartMixSession session, SmartMixJob target, Guid clipId, VideoInfo info, double seconds, CancellationToken token)
    {
        if (info.Kind == MediaKind.Image && seconds > 5.00001)
            throw new IOException("当前关闭了重复片段，单张图片最多使用5秒。请选择视频或更短的片段。");
        foreach (var job in session.Jobs.Where(j => j.Batch == session.Batch && File.Exists(j.ProjectFile)))
        {
            var project = await ReadDocumentAsync(job, token);
            // The clip being replaced is excluded. Any other use of an image conflicts. A video
            // clip from the same source conflicts when it starts before seconds and ends after
            // zero, that is, when it overlaps the span from 0 to seconds.
            if (project.Project.Tracks.Where(t => !t.AudioOnly).SelectMany(t => t.Clips).Any(c =>
                    !(job.Id == target.Id && c.Id == clipId) && c.Source.Equals(info.Path, StringComparison.OrdinalIgnoreCase)
                    && (info.Kind == MediaKind.Image || (c.Start < seconds - .00001 && c.End > .00001))))
                throw new IOException("这段画面已经在本批结果中使用。请换一个来源，或开启允许重复片段后重新匹配。");
        }
    }
    /// <summary>
    /// Reapplies the current options to a saved project. The caption style is swapped while cues
    /// are kept, track volumes are set by audio role, and every visual clip is refitted to the
    /// canvas.
    /// </summary>
    internal static void ApplyPresentation(CompositionDocument document, SmartMixOptions options)
    {
        // Holds on to the cues, replaces the caption settings with a clone of the options, then
        // puts the cues back, so style changes never discard edited captions.
        var cues = document.Project.Captions.Cues; document.Project.Captions = options.Captions.Clone(); document.Project.Captions.Cues = cues;
        document.AspectRatio = options.Ratio;
        var first = document.Project.Tracks.FirstOrDefault(t => !t.AudioOnly)?.Clips.FirstOrDefault()
            ?? throw new IOException("匹配结果中没有画面。");
        double targetAspect = CanvasRatios.Aspect(options.Ratio, first.Info.DisplayAspect);
        foreach (var track in document.Project.Tracks)
        {
            track.Volume = track.AudioRole == "voice" ? options.VoiceVolume : track.AudioRole == "background" ? options.MusicVolume : options.OriginalVolume;
            // Each frame is rebuilt from a fresh adjustment that keeps only mirroring and rotation
            // from the old one. CanvasFit then recomputes the fit for the current aspect ratio and
            // fill setting.
            if (!track.AudioOnly) track.Clips = [.. track.Clips.Select(c => c with { Muted = options.OriginalVolume == 0,
                Frame = CanvasFit.Apply(new FrameAdjustment(1, c.Frame?.Mirrored ?? false, c.Frame?.Rotation ?? 0, 0, 0, 0, 0), c.Info.DisplayAspect, targetAspect, options.Fill) })];
        }
        document.Validate();
    }
    internal static async Task ExportVideoAsync(SmartMixSession session, SmartMixJob job, string folder, Action<string> progress, CancellationToken token, int previewSide = 0, bool applyPresentation = true)
    {
        // Sources are rechecked only when the options carry avoidance ranges or reuse references.
        if (session.Options.ExcludedRanges.Count > 0 || session.Options.ReuseReferences.Count > 0) await CheckSourcesAsync(session.Options, token);
        await ReuseAvoid.CheckDocumentAsync(await ReadDocumentAsync(job, token), session.Options.ExcludedRanges, token);
        var document = await ReadDocumentAsync(job, token);
        if (applyPresentation) { ApplyPresentation(document, session.Options); await JsonStore.SaveAsync(job.ProjectFile, document, token); }
        // The output name includes the first 12 characters of a hash of the serialized document,
        // so any change to the document produces a new file name.
        string finger = DubbingProject.Hash(JsonSerializer.Serialize(document, JsonStore.Options));
        string output = Path.Combine(session.Options.Output, "混剪_" + job.Id.ToString("N") + "_" + finger[..12] + ".mp4");
        Directory.CreateDirectory(session.Options.Output);
        // A file with this name is treated as already rendered if it probes as a video with audio
        // and its duration is within 0.15 s of the project's. The job is then marked done without
        // rendering again.
        if (File.Exists(output))
        {
            var done = await new Transcoder().ProbeAsync(output, token);
            if (done.Kind != MediaKind.Video || done.AudioTracks == 0 || Math.Abs(done.Duration - document.Project.Duration) > .15)
                throw new IOException("已有成片不完整，请选择新的结果重新输出；原文件已保留。");
            job.Video = output; job.State = "已生成"; await session.SaveAsync(folder, token);
            if (session.Options.ReuseReferences.Count > 0)
                await ReuseAvoid.RecheckAsync(output, session.Options.ReuseReferences, Path.Combine(folder, "结果", job.Id.ToString("N")), progress, token);
            return;
        }
        job.State = "正在生成"; job.Error = ""; await session.SaveAsync(folder, token);
        try
        {
            var info = document.Project.Tracks.First(t => !t.AudioOnly).Clips[0].Info; double targetAspect = CanvasRatios.Aspect(document.AspectRatio, info.DisplayAspect);
            int side = previewSide > 0 ? previewSide : 1080;
            // The short side equals side and the long side follows the aspect, rounded to an even
            // number. For example, 16:9 at 1080 gives 1920×1080, and 9:16 gives 1080×1920.
            var plan = new TranscodePlan(targetAspect >= 1 ? Even(side * targetAspect) : side, targetAspect >= 1 ? side : Even(side / targetAspect), "30", 8, 2);
            await CompositionRenderer.RenderAsync(document.Project, plan, output, (stage, value) =>
                progress(job.Name + " · " + StudioUserText.Stage(stage) + " · " + value.ToString("P0", System.Globalization.CultureInfo.CurrentCulture)), token);
            job.Video = output; job.State = "已生成"; await session.SaveAsync(folder, token);
            if (session.Options.ReuseReferences.Count > 0)
                await ReuseAvoid.RecheckAsync(output, session.Options.ReuseReferences, Path.Combine(folder, "结果", job.Id.ToString("N")), progress, token);
        }
        catch (OperationCanceledException) { job.State = "已暂停"; await session.SaveAsync(folder); throw; }
        catch (Exception exception) { job.State = "未完成"; job.Error = StudioUserText.Reason(exception); await session.SaveAsync(folder); throw; }
    }
    /// <summary>
    /// Rounds to the nearest even integer, with a minimum of 2. For example, 1350.7 gives 1350 and
    /// 0.4 gives 2.
    /// </summary>
    internal static int Even(double n) => Math.Max(2, (int)Math.Round(n / 2) * 2);
}

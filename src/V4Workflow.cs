/*
 * Runs a four-step job on a saved session: replace the character, make a new voice, handle
 * captions, then export. It can run one step at a time or all four in order. Before each step,
 * RequireBeforeAsync rechecks the source video and the results of earlier enabled steps. After a
 * step succeeds, RecordAsync stores that step's SignatureAsync hash in session.WizardFingerprints
 * and clears the later entries if the hash changed. RestoreStepAsync compares the stored hashes
 * with fresh ones to find the first step that must run again. Every exit path saves the session's
 * state text, and each step runs inside a spending scope keyed by the session id.
 */
using System.IO;
using System.Text.Json;

namespace VideoWorkbench;

internal sealed class V4Workflow
{
    /// <summary>
    /// Lets the user confirm captions during step 2. When it is null or returns false, step 2 ends
    /// with a cancellation instead of going on with unconfirmed captions.
    /// </summary>
    private readonly Func<V4Session, CancellationToken, Task<bool>>? reviewCaptions;
    private readonly IV4CaptionRemoval? captionRemoval;
    private readonly IV4CaptionRecognizer? captionRecognizer;

    private readonly IV4CharacterEngine character;
    private readonly IDubbingSpeech speech;
    private readonly IDubbingScript script;
    /// <summary>
    /// Missing character, speech and script engines fall back to default implementations. The
    /// review callback, caption removal and recognizer stay null and are passed on as null.
    /// </summary>
    public V4Workflow(IV4CharacterEngine? characterEngine = null, IDubbingSpeech? speechEngine = null, IDubbingScript? scriptEngine = null, Func<V4Session, CancellationToken, Task<bool>>? reviewCaptions = null, IV4CaptionRemoval? captionRemoval = null, IV4CaptionRecognizer? captionRecognizer = null) { this.reviewCaptions = reviewCaptions; this.captionRemoval = captionRemoval; this.captionRecognizer = captionRecognizer; character = characterEngine ?? new V4CharacterEngine(); speech = speechEngine ?? new DubbingSpeech(); script = scriptEngine ?? new DubbingScript(); }
    internal async Task<string> RunAsync(V4Session session, Action<V4Progress> progress, CancellationToken token)
    {
        string? output = null;
        // Steps run from 0 to 3, and only step 3 returns a path, so output ends up as the exported
        // file. A step that throws stops the loop before any later step runs.
        for (int step = 0; step < 4; step++) output = await RunStepAsync(session, step, progress, token);
        return output ?? throw new IOException("转码导出没有返回成片，请保留任务后检查。");
    }
    internal async Task<string?> RunStepAsync(V4Session session, int step, Action<V4Progress> progress, CancellationToken token)
    {
        // Only 0 to 3 are valid, matching the four cases in the switch and the four fingerprint
        // slots.
        if (step is < 0 or > 3) throw new ArgumentOutOfRangeException(nameof(step));
        session.Validate();
        // Preconditions are checked before the spending scope opens and before any state is saved,
        // so a failed check leaves the session's state text unchanged.
        await RequireBeforeAsync(session, step, token);
        // The scope is disposed when the method returns, so it also covers the save in the finally
        // block.
        using var budget = Spending.Scope(session.Id);
        try
        {
            switch (step)
            {
                case 0:
                    // The "in progress" state is saved before any work starts, so an interrupted
                    // run leaves that state on disk.
                    session.State = "正在换人"; await session.SaveAsync(token); progress(new(0, session.EnableCharacter ? "正在准备本步换人" : "已跳过换人，保留原始画面"));
                    if (session.EnableCharacter) await CharacterAsync(session, message => progress(new(0, message)), token);
                    session.State = "换人步骤已完成";
                    break;
                case 1:
                    session.State = "正在换声音"; await session.SaveAsync(token); progress(new(1, session.EnableVoice ? "正在准备本步新配音" : "已跳过换声音，保留原声"));
                    // The voice input is frozen and saved before production, so a retry uses the
                    // same input. If captions can already recognize the session it uses
                    // VoiceInput, otherwise PictureInput.
                    if (session.EnableVoice) { session.FreezeVoiceInput(V4Captions.CanRecognize(session) ? session.VoiceInput : session.PictureInput); await session.SaveAsync(token); await V4VoiceProduction.RunAsync(session, message => progress(new(1, message)), token, speech, script); }
                    session.State = "声音步骤已完成";
                    break;
                case 2:
                    session.State = "正在处理字幕"; await session.SaveAsync(token); progress(new(2, "正在处理本步字幕，已生成配音保持不变"));
                    if (session.Captions?.Enabled == true)
                    {
                        // Recognition runs only when there are no cues yet; cues that already
                        // exist are kept and then reviewed.
                        if (session.Captions.Settings.Cues.Count == 0) await V4Captions.RecognizeAsync(session, message => progress(new(2, message)), token, captionRecognizer);
                        // 火山 MediaKit 同句翻译会按显示位置插入 \N，因此 generated/
                        // displayed 会自然不同。真正必须回到提案的是转录 Cues、
                        // 音频或雷达来源等“原声字幕语义”发生变化的情况。
                        if (!session.Captions.Confirmed || !V4Captions.IsCurrent(session, session.Captions))
                            if (reviewCaptions == null || !await reviewCaptions(session, token)) throw new OperationCanceledException("字幕尚未核对，已完成的画面和声音保留。", token);
                    }
                    // The review callback may take a long time, so cancellation and all
                    // earlier-step preconditions are checked again before the original caption
                    // area is processed.
                    token.ThrowIfCancellationRequested();
                    await RequireBeforeAsync(session, 2, token);
                    // Enabled captions must fit the original's duration and hash and still match
                    // the current voice; otherwise removal is refused.
                    if (session.Captions?.Enabled == true) { session.Captions.Validate(session.Original!.Project.Duration, session.OriginalHash); if (!V4Captions.IsCurrent(session, session.Captions)) throw new IOException("请先按当前声音核对字幕，再处理原字幕区域。"); }
                    // PrepareAsync is called even when captions are disabled.
                    await V4CaptionStages.PrepareAsync(session, message => progress(new(2, message)), token, captionRemoval);
                    if (session.Captions?.Enabled == true) V4Captions.Apply(session);
                    session.State = "字幕步骤已完成";
                    break;
                case 3:
                    session.State = "正在转码"; await session.SaveAsync(token); progress(new(3, "正在转码并检查成片"));
                    // Step 3 records its fingerprint and returns inside the switch, so it skips
                    // the shared ending below, which steps 0 to 2 use.
                    string output = await V4ExportProduction.RunAsync(session, (message, fraction) => progress(new(3, message, fraction)), token);
                    await RecordAsync(session, step, token);
                    progress(new(3, "成片已核对保存", 1));
                    return output;
            }
            // A cancellation that arrives after the work finished still stops the step before its
            // fingerprint is recorded, so the step is not marked done.
            token.ThrowIfCancellationRequested();
            await RecordAsync(session, step, token);
            progress(new(step, session.State, 1));
            return null;
        }
        catch (OperationCanceledException)
        {
            // Each exception type is mapped to a state text and then rethrown. The finally block
            // saves with CancellationToken.None so that state is written even when the token has
            // been cancelled.
            session.State = "已暂停"; throw;
        }
        catch (BudgetNotSubmittedException)
        {
            session.State = "待确认费用"; throw;
        }
        catch
        {
            session.State = "本步未完成，可保留任务继续"; throw;
        }
        finally { await session.SaveAsync(CancellationToken.None); }
    }
    /// <summary>
    /// Returns the index of the first step whose stored fingerprint no longer matches, clearing
    /// that slot and all later ones. For example, if steps 0 and 1 match but step 2's slot differs,
    /// slots 2 and 3 are cleared and 2 is returned. Failed preconditions throw instead of returning
    /// an index.
    /// </summary>
    internal async Task<int> RestoreStepAsync(V4Session session, CancellationToken token)
    {
        session.Validate();
        for (int step = 0; step < 4; step++)
        {
            // 软件设计：“用于恢复”不只比较媒体内部核对码，也比较本次任务在开关、字幕
            // 申请、语言和输出参数下的准备指纹。这样用户在原视频和前一步结果都正确时，
            // 修改开关或只改原始输入也不会被旧成片/旧字幕错误地判定为已完成。
            await RequireBeforeAsync(session, step, token);
            // 若前三步的输出和指纹全部仍然正确，应允许用户只修改“输出编码”后
            // 从导出步骤继续；而不是要求重新执行可计费且耗时的上游步骤。
            if (step == 3 && session.MatchesWizardFingerprints(await SignatureAsync(session, 2, token), 2)) return 3;
            var expected = await SignatureAsync(session, step, token);
            if (session.MatchesWizardFingerprints(expected, step)) continue;
            // 某一步的结果、开关或媒体前提已变更时，后续结果也不再可信。
            for (int cleared = step; cleared < session.WizardFingerprints.Length; cleared++) session.WizardFingerprints[cleared] = "";
            await session.SaveAsync(token);
            return step;
        }
        return 0;
    }
    /// <summary>
    /// Builds the character options from the only video clip; Single throws if there is no video
    /// clip or more than one. With a selected person, version 2 sends a cloud target whose box
    /// comes from the reference appearance. Other versions send copied embeddings with a full-frame
    /// box.
    /// </summary>
    internal static CharacterOptions CharacterOptionsFor(V4Session session)
    {
        var clip = session.Original!.Project.Clips.Single(clip => clip.Info.Kind == MediaKind.Video);
        var options = new CharacterOptions { ClipId = clip.Id, Photo = session.Photo, Box = [.. session.Box], FaceOnly = session.FaceOnly };
        if (session.SelectedPersonId.Length > 0)
        {
            // 多人截图的识别框只属于某张图片。换用目标人物时的框也随目标人物
            // 指纹一起保存；旧版媒体工具只收到嵌入向量，避免把错误人物发给服务。
            var target = V4People.Selected(session);
            options.TargetId = target.Id;
            if (session.People.Version == 2)
            {
                // 版本 2 的目标有自己的参考图、视点和识别框；向量只保留给旧
                // 模型与缓存兼容，不会反过来覆盖这里真正参与提交的截图上下文。
                var reference = target.Appearances.First(item => item.Frame == target.ReferenceFrame);
                options.CloudTarget = new V4CloudTarget
                {
                    Id = target.Id, Description = target.Description, Uncertainty = target.Uncertainty,
                    ReferenceFrame = target.ReferenceFrame, ReferenceAt = reference.At, Box = [.. reference.Box],
                    Ranges = [.. target.Ranges.Select(range => new V4PersonRange { Start = range.Start, End = range.End, View = range.View, Confirmed = range.Confirmed })]
                };
                options.Box = [.. reference.Box];
            }
            else
            {
                options.TargetEmbeddings = target.Embeddings.Select(vector => vector.ToArray()).ToArray();
                // .NET 的无参组件同时支持整人与“只换脸”。这里把会改变提交入参的
                // 目标人物、图片及 FaceOnly 一起放入页面指纹，避免换人后误用旧候选。
                options.Box = [0, 0, 1, 1];
            }
        }
        return options;
    }

    /// <summary>
    /// With a cloud target, an existing result whose stored fingerprint equals the version-2
    /// fingerprint is kept after its source hashes are verified. Otherwise the version-3
    /// fingerprint is used. Without a cloud target, the hash covers the original, the photo hash
    /// and FaceOnly, plus either the box or the target id and embeddings.
    /// </summary>
    internal static async Task<string> CharacterFingerprintAsync(V4Session session, CancellationToken token)
    {
        var options = CharacterOptionsFor(session);
        var clip = session.Original!.Project.Clips.Single(clip => clip.Info.Kind == MediaKind.Video);
        if (options.CloudTarget != null)
        {
            // 历史“单人/只换脸”任务尚未调用过新版远端识别，因此会建立并缓存版本 2 清单。
            // 这些既有获得人员决定仍可用于旧成片续跑；一旦用户需要更改选择，
            // 同一个指纹会不同，避免写穿已完成结果。
            if (session.CharacterResult != null)
            {
                string legacyFingerprint = await V4CloudCharacter.FingerprintAsync(clip, options, token, 2);
                if (session.CharacterFingerprint == legacyFingerprint)
                {
                    await V4CaptionStages.VerifyHashesAsync(session.CharacterSourceHashes, token);
                    return legacyFingerprint;
                }
            }
            return await V4CloudCharacter.FingerprintAsync(clip, options, token, 3);
        }
        CharacterReplacement.Validate(clip, options);
        string photoHash = await ProjectTransport.HashAsync(options.Photo, token);
        // 原始文件不变但目标换脸时，原画和选中框会同时相同。把目标嵌入向量、
        // 换脸范围和目标人物 Id 一起纳入指纹，才能明确拒绝旧本机换人结果。
        return options.TargetEmbeddings == null
            ? DubbingProject.Hash(JsonSerializer.Serialize(new { video = session.OriginalHash, photoHash, options.Box, options.FaceOnly }, JsonStore.Options))
            : DubbingProject.Hash(JsonSerializer.Serialize(new { video = session.OriginalHash, photoHash, targetId = options.TargetId, options.TargetEmbeddings, options.FaceOnly }, JsonStore.Options));
    }

    /// <summary>
    /// Reuses a stored result whose fingerprint matches and skips submitting again. Otherwise it
    /// generates a new result, puts it into the project, stores the fingerprint and hashes every
    /// library file so later steps can detect changed files.
    /// </summary>
    private async Task CharacterAsync(V4Session session, Action<string> progress, CancellationToken token)
    {
        var options = CharacterOptionsFor(session);
        string fingerprint = await CharacterFingerprintAsync(session, token);
        if (session.CharacterResult != null && session.CharacterFingerprint == fingerprint) { await V4CaptionStages.VerifyHashesAsync(session.CharacterSourceHashes, token); progress("复用已确认的换人结果，本步未重复提交"); return; }
        var clip = session.Original!.Project.Clips.Single(clip => clip.Info.Kind == MediaKind.Video);
        string output = await character.GenerateAsync(clip, options, Path.Combine(session.Folder, "换人"), progress, token);
        // For a cloud target, the stored fingerprint is computed from the generated output, not
        // the one checked above.
        if (options.CloudTarget != null) fingerprint = await V4CloudCharacter.ResultFingerprintAsync(clip, options, Path.Combine(session.Folder, "换人"), output, token);
        var project = await AdvancedProduction.ReplaceVideoAsync(session.Original.Project, clip.Id, output, false, token);
        var document = StudioStorage.Document(project, session.Original.AspectRatio, 0, session.Original.Library);
        await session.ApplyCharacterAsync(document);
        session.CharacterFingerprint = fingerprint;
        // Cleared first so that hashes of files from an earlier result's library do not remain.
        session.CharacterSourceHashes.Clear();
        foreach (var source in document.Library) session.CharacterSourceHashes[source.Path] = await ProjectTransport.HashAsync(source.Path, token);
        await session.SaveAsync(token);
    }
    /// <summary>
    /// The checks add up by step: the original's probe info and hash always; the character result
    /// from step 1; the voice from step 2; caption readiness and currency from step 3. Disabled
    /// stages are skipped.
    /// </summary>
    internal static async Task RequireBeforeAsync(V4Session session, int step, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var clip = session.Original!.Project.Clips.Single(clip => clip.Info.Kind == MediaKind.Video);
        if (await new Transcoder().ProbeAsync(clip.Source, token) != clip.Info || await ProjectTransport.HashAsync(clip.Source, token) != session.OriginalHash) throw new IOException("原视频发生变化，请找回原片或重新导入，已有结果保留。");
        if (step >= 1 && session.EnableCharacter)
        {
            if (session.CharacterResult == null || session.CharacterFingerprint != await CharacterFingerprintAsync(session, token)) throw new IOException("换人尚未按当前设置完成，请先完成第 1 步；不会自动提交换人。");
            await V4CaptionStages.VerifyHashesAsync(session.CharacterSourceHashes, token);
        }
        if (step >= 2 && session.EnableVoice)
        {
            if (!V4Captions.CanRecognize(session)) throw new IOException("当前声音或台词已改变，请先完成第 2 步；不会自动生成或覆盖配音。");
            await V4CaptionStages.VerifyHashesAsync(session.VoiceSourceHashes, token);
        }
        if (step >= 3) { await V4CaptionStages.VerifyReadyAsync(session, token); if (session.Captions?.Enabled == true) { session.Captions.Validate(session.Original!.Project.Duration, session.OriginalHash); if (!V4Captions.IsCurrent(session, session.Captions)) throw new IOException("字幕与当前声音尚未核对，请完成第 3 步再导出。"); } }
    }
    /// <summary>
    /// Hashes JSON of only what each step hands on. Step 0 uses the original hash and the character
    /// setting. Steps 1 and 2 use the picture fingerprint plus the voice, or the captions, removal
    /// and cleaning data. Step 3 uses the export settings.
    /// </summary>
    private static async Task<string> SignatureAsync(V4Session session, int step, CancellationToken token)
    {
        if (step == 0) return DubbingProject.Hash(JsonSerializer.Serialize(new
        {
            session.OriginalHash,
            session.EnableCharacter,
            CharacterFingerprint = session.EnableCharacter ? await CharacterFingerprintAsync(session, token) : ""
        }, JsonStore.Options));
        // 后续步骤只识别“实际会交给下一步的媒体”。例如关闭换声音但开启字幕时，
        // 旧时间轴不含 voiceFingerprint，不能重复打开原视频并读音频。
        if (step == 1) return DubbingProject.Hash(JsonSerializer.Serialize(new { picture = session.PictureFingerprint, session.EnableVoice, voice = session.EnableVoice ? session.VoiceFingerprint : "" }, JsonStore.Options));
        if (step == 2) return DubbingProject.Hash(JsonSerializer.Serialize(new { picture = session.PictureFingerprint, captions = V4Captions.Fingerprint(session), removal = session.Captions == null ? null : new { session.Captions.Enabled, session.Captions.Confirmed, session.Captions.SourceFingerprint, session.Captions.Settings, session.Captions.RemoveOriginal, session.Captions.RemovalConfirmed, session.Captions.RemovalBox }, cleaning = session.Captions?.RemoveOriginal == true ? V4CaptionStages.CleaningFingerprint(session) : "" }, JsonStore.Options));
        return DubbingProject.Hash(JsonSerializer.Serialize(new { session.ExportFingerprint, session.OutputAspect, session.EnhanceClarity, session.ExportShortSide, session.ExportRate, session.ExportQuality }, JsonStore.Options));
    }
    private static async Task RecordAsync(V4Session session, int step, CancellationToken token)
    {
        string fingerprint = await SignatureAsync(session, step, token);
        // If this step's fingerprint changed, later slots are cleared. For example, re-running
        // step 1 with a different voice empties slots 2 and 3, so captions and export must run
        // again.
        if (session.WizardFingerprints[step] != fingerprint) for (int cleared = step + 1; cleared < 4; cleared++) session.WizardFingerprints[cleared] = "";
        session.WizardFingerprints[step] = fingerprint;
        await session.SaveAsync(CancellationToken.None);
    }
}

/*
 * Prepares, reuses or recognizes caption cues for a session and keeps them bound to the exact
 * sound they were timed against. Cue timing comes from one of four places, tried in this order:
 * finished dubbing clips, saved original-voice role lines, captions already in the project, and
 * finally a cloud recognition call. Fingerprint hashes the audible mix, and IsCurrent compares
 * that hash with the one stored in the caption state, so any change to the sound marks saved
 * captions as stale. Apply, ExportSrtAsync and RecognizeAsync refuse to use stale captions.
 * CleanAsync is a separate path that sends one confirmed on-screen region to a cloud service to
 * remove burned-in subtitles.
 */
using System.IO;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace VideoWorkbench;

internal static partial class V4Captions
{
    /// <summary>
    /// Hands back the Presets array itself, typed as a read-only list, so the order here matches
    /// the order in Presets.
    /// </summary>
    internal static IReadOnlyList<string> StyleIds => Presets;

    /// <summary>
    /// Resets every style field to the preset's defaults, so any earlier manual styling is
    /// overwritten. Unknown preset ids are rejected before anything changes.
    /// </summary>
    internal static void StyleApply(V4CaptionState state, string preset)
    {
        if (!Presets.Contains(preset)) throw new IOException("请选择简洁、逐字、角色或底板字幕样式。");
        var o = state.Settings;
        // Banner is the only preset that gets a smaller font (48), sits higher (145), has no
        // outline and no motion. Karaoke differs from the others only in its accent color.
        o.Style = preset; o.Visible = true; o.Font = "Microsoft YaHei UI"; o.Size = preset == "banner" ? 48 : 52;
        o.Bottom = preset == "banner" ? 145 : 120; o.TextColor = "#FFFFFF"; o.Accent = preset == "karaoke" ? "#D8DEFF" : "#B8CAFF";
        o.OutlineColor = "#17213A"; o.OutlineSize = preset == "banner" ? 0 : 3; o.Opacity = 1;
        o.Motion = new(preset == "banner" ? "none" : "fade", .08, .15);
    }

    /// <summary>
    /// Decides whether the selected sound has timing that can be trusted for captions. With voice
    /// replacement off, the original audio always qualifies. With it on, the saved voice
    /// fingerprint must match a value recomputed from the current settings.
    /// </summary>
    internal static bool CanRecognize(V4Session session)
    {
        if (!session.EnableVoice) return true;
        if (session.VoiceResult is null || !V4RoleVoices.IsHash(session.VoiceFingerprint)) return false;
        // In role mode, the role setup must also be confirmed, and its fingerprint is recomputed
        // from the role configuration.
        if (session.RoleVoices?.Enabled == true)
            return session.RoleVoices.Confirmed && session.VoiceFingerprint == V4RoleVoices.Fingerprint(session, session.RoleVoices);
        var input = session.VoiceInput;
        var script = session.Script.Trim();
        var options = new DubbingOptions { Model = session.SpeechModel, Voice = new DubbingVoice(session.VoiceId, session.VoiceName, session.VoiceOfficial), Speed = session.VoiceSpeed };
        // The anonymous object's property names and order feed the hash. Renaming or reordering
        // them changes every expected value, so all stored fingerprints would stop matching.
        var expected = DubbingProject.Hash(JsonSerializer.Serialize(new { v = 1, input.Project, Script = script, options.Model, options.Voice, options.Speed }, JsonStore.Options));
        // An empty trimmed script never qualifies, even when the hashes match.
        return script.Length > 0 && session.VoiceFingerprint == expected;
    }

    /// <summary>
    /// Works on a clone, so callers can change the returned document without touching the session.
    /// </summary>
    private static CompositionDocument SoundDocument(V4Session session) =>
        !CanRecognize(session) ? throw new IOException("当前选择了换声音，请先开始处理并生成新配音，再核对字幕；软件不会把原声时序直接套到尚未完成的新配音上。") :
        session.EnableVoice ? session.VoiceResult!.Clone() : session.Original.Clone();

    /// <summary>
    /// Only audible material is hashed: unmuted tracks and clips with volume above zero, and clips
    /// that actually carry audio. Muting a silent-video clip leaves the hash unchanged, but a
    /// change in trim, position, fades, volume, file size or modified time changes it.
    /// </summary>
    internal static string Fingerprint(V4Session session)
    {
        var document = SoundDocument(session);
        var tracks = document.Project.Tracks.Where(track => !track.Muted && track.Volume > 0).Select(track => new
        {
            track.Id,
            track.Volume,
            track.AudioRole,
            Clips = track.Clips.Where(clip => !clip.Muted && clip.Volume > 0 && clip.Info.AudioTracks > 0)
                .Select(clip => new { clip.Id, clip.Source, bytes = clip.Info.Bytes, modified = clip.Info.ModifiedTicks, clip.At, clip.Start, clip.End, clip.Reversed, clip.Volume, clip.FadeIn, clip.FadeOut })
        });
        // pair is an empty string in original mode. This keeps stale voice fingerprints from
        // affecting the hash when voice replacement is off.
        return DubbingProject.Hash(JsonSerializer.Serialize(new
        {
            v = 1,
            session.OriginalHash,
            mode = session.EnableVoice ? "current" : "original",
            pair = session.EnableVoice ? session.VoiceFingerprint : "",
            document.Project.Duration,
            tracks
        }, JsonStore.Options));
    }

    /// <summary>
    /// A caption state counts as current only if the sound mix hash and the recorded source mode
    /// both match. Switching between original and current sound invalidates it even when the audio
    /// happens to be identical.
    /// </summary>
    internal static bool IsCurrent(V4Session session, V4CaptionState state) =>
        CanRecognize(session) && state.SourceFingerprint == Fingerprint(session) && state.RecognitionSource == (session.EnableVoice ? "current" : "original");

    /// <summary>
    /// Splits each line into pieces of at most 160 UTF-16 chars and shares the line's time span out
    /// in proportion to character count. Example: a 400-char line from 0 to 10 s gives pieces of
    /// 160, 160 and 80 chars, timed 0–4, 4–8 and 8–10 s.
    /// </summary>
    internal static List<CaptionCue> FromLines(IEnumerable<CaptionCue> lines)
    {
        var cues = new List<CaptionCue>();
        foreach (var line in lines)
        {
            // Lines with empty text, non-finite times or less than 0.034 s of duration reject the
            // whole batch, not just the bad line.
            if (string.IsNullOrEmpty(line.Text) || !double.IsFinite(line.Start) || !double.IsFinite(line.End) || line.End - line.Start < .034)
                throw new IOException("字幕来源的文字或时间无效。");
            var pieces = new List<string>();
            for (var index = 0; index < line.Text.Length;)
            {
                var length = Math.Min(160, line.Text.Length - index);
                // Shortens the piece by one char when the cut would fall between a surrogate pair,
                // so no emoji or rare character is split in half.
                if (index + length < line.Text.Length && char.IsHighSurrogate(line.Text[index + length - 1]) && char.IsLowSurrogate(line.Text[index + length])) length--;
                pieces.Add(line.Text.Substring(index, length)); index += length;
            }
            var position = 0;
            for (var segment = 0; segment < pieces.Count; segment++)
            {
                // ClipId is always cleared, so output cues are tied to the timeline rather than to
                // a source clip.
                var cue = line.Clone(); cue.ClipId = Guid.Empty; cue.Text = pieces[segment];
                if (pieces.Count > 1)
                {
                    // The first piece keeps the line's id. Later pieces get an id taken from the
                    // first 16 bytes of the hash of the line id plus the segment index, so
                    // splitting the same line again yields the same ids.
                    cue.Id = segment == 0 ? line.Id : new Guid(Convert.FromHexString(DubbingProject.Hash(line.Id.ToString("N") + "|" + segment)).AsSpan(0, 16));
                    cue.Start = line.Start + (line.End - line.Start) * position / line.Text.Length;
                    cue.End = line.Start + (line.End - line.Start) * (position + pieces[segment].Length) / line.Text.Length;
                    // Word timings no longer fit a sub-span, so they are dropped and the cue is
                    // marked as estimated.
                    cue.Words.Clear(); cue.TimingSource = "estimated"; cue.Keywords = "";
                }
                // Dense text can leave a piece too short. For example, a 400-char line spanning
                // 0.05 s gives the last 80-char piece 0.01 s, and this throws.
                if (cue.End - cue.Start < .034) throw new IOException("这段文字过密，拆分后没有足够的字幕时间。原文保留，请手动调整时间后继续。");
                cues.Add(cue); position += pieces[segment].Length;
            }
        }
        // The count is checked after splitting, so 1500 short lines can still fail if some of them
        // split.
        if (cues.Count is < 1 or > 1500) throw new IOException("字幕拆分后需为 1 至 1500 句，原文未丢弃，请先整理台词。");
        return cues;
    }

    /// <summary>
    /// Only one recognition runs at a time across the whole process, so two sessions never submit
    /// or save in parallel.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1);
    internal static readonly string[] Presets = ["clean", "karaoke", "speaker", "banner"];

    internal static async Task<V4CaptionState> RecognizeAsync(V4Session session, Action<string> progress, CancellationToken token, IV4CaptionRecognizer? recognizer = null)
    {
        // Waiting honors cancellation, and the gate is released only after it has been acquired.
        await Gate.WaitAsync(token);
        try
        {
            session.Validate();
            var basis = SoundDocument(session);
            basis.Validate();
            var currentFingerprint = Fingerprint(session);
            var source = session.EnableVoice ? "current" : "original";
            var existing = session.Captions;
            if (existing is not null)
            {
                existing.ValidateForStorage(session.Original.Project.Duration, session.OriginalHash);
                // Saved cues are reused only while they still match the current sound. A stale set
                // throws instead of being silently replaced, so manual edits survive.
                if (existing.Settings.Cues.Count > 0)
                {
                    if (!IsCurrent(session, existing))
                        throw new IOException("声音来源或配音时序已改变，原字幕与人工修改仍保留。请在字幕设置中明确选择重新整理后，再识别当前声音。");
                    progress("复用已保存的字幕和人工校对，不重复识别");
                    return existing.Clone();
                }
                // An empty state that is still pending means an earlier submission may already
                // have been billed, so it is never resubmitted automatically.
                if (existing.RecognitionPending) throw new IOException("上次字幕识别的提交结果尚未确认，请先在 MiniMax 核对，或手动导入已确认的字幕；不会自动重复提交。");
            }
            // Source files are checked before any reuse path, so cues are never built on changed
            // media.
            await VerifySourcesAsync(session, basis, token);
            // Starting from a clone of the saved state keeps style settings and other fields.
            // Confirmed is reset because the timing source is being rebuilt.
            var state = session.Captions?.Clone() ?? new();
            state.OriginalHash = session.OriginalHash; state.Duration = session.Original.Project.Duration;
            state.SourceFingerprint = currentFingerprint; state.RecognitionSource = source; state.Confirmed = false;
            List<CaptionCue>? generated = null;
            if (session.EnableVoice)
            {
                progress("正在从已完成的配音任务读取真实句子时间，不重新识别或生成声音");
                generated = await GeneratedCuesAsync(session, basis, token);
                state.TimingNote = "句子起止来自已生成的实际配音；长句分段和没有词时间的逐字高亮按字数估算，请试听核对。";
            }
            else if (session.RoleVoices is { RecognitionPending: false } roles && roles.Lines is { Count: > 0 })
            {
                roles.ValidateForStorage(session.Original.Project.Duration, session.OriginalHash);
                generated = FromLines(roles.Lines.Select(line => new CaptionCue { Id = line.Id, Start = line.Start, End = line.End, Text = line.Text, Speaker = line.Role, TimingSource = "speech" }));
                state.TimingNote = "复用已保存的原声角色台词；句子时间来自识别，长句拆分和逐字高亮按字数估算，请试听核对。";
                state.RawRecognitionJson = roles.RawRecognitionJson; state.TraceId = roles.TraceId;
            }
            else if (basis.Project.Captions.Cues.Count > 0)
            {
                // Existing project captions are moved to timeline positions. Word timings are
                // shifted by the same offset so they stay aligned within each cue.
                generated = FromLines(CaptionTiming.Project(basis.Project).Select(projected =>
                {
                    var cue = projected.Cue.Clone();
                    CaptionEvidence.Shift(cue, projected.Start - cue.Start); cue.End = projected.End;
                    // Word timings from a reversed clip would run backwards, so they are dropped
                    // and the cue is marked as estimated.
                    if (basis.Project.Clips.Any(clip => clip.Id == cue.ClipId && clip.Reversed)) { cue.Words.Clear(); cue.TimingSource = "estimated"; }
                    cue.ClipId = Guid.Empty; return cue;
                }));
                state.TimingNote = "复用已有可编辑字幕，原文字、时间与人工修改保留。";
            }
            if (generated is not null)
            {
                // Events are cleared because they belong to the old cue set. Validation runs
                // before saving, so an invalid state never reaches disk.
                state.Settings.Cues = generated; state.Settings.Events.Clear(); state.RecognitionPending = false; state.ValidateForStorage(session.Original.Project.Duration, session.OriginalHash);
                await SaveResultAsync(session, state);
                progress("字幕已准备好，请核对文字、时间和样式");
                return state.Clone();
            }
            // In original mode, a pending submission at either the session or the role level
            // blocks a second submission through this entry point.
            if (!session.EnableVoice && (session.RecognitionPending || session.RoleVoices?.RecognitionPending == true)) throw new IOException("同一原声的识别提交尚未确认，请先核对服务记录或导入字幕，不会换入口重复识别。");
            // The 500 s limit is checked on the project duration before any audio is rendered, and
            // again on the rendered file below.
            if (basis.Project.Duration > 500) throw new IOException("云端字幕识别单次支持 500 秒以内的声音。请剪短或导入已有字幕，软件不会自动截断。");
            if (recognizer is null)
            {
                AiAccountSetup.Ensure(AiService.MiniMax, token);
                recognizer = new MiniMaxCaptionRecognizer(AiAccountSetup.Key(AiService.MiniMax));
            }
            if (!V4RoleVoices.IsHash(recognizer.AccountHash)) throw new IOException("字幕识别账号记录无效，尚未提交。");
            // Each distinct sound mix gets its own working subfolder, named after the first 20
            // chars of its fingerprint.
            var folder = Path.Combine(session.Folder, "字幕", currentFingerprint[..20]);
            Directory.CreateDirectory(folder);
            var temp = new DubbingProject { Original = basis.Project.Clone(), Folder = folder };
            temp.Options = new() { RequireRewrite = false };
            progress("正在准备当前声音的字幕识别音轨");
            var audio = await DubbingProduction.RecognitionAudioAsync(temp, token);
            var audioInfo = await new Transcoder().ProbeAsync(audio, token);
            if (audioInfo.Duration > 500 || new FileInfo(audio).Length > 50_000_000) throw new IOException("字幕识别音轨超过 500 秒或 50 MB，尚未提交。");
            // The audio hash and account hash are recorded and pending is set before submission.
            // If the process dies mid-request, the next run sees a pending state and refuses to
            // submit again.
            var pendingState = state; pendingState.PendingHash = await ProjectTransport.HashAsync(audio, token); pendingState.PendingAccountHash = recognizer.AccountHash; pendingState.RecognitionPending = true;
            // Sources are checked once more right before saving the pending marker, covering
            // changes made while the audio was being rendered.
            await VerifySourcesAsync(session, basis, token); await SaveResultAsync(session, state);
            try
            {
                progress("MiniMax 正在识别字幕原文与时间");
                var result = await recognizer.RecognizeAsync(audio, token);
                state.RawRecognitionJson = result.RawJson; state.TraceId = result.TraceId;
                // The returned duration must be within 0.25 s of the project. For example, 120.3 s
                // against 120 s is rejected.
                if (!double.IsFinite(result.Duration) || Math.Abs(result.Duration - basis.Project.Duration) > .25 || result.Segments is null || result.Segments.Count == 0)
                    throw new V4CaptionRecognitionException("字幕返回的声音时长或句子范围与当前任务不一致。", result.RawJson);
                state.Settings.Cues = FromLines(result.Segments.Select(segment => new CaptionCue { Start = segment.Start, End = segment.End, Text = segment.Text, Speaker = segment.Speaker, TimingSource = "speech" }));
                state.Settings.Events.Clear(); state.TimingNote = "句子时间来自云端识别；长句拆分和没有词时间的逐字高亮为估算，请试听核对。"; state.RecognitionPending = false; state.Confirmed = false;
                state.ValidateForStorage(session.Original.Project.Duration, session.OriginalHash);
                // The cues are already assigned when this check throws, so the catch below saves
                // them with pending left false.
                if (Fingerprint(session) != currentFingerprint) throw new IOException("处理期间声音设置发生变化，已返回的字幕保留，请重新核对当前任务。");
                await SaveResultAsync(session, state); progress("字幕识别完成，请校对后确认"); return state.Clone();
            }
            catch (BudgetNotSubmittedException ex)
            {
                // Nothing was submitted, so the pending markers are cleared to allow a later
                // retry.
                state.RecognitionPending = false; state.PendingHash = ""; state.PendingAccountHash = "";
                await SaveResultAsync(session, state);
                // Rethrows with the original stack trace. The trailing throw is only there to
                // satisfy flow analysis.
                ExceptionDispatchInfo.Capture(ex).Throw(); throw;
            }
            catch (V4CaptionRecognitionException ex)
            {
                // The raw response is kept for inspection, and the state stays pending because the
                // request did reach the service.
                state.RawRecognitionJson = ex.Response; state.Settings.Cues.Clear(); state.RecognitionPending = true;
                await SaveResultAsync(session, state);
                ExceptionDispatchInfo.Capture(ex).Throw(); throw;
            }
            catch (Exception ex)
            {
                state.Confirmed = false;
                // Pending is restored only when no cues were kept. A state holding returned cues
                // stays non-pending.
                if (state.Settings.Cues.Count == 0) state.RecognitionPending = true;
                await SaveResultAsync(session, state);
                ExceptionDispatchInfo.Capture(ex).Throw(); throw;
            }
        }
        finally { Gate.Release(); }
    }

    /// <summary>
    /// Swaps the new state into the session and persists it. If saving fails, the previous captions
    /// are put back so the in-memory session matches what is on disk.
    /// </summary>
    private static async Task SaveResultAsync(V4Session session, V4CaptionState state)
    {
        var previous = session.Captions;
        session.Captions = state.Clone();
        try { await session.SaveAsync(); }
        catch { session.Captions = previous; throw; }
    }

    /// <summary>
    /// Compares each library file's fresh probe with its stored info, rehashes the original video,
    /// and in voice mode rehashes every saved dubbing file.
    /// </summary>
    private static async Task VerifySourcesAsync(V4Session session, CompositionDocument source, CancellationToken token)
    {
        foreach (var info in source.Library)
            if (await new Transcoder().ProbeAsync(info.Path, token) != info) throw new IOException("字幕来源素材已变化，请先检查任务。");
        // First throws if the original project has no video clip.
        if (await ProjectTransport.HashAsync(session.Original.Project.Clips.First(clip => clip.Info.Kind == MediaKind.Video).Source, token) != session.OriginalHash) throw new IOException("原视频 SHA256 已变化，尚未识别或应用字幕。");
        if (session.EnableVoice)
            foreach (var pair in session.VoiceSourceHashes)
                if (!File.Exists(pair.Key) || await ProjectTransport.HashAsync(pair.Key, token) != pair.Value) throw new IOException("已保存的新配音发生变化，尚未套用字幕。");
    }

    private static async Task<List<CaptionCue>> GeneratedCuesAsync(V4Session session, CompositionDocument basis, CancellationToken token)
    {
        // Keyed by clip id, so a duplicate id across dubbing tracks makes ToDictionary throw.
        var clips = basis.Project.Tracks.Where(track => !track.Muted && basis.Project.DubbingTracks.Contains(track.Id)).SelectMany(track => track.Clips).ToDictionary(clip => clip.Id);
        var cues = new List<CaptionCue>();
        if (session.RoleVoices?.Enabled == true)
        {
            foreach (var line in session.RoleVoices.Lines)
                if (!clips.TryGetValue(line.Id, out var clip) || clip.Muted || Math.Abs(clip.At - line.Start) > .001) throw new IOException("角色配音时间与已确认台词不一致，请先完成当前角色声音处理。");
                else cues.Add(new() { Id = line.Id, Start = clip.At, End = clip.TimelineEnd, Text = line.Text, Speaker = line.Role, TimingSource = "speech" });
        }
        else
        {
            var task = basis.Project.DubbingTask;
            // Appending the separator before the prefix test stops a sibling folder whose name
            // merely begins with the session folder name from passing.
            if (!Path.IsPathFullyQualified(task) || !File.Exists(task) || !Path.GetFullPath(task).StartsWith(Path.GetFullPath(session.Folder) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new IOException("当前新配音的逐句记录缺失，不能猜测字幕时间。请保留任务后重新检查。");
            foreach (var sentence in (await DubbingProject.LoadAsync(task)).Sentences)
            {
                token.ThrowIfCancellationRequested();
                // A sentence is accepted only if it was generated from unchanged text, its clip
                // plays the same file, and the clip matches within 1 ms for start and 30 ms for
                // duration.
                if (sentence.State != "已生成" || sentence.GeneratedText != sentence.Text || !clips.TryGetValue(sentence.Id, out var clip) || clip.Source != sentence.AudioFile || Math.Abs(clip.At - sentence.At) > .001 || Math.Abs(clip.Duration - sentence.Duration) > .03)
                    throw new IOException("新配音的实际音频与逐句时间不一致，字幕未自动猜测。");
                cues.Add(new() { Id = sentence.Id, Start = clip.At, End = clip.TimelineEnd, Text = sentence.Text, Speaker = sentence.Speaker, TimingSource = "speech" });
            }
        }
        return FromLines(cues);
    }

    internal static CompositionDocument Apply(V4Session session)
    {
        // Picture stages are always applied. Captions are added only when present and enabled.
        var document = V4CaptionStages.ApplyPicture(session);
        var captions = session.Captions;
        if (captions is null || !captions.Enabled) return document;
        captions.Validate(session.Original.Project.Duration, session.OriginalHash);
        // Stale captions block export instead of being exported against different sound.
        if (!IsCurrent(session, captions)) throw new IOException("当前声音或台词时间已改变，原字幕与人工修改已保留；请重新核对字幕后再导出。");
        // Forces visibility on the copy and resolves bindings before validation, so the session's
        // own settings stay untouched.
        document.Project.Captions = captions.Settings.Clone(); document.Project.Captions.Visible = true; CaptionBindings.Resolve(document.Project); document.Validate();
        return document;
    }

    internal static async Task ExportSrtAsync(V4Session session, string output, CancellationToken token)
    {
        var document = Apply(session);
        if (document.Project.Captions.Cues.Count == 0) throw new IOException("请先准备并确认可导出的字幕。");
        // The UTF-8 encoder is created with a byte order mark.
        await File.WriteAllTextAsync(Path.GetFullPath(output), CaptionRenderer.Srt(document.Project), new UTF8Encoding(true), token);
    }

    internal static async Task<CompositionDocument> CleanAsync(CompositionDocument input, V4CaptionState state, string folder, Action<string> progress, CancellationToken token, IV4CaptionRemoval? engine = null)
    {
        input.Validate(); state.ValidateForStorage(state.Duration, state.OriginalHash);
        // Both the enable flag and the confirmed region are required before anything is sent.
        if (!state.RemoveOriginal || !state.RemovalConfirmed) throw new IOException("请先启用清除原字幕，并在画面中框选确认区域，尚未发起云端处理。");
        var clips = input.Project.Clips.Where(clip => clip.Info.Kind == MediaKind.Video).ToArray();
        // Only projects with exactly one video clip between 2 and 120 s are accepted.
        if (clips.Length != 1 || clips[0].Duration is < 2 or > 120) throw new IOException("原字幕云端清除支持单个 2 秒至 2 分钟的视频，长内容请先剪短。");
        var clip = clips[0];
        if (await new Transcoder().ProbeAsync(clip.Source, token) != clip.Info) throw new IOException("要清除字幕的画面来源已变化，尚未提交。");
        var sourceHash = await ProjectTransport.HashAsync(clip.Source, token);
        progress("典名云端正在自然修复已确认的原字幕区域，原声音保留");
        var output = await (engine ?? new CloudRemoval()).CleanAsync(clip, [.. state.RemovalBox], Path.GetFullPath(folder), progress, token);
        token.ThrowIfCancellationRequested();
        // The source is hashed before and after the cloud call, so a file changed during
        // processing is never replaced with a result built from the old file.
        if (await ProjectTransport.HashAsync(clip.Source, token) != sourceHash) throw new IOException("处理期间原素材发生变化，清除结果未应用。");
        var project = await AdvancedProduction.ReplaceVideoAsync(input.Project, clip.Id, output, false, token, false);
        var result = input.Clone(); result.Project = project;
        // DistinctBy keeps the first entry per path, ignoring case, so existing library infos win
        // over new ones with the same path.
        result.Library = input.Library.Concat(project.Clips.Select(item => item.Info)).DistinctBy(info => info.Path, StringComparer.OrdinalIgnoreCase).ToList();
        result.Validate(); return result;
    }

    private sealed class CloudRemoval : IV4CaptionRemoval
    {
        /// <summary>
        /// Passes fixed values for the two trailing options of the shared removal routine.
        /// </summary>
        public Task<string> CleanAsync(CompositionClip clip, double[] box, string folder, Action<string> progress, CancellationToken token) =>
            CloudSubtitleRemoval.CleanAsync(clip, box, folder, progress, token, false, 0d);
    }

    private sealed partial class MiniMaxCaptionRecognizer : IV4CaptionRecognizer
    {
        /// <summary>
        /// One shared client for all instances, with redirects disabled and an 8-minute timeout. A
        /// client can also be supplied per instance.
        /// </summary>
        private static readonly HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(8) };
        private readonly string key;
        private readonly HttpClient? suppliedClient;

        public MiniMaxCaptionRecognizer(string key, HttpClient? suppliedClient = null)
        {
            this.key = key;
            this.suppliedClient = suppliedClient;
        }

        /// <summary>
        /// Hashes the trimmed key. This is the value recorded as PendingAccountHash in place of the
        /// key itself.
        /// </summary>
        public string AccountHash => DubbingProject.Hash(key.Trim());
    }
}

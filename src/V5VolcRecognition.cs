/*
 * Runs cloud speech recognition for a short-drama source video and turns the reply into dialogue
 * segments and word-timed caption cues on the source. RecognizeAsync checks the source file, tries
 * a saved reply and then a shared cache, and otherwise extracts an MP3 track, uploads it, submits
 * it and stores the reply before ApplyAsync validates and applies it. Sources longer than
 * SegmentSeconds go through RecognizeSegmentsAsync, which cuts the audio at silences, recognizes
 * each part and merges them through MergeParts. Each risky step is written to JSON state files
 * before it happens, so a restart resumes or refuses instead of paying for a second submission.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace VideoWorkbench;

internal static class V5VolcRecognition
{
    /// <summary>
    /// Written into every saved record and checked on load; raising it makes all earlier audio,
    /// segment and result records fail their checks.
    /// </summary>
    private const int Revision = 1;
    /// <summary>
    /// Longest span in seconds that one recognition request covers; longer sources are split into
    /// parts of at most this length.
    /// </summary>
    internal const double SegmentSeconds = 480;
    /// <summary>
    /// One single-slot semaphore per work folder, keyed without regard to case, so only one
    /// recognition runs at a time for a given fingerprint within this process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new(StringComparer.OrdinalIgnoreCase);
    internal static string Fingerprint(V4ShortDramaSource source)
    {
        // The hash covers the provider settings plus the source content hash and duration, so any
        // change to the file or to these settings gives a new fingerprint and a new work folder.
        string value = Hash(new { Kind = 1, Provider = "volcengine", Resource = "volc.seedasr.auc", source.Hash, source.Info.Duration, Language = "auto", WordTimings = true });
        // A non-empty attempt id is hashed on top of the base value, so each explicit new attempt
        // gets its own fingerprint and folder.
        return source.SpeechAttemptId.Length == 0 ? value : Hash(new { Base = value, source.SpeechAttemptId });
    }
    /// <summary>
    /// True when the stored fingerprint matches, or when the raw record is between 2 and 64,000,000
    /// characters and parses as a JSON object whose Provider is "volcengine"; &amp;&amp; binds
    /// tighter than ||.
    /// </summary>
    internal static bool IsSource(V4ShortDramaSource source) => source.SpeechFingerprint == Fingerprint(source) || source.SpeechRaw.Length is >= 2 and <= 64_000_000 && JsonProbe(source.SpeechRaw);
    /// <summary>
    /// Persisted record of one extracted audio file and its upload. RelayPending is set before an
    /// upload starts, RelayRemoved after the uploaded copy is deleted.
    /// </summary>
    private sealed class AudioInput { public int Version { get; set; } = Revision; public string SourceHash { get; set; } = ""; public double SourceSeconds { get; set; } public string Path { get; set; } = ""; public string Hash { get; set; } = ""; public double Seconds { get; set; } public string RelayId { get; set; } = ""; public string RelayUrl { get; set; } = ""; public bool RelayPending { get; set; } public bool RelayRemoved { get; set; } }
    /// <summary>
    /// Persisted state of a segmented run; Parts must stay numbered from 1 and cover the source in
    /// order without gaps.
    /// </summary>
    private sealed class RecognitionParts { public int Revision { get; set; } = V5VolcRecognition.Revision; public string Fingerprint { get; set; } = ""; public List<RecognitionPart> Parts { get; set; } = []; }
    /// <summary>
    /// One span of the source, in seconds from its start, with its audio, its result and a hash of
    /// that result; Pending marks a part whose request may already have been submitted.
    /// </summary>
    private sealed class RecognitionPart { public int Number { get; set; } public double Start { get; set; } public double End { get; set; } public AudioInput? Audio { get; set; } public bool Pending { get; set; } public VolcSpeechRecognitionResult? Result { get; set; } public string ResultHash { get; set; } = ""; }
    /// <summary>
    /// Envelope stored in SpeechRaw and in the shared cache; ResultHash is recomputed on load to
    /// detect any edit to Result.
    /// </summary>
    private sealed class SavedResult { public int Version { get; set; } = Revision; public string Provider { get; set; } = "volcengine"; public string SourceHash { get; set; } = ""; public double SourceSeconds { get; set; } public string ResultHash { get; set; } = ""; public VolcSpeechRecognitionResult Result { get; set; } = new(); }

    /// <summary>
    /// The optional client, upload and remove delegates replace the default speech client and relay
    /// calls when given. Every exit path leaves the source's speech state saved to the session.
    /// </summary>
    internal static async Task RecognizeAsync(V4ShortDramaSession session, V4ShortDramaSource source, Action<string> progress, CancellationToken token, IVolcSpeechClient? client = null, Func<string, CancellationToken, Task<(string RelayId, string RelayUrl)>>? upload = null, Func<string, CancellationToken, Task>? remove = null)
    {
        // The source file is checked against its stored hash and probe info before anything else,
        // so a changed video stops here.
        ArgumentNullException.ThrowIfNull(session); ArgumentNullException.ThrowIfNull(source); ArgumentNullException.ThrowIfNull(progress); await VerifySourceAsync(source, token);
        // Existing dialogue or cues, including manual edits, are never overwritten.
        if (source.Cues.Count > 0 || source.DialogueSegments.Count > 0) { progress("已有对白和人工修改保持不变，没有重新识别"); return; }
        string fingerprint = Fingerprint(source);
        // Captured before this run changes any state: true only when an earlier run had already
        // marked the source pending, and it is passed to the client as ResumeOnly.
        bool resumeOnly = source.SpeechPending;
        // A pending submission under a different fingerprint belongs to another attempt, so the
        // run stops rather than submit again.
        if (source.SpeechPending && source.SpeechFingerprint != fingerprint) throw new IOException("原任务有另一份尚未确认的语音提交，不能自动改投火山重复收费；请先核对原答复，或新建明确的火山任务。");
        // The first 24 hex characters of the fingerprint name the work folder; all state files for
        // this attempt live there.
        string folder = Path.Combine(session.Folder, "火山云端对白", fingerprint[..24]); Directory.CreateDirectory(folder);
        // WaitAsync with a zero timeout returns false at once when another call holds the folder,
        // so a second call fails instead of queuing.
        SemaphoreSlim gate = Gates.GetOrAdd(folder, _ => new SemaphoreSlim(1, 1));
        if (!await gate.WaitAsync(0, token)) throw new IOException("这份火山对白正在准备或恢复，请等待后继续。");
        try
        {
            // Opened with FileShare.None and held until the method exits, so another process
            // opening the same lock file fails while this run is active.
            await using var sourceLock = new FileStream(Path.Combine(folder, "source.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            // A reply already stored on the source is re-validated and applied without any network
            // call.
            if (source.SpeechRaw.Length > 0 && IsSource(source)) { await ApplyAsync(session, source, ParseSaved(source.SpeechRaw, source), progress, token); return; }
            // The cross-session cache is skipped while a submission is pending, because that
            // submission still has to be resumed.
            if (!source.SpeechPending && await RestoreSharedAsync(session, source, progress, token)) return;
            // A stored retryable failure is rethrown rather than resubmitted; only a successful
            // ApplyAsync clears SpeechFailure.
            if (source.SpeechFailure is { CanRetry: true } retry) throw new V5SourceRecognitionFailureException(source.Id, source.Number, retry);
            if (source.SpeechState == "无清晰对白") { progress("原片此前未识别到清晰对白，不重复请求；可以导入字幕或按画面选段"); return; }
            // With no audio track the source is marked as having no clear dialogue and nothing is
            // uploaded.
            if (source.Info.AudioTracks == 0) { source.SpeechState = "无清晰对白"; source.SpeechPending = false; await session.SaveAsync(token); progress("原片没有音轨，未提交火山识别"); return; }
            // Long sources take the segmented path unless a single-file audio record already
            // exists, so a run begun in single mode keeps that mode on resume.
            if (source.Info.Duration > SegmentSeconds && !File.Exists(Path.Combine(folder, "audio-input.json")))
            {
                // A pending source without segment state cannot tell which parts were submitted,
                // so the run stops.
                if (source.SpeechPending && !File.Exists(Path.Combine(folder, "segmented-input.json"))) throw new IOException("原识别仍待确认但分段凭据缺失，不会创建第二份收费任务。");
                await RecognizeSegmentsAsync(session, source, folder, fingerprint, progress, token, client, upload, remove);
                return;
            }
            string stateFile = Path.Combine(folder, "audio-input.json");
            AudioInput audio;
            if (File.Exists(stateFile))
            {
                // Records over 32,000 bytes are refused before reading.
                if (new FileInfo(stateFile).Length > 32_000) throw new IOException("火山识别音轨记录过大。");
                audio = JsonSerializer.Deserialize<AudioInput>(await File.ReadAllTextAsync(stateFile, token), JsonStore.Options) ?? throw new IOException("火山识别音轨记录为空。");
                await VerifyAudioAsync(audio, source, folder, token);
            }
            else
            {
                // Pending with no audio record means an upload or submission may exist that cannot
                // be matched, so no new audio is made.
                if (source.SpeechPending) throw new IOException("已提交火山识别的音轨凭据缺失，不能自动新建第二个任务。");
                // A new GUID name each time avoids reusing a partial file from an interrupted
                // extraction.
                string path = Path.Combine(folder, $"source_{Guid.NewGuid():N}.mp3");
                progress("准备完整原片音轨，语音识别在火山云端执行，不运行本机 AI 模型");
                // Extracts only the first audio stream, downmixed to mono at 16 kHz and encoded as
                // 32 kbps MP3, which matches the Format and SampleRate sent in the request.
                await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, ["-v", "error", "-nostdin", "-threads", "2", "-i", source.Info.Path, "-map", "0:a:0", "-vn", "-ar", "16000", "-ac", "1", "-c:a", "libmp3lame", "-b:a", "32k", "-threads", "2", path], folder, token);
                var info = await new Transcoder().ProbeAsync(path, token);
                audio = new AudioInput { SourceHash = source.Hash, SourceSeconds = source.Info.Duration, Path = path, Hash = await ProjectTransport.HashAsync(path, token), Seconds = info.Duration };
                // The audio and the source are both checked before audio-input.json is written, so
                // the record only ever points at a verified file.
                await VerifyAudioAsync(audio, source, folder, token);
                await VerifySourceAsync(source, token);
                await JsonStore.SaveAsync(stateFile, audio, token);
            }
            // A pending job whose uploaded copy has already been removed cannot be resumed from
            // its URL.
            if (audio.RelayRemoved && source.SpeechPending) throw new IOException("火山识别仍待确认，但原上传凭据已标记清理，停止自动处理。");
            if (audio.RelayUrl.Length == 0)
            {
                // RelayPending without a URL means an earlier upload started but its result was
                // never recorded.
                if (audio.RelayPending) throw new IOException("原音轨上传结果尚未确认，不能自动重复上传；请核对网络和原任务记录。");
                // Saved before uploading, so a crash during upload leaves RelayPending set and the
                // next run stops at the check above instead of uploading twice.
                audio.RelayPending = true;
                await JsonStore.SaveAsync(stateFile, audio, token);
                progress("传送原片音轨供火山识别，识别结束后清理临时传送文件");
                (string RelayId, string RelayUrl) uploaded = upload is null
                    ? await AccountClient.RelayAudioAsync(audio.Path, token)
                    : await upload(audio.Path, token);
                // The relay id must be present and at most 200 characters; the URL must pass the
                // public-URL check before either is stored.
                if (string.IsNullOrWhiteSpace(uploaded.RelayId) || uploaded.RelayId.Length > 200) throw new IOException("原片音轨传送编号无效。");
                VolcMediaKitClient.ValidatePublicUrl(uploaded.RelayUrl);
                audio.RelayId = uploaded.RelayId; audio.RelayUrl = uploaded.RelayUrl; audio.RelayPending = false;
                // Saved with CancellationToken.None so a completed upload is recorded even when
                // the run is being cancelled.
                await JsonStore.SaveAsync(stateFile, audio, CancellationToken.None);
            }
            await VerifyAudioAsync(audio, source, folder, token);
            await VerifySourceAsync(source, token);
            // The source is marked pending and saved before the request is sent, so an
            // interruption from here on is resumed with ResumeOnly instead of creating a new job.
            source.SpeechFingerprint = fingerprint; source.SpeechPending = true; source.SpeechState = "火山识别中"; await session.SaveAsync(token);
            try
            {
                client ??= VolcSpeechClient.CreateDefault();
                var result = await client.RecognizeAsync(new VolcSpeechRecognitionRequest { PublicAudioUrl = audio.RelayUrl, SourceHash = audio.Hash, DurationSeconds = audio.Seconds, Format = "mp3", SampleRate = 16000, Language = "auto", SeparateSpeakers = true, ResumeOnly = resumeOnly, AttemptId = source.SpeechAttemptId }, Path.Combine(StudioStorage.Root, "volc-source-asr"), progress, token);
                await VerifySourceAsync(source, token);
                var saved = new SavedResult { SourceHash = source.Hash, SourceSeconds = source.Info.Duration, Result = result, ResultHash = Hash(result) };
                string raw = JsonSerializer.Serialize(saved, JsonStore.Options);
                // The same 64,000,000-character limit is enforced by IsSource and ParseSaved;
                // storing a longer record would make it unreadable later.
                if (raw.Length > 64_000_000) throw new IOException("完整火山识别记录超过任务容量，成功云答复保留，不能截断对白。");
                source.SpeechRaw = raw; source.SpeechTraceId = result.RequestId;
                // The reply is saved before ApplyAsync validates it, so a rejected reply remains
                // available on the source and is not paid for again.
                await session.SaveAsync(CancellationToken.None);
                await ApplyAsync(session, source, saved, progress, token);
                // Runs only after the dialogue is applied; a failed removal is only reported and
                // never fails recognition.
                await RemoveRelayAsync(audio, stateFile, remove, progress);
            }
            catch (VolcSpeechRecognitionFailedException error)
            {
                source.SpeechFailure = error.Failure; source.SpeechTraceId = error.Failure.RequestId;
                // A retryable failure clears pending so the job counts as finished; a
                // non-retryable one keeps it pending so only a resume is possible.
                source.SpeechPending = !error.Failure.CanRetry;
                source.SpeechState = error.Failure.CanRetry ? "火山识别失败" : "火山识别需核对";
                await session.SaveAsync(CancellationToken.None);
                throw new V5SourceRecognitionFailureException(source.Id, source.Number, error.Failure);
            }
            catch (BudgetNotSubmittedException)
            {
                // The budget check stopped the request before submission, so pending is cleared
                // and a later run may submit normally.
                source.SpeechPending = false; source.SpeechState = "未提交";
                await session.SaveAsync(CancellationToken.None); throw;
            }
            catch (Exception)
            {
                // Any other error leaves SpeechPending as it was, so the next run resumes or
                // re-checks what was already recorded.
                source.SpeechState = "火山识别待恢复"; await session.SaveAsync(CancellationToken.None);
                throw;
            }
        }
        finally { gate.Release(); }
    }
    /// <summary>
    /// Recovery runs the same path as recognition; resuming is driven entirely by the persisted
    /// pending flags and state files.
    /// </summary>
    internal static Task RecoverAsync(V4ShortDramaSession session, V4ShortDramaSource source, Action<string> progress, CancellationToken token, IVolcSpeechClient? client = null, Func<string, CancellationToken, Task<(string RelayId, string RelayUrl)>>? upload = null, Func<string, CancellationToken, Task>? remove = null) => RecognizeAsync(session, source, progress, token, client, upload, remove);
    /// <summary>
    /// Keyed only by source content hash under the production root, so any session holding the same
    /// video file can reuse the result.
    /// </summary>
    private static string CachePath(V4ShortDramaSource source) => Path.Combine(V4ShortDramaProduction.Root, "火山对白缓存", source.Hash + ".json");
    /// <summary>
    /// The cached record must pass ParseSaved and the source must verify before it is copied into
    /// SpeechRaw and applied; returning false means no cache file exists.
    /// </summary>
    private static async Task<bool> RestoreSharedAsync(V4ShortDramaSession session, V4ShortDramaSource source, Action<string> progress, CancellationToken token) { string path = CachePath(source); if (!File.Exists(path)) return false; if (new FileInfo(path).Length > 64_000_000) throw new IOException("同源火山对白缓存超出容量，停止重新收费。"); string raw = await File.ReadAllTextAsync(path, token); var saved = ParseSaved(raw, source); await VerifySourceAsync(source, token); source.SpeechRaw = raw; await ApplyAsync(session, source, saved, progress, token); progress("复用同一原片的完整火山对白，不重新上传或识别收费"); return true; }
    /// <summary>
    /// Rejects records with another revision or provider, a different source hash, a duration off
    /// by more than 2 ms, or a result whose recomputed hash differs from ResultHash.
    /// </summary>
    private static SavedResult ParseSaved(string raw, V4ShortDramaSource source) { if (raw.Length > 64_000_000) throw new IOException("火山对白记录超过容量。"); var saved = JsonSerializer.Deserialize<SavedResult>(raw, JsonStore.Options) ?? throw new IOException("火山对白记录为空。"); if (saved.Version != Revision || saved.Provider != "volcengine" || saved.SourceHash != source.Hash || Math.Abs(saved.SourceSeconds - source.Info.Duration) > .002 || saved.Result == null || saved.ResultHash != Hash(saved.Result)) throw new IOException("火山对白记录与原片或已保存结果不一致，不重新提交。"); return saved; }
    private static async Task ApplyAsync(V4ShortDramaSession session, V4ShortDramaSource source, SavedResult saved, Action<string> progress, CancellationToken token)
    {
        // The raw reply file and the receipt file must still exist with their recorded hashes, so
        // a result whose evidence is gone is never applied.
        await VerifySourceAsync(source, token); var result = saved.Result; await MatchAsync(result.RawPath, result.RawHash, token); await MatchAsync(result.ReceiptPath, result.ReceiptHash, token);
        // Reply duration must be within half a second of the source, at most 100,000 utterances,
        // and a no-speech reply must carry no text and no utterances.
        if (Math.Abs(result.DurationSeconds - source.Info.Duration) > .5 || result.Utterances == null || result.Utterances.Count > 100000 || (result.NoSpeech && (result.Text.Length > 0 || result.Utterances.Count > 0))) throw new IOException("火山对白的实际来源时长或静音状态不符。");
        var segments = new List<V4ShortDramaDialogue>(); var cues = new List<CaptionCue>(); int adjusted = 0;
        foreach (var original in result.Utterances)
        {
            // Lines that run at most one frame past the source end are trimmed first; a new object
            // is returned only when trimming happened, which the counter below relies on.
            var line = NormalizeContainerTail(original, source.Info.Duration, source.Info.Fps, result.DurationSeconds);
            if (!ReferenceEquals(line, original)) adjusted++;
            // Any utterance outside the source, shorter than 34 ms, empty, or over the text or
            // speaker length limits rejects the whole reply; nothing is clipped or invented.
            if (!double.IsFinite(line.Start) || !double.IsFinite(line.End) || line.Start < 0 || line.End > source.Info.Duration + .002 || line.End - line.Start < .034 || string.IsNullOrWhiteSpace(line.Text) || line.Text.Length > 4000 || line.Speaker.Length > 100) throw new IOException("火山返回的真实对白分句超出原片范围，保留原答复，不均分或补造时间。");
            var cue = new V4ShortDramaDialogue { Start = line.Start, End = line.End, Text = line.Text, Speaker = line.Speaker, TimingSource = "speech" };
            segments.Add(cue);
            // Only lines of up to 160 characters become caption cues with word timings; longer
            // lines are kept as dialogue segments only.
            if (line.Text.Length <= 160) { var evidence = new CaptionCue { Id = cue.Id, Start = line.Start, End = line.End, Text = line.Text, Speaker = line.Speaker, TimingSource = "speech", Words = CaptionWords(line) }; CaptionEvidence.Validate(evidence); cues.Add(evidence); }
        }
        // A reply that claims speech but yields no segments is not marked complete.
        if (!result.NoSpeech && segments.Count == 0) throw new IOException("火山没有可追溯的真实分句，不能标记识别完成。");
        if (adjusted > 0) progress($"{adjusted}条末尾对白仅消除了不超过一帧的音视频容器尾差；完整原答复保留，未截断文字或重新识别。");
        // The fingerprint is recomputed here, so the applied state always matches the current
        // source and attempt id.
        source.DialogueSegments = segments; source.Cues = cues; source.SpeechTraceId = result.RequestId; source.SpeechFingerprint = Fingerprint(source); source.SpeechPending = false; source.SpeechFailure = null; source.SpeechState = result.NoSpeech ? "无清晰对白" : "已识别";
        // The shared cache is written after the session save, so only results that passed every
        // check above are shared.
        await session.SaveAsync(token); string path = CachePath(source); Directory.CreateDirectory(Path.GetDirectoryName(path)!); await JsonStore.SaveAsync(path, saved, token);
        progress(result.NoSpeech ? "火山未检测到清晰对白，原声保留，不重复识别" : $"火山已保存 {segments.Count} 个真实对白分句和 {cues.Sum(value => value.Words.Count)} 个词时间，人物编号仅为同一音轨中的说话人标记");
    }

    /// <summary>
    /// Only an utterance ending past the source end, but by no more than the allowance and not past
    /// the audio length, is rebuilt; every other line is returned as the same object.
    /// </summary>
    internal static VolcSpeechUtterance NormalizeContainerTail(VolcSpeechUtterance line, double sourceSeconds, double fps, double audioSeconds)
    {
        // Allowance is one frame plus 10 ms, capped at 0.1 s: at 25 fps it is min(0.1, 0.04 +
        // 0.01) = 0.05 s, at 5 fps it is 0.1 s, and 0.04 s when fps is unusable.
        double allowance = double.IsFinite(fps) && fps > 0 ? Math.Min(.1, 1 / fps + .01) : .04;
        // With a 60 s source, 25 fps and 60.04 s audio, an end of 60.03 is trimmed to 60, while an
        // end of 60.06 exceeds the allowance, is returned unchanged and is later rejected by
        // ApplyAsync.
        if (line.End <= sourceSeconds + .002 || line.End > sourceSeconds + allowance || line.End > audioSeconds + .002 || line.Start >= sourceSeconds) return line;
        return new VolcSpeechUtterance
        {
            Text = line.Text, Start = line.Start, End = sourceSeconds, Speaker = line.Speaker,
            Words = [.. line.Words.Where(word => word.Start < sourceSeconds).Select(word => new VolcSpeechWord
            {
                Text = word.Text, Start = word.Start, End = Math.Min(word.End, sourceSeconds),
                Speaker = word.Speaker, Confidence = word.Confidence
            })]
        };
    }

    /// <summary>
    /// Aligns each recognized word with the line text by searching forward; any inconsistency
    /// returns an empty list, so the cue keeps its text without word timings rather than failing.
    /// </summary>
    private static List<CaptionWord> CaptionWords(VolcSpeechUtterance line)
    {
        // Lines with no words or more than 200 words get no word timings.
        if (line.Words.Count == 0 || line.Words.Count > 200) return [];
        var result = new List<CaptionWord>(); int cursor = 0; double previous = line.Start;
        foreach (var word in line.Words)
        {
            // Words must be non-empty, must not start more than 1 ms before the previous word's
            // end, must lie within the line and must have positive length.
            if (word.Text.Length == 0 || word.Start < previous - .001 || word.Start < line.Start - .001 || word.End > line.End + .001 || word.End <= word.Start) return [];
            int index = line.Text.IndexOf(word.Text, cursor, StringComparison.Ordinal);
            // Text skipped between two words may hold only punctuation or spaces; a skipped letter
            // or digit means the words do not cover the text.
            if (index < 0 || line.Text[cursor..index].Any(char.IsLetterOrDigit)) return [];
            // Skipped punctuation is attached to the following word: for "你好，世界" with words "你好"
            // and "世界", the pieces are "你好" and "，世界".
            string text = line.Text[cursor..(index + word.Text.Length)];
            if (text.Length > 80) return [];
            result.Add(new CaptionWord(text, word.Start, word.End, word.Confidence)); cursor = index + word.Text.Length; previous = word.End;
        }
        string tail = line.Text[cursor..];
        // Trailing text must likewise hold no letters or digits; it is appended to the last word,
        // which must stay within 80 characters.
        if (tail.Any(char.IsLetterOrDigit) || result.Count == 0 || result[^1].Text.Length + tail.Length > 80) return [];
        result[^1] = result[^1] with { Text = result[^1].Text + tail };
        return result;
    }
    private static async Task VerifyAudioAsync(AudioInput audio, V4ShortDramaSource source, string folder, CancellationToken token)
    {
        // The root ends with a separator, so a folder "C:\w\ab" accepts "C:\w\ab\x.mp3" but not
        // "C:\w\abc\x.mp3".
        string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar; if (audio.Version != Revision || audio.SourceHash != source.Hash || Math.Abs(audio.SourceSeconds - source.Info.Duration) > .002 || !Path.GetFullPath(audio.Path).StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new IOException("火山识别输入记录与当前原片不符。");
        // The file must match its hash and have exactly one audio track, a size from 1 byte to 32
        // MiB, a duration within 0.25 s of the source and within 2 ms of the recorded length.
        await MatchAsync(audio.Path, audio.Hash, token); var info = await new Transcoder().ProbeAsync(audio.Path, token); if (info.AudioTracks != 1 || info.Bytes is <= 0 or > 32 * 1024 * 1024 || Math.Abs(info.Duration - source.Info.Duration) > .25 || Math.Abs(info.Duration - audio.Seconds) > .002) throw new IOException("火山识别音轨没有完整准备好，原片保留，尚未重新提交。");
        if (audio.RelayUrl.Length > 0) VolcMediaKitClient.ValidatePublicUrl(audio.RelayUrl);
    }
    /// <summary>
    /// Besides the content hash, the file is probed again and compared with the stored info, so any
    /// change in the reported media properties also stops the run.
    /// </summary>
    private static async Task VerifySourceAsync(V4ShortDramaSource source, CancellationToken token) { await MatchAsync(source.Info.Path, source.Hash, token); if (await new Transcoder().ProbeAsync(source.Info.Path, token) != source.Info) throw new IOException("原视频信息已变化，保留已有识别，不提交旧来源。"); }
    /// <summary>
    /// Hashes must be 64 characters long; a missing file or a different hash throws instead of
    /// returning false.
    /// </summary>
    private static async Task MatchAsync(string path, string hash, CancellationToken token) { if (hash.Length != 64 || !File.Exists(path) || await ProjectTransport.HashAsync(path, token) != hash) throw new IOException("原片或火山识别成功凭据缺失、发生变化，停止重新收费。"); }
    /// <summary>
    /// SHA-256 of the JSON serialization under the shared options, as uppercase hex; any change in
    /// serialized values gives a new hash.
    /// </summary>
    private static string Hash<T>(T value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value, JsonStore.Options))));
    private static async Task RemoveRelayAsync(AudioInput audio, string stateFile, Func<string, CancellationToken, Task>? remove, Action<string> progress)
    {
        // Nothing to remove when no upload was recorded or removal already succeeded.
        if (audio.RelayId.Length == 0 || audio.RelayRemoved) return;
        // Removal gets its own 8-second timeout, independent of the run's token; RelayRemoved is
        // saved only after a successful call.
        try { using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8)); if (remove != null) await remove(audio.RelayId, timeout.Token); else await AccountClient.RemoveRelayAsync(audio.RelayId, timeout.Token); audio.RelayRemoved = true; await JsonStore.SaveAsync(stateFile, audio, CancellationToken.None); }
        catch (Exception error) when (error is IOException or HttpRequestException or OperationCanceledException) { progress("对白已完成，临时音轨清理未确认，将按传送服务到期策略清理。"); }
    }
    /// <summary>
    /// Resumable per-part recognition: each part is cut, uploaded, submitted and stored in turn,
    /// then all parts are merged and applied as one result.
    /// </summary>
    private static async Task RecognizeSegmentsAsync(V4ShortDramaSession session, V4ShortDramaSource source, string folder, string fingerprint, Action<string> progress, CancellationToken token, IVolcSpeechClient? client, Func<string, CancellationToken, Task<(string RelayId, string RelayUrl)>>? upload, Func<string, CancellationToken, Task>? remove)
    {
        string stateFile = Path.Combine(folder, "segmented-input.json");
        var state = File.Exists(stateFile)
            ? JsonSerializer.Deserialize<RecognitionParts>(await File.ReadAllTextAsync(stateFile, token), JsonStore.Options) ?? throw new IOException("分段识别记录为空，停止重新提交。")
            : new RecognitionParts { Fingerprint = fingerprint };
        // A state file from another revision or fingerprint is refused instead of overwritten.
        if (state.Revision != Revision || state.Fingerprint != fingerprint) throw new IOException("分段识别依据变化，已保存结果保留。");
        double next = 0;
        foreach (var chosen in state.Parts)
        {
            // Reloaded parts must be numbered 1, 2, ... with each starting within 1 ms of the
            // previous end, each at most 480 s long and none past the source end; next ends at the
            // covered time.
            if (chosen.Number != state.Parts.IndexOf(chosen) + 1 || Math.Abs(chosen.Start - next) > .001 || !double.IsFinite(chosen.End) || chosen.End <= chosen.Start || chosen.End - chosen.Start > SegmentSeconds + .001 || chosen.End > source.Info.Duration + .001) throw new IOException("分段识别的来源时间不连续，不能丢弃、重复或补造对白。");
            next = chosen.End;
        }
        client ??= VolcSpeechClient.CreateDefault();
        try
        {
            // First walks the parts already recorded, then keeps adding new ones until next
            // reaches the source end within 1 ms.
            for (int index = 0; index < state.Parts.Count || next < source.Info.Duration - .001; index++)
            {
                token.ThrowIfCancellationRequested();
                await VerifySourceAsync(source, token);
                // A new part's bounds are saved before any audio work, so a resume cuts exactly
                // the same span.
                if (index == state.Parts.Count)
                {
                    // For a 1000 s source: part 1 tries 0–480 and may end at a silence such as
                    // 412.3; part 2 tries 412.3–892.3; the last ends at 1000 with no silence
                    // search.
                    double end = Math.Min(source.Info.Duration, next + SegmentSeconds);
                    if (end < source.Info.Duration - .001) end = await SilenceBoundaryAsync(source.Info.Path, next, end, folder, token);
                    state.Parts.Add(new RecognitionPart { Number = index + 1, Start = next, End = end });
                    next = end; await JsonStore.SaveAsync(stateFile, state, token);
                }
                var part = state.Parts[index];
                string partFolder = Path.Combine(folder, $"segment-{part.Number:D5}");
                Directory.CreateDirectory(partFolder);
                // The shared cache key is the source hash plus a hash of the part bounds, so only
                // a part with identical bounds from any session reuses a result.
                string sharedFile = Path.Combine(StudioStorage.Root, "volc-segment-results", source.Hash, Hash(new { part.Start, part.End }) + ".json");
                if (part.Result == null && File.Exists(sharedFile))
                {
                    var shared = JsonSerializer.Deserialize<RecognitionPart>(await File.ReadAllTextAsync(sharedFile, token), JsonStore.Options) ?? throw new IOException("已成功分段缓存为空，停止重复收费。");
                    // Bounds are compared exactly and the cached result must match its hash before
                    // it is copied into this state.
                    if (shared.Start != part.Start || shared.End != part.End || shared.Result == null || shared.ResultHash != Hash(shared.Result)) throw new IOException("已成功分段缓存与来源时间不符，停止重复收费。");
                    part.Result = shared.Result; part.ResultHash = shared.ResultHash; await JsonStore.SaveAsync(stateFile, state, token);
                }
                if (part.Result is { } cached)
                {
                    // A cached result is reused only when its hash and both evidence files still
                    // match.
                    if (part.ResultHash != Hash(cached)) throw new IOException("分段识别成功记录变化，不会重复收费。");
                    await MatchAsync(cached.RawPath, cached.RawHash, token); await MatchAsync(cached.ReceiptPath, cached.ReceiptHash, token);
                    progress($"复用第{source.Number}集第{part.Number}段已成功的对白识别");
                }
                else
                {
                    if (part.Audio == null)
                    {
                        // A part marked pending without audio may already have been submitted, so
                        // nothing new is created.
                        if (part.Pending) throw new IOException("分段识别已提交但输入凭据缺失，停止重复收费。");
                        string path = Path.Combine(partFolder, "source.mp3");
                        progress($"准备第{source.Number}集音轨 {part.Start:0.##}–{part.End:0.##}秒；长素材自动分段，不运行本地AI");
                        // Uses a fixed file name with -y, so audio from an interrupted extraction
                        // is overwritten; the span is cut with -ss and -t using invariant-culture
                        // numbers.
                        await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, ["-v", "error", "-nostdin", "-y", "-ss", N(part.Start), "-i", source.Info.Path, "-t", N(part.End - part.Start), "-map", "0:a:0", "-vn", "-ar", "16000", "-ac", "1", "-c:a", "libmp3lame", "-b:a", "32k", "-threads", "2", path], folder, token);
                        var info = await new Transcoder().ProbeAsync(path, token);
                        part.Audio = new AudioInput { SourceHash = source.Hash, SourceSeconds = source.Info.Duration, Path = path, Hash = await ProjectTransport.HashAsync(path, token), Seconds = info.Duration };
                        await JsonStore.SaveAsync(stateFile, state, token);
                    }
                    var audio = part.Audio!;
                    await MatchAsync(audio.Path, audio.Hash, token);
                    var probe = await new Transcoder().ProbeAsync(audio.Path, token);
                    // Segment audio must belong to this source, have one track and 1 byte to 32
                    // MiB, and last within 0.25 s of the part length and within 2 ms of the
                    // recorded length.
                    if (audio.SourceHash != source.Hash || audio.SourceSeconds != source.Info.Duration || probe.AudioTracks != 1 || probe.Bytes is <= 0 or > 32 * 1024 * 1024 || Math.Abs(probe.Duration - (part.End - part.Start)) > .25 || Math.Abs(probe.Duration - audio.Seconds) > .002) throw new IOException("分段识别音轨与原片范围不一致，未提交新请求。");
                    if (audio.RelayRemoved) throw new IOException("分段识别仍待确认但传送文件已清理，停止自动提交。");
                    if (audio.RelayUrl.Length == 0)
                    {
                        // Same guard as the single-file path: an unrecorded earlier upload stops
                        // the run.
                        if (audio.RelayPending) throw new IOException("分段音轨上传状态不明，不重复上传或创建识别任务。");
                        audio.RelayPending = true; await JsonStore.SaveAsync(stateFile, state, token);
                        (string RelayId, string RelayUrl) uploaded = upload is null
                            ? await AccountClient.RelayAudioAsync(audio.Path, token)
                            : await upload(audio.Path, token);
                        VolcMediaKitClient.ValidatePublicUrl(uploaded.RelayUrl);
                        if (string.IsNullOrWhiteSpace(uploaded.RelayId) || uploaded.RelayId.Length > 200) throw new IOException("分段传送编号无效。");
                        audio.RelayId = uploaded.RelayId; audio.RelayUrl = uploaded.RelayUrl; audio.RelayPending = false;
                        await JsonStore.SaveAsync(stateFile, state, CancellationToken.None);
                    }
                    // True only when this part was already marked pending by an earlier run.
                    bool resumeOnly = part.Pending;
                    // The session is saved as pending before the part is, so whatever is
                    // interrupted still leaves the source marked pending.
                    source.SpeechPending = true; source.SpeechFingerprint = fingerprint; source.SpeechState = $"火山分段识别中 · {part.Number}"; await session.SaveAsync(token);
                    part.Pending = true; await JsonStore.SaveAsync(stateFile, state, token);
                    try
                    {
                        var result = await client.RecognizeAsync(new VolcSpeechRecognitionRequest { PublicAudioUrl = audio.RelayUrl, SourceHash = audio.Hash, DurationSeconds = audio.Seconds, Format = "mp3", SampleRate = 16000, Language = "auto", SeparateSpeakers = true, ResumeOnly = resumeOnly, AttemptId = source.SpeechAttemptId }, Path.Combine(StudioStorage.Root, "volc-source-asr"), progress, token);
                        // The segment's evidence files are checked before the result is stored,
                        // and its duration must be within half a second of the submitted audio.
                        await MatchAsync(result.RawPath, result.RawHash, token); await MatchAsync(result.ReceiptPath, result.ReceiptHash, token);
                        if (Math.Abs(result.DurationSeconds - audio.Seconds) > .5) throw new IOException("云端分段结果时长与提交音轨不一致，原答复保留。");
                        // Saved with CancellationToken.None so a paid result is recorded even
                        // during cancellation.
                        part.Result = result; part.ResultHash = Hash(result); part.Pending = false; await JsonStore.SaveAsync(stateFile, state, CancellationToken.None);
                        Directory.CreateDirectory(Path.GetDirectoryName(sharedFile)!); await JsonStore.SaveAsync(sharedFile, part, CancellationToken.None);
                        // The removal flag set on this part's audio is written to a per-part file
                        // first; saving the state again then records it in segmented-input.json
                        // too.
                        await RemoveRelayAsync(audio, Path.Combine(partFolder, "relay-cleanup.json"), remove, progress); await JsonStore.SaveAsync(stateFile, state, CancellationToken.None);
                    }
                    catch (BudgetNotSubmittedException) { part.Pending = false; await JsonStore.SaveAsync(stateFile, state, CancellationToken.None); throw; }
                }
            }
            // The merged evidence file stores every part and the merged utterances; it and the
            // state file become the raw and receipt files, so segmented-input.json must not change
            // afterwards or reapplying this result fails its hash check.
            var merged = MergeParts(source, state); string rawPath = Path.Combine(folder, "merged-provider-evidence.json"); await JsonStore.SaveAsync(rawPath, new { Revision = 1, SourceHash = source.Hash, SourceSeconds = source.Info.Duration, Parts = state.Parts.Select(part => new { part.Start, part.End, part.ResultHash, part.Result }), merged.Utterances }, token);
            merged.RawPath = rawPath; merged.RawHash = await ProjectTransport.HashAsync(rawPath, token); merged.ReceiptPath = stateFile; merged.ReceiptHash = await ProjectTransport.HashAsync(stateFile, token);
            var saved = new SavedResult { SourceHash = source.Hash, SourceSeconds = source.Info.Duration, Result = merged, ResultHash = Hash(merged) }; source.SpeechRaw = JsonSerializer.Serialize(saved, JsonStore.Options); source.SpeechTraceId = merged.RequestId; await session.SaveAsync(CancellationToken.None);
            await ApplyAsync(session, source, saved, progress, token); progress($"第{source.Number}集完整识别已合并，共{state.Parts.Count}段；说话人编号只在各自分段内有效，没有推测跨段身份。");
        }
        catch (VolcSpeechRecognitionFailedException error)
        {
            // Same handling as the single-file path: only a non-retryable failure leaves the
            // source pending.
            source.SpeechFailure = error.Failure; source.SpeechTraceId = error.Failure.RequestId; source.SpeechPending = !error.Failure.CanRetry; source.SpeechState = error.Failure.CanRetry ? "火山识别失败" : "火山识别需核对"; await session.SaveAsync(CancellationToken.None); throw new V5SourceRecognitionFailureException(source.Id, source.Number, error.Failure);
        }
        catch { source.SpeechPending = state.Parts.Any(part => part.Pending); source.SpeechState = "火山分段识别待恢复"; await session.SaveAsync(CancellationToken.None); throw; }
    }
    /// <summary>
    /// Invariant culture with up to eight decimals, so 412.3 becomes "412.3" whatever the system
    /// locale.
    /// </summary>
    private static string N(double value) => value.ToString("0.########", CultureInfo.InvariantCulture);
    /// <summary>
    /// Looks for a cut point near the end of the window; returns the window end when no suitable
    /// silence is found.
    /// </summary>
    private static async Task<double> SilenceBoundaryAsync(string path, double start, double end, string folder, CancellationToken token)
    {
        var points = new List<double>();
        // Only silence ends reported at least 360 s into the window and no later than its length
        // qualify; the regex has a 1 s timeout per line.
        await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, ["-v", "info", "-nostdin", "-ss", N(start), "-i", path, "-t", N(end - start), "-map", "0:a:0", "-vn", "-af", "silencedetect=noise=-32dB:d=0.35", "-f", "null", "-"], folder, token, line => { var match = Regex.Match(line, @"silence_end:\s*([0-9.]+)", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1)); if (match.Success && double.TryParse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double relative) && relative >= 360 && relative <= end - start) points.Add(relative); });
        // Takes the latest qualifying silence end and rounds to 1/16000 s: a window from 0 with a
        // silence end at 412.30004 gives 412.3.
        return points.Count == 0 ? end : Math.Round((start + points.Max()) * 16000) / 16000;
    }
    /// <summary>
    /// Converts part-relative times to source times and prefixes speakers with the part number, so
    /// speakers from different parts never share an identity.
    /// </summary>
    private static VolcSpeechRecognitionResult MergeParts(V4ShortDramaSource source, RecognitionParts state)
    {
        // The request id comes from the first part; the language is kept only when every part
        // reports the same one, otherwise "auto".
        var merged = new VolcSpeechRecognitionResult { DurationSeconds = source.Info.Duration, RequestId = state.Parts[0].Result!.RequestId, Language = state.Parts.Select(part => part.Result!.Language).Distinct().Count() == 1 ? state.Parts[0].Result!.Language : "auto" };
        foreach (var part in state.Parts) foreach (var line in part.Result!.Utterances)
        {
            // Lines may end up to 0.15 s past their part length; anything further, negative or
            // zero-length rejects the whole merge.
            if (!double.IsFinite(line.Start) || !double.IsFinite(line.End) || line.Start < 0 || line.End > part.End - part.Start + .15 || line.End <= line.Start) throw new IOException("分段对白超出原片证据范围，原答复保留，不补造时间。");
            // Ends are clamped to the part length, and a line left shorter than 34 ms is dropped.
            double end = Math.Min(line.End, part.End - part.Start); if (end - line.Start < .034) continue;
            // A line at 10.0–12.5 s with speaker "1" in part 2 starting at 412.3 becomes
            // 422.3–424.8 s with speaker "P2:1"; words ending after the clamped end are dropped.
            merged.Utterances.Add(new VolcSpeechUtterance { Text = line.Text, Start = part.Start + line.Start, End = part.Start + end, Speaker = line.Speaker.Length == 0 ? "" : $"P{part.Number}:{line.Speaker}", Words = line.Words.Where(word => word.End <= end + .001).Select(word => new VolcSpeechWord { Text = word.Text, Start = part.Start + word.Start, End = part.Start + word.End, Confidence = word.Confidence, Speaker = word.Speaker.Length == 0 ? "" : $"P{part.Number}:{word.Speaker}" }).ToList() });
        }
        // NoSpeech is set when no line survives, and the full text is the line texts joined by
        // spaces.
        merged.NoSpeech = merged.Utterances.Count == 0; merged.Text = string.Join(' ', merged.Utterances.Select(line => line.Text)); return merged;
    }
    /// <summary>
    /// Checks only that the text is a JSON object with Provider "volcengine"; unparsable JSON
    /// returns false.
    /// </summary>
    private static bool JsonProbe(string raw) { try { using var document = JsonDocument.Parse(raw); return document.RootElement.ValueKind == JsonValueKind.Object && document.RootElement.TryGetProperty("Provider", out var provider) && provider.GetString() == "volcengine"; } catch (JsonException) { return false; } }
}

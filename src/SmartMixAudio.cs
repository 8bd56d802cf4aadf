/*
 * Transcribes the first audio track of an audio or video file in overlapping 120-second windows,
 * using the local speech runtime from LocalSpeech or an injected recognizer, and joins the
 * per-window cues into one absolute timeline. Each window's cues are cached as JSON in a folder
 * named from a hash of the audio info and settings, so a rerun reuses every window whose cache
 * file still validates. A static one-slot semaphore serialises runs within the process, and a lock
 * file opened without sharing is held for the whole run. The source file's size and write time are
 * rechecked between windows and before any cache write.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace VideoWorkbench;

internal static class SmartMixAudio
{
    /// <summary>
    /// Part of both the folder identity hash and every cache file; ReadCacheAsync rejects a file
    /// whose version differs, so changing it forces re-recognition.
    /// </summary>
    private const int CacheVersion = 1;
    /// <summary>
    /// Windows start 118 seconds apart, so neighbours share 2 seconds; both values feed the
    /// identity hash, so changing them also changes the cache folder.
    /// </summary>
    private const double BlockSeconds = 120, OverlapSeconds = 2;
    /// <summary>
    /// Only one slot, so concurrent calls queue here; it is released in the finally block after the
    /// wait succeeds.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1);

    /// <summary>
    /// Runs the core on the thread pool with no injected recognizer, so the local model is prepared
    /// and used.
    /// </summary>
    internal static Task<List<CaptionCue>> RecognizeAsync(VideoInfo audio, string folder,
        Action<string> progress, CancellationToken token) => Task.Run(() =>
            RecognizeCoreAsync(audio, folder, progress, token, null), token);

    /// <summary>
    /// A non-null recognizer replaces the local process; it receives the window WAV path, start and
    /// duration and returns JSON, and the identity hash then records "verification" instead of the
    /// model hash.
    /// </summary>
    private static async Task<List<CaptionCue>> RecognizeCoreAsync(VideoInfo audio, string folder,
        Action<string> progress, CancellationToken token,
        Func<string, double, double, CancellationToken, Task<string>>? recognizer)
    {
        ArgumentNullException.ThrowIfNull(audio);
        ArgumentNullException.ThrowIfNull(progress);
        // Validation happens before the gate is taken: images, files without an audio track, and
        // durations that are non-finite, below 0.034 s or above 7200 s are refused.
        if (audio.Kind == MediaKind.Image || audio.AudioTracks < 1 ||
            !double.IsFinite(audio.Duration) || audio.Duration is < 0.034 or > 7200)
            throw new IOException("请选择有声音、时长不超过2小时的音频或视频；不需要额外添加画面。");
        if (string.IsNullOrWhiteSpace(folder)) throw new IOException("请选择有效的任务保存位置。");
        // If the token cancels during the wait, the exception is thrown before the try block, so
        // no release is owed.
        await Gate.WaitAsync(token);
        try
        {
            var engine = new Transcoder();
            progress("正在核对声音文件");
            // A fresh probe must compare equal to the given info, so a file replaced after
            // selection is refused before any cache is used.
            if (await engine.ProbeAsync(audio.Path, token) != audio)
                throw new IOException("声音文件已经改变或丢失，请重新选择后再识别。");
            var model = LocalSpeech.Models.Single(item => item.Id == "base");
            var identity = DubbingProject.Hash(JsonSerializer.Serialize(new
            {
                Version = CacheVersion,
                audio,
                Model = recognizer is null ? model.Sha256 : "verification",
                Language = "auto",
                BlockSeconds,
                OverlapSeconds,
                Engine = "whisper-v1.7.6"
            }, JsonStore.Options));
            // Only the first 20 characters of the hash name the folder, under the full path of the
            // chosen folder.
            var root = Path.Combine(Path.GetFullPath(folder), "音频识别_" + identity[..20]);
            Directory.CreateDirectory(root);
            // No sharing is allowed, so a second opener of the same folder gets an IOException
            // while this run holds it; the handle closes when the method exits.
            await using var lease = new FileStream(Path.Combine(root, "识别.lock"), FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.None);
            var windows = Windows(audio.Duration);
            List<CaptionCue> result = [];
            (string Cli, string Model)? runtime = null;
            for (var index = 0; index < windows.Count; index++)
            {
                token.ThrowIfCancellationRequested();
                CheckFile(audio);
                var window = windows[index];
                // Times go through N, so the key text does not depend on the current culture; the
                // file name also carries the window index.
                var key = DubbingProject.Hash(identity + "|" + N(window.Start) + "|" + N(window.Duration));
                var cachePath = Path.Combine(root, $"段_{index:D4}_{key[..12]}.json");
                // Null means missing, stale or invalid, and only then is the window recognized
                // again.
                var cues = await ReadCacheAsync(cachePath, key, window, token);
                if (cues is null)
                {
                    progress($"识别声音 · {index + 1}/{windows.Count} · {window.Start:0}—{window.End:0}秒");
                    if (recognizer is null && runtime is null) runtime = await LocalSpeech.PrepareAsync(model, progress, token);
                    var runRoot = Path.Combine(LocalSpeech.Root, "smartmix-audio");
                    Directory.CreateDirectory(runRoot);
                    var run = Path.Combine(runRoot, "run_" + Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(run);
                    try
                    {
                        var wav = Path.Combine(run, "input.wav");
                        // The command seeks to the window start, takes the first audio stream,
                        // pads and trims it to exactly the window length, resets timestamps, and
                        // writes 16 kHz mono 16-bit PCM.
                        await ProcessRunner.RunAsync(engine.Ffmpeg, new[]
                        {
                            "-v","error","-xerror","-nostdin","-y","-ss",N(window.Start),"-i",audio.Path,"-t",N(window.Duration),
                            "-map","0:a:0","-vn","-af","apad,atrim=duration="+N(window.Duration)+",asetpts=PTS-STARTPTS",
                            "-ar","16000","-ac","1","-c:a","pcm_s16le",wav
                        }, run, token);
                        var chunk = await engine.ProbeAsync(wav, token);
                        // A chunk that is not audio, or that differs from the window length by
                        // more than 0.12 s, counts as an incomplete read.
                        if (chunk.Kind != MediaKind.Audio || Math.Abs(chunk.Duration - window.Duration) > .12)
                            throw new IOException("这段声音没有完整读取，请检查原文件；之前的识别结果已保留。");
                        // runtime was prepared above whenever recognizer is null, so the
                        // null-forgiving access holds.
                        var json = recognizer is not null
                            ? await recognizer(wav, window.Start, window.Duration, token)
                            : await RunWhisperAsync(runtime!.Value, run, index, windows.Count, progress, token);
                        cues = ParseChunk(json, window.Duration);
                        // The cache file is written only after cancellation and the source file
                        // are checked, so it is not saved for a cancelled run or a changed source.
                        token.ThrowIfCancellationRequested();
                        CheckFile(audio);
                        await JsonStore.SaveAsync(cachePath,
                            new AudioCache { Version = CacheVersion, Fingerprint = key, Start = window.Start,
                                Duration = window.Duration, Cues = cues }, token);
                    }
                    finally { CleanRunFolder(run, runRoot); }
                    progress($"已识别声音 · {index + 1}/{windows.Count} · 已保存");
                }
                else progress($"使用已识别声音 · {index + 1}/{windows.Count}");
                // Each window owns the words whose midpoint lies between the midpoints of its
                // overlaps. With windows 0–120 and 118–238, both boundaries are (120 + 118) / 2 =
                // 119, and the last window extends to the full duration, inclusive.
                var left = index == 0 ? 0 : (windows[index - 1].End + window.Start) / 2;
                var right = index == windows.Count - 1 ? audio.Duration : (window.End + windows[index + 1].Start) / 2;
                foreach (var cue in cues)
                {
                    // Word times are shifted from window-relative to absolute. The midpoint filter
                    // then gives every word to exactly one window: the interval is half-open,
                    // except for the last window.
                    var words = cue.Words.Select(word => word with
                    {
                        Start = word.Start + window.Start,
                        End = word.End + window.Start
                    }).Where(word => (word.Start + word.End) / 2 >= left &&
                                     (index == windows.Count - 1 ? (word.Start + word.End) / 2 <= right
                                         : (word.Start + word.End) / 2 < right)).ToList();
                    // Runs after the midpoint filter, so it only sees words this window kept.
                    RemoveBoundaryDuplicate(words, result, left, index > 0);
                    if (words.Count == 0) continue;
                    var adjusted = cue.Clone();
                    // Merged cues are detached from any clip or group.
                    adjusted.ClipId = Guid.Empty;
                    adjusted.GroupId = Guid.Empty;
                    adjusted.Words = words;
                    adjusted.Text = string.Concat(words.Select(word => word.Text));
                    // A cue spans at least 0.034 s and stays inside the audio. For words from 5.00
                    // to 5.01, Start = min(5.00, 4.976) = 4.976 and End = 5.01.
                    adjusted.Start = Math.Max(0, Math.Min(words[0].Start, words[^1].End - .034));
                    adjusted.End = Math.Min(audio.Duration, Math.Max(words[^1].End, adjusted.Start + .034));
                    CaptionEvidence.Validate(adjusted);
                    result.Add(adjusted);
                    // The 1500 limit counts all windows together; cache files from earlier windows
                    // stay on disk.
                    if (result.Count > 1500)
                        throw new IOException("识别字幕超过1500条，请将录音分成多个任务。已完成的分段识别已保存，原声音没有被截断。");
                }
            }
            token.ThrowIfCancellationRequested();
            CheckFile(audio);
            if (result.Count == 0) throw new IOException("没有识别到清楚的讲话内容。可检查人声，或导入文案继续；原声音保持完整。");
            // Cues are sorted by start and then end, because the clamping above can move a start
            // earlier.
            result = result.OrderBy(cue => cue.Start).ThenBy(cue => cue.End).ToList();
            await JsonStore.SaveAsync(Path.Combine(root, "识别结果.json"),
                new { Version = CacheVersion, Identity = identity, Audio = audio,
                    AudioDuration = audio.Duration, Cues = result }, token);
            progress($"声音已识别 · {result.Count}条字幕 · 原声音{audio.Duration:0.##}秒完整保留");
            return result;
        }
        finally { Gate.Release(); }
    }

    private sealed record AudioWindow(double Start, double Duration)
    {
        internal double End => Start + Duration;
    }

    /// <summary>
    /// Starts advance by 118 s, and the loop stops once a window reaches the end within 1 ms. For
    /// 250 s this gives 0–120, 118–238 and 236–250; for exactly 120 s it gives a single window.
    /// </summary>
    private static List<AudioWindow> Windows(double duration)
    {
        List<AudioWindow> windows = [];
        for (var start = 0.0; start < duration - .001; start += BlockSeconds - OverlapSeconds)
        {
            var length = Math.Min(BlockSeconds, duration - start);
            windows.Add(new AudioWindow(start, length));
            if (start + length >= duration - .001) break;
        }
        return windows;
    }

    private sealed class AudioCache
    {
        public int Version { get; set; }
        public string Fingerprint { get; set; } = "";
        public double Start { get; set; }
        public double Duration { get; set; }
        public List<CaptionCue> Cues { get; set; } = [];
    }

    private static async Task<List<CaptionCue>?> ReadCacheAsync(string path, string fingerprint,
        AudioWindow window, CancellationToken token)
    {
        // Files over 16,000,000 bytes are treated as absent.
        if (!File.Exists(path) || new FileInfo(path).Length > 16_000_000) return null;
        try
        {
            var data = JsonSerializer.Deserialize<AudioCache>(
                await File.ReadAllTextAsync(path, token), JsonStore.Options);
            // Start and Duration must equal the window exactly, along with the version and
            // fingerprint.
            if (data is null || data.Version != CacheVersion || data.Fingerprint != fingerprint ||
                data.Start != window.Start || data.Duration != window.Duration) return null;
            ValidateLocal(data.Cues, window.Duration);
            return data.Cues;
        }
        catch (Exception ex) when (ex is JsonException or IOException or ArgumentException or NullReferenceException)
        {
            return null;
        }
    }

    private static List<CaptionCue> ParseChunk(string json, double duration)
    {
        // Segments with blank text, text starting "[_", or the two marker strings are dropped. The
        // remainder is reserialised under "transcription" for LocalSpeech.Parse.
        if (json.Length > 16_000_000) throw new IOException("这段声音的识别结果过大，请缩短任务后重试。");
        using var document = JsonDocument.Parse(json);
        if (!document.RootElement.TryGetProperty("transcription", out var segments) ||
            segments.ValueKind != JsonValueKind.Array)
            throw new IOException("这段声音没有返回有效识别结果，已完成的分段保留。");
        var speech = segments.EnumerateArray().Where(segment =>
        {
            var text = segment.TryGetProperty("text", out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString()?.Trim() ?? "" : "";
            return text.Length > 0 && !text.StartsWith("[_", StringComparison.Ordinal) &&
                text is not ("[BLANK_AUDIO]" or "[SILENCE]");
        }).ToArray();
        // A silent window yields an empty list, which is still cached, so it is not recognized
        // again.
        if (speech.Length == 0) return [];
        var cues = LocalSpeech.Parse(JsonSerializer.Serialize(new { transcription = speech }), duration);
        ValidateLocal(cues, duration);
        return cues;
    }

    /// <summary>
    /// Rules per cue: a unique non-empty Id, no ClipId, at least one word, TimingSource "whisper",
    /// non-blank text of at most 160 characters, finite times, a start of at least 0, an end within
    /// the window plus 1 ms, and a length of at least 0.034 s.
    /// </summary>
    private static void ValidateLocal(List<CaptionCue>? cues, double duration)
    {
        if (cues is null || cues.Count > 1500 || cues.Any(cue => cue is null))
            throw new IOException("分段字幕超过1500条或记录不完整，请缩短任务。");
        if (cues.Select(cue => cue.Id).Distinct().Count() != cues.Count)
            throw new IOException("分段字幕编号重复，请重新识别此段。");
        foreach (var cue in cues)
        {
            if (cue.Id == Guid.Empty || cue.ClipId != Guid.Empty || cue.Words is null || cue.Words.Count == 0 ||
                cue.TimingSource != "whisper" || string.IsNullOrWhiteSpace(cue.Text) || cue.Text.Length > 160 ||
                !double.IsFinite(cue.Start) || !double.IsFinite(cue.End) || cue.Start < 0 ||
                cue.End > duration + .001 || cue.End - cue.Start < .034)
                throw new IOException("分段字幕与声音范围不一致，请重新识别此段。");
            CaptionEvidence.Validate(cue);
        }
    }

    /// <summary>
    /// Drops leading words that repeat the end of the previous cue, comparing letters and digits
    /// only. Each word is checked against the same unchanged tail. For a prior "hello world" ending
    /// at 119.2, a next word "world" spanning 119.0–119.3 is removed, since its end of 119.3 is
    /// within 119.2 + 0.35.
    /// </summary>
    private static void RemoveBoundaryDuplicate(List<CaptionWord> words, List<CaptionCue> previous,
        double boundary, bool hasPreviousWindow)
    {
        if (!hasPreviousWindow || previous.Count == 0) return;
        var prior = previous[^1];
        var tail = new string(prior.Text.Where(char.IsLetterOrDigit).ToArray());
        while (words.Count > 0 && words[0].Start < boundary + OverlapSeconds && words[0].Start < prior.End - .001)
        {
            var head = new string(words[0].Text.Where(char.IsLetterOrDigit).ToArray());
            if (head.Length == 0 || !tail.EndsWith(head, StringComparison.Ordinal) ||
                words[0].End > prior.End + .35) break;
            words.RemoveAt(0);
        }
    }

    private static async Task<string> RunWhisperAsync((string Cli, string Model) runtime, string run, int index,
        int total, Action<string> progress, CancellationToken token)
    {
        // The process works in the run folder, so the model path is made relative to it. Threads
        // are half the processor count clamped to 2–8: 12 cores give 6 and 32 give 8.
        var pending = ProcessRunner.RunAsync(runtime.Cli, new[]
        {
            "-m", Path.GetRelativePath(run, runtime.Model), "-f","input.wav","-l","auto","-t",
            Math.Clamp(Environment.ProcessorCount / 2, 2, 8).ToString(CultureInfo.InvariantCulture), "-ng","-ml","1","-sow",
            "-ojf","-of","recognized","-pp"
        }, run, token, line =>
        {
            if (line.Contains("progress", StringComparison.OrdinalIgnoreCase))
                progress($"识别声音 · {index + 1}/{total} · " + StudioUserText.Stage(line));
        });
        try
        {
            while (!pending.IsCompleted)
            {
                // WhenAny does not throw when the delay is cancelled, so the following check
                // raises the cancellation; otherwise a heartbeat message is sent every 15 s.
                await Task.WhenAny(pending, Task.Delay(TimeSpan.FromSeconds(15), token));
                token.ThrowIfCancellationRequested();
                if (!pending.IsCompleted) progress($"正在识别声音 · {index + 1}/{total} · 可暂停后继续");
            }
            // Awaiting again surfaces any failure from the process.
            await pending;
            var output = Path.Combine(run, "recognized.json");
            if (!File.Exists(output) || new FileInfo(output).Length > 16_000_000)
                throw new IOException("这段声音的识别结果缺失或过大，之前的结果已保留。");
            return await File.ReadAllTextAsync(output, token);
        }
        finally
        {
            // On cancellation, this waits for the process task to finish and logs its exception.
            // The caller's cleanup of the run folder then happens only after this wait.
            if (!pending.IsCompleted)
            {
                try { await pending; }
                catch (Exception residue) { Trace.TraceWarning("已取消声音识别：{0}", residue.Message); }
            }
        }
    }

    private static void CheckFile(VideoInfo audio)
    {
        var info = new FileInfo(audio.Path);
        // The file must still exist with the probed byte length and last-write ticks.
        if (!info.Exists || info.Length != audio.Bytes || info.LastWriteTimeUtc.Ticks != audio.ModifiedTicks)
            throw new IOException("识别期间原声音发生变化，请重新选择；此前的结果已保留。");
    }

    private static void CleanRunFolder(string path, string root)
    {
        var full = Path.GetFullPath(path);
        // Deletion is restricted to direct children of the run root whose names start with "run_".
        // Only top-level files are removed, so leftover subfolders make Directory.Delete fail,
        // which is logged.
        if (!full.StartsWith(Path.GetFullPath(root) + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase) ||
            !Path.GetFileName(full).StartsWith("run_", StringComparison.Ordinal)) return;
        try
        {
            foreach (var file in Directory.EnumerateFiles(full)) File.Delete(file);
            Directory.Delete(full);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Trace.TraceWarning("临时声音清理未完成：{0}", ex.Message);
        }
    }

    /// <summary>
    /// Uses invariant culture with up to eight decimals and no trailing zeros: 118 gives "118" and
    /// 0.5 gives "0.5".
    /// </summary>
    private static string N(double value) => value.ToString("0.########", CultureInfo.InvariantCulture);
}

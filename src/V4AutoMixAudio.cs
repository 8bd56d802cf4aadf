/*
 * Turns a background-music choice (a local file, AI music generated from a prompt, or no new
 * music) into one 48 kHz stereo WAV that covers a given duration exactly, and stores the
 * confirmation flag that gates AI music. Selections are validated, and a local file is bound to a
 * hash and probe result that are checked again before use. PrepareAsync works in one folder,
 * guarded by an in-process semaphore and an exclusive lock file, and keeps a JSON receipt with a
 * SHA-256 sidecar. It first obtains, verifies and saves a source, then renders, so a rerun reuses
 * the recorded source instead of fetching or generating it again. Each produced file is rehashed,
 * probed and fully decoded before it is recorded.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace VideoWorkbench;

internal static class V4AutoMixMusic
{
    /// <summary>
    /// Part of both the prepare fingerprint and the receipt; raising it makes every existing
    /// receipt fail the check in PrepareAsync instead of being reused.
    /// </summary>
    private const int Revision = 1;
    internal static V4AutoMixMusicOptions NewSelection() => new() { Source = "ai" };

    /// <summary>
    /// A null selection maps to the fixed "legacy" marker; otherwise the SHA-256 of the JSON form
    /// is used, so a change to any serialized field, including the local probe info, gives a new
    /// fingerprint.
    /// </summary>
    internal static string SelectionFingerprint(V4AutoMixMusicOptions options) =>
        options == null ? "legacy" : Hash(JsonSerializer.Serialize(options, JsonStore.Options));

    /// <summary>
    /// Deep copy by JSON round trip, so the clone shares no nested objects with the input.
    /// </summary>
    internal static V4AutoMixMusicOptions Clone(V4AutoMixMusicOptions options) =>
        options == null ? null : JsonSerializer.Deserialize<V4AutoMixMusicOptions>(JsonSerializer.Serialize(options, JsonStore.Options), JsonStore.Options);

    /// <summary>
    /// Uppercase hex of SHA-256 over the UTF-8 bytes, always 64 characters.
    /// </summary>
    private static string Hash(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    /// <summary>
    /// A null selection passes unchecked. All string fields must be non-null, and the prompt must
    /// be 1 to 2000 characters with no control characters other than tab, newline and carriage
    /// return, even for local and none sources.
    /// </summary>
    internal static void Validate(V4AutoMixMusicOptions options)
    {
        if (options == null) return;
        if (options.Source is not ("local" or "ai" or "none") || options.LocalPath == null || options.LocalHash == null ||
            options.Prompt == null || options.LocalPath.Length > 2000 || options.Prompt.Length is < 1 or > 2000 ||
            options.Prompt.Any(character => char.IsControl(character) && character is not ('\t' or '\n' or '\r')))
        {
            throw new IOException("背景音乐选择无效，请重新选择本地音乐或已配置的AI音乐服务。");
        }
        // ai and none must carry no local file record at all.
        if (options.Source is "ai" or "none")
        {
            if (options.LocalPath.Length != 0 || options.LocalHash.Length != 0 || options.LocalInfo != null)
                throw new IOException("AI配乐不能混入本地音乐来源记录，请重新选择。");
        }
        if (options.Source == "ai") VolcAutoMixAiMusicService.ValidatePrompt(options.Prompt);
        if (options.Source == "local")
        {
            // For local, an empty path means not yet chosen and must have no hash or info. A
            // non-empty path needs to be fully qualified, with a 64-digit hex hash and probe info
            // whose Path equals LocalPath.
            if (options.LocalPath.Length == 0
                ? options.LocalHash.Length != 0 || options.LocalInfo != null
                : !Path.IsPathFullyQualified(options.LocalPath) || !ValidHash(options.LocalHash) ||
                  options.LocalInfo == null || options.LocalInfo.Path != options.LocalPath)
            {
                throw new IOException("本地音乐路径、校验值和音频信息不完整，请重新选择文件。");
            }
        }
    }

    /// <summary>
    /// Accepts either letter case; a length of 64 matches a hex SHA-256.
    /// </summary>
    private static bool ValidHash(string value) => value.Length == 64 && value.All(Uri.IsHexDigit);

    /// <summary>
    /// Binds a picked file to its content: the full path, a hash taken before probing and decoding,
    /// and a second hash afterward that must match, so a file replaced during the slow steps is
    /// rejected.
    /// </summary>
    internal static async Task<V4AutoMixMusicOptions> SelectLocalAsync(string path, CancellationToken token)
    {
        path = Path.GetFullPath(path);
        var file = new FileInfo(path);
        // Size must be above zero and at most 500,000,000 bytes.
        if (!file.Exists || file.Length <= 0 || file.Length > 500_000_000) throw new IOException("本地音乐需为有效音频文件，且不能超过500MB。");
        string hash = await ProjectTransport.HashAsync(path, token);
        VideoInfo info = await new Transcoder().ProbeAsync(path, token);
        // Only audio with exactly one track and a finite duration from 0.5 to 3600 seconds is
        // accepted.
        if (info.Kind != MediaKind.Audio || info.AudioTracks != 1 || !double.IsFinite(info.Duration) || info.Duration is < .5 or > 3600)
            throw new IOException("请选择0.5秒至60分钟、含一条音轨的本地音乐文件；视频和无音轨文件不能当作配乐。");
        // A full decode catches files that probe fine but fail partway through.
        await DecodeAsync(path, token);
        if (await ProjectTransport.HashAsync(path, token) != hash) throw new IOException("选择音乐期间文件已变化，请重新选择。");
        return new () { Source = "local", LocalPath = path, LocalHash = hash, LocalInfo = info };
    }

    /// <summary>
    /// A cheap gate run before starting work; null and none need nothing.
    /// </summary>
    internal static async Task PreflightAsync(V4AutoMixMusicOptions options, CancellationToken token)
    {
        Validate(options);
        if (options == null || options.Source == "none") return;
        if (options.Source == "local")
        {
            if (options.LocalPath.Length == 0)
                throw new IOException("请先选择本地音乐文件，再开始一键制作；尚未提交任何新的AI请求。");
            // Short-circuits: a missing file skips hashing, and the probe only runs if the hash
            // still matches. The probe must then equal the info stored at selection.
            bool changed = !File.Exists(options.LocalPath) ||
                await ProjectTransport.HashAsync(options.LocalPath, token) != options.LocalHash ||
                await new Transcoder().ProbeAsync(options.LocalPath, token) != options.LocalInfo;
            if (changed) throw new IOException("本地音乐已移动或变化，请重新选择；不会使用旧配乐或静默回退内置音乐。");
        }
        else if (!V4AutoMixMusicConfiguration.Enabled)
        {
            // For ai, the only check is that the service was configured and confirmed through
            // V4AutoMixMusicConfiguration.SaveAsync.
            throw new IOException("AI配乐服务尚未配置并确认开通。火山AI音乐需要独立AK/SK与服务权限，不能复用Ark Token；不会改用普通DSP音乐。");
        }
    }

    /// <summary>
    /// Works in three stages in one folder: load or create the receipt, obtain and verify the
    /// source once, then render the full-length track. A stage already recorded in the receipt is
    /// re-verified and skipped. When verifyCurrent is given, it is awaited between stages so the
    /// caller can abort if its own state changed.
    /// </summary>
    internal static async Task<V4AutoMixMusicResult> PrepareAsync(V4AutoMixMusicOptions options,
        double seconds, string folder, Action<string> progress, CancellationToken token,
        IV4AutoMixAiMusicService service = null, Func<CancellationToken, Task> verifyCurrent = null)
    {
        Validate(options);
        if (!V5DurationPolicy.Valid(seconds))
            throw new IOException("配乐处理需要有效的完整成片时长。");
        // With an injected AI service the configuration check is skipped; local selections are
        // always checked again against the file on disk.
        if (options.Source == "local" || service == null) await PreflightAsync(options, token);
        string selection = SelectionFingerprint(options);
        // Binds the folder to the revision, the selection and the exact duration; changing any of
        // them makes an existing receipt in this folder fail the check below.
        string fingerprint = Hash(JsonSerializer.Serialize(new { Revision, selection, seconds }, JsonStore.Options));
        folder = Path.GetFullPath(folder);
        Directory.CreateDirectory(folder);
        // The wait has a zero timeout, so a second call for the same folder in this process fails
        // at once instead of queueing.
        SemaphoreSlim gate = Gates.GetOrAdd(folder, _ => new SemaphoreSlim(1, 1));
        if (!await gate.WaitAsync(0, token))
            throw new IOException("这份背景音乐正在准备，请先等待或暂停。");
        try
        {
            // The exclusive share mode keeps another process from working in the same folder; the
            // handle stays open until the try block ends.
            await using FileStream lease = new(Path.Combine(folder, "音乐执行.lock"), FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.None);
            string stateFile = Path.Combine(folder, "音乐处理.json");
            Receipt receipt;
            if (File.Exists(stateFile))
            {
                // Receipts above 200,000 bytes are refused before being read.
                if (new FileInfo(stateFile).Length > 200_000)
                    throw new IOException("音乐处理记录过大，原产物保留。");
                receipt = JsonSerializer.Deserialize<Receipt>(await File.ReadAllTextAsync(stateFile, token), JsonStore.Options)
                    ?? throw new IOException("音乐处理记录无效。");
                if (receipt.Revision != Revision || receipt.Fingerprint != fingerprint || receipt.Result == null)
                    throw new IOException("本目录的音乐来源或目标时长已变化，不能覆盖或复用旧音乐。");
                // A missing sidecar, or one whose recorded hash differs from the current receipt
                // file, means the receipt was changed outside SaveReceiptAsync.
                bool receiptChanged = !File.Exists(stateFile + ".sha256");
                if (!receiptChanged)
                {
                    string recorded = JsonSerializer.Deserialize<string>(await File.ReadAllTextAsync(stateFile + ".sha256", token), JsonStore.Options);
                    receiptChanged = recorded != await ProjectTransport.HashAsync(stateFile, token);
                }
                if (receiptChanged) throw new IOException("音乐处理回执已变化，不能使用旧来源或重新生成。");
            }
            else
            {
                // A new receipt is written before any work, so an interrupted run still leaves a
                // record binding the folder to this fingerprint.
                receipt = new()
                {
                    Fingerprint = fingerprint,
                    Result = new()
                    {
                        Fingerprint = fingerprint, SelectionFingerprint = selection,
                        Source = options.Source, PlanSeconds = seconds
                    }
                };
                await SaveReceiptAsync(stateFile, receipt);
            }
            V4AutoMixMusicResult result = receipt.Result;
            // For local sources, the stored hash and original path are compared only once a source
            // has been recorded, since SourceHash is empty before that.
            if (result.Fingerprint != fingerprint || result.SelectionFingerprint != selection ||
                result.Source != options.Source || result.PlanSeconds != seconds ||
                (options.Source == "local" && result.SourceHash.Length > 0 &&
                    (result.SourceHash != options.LocalHash || result.OriginalPath != options.LocalPath)))
            {
                throw new IOException("音乐产物没有绑定当前选择和原始文件，不能应用。");
            }
            if (verifyCurrent != null) await verifyCurrent(token);
            // An empty SourceHash means no source was obtained yet. Once it is set, the source is
            // only re-verified and never replaced here, so AI music is not requested again for
            // this folder.
            if (result.SourceHash.Length == 0)
            {
                if (options.Source == "none")
                {
                    // A one-second silent 48 kHz stereo clip, later looped to full length like any
                    // other source; the unique name and -n keep an existing file from being
                    // overwritten.
                    string silence = Path.Combine(folder, $"不新增配乐_{Guid.NewGuid():N}.wav");
                    await ProcessRunner.RunAsync(new Transcoder().Ffmpeg,
                        new[] { "-v", "error", "-nostdin", "-n", "-f", "lavfi", "-i",
                            "anullsrc=r=48000:cl=stereo", "-t", "1", "-c:a", "pcm_s16le", silence },
                        folder, token);
                    result.SourcePath = silence;
                    result.SourceHash = await ProjectTransport.HashAsync(silence, token);
                    result.SourceInfo = await new Transcoder().ProbeAsync(silence, token);
                    result.Provider = "未新增配乐";
                    result.Method = "用户关闭新配乐，仅提供静音辅助轨，不调用音乐生成服务。";
                }
                else if (options.Source == "local")
                {
                    progress("读取用户选择的本地音乐，不调用云端配乐服务");
                    string extension = Path.GetExtension(options.LocalPath);
                    // The copy keeps the original extension and is opened with CreateNew, so it
                    // cannot replace an existing file.
                    string copy = Path.Combine(folder, $"用户音乐_{Guid.NewGuid():N}{extension}");
                    await using (var input = new FileStream(options.LocalPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    await using (var output = new FileStream(copy, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        await input.CopyToAsync(output, token);
                    // Both the copy and the original are rehashed, so a change during copying is
                    // detected on either side.
                    if (await ProjectTransport.HashAsync(copy, token) != options.LocalHash ||
                        await ProjectTransport.HashAsync(options.LocalPath, token) != options.LocalHash)
                    {
                        throw new IOException("复制音乐期间原文件已变化，复制品保留但不使用。");
                    }
                    result.OriginalPath = options.LocalPath;
                    result.SourcePath = copy;
                    result.SourceHash = options.LocalHash;
                    result.SourceInfo = await new Transcoder().ProbeAsync(copy, token);
                    result.Provider = "用户本地文件";
                    result.Method = "用户选定本地音乐；普通FFmpeg循环或裁切、响度统一和首尾淡入淡出，不是AI音乐生成。";
                }
                else
                {
                    // Without an injected service, the default one is built with null arguments;
                    // the generated file goes into a subfolder.
                    var generated = await (service ?? new VolcAutoMixAiMusicService(null, null))
                        .GenerateAsync(seconds, options.Prompt,
                            Path.Combine(folder, "火山AI音乐"), progress, token, verifyCurrent);
                    result.SourcePath = generated.Path;
                    result.SourceHash = generated.Hash;
                    result.SourceInfo = generated.Info;
                    result.Provider = generated.Provider;
                    result.Model = generated.Model;
                    result.RequestId = generated.RequestId;
                    result.TaskId = generated.TaskId;
                    result.ProviderReceiptPath = generated.ReceiptPath;
                    result.ProviderReceiptHash = generated.ReceiptHash;
                    result.EstimatedReservation = generated.EstimatedReservation;
                    result.FeeState = generated.FeeState;
                    result.Method = "火山AI音乐云端生成纯器乐；普通FFmpeg循环或裁切、响度统一和首尾淡入淡出。";
                }
                // Saving right after verification records the source, so a later failure while
                // rendering does not lose it.
                await VerifySourceAsync(result, token);
                await SaveReceiptAsync(stateFile, receipt);
            }
            else
            {
                await VerifySourceAsync(result, token);
            }
            // A recorded prepared file is re-verified against the target duration and returned
            // without rendering again.
            if (result.Hash.Length > 0)
            {
                result.Info = await VerifyPreparedAsync(result.Path, result.Hash, seconds, token);
                if (verifyCurrent != null) await verifyCurrent(token);
                return result;
            }

            double sourceSeconds = result.SourceInfo.Duration;
            // The number of source passes needed to fill the target, at least one. For example, 95
            // s over a 30 s source gives ceil(3.17) = 4, and over a 120 s source gives 1. The
            // checked cast throws instead of wrapping on huge ratios.
            result.LoopCount = Math.Max(1, checked((int)Math.Ceiling(seconds / sourceSeconds)));
            // Counted as trimmed only when the source is longer than the target by more than one
            // 48 kHz sample.
            result.Trimmed = sourceSeconds > seconds + 1d / 48000;
            string path = Path.Combine(folder, $"完整背景音乐_{Guid.NewGuid():N}.wav");
            // The exact output length in samples, e.g. 95.5 s × 48000 = 4,584,000.
            long samples = checked((long)Math.Round(seconds * 48000, MidpointRounding.AwayFromZero));
            // Fades are 0.2 s in and 0.35 s out, each capped at a quarter of the length; a 1 s
            // target gets 0.2 s in and 0.25 s out.
            double fadeIn = Math.Min(.2, seconds / 4);
            double fadeOut = Math.Min(.35, seconds / 4);
            // loudnorm targets -25 LUFS with a -8 dB true peak, and the fade-out starts at seconds
            // − fadeOut. apad and then atrim force exactly `samples` samples whether the looped
            // input runs short or long, and asetpts rebuilds timestamps from the sample count.
            string filter = $"loudnorm=I=-25:TP=-8:LRA=5,aresample=48000,aformat=sample_fmts=fltp:channel_layouts=stereo,afade=t=in:d={N(fadeIn)},afade=t=out:st={N(seconds - fadeOut)}:d={N(fadeOut)}," +
                $"apad=whole_len={samples},atrim=end_sample={samples},asetpts=N/SR/TB";
            progress("普通CPU处理配乐：" + (result.LoopCount > 1 ? $"循环{result.LoopCount}次" :
                result.Trimmed ? "按画面裁切" : "保持时长") + "，首尾淡入淡出；讲话压低在混音阶段执行");
            // -stream_loop -1 repeats the input endlessly, and the atrim in the filter ends the
            // output; -rf64 auto lets long outputs grow past the plain WAV size limit.
            await ProcessRunner.RunAsync(new Transcoder().Ffmpeg,
                new[] { "-v", "error", "-nostdin", "-threads", "2", "-stream_loop", "-1", "-i",
                    result.SourcePath, "-map", "0:a:0", "-af", filter, "-ar", "48000",
                    "-ac", "2", "-c:a", "pcm_s16le", "-rf64", "auto", path }, folder, token);
            // Result fields are assigned only after the render, the source and, for local music,
            // the original file pass every check again, so a failed run leaves no Path or Hash in
            // the receipt.
            string hash = await ProjectTransport.HashAsync(path, token);
            VideoInfo info = await VerifyPreparedAsync(path, hash, seconds, token);
            await VerifySourceAsync(result, token);
            if (options.Source == "local") await PreflightAsync(options, token);
            if (verifyCurrent != null) await verifyCurrent(token);
            result.Path = path; result.Hash = hash; result.Info = info;
            result.Warnings = result.LoopCount > 1
                ? new List<string> { "本段音乐较短，已普通循环至完整画面；循环接点与音乐风格仍需试听，不代表AI重新作曲。" }
                : new();
            receipt.State = "已完成";
            await SaveReceiptAsync(stateFile, receipt);
            return result;
        }
        finally
        {
            // Released on every exit path, including the throws above.
            gate.Release();
        }
    }

    /// <summary>
    /// Keyed by the full folder path, ignoring case; an entry is created the first time a folder is
    /// prepared.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Uses the invariant culture with up to eight decimals and no exponent, so filter arguments
    /// always use '.'; e.g. 94.65 becomes "94.65" and 1 becomes "1".
    /// </summary>
    private static string N(double value) => value.ToString("0.########", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// The persisted form of one folder's progress; a fresh instance carries the current Revision.
    /// </summary>
    private sealed class Receipt
    {
        public int Revision { get; set; } = V4AutoMixMusic.Revision;
        public string Fingerprint { get; set; } = "";
        public string State { get; set; } = "准备中";
        public V4AutoMixMusicResult Result { get; set; } = new();
    }

    /// <summary>
    /// Writes the receipt, then a sidecar holding its hash for the check in PrepareAsync.
    /// Cancellation is not passed in, so a cancelled run cannot stop between the two writes and
    /// leave a receipt that the next run would reject.
    /// </summary>
    private static async Task SaveReceiptAsync(string file, Receipt receipt)
    {
        await JsonStore.SaveAsync(file, receipt, CancellationToken.None);
        string recordHash = file + ".sha256";
        await JsonStore.SaveAsync(recordHash, await ProjectTransport.HashAsync(file, CancellationToken.None), CancellationToken.None);
    }

    /// <summary>
    /// Decodes the first audio stream to the null muxer; -xerror makes ffmpeg stop with an error at
    /// the first decode failure.
    /// </summary>
    private static async Task DecodeAsync(string path, CancellationToken token) =>
        await ProcessRunner.RunAsync(new Transcoder().Ffmpeg,
            new[] { "-v", "error", "-xerror", "-nostdin", "-threads", "2", "-i", path,
                "-map", "0:a:0", "-f", "null", "-" }, null, token);

    /// <summary>
    /// Checks a cached source: its hash, one audio track of 0.5 to 3600 s, a probe equal to any
    /// stored info, the provider receipt when one is recorded, and a full decode. The fresh probe
    /// is then stored.
    /// </summary>
    private static async Task VerifySourceAsync(V4AutoMixMusicResult result, CancellationToken token)
    {
        if (!ValidHash(result.SourceHash) || !File.Exists(result.SourcePath) ||
            await ProjectTransport.HashAsync(result.SourcePath, token) != result.SourceHash)
        {
            throw new IOException("已缓存的音乐原文件已变化或移走，不会自动重新收费生成。");
        }
        VideoInfo info = await new Transcoder().ProbeAsync(result.SourcePath, token);
        if (info.AudioTracks != 1 || !double.IsFinite(info.Duration) ||
            info.Duration is < .5 or > 3600)
        {
            throw new IOException("音乐产物没有可用音轨或时长无效。");
        }
        if (result.SourceInfo != null && result.SourceInfo != info)
            throw new IOException("音乐音轨信息与保存记录不符。");
        // An empty provider receipt hash skips this check.
        if (result.ProviderReceiptHash.Length > 0 &&
            (!ValidHash(result.ProviderReceiptHash) || !File.Exists(result.ProviderReceiptPath) ||
             await ProjectTransport.HashAsync(result.ProviderReceiptPath, token) != result.ProviderReceiptHash))
        {
            throw new IOException("云端配乐回执缺失或变化，不能继续使用未经验证的来源。");
        }
        await DecodeAsync(result.SourcePath, token);
        result.SourceInfo = info;
    }

    /// <summary>
    /// Allows a duration error of one 48 kHz sample plus 1e-6 s, about 21.8 µs; the rehash after
    /// decoding catches a file changed during the check.
    /// </summary>
    internal static async Task<VideoInfo> VerifyPreparedAsync(string path, string hash,
        double seconds, CancellationToken token)
    {
        if (!ValidHash(hash) || !File.Exists(path) ||
            await ProjectTransport.HashAsync(path, token) != hash)
        {
            throw new IOException("完整背景音乐已变化或移走。");
        }
        VideoInfo info = await new Transcoder().ProbeAsync(path, token);
        if (info.Kind != MediaKind.Audio || info.AudioTracks != 1 ||
            Math.Abs(info.Duration - seconds) > 1d / 48000 + 0.000001)
        {
            throw new IOException("完整背景音乐未按画面精确覆盖，不能使用。");
        }
        await DecodeAsync(path, token);
        if (await ProjectTransport.HashAsync(path, token) != hash) throw new IOException("音乐校验期间文件变化。");
        return info;
    }

    /// <summary>
    /// The result of ValidateFile; Seconds is the probed duration.
    /// </summary>
    internal sealed record LocalMusicFile(string Path, string Hash, VideoInfo Info)
    {
        internal double Seconds => Info.Duration;
    }

    /// <summary>
    /// Checks a picked music file on the spot, as SelectLocalAsync does: hash, probe and a full
    /// decode, which quick skips. Runs off the UI thread and waits, since the music dialog is
    /// synchronous.
    /// </summary>
    internal static LocalMusicFile ValidateFile(string path, bool quick) => Task.Run(async () =>
    {
        path = Path.GetFullPath(path);
        var file = new FileInfo(path);
        if (!file.Exists || file.Length <= 0 || file.Length > 500_000_000) throw new IOException("本地音乐需为有效音频文件，且不能超过500MB。");
        // CancellationToken.None is used throughout, so the caller blocks until hashing, probing
        // and any decode finish.
        string hash = await ProjectTransport.HashAsync(path, CancellationToken.None);
        VideoInfo info = await new Transcoder().ProbeAsync(path, CancellationToken.None);
        if (info.Kind != MediaKind.Audio || info.AudioTracks != 1 || !double.IsFinite(info.Duration) || info.Duration is < .5 or > 3600)
            throw new IOException("请选择0.5秒至60分钟、含一条音轨的本地音乐文件；视频和无音轨文件不能当作配乐。");
        // With quick set, a file that fails partway through is caught only by the full decode in
        // PrepareAsync.
        if (!quick) await DecodeAsync(path, CancellationToken.None);
        if (await ProjectTransport.HashAsync(path, CancellationToken.None) != hash) throw new IOException("选择音乐期间文件已变化，请重新选择。");
        return new LocalMusicFile(path, hash, info);
    }).GetAwaiter().GetResult();

    /// <summary>
    /// The selection the music dialog ends with: a local file bound by its hash and probe (an
    /// empty path stays "not yet chosen"), or AI music from the prompt. The result is validated.
    /// </summary>
    internal static V4AutoMixMusicOptions FromChoice(bool local, string prompt, string localPath, bool quick)
    {
        // A blank or whitespace-only prompt falls back to the default prompt of a fresh options
        // object.
        var options = new V4AutoMixMusicOptions { Source = local ? "local" : "ai", Prompt = (prompt ?? "").Trim() };
        if (options.Prompt.Length == 0) options.Prompt = new V4AutoMixMusicOptions().Prompt;
        // A blank path keeps a local selection in the not-yet-chosen state, which Validate accepts
        // and PreflightAsync rejects.
        if (local && !string.IsNullOrWhiteSpace(localPath))
        {
            var file = ValidateFile(localPath, quick);
            options.LocalPath = file.Path; options.LocalHash = file.Hash; options.LocalInfo = file.Info;
        }
        Validate(options);
        return options;
    }
}

/// <summary>
/// Records in a small JSON file under the studio storage root whether AI music was confirmed; the
/// keys themselves go to CredentialStore.
/// </summary>
internal static class V4AutoMixMusicConfiguration
{
    private sealed class Settings
    {
        public int Version { get; set; } = 1;
        public bool ServiceConfirmed { get; set; }
        public DateTimeOffset ConfirmedAt { get; set; }
    }

    private static string FileName => Path.Combine(StudioStorage.Root, "volc-music-service.json");
    /// <summary>
    /// Reread on every access. A missing file, one over 10,000 bytes, an IOException or
    /// JsonException, a null result, another version or an unconfirmed flag all read as disabled.
    /// </summary>
    internal static bool Enabled
    {
        get
        {
            try
            {
                if (!File.Exists(FileName) || new FileInfo(FileName).Length > 10_000) return false;
                Settings settings = JsonSerializer.Deserialize<Settings>(File.ReadAllText(FileName), JsonStore.Options);
                return settings != null && settings.Version == 1 && settings.ServiceConfirmed;
            }
            catch (IOException) { return false; }
            catch (JsonException) { return false; }
        }
    }

    /// <summary>
    /// Requires confirmation and keys of 8 to 256 characters with no whitespace. Both keys are
    /// stored before the settings file, so Enabled turns true only after the credentials are saved;
    /// cancellation is checked once, before any write.
    /// </summary>
    internal static async Task SaveAsync(string accessKeyId, string secretAccessKey, bool confirmed, CancellationToken token)
    {
        if (!confirmed) throw new IOException("请先确认已开通火山AI音乐的按时长纯音乐服务和最小权限访问凭据；本软件不能用Ark Token代替。");
        if (string.IsNullOrWhiteSpace(accessKeyId) || string.IsNullOrWhiteSpace(secretAccessKey) ||
            accessKeyId.Length is < 8 or > 256 || secretAccessKey.Length is < 8 or > 256 ||
            accessKeyId.Any(char.IsWhiteSpace) || secretAccessKey.Any(char.IsWhiteSpace))
        {
            throw new IOException("请填写有效的独立AK/SK，不能把Ark Token填到这里。");
        }
        token.ThrowIfCancellationRequested();
        Directory.CreateDirectory(StudioStorage.Root);
        CredentialStore.Save(accessKeyId, VolcAutoMixAiMusicService.AccessKeyTarget);
        CredentialStore.Save(secretAccessKey, VolcAutoMixAiMusicService.SecretKeyTarget);
        await JsonStore.SaveAsync(FileName, new Settings
        {
            ServiceConfirmed = true,
            ConfirmedAt = DateTimeOffset.UtcNow
        }, token);
    }
}

/*
 * Runs a paid cloud restyling job for one 2 to 10 second clip and keeps a JSON receipt in the job
 * folder, so a rerun resumes the same job instead of paying again. GenerateForModelAsync drives
 * the flow: it checks and copies the source, freezes a fingerprint of the model, prompt, input
 * hash and probe data, uploads a relay copy, writes a hashed request file, submits once, downloads
 * the result and verifies it. Progress is saved to the receipt between stages, and a stored value
 * that disagrees with current inputs or files stops the run rather than resubmitting. The service
 * class supplies account checks, relay upload, quoted submission, download and relay removal;
 * PrepareAsync must run first on the same instance.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Collections.Concurrent;

namespace VideoWorkbench;

/// <summary>
/// Adapter that GenerateForModelAsync drives through the interface; it holds the remote client only
/// after PrepareAsync has run.
/// </summary>
internal sealed class TornerexAutoMixVisualService : IV4CloudCharacterService
{
    /// <summary>
    /// Stays null until PrepareAsync succeeds, and SubmitAsync and DownloadAsync throw
    /// InvalidOperationException while it is null.
    /// </summary>
    private TornerexClient? client;
    /// <summary>
    /// Checks the account setup, then requires a logged-in user, trying a session restore only when
    /// none is loaded, and only then builds the client from the stored key.
    /// </summary>
    public async Task PrepareAsync(CancellationToken token)
    {
        AiAccountSetup.Ensure(AiService.Tornerex, token);
        if (AccountClient.User == null && !await AccountClient.RestoreAsync(token))
            throw new IOException("请先登录软件，再进行云端画面重构。");
        client = new(AiAccountSetup.Key(AiService.Tornerex), null, null);
    }
    /// <summary>
    /// Returns the relay id and URL that the caller checks with ValidateUpload before storing them.
    /// </summary>
    public Task<(string Id, string Url)> UploadAsync(string path, CancellationToken token)
        => AccountClient.RelayVideoAsync(path, token);
    /// <summary>
    /// Accepts only finite lengths from 2 to 10 seconds inclusive, so NaN, infinity, 1.9 or 10.5
    /// fail before any spending is quoted or requested.
    /// </summary>
    public async Task<string> SubmitAsync(object payload, double seconds, CancellationToken token)
    {
        if (!double.IsFinite(seconds) || seconds is < 2 or > 10)
            throw new IOException("云端画面重构只提交 2 至 10 秒短段。");
        // 典名重构按输入与预计输出等长计秒：输入 5 秒计 5 秒；输出同样按该秒数记账。
        var created = await (client ?? throw new InvalidOperationException("云端画面服务尚未准备。")).RequestAsync(
            "video/generation",
            payload,
            token,
            true,
            new SpendingQuote(
                "云端画面重构",
                "tornerex:wan2.7-videoedit:video",
                (decimal)seconds * 2m,
                0.602084m,
                "按典名公开 720P 报价基准估算（2026-10-15 核对），输入与预计等长输出均按秒计费；0.602084 元仅为报价基准，不是本任务实际账单，实际以典名账单为准。"));
        // The task id is read from data.task_id in the response and checked, so an empty or
        // oversized id fails here instead of being saved into the receipt.
        var id = created.GetProperty("data").GetProperty("task_id").GetString();
        V4AutoMixVisualCloud.ValidateTaskId(id);
        return id!;
    }
    /// <summary>
    /// Streams the finished task into the given path; the caller passes a receipt-owned name that
    /// has passed LocalFile.
    /// </summary>
    public Task DownloadAsync(string taskId, string output, Action<string>? progress, CancellationToken token)
        => (client ?? throw new InvalidOperationException("云端画面服务尚未准备。")).DownloadVideoAsync(taskId, output, progress, token);
    /// <summary>
    /// Uses its own 8 second timeout instead of the caller's token, so removal can still be
    /// attempted after the job token has been cancelled.
    /// </summary>
    public async Task RemoveAsync(string id)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
        await AccountClient.RemoveRelayAsync(id, timeout.Token);
    }
}

/// <summary>
/// Orchestrates one cloud job per folder and keeps all job state in the receipt JSON next to a lock
/// file, the copied input, the request file and the raw result.
/// </summary>
internal static class V4AutoMixVisualCloud
{
    internal const string Model = "wan2.7-videoedit";
    internal const int Revision = 1;
    /// <summary>
    /// 32 &lt;&lt; 20 is 33,554,432 bytes, the size cap for the source, the copied input and the
    /// probed input.
    /// </summary>
    private const long MaximumInputBytes = 32L << 20;
    /// <summary>
    /// 1 &lt;&lt; 30 bytes (1 GiB) caps the downloaded raw result when it is verified.
    /// </summary>
    private const long MaximumRawBytes = 1L << 30;
    /// <summary>
    /// One semaphore per input path, compared case-insensitively, so calls in this process that
    /// target the same folder run one at a time.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Stored in every receipt, and ValidateReceipt refuses a receipt whose copy differs from this
    /// constant.
    /// </summary>
    private const string QualityBoundary = "仅完成文件、完整解码、时长与比例的技术校验；尚未评审剧情、人物身份、动作一致性或画面质量，不代表查重通过。";
    /// <summary>
    /// Persisted job record; empty strings and false flags mean that a stage has not happened yet.
    /// </summary>
    private sealed class Receipt
    {
        public int Revision { get; set; } = 1;
        public string Model { get; set; } = V4AutoMixVisualCloud.Model;
        public string Fingerprint { get; set; } = "";
        public string SourcePath { get; set; } = "";
        public string SourceHash { get; set; } = "";
        public VideoInfo? SourceInfo { get; set; }
        public string Prompt { get; set; } = "";
        public string PromptHash { get; set; } = "";
        public string InputHash { get; set; } = "";
        public string UploadId { get; set; } = "";
        public string UploadUrl { get; set; } = "";
        public DateTimeOffset UploadExpiresAt { get; set; }
        public bool UploadReleased { get; set; }
        public string RequestFile { get; set; } = "";
        public string PayloadHash { get; set; } = "";
        public string TaskId { get; set; } = "";
        /// <summary>
        /// Set true just before the paid submit and cleared only on a returned id or a listed
        /// rejection, so a crash in between blocks automatic resubmission.
        /// </summary>
        public bool SubmissionPending { get; set; }
        /// <summary>
        /// HTTP status of a definite rejection; once it is set, later runs refuse to resubmit.
        /// </summary>
        public int? RejectedStatus { get; set; }
        public string RejectedReason { get; set; } = "";
        public string RawFile { get; set; } = "";
        public string RawHash { get; set; } = "";
        public VideoInfo? RawInfo { get; set; }
        public string TechnicalState { get; set; } = "未提交";
        /// <summary>
        /// Once set, ValidateRawAsync rethrows this message on every later run without probing
        /// again.
        /// </summary>
        public string TechnicalFailure { get; set; } = "";
        /// <summary>
        /// Never set by this code, and ValidateReceipt rejects a receipt where it is true.
        /// </summary>
        public bool ContentQualityAccepted { get; set; }
        public string QualityBoundary { get; set; } = V4AutoMixVisualCloud.QualityBoundary;
        public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
        public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
    }

    internal static Task<string> GenerateAsync(string inputVideo, string prompt, string folder, Action<string>? progress, CancellationToken token, IV4CloudCharacterService? service = null)
        => GenerateForModelAsync(inputVideo, prompt, folder, progress, token, Model, Payload, service ?? new TornerexAutoMixVisualService());

    /// <summary>
    /// The order matters: lease, source checks, input copy, per-input gate, receipt load and
    /// validation, then either result validation, download resume or the upload, request, submit
    /// and download path, with the receipt saved between paid or remote steps.
    /// </summary>
    internal static async Task<string> GenerateForModelAsync(string inputVideo, string prompt, string folder, Action<string>? progress, CancellationToken token, string actualModel, Func<string, string, object> payloadFactory, IV4CloudCharacterService service)
    {
        var source = Path.GetFullPath(inputVideo);
        if (!File.Exists(source)) throw new FileNotFoundException("把本草图返回文件放回原路；原视频已经移动，不能给同名文件提交云端。", source);
        long length = new FileInfo(source).Length;
        // Zero-byte files and anything over 33,554,432 bytes are refused before any folder is
        // created or hashed.
        if (length is < 1 or > MaximumInputBytes) throw new IOException("云端画面重构只接受 2 至 10 秒的 32 MB 内短视频。");
        var directory = Path.GetFullPath(folder);
        Directory.CreateDirectory(directory);
        var input = Path.Combine(directory, "cloud-input.mp4");
        var stateFile = Path.Combine(directory, "下载记录.json");
        var fullPrompt = BuildPrompt(prompt);
        var sourceHash = await ProjectTransport.HashAsync(source, token).ConfigureAwait(false);
        SemaphoreSlim writeGate;
        // The lock file is opened with FileShare.None, so a second process working on the same
        // folder fails here until this one disposes the lease.
        await using var lease = OpenLease(directory);
        // Probes the source twice, once here and once inside VerifySourceAsync, and requires equal
        // results, so a file changing during the probe fails early.
        await VerifySourceAsync(new(), source, sourceHash, await new Transcoder().ProbeAsync(source, token), token).ConfigureAwait(false);
        // An existing copy is not replaced; ValidateReceipt later requires its hash to equal the
        // source hash.
        if (!File.Exists(input)) await CopyInputAsync(source, input, sourceHash, token).ConfigureAwait(false);
        string inputHash = await ProjectTransport.HashAsync(input, token).ConfigureAwait(false);
        string sourcePath = Path.GetFullPath(source);
        // The gate is taken after the lease and released in the finally below, so every return and
        // throw path frees it.
        writeGate = Gates.GetOrAdd(input, _ => new SemaphoreSlim(1, 1));
        await writeGate.WaitAsync(token).ConfigureAwait(false);
        try
        {
        // The factory supplies a new Receipt, whose empty Fingerprint marks a first run for this
        // folder.
        var state = await JsonStore.LoadVersionedAsync(stateFile, Revision, () => new Receipt(), token).ConfigureAwait(false);
        var info = await new Transcoder().ProbeAsync(source, token).ConfigureAwait(false);
        var sourceInfo = info;
        // Covers the trimmed user prompt, the input hash and the probe data, so editing the prompt
        // or swapping the clip changes the fingerprint and makes ValidateReceipt refuse the stored
        // job.
        var fingerprint = Hash(System.Text.Json.JsonSerializer.Serialize(new { Model, Prompt = prompt.Trim(), InputHash = inputHash, Info = sourceInfo }));
        // Identity fields are frozen only on the first run; later runs must match them exactly.
        if (state.Fingerprint.Length == 0)
        {
            state.Model = actualModel;
            state.Fingerprint = fingerprint;
            state.SourcePath = sourcePath;
            state.SourceHash = sourceHash;
            state.SourceInfo = info;
            state.Prompt = fullPrompt;
            state.PromptHash = Hash(fullPrompt);
            state.InputHash = inputHash;
            // The raw result name is picked once and stays fixed, so a resumed download writes to
            // the same file.
            state.RawFile = Guid.NewGuid().ToString("N") + ".mp4";
        }
        ValidateReceipt(state, fingerprint, sourcePath, sourceHash, fullPrompt, info, actualModel);
        var engine = new Transcoder();
        var outputInfo = await engine.ProbeAsync(input, token).ConfigureAwait(false);
        ValidateInput(outputInfo);
        bool saved = await JsonStore.SaveVersionedAsync(stateFile, state, token).ConfigureAwait(false);
        if (!saved) throw new IOException("没有保存云端画面状态，请更换稳定文件夹后再试。");
        // A hashed result means the paid work is already done, so only the local checks run, with
        // no network call.
        if (state.RawHash.Length > 0) return await ValidateRawAsync(engine, directory, state, stateFile, token).ConfigureAwait(false);
        // A pending flag left over means the earlier submit's outcome is unknown, so the run stops
        // instead of risking a second charge.
        if (state.SubmissionPending) throw new IOException("上次付费提交无结果，未证明典名未受理；没有重新支付。请先核对典名任务。");
        // 400 and 401 get their own message; any other stored rejection falls through to the next
        // line.
        if (state.RejectedStatus is 400 or 401) throw new IOException("典名拒绝了本次提交，请更换账号再核对；没有自动重提。");
        if (state.RejectedStatus.HasValue) throw new IOException("典名本次提交未返回任务编号，先核对任务；没有自动重提。");
        // A known task id resumes at the download and skips upload, request and submit.
        if (state.TaskId.Length > 0)
        {
            progress?.Invoke("正在继续核对已提交的任务…");
            await service.DownloadAsync(state.TaskId, LocalFile(directory, state.RawFile), progress, token).ConfigureAwait(false);
            return await ValidateRawAsync(engine, directory, state, stateFile, token).ConfigureAwait(false);
        }
        progress?.Invoke("正在准备云端画面重构…");
        await service.PrepareAsync(token).ConfigureAwait(false);
        // A relay past its recorded expiry is dropped and its fields cleared, so the block below
        // uploads a fresh copy.
        if (state.UploadExpiresAt <= DateTimeOffset.UtcNow && state.UploadId.Length > 0 && !state.UploadReleased)
        {
            if (state.UploadExpiresAt <= DateTimeOffset.UtcNow)
                await service.RemoveAsync(state.UploadId).ConfigureAwait(false);
            state.UploadReleased = true;
            state.UploadId = "";
            state.UploadUrl = "";
            await SaveAsync(stateFile, state).ConfigureAwait(false);
        }
        progress?.Invoke("正在发布短时转发素材…");
        // Uploads only when no id and URL are stored; a stored pair is checked again instead.
        if (state.UploadId.Length == 0 || state.UploadUrl.Length == 0)
        {
            var relay = await service.UploadAsync(input, token).ConfigureAwait(false);
            ValidateUpload(relay.Id, relay.Url);
            state.UploadId = relay.Id;
            state.UploadUrl = relay.Url;
            // The expiry is estimated locally from the retention period, and the check above
            // compares it with the clock.
            state.UploadExpiresAt = DateTimeOffset.UtcNow.Add(AccountClient.RelayRetention);
            await SaveAsync(stateFile, state).ConfigureAwait(false);
        }
        else ValidateUpload(state.UploadId, state.UploadUrl);
        state.InputHash = inputHash;
        await ValidateRequestAsync(directory, state, payloadFactory, token).ConfigureAwait(false);
        object? payload = null;
        // First build of the request: its hash is saved, the serialized payload is written to a
        // new file that must not already exist, and that file is the evidence of what was sent.
        if (state.PayloadHash.Length == 0)
        {
            payload = payloadFactory(state.UploadUrl, fullPrompt);
            ValidatePayloadModel(payload, state.Model);
            string serialized = System.Text.Json.JsonSerializer.Serialize(payload, JsonStore.Options);
            state.PayloadHash = Hash(serialized);
            state.RequestFile = state.RequestFile.Length > 0 ? state.RequestFile : Guid.NewGuid().ToString("N") + ".json";
            var requestPath = Path.Combine(directory, state.RequestFile);
            bool reserved = JsonStore.CreateNew(requestPath, serialized);
            // If the freshly written file does not hash to the payload hash, it is deleted and
            // written once more.
            if (reserved && await ProjectTransport.HashAsync(requestPath, token).ConfigureAwait(false) != state.PayloadHash)
            {
                File.Delete(requestPath);
                reserved = JsonStore.CreateNew(requestPath, serialized);
            }
            // If the file could not be created, an existing file is accepted only when its hash
            // matches.
            if (!reserved)
            {
                if (await ProjectTransport.HashAsync(requestPath, token).ConfigureAwait(false) != state.PayloadHash)
                    throw new IOException("云端请求凭据已被修改，无法证明是否曾经提交；请恢复原文件，不会自动重提。");
            }
            await SaveAsync(stateFile, state).ConfigureAwait(false);
        }
        // Whether the request was just written or already existed, the file on disk must still
        // hash to the stored payload hash.
        await VerifyFileAsync(LocalFile(directory, state.RequestFile), state.PayloadHash, 100000, token).ConfigureAwait(false);
        // On a resumed run the payload is rebuilt from the stored URL and prompt and must
        // serialize to the same hash as the saved request.
        if (payload == null)
        {
            payload = payloadFactory(state.UploadUrl, fullPrompt);
            ValidatePayloadModel(payload, state.Model);
            if (Hash(System.Text.Json.JsonSerializer.Serialize(payload, JsonStore.Options)) != state.PayloadHash)
                throw new IOException("云端请求内容与重新生成的载荷哈希不一致，停止处理。");
        }
        if (state.TaskId.Length == 0)
        {
            progress?.Invoke("正在向典名提交云端画面重构…");
            // The pending flag is saved before the paid call, so a crash or cancellation during it
            // leaves evidence that blocks an automatic retry.
            state.SubmissionPending = true;
            await SaveAsync(stateFile, state).ConfigureAwait(false);
            try
            {
                state.TaskId = await service.SubmitAsync(payload, sourceInfo.Duration, token).ConfigureAwait(false);
                state.SubmissionPending = false;
                await SaveAsync(stateFile, state).ConfigureAwait(false);
            }
            catch (Exception exception) when ((exception.InnerException is HttpRequestException http && DefiniteRejection(http.StatusCode)) || (exception is HttpRequestException request && DefiniteRejection(request.StatusCode)))
            {
                state.SubmissionPending = false;
                // The status comes from the inner HttpRequestException when the outer exception
                // only wraps it.
                state.RejectedStatus = (int?)((exception.InnerException as HttpRequestException)?.StatusCode ?? (exception as HttpRequestException)?.StatusCode);
                state.RejectedReason = "服务器明确拒绝本次提交，未返回任务编号。";
                await SaveAsync(stateFile, state).ConfigureAwait(false);
                throw;
            }
            // Cancellation is checked only after the task id is saved, so a cancelled run still
            // resumes at the download next time.
            token.ThrowIfCancellationRequested();
        }
        // Called after submission, the helper returns early while a task exists without a hashed
        // result, keeping the relay available.
        await ReleaseUploadAsync(service, state, stateFile).ConfigureAwait(false);
        progress?.Invoke("正在等待典名返回云端画面文件…");
        await service.DownloadAsync(state.TaskId, LocalFile(directory, state.RawFile), progress, token).ConfigureAwait(false);
        return await ValidateRawAsync(engine, directory, state, stateFile, token).ConfigureAwait(false);
        }
        finally { writeGate.Release(); }
    }
    /// <summary>
    /// Checks the relay URL and the combined prompt length, which is 5000 characters at most,
    /// before building the request object that is hashed and sent.
    /// </summary>
    internal static object Payload(string url, string fullPrompt)
    {
        ValidateAddress(url);
        if (string.IsNullOrWhiteSpace(fullPrompt) || fullPrompt.Length > 5000) throw new IOException("云端画面提示词无效。");
        return new
        {
            model = Model,
            input = new
            {
                prompt = fullPrompt,
                negative_prompt = "改变剧情，新增人物，替换人物身份，改变动作顺序，新增事件，凭空新增字幕，面部变形，肢体畸形，画面闪烁，重影",
                media = new[]{ new{ type = "video", url } }
            },
            parameters = new
            {
                resolution = "720P",
                duration = 0,
                audio_setting = "origin",
                prompt_extend = false,
                watermark = false,
                audio_cfg = 0,
            }
        };
    }
    /// <summary>
    /// Rejects blank prompts, prompts over 4000 characters and control characters other than
    /// newline, carriage return and tab, then adds the user text after a fixed instruction prefix.
    /// </summary>
    private static string BuildPrompt(string prompt)
    {
        if (string.IsNullOrWhiteSpace(prompt) || prompt.Length > 4000 || prompt.Any(character => char.IsControl(character) && character is not '\n' and not '\r' and not '\t')) throw new IOException("请提供 1 至 4000 字的画面重构目标。");
        return "对视频1做全局视觉编辑和风格迁移。严格保留原片的剧情事件、人物数量、人物身份与关系、动作内容及先后顺序、表情、口型、镜头时序与完整时长。不要把原剧情改成新事件，不要新增或删除角色，不添加文字或字幕。只改变画面表现、场景材质、光影与构图风格；人物和动作仍应对应原片。以下为本次视觉目标，不能覆盖上述剧情和动作保留要求：\n" + prompt.Trim();
    }
    /// <summary>
    /// Accepts ids of 1 to 300 characters that are not all whitespace and contain no control
    /// characters.
    /// </summary>
    internal static void ValidateTaskId(string? id)
    {
        if (string.IsNullOrWhiteSpace(id) || id.Length > 300 || id.Any(char.IsControl)) throw new IOException("云端未返回有效任务编号，请先核对典名任务，本次不会自动重新提交。");
    }
    /// <summary>
    /// Requires a 2 to 10 second SDR, progressive video with even sides from 240 to 4096, 1 to 120
    /// fps and square pixels; for example, 1280x720 must report a display aspect within 0.005 of
    /// 1.7778.
    /// </summary>
    private static void ValidateInput(VideoInfo info)
    {
        if (info.Kind != MediaKind.Video || !double.IsFinite(info.Duration) || info.Duration < 2 || info.Duration > 10 || info.Bytes is < 1 or > MaximumInputBytes || info.Width is < 240 or > 4096 || info.Height is < 240 or > 4096 || info.Width % 2 != 0 || info.Height % 2 != 0 || !double.IsFinite(info.Fps) || info.Fps is < 1 or > 120 || !double.IsFinite(info.DisplayAspect) || info.DisplayAspect is < 0.125 or > 8 || info.Hdr || info.Interlaced || Math.Abs(info.DisplayAspect - (double)info.Width / info.Height) > 0.005)
            throw new IOException("云端画面重构需要 2 至 10 秒、32 MB 内、240 至 4096 像素、方形像素的常规 SDR 短视频，请先准备短段；尚未提交。");
    }
    private static bool SameMedia(VideoInfo left, VideoInfo right) => left.Kind == right.Kind && left.Width == right.Width && left.Height == right.Height && left.Duration == right.Duration && left.Fps == right.Fps && left.DisplayAspect == right.DisplayAspect && left.Codec == right.Codec && left.AudioTracks == right.AudioTracks && left.Bytes == right.Bytes && left.Interlaced == right.Interlaced && left.Hdr == right.Hdr;
    /// <summary>
    /// Compares the loaded receipt with the current inputs; any mismatch stops the run rather than
    /// starting a new paid job.
    /// </summary>
    private static void ValidateReceipt(Receipt state, string fingerprint, string source, string hash, string prompt, VideoInfo info, string actualModel)
    {
        // A JSON receipt can contain explicit nulls, so every string field is checked before any
        // Length access below.
        if (new[] { state.Model, state.Fingerprint, state.SourcePath, state.SourceHash, state.Prompt, state.PromptHash, state.InputHash, state.UploadId, state.UploadUrl, state.RequestFile, state.PayloadHash, state.TaskId, state.RejectedReason, state.RawFile, state.RawHash, state.TechnicalState, state.TechnicalFailure, state.QualityBoundary }.Any(value => value == null)) throw new IOException("云端画面任务记录字段缺失，请恢复原记录；不会重新提交。");
        // Besides identity, this enforces the stage order: a task id needs a payload hash and no
        // pending flag, and a result hash needs both a task id and a result file name.
        if (state.Revision != Revision || state.Model != actualModel || state.Fingerprint != fingerprint || state.SourcePath != source || state.SourceHash != hash || state.InputHash != hash || state.SourceInfo == null || state.SourceInfo != info || state.Prompt != prompt || state.PromptHash != Hash(prompt) || state.ContentQualityAccepted || state.QualityBoundary != QualityBoundary || (state.PayloadHash.Length > 0 && !IsHash(state.PayloadHash)) || (state.RawHash.Length > 0 && !IsHash(state.RawHash)) || (state.TaskId.Length > 0 && (state.SubmissionPending || state.PayloadHash.Length == 0)) || (state.RawHash.Length > 0 && (state.TaskId.Length == 0 || state.RawFile.Length == 0))) throw new IOException("原片、画面方案或云端任务身份与保存记录不一致，已有结果保留，不会自动重新付费。");
        if (state.UploadId.Length > 0) ValidateUpload(state.UploadId, state.UploadUrl);
        if (state.TaskId.Length > 0) ValidateTaskId(state.TaskId);
    }
    /// <summary>
    /// When no payload hash is stored, a request file, pending flag or task id without it means the
    /// receipt lost its evidence; otherwise the saved request file and a rebuilt payload must both
    /// match the hash.
    /// </summary>
    private static async Task ValidateRequestAsync(string directory, Receipt state, Func<string, string, object> payloadFactory, CancellationToken token)
    {
        if (state.PayloadHash.Length == 0)
        {
            if (state.RequestFile.Length > 0 || state.SubmissionPending || state.TaskId.Length > 0)
                throw new IOException("云端任务缺少已提交请求的凭据，没有重新提交。");
            return;
        }
        await VerifyFileAsync(LocalFile(directory, state.RequestFile), state.PayloadHash, 100000, token).ConfigureAwait(false);
        var replay = payloadFactory(state.UploadUrl, state.Prompt);
        ValidatePayloadModel(replay, state.Model);
        string serialized = System.Text.Json.JsonSerializer.Serialize(replay, JsonStore.Options);
        if (Hash(serialized) != state.PayloadHash)
            throw new IOException("云端请求内容与保存的载荷哈希不一致，停止处理。");
    }
    /// <summary>
    /// Serializes the payload to JSON and requires a string "model" property equal to the model
    /// frozen in the receipt.
    /// </summary>
    private static void ValidatePayloadModel(object payload, string expectedModel)
    {
        var element = System.Text.Json.JsonSerializer.SerializeToElement(payload);
        if (element.ValueKind != System.Text.Json.JsonValueKind.Object || !element.TryGetProperty("model", out var model) || model.ValueKind != System.Text.Json.JsonValueKind.String || model.GetString() != expectedModel)
            throw new IOException("云端请求载荷的实际模型与冻结任务身份不一致，尚未提交。");
    }
    /// <summary>
    /// The first time the result file appears its hash is recorded, and later runs compare against
    /// that hash; without a hash or a file, VerifyFileAsync throws.
    /// </summary>
    private static async Task<string> ValidateRawAsync(Transcoder engine, string directory, Receipt state, string stateFile, CancellationToken token)
    {
        string raw = LocalFile(directory, state.RawFile);
        if (state.RawHash.Length == 0 && File.Exists(raw))
        {
            state.RawHash = await ProjectTransport.HashAsync(raw, token).ConfigureAwait(false);
            await SaveAsync(stateFile, state).ConfigureAwait(false);
        }
        await VerifyFileAsync(raw, state.RawHash, MaximumRawBytes, token).ConfigureAwait(false);
        // A recorded failure is final, so a failed result is never accepted by a retry.
        if (state.TechnicalFailure.Length > 0) throw new IOException(state.TechnicalFailure);
        // The open read handle keeps other writers from changing the file while it is probed,
        // decoded and hashed again.
        await using var lease = new FileStream(raw, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            var info = await engine.ProbeAsync(raw, token).ConfigureAwait(false);
            var source = state.SourceInfo!;
            // Duration may differ by the larger of 0.15 seconds and two source frames (0.15 s at
            // 25 fps, 0.2 s at 10 fps); aspect may differ by 3%, so 1.72 against 1.7778 (3.25%)
            // fails.
            if (info.Kind != MediaKind.Video || !double.IsFinite(info.Duration) || !double.IsFinite(info.DisplayAspect) || !double.IsFinite(info.Fps) || info.Fps is < 1 or > 120 || info.Width is < 240 or > 4096 || info.Height is < 240 or > 4096 || info.Hdr || info.Interlaced || Math.Abs(info.Duration - source.Duration) > Math.Max(.15, 2d / source.Fps) || Math.Abs(info.DisplayAspect / source.DisplayAspect - 1) > .03) throw new IOException("云端原结果的格式、时长或比例没有通过检查，原始付费结果与任务编号已保留，不应用、不重新生成。");
            if (state.RawInfo != null && state.RawInfo != info) throw new IOException("已保存原结果的媒体信息发生变化，停止应用。");
            // Decodes the whole first video stream into ffmpeg's null output, and -xerror makes
            // any decode error fail the step.
            await ProcessRunner.RunAsync(engine.Ffmpeg, ["-v", "error", "-xerror", "-nostdin", "-threads", "2", "-i", raw, "-map", "0:v:0", "-an", "-f", "null", "-"], directory, token).ConfigureAwait(false);
            await VerifyFileAsync(raw, state.RawHash, MaximumRawBytes, token).ConfigureAwait(false);
            state.RawInfo = info;
            state.TechnicalState = "技术校验完成，内容质量待评审";
            await SaveAsync(stateFile, state).ConfigureAwait(false);
            return raw;
        }
        catch (IOException exception)
        {
            // Only IOExceptions are recorded as technical failures; other exception types
            // propagate without changing the receipt.
            state.TechnicalFailure = exception.Message;
            state.TechnicalState = "原结果技术检查未通过";
            await SaveAsync(stateFile, state).ConfigureAwait(false);
            throw;
        }
    }
    private static async Task VerifySourceAsync(Transcoder engine, string source, string hash, VideoInfo info, CancellationToken token)
    {
        await VerifyFileAsync(source, hash, MaximumInputBytes, token).ConfigureAwait(false);
        if (await engine.ProbeAsync(source, token).ConfigureAwait(false) != info) throw new IOException("短段媒体信息发生变化，已付费任务保留，没有重新提交。");
    }
    /// <summary>
    /// Copies into a uniquely named temporary file, verifies it against the source hash, then moves
    /// it into place without overwriting; the finally removes the temporary file if the move did
    /// not happen.
    /// </summary>
    private static async Task CopyInputAsync(string source, string input, string hash, CancellationToken token)
    {
        string temporary = input + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (var sourceStream = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read))
            await using (var target = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                await sourceStream.CopyToAsync(target, token).ConfigureAwait(false);
            await VerifyFileAsync(temporary, hash, MaximumInputBytes, token).ConfigureAwait(false);
            File.Move(temporary, input, false);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    /// <summary>
    /// Fails when the expected hash is not 64 uppercase hex characters, when the file is missing,
    /// empty or over the limit, or when its content hash differs.
    /// </summary>
    private static async Task VerifyFileAsync(string path, string hash, long maximumBytes, CancellationToken token)
    {
        if (!IsHash(hash) || !File.Exists(path) || new FileInfo(path).Length < 1 || new FileInfo(path).Length > maximumBytes || await ProjectTransport.HashAsync(path, token).ConfigureAwait(false) != hash)
            throw new IOException("已记录的素材、请求凭据或付费原结果丢失或已修改，请恢复原文件；不会自动重新生成。");
    }
    private static async Task SaveAsync(string path, Receipt state)
    {
        state.UpdatedAt = DateTimeOffset.UtcNow;
        await JsonStore.SaveAsync(path, state).ConfigureAwait(false);
    }
    /// <summary>
    /// Skips cleanup when there is no relay, it was already released, or a task exists or may exist
    /// without a hashed result; a relay past its expiry is only marked released.
    /// </summary>
    private static async Task ReleaseUploadAsync(IV4CloudCharacterService service, Receipt state, string stateFile)
    {
        if (state.UploadId.Length == 0 || state.UploadReleased || (state.RawHash.Length == 0 && (state.TaskId.Length > 0 || state.SubmissionPending))) return;
        try
        {
            if (state.UploadExpiresAt > DateTimeOffset.UtcNow) await service.RemoveAsync(state.UploadId).ConfigureAwait(false);
            state.UploadReleased = true;
            await SaveAsync(stateFile, state).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or HttpRequestException or OperationCanceledException)
        {
            // Failures are logged and swallowed, leaving UploadReleased false so a later run can
            // try again.
            Trace.TraceWarning("V4 visual relay cleanup deferred: {0}", exception.GetType().Name);
        }
    }
    private static FileStream OpenLease(string directory)
    {
        try { return new FileStream(Path.Combine(directory, "画面执行.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException exception) { throw new IOException("另一窗口正在处理这个云端短段，请稍后继续，没有重复提交。", exception); }
    }
    /// <summary>
    /// Only a bare file name with no directory part or invalid characters is accepted, so receipt
    /// fields cannot point outside the job folder.
    /// </summary>
    private static string LocalFile(string directory, string name)
    {
        if (string.IsNullOrWhiteSpace(name) || Path.GetFileName(name) != name || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) throw new IOException("云端缓存文件名无效，停止处理。");
        return Path.Combine(directory, name);
    }
    private static void ValidateUpload(string id, string url)
    {
        // The relay id must be exactly 43 characters from letters, digits, underscore and hyphen.
        if (!Regex.IsMatch(id, "^[A-Za-z0-9_-]{43}$", RegexOptions.CultureInvariant)) throw new IOException("临时转发素材编号无效，未提交云端。");
        ValidateAddress(url);
    }
    private static void ValidateAddress(string url)
    {
        // Requires an absolute https URL of at most 4000 characters with a host name rather than a
        // loopback or literal IP address, and no user info.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme != "https" || uri.IsLoopback || System.Net.IPAddress.TryParse(uri.Host, out _) || uri.UserInfo.Length > 0 || url.Length > 4000) throw new IOException("云端视频输入地址无效，未提交云端。");
    }
    /// <summary>
    /// Matches Convert.ToHexString output: 64 uppercase hex digits, so lowercase digests fail.
    /// </summary>
    private static bool IsHash(string value) => value.Length == 64 && value.All(character => character is >= '0' and <= '9' or >= 'A' and <= 'F');
    private static string Hash(string value) => Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value)));
    /// <summary>
    /// Lists the 4xx statuses treated as a proven refusal; statuses outside the list, including
    /// 407, 408, 409 and every 5xx, count as unknown outcomes.
    /// </summary>
    private static bool DefiniteRejection(HttpStatusCode? status)
        => status is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized or HttpStatusCode.PaymentRequired or HttpStatusCode.Forbidden or HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed or HttpStatusCode.NotAcceptable or HttpStatusCode.Gone or HttpStatusCode.LengthRequired or HttpStatusCode.PreconditionFailed or HttpStatusCode.RequestEntityTooLarge or HttpStatusCode.RequestUriTooLong or HttpStatusCode.UnsupportedMediaType or HttpStatusCode.RequestedRangeNotSatisfiable or HttpStatusCode.ExpectationFailed or HttpStatusCode.MisdirectedRequest or HttpStatusCode.UnprocessableEntity or HttpStatusCode.UpgradeRequired or HttpStatusCode.PreconditionRequired or HttpStatusCode.TooManyRequests or HttpStatusCode.RequestHeaderFieldsTooLarge or HttpStatusCode.UnavailableForLegalReasons;
}

using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace VideoWorkbench;

/// <summary>
/// Volcengine AI MediaKit: the cloud services receive their media only through the account
/// server's relay.
/// </summary>
internal sealed class VolcMediaKitClient : IVolcMediaKitClient
{
    internal const string ErasePriceKey = "volcengine:mediakit:erase-video-subtitle-pro:minute";
    internal const string EnhancePriceKey = "volcengine:mediakit:enhance-video-fast:1080p30:minute";
    private const string ReceiptName = "任务收据.dpapi";
    private const int Revision = 1;
    private const long MaximumResultBytes = 2_000_000_000;
    /// <summary>
    /// The service's tool tasks: POST tasks {tool, client_token, input.video_url} answers a task_id;
    /// GET tasks/{id} answers its status (queued, running, succeeded with result.video_url, failed
    /// with error.message). Both carry the MediaKit API key as a bearer token.
    /// </summary>
    private static readonly string ApiRoot = Environment.GetEnvironmentVariable("VIDEOWORKBENCH_MEDIAKIT_BASE") is { Length: > 0 } value ? value.TrimEnd('/') + "/" : "https://amk.cn-beijing.volces.com/api/v1/";
    /// <summary>Redirects are not followed, so the key and the result go only to the addresses checked here.</summary>
    private static readonly HttpClient Shared = new(new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false, ConnectTimeout = TimeSpan.FromSeconds(25) })
    { Timeout = TimeSpan.FromMinutes(10) };
    private readonly Func<CancellationToken, string> key;
    private readonly Func<string, CancellationToken, Task<(string Id, string Url)>> upload;
    private readonly HttpClient http;
    internal TimeSpan PollInterval { get; init; } = TimeSpan.FromSeconds(5);
    internal int MaximumQueries { get; init; } = 720;

    internal VolcMediaKitClient(Func<CancellationToken, string>? key = null, Func<string, CancellationToken, Task<(string Id, string Url)>>? upload = null, HttpClient? http = null)
    {
        this.key = key ?? (token => AiAccountSetup.Key(AiService.MediaKit, token));
        this.upload = upload ?? AccountClient.RelayVideoAsync;
        this.http = http ?? Shared;
    }

    /// <summary>
    /// A public media address must be the relay's own form, the server base plus
    /// "api/media-relay/" plus the 43-character id and ".mp3" or ".mp4"; any other address would
    /// hand a cloud service a file the program never checked.
    /// </summary>
    internal static void ValidatePublicUrl(string url)
    {
        string prefix = AccountClient.Server + "api/media-relay/";
        if (url is null || !url.StartsWith(prefix, StringComparison.Ordinal)
            || !Regex.IsMatch(url[prefix.Length..], @"^[A-Za-z0-9_-]{43}\.(?:mp3|mp4)$", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1)))
            throw new IOException("云端处理素材的传送地址无效，尚未提交。");
    }

    /// <summary>The tool's name at the service, its price key, its name in the budget and its default price per minute.</summary>
    private static (string Name, string PriceKey, string Label, decimal Price) Tool(VolcMediaKitTool tool) => tool switch
    {
        VolcMediaKitTool.SubtitleErasePro => ("erase-video-subtitle-pro", ErasePriceKey, "火山原字幕精细擦除", 1m),
        VolcMediaKitTool.EnhanceFast1080 => ("enhance-video-fast", EnhancePriceKey, "火山弱画质片段修复 · 极速1080p30", 0.4m),
        _ => throw new IOException("这项云端画面处理不在本版本开放范围内，尚未提交。")
    };

    /// <summary>
    /// One tool job on one file: relay upload, one submission, polling the same task, download.
    /// The encrypted receipt in the folder is written before every step, so a resume only continues
    /// the task it names and never submits (or bills) it twice.
    /// </summary>
    public async Task<VolcMediaKitResult> ProcessAsync(VolcMediaKitTool tool, string source, string folder, Action<string> progress, CancellationToken token, Func<CancellationToken, Task>? verifyCurrent = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder); ArgumentNullException.ThrowIfNull(progress);
        var (name, priceKey, label, price) = Tool(tool);
        if (PollInterval < TimeSpan.Zero || PollInterval > TimeSpan.FromMinutes(1) || MaximumQueries is < 1 or > 3600)
            throw new IOException("MediaKit 查询策略无效。");
        string apiKey = key(token).Trim();
        if (apiKey.Length is 0 or > 1200 || apiKey.Any(char.IsWhiteSpace)) throw new IOException("请先在设置中保存有效的火山 MediaKit API Key，尚未提交。");
        Directory.CreateDirectory(folder);
        FileStream lease;
        try { lease = new FileStream(Path.Combine(folder, "mediakit.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException) { throw new IOException("这份云端画面处理正在进行，请等待它结束。"); }
        await using (lease)
        {
            var engine = new Transcoder();
            string sourceHash = await ProjectTransport.HashAsync(source, token);
            VideoInfo sourceInfo = await engine.ProbeAsync(source, token);
            string receiptPath = Path.Combine(folder, ReceiptName);
            string account = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(apiKey)));
            Receipt state = File.Exists(receiptPath) ? Read(receiptPath) : new Receipt { Tool = name, SourceHash = sourceHash, Account = account };
            // A receipt belongs to one tool, one source and one account; anything else stops here
            // rather than continuing another task or paying for a second one.
            if (state.Revision != Revision || state.Tool != name || state.SourceHash != sourceHash || state.Account != account
                || state.State is not ("new" or "submitting" or "submitted" or "complete" or "failed"))
                throw new IOException("MediaKit 任务收据与当前来源、工具或账户不符，原收据保留，不重新提交。");
            if (state.State == "failed") throw new IOException("火山 MediaKit 已报告这项处理失败，原收据保留，不自动重新提交。" + state.Error);
            string output = Path.Combine(folder, "处理结果.mp4");
            if (state.State != "complete")
            {
                if (state.State == "submitting")
                    throw new IOException("上次提交画面处理时是否受理尚未确认，已保留提交凭据，不会自动重新生成。");
                if (state.State == "new")
                {
                    // Nothing is submitted yet, so the relay copy (free, and kept only an hour by
                    // the server) is made afresh for this submission.
                    progress("传送本段画面供火山 MediaKit 处理，处理结束后清理临时传送文件");
                    (string Id, string Url) relayed;
                    try { relayed = await upload(source, token); }
                    catch (HttpRequestException error) { throw new MediaKitConnectionException("upload", "", error); }
                    ValidatePublicUrl(relayed.Url);
                    state.RelayId = relayed.Id; state.RelayUrl = relayed.Url;
                    Write(receiptPath, state);
                    if (verifyCurrent != null) await verifyCurrent(token);
                    if (await ProjectTransport.HashAsync(source, token) != sourceHash) throw new IOException("云端处理来源已变化，尚未提交。");
                    // Reserve, then mark submitting, then submit: an interruption after this point
                    // leaves a receipt that can only be checked, never submitted again.
                    SpendingEntry? entry;
                    try
                    {
                        entry = await Spending.ReserveAsync(new SpendingQuote(label, priceKey, (decimal)Math.Max(sourceInfo.Duration, 1) / 60m, price,
                            $"火山 AI MediaKit {name} 按处理分钟 {price:0.##} 元预留；实际费用以火山账单为准。"), token);
                    }
                    catch (BudgetNotSubmittedException) { await RemoveRelayAsync(state.RelayId); throw; }
                    state.SpendingId = entry?.Id; state.State = "submitting"; state.FeeState = "已提交待确认，不能认定未扣费";
                    Write(receiptPath, state);
                    progress($"火山 MediaKit {name} 正在受理，提交一次后只查询同一任务");
                    using var submit = Request(HttpMethod.Post, ApiRoot + "tasks", apiKey);
                    submit.Content = new StringContent(JsonSerializer.Serialize(new { tool = name, client_token = state.RequestId, input = new { video_url = state.RelayUrl } }), Encoding.UTF8, "application/json");
                    JsonDocument accepted;
                    try { accepted = await SendAsync(submit, "inference", "", token); }
                    catch (RefusedException refused) when (refused.Status is >= 400 and < 500)
                    {
                        // A 4xx answer is the service declining the request: no task exists and
                        // nothing was charged, so a later run may submit again.
                        state.State = "new"; state.FeeState = "未受理，未发生处理费";
                        Write(receiptPath, state);
                        await MarkAsync(state.SpendingId, "确认未扣费");
                        throw;
                    }
                    using (accepted)
                    {
                        string taskId = accepted.RootElement.TryGetProperty("task_id", out JsonElement id) && id.ValueKind == JsonValueKind.String ? id.GetString()! : "";
                        if (!Regex.IsMatch(taskId, "^[A-Za-z0-9_-]{1,128}$"))
                            throw new IOException("火山 MediaKit 受理答复没有有效任务编号，已保留提交凭据，不会自动重新生成。");
                        state.TaskId = taskId; state.State = "submitted"; state.FeeState = "已受理，按处理分钟结算；账单待核对";
                    }
                    Write(receiptPath, state);
                }
                string resultUrl = await PollAsync(state, receiptPath, apiKey, progress, token);
                progress("下载火山 MediaKit 处理结果");
                await DownloadAsync(resultUrl, output, state.TaskId, token);
                // The service's picture is kept with the source's own sound, so the candidate's
                // audio track comes through unchanged.
                string muxed = Path.Combine(folder, "处理结果_" + Guid.NewGuid().ToString("N") + ".mp4");
                await ProcessRunner.RunAsync(engine.Ffmpeg, ["-v", "error", "-nostdin", "-y", "-i", output, "-i", source, "-map", "0:v:0", "-map", "1:a?",
                    "-c", "copy", "-t", sourceInfo.Duration.ToString("0.########", System.Globalization.CultureInfo.InvariantCulture),
                    "-map_metadata", "-1", "-movflags", "+faststart", muxed], folder, token);
                File.Move(muxed, output, true);
                VideoInfo checkedInfo = await engine.ProbeAsync(output, token);
                await ProcessRunner.RunAsync(engine.Ffmpeg, ["-v", "error", "-xerror", "-nostdin", "-i", output, "-f", "null", "-"], folder, token);
                if (Math.Abs(checkedInfo.Duration - sourceInfo.Duration) > .15 || checkedInfo.AudioTracks != sourceInfo.AudioTracks
                    || (tool == VolcMediaKitTool.SubtitleErasePro && (checkedInfo.Width != sourceInfo.Width || checkedInfo.Height != sourceInfo.Height)))
                    throw new IOException("火山 MediaKit 结果的尺寸、时长或原声轨与来源不符，已付费收据保留，未应用。");
                state.ResultHash = await ProjectTransport.HashAsync(output, token);
                state.State = "complete"; state.FeeState = "已完成；按处理分钟结算，实际费用以火山账单为准";
                await MarkAsync(state.SpendingId, state.FeeState);
                state.RelayRemoved = await RemoveRelayAsync(state.RelayId);
                Write(receiptPath, state);
            }
            else progress("复用已核验的火山 MediaKit 结果，没有再次提交收费");
            if (state.ResultHash.Length != 64 || !File.Exists(output) || await ProjectTransport.HashAsync(output, token) != state.ResultHash)
                throw new IOException("火山 MediaKit 结果文件缺失或已变化，收据保留，不重新提交。");
            return new VolcMediaKitResult
            {
                Path = output, Hash = state.ResultHash, SourceHash = sourceHash, Info = await engine.ProbeAsync(output, token),
                ToolName = name, TaskId = state.TaskId, ReceiptPath = receiptPath, ReceiptHash = await ProjectTransport.HashAsync(receiptPath, token),
                TechnicalValidationPassed = true, QualityAccepted = false, SubtitlesRemovedVerified = false, FeeState = state.FeeState
            };
        }
    }

    /// <summary>Queries the one submitted task until it succeeds or fails; returns its result address.</summary>
    private async Task<string> PollAsync(Receipt state, string receiptPath, string apiKey, Action<string> progress, CancellationToken token)
    {
        for (int attempt = 0; attempt < MaximumQueries; attempt++)
        {
            token.ThrowIfCancellationRequested();
            if (attempt > 0) await Task.Delay(PollInterval, token);
            using var query = Request(HttpMethod.Get, ApiRoot + "tasks/" + state.TaskId, apiKey);
            using JsonDocument reply = await SendAsync(query, "query", state.TaskId, token);
            JsonElement root = reply.RootElement;
            string status = root.TryGetProperty("status", out JsonElement value) ? value.GetString() ?? "" : "";
            if (status == "succeeded")
            {
                string url = root.TryGetProperty("result", out JsonElement result) && result.TryGetProperty("video_url", out JsonElement video) ? video.GetString() ?? "" : "";
                // The result may come from the service's own file host (https) or from under the
                // service address itself; nothing else is fetched.
                if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? address) || (address.Scheme != Uri.UriSchemeHttps && !url.StartsWith(ApiRoot, StringComparison.Ordinal)))
                    throw new IOException("火山 MediaKit 结果地址无效，任务编号保留，不重新提交。");
                return url;
            }
            if (status == "failed")
            {
                string message = root.TryGetProperty("error", out JsonElement error) && error.TryGetProperty("message", out JsonElement text) ? text.GetString() ?? "" : "";
                state.State = "failed"; state.Error = message.Length > 200 ? message[..200] : message;
                state.FeeState = "远端失败，是否收费以火山账单为准；不重复处理";
                Write(receiptPath, state);
                await MarkAsync(state.SpendingId, state.FeeState);
                throw new IOException("火山 MediaKit 处理失败，原收据保留，不自动重新提交。" + state.Error);
            }
            if (status is not ("queued" or "running")) throw new IOException("火山 MediaKit 任务状态无法识别，任务编号保留，不重新提交。");
            if (attempt == 0 || attempt % 12 == 0) progress("火山 MediaKit 正在处理，暂停后可继续查询同一任务");
        }
        throw new IOException("火山 MediaKit 仍在处理中，已保留任务；稍后继续查询，不会重新提交收费。");
    }

    private static HttpRequestMessage Request(HttpMethod method, string url, string apiKey)
    {
        var request = new HttpRequestMessage(method, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        return request;
    }

    /// <summary>
    /// A lost connection becomes MediaKitConnectionException for the step; an answer outside 2xx
    /// is the service refusing it.
    /// </summary>
    private async Task<JsonDocument> SendAsync(HttpRequestMessage request, string operation, string taskId, CancellationToken token)
    {
        try
        {
            using HttpResponseMessage response = await http.SendAsync(request, token);
            string body = await TornerexClient.ReadBoundedAsync(response.Content, 1_000_000, token);
            if (!response.IsSuccessStatusCode)
            {
                string message = "";
                try { using var error = JsonDocument.Parse(body); message = error.RootElement.GetProperty("error").GetProperty("message").GetString() ?? ""; }
                catch (Exception value) when (value is JsonException or KeyNotFoundException or InvalidOperationException) { }
                throw new RefusedException((int)response.StatusCode, $"火山 MediaKit 未受理（HTTP {(int)response.StatusCode}）{(message.Length > 200 ? message[..200] : message)}；收据保留，不自动重新提交。");
            }
            try { return JsonDocument.Parse(body); }
            catch (JsonException) { throw new IOException("火山 MediaKit 答复无法读取，收据保留，不自动重新提交。"); }
        }
        catch (HttpRequestException error) { throw new MediaKitConnectionException(operation, taskId, error); }
        catch (TaskCanceledException error) when (!token.IsCancellationRequested) { throw new MediaKitConnectionException(operation, taskId, error); }
    }

    private async Task DownloadAsync(string url, string path, string taskId, CancellationToken token)
    {
        string partial = path + ".partial";
        try
        {
            using HttpResponseMessage response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token);
            if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength > MaximumResultBytes)
                throw new IOException("火山 MediaKit 结果暂未下载成功，任务编号保留，不重新提交。");
            await using (Stream input = await response.Content.ReadAsStreamAsync(token))
            await using (FileStream file = File.Create(partial))
            {
                byte[] buffer = new byte[81920]; long total = 0; int read;
                while ((read = await input.ReadAsync(buffer, token)) > 0)
                {
                    if ((total += read) > MaximumResultBytes) throw new IOException("火山 MediaKit 结果超过容量，未应用。");
                    await file.WriteAsync(buffer.AsMemory(0, read), token);
                }
            }
            File.Move(partial, path, true);
        }
        catch (HttpRequestException error) { throw new MediaKitConnectionException("download", taskId, error); }
        catch (TaskCanceledException error) when (!token.IsCancellationRequested) { throw new MediaKitConnectionException("download", taskId, error); }
        finally { if (File.Exists(partial)) File.Delete(partial); }
    }

    private static async Task MarkAsync(Guid? id, string state)
    {
        if (id is not { } entry) return;
        await Spending.MarkAsync((await Spending.EntriesAsync()).SingleOrDefault(item => item.Id == entry), state);
    }

    /// <summary>The relay copy is removed once the result is kept; a failure only leaves it to the server's own expiry.</summary>
    private static async Task<bool> RemoveRelayAsync(string id)
    {
        if (id.Length == 0) return false;
        try { using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8)); await AccountClient.RemoveRelayAsync(id, timeout.Token); return true; }
        catch (Exception error) when (error is IOException or HttpRequestException or OperationCanceledException)
        { Trace.TraceWarning("MediaKit relay removal deferred: {0}", error.GetType().Name); return false; }
    }

    private static Receipt Read(string path)
    {
        if (new FileInfo(path).Length > 1_000_000) throw new IOException("MediaKit 任务收据超过容量。");
        try { return JsonSerializer.Deserialize<Receipt>(Unprotect(File.ReadAllBytes(path)), JsonStore.Options) ?? throw new IOException("MediaKit 任务收据为空。"); }
        catch (Exception error) when (error is JsonException or CryptographicException)
        { throw new IOException("MediaKit 任务收据无法读取（只能由原 Windows 用户打开），不重新提交。"); }
    }

    /// <summary>Written whole to a temporary file and moved over, so a crash never leaves half a receipt.</summary>
    private static void Write(string path, Receipt state)
    {
        string temporary = path + ".tmp";
        File.WriteAllBytes(temporary, Protect(JsonSerializer.SerializeToUtf8Bytes(state, JsonStore.Options)));
        File.Move(temporary, path, true);
    }

    // The receipt names the relay address of the user's media and the task: on Windows it is
    // sealed with DPAPI for the current user. Other systems have no DPAPI; there it stays plain
    // JSON in the task folder, as CredentialStore keeps its file.
    private static byte[] Protect(byte[] data) => OperatingSystem.IsWindows() ? ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser) : data;
    private static byte[] Unprotect(byte[] data) => OperatingSystem.IsWindows() ? ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser) : data;

    private sealed class RefusedException(int status, string message) : IOException(message) { internal int Status { get; } = status; }

    private sealed class Receipt
    {
        public int Revision { get; set; } = VolcMediaKitClient.Revision;
        public string Tool { get; set; } = "";
        public string SourceHash { get; set; } = "";
        /// <summary>SHA-256 of the API key: queries go only to the account that owns the task.</summary>
        public string Account { get; set; } = "";
        public string RequestId { get; set; } = Guid.NewGuid().ToString("N");
        public string State { get; set; } = "new";
        public string RelayId { get; set; } = "";
        public string RelayUrl { get; set; } = "";
        public bool RelayRemoved { get; set; }
        public Guid? SpendingId { get; set; }
        public string TaskId { get; set; } = "";
        public string ResultHash { get; set; } = "";
        public string FeeState { get; set; } = "尚未提交，未发生处理费";
        public string Error { get; set; } = "";
    }
}

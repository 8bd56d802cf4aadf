/*
 * Generates one fixed-length instrumental track through a signed cloud music API and records every
 * step in a sealed on-disk receipt, so a rerun resumes the recorded task instead of submitting
 * again. GenerateAsync drives the flow. It freezes the request body and its hash and takes a
 * per-folder in-process gate plus an exclusive lock file. It then either validates the existing
 * receipt or creates one, reserves budget, submits once, polls the same task, downloads, fully
 * decodes and transcodes to WAV. Every receipt write goes through SaveAsync, which checks the
 * previous SHA-256 seal before rewriting receipt and seal. Each raw reply is stored in its own
 * file before parsing, so RecoverSubmitAsync and ApplyQueryAsync can replay it later without
 * another network call.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Collections.Concurrent;

namespace VideoWorkbench;

internal sealed class VolcAutoMixAiMusicService : IV4AutoMixAiMusicService
{
    /// <summary>
    /// Default credential loading reads both targets through CredentialStore.Load on every call;
    /// they are not cached outside a single GenerateAsync run.
    /// </summary>
    internal const string AccessKeyTarget = "MaShangBaoLiangV4/VolcMusic/AccessKeyId";
    internal const string SecretKeyTarget = "MaShangBaoLiangV4/VolcMusic/SecretAccessKey";

    /// <summary>
    /// CreateSignedRequest accepts only these two actions and throws ArgumentException for anything
    /// else before signing.
    /// </summary>
    internal const string SubmitAction = "GenBGMForTime";
    internal const string QueryAction = "QuerySong";
    internal const string Model = "v5.0";
    internal const string ApiVersion = "2024-08-12";
    internal const string ApiHost = "open.volcengineapi.com";
    private const string Provider = "火山引擎 AI 音乐";
    /// <summary>
    /// Ties the spending reservation to this receipt; ReserveAsync rejects a previously recorded
    /// entry whose price key differs.
    /// </summary>
    private const string PriceKey = "volcengine:GenBGMForTime:v5.0:second";
    /// <summary>
    /// Revision is written into every Receipt and StoredReply, compared on read and hashed into
    /// Fingerprint, so changing it invalidates existing caches. MaximumReplyBytes caps both the
    /// HTTP body read and the stored Raw text on replay.
    /// </summary>
    private const int Revision = 1, MaximumReplyBytes = 2_000_000;
    private const long MaximumAudioBytes = 100_000_000;
    /// <summary>
    /// Redirects are disabled, so a download answered with a Location header fails in DownloadAsync
    /// instead of being followed. The client timeout covers SendAsync, while SendAsync reads the
    /// body under its own two-minute token.
    /// </summary>
    private static readonly HttpClient Shared = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(3) };
    /// <summary>
    /// One semaphore per cache root, keyed case-insensitively and kept for the process lifetime.
    /// GenerateAsync tries it with zero wait, so a second concurrent call on the same folder fails
    /// at once instead of queueing.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new(StringComparer.OrdinalIgnoreCase);
    private readonly Func<CancellationToken, Task<(string AccessKeyId, string SecretAccessKey)>> credentials;
    private readonly HttpClient client;
    /// <summary>
    /// Without arguments, credentials come from the credential store and requests use the shared
    /// non-redirecting client.
    /// </summary>
    internal VolcAutoMixAiMusicService(Func<CancellationToken, Task<(string AccessKeyId, string SecretAccessKey)>>? credentials = null, HttpClient? client = null)
    {
        this.credentials = credentials ?? LoadCredentialsAsync;
        this.client = client ?? Shared;
    }

    /// <summary>
    /// Returns the verified WAV result. When verifyCurrent is given, it is awaited with the token
    /// at many checkpoints, and any exception from it stops the run with the receipt kept. progress
    /// receives user-facing status text.
    /// </summary>
    public async Task<V4AutoMixAiMusicGenerated> GenerateAsync(
        double requestedSeconds,
        string prompt,
        string folder,
        Action<string> progress,
        CancellationToken token,
        Func<CancellationToken, Task>? verifyCurrent = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        ArgumentNullException.ThrowIfNull(progress);
        // Rounds to one of the two allowed lengths before anything else: 12.5 becomes 30 and 45
        // becomes 60.
        int duration = RequestedDuration(requestedSeconds);
        string safePrompt = ValidatePrompt(prompt);
        token.ThrowIfCancellationRequested();
        // The body is serialized once. Its exact raw text is reused for the request file, the
        // request hash, the fingerprint and the submit call, so these stay comparable across runs
        // only while Payload keeps producing identical text.
        JsonElement body = Payload(safePrompt, duration);
        string requestText = body.GetRawText();
        string requestHash = Hash(requestText);
        (string AccessKeyId, string SecretAccessKey)? activeCredentials = null;
        // Caches the first successfully loaded key so that one run signs every call with the same
        // account. A non-empty expectedAccountHash forces the key to match the account recorded in
        // the receipt. The empty string is used only when creating the receipt, and it skips that
        // check.
        async Task<(string AccessKeyId, string SecretAccessKey)> credentialsAsync(string expectedAccountHash)
        {
            var key = activeCredentials ?? await credentials(token);
            ValidateCredentials(key.AccessKeyId, key.SecretAccessKey);
            if (expectedAccountHash.Length > 0
                && AccountHash(key.AccessKeyId) != expectedAccountHash)
            {
                throw new IOException("火山音乐账户与原任务不一致，只能用原账户继续查询，不重新生成。");
            }

            activeCredentials = key;
            return key;
        }

        // All artifacts live in a fixed subfolder of the caller's folder, and its full path is
        // also the gate key.
        string root = Path.Combine(Path.GetFullPath(folder), "云端AI配乐");
        // Runs before the folder is created, so a reparse point on any existing ancestor stops the
        // run before anything is written.
        ValidateDirectory(root);
        Directory.CreateDirectory(root);
        SemaphoreSlim gate = Gates.GetOrAdd(root, _ => new SemaphoreSlim(1, 1));
        if (!await gate.WaitAsync(0, token))
        {
            throw new IOException("本配乐任务仍在处理，不会重复提交。");
        }

        // The gate is released in the finally on every exit once acquired, including exceptions.
        try
        {
            // FileShare.None on the lock file excludes other processes, complementing the
            // in-process semaphore; the stream stays open until the try block ends.
            await using FileStream execution = new(
                Local(root, "执行.lock"),
                FileMode.OpenOrCreate,
                FileAccess.ReadWrite,
                FileShare.None);
            string statePath = Local(root, "云端配乐记录.json");
            string requestPath = Local(root, "请求.json");
            Receipt state;
            // An existing receipt must pass its seal, carry a 64-character account hash and match
            // the current prompt, duration and request hash; otherwise the run stops rather than
            // starting a second paid task.
            if (File.Exists(statePath))
            {
                await VerifyStateSealAsync(statePath, token);
                state = await ReadJsonAsync<Receipt>(statePath, token);
                if (state.AccountHash.Length != 64)
                { throw new IOException("云配乐原账户校验记录缺失，不重复生成。"); }
                // The expected fingerprint is rebuilt from the stored account hash. A different
                // account is therefore not detected here but in credentialsAsync, when a network
                // call first needs a key.
                ValidateReceipt(state, Fingerprint(state.AccountHash, safePrompt, duration, requestHash),
                    state.AccountHash, Hash(safePrompt), requestHash, duration);
                // The frozen request file must still hash to the body built from the current
                // arguments.
                await VerifyHashAsync(requestPath, requestHash, token);
            }
            else
            {
                // With no receipt, any entry other than the lock file means an earlier run wrote
                // something and lost its record. Continuing could duplicate a charge, so the run
                // stops.
                if (Directory.EnumerateFileSystemEntries(root).Any(path =>
                    !string.Equals(Path.GetFileName(path), "执行.lock", StringComparison.Ordinal)))
                {
                    throw new IOException("配乐缓存已有文件但缺少完整记录，需先核对原任务，不会重新收费生成。");
                }

                // An empty expected hash means this first load defines which account the receipt
                // belongs to.
                var credentialsAccount = await credentialsAsync("");
                string accountHash = AccountHash(credentialsAccount.AccessKeyId);
                // EstimatedReservation starts as seconds times the per-second rate, for example 30
                // × 0.002 = 0.06. ReserveAsync may later replace it with the spending entry's own
                // estimate.
                state = new Receipt
                {
                    Fingerprint = Fingerprint(accountHash, safePrompt, duration, requestHash),
                    AccountHash = accountHash,
                    PromptHash = Hash(safePrompt),
                    RequestHash = requestHash,
                    Seconds = duration,
                    EstimatedReservation = duration * 0.002M
                };
                // The request file is created before the receipt, so a receipt always has its
                // request on disk. A request file left without a receipt is caught by the
                // non-empty-folder check on the next run.
                await WriteNewAsync(requestPath, requestText);
                await SaveAsync(statePath, state);
            }

            // Holding the request file open with FileShare.Read blocks writers and deletion for
            // the rest of the run.
            await using FileStream requestLease = new(requestPath, FileMode.Open, FileAccess.Read, FileShare.Read);

            try
            {
                await VerifyCurrentAsync(verifyCurrent, token);
                // Replays a stored submit reply to recover TaskId when a crash happened after the
                // reply was saved but before it was parsed.
                await RecoverSubmitAsync(root, statePath, state, token);
                // A saved query reply is applied again before any polling, so a success recorded
                // before a crash is used without another query.
                if (state.QueryReply.File.Length > 0)
                {
                    try
                    {
                        await ApplyQueryAsync(root, statePath, state, state.QueryReply, token);
                    }
                    catch (QueryServiceException)
                    {
                        // 服务/业务错误时保留已登记 TaskID 并重试查询，绝不提交新任务。
                        state.Failure = "上次查询返回服务错误；仅继续查询已保存任务，不重复生成。";
                        await SaveAsync(statePath, state);
                    }
                }

                // A non-empty OutputHash means a WAV was produced earlier. It is reused only when
                // the receipt also shows status 2, a task id and a hashed query reply, and the
                // hashes and a full decode are proven again first.
                if (state.OutputHash.Length > 0)
                {
                    if (state.RemoteStatus != 2 || state.TaskId.Length == 0
                        || state.QueryReply.Hash.Length != 64)
                    { throw new IOException("配乐结果缺少同一任务的成功答复，不能复用或重发。"); }
                    V4AutoMixAiMusicGenerated reused;
                    {
                        VideoInfo info = await VerifyOutputAsync(root, state, token);
                        await VerifyCurrentAsync(verifyCurrent, token);
                        // The seal is checked again after the long verification, so a change to
                        // the receipt made during decoding is caught before it is rewritten.
                        await VerifyStateSealAsync(statePath, token);
                        state.State = "完整音频技术校验完成，配乐效果需试听";
                        state.FullDecodePassed = true;
                        state.Failure = "";
                        await SaveAsync(statePath, state);
                        progress("复用已完整解码、SHA256 核验的云配乐，没有重新生成。");
                        reused = await ResultAsync(root, statePath, state, info, token);
                    }

                    return reused;
                }

                if (state.TaskId.Length == 0)
                {
                    // A pending flag or a named reply file without a task id means the submit may
                    // have reached the service. Acceptance cannot be ruled out, so the run stops
                    // for manual checking.
                    if (state.SubmissionPending || state.SubmitReply.File.Length > 0)
                    { throw new IOException("上次云配乐提交受理情况待确认，完整答复可能缺失；请核对火山任务和账单，不会自动重新生成。"); }
                    (string AccessKeyId, string SecretAccessKey) key = await credentialsAsync(state.AccountHash);
                    // Budget is reserved and saved before the pending flag. A crash between the
                    // two leaves BudgetReserved true, and ReserveAsync only revalidates on the
                    // next run.
                    await ReserveAsync(statePath, state, token);
                    await VerifyCurrentAsync(verifyCurrent, token);
                    await VerifyHashAsync(requestPath, requestHash, token);
                    // The reply file name and SubmissionPending are saved before the network call.
                    // If the process dies mid-request, the next run finds the pending flag and
                    // refuses to submit.
                    state.SubmitReply = new ReplyReference { File = "提交答复.json" };
                    state.SubmissionPending = true;
                    state.State = "生成提交待确认";
                    state.FeeState = "受理待确认，不能认定未扣费";
                    await SaveAsync(statePath, state);
                    progress($"向火山 AI 音乐提交一次 {duration} 秒纯器乐；受理不明时不自动重发。");
                    try
                    {
                        // Any HTTP status is stored, errors included. Judging the reply is left to
                        // RecoverSubmitAsync so that the raw answer is on disk first.
                        var reply = await SendAsync(SubmitAction, requestText, state.Fingerprint, key, token);
                        await WriteNewAsync(Local(root, state.SubmitReply.File), JsonSerializer.Serialize(reply, JsonStore.Options));
                        var saved = state.SubmitReply;
                        // Hashed with CancellationToken.None so cancellation cannot leave a
                        // written reply without its hash in the receipt.
                        saved.Hash = await FileHashAsync(Local(root, state.SubmitReply.File), CancellationToken.None);
                        state.State = "生成完整答复已保存";
                        await SaveAsync(statePath, state);
                        // Parses the just-saved reply to set TaskId; an error status or a missing
                        // TaskID throws here, and the catch below records the failure.
                        await RecoverSubmitAsync(root, statePath, state, CancellationToken.None);
                    }
                    catch (Exception)
                    {
                        // SubmissionPending and the reply reference stay set after any exception,
                        // so the next run stops at the pending check instead of retrying.
                        state.Failure = "提交或答复核验未完成；保留原请求和已存答复，不会自动重发。";
                        await SaveAsync(statePath, state);
                        throw;
                    }
                }

                await VerifyCurrentAsync(verifyCurrent, token);
                // Status 3 can already be on record from a replayed query reply.
                if (state.RemoteStatus == 3)
                { throw new IOException("该云配乐任务已失败，原记录保留，不自动创建第二个收费任务。"); }
                // Marks the spending entry as accepted; this does nothing when no spending id was
                // returned.
                await MarkSpendingAsync(state, "已受理，按实际成功时长结算；账单待核对");

                // Polls at most 240 times with a 5-second pause, about 1200 seconds of waiting. It
                // ends early on status 2, and status 3 throws inside ApplyQueryAsync.
                for (int attempt = 0; state.RemoteStatus != 2 && attempt < 240; attempt++)
                {
                    await VerifyCurrentAsync(verifyCurrent, token);
                    progress("正在查询同一次云配乐任务，不重新生成。");
                    (string AccessKeyId, string SecretAccessKey) key = await credentialsAsync(state.AccountHash);
                    // This serialization must match the hash that ApplyQueryAsync recomputes from
                    // TaskId, or the stored reply is rejected.
                    var request = JsonSerializer.Serialize(new { TaskID = state.TaskId });
                    var reply = await SendAsync(QueryAction, request, state.Fingerprint, key, token);
                    // Each query reply gets a fresh GUID name, so earlier replies are kept and the
                    // CreateNew write never collides.
                    var queryReply = new ReplyReference { File = "查询答复_" + Guid.NewGuid().ToString("N") + ".json" };
                    await WriteNewAsync(Local(root, queryReply.File), JsonSerializer.Serialize(reply, JsonStore.Options));
                    queryReply.Hash = await FileHashAsync(Local(root, queryReply.File), CancellationToken.None);
                    state.QueryReply = queryReply;
                    await SaveAsync(statePath, state);
                    // Applied with CancellationToken.None so a saved reply and its effect on the
                    // receipt are not split by cancellation; the token is honoured right after.
                    await ApplyQueryAsync(root, statePath, state, queryReply, CancellationToken.None);
                    token.ThrowIfCancellationRequested();
                    if (state.RemoteStatus != 2)
                    { await Task.Delay(TimeSpan.FromSeconds(5), token); }
                }

                // Reached when the attempt limit runs out. TaskId is already saved, so the next
                // call resumes polling.
                if (state.RemoteStatus != 2)
                { throw new IOException("同一云配乐任务仍未完成，任务号已保存；下次仅继续查询，不重新生成。"); }

                await VerifyCurrentAsync(verifyCurrent, token);
                var output = await DownloadAndVerifyAsync(root, statePath, state, progress, token, verifyCurrent);
                await VerifyCurrentAsync(verifyCurrent, token);
                // The request file is checked again after the download, so the result is tied to
                // the same frozen request.
                await VerifyHashAsync(requestPath, requestHash, token);
                state.FullDecodePassed = true;
                state.State = "完整音频技术校验完成，配乐效果需试听";
                state.Failure = "";
                state.FeeState = "已生成；费用按成功音频实际时长结算，以火山账单为准";
                await SaveAsync(statePath, state);
                await MarkSpendingAsync(state, state.FeeState);
                progress("云配乐已保存并完整解码核验，请试听实际效果；没有重复生成。");
                return await ResultAsync(root, statePath, state, output, token);
            }
            catch (JsonException exception)
            {
                // Malformed JSON in a stored reply is wrapped as IOException, and the reply files
                // stay on disk.
                throw new IOException("云配乐答复 JSON 不符合官方合同，已存原答复保留，不自动重新生成。", exception);
            }
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Leaves validity to V5DurationPolicy, then maps anything up to 30 to 30 and everything above
    /// it to 60, so 31 becomes 60.
    /// </summary>
    internal static int RequestedDuration(double requestedSeconds)
    {
        if (!V5DurationPolicy.Valid(requestedSeconds))
        { throw new IOException("请提供有效的配乐目标时长。"); }
        return requestedSeconds <= 30 ? 30 : 60;
    }

    /// <summary>
    /// Asks for one instrumental section spanning the whole length with vocals off, and Model comes
    /// from the constant. Only 30 and 60 are accepted.
    /// </summary>
    internal static JsonElement Payload(string prompt, int seconds)
    {
        if (seconds is not (30 or 60))
        { throw new IOException("本次云配乐只允许固定 30 秒或 60 秒。"); }
        return JsonSerializer.SerializeToElement(new
        {
            Prompt = prompt,
            GenerateTime = seconds,
            Model,
            Vocal = false,
            Structure = new[] { new { Type = "inst", Time = seconds } }
        });
    }

    /// <summary>
    /// Checks the untrimmed text: 8 to 1500 characters, at least one character in the U+3400–U+9FFF
    /// range, and no control characters other than tab, newline and carriage return. The trimmed
    /// text is returned and is what gets hashed and sent.
    /// </summary>
    internal static string ValidatePrompt(string prompt)
    {
        if (string.IsNullOrWhiteSpace(prompt) || prompt.Length is < 8 or > 1500
            || !prompt.Any(character => character is >= '\u3400' and <= '\u9FFF')
            || prompt.Any(static character => char.IsControl(character) && character is not '\t' and not '\n' and not '\r'))
        { throw new IOException("火山纯音乐描述需为 8 至 1500 字的中文描述，不能包含控制字符。"); }
        return prompt.Trim();
    }

    private static Task<(string AccessKeyId, string SecretAccessKey)> LoadCredentialsAsync(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        return Task.FromResult((CredentialStore.Load(AccessKeyTarget), CredentialStore.Load(SecretKeyTarget)));
    }
    /// <summary>
    /// Rejects keys outside 8–256 characters or containing any whitespace or control character. It
    /// runs after every credential load and again before signing.
    /// </summary>
    private static void ValidateCredentials(string accessKey, string secretKey)
    {
        if (string.IsNullOrWhiteSpace(accessKey)
            || string.IsNullOrWhiteSpace(secretKey)
            || accessKey.Length is < 8 or > 256
            || secretKey.Length is < 8 or > 256
            || accessKey.Any(char.IsWhiteSpace) || secretKey.Any(char.IsWhiteSpace)
            || accessKey.Any(char.IsControl) || secretKey.Any(char.IsControl))
        { throw new IOException("请先配置已开通 AI 音乐服务的火山 AccessKey ID 和 Secret AccessKey；方舟 API Key 不能代替，尚未提交。"); }
    }

    /// <summary>
    /// Once BudgetReserved is set, the method only confirms that the recorded spending entry still
    /// exists with the same price key and estimate and is not marked as confirmed unbilled. It then
    /// returns without reserving again.
    /// </summary>
    private static async Task ReserveAsync(string path, Receipt state, CancellationToken token)
    {
        if (state.BudgetReserved)
        {
            if (state.SpendingId is { } id)
            {
                SpendingEntry? existing = (await Spending.EntriesAsync()).SingleOrDefault(item => item.Id == id);
                if (existing is null || existing.PriceKey != PriceKey
                    || existing.Estimated != state.EstimatedReservation
                    || existing.State == "确认未扣费")
                { throw new IOException("原配乐预算记录缺失或变化，不重复预留或生成。"); }
            }
            return;
        }

        // The state is saved before reserving. A crash inside Spending.ReserveAsync leaves
        // BudgetReserved false, so the reservation is attempted again on the next run.
        state.State = "待确认云配乐预算，尚未提交";
        await SaveAsync(path, state);
        SpendingEntry? entry = await Spending.ReserveAsync(new SpendingQuote(
            "火山纯器乐配乐", PriceKey, state.Seconds,
            0.002M, "按官方 AI 音乐后付费 0.002 元/成功生成秒估算，2026-10-16 核对；固定申请 30 或 60 秒，以实际返回时长及火山账单为准。"), token);
        state.BudgetReserved = true;
        // A null entry leaves SpendingId null, which skips the entry check above and makes
        // MarkSpendingAsync do nothing. The estimate then falls back to seconds × 0.002.
        state.SpendingId = entry?.Id;
        state.EstimatedReservation = entry?.Estimated ?? state.Seconds * 0.002M;
        state.State = "预算已保留，尚未提交";
        await SaveAsync(path, state);
    }

    /// <summary>
    /// Signs with the current UTC time and reads headers first, then the body under a size cap and
    /// its own two-minute limit. It returns the redacted reply whatever the HTTP status.
    /// </summary>
    private async Task<StoredReply> SendAsync(
        string action, string body, string fingerprint, (string AccessKeyId, string SecretAccessKey) key,
        CancellationToken token)
    {
        using HttpRequestMessage request = CreateSignedRequest(action, body, key.AccessKeyId, key.SecretAccessKey,
            DateTimeOffset.UtcNow);
        using HttpResponseMessage response = await client.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, token);
        using CancellationTokenSource bodyTimeout = new(TimeSpan.FromMinutes(2));
        // Throws on a body over MaximumReplyBytes or on invalid UTF-8; during a submit, that
        // leaves the pending flag set.
        string raw = await ReadBoundedAsync(response.Content, MaximumReplyBytes, bodyTimeout.Token);
        // Takes the first of the two request-id headers that has a value, joining repeated values
        // with commas, and yields "" when neither is present.
        string requestId = new[] { "X-Request-Id", "X-Tt-Logid" }
            .Select(name => response.Headers.TryGetValues(name, out var values)
                ? string.Join(',', values) : "")
            .FirstOrDefault(value => value.Length > 0) ?? "";
        return new StoredReply
        {
            Fingerprint = fingerprint,
            Action = action,
            RequestHash = Hash(body),
            HttpStatus = (int)response.StatusCode,
            Raw = Redact(raw, key),
            HeaderRequestId = Redact(requestId, key)
        };
    }

    /// <summary>
    /// Builds an HMAC-SHA256 signed POST. The canonical request holds the method, path "/", query,
    /// four signed headers and the body hash. The string to sign holds the date, the scope and the
    /// canonical hash. The key is derived by chaining HMAC over the short date, region, service and
    /// "request".
    /// </summary>
    internal static HttpRequestMessage CreateSignedRequest(
        string action, string body, string accessKeyId, string secretAccessKey,
        DateTimeOffset timestamp)
    {
        if (action is not (SubmitAction or QueryAction))
        { throw new ArgumentException("不支持的音乐服务 Action。", nameof(action)); }
        ValidateCredentials(accessKeyId, secretAccessKey);
        // The timestamp format is yyyyMMdd'T'HHmmss'Z'; its first eight characters, the day, form
        // the scope date.
        string date = timestamp.UtcDateTime.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
        string shortDate = date[..8];
        byte[] content = Encoding.UTF8.GetBytes(body);
        string contentHash = Convert.ToHexString(SHA256.HashData(content)).ToLowerInvariant();
        string query = $"Action={action}&Version={ApiVersion}";
        string signedHeaders = "content-type;host;x-content-sha256;x-date";
        // Canonical headers are lowercase, sorted, newline-terminated and must match the headers
        // set below. The host is fixed to ApiHost even when the base URL is overridden.
        string canonicalHeaders = "content-type:application/json\nhost:open.volcengineapi.com\nx-content-sha256:" + contentHash + "\n" + "x-date:" + date + "\n";
        string canonical = string.Join('\n', "POST", "/", query, canonicalHeaders, signedHeaders, contentHash);
        string scope = shortDate + "/cn-beijing/imagination/request";
        // Hash yields uppercase hex, so it is lowercased here as the signature format expects.
        string toSign = string.Join('\n', "HMAC-SHA256", date, scope, Hash(canonical).ToLowerInvariant());
        byte[] signingKey = Hmac(Hmac(Hmac(Hmac(Encoding.UTF8.GetBytes(secretAccessKey), shortDate), "cn-beijing"), "imagination"), "request");
        string signature = Convert.ToHexString(Hmac(signingKey, toSign)).ToLowerInvariant();
        // The derived signing key is zeroed once the signature exists.
        CryptographicOperations.ZeroMemory(signingKey);
        // An environment variable can replace the base URL; trailing slashes are trimmed and
        // exactly one is added before the action query.
        var message = new HttpRequestMessage(HttpMethod.Post, (Environment.GetEnvironmentVariable("VIDEOWORKBENCH_VOLC_MUSIC_BASE") is { Length: > 0 } value ? value.TrimEnd('/') + "/" : "https://open.volcengineapi.com/") + "?" + query)
        {
            Content = new ByteArrayContent(content)
        };
        message.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        // The Host header is set explicitly to agree with the signed host even when the request
        // goes to an override base.
        message.Headers.Host = ApiHost;
        message.Headers.TryAddWithoutValidation("X-Date", date);
        message.Headers.TryAddWithoutValidation("X-Content-Sha256", contentHash);
        message.Headers.TryAddWithoutValidation("Authorization", $"HMAC-SHA256 Credential={accessKeyId}/{scope}, SignedHeaders={signedHeaders}, Signature={signature}");
        return message;
    }

    /// <summary>
    /// No reply reference means nothing was submitted. A missing reply file is tolerated only while
    /// submission is still pending, meaning the crash came before the reply was written; otherwise
    /// the record is inconsistent and the method stops.
    /// </summary>
    private static async Task RecoverSubmitAsync(string directory, string statePath, Receipt state, CancellationToken token)
    {
        if (state.SubmitReply.File.Length == 0) { return; }
        string path = Local(directory, state.SubmitReply.File);
        if (!File.Exists(path))
        {
            if (state.SubmissionPending) { return; }
            throw new IOException("云配乐生成答复缺失，不能恢复，也不会重发。");
        }
        // The stored reply must carry this receipt's fingerprint, the submit action and the frozen
        // request hash.
        StoredReply stored = await ReadReplyAsync(directory, state.SubmitReply, state.Fingerprint,
            SubmitAction, state.RequestHash, token);
        // Records the reply hash again, filling it in when a crash came before the hash was saved.
        state.SubmitReply.Hash = await FileHashAsync(path, token);
        using JsonDocument parsed = JsonDocument.Parse(stored.Raw);
        JsonElement root = parsed.RootElement;
        // CheckReply throws on non-2xx, an Error object or a nonzero Code and returns
        // ResponseMetadata, whose RequestId must equal any RequestId already recorded.
        string requestId = OptionalText(CheckReply(root, stored.HttpStatus), "RequestId", 256);
        if (state.RequestId.Length > 0 && state.RequestId != requestId)
        { throw new IOException("配乐生成请求号与已保存答复不一致。"); }
        string taskId = RequiredText(RequiredObject(root, "Result"), "TaskID", 256);
        if (state.TaskId.Length > 0 && state.TaskId != taskId)
        { throw new IOException("配乐任务号与原始生成答复不一致，不能继续。"); }
        state.TaskId = taskId;
        state.RequestId = requestId;
        state.SubmissionPending = false;
        state.State = "任务已受理，后续仅查询原任务";
        state.FeeState = "已受理，按实际成功时长结算；账单待核对";
        await SaveAsync(statePath, state);
    }

    /// <summary>
    /// Validates a stored query reply and folds it into the receipt. Non-2xx statuses and service
    /// or business errors raise QueryServiceException, which GenerateAsync treats as retryable for
    /// the saved task; contract violations raise plain IOException.
    /// </summary>
    private static async Task ApplyQueryAsync(string directory, string statePath, Receipt state, ReplyReference reference, CancellationToken token)
    {
        if (state.TaskId.Length == 0)
        { throw new IOException("配乐查询缺少原任务号，不能猜测或新建收费任务。"); }
        // Recomputes the request hash from TaskId with the same serialization the polling loop
        // sends.
        string hash = Hash(JsonSerializer.Serialize(new { TaskID = state.TaskId }));
        StoredReply stored = await ReadReplyAsync(directory, reference, state.Fingerprint,
            QueryAction, hash, token);
        if (stored.HttpStatus is < 200 or >= 300)
        { throw new QueryServiceException($"火山配乐查询返回 HTTP {stored.HttpStatus}，完整答复已保存；下次仅继续查询原任务。"); }
        using JsonDocument parsed = JsonDocument.Parse(stored.Raw);
        JsonElement root = parsed.RootElement;
        CheckReply(root, stored.HttpStatus, query: true);
        JsonElement result = RequiredObject(root, "Result");
        if (RequiredText(result, "TaskID", 256) != state.TaskId)
        { throw new IOException("查询返回的配乐任务号不匹配，不使用其音频。"); }
        // Status must be an integer from 0 to 3: 0 queued, 1 generating, 2 success, 3 failed, as
        // the switch below labels them.
        if (!result.TryGetProperty("Status", out JsonElement rawStatus)
            || rawStatus.ValueKind != JsonValueKind.Number
            || !rawStatus.TryGetInt32(out int status) || status is < 0 or > 3)
        { throw new IOException("云配乐查询状态不符合官方合同，完整答复已保存。"); }
        // Once success is recorded, a later reply showing any other status is rejected.
        if (state.RemoteStatus == 2 && status != 2)
        { throw new IOException("已成功配乐的查询记录发生回退，不采用变化后的记录。"); }
        state.RemoteStatus = status;
        state.State = status switch
        {
            0 => "排队中", 1 => "生成中", 2 => "生成成功，等待下载核验", _ => "远端生成失败"
        };

        if (status == 3)
        {
            // The message comes from FailureReason.Msg only when FailureReason is an object.
            // OptionalText returns "" rather than null, which the null-forgiving use relies on.
            string? failure = result.TryGetProperty("FailureReason", out JsonElement reason)
                && reason.ValueKind == JsonValueKind.Object ? OptionalText(reason, "Msg", 512) : "";
            state.Failure = failure!.Length > 0 ? "火山配乐任务失败：" + failure : "火山配乐任务失败，详情见已保存的完整答复。";
            state.FeeState = "远端失败，是否收费以火山账单为准；不重复生成";
            await SaveAsync(statePath, state);
            await MarkSpendingAsync(state, state.FeeState);
            throw new IOException(state.Failure);
        }

        if (status == 2)
        {
            JsonElement detail = RequiredObject(result, "SongDetail");
            string url = RequiredText(detail, "AudioUrl", 8192);
            ValidateDownloadUrl(url);
            // The reported duration must be a finite number from 1 to 121 seconds.
            if (!detail.TryGetProperty("Duration", out JsonElement rawDuration)
                || rawDuration.ValueKind != JsonValueKind.Number
                || !rawDuration.TryGetDouble(out double reportedDuration)
                || !double.IsFinite(reportedDuration) || reportedDuration is < 1 or > 121)
            { throw new IOException("云配乐成功答复缺少有效实际时长，不能猜测计费。"); }
            // A repeated success must report the same URL and the same duration, within 0.0001 s,
            // as the first one recorded.
            if ((state.DownloadUrl.Length > 0 && state.DownloadUrl != url)
                || (state.RemoteDuration is double oldDuration
                    && Math.Abs(oldDuration - reportedDuration) > 0.0001))
            { throw new IOException("同一配乐成功任务的下载地址或时长发生变化，需核对原答复。"); }
            state.DownloadUrl = url;
            state.RemoteDuration = reportedDuration;
            // TryGetInt64 succeeds only for integral JSON numbers, so 30 marks whole seconds and
            // 30.4 does not. This selects the wider tolerance in ValidateDurationContract.
            state.RemoteDurationWholeSeconds = rawDuration.TryGetInt64(out _);
            state.FeeState = "已生成；费用按成功音频实际时长结算，以火山账单为准";
        }
        await SaveAsync(statePath, state);
    }

    /// <summary>
    /// Downloads once per receipt; once DownloadHash exists, only that hash is checked. The source
    /// is then probed and fully decoded and transcoded once to 48 kHz stereo 16-bit PCM WAV, and
    /// the output is verified the same way.
    /// </summary>
    private async Task<VideoInfo> DownloadAndVerifyAsync(
        string directory, string statePath, Receipt state, Action<string> progress,
        CancellationToken token, Func<CancellationToken, Task>? verifyCurrent)
    {
        if (state.RemoteStatus != 2 || state.RemoteDuration is not double)
        { throw new IOException("配乐尚未成功，不能下载或标记完成。"); }
        if (state.DownloadHash.Length > 0)
        {
            await VerifyHashAsync(Local(directory, state.DownloadFile), state.DownloadHash, token);
        }
        else
        {
            await VerifyCurrentAsync(verifyCurrent, token);
            ValidateDownloadUrl(state.DownloadUrl);
            // A new GUID name is saved before downloading, and DownloadHash is stored only after
            // the file is complete, so a rerun after a failed download starts again under another
            // name.
            state.DownloadFile = "原始下载_" + Guid.NewGuid().ToString("N") + ".media";
            state.State = "下载原任务音频，不生成新任务";
            await SaveAsync(statePath, state);
            progress("下载已完成任务的真实音频，普通 CPU 核验，不运行本地模型。");
            await DownloadAsync(state.DownloadUrl, Local(directory, state.DownloadFile), token);
            state.DownloadHash = await FileHashAsync(Local(directory, state.DownloadFile), CancellationToken.None);
            await SaveAsync(statePath, state);
        }

        string source = Local(directory, state.DownloadFile);
        // The read-share lease keeps the source from being changed while it is probed, decoded and
        // transcoded.
        await using FileStream sourceLease = new(source, FileMode.Open, FileAccess.Read, FileShare.Read);
        Transcoder engine;
        {
            await VerifyHashAsync(source, state.DownloadHash, token);
            engine = new Transcoder();
            // The probe must match the reported and requested lengths before the full decode runs.
            ValidateAudioDuration(await engine.ProbeAsync(source, token), state);
            await DecodeAsync(engine, source, token);
            await VerifyCurrentAsync(verifyCurrent, token);
        }

        // Transcodes only when no output hash exists. FullDecodePassed is reset because the new
        // file has not yet passed VerifyOutputAsync.
        if (state.OutputHash.Length == 0)
        {
            state.OutputFile = "核验配乐_" + Guid.NewGuid().ToString("N") + ".wav";
            state.State = "标准化同一配乐，不再次生成";
            await SaveAsync(statePath, state);
            // Uses only the first audio stream, drops video, subtitle and data streams, and writes
            // 48000 Hz, two channels, pcm_s16le.
            await ProcessRunner.RunAsync(engine.Ffmpeg, new[]
            {
                "-v", "error", "-nostdin", "-threads", "2", "-i", source,
                "-map", "0:a:0", "-vn", "-sn", "-dn", "-ar", "48000", "-ac", "2", "-c:a", "pcm_s16le", Local(directory, state.OutputFile)
            }, directory, token);
            state.OutputHash = await FileHashAsync(Local(directory, state.OutputFile), CancellationToken.None);
            state.FullDecodePassed = false;
            await SaveAsync(statePath, state);
        }

        VideoInfo output = await VerifyOutputAsync(directory, state, token);
        // The source hash is checked again after the output is verified, so both files are
        // confirmed unchanged when the method returns.
        await VerifyHashAsync(source, state.DownloadHash, token);
        return output;
    }

    /// <summary>
    /// Uses the same client but refuses when it carries a default Authorization header. It rejects
    /// any non-2xx, a 206, a Location header or a final URI different from the one requested, and
    /// it enforces the 100 MB cap from Content-Length and again while streaming.
    /// </summary>
    private async Task DownloadAsync(string url, string path, CancellationToken token)
    {
        ValidateDownloadUrl(url);
        // 预签名下载客户端绝不能携带火山请求所用的账户签名头。
        if (client.DefaultRequestHeaders.Authorization is not null)
        { throw new IOException("音乐下载客户端不能携带账户鉴权头。"); }
        using HttpRequestMessage request = new(HttpMethod.Get, url);
        using HttpResponseMessage response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        if (!response.IsSuccessStatusCode || response.StatusCode == HttpStatusCode.PartialContent
            || response.Headers.Location is not null)
        { throw new IOException("原任务音频下载未返回完整成功文件，不重新生成。"); }
        Uri? finalLocation = response.RequestMessage?.RequestUri;
        if (finalLocation is not null
            && !string.Equals(finalLocation.AbsoluteUri, request.RequestUri!.AbsoluteUri, StringComparison.Ordinal))
        { throw new IOException("云配乐下载发生重定向，未采用其内容。"); }
        if (response.Content.Headers.ContentLength is { } declared
            && declared > MaximumAudioBytes)
        { throw new IOException("云配乐音频超过 100 MB，未登记完成。"); }
        await using Stream input = await response.Content.ReadAsStreamAsync(token);
        // CreateNew throws if the file already exists.
        await using FileStream output = new(path, FileMode.CreateNew, FileAccess.Write, FileShare.None,
            81_920, FileOptions.Asynchronous);
        byte[] buffer = new byte[81_920];
        long total = 0;
        int length;
        while ((length = await input.ReadAsync(buffer, token)) > 0)
        {
            total += length;
            if (total > MaximumAudioBytes)
            { throw new IOException("云配乐音频超过 100 MB，未登记完成。"); }
            await output.WriteAsync(buffer.AsMemory(0, length), token);
        }
        // Fails on an empty body, or on one whose length differs from Content-Length; without
        // Content-Length, only the non-empty check applies.
        if (total == 0 || response.Content.Headers.ContentLength is { } expected && total != expected)
        { throw new IOException("云配乐下载为空或不完整，原任务保留，不重新生成。"); }
        await output.FlushAsync(token);
    }

    /// <summary>
    /// Accepts only absolute HTTPS URLs of 10–8192 characters on port 443, with no user info or
    /// fragment and a non-loopback host name rather than an IP literal. The host must also match
    /// the v1–v50 pattern below, checked on its IDN form with a one-second regex timeout.
    /// </summary>
    internal static void ValidateDownloadUrl(string url)
    {
        if (url.Length is < 10 or > 8192 || !Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)
            || uri.Scheme != Uri.UriSchemeHttps || uri.Port != 443
            || uri.UserInfo.Length > 0 || uri.Fragment.Length > 0
            || uri.IsLoopback || IPAddress.TryParse(uri.Host, out _))
        { throw new IOException("云配乐下载地址不符合官方 HTTPS 文件合同。"); }
        if (!Regex.Match(uri.IdnHost, @"^v([1-9]|[1-4][0-9]|50)-default\.douyinvod\.com$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1)).Success)
        { throw new IOException("云配乐文件域名不在官方 QuerySong 下载合同内，未下载。"); }
    }

    /// <summary>
    /// Proves a finished WAV again: its hash, the source download hash, the probed duration, audio
    /// kind and pcm_s16le codec, a full decode, and its hash once more after decoding.
    /// </summary>
    private static async Task<VideoInfo> VerifyOutputAsync(
        string directory, Receipt state, CancellationToken token)
    {
        string output = Local(directory, state.OutputFile);
        await using FileStream lease = new(output, FileMode.Open, FileAccess.Read, FileShare.Read);
        Transcoder engine;
        VideoInfo info;
        {
            await VerifyHashAsync(output, state.OutputHash, token);
            if (state.DownloadHash.Length != 64)
            { throw new IOException("配乐结果缺少原始下载校验，不采用无来源音频。"); }
            await VerifyHashAsync(Local(directory, state.DownloadFile), state.DownloadHash, token);
            engine = new Transcoder();
            info = await engine.ProbeAsync(output, token);
            ValidateAudioDuration(info, state);
            if (info.Kind != MediaKind.Audio || info.Codec != "pcm_s16le")
            { throw new IOException("配乐标准化结果并非预期的 WAV 音频。"); }
            await DecodeAsync(engine, output, token);
            await VerifyHashAsync(output, state.OutputHash, token);
            return info;
        }
    }

    /// <summary>
    /// A receipt without a reported duration fails outright. A null whole-seconds flag counts as
    /// false.
    /// </summary>
    private static void ValidateAudioDuration(VideoInfo info, Receipt state)
    {
        if (state.RemoteDuration is not double reported)
        { throw new IOException("配乐文件的真实时长或音轨与成功答复、固定申请时长不一致；保留原结果，不自动再收费。"); }
        ValidateDurationContract(info.Duration, reported, state.Seconds,
            state.RemoteDurationWholeSeconds == true, info.AudioTracks);
    }

    /// <summary>
    /// With whole-second reports, a file of 29.5 ≤ actual &lt; 31 passes for a reported 30;
    /// otherwise it must be within ±0.3 s. Separately, the file must be within 1 s of the requested
    /// 30 or 60 and have at least one audio track.
    /// </summary>
    internal static void ValidateDurationContract(double actual, double reported, int requested,
        bool wholeSeconds, int audioTracks = 1)
    {
        // 官方可能返回整数秒，此时实际文件可比上报值略长。
        // 仍保持成功状态、有效而有界的上报值及固定 30/60 秒的强校验。
        bool reportedMatches = wholeSeconds
            ? actual >= reported - .5 && actual < reported + 1
            : Math.Abs(actual - reported) <= .3;
        if (audioTracks < 1 || !double.IsFinite(actual) || !double.IsFinite(reported) || reported < 1 || requested is not (30 or 60)
            || !reportedMatches
            || Math.Abs(actual - requested) > 1)
        { throw new IOException("配乐文件的真实时长或音轨与成功答复、固定申请时长不一致；保留原结果，不自动再收费。"); }
    }

    /// <summary>
    /// Decodes the first audio stream into the null muxer; -xerror makes ffmpeg exit with an error
    /// on the first decode error, so a truncated file fails here even if probing passed.
    /// </summary>
    private static Task DecodeAsync(Transcoder engine, string @file, CancellationToken token) =>
        ProcessRunner.RunAsync(engine.Ffmpeg, new[]
        {
            "-v", "error", "-nostdin", "-xerror", "-threads", "2",
            "-i", file, "-map", "0:a:0", "-vn", "-f", "null", "-"
        }, Path.GetDirectoryName(file), token);
    /// <summary>
    /// Checks the receipt seal again and returns the output along with the receipt file's own hash,
    /// letting the caller detect later edits to it.
    /// </summary>
    private static async Task<V4AutoMixAiMusicGenerated> ResultAsync(
        string directory, string statePath, Receipt state, VideoInfo info, CancellationToken token)
    {
        await VerifyStateSealAsync(statePath, token);
        return new V4AutoMixAiMusicGenerated
        {
            Path = Local(directory, state.OutputFile),
            Hash = state.OutputHash,
            Provider = Provider,
            Model = Model,
            RequestId = state.RequestId,
            TaskId = state.TaskId,
            ReceiptPath = statePath,
            ReceiptHash = await FileHashAsync(statePath, token),
            FeeState = state.FeeState,
            Info = info,
            EstimatedReservation = state.EstimatedReservation
        };
    }

    /// <summary>
    /// Checks run in order: HTTP status, object shape, ResponseMetadata.Error, Code equal to 0,
    /// then the service name. Only with query true do an Error object or a numeric nonzero Code
    /// become QueryServiceException; HTTP errors raise plain IOException here, and ApplyQueryAsync
    /// screens those first.
    /// </summary>
    private static JsonElement CheckReply(JsonElement root, int httpStatus, bool query = false)
    {
        if (httpStatus is < 200 or >= 300)
        {
            throw new IOException($"火山音乐接口返回 HTTP {httpStatus}，完整答复已保存；请核对音乐服务开通、权限及余额，不自动重发。");
        }
        if (root.ValueKind != JsonValueKind.Object)
        { throw new IOException("火山音乐完整答复不是 JSON 对象，不猜测结果。"); }
        JsonElement metadata = RequiredObject(root, "ResponseMetadata");
        if (metadata.TryGetProperty("Error", out JsonElement error)
            && error.ValueKind is not JsonValueKind.Null and not JsonValueKind.Undefined)
        {
            if (query) { throw new QueryServiceException("火山配乐查询返回服务错误，原任务已保存，下次仅继续查询。"); }
            throw new IOException("火山音乐鉴权或服务返回错误，完整答复已保存；请核对独立音乐服务权限，不自动重发。");
        }
        // A missing or non-numeric Code raises plain IOException even for queries; only a numeric
        // nonzero Code is retryable.
        if (!root.TryGetProperty("Code", out JsonElement code) || code.ValueKind != JsonValueKind.Number
            || !code.TryGetInt64(out long value) || value != 0)
        {
            if (query && code.ValueKind == JsonValueKind.Number) { throw new QueryServiceException("火山配乐查询返回业务错误，原任务已保存，下次仅继续查询。"); }
            throw new IOException("火山音乐返回失败，完整答复已保存，不自动重发。");
        }
        // An absent or empty Service is accepted; any other value must be the service name used in
        // the signing scope.
        string? service = OptionalText(metadata, "Service", 128);
        if (service is { Length: > 0 } && service != "imagination")
        { throw new IOException("音乐答复服务标识不匹配。"); }
        return metadata;
    }

    /// <summary>
    /// Verifies the stored hash when one is recorded, which is empty only if a crash skipped
    /// recording it. It then requires matching revision, fingerprint, action and request hash,
    /// non-blank raw text within the byte cap, and a header request id under 1000 characters.
    /// </summary>
    private static async Task<StoredReply> ReadReplyAsync(
        string directory, ReplyReference reference, string fingerprint, string action, string requestHash,
        CancellationToken token)
    {
        string path = Local(directory, reference.File);
        if (reference.Hash.Length > 0)
        { await VerifyHashAsync(path, reference.Hash, token); }
        StoredReply stored = await ReadJsonAsync<StoredReply>(path, token);
        if (stored.Revision != Revision || stored.Fingerprint != fingerprint || stored.Action != action
            || stored.RequestHash != requestHash || string.IsNullOrWhiteSpace(stored.Raw)
            || Encoding.UTF8.GetByteCount(stored.Raw) > MaximumReplyBytes
            || stored.HeaderRequestId.Length > 1000)
        { throw new IOException("云配乐完整答复与冻结请求不匹配，停止且不重发。"); }
        return stored;
    }

    /// <summary>
    /// Throws unless value is an object whose named property is itself an object.
    /// </summary>
    private static JsonElement RequiredObject(JsonElement value, string name)
    {
        if (value.ValueKind != JsonValueKind.Object || !value.TryGetProperty(name, out JsonElement item)
            || item.ValueKind != JsonValueKind.Object)
        { throw new IOException("云配乐答复缺少字段：" + name); }
        return item;
    }

    private static string RequiredText(JsonElement value, string name, int maximum)
    {
        string? text = OptionalText(value, name, maximum);
        if (string.IsNullOrWhiteSpace(text))
        { throw new IOException("云配乐答复缺少字段：" + name); }
        return text;
    }

    /// <summary>
    /// A missing or null property yields "", and a non-string throws. Strings longer than maximum
    /// or containing any control character also throw, and RequiredText additionally rejects blank
    /// text.
    /// </summary>
    private static string? OptionalText(JsonElement value, string name, int maximum)
    {
        if (!value.TryGetProperty(name, out JsonElement item)) { return ""; }
        if (item.ValueKind == JsonValueKind.Null) { return ""; }
        if (item.ValueKind != JsonValueKind.String)
        { throw new IOException("云配乐字段类型无效：" + name); }
        string text = item.GetString() ?? "";
        if (text.Length > maximum || text.Any(char.IsControl))
        { throw new IOException("云配乐字段超出合同：" + name); }
        return text;
    }

    /// <summary>
    /// Every identity field must equal what this call would produce, the estimate must lie in (0,
    /// 100000], and both reply references must exist. Identifiers are capped at 256 characters
    /// without control characters, and stored hashes must be empty or exactly 64 characters.
    /// </summary>
    private static void ValidateReceipt(Receipt state, string fingerprint, string accountHash,
        string promptHash, string requestHash, int seconds)
    {
        if (state.Revision != Revision || state.Fingerprint != fingerprint
            || state.AccountHash != accountHash || state.PromptHash != promptHash
            || state.RequestHash != requestHash || state.Seconds != seconds
            || state.Action != SubmitAction || state.Model != Model
            || state.EstimatedReservation is <= 0 or > 100_000
            || state.SubmitReply is null || state.QueryReply is null)
        { throw new IOException("云配乐账户、描述、时长或记录发生变化，原付费任务保留，不自动创建新任务。"); }
        if (state.TaskId.Length > 256 || state.RequestId.Length > 256
            || state.TaskId.Any(char.IsControl) || state.RequestId.Any(char.IsControl))
        { throw new IOException("云配乐任务标识不完整。"); }
        if (state.OutputHash.Length > 0 && state.OutputHash.Length != 64
            || state.DownloadHash.Length > 0 && state.DownloadHash.Length != 64)
        { throw new IOException("云配乐缓存校验记录无效。"); }
    }

    /// <summary>
    /// Marks by id only, and does nothing when no spending entry was recorded.
    /// </summary>
    private static async Task MarkSpendingAsync(Receipt state, string value)
    { if (state.SpendingId is { } id) { await Spending.MarkAsync(new SpendingEntry { Id = id }, value); } }
    /// <summary>
    /// Checks cancellation before and after the callback, so a cancel during it surfaces as
    /// OperationCanceledException even if the callback ignores the token.
    /// </summary>
    private static async Task VerifyCurrentAsync(Func<CancellationToken, Task>? verifyCurrent, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (verifyCurrent is not null)
        { await verifyCurrent(token); }
        token.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Every write first verifies the existing seal, so a receipt edited elsewhere makes the next
    /// save throw. Saves ignore cancellation so the receipt and its seal are written together; the
    /// seal holds the receipt file's uppercase SHA-256 hex as a JSON string.
    /// </summary>
    private static async Task SaveAsync(string path, Receipt state)
    {
        if (File.Exists(path)) { await VerifyStateSealAsync(path, CancellationToken.None); }
        state.UpdatedAt = DateTimeOffset.UtcNow;
        await JsonStore.SaveAsync(path, state, CancellationToken.None);
        string sealPath = path + ".sha256";
        string digest = await FileHashAsync(path, CancellationToken.None);
        await JsonStore.SaveAsync(sealPath, digest, CancellationToken.None);
    }

    /// <summary>
    /// The seal must exist, be at most 200 bytes and deserialize to a 64-character string that
    /// equals the receipt file's current hash.
    /// </summary>
    private static async Task VerifyStateSealAsync(string path, CancellationToken token)
    {
        string sealPath = path + ".sha256";
        if (!File.Exists(sealPath) || new FileInfo(sealPath).Length > 200)
        { throw new IOException("云配乐任务记录缺少完整校验，请核对缓存；不重复生成。"); }
        string? expected = JsonSerializer.Deserialize<string>(await File.ReadAllTextAsync(sealPath, token));
        if (expected is not { Length: 64 })
        { throw new IOException("云配乐任务记录校验无效。"); }
        await VerifyHashAsync(path, expected, token);
    }

    /// <summary>
    /// Caps files at 4,000,000 bytes and turns invalid JSON or a JSON null into IOException.
    /// </summary>
    private static async Task<T> ReadJsonAsync<T>(string path, CancellationToken token)
    {
        if (!File.Exists(path) || new FileInfo(path).Length > 4_000_000)
        { throw new IOException("云配乐记录缺失或过大，不重新生成。"); }
        try
        {
            return JsonSerializer.Deserialize<T>(await File.ReadAllTextAsync(path, token), JsonStore.Options)
                ?? throw new IOException("云配乐记录为空。");
        }
        catch (JsonException exception)
        { throw new IOException("云配乐记录 JSON 无效，原文件保留，不重新生成。", exception); }
    }

    /// <summary>
    /// CreateNew makes the write throw instead of overwriting an existing reply or request file.
    /// </summary>
    private static async Task WriteNewAsync(string path, string contents)
    {
        await using FileStream file = new(path, FileMode.CreateNew, FileAccess.Write, FileShare.None,
            81_920, FileOptions.Asynchronous);
        await file.WriteAsync(Encoding.UTF8.GetBytes(contents));
        await file.FlushAsync();
    }

    /// <summary>
    /// Checks the declared length first, then counts the bytes actually read, so a missing or wrong
    /// Content-Length still hits the cap. The strict UTF8Encoding throws on invalid bytes.
    /// </summary>
    private static async Task<string> ReadBoundedAsync(HttpContent content, int maximum, CancellationToken token)
    {
        if (content.Headers.ContentLength is { } declared && declared > maximum)
        { throw new IOException("云配乐完整答复超过容量，受理情况待核对，不重新提交。"); }
        await using Stream input = await content.ReadAsStreamAsync(token);
        using MemoryStream output = new();
        byte[] buffer = new byte[81_920];
        int length;
        while ((length = await input.ReadAsync(buffer, token)) > 0)
        {
            if (output.Length + length > maximum)
            { throw new IOException("云配乐完整答复超过容量，受理情况待核对，不重新提交。"); }
            output.Write(buffer, 0, length);
        }
        return new UTF8Encoding(false, true).GetString(output.ToArray());
    }

    /// <summary>
    /// Replaces literal occurrences of both keys, then any token starting with sk- or sk_ followed
    /// by at least 12 word characters, before raw replies and request ids are stored.
    /// </summary>
    private static string Redact(string text, (string AccessKeyId, string SecretAccessKey) key) =>
        Regex.Replace(text.Replace(key.AccessKeyId, "[ACCESS_KEY_REDACTED]", StringComparison.Ordinal)
            .Replace(key.SecretAccessKey, "[SECRET_KEY_REDACTED]", StringComparison.Ordinal),
            @"(?i)\bsk[-_][A-Za-z0-9_-]{12,}\b", "[API_KEY_REDACTED]", RegexOptions.CultureInvariant,
            TimeSpan.FromSeconds(2));

    /// <summary>
    /// Uppercase hex SHA-256 of the UTF-8 text; ordinal comparisons with stored hashes depend on
    /// this casing.
    /// </summary>
    private static string Hash(string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    /// <summary>
    /// Prefixes the access key id with a fixed label, so the receipt can identify the account
    /// without storing the id itself.
    /// </summary>
    private static string AccountHash(string accessKeyId) =>
        Hash("volcengine-ai-music-account\n" + accessKeyId);

    /// <summary>
    /// Any change to revision, account, prompt, duration, API version, model or request body gives
    /// a new fingerprint, and stored replies carrying the old one are rejected.
    /// </summary>
    private static string Fingerprint(string accountHash, string prompt, int seconds, string requestHash) =>
        Hash(JsonSerializer.Serialize(new
        {
            Revision, AccountHash = accountHash, Prompt = prompt, Seconds = seconds, Action = SubmitAction,
            ApiVersion, Model, RequestHash = requestHash
        }));

    private static byte[] Hmac(byte[] key, string text) =>
        HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// Uppercase hex, matching Hash, so file hashes and the ordinal comparison in VerifyHashAsync
    /// agree.
    /// </summary>
    private static async Task<string> FileHashAsync(string path, CancellationToken token)
    {
        await using FileStream input = new(path, FileMode.Open, FileAccess.Read, FileShare.Read,
            81_920, FileOptions.Asynchronous);
        byte[] hash = await SHA256.HashDataAsync(input, token);
        return Convert.ToHexString(hash);
    }

    private static async Task VerifyHashAsync(string path, string expected, CancellationToken token)
    {
        if (expected.Length != 64 || !File.Exists(path)
            || !string.Equals(await FileHashAsync(path, token), expected, StringComparison.Ordinal))
        { throw new IOException("云配乐缓存文件缺失或 SHA256 已变化，不使用变化结果，也不重新收费生成。"); }
    }

    /// <summary>
    /// Accepts only bare file names and requires the resolved path to stay inside directory. An
    /// existing file that is a reparse point is rejected.
    /// </summary>
    private static string Local(string directory, string file)
    {
        if (string.IsNullOrWhiteSpace(file) || file != Path.GetFileName(file)
            || file.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        { throw new IOException("云配乐缓存文件名无效。"); }
        string path = Path.GetFullPath(Path.Combine(directory, file));
        if (!path.StartsWith(directory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            || File.Exists(path) && File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))
        { throw new IOException("云配乐缓存路径无效。"); }
        return path;
    }

    /// <summary>
    /// Walks from the cache folder up to the root and rejects any existing level that is a reparse
    /// point; levels not yet created are skipped.
    /// </summary>
    private static void ValidateDirectory(string directory)
    {
        for (DirectoryInfo? item = new(directory); item is not null; item = item.Parent)
        {
            if (item.Exists && item.Attributes.HasFlag(FileAttributes.ReparsePoint))
            { throw new IOException("云配乐缓存需保存在普通文件夹中。"); }
        }
    }

    /// <summary>
    /// Names a stored reply file together with its SHA-256; an empty Hash means it has not been
    /// recorded yet.
    /// </summary>
    private sealed class ReplyReference
    {
        public string File { get; set; } = "";
        public string Hash { get; set; } = "";
    }

    /// <summary>
    /// Persisted run state, holding the identity used by ValidateReceipt, the budget, the submit
    /// and query progress, the download and output files with their hashes, and user-facing status
    /// text.
    /// </summary>
    private sealed class Receipt
    {
        public int Revision { get; set; } = VolcAutoMixAiMusicService.Revision;
        public string Fingerprint { get; set; } = "";
        public string AccountHash { get; set; } = "";
        public string PromptHash { get; set; } = "";
        public string RequestHash { get; set; } = "";
        public string Action { get; set; } = SubmitAction;
        public string Model { get; set; } = VolcAutoMixAiMusicService.Model;
        public int Seconds { get; set; }
        public bool BudgetReserved { get; set; }
        /// <summary>
        /// Stays null when ReserveAsync received no spending entry.
        /// </summary>
        public Guid? SpendingId { get; set; }
        public decimal EstimatedReservation { get; set; }
        public ReplyReference SubmitReply { get; set; } = new();
        /// <summary>
        /// True from just before the submit call until a stored reply parses with a TaskID.
        /// </summary>
        public bool SubmissionPending { get; set; }
        public ReplyReference QueryReply { get; set; } = new();
        public string TaskId { get; set; } = "";
        public string RequestId { get; set; } = "";
        /// <summary>
        /// Null until the first query reply is applied, then 0–3.
        /// </summary>
        public int? RemoteStatus { get; set; }
        public string DownloadUrl { get; set; } = "";
        public string DownloadFile { get; set; } = "";
        public string DownloadHash { get; set; } = "";
        public double? RemoteDuration { get; set; }
        /// <summary>
        /// Omitted from the file while null, that is before any success reply; true only when the
        /// reported duration was an integral JSON number.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public bool? RemoteDurationWholeSeconds { get; set; }
        public string OutputFile { get; set; } = "";
        public string OutputHash { get; set; } = "";
        public bool FullDecodePassed { get; set; }
        public string State { get; set; } = "尚未提交";
        public string FeeState { get; set; } = "尚未提交，未发生生成费";
        public string Failure { get; set; } = "";
        public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Written for every API reply. It binds the redacted raw body to the fingerprint, action and
    /// request hash it answers, along with the HTTP status.
    /// </summary>
    private sealed class StoredReply
    {
        public int Revision { get; set; } = VolcAutoMixAiMusicService.Revision;
        public string Fingerprint { get; set; } = "";
        public string Action { get; set; } = "";
        public string RequestHash { get; set; } = "";
        public int HttpStatus { get; set; }
        public string HeaderRequestId { get; set; } = "";
        public string Raw { get; set; } = "";
        public DateTimeOffset ReceivedAt { get; set; } = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Separates retryable query failures from contract violations; GenerateAsync catches it around
    /// replaying a saved query reply.
    /// </summary>
    private sealed class QueryServiceException(string message) : IOException(message);
}

/*
 * Handles the account session against the licence server over HTTP: signing in, restoring a
 * remembered session, validating it, signing out, and calling product endpoints. The bearer token
 * in a static field goes on each authenticated request. ApplyUser accepts the server's user record
 * only when it names the expected product and an unexpired licence, then publishes User, the
 * diagnostic identity and the Changed event. Most JSON calls go through CallAsync, which maps
 * transport, parse and status failures to typed exceptions. Media relays and watermark transfers
 * stream files with per-call clients and SHA-256 checks. Diagnostic batches are sent only while
 * the account that queued them stays signed in.
 */
using NAudio.Wave;
using NAudio.CoreAudioApi;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Pipes;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Reflection;
using System.Xml.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Interop;
using System.Security.Cryptography.X509Certificates;
using Media = System.Windows.Media;
using WinForms = System.Windows.Forms;
using VideoWorkbench;
using ImageSource = System.Windows.Media.ImageSource;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using Binding = System.Windows.Data.Binding;
using Color = System.Windows.Media.Color;
using Brushes = System.Windows.Media.Brushes;
using Orientation = System.Windows.Controls.Orientation;
using Panel = System.Windows.Controls.Panel;
using ComboBox = System.Windows.Controls.ComboBox;
using Image = System.Windows.Controls.Image;
using MessageBox = System.Windows.MessageBox;
using Application = System.Windows.Application;
using Window = System.Windows.Window;
using ScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility;
using ListBox = System.Windows.Controls.ListBox;
using KeyEventHandler = System.Windows.Input.KeyEventHandler;

namespace VideoWorkbench;

public static class AccountClient
{
    /// <summary>
    /// The licence server. VIDEOWORKBENCH_ACCOUNT_SERVER names another address for it (for example
    /// a server on this machine); the trailing "/" is added when missing.
    /// </summary>
    public static readonly string Server = Environment.GetEnvironmentVariable("VIDEOWORKBENCH_ACCOUNT_SERVER") is { Length: > 0 } address
        ? address.TrimEnd('/') + "/" : "https://license.videoworkbench.example/";
    /// <summary>
    /// How long the server keeps a relayed file, counted from the upload. The estimate is kept
    /// short: a relay thought expired is only uploaded again.
    /// </summary>
    internal static readonly TimeSpan RelayRetention = TimeSpan.FromHours(1);
    /// <summary>
    /// Name under which CredentialStore saves, loads and deletes the remembered token.
    /// </summary>
    private const string SessionTarget = "DramaCutAssistant/Account/Session";
    /// <summary>
    /// Shared client for short JSON calls. Redirects are not followed, so a 3xx reply reaches
    /// CallAsync as a non-success status. Pooled connections are recycled after 30 seconds, or
    /// after 5 idle seconds.
    /// </summary>
    private static readonly HttpClient Client = new(new SocketsHttpHandler { AllowAutoRedirect = false, ConnectTimeout = TimeSpan.FromSeconds(10), PooledConnectionLifetime = TimeSpan.FromSeconds(30), PooledConnectionIdleTimeout = TimeSpan.FromSeconds(5) })
    {
        // Covers the whole request, body included, for every call made through Client.
        Timeout = TimeSpan.FromSeconds(35)
    };
    /// <summary>
    /// Empty means signed out; the authenticated entry points check for length zero before building
    /// a request.
    /// </summary>
    private static string sessionToken = "";
    /// <summary>
    /// Used only by AskSupportAsync. Its 50-second overall timeout is the longest of the shared
    /// clients.
    /// </summary>
    private static readonly HttpClient SupportClient = new(new SocketsHttpHandler { AllowAutoRedirect = false, ConnectTimeout = TimeSpan.FromSeconds(10) })
    {
        Timeout = TimeSpan.FromSeconds(50)
    };
    /// <summary>
    /// Holds the hashed account scope together with the token it was set up under. The pair is
    /// swapped as one object, so a reader never sees one account's scope with another account's
    /// token.
    /// </summary>
    private sealed record DiagnosticSessionState(string Scope, string Token);
    /// <summary>
    /// Null while signed out; read and written only through Volatile.
    /// </summary>
    private static DiagnosticSessionState? diagnosticSession;
    private static readonly HttpClient DiagnosticClient = new(new SocketsHttpHandler { AllowAutoRedirect = false, ConnectTimeout = TimeSpan.FromSeconds(5), PooledConnectionLifetime = TimeSpan.FromMinutes(2) })
    {
        // SendDiagnosticEventsCoreAsync also sets its own 12-second deadline on top of this
        // timeout.
        Timeout = TimeSpan.FromSeconds(10)
    };

    /// <summary>
    /// Set only by ApplyUser, and cleared by a failed restore or by logout.
    /// </summary>
    public static AccountUser? User { get; private set; }
    /// <summary>The signed-in account's name, offered as the creator account id of a new creative project.</summary>
    internal static string DefaultAccountId => User?.Username ?? "";
    public static event Action? Changed;
    /// <summary>
    /// Needs a session and a message of 1 to 500 characters that is not all whitespace. The whole
    /// body is read before the status is checked, so an error reply's JSON "detail" can become the
    /// exception message. A body that is not JSON gives the generic connection error, even for 401.
    /// </summary>
    public static async Task<JsonElement> AskSupportAsync(string message, Guid requestId, CancellationToken token)
    {
        if (sessionToken.Length == 0) throw new UnauthorizedAccessException("请先登录后使用智能助手。");
        if (string.IsNullOrWhiteSpace(message) || message.Length > 500) throw new ArgumentException("请输入500字以内的使用问题。", nameof(message));
        using var request = new HttpRequestMessage(HttpMethod.Post, Server + "api/products/dramacut/support");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", sessionToken);
        request.Content = new StringContent(JsonSerializer.Serialize(new { message, request_id = requestId.ToString() }), Encoding.UTF8, "application/json");
        using var response = await SupportClient.SendAsync(request, token);
        var bytes = await response.Content.ReadAsByteArrayAsync(token);
        // The limit is applied after the body is already in memory; it only decides whether the
        // body gets parsed.
        if (bytes.Length > 32_000) throw new IOException("智能助手回复过长，请稍后重试。");
        JsonDocument document;
        try { document = JsonDocument.Parse(bytes); } catch (JsonException ex) { throw new IOException("智能助手暂时无法连接，请稍后重试。", ex); }
        using (document)
        {
            if (!response.IsSuccessStatusCode)
            {
                var error = document.RootElement;
                var detail = error.TryGetProperty("detail", out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
                if ((int)response.StatusCode is 401 or 403) throw new UnauthorizedAccessException(detail ?? "登录已失效，请重新登录。");
                throw new IOException(detail ?? "智能助手暂时无法连接，请稍后重试。");
            }
            // Clone is needed because the JsonDocument is disposed when the using block ends, and
            // its RootElement would be invalid after that.
            return document.RootElement.Clone();
        }
    }

    /// <summary>
    /// Sends a GET when body is null and a JSON POST otherwise. It returns a cloned root, or throws
    /// UnauthorizedAccessException for 401/403, WatermarkRequestException for failed watermark
    /// paths, and IOException for everything else.
    /// </summary>
    private static async Task<JsonElement> CallAsync(string path, object? body, bool authenticated, CancellationToken token)
    {
        if (authenticated && sessionToken.Length == 0) throw new UnauthorizedAccessException("请先登录账号。");
        using var request = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post, Server + path);
        // Each request asks for its connection to be closed afterwards instead of being reused.
        request.Headers.ConnectionClose = true;
        if (authenticated) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", sessionToken);
        if (body is not null) request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        HttpResponseMessage response;
        // Only HttpRequestException is wrapped here; timeouts and cancellation reach the caller
        // unchanged.
        try { response = await Client.SendAsync(request, token); }
        catch (HttpRequestException ex) { throw new IOException("无法连接授权服务器，请检查网络或系统代理后重试。", ex); }
        using (response)
        {
            var text = await response.Content.ReadAsStringAsync(token);
            JsonDocument document;
            // Every reply must be JSON, even an error reply. For example, an HTML 502 page ends
            // here as a generic IOException before the status is looked at.
            try { document = JsonDocument.Parse(text); } catch (JsonException ex) { throw new IOException("授权服务暂时不可用，请稍后重试。", ex); }
            using (document)
            {
                // A 404 is mapped before "detail" is read, so any message the server sends with a
                // 404 is dropped.
                if (response.StatusCode == System.Net.HttpStatusCode.NotFound) throw new IOException("产品授权服务暂时不可用，请稍后重试。");
                if (!response.IsSuccessStatusCode)
                {
                    var error = document.RootElement;
                    // "detail" may be a string or an object with a "message" field. For
                    // {"detail":{"message":"m","job_id":"j1"}} the message becomes "m". When
                    // "detail" is absent, detail is a default JsonElement with kind Undefined, so
                    // the object branches below are skipped.
                    var message = error.TryGetProperty("detail", out var detail) && detail.ValueKind == JsonValueKind.String ? detail.GetString() ?? "请求未完成，请检查输入。" : "请求未完成，请检查输入。";
                    if (detail.ValueKind == JsonValueKind.Object && detail.TryGetProperty("message", out var detailedMessage) && detailedMessage.ValueKind == JsonValueKind.String) message = detailedMessage.GetString() ?? message;
                    if ((int)response.StatusCode is 401 or 403) throw new UnauthorizedAccessException(message);
                    if (path.StartsWith("api/products/dramacut/watermark/", StringComparison.Ordinal))
                    {
                        var id = detail.ValueKind == JsonValueKind.Object && detail.TryGetProperty("job_id", out var idValue) && idValue.ValueKind == JsonValueKind.String ? idValue.GetString() ?? "" : "";
                        // The job id is kept only if it has 1 to 100 letters, digits, '_' or '-';
                        // otherwise the exception carries "".
                        if (!Regex.IsMatch(id, "^[A-Za-z0-9_-]{1,100}$")) id = "";
                        throw new WatermarkRequestException(message, (int)response.StatusCode, id);
                    }
                    throw new IOException(message);
                }
                return document.RootElement.Clone();
            }
        }
    }

    /// <summary>
    /// GetProperty throws KeyNotFoundException when a field is missing, and that exception is not
    /// wrapped.
    /// </summary>
    public static async Task<(int TrialDays, bool RegistrationOpen)> PolicyAsync(CancellationToken token)
    {
        var response = await CallAsync("api/auth/policy", null, false, token);
        return (response.GetProperty("trial_days").GetInt32(), response.GetProperty("registration_open").GetBoolean());
    }

    public static async Task<int> RegisterAsync(string username, string password, CancellationToken token)
    {
        var response = await CallAsync("api/auth/register", new { username, password }, false, token);
        return response.GetProperty("trial_days").GetInt32();
    }

    public static async Task LoginAsync(string username, string password, bool remember, CancellationToken token)
    {
        var response = await CallAsync("api/products/dramacut/login", new { username, password }, false, token);
        // A null token string is treated as a failed login before any state changes.
        var returned = response.GetProperty("token").GetString() ?? throw new IOException("服务器未返回有效会话。");
        // 会话 token 是访问授权的唯一凭据，校验成功前绝不能暴露给发送诊断的后台上下文。
        sessionToken = returned;
        // If ApplyUser throws here (wrong product or expired licence), sessionToken already holds
        // the new token, but User, the diagnostic session and the credential store stay as they
        // were.
        ApplyUser(response.GetProperty("user"), returned);
        // Deleting on "don't remember" makes sure a token saved earlier is not restored on the
        // next start.
        if (remember) CredentialStore.Save(returned, SessionTarget);
        else CredentialStore.Delete(SessionTarget);
    }

    public static async Task<bool> RestoreAsync(CancellationToken token)
    {
        // The loaded token is installed before validation so that CallAsync can send it.
        sessionToken = CredentialStore.Load(SessionTarget);
        if (sessionToken.Length == 0) return false;
        try
        {
            await ValidateAsync(token);
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            // Only a rejected session clears local state. An IOException from a network failure
            // propagates and keeps the stored token for a later attempt.
            sessionToken = ""; User = null; ClearDiagnosticSession(); CredentialStore.Delete(SessionTarget); Changed?.Invoke();
            return false;
        }
    }

    public static async Task ValidateAsync(CancellationToken token)
    {
        // The token is captured before the await. If a login or logout replaces it during the
        // call, the reply belongs to the old session and is refused instead of being applied.
        var expectedSession = sessionToken;
        var response = await CallAsync("api/products/dramacut/session", null, true, token);
        if (sessionToken != expectedSession) throw new UnauthorizedAccessException("登录状态已变更。");
        ApplyUser(response.GetProperty("user"), expectedSession);
    }

    private static void ApplyUser(JsonElement user, string verifiedSession)
    {
        // A missing "product" field or any other value stops the session from being applied.
        if (!user.TryGetProperty("product", out var product) || product.GetString() != "dramacut")
            throw new IOException("服务器未返回马上爆量授权，登录已停止。");
        var expires = user.GetProperty("expires_at").GetInt64();
        // expires_at is in Unix seconds, and equality counts as expired: expires_at 1000 checked
        // at second 1000 is rejected.
        if (expires <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()) throw new UnauthorizedAccessException("马上爆量授权已到期，请联系管理员续期。");
        User = new AccountUser(user.GetProperty("username").GetString(), expires, false);
        // 只使用服务器校验通过的 Bearer token 建立诊断身份，绝不的盲信本地字段。
        SetDiagnosticSession(User.Username, verifiedSession);
        // Raised only after User and the diagnostic session are both updated, so handlers see them
        // consistent.
        Changed?.Invoke();
    }

    public static async Task LogoutAsync()
    {
        // The server call is limited to 8 seconds. The finally block clears local state whatever
        // the call does, and an exception from the call still propagates after that.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
        try { if (sessionToken.Length > 0) await CallAsync("api/products/dramacut/logout", new { }, true, timeout.Token); }
        finally { sessionToken = ""; User = null; ClearDiagnosticSession(); CredentialStore.Delete(SessionTarget); Changed?.Invoke(); }
    }

    public static Task<(string Id, string Url)> RelayVideoAsync(string path, CancellationToken token) => RelayMediaAsync(path, "video/mp4", ".mp4", token);
    public static Task<(string Id, string Url)> RelayAudioAsync(string path, CancellationToken token) => RelayMediaAsync(path, "audio/mpeg", ".mp3", token);
    /// <summary>
    /// Uploads a file of at most 32 MiB (33,554,432 bytes) with its SHA-256 in a header, and
    /// returns the server's id and URL only after both pass a strict check. A missing file gets the
    /// same "too large" error.
    /// </summary>
    private static async Task<(string Id, string Url)> RelayMediaAsync(string path, string mediaType, string suffix, CancellationToken token)
    {
        if (sessionToken.Length == 0) throw new UnauthorizedAccessException("请先登录账号。");
        var file = new FileInfo(path);
        if (!file.Exists || file.Length > 32L * 1024 * 1024) throw new IOException("云端处理的片段过大，请先剪短。");
        using var input = File.OpenRead(path);
        var digest = Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(input, token));
        // Hashing reads the stream to its end, so it is rewound before the stream becomes the
        // request body.
        input.Position = 0;
        // A client made for this call with a 5-minute timeout, disposed when the method returns.
        using var uploadClient = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(5) };
        using var request = new HttpRequestMessage(HttpMethod.Post, Server + "api/media-relay");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", sessionToken);
        request.Headers.Add("X-Content-Sha256", digest);
        request.Content = new StreamContent(input);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue(mediaType);
        request.Content.Headers.ContentLength = file.Length;
        using var response = await uploadClient.SendAsync(request, token);
        if (!response.IsSuccessStatusCode)
        {
            var forbidden = response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden;
            throw new IOException(forbidden ? "登录已失效，请重新登录后继续云端处理。" : "素材暂未传送成功，请检查网络或稍后重试。");
        }
        using var result = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token));
        var id = result.RootElement.GetProperty("id").GetString() ?? "";
        var url = result.RootElement.GetProperty("url").GetString() ?? "";
        // The id must be exactly 43 characters of letters, digits, '_' or '-'. The URL must equal
        // Server + "api/media-relay/" + id + suffix exactly, so a ".mp3" URL returned for a video
        // upload is rejected.
        if (!Regex.IsMatch(id, "^[A-Za-z0-9_-]{43}$") || url != Server + "api/media-relay/" + id + suffix) throw new IOException("素材传送结果未通过检查。");
        return (id, url);
    }

    /// <summary>
    /// Uses the shared Client and has no session check. A failure status throws
    /// HttpRequestException from EnsureSuccessStatusCode, not the IOException used elsewhere.
    /// </summary>
    public static async Task RemoveRelayAsync(string id, CancellationToken token)
    {
        if (!Regex.IsMatch(id, "^[A-Za-z0-9_-]{43}$")) throw new IOException("素材记录无效。");
        using var request = new HttpRequestMessage(HttpMethod.Delete, Server + "api/media-relay/" + id);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", sessionToken);
        using var response = await Client.SendAsync(request, token);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Returns "" while signed out.
    /// </summary>
    internal static string DiagnosticAccountScope() => Volatile.Read(ref diagnosticSession)?.Scope ?? "";
    private static void SetDiagnosticSession(string username, string token)
    {
        // Lowercase hex of SHA-256 over the trimmed, upper-cased username, 64 characters long. "
        // alice" and "ALICE" give the same scope.
        var scope = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(username.Trim().ToUpperInvariant()))).ToLowerInvariant();
        Volatile.Write(ref diagnosticSession, new DiagnosticSessionState(scope, token));
    }

    private static void ClearDiagnosticSession() => Volatile.Write(ref diagnosticSession, null);

    internal static Task<IReadOnlyList<string>> SendDiagnosticEventsAsync(string expectedScope, IReadOnlyList<V5DiagnosticEvent> events, CancellationToken token)
    {
        // Takes one snapshot. The check below compares by reference, so even signing in again as
        // the same user creates a new record and counts as a change.
        var identity = Volatile.Read(ref diagnosticSession);
        return SendDiagnosticEventsCoreAsync(DiagnosticClient, expectedScope, identity?.Token ?? "", events,
            () => identity is not null && identity.Scope == expectedScope && ReferenceEquals(Volatile.Read(ref diagnosticSession), identity), token);
    }

    /// <summary>
    /// Sends 1 to 10 events and returns the acknowledged ids. Every local check and every bad reply
    /// is reported as V5DiagnosticsTransportException with an HTTP-like code: 401 means the account
    /// changed, 422 means invalid input or reply, 413 means the body is too large.
    /// </summary>
    internal static async Task<IReadOnlyList<string>> SendDiagnosticEventsCoreAsync(HttpClient client, string expectedScope, string expectedSession, IReadOnlyList<V5DiagnosticEvent> events, Func<bool> accountUnchanged, CancellationToken token)
    {
        // 固定截止点同时覆盖整个上下文的管线（TCP、TLS、头、正文、JSON 解析）。
        // 既不是空转超时延长，也禁止出现依赖关机时机的非结构化挂起。
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The 12-second limit starts here and covers sending, reading and parsing. It is separate
        // from the client's own timeout.
        deadline.CancelAfter(TimeSpan.FromSeconds(12));
        token = deadline.Token;
        if (string.IsNullOrEmpty(expectedScope) || string.IsNullOrEmpty(expectedSession) || !accountUnchanged()) throw new V5DiagnosticsTransportException(401);
        if (events.Count is < 1 or > 10) throw new V5DiagnosticsTransportException(422);
        // 服务器拒绝整批重复事件标识，因此客户端绝不发送注定被拒的请求。
        var ids = new HashSet<string>(StringComparer.Ordinal);
        // Each EventId must be 32 hex digits with no dashes (the "N" format), and no id may appear
        // twice.
        foreach (var item in events) if (!Guid.TryParseExact(item.EventId, "N", out _) || !ids.Add(item.EventId)) throw new V5DiagnosticsTransportException(422);
        var body = JsonSerializer.SerializeToUtf8Bytes(new { events });
        // The limit applies to the serialized body: 65,536 bytes.
        if (body.Length > 65_536) throw new V5DiagnosticsTransportException(413);
        using var request = new HttpRequestMessage(HttpMethod.Post, Server + "api/diagnostics/events");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", expectedSession);
        request.Content = new ByteArrayContent(body);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        // Only the headers are awaited, so the body can be read below under its own size limit.
        var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        using var connection = response;
        if (!response.IsSuccessStatusCode) throw new V5DiagnosticsTransportException((int)response.StatusCode);
        // A declared length is rejected early. When no length is sent, the loop below still
        // enforces the same 8,192-byte limit.
        if (response.Content.Headers.ContentLength is > 8_192) throw new V5DiagnosticsTransportException(422);
        await using var input = await response.Content.ReadAsStreamAsync(token);
        using var output = new MemoryStream();
        var buffer = new byte[2_048];
        while (true)
        {
            var count = await input.ReadAsync(buffer.AsMemory(), token);
            if (count == 0) break;
            // For example, reads of 4,096, 2,048 and 2,048 bytes reach exactly 8,192 and pass; any
            // further byte is rejected.
            if (output.Length + count > 8_192) throw new V5DiagnosticsTransportException(422);
            output.Write(buffer, 0, count);
        }
        // TryGetInt32 throws InvalidOperationException when "stored" or "duplicates" is not a
        // number (for example a string), so that exception is mapped to 422 as well.
        try
        {
            using var parsed = JsonDocument.Parse(output.ToArray());
            var root = parsed.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("acknowledged", out var acknowledged) || acknowledged.ValueKind != JsonValueKind.Array ||
                !root.TryGetProperty("stored", out var stored) || !stored.TryGetInt32(out var storedCount) || storedCount < 0 ||
                !root.TryGetProperty("duplicates", out var duplicates) || !duplicates.TryGetInt32(out var duplicateCount) || duplicateCount < 0 ||
                !root.TryGetProperty("server_time", out var serverTime) || serverTime.ValueKind != JsonValueKind.String || !DateTimeOffset.TryParse(serverTime.GetString(), out _))
                throw new V5DiagnosticsTransportException(422);
            var result = new List<string>();
            var returned = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in acknowledged.EnumerateArray())
            {
                // Each acknowledged entry must be a string, one of the ids sent, and not repeated.
                if (item.ValueKind != JsonValueKind.String || item.GetString() is not { } eventId || !ids.Contains(eventId) || !returned.Add(eventId)) throw new V5DiagnosticsTransportException(422);
                result.Add(eventId);
            }
            // The counts must match the ids. For example, 3 sent, 2 acknowledged, stored 1 and
            // duplicates 1 passes; stored 2 with duplicates 1 fails.
            if (storedCount + duplicateCount != result.Count || result.Count > events.Count) throw new V5DiagnosticsTransportException(422);
            // 注销、换号或 401/403 与提交竞争时，宁可再次发送，也绝不删除属于另一账号的事件。
            if (!accountUnchanged()) throw new V5DiagnosticsTransportException(401);
            return result;
        }
        catch (JsonException) { throw new V5DiagnosticsTransportException(422); }
        catch (InvalidOperationException) { throw new V5DiagnosticsTransportException(422); }
    }

    /// <summary>
    /// Allows only config, wallet, quotes, jobs, jobs/{id} and jobs/{id}/cancel, where the id has 1
    /// to 100 letters, digits, '_' or '-'.
    /// </summary>
    internal static Task<JsonElement> WatermarkCallAsync(string resource, object? body, CancellationToken token)
    {
        if (!Regex.IsMatch(resource, "^(config|wallet|quotes|jobs|jobs/[A-Za-z0-9_-]{1,100}(/cancel)?)$"))
            throw new ArgumentException("无效的去水印请求。", nameof(resource));
        return CallAsync("api/products/dramacut/watermark/" + resource, body, true, token);
    }

    /// <summary>
    /// On success it returns the body stream, which the caller disposes. On failure it reads the
    /// whole body and uses its string "detail" only when the body is at most 64,000 bytes and
    /// parses as JSON. Otherwise it falls back to the generic message.
    /// </summary>
    private static async Task<Stream> WatermarkResponseStreamAsync(HttpResponseMessage response, CancellationToken token)
    {
        if (!response.IsSuccessStatusCode)
        {
            var message = "去水印服务暂时无法完成请求。";
            var bytes = await response.Content.ReadAsByteArrayAsync(token);
            if (bytes.Length <= 64_000)
                try
                {
                    using var document = JsonDocument.Parse(bytes);
                    if (document.RootElement.TryGetProperty("detail", out var detail) && detail.ValueKind == JsonValueKind.String)
                        message = detail.GetString() ?? message;
                }
                catch (JsonException) { }
            if ((int)response.StatusCode is 401 or 403) throw new UnauthorizedAccessException(message);
            throw new IOException(message);
        }
        return await response.Content.ReadAsStreamAsync(token);
    }

    internal static async Task<JsonElement> WatermarkUploadAsync(string path, long maximum, CancellationToken token)
    {
        if (sessionToken.Length == 0) throw new UnauthorizedAccessException("请先登录账号。");
        var file = new FileInfo(path);
        // The caller supplies the upper size limit, and an empty file is refused.
        if (!file.Exists || file.Length <= 0 || file.Length > maximum) throw new IOException("文件过大或不存在，请先用转码工具压缩为服务支持的 MP4。");
        using var stream = File.OpenRead(path);
        // This digest header is lowercase hex, unlike the uppercase one sent by RelayMediaAsync.
        var digest = Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(stream, token)).ToLowerInvariant();
        stream.Position = 0;
        // A per-call client with a 10-minute timeout, disposed when the method returns.
        using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(10) };
        using var request = new HttpRequestMessage(HttpMethod.Post, Server + "api/products/dramacut/watermark/inputs");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", sessionToken);
        request.Headers.Add("X-Content-Sha256", digest);
        request.Content = new StreamContent(stream);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("video/mp4");
        request.Content.Headers.ContentLength = file.Length;
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        await using var answer = await WatermarkResponseStreamAsync(response, token);
        // The JSON reply is parsed straight from the stream, and the root is cloned before the
        // document is disposed.
        using var document = await JsonDocument.ParseAsync(answer, cancellationToken: token);
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Streams a finished job's result into "path.partial", reports the running byte count through
    /// progress, and replaces path only after the size and the optional digest match.
    /// </summary>
    internal static async Task WatermarkDownloadAsync(string id, string path, Action<long> progress, CancellationToken token)
    {
        if (sessionToken.Length == 0) throw new UnauthorizedAccessException("请先登录账号。");
        if (!Regex.IsMatch(id, "^[A-Za-z0-9_-]{1,100}$")) throw new IOException("处理记录无效。");
        using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(15) };
        using var request = new HttpRequestMessage(HttpMethod.Get, Server + "api/products/dramacut/watermark/jobs/" + id + "/result");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", sessionToken);
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        await using var input = await WatermarkResponseStreamAsync(response, token);
        var expected = response.Content.Headers.ContentLength;
        // A null length does not match either pattern, so a reply with no Content-Length is
        // accepted and bounded only by the 512 MiB limit in the loop.
        if (expected is <= 0 or > 512L * 1024 * 1024) throw new IOException("去水印结果大小未通过检查。");
        var temporary = path + ".partial";
        // The finally block removes the partial file on any failure. After a successful move it no
        // longer exists, so nothing is deleted.
        try
        {
            // GetFullPath gives a bare file name a directory, so GetDirectoryName does not return
            // null or empty.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
            await using (var output = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 128 * 1024, true))
            {
                var buffer = new byte[128 * 1024];
                long total = 0;
                while (true)
                {
                    var count = await input.ReadAsync(buffer, token);
                    if (count == 0) break;
                    total += count;
                    // Stops as soon as the data passes 512 MiB or the declared length, before the
                    // excess is hashed or written.
                    if (total > 512L * 1024 * 1024 || (expected is long size && total > size)) throw new IOException("结果传输大小超出预期。");
                    hash.AppendData(buffer, 0, count);
                    await output.WriteAsync(buffer.AsMemory(0, count), token);
                    progress(total);
                }
                // Checked after the loop: an empty body is always refused, and a short body is
                // refused when a length was declared.
                if (total == 0 || (expected is long end && total != end)) throw new IOException("结果下载不完整，稍后可继续下载同一任务。");
            }
            var actualDigest = Convert.ToHexString(hash.GetHashAndReset());
            // The digest is checked only when the server sends one of these headers. The
            // comparison ignores case, so an uppercase or lowercase hex header both match.
            if ((response.Headers.TryGetValues("X-Content-Sha256", out var values) || response.Headers.TryGetValues("Content-Sha256", out values)) &&
                !string.Equals(values.SingleOrDefault(), actualDigest, StringComparison.OrdinalIgnoreCase)) throw new IOException("结果文件完整性检查失败，请重新下载同一任务。");
            // Checked right before the move, so a cancellation that arrives after the last read
            // still leaves the destination untouched.
            token.ThrowIfCancellationRequested();
            // Overwrites any existing file at path.
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}

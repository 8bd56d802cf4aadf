/*
 * Sends keyframe image-generation requests as JSON POSTs and saves the resulting images to disk,
 * capping the size of both. PrepareAsync must run first. It takes the key from the constructor or
 * from account setup and stores it in the mutable key field, which SubmitAsync requires.
 * SubmitAsync returns the status, the body and a request id, with the key masked in both strings.
 * Injected clients take the place of the static ones, which do not follow redirects.
 */
namespace VideoWorkbench;

internal sealed record V4KeyframeImageReply(int StatusCode, string Raw, string HeaderRequestId);

internal sealed class TornerexAutoMixKeyframeImageService : IV4AutoMixKeyframeImageService
{
    /// <summary>
    /// Redirects are disabled, so a 3xx response comes back to the caller instead of being
    /// followed.
    /// </summary>
    private static readonly HttpClient Shared = new(new HttpClientHandler { AllowAutoRedirect = false })
    { Timeout = TimeSpan.FromMinutes(8) };
    private static readonly HttpClient Downloads = new(new HttpClientHandler { AllowAutoRedirect = false })
    { Timeout = TimeSpan.FromMinutes(5) };

    private readonly HttpClient? _client, _download;
    private readonly string? _key;
    /// <summary>
    /// Only PrepareAsync sets this, and SubmitAsync throws while it is null or empty.
    /// </summary>
    private string? key;

    public TornerexAutoMixKeyframeImageService(HttpClient? supplied = null,
        HttpClient? suppliedDownloads = null, string? suppliedKey = null)
    {
        _client = supplied;
        _download = suppliedDownloads;
        _key = suppliedKey;
    }

    public Task PrepareAsync(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (_key is null)
        {
            AiAccountSetup.Ensure(AiService.Tornerex, token);
            key = AiAccountSetup.Key(AiService.Tornerex);
        }
        else
        {
            key = _key;
        }
        // Blank keys and keys longer than 1200 characters are rejected before any request is
        // built.
        if (string.IsNullOrWhiteSpace(key) || key.Length > 1200)
        {
            throw new IOException("请先配置典名 API Key，尚未提交关键帧编辑。");
        }
        return Task.CompletedTask;
    }

    public async Task<V4KeyframeImageReply> SubmitAsync(System.Text.Json.JsonElement payload,
        CancellationToken token)
    {
        if (key is not { Length: > 0 })
        {
            throw new InvalidOperationException("关键帧图像服务尚未准备。");
        }
        using var request = new HttpRequestMessage(HttpMethod.Post,
            new Uri(TornerexClient.DefaultBase, "image/generation"));
        request.Headers.Authorization = new("Bearer", key);
        request.Content = new StringContent(payload.GetRawText(),
            System.Text.Encoding.UTF8, "application/json");
        // Because only the headers are awaited here, ReadAsync can enforce its cap while the body
        // is still streaming.
        using var response = await (_client ?? Shared).SendAsync(request,
            HttpCompletionOption.ResponseHeadersRead, token);
        var body = await ReadAsync(response.Content, 2000000, token);
        // Headers are tried in this order, and several values of one header are joined with
        // commas. If none has a value, the id is an empty string.
        var id = new[] { "X-Request-Id", "Request-Id", "X-Tt-Logid" }
            .Select(name => response.Headers.TryGetValues(name, out var values)
                ? string.Join(',', values) : "")
            .FirstOrDefault(value => value.Length > 0) ?? "";
        // An exact ordinal match replaces every occurrence of the key, so neither returned string
        // contains it verbatim.
        return new((int)response.StatusCode, body.Replace(key, "[API_KEY_REDACTED]", StringComparison.Ordinal),
            id.Replace(key, "[API_KEY_REDACTED]", StringComparison.Ordinal));
    }

    public async Task DownloadAsync(string url, string path, CancellationToken token)
    {
        VolcAutoMixKeyframeImage.ValidateUrl(url);
        using var response = await (_download ?? Downloads).GetAsync(url,
            HttpCompletionOption.ResponseHeadersRead, token);
        // A non-success status throws before the file is created.
        response.EnsureSuccessStatusCode();
        // A declared length over the cap fails early; bodies without a declared length are caught
        // by the running total below.
        if (response.Content.Headers.ContentLength is { } length && length > 30000000)
        {
            throw new IOException("关键帧图片超过 30 MB，未登记完成。");
        }
        await using var input = await response.Content.ReadAsStreamAsync(token);
        // CreateNew throws if the path already exists, so an existing file is never overwritten.
        await using var output = new FileStream(path, FileMode.CreateNew,
            FileAccess.Write, FileShare.None, 81920, FileOptions.Asynchronous);
        var buffer = new byte[81920];
        long total = 0;
        int read;
        while ((read = await input.ReadAsync(buffer, token)) > 0)
        {
            total += read;
            // At 30,000,001 bytes this throws before the chunk that crosses the limit is written.
            if (total > 30000000)
            {
                throw new IOException("关键帧图片超过 30 MB，已保存请求且不会重新生成。");
            }
            await output.WriteAsync(buffer.AsMemory(0, read), token);
        }
    }

    private static async Task<string> ReadAsync(HttpContent content, int maximum,
        CancellationToken token)
    {
        if (content.Headers.ContentLength is { } length && length > maximum)
        {
            throw new IOException("图片接口答复超过容量，受理情况未知，不会自动重新提交。");
        }
        await using var stream = await content.ReadAsStreamAsync(token);
        using var memory = new MemoryStream();
        var buffer = new byte[81920];
        while ((await stream.ReadAsync(buffer, token)) is int read and > 0)
        {
            // This check runs before writing. A 2,000,000-byte body passes, and one more byte
            // throws.
            if (memory.Length + read > maximum)
            {
                throw new IOException("图片接口答复超过容量，受理情况未知，不会自动重新提交。");
            }
            memory.Write(buffer, 0, read);
        }
        // The buffer is decoded as UTF-8 whatever charset the response declares.
        return System.Text.Encoding.UTF8.GetString(memory.ToArray());
    }
}

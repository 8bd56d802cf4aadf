using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace VideoWorkbench;

/// <summary>
/// Client of the 典名 model aggregator (OpenAI-compatible chat, speech, image and video
/// generation). Every paid request is reserved in Spending before it is sent and marked once the
/// service has answered.
/// </summary>
internal sealed class TornerexClient
{
    /// <summary>
    /// VIDEOWORKBENCH_TORNEREX_BASE replaces the service address, e.g. with a service on this
    /// machine; a missing trailing slash is added so relative paths stay below it.
    /// </summary>
    internal static Uri DefaultBase => new(Environment.GetEnvironmentVariable("VIDEOWORKBENCH_TORNEREX_BASE") is { Length: > 0 } value
        ? value.TrimEnd('/') + "/" : "https://api.aa.com.cn/api/v1/");
    /// <summary>
    /// Redirects are not followed, so the bearer header is never resent to another host.
    /// </summary>
    private static readonly HttpClient Shared = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(8) };
    private readonly HttpClient http;
    private readonly Uri baseAddress;
    private readonly string key;

    internal TornerexClient(string key, HttpClient? http = null, Uri? baseAddress = null)
    {
        if (string.IsNullOrWhiteSpace(key) || key.Length > 1200) throw new IOException("请先在设置中保存典名 API Key。");
        this.key = key.Trim();
        this.http = http ?? Shared;
        this.baseAddress = baseAddress ?? DefaultBase;
    }

    /// <summary>
    /// POSTs a JSON payload. The quote defaults to Spending.TornerexQuote; a path without a quote
    /// reserves nothing. With httpErrors a refused request surfaces as the HttpRequestException
    /// itself (TornerexModelUnavailableException for an unknown model); otherwise it is wrapped in
    /// an IOException. Both messages carry the service's redacted answer, never the key.
    /// </summary>
    public async Task<JsonElement> RequestAsync(string path, object payload, CancellationToken token, bool httpErrors = false, SpendingQuote? quote = null)
    {
        quote ??= Spending.TornerexQuote(path, payload);
        var spending = quote is null ? null : await Spending.ReserveAsync(quote, token);
        var root = await SendAsync(HttpMethod.Post, path, payload, httpErrors, token);
        await Spending.MarkAsync(spending, "已提交");
        return root;
    }

    /// <summary>
    /// Sends the prompt and the images (as data URLs) in one chat completion and reads the JSON
    /// answer into T, case-insensitively; a Markdown fence around the answer is removed.
    /// </summary>
    public async Task<T> AnalyzeAsync<T>(string model, string prompt, IReadOnlyList<string> images, CancellationToken token, bool httpErrors = false)
    {
        if (string.IsNullOrWhiteSpace(model) || string.IsNullOrWhiteSpace(prompt) || images.Count > 96)
            throw new IOException("分析请求的模型、文字或图片数量无效，尚未提交。");
        var content = new List<object> { new { type = "text", text = prompt } };
        foreach (var image in images)
        {
            var file = new FileInfo(image);
            if (!file.Exists || file.Length is <= 0 or > 10_000_000) throw new IOException("分析图片缺失或超过10MB，尚未提交。");
            var mime = file.Extension.ToLowerInvariant() switch { ".png" => "image/png", ".webp" => "image/webp", _ => "image/jpeg" };
            content.Add(new { type = "image_url", image_url = new { url = $"data:{mime};base64,{Convert.ToBase64String(await File.ReadAllBytesAsync(image, token))}" } });
        }
        var payload = new Dictionary<string, object?>
        {
            ["model"] = model, ["messages"] = new[] { new { role = "user", content } }, ["stream"] = false, ["n"] = 1,
            ["enable_thinking"] = false, ["response_format"] = new { type = "json_object" }
        };
        var root = await RequestAsync("chat/completions", payload, token, httpErrors);
        var answer = root.TryGetProperty("choices", out var choices) && choices.ValueKind == JsonValueKind.Array && choices.GetArrayLength() > 0
            && choices[0].TryGetProperty("message", out var message) && message.TryGetProperty("content", out var text) && text.ValueKind == JsonValueKind.String
            ? text.GetString()! : throw new IOException("典名没有返回分析文字，请核对服务记录后再决定是否重试。");
        answer = Regex.Replace(answer.Trim(), @"^```(?:json)?\s*|\s*```$", "", RegexOptions.IgnoreCase);
        try { return JsonSerializer.Deserialize<T>(answer, JsonStore.Options) ?? throw new JsonException(); }
        catch (JsonException error) { throw new IOException("典名分析结果不是约定的格式，请核对服务记录后再决定是否重试。", error); }
    }

    /// <summary>
    /// Speech for a non-official voice: the MiniMax-style payload goes through 典名 and the reply
    /// is checked and written as WAV the same way as from MiniMax itself.
    /// </summary>
    public async Task SpeakDubbingAsync(DubbingOptions options, string text, string output, CancellationToken token)
    {
        options.Validate();
        var root = await RequestAsync("audio/speech", MiniMaxAudioClient.DubbingPayload(options, text), token, false, Spending.Speech(options, text));
        await MiniMaxAudioClient.WriteSpeechAsync(root, output, token);
    }

    /// <summary>
    /// Submits text-to-video and returns the task id. Seedance takes content parts; Kling takes a
    /// prompt and only 5 or 10 seconds, so shorter requests are rounded up.
    /// </summary>
    public async Task<string> SubmitVideoAsync(string model, string prompt, string ratio, int seconds, CancellationToken token)
    {
        var entry = TornerexCatalog.Resolve(model);
        if (entry?.Purpose != "video" || string.IsNullOrWhiteSpace(prompt) || prompt.Length > 2000 || seconds is < 1 or > 15)
            throw new IOException("画面生成的模型、说明或时长无效，尚未提交。");
        object payload = entry.Adapter == "kling"
            ? new { model, prompt, aspect_ratio = ratio, duration = seconds <= 5 ? 5 : 10 }
            : new { model, content = new[] { new { type = "text", text = prompt } }, ratio, duration = seconds, watermark = false };
        var root = await RequestAsync("video/generation", payload, token);
        var id = root.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object && data.TryGetProperty("task_id", out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        if (string.IsNullOrWhiteSpace(id) || id.Length > 300 || id.Any(char.IsControl)) throw new IOException("服务未返回有效任务编号，请先核对典名任务，软件不会自动再次提交。");
        return id;
    }

    /// <summary>
    /// Polls the task every 8 seconds for up to 45 minutes, then downloads the video through a
    /// partial file that is probed before it replaces the output.
    /// </summary>
    public async Task DownloadVideoAsync(string taskId, string output, Action<string>? progress, CancellationToken token)
    {
        var deadline = DateTimeOffset.UtcNow.AddMinutes(45);
        while (DateTimeOffset.UtcNow < deadline)
        {
            var root = await SendAsync(HttpMethod.Get, "video/generation/" + Uri.EscapeDataString(taskId), null, false, token);
            var data = root.TryGetProperty("data", out var value) && value.ValueKind == JsonValueKind.Object ? value : root;
            var status = (data.TryGetProperty("status", out var state) && state.ValueKind == JsonValueKind.String ? state.GetString() ?? "" : "").ToLowerInvariant();
            if (status is "failed" or "failure" or "error" or "cancelled" or "canceled" or "expired")
                throw new IOException("典名任务未完成，已保留任务编号，请到典名核对原任务。状态：" + status);
            if (status is "succeeded" or "success" or "completed")
            {
                await DownloadFileAsync(Address(data), output, 250_000_000, true, token);
                return;
            }
            progress?.Invoke("典名正在生成画面 · 暂停后可继续查询同一任务");
            await Task.Delay(TimeSpan.FromSeconds(8), token);
        }
        throw new IOException("典名任务尚未完成，请稍后继续查询原任务编号。");
    }

    /// <summary>Downloads a generated asset (at most 30 MB) to path through a partial file.</summary>
    public Task DownloadAsync(string url, string path, CancellationToken token) => DownloadFileAsync(url, path, 30_000_000, false, token);

    /// <summary>
    /// Lists the account's models; Scanned counts every model returned, Models keeps those the
    /// catalogue supports.
    /// </summary>
    public async Task<(List<TornerexModel> Models, int Scanned)> GetModelsAsync(CancellationToken token)
    {
        var root = await SendAsync(HttpMethod.Get, "models", null, false, token);
        if (!root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array) throw new IOException("典名没有返回模型目录，已保留原目录。");
        var ids = data.EnumerateArray().Select(item => item.ValueKind == JsonValueKind.Object && item.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String ? id.GetString() : null).OfType<string>();
        return (TornerexCatalog.Filter(ids), data.GetArrayLength());
    }

    /// <summary>
    /// Reads a reply body as text and stops as soon as it exceeds maxChars characters, so an
    /// oversized answer never fills memory.
    /// </summary>
    internal static async Task<string> ReadBoundedAsync(HttpContent content, int maxChars, CancellationToken token)
    {
        const string tooLarge = "服务答复超过大小限制，已停止读取。请核对服务记录，软件不会自动重复提交。";
        // A UTF-8 character takes at most four bytes, so a longer declared body cannot fit.
        if (content.Headers.ContentLength > 4L * maxChars) throw new IOException(tooLarge);
        await using var stream = await content.ReadAsStreamAsync(token);
        using var reader = new StreamReader(stream, Encoding.UTF8, true);
        var text = new StringBuilder();
        var buffer = new char[81920];
        int read;
        while ((read = await reader.ReadAsync(buffer.AsMemory(), token)) > 0)
        {
            if (text.Length + read > maxChars) throw new IOException(tooLarge);
            text.Append(buffer, 0, read);
        }
        return text.ToString();
    }

    private async Task<JsonElement> SendAsync(HttpMethod method, string path, object? payload, bool httpErrors, CancellationToken token)
    {
        using var request = new HttpRequestMessage(method, new Uri(baseAddress, path));
        request.Headers.Authorization = new("Bearer", key);
        if (payload is not null) request.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        var text = (await ReadBoundedAsync(response.Content, 32_000_000, token)).Replace(key, "[已隐藏]", StringComparison.Ordinal);
        if (!response.IsSuccessStatusCode) throw Failure(response.StatusCode, text, httpErrors);
        try
        {
            using var document = JsonDocument.Parse(text);
            var root = document.RootElement;
            // A 2xx reply can still carry an error object; it is treated like a refused request.
            if (root.ValueKind != JsonValueKind.Object || (root.TryGetProperty("error", out var error) && error.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined)))
                throw Failure(response.StatusCode, text, httpErrors);
            return root.Clone();
        }
        catch (JsonException error) { throw new IOException("典名答复无法读取，请核对服务记录，软件不会自动重复提交。", error); }
    }

    /// <summary>
    /// The message keeps the first 600 characters of the answer, with the key and anything shaped
    /// like an sk- token masked, so callers can still recognise codes such as model_not_found.
    /// </summary>
    private static Exception Failure(HttpStatusCode status, string text, bool httpErrors)
    {
        var detail = Regex.Replace(text, "sk-[A-Za-z0-9_-]+", "[已隐藏]");
        var message = $"典名服务返回 {(int)status}：{detail[..Math.Min(600, detail.Length)]}";
        HttpRequestException error = text.Contains("model_not_found", StringComparison.OrdinalIgnoreCase) || text.Contains("Model not exist", StringComparison.OrdinalIgnoreCase)
            ? new TornerexModelUnavailableException(message, status) : new HttpRequestException(message, null, status);
        return httpErrors ? error : new IOException(message, error);
    }

    private static string Address(JsonElement data)
    {
        if (data.TryGetProperty("urls", out var urls) && urls.ValueKind == JsonValueKind.Array)
            return urls.EnumerateArray().Where(url => url.ValueKind == JsonValueKind.String).Select(url => url.GetString()).FirstOrDefault(url => !string.IsNullOrWhiteSpace(url)) ?? "";
        foreach (var name in new[] { "url", "video_url" })
            if (data.TryGetProperty(name, out var url) && url.ValueKind == JsonValueKind.String) return url.GetString() ?? "";
        return "";
    }

    /// <summary>
    /// Only https addresses on a named, non-loopback host, or on the service's own host, are
    /// fetched; the key is not sent with downloads.
    /// </summary>
    private async Task DownloadFileAsync(string url, string path, long limit, bool probe, CancellationToken token)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || !(uri.Scheme == "https" && !uri.IsLoopback && !IPAddress.TryParse(uri.Host, out _)
            || Uri.Compare(uri, baseAddress, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0))
            throw new IOException("典名结果地址未通过检查，已保留任务编号。");
        using var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token);
        if (!response.IsSuccessStatusCode) throw new IOException($"典名结果下载未完成（状态码 {(int)response.StatusCode}），可稍后继续下载同一结果。");
        if (response.Content.Headers.ContentLength > limit) throw new IOException("典名结果超过大小限制，文件保留在服务端。");
        var temporary = path + ".partial";
        try
        {
            await using (var input = await response.Content.ReadAsStreamAsync(token))
            await using (var destination = File.Create(temporary))
            {
                var buffer = new byte[81920]; long total = 0; int read;
                while ((read = await input.ReadAsync(buffer, token)) > 0)
                {
                    total += read;
                    if (total > limit) throw new IOException("典名结果超过大小限制，文件保留在服务端。");
                    await destination.WriteAsync(buffer.AsMemory(0, read), token);
                }
            }
            if (probe) await new Transcoder().ProbeAsync(temporary, token);
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}

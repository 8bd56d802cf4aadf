using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace VideoWorkbench;

/// <summary>The capability names a tool package is asked for.</summary>
internal static class AudioProviderProfile
{
    internal const string Audio = "audio";
}

/// <summary>
/// Where a paid tool call goes: the endpoint, the tool package that serves it ("" for the user's
/// own account) with its key, and the tool services it offers.
/// </summary>
internal sealed record McpRoute(string Endpoint, string ToolPackageId, string Key, IReadOnlyList<string> Tools);

/// <summary>A tool call the server answered with an error; TraceId is set when the call may have been accepted.</summary>
internal sealed class McpToolException(string message, string traceId) : IOException(message)
{
    internal string TraceId { get; } = traceId;
}

/// <summary>
/// The tool routes for paid audio work. The shared route is the MiniMax account saved on this
/// computer; a tool package is asked over MCP (JSON-RPC 2.0 over HTTP, method tools/list) which
/// tools it serves for a capability.
/// </summary>
internal static class McpToolset
{
    /// <summary>The route of the saved MiniMax account; it offers minimax-audio only when a key is stored. Never asks for a key.</summary>
    internal static McpRoute Shared()
    {
        var key = AiAccountSetup.Read(AiService.MiniMax);
        return new(MiniMaxAudioClient.BaseUrl, "", key, key.Length > 0 ? ["minimax-audio"] : []);
    }

    /// <summary>
    /// Asks the shared route's tool package which tools serve the capability. With required set, a
    /// package that offers none is an error; otherwise the route comes back with no tools.
    /// </summary>
    internal static async Task<McpRoute> ForCapabilityAsync(string capability, bool required, CancellationToken token)
    {
        var shared = Shared();
        if (shared.ToolPackageId.Length == 0) return shared;
        using var client = new McpHttpClient(shared);
        var result = await client.CallAsync("tools/list", new { capability, package = shared.ToolPackageId }, token);
        var tools = result.TryGetProperty("tools", out var list) && list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray().Select(tool => tool.TryGetProperty("name", out var name) ? name.GetString() ?? "" : "").Where(name => name.Length > 0).Distinct(StringComparer.Ordinal).ToArray()
            : [];
        if (required && tools.Length == 0) throw new IOException("当前服务包没有提供所需的音频服务，尚未提交任何请求。");
        return shared with { Tools = tools };
    }

    internal static void RequireService(IReadOnlyList<string> tools, string service)
    {
        if (!tools.Contains(service, StringComparer.Ordinal))
            throw new IOException(service == "minimax-audio" ? "请先在设置中保存 MiniMax 官方按量付费 API Key，再识别对白；尚未提交。" : "所需的云端服务尚未开通，尚未提交任何请求。");
    }
}

/// <summary>
/// The HTTP transport of one route: no redirects, so the key is never sent to another host, and
/// the tool package named on every request. CallAsync makes a JSON-RPC 2.0 call to the endpoint.
/// </summary>
internal sealed class McpHttpClient : HttpClient
{
    private readonly McpRoute route;

    internal McpHttpClient(McpRoute route) : base(new HttpClientHandler { AllowAutoRedirect = false })
    {
        this.route = route;
        Timeout = TimeSpan.FromMinutes(8);
        if (route.ToolPackageId.Length > 0) DefaultRequestHeaders.Add("Mcp-Tool-Package", route.ToolPackageId);
    }

    internal async Task<JsonElement> CallAsync(string method, object parameters, CancellationToken token)
    {
        var id = Guid.NewGuid().ToString("N");
        using var request = new HttpRequestMessage(HttpMethod.Post, route.Endpoint)
        {
            Content = new StringContent(JsonSerializer.Serialize(new { jsonrpc = "2.0", id, method, @params = parameters }), Encoding.UTF8, "application/json")
        };
        if (route.Key.Length > 0) request.Headers.Authorization = new("Bearer", route.Key);
        using var response = await SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        var text = await TornerexClient.ReadBoundedAsync(response.Content, 4_000_000, token);
        if (!response.IsSuccessStatusCode) throw new HttpRequestException($"工具服务返回 {(int)response.StatusCode}。");
        using var document = JsonDocument.Parse(text);
        var root = document.RootElement;
        if (root.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.Object)
        {
            var message = error.TryGetProperty("message", out var value) ? value.GetString() ?? "" : "";
            var trace = error.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object && data.TryGetProperty("trace_id", out var traceId) ? traceId.GetString() ?? "" : "";
            throw new McpToolException("工具服务未完成：" + message[..Math.Min(300, message.Length)], trace);
        }
        if (!root.TryGetProperty("id", out var answered) || answered.GetString() != id || !root.TryGetProperty("result", out var result))
            throw new IOException("工具服务答复不完整，尚未采用。");
        return result.Clone();
    }
}

using System.Net.Http;
using System.Text.Json;

namespace VideoWorkbench;

static partial class V4AutoMixRecipes
{
    /// <summary>
    /// A recipe is a few short texts and limits; a larger reply is not a recipe.
    /// </summary>
    private const int MaximumRecipeBytes = 262_144;

    /// <summary>
    /// Fetches the production recipe, newest address first. An address that cannot be reached or
    /// does not serve a recipe (non-2xx) gives way to the older one. A recipe that arrives but
    /// fails validation stops the task: it is never replaced by an older or cached one. Each
    /// accepted recipe is stored as the verified cache; only when no address can be reached is
    /// that cache used, marked FromCache so the report says so.
    /// </summary>
    internal static async Task<V4AutoMixRecipeSnapshot> FetchAsync(Action<string> progress, CancellationToken token)
    {
        await Gate.WaitAsync(token);
        try
        {
            progress("获取最新制作方案");
            foreach (var url in new[] { Endpoint, PreviousEndpoint, LegacyEndpoint })
            {
                string? text = await DownloadAsync(url, token);
                if (text is null) continue;
                V4AutoMixRecipe recipe;
                try { recipe = JsonSerializer.Deserialize<V4AutoMixRecipe>(text, JsonStore.Options) ?? throw new IOException("制作方案为空。"); }
                catch (JsonException error) { throw new IOException("制作方案格式无效，尚未提交 AI 或开始处理。", error); }
                var snapshot = new V4AutoMixRecipeSnapshot { Url = url, FetchedAt = DateTimeOffset.UtcNow, Hash = Hash(recipe), Recipe = recipe };
                Validate(snapshot);
                Directory.CreateDirectory(Path.GetDirectoryName(CacheFile)!);
                await JsonStore.SaveAsync(CacheFile, snapshot, token);
                return snapshot;
            }
            return await LoadCacheAsync(progress, token);
        }
        finally { Gate.Release(); }
    }

    /// <summary>
    /// Returns the body of a 2xx reply, or null when the address cannot be reached, times out or
    /// answers with another status. Cancellation by the caller is passed on.
    /// </summary>
    private static async Task<string?> DownloadAsync(string url, CancellationToken token)
    {
        try
        {
            using var response = await Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token);
            if (!response.IsSuccessStatusCode) return null;
            if (response.Content.Headers.ContentLength > MaximumRecipeBytes) throw new IOException("制作方案超过安全大小，尚未提交 AI 或开始处理。");
            await using var input = await response.Content.ReadAsStreamAsync(token);
            using var memory = new MemoryStream();
            var buffer = new byte[16_384];
            int read;
            while ((read = await input.ReadAsync(buffer, token)) > 0)
            {
                if (memory.Length + read > MaximumRecipeBytes) throw new IOException("制作方案超过安全大小，尚未提交 AI 或开始处理。");
                memory.Write(buffer, 0, read);
            }
            return System.Text.Encoding.UTF8.GetString(memory.ToArray());
        }
        catch (HttpRequestException) { return null; }
        catch (OperationCanceledException) when (!token.IsCancellationRequested) { return null; }
    }

    private static async Task<V4AutoMixRecipeSnapshot> LoadCacheAsync(Action<string> progress, CancellationToken token)
    {
        const string unavailable = "暂时无法连接制作方案服务，本机也没有已验证的方案，请检查网络后重试；尚未提交 AI 或开始处理。";
        if (!File.Exists(CacheFile) || new FileInfo(CacheFile).Length > MaximumRecipeBytes * 2L) throw new IOException(unavailable);
        V4AutoMixRecipeSnapshot snapshot;
        try { snapshot = JsonSerializer.Deserialize<V4AutoMixRecipeSnapshot>(await File.ReadAllTextAsync(CacheFile, token), JsonStore.Options) ?? throw new IOException(unavailable); }
        catch (JsonException error) { throw new IOException(unavailable, error); }
        // The cache was validated when it was stored; it is checked again, hash included, so an
        // edited cache file is refused.
        Validate(snapshot);
        snapshot.FromCache = true;
        progress("暂时无法连接制作方案服务，使用本机已验证的方案（获取于 " + snapshot.FetchedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture) + "）");
        return snapshot;
    }
}

/*
 * Tests TornerexClient against TestService. AnalyzeAsync sends each image as a JPEG data URL and
 * reads a JSON answer in a markdown fence into a typed result. A refused request turns into an
 * IOException that leaves the key out. A model_not_found reply becomes
 * TornerexModelUnavailableException. GetModelsAsync filters the model list but counts every entry,
 * and ReadBoundedAsync refuses a body over its limit.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Xunit;

namespace VideoWorkbench.Tests;

public sealed class TornerexClientTests
{
    private const string Key = "sk-standin-0123456789abcdef";

    [Fact]
    public async Task AnalyzeSendsTheImagesAndReadsTheAnswerCaseInsensitively()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var images = new[] { Path.Combine(folder, "a.jpg"), Path.Combine(folder, "b.jpg") };
        // The first three bytes encode in base64 to the "/9j/" prefix that the handler checks, so
        // each file counts as one JPEG image part.
        foreach (var image in images) await File.WriteAllBytesAsync(image, [0xFF, 0xD8, 0xFF, 1, 2, 3]);
        // The stand-in counts the data-URL image parts it received and answers with them in a fence.
        await using var service = new TestService((request, body) =>
        {
            // Any other path or bearer value gets a 401. A count of 2 therefore also shows that
            // the URL and the Authorization header were right.
            if (request.Url!.AbsolutePath != "/api/v1/chat/completions" || request.Headers["Authorization"] != "Bearer " + Key) return (401, "{}");
            using var json = JsonDocument.Parse(body);
            var parts = json.RootElement.GetProperty("messages")[0].GetProperty("content").EnumerateArray();
            var count = parts.Count(p => p.GetProperty("type").GetString() == "image_url"
                && p.GetProperty("image_url").GetProperty("url").GetString()!.StartsWith("data:image/jpeg;base64,/9j/", StringComparison.Ordinal));
            // The upper-case "IMAGES" inside a json fence means the client must strip the fence
            // and match names case-insensitively before Counted.Images can be 2.
            var answer = "```json\n{\"IMAGES\":" + count + ",\"model\":\"" + json.RootElement.GetProperty("model").GetString() + "\"}\n```";
            return (200, JsonSerializer.Serialize(new { choices = new[] { new { message = new { content = answer } } } }));
        });

        var result = await new TornerexClient(Key, new HttpClient(), service.Base)
            .AnalyzeAsync<Counted>("qwen3.5-plus", "数一数图片", images, CancellationToken.None);

        Assert.Equal(2, result.Images);
        Assert.Equal("qwen3.5-plus", result.Model);
    }

    [Fact]
    public async Task ARefusedRequestBecomesAnIOExceptionWithoutTheKey()
    {
        // The error body repeats the Authorization header, so the key reaches the client inside
        // the response.
        await using var service = new TestService((request, _) => (401, "{\"error\":{\"message\":\"invalid token " + request.Headers["Authorization"] + "\"}}"));

        var error = await Assert.ThrowsAsync<IOException>(() => new TornerexClient(Key, new HttpClient(), service.Base)
            .RequestAsync("chat/completions", new { model = "qwen-plus", messages = new[] { new { role = "user", content = "你好" } } }, CancellationToken.None));

        // Even though the body holds the key, the IOException message must not contain it.
        Assert.DoesNotContain(Key, error.Message);
        // The 401 status is still available through the inner HttpRequestException.
        Assert.Equal(HttpStatusCode.Unauthorized, Assert.IsAssignableFrom<HttpRequestException>(error.InnerException).StatusCode);
    }

    [Fact]
    public async Task AnUnknownModelSurfacesAsModelUnavailableWhenHttpErrorsAreAsked()
    {
        await using var service = new TestService((_, _) => (404, "{\"error\":{\"code\":\"model_not_found\"}}"));

        // The trailing true asks for HTTP errors. With it, the 404 body carrying model_not_found
        // surfaces as the model-unavailable exception.
        var error = await Assert.ThrowsAsync<TornerexModelUnavailableException>(() => new TornerexClient(Key, new HttpClient(), service.Base)
            .AnalyzeAsync<Counted>("qwen3.6-plus", "解读剧情", [], CancellationToken.None, true));

        Assert.Contains("model_not_found", error.Message);
    }

    [Fact]
    public async Task ModelsAreFilteredThroughTheCatalogueAndAllAreCounted()
    {
        await using var service = new TestService((request, _) => request.HttpMethod == "GET" && request.Url!.AbsolutePath == "/api/v1/models"
            ? (200, "{\"data\":[{\"id\":\"qwen-plus\"},{\"id\":\"other-model\"},{\"id\":\"haiwai/doubao-seedance-2-0-260128\"}]}") : (404, "{}"));

        var result = await new TornerexClient(Key, new HttpClient(), service.Base).GetModelsAsync(CancellationToken.None);

        // Scanned counts all three entries in data, while "other-model" is dropped from Models.
        Assert.Equal(3, result.Scanned);
        Assert.Equal(["haiwai/doubao-seedance-2-0-260128", "qwen-plus"], result.Models.Select(m => m.Id).Order(StringComparer.Ordinal));
    }

    [Fact]
    public async Task ReadBoundedRefusesABodyOverTheLimit()
    {
        // A body exactly at the limit is returned whole, and one more character makes the read
        // throw IOException.
        Assert.Equal("五个汉字啊", await TornerexClient.ReadBoundedAsync(new StringContent("五个汉字啊"), 5, CancellationToken.None));
        await Assert.ThrowsAsync<IOException>(() => TornerexClient.ReadBoundedAsync(new StringContent("六个汉字啊啊"), 5, CancellationToken.None));
    }

    /// <summary>
    /// Counted is the target type for AnalyzeAsync. Its Images and Model properties are filled from
    /// the answer's "IMAGES" and "model".
    /// </summary>
    internal sealed class Counted { public int Images { get; set; } public string Model { get; set; } = ""; }
}

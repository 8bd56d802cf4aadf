// Stands in for the update feed (UpdateService.Feed, latest.json) and the installer it names, and for the download
// host's component and model files (components/<sha256>/<file>, models/<sha256>/<file>). The feed is signed with a
// key this stand-in makes itself, so the program's own public key refuses it.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace VideoWorkbench.Stubs;

public static class UpdateFeed
{
    private static readonly ConcurrentDictionary<string, byte[]> Offered = new();

    /// <summary>
    /// Serves <paramref name="content"/> under its own SHA-256, the way the download host names component and
    /// model files, and returns that hash in lowercase hex.
    /// </summary>
    public static string Offer(byte[] content)
    {
        var sha256 = Convert.ToHexString(SHA256.HashData(content)).ToLowerInvariant();
        Offered[sha256] = content;
        return sha256;
    }

    /// <summary>
    /// Serves a release one minor version above <paramref name="current"/>: the envelope {payload, signature} whose
    /// payload is the release as text, signed RSA-PSS SHA-256 over its UTF-8 bytes, and the installer it describes.
    /// </summary>
    public static async Task<StandIn> StartAsync(Version current)
    {
        var version = new Version(current.Major, current.Minor + 1, 0).ToString();
        var installer = RandomNumberGenerator.GetBytes(4096);
        var name = $"VideoWorkbench-V2-Setup-{version}.exe";
        var key = RSA.Create(3072);
        StandIn? server = null;
        server = await StandIn.StartAsync(app =>
        {
            app.MapGet("/latest.json", () =>
            {
                var payload = JsonSerializer.Serialize(new
                {
                    product = "VideoWorkbenchV2", version, url = new Uri(server!.Address, name).ToString(), bytes = installer.LongLength,
                    sha256 = Convert.ToHexString(SHA256.HashData(installer)), notes = $"版本 {version}", publishedAt = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd")
                });
                var signature = key.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
                return Results.Json(new { payload, signature = Convert.ToBase64String(signature) });
            });
            app.MapGet("/" + name, () => Results.Bytes(installer, "application/octet-stream"));
            IResult File(string sha256) => Offered.TryGetValue(sha256, out var content)
                ? Results.Bytes(content, "application/octet-stream", enableRangeProcessing: true) : Results.NotFound();
            app.MapGet("/components/{sha256}/{file}", (string sha256) => File(sha256));
            app.MapGet("/models/{sha256}/{file}", (string sha256) => File(sha256));
        });
        return server;
    }
}

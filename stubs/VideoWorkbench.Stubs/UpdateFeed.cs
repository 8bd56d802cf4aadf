// Stands in for the update feed (UpdateService.Feed, latest.json) and the installer it names. The feed is signed
// with a key this stand-in makes itself, so the program's own public key refuses it.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace VideoWorkbench.Stubs;

public static class UpdateFeed
{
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
        });
        return server;
    }
}

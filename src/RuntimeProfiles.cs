using System.Text.Json;
using System.Text.RegularExpressions;

namespace VideoWorkbench;

/// <summary>
/// The runtime file sets per local feature profile (align, speaker, vision, ocr, compare, matte,
/// lipsync, separate, cleanup, torch-vision, search, pauses), listed in the bundled
/// Advanced/runtime-profiles.json as profile → manifest.
/// </summary>
internal static class RuntimeProfiles
{
    private static string CatalogPath => Path.Combine(AdvancedRuntime.Payload, "runtime-profiles.json");

    private static RuntimeComponentManifest Manifest(string profile)
    {
        if (!File.Exists(CatalogPath)) throw new IOException("本机功能文件缺失，请通过检查更新修复：runtime-profiles.json");
        Dictionary<string, RuntimeComponentManifest>? catalog;
        try { catalog = JsonSerializer.Deserialize<Dictionary<string, RuntimeComponentManifest>>(File.ReadAllText(CatalogPath), AdvancedRuntime.Json); }
        catch (JsonException) { throw new IOException("运行环境清单无效，请检查更新。"); }
        if (catalog is null || !catalog.TryGetValue(profile, out var manifest) || manifest is null) throw new IOException("无法确定此功能需要的运行环境，请检查更新。");
        // Every entry must be a bare file name with a size and a lowercase SHA-256, so all
        // downloads stay inside the download folder and can be verified.
        if (manifest.Version != 1 || manifest.Files is null || manifest.Files.Any(file => file is null || file.File != Path.GetFileName(file.File)
            || file.File.IndexOfAny([':', '/', '\\']) >= 0 || file.Bytes < 1 || !Regex.IsMatch(file.Sha256 ?? "", "^[a-f0-9]{64}$")))
            throw new IOException("运行环境清单无效，请检查更新。");
        return manifest;
    }

    /// <summary>
    /// The profile's files that are not yet downloaded in full. Sizes are compared here; the
    /// SHA-256 is checked when a file is downloaded.
    /// </summary>
    internal static IEnumerable<RuntimeComponent> Missing(string profile)
        => Manifest(profile).Files.Where(file =>
        {
            var local = new FileInfo(Path.Combine(RuntimeComponents.DownloadFolder, file.File));
            return !local.Exists || local.Length != file.Bytes;
        }).ToList();

    /// <summary>
    /// Ready when the interpreter exists, every file of the profile is downloaded, and every file
    /// that is copied rather than unpacked is in the runtime folder with its size.
    /// </summary>
    internal static bool Ready(string profile)
    {
        if (!File.Exists(AdvancedRuntime.Python) || Missing(profile).Any()) return false;
        var runtime = Path.GetDirectoryName(AdvancedRuntime.Python)!;
        return Manifest(profile).Files.Where(file => !Path.GetExtension(file.File).Equals(".zip", StringComparison.OrdinalIgnoreCase))
            .All(file => new FileInfo(Path.Combine(runtime, file.File)) is { Exists: true } copied && copied.Length == file.Bytes);
    }
}

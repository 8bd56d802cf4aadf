using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text.Json;

namespace VideoWorkbench;

/// <summary>
/// The local helper runtime: a Python installation under Root, the helper scripts shipped in the
/// program's Advanced folder, and the models ComponentPreparation downloads for each feature.
/// </summary>
internal static class AdvancedRuntime
{
    /// <summary>
    /// Helper results and manifests use lowercase keys (segments, windows, output, revision), so
    /// names are matched without regard to case.
    /// </summary>
    internal static JsonSerializerOptions Json { get; } = new(JsonSerializerDefaults.Web);

    /// <summary>Writable folder for the runtime, the models and the preparation records.</summary>
    internal static string Root => V2Migration.RuntimeRoot("advanced");

    /// <summary>Read-only folder installed with the program: helper scripts, models.json, runtime-profiles.json.</summary>
    internal static string Payload => Path.Combine(AppContext.BaseDirectory, "Advanced");

    /// <summary>The runtime's interpreter; it exists once the runtime has been prepared.</summary>
    internal static string Python => Path.Combine(Root, "python", "python.exe");

    /// <summary>
    /// Downloads the profile's missing runtime files (checked by size and SHA-256) and unpacks them
    /// into the runtime folder: archives are extracted there, other files copied. Partial downloads
    /// are kept, so a paused preparation resumes. ComponentPreparation runs one preparation at a
    /// time.
    /// </summary>
    internal static async Task EnsureAsync(Action<string> progress, CancellationToken token, string profile)
    {
        if (RuntimeProfiles.Ready(profile)) return;
        var downloads = RuntimeComponents.DownloadFolder;
        var runtime = Path.GetDirectoryName(Python)!;
        Directory.CreateDirectory(downloads);
        Directory.CreateDirectory(runtime);
        var missing = RuntimeProfiles.Missing(profile).ToList();
        for (int index = 0; index < missing.Count; index++)
        {
            token.ThrowIfCancellationRequested();
            var file = missing[index];
            // Names must be bare file names, so nothing is written outside the download folder.
            if (file.File != Path.GetFileName(file.File) || file.File.IndexOfAny([':', '/', '\\']) >= 0 || file.Bytes < 1)
                throw new IOException("运行环境清单无效，请检查更新。");
            var local = Path.Combine(downloads, file.File);
            progress($"正在准备运行环境 {index + 1}/{missing.Count}");
            if (!await LocalSpeech.MatchesAsync(local, file.Sha256, file.Bytes, token))
                await LocalSpeech.DownloadAsync(file.Url ?? $"{UpdateService.Downloads}components/{file.Sha256}/{file.File}", local, file.Sha256, file.Bytes, progress, token);
            token.ThrowIfCancellationRequested();
            if (Path.GetExtension(local).Equals(".zip", StringComparison.OrdinalIgnoreCase)) ZipFile.ExtractToDirectory(local, runtime, true);
            else File.Copy(local, Path.Combine(runtime, file.File), true);
        }
        if (!File.Exists(Python) || !RuntimeProfiles.Ready(profile))
            throw new IOException("运行环境准备未完成，请检查更新后重试。");
        progress("运行环境已准备好");
    }

    /// <summary>
    /// Prepares what the action needs, writes the request as request.json into folder and runs the
    /// action's helper script (e.g. "publishing-compare" runs publishing_compare_worker.py) with the
    /// runtime's Python. Each line the helper prints is passed to progress. The helper writes its
    /// answer as a JSON object to result.json, which is returned.
    /// </summary>
    internal static async Task<JsonElement> ExecuteAsync(Dictionary<string, object?> request, string folder, Action<string> progress, CancellationToken token)
    {
        var action = request.TryGetValue("action", out var value) ? Convert.ToString(value, CultureInfo.InvariantCulture) ?? "" : "";
        // ComponentPreparation.For throws for an action it does not know, before anything is downloaded.
        await ComponentPreparation.EnsureAsync(ComponentPreparation.For(request), progress, token);
        var script = Path.Combine(Payload, action.Replace('-', '_') + "_worker.py");
        if (!File.Exists(script)) throw new IOException("本机功能文件缺失，请通过检查更新修复：" + Path.GetFileName(script));
        if (!File.Exists(Python)) throw new IOException("运行环境尚未准备完成，请重新准备。");
        folder = Path.GetFullPath(folder);
        Directory.CreateDirectory(folder);
        var requestPath = Path.Combine(folder, "request.json");
        var resultPath = Path.Combine(folder, "result.json");
        // A result left from an earlier run must never be read as this run's answer.
        File.Delete(resultPath);
        // The helper finds the downloaded models under Root/models/<model>.
        var written = new Dictionary<string, object?>(request, StringComparer.Ordinal) { ["models"] = Path.Combine(Root, "models") };
        await File.WriteAllTextAsync(requestPath, JsonSerializer.Serialize(written, Json), token);
        await ProcessRunner.RunAsync(Python, ["-X", "utf8", script, requestPath, resultPath], folder, token,
            line => { if (!string.IsNullOrWhiteSpace(line)) progress(line.Trim()); },
            new Dictionary<string, string> { ["PYTHONIOENCODING"] = "utf-8", ["PYTHONDONTWRITEBYTECODE"] = "1" });
        token.ThrowIfCancellationRequested();
        if (!File.Exists(resultPath)) throw new IOException("本机处理没有返回结果，请重试。");
        try
        {
            using var document = JsonDocument.Parse(await File.ReadAllTextAsync(resultPath, token));
            if (document.RootElement.ValueKind != JsonValueKind.Object) throw new IOException("本机处理结果无效，请重试。");
            return document.RootElement.Clone();
        }
        catch (JsonException)
        {
            throw new IOException("本机处理结果无效，请重试。");
        }
    }
}

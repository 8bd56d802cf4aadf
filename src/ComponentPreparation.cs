/*
 * Turns a feature request into a preparation plan, checks whether that plan's runtime profile and
 * model files are already on disk, and downloads whatever is missing. For reads a request
 * dictionary and returns a title, a runtime profile and a list of model names. Files resolves
 * those names against models.json. ReadyAsync and InstallAsync both use that list. After a full
 * SHA-256 check or a download, a marker file named by a fingerprint of the plan records each
 * file's size and write time, so later checks can skip rehashing. EnsureAsync runs behind a
 * one-slot gate and installs either directly or through a modal WPF dialog.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;

namespace VideoWorkbench;

/// <summary>
/// Length and last-write UTC ticks recorded when the marker was written; ReadyAsync compares them
/// with the file on disk.
/// </summary>
internal sealed record PreparedFile(string Path, long Bytes, long Modified);
internal sealed record PreparedComponents(string Fingerprint, List<PreparedFile> Files);

/// <summary>
/// When Speech is set, readiness, size estimates and installation all go through LocalSpeech, and
/// Profile and Models are not consulted.
/// </summary>
internal sealed record FeaturePreparation(string Title, string Profile, string[] Models, LocalSpeechModel? Speech = null);

internal static class ComponentPreparation
{
    /// <summary>
    /// One slot, so only one EnsureAsync check-and-install runs at a time across all plans.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1);

    /// <summary>
    /// When false, EnsureAsync installs with no dialog; when true but no WPF application exists, it
    /// also installs directly.
    /// </summary>
    internal static bool Interactive { get; set; }

    /// <summary>
    /// Unknown actions throw IOException. Example for character-compose: with targetEmbeddings and
    /// faceOnly "false" it returns the matte plan with four models; with targetEmbeddings alone,
    /// vision with two; with neither, matte with lip-face and sam2-cutout.
    /// </summary>
    internal static FeaturePreparation For(Dictionary<string, object?> request)
    {
        var target = request.TryGetValue("targetEmbeddings", out var value) && value is not null;
        // Needs both a non-null targetEmbeddings entry and a faceOnly text equal to "False" in any
        // case; a missing faceOnly counts as "True".
        var fast = target && Text(request, "faceOnly", "True").Equals("False", StringComparison.OrdinalIgnoreCase);
        return Text(request, "action") switch
        {
            "align" => new("精确对齐", "align", [Text(request, "language", "zh") == "en" ? "align-en" : "align-zh"]),
            "diarize" => new("说话分离", "speaker", ["speaker"]),
            "track" => new("人物跟踪", "vision", ["person"]),
            "clean" => new("清除字幕", "ocr", ["lama"]),
            "ocr" => new("提取字幕", "ocr", []),
            "duplicates" or "publishing-compare" => new("重复检查", "compare", []),
            "media-compare" or "media-thumbnail" => new("两片对比", "compare", []),
            "shot-adaptive" => new("自适应分镜", "compare", []),
            "privacy" or "cutout" => Text(request, "mode") is "background" or "cutout"
                ? new("人物抠像", "matte", ["sam2-cutout"])
                : new("隐私遮挡", "vision", []),
            "lipsync" => new("口型同步", "lipsync", ["lip-face", "lip-whisper", "lip-unet", "lip-vae"]),
            "people-scan" => new("识别影片人物", "vision", ["lip-face", "face-identity"]),
            "character-check" => fast
                ? new("整体人物替换", "matte", ["lip-face", "face-identity", "person", "sam2-cutout"])
                : new("智能换人", "vision", target ? ["lip-face", "face-identity"] : Text(request, "faceOnly", "True").Equals("False", StringComparison.OrdinalIgnoreCase) ? ["lip-face", "person"] : ["lip-face"]),
            "character-compose" => fast
                ? new("整体人物替换", "matte", ["lip-face", "face-identity", "person", "sam2-cutout"])
                : target
                    ? new("定向换人", "vision", ["lip-face", "face-identity"])
                    : new("智能换人", "matte", ["lip-face", "sam2-cutout"]),
            "separate" => new("人声分离", "separate", ["voice-separation"]),
            "cleanup" => new("声音净化", "cleanup", ["voice-cleanup"]),
            "repair" => new("画质修复", "torch-vision", ["picture-repair"]),
            "search" => new("查找素材", "search", ["media-search"]),
            "pauses" => new("停顿剪辑", "pauses", []),
            _ => throw new IOException("无法确定此功能需要的内容，请检查更新。")
        };
    }

    /// <summary>
    /// Rereads models.json on every call. Names are deduplicated ordinally, and each must be a bare
    /// file name present in the catalog. Each entry needs a bare name without ':', '/' or '\\', at
    /// least one byte and a lowercase 64-digit hex hash, or the whole call throws. No models gives
    /// an empty list.
    /// </summary>
    private static List<(string Local, RuntimeComponent File)> Files(FeaturePreparation plan)
    {
        var catalog = JsonSerializer.Deserialize<Dictionary<string, List<RuntimeComponent>>>(File.ReadAllText(Path.Combine(AdvancedRuntime.Payload, "models.json")), AdvancedRuntime.Json)
            ?? throw new IOException("功能清单无效，请检查更新。");
        var files = new List<(string, RuntimeComponent)>();
        foreach (var model in plan.Models.Distinct(StringComparer.Ordinal))
        {
            if (model != Path.GetFileName(model) || !catalog.TryGetValue(model, out var infos)) throw new IOException("功能清单无效，请检查更新。");
            foreach (var file in infos)
            {
                if (file.File != Path.GetFileName(file.File) || file.File.IndexOfAny([':', '/', '\\']) >= 0 || file.Bytes < 1 || !Regex.IsMatch(file.Sha256, "^[a-f0-9]{64}$"))
                    throw new IOException("功能清单无效，请检查更新。");
                files.Add((Path.Combine(AdvancedRuntime.Root, "models", model, file.File), file));
            }
        }
        return files;
    }

    /// <summary>
    /// Covers the profile plus each local path and catalog entry, so changing the catalog, the
    /// profile or Root gives a new marker name and forces a full recheck.
    /// </summary>
    private static string Fingerprint(FeaturePreparation plan) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
    {
        plan.Profile,
        files = Files(plan).Select(item => new { item.Local, item.File })
    }))));

    private static string Marker(FeaturePreparation plan) => Path.Combine(AdvancedRuntime.Root, "profiles", Fingerprint(plan) + ".models.json");

    internal static async Task<bool> ReadyAsync(FeaturePreparation plan, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (plan.Speech is { } speech) return await LocalSpeech.ReadyAsync(speech, token);
        if (!RuntimeProfiles.Ready(plan.Profile)) return false;
        var files = Files(plan);
        // A plan without model files is ready once its profile is; no marker is written for it.
        if (files.Count == 0) return true;
        var marker = Marker(plan);
        if (File.Exists(marker))
        {
            try
            {
                var saved = JsonSerializer.Deserialize<PreparedComponents>(await File.ReadAllTextAsync(marker, token), AdvancedRuntime.Json);
                // Fast path: every saved entry must match a planned path and catalog size, and the
                // file on disk must still have that length and write time.
                if (saved is not null && saved.Fingerprint == Fingerprint(plan) && saved.Files.Count == files.Count && saved.Files.All(item =>
                    files.Any(file => file.Local == item.Path && file.File.Bytes == item.Bytes) &&
                    File.Exists(item.Path) &&
                    new FileInfo(item.Path).Length == item.Bytes &&
                    File.GetLastWriteTimeUtc(item.Path).Ticks == item.Modified)) return true;
            }
            catch (JsonException)
            {
            }
        }
        // Hashes each file and stops at the first mismatch; the marker is written only when every
        // file matches.
        foreach (var (local, file) in files)
        {
            if (!await LocalSpeech.MatchesAsync(local, file.Sha256, file.Bytes, token)) return false;
        }
        await MarkAsync(plan, token);
        return true;
    }

    /// <summary>
    /// Records sizes and times without hashing, so callers invoke it only after verifying or
    /// downloading the files.
    /// </summary>
    private static async Task MarkAsync(FeaturePreparation plan, CancellationToken token)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Marker(plan))!);
        await JsonStore.SaveAsync(Marker(plan), new PreparedComponents(Fingerprint(plan), Files(plan).Select(item =>
        {
            var file = new FileInfo(item.Local);
            return new PreparedFile(item.Local, file.Length, file.LastWriteTimeUtc.Ticks);
        }).ToList()), token);
    }

    /// <summary>
    /// Estimates remaining bytes: for each runtime and model file, its size minus any partial
    /// download. For speech plans it is the speech model size plus a fixed amount.
    /// </summary>
    internal static long DownloadBytes(FeaturePreparation plan)
    {
        if (plan.Speech is { } speech) return speech.Bytes + 3_675_974;
        return RuntimeProfiles.Missing(plan.Profile).Sum(file => PartialBytes(Path.Combine(RuntimeComponents.DownloadFolder, file.File), file.Bytes))
            + Files(plan).Sum(file => PartialBytes(file.Local, file.File.Bytes));
    }

    internal static async Task EnsureAsync(FeaturePreparation plan, Action<string> progress, CancellationToken token)
    {
        await Gate.WaitAsync(token);
        try
        {
            if (await ReadyAsync(plan, token)) return;
            // The dialog's task is started inside the gate and awaited before release, so a dialog
            // install is also serialized.
            var shown = Interactive ? Dialog(plan, progress, token) : null;
            if (shown is null)
            {
                await InstallAsync(plan, progress, _ => { }, token);
                return;
            }
            var completed = await shown;
            // The dialog closed without success; partial downloads stay on disk.
            if (!completed) throw new OperationCanceledException("已暂停功能准备，已下载内容保留。", token);
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>
    /// Shows the preparation dialog on the UI thread; null without a WPF application. Kept apart
    /// from EnsureAsync so code without WPF never loads it.
    /// </summary>
    private static Task<bool>? Dialog(FeaturePreparation plan, Action<string> progress, CancellationToken token)
    {
        var application = System.Windows.Application.Current;
        if (application is null) return null;
        var bytes = DownloadBytes(plan);
        // Runs on the UI thread; ShowDialog blocks until closed. The dialog receives its own
        // report and cancellation to run InstallAsync.
        return application.Dispatcher.InvokeAsync(() =>
        {
            token.ThrowIfCancellationRequested();
            var dialog = new ComponentPreparationDialog(plan.Title, bytes, (report, cancellation) => InstallAsync(plan, progress, report, cancellation), token);
            // Prefers the active window, then the main window, and sets an owner only if that
            // window is visible.
            var owner = application.Windows.OfType<Window>().FirstOrDefault(window => window.IsActive) ?? application.MainWindow;
            if (owner?.IsVisible == true) dialog.Owner = owner;
            return dialog.ShowDialog() == true;
        }).Task;
    }

    private static async Task InstallAsync(FeaturePreparation plan, Action<string> progress, Action<PreparationProgress> report, CancellationToken cancellation)
    {
        void ReportText(string text)
        {
            progress(text);
            // The first one-to-three-digit percentage becomes a fraction: "42%" gives 0.42, "250%"
            // clamps to 1, and text without one reports null.
            var match = Regex.Match(text, @"(\d{1,3})%");
            report(new PreparationProgress("正在准备" + plan.Title, text, match.Success ? Math.Clamp(int.Parse(match.Groups[1].Value) / 100d, 0d, 1d) : null));
        }
        if (plan.Speech is { } speech)
        {
            await LocalSpeech.PrepareCoreAsync(speech, ReportText, cancellation);
            return;
        }
        // The runtime profile is installed before any model file.
        await AdvancedRuntime.EnsureAsync(ReportText, cancellation, plan.Profile);
        foreach (var (local, file) in Files(plan))
        {
            cancellation.ThrowIfCancellationRequested();
            Directory.CreateDirectory(Path.GetDirectoryName(local)!);
            // Files whose hash and size already match are not downloaded again.
            if (await LocalSpeech.MatchesAsync(local, file.Sha256, file.Bytes, cancellation)) continue;
            // Download addresses are keyed by hash, so a changed catalog hash never reuses an old
            // URL.
            var url = $"{UpdateService.Downloads}models/{file.Sha256}/{file.File}";
            // A download host named by VIDEOWORKBENCH_DOWNLOADS_BASE serves this model too.
            if (plan.Models.Contains("face-identity") && Environment.GetEnvironmentVariable("VIDEOWORKBENCH_DOWNLOADS_BASE") is not { Length: > 0 } && file.Sha256 == "0ba9fbfa01b5270c96627c4ef784da859931e02f04419c829e83484087c34e79" && file.Url == "https://media.githubusercontent.com/media/opencv/opencv_zoo/47534e27c9851bb1128ccc0102f1145e27f23f98/models/face_recognition_sface/face_recognition_sface_2021dec.onnx")
                url = "https://media.githubusercontent.com/media/opencv/opencv_zoo/47534e27c9851bb1128ccc0102f1145e27f23f98/models/face_recognition_sface/face_recognition_sface_2021dec.onnx";
            await LocalSpeech.DownloadAsync(url, local, file.Sha256, file.Bytes, ReportText, cancellation);
        }
        // Written only after every file has matched or finished downloading.
        await MarkAsync(plan, cancellation);
    }

    private static string Text(Dictionary<string, object?> request, string key, string fallback = "")
        => request.TryGetValue(key, out var value) ? Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? fallback : fallback;

    /// <summary>
    /// Returns 0 for a complete file; otherwise the size minus the larger of the .partial and .part
    /// lengths, floored at zero. Example: bytes 1000 with a 300-byte .part gives 700.
    /// </summary>
    internal static long PartialBytes(string path, long bytes)
    {
        if (File.Exists(path) && new FileInfo(path).Length == bytes) return 0;
        var existing = new[] { path + ".partial", path + ".part" }.Where(File.Exists)
            .Select(file => new FileInfo(file).Length).DefaultIfEmpty(0).Max();
        return Math.Max(0, bytes - existing);
    }
}

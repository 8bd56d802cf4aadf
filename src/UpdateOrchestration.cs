/*
 * Prepares and hands off an incremental program update, and validates options for generating
 * several timed variants of a project. PrepareAsync fetches and checks a file manifest, compares
 * every listed file with the installed copy by hash and size, downloads only what differs into a
 * per-version cache, and unpacks zipped entries. LaunchAsync writes the plan and a PowerShell
 * helper, then starts the helper to apply it. A receipt file records the helper's folder, so that
 * ReadOutcomeAsync can report the result on the next run.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
namespace VideoWorkbench;
internal sealed record UpdateChange(UpdateFile File, string Download);
internal sealed record IncrementalPlan(string Directory, string Version, List<UpdateFile> Files, List<UpdateChange> Changes, long DownloadBytes);
/// <summary>
/// Accepts only absolute https links on the default port, on the same host as
/// UpdateService.Downloads, with no user info, under /downloads/v2/.
/// </summary>
internal static class IncrementalUpdate { internal static bool ValidUrl(string value) => Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme == "https" && uri.Host == new Uri(UpdateService.Downloads).Host && uri.Port == 443 && uri.UserInfo.Length == 0 && uri.AbsolutePath.StartsWith("/downloads/v2/", StringComparison.Ordinal);
    /// <summary>
    /// Resolves a manifest-relative path inside directory. It rejects empty, rooted or
    /// colon-bearing paths, and any segment that is empty, "." or "..", ends in a dot or space, or
    /// holds invalid file-name characters. For example, "lib/a.dll" under C:\App becomes
    /// C:\App\lib\a.dll.
    /// </summary>
    internal static string Target(string directory, string relative) { if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) || relative.Contains(':') || relative.Split('/', '\\').Any(part => part is "" or "." or ".." || part.EndsWith('.') || part.EndsWith(' ') || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)) throw new IOException("更新文件位置无效，已停止更新。");
        // The trailing separator makes the prefix test below fail for sibling folders such as
        // C:\App2.
        var root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (Directory.Exists(root) && (File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0) throw new IOException("更新目录不可用，请将软件移动到普通文件夹后重试。");
        var target = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new IOException("更新文件位置无效，已停止更新。");
        // Walks from the file's folder up to just below root; root itself lacks the trailing
        // separator and was checked above. A junction anywhere on the way would redirect writes
        // out of the install folder.
        for (var parent = Path.GetDirectoryName(target); parent != null && parent.StartsWith(root, StringComparison.OrdinalIgnoreCase); parent = Path.GetDirectoryName(parent)) if (Directory.Exists(parent) && (File.GetAttributes(parent) & FileAttributes.ReparsePoint) != 0) throw new IOException("更新目录不可用，请将软件移动到普通文件夹后重试。");
        if (File.Exists(target) && (File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0) throw new IOException("更新目录不可用，请将软件移动到普通文件夹后重试。");
        return target; }
    /// <summary>
    /// The manifest's version must equal the release's, and it must list 1 to 2000 entries with
    /// case-insensitively unique paths, including the main executable.
    /// </summary>
    internal static UpdateFiles Parse(string text, UpdateRelease release) { var files = JsonSerializer.Deserialize<UpdateFiles>(text, AdvancedRuntime.Json) ?? throw new IOException("更新内容缺失。"); if (files.Product != "VideoWorkbenchV2" || files.Version != release.Version || files.Files.Count is < 1 or > 2000 || files.Files.Select(file => file.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() != files.Files.Count || !files.Files.Any(file => file.Path == "马上爆量V3.exe")) throw new IOException("更新内容不完整，请稍后重试。");
        // Zip entries need their own download size and hash, because the transfer is checked
        // before unpacking and the result after.
        foreach (var file in files.Files) { if (file.Bytes is < 0 or > 2000000000L || !Regex.IsMatch(file.Sha256, "^[a-fA-F0-9]{64}$") || !ValidUrl(file.Url) || file.Compression is not ("none" or "zip") || (file.Compression == "zip" && (file.DownloadBytes is not (>= 1L and <= 2000000000L) || !Regex.IsMatch(file.DownloadSha256 ?? "", "^[a-fA-F0-9]{64}$")))) throw new IOException("更新文件未通过校验。"); }
        return files; }
    internal static async Task<IncrementalPlan> CompareAsync(UpdateFiles files, string directory, string folder, CancellationToken token) { directory = Path.GetFullPath(directory); Directory.CreateDirectory(folder); var changes = new List<UpdateChange>();
        // Cache blobs are named by content hash, so a blob left by an interrupted run is found
        // again on retry.
        foreach (var file in files.Files) { token.ThrowIfCancellationRequested(); if (!await LocalSpeech.MatchesAsync(Target(directory, file.Path), file.Sha256, file.Bytes, token)) changes.Add(new UpdateChange(file, Path.Combine(folder, file.Sha256 + ".blob"))); }
        // DownloadBytes counts compressed sizes for zip entries, because that is what is
        // transferred.
        return new IncrementalPlan(directory, files.Version, files.Files, changes, changes.Sum(change => change.File.Compression == "zip" ? change.File.DownloadBytes!.Value : change.File.Bytes)); }
    internal static async Task<IncrementalPlan> PrepareAsync(UpdateRelease release, string directory, Action<string> progress, CancellationToken token) {
        if (release.FilesUrl is null || release.FilesSha256 is null) throw new IOException("这个版本暂不支持按变化内容更新。");
        // Version.Parse normalizes the folder name and throws on a malformed version.
        string folder = Path.Combine(UpdateService.Root, "files-" + System.Version.Parse(release.Version));
        Directory.CreateDirectory(folder); string manifestPath = Path.Combine(folder, "files.json");
        // The manifest is reused only if its cached copy still matches the release's hash and
        // size.
        progress("正在检查需要更新的内容"); if (!await LocalSpeech.MatchesAsync(manifestPath, release.FilesSha256, release.FilesBytes, token)) await LocalSpeech.DownloadAsync(release.FilesUrl, manifestPath, release.FilesSha256, release.FilesBytes, progress, token);
        var plan = await CompareAsync(Parse(await File.ReadAllTextAsync(manifestPath, token), release), directory, folder, token); long done = 0;
        // Zipped entries are fetched to "<blob>.zip" and verified against the download hash; plain
        // entries go straight to the blob path.
        foreach (var change in plan.Changes) { bool compressed = change.File.Compression == "zip"; long transferBytes = compressed ? change.File.DownloadBytes!.Value : change.File.Bytes; string transferHash = compressed ? change.File.DownloadSha256! : change.File.Sha256; string transferPath = change.Download + (compressed ? ".zip" : "");
            if (!await LocalSpeech.MatchesAsync(change.Download, change.File.Sha256, change.File.Bytes, token)) {
            // Empty files need no download; an empty blob is written directly.
            if (change.File.Bytes == 0) { await File.WriteAllBytesAsync(change.Download, [], token); }
            else { if (!await LocalSpeech.MatchesAsync(transferPath, transferHash, transferBytes, token)) await LocalSpeech.DownloadAsync(change.File.Url, transferPath, transferHash, transferBytes, _ => { long current = File.Exists(transferPath + ".partial") ? new FileInfo(transferPath + ".partial").Length : 0; progress($"下载更新 · {Math.Min(done + current, plan.DownloadBytes) / 1048576.0:F1}/{plan.DownloadBytes / 1048576.0:F1} MB"); }, token); if (compressed) await ExpandAsync(transferPath, change.Download, change.File, token); }
            }
            // Reused blobs still advance done, so later progress figures stay aligned with the
            // total.
            done += transferBytes; }
        await JsonStore.SaveAsync(Path.Combine(folder, "plan.json"), plan, token); progress($"更新准备完成 · 已复用 {plan.Files.Count - plan.Changes.Count} 项现有内容"); return plan; }
    internal static async Task ExpandAsync(string archive, string destination, UpdateFile expected, CancellationToken token) {
        using var zip = ZipFile.OpenRead(archive);
        // Requires a single entry named "payload" whose declared length matches. An entry whose
        // Unix mode bits mark a symbolic link is rejected.
        if (zip.Entries.Count != 1 || zip.Entries[0].FullName != "payload" || zip.Entries[0].Length != expected.Bytes || (zip.Entries[0].ExternalAttributes >> 16 & 0xf000) == 0xa000) throw new IOException("更新内容无效，已停止更新。");
        string temporary = destination + ".unpacking";
        try {
            // The declared length is not trusted; writing stops once actual output exceeds the
            // expected size.
            await using (var source = zip.Entries[0].Open()) await using (var output = File.Create(temporary)) { var buffer = new byte[131072]; long written = 0; int read; while ((read = await source.ReadAsync(buffer, token)) > 0) { written += read; if (written > expected.Bytes) throw new IOException("更新内容大小异常，已停止更新。"); await output.WriteAsync(buffer.AsMemory(0, read), token); } }
            if (!await LocalSpeech.MatchesAsync(temporary, expected.Sha256, expected.Bytes, token)) throw new IOException("更新内容未通过校验，原版本已保留。");
            // Overwrites an existing blob only after the hash check passes. The finally block then
            // removes a leftover temporary file after any failure.
            File.Move(temporary, destination, true);
        } finally { if (File.Exists(temporary)) File.Delete(temporary); } }
    /// <summary>
    /// The plan's SHA-256 is embedded as uppercase hex so the script can detect a changed plan
    /// file. UTF8Encoding(true) writes a byte-order mark so Windows PowerShell reads non-ASCII text
    /// as UTF-8.
    /// </summary>
    internal static async Task<string> HelperAsync(IncrementalPlan plan, int parentId, string restart, string folder) { Directory.CreateDirectory(folder); string path = Path.Combine(folder, "apply-plan.json"); await JsonStore.SaveAsync(path, plan); string hash = Convert.ToHexString(SHA256.HashData(await File.ReadAllBytesAsync(path))); string helper = Path.Combine(folder, "apply.ps1"); string body = await File.ReadAllTextAsync(Path.Combine(AppContext.BaseDirectory, "Advanced", "apply-update.ps1")); string bootstrap = "$planPath=" + Quote(path) + "\n$planHash=" + Quote(hash) + "\n$parentId=" + parentId + "\n$restart=" + Quote(restart ?? "") + "\n"; await File.WriteAllTextAsync(helper, bootstrap + body, new UTF8Encoding(true)); return helper; }
    /// <summary>
    /// Makes a PowerShell single-quoted literal by doubling inner quotes, so O'Brien becomes
    /// 'O''Brien'.
    /// </summary>
    private static string Quote(string value) => "'" + value.Replace("'", "''") + "'";
    internal static async Task LaunchAsync(IncrementalPlan plan) {
        // Each attempt gets its own GUID folder so it never mixes files with an earlier one. The
        // helper is told to wait on this process and to restart the installed executable.
        string folder = Path.Combine(UpdateService.Root, "apply-" + Guid.NewGuid().ToString("N")); string helper = await HelperAsync(plan, Environment.ProcessId, Path.Combine(plan.Directory, "马上爆量V3.exe"), folder);
        // The receipt is written before the launch so the outcome can be found after restart. If
        // starting fails, it is removed and the error rethrown.
        string receipt = Path.Combine(UpdateService.Root, "last-apply.txt"); await File.WriteAllTextAsync(receipt, folder);
        try { if (Process.Start(HelperStart(helper)) is null) throw new IOException("更新准备未能启动，请重试。"); } catch { File.Delete(receipt); throw; }
    }
    internal static async Task<string?> ReadOutcomeAsync(string root) {
        // The recorded folder must resolve inside root, or the receipt is refused.
        string receipt = Path.Combine(root, "last-apply.txt"); if (!File.Exists(receipt)) return null; string folder = Path.GetFullPath((await File.ReadAllTextAsync(receipt)).Trim()); string safeRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar; if (!folder.StartsWith(safeRoot, StringComparison.OrdinalIgnoreCase)) throw new IOException("更新记录不可用，请重新检查更新。");
        // A missing result file means the helper has not finished; the receipt is kept so the
        // outcome is checked again later.
        string result = Path.Combine(folder, "result.json"); if (!File.Exists(result)) return "上次更新尚未完成。你可以继续使用当前版本，稍后重新检查更新。";
        using var document = JsonDocument.Parse(await File.ReadAllTextAsync(result, Encoding.UTF8)); string status = document.RootElement.GetProperty("status").GetString() ?? ""; string message;
        if (status == "passed") message = "软件已更新，更新前的项目可以继续编辑。";
        else if (status == "failed") { bool rolledBack = document.RootElement.GetProperty("rollbackErrors").GetArrayLength() == 0; bool busy = Regex.IsMatch(document.RootElement.GetProperty("error").GetString() ?? "", "another process|being used|另一个进程|正由.*使用", RegexOptions.IgnoreCase); message = !rolledBack ? "更新未完成，部分内容未能恢复。请从官网下载当前安装版重新安装，项目与设置会保留。" : busy ? "更新文件正在被其他程序使用，原版本已恢复。请关闭其他软件窗口后重新检查更新。" : "更新内容没有完整写入，原版本已恢复。你可以继续编辑，稍后重新检查更新。"; }
        else throw new IOException("更新记录不可用，请重新检查更新。");
        // The receipt is deleted only once a message has been built; any other status throws and
        // keeps it.
        File.Delete(receipt); return message; }
    /// <summary>
    /// Uses the system PowerShell by full path. ArgumentList passes each argument separately, so a
    /// script path with spaces arrives intact.
    /// </summary>
    internal static ProcessStartInfo HelperStart(string script) { var info = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe")) { UseShellExecute=false, CreateNoWindow=true }; foreach (var argument in new[] { "-NoProfile", "-ExecutionPolicy", "Bypass", "-WindowStyle", "Hidden", "-File", script }) info.ArgumentList.Add(argument); return info; }
}
/// <summary>
/// Defaults give three versions starting at 30 seconds, each 5 seconds longer. Model is read from
/// saved settings when the object is created.
/// </summary>
internal sealed class VersionOptions { public int Count { get; set; } = 3; public int FirstSeconds { get; set; } = 30; public int Difference { get; set; } = 5; public string Direction { get; set; } = "分别从结果、细节和不同观点解读"; public string Supplement { get; set; } = ""; public string Model { get; set; } = TornerexSettings.Load().AnalysisModel; public DubbingOptions Voice { get; set; } = new() { PreserveBackground = false }; public bool RequireRights { get; set; } 
    /// <summary>
    /// The longest version, FirstSeconds + (Count − 1) × Difference, may not exceed 2.5 times the
    /// project duration. With the defaults that is 30 + 2 × 5 = 40, so the source must last at
    /// least 16 seconds. The model must resolve to an analysis entry.
    /// </summary>
    public void Validate(CompositionProject project) { project.Validate(false); Voice.Validate(); if (Count is < 2 or > 6 || FirstSeconds is < 12 or > 120 || Difference is < 3 or > 8 || string.IsNullOrWhiteSpace(Direction) || Direction.Length > 2000 || Supplement.Length > 8000 || project.Duration > 1800 || FirstSeconds + (Count - 1) * Difference > project.Duration * 2.5 || TornerexCatalog.Resolve(Model)?.Purpose != "analysis") throw new IOException("请选择2至6个版本，首版12至120秒，时长递增3至8秒；最长版本不能超过原画面的2.5倍，原素材最多30分钟。"); }
}

/*
 * Checks a signed release manifest, downloads the installer it names, and hands installation to a
 * PowerShell helper that runs after this process exits. CheckAsync fetches the feed and passes its
 * text to Parse. Parse checks an RSA-PSS SHA-256 signature over the payload before reading any
 * field. DownloadAsync takes the resulting UpdateRelease, resumes or restarts a .part file under
 * Root, and renames it only once its length and SHA-256 match. LaunchInstallerAsync takes that
 * finished path. Both network calls share one HttpClient that does not follow redirects.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Net.Http.Headers;

namespace VideoWorkbench;

internal static class UpdateService
{
    /// <summary>
    /// The download host of the feed, installers and components. VIDEOWORKBENCH_DOWNLOADS_BASE names
    /// another address for it (for example a server on this machine); the trailing "/" is added when missing.
    /// </summary>
    internal static readonly string Downloads = Environment.GetEnvironmentVariable("VIDEOWORKBENCH_DOWNLOADS_BASE") is { Length: > 0 } address
        ? address.TrimEnd('/') + "/" : "https://downloads.example/downloads/v2/";
    internal static readonly string Feed = Downloads + "latest.json";
    // 公开验证密钥（私钥离线保存）：清单先签名校验
    private const string PublicKey = "MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAssVvFEz6JrR2ReVthmvumoYgAC+vUAAS/WdYLrYqhNjgQc8v+8wAk7kKY38+P6j0G0BknNoL4I+GTsqUTc12FPe/jvFM6bN6/wA6lwcTMS1HsD7/yHn5AWl426feo7BB695NvEu45QPSDQePavVhJ+gKGvVQkFIZFF9UeImUt7cefc7HW0edEKEocXdgRxOamoS+eylYm5trAqw98Y1ya7dz4OpBLW7RSggTcFNVdF0uUTVay/hpnVUwjlUBtVSgpp9QZdg4YFeTHVgvivSL2I3rg+kkpsTi1o25uAiBda7dR9Rc6MeT3LR79LPhWi1yWiMYlObjkYYR5lQAeP9QeeWkvZ8FckUyfO/X1O/wGdWy+Y2wTWpSyXiR1C5hzOwoLr1TI+/e+PaqQRNvx4o8qkpsqaWpU8UC3T1dZDALmR03rsWM/ZDZimojMVq7h3wTxe3tNmViKG6G6WkDF6yEZ/y/qpn4B+HlAo6q03oUwIyabwVVXhNjIV5mAFm+SunhAgMBAAE=";
    /// <summary>
    /// With redirects off, a 3xx response fails EnsureSuccessStatusCode instead of being followed.
    /// The client timeout is infinite because each call carries its own linked cancellation
    /// deadline.
    /// </summary>
    private static readonly HttpClient Client = new(new SocketsHttpHandler { ConnectTimeout = TimeSpan.FromSeconds(15), AllowAutoRedirect = false }) { Timeout = Timeout.InfiniteTimeSpan };
    internal static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DramaCutAssistant", "v1", "updates");
    internal static Version Current => typeof(App).Assembly.GetName().Version ?? new Version(0, 0);

    /// <summary>
    /// Size limits come before any crypto work: 64 KiB of raw text, then a payload of at most 40000
    /// characters and a signature of at most 2048.
    /// </summary>
    internal static UpdateRelease Parse(string text, string expectedProduct = "VideoWorkbenchV2", int minimumMajor = 2)
    {
        if (text.Length > 65536) throw new IOException("更新清单过大。");
        var envelope = JsonSerializer.Deserialize<UpdateEnvelope>(text, AdvancedRuntime.Json) ?? throw new IOException("更新清单为空。");
        if (envelope.Payload is null || envelope.Signature is null || envelope.Payload.Length > 40000 || envelope.Signature.Length > 2048) throw new IOException("更新清单格式无效。");
        using var rsa = RSA.Create();
        rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
        // The signature covers the exact UTF-8 bytes of the payload string, so any
        // re-serialization on the server breaks it. The payload is deserialized only after this
        // check passes.
        if (!rsa.VerifyData(Encoding.UTF8.GetBytes(envelope.Payload), Convert.FromBase64String(envelope.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pss)) throw new IOException("更新清单签名无效，拒绝下载安装。");
        var release = JsonSerializer.Deserialize<UpdateRelease>(envelope.Payload, AdvancedRuntime.Json) ?? throw new IOException("版本信息缺失。");
        // The release passes only if the product matches and the major version is at least
        // minimumMajor, with a size of 1 byte to 2 GB and notes present and at most 8000
        // characters. The hash must be 64 hex digits, and the URL must be https on the feed's host
        // under /downloads/v2/ and end in .exe. For example, "2.3.1" passes with minimumMajor 2,
        // while "1.9" fails.
        if (release.Product != expectedProduct || !Version.TryParse(release.Version, out var version) || version.Major < minimumMajor || release.Bytes is < 1 or > 2_000_000_000 || release.Notes is null || release.Notes.Length > 8000
            || !Regex.IsMatch(release.Sha256 ?? "", "^[0-9A-Fa-f]{64}$") || !Uri.TryCreate(release.Url, UriKind.Absolute, out var url) || url.Scheme != "https" || url.Host != new Uri(Feed).Host || !url.AbsolutePath.StartsWith("/downloads/v2/", StringComparison.Ordinal) || !url.AbsolutePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) throw new IOException("版本或下载地址未通过校验。");
        // The per-file manifest is optional. When FilesUrl is set, its size (1 byte to 4 MB), its
        // hash and its .json path must also validate.
        if (release.FilesUrl is not null && (release.FilesBytes is < 1 or > 4_000_000 || !Regex.IsMatch(release.FilesSha256 ?? "", "^[0-9A-Fa-f]{64}$") || !IncrementalUpdate.ValidUrl(release.FilesUrl) || !new Uri(release.FilesUrl).AbsolutePath.EndsWith(".json", StringComparison.OrdinalIgnoreCase))) throw new IOException("更新内容未通过校验。");
        return release;
    }

    internal static async Task<UpdateRelease> CheckAsync(CancellationToken token)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        // One 25-second deadline, linked to the caller's token, bounds both the headers and the
        // body read.
        timeout.CancelAfter(TimeSpan.FromSeconds(25));
        // The Unix-seconds query value makes each request URL differ, so caches do not return an
        // older manifest.
        using var response = await Client.GetAsync(Feed + "?check=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds(), HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound) throw new IOException("当前尚未发布更新清单，可稍后重试。");
        response.EnsureSuccessStatusCode();
        await using var input = await response.Content.ReadAsStreamAsync(timeout.Token); using var memory = new MemoryStream();
        byte[] buffer = new byte[8192]; int r;
        // The cap is checked before each write, so a body that crosses 65536 bytes fails on the
        // chunk that crosses the limit, before the rest is buffered.
        while ((r = await input.ReadAsync(buffer, timeout.Token)) > 0) { if (memory.Length + r > 65_536) throw new IOException("更新清单超过安全大小。"); memory.Write(buffer, 0, r); }
        return Parse(Encoding.UTF8.GetString(memory.ToArray()), "VideoWorkbenchV2", 2);
    }

    internal static async Task<string> DownloadAsync(UpdateRelease release, Action<string> progress, CancellationToken token)
    {
        // A file counts as done only when its length equals release.Bytes and its SHA-256 hex
        // matches, ignoring case.
        async Task<bool> Verify(string file) { if (!File.Exists(file) || new FileInfo(file).Length != release.Bytes) return false; await using var stream = File.OpenRead(file); return Convert.ToHexString(await SHA256.HashDataAsync(stream, token)).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase); }
        Directory.CreateDirectory(Root);
        // Version.Parse normalizes the string, so "2.03" and "2.3" name the same file.
        string target = Path.Combine(Root, $"VideoWorkbench-V2-Setup-{System.Version.Parse(release.Version)}.exe");
        // A download that finished earlier is reused with no network traffic.
        if (await Verify(target)) return target;
        string partial = target + ".part";
        // A partial file already at or past full size cannot be resumed. It is promoted if it
        // verifies and deleted otherwise.
        if (File.Exists(partial) && new FileInfo(partial).Length >= release.Bytes) { if (await Verify(partial)) { File.Move(partial, target, true); return target; } File.Delete(partial); }
        long start = File.Exists(partial) ? new FileInfo(partial).Length : 0;
        using var request = new HttpRequestMessage(HttpMethod.Get, release.Url);
        // Requests only the missing tail. For example, a 30 MB .part sends bytes=31457280-.
        if (start > 0) request.Headers.Range = new RangeHeaderValue(start, null);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(45));
        using var response = await Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        response.EnsureSuccessStatusCode();
        // If the server ignores the range (200 instead of 206) or resumes at another offset, start
        // drops to zero and the .part file is recreated below.
        if (start > 0 && (response.StatusCode != System.Net.HttpStatusCode.PartialContent || response.Content.Headers.ContentRange?.From != start)) start = 0;
        await using var input = await response.Content.ReadAsStreamAsync(timeout.Token);
        await using (var output = new FileStream(partial, start == 0 ? FileMode.Create : FileMode.Append, FileAccess.Write, FileShare.None, 131072, true))
        {
            byte[] buffer = new byte[131072]; long done = start; int last = -1;
            while (true)
            {
                // Re-arming the 45-second timer before each read makes it an idle timeout: a slow
                // but steady download keeps going, while a stalled one is cancelled.
                timeout.CancelAfter(TimeSpan.FromSeconds(45));
                int read = await input.ReadAsync(buffer, timeout.Token);
                if (read == 0) break;
                done += read;
                // Stops as soon as more bytes arrive than the manifest declared.
                if (done > release.Bytes) throw new IOException("安装包大小异常，已停止下载。");
                await output.WriteAsync(buffer.AsMemory(0, read), token);
                // Progress is reported only when the whole percentage changes. For example,
                // 52428800 of 104857600 bytes gives 50.
                int pct = (int)(done * 100 / release.Bytes);
                if (pct != last) { last = pct; progress($"下载更新 {pct}% · {done / 1048576.0:0.0}/{release.Bytes / 1048576.0:0.0}MB"); }
            }
        }
        progress("正在检查下载文件");
        // The final check runs on the .part file, so a bad download never takes the target name.
        if (!await Verify(partial)) { File.Delete(partial); throw new IOException("下载文件不完整或已损坏，请重新下载。"); }
        File.Move(partial, target, true);
        return target;
    }

    internal static async Task LaunchInstallerAsync(string installer, string directory, string executableName = "马上爆量V3.exe")
    {
        // Only a bare file name ending in .exe is accepted, so it cannot reach outside the install
        // directory.
        if (Path.GetFileName(executableName) != executableName || !executableName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) throw new IOException("启动文件名无效。");
        if (!File.Exists(installer) || !Path.IsPathFullyQualified(directory)) throw new IOException("安装包或安装目录无效。");
        // Each run writes a uniquely named script, but all runs pass the same install.log path to
        // the installer.
        string script = Path.Combine(Root, "install-" + Guid.NewGuid().ToString("N") + ".ps1");
        string log = Path.Combine(Root, "install.log");
        // The script polls every 400 ms until this process id is gone, so the installer runs only
        // after this process exits. It then runs the installer silently, throws on a nonzero exit
        // code, and starts the installed executable.
        string body = "$ErrorActionPreference='Stop'\n" + $"$targetProcessId={Environment.ProcessId}\n" + "while (Get-Process -Id $targetProcessId -ErrorAction SilentlyContinue) { Start-Sleep -Milliseconds 400 }\n" +
            "$installArgs=@('/VERYSILENT','/SUPPRESSMSGBOXES','/NORESTART','/LOG=" + log.Replace("'", "''") + "','/DIR=\"" + directory.Replace("'", "''") + "\"')\n" +
            "$installed=Start-Process -FilePath " + Quote(installer) + " -ArgumentList $installArgs -Wait -PassThru -WindowStyle Hidden\n" +
            "if($installed.ExitCode -ne 0) { throw ('安装失败，退出码 '+$installed.ExitCode) }\n" +
            "Start-Process -FilePath " + Quote(Path.Combine(directory, executableName)) + "\n";
        // Written with a UTF-8 byte-order mark, which Windows PowerShell needs to read the
        // script's non-ASCII text correctly.
        await File.WriteAllTextAsync(script, body, new UTF8Encoding(true));
        // Uses the full system path to Windows PowerShell rather than a PATH lookup.
        var startInfo = new ProcessStartInfo(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe")) { UseShellExecute = false, CreateNoWindow = true };
        foreach (string v in new[] { "-NoProfile", "-ExecutionPolicy", "Bypass", "-WindowStyle", "Hidden", "-File", script }) startInfo.ArgumentList.Add(v);
        // Returns once the helper starts. Installation itself waits until the calling process
        // exits.
        if (Process.Start(startInfo) is null) throw new IOException("更新安装助手未能启动。");
    }
    /// <summary>
    /// Wraps a value in single quotes and doubles any embedded quote, as PowerShell literal strings
    /// require. For example, a'b becomes 'a''b'.
    /// </summary>
    private static string Quote(string value) => "'" + value.Replace("'", "''") + "'";
}

using System.IO;
using System.Text.Json;

namespace VideoWorkbench;

/// <summary>Installation self-check of the V5 start (--installation-check), without any window.</summary>
internal static class InstallationHealth
{
    /// <summary>
    /// Returns 0 and writes an ok report when every check passes. The first failing check returns 1
    /// and writes the checks passed so far together with the error, as V4Health does.
    /// </summary>
    internal static int Run(string reportPath)
    {
        var checks = new List<string>();
        var version = typeof(InstallationHealth).Assembly.GetName().Version?.ToString(3) ?? "";
        try
        {
            checks.Add("程序版本 " + version);
            foreach (var tool in new[] { "ffmpeg", "ffprobe" })
            {
                var path = ProcessRunner.Locate(tool);
                // The tool counts as working only if its -version output names it.
                if (!ProcessRunner.RunAsync(path, new[] { "-version" }, null, CancellationToken.None).GetAwaiter().GetResult().Contains(tool + " version", StringComparison.OrdinalIgnoreCase))
                    throw new IOException("处理组件不能正常运行：" + tool);
                checks.Add(tool + " 实际启动正常");
            }
            // models.json lists the components that feature preparation downloads; the update
            // helper script is read from the same folder.
            foreach (var required in new[] { "models.json", "apply-update.ps1" })
                if (!File.Exists(Path.Combine(AppContext.BaseDirectory, "Advanced", required))) throw new IOException("功能组件缺失：" + required);
            checks.Add("功能准备与更新组件完整");
            var assembly = typeof(InstallationHealth).Assembly;
            var resources = assembly.GetManifestResourceNames().SingleOrDefault(name => name.EndsWith(".g.resources", StringComparison.Ordinal))
                ?? throw new IOException("界面资源缺失。");
            using var stream = assembly.GetManifestResourceStream(resources)!;
            using var reader = new System.Resources.ResourceReader(stream);
            var names = reader.OfType<System.Collections.DictionaryEntry>().Select(entry => (string)entry.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // The login window and the home window load these at start.
            foreach (var required in new[] { "assets/mashang-indigo.png", "assets/mashang-indigo.ico", "editortheme.baml", "v5polish.baml", "producthometheme.baml" })
                if (!names.Contains(required)) throw new IOException("界面资源缺失：" + required);
            checks.Add("品牌、登录与首页界面资源完整");
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(reportPath))!);
            File.WriteAllText(reportPath, JsonSerializer.Serialize(new { ok = true, version, checks, runtime = Environment.Version.ToString() }, JsonStore.Options));
            return 0;
        }
        catch (Exception ex)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(reportPath))!);
            File.WriteAllText(reportPath, JsonSerializer.Serialize(new { ok = false, version, checks, error = ex.ToString() }, JsonStore.Options));
            return 1;
        }
    }
}

using System.Text.Json;
using Xunit;

namespace VideoWorkbench.Tests;

public sealed class InstallationHealthTests
{
    [Fact]
    public void ReportStartsTheToolsBesideTheProgramAndFailsWhileAPartIsMissing()
    {
        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        try
        {
            var report = Path.Combine(folder, "报告", "installation.json");
            var code = InstallationHealth.Run(report);
            using var json = JsonDocument.Parse(File.ReadAllText(report));
            var checks = json.RootElement.GetProperty("checks").EnumerateArray().Select(item => item.GetString()).ToList();
            Assert.Contains("ffmpeg 实际启动正常", checks);
            Assert.Contains("ffprobe 实际启动正常", checks);
            // The Advanced payload beside the tests holds the data files and the update script.
            Assert.Contains("功能准备与更新组件完整", checks);
            var ok = json.RootElement.GetProperty("ok").GetBoolean();
            Assert.Equal(ok ? 0 : 1, code);
            if (ok) Assert.Contains("品牌、登录与首页界面资源完整", checks);
            // While an interface resource is still missing, the report fails and names it.
            else Assert.Matches("界面资源缺失：\\S+", json.RootElement.GetProperty("error").GetString());
        }
        finally
        {
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
    }
}

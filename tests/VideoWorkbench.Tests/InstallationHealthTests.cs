using System.Text.Json;
using Xunit;

namespace VideoWorkbench.Tests;

public sealed class InstallationHealthTests
{
    [Fact]
    public void ReportStartsTheToolsBesideTheProgramAndFindsEveryPart()
    {
        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        try
        {
            var report = Path.Combine(folder, "报告", "installation.json");
            var code = InstallationHealth.Run(report);
            using var json = JsonDocument.Parse(File.ReadAllText(report));
            // Every check passes here: ffmpeg and ffprobe sit in tools/ beside the tests, the Advanced payload holds the
            // data files and the update script, and the build carries the logo and the themes the first windows load.
            Assert.True(code == 0 && json.RootElement.GetProperty("ok").GetBoolean(), json.RootElement.TryGetProperty("error", out var error) ? error.GetString() : "");
            Assert.Equal(["ffmpeg 实际启动正常", "ffprobe 实际启动正常", "功能准备与更新组件完整", "品牌、登录与首页界面资源完整"],
                json.RootElement.GetProperty("checks").EnumerateArray().Skip(1).Select(item => item.GetString()));
        }
        finally
        {
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
    }
}

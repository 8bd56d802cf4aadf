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
            // The Advanced payload beside the tests holds the data files but not the update script.
            Assert.Equal(1, code);
            Assert.False(json.RootElement.GetProperty("ok").GetBoolean());
            Assert.Contains("apply-update.ps1", json.RootElement.GetProperty("error").GetString());
        }
        finally
        {
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
    }
}

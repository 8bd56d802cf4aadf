/*
 * Checks IncrementalUpdate.ReadOutcomeAsync against a receipt laid out on disk. The root holds
 * last-apply.txt naming an apply folder, and that folder holds result.json. A failed result whose
 * error reports a file in use becomes a message saying the old version was restored, and reading
 * it removes the receipt. Everything lives under a GUID-named temp root that the finally block
 * deletes.
 */
using Xunit;

namespace VideoWorkbench.Tests;

/// <summary>The next start reads the outcome that Advanced/apply-update.ps1 leaves beside its plan.</summary>
public sealed class IncrementalUpdateTests
{
    [Fact]
    public async Task AFileInUseIsReportedAsRestoredAndTheReceiptIsRemoved()
    {
        var root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        try
        {
            var folder = Path.Combine(root, "apply-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // The receipt holds the full path of the apply folder, not a relative name.
            await File.WriteAllTextAsync(Path.Combine(root, "last-apply.txt"), folder);
            // As Windows PowerShell 5.1's ConvertTo-Json writes the script's result, empty list included.
            await File.WriteAllTextAsync(Path.Combine(folder, "result.json"), "{\r\n    \"rollbackErrors\":  [\r\n\r\n                       ],\r\n    \"status\":  \"failed\",\r\n    \"error\":  \"The process cannot access the file \\u0027C:\\\\马上爆量\\\\马上爆量V3.exe\\u0027 because it is being used by another process.\"\r\n}");
            Assert.Equal("更新文件正在被其他程序使用，原版本已恢复。请关闭其他软件窗口后重新检查更新。", await IncrementalUpdate.ReadOutcomeAsync(root));
            // Once the outcome has been read, last-apply.txt is deleted, so a later start does not
            // report it again.
            Assert.False(File.Exists(Path.Combine(root, "last-apply.txt")));
        }
        finally
        {
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }
    }
}

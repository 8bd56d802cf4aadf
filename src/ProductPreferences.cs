/*
 * Keeps the user's output folder as JSON under local application data, falling back to defaults
 * when that file is missing or unreadable. Saving validates and normalizes the folder, proves it
 * writable with a temporary file, then writes the JSON through JsonStore.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace VideoWorkbench;

internal sealed class ProductPreferences
{
    public string OutputFolder { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "短剧剪辑助手");

    internal static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DramaCutAssistant", "v1", "preferences.json");

    internal static ProductPreferences Load()
    {
        if (!File.Exists(FilePath))
            return new ProductPreferences();
        try
        {
            // A null result or a failure in Validate lands in the catch below, so a bad file gives
            // defaults plus a trace warning instead of an exception.
            var preferences = JsonSerializer.Deserialize<ProductPreferences>(File.ReadAllText(FilePath), JsonStore.Options)
                ?? throw new IOException("偏好设置为空。");
            preferences.Validate();
            return preferences;
        }
        catch (Exception ex) when (ex is IOException || ex is JsonException || ex is ArgumentException)
        {
            System.Diagnostics.Trace.TraceWarning("偏好设置无法读取，使用默认输出位置：{0}", ex.Message);
            return new ProductPreferences();
        }
    }

    internal void Validate()
    {
        if (string.IsNullOrWhiteSpace(OutputFolder) || !Path.IsPathFullyQualified(OutputFolder))
            throw new ArgumentException("请选择完整的成品保存目录。");
        // Resolves segments such as ".." inside an already qualified path.
        OutputFolder = Path.GetFullPath(OutputFolder);
    }

    internal async Task SaveAsync(CancellationToken token)
    {
        Validate();
        Directory.CreateDirectory(OutputFolder);
        // If the probe write fails, the error propagates before the preferences file is touched;
        // finally still deletes any partial probe.
        var probe = Path.Combine(OutputFolder, ".write-check-" + Guid.NewGuid().ToString("N"));
        try
        {
            await File.WriteAllTextAsync(probe, "write check", token);
        }
        finally
        {
            if (File.Exists(probe))
                File.Delete(probe);
        }
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        await JsonStore.SaveAsync(FilePath, this, token);
    }
}

using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace VideoWorkbench;

/// <summary>
/// Remembers whether the editor's onboarding guide (添加素材 · 处理预览 · 导出成品) is shown. New
/// users see it; collapsing it keeps it hidden on later starts until it is opened again.
/// </summary>
internal sealed record WorkspaceGuidePreference(bool Visible)
{
    internal static string FilePath => Path.Combine(StudioStorage.TestRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DramaCutAssistant", "v1"), "workspace-guide.json");

    internal static WorkspaceGuidePreference Load()
    {
        // A missing or unreadable file shows the guide.
        try { return File.Exists(FilePath) ? JsonSerializer.Deserialize<WorkspaceGuidePreference>(File.ReadAllText(FilePath), JsonStore.Options) ?? new(true) : new(true); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            Trace.TraceWarning("入门引导偏好读取失败：{0}", error.Message);
            return new(true);
        }
    }

    /// <summary>
    /// A failed write only loses the preference; the guide itself has already changed.
    /// </summary>
    internal void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, JsonStore.Options));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Trace.TraceWarning("入门引导偏好保存失败：{0}", error.Message);
        }
    }
}
